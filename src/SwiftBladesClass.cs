using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
	/// <summary>
	/// The 'swift_blades' power: the pair's two sides, a frost (rime) one and a
	/// spirit (aurora) one, each with its own halo and its own element.
	///
	/// SSD:
	///   'power: swift_blades'
	///   'skin: ...'                    optional
	///   'strip: [...]'                 optional
	///   'rime_halo: [r, g, b, a]'      optional: the frost side's halo
	///   'aurora_halo: [r, g, b, a]'    optional: the spirit side's halo
	///   'imbue: ...'                   optional, 0 to 4
	///   'imbue_head: ...'              optional, 0 to 1
	///   'rime_first: true'             optional
	///   'rime_left: true'              optional: which blade is the frost side
	///   'rime_element: frost'          the frost side's element
	///   'aurora_element: spirit'       the spirit side's element
	///   'hush: [...]'                  optional
	///   'imbue_life: ...'              optional, 0 to 20 seconds
	///   'imbue_local: false'           optional
	///   'imbue_flip: false'            optional
	///   'imbue_toward: true'           optional
	/// </summary>
	internal sealed class SwiftBladesClass : SwiftClass
	{
		internal const string Key = "swift_blades";

		internal override string Name => Key;

		/// <summary>
		/// Fills a fresh SwiftBlades and writes the shared legend fields; the returned object is
		/// the state later handed to Forge.
		/// </summary>
		internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
		{
			SwiftBlades blades = new SwiftBlades();
			blades.Skin = LegendDefinitions.Str(p, "skin", blades.Skin);
			blades.RimeHalo = Tone(p, "rime_halo", blades.RimeHalo);
			blades.AuroraHalo = Tone(p, "aurora_halo", blades.AuroraHalo);
			blades.Strip.Clear();
			blades.Strip.AddRange(LegendDefinitions.Strings(p, "strip"));

			// Both halo lists are cleared before adding so a second Attach on the same legend
			// never leaves duplicate Rime or Aurora entries.
			legend.HaloParts.Clear();
			legend.HaloParts.Add(new KeyValuePair<string, Color>("Rime", blades.RimeHalo));
			legend.HaloParts.Add(new KeyValuePair<string, Color>("Aurora", blades.AuroraHalo));
			legend.Imbue = Mathf.Clamp(LegendDefinitions.Num(p, "imbue", legend.Imbue), 0f, 4f);
			legend.ImbueHead = Mathf.Clamp(LegendDefinitions.Num(p, "imbue_head", legend.ImbueHead), 0f, 1f);
			// The frost side's order is kept in EmberFirst and mirrored into the static RimeFirst
			// below, so both must be read after this line.
			legend.EmberFirst = LegendDefinitions.Bool(p, "rime_first", legend.EmberFirst);
			legend.Hush.Clear();
			legend.Hush.AddRange(LegendDefinitions.Strings(p, "hush"));
			legend.ImbueLife = Mathf.Clamp(LegendDefinitions.Num(p, "imbue_life", legend.ImbueLife), 0f, 20f);
			legend.ImbueLocal = LegendDefinitions.Bool(p, "imbue_local", legend.ImbueLocal);
			legend.ImbueFlip = LegendDefinitions.Bool(p, "imbue_flip", legend.ImbueFlip);
			legend.ImbueToward = LegendDefinitions.Bool(p, "imbue_toward", legend.ImbueToward);
			OdinsSwiftBlades.RimeFirst = legend.EmberFirst;

			// Cleared before the two Add calls; a side whose element is unknown is reported and
			// left out, so the list can hold zero, one or two parts.
			legend.ElementParts.Clear();
			// Defaults to true, so without the key the frost side is the left blade and the spirit
			// side the right; the two sides always get opposite hands.
			bool rimeLeft = LegendDefinitions.Bool(p, "rime_left", true);
			OdinsSwiftBlades.RimeOnLeft = rimeLeft;
			Add(legend, "Rime", LegendDefinitions.Str(p, "rime_element", "frost"), rimeLeft, problems);
			Add(legend, "Aurora", LegendDefinitions.Str(p, "aurora_element", "spirit"), !rimeLeft, problems);
			return blades;
		}

		/// <summary>
		/// An empty or null element name silently adds no part, with no problem reported.
		/// </summary>
		private static void Add(Legend legend, string part, string element, bool left, List<string> problems)
		{
			if (string.IsNullOrEmpty(element))
				return;
			// Unknown names fall back to Blunt inside Bite; any kind index below 3 is refused,
			// which keeps Blunt and the other low kinds from being taken as an element.
			int kind = LootRarity.KindIndex(LegendDefinitions.Bite(element, HitData.DamageType.Blunt));
			if (kind < 3)
			{
				problems.Add("legend " + legend.Id + " swift_blades does not know the element "
					+ element + " for its " + part + " side");
				return;
			}
			legend.ElementParts.Add(new LegendElementPart { Part = part, Kind = kind, Left = left });
		}

		/// <summary>
		/// Puts the legend's shared fields back to fixed values: Imbue 1, ImbueHead 0.62,
		/// EmberFirst true, ImbueToward true, the rest off or empty.
		/// </summary>
		internal override void Forget(Legend legend, object state)
		{
			legend.ElementParts.Clear();
			legend.HaloParts.Clear();
			legend.Imbue = 1f;
			legend.ImbueHead = 0.62f;
			legend.EmberFirst = true;
			legend.Hush.Clear();
			legend.ImbueLife = 0f;
			legend.ImbueLocal = false;
			legend.ImbueFlip = false;
			legend.ImbueToward = true;
		}

		internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
		{
			// A state of any other type, or null, forges nothing and yields an empty string.
			SwiftBlades blades = state as SwiftBlades;
			return blades == null ? "" : blades.Forge(prefab, shared, legend);
		}

		internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
		{
			// The text gets two rounded totals: slash, blunt and pierce as one number, and fire,
			// frost, lightning, poison and spirit as the other.
			HitData.DamageTypes d = item.GetDamage();
			return Loc.T("legend_power_swift_blades", Mathf.RoundToInt(d.m_slash + d.m_blunt + d.m_pierce),
				Mathf.RoundToInt(d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit));
		}
	}
}
