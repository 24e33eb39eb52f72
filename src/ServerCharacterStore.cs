using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;

namespace CysaRa.Content
{
    /// <summary>
    /// Keeps each player's character on the server, beside the world save when there is one and in
    /// the config folder otherwise.
    ///
    /// One folder per character, under a folder named by the player's bare id, so crossplay on or off
    /// looks at the same folder. Each holds the current copy and a folder of backups: rolling copies,
    /// the first copy ever saved, and the copy replaced by a restore or a reset.
    /// </summary>
    internal static class ServerCharacterStore
    {
        /// <summary>
        /// The file every load reads and every save, restore and reset replaces; a folder with no
        /// such file counts as having no character.
        /// </summary>
        internal const string CurrentFile = "current.mpchar";
        internal const string Extension = ".mpchar";

        private const string BackupFolder = "backups";

        /// <summary>
        /// A rolling copy this often while the owner keeps playing. A new one on load is taken
        /// separately, because that is the moment worth going back to.
        /// </summary>
        private static readonly TimeSpan AutoEvery = TimeSpan.FromMinutes(30);
        private const string AutoPrefix = "auto-";
        private const int AutoToKeep = 5;

        private static readonly object Gate = new object();

        /// <summary>The root whose folders have already been moved this run.</summary>
        private static string _migrated;

        internal sealed class Entry
        {
            public string Id;
            public string Name;
            public string Folder;
        }

        internal enum LoadResult
        {
            /// <summary>No copy for that player on this server.</summary>
            None,
            /// <summary>A copy was there and read back cleanly.</summary>
            Found,
            /// <summary>A copy was there and would not read.</summary>
            Broken,
        }

        internal static string Root()
        {
            World w = ZNet.World;
            string world = Safe(w != null ? w.m_name : "world");
            try
            {
                if (w != null && w.m_fileSource == FileHelpers.FileSource.Legacy)
                {
                    string db = w.GetDBPath();
                    string dir = string.IsNullOrEmpty(db) ? null : Path.GetDirectoryName(db);
                    if (!string.IsNullOrEmpty(dir))
                        return Path.Combine(Path.Combine(dir, "cysara-characters"), world);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Server characters: no world save folder, using the config folder: " + e.Message);
            }
            return Path.Combine(Path.Combine(Paths.ConfigPath, "cysara-characters"), world);
        }

        /// <summary>
        /// Only letters, digits, dash and underscore survive, because this is turned into a
        /// file name and has to mean the same thing on every machine.
        /// </summary>
        internal static string Safe(string text)
        {
            StringBuilder b = new StringBuilder();
            string s = text ?? "";
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                b.Append((char.IsLetterOrDigit(c) || c == '-' || c == '_') ? c : '_');
            }
            string clean = b.ToString();
            // Capped at 64 characters, so two long names that share their first 64 safe characters
            // land in the same folder.
            if (clean.Length > 64) clean = clean.Substring(0, 64);
            // An empty or null input still yields a usable folder name instead of an empty path
            // part.
            return clean.Length > 0 ? clean : "unnamed";
        }

        /// <summary>Folder for a player id, which can carry a Steam_/PSN_ prefix on its way through.</summary>
        internal static string IdFolder(string id)
        {
            return Safe(PlayerIds.Bare(id));
        }

        private static readonly Regex StampPattern =
            new Regex(@"\d{8}-\d{6}-\d{3}", RegexOptions.CultureInvariant);

        /// <summary>
        /// Backups sort by the moment stamped inside the name, not by the first letter of it, so a
        /// prefix such as <c>auto-</c> or <c>before-restore-</c> does not decide the order.
        /// </summary>
        private static string StampOf(string name)
        {
            // A name with no stamp yields an empty string, which sorts after every stamped name
            // when ordering newest first.
            Match m = StampPattern.Match(name ?? "");
            return m.Success ? m.Value : "";
        }

        /// <summary>The folder of one character of one player id.</summary>
        internal static string FolderFor(string id, string name)
        {
            string world = Root();
            Migrate(world);
            // The name is lowercased, so names differing only in case share one folder.
            return Path.Combine(Path.Combine(world, IdFolder(id)), Safe(name).ToLowerInvariant());
        }

        internal static void Migrate() { Migrate(Root()); }

