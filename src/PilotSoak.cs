using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using CysaRa.Patches;

namespace CysaRa.Content
{
	// The soak: stands at a number of spots across the world, holds while the frames are
	// kept, and reports how long they took. The base, showcase and cinema suites live here
	// too, each registered on its own.
	internal static class PilotSoak
	{
		private const string S = "soak";
		private const int Stops = 8;
		private const float Dwell = 20f;
		private const float WaterLine = 32f;

		private const string B = "basestress";

		private const int Side = 30;

		private const string V = "showcase";
		private const string K = "cinema";
		private const string K2 = "cinema2";

		private static readonly int[] MeasureAfterLayers = new int[] { 1, 3, 6 };
		private static readonly float[] ClearTries = new float[] { 0f, 25f, -25f, 50f, -50f, 75f, -75f, 100f, -100f, 130f, -130f, 160f, -160f };

		private static Vector3 _reefHold;
		private static bool _reefHolding;

		internal static void Register()
		{
			TestPilot.Suites[S] = All;
		}

		private static IEnumerator All(TestPilot t)
		{
			PilotDev5.Day();
			yield return new WaitForSeconds(2f);
			for (int i = 0; i < Stops; i++)
			{
				int b = i;
				Vector3 at = LandNear(b);
				yield return t.Run(S, "stop " + (b + 1) + " at " + Mathf.RoundToInt(at.x) + ", " + Mathf.RoundToInt(at.z),
					c => Stop(c, at), 150f);
			}
		}

		// One base, grown enough to be a worst case, held while everything is measured,
		// then taken down.
		internal static void RegisterBase()
		{
			TestPilot.Suites[B] = BaseAll;
		}

		private static IEnumerator BaseAll(TestPilot t)
		{
			PilotDev5.Day();
			yield return new WaitForSeconds(2f);
			Vector3 at = LandNear(0);
			var placed = new List<GameObject>();
			yield return t.Run(B, "build a massive base and measure frames as it grows",
				c => Grow(c, at, placed), 900f);
			yield return t.Run(B, "tear the base down again", c => Clear(c, placed), 300f);
		}

		private static IEnumerator Grow(TestPilot.Check c, Vector3 at, List<GameObject> placed)
		{
			yield return PilotDev5.TeleportNear(at, c, 0f);
			GameObject floor = PilotKit.Prefab("wood_floor");
			GameObject wall = PilotKit.Prefab("wood_wall_log");
			GameObject pole = PilotKit.Prefab("wood_pole");
			c.Expect(floor != null && wall != null && pole != null, "wood_floor, wood_wall_log and wood_pole prefabs exist");
			if (floor == null || wall == null || pole == null) { yield break; }

			float ground = at.y + 1f;
			int perFrame = 150;
			int made = 0;
			int finalLayers = MeasureAfterLayers[MeasureAfterLayers.Length - 1];
			int layer = 1;
			while (layer <= finalLayers)
			{
				// Each layer sits 4 m above the one below it, so layer 6 stands 20 m over the
				// first floor.
				float y = ground + (layer - 1) * 4f;
				for (int ix = 0; ix < Side; ix++)
				{
					for (int iz = 0; iz < Side; iz++)
					{
						// Centres the 30 by 30 grid on the spot with a 2 m step, pushed 12 m along
						// z: ix runs from -15 to 14, so x spans at.x - 30 to at.x + 28.
						var at2 = new Vector3(at.x + (ix - 15) * 2f, y, at.z + (iz - 15) * 2f + 12f);
						Add(floor, at2, placed);
						// Walls only on the outer ring of the grid: 116 cells of the 900 on each
						// layer.
						if (ix == 0 || iz == 0 || ix == Side - 1 || iz == Side - 1)
						{
							Add(wall, at2 + new Vector3(0f, 1f, 0f), placed);
						}
						// A pole on every cell whose index sum is a multiple of five, 180 of the
						// 900 per layer.
						if ((ix + iz) % 5 == 0)
						{
							Add(pole, at2 + new Vector3(0f, 2f, 0f), placed);
						}
						// Yields every 150 instantiations so a layer is spread over several frames
						// rather than stalling one. The count runs on across layers and never
						// resets.
						if (++made % perFrame == 0) { yield return null; }
					}
				}
				// Furnishing too, on the first floor: containers, a workbench and a fire where
				// someone would live in it.
				if (layer == 1)
				{
					Furnish(at, ground, placed);
				}
				// Frames are sampled only after layers 1, 3 and 6. The loop runs up to the last
				// entry of MeasureAfterLayers, so that array must stay in ascending order.
				if (System.Array.IndexOf(MeasureAfterLayers, layer) >= 0)
				{
					// Three seconds for the new pieces to settle before anything is sampled.
					yield return new WaitForSeconds(3f);
					Measure(c, "layers_" + layer, placed.Count);
					// The whole point of it: how the frames behave while the base holds still.
					yield return Dwelling(c, "layers_" + layer, placed.Count);
					// Once the last layer stands, frame what was built from above it.
					if (layer == finalLayers) {
						Vector3 focus = new Vector3(at.x, ground + 8f, at.z + 12f);
						if (EnvMan.instance != null) { EnvMan.instance.SetForceEnvironment("Clear"); }
						yield return new WaitForSeconds(6f);
						yield return Vista("base_noon", focus, Dwell, 80f, 34f, c);
						Golden();
						yield return Vista("base_golden", focus, 200f, 80f, 26f, c);
					}
				}
				layer++;
			}
		}

