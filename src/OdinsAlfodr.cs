using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using CysaRa.Api;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Odin's Alfodr, a legendary set whose pieces each grant their own power. While the ravens fly,
    /// they mark nearby foes and every foe the wielder hits (<c>Character.Damage</c>). The rune piece adds
    /// lightning to the wielder's hits. The ward soaks up blows that reach the wielder
    /// (<c>Character.RPC_Damage</c>). A timed or repeated block lets Baldr's light shine
    /// (<c>Humanoid.BlockAttack</c>), on its own cooldown. Gangleri's road raises speed and lowers the
    /// stamina spent running (<c>SEMan.ApplyStatusEffectSpeedMods</c> and
    /// <c>SEMan.ModifyRunStaminaDrain</c>). A run of kills lets the high seat heal friends and strike
    /// foes around the wielder.
    /// </summary>
    [HarmonyPatch]
    internal static class OdinsAlfodr
    {
        /// <summary>Flies or rests her ravens.</summary>
        internal static ConfigEntry<KeyboardShortcut> RavensKey;

        /// <summary>The custom data key that keeps her flight on the player across a rejoin.</summary>
        private const string RavensKept = "MP_AlfodrRavens";

        /// <summary>
        /// The flight flag is cached for one player at a time; _ravensOf says whose flag it is, so
        /// Flying reads custom data again whenever the local player object changes.
        /// </summary>
        private static bool _ravens;
        private static Player _ravensOf;

        private const string SeatBar = "mp_odins_hlidskjalf";
        private const string WardBar = "mp_odins_svalinn";

        /// <summary>How long after the block is raised it still counts as timed.</summary>
        private const float ParryWindow = 0.25f;

        /// <summary>How far the high seat's sight reaches, as a multiple of its radius.</summary>
        private const float FarSight = 2f;

        /// <summary>
        /// The next time Scout may look out; it is set before the scan, so a scan that finds no
        /// foes still waits a full interval.
        /// </summary>
        private static float _scoutAt;
        /// <summary>
        /// The ward's current soak in damage points; Mend refills it to the full amount and Warded
        /// drains it.
        /// </summary>
        private static float _ward;
        /// <summary>
        /// Whether the ready effect has played for the current refill; a broken ward clears it so
        /// the effect plays once more on the next refill.
        /// </summary>
        private static bool _warded;
        /// <summary>
        /// The earliest time Baldr's light may fire again, shared by the timed and the counted
        /// blocks.
        /// </summary>
        private static float _lightReady;
        /// <summary>
        /// Successful blocks counted towards a counted-block dawn; it keeps rising during the
        /// cooldown, so the first block after the cooldown fires.
        /// </summary>
        private static int _blocks;

        /// <summary>When she was last hit at all; after this she mends the shield again.</summary>
        private static float _hurtAt = -100f;

        /// <summary>Counts how often Baldr's light has dawned.</summary>
        internal static int Dawnbreaks;

        /// <summary>
        /// Kills counted towards the high seat; reset when the seat fires, on death and on leaving.
        /// </summary>
        private static int _seat;
        /// <summary>
        /// True only while Shine deals its own hits, so Seen and Sung skip them: the burst gains no
        /// rune lightning and marks nothing by itself.
        /// </summary>
        private static bool _shining;
        /// <summary>
        /// The bars are registered once per session; a second registration would add duplicate
        /// bars.
        /// </summary>
        private static bool _barsMade;

        /// <summary>
        /// These references may come back null if a field cannot be found, and each user checks for
        /// null before calling them.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, float> BlockTimer =
            SafeAccess.FieldRef<Humanoid, float>("m_blockTimer");

        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItem =
            SafeAccess.FieldRef<Humanoid, ItemDrop.ItemData>("m_leftItem");

        private static readonly AccessTools.FieldRef<SEMan, Character> SemanOwner =
            SafeAccess.FieldRef<SEMan, Character>("m_character");

        /// <summary>
        /// A reused buffer for Scout; it is cleared before and after each scan, so no characters
        /// stay referenced between scans.
        /// </summary>
        private static readonly List<Character> Near = new List<Character>(16);

        /// <summary>A piece's growth, read the same way as the other sets' growth.</summary>
        private static float Growth(ItemDrop.ItemData item)
        {
            return AllarixUlfhednar.Growth(item);
        }

        /// <summary>The state a legend holds for the given class key, if it is of the type asked for.</summary>
        private static T State<T>(Legend legend, string key) where T : class
        {
            return legend != null && legend.Classes.TryGetValue(key, out var state)
                ? state as T
                : null;
        }

        /// <summary>The first worn piece that carries this class and has woken to the given role.</summary>
        private static ItemDrop.ItemData Piece<T>(Player player, string key, int role, out T rule)
            where T : class
        {
            rule = null;
            if (player == null)
            {
                return null;
            }

            foreach (ItemDrop.ItemData worn in LegendGrowth.WornCached(player))
            {
                // The first worn piece that both carries the class and has woken to the role wins;
                // later matches are ignored.
                T piece = State<T>(SupporterLegendaries.Of(worn), key);
                if (piece != null && LegendWaking.Opens(worn, role))
                {
                    rule = piece;
                    return worn;
                }
            }

            return null;
        }

        /// <summary>
        /// Whether enough worn pieces of one set carry this class and have woken to the role; the growth
        /// is the average of theirs.
        /// </summary>
        private static bool Set<T>(Player player, string key, int role, out T rule, out float growth)
            where T : AlfodrSetPower
        {
            rule = null;
            growth = 0f;
            if (player == null)
            {
                return false;
            }

            int worn = 0;
            float sum = 0f;
            foreach (ItemDrop.ItemData item in LegendGrowth.WornCached(player))
            {
                T piece = State<T>(SupporterLegendaries.Of(item), key);
                // The first matching piece fixes the set. Pieces of any other set are skipped, so
                // two half sets never add up to one full set.
                if (piece == null || (rule != null && !string.Equals(piece.Set, rule.Set, StringComparison.Ordinal)))
                {
                    continue;
                }

                if (!LegendWaking.Opens(item, role))
                {
                    continue;
                }

                rule ??= piece;
                worn++;
                sum += Growth(item);
            }

            // Too few woken pieces of the set means no power and a growth of zero, even though
            // rule is already filled in.
            if (rule == null || worn < rule.Pieces)
            {
                return false;
            }

            // worn is at least 1 here because rule is set. Example: two pieces at growth 0.4 and
            // 0.8 give 0.6.
            growth = sum / worn;
            return true;
        }

        /// <summary>How many worn pieces carry Baldr's light of the same set.</summary>
        internal static int WornOf(BaldrsLight rule)
        {
            Player player = Player.m_localPlayer;
            if (player == null || rule == null)
            {
                return 0;
            }

            int worn = 0;
            foreach (ItemDrop.ItemData item in LegendGrowth.WornCached(player))
            {
                // Counts every worn piece of the set whether or not it has woken, unlike Set,
                // which counts only woken pieces.
                BaldrsLight piece = State<BaldrsLight>(SupporterLegendaries.Of(item), "baldrs_light");
                if (piece != null && string.Equals(piece.Set, rule.Set, StringComparison.Ordinal))
                {
                    worn++;
                }
            }

            return worn;
        }

        /// <summary>How many worn pieces carry the keyed class of the given set.</summary>
        internal static int WornOf(string key, string set)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return 0;
            }

            int worn = 0;
            foreach (ItemDrop.ItemData item in LegendGrowth.WornCached(player))
            {
                AlfodrSetPower piece = State<AlfodrSetPower>(SupporterLegendaries.Of(item), key);
                if (piece != null && string.Equals(piece.Set, set, StringComparison.Ordinal))
                {
                    worn++;
                }
            }

            return worn;
        }

        /// <summary>
        /// A foe: another player only where they may be hit, anything else as the legend powers judge it.
        /// </summary>
        private static bool Foe(Player player, Character who)
        {
            // Other players pass through the PvP check; everything else uses the legend powers'
            // own foe test.
            return who.IsPlayer()
                ? PowerApi.CanHit(player, who, true)
                : LegendPowers.Foe(player, who);
        }

        /// <summary>Someone the seat may mend: themselves, their own party, or their own guild.</summary>
        private static bool Friend(Player player, Player other)
        {
            // The wielder always counts as a friend, so the seat heals her even without a party or
            // guild.
            if (other == player)
            {
                return true;
            }

            long who = player.GetPlayerID();
            long whom = other.GetPlayerID();
            // Either shared party or shared guild is enough.
            return Parties.SameParty(who, whom) || Guilds.SameGuild(who, whom);
        }

        /// <summary>Drops the ward and forgets the last hit.</summary>
        internal static void Lower()
        {
            _ward = 0f;
            _warded = false;
            // -100 puts the last hit far enough in the past that the next Mend refills at once if
            // the piece is worn.
            _hurtAt = -100f;
        }

        /// <summary>Forgets the kills counted towards the high seat.</summary>
        internal static void Calm()
        {
            _seat = 0;
        }

        /// <summary>The regular update: the raven toggle, scouting, the ward's mending and the bars.</summary>
        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead())
            {
                return;
            }

            // The toggle runs outside the try, so a scouting or mending failure does not block the
            // key.
            Ravens(player);
            try
            {
                Scout(player);
                Mend(player);
            }
            catch (Exception e)
            {
                LegendKit.Warn("the Allfather's ravens lost their way", e);
            }

            // Bars runs after the try, so the bars are registered even when scouting fails.
            Bars();
        }

        /// <summary>Whether the ravens fly, read from the player's custom data whenever the player changes.</summary>
        internal static bool Flying(Player player)
        {
            if (player == null)
            {
                return false;
            }

            if (_ravensOf != player)
            {
                _ravensOf = player;
                // Only the exact value "1" means flying; a missing key, missing custom data or any
                // other value means resting.
                _ravens = player.m_customData != null
                          && player.m_customData.TryGetValue(RavensKept, out var held) && held == "1";
            }

            return _ravens;
        }

        /// <summary>Toggles the ravens on their key while Hugin and Munin are worn, and keeps the choice.</summary>
        private static void Ravens(Player player)
        {
            if (RavensKey == null || !HudLayout.Down(RavensKey) || LegendKit.Busy(player))
            {
                return;
            }

            // The key does nothing unless a Hugin and Munin piece has woken to role 1.
            if (Piece<HuginMunin>(player, "hugin_munin", 1, out _) == null)
            {
                return;
            }

            // Flying is read first so the cache belongs to this player before the flag is flipped.
            _ravens = !Flying(player);
            if (player.m_customData != null)
            {
                // The choice is written to custom data so Flying reads it back after a rejoin.
                player.m_customData[RavensKept] = _ravens ? "1" : "0";
            }

            if (!_ravens)
            {
                // Resting the ravens clears the marks they have left.
                AllarixUlfhednar.Forget();
            }

            player.Message(MessageHud.MessageType.Center,
                Loc.T(_ravens ? "legend_odins_alfodr_ravens_fly" : "legend_odins_alfodr_ravens_rest"));
        }

        /// <summary>
        /// Every so often marks the nearest foes in sight, sends a raven to each of the first two and
        /// shows an eye over every marked one.
        /// </summary>
        private static void Scout(Player player)
        {
            if (!Flying(player))
            {
                return;
            }

            ItemDrop.ItemData worn = Piece<HuginMunin>(player, "hugin_munin", 1, out var rule);
            if (worn == null || Time.time < _scoutAt)
            {
                return;
            }

            float growth = Growth(worn);
            _scoutAt = Time.time + rule.EveryOf(growth);
            float radius = rule.Sight.RangeOf(growth);

            Vector3 at = player.transform.position;
            Near.Clear();
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null || character == player || character.IsDead())
                {
                    continue;
                }

                // Compares squared distances to avoid a square root; a radius of 10 tests against
                // 100.
                if ((character.transform.position - at).sqrMagnitude > radius * radius)
                {
                    continue;
                }

                if (Foe(player, character))
                {
                    Near.Add(character);
                }
            }

            if (Near.Count == 0)
            {
                return;
            }

            // the nearest ones first, so a few eyes mark whoever is closest to her.
            Near.Sort((left, right) =>
            {
                Vector3 ra = left.transform.position - at;
                Vector3 rb = right.transform.position - at;
                return ra.sqrMagnitude.CompareTo(rb.sqrMagnitude);
            });

            // MostOf caps the marks; with 7 foes in sight and a cap of 4, only the 4 nearest are
            // marked.
            int most = Mathf.Min(Near.Count, rule.Sight.MostOf(growth));
            for (int index = 0; index < most; index++)
            {
                Character who = Near[index];
                AllarixUlfhednar.Mark(player, who, rule.Sight, worn);

                // one raven from her head to each of the first two marked.
                if (index < 2)
                {
                    // Hugin flies to the nearest foe and Munin to the second; the flight lasts as
                    // long as the mark, but never more than 5 seconds.
                    RavenWings.Fly(index == 0 ? "MP_RavenWings_Hugin" : "MP_RavenWings_Munin",
                        player.GetHeadPoint() + Vector3.up * 0.4f,
                        who.GetCenterPoint() + Vector3.up * 2.2f, 0.9f,
                        Mathf.Min(rule.Sight.LastsOf(growth), 5f), 0.9f);
                }

                GameObject eye = LegendFx.Steady(rule.Ravens, who.GetCenterPoint() + Vector3.up * 1.2f,
                    Quaternion.identity, 1f, 2f, FxNear.Push);
                if (eye != null)
                {
                    LegendKit.Drench(eye, rule.Sight.Tint, rule.Sight.Glow, false);
                }
            }

            Near.Clear();
            OdinsTwinBlades.Show(rule.Sound, player.GetCenterPoint());
        }

        /// <summary>Puts the shield back up once she has not been struck for a while, the setting's pace.</summary>
        private static void Mend(Player player)
        {
            ItemDrop.ItemData worn = Piece<SvalinnWard>(player, "svalinn_ward", 1, out var rule);
            if (worn == null)
            {
                // Taking off the piece empties the ward, so putting it back on starts from
                // nothing.
                _ward = 0f;
                _warded = false;
                return;
            }

            float growth = Growth(worn);
            float held = rule.WardOf(growth);
            // Lowers a ward that sits above the current full amount, for example after growth
            // changes what WardOf returns.
            if (_ward >= held)
            {
                _ward = held;
                return;
            }

            // A ward that is not full refills only after RestOf seconds without a hit; every
            // counted blow moves _hurtAt forward.
            if (Time.time - _hurtAt < rule.RestOf(growth))
            {
                return;
            }

            // The ward refills all at once to full rather than bit by bit.
            _ward = held;
            // The ready effect plays only on the first refill after a break, not on each top-up of
            // a partly drained ward.
            if (_warded)
            {
                return;
            }

            _warded = true;
            GameObject shut = LegendFx.Steady(rule.Ready, player.GetCenterPoint(), Quaternion.identity, 1f, 1.5f,
                FxNear.Push);
            if (shut != null)
            {
                LegendKit.Drench(shut, rule.Tint, rule.Glow, false);
            }
        }

        /// <summary>
        /// Counts the wielder's kills while the high seat is worn; once enough have fallen, the seat
        /// looks out.
        /// </summary>
        internal static void Killed(Player player, Character victim)
        {
            // The high seat needs its set woken to role 3; without it, kills are not counted at
            // all.
            if (player == null || victim == null
                               || !Set<Hlidskjalf>(player, "hlidskjalf", 3, out var rule, out var growth))
            {
                return;
            }

            _seat++;
            // With KillsOf at 5, the fifth kill fires the seat and the count starts again from
            // zero.
            if (_seat < rule.KillsOf(growth))
            {
                return;
            }

            _seat = 0;
            Look(player, rule, growth);
        }

        /// <summary>
        /// The high seat strikes the foes around the wielder, heals the friends in reach and, while the
        /// ravens fly, marks the foes farther out.
        /// </summary>
        private static void Look(Player player, Hlidskjalf rule, float growth)
        {
            float radius = rule.RadiusOf(growth);
            Vector3 at = player.transform.position;
            try
            {
                Shine(player, radius, rule.LightOf(growth), rule.Push, rule.Look, rule.Sound, rule.Tint, 2.6f,
                    rule.Pvp);

                // GetPlayersInRange may leave out the wielder, so she is added to make sure the
                // seat always heals her.
                var friends = new List<Player>();
                Player.GetPlayersInRange(at, radius, friends);
                if (!friends.Contains(player))
                {
                    friends.Add(player);
                }

                foreach (Player other in friends)
                {
                    if (other == null || other.IsDead() || !Friend(player, other))
                    {
                        continue;
                    }

                    // A share of each friend's own maximum health: 200 health at 0.15 heals 30. A
                    // rounded result of 0 shows no effect.
                    float heal = Mathf.Round(other.GetMaxHealth() * rule.HealOf(growth));
                    if (heal > 0f)
                    {
                        other.Heal(heal, true);
                        OdinsTwinBlades.Show(rule.Mend, other.transform.position);
                    }
                }

                // The seat's marks use fixed values: 8 seconds, up to 12 foes, and twice the
                // seat's radius.
                var sight = new WolfSight
                {
                    Lasts = 8f,
                    GrownLasts = 8f,
                    Most = 12,
                    GrownMost = 12,
                    Range = radius * FarSight,
                    GrownRange = radius * FarSight,
                    Tint = rule.Tint,
                    Glow = 2f,
                    Look = "",
                };

                // The first worn item, or null if nothing is worn, is handed to Mark as the
                // marking item.
                ItemDrop.ItemData first = null;
                foreach (ItemDrop.ItemData item in LegendGrowth.WornCached(player))
                {
                    first = item;
                    break;
                }

                foreach (Character character in Character.GetAllCharacters())
                {
                    // When the ravens rest, the loop ends on its first pass and nothing is marked.
                    if (!Flying(player))
                    {
                        break;
                    }

                    if (character == null || character == player || character.IsDead())
                    {
                        continue;
                    }

                    if (Vector3.Distance(character.transform.position, at) > radius * FarSight)
                    {
                        continue;
                    }

                    if (Foe(player, character))
                    {
                        AllarixUlfhednar.Mark(player, character, sight, first);
                    }
                }

                // The shout plays after every firing, whether or not anything was struck, healed
                // or marked.
                LegendKit.Shout(player, "legend_odins_alfodr_seat_full");
            }
            catch (Exception e)
            {
                LegendKit.Warn("the high seat stayed dark", e);
            }
        }

        /// <summary>Baldr's light dawns as a rolling ring of lightning, with a ward and a shout where the rule asks.</summary>
        private static void Dawn(Player player, BaldrsLight rule, float growth)
        {
            float radius = rule.RadiusOf(growth);
            // Counted before the ring rolls, so a failing ring still counts as a dawn.
            Dawnbreaks++;
            KitRings.Roll(player, new KitWave
            {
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
                Pvp = rule.Pvp,
            });
            OdinsTwinBlades.Show(rule.Sound, player.GetCenterPoint());
            if (rule.Ward)
            {
                KitWard.Give(player, radius);
            }

            // The shout token is the rule's words plus "_full"; empty words give no shout.
            if (rule.Words.Length > 0)
            {
                LegendKit.Shout(player, rule.Words + "_full");
            }
        }

        /// <summary>
        /// A burst of lightning around the wielder that cannot be blocked or dodged. Other players take
        /// only their PvP share.
        /// </summary>
        private static void Shine(Player player, float radius, float light, float push, string look, string sound,
            Color tint, float glow, float pvpShare)
        {
            Vector3 chest = player.GetCenterPoint();
            GameObject flash = LegendFx.Steady(look, player.transform.position, Quaternion.identity,
                Mathf.Clamp(radius / 5f, 0.8f, 2.4f), 2f, FxNear.Ground);
            if (flash != null)
            {
                LegendKit.Drench(flash, tint, glow, false);
            }

            OdinsTwinBlades.Show(sound, chest);

            // The flag is raised around the hits and lowered in finally, so an exception cannot
            // leave Seen and Sung switched off.
            _shining = true;
            try
            {
                foreach (Character character in Character.GetAllCharacters())
                {
                    if (character == null || character == player || character.IsDead())
                    {
                        continue;
                    }

                    if (Vector3.Distance(character.transform.position, player.transform.position) > radius)
                    {
                        continue;
                    }

                    bool thing = character.IsPlayer();
                    if (!Foe(player, character))
                    {
                        continue;
                    }

                    Vector3 away = character.transform.position - player.transform.position;
                    away.y = 0f;
                    var hit = new HitData();
                    // Against a player, both the lightning and the push are scaled by the PvP
                    // share; against anything else they apply in full.
                    hit.m_damage.m_lightning = light * (thing ? pvpShare : 1f);
                    hit.m_pushForce = push * (thing ? pvpShare : 1f);
                    // Non-boss creatures get a stagger multiplier of 100; players and bosses get
                    // 1.
                    hit.m_staggerMultiplier = thing || character.IsBoss() ? 1f : 100f;
                    hit.m_blockable = false;
                    hit.m_dodgeable = false;
                    hit.m_hitType = HitData.HitType.PlayerHit;
                    hit.m_point = character.GetCenterPoint();
                    // A foe within about 0.1 m of the wielder has no usable direction, so her
                    // facing is used instead.
                    hit.m_dir = away.sqrMagnitude < 0.01f ? player.transform.forward : away.normalized;
                    hit.SetAttacker(player);
                    character.Damage(hit);
                }
            }
            finally
            {
                _shining = false;
            }
        }

        /// <summary>Registers the bars for the high seat's kills and the ward.</summary>
        private static void Bars()
        {
            // A headless game has no HUD, so nothing is registered there, and nothing is tried
            // again afterwards.
            if (_barsMade || GUIManager.IsHeadless())
            {
                return;
            }

            _barsMade = true;
            ApiBars.Add(new BarSpec
            {
                Id = SeatBar,
                LabelToken = Loc.Token("legend_odins_alfodr_seat_bar"),
                Fill = new Color(1f, 0.78f, 0.3f, 1f),
                Visible = () => Set<Hlidskjalf>(Player.m_localPlayer, "hlidskjalf", 3, out _, out _),
                Value = () => _seat,
                Max = () =>
                {
                    Set<Hlidskjalf>(Player.m_localPlayer, "hlidskjalf", 3, out var rule, out var growth);
                    // Without the set, the maximum falls back to 1, so the bar never has a zero
                    // maximum.
                    return rule != null ? rule.KillsOf(growth) : 1f;
                },
                Word = () =>
                {
                    Set<Hlidskjalf>(Player.m_localPlayer, "hlidskjalf", 3, out var rule, out var growth);
                    return Loc.T("legend_odins_alfodr_seat_word",
                        _seat.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        (rule == null ? 1 : rule.KillsOf(growth)).ToString(System.Globalization.CultureInfo
                            .InvariantCulture));
                },
            });
            ApiBars.Add(new BarSpec
            {
                Id = WardBar,
                LabelToken = Loc.Token("legend_odins_alfodr_ward_bar"),
                Fill = new Color(1f, 0.9f, 0.62f, 1f),
                Visible = () => Piece<SvalinnWard>(Player.m_localPlayer, "svalinn_ward", 1, out _) != null,
                Value = () => _ward,
                Max = () => Piece<SvalinnWard>(Player.m_localPlayer, "svalinn_ward", 1, out var rule) is { } worn
                    ? Mathf.Max(1f, rule.WardOf(Growth(worn)))
                    : 1f,
                Word = () => Loc.T("legend_odins_alfodr_ward_word",
                    Mathf.RoundToInt(_ward).ToString(System.Globalization.CultureInfo.InvariantCulture)),
            });
        }

        /// <summary>A hit the wielder lands on a foe marks it while the ravens fly.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static void Seen(Character __instance, HitData hit)
        {
            Player local = Player.m_localPlayer;
            // Only hits landed by the local wielder on someone else count, and never the hits of
            // her own burst.
            if (__instance == null || hit == null || local == null || __instance == local || _shining
                || !GameAccess.ByLocal(hit, local))
            {
                return;
            }

            try
            {
                ItemDrop.ItemData worn = Piece<HuginMunin>(local, "hugin_munin", 1, out var rule);
                if (worn == null || !Flying(local) || __instance.IsDead() || !Foe(local, __instance))
                {
                    return;
                }

                AllarixUlfhednar.Mark(local, __instance, rule.Sight, worn);
            }
            catch (Exception e)
            {
                LegendKit.Warn("the ravens blinked", e);
            }
        }

        /// <summary>
        /// Adds a share of the wielder's own hits as lightning while the rune set is worn; against
        /// players only their PvP share.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static void Sung(Character __instance, HitData hit)
        {
            Player local = Player.m_localPlayer;
            if (__instance == null || hit == null || local == null || __instance == local || _shining
                || !GameAccess.ByLocal(hit, local))
            {
                return;
            }

            try
            {
                // Rune lightning needs at least two worn pieces to have woken.
                if (!Set<Runatal>(local, "runatal", 2, out var rule, out var growth))
                {
                    return;
                }

                bool thing = __instance.IsPlayer();
                // The share is taken of the hit's total before anything is added. A total of 100
                // at a share of 0.2 adds 20 lightning, or 10 against a player with a PvP share of
                // 0.5.
                hit.m_damage.m_lightning += hit.m_damage.GetTotalDamage() * rule.ShareOf(growth)
                                                                          * (thing ? rule.Pvp : 1f);
            }
            catch (Exception e)
            {
                LegendKit.Warn("the runes fell silent", e);
            }
        }

        /// <summary>
        /// Every blow from others that reaches the wielder resets the ward's rest, and the ward soaks up
        /// what it can of it; a player's blow counts only at the PvP share.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static void Warded(Character __instance, HitData hit)
        {
            Player local = Player.m_localPlayer;
            // RPC_Damage runs where the hit is received, so this acts only when the local wielder
            // herself is hit.
            if (__instance == null || hit == null || local == null || __instance != local || local.IsDead())
            {
                return;
            }

            // A wielder's own damage reaching themselves is not a blow to shield against.
            Character attacker = hit.GetAttacker();
            if (attacker == local)
            {
                return;
            }

            float arrived = hit.GetTotalDamage();
            // A blow with no damage neither resets the rest nor touches the ward.
            if (arrived <= 0f)
            {
                return;
            }

            // The rest restarts on every blow, even when the ward is empty or the piece is not
            // worn.
            _hurtAt = Time.time;
            if (_ward <= 0f)
            {
                return;
            }

            if (Piece<SvalinnWard>(local, "svalinn_ward", 1, out var rule) == null)
            {
                return;
            }

            // A player's blow drains the ward only at the PvP share of its damage.
            float weighed = arrived * (attacker != null && attacker.IsPlayer() ? rule.Pvp : 1f);
            float taken = Mathf.Min(_ward, weighed);
            _ward -= taken;
            // Example: 50 damage against a ward of 30 takes 30, so 40% (20) gets through and the
            // ward breaks. A player's 50 at a share of 0.5 weighs 25, so 25 gets through and 5
            // ward is left.
            hit.ApplyModifier(Mathf.Clamp01(1f - taken / arrived));

            GameObject mend = LegendFx.Steady(rule.Look, local.GetCenterPoint(), Quaternion.identity, 0.9f, 1f,
                FxNear.Push);
            if (mend != null)
            {
                LegendKit.Drench(mend, rule.Tint, rule.Glow, false);
            }

            // The broken-ward effect and message play only on the blow that empties the ward.
            if (_ward <= 0f)
            {
                _ward = 0f;
                _warded = false;
                OdinsTwinBlades.Show(rule.Sound, local.GetCenterPoint());
                LegendKit.Say(local, "legend_odins_alfodr_ward_broken");
            }
        }

        /// <summary>Gangleri's road adds to the wielder's speed.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ApplyStatusEffectSpeedMods))]
        private static void Road(SEMan __instance, ref float speed)
        {
            Player local = Player.m_localPlayer;
            // The status effect managers of all characters pass through here, so only the local
            // wielder's is changed.
            if (local == null || SemanOwner == null || __instance == null
                || SemanOwner(__instance) != local)
            {
                return;
            }

            if (Piece<GangleriRoad>(local, "gangleri_road", 1, out var rule) is { } worn)
            {
                // A SpeedOf of 0.1 multiplies speed by 1.1.
                speed *= 1f + rule.SpeedOf(Growth(worn));
            }
        }

        /// <summary>Gangleri's road lowers the stamina spent running.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyRunStaminaDrain))]
        private static void Lighter(SEMan __instance, ref float drain)
        {
            Player local = Player.m_localPlayer;
            if (local == null || SemanOwner == null || __instance == null
                || SemanOwner(__instance) != local)
            {
                return;
            }

            if (Piece<GangleriRoad>(local, "gangleri_road", 1, out var rule) is { } worn)
            {
                // A StaminaOf of 0.3 leaves 70% of the drain; the clamp keeps the drain between
                // none and the full amount.
                drain *= Mathf.Clamp01(1f - rule.StaminaOf(Growth(worn)));
            }
        }

        /// <summary>
        /// Before the block runs, notes whether it falls within the timed window, with a shield or weapon
        /// that has a timed block bonus.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), "BlockAttack", typeof(HitData), typeof(Character))]
        private static void Braced(Humanoid __instance, out bool __state)
        {
            // The timed verdict is taken before the block runs and handed to Parried through
            // __state.
            __state = false;
            if (__instance is not Player player || player != Player.m_localPlayer
                || BlockTimer == null || LeftItem == null)
            {
                return;
            }

            // The left-hand item is used if present, otherwise the current weapon.
            ItemDrop.ItemData shield = LeftItem(player) ?? player.GetCurrentWeapon();
            if (shield?.m_shared == null)
            {
                return;
            }

            float blocking = BlockTimer(player);
            // It counts as timed only when the item's timed block bonus is above 1 and the block
            // timer is under ParryWindow; a timer of -1 never counts.
            __state = shield.m_shared.m_timedBlockBonus > 1f && blocking != -1f
                                                             && blocking < ParryWindow;
        }

        /// <summary>
        /// After a successful block, Baldr's light: with a block count it dawns every so many blocks while
        /// enough pieces are worn, otherwise it shines on a timed block; both wait for the cooldown.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), "BlockAttack", typeof(HitData), typeof(Character))]
        private static void Parried(Humanoid __instance, bool __result, bool __state)
        {
            if (!__result || __instance is not Player player || player != Player.m_localPlayer)
            {
                return;
            }

            if (Piece<BaldrsLight>(player, "baldrs_light", 1, out var rule) is not { } worn)
            {
                return;
            }

            // A positive Blocks value switches to counted blocks, and then the timed verdict plays
            // no part.
            if (rule.Blocks > 0)
            {
                // Counted blocks need Pieces worn pieces of the set; those pieces need not have
                // woken.
                if (WornOf(rule) < rule.Pieces)
                {
                    return;
                }

                _blocks++;
                if (_blocks < rule.Blocks || Time.time < _lightReady)
                {
                    return;
                }

                _blocks = 0;
            }
            else if (!__state || Time.time < _lightReady)
            {
                return;
            }

            float growth = Growth(worn);
            // The cooldown starts before the effect, so a failing effect still waits out the full
            // cooldown.
            _lightReady = Time.time + rule.CooldownOf(growth);
            try
            {
                if (rule.Blocks > 0)
                {
                    Dawn(player, rule, growth);
                    return;
                }

                Shine(player, rule.RadiusOf(growth), rule.LightOf(growth), rule.PushOf(growth), rule.Look,
                    rule.Sound, rule.Tint, rule.Glow, rule.Pvp);
            }
            catch (Exception e)
            {
                LegendKit.Warn("Baldr's light did not shine", e);
            }
        }

        /// <summary>On the wielder's death the ward drops and the seat's count is forgotten.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "OnDeath", new Type[0])]
        private static void Fallen(Player __instance)
        {
            if (__instance != null && __instance == Player.m_localPlayer)
            {
                Lower();
                Calm();
            }
        }

        /// <summary>
        /// When the local player object goes away, all per-session state is reset so a new
        /// character starts fresh; flight is then read again from the new player's custom data.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "OnDestroy")]
        private static void Leaving(Player __instance)
        {
            if (__instance != null && __instance == Player.m_localPlayer)
            {
                Lower();
                Calm();
                _scoutAt = 0f;
                _lightReady = 0f;
                _blocks = 0;
            }
        }
    }
}
