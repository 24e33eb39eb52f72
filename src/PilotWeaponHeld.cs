/*
 * Photographs each weapon in a configurable list while the player holds it, once in daylight and
 * once at golden hour, and records what the held item renders as text metrics. Register adds the
 * "weaponheld" suite to TestPilot.Suites. The suite runs Shots, which prepares a cleared,
 * invulnerable player wearing a configurable armour set. For each item it equips, turns the
 * player, calls Measure, takes several Vista shots and unequips. Environment variables can
 * override the item lists and the two times of day. Feet optionally compares boot visibility
 * between two armour sets first. Shots restores debug time, grass, inventory and god mode only if
 * it runs to its end.
 */
using System; using System.Collections; using System.Collections.Generic; using System.Linq; using UnityEngine; namespace CysaRa.Content { internal static class PilotWeaponHeld { private const string S = "weaponheld";
 internal static void Register() { TestPilot.Suites[S] = Suite; }
 /// <summary>
 /// Reads a comma-separated list from the named environment variable, using the fallback when it is
 /// unset or empty. Empty entries are dropped before trimming, so an entry of only spaces survives
 /// as an empty string.
 /// </summary>
 private static string[] List(string name, string fallback) { string v=Environment.GetEnvironmentVariable(name); if (string.IsNullOrEmpty(v)) v=fallback; return v.Split(new[]{','},StringSplitOptions.RemoveEmptyEntries).Select(x=>x.Trim()).ToArray(); }
 /// <summary>
 /// The suite is a single Run of Shots, passing the label and 600 through to TestPilot.
 /// </summary>
 private static IEnumerator Suite(TestPilot t) { yield return t.Run(S,"each reworked weapon and the vanilla weapon it is built from, held in daylight and at golden hour",Shots,600); }
 /// <summary>
 /// Does nothing when no EnvMan exists. Otherwise it switches to debug time of day so the given
 /// value takes effect.
 /// </summary>
 private static void Time(float at) { if (EnvMan.instance!=null) { EnvMan.instance.m_debugTimeOfDay=true; EnvMan.instance.m_debugTime=at; } }
 private static void Measure(TestPilot.Check c, Player p, string name) {
   // Skips particle and skinned renderers and any mesh that is not CPU-readable, because the
   // triangle count needs readable data. Glow is the brightest emission channel, and only when the
   // _EMISSION keyword is on: emission (0.5, 1.2, 0.3) gives "glow 1.2".
   var seen=new List<string>(); foreach (var r in p.GetComponentsInChildren<Renderer>(false)) { if (r is ParticleSystemRenderer || r is SkinnedMeshRenderer) continue; var mf=r.GetComponent<MeshFilter>(); if (mf==null||mf.sharedMesh==null||!mf.sharedMesh.isReadable) continue; var m=r.sharedMaterial; var tex=m!=null && m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null; float glow=0f; if (m!=null && m.HasProperty("_EmissionColor") && m.IsKeywordEnabled("_EMISSION")) { var ec=m.GetColor("_EmissionColor"); glow=Mathf.Max(ec.r,Mathf.Max(ec.g,ec.b)); } seen.Add(r.name+" "+(mf.sharedMesh.triangles.Length/3)+" tris "+(tex!=null?tex.name+" "+tex.width:"-")+" glow "+glow.ToString("0.##",System.Globalization.CultureInfo.InvariantCulture)+(r.isVisible?" shown":"")); }
   // Identical descriptions collapse into one, and at most 30 are kept so the metric stays
   // bounded.
   c.Put("held_"+name, string.Join("; ", seen.Distinct().Take(30).ToArray()));
   // Falls back to the player's position when no active RightHand transform is found.
   var hand=p.GetComponentsInChildren<Transform>(false).FirstOrDefault(x=>x.name=="RightHand"); var at= hand!=null? hand.position : p.transform.position;
   // Searches the whole scene, keeping only enabled non-directional lights within 2.5 units of the
   // hand, so the sun never counts.
   c.Put("lamps_"+name, string.Join("; ", UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None).Where(l=>l!=null&&l.enabled&&l.type!=LightType.Directional&&Vector3.Distance(l.transform.position,at)<2.5f).Select(l=>l.name+" "+l.intensity.ToString("0.##",System.Globalization.CultureInfo.InvariantCulture)+" r"+l.range.ToString("0.#",System.Globalization.CultureInfo.InvariantCulture)).ToArray()));
   // Lists up to 20 distinct names of particle renderers that are currently visible under the
   // player.
   c.Put("particles_"+name, string.Join("; ", p.GetComponentsInChildren<ParticleSystemRenderer>(false).Where(r=>r.isVisible).Select(r=>r.name).Distinct().Take(20).ToArray()));
   c.Put("lods_"+name, string.Join("; ", p.GetComponentsInChildren<LODGroup>(false).Select(g=>g.name+":"+g.lodCount).ToArray()));
 }
 private static IEnumerator Shots(TestPilot.Check c) {
   // Invulnerability, an empty bag and a cleared area of 30 units keep combat, pickups and nearby
   // objects out of the shots.
   yield return PilotDev5.OnLand(c); var p=PilotKit.Me; p.SetGodMode(true); PilotKit.ClearBag();
   PilotDev5.ClearAround(p.transform.position,30f,p); PilotDev5.ClearGrowth(p.transform.position,20f);
   // The armour stays worn for the whole run; only the held items are equipped and unequipped per
   // loop.
   var wear=List("MP_HELD_WEAR","HelmetFlametal,ArmorFlametalChest,ArmorFlametalLegs,CapeAsh");
   foreach (var n in wear) { var it=PilotKit.Give(n,1,1); if (it!=null) p.EquipItem(it); }
   PilotSkjaldmeyKit.Grassless(true);
   // Any non-empty value of MP_HELD_FEET runs two boot comparisons before the weapons. The "new"
   // set is the same list already worn.
   if ((Environment.GetEnvironmentVariable("MP_HELD_FEET")??"").Length>0) { yield return Feet(c,p,"vanilla",List("MP_HELD_FEET_VANILLA","HelmetFlametal,ArmorFlametalChest,ArmorFlametalLegs,CapeAsh")); yield return Feet(c,p,"new",wear); }
   var held=List("MP_HELD_LIST","MP_Legend_Stormgrinder,MaceEldnerLightning");
   // Parsing uses the invariant culture, so "0.5" works in every locale. Missing or unparsable
   // values fall back to 0.42, and to 0.68 for golden hour.
   float day=float.TryParse(Environment.GetEnvironmentVariable("MP_HELD_DAY")??"",System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out var dd)?dd:0.42f;
   float gold=float.TryParse(Environment.GetEnvironmentVariable("MP_HELD_GOLD")??"",System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out var gg)?gg:0.68f;
   // The sun light is read once and reused for every item.
   var sun = EnvMan.instance!=null ? EnvMan.instance.m_dirLight : null;
   foreach (var name in held) {
     // A failed give is recorded by Expect and the item is skipped rather than ending the loop.
     var it=PilotKit.Give(name,1,1); if (!c.Expect(it!=null,"could not give "+name)) continue;
     // Legendary items are woken and set to full growth before equipping, so they show their fully
     // grown look.
     if (SupporterLegendaries.Of(it)!=null) { LegendWaking.Wake(p,it); LegendGrowth.Set(it,1f); }
     // The 3.5 second wait lets the new time of day and the equipped model settle before turning.
     p.EquipItem(it); Time(day); yield return new WaitForSeconds(3.5f);
     if (sun!=null) {
       // Negating the sun light's forward gives the direction toward the sun. Flattening it keeps
       // the turn horizontal.
       var lit = -sun.transform.forward; lit.y=0f;
       // A sun almost straight overhead leaves a near-zero vector, so no turn happens. Otherwise
       // the player faces 35 degrees off the sun's bearing.
       if (lit.sqrMagnitude>1e-4f) { var look=Quaternion.Euler(0f,-35f,0f)*lit.normalized; p.SetLookDir(look,0f); p.transform.rotation=Quaternion.LookRotation(look); }
     }
     yield return new WaitForSeconds(0.8f); Measure(c,p,name);
     yield return PilotSoak.Vista("held_"+name+"_day_front34", Vector3.zero, 35f, 1.9f, 0.1f, c, p.transform, 1.1f);
     yield return PilotSoak.Vista("held_"+name+"_day_side", Vector3.zero, 90f, 1.9f, 0.1f, c, p.transform, 1.1f);
     var hand=p.GetComponentsInChildren<Transform>(false).FirstOrDefault(x=>x.name=="RightHand");
     // The close shot of the right hand is offset 50 degrees from the player's yaw and is skipped
     // when no RightHand exists.
     if (hand!=null) yield return PilotSoak.Vista("held_"+name+"_day_hand", hand.position, p.transform.eulerAngles.y+50f, 1.2f, 0.1f, c, null, 1.25f);
     var off=p.GetComponentsInChildren<Transform>(false).FirstOrDefault(x=>x.name=="LeftHand");
     // The left-hand shot is taken only when the player actually holds a left item.
     if (off!=null && p.LeftItem!=null) yield return PilotSoak.Vista("held_"+name+"_day_lefthand", off.position, p.transform.eulerAngles.y-50f, 1.2f, 0.1f, c, null, 1.25f);
     Time(gold); yield return new WaitForSeconds(1.5f);
     yield return PilotSoak.Vista("held_"+name+"_gold_front34", Vector3.zero, 35f, 1.9f, 0.1f, c, p.transform, 1.1f);
     // The golden-hour side shot uses -90, the opposite value to the daylight side shot.
     yield return PilotSoak.Vista("held_"+name+"_gold_side", Vector3.zero, -90f, 1.9f, 0.1f, c, p.transform, 1.1f);
     // Unequipping before the next item keeps two weapons from showing at once.
     p.UnequipItem(it); yield return new WaitForSeconds(0.5f);
   }
   // Hands time of day back to the normal clock once every item is done.
   if (EnvMan.instance!=null) EnvMan.instance.m_debugTimeOfDay=false;
   PilotSkjaldmeyKit.Grassless(false); PilotKit.ClearBag(); p.SetGodMode(false);
 }
 private static IEnumerator Feet(TestPilot.Check c, Player p, string tag, string[] pieces) {
   // Every piece, not only legendary ones, gets full growth. Pieces that fail to give are skipped
   // silently.
   foreach (var k in pieces) { var it=PilotKit.Give(k,1,1); if (it!=null) { LegendGrowth.Set(it,1f); p.EquipItem(it); } }
   // Uses a fixed time of 0.45 rather than MP_HELD_DAY.
   Time(0.45f); yield return new WaitForSeconds(3f);
   var sun = EnvMan.instance!=null ? EnvMan.instance.m_dirLight : null;
   // Faces straight toward the flattened sun direction, with no 35 degree offset.
   if (sun!=null) { var lit=-sun.transform.forward; lit.y=0f; if (lit.sqrMagnitude>1e-4f) { p.SetLookDir(lit.normalized,0f); p.transform.rotation=Quaternion.LookRotation(lit.normalized); } }
   yield return new WaitForSeconds(0.8f);
   // Counts only visible renderers whose names contain "Boot", recorded under feet_ plus the tag.
   var shown=new List<string>(); foreach (var rr in p.GetComponentsInChildren<Renderer>(false)) if (rr.name.Contains("Boot") && rr.isVisible) shown.Add(rr.name);
   c.Put("feet_"+tag, string.Join("; ", shown));
   yield return PilotSoak.Vista("feet_"+tag+"_front34", Vector3.zero, 35f, 1.3f, 0.1f, c, p.transform, 0.3f);
   yield return PilotSoak.Vista("feet_"+tag+"_side", Vector3.zero, 90f, 1.3f, 0.1f, c, p.transform, 0.3f);
   yield return PilotSoak.Vista("feet_"+tag+"_back", Vector3.zero, 160f, 1.3f, 0.1f, c, p.transform, 0.3f);
   // The last shot uses a larger distance of 2.6 to show the whole body.
   yield return PilotSoak.Vista(
     "feet_"+tag+"_body", Vector3.zero, 25f, 2.6f, 0.2f, c, p.transform, 0.9f);
 }
}
}
