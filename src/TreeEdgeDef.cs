// The plug-in's own TreeEdgeDef, written from its users: one drawn path on the tree's map.
namespace CysaRa.Content
{
    /// <summary>
    /// A path between two nodes on the upgrade tree's map. An arc is drawn round the centre
    /// (Cx, Cy) with radius R; otherwise the path is drawn straight.
    /// </summary>
    internal sealed class TreeEdgeDef
    {
        internal string A;
        internal string B;
        internal bool Arc;
        internal float Cx;
        internal float Cy;
        internal float R;
    }
}
