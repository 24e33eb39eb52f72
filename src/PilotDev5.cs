using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>Shared helpers for the test pilots: registration, screenshots, safe teleports and scene setup.</summary>
    internal static class PilotDev5
    {
        /// <summary>Called just before every screenshot with the shot's name and check, when set.</summary>
        internal static Action<string, TestPilot.Check> BeforeShot;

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
            PilotRoof67.Register();
            PilotYule161.Register();
            PilotYuleTitle.Register();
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
            PilotSpearsAll1125.Register();
            PilotStability1121.Register();
            PilotWorldTools1126.Register();
            PilotVillageTurn1117.Register();
            PilotFactions1117.Register();
            PilotBao1117.Register();
            PilotBetter1117.Register();
            PilotBetter2_1117.Register();
            PilotLeftOff1118.Register();
            PilotColdSeat1119.Register();
            PilotTree1121.Register();
            PilotTreePoe.Register();
            PilotBowRun.Register();
            PilotGameGuard1125.Register();
#if TESTPILOT
            PilotShapes1119.Register();
#endif
            PilotLegendPower1119.Register();
            PilotSaddleGate.Register();
#if TESTPILOT
            PilotServerOnly1121.Register();
#endif
            PilotImporter.Register();
            PilotMountReach1117.Register();
            PilotSkjaldmeyKit.Register();
            PilotAptrgangaKit.Register();
            PilotSolvadex.Register();
            PilotKits1201.Register();
            PilotDaldazaFz.Register();
            PilotDaldazaV10.Register();
            PilotPatch1206.Register();
            PilotF9Srv1206.Register();
            PilotRoof67Srv.Register();
            PilotTraits1121.Register();
            PilotTameCare1121.Register();
            PilotWhelpAway1121.Register();
            PilotMemory1125.Register();
            PilotLights1121.Register();
            PilotItemSafe.Register();
            PilotItemSafeOn1126.Register();
            PilotOdinHeir.Register();
            PilotHorse.Register();
            PilotHorsesOff.Register();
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
#if PILOT_ZELDA_TUTORIAL
            PilotZeldaTutorial.Register();
#endif
            PilotHallowNight.Register();
            PilotLegendBoxes.Register();
            PilotBellows.Register();
            PilotKingRepeat.Register();
            PilotKingWhere.Register();
            PilotOrphans1121.Register();
            PilotDomains1121.Register();
            PilotArena1121.Register();
            PilotTent1124.Register();
            PilotLyIdeas1125.Register();
            PilotHoe.Register();
            PilotStance1125.Register();
            PilotWeather1125.Register();
            PilotSeasons1125.Register();
            PilotTerrainArea1125.Register();
            PilotGateHooks1126.Register();
            PilotKeepAll1126.Register();
            PilotReports1128.Register();
            PilotRavens1130.Register();
            PilotLegendFx1130.Register();
            PilotBackVa1130.Register();
            PilotFix1641.Register();
            PilotAudulfr1126.Register();
            PilotPromo1650.Register();
        }

        /// <summary>The folder where these pictures go, made if it is not there.</summary>
        internal static string ShotDir()
        {
            // The folder sits beside OutDir, not inside it; GetFullPath resolves the "..".
            string dir = Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..", "shots", "dev5"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Take a picture of the game screen and file it in shots\dev5. Run from a coroutine of its own.</summary>
        internal static IEnumerator Shot(string name, TestPilot.Check c = null)
        {
            // Waits until the frame has finished drawing before anything is rendered or read.
            yield return new WaitForEndOfFrame();
            if (BeforeShot != null)
            {
                // Runs after the end-of-frame wait, and Render draws the cameras itself rather
                // than copying the screen, so whatever this hook changes shows up in the picture.
                BeforeShot(name, c);
            }

            string file = name + "_" + TestPilot.Instance.Tag + ".png";
            string path = Path.Combine(ShotDir(), file);
            // The first repeat of a name gets "_2"; existing pictures are never overwritten.
            int n = 2;
            while (File.Exists(path))
            {
                path = Path.Combine(ShotDir(), name + "_" + TestPilot.Instance.Tag + "_" + n + ".png");
                n++;
            }

            // Stays at -1 when Render throws, which is below the 0.02 cut-off, so any file left
            // behind is deleted as if it were black.
            float bright = -1f;
            try
            {
                bright = Render(path);
            }
            catch (Exception e)
            {
                TestPilot.Log("render shot failed: " + e.Message);
            }

            // A picture that came out black is dropped; the check records that it was.
            if (bright < 0.02f && File.Exists(path))
            {
                File.Delete(path);
                c?.Note("shot " + name + " came out black and was dropped");
                // An empty path tells the check that no file was kept.
                path = "";
            }

            c?.Put("shot_" + name, path);
            c?.Put("bright_" + name, bright);
            TestPilot.Log("screenshot " + path + " brightness " + bright);
            // Real time, so the pause holds even if the game is slowed or paused.
            yield return new WaitForSecondsRealtime(0.3f);
        }

        /// <summary>Render every camera that is on into one picture, save it and give back its mean brightness.</summary>
        internal static float Render(string path)
        {
            const int W = 1600;
            const int H = 900;
            RenderTexture rt = RenderTexture.GetTemporary(W, H, 24, RenderTextureFormat.ARGB32);
            // Drawn in depth order so higher-depth cameras paint over lower ones, as on screen.
            // Disabled and inactive cameras are left out, though the log below lists all of them.
            List<Camera> cams = Camera.allCameras.Where(e => e != null && e.enabled && e.gameObject.activeInHierarchy).OrderBy(e => e.depth).ToList();
            TestPilot.Log("render cameras: " + string.Join(", ", Camera.allCameras.Select(e => e.name + (e.enabled ? "" : " off") + " d" + e.depth).ToArray())
                + " screen " + Screen.width + "x" + Screen.height + " focus " + Application.isFocused);
            RenderTexture saved = RenderTexture.active;
            try
            {
                foreach (Camera c in cams)
                {
                    // Each camera gets its own target back straight after, so normal drawing
                    // carries on.
                    RenderTexture old = c.targetTexture;
                    c.targetTexture = rt;
                    c.Render();
                    c.targetTexture = old;
                }

                // ReadPixels reads from the active render texture, so this must come first; the
                // finally block puts back whatever was active before.
                RenderTexture.active = rt;
                Texture2D tex = new Texture2D(W, H, TextureFormat.RGB24, false);
                tex.ReadPixels(new Rect(0, 0, W, H), 0, 0);
                tex.Apply();
                Color32[] pixels = tex.GetPixels32();
                long sum = 0;
                // Only every 97th pixel is summed, which is enough for a rough brightness and
                // keeps the loop short.
                for (int i = 0; i < pixels.Length; i += 97)
                {
                    sum += pixels[i].r + pixels[i].g + pixels[i].b;
                }

                // Mean of the sampled channels scaled to 0..1. The divisor equals the sample
                // count: 1600x900 = 1,440,000 pixels, 1,440,000 / 97 = 14845, plus one for index 0
                // gives 14846 samples, each out of 3 x 255.
                float bright = (float)sum / (pixels.Length / 97 + 1) / (3f * 255f);
                File.WriteAllBytes(path, tex.EncodeToPNG());
                UnityEngine.Object.Destroy(tex);
                return bright;
            }
            finally
            {
                RenderTexture.active = saved;
                RenderTexture.ReleaseTemporary(rt);
            }
        }

        /// <summary>Call a private method by reflection and give back what it returned.</summary>
        internal static object Call(Type type, string method, params object[] args)
        {
            MethodInfo m = AccessTools.Method(type, method);
            if (m == null)
            {
                throw new MissingMethodException(type.Name, method);
            }

            // Invoked with no instance, so only static methods can be called.
            return m.Invoke(null, args);
        }

        /// <summary>Read a private field.</summary>
        internal static T Get<T>(Type type, string field)
        {
            // Reads a static field of the type, not one on an instance.
            return Traverse.Create(type).Field(field).GetValue<T>();
        }

        /// <summary>Write a private field.</summary>
        internal static void Set(Type type, string field, System.Object value)
        {
            Traverse.Create(type).Field(field).SetValue(value);
        }

        internal static void Day()
        {
            if (EnvMan.instance != null)
            {
                EnvMan.instance.m_debugTimeOfDay = true;
                // Pins the time of day instead of letting it run; showcase runs use a later value.
                EnvMan.instance.m_debugTime = PilotShowcase.On ? 0.58f : 0.5f;
            }
        }

        /// <summary>The safe TeleportTo: wait until the last one has ended, say yes, then wait for the zone
        /// to load before doing anything else.</summary>
        internal static IEnumerator TeleportNear(Vector3 at, TestPilot.Check c = null, float side = 8f)
        {
            Player p = PilotKit.Me;
            Vector3 to = at + new Vector3(side, 0f, 0f);
            float ground = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(to.x, to.z) : at.y;
            // One metre above the higher of the ground and the given point, so the player never
            // lands below either.
            to.y = Mathf.Max(ground, at.y) + 1f;
            // A target within 12 m on the ground plane counts as reached, so nothing moves and the
            // player is not turned either.
            if (Vector3.Distance(new Vector3(p.transform.position.x, 0f, p.transform.position.z), new Vector3(to.x, 0f, to.z)) < 12f && !p.IsTeleporting())
            {
                c?.Put("teleport_skipped", true);
                yield break;
            }

            Vector3 look = at - to;
            look.y = 0f;
            // With side 0 the target is straight below, the look vector is empty, and the current
            // heading is kept.
            Quaternion facing = look.sqrMagnitude > 0.01f ? Quaternion.LookRotation(look.normalized) : Quaternion.Euler(0f, p.transform.eulerAngles.y, 0f);
            if (p.IsAttached())
            {
                p.AttachStop();
            }

            Traverse cooldown = Traverse.Create(p).Field("m_teleportCooldown");
            // Waits in 0.25 s steps, at most 10 s, until no trip is running and the cooldown field
            // has passed 2.1. After 10 s it goes ahead regardless.
            for (float w = 0f; w < 10f && (p.IsTeleporting() || cooldown.GetValue<float>() < 2.1f); w += 0.25f)
            {
                yield return new WaitForSeconds(0.25f);
            }

            // One retry after 2.5 s. A refusal is only recorded; the waits below still run.
            bool ok = p.TeleportTo(to, facing, true);
            if (!ok)
            {
                yield return new WaitForSeconds(2.5f);
                ok = p.TeleportTo(to, facing, true);
            }

            if (!ok)
            {
                c?.Put("teleport_refused", true);
            }

            float waited = 0f;
            // Gives the trip a second to start so the loop below does not see "not teleporting"
            // before it has begun.
            yield return new WaitForSeconds(1f);
            // Ends once the trip is over and the target zone is loaded, or after 60 s of game
            // time, since it sums Time.deltaTime.
            while ((p.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(to)) && waited < 60f)
            {
                waited += Time.deltaTime;
                yield return null;
            }

            // Extra settling time before callers act or take pictures.
            yield return new WaitForSeconds(3f);
            c?.Put("teleport_wait", waited);
            if (p.IsTeleporting())
            {
                // It gave up after a minute. Record why.
                c?.Put("stuck_timer", Traverse.Create(p).Field("m_teleportTimer").GetValue<float>());
                c?.Put("stuck_target", Traverse.Create(p).Field("m_teleportTargetPos").GetValue<Vector3>());
                c?.Put("stuck_at", p.transform.position);
                c?.Put("stuck_attached", p.IsAttached());
                c?.Put("stuck_dead", p.IsDead());
                c?.Put("stuck_flying", LanternRing.Flying);
                c?.Put("stuck_diving", LanternPowers.Diving);
                c?.Put("stuck_debugfly", p.IsDebugFlying());
                // Objects in the target zone whose prefab exists but that have no instance can keep the
                // zone from loading; list them.
                List<ZDO> objs = new List<ZDO>();
                ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(to), new SimulationDistance(1, 0, false), objs, null);
                List<string> kinds = new List<string>();
                foreach (ZDO z in objs)
                {
                    GameObject p2 = ZNetScene.instance.GetPrefab(z.GetPrefab());
                    if (p2 != null && ZNetScene.instance.FindInstance(z) == null)
                    {
                        kinds.Add(p2.name + " owner " + z.GetOwner() + " at " + z.GetPosition().ToString("F0"));
                    }
                }

                // Only the first 30 entries are kept.
                c?.Put("stuck_orphans", string.Join(" | ", kinds.Take(30).ToArray()));
            }
        }

        /// <summary>Clear weather for the next pictures.</summary>
        internal static void ClearSky()
        {
            if (EnvMan.instance != null)
            {
                EnvMan.instance.m_debugEnv = "Clear";
            }
        }

        /// <summary>How far the land rises and falls around a spot, measured on a 21 by 21 square.</summary>
        internal static float Spread(Vector3 at, out float low)
        {
            WorldGenerator wg = WorldGenerator.instance;
            low = float.MaxValue;
            float high = float.MinValue;
            // 11 by 11 samples, 2 m apart, spanning -10..10 m on each axis, so 121 height reads
            // per call. WorldGenerator.instance must exist.
            for (int dx = -10; dx <= 10; dx += 2)
            {
                for (int dz = -10; dz <= 10; dz += 2)
                {
                    float h = wg.GetHeight(at.x + dx, at.z + dz);
                    low = Mathf.Min(low, h);
                    high = Mathf.Max(high, h);
                }
            }

            return high - low;
        }

        internal static bool DryFlat(Vector3 at, float most = 1f)
        {
            if (WorldGenerator.instance == null || ZoneSystem.instance == null || WorldGenerator.instance.GetBiome(at) != Heightmap.Biome.Meadows)
            {
                return false;
            }

            float low;
            float spread = Spread(at, out low);
            // The lowest sample has to sit at least 3 m above sea level, and the rise must be
            // under "most" (1 m by default).
            return low >= ZoneSystem.instance.m_waterLevel + 3f && spread < most;
        }

        /// <summary>A place in Meadows that is dry and nearly flat, searched around the given point first
        /// and then around the world's centre, in widening rings.</summary>
        internal static Vector3 FlatLand(Vector3 near, TestPilot.Check c = null)
        {
            WorldGenerator wg = WorldGenerator.instance;
            // Falls back to 30 when ZoneSystem is missing.
            float level = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            // When no spot qualifies, the starting point comes back unchanged and "none" is
            // recorded.
            Vector3 best = near;
            float bestSpread = float.MaxValue;
            Vector3[] centres = { near, Vector3.zero };
            foreach (Vector3 centre in centres)
            {
                foreach (float reach in new[] { 300f, 1200f, 3000f })
                {
                    // Stops sampling early once a spot with under 0.4 m of rise has been found.
                    for (int i = 0; i < 800 && bestSpread >= 0.4f; i++)
                    {
                        // Spots are 30 m to "reach" from the centre, so the centre itself is never
                        // tried.
                        Vector3 spot = centre + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward * UnityEngine.Random.Range(30f, reach);
                        if (wg.GetBiome(spot) != Heightmap.Biome.Meadows)
                        {
                            continue;
                        }

                        float low;
                        float spread = Spread(spot, out low);
                        if (low >= level + 3f && spread < bestSpread)
                        {
                            bestSpread = spread;
                            // Height is taken at the spot's centre, not at its lowest sample.
                            best = new Vector3(spot.x, wg.GetHeight(spot.x, spot.z), spot.z);
                        }
                    }

                    // Anything under 1 m is good enough to stop widening. In the worst case 2
                    // centres x 3 reaches x 800 spots = 4800 tries, each reading 121 heights.
                    if (bestSpread < 1f)
                    {
                        break;
                    }
                }

                if (bestSpread < 1f)
                {
                    break;
                }
            }

            c?.Put("land_spread", bestSpread < float.MaxValue ? PilotKit.F(bestSpread) : "none");
            return best;
        }

        /// <summary>Put the pilot on dry, flat, ordinary land: the safe teleport, then a check that it worked.</summary>
        internal static IEnumerator OnLand(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // Time and weather are set even when the checks below end the routine early.
            Day();
            ClearSky();
            if (p == null || WorldGenerator.instance == null)
            {
                yield break;
            }

            // Standing on dry, flat Meadows already: no trip.
            if (!p.IsSwimming() && !p.InWater() && DryFlat(p.transform.position))
            {
                c?.Put("land_already", p.transform.position.ToString("F0"));
                yield break;
            }

            Vector3 land = FlatLand(p.transform.position, c);
            // Side 0 lands right on the chosen spot, one metre above the ground. If the spot is
            // within 12 m, TeleportNear skips the trip and the check below decides.
            yield return TeleportNear(land, c, 0f);
            c?.Put("land_at", p.transform.position.ToString("F0"));
            c?.Put("land_swimming", p.IsSwimming());
            c?.Expect(!p.IsSwimming(), "the tester is still in the water after the trip to land");
        }

        /// <summary>Turn the tester to look straight at a point, body and view alike.</summary>
        internal static void Face(Player p, Vector3 at)
        {
            Vector3 dir = at - p.transform.position;
            dir.y = 0f;
            // A point straight above or below gives no heading; nothing is turned.
            if (dir.sqrMagnitude < 0.01f)
            {
                return;
            }

            Quaternion q = Quaternion.LookRotation(dir.normalized);
            p.transform.rotation = q;
            // The look yaw is stored separately from the body rotation, so both are set to keep
            // body and view in line.
            Traverse.Create(p).Field("m_lookYaw").SetValue(q);
            p.SetLookDir(dir.normalized, 0f);
        }

        /// <summary>Put something hostile ahead of the tester with its AI switched off, so it stays put.</summary>
        internal static Character Foe(string prefab, float ahead, float side = 0f)
        {
            GameObject go = PilotKit.Spawn(prefab, PilotKit.Ahead(ahead, side));
            if (go == null)
            {
                return null;
            }

            MonsterAI ai = go.GetComponent<MonsterAI>();
            if (ai != null)
            {
                // With its MonsterAI off it neither moves nor attacks; spawns without one are left
                // as they are.
                ai.enabled = false;
            }

            // Null when the spawn failed or the object has no Character.
            return go.GetComponent<Character>();
        }

        /// <summary>Kill a character through the game's own damage path, attributed to the given player.</summary>
        internal static void Kill(Character who, Player by)
        {
            // Missing or already dead characters are left alone, so a second call does nothing.
            if (who == null || who.IsDead())
            {
                return;
            }

            HitData hit = new HitData();
            // Far above any health, e.g. 200 max health gives 12,000 damage, so one hit always
            // takes the character past zero.
            hit.m_damage.m_damage = who.GetMaxHealth() * 10f + 10000f;
            hit.m_point = who.GetCenterPoint();
            hit.m_dir = Vector3.forward;
            // Marked as a player hit with the player as attacker, so the death counts as that
            // player's kill.
            hit.m_hitType = HitData.HitType.PlayerHit;
            hit.SetAttacker(by);
            who.Damage(hit);
        }

        internal static void ClearAround(Vector3 at, float radius, Player keep = null)
        {
            List<Character> near = new List<Character>();
            Character.GetCharactersInRange(at, radius, near);
            foreach (Character c in near)
            {
                // Players are never removed, and neither is "keep".
                if (c != null && !c.IsPlayer() && c != keep)
                {
                    PilotKit.Remove(c.gameObject);
                }
            }
        }

        /// <summary>Take down the natural growth around a subject so it can be seen. Only trees, logs,
        /// destructibles, pickables and rocks are removed, never characters.</summary>
        internal static int ClearGrowth(Vector3 at, float radius)
        {
            int removed = 0;
            // One object can have several colliders in the sphere; the set makes sure each is
            // removed and counted once.
            HashSet<ZNetView> done = new HashSet<ZNetView>();
            foreach (Collider col in Physics.OverlapSphere(at, radius, LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid")))
            {
                GameObject obj = col != null ? Projectile.FindHitObject(col) : null;
                // Anything belonging to a character is skipped, even if it also carries one of the
                // growth types.
                if (obj == null || obj.GetComponentInParent<Character>() != null)
                {
                    continue;
                }

                if (obj.GetComponentInParent<TreeBase>() == null && obj.GetComponentInParent<TreeLog>() == null
                    && obj.GetComponentInParent<Destructible>() == null && obj.GetComponentInParent<Pickable>() == null
                    && obj.GetComponentInParent<MineRock5>() == null && obj.GetComponentInParent<MineRock>() == null)
                {
                    continue;
                }

                ZNetView nv = obj.GetComponentInParent<ZNetView>();
                // Objects without a valid network view are left in place and not counted.
                if (nv != null && nv.IsValid() && done.Add(nv))
                {
                    PilotKit.Remove(nv.gameObject);
                    removed++;
                }
            }

            return removed;
        }
    }
}
