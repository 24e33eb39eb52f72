// The plug-in's own Supporters, its list half: the paying supporters named in the Hall of Mead and given their perks. The list is not in the repo, so nobody is a supporter.
using System;
using System.Collections.Generic;
using System.Linq;

namespace CysaRa.Content
{
    internal static partial class Supporters
    {
        /// <summary>One supporter: the name shown, the platform id (Steam_...) the perks match by digits, their own title
        /// after their name, and the body (model index) a companion named after them is given, -1 for none.</summary>
        internal sealed class Supporter
        {
            internal string Name = "";
            internal string Platform = "";
            internal string Title = "";
            internal int Body = -1;
        }

        /// <summary>Every supporter, in the order the list gives them.</summary>
        internal static readonly List<Supporter> All = new List<Supporter>();

        /// <summary>Their names, in the same order.</summary>
        internal static List<string> Names
        {
            get { return All.Select(s => s.Name).Where(n => n.Length > 0).ToList(); }
        }

        /// <summary>Whether the supporters' names and marks are shown (the server's supporter names setting).</summary>
        internal static bool On => Plugin.SupporterNames != null && Plugin.SupporterNames.Value;

        /// <summary>Reads the list again at game start; with no list shipped it stays empty.</summary>
        internal static void Refresh()
        {
            All.Clear();
        }

        internal static bool IsSupporter(Player player)
        {
            if (player == null || !On) return false;
            string name = player.GetPlayerName();
            return All.Any(s => string.Equals(s.Name, name, StringComparison.Ordinal));
        }

        /// <summary>A supporter's own title after their name; empty for anyone not on the list or without one.</summary>
        internal static string TitleOf(Player player)
        {
            if (player == null || !On) return "";
            string name = player.GetPlayerName();
            Supporter found = All.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.Ordinal));
            return found != null ? found.Title ?? "" : "";
        }

        /// <summary>The thanks line under a companion named after a supporter; empty when the name is nobody's.</summary>
        internal static string LineFor(string name)
        {
            if (!On || string.IsNullOrEmpty(name) || !All.Any(s => string.Equals(s.Name, name, StringComparison.Ordinal))) return "";
            return Loc.T("rest_mead_giver_tag");
        }

        /// <summary>The body (model index) a companion named after a supporter is given; -1 for any other name.</summary>
        internal static int BodyFor(string name)
        {
            if (string.IsNullOrEmpty(name)) return -1;
            Supporter found = All.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.Ordinal));
            return found != null ? found.Body : -1;
        }
    }
}
