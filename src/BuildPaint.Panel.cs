using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Managers;

namespace CysaRa.Content
{
    // The window for painting buildings: a colour, a brush, and a reminder of
    // what the paints cost. It copies the weapon and armour panel so it reads
    // the same.
    //
    // The brush paints either the one piece or every matching piece nearby,
    // only what is in reach, and it does not keep going after the window
    // closes.
    internal static class BuildPaintPanel
    {
        private const float Width = 460f;
        private const float Height = 600f;

        /// <summary>
        /// Distance in world units from the player to the targeted piece; past this, Tick closes
        /// the window.
        /// </summary>
        private const float Reach = 14f;

        private static GameObject _panel;
        private static Piece _target;

        // Which colour is being painted, and which pieces it would paint. The
        // colour starts from the piece's own paint when it has one.
        private static Color _colour = ArmourPaintPanel.Palette[6];

        private static readonly List<Piece> Targets = new List<Piece>();
        private static bool _brush;

        // The large block that shows the colour being painted.
        private static Image _box;

        // The color picker: one slider runs round the hues, and a second light
        // or dark bar runs across whichever one is up. Dragging either one
        // colours the whole piece at once. _quiet is set while the sliders
        // are being moved by the code itself, so doing that does not paint the piece.
        private static Slider _hue;
        private static Slider _bright;
        private static Image _brightBar;
        private static bool _quiet;

        private static Text _what;
        private static Text _cost;
        private static Button _one;
        private static Button _many;

        internal static bool IsOpen
        {
            get { return _panel != null; }
        }

        internal static void Open(Piece piece)
        {
            Player player = Player.m_localPlayer;
            if (piece == null || player == null
                || GUIManager.IsHeadless() || GUIManager.CustomGUIFront == null
                || GUIManager.Instance == null) { return; }

            // Close first, so a window already open for another piece is torn down, its input
            // block lifted and its pending retries stopped before this one is built.
            Close();
            _target = piece;

            // Start from the piece's own colour when it has a paint.
            Color letter;
            // When the piece has no readable paint, _colour keeps whatever was last chosen, so the
            // window opens on the previous colour rather than resetting.
            if (BuildPaint.TryColour(BuildPaint.Read(piece), out letter)) { _colour = letter; }

            // Order matters: Build makes the labels, box and sliders that Gather, Describe and
            // Sync write into; run earlier, those calls find nulls and do nothing.
            Build();
            Gather();
            Sync();
            ControllerUi.Focus(_panel);
        }

        internal static void Close()
        {
            BuildPaint.StopTrying();
            if (_panel != null)
            {
                UnityEngine.Object.Destroy(_panel);
                _panel = null;
                GUIManager.BlockInput(false);
            }
            _target = null;
            Targets.Clear();
        }

        // Closes the window when the piece has gone, or is out of reach. Reach
        // is not only for safety: it is so a pending retry cannot go on for
        // ever on a piece the player walked away from.
        internal static void Tick()
        {
            if (_panel == null) { return; }
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || !BuildPaint.On || _target == null
                || !BuildPaint.Paintable(_target)
                || Vector3.Distance(player.transform.position, _target.transform.position) > Reach)
            {
                // Close also stops every pending retry, so nothing keeps trying on pieces once the
                // player is out of reach, dead or the feature is off.
                Close();
            }
        }

