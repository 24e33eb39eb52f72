/*
 * Six pack classes each tie a config key to one rule object. Attach builds a fresh rule and reads
 * each tunable from the parameter dictionary p through PackClass.Num, PackClass.Int,
 * PackClass.Tone or LegendDefinitions.Str, passing the rule's own current value as the fallback
 * and, for numbers, a lower and upper bound. The rule comes back as untyped state. Later overrides
 * (Forget, Forge, Describe) cast that state back to their rule type and delegate to it. Where a
 * grown value exists, one of its bounds is the base value read just before it, so the order of the
 * reads matters.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
  /// <summary>
  /// Name returns Key itself, so the class name and the config key are always the same string.
  /// </summary>
  internal sealed class SoapBubbleClass : PackClass
  {
    internal const string Key = "soap_bubble";

    internal override string Name => Key;

    internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
    {
      // Each field's initial value on the new rule doubles as the fallback argument for its read.
      var bubble = new SoapBubble();
      bubble.Every = PackClass.Int(p, "every", bubble.Every, 1, 10);
      bubble.Share = PackClass.Num(p, "share", bubble.Share, 0f, 3f);
      // The lower bound for GrownShare is the Share just read, so the grown value is kept at or
      // above the base one. If this read ran before the Share read, it would be bounded by the
      // untouched default instead.
      bubble.GrownShare = PackClass.Num(p, "grown_share", bubble.GrownShare, bubble.Share, 4f);
      bubble.Speed = PackClass.Num(p, "speed", bubble.Speed, 5f, 80f);
      bubble.Range = PackClass.Num(p, "range", bubble.Range, 4f, 50f);
      bubble.Blast = PackClass.Num(p, "blast", bubble.Blast, 0.5f, 8f);
      bubble.Cooldown = PackClass.Num(p, "cooldown", bubble.Cooldown, 0.5f, 30f);
      // GrownCooldown is capped by the Cooldown just read, the reverse of the share pair: growth
      // may shorten the wait, but these bounds keep it from lengthening it. For example, a
      // cooldown of 6 gives grown_cooldown a range of 0.5 to 6.
      bubble.GrownCooldown = PackClass.Num(p, "grown_cooldown", bubble.GrownCooldown, 0.5f, bubble.Cooldown);
      bubble.Push = PackClass.Num(p, "push", bubble.Push, 0f, 300f);
      bubble.Scale = PackClass.Num(p, "scale", bubble.Scale, 0.2f, 3f);
      bubble.Pvp = PackClass.Num(p, "pvp", bubble.Pvp, 0f, 1f);
      bubble.Source = LegendDefinitions.Str(p, "source", bubble.Source);
      bubble.Cast = LegendDefinitions.Str(p, "cast", bubble.Cast);
      bubble.Hit = LegendDefinitions.Str(p, "hit", bubble.Hit);
      bubble.Sound = LegendDefinitions.Str(p, "sound", bubble.Sound);
      bubble.Tint = PackClass.Tone(p, "tint", bubble.Tint);
      bubble.Glow = PackClass.Num(p, "glow", bubble.Glow, 0f, 4f);
      return bubble;
    }

    /// <summary>
    /// The as cast with ?. turns a null or foreign state into a no-op for the rule's own Forget.
    /// </summary>
    internal override void Forget(Legend legend, object state)
    {
      (state as SoapBubble)?.Forget();
      // Telroria.Forget runs on every forget, even when the state is not a SoapBubble.
      Telroria.Forget();
    }

    internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared,
      Legend legend, object state)
    {
      // A null state or a state of another type yields an empty string rather than throwing. Every
      // Forge and Describe override in these classes follows the same pattern.
      var rule = state as SoapBubble;
      return rule == null ? "" : rule.Forge();
    }

    internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
    {
      var rule = state as SoapBubble;
      return rule == null ? "" : rule.Describe(item);
    }
  }


  /// <summary>
  /// This class follows the same Attach pattern, with radius, reach and lane bounding the area.
  /// </summary>
  internal sealed class SpringCleaningClass : PackClass
  {
    internal const string Key = "spring_cleaning";

    internal override string Name => Key;

    internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
    {
      var rule = new SpringCleaning();
      rule.Radius = PackClass.Num(p, "radius", rule.Radius, 2f, 20f);
      rule.Share = PackClass.Num(p, "share", rule.Share, 0f, 3f);
      // The floor is the configured share, and the cap is 4.
      rule.GrownShare = PackClass.Num(p, "grown_share", rule.GrownShare, rule.Share, 4f);
      rule.Push = PackClass.Num(p, "push", rule.Push, 0f, 300f);
      rule.Cooldown = PackClass.Num(p, "cooldown", rule.Cooldown, 2f, 300f);
      // The grown cooldown may not exceed the base cooldown just read. For example, a cooldown of
      // 20 allows grown_cooldown from 2 to 20.
      rule.GrownCooldown = PackClass.Num(p, "grown_cooldown", rule.GrownCooldown, 2f, rule.Cooldown);
      rule.Reach = PackClass.Num(p, "reach", rule.Reach, 2f, 30f);
      rule.Lane = PackClass.Num(p, "lane", rule.Lane, 1f, 16f);
      rule.Slow = PackClass.Num(p, "slow", rule.Slow, 0f, 0.9f);
      rule.Pvp = PackClass.Num(p, "pvp", rule.Pvp, 0f, 1f);
      rule.Look = LegendDefinitions.Str(p, "look", rule.Look);
      rule.Sound = LegendDefinitions.Str(p, "sound", rule.Sound);
      rule.Wash = LegendDefinitions.Str(p, "wash", rule.Wash);
      rule.WashSound = LegendDefinitions.Str(p, "wash_sound", rule.WashSound);
      rule.Dust = PackClass.Tone(p, "dust", rule.Dust);
      rule.Water = PackClass.Tone(p, "water", rule.Water);
      return rule;
    }

    internal override void Forget(Legend legend, object state)
    {
      (state as SpringCleaning)?.Forget();
    }

    internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared,
      Legend legend, object state)
    {
      var rule = state as SpringCleaning;
      return rule == null ? "" : rule.Forge();
    }

    internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
    {
      var rule = state as SpringCleaning;
      return rule == null ? "" : rule.Describe(item);
    }
  }


  /// <summary>
  /// This class overrides Attach, Forge and Describe but not Forget.
  /// </summary>
  internal sealed class SweepTheLegClass : PackClass
  {
    internal const string Key = "sweep_the_leg";

    internal override string Name => Key;

    internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
    {
      var rule = new SweepTheLeg();
      rule.Reach = PackClass.Num(p, "reach", rule.Reach, 1f, 8f);
      rule.Angle = PackClass.Num(p, "angle", rule.Angle, 20f, 360f);
      rule.Splash = PackClass.Num(p, "splash", rule.Splash, 1f, 10f);
      rule.Share = PackClass.Num(p, "share", rule.Share, 0f, 3f);
      // The same share-then-grown ordering as the other classes keeps GrownShare at or above
      // Share.
      rule.GrownShare = PackClass.Num(p, "grown_share", rule.GrownShare, rule.Share, 4f);
      rule.Push = PackClass.Num(p, "push", rule.Push, 0f, 300f);
      rule.Pvp = PackClass.Num(p, "pvp", rule.Pvp, 0f, 1f);
      rule.Look = LegendDefinitions.Str(p, "look", rule.Look);
      rule.Sound = LegendDefinitions.Str(p, "sound", rule.Sound);
      rule.Wash = LegendDefinitions.Str(p, "wash", rule.Wash);
      rule.WashSound = LegendDefinitions.Str(p, "wash_sound", rule.WashSound);
      rule.Dust = PackClass.Tone(p, "dust", rule.Dust);
      rule.Water = PackClass.Tone(p, "water", rule.Water);
      return rule;
    }

    internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared,
      Legend legend, object state)
    {
      var rule = state as SweepTheLeg;
      return rule == null ? "" : rule.Forge();
    }

    internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
    {
      var rule = state as SweepTheLeg;
      return rule == null ? "" : rule.Describe(item);
    }
  }


  /// <summary>
  /// Window, Step and Most are read before Every and Share. Only GrownMost and GrownShare depend on
  /// an earlier read.
  /// </summary>
  internal sealed class ElbowGreaseClass : PackClass
  {
    internal const string Key = "elbow_grease";

    internal override string Name => Key;

    internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
    {
      var rule = new ElbowGrease();
      rule.Window = PackClass.Num(p, "window", rule.Window, 0.5f, 10f);
      rule.Step = PackClass.Num(p, "step", rule.Step, 0f, 0.5f);
      rule.Most = PackClass.Num(p, "most", rule.Most, 0f, 1f);
      // GrownMost is floored by the Most just read and capped at 1. For example, a Most of 0.3
      // leaves 0.3 to 1 for grown_most.
      rule.GrownMost = PackClass.Num(p, "grown_most", rule.GrownMost, rule.Most, 1f);
      // Every is read as an integer between 1 and 10, unlike the float reads around it.
      rule.Every = PackClass.Int(p, "every", rule.Every, 1, 10);
      rule.Share = PackClass.Num(p, "share", rule.Share, 0f, 3f);
      rule.GrownShare = PackClass.Num(p, "grown_share", rule.GrownShare, rule.Share, 4f);
      rule.Pvp = PackClass.Num(p, "pvp", rule.Pvp, 0f, 1f);
      rule.Look = LegendDefinitions.Str(p, "look", rule.Look);
      rule.Shine = PackClass.Tone(p, "shine", rule.Shine);
      return rule;
    }

    internal override void Forget(Legend legend, object state)
    {
      (state as ElbowGrease)?.Forget();
    }

    internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared,
      Legend legend, object state)
    {
      var rule = state as ElbowGrease;
      return rule == null ? "" : rule.Forge();
    }

    internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
    {
      var rule = state as ElbowGrease;
      return rule == null ? "" : rule.Describe(item);
    }
  }


  /// <summary>
  /// The rule type here is TeaTime. Hold, radius and lasts each have their own float bounds.
  /// </summary>
  internal sealed class TeaTimeClass : PackClass
  {
    internal const string Key = "tea_time";

    internal override string Name => Key;

    internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
    {
      var rule = new TeaTime();
      rule.Hold = PackClass.Num(p, "hold", rule.Hold, 0.2f, 4f);
      rule.Radius = PackClass.Num(p, "radius", rule.Radius, 1f, 30f);
      rule.Lasts = PackClass.Num(p, "lasts", rule.Lasts, 1f, 20f);
      rule.Heal = PackClass.Num(p, "heal", rule.Heal, 0f, 1f);
      // GrownHeal is floored by the Heal just read, and both stay within 0 to 1.
      rule.GrownHeal = PackClass.Num(p, "grown_heal", rule.GrownHeal, rule.Heal, 1f);
      rule.Stamina = PackClass.Num(p, "stamina", rule.Stamina, 0f, 200f);
      rule.Gather = LegendDefinitions.Str(p, "gather", rule.Gather);
      rule.Look = LegendDefinitions.Str(p, "look", rule.Look);
      rule.Sound = LegendDefinitions.Str(p, "sound", rule.Sound);
      rule.Tint = PackClass.Tone(p, "tint", rule.Tint);
      rule.Glow = PackClass.Num(p, "glow", rule.Glow, 0f, 4f);
      return rule;
    }

    internal override void Forget(Legend legend, object state)
    {
      (state as TeaTime)?.Forget();
    }

    internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared,
      Legend legend, object state)
    {
      var rule = state as TeaTime;
      return rule == null ? "" : rule.Forge();
    }

    internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
    {
      var rule = state as TeaTime;
      return rule == null ? "" : rule.Describe(item);
    }
  }


  /// <summary>
  /// This class overrides only Attach and Describe.
  /// </summary>
  internal sealed class SweptOffFeetClass : PackClass
  {
    internal const string Key = "swept_off_their_feet";

    internal override string Name => Key;

    internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
    {
      var rule = new SweptOffFeet();
      // Push is bounded to 0 to 2 here, far narrower than the 0 to 300 the other classes give the
      // same key.
      rule.Push = PackClass.Num(p, "push", rule.Push, 0f, 2f);
      return rule;
    }

    internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
    {
      var rule = state as SweptOffFeet;
      return rule == null ? "" : rule.Describe(item);
    }
  }
}
