/*
 * Saves, loads, drops and undoes named sets of setting values for the admin panel, and handles the
 * panel's size. The sets live in a JSON store file with one folder per player id, and each folder
 * holds a "presets" list and an "undo" list. Every store change reads the whole file, edits the
 * dictionary in memory and writes it all back. Loading builds a list of changes against the
 * current values, and Apply takes an undo snapshot before SendChanges splits the list: synced
 * settings go to the server by RPC when presets are remote, and everything else is set here
 * through SetMany. The server reads the package in OnPresetRequest, filters it, checks the sender
 * and also applies it with SetMany. The panel widths are worked out from a stored size, which is
 * kept in PlayerPrefs per player and clamped to the room around the panel while dragging.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;
using static CysaRa.Content.Supporters;

namespace CysaRa.Content
{
    internal static partial class AdminPanel
    {
        // The changes a preset holds, each checked against what is set right now. A key the preset
        // knew about but held no value for goes back to its vanilla value; a key it never knew is left alone.
        private static List<Change> Wanted(SavedSet preset, bool remote)
        {
            // Knew is matched ignoring case, so a key saved as "Speed" still counts as known for a
            // row keyed "speed".
            var begun = new HashSet<string>(preset.Knew, StringComparer.OrdinalIgnoreCase);
            var changes = new List<Change>();
            foreach (SettingRow row in Sendable())
            {
                // Keys are trimmed here and in SavePreset, so the same form is used to store a key
                // and to look it up.
                string key = row.Definition.Key.Trim();
                string want = null;
                // A stored value wins over the vanilla fallback. For example, values {A:"5"} with
                // knew [A, B] make A want "5" and B want its vanilla value, and a row C that is in
                // neither is skipped.
                if (preset.Values.TryGetValue(key, out string val)) { want = val.Trim(); }
                else if (begun.Contains(key)) { want = VanillaOf(row); }
                if (want == null) { continue; }
                // Rows already at the wanted value are dropped, so Apply only counts and sends
                // real differences. An empty result makes Apply report that there is nothing to
                // do.
                if (Same(Now(row, remote), want)) { continue; }
                changes.Add(new Change { Definition = row.Definition, Entry = row.Entry, Value = want });
            }
            return changes;
        }

        // Saves the settings that differ from vanilla as a named set. Every key seen is remembered
        // too, so a later load can tell a key left at vanilla from one the set never knew.
        private static void SavePreset(string name)
        {
            // Each entry point here returns silently when Allowed refuses, before touching the
            // store.
            if (!Allowed()) { return; }
            // A name made only of spaces or control characters cleans to empty and is refused
            // here.
            string clean = CleanPresetName(name);
            if (clean.Length == 0)
            {
                Say(Loc.T("admin_preset_needs_name"));
                return;
            }
            // The same flag goes to Now for every row, and it also picks the server or local
            // wording of the saved message.
            bool remote = RemotePresets();
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            var knew = new List<object>();
            foreach (SettingRow row in Sendable())
            {
                string key = row.Definition.Key.Trim();
                // List.Contains compares strings by exact case. Keys that differ only in case are
                // therefore both added to knew, but they share one entry in the case-ignoring
                // values map.
                if (knew.Contains(key)) { continue; }
                knew.Add(key);
                string now = Now(row, remote);
                // Only values that differ from vanilla are stored, and a null current value is
                // stored as an empty string.
                if (!Same(now, VanillaOf(row))) { values[key] = (now ?? "").Trim(); }
            }
            // The root is read fresh, so other players' folders in the same file are written back
            // unchanged.
            Dictionary<string, object> root = ReadStore();
            Dictionary<string, object> folder = FolderOf(root);
            List<object> presets = ListOf(folder, "presets");
            // Saving a name that is already there replaces it, wherever the list keeps it now.
            int at = presets.FindIndex(p => p is Dictionary<string, object> d
                && string.Equals(TextOf(d, "name"), clean, StringComparison.OrdinalIgnoreCase));
            // The limit applies only to new names. Replacing an existing name still goes through
            // when the list is full.
            if (at < 0 && presets.Count >= PresetLimit)
            {
                Say(Loc.T("admin_preset_full", PresetLimit));
                return;
            }
            var preset = new Dictionary<string, object>
            {
                ["name"] = clean,
                ["savedAt"] = DateTime.Now.ToString("o", CultureInfo.InvariantCulture),
                ["modVersion"] = Plugin.ShownVersion ?? "",
                ["values"] = values,
                ["knew"] = knew
            };
            if (at < 0) { presets.Add(preset); }
            else { presets[at] = preset; }
            // When the write fails, the edited root is simply dropped, and nothing is recorded or
            // cleared.
            if (!WriteStore(root))
            {
                Say(Loc.T("admin_preset_write_failed"));
                return;
            }
            // _presetName is reset only after a successful write.
            _presetName = "";
            AdminTools.Record("preset save " + clean, values.Count.ToString(CultureInfo.InvariantCulture));
            Say(Loc.T(remote ? "admin_preset_saved_server" : "admin_preset_saved", clean, values.Count));
            if (_tab == Tab.Presets) { ShowTab(); }
        }

        // Control characters become spaces, runs of spaces collapse into one, and the name is kept to 60 characters.
        private static string CleanPresetName(string name)
        {
            // Example: "  My\tSet  " has its tab turned into a space and its runs collapsed,
            // giving "My Set".
            string text = new string((name ?? "").Select(c => char.IsControl(c) ? ' ' : c).ToArray());
            string one = string.Join(" ", text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            // Cutting at 60 can leave a trailing space, which Trim removes, so a cut name may come
            // out shorter than 60.
            return one.Length <= 60 ? one : one.Substring(0, 60).Trim();
        }

        /// <summary>
        /// The lookup ignores case. The stored name, not the typed one, is used as the label for
        /// messages and for the undo snapshot.
        /// </summary>
        private static void LoadPreset(string name)
        {
            if (!Allowed()) { return; }
            Dictionary<string, object> root = ReadStore();
            Dictionary<string, object> folder = FolderOf(root);
            // SavedSets leaves out entries with an empty name, so such an entry can never be found
            // here.
            SavedSet set = SavedSets(folder).FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
            if (set == null) { Say(Loc.T("admin_preset_missing", name)); return; }
            Apply(Wanted(set, RemotePresets()), set.Name);
        }

        // Every setting back to its vanilla value. Undoable.
        private static void LoadVanilla()
        {
            // Every sendable row is compared with its vanilla value, and the differences go
            // through Apply with an undo snapshot.
            if (!Allowed()) { return; }
            bool remote = RemotePresets();
            var changes = new List<Change>();
            foreach (SettingRow row in Sendable())
            {
                string val = VanillaOf(row);
                if (Same(Now(row, remote), val)) { continue; }
                changes.Add(new Change { Definition = row.Definition, Entry = row.Entry, Value = val });
            }
            Apply(changes, Loc.T("admin_preset_vanilla"), true);
        }

        // Takes back the last set applied. The taking-back is not itself recorded for undo.
        private static void UndoPreset()
        {
            if (!Allowed()) { return; }
            Dictionary<string, object> root = ReadStore();
            List<object> undos = ListOf(FolderOf(root), "undo");
            // Only the newest snapshot is used. TakeUndo inserts at index 0, so that is always the
            // most recent one.
            if (undos.Count == 0 || !(undos[0] is Dictionary<string, object> last))
            {
                Say(Loc.T("admin_preset_no_undo"));
                return;
            }
            Dictionary<string, string> back = StringsOf(last, "values");
            bool remote = RemotePresets();
            var changes = new List<Change>();
            foreach (SettingRow row in Sendable())
            {
                // Keys missing from the snapshot are left alone, so settings that were not in
                // Sendable when the snapshot was taken stay as they are.
                if (!back.TryGetValue(row.Definition.Key.Trim(), out string val)) { continue; }
                if (Same(Now(row, remote), val)) { continue; }
                changes.Add(new Change { Definition = row.Definition, Entry = row.Entry, Value = val.Trim() });
            }
            // The snapshot is removed before applying, and Apply runs with keepUndo false.
            // Repeated undos therefore step back through older snapshots instead of flipping
            // between two states. The snapshot is used up even when nothing differs.
            undos.RemoveAt(0);
            WriteStore(root);
            Apply(changes, Loc.T("admin_preset_undo"), false);
        }

        private static void DropPreset(string name)
        {
            if (!Allowed()) { return; }
            Dictionary<string, object> root = ReadStore();
            List<object> sets = ListOf(FolderOf(root), "presets");
            // Every entry with a matching name, ignoring case, is removed. WriteStore is only
            // reached when something was removed, and a failed write is reported with the same
            // missing message.
            if (sets.RemoveAll(p => p is Dictionary<string, object> d
                && string.Equals(TextOf(d, "name"), name, StringComparison.OrdinalIgnoreCase)) == 0
                || !WriteStore(root))
            {
                Say(Loc.T("admin_preset_missing", name));
                return;
            }
            Say(Loc.T("admin_preset_dropped", name));
            FillPresets();
        }

        // Applies a list of changes, remembering first what was there when keepUndo is set.
        private static void Apply(List<Change> changes, string label, bool keepUndo = true)
        {
            // An empty list returns before any snapshot is taken, so a no-op load adds nothing to
            // the undo list.
            if (changes.Count == 0)
            {
                Say(Loc.T("admin_preset_nothing", label));
                return;
            }
            bool remote = RemotePresets();
            // The snapshot is taken before any value changes, so it holds the values that were in
            // place.
            if (keepUndo) { TakeUndo(label, remote); }
            // onThis counts local values that really changed. sentRemote is only the number handed
            // to the server, not a confirmed count.
            int onThis = SendChanges(changes, label, out int sentRemote);
            Say(Loc.T("admin_preset_loaded", label, onThis, sentRemote));
            RefreshSettings(true);
            if (_tab == Tab.Presets) { FillPresets(); }
        }

        // Synced settings go to the server when presets are remote; everything else is set on this computer.
        private static int SendChanges(List<Change> changes, string label, out int sent)
        {
            bool remote = RemotePresets();
            var toServer = new List<Change>();
            var toThis = new List<Change>();
            // Each change lands in exactly one list. With remote true, a synced setting goes to
            // the server; with remote false, everything is set on this computer.
            foreach (Change ch in changes) { (remote && ConfigSync.IsSynced(Full(ch.Definition)) ? toServer : toThis).Add(ch); }
            // LeverLocal is passed only when there is no network or this is the server. On a
            // client, where is null and SetMany writes no audit.
            int count = SetMany(toThis, AuditLocalName(), AdminLock.LocalAuditId(), "preset: " + label, (ZNet.instance == null || ZNet.instance.IsServer()) ? LeverLocal : null);
            if (toServer.Count > 0)
            {
                // Without a server peer the server-bound changes are only reported as unreachable,
                // yet sent still counts them.
                ZNetPeer hostPeer = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
                if (hostPeer == null || ZRoutedRpc.instance == null)
                {
                    Say(Loc.T("panel_no_server"));
                }
                else
                {
                    // The package layout is the label, the count, then section, key and value for
                    // each change. OnPresetRequest reads it back in exactly this order.
                    ZPackage pkg = new ZPackage();
                    pkg.Write(label ?? "");
                    pkg.Write(toServer.Count);
                    foreach (Change ch in toServer)
                    {
                        pkg.Write(ch.Definition.Section);
                        pkg.Write(ch.Definition.Key);
                        pkg.Write(ch.Value ?? "");
                    }
                    ZRoutedRpc.instance.InvokeRoutedRPC(hostPeer.m_uid, PresetRpc, pkg);
                }
            }
            sent = toServer.Count;
            return count;
        }

        // Sets every change with saving paused, saves the file once, and audits each value that really changed.
        private static int SetMany(List<Change> changes, string who, string id, string mark, string where)
        {
            ConfigFile settings = Plugin.Settings;
            // With no settings file or an empty list the result is 0, and nothing is saved.
            if (settings == null || changes.Count == 0) { return 0; }
            bool previous = settings.SaveOnConfigSet;
            int count = 0;
            // Turning off SaveOnConfigSet stops a file write for every entry. The finally block
            // restores the old setting even when the loop throws.
            settings.SaveOnConfigSet = false;
            try
            {
                foreach (Change change in changes)
                {
                    // An entry that throws is logged and skipped, and the rest still go in.
                    try
                    {
                        // Before and after are compared as serialized text, so a value that ends
                        // up serialized the same as before is neither counted nor audited.
                        string before = change.Entry.GetSerializedValue();
                        change.Entry.SetSerializedValue((change.Value ?? "").Trim());
                        string after = change.Entry.GetSerializedValue();
                        if (after != before)
                        {
                            count++;
                            if (ZNet.instance == null || ZNet.instance.IsServer())
                            {
                                AuditRecord(who, id, OursWord, change.Definition.Section, change.Definition.Key, before, after, false, where != null ? where + " " + mark : mark);
                            }
                        }
                    }
                    catch (Exception e) { Plugin.Log.LogWarning("A preset could not set " + Full(change.Definition) + ": " + e.Message); }
                }
            }
            finally { settings.SaveOnConfigSet = previous; }
            // The file is saved once, after the loop, even when no value changed.
            settings.Save();
            if (settings == Plugin.Settings) { Plugin.SavedSettings(); }
            // On the server each batch ends with a push of synced values to all clients.
            if (ZNet.instance != null && ZNet.instance.IsServer()) { ConfigSync.PushToEveryone(); }
            return count;
        }

        // The server side of SendChanges: only synced settings the server holds are taken, and only
        // from an admin who is also on the admin panel Steam IDs. Refusals are audited.
        internal static void OnPresetRequest(long sender, ZPackage package)
        {
            // Requests are ignored silently unless this is the server with a package and a router,
            // and TakeRequest accepts the sender.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || package == null || ZRoutedRpc.instance == null || !TakeRequest(sender))
            {
                return;
            }
            string label;
            var kept = new List<Change>();
            int skipped = 0;
            // A short or malformed package throws partway through. That is logged and nothing is
            // applied, not even entries read before the error.
            try
            {
                label = package.ReadString();
                int n = package.ReadInt();
                // The count is checked before any entry is read. A negative count or one above
                // PresetMost refuses the whole request.
                if (n < 0 || n > PresetMost)
                {
                    Refuse(sender, Loc.T("admin_preset_too_big"), "a preset with " + n.ToString() + " settings is more than the server takes");
                    return;
                }
                for (int i = 0; i < n; i++)
                {
                    string section = package.ReadString();
                    string key = package.ReadString();
                    string val = package.ReadString();
                    ConfigDefinition def = new ConfigDefinition(section, key);
                    // An entry is skipped and counted when the server has no such setting, it is
                    // not synced, RemoteSecret flags it, or NeverInPresets excludes it. The
                    // skipped count goes back in the reply.
                    if (Plugin.Settings == null || !Plugin.Settings.ContainsKey(def) || !ConfigSync.IsSynced(section + "/" + key) || RemoteSecret(OursWord, section, key, val) || NeverInPresets(def))
                    {
                        skipped++;
                        continue;
                    }
                    kept.Add(new Change { Definition = def, Entry = Plugin.Settings[def], Value = val });
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Could not read a preset from " + PeerText(sender) + ": " + e.Message); return; }
            // The admin checks run after parsing, so the label of a refused request can still
            // appear in the audit.
            string peerName = AuditPeerName(sender);
            string peerId = PeerId(sender);
            if (!IsAdmin(sender))
            {
                AuditCommand(peerName, peerId, "preset load " + label, "", "REFUSED: not a server admin");
                Refuse(sender, Loc.T("panel_only_admin_change"), "not a server admin, tried to load a preset");
            }
            else if (!AdminLock.PeerAllowed(HostOf(sender)))
            {
                AuditCommand(peerName, peerId, "preset load " + label, "", "REFUSED: not on Admin panel Steam IDs");
                Refuse(sender, AdminLock.Locked, "an admin but not on Admin panel Steam IDs, tried to load a preset");
            }
            else
            {
                // where is null here, so the audit mark is just "preset: " plus the label.
                int changed = SetMany(kept, peerName, peerId, "preset: " + label, null);
                Plugin.Log.LogInfo("Admin " + PeerText(sender) + " loaded the preset " + label + " on the server: " + changed.ToString() + " settings changed, " + skipped.ToString() + " left alone.");
                Answer(sender, Loc.T("admin_preset_server_done", label, changed, skipped));
            }
        }

        // Remembers what was set before a set goes in, newest first; five are kept.
        private static void TakeUndo(string label, bool remote)
        {
            var before = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            // Every sendable row is captured, not only the ones about to change, so an undo
            // restores all of those keys.
            foreach (SettingRow row in Sendable()) { before[row.Definition.Key.Trim()] = (Now(row, remote) ?? "").Trim(); }
            Dictionary<string, object> root = ReadStore();
            List<object> undos = ListOf(FolderOf(root), "undo");
            undos.Insert(0, new Dictionary<string, object>
            {
                ["name"] = label ?? "",
                ["takenAt"] = DateTime.Now.ToString("o", CultureInfo.InvariantCulture),
                ["values"] = before
            });
            // The oldest snapshots are trimmed from the end, keeping at most five.
            while (undos.Count > 5) { undos.RemoveAt(undos.Count - 1); }
            WriteStore(root);
        }

        // Every named set in a folder, sorted by name; entries without a name are skipped.
        private static List<SavedSet> SavedSets(Dictionary<string, object> folder)
        {
            List<SavedSet> sets = new List<SavedSet>();
            foreach (object item in ListOf(folder, "presets"))
            {
                if (!(item is Dictionary<string, object> data)) { continue; }
                SavedSet set = new SavedSet { Name = TextOf(data, "name"), ModVersion = TextOf(data, "modVersion") };
                // A date that does not parse leaves SavedAt at default(DateTime), because TryParse
                // writes the default on failure.
                DateTime.TryParse(TextOf(data, "savedAt"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out set.SavedAt);
                foreach (KeyValuePair<string, string> entry in StringsOf(data, "values")) { set.Values[entry.Key] = entry.Value; }
                // Only string items in knew are kept; any other item is ignored.
                if (data.TryGetValue("knew", out object roster) && roster is List<object> beenAsked) { set.Knew.AddRange(beenAsked.OfType<string>()); }
                if (set.Name.Length > 0) { sets.Add(set); }
            }
            return sets.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static string TextOf(Dictionary<string, object> data, string name)
        {
            // Null data, a missing name or a non-string value all give an empty string.
            return data != null && data.TryGetValue(name, out object text) && text is string value ? value : "";
        }

        // A set's values as text: strings as they are, booleans as true/false, numbers round-trippable.
        private static Dictionary<string, string> StringsOf(Dictionary<string, object> data, string name)
        {
            Dictionary<string, string> strings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (data != null && data.TryGetValue(name, out object value) && value is Dictionary<string, object> set)
            {
                foreach (KeyValuePair<string, object> pair in set)
                {
                    // Only string, bool and double values are kept. Any other value, such as null
                    // or a nested map, is left out.
                    if (pair.Value is string text) { strings[pair.Key] = text; continue; }
                    if (pair.Value is bool flag) { strings[pair.Key] = flag ? "true" : "false"; continue; }
                    if (pair.Value is double number) { strings[pair.Key] = number.ToString("R", CultureInfo.InvariantCulture); continue; }
                }
            }
            return strings;
        }

        private static List<object> ListOf(Dictionary<string, object> folder, string name)
        {
            // A missing or non-list entry is replaced by a new empty list stored in the folder.
            // Edits to the returned list are then written out with the root.
            if (!folder.TryGetValue(name, out object value) || !(value is List<object> list))
            {
                list = new List<object>();
                folder[name] = list;
            }
            return list;
        }

        // A missing or unreadable file reads as empty.
        private static Dictionary<string, object> ReadStore(string path = null)
        {
            path = path ?? PresetStorePath;
            try
            {
                if (File.Exists(path))
                {
                    // A file whose top level is not a JSON object also reads as empty, and the
                    // next write replaces it.
                    Dictionary<string, object> data = MiniJson.Parse(File.ReadAllText(path, Encoding.UTF8)) as Dictionary<string, object>;
                    if (data != null) { return data; }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not read the saved presets at " + path + ": " + e.Message);
            }
            return new Dictionary<string, object>();
        }

        // This player's own folder in the store, found by id regardless of case and made when missing.
        private static Dictionary<string, object> FolderOf(Dictionary<string, object> store)
        {
            string id = PresetFolderId;
            // The first key that matches ignoring case is used, and its existing casing is kept
            // when the folder is replaced.
            string key = store.Keys.FirstOrDefault(k => string.Equals(k, id, StringComparison.OrdinalIgnoreCase));
            // A value under that key that is not a map is replaced by a new empty folder under the
            // same key.
            Dictionary<string, object> folder = key != null ? store[key] as Dictionary<string, object> : null;
            if (folder == null)
            {
                folder = new Dictionary<string, object>();
                store[key ?? id] = folder;
            }
            return folder;
        }

        // Written to a temporary file first, then moved over the old one.
        private static bool WriteStore(Dictionary<string, object> store, string path = null)
        {
            path = path ?? PresetStorePath;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                StringBuilder text = new StringBuilder();
                WriteJson(text, store);
                string temp = path + ".tmp";
                // The file is written as UTF-8 without a byte order mark.
                File.WriteAllText(temp, text.ToString(), new UTF8Encoding(false));
                // The old file is deleted first because File.Move throws when the target already
                // exists.
                if (File.Exists(path)) { File.Delete(path); }
                File.Move(temp, path);
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not write the saved presets at " + path + ": " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Maps and lists recurse. Strings, bools, ints and doubles are written as JSON values, and
        /// doubles use "R" so they read back to the same number.
        /// </summary>
        private static void WriteJson(StringBuilder text, object value)
        {
            if (value == null) { text.Append("null"); return; }
            if (value is string str) { WriteString(text, str); return; }
            if (value is bool flag) { text.Append(flag ? "true" : "false"); return; }
            if (value is double number) { text.Append(number.ToString("R", CultureInfo.InvariantCulture)); return; }
            if (value is int whole) { text.Append(whole.ToString(CultureInfo.InvariantCulture)); return; }
            if (value is Dictionary<string, object> map)
            {
                text.Append('{');
                bool first = true;
                foreach (KeyValuePair<string, object> pair in map)
                {
                    if (!first) { text.Append(','); }
                    first = false;
                    WriteString(text, pair.Key);
                    text.Append(':');
                    WriteJson(text, pair.Value);
                }
                text.Append('}');
                return;
            }
            if (value is List<object> list)
            {
                text.Append('[');
                for (int i = 0; i < list.Count; i++)
                {
                    if (i > 0) { text.Append(','); }
                    WriteJson(text, list[i]);
                }
                text.Append(']');
                return;
            }
            // Any other type, for example a float or a long, is written as a quoted string of its
            // invariant text.
            WriteString(text, Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        private static void WriteString(StringBuilder text, string value)
        {
            text.Append('"');
            string s = value ?? "";
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': text.Append("\\\""); break;
                    case '\\': text.Append("\\\\"); break;
                    case '\n': text.Append("\\n"); break;
                    case '\r': text.Append("\\r"); break;
                    case '\t': text.Append("\\t"); break;
                    default:
                        if (c < ' ') { text.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture)); }
                        else { text.Append(c); }
                        break;
                }
            }
            text.Append('"');
        }

        // ----- panel size -----

        private static Sprite GripSprite
        {
            // The grip sprite is made once, on first use, and cached in _grip.
            get { return _grip != null ? _grip : (_grip = MakeGrip()); }
        }

        private static float BodyWidth
        {
            // Example: a stored width of 1200 gives a body width of 1164; the body never goes
            // below 300.
            get { return Mathf.Max(300f, _size.x - 36f); }
        }

        private static float ModsWidth
        {
            // Example: a body of 1164 gives 314.28, which is clamped to 290, while a body of 800
            // gives 216.
            get { return Mathf.Clamp(BodyWidth * 0.27f, 180f, 290f); }
        }

        private static float DetailsWidth
        {
            get { return Mathf.Clamp(BodyWidth * 0.36f, 290f, 420f); }
        }

        private static float BoardCellWidth
        {
            // Example: a body of 1164 gives (1164 - 300) / 6 = 144, clamped to 112, while a body
            // of 600 gives 50, raised to 62.
            get { return Mathf.Clamp((BodyWidth - 300f) / 6f, 62f, 112f); }
        }

        private static bool Narrow
        {
            // The panel counts as narrow when the stored width is below 1036.
            get { return BodyWidth < 1000f; }
        }

        // The size is kept per player id, or under "any" before a player is loaded.
        private static string SizeKey()
        {
            string owner = "any";
            try
            {
                PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
                if (profile != null && profile.GetPlayerID() != 0L)
                {
                    owner = profile.GetPlayerID().ToString(CultureInfo.InvariantCulture);
                }
            }
            catch (Exception)
            {
                // Any failure while reading the profile falls back to the shared "any" key.
                owner = "any";
            }
            return SizePrefix + owner;
        }

        private static void LoadSize()
        {
            string key = SizeKey();
            // The size is reloaded only when the key changes, so switching players picks up their
            // own size, while the same key keeps the current _size.
            if (key == _sizeOwner) { return; }
            _sizeOwner = key;
            // The default size is set first and is replaced only by a stored value that parses.
            _size = new Vector2(Width, Height);
            try
            {
                string[] parts = PlayerPrefs.GetString(key, "").Split(',');
                // The stored form is "w,h" in invariant text. Example: "1200,700" gives 1200 by
                // max(MinHeight, 700), and a width below 820 is raised to 820.
                if (parts.Length == 2
                    && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float w)
                    && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float h)
                    && w > 1f && h > 1f)
                {
                    _size = new Vector2(Mathf.Max(820f, w), Mathf.Max(MinHeight, h));
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Could not read the admin panel size: " + e.Message);
            }
        }

        private static void SaveSize()
        {
            try
            {
                _sizeOwner = SizeKey();
                // Sizes are rounded to whole numbers in the same "w,h" form LoadSize reads.
                // Setting _sizeOwner here stops LoadSize from reloading over the current size.
                PlayerPrefs.SetString(_sizeOwner, Mathf.RoundToInt(_size.x).ToString(CultureInfo.InvariantCulture) + "," + Mathf.RoundToInt(_size.y).ToString(CultureInfo.InvariantCulture));
                PlayerPrefs.Save();
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Could not save the admin panel size: " + e.Message);
            }
        }

        // The wanted size, kept between the minimum and what the room around the panel allows.
        private static Vector2 Fitted(RectTransform panel, Vector2 want)
        {
            // The 4000 cap applies when there is no parent or the room has no usable size.
            float maxWidth = 4000f;
            float maxHeight = 4000f;
            RectTransform parent = panel != null ? panel.parent as RectTransform : null;
            if (parent != null)
            {
                Rect room = PanelScale.Room(parent);
                // The room is in parent units and is divided by the panel scale to give panel
                // units. The scale is kept at 0.25 or more so the limits stay finite.
                float scale = Mathf.Max(0.25f, PanelScale.Multiplier(panel));
                if (room.width > 1f && room.height > 1f)
                {
                    // Example: a room 1920 wide at scale 1 gives a maximum width of 1896. A room
                    // narrower than 820 still allows 820, so the minimum wins over the room.
                    maxWidth = Mathf.Max(820f, (room.width - 24f) / scale);
                    maxHeight = Mathf.Max(MinHeight, (room.height - 24f) / scale);
                }
            }
            return new Vector2(Mathf.Clamp(want.x, 820f, maxWidth), Mathf.Clamp(want.y, MinHeight, maxHeight));
        }

        // Resizes from the bottom right grip, keeping the top left corner where it is.
        private static void Grow(RectTransform panel, Vector2 screenDelta)
        {
            if (panel == null) { return; }
            Canvas canvas = panel.GetComponentInParent<Canvas>();
            float canvasScale = canvas != null && canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f;
            float scale = panel.localScale.x > 0.01f ? panel.localScale.x : 1f;
            // Screen pixels are turned into panel units. Example: a 100 pixel drag at canvas scale
            // 2 and panel scale 1 becomes 50.
            Vector2 delta = screenDelta / (canvasScale * scale);
            Vector2 before = _size;
            // Dragging down gives a negative screen y, so the height grows by minus delta.y.
            Vector2 size = Fitted(panel, new Vector2(_size.x + delta.x, _size.y - delta.y));
            RectTransform parent = panel.parent as RectTransform;
            if (parent != null)
            {
                Rect room = PanelScale.Room(parent);
                Vector3[] corners = new Vector3[4];
                panel.GetWorldCorners(corners);
                Vector2 bottomLeft = parent.InverseTransformPoint(corners[0]);
                Vector2 topRight = parent.InverseTransformPoint(corners[2]);
                if (room.width > 1f && room.height > 1f)
                {
                    float roomRight = (room.xMax - 8f - bottomLeft.x) / scale;
                    float roomDown = (topRight.y - room.yMin - 8f) / scale;
                    // The limit is the space right of the left edge and below the top, less an 8
                    // unit margin. Taking the larger of that and the old size means a drag never
                    // shrinks a panel that is already past the room.
                    size.x = Mathf.Max(820f, Mathf.Min(size.x, Mathf.Max(roomRight, before.x)));
                    size.y = Mathf.Max(MinHeight, Mathf.Min(size.y, Mathf.Max(roomDown, before.y)));
                }
            }
            _size = size;
            Vector2 grown = _size - before;
            panel.sizeDelta = _size;
            // Example: growing 100 wide and 40 tall at scale 1 moves the anchored position 50
            // right and 20 down.
            panel.anchoredPosition += new Vector2(grown.x, -grown.y) * 0.5f * scale;
            _position = panel.anchoredPosition;
        }

        private static void Settle()
        {
            if (_panel == null) { return; }
            // The callback keeps _position in step with wherever PanelScale places the panel. The
            // size is then saved and the tab rebuilt for the new widths.
            PanelScale.Attach((RectTransform)_panel.transform, _size, 0.3f, at => _position = at);
            SaveSize();
            ShowTab();
        }

        private static void ResetSize()
        {
            if (_panel == null) { return; }
            RectTransform rect = (RectTransform)_panel.transform;
            // The default Width and Height are fitted to the room before being applied, and Settle
            // then saves the result.
            _size = Fitted(rect, new Vector2(Width, Height));
            rect.sizeDelta = _size;
            Settle();
        }
    }
}
