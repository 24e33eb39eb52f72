/*
 * Registers five dev test suites with TestPilot and holds the helpers they share. Each suite is a
 * coroutine that runs named checks through t.Run. Each check records values with Put, asserts with
 * Expect or Fail, and takes screenshots through PilotDev5.Shot. Most checks start with Open, which
 * moves the player to a flat, cleared meadow spot. Shots follow a fixed order: Free takes the
 * camera from the game, Aim places it, the shot is taken, and Back returns the camera and shows
 * the HUD again. The state the checks share is the game camera's enabled flag, the HUD's active
 * flag and the player's equipped ring and colour, so each check sets these up again itself.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;
using CysaRa;

namespace CysaRa.Content
{
    // Dev-only test suites: the rings' looks, the hearth fill, the powers in flight, a census of what glows
    // near the player, and a scan of the effects the rings play for network objects.
    internal static class PilotRingLooks
    {
        /// <summary>
        /// Suite key for the ring-looks suite. It is also the group name passed to every t.Run
        /// inside Looks.
        /// </summary>
        private const string S = "ringlooks";

        // Solid things only: terrain and houses and rocks in view are what a camera needs to pull past.
        private static readonly int Solid = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece",
            "terrain", "vehicle", "piece_nonsolid");

        /// <summary>
        /// Must run before TestPilot can start any of these suites, because the suites are found
        /// only through this table. Assigning by key means that registering again replaces the
        /// entries rather than duplicating them.
        /// </summary>
        internal static void Register()
        {
            // The five keys are the names a suite is started by: "ringlooks" (the value of S),
            // "hearthfx", "powerlooks", "nearby" and "fxscan".
            TestPilot.Suites[S] = Looks;
            TestPilot.Suites["hearthfx"] = HearthFx;
            TestPilot.Suites["powerlooks"] = PowerLooks;
            TestPilot.Suites["nearby"] = Nearby;
            TestPilot.Suites["fxscan"] = FxScan;
        }

        // Every game effect and sound the rings play, scanned for network objects.
        private static readonly string[] FxNames =
        {
            "fx_BonemawSerpent_Spit_Hit", "fx_DvergerMage_Mistile_die", "fx_DvergerMage_Nova_ring",
            "fx_DvergerMage_Support_hit", "fx_DvergerMage_Support_start", "fx_Fader_Fissure_Prespawn", "fx_Fader_Roar",
            "fx_FallenValkyrie_projectile_explosion", "fx_JotunWitch_MagicBlast_Charge", "fx_Lightning_red",
            "fx_StaffShield_Hit", "fx_WaterImpact_Big", "fx_bloodweapon_hit", "fx_chainlightning_hit",
            "fx_chainlightning_spread", "fx_crystal_destruction", "fx_eikthyr_stomp", "fx_ember_rain",
            "fx_fader_clawattack", "fx_fader_firebreath", "fx_fader_meteor_hit", "fx_fader_meteorsmash",
            "fx_fallenfalkyrie_spin", "fx_fenring_icenova", "fx_fireball_staff_explosion", "fx_fireskeleton_nova",
            "fx_frostcloud", "fx_frozenking_chain_rush", "fx_frozenking_chain_sparks", "fx_gdking_rootspawn",
            "fx_goblinking_groundpunch", "fx_jotunbane_swing", "fx_land_water", "fx_lavabomb_explosion",
            "fx_lightningstaff_charge", "fx_lightningstaffprojectile_hit", "fx_raven_despawn", "fx_redlightning_burst",
            "fx_summon_skeleton_spawn", "fx_summon_spirit_spawn", "fx_summon_start", "fx_troll_love",
            "fx_unbjorn_death", "fx_unbjorn_hit", "fx_vines_hit",
            "sfx_Frost_Start", "sfx_Potion_health_large", "sfx_StaffLightning_charge", "sfx_StaffLightning_fire",
            "sfx_arbalest_fire", "sfx_battleaxe_swing_wosh", "sfx_bear_claw_attack", "sfx_bear_death",
            "sfx_bear_idle", "sfx_blobtar_attack_spit", "sfx_boar_alerted", "sfx_boar_attack", "sfx_bonemaw_serpent_bite",
            "sfx_bonemaw_serpent_spit", "sfx_bones_pick", "sfx_coins_pile_destroyed", "sfx_coins_pile_placed",
            "sfx_coins_placed", "sfx_dragon_flap", "sfx_dragon_idle", "sfx_dragon_melee_hit", "sfx_dragon_scream",
            "sfx_dverger_ball_start", "sfx_dverger_heal_finish", "sfx_dverger_heal_start", "sfx_fader_bell",
            "sfx_fader_firebreath_out", "sfx_fader_firewall_fireburst", "sfx_fader_meteor_start", "sfx_fader_taunt",
            "sfx_fallenvalkyrie_alert", "sfx_fallenvalkyrie_attack_spit_projectile", "sfx_fallenvalkyrie_screech",
            "sfx_fallenvalkyrie_wingflap", "sfx_fenring_howl", "sfx_footstep_water",
            "sfx_frozenking_chainflurry_chain", "sfx_frozenking_charge_whoosh", "sfx_frozenking_doubleslam_explosion",
            "sfx_frozenking_frozentwirl_wind", "sfx_frozenking_spikerain_explosion", "sfx_ghost_alert",
            "sfx_ghost_attack", "sfx_ghost_hurt", "sfx_ghost_idle", "sfx_ghosts_death", "sfx_greydwarf_shaman_heal",
            "sfx_hatchling_alerted", "sfx_imp_fireball_explode", "sfx_imp_fireball_launch",
            "sfx_jotunwitch_attackbuildup", "sfx_land_water", "sfx_love", "sfx_lox_breath", "sfx_metal_shield_blocked",
            "sfx_moose_attack_melee_whoosh", "sfx_prespawn_fader", "sfx_raven_flap", "sfx_raven_teleport",
            "sfx_seeker_brute_groundslam_impact", "sfx_serpent_alerted", "sfx_serpent_attack", "sfx_serpent_attack_hit",
            "sfx_serpent_attack_trigger", "sfx_serpent_taunt", "sfx_shieldgenerator_startup", "sfx_ship_waterimpact",
            "sfx_skeleton_rise", "sfx_skull_summon_skeleton", "sfx_staff_elder_grow", "sfx_staff_elder_root_hit",
            "sfx_staff_lightning_charge", "sfx_stafffrostorbs_shield_bounce", "sfx_stafffrostorbs_shield_spawn",
            "sfx_stafforbofahri_cast", "sfx_stafforbofahri_explosion", "sfx_staffspiritcaller_cast",
            "sfx_staffthunderblood_thunder", "sfx_stonegolem_attack_hit", "sfx_trollfire_attack_slam_impact",
            "sfx_trollfire_roar", "sfx_valkyrie_flapwing", "sfx_weapons_blood_impact", "sfx_weapons_lightning_chain",
            "sfx_weapons_lightning_impact", "sfx_weapons_nature_root", "sfx_wolf_attack", "sfx_wolf_haul",
            "vfx_BloodDeath", "vfx_BloodHit", "vfx_BombBlob_explode_poison", "vfx_FireAddFuel", "vfx_FlameBall_launch",
            "vfx_Frost", "vfx_HealthUpgrade", "vfx_HitSparks", "vfx_MeadSplash", "vfx_Potion_health_medium",
            "vfx_StaffShield", "vfx_WaterImpact_Karve", "vfx_WaterImpact_VikingShip", "vfx_bar_gold_stack_destroyed",
            "vfx_boar_birth", "vfx_boar_hit", "vfx_bonemawserpent_death", "vfx_bush_leaf_puff", "vfx_coin_pile_destroyed",
            "vfx_coin_stack_destroyed", "vfx_firetree_regrow", "vfx_ghost_death", "vfx_ghost_hit", "vfx_ghost_spawn",
            "vfx_lox_love", "vfx_lox_soothed", "vfx_prespawn_fader", "vfx_raven_feathers", "vfx_serpent_attack_trigger",
            "vfx_serpent_watersurface", "vfx_skullpile_destroyed", "vfx_troll_groundslam", "vfx_watersplash_bathtub",
            "vfx_watersplash_longship",
        };

        // ============================================================ camera ============================

        // Takes the game camera off the player so a shot can place it freely.
        internal static Camera Free()
        {
            // Disabling the GameCamera component stops the game from steering the camera, so
            // positions set through Aim stay put until Back turns it on again.
            if (GameCamera.instance != null) GameCamera.instance.enabled = false;
            // Falls back to Camera.main when there is no GameCamera, so callers always get the
            // active camera and never have to branch.
            return GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : Camera.main;
        }

        // Hands the camera back to the game and shows the HUD again.
        internal static void Back()
        {
            // Re-enabling hands control back, and the game camera snaps back to following the
            // player.
            if (GameCamera.instance != null) GameCamera.instance.enabled = true;
            // Back always shows the HUD, even for callers that hid it with Hud(false). The
            // global:: prefix is needed because the method Hud below hides the game's Hud class
            // inside this type.
            if (global::Hud.instance != null) global::Hud.instance.gameObject.SetActive(true);
        }

        /// <summary>
        /// Shows or hides the game HUD so it stays out of screenshots. It does nothing when there
        /// is no HUD instance.
        /// </summary>
        internal static void Hud(bool on)
        {
            if (global::Hud.instance != null) global::Hud.instance.gameObject.SetActive(on);
        }

        /// <summary>
        /// Places the camera at from and turns it toward focus. It only has a lasting effect after
        /// Free, because otherwise the game camera moves it again on its next update.
        /// </summary>
        internal static void Aim(Camera cam, Vector3 focus, Vector3 from)
        {
            cam.transform.position = from;
            cam.transform.LookAt(focus);
        }

        /// <summary>
        /// Returns the finger transform the worn ring hangs on. It reads the private _finger field
        /// of the player's LanternBody by reflection and returns null when the player has no
        /// LanternBody.
        /// </summary>
        private static Transform Finger(Player p)
        {
            var body = p.GetComponent<LanternBody>();
            // Harmony's Traverse reads a private field by name. If the field is renamed, GetValue
            // yields null rather than throwing, so FingerShot then fails its "no ring on the
            // finger" check.
            return body != null ? Traverse.Create(body).Field("_finger").GetValue<Transform>() : null;
        }

        // ============================================================ the rings ============================

        // Every ring colour on the finger, the rune hearth, the constructs, a violet summon, the light cap and
        // the local effects.
        private static IEnumerator Looks(TestPilot t)
        {
            // Turns on the ring content and sets daytime before any check, so lighting and colour
            // readings do not depend on the time of day.
            PilotRings.On();
            PilotDev5.Day();
            // Every later check expects the player to stand on open, flat ground. Open gets up to
            // 90 seconds because it may teleport up to six times.
            yield return t.Run(S, "go to open ground", c => Open(c), 90f);

            // Checks that the bundle and every model exist and that no material has a missing or
            // error shader. It takes no screenshots.
            yield return t.Run(S, "bundle models present", c =>
            {
                // The bundle's presence is both recorded and asserted, so the report shows it even
                // when the check passes.
                c.Put("bundle", Bundles.Present("cysara_lanternrings.bundle"));
                c.Expect(Bundles.Present("cysara_lanternrings.bundle"), "lantern rings bundle missing");
                // The list holds the hearth, six construct models and LanternLooks.RingModelOf(6),
                // the ring model for colour index 6.
                foreach (var name in new[] { "MP_RuneHearth", "MP_LanternConstruct_ShieldWall",
                    "MP_LanternConstruct_Fist", "MP_LanternConstruct_Bridge",
                    "MP_LanternConstruct_Spike", "MP_LanternConstruct_Orb", "MP_LanternConstruct_Dome",
                    LanternLooks.RingModelOf(6) })
                {
                    var go = LanternLooks.Model(name);
                    c.Put(name, go != null);
                    c.Expect(go != null, "no model " + name);
                    if (go != null)
                    {
                        // Passing true includes inactive children, so a material that is broken
                        // only on a hidden part is still caught.
                        foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                        {
                            foreach (var m in r.sharedMaterials)
                            {
                                // Checks for a null material, a null shader, any shader whose name
                                // contains "Error", and the exact internal error shader name. Each
                                // broken material fails the check separately, so one renderer can
                                // add several failures.
                                if (m == null || m.shader == null || m.shader.name.Contains("Error")
                                    || m.shader.name == "Hidden/InternalErrorShader")
                                {
                                    c.Fail(name + " has a missing or broken material on " + r.name);
                                }
                            }
                        }
                    }
                }
            });

            // Seven colour indices, 0 to 6, each getting its own finger check with a 30-second
            // limit.
            for (int colour = 0; colour < 7; colour++)
            {
                // A C# for loop shares a single loop variable across all iterations. Copying it
                // into col gives each lambda its own colour no matter when t.Run invokes it.
                int col = colour;
                yield return t.Run(S, "ring on the finger " + LanternRing.Names[col], c => FingerShot(c, col), 30f);
            }
            // The remaining checks run in this order on the same spot, each with its own time
            // limit.
            yield return t.Run(S, "rune hearth beside the player", c => HearthScale(c), 30f);
            yield return t.Run(S, "constructs", c => Constructs(c), 120f);
            yield return t.Run(S, "violet summons glow violet with no alert mark", c => Summons(c), 60f);
            yield return t.Run(S, "ring lights stay under the cap", c => LampCap(c), 30f);
            yield return t.Run(S, "ring effects stay on this screen", c => LocalFx(c), 30f);
        }

        // A dry, flat meadow spot around the start temple, cleared of trees, rocks, creatures and drops: the
        // flattest candidates are tried until one has nothing solid around the player.
        internal static IEnumerator Open(TestPilot.Check c)
        {
            // If no StartTemple location instance exists, centre stays at the world origin and the
            // search rings are laid around it.
            var centre = Vector3.zero;
            // When several StartTemple instances exist, the last one found wins.
            foreach (var x in ZoneSystem.instance.m_locationInstances.Values)
            {
                if (x.m_location != null && x.m_location.m_prefabName == "StartTemple") centre = x.m_position;
            }
            var spots = new List<KeyValuePair<float, Vector3>>();
            // There are 8 rings of 24 points each, 192 candidates in all. The rings are 25 m
            // apart, with radii from 25 m to 200 m, and the points are 15 degrees apart. For
            // example, with the centre at (100, 0, 200), ring 2 at i = 6 gives an angle of 90
            // degrees and the point (100, 0, 250).
            for (int ring = 1; ring <= 8; ring++)
            {
                for (int i = 0; i < 24; i++)
                {
                    float a = i * 15f * Mathf.Deg2Rad;
                    var p = centre + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * (25f * ring);
                    // Only points whose biome is Meadows are kept. The biome and height come from
                    // the world generator, not from loaded terrain, so points in unloaded zones
                    // can be scored too.
                    if (WorldGenerator.instance.GetBiome(p.x, p.z, 0.02f, false) != Heightmap.Biome.Meadows) continue;
                    float h = WorldGenerator.instance.GetHeight(p.x, p.z);
                    // Keeps points at least 1.5 m above water level, so the player does not land
                    // in or next to water.
                    if (h < ZoneSystem.instance.m_waterLevel + 1.5f) continue;
                    // Spread is the largest height difference from the point to 16 samples around
                    // it. The samples are 22.5 degrees apart and alternate between 4 m and 9 m
                    // out. A point at 30 m with a sample at 31.2 m has a spread of 1.2, and a
                    // lower spread means flatter ground.
                    float spread = 0f;
                    for (int k = 0; k < 16; k++)
                    {
                        float dir = k * 22.5f * Mathf.Deg2Rad;
                        float reach = k % 2 == 0 ? 4f : 9f;
                        float there = WorldGenerator.instance.GetHeight(p.x + Mathf.Cos(dir) * reach,
                            p.z + Mathf.Sin(dir) * reach);
                        spread = Mathf.Max(spread, Mathf.Abs(there - h));
                    }
                    spots.Add(new KeyValuePair<float, Vector3>(spread, p));
                }
            }
            // Sorting ascending by spread puts the flattest candidates first.
            spots.Sort((x, y) => x.Key.CompareTo(y.Key));
            var me = PilotKit.Me;
            int tried = 0;
            // Tries at most the six flattest spots. If none is free of blockers, the player stays
            // at the last spot tried, and the report still holds every try_N entry.
            foreach (var pick in spots.Take(6))
            {
                tried++;
                // Teleports first and then clears a 12 m radius around where the player actually
                // landed, which can differ from the candidate point.
                yield return PilotDev5.TeleportNear(pick.Value, c, 0f);
                Clear(me.transform.position, 12f);
                // The 1.5 s wait gives removals and nearby zone loading time to settle before
                // blockers are counted.
                yield return new WaitForSeconds(1.5f);
                int blocking = 0;
                // The sphere is centred 1.2 m above the feet with a 4 m radius. Terrain is masked
                // out because the ground under the player would otherwise always count as a
                // blocker.
                foreach (var hit in Physics.OverlapSphere(me.transform.position + Vector3.up * 1.2f, 4f,
                    Solid & ~LayerMask.GetMask("terrain")))
                {
                    // Colliders belonging to the player are skipped, so only foreign solids count.
                    if (hit != null && hit.GetComponentInParent<Player>() == null) blocking++;
                }
                c.Put("try_" + tried, pick.Value + " spread " + pick.Key + " blocking " + blocking);
                // Stops at the first spot with zero blockers.
                if (blocking == 0) break;
            }
            // Records the final position, whether or not a clear spot was found.
            c.Put("at", me.transform.position);
        }

        // Take trees, logs, rocks, pickables, creatures and drops out of the way of a shot.
        internal static void Clear(Vector3 at, float radius)
        {
            // No layer mask is used, so every collider in the radius is looked at, triggers
            // included.
            foreach (var hit in Physics.OverlapSphere(at, radius))
            {
                if (hit == null) continue;
                var net = hit.GetComponentInParent<ZNetView>();
                // Skips colliders without a valid network view and anything on a Player. Removal
                // works on the whole networked object, found as the nearest ZNetView in the
                // parents.
                if (net == null || !net.IsValid() || net.GetComponent<Player>() != null) continue;
                // Removes only trees, logs, destructibles, mine rocks, pickables, characters and
                // item drops. Built pieces and other networked objects stay.
                if (net.GetComponent<TreeBase>() != null || net.GetComponent<TreeLog>() != null
                    || net.GetComponent<Destructible>() != null || net.GetComponent<MineRock>() != null
                    || net.GetComponent<MineRock5>() != null || net.GetComponent<Pickable>() != null
                    || net.GetComponent<Character>() != null || net.GetComponent<ItemDrop>() != null)
                {
                    // The same object can be hit through several colliders, so PilotKit.Remove may
                    // be called more than once for it.
                    PilotKit.Remove(net.gameObject);
                }
            }
        }

        // True if nothing solid stands between the camera and the thing it is meant to show.
        internal static bool Clear(Vector3 cam, Vector3 target)
        {
            // A camera point less than 15 cm above the ground height at its own x and z is treated
            // as blocked, so shots never start inside or flush with the terrain.
            float ground = ZoneSystem.instance.GetGroundHeight(cam);
            if (cam.y < ground + 0.15f) return false;
            var d = target - cam;
            // The ray stops 6 cm short of the target, so a collider right at the focus point does
            // not count as blocking. For a finger shot from 0.45 m out and 0.1 m up, the distance
            // is about 0.461 m and the ray is about 0.401 m. Triggers are ignored and only the
            // Solid layers are tested.
            return !Physics.Raycast(cam, d.normalized, d.magnitude - 0.06f, Solid, QueryTriggerInteraction.Ignore);
        }

        // A ghost coming from a violet ring: the body reads violet and the world gives it no red alert mark.
        private static IEnumerator Summons(TestPilot.Check c)
        {
            var me = PilotKit.Me;
            // Reuses the first ring in the inventory, or gives a new one if there is none.
            // SetColour then sets the colour, so the ring's own name does not matter.
            var ring = me.GetInventory().GetAllItems().FirstOrDefault(i => LanternRing.IsRing(i))
                ?? PilotKit.Give("MP_LanternRing_Green", 1, 1);
            // Colour index 5 is the one this check treats as violet. Its tone also serves as the
            // expected light colour below.
            LanternRing.SetColour(me, 5, false);
            if (!ring.m_equipped) me.EquipItem(ring);
            yield return new WaitForSeconds(1f);
            // The summon is placed 3 m ahead and half a metre up, and the check fails at once if
            // the call reports no summon.
            c.Expect(LanternKit.Summon(me, "Ghost", PilotKit.Ahead(3f) + Vector3.up * 0.5f, 25f, 3), "no ghost came");
            // The foe spawns 9 m ahead, so the ghost has something to react to and the alert and
            // aware marks can show if they are going to.
            var foe = PilotKit.Spawn("Greyling", PilotKit.Ahead(9f)); // A live foe somewhere for it to mind.
            yield return new WaitForSeconds(3f);
            LanternSummonLook ghost = null;
            // Keeps the last LanternSummonLook found within 12 m, so if several are near,
            // whichever the enumeration yields last is checked.
            foreach (LanternSummonLook z in PilotKit.Near<LanternSummonLook>(me.transform.position, 12f)) ghost = z;
            // Removes the foe before leaving, so a failed check does not leave a live creature
            // behind for later checks.
            if (!c.Expect(ghost != null, "the ghost has no ring look")) { PilotKit.Remove(foe); yield break; }
            var want = LanternRing.Tone(5);
            c.Put("look_colour", ghost.Colour);
            c.Expect(ghost.Colour == 5, "ghost look colour " + ghost.Colour);
            // Each light under the ghost, inactive ones included, must match the colour 5 tone
            // within 0.03 on each of red, green and blue.
            foreach (var l in ghost.GetComponentsInChildren<Light>(true))
            {
                c.Put("light_" + l.name, l.color);
                c.Expect(Mathf.Abs(l.color.r - want.r) < 0.03f && Mathf.Abs(l.color.g - want.g) < 0.03f
                    && Mathf.Abs(l.color.b - want.b) < 0.03f, "ghost light " + l.name + " is " + l.color);
            }
            // The ring colour is read from each renderer's MaterialPropertyBlock, not from the
            // shared material, so the value is only what was set through a property block.
            var block = new MaterialPropertyBlock();
            int glowing = 0;
            foreach (var r in ghost.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                r.GetPropertyBlock(block);
                var emission = block.GetColor("_EmissionColor");
                // Parts whose emission stays below 0.05 on every channel count as not glowing and
                // are skipped.
                if (emission.maxColorComponent < 0.05f) continue;
                glowing++;
                c.Put("glow_" + r.name, emission);
                // Violet here means blue and red both above green. For example, (0.6, 0.2, 0.9)
                // passes, while (0.2, 0.6, 0.9) fails because red is below green.
                c.Expect(emission.b > emission.g && emission.r > emission.g,
                    "ghost body " + r.name + " glows " + emission + ", not violet");
            }
            c.Put("glowing_parts", glowing);
            // At least one glowing part is needed, otherwise the colour test above never ran.
            c.Expect(glowing > 0, "no ghost body part glows in the ring colour");
            var character = ghost.GetComponent<Character>();
            var ai = character != null ? character.GetBaseAI() : null;
            // The AI alert state is only recorded, not asserted. The assertions below are about
            // the marks on the HUD.
            c.Put("alerted", ai != null && ai.IsAlerted());
            // The ghost's enemy HUD, if it has one, must show neither the alert nor the aware mark.
            var hudRoot = EnemyHud.instance != null
                ? Traverse.Create(EnemyHud.instance).Field("m_huds").GetValue() as System.Collections.IDictionary : null;
            var hud = hudRoot != null && character != null ? hudRoot[character] : null;
            c.Put("hud", hud != null);
            // A ghost without an enemy HUD entry passes the mark checks, because there is nothing
            // to show.
            if (hud != null)
            {
                var alerted = Traverse.Create(hud).Field("m_alerted").GetValue<RectTransform>();
                var aware = Traverse.Create(hud).Field("m_aware").GetValue<RectTransform>();
                // A missing mark transform counts as not shown. Only an active mark object fails.
                c.Expect(alerted == null || !alerted.gameObject.activeSelf, "the ghost shows the red alert mark");
                c.Expect(aware == null || !aware.gameObject.activeSelf, "the ghost shows the aware mark");
            }
            yield return PilotDev5.Shot("summon_violet_ghost", c);
            // Both the foe and the ghost are removed, so later checks start without extra
            // characters around.
            PilotKit.Remove(foe);
            PilotKit.Remove(ghost.gameObject);
            yield return new WaitForSeconds(0.5f);
        }

        // Ring effects played on this screen must add no networked copies of themselves nearby.
        private static IEnumerator LocalFx(TestPilot.Check c)
        {
            // Everything is played 4 m ahead, and networked copies are counted within 10 m of that
            // point before and after.
            var at = PilotKit.Ahead(4f);
            int before = Netted(at);
            // Two visual effects and one sound are played, each with a final false argument. The
            // check is that playing them this way adds no networked object with their names.
            LanternLooks.Burst("vfx_HitSparks", at, LanternRing.Tone(5), 1f, false);
            LanternLooks.Burst("fx_goblinking_groundpunch", at, LanternRing.Tone(5), 1f, false);
            LanternLooks.Sound("sfx_arbalest_fire", at, false);
            // The 0.3 s wait lets any spawned objects appear before the second count.
            yield return new WaitForSeconds(0.3f);
            int after = Netted(at);
            c.Put("netted_before", before);
            c.Put("netted_after", after);
            // Passes when the count does not grow. Copies that vanish between the counts make
            // after smaller, which also passes.
            c.Expect(after <= before, (after - before) + " ring effects were sent over the network");
            yield return new WaitForSeconds(1f);
        }

        /// <summary>
        /// Counts valid networked objects within 10 m of at (squared distance 100) whose names
        /// start with one of the three effect names. A prefix match is used because Unity appends
        /// "(Clone)" to instantiated object names.
        /// </summary>
        private static int Netted(Vector3 at)
        {
            int n = 0;
            // FindObjectsOfType returns active objects only, so a copy that is already inactive is
            // not counted.
            foreach (var net in Object.FindObjectsOfType<ZNetView>())
            {
                if (net == null || !net.IsValid()
                    || (net.transform.position - at).sqrMagnitude > 100f) continue;
                var name = net.gameObject.name;
                if (name.StartsWith("vfx_HitSparks", System.StringComparison.Ordinal)
                    || name.StartsWith("fx_goblinking_groundpunch", System.StringComparison.Ordinal)
                    || name.StartsWith("sfx_arbalest_fire", System.StringComparison.Ordinal)) n++;
            }
            return n;
        }

        // Twelve spires and a flash at once: no more than three ring lights may shine.
        private static IEnumerator LampCap(TestPilot.Check c)
        {
            var here = PilotKit.Me.transform.position + Vector3.up;
            // Raises twelve spires, 2.0 m to 7.5 m ahead in 0.5 m steps. n % 7 cycles through all
            // seven tones, so colours 0 to 4 appear twice and 5 and 6 once.
            for (int n = 0; n < 12; n++) LanternSpire.Raise(PilotKit.Ahead(2f + n * 0.5f), LanternRing.Tone(n % 7), 1.5f);
            // The flash adds one more light source on top of the spires at the same moment.
            LanternLooks.Flash(here, LanternRing.Tone(0), 8f, 2f, 0.6f);
            yield return new WaitForSeconds(0.3f);
            c.Put("ring_lights", LanternLamp.Count);
            c.Put("lit", LanternLamp.Lit);
            // LanternLamp.Lit must be three or fewer while all twelve spires and the flash are up.
            // LanternLamp.Count is recorded for comparison.
            c.Expect(LanternLamp.Lit <= 3, LanternLamp.Lit + " ring lights shine at once");
            // The 2 s wait lets the spires run out before the next check.
            yield return new WaitForSeconds(2f);
        }

        /// <summary>
        /// Checks the glow light the ring puts on the player, found by the exact light name
        /// lantern_ring_glow.
        /// </summary>
        private static void HipLight(TestPilot.Check c, Player p, int colour)
        {
            int count = 0;
            Light found = null;
            foreach (var l in p.GetComponentsInChildren<Light>(true))
            {
                // Counts every matching light, inactive ones included, and keeps the last one for
                // the colour test.
                if (l.name == "lantern_ring_glow") { count++; found = l; }
            }
            c.Put("hip_lights", count);
            // Exactly one is expected, so both a missing light and a duplicate fail.
            c.Expect(count == 1, "wanted one hip light, found " + count);
            if (found == null) return;
            // The expected colour is the ring tone passed through LanternLooks.Warm, and it is
            // compared per channel within 0.02.
            var want = LanternLooks.Warm(LanternRing.Tone(colour));
            c.Put("hip_colour", found.color);
            c.Expect(Mathf.Abs(found.color.r - want.r) < 0.02f && Mathf.Abs(found.color.g - want.g) < 0.02f
                && Mathf.Abs(found.color.b - want.b) < 0.02f,
                "hip light is " + found.color + ", wanted " + want);
            if (colour == 6)
            {
                // White is the one ring that must look pale gold in the world.
                c.Expect(found.color.b < 0.7f && found.color.r > 0.95f,
                    "the white ring hip light is not pale gold: " + found.color);
            }
        }

        // Ring on the finger: where it sits, close shots of it and shots with the hand raised.
        private static IEnumerator FingerShot(TestPilot.Check c, int colour)
        {
            var me = PilotKit.Me;
            // Same ring setup as the other checks: the first ring found or a new one, recoloured,
            // then equipped if needed.
            var ring = me.GetInventory().GetAllItems().FirstOrDefault(i => LanternRing.IsRing(i))
                ?? PilotKit.Give("MP_LanternRing_Green", 1, 1);
            LanternRing.SetColour(me, colour, false);
            if (!ring.m_equipped) me.EquipItem(ring);
            // Fills the ring's charge, so anything shown only while charged is shown.
            LanternCharge.Fill(ring, 1000f);
            // Hides the weapons in hand, so they do not cover the finger in the close shots.
            me.HideHandItems();
            // The 3 s wait lets the equip and colour change show in the world before the census
            // reads it.
            yield return new WaitForSeconds(3f);
            // A non-empty tag makes Census skip its own screenshot, and the tag keeps this
            // colour's particle key apart from the others.
            yield return Census(c, "_" + LanternRing.Names[colour]);
            var finger = Finger(me);
            // Find looks only at direct children of the finger, so the worn ring model must be
            // parented straight to it.
            var worn = finger != null ? finger.Find("MP_LanternRingWorn") : null;
            c.Put("finger", finger != null ? finger.name : "");
            c.Put("worn", worn != null && worn.gameObject.activeInHierarchy);
            c.Expect(worn != null && worn.gameObject.activeInHierarchy, "no ring on the finger");
            HipLight(c, me, colour);
            // Every read below uses worn and finger. The non-null worn found through finger.Find
            // ensures finger is non-null too.
            if (worn == null) yield break;
            // The bounds start at the ring's position with zero size and grow over every active
            // child renderer, so the size includes the ring's own pivot point.
            var bounds = new Bounds(worn.position, Vector3.zero);
            foreach (var r in worn.GetComponentsInChildren<Renderer>()) bounds.Encapsulate(r.bounds);
            c.Put("ring_size_m", bounds.size.magnitude);
            c.Put("ring_extent", bounds.size);
            c.Put("lossy", worn.lossyScale);
            var rightHand = LanternBody.RightHand(me);
            c.Put("feet_y", me.transform.position.y);
            // Records -1 when the right hand cannot be found.
            c.Put("hand_above_feet", rightHand != null ? rightHand.position.y - me.transform.position.y : -1f);
            c.Put("finger_above_feet", finger.position.y - me.transform.position.y);
            c.Put("ring_from_finger_m", Vector3.Distance(worn.position, finger.position));
            c.Put("ring_local_pos", worn.localPosition);
            c.Put("ring_local_rot", worn.localEulerAngles);
            c.Put("ring_local_scale", worn.localScale);
            c.Put("head_above_feet", me.GetHeadPoint().y - me.transform.position.y);
            // Every renderer under the worn ring, whether it is visible, and where it is.
            var placement = new System.Collections.Generic.List<string>();
            foreach (var r in worn.GetComponentsInChildren<Renderer>(true))
            {
                placement.Add(r.name + " on " + r.enabled + " act " + r.gameObject.activeInHierarchy + " vis "
                    + r.isVisible + " layer " + LayerMask.LayerToName(r.gameObject.layer) + " shader "
                    + (r.sharedMaterial != null && r.sharedMaterial.shader != null
                        ? r.sharedMaterial.shader.name : "none")
                    + " size " + r.bounds.size.ToString("F3") + " off " + (r.bounds.center - finger.position).ToString("F3"));
            }
            c.Put("ring_parts", string.Join(" | ", placement.ToArray()));
            c.Put("finger_lossy", finger.lossyScale.ToString("F4"));
            c.Put("ring_lossy", worn.lossyScale.ToString("F4"));
            c.Put("ring_local_scale_exact", worn.localScale.ToString("F5"));
            // Close inspection of the ring itself, from the side of the hand, the front and between them.
            var cam0 = Free();
            Hud(false);
            var near = finger.position;
            // Three camera directions: to the player's right, halfway between right and forward,
            // and straight ahead.
            var dirs = new[] { me.transform.right, (me.transform.right + me.transform.forward).normalized, me.transform.forward };
            var dn = new[] { "out", "front_out", "front" };
            for (int d = 0; d < dirs.Length; d++)
            {
                // The camera sits 0.45 m out along each direction and 0.1 m up, looking at the
                // finger.
                var cam = near + dirs[d] * 0.45f + Vector3.up * 0.1f;
                // A blocked angle is noted and skipped, without a shot.
                if (!Clear(cam, near)) { c.Note("blocked " + dn[d]); continue; }
                Aim(cam0, near, cam);
                yield return new WaitForSeconds(0.4f);
                yield return PilotDev5.Shot("ring_close_" + LanternRing.Names[colour].ToLowerInvariant() + "_" + dn[d], c);
                // For the other colours the loop stops after the first angle that was actually
                // shot, because blocked angles continue without reaching this line.
                if (colour != 0 && colour != 6) break; // Only the first and the white ring get every angle.
            }
            // Back here turns the game camera on again, which Emote relies on: it steers the
            // player's look and the camera distance, not a free camera.
            Back();
            c.Put("on_ground", me.IsOnGround());
            c.Put("attached", me.IsAttached());
            var tag = LanternRing.Names[colour].ToLowerInvariant();
            // Keeps only the player's yaw, so the body faces level while Emote turns the look.
            var body = Quaternion.Euler(0f, me.transform.eulerAngles.y, 0f);
            // Looking across to the ring's side.
            yield return Emote(me, body, body * Quaternion.Euler(0f, -40f, 0f), "");
            yield return PilotDev5.Shot("ring_hand_" + tag, c);
            // Only colours 0 and 6 get the second, wider turn of 100 degrees.
            if (colour == 0 || colour == 6)
            {
                yield return Emote(me, body, body * Quaternion.Euler(0f, -100f, 0f), "");
                yield return PilotDev5.Shot("ring_hand_" + tag + "_side", c);
            }
            // The camera distance is put back before the HUD.
            Traverse.Create(GameCamera.instance).Field("m_distance").SetValue(4f);
            // Resets the player to the level yaw in case the look steering turned it.
            me.transform.rotation = body;
            Hud(true);
            // Records particle systems within 6 m of the player once the HUD is back.
            yield return Near(c, me, "particles_" + tag);
        }

        private static IEnumerator Emote(Player p, Quaternion body, Quaternion look, string emote)
        {
            // Makes sure the game camera is live, because the look fields set below act through
            // the game camera, not through a free one.
            Back();
            Hud(false);
            float t = 0f;
            bool started = false;
            // Runs for 1.6 s of frame time. Each frame sets body rotation, look yaw, a 22 degree
            // pitch and a 1.1 m camera distance again, so these values hold for the whole wait.
            while (t < 1.6f)
            {
                p.transform.rotation = body;
                Traverse.Create(p).Field("m_lookYaw").SetValue(look);
                Traverse.Create(p).Field("m_lookPitch").SetValue(22f);
                Traverse.Create(GameCamera.instance).Field("m_distance").SetValue(1.1f);
                // An emote, if one is named, starts once, after 0.4 s. With an empty name, as all
                // calls in this file pass, only the pose is held.
                if (!started && t > 0.4f && emote.Length > 0)
                {
                    started = true;
                    p.StartEmote(emote, true);
                }
                t += Time.deltaTime;
                yield return null;
            }
        }

        // Everything that glows near the player, body and ground: every particle, every light, every drop.
        private static IEnumerator Nearby(TestPilot t)
        {
            // Same start as the other suites: ring content on, daytime, then open ground.
            PilotRings.On();
            PilotDev5.Day();
            yield return t.Run("nearby", "go to open ground", c => Open(c), 90f);
            // The 4 s wait lets the spot settle after teleporting and clearing before the census.
            yield return new WaitForSeconds(4f);
            // An empty tag means this census also takes the meadow_plain screenshot.
            yield return t.Run("nearby", "everything glowing near the player", c => Census(c, ""), 60f);
        }

        // Every effect the rings play, checked for network objects: on the prefab itself, and in any prefab
        // one of its components refers to.
        private static IEnumerator FxScan(TestPilot t)
        {
            yield return t.Run("fxscan", "ring effects that carry network objects", c =>
            {
                // own lists effects with a ZNetView on the prefab or any child. detail lists
                // networked prefabs that an effect refers to through one of its fields.
                var own = new System.Collections.Generic.List<string>();
                var detail = new System.Collections.Generic.List<string>();
                foreach (var name in FxNames)
                {
                    // Effects not found through Jotunn's PrefabManager are noted and skipped, not
                    // failed.
                    var prefab = PrefabManager.Instance.GetPrefab(name);
                    if (prefab == null) { c.Note("missing " + name); continue; }
                    if (prefab.GetComponentInChildren<ZNetView>(true) != null) own.Add(name);
                    // Reads every instance field, public or not, of every script on the prefab and
                    // its children. A null entry, which can be a script that failed to load, is
                    // skipped.
                    foreach (var b in prefab.GetComponentsInChildren<MonoBehaviour>(true))
                    {
                        if (b == null) continue;
                        foreach (var f in b.GetType().GetFields(System.Reflection.BindingFlags.Instance
                            | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                        {
                            var value = f.GetValue(b);
                            var list = new System.Collections.Generic.List<GameObject>();
                            // Only three field shapes are followed: a single GameObject, an
                            // EffectList's prefab entries, and a GameObject array. Prefabs inside
                            // those referenced prefabs are not followed further.
                            if (value is GameObject single) { list.Add(single); }
                            else if (value is EffectList el && el.m_effectPrefabs != null)
                            {
                                foreach (var ef in el.m_effectPrefabs)
                                {
                                    if (ef != null && ef.m_prefab != null) list.Add(ef.m_prefab);
                                }
                            }
                            else if (value is GameObject[] many) list.AddRange(many.Where(x => x != null));
                            foreach (var item in list)
                            {
                                // A referenced prefab counts as networked if it or any child,
                                // inactive included, has a ZNetView. Each hit is recorded as
                                // effect > script.field > prefab.
                                if (item != null && item.GetComponentInChildren<ZNetView>(true) != null)
                                    detail.Add(name + " > " + b.GetType().Name + "." + f.Name + " > " + item.name);
                            }
                        }
                    }
                }
                // This check only records values and never fails, so the result must be read from
                // the report.
                c.Put("own_znetview", string.Join(",", own.ToArray()));
                c.Put("spawns_networked", string.Join(" | ", detail.ToArray()));
            });
        }

        /// <summary>
        /// Builds a readable path from the transform's name and up to five ancestors. For example,
        /// a deep light might show as A/B/C/D/E/light.
        /// </summary>
        private static string Path(Transform tr)
        {
            var s = tr.name;
            var p = tr.parent;
            // Capped at five parents, so long hierarchies are cut off at the top.
            for (int i = 0; i < 5 && p != null; p = p.parent, i++) s = p.name + "/" + s;
            return s;
        }

        // One census of a radius around the player: every particle close by, every light, every item drop,
        // and every renderer of this mod (by material, by name or by parent), in the world and on the player.
        internal static IEnumerator Census(TestPilot.Check c, string tag = "")
        {
            var me = PilotKit.Me;
            var at = me.transform.position;
            var ps = new System.Collections.Generic.List<string>();
            // A single buffer of 2000 entries is shared by all systems. GetParticles copies at
            // most that many, so a larger system is counted only over its first 2000 particles.
            var buffer = new ParticleSystem.Particle[2000];
            foreach (var s in Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None))
            {
                if (s == null || s.particleCount == 0) continue;
                int n = s.GetParticles(buffer);
                int close = 0;
                var main = s.main;
                // Particles in local simulation space are turned into world positions through the
                // system's transform. World-space particles are used as they are.
                bool inWorld = main.simulationSpace == ParticleSystemSimulationSpace.World;
                for (int i = 0; i < n; i++)
                {
                    var world = inWorld ? buffer[i].position : s.transform.TransformPoint(buffer[i].position);
                    // A particle counts as close within 5 m of the player (squared distance 25),
                    // and only systems with at least one close particle are listed.
                    if ((world - at).sqrMagnitude < 25f) close++;
                }
                if (close > 0)
                {
                    var r = s.GetComponent<ParticleSystemRenderer>();
                    ps.Add(Path(s.transform) + " close " + close + " mat " + (r != null && r.sharedMaterial != null
                        ? r.sharedMaterial.name : "") + " at " + (s.transform.position - at).ToString("F1"));
                }
            }
            // The particle key carries the tag so the entries of several calls stay apart.
            c.Put("particles" + tag, string.Join(" | ", ps.ToArray()));
            var lights = new System.Collections.Generic.List<string>();
            foreach (var l in Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
            {
                // Lists enabled lights within 6 m (squared distance 36) with their hex colour and
                // intensity, whatever the light belongs to.
                if (l == null || !l.enabled || (l.transform.position - at).sqrMagnitude >= 36f) continue;
                lights.Add(Path(l.transform) + " #" + ColorUtility.ToHtmlStringRGB(l.color)
                    + " i" + l.intensity.ToString("F1"));
            }
            c.Put("lights", string.Join(" | ", lights.ToArray()));
            var drops = new System.Collections.Generic.List<string>();
            // Lists item drops within 8 m with their offset from the player.
            foreach (var d in PilotKit.Near<ItemDrop>(at, 8f))
            {
                drops.Add(d.name + " " + (d.transform.position - at).ToString("F1"));
            }
            c.Put("drops", string.Join(" | ", drops.ToArray()));
            var mats = new System.Collections.Generic.List<string>();
            foreach (var r in Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
            {
                // Particle renderers, disabled renderers and renderers whose bounds centre is more
                // than 5 m away are skipped.
                if (r == null || r is ParticleSystemRenderer || !r.enabled
                    || (r.bounds.center - at).sqrMagnitude > 25f) continue;
                if (r.transform.IsChildOf(me.transform)) continue; // The player's own armour and tools are not the world.
                var mat = r.sharedMaterial != null ? r.sharedMaterial.name : "";
                // A world renderer is kept if its material name, its own name or its path starts
                // with or contains "MP_". A path match also catches renderers under an MP_ parent
                // up to five levels up.
                if (!mat.StartsWith("MP_", System.StringComparison.Ordinal) && !r.name.StartsWith("MP_", System.StringComparison.Ordinal)
                    && !Path(r.transform).Contains("MP_")) continue;
                mats.Add(Path(r.transform) + " mat " + mat);
            }
            c.Put("mp_renderers", string.Join(" | ", mats.ToArray()));
            var onPlayer = new System.Collections.Generic.List<string>();
            // Lists, for the player's own hierarchy, enabled particle renderers and MP_ renderers.
            // Unlike the world list above, particles are included here.
            foreach (var r in me.GetComponentsInChildren<Renderer>())
            {
                var mat = r.sharedMaterial != null ? r.sharedMaterial.name : "";
                if (r.enabled && (r is ParticleSystemRenderer || mat.StartsWith("MP_", System.StringComparison.Ordinal)
                    || Path(r.transform).Contains("MP_"))) onPlayer.Add(Path(r.transform) + " mat " + mat);
            }
            c.Put("on_player", string.Join(" | ", onPlayer.ToArray()));
            // Only a call with an empty tag, such as the one from Nearby, takes a screenshot, with
            // the HUD hidden for it.
            if (tag.Length == 0)
            {
                Hud(false);
                yield return new WaitForSeconds(0.3f);
                yield return PilotDev5.Shot("meadow_plain", c);
                Hud(true);
            }
        }

        // The particle systems near a player, with their particle count and start colour.
        internal static IEnumerator Near(TestPilot.Check c, Player p, string key)
        {
            var items = new System.Collections.Generic.List<string>();
            // Lists particle systems with live particles whose transform is within 6 m of the
            // player. It measures the system's origin, not where its particles are.
            foreach (var s in Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None))
            {
                if (s == null || s.particleCount == 0
                    || Vector3.Distance(s.transform.position, p.transform.position) > 6f) continue;
                // The path here has the name plus up to three parents, shorter than Path's five.
                var path = s.gameObject.name; var parent = s.transform.parent;
                for (int i = 0; i < 3 && parent != null; parent = parent.parent, i++) path = parent.name + "/" + path;
                // Records the start colour's colorMin value as hex, so a system with a colour
                // range shows only one end of it.
                var c0 = s.main.startColor.colorMin;
                items.Add(path + " n" + s.particleCount + " #" + ColorUtility.ToHtmlStringRGB(c0));
            }
            c.Put(key, string.Join(" | ", items.ToArray()));
            yield return null;
        }

        // ============================================================ old scenes ============================

        // The rune hearth beside the player, sized by its mesh.
        private static IEnumerator HearthScale(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            // Spawns the hearth 2.5 m ahead, with an extra argument to PilotKit.Ahead of 1.8.
            var made = PilotKit.Spawn("MP_RuneHearth", PilotKit.Ahead(2.5f, 1.8f));
            // The check stops without a shot if nothing was spawned.
            if (!c.Expect(made != null, "no hearth")) yield break;
            yield return new WaitForSeconds(3f);
            // Size the mesh, not the particles.
            var bounds = new Bounds(made.transform.position, Vector3.zero);
            // Particle renderers are left out, so the size measures only the mesh.
            foreach (var r in made.GetComponentsInChildren<Renderer>()) { if (!(r is ParticleSystemRenderer)) bounds.Encapsulate(r.bounds); }
            c.Put("hearth_size", bounds.size);
            var cam = Free();
            Hud(false);
            // The camera targets the point halfway between player and hearth, 1 m up.
            var mid2 = (p.transform.position + made.transform.position) * 0.5f + Vector3.up * 1f;
            // The cross product with up gives a level direction at right angles to the
            // player-to-hearth line, so both stand side by side in frame. With the player at the
            // origin and the hearth at (0, 0, 2.5), the midpoint is (0, 1, 1.25) and the camera
            // goes to (6, 1.6, 1.25).
            Aim(cam, mid2, mid2 + Vector3.Cross(Vector3.up, made.transform.position - p.transform.position).normalized * 6f + Vector3.up * 0.6f);
            yield return new WaitForSeconds(0.6f);
            yield return PilotDev5.Shot("hearth_beside_player", c);
            Back();
            // The spawned hearth is removed after the shot.
            PilotKit.Remove(made);
        }

        // Owned constructs carry their bundle model and no bare shape collider.
        private static IEnumerator Constructs(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            var ring = p.GetInventory().GetAllItems().FirstOrDefault(d => LanternRing.IsRing(d))
                ?? PilotKit.Give("MP_LanternRing_Green", 1, 1);
            // All constructs are cast on colour 0, so the slots below are that colour's slots.
            LanternRing.SetColour(p, 0, false);
            if (!ring.m_equipped) p.EquipItem(ring);
            yield return new WaitForSeconds(1f);
            // slots and names are paired by index: slot 4 is the wall, 2 the spikes, 6 the orb, 7
            // the dome, 9 the bridge and 1 the fist.
            int[] slots = { 4, 2, 6, 7, 9, 1 };
            string[] names = { "wall", "spikes", "orb", "dome", "bridge", "fist" };
            for (int i = 0; i < slots.Length; i++)
            {
                // Before each cast, the charge is filled and the dictionary in the Ready field of
                // LanternPowers is cleared. Without this, spent charge or a timer recorded by the
                // previous cast could stop the next one.
                LanternCharge.Fill(ring, 1000f);
                PilotDev5.Get<System.Collections.Generic.Dictionary<string, float>>(typeof(LanternPowers), "Ready")?.Clear();
                PilotRings.CastSlot(p, 0, slots[i], out var id);
                // The fist gets only 0.4 s, all others 1.2 s before the check and shot.
                yield return new WaitForSeconds(names[i] == "fist" ? 0.4f : 1.2f);
                // Dressed checks only the orb, wall, spikes, dome and bridge. The fist is only
                // photographed.
                Dressed(c, names[i]);
                var cam = Free();
                Hud(false);
                var aim = p.transform.position + p.transform.forward * 3f + Vector3.up;
                // The camera goes 3 m behind, 4 m to the right and 3 m up, looking at a point 3 m
                // in front of the player and 1 m up.
                Aim(cam, aim, p.transform.position - p.transform.forward * 3f + p.transform.right * 4f + Vector3.up * 3f);
                yield return new WaitForSeconds(0.3f);
                yield return PilotDev5.Shot("construct_" + names[i], c);
                Back();
                // A power still being held is dropped through the private Drop method, so it does
                // not carry into the next cast.
                if (LanternPowers.Holding(id)) PilotDev5.Call(typeof(LanternPowers), "Drop", p);
                yield return new WaitForSeconds(0.8f);
                // Ends lasting powers, so each construct is checked alone and none is counted in
                // the next slot's search.
                LanternPowers.EndLasting(p);
                yield return new WaitForSeconds(0.5f);
            }
        }

        // A lasting ring construct carries its world model and no mesh collider; the orb's model rides on the
        // player. Other constructs are not checked.
        private static void Dressed(TestPilot.Check c, string what)
        {
            string ring;
            string model;
            int expected;
            switch (what)
            {
                case "orb":
                {
                    // The orb is read from the private _orb field of the player's LanternBody and
                    // must carry exactly one orb model.
                    var body = PilotKit.Me.GetComponent<LanternBody>();
                    var orb = body != null ? Traverse.Create(body).Field("_orb").GetValue<GameObject>() : null;
                    int found = orb != null ? Carries(orb.transform, "MP_LanternConstruct_Orb") : 0;
                    c.Put("orb_models", found);
                    c.Expect(found == 1, "the orb shows no bundle model");
                    return;
                }
                // Each case gives the ring prefix that names the construct object, the bundle
                // model it must carry, and how many copies. The wall carries 3, the spikes 26, the
                // dome and the bridge 1 each.
                case "wall": ring = "MP_LanternRing_Wall"; model = "MP_LanternConstruct_ShieldWall"; expected = 3; break;
                case "spikes": ring = "MP_LanternRing_Spikes"; model = "MP_LanternConstruct_Spike"; expected = 26; break;
                case "dome": ring = "MP_LanternRing_Dome"; model = "MP_LanternConstruct_Dome"; expected = 1; break;
                case "bridge": ring = "MP_LanternRing_Bridge"; model = "MP_LanternConstruct_Bridge"; expected = 1; break;
                // Any other name, including "fist", returns without checking.
                default: return;
            }
            LanternConstructLife life = null;
            // When several constructs match, the last one found is the one checked.
            foreach (var l in Object.FindObjectsOfType<LanternConstructLife>())
            {
                // A prefix match, so a construct whose name got a suffix is still found.
                if (l != null && l.name.StartsWith(ring, System.StringComparison.Ordinal)) life = l;
            }
            // The check stops here when no matching construct exists, because the model and
            // collider tests need one.
            if (!c.Expect(life != null, "no " + what + " construct out")) return;
            int have = Carries(life.transform, model);
            c.Put(what + "_models", have);
            // The count must match exactly, so both missing and extra model copies fail.
            c.Expect(have == expected, what + " carries " + have + " bundle models " + model + ", wanted " + expected);
            // Any MeshCollider in the construct, inactive ones included, fails the check once and
            // ends it.
            foreach (var collider in life.GetComponentsInChildren<Collider>(true))
            {
                if (collider is MeshCollider)
                {
                    c.Fail(what + " kept a collider from the bundle model");
                    return;
                }
            }
        }

        // How many children of a root carry this model name and at least one enabled renderer.
        private static int Carries(Transform root, string model)
        {
            int n = 0;
            // Only direct children are counted, and only those whose name equals the model name
            // exactly, so an instantiated copy still named with "(Clone)" is not counted.
            for (int i = 0; i < root.childCount; i++)
            {
                var c = root.GetChild(i);
                if (c.name != model) continue;
                // A child counts once, as soon as it has one enabled renderer, however many more
                // it holds.
                foreach (var r in c.GetComponentsInChildren<Renderer>(true))
                {
                    if (r.enabled) { n++; break; }
                }
            }
            return n;
        }

        // ============================================================ hearth fill ============================

        // The hearth's tone, lamp, particles and fill look at three colours.
        private static IEnumerator HearthFx(TestPilot t)
        {
            // Ring content on and daytime, then open ground. The fill check gets 300 seconds for
            // its three colour passes.
            PilotRings.On();
            PilotDev5.Day();
            yield return t.Run("hearthfx", "go to open ground", c => Open(c), 90f);
            yield return t.Run("hearthfx", "hearth fill look per colour", c => Fill(c), 300f);
        }

        private static IEnumerator Fill(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            var ring = p.GetInventory().GetAllItems().FirstOrDefault(i => LanternRing.IsRing(i))
                ?? PilotKit.Give("MP_LanternRing_Green", 1, 1);
            // The ring is equipped but not recoloured here, because the colour loop below sets it.
            if (!ring.m_equipped) p.EquipItem(ring);
            // Hearths of earlier runs would take the new one's place: out of the way.
            c.Put("old_hearths_cleared", PilotRings.ClearHearths(p));
            yield return new WaitForSeconds(1f);
            // Ahead gets a second argument of 0 here, compared with 1.8 in HearthScale.
            var made = PilotKit.Spawn("MP_RuneHearth", PilotKit.Ahead(2.5f, 0f));
            // Sets the player as the hearth's creator, so the hearth is tied to this player as its
            // owner.
            made.GetComponent<Piece>().SetCreator(p.GetPlayerID(), UserInfo.GetLocalUser().UserId);
            var hearth = made.GetComponent<RuneHearthLook>();
            yield return new WaitForSeconds(3f);
            // After 3 s, made compares equal to null if the object was destroyed, which is what
            // the failure message describes.
            if (!c.Expect(made != null && hearth != null,
                    "the new hearth was taken away, so another hearth of this player still stands")) yield break;
            // Turns the player to face the hearth, so the fill shots show both.
            PilotDev5.Face(p, made.transform.position);
            // Cycle colours on this hearth: the tone stored on the hearth must follow the owner's colour.
            foreach (int colour in new[] { 4, 0, 6 })
            {
                LanternRing.SetColour(p, colour, false);
                yield return new WaitForSeconds(2.5f);
                // The tone is read from the hearth's networked data under RuneHearth.ToneHash. A
                // missing value reads as -1 and fails.
                int stored = made.GetComponent<ZNetView>().GetZDO().GetInt(RuneHearth.ToneHash, -1);
                c.Put("tone_after_" + LanternRing.Names[colour], stored);
                c.Expect(stored == colour, "hearth kept tone " + stored + " after the owner turned " + LanternRing.Names[colour]);
                // The lamp is the private _lamp field of RuneHearthLook. Without a lamp, the light
                // checks are skipped.
                var lamp = hearth != null ? Traverse.Create(hearth).Field("_lamp").GetValue<Light>() : null;
                if (lamp != null)
                {
                    var want = LanternLooks.Warm(LanternRing.Tone(colour));
                    c.Put("lamp_" + LanternRing.Names[colour], lamp.color);
                    // Only blue and green are compared, within 0.02, so the red channel of the
                    // warmed tone is not checked.
                    c.Expect(Mathf.Abs(lamp.color.b - want.b) < 0.02f && Mathf.Abs(lamp.color.g - want.g) < 0.02f,
                        "hearth light is " + lamp.color + ", wanted " + want);
                    if (colour == 6)
                        c.Expect(lamp.color.b < 0.7f, "the white hearth light is not pale gold: " + lamp.color);
                }
                // The hearth's puffs must be on the new colour's particle material.
                foreach (var ps in made.GetComponentsInChildren<ParticleSystemRenderer>())
                {
                    // Only renderers named MP_LanternPuffs are checked. A puff whose material is
                    // not the particle material for the current tone fails once, and the loop
                    // stops there.
                    if (ps.sharedMaterial != null && ps.sharedMaterial != LanternLooks.Particles(LanternRing.Tone(colour))
                        && ps.gameObject.name == "MP_LanternPuffs")
                    {
                        c.Fail("a hearth particle kept the old colour material");
                        break;
                    }
                }
                // Leave ten charge on the ring, then fill the hearth.
                LanternCharge.Spend(p, LanternCharge.Now(p) - 10f, false);
                // Interacting with the hearth starts the fill that the two shots capture, at 0.3 s
                // and then 1.2 s later.
                hearth.Interact(p, false, false);
                yield return new WaitForSeconds(0.3f);
                yield return PilotDev5.Shot("hearth_fill_" + LanternRing.Names[colour].ToLowerInvariant() + "_start", c);
                yield return new WaitForSeconds(1.2f);
                yield return PilotDev5.Shot("hearth_fill_" + LanternRing.Names[colour].ToLowerInvariant() + "_mid", c);
                // Waits out the full fill time plus one second before the next colour, so fills do
                // not overlap.
                yield return new WaitForSeconds(RuneHearth.FillTime + 1f);
            }
            // The hearth is removed after all three colours.
            PilotKit.Remove(made);
        }

        // ============================================================ powers ============================

        // Every colour's powers, shot in flight.
        private static IEnumerator PowerLooks(TestPilot t)
        {
            PilotRings.On();
            // Sets the "Lantern Ring power rest" option in section "6 - World" to 0.1 before any
            // cast.
            PilotKit.Cfg("6 - World", "Lantern Ring power rest", 0.1f);
            PilotDev5.Day();
            // One check per colour from 0 to 6. The loop value is copied into col so each lambda
            // keeps its own colour.
            for (int colour = 0; colour < 7; colour++)
            {
                int col = colour;
                yield return t.Run("powerlooks", LanternRing.Names[col] + " powers in flight", c => Fly(c, col), 120f);
            }
        }

        // Five powers of one colour cast at a troll; the lasting ones also get a census, their lights and the
        // hover text of any summon they brought.
        private static IEnumerator Fly(TestPilot.Check c, int colour)
        {
            var p = PilotKit.Me;
            var ring = p.GetInventory().GetAllItems().FirstOrDefault(i => LanternRing.IsRing(i))
                ?? PilotKit.Give("MP_LanternRing_Green", 1, 1);
            LanternRing.SetColour(p, colour, false);
            if (!ring.m_equipped) p.EquipItem(ring);
            yield return new WaitForSeconds(1f);
            // The troll is placed with PilotDev5.Foe at 9 m.
            var foe = PilotDev5.Foe("Troll", 9f, 0f);
            yield return new WaitForSeconds(0.5f);
            // Five slots per colour: 0, 2, 5, 6 and 10.
            foreach (int slot in new[] { 0, 2, 5, 6, 10 })
            {
                // A dead or missing troll is replaced before the next cast, so each power has a
                // target.
                if (foe == null || foe.IsDead())
                {
                    foe = PilotDev5.Foe("Troll", 9f, 0f);
                    yield return new WaitForSeconds(0.4f);
                }
                if (foe != null) PilotDev5.Face(p, foe.transform.position);
                LanternCharge.Fill(ring, 1000f);
                // Same setup as in Constructs: charge filled and the Ready dictionary cleared, so
                // rest times do not stop this cast.
                PilotDev5.Get<System.Collections.Generic.Dictionary<string, float>>(typeof(LanternPowers), "Ready")?.Clear();
                PilotRings.CastSlot(p, colour, slot, out var id);
                // Slot 10 gets 0.9 s before the shot, the others 0.25 s, to catch each power in
                // flight.
                yield return new WaitForSeconds(slot == 10 ? 0.9f : 0.25f);
                var cam = Free();
                var aim = p.transform.position + p.transform.forward * 4.5f + Vector3.up * 1.2f;
                // The camera goes 2.5 m behind, 5 m to the right and 2.5 m up, looking 4.5 m ahead
                // at 1.2 m height.
                Aim(cam, aim, p.transform.position - p.transform.forward * 2.5f + p.transform.right * 5f + Vector3.up * 2.5f);
                yield return new WaitForSeconds(0.15f);
                yield return PilotDev5.Shot("power_" + LanternRing.Names[colour].ToLowerInvariant() + "_" + id, c);
                // Only slots 6 and 10 get the extra census, the light list and the summon hover
                // text.
                if (slot == 10 || slot == 6)
                {
                    yield return Census(c, "_" + id);
                    var lights = new System.Collections.Generic.List<string>();
                    foreach (var l in Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
                    {
                        // Lights with intensity above 0.2 within 20 m (squared distance 400) are
                        // listed, with range too, a wider net than Census's 6 m.
                        if (l == null || !l.enabled || l.intensity <= 0.2f
                            || (l.transform.position - p.transform.position).sqrMagnitude >= 400f) continue;
                        lights.Add(Path(l.transform) + " #" + ColorUtility.ToHtmlStringRGB(l.color)
                            + " i" + l.intensity.ToString("F1") + " r" + l.range.ToString("F0"));
                    }
                    c.Put("lights_" + id, string.Join(" | ", lights.ToArray()));
                    // Takes only the first tame within 15 m that LanternKit.IsSummon accepts, and
                    // records its hover text and the result of interacting with it.
                    foreach (Tameable tame in PilotKit.Near<Tameable>(p.transform.position, 15f))
                    {
                        if (!LanternKit.IsSummon(tame)) continue;
                        c.Put("summon_hover_" + id, PilotKit.Plain(tame.GetHoverText()));
                        c.Put("summon_interact_" + id, tame.Interact(p, false, false));
                        break;
                    }
                }
                // Back runs after every slot, so the next Aim works from a camera the game
                // controlled again.
                Back();
                if (LanternPowers.Holding(id)) PilotDev5.Call(typeof(LanternPowers), "Drop", p);
                // Slot 10 waits 3 s before the next cast, the others 1 s.
                yield return new WaitForSeconds(slot == 10 ? 3f : 1f);
            }
            // After all five slots, lasting powers end, the troll is removed and the area within
            // 30 m is cleared, so the next colour starts clean.
            LanternPowers.EndLasting(p);
            if (foe != null) PilotKit.Remove(foe.gameObject);
            PilotDev5.ClearAround(p.transform.position, 30f, null);
            yield return new WaitForSeconds(1f);
        }
    }
}