        private static void Build()
        {
            RectTransform front = (RectTransform)GUIManager.CustomGUIFront.transform;

            RectTransform rect = ArmourPaintPanel.NewRect("CysaRaBuildPaint", front);
            _panel = rect.gameObject;

            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(Width, Height);

            // To the right of the centre, so the player stays in the middle of
            // the screen while choosing.
            rect.anchoredPosition = new Vector2(360f, 0f);

            ArmourPaintPanel.Fill(_panel, ArmourPaintPanel.Round, ArmourPaintPanel.Deep);

            // Soft light at the top, then the gold rule on top of it, and a
            // hairline under the title, same as the other two panels.
            RectTransform glowRect = ArmourPaintPanel.NewRect("Glow", rect);
            ArmourPaintPanel.Stretch(glowRect, 0f, 0f, 0f, 0f);
            Image glow = glowRect.gameObject.AddComponent<Image>();
            glow.sprite = ArmourPaintPanel.Glow;
            glow.color = ArmourPaintPanel.Top;
            glow.raycastTarget = false;

            RectTransform borderRect = ArmourPaintPanel.NewRect("Border", rect);
            ArmourPaintPanel.Stretch(borderRect, 0f, 0f, 0f, 0f);
            ArmourPaintPanel.Fill(borderRect.gameObject, ArmourPaintPanel.RingSprite,
                ArmourPaintPanel.Edge).raycastTarget = false;

            // Scaling is attached before KeepOnScreen so the clamp works on the panel's final
            // size.
            PanelScale.Attach(rect, new Vector2(Width, Height));

            // The window holds the mouse while it is up.
            PanelScale.KeepOnScreen(rect);
            // Input stays blocked until Close releases it; every path that destroys _panel must
            // call BlockInput(false), or the player is left without control.
            GUIManager.BlockInput(true);

            // A little way in from the panel's edge, the way every other panel
            // does it.
            const float pad = 24f;

            Text title = ArmourPaintPanel.Label(rect, Loc.T("buildpaint_title"),
                28, ArmourPaintPanel.Gold, TextAnchor.MiddleLeft, true);
            title.horizontalOverflow = HorizontalWrapMode.Overflow;
            ArmourPaintPanel.Place(title.rectTransform, pad, 0f, 300f, 58f);

            Button close = ArmourPaintPanel.MakeButton(rect, Loc.T("armpaint_close"), false,
                Close);
            ArmourPaintPanel.Place(close.transform as RectTransform, 348f, 12f, 96f, 34f);

            RectTransform ruleRect = ArmourPaintPanel.NewRect("Hairline", rect);
            ArmourPaintPanel.Place(ruleRect, 10f, 58f, Width - 20f, 2f);
            Image rule = ruleRect.gameObject.AddComponent<Image>();
            rule.sprite = ArmourPaintPanel.Hairline;
            rule.raycastTarget = false;

            // What is being painted, and, under it, how many others would be
            // done if the brush is on.
            _what = ArmourPaintPanel.Label(rect, "", 15, ArmourPaintPanel.TextColor,
                TextAnchor.UpperLeft, false);
            ArmourPaintPanel.Place(_what.rectTransform, pad, 68f, Width - pad * 2f, 42f);

            // The current colour, then the strip of preset colours under it.
            const float left = pad;
            const float size = 44f;
            const float gap = 8f;

            // The colour the piece would be: a large block to read it against.
            const float boxSize = 32f;
            _box = ArmourPaintPanel.Swatch(rect, left, 114f, Width - pad * 2f, boxSize, _colour, () => { });

            for (int i = 0; i < ArmourPaintPanel.Palette.Length; i++)
            {
                Color colour = ArmourPaintPanel.Palette[i];
                // Eight swatches a row: index 9 lands in column 1 of row 1, at left + 52 across
                // and 156 + 52 down.
                int column = i % 8;
                int row = i / 8;
                // The loop copies the colour into a fresh local so each button's lambda keeps its
                // own swatch and not the last one.
                ArmourPaintPanel.Swatch(rect, left + column * (size + gap), 156f + row * (size + gap),
                    size, size, colour, () => { Set(colour); Sliders(); });
            }

            // The colour picker: one slider round the hues, and a light or
            // dark bar that runs the same way as the one on the armour panel.
            // Dragging either colours the whole piece.
            const float sw = Width - pad * 2f;
            Image hueBar;
            ArmourPaintPanel.Place(ArmourPaintPanel.Label(rect, Loc.T("armpaint_hue"), 15, ArmourPaintPanel.Muted,
                TextAnchor.LowerLeft, false).rectTransform, pad, 260f, sw, 22f);
            _hue = ArmourPaintPanel.MakeSlider(rect, left, 284f, ArmourPaintPanel.HueSprite(), out hueBar);
            ArmourPaintPanel.Place(ArmourPaintPanel.Label(rect, Loc.T("armpaint_brightness"), 15, ArmourPaintPanel.Muted,
                TextAnchor.LowerLeft, false).rectTransform, pad, 312f, sw, 22f);
            _bright = ArmourPaintPanel.MakeSlider(rect, left, 336f, ArmourPaintPanel.ShadeSprite(), out _brightBar);
            // Both sliders go through Slid, which ignores changes while _quiet is set;
            // SetValueWithoutNotify in Sliders does not fire these anyway.
            _hue.onValueChanged.AddListener((float _) => Slid(true));
            _bright.onValueChanged.AddListener((float _) => Slid(false));

            ArmourPaintPanel.Place(ArmourPaintPanel.Label(rect, Loc.T("buildpaint_brush"), 15, ArmourPaintPanel.Muted,
                TextAnchor.LowerLeft, false).rectTransform, pad, 366f, sw, 22f);

            // The two brushes: this one piece, or every matching piece nearby.
            _one = ArmourPaintPanel.MakeButton(rect, Loc.T("buildpaint_brush_this"), !_brush, () => Brush(false), true);
            ArmourPaintPanel.Place(_one.transform as RectTransform,
                pad, 392f, 200f, 32f);

            _many = ArmourPaintPanel.MakeButton(rect, Loc.T("buildpaint_brush_near", 4), _brush,
                () => Brush(true), true);
            ArmourPaintPanel.Place(_many.transform as RectTransform,
                pad + 200f + 12f, 392f, 200f, 32f);

            // Colours kept under presets.
            ArmourPaintPanel.Place(ArmourPaintPanel.Label(rect, Loc.T("buildpaint_schemes"), 15, ArmourPaintPanel.Muted,
                TextAnchor.LowerLeft, false).rectTransform, pad, 432f, sw, 22f);

            List<ArmourPaint.Scheme> schemes = ArmourPaint.Schemes(Player.m_localPlayer);
            if (schemes.Count == 0)
            {
                ArmourPaintPanel.Place(ArmourPaintPanel.Label(rect, Loc.T("buildpaint_schemes_none"), 13, ArmourPaintPanel.Muted,
                    TextAnchor.UpperLeft, false).rectTransform, pad, 458f, sw, 34f);
            }
            for (int i = 0; i < schemes.Count; i++)
            {
                ArmourPaint.Scheme scheme = schemes[i];
                // One short bar per scheme, so the colour a scheme makes is in
                // the bar itself and the name is written across it.
                Image bar = ArmourPaintPanel.Swatch(rect, left + i * (64f + 6f), 458f, 64f, 32f,
                    scheme.Main, () => { Set(scheme.Main); Sliders(); });

                Text barName = ArmourPaintPanel.Label(bar.transform, scheme.Name, 11,
                    Color.white, TextAnchor.MiddleCenter, false);
                barName.gameObject.AddComponent<Outline>().effectColor = Color.black;
                ArmourPaintPanel.Stretch(barName.rectTransform, 2f, 0f, 2f, 0f);
            }

            // What applying it would cost, and the two buttons that do it.
            _cost = ArmourPaintPanel.Label(rect, "", 14, ArmourPaintPanel.TextColor,
                TextAnchor.MiddleLeft, false);
            ArmourPaintPanel.Place(_cost.rectTransform, left, 500f, Width - pad * 2f, 34f);

            Button apply = ArmourPaintPanel.MakeButton(rect, Loc.T("armpaint_apply"), true, Apply);
            ArmourPaintPanel.Place(apply.transform as RectTransform, pad, 542f, 200f, 40f);

            Button remove = ArmourPaintPanel.MakeButton(rect, Loc.T("armpaint_remove"), false, Remove);
            ArmourPaintPanel.Place(remove.transform as RectTransform, pad + 200f + 12f, 542f, 200f, 40f);
        }