		private static void Add(GameObject prefab, Vector3 at, List<GameObject> placed)
		{
			GameObject o = UnityEngine.Object.Instantiate(prefab, at, UnityEngine.Quaternion.identity);
			WearNTear w = o.GetComponent<WearNTear>();
			if (w != null)
			{
				// Turns support and roof wear back on, so the pieces carry the same structural
				// load as ones built in play.
				w.m_noSupportWear = false;
				w.m_noRoofWear = false;
			}
			placed.Add(o);
		}

		// A furnished floor: chests, a workbench, a fire, torches and a cauldron, so what
		// is measured is a place rather than a slab.
		private static void Furnish(Vector3 at, float ground, List<GameObject> placed)
		{
			string[] things = { "piece_chest_wood", "piece_workbench", "fire_pit", "piece_groundtorch_wood", "piece_chest", "piece_cauldron" };
			for (int i = 0; i < 240; i++)
			{
				GameObject p = PilotKit.Prefab(things[i % things.Length]);
				if (p == null) { continue; }
				// Twenty across, with 2.2 m spacing, and 240 items give twelve rows. They sit 0.6
				// m over the first floor, sharing its 12 m z offset. A name whose prefab is
				// missing leaves its slot empty; it is not filled by another.
				Vector3 at2 = new Vector3(at.x + ((i % 20) - 10) * 2.2f, ground + 0.6f, at.z + ((i / 20) - 6) * 2.2f + 12f);
				Add(p, at2, placed);
			}
		}

		private static void Measure(TestPilot.Check c, string key, int pieces)
		{
			c.Put(key + "_pieces", pieces);
		}

		// A base is mostly still: the frames are kept for fifteen seconds while it stands.
		private static IEnumerator Dwelling(TestPilot.Check c, string key, int pieces)
		{
			// Time.unscaledDeltaTime is read after each yield, so each sample is the length of the
			// frame that just finished. Time scale does not affect it.
			var frames = new List<float>(1024);
			int collections = System.GC.CollectionCount(0);
			float until = Time.unscaledTime + 15f;
			while (Time.unscaledTime < until)
			{
				yield return null;
				frames.Add(Time.unscaledDeltaTime * 1000f);
			}
			int over = 0;
			float mean = 0f;
			// The gate here is one millisecond over WaterLine, 33 ms, and the p99 check allows
			// 33.4 ms.
			foreach (float f in frames) { mean += f; if (f > WaterLine + 1f) { over++; } }
			frames.Sort();
			// The index is the ceiling of 99% of the count, less one, capped at the last frame.
			// With 1000 frames it is frames[989]; with 1 frame it is frames[0]. An empty list
			// would throw here, which only a dwell shorter than one frame could give.
			float p99 = frames[Mathf.Min(frames.Count - 1, Mathf.CeilToInt(frames.Count * 0.99f) - 1)];
			c.Put(key + "_avg_ms", (mean / frames.Count).ToString("0.00"));
			c.Put(key + "_p99_ms", p99.ToString("0.00"));
			c.Put(key + "_worst_ms", frames[frames.Count - 1].ToString("0.00"));
			c.Put(key + "_over_33_ms", over);
			// Counts only generation-0 collections that began during the dwell.
			c.Put(key + "_gcs", System.GC.CollectionCount(0) - collections);
			c.Expect(p99 < WaterLine + 1.4f, key + ": the 99th percentile frame is " + p99.ToString("0.0") + " ms with " + pieces + " pieces");
		}

