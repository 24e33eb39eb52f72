// The Bug Smashers' list: players thanked on the stone beside the Hall of Mead for the bugs they reported. The list is not in the repo, so it holds nobody.
using System.Collections.Generic;

namespace CysaRa.Content
{
    internal static class Contributors
    {
        /// <summary>One name on the stone and what it is thanked for (empty when no reason was given).</summary>
        internal sealed class Contributor
        {
            internal string Name = "";
            internal string For = "";
        }

        /// <summary>Oldest first; the stone shows the newest thirty.</summary>
        internal static readonly List<Contributor> All = new List<Contributor>();

        /// <summary>Whether the Bug Smashers' stone is set up (the server's "Show bug smashers").</summary>
        internal static bool On => Plugin.ShowBugSmashers != null && Plugin.ShowBugSmashers.Value;

        /// <summary>Reads the list again at game start; with no list shipped it stays empty.</summary>
        internal static void Refresh()
        {
            All.Clear();
        }
    }
}
