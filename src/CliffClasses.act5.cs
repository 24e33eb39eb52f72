// The ACT V legendary effects that need a class of their own.

using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content {

 /// <summary>
 /// Wraps the flat calm effect for the legend system. Attach turns the parameter dictionary into
 /// one FlatCalm, and the other three overrides cast the untyped state they receive back to
 /// FlatCalm before handing work to it.
 /// </summary>
 internal sealed class FlatCalmClass : CliffClass {
  /// <summary>
  /// Key is returned as Name and is also passed to Shipped, so the name and the gate check use the
  /// same string.
  /// </summary>
  internal const string Key = "flat_calm";
  internal override string Name { get { return Key; } }

  internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems) {
   // Supporter-authored, so a different build only ignores it.
   if (!Shipped(legend, Key, problems)) return null;
   // This line is reached only when Shipped passes. A null return above leaves Forget, Forge and
   // Describe with nothing to cast, so they do nothing or return an empty string.
   FlatCalm calm = new FlatCalm();
   // Each Num call passes the field's own starting value as the fallback, followed by the lower
   // and upper bounds for that key, here 3 and 30.
   calm.Radius = Num(p, "radius", calm.Radius, 3f, 30f);
   calm.Lasts = Num(p, "lasts", calm.Lasts, 1f, 20f);
   calm.Slow = Num(p, "slow", calm.Slow, 0f, 0.9f);
   calm.Share = Num(p, "share", calm.Share, 0f, 1f);
   calm.Speed = Num(p, "speed", calm.Speed, 10f, 200f);
   calm.Range = Num(p, "range", calm.Range, 5f, 120f);
   calm.Cooldown = Num(p, "cooldown", calm.Cooldown, 1f, 120f);
   calm.Scale = Num(p, "scale", calm.Scale, 0.3f, 5f);
   // String keys take no bounds, so the field's starting value is the only fallback.
   calm.Source = LegendDefinitions.Str(p, "source", calm.Source);
   calm.Launch = LegendDefinitions.Str(p, "launch", calm.Launch);
   calm.Sound = LegendDefinitions.Str(p, "sound", calm.Sound);
   calm.Land = LegendDefinitions.Str(p, "land", calm.Land);
   calm.Hush = LegendDefinitions.Str(p, "hush", calm.Hush);
   calm.Fizzle = LegendDefinitions.Str(p, "fizzle", calm.Fizzle);
   calm.Steam = LegendDefinitions.Str(p, "steam", calm.Steam);
   calm.Look = LegendDefinitions.Str(p, "look", calm.Look);
   return calm;
  }
  internal override void Forget(Legend legend, object state) {
   // The as cast yields null for a null state or for another class's state object, which makes
   // Forget a no-op in those cases.
   FlatCalm calm = state as FlatCalm;
   if (calm != null) calm.Forget();
  }
  internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state) {
   FlatCalm calm = state as FlatCalm;
   return calm == null ? "" : calm.Forge(legend);
  }
  internal override string Describe(ItemDrop.ItemData item, Legend legend, object state) {
   FlatCalm calm = state as FlatCalm;
   // Describe also waits on Made, so the text stays empty until Made is set, even when the state
   // object exists.
   return calm != null && calm.Made != null ? calm.Describe(item) : "";
  }
 }

 /// <summary>
 /// This class follows the same Attach, Forget, Forge and Describe pattern as FlatCalm, with its
 /// own key and parameters.
 /// </summary>
 internal sealed class BraceAndCrankClass : CliffClass {
  internal const string Key = "brace_and_crank";
  internal override string Name { get { return Key; } }

  /// <summary>
  /// There is no Shipped gate here, so Attach always returns a new BraceAndCrank. Neither Num nor
  /// Str is given the problems list, so nothing in this method adds to it.
  /// </summary>
  internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems) {
   BraceAndCrank bracing = new BraceAndCrank();
   bracing.Guard = Num(p, "guard", bracing.Guard, 0f, 0.9f);
   bracing.Crank = Num(p, "crank", bracing.Crank, 1f, 8f);
   bracing.Stamina = Num(p, "stamina", bracing.Stamina, 0f, 40f);
   bracing.Drift = Num(p, "drift", bracing.Drift, 0.1f, 3f);
   bracing.Plant = LegendDefinitions.Str(p, "plant", bracing.Plant);
   bracing.Sound = LegendDefinitions.Str(p, "sound", bracing.Sound);
   bracing.Seated = LegendDefinitions.Str(p, "seated", bracing.Seated);
   bracing.Hum = LegendDefinitions.Str(p, "hum", bracing.Hum);
   return bracing;
  }
  internal override void Forget(Legend legend, object state) {
   BraceAndCrank bracing = state as BraceAndCrank;
   if (bracing != null) bracing.Forget();
  }
  internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state) {
   BraceAndCrank bracing = state as BraceAndCrank;
   return bracing == null ? "" : bracing.Forge(legend);
  }
  internal override string Describe(ItemDrop.ItemData item, Legend legend, object state) {
   BraceAndCrank bracing = state as BraceAndCrank;
   // Unlike FlatCalm and CliffHail, Describe here needs only a state of the right type, with no
   // Made check.
   return bracing == null ? "" : bracing.Describe(item);
  }
 }

 internal sealed class SightingClass : CliffClass {
  internal const string Key = "sighting";
  internal override string Name { get { return Key; } }

  internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems) {
   Sighting sighting = new Sighting();
   // Steps is read with Int and the bounds 1 to 12, so it stays a whole number. The other numeric
   // fields in this method are read as floats with Num.
   sighting.Steps = Int(p, "steps", sighting.Steps, 1, 12);
   sighting.Each = Num(p, "each", sighting.Each, 0f, 1f);
   sighting.Quicker = Num(p, "quicker", sighting.Quicker, 0f, 0.5f);
   sighting.Floor = Num(p, "floor", sighting.Floor, 0.1f, 1f);
   sighting.Drift = Num(p, "drift", sighting.Drift, 0.5f, 10f);
   sighting.Window = Num(p, "window", sighting.Window, 2f, 60f);
   sighting.Look = LegendDefinitions.Str(p, "look", sighting.Look);
   sighting.Sound = LegendDefinitions.Str(p, "sound", sighting.Sound);
   return sighting;
  }
  internal override void Forget(Legend legend, object state) {
   Sighting sighting = state as Sighting;
   if (sighting != null) sighting.Forget();
  }
  internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state) {
   Sighting sighting = state as Sighting;
   return sighting == null ? "" : sighting.Forge(legend);
  }
  /// <summary>
  /// A null or foreign state gives an empty string rather than an exception, the same as in Forge.
  /// </summary>
  internal override string Describe(ItemDrop.ItemData item, Legend legend, object state) {
   Sighting sighting = state as Sighting;
   return sighting == null ? "" : sighting.Describe(item);
  }
 }

 /// <summary>
 /// This class is gated by Shipped like FlatCalm, so a build that does not ship the key gets null
 /// state and empty Forge and Describe results.
 /// </summary>
 internal sealed class CliffHailClass : CliffClass {
  internal const string Key = "cliff_hail";
  internal override string Name { get { return Key; } }

  internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems) {
   // Supporter-authored, so a different build only ignores it.
   if (!Shipped(legend, Key, problems)) return null;
   CliffHail hail = new CliffHail();
   hail.Hold = Num(p, "hold", hail.Hold, 0.2f, 4f);
   // Bolts is a whole count from 1 to 60, so it goes through Int rather than Num.
   hail.Bolts = Int(p, "bolts", hail.Bolts, 1, 60);
   hail.Lasts = Num(p, "lasts", hail.Lasts, 0.5f, 10f);
   // Wide and Tight take the same 0 to 45 bounds.
   hail.Wide = Num(p, "wide", hail.Wide, 0f, 45f);
   hail.Tight = Num(p, "tight", hail.Tight, 0f, 45f);
   hail.Range = Num(p, "range", hail.Range, 5f, 120f);
   hail.Speed = Num(p, "speed", hail.Speed, 10f, 250f);
   // Share may go up to 3 here, whereas FlatCalm's Share stops at 1.
   hail.Share = Num(p, "share", hail.Share, 0f, 3f);
   hail.Final = Num(p, "final", hail.Final, 0f, 10f);
   hail.Stamina = Num(p, "stamina", hail.Stamina, 0f, 100f);
   hail.Cooldown = Num(p, "cooldown", hail.Cooldown, 1f, 120f);
   hail.Scale = Num(p, "scale", hail.Scale, 0.3f, 5f);
   hail.Env = LegendDefinitions.Str(p, "env", hail.Env);
   hail.Source = LegendDefinitions.Str(p, "source", hail.Source);
   hail.Charge = LegendDefinitions.Str(p, "charge", hail.Charge);
   hail.Launch = LegendDefinitions.Str(p, "launch", hail.Launch);
   hail.Sound = LegendDefinitions.Str(p, "sound", hail.Sound);
   hail.Thunder = LegendDefinitions.Str(p, "thunder", hail.Thunder);
   return hail;
  }
  internal override void Forget(Legend legend, object state) {
   CliffHail hail = state as CliffHail;
   if (hail != null) hail.Forget();
  }
  internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state) {
   CliffHail hail = state as CliffHail;
   return hail == null ? "" : hail.Forge(legend);
  }
  internal override string Describe(ItemDrop.ItemData item, Legend legend, object state) {
   CliffHail hail = state as CliffHail;
   // This is the only Describe in the file that passes the legend on to the state's own Describe
   // as well as the item.
   return hail != null && hail.Made != null ? hail.Describe(item, legend) : "";
  }
 }
}
