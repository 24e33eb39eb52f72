/*
 * Fits trophy models onto stands and racks, labels them, and lets a rack add extra trophy spots.
 * When a config value is on, it also makes certain two-handed weapons act as one-handed ones.
 * TrophyFit measures a model's renderers in a chosen frame and uses that box to centre, lift or
 * scale the model into a target box. TrophyPlate draws a world-space label that polls its stand's
 * networked data. TrophyRack makes slot objects 2 to 4 once and records their ids in its ZDO. It
 * clears them when the rack is destroyed, and TrophySlot reads its index back to take its seat.
 * TwoHandsAsOne records the original shared item fields before changing them, so every Apply
 * restores first and then reapplies.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Managers;
using TMPro;
using Debug = UnityEngine.Debug;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace CysaRa.Content
{
    /// <summary>
    /// Geometry helpers that measure a shown model in a frame's local space and work out where to
    /// put it or how far to scale it.
    /// </summary>
    internal static class TrophyFit
    {
        /// <summary>
        /// Keepsake subtracts this from the box's lowest y, so the model's bottom ends up 0.06
        /// below the attach origin.
        /// </summary>
        internal const float KeepsakeSink = 0.060f;
        /// <summary>
        /// RackGrow through RackGap size the box a trophy may fill on a rack. With spacing 0.5,
        /// RackRoom gives 0.45 across, 0.5 high and 0.13 + 0.17 = 0.30 deep.
        /// </summary>
        internal const float RackGrow = 1.5f;
        internal const float RackHeight = 0.5f;
        internal const float RackBack = 0.13f;
        internal const float RackFore = 0.17f;
        internal const float RackGap = 0.9f;

        /// <summary>
        /// Returns an empty array when nothing can be measured. Otherwise it returns a lying
        /// offset, the angles (-90, 0, 0), a standing offset and zero, all worked out from one box
        /// taken in attach space.
        /// </summary>
        internal static Vector3[] KeepsakePoses(Transform attach, GameObject shown)
        {
            Bounds flat;
            if (!Box(attach, shown, out flat))
            {
                return new Vector3[0];
            }
            // Read as Euler angles, a -90 degree turn about x makes local z the height and -y the
            // depth. That is why the lift is -min.z and the depth shift is center.y. For example,
            // min.z = -0.2 gives a lift of 0.23.
            var lying = new Vector3(0f, -flat.min.z + 0.03f, flat.center.y);
            // Standing keeps the model as measured and only lifts it so its lowest point is 0.03
            // above the origin.
            var standing = new Vector3(0f, -flat.min.y + 0.03f, 0f);
            return new[] { lying, new Vector3(-90f, 0f, 0f), standing, Vector3.zero };
        }
        /// <summary>
        /// A quaternion with w = 0 is a 180 degree turn about (0, 0.707, 0.707). It swaps local y
        /// and z and negates x: (1,0,0) becomes (-1,0,0) and (0,1,0) becomes (0,0,1).
        /// </summary>
        internal static readonly Quaternion HangTurn = new Quaternion(0f, 0.70710677f, 0.70710677f, 0f);
        /// <summary>
        /// A single scratch list shared by every Box call. It is cleared before and after use, so
        /// no renderer is held between calls.
        /// </summary>
        private static readonly List<Renderer> Seen = new List<Renderer>();

        // The box our renderers take up inside another transform, built from each mesh's
        // own box. Particle, trail and line renderers are not counted.
        internal static bool Box(Transform frame, GameObject shown, out Bounds box)
        {
            // On failure the out box is left as a zero-size default at the origin, and every
            // caller here checks the return value before reading it.
            box = new Bounds();
            bool any = false;
            // The min and max start at opposite extremes, so the first corner sets both of them.
            Vector3 low = Vector3.one * float.MaxValue;
            Vector3 high = Vector3.one * float.MinValue;
            Seen.Clear();
            // Passing false leaves out renderers on inactive children.
            shown.GetComponentsInChildren<Renderer>(false, Seen);
            foreach (var sent in Seen)
            {
                // Renderers that are disabled or forced off are skipped, so hidden parts do not
                // widen the box.
                if (sent == null || !sent.enabled || sent.forceRenderingOff ||
                    sent is ParticleSystemRenderer || sent is TrailRenderer || sent is LineRenderer)
                {
                    continue;
                }
                Mesh mesh = null;
                var skinned = sent as SkinnedMeshRenderer;
                if (skinned != null)
                {
                    // A skinned renderer's shared mesh bounds come from the stored mesh, so an
                    // animated model is measured unposed.
                    mesh = skinned.sharedMesh;
                }
                else
                {
                    var filter = sent.GetComponent<MeshFilter>();
                    if (filter != null)
                    {
                        mesh = filter.sharedMesh;
                    }
                }
                if (mesh == null)
                {
                    continue;
                }
                // The eight corners of the mesh's own box, carried through the renderer's
                // transform into the frame.
                Bounds local = mesh.bounds;
                // Bits 0, 1 and 2 of the corner number pick the sign on x, y and z. Corner 5
                // (binary 101) is (+x, -y, +z).
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 point = local.center + Vector3.Scale(local.extents,
                        new Vector3((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f,
                            (corner & 4) == 0 ? -1f : 1f));
                    // The point goes through the renderer's full transform, including its scale
                    // and rotation, into world space and then into frame space. The box is
                    // therefore axis-aligned in the frame, not in the mesh.
                    Vector3 rested = frame.InverseTransformPoint(sent.transform.TransformPoint(point));
                    low = Vector3.Min(low, rested);
                    high = Vector3.Max(high, rested);
                }
                any = true;
            }
            Seen.Clear();
            // When no renderer counted, the box keeps its default and false is returned.
            if (any)
            {
                box.SetMinMax(low, high);
            }
            return any;
        }

        /// <summary>
        /// Resets the attach to identity, turns the model with HangTurn at the origin and measures
        /// it there. It then shifts the model so the box is centred on x and z and its bottom sits
        /// KeepsakeSink below the origin. The model is measured at zero position, so the box centre
        /// is the offset that must be cancelled.
        /// </summary>
        internal static void Keepsake(Transform attach, Transform shown)
        {
            attach.localPosition = Vector3.zero;
            attach.localRotation = Quaternion.identity;
            attach.localScale = Vector3.one;
            shown.localPosition = Vector3.zero;
            shown.localRotation = HangTurn;
            Bounds pose;
            if (!Box(attach, shown.gameObject, out pose))
            {
                return;
            }
            // For example, a box centre x of 0.1, centre z of -0.05 and min y of -0.3 gives a
            // position of (-0.1, 0.24, 0.05).
            shown.localPosition = new Vector3(-pose.center.x, -pose.min.y - KeepsakeSink, -pose.center.z);
        }

        /// <summary>
        /// The box rises from the seat by RackHeight, and in z it runs from seat.z - 0.13 to seat.z
        /// + 0.17. The centre is pushed 0.02 forward for that reason. The width is 90 percent of
        /// the spacing so neighbouring trophies keep a gap.
        /// </summary>
        internal static Bounds RackRoom(Vector3 seat, float spacing)
        {
            float across = spacing * TrophyFit.RackGap;
            return new Bounds(seat + new Vector3(0f, RackHeight * 0.5f, (RackFore - RackBack) * 0.5f),
                new Vector3(across, RackHeight, RackBack + RackFore));
        }

        /// <summary>
        /// A looser box than RackRoom: 96 percent of the spacing across, from 0.12 below the seat
        /// to 0.5 above, and from seat.z - 0.15 to seat.z + 0.20. With spacing 0.5 it measures 0.48
        /// by 0.62 by 0.35.
        /// </summary>
        internal static Bounds RackHover(Vector3 seat, float spacing)
        {
            float across = spacing * 0.96f;
            float low = seat.y - 0.12f;
            float high = seat.y + RackHeight;
            float near = seat.z - RackBack - 0.02f;
            float far = seat.z + RackFore + 0.03f;
            return new Bounds(new Vector3(seat.x, (low + high) * 0.5f, (near + far) * 0.5f),
                new Vector3(across, high - low, far - near));
        }

        /// <summary>
        /// Takes the smallest x gap between any two seats. Pairs closer than 0.05 in x, such as
        /// seats stacked in one column, are ignored. Seats at x = -0.6, -0.2, 0.2, 0.6 give 0.4.
        /// With fewer than two seats, or all seats in line, it returns 0.5.
        /// </summary>
        internal static float Spacing(Vector3[] seats)
        {
            float least = float.MaxValue;
            for (int i = 0; i < seats.Length; i++)
            {
                for (int j = i + 1; j < seats.Length; j++)
                {
                    float gap = Mathf.Abs(seats[i].x - seats[j].x);
                    if (gap > 0.05f)
                    {
                        least = Mathf.Min(least, gap);
                    }
                }
            }
            return least != float.MaxValue ? least : 0.5f;
        }

        /// <summary>
        /// Scales the model by the largest factor, no more than grow, that fits the room on every
        /// axis. It then moves the model so the scaled box is centred on the room in x and z and
        /// rests on the room's floor. It returns the factor used, or 1 with nothing changed when no
        /// renderer was measured.
        /// </summary>
        internal static float Seat(Transform frame, Transform shown, Bounds room, float grow)
        {
            Bounds model;
            if (!Box(frame, shown.gameObject, out model))
            {
                return 1f;
            }
            float grew = grow;
            for (int axis = 0; axis < 3; axis++)
            {
                // Axes of 0.001 or less are skipped so a flat model does not divide by nearly
                // zero. Example: grow 1.5, room (0.45, 0.5, 0.3) and model (0.3, 0.2, 0.6) give
                // ratios 1.5, 2.5 and 0.5, so the factor is 0.5.
                if (model.size[axis] > 0.001f)
                {
                    grew = Mathf.Min(grew, room.size[axis] / model.size[axis]);
                }
            }
            Vector3 at = frame.InverseTransformPoint(shown.position);
            // Scaling about the model's pivot at `at` moves the box centre to at + (center - at) *
            // grew. The placement is worked out from that scaled box before the scale is applied.
            Vector3 holds = at + (model.center - at) * grew;
            Vector3 wide = model.size * grew;
            // In y, the scaled box bottom is holds.y - wide.y / 2, and the move lifts that bottom
            // onto room.min.y.
            Vector3 move = new Vector3(room.center.x - holds.x,
                room.min.y - (holds.y - wide.y * 0.5f),
                room.center.z - holds.z);
            // The scale is multiplied, not set, so the factor is applied on top of whatever scale
            // the model already had.
            shown.localScale *= grew;
            shown.position = frame.TransformPoint(at + move);
            return grew;
        }

    }

    /// <summary>
    /// A world-space text label that shows the creature name of the trophy on the ItemStand below
    /// it, and optionally who placed it and on which day. Plate is its local position and Front is
    /// the yaw, in degrees, it faces.
    /// </summary>
    internal sealed class TrophyPlate : MonoBehaviour
    {
        public Vector3 Plate;
        public float Front;
        public float Width = 0.26f;
        public float Height = 0.065f;
        public bool OneLine;
        private ItemStand _stand;
        private TextMeshProUGUI _text;
        private GameObject _canvas;
        private string _shown;

        private void Start()
        {
            // The stand is looked up before the headless check, but Refresh does nothing without
            // the text that Build creates.
            _stand = GetComponentInChildren<ItemStand>();
            if (VetrLooks.Headless())
            {
                return;
            }
            var view = GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                return;
            }
            Build();
            // Refreshes every 2 seconds. The random first delay spreads many plates over different
            // frames.
            InvokeRepeating("Tick", UnityEngine.Random.Range(0.3f, 1.2f), 2f);
        }

        private void Build()
        {
            _canvas = new GameObject("mp_trophy_plate", typeof(RectTransform));
            _canvas.layer = gameObject.layer;
            _canvas.transform.SetParent(transform, false);
            var canvas = _canvas.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            var box = _canvas.GetComponent<RectTransform>();
            box.anchorMin = new Vector2(0.5f, 0.5f);
            box.anchorMax = new Vector2(0.5f, 0.5f);
            box.pivot = new Vector2(0.5f, 0.5f);
            // The canvas is laid out at 1000 units per metre and scaled by 0.001. Width 0.26
            // becomes 260 units, and the padding and font sizes use the same units.
            box.sizeDelta = new Vector2(Width * 1000f, Height * 1000f);
            _canvas.transform.localScale = Vector3.one * 0.001f;
            var go = new GameObject("text", typeof(RectTransform));
            // The text object stays inactive until its settings are done and is switched on once
            // set.
            go.SetActive(false);
            go.layer = gameObject.layer;
            go.transform.SetParent(_canvas.transform, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(6f, 2f);
            rt.offsetMax = new Vector2(-6f, -2f);
            _text = go.AddComponent<TextMeshProUGUI>();
            // Borrows the font and material of the "sign" prefab's text widget when that prefab
            // and widget are found. Otherwise the text keeps its default font.
            var sign = PrefabManager.Instance.GetPrefab("sign")?.GetComponent<Sign>()?.m_textWidget;
            if (sign != null)
            {
                _text.font = sign.font;
                _text.fontSharedMaterial = sign.fontSharedMaterial;
            }
            _text.enableAutoSizing = true;
            _text.fontSizeMin = 6f;
            // With Height 0.065 the box is 65 units tall, so the largest font is 52 on one line,
            // or 27.3 so two lines fit.
            _text.fontSizeMax = Height * 1000f * (OneLine ? 0.8f : 0.42f);
            _text.textWrappingMode = OneLine ? TextWrappingModes.NoWrap : TextWrappingModes.Normal;
            _text.alignment = TextAlignmentOptions.Center;
            _text.color = new Color(0.96f, 0.88f, 0.66f, 1f);
            _text.raycastTarget = false;
            _text.text = "";
            go.SetActive(true);
            // Applies whatever plate position was stored before the canvas existed.
            Move(Plate);
        }

        internal void Move(Vector3 plate)
        {
            // The position is stored even without a canvas, so a Move before Build is not lost.
            Plate = plate;
            if (_canvas == null)
            {
                return;
            }
            // The canvas is turned Front + 180 degrees and pushed 0.004 along Front. With Front =
            // 0 it faces yaw 180 and sits at plate + (0, 0, 0.004).
            var turn = Quaternion.Euler(0f, Front + 180f, 0f);
            _canvas.transform.localRotation = turn;
            _canvas.transform.localPosition = plate + Quaternion.Euler(0f, Front, 0f) * new Vector3(0f, 0f, 0.004f);
        }

        private void Tick()
        {
            // Skips the refresh unless VetrLooks.Near reports the plate within 30 of the given
            // position.
            if (!VetrLooks.Near(transform.position, 30f))
            {
                return;
            }
            Refresh();
        }

        internal void Refresh()
        {
            if (_text == null || _stand == null)
            {
                return;
            }
            var view = TrophyDisplays.View(_stand);
            if (view == null || !view.IsValid())
            {
                return;
            }
            var zdo = view.GetZDO();
            // An item hash of 0 means the stand is empty, and the label is then blanked.
            int prefab = zdo.GetInt(ZDOVars.s_item, 0);
            var shown = "";
            if (prefab != 0)
            {
                var who = TrophyDisplays.CreatureOf(prefab, out var fallback);
                // Uses the creature name when CreatureOf returns one, otherwise the fallback,
                // otherwise an empty string. The result goes through localization only when a
                // Localization instance exists.
                var name = string.IsNullOrEmpty(who) ? fallback ?? "" : who;
                name = Localization.instance != null ? Localization.instance.Localize(name) : name;
                var who2 = zdo.GetString("MP_TrophyBy", "");
                int day2 = zdo.GetInt("MP_TrophyDay", 0);
                shown = "<b>" + name + "</b>";
                // The second line needs multi-line mode and a recorded placer. Its day defaults to
                // 0 when none was stored.
                if (!OneLine && !string.IsNullOrEmpty(who2))
                {
                    shown += "\n<size=70%>" + Loc.T("trophydisplay_plate_by", who2, day2) + "</size>";
                }
            }
            // The text is assigned only when it changes, so an unchanged label is not laid out
            // again.
            if (shown != _shown)
            {
                _shown = shown;
                _text.text = shown;
            }
        }
    }

    /// <summary>
    /// An extra item spot on a rack. Index (2 to 4 when made by a rack, 0 before that) is stored in
    /// its ZDO and decides which rack seat it takes. All lists every live slot with a valid network
    /// view.
    /// </summary>
    internal sealed class TrophySlot : MonoBehaviour
    {
        internal static readonly List<TrophySlot> All = new List<TrophySlot>();
        internal int Index;
        private ZNetView _view;
        private Piece _rack;

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            if (_view == null || !_view.IsValid())
            {
                return;
            }
            All.Add(this);
            // A slot loaded from the network reads back its stored index. Index 0 means the rack
            // has not set it yet, so the slot waits for Set.
            Index = _view.GetZDO().GetInt("MP_TrophySlot", 0);
            if (Index > 0)
            {
                Place();
            }
        }

        private void OnDestroy()
        {
            All.Remove(this);
        }

        internal void Set(int index, ZDOID rack)
        {
            Index = index;
            if (_view != null && _view.IsValid())
            {
                // Both the index and the rack link go into the ZDO so later loads, and RackPiece,
                // can find them again.
                _view.GetZDO().Set("MP_TrophySlot", index);
                _view.GetZDO().Set("MP_TrophyRack", rack);
            }
            Place();
        }

        private void Place()
        {
            // Index 1 to 4 maps to seats 0 to 3, and anything else is clamped into that range.
            // Index 3 gives seat 2.
            int at = Mathf.Clamp(Index - 1, 0, 3);
            Vector3 seat = TrophyDisplays.RackAttach[at];
            Quaternion turn = Quaternion.Euler(0f, TrophyDisplays.RackFront, 0f);
            var attachPoint = transform.Find("mp_trophy_attach");
            if (attachPoint != null)
            {
                attachPoint.localPosition = seat;
            }
            var dropPoint = transform.Find("mp_trophy_drop");
            if (dropPoint != null)
            {
                // The drop point is 0.2 up and 0.35 along the rack's front yaw from the seat.
                dropPoint.localPosition = seat + turn * new Vector3(0f, 0.2f, 0.35f);
            }
            TrophyDisplays.Hover(gameObject, at);
            var plate = GetComponent<TrophyPlate>();
            if (plate != null)
            {
                plate.Move(TrophyDisplays.RackPlate[at]);
            }
            var rack = RackPiece();
            if (rack != null)
            {
                Fit(rack.transform);
            }
        }

        /// <summary>
        /// Copies the rack's local scale so the slot grows or shrinks with it. Scale is only
        /// written when the two differ.
        /// </summary>
        internal void Fit(Transform rack)
        {
            if (rack != null && transform.localScale != rack.localScale)
            {
                transform.localScale = rack.localScale;
            }
        }

        // The rack this spot belongs to, found once by its own link and held after. The link
        // is checked to still stand over its rack, and when it does not the spot takes the
        // rack whose centre it stands at.
        internal Piece RackPiece()
        {
            // Only a found rack is cached. A null result is looked up again on the next call.
            if (_rack != null)
            {
                return _rack;
            }
            if (_view == null || !_view.IsValid() || ZNetScene.instance == null)
            {
                return null;
            }
            TrophyRack rack = null;
            var link = _view.GetZDO().GetZDOID("MP_TrophyRack");
            if (link != ZDOID.None)
            {
                var found = ZNetScene.instance.FindInstance(link);
                rack = found != null ? found.GetComponent<TrophyRack>() : null;
                // A linked rack is dropped if it stands more than 0.15 from this slot, and the
                // nearest-rack search is used instead.
                if (rack != null && !TrophyRack.Same(rack.transform.position, transform.position))
                {
                    rack = null;
                }
            }
            if (rack == null)
            {
                rack = TrophyRack.At(transform.position);
            }
            _rack = rack != null ? rack.GetComponent<Piece>() : null;
            return _rack;
        }
    }

    /// <summary>
    /// Holds no data or behaviour, so only its presence on an object can be tested.
    /// </summary>
    internal sealed class TrophySeated : MonoBehaviour
    {
    }

    // A rack makes its trophy spots 2 to 4 once, and clears them when it comes down.
    internal sealed class TrophyRack : MonoBehaviour
    {
        /// <summary>
        /// Two positions count as the same spot within 0.15. Both checks below compare squared
        /// distances against 0.15 * 0.15.
        /// </summary>
        private const float SameSpot = 0.15f;
        private static readonly List<TrophyRack> All = new List<TrophyRack>();
        private ZNetView _view;

        internal static bool Same(Vector3 a, Vector3 b)
        {
            return (a - b).sqrMagnitude <= SameSpot * SameSpot;
        }

        internal static TrophyRack At(Vector3 position)
        {
            TrophyRack best = null;
            float nearest = SameSpot * SameSpot;
            // Walks backwards so removing destroyed entries does not skip the next one. The
            // closest rack within 0.15 wins.
            for (int i = All.Count - 1; i >= 0; i--)
            {
                var rack = All[i];
                if (rack == null)
                {
                    All.RemoveAt(i);
                    continue;
                }
                float gap = (rack.transform.position - position).sqrMagnitude;
                if (gap <= nearest)
                {
                    best = rack;
                    nearest = gap;
                }
            }
            return best;
        }

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            if (_view == null || !_view.IsValid())
            {
                return;
            }
            All.Add(this);
            var wear = GetComponent<WearNTear>();
            if (wear != null)
            {
                // Gone runs when the building piece is destroyed, and only the network owner acts
                // on it.
                wear.m_onDestroyed += Gone;
            }
            var piece = GetComponent<Piece>();
            // Slots may load before their rack, so slots already here that resolve to this piece
            // take its scale now.
            foreach (var slot in TrophySlot.All)
            {
                if (slot != null && Same(slot.transform.position, transform.position) && slot.RackPiece() == piece)
                {
                    slot.Fit(transform);
                }
            }
            // Polls from 1 second in, every 5 seconds, until this rack's spots are known to exist.
            InvokeRepeating("Check", 1f, 5f);
        }

        private void OnDestroy()
        {
            All.Remove(this);
        }

        private void Check()
        {
            if (_view == null || !_view.IsValid())
            {
                CancelInvoke("Check");
                return;
            }
            var zdo = _view.GetZDO();
            // Any client stops once the ZDO says the spots were made. Non-owners keep polling
            // because ownership may pass to them.
            if (zdo.GetInt("MP_TrophySlots", 0) != 0)
            {
                CancelInvoke("Check");
                return;
            }
            if (!_view.IsOwner())
            {
                return;
            }
            CancelInvoke("Check");
            Spawn(zdo);
        }

        private void Spawn(ZDO zdo)
        {
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("MP_TrophyRackSlot") : null;
            if (prefab == null)
            {
                return;
            }
            // The flag is set before the spots are made, so polling on every client stops as soon
            // as it is seen.
            zdo.Set("MP_TrophySlots", 1);
            for (int index = 2; index <= 4; index++)
            {
                // Each spot starts at the rack's own position and rotation, and Place then moves
                // its attach and drop points to its seat.
                var made = Instantiate(prefab, transform.position, transform.rotation);
                var view = made.GetComponent<ZNetView>();
                var slot = made.GetComponent<TrophySlot>();
                if (view == null || !view.IsValid() || slot == null)
                {
                    continue;
                }
                slot.Set(index, zdo.m_uid);
                // The rack keeps each spot's ZDO id under MP_TrophySlot2 to MP_TrophySlot4 so Gone
                // can find them, loaded or not.
                zdo.Set("MP_TrophySlot" + index, view.GetZDO().m_uid);
            }
            Plugin.Detail("Trophy displays: a new rack made its trophy spots 2 to 4.");
        }

        private void Gone()
        {
            if (_view == null || !_view.IsValid() || !_view.IsOwner() || ZNetScene.instance == null)
            {
                return;
            }
            var zdo = _view.GetZDO();
            var here = transform.position;
            // Unloaded spots are checked by prefab hash and position before their ZDO is
            // destroyed.
            int slotPrefab = "MP_TrophyRackSlot".GetStableHashCode();
            var cleared = new HashSet<GameObject>();
            for (int index = 2; index <= 4; index++)
            {
                var id = zdo.GetZDOID("MP_TrophySlot" + index);
                if (id == ZDOID.None)
                {
                    continue;
                }
                try
                {
                    var found = ZNetScene.instance.FindInstance(id);
                    if (found != null)
                    {
                        // A loaded object is only cleared if it is a trophy slot standing at the
                        // rack's position. Either way the id is done.
                        if (found.GetComponent<TrophySlot>() != null && Same(found.transform.position, here) && Clear(found))
                        {
                            cleared.Add(found);
                        }
                        continue;
                    }
                    var far = ZDOMan.instance?.GetZDO(id);
                    if (far != null && far.GetPrefab() == slotPrefab && Same(far.GetPosition(), here))
                    {
                        // The local session takes ownership before destroying a ZDO that has no
                        // object in the scene.
                        far.SetOwner(ZDOMan.GetSessionID());
                        ZDOMan.instance.DestroyZDO(far);
                    }
                }
                catch (Exception bad)
                {
                    Plugin.Log.LogWarning("Trophy displays: could not clear trophy spot " + index +
                        " of a rack that came down. " + bad.Message);
                }
            }
            // A second sweep catches loaded slots at this spot that resolve to this rack but were
            // not reached by a stored id. All is copied first because clearing can remove entries
            // from it.
            foreach (var slot in TrophySlot.All.ToArray())
            {
                if (slot == null || cleared.Contains(slot.gameObject) || !Same(slot.transform.position, here) ||
                    slot.RackPiece() != GetComponent<Piece>())
                {
                    continue;
                }
                try
                {
                    Clear(slot.gameObject);
                }
                catch (Exception bad)
                {
                    Plugin.Log.LogWarning("Trophy displays: could not clear a trophy spot of a rack that came down. " +
                        bad.Message);
                }
            }
        }

        /// <summary>
        /// Takes ownership, runs TrophyDisplays.DropItem on the slot's stand when both exist, then
        /// destroys the slot. It returns false, and does nothing, when the view is invalid.
        /// </summary>
        private static bool Clear(GameObject found)
        {
            var view = found.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                return false;
            }
            if (!view.IsOwner())
            {
                view.GetZDO().SetOwner(ZDOMan.GetSessionID());
            }
            var stand = found.GetComponent<ItemStand>();
            if (stand != null && TrophyDisplays.DropItem != null)
            {
                TrophyDisplays.DropItem.Invoke(stand, null);
            }
            ZNetScene.instance.Destroy(found);
            return true;
        }
    }

    /// <summary>
    /// When Enabled is on, gives each matching two-handed weapon's shared data the one-handed type,
    /// the animation and attack copies of a one-handed counterpart. Changed keeps each original so
    /// any Apply can undo it, and Homed counts items pointed back at a changed prefab's shared
    /// data.
    /// </summary>
    [HarmonyPatch]
    internal static class TwoHandsAsOne
    {
        internal static Synced<bool> Enabled;
        private static bool _hooked;
        private static bool _told;
        private sealed class Kept
        {
            public ItemDrop.ItemData.ItemType Type;
            public ItemDrop.ItemData.AnimationState Hold;
            public Attack Primary;
            public Attack Secondary;
        }

        private static readonly Dictionary<ItemDrop.ItemData.SharedData, Kept> Changed =
            new Dictionary<ItemDrop.ItemData.SharedData, Kept>();

        internal static int Homed;

        /// <summary>
        /// Gives the fields as they were before any change: recorded values for a changed shared
        /// entry, or the live ones otherwise, with the primary attack taken through
        /// SpearsForward.Original.
        /// </summary>
        internal static void AsMade(ItemDrop.ItemData.SharedData shared, out ItemDrop.ItemData.ItemType type,
            out ItemDrop.ItemData.AnimationState hold, out Attack primary, out Attack secondary)
        {
            if (shared != null && Changed.TryGetValue(shared, out var kept) && kept != null)
            {
                type = kept.Type;
                hold = kept.Hold;
                primary = kept.Primary;
                secondary = kept.Secondary;
                return;
            }
            type = shared != null ? shared.m_itemType : ItemDrop.ItemData.ItemType.None;
            hold = shared != null ? shared.m_animationState : ItemDrop.ItemData.AnimationState.Unarmed;
            primary = SpearsForward.Original(shared);
            secondary = shared != null ? shared.m_secondaryAttack : null;
        }

        internal static bool Bent(ItemDrop.ItemData.SharedData shared)
        {
            return shared != null && Changed.ContainsKey(shared);
        }

        private static bool On => Enabled != null && Enabled.Value;

        internal static void Init()
        {
            if (_hooked)
            {
                return;
            }
            _hooked = true;
            // Hooked once so config changes rerun Apply without adding duplicate handlers.
            ConfigSync.Changed += Apply;
        }

        /// <summary>
        /// Low priority places this postfix after others on ObjectDB.Awake, and CopyOtherDB is
        /// handled the same way.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        [HarmonyPriority(Priority.Low)]
        [HarmonyPostfix]
        private static void AfterAwake()
        {
            Apply();
        }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        [HarmonyPriority(Priority.Low)]
        [HarmonyPostfix]
        private static void AfterCopy()
        {
            Apply();
        }

        [HarmonyPatch(typeof(ItemDrop), "Awake")]
        [HarmonyPostfix]
        private static void AfterItemAwake(ItemDrop __instance)
        {
            if (Changed.Count == 0 || __instance == null)
            {
                return;
            }
            // New drops are pointed back at their prefab's changed shared data, but only while
            // some change is recorded.
            Home(__instance.m_itemData);
        }

        // The shared data of the prefab a drop was made of. Null when it had none.
        private static ItemDrop.ItemData.SharedData PrefabShared(ItemDrop.ItemData item)
        {
            var drop = item?.m_dropPrefab;
            var prefab = drop != null ? drop.GetComponent<ItemDrop>() : null;
            return prefab == null ? null : prefab.m_itemData?.m_shared;
        }

        /// <summary>
        /// Points an item at its prefab's shared data when that data is changed, unless
        /// WeaponStances.OriginOf already traces the item's shared data to it. It returns true only
        /// when it switched, and counts the switch in Homed.
        /// </summary>
        internal static bool Home(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null || Changed.Count == 0)
            {
                return false;
            }
            var prefab = PrefabShared(item);
            if (prefab == null || !Changed.ContainsKey(prefab) ||
                ReferenceEquals(WeaponStances.OriginOf(item.m_shared), prefab))
            {
                return false;
            }
            item.m_shared = prefab;
            Homed++;
            return true;
        }

        private static void HomeAll()
        {
            bool homed = false;
            foreach (var character in Character.GetAllCharacters())
            {
                var inventory = (character as Humanoid)?.GetInventory();
                if (inventory == null)
                {
                    continue;
                }
                foreach (var drop in inventory.GetAllItems())
                {
                    if (Home(drop))
                    {
                        homed = true;
                    }
                }
            }
            if (homed)
            {
                // Refit is called only when at least one carried item was switched.
                WeaponStances.Refit();
            }
        }

        internal static string Counterpart(ItemDrop.ItemData.SharedData shared, string prefab)
        {
            // Only two-handed weapons that WeaponStances.Ours does not claim are considered, and
            // only with one of the four listed animation states.
            if (shared == null || shared.m_itemType != ItemDrop.ItemData.ItemType.TwoHandedWeapon ||
                WeaponStances.Ours(prefab))
            {
                return null;
            }
            var was = shared.m_animationState;
            if (was != ItemDrop.ItemData.AnimationState.TwoHandedClub &&
                was != ItemDrop.ItemData.AnimationState.Atgeir &&
                was != ItemDrop.ItemData.AnimationState.TwoHandedAxe &&
                was != ItemDrop.ItemData.AnimationState.Greatsword)
            {
                return null;
            }
            // The skill decides first. When the skill is not listed, the animation decides: an
            // Atgeir animation gives SpearBronze, a Greatsword gives SwordIron, and a two-handed
            // club or axe gives no counterpart.
            switch (shared.m_skillType)
            {
                case Skills.SkillType.Swords:
                    return "SwordIron";
                case Skills.SkillType.Axes:
                    return "AxeIron";
                case Skills.SkillType.Clubs:
                    return "MaceIron";
                case Skills.SkillType.Polearms:
                case Skills.SkillType.Spears:
                    return "SpearBronze";
            }
            switch (shared.m_animationState)
            {
                case ItemDrop.ItemData.AnimationState.Atgeir:
                    return "SpearBronze";
                case ItemDrop.ItemData.AnimationState.Greatsword:
                    return "SwordIron";
            }
            return null;
        }

        internal static void Apply()
        {
            try
            {
                var db = ObjectDB.instance;
                // Every earlier change is undone before anything else, so turning the option off
                // or rerunning Apply starts from the original values.
                foreach (var mirrored in Changed)
                {
                    Restore(mirrored.Key, mirrored.Value);
                }
                Changed.Clear();
                if (!On || db == null || db.m_items == null)
                {
                    return;
                }
                int done = 0;
                foreach (var item in db.m_items)
                {
                    // The prefab's own shared, read off the prefab rather than off any drop of it.
                    var drop = item != null ? item.GetComponent<ItemDrop>() : null;
                    var shared = drop?.m_itemData?.m_shared;
                    var target = Counterpart(shared, item?.name);
                    // A shared entry already changed in this pass, such as two prefabs sharing one
                    // data object, is changed only once.
                    if (target == null || Changed.ContainsKey(shared))
                    {
                        continue;
                    }
                    var ours = db.GetItemPrefab(target);
                    var theirs = ours != null ? ours.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                    var wears = theirs != null ? SpearsForward.Original(theirs) : null;
                    if (theirs == null || wears == null)
                    {
                        continue;
                    }
                    // The originals are recorded before any field changes, so an exception later
                    // in the loop still leaves this entry restorable.
                    Changed[shared] = new Kept
                    {
                        Type = shared.m_itemType,
                        Hold = shared.m_animationState,
                        Primary = shared.m_attack,
                        Secondary = shared.m_secondaryAttack
                    };
                    shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
                    shared.m_animationState = theirs.m_animationState;
                    // The attacks are clones, so changes to these copies do not reach the
                    // counterpart's own attacks.
                    shared.m_attack = wears.Clone();
                    shared.m_secondaryAttack = theirs.m_secondaryAttack != null
                        ? theirs.m_secondaryAttack.Clone()
                        : null;
                    done++;
                }
                if (done > 0)
                {
                    Plugin.Log.LogInfo("Two handed weapons in one hand: " + done +
                        " weapons now swing like their one handed kin.");
                    HomeAll();
                }
            }
            catch (Exception bad)
            {
                // Only the first failure is logged. Changes recorded before the failure stay in
                // Changed and are restored on the next Apply.
                if (!_told)
                {
                    _told = true;
                    Plugin.Log.LogWarning("Two handed weapons in one hand tripped up, so those weapons stay " +
                        "as the game made them. This is only logged once. " + bad.Message);
                }
            }
        }

        private static void Restore(ItemDrop.ItemData.SharedData shared, Kept kept)
        {
            if (shared == null || kept == null)
            {
                return;
            }
            shared.m_itemType = kept.Type;
            shared.m_animationState = kept.Hold;
            shared.m_attack = kept.Primary;
            shared.m_secondaryAttack = kept.Secondary;
        }
    }
}
