using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
	/// <summary>
	/// The 'untouched' power: the pair's tally, which the pair's other powers read
	/// to step up their own effects.
	///
	/// SSD:
	///   'power: untouched'
	///   'steps: ...'          optional, 1 to 40
	///   'per_step: ...'       optional, 0 to 0.5
	///   'speed: ...'          optional, 0 to 0.05
	///   'window: ...'         optional, 1 to 60 seconds
	///   'dodge_steps: ...'    optional, 0 to 20
	///   'look: ...'           optional
	///   'sound: ...'          optional
	/// </summary>
	internal sealed class UntouchedClass : SwiftClass
	{
		internal const string Key = "untouched";

		internal override string Name => Key;

		/// <summary>
		/// Every number is clamped, so a bad value in the definition never fails; it is pulled to
		/// the nearest bound, e.g. steps 100 becomes 40.
		/// </summary>
		internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
		{
			Untouched untouched = new Untouched();
			// At least one step, so the tally always has a step to fill.
			untouched.Steps = Mathf.Clamp(LegendDefinitions.Int(p, "steps", untouched.Steps), 1, 40);
			untouched.PerStep = Mathf.Clamp(LegendDefinitions.Num(p, "per_step", untouched.PerStep), 0f, 0.5f);
			untouched.Speed = Mathf.Clamp(LegendDefinitions.Num(p, "speed", untouched.Speed), 0f, 0.05f);
			// The window stays at least one second, whatever the definition gives.
			untouched.Window = Mathf.Clamp(LegendDefinitions.Num(p, "window", untouched.Window), 1f, 60f);
			untouched.DodgeSteps = Mathf.Clamp(LegendDefinitions.Int(p, "dodge_steps", untouched.DodgeSteps), 0, 20);
			untouched.Look = LegendDefinitions.Str(p, "look", untouched.Look);
			untouched.Sound = LegendDefinitions.Str(p, "sound", untouched.Sound);
			return untouched;
		}

		/// <summary>
		/// Clears only the tally's own state; a null or foreign state is ignored.
		/// </summary>
		internal override void Forget(Legend legend, object state)
		{
			(state as Untouched)?.Clear();
		}

		internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
		{
			Untouched untouched = state as Untouched;
			return untouched == null ? "" : untouched.Forge(legend);
		}

		internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
		{
			Untouched untouched = state as Untouched;
			return untouched == null ? "" : untouched.Describe(item);
		}
	}
}
