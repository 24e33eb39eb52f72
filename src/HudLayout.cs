/*
 * Lets the player move and rescale pieces of the HUD, and keeps each piece's offset and scale
 * factor in a text file in the config folder. A Harmony postfix on Hud.Update runs once a frame:
 * it reads the file once, then Follow puts a Mover component on each listed piece the game has
 * built and is showing, and lets go of pieces that have gone or are hidden. Each Mover lays its
 * offset and factor over the game's own position and scale in LateUpdate, so moves the game makes
 * itself are still followed. SetOffset and SetScale keep the piece on screen and record the result
 * in Saved, which Save writes out. Turning the switch off closes the editor and puts every piece
 * back where the game placed it.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    [HarmonyPatch]
    internal static class HudLayout
    {
        /// <summary>
        /// Bounds for every factor, whether read from the file, set by the editor or applied, so a
        /// factor of 3 ends up as 2.
        /// </summary>
        internal const float MinScale = 0.5f;
        internal const float MaxScale = 2f;
        /// <summary>
        /// Smallest width and height a piece's box is widened to in Box and Keep, so a piece with
        /// nothing drawn in it can still be grabbed.
        /// </summary>
        private const float GrabSize = 48f;
        /// <summary>
        /// Margin Keep leaves between a piece and each side of the room.
        /// </summary>
        private const float Edge = 8f;
        /// <summary>
        /// Set once the forsaken power frame's state has been logged, so the log line appears only
        /// the first time the editor opens.
        /// </summary>
        private static bool _guardianTold;
        private static HotkeyBar _hotbar;
        /// <summary>
        /// Set before the read starts, so Load reads the file at most once per session, even if the
        /// read fails.
        /// </summary>
        private static bool _loaded;
        /// <summary>
        /// Only the first exception in AfterHudUpdate is logged; later ones are swallowed.
        /// </summary>
        private static bool _warned;

        /// <summary>
        /// One movable piece. Id keys both the file and Live; Find returns the piece's rect or
        /// null; Shape, when set, gives another rect whose corners stand for the piece's box.
        /// </summary>
        internal sealed class Spot
        {
            public string Id;
            public string NameKey;
            public Func<RectTransform> Find;
            public Func<RectTransform> Shape;
        }

        internal sealed class Place
        {
            /// <summary>
            /// Added to the game's own anchoredPosition; Scale multiplies the game's own scale.
            /// </summary>
            public Vector2 Offset;
            public float Scale = 1f;
        }

        /// <summary>
        /// Sits on the piece's own GameObject. _base and _baseScale hold what the game last set,
        /// and _wrote and _wroteScale hold what Apply last wrote, so a change made by the game can
        /// be told apart from this component's own.
        /// </summary>
        internal sealed class Mover : MonoBehaviour
        {
            internal Vector2 Offset;
            internal float Factor = 1f;
            internal RectTransform Shape;
            private RectTransform _rect;
            private Vector2 _base;
            private float _baseScale = 1f;
            private Vector2 _wrote;
            private float _wroteScale = 1f;
            private bool _started;
            private readonly Vector3[] _corners = new Vector3[4];
            private static readonly int LateUpdateTiming = Timing.Part("Mover.LateUpdate, every one of them");

            /// <summary>
            /// LateUpdate runs after every Update, so a move the game makes in its Update is
            /// overlaid again in the same frame.
            /// </summary>
            private void LateUpdate()
            {
                long stamp = Timing.Begin();
                try
                {
                    Apply();
                }
                finally
                {
                    Timing.Add(LateUpdateTiming, stamp);
                }
            }

            internal RectTransform Rect
            {
                get
                {
                    // Looked up once; stays null when the object has a plain Transform, and each
                    // caller then does nothing.
                    if (_rect == null)
                        _rect = transform as RectTransform;
                    return _rect;
                }
            }

            internal void Apply()
            {
                RectTransform rect = Rect;
                if (rect == null)
                    return;
                Vector2 current = rect.anchoredPosition;
                // Follow a move the game made itself.
                if (!_started || (current - _wrote).sqrMagnitude > 0.0001f)
                    _base = current;
                // Only the x scale is read. A game scale near zero is taken as 1, so the factor
                // has something to multiply.
                float scale = rect.localScale.x;
                if (!_started || Mathf.Abs(scale - _wroteScale) > 0.0001f)
                    _baseScale = scale > 0.0001f ? scale : 1f;
                _started = true;
                _wrote = _base + Offset;
                // The writes are skipped when the values already match, so an unchanged piece is
                // left untouched.
                if (current != _wrote)
                    rect.anchoredPosition = _wrote;
                // Example: a game scale of 0.8 with Factor 1.5 gives 1.2; Factor 5 is clamped to
                // 2, giving 1.6. The z scale is kept as it is.
                _wroteScale = _baseScale * Mathf.Clamp(Factor, MinScale, MaxScale);
                Vector3 now = rect.localScale;
                if (now.x != _wroteScale || now.y != _wroteScale)
                    rect.localScale = new Vector3(_wroteScale, _wroteScale, now.z);
            }

            // Reads where the piece would sit if it were moved back.
            internal void Home(Vector3[] corners)
            {
                RectTransform rect = Rect;
                if (rect == null)
                    return;
                // Apply first, so the base reflects the game's latest position; the position and
                // scale are then swapped for the base, the corners are read, and the current
                // values are written back before the frame is drawn.
                Apply();
                Vector2 pos = rect.anchoredPosition;
                Vector3 size = rect.localScale;
                rect.anchoredPosition = _base;
                rect.localScale = new Vector3(_baseScale, _baseScale, size.z);
                rect.GetWorldCorners(corners);
                rect.anchoredPosition = pos;
                rect.localScale = size;
            }

            /// <summary>
            /// Zeroes the offset and factor and applies them, so the piece is left at the game's
            /// own position and scale before the component goes away.
            /// </summary>
            internal void Release()
            {
                Offset = Vector2.zero;
                Factor = 1f;
                Apply();
                Destroy(this);
            }

            internal bool Box(out Vector2 low, out Vector2 high)
            {
                low = high = Vector2.zero;
                // GetWorldCorners fills bottom-left, top-left, top-right and bottom-right in that
                // order, so corners 0 and 2 are the low and high ends of the box in world space.
                // False means there is no rect to measure, or the box came out empty.
                RectTransform box = Shape != null ? Shape : Rect;
                if (box == null)
                    return false;
                box.GetWorldCorners(_corners);
                low = _corners[0];
                high = _corners[2];
                // A piece with nothing drawn in it would be too small to grab.
                Widen(ref low, ref high, GrabSize);
                return high.x > low.x && high.y > low.y;
            }

            // Never let a piece slide off screen: whatever does not fit is brought back.
            internal void Keep()
            {
                // Apply first, so the corners read below include the offset and scale just set.
                Apply();
                RectTransform rect = Rect;
                RectTransform parent = rect != null ? rect.parent as RectTransform : null;
                if (parent == null)
                    return;
                Rect room = PanelScale.Room(parent);
                // A room one unit wide or high, or less, is skipped.
                if (room.width <= 1f || room.height <= 1f)
                    return;
                (Shape != null ? Shape : rect).GetWorldCorners(_corners);
                Vector2 low = parent.InverseTransformPoint(_corners[0]);
                Vector2 high = parent.InverseTransformPoint(_corners[2]);
                // Corners are brought into the parent's local space, where the room is measured,
                // then widened as in Box.
                Widen(ref low, ref high, GrabSize);
                // Example: the room runs 0 to 1000 in x, so 8 to 992 after the margin. A piece
                // spanning 980 to 1060 gets -68 and ends at 912 to 992.
                Vector2 nudge = new Vector2(
                    Push(low.x, high.x, room.xMin + Edge, room.xMax - Edge),
                    Push(low.y, high.y, room.yMin + Edge, room.yMax - Edge));
                if (nudge == Vector2.zero)
                    return;
                Offset += nudge;
                Apply();
            }

            private static void Widen(ref Vector2 low, ref Vector2 high, float least)
            {
                // Example: a box 10 wide centred at 100 becomes 76 to 124; a side that is already
                // 48 or more is left alone.
                Vector2 centre = (low + high) * 0.5f;
                if (high.x - low.x < least)
                {
                    low.x = centre.x - least * 0.5f;
                    high.x = centre.x + least * 0.5f;
                }
                if (high.y - low.y < least)
                {
                    low.y = centre.y - least * 0.5f;
                    high.y = centre.y + least * 0.5f;
                }
            }

            // Centres what does not fit, stops it overhanging an edge, then leaves it alone.
            private static float Push(float low, float high, float min, float max)
            {
                // The too-wide case is tested first, so a piece larger than the room is centred
                // rather than pinned to one edge, where it would overhang the other.
                if (high - low > max - min)
                    return (min + max) * 0.5f - (low + high) * 0.5f;
                if (low < min)
                    return min - low;
                if (high > max)
                    return max - high;
                return 0f;
            }
        }

        /// <summary>
        /// Private fields of Hud and Minimap, read by name. HudRect and MapRect check each one for
        /// null before using it.
        /// </summary>
        private static readonly AccessTools.FieldRef<Hud, RectTransform> HealthPanel = SafeAccess.FieldRef<Hud, RectTransform>("m_healthPanel");
        private static readonly AccessTools.FieldRef<Hud, RectTransform> StaminaRoot = SafeAccess.FieldRef<Hud, RectTransform>("m_staminaBar2Root");
        private static readonly AccessTools.FieldRef<Hud, RectTransform> EitrRoot = SafeAccess.FieldRef<Hud, RectTransform>("m_eitrBarRoot");
        private static readonly AccessTools.FieldRef<Hud, RectTransform> StatusRoot = SafeAccess.FieldRef<Hud, RectTransform>("m_statusEffectListRoot");
        private static readonly AccessTools.FieldRef<Hud, RectTransform> GuardianRoot = SafeAccess.FieldRef<Hud, RectTransform>("m_gpRoot");
        private static readonly AccessTools.FieldRef<Minimap, GameObject> SmallMapRoot = SafeAccess.FieldRef<Minimap, GameObject>("m_smallRoot");
        /// <summary>
        /// Built-in pieces. The list order is the order Follow visits them and the order Save
        /// writes them; Add and Drop change it at run time.
        /// </summary>
        private static readonly List<Spot> Spots = new List<Spot>
        {
            new Spot { Id = "compass", NameKey = "hudlayout_compass", Find = () => Compass.LayoutRect },
            new Spot { Id = "clock", NameKey = "hudlayout_clock", Find = () => ClockHud.LayoutRect },
            new Spot { Id = "season", NameKey = "hudlayout_season", Find = () => Seasons.LayoutRect },
            new Spot { Id = "fame", NameKey = "hudlayout_fame", Find = () => FameHud.LayoutRect },
            new Spot { Id = "deaths", NameKey = "hudlayout_deaths", Find = () => DeathCounter.LayoutRect },
            new Spot { Id = "goals", NameKey = "hudlayout_goals", Find = () => AchievementGoalsHud.LayoutRect },
            new Spot { Id = "ammo", NameKey = "hudlayout_ammo", Find = () => AmmoReadout.LayoutRect },
            new Spot { Id = "quiver", NameKey = "hudlayout_quiver", Find = () => Quiver.LayoutRect },
            new Spot { Id = "drawbar", NameKey = "hudlayout_drawbar", Find = () => DrawBar.LayoutRect },
            new Spot { Id = "shiphull", NameKey = "hudlayout_shiphull", Find = () => ShipHullBar.LayoutRect },
            new Spot { Id = "quickbar", NameKey = "hudlayout_quickbar", Find = () => QuickBar.LayoutRect },
            new Spot { Id = "dpsmeter", NameKey = "hudlayout_dpsmeter", Find = () => DamageMeterHud.LayoutRect },
            new Spot { Id = "minimap", NameKey = "hudlayout_minimap", Find = MapRect },
            new Spot { Id = "hotbar", NameKey = "hudlayout_hotbar", Find = HotbarRect },
            new Spot { Id = "health", NameKey = "hudlayout_health", Find = () => HudRect(HealthPanel) },
            new Spot { Id = "stamina", NameKey = "hudlayout_stamina", Find = () => HudRect(StaminaRoot) },
            new Spot { Id = "eitr", NameKey = "hudlayout_eitr", Find = () => HudRect(EitrRoot) },
            new Spot { Id = "status", NameKey = "hudlayout_status", Find = () => HudRect(StatusRoot) },
            new Spot { Id = "gp", NameKey = "hudlayout_gp", Find = () => HudRect(GuardianRoot) },
            new Spot { Id = "equipment", NameKey = "hudlayout_equipment", Find = () => EquipmentPanel.LayoutRect },
            new Spot { Id = "preview", NameKey = "hudlayout_preview", Find = () => CharacterPreview.LayoutRect },
            new Spot { Id = "forecast", NameKey = "hudlayout_forecast", Find = () => WeatherForecast.LayoutRect },
            new Spot
            {
                Id = "chatframe",
                NameKey = "hudlayout_chat",
                Find = () => ChatWindow.LayoutRect,
                Shape = () => ChatWindow.LayoutShape
            },
        };
        /// <summary>
        /// Offset and scale per id, including ids read from the file that no Spot lists in this
        /// session.
        /// </summary>
        private static readonly Dictionary<string, Place> Saved = new Dictionary<string, Place>(StringComparer.Ordinal);
        /// <summary>
        /// Movers on pieces that exist now. A destroyed Mover compares equal to null, so every
        /// reader checks for that.
        /// </summary>
        private static readonly Dictionary<string, Mover> Live = new Dictionary<string, Mover>(StringComparer.Ordinal);
        /// <summary>
        /// Scratch list Follow reuses, since Live cannot be changed while it is being enumerated.
        /// </summary>
        private static readonly List<string> Gone = new List<string>();
        /// <summary>
        /// Ids whose "hidden" or "not found" message has already been logged; HashSet.Add returning
        /// false is what stops a repeat.
        /// </summary>
        private static readonly HashSet<string> Missing = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> Unfound = new HashSet<string>(StringComparer.Ordinal);

        private static readonly int AfterHudUpdateTiming = Timing.Part("The HUD layout after Hud.Update");

        /// <summary>
        /// True when a live piece has moved more than 0.1 units or been scaled by more than 0.001.
        /// Pieces inside except, or containing it, are passed over.
        /// </summary>
        internal static bool AnyMoved(Transform except)
        {
            foreach (KeyValuePair<string, Mover> pair in Live)
            {
                Mover mover = pair.Value;
                if (mover == null || mover.transform.IsChildOf(except) || except.IsChildOf(mover.transform))
                    continue;
                if (mover.Offset.sqrMagnitude > 0.01f || Mathf.Abs(mover.Factor - 1f) > 0.001f)
                    return true;
            }
            return false;
        }

        internal static bool On
        {
            get
            {
                // Needs both the config switch and the piece not being stepped aside.
                return Plugin.HudLayoutEnabled != null && Plugin.HudLayoutEnabled.Value &&
                       !StepAside.IsAside("1 - Quality of Life/Move HUD pieces");
            }
        }

        internal static IEnumerable<Spot> All
        {
            get { return Spots; }
        }

        internal static void Add(Spot spot)
        {
            // A spot without an Id or a Find is ignored. A spot with the same Id is removed first,
            // so the new one replaces it and goes to the end of the list.
            if (spot == null || string.IsNullOrEmpty(spot.Id) || spot.Find == null)
                return;
            Drop(spot.Id);
            Spots.Add(spot);
        }

        internal static void Drop(string id)
        {
            Spots.RemoveAll(delegate (Spot s) { return string.Equals(s.Id, id, StringComparison.Ordinal); });
            // Clears the logged flags too, so the messages can appear again if the id is added
            // back.
            Unfound.Remove(id);
            Missing.Remove(id);
        }

        private static string FilePath
        {
            get { return Path.Combine(Paths.ConfigPath, "cysara.hudlayout.txt"); }
        }

        // After the game has built and updated the HUD.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Hud), "Update")]
        private static void AfterHudUpdate()
        {
            long stamp = Timing.Begin();
            try
            {
                Frame();
            }
            catch (Exception e)
            {
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Log.LogError("The HUD layout tripped up. It keeps trying, but tell Odin about this: " + e);
                }
            }
            finally
            {
                Timing.Add(AfterHudUpdateTiming, stamp);
            }
        }

        private static void Frame()
        {
            if (!On)
            {
                // With the switch off, the editor is closed and every piece restored once; after
                // that Live is empty and this does nothing.
                if (Live.Count > 0 || HudLayoutEditor.IsOpen)
                {
                    HudLayoutEditor.Close(false);
                    Release();
                }
                return;
            }
            if (Jotunn.Managers.GUIManager.IsHeadless())
                return;
            // ShowGuardian runs before Follow so the frame is already active when Follow checks
            // it; otherwise it would count as hidden and get no mover. Tick follows Follow so the
            // editor sees this frame's movers.
            Load();
            if (HudLayoutEditor.IsOpen)
                ShowGuardian();
            Follow();
            HudLayoutEditor.Tick();
            // The game hides the stamina and eitr bars when unused, so the editor keeps them shown.
            if (HudLayoutEditor.IsOpen)
                ShowBars();
        }

        // Keeps a mover on every piece of the HUD as long as the piece is there.
        private static void Follow()
        {
            // Entries whose Mover was destroyed along with its piece are pruned first.
            Gone.Clear();
            foreach (KeyValuePair<string, Mover> pair in Live)
            {
                if (pair.Value == null)
                    Gone.Add(pair.Key);
            }
            foreach (string key in Gone)
                Live.Remove(key);
            foreach (Spot spot in Spots)
            {
                RectTransform raw = Raw(spot);
                Mover kept;
                // Same mover still on the same shown rect: only Shape is refreshed, since the game
                // may rebuild the rect it returns.
                if (raw != null && Live.TryGetValue(spot.Id, out kept) && kept != null && kept.Rect == raw && raw.gameObject.activeInHierarchy)
                {
                    if (spot.Shape != null)
                        kept.Shape = spot.Shape();
                    continue;
                }
                // A rect with its own root canvas is treated as not found.
                RectTransform rect = raw != null && !Driven(raw) ? raw : null;
                // The game has the piece but is keeping it out of sight: say so once,
                // rather than every frame while it stays that way.
                bool away = rect != null && !rect.gameObject.activeInHierarchy;
                if (away)
                {
                    Absent(spot);
                    rect = null;
                }
                if (rect == null)
                {
                    if (!away)
                        Unseen(spot);
                    // Puts the piece back to where the game placed it before the entry is dropped.
                    if (Live.TryGetValue(spot.Id, out kept) && kept != null)
                        kept.Release();
                    Live.Remove(spot.Id);
                    continue;
                }
                Mover mover;
                if (!Live.TryGetValue(spot.Id, out mover) || mover == null || mover.Rect != rect)
                {
                    // A Mover already on the object is reused rather than stacked. Stored adds a
                    // default entry (zero offset, scale 1) for an id with none, and Save skips
                    // such entries.
                    mover = rect.gameObject.GetComponent<Mover>();
                    if (mover == null)
                        mover = rect.gameObject.AddComponent<Mover>();
                    Place place = Stored(spot.Id);
                    mover.Shape = spot.Shape != null ? spot.Shape() : null;
                    mover.Offset = place.Offset;
                    mover.Factor = place.Scale;
                    Live[spot.Id] = mover;
                    mover.Apply();
                }
            }
        }

        private static void ShowBars()
        {
            Hud hud = Hud.instance;
            if (hud == null)
                return;
            Show(hud.m_staminaAnimator);
            Show(hud.m_eitrAnimator);
        }

        private static void Show(Animator animator)
        {
            // Only an active animator that has a controller is touched.
            if (animator != null && animator.isActiveAndEnabled && animator.runtimeAnimatorController != null)
                animator.SetBool("Visible", true);
        }

        // The forsaken power frame is hidden while none is chosen, so the editor shows it.
        private static void ShowGuardian()
        {
            if (Hud.instance == null)
                return;
            RectTransform root = HudRect(GuardianRoot);
            if (!_guardianTold)
            {
                _guardianTold = true;
                Plugin.Log.LogInfo("HUD layout editor opened, forsaken power frame: " +
                    (GuardianRoot == null ? "the game has no m_gpRoot field" :
                    root == null ? "m_gpRoot is empty" :
                    "m_gpRoot is " + (root.gameObject.activeSelf ? "shown" : "hidden because no forsaken power is chosen") +
                    ", on screen " + root.gameObject.activeInHierarchy) + ".");
            }
            // activeSelf is checked, not activeInHierarchy, so the frame's own hidden flag is the
            // one switched on.
            if (root != null && !root.gameObject.activeSelf)
                root.gameObject.SetActive(true);
        }

        private static void Unseen(Spot spot)
        {
            // Logged once per id until Drop clears the flag.
            if (!Unfound.Add(spot.Id))
                return;
            Plugin.Log.LogInfo("The HUD layout cannot find the " + Loc.En(spot.NameKey) + " (" + spot.Id +
                ") yet, so it is not offered until the game builds it.");
        }

        private static void Absent(Spot spot)
        {
            // Logged once per id until Drop clears the flag.
            if (!Missing.Add(spot.Id))
                return;
            Plugin.Log.LogInfo("The HUD layout leaves out the " + Loc.En(spot.NameKey) +
                " for now: the game is not showing it, so there is nothing to move.");
        }

        // The piece a tool should hand out, which is never a skinned one.
        internal static RectTransform Rect(Spot spot)
        {
            // An exception from Find is caught and counted as not found.
            if (spot == null || spot.Find == null)
                return null;
            try
            {
                RectTransform rect = spot.Find();
                return rect != null && !Driven(rect) ? rect : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        // The piece exactly as the game has built it, skinned or not.
        private static RectTransform Raw(Spot spot)
        {
            // Unlike Rect, a piece with its own canvas is returned too, so Follow can compare it
            // with its kept mover before checking Driven.
            if (spot == null || spot.Find == null)
                return null;
            try
            {
                return spot.Find();
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static bool Driven(RectTransform rect)
        {
            // A canvas of its own means the piece is drawn by a skin of the HUD, not by the
            // piece itself, so whatever is put into it would be written over on the next frame.
            Canvas canvas = rect.GetComponent<Canvas>();
            // isRootCanvas is false for a canvas nested in another, so only a canvas with no
            // canvas above it counts.
            return canvas != null && canvas.isRootCanvas;
        }

        // The mover behind a piece, if the game has built that piece.
        internal static Mover Found(string id)
        {
            Mover mover;
            // Null for a null or unknown id, or for a piece that has been destroyed.
            return id != null && Live.TryGetValue(id, out mover) && mover != null ? mover : null;
        }

        internal static string NameOf(string id)
        {
            foreach (Spot spot in Spots)
            {
                if (string.Equals(spot.Id, id, StringComparison.Ordinal))
                    return Loc.T(spot.NameKey);
            }
            return id ?? "";
        }

        internal static void SetOffset(string id, Vector2 offset)
        {
            Mover mover = Found(id);
            if (mover == null)
                return;
            mover.Offset = offset;
            // Keep may pull the piece back inside the room, so the stored offset is read back from
            // the mover. A request for (5000,0) is saved where the piece actually came to rest.
            mover.Keep();
            Stored(id).Offset = mover.Offset;
        }

        internal static void SetScale(string id, float scale)
        {
            Mover mover = Found(id);
            if (mover == null)
                return;
            mover.Factor = Mathf.Clamp(scale, MinScale, MaxScale);
            // A larger scale can push the piece past an edge, and Keep then shifts it, so the
            // offset is stored again along with the scale.
            mover.Keep();
            Place place = Stored(id);
            place.Scale = mover.Factor;
            place.Offset = mover.Offset;
        }

        internal static void Reset(string id)
        {
            Mover mover = Found(id);
            if (mover != null)
            {
                mover.Offset = Vector2.zero;
                mover.Factor = 1f;
                mover.Apply();
            }
            // The mover stays on the piece at zero offset and factor 1, and the entry is removed
            // so Save writes nothing for it.
            Saved.Remove(id);
        }

        internal static void ResetAll()
        {
            foreach (Spot spot in Spots)
                Reset(spot.Id);
            // Also drops entries for ids that no Spot lists in this session.
            Saved.Clear();
        }

        internal static bool Moved(string id)
        {
            Place place;
            // Reads the saved entry whatever the switch says, unlike Shifted and ScaleOf.
            return id != null && Saved.TryGetValue(id, out place) &&
                   (place.Offset != Vector2.zero || Mathf.Abs(place.Scale - 1f) > 0.001f);
        }

        // Only while the switch is on.
        internal static bool Shifted(string id)
        {
            Place place;
            // With the switch off, nothing counts as shifted.
            return On && id != null && Saved.TryGetValue(id, out place) && place.Offset != Vector2.zero;
        }

        internal static float ScaleOf(string id)
        {
            Place place;
            // With the switch off, or with no entry, the neutral scale 1 is returned.
            if (!On || id == null || !Saved.TryGetValue(id, out place))
                return 1f;
            return Mathf.Clamp(place.Scale, MinScale, MaxScale);
        }

        internal static Place Stored(string id)
        {
            Place place;
            // The entry is created and kept. The id must not be null, since Dictionary throws on a
            // null key.
            if (!Saved.TryGetValue(id, out place))
            {
                place = new Place();
                Saved[id] = place;
            }
            return place;
        }

        private static void Release()
        {
            foreach (KeyValuePair<string, Mover> pair in Live)
            {
                if (pair.Value != null)
                    pair.Value.Release();
            }
            Live.Clear();
            // Cleared so the hotbar is searched for again next time.
            _hotbar = null;
        }

        private static RectTransform HudRect(AccessTools.FieldRef<Hud, RectTransform> field)
        {
            Hud hud = Hud.instance;
            if (hud == null || field == null)
                return null;
            RectTransform rect = field(hud);
            // A destroyed Unity object compares equal to null; this turns it into a plain null for
            // the caller.
            return rect == null ? null : rect;
        }

        private static RectTransform MapRect()
        {
            Minimap map = Minimap.instance;
            if (map == null || SmallMapRoot == null)
                return null;
            GameObject root = SmallMapRoot(map);
            return root == null ? null : root.transform as RectTransform;
        }

        // Searched for once and kept until the HUD goes away.
        internal static RectTransform HotbarRect()
        {
            Hud hud = Hud.instance;
            if (hud == null || hud.m_rootObject == null)
            {
                _hotbar = null;
                return null;
            }
            if (_hotbar == null)
                _hotbar = hud.m_rootObject.GetComponentInChildren<HotkeyBar>(true);
            return _hotbar == null ? null : _hotbar.transform as RectTransform;
        }

        private static void Load()
        {
            if (_loaded)
                return;
            _loaded = true;
            try
            {
                if (!File.Exists(FilePath))
                    return;
                // Each line reads id=x,y,scale, parsed with the invariant culture so "1.5" means
                // the same in every locale. Lines with no '=', an empty id, a count other than
                // three, or a value that does not parse are skipped. A later line for the same id
                // replaces an earlier one, and only the scale is clamped.
                foreach (string raw in File.ReadAllLines(FilePath))
                {
                    int cut = raw.IndexOf('=');
                    if (cut <= 0)
                        continue;
                    string id = raw.Substring(0, cut).Trim();
                    string[] shift = raw.Substring(cut + 1).Split(',');
                    float x, y, factor;
                    if (shift.Length == 3 && id.Length > 0 &&
                        float.TryParse(shift[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out x) &&
                        float.TryParse(shift[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out y) &&
                        float.TryParse(shift[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out factor))
                    {
                        Saved[id] = new Place
                        {
                            Offset = new Vector2(x, y),
                            Scale = Mathf.Clamp(factor, MinScale, MaxScale)
                        };
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Couldn't read your HUD layout, so it starts where the game puts it: " + e.Message);
            }
        }

        private static bool Known(string id)
        {
            foreach (Spot spot in Spots)
            {
                if (string.Equals(spot.Id, id, StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        internal static void Save()
        {
            try
            {
                StringBuilder text = new StringBuilder();
                // The pieces that exist come first, in the order they are listed; a piece
                // not listed in this session keeps its line after them rather than being lost.
                List<string> order = new List<string>();
                // Ids are added in list order, and the Contains check keeps duplicates out.
                foreach (Spot spot in Spots)
                {
                    if (Saved.ContainsKey(spot.Id) && !order.Contains(spot.Id))
                        order.Add(spot.Id);
                }
                List<string> rest = new List<string>();
                foreach (string id in Saved.Keys)
                {
                    if (!order.Contains(id))
                        rest.Add(id);
                }
                // Ordinal sorting keeps the order of the leftover lines the same from one save to
                // the next.
                rest.Sort(StringComparer.Ordinal);
                order.AddRange(rest);
                foreach (string id in order)
                {
                    Place place = Saved[id];
                    // Entries still at zero offset and scale 1 are left out.
                    if (place.Offset == Vector2.zero && Mathf.Abs(place.Scale - 1f) < 0.001f)
                        continue;
                    // Offsets are written to two decimals and the scale to three, e.g.
                    // "clock=12.5,-30,1.25", in the form Load reads.
                    text.Append(id).Append('=')
                        .Append(place.Offset.x.ToString("0.##", CultureInfo.InvariantCulture)).Append(',')
                        .Append(place.Offset.y.ToString("0.##", CultureInfo.InvariantCulture)).Append(',')
                        .Append(place.Scale.ToString("0.###", CultureInfo.InvariantCulture)).Append('\n');
                }
                // With nothing moved, the file is deleted instead of being left empty.
                if (text.Length == 0)
                {
                    if (File.Exists(FilePath))
                        File.Delete(FilePath);
                    return;
                }
                // Written as UTF-8 without a byte order mark.
                File.WriteAllText(FilePath, text.ToString(), new UTF8Encoding(false));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Couldn't save your HUD layout: " + e.Message);
            }
        }

        internal static bool Down(ConfigEntry<KeyboardShortcut> entry)
        {
            // A shortcut with no main key never counts as pressed.
            return entry != null && entry.Value.MainKey != KeyCode.None && Shortcuts.Down(entry.Value);
        }
    }
}
