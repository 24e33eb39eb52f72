/*
 * Draws links on the large map between the portal under the cursor and every other portal sharing
 * its tag, each as a pulsing gold line with a distance label at its middle. A Harmony postfix on
 * TeleportWorld.Awake collects portals into Live. Tick drives the rest: at most every three
 * seconds Scan records each valid portal's position and tag in Seen by object id, and drops ids
 * whose object has vanished. Each frame the large map is open, Draw merges Seen with "Portal: "
 * map markers through Gather, picks the nearest portal to the cursor and takes lines and labels
 * from two pools, hiding whatever it did not use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    [HarmonyPatch]
    internal static class PortalLinks
    {
        /// <summary>
        /// Passed to StepAside.IsAside in Tick; while that returns true, every link is hidden.
        /// </summary>
        internal const string SettingKey = "1 - Quality of Life/Portal links on the map";

        /// <summary>
        /// Map markers whose name starts with this exact, case-sensitive text count as portals, and
        /// the rest of the name is their tag, so "Portal: home" has the tag "home".
        /// </summary>
        private const string MarkerPrefix = "Portal: ";

        /// <summary>How close the cursor must be to a portal on the map for its links to appear.</summary>
        private const float HoverPixels = 22f;

        /// <summary>
        /// Tick treats a null entry the same as a false one and hides everything.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;

        /// <summary>Everything drawn for the links, on one layer laid over the map picture and
        /// beneath everything else placed on it.</summary>
        private static RectTransform _layer;

        /// <summary>The map the layer was built on, so a new map's is built too and the old one is not reused.</summary>
        private static Minimap _map;

        /// <summary>When the portals were last found, so it is not done every frame.</summary>
        private static float _nextScan;

        /// <summary>How many of the drawn lines and labels are in use, so the rest can be put away.</summary>
        private static int _used;
        /// <summary>
        /// Kept apart from _used because Label can return without taking a label when no GUIManager
        /// exists, so the two counts can differ.
        /// </summary>
        private static int _labelsUsed;

        /// <summary>Every portal that has come into the world and is still there.</summary>
        private static readonly List<TeleportWorld> Live = new List<TeleportWorld>();

        /// <summary>Every portal noted so far, by its object id.</summary>
        private static readonly Dictionary<ZDOID, Gate> Seen = new Dictionary<ZDOID, Gate>();

        /// <summary>Noted portals whose object no longer exists, gathered before they are dropped.</summary>
        private static readonly List<ZDOID> Gone = new List<ZDOID>();

        /// <summary>The portals drawn this frame.</summary>
        private static readonly List<Gate> Known = new List<Gate>();

        /// <summary>
        /// Slots may hold destroyed objects, which compare equal to null; Line replaces such a slot
        /// in place so the indexes stay in step with _used.
        /// </summary>
        private static readonly List<Image> Lines = new List<Image>();
        private static readonly List<Text> Labels = new List<Text>();

        /// <summary>
        /// A portal's position and tag; two portals are linked when their tags are equal by ordinal
        /// comparison. Tag is never null, since Scan stores "" for a null text.
        /// </summary>
        private struct Gate
        {
            public Vector3 Position;
            public string Tag;
        }

        /// <summary>
        /// Runs after every portal's Awake; nothing here removes it, so Scan drops destroyed
        /// portals later.
        /// </summary>
        [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Awake))]
        [HarmonyPostfix]
        private static void Born(TeleportWorld __instance)
        {
            if (__instance != null)
            {
                Live.Add(__instance);
            }
        }

        internal static void Tick()
        {
            var map = Minimap.instance;
            // Unity equality, so a destroyed or replaced map counts as a change. The pooled lines
            // and labels hung under the old map's layer, so the pools and layer are emptied and
            // Layer builds a new one on the next Draw. Seen is cleared too, but _nextScan is kept,
            // so the next scan can be up to three seconds away.
            if (map != _map)
            {
                _map = map;
                _layer = null;
                Lines.Clear();
                Labels.Clear();
                Seen.Clear();
            }

            // Hiding rather than destroying keeps the pooled objects for when the links are shown
            // again.
            if (Enabled == null || !Enabled.Value || StepAside.IsAside(SettingKey) || map == null
                || Player.m_localPlayer == null)
            {
                HideAll();
                return;
            }

            // Uses scaled game time: a scan at 10 s sets the next for 13 s, and every Draw in
            // between works from the Seen of that last scan.
            if (Time.time >= _nextScan)
            {
                _nextScan = Time.time + 3f;
                Scan();
            }

            if (map.m_mode == Minimap.MapMode.Large && map.m_largeRoot != null
                && map.m_largeRoot.activeInHierarchy && map.m_mapImageLarge != null)
            {
                Draw(map);
                return;
            }

            HideAll();
        }

        /// <summary>Notes the portals there are now.</summary>
        private static void Scan()
        {
            // Runs backwards so RemoveAt does not shift the next unvisited entry into the current
            // index.
            for (var i = Live.Count - 1; i >= 0; i--)
            {
                var teleport = Live[i];
                if (teleport == null)
                {
                    Live.RemoveAt(i);
                    continue;
                }

                // An inactive portal stays in Live and its earlier Seen entry, if any, is kept
                // until its object id no longer resolves.
                if (!teleport.gameObject.activeInHierarchy)
                {
                    continue;
                }

                var nview = teleport.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid())
                {
                    continue;
                }

                // Keyed by object id, so each scan overwrites a portal's entry, picking up a new
                // position or renamed tag instead of adding a duplicate.
                Seen[nview.GetZDO().m_uid] = new Gate
                {
                    Position = teleport.transform.position,
                    Tag = teleport.GetText() ?? ""
                };
            }

            // A portal whose object is gone from the world, such as one taken down, is dropped.
            var zdos = ZDOMan.instance;
            // Ids are gathered first and removed afterwards because removing from a Dictionary
            // while enumerating its keys throws.
            if (zdos != null)
            {
                Gone.Clear();
                foreach (var id in Seen.Keys)
                {
                    if (zdos.GetZDO(id) == null)
                    {
                        Gone.Add(id);
                    }
                }

                foreach (var id in Gone)
                {
                    Seen.Remove(id);
                }
            }
        }

        /// <summary>Brings together the portals noted in the world and the portal markers on the map,
        /// dropping a marker where it stands too close to a portal already known.</summary>
        private static void Gather()
        {
            // Rebuilt on every Draw: world portals first, then markers, so a marker never replaces
            // a portal found in the world.
            Known.Clear();
            foreach (var gate in Seen.Values)
            {
                Known.Add(gate);
            }

            if (!MapMarkers.Allowed)
            {
                return;
            }

            foreach (var pin in MapMarkers.Shown)
            {
                if (pin == null || pin.m_name == null
                    || !pin.m_name.StartsWith(MarkerPrefix, StringComparison.Ordinal))
                {
                    continue;
                }

                var taken = false;
                foreach (var gate in Known)
                {
                    // 9 is 3 squared, so a marker within three world units of any gate already in
                    // Known, height included, is a duplicate; Known grows in this loop, so markers
                    // also suppress later markers.
                    if ((gate.Position - pin.m_pos).sqrMagnitude < 9f)
                    {
                        taken = true;
                        break;
                    }
                }

                if (!taken)
                {
                    Known.Add(new Gate { Position = pin.m_pos, Tag = pin.m_name.Substring(MarkerPrefix.Length) });
                }
            }
        }

        /// <summary>
        /// Maps a world x and z onto the map texture, then into the visible uvRect, giving a point
        /// measured from the image's lower left corner. With a texture size of 2048 and pixel size
        /// of 12, x = 0 gives u = (0 + 1024) / 2048 = 0.5; with uvRect xMin 0.4, width 0.2 and an
        /// image 1000 wide, that is (0.5 − 0.4) / 0.2 × 1000 = 500.
        /// </summary>
        private static Vector2 OnMap(Minimap map, RawImage image, Vector3 world)
        {
            var uvBox = image.uvRect;
            var size = image.rectTransform.rect;

            float half = map.m_textureSize / 2;
            var u = (world.x / map.m_pixelSize + half) / map.m_textureSize;
            var v = (world.z / map.m_pixelSize + half) / map.m_textureSize;

            return new Vector2(
                (u - uvBox.xMin) / uvBox.width * size.width,
                (v - uvBox.yMin) / uvBox.height * size.height);
        }

        private static void Draw(Minimap map)
        {
            var image = map.m_mapImageLarge;
            var layer = Layer(image);

            Gather();
            _used = 0;
            _labelsUsed = 0;

            // ScreenPointToLocalPointInRectangle needs a null camera for an overlay canvas and the
            // canvas camera otherwise.
            var canvas = image.canvas;
            var camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.worldCamera
                : null;

            // A link needs at least two known portals; when the cursor cannot be mapped onto the
            // layer, nothing is drawn and the loops below hide the pools.
            if (Known.Count > 1
                && RectTransformUtility.ScreenPointToLocalPointInRectangle(
                        layer, Input.mousePosition, camera, out var cursor))
            {
                var nearest = -1;
                // Squared distances avoid square roots, and within shrinks to each closer hit, so
                // of portals 10 and 15 pixels away the one at 10 wins; none within 22 pixels
                // leaves nearest at −1.
                var within = HoverPixels * HoverPixels;
                for (var i = 0; i < Known.Count; i++)
                {
                    var at = OnMap(map, image, Known[i].Position);
                    var distance = (at - cursor).sqrMagnitude;
                    if (distance < within)
                    {
                        within = distance;
                        nearest = i;
                    }
                }

                // A portal with an empty tag links to nothing; otherwise every other portal with
                // the identical tag gets a line, so three portals sharing one tag draw two.
                if (nearest >= 0 && Known[nearest].Tag.Length > 0)
                {
                    var gate = Known[nearest];
                    var here = OnMap(map, image, gate.Position);

                    // It comes and goes, so the eye is caught without it sitting there.
                    var brightness = 0.65f + 0.35f * Mathf.Sin(Time.unscaledTime * 4f);

                    for (var i = 0; i < Known.Count; i++)
                    {
                        if (i == nearest || !string.Equals(Known[i].Tag, gate.Tag, StringComparison.Ordinal))
                        {
                            continue;
                        }

                        var there = OnMap(map, image, Known[i].Position);
                        // Alpha is the pulsing brightness, which swings between 0.3 and 1.0 once
                        // every 2π/4 ≈ 1.57 seconds of unscaled time, so it keeps pulsing while
                        // the game is paused.
                        Line(layer, here, there, new Color(1f, 0.82f, 0.38f, brightness));
                        // The label sits at the line's midpoint and shows the straight-line world
                        // distance between the two portals, height included, not the distance on
                        // the map.
                        Label(layer, (here + there) * 0.5f,
                            Distance(Vector3.Distance(gate.Position, Known[i].Position)));
                    }
                }
            }

            // Items past this frame's count are hidden but kept in the pool for later frames.
            for (var i = _used; i < Lines.Count; i++)
            {
                if (Lines[i] != null && Lines[i].gameObject.activeSelf)
                {
                    Lines[i].gameObject.SetActive(false);
                }
            }

            for (var i = _labelsUsed; i < Labels.Count; i++)
            {
                if (Labels[i] != null && Labels[i].gameObject.activeSelf)
                {
                    Labels[i].gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// 1000 metres and over show kilometres to one decimal with an invariant decimal point, so
        /// 1549 gives "1.5"; below that the value is rounded, so 999.6 still takes the metre key
        /// and passes 1000.
        /// </summary>
        private static string Distance(float metres)
        {
            return metres >= 1000f
                ? Loc.T("portallinks_km", (metres / 1000f).ToString("0.0", CultureInfo.InvariantCulture))
                : Loc.T("portallinks_m", Mathf.RoundToInt(metres));
        }

        /// <summary>The blank layer the links are drawn on, laid over the map picture beneath
        /// everything else placed on it, rebuilt when a new map is opened.</summary>
        private static RectTransform Layer(RawImage image)
        {
            // The Unity null check also catches a layer that has been destroyed; Tick sets it to
            // null when the map changes.
            if (_layer != null)
            {
                return _layer;
            }

            _layer = new GameObject("CysaRaPortalLinks", typeof(RectTransform)) { layer = image.gameObject.layer }.transform as RectTransform;
            _layer.SetParent(image.transform, false);
            _layer.anchorMin = Vector2.zero;
            _layer.anchorMax = Vector2.one;
            // A zero pivot makes the layer's local origin its lower left corner, which matches
            // both OnMap's points and the cursor point Draw reads with this layer.
            _layer.pivot = Vector2.zero;
            _layer.offsetMin = Vector2.zero;
            _layer.offsetMax = Vector2.zero;
            // UI children draw in sibling order, so as the first child the links sit under every
            // marker added to the map image.
            _layer.SetAsFirstSibling();
            return _layer;
        }

        /// <summary>Takes the next line out of the pool, or makes one.</summary>
        private static void Line(RectTransform layer, Vector2 a, Vector2 b, Color colour)
        {
            Image image;
            // Reuses the slot at _used while its object lives; otherwise a new line fills that
            // slot or is appended.
            if (_used < Lines.Count && Lines[_used] != null)
            {
                image = Lines[_used];
            }
            else
            {
                var go = new GameObject("link", typeof(RectTransform));
                go.transform.SetParent(layer, false);
                var rect = go.transform as RectTransform;
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.zero;
                // Anchored at the lower left and pivoted on the left edge's middle, so the bar
                // starts at a and rotates toward b: from (0,0) to (30,40) it is 50 wide, 3 high,
                // turned 53.13 degrees.
                rect.pivot = new Vector2(0f, 0.5f);
                image = go.AddComponent<Image>();
                // Lines ignore raycasts so they do not block clicks on the map beneath them.
                image.raycastTarget = false;

                if (_used < Lines.Count)
                {
                    Lines[_used] = image;
                }
                else
                {
                    Lines.Add(image);
                }
            }

            // Counted before it is shown, so the hiding loop in Draw skips it.
            _used++;
            if (!image.gameObject.activeSelf)
            {
                image.gameObject.SetActive(true);
            }

            var rectangle = image.rectTransform;
            var delta = b - a;
            rectangle.anchoredPosition = a;
            rectangle.sizeDelta = new Vector2(delta.magnitude, 3f);
            rectangle.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg);
            image.color = colour;
        }

        /// <summary>Takes the next label off the pool, or makes one.</summary>
        private static void Label(RectTransform layer, Vector2 at, string text)
        {
            Text label;
            if (_labelsUsed < Labels.Count && Labels[_labelsUsed] != null)
            {
                label = Labels[_labelsUsed];
            }
            else
            {
                // With no GUIManager, no label is made and _labelsUsed stays unchanged, so the
                // line is drawn without one.
                var gui = GUIManager.Instance;
                if (gui == null)
                {
                    return;
                }

                label = gui.CreateText("", layer, Vector2.zero, Vector2.zero, Vector2.zero,
                        gui.AveriaSerifBold, 16, new Color(1f, 0.9f, 0.62f), true, Color.black, 160f, 24f, false)
                    .GetComponent<Text>();
                if (label == null)
                {
                    return;
                }

                label.alignment = TextAnchor.MiddleCenter;
                label.raycastTarget = false;

                if (_labelsUsed < Labels.Count)
                {
                    Labels[_labelsUsed] = label;
                }
                else
                {
                    Labels.Add(label);
                }
            }

            _labelsUsed++;
            if (!label.gameObject.activeSelf)
            {
                label.gameObject.SetActive(true);
            }

            // Raised 14 pixels so the text sits above the line instead of over it.
            label.rectTransform.anchoredPosition = at + new Vector2(0f, 14f);
            // Assigning Text.text marks the text for a rebuild, so it is set only when it differs.
            if (label.text != text)
            {
                label.text = text;
            }
        }

        /// <summary>
        /// Deactivates every pooled line and label without destroying them, so Draw can reuse them.
        /// </summary>
        private static void HideAll()
        {
            foreach (var line in Lines)
            {
                if (line != null && line.gameObject.activeSelf)
                {
                    line.gameObject.SetActive(false);
                }
            }

            foreach (var label in Labels)
            {
                if (label != null && label.gameObject.activeSelf)
                {
                    label.gameObject.SetActive(false);
                }
            }
        }
    }
}
