/*
 * Draws and animates a ring of rune glyphs in the HUD, sitting above the legend charge bar, with a
 * fixed pointer at the top and a status line underneath. The UI objects are built on first use by
 * Spin or Show and kept in static fields. Spin records a start and target angle, and each call to
 * Show eases the ring toward that target, keeps the glyphs upright, highlights the landed face and
 * rewrites the status text. Landed snaps the ring to a face and ends the animation. Stop clears
 * the spin, landed and text state, and Hide only deactivates the root.
 */
using System.Globalization;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using CysaRa.Content;
using static CysaRa.Content.Nornahjol;

namespace CysaRa.Content
{
    /// <summary>
    /// The wheel above this legend's weapon charge: the runes of the faces on
    /// a ring, the face that landed under the pointer, and a line saying what
    /// the wheel is doing.
    /// </summary>
    internal static class NornahjolHud
    {
        /// <summary>
        /// Pixel distance from the ring centre to each rune's centre. The disc, triangle, pointer
        /// and text offsets are all derived from it; for example, the pointer sits at 46 + 20.9 =
        /// 66.9.
        /// </summary>
        const float Radius = 46f;
        const float Glyph = 22f;
        const float Stroke = 2.6f;
        const float Lift = 214f;
        /// <summary>
        /// Whole extra turns added to every spin before it settles.
        /// </summary>
        const int Turns = 4;

        static GameObject _root;
        static RectTransform _ring;
        static RectTransform[] _glyphs;
        static Image[][] _strokes;
        static Text _word;
        /// <summary>
        /// Angles are the ring's z rotation in degrees; _start and _length are measured in
        /// Time.time seconds.
        /// </summary>
        static float _from, _to, _start, _length;
        static bool _spinning;
        /// <summary>
        /// -1 means no face has landed.
        /// </summary>
        static int _lit = -1;
        /// <summary>
        /// The time the landed glyph's pulse began, which sets the phase of its sine.
        /// </summary>
        static float _pulse;
        /// <summary>
        /// The last status text written, so the Text component is only touched when the text
        /// changes.
        /// </summary>
        static string _said;

        // The runes, drawn out as strokes on a unit square.
        static readonly Vector2[][][] Runes =
        {
            new[] {new[] {new Vector2(0.5f, 0f), new Vector2(0.5f, 1f)},
                new[] {new Vector2(0.5f, 1f), new Vector2(0.8f, 0.8f)},
                new[] {new Vector2(0.5f, 0f), new Vector2(0.2f, 0.2f)}},
            new[] {new[] {new Vector2(0.5f, 0f), new Vector2(0.5f, 1f)},
                new[] {new Vector2(0.5f, 1f), new Vector2(0.2f, 0.72f)},
                new[] {new Vector2(0.5f, 1f), new Vector2(0.8f, 0.72f)}},
            new[] {new[] {new Vector2(0.72f, 1f), new Vector2(0.3f, 0.62f)},
                new[] {new Vector2(0.3f, 0.62f), new Vector2(0.7f, 0.38f)},
                new[] {new Vector2(0.7f, 0.38f), new Vector2(0.28f, 0f)}},
            new[] {new[] {new Vector2(0.5f, 0f), new Vector2(0.5f, 1f)},
                new[] {new Vector2(0.5f, 0.36f), new Vector2(0.2f, 0f)},
                new[] {new Vector2(0.5f, 0.36f), new Vector2(0.8f, 0f)}},
            new[] {new[] {new Vector2(0.72f, 0.92f), new Vector2(0.3f, 0.5f)},
                new[] {new Vector2(0.3f, 0.5f), new Vector2(0.72f, 0.08f)}},
            new[] {new[] {new Vector2(0.35f, 0f), new Vector2(0.35f, 1f)},
                new[] {new Vector2(0.35f, 0.76f), new Vector2(0.72f, 0.5f)},
                new[] {new Vector2(0.72f, 0.5f), new Vector2(0.35f, 0.24f)}},
            new[] {new[] {new Vector2(0.35f, 0f), new Vector2(0.35f, 1f)},
                new[] {new Vector2(0.35f, 1f), new Vector2(0.72f, 0.8f)},
                new[] {new Vector2(0.72f, 0.8f), new Vector2(0.35f, 0.6f)}},
            new[] {new[] {new Vector2(0.5f, 0f), new Vector2(0.5f, 1f)},
                new[] {new Vector2(0.28f, 0.66f), new Vector2(0.72f, 0.4f)}},
            new[] {new[] {new Vector2(0.18f, 0f), new Vector2(0.18f, 1f)},
                new[] {new Vector2(0.82f, 0f), new Vector2(0.82f, 1f)},
                new[] {new Vector2(0.18f, 1f), new Vector2(0.82f, 0f)},
                new[] {new Vector2(0.18f, 0f), new Vector2(0.82f, 1f)}},
        };

