/*
 * Returns true only on the first add of an instance id.
 */
using System.Collections.Generic;

internal static class UnitCaptureFilter {
    internal static bool TryMark(HashSet<int> seenInstanceIds, int instanceId) => seenInstanceIds.Add(instanceId);
}
