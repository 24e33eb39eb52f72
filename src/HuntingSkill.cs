using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    // A new skill the mod adds rather than one it restyles. It is registered at start-up, and every
    // patch asks Active rather than the setting, so it stops rising the moment the setting is off.
    [HarmonyPatch]
    internal static class HuntingSkill
    {
        // A quarter of a level's step for a bow hit on prey, a full step for the kill.
        private const float ShotXp = 0.25f;
        /// <summary>
        /// With IncreaseStep 1, a kill gives four times a single hit.
        /// </summary>
        private const float KillXp = 1f;

        internal static Skills.SkillType Hunting;
        private static bool _registered;

        // Checked at every use rather than once, because the server's value may arrive after start-up.
        internal static bool Active =>
            _registered && Plugin.HuntingSkillEnabled != null && Plugin.HuntingSkillEnabled.Value;

        // True for the Hunting skill while it is off, so it can be kept out of the skills list.
        internal static bool Hidden(Skills.SkillType skill)
        {
            // None is never hidden, even if Hunting is still None before registration.
            if (skill == Skills.SkillType.None) return false;
            return skill == Hunting && !Active;
        }

        internal static void Register()
        {
            Hunting = SkillManager.Instance.AddSkill(new SkillConfig
            {
                Identifier = "cysara.hunting",
                Name = Loc.Token("hunting_skill"),
                Description = Loc.Token("hunting_skill_desc"),
                IncreaseStep = 1f,
            });
            // Set only after AddSkill returns, so Active stays false if registration throws.
            _registered = true;
            // The icon is laid once the vanilla prefabs are available, and again on each spawn.
            PrefabManager.OnVanillaPrefabsAvailable += SetIcon;
            Plugin.Log.LogInfo("The Hunting skill is ready; it rises and shows up in your skills list while its setting is on.");
        }

        // The icon is the mod's own MP_HuntingSkill; bow and trophy icons stand in only if it does not
        // resolve.
        private static void SetIcon()
        {
            if (!_registered) return;
            Player player = Player.m_localPlayer;
            // m_skills is read through reflection; with no local player a null Skills is passed
            // on.
            Skills skills = player != null ? Traverse.Create(player).Field("m_skills").GetValue<Skills>() : null;
            MidgardSkills.Apply(skills, Hunting, Art.Sprite("MP_HuntingSkill")
                ?? MidgardSkills.ItemIcon("BowFineWood") ?? MidgardSkills.ItemIcon("Bow") ?? MidgardSkills.ItemIcon("TrophyDeer"));
        }

        // Everything else reads this rather than the skill, which stops being something there is a
        // number to ask about the moment it is off.
        internal static float Level(Player player)
        {
            if (!Active || player == null || Hunting == Skills.SkillType.None) return 0f;
            // Clamped to 0..1 so range, strength and yield maths never run past full rank.
            return Mathf.Clamp01(player.GetSkillFactor(Hunting));
        }

        // Prey is a wild animal: not a player, not tamed and not a boss.
        internal static bool IsPrey(Character creature)
        {
            if (creature == null || creature.IsPlayer() || creature.IsTamed() || creature.IsBoss()) return false;
            return IsAnimal(creature);
        }

        // An animal by its faction, by its controller (AnimalAI or Tameable), or by name from OtherPrey.
        internal static bool IsAnimal(Character creature)
        {
            if (creature == null || creature.IsPlayer()) return false;
            if (creature.GetFaction() == Character.Faction.AnimalsVeg) return true;
            if (creature.GetComponent<AnimalAI>() != null || creature.GetComponent<Tameable>() != null) return true;
            // Names are matched exactly and with case.
            return OtherPrey.Contains(Utils.GetPrefabName(creature.gameObject));
        }

        // A hit counts when it was dealt with a bow or a crossbow.
        private static bool FromABow(HitData hit) =>
            hit != null && (hit.m_skill == Skills.SkillType.Bows || hit.m_skill == Skills.SkillType.Crossbows);

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static void OnSpawned(Player __instance) => SetIcon();

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static void OnShot(Character __instance, HitData hit)
        {
            Player player = Player.m_localPlayer;
            // Prey already dead when the postfix runs is skipped, so the killing hit gives only
            // the kill's XP.
            if (!Active || player == null || player.IsDead() || hit == null || !FromABow(hit)) return;
            // Only hits credited to the local player count, so each client raises its own player's
            // skill.
            if (!GameAccess.ByLocal(hit, player) || !IsPrey(__instance) || __instance.IsDead()) return;
            player.RaiseSkill(Hunting, ShotXp);
        }

        // The last hit still names who landed the killing blow; a kill of prey by the local player
        // raises the skill.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static void OnKilled(Character __instance)
        {
            Player player = Player.m_localPlayer;
            // With the field missing, kills give nothing rather than failing.
            if (!Active || player == null || LastHit == null || !IsPrey(__instance)) return;
            HitData hit = LastHit(__instance);
            if (hit == null || !GameAccess.ByLocal(hit, player)) return;
            player.RaiseSkill(Hunting, KillXp);
        }

        private static readonly AccessTools.FieldRef<Character, HitData> LastHit =
            SafeAccess.FieldRef<Character, HitData>("m_lastHit");

        // Creatures counted as animals that the faction and controller checks miss.
        private static readonly HashSet<string> OtherPrey = new HashSet<string>(StringComparer.Ordinal)
        {
            "Neck", "Bjorn", "Moose", "Moose_calf", "Seal", "Seal_Pup",
        };
    }
}
