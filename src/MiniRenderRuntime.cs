/*
 * Builds Unity materials and outline meshes for a small character renderer, choosing between a
 * custom shader loaded from an asset bundle and built-in shaders found by name. Configure sets the
 * shared soft flag from a lighting profile, LoadCustom fills the custom shader, and Surface then
 * prefers that shader; otherwise it picks a built-in one and sets blend, depth-write and keyword
 * state for opaque or transparent use. Probe loads a separate bundle at most once to log whether
 * three named shaders exist and are supported, leaving a marker file so later starts skip it.
 * Expanded and AddOutline build an inflated copy of a mesh and attach it under the original
 * renderer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

internal static class MiniRenderRuntime {
 internal const string OutlinePrefix="UmaOutline_";
 /// <summary>
 /// Cache of every shader Unity has loaded, filled lazily by Resolve and cleared after Probe
 /// unloads its bundle so destroyed shaders are not returned.
 /// </summary>
 static Shader[] loaded;
 static Shader custom;static AssetBundle customBundle;
 static bool probed;
 /// <summary>
 /// The profile file is optional: when it is absent, soft keeps its current value, which starts as
 /// true; a read or parse failure forces flat lighting.
 /// </summary>
 internal static void Configure(string root) {
  string path=Path.Combine(root,"render_profile.txt");
  try{if(File.Exists(path))soft=SoftLight.Enabled(File.ReadAllText(path));}
  catch(Exception x){soft=false;Debug.LogWarning("UMA_LIGHT_PROFILE_FALLBACK "+x.Message);}
  Debug.Log("UMA_LIGHT_PROFILE "+(soft?"soft":"flat"));
 }
 /// <summary>
 /// True only when soft lighting is on, SoftLight.Part accepts the node, and the material already
 /// uses the particle unlit shader.
 /// </summary>
 internal static bool UsesSoft(string node,Material mat) {
  return soft&&SoftLight.Part(node)&&mat.shader.name=="Particles/Standard Unlit";
 }
 /// <summary>
 /// Tries Shader.Find first; if that gives null or an unsupported shader, scans the cached list of
 /// loaded shaders for a supported one with the same name, and returns null when none matches.
 /// </summary>
 internal static Shader Resolve(string name) {
  Shader s=Shader.Find(name);
  if(s!=null&&s.isSupported)return s;
  if(loaded==null)loaded=Resources.FindObjectsOfTypeAll<Shader>();
  return loaded.FirstOrDefault(x=>x!=null&&x.name==name&&x.isSupported);
 }
 /// <summary>
 /// The probed flag makes this run at most once per process. Whether the outline reference file
 /// exists decides which bundle and marker names are used; nothing is loaded if the bundle is
 /// missing or a marker already exists, and the outline variant also needs its enable file.
 /// </summary>
 internal static void Probe(string root) {
  if(probed)return;
  probed=true;
  bool outline=File.Exists(Path.Combine(root,ShaderPackagePolicy.Reference(true)));
  string bundle=Path.Combine(root,ShaderPackagePolicy.Reference(outline)),marker=Path.Combine(root,ShaderPackagePolicy.Marker(outline));
  if(!File.Exists(bundle)||File.Exists(marker))return;
  if(outline&&!File.Exists(Path.Combine(root,"probe_official_v7.enable")))return;
  AssetBundle b=null;
  try {
   // The marker is written before LoadFromFile, so if the engine dies while loading, the next
   // start finds it and skips the probe.
   File.WriteAllText(marker,"attempted; restart safe fallback if engine interrupted\n");
   b=AssetBundle.LoadFromFile(bundle);
   if(b==null){File.AppendAllText(marker,"bundle rejected by runtime\n");Debug.LogWarning("UMA_OFFICIAL_SHADER_PROBE bundle rejected");return;}
   string[] names={"minicharabody.shader","minicharaeye.shader","minicharashadow.shader"};
   foreach(var file in names){
    // Asset paths are matched by case-insensitive suffix, taking the first match; a shader that is
    // not found is logged as missing.
    var asset=b.GetAllAssetNames().FirstOrDefault(x=>x.EndsWith("/"+file,StringComparison.OrdinalIgnoreCase));
    var sh=asset==null?null:b.LoadAsset<Shader>(asset);
    string m=file+" name="+(sh==null?"missing":sh.name)+" supported="+(sh!=null&&sh.isSupported);
    File.AppendAllText(marker,m+"\n");Debug.Log("UMA_OFFICIAL_SHADER_PROBE "+m);
   }
  } catch(Exception x) {Debug.LogWarning("UMA_OFFICIAL_SHADER_PROBE "+x.Message);try{File.AppendAllText(marker,x.ToString());}catch{}}
  finally{if(b!=null)b.Unload(true);loaded=null;}
 }
 /// <summary>
 /// Any failure leaves custom null and unloads the bundle, so Surface falls back to built-in
 /// shaders; on success the bundle stays loaded because the shader lives in it.
 /// </summary>
 internal static void LoadCustom(string root) {
  string bundle=Path.Combine(root,ShaderPackagePolicy.CustomFile);
  if(!File.Exists(bundle))return;
  try {
   customBundle=AssetBundle.LoadFromFile(bundle);
   if(customBundle==null)throw new InvalidDataException("Custom bundle rejected");
   Shader s=customBundle.LoadAsset<Shader>("assets/minisurface.shader");
   if(s==null||s.name!=ShaderPackagePolicy.CustomName||!s.isSupported)throw new InvalidDataException("Custom shader unsupported");
   custom=s;
   Debug.Log("UMA_CUSTOM_SHADER_READY "+s.name);
  } catch(Exception x) {
   custom=null;
   if(customBundle!=null){customBundle.Unload(true);customBundle=null;}
   Debug.LogWarning("UMA_CUSTOM_SHADER_FALLBACK "+x.Message);
  }
 }
 /// <summary>
 /// These setters touch only properties the shader declares, so one call sequence can serve every
 /// shader variant.
 /// </summary>
 static void Int(Material m,string n,int v) {if(m.HasProperty(n))m.SetInt(n,v);}
 static void Float(Material m,string n,float v) {if(m.HasProperty(n))m.SetFloat(n,v);}
 static void ColorProp(Material m,string n,Color v) {if(m.HasProperty(n))m.SetColor(n,v);}
 static bool soft=true;
 internal static Material Surface(string node,string name,Texture2D tex,bool transparent) {
  if(custom!=null){
   var m=new Material(custom);m.name=name;m.mainTexture=tex;
   ColorProp(m,"_Color",Color.white);ColorProp(m,"_CharaColor",Color.white);
   Float(m,"_StageStrength",ShaderPackagePolicy.Stage(soft,node));
   Float(m,"_Cutoff",ShaderPackagePolicy.Cutoff(node,transparent));
   // Blend values 5 and 10 are SrcAlpha and OneMinusSrcAlpha, 1 and 0 are One and Zero;
   // transparent surfaces turn depth writing off, and cull mode 2 removes back faces.
   Int(m,"_SrcBlend",transparent?5:1);Int(m,"_DstBlend",transparent?10:0);Int(m,"_ZWrite",transparent?0:1);Int(m,"_Cull",2);
   m.SetOverrideTag("RenderType",transparent?"Transparent":"Opaque");m.renderQueue=MiniRenderPolicy.Queue(node,transparent);
   Debug.Log("UMA_MINI_RENDER "+node+" shader="+custom.name+" queue="+m.renderQueue);return m;
  }
  // The particle unlit shader is taken only for opaque nodes that SoftLight.Part accepts when soft
  // lighting is on; otherwise MiniRenderPolicy.Choose picks a name, testing each candidate with
  // Resolve.
  string sn=soft&&!transparent&&SoftLight.Part(node)&&Resolve("Particles/Standard Unlit")!=null?
   "Particles/Standard Unlit":MiniRenderPolicy.Choose(transparent,n=>Resolve(n)!=null);
  if(sn==null)throw new InvalidOperationException("No compatible textured shader "+name);
  Material result=new Material(Resolve(sn));result.name=name;
  // The new material is destroyed before throwing so a material without a texture slot is not left
  // behind.
  if(!result.HasProperty("_MainTex")){UnityEngine.Object.Destroy(result);throw new InvalidOperationException("No MainTex "+sn);}
  result.mainTexture=tex;ColorProp(result,"_Color",Color.white);Float(result,"_Metallic",0);
  Float(result,"_Glossiness",0);Float(result,"_SpecularHighlights",0);Float(result,"_GlossyReflections",0);
  if(sn=="Particles/Standard Unlit"){
   Int(result,"_LightingEnabled",0);Int(result,"_ColorMode",0);Int(result,"_Cull",2);Int(result,"_FlipbookMode",0);
   Int(result,"_SoftParticlesEnabled",0);Int(result,"_CameraFadingEnabled",0);Int(result,"_DistortionEnabled",0);
   Int(result,"_EmissionEnabled",0);
   foreach(var k in new[]{"_FADING_ON","_REQUIRE_UV2","_NORMALMAP","_EMISSION","_DISTORTION_ON",
    "_COLOROVERLAY_ON","_COLORCOLOR_ON","_COLORADDSUBDIFF_ON"})result.DisableKeyword(k);
  }
  // Standard gets a 0.55 grey base plus the same texture as emission at 0.45, so part of the color
  // shows without depending on scene lights.
  if(sn=="Standard"){
   ColorProp(result,"_Color",new Color(.55f,.55f,.55f,1));
   if(result.HasProperty("_EmissionMap"))result.SetTexture("_EmissionMap",tex);
   ColorProp(result,"_EmissionColor",new Color(.45f,.45f,.45f,1));
   result.EnableKeyword("_EMISSION");result.globalIlluminationFlags=MaterialGlobalIlluminationFlags.None;
  }
  // Mode 2 is Standard's Fade mode and 0 is Opaque; the keywords are set to match, because
  // changing _Mode from code does not switch them.
  if(sn=="Standard"||sn=="Particles/Standard Unlit"){
   Float(result,"_Mode",transparent?2:0);Int(result,"_BlendOp",0);
   Int(result,"_SrcBlend",transparent?5:1);Int(result,"_DstBlend",transparent?10:0);
   Int(result,"_ZWrite",transparent?0:1);result.SetOverrideTag("RenderType",transparent?"Transparent":"Opaque");
   result.DisableKeyword("_ALPHATEST_ON");result.DisableKeyword("_ALPHAPREMULTIPLY_ON");
   result.DisableKeyword("_ALPHAMODULATE_ON");
   if(transparent)result.EnableKeyword("_ALPHABLEND_ON");else result.DisableKeyword("_ALPHABLEND_ON");
  }
  result.renderQueue=MiniRenderPolicy.Queue(node,transparent);
  Debug.Log("UMA_MINI_RENDER "+node+" shader="+sn+" queue="+result.renderQueue);return result;
 }
 /// <summary>
 /// Returns null when the particle unlit shader is unavailable. Cull 1 removes front faces, so only
 /// the inside of the inflated shell is drawn and it shows as a rim around the body; queue 1999
 /// draws it just before default opaque geometry at 2000.
 /// </summary>
 internal static Material OutlineMaterial(Texture2D tex) {
  Shader s=Resolve("Particles/Standard Unlit");if(s==null)return null;
  var m=new Material(s);m.name="UmaOutlineMaterial";m.mainTexture=tex;
  var tint=MiniRenderPolicy.OutlineTint();ColorProp(m,"_Color",new Color(tint[0],tint[1],tint[2],1));Int(m,"_Cull",1);Int(m,"_LightingEnabled",0);
  Int(m,"_ZWrite",1);Int(m,"_SrcBlend",1);Int(m,"_DstBlend",0);Int(m,"_BlendOp",0);
  Int(m,"_Mode",0);Int(m,"_ColorMode",0);
  Int(m,"_SoftParticlesEnabled",0);Int(m,"_CameraFadingEnabled",0);
  m.DisableKeyword("_FADING_ON");m.DisableKeyword("_ALPHABLEND_ON");m.DisableKeyword("_ALPHATEST_ON");m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
  m.SetOverrideTag("RenderType","Opaque");
  m.renderQueue=1999;return m;
 }
 /// <summary>
 /// Each vertex moves along its normal by width times its weight, or 1 without weights: hair at
 /// .00165 with gain 1 and weight 0.5 moves 0.000825. The DistanceOutline blend shape adds twice
 /// that offset again, and the bounds grow by four widths to cover it. Names with no width give
 /// zero offset.
 /// </summary>
 internal static Mesh Expanded(Mesh original,float[] weights){
  Mesh mesh=UnityEngine.Object.Instantiate(original);mesh.name=original.name+"_Outline";
  var verts=mesh.vertices;var normals=mesh.normals;float width=NativeOutline.Width(original.name)*MiniRenderPolicy.OutlineWidthGain();
  var delta=new Vector3[verts.Length];var zero=new Vector3[verts.Length];
  for(int i=0;i<verts.Length;i++){var v=normals[i].normalized*width*(weights==null?1:weights[i]);verts[i]+=v;delta[i]=v*2;}
  Debug.Log("UMA_OUTLINE_WEIGHTED "+original.name+" native="+(weights!=null)+" width="+width);
  mesh.vertices=verts;var colors=new Color32[verts.Length];for(int i=0;i<colors.Length;i++)colors[i]=new Color32(255,255,255,255);
  mesh.colors32=colors;mesh.AddBlendShapeFrame("DistanceOutline",100,delta,zero,zero);mesh.RecalculateBounds();
  var b=mesh.bounds;b.Expand(width*4);mesh.bounds=b;return mesh;
 }
 /// <summary>
 /// The outline child shares the bones and root bone of a skinned original so it deforms with it;
 /// it casts and receives no shadows.
 /// </summary>
 internal static Renderer AddOutline(Renderer main,Mesh mesh,Material mat,string unique){
  var go=new GameObject(OutlinePrefix+unique);go.transform.SetParent(main.transform,false);Renderer result;
  var smr=main as SkinnedMeshRenderer;if(smr!=null){
   var skinned=go.AddComponent<SkinnedMeshRenderer>();skinned.sharedMesh=mesh;skinned.bones=smr.bones;skinned.rootBone=smr.rootBone;skinned.localBounds=smr.localBounds;skinned.updateWhenOffscreen=false;result=skinned;
  } else {go.AddComponent<MeshFilter>().sharedMesh=mesh;result=go.AddComponent<MeshRenderer>();}
  result.sharedMaterial=mat;result.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;result.receiveShadows=false;return result;
 }
}
