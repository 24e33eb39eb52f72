// Locked chests: a chest marked locked ("MP_ChestLocked" on its ZDO) is passed by stations, companions and the collectors, and by crafting when that switch is on.
namespace CysaRa.Content
{
    internal static class ChestLock
    {
        internal const string LockedKey = "MP_ChestLocked";

        internal static Synced<bool> Enabled;

        internal static bool On
        {
            get { return Enabled != null && Enabled.Value; }
        }

        // A chest counts as locked only while the feature is on; one with no network view never is.
        internal static bool Locked(Container chest)
        {
            if (!On || chest == null)
            {
                return false;
            }
            ZNetView view = CysaRa.Nearby.ViewOf(chest);
            return view != null && view.IsValid() && view.GetZDO().GetBool(LockedKey, false);
        }
    }
}
