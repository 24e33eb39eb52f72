using BepInEx.Configuration;

namespace CysaRa
{
    /// <summary>
    /// The tag the configuration manager reads from a setting's description: the name it shows and
    /// whether it shows the setting at all.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        public string DispName;
        public bool? Browsable;

        /// <summary>Whether the setting carries a tag that hides it from the settings window.</summary>
        internal static bool Hidden(ConfigEntryBase entry)
        {
            // A null entry or description counts as not hidden.
            object[] tags = entry?.Description?.Tags;
            if (tags == null) return false;

            foreach (object tag in tags)
            {
                var attributes = tag as ConfigurationManagerAttributes;
                // Only an explicit false hides the setting; a null Browsable leaves it shown.
                if (attributes != null && attributes.Browsable == false) return true;
            }
            return false;
        }
    }
}
