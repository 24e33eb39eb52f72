using System;
using System.Text;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// A Work Area Marker or a Work Stone: a Piece with work limits of
    /// its own. Its creator or an administrator may change them, and
    /// the alternate use sends followers or tames to it.
    ///
    /// The area travels with the object on the server and moves with
    /// it when the object is shifted.
    ///
    /// A Work Stone is the same object; the prefab name decides which
    /// it is.
    /// </summary>
    internal sealed class WorkMarker : MonoBehaviour, Hoverable, Interactable
    {
        private ZNetView _nview;
        private Piece _piece;
        private GameObject _ring;
        private CircleProjector _projector;
        private float _nextRing;
        // Unpacking is not free, and drawing and hovering both ask for
        // this, so it is unpacked once per change and no more.
        private AreaInfo _info = new AreaInfo();
        private string _packed;
        private bool _stone;

        internal bool Standing
        {
            get
            {
                // The null check uses Unity's overload, so it is false once the object is
                // destroyed.
                return this != null && _nview != null && _nview.IsValid();
            }
        }
        internal bool Stone { get { return _stone; } }

        /// <summary>Needed by the interaction patch to ask for it.</summary>
        internal ZNetView View { get { return _nview; } }

        internal AreaInfo Info
        {
            get
            {
                ZDO z = _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;
                // Without a live ZDO the last unpacked copy is returned, which starts as a default
                // AreaInfo.
                if (z == null) { return _info; }
                string packed = z.GetString("MP_Area", string.Empty);
                // The cached copy is rebuilt when the stored string changes, when the ZDO id
                // differs (a pooled view reused for another object), or when the object has moved
                // more than 0.05 m, so a shifted marker carries its area along.
                if (packed != _packed || _info.Id != z.m_uid
                    || Vector3.Distance(_info.At, transform.position) > 0.05f)
                {
                    _packed = packed;
                    _info = WorkAreas.Unpack(z);
                    _info.At = transform.position;
                }
                return _info;
            }
        }

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _piece = GetComponent<Piece>();
            // The prefab name decides Stone against Marker, and an ordinal prefix match also
            // accepts clone suffixes.
            _stone = gameObject.name.StartsWith("MP_WorkStone", StringComparison.Ordinal);
            Transform ring = transform.Find("MP_AreaRing");
            if (ring != null)
            {
                _ring = ring.gameObject;
                _projector = _ring.GetComponent<CircleProjector>();
                _ring.SetActive(false);
            }
            // Every live marker registers here and leaves in OnDestroy, so WorkAreas.All holds
            // only instances that have not been destroyed.
            WorkAreas.All.Add(this);
        }

        private void OnDestroy()
        {
            WorkAreas.All.Remove(this);
        }

        // The ring is checked every 0.25 s.
        private void Update()
        {
            if (_ring == null || Time.time < _nextRing) { return; }
            // The next check is scheduled before any early exit below, so the throttle holds
            // whether or not the ring is shown.
            _nextRing = Time.time + 0.25f;
            Player p = Player.m_localPlayer;
            bool show = false;
            if (WorkAreas.On && p != null && Standing)
            {
                float d = Utils.DistanceXZ(p.transform.position, transform.position);
                // Shown while it is looked at, while placing near it, or
                // while it is being edited, sized to the area's radius.
                GameObject hover = p.GetHoverObject();
                bool looked = hover != null && hover.GetComponentInParent<WorkMarker>() == this;
                // Placing counts as near when within the area's radius plus 30 m, measured flat on
                // XZ.
                bool here = p.InPlaceMode() && d < Info.Radius + 30f;
                show = looked || here || AdminPanel.EditingArea(this);
            }
            if (show && _projector != null)
            {
                // The projector radius is in the ring's local space, so it is divided by the
                // ring's world scale; the floor of 0.01 keeps a zero scale from dividing by zero.
                // At scale 2, a 10 m area gives a projector radius of 5.
                float radius = Info.Radius / Mathf.Max(0.01f, _ring.transform.lossyScale.x);
                // Segments are only recomputed when the radius actually changes.
                if (!Mathf.Approximately(_projector.m_radius, radius))
                {
                    _projector.m_radius = radius;
                    // About 2.5 segments per metre, held between 20 and 120; a 10 m area gets 25,
                    // a 60 m one the cap of 120.
                    _projector.m_nrOfSegments = Mathf.Clamp(Mathf.CeilToInt(Info.Radius * 2.5f), 20, 120);
                }
            }
            // The active state is only set when it differs, so an unchanged ring is not toggled
            // every check.
            if (_ring.activeSelf != show) { _ring.SetActive(show); }
        }

        /// <summary>Who may set the area up: whoever put it there, anyone if nobody did, or an admin.</summary>
        internal bool MayEdit(Player player)
        {
            if (player == null || !Standing) { return false; }
            long maker = _piece != null ? _piece.GetCreator() : 0L;
            // A creator id of 0 means no builder was recorded, and then anyone may edit.
            return maker == 0L || maker == player.GetPlayerID() || AdminPanel.LocalAdmin();
        }

        internal void Save(AreaInfo info)
        {
            if (!Standing) { return; }
            // Ownership is claimed first so this client is allowed to write the ZDO.
            _nview.ClaimOwnership();
            _nview.GetZDO().Set("MP_Area", WorkAreas.Pack(info));
            // Clearing the cached string forces the next Info read to unpack what was just stored.
            _packed = null;
        }

        public string GetHoverName()
        {
            return Info.Title;
        }

        public string GetHoverText()
        {
            if (!Standing) { return ""; }
            StringBuilder text = new StringBuilder();
            AreaInfo info = Info;
            text.Append(Loc.T(_stone ? "stone_piece_name" : "area_piece_name"));
            if (!WorkAreas.On)
            {
                text.Append('\n').Append(Loc.T("area_off"));
                return text.ToString();
            }
            text.Append("\n<color=#C8A24A>").Append(info.Title).Append("</color>");
            text.Append('\n').Append(Loc.T("area_hover_kind",
                WorkAreas.KindName(info.Kind), Mathf.RoundToInt(info.Radius)));
            text.Append('\n').Append(Loc.T(info.DayOnly ? "area_hover_day" : "area_hover_always"));
            int companions, tames;
            // Both counts come from one call; only the one matching the area kind is shown.
            companions = WorkAreas.MembersAt(transform.position, out tames);
            if (WorkAreas.ForTames(info.Kind))
            {
                text.Append('\n').Append(Loc.T("area_hover_tames", tames));
            }
            else
            {
                text.Append('\n').Append(Loc.T("area_hover_companions", companions));
            }
            Player local = Player.m_localPlayer;
            if (MayEdit(local))
            {
                string use = Localization.instance != null
                    ? Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] ")
                    : "[E] ";
                string altUse = Localization.instance != null
                    ? Localization.instance.Localize("[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] ")
                    : "[Shift+E] ";
                text.Append('\n').Append(use).Append(Loc.T("area_hover_set_up"));
                text.Append('\n').Append(altUse).Append(Loc.T(
                    WorkAreas.ForTames(info.Kind) ? "area_hover_send_tames" : "area_hover_send_followers"));
            }
            else
            {
                text.Append('\n').Append(Loc.T("area_not_yours"));
            }
            return text.ToString();
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            Player p = user as Player;
            // Only a tap by the local player counts; holding and remote users are ignored.
            if (hold || p == null || p != Player.m_localPlayer || !Standing) { return false; }
            if (!WorkAreas.On)
            {
                p.Message(MessageHud.MessageType.Center, Loc.T("area_off"));
                // True is returned even when refused, so the use counts as handled and a message
                // is shown.
                return true;
            }
            if (!MayEdit(p))
            {
                p.Message(MessageHud.MessageType.Center, Loc.T("area_not_yours"));
                return true;
            }
            if (alt)
            {
                WorkAreas.SendFollowers(p, this);
                return true;
            }
            AdminPanel.OpenArea(this);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        public float GetHoverOffset()
        {
            return 0f;
        }
    }

    [HarmonyLib.HarmonyPatch]
    internal static class WorkAreaPatches
    {
        // A newly built Marker or Stone is given the default area.
        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPatch(typeof(Piece), "SetCreator")]
        private static void FirstSetUp(Piece __instance)
        {
            if (__instance == null || __instance.GetComponent<WorkMarker>() == null) { return; }
            ZNetView z = __instance.GetComponent<ZNetView>();
            // Only the owner writes, so two clients cannot both seed the area.
            if (z == null || !z.IsValid() || !z.IsOwner()) { return; }
            // An area already stored is left alone, so a later SetCreator call never resets
            // settings.
            if (z.GetZDO().GetString("MP_Area", string.Empty).Length > 0) { return; }
            z.GetZDO().Set("MP_Area", WorkAreas.Pack(new AreaInfo()));
        }
    }
}
