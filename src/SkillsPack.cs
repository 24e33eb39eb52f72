// ---------------------------------------------------------------------------
// Nine extra skills: Ranching, Building, Tenacity, Endurance, Vitality,
// Exploration, Herbalist, Strength and Eitr. Each one rises and shows in the
// skills list only while its own setting is on.

using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Configs;
using UnityEngine;

namespace CysaRa.Content
{
    [HarmonyPatch]
    internal static class SkillsPack
    {
        internal static Skills.SkillType Ranching;
        internal static Skills.SkillType Building;
        internal static Skills.SkillType Tenacity;
        internal static Skills.SkillType Endurance;
        internal static Skills.SkillType Vitality;
        internal static Skills.SkillType Eitr;
        internal static Skills.SkillType Exploration;
        internal static Skills.SkillType Herbalist;
        internal static Skills.SkillType StrengthSkill;

        /// <summary>
        /// One registered skill with its switch, localisation key and candidate icon items, in
        /// order of preference.
        /// </summary>
        private sealed class Entry
        {
            public string Short;
            public string Key;
            public Func<bool> On;
            public string[] Icons;
            public Skills.SkillType Type;
        }
        private static readonly List<Entry> Entries = new List<Entry>();
        private static bool _registered;
        /// <summary>
        /// Starts at -1, so the first count is always logged.
        /// </summary>
        private static int _listed = -1;

        internal static void Register()
        {
            Ranching = Add("ranching", () => On(RanchingSkill.Enabled), "TrophyBoar", "Saddle", "CarrotSeeds");
            Building = Add("building", () => On(BuildingSkill.Enabled), "Hammer", "Wood");
            Tenacity = Add("tenacity", () => On(BodySkills.TenacityEnabled), "ShieldWood", "ArmorLeatherChest");
            Endurance = Add("endurance", () => On(BodySkills.EnduranceEnabled), "MeadStaminaMinor", "Raspberry");
            Vitality = Add("vitality", () => On(BodySkills.VitalityEnabled), "MeadHealthMinor", "Honey");
            Exploration = Add("exploration", () => On(ExplorationSkill.Enabled), "Wishbone", "TrophyDeer");
            Herbalist = Add("herbalist", () => On(Herbalism.Enabled), "Dandelion", "Thistle");
            StrengthSkill = Add("strength", () => On(BowStrength.Enabled), "SledgeIron", "SledgeStagbreaker", "Club");
            Eitr = Add("eitr", () => On(BodySkills.EitrEnabled), "MeadEitrMinor", "Sap", "StaffFireball");
            _registered = true;
            // Icons are set once the vanilla prefabs exist, and again whenever the
            // synced settings change.
            PrefabManager.OnVanillaPrefabsAvailable += SetIcons;
            ConfigSync.Changed += SetIcons;
            Plugin.Log.LogInfo("Skills pack ready: Ranching, Building, Tenacity, Endurance, Vitality, Exploration, "
                + "Herbalist, Strength and Eitr. Each one rises and shows in your skills list only while its own setting is on.");
        }

        /// <summary>
        /// A missing setting counts as off.
        /// </summary>
        private static bool On(Synced<bool> setting) { return setting != null && setting.Value; }

        private static Skills.SkillType Add(string shortName, Func<bool> on, params string[] icons)
        {
            var config = new SkillConfig
            {
                Identifier = "cysara." + shortName,
                Name = Loc.Token("pack_skill_" + shortName),
                Description = Loc.Token("pack_skill_" + shortName + "_desc"),
                IncreaseStep = 1f
            };
            // The skill type handed back by the skill manager is what the rest of the mod uses to
            // refer to this skill.
            var type = SkillManager.Instance.AddSkill(config);
            Entries.Add(new Entry { Short = shortName, Key = "pack_skill_" + shortName, On = on, Icons = icons, Type = type });
            return type;
        }

        /// <summary>
        /// A skill not in this pack, or None, is never hidden.
        /// </summary>
        internal static bool Hidden(Skills.SkillType skill)
        {
            if (skill == Skills.SkillType.None) return false;
            foreach (var e in Entries)
                if (e.Type == skill) return !e.On();
            return false;
        }

        // True once the pack is registered and the skill's own setting is on.
        internal static bool IsOn(Skills.SkillType skill)
        {
            return _registered && skill != Skills.SkillType.None && !Hidden(skill);
        }

