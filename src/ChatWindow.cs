// The better chat window's place in the HUD layout: the chat window is the piece the layout editor moves and scales, measured by its visible backing.
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    internal static class ChatWindow
    {
        /// <summary>"1 - Quality of Life/Better chat window": player-local.</summary>
        internal static PlayerOption<bool> Enabled;

        internal static bool On => Enabled != null && Enabled.Value && !Enabled.Aside;

        /// <summary>The chat window, which the layout moves; null with the feature off or no chat.</summary>
        internal static RectTransform LayoutRect
        {
            get
            {
                if (!On || Chat.instance == null) return null;
                return Chat.instance.m_chatWindow;
            }
        }

        /// <summary>
        /// What the layout measures: the biggest visible image in the chat window (its backing), so the handle frames
        /// the panel the player sees rather than the window's whole rect; the window itself when it has none.
        /// </summary>
        internal static RectTransform LayoutShape
        {
            get
            {
                RectTransform window = LayoutRect;
                if (window == null) return null;
                RectTransform best = null;
                float bestArea = 0f;
                foreach (Image image in window.GetComponentsInChildren<Image>(false))
                {
                    if (image == null || !image.enabled || image.color.a <= 0.01f) continue;
                    RectTransform rect = image.rectTransform;
                    float area = Mathf.Abs(rect.rect.width * rect.rect.height);
                    if (area > bestArea)
                    {
                        bestArea = area;
                        best = rect;
                    }
                }
                return best != null ? best : window;
            }
        }
    }
}
