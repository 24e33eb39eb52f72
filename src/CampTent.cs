/*
 * Camp tents and the parts they fold into follow a global switch, CampTents.On. When it is off
 * they hide, drop out of the game's comfort set and stop warding, and they come back when it turns
 * on. CampTent rechecks its networked quality and the switch once a second. It shows tier
 * geometry, gives comfort by tier, answers shelter queries and packs on a held interact. CampPart
 * rechecks every three seconds and, for its owner, deletes itself once the tent it points to no
 * longer exists. Both use CampComfort to edit the Piece comfort set and CampHide to turn
 * components off and restore them.
 */
using UnityEngine;

namespace CysaRa.Content;

/// Mounted on every placed camp tent: hover, packing and warding.
internal sealed class CampTent : MonoBehaviour, Hoverable, Interactable {
    /// <summary>
    /// Stays 1 until a valid view supplies a stored value, which is clamped to 1..4.
    /// </summary>
    private int _quality = 1;
    /// <summary>
    /// Starts true, so the first Refresh with the switch off hides the tent, while a switch that is
    /// on needs no work.
    /// </summary>
    private bool _shown = true;
    private float _next;
    private float _holdFrom = -1f; // when the pack hold started
    private bool _warding;
    /// <summary>
    /// Holds only the components this tent turned off, so showing it again never enables ones that
    /// were already off.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<Component> _hid = new();
    private ZNetView _view;
    private Piece _piece;

    internal ZNetView View => _view;
    internal bool Valid => _view != null && _view.IsValid();
    internal int Quality => _quality;
    internal bool Warding => _warding;
    /// <summary>
    /// Reads 0 while the view is invalid.
    /// </summary>
    internal long Owner => Valid ? _view.GetZDO().GetLong(CampTents.OwnerHash, 0L) : 0L;
    internal string OwnerName => Valid ? _view.GetZDO().GetString(CampTents.NameHash, "") : "";

    private void Awake() {
        _view = GetComponent<ZNetView>();
        _piece = GetComponent<Piece>();
        // Paired with the removal in OnDestroy, which keeps CampTents.Tents limited to live
        // components.
        CampTents.Tents.Add(this);
    }

    private void Start() {
        Refresh();
    }

    private void OnDestroy() {
        CampTents.Tents.Remove(this);
        CampTents.Wards.Remove(this);
        CampComfort.Drop(_piece);
    }

    internal void Refresh() {
        if (Valid) {
            // A stored 7 becomes 4 and a stored 0 becomes 1.
            _quality = Mathf.Clamp(_view.GetZDO().GetInt(CampTents.QualityHash, 1), 1, 4);
        }

        bool on = CampTents.On;
        // each tier group shows from quality 2 upwards
        Transform look = transform.Find("MP_CampLook");
        if (look != null) {
            for (int i = 0; i < CampLook.TierGroups.Length; i++) {
                Transform g = look.Find(CampLook.TierGroups[i]);
                if (g != null) {
                    // Group i needs quality i + 2, so quality 3 shows groups 0 and 1 and hides the
                    // rest.
                    g.gameObject.SetActive(_quality >= i + 2);
                }
            }
        }

        // A comfort of 0 while the switch is off also removes the piece from the comfort set.
        CampComfort.Set(_piece, on ? CampTents.Comfort(_quality) : 0);
        // Acts only on a change, so repeated refreshes do not hide the tent again.
        if (_shown != on) {
            _shown = on;
            CampHide.Set(gameObject, on, _hid);
        }

        // Warding is dropped here at once, but it is only switched on from Update.
        if (!on || _quality < 4) {
            SetWarding(false);
        }
    }

    private void SetWarding(bool on) {
        if (_warding == on) {
            return;
        }

        _warding = on;
        if (on) {
            // Guards against a duplicate entry in CampTents.Wards.
            if (!CampTents.Wards.Contains(this)) {
                CampTents.Wards.Add(this);
            }
        } else {
            CampTents.Wards.Remove(this);
        }
    }

    private void Update() {
        float now = Time.time;
        if (now < _next) {
            return;
        }

        _next = now + 1f;
        if (!Valid) {
            return;
        }

        // Compares the clamped stored value, so an out-of-range value that clamps to the current
        // tier does not cause a refresh.
        if (Mathf.Clamp(_view.GetZDO().GetInt(CampTents.QualityHash, 1), 1, 4) != _quality || _shown != CampTents.On) {
            Refresh();
        }

        // Warding needs the switch on, tier 4 and a non-null result from CampTents.Sleeper for
        // this tent.
        SetWarding(CampTents.On && _quality >= 4 && CampTents.Sleeper(this) != null);
    }

