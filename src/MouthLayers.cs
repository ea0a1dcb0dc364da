/*
 * Picks the outer layer of a two-layer mouth mesh by splitting its vertices into connected pieces
 * and sorting each piece by the average Z of its normals.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

public static class MouthLayers {
 /// <summary>
 /// Indices come in triples and normals as xyz. Pieces averaging above 0.5 count as front, below
 /// -0.5 as inner, and anything between throws; vertices used by no triangle are skipped. Exactly
 /// one of each kind is required. A triangle is kept when its first vertex is outer, and throws if
 /// its other two are not.
 /// </summary>
 public static int[] OuterTriangles(int[] indices,float[] normals){
  if(indices.Length%3!=0||normals.Length%3!=0)throw new InvalidDataException("Mouth geometry");
  int n=normals.Length/3;var adj=new List<int>[n];
  for(int i=0;i<n;i++)adj[i]=new List<int>();
  for(int i=0;i<indices.Length;i+=3){
   int a=indices[i],b=indices[i+1],c=indices[i+2];
   if(a<0||b<0||c<0||a>=n||b>=n||c>=n)throw new InvalidDataException("Mouth index");
   adj[a].Add(b);adj[a].Add(c);adj[b].Add(a);adj[b].Add(c);adj[c].Add(a);adj[c].Add(b);
  }
  var seen=new bool[n];var outer=new HashSet<int>();int inner=0,front=0;
  for(int start=0;start<n;start++){
   if(seen[start]||adj[start].Count==0)continue;
   var stack=new Stack<int>();var part=new List<int>();stack.Push(start);seen[start]=true;
   while(stack.Count>0){int v=stack.Pop();part.Add(v);foreach(int w in adj[v])if(!seen[w]){seen[w]=true;stack.Push(w);} }
   double normalZ=part.Average(j=>normals[j*3+2]);
   if(normalZ>.5){front++;foreach(int v in part)outer.Add(v);}
   else if(normalZ<-.5)inner++;
   else throw new InvalidDataException("Ambiguous mouth layer normals");
  }
  if(inner!=1||front!=1)throw new InvalidDataException("Expected one inner and one outer mouth layer");
  var result=new List<int>();
  for(int i=0;i<indices.Length;i+=3)if(outer.Contains(indices[i])){
   if(!outer.Contains(indices[i+1])||!outer.Contains(indices[i+2]))throw new InvalidDataException("Mixed layer triangle");
   result.Add(indices[i]);result.Add(indices[i+1]);result.Add(indices[i+2]);
  }
  return result.ToArray();
 }
}
