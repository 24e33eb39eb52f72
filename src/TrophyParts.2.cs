using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using TMPro;
using UnityEngine;

// Trophy stands and racks: how a trophy is fitted, its name plate, and the
// rack's extra trophy slots.
namespace CysaRa.Content
{
    // Shared by the keepsake displays and the rack pieces: one place that knows
    // how big a trophy is.
    internal static class TrophyFit
    {
        // How far the keepsake is sunk into its base.
        internal const float KeepsakeSink = 0.06f;

        // A trophy fills its slot, but is never grown past this much of its
        // own size.
        internal const float RackGrow = 1.5f;

        // The slot's air: its height off the rail, how far the hanging trophy
        // may reach back off the wall and out toward the room, and the share of
        // the slot spacing its width may take.
        internal const float RackHeight = 0.50f;
        internal const float RackBack = 0.13f;
        internal const float RackFore = 0.17f;
        internal const float RackGap = 0.9f;

        // Every visible mesh under a piece, still counting the seating turn, as a
        // box measured from the piece's own axes. True when there is a mesh.
        internal static bool Box(Transform frame, GameObject shown, out Bounds box)
        {
            // The box stays empty and the result false when nothing under the piece has a mesh;
            // callers then leave the trophy where it is.
            box = new Bounds();
            bool any = false;
            Vector3 low = Vector3.one * float.MaxValue;
            Vector3 high = Vector3.one * float.MinValue;
            // One shared list, so each call allocates nothing; this is not reentrant and must stay
            // on the main thread.
            Seen.Clear();
            shown.GetComponentsInChildren(false, Seen);
            foreach (Renderer look in Seen)
            {
                // Particles, trails and lines are no part of the trophy's size.
                if (look == null || !look.enabled || look.forceRenderingOff
                    || look is ParticleSystemRenderer || look is TrailRenderer || look is LineRenderer)
                {
                    continue;
                }
                Mesh mesh = null;
                if (look is SkinnedMeshRenderer skinned) mesh = skinned.sharedMesh;
                else { MeshFilter filter = look.GetComponent<MeshFilter>(); mesh = filter != null ? filter.sharedMesh : null; }
                if (mesh == null) continue;
                Bounds local = mesh.bounds;
                // All eight corners of the mesh's own box are carried into the frame's axes, so a
                // turned or scaled mesh still gets a box that holds it whole, if a little larger
                // than the mesh itself.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = local.center + Vector3.Scale(local.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    // Mesh corner to world, then world to frame: the result counts every parent's
                    // turn and scale between the mesh and the frame.
                    Vector3 p = frame.InverseTransformPoint(look.transform.TransformPoint(corner));
                    low = Vector3.Min(low, p);
                    high = Vector3.Max(high, p);
                }
                any = true;
            }
            Seen.Clear();
            // Without any mesh the box stays at its default, since low and high still hold the
            // float extremes.
            if (any) box.SetMinMax(low, high);
            return any;
        }

        // The turn that lays a keepsake's trophy onto its plate.
        internal static readonly Quaternion HangTurn = new Quaternion(0f, 0.70710677f, 0.70710677f, 0f);

        private static readonly List<Renderer> Seen = new List<Renderer>();

        // Lays the keepsake's trophy on its base: turned, centred over the base
        // and sunk a little into it.
        internal static void Keepsake(Transform attach, Transform shown)
        {
            // The attach point is reset first, so the bounds below are measured from a clean frame
            // and repeated calls give the same result.
            attach.localPosition = Vector3.zero;
            attach.localRotation = Quaternion.identity;
            attach.localScale = Vector3.one;
            shown.localPosition = Vector3.zero;
            shown.localRotation = HangTurn;
            // The turn is set before measuring, so the box is the trophy as it will lie. Shifting
            // by minus the centre on x and z and minus min.y lifts the trophy's lowest point to
            // the base, then KeepsakeSink pushes it 0.06 down into it.
            if (Box(attach, shown.gameObject, out Bounds b))
                shown.localPosition = new Vector3(-b.center.x, -b.min.y - KeepsakeSink, -b.center.z);
        }

