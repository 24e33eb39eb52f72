// The plug-in's own enum HallAct, written from its users.

namespace CysaRa.Content
{
    /// <summary>
    /// The single act an errand from the hall board carries out.
    /// </summary>
    internal enum HallAct
    {
        Haul,
        Tidy,
        Collect,
        Light,
        PutOut,
        FuelFire,
        SmelterFuel,
        OvenFuel,
        Ore,
        CookAdd,
        CookTake,
        Feed,
        Repair
    }
}
