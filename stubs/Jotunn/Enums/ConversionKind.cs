// A small working replacement of the modding library Jotunn: the kinds of station an item conversion goes into.
namespace Jotunn.Enums
{
    public enum ConversionKind
    {
        Fermenter
    }
}
