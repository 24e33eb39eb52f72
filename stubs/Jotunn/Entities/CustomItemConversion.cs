// A small working replacement of the modding library Jotunn: a conversion (smelting, fermenting, cooking) a plug-in adds to a station.
using Jotunn.Configs;
using Jotunn.Enums;

namespace Jotunn.Entities
{
    public class CustomItemConversion : CustomEntity
    {
        internal ConversionKind Type { get; }

        internal ConversionConfig Config { get; }

        public CustomItemConversion(ConversionConfig config)
        {
            Config = config;
            Type = ConversionKind.Fermenter;
        }

        public override string ToString()
        {
            return Config != null ? Config.FromItem + " -> " + Config.ToItem : base.ToString();
        }
    }
}