        /// <summary>
        /// Folders once kept under a Steam_ id are moved to the bare id, so crossplay on or off finds
        /// the same character. Once per world per run — every backup, list and restore comes through here.
        /// </summary>
        private static void Migrate(string root)
        {
            lock (Gate)
            {
                // Compared against the last root only, so switching worlds and back runs the move
                // again for the earlier world.
                if (string.Equals(_migrated, root, StringComparison.Ordinal)) return;
                // Set before the attempt, so a move that throws is not retried for this root
                // during the run.
                _migrated = root;
                try
                {
                    int done = PlayerIds.MigrateCharacters(root, Stamp(), m =>
                        Plugin.Log.LogWarning("Server characters: " + m));
                    if (done > 0)
                        Plugin.Log.LogWarning("Server characters: " + done + " folders kept under Steam_ ids now sit "
                            + "under the bare id, so crossplay on or off finds the same character. Nothing was deleted.");
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("Server characters: could not move the Steam_ folders to the bare id, "
                        + "they stay where they are: " + e.Message);
                }
            }
        }

        private static string Stamp()
        {
            // UTC with milliseconds matches StampPattern, for example 20240102-030405-006, and
            // sorts in time order as plain text.
            return DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture);
        }

        internal static LoadResult Load(string folder, out ServerCharacterData.Stored stored, out string problem)
        {
            stored = null;
            problem = null;
            lock (Gate)
            {
                string current = Path.Combine(folder, CurrentFile);
                // A missing current copy is reported as None, not Broken, even when backups exist.
                if (!File.Exists(current)) return LoadResult.None;
                try
                {
                    byte[] raw = File.ReadAllBytes(current);
                    return ServerCharacterData.TryUnpack(raw, out stored, out problem)
                        ? LoadResult.Found
                        : LoadResult.Broken;
                }
                catch (Exception e)
                {
                    problem = "could not open " + current + ": " + e.Message;
                    return LoadResult.Broken;
                }
            }
        }

        /// <summary>
        /// The new copy is written beside the current one and only takes its place once it reads back,
        /// so a crash, a full disk, or a client that stopped talking halfway through never leaves a
        /// player with nothing where the last good character was.
        /// </summary>
        internal static bool Save(string folder, string id, string name, byte[] data,
            bool firstOfSession, out string problem)
        {
            problem = null;
            lock (Gate)
            {
                try
                {
                    Directory.CreateDirectory(folder);
                    string backups = Path.Combine(folder, BackupFolder);
                    Directory.CreateDirectory(backups);

                    string current = Path.Combine(folder, CurrentFile);
                    // The temporary sits in the same folder as the target, so File.Replace and
                    // File.Move stay on one volume.
                    string fresh = current + ".new";
                    var stored = new ServerCharacterData.Stored
                    {
                        Name = name,
                        Id = PlayerIds.Bare(id),
                        SavedUtcTicks = DateTime.UtcNow.Ticks,
                        Data = data,
                    };
                    byte[] packed = ServerCharacterData.Pack(stored);

                    // Write it, prove it reads back, and only then put it in place.
                    File.WriteAllBytes(fresh, packed);
                    ServerCharacterData.Stored back;
                    // A copy that fails to read back leaves the .new file behind; the next save
                    // overwrites it.
                    if (!ServerCharacterData.TryUnpack(File.ReadAllBytes(fresh), out back, out problem))
                    {
                        problem = "the new copy did not read back (" + problem + "), so the old one stays";
                        return false;
                    }

                    if (File.Exists(current))
                    {
                        // The first save of a session always gets a backup copy of whatever was
                        // there, and so does one made once the newest rolling copy is old enough.
                        if (firstOfSession || AutoDue(backups))
                        {
                            // Copied before the replace, so the backup holds the outgoing copy
                            // rather than the new one; the false flag throws if a file with that
                            // stamp already exists.
                            File.Copy(current, Path.Combine(backups, AutoPrefix + Stamp() + Extension), false);
                            PruneAuto(backups);
                        }
                        // No replace backup is asked for here, because the rolling copy above
                        // already covers what is worth keeping.
                        File.Replace(fresh, current, null);
                    }
                    else
                    {
                        File.Move(fresh, current);
                        // Taken only when no current copy existed, which includes the first save
                        // after a reset.
                        File.Copy(current, Path.Combine(backups, "first-join-" + Stamp() + Extension), false);
                    }
                    return true;
                }
                catch (Exception e)
                {
                    problem = e.GetType().Name + ": " + e.Message;
                    return false;
                }
            }
        }

        /// <summary>True once the newest routine copy is older than the wait, so it is taken now.</summary>
        private static bool AutoDue(string backups)
        {
            // With no rolling copies yet, MinValue makes the difference huge, so the first check
            // is always due.
            DateTime newest = DateTime.MinValue;
            foreach (string f in Directory.GetFiles(backups, AutoPrefix + "*" + Extension))
            {
                // Uses the file time rather than the stamp in the name, so touching a backup
                // delays the next rolling copy.
                DateTime t = File.GetLastWriteTimeUtc(f);
                if (t > newest) newest = t;
            }
            return DateTime.UtcNow - newest >= AutoEvery;
        }