        // The local player's factor in the skill, or zero while the skill is off.
        internal static float Factor(Skills.SkillType skill)
        {
            var player = Player.m_localPlayer;
            if (!IsOn(skill) || player == null) return 0f;
            // Held to 0..1 whatever the game reports.
            return Mathf.Clamp01(player.GetSkillFactor(skill));
        }

        // Raises the skill for the living local player, only while the skill is on.
        internal static void Raise(Skills.SkillType skill, float amount)
        {
            var player = Player.m_localPlayer;
            // Zero or negative amounts, skills that are off, and a dead or missing player all do
            // nothing.
            if (amount <= 0f || !IsOn(skill) || player == null || player.IsDead()) return;
            player.RaiseSkill(skill, amount);
        }

        // Hands every skill of this pack to the cheat registry, with its key and short name.
        internal static void AddCheats(Action<Skills.SkillType, string, string> add)
        {
            foreach (var e in Entries) add(e.Type, e.Key, e.Short);
        }

        // Gives every skill of this pack its icon: Building takes its own built icon when
        // there is one, every other skill the first of its items that has an icon.
        internal static void SetIcons()
        {
            if (!_registered) return;
            var player = Player.m_localPlayer;
            // m_skills is read through Traverse because it is not accessed as a public member
            // here. Without a player only the definitions get icons.
            var skills = player != null ? Traverse.Create(player).Field("m_skills").GetValue<Skills>() : null;
            foreach (var e in Entries)
            {
                Sprite icon = null;
                // Building only searches its item list when no built icon is available.
                if (e.Type == Building && Force(skills, e.Type, BuildingSkillIcon.Get())) continue;
                foreach (var name in e.Icons)
                {
                    icon = MidgardSkills.ItemIcon(name);
                    if (icon != null) break;
                }
                // Apply is called even when no item had an icon, in which case icon is null.
                MidgardSkills.Apply(skills, e.Type, icon);
            }
            ShowInSkillList(skills);
        }

        // True when the icon was forced on the skill's definition and on the player's copy of it.
        private static bool Force(Skills skills, Skills.SkillType type, Sprite icon)
        {
            if (icon == null || type == Skills.SkillType.None) return false;
            var def = SkillManager.Instance.GetSkill(type);
            if (def != null) def.m_icon = icon;
            if (skills != null)
                foreach (var d in skills.m_skills)
                    if (d != null && d.m_skill == type) d.m_icon = icon;
            return true;
        }

        // Asks the player's skills for every skill of this pack whose setting is on, and
        // logs how many are in the list whenever that number changes.
        private static void ShowInSkillList(Skills skills)
        {
            if (skills == null) return;
            var t = Traverse.Create(skills);
            int listed = 0;
            foreach (var e in Entries)
            {
                if (e.Type == Skills.SkillType.None || !e.On()) continue;
                // Calling GetSkill on the player's skills for each enabled skill is how it is
                // asked into the list. A failure only loses that one skill, and is logged at debug
                // level.
                try { if (t.Method("GetSkill", e.Type).GetValue() != null) listed++; }
                catch (Exception ex) { Plugin.Log.LogDebug("Could not put a skills pack skill in the skills list: " + ex.Message); }
            }
            if (listed != _listed) { _listed = listed; Plugin.Log.LogInfo("Skills pack skills in your skills list: " + listed + " of " + Entries.Count + "."); }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static void OnSpawned(Player __instance)
        {
            if (__instance == Player.m_localPlayer) SetIcons();
        }

        // ------ shared effect helpers ----------------------------------------

        // A fractional chance: the whole part always happens, the fraction is a roll.
        internal static void Chance(float bonus, Action once)
        {
            // A bonus of 2.3 runs the action twice, then a third time with a 30% chance. Zero or
            // less runs it never.
            if (bonus <= 0f) return;
            int always = Mathf.FloorToInt(bonus);
            float left = bonus - always;
            if (UnityEngine.Random.value < left) always++;
            for (int i = 0; i < always; i++) once();
        }

        // Extra loot: a percentage on top, with the fraction rolled.
        internal static int Extra(int amount, float bonus)
        {
            if (amount <= 0 || bonus <= 0f) return amount;
            // For example, 3 items at a bonus of 0.5 make 4.5, so 4 with a 50% chance of 5. The
            // result never exceeds 1000.
            float more = amount * (1f + bonus);
            int whole = Mathf.FloorToInt(more);
            if (UnityEngine.Random.value < (more - whole)) whole++;
            return Mathf.Min(1000, whole);
        }
    }
}
