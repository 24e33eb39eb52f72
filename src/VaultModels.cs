/*
 * Holds a vault manifest as plain data: header strings, typed bundle entries, and legends, gear
 * and sets kept as loosely typed string-keyed dictionaries.
 */
using System.Collections.Generic;

namespace CysaRa.Content;

/// <summary>
/// One bundle on the vault's shelf.
/// </summary>
internal sealed class VaultBundle
{
    internal string Name;
    internal string File;
    internal string Sha;
    internal long Size;
}

/// <summary>
/// What the vault's manifest says.
/// </summary>
internal sealed class VaultManifest
{
    internal int Version;
    internal string Published = "";
    internal string Source = "";
    internal string Text = "";
    internal string Key = "";
    /// <summary>
    /// The lists are readonly and start empty, so they are filled in place and are never null.
    /// </summary>
    internal readonly List<Dictionary<string, object>> Legends = new List<Dictionary<string, object>>();
    internal readonly List<VaultBundle> Bundles = new List<VaultBundle>();
    internal readonly List<Dictionary<string, object>> Gear = new List<Dictionary<string, object>>();
    internal readonly List<Dictionary<string, object>> Sets = new List<Dictionary<string, object>>();
}
