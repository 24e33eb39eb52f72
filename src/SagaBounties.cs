/*
 * Keeps a catalogue of creature hunts and runs at most one active hunt per player. The catalogue
 * merges a fixed built-in list, lines from a server text file and hunts from MeginBounties. Offers
 * draws a daily set from it, and Accept picks a site and pins it on the map. Tick, called
 * repeatedly, raises the creature when the player is near and its ground is loaded, then follows
 * it, expires it or calls it cold; Fell pays out when it dies. The active hunt is kept as a
 * pipe-separated string in the player's saga record, while the map pin, a parse cache and timers
 * live in static fields for the local player.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using UnityEngine;

namespace CysaRa.Content
{
    // Standing bounties the Hearthguard post. Take one, get a map pin on the spot, and the beast only walks into the
    // world when you are not far.
    internal static class SagaBounties
    {
        // A bounty is a creature, the land it can be found in, and how to reward taking it.
        internal sealed class Hunt
        {
            /// <summary>
            /// Id is the key for Find, the saga record, the ZDO tag and the server file, and
            /// built-in names are localized as bounty_name_ plus Id; Creature is a prefab name
            /// looked up in ZNetScene.
            /// </summary>
            public string Id, Creature;
            /// <summary>
            /// The biome decides where a site is searched for, the coin tier, the material bundle,
            /// and which players are offered it, since Offers needs the biome to be visited.
            /// </summary>
            public Heightmap.Biome Biome;
            /// <summary>
            /// The spawned level is Stars + 1 clamped to 1..10, each star adds half to the reward
            /// weight and 20 points to the gear chance, and file lines are clamped to 0..5.
            /// </summary>
            public int Stars;
            /// <summary>
            /// Not applied here: Spawn writes Health times CreatureScale onto the ZDO, at least 1,
            /// so 4 with a creature strength of 1.5 stores 6.
            /// </summary>
            public float Health = 1f;            // multiplier on the target's health
            /// <summary>
            /// Pairs of prefab name and count, each raised around the target when it spawns, with
            /// Raise capping each count at 8.
            /// </summary>
            public List<KeyValuePair<string, int>> Minions = new List<KeyValuePair<string, int>>();
            /// <summary>
            /// Custom hunts from the server file show their literal Named text, while built-ins go
            /// through Loc.
            /// </summary>
            public string Name => Custom ? Named : Loc.T("bounty_name_" + Id);
            public string Named;
            /// <summary>
            /// Empty means coins by tier plus the biome bundle; anything else is a prefab:amount
            /// list scaled by Weight that replaces both.
            /// </summary>
            public string Reward = "";
            /// <summary>
            /// Away from the village board a writ is offered only when Factions.On, and its extra
            /// half pay applies only when taken with source 'v'.
            /// </summary>
            public bool Writ;                    // offered by the village trader
            /// <summary>
            /// Set only by ParseLine; it switches Name to Named and makes the ZDO name tag "=" plus
            /// Named.
            /// </summary>
            public bool Custom;
            /// <summary>
            /// Only written to the target's ZDO when above 1.
            /// </summary>
            public float Damage = 1f;
            /// <summary>
            /// A non-empty gate makes the hunt a herald, which Gated holds back until the matching
            /// saga count is above zero.
            /// </summary>
            public string Gate = "";
            public bool Herald => !string.IsNullOrEmpty(Gate);
            /// <summary>
            /// Hunts with a rune are kept out of Offers, add their rune name to the reward text and
            /// pay through MeginBounties when done.
            /// </summary>
            public string Rune = "";
        }

        // What you are doing right now. Stored in the player's saga record, so it survives a restart.
        internal sealed class Active
        {
            public string Id;
            /// <summary>
            /// 'v' marks a bounty taken at the village board, which changes Weight, the writ count
            /// and the barred check; 'b' is the default, also used when the stored field is empty.
            /// </summary>
            public char Source = 'b';
            public Vector3 Site;        // where the beast stands, or will stand
            public Vector3 Pin;         // the marker on the map
            /// <summary>
            /// False until the creature is raised; ShowPin then places the marker on Site instead
            /// of the offset Pin.
            /// </summary>
            public bool Spawned;
            public ZDOID Target = ZDOID.None;   // valid once it has been raised
            /// <summary>
            /// A deadline in the units of SagaRecord.Count("time"), set to that count plus Limit
            /// when the bounty is taken.
            /// </summary>
            public long Ends;
        }

        /// <summary>
        /// Synced settings; any may be null, and then the scale properties below fall back to their
        /// defaults.
        /// </summary>
        internal static Synced<bool> Enabled;
        internal static Synced<float> RewardStrength;
        internal static Synced<float> CreatureStrength;
        internal static Synced<int> TimeLimit;
        internal static Synced<int> Cooldown;

        /// <summary>
        /// The client sends RequestRpc to the server, and the server answers with ResultRpc
        /// carrying the whole file text.
        /// </summary>
        internal const string RequestRpc = "CysaRa_BountyList";
        internal const string ResultRpc = "CysaRa_BountyListResult";
        /// <summary>
        /// Keys written on a raised target's ZDO; Expire blanks IdKey before destroying it.
        /// </summary>
        internal const string IdKey = "MP_BountyId";
        internal const string OwnerKey = "MP_BountyOwner";
        internal const string NameKey = "MP_BountyName";
        internal const string HealthKey = "MP_BountyHp";
        internal const string DamageKey = "MP_BountyDmg";
        /// <summary>
        /// Saga record key holding the time count when the next bounty may be taken; an empty or
        /// unparsable value means no wait.
        /// </summary>
        internal const string NextKey = "MP_Saga_BountyNext";
        private const string FileName = "cysara-bounties.txt";
        /// <summary>
        /// Horizontal distance in metres within which Tick raises the target.
        /// </summary>
        private const float SpawnReach = 80f;

        /// <summary>
        /// True once the server list has been read, or at once on the server; until then Tick does
        /// not close a bounty whose id is unknown but asks for the list instead.
        /// </summary>
        private static bool _heard;
        /// <summary>
        /// Time.time of the last request, -1 before any, so Want asks at most once every 30
        /// seconds.
        /// </summary>
        private static float _askedAt = -1f;
        /// <summary>
        /// The one map pin this class owns; ShowPin and DropPin replace and remove it.
        /// </summary>
        private static Minimap.PinData _pin;
        /// <summary>
        /// Spawn failures are logged only the first time in a session.
        /// </summary>
        private static bool _warned;
        /// <summary>
        /// The last parsed Active and the exact record text it came from, so Current skips parsing
        /// while the text is unchanged; callers change this same object and then Store it.
        /// </summary>
        private static Active _cached;
        private static string _cachedText;

        /// <summary>
        /// Builtin is filled once by Build, Extra comes from the server file, and Removed hides
        /// built-ins by id; Read also puts each custom id into Removed, so a file line with a
        /// built-in id replaces that built-in.
        /// </summary>
        private static readonly List<Hunt> Builtin = new List<Hunt>();
        private static readonly List<Hunt> Extra = new List<Hunt>();
        private static readonly HashSet<string> Removed = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Needs the saga book on and Enabled both set and true.
        /// </summary>
        internal static bool On => SagaBook.On && Enabled != null && Enabled.Value;

        /// <summary>
        /// Clamped to 0..5; at 0 the coins, the bundle and the gear roll all drop out.
        /// </summary>
        private static float RewardScale => RewardStrength != null ? Mathf.Clamp(RewardStrength.Value, 0f, 5f) : 1f;
        private static float CreatureScale => CreatureStrength != null ? Mathf.Clamp(CreatureStrength.Value, 0.5f, 5f) : 1f;
        /// <summary>
        /// TimeLimit is in minutes and is multiplied by 60, so the default 45 gives 2700 and the
        /// range is 600..14400.
        /// </summary>
        private static long Limit => 60L * (TimeLimit == null ? 45 : Mathf.Clamp(TimeLimit.Value, 10, 240));
        /// <summary>
        /// A cooldown of 0 means no wait after a finished bounty; Abandon and Expire use half of
        /// this.
        /// </summary>
        private static long Rest => 60L * (Cooldown == null ? 10 : Mathf.Clamp(Cooldown.Value, 0, 240));

        /// <summary>
        /// Clears everything drawn from the server and the parse cache and drops the pin, but keeps
        /// Builtin; the next Tick for an unknown id will ask for the list again through Want.
        /// </summary>
        internal static void Reset()
        {
            Extra.Clear();
            Removed.Clear();
            _heard = false;
            _askedAt = -1f;
            _next = 0f;
            _missingSince = 0f;
            _cached = null;
            _cachedText = null;
            DropPin();
        }

        // Adds one built in bounty; the helpers are spawned around the target when it is raised.
        private static void H(string id, string creature, Heightmap.Biome biome, int stars, float health,
            string minions = "", bool writ = false, string gate = "", float damage = 1f)
        {
            // The minion string is split by SagaDeeds.Parse into name and count pairs, for example
            // "Charred_Archer:2,Charred_Melee:2" gives two pairs of 2.
            var hunt = new Hunt { Id = id, Creature = creature, Biome = biome, Stars = stars, Health = health, Damage = damage, Writ = writ, Gate = gate };
            hunt.Minions.AddRange(SagaDeeds.Parse(minions));
            Builtin.Add(hunt);
        }

        /// <summary>
        /// The early return makes repeated calls harmless; All, BuiltinCount and Read all call it
        /// first, and the order of the H calls is the order of Builtin.
        /// </summary>
        private static void Build()
        {
            if (Builtin.Count > 0) return;
            // Arguments are id, prefab, biome, stars, health multiplier, then the optional minion
            // list.
            H("tusker", "Boar", Heightmap.Biome.Meadows, 2, 4f, "Boar:2");
            H("grisla", "Boar", Heightmap.Biome.Meadows, 1, 3f, "Boar:3");
            H("svalka", "Neck", Heightmap.Biome.Meadows, 2, 3f, "Neck:3");
            H("slimetongue", "Neck", Heightmap.Biome.Meadows, 1, 4f);
            H("mossback", "Greydwarf", Heightmap.Biome.Meadows, 2, 3f, "Greyling:4");
            H("grumblefoot", "Troll", Heightmap.Biome.BlackForest, 1, 2f);
            H("stonebelly", "Troll", Heightmap.Biome.BlackForest, 2, 2.5f, "Greydwarf:3");
            H("barkhide", "Greydwarf_Elite", Heightmap.Biome.BlackForest, 2, 3f, "Greydwarf:4");
            H("rotmother", "Greydwarf_Shaman", Heightmap.Biome.BlackForest, 2, 3f, "Greydwarf_Elite:2");
            H("ironfur", "Bjorn", Heightmap.Biome.BlackForest, 2, 2f);
            H("bonerot", "Skeleton_Poison", Heightmap.Biome.BlackForest, 2, 3f, "Skeleton:3", writ: true);
            H("hrolf", "Draugr_Elite", Heightmap.Biome.Swamp, 2, 2.5f, "Draugr:3", writ: true);
            H("miremother", "Abomination", Heightmap.Biome.Swamp, 1, 1.5f);
            H("greyweeper", "Wraith", Heightmap.Biome.Swamp, 2, 2f, writ: true);
            H("bloodmaw", "Leech", Heightmap.Biome.Swamp, 2, 4f, "Leech:3");
            H("bubbleking", "BlobElite", Heightmap.Biome.Swamp, 2, 3f, "Blob:4");
            H("emberheart", "Surtling", Heightmap.Biome.Swamp, 2, 4f, "Surtling:3");
            H("skollkin", "Wolf", Heightmap.Biome.Mountain, 2, 3f, "Wolf:3");
            H("moonhowler", "Fenring", Heightmap.Biome.Mountain, 2, 2.5f, "Wolf:2");
            H("frostmouth", "Fenring_Cultist", Heightmap.Biome.Mountain, 2, 2f, "Fenring:1");
            H("oldcrag", "StoneGolem", Heightmap.Biome.Mountain, 1, 1.5f);
            H("icewing", "Hatchling", Heightmap.Biome.Mountain, 2, 4f, "Hatchling:3");
            H("gravehound", "Ulv", Heightmap.Biome.Mountain, 2, 3f, "Ulv:2", writ: true);
            H("thunderhoof", "Lox", Heightmap.Biome.Plains, 2, 2f, "Lox:1");
            H("skullcrusher", "GoblinBrute", Heightmap.Biome.Plains, 2, 2f, "Goblin:4");
            H("smoketongue", "GoblinShaman", Heightmap.Biome.Plains, 2, 3f, "Goblin:3");
            H("blackpool", "BlobTar", Heightmap.Biome.Plains, 2, 3f, "BlobTar:3");
            H("needlequeen", "Deathsquito", Heightmap.Biome.Plains, 2, 5f, "Deathsquito:2");
            H("paleclaw", "Unbjorn", Heightmap.Biome.Plains, 2, 2f, writ: true);
            H("chitinlord", "Seeker", Heightmap.Biome.Mistlands, 2, 2.5f, "Seeker:3");
            H("hivewarden", "SeekerBrute", Heightmap.Biome.Mistlands, 1, 1.5f, "Seeker:2");
            H("skybelly", "Gjall", Heightmap.Biome.Mistlands, 1, 1.5f, "Tick:4");
            H("bloodswarm", "Tick", Heightmap.Biome.Mistlands, 2, 8f, "Tick:5");
            H("ashwing", "FallenValkyrie", Heightmap.Biome.AshLands, 1, 1.5f, writ: true);
            H("sleeper", "Morgen", Heightmap.Biome.AshLands, 1, 1.5f);
            H("cinderjarl", "Charred_Melee", Heightmap.Biome.AshLands, 2, 2f, "Charred_Archer:2,Charred_Melee:2", writ: true);
            H("scorchtail", "Asksvin", Heightmap.Biome.AshLands, 2, 3f, "Asksvin:2");
            H("emberwarlock", "Charred_Mage", Heightmap.Biome.AshLands, 2, 2f, "Charred_Twitcher:3", writ: true);
            H("carrionqueen", "Volture", Heightmap.Biome.AshLands, 2, 4f, "Volture:2");
            H("jormunwhelp", "Serpent", Heightmap.Biome.Ocean, 1, 1.5f);
            H("deepcoil", "Serpent", Heightmap.Biome.Ocean, 2, 2f);
            // A herald pays twice the reward, comes with its own escort, and is only offered once its gate is earned.
            H("thornherald", "Greydwarf_Elite", Heightmap.Biome.BlackForest, 2, 5f, "Greydwarf_Shaman:2,Greydwarf:3", gate: "MP_Mosskin", damage: 1.3f);
            H("reedherald", "Draugr_Elite", Heightmap.Biome.Swamp, 2, 5f, "Draugr:4", writ: true, gate: "MP_Vordr", damage: 1.3f);
            H("oathless", "Draugr_Elite", Heightmap.Biome.Mountain, 2, 6f, "Draugr_Elite:2,Draugr:2", writ: true, gate: "MP_Gravejarl", damage: 1.3f);
            H("hungerherald", "Fenring", Heightmap.Biome.Mountain, 2, 6f, "Wolf:3,Ulv:2", writ: true, gate: "MP_Ulfarr", damage: 1.3f);
            H("rookherald", "Fenring_Cultist", Heightmap.Biome.Mountain, 2, 6f, "Bat:4", writ: true, gate: "MP_Hraevengr", damage: 1.3f);
            H("redshadow", "Charred_Melee", Heightmap.Biome.AshLands, 2, 6f, "Charred_Mage:1,Charred_Melee:3", writ: true, gate: "MP_RedOne", damage: 1.3f);
            H("tallykeeper", "GoblinBrute", Heightmap.Biome.Plains, 2, 5f, "GoblinShaman:1,Goblin:3", writ: true, gate: "MP_Bokr", damage: 1.3f);
            H("hornkeeper", "DvergerMageIce", Heightmap.Biome.Mistlands, 2, 6f, "Dverger:3", writ: true, gate: "MP_Thogn", damage: 1.3f);
        }

        /// <summary>
        /// Yields built-ins not in Removed, then the file's extras, then MeginBounties, lazily, so
        /// Removed is read at enumeration time.
        /// </summary>
        internal static IEnumerable<Hunt> All()
        {
            Build();
            foreach (var hunt in Builtin) if (!Removed.Contains(hunt.Id)) yield return hunt;
            foreach (var hunt in Extra) yield return hunt;
            foreach (var hunt in MeginBounties.All()) yield return hunt;
        }

        internal static int BuiltinCount { get { Build(); return Builtin.Count; } }

        /// <summary>
        /// Linear scan that returns the first match, so an Extra hunt wins over a MeginBounties
        /// hunt with the same id; null when absent.
        /// </summary>
        internal static Hunt Find(string id) => All().FirstOrDefault(h => h.Id == id);

        // How deep a land lies, which sets the coin reward.
        internal static int Tier(Heightmap.Biome biome)
        {
            // Ocean shares tier 4 with Mountain, and any other biome counts as 3.
            switch (biome)
            {
                case Heightmap.Biome.Meadows: return 1;
                case Heightmap.Biome.BlackForest: return 2;
                case Heightmap.Biome.Swamp: return 3;
                case Heightmap.Biome.Mountain: return 4;
                case Heightmap.Biome.Ocean: return 4;
                case Heightmap.Biome.Plains: return 5;
                case Heightmap.Biome.Mistlands: return 6;
                case Heightmap.Biome.AshLands: return 7;
                default: return 3;
            }
        }

        /// <summary>
        /// Indexed directly by tier, so Meadows pays a base of 30 and AshLands 450; Tier never
        /// returns 0, so the first entry is reached only through the clamp.
        /// </summary>
        private static readonly int[] CoinsByTier = { 20, 30, 60, 100, 150, 220, 320, 450 };

        /// <summary>
        /// Materials in prefab:amount form, scaled later in Rewards; an unknown biome gives an
        /// empty bundle.
        /// </summary>
        private static string Bundle(Heightmap.Biome biome)
        {
            switch (biome)
            {
                case Heightmap.Biome.Meadows: return "Flint:10,DeerHide:6";
                case Heightmap.Biome.BlackForest: return "Copper:8,Tin:4";
                case Heightmap.Biome.Swamp: return "Iron:6,Guck:5";
                case Heightmap.Biome.Mountain: return "Silver:5,WolfPelt:4";
                case Heightmap.Biome.Plains: return "BlackMetal:5,LinenThread:10";
                case Heightmap.Biome.Mistlands: return "Eitr:5,Sap:10";
                case Heightmap.Biome.AshLands: return "FlametalNew:3,AskHide:4";
                case Heightmap.Biome.Ocean: return "SerpentScale:6,SerpentMeat:4";
                default: return "";
            }
        }

        // What the bounty is worth: by stars, half again for a writ taken at the village, twice for a herald, and a
        // quarter more for a player in good standing with the village.
        internal static float Weight(Hunt hunt, char source)
        {
            // With reward scale 1, a 2-star hunt starts at 1 + 0.5 × 2 = 2; a village writ makes
            // that 3, a herald doubles it, and good standing turns 6 into 7.5.
            float weight = RewardScale * (1f + 0.5f * hunt.Stars);
            if (hunt.Writ && source == 'v') weight *= 1.5f;
            if (hunt.Herald) weight *= 2f;
            // Standing is read from the local player, whoever the hunt belongs to.
            if (source == 'v' && Village.StandingTier(LocalStanding()) >= 3) weight *= 1.25f;
            return weight;
        }

        internal static List<KeyValuePair<string, int>> Rewards(Hunt hunt, char source)
        {
            float weight = Weight(hunt, source);
            var rewards = new List<KeyValuePair<string, int>>();
            string chosen = hunt.Reward ?? "";
            // A custom reward list replaces coins and bundle entirely and is scaled by the same
            // weight.
            if (chosen.Length > 0) { rewards.AddRange(SagaDeeds.Scaled(chosen, weight)); return rewards; }
            int tier = Mathf.Clamp(Tier(hunt.Biome), 0, CoinsByTier.Length - 1);
            // A Swamp hunt has tier 3, so its base is 60; with weight 2 it pays 120 coins, and a
            // zero result is left out.
            int coins = Mathf.RoundToInt(CoinsByTier[tier] * weight);
            if (coins > 0) rewards.Add(new KeyValuePair<string, int>("Coins", coins));
            // The bundle factor is weight × 0.5 + 0.5, so weight 2 scales "Iron:6,Guck:5" by 1.5;
            // the last factor zeroes it when the reward scale is 0, where the formula alone would
            // still give 0.5.
            rewards.AddRange(SagaDeeds.Scaled(Bundle(hunt.Biome), Mathf.Max(0f, weight * 0.5f + 0.5f) * (RewardScale > 0f ? 1f : 0f)));
            return rewards;
        }

        internal static string RewardText(Hunt hunt, char source)
        {
            // Each reward becomes a label; a rune name and a gear line with its percentage chance
            // are added after, the gear line only in tier 2 lands and above when loot awards are
            // on.
            var parts = Rewards(hunt, source).Select(r => Gifts.Label(r.Key, r.Value)).ToList();
            if (!string.IsNullOrEmpty(hunt.Rune)) parts.Add(MeginBounties.RuneName(hunt.Rune));
            if (LootRarity.Awards && RewardScale > 0f && Tier(hunt.Biome) >= 2) parts.Add(Loc.T(LootRarity.Plain ? "bounty_reward_gear_plain" : "bounty_reward_gear", GearChance(hunt)));
            return string.Join(", ", parts);
        }

        private static int GearChance(Hunt hunt)
        {
            // 20 plus 20 per star plus 40 for a herald, so a 1-star hunt has 40 and a 2-star
            // herald 100.
            return Mathf.Clamp(20 + 20 * hunt.Stars + (hunt.Herald ? 40 : 0), 0, 100);
        }

        internal static int LocalStanding()
        {
            var player = Player.m_localPlayer;
            // Gives 0 when there is no local player or no standing is found.
            return player != null && Factions.StandingOf(player.GetZDOID(), out int standing) ? standing : 0;
        }

        /// <summary>
        /// Non-heralds are never gated; a herald needs a positive saga count under "mp_" plus its
        /// gate.
        /// </summary>
        internal static bool Gated(Hunt hunt) => hunt.Herald && SagaRecord.Count("mp_" + hunt.Gate) <= 0;

        // What the Hearthguard have today, chosen by player and day, though never a herald you have not yet qualified
        // for. The village board carries the writs.
        internal static List<Hunt> Offers(Player player, char source)
        {
            // Returns up to five hunts; a null player gets an empty list.
            var chosen = new List<Hunt>();
            if (player == null) return chosen;
            // Day 0 is used when there is no environment manager.
            int day = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
            // The seed mixes the player id (masked to a non-negative int), the day and the board,
            // so the same player, day and board draw the same list as long as the pool is
            // unchanged.
            var random = new System.Random((int)(player.GetPlayerID() & int.MaxValue) ^ (day * 7919) ^ (source == 'v' ? 104729 : 0));
            // Only lands this player has visited, so you are never sent somewhere you cannot reach.
            var dark = All().Where(h => string.IsNullOrEmpty(h.Rune) && Spawnable(h) && SagaRecord.Visited(player, h.Biome) && !Gated(h) && (!h.Writ || source == 'v' || Factions.On)).ToList();
            // The pool is split three ways so each kind can be drawn in its own order.
            var heralds = dark.Where(h => h.Herald).ToList();
            var writs = dark.Where(h => h.Writ && !h.Herald).ToList();
            var plain = dark.Where(h => !h.Writ && !h.Herald).ToList();
            // At most one herald, and it is always drawn first.
            if (heralds.Count > 0) chosen.Add(heralds[random.Next(heralds.Count)]);
            // The village board takes up to two non-herald writs before any plain hunt.
            if (source == 'v') Take(writs, random, chosen, 2);
            // Plain hunts fill up to five, and writs fill whatever is left; a board with one
            // herald, two plain hunts and six writs gives the herald, both plain hunts and two
            // writs.
            Take(plain, random, chosen, 5 - chosen.Count);
            if (chosen.Count < 5) Take(writs, random, chosen, 5 - chosen.Count);
            return chosen;
        }

        private static void Take(List<Hunt> from, System.Random dice, List<Hunt> into, int count)
        {
            // Skips hunts already chosen and draws without replacement; a count of zero or less
            // adds nothing.
            var rest = from.Where(h => !into.Contains(h)).ToList();
            while (count > 0 && rest.Count > 0) { int at = dice.Next(rest.Count); into.Add(rest[at]); rest.RemoveAt(at); count--; }
        }

        private static bool Spawnable(Hunt hunt)
        {
            // Before the scene exists every hunt counts as spawnable; afterwards the prefab must
            // exist and carry a Character.
            if (ZNetScene.instance == null) return true;
            var prefab = ZNetScene.instance.GetPrefab(hunt.Creature);
            return prefab != null && prefab.GetComponent<Character>() != null;
        }

        internal static Active Current(Player player)
        {
            // The record holds 11 pipe-separated fields: id, site x, y and z, pin x and z, spawned
            // flag, target user id and id, end time and source, in the same order Store writes
            // them.
            var text = SagaRecord.Get(player, "MP_Saga_Bounty");
            // An empty record means no bounty and also clears the cache.
            if (string.IsNullOrEmpty(text)) { _cached = null; _cachedText = null; return null; }
            // The cached object itself is returned, so a change a caller makes to it is seen by
            // the next call until the text changes.
            if (_cached != null && string.Equals(text, _cachedText, StringComparison.Ordinal)) return _cached;
            var parts = text.Split('|');
            // A record with fewer fields is treated as no bounty.
            if (parts.Length < 11) return null;
            try
            {
                var active = new Active
                {
                    Id = parts[0],
                    Site = new Vector3(F(parts[1]), F(parts[2]), F(parts[3])),
                    Pin = new Vector3(F(parts[4]), 0f, F(parts[5])),
                    Spawned = parts[6] == "1",
                    Target = new ZDOID(long.Parse(parts[7], CultureInfo.InvariantCulture), uint.Parse(parts[8], CultureInfo.InvariantCulture)),
                    Ends = long.Parse(parts[9], CultureInfo.InvariantCulture)
                };
                // The first character of the last field is the source, with 'b' for an empty
                // field.
                active.Source = parts[10].Length > 0 ? parts[10][0] : 'b';
                _cached = active;
                _cachedText = text;
                return active;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Invariant culture keeps reading and writing the same on machines that use a decimal
        /// comma.
        /// </summary>
        private static float F(string text) => float.Parse(text, CultureInfo.InvariantCulture);
        /// <summary>
        /// Keeps at most two decimals, so a stored site is rounded to 0.01.
        /// </summary>
        private static string S(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);

        private static void Store(Player player, Active active)
        {
            // Writing an empty string is what Current reads as no bounty.
            if (active == null) { SagaRecord.Set(player, "MP_Saga_Bounty", ""); return; }
            // The pin's y is not stored, so it reads back as 0.
            var text = string.Join("|", new[]
            {
                active.Id, S(active.Site.x), S(active.Site.y), S(active.Site.z), S(active.Pin.x), S(active.Pin.z),
                active.Spawned ? "1" : "0", active.Target.UserID.ToString(CultureInfo.InvariantCulture),
                active.Target.ID.ToString(CultureInfo.InvariantCulture), active.Ends.ToString(CultureInfo.InvariantCulture),
                active.Source.ToString()
            });
            SagaRecord.Set(player, "MP_Saga_Bounty", text);
        }

        internal static long RestLeft(Player player)
        {
            long.TryParse(SagaRecord.Get(player, NextKey), NumberStyles.Integer, CultureInfo.InvariantCulture, out long next);
            // An empty or unparsable NextKey parses as 0, which leaves no wait.
            return Math.Max(0, next - SagaRecord.Count("time"));
        }

        internal static long TimeLeft(Active active) => active == null ? 0 : Math.Max(0, active.Ends - SagaRecord.Count("time"));

        /// <summary>
        /// Returns the message to show; the checks run in order: off, busy, resting, barred, then
        /// no land found.
        /// </summary>
        internal static string Accept(Player player, Hunt hunt, char source)
        {
            if (player == null || hunt == null || !On) return Loc.T("bounty_off");
            if (Current(player) != null) return Loc.T("bounty_busy");
            long wait = RestLeft(player);
            if (wait > 0) return Loc.T("bounty_rest", SagaRecord.Clock(wait));
            // Only the village board bars, and only when standing tier is 0 and standing prices
            // are on.
            if (source == 'v' && Village.StandingTier(LocalStanding()) == 0 && Village.StandingPrices != null && Village.StandingPrices.Value) return Loc.T("bounty_barred");
            if (!FindSite(player.transform.position, hunt.Biome, out Vector3 site)) return Loc.T("bounty_no_land", SagaRecord.LandName(hunt.Biome));
            // The pin sits some distance from the beast so it is not giving the game away, but close enough to find it.
            var near = UnityEngine.Random.insideUnitCircle * 40f;
            // The bounty starts unspawned, with the pin up to 40 m from the site and the deadline
            // Limit after the current time count.
            var active = new Active { Id = hunt.Id, Site = site, Pin = new Vector3(site.x + near.x, 0f, site.z + near.y), Spawned = false, Target = ZDOID.None, Ends = SagaRecord.Count("time") + Limit, Source = source };
            Store(player, active);
            ShowPin(active, hunt);
            // The distance reported is to the true site, not to the pin.
            float gap = Utils.DistanceXZ(player.transform.position, site);
            Plugin.Log.LogInfo("Bounty taken: " + hunt.Id + " (" + hunt.Creature + ", " + hunt.Stars + " stars) in the " + hunt.Biome + " about " + Mathf.RoundToInt(gap) + " m away.");
            return Loc.T("bounty_taken", hunt.Name, SagaRecord.LandName(hunt.Biome), Mathf.RoundToInt(gap));
        }

        internal static void Abandon(Player player)
        {
            var active = Current(player);
            if (active == null) return;
            // Half the cooldown, so the default 600 becomes 300.
            Finish(player, active, "abandoned", Rest / 2);
            player.Message(MessageHud.MessageType.Center, Loc.T("bounty_abandoned"));
        }

        // The nearest ground of a biome from a point, searched out in rings, and remembered because the search is not
        // cheap and the answer does not move.
        internal static int NearestLand(Vector3 from, Heightmap.Biome biome)
        {
            // One result is cached per biome and reused while the query point is within 50 m of
            // the cached origin; misses are cached as -1 too, and Reset does not clear this cache.
            if (Nearest.TryGetValue(biome, out var cached) && Utils.DistanceXZ(cached.Key, from) < 50f) return cached.Value;
            var world = WorldGenerator.instance;
            if (world == null || ZoneSystem.instance == null) return -1;
            float water = ZoneSystem.instance.m_waterLevel;
            int found = -1;
            // Rings from 150 to 3000 m, 100 m apart, with 24 points each and the first hit ending
            // the search.
            for (float d = 150f; d <= 3000f && found < 0; d += 100f)
            {
                for (int i = 0; i < 24; i++)
                {
                    // Points are 15° apart, and the ring index shifts them by 0.75 or 0.25 of a
                    // step in turn, so neighbouring rings do not sample the same bearings.
                    float angle = (i + (d / 100f % 2f) * 0.5f) * 15f * Mathf.Deg2Rad;
                    var point = new Vector3(from.x + Mathf.Cos(angle) * d, 0f, from.z + Mathf.Sin(angle) * d);
                    if (point.magnitude > WorldShape.Edge || world.GetBiome(point) != biome) continue;
                    float height = world.GetHeight(point.x, point.z);
                    // Ocean needs water at least 12 below the surface; land must stand at least
                    // 1.5 above it.
                    if (biome == Heightmap.Biome.Ocean ? height > water - 12f : height < water + 1.5f) continue;
                    // The ring radius rounded to 50, which for these radii is the radius itself,
                    // e.g. 350.
                    found = Mathf.RoundToInt(d / 50f) * 50;
                    break;
                }
            }
            Nearest[biome] = new KeyValuePair<Vector3, int>(from, found);
            return found;
        }

        private static readonly Dictionary<Heightmap.Biome, KeyValuePair<Vector3, int>> Nearest = new Dictionary<Heightmap.Biome, KeyValuePair<Vector3, int>>();

        // A site in the named land. We start near the player and widen, and pick at random at each radius, so repeat
        // bounties do not stack on one spot.
        private static bool FindSite(Vector3 from, Heightmap.Biome biome, out Vector3 site)
        {
            site = Vector3.zero;
            var world = WorldGenerator.instance;
            if (world == null || ZoneSystem.instance == null) return false;
            float water = ZoneSystem.instance.m_waterLevel;
            // Three bands, 150–700, 700–1500 and 1500–3000 m, with 160 random tries in each, so up
            // to 480 samples before giving up.
            float[] rings = { 700f, 1500f, 3000f };
            float min = 150f;
            foreach (float max in rings)
            {
                for (int attempt = 0; attempt < 160; attempt++)
                {
                    // The normalized vector is just a direction, and the distance is drawn
                    // uniformly within the band.
                    var dir = UnityEngine.Random.insideUnitCircle.normalized;
                    float distance = UnityEngine.Random.Range(min, max);
                    var point = new Vector3(from.x + dir.x * distance, 0f, from.z + dir.y * distance);
                    if (point.magnitude > WorldShape.Edge) continue;
                    if (world.GetBiome(point) != biome) continue;
                    float height = world.GetHeight(point.x, point.z);
                    if (biome == Heightmap.Biome.Ocean)
                    {
                        if (height > water - 12f) continue;
                        // An ocean site sits at water level, and Spawn keeps that height.
                        point.y = water;
                    }
                    else
                    {
                        // Anywhere lower than a little above the water is either the sea or the foot of a shoreline,
                        // not ground.
                        if (height < water + 1.5f) continue;
                        point.y = height;
                    }
                    site = point;
                    return true;
                }
                // The next band starts where this one ended, so bands do not overlap.
                min = max;
            }
            return false;
        }

        private static void ShowPin(Active active, Hunt hunt)
        {
            // Dropping first keeps at most one bounty pin on the map.
            DropPin();
            if (Minimap.instance == null) return;
            if (active == null || hunt == null) return;
            // The pin marks the offset spot until the beast is raised, then the real site.
            var at = active.Spawned ? active.Site : active.Pin;
            _pin = Minimap.instance.AddPin(at, Minimap.PinType.Boss, hunt.Name, false, false, 0L, default);
        }

        private static void DropPin()
        {
            if (_pin != null && Minimap.instance != null) Minimap.instance.RemovePin(_pin);
            _pin = null;
        }

        /// <summary>
        /// _next is the Time.time when Tick may run again; _missingSince is when the raised target
        /// was first found missing near the player, or 0 while not counting.
        /// </summary>
        private static float _next;
        private static float _missingSince;

        // Runs at most once a second. Does nothing but drop the pin while there is no bounty.
        internal static void Tick(Player player)
        {
            if (player == null || Time.time < _next) return;
            _next = Time.time + 1f;
            var active = Current(player);
            if (active == null) { DropPin(); return; }
            var hunt = Find(active.Id);
            // When the feature is off, the pin goes but the bounty stays in the record; an unknown
            // id first triggers a request for the server list, and only after that list is heard
            // is the bounty closed as lost with no wait.
            if (!On || hunt == null) { if (!On) { DropPin(); return; } if (!_heard) { Want(); return; } Finish(player, active, "lost", 0); return; }
            // The pin is not saved, so it is rebuilt here after a reload or after ShowPin was
            // skipped.
            if (_pin == null) ShowPin(active, hunt);
            // The deadline is checked before spawning, so a bounty that was never raised still
            // expires.
            if (TimeLeft(active) <= 0) { Expire(player, active, hunt); return; }
            if (!active.Spawned)
            {
                // It is raised only once you are within reach and its ground is loaded.
                if (Utils.DistanceXZ(player.transform.position, active.Site) <= SpawnReach && ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(active.Site)) Spawn(player, active, hunt);
                return;
            }
            Follow(player, active, hunt);
        }

        // Keeps the pin on the beast, and calls the bounty cold when it has been gone from its loaded ground too long.
        private static void Follow(Player player, Active active, Hunt hunt)
        {
            // Follow runs only after the target is raised; the ZDO is looked up by its stored id.
            var zdo = ZDOMan.instance != null && !active.Target.IsNone() ? ZDOMan.instance.GetZDO(active.Target) : null;
            if (zdo != null)
            {
                _missingSince = 0f;
                if (_pin != null) _pin.m_pos = zdo.GetPosition();
                // The pin follows every tick, but the record is only rewritten when the beast has
                // moved more than 20 m from the stored site.
                if ((zdo.GetPosition() - active.Site).magnitude > 20f) { active.Site = zdo.GetPosition(); Store(player, active); }
                return;
            }
            // Counting happens only while the player is within 40 m and the zone is loaded, so
            // time spent away never counts toward cold.
            if (Utils.DistanceXZ(player.transform.position, active.Site) > 40f || ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(active.Site)) { _missingSince = 0f; return; }
            if (_missingSince <= 0f) { _missingSince = Time.time; return; }
            // The first miss starts the clock, and the bounty goes cold after more than 30 seconds
            // of continuous absence, checked once a second, with no cooldown.
            if (Time.time - _missingSince <= 30f) return;
            _missingSince = 0f;
            Finish(player, active, "cold", 0);
            player.Message(MessageHud.MessageType.Center, Loc.T("bounty_cold", hunt.Name));
        }

        private static void Spawn(Player player, Active active, Hunt hunt)
        {
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hunt.Creature) : null;
            // A prefab that has since gone missing closes the bounty as lost with no wait.
            if (prefab == null) { Finish(player, active, "lost", 0); return; }
            var at = active.Site;
            // Land targets are set 0.5 above solid ground, while ocean targets keep the stored
            // water-level height.
            if (hunt.Biome != Heightmap.Biome.Ocean && ZoneSystem.instance.GetSolidHeight(at, out float ground))
                at.y = ground + 0.5f;
            try
            {
                var go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                var character = go.GetComponent<Character>();
                var view = go.GetComponent<ZNetView>();
                // An object without a Character or a valid network view is destroyed at once and
                // the bounty closed.
                if (character == null || view == null || !view.IsValid()) { UnityEngine.Object.Destroy(go); Finish(player, active, "lost", 0); return; }
                var zdo = view.GetZDO();
                // Persistent keeps the target in the world when its zone unloads.
                zdo.Persistent = true;
                zdo.Set(IdKey, hunt.Id);
                zdo.Set(OwnerKey, player.GetPlayerID());
                // A leading "=" marks a literal custom name, which HoverName strips; otherwise the
                // id is stored and looked up later.
                zdo.Set(NameKey, hunt.Custom ? "=" + hunt.Named : hunt.Id);
                // At least 1, so a health of 0.5 at creature strength 0.5 stores 1 rather than
                // 0.25.
                zdo.Set(HealthKey, Mathf.Max(1f, hunt.Health * CreatureScale));
                if (hunt.Damage > 1f) zdo.Set(DamageKey, hunt.Damage);
                // The affix is seeded from the ZDO id's hash, so the same target always rolls the
                // same affix.
                if (Affixes.On) { var affix = Affixes.Pick(new System.Random(zdo.m_uid.GetHashCode()), int.MaxValue, character, 0); zdo.Set("MP_Affix", (int)affix); }
                // A 2-star hunt spawns at level 3.
                character.SetLevel(Mathf.Clamp(hunt.Stars + 1, 1, 10));
                // Health is refilled after the level is set.
                character.SetHealth(character.GetMaxHealth());
                active.Spawned = true;
                active.Target = zdo.m_uid;
                active.Site = at;
                // Store comes before ShowPin so the pin is placed on the real site.
                Store(player, active);
                ShowPin(active, hunt);
                // Minions spawn at the star count clamped to 1..10, one level below the target for
                // any hunt with one star or more.
                foreach (var minions in hunt.Minions) Minions(minions.Key, minions.Value, at, Mathf.Clamp(hunt.Stars, 1, 10));
                player.Message(MessageHud.MessageType.Center, Loc.T("bounty_found", hunt.Name));
                Plugin.Log.LogInfo("Bounty target " + hunt.Id + " stands at " + at.ToString("F0") + " with " + hunt.Minions.Sum(m => m.Value) + " at its side.");
            }
            catch (Exception error)
            {
                // Any exception closes the bounty as lost with no cooldown, and only the first is
                // logged.
                if (!_warned) { _warned = true; Plugin.Log.LogWarning("A bounty target could not be raised, so the bounty is dropped with no wait. " + error.Message); }
                Finish(player, active, "lost", 0);
            }
        }

        internal const string MinionKey = "MP_BountyMinion";

        private static void Minions(string name, int count, Vector3 near, int level)
        {
            // Minions are tagged with MinionKey and their ids are not collected.
            Raise(name, count, near, level, MinionKey, null);
        }

        // makes a few of a creature beside a point, tagged with the given key, and records them into a list if one
        // was given
        internal static void Raise(string name, int count, Vector3 near, int level, string key, List<ZDOID> into)
        {
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (prefab == null || prefab.GetComponent<Character>() == null) return;
            // At most 8 are made per call, and a negative count makes none.
            for (int i = 0; i < Mathf.Clamp(count, 0, 8); i++)
            {
                // Each one lands 3 to 7 m from the point in a random direction.
                var around = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(3f, 7f);
                var at = new Vector3(near.x + around.x, near.y, near.z + around.y);
                // Set 0.3 above solid ground where it is found, otherwise kept at the given
                // height.
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out float ground)) at.y = ground + 0.3f;
                var go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
                var added = go.GetComponent<Character>();
                var view = go.GetComponent<ZNetView>();
                // The key and the list entry are added only for a valid view, while the level is
                // set either way.
                if (view != null && view.IsValid())
                {
                    if (key != null) view.GetZDO().Set(key, true);
                    into?.Add(view.GetZDO().m_uid);
                }
                added?.SetLevel(level);
            }
        }

        private static void Expire(Player player, Active active, Hunt hunt)
        {
            // The beast is taken out of the world before the bounty is closed.
            var zdo = ZDOMan.instance != null && !active.Target.IsNone() ? ZDOMan.instance.GetZDO(active.Target) : null;
            if (zdo != null && ZNetScene.instance != null)
            {
                var view = ZNetScene.instance.FindInstance(zdo);
                // Only the owner of the object removes it; otherwise the creature stays in the
                // world but the bounty still closes below.
                if (view != null && view.IsValid() && view.IsOwner())
                {
                    view.GetZDO().Set(IdKey, "");
                    ZNetScene.instance.Destroy(view.gameObject);
                }
            }
            // Half the cooldown, the same as abandoning.
            Finish(player, active, "expired", Rest / 2);
            player.Message(MessageHud.MessageType.Center, Loc.T("bounty_expired", hunt.Name));
        }

        private static void Finish(Player player, Active active, string how, long rest)
        {
            // The log entry is written from active.Id before the record is cleared; then the pin
            // and the missing timer reset, and the wait is set, where a rest of 0 writes an empty
            // value meaning no wait.
            Log(player, active.Id, how);
            Store(player, null);
            DropPin();
            _missingSince = 0f;
            SagaRecord.Set(player, NextKey, rest > 0 ? (SagaRecord.Count("time") + rest).ToString(CultureInfo.InvariantCulture) : "");
        }

        private static void Log(Player player, string id, string how)
        {
            // Newest first, entries of id,how separated by semicolons, keeping the last 12.
            var list = SagaRecord.Get(player, "MP_Saga_BountyLog").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            list.Insert(0, id + "," + how);
            if (list.Count > 12) list.RemoveRange(12, list.Count - 12);
            SagaRecord.Set(player, "MP_Saga_BountyLog", string.Join(";", list));
        }

        internal static List<KeyValuePair<string, string>> History(Player player)
        {
            var list = new List<KeyValuePair<string, string>>();
            foreach (var line in SagaRecord.Get(player, "MP_Saga_BountyLog").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = line.Split(',');
                // Entries that do not split into exactly two parts are skipped.
                if (parts.Length == 2) list.Add(new KeyValuePair<string, string>(parts[0], parts[1]));
            }
            return list;
        }

        // A mate is anyone in your party or guild.
        private static bool Mate(long me, long other) =>
            (Parties.On && Parties.SameParty(me, other)) || (Guilds.On && Guilds.SameGuild(me, other));

        // A fall is announced on every peer, so each client does its own half: a party or guild mate of the owner is
        // paid a third of the reward, and the owner closes the bounty.
        internal static void Fell(Player player, string id, long owner, List<long> attackers)
        {
            // Runs on every peer that hears of the fall, so the branches below decide who pays
            // what.
            if (player == null || string.IsNullOrEmpty(id)) return;
            long me = player.GetPlayerID();
            // a party or guild mate counts whoever struck the blow, the owner included
            bool mate = attackers.Any(a => a != me && a != owner && Mate(me, a)) || (owner != me && Mate(me, owner));
            // A non-owner who is the owner's mate gets a shieldwall count and a third of each
            // reward at board rates, at least 1: 120 coins give 40, and 2 of an item give 1.
            if (owner != me)
            {
                if (Mate(me, owner))
                {
                    SagaRecord.Add("shieldwall", 1);
                    var theirs = Find(id);
                    if (theirs != null && On)
                    {
                        foreach (var reward in Rewards(theirs, 'b')) Gifts.Give(player, reward.Key, Mathf.Max(1, reward.Value / 3));
                        player.Message(MessageHud.MessageType.Center, Loc.T("bounty_helped", theirs.Name));
                    }
                }
                return;
            }
            var active = Current(player);
            // An owner with no matching active bounty gets nothing, for example after it expired
            // or went cold.
            if (active == null || active.Id != id) return;
            var hunt = Find(id);
            // A hunt removed from the catalogue since it was taken is closed as lost with no pay.
            if (hunt == null) { Finish(player, active, "lost", 0); return; }
            // The reward follows the board the bounty was taken from.
            foreach (var reward in Rewards(hunt, active.Source)) Gifts.Give(player, reward.Key, reward.Value);
            string gear = Gear(player, hunt);
            if (!string.IsNullOrEmpty(hunt.Rune)) MeginBounties.Pay(player, hunt);
            SagaRecord.Add("bounties", 1);
            if (hunt.Writ && active.Source == 'v') SagaRecord.Add("writs", 1);
            if (hunt.Herald) SagaRecord.Add("heralds", 1);
            if (mate) SagaRecord.Add("shieldwall", 1);
            // A finished bounty gets the full cooldown.
            Finish(player, active, "done", Rest);
            // The text rebuilds the reward list with the same inputs, so it matches what was
            // given.
            string text = Loc.T("bounty_done", hunt.Name, RewardText(hunt, active.Source));
            if (gear.Length > 0) text += "\n" + Loc.T("bounty_done_gear", gear);
            player.Message(MessageHud.MessageType.Center, text);
            Plugin.Log.LogInfo("Bounty done: " + hunt.Id + (mate ? " with a party or guild mate" : "") + ".");
            // The tier passed to the API is the same land depth that sets the coins.
            if (Api.MidgardApi.Active) Api.SagaApi.RaiseBounty(hunt.Id, Tier(hunt.Biome));
        }

        // A bounty now and then also pays one classed piece of gear from its land, the tier raised by stars and
        // by being a herald.
        private static string Gear(Player player, Hunt hunt)
        {
            // No piece below tier 2 lands, at reward scale 0, or when loot awards are off;
            // otherwise a 1-star hunt has a 40% chance.
            if (!LootRarity.Awards || RewardScale <= 0f || Tier(hunt.Biome) < 2 || UnityEngine.Random.Range(0, 100) >= GearChance(hunt)) return "";
            var pool = LandFor(hunt.Biome);
            var names = pool != null ? LootRarity.GearFor(pool) : null;
            if (names == null || names.Length == 0) return "";
            var prefab = Gifts.Prefab(names[UnityEngine.Random.Range(0, names.Length)]);
            if (prefab == null) return "";
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = 1;
            item.m_quality = 1;
            item.m_durability = item.GetMaxDurability();
            // The rolled tier is raised to at least stars plus one for a herald and capped at 4,
            // so a 2-star herald gives at least 3.
            int tier = Mathf.Clamp(Mathf.Max(LootRarity.RollTier(), hunt.Stars + (hunt.Herald ? 1 : 0)), 1, 4);
            // When the tier cannot be applied, nothing is given and no gear line is shown.
            if (!LootRarity.Award(item, tier)) return "";
            Gifts.GiveItem(player, item);
            return LootRarity.Named(item, LootRarity.Plain ? 0 : tier);
        }

        // Which native land a bounty's biome belongs to, so the drop comes from that land's own pool; the
        // Ocean has no land of its own and uses the Mountain's.
        private static string LandFor(Heightmap.Biome biome)
        {
            switch (biome)
            {
                case Heightmap.Biome.Meadows: return "Meadows";
                case Heightmap.Biome.BlackForest: return "BlackForest";
                case Heightmap.Biome.Swamp: return "Swamp";
                case Heightmap.Biome.Mountain:
                case Heightmap.Biome.Ocean:
                    return "Mountain";
                case Heightmap.Biome.Plains: return "Plains";
                case Heightmap.Biome.Mistlands: return "Mistlands";
                case Heightmap.Biome.AshLands: return "Ashlands";
                // Null here makes Gear give nothing.
                default: return null;
            }
        }

        // The name shown on top of a bounty target.
        internal static string HoverName(ZDO zdo)
        {
            // Returns null for objects that are not bounty targets.
            var name = zdo != null ? zdo.GetString(NameKey, "") : "";
            if (string.IsNullOrEmpty(name)) return null;
            if (name.StartsWith("=", StringComparison.Ordinal)) return name.Substring(1);
            var hunt = Find(name);
            // An id not in the catalogue still gets its localized name key.
            return hunt != null ? hunt.Name : Loc.T("bounty_name_" + name);
        }

        // The server's bounty file travels to clients by request rather than as world state.
        internal static string FilePath() => Path.Combine(Paths.ConfigPath, FileName);

        internal static void Want()
        {
            // The server reads its own file directly, with no request.
            if (_heard || ZNet.instance == null) return;
            if (ZNet.instance.IsServer()) { _heard = true; Read(Load()); return; }
            // A client asks again at most every 30 seconds until a reply sets _heard.
            if (_askedAt >= 0f && Time.time - _askedAt < 30f) return;
            var peer = ZNet.instance.GetServerPeer();
            if (peer == null || ZRoutedRpc.instance == null) return;
            _askedAt = Time.time;
            ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, RequestRpc, new ZPackage());
        }

        internal static void OnRequest(long sender, ZPackage package)
        {
            // Only the server answers, re-reading the file from disk each time.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return;
            var reply = new ZPackage();
            reply.Write(Load());
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, ResultRpc, reply);
        }

        internal static void OnResult(long sender, ZPackage package)
        {
            var server = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
            // Replies from anyone but the server peer are ignored.
            if (server == null || server.m_uid != sender || package == null) return;
            try
            {
                string text = package.ReadString();
                _heard = true;
                // _heard is set before reading, and text beyond 60000 characters is cut off.
                Read(text.Length > 60000 ? text.Substring(0, 60000) : text);
            }
            catch (Exception error) { Plugin.Log.LogWarning("The server's bounty list could not be read, so only the built in bounties are offered. " + error.Message); }
        }

        private static string Load()
        {
            var path = FilePath();
            try
            {
                // A missing file is created with the example text, written as UTF-8 without a byte
                // order mark.
                if (!File.Exists(path)) { File.WriteAllText(path, Example(), new UTF8Encoding(false)); Plugin.Log.LogInfo("Bounties: wrote an example bounty file to " + path + ". Add lines there to give this server more bounties."); }
                return File.ReadAllText(path, Encoding.UTF8);
            }
            catch (Exception error) { Plugin.Log.LogWarning("Bounties: could not read " + path + ", so only the built in bounties are offered. " + error.Message); return ""; }
        }

        private static string Example()
        {
            // Every line begins with "#", so the file as written adds no bounties until a line is
            // uncommented.
            var sb = new StringBuilder();
            sb.AppendLine("# CysaRa bounties. One bounty per line, fields split by |");
            sb.AppendLine("# id | creature prefab | biome | stars | health multiplier | damage multiplier | helpers | name | reward | writ");
            sb.AppendLine("# biome: Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, Ocean");
            sb.AppendLine("# helpers: prefab:count,prefab:count   reward: prefab:amount,prefab:amount, or empty for the biome's own reward");
            sb.AppendLine("# writ: yes makes it a Hearthguard writ, offered by the village trader and paid half again");
            sb.AppendLine("# A line of just -id takes a built in bounty out, for example -tusker");
            sb.AppendLine("# Built in ids: " + string.Join(", ", Builtin.Select(h => h.Id)));
            sb.AppendLine("# Example, take away the # to use it:");
            // Parsing this line gives id gnarl, a 2-star Troll in the BlackForest, health 3,
            // damage 1.2, four Greydwarf helpers, the name Gnarl the Stump, a fixed reward and no
            // writ.
            sb.AppendLine("# gnarl | Troll | BlackForest | 2 | 3 | 1.2 | Greydwarf:4 | Gnarl the Stump | Coins:150,TrollHide:5 | no");
            return sb.ToString();
        }

        private static void Read(string text)
        {
            // Extra and Removed are rebuilt from scratch on every read, so lines dropped from the
            // file also drop out of the catalogue.
            Build();
            Extra.Clear();
            Removed.Clear();
            int bad = 0;
            foreach (string raw in (text ?? "").Split('\n'))
            {
                // Trim also removes a trailing carriage return left by the split on newlines.
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                // "-id" only hides a built-in; the id is not checked here.
                if (line.StartsWith("-", StringComparison.Ordinal)) { Removed.Add(line.Substring(1).Trim()); continue; }
                var hunt = ParseLine(line);
                if (hunt == null) { bad++; continue; }
                // A later line with the same id replaces an earlier one, and its id goes into
                // Removed so it hides a built-in of that id.
                Extra.RemoveAll(h => h.Id == hunt.Id);
                Removed.Add(hunt.Id);
                Extra.Add(hunt);
                // Reading stops once 300 extra hunts are held.
                if (Extra.Count >= 300) break;
            }
            // The removed count only includes ids that match a built-in.
            Plugin.Log.LogInfo("Bounties: " + Builtin.Count + " built in, " + Extra.Count + " from the server's file, " + Removed.Count(r => Builtin.Any(b => b.Id == r)) + " built in taken out" + (bad > 0 ? ", " + bad + " lines not understood" : "") + ".");
        }

        private static Hunt ParseLine(string line)
        {
            string[] f = line.Split('|').Select(b => b.Trim()).ToArray();
            // Needs at least 8 fields and a non-empty id and creature; the reward and writ fields
            // may be left off.
            if (f.Length < 8 || f[0].Length == 0 || f[1].Length == 0) return null;
            Heightmap.Biome biome;
            // The biome name is matched ignoring case and must have a nonzero bit in the saga
            // record.
            if (!Enum.TryParse(f[2], true, out biome) || SagaRecord.BitOf(biome) == 0) return null;
            // Unparsable numbers come out as 0.
            int.TryParse(f[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out int stars);
            float.TryParse(f[4], NumberStyles.Float, CultureInfo.InvariantCulture, out float health);
            float.TryParse(f[5], NumberStyles.Float, CultureInfo.InvariantCulture, out float damage);
            var hunt = new Hunt { Id = f[0], Creature = f[1], Biome = biome, Stars = Mathf.Clamp(stars, 0, 5) };
            // A health of 0 or less becomes 1, and the result is clamped to 0.5..50; damage is
            // treated the same way with a range of 0.5..5.
            hunt.Health = Mathf.Clamp(health <= 0 ? 1f : health, 0.5f, 50f);
            hunt.Damage = Mathf.Clamp(damage <= 0 ? 1f : damage, 0.5f, 5f);
            // An empty name falls back to the creature prefab name.
            hunt.Named = f[7].Length > 0 ? f[7] : f[1];
            hunt.Reward = f.Length > 8 ? f[8] : "";
            // "yes" or "true", in any case, makes the hunt a writ.
            hunt.Writ = f.Length > 9 && (f[9].Equals("yes", StringComparison.OrdinalIgnoreCase) || f[9].Equals("true", StringComparison.OrdinalIgnoreCase));
            hunt.Custom = true;
            hunt.Minions.AddRange(SagaDeeds.Parse(f[6]));
            return hunt;
        }
    }
}
