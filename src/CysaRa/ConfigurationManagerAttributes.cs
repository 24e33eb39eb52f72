/*
 * Carries a display name and a visibility flag stored in a setting's description tags; Hidden
 * reports true only when one such tag sets Browsable to false.
 */
using BepInEx.Configuration;

namespace CysaRa
{
    internal sealed class ConfigurationManagerAttributes
    {
        public string DispName;
        public bool? Browsable;

        internal static bool Hidden(ConfigEntryBase entry)
        {
            var tags = entry?.Description?.Tags;
            if (tags == null) return false;
            foreach (var tag in tags)
            {
                if (tag is ConfigurationManagerAttributes a && a.Browsable == false) return true;
            }
            return false;
        }
    }
}
