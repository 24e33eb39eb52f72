// Stepping aside: the features CysaRa leaves to another mod that is loaded and does the same job.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using CysaRa.Content;

namespace CysaRa
{
    /// <summary>
    /// Each rule names a job, the settings that do it here, and the other mods that do it as well,
    /// by their package and by patterns on their squashed GUID or name; some also ask whether the
    /// other mod really has it switched on. While such a mod is loaded, its settings here read their
    /// defaults, unless the player keeps both: stepping aside is off, or the rule's id is listed
    /// under the ones never to step aside for. The rules are every Rule[] the plug-in declares.
    /// </summary>
    internal static class StepAside
    {
        /// <summary>One job another mod may do, and what stands aside for it.</summary>
        internal sealed class Rule
        {
            internal readonly string Id;
            internal readonly string Feature;
            internal readonly string[] Keys;
            internal readonly string[] Packages;
            internal readonly Regex[] Names;
            internal readonly Func<bool> When;

            /// <summary>Stepped aside on this machine alone: the other mod only draws for its own player.</summary>
            internal bool Local;

            internal Rule(string id, string feature, string[] keys, string[] packages, string[] names, Func<bool> when = null)
            {
                Id = id;
                Feature = feature;
                Keys = keys ?? new string[0];
                Packages = packages ?? new string[0];
                Names = (names ?? new string[0]).Select(name => new Regex(name, RegexOptions.CultureInvariant)).ToArray();
                When = when;
            }
        }

        /// <summary>A rule another mod takes up now.</summary>
        internal sealed class Hit
        {
            internal string Id;
            internal string Mod;
            internal string Feature;

            /// <summary>The player keeps CysaRa's side on as well.</summary>
            internal bool Kept;
        }

        private const string Pretend = "a stand-in mod";

        private static readonly List<Rule> Rules = new List<Rule>();
        private static readonly HashSet<string> Pretended = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> Aside = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> AsideHere = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> Applied = new HashSet<string>(StringComparer.Ordinal);
        private static List<Hit> _current = new List<Hit>();
        private static bool _prepared;
        private static int _pluginsSeen = -1;

        /// <summary>What other mods take up now, kept or not.</summary>
        internal static List<Hit> Current
        {
            get
            {
                Fresh();
                return _current;
            }
        }

