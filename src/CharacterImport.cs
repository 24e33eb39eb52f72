/*
 * Carries a character's progress over from older mods by an exchange between the client and the
 * server. On the client, Ask scans the character and sends what it found. On a host it passes the
 * package straight to Handle. Handle checks and rate-limits the sender, binds the character to its
 * host, and may take over a record the client carries. It then answers from a ledger that
 * EnsureLoaded reads from a per-world JSON file and Save writes back. OnAnswer turns each reply
 * into a View and applies it to the character's custom data through Commit, Remember, Undo or
 * Forget. Separately, Peek, Loaded and Saved keep skills of unloaded mods alive across saves, and
 * all of this shares static state that Reset clears.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Configs;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Brings a character's progress across from mods it played with before: Path of
/// Valheiman, EpicMMO, and skills left behind by mods that are no longer loaded.
///
/// The server works out what an import would give and keeps one record per character
/// in a file of the world's own. The client raises its skills to what was decided and
/// never lowers them, and marks the character with what it changed so an undo can put
/// it back.
///
/// While either of those mods is loaded, its data is not imported.
/// </summary>
internal static class CharacterImport
{
    /// <summary>
    /// Names of the two routed messages: the ask travels from client to server and the answer from
    /// server to client, and RegisterRpcs registers both on each side.
    /// </summary>
    internal const string AskRpc = "CysaRa_ImportAsk";
    internal const string AnswerRpc = "CysaRa_ImportAnswer";

    /// <summary>Marks a character that carries an import.</summary>
    internal const string MarkKey = "MP_Import";

    /// <summary>The old mods' entries moved aside by an import, put back by undo.</summary>
    internal const string KeptKey = "MP_ImportKept";

    /// <summary>The import plan's Megin path, kept on the character while the import stands.</summary>
    internal const string MeginKey = "MPL_ImportMeginPath";

    /// <summary>
    /// Operation words carried as the op string of each package; Handle and OnAnswer keep at most
    /// 16 characters of it, and the longest word here is 11.
    /// </summary>
    internal const string OpPreview = "preview";
    internal const string OpCommit = "commit";
    internal const string OpUndo = "undo";
    internal const string OpStatus = "status";
    internal const string OpAdminUndo = "admin_undo";
    internal const string OpAdminReset = "admin_reset";
    internal const string OpPush = "push";

    /// <summary>
    /// Status words for answers; the same status field also carries the record states StateDone,
    /// StateUndone and StateReset from ImportMath, and, for a preview, the word "preview" itself.
    /// </summary>
    internal const string StatusNone = "none";
    internal const string StatusOff = "off";
    internal const string StatusNothing = "nothing";
    internal const string StatusAlready = "already";
    internal const string StatusNotYours = "not_yours";
    internal const string StatusNotAdmin = "not_admin";
    internal const string StatusNoOne = "no_one";
    internal const string StatusSeveral = "several";
    internal const string StatusAdminDone = "admin_done";

    /// <summary>
    /// Handle and OnAnswer both drop a package whose first int is not this number.
    /// </summary>
    private const int WireVersion = 1;
    /// <summary>
    /// Limit for names, hosts, the op argument and the answer note, applied through Clip on both
    /// sides.
    /// </summary>
    private const int MaxName = 40;
    /// <summary>
    /// Scan adds at most one summary per source (pov, epicmmo, orphan skills), so a valid ask never
    /// carries more than three; Handle drops a message that claims more.
    /// </summary>
    private const int MaxSummaries = 3;
    /// <summary>
    /// Together with MaxPerWindow, Allow lets each sender through at most 12 times within a 10
    /// second window.
    /// </summary>
    private const float Window = 10f;
    private const int MaxPerWindow = 12;

    /// <summary>Ask about the mod-data import this long after logging in, once it has read the character.</summary>
    private const float StatusDelay = 8f;

    /// <summary>
    /// Tick drops a pending ask after this many seconds and sets TimedOut.
    /// </summary>
    private const float AskTimeout = 12f;

    /// <summary>
    /// Synced switch for the importer; On treats a missing setting the same as false.
    /// </summary>
    internal static Synced<bool> Enabled;

    internal static bool On => Enabled is { Value: true };

    /// <summary>
    /// One ledger row per character id on the server; the record inside holds the state, the times
    /// and the plan.
    /// </summary>
    private sealed class Entry
    {
        public long Id;
        public string Name = "";
        public string Host = "";
        public ImportMath.Record Record = new();
    }
    /// <summary>
    /// Server-side ledger keyed by character id, filled by Parse and written by Save; the two
    /// window dictionaries are keyed by sender uid for Allow.
    /// </summary>
    private static readonly Dictionary<long, Entry> Ledger = new();
    private static readonly Dictionary<long, float> WindowStart = new();
    private static readonly Dictionary<long, int> WindowCount = new();

    /// <summary>
    /// The Skills object that Orphans were read for; OrphanLevels and Saved ignore any other
    /// Skills, so levels kept for one character are never written into another's save.
    /// </summary>
    private static Skills _orphanOwner;
    private static readonly List<Orphan> Orphans = new();

    /// <summary>
    /// One saved skill entry; Accumulator is read only from skill blocks of version 2 or later and
    /// otherwise stays 0.
    /// </summary>
    internal sealed class Orphan
    {
        public int Type;
        public float Level;
        public float Accumulator;
    }

    internal static int OrphanCount => Orphans.Count;

    /// <summary>
    /// The last answer read by OnAnswer, cleared by Tick when the local player changes; ViewVersion
    /// is bumped on every change so a panel can tell when to redraw.
    /// </summary>
    internal static View Current { get; private set; }

    internal static int ViewVersion { get; private set; }

    /// <summary>Another character importer is loaded, so this one has stepped aside. Empty when nothing blocked it.</summary>
    private static string _blocked = "";

    /// <summary>
    /// The summaries from the last preview or commit scan; Clear walks their keys to know what to
    /// move aside.
    /// </summary>
    internal static IList<ImportMath.Summary> LastFound => Found;

    /// <summary>
    /// True while an ask is out and no matching answer has come back or timed out.
    /// </summary>
    internal static bool Waiting => _pending.Length > 0;
    internal static bool TimedOut => _timedOut;
    internal static string Blocked => _blocked;

    /// <summary>
    /// Whether a commit should also move the old mods' data aside; Commit reads it and then resets
    /// the field to false.
    /// </summary>
    internal static bool ClearWanted
    {
        get => _clearWanted;
        set
        {
            _clearWanted = value;
            ViewVersion++;
        }
    }

    /// <summary>
    /// What the panel shows of one answer; OnAnswer clamps every tree number into a fixed range.
    /// </summary>
    internal sealed class View
    {
        public string Op = "";
        public string Status = "";
        public string Note = "";
        public ImportMath.Record Record;
        /// <summary>Whether the passive tree is switched on.</summary>
        public bool TreeOn;
        public int TreeCap;
        public int TreeGain;
        public int TreeLevel;
        public int Milestones;
        public int Refund;
    }

    /// <summary>
    /// Registers the ask and answer messages. A failure is logged and the rest of the
    /// mod carries on without the importer.
    /// </summary>
    internal static void RegisterRpcs()
    {
        // Without a routed RPC instance nothing is registered, so this side neither answers nor
        // receives answers.
        var routed = ZRoutedRpc.instance;
        if (routed == null) return;
        try
        {
            routed.Register<ZPackage>(AskRpc, OnAsk);
            routed.Register<ZPackage>(AnswerRpc, OnAnswer);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError(
                "Could not set up the character importer messages, so it will not answer this session. " +
                $"The rest of CysaRa is set up. {e.Message}");
        }
    }

    /// <summary>
    /// Forgets everything this session held, so every answer is asked for again.
    /// </summary>
    internal static void Reset()
    {
        // Clearing _path makes the next EnsureLoaded read the world's file again, and clearing
        // _seen makes Tick treat the current player as new.
        Ledger.Clear();
        WindowStart.Clear();
        WindowCount.Clear();
        Found.Clear();
        Orphans.Clear();
        _orphanOwner = null;
        _path = null;
        Current = null;
        _pending = "";
        _timedOut = false;
        _clearWanted = false;
        _seen = null;
        _statusAsked = false;
        _hintWanted = false;
        ViewVersion++;
    }

    /// <summary>
    /// Asks about a character once it is in the world, so the panel comes up knowing
    /// whether there is anything to import. One look is enough: the answer only changes
    /// through this mod's own commands, and those carry their own answer.
    /// </summary>
    private static float _seenAt;
    /// <summary>
    /// Set once the delayed status question has gone out for the current character.
    /// </summary>
    private static bool _statusAsked;
    /// <summary>
    /// Lets only the answer to that first status question raise the "something to import" hint.
    /// </summary>
    private static bool _hintWanted;

    /// <summary>
    /// On each call it first notices a new or departed local player, then expires a stale ask, and
    /// finally sends one quiet status ask once the character has been in the world for more than
    /// StatusDelay seconds and is alive.
    /// </summary>
    internal static void Tick()
    {
        if (ZNet.instance == null) return;
        var player = Player.m_localPlayer;
        // A different Player object, including null after logout, resets everything tied to the
        // previous character, so the next character gets its own status ask.
        if (player != _seen)
        {
            _seen = player;
            _seenAt = Time.time;
            _statusAsked = false;
            _hintWanted = false;
            Current = null;
            _pending = "";
            ViewVersion++;
        }
        if (player == null || !On) return;
        // A pending ask older than 12 seconds is dropped; if its answer arrives later, OnAnswer no
        // longer counts it as asked, so a late commit answer only marks the character and raises
        // no skills.
        if (_pending.Length > 0 && Time.time - _pendingAt > AskTimeout)
        {
            _pending = "";
            _timedOut = true;
            ViewVersion++;
        }
        // The delay gives the character data time to be read; a dead player is retried on the next
        // call because _statusAsked stays false.
        if (_statusAsked || Time.time - _seenAt <= StatusDelay || player.IsDead()) return;
        _statusAsked = true;
        _hintWanted = true;
        Ask(OpStatus, quiet: true);
    }

    // ---------------------------------------------------------------- other importers

    /// <summary>
    /// Whether Path of Valheiman or EpicMMO is loaded. While one is, its data is
    /// left alone.
    /// </summary>
    private static bool _povRunning;
    private static bool _mmoRunning;

    /// <summary>
    /// Each call runs Know first, so the answer follows plugins that finish loading later.
    /// </summary>
    internal static bool PovRunning() { Know(); return _povRunning; }
    internal static bool MmoRunning() { Know(); return _mmoRunning; }

    private static int _plugins = -1;

    /// <summary>
    /// Looks through the loaded plugins again only once their number has changed.
    /// </summary>
    private static void Know()
    {
        // The plugin count serves as the cache key, so the scan runs again only when that count
        // changes.
        var infos = Chainloader.PluginInfos.Count;
        if (infos == _plugins) return;
        _plugins = infos;
        _povRunning = false;
        _mmoRunning = false;
        foreach (var info in Chainloader.PluginInfos.Values)
        {
            if (info?.Metadata == null) continue;
            // This mod's own entry is skipped so it never blocks itself.
            if (info.Metadata.GUID == "cysara") continue;
            var guid = StepAside.Squash(info.Metadata.GUID);
            var name = StepAside.Squash(info.Metadata.Name);
            if (IsPov(guid) || IsPov(name)) _povRunning = true;
            // EpicMMO is matched as a substring of the squashed GUID or name, while the passive
            // tree mod is matched against the exact words in IsPov.
            if (guid.Contains("epicmmo") || name.Contains("epicmmo")) _mmoRunning = true;
        }
    }

    private static bool IsPov(string squashed)
    {
        return squashed == "pathofvalheiman" ||
               squashed == "treextrpathofvalheiman" ||
               squashed == "passivetree" ||
               squashed == "samvalheimpassivetree";
    }

    /// <summary>
    /// What the character carries from each old mod that is not loaded now. A mod that
    /// is loaded is noted in <see cref="Blocked"/> instead.
    /// </summary>
    internal static List<ImportMath.Summary> Scan(Player player)
    {
        // _blocked is rebuilt on every scan; when both mods are loaded it ends up "pov,epicmmo".
        // Orphan skills are never blocked.
        var found = new List<ImportMath.Summary>();
        _blocked = "";
        if (player == null) return found;
        var data = player.m_customData;

        var pov = ImportMath.ReadPov(data);
        if (pov.Found)
        {
            // A loaded passive tree mod keeps its data out of the scan and only records the block.
            if (PovRunning())
            {
                _blocked = "pov";
            }
            else
            {
                // The summary also carries how many inventory items hold that mod's data.
                pov.Items = Marked(player);
                found.Add(pov);
            }
        }

        // Texts may give null when the known-texts field is unavailable, and ReadMmo then gets
        // null for it.
        var mmo = ImportMath.ReadMmo(Texts(player), data);
        if (mmo.Found)
        {
            if (MmoRunning()) _blocked = _blocked.Length > 0 ? _blocked + ",epicmmo" : "epicmmo";
            else found.Add(mmo);
        }

        var brain = ImportMath.ReadBrain(OrphanLevels(player));
        if (brain.Found) found.Add(brain);
        return found;
    }

    private static Dictionary<string, string> Texts(Player player)
    {
        try
        {
            // KnownTexts is a reflected field accessor and may be null; any failure reading the
            // field gives null instead of an exception.
            return player != null && KnownTexts != null ? KnownTexts(player) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>How many items in the inventory carry data of the passive tree mod.</summary>
    private static int Marked(Player player)
    {
        var inventory = player?.GetInventory();
        if (inventory == null) return 0;
        int count = 0;
        // Each item counts once however many "pt." keys it holds, because of the break below.
        foreach (var item in inventory.GetAllItems())
        {
            if (item?.m_customData == null) continue;
            foreach (var key in item.m_customData.Keys)
            {
                if (key != null && key.StartsWith("pt.", StringComparison.Ordinal))
                {
                    count++;
                    break;
                }
            }
        }
        return count;
    }

    private static List<KeyValuePair<int, float>> OrphanLevels(Player player)
    {
        var list = new List<KeyValuePair<int, float>>();
        var skills = player != null ? player.GetSkills() : null;
        // Orphan levels are offered only for the character whose Skills they were read from.
        if (skills == null || skills != _orphanOwner) return list;
        foreach (var o in Orphans)
        {
            list.Add(new KeyValuePair<int, float>(o.Type, o.Level));
        }
        return list;
    }

    /// <summary>
    /// Reads the entries of a saved skills block and puts the package back where it
    /// was. Anything that cannot be read gives an empty list.
    /// </summary>
    internal static List<Orphan> Peek(ZPackage pkg)
    {
        // Reads the version int, the entry count and each entry, then always rewinds in finally,
        // so the game's own read of the block starts where it would have.
        var list = new List<Orphan>();
        if (pkg == null) return list;
        int start = pkg.GetPos();
        try
        {
            int version = pkg.ReadInt();
            int n = pkg.ReadInt();
            // A count below 0 or above 4096 is taken as unreadable and gives an empty list.
            if (n < 0 || n > 4096) return list;
            for (int i = 0; i < n; i++)
            {
                var o = new Orphan { Type = pkg.ReadInt(), Level = pkg.ReadSingle() };
                // From version 2 each entry is type, level and accumulator, 12 bytes in all; for
                // example version 2 with 3 entries spans 8 + 36 bytes.
                if (version >= 2) o.Accumulator = pkg.ReadSingle();
                list.Add(o);
            }
        }
        catch (Exception)
        {
            // A read that fails halfway returns nothing, rather than the entries read so far.
            list.Clear();
        }
        finally
        {
            pkg.SetPos(start);
        }
        return list;
    }

    /// <summary>
    /// Keeps the levels of a loaded character whose skill type is neither the game's
    /// nor known to the character, so they can be written back when it is saved.
    /// </summary>
    internal static void Loaded(Skills skills, List<Orphan> peeked)
    {
        // Replaces Orphans each time a character loads and makes those Skills their owner; nothing
        // happens without the reflected skill data.
        if (skills == null || peeked == null || SkillData == null) return;
        var have = SkillData(skills);
        if (have == null) return;
        _orphanOwner = skills;
        Orphans.Clear();
        foreach (var o in peeked)
        {
            var type = (Skills.SkillType)o.Type;
            // Type 0 and every type the game's enum defines are skipped, so only numbers outside
            // the enum remain.
            if (o.Type == 0 || Enum.IsDefined(typeof(Skills.SkillType), type)) continue;
            // Skills the character already knows, such as those of a mod that is loaded again, are
            // not kept twice.
            if (have.ContainsKey(type)) continue;
            // NaN levels are dropped so they are never written back.
            if (float.IsNaN(o.Level)) continue;
            Orphans.Add(o);
        }
        if (Orphans.Count > 0)
        {
            Plugin.Log.LogInfo($"Character importer: this character carries {Orphans.Count} skill(s) from mods that are not loaded now.");
        }
    }

    /// <summary>
    /// Writes the skills of the mods that are not loaded after everything else, only
    /// when the package ends at the skills block and the count written there matches
    /// the character's own skills.
    /// </summary>
    internal static void Saved(Skills skills, ZPackage pkg, int start)
    {
        // Appends the kept orphan entries after the game has written the skills block, and only
        // while the importer is on and for the owning Skills.
        if (!On) return;
        if (skills == null || skills != _orphanOwner) return;
        if (Orphans.Count == 0 || pkg == null || start < 0 || SkillData == null) return;
        var mine = SkillData(skills);
        if (mine == null) return;
        var extra = new List<Orphan>();
        foreach (var o in Orphans)
        {
            // An orphan type the character has since come to know is left out, so no type is
            // written twice.
            if (!mine.ContainsKey((Skills.SkillType)o.Type)) extra.Add(o);
        }
        if (extra.Count == 0) return;
        int end = pkg.GetPos();
        try
        {
            // The writer's position must be the package end, so nothing follows the skills block
            // that appending could corrupt.
            if (end != pkg.Size()) return;
            pkg.SetPos(start);
            int version = pkg.ReadInt();
            int count = pkg.ReadInt();
            // The header is read at start and the position is returned to the end before anything
            // is appended.
            pkg.SetPos(end);
            // Only a version 2 block whose count equals the character's own skill count is
            // extended; the appended entries use the version 2 layout.
            if (version != 2 || count != mine.Count) return;

            // Each extra entry is written as type, level and accumulator, matching what Peek reads
            // back.
            foreach (var o in extra)
            {
                pkg.Write(o.Type);
                pkg.Write(o.Level);
                pkg.Write(o.Accumulator);
            }
            int total = pkg.GetPos();
            // The count sits right after the 4-byte version int; for example 20 own skills plus 2
            // extras rewrite it from 20 to 22.
            pkg.SetPos(start + 4);
            pkg.Write(count + extra.Count);
            pkg.SetPos(total);
        }
        catch (Exception e)
        {
            // On failure the position goes back to the end, and the warning is logged only once
            // per session through _saveTold.
            pkg.SetPos(end);
            if (!_saveTold)
            {
                _saveTold = true;
                Plugin.Log.LogWarning($"Character importer: could not keep the skills from mods that are not loaded in this save. {e.Message}");
            }
        }
    }

    private static bool _saveTold;

    /// <summary>
    /// Sets the kept levels of the local character directly.
    /// </summary>
    internal static void PilotOrphans(IList<KeyValuePair<int, float>> entries)
    {
        // Replaces the kept orphan levels for the local character and makes its Skills the owner;
        // accumulators start at 0, and null entries leave the list empty.
        var player = Player.m_localPlayer;
        if (player == null) return;
        _orphanOwner = player.GetSkills();
        Orphans.Clear();
        if (entries == null) return;
        foreach (var e in entries)
        {
            Orphans.Add(new Orphan { Type = e.Key, Level = e.Value });
        }
    }

    // ---------------------------------------------------------------- on the character

    internal static ImportMath.Record Marker(Player player)
    {
        // The import record is stored on the character as an encoded string under MarkKey; null
        // means the character carries no record.
        if (player?.m_customData == null) return null;
        return player.m_customData.TryGetValue(MarkKey, out var text)
            ? ImportMath.DecodeRecord(text)
            : null;
    }

    private static void Mark(Player player, ImportMath.Record record)
    {
        // Passing null removes the mark outright.
        if (player?.m_customData == null) return;
        if (record == null) player.m_customData.Remove(MarkKey);
        else player.m_customData[MarkKey] = ImportMath.EncodeRecord(record);
    }

    // ---------------------------------------------------------------- asking

    internal static void Ask(string op, string arg = "", bool quiet = false)
    {
        // quiet suppresses the chat messages for the automatic status ask that Tick sends.
        var player = Player.m_localPlayer;
        if (player == null || ZNet.instance == null)
        {
            if (!quiet) Tell(Loc.T("importer_not_connected"));
            return;
        }
        if (!On)
        {
            if (!quiet) Tell(Loc.T("importer_off"));
            return;
        }

        // Only preview and commit scan the character and replace Found; other ops send zero
        // summaries.
        var found = new List<ImportMath.Summary>();
        if (op == OpPreview || op == OpCommit)
        {
            found = Scan(player);
            Found.Clear();
            Found.AddRange(found);
        }

        // Package layout: wire version, op, argument clipped to 40 characters, the carried record
        // or an empty string, the summary count and the encoded summaries, which is the same order
        // Handle reads.
        var pkg = new ZPackage();
        pkg.Write(WireVersion);
        pkg.Write(op ?? "");
        pkg.Write(Clip(arg, MaxName));
        var record = Marker(player);
        pkg.Write(record != null ? ImportMath.EncodeRecord(record) : "");
        pkg.Write(found.Count);
        foreach (var f in found)
        {
            pkg.Write(ImportMath.Encode(f));
        }

        // A new ask overwrites any earlier pending op, so only the answer to the latest op counts
        // as asked.
        _pending = op ?? "";
        _pendingAt = Time.time;
        _timedOut = false;
        ViewVersion++;
        SendToServer(pkg);
    }

    private static void SendToServer(ZPackage pkg)
    {
        if (ZNet.instance == null) return;
        if (ZNet.instance.IsServer())
        {
            // On the server itself the bytes are copied into a fresh package so Handle reads from
            // the beginning, and the sender is this machine's own uid.
            Handle(ZNet.GetUID(), new ZPackage(pkg.GetArray()));
            return;
        }

        var server = ZNet.instance.GetServerPeer();
        if (server == null || ZRoutedRpc.instance == null) return;
        // Without a server peer or routed RPC the ask is dropped, and Tick later reports a
        // timeout.
        ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, AskRpc, pkg);
    }

    // ---------------------------------------------------------------- the server

    private static void OnAsk(long sender, ZPackage pkg)
    {
        Handle(sender, pkg);
    }

    private static void Handle(long uid, ZPackage pkg)
    {
        // Only the server acts on an ask, and only from itself or from a peer it knows.
        if (ZNet.instance == null || !ZNet.instance.IsServer() || pkg == null) return;
        if (uid != ZNet.GetUID() && ZNet.instance.GetPeer(uid) == null) return;
        // Rate limiting comes before parsing, so flooding costs little; a refused message gets no
        // answer.
        if (!Allow(uid)) return;

        string op;
        string arg;
        string recordText;
        var found = new List<ImportMath.Summary>();
        try
        {
            // Fields are read in the order Ask writes them; any read failure drops the whole
            // message with a warning.
            if (pkg.ReadInt() != WireVersion) return;
            op = Clip(pkg.ReadString(), 16);
            arg = Clip(pkg.ReadString(), MaxName);
            recordText = pkg.ReadString() ?? "";
            int count = pkg.ReadInt();
            if (count < 0 || count > MaxSummaries) return;
            for (int i = 0; i < count; i++)
            {
                var summary = ImportMath.Decode(pkg.ReadString());
                // Undecodable summaries are skipped, and so is a second summary for the same
                // source.
                if (summary != null && !Has(found, summary.Source)) found.Add(summary);
            }
        }
        catch (Exception)
        {
            Plugin.Log.LogWarning($"Character importer: peer {uid} sent a message that could not be read.");
            return;
        }
        // The ledger must be loaded for the current world before any lookup or change.
        EnsureLoaded();

        // Admin operations skip the sender's own identity and binding, because Admin checks the
        // sender's admin rights itself.
        if (op == OpAdminUndo || op == OpAdminReset)
        {
            Admin(uid, op, arg);
            return;
        }

        // A sender that cannot be identified gets no answer at all.
        if (!Parties.Identify(uid, out var id, out var name, out var host))
        {
            return;
        }
        // A character already bound to another host is refused with not_yours and left unchanged.
        if (!Bind(id, name, host, out var entry))
        {
            Answer(uid, op, StatusNotYours, "", null, id);
            return;
        }

        // The record the client carries, so an import made on another world can be
        // taken over here.
        var carried = recordText.Length > 4096 ? null : ImportMath.DecodeRecord(recordText);
        entry = Adopt(id, name, host, entry, carried);

        // This covers a carried record in any state other than reset, since Adopt has already
        // taken over a newer done or undone record.
        if ((op == OpPreview || op == OpCommit) && entry != null &&
            entry.Record.State == ImportMath.StateReset && carried is { State: not ImportMath.StateReset })
        {
            // A reset on this world stands while the client still carries the old
            // import; the answer tells the client to forget it.
            Answer(uid, op, ImportMath.StateReset, "", entry.Record, id);
            return;
        }

        // An op word not listed here gets no answer.
        switch (op)
        {
            case OpStatus:
                Answer(uid, op, entry != null ? entry.Record.State : StatusNone, "", entry?.Record, id);
                break;
            case OpPreview:
            case OpCommit:
                Offer(uid, op, id, name, host, entry, found);
                break;
            case OpUndo:
            {
                // Undo applies only to a done import; any other state is sent back unchanged.
                if (entry == null || entry.Record.State != ImportMath.StateDone)
                {
                    Answer(uid, op, entry?.Record.State ?? StatusNone, "", entry?.Record, id);
                    return;
                }
                // The ledger is saved before TreeImport is told, so the file already holds the
                // undo.
                entry.Record.State = ImportMath.StateUndone;
                Save();
                TreeImport.Revoked(id);
                Plugin.Log.LogInfo($"Character importer: {entry.Name} ({id.ToString(CultureInfo.InvariantCulture)}) undid the import.");
                Answer(uid, op, ImportMath.StateUndone, "", entry.Record, id);
                break;
            }
        }
    }

    /// <summary>
    /// Works out, or re-confirms, what an import would do, and records it when the
    /// character asked to keep it.
    /// </summary>
    private static void Offer(long uid, string op, long id, string name, string host, Entry entry, List<ImportMath.Summary> found)
    {
        // Every branch answers; only a commit that finds something writes to the ledger.
        if (!On)
        {
            Answer(uid, op, StatusOff, "", entry?.Record, id);
            return;
        }
        // Any existing row that is not a reset, including an undone one, answers already, so an
        // import can run again only after a reset.
        if (entry != null && entry.Record.State != ImportMath.StateReset)
        {
            Answer(uid, op, StatusAlready, "", entry.Record, id);
            return;
        }

        // An empty plan, such as one from a scan that found nothing, answers nothing without any
        // record.
        var plan = ImportMath.Combine(found, TreeImport.FullLevel);
        if (plan.Empty)
        {
            Answer(uid, op, StatusNothing, "", null, id);
            return;
        }

        // A preview record uses the word "preview" as its state and is never stored; only a
        // commit's done record goes into the ledger.
        var record = new ImportMath.Record
        {
            State = op == OpCommit ? ImportMath.StateDone : OpPreview,
            At = Now(),
            Plan = plan
        };
        // A commit replaces any reset row for this id with the new done record.
        if (op == OpCommit)
        {
            Ledger[id] = new Entry { Id = id, Name = Clip(name, MaxName), Host = Clip(host, MaxName), Record = record };
            Save();
            Plugin.Log.LogInfo(
                $"Character importer: {Clip(name, MaxName)} ({id.ToString(CultureInfo.InvariantCulture)}) brought a character across from " +
                $"{plan.Sources}, tree level {TreeImport.Level(id)}, {plan.Bosses.Count} boss(es), {plan.Skills.Count} skill(s).");
        }
        Answer(uid, op, record.State, "", record, id);
    }

    /// <summary>Refuses a character this server has already seen arrive under another account.</summary>
    private static bool Bind(long id, string name, string host, out Entry entry)
    {
        // An id the server has not seen binds freely.
        Ledger.TryGetValue(id, out entry);
        if (entry == null) return true;
        // Hosts are compared only when both are known; a different host refuses the character and
        // logs a warning.
        if (!string.IsNullOrEmpty(entry.Host) && !string.IsNullOrEmpty(host) && !Parties.SameHost(entry.Host, host))
        {
            Plugin.Log.LogWarning($"Character importer: a player on another account claimed character {id}, so nothing was changed.");
            entry = null;
            return false;
        }
        // A stored host is filled in when empty, or upgraded when the stored one counts as unbound
        // and the new one does not.
        if (string.IsNullOrEmpty(entry.Host) || (Parties.Unbound(entry.Host) && !Parties.Unbound(host)))
        {
            entry.Host = Clip(host, MaxName);
        }
        // The stored name always follows the latest name the character arrived with.
        entry.Name = Clip(name, MaxName);
        return true;
    }

    /// <summary>
    /// Takes over an import the client carries from elsewhere, when this world has no
    /// record for the character or only a reset older than that import.
    /// </summary>
    private static Entry Adopt(long id, string name, string host, Entry entry, ImportMath.Record carried)
    {
        // Only done or undone records from elsewhere are taken over; a missing, preview or reset
        // record leaves the entry as it was.
        if (carried == null || (carried.State != ImportMath.StateDone && carried.State != ImportMath.StateUndone)) return entry;
        if (entry != null)
        {
            // An existing row is replaced only when it is a reset older than the carried import;
            // for example a reset at 1000 with a carried At of 1200 is replaced, but a carried At
            // of 900 keeps the reset.
            if (entry.Record.State != ImportMath.StateReset || carried.At <= entry.Record.ResetAt) return entry;
        }
        // The new row copies the state, time, cleared flag and a copy of the plan, but no ResetAt.
        var adopted = new Entry
        {
            Id = id,
            Name = Clip(name, MaxName),
            Host = Clip(host, MaxName),
            Record = new ImportMath.Record
            {
                State = carried.State,
                At = carried.At,
                Cleared = carried.Cleared,
                Plan = ImportMath.Copy(carried.Plan)
            }
        };
        Ledger[id] = adopted;
        Save();
        Plugin.Log.LogInfo(
            $"Character importer: {adopted.Name} ({id.ToString(CultureInfo.InvariantCulture)}) came with an import made elsewhere " +
            $"({carried.State}), so this world counts it within its own rules.");
        return adopted;
    }

    // ---------------------------------------------------------------- admins

    private static void Admin(long uid, string op, string target)
    {
        // A non-admin is told so; admin answers pass id 0, so they carry no tree numbers.
        if (!AdminPanel.IsAdmin(uid))
        {
            Answer(uid, op, StatusNotAdmin, target, null, 0);
            return;
        }

        // Only a reset may create a row, so an admin can reset an online character this world has
        // no record of.
        var entry = Find(target, op == OpAdminReset, out var several);
        if (several)
        {
            Answer(uid, op, StatusSeveral, target, null, 0);
            return;
        }
        if (entry == null)
        {
            Answer(uid, op, StatusNoOne, target, null, 0);
            return;
        }

        // Whether the import was done decides below whether the tree credit is revoked.
        bool wasDone = entry.Record.State == ImportMath.StateDone;
        if (op == OpAdminUndo)
        {
            if (!wasDone)
            {
                Answer(uid, op, entry.Record.State, entry.Name, null, 0);
                return;
            }
            entry.Record.State = ImportMath.StateUndone;
        }
        else
        {
            entry.Record.State = ImportMath.StateReset;
            entry.Record.ResetAt = Now();
        }
        Save();
        // A created row or an undone import had no credit to revoke.
        if (wasDone) TreeImport.Revoked(entry.Id);

        Plugin.Log.LogInfo($"Character importer: an admin {(op == OpAdminUndo ? "undid" : "reset")} the import of {entry.Name} ({entry.Id.ToString(CultureInfo.InvariantCulture)}).");
        Answer(uid, op, StatusAdminDone, entry.Name, null, 0);
        // The target's online clients are told as well, so their characters follow the change at
        // once.
        Push(entry);
    }

    private static Entry Find(string target, bool makeIfOnline, out bool several)
    {
        several = false;
        // A blank target matches nobody.
        var text = (target ?? "").Trim();
        if (text.Length == 0) return null;

        // A number that is a ledger id wins; any other text, numeric or not, is matched against
        // names.
        if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var asked))
        {
            if (Ledger.TryGetValue(asked, out var byId)) return byId;
        }

        // Names are compared case-insensitively; two ledger rows with the name give several
        // instead of picking one.
        Entry found = null;
        foreach (var entry in Ledger.Values)
        {
            if (!string.Equals(entry.Name, text, StringComparison.OrdinalIgnoreCase)) continue;
            if (found != null)
            {
                several = true;
                return null;
            }
            found = entry;
        }
        // Without a match, only a reset goes on to look for an online player of that name.
        if (found != null || !makeIfOnline) return found;

        foreach (long uid in Online())
        {
            if (!Parties.Identify(uid, out var id, out var name, out var host)) continue;
            if (!string.Equals(name, text, StringComparison.OrdinalIgnoreCase)) continue;
            // A row created here starts as undone and is not saved here; Admin then sets it to
            // reset and saves.
            var made = new Entry { Id = id, Name = Clip(name, MaxName), Host = Clip(host, MaxName), Record = new ImportMath.Record { State = ImportMath.StateUndone } };
            Ledger[id] = made;
            return made;
        }
        return null;
    }

    private static List<long> Online()
    {
        var list = new List<long>();
        if (ZNet.instance == null) return list;
        // On a host with a local player, the server's own uid counts as online too.
        if (Player.m_localPlayer != null) list.Add(ZNet.GetUID());
        foreach (var peer in ZNet.instance.GetPeers())
        {
            if (peer != null && peer.IsReady()) list.Add(peer.m_uid);
        }
        return list;
    }

    private static void Push(Entry entry)
    {
        // Every online connection that identifies as the character gets the push, which can be
        // more than one.
        foreach (long uid in Online())
        {
            if (!Parties.Identify(uid, out var id, out _, out _)) continue;
            if (id != entry.Id) continue;
            Answer(uid, OpPush, entry.Record.State, "", entry.Record, id);
        }
    }

    // ---------------------------------------------------------------- the answer

    private static void Answer(long uid, string op, string status, string note, ImportMath.Record record, long id)
    {
        // Answer layout: wire version, op, status, note, encoded record or empty string, then tree
        // on, tree cap, gain, level, milestones and refund, the order OnAnswer reads.
        var pkg = new ZPackage();
        pkg.Write(WireVersion);
        pkg.Write(op ?? "");
        pkg.Write(status ?? "");
        pkg.Write(Clip(note, MaxName));
        pkg.Write(record != null ? ImportMath.EncodeRecord(record) : "");

        var plan = record?.Plan;
        // Points per milestone clamped to 0..10, or 1 when the setting is missing.
        int ppm = UpgradeTree.PointsPerMilestone != null ? Mathf.Clamp(UpgradeTree.PointsPerMilestone.Value, 0, 10) : 1;
        int level = 0, milestones = 0, refund = 0, gain = 0;
        // Tree numbers are worked out only for a plan and a known character id, and stay 0
        // otherwise.
        if (plan != null && id != 0)
        {
            try
            {
                level = Math.Max(0, TreeImport.Rule.Level(plan));
                milestones = TreeImport.Milestones(plan);
                // The refund is the bonus less what the milestones already give, floored at 0; for
                // example bonus 14, 3 milestones and 2 points each give 8.
                refund = Math.Max(0, TreeImport.Rule.Bonus(plan, ppm) - milestones * ppm);
                gain = TreeImport.Gain(id, plan, ppm);
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug($"Character importer: could not work out the tree numbers: {e.Message}");
            }
        }
        // The tree fields are written even when zero, so the reader's layout never changes.
        pkg.Write(UpgradeTree.On);
        pkg.Write(UpgradeTree.Cap);
        pkg.Write(gain);
        pkg.Write(level);
        pkg.Write(milestones);
        pkg.Write(refund);

        // An answer to this machine goes straight to OnAnswer with copied bytes, the mirror of
        // SendToServer.
        if (uid == ZNet.GetUID())
        {
            OnAnswer(uid, new ZPackage(pkg.GetArray()));
            return;
        }
        if (ZRoutedRpc.instance != null)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(uid, AnswerRpc, pkg);
        }
    }

    private static void OnAnswer(long sender, ZPackage pkg)
    {
        if (ZNet.instance == null || pkg == null) return;
        // Only answers that come from the server are accepted.
        if (!ConfigSync.FromServer(sender)) return;

        var view = new View();
        string recordText;
        try
        {
            // The tree numbers are clamped to fixed ranges, so a bad value cannot push the panel
            // out of range.
            if (pkg.ReadInt() != WireVersion) return;
            view.Op = Clip(pkg.ReadString(), 16);
            view.Status = Clip(pkg.ReadString(), 16);
            view.Note = Clip(pkg.ReadString(), MaxName);
            recordText = pkg.ReadString() ?? "";
            view.TreeOn = pkg.ReadBool();
            view.TreeCap = Mathf.Clamp(pkg.ReadInt(), 0, 100000);
            view.TreeGain = Mathf.Clamp(pkg.ReadInt(), 0, 100000);
            view.TreeLevel = Mathf.Clamp(pkg.ReadInt(), 0, 1000);
            view.Milestones = Mathf.Clamp(pkg.ReadInt(), 0, 100);
            view.Refund = Mathf.Clamp(pkg.ReadInt(), 0, 100000);
        }
        catch (Exception e)
        {
            Plugin.Log.LogDebug($"Could not read a character importer answer from the server: {e.Message}");
            return;
        }
        view.Record = recordText.Length > 0 ? ImportMath.DecodeRecord(recordText) : null;

        // Admin replies only report to the admin and never touch the admin's own character.
        if (view.Op == OpAdminUndo || view.Op == OpAdminReset)
        {
            TellAdmin(view);
            _pending = "";
            ViewVersion++;
            return;
        }

        var player = Player.m_localPlayer;
        if (player == null) return;

        // An answer counts as asked only when its op matches the pending one, which also clears
        // the pending op.
        bool asked = _pending == view.Op;
        if (asked) _pending = "";

        // Only the first status answer that finds no record on the server may scan the character
        // and hint at what it could import.
        if (view.Op == OpStatus && view.Status == StatusNone && _hintWanted)
        {
            _hintWanted = false;
            var available = Scan(player);
            if (available.Count > 0)
            {
                player.Message(MessageHud.MessageType.TopLeft, Loc.T("importer_hint", SourceNames(available)));
            }
        }

        // Skills are raised only by a commit this client asked for. Every other answer
        // takes on what the server now holds, so a character offline when its record
        // was taken back is still told.
        if (view.Record != null)
        {
            // A preview answer has the state "preview", matches none of these branches, and only
            // updates the view.
            if (view.Status == ImportMath.StateDone)
            {
                if (view.Op == OpCommit && asked) Commit(player, view.Record);
                else Remember(player, view.Record);
            }
            else if (view.Status == ImportMath.StateUndone)
            {
                Undo(player, view.Record, view.Op == OpUndo && asked);
            }
            else if (view.Status == ImportMath.StateReset)
            {
                Forget(player);
            }
        }

        if (view.Op == OpPush)
        {
            Tell(Loc.T(view.Status == ImportMath.StateReset ? "importer_reset_by_admin" : "importer_undone_by_admin"));
        }
        Current = view;
        ViewVersion++;
    }

    // ---------------------------------------------------------------- local apply

    /// <summary>
    /// Raises the levels an import decided on, once. A skill the character already
    /// holds above the target is left alone: this only ever raises to what the old
    /// data reached, it never lowers what has since been trained or bought the
    /// usual way.
    /// </summary>
    private static void Commit(Player player, ImportMath.Record record)
    {
        // A fresh record is built so the changes made here are kept on the character, while the
        // server's record stays as it came.
        var fresh = new ImportMath.Record
        {
            State = ImportMath.StateDone,
            At = record.At,
            Plan = ImportMath.Copy(record.Plan)
        };

        var skills = player.GetSkills();
        // Each target is raised to the plan's level, capped by SkillCaps and by 100, and only
        // upward; for example a level of 23.7 counts as 23, and with a plan of 40 and a cap of 30
        // it becomes 30, recorded as 23 to 30.
        int cap = SkillCaps.Cap();
        foreach (var s in record.Plan.Skills)
        {
            var skill = FindSkill(skills, s.Key);
            if (skill == null) continue;
            int before = Mathf.Clamp(Mathf.FloorToInt(skill.m_level), 0, 100);
            int want = Mathf.Clamp(Mathf.Min(s.Value, cap), 0, 100);
            // Skills already at or above the target are left alone and are not recorded, so Undo
            // never touches them.
            if (want <= before) continue;
            skill.m_level = want;
            skill.m_accumulator = 0f;
            // Each change keeps its before and after levels, which Undo needs to put the skill
            // back.
            fresh.Changes.Add(new ImportMath.Change { Target = s.Key, Before = before, After = want });
        }

        // Clear moves the old data aside only when asked; the result tells Undo whether to restore
        // it.
        if (ClearWanted)
        {
            fresh.Cleared = Clear(player);
        }
        Mark(player, fresh);
        // The Megin path is stored only when the plan has one.
        if (fresh.Plan.Megin.Length > 0) player.m_customData[MeginKey] = fresh.Plan.Megin;
        _clearWanted = false;
        SaveProfile();
        Tell(Loc.T("importer_done"));
    }

    /// <summary>
    /// Marks an import the server holds as done on a character that does not yet
    /// carry it as done, without changing any level.
    /// </summary>
    private static void Remember(Player player, ImportMath.Record record)
    {
        // A character already marked done keeps its marker and its recorded changes.
        var have = Marker(player);
        if (have != null && have.State == ImportMath.StateDone) return;
        // The record has no changes, so a later undo on this character lowers no level; a cleared
        // flag already on the character carries over.
        Mark(player, new ImportMath.Record
        {
            State = ImportMath.StateDone,
            At = record.At,
            Cleared = have != null && have.Cleared,
            Plan = ImportMath.Copy(record.Plan)
        });
        if (record.Plan.Megin.Length > 0) player.m_customData[MeginKey] = record.Plan.Megin;
    }

    /// <summary>
    /// Puts back what an import did here, but only where the level is still the one
    /// the import left: anything taught, bought or trained since stays.
    /// </summary>
    private static void Undo(Player player, ImportMath.Record record, bool told)
    {
        // A character with no marker only notes the undone import the server holds.
        var have = Marker(player);
        if (have == null)
        {
            // Nothing on this character yet: note the undone import the server holds.
            Mark(player, new ImportMath.Record { State = ImportMath.StateUndone, At = record.At, Plan = ImportMath.Copy(record.Plan) });
            return;
        }
        // Only a done marker is undone, so a repeated undo changes nothing.
        if (have.State != ImportMath.StateDone) return;

        var skills = player.GetSkills();
        foreach (var change in have.Changes)
        {
            var skill = FindSkill(skills, change.Target);
            if (skill == null) continue;
            float now = skill.m_level;
            // ImportMath.UndoLevel works out the level to return to from the recorded before and
            // after levels and the current level.
            int back = ImportMath.UndoLevel(change.Before, change.After, now);
            // A skill is only ever lowered here, never raised.
            if (back >= Mathf.FloorToInt(skill.m_level)) continue;
            skill.m_level = back;
            skill.m_accumulator = 0f;
        }

        // Data moved aside by Clear is put back before the marker loses its cleared flag.
        if (have.Cleared) Restore(player);
        have.State = ImportMath.StateUndone;
        have.Cleared = false;
        have.Changes.Clear();
        Mark(player, have);
        // The Megin path leaves with the import.
        player.m_customData.Remove(MeginKey);
        SaveProfile();
        if (told) Tell(Loc.T("importer_undone"));
    }

    /// <summary>Puts back what an import did, when its record is taken away outright.</summary>
    private static void Forget(Player player)
    {
        // A done import is undone first, so its raised levels fall back before the record goes.
        var have = Marker(player);
        if (have != null && have.State == ImportMath.StateDone)
        {
            Undo(player, have, false);
        }
        // Kept data is restored even when the import was no longer done.
        if (player.m_customData.ContainsKey(KeptKey))
        {
            Restore(player);
        }
        // The marker is removed entirely, so the character looks never imported.
        Mark(player, null);
        player.m_customData.Remove(MeginKey);
        SaveProfile();
    }

    /// <summary>
    /// Moves the old mods' saved progress out of the way, keeping a copy on the
    /// character until the character asks for it back.
    /// </summary>
    private static bool Clear(Player player)
    {
        // Kept data from an earlier clear is unpacked and added to, not replaced.
        var kept = ImportMath.Unpack(player.m_customData.TryGetValue(KeptKey, out var old) ? old : "");
        var texts = Texts(player);
        int moved = 0;
        foreach (var found in Found)
        {
            foreach (var key in found.Keys)
            {
                // Keys carry a two-character prefix: "c:" for custom data, "t:" for known texts
                // and "s:" for an orphan skill type number.
                if (key.Length < 3) continue;
                var rest = key.Substring(2);
                if (key.StartsWith("c:", StringComparison.Ordinal))
                {
                    if (player.m_customData.TryGetValue(rest, out var v))
                    {
                        kept.Add(new KeyValuePair<string, string>(key, v));
                        player.m_customData.Remove(rest);
                        moved++;
                    }
                }
                else if (key.StartsWith("t:", StringComparison.Ordinal))
                {
                    if (texts != null && texts.TryGetValue(rest, out var v))
                    {
                        kept.Add(new KeyValuePair<string, string>(key, v));
                        texts.Remove(rest);
                        moved++;
                    }
                }
                else if (key.StartsWith("s:", StringComparison.Ordinal) &&
                         int.TryParse(rest, NumberStyles.Integer, CultureInfo.InvariantCulture, out int type))
                {
                    // An orphan moved aside is removed from Orphans, so Saved stops writing it
                    // into saves.
                    var o = Orphans.Find(x => x.Type == type);
                    if (o != null)
                    {
                        // Level and accumulator are stored as "level|accumulator" in round-trip
                        // format and invariant culture, the form Restore parses.
                        kept.Add(new KeyValuePair<string, string>(key,
                            o.Level.ToString("R", CultureInfo.InvariantCulture) + "|" + o.Accumulator.ToString("R", CultureInfo.InvariantCulture)));
                        // Removing the orphan here also keeps a later restore from finding a
                        // duplicate type.
                        Orphans.Remove(o);
                        moved++;
                    }
                }
            }
        }
        // When nothing moved, KeptKey is left untouched and the cleared flag stays false.
        if (moved == 0) return false;
        player.m_customData[KeptKey] = ImportMath.Pack(kept);
        Plugin.Log.LogInfo($"Character importer: moved {moved} entries of the old mod's data aside, kept for an undo.");
        return true;
    }

    /// <summary>Puts saved progress back, without writing over anything written since.</summary>
    private static void Restore(Player player)
    {
        // Entries come back only where the key or skill type is absent now, so data written since
        // is kept.
        if (!player.m_customData.TryGetValue(KeptKey, out var text)) return;
        var texts = Texts(player);
        int back = 0;
        foreach (var pair in ImportMath.Unpack(text))
        {
            if (pair.Key.Length < 3) continue;
            var rest = pair.Key.Substring(2);
            if (pair.Key.StartsWith("c:", StringComparison.Ordinal))
            {
                // An existing custom-data key wins over the kept copy.
                if (!player.m_customData.ContainsKey(rest))
                {
                    player.m_customData[rest] = pair.Value;
                    back++;
                }
            }
            else if (pair.Key.StartsWith("t:", StringComparison.Ordinal))
            {
                if (texts != null && !texts.ContainsKey(rest))
                {
                    texts[rest] = pair.Value;
                    back++;
                }
            }
            else if (pair.Key.StartsWith("s:", StringComparison.Ordinal) &&
                     int.TryParse(rest, NumberStyles.Integer, CultureInfo.InvariantCulture, out int type))
            {
                var parts = (pair.Value ?? "").Split('|');
                // A skill entry comes back only when both numbers parse and no orphan of that type
                // exists.
                if (parts.Length == 2 &&
                    float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float level) &&
                    float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float accumulator) &&
                    !Orphans.Exists(o => o.Type == type))
                {
                    // The owner may not be set yet; take this character's skills for it.
                    var skills = player.GetSkills();
                    if (_orphanOwner == null && skills != null) _orphanOwner = skills;
                    Orphans.Add(new Orphan { Type = type, Level = level, Accumulator = accumulator });
                    back++;
                }
            }
        }
        // The kept copy is removed even when some entries were not put back, so those are dropped.
        player.m_customData.Remove(KeptKey);
        Plugin.Log.LogInfo($"Character importer: put {back} entries of the old mod's data back on the character.");
    }

    /// <summary>
    /// Reflected access to the player's known texts and the Skills internals; each may be null, and
    /// every use checks for that first.
    /// </summary>
    private static readonly AccessTools.FieldRef<Player, Dictionary<string, string>> KnownTexts =
        SafeAccess.FieldRef<Player, Dictionary<string, string>>("m_knownTexts");

    private static readonly AccessTools.FieldRef<Skills, Dictionary<Skills.SkillType, Skills.Skill>> SkillData =
        SafeAccess.FieldRef<Skills, Dictionary<Skills.SkillType, Skills.Skill>>("m_skillData");

    private static readonly Func<Skills, Skills.SkillType, Skills.Skill> SkillOf =
        SafeAccess.Call<Func<Skills, Skills.SkillType, Skills.Skill>>(
            typeof(Skills), "GetSkill", typeof(Skills.SkillType));

    /// <summary>
    /// The character's skill for a target name, or null when the name cannot be
    /// resolved or the skill cannot be had.
    /// </summary>
    private static Skills.Skill FindSkill(Skills skills, string target)
    {
        // A type of 0 means the target could not be resolved.
        var type = Resolve(target);
        if (skills == null || type == (Skills.SkillType)0 || SkillOf == null) return null;
        try
        {
            return SkillOf(skills, type);
        }
        catch (Exception)
        {
            return null;
        }
    }

    internal static Skills.SkillType Resolve(string target)
    {
        // An empty target resolves to 0, the value every caller treats as none.
        if (string.IsNullOrEmpty(target)) return (Skills.SkillType)0;
        // Targets with the mod's "cysara." prefix resolve through Jotunn's skill manager to the
        // types it assigned.
        if (target.StartsWith("cysara.", StringComparison.Ordinal))
        {
            try
            {
                var def = Jotunn.Managers.SkillManager.Instance.GetSkill(target);
                return def?.m_skill ?? (Skills.SkillType)0;
            }
            catch (Exception)
            {
                return (Skills.SkillType)0;
            }
        }
        try
        {
            // Other targets parse as enum names, case-sensitively; Enum.Parse also accepts
            // numbers, so "999" parses, fails IsDefined and gives 0.
            var parsed = (Skills.SkillType)Enum.Parse(typeof(Skills.SkillType), target);
            return Enum.IsDefined(typeof(Skills.SkillType), parsed)
                ? parsed
                : (Skills.SkillType)0;
        }
        catch (Exception)
        {
            return (Skills.SkillType)0;
        }
    }

    /// <summary>A skill's name in the current language.</summary>
    internal static string SkillName(string target)
    {
        // The mod's own skills use their own translation keys from OwnSkillWords.
        if (target != null && OwnSkillWords.TryGetValue(target, out var own))
            return Loc.T(own);
        var type = Resolve(target);
        if (type == (Skills.SkillType)0 || Localization.instance == null) return target ?? "";
        var name = Localization.instance.Localize("$skill_" + type.ToString().ToLowerInvariant());
        // A localized result starting with '[' is treated as untranslated, and the target is shown
        // instead.
        return !string.IsNullOrEmpty(name) && name[0] != '[' ? name : target;
    }

    /// <summary>An own skill's translation key, for each skill this mod registers.</summary>
    private static readonly Dictionary<string, string> OwnSkillWords = new(StringComparer.Ordinal)
    {
        ["cysara.blacksmithing"] = "smith_skill",
        ["cysara.building"] = "pack_skill_building",
        ["cysara.exploration"] = "pack_skill_exploration",
        ["cysara.foraging"] = "rest_skill_foraging",
        ["cysara.mining"] = "rest_skill_mining",
        ["cysara.packhorse"] = "rest_skill_packhorse",
        ["cysara.ranching"] = "pack_skill_ranching",
        ["cysara.sailing"] = "rest_skill_sailing",
        ["cysara.tenacity"] = "pack_skill_tenacity",
        ["cysara.vitality"] = "pack_skill_vitality",
    };

    internal static string SourceName(string source)
    {
        return Loc.T("importer_source_" + source);
    }

    internal static string SourceNames(IList<ImportMath.Summary> found)
    {
        // Source names are translated and joined with ", " for the hint message.
        var list = new List<string>();
        foreach (var summary in found) list.Add(SourceName(summary.Source));
        return string.Join(", ", list.ToArray());
    }

    internal static string MeginName(string id)
    {
        if (string.IsNullOrEmpty(id)) return "";
        // The Norse word falls back to the id when NorseNames has no entry for it.
        string norse = id;
        foreach (var w in NorseNames.Words)
        {
            if (w.Id != id) continue;
            norse = w.Norse;
            break;
        }
        var rendered = Loc.T("norse_m_" + id);
        // The translation is added in parentheses only when Loc.T returns something other than the
        // key itself.
        return rendered.Length > 0 && rendered != "norse_m_" + id ? norse + " (" + rendered + ")" : norse;
    }

    /// <summary>
    /// The plan of a character's import as this server keeps it, or null unless that
    /// import is done.
    /// </summary>
    internal static ImportMath.Plan Credit(long character)
    {
        // Returns credit only on the server and only while the import is on and done.
        if (!On) return null;
        // Id 0 never has a row.
        if (character == 0 || ZNet.instance == null || !ZNet.instance.IsServer()) return null;
        if (_path == null) EnsureLoaded();
        if (!Ledger.TryGetValue(character, out var entry)) return null;
        return entry.Record.State == ImportMath.StateDone ? entry.Record.Plan : null;
    }

    /// <summary>The import state this server has on file for a character.</summary>
    internal static string StateOf(long character)
    {
        // StateOf gives none for a character with no row.
        EnsureLoaded();
        return Ledger.TryGetValue(character, out var entry) ? entry.Record.State : StatusNone;
    }

    /// <summary>
    /// Removes one character's row outright, so the import can be offered again and
    /// its tree upgrades stop being counted for it.
    /// </summary>
    internal static void PilotForget(long character)
    {
        // Only the server removes rows; the file is saved before TreeImport is told.
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        EnsureLoaded();
        if (!Ledger.Remove(character)) return;
        Save();
        TreeImport.Revoked(character);
    }

    /// <summary>
    /// The console command: opens the panel, undoes, lets an admin undo or reset a
    /// character by name, or tells the status. Buttons are nicer, but a player stuck
    /// behind a mod that handles input first still needs a way out.
    /// </summary>
    internal static void Run(string[] args)
    {
        // The first word is trimmed and lowercased; the rest is joined back with spaces, so "undo
        // Some Name" targets "Some Name".
        var first = args != null && args.Length > 0 ? args[0].Trim().ToLowerInvariant() : "";
        var rest = args != null && args.Length > 1 ? string.Join(" ", args, 1, args.Length - 1).Trim() : "";

        // No word, "preview" or "open" opens the panel.
        if (first.Length == 0 || first == OpPreview || first == "open")
        {
            CharacterImportPanel.Open();
            return;
        }
        // A bare undo undoes this player's own import; with a name it becomes an admin undo.
        if (first == OpUndo && rest.Length == 0)
        {
            Ask(OpUndo);
            return;
        }
        if (first == OpUndo)
        {
            Ask(OpAdminUndo, rest);
            return;
        }
        // A bare "reset" falls through to the help text.
        if (first == "reset" && rest.Length > 0)
        {
            Ask(OpAdminReset, rest);
            return;
        }
        // Status reads the local marker only, without asking the server.
        if (first == OpStatus)
        {
            var record = Marker(Player.m_localPlayer);
            Tell(Loc.T("importer_status", StateWord(record?.State ?? StatusNone)));
            return;
        }
        Tell(Loc.T("importer_help"));
    }

    /// <summary>
    /// Any state other than done, undone or reset reads as none.
    /// </summary>
    internal static string StateWord(string state) => state switch
    {
        ImportMath.StateDone => Loc.T("importer_state_done"),
        ImportMath.StateUndone => Loc.T("importer_state_undone"),
        ImportMath.StateReset => Loc.T("importer_state_reset"),
        _ => Loc.T("importer_state_none")
    };

    private static void TellAdmin(View view)
    {
        // Any other status is shown as the target's current state, for example when an admin undo
        // finds the import is not done.
        string line = view.Status switch
        {
            StatusNotAdmin => Loc.T("importer_admin_not_admin"),
            StatusNoOne => Loc.T("importer_admin_no_one", view.Note),
            StatusSeveral => Loc.T("importer_admin_several", view.Note),
            StatusAdminDone => Loc.T(view.Op == OpAdminUndo ? "importer_admin_undone" : "importer_admin_reset", view.Note),
            _ => Loc.T("importer_admin_state", view.Note, StateWord(view.Status))
        };
        Tell(line);
    }

    internal static void Tell(string text)
    {
        // Messages go to the screen and to the console.
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, text);
        // Console failures are ignored.
        try { Console.instance?.Print(text); } catch (Exception) { }
    }

    private static void SaveProfile()
    {
        try
        {
            // A failed save only means the change is written at the game's next save.
            Game.instance?.SavePlayerProfile(false);
        }
        catch (Exception e)
        {
            Plugin.Log.LogDebug($"Character importer: the character will be saved at the next save: {e.Message}");
        }
    }

    private static bool Has(List<ImportMath.Summary> list, string source)
    {
        foreach (var s in list)
        {
            if (s.Source == source) return true;
        }
        return false;
    }

    private static bool Allow(long uid)
    {
        // A first message, or one more than 10 seconds after the window opened, starts a new
        // window at count 1.
        if (!WindowStart.TryGetValue(uid, out var start) || Time.time - start > Window)
        {
            WindowStart[uid] = Time.time;
            WindowCount[uid] = 1;
            return true;
        }
        // The window does not slide: within it the 13th message and every later one are refused.
        int count = WindowCount.TryGetValue(uid, out var c) ? c + 1 : 1;
        WindowCount[uid] = count;
        return count <= MaxPerWindow;
    }

    private static long Now()
    {
        // Seconds since the Unix epoch in UTC; Adopt compares At and ResetAt in these units.
        return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
    }

    private static float _pendingAt;
    private static bool _timedOut;

    /// <summary>
    /// The world's import file: beside the save of a local world, otherwise in the
    /// config folder under the world's name.
    /// </summary>
    private static string _path;

    private static string PathFor()
    {
        // Without a world there is no path, and EnsureLoaded does nothing.
        var world = ZNet.World;
        if (world == null) return null;
        try
        {
            // A local world keeps its file beside its save, for example "Foo.db" gives
            // "Foo.cysara-import.json".
            if (world.m_fileSource == FileHelpers.FileSource.Local)
            {
                string db = world.GetDBPath();
                if (!string.IsNullOrEmpty(db) && db.EndsWith(".db", StringComparison.OrdinalIgnoreCase))
                {
                    return db.Substring(0, db.Length - 3) + ".cysara-import.json";
                }
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogDebug($"Character importer: no world save path, using the config folder: {e.Message}");
        }
        // Otherwise the world name is cut down to letters, digits, '-' and '_', so "My World!"
        // gives "cysara-import-My_World_.json" in the config folder.
        var sb = new StringBuilder();
        string name = world.m_name ?? "world";
        for (int i = 0; i < name.Length; i++)
        {
            char c = name[i];
            sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
        }
        return Path.Combine(BepInEx.Paths.ConfigPath, "cysara-import-" + sb + ".json");
    }

    private static bool _clearWanted;
    private static Player _seen;
    private static string _pending = "";

    private static readonly List<ImportMath.Summary> Found = new();

    private static void EnsureLoaded()
    {
        // Only the server holds a ledger, and the file is read again only when the world's path
        // changes.
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        var path = PathFor();
        if (path == null || path == _path) return;
        _path = path;
        Ledger.Clear();
        try
        {
            if (File.Exists(path))
            {
                Parse(File.ReadAllText(path, Encoding.UTF8));
                Plugin.Log.LogInfo($"Character importer: loaded {Ledger.Count} character record(s) from {path}.");
            }
        }
        catch (Exception e)
        {
            Ledger.Clear();
            // An unreadable file is copied aside, without overwriting the original, and the world
            // starts empty.
            try { File.Copy(path, path + ".unreadable", overwrite: true); }
            catch (Exception) { }
            Plugin.Log.LogWarning($"Character importer: could not read {path}, so the world starts with no import records. A copy was kept beside it as .unreadable. {e.Message}");
        }
    }

    private static void Save()
    {
        if (_path == null) return;
        // Writes to a temporary file first, so an interrupted write leaves the previous file
        // whole.
        string temp = _path + ".tmp";
        try
        {
            File.WriteAllText(temp, ToJson(), new UTF8Encoding(false));
            if (File.Exists(_path))
            {
                // If the replace fails, the old file is deleted and the temporary file is moved
                // into its place.
                try { File.Replace(temp, _path, null); return; }
                catch (Exception) { File.Delete(_path); }
            }
            // Save does nothing until EnsureLoaded has set a path.
            File.Move(temp, _path);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Character importer: could not save {_path}: {e.Message}");
        }
    }

    private static string ToJson()
    {
        var sb = new StringBuilder();
        // The JSON is built by hand; ids are written as quoted strings, which Parse reads back
        // through JsonLong.
        sb.Append("{\n  \"characters\": [");
        bool first = true;
        foreach (var kv in Ledger)
        {
            var entry = kv.Value;
            sb.Append(first ? "" : ",");
            // The record is stored as its encoded string, quoted inside the JSON.
            sb.Append("\n    {\"id\": \"").Append(entry.Id.ToString(CultureInfo.InvariantCulture)).Append("\", \"name\": ");
            Quote(sb, entry.Name);
            sb.Append(", \"host\": ");
            Quote(sb, entry.Host);
            sb.Append(", \"record\": ");
            Quote(sb, ImportMath.EncodeRecord(entry.Record));
            sb.Append("}");
            first = false;
        }
        sb.Append("\n  ]\n}\n");
        return sb.ToString();
    }

    private static void Quote(StringBuilder sb, string text)
    {
        sb.Append('"');
        string t = text ?? "";
        for (int i = 0; i < t.Length; i++)
        {
            char c = t[i];
            if (c == '"' || c == '\\') sb.Append('\\').Append(c);
            else if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
            else sb.Append(c);
        }
        sb.Append('"');
    }

    private static void Parse(string json)
    {
        int pos = 0;
        // A missing or malformed characters array leaves the ledger empty.
        var root = Parties.ReadJson(json, ref pos) as Dictionary<string, object>;
        if (root == null || !root.TryGetValue("characters", out var chars)) return;
        if (chars is not List<object> list) return;
        foreach (var item in list)
        {
            if (item is not Dictionary<string, object> e) continue;
            long id = Parties.JsonLong(e, "id");
            var record = ImportMath.DecodeRecord(Parties.JsonString(e, "record"));
            // Rows with id 0 or an undecodable record are skipped, and for a repeated id the first
            // row is kept.
            if (id == 0 || record == null || Ledger.ContainsKey(id)) continue;
            Ledger[id] = new Entry
            {
                Id = id,
                Name = Clip(Parties.JsonString(e, "name"), MaxName),
                Host = Clip(Parties.JsonString(e, "host"), MaxName),
                Record = record
            };
        }
    }

    /// <summary>
    /// Cuts a string to at most <paramref name="max"/> characters; null gives an empty string.
    /// </summary>
    private static string Clip(string text, int max)
    {
        // Clip gives "" for null; for example "abcdef" with max 4 gives "abcd".
        if (text == null) return "";
        return text.Length <= max ? text : text.Substring(0, max);
    }
}
