/*
 * Runs in-game test suites that measure how often the local player's melee swings damage a spawned
 * NPC, both with and without the mod's Forgiving Hits setting. Body patches
 * Attack.OnAttackTrigger, Attack.DoMeleeAttack and Character.Damage with Harmony, finds a flat dry
 * arena, then runs Case once for every weapon and target kind. Case arms the player, spawns the
 * target, and swings a set number of times at each pitch. The patches share static state: _tally
 * must be non-null for anything to be recorded, and _target selects the body that counts. Each
 * melee action moves through BeforeTrigger, where it is opened and judged eligible, then
 * BeforeMelee, where it may be marked short, then Damaged, where landings are counted, and finally
 * AfterTrigger, where it is closed and a miss is logged. Per-pitch tallies are merged into Totals
 * for the final summary, and the finally block in Body always unhooks the patches and removes
 * spawned objects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

    internal static class PilotHits
    {
        /// <summary>
        /// Used as the suite key and as the group name of every t.Run in the suite.
        /// </summary>
        private const string S = "hits";
        /// <summary>
        /// Non-null exactly while the patches are installed; Hook returns early when it is set, so
        /// calling Hook twice cannot patch twice.
        /// </summary>
        private static Harmony _harmony;
        /// <summary>
        /// The tally the patches write into; while it is null, every patch body returns at once.
        /// Case sets it only for the duration of each pitch, and Swing for the duration of its
        /// loop.
        /// </summary>
        private static Tally _tally;
        private static Character _target;
        /// <summary>
        /// Set by BeforeTrigger and cleared by AfterTrigger; Damaged counts nothing outside this
        /// window.
        /// </summary>
        private static bool _pending;
        /// <summary>
        /// True at AfterTrigger only when the action was eligible, reached the body and did not
        /// land, because BeforeMelee clears it for short swings and Damaged clears it on the first
        /// landing.
        /// </summary>
        private static bool _pendingEligible;
        private static bool _landedThis;
        /// <summary>
        /// When true, AfterTrigger also logs ray detail for ineligible actions that landed nothing,
        /// not only for eligible misses.
        /// </summary>
        internal static bool AllMisses;
        private static string _pendingWhy;
        /// <summary>
        /// These field refs read and write private fields by name and return assignable refs, which
        /// Aim uses to set the look direction directly.
        /// </summary>
        private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackerOf = AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
        private static readonly AccessTools.FieldRef<Player, Quaternion> LookYaw = AccessTools.FieldRefAccess<Player, Quaternion>("m_lookYaw");
        private static readonly AccessTools.FieldRef<Player, float> LookPitch = AccessTools.FieldRefAccess<Player, float>("m_lookPitch");
        private static readonly AccessTools.FieldRef<Character, CapsuleCollider> BodyOf = AccessTools.FieldRefAccess<Character, CapsuleCollider>("m_collider");
        /// <summary>
        /// Called through reflection with an args array so that its two out values can be read
        /// back; both callers treat a null method as no data.
        /// </summary>
        private static readonly MethodInfo MeleeDir = AccessTools.Method(typeof(Attack), "GetMeleeAttackDir");
        /// <summary>
        /// Keyed by pitch, weapon, target and "all"; cleared at the start of each Body run, so the
        /// totals cover one suite run only.
        /// </summary>
        private static readonly Dictionary<string, Tally> Totals = new();
        /// <summary>
        /// Vector3.zero means no arena is known yet; Case and Home skip moving the player back in
        /// that case.
        /// </summary>
        private static Vector3 _arena;

        // --- Feature: Hits (pilot) ---
        // Player-vs-NPC attack acceptance, vanilla and with Forgiving Hits.

        internal const float LedgeDrop = 1.4f;
        /// <summary>
        /// The distance ahead at which ledge targets are spawned, and the point where LedgeTop
        /// samples the lower ground.
        /// </summary>
        private const float LedgeAhead = 2.1f;
        /// <summary>
        /// Set by LedgeTop and reported as ledge_drop; it is always at least LedgeDrop.
        /// </summary>
        private static float _ledgeDrop;
        /// <summary>
        /// Subtracted from the touching distance, so a ray that only just grazes the capsule still
        /// counts as not reaching it.
        /// </summary>
        private const float Inset = 0.1f;

        /// <summary>
        /// The three suites share Body and differ only in pitches, swing count and target list;
        /// PilotHitsExtra registers its own suites.
        /// </summary>
        internal static void Register()
        {
            TestPilot.Suites[S] = t => Suite(t);
            TestPilot.Suites["hitsquick"] = t => Quick(t);
            TestPilot.Suites["hitsledge"] = t => Ledge(t);
            PilotHitsExtra.Register();
        }

        /// <summary>
        /// Each entry is a display name, a main-hand prefab and, for dual wielding, an off-hand
        /// prefab. An empty prefab means unarmed, and Arm then only empties the bag.
        /// </summary>
        private static readonly string[][] Weapons =
        {
            new[] { "sword", "SwordIron" }, new[] { "axe", "AxeIron" }, new[] { "mace", "MaceIron" },
            new[] { "knife", "KnifeBlackMetal" }, new[] { "spear", "SpearBronze" },
            new[] { "battleaxe", "Battleaxe" }, new[] { "greatsword", "THSwordKrom" },
            new[] { "atgeir", "AtgeirIron" }, new[] { "sledge", "SledgeIron" },
            new[] { "unarmed", "" },
            new[] { "dual axes", "AxeIron", "AxeIron" }, new[] { "dual swords", "SwordIron", "SwordIron" },
        };
        /// <summary>
        /// Pitches are in degrees and are written straight into the player's look pitch by Aim.
        /// </summary>
        private static readonly float[] Pitches = { 0f, 20f, 35f, -15f };

        /// <summary>
        /// Full run: four pitches with six swings each, so 24 swings per weapon and target.
        /// </summary>
        private static IEnumerator Suite(TestPilot t)
        {
            yield return Body(t, Weapons, Pitches, 6);
        }

        /// <summary>
        /// Runs only the two ledge targets, at a flat pitch and at 35 degrees.
        /// </summary>
        private static IEnumerator Ledge(TestPilot t)
        {
            yield return Body(t, Weapons, new[] { 0f, 35f }, 5, new[] { "ledge still", "ledge small still" });
        }

        /// <summary>
        /// One pitch with five swings per case, for a short pass over every weapon and target.
        /// </summary>
        private static IEnumerator Quick(TestPilot t)
        {
            yield return Body(t, Weapons, new[] { 20f }, 5);
        }

        /// <summary>
        /// Hook must run before any case. The finally block unhooks the patches and clears spawned
        /// objects when the iterator finishes or is disposed.
        /// </summary>
        private static IEnumerator Body(TestPilot t, string[][] weapons, float[] pitches, int swings,
            string[] only = null)
        {
            Player p = PilotKit.Me;
            PilotDev5.Day();
            p.SetGodMode(true);
            // Clearing Totals here keeps earlier runs out of this run's summary.
            Totals.Clear();
            Hook();
            try
            {
                yield return t.Run(S, "settings", c => Settings(c));
                yield return t.Run(S, "arena", c => Arena(c), 120f);
                // A remote client tests server-owned bodies as well; floor and small targets are
                // tested only on a local server.
                string[] targets = PilotKit.Remote
                    ? new[] { "still", "moving", "server still", "server moving" }
                    : new[] { "still", "moving", "small still", "floor still", "floor small still" };
                // When a target list is passed in, as Ledge does, it replaces the default list
                // entirely.
                if (only != null)
                {
                    targets = only;
                }
                foreach (string[] w in weapons)
                {
                    foreach (string target in targets)
                    {
                        // The foreach variables are fresh on each iteration, so every deferred
                        // lambda keeps its own weapon and target.
                        yield return t.Run(S, w[0] + " on " + target, c => Case(c, w, target, pitches, swings), 240f);
                    }
                }
                yield return t.Run(S, "totals", c => Sum(c));
            }
            finally
            {
                Unhook();
                Clear();
            }
        }

        /// <summary>
        /// A config entry that does not exist is reported as false instead of throwing.
        /// </summary>
        internal static void Settings(TestPilot.Check c)
        {
            c.Put("slope_combat_help", Plugin.SlopeCombatHelp != null && Plugin.SlopeCombatHelp.Value);
            c.Put("forgiving_hits", ForgivingHits.Enabled != null && ForgivingHits.Enabled.Value);
            c.Put("dual_wielding", Plugin.DualWieldEnabled != null && Plugin.DualWieldEnabled.Value);
            c.Put("server", ZNet.instance.IsServer() ? "local" : "remote");
            c.Put("version", Plugin.VersionForReports);
        }

        /// <summary>
        /// Searches from the player's current spot, with no offset applied to the chosen position.
        /// </summary>
        internal static IEnumerator Arena(TestPilot.Check c)
        {
            return Arena(c, PilotKit.Me.transform.position, Vector3.zero);
        }

        // Rings outward from the position, twelve spokes each: the flattest
        // dry spot found wins, and the search stops once one is flat enough
        internal static IEnumerator Arena(TestPilot.Check c, Vector3 from, Vector3 aside)
        {
            Player p = PilotKit.Me;
            Vector3 flat = from;
            float found = float.MaxValue;
            // Falls back to 30 when there is no zone system, so the dry-ground test still has a
            // sea level to compare against.
            float sea = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            // Radii run 0, 25, … 400, which is 17 rings; at r = 0 all twelve spokes sample the
            // same centre. The search stops after any ring that found a spread of 0.25 or less.
            for (float r = 0f; r <= 400f && found > 0.25f; r += 25f)
            {
                for (int k = 0; k < 12; k++)
                {
                    float a = k * 30f * Mathf.Deg2Rad;
                    Vector3 ring = from + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r;
                    float lo = float.MaxValue;
                    float hi = float.MinValue;
                    // A 5x5 grid at 3 m spacing covers 12 m by 12 m around each spoke point; its
                    // height spread measures how flat that spot is.
                    for (int x = -2; x <= 2; x++)
                    {
                        for (int z = -2; z <= 2; z++)
                        {
                            float h = WorldGenerator.instance.GetHeight(ring.x + x * 3f, ring.z + z * 3f);
                            lo = Mathf.Min(lo, h);
                            hi = Mathf.Max(hi, h);
                        }
                    }
                    // The lowest sample must be 1.5 above sea level. The strict less-than keeps
                    // the first spot found when spreads tie.
                    if (lo > sea + 1.5f && hi - lo < found)
                    {
                        found = hi - lo;
                        flat = ring;
                        // Placed 1 m above the highest sample so that the teleport lands above the
                        // ground.
                        flat.y = hi + 1f;
                    }
                }
            }
            c.Put("spread", PilotKit.F(found));
            c.Put("moved", PilotKit.F(Vector3.Distance(from, flat)));
            // The aside offset is added only after the search, so callers can stand to one side of
            // the flat spot.
            p.TeleportTo(flat + aside, Quaternion.identity, true);
            yield return new WaitForSeconds(1f);
            // Polls every 0.5 s, for up to 60 s, until the teleport ends and the zone is loaded,
            // then waits 4 s more before recording the arena.
            for (float waited = 0f; waited < 60f && (p.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(p.transform.position)); waited += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
            }
            yield return new WaitForSeconds(4f);
            // The arena is the position where the player actually ended up, not the computed spot.
            _arena = p.transform.position;
            c.Put("cleared", Sweep());
        }

        // Every networked object near the player, terrain and characters aside
        private static int Sweep()
        {
            Player p = PilotKit.Me;
            int removed = 0;
            HashSet<GameObject> seen = new();
            // A box 18 x 6 x 18 m, reaching from 1 m below the player's feet to 5 m above, over
            // all layers, with triggers ignored.
            foreach (Collider c in Physics.OverlapBox(p.transform.position + Vector3.up * 2f,
                new Vector3(9f, 3f, 9f), Quaternion.identity, ~0, QueryTriggerInteraction.Ignore))
            {
                // Terrain and every character are skipped, so neither the player nor a current
                // target is removed.
                if (c == null || c.GetComponentInParent<Heightmap>() != null
                    || c.GetComponentInParent<Character>() != null)
                {
                    continue;
                }
                ZNetView nv = c.GetComponentInParent<ZNetView>();
                // One object can own several colliders; the seen set makes sure each object is
                // removed and counted once.
                if (nv == null || !seen.Add(nv.gameObject))
                {
                    continue;
                }
                PilotKit.Remove(nv.gameObject);
                removed++;
            }
            return removed;
        }

        // Wood floor pieces in a 7x7 grid 0.4m above the highest ground under
        // the arena, or a short strip at the ledge top; the pilot stands on them
        private static void Floor(Player p, bool ledge)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab("wood_floor");
            if (prefab == null)
            {
                return;
            }
            // Takes the highest generated height over a 7x7 grid at 2 m spacing, so the floor
            // clears every bump under it.
            float patch = WorldGenerator.instance.GetHeight(_arena.x, _arena.z);
            for (int x = -3; x <= 3; x++)
            {
                for (int z = -3; z <= 3; z++)
                {
                    patch = Mathf.Max(patch, WorldGenerator.instance.GetHeight(_arena.x + x * 2f, _arena.z + z * 2f));
                }
            }
            float baseY;
            if (ledge)
            {
                baseY = LedgeTop();
            }
            else
            {
                baseY = patch + 0.4f;
            }
            // A ledge gets two pieces, at x = 0 and z = -1 and 0 (behind the player and under the
            // player); otherwise the full 49-piece grid is built. Every piece goes into Spawned so
            // that Clear removes it.
            for (int x = ledge ? 0 : -3; x <= (ledge ? 0 : 3); x++)
            {
                for (int z = ledge ? -1 : -3; z <= (ledge ? 0 : 3); z++)
                {
                    GameObject node = UnityEngine.Object.Instantiate(prefab,
                        new Vector3(_arena.x + x * 2f, baseY, _arena.z + z * 2f), Quaternion.identity);
                    Spawned.Add(node);
                }
            }
            // The player is put 0.3 above the floor height so they settle onto the pieces.
            Place(p, new Vector3(_arena.x, baseY + 0.3f, _arena.z));
        }

        // The solid surface under a point, or the generated height when none is found
        private static float Solid(float x, float z)
        {
            float h = WorldGenerator.instance.GetHeight(x, z);
            // Casts down from 50 above the generated height; if GetSolidHeight reports failure,
            // the generated height is used instead.
            return ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(new Vector3(x, h + 50f, z), out float solid, 1000)
                ? solid : h;
        }

        // The higher of the generated and the actual ground height
        private static float Ground(float x, float z)
        {
            float h = WorldGenerator.instance.GetHeight(x, z);
            return ZoneSystem.instance == null ? h
                : Mathf.Max(h, ZoneSystem.instance.GetGroundHeight(new Vector3(x, h, z)));
        }

        /// <summary>
        /// Returns the floor height for the ledge case. It is at least LedgeDrop above the ground
        /// ahead, and at least 0.3 above the highest ground in a 3 x 5 grid at 1 m spacing around
        /// the player. For example, with 30 ahead and 31 under the player, the top is max(31.4,
        /// 31.3) = 31.4, a drop of 1.4. With 32 under the player, the top is 32.3, a drop of 2.3.
        /// </summary>
        private static float LedgeTop()
        {
            float ahead = Solid(_arena.x, _arena.z + LedgeAhead);
            float floor = float.MinValue;
            for (int x = -1; x <= 1; x++)
            {
                for (int z = -3; z <= 1; z++)
                {
                    float xx = _arena.x + x;
                    float zz = _arena.z + z;
                    floor = Mathf.Max(floor, Ground(xx, zz));
                }
            }
            _ledgeDrop = Mathf.Max(ahead + LedgeDrop, floor + 0.3f) - ahead;
            return ahead + _ledgeDrop;
        }

        // Body and transform both
        internal static void Place(Player p, Vector3 at)
        {
            // Sets the rigidbody position as well as the transform, and zeroes the velocity, so
            // the player arrives standing still.
            Rigidbody rb = p.GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.position = at;
                rb.velocity = Vector3.zero;
            }
            p.transform.position = at;
        }

        internal static void Hook()
        {
            if (_harmony != null)
            {
                return;
            }
            _harmony = new Harmony("cysara.pilot.hits");
            // The prefix runs first and the postfix runs last, so the pending window opened here
            // encloses any other patches on OnAttackTrigger.
            _harmony.Patch(AccessTools.Method(typeof(Attack), nameof(Attack.OnAttackTrigger)),
                prefix: new HarmonyMethod(typeof(PilotHits), nameof(BeforeTrigger)) { priority = Priority.First },
                postfix: new HarmonyMethod(typeof(PilotHits), nameof(AfterTrigger)) { priority = Priority.Last });
            // The reach check runs at low priority, after other prefixes on DoMeleeAttack.
            _harmony.Patch(AccessTools.Method(typeof(Attack), "DoMeleeAttack"),
                prefix: new HarmonyMethod(typeof(PilotHits), nameof(BeforeMelee)) { priority = Priority.Low });
            _harmony.Patch(AccessTools.Method(typeof(Character), nameof(Character.Damage)),
                prefix: new HarmonyMethod(typeof(PilotHits), nameof(Damaged)) { priority = Priority.First });
        }

        private static void BeforeMelee(Attack __instance)
        {
            // Acts only on an open, still-eligible action by the local player, with a tally and a
            // target set.
            if (!_pending || !_pendingEligible || _tally == null || _target == null
                || AttackerOf(__instance) != Player.m_localPlayer)
            {
                return;
            }
            // Moves the action from Eligible to Short, so a swing whose rays cannot touch the body
            // does not lower the hit rate.
            if (!Reaches(__instance))
            {
                _pendingEligible = false;
                _tally.Eligible--;
                _tally.Short++;
            }
        }

        // Whether the sweep would touch the body: the swing's rays against
        // this body's capsule, held a small inset inside the touching distance.
        // A swing that does not reach is counted as short rather than as a miss.
        private static bool Reaches(Attack attack)
        {
            CapsuleCollider body = BodyOf(_target);
            if (MeleeDir == null || body == null)
            {
                // Without a capsule or the reflected method there is nothing to test, so the swing
                // is assumed to reach and stays eligible.
                return true;
            }
            object[] args = { null, Vector3.zero };
            MeleeDir.Invoke(attack, args);
            Transform origin = args[0] as Transform;
            if (origin == null || !(args[1] is Vector3 dir))
            {
                return true;
            }
            Transform attacker = AttackerOf(attack).transform;
            Vector3 o = origin.position + Vector3.up * attack.m_attackHeight + attacker.right * attack.m_attackOffset;
            // The direction is converted to the attacker's local space so that the per-angle
            // rotation q can be applied in that frame.
            Vector3 d = attacker.InverseTransformDirection(dir);

            // CapsuleCollider.center is in the collider's own frame; its
            // height axis is local X, Y or Z by direction, and its world extent
            // is that axis scaled by the matching world scale component
            Transform ct = body.transform;
            Vector3 s = ct.lossyScale;
            Vector3 axis = body.direction == 0 ? Vector3.right : body.direction == 2 ? Vector3.forward : Vector3.up;
            float along = Mathf.Abs(body.direction == 0 ? s.x : body.direction == 2 ? s.z : s.y);
            float across = body.direction == 0 ? Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))
                : body.direction == 2 ? Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y))
                : Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z));
            // The capsule radius is scaled by the larger of the two scale components across its
            // axis.
            float r = body.radius * across;
            Vector3 centre = ct.TransformPoint(body.center);
            // Half the straight part of the capsule, clamped at 0. For example, height 2, radius
            // 0.5 and scale 1 give 0.5, so the segment ends 0.5 above and 0.5 below the centre.
            Vector3 off = ct.TransformDirection(axis) * Mathf.Max(0f, body.height * along * 0.5f - r);
            Vector3 a0 = centre + off;
            Vector3 a1 = centre - off;

            float spread = attack.m_attackRayWidth;
            float sweep = spread + attack.m_attackRayWidthCharExtra;
            // The extra character-height rays are tested only when the attack defines extra width
            // or a character ray height.
            bool chest = attack.m_attackRayWidthCharExtra > 0f || attack.m_attackHeightChar1 != 0f;
            bool wide = attack.m_attackHeightChar2 != attack.m_attackHeightChar1;
            Vector3 low = o + Vector3.up * attack.m_attackHeightChar1;
            Vector3 high = o + Vector3.up * attack.m_attackHeightChar2;
            // The character rays are shortened by their own sweep radius, matching how the main
            // ray is shortened by spread.
            float reach = Mathf.Max(0f, attack.m_attackRange - sweep);

            float half = attack.m_attackAngle / 2f;
            // Steps of 4 degrees from -half. An angle of 90 gives -45 to 45, which is 23 rays;
            // when the angle is not a multiple of 4, the last step stops short of +half.
            for (float ang = -half; ang <= half; ang += 4f)
            {
                Quaternion q = attack.m_attackType == Attack.AttackType.Horizontal ? Quaternion.Euler(0f, -ang, 0f)
                    : attack.m_attackType == Attack.AttackType.Vertical ? Quaternion.Euler(ang, 0f, 0f)
                    : Quaternion.identity;
                Vector3 rd = attacker.TransformDirection(q * d);
                // The distance Gap returns between this ray segment and the capsule segment must
                // be no more than the ray radius plus the body radius, less Inset.
                if (ForgivingHits.Gap(o, o + rd * Mathf.Max(0f, attack.m_attackRange - spread), a1, a0) <= spread + r - Inset)
                {
                    return true;
                }
                if (chest
                    && (ForgivingHits.Gap(low, low + rd * reach, a1, a0) <= sweep + r - Inset
                        || (wide && ForgivingHits.Gap(high, high + rd * reach, a1, a0) <= sweep + r - Inset)))
                {
                    return true;
                }
            }
            return false;
        }

        internal static void Unhook()
        {
            _harmony?.UnpatchSelf();
            _harmony = null;
            // Clearing _tally also stops any tally a caller still holds from being written to.
            _tally = null;
        }

        private static void BeforeTrigger(Attack __instance)
        {
            if (_tally == null || _target == null || AttackerOf(__instance) != Player.m_localPlayer)
            {
                return;
            }
            // Only these three attack types are recorded; any other attack type is ignored
            // entirely.
            if (__instance.m_attackType != Attack.AttackType.Horizontal
                && __instance.m_attackType != Attack.AttackType.Vertical
                && __instance.m_attackType != Attack.AttackType.Area)
            {
                return;
            }
            // Every recorded action adds to Triggers, whether or not it is eligible.
            _tally.Triggers++;
            _pending = true;
            _landedThis = false;
            _pendingEligible = Eligible(__instance, out _pendingWhy);
            if (_pendingEligible)
            {
                _tally.Eligible++;
            }
        }

        private static void AfterTrigger(Attack __instance)
        {
            if (!_pending || _tally == null)
            {
                return;
            }
            _pending = false;
            // Because Damaged and BeforeMelee clear _pendingEligible, this branch logs an eligible
            // action only when it reached the body and did not land. At most 12 entries are kept
            // per tally, and Area attacks add nothing because Rays returns null for them.
            if (_pendingEligible || (AllMisses && !_landedThis))
            {
                if (_tally.Misses.Count < 12)
                {
                    string rays = Rays(__instance);
                    if (rays != null)
                    {
                        _tally.Misses.Add(_pendingWhy + " " + rays);
                    }
                }
            }
        }

        // Runs before everything else's prefix
        private static void Damaged(Character __instance, HitData hit)
        {
            // Counts only damage to the current target, from the local player, while an action is
            // pending.
            if (_tally == null || !_pending || __instance != _target || hit == null
                || hit.GetAttacker() != Player.m_localPlayer)
            {
                return;
            }
            // Landed grows on every Damage call in the window, so it can exceed Triggers;
            // LandedEligible grows at most once per action.
            _tally.Landed++;
            _landedThis = true;
            if (_pendingEligible)
            {
                _tally.LandedEligible++;
            }
            // Several Damage calls can follow one attack's OnAttackTrigger;
            // the next trigger decides the next action's own tally
            _pendingEligible = false;
        }

        // Decided before the swing: the body within 85% of the reach and
        // inside the swing's angle; the detail in the log is everything the
        // check used, so a miss shows which of range, angle and height it was.
        private static bool Eligible(Attack attack, out string why)
        {
            Player local = Player.m_localPlayer;
            CapsuleCollider body = BodyOf(_target);
            // Uses the centre of the capsule bounds when there is a capsule; otherwise uses the
            // character's centre point with a radius of 0.4.
            Vector3 centre = body != null
                ? body.bounds.center
                : _target.GetCenterPoint();
            // The smaller horizontal extent of the bounds, so an elongated body is measured at its
            // narrow side.
            float radius = body != null
                ? Mathf.Min(body.bounds.extents.x, body.bounds.extents.z)
                : 0.4f;
            Vector3 flat = centre - local.transform.position;
            flat.y = 0f;
            float reach = attack.m_attackType == Attack.AttackType.Area
                ? attack.m_attackRayWidth + attack.m_attackRange
                : attack.m_attackRange;
            // The horizontal gap to the body's surface. For example, a centre 2.0 m away with
            // radius 0.5 gives 1.5, which is eligible for a range of 2.0 because 1.5 is no more
            // than 0.85 x 2.0 = 1.7.
            float d = flat.magnitude - radius;
            // The bearing uses yaw only; both the facing and the offset are flattened, so height
            // difference and pitch do not affect it.
            float bearing = Vector3.Angle(new Vector3(local.transform.forward.x, 0f, local.transform.forward.z), flat);
            // Horizontal swings allow half their angle but at least 10 degrees; every other type
            // allows a fixed 15 degrees.
            float halfAngle = attack.m_attackType == Attack.AttackType.Horizontal
                ? Mathf.Max(10f, attack.m_attackAngle / 2f) : 15f;
            why = "gap " + PilotKit.F(d) + " reach " + PilotKit.F(reach)
                + " angle " + bearing.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
                + " up " + PilotKit.F(centre.y - local.transform.position.y)
                + " pitch " + LookPitch(local).ToString("0", System.Globalization.CultureInfo.InvariantCulture)
                + " chain " + Traverse.Create(attack).Field("m_currentAttackCainLevel").GetValue<int>();
            return d <= reach * 0.85f && bearing <= halfAngle && !_target.IsDead();
        }

        // The swing's rays cast again, cone angle by cone angle, with the
        // first thing each ray meets counted by name
        private static string Rays(Attack attack)
        {
            // Area attacks cast no rays here, so they never produce a logged miss.
            if (MeleeDir == null || attack.m_attackType == Attack.AttackType.Area)
            {
                return null;
            }
            Humanoid attacker = AttackerOf(attack);
            object[] args = { null, Vector3.zero };
            MeleeDir.Invoke(attack, args);
            Transform origin = args[0] as Transform;
            Vector3 dir = (Vector3)args[1];
            if (origin == null)
            {
                return "no origin";
            }
            Vector3 o = origin.position
                + Vector3.up * attack.m_attackHeight
                + attacker.transform.right * attack.m_attackOffset;
            Vector3 d = attacker.transform.InverseTransformDirection(dir);
            // Rays hit only the layers listed here; anything on other layers is invisible to this
            // check.
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece",
                "piece_nonsolid", "terrain", "character", "character_net", "character_ghost",
                "hitbox", "character_noenv", "vehicle");
            Dictionary<string, int> first = new();
            bool inRange = false;
            float half = attack.m_attackAngle / 2f;
            // Each cast keeps at most 64 hits; any further hits are dropped.
            RaycastHit[] buf = new RaycastHit[64];
            for (float ang = -half; ang <= half; ang += 4f)
            {
                Quaternion q = attack.m_attackType == Attack.AttackType.Horizontal ? Quaternion.Euler(0f, -ang, 0f)
                    : Quaternion.Euler(ang, 0f, 0f);
                Vector3 rd = attacker.transform.TransformDirection(q * d);
                // With a ray width, a sphere cast shortened by that width is used; otherwise a
                // plain ray at the full range.
                int hits = attack.m_attackRayWidth > 0f
                    ? Physics.SphereCastNonAlloc(o, attack.m_attackRayWidth, rd, buf,
                        Mathf.Max(0f, attack.m_attackRange - attack.m_attackRayWidth), mask, QueryTriggerInteraction.Ignore)
                    : Physics.RaycastNonAlloc(o, rd, buf, attack.m_attackRange, mask, QueryTriggerInteraction.Ignore);
                string name = "nothing";
                float nearest = float.MaxValue;
                // For each angle, only the nearest hit that is not the attacker is named; an angle
                // with no such hit is counted as "nothing".
                for (int i = 0; i < hits; i++)
                {
                    Collider c = buf[i].collider;
                    if (c == null || c.gameObject == attacker.gameObject)
                    {
                        continue;
                    }
                    // Maps the collider to the object that owns it, so a hit on a child collider
                    // is credited to its owner.
                    GameObject go = Projectile.FindHitObject(c);
                    if (go == attacker.gameObject)
                    {
                        continue;
                    }
                    // The target counts as in the rays if any hit belongs to it, even when
                    // something nearer was the first thing met.
                    if (go == _target.gameObject)
                    {
                        inRange = true;
                    }
                    if (buf[i].distance < nearest)
                    {
                        nearest = buf[i].distance;
                        name = go.name + "/" + c.name + "@" + LayerMask.LayerToName(c.gameObject.layer);
                    }
                }
                first[name] = first.TryGetValue(name, out int n) ? n + 1 : 1;
            }
            System.Text.StringBuilder sb = new();
            // The aim angle is derived from dir.y through asin, clamped to guard against values
            // just outside the range -1 to 1.
            sb.Append("aim ").Append(PilotKit.F(Mathf.Asin(Mathf.Clamp(dir.y, -1f, 1f)) * Mathf.Rad2Deg))
                .Append(" start ").Append(PilotKit.F(o.y - attacker.transform.position.y))
                .Append(" range ").Append(PilotKit.F(attack.m_attackRange))
                .Append(" width ").Append(PilotKit.F(attack.m_attackRayWidth))
                .Append(" angle ").Append(PilotKit.F(attack.m_attackAngle))
                .Append(" maxY ").Append(PilotKit.F(attack.m_maxYAngle))
                .Append(" low ").Append(PilotKit.F(attack.m_attackHeightChar1)).Append('/').Append(PilotKit.F(attack.m_attackHeightChar2))
                .Append(" extra ").Append(PilotKit.F(attack.m_attackRayWidthCharExtra))
                .Append(" target in rays ").Append(inRange ? "yes" : "no").Append(" first:");
            foreach (KeyValuePair<string, int> kv in first)
            {
                sb.Append(' ').Append(kv.Key).Append('x').Append(kv.Value);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Removes every spawned floor piece and target, and forgets the target so the patches stop
        /// recording against it.
        /// </summary>
        internal static void Clear()
        {
            foreach (GameObject go in Spawned)
            {
                PilotKit.Remove(go);
            }
            Spawned.Clear();
            _target = null;
        }

        /// <summary>
        /// Shared by Floor, Make and Clear; it is internal, so other code can register objects here
        /// for Clear to remove.
        /// </summary>
        internal static readonly List<GameObject> Spawned = new();

        // A Greydwarf, or a Boar for the small targets, with health to spare
        private static Character Make(string target)
        {
            // "small" selects a Boar, "still" freezes the body, and a "ledge" prefix spawns at
            // LedgeAhead. Other still targets spawn 1.7 m ahead and moving ones 4 m ahead.
            bool small = target.Contains("small");
            bool still = target.Contains("still");
            GameObject go = PilotKit.Spawn(small ? "Boar" : "Greydwarf",
                PilotKit.Ahead(target.StartsWith("ledge", StringComparison.Ordinal) ? LedgeAhead : still ? 1.7f : 4f, 0f), 1);
            if (go == null)
            {
                return null;
            }
            Spawned.Add(go);
            Character c = go.GetComponent<Character>();
            // Very high health keeps the target alive for every swing of the case.
            c.SetMaxHealth(100000f);
            c.SetHealth(100000f);
            // Server targets return here, before the still handling, so their AI and rigidbody are
            // left as they are.
            if (target.StartsWith("server", StringComparison.Ordinal))
            {
                // Remote body on this in-process server, so the hit is decided
                // against a position that is never the observed one
                PilotKit.HandToServer(go);
                return c;
            }
            if (still)
            {
                // Standing, not pacing: an idle AI turns about and steps away,
                // out from under the fixed aim
                BaseAI ai = go.GetComponent<BaseAI>();
                if (ai != null)
                {
                    ai.enabled = false;
                }
                Rigidbody rb = go.GetComponent<Rigidbody>();
                if (rb != null)
                {
                    // A reaction to the swing must not move or turn it
                    rb.constraints = RigidbodyConstraints.FreezeAll;
                }
            }
            return c;
        }

        private static bool Arm(TestPilot.Check c, string[] w)
        {
            Player p = PilotKit.Me;
            // The bag is emptied first, so unarmed cases really have nothing equipped.
            PilotKit.ClearBag();
            if (w[1].Length == 0)
            {
                return true;
            }
            ItemDrop.ItemData main = PilotKit.Give(w[1], 1, 3);
            if (main == null)
            {
                c.Skip("no item " + w[1]);
                return false;
            }
            p.EquipItem(main, true);
            if (w.Length > 2)
            {
                ItemDrop.ItemData off = PilotKit.Give(w[2], 1, 3);
                // A missing off-hand item or a failed off-hand equip skips the whole case instead
                // of testing a single weapon.
                if (off == null || !DualWield.EquipOffHand(p, off, false))
                {
                    c.Skip("could not dual wield " + w[2]);
                    return false;
                }
            }
            return true;
        }

        // Faces the target flat and holds the given pitch
        private static void Aim(Player p, float pitch)
        {
            if (_target == null)
            {
                return;
            }
            Vector3 flat = _target.transform.position - p.transform.position;
            flat.y = 0f;
            // When the target is almost exactly above or below the player, the flat direction is
            // too short to define a yaw, so the aim is left unchanged.
            if (flat.sqrMagnitude < 0.0001f)
            {
                return;
            }
            Quaternion yaw = Quaternion.LookRotation(flat.normalized);
            LookYaw(p) = yaw;
            LookPitch(p) = pitch;
            p.SetMouseLook(Vector2.zero);
            // The body is turned only between attacks; during a swing only the look direction
            // follows the target.
            if (!p.InAttack())
            {
                p.transform.rotation = yaw;
            }
        }

        // Walks after a local moving target that got away
        private static void Chase(Player p, string target)
        {
            if (_target == null || !target.Contains("moving") || target.StartsWith("server", StringComparison.Ordinal))
            {
                return;
            }
            Vector3 to = _target.transform.position - p.transform.position;
            to.y = 0f;
            // Walks only when the target is more than 2.2 m away; the direction is given in the
            // player's local frame.
            if (to.magnitude > 2.2f)
            {
                p.SetControls(p.transform.InverseTransformDirection(to.normalized),
                    false, false, false, false, false, false, false, false, false, false, false);
            }
        }

        private static IEnumerator Case(TestPilot.Check c, string[] w, string target, float[] pitches, int swings)
        {
            Player p = PilotKit.Me;
            Clear();
            // Waits up to 5 s for any previous attack or dodge to end, so it cannot spill into
            // this case.
            for (float busy = 0f; (p.InAttack() || p.InDodge()) && busy < 5f; busy += Time.deltaTime)
            {
                yield return null;
            }
            yield return new WaitForSeconds(0.3f);
            // Moves the player back only if they have drifted more than 1 m from the arena.
            if (_arena != Vector3.zero && Vector3.Distance(p.transform.position, _arena) > 1f)
            {
                Place(p, _arena);
            }
            LookYaw(p) = Quaternion.identity;
            p.transform.rotation = Quaternion.identity;
            Sweep();
            bool ledge = target.StartsWith("ledge", StringComparison.Ordinal);
            if (target.StartsWith("floor", StringComparison.Ordinal) || ledge)
            {
                Floor(p, ledge);
                yield return new WaitForSeconds(0.8f);
                Vector3 at = p.transform.position;
                // Reported as "yes" only when the player is not on a ship and is more than 0.3
                // above the generated ground.
                c.Put("on_floor", p.GetStandingOnShip() == null
                    && at.y > WorldGenerator.instance.GetHeight(at.x, at.z) + 0.3f ? "yes" : "no");
                if (ledge)
                {
                    c.Put("ledge_drop", PilotKit.F(_ledgeDrop));
                }
            }
            if (!Arm(c, w))
            {
                yield break;
            }
            yield return new WaitForSeconds(0.5f);
            _target = Make(target);
            if (!c.Expect(_target != null, "no target"))
            {
                yield break;
            }
            // Moving targets get longer to settle before the first swing.
            yield return new WaitForSeconds(target.Contains("moving") ? 2.5f : 1f);
            Tally all = new();
            System.Text.StringBuilder per = new();
            foreach (float pitch in pitches)
            {
                string deg = pitch.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
                Tally tally = new();
                // The patches now record into this pitch's tally.
                _tally = tally;
                float startHealth = _target.GetHealth();
                int started = 0;
                // Stops after the required number of swings have started, or after 30 s counting
                // both frame time and settle time.
                for (float waited = 0f; started < swings && waited < 30f; waited += Time.deltaTime)
                {
                    Aim(p, pitch);
                    p.AddStamina(1000f);
                    Chase(p, target);
                    if (!p.InAttack() && p.StartAttack(null, false))
                    {
                        started++;
                        float settle = 0f;
                        // Holds for at least 0.35 s and until the attack ends, but never longer
                        // than 3 s.
                        while ((settle < 0.35f || p.InAttack()) && settle < 3f)
                        {
                            Aim(p, pitch);
                            Chase(p, target);
                            yield return null;
                            settle += Time.deltaTime;
                        }
                        waited += settle;
                    }
                    yield return null;
                }
                // Lets the last swing finish before the tally is read, capped at 3 s.
                for (float tail = 0f; p.InAttack() && tail < 3f; tail += Time.deltaTime)
                {
                    Aim(p, pitch);
                    yield return null;
                }
                // A remote session waits longer before the counters and the target's health are
                // read.
                yield return new WaitForSeconds(PilotKit.Remote ? 1.5f : 0.4f);
                tally.Swings = started;
                tally.HealthLost = startHealth - _target.GetHealth();
                // Unsetting the tally stops recording between pitches.
                _tally = null;
                per.Append('p').Append(deg).Append(": ")
                    .Append(tally.LandedEligible).Append('/').Append(tally.Eligible)
                    .Append(" (trig ").Append(tally.Triggers)
                    .Append(", any ").Append(tally.Landed)
                    .Append(", hp ").Append(PilotKit.F(tally.HealthLost))
                    .Append(tally.Short > 0 ? ", short " + tally.Short : "")
                    .Append(") ");
                all.Swings += tally.Swings;
                all.Triggers += tally.Triggers;
                all.Eligible += tally.Eligible;
                all.Landed += tally.Landed;
                all.LandedEligible += tally.LandedEligible;
                all.Short += tally.Short;
                all.HealthLost += tally.HealthLost;
                // The case log keeps only the first six misses across all pitches.
                foreach (string miss in tally.Misses)
                {
                    if (all.Misses.Count < 6)
                    {
                        all.Misses.Add("p" + deg + " " + miss);
                    }
                }
                // Each pitch tally is added under four keys; the pitch key gets a "server" prefix
                // for server targets so their totals stay separate.
                Add((target.StartsWith("server", StringComparison.Ordinal) ? "server " : "") + "pitch " + deg, tally);
                Add("weapon " + w[0], tally);
                Add("target " + target, tally);
                Add("all", tally);
            }
            c.Put("per_pitch", per.ToString().Trim());
            c.Put("swings", all.Swings);
            c.Put("triggers", all.Triggers);
            c.Put("eligible", all.Eligible);
            c.Put("landed_eligible", all.LandedEligible);
            c.Put("landed_any", all.Landed);
            c.Put("rays_short", all.Short);
            c.Put("health_lost", PilotKit.F(all.HealthLost));
            // The percentage of eligible swings that landed; for example 9 of 12 gives 75%. It is
            // n/a when no swing was eligible.
            c.Put("hit_rate", all.Eligible > 0
                ? (100f * all.LandedEligible / all.Eligible).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%"
                : "n/a");
            for (int i = 0; i < all.Misses.Count; i++)
            {
                c.Put("miss_" + i, all.Misses[i]);
            }
            c.Expect(all.Triggers > 0, "no swing reached its hit moment");
            int missed = all.Eligible - all.LandedEligible;
            // The case fails when any eligible swing did not land; short swings are not counted
            // here because they were moved out of Eligible.
            c.Expect(all.Eligible == 0 || all.LandedEligible == all.Eligible,
                missed + " of " + all.Eligible + " swings that should have hit did not");
            Clear();
        }

        /// <summary>
        /// Only these four counters are summed into Totals; swings, short swings and health lost
        /// stay in the per-case results.
        /// </summary>
        private static void Add(string key, Tally t)
        {
            if (!Totals.TryGetValue(key, out Tally sum))
            {
                sum = new Tally();
                Totals[key] = sum;
            }
            sum.Eligible += t.Eligible;
            sum.LandedEligible += t.LandedEligible;
            sum.Triggers += t.Triggers;
            sum.Landed += t.Landed;
        }

        private static void Sum(TestPilot.Check c)
        {
            // Ordinal key order keeps the summary lines in the same order on every run.
            foreach (KeyValuePair<string, Tally> kv in Totals.OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                Tally t = kv.Value;
                string rate = t.Eligible > 0
                    ? (100f * t.LandedEligible / t.Eligible).ToString("0", System.Globalization.CultureInfo.InvariantCulture)
                    : "-";
                c.Put(kv.Key, t.LandedEligible + "/" + t.Eligible + " (" + rate + "%), triggers " + t.Triggers);
            }
            if (Totals.TryGetValue("all", out Tally total))
            {
                c.Note("landed " + total.LandedEligible + " of " + total.Eligible + " swings that should have hit");
            }
        }

        internal static void SetArena(Vector3 at)
        {
            _arena = at;
        }

        /// <summary>
        /// Lets other code set the body that the patches count against.
        /// </summary>
        internal static Character Target
        {
            get => _target;
            set => _target = value;
        }

        // Back to the arena, facing north, with the area cleared
        internal static void Home(Player p)
        {
            if (_arena != Vector3.zero)
            {
                Place(p, _arena);
            }
            LookYaw(p) = Quaternion.identity;
            p.transform.rotation = Quaternion.identity;
            Sweep();
        }

        /// <summary>
        /// Swings at a fixed pitch without chasing. It stops after the required number of swings,
        /// after 40 s, or as soon as stop returns true. The caller must set the target first. Each
        /// swing adds a fixed 0.35 s to the time limit, whatever the swing actually took.
        /// </summary>
        internal static IEnumerator Swing(Tally tally, int swings, float pitch, Func<bool> stop = null)
        {
            Player p = PilotKit.Me;
            _tally = tally;
            int started = 0;
            for (float waited = 0f; started < swings && waited < 40f && (stop == null || !stop()); waited += Time.deltaTime)
            {
                Aim(p, pitch);
                p.AddStamina(1000f);
                if (!p.InAttack() && p.StartAttack(null, false))
                {
                    started++;
                    for (float settle = 0f; (settle < 0.35f || p.InAttack()) && settle < 3f; settle += Time.deltaTime)
                    {
                        Aim(p, pitch);
                        yield return null;
                    }
                    waited += 0.35f;
                }
                yield return null;
            }
            yield return new WaitForSeconds(PilotKit.Remote ? 1.5f : 0.4f);
            tally.Swings = started;
            _tally = null;
        }

        /// <summary>
        /// One set of counters for a pitch, a case or a total. Eligible excludes swings moved to
        /// Short, and LandedEligible never exceeds Eligible within a single tally.
        /// </summary>
        internal sealed class Tally
        {
            internal int Swings;
            internal int Triggers;
            internal int Eligible;
            internal int Landed;
            internal int LandedEligible;
            internal int Short;
            internal float HealthLost;
            internal readonly List<string> Misses = new();
        }
    }
