/*
 * Blocks hits from the stone pickaxe on a fixed set of ore and special rock prefabs while the
 * stone-and-antler pickaxe setting is on. Three Harmony prefixes on the Damage methods of
 * Destructible, MineRock and MineRock5 all go through Refused. Returning false from a prefix skips
 * the game's Damage, so the hit has no effect, and the local player gets a centre message the
 * first time.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    [HarmonyPatch]
    internal static class StonePickaxeLimit
    {
        private const string Tool="PickaxeStone";

        /// <summary>
        /// Matched against the target's prefab name exactly and case-sensitively; any name not
        /// listed is mined normally.
        /// </summary>
        private static readonly HashSet<string> Ore=new HashSet<string>
        {
            "MineRock_Copper", "rock4_copper", "rock4_copper_frac", "MineRock_Tin",
            "MineRock_Obsidian", "MineRock_Iron", "MineRock_Meteorite",

            "mudpile", "mudpile_frac", "mudpile2", "mudpile2_frac", "mudpile_old", "mudpile_beacon",

            "silvervein", "silvervein_frac", "rock3_silver", "rock3_silver_frac",
            "goldvein", "goldvein_frac",

            "LeviathanLava",
            "giant_arm", "giant_brain", "giant_brain_frac", "giant_ribs", "giant_ribs_frac",
            "giant_skull", "giant_skull_frac",
            "giant_helmet1", "giant_helmet1_destruction", "giant_helmet2", "giant_helmet2_destruction",
            "giant_sword1", "giant_sword1_destruction", "giant_sword2", "giant_sword2_destruction"
        };

        /// <summary>
        /// Set after the first message, so the player is told only once while the game runs.
        /// </summary>
        private static bool _told;

        private static bool On
        {
            get { return Recipes.StoneAndAntlerPickaxes!=null && Recipes.StoneAndAntlerPickaxes.Value; }
        }

        /// <summary>
        /// Recognised by the name of its drop prefab; null items or items without one never match.
        /// </summary>
        private static bool IsStonePickaxe(ItemDrop.ItemData tool)
        {
            GameObject prefab=tool!=null?tool.m_dropPrefab:null;
            return prefab!=null && prefab.name==Tool;
        }

        /// <summary>
        /// Same test as Refused, but taken from the tool directly, without logging or messaging.
        /// </summary>
        internal static bool Refuses(ItemDrop.ItemData tool, Component target)
        {
            if(!On || target==null || !IsStonePickaxe(tool))return false;

            return Ore.Contains(Utils.GetPrefabName(target.gameObject));
        }

        private static bool Refused(Component target, HitData hit)
        {
            if(!On || target==null || hit==null)return false;

            // Only humanoid attackers count, and the check uses the weapon they currently hold.
            Humanoid attacker=hit.GetAttacker() as Humanoid;
            if(attacker==null || !IsStonePickaxe(attacker.GetCurrentWeapon()))return false;

            string name=Utils.GetPrefabName(target.gameObject);
            if(!Ore.Contains(name))return false;

            Plugin.Detail("A stone pickaxe was swung at "+name+" and the hit was turned away, because the stone pickaxe only breaks stone.");

            if(attacker==Player.m_localPlayer)Tell(Player.m_localPlayer);
            return true;
        }

        private static void Tell(Player player)
        {
            if(_told || player==null)return;

            _told=true;
            player.Message(MessageHud.MessageType.Center, Loc.T("newest_stone_pickaxe_ore"));
            Plugin.Log.LogInfo("A stone pickaxe cannot mine ore, so that hit did nothing. Copper and tin still wait for the antler pickaxe.");
        }

        /// <summary>
        /// True lets Damage run; false skips it.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Destructible), "Damage")]
        private static bool StoneOnlyDestructible(Destructible __instance, HitData hit)
        {
            return !Refused(__instance, hit);
        }

        [HarmonyPrefix, HarmonyPatch(typeof(MineRock), "Damage")]
        private static bool StoneOnlyRock(MineRock __instance, HitData hit)
        {
            return !Refused(__instance, hit);
        }

        [HarmonyPrefix, HarmonyPatch(typeof(MineRock5), "Damage")]
        private static bool StoneOnlyBigRock(MineRock5 __instance, HitData hit)
        {
            return !Refused(__instance, hit);
        }
    }
}