		// Every piece, through the game's own destroy. Ownership is claimed first, which
		// an instance left alone does not have.
		private static IEnumerator Clear(TestPilot.Check c, List<GameObject> placed)
		{
			int gone = 0;
			foreach (GameObject o in placed)
			{
				if (o == null) { continue; }
				var view = o.GetComponent<ZNetView>();
				// A piece without a valid network view was never registered with the scene, so it
				// is destroyed locally.
				if (view != null && view.IsValid())
				{
					// ZNetScene.Destroy works only for the owner, so ownership is taken first.
					view.ClaimOwnership();
					ZNetScene.instance.Destroy(o);
				}
				else
				{
					UnityEngine.Object.Destroy(o);
				}
				// Destroys 200 per frame to keep the teardown from freezing a single frame.
				if (++gone % 200 == 0) { yield return null; }
			}
			// The list is emptied here, so a second Clear on it removes nothing.
			placed.Clear();
			c.Put("removed", gone);
		}

		// ------------------------------------------------------------------
		// Shooting it: pictures of the module in its own world, taken on request.

		internal static void RegisterShowcase()
		{
			TestPilot.Suites[V] = ShowAll;
		}

		// Golden hour, a little earlier when the showcase asks for it.
		internal static void Golden()
		{
			if (EnvMan.instance != null)
			{
				EnvMan.instance.m_debugTimeOfDay = true;
				// Values are fractions of a day. 0.58 is used when the showcase asks for it, and
				// 0.68 otherwise.
				EnvMan.instance.m_debugTime = PilotShowcase.On ? 0.58f : 0.68f;
			}
		}

		private static IEnumerator ShowAll(TestPilot t)
		{
			PilotDev5.Day();
			yield return new WaitForSeconds(2f);
			yield return t.Run(V, "a longship at sea at golden hour", c => ShipScene(c), 240f);
		}

		// The first open water along a bearing, or a spot 900 m out along it.
		private static Vector3 SeaNear(float angle)
		{
			// Walks out in 100 m steps from 350 m to 3200 m. The first point with ground under 12
			// m counts as sea.
			for (float far = 350f; far <= 3200f; far += 100f)
			{
				float x = Mathf.Cos(angle) * far;
				float z = Mathf.Sin(angle) * far;
				if (WorldGenerator.instance != null && WorldGenerator.instance.GetHeight(x, z) < 12f)
				{
					return new Vector3(x, 30f, z);
				}
			}
			return new Vector3(Mathf.Cos(angle) * 900f, 30f, Mathf.Sin(angle) * 900f);
		}

		private static IEnumerator ShipScene(TestPilot.Check c)
		{
			Vector3 sea = SeaNear(0.5f);
			yield return PilotDev5.TeleportNear(sea, c, 0f);
			GameObject prefab = PilotKit.Prefab("VikingShip");
			c.Expect(prefab != null, "the VikingShip prefab exists");
			if (prefab == null) { yield break; }
			// The ship is dropped 30 m to one side of the player, so the player is not inside its
			// hull.
			GameObject ship = UnityEngine.Object.Instantiate(prefab, sea + new Vector3(30f, 0f, 0f), Quaternion.Euler(0f, 100f, 0f));
			yield return new WaitForSeconds(4f);
			Golden();
			yield return new WaitForSeconds(2f);
			Vector3 at = ship.transform.position + Vector3.up * 3f;
			yield return Vista("ship_golden_wide", at, 70f, 55f, 9f, c);
			yield return Vista("ship_golden_close", at, 30f, 26f, 5f, c);
			yield return Vista("ship_golden_low", at, 120f, 34f, 1.5f, c);
			ZNetScene.instance.Destroy(ship);
		}

