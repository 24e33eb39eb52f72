using System;
using CysaRa.Content;
using UnityEngine;

namespace CysaRa.Api
{
    // One bar on the local player's status HUD.
    public sealed class BarSpec
    {
        // A stable id for the bar.
        public string Id = "";
        // The label's localization token.
        public string LabelToken = "";

        // The bar shows only while this is true.
        public Func<bool> Visible;
        // The measures the fill draws from.
        public Func<float> Value;
        /// <summary>
        /// The largest value the fill is measured against.
        /// </summary>
        public Func<float> Max;
        // Optional: the word shown with the bar.
        public Func<string> Word;
        // The fill's colour.
        public Color Fill = Color.white;
    }

    public static class BarApi
    {
        public static void Add(BarSpec spec)
        {
            if (!MidgardApi.Active)
            {
                return;
            }

            ApiBars.Add(spec);
        }

        public static void Remove(string id)
        {
            // Removal works even with the API off, so bars can always be cleaned up.
            ApiBars.Remove(id);
        }

        // The bar's own rect.
        public static RectTransform RectOf(string id)
        {
            return ApiBars.RectOf(id);
        }
    }
}