    /// Whether a point counts as sheltered by this tent, and how much it covers.
    internal bool Shelter(Vector3 point, out float cover) {
        cover = 0f;
        if (!_shown || !Valid) {
            return false;
        }

        // Local space makes the test follow the tent's position and rotation.
        Vector3 local = transform.InverseTransformPoint(point);
        // Box of half-width 1.65 by 1.7, height -0.6 to 3.05: local (1.0, 1.0, 1.6) is inside and
        // gets cover 1 at quality 2 or above, 0.85 at quality 1.
        if (Mathf.Abs(local.x) < 1.65f && Mathf.Abs(local.z) < 1.7f && local.y > -0.6f && local.y < 3.05f) {
            // inside the fabric walls
            cover = _quality >= 2 ? 1f : 0.85f;
            return true;
        }

        // Tier 2 and above add a canopy cylinder of radius 4.6: local (3, 1, 3) has horizontal
        // distance about 4.24 and gets 0.85.
        if (_quality >= 2 && local.y > -0.6f && local.y < 3.55f) {
            if (new Vector2(local.x, local.z).magnitude < 4.6f) {
                cover = 0.85f; // canopy
                return true;
            }
        }

        return false;
    }

    public string GetHoverText() {
        if (!Valid || !_shown) {
            return "";
        }

        Player player = Player.m_localPlayer;
        // Localize at the end also resolves $KEY_Use in the pack prompt.
        string text = Loc.T("camp_hover_owner", OwnerName) + "\n" + "<color=orange>"
            + CampTents.TierName(_quality) + "</color>";
        if (_quality >= 4) {
            text += "\n" + Loc.T(_warding ? "camp_ward_on" : "camp_ward_rest");
        }

        if (player != null && CampTents.MayPack(this, player)) {
            text += "\n" + "[<color=yellow><b>$KEY_Use</b></color>] " + Loc.T("camp_hover_pack");
        }

        return Localization.instance.Localize(text);
    }

    public string GetHoverName() => CampTents.TierName(_quality);

    public float GetHoverOffset() => 0f;

    public bool Interact(Humanoid user, bool hold, bool alt) {
        // Only the local player can act, and a hidden tent ignores input.
        if (user is not Player player || player != Player.m_localPlayer || !Valid || !_shown) {
            return false;
        }

        // The first press only stamps the start time and shows a message. It never packs.
        if (!hold) {
            _holdFrom = Time.time;
            if (CampTents.MayPack(this, player)) {
                player.Message(MessageHud.MessageType.Center, Loc.T("camp_packing"));
            } else {
                player.Message(MessageHud.MessageType.Center, Loc.T("camp_not_yours", OwnerName));
            }

            return false;
        }

        // A later held call packs once more than 0.9 s have passed. Resetting to -1 means a new
        // press is needed before another attempt.
        if (_holdFrom > 0f && Time.time - _holdFrom > 0.9f) {
            _holdFrom = -1f;
            // Reports success only when CampTents.Pack returns null.
            return CampTents.Pack(this, player) == null;
        }

        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// Attached to every part a camp tent folds into: the hearth, the spit, the bed and the
/// workbench. They stop working while the tent is rolled up.
internal sealed class CampPart : MonoBehaviour {
    internal const int FireKind = 1;
    internal const int SpitKind = 2;
    internal const int BedKind = 3;
    internal const int MendKind = 4;

    /// <summary>
    /// 0 means unset, and Awake then infers the kind from attached components.
    /// </summary>
    public int Kind;
    private int _quality = 1;
    private bool _shown = true;
    /// <summary>
    /// Taken from the Piece in Awake, before Set overwrites m_comfort, so Show can restore the
    /// original value.
    /// </summary>
    private int _comfort;
    /// <summary>
    /// Start of the 20 s grace period in Update.
    /// </summary>
    private float _born;
    private float _next;
    private readonly System.Collections.Generic.HashSet<Component> _hid = new();
    private ZNetView _view;
    private Piece _piece;

    internal int Quality => _quality;
    internal ZDOID Id => _view != null && _view.IsValid() ? _view.GetZDO().m_uid : ZDOID.None;
    /// <summary>
    /// The parent tent's id stored on this part, or None while the view is invalid.
    /// </summary>
    internal ZDOID Tent => _view != null && _view.IsValid() ? _view.GetZDO().GetZDOID("MP_camp_tent") : ZDOID.None;

    private void Awake() {
        _view = GetComponent<ZNetView>();
        _piece = GetComponent<Piece>();
        _comfort = _piece != null ? _piece.m_comfort : 0;
        _born = Time.time;
        if (Kind == 0) {
            Kind = Guess();
        }

        CampTents.Parts.Add(this);
    }

    /// <summary>
    /// Checks run in order and the first match wins. A part with no matching component gets 0.
    /// </summary>
    private int Guess() {
        if (GetComponent<Fireplace>() != null) {
            return FireKind;
        }

        if (GetComponent<CookingStation>() != null) {
            return SpitKind;
        }

        if (GetComponent<Bed>() != null) {
            return BedKind;
        }

        return GetComponent<CraftingStation>() != null ? MendKind : 0;
    }

    private void Start() {
        Refresh();
        CampComfort.Set(_piece, CampTents.On ? _comfort : 0);
        // A part spawned while the switch is off hides at once rather than waiting for Update.
        if (!CampTents.On) {
            Show(false);
        }
    }

    private void OnDestroy() {
        CampTents.Parts.Remove(this);
        CampComfort.Drop(_piece);
    }

    internal void Refresh() {
        if (_view != null && _view.IsValid()) {
            _quality = Mathf.Clamp(_view.GetZDO().GetInt(CampTents.QualityHash, 1), 1, 4);
        }
    }

    internal void Show(bool on) {
        _shown = on;
        CampComfort.Set(_piece, on ? _comfort : 0);
        // Only the owner writes fuel, and only when some is left.
        if (!on && _view != null && _view.IsValid() && _view.IsOwner() && GetComponent<Fireplace>() != null
            && _view.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) > 0f) {
            _view.GetZDO().Set(ZDOVars.s_fuel, 0f); // put the fire out
        }

        CampHide.Set(gameObject, on, _hid);
    }

    private void Update() {
        float now = Time.time;
        if (now < _next) {
            return;
        }

        // Checks every three seconds.
        _next = now + 3f;
        // hidden or the master switch off: show or hide to match the switch
        if (!_shown || !CampTents.On) {
            Show(CampTents.On);
        }

        // an orphaned part deletes itself; the grace period lets the parent claim it first on a fresh spawn
        Player local = Player.m_localPlayer;
        // Deletion is considered only by the owner, 20 s after Awake, with the local player within
        // 40 m.
        if (_view == null || !_view.IsValid() || !_view.IsOwner() || now - _born < 20f || ZDOMan.instance == null
            || local == null || Vector3.Distance(local.transform.position, transform.position) > 40f) {
            return;
        }

        ZDOID parity = Tent;
        // A part with no stored tent id is never deleted here.
        if (!parity.IsNone() && ZDOMan.instance.GetZDO(parity) == null && ZNetScene.instance != null) {
            ZNetScene.instance.Destroy(gameObject); // the tent it folded from is gone for good
        }
    }
}

/// Registers camp pieces as comfort sources and removes them again.
internal static class CampComfort {
    /// <summary>
    /// Reference to Piece's private static comfort set. If it is null, Set only changes m_comfort.
    /// </summary>
    private static readonly HarmonyLib.AccessTools.FieldRef<System.Collections.Generic.HashSet<Piece>> All =
        SafeAccess.StaticFieldRef<System.Collections.Generic.HashSet<Piece>>(typeof(Piece), "s_allComfortPieces");

