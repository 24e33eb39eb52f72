// The plug-in's own TreeRegionDef, written from its users: one homeland on the tree's map.
namespace CysaRa.Content
{
    /// <summary>
    /// A homeland of the upgrade tree: its id, the start node it grows from, its name, gloss and
    /// blurb (text keys or words), its rune and its colour as written in the tree file.
    /// </summary>
    internal sealed class TreeRegionDef
    {
        internal string Id;
        internal string Start;
        internal string Name;
        internal string Gloss;
        internal string Blurb;
        internal string Rune;
        internal string Colour;
    }
}
