/*
 * Draws the tree definition held by GreatTree.Def as a map inside one panel that can be panned and
 * zoomed, and turns mouse, keyboard and pad input into take, path, take-back, start, reset and
 * plan requests sent through GreatTree. Open creates the panel and calls Build, which reads the
 * definition into shared lookups: spot positions, radii, region colours, edge ends and shapes,
 * labels and icons. Build also creates the layers, three dot meshes and two line meshes. Tick then
 * runs each frame: it rebuilds when a different definition object appears, calls Refresh when
 * GreatTree.ViewVersion moves past the recorded value, and runs Steer, Place and Hover in that
 * order. Colour refills the mesh lists from the held, plan and search state, while Place only
 * scales and moves the content layer and repositions labels. All state is static, and Close clears
 * it so the next Open starts empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CysaRa.Content
{
    /// <summary>
    /// The Great Tree as a map. The whole tree is one picture, panned and zoomed with the mouse wheel, WASD or a
    /// stick. Every spot is drawn at the place it was given in the tree definition. Lines and dots are single
    /// meshes that are recoloured rather than rebuilt; zooming only scales the picture and moves the names.
    /// </summary>
    internal static class GreatTreeMap
    {
        /// <summary>Whether the map is open.</summary>
        internal static bool IsOpen => _panel != null;

        /// <summary>How close the map is held. 1 is the tree at its natural size; below that is further away.</summary>
        internal static float Zoom => _zoom;

        /// <summary>The spot the pointer is over, empty if it is over nothing.</summary>
        internal static string Hovered => _hover;

        /// <summary>Which spot is open in the detail box.</summary>
        internal static string SelectedId => _selected;

        /// <summary>Spots in the current search result.</summary>
        internal static int HitCount => Hits.Count;

        /// <summary>Lines on the map.</summary>
        internal static int LineCount => _lines != null ? _lines.Paths.Count : 0;

        /// <summary>Dots on the map.</summary>
        internal static int DotCount => _fills != null ? _fills.At.Count : 0;

        /// <summary>One filled circle, shared by every dot on the map whatever colour it is drawn in.</summary>
        private static Sprite Round => _round != null ? _round : (_round = ArmourPaintPanel.MakeRounded(64, 31f, 0f));

        /// <summary>The same circle with its middle cut out, so it draws a ring.</summary>
        private static Sprite RingSprite => _ringSprite != null ? _ringSprite : (_ringSprite = ArmourPaintPanel.MakeRounded(64, 31f, 6f));

        /// <summary>
        /// Opens only when the game is not headless, a local player exists, no panel is already
        /// open and the front GUI layer exists. When the map is switched off, the player gets a
        /// centre-screen message instead. A definition that is not a map, or has no nodes, opens
        /// nothing.
        /// </summary>
        internal static void Open()
        {
            if (GUIManager.IsHeadless() || Player.m_localPlayer == null || _panel != null || GUIManager.CustomGUIFront == null)
            {
                return;
            }
            if (!GreatTree.MapOn)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, Loc.T("tree_off"));
                return;
            }
            TreeDef def = GreatTree.Def;
            if (def == null || !def.IsMap || def.Nodes.Count == 0)
            {
                return;
            }
            GreatTree.AskSoon();
            GUIManager gui = GUIManager.Instance;
            // The wood panel is centred on the front GUI layer at Width by Height (1560 by 900).
            // Every other part of the map is built inside it.
            _panel = gui.CreateWoodpanel(GUIManager.CustomGUIFront.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Width, Height, false);
            _panel.name = "MP_GreatTreeMap";
            PanelScale.Attach(_panel.transform as RectTransform, new Vector2(Width, Height), 0.3f, null);
            PanelScale.KeepOnScreen(_panel.transform as RectTransform, null);
            // Game input stays blocked for as long as the panel exists, and Close releases it
            // again.
            GUIManager.BlockInput(true);
            // Per-open state is reset here so the switch mode, selection, hover and armed
            // confirmations never carry over from an earlier opening.
            _sources = false;
            _switching = false;
            _selected = "";
            _hover = "";
            _moveArmed = "";
            _resetArmed = 0f;
            // Build sets _built to the current definition again, so Tick only sees a mismatch once
            // a different definition object appears.
            _built = null;
            Build();
            // Instant, so the first drawn frame already shows the home view instead of gliding in
            // from the previous camera.
            Home(instant: true);
        }

        internal static void Close()
        {
            if (_panel == null)
            {
                return;
            }
            // Destroying the panel takes every child with it, so the references below would
            // otherwise point at destroyed objects; they are nulled so that checks such as _lines
            // == null and _overlay == null skip the work.
            UnityEngine.Object.Destroy(_panel);
            _panel = null;
            _view = null;
            _content = null;
            _labelLayer = null;
            _overlay = null;
            _frame = null;
            _detail = null;
            _tip = null;
            _note = null;
            _cross = null;
            _lines = null;
            _preview = null;
            _halos = null;
            _fills = null;
            _rings = null;
            _search = null;
            _hitsText = null;
            _built = null;
            // Labels hold Text objects that died with the panel. Spots, Radius and the edge lists
            // are keyed by id and are read by Hover and Colour, so they must not outlive the map
            // they were built for.
            Labels.Clear();
            Spots.Clear();
            Radius.Clear();
            RegionColour.Clear();
            Icons.Clear();
            EdgeEnds.Clear();
            EdgeShapes.Clear();
            Hits.Clear();
            PreviewPath.Clear();
            _previewFor = "";
            _tipFor = "";
            GUIManager.BlockInput(false);
        }

        /// <summary>
        /// Called every frame while it is open. It rebuilds for a switched tree, refreshes when the view has
        /// changed, and closes when the player is gone, the map is switched off or cancel is pressed.
        /// </summary>
        internal static void Tick()
        {
            if (_panel == null)
            {
                return;
            }
            // A cancel press closes the map in the same frame it is read. Nothing below runs after
            // Close, because every later step needs the panel.
            if (Player.m_localPlayer == null || !GreatTree.MapOn || ControllerUi.CancelPressed())
            {
                Close();
                return;
            }
            TreeDef def = GreatTree.Def;
            if (def == null || !def.IsMap)
            {
                Close();
                return;
            }
            // A reference comparison, so a new definition object always rebuilds, even if its
            // content is equal to the old one.
            if (!ReferenceEquals(def, _built))
            {
                Build();                     // switched tree, so the sizes and the picture are not the same
            }
            else if (_shown != GreatTree.ViewVersion)
            {
                // Only a changed view version recolours; a frame with no changes costs only the
                // camera and hover work below.
                Refresh();
            }
            // Steer settles pan and zoom, Place applies them to the content layer and labels, and
            // Hover then hit-tests with those same values, so the hovered spot matches what is
            // drawn this frame.
            Steer();
            Place();
            Hover();
            // _resetArmed is a deadline in unscaled time, set four seconds ahead by the reset
            // button. Once it passes, the confirmation lapses and Frame redraws the button with
            // its ordinary text.
            if (_resetArmed > 0f && Time.unscaledTime > _resetArmed)
            {
                _resetArmed = 0f;
                Frame();
            }
            // Detail records both the version and the selection it drew, so this rebuilds the card
            // only after one of them has changed since.
            if (_detailVersion != GreatTree.ViewVersion || _detailFor != _selected)
            {
                Detail();
            }
        }

        /// <summary>Move the camera to a spot. Smooth, which is what the search should do.</summary>
        internal static void FlyTo(string id, float zoom)
        {
            // A null id is looked up as "", and an id with no spot leaves the camera and its goals
            // untouched.
            if (_panel == null || !Spots.TryGetValue(id ?? "", out Vector2 at))
            {
                return;
            }
            // The goal zoom is clamped into the same range the wheel and keys use, from _minZoom
            // up to MaxZoom (1.7).
            _zoomGoal = Mathf.Clamp(zoom, _minZoom, MaxZoom);
            // A map point p appears at _pan + p * zoom inside the view, so the spot lands in the
            // middle when the pan is -p * zoom. For example, a spot at (200, -100) with zoom 0.5
            // gives a pan goal of (-100, 50).
            _panGoal = -at * _zoomGoal;
            _flying = true;
        }

        /// <summary>The same, without the glide, so it is testable.</summary>
        internal static void Jump(string id, float zoom)
        {
            // When FlyTo finds no spot, the goals left from earlier are what get applied below.
            FlyTo(id, zoom);
            _zoom = _zoomGoal;
            _pan = _panGoal;
            _flying = false;
            Place();
        }

        /// <summary>
        /// Home: with no start picked and nothing taken the whole tree is framed; otherwise the camera goes to
        /// the start, or to the root when no start has been picked.
        /// </summary>
        internal static void Home(bool instant)
        {
            TreeDef def = GreatTree.Def;
            if (def == null)
            {
                return;
            }
            // The target is the picked start, or the definition's root when no start has been
            // picked yet.
            string want = GreatTree.StartPicked ? GreatTree.StartId : def.Root;
            if (!GreatTree.StartPicked && GreatTree.Held.Count == 0)
            {
                // The bounds square from Bounds() is centred on the origin, so a zero pan at the
                // smallest zoom shows the whole tree framed.
                _zoomGoal = _minZoom;
                _panGoal = Vector2.zero;
                _flying = true;
            }
            else
            {
                // Zoom 0.62 is above the 0.42 threshold in Names, so cluster and start names are
                // shown on arrival.
                FlyTo(want, 0.62f);
            }
            if (instant)
            {
                _zoom = _zoomGoal;
                _pan = _panGoal;
                _flying = false;
                Place();
            }
        }

        /// <summary>
        /// Also called from outside while the map is closed, in which case only the query and the
        /// hit list change.
        /// </summary>
        internal static void SetSearch(string text)
        {
            _query = text ?? "";
            // The field is only written when its text differs, so a call that repeats the current
            // query leaves the field as it is.
            if (_search != null && _search.text != _query)
            {
                _search.text = _query;
            }
            FindHits();
        }

        /// <summary>Open a spot in the detail box without taking it.</summary>
        internal static void Select(string id)
        {
            // A null id becomes "", which Detail treats as nothing selected. The sources list and
            // any armed start move are dropped, so a confirmation cannot carry over to another
            // spot.
            _selected = id ?? "";
            _sources = false;
            _moveArmed = "";
            Detail();
        }

        private static void Build()
        {
            TreeDef def = GreatTree.Def;
            // Object.Destroy takes effect at the end of the frame, so the old children and the new
            // ones built below exist side by side until then.
            for (int i = _panel.transform.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.Destroy(_panel.transform.GetChild(i).gameObject);
            }
            Labels.Clear();
            Spots.Clear();
            Radius.Clear();
            RegionColour.Clear();
            Icons.Clear();
            EdgeEnds.Clear();
            EdgeShapes.Clear();
            _built = def;
            _shown = GreatTree.ViewVersion;
            _detail = null;
            _tip = null;
            _note = null;
            // The frame holding the old search field was destroyed above, so the reference is
            // dropped and Frame creates a fresh field.
            _search = null;
            _hitsText = null;
            _tipFor = "";
            // _selected is never null, so a null here makes Tick's comparison fail and forces
            // Detail to run on the next tick.
            _detailFor = null;
            _frame = Layer("Frame", _panel.transform, new Vector2(Width, Height), Vector2.zero).gameObject;
            // The viewport is 1500 by 690, lowered by 22 inside the panel to leave room for the
            // header. Its backdrop is a raycast target, so pointer events over the map land on the
            // panel and not on the world behind it.
            _view = Layer("View", _panel.transform, new Vector2(ViewWidth, ViewHeight), new Vector2(0f, ViewY));
            Image bg = _view.gameObject.AddComponent<Image>();
            bg.color = Backdrop;
            bg.raycastTarget = true;
            // RectMask2D clips everything under the view to its rectangle, so the scaled map and
            // the labels never draw over the frame.
            _view.gameObject.AddComponent<RectMask2D>();
            // The map layer's own size hardly matters: children are placed around its centre in
            // map units, and Place moves and scales the layer as a whole.
            _content = Layer("Map", _view, new Vector2(10f, 10f), Vector2.zero);
            // Names live on their own layer, which is never scaled, so text keeps its point size
            // at every zoom. Place moves each label to where its spot appears.
            _labelLayer = Layer("Names", _view, new Vector2(ViewWidth, ViewHeight), Vector2.zero);
            // The overlay holds the tip, note, detail card and cross. It is created last, so it
            // draws above the map and the names.
            _overlay = Layer("Over", _view, new Vector2(ViewWidth, ViewHeight), Vector2.zero);
            foreach (TreeRegionDef region in def.Regions)
            {
                // A region id listed twice keeps the colour of its last entry.
                RegionColour[region.Id] = ParseColour(region.Colour);
            }
            foreach (TreeNodeDef node in def.Nodes)
            {
                // Node positions and radii are read straight from the definition; nothing is laid
                // out here.
                Spots[node.Id] = new Vector2(node.MapX, node.MapY);
                Radius[node.Id] = SizeOf(def, node.Kind);
            }
            foreach (TreeStartDef start in def.Starts.Values)
            {
                // Starts are written after nodes, so a start that shares an id with a node
                // replaces that node's position and radius.
                Spots[start.Id] = new Vector2(start.X, start.Y);
                Radius[start.Id] = SizeOf(def, start.Kind);
            }
            Rect b = Bounds();
            // The smallest zoom fits the bounds square plus 160 units of margin into the view,
            // clamped to 0.05 to 0.6. For example, with a half-extent of 1500 the square is 3000
            // wide: 1500/3160 is about 0.47 and 690/3160 is about 0.22, so _minZoom becomes 0.22.
            _minZoom = Mathf.Clamp(Mathf.Min(ViewWidth / (b.width + 160f), ViewHeight / (b.height + 160f)), 0.05f, 0.6f);
            // The existing zoom is kept across a rebuild but pulled back into the new range.
            _zoom = Mathf.Clamp(_zoom, _minZoom, MaxZoom);
            _zoomGoal = Mathf.Clamp(_zoomGoal, _minZoom, MaxZoom);
            // Washes are added first, so the edge meshes and dots created after them draw on top,
            // as later siblings do in the UI.
            Washes(def);
            Shapes(def);
            // Mesh order decides layering: paths, then the hover preview, halos, fills and finally
            // rings. Dots therefore cover line ends, and rings sit over their fills.
            _lines = Mesh<Lines>("Paths", _content);
            _preview = Mesh<Lines>("Preview", _content);
            _halos = Mesh<Dots>("Halos", _content);
            // Halos and rings share the ring texture, so a halo draws as a wide ring instead of a
            // filled disc.
            _halos.Picture = RingTexture();
            _fills = Mesh<Dots>("Fills", _content);
            _fills.Picture = RoundTexture();
            _rings = Mesh<Dots>("Rings", _content);
            _rings.Picture = RingTexture();
            IconsFor(def);
            StartMarks(def);
            Names(def);
            // An 18-pixel ring at the centre of the view. Place shows it only while a controller
            // is active, where it marks the point Hover tests.
            _cross = Layer("Cross", _overlay, new Vector2(18f, 18f), Vector2.zero).gameObject;
            Image c = _cross.AddComponent<Image>();
            c.sprite = RingSprite;
            c.color = new Color(1f, 0.9f, 0.7f, 0.8f);
            c.raycastTarget = false;
            // Frame, FindHits and Refresh run after every lookup and mesh exists, because Colour
            // reads Spots, Radius and the edge lists and fills all five meshes.
            Frame();
            FindHits();
            Refresh();
            // -1 never equals a real zoom, so Place cannot take its early return and places every
            // label once.
            _shownZoom = -1f;
            Place();
        }

        private static void Refresh()
        {
            // The version is recorded even when there is nothing to draw, so Tick does not call
            // Refresh again each frame while the meshes are missing.
            _shown = GreatTree.ViewVersion;
            if (_lines == null)
            {
                return;
            }
            // Colour refills every mesh; Frame redraws the header and buttons because points,
            // level and the reset state shown there may have changed.
            Colour();
            Frame();
            Note();
            // Clearing the tip and preview keys makes Hover rebuild both from the new state on its
            // next pass.
            _tipFor = "";
            _previewFor = "";
            PreviewPath.Clear();
            Detail();
        }

        /// <summary>A square around the middle that holds every spot.</summary>
        private static Rect Bounds()
        {
            // The extremes start at zero, so the origin is always inside. With no spots, the
            // result is a rectangle of zero size at the origin.
            float x0 = 0f;
            float x1 = 0f;
            float y0 = 0f;
            float y1 = 0f;
            foreach (KeyValuePair<string, Vector2> p in Spots)
            {
                x0 = Mathf.Min(x0, p.Value.x);
                x1 = Mathf.Max(x1, p.Value.x);
                y0 = Mathf.Min(y0, p.Value.y);
                y1 = Mathf.Max(y1, p.Value.y);
            }
            // Uses the largest distance from the origin on any axis, so the result is a square
            // centred on the origin. For example, x from -300 to 800 and y from -500 to 200 give a
            // half-size of 800 and Rect(-800, -800, 1600, 1600).
            float half = Mathf.Max(Mathf.Max(0f - x0, x1), Mathf.Max(0f - y0, y1));
            return new Rect(0f - half, 0f - half, half * 2f, half * 2f);
        }

        private static float SizeOf(TreeDef def, string kind)
        {
            // Sizes given in the definition take precedence over the built-in radii below. A null
            // kind is looked up as "", but falls to the default of 12 in the switch.
            if (def.Sizes.TryGetValue(kind ?? "", out float size))
            {
                return size;
            }
            switch (kind)
            {
                case "keystone": return 27f;
                case "notable": return 19f;
                case "start": return 46f;
                case "root": return 58f;
                default: return 12f;
            }
        }

        private static Color ParseColour(string hex)
        {
            if (!string.IsNullOrEmpty(hex) && ColorUtility.TryParseHtmlString(hex, out Color colour))
            {
                return colour;
            }
            // The same fallback colour as in RegionOf, used when a region's colour string is
            // missing or does not parse.
            return new Color(0.84f, 0.8f, 0.71f, 1f);
        }

        private static Color RegionOf(TreeDef def, string id)
        {
            TreeNodeDef node = def.Of(id);
            // A node's region is used first, then a start's region. An id that is neither gets "",
            // which has no colour and falls back to the default.
            string region = node != null ? node.Region : def.Starts.TryGetValue(id ?? "", out TreeStartDef start) ? start.Region : "";
            return RegionColour.TryGetValue(region ?? "", out Color colour) ? colour : new Color(0.84f, 0.8f, 0.71f, 1f);
        }

        /// <summary>The cached sprites, held as textures for the dot meshes.</summary>
        private static Texture RoundTexture()
        {
            // The texture is cached in a static along with its sprite, so both survive Close and
            // are reused by every later build.
            if (_roundTexture == null)
            {
                _roundTexture = Round.texture;
            }
            return _roundTexture;
        }

        private static Texture RingTexture()
        {
            if (_ringTexture == null)
            {
                _ringTexture = RingSprite.texture;
            }
            return _ringTexture;
        }

        /// <summary>
        /// Every layer is anchored and pivoted at its parent's centre. SetParent with false keeps
        /// the local values, so anchoredPosition is an offset from the parent's centre in the
        /// parent's units, which for the map layer are map coordinates.
        /// </summary>
        private static RectTransform Layer(string name, Transform parent, Vector2 size, Vector2 at)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            RectTransform rt = go.transform as RectTransform;
            rt.SetParent(parent, false);
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            rt.anchoredPosition = at;
            return rt;
        }

        private static T Mesh<T>(string name, Transform parent) where T : MaskableGraphic
        {
            // The mesh layer is 9000 units square, centred on the map layer; its vertices are
            // written in map coordinates around that centre.
            T m = Layer(name, parent, new Vector2(9000f, 9000f), Vector2.zero).gameObject.AddComponent<T>();
            // The meshes never take pointer events, so clicks on the map reach the view's
            // backdrop.
            m.raycastTarget = false;
            m.color = Color.white;
            return m;
        }

        /// <summary>
        /// A quiet wash behind each branch, so the branches read as places even before the names are looked
        /// at. The root's wash is larger and fainter, and every other branch has its letter drawn faintly on it.
        /// </summary>
        private static void Washes(TreeDef def)
        {
            GUIManager gui = GUIManager.Instance;
            foreach (TreeRegionDef region in def.Regions)
            {
                // A branch's wash sits at the mean position of its nodes, or at the origin if it
                // has none.
                Vector2 at = Centre(def, n => n.Region == region.Id);
                // The indexer cannot miss: Build filled RegionColour from this same Regions list
                // just before.
                Color col = RegionColour[region.Id];
                bool root = region.Start == def.Root;
                // The root's wash is Height (900) across at alpha 0.035; every other branch gets a
                // 1250 disc at alpha 0.075.
                Image wash = Layer("Wash", _content, Vector2.one * (root ? Height : 1250f), at).gameObject.AddComponent<Image>();
                wash.sprite = Round;
                wash.color = new Color(col.r, col.g, col.b, root ? 0.035f : 0.075f);
                wash.raycastTarget = false;
                if (!root)
                {
                    // The letter is 260 point in a 420 square box at alpha 0.07, drawn on the map
                    // layer so it scales with the zoom.
                    Text mark = MakeText(_content, RuneOf(region), at, 260, 420f, 420f, gui.NorseBold, new Color(col.r, col.g, col.b, 0.07f), false);
                    mark.raycastTarget = false;
                }
            }
        }

        /// <summary>
        /// One letter for each branch: its rune when the font can draw it, otherwise the first letter of its name.
        /// </summary>
        private static string RuneOf(TreeRegionDef region)
        {
            Font font = GUIManager.Instance.NorseBold;
            string rune = region.Rune ?? "";
            // Only the first character is checked against the font, but the whole rune string is
            // returned.
            if (rune.Length > 0 && font != null && font.HasCharacter(rune[0]))
            {
                return rune;
            }
            string name = GreatTree.Text(region.Name, region.Id);
            // The fallback is the first character of the localised name, upper-cased; an empty
            // name gives "".
            return name.Length > 0 ? name.Substring(0, 1).ToUpperInvariant() : "";
        }

        private static Vector2 Centre(TreeDef def, Func<TreeNodeDef, bool> which)
        {
            Vector2 sum = Vector2.zero;
            int count = 0;
            foreach (TreeNodeDef n in def.Nodes)
            {
                if (which(n))
                {
                    sum += new Vector2(n.MapX, n.MapY);
                    count++;
                }
            }
            // The mean of the matching nodes' positions, or zero when none match.
            return count > 0 ? sum / count : Vector2.zero;
        }

        /// <summary>
        /// The lines between spots: every listed edge, straight or curved round its centre, then every
        /// neighbour pair not yet drawn as a straight line.
        /// </summary>
        private static void Shapes(TreeDef def)
        {
            // Holds an order-independent key for every pair already drawn, so that the neighbour
            // pass below adds no second line over an edge.
            HashSet<string> drawn = new HashSet<string>(StringComparer.Ordinal);
            foreach (TreeEdgeDef e in def.Edges)
            {
                // An edge whose end has no spot is skipped entirely and never gets a line.
                if (!Spots.ContainsKey(e.A) || !Spots.ContainsKey(e.B))
                {
                    continue;
                }
                drawn.Add(Key(e.A, e.B));
                // EdgeEnds and EdgeShapes are parallel: index i in one belongs to index i in the
                // other. Colour and PreviewLines rely on this when they walk them together.
                EdgeEnds.Add(new KeyValuePair<string, string>(e.A, e.B));
                EdgeShapes.Add(Curve(Spots[e.A], Spots[e.B], e));
            }
            foreach (TreeNodeDef node in def.Nodes)
            {
                foreach (string other in def.Neighbours(node.Id))
                {
                    // drawn.Add returns false for a pair already present, so a neighbour listed
                    // from both sides, or one already covered by an edge, is drawn once.
                    if (!Spots.ContainsKey(other) || !drawn.Add(Key(node.Id, other)))
                    {
                        continue;
                    }
                    EdgeEnds.Add(new KeyValuePair<string, string>(node.Id, other));
                    // A neighbour link is always a straight line between the two spots.
                    EdgeShapes.Add(new[] { Spots[node.Id], Spots[other] });
                }
            }
        }

        private static string Key(string a, string b)
        {
            // Sorting the two ids makes the key the same either way round: Key("b", "a") and
            // Key("a", "b") both give "a|b".
            return string.CompareOrdinal(a, b) < 0 ? a + "|" + b : b + "|" + a;
        }

        /// <summary>
        /// A straight edge is its two ends; an arc is sampled along the shorter way round its centre, with the
        /// radius eased from one end to the other.
        /// </summary>
        private static Vector2[] Curve(Vector2 a, Vector2 b, TreeEdgeDef edge)
        {
            if (!edge.Arc)
            {
                return new[] { a, b };
            }
            Vector2 centre = new Vector2(edge.Cx, edge.Cy);
            float from = Mathf.Atan2(a.y - centre.y, a.x - centre.x);
            // Wraps the angle difference into [-π, π), so the arc takes the shorter way round. For
            // example, going from 170° to -170°: -340 + 180 is -160, wrapped by 360 to 200, minus
            // 180 gives a sweep of +20°.
            float sweep = Mathf.Repeat(Mathf.Atan2(b.y - centre.y, b.x - centre.x) - from + Mathf.PI, 2f * Mathf.PI) - Mathf.PI;
            float startRadius = (a - centre).magnitude;
            float endRadius = (b - centre).magnitude;
            // Roughly one sample per 12 map units of arc length, clamped to 2 to 48. For example,
            // a quarter turn at radius 400 gives 1.57 × 400 / 12 ≈ 52, which is capped at 48.
            int steps = Mathf.Clamp((int)(Mathf.Abs(sweep) * Mathf.Max(startRadius, endRadius) / 12f), 2, 48);
            Vector2[] points = new Vector2[steps + 1];
            for (int i = 0; i <= steps; i++)
            {
                float t = (float)i / steps;
                float angle = from + sweep * t;
                // At t = 0 the point is exactly a and at t = 1 it lands on b, because both the
                // angle and the radius reach b's values.
                float radius = startRadius + (endRadius - startRadius) * t;
                points[i] = centre + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
            }
            return points;
        }

        /// <summary>
        /// Cluster icons: one at the middle of each cluster (except the roots), and a smaller one on each
        /// notable, and on the roots' spots whose id ends in 5.
        /// </summary>
        private static void IconsFor(TreeDef def)
        {
            Dictionary<string, List<TreeNodeDef>> roll = new Dictionary<string, List<TreeNodeDef>>(StringComparer.Ordinal);
            foreach (TreeNodeDef node in def.Nodes)
            {
                // Nodes with no known cluster, or whose cluster has an empty icon, get no icon and
                // do not count towards any cluster's middle.
                if (!def.Clusters.TryGetValue(node.Cluster, out TreeClusterDef c) || c.Icon.Length == 0)
                {
                    continue;
                }
                if (!roll.TryGetValue(c.Id, out List<TreeNodeDef> members))
                {
                    members = new List<TreeNodeDef>();
                    roll[c.Id] = members;
                }
                members.Add(node);
            }
            foreach (KeyValuePair<string, List<TreeNodeDef>> r in roll)
            {
                // If the icon string resolves to no sprite, the whole cluster gets no icons,
                // including its notables.
                Sprite icon = IconSprite(def.Clusters[r.Key].Icon);
                if (icon == null)
                {
                    continue;
                }
                Vector2 centre = Vector2.zero;
                foreach (TreeNodeDef m in r.Value)
                {
                    centre += new Vector2(m.MapX, m.MapY);
                }
                // Clusters whose id starts with "roots_" get no middle icon. Instead, members
                // whose id ends in "5" carry the icon themselves.
                bool alike = r.Key.StartsWith("roots_", StringComparison.Ordinal);
                if (!alike)
                {
                    // The "#" prefix marks a cluster's middle icon; Colour uses it to tell these
                    // apart from icons keyed by node id.
                    Icons["#" + r.Key] = Picture(icon, centre / r.Value.Count, 34f);
                }
                foreach (TreeNodeDef member in r.Value)
                {
                    if (member.Kind == "notable" || (alike && member.Id.EndsWith("5", StringComparison.Ordinal)))
                    {
                        // The icon is 1.15 times the dot's radius, which is just over half the
                        // dot's width, so the icon sits inside the disc.
                        Icons[member.Id] = Picture(icon, new Vector2(member.MapX, member.MapY), Radius[member.Id] * 1.15f);
                    }
                }
            }
        }

        private static Image Picture(Sprite sprite, Vector2 at, float size)
        {
            Image img = Layer("Icon", _content, new Vector2(size, size), at).gameObject.AddComponent<Image>();
            img.sprite = sprite;
            // The icon keeps its proportions inside the square box it is given.
            img.preserveAspect = true;
            img.raycastTarget = false;
            return img;
        }

        /// <summary>
        /// The icon one spot shows: a skill comes out of the local player's list of skills, an item out of the
        /// object database, and a status effect out of the object database by its stable hash. Whatever none
        /// of those hold has no icon.
        /// </summary>
        internal static Sprite IconSprite(string icon)
        {
            if (string.IsNullOrEmpty(icon))
            {
                return null;
            }
            // The string is read as kind and key around the first colon. For example, "se:abc"
            // gives kind "se" and key "abc". No colon, or a colon at the very start, gives null.
            int colon = icon.IndexOf(':');
            if (colon <= 0)
            {
                return null;
            }
            string kind = icon.Substring(0, colon);
            string key = icon.Substring(colon + 1);
            Skills skills;
            try
            {
                switch (kind)
                {
                    case "skill":
                        skills = Player.m_localPlayer?.GetSkills();
                        if (skills?.m_skills != null)
                        {
                            foreach (Skills.SkillDef skill in skills.m_skills)
                            {
                                // A skill matches when its enum value's name equals the key
                                // exactly.
                                if (skill != null && skill.m_skill.ToString() == key)
                                {
                                    return skill.m_icon;
                                }
                            }
                        }
                        return null;
                    case "item":
                        if (ObjectDB.instance == null)
                        {
                            return null;
                        }
                        GameObject item = ObjectDB.instance.GetItemPrefab(key);
                        return item != null && item.TryGetComponent(out ItemDrop drop) ? drop.m_itemData?.GetIcon() : null;
                    case "se":
                        if (ObjectDB.instance == null)
                        {
                            return null;
                        }
                        // Status effects are looked up by the stable hash of the key, not by the
                        // key itself.
                        return ObjectDB.instance.GetStatusEffect(key.GetStableHashCode())?.m_icon;
                    default:
                        return null;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>The branch's own letter, set over its start.</summary>
        private static void StartMarks(TreeDef def)
        {
            GUIManager gui = GUIManager.Instance;
            foreach (TreeRegionDef region in def.Regions)
            {
                // A branch whose start id is not among the starts gets no letter.
                if (!def.Starts.TryGetValue(region.Start, out TreeStartDef start))
                {
                    continue;
                }
                float size = Radius[start.Id];
                // The letter's point size is 1.05 times the start's radius, in a box twice the
                // radius, so it fills the start's disc.
                Text label = MakeText(_content, RuneOf(region), new Vector2(start.X, start.Y), Mathf.RoundToInt(size * 1.05f), size * 2f, size * 2f, gui.NorseBold, new Color(0.95f, 0.92f, 0.85f, 0.95f), true);
                label.raycastTarget = false;
            }
        }

        /// <summary>
        /// The names: each branch's name and gloss when zoomed out, its name under its start when zoomed in,
        /// the names and glosses of notables and keystones, and the name and gloss of each cluster.
        /// </summary>
        private static void Names(TreeDef def)
        {
            GUIManager gui = GUIManager.Instance;
            foreach (TreeRegionDef region in def.Regions)
            {
                Color col = RegionColour[region.Id];
                // The root's branch name sits just under the origin; every other branch name sits
                // at the mean position of its nodes.
                Vector2 at = region.Start == def.Root ? new Vector2(0f, -120f) : Centre(def, n => n.Region == region.Id);
                // The name shows from zoom 0 up to 0.42 and is hidden once zoomed in. Labels use
                // an inclusive lower and an exclusive upper bound, so at exactly 0.42 this name is
                // hidden and the start name below is shown.
                AddLabel(GreatTree.Text(region.Name, region.Id).ToUpperInvariant(), at, 28, gui.NorseBold, Color.Lerp(col, Color.white, 0.25f), 0f, 0.42f, 360f, 40f);
                AddLabel(GreatTree.Text(region.Gloss, ""), at, 17, gui.AveriaSerif, new Color(0.85f, 0.8f, 0.7f, 0.9f), 0f, 0.42f, 360f, 26f, -28f);
                if (def.Starts.TryGetValue(region.Start, out TreeStartDef start))
                {
                    // The start name is anchored to the bottom edge of the start's disc, then
                    // dropped 14 screen pixels by Place.
                    AddLabel(GreatTree.Text(region.Name, region.Id), new Vector2(start.X, start.Y - Radius[start.Id]), 15, gui.AveriaSerifBold, Color.Lerp(col, Color.white, 0.35f), 0.42f, 99f, 240f, 24f, -14f);
                }
            }
            foreach (TreeNodeDef node in def.Nodes)
            {
                if (node.Kind == "notable" || node.Kind == "keystone")
                {
                    string gloss = GreatTree.NodeGloss(node);
                    // The anchor is the bottom of the dot in map units. The drop is added after
                    // scaling, so the name keeps a fixed pixel gap below the dot at any zoom.
                    Vector2 at = new Vector2(node.MapX, node.MapY - Radius[node.Id]);
                    // Notable and keystone names appear from zoom 0.8, and their glosses from
                    // 0.95, so the names come in before the longer text does.
                    AddLabel(GreatTree.NodeName(node), at, 13, gui.AveriaSerifBold, new Color(0.95f, 0.9f, 0.8f, 1f), 0.8f, 99f, 170f, 20f, -12f);
                    if (gloss.Length > 0)
                    {
                        AddLabel(gloss, at, 11, gui.AveriaSerif, new Color(0.78f, 0.74f, 0.66f, 1f), 0.95f, 99f, 170f, 18f, -27f);
                    }
                }
            }
            // What a cluster gives, with its gloss under the name.
            Dictionary<string, List<TreeNodeDef>> roll = new Dictionary<string, List<TreeNodeDef>>(StringComparer.Ordinal);
            foreach (TreeNodeDef n in def.Nodes)
            {
                // The same filter IconsFor uses for middle icons (a cluster icon is set and the id
                // does not start with "roots_"), so each name sits 26 map units below its
                // cluster's icon.
                if (def.Clusters.TryGetValue(n.Cluster, out TreeClusterDef c) && c.Icon.Length > 0 && !c.Id.StartsWith("roots_", StringComparison.Ordinal))
                {
                    if (!roll.TryGetValue(c.Id, out List<TreeNodeDef> members))
                    {
                        members = new List<TreeNodeDef>();
                        roll[c.Id] = members;
                    }
                    members.Add(n);
                }
            }
            foreach (KeyValuePair<string, List<TreeNodeDef>> r in roll)
            {
                TreeClusterDef c = def.Clusters[r.Key];
                Vector2 centre = Vector2.zero;
                foreach (TreeNodeDef m in r.Value)
                {
                    centre += new Vector2(m.MapX, m.MapY);
                }
                // The mean of the members' positions, moved down 26 map units.
                Vector2 at = centre / r.Value.Count + new Vector2(0f, -26f);
                AddLabel(GreatTree.Text(c.Name, c.Id), at, 15, gui.AveriaSerifBold, new Color(0.96f, 0.86f, 0.62f, 1f), 0.42f, 99f, 180f, 22f, -6f);
                AddLabel(GreatTree.Text(c.Gloss, ""), at, 12, gui.AveriaSerif, new Color(0.8f, 0.75f, 0.66f, 1f), 0.5f, 99f, 180f, 18f, ViewY);
            }
        }

        private static void AddLabel(string text, Vector2 at, int size, Font font, Color colour, float from, float to, float width, float height, float drop = 0f)
        {
            // Empty text makes no label, so a missing gloss leaves no blank entry in Labels.
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            // Created at zero on the label layer; Place sets the real position and visibility.
            Text label = MakeText(_labelLayer, text, Vector2.zero, size, width, height, font, colour, true);
            Labels.Add(new Label { Text = label, At = at, From = from, To = to, Drop = drop });
        }

        private static Text MakeText(Transform parent, string value, Vector2 at, int size, float width, float height, Font font, Color colour, bool outline)
        {
            Text text = GUIManager.Instance.CreateText(value, parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), at, font, size, colour, outline, new Color(0f, 0f, 0f, 0.85f), width, height, false).GetComponent<Text>();
            text.alignment = TextAnchor.MiddleCenter;
            // Wraps across the width but overflows vertically, so longer text grows past the given
            // height instead of being cut off.
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            text.raycastTarget = false;
            return text;
        }

        /// <summary>
        /// Every dot and line is recoloured (and the lines refilled) rather than created. Called whenever
        /// anything that affects what a spot means has changed.
        /// </summary>
        private static void Colour()
        {
            TreeDef def = GreatTree.Def;
            IReadOnlyCollection<string> held = GreatTree.Held;
            // A set copy, for fast lookups in the loops below; the plain collection is still
            // walked for the cluster icons.
            HashSet<string> held2 = new HashSet<string>(held, StringComparer.Ordinal);
            string start = GreatTree.StartId;
            HashSet<string> plan = new HashSet<string>(GreatTree.Plan, StringComparer.Ordinal);
            HashSet<string> found = new HashSet<string>(Hits, StringComparer.Ordinal);
            _lines.Clear();
            for (int i = 0; i < EdgeEnds.Count; i++)
            {
                string a = EdgeEnds[i].Key;
                string b = EdgeEnds[i].Value;
                // The start counts as owned for line colouring even before it has been picked, so
                // lines from it read as reachable.
                bool mineA = held2.Contains(a) || a == start;
                bool mineB = held2.Contains(b) || b == start;
                Color colour;
                float width;
                if (mineA && mineB)
                {
                    colour = new Color(Gold.r, Gold.g, Gold.b, 0.95f);
                    width = 6f;
                }
                else if ((mineA && Open(def, b)) || (mineB && Open(def, a)))
                {
                    colour = new Color(Bronze.r, Bronze.g, Bronze.b, 0.8f);
                    width = 4.5f;
                }
                else
                {
                    colour = new Color(0.46f, 0.41f, 0.35f, 0.55f);
                    width = 3.5f;
                }
                _lines.Paths.Add(EdgeShapes[i]);
                _lines.Colours.Add(colour);
                _lines.Widths.Add(width);
            }
            _halos.Clear();
            _fills.Clear();
            _rings.Clear();
            foreach (TreeStartDef s in def.Starts.Values)
            {
                Vector2 at = Spots[s.Id];
                float size = Radius[s.Id];
                Color col = RegionOf(def, s.Id);
                // A start is drawn as the player's origin only when it is the current start and
                // has been picked, or is the root. Any other start gets a darker fill, a plainer
                // ring and a fainter halo.
                bool origin = s.Id == start && (GreatTree.StartPicked || s.Id == def.Root);
                // Starts are added to each mesh before nodes, so where a node and a start overlap
                // the node's quads draw on top.
                _fills.Add(at, size, origin ? Color.Lerp(col, Color.black, 0.15f) : Color.Lerp(col, Fill, 0.62f));
                _rings.Add(at, size + 4f, origin ? Gold : Color.Lerp(col, Iron, 0.4f));
                _halos.Add(at, size + 30f, new Color(col.r, col.g, col.b, origin ? 0.55f : 0.22f));
            }
            foreach (TreeNodeDef node in def.Nodes)
            {
                Vector2 at = Spots[node.Id];
                float size = Radius[node.Id];
                // The spot's state picks the ring and fill: owned is gold, open bronze, short
                // between bronze and iron, off or off-owned red, and every other state iron with
                // only a hint of region colour.
                GreatTree.Spot state = GreatTree.StateOf(node);
                Color col = RegionOf(def, node.Id);
                Color ring;
                Color fill;
                switch (state)
                {
                    case GreatTree.Spot.Owned:
                        ring = Gold;
                        fill = Color.Lerp(col, Gold, 0.25f);
                        break;
                    case GreatTree.Spot.Open:
                        ring = Bronze;
                        fill = Color.Lerp(Fill, col, 0.35f);
                        break;
                    case GreatTree.Spot.Short:
                        ring = Color.Lerp(Bronze, Iron, 0.5f);
                        fill = Color.Lerp(Fill, col, 0.2f);
                        break;
                    case GreatTree.Spot.Off:
                    case GreatTree.Spot.OffOwned:
                        ring = DeadRed;
                        fill = Color.Lerp(Fill, DeadRed, 0.3f);
                        break;
                    default:
                        ring = Iron;
                        fill = Color.Lerp(Fill, col, 0.12f);
                        break;
                }
                _fills.Add(at, size, fill);
                _rings.Add(at, size + 2.5f, ring);
                if (node.Kind == "keystone")
                {
                    // Keystones get a second ring of the same colour, 9 units out, on top of the
                    // one 2.5 units out.
                    _rings.Add(at, size + 9f, ring);
                }
                // The plan halo is shown only on planned spots not yet owned, so a followed plan
                // fades from view as it is taken.
                if (plan.Contains(node.Id) && state != GreatTree.Spot.Owned)
                {
                    _halos.Add(at, size + 9f, PlanBlue);
                }
                if (found.Contains(node.Id))
                {
                    // The search halo is 15 units out, wider than the plan halo at 9, so a spot
                    // that is both planned and found shows two rings.
                    _halos.Add(at, size + 15f, Found);
                }
            }
            foreach (KeyValuePair<string, Image> icon in Icons)
            {
                if (icon.Key.StartsWith("#", StringComparison.Ordinal))
                {
                    string cluster = icon.Key.Substring(1);
                    bool any = false;
                    foreach (string id in held)
                    {
                        // An id with no node makes the ?. give null, which never equals a cluster
                        // name.
                        if (def.Of(id)?.Cluster == cluster)
                        {
                            any = true;
                            break;
                        }
                    }
                    // A cluster's mark brightens once any of its spots is held.
                    icon.Value.color = new Color(1f, 1f, 1f, any ? 0.85f : 0.4f);
                }
                else
                {
                    bool owned = held2.Contains(icon.Key);
                    // A spot's own icon is fully opaque once held and dimmed to 0.55 before that.
                    icon.Value.color = new Color(1f, 1f, 1f, owned ? 1f : 0.55f);
                }
            }
            Thickness();
            // Marks each mesh for rebuilding, so the canvas calls OnPopulateMesh with the lists
            // just filled.
            _lines.SetVerticesDirty();
            _halos.SetVerticesDirty();
            _fills.SetVerticesDirty();
            _rings.SetVerticesDirty();
            // The preview also depends on what is held, so it is rebuilt along with the rest.
            PreviewLines();
        }

        private static bool Open(TreeDef def, string id)
        {
            TreeNodeDef node = def.Of(id);
            // An id with no node counts as not open.
            return node != null && GreatTree.StateOf(node) == GreatTree.Spot.Open;
        }

        /// <summary>
        /// How much the line widths are scaled, so lines stay readable when the map is zoomed out.
        /// </summary>
        private static void Thickness()
        {
            // Lines are widened in map units as the map shrinks, so they keep a readable width on
            // screen. At zoom 0.2 the scale is 0.55/0.2 = 2.75; at zoom 0.5 it is 1.1; from zoom
            // 0.55 up it stays at 1. The cap is 3.2, and the 0.05 floor avoids a division by zero.
            float width = Mathf.Clamp(0.55f / Mathf.Max(0.05f, _zoom), 1f, 3.2f);
            // Meshes are only rebuilt when the scale moves by more than 0.05, so a glide does not
            // rebuild them every frame.
            if (_lines != null && Mathf.Abs(_lines.Scale - width) > 0.05f)
            {
                _lines.Scale = width;
                _lines.SetVerticesDirty();
            }
            if (_preview != null && Mathf.Abs(_preview.Scale - width) > 0.05f)
            {
                _preview.Scale = width;
                _preview.SetVerticesDirty();
            }
        }

        /// <summary>
        /// Draws the path to the hovered locked spot in a wide, bright stroke: every edge between two spots on
        /// the path, or between a spot on the path and one already held.
        /// </summary>
        private static void PreviewLines()
        {
            if (_preview == null)
            {
                return;
            }
            // The mesh is cleared and marked dirty even when nothing is hovered, so an old preview
            // disappears.
            _preview.Clear();
            if (PreviewPath.Count > 0)
            {
                string start = GreatTree.StartId;
                HashSet<string> held = new HashSet<string>(GreatTree.Held, StringComparer.Ordinal);
                for (int i = 0; i < EdgeEnds.Count; i++)
                {
                    string a = EdgeEnds[i].Key;
                    string b = EdgeEnds[i].Value;
                    bool pathA = PreviewPath.Contains(a);
                    bool pathB = PreviewPath.Contains(b);
                    bool mineA = held.Contains(a) || a == start;
                    bool mineB = held.Contains(b) || b == start;
                    // An edge is drawn when both ends are on the path, or one end is on the path
                    // and the other is held or is the start. This traces the route from the owned
                    // area to the hovered spot.
                    if (!(pathA && pathB || (pathA && mineB) || (pathB && mineA)))
                    {
                        continue;
                    }
                    _preview.Paths.Add(EdgeShapes[i]);
                    _preview.Colours.Add(new Color(1f, 0.9f, 0.62f, 0.9f));
                    _preview.Widths.Add(6f);
                }
            }
            _preview.SetVerticesDirty();
        }

        // ---- camera ---------------------------------------------------------------------------------------

        private static void Steer()
        {
            // The frame time is capped at 0.1 seconds, so a hitch cannot fling the camera.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            Vector2 move = Vector2.zero;
            float zoom = 0f;
            // While the search field has focus, the letter and arrow keys go into it and do not
            // move the map.
            bool typing = _search != null && _search.isFocused;
            if (!typing)
            {
                if (Keys.Held(KeyCode.A) || Keys.Held(KeyCode.LeftArrow)) { move.x -= 1f; }
                if (Keys.Held(KeyCode.D) || Keys.Held(KeyCode.RightArrow)) { move.x += 1f; }
                if (Keys.Held(KeyCode.W) || Keys.Held(KeyCode.UpArrow)) { move.y += 1f; }
                if (Keys.Held(KeyCode.S) || Keys.Held(KeyCode.DownArrow)) { move.y -= 1f; }
                if (Keys.Held(KeyCode.KeypadPlus) || Keys.Held(KeyCode.Equals)) { zoom += 1f; }
                if (Keys.Held(KeyCode.KeypadMinus) || Keys.Held(KeyCode.Minus)) { zoom -= 1f; }
            }
            bool pad = ControllerUi.Active();
            if (pad)
            {
                try
                {
                    float sx = ZInput.GetJoyLeftStickX();
                    // Stick Y is negated so that pushing up gives a positive value, the same as W.
                    float sy = -ZInput.GetJoyLeftStickY();
                    // Deadzones of 0.2 on the left stick and 0.25 on the right stick zoom, so a
                    // stick at rest does not drift the map.
                    if (Mathf.Abs(sx) > 0.2f) { move.x += sx; }
                    if (Mathf.Abs(sy) > 0.2f) { move.y += sy; }
                    float zy = -ZInput.GetJoyRightStickY();
                    if (Mathf.Abs(zy) > 0.25f) { zoom += zy; }
                }
                catch (Exception)
                {
                }
            }
            if (move.sqrMagnitude > 0.01f)
            {
                // Any manual move or zoom cancels a glide, so the player is never fighting FlyTo.
                _flying = false;
                // The map moves against the input: D gives move.x of +1, which lowers the pan so
                // the content slides left and the view travels right. ClampMagnitude keeps
                // diagonals from being faster, and the speed is Height (900) screen pixels per
                // second.
                _pan -= Vector2.ClampMagnitude(move, 1f) * Height * dt;
            }
            if (Mathf.Abs(zoom) > 0.01f)
            {
                _flying = false;
                // Zooms about the view's centre. The factor per frame is 1 + 1.6 × dt, so at 60
                // frames per second each frame multiplies the zoom by about 1.027.
                ZoomAround(Vector2.zero, _zoom * (1f + zoom * 1.6f * dt));
            }
            bool inside = MouseInView(out Vector2 mouse);
            float scroll = 0f;
            try
            {
                scroll = ZInput.GetMouseScrollWheel();
            }
            catch (Exception)
            {
            }
            if (Mathf.Abs(scroll) < 0.01f)
            {
                // If the game's own scroll reading is near zero or throws, Unity's raw scroll
                // delta is used instead.
                scroll = Input.mouseScrollDelta.y;
            }
            // The wheel over a card is left to the card.
            if (inside && Mathf.Abs(scroll) > 0.01f && !OverCard(Input.mousePosition))
            {
                _flying = false;
                // Each scroll step zooms in or out by a factor of 1.18, about the point under the
                // mouse.
                ZoomAround(mouse, _zoom * (scroll > 0f ? 1.18f : 1f / 1.18f));
            }
            Mouse(inside, mouse);
            Buttons(pad);
            if (_flying)
            {
                // Exponential easing that is the same at any frame rate: at 60 frames per second,
                // 1 - e^(-9/60) ≈ 0.14 of the remaining distance is covered each frame.
                float glide = 1f - Mathf.Exp(-9f * dt);
                _zoom = Mathf.Lerp(_zoom, _zoomGoal, glide);
                _pan = Vector2.Lerp(_pan, _panGoal, glide);
                // Snaps to the goal once within 0.002 zoom and about 0.7 pixels of pan, so _flying
                // ends instead of the glide creeping on forever.
                if (Mathf.Abs(_zoom - _zoomGoal) < 0.002f && (_pan - _panGoal).sqrMagnitude < 0.5f)
                {
                    _zoom = _zoomGoal;
                    _pan = _panGoal;
                    _flying = false;
                }
            }
            // Runs after every source of movement, including the glide, so no path can leave the
            // camera outside its limits.
            Clamp();
        }

        /// <summary>Zoom about a point on the screen, so the spot under it stays under it.</summary>
        private static void ZoomAround(Vector2 point, float zoom)
        {
            float next = Mathf.Clamp(zoom, _minZoom, MaxZoom);
            // at is the map point under the screen point before the change; the new pan puts it
            // back under the same point. For example, with pan 0, zoom 0.5 and point (100, 0), at
            // is (200, 0); at zoom 1 the pan becomes (-100, 0), and -100 + 200 is 100 again.
            Vector2 at = (point - _pan) / _zoom;
            _zoom = next;
            _pan = point - at * _zoom;
        }

        /// <summary>Keeps the camera from being flown far past the edges of the tree.</summary>
        private static void Clamp()
        {
            Rect b = Bounds();
            // Allowed pan is the scaled half-extent of the tree minus 30% of the view. For
            // example, with xMax 1500: at zoom 0.3 this is 450 - 450 = 0, so the pan is held at 0;
            // at zoom 1 it is 1500 - 450 = 1050. The bounds are square and centred, so xMax and
            // yMax cover both directions.
            float roomX = Mathf.Max(0f, b.xMax * _zoom - ViewWidth * 0.3f);
            float roomY = Mathf.Max(0f, b.yMax * _zoom - ViewHeight * 0.3f);
            _pan.x = Mathf.Clamp(_pan.x, -roomX, roomX);
            _pan.y = Mathf.Clamp(_pan.y, -roomY, roomY);
        }

        private static bool MouseInView(out Vector2 local)
        {
            local = Vector2.zero;
            // While a controller is active the mouse is ignored entirely, and Hover tests the
            // middle of the view instead.
            if (_view == null || ControllerUi.Active())
            {
                return false;
            }
            // A null camera is passed for the conversion, the usual value for an overlay canvas.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_view, Input.mousePosition, null, out local))
            {
                return false;
            }
            // The view's pivot is its centre, so being inside means being within half the width
            // and half the height of zero.
            return Mathf.Abs(local.x) <= ViewWidth / 2f && Mathf.Abs(local.y) <= ViewHeight / 2f;
        }

        /// <summary>
        /// Whether a screen point is over the detail or note card, so wheel, drag and click there are left to
        /// the card instead of reaching the map under it.
        /// </summary>
        private static bool OverCard(Vector2 screen)
        {
            // The tip is not checked; it follows the cursor and is never a raycast target.
            GameObject[] cards = { _detail, _note };
            foreach (GameObject card in cards)
            {
                if (card != null && card.activeInHierarchy && RectTransformUtility.RectangleContainsScreenPoint(card.transform as RectTransform, screen, null))
                {
                    return true;
                }
            }
            return false;
        }

        private static void Mouse(bool inside, Vector2 mouse)
        {
            bool overCard = OverCard(Input.mousePosition);

            // A press starts a possible drag only inside the view and off the cards.
            if (Input.GetMouseButtonDown(0) && inside && !overCard)
            {
                _dragging = true;
                _dragMoved = false;
                _dragFrom = mouse;
                _panFrom = _pan;
            }
            if (_dragging)
            {
                if (Input.GetMouseButton(0))
                {
                    Vector2 step = mouse - _dragFrom;
                    // 36 is 6 squared: the pointer must travel more than 6 pixels before a press
                    // becomes a pan. From then on, the map follows the pointer from where the drag
                    // began.
                    if (step.sqrMagnitude > 36f)
                    {
                        _dragMoved = true;
                        _flying = false;
                    }
                    if (_dragMoved)
                    {
                        _pan = _panFrom + step;
                    }
                }
                else
                {
                    _dragging = false;
                    // A release that never moved is a click on whatever is hovered. If nothing is
                    // hovered, Click clears the selection.
                    if (!_dragMoved && inside && !overCard)
                    {
                        Click(_hover);
                    }
                }
            }
            // A right click takes back the hovered spot at once, without selecting it.
            if (Input.GetMouseButtonDown(1) && inside && !overCard && _hover.Length > 0)
            {
                TakeBack(_hover);
            }
        }

        private static void Buttons(bool pad)
        {
            // Home works even while typing in the search field, as it is read before the focus
            // check.
            if (Keys.Down(KeyCode.Home))
            {
                Home(instant: false);
            }
            if (_search != null && _search.isFocused)
            {
                // While typing, Enter steps through the search hits and every other shortcut is
                // skipped, so letters typed into the field do nothing on the map.
                if ((Keys.Down(KeyCode.Return) || Keys.Down(KeyCode.KeypadEnter)) && Hits.Count > 0)
                {
                    NextHit();
                }
                return;
            }
            // F or the pad's Y button focuses the search field. The return stops the same press
            // from also being handled by anything below this frame.
            if (Keys.Down(KeyCode.F) || Keys.Down(KeyCode.JoystickButton3) || Pad("JoyButtonY"))
            {
                if (_search != null)
                {
                    EventSystem.current?.SetSelectedGameObject(_search.gameObject);
                    _search.ActivateInputField();
                }
                return;
            }
            // Moves on through the search result, one spot at a time.
            if (Keys.Down(KeyCode.Tab) && Hits.Count > 0)
            {
                NextHit();
            }
            if (pad)
            {
                // On the pad, A acts like a left click and X like a right click, both on the spot
                // under the cross.
                if (Keys.Down(KeyCode.JoystickButton0) || Pad("JoyButtonA"))
                {
                    Click(_hover);
                }
                else if (Keys.Down(KeyCode.JoystickButton2) || Pad("JoyButtonX"))
                {
                    TakeBack(_hover);
                }
                if (ControllerUi.RightShoulderPressed() && Hits.Count > 0)
                {
                    NextHit();
                }
                if (ControllerUi.LeftShoulderPressed())
                {
                    Home(instant: false);
                }
            }
            // Enter and Backspace act on the selected spot rather than the hovered one, so the
            // keyboard can act on what the detail card shows.
            if (Keys.Down(KeyCode.Return) || Keys.Down(KeyCode.KeypadEnter))
            {
                Click(_selected);
            }
            if (Keys.Down(KeyCode.Backspace) || Keys.Down(KeyCode.Delete))
            {
                TakeBack(_selected);
            }
        }

        private static bool Pad(string name)
        {
            try
            {
                // Any exception from the button read counts as not pressed.
                return Keys.ButtonDown(name);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static void NextHit()
        {
            if (Hits.Count == 0)
            {
                return;
            }
            // _hitAt is -1 after every new search, so the first press lands on the first hit; the
            // modulo wraps back to it after the last.
            _hitAt = (_hitAt + 1) % Hits.Count;
            string id = Hits[_hitAt];
            Select(id);
            // Zooms to at least 0.85, above the 0.8 at which notable names appear, so the found
            // spot's name is visible when the camera arrives.
            FlyTo(id, Mathf.Max(_zoom, 0.85f));
        }

        private static void Click(string id)
        {
            TreeDef def = GreatTree.Def;
            if (def == null)
            {
                return;
            }
            // A click on empty map clears both the selection and any armed start move.
            if (string.IsNullOrEmpty(id))
            {
                _selected = "";
                _moveArmed = "";
                Detail();
                return;
            }
            Select(id);
            // Clicking a start, or any spot while switching, only selects it; those are handled
            // through the detail card's buttons.
            if (def.Starts.ContainsKey(id) || _switching)
            {
                return;
            }
            GreatTree.Spot state = GreatTree.StateOf(def.Of(id));
            if (state == GreatTree.Spot.Open)
            {
                // An open spot is taken directly. A locked spot is bought with the whole route,
                // but only when a route exists, it costs at least one point and no more than is
                // available, and nothing is over the ceiling.
                GreatTree.SendTake(id);
            }
            else if (state == GreatTree.Spot.Locked && GreatTree.Over == 0)
            {
                // the whole way, when there is one and it can be paid for
                List<string> path = GreatTree.PathFromHeld(id, out int away);
                if (path.Count > 0 && away > 0 && away <= GreatTree.Available)
                {
                    GreatTree.SendPath(id);
                }
            }
        }

        private static void TakeBack(string id)
        {
            TreeNodeDef node = GreatTree.Def?.Of(id);
            // Nothing is sent unless CanTakeBack allows it for this node; ids with no node do
            // nothing.
            if (node != null && GreatTree.CanTakeBack(node))
            {
                GreatTree.SendBack(node.Id);
            }
        }

        // ---- drawing --------------------------------------------------------------------------------------

        private static void Place()
        {
            if (_content == null)
            {
                return;
            }
            // Thickness is checked on every call, because zoom can change through Jump and Home as
            // well as through Steer.
            Thickness();
            // The map layer is scaled and moved as a whole every frame. The meshes themselves are
            // not rebuilt for a camera change.
            _content.localScale = new Vector3(_zoom, _zoom, 1f);
            _content.anchoredPosition = _pan;
            if (_cross != null)
            {
                // The cross is shown only on a controller, where it marks the point Hover tests.
                _cross.SetActive(ControllerUi.Active());
            }
            // When nothing moved since the last placement, the labels stay where they are.
            if (Mathf.Approximately(_shownZoom, _zoom) && _shownPan == _pan)
            {
                return;
            }
            _shownZoom = _zoom;
            _shownPan = _pan;
            // A label is shown only within its zoom range and near the view, and is only moved while shown.
            float reach = ViewWidth / 2f + 60f;
            float down = ViewHeight / 2f + 30f;
            foreach (Label label in Labels)
            {
                bool show = _zoom >= label.From && _zoom < label.To;
                // A label's screen position is the pan plus its map point times the zoom, plus its
                // drop in unscaled pixels. For example, At (1000, 0) at zoom 0.5 with a pan of
                // (-400, 0) lands at x = 100.
                Vector2 at = _pan + label.At * _zoom + new Vector2(0f, label.Drop);
                if (show && (Mathf.Abs(at.x) > reach || Mathf.Abs(at.y) > down))
                {
                    show = false;
                }
                if (label.Text.gameObject.activeSelf != show)
                {
                    // SetActive is called only on a change, so steady labels cost nothing beyond
                    // the check.
                    label.Text.gameObject.SetActive(show);
                }
                if (show)
                {
                    label.Text.rectTransform.anchoredPosition = at;
                }
            }
        }

        private static void Hover()
        {
            string previous = _hover;
            string found = "";
            bool pad = ControllerUi.Active();
            Vector2 screen;
            if (pad)
            {
                // On a controller the test point is the middle of the view, where the cross is
                // drawn.
                screen = Vector2.zero;
            }
            else if (!MouseInView(out screen) || OverCard(Input.mousePosition) || (_dragging && _dragMoved))
            {
                // MaxValue marks "no pointer": outside the view, over a card, or mid-drag. The
                // search below is then skipped and nothing is hovered.
                screen = new Vector2(float.MaxValue, float.MaxValue);
            }
            if (screen.x < float.MaxValue)
            {
                // Converts the view point into map units by undoing the pan and zoom.
                Vector2 point = (screen - _pan) / _zoom;
                float reach = float.MaxValue;
                foreach (KeyValuePair<string, Vector2> p in Spots)
                {
                    // The pick radius is the dot's radius plus a margin fixed in screen pixels (6,
                    // or 26 on a pad), turned into map units by dividing by the zoom. For example,
                    // with a radius of 12 at zoom 0.5 this gives 12 + 12 = 24 map units. Of the
                    // spots within reach, the closest centre wins.
                    float within = Radius[p.Key] + (pad ? 26f : 6f) / _zoom;
                    float d = (p.Value - point).sqrMagnitude;
                    if (d < within * within && d < reach)
                    {
                        reach = d;
                        found = p.Key;
                    }
                }
            }
            if (found != previous)
            {
                _hover = found;
            }
            // _tipVersion is only updated by Tip further down in this call, so after a view change
            // the preview and the tip are both recomputed together.
            if (_previewFor != _hover || _tipVersion != GreatTree.ViewVersion)
            {
                _previewFor = _hover;
                PreviewPath.Clear();
                _previewCost = -1;
                TreeNodeDef hovered = GreatTree.Def?.Of(_hover);
                // A route is previewed only for locked spots and never while switching. Its cost
                // is kept for the tip.
                if (hovered != null && !_switching && GreatTree.StateOf(hovered) == GreatTree.Spot.Locked)
                {
                    List<string> way = GreatTree.PathFromHeld(hovered.Id, out int away);
                    if (way.Count > 0)
                    {
                        PreviewPath.UnionWith(way);
                        _previewCost = away;
                    }
                }
                PreviewLines();
            }
            if (_tipFor != _hover || _tipVersion != GreatTree.ViewVersion)
            {
                Tip();
            }
            if (_tip != null && !pad && screen.x < float.MaxValue)
            {
                RectTransform tr = _tip.transform as RectTransform;
                Vector2 size = tr.sizeDelta;
                // The tip sits 24 pixels right of the pointer and flips to the left side if it
                // would cross the view's right edge. Its height is clamped to stay inside the
                // view.
                float x = screen.x + 24f + size.x / 2f;
                if (x + size.x / 2f > ViewWidth / 2f)
                {
                    x = screen.x - 24f - size.x / 2f;
                }
                float y = Mathf.Clamp(screen.y - 20f - size.y / 2f, -ViewHeight / 2f + size.y / 2f, ViewHeight / 2f - size.y / 2f);
                tr.anchoredPosition = new Vector2(x, y);
            }
            else if (_tip != null && pad)
            {
                // On the pad the hover is the spot at the middle of the view, so its card sits just beside it.
                RectTransform tr = _tip.transform as RectTransform;
                tr.anchoredPosition = new Vector2(30f + tr.sizeDelta.x / 2f, -20f - tr.sizeDelta.y / 2f);
            }
        }

        /// <summary>
        /// A card that names the hovered spot and says what it is - its own words, and where it stands.
        /// Re-made when the thing being pointed at changes or the view has changed.
        /// </summary>
        private static void Tip()
        {
            _tipFor = _hover;
            _tipVersion = GreatTree.ViewVersion;
            // The tip is destroyed and rebuilt rather than edited, because its number of lines and
            // its height change with the spot.
            if (_tip != null)
            {
                UnityEngine.Object.Destroy(_tip);
                _tip = null;
            }
            TreeDef def = GreatTree.Def;
            if (def == null || _hover.Length == 0 || _overlay == null)
            {
                return;
            }
            GUIManager gui = GUIManager.Instance;
            List<KeyValuePair<string, Color>> lines = new List<KeyValuePair<string, Color>>();
            string title;
            string gloss;
            TreeNodeDef node = def.Of(_hover);
            if (node != null)
            {
                title = GreatTree.NodeName(node);
                gloss = GreatTree.NodeGloss(node);
                string kind = Loc.T(node.Kind == "keystone" ? "t21_kind_keystone" : node.Kind == "notable" ? "t21_kind_notable" : "t21_kind_small");
                lines.Add(new KeyValuePair<string, Color>(kind + "   " + GreatTree.RegionName(node.Region), new Color(0.82f, 0.76f, 0.66f, 1f)));
                foreach (KeyValuePair<string, bool> stat in GreatTree.StatLines(node))
                {
                    lines.Add(new KeyValuePair<string, Color>(stat.Key, stat.Value ? Drawback : gui.ValheimBeige));
                }
                lines.Add(new KeyValuePair<string, Color>(Status(node), new Color(0.9f, 0.84f, 0.7f, 1f)));
                // The route's cost appears only when Hover found a route. The take-route line is
                // added only when the cost fits the available points and nothing is over the
                // ceiling, the same test Click uses.
                if (_previewCost > 0)
                {
                    lines.Add(new KeyValuePair<string, Color>(Loc.T("tpoe_ui_away", _previewCost.ToString(CultureInfo.InvariantCulture)), new Color(1f, 0.9f, 0.62f, 1f)));
                    if (_previewCost <= GreatTree.Available && GreatTree.Over == 0)
                    {
                        lines.Add(new KeyValuePair<string, Color>(Loc.T("tpoe_ui_take_path", _previewCost.ToString(CultureInfo.InvariantCulture)), Gold));
                    }
                }
                else if (GreatTree.StateOf(node) == GreatTree.Spot.Locked)
                {
                    // A locked spot with no path to it says so.
                    lines.Add(new KeyValuePair<string, Color>(Loc.T("tpoe_ui_no_path"), new Color(0.8f, 0.7f, 0.6f, 1f)));
                }
                if (GreatTree.CanTakeBack(node))
                {
                    int costs = GreatTree.BackPrice(node);
                    lines.Add(new KeyValuePair<string, Color>(costs > 0 ? Loc.T("tpoe_ui_right_back", costs.ToString(CultureInfo.InvariantCulture)) : Loc.T("tpoe_ui_right_back_free"), new Color(0.85f, 0.8f, 0.7f, 1f)));
                }
            }
            else if (def.Starts.TryGetValue(_hover, out TreeStartDef start))
            {
                TreeRegionDef region = def.RegionDef(start.Region);
                title = region != null ? GreatTree.Text(region.Name, region.Id) : start.Id;
                gloss = region != null ? GreatTree.Text(region.Gloss, "") : "";
                if (region != null)
                {
                    lines.Add(new KeyValuePair<string, Color>(GreatTree.Text(region.Blurb, ""), gui.ValheimBeige));
                }
                lines.Add(new KeyValuePair<string, Color>(StartStatus(start.Id), new Color(0.9f, 0.84f, 0.7f, 1f)));
            }
            else
            {
                // An id that is neither a node nor a start gets no tip.
                return;
            }
            float width = 330f;
            // The base height of 64 holds the title and padding, plus 20 for a gloss; every line
            // adds the height LineHeight gives at this width.
            float height = 64f + (gloss.Length > 0 ? 20f : 0f);
            foreach (KeyValuePair<string, Color> line in lines)
            {
                height += LineHeight(line.Key, width);
            }
            RectTransform rt = Layer("Tip", _overlay, new Vector2(width, height), Vector2.zero);
            _tip = rt.gameObject;
            Image filling = _tip.AddComponent<Image>();
            filling.sprite = Round;
            filling.type = Image.Type.Sliced;
            filling.color = Card;
            filling.raycastTarget = false;
            Image edge = Layer("Edge", rt, new Vector2(width, height), Vector2.zero).gameObject.AddComponent<Image>();
            edge.sprite = RingSprite;
            edge.type = Image.Type.Sliced;
            edge.color = new Color(0.7f, 0.55f, 0.32f, 0.9f);
            edge.raycastTarget = false;
            // Text is laid out downwards from 22 pixels below the top edge: the title, then the
            // gloss, a 6-pixel gap, and each line centred in its own band.
            float y = height / 2f - 22f;
            MakeText(rt, title, new Vector2(0f, y), 19, width - 20f, 26f, gui.AveriaSerifBold, gui.ValheimOrange, true);
            y -= 22f;
            if (gloss.Length > 0)
            {
                MakeText(rt, gloss, new Vector2(0f, y), 14, width - 20f, 20f, gui.AveriaSerif, new Color(0.85f, 0.8f, 0.7f, 1f), true).fontStyle = FontStyle.Italic;
                y -= 20f;
            }
            y -= 6f;
            foreach (KeyValuePair<string, Color> line in lines)
            {
                float h = LineHeight(line.Key, width);
                MakeText(rt, line.Key, new Vector2(0f, y - h / 2f + 9f), 14, width - 24f, h, gui.AveriaSerif, line.Value, true);
                y -= h;
            }
        }

        /// <summary>How tall wrapped text at fourteen point needs to be at a given width.</summary>
        private static float LineHeight(string text, float width)
        {
            // Estimates characters per line at 7.2 pixels each, after 24 pixels of padding. For
            // example, a width of 330 gives 306 / 7.2 ≈ 43 characters, so a 100-character line
            // takes 3 rows and 19 × 3 + 2 = 59 pixels.
            int wide = Mathf.Max(10, Mathf.RoundToInt((width - 24f) / 7.2f));
            int lines = 0;
            // Each hard line break starts a new line, and even an empty part takes one line; null
            // text measures as a single line, 21 pixels.
            foreach (string hard in (text ?? "").Split('\n'))
            {
                lines += Mathf.Max(1, Mathf.CeilToInt(hard.Length / (float)wide));
            }
            return 19f * lines + 2f;
        }

        private static string Status(TreeNodeDef node)
        {
            switch (GreatTree.StateOf(node))
            {
                case GreatTree.Spot.Owned: return Loc.T("t21_ui_owned");
                case GreatTree.Spot.OffOwned: return Loc.T("t21_ui_off_owned");
                case GreatTree.Spot.Off: return Loc.T("t21_ui_off");
                case GreatTree.Spot.Needs:
                    {
                        // The feature's text is looked up by the node's Needs key. When the key is
                        // not among the definition's features, "" is passed together with the key
                        // itself.
                        string feature = GreatTree.Def.Features.TryGetValue(node.Needs, out string n) ? n : "";
                        return Loc.T("t21_ui_needs", GreatTree.Text(feature, node.Needs));
                    }
                case GreatTree.Spot.Bosses: return Loc.T("t21_ui_bosses", node.Bosses.ToString(CultureInfo.InvariantCulture));
                case GreatTree.Spot.Locked: return Loc.T("tpoe_ui_locked", node.Cost.ToString(CultureInfo.InvariantCulture));
                case GreatTree.Spot.Short: return Loc.T("t21_ui_short", node.Cost.ToString(CultureInfo.InvariantCulture), GreatTree.Available.ToString(CultureInfo.InvariantCulture));
                default: return Loc.T("tpoe_ui_open", node.Cost.ToString(CultureInfo.InvariantCulture));
            }
        }

        private static string StartStatus(string start)
        {
            TreeDef def = GreatTree.Def;
            // The shown start counts as held only when it has been picked, or when it is the root.
            if (start == GreatTree.StartId && (GreatTree.StartPicked || start == def.Root))
            {
                return Loc.T("tpoe_ui_held_start");
            }
            // With nothing held, a start can be taken freely; otherwise changing it is described
            // as a reset.
            return GreatTree.Held.Count == 0 ? Loc.T("tpoe_ui_start_free") : Loc.T("tpoe_ui_start_reset");
        }

        // ---- chrome ---------------------------------------------------------------------------------------

        /// <summary>The frame around the map: the title, what can be spent, the level, search, and the row of buttons.</summary>
        private static void Frame()
        {
            if (_frame == null)
            {
                return;
            }
            for (int i = _frame.transform.childCount - 1; i >= 0; i--)
            {
                GameObject go = _frame.transform.GetChild(i).gameObject;
                // The search field and its hit count survive every redraw, so typing, focus and
                // the field's listener are not lost when Frame runs again.
                if (_search != null && go == _search.gameObject)
                {
                    continue;
                }
                if (_hitsText != null && go == _hitsText.gameObject)
                {
                    continue;
                }
                UnityEngine.Object.Destroy(go);
            }
            GUIManager gui = GUIManager.Instance;
            Transform p = _frame.transform;
            MakeText(p, Loc.T("tpoe_ui_title"), new Vector2(-330f, 414f), 32, 640f, 42f, gui.NorseBold, gui.ValheimOrange, true);
            Button(p, Loc.T("t21_ui_close"), new Vector2(705f, 414f), 110f, Close);
            TreeTally tally = GreatTree.Tally;
            string where = GreatTree.StartRegion;
            // The start's branch is named once a start is picked or anything is held; before that,
            // the line says none has been chosen.
            string start = GreatTree.StartPicked || GreatTree.Held.Count > 0 ? Loc.T("tpoe_ui_start_is", GreatTree.RegionName(where)) : Loc.T("tpoe_ui_no_start");
            string status = Loc.T("t21_ui_points", GreatTree.Available.ToString(CultureInfo.InvariantCulture)) + "      " + Loc.T("t21_ui_spent", GreatTree.Spent.ToString(CultureInfo.InvariantCulture), tally.Earned.ToString(CultureInfo.InvariantCulture)) + "      " + start;
            MakeText(p, status, new Vector2(-150f, 377f), 18, 1100f, 26f, gui.AveriaSerifBold, gui.ValheimBeige, true);
            int top = GreatTree.LevelTop();
            // At or above the top level, the top text is shown with the level capped at the top.
            // Below it, the line shows the level, what the next level needs and the player's
            // current skill total.
            string level = GreatTree.Level >= top
                ? Loc.T("t21_ui_level_top", Math.Min(GreatTree.Level, top).ToString(CultureInfo.InvariantCulture))
                : Loc.T("t21_ui_level", GreatTree.Level.ToString(CultureInfo.InvariantCulture), GreatTree.NextLevelNeed().ToString(CultureInfo.InvariantCulture), UpgradeTree.SkillTotal(Player.m_localPlayer).ToString(CultureInfo.InvariantCulture));
            string ceiling = tally.NextCeiling > tally.Ceiling
                ? Loc.T("t21_ui_ceiling", tally.Ceiling.ToString(CultureInfo.InvariantCulture), tally.NextCeiling.ToString(CultureInfo.InvariantCulture))
                : Loc.T("t21_ui_ceiling_top", tally.Ceiling.ToString(CultureInfo.InvariantCulture));
            // Being over the ceiling replaces the ceiling text entirely.
            if (GreatTree.Over > 0)
            {
                ceiling = Loc.T("t21_ui_over", GreatTree.Over.ToString(CultureInfo.InvariantCulture));
            }
            MakeText(p, level + "      " + ceiling, new Vector2(-150f, 350f), 15, 1100f, 24f, gui.AveriaSerif, gui.ValheimBeige, true);
            if (_search == null)
            {
                // The field is created only once per frame object; the listener keeps _query and
                // the hits in step as the player types.
                _search = gui.CreateInputField(p, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(560f, 372f), InputField.ContentType.Standard, Loc.T("tpoe_ui_search"), 16, 300f, 34f).GetComponent<InputField>();
                if (_search != null)
                {
                    _search.text = _query;
                    _search.onValueChanged.AddListener(text => { _query = text ?? ""; FindHits(); });
                }
                _hitsText = MakeText(p, "", new Vector2(560f, 345f), 13, 300f, 20f, gui.AveriaSerif, gui.ValheimBeige, true);
            }
            HitsText();
            if (AdminPanel.TreeSwitchAllowed)
            {
                // The switch mode button exists only when the admin setting allows it. Toggling it
                // redraws this frame for the new label and the detail card for its switch buttons.
                Button(p, _switching ? Loc.T("t21_ui_switch_done") : Loc.T("t21_ui_switch"), new Vector2(-660f, 372f), 190f, delegate
                {
                    _switching = !_switching;
                    Frame();
                    Detail();
                });
            }
            // The row of buttons along the bottom.
            float y = -Height / 2f + 52f;
            long left = GreatTree.ResetSecondsLeft();
            // The reset label priority is: awaiting confirmation, then a free reset, then a wait
            // in minutes, then the price. The wait is rounded up and is at least 1, so 61 seconds
            // shows 2 and 30 seconds shows 1.
            string resetText = _resetArmed > 0f
                ? Loc.T("t21_ui_reset_sure")
                : GreatTree.FreeResetLeft
                    ? Loc.T("t21_ui_reset_free")
                    : left > 0
                        ? Loc.T("t21_ui_reset_wait", Math.Max(1L, (left + 59L) / 60L).ToString(CultureInfo.InvariantCulture))
                        : Loc.T("t21_ui_reset", GreatTree.ResetPrice.ToString(CultureInfo.InvariantCulture));
            float x = -Width / 2f + 138f;
            Button(p, resetText, new Vector2(x, y), 205f, delegate
            {
                // Two presses are needed: the first arms the reset for 4 seconds of unscaled time,
                // and only a second press inside that window sends it. Tick disarms it when the
                // time runs out.
                if (_resetArmed > 0f)
                {
                    _resetArmed = 0f;
                    GreatTree.SendReset();
                }
                else
                {
                    _resetArmed = Time.unscaledTime + 4f;
                }
                Frame();
            });
            x += 214f;
            Button(p, Loc.T("t21_ui_copy"), new Vector2(x, y), 205f, delegate
            {
                GUIUtility.systemCopyBuffer = GreatTree.CurrentCode();
                GreatTree.Tell(Loc.T("t21_msg_code_copied"));
            });
            x += 214f;
            Button(p, Loc.T("t21_ui_paste"), new Vector2(x, y), 205f, Paste);
            x += 214f;
            // Following or clearing a plan is only offered when a plan exists. The two buttons
            // take the slots at x and x + 214.
            if (GreatTree.Plan.Count > 0)
            {
                Button(p, Loc.T("t21_ui_follow"), new Vector2(x, y), 205f, GreatTree.SendFollow);
                Button(p, Loc.T("t21_ui_clear_plan"), new Vector2(x + 214f, y), 205f, () => GreatTree.SetPlan(null));
            }
            // x moves past both plan slots whether or not they were drawn, so Home and Sources
            // always keep their places.
            x += 428f;
            Button(p, Loc.T("tpoe_ui_home"), new Vector2(x, y), 205f, () => Home(instant: false));
            x += 214f;
            Button(p, Loc.T("t21_ui_sources"), new Vector2(x, y), 205f, delegate
            {
                _sources = !_sources;
                // Turning the sources list on clears the selection, so the card shows the list
                // instead of a spot.
                _selected = _sources ? "" : _selected;
                Detail();
            });
            string keys = ControllerUi.Active() ? Loc.T("tpoe_ui_pad") : Loc.T("tpoe_ui_mouse") + " " + Loc.T("tpoe_ui_keys");
            MakeText(p, keys, new Vector2(0f, -Height / 2f + 18f), 13, Width - 80f, 20f, gui.AveriaSerif, gui.ValheimBeige, true);
        }

        private static void HitsText()
        {
            if (_hitsText != null)
            {
                // Blank queries show nothing. A one-character query shows a count of 0, since
                // FindHits only searches from two characters.
                _hitsText.text = _query.Trim().Length > 0 ? Loc.T("tpoe_ui_search_hits", Hits.Count.ToString(CultureInfo.InvariantCulture)) : "";
            }
        }

        /// <summary>Pastes the clipboard in as a plan. Nothing about owning anything is changed until it is taken, so this is safe to try with a code that was never meant for this tree.</summary>
        private static void Paste()
        {
            TreeDef def = GreatTree.Def;
            string code = GUIUtility.systemCopyBuffer ?? "";
            // The code is decoded against the current definition. Any failure, or no definition at
            // all, gives the bad-code message and leaves the plan unchanged.
            if (def == null || !TreeModel.Decode(def, code, out List<string> plan, out int unknown, out string _))
            {
                GreatTree.Tell(Loc.T("t21_msg_code_bad"));
                return;
            }
            GreatTree.SetPlan(plan);
            string text = Loc.T("t21_msg_code_loaded", plan.Count.ToString(CultureInfo.InvariantCulture));
            if (unknown > 0)
            {
                // Entries the decoder could not match to this tree are counted and reported on a
                // second line.
                text += "\n" + Loc.T("t21_msg_code_unknown", unknown.ToString(CultureInfo.InvariantCulture));
            }
            GreatTree.Tell(text);
        }

        /// <summary>
        /// The spots the search finds: by id, name, gloss, cluster, branch or any of its stat lines.
        /// </summary>
        private static void FindHits()
        {
            Hits.Clear();
            _hitAt = -1;
            TreeDef def = GreatTree.Def;
            // The query is trimmed and lower-cased once; Matches lower-cases every field before
            // comparing.
            string query = (_query ?? "").Trim().ToLowerInvariant();
            if (def != null && query.Length >= 2)
            {
                foreach (TreeNodeDef node in def.Nodes)
                {
                    if (Matches(def, node, query))
                    {
                        Hits.Add(node.Id);
                    }
                }
            }
            HitsText();
            // Before Build the meshes do not exist, so only the list and the hit count change.
            // Afterwards, Colour redraws the search halos.
            if (_halos != null)
            {
                Colour();
            }
        }

        private static bool Matches(TreeDef def, TreeNodeDef node, string query)
        {
            // Plain substring tests on each field in turn, stopping at the first match.
            if (node.Id.ToLowerInvariant().Contains(query) || GreatTree.NodeName(node).ToLowerInvariant().Contains(query) || GreatTree.NodeGloss(node).ToLowerInvariant().Contains(query))
            {
                return true;
            }
            if (GreatTree.ClusterName(node).ToLowerInvariant().Contains(query) || GreatTree.RegionName(node.Region).ToLowerInvariant().Contains(query))
            {
                return true;
            }
            foreach (KeyValuePair<string, bool> pair in GreatTree.StatLines(node))
            {
                if (pair.Key.ToLowerInvariant().Contains(query))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>The two notices that can need an answer before anyone has touched anything.</summary>
        private static void Note()
        {
            if (_note != null)
            {
                UnityEngine.Object.Destroy(_note);
                _note = null;
            }
            if (_overlay == null)
            {
                return;
            }
            // The notice for a moved build takes priority; the pick-a-start hint shows only when
            // there is no such notice, no start is picked and nothing is held.
            bool moved = GreatTree.OldBuild.Count > 0;
            bool start = !moved && !GreatTree.StartPicked && GreatTree.Held.Count == 0;
            if (!moved && !start)
            {
                return;
            }
            GUIManager gui = GUIManager.Instance;
            Vector2 size = new Vector2(640f, moved ? 150f : 96f);
            RectTransform rt = Layer("Note", _overlay, size, new Vector2(0f, ViewHeight / 2f - (moved ? 90f : 62f)));
            _note = rt.gameObject;
            Image filling = _note.AddComponent<Image>();
            filling.sprite = Round;
            filling.type = Image.Type.Sliced;
            filling.color = Card;
            Image edge = Layer("Edge", rt, size, Vector2.zero).gameObject.AddComponent<Image>();
            edge.sprite = RingSprite;
            edge.type = Image.Type.Sliced;
            edge.color = new Color(0.7f, 0.55f, 0.32f, 0.9f);
            edge.raycastTarget = false;
            if (moved)
            {
                MakeText(rt, Loc.T("tpoe_ui_moved_note"), new Vector2(0f, 30f), 15, 600f, 70f, gui.AveriaSerif, gui.ValheimBeige, true);
                // Rebuild sends SendMoved(true). Fresh clears the plan first, then sends
                // SendMoved(false).
                Button(rt, Loc.T("tpoe_ui_rebuild"), new Vector2(-140f, -42f), 250f, () => GreatTree.SendMoved(true));
                Button(rt, Loc.T("tpoe_ui_fresh"), new Vector2(140f, -42f), 250f, () =>
                {
                    GreatTree.SetPlan(null);
                    GreatTree.SendMoved(false);
                });
            }
            else
            {
                MakeText(rt, Loc.T("tpoe_ui_pick_start") + "\n" + Loc.T("tpoe_ui_pick_how"), new Vector2(0f, 0f), 15, 600f, 80f, gui.AveriaSerif, gui.ValheimBeige, true);
            }
        }

        /// <summary>What is selected, with the ways it can be dealt with, or the list of where points come from.</summary>
        private static void Detail()
        {
            // Records the version and selection first, so even an early return below stops Tick
            // from asking again every frame.
            _detailVersion = GreatTree.ViewVersion;
            _detailFor = _selected;
            if (_detail != null)
            {
                UnityEngine.Object.Destroy(_detail);
                _detail = null;
            }
            TreeDef def = GreatTree.Def;
            if (def == null || _overlay == null)
            {
                return;
            }
            bool start = def.Starts.ContainsKey(_selected);
            TreeNodeDef node = def.Of(_selected);
            // With nothing selected and the sources list off, the card is simply absent.
            if (!_sources && node == null && !start)
            {
                return;
            }
            GUIManager gui = GUIManager.Instance;
            // The card is 360 by 470, placed towards the right of the view; OverCard keeps clicks
            // and the wheel over it away from the map.
            RectTransform rt = Layer("Detail", _overlay, new Vector2(360f, 470f), new Vector2(556f, -96f));
            _detail = rt.gameObject;
            Image filling = _detail.AddComponent<Image>();
            filling.sprite = Round;
            filling.type = Image.Type.Sliced;
            filling.color = Card;
            Image edge = Layer("Edge", rt, new Vector2(360f, 470f), Vector2.zero).gameObject.AddComponent<Image>();
            edge.sprite = RingSprite;
            edge.type = Image.Type.Sliced;
            edge.color = new Color(0.7f, 0.55f, 0.32f, 0.9f);
            edge.raycastTarget = false;
            Button(rt, "X", new Vector2(150f, 207f), 40f, () =>
            {
                _selected = "";
                _sources = false;
                Detail();
            });
            float y = 199f;
            if (_sources)
            {
                TreeTally tally = GreatTree.Tally;
                MakeText(rt, Loc.T("t21_src_title"), new Vector2(-14f, y), 20, 300f, 28f, gui.AveriaSerifBold, gui.ValheimOrange, true);
                y -= 44f;
                string[] rows = {
                    Loc.T("t21_src_levels", tally.FromLevels.ToString(CultureInfo.InvariantCulture)),
                    Loc.T("t21_src_bosses", tally.FromBosses.ToString(CultureInfo.InvariantCulture)),
                    Loc.T("t21_src_mpbosses", tally.FromMidgardBosses.ToString(CultureInfo.InvariantCulture)),
                    Loc.T("t21_src_deeds", tally.FromDeeds.ToString(CultureInfo.InvariantCulture)),
                    Loc.T("t21_src_floors", tally.FromFloors.ToString(CultureInfo.InvariantCulture)),
                    Loc.T("t21_src_free", tally.FromFree.ToString(CultureInfo.InvariantCulture)),
                    Loc.T("t21_src_total", tally.Raw.ToString(CultureInfo.InvariantCulture), tally.Ceiling.ToString(CultureInfo.InvariantCulture))
                };
                // Each row gets 42 pixels of height, with one row per source and the total last.
                foreach (string text in rows)
                {
                    MakeText(rt, text, new Vector2(0f, y), 15, 330f, 40f, gui.AveriaSerif, gui.ValheimBeige, true);
                    y -= 42f;
                }
                MakeText(rt, Loc.T("t21_src_curve", def.CurveBase.ToString("0.##", CultureInfo.InvariantCulture), def.CurveSteep.ToString("0.##", CultureInfo.InvariantCulture)), new Vector2(0f, y - 20f), 13, 330f, 70f, gui.AveriaSerif, gui.ValheimBeige, true);
                return;
            }
            if (start)
            {
                TreeStartDef s = def.Starts[_selected];
                TreeRegionDef region = def.RegionDef(s.Region);
                MakeText(rt, GreatTree.Text(region?.Name, s.Region), new Vector2(-14f, y), 24, 300f, 32f, gui.AveriaSerifBold, gui.ValheimOrange, true);
                y -= 30f;
                MakeText(rt, GreatTree.Text(region?.Gloss, ""), new Vector2(0f, y), 16, 330f, 24f, gui.AveriaSerif, gui.ValheimBeige, true).fontStyle = FontStyle.Italic;
                y -= 70f;
                MakeText(rt, GreatTree.Text(region?.Blurb, ""), new Vector2(0f, y), 15, 330f, 100f, gui.AveriaSerif, gui.ValheimBeige, true);
                y -= 90f;
                MakeText(rt, StartStatus(s.Id), new Vector2(0f, y), 14, 330f, 60f, gui.AveriaSerif, new Color(0.9f, 0.84f, 0.7f, 1f), true);
                // The move button is offered for any start except the one already picked. The
                // root, unpicked, still gets one.
                if (s.Id != GreatTree.StartId || !GreatTree.StartPicked)
                {
                    // Moving an existing start asks once more before it is sent; a first pick goes straight away.
                    int costs = GreatTree.MoveStartPrice();
                    // With nothing held, the first pick is sent at once. Otherwise the first press
                    // arms this start and relabels the button, and a second press on the same
                    // start sends it. Selecting another spot clears the arming.
                    string label = GreatTree.Held.Count == 0 ? Loc.T("tpoe_ui_start_here") : _moveArmed == s.Id ? Loc.T("t21_ui_reset_sure") : costs > 0 ? Loc.T("tpoe_ui_move_here", costs.ToString(CultureInfo.InvariantCulture)) : Loc.T("tpoe_ui_move_here_free");
                    // Copies for the closure, so the button acts on this start even after the
                    // selection changes.
                    string region2 = s.Region;
                    string id = s.Id;
                    Button(rt, label, new Vector2(0f, -195f), 300f, delegate
                    {
                        if (GreatTree.Held.Count == 0 || _moveArmed == id)
                        {
                            _moveArmed = "";
                            GreatTree.SendStart(region2);
                        }
                        else
                        {
                            _moveArmed = id;
                        }
                        Detail();
                    });
                }
                return;
            }
            MakeText(rt, GreatTree.NodeName(node), new Vector2(-14f, y), 22, 300f, 30f, gui.AveriaSerifBold, gui.ValheimOrange, true);
            y -= 28f;
            string gloss = GreatTree.NodeGloss(node);
            if (gloss.Length > 0)
            {
                MakeText(rt, gloss, new Vector2(0f, y), 15, 330f, 22f, gui.AveriaSerif, gui.ValheimBeige, true).fontStyle = FontStyle.Italic;
                y -= 24f;
            }
            string kind = Loc.T(node.Kind == "keystone" ? "t21_kind_keystone" : node.Kind == "notable" ? "t21_kind_notable" : "t21_kind_small");
            MakeText(rt, kind + "   " + GreatTree.RegionName(node.Region), new Vector2(0f, y), 14, 330f, 22f, gui.AveriaSerif, node.Kind == "keystone" ? new Color(1f, 0.55f, 0.45f, 1f) : gui.ValheimBeige, true);
            y -= 22f;
            string roll = GreatTree.ClusterName(node);
            if (roll.Length > 0)
            {
                MakeText(rt, Loc.T("t21_ui_part_of", roll), new Vector2(0f, y), 13, 330f, 20f, gui.AveriaSerif, gui.ValheimBeige, true);
                y -= 26f;
            }
            // Every line of the spot, in a height taken from how it wraps, with a gap under it.
            foreach (KeyValuePair<string, bool> stat in GreatTree.StatLines(node))
            {
                float h = LineHeight(stat.Key, 360f);
                MakeText(rt, stat.Key, new Vector2(0f, y - h / 2f + 10f), 16, 330f, h, gui.AveriaSerif, stat.Value ? Drawback : gui.ValheimBeige, true);
                y -= h + 2f;
            }
            if (GreatTree.InPlan(node.Id))
            {
                MakeText(rt, Loc.T("t21_ui_planned"), new Vector2(0f, y), 14, 330f, 20f, gui.AveriaSerif, PlanBlue, true);
                y -= 22f;
            }
            // The status text has a fixed place above the buttons, wherever the stat lines end.
            MakeText(rt, Status(node), new Vector2(0f, -95f), 14, 330f, 44f, gui.AveriaSerif, new Color(0.9f, 0.84f, 0.7f, 1f), true);
            // In switch mode, the only button offered is the one that switches this spot on or
            // off.
            if (_switching)
            {
                bool off = GreatTree.Off.Contains(node.Id);
                Button(rt, off ? Loc.T("t21_ui_switch_on") : Loc.T("t21_ui_switch_off"), new Vector2(0f, -195f), 300f, () => GreatTree.SwitchNode(node.Id));
                return;
            }
            GreatTree.Spot state = GreatTree.StateOf(node);
            if (state == GreatTree.Spot.Open)
            {
                // The take and route buttons share the slot at -143, and take-back sits at -195,
                // so both can show at once.
                Button(rt, Loc.T("t21_ui_take", node.Cost.ToString(CultureInfo.InvariantCulture)), new Vector2(0f, -143f), 300f, () => GreatTree.SendTake(node.Id));
            }
            else if (state == GreatTree.Spot.Locked && GreatTree.Over == 0)
            {
                List<string> way = GreatTree.PathFromHeld(node.Id, out int away);
                if (way.Count > 0 && away > 0 && away <= GreatTree.Available)
                {
                    Button(rt, Loc.T("tpoe_ui_take_path", away.ToString(CultureInfo.InvariantCulture)), new Vector2(0f, -143f), 300f, () => GreatTree.SendPath(node.Id));
                }
            }
            if (GreatTree.CanTakeBack(node))
            {
                int costs = GreatTree.BackPrice(node);
                Button(rt, costs > 0 ? Loc.T("t21_ui_back", costs.ToString(CultureInfo.InvariantCulture)) : Loc.T("t21_ui_back_free"), new Vector2(0f, -195f), 300f, () => GreatTree.SendBack(node.Id));
            }
        }

        private static GameObject Button(Transform parent, string value, Vector2 position, float width, System.Action action)
        {
            // Every button is 38 high and centre-anchored, with position and width set by the
            // caller.
            GameObject go = GUIManager.Instance.CreateButton(value, parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), position, width, 38f);
            Button b = go.GetComponent<Button>();
            if (b == null)
            {
                // A button object without a Button component is returned with no click handler.
                return go;
            }
            b.onClick.AddListener(() => action());
            return go;
        }

        // ---- drawing types --------------------------------------------------------------------------------

        /// <summary>Every line on the map as one mesh: each path is a run of quads of its own colour and width.</summary>
        private sealed class Lines : MaskableGraphic
        {
            /// <summary>
            /// Paths, Colours and Widths are parallel by index; Clear empties all three so they
            /// stay in step.
            /// </summary>
            internal readonly List<Vector2[]> Paths = new List<Vector2[]>();
            internal readonly List<Color32> Colours = new List<Color32>();
            internal readonly List<float> Widths = new List<float>();
            internal float Scale = 1f;

            internal void Clear()
            {
                Paths.Clear();
                Colours.Clear();
                Widths.Clear();
            }

            protected override void OnPopulateMesh(VertexHelper vh)
            {
                vh.Clear();
                UIVertex vertex = UIVertex.simpleVert;
                for (int p = 0; p < Paths.Count; p++)
                {
                    Vector2[] path = Paths[p];
                    // The quad's half-width is the path width times Scale, halved. For example, a
                    // width of 6 with Scale 2 gives a quad 12 wide.
                    float half = Widths[p] * Scale * 0.5f;
                    vertex.color = Colours[p];
                    for (int i = 0; i + 1 < path.Length; i++)
                    {
                        // Once more than 64000 vertices exist, the remaining segments of all paths
                        // are left undrawn.
                        if (vh.currentVertCount > 64000)
                        {
                            return;
                        }
                        Vector2 from = path[i];
                        Vector2 to = path[i + 1];
                        Vector2 step = to - from;
                        float length = step.magnitude;
                        // Segments of near-zero length are skipped, since dividing by their length
                        // below would blow up.
                        if (length < 0.001f)
                        {
                            continue;
                        }
                        // Each segment runs a little past its ends so the joins between segments have no gaps.
                        Vector2 along = step / length * half * 0.5f;
                        // The perpendicular of the segment, scaled to the half-width, gives the
                        // quad's two long sides.
                        Vector2 side = new Vector2(-step.y, step.x) / length * half;
                        from -= along;
                        to += along;
                        int first = vh.currentVertCount;
                        vertex.position = from - side;
                        vh.AddVert(vertex);
                        vertex.position = from + side;
                        vh.AddVert(vertex);
                        vertex.position = to + side;
                        vh.AddVert(vertex);
                        vertex.position = to - side;
                        vh.AddVert(vertex);
                        // Two triangles per quad, sharing the first and third corners.
                        vh.AddTriangle(first, first + 1, first + 2);
                        vh.AddTriangle(first + 2, first + 3, first);
                    }
                }
            }
        }

        /// <summary>Every dot of one kind as one mesh: a textured square per dot.</summary>
        private sealed class Dots : MaskableGraphic
        {
            internal Texture Picture;
            internal readonly List<Vector2> At = new List<Vector2>();
            internal readonly List<float> Size = new List<float>();
            internal readonly List<Color32> Colours = new List<Color32>();

            /// <summary>
            /// Supplies the dot picture to the canvas renderer; without one, Unity's plain white
            /// texture is used.
            /// </summary>
            public override Texture mainTexture => Picture != null ? Picture : s_WhiteTexture;

            internal void Clear()
            {
                At.Clear();
                Size.Clear();
                Colours.Clear();
            }

            /// <summary>
            /// The three lists are filled together, so they stay parallel by index.
            /// </summary>
            internal void Add(Vector2 at, float size, Color colour)
            {
                At.Add(at);
                Size.Add(size);
                Colours.Add(colour);
            }

            protected override void OnPopulateMesh(VertexHelper vh)
            {
                vh.Clear();
                UIVertex vertex = UIVertex.simpleVert;
                for (int i = 0; i < At.Count; i++)
                {
                    float size = Size[i];
                    Vector2 at = At[i];
                    vertex.color = Colours[i];
                    int first = vh.currentVertCount;
                    // size is half the square's side, in effect the dot's radius; the UVs cover
                    // the whole texture from corner to corner.
                    vertex.position = new Vector3(at.x - size, at.y - size);
                    vertex.uv0 = new Vector2(0f, 0f);
                    vh.AddVert(vertex);
                    vertex.position = new Vector3(at.x - size, at.y + size);
                    vertex.uv0 = new Vector2(0f, 1f);
                    vh.AddVert(vertex);
                    vertex.position = new Vector3(at.x + size, at.y + size);
                    vertex.uv0 = new Vector2(1f, 1f);
                    vh.AddVert(vertex);
                    vertex.position = new Vector3(at.x + size, at.y - size);
                    vertex.uv0 = new Vector2(1f, 0f);
                    vh.AddVert(vertex);
                    vh.AddTriangle(first, first + 1, first + 2);
                    vh.AddTriangle(first + 2, first + 3, first);
                }
            }
        }

        /// <summary>A name on the map: where it belongs, the zoom range it shows in, and how far below its spot it sits.</summary>
        private sealed class Label
        {
            internal Text Text;
            /// <summary>
            /// At is in map units; Drop is added in screen pixels after scaling.
            /// </summary>
            internal Vector2 At;
            /// <summary>
            /// From is inclusive and To exclusive: a label shows while From &lt;= zoom &lt; To.
            /// </summary>
            internal float From;
            internal float Drop;
            internal float To = 99f;
        }

        // ---- fields ---------------------------------------------------------------------------------------

        private static GameObject _panel;
        private static RectTransform _view;
        private static RectTransform _content;
        private static RectTransform _labelLayer;
        private static RectTransform _overlay;
        private static GameObject _frame;
        private static GameObject _detail;
        private static GameObject _tip;
        private static GameObject _note;
        private static GameObject _cross;
        private static Lines _lines;
        private static Lines _preview;
        private static Dots _halos;
        private static Dots _fills;
        private static Dots _rings;
        private static InputField _search;
        private static Text _hitsText;
        /// <summary>
        /// The definition the current map was built from, compared by reference in Tick.
        /// </summary>
        private static TreeDef _built;
        private static Texture _roundTexture;
        private static Texture _ringTexture;
        private static Sprite _round;
        private static Sprite _ringSprite;
        private static readonly List<Label> Labels = new List<Label>();
        /// <summary>
        /// Map position of every node and start, keyed by id; read by Hover, Colour, FlyTo and
        /// Bounds.
        /// </summary>
        private static readonly Dictionary<string, Vector2> Spots = new Dictionary<string, Vector2>(StringComparer.Ordinal);
        private static readonly Dictionary<string, float> Radius = new Dictionary<string, float>(StringComparer.Ordinal);
        private static readonly Dictionary<string, Color> RegionColour = new Dictionary<string, Color>(StringComparer.Ordinal);
        private static readonly Dictionary<string, Image> Icons = new Dictionary<string, Image>(StringComparer.Ordinal);
        /// <summary>
        /// Pairs of ids, index-aligned with EdgeShapes.
        /// </summary>
        private static readonly List<KeyValuePair<string, string>> EdgeEnds = new List<KeyValuePair<string, string>>();
        private static readonly List<Vector2[]> EdgeShapes = new List<Vector2[]>();
        private static readonly List<string> Hits = new List<string>();
        private static readonly HashSet<string> PreviewPath = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// The view version last drawn by Build or Refresh.
        /// </summary>
        private static int _shown = -1;
        /// <summary>
        /// The screen offset of the map's origin from the view's centre; a point p shows at _pan +
        /// p × _zoom.
        /// </summary>
        private static Vector2 _pan;
        private static Vector2 _panGoal;
        private static float _zoom = 0.3f;
        private static float _zoomGoal = 0.3f;
        private static float _minZoom = 0.18f;
        private static bool _flying;
        private static bool _dragging;
        private static bool _dragMoved;
        private static Vector2 _dragFrom;
        private static Vector2 _panFrom;
        private static string _hover = "";
        private static string _selected = "";
        private static bool _sources;
        private static bool _switching;
        private static string _previewFor = "";
        private static int _previewCost = -1;
        private static string _tipFor = "";
        private static int _tipVersion = -1;
        private static int _detailVersion = -1;
        private static string _detailFor = "";
        /// <summary>
        /// A deadline in unscaled time while the reset awaits confirmation, and 0 when it is
        /// disarmed.
        /// </summary>
        private static float _resetArmed;
        /// <summary>
        /// The start id waiting for a second press to confirm a move; "" when none is.
        /// </summary>
        private static string _moveArmed = "";
        /// <summary>
        /// The index of the last hit stepped to; -1 means the next step goes to the first.
        /// </summary>
        private static int _hitAt = -1;
        private static string _query = "";
        private static float _shownZoom = -1f;
        /// <summary>
        /// NaN never compares equal, so the first Place always positions the labels.
        /// </summary>
        private static Vector2 _shownPan = new Vector2(float.NaN, float.NaN);

        /// <summary>The colours, so a line or a ring says what it means without the detail box being open.</summary>
        private static readonly Color Gold = new Color(0.96f, 0.76f, 0.32f, 1f);
        private static readonly Color Bronze = new Color(0.8f, 0.62f, 0.38f, 1f);
        private static readonly Color Iron = new Color(0.4f, 0.37f, 0.33f, 1f);
        private static readonly Color DeadRed = new Color(0.6f, 0.2f, 0.17f, 1f);
        private static readonly Color PlanBlue = new Color(0.45f, 0.7f, 1f, 1f);
        private static readonly Color Found = new Color(0.55f, 0.95f, 0.88f, 1f);
        /// <summary>
        /// Dot fills mix this with the region colour, in amounts that depend on the spot's state.
        /// </summary>
        private static readonly Color Fill = new Color(0.1f, 0.09f, 0.08f, 1f);
        private static readonly Color Backdrop = new Color(0.055f, 0.05f, 0.045f, 0.97f);
        private static readonly Color Card = new Color(0.07f, 0.06f, 0.05f, 0.95f);
        private static readonly Color Drawback = new Color(1f, 0.5f, 0.42f, 1f);

        /// <summary>
        /// The panel's size; the reset, copy and paste buttons and the bottom hint are placed from
        /// its edges.
        /// </summary>
        private const float Width = 1560f;
        private const float Height = 900f;
        private const float ViewWidth = 1500f;
        private const float ViewHeight = 690f;
        /// <summary>
        /// The view sits 22 pixels below the panel's centre; Names also passes this value as a drop
        /// for cluster glosses.
        /// </summary>
        private const float ViewY = -22f;
        /// <summary>
        /// The upper zoom limit, shared by the wheel, the keys, FlyTo and the rebuild clamp.
        /// </summary>
        private const float MaxZoom = 1.7f;
    }
}
