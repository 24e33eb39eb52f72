/*
 * Runs the armour powers of the local wearer. Tick is called each pass: it toggles and saves the
 * ravens, marks the nearest foes on a timer, and refills the ward; it also adds two HUD bars once.
 * Harmony hooks on Character.Damage, RPC_Damage, the SEMan speed and stamina mods and
 * Humanoid.BlockAttack add set lightning, soak damage with the ward, speed running and answer
 * blocks. Killed counts kills toward the high seat. All state lives in static fields for the one
 * local player, and it is cleared on death and when the player is destroyed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using CysaRa.Api;
using UnityEngine;

namespace CysaRa.Content {
    // Odin's Alfödr.
    // Hugin and Munin: while the ravens fly, the nearest foes in range are
    // marked on a timer, and the wearer's blows mark what they hit.
    // Runatal: a set's hits carry extra lightning.
    // Hlidskjalf: enough kills shine lightning around the wearer, heal kindred
    // nearby and mark foes further out.
    // Svalinn: a ward refills after a rest from harm and soaks incoming damage.
    // Gangleri's Road: faster running for less stamina.
    // Baldr's Light: a parry, or a run of blocks, shines lightning back.
    [HarmonyPatch]
    internal static class OdinsAlfodr {
        /// <summary>
        /// The key that toggles the ravens; while it is null the toggle is skipped.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> RavensKey;

        /// <summary>
        /// Key in the player's m_customData under which the ravens' on/off state is saved as "1" or
        /// "0", so it is restored with the player.
        /// </summary>
        private const string RavensKept = "MP_AlfodrRavens";
        /// <summary>
        /// Cached ravens state, valid only for the player held in _ravensOf; Flying re-reads the
        /// saved flag when that player changes.
        /// </summary>
        private static bool _ravens;
        private static Player _ravensOf;

        // reused scratch list for the scout
        private static readonly List<Character> Near = new List<Character>(16);
        // bar ids
        private const string SeatBar = "mp_odins_hlidskjalf";
        private const string WardBar = "mp_odins_svalinn";

        /// <summary>
        /// Time.time after which the next scout may run; 0 lets it run at once.
        /// </summary>
        private static float _scoutAt;
        /// <summary>
        /// Time.time of the last damage taken. Starting at -100 makes the rest test pass early
        /// unless the rule's rest is longer than about a hundred seconds.
        /// </summary>
        private static float _hurtAt = -100f;
        /// <summary>
        /// Points left in the Svalinn ward. Mend refills it to full, and Warded spends it.
        /// </summary>
        private static float _ward;
        /// <summary>
        /// Set once the ready effect has played for the current fill. It is cleared when the ward
        /// breaks or its piece is gone, so the effect plays again on the next refill.
        /// </summary>
        private static bool _warded;
        /// <summary>
        /// Time.time before which Baldr's Light cannot fire again.
        /// </summary>
        private static float _lightReady;
        /// <summary>
        /// Blocks counted toward a block-run Baldr's Light. It keeps counting during the cooldown,
        /// so the first block after the cooldown fires.
        /// </summary>
        private static int _blocks;
        /// <summary>
        /// Raised by one on every Dawn and never reset here.
        /// </summary>
        internal static int Dawnbreaks;
        /// <summary>
        /// Kills counted toward the Hlidskjalf burst. The seat bar also shows this value.
        /// </summary>
        private static int _seat;
        /// <summary>
        /// True only while Shine deals its hits, so the Damage hooks skip them and add no Runatal
        /// lightning or marks to them.
        /// </summary>
        private static bool _shining;
        /// <summary>
        /// Makes Bars register the two bars only once per run.
        /// </summary>
        private static bool _barsMade;
        private const float ParryWindow = 0.25f; // a block within this many seconds is a parry
        private const float FarSight = 2f;

        /// <summary>
        /// Field accessors through SafeAccess. The hooks check each one for null before use and do
        /// nothing if it is missing.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, float> BlockTimer =
            SafeAccess.FieldRef<Humanoid, float>("m_blockTimer");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItem =
            SafeAccess.FieldRef<Humanoid, ItemDrop.ItemData>("m_leftItem");
        private static readonly AccessTools.FieldRef<SEMan, Character> SemanOwner =
            SafeAccess.FieldRef<SEMan, Character>("m_character");

        // ----- shared statics

        private static float Growth(ItemDrop.ItemData item) {
            // Item growth comes from the Ulfhednar code, so both powers scale the same way.
            return AllarixUlfhednar.Growth(item);
        }

        /// <summary>
        /// Returns the class state stored under key in the legend's Classes. It returns null for a
        /// null legend, a missing key, or a value of another type.
        /// </summary>
        private static T State<T>(Legend legend, string key) where T : class {
            if (legend == null || !legend.Classes.TryGetValue(key, out object s)) {
                return null;
            }
            return s as T;
        }

        /// <summary>
        /// Finds the first worn item whose legend carries class key and which LegendWaking.Opens
        /// for this role. It returns that item with its rule, or null if none qualifies.
        /// </summary>
        private static ItemDrop.ItemData Piece<T>(Player player, string key, int role, out T rule) where T : class {
            rule = null;
            if (player == null) {
                return null;
            }
            foreach (ItemDrop.ItemData item in LegendGrowth.WornCached(player)) {
                T r = State<T>(SupporterLegendaries.Of(item), key);
                if (r != null && LegendWaking.Opens(item, role)) {
                    rule = r;
                    return item;
                }
            }
            return null;
        }
        // a set's growth is the mean of its open pieces; below the set's
        // count it is off
        private static bool Set<T>(Player player, string key, int role, out T rule, out float growth)
            where T : AlfodrSetPower {
            // The first qualifying piece fixes which set is counted; pieces of a different set are
            // skipped. Example: three open pieces of one set with growth 0.2, 0.4 and 0.6 and
            // Pieces 3 give true with growth 0.4. Two such pieces give false with growth 0.
            rule = null;
            growth = 0f;
            if (player == null) {
                return false;
            }
            int count = 0;
            float sum = 0f;
            foreach (ItemDrop.ItemData item in LegendGrowth.WornCached(player)) {
                T r = State<T>(SupporterLegendaries.Of(item), key);
                if (r == null || (rule != null && !string.Equals(r.Set, rule.Set, StringComparison.Ordinal)) ||
                    !LegendWaking.Opens(item, role)) {
                    continue;
                }
                rule ??= r;
                count++;
                sum += Growth(item);
            }
            if (rule == null || count < rule.Pieces) {
                return false;
            }
            growth = sum / count;
            return true;
        }

        // how many Baldr's Light pieces of the rule's set the local player wears
        internal static int WornOf(BaldrsLight rule) {
            // Counts pieces by set name alone, without the Opens check. This count is what the
            // block-run mode tests against Pieces.
            Player player = Player.m_localPlayer;
            if (player == null || rule == null) {
                return 0;
            }
            int count = 0;
            foreach (ItemDrop.ItemData item in LegendGrowth.WornCached(player)) {
                BaldrsLight r = State<BaldrsLight>(SupporterLegendaries.Of(item), "baldrs_light");
                if (r != null && string.Equals(r.Set, rule.Set, StringComparison.Ordinal)) {
                    count++;
                }
            }
            return count;
        }

        // how many pieces of a class, read with its own key, of the given set
        // the local player wears
        internal static int WornOf(string key, string @set) {
            // Same count as above for any class that reads as an AlfodrSetPower under its key.
            Player player = Player.m_localPlayer;
            if (player == null) {
                return 0;
            }
            int count = 0;
            foreach (ItemDrop.ItemData item in LegendGrowth.WornCached(player)) {
                AlfodrSetPower r = State<AlfodrSetPower>(SupporterLegendaries.Of(item), key);
                if (r != null && string.Equals(r.Set, @set, StringComparison.Ordinal)) {
                    count++;
                }
            }
            return count;
        }

        // players are foes only where a PvP hit is allowed; others by the
        // shared foe test
        private static bool Foe(Player player, Character who) {
            // Non-players go to the shared foe test. Players are foes only if PowerApi.CanHit
            // allows the hit, with true as its third argument.
            if (!who.IsPlayer()) {
                return LegendPowers.Foe(player, who);
            }
            return PowerApi.CanHit(player, who, true);
        }

        // kindred: the wearer, a party mate or the same guild
        private static bool Friend(Player player, Player other) {
            // The wearer always counts as kindred. Others are kindred if their player IDs share a
            // party or a guild.
            if (other == player) {
                return true;
            }
            long mine = player.GetPlayerID();
            long theirs = other.GetPlayerID();
            return Parties.SameParty(mine, theirs) || Guilds.SameGuild(mine, theirs);
        }

        /// <summary>
        /// Empties the ward and pushes the last-hurt time far back, so the next Mend can refill as
        /// soon as a piece is worn.
        /// </summary>
        internal static void Lower() {
            _ward = 0f;
            _warded = false;
            _hurtAt = -100f;
        }

        internal static void Calm() {
            _seat = 0;
        }

        // one pass for the local wearer
        internal static void Tick() {
            // Does nothing for a dead or absent local player.
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead()) {
                return;
            }
            // Ravens runs outside the try, so an error in the toggle is not caught here. Scout and
            // Mend are guarded together, so an error in Scout also skips this pass's Mend.
            Ravens(player);
            try {
                Scout(player);
                Mend(player);
            } catch (Exception e) {
                LegendKit.Warn("the Allfather's ravens lost their way", e);
            }

            Bars();
        }

        // ----- Hugin and Munin

        internal static bool Flying(Player player) {
            if (player == null) {
                return false;
            }
            // Re-reads the saved flag only when the player object changes. Later toggles update
            // the cache and customData together.
            if (_ravensOf != player) {
                _ravensOf = player;
                _ravens = player.m_customData != null &&
                          player.m_customData.TryGetValue(RavensKept, out string left) && left == "1";
            }
            return _ravens;
        }

        private static void Ravens(Player player) {
            // Acts only on the key press, when the player is not busy, and only if an open Hugin
            // and Munin piece is worn.
            if (RavensKey == null || !HudLayout.Down(RavensKey) || LegendKit.Busy(player)) {
                return;
            }
            if (Piece<HuginMunin>(player, "hugin_munin", 1, out _) == null) {
                return;
            }
            // Flying is called first to sync the cache with this player, then the result is
            // flipped and saved. Turning the ravens off also calls AllarixUlfhednar.Forget.
            _ravens = !Flying(player);
            if (player.m_customData != null) {
                player.m_customData[RavensKept] = _ravens ? "1" : "0";
            }
            if (!_ravens) {
                AllarixUlfhednar.Forget();
            }
            player.Message(MessageHud.MessageType.Center,
                Loc.T(_ravens ? "legend_odins_alfodr_ravens_fly" : "legend_odins_alfodr_ravens_rest"));
        }

        // marks the nearest foes in range on the ravens' timer
        private static void Scout(Player player) {
            // Returns early while the ravens rest.
            if (!Flying(player)) {
                return;
            }
            ItemDrop.ItemData item = Piece<HuginMunin>(player, "hugin_munin", 1, out HuginMunin rule);
            if (item == null || Time.time < _scoutAt) {
                return;
            }
            float growth = Growth(item);
            // The next scout time is set before the search, so a pass that finds no foes still
            // waits the full interval.
            _scoutAt = Time.time + rule.EveryOf(growth);
            float range = rule.Sight.RangeOf(growth);
            Vector3 at = player.transform.position;
            Near.Clear();
            foreach (Character who in Character.GetAllCharacters()) {
                if (who == null || who == player || who.IsDead()) {
                    continue;
                }
                // Compares squared distance with range squared to avoid a square root. Example:
                // range 20 keeps anything within 400 squared units.
                if ((who.transform.position - at).sqrMagnitude > range * range || !Foe(player, who)) {
                    continue;
                }
                Near.Add(who);
            }
            if (Near.Count == 0) {
                return;
            }
            // Sorts nearest first, so the cap keeps the closest. Example: five foes in range with
            // MostOf 3 mark the three nearest, and each gets a raven effect 1.2 units above its
            // centre.
            Near.Sort((a, b) => (a.transform.position - at).sqrMagnitude.CompareTo(
                (b.transform.position - at).sqrMagnitude));
            int most = Mathf.Min(Near.Count, rule.Sight.MostOf(growth));
            for (int i = 0; i < most; i++) {
                Character who = Near[i];
                AllarixUlfhednar.Mark(player, who, rule.Sight, item);
                GameObject bird = LegendFx.Steady(rule.Ravens,
                    who.GetCenterPoint() + Vector3.up * 1.2f, Quaternion.identity, 1f, 2f, FxNear.Push);
                if (bird != null) {
                    LegendKit.Drench(bird, rule.Sight.Tint, rule.Sight.Glow);
                }
            }
            // Cleared after use so the shared list holds no characters between passes. The sound
            // plays once per pass that marked anything.
            Near.Clear();
            OdinsTwinBlades.Show(rule.Sound, player.GetCenterPoint());
        }

        // ----- Svalinn — the mended ward

        private static void Mend(Player player) {
            // Without an open Svalinn piece the ward is emptied, so removing the piece loses the
            // stored points.
            ItemDrop.ItemData item = Piece<SvalinnWard>(player, "svalinn_ward", 1,
                out SvalinnWard rule);
            if (item == null) {
                _ward = 0f;
                _warded = false;
                return;
            }
            float growth = Growth(item);
            float full = rule.WardOf(growth);
            // Clamps a ward that is over a smaller full value, for example after growth changes,
            // and stops there.
            if (_ward >= full) {
                _ward = full;
                return;
            }
            // The ward refills in one step, not gradually, once RestOf seconds pass without harm.
            // Example: rest 5 and hurt at time 10 means the ward is full again at 15.
            if (Time.time - _hurtAt < rule.RestOf(growth)) {
                return;
            }
            _ward = full;
            // A ward that was only dented keeps _warded set, so refilling it plays no ready
            // effect.
            if (_warded) {
                return;
            }
            _warded = true;
            GameObject st = LegendFx.Steady(rule.Ready, player.GetCenterPoint(), Quaternion.identity,
                1f, 1.5f, FxNear.Push);
            if (st != null) {
                LegendKit.Drench(st, rule.Tint, rule.Glow);
            }
        }

        // ----- Hlidskjalf — a kill streak

        internal static void Killed(Player player, Character victim) {
            // Counts only while an open Hlidskjalf set of enough pieces is worn, checked with role
            // 3.
            if (player == null || victim == null || !Set(player, "hlidskjalf", 3,
                    out Hlidskjalf rule, out float growth)) {
                return;
            }
            _seat++;
            // Example: KillsOf 5 means the fifth kill fires Look and the counter goes back to 0.
            if (_seat < rule.KillsOf(growth)) {
                return;
            }
            _seat = 0;
            Look(player, rule, growth);
        }

        private static void Look(Player player, Hlidskjalf rule, float growth) {
            float radius = rule.RadiusOf(growth);
            Vector3 at = player.transform.position;
            try {
                // The burst uses a fixed glow of 2.6, and the rule's Pvp share scales damage and
                // push on players.
                Shine(player, radius, rule.LightOf(growth), rule.Push, rule.Look,
                    rule.Sound, rule.Tint, 2.6f, rule.Pvp);

                List<Player> near = new List<Player>();
                Player.GetPlayersInRange(at, radius, near);
                // GetPlayersInRange may leave out the wearer, so the wearer is added to make sure
                // they are healed.
                if (!near.Contains(player)) {
                    near.Add(player);
                }
                foreach (Player other in near) {
                    if (other == null || other.IsDead() || !Friend(player, other)) {
                        continue;
                    }
                    // Heals a fraction of each kindred's own maximum. Example: HealOf 0.1 on 200
                    // max health heals 20; a result that rounds to 0 heals nothing and shows no
                    // effect.
                    float heal = Mathf.Round(other.GetMaxHealth() * rule.HealOf(growth));
                    if (heal > 0f) {
                        other.Heal(heal);
                        OdinsTwinBlades.Show(rule.Mend, other.transform.position);
                    }
                }

                // foes within twice the radius are marked
                WolfSight throne = new WolfSight {
                    Lasts = 8f, GrownLasts = 8f,
                    Most = 12, GrownMost = 12,
                    Range = radius * 2f, GrownRange = radius * 2f,
                    Tint = rule.Tint, Glow = 2f, Look = ""
                };
                // the first worn item carries the marks
                ItemDrop.ItemData thrOne = null;
                // Picks the first item from the worn list, or null if nothing is worn.
                foreach (ItemDrop.ItemData gazed in LegendGrowth.WornCached(player)) {
                    thrOne = gazed;
                    break;
                }
                foreach (Character who in Character.GetAllCharacters()) {
                    // Marks are laid only while the ravens fly. The check is inside the loop, so
                    // when they rest the loop stops on the first character.
                    if (!Flying(player)) {
                        break;
                    }
                    if (who == null || who == player || who.IsDead() ||
                        Vector3.Distance(who.transform.position, at) > radius * 2f || !Foe(player, who)) {
                        continue;
                    }
                    AllarixUlfhednar.Mark(player, who, throne, thrOne);
                }

                LegendKit.Shout(player, "legend_odins_alfodr_seat_full");
            } catch (Exception e) {
                LegendKit.Warn("the high seat stayed dark", e);
            }
        }

        // ----- Baldr's Light — the block shining back

        private static void Dawn(Player player, BaldrsLight rule, float growth) {
            // Each Dawn rolls a ring through KitRings.Roll, using the rule's radius, lightning and
            // push. It may also give a ward in the same radius and shout the rule's Words with
            // "_full" appended.
            float radius = rule.RadiusOf(growth);
            Dawnbreaks++;
            KitRings.Roll(player, new KitWave {
                Name = "baldrs_light",
                Centre = player.transform.position,
                Radius = radius,
                Look = rule.Ring,
                Core = rule.Look,
                Tint = rule.Tint,
                Glow = rule.Glow,
                Size = Mathf.Clamp(radius / 8f, 0.8f, 1.6f),
                Bite = LegendKit.Bite(HitData.DamageType.Lightning, rule.LightOf(growth)),
                Push = rule.PushOf(growth),
                Pvp = rule.Pvp
            });
            OdinsTwinBlades.Show(rule.Sound, player.GetCenterPoint());
            if (rule.Ward) {
                KitWard.Give(player, radius);
            }
            if (rule.Words.Length > 0) {
                LegendKit.Shout(player, rule.Words + "_full");
            }
        }

        private static void Shine(Player player, float radius, float light, float push, string look,
            string sound, Color tint, float glow, float pvpShare) {
            Vector3 at = player.GetCenterPoint();
            // The ground effect scales with radius. Example: radius 6 gives 1.2, clamped between
            // 0.8 and 2.4.
            GameObject green = LegendFx.Steady(look, player.transform.position, Quaternion.identity,
                Mathf.Clamp(radius / 5f, 0.8f, 2.4f), 2f, FxNear.Ground);
            if (green != null) {
                LegendKit.Drench(green, tint, glow);
            }
            OdinsTwinBlades.Show(sound, at);

            // The finally block always clears the flag, even if a hit throws, so later real hits
            // are not ignored.
            _shining = true;
            try {
                foreach (Character who in Character.GetAllCharacters()) {
                    // Range is measured between transform positions on the ground, not from the
                    // centre point used for sound.
                    if (who == null || who == player || who.IsDead() ||
                        Vector3.Distance(who.transform.position, player.transform.position) > radius) {
                        continue;
                    }
                    bool pvp = who.IsPlayer();
                    if (!Foe(player, who)) {
                        continue;
                    }
                    Vector3 away = who.transform.position - player.transform.position;
                    away.y = 0f;
                    HitData hit = new HitData();
                    // Player targets take pvpShare of both lightning and push. The stagger
                    // multiplier is 100 only for non-boss non-players, and 1 for players and
                    // bosses.
                    hit.m_damage.m_lightning = light * (pvp ? pvpShare : 1f);
                    hit.m_pushForce = push * (pvp ? pvpShare : 1f);
                    hit.m_staggerMultiplier = pvp || who.IsBoss() ? 1f : 100f;
                    hit.m_blockable = false;
                    hit.m_dodgeable = false;
                    hit.m_hitType = HitData.HitType.PlayerHit;
                    hit.m_point = who.GetCenterPoint();
                    // Pushes away on the level plane. Within 0.1 units, where no direction can be
                    // found, it uses the wearer's forward.
                    hit.m_dir = away.sqrMagnitude < 0.01f ? player.transform.forward : away.normalized;
                    hit.SetAttacker(player);
                    who.Damage(hit);
                }
            } finally {
                _shining = false;
            }
        }

        // ----- bars

        private static void Bars() {
            // Skipped on a headless server, and run only once. The bar lambdas re-check the set
            // and piece every time they are read, so the bars follow gear changes.
            if (_barsMade || GUIManager.IsHeadless()) {
                return;
            }
            _barsMade = true;
            ApiBars.Add(new BarSpec {
                Id = SeatBar,
                LabelToken = Loc.Token("legend_odins_alfodr_seat_bar"),
                Fill = new Color(1f, 0.78f, 0.3f, 1f),
                Visible = () => Set<Hlidskjalf>(Player.m_localPlayer, "hlidskjalf", 3, out _, out _),
                Value = () => _seat,
                Max = () => {
                    // With no set worn, the maximum falls back to 1 so the bar has a non-zero
                    // size.
                    Set<Hlidskjalf>(Player.m_localPlayer, "hlidskjalf", 3, out var hl, out var g);
                    return hl != null ? hl.KillsOf(g) : 1f;
                },
                Word = () => {
                    Set<Hlidskjalf>(Player.m_localPlayer, "hlidskjalf", 3, out var hl, out var g);
                    return Loc.T("legend_odins_alfodr_seat_word",
                        _seat.ToString(CultureInfo.InvariantCulture),
                        (hl == null ? 1 : hl.KillsOf(g)).ToString(CultureInfo.InvariantCulture));
                }
            });
            ApiBars.Add(new BarSpec {
                Id = WardBar,
                LabelToken = Loc.Token("legend_odins_alfodr_ward_bar"),
                Fill = new Color(1f, 0.9f, 0.62f, 1f),
                Visible = () => Piece<SvalinnWard>(Player.m_localPlayer, "svalinn_ward",
                    1, out _) != null,
                Value = () => _ward,
                Max = () => {
                    // The ward bar maximum is never below 1, even for a tiny or zero ward.
                    ItemDrop.ItemData item = Piece<SvalinnWard>(Player.m_localPlayer, "svalinn_ward",
                        1, out SvalinnWard rule);
                    return item == null ? 1f : Mathf.Max(1f, rule.WardOf(Growth(item)));
                },
                Word = () => Loc.T("legend_odins_alfodr_ward_word",
                    Mathf.RoundToInt(_ward).ToString(CultureInfo.InvariantCulture))
            });
        }

        // ----- hooks

        // while the ravens fly, the wearer's blows mark the foe they hit
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static void Seen(Character __instance, HitData hit) {
            // Runs after Damage. It skips self-hits, Shine's own hits, and hits GameAccess.ByLocal
            // does not give to the local player.
            Player player = Player.m_localPlayer;
            if (__instance == null || hit == null || player == null || __instance == player || _shining ||
                !GameAccess.ByLocal(hit, player)) {
                return;
            }
            try {
                ItemDrop.ItemData item = Piece<HuginMunin>(player, "hugin_munin", 1, out HuginMunin rule);
                // The foe is checked as alive after the hit, so a killing blow is not marked.
                if (item != null && Flying(player) && !__instance.IsDead() && Foe(player, __instance)) {
                    AllarixUlfhednar.Mark(player, __instance, rule.Sight, item);
                }
            } catch (Exception e) {
                LegendKit.Warn("the ravens blinked", e);
            }
        }

        // a Runatal set adds a share of the hit as lightning, scaled down in PvP
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static void Sung(Character __instance, HitData hit) {
            // Runs before Damage, so the added lightning is part of the hit the game applies.
            Player player = Player.m_localPlayer;
            if (__instance == null || hit == null || player == null || __instance == player || _shining ||
                !GameAccess.ByLocal(hit, player)) {
                return;
            }
            try {
                if (Set(player, "runatal", 2, out Runatal rule, out float growth)) {
                    bool pvp = __instance.IsPlayer();
                    // The share uses the total taken before lightning is added. Example: a
                    // 100-damage hit with ShareOf 0.2 gains 20 lightning; against a player with
                    // Pvp 0.5 it gains 10.
                    hit.m_damage.m_lightning += hit.m_damage.GetTotalDamage() * rule.ShareOf(growth) *
                                                (pvp ? rule.Pvp : 1f);
                }
            } catch (Exception e) {
                LegendKit.Warn("the runes fell silent", e);
            }
        }

        /// <summary>
        /// Ward soak on the local player's incoming damage RPC. It runs as a prefix so the scale
        /// applies before the damage lands.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static void Warded(Character __instance, HitData hit) {
            Player player = Player.m_localPlayer;
            // Only the local player's own character is handled, and only while alive.
            if (__instance == null || hit == null || player == null || __instance != player || player.IsDead()) {
                return;
            }
            Character from = hit.GetAttacker();
            // Self-inflicted hits neither reset the rest timer nor spend the ward.
            if (from == player) {
                return;
            }

            float dealt = hit.GetTotalDamage();
            if (dealt <= 0f) {
                return;
            }
            // Any positive hit restarts the rest timer, even with the ward empty, so repeated harm
            // delays the refill.
            _hurtAt = Time.time;
            if (_ward <= 0f) {
                return;
            }

            ItemDrop.ItemData item = Piece<SvalinnWard>(player, "svalinn_ward", 1, out SvalinnWard rule);
            if (item == null) {
                return;
            }
            // Example: 50 damage with a ward of 30 from a monster spends 30 and scales the hit by
            // 0.4, so 20 gets through. The same 50 from a player with Pvp 0.5 spends 25 and scales
            // by 0.5, leaving 5 ward points.
            float want = dealt * (from != null && from.IsPlayer() ? rule.Pvp : 1f);
            float used = Mathf.Min(_ward, want);
            _ward -= used;
            hit.ApplyModifier(Mathf.Clamp01(1f - used / dealt));

            GameObject flare = LegendFx.Steady(rule.Look, player.GetCenterPoint(), Quaternion.identity,
                0.9f, 1f, FxNear.Push);
            if (flare != null) {
                LegendKit.Drench(flare, rule.Tint, rule.Glow);
            }
            // A broken ward clears _warded so the next refill shows its ready effect again.
            if (_ward <= 0f) {
                _ward = 0f;
                _warded = false;
                OdinsTwinBlades.Show(rule.Sound, player.GetCenterPoint());
                LegendKit.Say(player, "legend_odins_alfodr_ward_broken");
            }
        }

        /// <summary>
        /// Speeds only the SEMan that belongs to the local player. Example: SpeedOf 0.15 multiplies
        /// speed by 1.15.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(SEMan), "ApplyStatusEffectSpeedMods")]
        private static void Road(SEMan __instance, ref float speed) {
            Player player = Player.m_localPlayer;
            if (player == null || SemanOwner == null || __instance == null || SemanOwner(__instance) != player) {
                return;
            }
            ItemDrop.ItemData item = Piece<GangleriRoad>(player, "gangleri_road", 1, out GangleriRoad rule);
            if (item != null) {
                speed *= 1f + rule.SpeedOf(Growth(item));
            }
        }

        /// <summary>
        /// Scales run stamina drain for the local player only. Example: StaminaOf 0.3 leaves 0.7 of
        /// the drain; values of 1 or more remove the drain.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(SEMan), "ModifyRunStaminaDrain")]
        private static void Lighter(SEMan __instance, ref float drain) {
            Player player = Player.m_localPlayer;
            if (player == null || SemanOwner == null || __instance == null || SemanOwner(__instance) != player) {
                return;
            }
            ItemDrop.ItemData item = Piece<GangleriRoad>(player, "gangleri_road", 1, out GangleriRoad rule);
            if (item != null) {
                drain *= Mathf.Clamp01(1f - rule.StaminaOf(Growth(item)));
            }
        }

        /// <summary>
        /// Reads the block timer before the original BlockAttack runs and passes the parry result
        /// to the postfix through __state.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), "BlockAttack", typeof(HitData), typeof(Character))]
        private static void Braced(Humanoid __instance, out bool __state) {
            __state = false;
            if (__instance is not Player player || player != Player.m_localPlayer ||
                BlockTimer == null || LeftItem == null) {
                return; // postfix reads __state; only the local wearer is met
            }
            // The left-hand item is checked first, then the current weapon.
            ItemDrop.ItemData shield = LeftItem(player) ?? player.GetCurrentWeapon();
            if (shield == null || shield.m_shared == null) {
                return;
            }
            float timer = BlockTimer(player);
            // A parry needs an item with a timed block bonus above 1 and a timer other than -1
            // that is under ParryWindow.
            __state = shield.m_shared.m_timedBlockBonus > 1f && timer != -1f && timer < ParryWindow;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), "BlockAttack", typeof(HitData), typeof(Character))]
        private static void Parried(Humanoid __instance, bool __result, bool __state) {
            // Returns unless the original block returned true for the local player.
            if (!__result || __instance is not Player player || player != Player.m_localPlayer) {
                return; // only the local wearer's blocks count
            }
            ItemDrop.ItemData item = Piece<BaldrsLight>(player, "baldrs_light", 1, out BaldrsLight rule);
            if (item == null) {
                return;
            }
            // Two modes. With Blocks above 0, every successful block counts once all pieces of the
            // set are worn. Otherwise only a parry fires. Example: Blocks 3 fires on the third
            // block if the cooldown is over.
            if (rule.Blocks > 0) {
                // a run of blocks counts, parried or not, with the whole set worn
                if (WornOf(rule) < rule.Pieces) {
                    return;
                }
                _blocks++;
                if (_blocks < rule.Blocks || Time.time < _lightReady) {
                    return;
                }
                _blocks = 0;
            } else if (!__state || Time.time < _lightReady) {
                return;
            }
            float growth = Growth(item);
            // The cooldown starts before the effect runs, so a failed effect still waits it out.
            _lightReady = Time.time + rule.CooldownOf(growth);
            try {
                // Block-run mode rolls a ring with Dawn; parry mode shines a direct burst with the
                // rule's own glow.
                if (rule.Blocks > 0) {
                    Dawn(player, rule, growth);
                    return;
                }
                Shine(player, rule.RadiusOf(growth), rule.LightOf(growth), rule.PushOf(growth),
                    rule.Look, rule.Sound, rule.Tint, rule.Glow, rule.Pvp);
            } catch (Exception e) {
                LegendKit.Warn("Baldr's light did not shine", e);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "OnDeath", new Type[] { })]
        private static void Fallen(Player __instance) {
            // Death empties the ward and the kill count, but the scout timer, cooldown and block
            // run carry over.
            if (__instance != null && __instance == Player.m_localPlayer) {
                Lower();
                Calm();
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "OnDestroy")]
        private static void Leaving(Player __instance) {
            // Runs before the player object goes away. It also clears the scout time, cooldown and
            // block run so a new player starts fresh.
            if (__instance != null && __instance == Player.m_localPlayer) {
                Lower();
                Calm();
                _scoutAt = 0f;
                _lightReady = 0f;
                _blocks = 0;
            }
        }

    }

    // reads the Hugin and Munin definition into its rule
    internal sealed class HuginMuninClass : UlfhednarClass {
        /// <summary>
        /// Builds a HuginMunin rule from definition values, starting from the rule's defaults and
        /// bounding each value.
        /// </summary>
        internal const string Key = "hugin_munin";

        internal override string Name {
            get { return Key; }
        }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems) {
            // Returns null, attaching nothing, when Worn fails for this legend.
            if (!Worn(legend, Key, problems)) {
                return null;
            }
            HuginMunin rule = new HuginMunin();
            // Each value is clamped to its range, for example every between 2 and 120 seconds.
            rule.Every = PackClass.Num(p, "every", rule.Every, 2f, 120f);
            // Grown values are bounded by their base: grown_every can be no longer than every, and
            // grown lasts, most and range can be no less than their base.
            rule.GrownEvery = PackClass.Num(p, "grown_every", rule.GrownEvery, 2f, rule.Every);
            rule.Sight.Lasts = PackClass.Num(p, "lasts", rule.Sight.Lasts, 0.5f, 30f);
            rule.Sight.GrownLasts = PackClass.Num(p, "grown_lasts", rule.Sight.GrownLasts,
                rule.Sight.Lasts, 60f);
            rule.Sight.Most = PackClass.Int(p, "most", rule.Sight.Most, 1, 16);
            rule.Sight.GrownMost = PackClass.Int(p, "grown_most", rule.Sight.GrownMost, rule.Sight.Most, 24);
            rule.Sight.Range = PackClass.Num(p, "range", rule.Sight.Range, 5f, 120f);
            rule.Sight.GrownRange = PackClass.Num(p, "grown_range", rule.Sight.GrownRange, rule.Sight.Range,
                200f);
            rule.Sight.Tint = PackClass.Tone(p, "tint", rule.Sight.Tint);
            rule.Sight.Glow = PackClass.Num(p, "glow", rule.Sight.Glow, 0f, 8f);
            // look, ravens and sound are read as plain strings, with the defaults kept when they
            // are not given.
            rule.Sight.Look = LegendDefinitions.Str(p, "look", rule.Sight.Look);
            rule.Ravens = LegendDefinitions.Str(p, "ravens", rule.Ravens);
            rule.Sound = LegendDefinitions.Str(p, "sound", rule.Sound);
            return rule;
        }

        internal override void Forget(Legend legend, object state) {
            // Dropping the class clears the Ulfhednar marks through AllarixUlfhednar.Forget.
            AllarixUlfhednar.Forget();
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state) {
            // Returns an empty string when the state is not a HuginMunin rule.
            return state is HuginMunin rule ? rule.Describe(item) : "";
        }
    }
}
