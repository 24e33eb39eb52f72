using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace CysaRa.Content
{
	internal static class PilotDev5
	{
		internal static void Register()
		{
			PilotRings.Register();
			PilotAltarCaches.Register();
			PilotCachesFar.Register();
			PilotSeneal.Register();
			PilotTames.Register();
			PilotLeapStone.Register();
			PilotTameWindow.Register();
			PilotFenlerex.Register();
			PilotAudit.Register();
			PilotMeginCasts.Register();
			PilotMeginShowcase.Register();
			PilotMeginBuilderV2.Register();
			PilotMeginFormsA.Register();
			PilotMeginFormsB.Register();
			PilotMeginHunt.Register();
			PilotMeginArtsB.Register();
			PilotMeginQuiz.Register();
			PilotSpellcraft.Register();
			PilotRingLooks.Register();
			PilotRingCalm.Register();
			PilotRingRumour.Register();
			PilotRingOath.Register();
			PilotRingTutorial.Register();
			PilotHearthFree.Register();
			PilotHearthReal.Register();
			PilotDev7.Register();
			PilotNorse.Register();
			PilotFarm.Register();
			PilotRingsOff.Register();
			PilotLegendHammer.Register();
			AdminPanel.RegisterPilot();
			PilotUiAudit.Register();
			PilotSteward.Register();
			PilotMapSound.Register();
			PilotCarriedMap.Register();
			PilotCarried4.Register();
			PilotBackOrder.Register();
			PilotSlotTips.Register();
			PilotGraveFood.Register();
			PilotHotfix1553.Register();
			PilotQuick1553.Register();
			PilotAdminBuild.Register();
			PilotTameDeer.Register();
			PilotDeerFlee.Register();
			PilotFright.Register();
			PilotHotfix.Register();
			PilotShip141.Register();
			PilotDragBuild.Register();
			PilotGrab.Register();
			PilotChestStack.Register();
			PilotCapeSeat.Register();
			PilotMpCape.Register();
			PilotRides.Register();
			PilotHotfix1571.Register();
			PilotDevGamepad.Register();
			PilotBuildIdeas.Register();
			PilotSoak.Register();
			PilotSoak.RegisterBase();
			PilotSoak.RegisterShowcase();
			PilotSoak.RegisterCinema();
			PilotSoak.RegisterCinema2();
			PilotPetPack.Register();
			PilotW1Water.Register();
			PilotRunes.Register();
			PilotBatteries.Register();
			PilotW1Light.Register();
			PilotW1Air.Register();
			PilotWildDragons.Register();
			PilotUnderwaterD1.Register();
			PilotDragonLooks.Register();
			PilotLegendAudit.Register();
			PilotLegendsNew.Register();
			PilotBranetra.Register();
			PilotRimeKing.Register();
			PilotTexLook.Register();
			PilotBossChest.Register();
			PilotCraftUi.Register();
			PilotShowcase.Register();
			PilotR1600.Register();
			PilotPieceDump.Register();
			PilotR1610.Register();
			PilotIdeas1601.Register();
			PilotBuilding161.Register();
			PilotYule161.Register();
			PilotOverhang161.Register();
			PilotSmall161.Register();
			PilotPromises1113.Register();
			PilotCombat161.Register();
			PilotBugs.Register();
			PilotLegendGallery.Register();
			PilotHeirloomTiers.Register();
			PilotLegendLook.Register();
			PilotSpearPoint.Register();
			PilotKitRework.Register();
			PilotWeaponHeld.Register();
			PilotMeykonungrKit.Register();
			PilotCapeKit.Register();
			PilotLegendFix.Register();
			PilotDiscord1113.Register();
			PilotDaldaza1116.Register();
			PilotSpears1116.Register();
			PilotStability1121.Register();
			PilotVillageTurn1117.Register();
			PilotFactions1117.Register();
			PilotBao1117.Register();
			PilotBetter1117.Register();
			PilotBetter2_1117.Register();
			PilotLeftOff1118.Register();
			PilotColdSeat1119.Register();
			PilotTree1121.Register();
			PilotShapes1119.Register();
			PilotLegendPower1119.Register();
			PilotSaddleGate.Register();
			PilotServerOnly1121.Register();
			PilotImporter.Register();
			PilotMountReach1117.Register();
			PilotSkjaldmeyKit.Register();
			PilotAptrgangaKit.Register();
			PilotSolvadex.Register();
			PilotTraits1121.Register();
			PilotTameCare1121.Register();
			PilotWhelpAway1121.Register();
			PilotLights1121.Register();
			PilotItemSafe.Register();
			PilotOdinHeir.Register();
			PilotHorse.Register();
			PilotWinter.Register();
			PilotFury.Register();
			PilotIncubator.Register();
			PilotGrowth.Register();
			PilotDragonWire.Register();
			PilotDragonPlayer.Register();
			PilotGrownRide.Register();
			PilotDragonMight.Register();
			PilotPackDragons.Register();
			PilotDragonRaise.Register();
			PilotModelCheck.Register();
			PilotShowSea.Register();
			PilotUwContent.Register();
			PilotUwAudit.Register();
			PilotUw162.Register();
			PilotWhelp162.Register();
			PilotWhelpLook.Register();
			PilotSeaOre.Register();
			PilotShowDevices.Register();
			PilotHallowDecor.Register();
			PilotShowRaiders.Register();
			PilotIconShots.Register();
			PilotContraptions.Register();
			PilotAnimate.Register();
			PilotW2Move.Register();
			PilotRuneFeel.Register();
			PilotW3Emit.Register();
			PilotW3Rest.Register();
			PilotConstruct.Register();
			PilotZonaiModels.Register();
			PilotAutobuild.Register();
			PilotUltrahand.Register();
			PilotZeldaTutorial.Register();
			PilotHallowNight.Register();
			PilotLegendBoxes.Register();
			PilotBellows.Register();
			PilotKingRepeat.Register();
			PilotKingWhere.Register();
			PilotOrphans1121.Register();
			PilotDomains1121.Register();
			PilotArena1121.Register();
		}

		/// <summary>Where the screenshot pilots save images.</summary>
		internal static string ShotDir()
		{
			var dir = Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..", "shots", "dev5"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		/// <summary>Waits for a rendered frame and files a screenshot. A render that came out black
		/// is removed and recorded, so a dark cave no longer passes for a valid picture.</summary>
		internal static IEnumerator Shot(string name, TestPilot.Check c = null)
		{
			// Reading pixels before the frame has finished drawing can capture a half-built image.
			yield return new WaitForEndOfFrame();
			string file = name + "_" + TestPilot.Instance.Tag + ".png";
			string path = Path.Combine(ShotDir(), file);
			// Numbering starts at 2, so repeated shots with one name become name_tag.png, then
			// name_tag_2.png, then name_tag_3.png, and none overwrites an earlier one.
			for (int n = 2; File.Exists(path); n++)
			{
				path = Path.Combine(ShotDir(), name + "_" + TestPilot.Instance.Tag + "_" + n + ".png");
			}
			float bright = -1f;
			try
			{
				bright = Render(path);
			}
			catch (Exception ex)
			{
				TestPilot.Log("render shot failed: " + ex.Message);
			}
			// Below 0.02 of full white counts as black. A failed render leaves bright at -1, so a
			// partly written file is dropped too. The check path then holds an empty string rather
			// than a missing file.
			if (bright < 0.02f && File.Exists(path))
			{
				File.Delete(path);
				c?.Note("shot " + name + " came out black and was dropped");
				path = "";
			}
			c?.Put("shot_" + name, path);
			c?.Put("bright_" + name, bright);
			TestPilot.Log("screenshot " + path + " brightness " + bright);
			yield return new WaitForSecondsRealtime(0.3f);
		}

		/// <summary>Renders every active camera, in depth order, into a 1600 by 900 target,
		/// saves the result as a PNG and returns its mean brightness, sampled every 97th pixel.</summary>
		private static float Render(string path)
		{
			int width = 1600;
			int high = 900;
			var target = RenderTexture.GetTemporary(width, high, 24, RenderTextureFormat.ARGB32);
			var cams = UnityEngine.Camera.allCameras
				.Where(e => e != null && e.enabled && e.gameObject.activeInHierarchy)
				.OrderBy(e => e.depth).ToList();
			// Which cameras are in play and where the game window is.
			TestPilot.Log("render cameras: "
				+ string.Join(", ", UnityEngine.Camera.allCameras.Select(
					e => e.name + (e.enabled ? "" : " off") + " d" + e.depth).ToArray()) + " screen "
				+ Screen.width + "x" + Screen.height + " focus " + Application.isFocused);
			var prior = RenderTexture.active;
			try
			{
				foreach (var cam in cams)
				{
					// A camera already drawing to a target gets to keep its own.
					var was = cam.targetTexture;
					// Each camera draws over the same target in ascending depth order, so the
					// result stacks the way the screen composites them.
					cam.targetTexture = target;
					cam.Render();
					cam.targetTexture = was;
				}
				RenderTexture.active = target;
				var shot = new Texture2D(width, high, TextureFormat.RGB24, false);
				// Read from the origin, because this buffer arrived at target size.
				shot.ReadPixels(new Rect(0, 0, width, high), 0, 0);
				shot.Apply();
				var px = shot.GetPixels32();
				long sum = 0;
				for (int n = 0; n < px.Length; n += 97)
				{
					sum += px[n].r + px[n].g + px[n].b;
				}
				// Each sampled pixel adds r+g+b, at most 765, so dividing by the sample count and
				// by 765 gives 0..1. The count is px.Length/97 plus one because index 0 is also
				// sampled: 1,440,000 pixels give 14,845 samples.
				float bright = (float)sum / (float)((px.Length / 97) + 1) / 765f;
				File.WriteAllBytes(path, shot.EncodeToPNG());
				// The Texture2D is created on every call and must be destroyed here, or every shot
				// leaves one behind.
				UnityEngine.Object.Destroy(shot);
				return bright;
			}
			finally
			{
				// Restoring the active texture and releasing the temporary happen even when
				// encoding or writing throws, so a failed shot leaks no render target.
				RenderTexture.active = prior;
				RenderTexture.ReleaseTemporary(target);
			}
		}

		/// <summary>Fail in the log, in one sentence, when a method has moved.</summary>
		internal static object Call(Type type, string method, params object[] args)
		{
			var found = AccessTools.Method(type, method);
			if (found == null)
			{
				throw new MissingMethodException(type.Name, method);
			}
			return found.Invoke(null, args);
		}

		internal static T Get<T>(Type type, string field)
		{
			return Traverse.Create(type).Field(field).GetValue<T>();
		}

		internal static void Set(Type type, string field, object value)
		{
			Traverse.Create(type).Field(field).SetValue(value);
		}

		/// <summary>Fix the time of day while a picture is taken: the clock moves for other
		/// reasons between asking and saving, and a screenshot taken at night has no colour in it.</summary>
		internal static void Day()
		{
			if (EnvMan.instance != null)
			{
				EnvMan.instance.m_debugTimeOfDay = true;
				EnvMan.instance.m_debugTime = PilotShowcase.On ? 0.58f : 0.5f;
			}
		}

		/// <summary>Teleports the player beside a point, waits for the zone to load, and
		/// records what is holding the player when the teleport does not finish.</summary>
		internal static IEnumerator TeleportNear(Vector3 at, TestPilot.Check c, float side = 8f)
		{
			var me = PilotKit.Me;
			Vector3 to = at + new Vector3(side, 0f, 0f);
			float yh = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(to.x, to.z) : at.y;
			// Lands one metre above the higher of the terrain and the target point's own height,
			// so the player never arrives below a raised spot or underground.
			to.y = Mathf.Max(yh, at.y) + 1f;
			float flat = new Vector3(me.transform.position.x - to.x, 0f, me.transform.position.z - to.z).magnitude;
			// A player already within 12 m horizontally, and not mid-teleport, is left in place.
			// Teleporting so short a distance would only cost the wait below.
			if (flat < 12f && !me.IsTeleporting())
			{
				c?.Put("teleport_skipped", true);
				yield break;
			}
			Vector3 away = at - to;
			away.y = 0f;
			// Faces the player toward the point. When the offset is under 0.1 m, as with side 0,
			// the current yaw is kept instead, because LookRotation of a zero vector has no
			// direction.
			Quaternion facing = away.sqrMagnitude > 0.01f
				? Quaternion.LookRotation(away.normalized)
				: Quaternion.Euler(0f, me.transform.eulerAngles.y, 0f);
			if (me.IsAttached()) me.AttachStop();
			var cooldown = Traverse.Create(me).Field("m_teleportCooldown");
			// The player cannot teleport again until m_teleportCooldown passes 2.1. Polling every
			// 0.25 s for at most 10 s keeps a cooldown that never clears from stalling the test,
			// and in that case the request is sent anyway.
			for (float w = 0f; w < 10f && (me.IsTeleporting() || cooldown.GetValue<float>() < 2.1f); w += 0.25f)
			{
				yield return new WaitForSeconds(0.25f);
			}
			// TeleportTo can refuse. One retry after 2.5 s covers a refusal that comes from
			// timing, and a second refusal is only recorded, so the wait below still runs.
			bool sent = me.TeleportTo(to, facing, true);
			if (!sent)
			{
				yield return new WaitForSeconds(2.5f);
				sent = me.TeleportTo(to, facing, true);
			}
			if (!sent) c?.Put("teleport_refused", true);
			float waited = 0f;
			yield return new WaitForSeconds(1f);
			// Waits for both the teleport flag and the destination zone, capped at 60 s. waited
			// sums frame times, so it reports the real time spent here, not counting the fixed 1 s
			// before and 3 s after.
			while ((me.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(to)) && waited < 60f)
			{
				waited += Time.deltaTime;
				yield return null;
			}
			yield return new WaitForSeconds(3f);
			c?.Put("teleport_wait", waited);
			if (me.IsTeleporting())
			{
				// Say why, and what else is heard, so the result can say whether it is this
				// mod's teleport refusing or something elsewhere holding the player.
				c?.Put("stuck_timer", Traverse.Create(me).Field("m_teleportTimer").GetValue<float>());
				c?.Put("stuck_target", Traverse.Create(me).Field("m_teleportTargetPos").GetValue<Vector3>());
				c?.Put("stuck_at", me.transform.position);
				c?.Put("stuck_attached", me.IsAttached());
				c?.Put("stuck_dead", me.IsDead());
				c?.Put("stuck_flying", LanternRing.Flying);
				c?.Put("stuck_diving", LanternPowers.Diving);
				c?.Put("stuck_debugfly", me.IsDebugFlying());
				var zones = new List<ZDO>();
				// The sector lookup is recorded only when the player is stuck. The list is capped
				// at 30 entries so one crowded zone cannot flood the report.
				ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(to),
					new SimulationDistance(1, 0, false), zones, null);
				var orphaned = new List<string>();
				foreach (var z in zones)
				{
					var prefab = ZNetScene.instance.GetPrefab(z.GetPrefab());
					// Known to the destination's sector but with no instance in the scene.
					if (prefab != null && ZNetScene.instance.FindInstance(z) == null)
					{
						orphaned.Add(prefab.name + " owner " + z.GetOwner() + " at "
							+ z.GetPosition().ToString("F0"));
					}
				}
				c?.Put("stuck_orphans", string.Join(" | ", orphaned.Take(30).ToArray()));
			}
		}

		/// <summary>Back to a clear sky, so a storm in progress cannot dim a daytime shot.</summary>
		internal static void ClearSky()
		{
			if (EnvMan.instance != null)
			{
				EnvMan.instance.m_debugEnv = "Clear";
			}
		}
		/// <summary>The height range of the ground in a 20 m square around a point; the lowest height comes out too.</summary>
		internal static float Spread(Vector3 at, out float low)
		{
			var gen = WorldGenerator.instance;
			low = float.MaxValue;
			float high = float.MinValue;
			// This is an 11 by 11 grid at 2 m spacing, 121 height samples from -10 to +10 m on
			// each axis.
			for (int x = -10; x <= 10; x += 2)
			{
				for (int z = -10; z <= 10; z += 2)
				{
					float h = gen.GetHeight(at.x + x, at.z + z);
					low = Mathf.Min(low, h);
					high = Mathf.Max(high, h);
				}
			}
			return high - low;
		}

		internal static bool DryFlat(Vector3 at, float most = 1f)
		{
			if (WorldGenerator.instance == null || ZoneSystem.instance == null
				|| WorldGenerator.instance.GetBiome(at) != Heightmap.Biome.Meadows)
				return false;
			float spread = Spread(at, out float low);
			// Dry means the lowest sampled ground is at least 3 m above the water level. Flat
			// means the height spread is under most, 1 m by default.
			return low >= ZoneSystem.instance.m_waterLevel + 3f && spread < most;
		}

		internal static Vector3 FlatLand(Vector3 near, TestPilot.Check c)
		{
			var gen = WorldGenerator.instance;
			// Uses 30 as the water level when the zone system is absent.
			float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
			Vector3 best = near;
			float bestSpread = float.MaxValue;

			foreach (var origin in new[] { near, Vector3.zero })
			{
				foreach (float range in new[] { 300f, 1200f, 3000f })
				{
					// Stops searching once a spread below 0.4 m is found. Each ring only lowers
					// bestSpread, so later rings and the world-centre origin are tried only while
					// nothing flat enough has turned up.
					for (int tries = 0; tries < 800 && bestSpread >= 0.4f; tries++)
					{
						var point = origin + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f)
							* Vector3.forward * UnityEngine.Random.Range(30f, range);
						if (gen.GetBiome(point) != Heightmap.Biome.Meadows)
							continue;
						float spread = Spread(point, out float low);
						if (low < water + 3f || spread >= bestSpread)
							continue;
						bestSpread = spread;
						// Keeps the ground height at the chosen point, so TeleportNear sets the
						// landing height from real terrain.
						best = new Vector3(point.x, gen.GetHeight(point.x, point.z), point.z);
					}
					// A spread under 1 m is good enough to leave early. Otherwise the search
					// widens, from 300 m to 1200 m to 3000 m, then repeats around the world
					// origin.
					if (bestSpread < 1f)
					{
						c?.Put("land_spread", PilotKit.F(bestSpread));
						return best;
					}
				}
			}
			c?.Put("land_spread", bestSpread < float.MaxValue ? PilotKit.F(bestSpread) : "none");
			// When no meadow is found at all, this returns the starting point unchanged and
			// records "none".
			return best;
		}

		internal static IEnumerator OnLand(TestPilot.Check c)
		{
			var me = PilotKit.Me;
			Day();
			ClearSky();
			if (me == null || WorldGenerator.instance == null)
			{
				yield break;
			}
			// Already on dry land: the trip would only spend its budget again.
			if (!me.IsSwimming() && !me.InWater() && DryFlat(me.transform.position))
			{
				c?.Put("land_already", me.transform.position.ToString("F0"));
				yield break;
			}
			// The nearest dry meadows first, and only then around the centre of the world.
			Vector3 land = FlatLand(me.transform.position, c);
			yield return TeleportNear(land, c, 0f);
			c?.Put("land_at", me.transform.position.ToString("F0"));
			c?.Put("land_swimming", me.IsSwimming());
			// Say whether the landing held, so a failed result can say it was the
			// trip itself and not what the failing test tried next.
			c?.Expect(!me.IsSwimming(), "the tester is still in the water after the trip to land");
		}

		/// <summary>Turn the player to face a point the way they want the camera to look.</summary>
		internal static void Face(Player p, Vector3 at)
		{
			var away = at - p.transform.position;
			away.y = 0f;
			if (away.sqrMagnitude < 0.01f)
			{
				return;
			}
			var rotation = Quaternion.LookRotation(away.normalized);
			p.transform.rotation = rotation;
			// Sets the private yaw field as well as the transform, since the look direction alone
			// may be overridden by the stored yaw on the next update.
			Traverse.Create(p).Field("m_lookYaw").SetValue(rotation);
			p.SetLookDir(away.normalized, 0f);
		}

		/// <summary>A level one example of a monster, stationary, for the look of a report.</summary>
		internal static Character Foe(string prefab, float ahead, float side = 0f)
		{
			var made = PilotKit.Spawn(prefab, PilotKit.Ahead(ahead, side), 1);
			if (made == null) return null;
			var ai = made.GetComponent<MonsterAI>();
			// Turning off the AI keeps the creature standing where it spawned for the picture.
			if (ai != null) ai.enabled = false;
			return made.GetComponent<Character>();
		}

		internal static void Kill(Character who, Player by)
		{
			if (who == null || who.IsDead())
			{
				return;
			}
			var hit = new HitData();
			// Ten times max health plus 10000 is enough to kill through armour or resistances.
			// Adding the flat amount still kills a target whose max health reads as zero.
			hit.m_damage.m_damage = who.GetMaxHealth() * 10f + 10000f;
			hit.m_point = who.GetCenterPoint();
			hit.m_dir = Vector3.forward;
			hit.m_hitType = HitData.HitType.PlayerHit;
			// The hit is credited to the given player, so kill-attributed effects fire as in play.
			hit.SetAttacker(by);
			who.Damage(hit);
		}

		/// <summary>Everything that is not the player, off the spot: clearing left the last
		/// test's monsters standing there, and they were asleep only because no player was
		/// near, which they would not have stayed for once one was.</summary>
		internal static void ClearAround(Vector3 at, float radius, Player keep)
		{
			var near = new List<Character>();
			Character.GetCharactersInRange(at, radius, near);
			foreach (var c in near)
			{
				// The player passed in is kept even if IsPlayer would already spare it, for
				// callers who hand in a non-player character.
				if (c != null && !c.IsPlayer() && c != keep)
				{
					PilotKit.Remove(c.gameObject);
				}
			}
		}

		/// <summary>Everything the world may still be growing back on a cleared spot: the
		/// pilots clear for their picture, the game plants where it left them, and a tree
		/// root or a fern in the shot is a fault report the code never wrote. Pieces are
		/// kept, and characters too, so the standing pieces and whatever has been brought
		/// to the spot may stay in their shots as they meant to.</summary>
		internal static int ClearGrowth(Vector3 at, float radius)
		{
			int n = 0;
			var done = new HashSet<ZNetView>();
			foreach (var mainCollider in Physics.OverlapSphere(at, radius,
				LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid")))
			{
				var whole = mainCollider != null ? Projectile.FindHitObject(mainCollider) : null;
				// Anything that belongs to a character is skipped, so living creatures stay.
				if (whole == null || whole.GetComponentInParent<Character>() != null)
				{
					continue;
				}
				// Trees are the cause of the paragraph above, and they must go.
				if (whole.GetComponentInParent<TreeBase>() != null
					|| whole.GetComponentInParent<TreeLog>() != null
					|| whole.GetComponentInParent<Destructible>() != null
					|| whole.GetComponentInParent<Pickable>() != null
					|| whole.GetComponentInParent<MineRock5>() != null
					|| whole.GetComponentInParent<MineRock>() != null)
				{
					var net = whole.GetComponentInParent<ZNetView>();
					// One object can have many colliders in the sphere. The set removes each
					// network object only once, so the returned count counts objects, not
					// colliders.
					if (net != null && net.IsValid() && done.Add(net))
					{
						PilotKit.Remove(net.gameObject);
						n++;
					}
				}
			}
			return n;
		}
	}
}
