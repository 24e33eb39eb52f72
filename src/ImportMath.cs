/*
 * Turns progression read from other mods' saves into a bounded import plan for a character. Three
 * pure readers each turn one source's raw key/value data into a Summary of level, spend, bosses,
 * path and skills. Combine merges those summaries into a Plan whose tree level is a share of a
 * full level, and TreeBonus and UndoLevel size the grant and its rollback. Summaries and Records
 * travel as key=value;... text: Encode and EncodeRecord write it, and Decode and DecodeRecord
 * check it field by field, clamping every number and dropping names outside fixed lists. Nothing
 * holds state; the shared data is constant tables, several of them parallel arrays matched by
 * index.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace CysaRa.Content
{
    // ---------------------------------------------------------------
    // Seeding an existing character from the saves of other progression
    // mods. The result is a BALANCED target, not an exact copy: the boss
    // unlocks found, plus a share of the progression each source reports,
    // weighed at that source's own ceiling.
    // ---------------------------------------------------------------
    internal static class ImportMath
    {
        /// <summary>
        /// One source's findings, built by a reader or by Decode and consumed by Combine. Whichever
        /// builds it clamps its numbers.
        /// </summary>
        internal sealed class Summary
        {
            /// <summary>
            /// One of the Sources ids; Decode returns null for any other.
            /// </summary>
            public string Source = "";
            /// <summary>
            /// Set by the readers to "v52", "r", "plain", "levelsystem" or "skills"; it never
            /// affects Found.
            /// </summary>
            public string Format = "";
            public int Level;
            /// <summary>
            /// Denominator for the level side of Share; zero makes that side 0.
            /// </summary>
            public int MaxLevel;
            /// <summary>
            /// Count of distinct allocations found, capped at 5000 by both the readers and Decode.
            /// </summary>
            public int Spent;
            public int Full;          // the full-build spend, for sources that report it
            public readonly List<string> Bosses = new List<string>(); // vanilla boss unlocks
            public string Path = "";      // axis id the source leans towards
            public bool Specialised;
            public int Other;          // boss unlocks that are NOT vanilla Valheim bosses
            public int Extra;          // deeper content banked beyond the normal track
            /// <summary>
            /// None of the readers here set Items; Encode and Decode carry it, capped at 100000 on
            /// decode.
            /// </summary>
            public int Items;
            /// <summary>
            /// Keyed by source skill keys (BrainKeys/SkillKeys), not target names, and may hold
            /// fractional levels. Ordinal sorting fixes the order Encode writes them in.
            /// </summary>
            public readonly SortedDictionary<string, float> Skills =
                new SortedDictionary<string, float>(StringComparer.Ordinal);

            // The evidence behind each number, so the preview can show it.
            public readonly List<string> Keys = new List<string>();

            /// <summary>
            /// Only progress fields count. A Summary with just MaxLevel, Full, Format or Items set
            /// is not found, so a reader that matched no keys returns one that Combine skips.
            /// </summary>
            public bool Found
            {
                get
                {
                    return Level > 0 || Spent > 0 || Bosses.Count > 0 || Other > 0 ||
                        Extra > 0 || Skills.Count > 0 || Path.Length > 0 ||
                        Specialised;
                }
            }

            /// <summary>How far through that mod this character is.</summary>
            public float Share
            {
                // Level 50 of 200 gives 0.25, and Spent 126 of 315 gives 0.4. The larger value,
                // 0.4, is returned. Clamping keeps a level above MaxLevel at 1.
                get
                {
                    float byLevel = MaxLevel > 0 ? Level / (float)MaxLevel : 0f;
                    float bySpend = Full > 0 ? Spent / (float)Full : 0f;
                    return Clamp01((float)Math.Max(byLevel, bySpend));
                }
            }
        }

        /// <summary>
        /// The merged target built by Combine, kept inside a Record and duplicated by Copy. Its
        /// Skills are keyed by SkillTargets names and hold whole levels.
        /// </summary>
        internal sealed class Plan
        {
            public string Sources = "";        // contributing mods, comma separated
            public float Share;                // proportional progression share
            public int TreeLevel;              // tree level it maps to
            public int Other;
            /// <summary>
            /// Points from banked extra content: one per ExtraPerPoint units, at most RefundCap.
            /// </summary>
            public int Refund;
            public readonly List<string> Bosses = new List<string>();
            public readonly SortedDictionary<string, int> Skills =
                new SortedDictionary<string, int>(StringComparer.Ordinal);
            public string Path = "";           // axis id (strength / dexterity / intellect)
            /// <summary>
            /// Paired with Path through MeginFor in Combine.
            /// </summary>
            public string Megin = "";
            public bool Specialised;

            /// <summary>
            /// Sources, Share and Path do not count. A plan whose share is too small to round to
            /// one tree level, with nothing else, is empty.
            /// </summary>
            public bool Empty
            {
                get
                {
                    return TreeLevel <= 0 && Bosses.Count == 0 && Other <= 0 &&
                        Refund <= 0 && Skills.Count == 0 &&
                        Megin.Length == 0 && !Specialised;
                }
            }
        }

        /// <summary>
        /// One skill-level edit. Target is a SkillTargets name, and DecodeRecord clamps Before and
        /// After to 0..MmoMaxLevel.
        /// </summary>
        internal sealed class Change
        {
            public string Target = "";
            public int Before;
            public int After;
        }

        /// <summary>
        /// At and ResetAt round-trip as whole numbers. A zero is never written, so a missing field
        /// reads back as 0. Cleared is stored as 1 or 0.
        /// </summary>
        internal sealed class Record
        {
            public long At;
            public long ResetAt;
            public bool Cleared;
            public string State = "";          // done | undone | reset | preview
            public Plan Plan = new Plan();
            public readonly List<Change> Changes = new List<Change>();
        }

        /// <summary>
        /// Source ids, written as "src" on the wire and checked against Sources on decode.
        /// </summary>
        internal const string Pov = "pov";
        internal const string Mmo = "epicmmo";
        internal const string Brain = "smoothbrain";

        /// <summary>
        /// Order matters: Combine walks sources in this order, so on equal shares the earlier
        /// source supplies the path.
        /// </summary>
        internal static readonly string[] Sources = { Pov, Mmo, Brain };

        /// <summary>
        /// Record state words; DecodeRecord accepts only these four, and the State aliases name the
        /// same strings.
        /// </summary>
        internal const string Done = "done";
        internal const string Undone = "undone";
        internal const string Reset = "reset";
        internal const string StateDone = Done, StateUndone = Undone, StateReset = Reset;
        internal const string Preview = "preview";

        /// <summary>
        /// The three single axes come first, then the pairs. Lean and PathOfPov index into this
        /// order: 3 is strength with dexterity, 4 is dexterity with intellect, and 5 is strength
        /// with intellect.
        /// </summary>
        internal static readonly string[] Paths =
        {
            "strength", "dexterity", "intellect",
            "strength_dexterity", "dexterity_intellect", "strength_intellect"
        };
        /// <summary>
        /// Parallel to Paths by index; MeginFor returns the entry at the same position.
        /// </summary>
        internal static readonly string[] MeginPaths =
        {
            "berserkr", "bogsveigir", "valdr", "berserkr", "ulfhedinn", "hagsmidr"
        };
        // The eight vanilla bosses an imported character may legitimately have
        // beaten. Every other boss key is counted, not granted.
        internal static readonly string[] VanillaBosses =
        {
            "defeated_eikthyr", "defeated_gdking", "defeated_bonemass",
            "defeated_dragon", "defeated_goblinking", "defeated_queen",
            "defeated_fader", "defeated_frozenking"
        };
        /// <summary>
        /// Denominators of Share for this source. Decode reimposes them whatever the wire says.
        /// </summary>
        internal const int PovMaxLevel = 200;
        internal const int PovFullBuild = 315;
        /// <summary>
        /// First and FirstInt read these key lists in order, so an earlier key wins when several
        /// are present.
        /// </summary>
        private static readonly string[] PovLevelKeys =
        {
            "pt.level", "pt.level.r", "pt.lvl", "pt.level.v2"
        };
        /// <summary>
        /// Only the first non-blank list among these keys is counted; lists under different keys
        /// are never added together.
        /// </summary>
        private static readonly string[] PovNodeKeys =
        {
            "pt.nodes.r", "pt.nodes.v2", "pt.nodes", "pt.pool.live.nodes.r",
            "pt.pool.live.nodes", "pt.allocated"
        };
        private static readonly string[] PovOptionKeys =
        {
            "pt.opts.r", "pt.opts.v2", "pt.opts"
        };
        /// <summary>
        /// Only the first non-blank value is matched against the aliases in PovPaths.
        /// </summary>
        private static readonly string[] PovPathKeys =
        {
            "pt.path", "pt.path.r", "pt.path.adopted", "pt.start"
        };
        private static readonly string[] PovBossKeys =
        {
            "pt.bosses", "pt.bosses.r", "pt.bosses.v2", "pt.bosses.keybase"
        };
        /// <summary>
        /// Any non-blank value under one of these keys marks the character specialised.
        /// </summary>
        private static readonly string[] PovClassKeys =
        {
            "pt.sub.active", "pt.sub", "pt.class"
        };

        // Aliases of each path, in the order of Paths.
        private static readonly string[][] PovPaths =
        {
            new[] { "dreng", "drengr", "warrior" },
            new[] { "skitalets", "wanderer", "ranger" },
            new[] { "koldun", "seidman", "seidmadr", "mage" },
            new[] { "ratnik", "armsman" },
            new[] { "trickster", "shadow" },
            new[] { "warden", "guardian" }
        };

        /// <summary>
        /// Also the level cap for the SmoothBrain source, for skill levels, for a record's tree
        /// level and for UndoLevel.
        /// </summary>
        internal const int MmoMaxLevel = 100;
        /// <summary>
        /// Caps skill entries in Combine, Decode and DecodeRecord, and record changes. It also caps
        /// the length of the path and megin words on decode.
        /// </summary>
        internal const int MaxSkills = 32;

        // ----- SmoothBrain skill names -------------------------------
        internal static readonly string[] BrainNames =
        {
            "Blacksmithing", "Building", "Cooking", "Evasion", "Exploration",
            "Farming", "Foraging", "Lumberjacking", "Mining", "PackHorse",
            "Pack Horse", "Ranching", "Sailing", "Tenacity", "Vitality"
        };
        /// <summary>
        /// Parallel to BrainNames. Both spellings of the pack-horse name map to one key, so either
        /// save form lands on the same skill.
        /// </summary>
        internal static readonly string[] BrainKeys =
        {
            "blacksmithing", "building", "cooking", "evasion", "exploration",
            "farming", "foraging", "lumberjacking", "mining", "packhorse",
            "packhorse", "ranching", "sailing", "tenacity", "vitality"
        };

        // ----- Target skill keys -------------------------------------
        internal static readonly string[] SkillKeys =
        {
            "blacksmithing", "building", "cooking", "evasion", "exploration",
            "farming", "foraging", "lumberjacking", "mining", "packhorse",
            "ranching", "sailing", "tenacity", "vitality"
        };

        /// <summary>
        /// Parallel to SkillKeys by index; TargetFor maps a source key to the name at the same
        /// position.
        /// </summary>
        internal static readonly string[] SkillTargets =
        {
            "cysara.blacksmithing", "cysara.building", "Cooking",
            "Dodge", "cysara.exploration", "Farming", "cysara.foraging",
            "WoodCutting", "cysara.mining", "cysara.packhorse",
            "cysara.ranching", "cysara.sailing", "cysara.tenacity",
            "cysara.vitality"
        };

        /// <summary>
        /// Upper bound for raw levels and parsed field values, applied before any source ceiling.
        /// </summary>
        private const int MaxLevelSeen = 10000;

        /// <summary>
        /// Extra units per refund point. ReadPov also uses it to cap the stale count.
        /// </summary>
        internal const int ExtraPerPoint = 12;
        internal const int RefundCap = 3;
        /// <summary>
        /// Longest text Parse accepts for a Summary.
        /// </summary>
        internal const int MaxWire = 2048;
        /// <summary>
        /// Longest text Parse accepts for a Record; Entries also stops after this many items.
        /// </summary>
        internal const int MaxRecord = 4096;
        /// <summary>
        /// Longest "src" list DecodeRecord reads from a record.
        /// </summary>
        internal const int MaxListed = 64;

        /// <summary>
        /// On writing, Clean drops any character not listed here. On reading, Parse rejects the
        /// whole text if a value holds one. Neither '=' nor ';' is listed, so a value can never
        /// break the framing.
        /// </summary>
        private const string Allowed =
            "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789_.,:>-";

        /// <summary>
        /// NaN needs its own test because every comparison with NaN is false, so it would otherwise
        /// pass through unchanged.
        /// </summary>
        internal static float Clamp01(float value)
        {
            if (float.IsNaN(value) || value < 0f) return 0f;
            return value > 1f ? 1f : value;
        }

        /// <summary>
        /// Both bounds are inclusive.
        /// </summary>
        internal static int Clamp(int value, int min, int max)
        {
            if (value < min) return min;
            return value > max ? max : value;
        }

        // ---------------------------------------------------------------
        // Hashing (stable across machines, unlike string.GetHashCode)
        // ---------------------------------------------------------------
        internal static int StableHash(string text)
        {
            // Both accumulators start at the same seed. h1 takes the even-index characters and h2
            // the odd ones, two characters per step.
            int h1 = 5381;
            int h2 = h1;
            if (text != null)
            {
                // The loop stops at a NUL character as well as at the end of the text.
                for (int i = 0; i < text.Length && text[i] != 0; i += 2)
                {
                    h1 = ((h1 << 5) + h1) ^ text[i];
                    if (i == text.Length - 1 || text[i + 1] == 0) break; // odd tail guard
                    h2 = ((h2 << 5) + h2) ^ text[i + 1];
                }
            }
            // The product and sum wrap on overflow in the default unchecked context, so any int
            // can come out, int.MinValue included.
            return h1 + (h2 * 1566083941);
        }

        // The type id SmoothBrain keys its skills by. int.MinValue must
        // not reach Math.Abs.
        internal static int BrainType(string englishName)
        {
            // The same name always gives the same id, which lets ReadBrain rebuild its id table
            // from BrainNames alone.
            int h = StableHash(englishName);
            return h == int.MinValue ? int.MinValue : Math.Abs(h);
        }

        /// <summary>
        /// Null and unknown paths give "". For example, "dexterity" sits at index 1 and gives
        /// MeginPaths[1].
        /// </summary>
        internal static string MeginFor(string path)
        {
            int i = Array.IndexOf(Paths, path ?? "");
            return i < 0 ? "" : MeginPaths[i];
        }
        /// <summary>
        /// "lumberjacking" at index 7 maps to SkillTargets[7]. Unknown keys give "", and Combine
        /// skips those.
        /// </summary>
        internal static string TargetFor(string skillKey)
        {
            int i = Array.IndexOf(SkillKeys, skillKey ?? "");
            return i < 0 ? "" : SkillTargets[i];
        }

        // ---------------------------------------------------------------
        // Readers - PURE, so they are testable without a running game.
        // ---------------------------------------------------------------

        internal static Summary ReadPov(IDictionary<string, string> custom)
        {
            // The ceilings are preset, so even an empty result carries them. Null input, or input
            // with no "pt." keys, returns a Summary that is not found.
            Summary s = new Summary { Source = Pov, MaxLevel = PovMaxLevel, Full = PovFullBuild };
            if (custom == null) return s;
            bool readRevision = false;
            List<string> node = new List<string>();
            foreach (KeyValuePair<string, string> kv in custom)
            {
                // Only "pt."-prefixed keys are considered, and any such key ending in ".r" marks
                // the revision format.
                if (kv.Key == null || !kv.Key.StartsWith("pt.", StringComparison.Ordinal)) continue;
                node.Add(kv.Key);
                if (kv.Key.EndsWith(".r", StringComparison.Ordinal)) readRevision = true;
            }
            if (node.Count == 0) return s;
            // Ordinal sorting makes the evidence list and the later scans independent of
            // dictionary enumeration order.
            node.Sort(StringComparer.Ordinal);
            foreach (string k in node) s.Keys.Add("c:" + k);
            // Only a save with the v52 marker key is reported as v52.
            s.Format = custom.ContainsKey("pt.store.v52") ? "v52" : (readRevision ? "r" : "plain");
            // Level comes from the first parseable level key. It is capped at MaxLevelSeen, not at
            // PovMaxLevel; Share does the final clamp.
            s.Level = Clamp(FirstInt(custom, PovLevelKeys), 0, MaxLevelSeen);
            // Distinct keys per blob, so a key repeated within a list is
            // counted once.
            int spent = Count(First(custom, PovNodeKeys), true);
            // Every "pt.class.<x>.nodes" key is counted separately by its own distinct roots, and
            // the counts are summed.
            int specSpent = 0;
            foreach (string key in node)
                if (key.StartsWith("pt.class.", StringComparison.Ordinal) &&
                    key.EndsWith(".nodes", StringComparison.Ordinal))
                    specSpent += Count(Get(custom, key), false);
            int opts = Count(First(custom, PovOptionKeys), false);
            // Total spend, e.g. 40 nodes plus 6 class nodes plus 3 options gives 49, capped at
            // 5000.
            s.Spent = Clamp(spent + specSpent + opts, 0, 5000);
            // An unknown or missing path gives "", which keeps this source out of path selection
            // in Combine.
            s.Path = PathOfPov(First(custom, PovPathKeys));
            s.Specialised = specSpent > 0 ||
                First(custom, PovClassKeys).Trim().Length > 0;
            // Non-vanilla bosses go into a set, so a boss named both in a list and by a flag key
            // counts once.
            HashSet<string> other = new HashSet<string>(StringComparer.Ordinal);
            // List entries are read first, then each "pt.boss.<name>" key whose value is truthy.
            // Both pass through AddBoss normalisation.
            foreach (string b in Entries(First(custom, PovBossKeys))) AddBoss(s, other, b);
            foreach (string k in node)
                if (k.StartsWith("pt.boss.", StringComparison.Ordinal) &&
                    Truthy(Get(custom, k)))
                    AddBoss(s, other, k.Substring("pt.boss.".Length));
            // Only the count of non-vanilla bosses survives, capped at 10.
            s.Other = Clamp(other.Count, 0, 10);
            int stale = 0;
            int dungeons = 0;
            foreach (string k in node)
            {
                // Each "pt.mono.stale.*" key except the aggregate counts one, and each
                // dungeon-prefixed key counts one.
                if (k.StartsWith("pt.mono.stale.", StringComparison.Ordinal) &&
                    k != "pt.mono.stale.all") stale++;
                else if (k.StartsWith("pt.dng.", StringComparison.Ordinal) ||
                         k.StartsWith("pt.dungeon.", StringComparison.Ordinal)) dungeons++;
            }
            // The aggregate lists can raise these counts but are never added to them.
            stale = Math.Max(stale, Count(Get(custom, "pt.mono.stale.all"), false));
            dungeons = Math.Max(dungeons, Count(First(custom, new[] { "pt.dungeons", "pt.dungeons.r" }), false));
            // Legacy points and legacy extra are each clamped to 0..1000 before they are summed.
            int inherited = Clamp(FirstInt(custom, new[] { "pt.legacy.points" }), 0, 1000) +
                Clamp(FirstInt(custom, new[] { "pt.legacy.extra" }), 0, 1000);
            // 5 dungeons, 4 stale and no legacy give 5 + 4*3 + 0 = 17. Stale is capped at 12, so
            // it adds at most 36; dungeons add at most 36.
            s.Extra = Clamp(Clamp(dungeons, 0, 36) + Clamp(stale, 0, ExtraPerPoint) * 3 + inherited, 0, 1000);
            return s;
        }

        /// <summary>
        /// Both dictionaries feed one field table, with evidence tagged "t:" or "c:". The highest
        /// value per field wins across the two.
        /// </summary>
        internal static Summary ReadMmo(IDictionary<string, string> texts, IDictionary<string, string> custom)
        {
            Summary s = new Summary { Source = Mmo, MaxLevel = MmoMaxLevel };
            Dictionary<string, int> fields = new Dictionary<string, int>(StringComparer.Ordinal);
            Collect(texts, "t:", s, fields);
            Collect(custom, "c:", s, fields);
            // With no matching key the result has an empty Format and is not found.
            if (s.Keys.Count == 0) return s;
            s.Keys.Sort(StringComparer.Ordinal);
            s.Format = "levelsystem";
            s.Level = Clamp(Field(fields, "level"), 0, MaxLevelSeen);
            // Field names are grouped into three axes; a missing field reads as 0.
            int strength = Field(fields, "strength") + Field(fields, "vigour") +
                Field(fields, "vigor") + Field(fields, "body") + Field(fields, "endurance");
            int dexterity = Field(fields, "agility") + Field(fields, "dexterity") +
                Field(fields, "special") + Field(fields, "specializing");
            int intellect = Field(fields, "intellect") + Field(fields, "intelligence");
            // Spent sums all attribute points, capped at 5000. Full stays 0, so Share comes from
            // Level/100 alone.
            s.Spent = Clamp(strength + dexterity + intellect, 0, 5000);
            s.Path = Lean(strength, dexterity, intellect);
            return s;
        }

        // entry.Key is the brain type id (BrainType), entry.Value the level.
        internal static Summary ReadBrain(IList<KeyValuePair<int, float>> entries)
        {
            // Level, Spent and Path are never set here, so only skills can make this source found.
            Summary s = new Summary { Source = Brain, MaxLevel = MmoMaxLevel,
                Format = "skills" };
            if (entries == null) return s;
            // Ids missing from this table are skipped, so unknown skills never reach the summary.
            Dictionary<int, string> known = new Dictionary<int, string>();
            for (int i = 0; i < BrainNames.Length; i++)
                known[BrainType(BrainNames[i])] = BrainKeys[i];
            foreach (KeyValuePair<int, float> entry in entries)
            {
                string key;
                if (!known.TryGetValue(entry.Key, out key)) continue;
                // NaN, zero and negative levels are skipped; the rest are capped at 100.
                if (float.IsNaN(entry.Value) || entry.Value <= 0f) continue;
                float capped = Math.Min(100f, entry.Value);
                float existing;
                // When two entries map to one key, such as the two pack-horse spellings, the
                // higher level is kept.
                if (!s.Skills.TryGetValue(key, out existing) || existing < capped) s.Skills[key] = capped;
                // Evidence tag "s:<id>", added once per id.
                string tag = "s:" + entry.Key.ToString(System.Globalization.CultureInfo.InvariantCulture);
                if (!s.Keys.Contains(tag)) s.Keys.Add(tag);
            }
            s.Keys.Sort(StringComparer.Ordinal);
            return s;
        }

        // ---------------------------------------------------------------
        // Balanced API
        // ---------------------------------------------------------------

        /// <summary>Combine every source that was read into one build.</summary>
        internal static Plan Combine(IList<Summary> found, int fullLevel)
        {
            // fullLevel is the tree level that a share of 1 maps to.
            Plan plan = new Plan();
            if (found == null) return plan;
            List<string> used = new List<string>();
            Summary best = null;
            int extra = 0;
            // Sources is the outer loop, so a summary whose Source is not listed is never used.
            // Several summaries for the same source all merge.
            foreach (string source in Sources)
            {
                foreach (Summary s in found)
                {
                    if (s == null || s.Source != source || !s.Found) continue;
                    if (!used.Contains(source)) used.Add(source);
                    // Share is the highest of any source, not a sum: Pov at 0.4 and EpicMMO at 0.3
                    // give 0.4.
                    plan.Share = Math.Max(plan.Share, s.Share);
                    // The path comes from the highest-share source that has one. Because the test
                    // is strict, the earlier source in Sources wins a tie.
                    if (s.Path.Length > 0 && (best == null || s.Share > best.Share)) best = s;
                    foreach (string b in s.Bosses)
                        if (!plan.Bosses.Contains(b)) plan.Bosses.Add(b);
                    // Other and extra both take the maximum across sources, so they never
                    // accumulate.
                    plan.Other = Math.Max(plan.Other, s.Other);
                    extra = Math.Max(extra, s.Extra);
                    plan.Specialised |= s.Specialised;
                    foreach (KeyValuePair<string, float> kv in s.Skills)
                    {
                        // Once MaxSkills targets exist, every further entry from this summary is
                        // skipped, even one that would raise an existing target.
                        if (plan.Skills.Count >= MaxSkills) break;
                        string target = TargetFor(kv.Key);
                        if (target.Length == 0) continue;
                        // Levels are floored, so 45.9 becomes 45, and anything below 1 is dropped.
                        int level = Clamp((int)Math.Floor(kv.Value), 0, MmoMaxLevel);
                        if (level <= 0) continue;
                        int existing;
                        if (!plan.Skills.TryGetValue(target, out existing) || existing < level)
                            plan.Skills[target] = level;
                    }
                }
            }
            // Contributing sources are listed in Sources order, each once.
            plan.Sources = string.Join(",", used.ToArray());
            plan.Share = Clamp01(plan.Share);
            plan.TreeLevel = TreeLevel(plan.Share, fullLevel);
            // Extra 30 gives 30/12 = 2 points; extra 60 gives 5, capped to 3.
            plan.Refund = Clamp(extra / ExtraPerPoint, 0, RefundCap);
            plan.Bosses.Sort(StringComparer.Ordinal);
            // Without a source that reports a path, both Path and Megin stay empty.
            if (best != null) { plan.Path = best.Path; plan.Megin = MeginFor(best.Path); }
            return plan;
        }

        /// <summary>
        /// share*cap is rounded half away from zero: 0.25 of 50 is 12.5, which gives 13. A negative
        /// fullLevel acts as 0.
        /// </summary>
        internal static int TreeLevel(float share, int fullLevel)
        {
            int cap = Math.Max(0, fullLevel);
            return Clamp((int)Math.Round((double)(Clamp01(share) * cap), MidpointRounding.AwayFromZero), 0, cap);
        }

        // Imported bosses the target tree would itself count and the world
        // does not already hold.
        internal static int Milestones(IList<string> imported, IList<string> treeBosses, Func<string, bool> worldHas)
        {
            // Null lists give 0. A null worldHas counts every imported boss the tree lists.
            if (imported == null || treeBosses == null) return 0;
            int n = 0;
            foreach (string boss in imported)
                if (treeBosses.Contains(boss) && (worldHas == null || !worldHas(boss))) n++;
            return n;
        }

        // Imported bosses the tree does NOT count.
        internal static int Uncounted(IList<string> imported, IList<string> treeBosses)
        {
            // A null treeBosses counts every imported boss as uncounted.
            if (imported == null) return 0;
            int n = 0;
            foreach (string boss in imported)
                if (treeBosses == null || !treeBosses.Contains(boss)) n++;
            return n;
        }

        /// <summary>
        /// Bosses A, B and C, with the tree counting A and B and the world holding A, give 1
        /// milestone (B) and 1 uncounted (C). With Other 2 and a per-boss value of 2, that is
        /// (1+1+2)*2 = 8, plus Refund 1 = 9. A boss the tree counts and the world holds adds
        /// nothing.
        /// </summary>
        internal static int TreeBonus(Plan plan, IList<string> treeBosses, Func<string, bool> worldHas, int perMilestone)
        {
            if (plan == null) return 0;
            int per = Clamp(perMilestone, 0, 10);
            // milestones + uncounted bosses + other bosses, each worth
            // perMilestone, plus the refund points.
            return Clamp((Milestones(plan.Bosses, treeBosses, worldHas) +
                Uncounted(plan.Bosses, treeBosses) + Clamp(plan.Other, 0, 10)) * per +
                Clamp(plan.Refund, 0, RefundCap), 0, 1000);
        }

        /// <summary>
        /// The level to restore, without taking back what the character has
        /// earned since: "before, plus what play has added", capped at the
        /// mod's own ceiling.
        /// </summary>
        internal static int UndoLevel(int before, int after, float now)
        {
            // Before 10, after 30 and now 35: gained is 20, so 35-20 = 15 is returned. With now at
            // 25 the result is 10, because it never falls below before. A NaN now counts as 0.
            int gained = Math.Max(0, after - before);
            int level = Clamp((int)Math.Floor(float.IsNaN(now) ? 0 : now), 0, MmoMaxLevel);
            return Clamp(Math.Max(before, level - gained), 0, MmoMaxLevel);
        }

        // ---------------------------------------------------------------
        // Wire format (key=value;...)
        // ---------------------------------------------------------------

        internal static string Encode(Summary s)
        {
            // Fields are written in a fixed order. Put omits zero numbers and empty strings and
            // passes text through Clean, so disallowed characters vanish.
            if (s == null) return "";
            StringBuilder sb = new StringBuilder();
            Put(sb, "src", s.Source);
            Put(sb, "fmt", s.Format);
            Put(sb, "lvl", s.Level);
            Put(sb, "max", s.MaxLevel);
            Put(sb, "sp", s.Spent);
            Put(sb, "full", s.Full);
            Put(sb, "path", s.Path);
            // Truthiness, not the token int: Decode accepts exactly Int == 1.
            Put(sb, "spec", s.Specialised ? 1 : 0);
            // Only vanilla names are in Bosses; other bosses travel as the "oth" count.
            Put(sb, "boss", string.Join(",", s.Bosses.ToArray()));
            Put(sb, "oth", s.Other);
            Put(sb, "ext", s.Extra);
            Put(sb, "item", s.Items);
            List<string> sk = new List<string>();
            // Skills are floored and capped, so a level of 0.5 is written as key:0, which Decode
            // then drops.
            foreach (KeyValuePair<string, float> kv in s.Skills)
                sk.Add(kv.Key + ":" + Clamp((int)Math.Floor(kv.Value), 0, MmoMaxLevel)
                    .ToString(System.Globalization.CultureInfo.InvariantCulture));
            Put(sb, "sk", string.Join(",", sk.ToArray()));
            return sb.ToString();
        }

        internal static Summary Decode(string text)
        {
            // Parse rejects the whole text on any malformed pair, so the result is null rather
            // than partial.
            Dictionary<string, string> map = Parse(text, MaxWire);
            string source;
            // A missing or unlisted source gives null.
            if (map == null || !map.TryGetValue("src", out source) ||
                !Contains(Sources, source)) return null;
            Summary s = new Summary
            {
                Source = source,
                Format = Word(map, "fmt", 16),
                Level = Clamp(Int(map, "lvl"), 0, MaxLevelSeen),
                MaxLevel = Clamp(Int(map, "max"), 0, MaxLevelSeen),
                Spent = Clamp(Int(map, "sp"), 0, 5000),
                Full = Clamp(Int(map, "full"), 0, 5000),
                Specialised = Int(map, "spec") == 1,
                Other = Clamp(Int(map, "oth"), 0, 10),
                Extra = Clamp(Int(map, "ext"), 0, 1000),
                Items = Clamp(Int(map, "item"), 0, 100000),
            };
            // The path is limited to MaxSkills characters and must be a Paths entry.
            string path = Word(map, "path", MaxSkills);
            s.Path = Contains(Paths, path) ? path : "";
            // Each source has its ceilings forced. A SmoothBrain summary keeps only its skills,
            // bosses, other, extra and items.
            if (source == Pov) { s.MaxLevel = PovMaxLevel; s.Full = PovFullBuild; }
            else if (source == Mmo) { s.MaxLevel = MmoMaxLevel; s.Full = 0; }
            else { s.MaxLevel = MmoMaxLevel; s.Full = 0; s.Level = 0; s.Spent = 0; s.Path = ""; s.Specialised = false; }
            // A level above the ceiling is lowered, so a Pov level of 250 becomes 200.
            s.Level = Math.Min(s.Level, s.MaxLevel);
            // Only vanilla bosses are kept, each once.
            foreach (string b in Entries(Word(map, "boss", 512)))
                if (Contains(VanillaBosses, b) && !s.Bosses.Contains(b)) s.Bosses.Add(b);
            // Skills arrive as key:level. The key must be in SkillKeys and the level a whole int,
            // so "45.5" is rejected and a level of 0 is dropped.
            foreach (string kv in Entries(Word(map, "sk", 1024)))
            {
                int at = kv.IndexOf(':');
                if (at <= 0 || s.Skills.Count >= MaxSkills) continue;
                string key = kv.Substring(0, at);
                int level;
                // Whole-level format only.
                if (!Contains(SkillKeys, key) ||
                    !int.TryParse(kv.Substring(at + 1), System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out level)) continue;
                level = Clamp(level, 0, MmoMaxLevel);
                if (level > 0) s.Skills[key] = level;
            }
            return s;
        }

        /// <summary>
        /// The version tag v=1 comes first, and DecodeRecord rejects any other version. ResetAt is
        /// written under the key "reset", the same word as the state constant.
        /// </summary>
        internal static string EncodeRecord(Record r)
        {
            if (r == null) return "";
            StringBuilder sb = new StringBuilder();
            Put(sb, "v", 1);
            Put(sb, "state", r.State);
            Put(sb, "at", r.At);
            Put(sb, Reset, r.ResetAt);
            Put(sb, "clr", r.Cleared ? 1 : 0);
            Put(sb, "src", r.Plan.Sources);
            // Share is written with up to three decimals in invariant form, so 0.12345 becomes
            // "0.123".
            Put(sb, "share", r.Plan.Share.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            Put(sb, "lvl", r.Plan.TreeLevel);
            Put(sb, "boss", string.Join(",", r.Plan.Bosses.ToArray()));
            Put(sb, "oth", r.Plan.Other);
            Put(sb, "ref", r.Plan.Refund);
            Put(sb, "path", r.Plan.Path);
            Put(sb, "megin", r.Plan.Megin);
            Put(sb, "spec", r.Plan.Specialised ? 1 : 0);
            List<string> sk = new List<string>();
            foreach (KeyValuePair<string, int> kv in r.Plan.Skills)
                sk.Add(kv.Key + ":" + kv.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            Put(sb, "sk", string.Join(",", sk.ToArray()));
            // Changes are written as target:before>after, e.g. "Cooking:10>30".
            List<string> ch = new List<string>();
            foreach (Change c in r.Changes)
                ch.Add(c.Target + ":" + c.Before.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    ">" + c.After.ToString(System.Globalization.CultureInfo.InvariantCulture));
            Put(sb, "ch", string.Join(",", ch.ToArray()));
            return sb.ToString();
        }

        internal static Record DecodeRecord(string text)
        {
            // Records may be up to MaxRecord characters long.
            Dictionary<string, string> map = Parse(text, MaxRecord);
            if (map == null || Int(map, "v") != 1) return null;
            string state = Word(map, "state", 16);
            // An unknown state gives null.
            if (state != Done && state != Undone && state != Reset && state != Preview) return null;
            Record r = new Record
            {
                State = state,
                At = Long(map, "at"),
                ResetAt = Long(map, Reset),
                Cleared = Int(map, "clr") == 1,
            };
            List<string> sources = new List<string>();
            // The source list is at most MaxListed characters; unknown or repeated ids are
            // dropped.
            foreach (string s in Entries(Word(map, "src", MaxListed)))
                if (Contains(Sources, s) && !sources.Contains(s)) sources.Add(s);
            r.Plan.Sources = string.Join(",", sources.ToArray());
            r.Plan.Share = Clamp01(Float(map, "share"));
            // TreeLevel is clamped to 0..MmoMaxLevel on read.
            r.Plan.TreeLevel = Clamp(Int(map, "lvl"), 0, MmoMaxLevel);
            foreach (string b in Entries(Word(map, "boss", 512)))
                if (Contains(VanillaBosses, b) && !r.Plan.Bosses.Contains(b)) r.Plan.Bosses.Add(b);
            r.Plan.Other = Clamp(Int(map, "oth"), 0, 10);
            r.Plan.Refund = Clamp(Int(map, "ref"), 0, RefundCap);
            string path = Word(map, "path", MaxSkills);
            r.Plan.Path = Contains(Paths, path) ? path : "";
            string megin = Word(map, "megin", MaxSkills);
            // The megin word must appear in MeginPaths.
            r.Plan.Megin = Contains(MeginPaths, megin) ? megin : "";
            r.Plan.Specialised = Int(map, "spec") == 1;
            // Record skills are keyed by target names, and unlike Decode a level of 0 is kept.
            foreach (string kv in Entries(Word(map, "sk", 1024)))
            {
                int at = kv.IndexOf(':');
                if (at <= 0 || r.Plan.Skills.Count >= MaxSkills) continue;
                string key = kv.Substring(0, at);
                int v;
                if (!Contains(SkillTargets, key) ||
                    !int.TryParse(kv.Substring(at + 1), System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out v)) continue;
                r.Plan.Skills[key] = Clamp(v, 0, MmoMaxLevel);
            }
            // Each change needs ':' before '>' and whole ints on both sides. At most MaxSkills
            // changes are read.
            foreach (string kv in Entries(Word(map, "ch", 1024)))
            {
                int at = kv.IndexOf(':');
                int gt = kv.IndexOf('>');
                if (at <= 0 || gt <= at || r.Changes.Count >= MaxSkills) continue;
                string key = kv.Substring(0, at);
                int before;
                int after;
                if (!Contains(SkillTargets, key) ||
                    !int.TryParse(kv.Substring(at + 1, gt - at - 1), System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out before) ||
                    !int.TryParse(kv.Substring(gt + 1), System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out after)) continue;
                r.Changes.Add(new Change
                {
                    Target = key,
                    Before = Clamp(before, 0, MmoMaxLevel),
                    After = Clamp(after, 0, MmoMaxLevel),
                });
            }
            return r;
        }

        /// <summary>
        /// The lists and dictionary are new, so later edits never reach the source plan. Null gives
        /// an empty plan.
        /// </summary>
        internal static Plan Copy(Plan from)
        {
            Plan p = new Plan();
            if (from == null) return p;
            p.Sources = from.Sources;
            p.Share = from.Share;
            p.TreeLevel = from.TreeLevel;
            p.Bosses.AddRange(from.Bosses);
            p.Other = from.Other;
            p.Refund = from.Refund;
            p.Path = from.Path;
            p.Megin = from.Megin;
            p.Specialised = from.Specialised;
            foreach (KeyValuePair<string, int> kv in from.Skills) p.Skills[kv.Key] = kv.Value;
            return p;
        }

        // Rows as base64(key):base64(value), separated by ';'.
        internal static string Pack(IList<KeyValuePair<string, string>> rows)
        {
            // Rows with a null or empty key are skipped, and a null value becomes empty. The
            // base64 alphabet has no ':' or ';', so the framing cannot be confused by content.
            StringBuilder sb = new StringBuilder();
            if (rows == null) return "";
            foreach (KeyValuePair<string, string> row in rows)
            {
                if (string.IsNullOrEmpty(row.Key)) continue;
                if (sb.Length > 0) sb.Append(';');
                sb.Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(row.Key)))
                    .Append(':')
                    .Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(row.Value ?? "")));
            }
            return sb.ToString();
        }

        internal static List<KeyValuePair<string, string>> Unpack(string text)
        {
            List<KeyValuePair<string, string>> rows = new List<KeyValuePair<string, string>>();
            if (string.IsNullOrEmpty(text)) return rows;
            // A pair without ':', or one starting with it, is skipped. Invalid base64 is skipped
            // through FormatException, and empty keys are dropped. Order and duplicates are kept.
            foreach (string pair in text.Split(';'))
            {
                int at = pair.IndexOf(':');
                if (at <= 0) continue;
                try
                {
                    string key = Encoding.UTF8.GetString(Convert.FromBase64String(pair.Substring(0, at)));
                    string value = Encoding.UTF8.GetString(Convert.FromBase64String(pair.Substring(at + 1)));
                    if (key.Length > 0) rows.Add(new KeyValuePair<string, string>(key, value));
                }
                catch (FormatException)
                {
                }
            }
            return rows;
        }

        // ---------------------------------------------------------------
        // Reading evidence out of another mod's save. Progress fields are
        // forced to non-negative whole values.
        // ---------------------------------------------------------------

        private const string LevelSystemMarker = "levelsystem_";

        /// <summary>
        /// Copy one mod's level-system fields from keys that carry the
        /// EpicMMO id.
        /// </summary>
        private static void Collect(IDictionary<string, string> dict,
            string mark, Summary s, Dictionary<string, int> fields)
        {
            // A key matches when its lower-case form contains "epicmmo"; keys over 96 characters
            // are ignored.
            if (dict == null) return;
            foreach (KeyValuePair<string, string> kv in dict)
            {
                string key = kv.Key;
                if (key == null || key.Length > 96) continue;
                string lower = key.ToLowerInvariant();
                if (lower.IndexOf(Mmo, StringComparison.Ordinal) < 0) continue;
                // "EpicMMO_LevelSystem_Strength" yields "strength"; "epicmmo_vigour" has no marker
                // and yields "vigour".
                int at = lower.LastIndexOf(LevelSystemMarker, StringComparison.Ordinal);
                // Field name = text after "levelsystem_" when present, else
                // the text after the last underscore.
                string field = at >= 0
                    ? lower.Substring(at + LevelSystemMarker.Length)
                    : lower.Substring(lower.LastIndexOf('_') + 1);
                // A key ending in the marker or in '_' has an empty field name and is skipped.
                if (field.Length == 0) continue;
                // Evidence is recorded even when the value does not parse, so ReadMmo still sets
                // its Format.
                s.Keys.Add(mark + key);
                int value;
                string text = kv.Value;
                // Only positive whole values count. Each is capped at MaxLevelSeen, and the higher
                // value per field is kept.
                if (text != null &&
                    int.TryParse(text.Trim(), System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out value) &&
                    value > 0)
                    fields[field] = Math.Max(Field(fields, field), Math.Min(value, MaxLevelSeen));
            }
        }

        /// <summary>
        /// An absent field reads as 0.
        /// </summary>
        private static int Field(Dictionary<string, int> fields, string name)
        {
            int v;
            return fields.TryGetValue(name, out v) ? v : 0;
        }

        /// <summary>
        /// Work out which of the three axes a character leans on. Where the
        /// two highest are close, report the combined axis.
        /// </summary>
        private static string Lean(int strength, int dexterity, int intellect)
        {
            // Strength 40, dexterity 32, intellect 10: since 32*4 = 128 >= 40*3 = 120, the result
            // is strength_dexterity. With dexterity at 29, 116 < 120, so the result is strength.
            int[] v = { strength, dexterity, intellect };
            int first = 0;
            // The strict comparison makes ties favour the lower index, strength first.
            for (int i = 1; i < 3; i++) if (v[i] > v[first]) first = i;
            if (v[first] <= 0) return "";
            int second = -1;
            for (int i = 0; i < 3; i++) if (i != first && (second < 0 || v[i] > v[second])) second = i;
            // A combined axis needs the runner-up to be positive and at least three quarters of
            // the leader.
            if (second >= 0 && v[second] > 0 && v[second] * 4 >= v[first] * 3)
            {
                int lo = Math.Min(first, second);
                int hi = Math.Max(first, second);
                if (lo == 0 && hi == 1) return Paths[3];
                if (lo == 1 && hi == 2) return Paths[4];
                return Paths[5];
            }
            return Paths[first];
        }

        private static string PathOfPov(string raw)
        {
            // The text is squashed, then matched exactly against each alias list in Paths order.
            string want = Squash(raw);
            if (want.Length == 0) return "";
            for (int i = 0; i < PovPaths.Length; i++)
                foreach (string alias in PovPaths[i])
                    if (want == alias) return Paths[i];
            return "";
        }

        private static void AddBoss(Summary s, HashSet<string> other, string raw)
        {
            // "Eikthyr:1" is lowered and cut at ':', then prefixed to give "defeated_eikthyr".
            // Empty keys and keys over 48 characters are ignored.
            string key = (raw ?? "").Trim().ToLowerInvariant();
            int cut = key.IndexOf(':');
            if (cut >= 0) key = key.Substring(0, cut);
            if (key.Length == 0 || key.Length > 48) return;
            if (!key.StartsWith("defeated_", StringComparison.Ordinal)) key = "defeated_" + key;
            if (Contains(VanillaBosses, key)) { if (!s.Bosses.Contains(key)) s.Bosses.Add(key); }
            else other.Add(key);
        }

        private static string Squash(string text)
        {
            // Only ASCII letters and digits survive, lower-cased, with eth folded: "Seiðmaðr"
            // becomes "seidmadr".
            StringBuilder sb = new StringBuilder();
            string lower = (text ?? "").ToLowerInvariant();
            for (int i = 0; i < lower.Length; i++)
            {
                char c = lower[i];
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')) sb.Append(c);
                else if (c == 'ð') sb.Append('d'); // Norse eth folds to d
            }
            return sb.ToString();
        }

        private static bool Truthy(string value)
        {
            string lower = (value ?? "").Trim().ToLowerInvariant();
            // Empty, "0", "false" and "no" are false in any case; everything else, "1" or "yes"
            // for example, is true.
            return lower.Length > 0 && lower != "0" && lower != "false" && lower != "no";
        }

        private static bool Contains(string[] list, string value)
        {
            return Array.IndexOf(list, value) >= 0;
        }

        private static string Get(IDictionary<string, string> dict, string key)
        {
            string value;
            // A null dictionary, key or value all read as "".
            return dict != null && key != null && dict.TryGetValue(key, out value) && value != null
                ? value : "";
        }

        private static string First(IDictionary<string, string> dict, string[] keys)
        {
            // Whitespace-only values are skipped, but a hit is returned untrimmed.
            foreach (string k in keys)
            {
                string v = Get(dict, k);
                if (v.Trim().Length > 0) return v;
            }
            return "";
        }

        /// <summary>First parseable whole number among the keys, so a junk
        /// value does not shadow a valid later one.</summary>
        private static int FirstInt(IDictionary<string, string> dict, string[] keys)
        {
            // "12.7" gives 12 and "-3.2" gives -4 after flooring. Unparseable keys are skipped,
            // and no hit gives 0.
            foreach (string k in keys)
            {
                string t = Get(dict, k).Trim();
                if (t.Length == 0) continue;
                int whole;
                if (int.TryParse(t, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out whole)) return whole;
                double d;
                if (double.TryParse(t, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out d) && !double.IsNaN(d) && !double.IsInfinity(d))
                    return (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, Math.Floor(d)));
            }
            return 0;
        }

        internal static List<string> Entries(string list)
        {
            // Items are trimmed, and empty and repeated ones dropped; the duplicate test is
            // case-sensitive. Reading stops after MaxRecord items.
            List<string> out_ = new List<string>();
            if (string.IsNullOrEmpty(list)) return out_;
            foreach (string raw in list.Split(','))
            {
                string t = raw.Trim();
                if (t.Length > 0 && !out_.Contains(t))
                {
                    out_.Add(t);
                    if (out_.Count >= MaxRecord) break;
                }
            }
            return out_;
        }

        private static int Count(string list, bool dropRoot)
        {
            // "a:1,a:2,root,cls:x:1" with dropRoot counts {a, cls:x:1}, which is 2.
            HashSet<string> roots = new HashSet<string>(StringComparer.Ordinal);
            foreach (string e in Entries(list))
            {
                // Strip a "branch:tier" suffix, but keep "cls:" keys whole.
                int at = e.IndexOf(':');
                string root = at > 0 && !e.StartsWith("cls:", StringComparison.Ordinal)
                    ? e.Substring(0, at) : e;
                // "root" is matched without regard to case.
                if (!dropRoot || !string.Equals(root, "root", StringComparison.OrdinalIgnoreCase)) roots.Add(root);
            }
            return roots.Count;
        }

        private static void Put(StringBuilder sb, string key, string value)
        {
            // When nothing survives Clean, the key is not written at all.
            string clean = Clean(value);
            if (clean.Length == 0) return;
            if (sb.Length > 0) sb.Append(';');
            sb.Append(key).Append('=').Append(clean);
        }

        private static void Put(StringBuilder sb, string key, long value)
        {
            // Zero is omitted; readers take a missing number as 0.
            if (value == 0) return;
            Put(sb, key, value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        private static string Clean(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            StringBuilder sb = new StringBuilder(value.Length);
            foreach (char c in value)
                if (Allowed.IndexOf(c) >= 0) sb.Append(c);
            return sb.ToString();
        }

        private static Dictionary<string, string> Parse(string text, int max)
        {
            // "src=pov;lvl=50" gives two entries, and an empty text gives an empty map. A trailing
            // ';' leaves an empty pair, which makes the result null.
            if (text == null || text.Length > max) return null;
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.Ordinal);
            if (text.Length == 0) return map;
            foreach (string pair in text.Split(';'))
            {
                int eq = pair.IndexOf('=');
                // Keys must be 1 to 8 characters. Only values are checked against Allowed.
                if (eq <= 0 || eq > 8) return null;
                string key = pair.Substring(0, eq);
                // A repeated key rejects the whole text.
                if (map.ContainsKey(key)) return null;
                string value = pair.Substring(eq + 1);
                foreach (char c in value)
                    if (Allowed.IndexOf(c) < 0) return null;
                map[key] = value;
            }
            return map;
        }

        /// <summary>
        /// A missing value, or one longer than max, reads as "".
        /// </summary>
        private static string Word(Dictionary<string, string> map, string key, int max)
        {
            string v;
            if (!map.TryGetValue(key, out v) || v == null) return "";
            return v.Length > max ? "" : v;
        }

        /// <summary>
        /// Values over 12 characters, or ones that do not parse, read as 0.
        /// </summary>
        private static int Int(Dictionary<string, string> map, string key)
        {
            int v;
            return int.TryParse(Word(map, key, 12), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        /// <summary>
        /// Values over 20 characters read as 0.
        /// </summary>
        private static long Long(Dictionary<string, string> map, string key)
        {
            long v;
            return long.TryParse(Word(map, key, 20), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        /// <summary>
        /// Values over 16 characters read as 0. DecodeRecord passes the result through Clamp01,
        /// which also turns a parsed NaN into 0.
        /// </summary>
        private static float Float(Dictionary<string, string> map, string key)
        {
            float v;
            return float.TryParse(Word(map, key, 16), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out v) ? v : 0f;
        }
    }
}
