/*
 * Plain data holders: a feature keyed by section and key, per-type facts holding a Type with name,
 * read, use and call sets, and a map that collects features, kinds, claims, counts and timing.
 * Every string set and dictionary here compares ordinally, so entries that differ only in case
 * stay separate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;

namespace CysaRa.Content
{
    internal sealed class PilotKeepFeature
    {
        internal bool Choice;
        /// <summary>
        /// Joins section and key with a slash, e.g. Section "A" and Key "B" give "A/B"; Toggled
        /// sorts on it.
        /// </summary>
        internal string Id { get { return Section + "/" + Key; } }
        internal string Section = "", Key = "";
        internal string[] Options = new string[0];
        internal string Before = "";
        internal string On = "";
        /// <summary>
        /// The off value depends on Choice: "Off" for a choice feature, "false" otherwise.
        /// </summary>
        internal string Off { get { return Choice ? "Off" : "false"; } }
        /// <summary>
        /// Sorted ordinally, so its items always come out in the same order.
        /// </summary>
        internal readonly SortedSet<string> Things = new SortedSet<string>(StringComparer.Ordinal);
    }

    internal sealed class PilotKeepFacts
    {
        internal Type Type;
        internal bool Registers, Hub;
        internal string How = "none";
        internal readonly HashSet<string> Names = new HashSet<string>(StringComparer.Ordinal);
        internal readonly HashSet<string> Reads = new HashSet<string>(StringComparer.Ordinal);
        internal readonly HashSet<Type> Uses = new HashSet<Type>();
        internal readonly List<System.Reflection.MethodBase> Calls = new List<System.Reflection.MethodBase>();
        internal readonly HashSet<string> Direct = new HashSet<string>(StringComparer.Ordinal);
        internal readonly HashSet<string> Claims = new HashSet<string>(StringComparer.Ordinal);
    }

    internal sealed class PilotKeepMap
    {
        internal readonly Dictionary<string, PilotKeepFeature> Features = new Dictionary<string, PilotKeepFeature>(StringComparer.Ordinal);
        internal readonly Dictionary<string, string> Kinds = new Dictionary<string, string>(StringComparer.Ordinal);          // "item", "piece", ...
        internal readonly Dictionary<string, List<string>> Claims = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        internal readonly Dictionary<string, string> Via = new Dictionary<string, string>(StringComparer.Ordinal);
        internal readonly List<string> Unclaimed = new List<string>();
        internal readonly HashSet<string> KeyNames = new HashSet<string>(StringComparer.Ordinal);

        internal string Hubs = "";
        internal int Types, Methods, Registering;
        internal string Megin = "";
        internal float Seconds;
        internal int MeginTypes;

        /// <summary>
        /// Only these four kinds count as savable; anything else, including null, gives false.
        /// </summary>
        internal static bool Savable(string kind)
        { return kind == "item" || kind == "piece" || kind == "creature" || kind == "object"; }

        /// <summary>Every feature with things of its own, minus the harness ones, ordered by id.</summary>
        internal List<PilotKeepFeature> Toggled()
        {
            // The harness test matches Key alone, so a harness key is dropped from every section;
            // ordinal ordering puts upper case before lower case.
            return Features.Values.Where(f => f.Things.Count > 0 && Array.IndexOf(PilotKeepAll1126.Harness, f.Key) < 0)
                .OrderBy(f => f.Id, StringComparer.Ordinal).ToList();
        }
    }
}
