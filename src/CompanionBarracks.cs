/*
 * Builds the barracks house pieces by cloning existing game pieces, and runs the household
 * bookkeeping behind them. On the server, CountHouses and Judged refill the shared lists of houses
 * and companions. Push, Gather, Group and OfKind read those lists, and Judged also sets the flag
 * that lets lists be served. Clients reach the server through AskTarget with requests, orders and
 * reports of a squad gone; the handlers OnAsk, OnOrder and OnGone identify the sender with Who and
 * throttle it with TooSoon. Every write to a house roll goes through Edit, and every write to a
 * companion goes through Dispatch, so it happens where that object is owned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Everything here is static and shared by the whole process: the server tables filled by
    /// CountHouses and Judged, and the client's own counts filled by SetMine.
    /// </summary>
    internal static class CompanionBarracks
    {
        internal const string PrefabName = "MP_Barracks";
        /// <summary>
        /// ZDO string key of a house's roll. It holds one line per squad, separated by '\n', with
        /// six fields separated by '|' (see Line and ParseRoll).
        /// </summary>
        internal const string RollKey = "MP_BarracksRoll";
        /// <summary>
        /// Routed to a house's owner with an op and a payload, so that the owner runs Apply on its
        /// roll.
        /// </summary>
        internal const string EditRpc = "MP_BarracksEdit";
        /// <summary>
        /// Routed to a companion's owner with the order, its argument and a position, so that the
        /// owner writes the change on the body.
        /// </summary>
        internal const string OrderRpc = "MP_CompanionOrder";
        /// <summary>
        /// Client-to-server requests and server-to-client replies. Senders aim them at AskTarget;
        /// the server handlers check the sender before acting.
        /// </summary>
        internal const string AskRpc = "CysaRa_BarracksAsk";
        internal const string ListRpc = "CysaRa_BarracksList";
        internal const string CommandRpc = "CysaRa_BarracksOrder";
        internal const string GoneRpc = "CysaRa_BarracksGone";
        internal const string CountRpc = "CysaRa_BarracksCount";

        /// <summary>
        /// Order codes carried as ints in an order package. Handle accepts only the codes it has a
        /// case for and refuses any other.
        /// </summary>
        internal const int OrderFollow = 1;
        internal const int OrderStay = 2;
        internal const int OrderHome = 3;
        internal const int OrderRename = 4;
        internal const int OrderRole = 5;
        internal const int OrderRelease = 6;
        internal const int OrderDismiss = 7;
        internal const int OrderForget = 8;
        /// <summary>
        /// OrderNearby is a wrapper: its argument carries another order, which Group gives to every
        /// nearby squad. Guard and stance are refused when HouseholdControl.TamesOn is false.
        /// </summary>
        internal const int OrderArea = 20;
        internal const int OrderGuard = 21;
        internal const int OrderStance = 22;
        internal const int OrderNearby = 23;

        /// <summary>
        /// Flat (XZ) radius, in metres, of a group order. Follow groups use CallReach, and
        /// CallReach is also the upper bound on a radius the client asks for.
        /// </summary>
        internal const float NearbyReach = 40f;
        internal const float CallReach = 80f;

        /// <summary>
        /// Values of Row.State. Gather sorts by them, so living squads come first, then fallen
        /// ones, then missing ones.
        /// </summary>
        internal const int Alive = 0;
        internal const int Fallen = 1;
        internal const int Missing = 2;

        /// <summary>
        /// The most lines one house's roll keeps. Apply trims the roll back to this count after
        /// every change.
        /// </summary>
        private const int MostRolled = 40;

        /// <summary>
        /// Tried in this order; the first one the game has is cloned.
        /// </summary>
        private static readonly string[] Bases = { "piece_table_oak", "piece_table", "piece_tablesquare" };

        /// <summary>
        /// Stable hashes compared against ZDO prefab hashes to tell the house kinds apart.
        /// </summary>
        internal static readonly int PrefabHash = "MP_Barracks".GetStableHashCode();
        internal static readonly int SmallHash = "MP_BarracksSmall".GetStableHashCode();
        internal static readonly int RackHash = "MP_BarracksRack".GetStableHashCode();

        internal static readonly string[] HouseNames = { PrefabName, SmallName, RackName, "MP_BarracksSteward" };

        /// <summary>
        /// Candidate bases, tried in order by FirstOf, for the small house, the rack house and the
        /// rack's storage look.
        /// </summary>
        private static readonly string[] SmallBases = { "bed", "piece_bed02" };
        private static readonly string[] RackBases = { "itemstandh", "itemstand" };
        private static readonly string[] ChestBases = { "piece_chest_wood", "piece_chest" };

        /// <summary>
        /// Creator id to number of houses, rebuilt by each CountHouses call. Houses with no creator
        /// are left out.
        /// </summary>
        private static readonly Dictionary<long, int> HousesOf = new Dictionary<long, int>();
        /// <summary>
        /// Owner id to number of companions, rebuilt by each Judged call from the "MP_OwnerId"
        /// field.
        /// </summary>
        private static readonly Dictionary<long, int> OwnedOf = new Dictionary<long, int>();
        /// <summary>
        /// Ids of the companions Judged accepted. Gather, Group and OfKind load each one afresh and
        /// recheck it, since a body may be gone by then.
        /// </summary>
        private static readonly List<ZDOID> CompanionIds = new List<ZDOID>();
        /// <summary>
        /// Ids of every valid house from the last CountHouses call. HousesOwnedBy filters them by
        /// creator.
        /// </summary>
        private static readonly List<ZDOID> HouseIds = new List<ZDOID>();
        /// <summary>
        /// Peer uid to the last "houses|owned" text Push sent it, so that an unchanged count is not
        /// sent again.
        /// </summary>
        private static readonly Dictionary<long, string> Sent = new Dictionary<long, string>();
        /// <summary>
        /// Time of the last accepted request per throttle key, read and written only by TooSoon.
        /// </summary>
        private static readonly Dictionary<long, float> LastAsk = new Dictionary<long, float>();

        /// <summary>
        /// The steward is counted as a house here, so its creator gets house credit and it can be
        /// chosen as home or as a roll holder.
        /// </summary>
        internal static bool IsHouse(int prefab)
        {
            return prefab == PrefabHash || prefab == SmallHash || prefab == RackHash
                || prefab == CompanionSteward.PrefabHash;
        }

        /// <summary>
        /// A missing setting counts as off.
        /// </summary>
        internal static bool On
        {
            get { return Plugin.CompanionsEnabled != null && Plugin.CompanionsEnabled.Value; }
        }

        /// <summary>
        /// The house requirement applies only while companions are on and NeedsHouse is set; a
        /// missing setting counts as off.
        /// </summary>
        internal static bool Needed
        {
            get { return On && NeedsHouse != null && NeedsHouse.Value; }
        }

        internal const string SmallName = "MP_BarracksSmall";
        internal const string RackName = "MP_BarracksRack";

        /// <summary>
        /// Settings shared with the server. Each reader treats null as off, or, for PerHouse, as 2.
        /// </summary>
        internal static Synced<bool> SmallAllowed;
        internal static Synced<bool> RackAllowed;
        internal static Synced<bool> NeedsHouse;
        internal static Synced<int> PerHouse;

        /// <summary>
        /// Client-side view of this player's household. Known stays false until the first count
        /// arrives through SetMine, and CanRecruit refuses while it is false.
        /// </summary>
        internal static bool Known;
        internal static int MyHouses;
        internal static int MyOwned;

        /// <summary>
        /// Set by Judged and cleared by Restart. Until it is set, OnAsk replies as not ready and
        /// with no rows.
        /// </summary>
        private static bool _swept;
        /// <summary>
        /// Time after which the next Push resends every peer's count, even an unchanged one.
        /// </summary>
        private static float _nextResend;

        /// <summary>
        /// Registers the main barracks from the first table found, then the small house, the rack
        /// house and the steward. Either early return below skips all three of those later
        /// registrations as well.
        /// </summary>
        internal static void Register()
        {
            string baseName = null;
            foreach (string candidate in Bases)
            {
                if (PrefabManager.Instance.GetPrefab(candidate) != null) { baseName = candidate; break; }
            }

            if (baseName == null)
            {
                Plugin.Log.LogWarning("Could not find a table in the game to build the barracks from, so the barracks will be unavailable.");
                return;
            }

            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, baseName);
            if (prefab == null || prefab.GetComponent<Piece>() == null)
            {
                Plugin.Log.LogWarning("Could not clone '" + baseName + "', so the barracks will be unavailable.");
                return;
            }

            // The true argument includes inactive children, so no hover or interact handler
            // inherited from the table survives. DestroyImmediate is allowed to destroy assets
            // because this is a prefab, not a scene instance.
            Component[] components = prefab.GetComponentsInChildren<Component>(true);
            foreach (Component component in components)
            {
                if (component is Hoverable || component is Interactable)
                {
                    UnityEngine.Object.DestroyImmediate(component, true);
                }
            }

            // Added after the removal loop, so the loop cannot strip it.
            prefab.AddComponent<CompanionBarracksPiece>();

            var piece = new CustomPiece(prefab, false, new PieceConfig
            {
                Name = Loc.Token("barr_piece_name"),
                Description = Loc.Token("barr_piece_desc"),
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Furniture,
                CraftingStation = CraftingStations.Workbench,
                Requirements = new[]
                {
                    new RequirementConfig { Item = "FineWood", Amount = 10, Recover = true },
                    new RequirementConfig { Item = "Wood", Amount = 10, Recover = true },
                    new RequirementConfig { Item = "LeatherScraps", Amount = 6, Recover = true },
                    new RequirementConfig { Item = "DeerHide", Amount = 4, Recover = true }
                }
            });
            Features.TrackFeeder(piece);

            // AddPiece's result only decides whether success is logged; the other houses are
            // registered either way.
            if (PieceManager.Instance.AddPiece(piece))
            {
                Plugin.Log.LogInfo("Registered the barracks, built from '" + baseName + "'.");
            }

            RegisterSmall();
            RegisterRack();
            CompanionSteward.Register();
        }

        /// <summary>
        /// Returns the first name the prefab manager knows, keeping the array's order, or null when
        /// none is found.
        /// </summary>
        private static string FirstOf(string[] names)
        {
            foreach (string name in names)
            {
                if (PrefabManager.Instance.GetPrefab(name) != null) return name;
            }
            return null;
        }

        /// <summary>
        /// Same cloning as the main barracks, but ItemStand is also stripped, so a rack cloned from
        /// an item stand no longer holds items. The what text is used only in log messages.
        /// </summary>
        private static GameObject CloneHouse(string name, string[] bases, string what)
        {
            string baseName = FirstOf(bases);
            if (baseName == null)
            {
                Plugin.Log.LogWarning("Could not find a piece in the game to build the " + what + " from, so it will be unavailable.");
                return null;
            }

            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(name, baseName);
            if (prefab == null || prefab.GetComponent<Piece>() == null)
            {
                Plugin.Log.LogWarning("Could not clone '" + baseName + "', so the " + what + " will be unavailable.");
                return null;
            }

            foreach (Component component in prefab.GetComponentsInChildren<Component>(true))
            {
                if (component is Hoverable || component is Interactable || component is ItemStand)
                {
                    UnityEngine.Object.DestroyImmediate(component, true);
                }
            }

            prefab.AddComponent<CompanionBarracksPiece>();
            return prefab;
        }

        /// <summary>
        /// Every requirement made here is returned in full when the piece is removed.
        /// </summary>
        private static RequirementConfig Need(string item, int amount)
        {
            return new RequirementConfig { Item = item, Amount = amount, Recover = true };
        }

        private static void RegisterSmall()
        {
            GameObject prefab = CloneHouse(SmallName, SmallBases, "small barracks");
            if (prefab == null) return;

            var piece = new CustomPiece(prefab, false, new PieceConfig
            {
                Name = Loc.Token("barr_small_name"),
                Description = Loc.Token("barr_small_desc"),
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Furniture,
                CraftingStation = CraftingStations.Workbench,
                Requirements = new[]
                {
                    Need("Wood", 8),
                    Need("LeatherScraps", 4),
                    Need("DeerHide", 2)
                }
            });
            // The gate is true only while companions are on and the small house setting is true; a
            // missing setting counts as false.
            Features.TrackGated(piece, () => On && SmallAllowed != null && SmallAllowed.Value);

            if (PieceManager.Instance.AddPiece(piece))
            {
                Plugin.Log.LogInfo("Registered the small barracks.");
            }
        }

        private static void RegisterRack()
        {
            GameObject prefab = CloneHouse(RackName, RackBases, "weapon rack barracks");
            if (prefab == null) return;
            PieceLooks.Rack(prefab);

            // A public 6 by 3 store of 18 slots. Its checkGuardStone flag is set, so a guard
            // stone's protection applies to it.
            var store = prefab.AddComponent<Container>();
            store.m_name = Loc.Token("barr_rack_store");
            store.m_width = 6;
            store.m_height = 3;
            store.m_privacy = Container.PrivacySetting.Public;
            store.m_checkGuardStone = true;
            // FirstOf only returns a name whose prefab exists, so GetPrefab is not null here. The
            // chest may still lack a Container, in which case the store keeps its default look and
            // sounds.
            string chestBase = FirstOf(ChestBases);
            Container chest = chestBase != null
                ? PrefabManager.Instance.GetPrefab(chestBase).GetComponent<Container>() : null;
            if (chest != null)
            {
                store.m_bkg = chest.m_bkg;
                store.m_openEffects = chest.m_openEffects;
                store.m_closeEffects = chest.m_closeEffects;
            }

            prefab.AddComponent<CompanionRack>();

            var piece = new CustomPiece(prefab, false, new PieceConfig
            {
                Name = Loc.Token("barr_rack_name"),
                Description = Loc.Token("barr_rack_desc"),
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Furniture,
                CraftingStation = CraftingStations.Workbench,
                Requirements = new[]
                {
                    Need("Wood", 6),
                    Need("FineWood", 4),
                    Need("LeatherScraps", 2)
                }
            });
            Features.TrackGated(piece, () => On && RackAllowed != null && RackAllowed.Value);

            if (PieceManager.Instance.AddPiece(piece))
            {
                Plugin.Log.LogInfo("Registered the weapon rack barracks.");
            }
        }

        /// <summary>The squads a household may keep: its houses times the
        /// per house setting, never above the head count the settings allow.</summary>
        internal static int Cap(int houses)
        {
            // With CompanionLimit 5 and PerHouse 2: 0 houses give 0, 1 house gives 2, and 3 houses
            // give min(5, 6) = 5. Heads never drops below 1, PerHouse is held to 1..10, and a
            // negative house count counts as 0.
            int heads = Mathf.Max(1, Plugin.CompanionLimit != null ? Plugin.CompanionLimit.Value : 1);
            int perHouse = Mathf.Clamp(PerHouse != null ? PerHouse.Value : 2, 1, 10);
            return Mathf.Min(heads, Mathf.Max(0, houses) * perHouse);
        }

        /// <summary>How many houses a household owns, counting every kind
        /// of house.</summary>
        internal static int HousesFor(long owner)
        {
            // Owner 0 is never looked up and always gives 0.
            int houses;
            return owner != 0L && HousesOf.TryGetValue(owner, out houses) ? houses : 0;
        }

        /// <summary>Lets a household recruit another squad, and refuses in
        /// plain words when it holds more than its houses allow.</summary>
        internal static bool CanRecruit(Player player)
        {
            // Runs on the recruiting player's side, from the counts the server pushed. No
            // requirement, or no player, lets recruiting through. The checks run in order: counts
            // not yet known, then no house, then the cap already reached.
            if (!Needed || player == null) return true;
            if (!Known)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("barr_counting"));
                return false;
            }
            if (MyHouses <= 0)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("barr_need_house"));
                return false;
            }
            int cap = Cap(MyHouses);
            if (MyOwned >= cap)
            {
                player.Message(MessageHud.MessageType.Center,
                    Loc.T("barr_house_full", MyOwned, cap, MyHouses));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Raises the local count at once, so a second recruit before the next Push is checked
        /// against it. Push later overwrites it with the server's figure. Nothing changes before
        /// the first count is known.
        /// </summary>
        internal static void Recruited()
        {
            if (Known) MyOwned += 1;
        }

        /// <summary>The household's squads against its cap, for the hover
        /// text.</summary>
        internal static string HoverCount()
        {
            // Empty while no house is needed or the counts have not arrived.
            if (!Needed || !Known) return string.Empty;
            return Loc.T("barr_hover_count", MyOwned, Cap(MyHouses));
        }

        /// <summary>
        /// Rebuilds both house tables from scratch, then lets a steward take over its owner's
        /// rolls. A house with no creator is still listed in HouseIds, but adds to no one's count.
        /// </summary>
        internal static void CountHouses(List<ZDO> houses)
        {
            HousesOf.Clear();
            HouseIds.Clear();
            foreach (ZDO house in houses)
            {
                if (house == null || !house.IsValid()) continue;
                HouseIds.Add(house.m_uid);
                long owner = house.GetLong(ZDOVars.s_creator, 0L);
                if (owner != 0L)
                {
                    int count;
                    HousesOf.TryGetValue(owner, out count);
                    HousesOf[owner] = count + 1;
                }
            }
            MoveIn(houses);
        }

        /// <summary>
        /// For each steward not yet marked as moved, and with a creator, the roll lines of every
        /// other house in the list with the same creator are joined and merged into the steward's
        /// roll. Apply's merge then sets the mark. Until that mark is seen, a later call merges
        /// again; merge matches by uid, so no line is doubled.
        /// </summary>
        private static void MoveIn(List<ZDO> houses)
        {
            foreach (ZDO house in houses)
            {
                if (house == null || !house.IsValid()) continue;
                if (house.GetPrefab() != CompanionSteward.PrefabHash) continue;
                if (house.GetBool("MP_StewardMoved", false)) continue;

                long owner = house.GetLong(ZDOVars.s_creator, 0L);
                if (owner == 0L) continue;

                var rolls = new System.Text.StringBuilder();
                int moved = 0;
                foreach (ZDO other in houses)
                {
                    if (other == null || other == house || !other.IsValid()) continue;
                    if (other.GetLong(ZDOVars.s_creator, 0L) != owner) continue;
                    foreach (Roll entry in ReadRoll(other.GetString(RollKey, string.Empty)))
                    {
                        if (rolls.Length > 0) rolls.Append('\n');
                        rolls.Append(Line(entry));
                        moved++;
                    }
                    // The other barracks keeps its own records.
                }

                // An empty payload still reaches Apply's merge, which sets the mark, so a steward
                // whose owner has no records is handled only once.
                Edit(house, "merge", rolls.ToString());
                Plugin.Log.LogInfo("A barracks steward took over the barracks records of player "
                    + owner + " (" + moved + " line(s)).");
            }
        }

        /// <summary>
        /// Rebuilds the companion tables from the accepted list, marks the server as swept, and
        /// sends the new counts at once. Null entries are skipped, and an owner of 0 is not
        /// counted.
        /// </summary>
        internal static void Judged(List<ZDO> accepted)
        {
            CompanionIds.Clear();
            OwnedOf.Clear();
            foreach (ZDO zdo in accepted)
            {
                if (zdo == null) continue;
                CompanionIds.Add(zdo.m_uid);
                long owner = zdo.GetLong("MP_OwnerId", 0L);
                if (owner != 0L)
                {
                    int count;
                    OwnedOf.TryGetValue(owner, out count);
                    OwnedOf[owner] = count + 1;
                }
            }
            _swept = true;
            Push();
        }

        /// <summary>
        /// Clears the server tables and the sent cache, and makes lists wait for the next Judged
        /// call. LastAsk, _nextResend and the client's own counts are left as they are.
        /// </summary>
        internal static void Restart()
        {
            _swept = false;
            HousesOf.Clear();
            OwnedOf.Clear();
            CompanionIds.Clear();
            HouseIds.Clear();
            Sent.Clear();
        }

        private static int Get(Dictionary<long, int> map, long owner)
        {
            int value;
            return owner != 0L && map.TryGetValue(owner, out value) ? value : 0;
        }

        /// <summary>
        /// Runs only on the server. The host's own counts are set directly; every other peer with a
        /// character is sent its counts by CountRpc. A peer's player id comes from its character
        /// ZDO.
        /// </summary>
        private static void Push()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;

            // The server is itself a player here, and it has no one to tell.
            Player local = Player.m_localPlayer;
            if (local != null)
            {
                long id = local.GetPlayerID();
                SetMine(Get(HousesOf, id), Get(OwnedOf, id));
            }

            if (ZRoutedRpc.instance == null) return;
            // Once every 30 seconds every peer is resent, whatever it was last sent.
            bool resend = Time.time >= _nextResend;
            if (resend) _nextResend = Time.time + 30f;
            // A cache above 512 entries is dropped whole, which makes the next pass send to
            // everyone.
            if (Sent.Count > 512) Sent.Clear();
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer == null || peer.m_characterID == ZDOID.None) continue;
                ZDO body = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (body == null) continue;
                long id = body.GetLong(ZDOVars.s_playerID, 0L);
                int houses = Get(HousesOf, id);
                int owned = Get(OwnedOf, id);
                // Only a change is sent, plus a slow resend for a peer who
                // missed one, so the count neither floods the link nor lags.
                string key = houses.ToString(CultureInfo.InvariantCulture) + "|"
                    + owned.ToString(CultureInfo.InvariantCulture);
                string before;
                if (!resend && Sent.TryGetValue(peer.m_uid, out before) && before == key) continue;
                Sent[peer.m_uid] = key;
                ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, CountRpc, houses, owned);
            }
        }

        /// <summary>
        /// Negative counts become 0, and the counts are marked as known.
        /// </summary>
        private static void SetMine(int houses, int owned)
        {
            Known = true;
            MyHouses = Mathf.Max(0, houses);
            MyOwned = Mathf.Max(0, owned);
        }

        /// <summary>
        /// Counts are accepted only from the server.
        /// </summary>
        internal static void OnCount(long sender, int houses, int owned)
        {
            if (!ConfigSync.FromServer(sender)) return;
            SetMine(houses, owned);
        }

        /// <summary>Carried as one line of the roll, so the value may not
        /// contain its separators: a name with a bar or a line break in it
        /// would shift every field after it.</summary>
        private static string Clean(string text)
        {
            // Null becomes empty. For example, "Bo|b\n" becomes "Bo b".
            return (text ?? string.Empty).Replace("|", " ").Replace("\n", " ").Replace("\r", " ").Trim();
        }

        /// <summary>
        /// One parsed roll line. Uid and Name come straight from the text; the numbers are already
        /// clamped by ParseRoll.
        /// </summary>
        private sealed class Roll
        {
            internal string Uid = string.Empty;
            internal string Name = string.Empty;
            internal int Role;
            internal int Level = 1;
            internal bool Fell;
            internal int Day;
        }

        /// <summary>
        /// Null or empty text gives an empty list; empty lines and lines ParseRoll rejects are
        /// dropped.
        /// </summary>
        private static List<Roll> ReadRoll(string text)
        {
            var list = new List<Roll>();
            if (string.IsNullOrEmpty(text)) return list;
            foreach (string line in text.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Roll entry = ParseRoll(line);
                if (entry != null) list.Add(entry);
            }
            return list;
        }

        /// <summary>One squad on the roll: its id, its name, its role, its
        /// level, whether it fell, and the day.</summary>
        private static Roll ParseRoll(string line)
        {
            // At least six fields and a non-empty uid are needed, and any extra fields are
            // ignored. A number that fails to parse reads as 0 and is then clamped: role to 0..4,
            // level to at least 1, day to at least 0. Only the exact text "F" counts as fallen.
            // For example, "a1|Bo|2|x|F|12" gives role 2, level 1, fallen, day 12.
            string[] parts = (line ?? string.Empty).Split(new char[] { '|' });
            if (parts.Length < 6 || parts[0].Length == 0) return null;
            int role;
            int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out role);
            int level;
            int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out level);
            int day;
            int.TryParse(parts[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out day);
            return new Roll
            {
                Uid = parts[0],
                Name = parts[1],
                Role = Mathf.Clamp(role, 0, 4),
                Level = Mathf.Max(1, level),
                Fell = parts[4] == "F",
                Day = Mathf.Max(0, day)
            };
        }

        /// <summary>
        /// The inverse of ParseRoll. Uid and name are cleaned so that a line always splits back
        /// into the same six fields; the numbers are written in invariant form.
        /// </summary>
        private static string Line(Roll entry)
        {
            return Clean(entry.Uid) + "|" + Clean(entry.Name) + "|"
                + entry.Role.ToString(CultureInfo.InvariantCulture) + "|"
                + entry.Level.ToString(CultureInfo.InvariantCulture) + "|"
                + (entry.Fell ? "F" : "L") + "|"
                + entry.Day.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads the whole roll, changes it as op says, trims it and writes it back only when the
        /// text differs. Op "forget" takes a bare uid, "merge" takes a whole roll text, and "seen"
        /// and "fell" take one line. Any other op, or a line that does not parse, returns with
        /// nothing written. The caller must be the house's owner, which Edit arranges.
        /// </summary>
        internal static void Apply(ZDO house, string op, string payload)
        {
            if (house == null || string.IsNullOrEmpty(op)) return;
            List<Roll> rolls = ReadRoll(house.GetString(RollKey, string.Empty));

            if (op == "forget")
            {
                // Every line with this uid is removed, so duplicates go too.
                rolls.RemoveAll(delegate(Roll r) { return r.Uid == payload; });
            }
            else if (op == "merge")
            {
                foreach (Roll entry in ReadRoll(payload))
                {
                    // An unknown uid is appended. For a known one, a fallen record replaces a
                    // living one, and a fall on day 8 replaces a fall on day 5. A living record
                    // never replaces an existing line.
                    int at = rolls.FindIndex(delegate(Roll r) { return r.Uid == entry.Uid; });
                    if (at < 0) { rolls.Add(entry); continue; }
                    // A fallen record wins over a living one, and the later
                    // of two falls wins.
                    if (entry.Fell && (!rolls[at].Fell || entry.Day > rolls[at].Day))
                        rolls[at] = entry;
                }
                // This mark is what stops MoveIn from merging into the same steward again.
                if (!house.GetBool("MP_StewardMoved", false))
                    house.Set("MP_StewardMoved", true);
            }
            else
            {
                Roll entry = ParseRoll(payload);
                if (entry == null) return;

                if (op == "seen")
                {
                    // A squad already on the roll is not written again.
                    if (rolls.Any(delegate(Roll r) { return r.Uid == entry.Uid; })) return;
                    // A squad only now seen is written as living, whatever the payload said.
                    entry.Fell = false;
                    rolls.Add(entry);
                }
                else if (op == "fell")
                {
                    // The same squad, fallen: its old line is replaced by one
                    // marked fallen.
                    rolls.RemoveAll(delegate(Roll r) { return r.Uid == entry.Uid; });
                    entry.Fell = true;
                    rolls.Add(entry);
                }
                else return;
            }

            // The roll is kept to its limit, dropping the first fallen squad
            // before any living one.
            while (rolls.Count > MostRolled)
            {
                int fallen = rolls.FindIndex(delegate(Roll r) { return r.Fell; });
                rolls.RemoveAt(fallen >= 0 ? fallen : 0);
            }

            var sb = new System.Text.StringBuilder();
            foreach (Roll entry in rolls)
            {
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(Line(entry));
            }
            string text = sb.ToString();
            // Skipping an unchanged write leaves the ZDO untouched when nothing changed.
            if (house.GetString(RollKey, string.Empty) != text) house.Set(RollKey, text);
        }

        /// <summary>
        /// Writes where the house is owned. The owner applies the edit directly. An unowned house
        /// is taken for the edit with this session's id and then released with owner 0. Any other
        /// house gets EditRpc routed to its owner, with a null payload sent as empty.
        /// </summary>
        private static void Edit(ZDO house, string op, string payload)
        {
            if (house == null || !house.IsValid()) return;
            if (house.IsOwner()) { Apply(house, op, payload); return; }

            if (!house.HasOwner())
            {
                // No peer owns it: take it on this side, write, and hand it back.
                house.SetOwner(ZDOMan.GetSessionID());
                Apply(house, op, payload);
                house.SetOwner(0L);
                return;
            }

            ZRoutedRpc.instance?.InvokeRoutedRPC(house.GetOwner(), house.m_uid,
                EditRpc, op, payload ?? string.Empty);
        }

        /// <summary>
        /// Built from the house ids of the last CountHouses call, rechecked now: each one must
        /// still load, still be a house kind and still have this creator. Owner 0 gives an empty
        /// list.
        /// </summary>
        private static List<ZDO> HousesOwnedBy(long owner)
        {
            var list = new List<ZDO>();
            if (owner == 0L || ZDOMan.instance == null) return list;
            foreach (ZDOID id in HouseIds)
            {
                ZDO house = ZDOMan.instance.GetZDO(id);
                if (house == null || !house.IsValid()) continue;
                if (!IsHouse(house.GetPrefab())) continue;
                if (house.GetLong(ZDOVars.s_creator, 0L) != owner) continue;
                list.Add(house);
            }
            return list;
        }

        /// <summary>
        /// Uses 3D distance. Null on an empty list; on a tie, the earlier house is kept.
        /// </summary>
        private static ZDO Nearest(List<ZDO> houses, Vector3 at)
        {
            ZDO best = null;
            float bestD = float.MaxValue;
            foreach (ZDO house in houses)
            {
                float d = Vector3.Distance(house.GetPosition(), at);
                if (d >= bestD) continue;
                best = house;
                bestD = d;
            }
            return best;
        }

        /// <summary>
        /// Only the given owner's houses are touched.
        /// </summary>
        internal static void Forget(long owner, string uid)
        {
            if (string.IsNullOrEmpty(uid)) return;
            foreach (ZDO house in HousesOwnedBy(owner))
            {
                // The text test is only a quick filter. Apply removes lines by comparing whole uid
                // fields, so a match found elsewhere in a line leads to an edit that removes
                // nothing.
                if (house.GetString(RollKey, string.Empty).Contains(uid + "|"))
                    Edit(house, "forget", uid);
            }
        }

        /// <summary>
        /// 0 while the environment or the network is missing.
        /// </summary>
        private static int Today()
        {
            if (EnvMan.instance == null || ZNet.instance == null) return 0;
            return EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds());
        }

        /// <summary>Called when a squad's body goes away: by fighting, or by
        /// being dismissed.</summary>
        internal static void ReportGone(ZDO zdo, Character body, bool fell)
        {
            // The packet order must match OnGone's reads: fell, uid, owner id, the dismisser as
            // read by OnGone, name, role, level and position. A body that is already gone falls
            // back to the ZDO's stored name and position.
            if (zdo == null || !On || ZRoutedRpc.instance == null || ZNet.instance == null) return;

            var pkg = new ZPackage();
            pkg.Write(fell);
            pkg.Write(CompanionLevels.SourceOf(zdo));
            pkg.Write(zdo.GetLong("MP_OwnerId", 0L));
            pkg.Write(CompanionDismiss.OwnerOf(zdo));
            pkg.Write(Clean(body != null ? body.m_name : zdo.GetString("MP_CompanionName", "?")));
            pkg.Write(zdo.GetInt("MP_CompanionRole", 0));
            pkg.Write(zdo.GetInt("MP_CompanionLevel", 1));
            pkg.Write(body != null ? body.transform.position : zdo.GetPosition());
            ZRoutedRpc.instance.InvokeRoutedRPC(AskTarget(), GoneRpc, pkg);
        }

        /// <summary>The server: this peer itself when it is the server, else
        /// the server's peer.</summary>
        private static long AskTarget()
        {
            // This peer's own uid on a host; otherwise the server peer's uid, or 0 with no server
            // peer.
            if (ZNet.instance == null) return 0L;
            if (ZNet.instance.IsServer()) return ZNet.GetUID();
            var server = ZNet.instance.GetServerPeer();
            return server != null ? server.m_uid : 0L;
        }

        /// <summary>
        /// A request within gap seconds of the last accepted one under the same key is refused, and
        /// a refusal does not move that time. For example, with a gap of 0.4, requests at 10.0,
        /// 10.3 and 10.5 are accepted, refused and accepted. Callers XOR the sender with different
        /// constants, so each kind of request is throttled on its own. Above 512 keys the map is
        /// cleared.
        /// </summary>
        private static bool TooSoon(long sender, float gap)
        {
            float at;
            if (LastAsk.TryGetValue(sender, out at) && Time.time - at < gap) return true;
            if (LastAsk.Count > 512) LastAsk.Clear();
            LastAsk[sender] = Time.time;
            return false;
        }

        /// <summary>Who is asking, and where they stand.</summary>
        private static bool Who(long sender, out long id, out string name, out Vector3 at)
        {
            // The outputs are zeroed first, so a false result leaves nothing half set.
            id = 0L;
            name = string.Empty;
            at = Vector3.zero;
            if (ZNet.instance == null || ZDOMan.instance == null) return false;
            if (sender == ZNet.GetUID())
            {
                // The host speaks from the computer it runs on.
                Player local = Player.m_localPlayer;
                if (local == null) return false;
                id = local.GetPlayerID();
                name = local.GetPlayerName();
                at = local.transform.position;
                return true;
            }
            // For a remote peer the id and position come from its character ZDO. Without one the
            // id stays 0 and the peer's reference position is used. The sender counts as known if
            // either an id or a name was found.
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (peer == null) return false;
            name = peer.m_playerName ?? string.Empty;
            ZDO body = peer.m_characterID != ZDOID.None ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
            if (body != null) { id = body.GetLong(ZDOVars.s_playerID, 0L); at = body.GetPosition(); }
            else at = peer.m_refPos;
            return id != 0L || name.Length > 0;
        }

        internal static void OnGone(long sender, ZPackage pkg)
        {
            // Runs only on the server with companions on. A short or malformed packet throws
            // inside the try and is dropped.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || pkg == null || !On) return;
            bool fell;
            var roll = new Roll();
            long owner;
            string calledBy;
            Vector3 at;
            try
            {
                fell = pkg.ReadBool();
                roll.Uid = Clean(pkg.ReadString());
                owner = pkg.ReadLong();
                calledBy = pkg.ReadString();
                roll.Name = Clean(pkg.ReadString());
                roll.Role = Mathf.Clamp(pkg.ReadInt(), 0, 4);
                roll.Level = Mathf.Clamp(pkg.ReadInt(), 1, 30);
                at = pkg.ReadVector3();
            }
            catch (Exception) { return; }
            // A uid must be 1 to 48 characters long.
            if (roll.Uid.Length == 0 || roll.Uid.Length > 48 || TooSoon(sender ^ 23130L, 0.1f)) return;

            if (!fell)
            {
                // A dismissed squad is forgotten on the roll, but only when
                // its owner reports it: matched by player id, or by name where
                // no id is known.
                long id;
                string name;
                Vector3 stands;
                if (!Who(sender, out id, out name, out stands)) return;
                // With an id known, it must equal the squad's owner id. With no id, the peer's
                // name must equal the dismisser text from the packet.
                if (!((id != 0L && id == owner) || (id == 0L && name == calledBy))) return;
                Forget(owner, roll.Uid);
                return;
            }

            // A fall is written to the owner's house nearest to where the body fell. If the owner
            // has no house, nothing is recorded.
            ZDO house = Nearest(HousesOwnedBy(owner), at);
            if (house == null) return;

            // The name is cut to 24 characters, and the day is stamped here on the server, not
            // taken from the packet.
            if (roll.Name.Length > 24) roll.Name = roll.Name.Substring(0, 24);
            roll.Day = Today();
            roll.Fell = true;
            Edit(house, "fell", Line(roll));
        }

        internal static void Ask(ZDOID house)
        {
            if (ZRoutedRpc.instance == null) return;
            var pkg = new ZPackage();
            pkg.Write(house);
            ZRoutedRpc.instance.InvokeRoutedRPC(AskTarget(), AskRpc, pkg);
        }

        /// <summary>
        /// Runs only on the server and is throttled to one list per 0.4 seconds for each sender.
        /// The reply starts with layout number 1, which Read checks before anything else. The cap
        /// sent is worked out from the sender's own house count.
        /// </summary>
        internal static void OnAsk(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null
                || pkg == null || ZRoutedRpc.instance == null || TooSoon(sender, 0.4f)) return;
            // The roll is read from the household's own houses, and each squad
            // is met among its own, so no one is told about another's.
            long id;
            string name;
            Vector3 standingPlace;
            if (!Who(sender, out id, out name, out standingPlace)) return;

            var reply = new ZPackage();
            reply.Write(1);
            reply.Write(_swept && On);
            reply.Write(Needed);
            reply.Write(Get(HousesOf, id));
            reply.Write(Get(OwnedOf, id));
            reply.Write(Cap(Get(HousesOf, id)));

            // Before the first sweep, or with companions off, an empty list is sent and Ready is
            // false.
            var rows = _swept && On ? Gather(id, name) : new List<Row>();
            reply.Write(rows.Count);
            foreach (Row r in rows)
            {
                reply.Write(r.Uid);
                reply.Write(r.Id);
                reply.Write(r.Name);
                reply.Write(r.Role);
                reply.Write(r.Job);
                reply.Write(r.Level);
                reply.Write(r.Health);
                reply.Write(r.Max);
                reply.Write(r.At);
                reply.Write(r.Follow);
                reply.Write(r.Home);
                reply.Write(r.State);
                reply.Write(r.Weapons);
                reply.Write(r.Gear);
                reply.Write(r.Day);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, ListRpc, reply);
        }

        /// <summary>
        /// Builds the rows for one household: a live row for every standing squad, then a fallen or
        /// missing row for each roll entry with no standing body. As a side effect, a standing
        /// squad not yet on any roll is written to the nearest house as seen.
        /// </summary>
        private static List<Row> Gather(long id, string name)
        {
            var rows = new List<Row>();
            List<ZDO> houses = HousesOwnedBy(id);

            // The records of every one of the household's barracks are read
            // together: a squad may be on the roll of any of them, as it is
            // written to the nearest.
            var rolls = new Dictionary<string, Roll>();
            foreach (ZDO house in houses)
            {
                foreach (Roll entry in ReadRoll(house.GetString(RollKey, string.Empty)))
                {
                    Roll have;
                    // Entries are combined across houses with the same rule Apply's merge uses, so
                    // the household shows one record per uid.
                    if (!rolls.TryGetValue(entry.Uid, out have)
                        || (entry.Fell && (!have.Fell || entry.Day > have.Day)))
                        rolls[entry.Uid] = entry;
                }
            }

            var shown = new HashSet<string>();
            foreach (ZDOID cid in CompanionIds)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(cid);
                if (zdo == null || !zdo.IsValid()) continue;
                // A squad is skipped if it is not a companion, was dismissed, belongs to someone
                // else, or has health at or below 0. Missing health reads as 1, so it counts as
                // standing.
                if (!CompanionKeep.IsCompanion(zdo) || CompanionDismiss.WasDismissed(zdo)) continue;
                if (!CompanionDismiss.BelongsTo(zdo, id, name)) continue;
                if (zdo.GetFloat(ZDOVars.s_health, 1f) <= 0f) continue;

                string uid = CompanionLevels.SourceOf(zdo);
                // When two bodies carry the same uid, only the first is listed.
                if (!shown.Add(uid)) continue;

                Vector3 body;
                var row = new Row
                {
                    Uid = uid,
                    Id = zdo.m_uid,
                    Name = zdo.GetString("MP_CompanionName", "?"),
                    Role = Mathf.Clamp(zdo.GetInt("MP_CompanionRole", 0), 0, 4),
                    Job = (int)CompanionJobs.Read(zdo, out body),
                    Level = Mathf.Max(1, zdo.GetInt("MP_CompanionLevel", 1)),
                    Health = zdo.GetFloat(ZDOVars.s_health, -1f),
                    Max = zdo.GetFloat(ZDOVars.s_maxHealth, zdo.GetFloat("MP_MaxHealth", 0f)),
                    At = zdo.GetPosition(),
                    Follow = zdo.GetString(ZDOVars.s_follow, string.Empty),
                    Home = zdo.GetVec3("MP_Home", Vector3.zero) != Vector3.zero,
                    State = Alive,
                    Weapons = zdo.GetInt("MP_CompanionUnarmed", 0),
                    Gear = zdo.GetInt("MP_Loadout", 0)
                };
                rows.Add(row);

                // A squad known for the first time is written to its barracks
                // roll, so the roll is not limited to those that have fallen.
                if (houses.Count > 0 && !rolls.ContainsKey(uid))
                {
                    var entry = new Roll { Uid = uid, Name = row.Name, Role = row.Role, Level = row.Level };
                    Edit(Nearest(houses, row.At), "seen", Line(entry));
                }
            }

            // Squads on the roll that are not standing are shown as fallen or
            // missing.
            foreach (Roll entry in rolls.Values)
            {
                if (shown.Contains(entry.Uid)) continue;
                rows.Add(new Row
                {
                    Uid = entry.Uid,
                    Name = entry.Name,
                    Role = entry.Role,
                    Level = entry.Level,
                    State = entry.Fell ? Fallen : Missing,
                    Day = entry.Day
                });
            }

            // For example, Alive "Bo" comes before Alive "cy" (names compared without case), which
            // comes before Fallen day 9, then Fallen day 4, then Missing "Al".
            rows.Sort(delegate(Row a, Row b)
            {
                int state = a.State.CompareTo(b.State);
                if (state != 0) return state;
                if (a.State == Fallen && a.Day != b.Day) return b.Day.CompareTo(a.Day);
                return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            });
            return rows;
        }

        /// <summary>
        /// One line of the list sent to a client. Rows taken from the roll keep Id as None, Health
        /// as -1 and At as zero.
        /// </summary>
        internal sealed class Row
        {
            internal string Uid = "";
            internal ZDOID Id = ZDOID.None;
            internal string Name = "";
            internal int Role;
            internal int Job;
            internal int Level = 1;
            internal float Health = -1f;
            internal float Max;
            internal Vector3 At;
            internal string Follow = "";
            internal bool Home;
            internal int State;
            internal int Weapons;
            internal int Gear;
            internal int Day;
        }

        /// <summary>
        /// Ready is false when the layout number did not match, or when the server had not yet
        /// swept.
        /// </summary>
        internal sealed class Listing
        {
            internal bool Ready;
            internal bool Needed;
            internal int Houses;
            internal int Owned;
            internal int Cap;
            internal readonly List<Row> Rows = new List<Row>();
        }

        internal static Listing Read(ZPackage pkg)
        {
            var list = new Listing();
            // Fields are read in the exact order OnAsk writes them. Any layout number other than 1
            // gives an empty, not ready listing.
            if (pkg.ReadInt() != 1) return list;
            list.Ready = pkg.ReadBool();
            list.Needed = pkg.ReadBool();
            list.Houses = pkg.ReadInt();
            list.Owned = pkg.ReadInt();
            list.Cap = pkg.ReadInt();
            // At most 256 rows are read, whatever count was sent.
            int count = Mathf.Clamp(pkg.ReadInt(), 0, 256);
            for (int i = 0; i < count; i++)
            {
                list.Rows.Add(new Row
                {
                    Uid = pkg.ReadString(),
                    Id = pkg.ReadZDOID(),
                    Name = pkg.ReadString(),
                    Role = Mathf.Clamp(pkg.ReadInt(), 0, 4),
                    Job = pkg.ReadInt(),
                    Level = pkg.ReadInt(),
                    Health = pkg.ReadSingle(),
                    Max = pkg.ReadSingle(),
                    At = pkg.ReadVector3(),
                    Follow = pkg.ReadString(),
                    Home = pkg.ReadBool(),
                    State = pkg.ReadInt(),
                    Weapons = pkg.ReadInt(),
                    Gear = pkg.ReadInt(),
                    Day = pkg.ReadInt()
                });
            }
            return list;
        }

        internal static void OnList(long sender, ZPackage pkg)
        {
            // Lists are accepted only from the server. A package that fails to read is logged and
            // dropped.
            if (pkg == null || !ConfigSync.FromServer(sender)) return;
            Listing list;
            try { list = Read(pkg); }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not read the barracks list the server sent: " + ex.Message);
                return;
            }
            AdminPanel.BarracksArrived(list);
        }

        /// <summary>One order, to one squad of this household's.</summary>
        internal static void Order(ZDOID house, Row row, int order, string arg)
        {
            // The package layout must match OnOrder's reads: house, roll uid, companion id, order
            // and argument.
            if (row == null || ZRoutedRpc.instance == null) return;
            var send = new ZPackage();
            send.Write(house);
            send.Write(row.Uid ?? string.Empty);
            send.Write(row.Id);
            send.Write(order);
            send.Write(arg ?? string.Empty);
            ZRoutedRpc.instance.InvokeRoutedRPC(AskTarget(), CommandRpc, send);
        }

        /// <summary>An order given from elsewhere than the barracks, such as the
        /// admin panel: no house and no roll id, only the squad itself.</summary>
        internal static void Send(ZDOID companion, int order, string arg)
        {
            if (ZRoutedRpc.instance == null) return;
            var send = new ZPackage();
            send.Write(ZDOID.None);
            send.Write(string.Empty);
            send.Write(companion);
            send.Write(order);
            send.Write(arg ?? string.Empty);
            ZRoutedRpc.instance.InvokeRoutedRPC(AskTarget(), CommandRpc, send);
        }

        /// <summary>
        /// Runs only on the server with companions on. A malformed packet is dropped. Orders are
        /// throttled to one per 0.15 seconds for each sender, on a key separate from lists and
        /// reports.
        /// </summary>
        internal static void OnOrder(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null
                || pkg == null || !On) return;
            ZDOID house;
            string uid;
            ZDOID zdo;
            int order;
            string arg;
            try
            {
                house = pkg.ReadZDOID();
                uid = pkg.ReadString();
                zdo = pkg.ReadZDOID();
                order = pkg.ReadInt();
                arg = pkg.ReadString();
            }
            catch (Exception) { return; }
            if (TooSoon(sender ^ 15420L, 0.15f)) return;
            long id;
            string name;
            Vector3 standing;
            if (!Who(sender, out id, out name, out standing)) return;

            // Forget works on the roll uid, so it also reaches squads that have no body left.
            // Nearby hands its whole argument to Group.
            if (order == OrderForget) { Forget(id, uid); return; }
            if (order == OrderNearby) { Group(sender, id, name, standing, house, arg); return; }

            // The body as it is now, not the list it was given: a squad may have
            // been dismissed since.
            ZDO body = ZDOMan.instance.GetZDO(zdo);
            Handle(sender, id, name, standing, house, body, order, arg, false);
        }

        /// <summary>Carries out one order for one squad. Shared with the group
        /// orders, so each squad of a group obeys exactly as it would on its
        /// own. Refuses, and says why, where refusing is right.</summary>
        private static bool Handle(long sender, long id, string name, Vector3 standing,
            ZDOID houseId, ZDO zdo, int order, string arg, bool quiet)
        {
            if (zdo == null || !zdo.IsValid() || !CompanionKeep.IsCompanion(zdo)
                || CompanionDismiss.WasDismissed(zdo) || !CompanionDismiss.BelongsTo(zdo, id, name))
            {
                if (!quiet) ServerLimits.Tell(sender, "barr_refused_gone", string.Empty);
                return false;
            }

            var at = Vector3.zero;
            switch (order)
            {
                case OrderFollow:
                    // The follow target is always the sender's own name, whatever argument
                    // arrived.
                    arg = name;
                    // Settles alongside, not on top of the player.
                    at = standing + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f)
                        * Vector3.forward * 2.5f;
                    break;
                case OrderHome:
                {
                    // Only a house of the player's own may be given as home.
                    ZDO house = ZDOMan.instance.GetZDO(houseId);
                    if (house == null || !house.IsValid() || !IsHouse(house.GetPrefab())
                        || house.GetLong(ZDOVars.s_creator, 0L) != id)
                    {
                        ServerLimits.Tell(sender, "barr_refused_house", string.Empty);
                        return false;
                    }
                    at = house.GetPosition();
                    // The house's facing is sent along, so the squad is posted
                    // in front of it.
                    arg = Front(house).x.ToString("0.##", CultureInfo.InvariantCulture) + ";"
                        + Front(house).z.ToString("0.##", CultureInfo.InvariantCulture);
                    break;
                }
                case OrderRename:
                    arg = CompanionStyler.CleanName(arg);
                    // A name that cleans down to nothing is refused without a message.
                    if (arg.Length == 0) return false;
                    break;
                case OrderRole:
                {
                    int role;
                    if (!int.TryParse(arg, NumberStyles.Integer, CultureInfo.InvariantCulture, out role)
                        || role < 0 || role > 4) return false;
                    // A healer is allowed only where the option is on.
                    if (role == 4 && (Plugin.HealerCompanion == null
                        || !Plugin.HealerCompanion.Value))
                    {
                        ServerLimits.Tell(sender, "barr_refused_healer", string.Empty);
                        return false;
                    }
                    // A new role counts against the household's limit per kind.
                    int roleCap = Plugin.CompanionLimitPerKind != null ? Plugin.CompanionLimitPerKind.Value : 0;
                    if (roleCap > 0 && OfKind(id, name, role, zdo.m_uid) >= roleCap)
                    {
                        ServerLimits.Tell(sender, "barr_refused_kind", roleCap.ToString(CultureInfo.InvariantCulture));
                        return false;
                    }
                    arg = role.ToString(CultureInfo.InvariantCulture);
                    break;
                }

                case OrderDismiss:
                    // Forgotten on the roll as well, once it is told off.
                    Forget(id, CompanionLevels.SourceOf(zdo));
                    break;

                case OrderArea:
                    if (!AreaOrder(sender, id, name, zdo, ref arg, ref at, quiet)) return false;
                    break;

                case OrderGuard:
                    if (HouseholdControl.TamesOn == false) return false;
                    at = standing;
                    break;

                case OrderStance:
                {
                    int stance;
                    if (HouseholdControl.TamesOn == false
                        || !int.TryParse(arg, NumberStyles.Integer, CultureInfo.InvariantCulture, out stance)
                        || stance < 0 || stance > 2) return false;
                    arg = stance.ToString(CultureInfo.InvariantCulture);
                    break;
                }

                // These need no checks and no argument.
                case OrderStay:
                case OrderRelease:
                    break;

                default:
                    return false;
            }

            Plugin.Log.LogInfo(name + " gave companion " + zdo.GetString("MP_CompanionName", "?")
                + " order " + order + " at a barracks.");
            Dispatch(zdo, order, arg, at);
            return true;
        }

        /// <summary>An area order: checks the marker, its owner and the role
        /// it needs, and turns the argument into the role and the area's kind
        /// for the squad. Refuses, and says why, where it must.</summary>
        private static bool AreaOrder(long sender, long id, string name, ZDO zdo,
            ref string arg, ref Vector3 at, bool quiet)
        {
            if (!WorkAreas.On)
            {
                ServerLimits.Tell(sender, "area_refused_off", string.Empty);
                return false;
            }

            if (string.IsNullOrEmpty(arg))
            {
                // An empty argument leaves the squad without an area.
                at = Vector3.zero;
                arg = string.Empty;
                return true;
            }

            ZDO marker = ZDOMan.instance.GetZDO(WorkAreas.ParseId(arg));
            if (marker == null || !marker.IsValid() || !WorkAreas.IsMarker(marker.GetPrefab()))
            {
                ServerLimits.Tell(sender, "area_refused_gone", string.Empty);
                return false;
            }
            long owner = marker.GetLong(ZDOVars.s_creator, 0L);
            // A marker with no creator is open to everyone, and an admin may use any marker.
            if (owner != 0L && owner != id && !AdminPanel.IsAdmin(sender))
            {
                ServerLimits.Tell(sender, "area_refused_not_yours", string.Empty);
                return false;
            }
            AreaInfo info = WorkAreas.Unpack(marker);
            if (WorkAreas.ForTames(info.Kind))
            {
                // A pasture is for tames, not for squads.
                if (!quiet) ServerLimits.Tell(sender, "area_refused_pasture",
                    zdo.GetString("MP_CompanionName", "?"));
                return false;
            }
            int role = Mathf.Clamp(zdo.GetInt("MP_CompanionRole", 0), 0, 4);
            Role? needed = WorkAreas.RoleFor(info.Kind);
            if (needed.HasValue && (int)needed.Value != role)
            {
                int want = (int)needed.Value;
                if (want == 4 && (Plugin.HealerCompanion == null
                    || !Plugin.HealerCompanion.Value))
                {
                    ServerLimits.Tell(sender, "barr_refused_healer", string.Empty);
                    return false;
                }
                int roleCap = Plugin.CompanionLimitPerKind != null ? Plugin.CompanionLimitPerKind.Value : 0;
                if (roleCap > 0 && OfKind(id, name, want, zdo.m_uid) >= roleCap)
                {
                    ServerLimits.Tell(sender, "barr_refused_kind", roleCap.ToString(CultureInfo.InvariantCulture));
                    return false;
                }
                role = want;
            }
            at = marker.GetPosition();
            // The role and the area's kind go to the squad together.
            arg = role.ToString(CultureInfo.InvariantCulture) + "|" + ((int)info.Kind).ToString(CultureInfo.InvariantCulture);
            return true;
        }

        /// <summary>A whole group's order: every squad of the household within
        /// reach, obeyed exactly as each would be if it were given by hand.
        /// The group is taken now, as a squad may have been dismissed
        /// since.</summary>
        private static void Group(long sender, long id, string name, Vector3 standing,
            ZDOID houseId, string arg)
        {
            // The argument is "order;arg;reach;f", split into at most four parts, so the inner
            // argument cannot contain ';'. For example, "1;;25" is a follow with a radius of 25
            // metres. Nearby, dismiss, rename and forget cannot be given to a group, and fewer
            // than two parts do nothing.
            string[] split = (arg ?? string.Empty).Split(new char[] { ';' }, 4);
            int order;
            if (split.Length < 2 || !int.TryParse(split[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out order)
                || order == OrderNearby || order == OrderDismiss || order == OrderRename || order == OrderForget) return;
            float reach = order == OrderFollow ? CallReach : NearbyReach;
            float asked;
            // A radius asked for is held to 2..80 metres; without one, follow uses 80 metres and
            // every other order uses 40.
            if (split.Length > 2 && float.TryParse(split[2], NumberStyles.Float, CultureInfo.InvariantCulture, out asked))
                reach = Mathf.Clamp(asked, 2f, CallReach);
            bool onlyFollowing = split.Length > 3 && split[3] == "f";
            int done = 0;
            // A copy of the list is walked.
            foreach (ZDOID cid in new List<ZDOID>(CompanionIds))
            {
                ZDO zdo = ZDOMan.instance.GetZDO(cid);
                if (zdo == null || !zdo.IsValid()) continue;
                if (Utils.DistanceXZ(zdo.GetPosition(), standing) > reach) continue;
                if (!CompanionDismiss.BelongsTo(zdo, id, name) || CompanionDismiss.WasDismissed(zdo)) continue;
                // With "f", only squads that follow this player are told.
                if (onlyFollowing && zdo.GetString(ZDOVars.s_follow, string.Empty) != name) continue;
                if (Handle(sender, id, name, standing, houseId, zdo, order, split[1], true)) done++;
            }
            // The count of squads that obeyed goes with the notice, and a count of 0 picks the
            // "none" notice.
            string notice = done > 0
                ? (order == OrderArea ? "area_sent_group" : "house_told_group")
                : onlyFollowing ? "area_none_following" : "house_none_near";
            ServerLimits.Tell(sender, notice, done.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>The flat direction a house faces.</summary>
        private static Vector3 Front(ZDO house)
        {
            // A facing that points almost straight up or down falls back to world forward.
            Vector3 flat = house.GetRotation() * Vector3.forward;
            flat.y = 0f;
            if (flat.sqrMagnitude < 0.01f) flat = Vector3.forward;
            return flat.normalized;
        }

        /// <summary>How many squads of a given kind this household has, other
        /// than the one being changed.</summary>
        private static int OfKind(long id, string name, int role, ZDOID skip)
        {
            int n = 0;
            foreach (ZDOID cid in CompanionIds)
            {
                if (cid == skip) continue;
                ZDO zdo = ZDOMan.instance.GetZDO(cid);
                if (zdo == null || !zdo.IsValid()) continue;
                if (CompanionDismiss.WasDismissed(zdo) || !CompanionDismiss.BelongsTo(zdo, id, name)) continue;
                if (zdo.GetInt("MP_CompanionRole", 0) == role) n++;
            }
            return n;
        }

        /// <summary>
        /// Sends the write to the ZDO's owner by OrderRpc when another peer owns it, or when this
        /// peer owns it and the body is loaded here. That leaves the loaded owner to write the
        /// change on the body. A squad owned here but not loaded is written directly.
        /// </summary>
        private static void Dispatch(ZDO zdo, int order, string arg, Vector3 at)
        {
            // A squad owned by another peer, or loaded here, is ordered through
            // its owner, who writes the change on the body.
            ZNetView instance = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
            if (zdo.HasOwner() && (!zdo.IsOwner() || instance != null))
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(zdo.GetOwner(), zdo.m_uid, OrderRpc, order, arg ?? string.Empty, at);
                return;
            }
            // No one owns it: the server takes it for the write and hands it
            // back, so the write is not lost where ownership has lapsed.
            bool taken = !zdo.HasOwner();
            // The finally block hands ownership back even if Write throws.
            if (taken) zdo.SetOwner(ZDOMan.GetSessionID());
            try { Write(zdo, order, arg, at); }
            finally { if (taken) zdo.SetOwner(0L); }
        }

        /// <summary>
        /// Writes one order's fields on the ZDO. An unknown order, or a role or stance that does
        /// not parse, writes nothing.
        /// </summary>
        internal static void Write(ZDO zdo, int order, string arg, Vector3 at)
        {
            switch (order)
            {
                case OrderFollow:
                    ClearJob(zdo);
                    zdo.Set("MP_AreaAt", Vector3.zero);
                    zdo.Set("MP_Home", Vector3.zero);
                    zdo.Set(ZDOVars.s_follow, arg ?? string.Empty);
                    // The body is lifted 0.3 metres so that it does not start inside the ground.
                    zdo.SetPosition(at + Vector3.up * 0.3f);
                    break;

                case OrderStay:
                    zdo.Set(ZDOVars.s_follow, string.Empty);
                    // A squad with no post and no job takes the place it stands
                    // on as its post.
                    if (zdo.GetVec3("MP_Home", Vector3.zero) == Vector3.zero
                        && CompanionJobs.Read(zdo, out at) == JobKind.None)
                    {
                        zdo.Set("MP_Home", zdo.GetPosition());
                    }
                    break;

                case OrderHome:
                {
                    // Settles in front of its house, not inside it.
                    Vector3 post = SpotNear(at, Facing(arg)) + Vector3.up * 0.3f;
                    ClearJob(zdo);
                    zdo.Set(ZDOVars.s_follow, string.Empty);
                    zdo.Set("MP_Home", post);
                    zdo.SetPosition(post);
                    break;
                }

                case OrderRename:
                    zdo.Set("MP_CompanionName", arg ?? "?");
                    break;

                case OrderRole:
                {
                    int role;
                    if (!int.TryParse(arg, NumberStyles.Integer, CultureInfo.InvariantCulture, out role)) break;
                    zdo.Set("MP_CompanionRole", Mathf.Clamp(role, 0, 4));
                    break;
                }

                case OrderRelease:
                    // A squad with a job drops it and keeps where it stands as
                    // its post.
                    if (CompanionJobs.Read(zdo, out at) == JobKind.None) break;
                    ClearJob(zdo);
                    zdo.Set("MP_Home", zdo.GetPosition());
                    break;

                case OrderDismiss:
                    // The level record is told before the dismissed flag is set.
                    CompanionLevels.Tell(zdo, false);
                    zdo.Set("MP_Dismissed", true);
                    break;

                case OrderArea:
                {
                    ClearJob(zdo);
                    zdo.Set(ZDOVars.s_follow, string.Empty);
                    zdo.Set("MP_AreaAt", at);
                    // A zero position only clears the area, leaving the role, the home and the
                    // patrol as they were.
                    if (at != Vector3.zero)
                    {
                        string[] parts = (arg ?? string.Empty).Split(new char[] { '|' });
                        int role;
                        if (parts.Length != 0
                            && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out role))
                        {
                            zdo.Set("MP_CompanionRole", Mathf.Clamp(role, 0, 4));
                        }
                        zdo.Set("MP_Home", at);
                        zdo.Set(ZDOVars.s_patrolPoint, at);
                        zdo.Set(ZDOVars.s_patrol, true);
                        // The body is set on the ground 1.5 metres east of the marker, not on the
                        // marker itself.
                        zdo.SetPosition(Companion.SafeGround(at + Vector3.right * 1.5f) + Vector3.up * 0.3f);
                    }
                    break;
                }

                case OrderGuard:
                    // The player's place becomes the squad's post, and it
                    // patrols there.
                    ClearJob(zdo);
                    zdo.Set("MP_AreaAt", Vector3.zero);
                    zdo.Set(ZDOVars.s_follow, string.Empty);
                    zdo.Set("MP_Home", at);
                    zdo.Set(ZDOVars.s_patrolPoint, at);
                    zdo.Set(ZDOVars.s_patrol, true);
                    break;

                case OrderStance:
                {
                    int stance;
                    if (!int.TryParse(arg, NumberStyles.Integer, CultureInfo.InvariantCulture, out stance)) break;
                    zdo.Set("MP_Stance", Mathf.Clamp(stance, 0, 2));
                    break;
                }
            }
        }

        /// <summary>
        /// Resets the three job fields together.
        /// </summary>
        private static void ClearJob(ZDO zdo)
        {
            zdo.Set("MP_Job", 0);
            zdo.Set("MP_JobAt", Vector3.zero);
            zdo.Set("MP_JobNeed", string.Empty);
        }

        /// <summary>
        /// Reads "x;z" back from OrderHome. Text that does not parse, or a near-zero vector, gives
        /// world forward. For example, "0.71;0.71" gives about (0.707, 0, 0.707).
        /// </summary>
        internal static Vector3 Facing(string arg)
        {
            string[] parts = (arg ?? string.Empty).Split(new char[] { ';' });
            float x, z;
            if (parts.Length == 2
                && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out z))
            {
                Vector3 flat = new Vector3(x, 0f, z);
                if (flat.sqrMagnitude > 0.01f) return flat.normalized;
            }
            return Vector3.forward;
        }

        /// <summary>A free spot to stand near a place, tried around the given
        /// facing at growing distances; a spot too far above or below the
        /// place, or blocked, is skipped.</summary>
        internal static Vector3 SpotNear(Vector3 centre, Vector3 facing)
        {
            // Up to 32 tries: rings of 2.5, 3.5, 4.5 and 5.5 metres, with 8 angles each.
            Quaternion q = Quaternion.LookRotation(facing.sqrMagnitude > 0.01f ? facing : Vector3.forward);
            for (float reach = 2.5f; reach <= 5.5f; reach += 1f)
            {
                for (int i = 0; i < 8; i++)
                {
                    // For i from 0 to 7 the turns are 0, -45, +45, -90, +90, -135, +135 and -180
                    // degrees, so the spots nearest the front are tried first.
                    float turn = (i % 2 == 0 ? 1f : -1f) * 45f * ((i + 1) / 2);
                    Vector3 ground = Companion.SafeGround(centre + q * Quaternion.Euler(0f, turn, 0f) * Vector3.forward * reach);
                    if (Mathf.Abs(ground.y - centre.y) > 2.5f) continue;
                    // A capsule of radius 0.45 metres, from 0.6 to 1.6 metres above the ground,
                    // must be clear of the block mask.
                    if (Physics.CheckCapsule(ground + Vector3.up * 0.6f, ground + Vector3.up * 1.6f,
                        0.45f, Companion.BlockMask)) continue;
                    return ground;
                }
            }
            // When every try fails, the spot 3.5 metres along the facing is used without any
            // checks.
            return Companion.SafeGround(centre + facing * 3.5f);
        }
    }
}