		internal static void RegisterCinema()
		{
			TestPilot.Suites[K] = CinemaAll;
		}

		private static IEnumerator CinemaAll(TestPilot t)
		{
			PilotDev5.Day();
			if (EnvMan.instance != null) { EnvMan.instance.SetForceEnvironment("Clear"); }
			yield return new WaitForSeconds(2f);
			yield return t.Run(K, "legendary weapons at golden hour", c => Legends(c), 420f);
			yield return t.Run(K, "a village from the air", c => VillageDrone(c), 240f);
		}

		// Gives one of an item and puts it on; notes it when there is no such item.
		private static ItemDrop.ItemData Don(Player p, string name, TestPilot.Check c)
		{
			ItemDrop.ItemData item = PilotKit.Give(name, 1, 1);
			if (item == null) { c.Note("no item " + name); return null; }
			p.EquipItem(item);
			return item;
		}

		private static IEnumerator Legends(TestPilot.Check c)
		{
			Player p = PilotKit.Me;
			Vector3 dry = LandNear(2);

			yield return PilotDev5.TeleportNear(dry, c, 0f);
			Golden();
			PilotKit.ClearBag();
			var worn = new List<ItemDrop.ItemData>();
			string[] dressing = { "MP_Legend_AdminRegaliaChest", "MP_Legend_AdminRegaliaHelm", "MP_Legend_AdminRegaliaLegs", "MP_Legend_AdminRegaliaCape" };
			foreach (string name in dressing)
			{
				ItemDrop.ItemData item = Don(p, name, c);
				if (item != null) { worn.Add(item); }
			}
			yield return new WaitForSeconds(1f);
			foreach (ItemDrop.ItemData item in worn)
			{
				p.UnequipItem(item);
				// Worn at full growth, as it is after a long run.
				LegendGrowth.Set(item, 1f);
				p.EquipItem(item);
			}
			c.Put("worn_pieces", worn.Count);

			string[] weapons = { "MP_Legend_Dainsleif", "MP_Legend_OdinsGungnir", "MP_Legend_Laevateinn", "MP_Legend_Mistilteinn", "MP_Legend_Angurvadall", "MP_Legend_Hornbearer" };
			ItemDrop.ItemData held = null;
			foreach (string weapon in weapons)
			{
				if (held != null) { p.UnequipItem(held); }
				held = Don(p, weapon, c);
				if (held != null)
				{
					LegendGrowth.Set(held, 1f);
					p.UnequipItem(held);
					p.EquipItem(held);
				}
				// Face north at the land.
				PilotKit.Aim(Vector3.forward);
				yield return new WaitForSeconds(2f);
				string id = weapon.Replace("MP_Legend_", "").ToLowerInvariant();
				// A negative turn or lift puts the camera on the other side, or just under the
				// focus height.
				yield return Vista("legend_" + id + "_a", Vector3.zero, Dwell, 3.2f, 0.25f, c, p.transform, 1.25f);
				yield return Vista("legend_" + id + "_b", Vector3.zero, -30f, 4.2f, -0.15f, c, p.transform, 1.2f);
			}
		}

		// A village through the air, on the first village the world knows of.
		private static IEnumerator VillageDrone(TestPilot.Check c)
		{
			VillageLife.Place best = null;
			// Takes only the first place the enumeration yields; it is not a choice of the best.
			foreach (VillageLife.Place v in VillageLife.All) { best = v; break; }
			if (best == null)
			{
				c.Skip("this world has no living village yet");
				yield break;
			}
			yield return PilotDev5.TeleportNear(best.Centre, c, Dwell);
			Golden();
			yield return new WaitForSeconds(3f);
			Vector3 focus = best.Centre + Vector3.up * 4f;
			for (int k = 0; k < 4; k++)
			{
				yield return Vista("village_drone_" + k, focus, 30f + k * 85f, 46f - k * 5f, 18f - k * 3f, c);
			}
		}

		internal static void RegisterCinema2()
		{
			TestPilot.Suites[K2] = Cinema2All;
		}

