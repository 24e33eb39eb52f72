using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
	/// <summary>
	/// The 'aurora_whirl' power: the pair's whirl, struck in <c>rings</c> rings
	/// <c>gap</c> seconds apart.
	///
	/// SSD:
	///   'power: aurora_whirl'
	///   'radius: ...'                  optional, 1 to 30 metres
	///   'grown: ...'                   optional, 0 to 20
	///   'share: ...'                   optional
	///   'push: ...'                    optional
	///   'stagger: ...'                 optional
	///   'cooldown: ...'                optional
	///   'rings: ...'                   optional, 1 to 8
	///   'gap: ...'                     optional: seconds between rings
	///   'look: ...'                    optional
	///   'ring: ...'                    optional
	///   'sound: ...'                   optional
	///   'hit: ...'                     optional
	/// </summary>
	internal sealed class AuroraWhirlClass : SwiftClass
	{
		internal const string Key = "aurora_whirl";

		internal override string Name => Key;

		/// <summary>
		/// Clamps each value into range; rings is kept between 1 and 8.
		/// </summary>
		internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
		{
			AuroraWhirl whirl = new AuroraWhirl();
			// Radius is held between 1 and 30 metres, so the whirl never shrinks to nothing.
			whirl.Radius = Mathf.Clamp(LegendDefinitions.Num(p, "radius", whirl.Radius), 1f, 30f);
			whirl.Grown = Mathf.Clamp(LegendDefinitions.Num(p, "grown", whirl.Grown), 0f, 20f);
			whirl.Share = Mathf.Clamp(LegendDefinitions.Num(p, "share", whirl.Share), 0f, 3f);
			whirl.Push = Mathf.Clamp(LegendDefinitions.Num(p, "push", whirl.Push), 0f, 500f);
			whirl.Stagger = Mathf.Clamp(LegendDefinitions.Num(p, "stagger", whirl.Stagger), 0f, 10f);
			whirl.Cooldown = Mathf.Clamp(LegendDefinitions.Num(p, "cooldown", whirl.Cooldown), 0f, 120f);
			whirl.Rings = Mathf.Clamp(LegendDefinitions.Int(p, "rings", whirl.Rings), 1, 8);
			// At least 0.05 s between rings, so rings never share a frame.
			whirl.Gap = Mathf.Clamp(LegendDefinitions.Num(p, "gap", whirl.Gap), 0.05f, 2f);
			whirl.Look = LegendDefinitions.Str(p, "look", whirl.Look);
			whirl.Ring = LegendDefinitions.Str(p, "ring", whirl.Ring);
			whirl.Sound = LegendDefinitions.Str(p, "sound", whirl.Sound);
			whirl.Hit = LegendDefinitions.Str(p, "hit", whirl.Hit);
			return whirl;
		}

		internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
		{
			AuroraWhirl whirl = state as AuroraWhirl;
			return whirl == null ? "" : whirl.Forge(legend);
		}

		internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
		{
			AuroraWhirl whirl = state as AuroraWhirl;
			return whirl == null ? "" : whirl.Describe(item);
		}
	}
}
