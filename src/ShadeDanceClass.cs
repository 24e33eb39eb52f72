using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
	/// <summary>
	/// The 'shade_dance' power: whirls of shade that strike the foes about them,
	/// answered at the end by a release.
	///
	/// SSD:
	///   'power: shade_dance'
	///   'lasts: ...'                   optional, 1 to 20 seconds
	///   'every: ...'                   optional: seconds between whirls
	///   'share: ...'                   optional
	///   'radius: ...'                  optional
	///   'spread: ...'                  optional
	///   'push: ...'                    optional
	///   'stagger: ...'                 optional
	///   'final_share: ...'             optional: the release
	///   'final_radius: ...'            optional
	///   'steps: ...'                   optional, 0 to 20
	///   'shade: ...'                   optional
	///   'look: ...'                    optional
	///   'blast: ...'                   optional
	///   'sound: ...'                   optional
	/// </summary>
	internal sealed class ShadeDanceClass : SwiftClass
	{
		internal const string Key = "shade_dance";

		internal override string Name => Key;

		/// <summary>
		/// Clamps each value; lasts 1 to 20 s and every 0.1 to 3 s bound how many whirls one dance
		/// holds.
		/// </summary>
		internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
		{
			ShadeDance dance = new ShadeDance();
			dance.Lasts = Mathf.Clamp(LegendDefinitions.Num(p, "lasts", dance.Lasts), 1f, 20f);
			// With lasts 10 and every 0.5 a dance holds about twenty whirls.
			dance.Every = Mathf.Clamp(LegendDefinitions.Num(p, "every", dance.Every), 0.1f, 3f);
			dance.Share = Mathf.Clamp(LegendDefinitions.Num(p, "share", dance.Share), 0f, 3f);
			dance.Radius = Mathf.Clamp(LegendDefinitions.Num(p, "radius", dance.Radius), 1f, 20f);
			dance.Spread = Mathf.Clamp(LegendDefinitions.Num(p, "spread", dance.Spread), 1f, 20f);
			dance.Push = Mathf.Clamp(LegendDefinitions.Num(p, "push", dance.Push), 0f, 500f);
			dance.Stagger = Mathf.Clamp(LegendDefinitions.Num(p, "stagger", dance.Stagger), 0f, 10f);
			dance.FinalShare = Mathf.Clamp(LegendDefinitions.Num(p, "final_share", dance.FinalShare), 0f, 3f);
			// The release's radius may reach 30 metres, beyond the whirls' 20.
			dance.FinalRadius = Mathf.Clamp(LegendDefinitions.Num(p, "final_radius", dance.FinalRadius), 1f, 30f);
			// Tally steps added per dance are at most 20.
			dance.Steps = Mathf.Clamp(LegendDefinitions.Int(p, "steps", dance.Steps), 0, 20);
			dance.Shade = LegendDefinitions.Str(p, "shade", dance.Shade);
			dance.Look = LegendDefinitions.Str(p, "look", dance.Look);
			dance.Blast = LegendDefinitions.Str(p, "blast", dance.Blast);
			dance.Sound = LegendDefinitions.Str(p, "sound", dance.Sound);
			return dance;
		}

		internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
		{
			ShadeDance dance = state as ShadeDance;
			return dance == null ? "" : dance.Forge(legend);
		}

		internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
		{
			ShadeDance dance = state as ShadeDance;
			return dance == null ? "" : dance.Describe(item);
		}
	}
}
