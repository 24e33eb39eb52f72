// The plug-in's own settings helpers for Plugin, written from the Bind methods in the other Plugin pieces.
using System;
using BepInEx;
using BepInEx.Configuration;

namespace CysaRa
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Binds every pack of settings into cysara.cfg. Awake calls it once, with automatic saving
        /// off, before anything reads a setting.
        /// </summary>
        private void BindSettings()
        {
            BindPluginSettings();
            BindWorldPack();
            BindPackDoors();
            BindPackWorld();
            BindPackMap();
            BindPackWards();
            BindPackCollectors();
            BindPackSkills();
            BindPackHearth();
            BindPackAccess();
            BindPackHall();
            BindPackBuildGuard();
            BindPackRuneWater();
            BindPackRunes();
            BindPackIncubator();
            BindPackRuneAir();
            BindPackHallow();
            BindPackRuneEmit();
            BindPackAutobuild();
            BindPackItemSafe();
            BindPackWorldTools();
            BindPackStability();
            BindPackAudulfr();
            BindPackUltrahand();
            BindPackOrphans();
            BindPackTraits1121();
            BindPackLootRarity();
            BindPackEnchanting();
            BindPackVillage();
            BindPackParties();
            BindPackGuilds();
            BindPackFeatures();
            BindPackBuildHelpers();
            BindPackCompass();
            BindPackAutoPins();
            BindPackWorld2();
            BindPackPlayerGear();
            BindPacks3();
            BindPacks4();
            BindPacks5();
            BindPacks6();
            BindPacks7();
        }

        /// <summary>
        /// A server setting: bound in the file and handed to ConfigSync, which lets the server's
        /// value win in multiplayer. Its vanilla value, the one that leaves the game as it is, is
        /// the default unless given.
        /// </summary>
        private Synced<T> Bind<T>(string section, string key, T value, string description)
        {
            return Bind(section, key, value, description, value);
        }

        private Synced<T> Bind<T>(string section, string key, T value, string description, T vanilla)
        {
            ConfigEntry<T> entry = Config.Bind(section, key, value, description);
            return ConfigSync.Register(entry, vanilla);
        }

        /// <summary>A server setting held between min and max.</summary>
        private Synced<T> Range<T>(string section, string key, T value, T min, T max, string description)
            where T : IComparable
        {
            ConfigEntry<T> entry = Config.Bind(section, key, value,
                new ConfigDescription(description, new AcceptableValueRange<T>(min, max)));
            return ConfigSync.Register(entry, value);
        }

        /// <summary>
        /// A server setting that is one of the words given. Its vanilla value is the default
        /// unless given.
        /// </summary>
        private Synced<string> Choice(string section, string key, string value, string[] choices, string description,
            string vanilla = null)
        {
            ConfigEntry<string> entry = Config.Bind(section, key, value,
                new ConfigDescription(description, new AcceptableValueList<string>(choices)));
            return ConfigSync.Register(entry, vanilla ?? value);
        }

        /// <summary>
        /// A player option: the player's own value, which follows the server's while the server
        /// controls player options, unless the player keeps it for themselves.
        /// </summary>
        private static PlayerOption<T> Own<T>(ConfigEntry<T> entry, T vanilla)
        {
            return ConfigSync.RegisterOption(entry, vanilla);
        }
    }
}
