/*
 * Pack turns the local player's options into one line: a leading 1 followed by ;key=value pairs.
 * Save writes that line onto a companion's ZDO when this peer owns it. Of and Parse read such a
 * line back into a CompanionPrefSet, clamping each value and caching the result by its exact text.
 * Capped and LeadRadius combine a player's reach with the server's, and Talks and PlateMode answer
 * single questions from the same settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace CysaRa.Content
{
    /// What one of our companions is set up to do, as read from the line
    /// kept on her ZDO.
    internal sealed class CompanionPrefSet
    {
        /// <summary>
        /// Each field keeps its initial value when its key is missing from the line, so Follow
        /// stays at 4, Fight and Eat at their first choice, and Talk and AutoGear on.
        /// </summary>
        internal float Follow = CompanionPrefs.DefaultFollow;
        internal float Reach;
        internal float Chests;
        internal float Guard;
        internal float Recall;
        internal float Retreat;
        internal float Feeder;
        internal int Fight = CompanionPrefs.FightWhatGoesForUs;
        internal int Eat = CompanionPrefs.EatWhenHurt;
        internal bool Sleep;
        internal bool Talk = true;
        internal bool AutoGear = true;
    }

    /// Every per-player setting for the companions, in one place, packed
    /// into a single line that each companion keeps on her ZDO.
    internal static class CompanionPrefs
    {
        /// The one string all the settings travel in.
        internal const string Key = "MP_Prefs";
        internal const string Rpc = "MP_CompanionPrefs";

        internal const float DefaultFollow = 4f;

        /// <summary>
        /// These numbers are positions in FightChoices and EatChoices, since Pick stores the index
        /// of the chosen text.
        /// </summary>
        internal const int FightWhatGoesForUs = 0;
        internal const int FightAnythingNear = 1;
        internal const int EatWhenHurt = 0;
        internal const int EatKeepFed = 1;

        /// <summary>
        /// Any of these may still be null; Pack then uses the fallback given to Num, Flag or Pick.
        /// </summary>
        internal static PlayerOption<float> FollowDistance;
        internal static PlayerOption<float> WorkReach;
        internal static PlayerOption<float> ChestReach;
        internal static PlayerOption<float> GuardReach;
        internal static PlayerOption<float> RecallReach;
        internal static PlayerOption<float> RetreatAt;
        internal static PlayerOption<float> FeederReach;
        internal static PlayerOption<string> FightChoice;
        internal static PlayerOption<string> EatChoice;
        internal static PlayerOption<bool> SleepAtNight;
        internal static PlayerOption<bool> Quiet;
        internal static PlayerOption<bool> OnlyGiven;

        /// When each nameplate shows.
        internal static readonly string[] PlateChoices =
        {
            "As in the game",
            "Always shown",
            "Hidden"
        };

        internal static PlayerOption<string> CompanionPlates;    // the Dvergers
        internal static PlayerOption<string> TamePlates;           // other tamed creatures

        internal static readonly string[] FightChoices =
        {
            "What goes for us",
            "Anything close to me"
        };

        internal static readonly string[] EatChoices =
        {
            "When hurt",
            "Keep them fed"
        };

        /// How far her light leads reach; it can only bring the server's
        /// radius in, never push it out.
        internal static PlayerOption<float> LeadReach;

        private static string _packed;

        /// <summary>
        /// Within two seconds of a build the cached line is returned even if an option changed
        /// meanwhile, and _packedAt starts at -100 so the first call always builds. With no options
        /// set the line is 1;f=4;r=0;c=0;g=0;rc=0;rt=0;fd=0;fi=0;e=0;s=0;t=1;a=1.
        /// </summary>
        internal static string Pack()
        {
            // Built at most once every two seconds.
            if (Time.unscaledTime - _packedAt < 2f && _packed != null)
            {
                return _packed;
            }
            _packedAt = Time.unscaledTime;
            // The leading 1 has no '=', so Parse skips it.
            var line = new StringBuilder("1");
            Add(line, "f", Num(FollowDistance, DefaultFollow));
            Add(line, "r", Num(WorkReach, 0f));
            Add(line, "c", Num(ChestReach, 0f));
            Add(line, "g", Num(GuardReach, 0f));
            Add(line, "rc", Num(RecallReach, 0f));
            Add(line, "rt", Num(RetreatAt, 0f));
            Add(line, "fd", Num(FeederReach, 0f));
            line.Append(";fi=").Append(Pick(FightChoice, FightChoices));
            line.Append(";e=").Append(Pick(EatChoice, EatChoices));
            line.Append(";s=").Append(Flag(SleepAtNight, false) ? "1" : "0");
            // Quiet and OnlyGiven are stored inverted, as the Talk and AutoGear values, so turning
            // Quiet on writes t=0.
            line.Append(";t=").Append(Flag(Quiet, false) ? "0" : "1");
            line.Append(";a=").Append(Flag(OnlyGiven, false) ? "0" : "1");
            _packed = line.ToString();
            return _packed;
        }

        private static void Add(StringBuilder line, string name, float value)
        {
            // The invariant culture keeps '.' as the decimal mark on every locale, and 0.## keeps
            // at most two decimals, so 4.567 becomes 4.57 and 4 stays 4.
            line.Append(';').Append(name).Append('=')
                .Append(value.ToString("0.##", CultureInfo.InvariantCulture));
        }

        private static float Num(PlayerOption<float> option, float fallback)
        {
            return option != null ? option.Value : fallback;
        }

        private static bool Flag(PlayerOption<bool> option, bool fallback)
        {
            return option != null ? option.Value : fallback;
        }

        /// <summary>
        /// Text that matches no choice exactly falls back to index 0.
        /// </summary>
        private static int Pick(PlayerOption<string> option, string[] choices)
        {
            if (option == null)
            {
                return 0;
            }
            int at = Array.IndexOf(choices, option.Value);
            return at >= 0 ? at : 0;
        }

        internal static CompanionPrefSet Of(ZDO zdo)
        {
            // A missing key reads as the empty string, which Parse answers with the shared default
            // set.
            return Parse(zdo != null ? zdo.GetString(Key, "") : "");
        }

        internal static CompanionPrefSet Of(Component body)
        {
            ZNetView view = body != null ? body.GetComponent<ZNetView>() : null;
            return Of(view != null && view.IsValid() ? view.GetZDO() : null);
        }

        internal static CompanionPrefSet Parse(string raw)
        {
            if (string.IsNullOrEmpty(raw))
            {
                return Plain;
            }
            // The same instance is handed to every caller with the same text, and Plain to every
            // empty one, so changing a returned set changes it for all of them.
            CompanionPrefSet cached;
            if (Parsed.TryGetValue(raw, out cached))
            {
                return cached;
            }

            var set = new CompanionPrefSet();
            foreach (string pair in raw.Split(';'))
            {
                int at = pair.IndexOf('=');
                if (at <= 0)
                {
                    continue;
                }
                string key = pair.Substring(0, at);
                float value;
                // A value that fails to parse leaves value at 0, so f=x reads as a follow distance
                // of 2 after the clamp.
                float.TryParse(pair.Substring(at + 1), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out value);
                // Unknown keys are ignored, and a key given twice keeps its last value.
                switch (key)
                {
                    case "f": set.Follow = Mathf.Clamp(value, 2f, 20f); break;
                    case "r": set.Reach = Mathf.Max(0f, value); break;
                    case "c": set.Chests = Mathf.Max(0f, value); break;
                    case "g": set.Guard = Mathf.Max(0f, value); break;
                    case "rc": set.Recall = Mathf.Max(0f, value); break;
                    // Retreat is a fraction between 0 and 1.
                    case "rt": set.Retreat = Mathf.Clamp01(value); break;
                    case "fd": set.Feeder = Mathf.Max(0f, value); break;
                    case "fi":
                        // The cast truncates before the clamp, so fi=1.9 gives 1 and fi=7 gives 1.
                        set.Fight = Mathf.Clamp((int)value, 0, FightChoices.Length - 1);
                        break;
                    case "e":
                        set.Eat = Mathf.Clamp((int)value, 0, EatChoices.Length - 1);
                        break;
                    // Flags are on only above 0.5.
                    case "s": set.Sleep = value > 0.5f; break;
                    case "t": set.Talk = value > 0.5f; break;
                    case "a": set.AutoGear = value > 0.5f; break;
                }
            }
            // Rather than evicting one entry, the whole cache is dropped once it holds more than
            // 64 lines.
            if (Parsed.Count > 64)
            {
                Parsed.Clear();
            }
            Parsed[raw] = set;
            return set;
        }

        /// Our own option can only lower the server's value; when either is
        /// unset, the server's stands.
        internal static float Capped(float mine, float server)
        {
            // Worked cases: mine 5 with server 10 gives 5, mine 15 with server 10 gives 10, mine 0
            // gives 10, and server 0 gives 0 whatever mine is.
            if (mine <= 0f)
            {
                return server;
            }
            return server <= 0f ? server : Mathf.Min(mine, server);
        }

        /// Owner only, and never over the same text: every write moves the
        /// ZDO's revision.
        internal static void Save(ZNetView view, string packed)
        {
            if (view == null || !view.IsValid() || !view.IsOwner() || packed == null)
            {
                return;
            }
            ZDO zdo = view.GetZDO();
            if (zdo.GetString(Key, string.Empty) != packed)
            {
                zdo.Set(Key, packed);
            }
        }

        /// Anything that is not one of ours talks; ours unless told to be
        /// quiet.
        internal static bool Talks(Character character)
        {
            // A null character also counts as talking.
            return character == null
                || character.m_group != "CysaRaCompanion"
                ? true
                : Of(character).Talk;
        }

        internal static int PlateMode(PlayerOption<string> option)
        {
            // Returns 0, 1 or 2 in the order of PlateChoices, which CompanionPlates reads as
            // as-in-the-game, always and hidden.
            return Pick(option, PlateChoices);
        }

        /// The server's radius, brought in by this option where it is set.
        internal static float LeadRadius(float server)
        {
            return Capped(LeadReach != null ? LeadReach.Value : 0f, server);
        }

        private static readonly CompanionPrefSet Plain = new CompanionPrefSet();

        private static readonly Dictionary<string, CompanionPrefSet> Parsed =
            new Dictionary<string, CompanionPrefSet>(StringComparer.Ordinal);
        private static float _packedAt = -100f;
    }
}
