using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
	/// <summary>
	/// The 'ghost_pass' power: a blink along the wielder's facing that cuts the
	/// foes along its path, and cuts them again <c>delay</c> seconds later from
	/// where the wielder stepped from.
	///
	/// SSD:
	///   'power: ghost_pass'
	///   'range: 7'                     optional: metres blinked through
	///   'share: 0.55'                  optional
	///   'radius: 2.6'                  optional
	///   'push: 40'                     optional
	///   'stagger: 1.5'                 optional
	///   'stamina: 18'                  optional
	///   'cooldown: 2.2'                optional: seconds held between passes
	///   'delay: 0.35'                  optional: wait before the answering cut
	///   'shade_share: 0.5'             optional: the answering cut's part of share
	///   'steps: 1'                     optional: tally steps a passing hit adds
	///   'shade: vfx_aspect_summoned_prespawn'   optional: left at departure and arrival
	///   'cut: fx_seeker_melee_hit'     optional: struck on each passing victim
	///   'sound: sfx_wraith_attack'     optional
	/// </summary>
	internal sealed class GhostPassClass : SwiftClass
	{
		internal const string Key = "ghost_pass";

		internal override string Name => Key;

		/// <summary>
		/// Each value is clamped into its range, so out-of-range numbers never fail the definition.
		/// </summary>
		internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
		{
			GhostPass pass = new GhostPass();
			pass.Range = Mathf.Clamp(LegendDefinitions.Num(p, "range", pass.Range), 2f, 20f);
			pass.Share = Mathf.Clamp(LegendDefinitions.Num(p, "share", pass.Share), 0f, 3f);
			pass.Radius = Mathf.Clamp(LegendDefinitions.Num(p, "radius", pass.Radius), 0.5f, 10f);
			pass.Push = Mathf.Clamp(LegendDefinitions.Num(p, "push", pass.Push), 0f, 500f);
			pass.Stagger = Mathf.Clamp(LegendDefinitions.Num(p, "stagger", pass.Stagger), 0f, 10f);
			pass.Stamina = Mathf.Clamp(LegendDefinitions.Num(p, "stamina", pass.Stamina), 0f, 100f);
			pass.Cooldown = Mathf.Clamp(LegendDefinitions.Num(p, "cooldown", pass.Cooldown), 0f, 60f);
			// The answering cut waits at least 0.05 s, never firing in the same frame as the pass.
			pass.Delay = Mathf.Clamp(LegendDefinitions.Num(p, "delay", pass.Delay), 0.05f, 3f);
			// The answering cut deals share times shade_share; with 0.55 and 0.5 that is 0.275 of
			// might.
			pass.ShadeShare = Mathf.Clamp(LegendDefinitions.Num(p, "shade_share", pass.ShadeShare), 0f, 2f);
			// Tally steps are at most 10 per pass that strikes anything.
			pass.Steps = Mathf.Clamp(LegendDefinitions.Int(p, "steps", pass.Steps), 0, 10);
			pass.Shade = LegendDefinitions.Str(p, "shade", pass.Shade);
			pass.Cut = LegendDefinitions.Str(p, "cut", pass.Cut);
			pass.Sound = LegendDefinitions.Str(p, "sound", pass.Sound);
			return pass;
		}

		internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
		{
			GhostPass pass = state as GhostPass;
			return pass == null ? "" : pass.Forge(legend);
		}

		internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
		{
			GhostPass pass = state as GhostPass;
			return pass == null ? "" : pass.Describe(item);
		}
	}
}
