// A small working replacement of the modding library Jotunn: a conversion (smelting, fermenting, cooking) a plug-in adds to a station.
using Jotunn.Configs;
using Jotunn.Enums;

namespace Jotunn.Entities
{
    public class CustomItemConversion : CustomEntity
    {
        public ConversionKind Type { get; }

        public ConversionConfig Config { get; }

        public CustomItemConversion(ConversionConfig config)
        {
            Config = config;
            if (config is FermenterConversionConfig) Type = ConversionKind.Fermenter;
            else if (config is CookingConversionConfig) Type = ConversionKind.CookingStation;
            else if (config is IncineratorConversionConfig) Type = ConversionKind.Incinerator;
            else Type = ConversionKind.Smelter;
        }

        public override string ToString()
        {
            return Config != null ? Config.FromItem + " -> " + Config.ToItem : base.ToString();
        }
    }
}
