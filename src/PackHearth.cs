/*
 * Forwards registration to HearthFloor and ticking to HearthStands and then HearthSnow, and lists
 * the rules for the other mods these hearth features stand aside for.
 */
namespace CysaRa.Content
{
    /// <summary>
    /// The hearth stands, the hearth floor and the snow settling under them, with the
    /// other mods they stand aside for.
    /// </summary>
    internal static class PackHearth
    {
        /// <summary>
        /// Empty; nothing is prepared before Register.
        /// </summary>
        internal static void Init() { }

        internal static void Register() { HearthFloor.Register(); }

        internal static void Tick()
        {
            // On every call the stands are ticked before the snow.
            HearthStands.Tick();
            HearthSnow.Tick();
        }

        /// <summary>
        /// Three rules, each under one mod id; the fire rule covers three production settings at
        /// once.
        /// </summary>
        internal static readonly StepAside.Rule[] Aside =
        {
            new StepAside.Rule("smooth_save", "smoother world saves",
                new[] { "6 - World/Smooth world saves" }, new[] { "Smoothbrain-SmoothSave" }, new[] { "smoothsave" }),
            new StepAside.Rule("zen_fires", "fires that burn any wood, need lighting and candles you refill",
                new[] { "5 - Production/Fires burn any wood", "5 - Production/Fires need lighting", "5 - Production/Refill candles" },
                new[] { "ZenDragon-ZenWorldSettings" }, new[] { "zenworldsettings" }),
            new StepAside.Rule("zen_stands", "swapping gear with item stands and armour stands",
                new[] { "3 - Building/Swap gear with stands" }, new[] { "ZenDragon-ZenItemStands" }, new[] { "zenitemstands" }),
        };
    }
}