        /// <summary>
        /// Dim colours idle glyphs and is every stroke's initial colour; Lit colours the landed
        /// glyph and the pointer; Bad replaces Lit when face 8 lands.
        /// </summary>
        static readonly Color Dim = new Color(0.62f, 0.5f, 0.3f, 0.85f);
        static readonly Color Lit = new Color(1f, 0.84f, 0.45f, 1f);
        static readonly Color Bad = new Color(0.55f, 0.52f, 0.5f, 1f);

        /// <summary>
        /// Deactivates without destroying anything, so a later Show can reactivate the same
        /// objects.
        /// </summary>
        internal static void Hide()
        {
            if (_root != null && _root.activeSelf) _root.SetActive(false);
        }

        /// <summary>Resets the wheel's state.</summary>
        internal static void Stop()
        {
            // Clearing _said forces the next Show to rewrite the text; the ring's angle is left
            // where it is.
            _spinning = false;
            _lit = -1;
            _said = null;
        }

        /// <summary>
        /// Spins the ring a few turns and settles it on the rune of `state`
        /// over `length` seconds.
        /// </summary>
        internal static void Spin(int state, float length)
        {
            if (_ring == null) Build();
            // States are 1-based, from 1 to the rune count (9); rune index i is state i + 1.
            if (_ring == null || state < 1 || state > Runes.Length) return;

            _from = _ring.localEulerAngles.z;
            // With 9 runes each face is 40°. Example: state 3 with _from 10 gives Repeat(-80 - 10,
            // 360) = 270, so _to = 10 + 270 + 1440 = 1720, which is -80 mod 360, putting rune 2 at
            // the top.
            float aligned = Mathf.Repeat(-(state - 1) * (360f / Runes.Length) - _from, 360f);
            _to = _from + aligned + 360f * Turns;
            _start = Time.time;
            // The minimum keeps the division in Show away from zero.
            _length = Mathf.Max(0.3f, length);
            _spinning = true;
            _lit = -1;
        }

        /// <summary>
        /// Ends any animation at once and sets the exact angle, even if the easing has not
        /// finished.
        /// </summary>
        internal static void Landed(int state)
        {
            _spinning = false;
            _lit = state;
            _pulse = Time.time;
            if (_ring != null && state >= 1 && state <= Runes.Length)
                _ring.localEulerAngles = new Vector3(0f, 0f, -(state - 1) * (360f / Runes.Length));
        }

