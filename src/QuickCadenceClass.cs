using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
	/// <summary>
	/// The 'quick_cadence' power: every Nth swing in a chain opens a cadence of
	/// quick cuts ahead of the wielder, alternating between the frost and the
	/// spirit side, with more cuts as Untouched's tally fills.
	///
	/// SSD:
	///   'power: quick_cadence'
	///   'chain: 3'                     optional: every Nth swing opens one
	///   'cuts: 3'                      optional: cuts the cadence holds
	///   'extra: 3'                     optional: cuts added at a full tally
	///   'gap: 0.07'                    optional: seconds between cuts
	///   'share: 0.16'                  optional
	///   'radius: 3.4'                  optional
	///   'reach: 3.2'                   optional: metres ahead of the wielder
	///   'push: 25'                     optional
	///   'stagger: 1'                   optional
	///   'look: fx_iceshard_hit'        optional: struck on each hit
	///   'sound: sfx_knife_swing'       optional
	/// </summary>
	internal sealed class QuickCadenceClass : SwiftClass
	{
		internal const string Key = "quick_cadence";

		internal override string Name => Key;

		/// <summary>
		/// Values are clamped rather than refused; chain and cuts never drop below 1.
		/// </summary>
		internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
		{
			QuickCadence cadence = new QuickCadence();
			// Chain 1 opens a cadence on every swing; 3 opens one on the third, sixth and so on.
			cadence.Chain = Mathf.Clamp(LegendDefinitions.Int(p, "chain", cadence.Chain), 1, 10);
			cadence.Cuts = Mathf.Clamp(LegendDefinitions.Int(p, "cuts", cadence.Cuts), 1, 20);
			cadence.Extra = Mathf.Clamp(LegendDefinitions.Int(p, "extra", cadence.Extra), 0, 20);
			// A gap of at least 0.02 s keeps the cuts on separate frames.
			cadence.Gap = Mathf.Clamp(LegendDefinitions.Num(p, "gap", cadence.Gap), 0.02f, 1f);
			cadence.Share = Mathf.Clamp(LegendDefinitions.Num(p, "share", cadence.Share), 0f, 3f);
			cadence.Radius = Mathf.Clamp(LegendDefinitions.Num(p, "radius", cadence.Radius), 0.5f, 12f);
			// Reach 0 centres the cut on the wielder.
			cadence.Reach = Mathf.Clamp(LegendDefinitions.Num(p, "reach", cadence.Reach), 0f, 12f);
			cadence.Push = Mathf.Clamp(LegendDefinitions.Num(p, "push", cadence.Push), 0f, 500f);
			cadence.Stagger = Mathf.Clamp(LegendDefinitions.Num(p, "stagger", cadence.Stagger), 0f, 10f);
			cadence.Look = LegendDefinitions.Str(p, "look", cadence.Look);
			cadence.Sound = LegendDefinitions.Str(p, "sound", cadence.Sound);
			return cadence;
		}

		internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
		{
			QuickCadence cadence = state as QuickCadence;
			return cadence == null ? "" : cadence.Forge(legend);
		}

		internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
		{
			QuickCadence cadence = state as QuickCadence;
			return cadence == null ? "" : cadence.Describe(item);
		}
	}
}
