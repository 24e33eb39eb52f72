using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace CysaRa.Content
{
    // One of Audulfr's summoned wolves. The owner stamps it with an end time when it first updates, and once that time has passed the wolf fades away.
    internal sealed class AudulfrWolf : MonoBehaviour
    {
        /// <summary>
        /// Raised in Awake and lowered in OnDestroy, so it counts the wolves loaded on this client,
        /// not only those it owns.
        /// </summary>
        internal static int Count;

        private ZNetView _view;
        private Character _character;
        private float _next;

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            _character = GetComponent<Character>();
            Count++;
        }

        private void OnDestroy()
        {
            // Clamped at zero so an unmatched destroy never drives the count negative.
            Count = Mathf.Max(0, Count - 1);
        }

        private void Update()
        {
            // Runs at most once a second, and only on the client that owns the wolf, so a single
            // machine stamps and removes it.
            if (Time.time < _next || _view == null || !_view.IsValid() || !_view.IsOwner() || ZNet.instance == null || ZNetScene.instance == null)
                return;
            _next = Time.time + 1f;

            // A dead wolf is left to the game's own death handling rather than faded.
            if (_character != null && _character.IsDead())
                return;

            var zdo = _view.GetZDO();
            // Network time is used instead of Time.time so the end time stays meaningful after
            // ownership passes to another client.
            var now = (long)(ZNet.instance.GetTimeSeconds() * 1000.0);
            var until = zdo.GetLong("MP_AudulfrWolfUntil", 0L);
            // A zero or missing end time means no owner has stamped this wolf yet; the first
            // owner's update sets it to 45 seconds ahead, e.g. now 120000 ms gives 165000 ms.
            if (until <= 0)
            {
                zdo.Set("MP_AudulfrWolfUntil", now + 45000L);
                return;
            }
            if (now < until)
                return;

            // The fade is reported before the object is destroyed, while its position can still be
            // read.
            AudulfrPowers.Faded(transform.position);
            ZNetScene.instance.Destroy(gameObject);
        }
    }

    // Auðúlfr's prizes: a trophy and a pelt cloned from the game's own items, the coins his toll pays back where he falls, and the rolls for his two
    // legendary weapons, made by every player close to the body.
    internal static class AudulfrPrize
    {
        internal const string TrophyName = "MP_AudulfrTrophy";
        internal const string PeltName = "MP_AudulfrPelt";
        internal const string FellCall = "MP_AudulfrFell";

        internal const string DryKey = "MP_audulfr_dry";
        internal const string GotKey = "MP_audulfr_got";
        internal const string SwordDryKey = "MP_audulfr_sword_dry";
        internal const string SwordGotKey = "MP_audulfr_sword_got";

        // The version of the fall message; messages of any other version are ignored.
        internal const int Version = 1;

        // The most kill ids remembered before the memory is cleared.
        private const int MostHeard = 128;

        // The game items the trophy and the pelt are cloned from, the first one found being used.
        private static readonly string[] TrophyFrom = new string[] { "TrophyFenring", "TrophyWolf" };
        private static readonly string[] PeltFrom = new string[] { "WolfPelt", "DeerHide" };

        private static bool _made;

        // How many coins his toll paid back the last time he fell.
        internal static int LastPaid;

        // How many players he last passed his winnings on to.
        internal static int LastTold;

        internal static void Register()
        {
            // Guarded so a second call never clones the items twice or logs again.
            if (_made)
                return;
            _made = true;

            var trophy = Make(TrophyName, TrophyFrom, "audulfr_trophy_name", "audulfr_trophy_desc");
            if (trophy != null)
            {
                // Tinting gold is the fallback, used only when Dress reports false.
                if (!AudulfrLook.Dress(trophy, TrophyName))
                    AudulfrLook.Tint(trophy, AudulfrLook.Gold);
                AudulfrLook.Picture(trophy, "MP_AudulfrIconTrophy");
            }

            var pelt = Make(PeltName, PeltFrom, "audulfr_pelt_name", "audulfr_pelt_desc");
            var item = pelt != null ? pelt.GetComponent<ItemDrop>() : null;
            // The value and portal settings are written only when the clone holds shared item
            // data.
            if (item != null && item.m_itemData?.m_shared != null)
            {
                if (!AudulfrLook.Dress(pelt, PeltName))
                    AudulfrLook.Tint(pelt, AudulfrLook.Pelt);
                AudulfrLook.Picture(pelt, "MP_AudulfrIconPelt");
                // Sells for PeltValue coins and may be carried through portals.
                item.m_itemData.m_shared.m_value = PeltValue;
                item.m_itemData.m_shared.m_teleportable = true;
            }

            Plugin.Log.LogInfo($"Auðúlfr's prizes are ready: his wolf-head helm as a trophy, and Gráfeldr, a grey pelt worked with gold thread that Haldor buys for {PeltValue} coins.");
        }

        internal const int PeltValue = 40;

        // Clones the first of the given game items that exists under a new name, so the game's own item is left exactly as it was. Returns the existing
        // prefab if it was made before, or null when nothing could be made.
        private static UnityEngine.GameObject Make(string name, string[] sources, string nameToken, string descToken)
        {
            // A prefab already registered under the new name is returned as it is, so later calls
            // never clone again.
            var existing = PrefabManager.Instance.GetPrefab(name);
            if (existing != null)
                return existing;

            GameObject source = null;
            foreach (var alternative in sources)
            {
                var prefab = PrefabManager.Instance.GetPrefab(alternative);
                // Only a source that is an item counts; a prefab without an ItemDrop is skipped
                // for the next name.
                if (prefab != null && prefab.GetComponent<ItemDrop>() != null)
                {
                    source = prefab;
                    break;
                }
            }
            if (source == null)
            {
                Plugin.Log.LogWarning($"The game has nothing to shape {name} from, so Auðúlfr leaves that one behind. Everything else is unaffected.");
                return null;
            }

            var clone = PrefabManager.Instance.CreateClonedPrefab(name, source);
            var item = clone != null ? clone.GetComponent<ItemDrop>() : null;
            // Nothing is registered when the clone is not a usable item.
            if (item == null || item.m_itemData?.m_shared == null)
            {
                Plugin.Log.LogWarning($"{name} could not be cloned from {source.name}, so it is left out.");
                return null;
            }

            // A clone can share its data with the source item, and renaming it would rename the game's own item. RedOne.Apart gives the clone its own copy;
            // without one the item is left out.
            var original = source.GetComponent<ItemDrop>();
            // Compares references, not contents: only a clone that points at the very same shared
            // object as the source needs its own copy.
            if (original != null && original.m_itemData != null && item.m_itemData.m_shared == original.m_itemData.m_shared)
            {
                var apart = RedOne.Apart(item.m_itemData.m_shared);
                if (apart == null)
                {
                    Plugin.Log.LogWarning($"{name} shares its data with {source.name} and a copy could not be made, so it is left out rather than renaming the game's own.");
                    return null;
                }
                item.m_itemData.m_shared = apart;
            }

            item.m_itemData.m_shared.m_name = Loc.Token(nameToken);
            item.m_itemData.m_shared.m_description = Loc.Token(descToken);
            // The clone drops as itself rather than as the source item.
            item.m_itemData.m_dropPrefab = clone;
            // fixReference is false, so Jotunn does not resolve mock references in the clone,
            // which comes from a real prefab.
            if (!ItemManager.Instance.AddItem(new CustomItem(clone, fixReference: false)))
                Plugin.Log.LogWarning($"{name} could not be added to the game's item list, so it will not survive being dropped. Auðúlfr still falls the same way.");

            return clone;
        }

        // The kills already rolled for on this client, by the body's id, so a repeated message rolls nothing.
        private static readonly System.Collections.Generic.HashSet<ZDOID> Heard = new System.Collections.Generic.HashSet<ZDOID>();

        // The kills already paid out, by the body's id, so a fall is only paid once.
        private static readonly System.Collections.Generic.HashSet<ZDOID> Paid = new System.Collections.Generic.HashSet<ZDOID>();
        private static readonly System.Collections.Generic.List<Player> Near = new System.Collections.Generic.List<Player>();

        // How the roll for each of his two drops went the last time he fell, so the testing tool can show it: "off", "heard", "kept", "missing" or the
        // prefab that dropped.
        internal static string LastRoll = "";
        internal static string LastSword = "";

        // His two weapons, each rolled for with its own dry run and its own record of having been had.
        private static readonly AudulfrPrize.Prize Sceptre = new AudulfrPrize.Prize
        {
            Prefab = "MP_Legend_Gullsproti",
            Name = "Gullsproti",
            Dry = DryKey,
            Got = GotKey,
            Won = "audulfr_sceptre_won",
            Kept = "audulfr_sceptre_kept",
            KeptNext = "audulfr_sceptre_kept_next",
            KeptOwned = "audulfr_sceptre_kept_owned",
            Chance = () => Audulfr.GullsprotiChance,
        };

        private static readonly AudulfrPrize.Prize Sword = new AudulfrPrize.Prize
        {
            Prefab = "MP_Legend_Ulfbrandr",
            Name = "Úlfbrandr",
            Dry = SwordDryKey,
            Got = SwordGotKey,
            Won = "audulfr_ulfbrandr_won",
            Kept = "audulfr_ulfbrandr_kept",
            KeptNext = "audulfr_ulfbrandr_kept_next",
            KeptOwned = "audulfr_ulfbrandr_kept_owned",
            Chance = () => Audulfr.UlfbrandrChance,
        };

        private sealed class Prize
        {
            public string Prefab;
            public string Name;
            public string Dry;
            public string Got;
            public string Won;
            public string Kept;
            public string KeptNext;
            public string KeptOwned;
            public System.Func<float> Chance;
        }

        // Sets up the call his fall is passed on with, and forgets the kills of an earlier session.
        internal static void Listen()
        {
            // Both sets are cleared first, even when there is no routed RPC instance to register
            // with.
            Heard.Clear();
            Paid.Clear();

            var routed = ZRoutedRpc.instance;
            if (routed == null)
                return;

            try
            {
                // A registration failure is logged and swallowed, so the rest of setup goes on.
                routed.Register<ZPackage>(FellCall, Fell);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("Auðúlfr: the fall message could not be set up, so nobody rolls for Gullsproti or Úlfbrandr this session. The rest of CysaRa is set up. " + e.Message);
            }
        }

        // Pays his toll back where he fell, then has the players close to the body roll for his weapons. Only the owner of the body does this, once per kill.
        internal static void Fallen(Character boss)
        {
            if (boss == null || !Audulfr.Is(boss))
                return;

            var net = boss.GetComponent<ZNetView>();
            // Only the owner of the body pays and shares, so a kill seen by several clients is
            // handled on one.
            if (net == null || !net.IsValid() || !net.IsOwner())
                return;

            // A body with no ZDO has no id to remember, so each call for it pays again.
            var kill = net.GetZDO() != null ? net.GetZDO().m_uid : ZDOID.None;
            if (!kill.IsNone())
            {
                // Once 128 kills are remembered the whole set is cleared rather than trimmed, so a
                // very old kill could be paid again.
                if (Paid.Count >= MostHeard)
                    Paid.Clear();
                // Add returns false for a kill already paid, which ends this call before any coins
                // drop.
                if (!Paid.Add(kill))
                    return;
            }
            var at = boss.transform.position;
            var zdo = net.GetZDO();
            var toll = zdo != null ? zdo.GetInt("MP_AudulfrToll", 0) : 0;
            LastPaid = Pay(at, AudulfrMath.Payout(toll, Audulfr.InterestPercent));
            LastTold = Share(kill, at);
            Plugin.Log.LogInfo($"Auðúlfr fell at {at:F0}: a toll of {toll} comes back as {LastPaid} coins, and {LastTold} player(s) within 60 m roll for Gullsproti and Úlfbrandr.");
        }

        // Drops the coins where he fell, in stacks of at most 999. Returns how many coins were actually dropped.
        internal static int Pay(Vector3 at, int coins)
        {
            if (coins <= 0)
                return 0;

            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
            if (prefab == null)
            {
                Plugin.Log.LogWarning($"Auðúlfr was to pay back {coins} coins and the game has no coins, so the toll stays with him.");
                return 0;
            }

            var left = coins;
            var stacks = AudulfrMath.Stacks(coins);
            // The loop also stops once everything is dropped; a stack that fails to spawn keeps
            // its coins in left, so the return can be below the amount asked for.
            for (var stack = 0; stack < stacks && left > 0; stack++)
            {
                // With 2500 coins the stacks are 999, 999 and 502, assuming Stacks gives 3.
                var amount = Mathf.Min(left, 999);
                var drift = Random.insideUnitCircle * 0.8f;
                var dropped = Object.Instantiate(prefab, at + new Vector3(drift.x, 1f, drift.y), Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
                var piled = dropped != null ? dropped.GetComponent<ItemDrop>() : null;
                if (piled == null)
                    continue;
                // OnCreateNew is called on the spawned drop before its stack size is set.
                ItemDrop.OnCreateNew(piled);
                piled.SetStack(amount);
                left -= amount;
            }
            return coins - left;
        }

        // The message his fall is passed on with, read back in Fell.
        private static ZPackage Pack(ZDOID kill, Vector3 at)
        {
            var package = new ZPackage();
            package.Write(Version);
            package.Write(kill);
            package.Write(at);
            return package;
        }

        // Rolls on his loot for the local player, then asks the other players near the body to. Returns how many were told.
        private static int Share(ZDOID kill, Vector3 at)
        {
            Near.Clear();
            Player.GetPlayersInRange(at, 60f, Near);

            // Copied out so the shared list is free again before the rolls.
            var rollers = new System.Collections.Generic.List<Player>(Near);
            Near.Clear();

            var told = 0;
            foreach (var player in rollers)
            {
                if (player == null || player.IsDead())
                    continue;
                // The local player rolls directly, without sending a message to itself.
                if (player == Player.m_localPlayer)
                {
                    Roll(kill, at);
                    told++;
                    continue;
                }

                var net = player.GetComponent<ZNetView>();
                var zdo = net != null && net.IsValid() ? net.GetZDO() : null;
                if (zdo == null || ZRoutedRpc.instance == null)
                    continue;
                // The message goes to whichever peer owns the player's ZDO, which is the client
                // that player plays on.
                ZRoutedRpc.instance.InvokeRoutedRPC(zdo.GetOwner(), FellCall, Pack(kill, at));
                told++;
            }

            return told;
        }

        // One client receiving the call his fall went out on.
        private static void Fell(long sender, ZPackage package)
        {
            if (package == null)
                return;
            try
            {
                // A message of another version is dropped before anything else is read from it.
                if (package.ReadInt() != Version)
                    return;
                var kill = package.ReadZDOID();
                var at = package.ReadVector3();
                Roll(kill, at);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"Auðúlfr's fall message could not be read, so nothing rolled: {e.Message}");
            }
        }

        // Rolls for the sceptre and the sword for the local player. Nothing rolls when there is no local player, the switch is off, or the kill was already
        // heard. Each drop is its own roll, with its own dry run.
        internal static string Roll(ZDOID kill, Vector3 at)
        {
            var me = Player.m_localPlayer;
            if (me == null || !Audulfr.On)
            {
                LastRoll = "off";
                LastSword = "off";
                return LastRoll;
            }

            if (!kill.IsNone())
            {
                // Cleared whole at 128 entries, like Paid, so memory of kills stays bounded.
                if (Heard.Count >= MostHeard)
                    Heard.Clear();
                // The owner's own Roll and a later routed message with the same kill id roll only
                // once on this client.
                if (!Heard.Add(kill))
                {
                    LastRoll = "heard";
                    LastSword = "heard";
                    return LastRoll;
                }
            }

            var said = new System.Collections.Generic.List<string>();
            // Both prizes add to one list, so one centre message shows both results.
            LastRoll = Draw(me, at, Sceptre, said);
            LastSword = Draw(me, at, Sword, said);
            Tell(me, string.Join("\n", said.ToArray()));

            return LastRoll;
        }

        // One drop's roll, and the notice for whichever way it went. Returns how the roll went.
        private static string Draw(Player me, Vector3 at, AudulfrPrize.Prize prize, System.Collections.Generic.List<string> said)
        {
            var carried = Got(me, prize);
            var dry = DryOf(me, prize.Dry);
            // Random.value is drawn before AudulfrMath.Won decides, and the log shows it against
            // the chance; a player who carries one is shown a quarter of the chance.
            var roll = Random.value;
            var chance = prize.Chance.Invoke();

            if (!AudulfrMath.Won(roll, chance, dry, carried))
            {
                // A player who already had one does not count toward a sure drop.
                var missed = carried ? dry : dry + 1;
                SetDry(me, prize.Dry, missed);
                var left = AudulfrMath.Left(missed);
                Plugin.Log.LogInfo($"Auðúlfr fell near you and kept {prize.Name} this time. Rolled {roll:0.00}, needed below {(carried ? chance * 0.25f : chance):0.00}"
                    + (carried ? ", and you carry one already." : $". Empty falls in a row: {missed}, it is sure within {left} more."));

                said.Add(carried
                    ? Loc.T(prize.KeptOwned)
                    : left <= 1 ? Loc.T(prize.KeptNext) : Loc.T(prize.Kept, left));
                return "kept";
            }

            var item = Item(prize.Prefab);
            if (item == null)
            {
                Plugin.Log.LogWarning($"Auðúlfr would drop {prize.Name}, but the game has no such item this session, so your next fall still counts toward a sure drop.");
                // A win that cannot drop still counts as an empty fall, so the player keeps moving
                // toward a sure drop.
                SetDry(me, prize.Dry, dry + 1);
                return "missing";
            }

            var drift = Random.insideUnitCircle * 0.8f;
            var dropped = Object.Instantiate(item, at + new Vector3(drift.x, 1f, drift.y), Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            var piled = dropped != null ? dropped.GetComponent<ItemDrop>() : null;
            if (piled != null)
                ItemDrop.OnCreateNew(piled);

            // A drop resets the dry run to zero and records the prize on the player, so later
            // rolls count as already carried.
            SetDry(me, prize.Dry, 0);
            // Stored in the player's custom data, so it persists with the character rather than
            // with this session.
            me.m_customData[prize.Got] = "1";

            Plugin.Log.LogInfo($"Auðúlfr dropped {prize.Name} for you at {at:F0}. Rolled {roll:0.00}, empty falls before it: {dry}.");
            said.Add(Loc.T(prize.Won));
            return prize.Prefab;
        }

        // The prize by its name, from ObjectDB first and then from the scene's prefabs, or null when this session has no such item.
        private static GameObject Item(string name)
        {
            var fromDB = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            if (fromDB == null && ZNetScene.instance != null)
                fromDB = ZNetScene.instance.GetPrefab(name);
            return fromDB;
        }

        private static void Tell(Player me, string text)
        {
            if (me != null && !string.IsNullOrEmpty(text))
                me.Message(MessageHud.MessageType.Center, text);
        }

        // The pity counter, kept on the player as decimal text in his own custom data.
        internal static int DryOf(Player me)
        {
            return DryOf(me, DryKey);
        }

        internal static int DryOf(Player me, string key)
        {
            if (me == null || !me.m_customData.TryGetValue(key, out var text))
                return 0;
            // Text that does not parse, or is negative, is read as zero.
            return int.TryParse(text, out var value) ? Mathf.Max(0, value) : 0;
        }

        internal static void SetDry(Player me, int value)
        {
            SetDry(me, DryKey, value);
        }

        internal static void SetDry(Player me, string key, int value)
        {
            if (me != null)
                me.m_customData[key] = Mathf.Max(0, value).ToString();
        }

        // Whether the player has already had the prize: recorded on the player once won, or found in his inventory.
        internal static bool Got(Player me)
        {
            return Got(me, Sceptre);
        }

        internal static bool GotSword(Player me)
        {
            return Got(me, Sword);
        }

        private static bool Got(Player me, AudulfrPrize.Prize prize)
        {
            if (me == null)
                return false;
            // The record alone counts, even after the item has left the inventory.
            if (me.m_customData.ContainsKey(prize.Got))
                return true;

            var inventory = me.GetInventory();
            if (inventory == null)
                return false;

            foreach (var item in inventory.GetAllItems())
            {
                // Matched by drop prefab name, so an item only counts when its drop prefab is the
                // prize.
                if (item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == prize.Prefab)
                    return true;
            }
            return false;
        }

        // Takes the dry runs and the records of having had either prize off the player.
        internal static void Forget(Player me)
        {
            if (me == null)
                return;
            // Removing keys that are not present does nothing, so this can run on any player.
            me.m_customData.Remove(DryKey);
            me.m_customData.Remove(GotKey);
            me.m_customData.Remove(SwordDryKey);
            me.m_customData.Remove(SwordGotKey);
        }
    }
}