        // Works out what the colour would paint: the one piece under the cursor,
        // or every matching piece nearby.
        private static void Gather()
        {
            // Stop retries from the previous set before the list changes, so a piece dropped from
            // the brush is not painted later by an old retry.
            BuildPaint.StopTrying();
            Targets.Clear();
            if (_target == null) { return; }

            if (_brush) { Targets.AddRange(BuildPaint.Matching(_target)); }
            else { Targets.Add(_target); }

            Describe();
            Preview();
        }

        private static void Brush(bool many)
        {
            _brush = many;
            ArmourPaintPanel.SetActive(_one, !many);
            ArmourPaintPanel.SetActive(_many, many);
            Gather();
        }

        private static void Describe()
        {
            if (_what == null || _target == null) { return; }
            string name = Localization.instance != null
                ? Localization.instance.Localize(_target.m_name) : _target.m_name;

            // Targets holds the main piece plus any matches, so others is the extra count; with
            // the brush off or nothing matching it is 0 and no second line is shown.
            int others = Targets.Count - 1;
            _what.text = name + (others > 0
                ? "\n<size=13><color=#A99BB0>" + Loc.Plural("buildpaint_more", others) + "</color></size>"
                : "");

            ShowCost();
        }

        private static void ShowCost()
        {
            if (_cost == null) { return; }

            ItemDrop.ItemData item = ArmourPaint.CostItem();
            if (item == null) { _cost.text = Loc.T("armpaint_free"); return; }

            Player player = Player.m_localPlayer;
            // Shows how many of the paint item the player holds, not how many are needed; with no
            // local player it reads 0.
            int have = player != null ? player.GetInventory().CountItems(item.m_shared.m_name) : 0;
            string name = Localization.instance != null
                ? Localization.instance.Localize(item.m_shared.m_name) : item.m_shared.m_name;
            _cost.text = Loc.T("buildpaint_cost", name, have);
        }

