using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The Hallow shrine's lore: its carved text shown through the game's own
    /// text window.
    /// </summary>
    internal static class HallowLore
    {
        /// <summary>
        /// Read shows only the first entry. Any line added here stays unshown.
        /// </summary>
        internal static readonly string[] Lines =
        {
            "hallow_lore_king"
        };

        internal static void Read()
        {
            // There is no text window outside a running game UI, and then nothing is shown.
            if (TextViewer.instance == null)
            {
                return;
            }
            TextViewer.instance.ShowText(TextViewer.Style.Rune, Loc.Token("hallow_shrine_name"),
                Loc.Token(Lines[0]), true);
        }
    }
}
