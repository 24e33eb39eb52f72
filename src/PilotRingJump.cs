using System;
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
	// checks how high each leap power lifts the pilot from solid ground
	//
	// each trial first walks the pilot out of the way of anything above or ahead that the leap
	// would throw him into, in steps of twelve metres, until the room reads as open
	internal static class PilotRingJump
	{
		private const string S = "ringjump";
		private static int _solid;
		internal static void Register()
		{
			TestPilot.Suites[S] = Suite;
		}
		private static IEnumerator Suite(TestPilot t)
		{
			yield return t.Run(S, "red leap from solid ground", c => Measure(c, typeof(LanternBerserk), "Leap", 2.5f), 30f);
			yield return t.Run(S, "blue leap from solid ground", c => Measure(c, typeof(LanternAegir), "Leap", 4f), 30f);
			yield return t.Run(S, "orange wing from solid ground", c => Measure(c, typeof(LanternFafnir), "Wing", 1.5f), 30f);
			yield return t.Run(S, "violet falcon from solid ground", c => Measure(c, typeof(LanternFreyja), "Falcon", 3f), 30f);
			yield return t.Run(S, "team lift from solid ground", c => Measure(c, typeof(LanternTeam), "Lift", 5f), 30f);
		}
		// how far along this way the first solid thing stands, or all of most when nothing is hit;
		// only the ground, pieces and vehicles count, triggers are passed through
		private static float Room(Vector3 from, Vector3 way, float most)
		{
			// The mask is worked out once and cached; zero stands for not yet computed.
			if (_solid == 0)
				_solid = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
			RaycastHit hit;
			if (!Physics.Raycast(from, way, out hit, most, _solid, QueryTriggerInteraction.Ignore))
				return most;
			return hit.distance;
		}
		// something less than ten metres over the head, or closer than eight metres ahead, is room
		// the leap would throw the pilot into
		private static bool Blocked(Player p)
		{
			return Room(p.transform.position + Vector3.up * 2.2f, Vector3.up, 12f) < 10f
				|| Room(p.transform.position + Vector3.up * 1f, LanternConstructs.Flat(p), 10f) < 8f;
		}
		private static IEnumerator Measure(TestPilot.Check c, Type type, string name, float least)
		{
			Player p = PilotKit.Me;
			// God mode stays on from before the first wait until after landing.
			p.SetGodMode(true);
			float w = 0f;
			while (w < 6f && !p.IsOnGround())
			{
				yield return new WaitForSeconds(0.2f);
				w += 0.2f;
			}
			// let the pilot settle on the ground before leaping
			yield return new WaitForSeconds(1f);
			int moved = 0;
			// After six tries the trial leaps anyway; the room values recorded below show whether
			// it is still blocked.
			for (int i = 0; i < 6 && Blocked(p); i++)
			{
				// Each try steps twelve metres out from where the pilot now stands, turning sixty
				// degrees more each time, so six tries circle once, e.g. i = 3 goes straight back.
				Vector3 aside = p.transform.position + Quaternion.Euler(0f, 60f * i, 0f) * Vector3.forward * 12f;
				// The new spot sits 0.3 m above the ground height so the pilot lands rather than
				// starting inside the terrain.
				aside.y = ZoneSystem.instance.GetGroundHeight(aside) + 0.3f;
				p.TeleportTo(aside, p.transform.rotation, false);
				moved++;
				yield return new WaitForSeconds(0.5f);
				w = 0f;
				while (w < 4f && !p.IsOnGround())
				{
					yield return new WaitForSeconds(0.2f);
					w += 0.2f;
				}
				yield return new WaitForSeconds(0.5f);
			}
			c.Put("moved_for_room", moved);
			c.Put("head_room_m", PilotKit.F(Room(p.transform.position + Vector3.up * 2.2f, Vector3.up, 12f)));
			c.Put("ahead_room_m", PilotKit.F(Room(p.transform.position + Vector3.up * 1f, LanternConstructs.Flat(p), 10f)));
			c.Put("on_ground", p.IsOnGround());
			float start = p.transform.position.y;
			float top = start;
			// The power must be a static method taking only a Player; it is called with no
			// instance.
			AccessTools.Method(type, name, new Type[] { typeof(Player) }).Invoke(null, new object[] { p });
			w = 0f;
			// The highest point is sampled every frame for 1.6 s after the leap, e.g. a start of
			// 30 and a top of 33.5 gives a rise of 3.5.
			while (w < 1.6f)
			{
				top = Mathf.Max(top, p.transform.position.y);
				yield return null;
				w += Time.deltaTime;
			}
			c.Put("rise_m", top - start);
			c.Expect(top - start >= least, name + " rose only " + (top - start) + " m from the ground, wanted at least " + least);
			// land again before the next trial
			w = 0f;
			while (w < 6f && !p.IsOnGround())
			{
				yield return new WaitForSeconds(0.2f);
				w += 0.2f;
			}
			p.SetGodMode(false);
		}
	}
}