        // The keepsake base's poses, built from the trophy's own bounds: laid
        // flat or standing tall. Each pose is a lift followed by a turn.
        internal static Vector3[] KeepsakePoses(Transform attach, GameObject shown)
        {
            // With no mesh there are no poses at all, and the empty array stands for that.
            if (!Box(attach, shown, out Bounds b)) return new Vector3[0];
            // Laid flat means turned -90 about x, which puts the trophy's own z where its height
            // was, so the lift uses min.z and the depth offset uses centre.y. Each lift clears the
            // base by 0.03.
            Vector3 flat = new Vector3(0f, -b.min.z + 0.03f, b.center.y);
            Vector3 tall = new Vector3(0f, -b.min.y + 0.03f, 0f);
            // Pairs of lift then turn: flat with its -90 turn, tall with no turn.
            return new[] { flat, new Vector3(-90f, 0f, 0f), tall, Vector3.zero };
        }

        // A slot's room, in the bracket's own axes.
        internal static Bounds RackRoom(Vector3 seat, float spacing) => new Bounds(
            new Vector3(seat.x, seat.y + RackHeight * 0.5f, seat.z + (RackFore - RackBack) * 0.5f),
            new Vector3(spacing * RackGap, RackHeight, RackBack + RackFore));

        // The hover box is a little larger than the room, below, in front and
        // behind, so it still hugs the hanging trophy.
        internal static Bounds RackHover(Vector3 seat, float spacing)
        {
            // The hover box is 96% of the spacing wide, against 90% for the room, so neighbouring
            // hover boxes do not overlap.
            float width = spacing * 0.96f;
            float bottom = seat.y - 0.12f, top = seat.y + RackHeight;
            float back = seat.z - RackBack - 0.02f, fore = seat.z + RackFore + 0.03f;
            return new Bounds(
                new Vector3(seat.x, (bottom + top) * 0.5f, (back + fore) * 0.5f),
                new Vector3(width, top - bottom, fore - back));
        }

        // The narrowest gap between the slots in a row.
        internal static float Spacing(Vector3[] seats)
        {
            float narrowest = float.MaxValue;
            for (int i = 0; i < seats.Length; i++)
                for (int j = i + 1; j < seats.Length; j++)
                {
                    float gap = Mathf.Abs(seats[i].x - seats[j].x);
                    // Seats closer than 0.05 across count as the same column and give no gap.
                    if (gap > 0.05f) narrowest = Mathf.Min(narrowest, gap);
                }
            // With fewer than two seats, or every seat in one column, the spacing falls back to
            // 0.5.
            return narrowest != float.MaxValue ? narrowest : 0.5f;
        }

