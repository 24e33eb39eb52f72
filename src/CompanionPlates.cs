using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// When the nameplates of our companions and of other tamed creatures
    /// show: as in the game, always while within reach, or never. Players and
    /// bosses are left to the game. A plate that is always shown has its
    /// hover timer held at zero, so it does not fade while the body is near.
    [HarmonyPatch]
    internal static class CompanionPlates
    {
        /// Both options are read each time they are asked.
        private const float AlwaysReach = 30f;
        /// <summary>
        /// These values are the indices of PlateChoices, so the two lists must stay in the same
        /// order.
        /// </summary>
        private const int AsInTheGame = 0;
        private const int Always = 1;
        private const int Hidden = 2;

        private static FieldInfo _huds;
        private static FieldInfo _hoverTimer;
        private static FieldInfo _character;
        private static bool _failed;

        private static int Mode(Character c)
        {
            // Players and bosses are always shown as the game decides.
            if (c == null || c.IsPlayer() || c.IsBoss())
            {
                return AsInTheGame;
            }
            if (c.m_group == "CysaRaCompanion")
            {
                return CompanionPrefs.PlateMode(CompanionPrefs.CompanionPlates);
            }
            if (c.IsTamed())
            {
                return CompanionPrefs.PlateMode(CompanionPrefs.TamePlates);
            }
            return AsInTheGame;
        }

        private static bool AnyChosen()
        {
            return CompanionPrefs.PlateMode(CompanionPrefs.CompanionPlates) != AsInTheGame
                || CompanionPrefs.PlateMode(CompanionPrefs.TamePlates) != AsInTheGame;
        }

        /// Hidden always hides; always shown adds a plate the game would not
        /// show, within reach of the local player.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(EnemyHud), "TestShow")]
        private static void Choose(Character c, ref bool __result)
        {
            // With both options left as in the game, the patch does nothing.
            if (c == null || !AnyChosen())
            {
                return;
            }
            int mode = Mode(c);
            if (mode == Hidden)
            {
                __result = false;
                return;
            }
            // Compared as squared distances, so no square root is needed; 30 becomes 900.
            if (mode == Always && !__result && Player.m_localPlayer != null
                && (c.transform.position - Player.m_localPlayer.transform.position).sqrMagnitude
                    < AlwaysReach * AlwaysReach)
            {
                __result = true;
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
        private static void KeepShown(EnemyHud __instance)
        {
            // After one reflection failure the patch stops for the rest of the session, and plates
            // behave as in the game.
            if (_failed || __instance == null || !AnyChosen())
            {
                return;
            }
            try
            {
                if (_huds == null)
                {
                    _huds = AccessTools.Field(typeof(EnemyHud), "m_huds");
                }
                // m_huds is read as a plain IDictionary, since its value type is not reachable
                // from here.
                IDictionary huds = _huds?.GetValue(__instance) as IDictionary;
                if (huds == null || huds.Count == 0)
                {
                    return;
                }
                foreach (object value in huds.Values)
                {
                    if (value == null)
                    {
                        continue;
                    }
                    // The field handles are looked up once, from the first entry, and used for
                    // every entry after.
                    if (_hoverTimer == null || _character == null)
                    {
                        Type t = value.GetType();
                        _hoverTimer = AccessTools.Field(t, "m_hoverTimer");
                        _character = AccessTools.Field(t, "m_character");
                        if (_hoverTimer == null || _character == null)
                        {
                            _failed = true;
                            return;
                        }
                    }
                    var c = _character.GetValue(value) as Character;
                    if (c != null && c != null && Mode(c) == Always)
                    {
                        // Holding the hover timer at zero stops the game from fading this plate
                        // out.
                        _hoverTimer.SetValue(value, 0f);
                    }
                }
            }
            catch (Exception e)
            {
                _failed = true;
                Plugin.Log.LogWarning("Companion nameplates could not keep the names up,"
                    + " so they show as in the game. " + e.Message);
            }
        }
    }
}
