/*
 * Turns one pickaxe strike on a rock deposit into a paced series of automatic hits. Harmony
 * postfixes on the Damage methods of MineRock5, MineRock and Destructible hand each finished
 * player hit to AfterHit, which checks the setting, the optional key, the tool and its tier, and
 * then stores the target in static state. A postfix on Player.Update calls Run for the local
 * player on every frame. Run ends the work on any leaving condition, spaces hits by Step, and
 * picks the nearest standing hit area, or for a lone rock either that rock or the nearest standing
 * one of the same prefab. HitOnce builds a HitData and calls the target's own Damage with _auto
 * set, so the postfixes only record whether it was refused. A lone rock whose spawnWhenDestroyed
 * is a vein is followed into that vein once it breaks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    ///     Striking a deposit with a pickaxe goes on mining the rest of it, one hit at a time, rather than stopping at
    ///     the piece the point hit.
    /// </summary>
    /// <remarks>
    ///     <para>
    ///         Every hit runs the game's own damage code on the deposit, so the tool tier, the drops, the effects and
    ///         the skill gain are the game's own rather than re-implemented.
    ///     </para>
    ///     <para>
    ///         A lone rock that breaks open into a vein is followed into that vein. Otherwise, once a lone rock is gone,
    ///         the nearest standing rock of the same kind within reach is mined next.
    ///     </para>
    /// </remarks>
    [HarmonyPatch]
    internal static class VeinMining
    {
        internal static Synced<bool> Enabled;
        internal static Synced<float> Radius;
        internal static Synced<int> StaminaPercent;
        internal static PlayerOption<string> Key;

        internal const string Hold = "Hold the alternate key";
        internal const string Always = "Always";

        /// <summary>No faster than one hit per this, so a deposit of any size cannot blow through every stamina bar at once.</summary>
        internal const float Step = 0.25f;

        /// <summary>At most this many hits for one run of vein mining.</summary>
        internal const int MostHits = 400;

        /// <summary>How many times one lone rock may be struck before the vein moves on to the next of its kind.</summary>
        internal const int LoneMostHits = 40;

        /// <summary>How long to wait for what a broken rock spawned before giving up on it.</summary>
        internal const float BreakWait = 2f;

        #region State

        /// <summary>The piece being worked, or <see langword="null"/> when idle.</summary>
        private static Component _rock;

        /// <summary>The tool in use - worn down a little with every swing.</summary>
        private static ItemDrop.ItemData _tool;
        /// <summary>
        /// Game time before which Run will not make its next hit.
        /// </summary>
        private static float _next;
        /// <summary>
        /// Automatic hits in this run, checked against MostHits.
        /// </summary>
        private static int _hits;
        /// <summary>
        /// Chunks counted as broken in this run, reported in the log and in Status.
        /// </summary>
        private static int _broken;
        /// <summary>
        /// Hits on the current piece only, checked against LoneMostHits and reset whenever the
        /// target changes.
        /// </summary>
        private static int _onTarget;

        /// <summary>The piece being worked is a lone rock rather than a vein.</summary>
        private static bool _single;
        /// <summary>
        /// Prefab name of the current piece; NextOfKind only moves to rocks with the same name.
        /// </summary>
        private static string _kind;

        /// <summary>What the piece struck may become - followed only when the rock actually gives way.</summary>
        private static string _into;
        /// <summary>
        /// Where the lone rock stood when it was picked, used as the centre when searching for what
        /// it broke into.
        /// </summary>
        private static Vector3 _wholeAt;

        /// <summary>Until when to wait for what the rock breaks open into to appear.</summary>
        private static float _intoUntil;

        /// <summary>Set while the mod is making its own hits on a piece, so those are not counted again as player strikes.</summary>
        private static bool _auto;
        /// <summary>
        /// Set by AfterHit when an automatic hit's original Damage did not run; HitOnce turns that
        /// into a stop.
        /// </summary>
        private static bool _refused;
        /// <summary>
        /// True when the run began in hold mode, so letting go of the key ends it.
        /// </summary>
        private static bool _needKey;

        /// <summary>Whether the starting message has been shown this session.</summary>
        private static bool _toldStart;

        /// <summary>
        /// Keeps the notice that the server has this turned off to one showing.
        /// </summary>
        private static bool _toldServerOff;

        /// <summary>Reused by each search for the nearest area still standing.</summary>
        private static readonly List<Collider> Areas = new();

        /// <summary>Reused between checks, since this runs on every hit.</summary>
        private static readonly Collider[] Near = new Collider[256];


        /// <summary>
        /// Private fields read by reflection; when one cannot be found it stays null and Gather
        /// collects nothing for that kind of deposit.
        /// </summary>
        private static readonly FieldInfo BigAreas = AccessTools.Field(typeof(MineRock5), "m_hitAreas");
        private static readonly Type BigAreaType = AccessTools.Inner(typeof(MineRock5), "HitArea");
        private static readonly FieldInfo BigCollider = BigAreaType != null ? AccessTools.Field(BigAreaType, "m_collider") : null;
        private static readonly FieldInfo SmallAreas = AccessTools.Field(typeof(MineRock), "m_hitAreas");

        /// <summary>Pieces mined at but still standing, so moving on to an equal never passes one straight back.</summary>
        private static readonly HashSet<Destructible> Skipped = new();

        /// <summary>When a stop message was last shown, so they are not repeated within three seconds.</summary>
        private static float _toldAt = -100f;

        #endregion

        internal static bool On => Enabled != null && Enabled.Value;

        internal static bool Busy => _rock != null;

        /// <summary>
        /// Any value other than Always, compared case-insensitively, counts as hold mode, and so
        /// does an unset Key.
        /// </summary>
        internal static bool HoldMode => Key == null || !string.Equals(Key.Value, Always, StringComparison.OrdinalIgnoreCase);

        internal static float Reach()
        {
            if (Radius == null) return 8f;
            // Defaults to 8 m before the setting exists and is clamped to 2–20: a setting of 30
            // gives 20.
            return Mathf.Clamp(Radius.Value, 2f, 20f);
        }

        internal static float StaminaShare()
        {
            if (StaminaPercent == null) return 0.5f;
            // A percentage clamped to 0–200 and turned into a factor: 150 gives 1.5, and 0 makes
            // every automatic hit free.
            return Mathf.Clamp(StaminaPercent.Value, 0, 200) / 100f;
        }

        private static bool AltHeld()
        {
            return Keys.Button("AltPlace") || Keys.Button("JoyAltKeys");
        }

        #region Hits

        /// <summary>
        /// Running last means this sees the result of every other patch; __runOriginal is false
        /// when a prefix skipped the game's Damage.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(MineRock5), "Damage")]
        private static void BigHit(MineRock5 __instance, HitData hit, bool __runOriginal)
        {
            // A null instance is passed with tier 0, and AfterHit then drops it on its own null
            // check.
            AfterHit(__instance, __instance is not null ? __instance.m_minToolTier : 0, hit, __runOriginal);
        }

        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(MineRock), "Damage")]
        private static void SmallHit(MineRock __instance, HitData hit, bool __runOriginal)
        {
            AfterHit(__instance, __instance is not null ? __instance.m_minToolTier : 0, hit, __runOriginal);
        }

        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(Destructible), "Damage")]
        private static void LoneHit(Destructible __instance, HitData hit, bool __runOriginal)
        {
            // Player hits on a Destructible only start a run on a pickaxe-only rock, while
            // automatic hits skip the test so that a refusal is still recorded.
            if (!_auto && !PickaxeOnly(__instance)) return;
            AfterHit(__instance, __instance is not null ? __instance.m_minToolTier : 0, hit, __runOriginal);
        }

        /// <summary>A plain rock that only a pickaxe can break - not a tree, a build piece, a creature or anything else.</summary>
        internal static bool PickaxeOnly(Destructible target)
        {
            // Only Default destructibles qualify, and the rock must take pickaxe damage without
            // taking chop damage, which keeps trees and stumps out.
            if (target == null || target.m_destructibleType != DestructibleType.Default) return false;
            if (!Takes(target.m_damages.m_pickaxe) || Takes(target.m_damages.m_chop)) return false;

            GameObject go = target.gameObject;
            // Anything that is part of a build piece or a character, or that carries a tree, log,
            // spawner, container or pickable component, is ruled out.
            if (go.GetComponentInParent<Piece>() != null
                || go.GetComponentInParent<Character>() != null
                || go.GetComponent<TreeBase>() != null
                || go.GetComponent<TreeLog>() != null
                || go.GetComponent<SpawnArea>() != null
                || go.GetComponent<Container>() != null
                || go.GetComponent<Pickable>() != null)
            {
                return false;
            }

            return true;
        }

        private static bool Takes(HitData.DamageModifier modifier)
        {
            // Every modifier other than Immune or Ignore counts, so even a very resistant rock
            // takes the damage.
            return modifier != HitData.DamageModifier.Immune && modifier != HitData.DamageModifier.Ignore;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "Update")]
        private static void PlayerTick(Player __instance)
        {
            // The plain reference test also lets through a rock whose Unity object has been
            // destroyed, and Run's own null checks catch that case.
            if (_rock is null || __instance == null || __instance != Player.m_localPlayer) return;

            try
            {
                Run(__instance);
            }
            catch (Exception e)
            {
                Plugin.Detail($"Vein mining stopped on an error: {e.Message}");
                Stop(null);
            }
        }

        private static void AfterHit(Component rock, int minTier, HitData hit, bool ran)
        {
            // The mod's own hits only report whether the game accepted them and never start a new
            // run.
            if (_auto)
            {
                if (!ran) _refused = true;
                return;
            }

            Player player = Player.m_localPlayer;
            // Only hits the game actually processed, made with the Pickaxes skill by the local
            // player, can begin a run.
            if (!ran || rock == null || hit == null || player == null
                || hit.m_skill != Skills.SkillType.Pickaxes || hit.GetAttacker() != player)
            {
                return;
            }

            if (!On)
            {
                // Only shown when the player's local setting is on while the synced value is off.
                if (!_toldServerOff && Enabled != null && Enabled.LocalValue)
                {
                    _toldServerOff = true;
                    player.Message(MessageHud.MessageType.Center, Loc.T("vein_server_off"), 0, null, false);
                    Plugin.Log.LogInfo("Vein mining is on in your own settings, but the server you are on has it off, so each hit only breaks what it hits.");
                }
                return;
            }

            // A strike on the piece already being worked leaves the run going rather than
            // restarting its counters.
            if (rock == _rock) return;

            bool hold = HoldMode;
            // In hold mode the key has to be down at the moment of the strike.
            if (hold && !AltHeld()) return;

            ItemDrop.ItemData tool = player.GetCurrentWeapon();
            if (!CanUse(tool, minTier) || StonePickaxeLimit.Refuses(tool, rock)) return;

            _rock = rock;
            _tool = tool;
            _needKey = hold;
            _hits = 0;
            _broken = 0;
            _onTarget = 0;
            _single = rock is Destructible;
            _kind = Utils.GetPrefabName(rock.gameObject);
            Follow(rock);
            Skipped.Clear();
            _refused = false;
            // The first automatic hit comes no sooner than Step after the player's own strike.
            _next = Time.time + Step;

            if (!_toldStart)
            {
                _toldStart = true;
                player.Message(MessageHud.MessageType.TopLeft, Loc.T(hold ? "vein_start_hold" : "vein_start"), 0, null, false);
            }

            Plugin.Detail($"Vein mining started on {Utils.GetPrefabName(rock.gameObject)} within {Reach():0.#} m.");
        }

        /// <summary>
        /// Returns true only for a pickaxe with durability left when it wears, a tool tier at least
        /// minTier, and, on a tiered rock, no world-level lock against a tool from a lower world
        /// level; for example, a tier 1 pickaxe on a rock needing tier 2 returns false.
        /// </summary>
        internal static bool CanUse(ItemDrop.ItemData tool, int minTier)
        {
            if (tool?.m_shared == null || tool.m_shared.m_skillType != Skills.SkillType.Pickaxes) return false;
            if (tool.m_shared.m_useDurability && tool.m_durability <= 0f) return false;
            if (tool.m_shared.m_toolTier < minTier) return false;

            if (minTier > 0 && tool.m_worldLevel < Game.m_worldLevel
                && ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.WorldLevelLockedTools))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Logs only if a run was active, then clears the target and related state; _hits, _broken
        /// and _next are left alone because the next start sets them again.
        /// </summary>
        internal static void Stop(string why = null)
        {
            if (_rock is not null)
            {
                Plugin.Detail($"Vein mining ended after {_hits} hits and {_broken} chunks" + (why != null ? ": " + why : "."));
            }

            _rock = null;
            _tool = null;
            _needKey = false;
            _refused = false;
            _single = false;
            _kind = null;
            _into = null;
            _intoUntil = 0f;
            _onTarget = 0;
            Skipped.Clear();
            Areas.Clear();
        }

        #endregion

        #region Breaking open

        private static void Follow(Component rock)
        {
            // _into gets a name only when the rock spawns something with MineRock5 or MineRock on
            // it; a null rock leaves nothing to follow and puts _wholeAt at the origin.
            GameObject spawns = (rock as Destructible)?.m_spawnWhenDestroyed;
            _into = spawns != null && (spawns.GetComponent<MineRock5>() != null || spawns.GetComponent<MineRock>() != null)
                ? spawns.name
                : null;
            _wholeAt = rock != null ? rock.transform.position : Vector3.zero;
            _intoUntil = 0f;
        }

        /// <summary>
        ///     Whether the lone rock broke open into a vein - if it did and that vein is found, the mining moves on to it;
        ///     while it has not appeared yet, this waits.
        /// </summary>
        private static bool BrokeOpen()
        {
            // With nothing to follow, or the rock still standing, Run goes on to Current as usual.
            if (_into == null || Standing(_rock as Destructible)) return false;

            Component inside = Inside();
            if (inside != null)
            {
                Plugin.Detail($"Vein mining: {_kind} broke open into {_into}, so it goes on mining that.");
                _rock = inside;
                _kind = _into;
                _single = false;
                _into = null;
                _onTarget = 0;
                _broken++;
                Skipped.Clear();
                return true;
            }

            // The first call that finds nothing starts a BreakWait window, and returning true
            // makes Run skip its hit until the vein shows up or the window runs out.
            if (_intoUntil <= 0f) _intoUntil = Time.time + BreakWait;
            if (Time.time < _intoUntil) return true;

            // Once the window has run out, the vein is no longer looked for and Current moves on
            // to the next rock of the same kind.
            _into = null;
            return false;
        }

        private static Component Inside()
        {
            // Searches every layer within Reach around where the rock stood, ignoring triggers.
            int count = Physics.OverlapSphereNonAlloc(_wholeAt, Reach(), Near, -1, QueryTriggerInteraction.Ignore);
            Component best = null;
            float bestDistance = float.MaxValue;

            for (int i = 0; i < count; i++)
            {
                Collider collider = Near[i];
                // Clearing each slot stops the shared buffer from holding on to colliders after
                // the search.
                Near[i] = null;
                if (collider == null) continue;

                MineRock5 big = collider.GetComponentInParent<MineRock5>();
                // A MineRock5 parent is preferred over a MineRock one.
                Component rock = big != null ? big : collider.GetComponentInParent<MineRock>();
                if (rock == null || Utils.GetPrefabName(rock.gameObject) != _into) continue;

                float distance = Vector3.Distance(rock.transform.position, _wholeAt);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = rock;
                }
            }

            // The nearest match must lie within 1 m of the old rock: at 0.4 m it is taken, while
            // at 1.5 m nothing is, even though it is the closest.
            return best != null && bestDistance <= 1f ? best : null;
        }

        #endregion

        #region Working

        private static void Tell(Player player, string key)
        {
            // At most one message every 3 seconds; starting _toldAt at -100 lets the first message
            // through.
            if (Time.time - _toldAt <= 3f) return;
            _toldAt = Time.time;
            player.Message(MessageHud.MessageType.TopLeft, Loc.T(key), 0, null, false);
        }

        private static void Run(Player player)
        {
            // For a vein, the Unity null check is true once the deposit's object is destroyed; a
            // lone rock that has gone is handled in Current instead.
            if (!On || (!_single && _rock == null))
            {
                Stop("the deposit is gone or the setting is off");
                return;
            }

            if (player.IsDead() || player.InPlaceMode() || player.IsTeleporting() || player.InBed() || player.IsAttached())
            {
                Stop("the player stopped");
                return;
            }

            if (player.GetCurrentWeapon() != _tool)
            {
                Stop("the pickaxe was put away");
                return;
            }

            if (_needKey && !AltHeld())
            {
                Stop("the key was let go");
                return;
            }

            // The leaving checks above run on every frame, but a hit waits for Step and for any
            // swing or dodge to finish.
            if (Time.time < _next || player.InAttack() || player.InDodge()) return;
            _next = Time.time + Step;

            // 400 hits at least 0.25 s apart is at least 100 s of work on one run.
            if (_hits >= MostHits)
            {
                Stop("it reached the most hits for one deposit");
                return;
            }

            Destructible lone = null;
            if (_single)
            {
                if (BrokeOpen()) return;

                lone = Current(player);
                if (lone == null)
                {
                    Stop("nothing of that kind is left close by");
                    return;
                }
            }

            // The tier to meet comes from whatever is being hit right now, since a lone run can
            // move from rock to rock.
            int minTier;
            if (lone != null) minTier = lone.m_minToolTier;
            else if (_rock is MineRock5 big) minTier = big.m_minToolTier;
            else if (_rock is MineRock small) minTier = small.m_minToolTier;
            else minTier = 0;

            if (!CanUse(_tool, minTier))
            {
                // Only running out of durability gets a message; any other reason ends the run
                // without one.
                if (_tool.m_shared.m_useDurability && _tool.m_durability <= 0f) Tell(player, "vein_stop_worn");
                Stop("the pickaxe cannot go on");
                return;
            }

            bool anyLeft = true;
            // anyLeft only changes for veins, so a lone rock out of reach is always reported as
            // walked away.
            Collider area = lone != null ? LoneArea(player, lone) : Nearest(player, out anyLeft);
            if (area == null)
            {
                Stop(anyLeft ? "the player walked away" : "the deposit is mined out");
                return;
            }

            Vector3 point = area.bounds.center;
            // The ward check is made at the centre of the area about to be struck.
            if (!PrivateArea.CheckAccess(point, 0f, false, false))
            {
                Tell(player, "vein_stop_ward");
                Stop("a ward is in the way");
                return;
            }

            Attack attack = _tool.m_shared.m_attack;
            // The cost is checked up front but only spent after the hit goes through, so a refused
            // hit costs nothing.
            float stamina = StaminaCost(player, attack);
            if (stamina > 0f && !player.HaveStamina(stamina))
            {
                Tell(player, "vein_stop_stamina");
                Stop("out of stamina");
                return;
            }

            if (!HitOnce(player, area, attack, point))
            {
                Stop("the hit was turned away");
                return;
            }

            if (stamina > 0f) player.UseStamina(stamina);

            if (_tool.m_shared.m_useDurability)
            {
                // Each hit drains m_useDurabilityDrain times the game's durability rate, floored
                // at 0: 100 durability with a drain of 1 at rate 1 leaves 99.
                _tool.m_durability = Mathf.Max(0f, _tool.m_durability - _tool.m_shared.m_useDurabilityDrain * Game.m_durabilityRate);
            }

            player.RaiseSkill(Skills.SkillType.Pickaxes, attack != null ? attack.m_raiseSkillAmount : 1f);
            player.AddNoise(attack != null ? attack.m_attackHitNoise : 10f);
            _hits++;
            _onTarget++;
        }

        /// <summary>
        /// Scales the attack's stamina by equipment and status effects, then takes off up to 33%
        /// with skill, and finally applies StaminaShare: 10 stamina with no modifiers and a skill
        /// factor of 0.5 gives 10 - 1.65 = 8.35, and at a 0.5 share that becomes 4.175.
        /// </summary>
        internal static float StaminaCost(Player player, Attack attack)
        {
            if (attack == null || attack.m_attackStamina <= 0f) return 0f;

            float cost = attack.m_attackStamina * (1f + player.GetEquipmentAttackStaminaModifier());
            player.GetSEMan().ModifyAttackStaminaUsage(cost, ref cost, true);
            cost -= cost * 0.33f * player.GetSkillFactor(Skills.SkillType.Pickaxes);
            return Mathf.Max(0f, cost) * StaminaShare();
        }

        private static bool HitOnce(Player player, Collider area, Attack attack, Vector3 point)
        {
            // Fills in what the game reads from a swing: tool tier, quality and world level, skill
            // level, damage scaled by a random skill roll and by the attack's multiplier, and the
            // direction from the player's centre.
            HitData hit = new HitData();
            hit.m_toolTier = (short)_tool.m_shared.m_toolTier;
            hit.m_skillLevel = player.GetSkillLevel(Skills.SkillType.Pickaxes);
            hit.m_itemLevel = (short)_tool.m_quality;
            hit.m_itemWorldLevel = (byte)_tool.m_worldLevel;
            hit.m_skill = Skills.SkillType.Pickaxes;
            hit.m_skillRaiseAmount = attack != null ? attack.m_raiseSkillAmount : 1f;
            hit.m_damage = _tool.GetDamage();
            hit.m_damage.Modify(player.GetRandomSkillFactor(Skills.SkillType.Pickaxes));
            if (attack != null && attack.m_damageMultiplier != 1f) hit.m_damage.Modify(attack.m_damageMultiplier);
            hit.m_point = point;
            hit.m_dir = (point - player.GetCenterPoint()).normalized;
            hit.m_hitCollider = area;
            hit.SetAttacker(player);
            hit.m_hitType = HitData.HitType.PlayerHit;
            player.GetSEMan().ModifyAttack(Skills.SkillType.Pickaxes, ref hit);

            // Taken before the hit so that an area it knocks out can be counted as broken.
            bool wasAlive = Alive(area);
            _refused = false;
            // The finally block clears _auto even if Damage throws, so later player hits are not
            // mistaken for automatic ones.
            _auto = true;
            try
            {
                if (_rock is MineRock5 big) big.Damage(hit);
                else if (_rock is MineRock small) small.Damage(hit);
                else if (_rock is Destructible lone) lone.Damage(hit);
            }
            finally
            {
                _auto = false;
            }

            if (_refused) return false;

            // Veins only: an area that was active before the hit and is gone after it counts as
            // one chunk.
            if (!_single && wasAlive && !Alive(area)) _broken++;
            return true;
        }

        private static bool Alive(Collider area)
        {
            return area != null && area.gameObject.activeInHierarchy && area.enabled;
        }

        private static bool Standing(Destructible target)
        {
            // Standing means the object is active and its ZNetView is still valid.
            if (target == null || !target.gameObject.activeInHierarchy) return false;
            ZNetView view = target.GetComponent<ZNetView>();
            return view != null && view.IsValid();
        }

        #endregion

        #region Finding the next piece

        /// <summary>
        /// Returns the enabled, non-trigger collider of the rock that is closest to the player's
        /// centre, or null when even that one is beyond Reach.
        /// </summary>
        private static Collider LoneArea(Player player, Destructible target)
        {
            Vector3 from = player.GetCenterPoint();
            Collider best = null;
            float bestDistance = float.MaxValue;

            foreach (Collider collider in target.GetComponentsInChildren<Collider>())
            {
                if (collider == null || !collider.enabled || collider.isTrigger) continue;

                float distance = Vector3.Distance(from, collider.bounds.ClosestPoint(from));
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = collider;
                }
            }

            return best != null && bestDistance <= Reach() ? best : null;
        }

        private static Destructible Current(Player player)
        {
            Destructible lone = _rock as Destructible;
            // A destroyed lone rock still passes the plain reference test but equals null under
            // Unity's check, so it is counted as broken here.
            if (_rock is not null && lone == null) _broken++;

            // The current rock is kept while it stands, has taken fewer than LoneMostHits hits and
            // is within reach.
            if (lone != null && Standing(lone) && _onTarget < LoneMostHits && LoneArea(player, lone) != null) return lone;

            // A rock that took LoneMostHits hits and still stands is skipped, so the search cannot
            // hand it straight back.
            if (lone != null && _onTarget >= LoneMostHits) Skipped.Add(lone);

            // The next rock may be null, and Run then stops because nothing of that kind is left
            // close by.
            Destructible next = NextOfKind(player);
            _rock = next;
            _onTarget = 0;
            Follow(next);
            return next;
        }

        private static Destructible NextOfKind(Player player)
        {
            Vector3 from = player.GetCenterPoint();
            float reach = Reach();
            // A candidate must be unskipped, of the same prefab, standing, pickaxe-only and not
            // behind a ward; the closest by bounds within Reach wins.
            int count = Physics.OverlapSphereNonAlloc(from, reach, Near, -1, QueryTriggerInteraction.Ignore);
            Destructible best = null;
            float bestDistance = float.MaxValue;

            for (int i = 0; i < count; i++)
            {
                Collider collider = Near[i];
                Near[i] = null;
                Destructible candidate = collider != null ? collider.GetComponentInParent<Destructible>() : null;
                if (candidate == null || Skipped.Contains(candidate)
                    || Utils.GetPrefabName(candidate.gameObject) != _kind
                    || !Standing(candidate) || !PickaxeOnly(candidate))
                {
                    continue;
                }

                if (!PrivateArea.CheckAccess(collider.bounds.center, 0f, false, false)) continue;

                float distance = Vector3.Distance(from, collider.bounds.ClosestPoint(from));
                if (distance <= reach && distance < bestDistance)
                {
                    bestDistance = distance;
                    best = candidate;
                }
            }

            return best;
        }

        private static void Gather()
        {
            Areas.Clear();

            // Copies the deposit's private hit-area colliders into Areas, for a MineRock5 or a
            // MineRock; anything else leaves Areas empty.
            if (_rock is MineRock5 big && BigAreas != null && BigCollider != null)
            {
                if (BigAreas.GetValue(big) is IList list)
                {
                    foreach (object entry in list)
                    {
                        if (entry == null) continue;
                        if (BigCollider.GetValue(entry) is Collider collider) Areas.Add(collider);
                    }
                }
            }
            else if (_rock is MineRock small && SmallAreas != null)
            {
                if (SmallAreas.GetValue(small) is Collider[] colliders) Areas.AddRange(colliders);
            }
        }

        private static Collider Nearest(Player player, out bool anyLeft)
        {
            // anyLeft becomes true for any live area, even one out of reach, which lets Run tell a
            // player who walked away from a deposit that is mined out.
            anyLeft = false;
            Gather();

            Vector3 from = player.GetCenterPoint();
            float reach = Reach();
            Collider best = null;
            float bestDistance = float.MaxValue;

            foreach (Collider area in Areas)
            {
                if (!Alive(area)) continue;
                anyLeft = true;

                float distance = Vector3.Distance(from, area.bounds.ClosestPoint(from));
                if (distance <= reach && distance < bestDistance)
                {
                    bestDistance = distance;
                    best = area;
                }
            }

            // Areas is cleared after use, so the list keeps no colliders between hits.
            Areas.Clear();
            return best;
        }

        #endregion

        internal static string Status()
        {
            if (_rock == null)
            {
                // When idle, the status shows the settings: on or off, reach, stamina share as a
                // percentage, and the key mode.
                return Loc.T("vein_status_idle",
                    On ? Loc.T("vein_on") : Loc.T("vein_off"),
                    Reach().ToString("0.#"),
                    Mathf.RoundToInt(StaminaShare() * 100f),
                    HoldMode ? Loc.T("vein_key_hold") : Loc.T("vein_key_always"));
            }

            // When busy, it shows the current piece's prefab name, the hits so far and the chunks
            // broken.
            return Loc.T("vein_status_busy", Utils.GetPrefabName(_rock.gameObject), _hits, _broken);
        }
    }
}
