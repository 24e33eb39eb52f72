// The plug-in's own HallowSettings, written from its users: the Hallow Hunt's server settings.
namespace CysaRa.Content
{
    /// <summary>
    /// The Hallow Hunt's settings, bound by Plugin.BindPackHallow and read by HallowHunt,
    /// HallowKing and HallowLoot, which fall back to their own defaults while one is null.
    /// </summary>
    internal static class HallowSettings
    {
        internal static Synced<bool> Enabled;
        internal static Synced<float> KingHealth;
        internal static Synced<float> KingDamage;
        internal static Synced<float> KingSize;
        internal static Synced<string> KingWeakTo;
        internal static Synced<string> KingResists;
        internal static Synced<bool> KingStages;
        internal static Synced<int> KingSecondStage;
        internal static Synced<int> KingThirdStage;
        internal static Synced<bool> KingRoots;
        internal static Synced<bool> KingMinions;
        internal static Synced<int> KingMinionLimit;
        internal static Synced<bool> Evernight;
        internal static Synced<float> PumpkinChance;
    }
}