        // Paints every piece in the list. A piece that cannot be painted just
        // now is handed to BuildPaint to do again once it is.
        private static void Preview()
        {
            // Preview only tries each piece with the chosen colour and charges nothing; Apply is
            // what pays and writes.
            foreach (Piece piece in Targets) { BuildPaint.Try(piece, _colour); }
        }

        private static void Set(Color colour)
        {
            // Alpha forced to 1 so a preset or slider colour can never paint a piece see-through.
            colour.a = 1f;
            _colour = colour;
            if (_box != null) { _box.color = colour; }
            Shade();
            Preview();
        }

        // Draws the window for the colour it opened with: the block takes it,
        // and the sliders are set to what it is.
        private static void Sync()
        {
            if (_box != null) { _box.color = _colour; }
            Sliders();
            Preview();
        }

        private static void Sliders()
        {
            float h, s, v;
            Color.RGBToHSV(_colour, out h, out s, out v);
            // _quiet guards Slid for the length of the slider update so setting them from code
            // never re-enters Set and repaints.
            _quiet = true;
            if (_hue != null) { _hue.SetValueWithoutNotify(h); }
            if (_bright != null) { _bright.SetValueWithoutNotify(v); }
            _quiet = false;
            Shade();
        }

        private static void Shade()
        {
            if (_brightBar == null) { return; }
            float h, s, v;
            Color.RGBToHSV(_colour, out h, out s, out v);
            // Saturation floored at 0.05 so a grey still shows a tinted brightness bar rather than
            // a plain white one.
            _brightBar.color = Color.HSVToRGB(h, Mathf.Max(s, 0.05f), 1f);
        }

        // One slider was dragged: the piece takes the new colour, kept as
        // colourful as it was. Moving the hue of a grey goes further rather
        // than staying put, since grey has no hue of its own to keep.
        private static void Slid(bool hueMoved)
        {
            if (_quiet || _hue == null || _bright == null) { return; }
            float h, s, v;
            Color.RGBToHSV(_colour, out h, out s, out v);
            // Below 0.05 saturation the hue barely shows, so a hue drag on a grey lifts saturation
            // to 0.65 and the change is visible.
            if (hueMoved && s < 0.05f) { s = 0.65f; }
            // The hue and brightness come from the sliders, saturation from the current colour, so
            // a brightness drag keeps the colour just as saturated.
            Set(Color.HSVToRGB(_hue.value, s, _bright.value));
        }

        // The pieces in the list that can really be painted and may be painted
        // now. The others are left out.
        private static List<Piece> Reachable()
        {
            List<Piece> pieces = new List<Piece>();
            foreach (Piece piece in Targets)
            {
                if (BuildPaint.Paintable(piece) && BuildPaint.Allowed(piece)) { pieces.Add(piece); }
            }
            return pieces;
        }

