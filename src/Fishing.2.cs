namespace CysaRa.Content;

using System;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using UnityEngine;

/// <summary>
/// A fuller fishing game on top of the catching the game already has: what is worth catching
/// by place, season, weather and time of day, fishing spots, shoals, derbies and nets.
/// </summary>
[HarmonyPatch]
internal static class Fishing
{
    /// <summary>
    /// The on and off switch for the whole improvement, synced from the host.
    /// </summary>
    internal static Synced<bool> Enabled;

    /// <summary>
    /// The difficulty setting, synced from the host.
    /// </summary>
    internal static Synced<string> Difficulty;

    /// <summary>
    /// Whether the season and place rewards are switched on, synced from the host.
    /// </summary>
    internal static Synced<bool> Rewards;

    /// <summary>
    /// The key for the fishing journal.
    /// </summary>
    internal static ConfigEntry<KeyboardShortcut> JournalKey;

    /// <summary>
    /// How often a derby comes round, synced from the host.
    /// </summary>
    internal static Synced<int> DerbyEvery;

    /// <summary>
    /// Client-side only, unlike the synced options above.
    /// </summary>
    internal static ConfigEntry<bool> TapToReel;

    internal static ConfigEntry<bool> SteerAssist;

    /// <summary>
    /// Whether fishing's own recipes are offered, synced from the host.
    /// </summary>
    internal static Synced<bool> Recipes;

    /// <summary>
    /// The key <see cref="LivingWaterOn"/> resolves to once living water is in the build.
    /// </summary>
    internal const string LivingWaterKey = "0 - Features/Living Water";

    /// <summary>
    /// The bait that counts as the lure.
    /// </summary>
    internal const string Lure = "MP_LegendLure";

    /// <summary>
    /// Asked once water is registered, so Fishing does not name it itself.
    /// </summary>
    /// <remarks>
    /// Until water is in the build this falls back to reading the option's key instead.
    /// </remarks>
    internal static Func<bool> LivingWaterOn;

    /// <summary>
    /// Only flipped by the sea sub command, and only honoured solo or on the host.
    /// </summary>
    private static bool _seaTest;
    private static bool _warned;

    /// <summary>
    /// Whether the whole feature is on.
    /// </summary>
    internal static bool On => Enabled is { Value: true };

    /// <summary>
    /// What catching favours right now.
    /// </summary>
    internal static FishTune Tune => FishingTune.Now;

    /// <summary>
    /// Whether the season and place rewards are in play.
    /// </summary>
    internal static bool RewardsOn => On && Rewards is { Value: true };

    /// <summary>
    /// Whether the open sea counts as water for fishing right now.
    /// </summary>
    /// <remarks>
    /// Living water's own switch while it is in the build; the option's effective value when it
    /// is not.
    /// </remarks>
    internal static bool SeaOn
    {
        get
        {
            if (!On)
            {
                return false;
            }

            // The test switch only forces it in a solo session or for the host.
            if (_seaTest && !ConfigSync.RemoteSession && (ZNet.instance == null || ZNet.instance.IsServer()))
            {
                return true;
            }

            bool living;
            if (LivingWaterOn != null)
            {
                // A failing hook reads as no sea rather than breaking every caller.
                try { living = LivingWaterOn(); }
                catch
                {
                    living = false;
                }
            }
            else
            {
                // Without the hook this returns directly; the value compares as text, so anything
                // other than a case-insensitive "true" is off.
                return string.Equals(ConfigSync.EffectiveValue(LivingWaterKey), "true", StringComparison.OrdinalIgnoreCase);
            }

            return living;
        }
    }

    /// <summary>
    /// Registers what fishing adds to the game.
    /// </summary>
    internal static void Register()
    {
        FishingItems.Register();
    }

