/*
 * Hooks the character importer into the game's life cycle: RPCs at game start, a per-frame tick
 * after ZNet.Update measured through Timing, a reset on ZNet.Shutdown, and a console command.
 * Around Skills.Load and Skills.Save, prefix and postfix pairs pass state through Harmony's
 * __state. The load prefix reads the package before the game does and hands what it found to
 * CharacterImport.Loaded. The save prefix records the package position before the game writes, and
 * CharacterImport.Saved receives it.
 */
using HarmonyLib;
using CysaRa.Content;
using System;
using System.Collections.Generic;

namespace CysaRa.Patches
{
    // Character import; the work is in Content/CharacterImport.cs.
    [HarmonyPatch]
    internal static class CharacterImportPatches
    {
        /// <summary>
        /// Set after the first failed tick, so later failures are not logged; ticks keep running.
        /// </summary>
        private static bool _tickFailed;

        // The RPCs are registered each time a game starts.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Game), nameof(Game.Start))]
        private static void RegisterImportRpcs()
        {
            CharacterImport.RegisterRpcs();
        }

        // Once a frame, after ZNet.Update. A failure is logged once.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Update))]
        private static void ImportTick()
        {
            // The time is added in finally, so a tick that throws is still counted.
            long ticks = Timing.Begin();
            try
            {
                CharacterImport.Tick();
                CharacterImportPanel.Tick();
            }
            catch (Exception error)
            {
                if (!_tickFailed)
                {
                    _tickFailed = true;
                    Plugin.Log.LogError("The character importer tripped up on its tick. The rest keep going. " + error);
                }
            }
            finally
            {
                Timing.Add(ImportTickTiming, ticks);
            }
        }

        /// <summary>
        /// A static initialiser registers this part once, before ImportTick first reads it, even
        /// though it is declared below.
        /// </summary>
        private static readonly int ImportTickTiming = Timing.Part("The character importer after ZNet.Update");

        // Leaving the session ends any import in progress.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        private static void ForgetImports()
        {
            CharacterImportPanel.Close();
            CharacterImport.Reset();
        }

        // Skills saved by mods that are not loaded are noted when a character is
        // loaded and written back when it is saved.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Skills), nameof(Skills.Load))]
        private static void PeekSkills(ZPackage pkg, out List<CharacterImport.Orphan> __state)
        {
            // __state is set to null first, so the out parameter is assigned even when Peek
            // throws; the postfix then receives null.
            __state = null;
            try { __state = CharacterImport.Peek(pkg); }
            catch (Exception error) { Plugin.Log.LogDebug("Character importer: could not look at the saved skills: " + error.Message); }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Skills), nameof(Skills.Load))]
        private static void KeepOrphans(Skills __instance, List<CharacterImport.Orphan> __state)
        {
            try { CharacterImport.Loaded(__instance, __state); }
            catch (Exception error) { Plugin.Log.LogDebug("Character importer: could not note the skills of mods that are not loaded: " + error.Message); }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Skills), nameof(Skills.Save))]
        private static void MarkSkills(ZPackage pkg, out int __state)
        {
            // Position is read before the original writes. A null package is recorded as -1.
            __state = pkg != null ? pkg.GetPos() : -1;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Skills), nameof(Skills.Save))]
        private static void SaveOrphans(Skills __instance, ZPackage pkg, int __state)
        {
            CharacterImport.Saved(__instance, pkg, __state);
        }

        // The console command; the work lives in the class.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
        private static void AddCommand()
        {
            try
            {
                new Terminal.ConsoleCommand("mp_import", Loc.T("importer_help"), delegate(Terminal.ConsoleEventArgs args)
                {
                    // A null Args becomes an empty array, and the first entry is dropped. Example:
                    // Args {"mp_import","a","b"} gives {"a","b"}, and an array of one or zero
                    // entries gives an empty one.
                    string[] values = args != null ? args.Args : null;
                    if (values == null) values = new string[0];
                    string[] words = values;
                    string[] rest = words.Length > 1 ? new string[words.Length - 1] : new string[0];
                    if (rest.Length != 0) Array.Copy(words, 1, rest, 0, rest.Length);
                    CharacterImport.Run(rest);
                });
            }
            catch (Exception error)
            {
                // A failure here costs only the command; the rest of InitTerminal's postfixes are
                // unaffected.
                Plugin.Log.LogWarning("The mp_import command could not be added: " + error.Message);
            }
        }
    }
}
