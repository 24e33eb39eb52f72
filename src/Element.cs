// The plug-in's own Element, written from its users: the rune emitter's elements as the int numbers RuneEmit and RuneEmitMath pass around.
namespace CysaRa.Content
{
    /// <summary>
    /// What a rune emitter or one of its parts gives off. RuneEmitMath returns these from int
    /// methods and RuneEmit takes them as int, so they are numbers: the contraption kinds of the
    /// emitter heads (ContraptionMath.Flame to Mirror), which RunePower.Bit reads; None (0) is no
    /// element.
    /// </summary>
    internal static class Element
    {
        internal const int None = 0;
        internal const int Fire = 23;
        internal const int Frost = 24;
        internal const int Spark = 25;
        internal const int Light = 26;
        internal const int Mirror = 27;
    }
}