        /// <summary>
        /// Keeps only the newest rolling copies. They all share one prefix, so ordering them by name
        /// orders them by the stamp inside it.
        /// </summary>
        private static void PruneAuto(string backups)
        {
            string[] autos = Directory.GetFiles(backups, AutoPrefix + "*" + Extension)
                .OrderByDescending(f => Path.GetFileName(f), StringComparer.Ordinal).ToArray();
            // With five or fewer rolling copies the loop does nothing.
            for (int i = AutoToKeep; i < autos.Length; i++)
            {
                // A failed delete is logged and skipped, so one locked file does not stop the
                // save.
                try { File.Delete(autos[i]); }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Server characters: could not remove the old rolling backup "
                        + autos[i] + ": " + e.Message);
                }
            }
        }

        internal static List<Entry> All()
        {
            var list = new List<Entry>();
            string world = Root();
            Migrate(world);
            if (!Directory.Exists(world)) return list;
            // Ordinal ordering keeps the listing the same on every machine and culture.
            foreach (string idDir in Directory.GetDirectories(world).OrderBy(d => d, StringComparer.Ordinal))
            {
                foreach (string nameDir in Directory.GetDirectories(idDir).OrderBy(d => d, StringComparer.Ordinal))
                    list.Add(new Entry { Id = Path.GetFileName(idDir), Name = Path.GetFileName(nameDir), Folder = nameDir });
            }
            return list;
        }

        /// <summary>Newest first.</summary>
        internal static List<string> Backups(string folder)
        {
            string backups = Path.Combine(folder, BackupFolder);
            if (!Directory.Exists(backups)) return new List<string>();
            return Directory.GetFiles(backups, "*" + Extension)
                .Select(f => Path.GetFileNameWithoutExtension(f))
                .OrderByDescending(StampOf, StringComparer.Ordinal)
                .ToList();
        }

        internal static string Describe(string folder)
        {
            string current = Path.Combine(folder, CurrentFile);
            if (!File.Exists(current)) return "no current copy";
            return "saved " + File.GetLastWriteTimeUtc(current).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " UTC";
        }

        internal static bool Restore(string folder, string backup, out string problem)
        {
            problem = null;
            lock (Gate)
            {
                try
                {
                    string backups = Path.Combine(folder, BackupFolder);
                    // GetFileName drops any folder part of the requested name, so only files
                    // inside this character's backups folder can be chosen.
                    string source = Path.Combine(backups, Path.GetFileName(backup) + Extension);
                    if (!File.Exists(source)) { problem = "no backup called " + backup; return false; }
                    byte[] raw = File.ReadAllBytes(source);
                    ServerCharacterData.Stored stored;
                    // The backup is checked before anything is touched, so a bad backup leaves the
                    // current copy as it was.
                    if (!ServerCharacterData.TryUnpack(raw, out stored, out problem))
                    { problem = "that backup does not read (" + problem + ")"; return false; }

                    string current = Path.Combine(folder, CurrentFile);
                    string fresh = current + ".new";
                    // The raw bytes are written unchanged, so the restored copy keeps its own
                    // saved time and id.
                    File.WriteAllBytes(fresh, raw);
                    if (File.Exists(current))
                    {
                        // Kept, so a restore can itself be undone.
                        File.Copy(current, Path.Combine(backups, "before-restore-" + Stamp() + Extension), false);
                        File.Replace(fresh, current, null);
                    }
                    else
                    {
                        File.Move(fresh, current);
                    }
                    return true;
                }
                catch (Exception e)
                {
                    problem = e.GetType().Name + ": " + e.Message;
                    return false;
                }
            }
        }

        internal static bool Reset(string folder, out string problem)
        {
            problem = null;
            lock (Gate)
            {
                try
                {
                    string current = Path.Combine(folder, CurrentFile);
                    if (!File.Exists(current)) { problem = "there is no current copy to reset"; return false; }
                    string backups = Path.Combine(folder, BackupFolder);
                    Directory.CreateDirectory(backups);
                    // Moved, not copied, so the folder has no current copy afterwards and the next
                    // save counts as a first join.
                    File.Move(current, Path.Combine(backups, "before-reset-" + Stamp() + Extension));
                    return true;
                }
                catch (Exception e)
                {
                    problem = e.GetType().Name + ": " + e.Message;
                    return false;
                }
            }
        }
    }
}