        /// <summary>Gathers every rule the plug-in declares.</summary>
        internal static void Prepare()
        {
            if (_prepared)
            {
                return;
            }
            _prepared = true;
            Rules.Clear();
            HashSet<Rule> seen = new HashSet<Rule>();
            Type[] types;
            try
            {
                types = typeof(StepAside).Assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException partial)
            {
                types = partial.Types.Where(type => type != null).ToArray();
            }
            foreach (Type type in types)
            {
                if (type.ContainsGenericParameters)
                {
                    continue;
                }
                foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (field.FieldType != typeof(Rule[]))
                    {
                        continue;
                    }
                    try
                    {
                        foreach (Rule rule in (Rule[])field.GetValue(null) ?? new Rule[0])
                        {
                            if (rule != null && seen.Add(rule))
                            {
                                Rules.Add(rule);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Plugin.Log?.LogWarning("Step aside could not read the rules of " + type.Name + ": " + e.Message);
                    }
                }
            }
            Find();
        }

        /// <summary>Looks at the loaded mods again and lets the settings they take up read their defaults.</summary>
        internal static void Check()
        {
            Prepare();
            Find();
            foreach (Rule rule in Rules)
            {
                foreach (string key in rule.Keys)
                {
                    bool on = Aside.Contains(key);
                    if (on || Applied.Contains(key))
                    {
                        ConfigSync.SetStepAside(key, on, on && AsideHere.Contains(key));
                    }
                    if (on)
                    {
                        Applied.Add(key);
                    }
                    else
                    {
                        Applied.Remove(key);
                    }
                }
            }
        }

        /// <summary>Is a setting, by "section/key", stepped aside for another mod now.</summary>
        internal static bool IsAside(string key)
        {
            Fresh();
            return key != null && Aside.Contains(key);
        }

        /// <summary>The name of the mod a rule steps aside for, or null where it does not.</summary>
        internal static string AsideMod(string id)
        {
            foreach (Hit hit in Current)
            {
                if (hit.Id == id && !hit.Kept)
                {
                    return hit.Mod;
                }
            }
            return null;
        }

        /// <summary>Is a rule taken up by one other mod alone, and stepped aside for.</summary>
        internal static bool Alone(string id)
        {
            int mods = 0;
            bool aside = false;
            foreach (Hit hit in Current)
            {
                if (hit.Id == id)
                {
                    mods++;
                    aside |= !hit.Kept;
                }
            }
            return mods == 1 && aside;
        }

        /// <summary>Is one of CysaRa's own skills left to a loaded mod that adds a skill of its name.</summary>
        internal static bool SkillAside(Skills.SkillType skill)
        {
            string name = skill == Skills.SkillType.None ? null
                : skill == MidgardSkills.Mining ? "Mining"
                : skill == MidgardSkills.Foraging ? "Foraging"
                : skill == MidgardSkills.Sailing ? "Sailing"
                : skill == MidgardSkills.Packhorse ? "Packhorse"
                : skill == MidgardSkills.Breathing ? "Breathing" : null;
            if (name == null || Kept("skill_" + name.ToLowerInvariant()))
            {
                return false;
            }
            string wanted = Squash(name);
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
            {
                if (info?.Metadata != null && info.Metadata.GUID != "cysara" && Squash(info.Metadata.Name) == wanted)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Acts as though a mod that takes up a rule were loaded, or stops doing so; for the test pilots.</summary>
        internal static void PretendFor(string id, bool on)
        {
            if (on)
            {
                Pretended.Add(id);
            }
            else
            {
                Pretended.Remove(id);
            }
            Check();
        }

        internal static bool Pretending(string id) => Pretended.Contains(id);

        /// <summary>Marks rules as stepping aside on this machine alone.</summary>
        internal static Rule[] OnlyHere(Rule[] rules)
        {
            foreach (Rule rule in rules)
            {
                rule.Local = true;
            }
            return rules;
        }

        /// <summary>A GUID or name in lower case letters and digits only, the form the rules' patterns are written for.</summary>
        internal static string Squash(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }
            StringBuilder squashed = new StringBuilder(text.Length);
            foreach (char ch in text)
            {
                if (char.IsLetterOrDigit(ch))
                {
                    squashed.Append(char.ToLowerInvariant(ch));
                }
            }
            return squashed.ToString();
        }

        /// <summary>What a hit does, as a heading: its job with a capital.</summary>
        internal static string FeatureName(Hit hit)
        {
            string feature = hit?.Feature ?? "";
            return feature.Length == 0 ? feature : char.ToUpperInvariant(feature[0]) + feature.Substring(1);
        }

        /// <summary>Every job left to another mod now, "mod: job" apart by semicolons, or null where none is.</summary>
        internal static string Summary()
        {
            List<string> lines = Current.Where(hit => !hit.Kept).Select(hit => hit.Mod + ": " + hit.Feature).ToList();
            return lines.Count == 0 ? null : string.Join("; ", lines);
        }

        // ------------------------------------------------------------------ the looking

        /// <summary>Looks again when a mod has been loaded since the last look.</summary>
        private static void Fresh()
        {
            if (!_prepared)
            {
                Prepare();
            }
            else if (Chainloader.PluginInfos.Count != _pluginsSeen)
            {
                Find();
            }
        }

        private static void Find()
        {
            _pluginsSeen = Chainloader.PluginInfos.Count;
            List<Hit> hits = new List<Hit>();
            Aside.Clear();
            AsideHere.Clear();
            foreach (Rule rule in Rules)
            {
                bool pretended = Pretended.Contains(rule.Id);
                List<string> mods = pretended ? new List<string> { Pretend } : Loaded(rule);
                if (mods.Count == 0)
                {
                    continue;
                }
                if (!pretended && rule.When != null)
                {
                    bool doing;
                    try
                    {
                        doing = rule.When();
                    }
                    catch (Exception)
                    {
                        doing = false;
                    }
                    if (!doing)
                    {
                        continue;
                    }
                }
                bool kept = Kept(rule.Id);
                foreach (string mod in mods)
                {
                    hits.Add(new Hit { Id = rule.Id, Mod = mod, Feature = rule.Feature, Kept = kept });
                }
                if (kept)
                {
                    continue;
                }
                foreach (string key in rule.Keys)
                {
                    Aside.Add(key);
                    if (rule.Local)
                    {
                        AsideHere.Add(key);
                    }
                }
            }
            _current = hits;
        }

        /// <summary>The names of the loaded mods a rule names, by package or by pattern.</summary>
        private static List<string> Loaded(Rule rule)
        {
            List<string> mods = new List<string>();
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
            {
                if (info?.Metadata == null || info.Metadata.GUID == "cysara")
                {
                    continue;
                }
                string guid = Squash(info.Metadata.GUID);
                string name = Squash(info.Metadata.Name);
                bool named = rule.Names.Any(pattern => pattern.IsMatch(guid) || pattern.IsMatch(name))
                             || rule.Packages.Any(package => Squash(package.Substring(package.IndexOf('-') + 1)) == name);
                if (named && !mods.Contains(info.Metadata.Name))
                {
                    mods.Add(info.Metadata.Name);
                }
            }
            return mods;
        }

        /// <summary>Does the player keep CysaRa's side of a rule on: stepping aside off, or its id listed to keep.</summary>
        private static bool Kept(string id)
        {
            if (Plugin.StepAsideForOtherMods != null && !Plugin.StepAsideForOtherMods.Value)
            {
                return true;
            }
            string keep = Plugin.NeverStepAsideFor != null ? Plugin.NeverStepAsideFor.Value ?? "" : "";
            return keep.Split(',', ';').Any(entry => string.Equals(entry.Trim(), id, StringComparison.OrdinalIgnoreCase));
        }
    }
}
