using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using CysaRa.Api;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Who is doing what. Every fight keeps a per-person record of what was handed out, what
    /// arrived at you, what was restored, how many kills were made and what pets added, and the
    /// meter panel in <c>DamageMeterHud</c> shows it.
    ///
    /// A blow of yours or your pet's is estimated where <c>Character.Damage</c> is entered, after the
    /// victim's resistances, armour, backstab and staggering are applied to a copy of the hit. What
    /// you take is read off your own health around <c>Character.ApplyDamage</c>, and heals are read
    /// where <c>Character.Heal</c> is entered, skipping food regeneration and status effect ticks.
    /// With sharing on, each machine sends its totals to the host, which hands them on to
    /// players standing nearby or in the same party.
    /// </summary>
    [HarmonyPatch]
    internal static class DamageMeter
    {
        /// <summary>The personal switch.</summary>
        internal static PlayerOption<bool> Enabled;

        /// <summary>The meter's key.</summary>
        internal static ConfigEntry<KeyboardShortcut> Key;

        /// <summary>Whether a host passes your totals around a party; off without it, and behind the switch.</summary>
        internal static Synced<bool> Shares;

        internal const string ReportRpc = "CysaRa_DamageReport";
        internal const string ShareRpc = "CysaRa_DamageShare";

        /* Everything below happens on the one thread the game runs on; the receiving end of a
         * group report runs inside the game's own packet pump, so it writes into memory only and
         * the per-frame work finds it there. */

        /// <summary>The numbers you are being shown; changing any ranking rebuilds it.</summary>
        internal static int Changes { get; private set; }

        /// <summary>The one fight in progress.</summary>
        internal static Segment Current;

        /// <summary>Recent fights, newest first; the panel flips through them.</summary>
        internal static readonly List<Segment> Past = new List<Segment>();

        /// <summary>Everything, this run.</summary>
        internal static readonly Segment Whole = new Segment { Overall = true };

        /// <summary>How long with nothing happening before the fight is over.</summary>
        internal const float FightGap = 8f;
        /// <summary>How many finished fights are kept to flip between.</summary>
        internal const int MostPast = 10;
        /// <summary>Pets a party member is believed to be running at once.</summary>
        private const int MostPets = 8;
        /// <summary>Distinct targets counted per person in one fight.</summary>
        private const int MostTargets = 40;
        /// <summary>Members of a group one person is sent the totals of.</summary>
        private const int MostShared = 24;
        /// <summary>How often your own totals go to your group, at most.</summary>
        private const float SendEvery = 1f;
        /// <summary>The host does not hand your totals to somebody standing far away: same place, or the same party.</summary>
        private const float ShareReach = 100f;
        /// <summary>The most one reported value may be; keeps a forged report from being an overflow.</summary>
        private const float MostPerReport = 10000000f;
        /// <summary>Where the damage came from.</summary>
        internal const int KindCount = 6;
        internal const int KindWeapon = 0;
        internal const int KindRanged = 1;
        internal const int KindMagic = 2;
        internal const int KindLegend = 3;
        internal const int KindRing = 4;
        internal const int KindOther = 5;
        /// <summary>The version your totals are sent under; changing them means changing this.</summary>
        private const byte Version = 1;

        /// <summary>What your own peer has done to describe, in a shape the wire can carry.</summary>
        internal sealed class Bundle
        {
            public float Damage;
            public float Taken;
            public float Healing;
            /// <summary>The hardest single blow behind the damage; pets do not take part.</summary>
            public float Top;
            /// <summary>Blows that finished off whatever they were aimed at.</summary>
            public int Kills;
            public bool Empty => Damage <= 0 && Taken <= 0 && Healing <= 0 && Kills <= 0 && Pets.Count == 0;

            public readonly float[] Kinds = new float[KindCount];
            /// <summary>Pet name and the damage it dealt.</summary>
            public readonly Dictionary<string, float> Pets = new Dictionary<string, float>();

            public void Clear()
            {
                Damage = Taken = Healing = Top = 0;
                Kills = 0;
                Array.Clear(Kinds, 0, Kinds.Length);
                Pets.Clear();
            }

            public void Merge(Bundle other)
            {
                Damage += other.Damage;
                Taken += other.Taken;
                Healing += other.Healing;
                Kills += other.Kills;
                Top = Mathf.Max(Top, other.Top);
                for (var d = 0; d < KindCount; d++)
                {
                    Kinds[d] += other.Kinds[d];
                }
                foreach (var kv in other.Pets)
                {
                    AddPet(kv.Key, kv.Value);
                }
            }

            public void AddPet(string name, float amount)
            {
                if (Pets.TryGetValue(name, out var previous))
                {
                    Pets[name] = previous + amount;
                }
                else if (Pets.Count < MostPets)
                {
                    Pets[name] = amount;
                }
            }
        }

        /// <summary>One body, in one fight.</summary>
        internal sealed class Actor
        {
            public long Id;
            public long PlayerId;
            public bool Self;
            public string Name = "";
            public float Damage;
            public float Taken;
            public float Healing;
            public float Top;
            public float PetDamage;
            public int Kills;

            public readonly float[] Kinds = new float[KindCount];
            public readonly Dictionary<string, float> Pets = new Dictionary<string, float>();
            public readonly Dictionary<string, float> Targets = new Dictionary<string, float>();
        }

        /// <summary>A fight or the whole run.</summary>
        internal sealed class Segment
        {
            public readonly Dictionary<long, Actor> Actors = new Dictionary<long, Actor>();
            public float Start;
            public float Last;
            public string Name = "";
            public string Boss = "";
            public float Active;
            public bool Open;
            public bool Overall;

            /// <summary>How much fighting there has been, for a rate.</summary>
            public float Seconds(float now)
            {
                if (Overall)
                {
                    // The whole run counts the time of closed fights plus the one still going.
                    var current = Current != null ? now - Current.Start : 0;
                    return Mathf.Max(1f, Active + current);
                }
                // At least one second, so a rate never divides by zero or balloons in a fight of
                // an instant.
                return Mathf.Max(1f, (Open ? now : Last) - Start);
            }
        }

        private sealed class BossSeen
        {
            public Character Body;
            public string Name;
            /// <summary>What was left of it the last time somebody looked.</summary>
            public float Share = 1f;
        }

        /// <summary>One reporter's totals on the host, with where and who they are.</summary>
        private struct Mate
        {
            public long Uid;
            public long Id;
            public string Name;
            public Vector3 At;
            public Bundle Data;
        }

        /* --- state ------------------------------------------------------------------------------- */

        private static float _nextSend;
        private static float _nextShare;
        private static float _healthBefore = -1f;
        private static int _ambient;
        private static bool _rpcs;
        private static bool _broken;
        private static bool _serverBroken;

        /* Timing section ids, registered once at class init so a toggle never re-registers. */
        private static readonly int TickTiming = CysaRa.Timing.Part("Damage meter after Hud.Update");
        private static readonly int ServerTiming = CysaRa.Timing.Part("Damage meter after ZNet.Update");

        /// <summary>What your own peer has done since it was last sent.</summary>
        private static readonly Bundle Outgoing = new Bundle();
        private static readonly Dictionary<long, Bundle> Inbox = new Dictionary<long, Bundle>();
        private static readonly List<BossSeen> Bosses = new List<BossSeen>();
        private static readonly HashSet<int> Felled = new HashSet<int>();
        private static readonly Bundle Scratch = new Bundle();

        /// <summary>Type name prefixes whose hits count as other.</summary>
        private static readonly string[] OtherNames =
        {
            "Admin", "TestPilot", "Diving", "GrudgeRope", "Companion", "Ship", "Sea",
            "Kraken", "Boss", "Flashbang", "TrainingYard", "Collateral",
        };
        /// <summary>Type name prefixes whose hits keep the kind of the weapon skill they landed with.</summary>
        private static readonly string[] WeaponNames =
        {
            "Affixes", "LootMarks", "LootRunes", "LootSets", "ShieldBash", "ReturningThrow",
            "DualWield", "CombatTweaks", "Archery",
        };
        private static readonly Dictionary<Type, int> KindByType = new Dictionary<Type, int>();

        private static readonly List<Mate> Reporters = new List<Mate>();
        private static readonly List<long> Listeners = new List<long>();
        private static readonly List<Vector3> ListenerAt = new List<Vector3>();
        private static readonly List<long> ListenerId = new List<long>();

        internal static void Bump() => Changes++;

        internal static bool On => Enabled != null && Enabled.Value;
        internal static bool Sharing => Shares != null && Shares.Value;

        /// <summary>Throw everything away; joining a world is a place that has just changed.</summary>
        internal static void Reset()
        {
            Whole.Actors.Clear();
            Whole.Active = 0;
            Current = null;
            Past.Clear();
            Bosses.Clear();
            Felled.Clear();
            DamageMeterHud.Cleared();
            Bump();
        }

        /* --- rpcs and the fight itself ------------------------------------------------------------------------------- */

        [HarmonyPostfix, HarmonyPatch(typeof(Game), "Start")]
        private static void RegisterRpcs()
        {
            // Cleared first so a failed registration leaves the meter counting only your own
            // fights.
            _rpcs = false;
            var routed = ZRoutedRpc.instance;
            if (routed == null)
            {
                return;
            }
            try
            {
                routed.Register<ZPackage>(ReportRpc, OnReport);
                routed.Register<ZPackage>(ShareRpc, OnShare);
                _rpcs = true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Damage meter: could not set up its messages, so it only counts your " +
                                    "own fights this session. " + e.Message);
            }
            Inbox.Clear();
            Outgoing.Clear();
            Reset();
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Hud), "Update")]
        private static void AfterHud()
        {
            if (_broken)
            {
                return;
            }
            var span = CysaRa.Timing.Begin();
            try
            {
                Tick();
            }
            catch (Exception e)
            {
                // One failure turns the meter off until restart, so a fault does not throw every
                // frame.
                _broken = true;
                DamageMeterHud.Hide();
                Plugin.Log.LogError("Damage meter tripped up and is off until the game restarts. " +
                                    "The rest keep going. " + e);
            }
            finally
            {
                CysaRa.Timing.Add(TickTiming, span);
            }
        }

        /// <summary>Once a frame: what got handed out since last time is sent, a quiet fight closes, and the panel is told.</summary>
        private static void Tick()
        {
            if (!On)
            {
                DamageMeterHud.Hide();
                // Turning the meter off throws away what it holds, so turning it back on starts
                // clean.
                if (Current != null || Whole.Actors.Count > 0)
                {
                    Reset();
                }
                return;
            }
            var now = Time.time;
            if (Current != null && now - Current.Last > FightGap)
            {
                Close(now);
            }
            WatchBosses();
            Send(now);
            DamageMeterHud.Tick(Player.m_localPlayer);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(ZNet), "Update")]
        private static void AfterNet()
        {
            if (_serverBroken || ZNet.instance == null || !ZNet.instance.IsServer() || !Sharing || !_rpcs)
            {
                return;
            }
            var span = CysaRa.Timing.Begin();
            try
            {
                ShareOut();
            }
            catch (Exception e)
            {
                _serverBroken = true;
                Plugin.Log.LogError("Damage meter: the server stopped sharing totals until it restarts. " + e);
            }
            finally
            {
                CysaRa.Timing.Add(ServerTiming, span);
            }
        }

        private static Segment Begin(float now)
        {
            if (Current == null)
            {
                Current = new Segment { Start = now, Last = now, Open = true };
                Bump();
            }
            Current.Last = now;
            return Current;
        }

        private static void Close(float now)
        {
            var fight = Current;
            Current = null;
            if (fight == null)
            {
                return;
            }
            fight.Open = false;
            // The fight's length goes into the run's active time before its name is fixed, whether
            // or not it is kept.
            Whole.Active += Mathf.Max(0f, fight.Last - fight.Start);
            fight.Name = Name(fight);
            /* A fight with nothing in it is not kept. */
            var hurt = false;
            foreach (var actor in fight.Actors.Values)
            {
                if (actor.Damage > 0 || actor.PetDamage > 0 || actor.Healing > 0 || actor.Taken > 0)
                {
                    hurt = true;
                    break;
                }
            }
            if (hurt)
            {
                // Newest first; past MostPast, the oldest are dropped.
                Past.Insert(0, fight);
                while (Past.Count > MostPast)
                {
                    Past.RemoveAt(Past.Count - 1);
                }
            }
            // Bosses and kills are per fight, so a body felled in one fight can count as a kill
            // again in the next.
            Bosses.Clear();
            Felled.Clear();
            DamageMeterHud.FightClosed(fight);
            Bump();
        }

        /// <summary>A boss someone here saw falling, else whatever you hit hardest in the fight.</summary>
        private static string Name(Segment fight)
        {
            if (!string.IsNullOrEmpty(fight.Boss))
            {
                return fight.Boss;
            }
            string best = null;
            var top = 0f;
            // Only your own row, id 0, names a fight; the target with the most damage wins, and a
            // tie keeps whichever came first.
            if (fight.Actors.TryGetValue(0, out var you))
            {
                foreach (var row in you.Targets)
                {
                    if (row.Value > top)
                    {
                        top = row.Value;
                        best = row.Key;
                    }
                }
            }
            return best ?? Loc.T("dpsmeter_fight_unnamed");
        }

        private static Actor ActorIn(Segment segment, long id, long playerId, string name, bool self)
        {
            if (!segment.Actors.TryGetValue(id, out var actor))
            {
                actor = new Actor { Id = id, Self = self };
                segment.Actors[id] = actor;
            }
            if (playerId != 0)
            {
                actor.PlayerId = playerId;
            }
            if (!string.IsNullOrEmpty(name))
            {
                actor.Name = name;
            }
            return actor;
        }

        private static void Apply(Segment segment, long id, long playerId, string name, bool self,
            Bundle bundle, string target, float targetAmount)
        {
            var actor = ActorIn(segment, id, playerId, name, self);
            actor.Damage += bundle.Damage;
            actor.Taken += bundle.Taken;
            actor.Healing += bundle.Healing;
            actor.Kills += bundle.Kills;
            actor.Top = Mathf.Max(actor.Top, bundle.Top);
            for (var d = 0; d < KindCount; d++)
            {
                actor.Kinds[d] += bundle.Kinds[d];
            }
            foreach (var kv in bundle.Pets)
            {
                actor.PetDamage += kv.Value;
                if (actor.Pets.TryGetValue(kv.Key, out var previous))
                {
                    actor.Pets[kv.Key] = previous + kv.Value;
                }
                else if (actor.Pets.Count < 16)
                {
                    actor.Pets[kv.Key] = kv.Value;
                }
            }
            if (target != null && targetAmount > 0)
            {
                if (actor.Targets.TryGetValue(target, out var previous))
                {
                    actor.Targets[target] = previous + targetAmount;
                }
                else if (actor.Targets.Count < MostTargets)
                {
                    actor.Targets[target] = targetAmount;
                }
            }
        }

        /// <summary>Count one body's numbers for this fight and for the whole run.</summary>
        private static void Record(long id, long playerId, string name, bool self,
            Bundle bundle, string target, float targetAmount)
        {
            var now = Time.time;
            /* A heal while nothing is happening does not start a fight. */
            if (bundle.Damage > 0 || bundle.Taken > 0 || bundle.Pets.Count > 0)
            {
                Begin(now);
            }
            Apply(Whole, id, playerId, name, self, bundle, target, targetAmount);
            if (Current != null)
            {
                Apply(Current, id, playerId, name, self, bundle, target, targetAmount);
            }
            Bump();
        }

        private static string SelfName()
        {
            var me = Player.m_localPlayer;
            return me != null ? me.GetPlayerName() : "";
        }

        private static long SelfId()
        {
            var me = Player.m_localPlayer;
            return me != null ? me.GetPlayerID() : 0;
        }

        private static void Local(Bundle bundle, string target, float targetAmount)
        {
            // Your own row always has id 0, so it never collides with a peer uid in the actors.
            Record(0, SelfId(), SelfName(), true, bundle, target, targetAmount);
            if (Sharing && _rpcs)
            {
                Outgoing.Merge(bundle);
            }
        }

        /* --- measuring ------------------------------------------------------------------------------- */

        /// <summary>
        /// A blow of yours or your pet's lands: estimate what will leave its victim before the game
        /// takes it off the victim's health. Last priority, so the other prefixes have had their say.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Character), "Damage"), HarmonyPriority(Priority.Last)]
        private static void Struck(Character __instance, HitData hit, bool __runOriginal)
        {
            if (!__runOriginal || !On || hit == null || __instance == null || hit.m_attacker.IsNone())
            {
                return;
            }
            try
            {
                var me = Player.m_localPlayer;
                // Hits on you are counted as taken, not dealt, and a dead victim cannot lose more
                // health.
                if (me == null || __instance == me || __instance.IsDead())
                {
                    return;
                }
                var mine = GameAccess.ByLocal(hit, me);
                string pet = null;
                if (!mine)
                {
                    /* Only your own pets count. */
                    pet = PetName(hit, me);
                    if (pet == null)
                    {
                        return;
                    }
                }
                if (Refused(__instance, hit, me, mine))
                {
                    return;
                }
                // Health is read before the original method runs, so the estimate is capped at
                // what the victim really had left, and a body already at zero is not counted
                // again.
                var before = __instance.GetHealth();
                if (before <= 0)
                {
                    return;
                }
                var estimated = Estimate(__instance, hit, before);
                if (estimated <= 0)
                {
                    return;
                }
                // Felled makes a kill count once per body per fight; a second blow on a body
                // already counted as dying adds damage but no kill. The 0.05 margin lets an
                // estimate just under the health still count, as with 99.96 against 100.
                var killing = estimated >= before - 0.05f && Felled.Add(__instance.GetInstanceID());
                var targetName = Localization.instance.Localize(__instance.m_name);
                Scratch.Clear();
                if (mine)
                {
                    Scratch.Damage = estimated;
                    Scratch.Top = estimated;
                    Scratch.Kinds[KindOf(hit)] = estimated;
                }
                else
                {
                    Scratch.Pets[pet] = estimated;
                }
                if (killing)
                {
                    Scratch.Kills = 1;
                }
                Local(Scratch, targetName, estimated);
                if (__instance.IsBoss())
                {
                    Saw(__instance, targetName, before - estimated);
                }
            }
            catch (Exception e)
            {
                Plugin.Detail("Damage meter: a hit was left uncounted (" + e.Message + ").");
            }
        }

        /// <summary>
        /// Hits that do not count: a guarded creature, a player without PvP, or a player your party or
        /// guild keeps friendly fire off for, unless you are duelling them.
        /// </summary>
        private static bool Refused(Character victim, HitData hit, Player local, bool mine)
        {
            if (NpcGuard.IsGuarded(victim))
            {
                return true;
            }
            // Only your own blows on a player are vetted for PvP; a pet's hit on a player goes
            // through.
            if (!(victim is Player player) || !mine)
            {
                return false;
            }
            // A hit that ignores PvP still counts on a player with PvP off.
            if (!player.IsPVPEnabled() && !hit.m_ignorePVP)
            {
                return true;
            }
            var theirs = player.GetPlayerID();
            // A duel overrides friendly fire settings for party and guild alike.
            if (Parties.InDuelWith(theirs))
            {
                return false;
            }
            var mine2 = local.GetPlayerID();
            return Parties.FriendlyFireOff && Parties.SameParty(theirs, mine2)
                || Guilds.FriendlyFireOff && Guilds.SameGuild(theirs, mine2);
        }

        /// <summary>
        /// What <c>Character.Damage</c> will take from the body, from the hit and the victim as they
        /// stand right now, at most its health. Done on a copy because applying resistances and
        /// armour changes the hit.
        /// </summary>
        private static float Estimate(Character victim, HitData hit, float health)
        {
            // The hit is cloned because ApplyModifier, ApplyResistance and ApplyArmor change it in
            // place, and the game still has to apply the untouched hit itself.
            var round = hit.Clone();
            if (!victim.IsPlayer())
            {
                var monster = victim.GetBaseAI();
                // Backstab and stagger only apply to creatures, and backstab only to one that is
                // not alerted; a bonus of 1 or less changes nothing, so it is skipped.
                if (monster != null && !monster.IsAlerted() && round.m_backstabBonus > 1f)
                {
                    round.ApplyModifier(round.m_backstabBonus);
                }
                if (victim.IsStaggering())
                {
                    round.ApplyModifier(2f);
                }
            }
            round.ApplyResistance(victim.GetDamageModifiers(null), out _);
            if (victim.IsPlayer())
            {
                round.ApplyArmor(victim.GetBodyArmor());
            }
            else
            {
                if (Game.instance != null)
                {
                    round.ApplyModifier(Game.instance.GetDifficultyDamageScaleEnemy(victim.transform.position));
                }
                // Creatures take the difficulty scale for where they stand and the player damage
                // rate; players take armour instead.
                round.ApplyModifier(Game.m_playerDamageRate);
            }
            // The estimate never exceeds the victim's health, so overkill on a 30 health creature
            // hit for 120 counts as 30.
            return Mathf.Min(round.GetTotalDamage(), health);
        }

        /// <summary>The name of your own tamed creature that struck this hit, else null.</summary>
        private static string PetName(HitData hit, Player local)
        {
            var attacker = hit.GetAttacker();
            if (attacker == null || attacker is Player || !attacker.IsTamed())
            {
                return null;
            }
            var view = attacker.GetComponent<ZNetView>();
            var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            var owned = zdo != null && CompanionDismiss.BelongsTo(zdo, local.GetPlayerID(), local.GetPlayerName());
            if (!owned)
            {
                var monster = attacker.GetComponent<MonsterAI>();
                owned = monster != null && monster.GetFollowTarget() == local.gameObject;
            }
            if (!owned)
            {
                return null;
            }
            var name = attacker.GetHoverName();
            if (string.IsNullOrEmpty(name))
            {
                name = Localization.instance.Localize(attacker.m_name);
            }
            return name.Length <= 32 ? name : name.Substring(0, 32);
        }

        /// <summary>Which kind a hit was, from the part of the mod that caused it or else its skill.</summary>
        private static int KindOf(HitData hit)
        {
            var vanilla = Vanilla(hit);
            try
            {
                // Skips two frames, this method and Struck, so the walk starts at whatever called
                // Character.Damage; only the first 24 frames are looked at.
                var trace = new System.Diagnostics.StackTrace(2, false);
                var deepest = Math.Min(trace.FrameCount, 24);
                for (var f = 0; f < deepest; f++)
                {
                    var method = trace.GetFrame(f)?.GetMethod();
                    var declared = method?.DeclaringType;
                    /* Patch bodies are compiler-mangled and declared inside the class that holds
                     * them, so walk out to the type whose name actually says where this came
                     * from. Frames from outside the mod fall through to the skill's kind. */
                    while (declared != null && declared.DeclaringType != null)
                    {
                        declared = declared.DeclaringType;
                    }
                    if (declared == null || declared == typeof(DamageMeter))
                    {
                        continue;
                    }
                    var ns = declared.Namespace;
                    if (ns == null || !ns.StartsWith("CysaRa", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    // The kind is cached per declaring type so each type's name is classified only
                    // once.
                    if (!KindByType.TryGetValue(declared, out var kind))
                    {
                        /* Each part of the mod keeps to a type name prefix of its own. */
                        kind = Classify(declared.Name);
                        KindByType[declared] = kind;
                    }
                    /* A weapon's tricks give back whatever kind the blow they land with had. */
                    return kind < 0 ? vanilla : kind;
                }
            }
            catch (Exception)
            {
                /* No owner: the game's own reading of the skill. */
            }
            return vanilla;
        }

        internal static int Classify(string name)
        {
            // The Lantern prefix is checked before the lists, so it wins over any list entry it
            // would also match.
            if (name.StartsWith("Lantern", StringComparison.Ordinal))
            {
                return KindRing;
            }
            foreach (var prefix in WeaponNames)
            {
                if (name.StartsWith(prefix, StringComparison.Ordinal))
                {
                    /* The hit's own skill decides. */
                    return -1;
                }
            }
            // Weapon prefixes are checked before the other list, so a name matching both keeps its
            // skill's kind.
            foreach (var prefix in OtherNames)
            {
                if (name.StartsWith(prefix, StringComparison.Ordinal))
                {
                    return KindOther;
                }
            }
            /* Everything else of the mod counts as legendary. */
            return KindLegend;
        }

        private static int Vanilla(HitData hit)
        {
            switch (hit.m_skill)
            {
                case Skills.SkillType.Bows:
                case Skills.SkillType.Crossbows:
                    return KindRanged;
                case Skills.SkillType.ElementalMagic:
                case Skills.SkillType.BloodMagic:
                    return KindMagic;
                default:
                    return KindWeapon;
            }
        }

        /// <summary>Names a boss as one someone here has seen, keeping how much there is left of it.</summary>
        private static void Saw(Character boss, string name, float left)
        {
            foreach (var seen in Bosses)
            {
                if (seen.Body == boss)
                {
                    // Max health is floored at 1 so a zero maximum cannot divide by zero; the
                    // share stays between 0 and 1.
                    seen.Share = Mathf.Clamp01(left / Mathf.Max(1f, boss.GetMaxHealth()));
                    return;
                }
            }
            // At most six bosses are followed per fight; others hit after that do not name it.
            if (Bosses.Count < 6)
            {
                Bosses.Add(new BossSeen
                {
                    Body = boss,
                    Name = name,
                    Share = Mathf.Clamp01(left / Mathf.Max(1f, boss.GetMaxHealth())),
                });
            }
        }

        /// <summary>A boss that falls, or vanishes nearly empty, names the fight; one that merely left is forgotten.</summary>
        private static void WatchBosses()
        {
            // Walks backwards because fallen or vanished bosses are removed during the loop.
            for (var s = Bosses.Count - 1; s >= 0; s--)
            {
                var seen = Bosses[s];
                /* Unity's null check also says whether the body has been destroyed. */
                var gone = seen.Body == null;
                // A body that has gone counts as fallen only if at most 5 percent of it was left
                // when last seen; one that left with more is simply forgotten.
                var died = !gone && (seen.Body.IsDead() || seen.Body.GetHealth() <= 0f)
                           || gone && seen.Share <= 0.05f;
                if (!gone && !died)
                {
                    seen.Share = Mathf.Clamp01(seen.Body.GetHealth() / Mathf.Max(1f, seen.Body.GetMaxHealth()));
                    continue;
                }
                Bosses.RemoveAt(s);
                // A boss that falls between fights is dropped without naming anything, since there
                // is no fight to name.
                if (died && Current != null)
                {
                    Current.Boss = seen.Name;
                    DamageMeterHud.BossFell(Current, seen.Name);
                }
            }
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Character), "ApplyDamage")]
        private static void BeforeHurt(Character __instance)
        {
            // Reset on every call so a value left from another character's damage is never used
            // for yours.
            _healthBefore = -1f;
            if (On && __instance != null && __instance == Player.m_localPlayer)
            {
                _healthBefore = __instance.GetHealth();
            }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Character), "ApplyDamage")]
        private static void AfterHurt(Character __instance)
        {
            if (_healthBefore < 0 || __instance == null || __instance != Player.m_localPlayer)
            {
                return;
            }
            // Health below zero is read as zero, so taken is what was lost down to empty: 40
            // health hit for 70 counts as 40.
            var taken = _healthBefore - Mathf.Max(0f, __instance.GetHealth());
            _healthBefore = -1f;
            if (taken <= 0)
            {
                return;
            }
            try
            {
                Scratch.Clear();
                Scratch.Taken = taken;
                Local(Scratch, null, 0);
            }
            catch (Exception e)
            {
                Plugin.Detail("Damage meter: a hit you took was left uncounted (" + e.Message + ").");
            }
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Character), "Heal")]
        private static void Healed(Character __instance, float hp)
        {
            if (!On || hp <= 0 || __instance == null || !(__instance is Player) || Player.m_localPlayer == null)
            {
                return;
            }
            /* Your own regeneration from food and status effect ticks is not counted as healing. */
            if (__instance == Player.m_localPlayer && _ambient > 0)
            {
                return;
            }
            try
            {
                if (__instance.IsDead())
                {
                    return;
                }
                var before = __instance.GetHealth();
                if (before <= 0)
                {
                    return;
                }
                // Only the part that fits under max health counts: 30 healed at 90 of 100 counts
                // as 10.
                var restored = Mathf.Min(hp, Mathf.Max(0f, __instance.GetMaxHealth() - before));
                // Restorations of 0.05 or less are dropped, as is healing at full health.
                if (restored <= 0.05f)
                {
                    return;
                }
                Scratch.Clear();
                Scratch.Healing = restored;
                Local(Scratch, null, 0);
            }
            catch (Exception e)
            {
                Plugin.Detail("Damage meter: a heal was left uncounted (" + e.Message + ").");
            }
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Player), "UpdateFood")]
        private static void FoodIn() => _ambient++;

        [HarmonyFinalizer, HarmonyPatch(typeof(Player), "UpdateFood")]
        private static Exception FoodOut(Exception __exception)
        {
            // A finalizer runs even if the method throws, so the counter always comes back down;
            // it is floored at 0 in case a prefix never ran.
            _ambient = Math.Max(0, _ambient - 1);
            return __exception;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(SE_Stats), "UpdateStatusEffect")]
        private static void StatsIn() => _ambient++;

        [HarmonyFinalizer, HarmonyPatch(typeof(SE_Stats), "UpdateStatusEffect")]
        private static Exception StatsOut(Exception __exception)
        {
            _ambient = Math.Max(0, _ambient - 1);
            return __exception;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(SE_Stats), "StartupEffects")]
        private static void StartIn() => _ambient++;

        [HarmonyFinalizer, HarmonyPatch(typeof(SE_Stats), "StartupEffects")]
        private static Exception StartOut(Exception __exception)
        {
            _ambient = Math.Max(0, _ambient - 1);
            return __exception;
        }

        /* --- groups ------------------------------------------------------------------------------- */

        private static void Send(float now)
        {
            // The timer moves on even when there is nothing to send, so sends happen at most once
            // a second.
            if (now < _nextSend)
            {
                return;
            }
            _nextSend = now + SendEvery;
            if (Outgoing.Empty)
            {
                return;
            }
            // A host with no peers, or sharing off, throws the pending totals away so they do not
            // build up until sharing starts.
            if (!Sharing || !_rpcs || ZRoutedRpc.instance == null || ZNet.instance == null
                || (ZNet.instance.IsServer() && ZNet.instance.GetPeers().Count == 0))
            {
                Outgoing.Clear();
                return;
            }
            var package = new ZPackage();
            package.Write(Version);
            Write(package, Outgoing);
            Outgoing.Clear();
            /* Goes to the server. */
            ZRoutedRpc.instance.InvokeRoutedRPC(ReportRpc, package);
        }

        internal static void Write(ZPackage package, Bundle bundle)
        {
            package.Write(bundle.Damage);
            package.Write(bundle.Taken);
            package.Write(bundle.Healing);
            package.Write(bundle.Top);
            package.Write(bundle.Kills);
            var have = 0;
            for (var d = 0; d < KindCount; d++)
            {
                if (bundle.Kinds[d] > 0)
                {
                    // One bit per kind that has damage, bits 0 to 5, so with KindCount at 6 the
                    // mask fits in the byte written below; only kinds with a set bit are followed
                    // by a float.
                    have |= 1 << d;
                }
            }
            package.Write((byte)have);
            for (var d = 0; d < KindCount; d++)
            {
                if ((have & (1 << d)) != 0)
                {
                    package.Write(bundle.Kinds[d]);
                }
            }
            // At most MostPets entries are written, and the count is written first as a byte so
            // Read knows how many pairs follow.
            var pets = Math.Min(bundle.Pets.Count, MostPets);
            package.Write((byte)pets);
            var written = 0;
            foreach (var kv in bundle.Pets)
            {
                if (written >= pets)
                {
                    break;
                }
                package.Write(kv.Key ?? "");
                package.Write(kv.Value);
                written++;
            }
        }

        internal static void Read(ZPackage package, Bundle bundle)
        {
            bundle.Clear();
            bundle.Damage = Clean(package.ReadSingle());
            bundle.Taken = Clean(package.ReadSingle());
            bundle.Healing = Clean(package.ReadSingle());
            bundle.Top = Clean(package.ReadSingle());
            // Kills are clamped separately because they are an int on the wire and Clean only
            // handles floats; a negative or huge count from a peer becomes 0 to 10000.
            bundle.Kills = Mathf.Clamp(package.ReadInt(), 0, 10000);
            var have = package.ReadByte();
            for (var d = 0; d < KindCount; d++)
            {
                if ((have & (1 << d)) != 0)
                {
                    bundle.Kinds[d] = Clean(package.ReadSingle());
                }
            }
            var pets = package.ReadByte();
            for (var p = 0; p < pets; p++)
            {
                var name = package.ReadString() ?? "";
                var amount = Clean(package.ReadSingle());
                if (name.Length > 32)
                {
                    name = name.Substring(0, 32);
                }
                // Entries past MostPets are still read, so the stream stays in step, but are not
                // kept; empty names and zero or negative amounts are read and dropped the same
                // way.
                if (p < MostPets && amount > 0 && name.Length > 0)
                {
                    bundle.AddPet(name, amount);
                }
            }
            /* The hardest blow is never more than the whole damage, whatever was said of it. */
            bundle.Top = Mathf.Min(bundle.Top, bundle.Damage);
        }

        private static float Clean(float value)
        {
            // NaN, infinities, zero and negatives all become 0, and anything above MostPerReport
            // is capped, so no single value can push a running total to infinity.
            if (float.IsNaN(value) || float.IsInfinity(value) || value <= 0)
            {
                return 0;
            }
            return Mathf.Min(value, MostPerReport);
        }

        /// <summary>A player's own fights arriving at the host, kept until they are handed on.</summary>
        private static void OnReport(long sender, ZPackage package)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !Sharing || package == null)
            {
                return;
            }
            try
            {
                // A report under any other version is dropped whole; its layout may differ, and
                // reading it as this one would misread every field after the first.
                if (package.ReadByte() != Version)
                {
                    return;
                }
                var report = new Bundle();
                Read(package, report);
                if (report.Empty)
                {
                    return;
                }
                // At most 64 senders are kept between shares; reports from new senders beyond that
                // are dropped until the next share clears the inbox.
                if (!Inbox.TryGetValue(sender, out var register))
                {
                    if (Inbox.Count >= 64)
                    {
                        return;
                    }
                    register = new Bundle();
                    Inbox[sender] = register;
                }
                register.Merge(report);
            }
            catch (Exception e)
            {
                Plugin.Detail("Damage meter: a report from a player could not be read (" + e.Message + ").");
            }
        }

        /// <summary>Hand each listener the totals of the people near it or in its party.</summary>
        private static void ShareOut()
        {
            var now = Time.time;
            if (now < _nextShare)
            {
                return;
            }
            _nextShare = now + SendEvery;
            if (Inbox.Count == 0)
            {
                return;
            }
            var world = ZNet.instance;
            Reporters.Clear();
            foreach (var person in Inbox)
            {
                // A sender that cannot be identified is left out; its report is still cleared with
                // the rest of the inbox below.
                if (Parties.Identify(person.Key, out var pid, out var pname, out _))
                {
                    Reporters.Add(new Mate
                    {
                        Uid = person.Key,
                        Id = pid,
                        Name = pname,
                        At = Where(person.Key),
                        Data = person.Value,
                    });
                }
            }
            // The inbox is emptied each share, so each report is handed on once, as a change since
            // the last share.
            Inbox.Clear();
            if (Reporters.Count == 0)
            {
                return;
            }
            Listeners.Clear();
            ListenerAt.Clear();
            ListenerId.Clear();
            foreach (var peer in world.GetPeers())
            {
                if (peer == null || !peer.IsReady())
                {
                    continue;
                }
                Listeners.Add(peer.m_uid);
                ListenerAt.Add(peer.m_refPos);
                ListenerId.Add(Parties.Identify(peer.m_uid, out var lid, out _, out _) ? lid : 0L);
            }
            if (Player.m_localPlayer != null)
            {
                /* The host is a listener too. */
                Listeners.Add(ZNet.GetUID());
                ListenerAt.Add(Player.m_localPlayer.transform.position);
                ListenerId.Add(Player.m_localPlayer.GetPlayerID());
            }
            for (var p = 0; p < Listeners.Count; p++)
            {
                /* A listener is never sent its own totals; the others only when they are within
                 * reach or in the same party. */
                ZPackage report = null;
                var count = 0;
                foreach (var mate in Reporters)
                {
                    // Skipping, not breaking, keeps the loop simple; once the cap is reached, the
                    // remaining mates are passed over.
                    if (mate.Uid == Listeners[p] || count >= MostShared)
                    {
                        continue;
                    }
                    // Compared squared to avoid a square root; within ShareReach metres, or in the
                    // same party, is enough.
                    if ((mate.At - ListenerAt[p]).sqrMagnitude > ShareReach * ShareReach
                        && !Parties.SameParty(mate.Id, ListenerId[p]))
                    {
                        continue;
                    }
                    if (report == null)
                    {
                        report = new ZPackage();
                        report.Write(Version);
                    }
                    count++;
                }
                if (report != null)
                {
                    // The count is written only after a first pass has counted who qualifies,
                    // because the reader loops exactly that many entries; both passes must use the
                    // same reach, party and self tests or the stream falls out of step.
                    report.Write(count);
                    var sent = 0;
                    foreach (var mate in Reporters)
                    {
                        // Stops at the counted number so the entries written always match the
                        // count written above, even if a second pass would find more.
                        if (sent >= count || mate.Uid == Listeners[p])
                        {
                            continue;
                        }
                        if ((mate.At - ListenerAt[p]).sqrMagnitude > ShareReach * ShareReach
                            && !Parties.SameParty(mate.Id, ListenerId[p]))
                        {
                            continue;
                        }
                        report.Write(mate.Uid);
                        report.Write(mate.Id);
                        report.Write(mate.Name ?? "");
                        Write(report, mate.Data);
                        sent++;
                    }
                    ZRoutedRpc.instance.InvokeRoutedRPC(Listeners[p], ShareRpc, report);
                }
            }
        }

        private static Vector3 Where(long uid)
        {
            if (uid == ZNet.GetUID() && Player.m_localPlayer != null)
            {
                return Player.m_localPlayer.transform.position;
            }
            var peer = ZNet.instance.GetPeer(uid);
            return peer != null ? peer.m_refPos : Vector3.zero;
        }

        /// <summary>Somebody else's totals, to be shown and nothing else.</summary>
        private static void OnShare(long sender, ZPackage package)
        {
            if (!On || package == null || ZNet.instance == null)
            {
                return;
            }
            /* Only a server sends these; whatever else arrives under this name is ignored. */
            if (!ZNet.instance.IsServer() && ZRoutedRpc.instance != null && sender != ServerUid())
            {
                return;
            }
            try
            {
                if (package.ReadByte() != Version)
                {
                    return;
                }
                // The count is clamped to MostShared, so a larger count reads only that many
                // entries.
                var count = Mathf.Clamp(package.ReadInt(), 0, MostShared);
                var mine = ZNet.GetUID();
                for (var p = 0; p < count; p++)
                {
                    var uid = package.ReadLong();
                    var pid = package.ReadLong();
                    var name = package.ReadString() ?? "";
                    Read(package, Incoming);
                    // The entry is read in full before the checks so the next one starts at the
                    // right place in the package.
                    if (uid == mine || uid == 0 || Incoming.Empty)
                    {
                        continue;
                    }
                    // Names are cut to MostTargets characters, 40.
                    if (name.Length > MostTargets)
                    {
                        name = name.Substring(0, MostTargets);
                    }
                    Record(uid, pid, name, false, Incoming, null, 0);
                }
            }
            catch (Exception e)
            {
                Plugin.Detail("Damage meter: the group totals could not be read (" + e.Message + ").");
            }
        }

        private static long ServerUid()
        {
            var peers = ZNet.instance.GetPeers();
            foreach (var peer in peers)
            {
                if (peer != null && peer.m_server)
                {
                    return peer.m_uid;
                }
            }
            // When no peer is marked as server, the first peer is taken; with none, 0 matches no
            // real sender.
            return peers.Count > 0 ? peers[0].m_uid : 0L;
        }

        private static readonly Bundle Incoming = new Bundle();

        /* --- what to show ------------------------------------------------------------------------------- */

        /// <summary>You always; others only when you are in no party, or they are in yours.</summary>
        internal static bool Shown(Actor actor)
        {
            if (actor.Self)
            {
                return true;
            }
            // With parties off, or when you are in none, everybody shared with you is shown.
            return !Parties.On || !Parties.InParty || (actor.PlayerId != 0 && Parties.HasMate(actor.PlayerId));
        }
    }
}
