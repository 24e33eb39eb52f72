/*
 * Detects and plays out team combinations of Lantern Ring casts between nearby players. Each local
 * cast is broadcast over a routed RPC and kept in a shared list of recent casts, together with
 * casts heard from other peers. That list drives two features. Support sends part of a cast's cost
 * as charge to a friend's nearby lasting cast. Team moves fire one of thirteen moves when a
 * matching pair of casts or a band of three great casts comes together. Register must run once
 * first to build the per-move cooldown lists, display handlers and status effects, and the
 * Game.Start patch registers the RPCs each session. The peer whose cast completes a move applies
 * its damage and broadcasts it, and every peer then records it and rewards the listed
 * participants.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;

namespace CysaRa.Content
{
    [HarmonyPatch]
    internal static class LanternTeam
    {
        /// <summary>
        /// Routed RPC names: a cast notice to all peers, a charge gift to one peer, and a finished
        /// team move to all peers.
        /// </summary>
        internal const string CastCall = "MP_LanternRing_Cast";
        internal const string SupportCall = "MP_LanternRing_Support";
        internal const string TeamCall = "MP_LanternRing_Team";
        /// <summary>
        /// Seconds within which casts must land together to form a move, and how long a fired move
        /// blocks a repeat nearby.
        /// </summary>
        const float Window = 6f;
        /// <summary>
        /// Distances in metres, always compared squared against squared offsets: 12 for pair moves,
        /// 18 for bands of great casts and for the repeat check, 12 for finding a support partner.
        /// </summary>
        const float Reach = 12f, GreatReach = 18f, SupportReach = 12f;
        /// <summary>
        /// How long casts stay in Recent; longer than Window so support can still find a lasting
        /// cast up to 25 seconds old.
        /// </summary>
        const float LastingWindow = 25f;
        /// <summary>
        /// Move numbers after the eleven pair moves in Moves: 11 for a band without white, 12 for a
        /// band with white. They index Fired, Keys and Tones like the others, and Teamed gives them
        /// the larger reward.
        /// </summary>
        const int Gate = 11, Einherjar = 12;

        /// <summary>
        /// Synced settings; each feature also needs LanternPowers.On to be true.
        /// </summary>
        internal static Synced<bool> Support, Team;
        internal static Synced<string> Scope;
        internal static bool SupportOn => Support != null && Support.Value && LanternPowers.On;
        internal static bool TeamOn => Team != null && Team.Value && LanternPowers.On;
        /// <summary>
        /// When true, Friend accepts any two distinct non-zero players regardless of party or
        /// guild.
        /// </summary>
        internal static bool Anyone => Scope != null && Scope.Value == "Anyone";

        /// <summary>
        /// Built once by Register and null before it.
        /// </summary>
        internal static StatusEffect SharedLight, BifrostRun, Overwhelmed, EinherjarSe;

        sealed class Cast_
        {
            /// <summary>
            /// Local Time.time when the cast was recorded, also for heard casts, so all ages are
            /// measured on this peer's clock.
            /// </summary>
            public float Time;
            /// <summary>
            /// Player is the game player id used for matching; Peer is the network uid Help uses to
            /// send a gift straight to that caster.
            /// </summary>
            public long Player, Peer;
            /// <summary>
            /// Power holds the stable hash of the power id, compared in Matches.
            /// </summary>
            public int Colour, Power;
            public Vector3 At;
            /// <summary>
            /// Great marks a cast from slot 10; only great casts can form a band.
            /// </summary>
            public bool Lasting, Great;
            public string Name;
        }
        /// <summary>
        /// Casts in arrival order, oldest first, pruned by Tidy to the last 25 seconds.
        /// </summary>
        static readonly List<Cast_> Recent = new List<Cast_>();

        // A move fires once per window for everyone close to where it landed.
        static readonly List<KeyValuePair<float, Vector3>>[] Fired = new List<KeyValuePair<float, Vector3>>[13];
        /// <summary>
        /// Makes Register run its body once only.
        /// </summary>
        static bool _made;
        /// <summary>
        /// Starts far in the past so the first support is not held back by the five-second cooldown
        /// in Help.
        /// </summary>
        static float _supportedAt = -100f;

        /// <summary>
        /// Localisation key suffix per move number; Teamed shows lantern_team_ plus the key.
        /// </summary>
        static readonly string[] Keys = { "dawn", "bifrost", "maw", "fimbulwinter",
            "valkyrieride", "yggdrasil", "fafnirsdoom", "brisingamen", "longnight",
            "godswall", "garden", "ninegates", "einherjar" };

        /// <summary>
        /// Extra damage per caster colour 0 to 6, added once per band member by move 11; each row
        /// puts 70 into one slot, the last splits 30 and 40.
        /// </summary>
        static readonly HitData.DamageTypes[] Elements =
        {
            LanternKit.Damage(0f, 0f, 70f, 0f, 0f, 0f, 0f, 0f),
            LanternKit.Damage(0f, 0f, 0f, 0f, 0f, 0f, 0f, 70f),
            LanternKit.Damage(0f, 0f, 0f, 70f, 0f, 0f, 0f, 0f),
            LanternKit.Damage(0f, 0f, 0f, 0f, 70f, 0f, 0f, 0f),
            LanternKit.Damage(0f, 0f, 0f, 0f, 0f, 0f, 70f, 0f),
            LanternKit.Damage(0f, 0f, 0f, 0f, 0f, 70f, 0f, 0f),
            LanternKit.Damage(0f, 0f, 0f, 30f, 0f, 0f, 0f, 40f),
        };

        /// <summary>
        /// One pair move: a cast of power A in colour ColourA and another player's cast of power B
        /// in colour ColourB, in either order.
        /// </summary>
        sealed class Move
        {
            public int ColourA;
            public string A;
            public int ColourB;
            public string B;
        }

        /// <summary>
        /// The array index is the move number. Try takes the first row that matches, so order
        /// settles overlaps such as blue_whirlpool in rows 2 and 3.
        /// </summary>
        static readonly Move[] Moves =
        {
            new Move { ColourA = 2, A = "red_cry", ColourB = 1, B = "hel_helgate" },
            new Move { ColourA = 0, A = "bridge", ColourB = 6, B = "white_bifrost" },
            new Move { ColourA = 3, A = "blue_whirlpool", ColourB = 4, B = "orange_fireball" },
            new Move { ColourA = 3, A = "blue_whirlpool", ColourB = 1, B = "hel_mist" },
            new Move { ColourA = 6, A = "white_wings", ColourB = 5, B = "violet_falcon" },
            new Move { ColourA = 0, A = "fist", ColourB = 2, B = "red_whirl" },
            new Move { ColourA = 4, A = "orange_breath", ColourB = 1, B = "hel_gate" },
            new Move { ColourA = 5, A = "violet_chain", ColourB = 6, B = "white_gjallarhorn" },
            new Move { ColourA = 1, A = "hel_gaze", ColourB = 5, B = "violet_charm" },
            new Move { ColourA = 0, A = "wall", ColourB = 3, B = "blue_ward" },
            new Move { ColourA = 0, A = "spikes", ColourB = 5, B = "violet_charm" },
        };

        // ------------------------------------------------------------- plumbing

        internal static void Register()
        {
            if (_made) return;
            _made = true;
            // Each move gets an empty cooldown list and a display handler under effect id 900 plus
            // the move, which Fire triggers through LanternPowers.Fx.
            for (int i = 0; i < Fired.Length; i++)
            {
                Fired[i] = new List<KeyValuePair<float, Vector3>>();
                int move = i;
                LanternPowers.AddShow(900 + move, (m, at, size) => Show(m, at, size));
            }

            // Durations in seconds: shared light 10, Bifrost run 10, Overwhelmed 6, Einherjar 10.
            SharedLight = LanternKit.Status("MP_LanternRing_SharedLight", "lantern_se_sharedlight", 10f, se =>
            {
                se.m_damageModifier = 1.15f;
                se.m_modifyAttackSkill = Skills.SkillType.All;
            });
            BifrostRun = LanternKit.Status("MP_LanternRing_BifrostRun", "lantern_se_bifrostrun", 10f, se =>
            {
                se.m_speedModifier = 0.40f;
            });
            Overwhelmed = LanternKit.Status("MP_LanternRing_Overwhelmed", "lantern_se_overwhelmed", 6f, se =>
            {
                se.m_speedModifier = -0.70f;
            });
            EinherjarSe = LanternKit.Status("MP_LanternRing_Einherjar", "lantern_se_einherjar", 10f, se =>
            {
                se.m_damageModifier = 1.60f;
                se.m_modifyAttackSkill = Skills.SkillType.All;
                se.m_staggerModifier = -1f;
                se.m_addArmor = 30f;
            });
        }

        internal static bool Friend(long a, long b)
        {
            // A zero id, or the same id twice, is never a friend; otherwise the scope setting, a
            // shared party or a shared guild is enough.
            if (a == 0 || b == 0 || a == b) return false;
            return Anyone || Parties.SameParty(a, b) || Guilds.SameGuild(a, b);
        }

        // ------------------------------------------------------------ sharing

        [HarmonyPostfix, HarmonyPatch(typeof(Game), "Start")]
        static void RegisterRpc()
        {
            // Casts left over from the previous session are dropped on every game start.
            Recent.Clear();
            if (ZRoutedRpc.instance == null) return;
            // A registration failure is logged and leaves this session without team play instead
            // of breaking the Game.Start postfix.
            try
            {
                ZRoutedRpc.instance.Register<ZPackage>(CastCall, Heard);
                ZRoutedRpc.instance.Register<ZPackage>(SupportCall, Supported);
                ZRoutedRpc.instance.Register<ZPackage>(TeamCall, Teamed);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Lantern Ring team play could not be shared this session: " + e.Message);
            }
        }

        // The cast goes out to everyone and is kept here so the next cast can find it.
        internal static void Cast(Player player, LanternPower power, int slot, float cost)
        {
            // Nothing is sent or kept unless support or team play is on.
            if ((!SupportOn && !TeamOn) || player == null || power == null || ZRoutedRpc.instance == null) return;
            try
            {
                var mine = new Cast_
                {
                    Time = Time.time,
                    Player = player.GetPlayerID(),
                    Peer = ZNet.GetUID(),
                    Colour = LanternPowers.ColourNow(player),
                    Power = power.Id.GetStableHashCode(),
                    At = player.transform.position,
                    Lasting = power.Lasting,
                    Great = slot == 10,
                    Name = player.GetPlayerName() ?? "",
                };
                // Package layout, read back in the same order by Heard: version 1, player, peer,
                // colour, power hash, position, lasting, great, name.
                var pkg = new ZPackage();
                pkg.Write(1);
                pkg.Write(mine.Player);
                pkg.Write(mine.Peer);
                pkg.Write(mine.Colour);
                pkg.Write(mine.Power);
                pkg.Write(mine.At);
                pkg.Write(mine.Lasting);
                pkg.Write(mine.Great);
                pkg.Write(mine.Name);
                // Target 0 sends to every peer; Heard drops the local player's own copy by player
                // id.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, CastCall, pkg);

                // This cast is added to Recent only after Help and Try, so they search earlier
                // casts only and a cast never pairs with itself.
                Tidy();
                if (SupportOn) Help(player, mine, cost);
                if (TeamOn) Try(player, mine);
                Recent.Add(mine);
            }
            catch (Exception e) { Plugin.Detail("A Lantern Ring team cast tripped up: " + e.Message); }
        }

        static void Tidy()
        {
            Recent.RemoveAll(one => Time.time - one.Time > LastingWindow);
        }

        static void Heard(long sender, ZPackage pkg)
        {
            try
            {
                // Reads from the start; any package whose first int is not 1 is ignored.
                pkg.SetPos(0);
                if (pkg.ReadInt() != 1) return;
                var one = new Cast_
                {
                    Time = Time.time,
                    Player = pkg.ReadLong(), Peer = pkg.ReadLong(), Colour = pkg.ReadInt(),
                    Power = pkg.ReadInt(), At = pkg.ReadVector3(), Lasting = pkg.ReadBool(),
                    Great = pkg.ReadBool(), Name = pkg.ReadString(),
                };
                Player me = Player.m_localPlayer;
                if (me == null || one.Player == me.GetPlayerID()) return; // our own reads back - already counted
                Tidy();
                Recent.Add(one);
            }
            catch (Exception) { }
        }

        static void Help(Player player, Cast_ mine, float cost)
        {
            // At most one support every five seconds, and only for a cast that cost something.
            if (Time.time - _supportedAt < 5f || cost <= 0f) return;
            Cast_ mate = null;
            // Nearest wins: best starts at the squared reach, 144, and shrinks with each closer
            // lasting cast by another, friendly player.
            float best = SupportReach * SupportReach;
            foreach (Cast_ one in Recent)
            {
                if (!one.Lasting || one.Player == mine.Player || !Friend(mine.Player, one.Player)) continue;
                float d = (one.At - mine.At).sqrMagnitude;
                if (d < best) { best = d; mate = one; }
            }
            if (mate == null) return;

            // The gift goes only to the mate's peer and carries 60 percent of the cost: a cost of
            // 20 sends 12 charge, which Supported then clamps to 0..60.
            _supportedAt = Time.time;
            var pkg = new ZPackage();
            pkg.Write(1);
            pkg.Write(mate.Player);
            pkg.Write(cost * 0.6f);
            pkg.Write(mine.Name);
            ZRoutedRpc.instance.InvokeRoutedRPC(mate.Peer, SupportCall, pkg);

            // The giver's ring also grows by the full cost, and a flash appears above the mate's
            // cast.
            LanternGrowth.Bonus(player, LanternRing.AwakeRing(player), cost);
            player.Message(MessageHud.MessageType.TopLeft,
                Loc.T("lantern_support_gave", mate.Name ?? ""));
            LanternPowers.Fx(1, mine.Colour, mate.At + Vector3.up, Vector3.zero);
        }

        static void Supported(long sender, ZPackage pkg)
        {
            try
            {
                pkg.SetPos(0);
                if (pkg.ReadInt() != 1) return;
                long who = pkg.ReadLong();
                float charge = Mathf.Clamp(pkg.ReadSingle(), 0f, 60f);
                string from = pkg.ReadString();
                Player me = Player.m_localPlayer;
                // Acts only if the gift names the local player and support is on here too; without
                // an awake ring nothing is filled.
                if (me == null || me.GetPlayerID() != who || !SupportOn) return;
                ItemDrop.ItemData ring = LanternRing.AwakeRing(me);
                if (ring == null) return;
                LanternCharge.Fill(ring, charge);
                LanternKit.Give(me, SharedLight);
                me.Message(MessageHud.MessageType.TopLeft, Loc.T("lantern_support_got", from));
            }
            catch (Exception) { }
        }

        // -------------------------------------------------------- team detection

        static bool Matches(Cast_ one, int colour, string id)
        {
            // Colour must match and the power id must hash to the stored Power value.
            return one.Colour == colour && one.Power == id.GetStableHashCode();
        }

        static void Try(Player player, Cast_ mine)
        {
            // A great cast first tries to form a band; if fewer than three qualify, it falls
            // through to the pair moves.
            if (mine.Great)
            {
                // The band starts with this cast, and the Exists check keeps one cast per colour
                // and per player. So three members means three players in three colours, all with
                // great casts within 6 seconds and under 18 metres of this one.
                var band = new List<Cast_> { mine };
                float reach = GreatReach * GreatReach;
                foreach (Cast_ one in Recent)
                {
                    if (!one.Great || Time.time - one.Time >= Window) continue;
                    if ((one.At - mine.At).sqrMagnitude >= reach) continue;
                    if (band.Exists(g => g.Colour == one.Colour || g.Player == one.Player)) continue;
                    band.Add(one);
                }
                if (band.Count >= 3)
                {
                    // Any white caster (colour 6) makes the band Einherjar; otherwise it is Gate.
                    bool white = band.Exists(g => g.Colour == 6);
                    Fire(player, white ? Einherjar : Gate, band);
                    // Returns as soon as Fire is called, even if Fire finds the move recently
                    // fired and does nothing.
                    return;
                }
            }

            // For each row, this cast may fill side A or side B. Another player's cast within 6
            // seconds and 12 metres that fills the opposite side completes the row. Example: a
            // colour 3 blue_whirlpool cast matches side A of rows 2 and 3, so an earlier colour 4
            // orange_fireball nearby completes row 2.
            float spread = Reach * Reach;
            for (int i = 0; i < Moves.Length; i++)
            {
                Move move = Moves[i];
                bool mineA = Matches(mine, move.ColourA, move.A), mineB = Matches(mine, move.ColourB, move.B);
                if (!mineA && !mineB) continue;
                foreach (Cast_ one in Recent)
                {
                    if (one.Player == mine.Player || Time.time - one.Time > Window) continue;
                    if ((one.At - mine.At).sqrMagnitude > spread) continue;
                    bool joins = (mineA && Matches(one, move.ColourB, move.B))
                              || (mineB && Matches(one, move.ColourA, move.A));
                    if (!joins) continue;
                    // Only the first completing cast is used, so at most one move fires per cast.
                    Fire(player, i, new List<Cast_> { mine, one });
                    return;
                }
            }
        }

        static bool Recently(int move, Vector3 at)
        {
            var list = Fired[move];
            // Entries older than Window are pruned on every check.
            list.RemoveAll(one => Time.time - one.Key > Window);
            foreach (KeyValuePair<float, Vector3> one in list)
                if ((one.Value - at).sqrMagnitude < GreatReach * GreatReach) return true;
            return false;
        }

        // ---------------------------------------------------------------- fire

        static void Fire(Player player, int move, List<Cast_> with)
        {
            // at becomes the mean of the casters' positions, and mask gets bit c for each colour c
            // in 0..6; colours 2 and 1 give mask 6.
            Vector3 at = Vector3.zero;
            int mask = 0;
            foreach (Cast_ one in with)
            {
                at += one.At;
                if (one.Colour >= 0 && one.Colour < 7) mask |= 1 << one.Colour;
            }
            at /= with.Count;
            // Recorded before striking, so a second trigger near here within the window is
            // refused.
            if (Recently(move, at)) return;
            Fired[move].Add(new KeyValuePair<float, Vector3>(Time.time, at));
            // Damage and effects run only on this peer, the one whose cast completed the move.
            Strike(player, move, at, with);

            // Broadcast layout read by Teamed: version 1, move, position, caster count, then each
            // caster's player id.
            var pkg = new ZPackage();
            pkg.Write(1);
            pkg.Write(move);
            pkg.Write(at);
            pkg.Write(with.Count);
            foreach (Cast_ one in with) pkg.Write(one.Player);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, TeamCall, pkg);
            // The effect carries the caster count in x and the colour mask in y; Show reads the
            // mask for move 11.
            LanternPowers.Fx(900 + move, move, at, new Vector3(with.Count, mask, 0f));
        }

        static void Teamed(long sender, ZPackage pkg)
        {
            try
            {
                pkg.SetPos(0);
                if (pkg.ReadInt() != 1) return;
                int move = pkg.ReadInt();
                Vector3 at = pkg.ReadVector3();
                int n = pkg.ReadInt();
                // A move number out of range or more than 16 casters ends handling before anything
                // is recorded.
                if (move < 0 || move >= Fired.Length || n < 0 || n > 16) return;
                // Every peer records the move, including peers that took no part, so their own Try
                // cannot fire it nearby within the window.
                Fired[move].Add(new KeyValuePair<float, Vector3>(Time.time, at));
                Player me = Player.m_localPlayer;
                if (me == null) return;

                // Only the players who took part get the reward.
                bool paid = false;
                // All ids are read; paid becomes true if any of them is the local player.
                for (int i = 0; i < n; i++) if (pkg.ReadLong() == me.GetPlayerID()) paid = true;
                if (!paid) return;
                // Band moves 11 and 12 reward 120 growth, pair moves 40.
                LanternGrowth.Bonus(me, LanternRing.AwakeRing(me), move >= Gate ? 120f : 40f);
                me.Message(MessageHud.MessageType.Center,
                    Loc.T("lantern_team_done", Loc.T("lantern_team_" + Keys[move])));
                // Einherjar adds its status effect; move 4 throws each participant upward.
                if (move == Einherjar)
                    LanternKit.Give(me, EinherjarSe);
                else if (move == 4)
                    Lift(me);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Accessor for Character.m_body; Lift does nothing when the accessor or the body is null.
        /// </summary>
        static readonly HarmonyLib.AccessTools.FieldRef<Character, Rigidbody> BodyOf
            = SafeAccess.FieldRef<Character, Rigidbody>("m_body");

        static void Lift(Player me)
        {
            if (BodyOf == null || BodyOf(me) == null) return;
            // Impulse of 16 upward plus 4 along LanternConstructs.Flat(me), then LandSoft. After
            // 1.1 seconds, a player who is still alive and off the ground is sent into Dive.
            me.ForceJump(Vector3.up * 16f + LanternConstructs.Flat(me) * 4f, false);
            LanternRing.LandSoft();
            LanternConstructs.After(1.1f, () =>
            {
                if (me != null && !me.IsDead() && !me.IsOnGround()) LanternPowers.Dive(me);
            });
        }

        // -------------------------------------------------------- the moves' own works

        static void Pull(Player player, Vector3 at, float radius, HitData.DamageTypes hurt, float push)
        {
            foreach (Character one in LanternKit.Foes(player, at, radius))
            {
                // The direction points at the centre, flattened. A foe within 0.1 metre of it
                // (squared 0.01) is pushed straight up instead, and bosses get no push.
                Vector3 toward = at - one.transform.position;
                toward.y = 0f;
                HitData hit = LanternPowers.Blow(player, one, at, hurt, one.IsBoss() ? 0f : push);
                hit.m_dir = toward.sqrMagnitude < 0.01f ? Vector3.up : toward.normalized;
                hit.m_staggerMultiplier = 0.5f;
                one.Damage(hit);
            }
        }

        static void Strike(Player player, int move, Vector3 at, List<Cast_> with)
        {
            // One case per move number. Loop values used in a delayed lambda are declared inside
            // the loop so each lambda keeps its own copy; a captured for-loop i would be shared by
            // all of them.
            switch (move)
            {
                case 0:
                    // Pulls foes in at once, then hits a 9 metre area one second later.
                    Pull(player, at, Reach, LanternKit.Damage(0f, 0f, 0f, 0f, 0f, 0f, 0f, 10f), 80f);
                    LanternConstructs.After(1f, () =>
                        LanternKit.Area(player, at, 9f, LanternKit.Damage(0f, 0f, 0f, 60f, 60f, 0f, 0f, 0f), 160f, 6f));
                    break;

                case 1:
                    // Friends within 12 metres get Bifrost run, then four pulses land at 0.3, 0.9,
                    // 1.5 and 2.1 seconds.
                    foreach (Character one in LanternKit.Friends(player, at, Reach))
                        LanternKit.Give(one, BifrostRun);
                    for (int i = 0; i < 4; i++)
                    {
                        float wait = 0.3f + i * 0.6f;
                        LanternConstructs.After(wait, () =>
                            LanternKit.Area(player, at, 10f, LanternKit.Damage(0f, 0f, 0f, GreatReach, 0f, 0f, 0f, GreatReach), 0f, 0.3f));
                    }
                    break;

                case 2:
                    // Six 7 metre pulls, from 0.3 to 2.8 seconds, 0.5 apart.
                    for (int i = 0; i < 6; i++)
                    {
                        float wait = 0.3f + i * 0.5f;
                        LanternConstructs.After(wait, () =>
                            LanternTeam.Pull(player, at, 7f, LanternKit.Damage(6f, 0f, 0f, 22f, 0f, 0f, 0f, 0f), 40f));
                    }
                    break;

                case 3:
                    // Six 9 metre pulses at the same times, each applying Overwhelmed.
                    for (int i = 0; i < 6; i++)
                    {
                        float wait = 0.3f + i * 0.5f;
                        LanternConstructs.After(wait, () =>
                            LanternKit.Area(player, at, 9f, LanternKit.Damage(0f, 0f, 0f, 0f, 20f, 0f, 0f, 0f), 0f, 0.3f, LanternTeam.Overwhelmed));
                    }
                    break;

                case 4: // the lift itself is given to the casters when they hear of the move
                    break;

                case 5:
                    // After 0.4 seconds each hit's direction is bent sideways by its cross product
                    // with up and raised by half, then renormalised, so foes are flung around as
                    // well as away.
                    LanternConstructs.After(0.4f, () =>
                    {
                        foreach (Character one in LanternKit.Foes(player, at, 7f))
                        {
                            HitData hit = LanternPowers.Blow(player, one, at,
                                LanternKit.Damage(90f, 40f, 0f, 0f, 0f, 0f, 0f, 0f), 140f);
                            hit.m_dir = (hit.m_dir + Vector3.Cross(Vector3.up, hit.m_dir) + Vector3.up * 0.5f).normalized;
                            hit.m_staggerMultiplier = 5f;
                            one.Damage(hit);
                        }
                    });
                    break;

                case 6:
                    // Draws foes within 12 metres toward the centre with push 60, or none for
                    // bosses, and keeps the stagger that Blow set.
                    foreach (Character one in LanternKit.Foes(player, at, Reach))
                    {
                        Vector3 toward = at - one.transform.position;
                        toward.y = 0f;
                        HitData hit = LanternPowers.Blow(player, one, at,
                            LanternKit.Damage(0f, 0f, 0f, 55f, 0f, 0f, 15f, 0f), one.IsBoss() ? 0f : 60f);
                        hit.m_dir = toward.sqrMagnitude < 0.01f ? Vector3.up : toward.normalized;
                        one.Damage(hit);
                    }
                    break;

                case 7:
                    foreach (Character one in LanternKit.Foes(player, at, 15f))
                        LanternKit.Strike(player, one, at,
                            LanternKit.Damage(0f, 0f, 0f, 0f, 0f, 45f, 0f, 15f), 20f, 2f);
                    // Heal is called on the same 15 metre area after the strikes.
                    LanternKit.Heal(player, at, 15f, 40f);
                    break;

                case 8:
                    // Non-boss foes alternate in the order Foes returns them. Example: foe 1 with
                    // 500 health is Charmed and the flag turns true; foe 2 gets Terror and it
                    // turns false; foe 3 with 2000 health gets Terror by the health rule and it
                    // turns true; foe 4 gets Terror.
                    bool takenTerror = false;
                    foreach (Character one in LanternKit.Foes(player, at, 14f))
                    {
                        if (one.IsBoss()) continue;
                        LanternKit.Give(one, takenTerror || one.GetMaxHealth() > 1000f
                            ? LanternKit.Terror : LanternKit.Charmed);
                        takenTerror = !takenTerror;
                    }
                    break;

                case 9:
                    // Heavy knockback (40 on bosses, 150 otherwise) with four times stagger, plus
                    // Overwhelmed.
                    foreach (Character one in LanternKit.Foes(player, at, 12f))
                    {
                        HitData hit = LanternPowers.Blow(player, one, at, LanternKit.Damage(30f, 0f, 0f, 0f, 30f, 0f, 0f, 0f),
                            one.IsBoss() ? 40f : 150f);
                        hit.m_staggerMultiplier = 4f;
                        one.Damage(hit);
                        LanternKit.Give(one, Overwhelmed);
                    }
                    break;

                case 10:
                    // Eight pulses, one second apart from 0.3 seconds; each snares and heals, and
                    // only the first charms non-boss foes with at most 1000 health.
                    for (int i = 0; i < 8; i++)
                    {
                        bool first = i == 0;
                        LanternConstructs.After(0.3f + i, () =>
                        {
                            foreach (Character one in LanternKit.Foes(player, at, 7f))
                            {
                                LanternKit.Strike(player, one, at,
                                    LanternKit.Damage(0f, 0f, 10f, 0f, 0f, 0f, 6f, 0f), 0f, 0.2f);
                                LanternKit.Give(one, LanternConstructs.Snared);
                                if (first && !one.IsBoss() && one.GetMaxHealth() <= 1000f)
                                    LanternKit.Give(one, LanternKit.Charmed);
                            }
                            LanternKit.Heal(player, at, 7f, 6f);
                        });
                    }
                    break;

                case 11: // each colour in the band adds its own element
                {
                    // Base damage plus one Elements row per band colour; a band of colours 0, 3
                    // and 6 adds rows 0, 3 and 6. It lands with a heal after 1.2 seconds.
                    HitData.DamageTypes hurt = LanternKit.Damage(0f, 0f, 0f, 0f, 0f, 0f, 0f, 100f);
                    foreach (Cast_ one in with)
                        if (one.Colour >= 0 && one.Colour < Elements.Length) hurt.Add(Elements[one.Colour], 1);
                    LanternConstructs.After(1.2f, () =>
                    {
                        LanternKit.Area(player, at, 22f, hurt, 180f, 8f);
                        LanternKit.Heal(player, at, 22f, 80f);
                    });
                    break;
                }

                case 12:
                    // Einherjar's own hit is immediate; its larger effect is the status Teamed
                    // gives the casters.
                    LanternKit.Area(player, at, 14f, LanternKit.Damage(0f, 0f, 0f, 0f, 0f, 40f, 0f, 80f), 120f, 5f);
                    break;
            }
        }

        // --------------------------------------------------------------- the display

        // Per move: the main colour and the counter colour.
        static readonly Color[][] Tones =
        {
            new[] { new Color(1f, 0.16f, 0.10f), new Color(1f, 0.82f, 0.12f) },
            new[] { new Color(0.25f, 1f, 0.40f), new Color(1f, 0.94f, 0.78f) },
            new[] { new Color(0.17f, 0.60f, 1f), new Color(1f, 0.50f, 0.06f) },
            new[] { new Color(0.17f, 0.60f, 1f), new Color(0.85f, 0.95f, 1f) },
            new[] { new Color(1f, 0.94f, 0.78f), new Color(0.78f, 0.28f, 1f) },
            new[] { new Color(0.25f, 1f, 0.40f), new Color(1f, 0.16f, 0.10f) },
            new[] { new Color(1f, 0.50f, 0.06f), new Color(1f, 0.82f, 0.12f) },
            new[] { new Color(0.78f, 0.28f, 1f), new Color(1f, 0.94f, 0.78f) },
            new[] { new Color(1f, 0.82f, 0.12f), new Color(0.78f, 0.28f, 1f) },
            new[] { new Color(0.25f, 1f, 0.40f), new Color(0.17f, 0.60f, 1f) },
            new[] { new Color(0.25f, 1f, 0.40f), new Color(0.78f, 0.28f, 1f) },
            new[] { new Color(1f, 0.94f, 0.78f), new Color(0.60f, 0.40f, 1f) },
            new[] { new Color(1f, 0.94f, 0.78f), new Color(1f, 0.75f, 0.30f) },
        };

        static readonly Color[] Bow =
        {
            new Color(1f, 0.25f, 0.20f),  // red
            new Color(1f, 0.60f, 0.15f),  // orange
            new Color(1f, 0.92f, 0.30f),  // yellow
            new Color(0.30f, 1f, 0.45f),  // green
            new Color(0.30f, 0.60f, 1f),  // blue
            new Color(0.75f, 0.35f, 1f),  // violet
        };

        static void Show(int move, Vector3 at, Vector3 size)
        {
            // Only move numbers with a Tones row are shown; others return before any sound.
            if (move < 0 || move >= Tones.Length) return;
            Color colour = Tones[move][0];
            Color counter = Tones[move][1];
            // metal is the midpoint of the two tones, used by move 4 and the closing flash.
            Color metal = Color.Lerp(colour, counter, 0.5f);
            LanternLooks.Sound("sfx_fader_bell", at);

            // Cases 0 to 11 each have their own layout; move 12 takes the default.
            switch (move)
            {
                case 0: LanternShow.Field(at, counter, 12f, 1.2f, -6f, 0.2f, "fx_Fader_Fissure_Prespawn");
                        LanternShow.Spires(at, Color.Lerp(counter, Color.white, 0.4f), 10f, 16, 2.4f);
                        LanternLooks.Sound("sfx_prespawn_fader", at);
                        LanternShow.Nova(at, colour, 9f, "fx_Fader_Roar", "sfx_trollfire_roar", 2f);
                        LanternLooks.Burst("fx_fireball_staff_explosion", at, colour, 2f);
                        LanternLooks.Burst("fx_fenring_icenova", at, counter, 2f); break;
                case 1: for (int k = 0; k < Bow.Length; k++)
                        { Vector3 o = Vector3.up * (3f + k * 0.25f);
                          LanternFlash.Line(at - Vector3.right * 10f + o, at + Vector3.right * 10f + o, Bow[k], 0.3f, 2.6f, false); }
                        LanternShow.Field(at, colour, 10f, 2.4f, 1f, 0.8f, "fx_DvergerMage_Support_start");
                        LanternLooks.Sound("sfx_staffthunderblood_thunder", at); break;
                case 2: LanternShow.Field(at, colour, 7f, 3f, 10f, -0.3f, "vfx_serpent_watersurface");
                        LanternShow.Field(at, counter, 4f, 3f, -12f, 1.5f, "fx_fireball_staff_explosion");
                        LanternLooks.Burst("fx_lavabomb_explosion", at, counter, 1.4f);
                        LanternLooks.Sound("SFX_sink_water", at); break;
                case 3: LanternShow.Field(at, colour, 9f, 3f, 8f, 0.4f, "fx_frostcloud");
                        LanternShow.Spires(at, counter, 8f, 20, 2f);
                        LanternLooks.Burst("vfx_Frost", at + Vector3.up, counter, 3f);
                        LanternLooks.Sound("sfx_frozenking_spikerain_explosion", at); break;
                case 4: LanternLooks.Burst("vfx_raven_feathers", at + Vector3.up, colour, 3f);
                        LanternLooks.Burst("fx_fallenfalkyrie_spin", at, counter, 1.6f);
                        LanternLooks.Sound("sfx_valkyrie_flapwing", at);
                        LanternLooks.Sound("sfx_fallenvalkyrie_screech", at);
                        LanternPillar.Raise(at, metal);                                   break;
                // Einherjar is used here only as a count: twelve spires on a 4 metre ring in
                // alternating tones.
                case 5: for (int i = 0; i < Einherjar; i++)
                        { float a = i * Mathf.PI * 2f / Einherjar;
                          LanternSpire.Raise(LanternConstructs.Ground(at + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 4f),
                              i % 2 == 0 ? colour : counter, 3.4f); }
                        LanternShow.Nova(at, colour, 7f, "vfx_troll_groundslam", "sfx_frozenking_doubleslam_explosion", 2f);
                        LanternLooks.Burst("fx_gdking_rootspawn", at, colour, 2f);        break;
                case 6: LanternShow.Nova(at, colour, 12f, "fx_fader_firebreath", "sfx_fader_firebreath_out", 1.2f);
                        LanternLooks.Burst("vfx_ghost_spawn", at + Vector3.up, counter, 2.4f);
                        LanternLooks.Scorch(at, colour, 10f, 6f);                         break;
                // Twelve spokes of 14 metres from above the centre, in alternating tones.
                case 7: for (int i = 0; i < Einherjar; i++)
                        { float a = i * Mathf.PI * 2f / Einherjar;
                          LanternFlash.Line(at + Vector3.up * 2f, at + Vector3.up + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 14f,
                              i % 2 == 0 ? colour : counter, 0.12f, 0.6f, true); }
                        LanternLooks.Burst("fx_chainlightning_spread", at + Vector3.up, colour, 2f);
                        LanternLooks.Burst("fx_DvergerMage_Support_start", at, counter, 1.2f);
                        LanternLooks.Sound("sfx_weapons_lightning_chain", at);            break;
                case 8: LanternShow.Nova(at, colour, 14f, "fx_Fader_Roar", "sfx_ghost_alert", 1f);
                        LanternLooks.Burst("vfx_lox_love", at + Vector3.up * 2f, counter, 3f);
                        LanternLooks.Burst("vfx_ghost_spawn", at + Vector3.up, colour, 2f);
                        LanternLooks.Sound("sfx_love", at);                               break;
                // Seven spires in a row along x, 1.6 metres apart, from -4.8 to 4.8.
                case 9: for (int i = -3; i <= 3; i++)
                            LanternSpire.Raise(LanternConstructs.Ground(at + Vector3.right * (i * 1.6f)), counter, 4.5f);
                        LanternShow.Nova(at, counter, 12f, "vfx_WaterImpact_VikingShip", "sfx_ship_waterimpact", 1.6f);
                        LanternLooks.Burst("fx_WaterImpact_Big", at, colour, 2f);         break;
                case 10:LanternShow.Field(at, colour, 7f, 8f, 1f, 0.3f, "fx_gdking_rootspawn");
                        LanternShow.Spires(at, colour, 7f, 18, 1.6f);
                        LanternShow.Spires(at, counter, 6f, 14, 1.1f);
                        LanternShow.Rain(at, counter, 7f, 10, 1.5f, 0.6f, "vfx_lox_love");
                        LanternLooks.Burst("vfx_firetree_regrow", at, colour, 2f);
                        LanternLooks.Sound("sfx_staff_elder_grow", at);
                        LanternLooks.Sound("sfx_love", at);                               break;
                // The mask comes from size.y as Fire packed it. Each set bit k puts a pillar in
                // that ring colour on a 9 metre circle of seven points; mask 6 raises pillars at k
                // 1 and 2.
                case 11:{ int mask = Mathf.RoundToInt(size.y);
                        LanternShow.Field(at, colour, 22f, 3f, 2f, 1f, "fx_Fader_Fissure_Prespawn");
                        for (int k = 0; k < 7; k++)
                            if ((mask & (1 << k)) != 0)
                            { float a = k * Mathf.PI * 2f / 7f;
                              LanternPillar.Raise(at + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 9f, LanternRing.Tone(k)); }
                        LanternShow.Nova(at, counter, 22f, "fx_fader_meteor_hit", "sfx_frozenking_doubleslam_explosion", 1.4f);
                        LanternLooks.Flash(at + Vector3.up * 8f, counter, 14f, 2.5f);     } break;
                default:
                        LanternPillar.Raise(at, colour);
                        LanternShow.Nova(at, counter, 14f, "fx_Fader_Roar", "sfx_fallenvalkyrie_screech", 2f);
                        LanternLooks.Burst("vfx_raven_feathers", at + Vector3.up * 3f, colour, 4f);
                        LanternShow.Rain(at, counter, 12f, 14, 1f, 1.4f, "fx_FallenValkyrie_projectile_explosion"); break;
            }
            // Every shown move ends with this flash three metres above the centre.
            LanternLooks.Flash(at + Vector3.up * 3f, metal, 14f, 2f);
        }
    }
}