		private static IEnumerator Cinema2All(TestPilot t)
		{
			PilotDev5.Day();
			if (EnvMan.instance != null) { EnvMan.instance.SetForceEnvironment("Clear"); }
			yield return new WaitForSeconds(2f);
			yield return t.Run(K2, "lantern rings in flight at golden hour", c => RingFlights(c), 360f);
			yield return t.Run(K2, "a shallow reef under bright water", c => Reef(c), 360f);
		}

		// The lantern rings in flight, one colour at a time, each from behind, in front and
		// below, over the regalia at full growth.
		private static IEnumerator RingFlights(TestPilot.Check c)
		{
			Player p = PilotKit.Me;
			Vector3 land = LandNear(5);
			yield return PilotDev5.TeleportNear(land, c, 0f);
			Golden();
			PilotKit.ClearBag();
			var dressed = new List<ItemDrop.ItemData>();
			foreach (string name in new[] { "MP_Legend_AdminRegaliaChest", "MP_Legend_AdminRegaliaHelm", "MP_Legend_AdminRegaliaLegs", "MP_Legend_AdminRegaliaCape" })
			{
				ItemDrop.ItemData item = Don(p, name, c);
				if (item != null) { dressed.Add(item); }
			}
			yield return new WaitForSeconds(1f);
			foreach (ItemDrop.ItemData item in dressed)
			{
				p.UnequipItem(item);
				LegendGrowth.Set(item, 1f);
				p.EquipItem(item);
			}

			// Only these four colour indices are shot, in this order.
			foreach (int colour in new[] { 3, 5, 0, 2 })
			{
				ItemDrop.ItemData ring = PilotDev5.Call(typeof(PilotRings), "EnsureRing", new object[] { p, colour }) as ItemDrop.ItemData;
				yield return new WaitForSeconds(1f);
				if (ring == null) { c.Note("no ring for colour " + colour); continue; }
				LanternCharge.Fill(ring, 10000f);
				PilotKit.Aim(Vector3.forward);
				// The toggle is set true before the shots and again after them. Whatever
				// LanternRing does with it decides whether the second set ends the flight.
				PilotDev5.Set(typeof(LanternRing), "_toggle", true);
				yield return new WaitForSeconds(2.2f);
				c.Put("flying_" + colour, LanternRing.Flying);
				yield return Vista("ring_" + colour + "_behind", Vector3.zero, 150f, 4.6f, 0.6f, c, p.transform, 1.2f);
				yield return Vista("ring_" + colour + "_front", Vector3.zero, 15f, 4.4f, 1.2f, c, p.transform, 1.2f);
				yield return Vista("ring_" + colour + "_below", Vector3.zero, 70f, 5f, -1.8f, c, p.transform, 1.2f);
				PilotDev5.Set(typeof(LanternRing), "_toggle", true);
				yield return new WaitForSeconds(3f);
			}
		}

		// Open ocean 13 to 26 m deep, with no land or deep drop within 34 m around it,
		// searched in rings out to 2.4 km.
		private static bool ShallowReef(out Vector3 spot)
		{
			float water = ZoneSystem.instance.m_waterLevel;
			WorldGenerator world = WorldGenerator.instance;
			for (float far = 250f; far <= 2400f; far += 120f)
			{
				for (int d = 0; d < 12; d++)
				{
					// Twelve bearings, 30 degrees apart, on each ring. The rings are 120 m apart,
					// from 250 m out to 2400 m.
					float bearing = d * Mathf.PI / 6f;
					Vector3 at = new Vector3(Mathf.Cos(bearing) * far, 0f, Mathf.Sin(bearing) * far);
					float depth = water - world.GetHeight(at.x, at.z);
					if (depth >= 13f && depth <= 26f && world.GetBiome(at.x, at.z, 0.02f, false) == Heightmap.Biome.Ocean)
					{
						bool open = true;
						for (int i = 0; i < 8 && open; i++)
						{
							float turn = i * Mathf.PI / 4f;
							float around = water - world.GetHeight(at.x + Mathf.Cos(turn) * 34f, at.z + Mathf.Sin(turn) * 34f);
							// All eight points, 34 m around, must lie 11 m to 32 m under the
							// water. This rules out both shore and steep drops near the spot.
							open = around >= 11f && around <= WaterLine;
						}
						if (open)
						{
							spot = at;
							return true;
						}
					}
				}
			}
			spot = Vector3.zero;
			return false;
		}

