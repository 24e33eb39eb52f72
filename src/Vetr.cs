/*
 * Runs a seasonal event. The server sets or removes a world key based on the calendar, a synced
 * setting and an admin override, and most other parts here check that key before they act. While
 * the key is set, death hooks drop soul candles, and a boss leaves a keepsake the nearest or
 * killing player lacks. Two traders list the keepsakes priced in soul candles, and the store's
 * afford, buy and row-drawing hooks use candles instead of coins. Each keepsake item stores the
 * year it was made, and a placed keepsake keeps that year, so taking it down hands the same year
 * back. Register must run first: it clones the game prefabs that become the candle, trophy, kits,
 * hammer pieces, mask and wisp jar.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Object = UnityEngine.Object;

namespace CysaRa.Content
{
    /// <summary>
    ///     Vetrnaetr, the October season. The server sets a world key ("mpvetr &lt;year&gt;") while the
    ///     season holds and removes it afterwards. An admin can force it on or off, or hand it back to
    ///     the calendar: <term>mpvetr force on</term>, <term>mpvetr force off</term>,
    ///     <term>mpvetr force auto</term>.
    ///     While it holds, kills drop soul candles, bosses leave keepsakes, and the traders sell the
    ///     keepsakes for soul candles. A player who has found every keepsake is given the trophy.
    /// </summary>
    [HarmonyPatch]
    internal static class Vetr
    {
        /// <summary>
        /// Every prefab made here is named with this prefix, so item names, piece names and the
        /// lookup tables below all share it.
        /// </summary>
        internal const string Prefix = "MP_Vetr_";
        /// <summary>
        /// Bundles.Present, Prefab and Sprite are asked about this bundle by this name; when it is
        /// missing, the clones keep the looks of their game bases.
        /// </summary>
        internal const string BundleName = "cysara_vetr.bundle";

        /// <summary>"mpvetr &lt;year&gt;" marks the season; "mpvetrforce {on|off}" overrides it.</summary>
        internal const string SeasonKey     = "mpvetr";
        /// <summary>
        /// Value stored under this key is "on" or "off"; ForceMode reads it and ApplyForce writes
        /// or removes it.
        /// </summary>
        internal const string ForceKey      = "mpvetrforce";

        /// <summary>
        /// Stored in the item's custom data as an invariant-culture integer string; YearOf gives 0
        /// when it is missing or not a number.
        /// </summary>
        internal const string YearData      = "MP_VetrYear";    // on a keepsake: the Vetrnaetr it came from
        /// <summary>
        /// A comma-separated list of keepsake Short names, written in the order of All by ScanNow.
        /// </summary>
        internal const string SeenData      = "MP_VetrSeen";    // on a player: the keepsakes they have found
        /// <summary>
        /// Only the presence of this key is checked before giving the trophy, so the trophy is
        /// given at most once per character whatever year it holds.
        /// </summary>
        internal const string TrophyData    = "MP_VetrTrophy";  // on a player: the year they were given the trophy
        /// <summary>
        /// Compared as a string with the current season year, so the greeting repeats once in each
        /// new season's year.
        /// </summary>
        internal const string HelloData     = "MP_VetrHello";   // on a player: the year they were last greeted

        /// <summary>The season's currency.</summary>
        internal const string SoulCandle    = Prefix + "SoulCandle";
        /// <summary>
        /// Given by ScanNow when every keepsake has been found, and allowed onto item stands by
        /// TrophyHangs.
        /// </summary>
        internal const string Trophy        = Prefix + "Trophy";
        /// <summary>
        /// Routed RPC name that clients invoke on the server and the server registers in AddRpc;
        /// both sides must use the same string.
        /// </summary>
        internal const string ForceCall     = "MP_VetrForce";

        /// <summary>The Vetrnaetr setting, synced from the server.</summary>
        internal static Synced<bool> Enabled;

        /// <summary>
        /// False until Enabled has been assigned, so hooks that run before the setting exists do
        /// nothing.
        /// </summary>
        internal static bool On        => Enabled != null && Enabled.Value;
        /// <summary>
        /// The setting must also be on, so turning the setting off stops the season's effects
        /// locally even before the server removes the key.
        /// </summary>
        internal static bool SeasonOn  => On && ZoneSystem.instance != null &&
                                          ZoneSystem.instance.GetGlobalKey(SeasonKey);

        /// <summary>
        /// One entry per keepsake; its Item and PieceName strings are the keys of ByItem and
        /// ByPiece and must match the prefab names Register creates.
        /// </summary>
        internal sealed class Keepsake
        {
            /// <summary>
            /// Also the name stored in a player's found list, and the suffix of the bundle's model
            /// and icon names.
            /// </summary>
            public string Short;       // "WispJar" — the bundle's own name for it
            /// <summary>
            /// Used to build the localisation keys for the piece name, piece description and kit
            /// name, and given to VetrSpirit.
            /// </summary>
            public string Token;       // "wispjar" — the localisation key for its name
            /// <summary>
            /// Placed keepsakes are sold and carried as a separate kit item and become a hammer
            /// piece whose build cost is that kit.
            /// </summary>
            public bool   Placed;      // builds at the hammer (Player piece) rather than being carried
            /// <summary>
            /// Clone tries these prefab names in order and uses the first one the prefab manager
            /// has.
            /// </summary>
            public string[] Bases;     // vanilla look to shape from, first that resolves wins
            /// <summary>
            /// A price of 0 keeps the keepsake off the traders' stalls, so it can only come from a
            /// boss or the give-all command.
            /// </summary>
            public int    Price;       // soul candles, what the stall takes

            /// <summary>
            /// Example: SkullLantern gives the item MP_Vetr_SkullLantern_Kit, while WispJar, which
            /// is not placed, gives MP_Vetr_WispJar.
            /// </summary>
            public string Item      => Placed ? Prefix + Short + "_Kit" : Prefix + Short;
            /// <summary>
            /// For a placed keepsake, the piece takes the plain name and the kit takes the _Kit
            /// suffix, so the two prefab names never collide.
            /// </summary>
            public string PieceName => Prefix + Short;
        }

        /// <summary>What Vetrnaetr has to offer.</summary>
        internal static readonly Keepsake[] All =
        {
            new Keepsake { Short = "SkullLantern",    Token = "skulllantern", Placed = true,
                           Bases = new[] { "piece_jackoturnip", "piece_groundtorch_green", "piece_groundtorch_wood" },
                           Price = 15 },
            new Keepsake { Short = "DisirShrine",     Token = "disirshrine",  Placed = true,
                           Bases = new[] { "piece_table_runed_small", "piece_table" },
                           Price = 25 },
            new Keepsake { Short = "RavenCandelabra", Token = "ravencandelabra", Placed = true,
                           Bases = new[] { "Candle_resin", "piece_groundtorch_wood" },
                           Price = 15 },
            new Keepsake { Short = "WitchCauldron",   Token = "witchcauldron", Placed = true,
                           Bases = new[] { "piece_cauldron" },
                           Price = 30 },
            new Keepsake { Short = "HelStone",        Token = "helstone",     Placed = true,
                           Bases = new[] { "stone_wall_1x1", "stone_pillar" },
                           Price = 30 },
            new Keepsake { Short = "Watcher",         Token = "watcher",      Placed = true,
                           Bases = new[] { "wood_pole2", "wood_pole" },
                           Price = 0 },
            new Keepsake { Short = "BoneThrone",      Token = "bonethrone",   Placed = true,
                           Bases = new[] { "piece_bone_throne", "piece_throne01", "piece_chair" },
                           Price = 0 },
            new Keepsake { Short = "Hangings",        Token = "hangings",     Placed = true,
                           Bases = new[] { "piece_banner03", "piece_banner01" },
                           Price = 10 },
            new Keepsake { Short = "Mask",            Token = "mask",         Placed = false,
                           Bases = new[] { "HelmetRoot", "HelmetBronze", "HelmetLeather" },
                           Price = 40 },
            new Keepsake { Short = "WispJar",         Token = "wispjar",      Placed = false,
                           Bases = new[] { "Demister" },
                           Price = 35 },
        };

        /// <summary>
        /// Maps an item prefab name to its keepsake. Kits map to their placed keepsake, and the
        /// carried keepsakes map directly.
        /// </summary>
        private static readonly Dictionary<string, Keepsake> ByItem  = new Dictionary<string, Keepsake>(StringComparer.Ordinal);
        /// <summary>
        /// Holds placed keepsakes only, keyed by the piece prefab name, so ForPiece returns null
        /// for the mask and the wisp jar.
        /// </summary>
        private static readonly Dictionary<string, Keepsake> ByPiece = new Dictionary<string, Keepsake>(StringComparer.Ordinal);
        /// <summary>
        /// Every item prefab name this class makes: each keepsake item plus the candle and the
        /// trophy. IsOurs tests against it.
        /// </summary>
        private static readonly HashSet<string> OurItems = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Builds the lookup tables once from All. Adding a keepsake to All is enough to make
        /// ForItem, ForPiece and IsOurs know it.
        /// </summary>
        static Vetr()
        {
            foreach (Keepsake k in All)
            {
                ByItem[k.Item] = k;
                OurItems.Add(k.Item);
                // Carried keepsakes have no piece, so only placed ones are indexed here.
                if (k.Placed) ByPiece[k.PieceName] = k;
            }
            // The candle and trophy are not keepsakes, so they are added here for the tooltip hook
            // but stay out of ByItem and never count toward the found set.
            OurItems.Add(SoulCandle);
            OurItems.Add(Trophy);
        }

        /// <summary>
        /// A null name returns null without touching the dictionary, which would throw on a null
        /// key.
        /// </summary>
        internal static Keepsake ForItem(string prefab)  => prefab != null && ByItem.TryGetValue(prefab, out Keepsake k)  ? k : null;
        internal static Keepsake ForPiece(string prefab) => prefab != null && ByPiece.TryGetValue(prefab, out Keepsake k) ? k : null;
        /// <summary>
        /// Matches on the drop prefab's name, so an item whose drop prefab is unset is not treated
        /// as one of ours.
        /// </summary>
        internal static bool IsOurs(ItemDrop.ItemData item) =>
            item?.m_dropPrefab is GameObject g && OurItems.Contains(g.name);

        // ----- the season ------------------------------------------------------

        /// <summary>The year the season key carries, else the calendar's.</summary>
        internal static int SeasonYear()
        {
            // Uses the year stored in the key only when it parses and is greater than 2000;
            // otherwise the local clock's year is used.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(SeasonKey, out string v) &&
                int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int y) && y > 2000)
                return y;
            // Reached when the key is absent or holds no usable year, for example when a client
            // asks outside the season.
            return DateTime.Now.Year;
        }

        /// <summary>auto | on | off, as an admin left it; an unset or garbled key means "auto".</summary>
        internal static string ForceMode()
        {
            // An absent key, and any value other than on or off after trimming and lowering, falls
            // through to auto.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(ForceKey, out string v))
            {
                // Normalising here means "ON " and "on" are treated the same.
                string m = (v ?? "").Trim().ToLowerInvariant();
                if (m == "on" || m == "off") return m;
            }
            return "auto";
        }

        /// <summary>
        ///     The one calendar rule, kept where a test can reach it without a world to hand it.
        /// </summary>
        internal static bool WantSeason(bool settingOn, string force, DateTime now)
        {
            // The setting outranks the admin override: with the setting off, even a forced "on"
            // gives false.
            if (!settingOn) return false;
            // Any force value that is neither on nor off counts as auto and falls to the month
            // test.
            if (force == "on") return true;
            if (force == "off") return false;
            // Month 10 only; days are not checked, so the season covers the whole month in local
            // server time.
            return now.Month == 10;
        }

        // ----- the server owns the calendar -----------------------------------

        private static float _nextCheck;
        /// <summary>
        /// Set only when the force RPC registered this session; AskForce will not send a request
        /// while it is false.
        /// </summary>
        private static bool  _rpcAdded;

        /// <summary>
        ///     Lets an item stand take the Vetrnaetr trophy when the game turned it away, as long as the
        ///     stand takes trophies at all.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemStand), nameof(ItemStand.CanAttach))]
        private static void TrophyHangs(ItemStand __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // A postfix: the game's verdict stands unless it said no. Items without shared data
            // are left alone.
            if (__result || __instance == null || item?.m_shared == null) return;
            // The registered trophy prefab is looked up each call, so if the trophy was never made
            // this does nothing.
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Trophy) : null;
            ItemDrop trophy = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            // Identity is by shared display name, which also catches a trophy whose drop prefab
            // reference has gone missing.
            if (trophy == null || item.m_shared.m_name != trophy.m_itemData.m_shared.m_name) return;
            // A trophy whose drop prefab is missing or has no attach part is pointed at the
            // registered prefab, so the stand can find the model to hang.
            if (item.m_dropPrefab == null || ItemStand.GetAttachPrefab(item.m_dropPrefab) == null)
                item.m_dropPrefab = prefab;
            // The registered prefab must itself have an attach part, and the stand's own
            // unsupported-item check still applies.
            if (ItemStand.GetAttachPrefab(prefab) == null || __instance.IsUnsupported(item)) return;
            // An empty list takes any type; a set list must name trophies.
            if (__instance.m_supportedTypes.Count > 0 && !__instance.m_supportedTypes.Contains(ItemDrop.ItemData.ItemType.Trophy)) return;
            // Reached only for the trophy on a stand that accepts trophies, so other items keep
            // the game's verdict.
            __result = true;
            Plugin.Detail($"Vetrnaetr let {__instance.name} take the Vetrnaetr trophy that the game turned away.");
        }

        /// <summary>The server looks at the calendar every twenty seconds.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Update))]
        private static void ServerTick(ZNet __instance)
        {
            // The clock advances before the server checks below, so clients and idle frames also
            // wait twenty seconds between tries.
            if (Time.unscaledTime < _nextCheck) return;
            // unscaledTime is used so pausing or slowing game time does not delay the calendar
            // check.
            _nextCheck = Time.unscaledTime + 20f;
            // Only the server decides. Clients just read the key it sets.
            if (__instance == null || !__instance.IsServer() || ZoneSystem.instance == null || ZRoutedRpc.instance == null) return;
            // Runs about every twenty seconds, or sooner after Recheck or ForceSoon resets the
            // timer.
            Decide();
        }

        /// <summary>Called when the settings change, so the season can turn at once.</summary>
        internal static void Recheck() => _nextCheck = 0f;

        /// <summary>
        /// Makes the season key match WantSeason. It writes only on a change, so repeated checks in
        /// the same state do not reset the key.
        /// </summary>
        private static void Decide()
        {
            DateTime now = DateTime.Now;
            // Reads the setting, the force key and the calendar in one place, so Decide and
            // ForceSoon apply the same rule.
            bool want = WantSeason(On, ForceMode(), now);
            // v receives the year part of the key, if the key has one.
            bool have = ZoneSystem.instance.GetGlobalKey(SeasonKey, out string v);

            if (want)
            {
                // The key is compared with the current year as text, so a key left over from an
                // earlier year is rewritten.
                string y = now.Year.ToString(CultureInfo.InvariantCulture);
                if (!have || v != y)
                {
                    // The key is stored as "mpvetr <year>"; SeasonYear later reads the year back
                    // from it.
                    ZoneSystem.instance.SetGlobalKey(SeasonKey + " " + y);
                    Say($"Vetrnaetr is on for {y} ({Why(true)}).");
                }
            }
            else if (have)
            {
                ZoneSystem.instance.RemoveGlobalKey(SeasonKey);
                // Removing the key only ends the season; keepsakes already in inventories keep
                // their stamped years.
                Say($"Vetrnaetr is off ({Why(false)}). Keepsakes already found stay with their owners.");
            }
        }

        /// <summary>Log once per state, not once per twenty seconds.</summary>
        private static string _lastSaid;
        /// <summary>
        /// Compares with the last message, so "on for &lt;year&gt;" logs once per change of state
        /// rather than every twenty seconds.
        /// </summary>
        private static void Say(string text) { if (text != _lastSaid) { _lastSaid = text; Plugin.Log.LogInfo(text); } }

        /// <summary>
        /// Explains the current state in the same order WantSeason decides it: setting, then force,
        /// then calendar.
        /// </summary>
        private static string Why(bool on)
        {
            if (!On)                          return "the Vetrnaetr setting is off";
            string m = ForceMode();
            if (m == "on")                    return "an admin forced it on";
            if (m == "off")                   return "an admin forced it off";
            // The on flag only picks the calendar wording, because setting and force have already
            // been ruled out.
            return on ? "the server's calendar says October" : "the server's calendar is not in October";
        }

        /// <summary>Listen for admins asking the server to force the season.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Game), nameof(Game.Start))]
        private static void AddRpc()
        {
            // A new world session resets the timer, so the first server tick decides right away.
            _nextCheck = 0f;
            // Cleared so the first state of a new session is always logged, even if it matches the
            // last session's message.
            _lastSaid = null;
            // Without a routed RPC instance the force call cannot be heard; _rpcAdded keeps its
            // previous value in that case.
            if (ZRoutedRpc.instance == null) return;
            try
            {
                // Registering can throw, for example if the name is already registered. The catch
                // turns that into a warning instead of breaking game start.
                ZRoutedRpc.instance.Register<string>(ForceCall, HeardForce);
                _rpcAdded = true;
            }
            catch (Exception e)
            {
                // With this false, AskForce on a client returns without sending anything.
                _rpcAdded = false;
                Plugin.Log.LogWarning($"Vetrnaetr could not listen for the force command this session: {e.Message}");
            }
        }

        /// <summary>
        /// RPC handler. Clients ignore it; the server acts only for senders that AdminPanel.IsAdmin
        /// accepts.
        /// </summary>
        private static void HeardForce(long sender, string mode)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (!AdminPanel.IsAdmin(sender)) { Plugin.Log.LogWarning($"Someone who is not an admin asked to force Vetrnaetr {mode}; refused."); return; }
            // The mode is passed on unchecked; ApplyForce treats anything other than on or off as
            // auto.
            ApplyForce(mode);
        }

        /// <summary>Server side: whichever admin asked, this runs here, once.</summary>
        internal static void ApplyForce(string mode)
        {
            // ApplyForce runs on the server, and also in single player when AskForce runs it
            // locally.
            if (ZoneSystem.instance == null) return;
            // A null mode becomes empty and so clears the override, which means auto.
            string m = (mode ?? "").Trim().ToLowerInvariant();
            // The force key stores the mode as its value, for example "mpvetrforce on", and is
            // removed for auto.
            if (m == "on" || m == "off") ZoneSystem.instance.SetGlobalKey(ForceKey + " " + m);
            else                         ZoneSystem.instance.RemoveGlobalKey(ForceKey);
            Plugin.Log.LogInfo($"Vetrnaetr force set to {(m == "on" || m == "off" ? m : "auto")}.");
            // ForceSoon gets the normalised mode, so its auto test matches the one above.
            ForceSoon(m);
        }

        /// <summary>
        ///     Turns the season key at once when an admin forces it, rather than waiting for the next check.
        /// </summary>
        private static void ForceSoon(string wanted)
        {
            // Decides from the mode just requested rather than reading the force key back, then
            // leaves the exact year check to Decide.
            if (ZoneSystem.instance == null) return;
            DateTime now = DateTime.Now;
            // Any mode other than on or off is treated as auto, the same rule ApplyForce used to
            // write the key.
            bool want = WantSeason(On, wanted == "on" || wanted == "off" ? wanted : "auto", now);
            bool have = ZoneSystem.instance.GetGlobalKey(SeasonKey);
            // The key is set whenever the season is wanted, even if it already holds this year.
            if (want) ZoneSystem.instance.SetGlobalKey(SeasonKey + " " + now.Year.ToString(CultureInfo.InvariantCulture));
            else if (have) ZoneSystem.instance.RemoveGlobalKey(SeasonKey);
            // The next full Decide runs about five seconds later; it confirms the key and logs the
            // new state through Say.
            _nextCheck = Time.unscaledTime + 5f;
        }

        /// <summary>Server or single player: change the key now and report true. Client: ask the server.</summary>
        internal static bool AskForce(string mode)
        {
            // With no network, or on the server, the change is made directly and true tells the
            // caller it is already done.
            if (ZNet.instance == null || ZNet.instance.IsServer()) { ApplyForce(mode); return true; }
            ZNetPeer server = ZNet.instance.GetServerPeer();
            // Returns false with nothing sent when the RPC is not registered or there is no server
            // peer.
            if (!_rpcAdded || ZRoutedRpc.instance == null || server == null) return false;
            // The mode is not checked on the client; the server normalises it in ApplyForce.
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, ForceCall, mode ?? "auto");
            // False here means the request was handed to the server. Force turns this into the
            // "asked" message, not "forced".
            return false;
        }

        // ----- remembering which Vetrnaetr a keepsake came from ---------------

        /// <summary>The year is part of the keepsake.</summary>
        internal static void Stamp(ItemDrop.ItemData item, int year)
        {
            // A year of 0 or less is never written, so items dropped with year 0 carry no year and
            // show no year line.
            if (item == null || year <= 0) return;
            // Items cloned from a prefab may have no custom data dictionary yet.
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            // Overwrites any earlier year, so restamping an item replaces its year.
            item.m_customData[YearData] = year.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns 0 for no item, no custom data, a missing key or text that is not an integer.
        /// Callers treat 0 as "no year".
        /// </summary>
        internal static int YearOf(ItemDrop.ItemData item) =>
            item?.m_customData != null && item.m_customData.TryGetValue(YearData, out string v) &&
            int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int y) ? y : 0;

        /// <summary>A fresh item: clone the game's item, carry the year.</summary>
        internal static ItemDrop.ItemData Fresh(string prefabName, int amount, int year)
        {
            // Returns null when ObjectDB is not ready or the prefab is not registered, so DropAt
            // and Give stop without error.
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) return null;
            // Cloned so changing stack, world level and custom data does not alter the prefab's
            // own item data.
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            // Set to the prefab looked up here, so IsOurs and ForItem can later recognise the item
            // by name.
            item.m_dropPrefab = prefab;
            // Clamped to the range 1 to the item's maximum stack (at least 1). Example: asking for
            // 150 soul candles with a maximum stack of 100 gives a stack of 100.
            item.m_stack = Mathf.Clamp(amount, 1, Mathf.Max(1, item.m_shared.m_maxStackSize));
            // Stamped with the current world level; RememberYear only takes the year from kits
            // whose world level is at least this.
            item.m_worldLevel = (byte)Game.m_worldLevel;
            Stamp(item, year);
            return item;
        }

        /// <summary>Drop the items in the world, spread a little so they do not stack.</summary>
        internal static void DropAt(string prefabName, int amount, int year, Vector3 at)
        {
            // Splits the amount into full stacks, because Fresh caps each stack at the item's
            // maximum stack size.
            int left = amount;
            // The guard allows at most twenty stacks. An amount of 0 or less drops nothing.
            for (int guard = 0; left > 0 && guard++ < 20; )
            {
                ItemDrop.ItemData item = Fresh(prefabName, left, year);
                if (item == null) return;
                // Example: 150 candles with a maximum stack of 100 drops 100, then 50, then stops.
                left -= item.m_stack;
                // Random offset within half a metre, so several stacks spawn apart instead of
                // inside each other.
                Vector3 spot = at + UnityEngine.Random.insideUnitSphere * 0.5f;
                // Height is fixed just above the source point, so the random sphere offset only
                // spreads the drops sideways.
                spot.y = at.y + 0.3f;
                ItemDrop dropped = ItemDrop.DropItem(item, item.m_stack, spot, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                Rigidbody body = dropped != null ? dropped.GetComponent<Rigidbody>() : null;
                if (body != null)
                {
                    Vector3 push = UnityEngine.Random.insideUnitSphere;
                    // The vertical part is made positive, so the push never drives the item down
                    // into the ground.
                    push.y = Mathf.Abs(push.y);
                    // VelocityChange sets a speed change directly, so the push is the same
                    // whatever the item's mass.
                    body.AddForce(push * 4f, UnityEngine.ForceMode.VelocityChange);
                }
            }
        }

        /// <summary>Into the player's bag if there is room, else at their feet.</summary>
        internal static void Give(Player player, string prefabName, int amount, int year)
        {
            // Same stacking loop as DropAt, but each stack goes to the inventory first.
            if (player == null) return;
            int left = amount;
            for (int guard = 0; left > 0 && guard++ < 20; )
            {
                ItemDrop.ItemData item = Fresh(prefabName, left, year);
                if (item == null) return;
                // The stack size is kept before AddItem, so a stack that does not fit drops in the
                // same amount.
                int said = item.m_stack;
                left -= said;
                // When the inventory is full, that stack drops about a metre in front of and above
                // the player, with the same year.
                if (!player.GetInventory().AddItem(item))
                    DropAt(prefabName, said, year, player.transform.position + player.transform.forward + Vector3.up);
            }
        }

        // ----- the description tells the tale ---------------------------------

        /// <summary>
        ///     Two lines on anything ours: that a kit builds at the hammer, and which Vetrnaetr it came from.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
        private static void YearOnTooltip(ItemDrop.ItemData item, ref string __result)
        {
            // Only items this class makes get the extra lines; other items' tooltips are left
            // unchanged.
            if (__result == null || !IsOurs(item)) return;
            Keepsake k = ForItem(item.m_dropPrefab?.name);
            // Only kits, which map to placed keepsakes, get the hammer line. The mask, the wisp
            // jar, candles and the trophy do not.
            if (k is { Placed: true }) __result += "\n<color=#c8b27a>" + Loc.T("vetr_tip_kit") + "</color>";
            int year = YearOf(item);
            // No year line for items with year 0 or no year, such as keepsakes handed back from a
            // piece that had none stored.
            if (year > 0) __result += "\n<color=#9fd47a>" + Loc.T("vetr_tip_year", year) + "</color>";
        }

        // ----- the keepsakes found ----------------------------------------------

        /// <summary>
        ///     The keepsakes a player has found, from their own custom data.
        /// </summary>
        internal static HashSet<string> Seen(Player player)
        {
            // Always returns a new set, empty when the player or record is missing; callers may
            // change it freely.
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            if (player != null && player.m_customData != null &&
                player.m_customData.TryGetValue(SeenData, out string raw) && !string.IsNullOrEmpty(raw))
                foreach (string s in raw.Split(new[] { ',' }))
                {
                    string t = s.Trim();
                    if (t.Length > 0) seen.Add(t);
                }
            return seen;
        }

        /// <summary>The same for any player: the local one from custom data, the others from their ZDO.</summary>
        internal static HashSet<string> SeenOf(Player player)
        {
            // With no player, the empty set makes PickPrize choose from every keepsake.
            if (player == null) return new HashSet<string>(StringComparer.Ordinal);
            // The local player's custom data is the source, so they need not wait for the network
            // copy.
            if (player == Player.m_localPlayer) return Seen(player);
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            // Other players are read from their network object, where Mirror puts the same comma
            // list.
            ZNetView nview = player.GetComponent<ZNetView>();
            ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            // An empty default gives an empty set when the ZDO is missing or the field is unset.
            string raw = zdo != null ? zdo.GetString(SeenHash, "") : "";
            foreach (string s in raw.Split(new[] { ',' }))
            {
                string t = s.Trim();
                if (t.Length > 0) seen.Add(t);
            }
            return seen;
        }

        /// <summary>
        /// Counts only names still in All, so stale names in the record do not inflate the count.
        /// </summary>
        internal static int SeenCount(Player player)
        {
            HashSet<string> seen = Seen(player);
            int n = 0;
            foreach (Keepsake k in All) if (seen.Contains(k.Short)) n++;
            return n;
        }

        // ----- reading the inventory, kept at one call per change --------------

        internal static readonly int SeenHash = StringExtensionMethods.GetStableHashCode(SeenData);
        /// <summary>
        /// True while a scan runs. Giving the trophy changes the inventory, and this stops that
        /// change from starting a second scan.
        /// </summary>
        private static bool _scanning;

        /// <summary>
        /// Copies the found list to the player's ZDO so SeenOf on other clients can read it. Only
        /// the owner writes.
        /// </summary>
        private static void Mirror(Player player, string raw)
        {
            ZNetView nview = player != null ? player.GetComponent<ZNetView>() : null;
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            ZDO z = nview.GetZDO();
            // Written only when the value differs, so repeated scans send nothing new over the
            // network.
            if (z != null && z.GetString(SeenHash, "") != raw) z.Set(SeenHash, raw);
        }

        /// <summary>Read after a change, not each frame.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.Changed))]
        private static void InventoryChanged(Inventory __instance)
        {
            // Scanning stops entirely while the setting is off, though found lists and years stay
            // as they are.
            if (_scanning || !On) return;
            Player player = Player.m_localPlayer;
            // Only the local player's own inventory counts; chests, other containers and other
            // players' inventories are ignored.
            if (player == null || __instance == null || __instance != player.GetInventory()) return;
            Scan(player);
        }

        /// <summary>On arrival: the record is mirrored to the ZDO and the inventory read.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        private static void Spawned(Player __instance)
        {
            if (!On || __instance == null || __instance != Player.m_localPlayer) return;
            // Reads the saved record before scanning, so the ZDO copy exists even if nothing in
            // the inventory changes.
            string raw = __instance.m_customData != null && __instance.m_customData.TryGetValue(SeenData, out string v) ? v : "";
            // Mirror runs before Scan, so other clients can see the record even when this scan
            // finds nothing new.
            Mirror(__instance, raw ?? "");
            Scan(__instance);
        }

        /// <summary>Reads the inventory and records what was found in the custom data.</summary>
        internal static void Scan(Player player)
        {
            // Returns early while a scan is already running, so a scan started from inside ScanNow
            // stops here.
            if (player == null || _scanning) return;
            // Set before ScanNow and cleared in finally, so an exception cannot leave scanning
            // blocked.
            _scanning = true;
            try { ScanNow(player); }
            catch (Exception e) { Plugin.Log.LogDebug($"Vetrnaetr could not read the inventory this time: {e.Message}"); }
            finally { _scanning = false; }
        }

        /// <summary>
        /// Reads the whole inventory once, adds newly found keepsakes, then greets and gives the
        /// trophy as needed, in that order.
        /// </summary>
        private static void ScanNow(Player player)
        {
            HashSet<string> seen = Seen(player);
            bool changed = false, mine = false;
            // The current season's year, or 0 outside the season; with 0 the greeting below cannot
            // fire.
            int own = SeasonOn ? SeasonYear() : 0;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                if (IsOurs(item))
                {
                    Keepsake k = ForItem(item.m_dropPrefab?.name);
                    // Candles and the trophy have no keepsake entry, so they never count as found.
                    if (k != null && seen.Add(k.Short)) changed = true;
                    // Only items stamped with the current season's year count as "mine" for the
                    // greeting; older keepsakes do not.
                    if (own > 0 && YearOf(item) == own) mine = true;
                }

            if (changed)
            {
                List<string> shorts = new List<string>();
                // Rebuilt in the order of All, so the stored list is stable and names no longer in
                // All are dropped.
                foreach (Keepsake k in All) if (seen.Contains(k.Short)) shorts.Add(k.Short);
                // m_customData is written without a null check; Seen treats a null dictionary as
                // empty, but this line needs one to exist.
                player.m_customData[SeenData] = string.Join(",", shorts.ToArray());
                // The ZDO copy is refreshed only when the list changed, which keeps network writes
                // to real changes.
                Mirror(player, player.m_customData[SeenData]);
            }

            // Greet once per season, when the player holds something from it.
            if (mine && (!player.m_customData.TryGetValue(HelloData, out string said) || said != own.ToString(CultureInfo.InvariantCulture)))
            {
                // Stored before the message, so a second scan in the same season finds the year
                // and stays quiet.
                player.m_customData[HelloData] = own.ToString(CultureInfo.InvariantCulture);
                player.Message(MessageHud.MessageType.Center, Loc.T("vetr_hello"));
            }

            // Every keepsake found: the trophy, once.
            if (changed && !player.m_customData.ContainsKey(TrophyData) && Complete(seen))
            {
                // Outside the season the calendar year is stored; only the key's presence matters
                // for giving the trophy once.
                player.m_customData[TrophyData] = own == 0 ? DateTime.Now.Year.ToString(CultureInfo.InvariantCulture)
                                                           : own.ToString(CultureInfo.InvariantCulture);
                // Give can add to the inventory and trigger Inventory.Changed; _scanning stops
                // that from starting another scan.
                Give(player, Trophy, 1, own > 0 ? own : DateTime.Now.Year);
                player.Message(MessageHud.MessageType.Center, Loc.T("vetr_trophy_given"));
            }
        }

        /// <summary>
        /// True only when every keepsake in All is in the set, including the ones with price 0 that
        /// only bosses drop.
        /// </summary>
        internal static bool Complete(HashSet<string> seen)
        {
            foreach (Keepsake k in All) if (!seen.Contains(k.Short)) return false;
            return true;
        }

        // ----- the admin command -----------------------------------------------

        internal static List<string> Command(string[] args)
        {
            // Always returns at least one line, so the caller always has something to print.
            List<string> said = new List<string>();
            // args[0] is not read. The verb comes from the second argument and defaults to status.
            string verb = args != null && args.Length > 1 ? args[1].ToLowerInvariant() : "status";
            // The verb and argument are lowercased, so "Give ALL" and "force ON" also work.
            string rest = args != null && args.Length > 2 ? args[2].ToLowerInvariant() : "";

            if (verb == "status") { said.Add(Status()); return said; }
            // Only "give all" is recognised; "give" with any other argument falls through to the
            // usage text.
            if (verb == "give" && rest == "all") { said.Add(GiveAll()); return said; }
            // auto is accepted here and later clears the force key, since ApplyForce removes it
            // for anything but on or off.
            if (verb == "force" && (rest == "on" || rest == "off" || rest == "auto"))
            {
                said.Add(Force(rest));
                return said;
            }
            // Any other verb, or a recognised verb with a wrong argument, gives the usage line.
            said.Add(Loc.T("vetr_cmd_usage"));
            return said;
        }

        private static string Status()
        {
            // Read once, so the reason and the on/off words come from the same moment.
            bool on = On, seasonOn = SeasonOn;
            // Reasons are checked in WantSeason's order, so the reason shown matches the rule that
            // decided the state.
            string why = !on          ? Loc.T("vetr_why_setting")
                       : ForceMode()=="on" ? Loc.T("vetr_why_forced_on")
                       : ForceMode()=="off" ? Loc.T("vetr_why_forced_off")
                       : seasonOn     ? Loc.T("vetr_why_october") : Loc.T("vetr_why_not_october");
            // A dash is shown outside the season instead of the calendar fallback from SeasonYear.
            string year = seasonOn ? SeasonYear().ToString(CultureInfo.InvariantCulture) : "-";
            // Formatted with the invariant culture, so the date layout does not depend on the
            // machine's locale.
            string date = DateTime.Now.ToString("yyyy MM dd", CultureInfo.InvariantCulture);
            return Loc.T("vetr_cmd_status", on ? Loc.T("vetr_word_on") : Loc.T("vetr_word_off"), seasonOn ? Loc.T("vetr_word_on") : Loc.T("vetr_word_off"), why, year, date);
        }

        /// <summary>
        /// With no network there is no server to ask, so a local game counts as admin.
        /// </summary>
        private static bool Admin() => ZNet.instance == null || AdminPanel.LocalAdmin();

        private static string GiveAll()
        {
            // The cheat check can throw if the console is not ready, so it is wrapped and treated
            // as false.
            bool local_cheat = false;
            try { local_cheat = Console.instance != null && Console.instance.IsCheatsEnabled(); } catch (Exception) { }
            // Either admin rights or the local cheat switch is enough to use give all.
            if (!Admin() && !local_cheat) return Loc.T("vetr_cmd_cheats");
            Player player = Player.m_localPlayer;
            if (player == null) return Loc.T("vetr_cmd_noplayer");
            // Outside the season the items are stamped with the calendar year instead of 0.
            int year = SeasonOn ? SeasonYear() : DateTime.Now.Year;
            // The trophy count is taken first, because giving the last keepsake may make ScanNow
            // give the trophy by itself.
            int before = Count(player, Trophy);
            // Each keepsake is given once, kits for placed ones, so the found list becomes
            // complete and can trigger the trophy.
            foreach (Keepsake k in All) Give(player, k.Item, 1, year);
            // Forty candles is 40 with a maximum stack of 100, so it arrives as one stack.
            Give(player, SoulCandle, 40, year);
            // The trophy is given only if the scans did not already give one, so give all never
            // gives two.
            if (Count(player, Trophy) <= before) Give(player, Trophy, 1, year);
            return Loc.T("vetr_cmd_given");
        }

        /// <summary>
        /// Sums stack sizes of items whose drop prefab name matches exactly, including stamped
        /// copies from any year.
        /// </summary>
        private static int Count(Player player, string prefabName)
        {
            int n = 0;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                if (item?.m_dropPrefab != null && item.m_dropPrefab.name == prefabName) n += item.m_stack;
            return n;
        }

        private static string Force(string mode)
        {
            // Admin is checked on the client too; the server still checks the sender again in
            // HeardForce.
            if (!Admin()) return Loc.T("vetr_cmd_admin");
            // Reports "forced" only when the key changed here; on a client it reports that the
            // server was asked.
            return AskForce(mode) ? Loc.T("vetr_cmd_forced", Loc.T("vetr_force_" + mode)) : Loc.T("vetr_cmd_asked");
        }

        // ----- the drops ----------------------------------------------------------

        /// <summary>
        ///     While the season holds, the undead drop soul candles now and then (more at night and per
        ///     star), other foes only at night, and a boss leaves a handful of candles and a keepsake.
        /// </summary>
        internal const float UndeadChance    = 0.05f;
        /// <summary>
        /// Example: an undead at night with three stars (level 3) has 0.07 + 0.03 × 2 = 0.13 chance
        /// of a candle.
        /// </summary>
        internal const float UndeadNightChance = 0.07f;
        /// <summary>
        /// Added once per star above the first; the star count is level minus one, never below
        /// zero.
        /// </summary>
        internal const float UndeadPerStar   = 0.03f;
        /// <summary>
        /// Only foes that are not undead use this, and only at night. In the day their chance is
        /// zero.
        /// </summary>
        internal const float NightChance     = 0.02f;
        /// <summary>
        /// Example: a living foe with one star at night, level 2, has 0.02 + 0.015 = 0.035.
        /// </summary>
        internal const float NightPerStar    = 0.015f;
        /// <summary>
        /// Random.Range with int arguments excludes its upper bound, so Roll adds one to give 3 to
        /// 6 inclusive.
        /// </summary>
        internal const int   BossCandlesMin  = 3;
        internal const int   BossCandlesMax  = 6;

        /// <summary>
        /// Matched as lowercase substrings of the prefab name, so any prefab whose name contains
        /// one of these words counts as undead.
        /// </summary>
        private static readonly string[] UndeadWords =
        {
            "draugr", "skeleton", "ghost", "wraith", "charred", "bonemass", "gravejarl", "vordr",
        };

        /// <summary>
        ///     The mod's own bosses, counted as bosses by name.
        /// </summary>
        private static readonly string[] OurBosses =
        {
            "MP_Hraevengr", "MP_Mosskin", "MP_Gravejarl", "MP_Vordr",
            "MP_RedOne", "MP_Ulfarr", "MP_Bokr", "MP_Thogn",
        };

        /// <summary>
        /// Reads the character's private last hit through SafeAccess. Roll checks it for null and
        /// treats a missing field as no killer.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, HitData> LastHit = SafeAccess.FieldRef<Character, HitData>("m_lastHit");

        /// <summary>What the season drops for one kill.</summary>
        private static void Roll(Character dead)
        {
            // Checks the season again here, not only the setting checked by RollOnDeath.
            if (!SeasonOn) return;
            ZNetView nv = dead.GetComponent<ZNetView>();
            // Only the client that owns the dead creature rolls, so a kill seen by several clients
            // drops loot once.
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;     // one hand deals them out
            string prefab = Utils.GetPrefabName(dead.gameObject);
            // The attacker comes from the last hit, which may be null. A null killer counts as a
            // non-player kill.
            Character killer = LastHit != null ? LastHit.Invoke(dead)?.GetAttacker() : null;

            // Bosses skip the normal roll; their candles and prize do not depend on who killed
            // them.
            if (IsBossKill(dead, prefab))
            {
                int n = UnityEngine.Random.Range(BossCandlesMin, BossCandlesMax + 1);
                Vector3 at = dead.GetCenterPoint();
                int year = SeasonYear();
                DropAt(SoulCandle, n, year, at);
                // The prize goes to the killer if they are a player, otherwise to the nearest
                // player within 60 metres. With neither, PickPrize chooses from every keepsake.
                Keepsake prize = PickPrize(killer as Player ?? NearestPlayer(at, 60f));
                // The keepsake drops as its item: a kit for placed keepsakes, the item itself for
                // the mask and wisp jar.
                if (prize != null) DropAt(prize.Item, 1, year, at);
                Plugin.Detail($"Vetrnaetr: {prefab} fell and left {n} soul candles" + (prize != null ? $" and {prize.Item}" : "") + ".");
                return;
            }

            // Tamed creatures and kills by anything but a player drop no candles, which blocks
            // candles from tamed animals' kills.
            if (dead.IsTamed() || killer is not Player) return;           // only a player's kill of a wild foe counts
            bool undead = IsUndead(dead, prefab), night = EnvMan.IsNight();
            float chance = CandleChance(undead, night, dead.GetLevel());
            // Random.value is in [0, 1], so a chance of 0.13 succeeds when the roll is below 0.13.
            if (chance <= 0f || UnityEngine.Random.value >= chance) return;
            // Foes of level 3 or more, two stars and up, drop two candles, the rest one.
            DropAt(SoulCandle, dead.GetLevel() >= 3 ? 2 : 1, SeasonYear(), dead.GetCenterPoint());
        }

        /// <summary>
        ///     Undead by the character's faction, else by what its prefab is called.
        /// </summary>
        internal static bool IsUndead(Character character, string prefab)
        {
            // Faction comes first; the prefab name only matters for creatures outside the undead
            // faction.
            if (character != null && character.GetFaction() == Character.Faction.Undead) return true;
            // Lowercased so the match ignores case; a null prefab becomes empty and matches
            // nothing.
            string p = (prefab ?? "").ToLowerInvariant();
            foreach (string word in UndeadWords) if (p.Contains(word)) return true;
            return false;
        }

        /// <summary>
        ///     A boss by the character's boss flag, else by name for the mod's own bosses.
        /// </summary>
        internal static bool IsBossKill(Character character, string prefab)
        {
            if (character != null && character.IsBoss()) return true;
            // Exact, case-sensitive match on the prefab name, so variants with other names are not
            // bosses by this list.
            foreach (string name in OurBosses) if (string.Equals(prefab, name, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        ///     The chance of a candle: the undead always have one, higher at night; the living only at
        ///     night. Each star above the first adds to it.
        /// </summary>
        internal static float CandleChance(bool undead, bool night, int level)
        {
            // Level 1 has no stars; levels below 1 are treated as zero stars.
            int stars = Mathf.Max(0, level - 1);
            // The undead get a chance by day and a higher one at night, and stars add to either.
            if (undead) return (night ? UndeadNightChance : UndeadChance) + UndeadPerStar * stars;
            if (night)  return NightChance + NightPerStar * stars;
            return 0f;
        }

        /// <summary>
        ///     Rolls the season's drops as a creature dies.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
        private static void RollOnDeath(Character __instance)
        {
            // Runs as a prefix, before the game's own death handling; players' deaths never roll.
            if (!On || __instance == null || __instance.IsPlayer()) return;
            // Any exception is logged at debug level and swallowed, so a failed roll never stops
            // the death from going on.
            try { Roll(__instance); }
            catch (Exception e) { Plugin.Log.LogDebug($"Vetrnaetr skipped a drop roll: {e.Message}"); }
        }

        /// <summary>The closest player within reach, or null.</summary>
        private static Player NearestPlayer(Vector3 at, float reach)
        {
            // Distances are compared squared to avoid square roots; 60 metres becomes 3600.
            Player nearest = null;
            float best = reach * reach;
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null) continue;
                float d = (player.transform.position - at).sqrMagnitude;
                // Strictly less than the best so far, so a player exactly at the limit is not
                // chosen.
                if (d < best)
                {
                    best = d;
                    nearest = player;
                }
            }
            return nearest;
        }

        /// <summary>
        ///     What a boss leaves: a keepsake the player has not found yet, else any keepsake.
        /// </summary>
        internal static Keepsake PickPrize(Player player)
        {
            // For other players this reads the list mirrored to their ZDO; for the local player,
            // their custom data.
            HashSet<string> seen = SeenOf(player);
            List<Keepsake> unowned = new List<Keepsake>();
            // Keepsakes priced 0 count too, so a boss can give one that no trader sells.
            foreach (Keepsake k in All) if (!seen.Contains(k.Short)) unowned.Add(k);
            // Once every keepsake is found, any keepsake may drop again, so bosses never give
            // nothing.
            List<Keepsake> foundation = unowned.Count > 0 ? unowned : new List<Keepsake>(All);
            // Random.Range with ints excludes the upper bound, so every index of the list can be
            // picked.
            return foundation[UnityEngine.Random.Range(0, foundation.Count)];
        }

        // ----- the bundle, the pieces, and their looks ------------------------

        private static readonly string[] KitBases    = { "BoneFragments", "Resin" };
        /// <summary>
        /// Clone tries these in order, so the soul candle is shaped from the first of them that
        /// exists.
        /// </summary>
        private static readonly string[] CandleBases = { "CandleWick", "Resin" };
        /// <summary>
        /// The trophy is shaped from a game trophy so it behaves like one; HangLikeTrophy then
        /// reshapes how it hangs.
        /// </summary>
        private static readonly string[] TrophyBases = { "TrophyGhost", "TrophyWraith", "TrophySkeleton" };
        /// <summary>
        /// The game's wisp prefab, copied as the wisp jar's carried look when the bundle has no
        /// model, and as the orbiting wisp by the Hel stone.
        /// </summary>
        private const string WispLook   = "Wisp";
        /// <summary>
        /// Used for the Watcher's head when its model brings none.
        /// </summary>
        private const string TurnipLook = "piece_jackoturnip";
        /// <summary>
        /// Also read outside this method through the internal constant, so the cauldron model's
        /// scale stays in one place.
        /// </summary>
        internal const float CauldronScale = 1.5f;

        /// <summary>
        /// True only after Register found the bundle; before that, Model and Icon return null.
        /// </summary>
        internal static bool BundleThere => _bundle;

        /// <summary>
        /// Set before making starts, so an exception partway through is not followed by a second
        /// attempt that would find the names taken.
        /// </summary>
        private static bool _registered;
        /// <summary>
        /// Kept apart from _registered, so the settings hook is added only once and Register still
        /// returns early later.
        /// </summary>
        private static bool _hooked;
        private static bool _bundle;

        /// <summary>
        ///     Make the keepsakes, once. Also hooks the settings so a change rechecks the season.
        /// </summary>
        internal static void Register()
        {
            // Each settings change resets the check timer, so the server decides on its next tick
            // instead of up to twenty seconds later.
            if (!_hooked) { _hooked = true; ConfigSync.Changed += Recheck; }
            if (_registered) return;
            _registered = true;

            // Checked once here; later calls to Model and Icon use this saved result.
            _bundle = Bundles.Present(BundleName);
            Plugin.Detail(_bundle
                ? "Vetrnaetr found the cysara_vetr bundle and dresses its keepsakes in it."
                : "Vetrnaetr has no cysara_vetr bundle yet, so its keepsakes wear the game's own looks for now.");

            try
            {
                // Candle and trophy come first, then each placed keepsake's piece and kit, then
                // the worn and carried keepsakes.
                MakeCandle();
                MakeTrophy();
                foreach (Keepsake k in All)
                {
                    if (!k.Placed) continue;
                    // The piece is made before its kit so the kit can borrow the piece's icon when
                    // the bundle has none for it.
                    Sprite icon = MakePiece(k);
                    MakeKit(k, icon);
                }
                // Picked by index, so All must keep Mask and WispJar in these two slots.
                MakeMask(All[8]);
                MakeWispJar(All[9]);
            }
            catch (Exception e)
            {
                // A failure stops making the rest, but already registered items stay and the
                // plugin carries on.
                Plugin.Log.LogWarning("Vetrnaetr could not finish making its keepsakes, so some may be missing. " +
                                      "Everything else is unaffected. " + e);
            }
        }

        /// <summary>The bundle model for one keepsake, or null while the bundle has no such prefab yet.</summary>
        private static GameObject Model(string shortName) =>
            _bundle ? Bundles.Prefab(BundleName, "MP_VetrModel_" + shortName) : null;

        /// <summary>
        /// A null icon makes Name keep the base's icons, and makes MakePiece and MakeKit fall back
        /// to the piece's icon.
        /// </summary>
        private static Sprite Icon(string shortName) =>
            _bundle ? Bundles.Sprite(BundleName, "MP_VetrIcon_" + shortName) : null;

        /// <summary>
        ///     A clone of the first game prefab among the bases that exists; null if the name is taken
        ///     or none of the bases is there.
        /// </summary>
        private static GameObject Clone(string name, string[] bases)
        {
            // Returns null if the name is already registered, for example on a second call. The
            // Make methods then do nothing.
            if (PrefabManager.Instance.GetPrefab(name) != null) return null;
            foreach (string b in bases)
            {
                GameObject template = PrefabManager.Instance.GetPrefab(b);
                if (template == null) continue;
                // The clone takes the given name; the first base that both exists and clones is
                // used.
                GameObject made = PrefabManager.Instance.CreateClonedPrefab(name, template);
                if (made != null)
                {
                    Plugin.Detail($"Vetrnaetr shaped {name} on the game's {b}.");
                    return made;
                }
            }
            Plugin.Log.LogWarning($"Vetrnaetr found none of {string.Join(", ", bases)} to shape {name} from, " +
                                  "so it is left out. Everything else is unaffected.");
            // Null makes Shared return null, and each Make method then returns without registering
            // anything.
            return null;
        }

        /// <summary>
        ///     Put a model on a prefab: as a child of its "attach" part when it has one, else of its own root.
        ///     The base's own renderers are hidden.
        /// </summary>
        private static void Dress(GameObject copy, GameObject look, float scale, bool wearable, bool fitBase = false)
        {
            // With no bundle model, look is null and the base keeps its own visible look.
            if (copy == null || look == null) return;
            // The base is hidden only after a model is known to exist, so items without a model
            // stay visible.
            HideBase(copy);

            // A model that brings its own colliders replaces the solid colliders of a piece's base.
            if (look.GetComponentInChildren<Collider>(true) != null && copy.GetComponent<Piece>() != null)
                foreach (Collider c in copy.GetComponentsInChildren<Collider>(true))
                    if (c != null && !c.isTrigger) Object.DestroyImmediate(c);

            Transform attach = copy.transform.Find("attach");
            // Only worn items get a new attach part. A placed piece without one has the model put
            // on its root.
            if (wearable && attach == null)
            {
                // A worn item follows the head through a part named "attach"; "attach_skin" goes.
                Transform skin = copy.transform.Find("attach_skin");
                // Destroyed at once, not at frame end, because the prefab is still being built and
                // is read again below.
                if (skin != null) Object.DestroyImmediate(skin.gameObject);
                GameObject joint = new GameObject("attach");
                joint.transform.SetParent(copy.transform, false);
                joint.layer = copy.layer;
                attach = joint.transform;
            }
            // The model sits on the attach part when there is one, so a held or hung item shows it
            // where the game puts that part.
            Transform part = attach ?? copy.transform;

            // The copy is made under the part, so it becomes part of the prefab and is copied with
            // every spawn.
            GameObject shown = Object.Instantiate(look, part);
            shown.name = look.name;
            shown.transform.localPosition = Vector3.zero;
            shown.transform.localRotation = Quaternion.identity;
            shown.transform.localScale = Vector3.one * scale;
            int layer = part.gameObject.layer;
            // Every transform under the model takes the part's layer, so it renders and collides
            // like the base did.
            foreach (Transform t in shown.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;

            // Runs before fitting, so the model's own mesh colliders become convex first.
            Solid(shown);

            // A placed piece whose model has no colliders keeps the base's, fitted and stood on the model's feet.
            if (!wearable && attach == null && copy.GetComponent<Piece>() != null
                && look.GetComponentInChildren<Collider>(true) == null)
            {
                // Only the Disir shrine asks for Fit. Fit replaces the colliders, and Ground then
                // lines up the new box.
                if (fitBase) Fit(copy, shown);           // its own box first, so the feet are where they rest
                // For other pieces, Ground keeps the base's colliders and only moves them up to
                // the model's lowest point.
                Ground(copy, shown);
            }
        }

        /// <summary>
        ///     Replace the base's colliders with one box around the model, and move the snap points
        ///     to the same places on the new box.
        /// </summary>
        private static void Fit(GameObject copy, GameObject shown)
        {
            // All bounds are gathered in the root's local space, so the new box can be set on the
            // root directly.
            Transform reading = copy.transform;
            // Starts inverted, so any one corner sets both ends; if they stay inverted, no mesh
            // was found.
            Vector3 low = Vector3.one * float.MaxValue, high = Vector3.one * float.MinValue;
            foreach (MeshFilter mf in shown.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf == null || mf.sharedMesh == null) continue;
                Bounds b = mf.sharedMesh.bounds;
                // Each mesh's box is taken through its own transform, so scaled or rotated parts
                // are measured correctly.
                Reach(reading, mf.transform, b.center, b.extents, ref low, ref high);
            }
            // With no mesh under the model, the base's colliders are kept as they are.
            if (low.x > high.x) return;          // no mesh to fit

            // The old colliders' combined box, used to place the snap points proportionally on the
            // new box.
            Vector3 under = Vector3.one * float.MaxValue, over = Vector3.one * float.MinValue;
            List<Collider> old = new List<Collider>();
            foreach (Collider c in copy.GetComponentsInChildren<Collider>(true))
            {
                // The model's own colliders and triggers are kept; only the base's solid colliders
                // are measured and replaced.
                if (c == null || c.isTrigger || c.transform.IsChildOf(shown.transform)) continue;
                if (c is BoxCollider box) Reach(reading, c.transform, box.center, box.size * 0.5f, ref under, ref over);
                else if (c is SphereCollider sp) Reach(reading, c.transform, sp.center, Vector3.one * sp.radius, ref under, ref over);
                else if (c is CapsuleCollider cap) { Vector3 e = Vector3.one * cap.radius; e[cap.direction] = Mathf.Max(cap.radius, cap.height * 0.5f); Reach(reading, c.transform, cap.center, e, ref under, ref over); }
                // Mesh and other collider types are removed too, but they add nothing to the old
                // box.
                old.Add(c);
            }
            // Destroyed after the loop, so the collection being enumerated is not changed
            // mid-loop.
            foreach (Collider c in old) Object.DestroyImmediate(c);

            // The collider, a box in the root's own axes; the snap points keep their relative place on it.
            BoxCollider own = copy.AddComponent<BoxCollider>();
            // Example: a model spanning y from 0 to 3 gives a box centred at y = 1.5 with height
            // 3.
            own.center = (low + high) * 0.5f;
            own.size = high - low;
            // Snap points move only if some old collider was measured; otherwise they stay where
            // they were.
            if (under.x <= over.x)
            {
                Vector3 from = over - under;
                // Iterating a transform gives only its direct children, so only snap points
                // directly under the root move.
                foreach (Transform snap in reading)
                {
                    if (!snap.CompareTag("snappoint")) continue;
                    Vector3 p = snap.localPosition;
                    for (int a = 0; a < 3; a++)
                    {
                        // Example: with the old box y from 0 to 2 and a snap point at y = 2, t is
                        // 1, so it moves to the top of the new box. A flat axis under 1 mm gives
                        // 0.5, the middle.
                        float t = from[a] > 0.001f ? Mathf.Clamp01((p[a] - under[a]) / from[a]) : 0.5f;
                        // Lerp maps each axis separately, so corners stay corners and midpoints
                        // stay midpoints on the new box.
                        p[a] = Mathf.Lerp(low[a], high[a], t);
                    }
                    snap.localPosition = p;
                }
            }
            Plugin.Detail($"Vetrnaetr fitted {copy.name}'s collider to its model, {own.size.ToString("F2")} m, in place of {old.Count} collider(s) of the game's base.");
        }

        /// <summary>
        /// Widens low and high to include all eight corners of a box given by centre and half-size
        /// in part's space, turned into root's space.
        /// </summary>
        private static void Reach(Transform root, Transform part, Vector3 center, Vector3 extents,
                ref Vector3 low, ref Vector3 high)
        {
            for (int k = 0; k < 8; k++)
            {
                // Bits 0, 1 and 2 of k choose the sign on x, y and z, so k from 0 to 7 covers
                // every corner once.
                Vector3 corner = center + new Vector3((k & 1) == 0 ? -extents.x : extents.x,
                                                       (k & 2) == 0 ? -extents.y : extents.y,
                                                       (k & 4) == 0 ? -extents.z : extents.z);
                // Goes to world space and back, so any rotation, scale or offset between part and
                // root is handled.
                Vector3 p = root.InverseTransformPoint(part.TransformPoint(corner));
                low = Vector3.Min(low, p);
                high = Vector3.Max(high, p);
            }
        }

        /// <summary>Readable, solid mesh colliders are made convex.</summary>
        internal static void Solid(GameObject shown)
        {
            // Only non-convex, non-trigger colliders with a readable mesh are changed; the rest
            // keep their settings.
            if (shown == null) return;
            foreach (MeshCollider mc in shown.GetComponentsInChildren<MeshCollider>(true))
                if (mc != null && !mc.convex && !mc.isTrigger && mc.sharedMesh != null && mc.sharedMesh.isReadable) mc.convex = true;
        }

        /// <summary>
        ///     Stand a placed piece on the model's feet: the base's colliders and snap points move up by
        ///     the gap between the base's lowest point and the model's.
        /// </summary>
        private static void Ground(GameObject copy, GameObject shown)
        {
            // Works in the root's space, and measures height along the root's own up axis.
            Transform reading = copy.transform;
            float modelLow = float.MaxValue;
            foreach (MeshFilter mf in shown.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf == null || mf.sharedMesh == null) continue;
                Bounds b = mf.sharedMesh.bounds;
                modelLow = Mathf.Min(modelLow, Lowest(reading, mf.transform, b.center, b.extents));
            }
            // No meshes, or a model whose feet are more than 10 cm below the origin, means there
            // is nothing to raise.
            if (modelLow == float.MaxValue || modelLow < -0.1f) return;          // already stands on its feet

            List<Collider> own = new List<Collider>();
            float baseLow = float.MaxValue;
            foreach (Collider c in copy.GetComponentsInChildren<Collider>(true))
            {
                // Disabled colliders are skipped and neither measured nor moved.
                if (c == null || c.isTrigger || !c.enabled || c.transform.IsChildOf(shown.transform)) continue;
                float low;
                if (c is BoxCollider box) low = Lowest(reading, c.transform, box.center, box.size * 0.5f);
                else if (c is SphereCollider sphere) low = Lowest(reading, c.transform, sphere.center, Vector3.one * sphere.radius);
                else if (c is CapsuleCollider cap) { Vector3 e = Vector3.one * cap.radius; e[cap.direction] = Mathf.Max(cap.radius, cap.height * 0.5f); low = Lowest(reading, c.transform, cap.center, e); }
                else continue;
                own.Add(c);
                baseLow = Mathf.Min(baseLow, low);
            }
            // Example: model feet at 0.5 and base bottom at 0 give 0.5, so the colliders and snap
            // points rise half a metre.
            float drop = modelLow - baseLow;              // the model's feet are this much above the base's
            // Gaps under 3 cm are left alone, and so is a base with no box, sphere or capsule
            // collider.
            if (own.Count == 0 || Mathf.Abs(drop) < 0.03f) return;

            // The lift is turned into world space here and back into each collider's space below,
            // so nested and scaled colliders all move the same distance.
            Vector3 shift = reading.TransformVector(Vector3.up * drop);   // up, whatever the root's own scale is
            foreach (Collider c in own)
            {
                Vector3 up = c.transform.InverseTransformVector(shift);
                // Each collider type keeps its centre in a different field, so each is moved
                // through its own.
                if (c is BoxCollider box) box.center += up; else if (c is SphereCollider sphere) sphere.center += up; else if (c is CapsuleCollider cap) cap.center += up;
            }
            foreach (Transform t in reading)
                if (t.CompareTag("snappoint")) t.localPosition += Vector3.up * drop;
            Plugin.Detail($"Vetrnaetr stood {copy.name} on its feet: the game's base rests {drop.ToString("F2", CultureInfo.InvariantCulture)} m off the model's feet, so its colliders and snap points moved to match.");
        }

        /// <summary>The lowest a part's box reaches, in the root's axes.</summary>
        private static float Lowest(Transform root, Transform part, Vector3 center, Vector3 extents)
        {
            // Same eight-corner walk as Reach, but keeps only the lowest height in root space.
            float low = float.MaxValue;
            for (int k = 0; k < 8; k++)
            {
                Vector3 corner = center + new Vector3((k & 1) == 0 ? -extents.x : extents.x,
                                                       (k & 2) == 0 ? -extents.y : extents.y,
                                                       (k & 4) == 0 ? -extents.z : extents.z);
                low = Mathf.Min(low, root.InverseTransformPoint(part.TransformPoint(corner)).y);
            }
            return low;
        }

        /// <summary>
        ///     Hide the base's own look: its renderers are switched off, render groups dropped, LOD groups
        ///     cleared of them and its fragments emptied. VetrBase remembers what was hidden.
        /// </summary>
        internal static void HideBase(GameObject copy)
        {
            // Particle renderers stay.
            HashSet<Renderer> base_ = new HashSet<Renderer>();
            // Renderers are switched off both ways, enabled and forceRenderingOff, and the set
            // records exactly which ones.
            foreach (Renderer r in copy.GetComponentsInChildren<Renderer>(true))
                if (r != null && !(r is ParticleSystemRenderer)) { r.enabled = false; r.forceRenderingOff = true; base_.Add(r); }

            // Render group subscribers are destroyed outright instead of being turned off.
            foreach (RenderGroupSubscriber rg in copy.GetComponentsInChildren<RenderGroupSubscriber>(true))
                Object.DestroyImmediate(rg);

            // Each LOD level keeps only renderers that were not hidden; particle renderers, which
            // were never hidden, stay.
            foreach (LODGroup lod in copy.GetComponentsInChildren<LODGroup>(true))
            {
                LOD[] lods = lod.GetLODs();
                for (int a = 0; a < lods.Length; a++)
                {
                    List<Renderer> keep = new List<Renderer>();
                    // A null renderer list is treated as empty, so a LOD level can end with no
                    // renderers.
                    foreach (Renderer r in lods[a].renderers ?? new Renderer[0])
                        if (r != null && !base_.Contains(r)) keep.Add(r);
                    lods[a].renderers = keep.ToArray();
                }
                // SetLODs is called with the changed array, because GetLODs gives back a copy.
                lod.SetLODs(lods);
            }

            // Fragment roots are emptied, so the base's broken look is not shown when the piece
            // breaks.
            foreach (WearNTear wear in copy.GetComponentsInChildren<WearNTear>(true))
                wear.m_fragmentRoots = new GameObject[0];

            // An existing VetrBase is reused, so calling this twice on one prefab does not add a
            // second one.
            VetrBase vb = copy.GetComponent<VetrBase>() ?? copy.AddComponent<VetrBase>();
            vb.Hidden = new List<Renderer>(base_).ToArray();
            // Watch is set only for building pieces; items get false.
            vb.Watch = copy.GetComponent<Piece>() != null;
        }

        private static ItemDrop.ItemData.SharedData Shared(GameObject copy)
        {
            // Returns null when the copy is missing or has no item data, so the Make methods can
            // stop early.
            ItemDrop drop = copy != null ? copy.GetComponent<ItemDrop>() : null;
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) return null;
            // m_dropPrefab is set to the copy, so items cloned from it point back at the dressed
            // prefab.
            drop.m_itemData.m_dropPrefab = copy;      // so Fresh() hands out the dressed model
            return drop.m_itemData.m_shared;
        }

        private static void Name(ItemDrop.ItemData.SharedData shared, string nameKey, string descKey, Sprite icon)
        {
            // Name and description are stored as localisation tokens, so they are translated at
            // display time.
            shared.m_name = Loc.Token(nameKey);
            shared.m_description = Loc.Token(descKey);
            // A value of 0 means these items are worth no coins to the game.
            shared.m_value = 0;
            // Teleportable whatever the base was, so keepsakes can travel through portals.
            shared.m_teleportable = true;
            // Without an icon, the base's icons stay.
            if (icon != null) shared.m_icons = new[] { icon };
        }

        private static void AddItem(GameObject copy)
        {
            // The second argument is false, and a failed add only logs, so one missing item does
            // not stop the rest.
            if (!ItemManager.Instance.AddItem(new Jotunn.Entities.CustomItem(copy, false)))
                Plugin.Log.LogWarning($"{copy.name} could not be added to the game's item list. " +
                                      "Vetrnaetr carries on without it.");
        }

        /// <summary>
        ///     The season's currency.
        /// </summary>
        private static void MakeCandle()
        {
            // Shaped from the first candle base that exists. If none does, nothing further is
            // made.
            GameObject copy = Clone(SoulCandle, CandleBases);
            ItemDrop.ItemData.SharedData s = Shared(copy);
            if (s == null) return;
            Name(s, "vetr_soulcandle_name", "vetr_soulcandle_desc", Icon("SoulCandle"));
            // A material item, so it stacks, and Candles counts it by its shared name.
            s.m_itemType = ItemDrop.ItemData.ItemType.Material;
            // Up to 100 per stack; DropAt and Give split larger amounts into more stacks.
            s.m_maxStackSize = 100;
            s.m_weight = 0.1f;
            // One quality level, so candles from any source stack together.
            s.m_maxQuality = 1;
            Dress(copy, Model("SoulCandle"), 1f, false);
            AddItem(copy);
        }

        private static void MakeTrophy()
        {
            // Shaped from a game trophy, so it keeps a trophy's usual parts, such as its attach
            // part.
            GameObject copy = Clone(Trophy, TrophyBases);
            ItemDrop.ItemData.SharedData s = Shared(copy);
            if (s == null) return;
            Name(s, "vetr_trophy_name", "vetr_trophy_desc", Icon("Trophy"));
            // Also what TrophyHangs checks on a stand's supported types list.
            s.m_itemType = ItemDrop.ItemData.ItemType.Trophy;     // hangs on an item stand, like a boss's
            s.m_maxStackSize = 1;
            s.m_weight = 0.5f;
            Dress(copy, Model("Trophy"), 1f, false);
            // Hangable runs before HangLikeTrophy so an attach part exists for it to use.
            Hangable(copy);
            HangLikeTrophy(copy, s);

            // The glow goes on the attach part when there is one, so it follows the hung model;
            // otherwise on the root.
            VetrLooks.AddLight(copy.transform.Find("attach") ?? copy.transform, "vetr_glow", new Vector3(0f, 0.25f, 0f),
                     new Color(0.6f, 1f, 0.7f, 1f), 1.6f, 0.6f);
            AddItem(copy);
        }

        /// <summary>
        ///     Leaves only the trophy model on the attach part, fits it, gives the attach part a box
        ///     collider around it and sets the item stand poses.
        /// </summary>
        private static void HangLikeTrophy(GameObject copy, ItemDrop.ItemData.SharedData shared)
        {
            // Needs the bundle's trophy model placed under the attach part by Dress; without it
            // the trophy keeps its base's hanging setup.
            Transform attach = copy.transform.Find("attach");
            Transform model = attach != null ? attach.Find("MP_VetrModel_Trophy") : null;
            if (model == null) return;

            // Only the model stays on the attach part.
            List<GameObject> mount = new List<GameObject>();
            // Children are collected first and destroyed afterwards, so the loop never enumerates
            // a changing set.
            foreach (Transform child in attach) if (child != model) mount.Add(child.gameObject);
            foreach (GameObject g in mount) Object.DestroyImmediate(g);
            LODGroup hidden = attach.GetComponent<LODGroup>();
            if (hidden != null) Object.DestroyImmediate(hidden);
            // The attach part's own colliders go before the fitted box is added below.
            foreach (Collider c in attach.GetComponents<Collider>()) Object.DestroyImmediate(c);

            TrophyFit.Keepsake(attach, model);

            // The box is added only when TrophyFit reports bounds; otherwise the attach part is
            // left without a collider.
            if (TrophyFit.Box(attach, model.gameObject, out Bounds read))
            {
                BoxCollider c = attach.gameObject.AddComponent<BoxCollider>();
                c.center = read.center;
                c.size = read.size;
            }

            Vector3[] pose = TrophyFit.KeepsakePoses(attach, model.gameObject);
            // The poses are used only when four vectors come back: position and rotation for each
            // of the two orientations.
            if (pose.Length == 4)
            {
                // Both entries use the Cocoon orientation and unit scale; they replace any offsets
                // the base had.
                shared.m_itemStandOffsets = new List<ItemStand.OrientationSettings>
                {
                    new ItemStand.OrientationSettings { m_position = pose[0], m_rotation = pose[1],
                        m_scale = Vector3.one, m_orientations = ItemStand.Orientation.Cocoon },
                    new ItemStand.OrientationSettings { m_position = pose[2], m_rotation = pose[3],
                        m_scale = Vector3.one, m_orientations = ItemStand.Orientation.Cocoon },
                };
            }
            // If no bounds were read, read holds its default value and the logged size is zero.
            Plugin.Detail($"Vetrnaetr hung {copy.name}'s keepsake model in its attach part, " +
                          $"{read.size.ToString("F2")} m, facing out like the game's own trophies.");
        }

        /// <summary>An item stand hangs an item by its "attach" child, so the item gains one.</summary>
        private static void Hangable(GameObject copy)
        {
            // Does nothing when the item already has an attach part, such as one from its base.
            Transform existing = copy.transform.Find("attach");
            if (existing != null) return;
            GameObject part = new GameObject("attach");
            part.layer = copy.layer;
            part.transform.SetParent(copy.transform, false);
            // Children that hold a renderer are collected first, then moved, so the loop does not
            // see children it has just moved.
            List<Transform> move = new List<Transform>();
            foreach (Transform child in copy.transform)
                if (child != part.transform && child.GetComponentInChildren<Renderer>(true) != null) move.Add(child);
            // SetParent with false keeps local positions, so the visible parts keep their place
            // relative to the root.
            foreach (Transform child in move) child.SetParent(part.transform, false);
            Plugin.Detail($"Vetrnaetr gave {copy.name} an attach part holding {move.Count} piece(s), so item stands can hang it.");
        }

        /// <summary>
        ///     The kit a placed keepsake is built from, with the keepsake's icon or the piece's.
        /// </summary>
        private static void MakeKit(Keepsake one, Sprite pieceIcon)
        {
            // Kits are shaped from generic materials. Their look comes from the piece's model at a
            // small scale.
            GameObject copy = Clone(one.Item, KitBases);
            ItemDrop.ItemData.SharedData s = Shared(copy);
            if (s == null) return;
            // The kit's name key comes from the keepsake's token; the description is shared by all
            // kits.
            Name(s, "vetr_" + one.Token + "_kit", "vetr_kit_desc", Icon(one.Short) ?? pieceIcon);
            s.m_itemType = ItemDrop.ItemData.ItemType.Material;
            // One per stack, so each kit is a separate item with its own stamped year.
            s.m_maxStackSize = 1;
            s.m_weight = 1f;
            s.m_maxQuality = 1;
            // The kit shows the piece's model, small.
            Dress(copy, Model(one.Short), 0.3f, false);
            AddItem(copy);
        }

        /// <summary>What a worn keepsake does to its owner: nothing.</summary>
        private static void Strip(ItemDrop.ItemData.SharedData s)
        {
            // Armour and per-level armour go to zero, so the mask gives no protection.
            s.m_armor = 0f;
            s.m_armorPerLevel = 0f;
            s.m_maxQuality = 1;
            // With durability off, the item never wears out or needs repair.
            s.m_useDurability = false;
            // Both equip and set effects are cleared, so wearing a keepsake grants no status
            // effect.
            s.m_equipStatusEffect = null;
            s.m_setStatusEffect = null;
            s.m_setName = "";
            s.m_setSize = 0;
            // A new empty list, so the base's resistances and weaknesses do not carry over.
            s.m_damageModifiers = new List<HitData.DamageModPair>();
            s.m_movementModifier = 0f;
            s.m_eitrRegenModifier = 0f;
            s.m_homeItemsStaminaModifier = 0f;
            s.m_heatResistanceModifier = 0f;
            s.m_jumpStaminaModifier = 0f;
            s.m_attackStaminaModifier = 0f;
            s.m_blockStaminaModifier = 0f;
            s.m_dodgeStaminaModifier = 0f;
            s.m_swimStaminaModifier = 0f;
            s.m_sneakStaminaModifier = 0f;
            s.m_runStaminaModifier = 0f;
            s.m_maxAdrenaline = 0f;
            s.m_fullAdrenalineSE = null;
            // Weight is set last, overriding the base's weight for both the mask and the wisp jar.
            s.m_weight = 0.5f;
        }

        /// <summary>A worn helmet with glowing eyes.</summary>
        private static void MakeMask(Keepsake one)
        {
            // Shaped from the mask's own bases, not the kit bases, because it is worn and not
            // placed.
            GameObject copy = Clone(one.Item, one.Bases);
            ItemDrop.ItemData.SharedData s = Shared(copy);
            if (s == null) return;
            Name(s, "vetr_mask_name", "vetr_mask_desc", Icon(one.Short));
            // Set to Helmet so it goes in the head slot; Strip then clears every stat the base
            // gave.
            s.m_itemType = ItemDrop.ItemData.ItemType.Helmet;
            Strip(s);

            GameObject look = Model(one.Short);
            // Worn, so Dress makes sure an attach part exists for the model to follow the head.
            Dress(copy, look, 1f, true);

            // The eye lights go on the model's "Eyes" part, else at eye height on the attach part.
            Transform eyes = null;
            // A depth-first search through every transform, so an "Eyes" part at any depth is
            // found.
            foreach (Transform t in copy.GetComponentsInChildren<Transform>(true))
                if (t.name == "Eyes") { eyes = t; break; }
            Transform attach = copy.transform.Find("attach");
            Color glow = new Color(1f, 0.55f, 0.15f, 1f);
            if (eyes != null)
            {
                // Two lights 3.5 cm either side of the Eyes part's centre.
                VetrLooks.AddLight(eyes, "vetr_eye_left", new Vector3(-0.035f, 0f, 0f), glow, 0.35f, 2f);
                VetrLooks.AddLight(eyes, "vetr_eye_right", new Vector3(0.035f, 0f, 0f), glow, 0.35f, 2f);
            }
            else if (attach != null)
            {
                // Without an Eyes part, the lights go at a fixed eye height and forward offset on
                // the attach part.
                VetrLooks.AddLight(attach, "vetr_eye_left", new Vector3(-0.035f, 0.06f, 0.11f), glow, 0.35f, 2f);
                VetrLooks.AddLight(attach, "vetr_eye_right", new Vector3(0.035f, 0.06f, 0.11f), glow, 0.35f, 2f);
            }
            else
                Plugin.Detail("The Vetrnaetr mask base has no rigid attach point, so its eyes glow once the bundle model lands.");
            AddItem(copy);
        }

        /// <summary>A carried trinket: the wisp, with a glow.</summary>
        private static void MakeWispJar(Keepsake one)
        {
            // Shaped from the game's Demister; its behaviours are removed below, leaving only its
            // look.
            GameObject copy = Clone(one.Item, one.Bases);
            ItemDrop.ItemData.SharedData s = Shared(copy);
            if (s == null) return;
            // The Demister and its particle force fields are removed, so carrying the jar does not
            // clear mist or push particles.
            foreach (Demister d in copy.GetComponentsInChildren<Demister>(true)) Object.DestroyImmediate(d);
            foreach (ParticleSystemForceField f in copy.GetComponentsInChildren<ParticleSystemForceField>(true)) Object.DestroyImmediate(f);
            Name(s, "vetr_wispjar_name", "vetr_wispjar_desc", Icon(one.Short));
            s.m_itemType = ItemDrop.ItemData.ItemType.Trinket;
            // The attach override is cleared, so the jar does not take on its base's attach
            // placement.
            s.m_attachOverride = ItemDrop.ItemData.ItemType.None;
            Strip(s);
            GameObject look = Model(one.Short);
            // Dressed as a non-worn item, so the model goes on the attach part if the base has
            // one, else on the root.
            Dress(copy, look, 1f, false);

            // What is shown while carried: the keepsake's own model when the bundle has one, else a
            // copy of the game's wisp. The part starts inactive.
            GameObject spine = new GameObject("attach_Spine2");
            spine.transform.SetParent(copy.transform, false);
            // Set inactive before content is added under it, so the prefab itself shows nothing
            // until something activates this part.
            spine.SetActive(false);
            spine.layer = copy.layer;
            if (look != null)
            {
                GameObject shown = Object.Instantiate(look, spine.transform);
                shown.name = look.name;
                shown.transform.localPosition = Vector3.zero;
                shown.transform.localRotation = Quaternion.identity;
                // The carried model is shown at 0.6, smaller than the dropped look.
                shown.transform.localScale = Vector3.one * 0.6f;
            }
            else
                VetrLooks.CopyLook(PrefabManager.Instance.GetPrefab(WispLook), spine.transform, Vector3.zero, 0.5f);
            VetrLooks.AddLight(spine.transform, "vetr_wisp_light", Vector3.zero,
                     new Color(0.6f, 0.9f, 1f, 1f), 3f, 0.9f);
            // VetrWispFloat is added to the carried part, next to its light.
            spine.AddComponent<VetrWispFloat>();

            AddItem(copy);
        }

        // ----- the placed pieces ------------------------------------------------

        /// <summary>Make one Vetrnaetr piece for the hammer and return its icon.</summary>
        private static Sprite MakePiece(Keepsake one)
        {
            // Returns null for the icon when the name is taken or no base exists; MakeKit then
            // uses the bundle icon alone.
            GameObject copy = Clone(one.PieceName, one.Bases);
            Piece piece = copy != null ? copy.GetComponent<Piece>() : null;
            // A clone without a Piece component cannot be built, so it is destroyed and leaves no
            // stray prefab.
            if (piece == null)
            {
                if (copy != null)
                {
                    Plugin.Log.LogWarning($"{one.PieceName} came out without a buildable piece, so it is left out.");
                    Object.DestroyImmediate(copy);
                }
                return null;
            }

            // A base's crafting station goes; its fire stays lit and turns green.
            List<CraftingStation> stations = new List<CraftingStation>();
            // Stations are collected into a list before any is destroyed, so the scan is not
            // disturbed.
            foreach (CraftingStation station in copy.GetComponentsInChildren<CraftingStation>(true)) stations.Add(station);
            foreach (CraftingStation station in stations)
            {
                // A station's fire object is forced on and tinted green before the station is
                // removed, so the look stays lit without it.
                if (station.m_haveFireObject != null) { station.m_haveFireObject.SetActive(true); VetrLooks.Tint(station.m_haveFireObject, VetrLooks.Green); }
                Object.DestroyImmediate(station);
            }
            // Fireplaces get infinite fuel, so a placed keepsake's flame never needs refuelling.
            foreach (Fireplace fire in copy.GetComponentsInChildren<Fireplace>(true)) fire.m_infiniteFuel = true;

            // Built anywhere, with no station, biome limit or comfort of its own.
            piece.m_craftingStation = null;
            piece.m_enabled      = true;
            piece.m_dlc          = "";
            piece.m_onlyInBiome  = Heightmap.Biome.None;
            piece.m_comfort      = 0;
            piece.m_comfortGroup = Piece.ComfortGroup.None;

            GameObject run = Model(one.Short);
            // Only the Disir shrine asks Dress to fit a new box to its model.
            Dress(copy, run, Scale(one.Short), false, one.Short == "DisirShrine");
            // Decorate is told whether a model was found, because some pieces add parts only when
            // there is no bundle model.
            Decorate(one, copy, run != null);

            // Falls back to the base's icon, so every piece has some icon.
            Sprite picture = Icon(one.Short) ?? piece.m_icon;
            piece.m_icon = picture;

            PieceConfig config = new PieceConfig
            {
                Name = Loc.Token("vetr_" + one.Token + "_name"),
                Description = Loc.Token("vetr_" + one.Token + "_desc"),
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Misc,
                Requirements = new[] { new RequirementConfig { Item = one.Item, Amount = 1, Recover = true } },
            };
            CustomPiece made = new CustomPiece(copy, false, config);
            // A failed add is logged, and the icon is still returned so the kit can be made.
            if (!PieceManager.Instance.AddPiece(made))
                Plugin.Log.LogWarning($"{one.PieceName} could not be added to the hammer. Vetrnaetr carries on without it.");
            // Returned so MakeKit can use it when the bundle has no icon of its own for the kit.
            return picture;
        }

        /// <summary>
        ///     The model scale for a piece: the shrine is shown larger, the cauldron at its own scale.
        /// </summary>
        private static float Scale(string shortName)
        {
            switch (shortName)
            {
                // The shrine's model is shown 2.4 times larger than its base, and the cauldron
                // uses the shared CauldronScale.
                case "DisirShrine"  : return 2.4f;
                case "WitchCauldron"    : return CauldronScale;
                default             : return 1f;
            }
        }

        /// <summary>Each piece's own lights, parts and behaviours.</summary>
        private static void Decorate(Keepsake one, GameObject copy, bool dressed)
        {
            // Every piece gets a VetrSpirit at the end; the switch only adds each piece's own
            // extras.
            Transform root = copy.transform;
            Piece piece = copy.GetComponent<Piece>();
            switch (one.Short)
            {
                case "SkullLantern":
                    // Every light of the base burns green, with a flickering green flame on top.
                    foreach (Light light in copy.GetComponentsInChildren<Light>(true)) light.color = VetrLooks.Green;
                    VetrLooks.AddLight(root, "vetr_flame", new Vector3(0f, 0.45f, 0f), VetrLooks.Green, 6f, 1.3f);
                    // Flicker strength is about how much the lights vary; the values here run from
                    // 0.08 to 0.3.
                    copy.AddComponent<VetrFlicker>().Strength = 0.3f;
                    break;
                case "DisirShrine":
                    // A soft glow that shows by night.
                    piece.m_comfort = 1;
                    piece.m_comfortGroup = Piece.ComfortGroup.None;
                    VetrLooks.AddLight(root, "vetr_night_glow", new Vector3(0f, 1.05f, 0f),
                             new Color(0.6f, 0.75f, 1f, 1f), 3.5f, 0.9f);
                    VetrFlicker glow = copy.AddComponent<VetrFlicker>();
                    // Night-only, so the glow shows only after dark.
                    glow.NightOnly = true;
                    glow.Strength = 0.08f;
                    break;
                case "RavenCandelabra":
                    // Candle light, and the base's fire moved up into the model's candles.
                    VetrLooks.AddLight(root, "vetr_candles", new Vector3(0f, 1f, 0f), new Color(1f, 0.75f, 0.45f, 1f), 6f, 1.2f);
                    copy.AddComponent<VetrFlicker>().Strength = 0.25f;
                    // Only with the bundle model, since the flame parts it needs come only from
                    // that model.
                    if (dressed) MoveFlames(root);
                    break;
                case "WitchCauldron":
                    // A green brew light.
                    VetrLooks.AddLight(root, "vetr_brew", new Vector3(0f, 0.9f, 0f), VetrLooks.Green, 3.5f, 1f);
                    copy.AddComponent<VetrFlicker>().Strength = 0.2f;
                    // The cauldron gets both a flicker and a VetrCauldron component.
                    copy.AddComponent<VetrCauldron>();
                    break;
                case "HelStone":
                    // A wisp circling the stone, and a whisper by it.
                    GameObject axis = new GameObject("vetr_orbit");
                    axis.transform.SetParent(root, false);
                    axis.transform.localPosition = new Vector3(0f, 1.1f, 0f);
                    GameObject wisp = new GameObject("vetr_wisp");
                    wisp.transform.SetParent(axis.transform, false);
                    wisp.transform.localPosition = new Vector3(0.75f, 0f, 0f);
                    VetrLooks.CopyLook(PrefabManager.Instance.GetPrefab(WispLook), wisp.transform, Vector3.zero, 0.5f);
                    VetrLooks.AddLight(wisp.transform, "vetr_wisp_light", Vector3.zero,
                             new Color(0.6f, 0.9f, 1f, 1f), 3.5f, 1.1f);
                    axis.AddComponent<VetrOrbit>();
                    // A VetrWhisper is added to the stone's root.
                    copy.AddComponent<VetrWhisper>();
                    VetrLooks.AddLight(root, "vetr_spirit_glow", new Vector3(0f, 1.7f, 0f),
                        new Color(0.55f, 0.85f, 1f, 1f), 3.5f, 1.2f);
                    break;
                case "Watcher":
                    // A turnip head on the pole when the model brings no head of its own.
                    if (!dressed || VetrLooks.FindDeep(root, "Head") == null)
                    {
                        GameObject head = new GameObject("Head");
                        head.transform.SetParent(root, false);
                        head.transform.localPosition = new Vector3(0f, 2.05f, 0f);
                        head.layer = copy.layer;
                        VetrLooks.CopyLook(PrefabManager.Instance.GetPrefab(TurnipLook), head.transform, Vector3.zero, 0.9f);
                    }
                    copy.AddComponent<VetrWatch>();
                    // The glow goes on Eyes, else on Head, else on the root, whichever is found
                    // first.
                    VetrLooks.AddLight(VetrLooks.FindDeep(root, "Eyes") ?? VetrLooks.FindDeep(root, "Head") ?? root, "vetr_spirit_glow", Vector3.zero,
                                new Color(1f, 0.55f, 0.15f, 1f), 1.6f, 0.8f);
                    break;
                case "BoneThrone":
                    // A seat: a Chair with its attach point, where the sitter is put.
                    if (copy.GetComponentInChildren<Chair>(true) == null)
                    {
                        GameObject seat = new GameObject("vetr_seat");
                        seat.transform.SetParent(root, false);
                        // The seat point is half a metre above the root; the sitter is placed
                        // there.
                        seat.transform.localPosition = new Vector3(0f, 0.5f, 0f);
                        Chair chair = copy.AddComponent<Chair>();
                        chair.m_attachPoint = seat.transform;
                        chair.m_name = Loc.Token("vetr_bonethrone_name");
                    }
                    piece.m_comfort = 1;
                    // In the Chair comfort group, so it does not add on top of other chairs.
                    piece.m_comfortGroup = Piece.ComfortGroup.Chair;
                    // No placement limits.
                    piece.m_groundOnly = false;
                    piece.m_groundPiece = false;
                    piece.m_cultivatedGroundOnly = false;
                    piece.m_notOnWood = false;
                    piece.m_notOnTiltingSurface = false;
                    VetrLooks.AddLight(root, "vetr_spirit_glow", new Vector3(0f, 1.25f, 0.2f), 
                    new Color(1f, 0.25f, 0.15f, 1f), 2f, 0.9f);
                    break;
                case "Hangings":
                    piece.m_comfort = 1;
                    // In the Banner group, so it does not add on top of other banners.
                    piece.m_comfortGroup = Piece.ComfortGroup.Banner;
                    break;
            }

            VetrSpirit spirit = copy.AddComponent<VetrSpirit>();
            spirit.Token = one.Token;
            // Look names the bundle model only when the piece was dressed; otherwise it is empty.
            spirit.Look = dressed ? "MP_VetrModel_" + one.Short : "";
            // The spirit's height comes from its token through VetrSpirit.HeightFor.
            spirit.Height = VetrSpirit.HeightFor(one.Token);
        }

        /// <summary>
        ///     Copy the base's candle fire ("vfx") into the model's five flame parts and switch the
        ///     originals off.
        /// </summary>
        private static void MoveFlames(Transform root)
        {
            List<GameObject> sources = new List<GameObject>();
            // Only particle systems on objects named "vfx" count as the base's candle fire.
            foreach (ParticleSystem ps in root.GetComponentsInChildren<ParticleSystem>(true))
                if (ps != null && ps.gameObject.name == "vfx") sources.Add(ps.gameObject);
            if (sources.Count == 0) return;
            // The first vfx found is copied into every flame part, so all candles burn alike.
            GameObject fire = sources[0];
            // Looks for Flame1 to Flame5 at any depth; missing numbers are skipped.
            for (int i = 1; i <= 5; i++)
            {
                Transform host = VetrLooks.FindDeep(root, "Flame" + i);
                if (host == null) continue;
                GameObject copy = Object.Instantiate(fire, host);
                copy.name = "vetr_candle_flame";
                copy.transform.localPosition = Vector3.zero;
                copy.transform.localRotation = Quaternion.identity;
                // The copy is forced on even if its source was off, because every source is
                // switched off afterwards.
                copy.SetActive(true);
            }
            // All vfx sources are switched off, so the base's original flames no longer show.
            foreach (GameObject source in sources) source.SetActive(false);
        }

        // ----- placed pieces keep their year ------------------------------------

        private static readonly int PieceYearHash = StringExtensionMethods.GetStableHashCode(YearData);
        /// <summary>
        /// Reads the piece's private network view through SafeAccess; if that field is missing, the
        /// GetComponent lookup is used instead.
        /// </summary>
        private static readonly AccessTools.FieldRef<Piece, ZNetView> PieceView = SafeAccess.FieldRef<Piece, ZNetView>("m_nview");

        /// <summary>A placed keepsake takes the year of the kit it was built from.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
        private static void RememberYear(Piece __instance)
        {
            // Runs after SetCreator, when the local player places a piece.
            if (__instance == null) return;
            // Only placed keepsake pieces match; any other piece returns here.
            Keepsake k = ForPiece(Utils.GetPrefabName(__instance.gameObject));
            Player player = Player.m_localPlayer;
            // The year is taken from the local player's inventory, so this needs a local player.
            if (k == null || player == null) return;
            ZNetView nview = PieceView != null ? PieceView.Invoke(__instance) : __instance.GetComponent<ZNetView>();
            // Only the owner writes the ZDO, so other clients do not overwrite the year.
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            int year = 0;
            // The first matching kit with world level at least the current one gives the year. A
            // kit without a year gives 0, and the search still ends there.
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                if (item?.m_dropPrefab != null && item.m_dropPrefab.name == k.Item && item.m_worldLevel >= Game.m_worldLevel)
                {
                    year = YearOf(item);
                    break;
                }
            // Year 0 is not stored, so taking the piece down later gives a kit with no year.
            if (year > 0) nview.GetZDO().Set(PieceYearHash, year);
        }

        /// <summary>A keepsake taken down gives its kit back with its year, instead of the game's refund.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Piece), nameof(Piece.DropResources))]
        private static bool GiveKitBack(Piece __instance)
        {
            // A prefix: returning true lets the game refund as usual, false skips the game's
            // refund.
            if (__instance == null) return true;
            Keepsake k = ForPiece(Utils.GetPrefabName(__instance.gameObject));
            // Pieces that are not keepsakes keep the game's normal refund.
            if (k == null) return true;
            try
            {
                // When free build is on, nothing is handed back and the game's refund is skipped
                // too.
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(__instance.FreeBuildKey())) return false;
                ZNetView nview = PieceView != null ? PieceView.Invoke(__instance) : __instance.GetComponent<ZNetView>();
                // Reads the year stored by RememberYear; a missing year gives 0, and the kit then
                // drops without one.
                int year = nview != null && nview.IsValid() ? nview.GetZDO().GetInt(PieceYearHash, 0) : 0;
                // Exactly one kit drops 0.6 m above the piece, in place of whatever the game would
                // refund.
                DropAt(k.Item, 1, year, __instance.transform.position + Vector3.up * 0.6f);
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug($"Vetrnaetr let the game hand back {k.Item}: {e.Message}");
                // On an exception the game's own refund runs, so the kit is not lost.
                return true;
            }
        }

        // ----- the traders' stalls ----------------------------------------------

        private static readonly string[] Sellers = { "Haldor", "Hildir" };
        /// <summary>
        /// One cached stall per seller. The TradeItem objects are reused, so IsStall can recognise
        /// them by reference.
        /// </summary>
        private static readonly Dictionary<string, List<Trader.TradeItem>> Stalls = new Dictionary<string, List<Trader.TradeItem>>(StringComparer.Ordinal);
        /// <summary>
        /// Every trade item made for a stall. The afford, buy and price hooks use it to pick out
        /// stall rows.
        /// </summary>
        private static readonly HashSet<Trader.TradeItem> StallItems = new HashSet<Trader.TradeItem>();
        /// <summary>
        /// Reads the store GUI's private row list through SafeAccess; if it is missing,
        /// PriceInCandles does nothing.
        /// </summary>
        private static readonly AccessTools.FieldRef<StoreGui, List<GameObject>> StoreRows = SafeAccess.FieldRef<StoreGui, List<GameObject>>("m_itemList");
        /// <summary>
        /// Calls the store's private FillList to redraw rows after a sale; if missing,
        /// BuyWithCandles skips the redraw.
        /// </summary>
        private static readonly Action<StoreGui> StoreRefill = SafeAccess.Call<Action<StoreGui>>(typeof(StoreGui), "FillList");

        /// <summary>
        /// Sellers are matched by exact prefab name.
        /// </summary>
        internal static bool Sells(string seller)
        {
            foreach (string s in Sellers) if (s == seller) return true;
            return false;
        }

        /// <summary>The keepsakes a trader sells for soul candles, made once and remade if a prefab went missing.</summary>
        private static List<Trader.TradeItem> StallFor(string seller)
        {
            // The cached stall is reused only if all its prefabs still exist and it is not empty.
            if (Stalls.TryGetValue(seller, out List<Trader.TradeItem> stall))
            {
                bool whole = true;
                foreach (Trader.TradeItem t in stall)
                    if (t.m_prefab == null) { whole = false; break; }
                if (whole && stall.Count > 0) return stall;
                // Old trade items are dropped from StallItems before rebuilding, so they are no
                // longer treated as stall items.
                foreach (Trader.TradeItem t in stall) StallItems.Remove(t);
            }
            List<Trader.TradeItem> made = new List<Trader.TradeItem>();
            foreach (Keepsake k in All)
            {
                // Keepsakes priced 0 are never sold, so with the current prices each stall lists
                // eight items.
                if (k.Price <= 0) continue;
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(k.Item) : null;
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                // Keepsakes whose item was never registered are left out of the stall.
                if (drop == null) continue;
                Trader.TradeItem t = new Trader.TradeItem
                {
                    m_prefab = drop, m_stack = 1, m_price = k.Price, m_name = drop.m_itemData.m_shared.m_name,
                    m_tooltip = "", m_requiredGlobalKey = "", m_buyKey = "", m_incrementKey = "",
                    m_buyPlayerEffects = new EffectList(),
                };
                made.Add(t);
                // Each new trade item is recorded, so the store hooks can tell it from the
                // trader's own goods.
                StallItems.Add(t);
            }
            // The seller's cache is replaced, even by an empty list, which is rebuilt on the next
            // call.
            Stalls[seller] = made;
            return made;
        }

        internal static string CandleName()
        {
            // The shared display name is what the inventory counts and removes by, so candles of
            // any year count.
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(SoulCandle) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            return drop != null ? drop.m_itemData.m_shared.m_name : null;
        }

        internal static int Candles(Player player)
        {
            string candle = CandleName();
            // Returns 0 when there is no player or no registered candle, so a stall item looks
            // unaffordable.
            if (player == null || candle == null) return 0;
            return player.GetInventory().CountItems(candle);
        }

        private static bool IsStall(Trader.TradeItem item) => item != null && StallItems.Contains(item);

        /// <summary>While the season holds, the sellers add the keepsakes to their goods.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Trader), nameof(Trader.GetAvailableItems))]
        private static void OpenStall(Trader __instance, List<Trader.TradeItem> __result)
        {
            // Adds nothing unless both the setting and the season key are on.
            if (!On || __result == null || __instance == null || !SeasonOn) return;
            string seller = Utils.GetPrefabName(__instance.gameObject);
            if (!Sells(seller)) return;
            // The stall items are added to the list the game's GetAvailableItems returned.
            __result.AddRange(StallFor(seller));
        }

        /// <summary>A stall item is afforded in soul candles, not coins.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.CanAfford))]
        private static bool CandlesAfford(Trader.TradeItem item, ref bool __result)
        {
            // Coin items use the game's own check; the prefix replaces it only for stall items.
            if (!IsStall(item)) return true;
            // Affordable when the player's candle count is at least the price, for example 15
            // candles for the skull lantern.
            __result = Candles(Player.m_localPlayer) >= item.m_price;
            return false;
        }

        /// <summary>Buying a stall item takes soul candles and gives a keepsake of this season's year.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.BuySelectedItem))]
        private static bool BuyWithCandles(StoreGui __instance)
        {
            // The selected item is read through VillageStore.Selected. Anything that is not a
            // stall item goes to the game's own purchase.
            Trader.TradeItem item = VillageStore.Selected(__instance);
            if (!IsStall(item)) return true;
            Player player = Player.m_localPlayer;
            // Returning false here skips the game's coin purchase even when this sale does not go
            // ahead, such as outside the season.
            if (player == null || item.m_prefab == null || !SeasonOn) return false;
            string candle = CandleName();
            // The candle count is checked again here, not only through CanAfford.
            if (candle == null || Candles(player) < item.m_price)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("vetr_stall_short", item.m_price));
                return false;
            }
            // The item is made from the trade item's prefab and stamped with the season's year.
            ItemDrop.ItemData bought = Fresh(item.m_prefab.gameObject.name, 1, SeasonYear());
            if (bought == null) return false;
            Inventory inventory = player.GetInventory();
            // The item goes into the inventory before any candles are taken, so a full bag costs
            // nothing.
            if (!inventory.CanAddItem(bought) || !inventory.AddItem(bought))
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("vetr_stall_full"));
                return false;
            }
            // Candles are removed by shared name and count, after the item is safely in the bag.
            inventory.RemoveItem(candle, item.m_price);
            // Buy effects are a side effect only; an exception there is ignored so the sale
            // stands.
            try { __instance.m_buyEffects.Create(__instance.transform.position, Quaternion.identity); } catch (Exception) { }
            player.ShowPickupMessage(bought, 1);
            Plugin.Detail($"Vetrnaetr stall sold {item.m_prefab.gameObject.name} for {item.m_price} soul candles.");
            if (StoreRefill != null)
            {
                // Redrawing the list makes the row colours and prices match the new candle count.
                try { StoreRefill.Invoke(__instance); }
                catch (Exception e) { Plugin.Log.LogDebug($"The trader list could not be redrawn after a Vetrnaetr sale: {e.Message}"); }
            }
            return false;
        }

        /// <summary>The stall's rows show their price in soul candles.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.FillList))]
        private static void PriceInCandles(StoreGui __instance)
        {
            // Stops early when no stall has been built yet, when the setting is off, or when the
            // row list cannot be read.
            if (StallItems.Count == 0 || !On || StoreRows == null) return;
            Trader trader = VillageStore.Open(__instance);
            List<GameObject> rows = StoreRows.Invoke(__instance);
            Player player = Player.m_localPlayer;
            if (trader == null || rows == null || player == null || !Sells(Utils.GetPrefabName(trader.gameObject))) return;
            // Rows are matched to items by index, so this relies on FillList drawing rows in
            // GetAvailableItems order.
            List<Trader.TradeItem> items = trader.GetAvailableItems();
            // Candles are counted once, and every row uses that count to decide whether it is
            // affordable.
            int candles = Candles(player);
            Sprite icon = CandleIcon();
            // The loop stops at the shorter of the two lists, so a mismatch in length cannot index
            // past either one.
            for (int i = 0; i < items.Count && i < rows.Count; i++)
                if (IsStall(items[i]) && rows[i] != null)
                    Mark(rows[i], items[i], candles >= items[i].m_price, icon);
        }

        private static Sprite CandleIcon()
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(SoulCandle) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            Sprite[] icons = drop?.m_itemData?.m_shared?.m_icons;
            // Returns the first icon, or null when the candle or its icons are missing; Mark then
            // keeps the coin picture.
            return icons == null || icons.Length == 0 ? null : icons[0];
        }

        private static void Mark(GameObject row, Trader.TradeItem item, bool can, Sprite candleIcon)
        {
            Transform iconPart = row.transform.Find("icon");
            Image icon = iconPart != null ? iconPart.GetComponent<Image>() : null;
            // An unaffordable row's icon gets colour alpha 0, which makes it fully transparent.
            if (icon != null) icon.color = can ? Color.white : new Color(1f, 0f, 1f, 0f);

            Transform namePart = row.transform.Find("name");
            TMP_Text name = namePart != null ? namePart.GetComponent<TMP_Text>() : null;
            if (name != null) name.color = can ? Color.white : Color.grey;

            // The price text is searched for at any depth, while icon and name are looked up as
            // direct children.
            Transform pricePart = Utils.FindChild(row.transform, "price", Utils.IterativeSearchType.DepthFirst);
            TMP_Text price = pricePart != null ? pricePart.GetComponent<TMP_Text>() : null;
            if (price != null)
            {
                // Shows the candle price as a plain invariant number, in place of the coin price.
                price.text = item.m_price.ToString(CultureInfo.InvariantCulture);
                price.color = can ? new Color(0.62f, 0.9f, 0.5f, 1f) : Color.grey;
            }

            // The coin picture becomes a soul candle.
            if (candleIcon != null)
                foreach (Image image in row.GetComponentsInChildren<Image>(true))
                {
                    // The item's own icon is skipped, so only other images on the row are checked
                    // for the coin picture.
                    if (image == null || image == icon || image.sprite == null) continue;
                    // Any sprite whose name contains "coin", in any case, becomes the candle icon.
                    if ((image.sprite.name ?? "").IndexOf("coin", StringComparison.OrdinalIgnoreCase) >= 0)
                        image.sprite = candleIcon;
                }

            UITooltip tip = row.GetComponent<UITooltip>();
            if (tip != null)
            {
                string line = Loc.T("vetr_stall_tip", item.m_price);
                // The candle line is added after a blank line to any existing tooltip, or stands
                // alone if there was none.
                tip.m_text = string.IsNullOrEmpty(tip.m_text) ? line : tip.m_text + "\n\n" + line;
            }
        }
    }
}