        /// <summary>
        /// `spinning` is the caller's flag. The local _spinning clears only once the eased time is
        /// up and the caller has stopped spinning.
        /// </summary>
        internal static void Show(Legend legend, int state, bool spinning, int landing,
            int uses, float left, bool spent, bool verdict)
        {
            var hud = Hud.instance;
            if (hud == null || GUIManager.IsHeadless() || Hud.IsUserHidden())
            {
                Hide();
                return;
            }
            if (_root == null) Build();
            if (_root == null || _ring == null || _glyphs == null) return;

            if (!_root.activeSelf) _root.SetActive(true);
            // Follows the charge bar on every call, in case it moves.
            Place();

            if (_spinning)
            {
                float t = Mathf.Clamp01((Time.time - _start) / _length);
                // Cubic ease-out: t = 0.5 gives 0.875, so the ring slows as it nears the face.
                float eased = 1f - Mathf.Pow(1f - t, 3f);
                _ring.localEulerAngles = new Vector3(0f, 0f, Mathf.LerpUnclamped(_from, _to, eased));
                // If the caller is still spinning at t = 1, the ring holds at _to and the text
                // stays on spinning.
                if (t >= 1f && !spinning) _spinning = false;
            }

            // Each glyph is given the opposite rotation so the runes stay upright while the ring
            // turns.
            float counter = -_ring.localEulerAngles.z;
            for (int i = 0; i < _glyphs.Length; i++)
            {
                _glyphs[i].localRotation = Quaternion.Euler(0f, 0f, counter);
                // State 0 means no face, and no glyph is picked while the ring is still moving.
                bool pick = !_spinning && state != 0 && i == state - 1;
                // The picked glyph pulses between scales 1.13 and 1.37.
                _glyphs[i].localScale = pick ? Vector3.one * (1.25f + 0.12f *
                    Mathf.Sin((Time.time - _pulse) * 6f)) : Vector3.one;
                var tone = pick ? (state == 8 ? Bad : Lit) : Dim;
                foreach (var stroke in _strokes[i]) stroke.color = tone;
            }

            string said;
            // Priority: spinning, then the verdict, then ready (state 0), then the face with its
            // uses and seconds left. Seconds are rounded up, so 4.2 shows 5.
            if (spinning || _spinning) said = Loc.T("legend_nornahjol_hud_spinning");
            else if (verdict) said = Loc.T("legend_nornahjol_form_orlog");
            else if (state == 0) said = Loc.T("legend_nornahjol_hud_ready");
            else
            {
                var face = FaceOf(legend, state);
                // An unknown face leaves the word empty instead of failing.
                string word = face == null ? "" : Loc.T("legend_nornahjol_form_" + face.Word);
                said = spent
                    ? Loc.T("legend_nornahjol_hud_spent", word)
                    : Loc.T("legend_nornahjol_hud_left", word,
                        uses.ToString(CultureInfo.InvariantCulture),
                        Mathf.CeilToInt(left).ToString(CultureInfo.InvariantCulture));
            }
            if (said != _said && _word != null)
            {
                _said = said;
                _word.text = said;
            }
        }

        static void Place()
        {
            var bar = LegendCharge.LayoutRect;
            var own = _root.GetComponent<RectTransform>();
            // When the bar is missing or inactive the last position is kept, starting from Build's
            // (0, 260). Otherwise the wheel sits 214 - 176 + 46 = 84 px above the bar.
            if (bar != null && bar.gameObject.activeInHierarchy)
                own.anchoredPosition = new Vector2(bar.anchoredPosition.x,
                    bar.anchoredPosition.y + Lift - 176f + Radius);
        }

