using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Enums;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace CysaRa.Content
{
    // ---- Fishing ----------------------------------------------------------------------------
    //
    // This file is config, where a line is fishing, shared presentation, the console and the
    // per-frame tick; the numbers are FishingTune and the fight is FishingFight.
    [HarmonyPatch]
    internal static class Fishing
    {
        internal static Synced<bool> Enabled;
        internal static Synced<string> Difficulty;
        internal static Synced<bool> Rewards;
        internal static ConfigEntry<KeyboardShortcut> JournalKey;
        internal static Synced<int> DerbyEvery;
        internal static ConfigEntry<bool> TapToReel;
        internal static ConfigEntry<bool> SteerAssist;
        internal static Synced<bool> Recipes;

        // No compile-time reference to the Living Water feature; resolved at runtime, with the
        // config key as the fallback.
        internal static Func<bool> LivingWaterOn;
        internal const string LivingWaterKey = "0 - Features/Living Water";

        // The legendary lure's prefab name.
        internal const string Lure = "MP_LegendLure";

        private static bool _seaTest;
        private static bool _warned;
        private static readonly int TickTiming = Timing.Part("Fishing after Player.Update");
        private static int _rewardsSeen = -1;

        internal static bool On
        {
            get { return Enabled != null && Enabled.Value; }
        }

        // What the dials say right now.
        internal static FishTune Tune
        {
            get { return FishingTune.Now; }
        }

        // The session rule reads straight from the synced value.
        internal static bool RewardsOn
        {
            get { return On && Rewards != null && Rewards.Value; }
        }

        // The sea counts only where Living Water is on. A host or solo player may switch it on
        // for testing with the console command.
        internal static bool SeaOn
        {
            get
            {
                if (!On) return false;
                // The test switch is ignored in a remote session and only applies on a server or
                // without a network.
                if (_seaTest && !ConfigSync.RemoteSession)
                {
                    if (ZNet.instance == null || ZNet.instance.IsServer()) return true;
                }
                bool live;
                if (LivingWaterOn != null)
                {
                    // A throwing resolver counts as off rather than breaking every catch.
                    try { live = LivingWaterOn(); }
                    catch { live = false; }
                }
                else
                {
                    // Only the exact text "true" in any case counts; a missing value counts as
                    // off.
                    return string.Equals(ConfigSync.EffectiveValue(LivingWaterKey), "true",
                        StringComparison.OrdinalIgnoreCase);
                }
                return live;
            }
        }

        internal static void Register()
        {
            FishingItems.Register();
        }

        // ---- Where something is fishing ---------------------------------------------------

        internal static FishPlace PlaceAt(Vector3 at, Player player, string bait)
        {
            FishPlace place = new FishPlace();
            WorldGenerator wg = WorldGenerator.instance;
            // Without a world generator the biome is assumed to be Meadows.
            place.Biome = wg != null ? wg.GetBiome(at) : Heightmap.Biome.Meadows;
            float sea = SeaLevel();
            // The water depth where the line lies: the solid height if it can be read, else the
            // generator's height, else a shallow guess.
            float floor = sea - 2f;
            float found;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out found))
                floor = found;
            else if (wg != null) floor = wg.GetHeight(at.x, at.z);
            float depth = sea - floor;
            place.Sea = SeaOn;
            // Deep water needs both the Ocean or DeepNorth biome and at least 25 of depth;
            // everywhere else counts as coast.
            place.Deep = (place.Biome == Heightmap.Biome.Ocean || place.Biome == Heightmap.Biome.DeepNorth) && depth >= 25f;
            place.Coast = !place.Deep;
            place.Spot = FishingSpots.InSpot(at);
            place.Lure = string.Equals(bait, Lure, System.StringComparison.Ordinal);
            place.Skill = player != null
                ? Mathf.Clamp01(player.GetSkillFactor(Skills.SkillType.Fishing))
                : 0f;
            place.When = Now();
            place.Sky = Sky();
            // Seasons is a soft dependency: off, or absent, reads as any season.
            place.Season = SeasonNow();
            place.Shoal = FishingShoal.Near(at);
            return place;
        }

        // The season the world is in now; Any when Seasons is absent or off, so every caller
        // can pass what this returns without asking what is installed.
        internal static FishSeason SeasonNow()
        {
            try
            {
                if (!Seasons.Active) return FishSeason.Any;
                switch (Seasons.Current)
                {
                    case Seasons.Season.Spring: return FishSeason.Spring;
                    case Seasons.Season.Summer: return FishSeason.Summer;
                    case Seasons.Season.Autumn: return FishSeason.Autumn;
                    // Any season not listed, including any added later, is treated as winter.
                    default: return FishSeason.Winter;
                }
            }
            catch { return FishSeason.Any; }
        }

        internal static float SeaLevel()
        {
            float level = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            // The coastline offset moves every depth reading made from this sea level.
            return level + Coastline.Offset();
        }

        // Water depth at a point. Uses the solid height where that can be read, falling back to
        // the raw generator height where the probe misses.
        internal static float Depth(Vector3 at)
        {
            float sea = SeaLevel();
            float floor;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out floor))
                return sea - floor;
            WorldGenerator wg = WorldGenerator.instance;
            return wg != null ? sea - wg.GetHeight(at.x, at.z) : 0f;
        }

        internal static float Seabed(Vector3 at)
        {
            float sea = SeaLevel();
            float floor;
            // Unlike Depth, this measures to the ground height.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out floor))
                return sea - floor;
            WorldGenerator wg = WorldGenerator.instance;
            return wg != null ? sea - wg.GetHeight(at.x, at.z) : 0f;
        }

        internal static FishWhen Now()
        {
            FishWhen result = FishWhen.Any;
            // The day fraction from the game's own EnvMan: around dawn and dusk counts as the
            // turn of the day.
            if (EnvMan.instance == null) return FishWhen.Day;
            float frac = EnvMan.instance.GetDayFraction();
            // Fractions from 0.20 to 0.32 and from 0.68 to 0.80 count as the turn, roughly
            // 04:48-07:41 and 16:19-19:12 (0.2 × 24 = 4.8 h). Turn is added to Day or Night, not
            // used in their place.
            if (frac > 0.20f && frac < 0.32f || frac > 0.68f && frac < 0.80f)
                result |= FishWhen.Turn;
            result |= EnvMan.IsNight() ? FishWhen.Night : FishWhen.Day;
            return result;
        }

        internal static FishSky Sky()
        {
            EnvSetup env = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment() : null;
            // With no environment the sky is taken as clear.
            if (env == null) return FishSky.Clear;
            string name = env.m_name ?? "";
            FishSky sky = FishSky.Any;
            if (env.m_isWet) sky |= FishSky.Rain;
            if (name.IndexOf("Storm", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("Thunder", StringComparison.OrdinalIgnoreCase) >= 0)
                sky |= FishSky.Storm;
            if (name.IndexOf("Mist", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("Fog", StringComparison.OrdinalIgnoreCase) >= 0)
                sky |= FishSky.Fog;
            if (name.IndexOf("Snow", StringComparison.OrdinalIgnoreCase) >= 0) sky |= FishSky.Snow;
            // Several flags can combine, such as Rain with Storm; Clear is used only when none of
            // them matched.
            if (sky == FishSky.Any) sky = FishSky.Clear;
            return sky;
        }

        // ---- Presentation shared by the cast and the fight --------------------------------

        internal static void Sound(string name, Vector3 at, float volume = 1f)
        {
            // Headless servers make no sound.
            if (string.IsNullOrEmpty(name) || ZNetScene.instance == null || GUIManager.IsHeadless()) return;
            try
            {
                GameObject obj = BossFx.Local(name, at, Quaternion.identity, 6f, 1f);
                // Only quieter sounds are scaled; a volume near 1 keeps the prefab's levels.
                if (obj != null && volume < 0.99f)
                {
                    AudioSource[] sources = obj.GetComponentsInChildren<AudioSource>();
                    for (int i = 0; i < sources.Length; i++) sources[i].volume *= volume;
                }
            }
            catch (Exception e) { Plugin.Detail("Fishing: a sound was skipped (" + e.Message + ")."); }
        }

        internal static void Nudge(Vector3 at, float strength)
        {
            if (GameCamera.instance != null)
                GameCamera.instance.AddShake(at, 6f, Mathf.Clamp(strength, 0f, 0.6f), false);
        }

        // ---- The console -------------------------------------------------------------------

        internal static void Command(string[] args, Action<string> print)
        {
            // args[0] is the command itself; the verb is the second argument, and when it is
            // missing the help is shown.
            string verb = args != null && args.Length > 1 ? args[1].ToLowerInvariant() : "";
            Player player = Player.m_localPlayer;
            switch (verb)
            {
                case "sea":
                    // Test sea may be switched only by the one who decides the session, so clients
                    // cannot change what counts as sea.
                    if (ConfigSync.RemoteSession || (ZNet.instance != null && !ZNet.instance.IsServer()))
                    { print(Loc.T("fish_cmd_sea_local")); return; }
                    _seaTest = !_seaTest;
                    // Items are applied again because their values depend on whether the sea is
                    // on.
                    FishingItems.Apply();
                    print(Loc.T(_seaTest ? "fish_cmd_sea_on" : "fish_cmd_sea_off"));
                    return;
                case "spot":
                    if (player != null && AdminOrSolo())
                    {
                        FishingSpots.ForceNear(player.transform.position + player.transform.forward * 12f);
                        print(Loc.T("fish_cmd_spot"));
                    }
                    return;
                case "give":
                    if (player != null && AdminOrSolo()) { FishingItems.GiveKit(player); print(Loc.T("fish_cmd_give")); }
                    return;
                case "journal":
                    FishingJournal.Open();
                    return;
                case "derby":
                    FishingDerby.Command(args.Length > 2 ? args[2].ToLowerInvariant() : "", print);
                    return;
                case "shoal":
                    if (player != null && AdminOrSolo())
                    {
                        FishingShoal.Start(player.transform.position + player.transform.forward * 10f);
                        print(Loc.T("fish_cmd_shoal"));
                    }
                    return;
                case "rod":
                    if (player != null && AdminOrSolo())
                    {
                        int tier;
                        // With no tier, or a tier that cannot be read, tier 4 is used.
                        FishingRod.GiveUpgraded(player, args.Length > 2 && int.TryParse(args[2], out tier) ? tier : 4);
                        print(Loc.T("fish_cmd_rod"));
                    }
                    return;
                default:
                    print(Loc.T("fish_cmd_help"));
                    print(Loc.T("fish_cmd_state", On ? "on" : "off", SeaOn ? "on" : "off", Tune.Name + (RewardsOn ? " +" : "")));
                    return;
            }
        }

        internal static bool AdminOrSolo()
        {
            // Without a network the player counts as solo.
            return ZNet.instance == null || ZNet.instance.IsServer() || AdminPanel.LocalAdmin();
        }

        // ---- The tick ----------------------------------------------------------------------
        //
        // After Player.Update, for the local player only.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "Update")]
        private static void AfterPlayerUpdate(Player __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer) return;
            long started = Timing.Begin();
            try
            {
                FishingJournal.Tick(__instance);
                // The journal still ticks while fishing is off, so it can be opened.
                if (!On) { FishingHud.Hide(); return; }
                // The reward values follow the session's rule, so a turn of it in either
                // direction takes effect on the next frame.
                int rewards = RewardsOn ? 1 : 0;
                if (rewards != _rewardsSeen) { _rewardsSeen = rewards; FishingItems.ApplyValues(); }
                FishingSpots.Tick(__instance);
                FishingShoal.Tick(__instance);
                FishingDerby.Tick(__instance);
                FishingBoats.Tick(__instance);
                FishingFight.Frame(__instance);
            }
            catch (Exception e)
            {
                // Only the first failure is logged; later ones are still caught every frame but
                // not logged.
                if (!_warned) { _warned = true; Plugin.Log.LogWarning("Fishing tripped up on its tick. The game carries on and this is only logged once. " + e); }
            }
            finally { Timing.Add(TickTiming, started); }
        }
    }
}
