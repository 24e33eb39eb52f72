using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

namespace CysaRa.Content;

internal static partial class AdminPanel
{
    private static void FillSpawnerList()
    {
        if (_content == null || _tab != Tab.Creatures) return;
        Clear(_content);
        CreatureRows.Clear();

        var all = SpawnIndex();
        string needle = (_search ?? "").Trim();
        // The search matches the name or the prefab id. The category, origin and faction filters each narrow the list too.
        var match = all.Where(e => InCategory(e) &&
                                  (_spawnOrigin == AllOrigins || e.Origin == _spawnOrigin) &&
                                  (_faction == AllFactions || e.Faction == _faction) &&
                                  (needle.Length == 0 ||
                                   e.Name.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0 ||
                                   e.Prefab.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
        // Sort 1 orders by prefab id; sort 2 shows only recently spawned entries, in the order of the recent list.
        switch (_spawnSort)
        {
            case 1: match = match.OrderBy(e => e.Prefab, StringComparer.OrdinalIgnoreCase).ToList(); break;
            case 2:
                var recent = AdminTools.RecentlySpawned.ToList();
                // Recent-only sort keeps entries in the recent list's order. The int.MaxValue
                // fallback covers an index that is not found, though the Where above already
                // removed those entries.
                match = match.Where(e => recent.Contains(e.Prefab))
                             .OrderBy(e => { int i = recent.IndexOf(e.Prefab); return i < 0 ? int.MaxValue : i; }).ToList();
                break;
        }
        if (match.Count == 0)
        {
            Note(_content, Loc.T(_spawnSort == 2 ? "admin_recent_none" : all.Count == 0 ? "panel_list_empty" : "panel_creatures_nomatch"));
            return;
        }
        // At most 150 rows are built. When there are more, a note gives the total, so a wide
        // search gives no long UI rebuild.
        if (match.Count > 150) Note(_content, Loc.Plural("panel_too_many", match.Count, 150));

        foreach (var e in match.Take(150))
        {
            string prefab = e.Prefab;
            string label = e.Name;
            // Highlight the choice directly without a full UI rebuild
            var b = IconRow(_content, label, prefab, e.Icon, prefab == _picked, () =>
            {
                _picked = prefab;
                _pickedLabel = label + " (" + prefab + ")";
                if (_pickedText != null) _pickedText.text = Picked();
                // Only the picked row stays highlighted. Rows whose objects are gone are null and
                // are skipped.
                foreach (var kv in CreatureRows)
                {
                    if (kv.Value != null) SetActive(kv.Value, kv.Key == prefab);
                }
            }, Narrow ? 180f : 220f);
            // Rows are keyed by prefab id, so a later duplicate id takes over the highlight slot.
            CreatureRows[prefab] = b;
        }
    }

    /// <summary>Forget what came from the game, so the next open reads it again.</summary>
    internal static void ForgetIcons()
    {
        _items = null;
        _spawnIndex = null;
    }

    /// <summary>Whether an entry falls into the category picked. "All" takes every entry, and creatures include bosses.</summary>
    private static bool InCategory(SpawnInfo entry)
    {
        if (_category == CatAll) return true;
        if (_category == CatCreatures) return entry.Category == CatCreatures || entry.Category == CatBosses;
        return entry.Category == _category;
    }

    /// <summary>Every prefab this game can spawn, described once and then kept until the scene or its prefab count changes.
    /// Which group an entry belongs to is worked out in <c>Describe</c>.</summary>
    private static List<SpawnInfo> SpawnIndex()
    {
        var scene = ZNetScene.instance;
        if (scene == null || Localization.instance == null || scene.m_prefabs == null) return new List<SpawnInfo>();
        // The list is described once. A different scene or one with a changed prefab list describes it again.
        if (_spawnIndex != null && ReferenceEquals(_spawnFrom, scene) && _spawnCount == scene.m_prefabs.Count)
            return _spawnIndex;

        // Where each item came from, as the item list records it.
        var itemOrigins = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var item in Items()) itemOrigins[item.Prefab] = item.Origin;

        var list = new List<SpawnInfo>();
        foreach (var prefab in scene.m_prefabs)
        {
            if (prefab == null) continue;
            // A creature's own weapons are registered like any spawnable thing, but are not spawned on their own,
            // so they stay out of the list.
            if (MissingIcons.IsCreatureWeapon(prefab)) continue;
            // One prefab whose description throws is skipped and logged, so the rest of the list
            // still builds.
            try { list.Add(Describe(prefab, itemOrigins)); }
            catch (Exception ex) { Skip("spawner entry " + prefab.name, ex.Message); }
        }
        _spawnIndex = list.OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList();
        _spawnFrom = scene;
        _spawnCount = scene.m_prefabs.Count;
        return _spawnIndex;
    }

    /// <summary>What one registered prefab is called, what its icon is, which group it belongs to and whether a mod put it
    /// there. The group comes from the components the prefab is built from.</summary>
    private static SpawnInfo Describe(GameObject prefab, Dictionary<string, string> itemOrigins)
    {
        string id = prefab.name;
        var info = new SpawnInfo { Prefab = id, Name = id, Item = prefab, Category = CatOther };
        var character = prefab.GetComponent<Character>();
        var item = prefab.GetComponent<ItemDrop>();
        var piece = prefab.GetComponent<Piece>();

        // The Player prefab has a Character component too, but it is left out of creatures.
        if (character != null && prefab.GetComponent<Player>() == null)
        {
            info.Category = character.m_boss ? CatBosses : CatCreatures;
            info.Faction = character.m_faction.ToString();
            string made = Localization.instance.Localize(character.m_name ?? "");
            // Localize leaves a token it cannot resolve starting with "$"; in that case the prefab
            // id is kept as the name.
            if (!string.IsNullOrEmpty(made) && !made.StartsWith("$", StringComparison.Ordinal)) info.Name = made;
            info.Icon = TrophyIcon(prefab);
        }
        else if (item != null && item.m_itemData?.m_shared != null)
        {
            info.Category = CatItems;
            string made = Localization.instance.Localize(item.m_itemData.m_shared.m_name ?? "");
            if (!string.IsNullOrEmpty(made) && !made.StartsWith("$", StringComparison.Ordinal)) info.Name = made;
            var icons = item.m_itemData.m_shared.m_icons;
            info.Icon = icons != null && icons.Length > 0 ? icons[0] : null;
        }
        else if (piece != null)
        {
            info.Category = CatPieces;
            string made = Localization.instance.Localize(piece.m_name ?? "");
            if (!string.IsNullOrEmpty(made) && !made.StartsWith("$", StringComparison.Ordinal)) info.Name = made;
            info.Icon = piece.m_icon;
        }
        // Sound and visual effects get a group of their own, so they stay out of "Other".
        else if (id.StartsWith("fx_", StringComparison.OrdinalIgnoreCase) || id.StartsWith("vfx_", StringComparison.OrdinalIgnoreCase) ||
                 id.StartsWith("sfx_", StringComparison.OrdinalIgnoreCase))
        {
            info.Category = CatEffects;
        }

        string origin;
        if (itemOrigins.TryGetValue(id, out origin)) info.Origin = origin;
        else if (id.StartsWith("MP_", StringComparison.Ordinal)) info.Origin = "CysaRa";
        // Before the game was seen the list is treated as the game's own, so nothing is mislabelled. Once there is a list to
        // compare with, anything the game does not itself carry is a mod's.
        else if (VanillaPrefabs.Count == 0 || VanillaPrefabs.Contains(id)) info.Origin = "Vanilla";
        else info.Origin = OtherMods;
        // Any other origin is shown as other mods.
        if (info.Origin != "Vanilla" && info.Origin != "CysaRa" && info.Origin != OtherMods) info.Origin = OtherMods;
        return info;
    }

    /// <summary>Spawn the picked prefab, <c>_amount</c> of them, at level <c>_level</c>, tamed if chosen, with the picked
    /// trait when affixes are on.</summary>
    private static void Spawn()
    {
        if (string.IsNullOrEmpty(_picked)) { Say(Loc.T("panel_pick_first")); return; }
        if (!Allowed() || _tab != Tab.Creatures) return;
        var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(_picked) : null;
        if (prefab == null) { Say(Loc.T("admin_no_prefab", _picked)); return; }
        // Empty or bad input falls back to 1; the count is held to 1..1000 and the level to
        // 1..100.
        int count = Mathf.Clamp(ParseInt(_amount != null ? _amount.text : "1", 1), 1, 1000);
        int level = Mathf.Clamp(ParseInt(_level != null ? _level.text : "1", 1), 1, 100);
        int n = AdminTools.Spawn(prefab, count, level, _tamed, Affixes.On ? _trait : 0);
        // The message shows level minus one; for example, level 3 shows as 2.
        string said = Loc.T("admin_spawned", n, _picked, level - 1);
        AdminTools.Record("spawn " + _picked + " " + count + " " + level + (_tamed ? " tamed" : "") +
                          (_trait > 0 && Affixes.On ? " trait " + _trait : ""), said);
        Say(said);
        // Refresh the recent-only list so the prefab just spawned appears at the top.
        if (_spawnSort == 2) FillSpawnerList();
    }

    // ---- Settings a character starts with ----

    /// <summary>Whether a world can have settings it starts a person with.</summary>
    internal static bool StartValuesOn => StartValuesSetting != null && StartValuesSetting.Value;

    /// <summary>What "Section/Key" refers to, for a setting that is in <c>Plugin.Settings</c>.</summary>
    private static ConfigDefinition StartDefinition(string key)
    {
        int cut = (key ?? "").IndexOf('/');
        // A key with no slash, or with the slash first, has no section and gives null. For example
        // "General/Speed" splits into section "General" and key "Speed".
        return cut <= 0 ? null : new ConfigDefinition(key.Substring(0, cut), key.Substring(cut + 1));
    }

    /// <summary>Whether a setting here is one a world can start a person with: a local setting that is not synced, not secret
    /// and not hidden.</summary>
    internal static bool StartTakeable(string key)
    {
        if (Plugin.Settings == null || !ConfigSync.LocalKey(key) || ConfigSync.IsSynced(key)) return false;
        var definition = StartDefinition(key);
        if (definition == null || Plugin.IsSecret(definition.Section, definition.Key)) return false;
        var entry = Plugin.Settings[definition];
        return entry != null && !ConfigurationManagerAttributes.Hidden(entry) && !IsSecretSetting(true, definition, entry);
    }

    /// <summary>Whether a value would be taken as this setting's: the right kind of value, not too long, and nothing that looks
    /// like a secret.</summary>
    private static bool StartFits(string key, string value)
    {
        // Values over 2000 characters are refused. The value must also convert to the setting's
        // type, so a value the client cannot take is never stored.
        if (!StartTakeable(key) || value == null || value.Length > 2000 ||
            HiddenValues.ValueLooksSecret(value)) return false;
        try
        {
            var entry = Plugin.Settings[StartDefinition(key)];
            TomlTypeConverter.ConvertToValue(value, entry.SettingType);
            return true;
        }
        catch (Exception) { return false; }
    }

    private static string StartCurrent(string key)
    {
        try { return Plugin.Settings[StartDefinition(key)].GetSerializedValue(); }
        catch (Exception) { return null; }
    }

    /// <summary>A setting's default value, serialised as in the settings file.</summary>
    private static string StartFallback(string key)
    {
        try
        {
            var entry = Plugin.Settings[StartDefinition(key)];
            return Serialize(entry.DefaultValue, entry.SettingType);
        }
        catch (Exception) { return null; }
    }

    /// <summary>The file the server keeps a world's starting values in. No world, no place for it.</summary>
    private static string StartFilePath()
    {
        var world = ZNet.World;
        if (world == null) return null;
        // Beside the world's save where the game gives a path for it; otherwise in the config folder, under the world's name.
        try
        {
            if (world.m_fileSource == FileHelpers.FileSource.Legacy)
            {
                string db = world.GetDBPath();
                if (!string.IsNullOrEmpty(db) && db.EndsWith(".db", StringComparison.OrdinalIgnoreCase))
                    return db.Substring(0, db.Length - 3) + ".cysara-startvalues.txt";
            }
        }
        catch (Exception ex) { Plugin.Log.LogDebug("Starting values: no world save path, using the config folder: " + ex.Message); }
        var safe = new System.Text.StringBuilder();
        string name = world.m_name ?? "world";
        for (int n = 0; n < name.Length; n++)
        {
            char c = name[n];
            // Any character other than a letter, digit, '-' or '_' becomes '_', so the world name
            // cannot leave the config folder or break the file name.
            safe.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
        }
        return Path.Combine(BepInEx.Paths.ConfigPath, "cysara-startvalues-" + safe + ".txt");
    }

    /// <summary>The world's file, read once and kept until the file or the world changes.</summary>
    private static StartValuesModel StartStore()
    {
        string path = StartFilePath();
        if (path == null) return null;
        // The store is only read again when the path changes, which happens on a world switch or
        // after a reset.
        if (_startStore != null && path == _startPath) return _startStore;
        _startPath = path;
        // An empty store is set first, so a file that cannot be read leaves an empty store rather
        // than the previous world's.
        _startStore = new StartValuesModel();
        try
        {
            if (File.Exists(path))
            {
                int skipped;
                _startStore = StartValuesModel.Read(File.ReadAllText(path, Encoding.UTF8), out skipped);
                Plugin.Log.LogInfo("Starting values: read " + _startStore.Count + " starting values and " +
                    _startStore.ServedCount + " characters already given them from " + path +
                    (skipped > 0 ? ", skipped " + skipped + " lines it could not read" : "") + ".");
            }
        }
        catch (Exception ex) { Plugin.Log.LogWarning("Starting values: could not read " + path + ", starting empty: " + ex.Message); }
        return _startStore;
    }

    private static void StartSave()
    {
        if (_startStore == null || _startPath == null) return;
        try
        {
            // Into a temporary file and then over the old one, so a world switched off while it writes does not keep half a file.
            string temp = _startPath + ".tmp";
            File.WriteAllText(temp, _startStore.Write(), new UTF8Encoding(false));
            // File.Move does not replace an existing file, so the old one is deleted first.
            if (File.Exists(_startPath)) File.Delete(_startPath);
            File.Move(temp, _startPath);
        }
        catch (Exception ex) { Plugin.Log.LogWarning("Starting values: could not save " + _startPath + ": " + ex.Message); }
    }

    /// <summary>Whether this client has already asked the server for its starting values in this world.</summary>
    private static bool _startAsked;

    /// <summary>Forget what a session knew, so the next world and the next server ask again.</summary>
    internal static void StartValuesReset()
    {
        _startAsked = false;
        _startListAsked = false;
        // The known and asked-by lists hold one session's state, and keeping them would block the
        // next server's answers.
        StartKnown.Clear();
        StartAskedBy.Clear();
        _startStore = null;
        _startPath = null;
    }

    /// <summary>Whether this client's character is new in the world it has joined: its profile has no map data for it yet.
    /// False when that cannot be read.</summary>
    private static bool FreshInThisWorld()
    {
        try
        {
            var profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            return profile != null && profile.GetMapData() == null;
        }
        catch (Exception) { return false; }
    }

    /// <summary>Once per world, on a client that is not the server, in a remote session: a new character asks the server for
    /// the starting values.</summary>
    internal static void StartValuesAfterConfig()
    {
        // The asked flag is set before the freshness check, so a character that is not new also
        // never asks again in this world until the reset.
        if (_startAsked || !StartValuesOn || ZNet.instance == null || ZNet.instance.IsServer() ||
            ZRoutedRpc.instance == null || !ConfigSync.RemoteSession) return;
        _startAsked = true;
        // A character whose profile already has map data for this world is not new, and an
        // unreadable profile counts as not new, so no values are asked for.
        if (!FreshInThisWorld()) return;
        var profile = Game.instance.GetPlayerProfile();
        var package = new ZPackage();
        package.Write(StartAsk);
        package.Write(profile.GetPlayerID());
        ZRoutedRpc.instance.InvokeRoutedRPC(StartRpc, package);
        Plugin.Log.LogInfo("Starting values: this character is new in this world, so asked the server for its starting values.");
    }

    /// <summary>Send one of the starting-values asks.</summary>
    private static void StartSend(string op, IEnumerable<KeyValuePair<string, string>> values, IEnumerable<string> keys)
    {
        if (ZRoutedRpc.instance == null || ZNet.instance == null) return;
        var package = new ZPackage();
        package.Write(op);
        // At most 600 changes and 600 clears are sent, to match the cap the server reads.
        var changes = (values ?? Enumerable.Empty<KeyValuePair<string, string>>()).Take(600).ToList();
        var clears = (keys ?? Enumerable.Empty<string>()).Take(600).ToList();
        package.Write(changes.Count);
        foreach (var change in changes) { package.Write(change.Key); package.Write(change.Value ?? ""); }
        package.Write(clears.Count);
        foreach (var clear in clears) package.Write(clear);
        ZRoutedRpc.instance.InvokeRoutedRPC(StartRpc, package);
    }

    /// <summary>A request from a client: a character's own ask on the way in, or an admin's change. Only the server answers, and a
    /// change is only done for one it knows is an admin of its own.</summary>
    internal static void OnStartRequest(long sender, ZPackage package)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || package == null || ZRoutedRpc.instance == null || !StartValuesOn)
            return;
        string operation;
        try { operation = package.ReadString(); }
        catch (Exception) { return; }
        if (operation == StartAsk) { StartAnswerAsk(sender, package); return; }
        if (operation != StartList && operation != StartSet && operation != StartClear && operation != StartClearAll) return;
        // Asks from characters on the way in are answered before the request and admin checks, so
        // any new character gets its values. The other four operations must pass the request
        // check, and only a server admin allowed by the lock may use them.
        if (!TakeRequest(sender)) return;
        if (!IsAdmin(sender) || !AdminLock.PeerAllowed(HostOf(sender)))
        {
            Plugin.Log.LogWarning("Starting values: refused " + operation + " from " + PeerText(sender) + ", not a server admin.");
            StartReply(sender, "start_refused", 0);
            return;
        }
        var store = StartStore();
        if (store == null) return;
        var changes = new List<KeyValuePair<string, string>>();
        var clears = new List<string>();
        if (operation != StartList)
        {
            try
            {
                // The counts are capped at 600 to match what the sender writes at most. A bigger
                // count only reads the first 600 entries and leaves the rest of the package
                // unread.
                int pairs = Mathf.Min(package.ReadInt(), 600);
                for (int i = 0; i < pairs; i++)
                {
                    string key = package.ReadString();
                    changes.Add(new KeyValuePair<string, string>(key, package.ReadString()));
                }
                int names = Mathf.Min(package.ReadInt(), 600);
                for (int i = 0; i < names; i++) clears.Add(package.ReadString());
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Starting values: could not read a change from " + PeerText(sender) + ": " + ex.Message);
                // A package that breaks off part way changes nothing, because the list, set and
                // clear steps have not run yet.
                return;
            }
        }
        int refused = 0, done = 0;
        if (operation == StartSet)
        {
            // Only values this world accepts for a takeable setting are kept; the rest are turned away and counted.
            foreach (var change in changes)
            {
                if (StartFits(change.Key, change.Value) && store.Set(change.Key, change.Value)) done++; else refused++;
            }
        }
        else if (operation == StartClear)
        {
            foreach (string key in clears) if (store.Clear(key)) done++;
        }
        else if (operation == StartClearAll) done = store.ClearAll();
        // Listing only reads the store, so it is neither saved nor logged.
        if (operation != StartList)
        {
            StartSave();
            Plugin.Log.LogInfo("Starting values: admin " + PeerText(sender) + " did " + operation + " on " + done +
                " setting(s)" + (refused > 0 ? ", " + refused + " turned down" : "") + "; the server now keeps " + store.Count + ".");
        }
        // A list answer has an empty say text, so the client refreshes the settings instead of
        // showing a message. With refusals the number is how many were refused; otherwise it is
        // how many values the server keeps.
        StartReply(sender, operation == StartList ? "" : (refused > 0 ? "start_some_refused" : "start_saved"),
            refused > 0 ? refused : store.Count);
    }

    /// <summary>The server's answer to a new character's ask on the way in: the starting values, once per character, and nothing
    /// if it was served before or the world keeps none.</summary>
    private static void StartAnswerAsk(long sender, ZPackage package)
    {
        // The host skips its own ask, and each peer is answered at most once per session, so a
        // repeated ask in a session is dropped before the package is read.
        if (sender == ZNet.GetUID() || !StartAskedBy.Add(sender)) return;
        long playerId;
        try { playerId = package.ReadLong(); }
        catch (Exception) { return; }
        var store = StartStore();
        if (store == null) return;
        string character = StartValuesModel.CharacterId(HostOf(sender), playerId);
        // A character is marked served before anything is sent and the mark is saved even when the
        // world keeps no values, so values added later never reach a character that has already
        // joined.
        if (!store.MarkServed(character))
        {
            Plugin.Log.LogInfo("Starting values: " + PeerText(sender) + " already had them once, so nothing is sent.");
            return;
        }
        StartSave();
        if (store.Count == 0) return;
        var reply = new ZPackage();
        reply.Write(StartGive);
        // The give reply has the same layout as the list reply, an empty say text and a zero
        // number, so the client reads both with one reader.
        reply.Write("");
        reply.Write(0);
        reply.Write(store.Count);
        foreach (var pair in store.Values) { reply.Write(pair.Key); reply.Write(pair.Value); }
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, StartResultRpc, reply);
        Plugin.Log.LogInfo("Starting values: sent " + store.Count + " to " + PeerText(sender) + ", a new character in this world.");
    }

    /// <summary>Answer whoever asked about the world's starting values.</summary>
    private static void StartReply(long sender, string say, int number)
    {
        // A refused client is not told the store's contents and gets a count of zero.
        var store = say == "start_refused" ? null : StartStore();
        var package = new ZPackage();
        package.Write(StartList);
        package.Write(say ?? "");
        package.Write(number);
        package.Write(store != null ? store.Count : 0);
        if (store != null) foreach (var pair in store.Values) { package.Write(pair.Key); package.Write(pair.Value); }
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, StartResultRpc, package);
    }

    /// <summary>A reply from the server: the starting values for a new character, or the list and what the panel was told about a
    /// change. Ignored unless it comes from the server.</summary>
    internal static void OnStartResult(long sender, ZPackage package)
    {
        if (package == null || !ConfigSync.FromServer(sender)) return;
        string operation, say;
        int number;
        var pairs = new List<KeyValuePair<string, string>>();
        try
        {
            operation = package.ReadString();
            say = package.ReadString();
            number = package.ReadInt();
            int count = Mathf.Min(package.ReadInt(), 600);
            for (int i = 0; i < count; i++)
            {
                string key = package.ReadString();
                pairs.Add(new KeyValuePair<string, string>(key, package.ReadString()));
            }
        }
        catch (Exception ex) { Plugin.Log.LogWarning("Starting values: could not read the server's answer: " + ex.Message); return; }
        if (operation == StartGive)
        {
            // A listen server is also the receiver, so it must not apply values to its own host
            // settings.
            if (ZNet.instance != null && !ZNet.instance.IsServer()) TakeStartValues(pairs);
            return;
        }
        if (operation != StartList) return;
        // A refusal leaves the known list as it was, since the reply holds no values.
        if (say != "start_refused")
        {
            StartKnown.Clear();
            foreach (var pair in pairs) StartKnown[pair.Key] = pair.Value;
        }
        if (!string.IsNullOrEmpty(say)) Say(Loc.T(say, number)); else RefreshSettings(false);
    }

    /// <summary>Take whatever the server offered, except settings the player already changed or may not take, then save and
    /// show how many were taken.</summary>
    private static void TakeStartValues(List<KeyValuePair<string, string>> offered)
    {
        if (Plugin.Settings == null) return;
        // The player's changed settings are left as they are. Each taken value is converted to the
        // setting's type first, so a value that does not convert throws here and is logged, and
        // the setting keeps its value.
        var taken = StartValuesModel.ToTake(offered, StartTakeable, StartCurrent, StartFallback);
        int done = 0;
        foreach (var change in taken)
        {
            try
            {
                var entry = Plugin.Settings[StartDefinition(change.Key)];
                TomlTypeConverter.ConvertToValue(change.Value, entry.SettingType);
                entry.SetSerializedValue(change.Value);
                done++;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Starting values: could not take " + change.Key + ": " + ex.Message); }
        }
        if (done > 0)
        {
            Plugin.Settings.Save();
            Plugin.SavedSettings();
            LockKept(Plugin.Settings);
        }
        Plugin.Log.LogInfo("Starting values: the server offered " + offered.Count + ", took " + done +
                           "; the rest you had already changed yourself or are not yours to set.");
        if (done > 0 && MessageHud.instance != null)
            MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, Loc.T("start_given", done), 0, null, false, true);
    }

    /// <summary>Whether the starting-value actions are shown: in preview, on a server that is dedicated or has peers, or on a
    /// client that is a local admin.</summary>
    private static bool StartActionsShown() =>
        StartValuesOn && ZNet.instance != null &&
        (StartPreview || (ZNet.instance.IsServer() ? (ZNet.instance.IsDedicated() || ZNet.instance.GetPeers().Count > 0) : LocalAdmin()));

    /// <summary>The first time the actions are shown in a session, ask the server what it starts a person with.</summary>
    private static void AskStartListOnce()
    {
        if (_startListAsked || !StartActionsShown()) return;
        _startListAsked = true;
        StartSend(StartList, null, null);
    }

    /// <summary>The YOURS tag for a setting of this mod that applies only to you.</summary>
    private static string YoursTag(SettingRow row, string key)
    {
        if (!row.Mod.Ours || !ConfigSync.OnlyYours(key)) return "";
        return "  <size=12><color=#a99bb0>" + Loc.T("panel_yours_tag") + "</color></size>";
    }

    private static string YoursAbout(SettingRow row, string key)
    {
        if (!row.Mod.Ours || !ConfigSync.OnlyYours(key)) return "";
        string about = "\n<color=#a99bb0>" + Loc.T(ConfigSync.IsOption(key) ? "panel_about_yours_option" : "panel_about_yours");
        if (StartActionsShown())
        {
            string chosen;
            about += "\n" + (StartKnown.TryGetValue(key, out chosen)
                ? Loc.T("panel_about_start_set", ChoiceShown(row, ShownValue(key, chosen)))
                : Loc.T("panel_about_start_how"));
        }
        return about + "</color>";
    }

    /// <summary>Whether a setting gets the start-values button: yours, not secret, on a world that shows the actions, and
    /// takeable.</summary>
    private static bool StartButtonShown(SettingRow row, string key) =>
        row.Mod.Ours && !row.Secret && StartActionsShown() && ConfigSync.OnlyYours(key) && StartTakeable(key);

    /// <summary>Ask the server to make this setting's current value its starting value, or to clear it if it has one.</summary>
    private static void StartButton(Transform card, SettingRow row, string key, float width)
    {
        // The highlight shows the state when the card was built, but a click checks the list
        // again, so a list updated since then decides between set and clear.
        bool made = StartKnown.ContainsKey(key);
        FixedButton(card, Loc.T("panel_start_button"), width, made, () =>
        {
            if (!Allowed()) return;
            if (StartKnown.ContainsKey(key))
            {
                StartSend(StartClear, null, new[] { key });
                Say(Loc.T("panel_start_clear_sent", TitleOf(row)));
                return;
            }
            string value = StartCurrent(key);
            // A value that cannot be read is not sent.
            if (value == null) return;
            StartSend(StartSet, new[] { new KeyValuePair<string, string>(key, value) }, null);
            Say(Loc.T("panel_start_sent", TitleOf(row), ChoiceShown(row, value)));
        });
    }

    /// <summary>The starting-values actions at the end of a mod's settings: how many the world keeps, send every changed setting,
    /// and clear them all.</summary>
    private static void StartActions(ModConfig mod)
    {
        if (mod == null || !mod.Ours || !StartActionsShown()) return;
        AskStartListOnce();
        Note(_entryList, Loc.T("panel_start_note", StartKnown.Count));
        Sized(MakeButton(Row(_entryList, 40f), Loc.T("panel_start_all"), false, () =>
        {
            if (!Allowed()) return;
            var mine = MyChangedOwnSettings(mod);
            if (mine.Count == 0) { Say(Loc.T("panel_start_none_changed")); return; }
            StartSend(StartSet, mine, null);
            Say(Loc.T("panel_start_all_sent", mine.Count));
        }), 0f, 38f);
        Sized(MakeButton(Row(_entryList, 40f), Loc.T("panel_start_clear_all"), false, () =>
        {
            if (!Allowed()) return;
            StartSend(StartClearAll, null, null);
            Say(Loc.T("panel_start_clear_all_sent"));
        }), 0f, 38f);
    }

    /// <summary>The shown settings of this mod whose current value differs from the default, serialised, to send as starting
    /// values.</summary>
    private static List<KeyValuePair<string, string>> MyChangedOwnSettings(ModConfig mod)
    {
        var changes = new List<KeyValuePair<string, string>>();
        List<SettingRow> shown;
        if (_rowsCache == null || !_rowsCache.TryGetValue(mod, out shown)) return changes;
        foreach (var row in shown)
        {
            string key = row.Definition.Section + "/" + row.Definition.Key;
            if (row.Secret || !ConfigSync.OnlyYours(key) || !StartTakeable(key)) continue;
            string made = StartCurrent(key), fallback = StartFallback(key);
            // Only values that differ from the default are sent. A value the code cannot read or
            // whose default cannot be written is left out.
            if (made != null && fallback != null && !string.Equals(made, fallback, StringComparison.Ordinal))
                changes.Add(new KeyValuePair<string, string>(key, made));
        }
        return changes;
    }

    /// <summary>Whether the panel is open on the Tames tab.</summary>
    internal static bool TamesOpen => _tames != null;
}
