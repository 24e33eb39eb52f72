using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The death count, fame, the clock, the season and the weather forecast
    /// piled down the top left, when more than one is shown. One list, so they
    /// do not end up on top of one another.
    /// </summary>
    internal static class TopLeftStack
    {
        // A row is one line, the same in all of them at this size.
        private const float Start = -13f;
        private const float Row = 26f;
        private const float Gap = 6f;

        /// <summary>
        /// Centres is rebuilt once a frame by Build and is keyed by display id.
        /// </summary>
        private static readonly Dictionary<string, float>
            Centres = new Dictionary<string, float>(StringComparer.Ordinal);
        private static readonly List<Vector2> Blocked = new List<Vector2>();
        private static readonly Vector3[] Corners = new Vector3[4];
        private static bool _beside;
        private static int _frame = -1;

        private const float Reach = 560f; // how far across the pile still counts as under it
        private const float Slack = 12f;  // and how close in height is to striking

        /// <summary>
        /// True while the death count and fame are both in it.
        /// </summary>
        internal static bool Beside
        {
            get
            {
                Build();
                return _beside;
            }
        }

        internal static float Centre(string id, float home)
        {
            if (HudLayout.Shifted(id))
            {
                return home;
            }
            Build();
            return Centres.TryGetValue(id, out float at) ? at : home;
        }

        /// <summary>Writes the position only when it or the screen size has
        /// changed.</summary>
        internal static void Place(RectTransform rect, Vector2 at,
            ref Vector2 wrote, ref int screenWas)
        {
            if (rect == null)
            {
                return;
            }
            // The width and height are folded into one number, so a change in either shows up as a
            // change in screen.
            int screen = Screen.width * 7919 + Screen.height;
            if (at == wrote && screen == screenWas)
            {
                return;
            }
            wrote = at;
            screenWas = screen;
            rect.anchoredPosition = at;
            PanelScale.KeepOnScreen(rect, null);
        }

        private static void Build()
        {
            // Build runs at most once a frame, however many displays ask.
            if (_frame == Time.frameCount)
            {
                return;
            }
            _frame = Time.frameCount;
            Centres.Clear();
            Blocked.Clear();
            _beside = false;

            Hud hud = Hud.instance;
            RectTransform canvas = hud != null && hud.m_rootObject != null
                ? hud.m_rootObject.transform as RectTransform : null;
            if (canvas == null)
            {
                return;
            }

            Block(canvas, HudLayout.HotbarRect());
            Block(canvas, QuickBar.LayoutRect);
            MessageHud msgs = MessageHud.instance;
            if (msgs != null)
            {
                Block(canvas, msgs.m_messageText != null
                    ? msgs.m_messageText.rectTransform : null);
                Block(canvas, msgs.m_messageIcon != null
                    ? msgs.m_messageIcon.rectTransform : null);
            }

            float top = Start;
            // A display the player has moved, or one that is hidden, stays out of the pile.
            bool fame = DeathCounter.Showing && !HudLayout.Shifted("deaths");
            bool seasons = FameHud.Showing && !HudLayout.Shifted("fame");
            _beside = fame && seasons;
            if (fame || seasons)
            {
                // The same scale in both, or a larger one walks over the
                // smaller.
                float scale = Mathf.Max(
                    fame ? HudLayout.ScaleOf("deaths") : 0f,
                    seasons ? HudLayout.ScaleOf("fame") : 0f);
                // Fame adds 16 units at its own scale below the shared row. At scale 1 with both
                // shown, the block is 26 + 16 = 42 tall, and both centres sit 13 below its top.
                float height = Row * scale + (seasons ? 16f * HudLayout.ScaleOf("fame") : 0f);
                top = Clear(top, height);
                if (fame)
                {
                    Centres["deaths"] = top - Row * scale * 0.5f;
                }
                if (seasons)
                {
                    Centres["fame"] = top - Row * scale * 0.5f;
                }
                top -= height;
            }
            if (ClockHud.Showing)
            {
                top = Line("clock", Row, 13f, top);
            }
            if (Seasons.TopLeftShowing)
            {
                top = Line("season", Row, 13f, top);
            }
            if (WeatherForecast.Showing)
            {
                top = Line("forecast", WeatherForecast.Tall, 24f, top);
            }
        }

        private static float Line(string id, float tall, float drop, float top)
        {
            // A moved one is off the list, so the pile closes up over the
            // space rather than leaving a blank line in it.
            if (HudLayout.Shifted(id))
            {
                return top;
            }
            float scale = HudLayout.ScaleOf(id);
            top = Clear(top, tall * scale);
            // drop is the distance from the top of the line down to its centre, at the display's
            // scale.
            Centres[id] = top - drop * scale;
            return top - tall * scale;
        }

        /// <summary>Steps down until the line is below everything met so far.
        /// Walks rather than taking where one blocker was, since the pile only
        /// gets lower, and a line met below one blocker can be above another it
        /// was not tested against. Eight passes at most.</summary>
        private static float Clear(float top, float tall)
        {
            for (int i = 0; i < 8; i++)
            {
                bool struck = false;
                foreach (Vector2 span in Blocked)
                {
                    // A blocker is struck only when the line overlaps it by more than Slack. The
                    // line then moves to 6 below that blocker's bottom.
                    if (top > span.y + Slack && top - tall < span.x - Slack)
                    {
                        top = span.y - 6f;
                        struck = true;
                    }
                }
                if (!struck)
                {
                    break;
                }
            }
            return top;
        }

        private static void Block(RectTransform parent, RectTransform rect)
        {
            if (rect == null || !rect.gameObject.activeInHierarchy)
            {
                return;
            }
            rect.GetWorldCorners(Corners);
            Rect pr = parent.rect;
            Vector2 low = parent.InverseTransformPoint(Corners[0]);
            Vector2 high = parent.InverseTransformPoint(Corners[2]);
            // Here right is the rect's left edge measured from the canvas's left, and top and
            // bottom are measured down from the canvas top, so both are negative. Rects starting
            // more than Reach across, thinner than one unit, or in the lower half are skipped.
            float right = Mathf.Min(low.x, high.x) - pr.xMin;
            float bottom = Mathf.Max(low.y, high.y) - pr.yMax;
            float top = Mathf.Min(low.y, high.y) - pr.yMax;
            if (right > Reach || bottom - top < 1f
                || bottom < -pr.height * 0.5f) // in the lower half of the screen
            {
                return;
            }
            Blocked.Add(new Vector2(bottom, top));
        }
    }
}
