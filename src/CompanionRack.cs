using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// A weapon rack that keeps companion gear for each player separately.
    /// The rack is opened like a chest. When a player opens it, that player's
    /// stored gear is laid out in it. When it is closed, the gear is written back
    /// onto the piece's zdo under that player's id, as two zdo values, so the
    /// rack never holds anyone's gear between uses.
    /// </summary>
    internal sealed class CompanionRack : MonoBehaviour
    {
        /// <summary>
        /// Six by three is eighteen slots, and every stored set is packed and loaded at this size,
        /// so changing it reshapes gear already kept on placed racks.
        /// </summary>
        internal const int Width = 6;
        internal const int Height = 3;

        // Whose gear is laid out in the rack right now. Zero when nobody's is.
        internal const string HolderKey = "MP_RackHolder";

        // The players who have gear stored on the rack.
        internal const string UsersKey = "MP_RackUsers";

        // The gear proper, under its owner's id.
        internal const string GearKey = "MP_RackGear_";

        // The container's own save, so the emptied inventory is written out
        // straight away.
        private static readonly Action<Container> SaveContainer =
            SafeAccess.Call<Action<Container>>(typeof(Container), "Save");

        private Container _container;
        private ZNetView _nview;

        private void Awake()
        {
            _container = GetComponent<Container>();
            _nview = GetComponent<ZNetView>();
        }

        /// <summary>
        /// Other code reaches the underlying container through this.
        /// </summary>
        internal Container Box => _container;

        // Opened the way every chest is opened; the gear is laid out once the
        // open is granted.
        internal bool Open(Humanoid user)
        {
            // Refused before a valid zdo exists, since taking out and putting away both read and
            // write the piece's zdo.
            if (_container == null || _nview == null || !_nview.IsValid() || user == null) return false;
            if (!CompanionBarracks.On) return false;
            // Interact only asks for the open; the gear is laid out later, when the open response
            // comes back granted.
            return _container.Interact(user, hold: false, alt: false);
        }

        // ---------------------------------------------------------------- owner

        // The player's own id. Zero before there is a profile, which is never a
        // real owner.
        private static long Me()
        {
            // A zero answer never matches a stored holder, and TakeOut and Store are never reached
            // with it.
            if (Game.instance == null || Game.instance.GetPlayerProfile() == null) return 0L;
            return Game.instance.GetPlayerProfile().GetPlayerID();
        }

        // An inventory is packed the way the game saves one, as base64 text.
        private static string Read(Inventory inventory)
        {
            ZPackage writer = new ZPackage();
            inventory.Save(writer);
            return Convert.ToBase64String(writer.GetArray());
        }

        /// <summary>
        /// The list is comma-separated ids. Blanks, unparsable parts, zero and repeats are dropped,
        /// so "5,,5,0,x,7" reads as 5 and 7.
        /// </summary>
        internal static List<long> Users(ZDO zdo)
        {
            List<long> users = new List<long>();
            foreach (string part in zdo.GetString(UsersKey, string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                long id;
                if (long.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out id) && id != 0L && !users.Contains(id))
                    users.Add(id);
            }
            return users;
        }

        private static void SetUsers(ZDO zdo, List<long> users)
        {
            // Written with invariant digits so that Users can parse the list back on any culture.
            zdo.Set(UsersKey, string.Join(",", users.Select(u => u.ToString(CultureInfo.InvariantCulture)).ToArray()));
        }

        // A load failure is logged and reads as an empty set.
        private static Inventory Stored(ZDO zdo, long id)
        {
            // A fresh inventory of the rack's own size, so a set that is missing or unreadable
            // comes back empty rather than null.
            Inventory gear = new Inventory("", null, Width, Height);
            string packed = zdo.GetString(GearKey + id.ToString(CultureInfo.InvariantCulture), string.Empty);
            if (packed.Length == 0) return gear;
            try { gear.Load(new ZPackage(Convert.FromBase64String(packed))); }
            catch (Exception ex) { Plugin.Log.LogWarning("Could not read the companion gear kept on a weapon rack for " + id + ": " + ex.Message); }
            return gear;
        }

        // An empty inventory clears the entry and takes the player off the
        // list of users.
        private static void Store(ZDO zdo, long id, Inventory inventory)
        {
            string key = GearKey + id.ToString(CultureInfo.InvariantCulture);
            List<long> users = Users(zdo);
            // An emptied set is cleared, not packed, so a player with nothing kept never holds the
            // rack against removal.
            if (inventory.NrOfItems() == 0)
            {
                zdo.Set(key, string.Empty);
                if (users.Remove(id)) SetUsers(zdo, users);
                return;
            }
            zdo.Set(key, Read(inventory));
            // A player is added to the list only once, however often their gear is stored.
            if (!users.Contains(id)) { users.Add(id); SetUsers(zdo, users); }
        }

        // ---------------------------------------------------------------- hooks

        // Writes what is laid out back to its holder and empties the rack.
        internal void PutAway(bool closing)
        {
            if (_container == null || _nview == null || !_nview.IsValid()) return;
            ZDO zdo = _nview.GetZDO();
            // Read before any ownership claim, so a claim cannot change whose gear this is taken
            // to be.
            long holder = zdo.GetLong(HolderKey, 0L);
            Inventory inventory = _container.GetInventory();
            if (inventory == null) return;

            // Nobody ever took gear out, so what is in here was laid down by
            // hand. Whoever is closing it has put it there, and it is theirs.
            if (holder == 0L && closing && inventory.NrOfItems() > 0) holder = Me();
            // A client that does not own the piece only writes back its own gear, and only when
            // closing it; any other case is left to the owner.
            if (!_nview.IsOwner())
            {
                if (!closing || holder == 0L || holder != Me()) return;
                // Ownership is claimed before the zdo writes below, which are meant for the owner.
                _nview.ClaimOwnership();
            }
            if (holder != 0L) Store(zdo, holder, inventory);
            else if (inventory.NrOfItems() > 0)
            {
                // Nothing on the piece names a keeper, so the gear is set down
                // beside the rack.
                Plugin.Log.LogWarning("A weapon rack held gear with nobody's name on it; it is set down beside the rack.");
                Drop(inventory, base.transform.position);
            }
            // The holder is cleared and the box emptied every time, so the rack holds no one's
            // gear between uses.
            zdo.Set(HolderKey, 0L);
            if (inventory.NrOfItems() > 0) inventory.RemoveAll();
            // Saved straight away, so the emptied inventory is written onto the zdo and is not
            // laid out again for the next player.
            SaveContainer?.Invoke(_container);
        }

        internal void TakeOut(long id)
        {
            if (_container == null || _nview == null || !_nview.IsValid() || id == 0L) return;
            // Taken before the holder is read, because PutAway returns early for a client that is
            // not the owner and is not closing.
            if (!_nview.IsOwner()) _nview.ClaimOwnership();
            ZDO zdo = _nview.GetZDO();

            // Whoever had it is handed their lot back first; there is only the
            // one box to lay out in.
            if (zdo.GetLong(HolderKey, 0L) != id) PutAway(false);

            // The stored set is moved into the box and then stored again, now empty, which clears
            // the entry and takes the player off the users list while the gear is out.
            Inventory gear = Stored(zdo, id);
            _container.GetInventory().MoveAll(gear);
            Store(zdo, id, gear);
            // Recorded last, so PutAway knows whose gear this is when the rack closes.
            zdo.Set(HolderKey, id);
            SaveContainer?.Invoke(_container);
        }

        // Whether anyone other than this player has gear laid out in the rack
        // or stored on it.
        internal bool OthersKeepGear(long id)
        {
            if (_nview == null || !_nview.IsValid()) return false;
            ZDO zdo = _nview.GetZDO();
            long holder = zdo.GetLong(HolderKey, 0L);
            // Gear laid out for someone else counts only while the box actually has items in it.
            if (holder != 0L && holder != id && _container != null && _container.GetInventory() != null && _container.GetInventory().NrOfItems() > 0) return true;
            return Users(zdo).Any(u => u != id);
        }

        // The rack is destroyed: everything stored on it is dropped beside it.
        // Owner only.
        internal void DropEverything()
        {
            // Only the owner drops items, so every client running this hook does not spill a copy
            // of the same gear.
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
            ZDO zdo = _nview.GetZDO();
            // Set half a metre up so dropped items do not spawn inside the ground.
            Vector3 at = base.transform.position + Vector3.up * 0.5f;
            foreach (long id in Users(zdo))
            {
                Drop(Stored(zdo, id), at);
                zdo.Set(GearKey + id.ToString(CultureInfo.InvariantCulture), string.Empty);
            }
            zdo.Set(UsersKey, string.Empty);
        }

        private static void Drop(Inventory inventory, Vector3 at)
        {
            // Iterated over a copy, because dropping items and emptying the inventory alter the
            // live list.
            foreach (ItemDrop.ItemData item in inventory.GetAllItems().ToList())
            {
                Vector3 spot = at + UnityEngine.Random.insideUnitSphere * 0.5f;
                ItemDrop.DropItem(item, item.m_stack, spot, UnityEngine.Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            }
            inventory.RemoveAll();
        }

        // ------------------------------------------------------------- helpers

        internal static long Local => Me();
    }

    [HarmonyPatch]
    internal static class CompanionRackPatches
    {
        // The gear only comes out in answer to a granted open.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Container), "RPC_OpenResponse")]
        private static void Fill(Container __instance, bool granted)
        {
            // Only the client that asked for the open, and was granted it, lays out its own gear.
            if (!granted || __instance == null || Player.m_localPlayer == null) return;
            CompanionRack rack = __instance.GetComponent<CompanionRack>();
            if (rack == null) return;
            try { rack.TakeOut(CompanionRack.Local); }
            catch (Exception ex) { Plugin.Log.LogError("The weapon rack could not lay out your companion gear: " + ex); }
        }

        // Closing it writes the gear back, whoever closed it.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Container), nameof(Container.SetInUse))]
        private static void Empty(Container __instance, bool inUse)
        {
            // Only a close is handled; opening is left to Fill.
            if (inUse || __instance == null) return;
            CompanionRack rack = __instance.GetComponent<CompanionRack>();
            if (rack == null) return;
            try { rack.PutAway(true); }
            catch (Exception ex) { Plugin.Log.LogError("The weapon rack could not put your companion gear away: " + ex); }
        }

        // A rack that is destroyed sets down everything stored on it.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Container), "OnDestroyed")]
        private static void Spill(Container __instance)
        {
            CompanionRack rack = __instance != null ? __instance.GetComponent<CompanionRack>() : null;
            if (rack == null) return;
            try { rack.DropEverything(); }
            catch (Exception ex) { Plugin.Log.LogError("The weapon rack could not set down the gear it kept: " + ex); }
        }

        // While gear from another player is still kept in it, the rack cannot
        // be removed.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Piece), nameof(Piece.CanBeRemoved))]
        private static void KeepWhileFull(Piece __instance, ref bool __result)
        {
            // Only a removal that would already be allowed is narrowed; a refusal that is already
            // false stays as it is.
            if (!__result || __instance == null) return;
            CompanionRack rack = __instance.GetComponent<CompanionRack>();
            if (rack == null || !rack.OthersKeepGear(CompanionRack.Local)) return;
            // The local player's own gear does not block removal, because DropEverything sets it
            // down beside the rack.
            __result = false;
            if (Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, Loc.T("barr_rack_others"), 0, null);
        }
    }
}
