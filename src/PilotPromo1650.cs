/*
 * Runs a scripted screenshot pass as a coroutine suite for TestPilot. Suite runs each step in
 * order, and each step is a coroutine that records values, notes and expectations on a
 * TestPilot.Check. Setup turns config switches and world keys on and pins the light. Spot picks
 * and paves the meadow whose position and road heading frame every later shot, and the boss steps
 * run only when the stone and the boss were found. Snap renders the world camera into a fixed
 * 1920x1080 image and Capture grabs the whole screen for UI windows, each adding its name to
 * Saved. Static fields carry state from step to step, and Restore puts back what Setup, Dress,
 * Plans and Cave changed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // The level 1650 screenshots: the bosses, the Tollsteinn, the summon, the
    // great tree map, the admin panel and the cave dust at one and at zero, all
    // in a pinned light. The weapons are measured against the vanilla ones and
    // against the size of the boss that holds them.
    internal static class PilotPromo1650
    {
        /// <summary>
        /// The key Register files the suite under, and the name every step in Suite is run under.
        /// </summary>
        private const string S = "promo1650";

        // The config sections as the game names them.
        private const string World = "6 - World";
        private const string Building = "3 - Building";
        private const string Life = "1 - Quality of Life";
        private const string Feat = "0 - Features";

        // Golden hour, and dusk for the Red One.
        private const float Golden = 0.705f;
        /// <summary>
        /// Pinned only by RedOneShot, which sets Golden again when it ends.
        /// </summary>
        private const float Dusk = 0.738f;

        /// <summary>
        /// Prefab name of the dagger item that Ravens gives and equips; it also appears in the
        /// failure text when the item cannot be given.
        /// </summary>
        private const string Daggers = "MP_Legend_OdinsRavens";

        /// <summary>
        /// _spot is the cleared, paved ground point that Spot sets. _road is the heading toward the
        /// sun and _side is its horizontal right. Nearly every later position is _spot plus
        /// multiples of these two.
        /// </summary>
        private static Vector3 _spot;
        private static Vector3 _road;
        private static Vector3 _side;
        /// <summary>
        /// Hero fills _boss and ClearBoss nulls it, and BossThrust, StageTwo and BossSword run only
        /// while it is set. Stone fills _stone, which gates Hero.
        /// </summary>
        private static Character _boss;
        private static AudulfrToll.Stone _stone;
        /// <summary>
        /// The player's own hair and beard from before Dress first changed them. Null means nothing
        /// is held to put back; Restore sets them back and nulls them.
        /// </summary>
        private static string _hair;
        private static string _beard;
        /// <summary>
        /// The cave dust setting read when Cave starts, kept as an object so it can go back to
        /// PilotKit.Cfg unchanged. _seen and _kinds hold the player's seen-piece records that Plans
        /// removes.
        /// </summary>
        private static object _dust;
        private static string _seen;
        private static string _kinds;
        /// <summary>
        /// Screen size read by Setup before it forces 1920x1080; Restore applies it only when both
        /// values are positive.
        /// </summary>
        private static int _wide;
        private static int _high;

        /// <summary>
        /// Given and equipped by Dress each time it runs, wherever an item can be given, so the
        /// player wears this set between shots.
        /// </summary>
        private static readonly string[] Gear = new string[]
        {
            "ArmorWolfChest", "ArmorWolfLegs", "CapeWolf"
        };

        /// <summary>
        /// Each row is a config section and an entry name. Setup stores the old value in Before
        /// under section|name and sets the entry to true. Restore splits that key on '|' to write
        /// it back, so neither part may contain '|'.
        /// </summary>
        private static readonly string[,] Switches = new string[,]
        {
            { World, "Audulfr stages" },
            { World, "Audulfr gold hail" },
            { World, "Audulfr spirit wolves" },
            { World, "Audulfr road charge" },
            { World, "Red One stages" },
            { World, "Red One ravens" },
            { World, "Upgrade tree" },
            { World, "Great tree" },
            { World, "Great tree map" },
            { Building, "Haldor sells building plans" },
            { Building, "Hidden game pieces need finding first" },
            { Building, "More hidden game pieces" },
            { Feat, "Dvergr and marble pieces" },
        };

        // The four heart quests, the same four the boss trials read.
        private static readonly string[] Keys = new string[]
        {
            "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen"
        };

        /// <summary>
        /// TerrainComp.DoOperation bound once through SafeAccess as a delegate that takes the
        /// component as its first argument. When it cannot be bound the field is null, and Pave
        /// paints nothing and returns -1.
        /// </summary>
        private static readonly Action<TerrainComp, Vector3, Vector3, TerrainOp.Settings> TerrainDo =
            SafeAccess.Call<Action<TerrainComp, Vector3, Vector3, TerrainOp.Settings>>(
                typeof(TerrainComp), "DoOperation");

        /// <summary>
        /// Reads the private m_rightItemInstance of VisEquipment, the object drawn in the right
        /// hand. Each caller checks this field for null first, so a missing field gives no
        /// measurement instead of an exception.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightHand =
            SafeAccess.FieldRef<VisEquipment, GameObject>("m_rightItemInstance");

        /// <summary>
        /// Old switch values keyed section|name with ordinal comparison; cleared at the start of
        /// Setup and again at the end of Restore.
        /// </summary>
        private static readonly Dictionary<string, object> Before = new Dictionary<string, object>(StringComparer.Ordinal);
        /// <summary>
        /// Only the global keys this pass turned on, so Restore removes those and leaves the keys
        /// the world already had.
        /// </summary>
        private static readonly List<string> KeysSet = new List<string>();
        /// <summary>
        /// Names of the shots taken, in order. Suite clears it at the start and its last step
        /// reports the count and the names.
        /// </summary>
        private static readonly List<string> Saved = new List<string>();
        /// <summary>
        /// Objects spawned by a step that Restore removes if they are still listed. Plans adds
        /// Haldor here and takes him off again after its own cleanup.
        /// </summary>
        private static readonly List<GameObject> Placed = new List<GameObject>();

        /// <summary>
        /// Stores Suite under S in TestPilot.Suites; nothing in this class starts it directly.
        /// </summary>
        internal static void Register()
        {
            TestPilot.Suites[S] = Suite;
        }

        /// <summary>
        /// The output folder is a shots folder beside TestPilot's OutDir, named with the promo1650
        /// prefix and the run tag, and resolved to a full path. Directory.CreateDirectory does
        /// nothing when the folder already exists, so every Snap and Capture can call this.
        /// </summary>
        private static string Dir()
        {
            string dir = Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..",
                "shots", "promo1650-" + TestPilot.Instance.Tag));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Each step is awaited before the next one starts. The fields reset here keep a second
        /// pass from reusing the stone, boss or spot of an earlier pass.
        /// </summary>
        private static IEnumerator Suite(TestPilot t)
        {
            Saved.Clear();
            _boss = null;
            _stone = null;
            _spot = Vector3.zero;

            // Spot has to run before any framing step because it sets _spot, _road and _side; if
            // it fails they stay at zero.
            yield return t.Run(S, "switches on, screen 1920x1080, blur off, golden hour", c => Setup(c), 30f);
            yield return t.Run(S, "a flat meadow with mountains behind, cleared, a paved road through it", c => Spot(c), 200f);
            yield return t.Run(S, "the player dressed, groomed and holding Úlfbrandr while Gullvegr runs", c => PlayerSword(c), 90f);
            yield return t.Run(S, "the player thrusting Gullsproti", c => PlayerSpear(c), 60f);
            yield return t.Run(S, "Hugin and Munin circle the player on a full bar", c => Ravens(c), 90f);
            yield return t.Run(S, "the Tollsteinn close with its coins", c => Stone(c), 60f);
            // Hero needs the stone to pay the toll at, and the three boss steps need the boss Hero
            // found. When either is missing those steps are left out and the pass goes on from
            // ClearBoss.
            if (_stone != null)
            {
                yield return t.Run(S, "the toll is paid and Auðúlfr walks down the road", c => Hero(c), 120f);
            }
            if (_boss != null)
            {
                yield return t.Run(S, "Auðúlfr thrusts Gullsproti", c => BossThrust(c), 60f);
                yield return t.Run(S, "stage two: the gold line, the wolves and the coin hail", c => StageTwo(c), 120f);
                yield return t.Run(S, "Auðúlfr swings Úlfbrandr, side view, and the blade is measured",
                    c => BossSword(c), 90f);
            }
            yield return t.Run(S, "Auðúlfr and his stone cleared away", c => ClearBoss(c), 60f);
            yield return t.Run(S, "Haldor's building plans in his shop", c => Plans(c), 90f);
            yield return t.Run(S, "the Red One with his ravens at dusk", c => RedOneShot(c), 120f);
            yield return t.Run(S, "the great tree map with a homeland and a path", c => TreeMap(c), 90f);
            // This step is run by AdminPanel itself, which is handed Capture to take its
            // screenshots with.
            yield return t.Run(S, "F9 with the category levers and switches", c => AdminPanel.PromoPanel(c, Capture), 60f);
            yield return t.Run(S, "cave dust at 1 and at 0 in a troll cave", c => Cave(c), 200f);
            // Restore runs second to last, so the report of saved shots comes after everything has
            // been put back.
            yield return t.Run(S, "everything put back", c => Restore(c), 60f);
            yield return t.Run(S, "shots saved", delegate (TestPilot.Check c)
            {
                c.Put("dir", Dir());
                c.Put("saved", Saved.Count);
                c.Put("files", string.Join(", ", Saved.ToArray()));
            });
        }

        // ---- setup ------------------------------------------------------------

        // A pinned time of day holds the sun still, so every shot is the same
        // light regardless of how long the whole pass takes.
        private static void Clock(float at)
        {
            // Forcing the Clear environment pins the weather as well as the time; Restore clears
            // both the debug time and the forced environment.
            if (EnvMan.instance != null)
            {
                EnvMan.instance.m_debugTimeOfDay = true;
                EnvMan.instance.m_debugTime = at;
                EnvMan.instance.SetForceEnvironment("Clear");
            }
        }

        /// <summary>
        /// The previous screen size is read before the resolution changes so that Restore can
        /// return to it.
        /// </summary>
        private static IEnumerator Setup(TestPilot.Check c)
        {
            _wide = Screen.width;
            _high = Screen.height;
            // A windowed 1920x1080 screen makes Capture's full-screen grabs the same size as
            // Snap's 1920x1080 renders. The size actually reached is reported after the two-second
            // wait at the end.
            Screen.SetResolution(1920, 1080, FullScreenMode.Windowed);

            Before.Clear();
            // Each switch's old value goes into Before before the switch is set to true, and the
            // value Cfg returns is what the step records.
            for (int i = 0; i < Switches.GetLength(0); i++)
            {
                string key = Switches[i, 0] + "|" + Switches[i, 1];
                Before[key] = PilotKit.CfgGet(Switches[i, 0], Switches[i, 1]);
                c.Put(Switches[i, 1], PilotKit.Cfg(Switches[i, 0], Switches[i, 1], true));
            }
            // Called once, after the loop has set every switch.
            Features.Apply();

            KeysSet.Clear();
            // Only keys that are not already set are turned on and remembered, so a world that had
            // already set one keeps it after Restore.
            if (ZoneSystem.instance != null)
            {
                foreach (string key in Keys)
                {
                    if (!ZoneSystem.instance.GetGlobalKey(key))
                    {
                        ZoneSystem.instance.SetGlobalKey(key);
                        KeysSet.Add(key);
                    }
                }
            }
            c.Put("keys_set", string.Join(",", KeysSet.ToArray()));
            c.Put("audulfr_on", Audulfr.On);
            c.Put("red_one_on", RedOne.On);
            // The result is not used to stop the step, so setup goes on either way and the later
            // steps report their own failures.
            c.Expect(Audulfr.On, "Audulfr boss is off; it must be on in the config before the world loads");

            Clock(Golden);
            // Sharp is turned on here and again before each Snap, and turned off in Restore.
            PilotWeaponShot.Sharp(true);

            Player p = PilotKit.Me;
            if (p != null)
            {
                // God mode stays on for the whole pass, through the staged boss attacks, until
                // Restore turns it off.
                p.SetGodMode(true);
            }
            yield return new WaitForSecondsRealtime(2f);
            c.Put("screen", Screen.width + "x" + Screen.height);
        }

        // The two ceilings for a player blade and the slack for a player spear.
        private const float BladeLow = 1.70f;
        private const float BladeHigh = 1.95f;
        private const float SpearSlack = 0.15f;

        // A weapon in the boss's hand against the player's one times his size,
        // as a fraction.
        private const float HeldSlack = 0.06f;

        /// <summary>
        /// Passes PilotDev5.Spread straight through. Spot rejects a point whose figure is over 2.4
        /// or whose low point is less than 3 m above the water level.
        /// </summary>
        private static float Spread(Vector3 at, out float low)
        {
            return PilotDev5.Spread(at, out low);
        }

        // Finds a flat meadow with a real mountain behind it, looking away from
        // the sun.
        private static IEnumerator Spot(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            WorldGenerator wg = WorldGenerator.instance;
            // Falls back to 30 when there is no ZoneSystem, so the water check still has a level
            // to compare against.
            float sea = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            Vector3 toSun = PilotKitMeter.SunWay();
            // The mountain is looked for on the side away from the sun. The spot-check camera
            // stands on the sun side and looks away from it, so the peak is behind the subject.
            Vector3 away = -toSun;

            Vector3 best = Vector3.zero;
            float roughest = float.MaxValue;
            float rise = 0f;
            Vector3 from = p.transform.position;
            // Rings are 150 m apart out to 3600 m, with 36 bearings 10 degrees apart on each ring.
            // The outer loop stops after the first ring that gives a candidate, so the nearest
            // ring wins and, within it, the smoothest point. Example: nothing passes at 150 or 300
            // m, and two points pass at 450 m with spreads 1.1 and 0.7. The 0.7 point is taken and
            // 600 m is never tried.
            for (float step = 150f; step <= 3600f && best == Vector3.zero; step += 150f)
            {
                for (int bearing = 0; bearing < 36; bearing++)
                {
                    Vector3 at = from + Quaternion.Euler(0f, bearing * 10f, 0f) * Vector3.forward * step;
                    if (wg.GetBiome(at) != Heightmap.Biome.Meadows)
                    {
                        continue;
                    }
                    float spread = Spread(at, out float low);
                    if (spread > 2.4f || low < sea + 3f)
                    {
                        continue;
                    }
                    float mountain = 0f;
                    // Probes run from 200 m to 1600 m away from the sun. The first probe that is
                    // in the mountain biome or stands above height 95 sets mountain to its
                    // distance, so the nearest peak is what gets reported.
                    foreach (float behind in new float[] { 200f, 300f, 450f, 600f, 800f, 1000f, 1200f, 1400f, 1600f })
                    {
                        Vector3 probe = at + away * behind;
                        if (wg.GetBiome(probe) == Heightmap.Biome.Mountain ||
                            wg.GetHeight(probe.x, probe.z) > 95f)
                        {
                            mountain = behind;
                            break;
                        }
                    }
                    if (mountain <= 0f)
                    {
                        continue;
                    }
                    // rise only holds the distance for the chosen point. When no point passed,
                    // roughest is still float.MaxValue, and that is what gets reported.
                    if (spread < roughest)
                    {
                        roughest = spread;
                        rise = mountain;
                        best = new Vector3(at.x, wg.GetHeight(at.x, at.z), at.z);
                    }
                }
            }
            if (best == Vector3.zero)
            {
                // No meadow has a peak behind it this far off, so a plain flat
                // patch is used.
                best = PilotDev5.FlatLand(from, c);
                c.Note("no meadow with a mountain behind it was found, a plain flat meadow is used");
            }
            c.Put("mountain_behind_m", rise);
            c.Put("roughness", PilotKit.F(roughest));
            c.Put("spot", best.ToString("F0"));

            // The player is teleported near the chosen point, and _spot is then read from where
            // the player actually landed, with its height set to the ground there. Later framing
            // therefore follows the real arrival point, not best.
            yield return PilotDev5.TeleportNear(best, c, 0f);
            yield return new WaitForSeconds(4f);

            _spot = p.transform.position;
            _spot.y = ZoneSystem.instance.GetGroundHeight(_spot);
            // _road points toward the sun and _side is Cross(up, road), the right-hand side of
            // someone walking sunward. For a road along +z, _side is +x.
            _road = toSun;
            _side = Vector3.Cross(Vector3.up, _road).normalized;

            // Growth is cleared in two patches: one centred 6 m sunward with a 22 m radius, and
            // one 18 m back with an 18 m radius, covering the stretch the road shots look down.
            PilotDev5.ClearAround(_spot, 60f, p);
            int felled = PilotDev5.ClearGrowth(_spot + _road * 6f, 22f) +
                         PilotDev5.ClearGrowth(_spot - _road * 18f, 18f);
            c.Put("felled", felled);

            // A paved road a couple of metres wide through the spot.
            int ops = Pave(_spot - _road * 34f, _spot + _road * 18f, 2.2f);
            c.Put("paved_ops", ops);
            // The paint is given time to be rebuilt into the ground. The player is then set 3 m up
            // the road and dressed before the check shot.
            yield return PilotKit.GroundRebuilt();
            yield return new WaitForSeconds(1.5f);

            p.transform.position = Ground(_spot + _road * 3f) + Vector3.up * 0.1f;
            yield return new WaitForSeconds(1f);
            Dress(p);
            yield return new WaitForSeconds(1.5f);

            // Shows the spot before any boss is set on it.
            yield return Snap("00_spot_check", () => _spot + _road * 9f + Vector3.up * 2f,
                () => _spot - _road * 20f + Vector3.up * 3f, c);
        }

        /// <summary>
        /// Returns the point with its height replaced by the ground height there; without a
        /// ZoneSystem the point comes back unchanged.
        /// </summary>
        private static Vector3 Ground(Vector3 at)
        {
            if (ZoneSystem.instance != null)
            {
                at.y = ZoneSystem.instance.GetGroundHeight(at);
            }
            return at;
        }

        // Paints a line of ground as paved road, without raising, levelling or
        // smoothing it, stepping along the line at the paint radius.
        private static int Pave(Vector3 from, Vector3 to, float radius)
        {
            // -1 tells the caller the terrain operation could not be bound; Spot reports it as
            // paved_ops.
            if (TerrainDo == null)
            {
                return -1;
            }
            // Only paint is applied. Levelling, raising, smoothing and the paint height check are
            // all off, so the ground keeps its shape and only takes the paved paint.
            TerrainOp.Settings settings = new TerrainOp.Settings();
            settings.m_level = false;
            settings.m_raise = false;
            settings.m_smooth = false;
            settings.m_paintCleared = true;
            settings.m_paintHeightCheck = false;
            settings.m_paintType = TerrainModifier.PaintType.Paved;
            settings.m_paintRadius = radius;

            int ops = 0;
            float run = Vector3.Distance(from, to);
            // Centres are one radius apart from the start, with a small margin so the end point
            // itself is included. Example: from and to 52 m apart at radius 2.2 give centres at 0,
            // 2.2 and so on up to 50.6, 24 in all. When from and to coincide, one centre at from
            // is used and the division by run is skipped.
            for (float at = 0f; at <= run + 0.01f; at += radius)
            {
                Vector3 centre = Vector3.Lerp(from, to, run > 0.01f ? at / run : 0f);
                centre = Ground(centre);
                List<Heightmap> maps = new List<Heightmap>();
                // Every heightmap within one and a half radii of a centre gets the operation, so a
                // centre near a map edge paints both sides. ops counts each application, so it can
                // exceed the number of centres.
                Heightmap.FindHeightmap(centre, radius * 1.5f, maps);
                foreach (Heightmap hmap in maps)
                {
                    TerrainComp comp = hmap != null ? hmap.GetAndCreateTerrainCompiler() : null;
                    // Only terrain that this client owns is changed.
                    if (comp != null && comp.IsOwner())
                    {
                        TerrainDo(comp, centre, Vector3.zero, settings);
                        ops++;
                    }
                }
            }
            return ops;
        }

        /// <summary>
        /// Starts from no equipment and an empty bag so nothing from an earlier step shows, then
        /// equips the Gear set and sets a fixed hair and beard.
        /// </summary>
        private static void Dress(Player p)
        {
            p.UnequipAllItems();
            PilotKit.ClearBag();
            foreach (string prefab in Gear)
            {
                ItemDrop.ItemData piece = PilotKit.Give(prefab, 1, 4);
                if (piece != null)
                {
                    p.EquipItem(piece, true);
                }
            }
            Traverse t = Traverse.Create(p);
            // The player's own hair and beard are read only while none is held. Later calls, made
            // after the hair is already Hair11, therefore do not overwrite what Restore puts back.
            // A null value is stored as empty text.
            if (_hair == null)
            {
                _hair = t.Field("m_hairItem").GetValue<string>() ?? "";
                _beard = t.Field("m_beardItem").GetValue<string>() ?? "";
            }
            p.SetHair("Hair11");
            p.SetBeard("Beard9");
        }

        /// <summary>
        /// Puts the player back in the Dress outfit rather than leaving them bare: everything is
        /// taken off and the bag emptied, then Dress equips the set again.
        /// </summary>
        private static void Undress(Player p)
        {
            p.UnequipAllItems();
            PilotKit.ClearBag();
            Dress(p);
        }

        // Turns a character to a flat heading and stops its body.
        private static void Face(Character who, Vector3 way)
        {
            // Only the horizontal heading counts; a heading with almost no horizontal length
            // leaves the character as it was.
            way.y = 0f;
            if (who == null || way.sqrMagnitude < 0.001f)
            {
                return;
            }
            way.Normalize();

            // The player is turned through PilotDev5.Face and PilotKit.Aim; any other character
            // has its transform turned and its look direction set directly.
            Player asPlayer = who as Player;
            if (asPlayer != null)
            {
                PilotDev5.Face(asPlayer, asPlayer.transform.position + way);
                PilotKit.Aim(way);
            }
            else
            {
                who.transform.rotation = Quaternion.LookRotation(way);
                who.SetLookDir(way);
            }
            // The velocity is zeroed so a body that was moved or turned by hand does not slide on.
            Rigidbody body = who.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.velocity = Vector3.zero;
            }
        }

        /// <summary>
        /// Turns the player's own input component on or off; Restore is the one caller and turns it
        /// back on.
        /// </summary>
        private static void Hand(Player p, bool on)
        {
            PlayerController controller = p.GetComponent<PlayerController>();
            if (controller != null)
            {
                controller.enabled = on;
            }
        }

        /// <summary>
        /// Renders a still from eye toward look, and both are read again on every frame, so a
        /// moving target is followed. An fov above 1 replaces the field of view for this shot only,
        /// and 0 keeps it. GameCamera is switched off meanwhile so it cannot move the camera back,
        /// and both are restored at the end.
        /// </summary>
        private static IEnumerator Snap(string name, Func<Vector3> eye, Func<Vector3> look,
            TestPilot.Check c, float fov = 0f)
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
            float keepFov = cam.fieldOfView;
            if (fov > 1f)
            {
                cam.fieldOfView = fov;
            }
            PilotWeaponShot.Sharp(true);
            // The camera is placed on three frames in a row so the scene and the camera settle.
            // The eye is kept at least 0.45 m above the ground so it cannot end up under the
            // terrain.
            for (int i = 0; i < 3; i++)
            {
                Vector3 at = eye();
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out float ground))
                {
                    at.y = Mathf.Max(at.y, ground + 0.45f);
                }
                cam.transform.position = at;
                cam.transform.LookAt(look());
                yield return null;
            }
            yield return new WaitForEndOfFrame();

            string path = Path.Combine(Dir(), name + ".png");
            try
            {
                // The camera renders into its own 1920x1080 target instead of reading the screen,
                // so the shot size does not depend on the window. The camera's previous target and
                // the active render texture are put back straight after.
                RenderTexture target = RenderTexture.GetTemporary(1920, 1080, 24);
                RenderTexture was_target = cam.targetTexture;
                cam.targetTexture = target;
                cam.Render();
                cam.targetTexture = was_target;
                RenderTexture keep = RenderTexture.active;
                RenderTexture.active = target;
                Texture2D image = new Texture2D(1920, 1080, TextureFormat.RGB24, false);
                image.ReadPixels(new Rect(0f, 0f, 1920f, 1080f), 0, 0);
                image.Apply();
                RenderTexture.active = keep;
                RenderTexture.ReleaseTemporary(target);
                File.WriteAllBytes(path, image.EncodeToPNG());
                UnityEngine.Object.Destroy(image);
                // A name goes into Saved only once the file is written. On any exception the step
                // gets a note and the pass goes on, and the field of view and GameCamera are still
                // restored below.
                Saved.Add(name);
                c.Put("shot_" + name, path);
                // Records how far the camera stood from what it looked at, in metres to one
                // decimal.
                c.Put("eye_" + name, Vector3.Distance(cam.transform.position, look()).ToString("0.0", CultureInfo.InvariantCulture) + " m");
            }
            catch (Exception err)
            {
                c.Note(name + " failed: " + err.Message);
            }
            cam.fieldOfView = keepFov;
            if (GameCamera.instance != null)
            {
                GameCamera.instance.enabled = was;
            }
            yield return new WaitForSecondsRealtime(0.2f);
        }

        // The HUD has to be out of the frame or a banner sits in the middle of the
        // picture, so it is hidden for the capture and shown again after.
        internal static IEnumerator Capture(string name, TestPilot.Check c)
        {
            GameObject hud = Hud.instance != null ? Hud.instance.m_rootObject : null;
            bool shown = hud != null && hud.activeSelf;
            if (hud != null)
            {
                hud.SetActive(false);
            }
            // The first waits give the UI time to settle before the grab; the one-second wait
            // after the grab comes before the HUD is shown again.
            yield return new WaitForSecondsRealtime(0.8f);
            yield return new WaitForEndOfFrame();
            string path = Path.Combine(Dir(), name + ".png");
            // ScreenCapture is looked up by type name and invoked through reflection. If the type
            // or the method is not found, the null-conditional calls do nothing, and the name is
            // added to Saved either way.
            Type shot = Type.GetType("UnityEngine.ScreenCapture, UnityEngine.ScreenCaptureModule");
            shot?.GetMethod("CaptureScreenshot", new Type[] { typeof(string) })
                ?.Invoke(null, new object[] { path });
            yield return new WaitForSecondsRealtime(1.0f);
            Saved.Add(name);
            c.Put("shot_" + name, path);
            c.Put("screen_" + name, Screen.width + "x" + Screen.height);
            if (hud != null)
            {
                hud.SetActive(shown);
            }
        }

        /// <summary>
        /// Looks for Úlfbrandr's own model under a held object.
        /// </summary>
        private static Transform Blade(Transform under)
        {
            return Shown(under, "MP_AudulfrUlfbrandr");
        }

        // The first child named after the asset, or a clone of it.
        private static Transform Shown(Transform under, string asset)
        {
            if (under == null)
            {
                return null;
            }
            foreach (Transform t in under.GetComponentsInChildren<Transform>(false))
            {
                // Unity names clones with a suffix in brackets, so a name like
                // MP_AudulfrUlfbrandr(Clone) matches while another asset whose name only starts
                // the same does not. Only active transforms are searched.
                if (t.name == asset || t.name.StartsWith(asset + "(", StringComparison.Ordinal))
                {
                    return t;
                }
            }
            return null;
        }

        // What a creature holds in its right hand, from the visual equipment the
        // game drew.
        private static Transform InHand(Character who, string asset)
        {
            VisEquipment vis = who != null ? who.GetComponent<VisEquipment>() : null;
            GameObject hand = vis != null && RightHand != null ? RightHand(vis) : null;
            return Shown(hand != null ? hand.transform : null, asset);
        }

        /// <summary>
        /// Two decimals with an invariant decimal point, so reported figures read the same under
        /// any system culture.
        /// </summary>
        private static string M(float v)
        {
            return v.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Measures a vanilla weapon in the player's right hand and leaves its length in _vanilla
        /// for the caller to copy out. _vanilla is reset first, so when the item cannot be given
        /// the caller reads 0. The whole hand instance is measured, and afterwards the item is
        /// unequipped and removed from the bag.
        /// </summary>
        private static IEnumerator Vanilla(Player p, string prefab, string key, TestPilot.Check c)
        {
            _vanilla = 0f;
            ItemDrop.ItemData item = PilotKit.Give(prefab, 1, 1);
            if (item == null)
            {
                c.Note("no " + prefab + " to measure against");
                yield break;
            }
            p.EquipItem(item, true);
            yield return new WaitForSeconds(1f);
            VisEquipment vis = p.GetVisEquipment();
            GameObject hand = vis != null && RightHand != null ? RightHand(vis) : null;
            c.Put(key, Measure(hand != null ? hand.transform : null, out float length));
            c.Put(key + "_length_m", M(length));
            _vanilla = length;
            p.UnequipItem(item, true);
            p.GetInventory().RemoveItem(item);
            yield return new WaitForSeconds(0.3f);
        }

        /// <summary>
        /// Lengths measured during the pass: the vanilla greatsword and spear, the player's own
        /// Úlfbrandr and Gullsproti, and the last Vanilla result. The size checks run only against
        /// values above 0.5 m, so an unmeasured 0 turns them off.
        /// </summary>
        private static float _krom, _fang, _playerBlade, _playerSpear, _vanilla;

        // How long a weapon runs, measured off the corners of its own meshes in
        // its own axes, with the widest corner-to-corner distance and the world
        // renderer bounds given beside it.
        private static string Measure(Transform root, out float length)
        {
            length = 0f;
            if (root == null)
            {
                return "nothing to measure";
            }

            Bounds world = new Bounds();
            bool any = false;
            List<Vector3> corners = new List<Vector3>();
            // The inverse root rotation turns each world corner into the root's axes without
            // undoing scale. The box is therefore in world metres, and a bigger boss gives a
            // longer blade.
            Quaternion inv = Quaternion.Inverse(root.rotation);
            Bounds local = new Bounds();
            foreach (Renderer rend in root.GetComponentsInChildren<Renderer>(false))
            {
                if (rend == null || !rend.enabled || rend.forceRenderingOff)
                {
                    continue;
                }
                // Particles, trails and lines are left out so effects around a weapon do not add
                // to its length.
                if (rend is ParticleSystemRenderer || rend is TrailRenderer || rend is LineRenderer)
                {
                    continue;
                }
                Bounds box;
                // Skinned meshes use their shared mesh bounds. Other renderers need a MeshFilter
                // with a mesh and are skipped without one.
                if (rend is SkinnedMeshRenderer skin && skin.sharedMesh != null)
                {
                    box = skin.sharedMesh.bounds;
                }
                else
                {
                    MeshFilter mf = rend.GetComponent<MeshFilter>();
                    if (mf == null || mf.sharedMesh == null)
                    {
                        continue;
                    }
                    box = mf.sharedMesh.bounds;
                }
                // The three low bits of k each pick the minus or plus extent on one axis, giving
                // all eight corners; k = 5 is +x, -y, +z.
                for (int k = 0; k < 8; k++)
                {
                    Vector3 local8 = box.center + Vector3.Scale(box.extents, new Vector3(
                        (k & 1) == 0 ? -1f : 1f, (k & 2) == 0 ? -1f : 1f, (k & 4) == 0 ? -1f : 1f));
                    Vector3 w = rend.transform.TransformPoint(local8);
                    corners.Add(w);
                    Vector3 l = inv * (w - root.position);
                    // The first corner starts the own-axes box at a single point and the first
                    // renderer's bounds start the world box; later corners and renderers grow
                    // them.
                    if (!any)
                    {
                        local = new Bounds(l, Vector3.zero);
                        world = rend.bounds;
                        any = true;
                    }
                    else
                    {
                        local.Encapsulate(l);
                    }
                }
                world.Encapsulate(rend.bounds);
            }
            if (!any)
            {
                return "no renderer drawn";
            }
            // Every pair of corners is compared, so n meshes give 8n corners and about (8n)^2/2
            // distances; two meshes give 120 pairs.
            float widest = 0f;
            for (int a = 0; a < corners.Count; a++)
            {
                for (int b = a + 1; b < corners.Count; b++)
                {
                    widest = Mathf.Max(widest, Vector3.Distance(corners[a], corners[b]));
                }
            }
            Vector3 own = local.size;
            // The reported length is the longest side of the own-axes box. Example: one mesh with
            // extents 0.05, 0.9 and 0.02 on a root at scale 1 gives a 0.10 by 1.80 by 0.04 box, so
            // the length is 1.80 m; at scale 1.5 it becomes 2.70 m.
            length = Mathf.Max(own.x, Mathf.Max(own.y, own.z));
            return "longest side along the blade's own axes " +
                length.ToString("0.00", CultureInfo.InvariantCulture) + " m, own-axes box " +
                own.ToString("F2") + ", widest corner to corner " +
                widest.ToString("0.00", CultureInfo.InvariantCulture) + " m, world renderer bounds " +
                world.size.ToString("F2") + " (diagonal " + world.size.magnitude.ToString("0.00", CultureInfo.InvariantCulture) +
                " m), scale " + root.lossyScale.ToString("F2");
        }

        // ---- the player's own tools ------------------------------------------

        private static IEnumerator PlayerSword(TestPilot.Check c)
        {
            // Measures the player's Úlfbrandr against Krom and takes two still shots of it held.
            // It then fires the full-bar cast at a Troll and shoots the swing twice. _playerBlade
            // set here is the length that BossSword and Resize scale by the boss's size.
            Player p = PilotKit.Me;
            Dress(p);
            p.transform.position = Ground(_spot + _road * 3f) + Vector3.up * 0.05f;
            Face(p, _road);

            // Krom first on its own, to measure the sword against.
            yield return Vanilla(p, "THSwordKrom", "player_krom", c);
            _krom = _vanilla;

            // The item is woken and its growth set to 1 before it is equipped.
            ItemDrop.ItemData item = PilotKit.Give("MP_Legend_Ulfbrandr", 1, 1);
            Legend legend = item != null ? SupporterLegendaries.Of(item) : null;
            // Without a legend there is nothing to cast, so the step stops here and _playerBlade
            // keeps its earlier value.
            if (!c.Expect(legend != null, "Úlfbrandr is not a legendary in this game"))
            {
                yield break;
            }
            LegendWaking.Wake(p, item);
            LegendGrowth.Set(item, 1f);
            p.EquipItem(item, true);
            yield return new WaitForSeconds(1.5f);

            Face(p, _road);
            VisEquipment vis = p.GetVisEquipment();
            GameObject hand = vis != null && RightHand != null ? RightHand(vis) : null;
            Transform blade = Blade(hand != null ? hand.transform : null);
            c.Put("player_blade_found", blade != null);
            // When the blade's own model is not found under the hand, the whole hand instance is
            // measured instead; player_blade_found records which one it was.
            c.Put("player_ulfbrandr", Measure(blade ?? (hand != null ? hand.transform : null), out float sword));
            c.Put("player_ulfbrandr_length_m", sword.ToString("0.00", CultureInfo.InvariantCulture));
            _playerBlade = sword;
            // Passes when the length lies from 1.70 to 1.95 m inclusive; Krom's length appears
            // only in the message.
            c.Expect(sword >= BladeLow && sword <= BladeHigh,
                "Úlfbrandr is " + M(sword) + " m in the player's hand, not a greatsword between " +
                M(BladeLow) + " and " + M(BladeHigh) + " m next to Krom at " + M(_krom) + " m");
            // The head point's height above the feet plus 0.12 m, reported beside the blade
            // length.
            c.Put("player_height_m",
                (p.GetHeadPoint().y - p.transform.position.y + 0.12f).ToString("0.00", CultureInfo.InvariantCulture));

            // me is fixed here, so the shots below frame where the player stood even if the swing
            // moves them.
            Vector3 me = p.transform.position;
            yield return new WaitForSeconds(0.6f);
            yield return Snap("06a_player_ulfbrandr_three", () => me + _road * 2.6f + _side * 2.6f + Vector3.up * 1.35f,
                () => me + Vector3.up * 1.15f + _road * 0.4f, c, 45f);
            yield return Snap("06a_player_ulfbrandr_side", () => me + _side * 4f + Vector3.up * 1.30f + _road * 0.4f,
                () => me + Vector3.up * 1.15f + _road * 0.4f, c, 45f);

            // A Troll to swing at.
            Character dummy = PilotLoot.Dummy("Troll", 9f);
            yield return PilotKit.Frames(5);
            // With no dummy the cast aims at a point 9 m up the road instead.
            Vector3 aim = dummy != null ? dummy.transform.position + Vector3.up : me + _road * 9f;

            // Gullvegr on a full bar, then an ordinary swing.
            LegendCharge.Fill(p, legend, 10000);
            // Stamina is topped up before the cast. The ordinary swing starts 0.15 s after the
            // cast, and the first shot comes 0.35 s after that.
            p.AddStamina(999f);
            LegendCasts.Fire(p, item, legend, "full_bar", dummy, aim);
            yield return new WaitForSeconds(0.15f);
            p.StartAttack(null, false);
            yield return new WaitForSeconds(0.35f);
            yield return Snap("06b_player_gullvegr_side", () => me + _side * 6f + Vector3.up * 1.70f - _road * 1.5f,
                () => me + Vector3.up * 1.10f + _road * 3f, c);
            yield return new WaitForSeconds(0.5f);
            yield return Snap("06d_player_gullvegr_late", () => me + _side * 6f + Vector3.up * 1.70f - _road * 1.5f,
                () => me + Vector3.up * 1.10f + _road * 4f, c);
            yield return new WaitForSeconds(1.5f);
            // Cleanup removes the dummy, heals the player, unequips Úlfbrandr and puts the Dress
            // outfit back on.
            if (dummy != null)
            {
                PilotKit.Remove(dummy.gameObject);
            }
            PilotKit.Heal(p);
            p.UnequipItem(item, true);
            Undress(p);
        }

        /// <summary>
        /// Measures Gullsproti against the Fang spear and then takes two thrust shots side on.
        /// </summary>
        private static IEnumerator PlayerSpear(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            p.transform.position = Ground(_spot + _road * 3f) + Vector3.up * 0.05f;
            Face(p, _road);

            yield return Vanilla(p, "SpearWolfFang", "player_fang", c);
            _fang = _vanilla;

            ItemDrop.ItemData spear = PilotKit.Give("MP_Legend_Gullsproti", 1, 1);
            if (!c.Expect(spear != null, "could not give Gullsproti"))
            {
                yield break;
            }
            LegendWaking.Wake(p, spear);
            LegendGrowth.Set(spear, 1f);
            p.EquipItem(spear, true);
            yield return new WaitForSeconds(1.5f);

            Transform head = InHand(p, "MP_AudulfrGullsproti");
            c.Put("player_gullsproti_found", head != null);
            c.Put("player_gullsproti", Measure(head, out float thrust));
            c.Put("player_gullsproti_length_m", M(thrust));
            _playerSpear = thrust;
            // A Fang length of 0.5 m or less counts as not measured, and 2.33 m is compared
            // instead. The check passes within 0.15 m either side, so against 2.33 m anything from
            // 2.18 to 2.48 m passes.
            float fang = _fang > 0.5f ? _fang : 2.33f;
            c.Expect(Mathf.Abs(thrust - fang) <= SpearSlack,
                "Gullsproti is " + M(thrust) + " m in the player's hand against the Fang spear at " + M(fang) + " m");
            c.Put("spears_thrust_forward", SpearsForward.On);

            Vector3 me = p.transform.position;
            // Two thrusts, shot 0.28 s and 0.40 s after the attack starts. The file letter is 'a'
            // plus the round, giving 07a and 07b.
            for (int round = 0; round < 2; round++)
            {
                Face(p, _road);
                p.AddStamina(999f);
                p.StartAttack(null, false);
                yield return new WaitForSeconds(round == 0 ? 0.28f : 0.40f);
                yield return Snap("07" + (char)('a' + round) + "_player_gullsproti_thrust",
                    () => me + _side * 3.3f + Vector3.up * 1.35f + _road * 0.9f,
                    () => me + Vector3.up * 1.30f + _road * 1.1f, c);
                yield return new WaitForSeconds(1.2f);
            }
            p.UnequipItem(spear, true);
            Undress(p);
        }

        private static IEnumerator Ravens(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            p.transform.position = Ground(_spot + _road * 3f + _side * 4f) + Vector3.up * 0.05f;
            Face(p, _road);

            // The daggers at their top stage, woken, so ravens flight is theirs.
            ItemDrop.ItemData item = PilotKit.Give(Daggers, 1, 1);
            if (!c.Expect(item != null, "could not give " + Daggers))
            {
                yield break;
            }
            LegendGrowth.Set(item, 1f);
            LegendWaking.Wake(p, item);
            p.EquipItem(item, true);
            yield return new WaitForSeconds(1.2f);

            Legend legend = SupporterLegendaries.Of(item);
            RavensFlight flight = LegendLibrary.StateOf<RavensFlight>(legend, "ravens_flight");
            RavenFeathers feathers = LegendLibrary.StateOf<RavenFeathers>(legend, "raven_feathers");
            if (!c.Expect(flight != null && feathers != null,
                "the daggers have no ravens flight at their top stage"))
            {
                yield break;
            }

            // A Greyling is spawned before the flight and removed at the end of the step.
            Character foe = PilotDev5.Foe("Greyling", 9f, 3f);
            yield return new WaitForSeconds(0.5f);

            Vector3 me = p.transform.position;
            float by = 0f;
            // The private _held and _seen of the flight state are written before each Tick, so
            // Tick sees a press held 0.2 s longer than Hold and seen at the current time.
            Traverse held = Traverse.Create(flight);
            // Tries for up to 4 s in 0.1 s steps. The charge is refilled on each try, and Tick is
            // called only when the charge is ready and the player is not busy.
            while (by < 4f && !RavensFlight.Flying)
            {
                LegendCharge.Fill(p, legend, 999);
                if (LegendCharge.Ready && !LegendKit.Busy(p))
                {
                    held.Field("_held").SetValue(flight.Hold + 0.2f);
                    held.Field("_seen").SetValue(Time.time);
                    flight.Tick(p, item, feathers,
                        LegendLibrary.StateOf<KnifeFlurry>(legend, "knife_flurry"),
                        LegendLibrary.StateOf<BloodMarks>(legend, "blood_marks"));
                }
                if (RavensFlight.Flying)
                {
                    break;
                }
                yield return new WaitForSeconds(0.1f);
                by += 0.1f;
            }
            c.Put("flying", RavensFlight.Flying);
            c.Expect(RavensFlight.Flying, "Hugin and Munin did not take wing on a full bar");
            // Read again after the loop so the circle shots centre on where the player stands now.
            me = p.transform.position;

            yield return new WaitForSeconds(0.8f);
            yield return Snap("09a_hugin_munin_circle", () => me + _road * 5.5f - _side * 2.5f + Vector3.up * 1.4f,
                () => me + Vector3.up * 2.2f, c);
            yield return new WaitForSeconds(0.7f);
            yield return Snap("09b_hugin_munin_circle", () => me + _road * 4.5f + _side * 3f + Vector3.up * 0.9f,
                () => me + Vector3.up * 2.4f, c);
            yield return new WaitForSeconds(0.9f);
            yield return Snap("09c_hugin_munin_circle", () => me + _road * 7f + Vector3.up * 2.2f,
                () => me + Vector3.up * 2f, c);

            // And they let go again before the daggers are put away.
            for (float left = 0f; left < 8f && RavensFlight.Flying; left += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
            }
            if (foe != null)
            {
                PilotKit.Remove(foe.gameObject);
            }
            p.UnequipItem(item, true);
            Undress(p);
        }

        // Sets the Tollsteinn down beside the road on a paved patch, lays a few
        // piles of coins around it and takes it close and from the road.
        private static IEnumerator Stone(TestPilot.Check c)
        {
            // The player is moved 16 m up the road and 5 m to the left, out of the close shots.
            PilotKit.Me.transform.position = Ground(_spot + _road * 16f - _side * 5f) + Vector3.up * 0.1f;
            // The stone stands 3.6 m right of the road centre and 3 m back. The 1.6 m patch is
            // painted from 2 m nearer the road up to the stone, which joins it to the 2.2 m road
            // paint.
            Vector3 at = Ground(_spot + _side * 3.6f - _road * 3f);
            Pave(at - _side * 2f, at, 1.6f);
            yield return PilotKit.GroundRebuilt();

            GameObject made = PilotKit.Spawn("MP_Tollsteinn", at, 1);
            yield return PilotKit.Frames(3);
            _stone = made != null ? made.GetComponent<AudulfrToll.Stone>() : null;
            if (!c.Expect(_stone != null, "the Tollsteinn could not be set down"))
            {
                yield break;
            }
            // Turned so its forward is -_side, toward the road.
            made.transform.rotation = Quaternion.LookRotation(-_side);
            yield return new WaitForSeconds(1f);
            c.Put("on_road", AudulfrToll.OnRoad(at));

            Bounds box = new Bounds();
            bool any = false;
            // The bounds of every drawn renderer except particles frame the shots from the stone's
            // own size. With no renderer the framing assumes a 2 m stone centred 1 m up.
            foreach (Renderer rend in made.GetComponentsInChildren<Renderer>(false))
            {
                if (rend == null || rend is ParticleSystemRenderer)
                {
                    continue;
                }
                if (!any)
                {
                    box = rend.bounds;
                    any = true;
                }
                else
                {
                    box.Encapsulate(rend.bounds);
                }
            }
            c.Put("stone_size", box.size.ToString("F2"));

            List<GameObject> coins = new List<GameObject>();
            Vector3[] piles = new Vector3[]
            {
                -_side * 0.9f + _road * 0.3f,
                -_side * 1.1f - _road * 0.4f,
                -_side * 0.7f - _road * 0.9f,
                _road * 0.9f - _side * 0.4f,
                -_road * 1f - _side * 0.2f
            };
            // Five piles on the road side of the stone and ahead of and behind it, each a Coins
            // drop set to a stack of 50.
            foreach (Vector3 pile in piles)
            {
                GameObject coin = PilotKit.Spawn("Coins", Ground(at + pile) + Vector3.up * 0.1f, 1);
                if (coin != null)
                {
                    ItemDrop drop = coin.GetComponent<ItemDrop>();
                    if (drop != null)
                    {
                        drop.m_itemData.m_stack = 50;
                    }
                    coins.Add(coin);
                }
            }
            yield return new WaitForSeconds(2f);

            float tall = any ? box.size.y : 2f;
            Vector3 mid = any ? box.center : at + Vector3.up;
            Vector3 front = -_side;
            // The camera distance grows with the stone's height: for a 2 m stone the first eye is
            // 2 × 1.3 + 0.8 = 3.4 m out in front.
            yield return Snap("02a_tollsteinn_close", () => mid + front * (tall * 1.3f + 0.8f) + _road * 0.8f + Vector3.up * 0.1f,
                () => mid - Vector3.up * tall * 0.1f, c);
            yield return Snap("02b_tollsteinn_close", () => mid + front * (tall * 0.9f + 0.6f) - _road * 1.3f - Vector3.up * tall * 0.15f,
                () => mid, c);
            yield return Snap("02c_tollsteinn_road", () => mid + front * 4.5f + _road * 4f + Vector3.up * 0.6f,
                () => mid - _road * 1.5f, c);
            // Only the coins are removed; the stone stays for Hero.
            foreach (GameObject coin in coins)
            {
                PilotKit.Remove(coin);
            }
        }

        // Holds a character still with its AI off, or lets its AI run again.
        private static void Still(Character who, bool still)
        {
            if (who == null)
            {
                return;
            }
            MonsterAI ai = who.GetComponent<MonsterAI>();
            if (ai != null)
            {
                ai.enabled = !still;
            }
            // Letting go only turns the AI back on; the move state is left as it is.
            if (still)
            {
                who.SetMoveDir(Vector3.zero);
                who.SetRun(false);
                who.SetWalk(false);
                Rigidbody body = who.GetComponent<Rigidbody>();
                if (body != null)
                {
                    body.velocity = Vector3.zero;
                }
            }
        }

        /// <summary>
        /// Takes network ownership when another peer holds the character. An invalid view, or one
        /// already owned here, is left alone.
        /// </summary>
        private static void Own(Character who)
        {
            ZNetView view = who != null ? who.GetComponent<ZNetView>() : null;
            if (view != null && view.IsValid() && !view.IsOwner())
            {
                view.ClaimOwnership();
            }
        }

        // ---- the hero pose ----------------------------------------------------

        // Given the coins the Tollsteinn asks for, touches it, and waits for
        // Auðúlfr to come. The console summon is asked for only when the stone
        // has not already called him, because two summons is two bosses.
        private static IEnumerator Hero(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // Twenty coins more than the toll are given before the stone is touched.
            PilotKit.Give("Coins", Audulfr.TollCoins + 20, 1);
            yield return PilotKit.Frames(2);

            // Interact's result is only recorded; whether the stone called him is judged by
            // finding him near it.
            bool took = _stone.Interact(p, false, false);
            c.Put("toll_taken", took);

            Vector3 home = _stone.transform.position;
            float by = 0f;
            // Searched every half second for up to 30 s, within Audulfr.ArriveFrom plus 40 m of
            // the stone.
            while (by < 30f && _boss == null)
            {
                yield return new WaitForSeconds(0.5f);
                _boss = PilotLegend.FindNear("MP_Audulfr", home, Audulfr.ArriveFrom + 40f);
                by += 0.5f;
            }
            if (_boss == null)
            {
                c.Note("the stone did not call him, the console does");
                foreach (string said in Audulfr.Summon())
                {
                    c.Put("said", said);
                }
                by = 0f;
                // After the console summon, the search centres on the player within 80 m, for up
                // to 20 s.
                while (by < 20f && _boss == null)
                {
                    yield return new WaitForSeconds(0.5f);
                    _boss = PilotLegend.FindNear("MP_Audulfr", p.transform.position, 80f);
                    by += 0.5f;
                }
            }
            if (!c.Expect(_boss != null, "Auðúlfr never came"))
            {
                yield break;
            }
            // He is taken over and given 2.5 s, then held still before being placed for the walk.
            Own(_boss);
            yield return new WaitForSeconds(2.5f);
            Still(_boss, true);
            c.Put("scale", PilotKit.F(_boss.transform.localScale.x));

            // The player out toward the far end of the road, Auðúlfr up the
            // other end of it, both on the road's heading; then he walks down it
            // and is taken as he passes each mark.
            p.transform.position = Ground(_spot + _road * 18f - _side * 6f) + Vector3.up * 0.1f;
            _boss.transform.position = Ground(_spot - _road * 14f) + Vector3.up * 0.1f;
            Face(_boss, _road);
            yield return new WaitForSeconds(1.5f);

            // A fixed eye 9 m up the road, a little to the right, at about head height; every road
            // shot uses a 28 degree field of view.
            Vector3 eye = _spot + _road * 9f + _side * 0.8f + Vector3.up * 1.3f;
            int taken = 0;
            float[] marks = new float[] { -7f, -4.5f, -2f };
            by = 0f;
            // Each frame he is told to walk down the road, and a shot is taken when his position
            // along the road passes the next mark; starting at -14 m, the shots fall at -7, -4.5
            // and -2 m. by grows by one frame's time per pass of the loop, so time spent inside
            // each Snap is not counted against the 10 s limit.
            while (by < 10f && taken < marks.Length)
            {
                if (_boss == null) break;
                _boss.SetWalk(true);
                _boss.SetRun(false);
                _boss.SetMoveDir(_road);
                _boss.SetLookDir(_road);
                if (Vector3.Dot(_boss.transform.position - _spot, _road) >= marks[taken])
                {
                    Character walker = _boss;
                    yield return Snap("01" + (char)('a' + taken) + "_audulfr_road",
                        () => eye, () => walker.transform.position + Vector3.up * 1.8f, c, 28f);
                    taken++;
                }
                yield return null;
                by += Time.deltaTime;
            }
            c.Put("hero_shots", taken);
            Still(_boss, true);
            // One more low shot, from in front and to the right, looking up at a point 2.4 m above
            // his feet.
            yield return Snap("01d_audulfr_road_low",
                () => _boss.transform.position + _road * 6.5f + _side * 2.2f + Vector3.up * 0.7f,
                () => _boss.transform.position + Vector3.up * 2.4f, c, 40f);
        }

        // Sets the player on the ground in front of the boss at a gap, facing
        // him, and turns the boss to face the player.
        private static void Square(Player p, Character boss, float gap)
        {
            // The player's place is gap metres along the boss's forward, so turning him toward it
            // mostly flattens his heading. A horizontal gap of 0.1 m or less leaves his rotation
            // as it was.
            Vector3 to = Ground(boss.transform.position + boss.transform.forward * gap) + Vector3.up * 0.05f;
            p.transform.position = to;
            PilotDev5.Face(p, boss.transform.position);
            Vector3 aim = to - boss.transform.position;
            aim.y = 0f;
            if (aim.sqrMagnitude > 0.01f)
            {
                boss.transform.rotation = Quaternion.LookRotation(aim);
                boss.SetLookDir(aim.normalized);
            }
        }

        // An item in a creature's own inventory, found by its drop prefab's name.
        private static ItemDrop.ItemData Carried(Humanoid human, string name)
        {
            Inventory bag = human != null ? human.GetInventory() : null;
            if (bag == null)
            {
                return null;
            }
            // The first match wins; items without a drop prefab are skipped.
            foreach (ItemDrop.ItemData item in bag.GetAllItems())
            {
                if (item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == name)
                {
                    return item;
                }
            }
            return null;
        }

        // Gullsproti thrust by the boss that owns it, measured off his own hand.
        private static IEnumerator BossThrust(TestPilot.Check c)
        {
            Humanoid human = _boss as Humanoid;
            Player p = PilotKit.Me;
            if (human == null)
            {
                yield break;
            }
            Still(_boss, true);

            // His spear is carried under the drop prefab name MP_Audulfr_Sceptre. It is equipped
            // only when it is not already his current weapon, and is given a second to be drawn.
            ItemDrop.ItemData spear = Carried(human, "MP_Audulfr_Sceptre");
            c.Put("carries_gullsproti", spear != null);
            if (spear != null && human.GetCurrentWeapon() != spear)
            {
                human.EquipItem(spear, false);
                yield return new WaitForSeconds(1f);
            }

            _boss.transform.position = Ground(_spot - _road * 2f) + Vector3.up * 0.05f;
            Face(_boss, _road);
            yield return new WaitForSeconds(0.3f);
            float scale = _boss.transform.localScale.x;
            Transform sceptre = InHand(_boss, "MP_AudulfrGullsproti");
            c.Put("boss_gullsproti_found", sceptre != null);
            c.Put("boss_gullsproti", Measure(sceptre, out float span));
            c.Put("boss_gullsproti_length_m", M(span));
            // The size checks run only when the model was found and the player's spear measured
            // above 0.5 m. The held model's world scale must be within 0.02 of his own, and its
            // length within 6% of the player's length times his scale. Example: a 2.30 m player
            // spear at scale 1.5 expects 3.45 m and passes from about 3.24 to 3.66 m.
            if (c.Expect(sceptre != null, "his hand does not hold Gullsproti's own model") &&
                _playerSpear > 0.5f)
            {
                c.Expect(Mathf.Abs(sceptre.lossyScale.x - scale) < 0.02f,
                    "Gullsproti in his hand is drawn at " + M(sceptre.lossyScale.x) +
                    " while he stands at " + M(scale));
                c.Expect(Mathf.Abs(span - _playerSpear * scale) <= _playerSpear * scale * HeldSlack,
                    "Gullsproti is " + M(span) + " m in his hand, not " + M(_playerSpear * scale) +
                    " m for his size");
            }

            // Two thrusts, each with the player set 3 m in front. Shots come 0.35 s and 0.5 s into
            // the attack, from 7.5 m off his right side. Each round then waits for the attack to
            // end, at most 3 s, plus half a second.
            for (int round = 0; round < 2; round++)
            {
                Square(p, _boss, 3f);
                yield return new WaitForSeconds(0.3f);

                // StartAttack answers whether the swing was taken.
                bool thrust = human.StartAttack(p, false);
                c.Put("thrust_started_" + round, thrust);
                yield return new WaitForSeconds(round == 0 ? 0.35f : 0.5f);
                // right is fixed when the shot starts, while his position and forward are read
                // live on each frame of the shot.
                Character boss = _boss;
                Vector3 right = boss.transform.right;
                yield return Snap("05" + (char)('a' + round) + "_audulfr_gullsproti_thrust",
                    () => boss.transform.position + right * 7.5f + Vector3.up * 1.9f + boss.transform.forward * 1.6f,
                    () => boss.transform.position + boss.transform.forward * 1.6f + Vector3.up * 2.0f, c, 45f);
                for (float rest = 0f; rest < 3f && human.InAttack(); rest += 0.25f)
                {
                    yield return new WaitForSeconds(0.25f);
                }
                yield return new WaitForSeconds(0.5f);
            }
        }

        /// <summary>
        /// Drops him to 60% health and waits up to 10 s for his powers to report stage two. It then
        /// places the wolves, calls the coin hail, aims a charge and shoots all of it on a
        /// schedule.
        /// </summary>
        private static IEnumerator StageTwo(TestPilot.Check c)
        {
            AudulfrPowers powers = _boss != null ? _boss.GetComponent<AudulfrPowers>() : null;
            Player p = PilotKit.Me;
            if (!c.Expect(powers != null, "he has no powers"))
            {
                yield break;
            }
            Own(_boss);
            // His AI runs while the stage changes, and he is held still again 2.5 s later.
            Still(_boss, false);
            _boss.SetHealth(_boss.GetMaxHealth() * 0.6f);
            float by = 0f;
            while (by < 10f && powers.Phase() < 2)
            {
                yield return new WaitForSeconds(0.5f);
                by += 0.5f;
            }
            c.Put("phase", powers.Phase());
            c.Expect(powers.Phase() == 2, "he did not step into his second stage");
            yield return new WaitForSeconds(2.5f);
            Still(_boss, true);
            c.Put("wolves", powers.Kin().Count);

            // Auðúlfr up the road facing down it, the player down the road facing
            // back, and the wolves on either side of him a little ahead, each held
            // still while placed and let go together.
            _boss.transform.position = Ground(_spot - _road * 12f) + Vector3.up * 0.1f;
            Face(_boss, _road);
            p.transform.position = Ground(_spot + _road * 12f) + Vector3.up * 0.1f;
            Face(p, -_road);
            // Wolves alternate right and left, each one further out and nearer the player. With
            // him at -12 m, the first goes at -10.5 m and 2.6 m right, the second at -9.3 m and
            // 3.0 m left, and the third at -8.1 m and 3.4 m right.
            int q = 0;
            foreach (Character wolf in powers.Kin())
            {
                if (wolf == null)
                {
                    continue;
                }
                Own(wolf);
                Still(wolf, true);
                float out_ = (q % 2 == 0 ? 1f : -1f) * (2.6f + q * 0.4f);
                wolf.transform.position = Ground(_spot - _road * (10.5f - q * 1.2f) + _side * out_) + Vector3.up * 0.1f;
                Face(wolf, _road);
                q++;
            }
            // All of them are let go after 0.4 s, in one loop, so they start moving together.
            yield return new WaitForSeconds(0.4f);
            foreach (Character wolf in powers.Kin())
            {
                if (wolf != null)
                {
                    Still(wolf, false);
                }
            }
            int hail = powers.CallHail(2);
            c.Put("hail_coins", hail);
            yield return new WaitForSeconds(0.6f);

            // Aimed at the player: an aimed charge goes down the road he faces.
            bool aimed = powers.Aim(p.transform.position);
            c.Put("charge_aimed", aimed);
            c.Put("charge_down_the_road", powers.LastAlongRoad);

            // The stage is watched frame by frame and taken at fixed times after
            // the charge, from one fixed eye.
            Vector3 eye = _spot - _side * 8.5f - _road * 2f + Vector3.up * 2.4f;
            Character boss = _boss;
            // Marks are in seconds after the charge was aimed. since grows by one frame's time per
            // pass of the loop, so frames spent inside Snap are not counted and the real gaps run
            // longer. The loop gives up after 5 s of counted time.
            float[] at = new float[] { 0.3f, 0.75f, 1.2f, 1.7f };
            float since = 0f;
            int taken = 0;
            while (taken < at.Length && since < 5f)
            {
                if (since >= at[taken])
                {
                    yield return Snap("03" + (char)('a' + taken) + "_audulfr_stage_two", () => eye,
                        () => boss.transform.position + Vector3.up * 1.6f + _road * 2f, c, 50f);
                    taken++;
                }
                since += Time.deltaTime;
                yield return null;
            }
            by = 0f;
            // Waits up to 5 s for the charge to finish before the after shot and the charge count.
            while (by < 5f && powers.InCharge)
            {
                yield return new WaitForSeconds(0.25f);
                by += 0.25f;
            }
            c.Put("charges", powers.Charges);
            yield return Snap("03e_audulfr_stage_two_after",
                () => boss.transform.position + _side * 7f + _road * 5f + Vector3.up * 2.2f,
                () => boss.transform.position + Vector3.up * 1.6f, c);
        }

        // ---- Auðúlfr's own sword, and the wolves given back ------------------

        private static IEnumerator BossSword(TestPilot.Check c)
        {
            // Switches him to Úlfbrandr once the charge and any attack are over, and moves the
            // wolves behind him. It then measures the drawn blade against the player's, takes a
            // ready shot and three swing shots, and ends with Resize.
            Humanoid human = _boss as Humanoid;
            Player p = PilotKit.Me;
            AudulfrPowers powers = _boss != null ? _boss.GetComponent<AudulfrPowers>() : null;
            if (human == null || powers == null)
            {
                yield break;
            }

            // The charge has to be over before the blade is drawn.
            float by = 0f;
            while (by < 3f && powers.InCharge)
            {
                yield return new WaitForSeconds(0.25f);
                by += 0.25f;
            }
            Still(_boss, true);

            ItemDrop.ItemData blade = Carried(human, "MP_Audulfr_Ulfbrandr");
            c.Put("carries_ulfbrandr", blade != null);
            if (!c.Expect(blade != null, "he does not carry Úlfbrandr in his second stage"))
            {
                yield break;
            }
            by = 0f;
            // The sword is equipped only after waiting up to 3 s for any attack in progress to
            // end.
            while (by < 3f && human.InAttack())
            {
                yield return new WaitForSeconds(0.25f);
                by += 0.25f;
            }
            human.EquipItem(blade, false);
            yield return new WaitForSeconds(1.5f);

            // The wolves are set back behind him, held still, before anything
            // is measured.
            int r = 0;
            foreach (Character kin in powers.Kin())
            {
                if (kin == null)
                {
                    continue;
                }
                Still(kin, true);
                MonsterAI ai = kin.GetComponent<MonsterAI>();
                if (ai != null) ai.enabled = false;
                // Wolves go behind him and to his left: 9 m back and 3 m out for the first, then
                // 1.5 m further back and 1 m wider for each next one. He stands at -2 m.
                kin.transform.position = Ground(_spot - _road * (9f + r * 1.5f) - _side * (3f + r)) + Vector3.up * 0.1f;
                Face(kin, _road);
                r++;
            }
            c.Put("wolves_set_back", r);
            _boss.transform.position = Ground(_spot - _road * 2f) + Vector3.up * 0.05f;
            Face(_boss, _road);
            yield return new WaitForSeconds(0.5f);

            // If Drawn returns null, Measure reports nothing to measure and the size checks below
            // are skipped.
            Transform drawn = AudulfrLook.Drawn(_boss.gameObject);
            c.Put("drawn_found", drawn != null);
            c.Put("boss_scale", PilotKit.F(_boss.transform.localScale.x));
            c.Put("boss_ulfbrandr", Measure(drawn, out float span));
            c.Put("boss_ulfbrandr_length_m", span.ToString("0.00", CultureInfo.InvariantCulture));
            float scale = _boss.transform.localScale.x;
            // The same checks as for the spear, but against _playerBlade: world scale within 0.02
            // of his and length within 6%. A 1.80 m player blade on a boss at scale 1.3 expects
            // 2.34 m and passes from 2.20 to 2.48 m.
            if (drawn != null && _playerBlade > 0.5f)
            {
                c.Expect(Mathf.Abs(drawn.lossyScale.x - scale) < 0.02f,
                    "Úlfbrandr in his hand is drawn at " + M(drawn.lossyScale.x) + " while he stands at " + M(scale));
                c.Expect(Mathf.Abs(span - _playerBlade * scale) <= _playerBlade * scale * HeldSlack,
                    "Úlfbrandr is " + M(span) + " m in his hand, not " + M(_playerBlade * scale) +
                    " m for his size");
            }

            // How tall a figure Auðúlfr is, off his own skinned renderers.
            float figure = 0f;
            foreach (Renderer rend in _boss.GetComponentsInChildren<Renderer>(false))
            {
                if (rend is SkinnedMeshRenderer && rend.enabled)
                {
                    // The top of the highest enabled skinned renderer, measured above his feet.
                    figure = Mathf.Max(figure, rend.bounds.max.y - _boss.transform.position.y);
                }
            }
            c.Put("boss_height_m", figure.ToString("0.00", CultureInfo.InvariantCulture));

            Character boss = _boss;
            yield return Snap("04a_audulfr_ulfbrandr_ready", () => boss.transform.position + boss.transform.right * 6.5f +
                Vector3.up * 1.9f + boss.transform.forward * 0.6f,
                () => boss.transform.position + boss.transform.forward * 0.6f + Vector3.up * 2.0f, c, 40f);

            // Three swings at the player, each taken at a later point of the
            // swing, side on.
            float[] marks = new float[] { 0.30f, 0.45f, 0.62f };
            for (int round = 0; round < marks.Length; round++)
            {
                // Each round sets the player 2.6 m in front and tops up the player's stamina
                // before he swings. The shot follows 0.30, 0.45 or 0.62 s later, named 04b to 04d.
                Square(p, _boss, 2.6f);
                yield return new WaitForSeconds(0.3f);
                p.AddStamina(999f);
                bool hit = human.StartAttack(p, false);
                c.Put("swing_started_" + round, hit);
                yield return new WaitForSeconds(marks[round]);
                Vector3 right = boss.transform.right;
                Vector3 ahead = boss.transform.forward;
                yield return Snap("04" + (char)('b' + round) + "_audulfr_ulfbrandr_swing",
                    () => boss.transform.position + right * 7.5f + Vector3.up * 2.1f + ahead * 0.9f,
                    () => boss.transform.position + ahead * 0.9f + Vector3.up * 2.1f, c, 40f);
                // The first swing also measures the drawn blade mid-swing and records it beside
                // the still measurement.
                if (round == 0)
                {
                    c.Put("boss_ulfbrandr_mid_swing", Measure(AudulfrLook.Drawn(boss.gameObject), out float held));
                }
                by = 0f;
                while (by < 3.5f && human.InAttack())
                {
                    yield return new WaitForSeconds(0.25f);
                    by += 0.25f;
                }
                yield return new WaitForSeconds(0.6f);
            }

            yield return Resize(c);
        }

        // The drawn blade at a size is its own length times that size. The size
        // is set at 1 and 1.5 through the server config, measured at each, and
        // put back where it was.
        private static IEnumerator Resize(TestPilot.Check c)
        {
            object was = PilotKit.CfgGet(World, "Audulfr size");
            float[] sizes = new float[] { 1.0f, 1.5f };
            foreach (float size in sizes)
            {
                // ServerCfg is given a test for Audulfr.BodyScale reaching the size. After that,
                // his own transform gets up to 4 s to match within 0.001.
                yield return PilotKit.ServerCfg(World, "Audulfr size", size,
                    () => Mathf.Abs(Audulfr.BodyScale - size) < 0.001f, c);
                float waited = 0f;
                while (waited < 4f && _boss != null &&
                    Mathf.Abs(_boss.transform.localScale.x - size) > 0.001f)
                {
                    yield return new WaitForSeconds(0.25f);
                    waited += 0.25f;
                }
                yield return new WaitForSeconds(0.3f);
                // If the boss is gone, the remaining sizes are skipped.
                if (_boss == null)
                {
                    break;
                }
                Transform drawn = AudulfrLook.Drawn(_boss.gameObject);
                string span = Measure(drawn, out float length);
                // The size goes into the key with '_' for the point, so 1.5 gives keys starting
                // live_size_1_50_.
                string tag = M(size).Replace('.', '_');
                c.Put("live_size_" + tag + "_body", M(_boss.transform.localScale.x));
                c.Put("live_size_" + tag + "_ulfbrandr", span);
                c.Put("live_size_" + tag + "_ulfbrandr_length_m", M(length));
                if (c.Expect(drawn != null, "no drawn Úlfbrandr at size " + M(size)))
                {
                    c.Expect(Mathf.Abs(drawn.lossyScale.x - size) < 0.02f,
                        "at size " + M(size) + " Úlfbrandr is drawn at " + M(drawn.lossyScale.x));
                    if (_playerBlade > 0.5f)
                    {
                        c.Expect(Mathf.Abs(length - _playerBlade * size) <= _playerBlade * size * HeldSlack,
                            "at size " + M(size) + " Úlfbrandr is " + M(length) + " m, not " +
                            M(_playerBlade * size) + " m");
                    }
                }
            }
            // The old size is written back only when one was read at the start.
            if (was != null)
            {
                yield return PilotKit.ServerCfg(World, "Audulfr size", was, () => true, null);
            }
        }

        /// <summary>
        /// Clears Auðúlfr through Audulfr.Clear, recording each line it returns, and removes the
        /// stone. It then clears everything within 70 m and heals and re-dresses the player. _boss
        /// is nulled so no later step touches a removed character.
        /// </summary>
        private static IEnumerator ClearBoss(TestPilot.Check c)
        {
            foreach (string line in Audulfr.Clear())
            {
                c.Put("clear", line);
            }
            if (_stone != null)
            {
                PilotKit.Remove(_stone.gameObject);
                _stone = null;
            }
            _boss = null;
            yield return PilotLegend.ClearArea(70f);
            Player p = PilotKit.Me;
            PilotKit.Heal(p);
            Undress(p);
            yield return new WaitForSeconds(1f);
        }

        // ---- the rest of the brief -------------------------------------------

        private static IEnumerator Plans(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            Clock(Golden);

            // The plans follow what the player has already seen, so the seen
            // records are kept aside, cleared for the duration and put back in
            // Restore.
            p.m_customData.TryGetValue("MP_SeenPieces", out _seen);
            p.m_customData.TryGetValue("MP_SeenKinds", out _kinds);
            p.m_customData.Remove("MP_SeenPieces");
            p.m_customData.Remove("MP_SeenKinds");

            // Features are applied and hidden pieces reloaded after the seen records are removed.
            Features.Apply();
            HiddenPieces.Reload();
            yield return new WaitForSeconds(1f);
            c.Put("plans_on", HiddenPlans.On);
            // Stock is asked for the player directly and must offer at least one item; this is
            // checked before Haldor is spawned.
            List<Trader.TradeItem> current = HiddenPlans.Stock(p);
            c.Put("plans_offered", current.Count);
            c.Expect(current.Count > 0, "Haldor offers no building plans");

            PilotKit.Give("Coins", 2500, 1);
            // The player goes 6 m up the road and 8 m right, and Haldor is spawned 3.6 m further
            // up the road and 1.6 m right of the player.
            p.transform.position = Ground(_spot + _road * 6f + _side * 8f) + Vector3.up * 0.1f;
            Vector3 at = Ground(p.transform.position + _road * 3.6f + _side * 1.6f);
            GameObject go = PilotKit.Spawn("Haldor", at, 1);
            if (!c.Expect(go != null, "no Haldor"))
            {
                yield break;
            }
            // Kept in Placed while he stands, so Restore removes him if this step stops early.
            Placed.Add(go);
            yield return new WaitForSeconds(2f);
            // He is turned to face the player, and the player is turned to face him.
            Vector3 toward = p.transform.position - go.transform.position;
            toward.y = 0f;
            go.transform.rotation = Quaternion.LookRotation(toward.normalized);
            Face(p, -toward);
            yield return new WaitForSeconds(1f);

            // Opened and selected the way the game opens a trader's window.
            Trader haldor = go.GetComponentInChildren<Trader>();
            if (!c.Expect(haldor != null && StoreGui.instance != null, "no trader or store window"))
            {
                yield break;
            }
            List<Trader.TradeItem> stock = haldor.GetAvailableItems();
            // Plans are the stock entries whose buy key starts MP_Plans_. first and last are their
            // positions in the list, -1 when there are none.
            Predicate<Trader.TradeItem> findPlan = i => i != null && !string.IsNullOrEmpty(i.m_buyKey) &&
                i.m_buyKey.StartsWith("MP_Plans_", StringComparison.Ordinal);
            int first = stock.FindIndex(findPlan);
            int last = stock.FindLastIndex(findPlan);
            int renderers = go.GetComponentsInChildren<Renderer>(false).Count(r => r != null && r.enabled);
            c.Put("haldor_renderers", renderers);
            c.Put("haldor_at", go.transform.position.ToString("F1") + " ground " +
                Ground(go.transform.position).y.ToString("F1", CultureInfo.InvariantCulture));
            c.Put("store_items", stock.Count);
            c.Put("first_plan_index", first);

            StoreGui.instance.Show(haldor);
            yield return new WaitForSecondsRealtime(1f);
            // SelectItem is private, so it is called through Traverse with the plan's index. A
            // failure only adds a note, and the capture is still taken.
            if (first >= 0)
            {
                try
                {
                    Traverse.Create(StoreGui.instance)
                        .Method("SelectItem", new Type[] { typeof(int), typeof(bool) })
                        .GetValue(new object[] { first, true });
                }
                catch (Exception err)
                {
                    c.Note("could not select the plan: " + err.Message);
                }
            }
            yield return Capture("13a_haldor_building_plans", c);
            // A second capture is taken only when the plans span more than one index.
            if (last > first)
            {
                try
                {
                    Traverse.Create(StoreGui.instance)
                        .Method("SelectItem", new Type[] { typeof(int), typeof(bool) })
                        .GetValue(new object[] { last, true });
                }
                catch (Exception err)
                {
                    c.Note("could not select the last plan: " + err.Message);
                }
                yield return Capture("13b_haldor_building_plans", c);
            }
            StoreGui.instance.Hide();
            yield return new WaitForSeconds(0.5f);

            // Haldor is removed and taken off Placed, the bag is emptied and the outfit is put
            // back on.
            PilotKit.Remove(go);
            Placed.Remove(go);
            PilotKit.ClearBag();
            Undress(p);
        }

        /// <summary>
        /// Raises the Red One beside the road at dusk and waits for him to stand and for his ravens
        /// to show. It then frames three shots from his own height, removes him and sets the light
        /// back to golden hour.
        /// </summary>
        private static IEnumerator RedOneShot(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            Clock(Dusk);
            GameObject prefab = PilotKit.Prefab("MP_RedOne");
            if (!c.Expect(prefab != null && RedOne.On, "the Red One is not in this game"))
            {
                yield break;
            }

            // Raised beside the road with the player well ahead of him.
            yield return new WaitForSeconds(2f);
            // He rises 12 m left of the road and 6 m back, with the player 20 m ahead of him and 6
            // m to the right.
            Vector3 at = Ground(_spot - _side * 12f - _road * 6f) + Vector3.up * 0.2f;
            p.transform.position = Ground(at + _road * 20f + _side * 6f) + Vector3.up * 0.1f;
            BossOrigin.Raise(prefab, at, Quaternion.LookRotation(_road));
            Character boss = null;
            float by = 0f;
            while (by < 25f && boss == null)
            {
                yield return new WaitForSeconds(0.5f);
                boss = PilotLegend.FindNear("MP_RedOne", at, 60f);
                by += 0.5f;
            }
            if (!c.Expect(boss != null, "the Red One never stood up"))
            {
                yield break;
            }
            Own(boss);
            yield return new WaitForSeconds(3f);

            // His AI off and the body set back where the raise left it, turned a
            // little off the road, before the ravens are counted.
            BaseAI walk = boss.GetComponent<BaseAI>();
            if (walk != null)
            {
                walk.enabled = false;
            }
            Still(boss, true);
            boss.transform.position = at;
            // 25 degrees off the road heading.
            Vector3 facing = Quaternion.Euler(0f, -25f, 0f) * _road;
            Face(boss, facing);

            // The ravens are children of his model under RedOneRaven.
            int ravens = 0;
            by = 0f;
            // Counted every half second for up to 20 s, until any enabled renderer sits under a
            // RedOneRaven node.
            while (by < 20f && ravens == 0)
            {
                yield return new WaitForSeconds(0.5f);
                ravens = boss.GetComponentsInChildren<Renderer>(false)
                    .Count(r => r != null && r.enabled && Up(r.transform, "RedOneRaven"));
                by += 0.5f;
            }
            c.Put("raven_renderers", ravens);
            c.Expect(ravens > 0, "no ravens circle the Red One");
            Bounds body = new Bounds();
            bool any = false;
            // His height comes from the enabled skinned renderers outside the raven nodes; with
            // none, 4 m is assumed.
            foreach (Renderer r in boss.GetComponentsInChildren<Renderer>(false))
            {
                if (r == null || !(r is SkinnedMeshRenderer) || !r.enabled || Up(r.transform, "RedOneRaven"))
                {
                    continue;
                }
                if (!any)
                {
                    body = r.bounds;
                    any = true;
                }
                else
                {
                    body.Encapsulate(r.bounds);
                }
            }
            float tall = any ? body.max.y - boss.transform.position.y : 4f;
            c.Put("red_one_height_m", tall.ToString("0.00", CultureInfo.InvariantCulture));

            // Three eyes, each framed off his own height and his own feet.
            Vector3 feet = boss.transform.position;
            Vector3 fwd = boss.transform.forward;
            Vector3 right = boss.transform.right;
            // Each eye is a multiple of his height. For a 5 m figure, the first stands 11.5 m
            // ahead, 4.5 m right and 1.75 m up, and looks at a point 3.6 m up.
            yield return Snap("08a_red_one_ravens", () => feet + fwd * (tall * 2.3f) + right * (tall * 0.9f) +
                Vector3.up * (tall * 0.35f), () => feet + Vector3.up * (tall * 0.72f), c, 50f);
            yield return new WaitForSeconds(1.3f);
            yield return Snap("08b_red_one_ravens_low", () => feet + fwd * (tall * 1.7f) - right * (tall * 0.6f) +
                Vector3.up * 0.6f, () => feet + Vector3.up * (tall * 0.85f), c, 50f);
            yield return new WaitForSeconds(1.3f);
            yield return Snap("08c_red_one_ravens_wide", () => feet + fwd * (tall * 3.2f) + right * (tall * 1.6f) +
                Vector3.up * (tall * 0.6f), () => feet + Vector3.up * (tall * 0.75f), c);

            // He is removed directly, then the area is cleared and the light set back to golden
            // hour.
            PilotKit.Remove(boss.gameObject);
            yield return PilotLegend.ClearArea(70f);
            Clock(Golden);
            yield return new WaitForSeconds(1f);
        }

        /// <summary>
        /// True when the part itself or any of its parents is named name or a clone of it.
        /// </summary>
        private static bool Up(Transform part, string name)
        {
            for (Transform walk = part; walk != null; walk = walk.parent)
            {
                if (walk.name == name || walk.name.StartsWith(name + "(", StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        // Waits until a condition holds or the time runs out, in real time.
        private static IEnumerator Until(Func<bool> done, float most)
        {
            // Uses real time, so a changed time scale does not stretch the wait. The condition is
            // tested first, so a condition that already holds returns at once.
            float end = Time.realtimeSinceStartup + most;
            while (!done() && Time.realtimeSinceStartup < end)
            {
                yield return null;
            }
        }

        /// <summary>
        /// Makes sure the great tree map is on and that the player has a homeland and enough
        /// points. It spends points on a path to a nearby node, then opens the map and captures it
        /// at two Jump values and once after Home.
        /// </summary>
        private static IEnumerator TreeMap(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // AskSoon is followed by a wait of up to 20 s for the tree to be active with a map
            // definition.
            GreatTree.AskSoon();
            yield return Until(() => GreatTree.Active && GreatTree.Def != null && GreatTree.Def.IsMap, 20f);

            c.Put("active", GreatTree.Active);
            c.Put("is_map", GreatTree.Def != null && GreatTree.Def.IsMap);
            if (!c.Expect(GreatTree.Active && GreatTree.Def != null && GreatTree.Def.IsMap, "the great tree map is not on"))
            {
                yield break;
            }

            // A homeland is chosen when none is, and free points are added when
            // fewer than twelve are available.
            if (!GreatTree.StartPicked)
            {
                // drengr is asked for as the homeland when none is picked, with up to 8 s for the
                // pick to arrive.
                GreatTree.SendStart("drengr");
                yield return Until(() => GreatTree.StartPicked, 8f);
            }
            c.Put("start", GreatTree.StartId);
            // Points are added only when not Remote, 20 at a time, after which the count is asked
            // for again.
            if (!PilotKit.Remote && GreatTree.Available < 12)
            {
                CysaRa.Api.TreeApi.AddFreePoints(p.GetPlayerID(), 20, "promo");
                GreatTree.AskSoon();
                yield return Until(() => GreatTree.Available >= 12, 8f);
            }
            c.Put("available", GreatTree.Available);

            // A node four to six steps out that the points can pay for, to take
            // a path to, and a node nine to twelve steps out to select.
            TreeDef def = GreatTree.Def;
            string fit = "";
            string shown = "";
            foreach (TreeNodeDef node in def.Nodes)
            {
                // Start nodes and nodes that need bosses are passed over, and PathFromHeld gives
                // the path from what is held and its cost in sp. A path of 5 nodes costing 4 with
                // 12 available qualifies as fit; a path of 10 nodes not of kind small qualifies as
                // shown. The first match of each is kept, and the loop ends once both are found.
                if (node == null || node.Kind == "start" || node.Bosses > 0)
                {
                    continue;
                }
                int sp;
                List<string> path = GreatTree.PathFromHeld(node.Id, out sp);
                if (fit.Length == 0 && path.Count >= 4 && path.Count <= 6 && sp <= GreatTree.Available)
                {
                    fit = node.Id;
                }
                if (shown.Length == 0 && path.Count >= 9 && path.Count <= 12 && node.Kind != "small")
                {
                    shown = node.Id;
                }
                if (fit.Length > 0 && shown.Length > 0)
                {
                    break;
                }
            }
            c.Put("path_to", fit);
            c.Put("shown", shown);
            if (fit.Length > 0)
            {
                // The path counts as taken when Spent goes up, which is waited for up to 8 s.
                int spentBefore = GreatTree.Spent;
                GreatTree.SendPath(fit);
                yield return Until(() => GreatTree.Spent > spentBefore, 8f);
                yield return new WaitForSeconds(0.5f);
            }

            GreatTreePanel.Open();
            yield return new WaitForSecondsRealtime(1.5f);
            if (!c.Expect(GreatTreeMap.IsOpen, "the map window did not open"))
            {
                yield break;
            }

            // The far node is selected before the captures; with none found, nothing is selected.
            if (shown.Length > 0)
            {
                GreatTreeMap.Select(shown);
            }
            GreatTreeMap.Jump(GreatTree.StartId, 0.55f);
            yield return Capture("10a_great_tree_map_home", c);
            GreatTreeMap.Jump(GreatTree.StartId, 0.85f);
            yield return Capture("10b_great_tree_map_close", c);
            GreatTreeMap.Home(true);
            yield return Capture("10c_great_tree_map_wide", c);
            GreatTreePanel.Close();
            yield return new WaitForSecondsRealtime(0.5f);
        }

        /// <summary>
        /// Finds the nearest troll cave and goes inside with a torch. It picks a walled spot with a
        /// roof, turns the player down the cave, and shoots the same frame with cave dust at 1 and
        /// at 0, then sets the dust back.
        /// </summary>
        private static IEnumerator Cave(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            _dust = PilotKit.CfgGet(Life, "Cave dust and haze");

            // The nearest troll cave by its location name.
            Vector3 origin = p.transform.position;
            Vector3 cave = Vector3.zero;
            float best = float.MaxValue;
            // Nearest by horizontal distance among location instances whose name starts with
            // TrollCave in any case. If best is still float.MaxValue, none was found and the step
            // is skipped.
            foreach (ZoneSystem.LocationInstance loc in ZoneSystem.instance.m_locationInstances.Values)
            {
                string name = AdminTools.LocationNameOf(loc) ?? "";
                float d = Utils.DistanceXZ(loc.m_position, origin);
                if (name.StartsWith("TrollCave", StringComparison.OrdinalIgnoreCase) && d < best)
                {
                    best = d;
                    cave = loc.m_position;
                }
            }
            if (best == float.MaxValue)
            {
                c.Skip("this world has no troll cave");
                yield break;
            }
            c.Put("cave", cave.ToString("F0"));
            // The setting is raised to 1 and CaveDust.Now called before the teleport; the same
            // pair follows each later change of the setting.
            PilotKit.Cfg(Life, "Cave dust and haze", 1f);
            CaveDust.Now();

            yield return PilotDev5.TeleportNear(cave, c, 0f);
            yield return new WaitForSeconds(6f);
            // Six seconds after the teleport, up to 30 s more are given for the player to be
            // inside a cave.
            yield return Until(() => CaveDust.InCave(p.transform.position), 30f);
            if (!c.Expect(CaveDust.InCave(p.transform.position), "teleported but not inside a cave"))
            {
                yield break;
            }

            // A clear floor inside the cave with a roof above it and the most
            // walls around it, looked for on a grid around where the player
            // arrived; the player goes there with a torch.
            PilotDev5.ClearAround(p.transform.position, 40f, p);
            ItemDrop.ItemData torch = PilotKit.Give("Torch", 1, 1);
            if (torch != null)
            {
                p.EquipItem(torch, true);
            }
            // Rays hit only the Default, static_solid, terrain and piece layers, and they ignore
            // triggers.
            int solid = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
            Vector3 mouth = p.transform.position;
            Vector3 at = mouth;
            int walled = -1;
            const float step = 3f;
            // A 25 by 25 grid, 3 m apart over 36 m each way. Each point takes the solid surface
            // within 8 m below a height 1.5 m over the arrival point, else the ground height. It
            // must be in the cave, with a roof within 14 m over a head 1.5 m up and nothing within
            // 0.6 m of that head. The point whose head hits walls within 22 m in most of 8
            // directions wins, the first on a tie. With none, the arrival point stays and walled
            // is -1.
            for (float dx = -36f; dx <= 36f; dx += step)
            {
                for (float dz = -36f; dz <= 36f; dz += step)
                {
                    Vector3 s = Ground(new Vector3(mouth.x + dx, mouth.y, mouth.z + dz));
                    if (Physics.Raycast(new Vector3(s.x, mouth.y + 1.5f, s.z), Vector3.down,
                            out RaycastHit below, 8f, solid, QueryTriggerInteraction.Ignore))
                    {
                        s.y = below.point.y;
                    }
                    Vector3 head = s + Vector3.up * 1.5f;
                    if (!CaveDust.InCave(s) ||
                        !Physics.Raycast(head, Vector3.up, 14f, solid, QueryTriggerInteraction.Ignore) ||
                        Physics.CheckSphere(head, 0.6f, solid, QueryTriggerInteraction.Ignore))
                    {
                        continue;
                    }
                    int sides = 0;
                    for (int k = 0; k < 8; k++)
                    {
                        if (Physics.Raycast(head, Quaternion.Euler(0f, k * 45f, 0f) * Vector3.forward,
                            22f, solid, QueryTriggerInteraction.Ignore))
                        {
                            sides++;
                        }
                    }
                    if (sides > walled)
                    {
                        walled = sides;
                        at = s;
                    }
                }
            }
            c.Put("inside_spot", at.ToString("F1") + ", walled on " + walled + " of 8 sides");
            p.transform.position = at + Vector3.up * 0.1f;
            yield return new WaitForSeconds(1.5f);
            Vector3 head2 = p.transform.position + Vector3.up * 1.5f;

            // The way the cave runs: the longest ray around the head that ends in
            // rock and has a roof over it, then, where there are haze systems
            // nearby, the heading to their average position.
            Vector3 way = p.transform.forward;
            // Of 24 directions 15 degrees apart, the way is the longest ray that hits rock within
            // 30 m and has a roof over the point 60% along it, at most 10 m out. With none, the
            // player's forward stays and open stays 0.
            float open = 0f;
            for (int turn = 0; turn < 24; turn++)
            {
                Vector3 ray = Quaternion.Euler(0f, turn * 15f, 0f) * Vector3.forward;
                float reach = Physics.Raycast(head2, ray, out RaycastHit wall, 30f, solid, QueryTriggerInteraction.Ignore)
                    ? wall.distance : 30f;
                Vector3 under = head2 + ray * Mathf.Min(reach * 0.6f, 10f);
                if (reach < 30f && reach > open &&
                    Physics.Raycast(under, Vector3.up, 15f, solid, QueryTriggerInteraction.Ignore))
                {
                    open = reach;
                    way = ray;
                }
            }
            Vector3 hazeSum = Vector3.zero;
            int hazes = 0;
            // Haze systems between 2 and 80 m from the head, compared as squared distances, are
            // averaged. When that average is more than 1 m away across the ground, the way turns
            // toward it and open is measured again, with a floor of 3 m.
            foreach (ParticleSystem s in UnityEngine.Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None))
            {
                if (s == null || !CaveDust.IsHaze(s))
                {
                    continue;
                }
                float far = (s.transform.position - head2).sqrMagnitude;
                if (far < 6400f && far > 4f)
                {
                    hazeSum += s.transform.position;
                    hazes++;
                }
            }
            c.Put("haze_systems", hazes);
            if (hazes > 0)
            {
                Vector3 toward = hazeSum / hazes - head2;
                toward.y = 0f;
                if (toward.sqrMagnitude > 1f)
                {
                    way = toward.normalized;
                    open = Mathf.Max(3f, Physics.Raycast(head2, way, out RaycastHit hit, 30f, solid,
                        QueryTriggerInteraction.Ignore) ? hit.distance : 30f);
                }
            }
            // Room behind the head is the distance to a wall behind, less 0.4 m and no less than
            // 0.6 m. It is 3 m when nothing is hit within 6 m.
            float backRoom = Physics.Raycast(head2, -way, out RaycastHit back, 6f, solid, QueryTriggerInteraction.Ignore)
                ? Mathf.Max(0.6f, back.distance - 0.4f) : 3f;
            c.Put("open_m", PilotKit.F(open));
            c.Put("back_room_m", PilotKit.F(backRoom));
            Face(p, way);
            yield return new WaitForSeconds(4f);

            // The eye sits up to 2.6 m behind the head but no farther than backRoom, 0.25 m higher
            // and 0.45 m to the right. It looks at a point 0.4 m below the head and 60% of open
            // ahead, kept between 3 and 8 m. Example: open 20 m looks 8 m ahead, and open 4 m
            // looks 3 m ahead.
            Func<Vector3> eyeBack = () => head2 - way * Mathf.Min(2.6f, backRoom) + Vector3.up * 0.25f +
                Vector3.Cross(Vector3.up, way) * 0.45f;
            Func<Vector3> lookFar = () => head2 + way * Mathf.Min(8f, Mathf.Max(3f, open * 0.6f)) - Vector3.up * 0.4f;

            // Both shots use the same eye and target so only the dust differs. CaveDust.Count is
            // recorded as thinned 3 s after the setting goes to 0.
            yield return Snap("12a_cave_dust_at_1", eyeBack, lookFar, c);
            PilotKit.Cfg(Life, "Cave dust and haze", 0f);
            CaveDust.Now();
            yield return new WaitForSeconds(3f);
            c.Put("thinned", CaveDust.Count);
            yield return Snap("12b_cave_dust_at_0", eyeBack, lookFar, c);
            // Set back to the value read at the start, or to 1 when none was read.
            PilotKit.Cfg(Life, "Cave dust and haze", _dust ?? 1f);
            CaveDust.Now();
            yield return new WaitForSeconds(1f);
            if (torch != null)
            {
                p.UnequipItem(torch, true);
            }
            PilotKit.ClearBag();
        }

        /// <summary>
        /// Undoes the pass whether or not the earlier steps finished. Each piece is put back only
        /// when a saved value shows something was changed.
        /// </summary>
        private static IEnumerator Restore(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            foreach (GameObject placed in Placed)
            {
                PilotKit.Remove(placed);
            }
            Placed.Clear();
            if (StoreGui.instance != null && StoreGui.IsVisible())
            {
                StoreGui.instance.Hide();
            }
            GreatTreePanel.Close();
            AdminPanel.Close();
            if (p != null)
            {
                // Input is handed back and everything taken off before the player's own hair and
                // beard and the seen records return and god mode goes off.
                Hand(p, true);
                p.UnequipAllItems();
                PilotKit.ClearBag();
                if (_hair != null)
                {
                    p.SetHair(_hair);
                    p.SetBeard(_beard);
                    _hair = null;
                    _beard = null;
                }
                if (_seen != null)
                {
                    p.m_customData["MP_SeenPieces"] = _seen;
                }
                if (_kinds != null)
                {
                    p.m_customData["MP_SeenKinds"] = _kinds;
                }
                p.SetGodMode(false);
            }
            _seen = null;
            _kinds = null;
            if (_dust != null)
            {
                PilotKit.Cfg(Life, "Cave dust and haze", _dust);
                CaveDust.Now();
            }
            // Only switches whose old value was read as non-null are written back. Features and
            // hidden pieces are then reloaded with the restored set.
            foreach (KeyValuePair<string, object> was in Before)
            {
                string[] parts = was.Key.Split('|');
                if (was.Value != null)
                {
                    PilotKit.Cfg(parts[0], parts[1], was.Value);
                }
            }
            Before.Clear();
            Features.Apply();
            HiddenPieces.Reload();
            if (ZoneSystem.instance != null)
            {
                // Only the keys in KeysSet are removed, which are the ones Setup turned on.
                foreach (string key in KeysSet)
                {
                    ZoneSystem.instance.RemoveGlobalKey(key);
                }
            }
            c.Put("keys_removed", string.Join(",", KeysSet.ToArray()));
            KeysSet.Clear();
            PilotWeaponShot.Sharp(false);
            // Hands time of day and weather back to the game.
            if (EnvMan.instance != null)
            {
                EnvMan.instance.m_debugTimeOfDay = false;
                EnvMan.instance.SetForceEnvironment("");
            }
            // The screen returns to the size it had before Setup, in windowed mode.
            if (_wide > 0 && _high > 0)
            {
                Screen.SetResolution(_wide, _high, FullScreenMode.Windowed);
            }
            yield return new WaitForSecondsRealtime(1f);
        }
    }
}
