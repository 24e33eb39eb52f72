// ---------------------------------------------------------------------------
// Two changes to RaiseSkill. With smart gain on, a skill that has fallen below
// the highest level it ever reached climbs back twice as fast, a weapon that
// lags behind your best other weapon catches up faster, and being rested adds
// a little more.

// ===========================================================================
// Professions — skills that stop at a cap unless chosen
// ===========================================================================
// A listed skill rises freely up to the cap. Past it, the character takes it up
// as a profession while it still has free slots; once the slots are full, the
// other listed skills stop at the cap. The chosen professions are saved on the
// character, and a profession can be given up again with the console command,
// which drops that skill back to the cap.

using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Harmony patches on Skills.RaiseSkill, Player.OnSkillLevelup and Player.OnSpawned. All state
    /// here belongs to the single player held in _loadedFor.
    /// </summary>
    [HarmonyPatch]
    internal static class SkillGrowth
    {
        internal static Synced<bool> SmartGain;

        internal static Synced<bool> Professions;
        internal static Synced<int> ProfessionSlots;
        internal static Synced<string> ProfessionSkills;
        internal static Synced<int> ProfessionCap;

        private static readonly AccessTools.FieldRef<Skills, Player> SkillsOwner =
            SafeAccess.FieldRef<Skills, Player>("m_player");
        /// <summary>
        /// The highest level each skill has reached for _loadedFor. Saved in m_customData under
        /// PeakKey as "type:level" pairs joined by ';'.
        /// </summary>
        private static readonly Dictionary<Skills.SkillType, float> Peaks =
            new Dictionary<Skills.SkillType, float>();
        private const string PeakKey = "MP_SkillPeak";
        /// <summary>
        /// The player whose peaks and professions are in memory. Load only re-reads when this
        /// changes, and Fresh clears it to force a re-read.
        /// </summary>
        private static Player _loadedFor;

        /// <summary>
        /// Multiplies the gain while a skill is more than half a level under its peak.
        /// </summary>
        private const float RegainTimes = 2f;
        private const float RestedTimes = 1.25f;

        // --- professions -----------------------------------------------------
        private static readonly Skills.SkillType[] Weapons = new Skills.SkillType[]
        {
            Skills.SkillType.Swords, Skills.SkillType.Knives, Skills.SkillType.Clubs,
            Skills.SkillType.Polearms, Skills.SkillType.Spears, Skills.SkillType.Axes,
            Skills.SkillType.Unarmed, Skills.SkillType.Bows, Skills.SkillType.ElementalMagic,
            Skills.SkillType.BloodMagic, Skills.SkillType.Crossbows
        };

        // Who has been told, this session, that their profession is full — so the
        // message is not repeated on every swing.
        private static readonly HashSet<Skills.SkillType> ToldCapped = new HashSet<Skills.SkillType>();
        // The skills a profession can be taken from, as the player wrote them, cached
        // against what was written so the list is not re-read on every raise.
        private static string _listParsed;
        private static readonly Dictionary<Skills.SkillType, string> Listed =
            new Dictionary<Skills.SkillType, string>();
        private static readonly HashSet<Skills.SkillType> Chosen = new HashSet<Skills.SkillType>();
        private const string ChosenKey = "MP_Professions";

        private static bool SmartOn { get { return SmartGain != null && SmartGain.Value; } }
        private static bool ProfessionsOn { get { return Professions != null && Professions.Value; } }
        private static int Slots
        {
            // With no setting this is 2 slots. Otherwise the value is held to 1..20.
            get { return ProfessionSlots == null ? 2 : Mathf.Clamp(ProfessionSlots.Value, 1, 20); }
        }
        private static float Cap
        {
            // With no setting the cap is level 30. Otherwise the value is held to 0..100.
            get { return ProfessionCap == null ? 30f : Mathf.Clamp(ProfessionCap.Value, 0, 100); }
        }

        /// <summary>
        /// Reads the level straight from the skill list, so this never adds a missing skill. An
        /// unknown skill or a player without skills counts as level 0.
        /// </summary>
        private static float RawLevel(Player player, Skills.SkillType type)
        {
            var skills = player != null ? player.GetSkills() : null;
            if (skills == null) return 0f;
            foreach (var s in skills.GetSkillList())
                if (s != null && s.m_info != null && s.m_info.m_skill == type) return s.m_level;
            return 0f;
        }

        /// <summary>
        /// Called on every raise and level-up, so returning early for the same player keeps this
        /// cheap. Switching players wipes peaks, chosen professions and the capped notices before
        /// reading the new player's data.
        /// </summary>
        private static void Load(Player player)
        {
            if (player == _loadedFor) return;
            _loadedFor = player;
            Peaks.Clear();
            Chosen.Clear();
            ToldCapped.Clear();
            if (player == null) return;
            string peaks;
            // Entries that do not split into two invariant-culture numbers are skipped silently,
            // so a damaged save loses only those entries.
            if (player.m_customData.TryGetValue(PeakKey, out peaks))
                foreach (var part in peaks.Split(';'))
                {
                    var bits = part.Split(':');
                    int type;
                    float level;
                    if (bits.Length == 2 && int.TryParse(bits[0],
                            System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture, out type)
                        && float.TryParse(bits[1], System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out level))
                        Peaks[(Skills.SkillType)type] = level;
                }
            string chosen;
            // Chosen professions are stored as skill type numbers joined by ','.
            if (player.m_customData.TryGetValue(ChosenKey, out chosen))
                foreach (var part in chosen.Split(','))
                {
                    int type;
                    if (int.TryParse(part, System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture, out type))
                        Chosen.Add((Skills.SkillType)type);
                }
            // Seed the ones already known, and never let a saved figure shrink.
            var skills = player.GetSkills();
            if (skills != null)
                foreach (var s in skills.GetSkillList())
                    if (s != null && s.m_info != null)
                        Remember(s.m_info.m_skill, s.m_level, false);
            // Written back at once, so peaks seeded from current levels are already in the save.
            SavePeaks(player);
        }

        private static void Remember(Skills.SkillType type, float level, bool save)
        {
            float was;
            // Peaks only ever rise. A level equal to or below the stored one changes nothing and
            // saves nothing.
            if (Peaks.TryGetValue(type, out was) && was >= level) return;
            Peaks[type] = level;
            if (save && _loadedFor != null) SavePeaks(_loadedFor);
        }

        private static void SavePeaks(Player player)
        {
            if (player == null) return;
            // Levels are floored when saved, so a peak of 24.7 is stored as 24. After a reload the
            // regain check compares against the whole number.
            player.m_customData[PeakKey] = string.Join(";", Peaks.Select(
                p => ((int)p.Key).ToString(System.Globalization.CultureInfo.InvariantCulture) + ":"
                     + Mathf.FloorToInt(p.Value).ToString(System.Globalization.CultureInfo.InvariantCulture)).ToArray());
        }

        private static void SaveChosen(Player player)
        {
            if (player == null) return;
            player.m_customData[ChosenKey] = string.Join(",",
                Chosen.Select(s => ((int)s).ToString(System.Globalization.CultureInfo.InvariantCulture)).ToArray());
        }

        // Turns what someone wrote into a skill. Names are compared squashed, so
        // differences in case and spacing do not matter. The game's own skills are
        // tried before the ones this mod registered, so a vanilla skill is never
        // mistaken for one of ours sharing its name.
        internal static bool Resolve(string name, out Skills.SkillType type)
        {
            type = Skills.SkillType.None;
            var wanted = SkillCheats.Squash(name);
            if (wanted.Length == 0) return false;
            // SkillCheats gets the first say. Vanilla enum names are tried next, and registered
            // skills last.
            if (SkillCheats.TryFind(name, out type)) return true;
            foreach (Skills.SkillType s in Enum.GetValues(typeof(Skills.SkillType)))
                if (SkillCheats.Squash(s.ToString()) == wanted && s != Skills.SkillType.None && s != Skills.SkillType.All)
                {
                    type = s;
                    return true;
                }
            try
            {
                // This mod's own skills are looked up by the squashed name under the same
                // "cysara." prefix they were registered with.
                var def = Jotunn.Managers.SkillManager.Instance.GetSkill("cysara." + wanted);
                if (def != null)
                {
                    type = def.m_skill;
                    return true;
                }
            }
            catch (Exception) { type = Skills.SkillType.None; }
            return false;
        }

        private static void ParseList()
        {
            var raw = ProfessionSkills == null ? "" : ProfessionSkills.Value ?? "";
            // The list is re-parsed only when the text changes, or when nothing resolved last
            // time. That way, names whose skills were registered later can still be found.
            if (string.Equals(raw, _listParsed, StringComparison.Ordinal) && Listed.Count > 0) return;
            _listParsed = raw;
            Listed.Clear();
            var unfound = new List<string>();
            foreach (var part in raw.Split(new[] { ',', ';' }))
            {
                var name = part.Trim();
                if (name.Length == 0) continue;
                Skills.SkillType type;
                // If two spellings resolve to the same skill, the later one is the name shown.
                if (Resolve(name, out type)) Listed[type] = name;
                else unfound.Add(name);
            }
            Plugin.Log.LogInfo("Professions: " + Listed.Count + " skills are professions ("
                + string.Join(", ", Listed.Values.ToArray()) + ")"
                + (unfound.Count > 0 ? "; not found this session, so left out: "
                    + string.Join(", ", unfound.ToArray()) + "." : "."));
        }

        private static bool IsProfession(Skills.SkillType type)
        {
            ParseList();
            return Listed.ContainsKey(type);
        }

        private static string NameOf(Skills.SkillType type)
        {
            string named;
            return Listed.TryGetValue(type, out named) ? named : type.ToString();
        }

        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(Skills), "RaiseSkill")]
        private static bool ShapeTheGain(Skills __instance, Skills.SkillType skillType, ref float factor)
        {
            // With both features off, the game's raise runs untouched.
            if (!SmartOn && !ProfessionsOn) return true;
            if (__instance == null || SkillsOwner == null || skillType == Skills.SkillType.None) return true;
            var player = SkillsOwner(__instance);
            // Only the local player is shaped. Other characters' raises pass straight through.
            if (player == null || player != Player.m_localPlayer) return true;
            Load(player);
            var level = RawLevel(player, skillType);
            // A cap on a profession refuses the raise outright rather than dimming it, so this
            // is the one thing here that may change whether it happens at all — which is why it
            // runs first, and means the smart-gain figure below never has to know it exists.
            if (ProfessionsOn && !AllowedToRise(player, skillType, level)) return false;
            // The multipliers stack. Regaining (x2), lagging 30 levels behind the best weapon
            // (x1.3) and rested (x1.25) together give 2 x 1.3 x 1.25 = 3.25 times the gain.
            if (SmartOn) factor = factor * SmartTimes(player, skillType, level);
            return true;
        }

        private static float SmartTimes(Player player, Skills.SkillType skillType, float level)
        {
            float times = 1f;
            // Deep in the hole: climbing back is twice as fast.
            float peak;
            // The half-level margin keeps a skill sitting just under its recorded peak from
            // counting as fallen.
            if (Peaks.TryGetValue(skillType, out peak) && peak > level + 0.5f) times *= RegainTimes;
            // Weapons catch up: the further this one lags behind your best other
            // weapon, the faster it rises, at most double.
            if (System.Array.IndexOf(Weapons, skillType) >= 0)
            {
                float best = 0f;
                foreach (var other in Weapons)
                    if (other != skillType) best = Mathf.Max(best, RawLevel(player, other));
                // For example, with the best other weapon at 50 and this one at 20, the gain is
                // x1.3. A lag of 100 or more gives the full x2.
                if (best > level) times *= 1f + Mathf.Clamp01((best - level) / 100f);
            }
            // Being rested adds a little more.
            if (player.GetSEMan() != null && player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectRested))
                times *= RestedTimes;
            return times;
        }
        // The profession rule, applied to one raise. A skill that is no profession, one
        // still below the cap, or one already chosen raises exactly as before. Past the
        // cap it is taken up while a slot is free, and stopped once none is.
        private static bool AllowedToRise(Player player, Skills.SkillType skillType, float level)
        {
            // Only a listed skill that is not yet chosen and has reached the cap is checked any
            // further.
            if (!IsProfession(skillType) || Chosen.Contains(skillType) || level < Cap) return true;
            // Only chosen skills still on the list use a slot. Removing a skill from the list
            // frees its slot without forgetting the choice.
            var taken = Chosen.Count(s => IsProfession(s));
            if (taken < Slots)
            {
                Chosen.Add(skillType);
                SaveChosen(player);
                player.Message(MessageHud.MessageType.Center,
                    Loc.T("pack_profession_taken", NameOf(skillType), taken + 1, Slots), 0, null);
                Plugin.Log.LogInfo("Professions: this character took up " + NameOf(skillType)
                    + " as a profession, " + (taken + 1) + " of " + Slots + ".");
                return true;
            }
            // The capped notice is shown once per skill until the character is reloaded or the
            // profession is forgotten.
            if (ToldCapped.Add(skillType))
                player.Message(MessageHud.MessageType.TopLeft,
                    Loc.T("pack_profession_capped", NameOf(skillType), Mathf.RoundToInt(Cap)), 0, null);
            // Returning false here makes the prefix skip the game's RaiseSkill, so the capped
            // skill gains nothing.
            return false;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "OnSkillLevelup")]
        private static void NewHigh(Player __instance, Skills.SkillType skill, float level)
        {
            // Peaks are only recorded while smart gain is on. Levels reached while it is off are
            // picked up by the seeding in Load.
            if (!SmartOn || __instance == null || __instance != Player.m_localPlayer) return;
            Load(__instance);
            Remember(skill, level, true);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static void Fresh(Player __instance)
        {
            if (__instance == Player.m_localPlayer)
            {
                // Clearing this forces a fresh read on every spawn, even for the same Player
                // object.
                _loadedFor = null;
                if (SmartOn || ProfessionsOn) Load(__instance);
            }
        }

        // Lists the character's professions, or lets it forget one it took up.
        internal static IEnumerable<string> Command(string[] args)
        {
            var player = Player.m_localPlayer;
            if (!ProfessionsOn)
            {
                yield return Loc.T("pack_profession_off");
                yield break;
            }
            if (player == null) { yield return Loc.T("pack_profession_noplayer"); yield break; }
            Load(player);
            ParseList();
            // Usage is "<command> forget <skill name>". args[0] is the command itself.
            if (args.Length >= 3 && string.Equals(args[1], "forget", StringComparison.OrdinalIgnoreCase))
            {
                // The rest of the arguments are rejoined, so skill names with spaces work.
                var wanted = string.Join(" ", args.Skip(2).ToArray());
                Skills.SkillType type;
                if (!Resolve(wanted, out type) || !Chosen.Contains(type))
                {
                    yield return Loc.T("pack_profession_notyours", wanted);
                    yield break;
                }
                Chosen.Remove(type);
                SaveChosen(player);
                ToldCapped.Remove(type);
                // A skill given up drops back to the cap.
                var skills = player.GetSkills();
                if (skills != null)
                    foreach (var s in skills.GetSkillList())
                        if (s != null && s.m_info != null && s.m_info.m_skill == type && s.m_level > Cap)
                        {
                            // The level drops to exactly the cap and progress toward the next
                            // level is cleared. Because the level is now not below the cap, the
                            // next raise goes through the profession check again, and the skill is
                            // taken straight back up if a slot is free.
                            s.m_level = Cap;
                            s.m_accumulator = 0f;
                        }
                Plugin.Log.LogInfo("Professions: this character gave up " + NameOf(type)
                    + " and it dropped to " + Mathf.RoundToInt(Cap) + ".");
                yield return Loc.T("pack_profession_forgot", NameOf(type), Mathf.RoundToInt(Cap));
                yield break;
            }
            // Lists every chosen profession, including any no longer on the configured list.
            var names = Chosen.Count == 0 ? Loc.T("pack_profession_none")
                : string.Join(", ", Chosen.Select(NameOf).ToArray());
            yield return Loc.T("pack_profession_list", names, Chosen.Count, Slots,
                string.Join(", ", Listed.Values.ToArray()), Mathf.RoundToInt(Cap));
        }
    }
}
