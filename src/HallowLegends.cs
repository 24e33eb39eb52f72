using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// When the Hallow King falls, every player within reach of where he
    /// fell rolls for one of three Hallow weapons.
    ///
    /// The kill is read where his corpse is and sent to each of those
    /// players. Each player rolls in their own game, because their record
    /// lives there. A run of empty falls makes the next weapon sure.
    /// </summary>
    [HarmonyPatch]
    internal static class HallowLegends
    {
        /// <summary>The usual odds a fall near you yields a weapon.</summary>
        internal const float Chance = HallowLegendMath.Chance;

        /// <summary>Sent from where the King's loot is built to every
        /// player within reach of where he fell, so each can roll.</summary>
        internal const string FellCall = "MP_HallowKingFell";

        /// <summary>Sent back to the host with a line on the fall, because
        /// on a dedicated server the host's log is the only place that
        /// says what happened.</summary>
        internal const string ToldCall = "MP_HallowKingFellTold";

        /// <summary>Per player, in their own record: the run of falls
        /// since their last weapon -- what brings the sure one. Lost with
        /// the character, because the record is theirs.</summary>
        internal const string DryKey = "MP_hallow_king_dry";

        /// <summary>Per player: which of the three Legends they have been
        /// given, so a weapon they hold is not given again. Kept by name,
        /// and cleared with the run.</summary>
        internal const string GotKey = "MP_hallow_king_got";

        /// <summary>Written first in each message; a message of another
        /// version is ignored.</summary>
        internal const int Version = 1;

        /// <summary>How many kills are remembered before the memory is
        /// cleared.</summary>
        private const int MostHeard = 256;

        internal static readonly string[] Prefabs = new[]
        {
            "MP_Legend_ReapersHarvest", "MP_Legend_JacksReckoning",
            "MP_Legend_LanternOfTheLost"
        };

        /// <summary>Kills this player already rolled for.</summary>
        private static readonly HashSet<ZDOID> Heard = new HashSet<ZDOID>();

        /// <summary>Kills already shared with the players near them.</summary>
        private static readonly HashSet<ZDOID> Shared = new HashSet<ZDOID>();

        private static readonly List<Player> Near = new List<Player>();

        /// <summary>What the last roll gave, what the last fall dropped,
        /// and how many players the last fall reached, for the log.</summary>
        internal static string LastRoll = "";
        internal static string LastLoot = "";
        internal static int LastTold;

        /// <summary>
        /// On every game start: forget the kills of the last session and
        /// register both calls with the live routed RPC.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Game), "Start")]
        private static void Listen()
        {
            // Nothing from the last session carries over.
            Heard.Clear();
            Shared.Clear();
            var rpc = ZRoutedRpc.instance;
            if (rpc == null) return;
            try
            {
                rpc.Register<ZPackage>(FellCall, Fell);
                rpc.Register<ZPackage>(ToldCall, Told);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError(
                    "Hallow legends: the King's fall message could not be set "
                    + "up, so his weapons will not roll this session. The rest "
                    + "of CysaRa is set up. " + ex.Message);
            }
        }

        /// <summary>
        /// Whether a creature is the Hallow King, while the hunt is on.
        /// </summary>
        internal static bool Drops(string source)
        {
            return HallowHunt.On && source == "MP_HallowKing";
        }

        /// <summary>
        /// After a dying creature's drop list is built, which is where the
        /// kill and its loot are both at hand: share the King's fall with
        /// every player near him. Lowest priority, so the loot read is the
        /// list the other patches left.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
        private static void FromTheKing(
            CharacterDrop __instance,
            List<KeyValuePair<GameObject, int>> __result)
        {
            if (__instance == null
                || !HallowSeason.Open
                || !Drops(Utils.GetPrefabName(__instance.gameObject)))
            {
                return;
            }
            try
            {
                var at = __instance.transform.position;
                var own = __instance.GetComponent<ZNetView>();
                var zdo = own != null && own.IsValid()
                    ? own.GetZDO() : null;
                var kill = zdo != null ? zdo.m_uid : ZDOID.None;
                int from = zdo != null
                    ? zdo.GetInt("MP_HallowKingFrom", 0) : 0;
                // One share per kill, however often his list is built.
                if (!kill.IsNone())
                {
                    if (Shared.Count >= MostHeard) Shared.Clear();
                    if (!Shared.Add(kill)) return;
                }
                LastLoot = Describe(__result);
                LastTold = Share(kill, at);
                string line = "he fell at " + at.ToString("F0")
                    + ", called by " + From(from)
                    + ". He drops " + LastLoot + ". "
                    + LastTold + " player(s) within "
                    + Mathf.RoundToInt(HallowLegendMath.Reach)
                    + " m roll for a Hallow weapon.";
                Plugin.Log.LogInfo("Hallow King: " + line);
                Report(line);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning(
                    "Hallow legends: the Hallow King's fall could not be "
                    + "shared, so nobody rolls for a weapon this time: "
                    + ex.Message);
            }
        }

        /// <summary>The loot as one readable list, "nothing" if he had
        /// nothing.</summary>
        internal static string Describe(
            List<KeyValuePair<GameObject, int>> loot)
        {
            if (loot == null || loot.Count == 0)
            {
                return "nothing";
            }
            // Summed by name, so two stacks of one item read as one entry.
            var sums = new List<string>();
            var by = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var pair in loot)
            {
                if (pair.Key == null || pair.Value <= 0) continue;
                string name = pair.Key.name;
                if (!by.ContainsKey(name))
                {
                    by[name] = 0;
                    sums.Add(name);
                }
                by[name] += pair.Value;
            }
            if (sums.Count == 0) return "nothing";
            var names = new StringBuilder();
            foreach (string name in sums)
            {
                if (names.Length > 0) names.Append(", ");
                names.Append(by[name]).Append(' ').Append(name);
            }
            return names.ToString();
        }

        private static string From(int from)
        {
            switch (from)
            {
                case 1: return "a shrine";
                case 2: return "the end of a hunt";
                case 3: return "an admin";
                case 4: return "the Hallow night";
                default: return "something unknown";
            }
        }

        private static ZPackage Pack(ZDOID kill, Vector3 at)
        {
            var package = new ZPackage();
            package.Write(Version);
            package.Write(kill);
            package.Write(at);
            return package;
        }

        /// <summary>
        /// Send the kill to every living player within reach of where the
        /// King fell, to the machine that owns that player. The local
        /// player rolls through the same code directly, since there is no
        /// self-send. Returns how many players were told.
        /// </summary>
        private static int Share(ZDOID kill, Vector3 at)
        {
            Near.Clear();
            Player.GetPlayersInRange(at, HallowLegendMath.Reach, Near);
            var players = new List<Player>(Near);
            Near.Clear();
            int told = 0;
            foreach (var player in players)
            {
                if (player == null || player.IsDead()) continue;
                if (player == Player.m_localPlayer)
                {
                    Roll(kill, at);
                    told++;
                    continue;
                }
                var own = player.GetComponent<ZNetView>();
                var zdo = own != null && own.IsValid() ? own.GetZDO() : null;
                if (zdo == null || ZRoutedRpc.instance == null) continue;
                ZRoutedRpc.instance.InvokeRoutedRPC(
                    zdo.GetOwner(), FellCall, Pack(kill, at));
                told++;
            }
            return told;
        }

        /// <summary>
        /// Send a line about a fall to the host's own log: on a dedicated
        /// server the host's log is the only place that says whether
        /// anyone was in reach.
        /// </summary>
        private static void Report(string line)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer()
                || ZRoutedRpc.instance == null)
            {
                return;
            }
            var server = ZNet.instance.GetServerPeer();
            if (server == null) return;
            var package = new ZPackage();
            package.Write(Version);
            package.Write(line ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, ToldCall, package);
        }

        private static void Told(long sender, ZPackage package)
        {
            // Host's own log only.
            if (ZNet.instance == null || !ZNet.instance.IsServer()
                || package == null)
            {
                return;
            }
            try
            {
                if (package.ReadInt() != Version) return;
                string line = package.ReadString();
                if (line.Length > 600) line = line.Substring(0, 600);
                Plugin.Log.LogInfo("Hallow King: on peer " + sender + "'s game " + line);
            }
            catch (Exception)
            {
                // Diagnostics only.
            }
        }

        private static void Fell(long sender, ZPackage package)
        {
            if (package == null) return;
            try
            {
                if (package.ReadInt() != Version) return;
                var kill = package.ReadZDOID();
                var at = package.ReadVector3();
                Roll(kill, at);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning(
                    "Hallow legends: the King's fall message could not be "
                    + "read, so nothing rolled: " + ex.Message);
            }
        }

        /// <summary>
        /// The local player rolls for one kill, once. A won roll drops a
        /// weapon where he fell. A lost one lengthens the run of empty
        /// falls. Either way the player is told in words.
        /// </summary>
        internal static string Roll(ZDOID kill, Vector3 at)
        {
            var me = Player.m_localPlayer;
            if (me == null || !HallowHunt.On)
            {
                LastRoll = "off";
                return LastRoll;
            }
            // Each kill rolls once.
            if (!kill.IsNone())
            {
                if (Heard.Count >= MostHeard) Heard.Clear();
                if (!Heard.Add(kill))
                {
                    LastRoll = "heard";
                    return LastRoll;
                }
            }
            var got = Got(me);
            bool ownsAll = HallowLegendMath.OwnsAll(Prefabs, got);
            int dry = DryOf(me);
            float roll = UnityEngine.Random.value;
            bool won = HallowLegendMath.Won(roll, dry, ownsAll);
            string odds = (ownsAll ? 0.085f : Chance).ToString("0.00");
            if (!won)
            {
                int fell = ownsAll ? dry : dry + 1;
                SetDry(me, fell);
                int left = HallowLegendMath.Left(fell);
                Plugin.Log.LogInfo(
                    "Hallow legends: the Hallow King fell near you and kept "
                    + "his weapons this time. Rolled " + roll.ToString("0.00")
                    + ", needed below " + odds
                    + (ownsAll
                        ? ", and you have all three already."
                        : ". Empty falls in a row: " + fell + ", a weapon is sure"
                          + " within " + left + " more."));
                Tell(me, ownsAll
                    ? Loc.T("hallow_legend_kept_all")
                    : left <= 1
                        ? Loc.T("hallow_legend_kept_next")
                        : Loc.T("hallow_legend_kept", left.ToString()));
                Again(me);
                LastRoll = "kept";
                return LastRoll;
            }
            string name = HallowLegendMath.Pick(
                Prefabs, got, UnityEngine.Random.Range(0, Prefabs.Length));
            var prefab = Item(name);
            if (prefab == null)
            {
                // A weapon that failed to load must not eat the run.
                Plugin.Log.LogWarning(
                    "Hallow legends: the Hallow King would drop " + name
                    + ", but the game has no such item this session, so your "
                    + "next fall still counts toward a sure weapon.");
                SetDry(me, dry + 1);
                LastRoll = "missing";
                return LastRoll;
            }
            var offset = UnityEngine.Random.insideUnitCircle * 0.8f;
            var dropped = UnityEngine.Object.Instantiate(
                prefab, at + new Vector3(offset.x, 1f, offset.y),
                Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            var item = dropped != null ? dropped.GetComponent<ItemDrop>() : null;
            if (item != null)
            {
                ItemDrop.OnCreateNew(item, false);
            }
            SetDry(me, 0);
            Remember(me, name);
            Plugin.Log.LogInfo(
                "Hallow legends: the Hallow King dropped " + name + " for you"
                + " at " + at.ToString("F0") + "."
                + " Rolled " + roll.ToString("0.00") + ", needed below "
                + odds + ", empty falls before it: " + dry
                + (HallowLegendMath.Won(1f, dry, ownsAll)
                    ? ", given by the sure weapon rule." : "."));
            Tell(me, Loc.T("hallow_legend_won", NameOf(prefab)));
            Again(me);
            LastRoll = name;
            return LastRoll;
        }

        private static GameObject Item(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var prefab = ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab(name) : null;
            if (prefab == null && ZNetScene.instance != null)
            {
                prefab = ZNetScene.instance.GetPrefab(name);
            }
            return prefab;
        }

        private static string NameOf(GameObject prefab)
        {
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            var shared = drop != null && drop.m_itemData != null
                && drop.m_itemData.m_shared != null
                ? drop.m_itemData.m_shared.m_name
                : prefab != null ? prefab.name : "";
            return Localization.instance != null
                ? Localization.instance.Localize(shared) : shared;
        }

        private static void Tell(Player me, string text)
        {
            if (me == null || string.IsNullOrEmpty(text)) return;
            me.Message(MessageHud.MessageType.Center, text, 0, null, false);
        }
        private static void Again(Player me)
        {
            if (me == null) return;
            me.Message(MessageHud.MessageType.TopLeft,
                Loc.T("hallow_king_again"), 0, null, false);
        }

        internal static int DryOf(Player me)
        {
            string written;
            if (me == null || !me.m_customData.TryGetValue(DryKey, out written))
            {
                return 0;
            }
            int value;
            return int.TryParse(written, out value) ? Mathf.Max(0, value) : 0;
        }

        internal static void SetDry(Player me, int value)
        {
            if (me != null) me.m_customData[DryKey] = Mathf.Max(0, value).ToString();
        }

        internal static HashSet<string> Got(Player me)
        {
            string written;
            var set = HallowLegendMath.Split(me != null
                && me.m_customData.TryGetValue(GotKey, out written)
                    ? written : "");
            var inventory = me != null ? me.GetInventory() : null;
            if (inventory != null)
            {
                foreach (var item in inventory.GetAllItems())
                {
                    string prefab = item != null && item.m_dropPrefab != null
                        ? item.m_dropPrefab.name : null;
                    if (prefab != null && Array.IndexOf(Prefabs, prefab) >= 0)
                    {
                        set.Add(prefab);
                    }
                }
            }
            return set;
        }

        internal static void Remember(Player me, string name)
        {
            if (me == null || string.IsNullOrEmpty(name)) return;
            string written;
            var set = HallowLegendMath.Split(
                me.m_customData.TryGetValue(GotKey, out written) ? written : "");
            if (set.Add(name)) me.m_customData[GotKey] = string.Join(",", set);
        }

        /// <summary>Clears this player's run of empty falls and record of
        /// weapons given.</summary>
        internal static void Forget(Player me)
        {
            if (me != null)
            {
                me.m_customData.Remove(DryKey);
                me.m_customData.Remove(GotKey);
            }
        }
    }
}
