// A small working replacement of the modding library Jotunn: an item conversion named by prefab names, for the station it names.
namespace Jotunn.Configs
{
    public abstract class ConversionConfig
    {
        internal string Station { get; set; }

        public string FromItem { get; set; }

        public string ToItem { get; set; }
    }

    public class FermenterConversionConfig : ConversionConfig
    {
        public int ProducedItems { get; set; } = 6;

        public FermenterConversionConfig()
        {
            Station = "fermenter";
        }
    }
}
