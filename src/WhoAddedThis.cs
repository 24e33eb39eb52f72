using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Entities;
using Jotunn.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Which mod added a thing to the game, found once from what each mod has put in Valheim.
    ///
    /// Read in several ways, in this order:
    ///   - what Jotunn recorded each mod registering;
    ///   - the item, piece and creature lists each mod's manager libraries keep;
    ///   - the mod code on the thing, then on its parts;
    ///   - a mod whose own code names the thing;
    ///   - failing all of those, the asset bundle the thing was loaded from.
    /// A thing with none of these gets no extra tooltip line.
    /// </summary>
    internal static class WhoAddedThis
    {
        internal static PlayerOption<bool> Enabled;

        /// <summary>
        /// Prefab name, with any clone suffix removed, mapped to the name of the mod that added it.
        /// It is filled once by Look.
        /// </summary>
        private static readonly Dictionary<string, string> Owner = new Dictionary<string, string>();
        private static bool _looked;

        /// <summary>Component types found on the game's own prefabs that come from no game assembly.</summary>
        private static readonly HashSet<Type> AddedLater = new HashSet<Type>();

        internal static bool On => Enabled != null && Enabled.Value;

        /// <summary>The mod that added this, as it gives its own name, or nothing.</summary>
        internal static string Of(GameObject prefab)
        {
            if (prefab == null)
            {
                // An empty string means "no mod", so callers can test the length and never handle
                // null.
                return "";
            }

            Look();
            string name = Utils.GetPrefabName(prefab.name);
            // A thing that came with the game reads as the game's, even when some mod has made a
            // claim on it.
            return AdminPanel.CameWithGame(name) ? "" : Owner.TryGetValue(name, out string mod) ? mod : "";
        }

        /// <summary>The mod that added a thing, from nothing but its name.</summary>
        internal static string Traced(string name)
        {
            if (string.IsNullOrEmpty(name) || AdminPanel.CameWithGame(name))
            {
                return "";
            }

            Look();
            return Owner.TryGetValue(name, out string mod) ? mod : "";
        }

        /// <summary>Whether this component type was found on the game's own prefabs without coming from the game.</summary>
        internal static bool OnlyAddedLater(Type type)
        {
            if (type == null)
            {
                return false;
            }

            Look();
            return AddedLater.Contains(type);
        }

        private static void Look()
        {
            if (_looked)
            {
                return;
            }

            // Set before the work starts, so a failure partway through is not retried on every
            // tooltip.
            _looked = true;
            if (ZNetScene.instance == null)
            {
                // Before the scene exists there are no prefabs to read, so the lookup is left for
                // a later call to try.
                _looked = false;
                return;
            }

            // A thing that came with the game reads as the game's, whatever a mod later adds to it.
            int fromGame = 0;
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab != null && AdminPanel.CameWithGame(Utils.GetPrefabName(prefab.name)))
                {
                    fromGame++;
                    // Components on the game's own prefabs that the game has no class for.
                    foreach (MonoBehaviour m in prefab.GetComponents<MonoBehaviour>())
                    {
                        // A script type from a non-game assembly found on a game prefab was added
                        // to it by a mod. It is kept so it can be ignored as proof elsewhere.
                        if (m != null && !FromGame(m.GetType().Assembly))
                        {
                            AddedLater.Add(m.GetType());
                        }
                    }
                }
            }

            // Jotunn has kept which mod registered what.
            int fromRegistry = Registered();
            // The library that holds each mod's list of what it registered, where a mod carries one.
            int fromLibraries = FromLibraries();

            var byName = new Dictionary<string, string>();
            foreach (var entry in Chainloader.PluginInfos)
            {
                BaseUnityPlugin instance = entry.Value?.Instance;
                if (instance == null)
                {
                    continue;
                }

                string location = instance.GetType().Assembly.Location;
                if (string.IsNullOrEmpty(location))
                {
                    continue;
                }

                // Keyed by DLL file name without the extension. A later plugin in the same DLL
                // overwrites an earlier one.
                byName[Path.GetFileNameWithoutExtension(location)] = Named(entry.Value.Metadata);
            }

            int atPrefabs = 0;
            int atPieces = 0;
            // The names that are left, by their lower-case form.
            var leftOver = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null)
                {
                    continue;
                }

                string name = Utils.GetPrefabName(prefab.name);
                // Sources are tried in order, and whatever was found first is never replaced.
                if (Owner.ContainsKey(name) || AdminPanel.CameWithGame(name))
                {
                    continue;
                }

                // CysaRa starts the name of everything it adds with MP_.
                if (name.StartsWith("MP_", StringComparison.Ordinal))
                {
                    Owner[name] = "CysaRa";
                    atPrefabs++;
                    continue;
                }

                string assetMod = FromBundleOf(prefab, byName);
                if (assetMod.Length > 0)
                {
                    Owner[name] = assetMod;
                    atPieces++;
                }
                else
                {
                    // Keyed in lower case because asset bundle names come back in lower case,
                    // while the value keeps the prefab's real name.
                    leftOver[name.ToLowerInvariant()] = name;
                }
            }

            // The mod whose code is on the thing's parts.
            int fromPartModels = FromPartsInside(leftOver, byName);
            // A mod whose code carries the name of a thing it adds.
            int fromCode = FromNamesInCode(leftOver);
            // Asset bundles as a last resort, because a bundle may hold things from more than one mod.
            int fromAssets = FromBundles(leftOver);
            Plugin.Log.LogInfo(
                "Which mod added this: " + Owner.Count + " thing(s) were traced back to a mod, out of " + ZNetScene.instance.m_prefabs.Count + " in the world: " +
                fromRegistry + " from Jotunn's list of what each mod registered, " +
                fromLibraries + " from the item, piece and creature lists each mod keeps, " +
                atPrefabs + " by CysaRa's MP_ names, " +
                atPieces + " by the mod code on them, " +
                fromPartModels + " by the mod code on their model, " +
                fromCode + " by the one mod whose code names them, " +
                fromAssets + " by the asset bundle they were loaded from. " +
                fromGame + " came with Valheim and always stay Valheim's, whatever a mod adds to them later. Anything not traced came with the game or with a mod that leaves no mark on it, and its tooltip gets no extra line.");

            // Whatever is not traced.
            var missed = new List<string>();
            foreach (string name in leftOver.Values)
            {
                if (!Owner.ContainsKey(name))
                {
                    missed.Add(name);
                }
            }

            if (missed.Count > 0)
            {
                missed.Sort(StringComparer.Ordinal);
                // The log shows at most 40 of the names and then the count of the rest, so a big
                // modpack does not flood it.
                Plugin.Log.LogInfo("Which mod added this could not trace " + missed.Count + " thing(s) added after Valheim's own list, so their tooltips say nothing rather than guess: " + string.Join(", ", missed.GetRange(0, Math.Min(40, missed.Count)).ToArray()) + (missed.Count > 40 ? " and " + (missed.Count - 40) + " more" : ""));
            }
        }

        /// <summary>
        /// The one mod whose code is on the parts of a thing nothing else gave an answer for.
        /// </summary>
        /// <remarks>
        /// A component type that Valheim's own prefabs carry as well settles nothing, so those answers are taken back.
        /// Components of the game, and those the game's prefabs have been given since, are left out.
        /// </remarks>
        private static int FromPartsInside(Dictionary<string, string> wanted, Dictionary<string, string> byAssembly)
        {
            if (wanted.Count == 0 || ZNetScene.instance == null)
            {
                return 0;
            }

            // The class that settled each thing, and every class that did.
            var chosen = new Dictionary<string, Type>(StringComparer.Ordinal);
            var claimants = new HashSet<Type>();
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null)
                {
                    continue;
                }

                string name = Utils.GetPrefabName(prefab.name);
                // Only names that are still wanted and unclaimed. wanted is keyed by the
                // lower-case name.
                if (Owner.ContainsKey(name) || !wanted.ContainsKey(name.ToLowerInvariant()))
                {
                    continue;
                }

                // The mod whose code is on some part of the thing, but only when there is one mod.
                string mod = null;
                Type found = null;
                bool contested = false;
                foreach (MonoBehaviour m in prefab.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    // Only child objects are checked. The root's own scripts were already tried by
                    // FromBundleOf.
                    if (m == null || m.gameObject == prefab)
                    {
                        continue;
                    }

                    Type asType = m.GetType();
                    Assembly assembly = asType.Assembly;
                    if (assembly == null || FromGame(assembly) || AddedLater.Contains(asType))
                    {
                        continue;
                    }

                    string location = Path.GetFileNameWithoutExtension(assembly.Location);
                    if (string.IsNullOrEmpty(location) || !byAssembly.TryGetValue(location, out string who) || who.Length == 0)
                    {
                        continue;
                    }

                    if (mod == null)
                    {
                        mod = who;
                        found = asType;
                    }
                    else if (mod != who)
                    {
                        contested = true;
                        // Scripts from two different mods leave no single answer, so the thing is
                        // left unclaimed.
                        break;
                    }
                }

                if (mod != null && !contested)
                {
                    Owner[name] = mod;
                    chosen[name] = found;
                    claimants.Add(found);
                }
            }

            if (chosen.Count == 0)
            {
                return 0;
            }

            // Whatever Valheim's own prefabs carry as well settles nothing.
            var fromGame = new HashSet<Type>();
            // A second pass because a claiming type is only known once every thing has been
            // scanned. It checks the game prefabs only for those types.
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null || !AdminPanel.CameWithGame(Utils.GetPrefabName(prefab.name)))
                {
                    continue;
                }

                foreach (Type type in claimants)
                {
                    if (!fromGame.Contains(type) && prefab.GetComponentInChildren(type, true) != null)
                    {
                        fromGame.Add(type);
                    }
                }

                // Stops early once every claiming type has turned up on a game prefab.
                if (fromGame.Count == claimants.Count)
                {
                    break;
                }
            }

            int traced = 0;
            foreach (var pair in chosen)
            {
                if (fromGame.Contains(pair.Value))
                {
                    // Claims already written are taken back here, so this method only ever adds
                    // owners whose type is unique to mods.
                    Owner.Remove(pair.Key);
                }
                else
                {
                    traced++;
                }
            }

            return traced;
        }

        /// <summary>
        /// The mod whose code names a thing nothing else gave an answer for.
        /// Names found in more than one mod's code are left alone.
        /// </summary>
        private static int FromNamesInCode(Dictionary<string, string> wanted)
        {
            // Names shorter than four letters are too likely to turn up by chance.
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (string name in wanted.Values)
            {
                if (!Owner.ContainsKey(name) && name.Length >= 4)
                {
                    names.Add(name);
                }
            }

            if (names.Count == 0)
            {
                return 0;
            }

            var byAssembly = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (PluginInfo info in Chainloader.PluginInfos.Values)
                {
                    string location = info?.Location;
                    // CysaRa is skipped because it names game things in its own code, and
                    // every such name would be wrongly credited to it.
                    if (info?.Metadata == null || string.IsNullOrEmpty(location) || info.Metadata.GUID == "cysara")
                    {
                        continue;
                    }

                    // Two mods sharing one DLL read as one assembly, so what is on it answers for neither.
                    string named = Named(info.Metadata);
                    if (byAssembly.TryGetValue(location, out string claimed))
                    {
                        if (claimed != named)
                        {
                            // An empty string marks a DLL shared by different mods. It may still
                            // claim names, which are dropped at the end.
                            byAssembly[location] = "";
                        }
                    }
                    else
                    {
                        byAssembly[location] = named;
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Which mod added this could not read the mod list to look through their code: " + e.Message);
                return 0;
            }

            var claim = new Dictionary<string, string>(StringComparer.Ordinal);
            var shared = new HashSet<string>(StringComparer.Ordinal);
            foreach (var entry in byAssembly)
            {
                HashSet<string> mine;
                try
                {
                    mine = NamesIn.Read(entry.Key, names);
                }
                catch (Exception)
                {
                    // A DLL that cannot be read is passed over, and the other mods are still
                    // searched.
                    continue;
                }

                foreach (string name in mine)
                {
                    if (claim.TryGetValue(name, out string seen))
                    {
                        if (seen != entry.Value)
                        {
                            // Two different owners for one name means the name is too general to
                            // credit anyone.
                            shared.Add(name);
                        }
                    }
                    else
                    {
                        claim[name] = entry.Value;
                    }
                }
            }

            int traced = 0;
            foreach (var pair in claim)
            {
                // Shared names and names owned by a shared DLL are both skipped, and so is
                // anything an earlier pass has taken since.
                if (pair.Value.Length > 0 && !shared.Contains(pair.Key) && !Owner.ContainsKey(pair.Key))
                {
                    Owner[pair.Key] = pair.Value;
                    traced++;
                }
            }

            return traced;
        }

        /// <summary>What a mod calls itself.</summary>
        private static string Named(BepInPlugin meta) => meta == null ? "" : (meta.GUID == "cysara" ? "CysaRa" : meta.Name ?? "");

        private static void Claim(GameObject prefab, BepInPlugin meta)
        {
            string named = Named(meta);
            if (prefab != null && named.Length > 0 && !AdminPanel.CameWithGame(Utils.GetPrefabName(prefab.name)))
            {
                // This writes over an earlier claim, so when Jotunn records the same prefab twice,
                // the last claim wins.
                Owner[Utils.GetPrefabName(prefab.name)] = named;
            }
        }

        /// <summary>
        /// What a mod registered, through the item, piece and creature manager libraries it carries.
        /// Found by assembly, because two mods may share one assembly, and then it answers for neither.
        /// </summary>
        private static int FromLibraries()
        {
            var serving = new Dictionary<Assembly, string>();
            try
            {
                foreach (PluginInfo info in Chainloader.PluginInfos.Values)
                {
                    if (info?.Instance == null || info.Metadata == null)
                    {
                        continue;
                    }

                    Assembly assembly = info.Instance.GetType().Assembly;
                    // CysaRa is skipped because its own items are already credited through
                    // the MP_ names.
                    if (assembly == typeof(WhoAddedThis).Assembly)
                    {
                        continue;
                    }

                    // Two mods in one DLL write as one assembly, so what is on it answers for neither.
                    string mod = Named(info.Metadata);
                    if (serving.TryGetValue(assembly, out string seen))
                    {
                        if (seen != mod)
                        {
                            serving[assembly] = "";
                        }
                    }
                    else
                    {
                        serving[assembly] = mod;
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Which mod added this could not read the mod list to look at their item lists: " + e.Message);
                return 0;
            }

            int traced = 0;
            foreach (var entry in serving)
            {
                if (entry.Value.Length == 0)
                {
                    continue;
                }

                foreach (string lib in Libraries)
                {
                    try
                    {
                        // Each library type is looked up by name in the mod's own assembly,
                        // because every mod carries its own copy.
                        traced += FromLibrary(entry.Key.GetType(lib, false), entry.Value);
                    }
                    catch (Exception)
                    {
                        // A library that cannot be read is passed over.
                    }
                }
            }

            return traced;
        }

        private static int FromLibrary(Type type, string mod)
        {
            // An open generic type has no static fields that can be read, so it is skipped.
            if (type == null || type.ContainsGenericParameters)
            {
                return 0;
            }

            int traced = 0;
            foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                // Only static collections whose names contain "registered" count. A string is an
                // IEnumerable too, so it is ruled out.
                if (field.Name.IndexOf("registered", StringComparison.OrdinalIgnoreCase) < 0
                    || !typeof(IEnumerable).IsAssignableFrom(field.FieldType)
                    || field.FieldType == typeof(string))
                {
                    continue;
                }

                if (!(field.GetValue(null) is IEnumerable entries))
                {
                    continue;
                }

                int seen = 0;
                foreach (object entry in entries)
                {
                    // Reads at most 10000 entries from one list, so a huge or endless enumeration
                    // cannot stall the lookup.
                    if (++seen > 10000)
                    {
                        break;
                    }

                    GameObject prefab = PrefabOf(entry);
                    if (prefab == null)
                    {
                        continue;
                    }

                    string name = Utils.GetPrefabName(prefab.name);
                    if (name.Length > 0 && !Owner.ContainsKey(name) && !AdminPanel.CameWithGame(name))
                    {
                        Owner[name] = mod;
                        traced++;
                    }
                }
            }

            return traced;
        }

        /// <summary>The prefab inside a custom item or piece, which is a field of its own in some of these libraries and a property in others.</summary>
        private static GameObject PrefabOf(object entry)
        {
            if (entry == null)
            {
                return null;
            }

            if (entry is GameObject prefab)
            {
                return prefab;
            }

            Type type = entry.GetType();
            FieldInfo asField = type.GetField("Prefab", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (asField != null && typeof(GameObject).IsAssignableFrom(asField.FieldType))
            {
                return asField.GetValue(entry) as GameObject;
            }

            PropertyInfo asProperty = type.GetProperty("Prefab", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            return asProperty != null && asProperty.GetIndexParameters().Length == 0 && typeof(GameObject).IsAssignableFrom(asProperty.PropertyType) ? asProperty.GetValue(entry, null) as GameObject : null;
        }

        /// <summary>What Jotunn has recorded of who registered what.</summary>
        private static int Registered()
        {
            try
            {
                foreach (CustomItem item in ModRegistry.GetItems())
                {
                    if (item != null)
                    {
                        Claim(item.ItemPrefab, item.SourceMod);
                    }
                }

                foreach (CustomPiece piece in ModRegistry.GetPieces())
                {
                    if (piece != null)
                    {
                        Claim(piece.PiecePrefab, piece.SourceMod);
                    }
                }

                foreach (CustomPrefab prefab in ModRegistry.GetPrefabs())
                {
                    // Items and pieces come first. A plain prefab that an item or piece already
                    // claimed is not taken from it.
                    if (prefab != null && prefab.Prefab != null && !Owner.ContainsKey(Utils.GetPrefabName(prefab.Prefab.name)))
                    {
                        Claim(prefab.Prefab, prefab.SourceMod);
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Which mod added this could not read Jotunn's list of what each mod registered, so it only goes by names and mod code: " + e.Message);
            }

            // This returns the total owner count. Nothing is in Owner before this runs, so it
            // equals what Jotunn supplied.
            return Owner.Count;
        }

        /// <summary>The mod whose Unity scripts are on a prefab, through the assembly each script came from.</summary>
        private static string FromBundleOf(GameObject prefab, Dictionary<string, string> byAssembly)
        {
            // The first script from a known mod assembly decides, and later scripts are not
            // checked.
            foreach (MonoBehaviour mono in prefab.GetComponents<MonoBehaviour>())
            {
                if (mono == null)
                {
                    continue;
                }

                Assembly assembly = mono.GetType().Assembly;
                if (assembly == null || FromGame(assembly) || AddedLater.Contains(mono.GetType()))
                {
                    continue;
                }

                string name = Path.GetFileNameWithoutExtension(assembly.Location);
                if (!string.IsNullOrEmpty(name) && byAssembly.TryGetValue(name, out string mod))
                {
                    return mod;
                }
            }

            return "";
        }

        /// <summary>
        /// Both the game's assembly and Unity's count as the game, so engine components never point
        /// to a mod.
        /// </summary>
        private static bool FromGame(Assembly assembly) => assembly == typeof(Player).Assembly || assembly == typeof(GameObject).Assembly;

        /// <summary>
        /// Which mod loaded the asset bundle each of what is left was loaded from, for whatever has not given up an
        /// answer any other way. A bundle may carry things from more than one mod, so this is the last resort rather
        /// than the first.
        /// </summary>
        private static int FromBundles(Dictionary<string, string> wanted)
        {
            if (wanted.Count == 0)
            {
                return 0;
            }

            int traced = 0;
            try
            {
                var all = new List<PluginInfo>();
                foreach (PluginInfo info in Chainloader.PluginInfos.Values)
                {
                    if (info?.Metadata != null)
                    {
                        all.Add(info);
                    }
                }

                foreach (AssetBundle bundle in AssetBundle.GetAllLoadedAssetBundles())
                {
                    // Streamed scene bundles hold scenes, not prefabs, and cannot list their
                    // assets this way.
                    if (bundle == null || bundle.isStreamedSceneAssetBundle)
                    {
                        continue;
                    }

                    string mod = AdminPanel.ModForBundle(bundle.name, all);
                    if (mod == null)
                    {
                        continue;
                    }

                    foreach (string assetName in bundle.GetAllAssetNames())
                    {
                        // Asset paths come back in lower case with folders and an extension. The
                        // bare file name is matched against the lower-case keys.
                        string name = Path.GetFileNameWithoutExtension(assetName ?? "") ?? "";
                        if (wanted.TryGetValue(name, out string prefab) && !Owner.ContainsKey(prefab))
                        {
                            Owner[prefab] = mod;
                            traced++;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Which mod added this could not read the loaded asset bundles: " + e.Message);
            }

            return traced;
        }

        /// <summary>The types of the item, piece and creature manager libraries that mods carry, each keeping a list of what it registered.</summary>
        private static readonly string[] Libraries = { "ItemManager.Item", "PieceManager.BuildPiece", "CreatureManager.Creature" };
    }
}
