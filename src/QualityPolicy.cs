/*
 * Small numeric gates: a segment projection parameter, penetration beyond an allowance, acceptance
 * of a solve result, a voice clip name and a voice count limit.
 */
using System;
using System.IO;

// Pure mathematical/file-selection policy for quality gates, with no Unity dependency.
public static class QualityPolicy
{
    public static float SegmentT(float px,float py,float pz,float ax,float ay,float az,float bx,float by,float bz)
    {
        float vx=bx-ax, vy=by-ay, vz=bz-az;
        float length=vx*vx+vy*vy+vz*vz;
        // The parameter is clamped to 0..1, and a segment of near-zero length gives 0.
        return length<1e-12f?0:Math.Max(0,Math.Min(1,((px-ax)*vx+(py-ay)*vy+(pz-az)*vz)/length));
    }
    public static float Penetration(float radius,float distance,float allowed)
    {
        return Math.Max(0,radius-distance-Math.Max(0,allowed));
    }
    public static bool Accept(float before,float after)
    {
        // Accepts only a finite result that is no more than 0.00001 worse than before.
        return !float.IsNaN(after)&&!float.IsInfinity(after)&&after<=before+.00001f;
    }
    public static string VoicePath(string model,bool death)
    {
        // For example, "dir/abc.glb" with death false gives "A_abc_battle.wav".
        return "A_"+Path.GetFileNameWithoutExtension(model)+(death?"_death.wav":"_battle.wav");
    }
    public static bool AllowVoice(int active,int limit)
    {
        return active>=0&&active<limit;
    }
}