        // Scales a trophy to fit its room, at most by the given growth, and
        // slides it onto the room's centre and floor. Returns the scale used.
        internal static float Seat(Transform frame, Transform shown, Bounds room, float grow)
        {
            if (!Box(frame, shown.gameObject, out Bounds fit)) return 1f;
            // The scale starts at the growth cap and only shrinks: the smallest ratio of room to
            // trophy over the three axes wins. For a 0.4 tall trophy in a 0.5 room with a cap of
            // 1.5, height allows 1.25, so the scale is at most 1.25.
            float scale = grow;
            for (int axis = 0; axis < 3; axis++)
                if (fit.size[axis] > 0.001f) scale = Mathf.Min(scale, room.size[axis] / fit.size[axis]);
            // The trophy's pivot in frame axes; scaling shown.localScale grows the mesh about this
            // point, so the box's new centre follows from it.
            Vector3 pivot = frame.InverseTransformPoint(shown.position);
            // The box scales about the pivot; the nudge then centres it across
            // and in depth and sets its bottom on the room's floor.
            Vector3 centre = pivot + (fit.center - pivot) * scale;
            Vector3 after = fit.size * scale;
            Vector3 nudge = new Vector3(
                room.center.x - centre.x,
                room.min.y - (centre.y - after.y * 0.5f),
                room.center.z - centre.z);
            // The scale multiplies the current one: calling Seat again on a trophy already seated
            // grows or shrinks it further.
            shown.localScale *= scale;
            shown.position = frame.TransformPoint(pivot + nudge);
            return scale;
        }
    }

    // The plate is the trophy's own name and who took it: nothing left to read
    // once the trophy is lifted off.
    internal sealed class TrophyPlate : MonoBehaviour
    {
        private ItemStand _stand;
        private TextMeshProUGUI _text;
        private GameObject _canvas;
        private string _shown;
        // Where the plate sits, in the piece's own axes.
        public Vector3 Plate;

        // The plate's facing, as a turn about the up axis.
        public float Front;
        public float Width = 0.26f, Height = 0.065f;

        // The specimen plaque: just the beast's name in one line.
        public bool OneLine;

        private void Start()
        {
            _stand = GetComponentInChildren<ItemStand>();
            // With no graphics there is nothing to draw the plate on, so none is built and no
            // refresh is scheduled.
            if (VetrLooks.Headless()) return;  // needs a canvas
            ZNetView view = GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return;
            Build();
            // A random first delay spreads the refreshes of many plates loaded together over
            // different frames.
            InvokeRepeating(nameof(Tick), UnityEngine.Random.Range(0.3f, 1.2f), 2f);
        }

        private void Build()
        {
            _canvas = new GameObject("mp_trophy_plate", typeof(RectTransform));
            _canvas.layer = gameObject.layer;
            _canvas.transform.SetParent(transform, false);
            Canvas canvas = _canvas.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            RectTransform rect = _canvas.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            // The canvas is laid out in units of a thousandth of a metre, then scaled by 0.001, so
            // a 0.26 by 0.065 plate is 260 by 65 units; this keeps the text sharp at its small
            // size.
            rect.sizeDelta = new Vector2(Width * 1000f, Height * 1000f);
            _canvas.transform.localScale = Vector3.one * 0.001f;

            GameObject textObject = new GameObject("text", typeof(RectTransform));
            // Kept inactive while its parts are set up, and turned on only once font, size and
            // colour are in place.
            textObject.SetActive(false);
            textObject.layer = gameObject.layer;
            textObject.transform.SetParent(_canvas.transform, false);
            RectTransform textRect = textObject.GetComponent<RectTransform>();
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = new Vector2(6f, 2f);
            textRect.offsetMax = new Vector2(-6f, -2f);
            _text = textObject.AddComponent<TextMeshProUGUI>();
            // The font is borrowed from the game's sign so the plate matches it; without a sign
            // prefab the text keeps TextMeshPro's own default.
            TextMeshProUGUI source = PrefabManager.Instance.GetPrefab("sign")?.GetComponent<Sign>()?.m_textWidget;
            if (source != null)
            {
                _text.font = source.font;
                _text.fontSharedMaterial = source.fontSharedMaterial;
            }
            _text.enableAutoSizing = true;
            _text.fontSizeMin = 6f;
            // The largest size is a share of the plate height: for 65 units, 52 for one line, or
            // about 27 so a second line fits.
            _text.fontSizeMax = Height * 1000f * (OneLine ? 0.8f : 0.42f);
            // One line for the specimen plaque, wrapped lines otherwise; a line
            // too long takes a smaller size rather than running past the edge.
            _text.textWrappingMode = OneLine ? TextWrappingModes.NoWrap : TextWrappingModes.Normal;
            _text.alignment = TextAlignmentOptions.Center;
            // A parchment tint, so the engraving reads as such.
            _text.color = new Color(0.96f, 0.88f, 0.66f, 1f);
            _text.raycastTarget = false;
            _text.text = "";
            textObject.SetActive(true);
            Move(Plate);
        }

        // Re-seats the plate on the given spot, facing along Front.
        internal void Move(Vector3 plate)
        {
            Plate = plate;
            // Before Build there is no canvas; the spot is only stored, and Build uses it.
            if (_canvas == null) return;
            // The canvas is turned half a circle from Front, since a world-space canvas shows its
            // face toward its own back, and it is set 0.004 forward along Front so the text sits
            // just off the surface.
            Quaternion facing = Quaternion.Euler(0f, Front + 180f, 0f);
            _canvas.transform.localRotation = facing;
            _canvas.transform.localPosition = plate
                + Quaternion.Euler(0f, Front, 0f) * new Vector3(0f, 0f, 0.004f);
        }

        // The periodic refresh, only while a player is near.
        private void Tick()
        {
            // Plates far from every player keep their old text; a near player sees any change
            // within the two-second period.
            if (!VetrLooks.Near(transform.position, 30f)) return;
            Refresh();
        }

        internal void Refresh()
        {
            if (_text == null || _stand == null) return;
            ZNetView view = TrophyDisplays.View(_stand);
            if (view == null || !view.IsValid()) return;
            ZDO zdo = view.GetZDO();
            int item = zdo.GetInt(ZDOVars.s_item, 0);
            string line = "";
            if (item != 0)
            {
                // The trophy's creature, else the trophy's own name.
                string great = TrophyDisplays.CreatureOf(item, out string name);
                string subject = string.IsNullOrEmpty(great) ? (name ?? "") : great;
                string creature = Localization.instance != null ? Localization.instance.Localize(subject) : subject;
                string by = zdo.GetString("MP_TrophyBy", "");
                int day = zdo.GetInt("MP_TrophyDay", 0);
                line = "<b>" + creature + "</b>";
                if (!OneLine && !string.IsNullOrEmpty(by))
                    line += "\n<size=70%>" + Loc.T("trophydisplay_plate_by", by, day) + "</size>";
            }
            // The text is only written when the line changes, since each write makes TextMeshPro
            // lay the text out again.
            if (line != _shown) { _shown = line; _text.text = line; }
        }
    }

    // A slot on a trophy rack. Slot 1 is the piece itself and the other slots are
    // made next to it.
    internal sealed class TrophySlot : MonoBehaviour
    {
        internal static readonly List<TrophySlot> All = new List<TrophySlot>();
        internal int Index;          // 1..4, left to right
        private ZNetView _view;
        private Piece _rack;

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            if (_view == null || !_view.IsValid()) return;
            All.Add(this);
            // A slot loaded from a save reads its number from its record; 0 means it has not been
            // set yet, and it is placed only once Set gives it one.
            Index = _view.GetZDO().GetInt("MP_TrophySlot", 0);
            if (Index > 0) Place();
        }

        private void OnDestroy() => All.Remove(this);

        internal void Set(int index, ZDOID rack)
        {
            Index = index;
            if (_view != null && _view.IsValid())
            {
                _view.GetZDO().Set("MP_TrophySlot", index);
                _view.GetZDO().Set("MP_TrophyRack", rack);
            }
            Place();
        }

        private void Place()
        {
            // Clamped so any stored number still picks one of the four seats: 0 or less takes seat
            // 0, 5 or more takes seat 3.
            int seat = Mathf.Clamp(Index - 1, 0, 3);
            Vector3 hang = TrophyDisplays.RackAttach[seat];
            Quaternion body = Quaternion.Euler(0f, TrophyDisplays.RackFront, 0f);
            Transform attach = transform.Find("mp_trophy_attach");
            if (attach != null) attach.localPosition = hang;
            Transform drop = transform.Find("mp_trophy_drop");
            // The drop point is 0.2 up and 0.35 out in front of the hanging spot, turned with the
            // rack's front.
            if (drop != null) drop.localPosition = hang + body * new Vector3(0f, 0.2f, 0.35f);
            TrophyDisplays.Hover(gameObject, seat);
            GetComponent<TrophyPlate>()?.Move(TrophyDisplays.RackPlate[seat]);
            Piece rack = RackPiece();
            if (rack != null) Fit(rack.transform);
        }

        internal void Fit(Transform rack)
        {
            // A slot copies its rack's scale, so a scaled rack keeps its slots lined up with it.
            if (rack != null && transform.localScale != rack.localScale) transform.localScale = rack.localScale;
        }

        internal Piece RackPiece()
        {
            // Once found, the rack is kept; a rack destroyed later reads as null through Unity's
            // equality.
            if (_rack != null) return _rack;
            if (_view == null || !_view.IsValid() || ZNetScene.instance == null) return null;
            TrophyRack found = null;
            ZDOID id = _view.GetZDO().GetZDOID("MP_TrophyRack");
            if (id != ZDOID.None)
            {
                GameObject instance = ZNetScene.instance.FindInstance(id);
                found = instance != null ? instance.GetComponent<TrophyRack>() : null;
                // A stored id whose rack now stands elsewhere is not trusted, and the search falls
                // back to position.
                if (found != null && !TrophyRack.Same(found.transform.position, transform.position)) found = null;
            }
            if (found == null) found = TrophyRack.At(transform.position);
            _rack = found != null ? found.GetComponent<Piece>() : null;
            return _rack;
        }
    }

    // A marker component for a trophy seated on a slot.
    internal sealed class TrophySeated : MonoBehaviour { }

    // A trophy rack: its owner makes three extra slots beside it once, and they
    // are cleared again when the rack comes down. A slot finds its rack by the
    // stored id or, failing that, by position: a spot holds one rack.
    internal sealed class TrophyRack : MonoBehaviour
    {
        // Instance positions drift a little over a save and a reload, so "the
        // same spot" is a small area rather than an exact point.
        private const float SameSpot = 0.15f;

        private static readonly List<TrophyRack> All = new List<TrophyRack>();
        private ZNetView _view;

        internal static bool Same(Vector3 a, Vector3 b) => (a - b).sqrMagnitude <= SameSpot * SameSpot;

        internal static TrophyRack At(Vector3 position)
        {
            TrophyRack found = null;
            // Only racks within SameSpot count, and the nearest of them wins.
            float best = SameSpot * SameSpot;
            // Walks backward so entries can be removed during the loop.
            for (int i = All.Count - 1; i >= 0; i--)
            {
                TrophyRack rack = All[i];
                if (rack == null) { All.RemoveAt(i); continue; }   // gone, leave no entry behind
                float sq = (rack.transform.position - position).sqrMagnitude;
                if (sq <= best) { found = rack; best = sq; }
            }
            return found;
        }

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            if (_view == null || !_view.IsValid()) return;
            All.Add(this);
            // When the rack comes down, its slots go with it.
            WearNTear wear = GetComponent<WearNTear>();
            if (wear != null) wear.m_onDestroyed += Gone;
            Piece piece = GetComponent<Piece>();
            // Slots already loaded take on the rack's scale at once...
            foreach (TrophySlot slot in TrophySlot.All)
                if (slot != null && TrophyRack.Same(slot.transform.position, transform.position)
                    && slot.RackPiece() == piece) slot.Fit(transform);
            // ...and a rack without slots has its owner make them.
            InvokeRepeating(nameof(Check), 1f, 5f);
        }

        private void OnDestroy() => All.Remove(this);

        private void Check()
        {
            if (_view == null || !_view.IsValid()) { CancelInvoke(nameof(Check)); return; }
            ZDO zdo = _view.GetZDO();
            // Once a rack's slots are marked made, no one checks again, owner or not.
            if (zdo.GetInt("MP_TrophySlots", 0) != 0) { CancelInvoke(nameof(Check)); return; }
            // Only the owner spawns slots; the others keep checking, since ownership may pass to
            // them later.
            if (!_view.IsOwner()) return;          // keep checking: an owner may hand over
            CancelInvoke(nameof(Check));
            Spawn(zdo);
        }

        private void Spawn(ZDO zdo)
        {
            GameObject slot = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("MP_TrophyRackSlot") : null;
            if (slot == null) return;              // no slot prefab: the plain one-slot rack remains
            // Marked before the slots are made, so a failed or partial spawn is never tried again.
            zdo.Set("MP_TrophySlots", 1);          // at once, so a slot's late Awake sees it resolved
            for (int i = 2; i <= 4; i++)
            {
                // Every slot starts at the rack's position and turn, which is what lets
                // TrophyRack.Same and At find the rack by position later.
                GameObject made = UnityEngine.Object.Instantiate(slot, transform.position, transform.rotation);
                ZNetView child = made.GetComponent<ZNetView>();
                TrophySlot marker = made.GetComponent<TrophySlot>();
                if (child == null || !child.IsValid() || marker == null) continue;
                marker.Set(i, zdo.m_uid);
                zdo.Set("MP_TrophySlot" + i, child.GetZDO().m_uid);
            }
            Plugin.Detail("Trophy displays: a new rack made its trophy spots 2 to 4.");
        }

        private void Gone()
        {
            // Only the owner clears slots, so two clients do not destroy the same slots twice.
            if (_view == null || !_view.IsValid() || !_view.IsOwner() || ZNetScene.instance == null) return;
            ZDO zdo = _view.GetZDO();
            Vector3 position = transform.position;
            int slotHash = "MP_TrophyRackSlot".GetStableHashCode();
            // Slots cleared by their stored ids are skipped by the sweep below:
            // two paths on one slot would clear it twice.
            HashSet<GameObject> cleared = new HashSet<GameObject>();
            for (int i = 2; i <= 4; i++)
            {
                ZDOID id = zdo.GetZDOID("MP_TrophySlot" + i);
                if (id == ZDOID.None) continue;
                try
                {
                    // A loaded slot drops its trophy and is destroyed.
                    GameObject found = ZNetScene.instance.FindInstance(id);
                    if (found != null)
                    {
                        if (found.GetComponent<TrophySlot>() != null && TrophyRack.Same(found.transform.position, position)
                            && Clear(found))
                            cleared.Add(found);
                        // A loaded slot is handled here whether or not it was cleared; it is never
                        // taken for an unloaded record too.
                        continue;
                    }
                    // A slot that is not loaded has its record taken over and destroyed.
                    ZDO ghost = ZDOMan.instance?.GetZDO(id);
                    // The record must be a slot prefab on the same spot, so a stale id that now
                    // names another object is left alone.
                    if (ghost != null && ghost.GetPrefab() == slotHash && TrophyRack.Same(ghost.GetPosition(), position))
                    {
                        // The record is taken over first, since the destroy is done as its owner.
                        ghost.SetOwner(ZDOMan.GetSessionID());
                        ZDOMan.instance.DestroyZDO(ghost);
                    }
                }
                catch (Exception e) { Plugin.Log.LogWarning("Trophy displays: could not clear trophy spot " + i + " of a rack that came down. " + e.Message); }
            }
            // Then a sweep for any slot of this rack the stored ids missed, on the
            // same spot.
            foreach (TrophySlot all in TrophySlot.All.ToArray())
            {
                if (all == null || cleared.Contains(all.gameObject)) continue;
                if (!TrophyRack.Same(all.transform.position, position) || all.RackPiece() != GetComponent<Piece>()) continue;
                try { Clear(all.gameObject); }
                catch (Exception e) { Plugin.Log.LogWarning("Trophy displays: could not clear a trophy spot of a rack that came down. " + e.Message); }
            }
        }

        // Drops the slot's trophy, then destroys the slot. False when the slot
        // has no valid view.
        private static bool Clear(GameObject found)
        {
            ZNetView view = found.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return false;
            // The trophy is dropped and the slot destroyed as its owner.
            if (!view.IsOwner()) view.GetZDO().SetOwner(ZDOMan.GetSessionID());
            ItemStand stand = found.GetComponent<ItemStand>();
            if (stand != null && TrophyDisplays.DropItem != null) TrophyDisplays.DropItem.Invoke(stand, null);
            ZNetScene.instance.Destroy(found);
            return true;
        }
    }
}
