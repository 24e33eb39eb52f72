/*
 * Restyles the game's map pins and the small map according to the config entries declared here. A
 * postfix on Minimap.UpdatePins runs Restyle, which hides pins that AutoPinToggle or MapPinSearch
 * filter out and lays an underlay behind each remaining pin. It also tints game-drawn icons by
 * kind, trims pins to a round small map, and on the large map folds nearby pins into one with a
 * count badge. Tick, called from elsewhere, keeps the round mask, the view cone and MapLegend in
 * step with the settings, while two more postfixes re-hide labels after the frame and keep the
 * masked map's material synced. The sets Hidden, Badged and Shown and the PartsOf cache carry
 * state from one pass to the next, so each pass can undo what the previous one did.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    /// <summary>
    /// The class-level HarmonyPatch lets the postfixes below be found by their own HarmonyPatch
    /// attributes; all three share the static state of this class.
    /// </summary>
    [HarmonyPatch]
    internal static class MapLooks
    {
        /// <summary>
        /// Each key goes to StepAside.IsAside together with its entry, and a key that is set aside
        /// counts as off for a switch or as "Game" for a choice.
        /// </summary>
        internal const string StyleKey = "1 - Quality of Life/Map pin style";
        internal const string ColourKey = "1 - Quality of Life/Map pin colours";
        internal const string ClusterKey = "1 - Quality of Life/Map pin clusters";
        internal const string ConeKey = "1 - Quality of Life/View cone on the map";
        internal const string RoundKey = "1 - Quality of Life/Round minimap";

        /// <summary>
        /// These may be null until bound elsewhere; Off and Choice read a null entry as off or
        /// "Game".
        /// </summary>
        internal static ConfigEntry<string> Style;
        internal static ConfigEntry<string> Colours;
        internal static ConfigEntry<bool> Clusters;
        internal static ConfigEntry<bool> Cone;
        internal static ConfigEntry<bool> Round;

        /// <summary>
        /// Resolves the game's pin list field on first use and keeps the accessor for later calls.
        /// </summary>
        private static readonly FieldInfoRef PinsField = new FieldInfoRef();
        /// <summary>
        /// Set after the first sync warning, so a failure that repeats every frame is logged once.
        /// </summary>
        private static bool _syncTold;

        /// <summary>
        /// True when the entry is missing, switched off, or its key is set aside.
        /// </summary>
        private static bool Off(ConfigEntry<bool> entry, string key)
            => entry == null || !entry.Value || StepAside.IsAside(key);

        /// <summary>
        /// Falls back to "Game" for a missing entry, a set-aside key or a null value, so callers
        /// can compare with string literals without null checks.
        /// </summary>
        private static string Choice(ConfigEntry<string> entry, string key)
            => entry != null && !StepAside.IsAside(key) ? entry.Value ?? "Game" : "Game";

        internal static void Tick()
        {
            // With no map the round-minimap objects are forgotten, so RoundTick builds a fresh
            // mask once a map exists again rather than relying on references to the old one.
            Minimap map = Minimap.instance;
            if (map == null) { _holder = null; _rim = null; return; }
            RoundTick(map);
            ConeTick(map);
            // The legend is told only whether colouring by kind is active.
            MapLegend.Tick(map, Choice(Colours, ColourKey) == "By kind");
        }

        /// <summary>
        /// Runs after the game has laid the pins out, so its own pass does not undo what is done here.
        /// </summary>
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.UpdatePins))]
        [HarmonyPostfix]
        private static void AfterPins(Minimap __instance)
        {
            // Any exception leaves the pins as the game drew them for this pass; the warning is
            // logged only once.
            try
            {
                Restyle(__instance);
            }
            catch (Exception e)
            {
                if (!_told) { _told = true; Plugin.Log.LogWarning("The map pin looks tripped up and stay as the game draws them: " + e.Message); }
            }
        }

        /// <summary>
        /// Each flag limits its warning to one log line for the whole session.
        /// </summary>
        private static bool _told, _namesTold;

        /// <summary>
        /// A hidden pin's picture is off, but its label belongs to a separate object the game
        /// switches on with a pin draw of its own - and that draw can land after ours this frame,
        /// so the label is switched off once more after the frame is drawn.
        /// </summary>
        [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
        [HarmonyPostfix]
        private static void KeepNamesHidden()
        {
            // Labels are only drawn on the large map, and with nothing hidden there is nothing to
            // keep off.
            if (Hidden.Count == 0) return;
            Minimap map = Minimap.instance;
            if (map == null || map.m_mode != Minimap.MapMode.Large) return;
            try
            {
                foreach (Minimap.PinData pin in Hidden)
                {
                    // Any link in the chain may be missing, for example a pin whose label was
                    // never made.
                    GameObject name = pin?.m_NamePinData?.PinNameGameObject;
                    if (name != null && name.activeSelf) name.SetActive(false);
                }
            }
            catch (Exception e)
            {
                if (!_namesTold) { _namesTold = true; Plugin.Log.LogWarning("Hidden map pin names could not be kept hidden this frame: " + e.Message); }
            }
        }

        /// <summary>
        /// Works in this order: prune the caches, hide filtered pins, lay underlays, tint, trim to
        /// the circle, then cluster or unhide, and finally clear stale badges.
        /// </summary>
        private static void Restyle(Minimap map)
        {
            // Null when the m_pins field could not be resolved; nothing is restyled then.
            List<Minimap.PinData> all = PinsField.Of(map);
            if (all == null) return;

            string style = Choice(Style, StyleKey);
            bool tint = Choice(Colours, ColourKey) == "By kind";
            bool big = map.m_mode == Minimap.MapMode.Large;
            // Clusters are only made on the large map; the small map keeps the game's pins.
            bool clusterOn = big && !Off(Clusters, ClusterKey);
            // The round trim only applies to the small map, and only while the round minimap is
            // switched on.
            bool shape = !big && !Off(Round, RoundKey);

            bool underlays = style == "Shadow" || style == "Plate";
            bool hiding = AutoPinToggle.Hiding;
            bool searching = big && MapPinSearch.Active;
            // Returns only when nothing is asked for and no earlier pass left work to undo;
            // leftover underlays (_backsOn), hidden pins or badges keep the pass running so they
            // are switched back.
            if (!underlays && !tint && !clusterOn && !shape && !hiding && !searching && !_backsOn && Hidden.Count == 0 && Badged.Count == 0) return;

            Prune();
            // Pins whose UI object the game has destroyed are dropped so later loops can use
            // m_uiElement freely.
            if (Hidden.Count > 0) Hidden.RemoveWhere(p => p == null || p.m_uiElement == null);
            if (Badged.Count > 0) Badged.RemoveWhere(p => p == null || p.m_uiElement == null);

            // Where the small map's round circle is left of the square it sits in, so a pin is measured
            // from the centre of the circle rather than of the square.
            bool trim = false;
            // Centre and radius of the circle in the map image's coordinates; e.g. a 200x200 image
            // with m_pinSizeSmall 16 gives centre (100,100) and reach 100 - 3.2 = 96.8.
            Vector2 centre = Vector2.zero;
            float reach = 0f;
            if (shape && map.m_mapImageSmall != null)
            {
                Rect r = map.m_mapImageSmall.rectTransform.rect;
                centre = new Vector2(r.width * 0.5f, r.height * 0.5f);
                reach = Mathf.Min(r.width, r.height) * 0.5f - map.m_pinSizeSmall * 0.2f;
                trim = true;
            }

            // Also true for one pass after underlays are turned off, so Back can switch the
            // existing ones off.
            bool needsBack = underlays || _backsOn;

            // Rebuilt every pass with the pins that survive filtering and trimming, in the game's
            // list order; Group indexes into it.
            Shown.Clear();
            foreach (Minimap.PinData pin in all)
            {
                if (pin?.m_uiElement == null) continue;

                // A filtered pin gets no underlay, tint or cluster and is never added to Shown.
                if (hiding && AutoPinToggle.Hides(pin) || searching && MapPinSearch.Hides(pin)) { Hide(pin); continue; }

                // Called with underlays false, Back only switches an existing underlay off.
                if (needsBack) Back(pin, style, underlays);

                // The tint is applied only while the icon is still the game's sprite for that pin
                // type.
                if (tint && pin.m_iconElement != null && pin.m_icon != null
                    && pin.m_icon == Compass.PinIcon(pin.m_type))
                {
                    // Only a sprite the game itself gave the pin gets the colour, so an icon a mod
                    // has given a pin keeps its own.
                    Color kind = Tint(pin.m_type), drawn = pin.m_iconElement.color;
                    // Multiplies the colour the icon currently has and keeps its alpha; a white
                    // icon of type Icon0 becomes (1, 0.62, 0.32). Types without a tint get white,
                    // which changes nothing.
                    pin.m_iconElement.color = new Color(
                        drawn.r * kind.r, drawn.g * kind.g, drawn.b * kind.b, drawn.a);
                }

                // Compares squared distances, so no square root is needed; pins past the rim are
                // hidden rather than drawn on the see-through corners.
                if (trim && (pin.m_uiElement.anchoredPosition - centre).sqrMagnitude > reach * reach)
                { Hide(pin); continue; }
                Shown.Add(pin);
            }

            // Remembered so the next pass knows whether underlays still need switching off.
            _backsOn = underlays;

            // What was badged last pass but is not this one has a count still on it.
            WasBadged.Clear();
            // Badged is emptied so Group fills it fresh; WasBadged keeps last pass's set for
            // ClearBadges.
            if (Badged.Count > 0) { WasBadged.UnionWith(Badged); Badged.Clear(); }

            // Without clustering every visible pin is unhidden, which brings back pins that an
            // earlier cluster, filter or trim had hidden.
            if (clusterOn) Group(map); else foreach (Minimap.PinData pin in Shown) Unhide(pin);

            // Must run after Group, because Group decides which pins are badged this pass.
            ClearBadges();
        }

        /// <summary>
        /// The pieces this puts behind a pin, found once rather than searched for on every pass.
        /// </summary>
        private sealed class Parts
        {
            public Transform Back;
            public Image BackImage;
            public Transform Count;
            public Text CountText;
            /// <summary>
            /// -1 never matches a real count, so the first Badge call always writes the text.
            /// </summary>
            public int Number = -1;
        }

        /// <summary>
        /// Keyed by each pin's UI object; entries for destroyed objects linger until Prune removes
        /// them.
        /// </summary>
        private static readonly Dictionary<RectTransform, Parts> PartsOf = new Dictionary<RectTransform, Parts>();
        /// <summary>
        /// Scratch list, because the dictionary cannot be changed while its keys are being
        /// enumerated.
        /// </summary>
        private static readonly List<RectTransform> Gone = new List<RectTransform>();
        private static float _nextPrune;

        /// <summary>
        /// Looks up the named children once per UI object; a missing child is cached as null and
        /// filled in by Back or Badge when they create it.
        /// </summary>
        private static Parts PartsFor(RectTransform ui)
        {
            if (!PartsOf.TryGetValue(ui, out Parts parts))
            {
                parts = new Parts();
                parts.Back = ui.Find(BackName);
                parts.BackImage = parts.Back != null ? parts.Back.GetComponent<Image>() : null;
                parts.Count = ui.Find(CountName);
                parts.CountText = parts.Count != null ? parts.Count.GetComponent<Text>() : null;
                PartsOf[ui] = parts;
            }
            return parts;
        }

        /// <summary>
        /// Drops the pieces of pins the game has destroyed, at most every few seconds.
        /// </summary>
        private static void Prune()
        {
            // Unscaled time keeps pruning on schedule even when the game's time scale is zero.
            float t = Time.unscaledTime;
            if (t < _nextPrune) return;
            _nextPrune = t + 5f;
            Gone.Clear();
            // Unity's == makes a destroyed RectTransform equal null while it is still a key in the
            // dictionary.
            foreach (RectTransform key in PartsOf.Keys) if (key == null) Gone.Add(key);
            foreach (RectTransform key in Gone) PartsOf.Remove(key);
            Gone.Clear();
        }

        private static void Hide(Minimap.PinData pin)
        {
            // The active check avoids calling SetActive with a value that is already set.
            if (pin.m_uiElement != null && pin.m_uiElement.gameObject.activeSelf)
                pin.m_uiElement.gameObject.SetActive(false);
            // The icon goes, but the label is its own object and would stay - a pin's name drawn on
            // the map with nothing beside it to say what it belongs to.
            if (pin.m_NamePinData?.PinNameGameObject != null)
                pin.m_NamePinData.PinNameGameObject.SetActive(false);
            // Recorded so Unhide and KeepNamesHidden act only on pins this class hid.
            Hidden.Add(pin);
        }

        private static void Unhide(Minimap.PinData pin)
        {
            // A pin not in Hidden is left alone, so pins the game hid on its own stay hidden. The
            // label is not switched back here; only the picture is.
            if (!Hidden.Remove(pin)) return;
            if (pin.m_uiElement != null && !pin.m_uiElement.gameObject.activeSelf)
                pin.m_uiElement.gameObject.SetActive(true);
        }

        // ---- clustering --------------------------------------------------------

        // Lower means more worth showing on top of a cluster; a pin the player placed and saved
        // comes before the rest.
        private static int Weight(Minimap.PinData pin)
        {
            // Ties keep the earlier pin, because Group replaces the kept pin only on a strictly
            // lower weight.
            switch (pin.m_type)
            {
                case Minimap.PinType.Death: return 0;
                case Minimap.PinType.Boss: return 1;
                case Minimap.PinType.Bed: return 2;
                // Saved pins with owner 0 weigh 3 and every other pin weighs 4.
                default: return pin.m_save && pin.m_ownerID == 0 ? 3 : 4;
            }
        }

        /// <summary>
        /// Whether a pin may be put in a cluster: not one that covers an area, moves on its own,
        /// or stands for a player, a shout, a ping or an event.
        /// </summary>
        private static bool Groupable(Minimap.PinData pin)
        {
            // A pin with a world size or with animation is never grouped, whatever its type.
            if (pin.m_worldSize > 0f || pin.m_animate) return false;
            switch (pin.m_type)
            {
                case Minimap.PinType.Shout:
                case Minimap.PinType.Player:
                case Minimap.PinType.RandomEvent:
                case Minimap.PinType.Ping:
                case Minimap.PinType.EventArea:
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Maps a grid cell key to the indices in Shown of groupable pins in that cell.
        /// </summary>
        private static readonly Dictionary<long, List<int>> Grid = new Dictionary<long, List<int>>();
        private static readonly List<int> Members = new List<int>();
        /// <summary>
        /// Pool of emptied cell lists, so rebuilding the grid allocates nothing once it has warmed
        /// up.
        /// </summary>
        private static readonly Stack<List<int>> Spare = new Stack<List<int>>();
        private static readonly HashSet<Minimap.PinData> WasBadged = new HashSet<Minimap.PinData>();
        /// <summary>
        /// One flag per index in Shown, marking pins already seeded or absorbed into a cluster this
        /// pass.
        /// </summary>
        private static bool[] _taken = new bool[64];

        private static void Group(Minimap map)
        {
            // The cluster radius and the grid cell side are the same length, never below 8; a
            // large pin size of 32 gives 22.4.
            float size = Mathf.Max(8f, map.m_pinSizeLarge * 0.7f);

            // The lists the grid is built on are kept between frames as well - this runs every redraw.
            foreach (List<int> cell in Grid.Values) { cell.Clear(); Spare.Push(cell); }
            Grid.Clear();
            for (int i = 0; i < Shown.Count; i++)
            {
                if (!Groupable(Shown[i])) continue;
                Vector2 at = Shown[i].m_uiElement.anchoredPosition;
                long key = Cell(Mathf.FloorToInt(at.x / size), Mathf.FloorToInt(at.y / size));
                if (!Grid.TryGetValue(key, out List<int> cell)) { cell = Spare.Count > 0 ? Spare.Pop() : new List<int>(); Grid[key] = cell; }
                cell.Add(i);
            }

            // Grows to the next power of two, e.g. 70 pins give 128, so growth is rare; only the
            // first Shown.Count flags are cleared.
            if (_taken.Length < Shown.Count) _taken = new bool[Mathf.NextPowerOfTwo(Shown.Count)];
            bool[] taken = _taken;
            Array.Clear(taken, 0, Shown.Count);

            for (int i = 0; i < Shown.Count; i++)
            {
                Minimap.PinData seed = Shown[i];
                // Seeds are taken in Shown order, and a pin already absorbed by an earlier seed is
                // skipped.
                if (taken[i]) continue;
                taken[i] = true;
                // Ungroupable pins are never put in the grid, so they stand alone and cannot be
                // absorbed by a seed.
                if (!Groupable(seed)) { Unhide(seed); continue; }

                Members.Clear();
                Members.Add(i);
                Vector2 at = seed.m_uiElement.anchoredPosition;
                int cx = Mathf.FloorToInt(at.x / size), cy = Mathf.FloorToInt(at.y / size);
                // With cell side equal to the radius, any pin within reach of the seed lies in one
                // of the nine cells around it. Membership is measured from the seed only, so
                // clusters do not chain.
                for (int dx = -1; dx <= 1; dx++)
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        if (!Grid.TryGetValue(Cell(cx + dx, cy + dy), out List<int> cell)) continue;
                        foreach (int j in cell)
                        {
                            if (taken[j]) continue;
                            if ((Shown[j].m_uiElement.anchoredPosition - at).sqrMagnitude <= size * size)
                            { taken[j] = true; Members.Add(j); }
                        }
                    }

                // The lightest-weight member stays visible and the rest are hidden behind it.
                int keep = Members[0];
                foreach (int m in Members) if (Weight(Shown[m]) < Weight(Shown[keep])) keep = m;
                foreach (int m in Members)
                {
                    if (m == keep) Unhide(Shown[m]); else Hide(Shown[m]);
                }
                // The count includes the kept pin; a pin with no neighbours gets no badge.
                if (Members.Count > 1) Badge(Shown[keep], Members.Count);
            }
        }

        /// <summary>
        /// x fills the upper 32 bits and y, cast to unsigned, the lower, so a negative y cannot
        /// spread into x; e.g. x = -1, y = 2 gives 0xFFFFFFFF00000002.
        /// </summary>
        private static long Cell(int x, int y) => ((long)x << 32) ^ (uint)y;

        /// <summary>
        /// Takes down the count of every pin that had one last pass and has none now, once the pass
        /// that lays the badges out is over.
        /// </summary>
        private static void ClearBadges()
        {
            // A pin badged again this pass keeps its count; only pins that lost their cluster have
            // it switched off.
            foreach (Minimap.PinData pin in WasBadged)
            {
                if (pin == null || pin.m_uiElement == null || Badged.Contains(pin)) continue;
                // Found from the map of them rather than searched for.
                Transform count = PartsFor(pin.m_uiElement).Count;
                if (count != null && count.gameObject.activeSelf) count.gameObject.SetActive(false);
            }
            WasBadged.Clear();
        }

        /// <summary>
        /// Makes the count text once per pin as a child of its UI object, after that only switching
        /// it on and updating the number.
        /// </summary>
        private static void Badge(Minimap.PinData pin, int count)
        {
            Parts parts = PartsFor(pin.m_uiElement);
            Transform made = parts.Count;
            if (made == null)
            {
                GUIManager gui = GUIManager.Instance;
                // Without Jotunn's GUI manager no badge is made, and the pin is not recorded in
                // Badged.
                if (gui == null) return;
                GameObject shown = gui.CreateText("", pin.m_uiElement, new Vector2(1f, 1f),
                    new Vector2(1f, 1f), Vector2.zero, gui.AveriaSerifBold, 16,
                    new Color(1f, 0.85f, 0.45f, 1f), true, Color.black, 40f, 20f, false);
                shown.name = CountName;
                RectTransform rect = (RectTransform)shown.transform;
                // Anchored at the pin's top-right corner with a left-middle pivot, so the number
                // grows to the right of the icon.
                rect.pivot = new Vector2(0f, 0.5f);
                rect.anchoredPosition = new Vector2(-6f, -4f);
                Text made2 = shown.GetComponent<Text>();
                if (made2 != null) { made2.alignment = TextAnchor.MiddleLeft; made2.raycastTarget = false; }
                parts.Count = shown.transform;
                parts.CountText = made2;
                // Forces the text write below for the new object.
                parts.Number = -1;
            }
            else
            {
                if (!made.gameObject.activeSelf) made.gameObject.SetActive(true);
            }
            Text text = parts.CountText;
            // Only written when the number changes, so the text is not rebuilt on every pass.
            if (text != null && parts.Number != count) { parts.Number = count; text.text = count.ToString(); }
            // Read by the next pass's ClearBadges through WasBadged.
            Badged.Add(pin);
        }

        // ---- the look ----------------------------------------------------------

        /// <summary>
        /// Sprites are built once and kept.
        /// </summary>
        private static Sprite _shadow, _plate, _cone, _circle, _ring;

        /// <summary>
        /// The names let PartsFor find objects made earlier with Find, so they are reused rather
        /// than duplicated after the cache is pruned.
        /// </summary>
        private const string BackName = "CysaRaPinBack";
        private const string CountName = "CysaRaPinCount";
        private const string ConeName = "CysaRaViewCone";

        /// <summary>
        /// True when the last pass drew underlays.
        /// </summary>
        private static bool _backsOn;
        /// <summary>
        /// Pins this class has switched off; it must hold exactly those so Unhide and Unmake
        /// restore only them.
        /// </summary>
        private static readonly HashSet<Minimap.PinData> Hidden = new HashSet<Minimap.PinData>();
        private static readonly HashSet<Minimap.PinData> Badged = new HashSet<Minimap.PinData>();
        /// <summary>
        /// Scratch list that Restyle rebuilds each pass.
        /// </summary>
        private static readonly List<Minimap.PinData> Shown = new List<Minimap.PinData>();

        /// <summary>
        /// With backs false any existing underlay is only switched off. Otherwise it is created
        /// once as the pin's first child, so it draws behind the icon.
        /// </summary>
        private static void Back(Minimap.PinData pin, string style, bool backs)
        {
            Parts parts = PartsFor(pin.m_uiElement);
            Transform made = parts.Back;
            if (!backs) { if (made != null && made.gameObject.activeSelf) made.gameObject.SetActive(false); return; }

            Image image;
            if (made == null)
            {
                GameObject backGo = new GameObject(BackName, typeof(RectTransform));
                backGo.transform.SetParent(pin.m_uiElement, false);
                backGo.transform.SetAsFirstSibling();
                RectTransform rect = (RectTransform)backGo.transform;
                rect.anchorMin = new Vector2(0.5f, 0.5f);
                rect.anchorMax = new Vector2(0.5f, 0.5f);
                rect.anchoredPosition = Vector2.zero;
                image = backGo.AddComponent<Image>();
                image.raycastTarget = false;
                made = backGo.transform;
                parts.Back = made;
                parts.BackImage = image;
            }
            else
            {
                image = parts.BackImage;
                if (!made.gameObject.activeSelf) made.gameObject.SetActive(true);
            }
            // Null when an underlay found by name has no Image component.
            if (image == null) return;

            Sprite wanted = style == "Plate" ? Plate() : Shadow();
            if (image.sprite != wanted) image.sprite = wanted;

            // Sized from the pin's larger side: a 24x24 pin gives 27.6 for Plate and 36 for
            // Shadow.
            float size = Mathf.Max(pin.m_uiElement.rect.width, pin.m_uiElement.rect.height)
                * (style == "Plate" ? 1.15f : 1.5f);
            RectTransform back = (RectTransform)made;
            Vector2 wantedSize = new Vector2(size, size);
            // Only written when it changes, so the layout is not marked dirty on every pass.
            if (back.sizeDelta != wantedSize) back.sizeDelta = wantedSize;

            // Follows the icon's alpha, so a faded pin gets a faded underlay.
            float a = pin.m_iconElement != null ? pin.m_iconElement.color.a : 1f;
            image.color = new Color(1f, 1f, 1f, a);
        }

        /// <summary>
        /// Makes the same per-kind colours available outside this class.
        /// </summary>
        internal static Color TintOf(Minimap.PinType type) { return Tint(type); }

        private static Color Tint(Minimap.PinType type)
        {
            switch (type)
            {
                case Minimap.PinType.Icon0: return new Color(1.00f, 0.62f, 0.32f);
                case Minimap.PinType.Icon1: return new Color(0.58f, 0.82f, 1.00f);
                case Minimap.PinType.Icon2: return new Color(1.00f, 0.86f, 0.42f);
                case Minimap.PinType.Icon3: return new Color(0.72f, 1.00f, 0.62f);
                case Minimap.PinType.Icon4: return new Color(0.82f, 0.62f, 1.00f);
                case Minimap.PinType.Death: return new Color(1.00f, 0.42f, 0.36f);
                case Minimap.PinType.Boss: return new Color(1.00f, 0.76f, 0.30f);
                case Minimap.PinType.Bed: return new Color(0.62f, 0.92f, 0.92f);
                default: return Color.white;
            }
        }

        // ---- cone --------------------------------------------------------------

        private static RectTransform _smallMarker, _largeMarker;
        /// <summary>
        /// The cone found or made for the marker last seen; a new marker object makes Place search
        /// for it again.
        /// </summary>
        private static Transform _smallCone, _largeCone;

        private static void ConeTick(Minimap map)
        {
            // Without a local player there is no heading to show, so the cone is switched off.
            bool wanted = !Off(Cone, ConeKey) && Player.m_localPlayer != null;
            Place(map.m_smallMarker, wanted, 3.2f, ref _smallMarker, ref _smallCone);
            Place(map.m_largeMarker, wanted, 3.6f, ref _largeMarker, ref _largeCone);
        }

        /// <summary>
        /// The cone is a child of the marker, so it moves and turns with it; its bottom-centre
        /// pivot makes it reach out from the marker. Size is the larger of 16 and the marker width,
        /// times scale: width 20 at 3.2 gives 64.
        /// </summary>
        private static void Place(RectTransform marker, bool wanted, float scale, ref RectTransform seen, ref Transform cone)
        {
            if (marker == null) return;
            if (marker != seen) { seen = marker; cone = marker.Find(ConeName); }
            Transform made = cone;
            if (!wanted) { if (made != null && made.gameObject.activeSelf) made.gameObject.SetActive(false); return; }
            if (made == null)
            {
                GameObject go = new GameObject(ConeName, typeof(RectTransform));
                go.transform.SetParent(marker, false);
                go.transform.SetAsFirstSibling();
                RectTransform rect = (RectTransform)go.transform;
                rect.anchorMin = new Vector2(0.5f, 0.5f);
                rect.anchorMax = new Vector2(0.5f, 0.5f);
                rect.pivot = new Vector2(0.5f, 0f);
                rect.anchoredPosition = Vector2.zero;
                float size = Mathf.Max(16f, marker.rect.width) * scale;
                rect.sizeDelta = new Vector2(size, size);
                Image image = go.AddComponent<Image>();
                image.sprite = ConeSprite();
                image.raycastTarget = false;
                image.color = new Color(1f, 0.93f, 0.7f, 0.55f);
                made = go.transform;
                cone = made;
            }
            if (!made.gameObject.activeSelf) made.gameObject.SetActive(true);
        }

        // ---- round small map ---------------------------------------------------

        private static GameObject _holder, _rim;
        /// <summary>
        /// The map image's sibling index and layout before the mask went in, kept so Unmake can put
        /// it back.
        /// </summary>
        private static RectTransform _mapImage;
        private static Image _frame;
        private static Color _frameColour;
        private static int _mapIndex;
        private static Vector2 _anchorMin, _anchorMax, _offsetMin, _offsetMax, _pivot;

        /// <summary>
        /// Builds or removes the mask only when the wanted state differs from what exists.
        /// </summary>
        private static void RoundTick(Minimap map)
        {
            RawImage image = map.m_mapImageSmall;
            bool wanted = !Off(Round, RoundKey) && image != null;
            if (wanted && _holder == null) Make(image);
            else if (!wanted && _holder != null) Unmake();
        }

        [HarmonyPatch(typeof(Minimap), "Update")]
        [HarmonyPostfix]
        private static void AfterMapUpdate(Minimap __instance)
        {
            // Nothing to sync unless the round mask exists.
            if (_holder == null || __instance == null) return;
            try { SyncMask(__instance.m_mapImageSmall); }
            catch (Exception e)
            {
                if (!_syncTold) { _syncTold = true; Plugin.Log.LogWarning("The round minimap could not follow the map this frame: " + e.Message); }
            }
        }

        /// <summary>
        /// Copies the map's material onto the one its renderer draws with, keeping the stencil
        /// settings and the clip-alpha keyword the mask put there.
        /// </summary>
        private static readonly string[] StencilKeys = { "_Stencil", "_StencilComp", "_StencilOp",
            "_StencilReadMask", "_StencilWriteMask", "_ColorMask", "_UseUIAlphaClip" };
        /// <summary>
        /// Scratch values read from the masked material; NaN marks a property it lacks, which is
        /// then not written back.
        /// </summary>
        private static readonly float[] StencilKept = new float[7];

        /// <summary>
        /// Unity UI's mask draws the image with a separate material copy, so changes the game makes
        /// to its own material would not show. Properties are copied across only when the two
        /// differ but share a shader.
        /// </summary>
        private static void SyncMask(RawImage image)
        {
            if (image == null || image.canvasRenderer == null || image.canvasRenderer.materialCount == 0) return;
            Material want = image.material;
            Material held = image.canvasRenderer.GetMaterial(0);
            if (want == null || held == null || held == want || held.shader != want.shader) return;
            for (int i = 0; i < StencilKeys.Length; i++)
                StencilKept[i] = held.HasProperty(StencilKeys[i]) ? held.GetFloat(StencilKeys[i]) : float.NaN;
            bool alphaClip = held.IsKeywordEnabled("UNITY_UI_ALPHACLIP");
            // Copying overwrites the stencil values and keyword the mask set, which is why they
            // are saved before and restored after.
            held.CopyPropertiesFromMaterial(want);
            for (int i = 0; i < StencilKeys.Length; i++)
                if (!float.IsNaN(StencilKept[i])) held.SetFloat(StencilKeys[i], StencilKept[i]);
            if (alphaClip) held.EnableKeyword("UNITY_UI_ALPHACLIP");
            else held.DisableKeyword("UNITY_UI_ALPHACLIP");
        }

        /// <summary>
        /// Puts the small map inside a round mask at the place it held, with a rim drawn over it,
        /// and makes the square frame behind it see-through.
        /// </summary>
        private static void Make(RawImage image)
        {
            // The holder takes the map's slot, sibling index and layout; the map is stretched to
            // fill it, and the rim sits one index above so it draws over the map.
            RectTransform rect = image.rectTransform;
            RectTransform slot = rect.parent as RectTransform;
            if (slot == null) return;

            _mapImage = rect;
            _mapIndex = rect.GetSiblingIndex();
            _anchorMin = rect.anchorMin; _anchorMax = rect.anchorMax;
            _offsetMin = rect.offsetMin; _offsetMax = rect.offsetMax; _pivot = rect.pivot;

            _holder = new GameObject("CysaRaRoundMinimap", typeof(RectTransform));
            _holder.layer = rect.gameObject.layer;
            RectTransform holder = (RectTransform)_holder.transform;
            holder.SetParent(slot, false);
            holder.SetSiblingIndex(_mapIndex);
            Copy(holder);

            Image circle = _holder.AddComponent<Image>();
            circle.sprite = Circle();
            circle.raycastTarget = false;
            // The circle only serves as the mask shape; showMaskGraphic false keeps it from
            // drawing itself.
            _holder.AddComponent<Mask>().showMaskGraphic = false;

            rect.SetParent(holder, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = _pivot;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;

            _rim = new GameObject("CysaRaRoundMinimapRim", typeof(RectTransform));
            _rim.layer = rect.gameObject.layer;
            RectTransform rim = (RectTransform)_rim.transform;
            rim.SetParent(slot, false);
            rim.SetSiblingIndex(_mapIndex + 1);
            Copy(rim);
            Image ring = _rim.AddComponent<Image>();
            ring.sprite = Ring();
            ring.raycastTarget = false;
            // The square frame is made see-through while the map is round.
            _frame = slot.GetComponent<Image>();
            if (_frame != null) { _frameColour = _frame.color; _frame.color = new Color(_frameColour.r, _frameColour.g, _frameColour.b, 0f); }

            // Asks the game to redraw pins next update, so Restyle trims them to the circle at
            // once.
            if (Minimap.instance != null) Traverse.Create(Minimap.instance).Field("m_pinUpdateRequired").SetValue(true);
        }

        private static void Copy(RectTransform rect)
        {
            rect.anchorMin = _anchorMin;
            rect.anchorMax = _anchorMax;
            rect.pivot = _pivot;
            rect.offsetMin = _offsetMin;
            rect.offsetMax = _offsetMax;
            // The unit scale keeps the holder and rim the same size as the map they replace.
            rect.localScale = Vector3.one;
        }

        private static void Unmake()
        {
            if (_mapImage != null && _holder != null)
            {
                RectTransform slot = _holder.transform.parent as RectTransform;
                if (slot != null)
                {
                    _mapImage.SetParent(slot, false);
                    // Clamped to the last index, since the slot may now have fewer children than
                    // when the index was saved.
                    _mapImage.SetSiblingIndex(Mathf.Min(_mapIndex, slot.childCount - 1));
                    _mapImage.anchorMin = _anchorMin; _mapImage.anchorMax = _anchorMax;
                    _mapImage.pivot = _pivot; _mapImage.offsetMin = _offsetMin; _mapImage.offsetMax = _offsetMax;
                }
            }
            if (_frame != null) _frame.color = _frameColour;
            if (_holder != null) UnityEngine.Object.Destroy(_holder);
            if (_rim != null) UnityEngine.Object.Destroy(_rim);
            _holder = null; _rim = null; _frame = null; _mapImage = null;
            // Iterates over a copy because Unhide removes pins from Hidden, which brings back the
            // pins the circle trimmed.
            foreach (Minimap.PinData pin in new List<Minimap.PinData>(Hidden)) Unhide(pin);
            if (Minimap.instance != null) Traverse.Create(Minimap.instance).Field("m_pinUpdateRequired").SetValue(true);
        }

        // ---- sprites -----------------------------------------------------------

        private static Sprite Make(int size, Func<float, float, Color32> paint)
        {
            // Fills a square texture by calling paint with u and v running from -1 to 1 at pixel
            // centres; at size 64 the first pixel gets u = -0.984375. Apply with true drops the
            // CPU-side pixel copy.
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            Color32[] pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float u = ((x + 0.5f) / size) * 2f - 1f;
                    float v = ((y + 0.5f) / size) * 2f - 1f;
                    pixels[y * size + x] = paint(u, v);
                }
            texture.SetPixels32(pixels);
            texture.Apply(false, true);
            return Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>
        /// Clamps to 0..1 and scales to a byte alpha.
        /// </summary>
        private static byte A(float value) { return (byte)Mathf.RoundToInt(Mathf.Clamp01(value) * 255f); }

        private static Sprite Shadow()
        {
            // Centre alpha is 0.7 of full, fading from distance 0.25 to nothing at the edge.
            return _shadow != null ? _shadow : _shadow = Make(64, (u, v) =>
            {
                float d = Mathf.Sqrt(u * u + v * v);
                return new Color32(0, 0, 0, A((1f - Mathf.SmoothStep(0.25f, 1f, d)) * 0.7f));
            });
        }

        private static Sprite Plate()
        {
            return _plate != null ? _plate : _plate = Make(64, (u, v) =>
            {
                float d = Mathf.Sqrt(u * u + v * v);
                // A dark fill inside distance 0.8, a coloured band out to about 0.98, and a soft
                // outer edge from 0.9 onward.
                float inside = 1f - Mathf.SmoothStep(0.9f, 0.98f, d);
                if (d <= 0.8f) return new Color32(30, 24, 18, A(inside * 0.88f));
                return new Color32(214, 170, 92, A(inside)); // gold edge
            });
        }

        private static Sprite ConeSprite()
        {
            return _cone != null ? _cone : _cone = Make(128, (u, v) =>
            {
                // Half-width grows as t times 0.62; at t = 0.5 it is 0.31, fully opaque sideways
                // up to 0.217, and the whole cone fades toward the far end.
                float t = (v + 1f) * 0.5f;           // 0 at the marker, 1 at the far end
                float across = Mathf.Abs(u);
                float spread = t * 0.62f;
                // Transparent right at the tip and outside the wedge.
                if (t <= 0.02f || across > spread) return new Color32(255, 255, 255, 0);
                float inside = 1f - Mathf.SmoothStep(spread * 0.7f, spread, across);
                float high = 1f - Mathf.SmoothStep(0.15f, 1f, t);
                return new Color32(255, 255, 255, A(inside * high));
            });
        }

        private static Sprite Circle()
        {
            return _circle != null ? _circle : _circle = Make(256, (u, v) =>
            {
                float d = Mathf.Sqrt(u * u + v * v);
                // Opaque out to 0.985 with a soft edge to 1, so the mask gives the map a smooth
                // round border.
                return new Color32(255, 255, 255, A(1f - Mathf.SmoothStep(0.985f, 1f, d)));
            });
        }

        private static Sprite Ring()
        {
            return _ring != null ? _ring : _ring = Make(256, (u, v) =>
            {
                float d = Mathf.Sqrt(u * u + v * v);
                float outer = 1f - Mathf.SmoothStep(0.985f, 1f, d);
                // Clear inside 0.94, so the map shows through; a thin band up to 0.955, then a
                // darker band that fades out at the rim.
                if (d < 0.94f) return new Color32(0, 0, 0, 0);
                if (d < 0.955f) return new Color32(214, 170, 92, A(Mathf.SmoothStep(0.94f, 0.948f, d)));
                return new Color32(28, 22, 16, A(outer * 0.95f));
            });
        }

        /// <summary>
        /// Tries the field lookup once; on failure Of keeps returning null and pins are left as the
        /// game draws them.
        /// </summary>
        private sealed class FieldInfoRef
        {
            private AccessTools.FieldRef<Minimap, List<Minimap.PinData>> _ref;
            private bool _tried;

            internal List<Minimap.PinData> Of(Minimap map)
            {
                if (!_tried)
                {
                    _tried = true;
                    try { _ref = AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins"); }
                    catch (Exception) { _ref = null; }
                }
                return _ref != null && map != null ? _ref(map) : null;
            }
        }
    }
}