        // Paints every reachable piece the new colour and charges for the
        // pieces that did not have it already. The payment is all or nothing:
        // a piece that already has the colour costs nothing, and a press when
        // every piece already has it is no press at all.
        private static void Apply()
        {
            Player player = Player.m_localPlayer;
            if (player == null || !BuildPaint.On) { Close(); return; }

            // Each piece's stored paint is compared against this text form, so two colours that
            // format the same count as already painted.
            string code = BuildPaint.Format(_colour);
            List<Piece> pieces = new List<Piece>();
            foreach (Piece piece in Reachable())
            {
                if (BuildPaint.Read(piece) != code) { pieces.Add(piece); }
            }

            if (pieces.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("buildpaint_same"));
                return;
            }
            // Pay is called once for the whole count, so either every changed piece is paid for or
            // none are written.
            if (!ArmourPaint.Pay(player, pieces.Count))
            {
                ItemDrop.ItemData item = ArmourPaint.CostItem();
                string name = item == null ? "" : (Localization.instance != null
                    ? Localization.instance.Localize(item.m_shared.m_name) : item.m_shared.m_name);
                player.Message(MessageHud.MessageType.Center, Loc.T("armpaint_cannot_pay_many", pieces.Count, name));
                return;
            }

            // The client writes straight away, then tells the others.
            foreach (Piece piece in pieces)
            {
                // The retry for a piece is stopped before the write so a pending preview cannot
                // overwrite the paid colour.
                BuildPaint.StopTrying(piece);
                BuildPaint.Write(piece, code);
            }
            BuildPaint.Tell(pieces);

            player.Message(MessageHud.MessageType.Center, Loc.Plural("buildpaint_done", pieces.Count));
            ShowCost();
        }

        // Takes the colour off every reachable piece that has one and charges
        // nothing for it.
        private static void Remove()
        {
            Player player = Player.m_localPlayer;
            if (player == null) { Close(); return; }

            List<Piece> pieces = new List<Piece>();
            foreach (Piece piece in Reachable())
            {
                // Read is treated as a string; an empty one means the piece has no paint and is
                // left out.
                if (BuildPaint.Read(piece).Length > 0) { pieces.Add(piece); }
            }
            // Retries are stopped before any write so a preview cannot repaint a piece just
            // cleared.
            BuildPaint.StopTrying();

            if (pieces.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("buildpaint_nothing"));
                // No piece had paint, so the preview is put back for the pieces the retries were
                // stopped on.
                Preview();
                return;
            }
            foreach (Piece piece in pieces) { BuildPaint.Write(piece, ""); }
            BuildPaint.Tell(pieces);

            player.Message(MessageHud.MessageType.Center, Loc.Plural("buildpaint_cleared", pieces.Count));
            // The window closes after a removal, unlike Apply, which stays open for more painting.
            Close();
        }
    }

    // Escape closes the window, and the game's own menu does not open behind
    // it while the window is up.
    [HarmonyPatch]
    internal static class BuildPaintPatches
    {
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Menu), "Update")]
        private static bool EscapeClosesBuildPaint()
        {
            // With the window shut the game's menu runs as normal; with it open the menu's Update
            // is skipped every frame, and Escape only closes this window.
            if (!BuildPaintPanel.IsOpen) { return true; }
            if (ArmourPaintPanel.CancelPressed()) { BuildPaintPanel.Close(); }
            return false;
        }

        /// <summary>
        /// Set after the first failure so the error is logged once per session, however often Tick
        /// throws again.
        /// </summary>
        private static bool _failed;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "Update")]
        private static void CloseWhenDone(Player __instance)
        {
            // Player.Update runs for every player in view; only the local one drives the window.
            if (!BuildPaintPanel.IsOpen || __instance != Player.m_localPlayer) { return; }
            try { BuildPaintPanel.Tick(); }
            catch (Exception failed)
            {
                // A window holding the mouse must never be left there. Shut it
                // and say why once, and let the player carry on.
                if (!_failed)
                {
                    _failed = true;
                    Plugin.Log.LogError("The building paint window tripped up and closed. The game carries on, "
                        + "and this is only logged once. " + failed);
                }
                BuildPaintPanel.Close();
            }
        }
    }
}