    /// <summary>
    /// What this place and time are, for deciding what is worth catching right now.
    /// </summary>
    internal static FishPlace PlaceAt(Vector3 at, Player player, string bait)
    {
        FishPlace where = new FishPlace();
        WorldGenerator world = WorldGenerator.instance;
        where.Biome = world != null ? world.GetBiome(at) : Heightmap.Biome.Meadows;

        // Measured from the solid ground where the zone system knows it, from the world
        // generator otherwise.
        float level = SeaLevel();
        // With no height source at all the ground is taken as 2 m under the surface, which makes
        // the place coast.
        float land = level - 2f;
        // 1000 is the height the solid-ground test is cast down from.
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out float solid, 1000))
        {
            land = solid;
        }
        else if (world != null)
        {
            land = world.GetHeight(at.x, at.z);
        }

        // Depth is the sea over the bottom.
        float depth = level - land;
        where.Sea = SeaOn;
        where.Deep = where.Biome == Heightmap.Biome.Ocean && depth >= 25f;
        where.Coast = !where.Deep;
        where.Spot = FishingSpots.InSpot(at);
        where.Lure = string.Equals(bait, Lure, StringComparison.Ordinal);
        where.Skill = player != null ? Mathf.Clamp01(player.GetSkillFactor(Skills.SkillType.Fishing)) : 0f;
        where.When = Now();
        where.Sky = Sky();
        where.Season = SeasonNow();
        where.Shoal = FishingShoal.Near(at);
        return where;
    }

    /// <summary>
    /// The running season, or none while the seasons mod is off.
    /// </summary>
    /// <remarks>
    /// Asked fresh each time rather than cached, because the season changes.
    /// </remarks>
    internal static FishSeason SeasonNow()
    {
        try
        {
            if (!Seasons.Active)
            {
                return FishSeason.Any;
            }

            // Any season the switch does not name, including one added later, falls to winter.
            switch (Seasons.Current)
            {
                case Seasons.Season.Spring: return FishSeason.Spring;
                case Seasons.Season.Summer: return FishSeason.Summer;
                case Seasons.Season.Autumn: return FishSeason.Autumn;
                default: return FishSeason.Winter;
            }
        }
        catch
        {
            // A failure reading the seasons mod counts as no season, the same as the mod being
            // off.
            return FishSeason.Any;
        }
    }

    /// <summary>
    /// The surface of the sea, wherever that test is done from.
    /// </summary>
    /// <remarks>
    /// One number, so every reading of "is there water here", "is this land" and "how deep"
    /// agrees: the game's water level plus the coastline's offset.
    /// </remarks>
    internal static float SeaLevel()
    {
        // Without a zone system the level is 30 plus the offset, so depth checks still give a
        // number during loading.
        return (ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f) + Coastline.Offset();
    }

    /// <summary>
    /// How deep the sea is here, wherever this is asked from.
    /// </summary>
    /// <remarks>
    /// Measured over the solid terrain where the zone system knows it, from the world generator
    /// otherwise.
    /// </remarks>
    internal static float Depth(Vector3 at)
    {
        float surface = SeaLevel();
        float land;
        // Solid height stands on whatever is built or placed; Seabed below asks for bare ground
        // instead.
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out land, 1000))
        {
            return surface - land;
        }

        WorldGenerator world = WorldGenerator.instance;
        // With no height source the depth is 0, which fails every minimum-depth test.
        return world != null ? surface - world.GetHeight(at.x, at.z) : 0f;
    }

    /// <summary>
    /// How deep the sea is over the ground itself - for what will settle on it rather than for
    /// what swims.
    /// </summary>
    internal static float Seabed(Vector3 at)
    {
        float surface = SeaLevel();
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out float bed))
        {
            return surface - bed;
        }

        WorldGenerator world = WorldGenerator.instance;
        return world != null ? surface - world.GetHeight(at.x, at.z) : 0f;
    }

    /// <summary>
    /// The time of day, from what the environment system says it is.
    /// </summary>
    internal static FishWhen Now()
    {
        FishWhen when = FishWhen.Any;
        if (EnvMan.instance == null)
        {
            // With no environment yet, it is day with no turn, never Any.
            return FishWhen.Day;
        }

        float t = EnvMan.instance.GetDayFraction();
        // Dawn and dusk windows of the day fraction: 0.2 to 0.32 and 0.68 to 0.8, both ends
        // excluded.
        if ((t > 0.2f && t < 0.32f) || (t > 0.68f && t < 0.8f))
        {
            when |= FishWhen.Turn;
        }

        when |= EnvMan.IsNight() ? FishWhen.Night : FishWhen.Day;
        return when;
    }

    /// <summary>
    /// What the sky is doing, from the weather that is here now.
    /// </summary>
    internal static FishSky Sky()
    {
        EnvSetup env = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment() : null;
        if (env == null)
        {
            return FishSky.Clear;
        }

        // Weather is recognised by words in its name, so a renamed environment loses its storm,
        // fog or snow tag.
        string name = env.m_name ?? "";
        FishSky sky = FishSky.Any;
        if (env.m_isWet)
        {
            sky |= FishSky.Rain;
        }

        if (name.IndexOf("Storm", StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("Thunder", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            sky |= FishSky.Storm;
        }

        if (name.IndexOf("Mist", StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("Fog", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            sky |= FishSky.Fog;
        }

        if (name.IndexOf("Snow", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            sky |= FishSky.Snow;
        }

        // No flag matched means clear, so callers never get Any from here.
        return sky == 0 ? FishSky.Clear : sky;
    }

    /// <summary>
    /// Plays a prefab's sound where the thing is.
    /// </summary>
    /// <remarks>
    /// Each fishing sound is its own small prefab, spawned locally. Nothing is played on a
    /// headless server.
    /// </remarks>
    internal static void Sound(string name, Vector3 at, float volume = 1f)
    {
        if (string.IsNullOrEmpty(name) || ZNetScene.instance == null || Jotunn.Managers.GUIManager.IsHeadless())
        {
            return;
        }

        try
        {
            // A 6 s lifetime is given to the spawned sound.
            GameObject obj = BossFx.Local(name, at, Quaternion.identity, 6f, 1f);

            // The clip's own level is fixed per prefab; dimming means scaling what came out.
            if (obj != null && volume < 0.99f)
            {
                AudioSource[] sources = obj.GetComponentsInChildren<AudioSource>();
                for (int i = 0; i < sources.Length; i++)
                {
                    sources[i].volume *= volume;
                }
            }
        }
        catch (Exception ex)
        {
            Plugin.Detail("Fishing: a sound was skipped (" + ex.Message + ").");
        }
    }

    /// <summary>
    /// A small nudge of the camera, for the held line - never the whole screen.
    /// </summary>
    /// <remarks>
    /// The camera's own shake, kept small and aimed from where the thing is.
    /// </remarks>
    internal static void Nudge(Vector3 at, float strength)
    {
        if (GameCamera.instance != null)
        {
            // Strength is capped at 0.6 whatever the caller asks, so a fight never shakes the
            // whole screen.
            GameCamera.instance.AddShake(at, 6f, Mathf.Clamp(strength, 0f, 0.6f), false);
        }
    }

    /// <summary>
    /// The fishing console command and its sub commands.
    /// </summary>
    internal static void Command(string[] args, Action<string> print)
    {
        // Arg 0 is the command itself; a missing or empty sub command shows help.
        string sub = args != null && args.Length > 1 ? args[1].ToLowerInvariant() : "";
        Player player = Player.m_localPlayer;
        switch (sub)
        {
            case "sea":
                // The test switch only reaches the sea flag on the host, so clients are told
                // instead of toggling it.
                if (ConfigSync.RemoteSession || (ZNet.instance != null && !ZNet.instance.IsServer()))
                {
                    print(Loc.T("fish_cmd_sea_local"));
                    return;
                }

                _seaTest = !_seaTest;
                // Items are reapplied at once, since what the sea allows changes with the switch.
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
                if (player != null && AdminOrSolo())
                {
                    FishingItems.GiveKit(player);
                    print(Loc.T("fish_cmd_give"));
                }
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
                    // An unreadable or missing level gives a level 4 rod.
                    FishingRod.GiveUpgraded(player, args.Length > 2 && int.TryParse(args[2], out int level) ? level : 4);
                    print(Loc.T("fish_cmd_rod"));
                }
                return;
            default:
                print(Loc.T("fish_cmd_help"));
                print(Loc.T("fish_cmd_state", On ? "on" : "off", SeaOn ? "on" : "off", Tune.Name + (RewardsOn ? " +" : "")));
                return;
        }
    }

    /// <summary>
    /// Whether the local player may use the cheat-like sub commands: solo, host or admin.
    /// </summary>
    internal static bool AdminOrSolo()
    {
        // No network object means a solo world before connecting, so everything is allowed.
        return ZNet.instance == null || ZNet.instance.IsServer() || AdminPanel.LocalAdmin();
    }

    private static readonly int TickTiming = Timing.Part("Fishing after Player.Update");

    /// <summary>
    /// The update that has to run once per frame even when nothing is being caught.
    /// </summary>
    /// <remarks>
    /// Postfix on the local player's own update, timed as its own part.
    /// </remarks>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), "Update")]
    private static void AfterPlayerUpdate(Player __instance)
    {
        // Every player runs Update; only the local one drives fishing, so the work is not done per
        // remote player.
        if (__instance == null || __instance != Player.m_localPlayer)
        {
            return;
        }

        long started = Timing.Begin();
        try
        {
        // The journal ticks whether or not the feature is switched on.
        FishingJournal.Tick(__instance);

        // Checked after the journal so the journal key still works with the feature off.
        if (!On)
        {
            // What the screen shows leaves with the feature.
            FishingHud.Hide();
            return;
        }

        // The item values are applied again whenever the reward option changes.
        int rewards = RewardsOn ? 1 : 0;
        // Starts at -1 so the values are applied on the first tick whatever the option says.
        if (rewards != _rewardsSeen)
        {
            _rewardsSeen = rewards;
            FishingItems.ApplyValues();
        }

        FishingSpots.Tick(__instance);
        FishingShoal.Tick(__instance);
        FishingDerby.Tick(__instance);
        FishingBoats.Tick(__instance);
        FishingFight.Frame(__instance);
        }
        catch (Exception ex)
        {
            if (!_warned)
            {
                _warned = true;
                // Logged once per session; later faults in the tick are swallowed silently.
                Plugin.Log.LogWarning("Fishing tripped up on its tick. The game carries on and this is only logged once. " + ex);
            }
        }
        finally
        {
            // Timed in finally, so a throwing tick still records its cost.
            Timing.Add(TickTiming, started);
        }
    }

    private static int _rewardsSeen = -1;
}
