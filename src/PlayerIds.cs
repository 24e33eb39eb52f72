using System;
using System.IO;
using System.Linq;

namespace CysaRa.Content
{
    /// <summary>
    /// The two forms a player's identity is written down in, and the tidying done with them.
    /// </summary>
    /// <remarks>
    /// An ID may come with a Steam_ prefix or without it; both name the same player, and a
    /// character is filed under the bare form.
    /// </remarks>
    internal static class PlayerIds
    {
        /// <summary>The prefix an ID may be handed over with.</summary>
        internal const string SteamPrefix = "Steam_";

        /// <summary>The mark on a folder holding what was set aside in a merge.</summary>
        internal const string MergedTag = "-merged-";

        /// <summary>The file a saved character is written to.</summary>
        internal const string CharacterFile = "current.mpchar";

        /// <summary>
        /// Despite the name, case is ignored, so "steam_" and "STEAM_" count as the prefix too.
        /// </summary>
        private const StringComparison Exact = StringComparison.OrdinalIgnoreCase;

        /// <summary>An ID with the prefix removed, the form a character is filed under.</summary>
        internal static string Bare(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                // Null and empty both come out empty, so two missing IDs count as the same.
                return "";
            }
            return id.StartsWith(SteamPrefix, Exact) ? id.Substring(SteamPrefix.Length) : id;
        }

        /// <summary>
        /// Whether two IDs name the same player whatever form either of them is handed over in.
        /// </summary>
        internal static bool Same(string a, string b)
        {
            return string.Equals(Bare(a), Bare(b), Exact);
        }

        /// <summary>
        /// Moves everything filed under a Steam_ name to the bare one.
        /// </summary>
        /// <remarks>
        /// When only one of the names is taken the folder is simply moved, and when both are the
        /// two are merged. When the same character is waiting under both names the newer of the
        /// two is kept, and the older one is set aside under a stamped name where it can be looked
        /// at, so nothing at all is removed, and a name already taken is never written over.
        /// </remarks>
        /// <returns>The number of folders and files moved.</returns>
        internal static int MigrateCharacters(string root, string stamp, Action<string> log)
        {
            int moved = 0;
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
            {
                return moved;
            }
            // Sorted so the moves happen in the same order on every run and every file system.
            foreach (string folder in Directory.GetDirectories(root).OrderBy(d => d, StringComparer.Ordinal))
            {
                string name = Path.GetFileName(folder);
                string bare = Bare(name);
                // Skips folders with no prefix, and a folder named just "Steam_", which would
                // leave nothing behind.
                if (bare.Length == 0 || bare == name)
                {
                    continue;
                }
                string target = Path.Combine(root, bare);
                try
                {
                    if (!Directory.Exists(target))
                    {
                        Directory.Move(folder, target);
                        moved++;
                        Say(log, "moved " + folder + " to " + target);
                        continue;
                    }
                    // The bare folder is already there, so the two are merged, and what cannot go
                    // into it is set aside under a stamped name.
                    string merged = Path.Combine(root, bare + MergedTag + stamp);
                    foreach (string file in Directory.GetDirectories(folder).OrderBy(d => d, StringComparer.Ordinal))
                    {
                        string fileName = Path.GetFileName(file);
                        string dest = Path.Combine(target, fileName);
                        try
                        {
                            if (!Directory.Exists(dest))
                            {
                                Directory.Move(file, dest);
                                moved++;
                                Say(log, "moved " + file + " to " + dest);
                                continue;
                            }
                            // Both hold this character: the newer save takes the bare place and the
                            // older one is set aside.
                            Directory.CreateDirectory(merged);
                            // Free adds -2, -3 and so on, so an older copy set aside earlier is
                            // never written over.
                            string set = Free(Path.Combine(merged, fileName));
                            // Strictly newer only; on a tie, or with neither having a character
                            // file, the bare copy stays and the prefixed one is set aside.
                            if (SavedAt(file) > SavedAt(dest))
                            {
                                // The older copy goes out first, so the bare name is empty before
                                // the newer one moves in.
                                Directory.Move(dest, set);
                                Say(log, "moved the older " + dest + " to " + set);
                                Directory.Move(file, dest);
                                Say(log, "moved the newer " + file + " to " + dest);
                                moved += 2;
                            }
                            else
                            {
                                Directory.Move(file, set);
                                moved++;
                                Say(log, "kept the newer " + dest + " and moved the older " + file + " to " + set);
                            }
                        }
                        catch (Exception ex)
                        {
                            Say(log, "could not move " + file + ", it stays where it is: " + ex.Message);
                        }
                    }
                    // Loose files in the prefixed folder never go into the bare folder; they are
                    // all set aside.
                    foreach (string file in Directory.GetFiles(folder))
                    {
                        try
                        {
                            Directory.CreateDirectory(merged);
                            string dest = Free(Path.Combine(merged, Path.GetFileName(file)));
                            File.Move(file, dest);
                            moved++;
                            Say(log, "moved " + file + " to " + dest);
                        }
                        catch (Exception ex)
                        {
                            Say(log, "could not move " + file + ", it stays where it is: " + ex.Message);
                        }
                    }
                    // The prefixed folder is removed only when every entry left it; anything that
                    // failed to move keeps it in place.
                    if (!Directory.EnumerateFileSystemEntries(folder).Any())
                    {
                        Directory.Delete(folder);
                        Say(log, "removed the empty folder " + folder);
                    }
                }
                catch (Exception ex)
                {
                    Say(log, "could not move " + folder + ", it stays where it is: " + ex.Message);
                }
            }
            return moved;
        }

        /// <summary>
        /// When a character was last written down, by its character file, or never if it has none.
        /// </summary>
        private static DateTime SavedAt(string charDir)
        {
            string file = Path.Combine(charDir, CharacterFile);
            // MinValue makes a copy with no character file lose to any copy that has one.
            return File.Exists(file) ? File.GetLastWriteTimeUtc(file) : DateTime.MinValue;
        }

        private static string Free(string path)
        {
            int n = 2;
            string candidate = path;
            // Checks for both folders and files, as either could take the name.
            while (Directory.Exists(candidate) || File.Exists(candidate))
            {
                candidate = path + "-" + n;
                n++;
            }
            return candidate;
        }

        private static void Say(Action<string> log, string text)
        {
            if (log != null)
            {
                log(text);
            }
        }
    }
}
