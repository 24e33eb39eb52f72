// The plug-in's own TreeStartDef, written from its users: one starting point on the tree's map.
namespace CysaRa.Content
{
    /// <summary>
    /// A place a character can start on the upgrade tree's map: its id, the homeland it sits in,
    /// its kind (which sets its drawn size) and where it is drawn.
    /// </summary>
    internal sealed class TreeStartDef
    {
        internal string Id;
        internal string Region;
        internal string Kind;
        internal float X;
        internal float Y;
    }
}
