/*
 * Builds and runs a single Unity UI window describing one tamed creature, drawn on Jotunn's
 * GUIManager front canvas. Pressed is the entry point for the local player. It first calls Tick,
 * which closes the window when it should no longer be shown and otherwise refreshes it at most
 * twice a second through Fill. It then reads the hotkey, either closing the open window or picking
 * a creature and opening one. Build creates every element once and keeps references in static
 * fields, and Fill only rewrites their text and bar widths from the creature's stored data. Open
 * always runs Close first, so at most one panel exists, and Close destroys it, lifts the input
 * block and clears every reference.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using CysaRa.Patches;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    /// <summary>
    /// One window, on the hotkey, for the beast under the cursor or the one being ridden: what it
    /// is, what it eats, its care bars, its skills and traits, its bloodline and its kin, and the
    /// buttons to order, pet, rename or close.
    /// </summary>
    internal static class TameWindow
    {
        /// <summary>
        /// The panel's size in pixels, which is also the base size handed to PanelScale.
        /// </summary>
        const float Width = 860f;
        const float Height = 760f;
        // The preview on the left; the ledger on the right.
        const float Left = -250f;
        /// <summary>
        /// Left and Right are horizontal offsets from the panel's centre line; Write, Box and Bar
        /// anchor to the top middle, so every y below is negative, counted down from the top edge.
        /// </summary>
        const float Right = 170f;
        // The kin are those found standing closer to the creature than this.
        const float KidReach = 60f;
        // The width of the bloodline bar.
        const float StarBar = 280f;
        // How far the player may stand from the creature before the window shuts.
        const float Reach = 15f;
        // The live rows are read twice a second.
        const float Reread = 0.5f;

        /// <summary>
        /// The bound hotkey; KeySet treats an unset entry or a main key of None as unbound.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> Key;
        internal static ConfigEntry<bool> LongText;

        /// <summary>
        /// The live panel. It is null whenever the window is shut, and IsOpen, Tick and Fill all
        /// key off it.
        /// </summary>
        static GameObject _panel;
        /// <summary>
        /// The creature shown; Tick checks it every call and closes the window once it dies or
        /// leaves reach.
        /// </summary>
        static Character _tame;
        static TamePreview _preview;
        /// <summary>
        /// The unscaled time at which Fill next runs; Order and Pet move it to half a second out.
        /// </summary>
        static float _rereadAt;

        static Text _title, _status, _subtitle, _mother, _father, _kids, _owner, _food;
        /// <summary>
        /// Captured once in Build from HallStyle.On, so every element of one window uses the same
        /// style even if the setting changes while it is open.
        /// </summary>
        static bool _hall;
        static Text _orderLabel, _petLabel;
        static RectTransform _traitRow;
        static Text _starHead, _starNext;
        static RectTransform _starFill;
        internal static bool IsOpen => _panel != null;
        // Whether a hotkey is bound.
        internal static bool KeySet => Key != null && Key.Value.MainKey != UnityEngine.KeyCode.None;
        internal static bool Long => LongText != null && LongText.Value;

        /// <summary>
        /// Empty when no hotkey is bound, so callers can test the string rather than KeySet.
        /// </summary>
        internal static string KeyName => !KeySet ? "" : Key.Value.ToString();

        // Whether the local player is riding this creature.
        internal static bool Riding(Character character)
        {
            Player player = Player.m_localPlayer;
            if (player == null || character == null || !player.IsRiding()) return false;
            // The ridden creature is found through the saddle doodad, not through the player's own
            // state; any other doodad, such as a chair, gives false.
            return player.GetDoodadController() is Sadle sadle && sadle.GetCharacter() == character;
        }

        internal static Character Ridden()
        {
            Player player = Player.m_localPlayer;
            if (player == null || !player.IsRiding()) return null;
            // Same lookup as Riding, returning the creature instead of comparing it.
            return player.GetDoodadController() is Sadle sadle ? sadle.GetCharacter() : null;
        }

        /// <summary>
        /// Sums TameSkillsMath.Points over the five skill slots; Fill shows this total against 500
        /// in the subtitle.
        /// </summary>
        internal static int Total(TameSkills.Sheet sheet)
        {
            int points = 0;
            for (int i = 0; i < 5; i++) points += TameSkillsMath.Points(sheet.Skill[i]);
            return points;
        }

        // A short gold line: the skill points and, when one is bound, the hotkey.
        internal static string Short(TameSkills.Sheet sheet)
        {
            string line = KeySet
                ? Loc.T("tamewin_short", Total(sheet), KeyName)
                : Loc.T("tamewin_short_nokey", Total(sheet));
            // The colour tag wraps the localized line, so the translation itself must not rely on
            // unclosed rich-text tags.
            return "<color=#c8b27a>" + line + "</color>";
        }

        /// <summary>
        /// Effect text keys by skill index 0 to 4, used with Loc.T and the skill's percentage in
        /// the Gives column.
        /// </summary>
        static readonly string[] Effects =
        {
            "tamewin_eff_vitality", "tamewin_eff_strength", "tamewin_eff_swiftness",
            "tamewin_eff_endurance", "tamewin_eff_toughness",
        };
        /// <summary>
        /// TraitWords and TraitSkill are read by the same index as TameSkillsMath.TraitList and
        /// TamePreview.TraitColours. TraitSkill gives the skill slot each trait raises, so swift
        /// maps to 2, the swiftness slot in Effects' order.
        /// </summary>
        static readonly string[] TraitWords = { "swift", "tough", "tireless", "mighty" };
        static readonly int[] TraitSkill = { 2, 4, 3, 1 };
        /// <summary>
        /// Keys already logged; HashSet.Add returns false for a repeat, which keeps the error in
        /// Pressed to one log line.
        /// </summary>
        static readonly HashSet<string> Warned = new HashSet<string>();
        /// <summary>
        /// The trait bits last drawn as badges. -1 forces the first Fill after Build to draw them,
        /// and Close resets it for the next window.
        /// </summary>
        static int _traitsShown = -1;
        static readonly RectTransform[] Fills = new RectTransform[5];
        static readonly Text[] Levels = new Text[5];
        static readonly Text[] Nexts = new Text[5];
        static readonly Text[] Gives = new Text[5];
        /// <summary>
        /// Names of nearby offspring, collected once per opening in Build rather than on each
        /// reread, because KidsNear walks every character.
        /// </summary>
        static string _kidsNear = "";
        /// <summary>
        /// The three care rows: 0 health, 1 fed, 2 breeding, carrying or growing. CareColours is in
        /// the same order.
        /// </summary>
        static readonly RectTransform[] Cares = new RectTransform[3];
        static readonly Text[] CareNames = new Text[3];
        static readonly Text[] CareValues = new Text[3];
        static readonly Color[] CareColours =
        {
            new Color(0.78f, 0.27f, 0.22f, 1f),
            new Color(0.55f, 0.78f, 0.38f, 1f),
            new Color(0.86f, 0.5f, 0.62f, 1f)
        };
        /// <summary>
        /// Both methods are looked up by name through Harmony's AccessTools. Saddle and Rename
        /// check for null before invoking them, so a missing method hides the saddle note or
        /// disables renaming.
        /// </summary>
        static readonly MethodInfo SaddleCheck = AccessTools.Method(typeof(Tameable), "HaveSaddle");
        static readonly MethodInfo RenameAsk = AccessTools.Method(typeof(Tameable), "SetName");

        // The creature being ridden, or else the eligible one under the cursor.
        static Character Pick(Player player)
        {
            // A ridden creature wins over whatever the cursor rests on, and it skips the Eligible
            // test here; Tick closes the window later if it fails that test.
            Character rode = Ridden();
            if (rode != null) return rode;
            GameObject hover = player.GetHoverObject();
            // GetComponentInParent lets a hover on a child collider, such as a body part, still
            // find the creature.
            Character character = hover != null ? hover.GetComponentInParent<Character>() : null;
            if (character == null || !TameSkills.Eligible(character)) return null;
            return character;
        }

        internal static void Open(Character tame)
        {
            // Headless servers and a missing front canvas get no window at all, and the previous
            // one is left untouched.
            if (tame == null || GUIManager.IsHeadless() || GUIManager.CustomGUIFront == null) return;
            // Closing first drops any old preview and panel, so switching creatures never leaves
            // two panels or a stacked input block.
            Close();
            _tame = tame;
            Build();
        }

        internal static void Close()
        {
            // The preview is dropped before the panel is destroyed. It is released even if no
            // panel exists.
            if (_preview != null) { _preview.Drop(); _preview = null; }
            if (_panel != null)
            {
                UnityEngine.Object.Destroy(_panel);
                _panel = null;
                // BlockInput(false) is only called when a panel existed, pairing it one to one
                // with the BlockInput(true) in Build.
                GUIManager.BlockInput(false);
            }
            _tame = null;
            _traitsShown = -1;
            // Clearing the Text references lets any use after Close fail fast on null rather than
            // write to destroyed objects.
            _title = null; _status = null; _subtitle = null; _mother = null; _father = null;
            _kidsNear = "";
            _kids = null; _owner = null; _food = null; _orderLabel = null; _petLabel = null; _traitRow = null;
            _starHead = null; _starNext = null; _starFill = null;
        }

        static void Tick(Player player)
        {
            // Runs through Pressed on every call, before the hotkey is read, so the closing checks
            // apply even while no key is pressed.
            if (_panel == null) return;
            // The window closes when the player dies, the feature is off, or the creature is gone,
            // no longer eligible or out of reach.
            if (player == null || player.IsDead() || !TameSkills.On || _tame == null || _tame.IsDead()
                || !TameSkills.Eligible(_tame)
                || (!Riding(_tame) && Vector3.Distance(player.transform.position, _tame.transform.position) > Reach))
            { Close(); return; }
            // The preview is ticked on every call; only the data rows are throttled.
            _preview?.Tick();
            // Unscaled time keeps the two-per-second refresh running when the game's time scale
            // changes.
            if (Time.unscaledTime < _rereadAt) return;
            _rereadAt = Time.unscaledTime + Reread;
            Fill();
        }

        /// <summary>
        /// Ink colours for the two styles. They read _hall at each use, so they must only be used
        /// after Build has set it.
        /// </summary>
        static Color HeadInk => _hall ? HallStyle.Gold : GUIManager.Instance.ValheimOrange;
        static Color BodyInk => _hall ? HallStyle.Bone : GUIManager.Instance.ValheimBeige;
        static Color DimInk => _hall ? HallStyle.InkDim : Color.gray;
        static Color BoxInk => _hall ? new Color(0.05f, 0.04f, 0.03f, 0.72f) : new Color(0.2f, 0.15f, 0.11f, 0.97f);

        static void Build()
        {
            GUIManager g = GUIManager.Instance;
            Vector2 middle = new Vector2(0.5f, 0.5f);
            // _hall is set before anything is created, because the panel skin, headings, bars and
            // buttons below all branch on it.
            _hall = HallStyle.On;
            // The panel must exist before any Box or Write call, since both parent to it and copy
            // its layer.
            _panel = g.CreateWoodpanel(GUIManager.CustomGUIFront.transform, middle, middle, Vector2.zero, Width, Height, false);
            Skin();
            PanelScale.Attach((RectTransform)_panel.transform, new Vector2(Width, Height), 0.3f, null);
            PanelScale.KeepOnScreen((RectTransform)_panel.transform, null);
            // Blocks game input while the window is up; Close releases it.
            GUIManager.BlockInput(true);

            _title = Write("", new Vector2(0f, -38f), 820f, 34f, 30, g.NorseBold, _hall ? HallStyle.GoldBright : g.ValheimOrange);
            _subtitle = Write("", new Vector2(0f, -68f), 800f, 22f, 15, g.AveriaSerif, DimInk);
            Box("Rule", new Vector2(0f, -86f), new Vector2(780f, 2f), _hall ? HallStyle.GoldDim : new Color(0f, 0f, 0f, 0.35f));

            // The model's frame on the left, the ledger on the right.
            RectTransform frame = Box("PreviewFrame", new Vector2(Left, -252f), new Vector2(300f, 300f), BoxInk);
            if (_hall) Edge(frame);
            // The RawImage starts disabled and is handed to TamePreview below, which draws the
            // model into it.
            GameObject view = new GameObject("View", typeof(RectTransform), typeof(CanvasRenderer), typeof(RawImage)) { layer = _panel.layer };
            RectTransform viewT = (RectTransform)view.transform;
            viewT.SetParent(frame, false);
            viewT.anchorMin = Vector2.zero; viewT.anchorMax = Vector2.one;
            viewT.offsetMin = new Vector2(6f, 6f); viewT.offsetMax = new Vector2(-6f, -6f);
            RawImage canvas = view.GetComponent<RawImage>();
            canvas.color = Color.white;
            // raycastTarget stays on for the preview, unlike the other elements, which matches the
            // drag hint written under the frame.
            canvas.raycastTarget = true;
            canvas.enabled = false;
            Write(Loc.T("tamewin_drag"), new Vector2(Left, -414f), 300f, 22f, 14, g.AveriaSerif, DimInk);
            Heading(Loc.T("tamewin_eats"), new Vector2(Left, -446f), 300f);
            _food = Write("", new Vector2(Left, -490f), 300f, 56f, 15, g.AveriaSerif, BodyInk, TextAnchor.UpperLeft);

            // The bloodline bar, under the model, when stars are on.
            if (TameStars.On) StarRow(g);

            // The right side: care bars, skills, traits and lineage.
            Heading(Loc.T("tamewin_care"), new Vector2(Right, -104f), 480f);
            // Rows are 30 pixels apart starting at y = -134, so row 2 sits at -194, just above the
            // status line at -212.
            for (int c = 0; c < Cares.Length; c++)
            {
                float y = -134f - c * 30f;
                CareNames[c] = Write("", new Vector2(-10f, y), 120f, 24f, 16, g.AveriaSerif, BodyInk, TextAnchor.MiddleLeft);
                Cares[c] = Bar(new Vector2(200f, y), 180f, 12f, CareColours[c]);
                CareValues[c] = Write("", new Vector2(352f, y), 116f, 24f, 14, g.AveriaSerif, BodyInk, TextAnchor.MiddleRight);
            }
            _status = Write("", new Vector2(Right, -212f), 480f, 22f, 14, g.AveriaSerif, DimInk, TextAnchor.MiddleLeft);
            Heading(Loc.T("tamewin_skills"), new Vector2(Right, -244f), 480f);
            for (int i = 0; i < 5; i++)
            {
                float y = -276f - i * 38f;
                Write(TameSkills.SkillName(i), new Vector2(-10f, y), 120f, 24f, 16, g.AveriaSerif, BodyInk, TextAnchor.MiddleLeft);
                Levels[i] = Write("", new Vector2(70f, y), 40f, 24f, 18, g.AveriaSerif, HeadInk, TextAnchor.MiddleRight);
                Fills[i] = Bar(new Vector2(200f, y + 4f), 180f, 12f, _hall ? HallStyle.Gold : new Color(0.86f, 0.62f, 0.25f, 1f));
                Nexts[i] = Write("", new Vector2(200f, y - 11f), 180f, 18f, 12, g.AveriaSerif, DimInk, TextAnchor.MiddleCenter);
                Gives[i] = Write("", new Vector2(352f, y), 116f, 34f, 14, g.AveriaSerif, _hall ? HallStyle.Ready : new Color(0.63f, 0.88f, 0.44f, 1f), TextAnchor.MiddleRight);
            }
            Heading(Loc.T("tamewin_traits"), new Vector2(Right, -464f), 480f);
            // An empty row the badges are parented to; Badges clears and refills its children
            // whenever the trait bits change.
            _traitRow = new GameObject("Traits", typeof(RectTransform)) { layer = _panel.layer }.transform as RectTransform;
            _traitRow.SetParent(_panel.transform, false);
            _traitRow.anchorMin = new Vector2(0.5f, 1f); _traitRow.anchorMax = new Vector2(0.5f, 1f);
            _traitRow.pivot = new Vector2(0.5f, 0.5f);
            _traitRow.anchoredPosition = new Vector2(Right, -504f);
            _traitRow.sizeDelta = new Vector2(480f, 50f);
            Heading(Loc.T("tamewin_lineage"), new Vector2(Right, -548f), 480f);
            _mother = Card(new Vector2(52f, -592f), Loc.T("tamewin_mother"));
            _father = Card(new Vector2(288f, -592f), Loc.T("tamewin_father"));
            _kids = Write("", new Vector2(Right, -634f), 480f, 22f, 15, g.AveriaSerif, BodyInk, TextAnchor.MiddleLeft);
            _owner = Write("", new Vector2(Right, -658f), 480f, 22f, 15, g.AveriaSerif, DimInk, TextAnchor.MiddleLeft);

            // When pets are offered there are four buttons of 190 spaced 200 apart; otherwise
            // three of 200 spaced 220 apart, and _petLabel stays null.
            if (TamePets.Offered(_tame, Player.m_localPlayer))
            {
                _orderLabel = Press("", new Vector2(-300f, -716f), 190f, Order);
                _petLabel = Press("", new Vector2(-100f, -716f), 190f, Pet);
                Press(Loc.T("tamewin_rename"), new Vector2(100f, -716f), 190f, Rename);
                Press(Loc.T("tamewin_close"), new Vector2(300f, -716f), 190f, Close);
            }
            else
            {
                _orderLabel = Press("", new Vector2(-220f, -716f), 200f, Order);
                Press(Loc.T("tamewin_rename"), new Vector2(0f, -716f), 200f, Rename);
                Press(Loc.T("tamewin_close"), new Vector2(220f, -716f), 200f, Close);
            }
            // The preview and _kidsNear are set before the first Fill, so that call can show the
            // model and the kin line.
            _preview = new TamePreview(canvas);
            _kidsNear = KidsNear(_tame);
            Fill();
        }

        // In the hall style the panel takes the hall's frame.
        static void Skin()
        {
            // Only the panel's own Image changes; in the default style the wood panel is kept as
            // created.
            if (!_hall) return;
            Image frame = _panel.GetComponent<Image>();
            if (frame != null)
            {
                frame.sprite = HallStyle.FrameSprite;
                frame.type = Image.Type.Sliced;
                frame.color = Color.white;
            }
        }

        // A plate's gold hairline frame.
        static void Edge(RectTransform frame)
        {
            // A sliced sprite with fillCenter off draws only the border, stretched over the whole
            // plate.
            GameObject edge = new GameObject("Edge", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image)) { layer = _panel.layer };
            RectTransform rt = (RectTransform)edge.transform;
            rt.SetParent(frame, false);
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
            Image image = edge.GetComponent<Image>();
            image.sprite = HallStyle.EdgeSprite;
            image.type = Image.Type.Sliced;
            image.fillCenter = false;
            image.color = HallStyle.EdgeWorn;
            image.raycastTarget = false;
        }

        static void Heading(string text, Vector2 position, float width)
        {
            GUIManager g = GUIManager.Instance;
            // In the hall style the text moves right by half the 20-pixel inset and narrows by the
            // full inset, leaving room for the diamond 6 pixels in from the heading's left edge.
            float inset = _hall ? 20f : 0f;
            Write(text, position + new Vector2(inset * 0.5f, 0f), width - inset, 28f, 20, g.NorseBold, HeadInk, TextAnchor.MiddleLeft);
            if (!_hall) return;
            // The diamond and the hairline rule under the text exist only in the hall style.
            Image mark = Box("Diamond", new Vector2(position.x - width * 0.5f + 6f, position.y), new Vector2(11f, 11f), HallStyle.Gold)
                .GetComponent<Image>();
            mark.sprite = HallStyle.DiamondSprite;
            mark.type = Image.Type.Simple;
            RectTransform rule = Box("HeadRule", new Vector2(position.x, position.y - 15f), new Vector2(width, 1f), HallStyle.GoldDim);
            rule.GetComponent<Image>().raycastTarget = false;
        }

        // A plank track and its filler: the fill's left edge pinned, its width the share.
        static RectTransform Bar(Vector2 position, float width, float height, Color colour)
        {
            // The track is a half-transparent box; the fill is its child, so Set can read the
            // track's width through fill.parent.
            RectTransform track = Box("Bar", position, new Vector2(width, height), new Color(0f, 0f, 0f, 0.55f));
            if (_hall) Edge(track);
            GameObject bar = new GameObject("Fill", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image)) { layer = _panel.layer };
            RectTransform rt = (RectTransform)bar.transform;
            rt.SetParent(track, false);
            rt.anchorMin = new Vector2(0f, 0f);
            // Anchors span the track's height but share its left edge, so sizeDelta.x alone is the
            // fill's width.
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 0.5f);
            rt.offsetMin = new Vector2(1f, 1f);
            // Offsets leave a one-pixel margin and give the fill zero width, an empty bar until
            // Set runs.
            rt.offsetMax = new Vector2(1f, -1f);
            Image image = bar.GetComponent<Image>();
            image.color = colour;
            image.raycastTarget = false;
            return rt;
        }

        static void Set(RectTransform fill, float share)
        {
            if (fill == null || !(fill.parent is RectTransform track)) return;
            // The share is clamped to 0 to 1 and scaled to the track's width minus the 2-pixel
            // margin. A 180-wide track at share 0.5 gives (180 - 2) * 0.5 = 89.
            float size = Mathf.Max(0f, (track.rect.width - 2f) * Mathf.Clamp01(share));
            // The width is only written when it moves by more than a quarter pixel, which avoids
            // relayout on every reread.
            if (Mathf.Abs(fill.sizeDelta.x - size) > 0.25f) fill.sizeDelta = new Vector2(size, fill.sizeDelta.y);
        }

        // One line for the parents: hatched, none known, or the mother's and father's names.
        internal static string Parents(TameFamily.Record family)
        {
            // How is 3 for hatched and 2 for bred; any other value, including 0 for a missing
            // record, reads as no known parents.
            if (family.How == 3) return Loc.T("tamewin_hatched");
            if (family.How != 2) return Loc.T("tamewin_parents_none");
            string mother = string.IsNullOrEmpty(family.Mother) ? Loc.T("tamewin_unknown") : family.Mother;
            string father = string.IsNullOrEmpty(family.Father) ? Loc.T("tamewin_unknown") : family.Father;
            return Loc.T("tamewin_parents", mother, father);
        }

        // A parent's card: its role above, the name below.
        static Text Card(Vector2 position, string role)
        {
            GUIManager g = GUIManager.Instance;
            // A 228 by 50 plate. The role sits 11 pixels above its centre, and the name, returned
            // for Fill, 9 below.
            RectTransform card = Box("Parent", position, new Vector2(228f, 50f), BoxInk);
            if (_hall) Edge(card);
            Write(role, position + new Vector2(0f, 11f), 210f, 18f, 13, g.AveriaSerif, DimInk, TextAnchor.MiddleLeft);
            return Write("", position + new Vector2(0f, -9f), 210f, 24f, 17, g.AveriaSerif, BodyInk, TextAnchor.MiddleLeft);
        }

        // The bloodline's row: a heading, one bar, its line.
        static void StarRow(GUIManager gui)
        {
            // Built only when TameStars.On at Build; otherwise the three fields stay null and
            // FillStars does nothing.
            _starHead = Write("", new Vector2(Left, -540f), 300f, 28f, 20, gui.NorseBold, HeadInk, TextAnchor.MiddleLeft);
            _starFill = Bar(new Vector2(Left, -568f), StarBar, 12f, new Color(1f, 0.83f, 0.42f, 1f));
            _starNext = Write("", new Vector2(Left, -588f), 300f, 20f, 13, gui.AveriaSerif, DimInk, TextAnchor.MiddleCenter);
        }

        // The bloodline heading, its bar's share and the line under it.
        static void FillStars()
        {
            if (_starHead == null || _starFill == null || _starNext == null) return;
            int level = TameStars.LevelOfTame(_tame);
            // A level that earns no more progress shows a full bar; otherwise the bar shows
            // TameStars.Percent, a value out of 100.
            int share = TameStarsMath.Earns(level) ? TameStars.Percent(_tame) : 100;
            _starHead.text = Loc.T("tamestars_head", TameStarsMath.Stars(level));
            Set(_starFill, share / 100f);
            _starNext.text = TameStars.Line(_tame);
        }

        static void Fill()
        {
            TameSkills.Sheet sheet = TameSkills.Of(_tame);
            // A creature with no skill sheet leaves the window as last drawn, and so does a call
            // after Close.
            if (sheet == null || _panel == null) return;
            // GetLevel counts the base level as 1, so level 3 gives 2 stars and the plural key,
            // and level 1 adds nothing to the title.
            int stars = Mathf.Max(0, _tame.GetLevel() - 1);
            _title.text = TameSkills.NameOf(_tame) + (stars > 0 ? "  " + Loc.T(stars == 1 ? "tamewin_star" : "tamewin_stars", stars) : "");
            CultureInfo i = CultureInfo.InvariantCulture;
            for (int c = 0; c < 5; c++)
            {
                // Each skill value is clamped to 0 to 100 before use, so the bar's share is the
                // raw value over 100.
                float value = TameSkillsMath.Clamp(sheet.Skill[c], 0f, 100f);
                int points = TameSkillsMath.Points(value);
                Levels[c].text = points.ToString(i);
                Set(Fills[c], value / 100f);
                // The progress line is the value minus its whole points, times 100 and floored. If
                // Points gives 37 for 37.42, it reads 42 toward 38; at 100 points it shows the max
                // text instead.
                Nexts[c].text = points >= 100f ? Loc.T("tamewin_max")
                    : Loc.T("tamewin_next", Mathf.FloorToInt((value - points) * 100f), points + 1);
                Gives[c].text = Loc.T(Effects[c], TameSkillsMath.Percent(TameSkills.Factor(sheet, c)));
            }
            // Badges and the preview are rebuilt only when the trait bits change, not on every
            // reread.
            if (_traitsShown != sheet.Traits)
            {
                _traitsShown = sheet.Traits;
                Badges(sheet.Traits);
                _preview?.Show(_tame, sheet.Traits);
            }

            // A missing family record falls back to an empty one, which then reads as wild, with
            // no parents and unknown ownership.
            TameFamily.Record family = TameFamily.Read(_tame) ?? new TameFamily.Record();
            bool born = family.How == 2 || family.How == 3;
            // A known generation wins. Otherwise a bred or hatched creature is called bred, and
            // anything else wild.
            string bloodline = sheet.Generation > 0 ? Loc.T("tameskills_generation", sheet.Generation)
                : born ? Loc.T("tamewin_bred")
                : Loc.T("tamewin_wild");
            Tameable thisTameable = _tame.GetComponent<Tameable>();
            // The creature's m_name is a localization token, shown raw when no Localization
            // instance exists.
            string name = Localization.instance != null ? Localization.instance.Localize(_tame.m_name) : _tame.m_name;
            string saddle = Saddle(thisTameable);
            bool petting = TameKnockout.On && TamePets.IsPet(_tame);
            // The subtitle joins species, bloodline, skill total out of 500, then the saddle note
            // and pet note only when they apply.
            _subtitle.text = name + "  ·  " + bloodline + "  ·  " + Loc.T("tamewin_bloodline", Total(sheet), 500)
                + (string.IsNullOrEmpty(saddle) ? "" : "  ·  " + saddle)
                + (petting ? "  ·  " + Loc.T("tamecare_pet_hover") : "");
            ParentCards(family);
            int kids = family.Kids;
            string kid = kids > 0 ? Loc.T("tamewin_kids", kids) : Loc.T("tamewin_kids_none");
            // Nearby kin are appended to the count only when KidsNear found some at opening.
            _kids.text = string.IsNullOrEmpty(_kidsNear) ? kid : kid + "  ·  " + Loc.T("tamewin_kids_near", _kidsNear);
            _owner.text = Owner(family);

            if (_food != null) _food.text = Food(_tame);
            // Order, Pet and food are null-checked because, for example, _petLabel only exists
            // when the pet button was built.
            if (_orderLabel != null) _orderLabel.text = Following(_tame) ? Loc.T("tamewin_stay") : Loc.T("tamewin_follow");
            if (_petLabel != null) _petLabel.text = TamePets.IsPet(_tame) ? Loc.T("tamecare_pet_unmark") : Loc.T("tamecare_pet_mark");
            CareRows(thisTameable);
            FillStars();
        }

        // The two parent cards: hatched, the parents' names when bred, a wild one's two marks.
        static void ParentCards(TameFamily.Record family)
        {
            string left;
            string right;
            // Hatched puts the word on the mother card and leaves the father card blank. Wild,
            // tamed and unknown origins show the wild mark on both.
            if (family.How == 3) { left = Loc.T("tamewin_hatched"); right = ""; }
            else if (family.How == 2)
            {
                left = string.IsNullOrEmpty(family.Mother) ? Loc.T("tamewin_unknown") : family.Mother;
                right = string.IsNullOrEmpty(family.Father) ? Loc.T("tamewin_unknown") : family.Father;
            }
            else { left = Loc.T("tamewin_wild_parent"); right = Loc.T("tamewin_wild_parent"); }
            _mother.text = left;
            _father.text = right;
        }

        // The three care bars (health, fed, and breeding or growth) and the status line.
        static void CareRows(Tameable tameable)
        {
            CareNames[0].text = Loc.T("tamewin_bar_health");
            // Max health is floored at 1, so a zero maximum cannot divide by zero; health is then
            // shown rounded up over the rounded-up maximum.
            float max = Mathf.Max(1f, _tame.GetMaxHealth());
            Set(Cares[0], _tame.GetHealth() / max);
            CareValues[0].text = Mathf.CeilToInt(_tame.GetHealth()).ToString(CultureInfo.InvariantCulture) + " / " + Mathf.CeilToInt(max).ToString(CultureInfo.InvariantCulture);

            CareNames[1].text = Loc.T("tamewin_bar_fed");
            // FedLeft returns -1 when there is no feeding stamp or no network; that case fills the
            // bar and shows the plain fed text rather than a countdown.
            double left = FedLeft(tameable);
            // A missing Tameable counts as hungry, so the fed bar reads empty.
            bool hungry = tameable == null || tameable.IsHungry();
            float span = tameable != null ? Mathf.Max(1f, tameable.m_fedDuration) : 1f;
            // Otherwise the share is time left over the fed duration, floored at 1 second: 400
            // seconds left of 600 fills two thirds.
            Set(Cares[1], hungry ? 0f : left < 0 ? 1f : (float)(left / span));
            CareValues[1].text = hungry ? "<color=#ffa040>" + Loc.T("tamewin_hungry") + "</color>"
                : left < 0 ? Loc.T("tamewin_fed") : FarmPatches.Spell(left);

            string reason = "";
            ZDO zdo = TameSkills.Zdo(_tame);
            // Any exception from the breeding label leaves the status line blank instead of
            // breaking the refresh.
            try { reason = zdo != null ? AnimalLabels.BreedingReason(_tame, tameable, zdo) : ""; }
            catch (Exception) { reason = ""; }
            _status.text = reason;

            Procreation breed = _tame.GetComponent<Procreation>();
            Growup grow = _tame.GetComponent<Growup>();
            bool shown = true;
            // Breeding takes the third row when the creature can procreate and has a ZDO; growth
            // is used only when breeding does not apply.
            if (breed != null && zdo != null)
            {
                // The pregnancy stamp is a DateTime in ticks, 0 when not carrying; elapsed time is
                // measured against the network clock.
                long pregnant = zdo.GetLong(ZDOVars.s_pregnant, 0L);
                if (pregnant != 0L && ZNet.instance != null)
                {
                    // The term is the pregnancy duration times the configured breeding multiplier,
                    // at least 1 second. 150 seconds into a 600-second term shows 25%.
                    double term = Math.Max(1d, breed.m_pregnancyDuration * GrowthPatches.BreedingMultiplier(breed));
                    double elapsed = (ZNet.instance.GetTime() - new DateTime(pregnant)).TotalSeconds;
                    CareNames[2].text = Loc.T("tamewin_bar_carrying");
                    Set(Cares[2], (float)(elapsed / term));
                    // The percentage is clamped to 0 to 100, but the bar itself is clamped in Set.
                    CareValues[2].text = Mathf.Clamp(Mathf.FloorToInt((float)(elapsed / term) * 100f), 0, 100).ToString(CultureInfo.InvariantCulture) + "%";
                }
                else
                {
                    int loved = zdo.GetInt(ZDOVars.s_lovePoints, 0);
                    // The required love points are floored at 1, so a zero requirement cannot
                    // divide by zero.
                    int need = Mathf.Max(1, breed.m_requiredLovePoints);
                    CareNames[2].text = Loc.T("tamewin_bar_love");
                    Set(Cares[2], loved / (float)need);
                    CareValues[2].text = loved.ToString(CultureInfo.InvariantCulture) + " / " + need.ToString(CultureInfo.InvariantCulture);
                }
            }
            else if (grow != null)
            {
                BaseAI ai = _tame.GetComponent<BaseAI>();
                double term = Math.Max(1d, grow.m_growTime * GrowthPatches.AnimalMultiplier(Plugin.AnimalGrowUpTimes, "Animal grow up times", grow.gameObject, grow.m_grownPrefab, grow.m_growTime));
                // Age is time since the creature spawned, taken from BaseAI; without one the bar
                // stays at 0%.
                double age = ai != null ? ai.GetTimeSinceSpawned().TotalSeconds : 0d;
                CareNames[2].text = Loc.T("tamewin_bar_growing");
                Set(Cares[2], (float)(age / term));
                CareValues[2].text = Mathf.Clamp(Mathf.FloorToInt((float)(age / term) * 100f), 0, 100).ToString(CultureInfo.InvariantCulture) + "%";
            }
            else shown = false;
            // With neither breeding nor growing, the third row's track, label and value are all
            // hidden. The track is reached through the fill's parent.
            Cares[2].parent.gameObject.SetActive(shown);
            CareNames[2].gameObject.SetActive(shown);
            CareValues[2].gameObject.SetActive(shown);
        }

        // How many seconds of feeding the beast has left: -1 when it was never fed or there is no world.
        static double FedLeft(Tameable tameable)
        {
            ZDO zdo = TameSkills.Zdo(tameable);
            long fed = zdo != null ? zdo.GetLong(ZDOVars.s_tameLastFeeding, 0L) : 0L;
            if (tameable == null || fed == 0L || ZNet.instance == null) return -1d;
            // The time left is the fed duration minus the seconds since the last feeding, floored
            // at 0. A 600-second duration fed 200 seconds ago leaves 400.
            return Math.Max(0d, tameable.m_fedDuration - (ZNet.instance.GetTime() - new DateTime(fed)).TotalSeconds);
        }

        // Up to four bred creatures nearby whose recorded mother or father is this one.
        static string KidsNear(Character parent)
        {
            if (parent == null) return "";
            string name = TameSkills.NameOf(parent);
            if (string.IsNullOrEmpty(name)) return "";
            List<string> found = new List<string>();
            Vector3 at = parent.transform.position;
            foreach (Character child in Character.GetAllCharacters())
            {
                // Once four are found the loop keeps running but skips every remaining character.
                if (child == null || child == parent || child.IsPlayer() || found.Count >= 4
                    || Vector3.Distance(at, child.transform.position) > KidReach) continue;
                ZDO zdo = TameSkills.Zdo(child);
                // Only characters marked as bred (How 2) under the MP_TW keys count.
                if (zdo == null || zdo.GetInt("MP_TW_How", 0) != 2) continue;
                // Kinship is matched by name, so every creature whose recorded parent has this
                // name counts, including a namesake's offspring.
                if (zdo.GetString("MP_TW_Mother", "") == name || zdo.GetString("MP_TW_Father", "") == name)
                    found.Add(TameSkills.NameOf(child));
            }
            return string.Join(", ", found.ToArray());
        }

        // The ownership line: how and when the beast came to be, and its owner when known.
        internal static string Owner(TameFamily.Record family)
        {
            string key = "";
            if (family.How == 2) key = "tamewin_how_born";
            else if (family.How == 3) key = "tamewin_how_hatched";
            else if (family.How == 1) key = "tamewin_how_tamed";
            // Unknown origin or no recorded day gives the unknown-owner line.
            if (key.Length == 0 || family.Day <= 0) return Loc.T("tamewin_owner_unknown");
            int age = family.Day - 1;
            // The key gets Day - 1 and today minus that value, floored at 0. With Day 5 and
            // Today() 10, the arguments are 4 and 6.
            string teller = Loc.T(key, age, Mathf.Max(0, TameFamily.Today() - age));
            return (string.IsNullOrEmpty(family.Owner)
                ? teller
                : Loc.T("tamewin_owner", family.Owner) + "  " + teller);
        }

        // How long the beast has to go before it wants feeding again.
        static string Hunger(Tameable tameable)
        {
            // Returns a coloured line: hungry, fed with no stamp or network, or fed with time left
            // floored at 0.
            if (tameable == null) return "";
            if (tameable.IsHungry()) return "<color=#ffa040>" + Loc.T("tamewin_hungry") + "</color>";
            ZDO zdo = TameSkills.Zdo(tameable);
            long fed = zdo != null ? zdo.GetLong(ZDOVars.s_tameLastFeeding, 0L) : 0L;
            if (fed == 0L || ZNet.instance == null) return "<color=#a0e070>" + Loc.T("tamewin_fed") + "</color>";
            double left = tameable.m_fedDuration - (ZNet.instance.GetTime() - new System.DateTime(fed)).TotalSeconds;
            return "<color=#a0e070>" + Loc.T("tamewin_fed_for", FarmPatches.Spell(Math.Max(0, left))) + "</color>";
        }

        // Whether the beast wears its saddle (Tameable.HaveSaddle), and nothing at all from a
        // creature that takes none.
        static string Saddle(Tameable tameable)
        {
            // A creature whose saddle item is null takes no saddle and gets no note; a failing
            // reflective call also gives an empty note.
            if (tameable == null || tameable.m_saddleItem == null || SaddleCheck == null) return "";
            bool wearing;
            try { wearing = (bool)SaddleCheck.Invoke(tameable, null); } catch (Exception) { return ""; }
            return wearing ? Loc.T("tamewin_saddle_on") : Loc.T("tamewin_saddle_off");
        }

        // What the beast eats, read off MonsterAI.m_consumeItems, each item named once.
        internal static string Food(Character character)
        {
            MonsterAI monster = character != null ? character.GetComponent<MonsterAI>() : null;
            if (monster == null || monster.m_consumeItems == null || monster.m_consumeItems.Count == 0)
                return Loc.T("tamewin_eats_none");
            List<string> named = new List<string>();
            foreach (ItemDrop drop in monster.m_consumeItems)
            {
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) continue;
                string name = Localization.instance != null
                    ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name)
                    : drop.m_itemData.m_shared.m_name;
                // Duplicates are dropped by localized name, so two items that localize alike are
                // listed once.
                if (!named.Contains(name)) named.Add(name);
            }
            return named.Count > 0 ? string.Join(", ", named.ToArray()) : Loc.T("tamewin_eats_none");
        }

        // Whether the beast is following someone, off the stored ZDO.
        internal static bool Following(Character character)
        {
            ZDO zdo = TameSkills.Zdo(character);
            // Following means the ZDO holds a non-empty follow target; a creature with no ZDO
            // reads as staying.
            return zdo != null && !string.IsNullOrEmpty(zdo.GetString(ZDOVars.s_follow, ""));
        }

        // The game's own follow/stay command; nothing while riding. The label flips at once and
        // the rows are reread shortly after.
        internal static void Order()
        {
            Player player = Player.m_localPlayer;
            Tameable tameable = _tame != null ? _tame.GetComponent<Tameable>() : null;
            // Does nothing while riding this creature, when there is no player, or when the
            // creature has no Tameable.
            if (player == null || tameable == null || Riding(_tame)) return;
            bool was = Following(_tame);
            // Command toggles follow and stay, so the label is flipped from the state read just
            // before it rather than reread at once.
            tameable.Command(player, true);
            _rereadAt = Time.unscaledTime + 0.5f;
            if (_orderLabel != null) _orderLabel.text = was ? Loc.T("tamewin_follow") : Loc.T("tamewin_stay");
        }

        // Mark the beast as a pet, or let it go.
        internal static void Pet()
        {
            if (_tame == null || Player.m_localPlayer == null) return;
            // Asks for the opposite of the current pet state; the label updates on the reread half
            // a second later.
            TamePets.Ask(_tame, !TamePets.IsPet(_tame));
            _rereadAt = Time.unscaledTime + 0.5f;
        }

        static void Rename()
        {
            Tameable tameable = _tame != null ? _tame.GetComponent<Tameable>() : null;
            if (tameable == null || RenameAsk == null) return;
            // The window is closed before the rename call, so its input block and panel are gone
            // first; any exception is only logged at debug level.
            Close();
            try { RenameAsk.Invoke(tameable, null); }
            catch (Exception e) { Plugin.Log.LogDebug("Tame window rename: " + e.Message); }
        }

        // The trait badges: one plate per trait the beast has, or a note when it has none.
        static void Badges(int traits)
        {
            // Old badges are destroyed before new ones are made; Unity removes them at the end of
            // the frame.
            for (int c = _traitRow.childCount - 1; c >= 0; c--) UnityEngine.Object.Destroy(_traitRow.GetChild(c).gameObject);
            GUIManager g = GUIManager.Instance;
            int count = 0;
            // Counts the set trait bits first, only to choose between the none note and the
            // badges.
            for (int i = 0; i < TameSkillsMath.TraitList.Length; i++) if ((traits & TameSkillsMath.TraitList[i]) != 0) count++;
            if (count == 0)
            {
                GameObject none = g.CreateText(Loc.T("tamewin_traits_none"), _traitRow, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                    new Vector2(240f, 0f), g.AveriaSerif, 15, Color.gray, true, Color.black, 480f, 44f, false);
                Text note = none != null ? none.GetComponent<Text>() : null;
                if (note != null) { note.alignment = TextAnchor.MiddleLeft; note.horizontalOverflow = HorizontalWrapMode.Wrap; }
                return;
            }
            // Badges are 116 wide with 4-pixel gaps from the row's left edge, so four take 4 * 116
            // + 3 * 4 = 476 of the 480-pixel row.
            const float width = 116f;
            int slot = 0;
            for (int i = 0; i < TameSkillsMath.TraitList.Length; i++)
            {
                if ((traits & TameSkillsMath.TraitList[i]) == 0) continue;
                Color gold = TamePreview.TraitColours[i];
                GameObject plate = new GameObject("Badge", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image)) { layer = _panel.layer };
                RectTransform frame = (RectTransform)plate.transform;
                frame.SetParent(_traitRow, false);
                frame.anchorMin = new Vector2(0f, 0.5f); frame.anchorMax = new Vector2(0f, 0.5f);
                frame.pivot = new Vector2(0f, 0.5f);
                frame.anchoredPosition = new Vector2(slot * (width + 4f), 0f);
                frame.sizeDelta = new Vector2(width, 46f);
                Image image = plate.GetComponent<Image>();
                image.color = _hall ? HallStyle.EdgeWorn : new Color(1f, 0.83f, 0.42f, 0.9f);
                image.raycastTarget = false;
                GameObject inner = new GameObject("Fill", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image)) { layer = _panel.layer };
                RectTransform innerRt = (RectTransform)inner.transform;
                innerRt.SetParent(frame, false);
                innerRt.anchorMin = Vector2.zero; innerRt.anchorMax = Vector2.one;
                innerRt.offsetMin = new Vector2(2f, 2f); innerRt.offsetMax = new Vector2(-2f, -2f);
                Image innerImage = inner.GetComponent<Image>();
                // The inner fill is the trait colour at 30% brightness, leaving a 2-pixel rim of
                // the outer plate's colour.
                innerImage.color = new Color(gold.r * 0.3f, gold.g * 0.3f, gold.b * 0.3f, 0.95f);
                innerImage.raycastTarget = false;
                // The trait's name in its colour and its rarity, then the skill it raises.
                string title = "<color=#" + ColorUtility.ToHtmlStringRGB(gold) + ">"
                    + Loc.T("tameskills_trait_" + TraitWords[i]) + "</color>  "
                    + "<color=#ffd36b>" + Loc.T("tamewin_rare") + "</color>";
                // The effect line always states 15 for every trait, with the name of the skill
                // from TraitSkill.
                string body = Loc.T("tamewin_trait_effect", Mathf.RoundToInt(15f), TameSkills.SkillName(TraitSkill[i]));
                GameObject label = g.CreateText(title + "\n" + body, frame, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero,
                    g.AveriaSerif, 13, g.ValheimBeige, true, Color.black, width - 6f, 44f, false);
                Text text = label != null ? label.GetComponent<Text>() : null;
                if (text != null) { text.alignment = TextAnchor.MiddleCenter; text.supportRichText = true; text.raycastTarget = false; }
                slot++;
            }
        }

        /// <summary>
        /// A plain coloured rectangle parented to the panel and anchored at its top middle;
        /// raycasts are off so it never catches clicks.
        /// </summary>
        static RectTransform Box(string name, Vector2 position, Vector2 size, Color colour)
        {
            GameObject gameObject = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            gameObject.layer = _panel.layer;
            RectTransform rect = (RectTransform)gameObject.transform;
            rect.SetParent(_panel.transform, false);
            rect.anchorMin = new Vector2(0.5f, 1f);
            rect.anchorMax = new Vector2(0.5f, 1f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            Image image = gameObject.GetComponent<Image>();
            image.color = colour;
            image.raycastTarget = false;
            return rect;
        }

        /// <summary>
        /// Every label wraps horizontally and overflows vertically, so long translations grow
        /// downward rather than being cut off.
        /// </summary>
        static Text Write(string text, Vector2 position, float width, float height, int size, Font font, Color colour, TextAnchor anchor = TextAnchor.MiddleCenter)
        {
            GUIManager g = GUIManager.Instance;
            Vector2 topMiddle = new Vector2(0.5f, 1f);
            GameObject label = g.CreateText(text, _panel.transform, topMiddle, topMiddle, position, font, size, colour,
                true, Color.black, width, height, false);
            Text element = label != null ? label.GetComponent<Text>() : null;
            if (element != null)
            {
                element.alignment = anchor;
                element.supportRichText = true;
                element.raycastTarget = false;
                element.horizontalOverflow = HorizontalWrapMode.Wrap;
                element.verticalOverflow = VerticalWrapMode.Overflow;
            }
            return element;
        }

        static Text Press(string text, Vector2 position, float width, Action click)
        {
            GUIManager g = GUIManager.Instance;
            Vector2 topMiddle = new Vector2(0.5f, 1f);
            // Buttons are 38 pixels tall and anchored to the panel's top middle like the labels.
            GameObject button = g.CreateButton(text, _panel.transform, topMiddle, topMiddle, position, width, 38f);
            Button control = button != null ? button.GetComponent<Button>() : null;
            // The lambda calls whatever action was passed, so Close, Order, Pet and Rename all
            // share this wiring.
            if (control != null) control.onClick.AddListener(() => click());
            Text label = button != null ? button.GetComponentInChildren<Text>() : null;
            // In the hall style the button takes the hall's chip, tinted on the pointer.
            if (_hall && control != null && control.image != null)
            {
                control.image.sprite = HallStyle.ChipSprite;
                control.image.type = Image.Type.Sliced;
                control.image.color = Color.white;
                control.transition = Selectable.Transition.ColorTint;
                if (label != null) label.color = HallStyle.Bone;
            }
            // Returns the button's label, or null, so Fill can rewrite the text of the follow and
            // pet buttons.
            return label;
        }

        internal static void Pressed(Player player)
        {
            // Only the local player drives the window.
            if (player != Player.m_localPlayer) return;
            try
            {
                // Tick runs before the key check, so the refresh and the closing checks happen on
                // every call, not just on the key press.
                Tick(player);
                if (!KeySet || !Shortcuts.Down(Key.Value)) return;
                // The hotkey closes an open window even when another window or text input is up.
                if (IsOpen) { Close(); return; }
                // Not while another window or the text input is open.
                if (Ui.Busy() || TextInput.instance != null && TextInput.IsVisible()) return;
                // Each refusal tells the player why in the centre of the screen: the feature is
                // off, no creature was found, or the creature has no sheet yet.
                if (!TameSkills.On) { player.Message(MessageHud.MessageType.Center, Loc.T("tameskills_admin_off")); return; }
                Character tame = Pick(player);
                if (tame == null) { player.Message(MessageHud.MessageType.Center, Loc.T("tamewin_none")); return; }
                if (TameSkills.Of(tame) == null) { player.Message(MessageHud.MessageType.Center, Loc.T("tameskills_admin_unrolled", TameSkills.NameOf(tame))); return; }
                Open(tame);
            }
            catch (Exception e)
            {
                // A panel that throws is closed and logged once, rather than failing on every Tick after.
                Close();
                // The panel is closed whatever failed, but the error line is written only the
                // first time.
                if (Warned.Add("panel")) Plugin.Log.LogError("The tame window tripped up and closed. The game carries on, and this is only logged once. " + e);
            }
        }
    }
}
