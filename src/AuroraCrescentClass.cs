using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
	/// <summary>
	/// The 'aurora_crescent' power: the pair's ranged mark. A swing throws a crescent
	/// of frost or of spirit out to <c>range</c> down the aim, up to <c>extra</c>
	/// more fanned out as Untouched's tally fills.
	///
	/// SSD:
	///   'power: aurora_crescent'
	///   'rime: staff_iceshard_projectile'             optional
	///   'aurora: projectile_splitner_nature'          optional
	///   'share: 0.14'                  optional
	///   'speed: 46'                    optional
	///   'range: 30'                    optional: metres down the aim
	///   'cooldown: 0.18'               optional
	///   'extra: 2'                     optional: added crescents at a full tally
	///   'fan: 9'                       optional: degrees between them
	///   'cast: fx_iceshard_launch'     optional
	///   'hit: fx_natureweapon_hit'     optional
	/// </summary>
	internal sealed class AuroraCrescentClass : SwiftClass
	{
		internal const string Key = "aurora_crescent";

		internal override string Name => Key;

		/// <summary>
		/// Refuses the power and returns null when Shipped reports it cannot be used on this
		/// legend; the problem list then carries the reason.
		/// </summary>
		internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
		{
			if (!Shipped(legend, Key, problems))
				return null;
			AuroraCrescent crescent = new AuroraCrescent();
			crescent.Rime = LegendDefinitions.Str(p, "rime", crescent.Rime);
			crescent.Aurora = LegendDefinitions.Str(p, "aurora", crescent.Aurora);
			// Share is a part of the item's might, from 0 to 3 times it.
			crescent.Share = Mathf.Clamp(LegendDefinitions.Num(p, "share", crescent.Share), 0f, 3f);
			// Speed has a floor of 5 because the flight time is reach divided by speed; 30 m at 46
			// gives about 0.7 s.
			crescent.Speed = Mathf.Clamp(LegendDefinitions.Num(p, "speed", crescent.Speed), 5f, 150f);
			crescent.Range = Mathf.Clamp(LegendDefinitions.Num(p, "range", crescent.Range), 4f, 80f);
			crescent.Cooldown = Mathf.Clamp(LegendDefinitions.Num(p, "cooldown", crescent.Cooldown), 0f, 10f);
			// Up to 8 added crescents, so at most 9 fly from one swing.
			crescent.Extra = Mathf.Clamp(LegendDefinitions.Int(p, "extra", crescent.Extra), 0, 8);
			crescent.Fan = Mathf.Clamp(LegendDefinitions.Num(p, "fan", crescent.Fan), 0f, 45f);
			crescent.Cast = LegendDefinitions.Str(p, "cast", crescent.Cast);
			crescent.Hit = LegendDefinitions.Str(p, "hit", crescent.Hit);
			return crescent;
		}

		internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
		{
			AuroraCrescent crescent = state as AuroraCrescent;
			return crescent == null ? "" : crescent.Forge(legend);
		}

		internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
		{
			AuroraCrescent crescent = state as AuroraCrescent;
			// Gives no text until Forge has made the frost clone, so an unforged crescent is not
			// described.
			return crescent == null || crescent.RimeMade == null ? "" : crescent.Describe(item);
		}
	}
}
