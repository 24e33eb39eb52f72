// The plug-in's per-frame tick list and start-up bookkeeping for Plugin, written from what Update, Awake and the other parts call.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using CysaRa.Content;
using UnityEngine;

namespace CysaRa
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>The dev build's name from the assembly's metadata, or empty for a release.</summary>
        internal static readonly string DevBuild = ReadDevBuild();

        /// <summary>Types whose Harmony patches failed this start, by name, in the order they failed.</summary>
        internal static readonly List<string> PatchFailures = new List<string>();

        /// <summary>Types whose tick threw once; each is logged only the first time.</summary>
        private static readonly HashSet<Type> BrokenTicks = new HashSet<Type>();

        /// <summary>The call sites Detail has already written once, by file and line.</summary>
        private static readonly Dictionary<string, HashSet<int>> DetailPlaces = new Dictionary<string, HashSet<int>>();

        /// <summary>Plain names for parts whose type name reads badly when split at capitals.</summary>
        private static readonly Dictionary<string, string> PartPlainNames = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "WorldPatches", "World settings" },
            { "StationPatches", "Crafting stations" },
            { "VitalsPatches", "Health, stamina and eitr" },
            { "QolTicks", "Quality of life pack" },
        };

        /// <summary>
        /// The boss settings that MigrateBossBalance moves from an old default to a new one, read
        /// with the same index as BossBalanceWas and BossBalanceNow. None of them is bound in this
        /// build, so the lists are empty and the migration only writes its note.
        /// </summary>
        private static readonly string[] BossBalanceKeys = new string[0];
        private static readonly float[] BossBalanceWas = new float[0];
        private static readonly float[] BossBalanceNow = new float[0];

        /// <summary>
        /// Notes of old switch-on migrations, each the note file's name and the setting it covered,
        /// written so an older build never switches the setting on again. None of the old builds'
        /// note names is known to this one, so the list is empty.
        /// </summary>
        private static readonly List<string[]> OldSwitchOns = new List<string[]>();

        /// <summary>Settings changed since the last frame, raised to listeners as one batch.</summary>
        private readonly List<ConfigEntryBase> _changedSettings = new List<ConfigEntryBase>();

        /// <summary>The batch being raised this frame, copied out of _changedSettings.</summary>
        private readonly List<ConfigEntryBase> _changedNow = new List<ConfigEntryBase>();

        /// <summary>Settings changed in game that may not have reached the file yet.</summary>
        private readonly HashSet<ConfigEntryBase> _unsaved = new HashSet<ConfigEntryBase>();

        private static float _nextStepAside;
        private static float _nextDiagnostics;

        private const string StepAsideName = "Step aside on its tick";
        private const string DiagnosticsName = "Diagnostics on its tick";
        private const string UiWatchName = "The windows on their tick";
        private const string SettingsPumpName = "Setting listeners on their tick";
        private const string HookGateName = "Hook gate on its tick";
        private const string AddonName = "Add-ons on their tick";

        /// <summary>
        /// Every part's tick, run once a frame in this order by TickAll, each on its own guard.
        /// The length must not change once timing has named them.
        /// </summary>
        private static readonly Action[] Ticks =
        {
            OtherMods.Check,
            PackDoors.Tick,
            PackWorld.Tick,
            PackMap.Tick,
            PackWards.Tick,
            PackCollectors.Tick,
            PackSkills.Tick,
            PackHearth.Tick,
            PieceDiscovery.Tick,
            MidgardSkills.Tick,
            AdminTools.Tick,
            ServerLimits.Tick,
            Diplomacy.ServerTick,
            Diplomacy.ClientTick,
            DiscordFeed.Tick,
            DoorAssist.Tick,
            BuildCamera.Tick,
            Excavation.Tick,
            GroundTools.Tick,
            GroundStore.Tick,
            WorldGrid.Tick,
            ZoneBorders.Tick,
            Content.Waterproofing.Tick,
            Plans.Tick,
            PlanHands.Tick,
            OreSupport.Tick,
            Content.WishboneFinder.Tick,
            MistControl.Tick,
            LowSpec.Tick,
            Content.HuntingGlow.Tick,
            Content.RarityGlow.Tick,
            AnimalLabels.Tick,
            CompanionPins.Tick,
            FactionMarkers.Tick,
            MapIcons.Tick,
            MapMarkers.Tick,
            SeaTopo.Tick,
            SharedChests.Tick,
            ShipPlatform.Tick,
            TrashAndRecycle.Tick,
            InventoryRows.Tick,
            UnderwaterSonar.Tick,
            ObliteratorPassives.Tick,
            Flashbang.Tick,
            LegendCharge.Tick,
            LegendForms.Tick,
            LegendRumours.Tick,
            StormwingPowers.Tick,
            DeathCounter.Tick,
            ClockHud.Tick,
            DiplomacyPanel.Tick,
            OldWorlds.Tick,
            RadialMenu.Tick,
            WorldPregen.Tick,
            HallowHunt.Tick,
        };

        /// <summary>Looks again, every five seconds, at which other mods the settings step aside for.</summary>
        private static void StepAsideCheck()
        {
            if (Time.unscaledTime < _nextStepAside) return;
            _nextStepAside = Time.unscaledTime + 5f;
            StepAside.Check();
        }

        /// <summary>Runs the diagnostics every 30 seconds; only a dedicated server writes its report.</summary>
        private static void DiagnosticsCheck()
        {
            if (Time.realtimeSinceStartup < _nextDiagnostics) return;
            _nextDiagnostics = Time.realtimeSinceStartup + 30f;
            Diagnostics.Tick();
        }

        /// <summary>The windows that follow their keys every frame: the admin panel, the guide and the ammo readout.</summary>
        private static void UiWatch()
        {
            AdminPanel.Tick();
            Guide.Tick();
            AmmoReadout.Tick();
        }

        /// <summary>Hands changed settings on to the listeners still waiting, within the frame budget.</summary>
        private static void SettingsPump()
        {
            ConfigSync.Pump();
        }

        /// <summary>Lets the hook gate follow its toggles and work through its queues.</summary>
        private static void HookGateTick()
        {
            HookGate.Tick();
        }

        /// <summary>Runs the callbacks that add-ons building on CysaRa registered.</summary>
        private static void AddonPump()
        {
            Api.MidgardApi.Pump();
        }

        /// <summary>
        /// The enchanting keys must not sit on a key that already moves items between the
        /// inventory and a chest (quick stack, store all, restock), or one press would do both. An
        /// enchanting key found on one of them is emptied, and the player is told to choose another.
        /// </summary>
        private void MoveEnchantKeysOffTransfer()
        {
            ConfigEntry<KeyboardShortcut>[] transfer = { QuickStackKey, StoreAllKey, RestockKey };
            ConfigEntry<KeyboardShortcut>[] enchant = { EnchantRerollKey, EnchantRaiseKey, EnchantCleanseKey, EnchantFocusKey };
            List<string> moved = new List<string>();
            foreach (ConfigEntry<KeyboardShortcut> key in enchant)
            {
                if (key == null || key.Value.MainKey == KeyCode.None) continue;
                foreach (ConfigEntry<KeyboardShortcut> taken in transfer)
                {
                    if (taken == null || !SameShortcut(key.Value, taken.Value)) continue;
                    key.Value = KeyboardShortcut.Empty;
                    moved.Add(key.Definition.Key + " (it was on " + taken.Definition.Key + ")");
                    break;
                }
            }
            if (moved.Count > 0)
                Log.LogWarning("These enchanting keys were on a key that already moves items, so they are empty now; choose another key for them: " + string.Join(", ", moved.ToArray()) + ".");
        }

        private static bool SameShortcut(KeyboardShortcut a, KeyboardShortcut b)
        {
            if (a.MainKey != b.MainKey) return false;
            HashSet<KeyCode> first = new HashSet<KeyCode>(a.Modifiers);
            return first.SetEquals(b.Modifiers);
        }
    }
}