		// Holds the player on the reef against the water lifting him off it, until the
		// shots are done.
		private static IEnumerator ReefPin()
		{
			// The position is reset every frame while _reefHolding is set. Reef clears the flag
			// after the last shot, and the loop ends on the frame after that.
			while (_reefHolding && PilotKit.Me != null)
			{
				PilotKit.Me.transform.position = _reefHold;
				Rigidbody body = PilotKit.Me.GetComponent<Rigidbody>();
				if (body != null)
				{
					body.linearVelocity = Vector3.zero;
				}
				yield return null;
			}
		}

		// The underwater suite on a shallow open reef, worn with the diving pieces and the
		// sea lung, around the scene placed there.
		private static IEnumerator Reef(TestPilot.Check c)
		{
			Player p = PilotKit.Me;
			Vector3 spot;
			if (!ShallowReef(out spot)) { c.Skip("no shallow open reef within 2.4 km"); yield break; }
			// Bare, then the suite.
			p.UnequipAllItems();
			PilotKit.ClearBag();
			foreach (string name in new[] { "MP_UW_DivingHelmet", "MP_UW_DivingChest", "MP_UW_DivingLegs", "MP_UW_Trident" })
			{
				ItemDrop.ItemData item = PilotKit.Give(name, 1, 1);
				if (item != null) { p.EquipItem(item); }
			}
			ItemDrop.ItemData lung = PilotKit.Give("MP_UW_SeaLung", 1, 1);
			if (lung != null) { p.EquipItem(lung); }

			// Down onto the reef, then held there once the ground is known.
			spot.y = WorldGenerator.instance.GetHeight(spot.x, spot.z) + 2.2f;
			p.TeleportTo(spot, Quaternion.identity, true);
			// Waits in half-second steps, up to 90 s, for the teleport to finish and the zone to
			// load. After that, the real ground height can be read.
			for (float w = 0f; w < 90f && (p.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(p.transform.position)); w += 0.5f)
			{
				yield return new WaitForSeconds(0.5f);
			}
			yield return new WaitForSeconds(3f);
			float ground = ZoneSystem.instance.GetGroundHeight(spot);
			_reefHold = new Vector3(spot.x, ground + 2.2f, spot.z);
			_reefHolding = true;
			p.StartCoroutine(ReefPin());

			PilotDev5.Day();
			PilotKit.Aim(Vector3.forward);
			yield return new WaitForSeconds(1f);
			string refusal = UnderwaterScene.Refusal(p);
			c.Put("refusal", refusal ?? "");
			if (refusal == null)
			{
				int placed = UnderwaterScene.Build(p, out int missing);
				c.Put("placed", placed);
				c.Put("missing", missing);
			}
			yield return new WaitForSeconds(6f);
			// Six frames, a sixth of a turn apart, around the player and the placed scene.
			for (int k = 0; k < 6; k++)
			{
				// Six shots, 60 degrees apart. The distance drops from 11 to 6 m, and the height
				// cycles through 1.5, 2.5 and 3.5 m.
				yield return Vista("reef_orbit_" + k, Vector3.zero, k * 60f + Dwell, 11f - k, 1.5f + k % 3, c, p.transform, 1f);
			}
			_reefHolding = false;
		}

		// The bearing toward the sun, flat on the ground, plus an offset.
		internal static float SunYaw(float offset)
		{
			Light sun = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
			Vector3 toward = sun != null ? -sun.transform.forward : Vector3.forward;
			toward.y = 0f;
			// Keeps the sun bearing defined when the sun is nearly straight up or down and nothing
			// is left once y is flattened.
			if (toward.sqrMagnitude < 0.0001f)
			{
				toward = Vector3.forward;
			}
			return Quaternion.LookRotation(toward.normalized).eulerAngles.y + offset;
		}

