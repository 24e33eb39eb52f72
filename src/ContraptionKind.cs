// The plug-in's own ContraptionKind, written from its users: the part numbers ContraptionRest tells apart.
namespace CysaRa.Content
{
    /// <summary>
    /// The numbers a contraption part carries in ContraptionPart.Kind for the parts that push or
    /// shoot, as Contraptions' table of parts numbers them.
    /// </summary>
    internal static class ContraptionKind
    {
        internal const int Rocket = 20;
        internal const int Cannon = 21;
        internal const int Head = 22;
    }
}
