/*
 * Logs how a unit holds a weapon, reading the holding handler's private hand joints by reflection.
 * Joint returns a hand joint only when the weapon is held and UnifiedGripPolicy accepts it.
 * Capture then logs once per unit name and hand, comparing anchor positions with the palm and the
 * arm length, with extra collider and body dumps for one named unit.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Landfall.TABS;
using UnityEngine;

static class NativeGripAudit {
 /// <summary>
 /// If the private field is not found these stay null and Joint returns null.
 /// </summary>
 static readonly FieldInfo Left=typeof(HoldingHandler).GetField("leftHandJoint",BindingFlags.Instance|BindingFlags.NonPublic);
 static readonly FieldInfo Right=typeof(HoldingHandler).GetField("rightHandJoint",BindingFlags.Instance|BindingFlags.NonPublic);
 /// <summary>
 /// Keys of the form name/hand, so each unit name logs once per hand for the life of the process.
 /// </summary>
 static readonly HashSet<string> logged=new HashSet<string>();
 /// <summary>
 /// Round-trip format in invariant culture, so logged numbers read back exactly in any locale.
 /// </summary>
 static string F(float x) {return x.ToString("R",CultureInfo.InvariantCulture);}
 static string V(Vector3 v) {return F(v.x)+","+F(v.y)+","+F(v.z);}
 internal static ConfigurableJoint Joint(Unit u,Holdable h,bool left) {
  if(u==null||u.holdingHandler==null||h==null||!h.held)return null;
  var field=left?Left:Right;if(field==null)return null;
  var joint=field.GetValue(u.holdingHandler) as ConfigurableJoint;
  if(joint==null)return null;
  if(!UnifiedGripPolicy.UseJoint(joint.transform==h.transform,joint.connectedBody!=null,joint.gameObject.activeInHierarchy))return null;
  return joint;
 }
 internal static void Capture(Unit u,Holdable h,bool left,ConfigurableJoint joint,Transform shoulder,Transform elbow,Transform wrist,Transform palm) {
  if(joint==null||palm==null)return;
  // The shoulder, elbow and wrist transforms and the joint's connected body are used without null
  // checks.
  string name=u.unitBlueprint.Entity.Name,key=name+"/"+left;if(!logged.Add(key))return;
  // anchorError is zero when the joint is satisfied; arm sums the upper and lower lengths, so 0.3
  // and 0.25 give 0.55, and the policy compares it with the shoulder-to-anchor distance.
  var anchor=joint.transform.TransformPoint(joint.anchor);
  var connected=joint.connectedBody.transform.TransformPoint(joint.connectedAnchor);
  float arm=Vector3.Distance(shoulder.position,elbow.position)+Vector3.Distance(elbow.position,wrist.position);
  Debug.Log("UMA_NATIVE_GRIP "+key+" weapon="+h.name+" body="+joint.connectedBody.name+
   " jointAnchor="+V(joint.anchor)+" connectedAnchor="+V(joint.connectedAnchor)+
   " anchorError="+F(Vector3.Distance(anchor,connected))+" palmError="+F(Vector3.Distance(anchor,palm.position))+
   " chibiArm="+F(arm)+" shoulderReach="+F(Vector3.Distance(shoulder.position,anchor))+
   " reachable="+UnifiedGripPolicy.Reachable(arm,Vector3.Distance(shoulder.position,anchor)));
  // Only this unit gets the weapon collider dump, and only its left-hand capture goes on to dump
  // up to 20 bodies.
  if(name!="Oguri Cap")return;
  foreach(var collider in h.GetComponentsInChildren<Collider>(true).Take(16))
   if(collider!=null)Debug.Log("UMA_NATIVE_WEAPON_SHAPE "+key+" "+collider.GetType().Name+" "+collider.name+
    " center="+V(collider.bounds.center)+" size="+V(collider.bounds.size)+" trigger="+collider.isTrigger);
  if(!left)return;
  foreach(var rb in u.GetComponentsInChildren<Rigidbody>(true).Take(20)) {
   if(rb==null)continue;
   Debug.Log("UMA_NATIVE_BODY "+rb.name+" local="+V(u.transform.InverseTransformPoint(rb.position))+
     " mass="+F(rb.mass)+" scale="+V(rb.transform.lossyScale));
   foreach(var j in rb.GetComponents<Joint>()) if(j!=null&&j.connectedBody!=null)
    Debug.Log("UMA_NATIVE_BODY_JOINT "+rb.name+" -> "+j.connectedBody.name+" anchor="+V(j.anchor)+" connected="+V(j.connectedAnchor));
   // Only colliders attached to this body are listed, so those of child bodies are not repeated
   // under it.
   foreach(var c in rb.GetComponentsInChildren<Collider>(true).Where(c=>c.attachedRigidbody==rb).Take(8))
    Debug.Log("UMA_NATIVE_BODY_SHAPE "+rb.name+" "+c.GetType().Name+" "+c.name+
      " center="+V(c.bounds.center)+" size="+V(c.bounds.size)+" trigger="+c.isTrigger);
  }
 }
}
