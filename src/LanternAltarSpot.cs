// The plug-in's own LanternAltarSpot, written from its users: the ring altar's behaviour where it stands.
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// On the ring altar (LanternAltar). Its owner watches who comes near: a player who is neither freed
    /// nor has claimed his ring here raises a band of guards led by a Greydwarf_Elite; when the band
    /// has fallen, the players standing by are freed and the guard list is cleared. A freed player's
    /// use takes one ring (the altar's owner moves him from the freed to the claimed list, over
    /// MP_LanternAltar_Take) and marks him in this world; nothing is given while the altar sleeps, is
    /// guarded, or to one who has his ring.
    /// </summary>
    public sealed class LanternAltarSpot : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Within Watch (20 m), a living player who is neither freed nor claimed raises a band.
        /// Witness (40 m) is the radius used when the band's fall is seen, so anyone up to twice
        /// that distance is freed.
        /// </summary>
        private const float Watch = 20f;
        private const float Witness = 40f;
        /// <summary>
        /// Update does its work at most once a second.
        /// </summary>
        private const float Every = 1f;
        /// <summary>
        /// Five guards stand 6 m from the altar on a circle, 2π/5 (72°) apart. Entry 0, the elite,
        /// stands at angle 0.
        /// </summary>
        private static readonly string[] Band = { "Greydwarf_Elite", "Greydwarf", "Greydwarf", "Greydwarf_Shaman", "Greydwarf" };

        private ZNetView _view;
        private float _nextLook;
        private readonly List<Player> _near = new List<Player>();

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            // Take is registered on every peer whose view is valid, but it acts only on the owner.
            if (_view != null && _view.IsValid()) _view.Register<long>(LanternAltar.TakeRpc, Take);
        }

        /// <summary>
        /// Null while the view is missing or invalid. Every caller checks it before touching the
        /// altar's lists.
        /// </summary>
        private ZDO Zdo => _view != null && _view.IsValid() ? _view.GetZDO() : null;

        private void Update()
        {
            if (Time.time < _nextLook) return;
            _nextLook = Time.time + Every;
            ZDO zdo = Zdo;
            // Only the owner of the altar's object watches, so one peer raises and frees for
            // everyone. Nothing happens while the ring is off or the altar sleeps.
            if (zdo == null || !_view.IsOwner() || !LanternRing.On || LanternAltar.Asleep) return;
            string guards = zdo.GetString(LanternAltar.GuardsHash, "");
            if (!string.IsNullOrEmpty(guards))
            {
                // While any listed guard still exists, the altar neither frees nor raises a new
                // band.
                if (AnyStanding(guards)) return;
                // The band has fallen: whoever stood by is freed.
                List<long> freed = LanternAltar.Ids(zdo, LanternAltar.FreedHash);
                List<long> claimed = LanternAltar.Ids(zdo, LanternAltar.ClaimedHash);
                // GetPlayersInRange adds to the list, so the shared list is emptied first.
                _near.Clear();
                Player.GetPlayersInRange(transform.position, Witness, _near);
                foreach (Player player in _near)
                {
                    long id = player.GetPlayerID();
                    // Claimed players are never freed again, which keeps each player to one ring.
                    // Id 0 is skipped.
                    if (id != 0L && !claimed.Contains(id) && !freed.Contains(id)) freed.Add(id);
                }
                LanternAltar.SetIds(zdo, LanternAltar.FreedHash, freed);
                // Emptying the guard list ends the guarded state. The next look goes to
                // NewcomerNear.
                zdo.Set(LanternAltar.GuardsHash, "");
                return;
            }
            if (NewcomerNear(zdo)) Raise(zdo);
        }

        /// <summary>
        /// Parses "user:id" pairs; for example "12:34;12:35" gives ZDOID(12,34) and ZDOID(12,35).
        /// Malformed entries are skipped. If no entry names a valid ZDO, the band counts as fallen.
        /// </summary>
        private static bool AnyStanding(string guards)
        {
            foreach (string one in guards.Split(';'))
            {
                string[] pair = one.Split(':');
                if (pair.Length != 2 || !long.TryParse(pair[0], out long user) || !uint.TryParse(pair[1], out uint id)) continue;
                ZDO guard = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(new ZDOID(user, id)) : null;
                if (guard != null && guard.IsValid()) return true;
            }
            return false;
        }

        // Someone near who has neither been freed here nor taken his ring.
        private bool NewcomerNear(ZDO zdo)
        {
            List<long> freed = LanternAltar.Ids(zdo, LanternAltar.FreedHash);
            List<long> claimed = LanternAltar.Ids(zdo, LanternAltar.ClaimedHash);
            _near.Clear();
            Player.GetPlayersInRange(transform.position, Watch, _near);
            foreach (Player player in _near)
            {
                long id = player.GetPlayerID();
                // Dead players do not raise a band.
                if (id != 0L && !player.IsDead() && !freed.Contains(id) && !claimed.Contains(id)) return true;
            }
            return false;
        }

        private void Raise(ZDO zdo)
        {
            if (ZNetScene.instance == null) return;
            var ids = new List<string>();
            for (int i = 0; i < Band.Length; i++)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(Band[i]);
                if (prefab == null) continue;
                // For example, i = 2 gives 4π/5 ≈ 2.51 rad, the third point on the circle.
                float angle = i * Mathf.PI * 2f / Band.Length;
                Vector3 at = transform.position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 6f;
                // Snaps to the solid ground when there is any. Otherwise the guard keeps the
                // altar's height.
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out float ground)) at.y = ground;
                // Each guard faces the altar.
                GameObject made = Instantiate(prefab, at, Quaternion.LookRotation(transform.position - at));
                ZNetView view = made.GetComponent<ZNetView>();
                // A guard without a valid view is spawned but not listed, so it does not hold the
                // altar guarded.
                if (view == null || !view.IsValid()) continue;
                ZDOID uid = view.GetZDO().m_uid;
                ids.Add(uid.UserID.ToString(CultureInfo.InvariantCulture) + ":" + uid.ID.ToString(CultureInfo.InvariantCulture));
            }
            // When nothing could be spawned, nothing is stored, and the next look tries again.
            if (ids.Count == 0) return;
            zdo.Set(LanternAltar.GuardsHash, string.Join(";", ids.ToArray()));
            // Records when the band rose, in network time when ZNet is up.
            zdo.Set(LanternAltar.WaveHash, (float)(ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time));
        }

        // On the altar's owner: a freed player takes his ring.
        private void Take(long sender, long id)
        {
            ZDO zdo = Zdo;
            if (zdo == null || !_view.IsOwner() || LanternAltar.Asleep || !LanternRing.On) return;
            List<long> freed = LanternAltar.Ids(zdo, LanternAltar.FreedHash);
            // Remove fails when the id is not freed, so a repeated or unearned request changes
            // nothing.
            if (!freed.Remove(id)) return;
            List<long> claimed = LanternAltar.Ids(zdo, LanternAltar.ClaimedHash);
            if (!claimed.Contains(id)) claimed.Add(id);
            LanternAltar.SetIds(zdo, LanternAltar.FreedHash, freed);
            LanternAltar.SetIds(zdo, LanternAltar.ClaimedHash, claimed);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only the local player's own single press counts; holding the use key does nothing.
            if (hold || !(user is Player player) || player != Player.m_localPlayer) return false;
            ZDO zdo = Zdo;
            if (zdo == null || !LanternRing.On) return false;
            if (LanternAltar.Asleep)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("lantern_altar_asleep"));
                return false;
            }
            if (!string.IsNullOrEmpty(zdo.GetString(LanternAltar.GuardsHash, "")))
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("lantern_altar_guarded"));
                return false;
            }
            long id = player.GetPlayerID();
            // Either the world mark on the player or the altar's claimed list refuses a second
            // ring.
            if (LanternAltar.Marked(player) || LanternAltar.Ids(zdo, LanternAltar.ClaimedHash).Contains(id))
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("lantern_altar_taken"));
                return false;
            }
            if (!LanternAltar.Ids(zdo, LanternAltar.FreedHash).Contains(id))
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("lantern_altar_prove"));
                return false;
            }
            GameObject ring = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(LanternRing.GreenName) : null;
            ItemDrop drop = ring != null ? ring.GetComponent<ItemDrop>() : null;
            if (drop == null) return false;
            // A clone of the prefab's item data is added, so the prefab's own copy is not the one
            // placed in the inventory.
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = ring;
            item.m_stack = 1;
            // With a full inventory nothing is sent or marked, so the player can try again.
            if (!player.GetInventory().AddItem(item))
            {
                player.Message(MessageHud.MessageType.Center, "$inventory_full");
                return false;
            }
            // The ring is already in the inventory here. The RPC asks the owner to move this id
            // from freed to claimed, and the local mark is set either way.
            _view.InvokeRPC(LanternAltar.TakeRpc, id);
            player.m_customData[LanternAltar.Mark()] = "1";
            player.Message(MessageHud.MessageType.Center, Loc.T("lantern_altar_given"));
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        public string GetHoverName() => Loc.T("lantern_altar_name");

        /// <summary>
        /// The states are checked in the same order as Interact, so the hover shows what a use
        /// would do.
        /// </summary>
        public string GetHoverText()
        {
            string text = GetHoverName();
            ZDO zdo = Zdo;
            Player player = Player.m_localPlayer;
            if (zdo == null || player == null || !LanternRing.On) return text;
            long id = player.GetPlayerID();
            string state;
            if (LanternAltar.Asleep) state = Loc.T("lantern_altar_asleep");
            else if (!string.IsNullOrEmpty(zdo.GetString(LanternAltar.GuardsHash, ""))) state = Loc.T("lantern_altar_guarded");
            else if (LanternAltar.Marked(player) || LanternAltar.Ids(zdo, LanternAltar.ClaimedHash).Contains(id)) state = Loc.T("lantern_altar_taken");
            else if (LanternAltar.Ids(zdo, LanternAltar.FreedHash).Contains(id)) state = "[<color=yellow><b>$KEY_Use</b></color>] " + Loc.T("lantern_altar_take");
            else state = Loc.T("lantern_altar_prove");
            return text + "\n" + state;
        }
    }
}
