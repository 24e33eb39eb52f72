/*
 * Frames camera shots of the weapon the player holds. It sizes the camera distance from the
 * weapon's rendered bounds and the camera's field of view. Close shoots from the current facing.
 * Sun and SunHeld first turn the player toward the sun with a side offset, then turn back to the
 * saved facing. Shots are wrapped in Sharp(true)/Sharp(false), which turns off motion blur and
 * depth of field and hides trailing wind particles. The hidden renderers are kept in the shared
 * Calmed list until Sharp(false) restores them, so each Sharp(true) must be followed by
 * Sharp(false).
 */
using System; using System.Collections; using System.Collections.Generic; using HarmonyLib; using UnityEngine; namespace CysaRa.Content { internal static class PilotWeaponShot {
 /// <summary>
 /// Turn is the yaw offset returned by Side. Nearest and Farthest clamp the fitted distance, and
 /// Clear is the minimum gap between the camera point and the player.
 /// </summary>
 private const float Turn=35f;
 private const float Nearest=1.5f;
 private const float Farthest=2.3f;
 private const float Clear=2.3f;
 internal static IEnumerator Close(string name,Player p,TestPilot.Check c) { yield return Take(name,p,c); }
 /// <summary>
 /// The sun direction is rotated by minus the Side offset before facing it, so the weapon-holding
 /// side turns toward the light.
 /// </summary>
 internal static IEnumerator Sun(string name,Player p,TestPilot.Check c) { var keep=p.transform.forward; yield return Face(p,Quaternion.Euler(0f,-Side(p),0f)*PilotKitMeter.SunWay()); yield return Take(name,p,c); yield return Face(p,keep); }
 internal static IEnumerator SunHeld(string name,Player p,TestPilot.Check c) { var keep=p.transform.forward; float side=Side(p); yield return Face(p,Quaternion.Euler(0f,-side,0f)*PilotKitMeter.SunWay()); Sharp(true); yield return PilotSoak.Vista(name,Vector3.zero,side,2.6f,0.35f,c,p.transform,1.15f,null,true); Sharp(false); yield return Face(p,keep); }
 /// <summary>
 /// Field accessors for VisEquipment's private hand-instance fields. Each use checks them for null.
 /// </summary>
 private static readonly AccessTools.FieldRef<VisEquipment,GameObject> RightInstance=SafeAccess.FieldRef<VisEquipment,GameObject>("m_rightItemInstance");
 private static readonly AccessTools.FieldRef<VisEquipment,GameObject> LeftInstance=SafeAccess.FieldRef<VisEquipment,GameObject>("m_leftItemInstance");
 /// <summary>
 /// Only filled when empty, so a repeated Sharp(true) does not add a renderer twice. Sharp(false)
 /// clears it.
 /// </summary>
 private static readonly List<Renderer> Calmed=new List<Renderer>();
 /// <summary>
 /// Only enabled wind particle renderers with trails are hidden. Turning off reapplies the camera
 /// settings and re-enables every renderer that was hidden.
 /// </summary>
 internal static void Sharp(bool on) { var fx=CameraEffects.instance; if (fx==null) return; if (!on) { AccessTools.Method(typeof(CameraEffects),"ApplySettings")?.Invoke(fx,null); foreach (var rr in Calmed) if (rr!=null) rr.enabled=true; Calmed.Clear(); return; } if (EnvMan.instance!=null && Calmed.Count==0) foreach (var ps in EnvMan.instance.GetComponentsInChildren<GlobalWind>(true)) { var psys=ps.GetComponent<ParticleSystem>(); var psr=ps.GetComponent<ParticleSystemRenderer>(); if (psys==null||psr==null||!psr.enabled) continue; if (psys.trails.enabled) { psr.enabled=false; Calmed.Add(psr); } } AccessTools.Method(typeof(CameraEffects),"SetMotionBlur")?.Invoke(fx,new object[]{false}); AccessTools.Method(typeof(CameraEffects),"SetDof")?.Invoke(fx,new object[]{false}); var dof=Traverse.Create(fx).Field("m_dof").GetValue<Behaviour>(); if (dof!=null) dof.enabled=false; }
 /// <summary>
 /// Gives +35 when a right-hand instance exists or the left hand is empty. It gives -35 only when
 /// the weapon sits in the left hand alone.
 /// </summary>
 private static float Side(Player p) { var ve=p!=null?p.GetVisEquipment():null; var r=ve!=null&&RightInstance!=null?RightInstance(ve):null; var l=ve!=null&&LeftInstance!=null?LeftInstance(ve):null; return r!=null||l==null ? Turn : -Turn; }
 /// <summary>
 /// Transforms all eight corners of each mesh's local bounds into world space and grows one box
 /// around both hands. Disabled renderers, non-mesh renderers and aura renderers are left out.
 /// </summary>
 private static bool Held(Player p,out Bounds box) { box=default(Bounds); var ve=p!=null?p.GetVisEquipment():null; if (ve==null) return false; bool got=false; foreach (var hand in new[]{RightInstance!=null?RightInstance(ve):null, LeftInstance!=null?LeftInstance(ve):null}) { if (hand==null) continue; foreach (var r in hand.GetComponentsInChildren<Renderer>()) { if (r==null || !r.enabled || !(r is MeshRenderer || r is SkinnedMeshRenderer) || HeldLooks.Aura(r.transform)) continue; var mesh=(r is SkinnedMeshRenderer sm)?sm.sharedMesh:r.GetComponent<MeshFilter>()?.sharedMesh; if (mesh==null) continue; var b=mesh.bounds; for (int i=0;i<8;i++) { var world=r.transform.TransformPoint(b.center+Vector3.Scale(b.extents,new Vector3((i&1)==0?-1f:1f,(i&2)==0?-1f:1f,(i&4)==0?-1f:1f))); if (!got) { box=new Bounds(world,Vector3.zero); got=true; } else box.Encapsulate(world); } } }
   // A box whose extents exceed 3 units counts as not found, so Take falls back to a fixed size.
   return got && box.extents.magnitude<3f; }
 /// <summary>
 /// Facing and aiming are applied twice, 0.35 seconds apart, with angular velocity zeroed, so the
 /// turn holds.
 /// </summary>
 private static IEnumerator Face(Player p,Vector3 way) { way.y=0f; if (p==null||way.sqrMagnitude<1e-4f) yield break; way.Normalize(); for (int i=0;i<2;i++) { PilotDev5.Face(p,p.transform.position+way); PilotKit.Aim(way); var rb=p.GetComponent<Rigidbody>(); if (rb!=null) { rb.angularVelocity=Vector3.zero; rb.rotation=Quaternion.LookRotation(way); } yield return new WaitForSeconds(0.35f); } }
 private static IEnumerator Take(string name,Player p,TestPilot.Check c) {
   Vector3 centre; float half;
   // Without usable bounds, the weapon point from LegendHeirloomLook is used with an assumed
   // half-size of 0.6.
   if (!Held(p,out var box)) { centre=LegendHeirloomLook.WeaponAt(p); half=0.6f; }
   else { centre=box.center; half=Mathf.Max(0.25f,box.extents.magnitude); }
   var cam=GameCamera.instance!=null?GameCamera.instance.GetComponent<Camera>():Camera.main;
   // Uses half the camera's vertical field of view in radians, or 65 degrees when no camera or an
   // invalid value is found.
   var rad=(cam!=null && cam.fieldOfView>1f ? cam.fieldOfView : 65f)*0.5f*Mathf.Deg2Rad;
   // Fits the half-size plus 5% into the view: a half-size of 1.0 at 65 degrees gives 1.05 /
   // sin(32.5°) ≈ 1.96. A half-size of 0.6 gives about 1.17, which is clamped up to 1.5.
   float dist=Mathf.Clamp(half*1.05f/Mathf.Sin(rad),Nearest,Farthest);
   float bearing=p.transform.eulerAngles.y+Side(p);
   // Steps out 0.05 at a time until the raised camera point is at least 2.3 from the player's
   // position, stopping at 3.3. This can push past Farthest.
   while (dist<3.3f) { var way=Quaternion.Euler(0f,bearing,0f)*Vector3.forward; if (Vector3.Distance(centre+way*dist+Vector3.up*(dist*0.2f),p.transform.position)>=Clear) break; dist+=0.05f; }
   // Records the final distance and the weapon's size as twice the half-size, e.g. "1.96 m for a
   // weapon 2.00 m across".
   c.Put("frame_"+name, dist.ToString("0.00",System.Globalization.CultureInfo.InvariantCulture)+" m for a weapon "+(half*2f).ToString("0.00",System.Globalization.CultureInfo.InvariantCulture)+" m across");
   Sharp(true); yield return PilotSoak.Vista(name,centre,bearing,dist,dist*0.2f,c,null,1.25f,null,true,p.transform);
   Sharp(false); }
}
}