        static void Build()
        {
            var gui = GUIManager.Instance;
            // Returns without creating anything; callers check the fields for null and try again
            // on their next call.
            if (gui == null || Hud.instance == null || Hud.instance.m_rootObject == null) return;

            _root = new GameObject("MP_NornaWheel", typeof(RectTransform));
            // Parented to the HUD root without keeping its world position, and anchored
            // bottom-centre.
            _root.transform.SetParent(Hud.instance.m_rootObject.transform, false);
            var frame = _root.GetComponent<RectTransform>();
            frame.anchorMin = new Vector2(0.5f, 0f);
            frame.anchorMax = new Vector2(0.5f, 0f);
            frame.pivot = new Vector2(0.5f, 0.5f);
            frame.anchoredPosition = new Vector2(0f, 260f);
            frame.sizeDelta = new Vector2(136f, 136f);

            // The disc the norns turn in, behind everything.
            Disc(_root.transform, Radius + 19.8f, new Color(0f, 0f, 0f, 0.45f));

            // A zero-size pivot. The runes and the triangle are its children, so rotating it turns
            // them together.
            var ringObj = new GameObject("ring", typeof(RectTransform));
            ringObj.transform.SetParent(_root.transform, false);
            _ring = ringObj.GetComponent<RectTransform>();
            _ring.sizeDelta = Vector2.zero;

            _glyphs = new RectTransform[Runes.Length];
            _strokes = new Image[Runes.Length][];
            for (int i = 0; i < Runes.Length; i++)
            {
                // Rune i sits at 90 + 40i degrees, so at zero rotation rune 0 is at the top, under
                // the pointer.
                float a = (90f + i * (360f / Runes.Length)) * Mathf.Deg2Rad;
                var holder = new GameObject("rune" + i, typeof(RectTransform));
                holder.transform.SetParent(_ring, false);
                var box = holder.GetComponent<RectTransform>();
                box.sizeDelta = new Vector2(Glyph, Glyph);
                box.anchoredPosition = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * Radius;
                _glyphs[i] = box;

                var strokes = Runes[i];
                _strokes[i] = new Image[strokes.Length];
                for (int k = 0; k < strokes.Length; k++)
                    _strokes[i][k] = Line(box, strokes[k][0], strokes[k][1]);
            }

            // The triangle of the norns, turning under them.
            for (int i = 0; i < 3; i++)
            {
                float a = (90f + i * 120f) * Mathf.Deg2Rad;
                // Spokes in plain pixels (unit false), running from the centre to 30.6 px.
                var stroke = Line(_ring, Vector2.zero,
                    new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * (Radius - 15.4f), false);
                stroke.color = new Color(0.62f, 0.5f, 0.3f, 0.6f);
            }

            // And the pointer, still: what is rolling is the wheel, not the next face.
            var arrow = new GameObject("pointer", typeof(RectTransform), typeof(Image));
            arrow.transform.SetParent(_root.transform, false);
            var mark = arrow.GetComponent<RectTransform>();
            mark.sizeDelta = new Vector2(9f, 9f);
            // A small square just outside the ring, turned 45° into a diamond; it stays on the
            // root and never turns.
            mark.anchoredPosition = new Vector2(0f, Radius + 20.9f);
            mark.localRotation = Quaternion.Euler(0f, 0f, 45f);
            arrow.GetComponent<Image>().color = Lit;

            // Centred 75.7 px below the wheel's centre.
            _word = gui.CreateText("", _root.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(0f, -(Radius + 29.7f)), gui.AveriaSerifBold, 14, gui.ValheimBeige, true,
                Color.black, 320f, 20f, false).GetComponent<Text>();
            _word.alignment = TextAnchor.MiddleCenter;
            // Clearing it makes the first Show write its text into the new label.
            _said = null;
        }

        /// <summary>
        /// Fakes a filled circle with 12 full-diameter bars turned 15° apart, covering the whole
        /// turn. Each bar is as wide as a 30° chord, padded 5% so they overlap. Each bar gets a
        /// quarter of the alpha, so the stacked overlaps darken toward the centre.
        /// </summary>
        static void Disc(Transform under, float radius, Color tone)
        {
            for (int i = 0; i < 12; i++)
            {
                var holder = new GameObject("disc" + i, typeof(RectTransform), typeof(Image));
                holder.transform.SetParent(under, false);
                var box = holder.GetComponent<RectTransform>();
                box.sizeDelta = new Vector2(radius * 2f * Mathf.Sin(Mathf.PI / 12f) * 1.05f, radius * 2f);
                box.localRotation = Quaternion.Euler(0f, 0f, i * 15f);
                holder.GetComponent<Image>().color = new Color(tone.r, tone.g, tone.b, tone.a / 4f);
            }
        }

        /// <summary>
        /// Unit points are mapped to pixels centred on the box: with Glyph 22, (0.5, 0) to (0.5, 1)
        /// becomes (0, -11) to (0, 11), a bar 22 + 1.3 long at 90°. The extra half stroke makes the
        /// joints overlap.
        /// </summary>
        static Image Line(RectTransform box, Vector2 a, Vector2 b, bool unit = true)
        {
            Vector2 from = unit ? new Vector2((a.x - 0.5f) * box.sizeDelta.x, (a.y - 0.5f) * box.sizeDelta.y) : a;
            Vector2 to = unit ? new Vector2((b.x - 0.5f) * box.sizeDelta.x, (b.y - 0.5f) * box.sizeDelta.y) : b;
            var holder = new GameObject("stroke", typeof(RectTransform), typeof(Image));
            holder.transform.SetParent(box, false);
            var line = holder.GetComponent<RectTransform>();
            Vector2 d = to - from;
            line.sizeDelta = new Vector2(d.magnitude + Stroke * 0.5f, Stroke);
            line.anchoredPosition = (from + to) * 0.5f;
            line.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);
            var image = holder.GetComponent<Image>();
            image.color = Dim;
            // Strokes are made non-raycast targets so they do not catch pointer events meant for
            // the HUD.
            image.raycastTarget = false;
            return image;
        }
    }
}
