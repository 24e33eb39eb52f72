using UnityEngine;

namespace CysaRa.Content;

// Which fires the night's tending may touch: timed ones that do not burn
// forever, and those marked as the hall's own.
internal static class HallLights
{
    internal const string OutKey = "MP_HallOut";

    /// <summary>
    /// A fire burning on infinite fuel never counts as timed, whatever FireKeeping says.
    /// </summary>
    internal static bool Timed(Fireplace fire)
    {
        return fire != null && !fire.m_infiniteFuel && FireKeeping.Timed(fire);
    }

    internal static bool Ours(Fireplace fire)
    {
        var view = fire != null ? fire.GetComponent<ZNetView>() : null;
        // The mark lives on the networked object, so every peer reads the same flag; an invalid
        // view counts as not ours.
        return view != null && view.IsValid() && view.GetZDO().GetBool(OutKey, false);
    }
}
