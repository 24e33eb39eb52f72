// The plug-in's own Element, written from its users: the rune emitter's elements as the int numbers RuneEmit and RuneEmitMath pass around.
namespace CysaRa.Content
{
    /// <summary>
    /// What a rune emitter or one of its parts gives off. RuneEmitMath returns these from int
    /// methods and RuneEmit takes them as int, so they are numbers; None (0) is no element.
    /// </summary>
    internal static class Element
    {
        internal const int None = 0;
        internal const int Fire = 1;
        internal const int Frost = 2;
        internal const int Spark = 3;
        internal const int Light = 4;
        internal const int Mirror = 5;
    }
}
