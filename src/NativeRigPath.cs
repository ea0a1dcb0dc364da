/*
 * Maps a rig path to a bone by the name after its last slash.
 */
using System;

public static class NativeRigPath {
 public static readonly string[] Candidates={"Rigidbodies/Mesh/Armature/TabsUnit","Mesh/Armature/TabsUnit","Mesh/Armature/LOD0"};
 /// <summary>
 /// Returns -1 for an empty path, null names, no match, or more than one exact match;
 /// "Mesh/Armature/LOD0" looks for "LOD0".
 /// </summary>
 public static int BoneIndex(string path,string[] names) {
  if(string.IsNullOrEmpty(path)||names==null)return -1;
  string leaf=path.Substring(path.LastIndexOf('/')+1);int match=-1;
  for(int i=0;i<names.Length;i++) if(string.Equals(names[i],leaf,StringComparison.Ordinal)){if(match>=0)return -1;match=i;}
  return match;
 }
}