		// Lifts a point to at least this far above the ground.
		internal static Vector3 OffGround(Vector3 at, float least = 0.6f)
		{
			if (ZoneSystem.instance != null)
			{
				float ground = ZoneSystem.instance.GetGroundHeight(at);
				if (at.y < ground + least)
				{
					at.y = ground + least;
				}
			}
			return at;
		}

		// Whether nothing but the subject itself stands between the two points.
		internal static bool ClearView(Vector3 from, Vector3 to, Transform subject)
		{
			Transform own = subject != null ? subject.root : null;
			Vector3 line = to - from;
			float length = line.magnitude;
			// Any span under half a metre counts as a clear view.
			if (length < 0.5f)
			{
				return true;
			}
			int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle", "character", "character_net", "character_ghost", "character_noenv", "hitbox", "item");
			// A 0.25 m sphere is swept along the line, stopping 0.4 m short of the target, so the
			// focus itself is not hit. Hits on the subject's root are ignored.
			foreach (RaycastHit hit in Physics.SphereCastAll(from, 0.25f, line / length, length - 0.4f, mask, QueryTriggerInteraction.Ignore))
			{
				Transform root = hit.collider != null ? hit.collider.transform.root : null;
				if (root != null && root != own)
				{
					return false;
				}
			}
			return true;
		}

		// The first turn away from the asked bearing that gives the camera a clear view.
		private static float ClearTurn(Vector3 focus, float yaw, float far, float up, Transform subject)
		{
			// The offsets are tried in order, alternating sides and growing wider. If none gives a
			// clear view, the asked bearing is used.
			foreach (float tried in ClearTries)
			{
				if (ClearView(OffGround(focus + Quaternion.Euler(0f, yaw + tried, 0f) * Vector3.forward * far + Vector3.up * up), focus, subject))
				{
					return tried;
				}
			}
			return 0f;
		}

		// One picture: the game camera and the HUD are set aside, the camera is placed on a
		// bearing around the focus, and a 1920x1080 frame is written to the shot folder.
		internal static IEnumerator Vista(string name, Vector3 focus, float turn, float far, float up, TestPilot.Check c, Transform follow = null, float lift = 1.25f, string file = null, bool clear = false, Transform subject = null)
		{
			Camera cam = GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : Camera.main;
			if (cam == null || TestPilot.Instance == null)
			{
				yield break;
			}
			bool was = GameCamera.instance != null && GameCamera.instance.enabled;
			if (GameCamera.instance != null)
			{
				GameCamera.instance.enabled = false;
			}
			bool hud = Hud.instance != null && Hud.instance.gameObject.activeSelf;
			if (Hud.instance != null)
			{
				Hud.instance.gameObject.SetActive(false);
			}
			if (CameraEffects.instance != null)
			{
				Traverse.Create(CameraEffects.instance).Method("SetMotionBlur", new[] { typeof(bool) }).GetValue(new object[] { false });
			}
			if (subject == null)
			{
				subject = follow;
			}
			float extra = 0f;
			// The camera is placed again on six frames in a row, so a followed subject and the
			// streaming scene can settle before the capture.
			for (int f = 0; f < 6; f++)
			{
				if (follow != null)
				{
					focus = follow.position + Vector3.up * lift;
				}
				float yaw = turn + (follow != null ? follow.eulerAngles.y : 0f);
				if (clear && f == 0)
				{
					extra = ClearTurn(focus, yaw, far, up, subject);
					c?.Put("view_" + name, extra == 0f ? "clear as asked" : "turned " + extra.ToString("0") + " degrees for a clear view");
				}
				Vector3 toward = Quaternion.Euler(0f, yaw + extra, 0f) * Vector3.forward;
				Vector3 at = focus + toward * far + Vector3.up * up;
				cam.transform.position = clear ? OffGround(at) : at;
				cam.transform.LookAt(focus);
				yield return null;
			}
			// Waits for the end of the frame, so the render and readback happen after the frame
			// has been drawn.
			yield return new WaitForEndOfFrame();
			string path = file ?? Path.Combine(PilotDev5.ShotDir(), name + "_" + TestPilot.Instance.Tag + ".png");
			try
			{
				RenderTexture target = RenderTexture.GetTemporary(1920, 1080, 24);
				RenderTexture before = cam.targetTexture;
				cam.targetTexture = target;
				cam.Render();
				// The camera's previous target is put back, so the camera keeps rendering to the
				// screen after the shot.
				cam.targetTexture = before;
				RenderTexture.active = target;
				Texture2D shot = new Texture2D(1920, 1080, TextureFormat.RGB24, false);
				shot.ReadPixels(new Rect(0f, 0f, 1920f, 1080f), 0, 0);
				shot.Apply();
				RenderTexture.active = null;
				RenderTexture.ReleaseTemporary(target);
				File.WriteAllBytes(path, shot.EncodeToPNG());
				UnityEngine.Object.Destroy(shot);
				c.Put("shot_" + name, path);
				c.Put("dist_" + name, Vector3.Distance(cam.transform.position, focus));
			}
			catch (Exception e)
			{
				c.Note("vista " + name + " failed: " + e.Message);
			}
			// The HUD and camera are restored even after a failed capture. The motion blur that
			// was turned off is never turned back on.
			if (Hud.instance != null)
			{
				Hud.instance.gameObject.SetActive(hud);
			}
			if (GameCamera.instance != null)
			{
				GameCamera.instance.enabled = was;
			}
			yield return new WaitForSecondsRealtime(0.3f);
		}