    internal static void Set(Piece piece, int comfort) {
        if (piece == null) {
            return;
        }

        // m_comfort is set even when the set cannot be reached.
        piece.m_comfort = comfort;
        System.Collections.Generic.HashSet<Piece> list = All?.Invoke();
        if (list != null) {
            if (comfort > 0) {
                list.Add(piece);
            } else {
                list.Remove(piece);
            }
        }
    }

    internal static void Drop(Piece piece) {
        System.Collections.Generic.HashSet<Piece> list = All?.Invoke();
        if (piece != null && list != null) {
            list.Remove(piece);
        }
    }

    /// Whether a piece is held as a comfort source.
    internal static bool Listed(Piece piece) {
        System.Collections.Generic.HashSet<Piece> list = All?.Invoke();
        return piece != null && list != null && list.Contains(piece);
    }
}

/// Hides and restores a camp object's renderers, colliders, lights and sounds, remembering what it hid.
internal static class CampHide {
    /// <summary>
    /// With on true, this enables exactly the recorded components and empties the set. With on
    /// false, it turns off every enabled one, inactive children included, and adds it to the set.
    /// </summary>
    internal static void Set(GameObject root, bool on, System.Collections.Generic.HashSet<Component> hid) {
        if (on) {
            foreach (Component c in hid) {
                if (c is Renderer r) {
                    r.enabled = true;
                } else if (c is Collider col) {
                    col.enabled = true;
                } else if (c is Light l) {
                    l.enabled = true;
                } else if (c is AudioSource a) {
                    // Audio is muted rather than disabled, so restoring unmutes it.
                    a.mute = false;
                }
            }

            hid.Clear();
            return;
        }

        foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true)) {
            if (r.enabled) {
                r.enabled = false;
                hid.Add(r);
            }
        }

        foreach (Collider c in root.GetComponentsInChildren<Collider>(true)) {
            if (c.enabled) {
                c.enabled = false;
                hid.Add(c);
            }
        }

        foreach (Light l in root.GetComponentsInChildren<Light>(true)) {
            if (l.enabled) {
                l.enabled = false;
                hid.Add(l);
            }
        }

        foreach (AudioSource a in root.GetComponentsInChildren<AudioSource>(true)) {
            if (!a.mute) {
                a.mute = true;
                hid.Add(a);
            }
        }
    }
}
