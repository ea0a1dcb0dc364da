/*
 * Gives outline widths by mesh name prefix and loads per-vertex outline weights from a sidecar
 * file next to a model pack.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

public static class NativeOutline {
 /// <summary>
 /// Prefixes are checked in order; an unmatched name gives width 0.
 /// </summary>
 public static float Width(string n){return n.StartsWith("M_Face")?.00085f:n.StartsWith("M_Hair")?.00165f:n.StartsWith("M_Tail")?.0011f:n.StartsWith("M_Body")?.00125f:0;}
 /// <summary>
 /// The sidecar holds "UOL1", the SHA-256 of the pack file, exactly 4 entries of node, vertex count
 /// and weights in [0,1], and nothing after. A missing sidecar gives an empty map; any mismatch
 /// throws. The count is checked against Positions.Length/3 because positions are stored as xyz.
 /// </summary>
 public static Dictionary<int,float[]> Load(string packPath,UmaModelPack p) {
  var result=new Dictionary<int,float[]>();string path=Path.ChangeExtension(packPath,".umaoutline");
  if(!File.Exists(path))return result;
  using(var sha=SHA256.Create())using(var packFile=File.OpenRead(packPath))using(var f=File.OpenRead(path))using(var r=new BinaryReader(f)){
   if(new string(r.ReadChars(4))!="UOL1"||!r.ReadBytes(32).SequenceEqual(sha.ComputeHash(packFile)))throw new InvalidDataException("Outline model hash mismatch");
   int n=r.ReadInt32();if(n!=4)throw new InvalidDataException("Outline count");
   for(int i=0;i<n;i++) {
    int node=r.ReadInt32();int count=r.ReadInt32();var mesh=p.Meshes.SingleOrDefault(x=>x.Node==node);
    if(mesh==null||!MiniRenderPolicy.Outline(p.Nodes[node].Name)||count!=mesh.Positions.Length/3)throw new InvalidDataException("Outline vertex match");
    var values=new float[count];for(int j=0;j<count;j++){float v=r.ReadSingle();if(float.IsNaN(v)||v<0||v>1)throw new InvalidDataException("Outline range");values[j]=v;}
    result.Add(node,values);
   }if(f.Position!=f.Length)throw new InvalidDataException("Outline trailing data");
  }return result;
 }
}