		// The first high ground along one of eight bearings, or a spot 400 m out along it.
		internal static Vector3 LandNear(int stop)
		{
			float bearing = stop * (Mathf.PI / 4f);
			// Steps out 200 m at a time, from 400 m to 3200 m. Ground over 34 m counts as high.
			for (float far = 400f; far <= 3200f; far += 200f)
			{
				float x = Mathf.Cos(bearing) * far;
				float z = Mathf.Sin(bearing) * far;
				if (WorldGenerator.instance != null && WorldGenerator.instance.GetHeight(x, z) > 34f)
				{
					return new Vector3(x, WorldGenerator.instance.GetHeight(x, z), z);
				}
			}
			return new Vector3(Mathf.Cos(bearing) * 400f, 35f, Mathf.Sin(bearing) * 400f);
		}

		// One stop of the soak: the frames of a dwell at one spot.
		private static IEnumerator Stop(TestPilot.Check c, Vector3 at)
		{
			// Teleports to the spot, then samples for Dwell, 20 s.
			yield return PilotDev5.TeleportNear(at, c, 8f);
			var frames = new List<float>(2048);
			int collections = System.GC.CollectionCount(0);
			float until = Time.unscaledTime + Dwell;
			while (Time.unscaledTime < until)
			{
				yield return null;
				frames.Add(Time.unscaledDeltaTime * 1000f);
			}
			int gcs = System.GC.CollectionCount(0) - collections;
			int over33 = 0;
			int over50 = 0;
			float total = 0f;
			foreach (float f in frames)
			{
				total += f;
				if (f > 33f) { over33++; }
				if (f > 50f) { over50++; }
			}
			frames.Sort();
			float worst = frames[frames.Count - 1];
			// Same rank as in Dwelling: ceiling of 99% of the count minus one, clamped to the last
			// index. With 1200 frames that is frames[1187]. At 20 s and 60 fps there are about
			// 1200 samples, so the top 12 frames fall above it.
			float p99 = frames[Mathf.Min(frames.Count - 1, Mathf.CeilToInt(frames.Count * 0.99f) - 1)];
			c.Put("frames", frames.Count);
			c.Put("avg_ms", (total / frames.Count).ToString("0.00"));
			c.Put("p99_ms", p99.ToString("0.00"));
			c.Put("worst_ms", worst.ToString("0.00"));
			c.Put("over_33_ms", over33);
			c.Put("over_50_ms", over50);
			c.Put("garbage_collections", gcs);
			c.Put("managed_mb", Mathf.RoundToInt(System.GC.GetTotalMemory(false) / 1048576f));
			c.Expect(p99 < 33.4f, "the 99th percentile frame is " + p99.ToString("0.0") + " ms, over the 33 ms gate");
			// A frame of 250 ms or more counts as a stall, not as mere slowness.
			c.Expect(worst < 250f, "the worst frame is " + worst.ToString("0") + " ms, the game stood still");
		}
	}
}
