/*
 * Lets a dedicated server keep each joining player's character, while the client plays from the
 * server's copy and leaves the data in its own profile as it was. On connect the client registers
 * its reply handlers and waits; once peer info is in, it sends one request, and the server answers
 * with a mode, a random session token and any stored bytes. HoldSpawn holds the spawn until that
 * answer arrives, Begin snapshots the local data and picks the buffer that LoadInto feeds the
 * player, and saves, the spawn and the timer in Tick upload the player's bytes with the token. The
 * server checks token, rate, size and format before storing, and admin commands sent over an RPC
 * list, restore or reset stored characters, ending any live session on them. Client state sits in
 * static fields that ResetClient clears; server state is the Sessions map keyed by each
 * connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using CysaRa.Patches;

namespace CysaRa.Content
{
    internal static class ServerCharacters
    {
        /// <summary>
        /// OnConnection registers the handlers under these names, so both sides must use the same
        /// strings for an Invoke to reach its handler.
        /// </summary>
        internal const string RequestRpc = "CysaRa_ServerCharacterRequest";
        internal const string ReplyRpc = "CysaRa_ServerCharacterReply";
        internal const string SaveRpc = "CysaRa_ServerCharacterSave";
        internal const string NoticeRpc = "CysaRa_ServerCharacterNotice";
        internal const string AdminRpc = "CysaRa_ServerCharacterAdmin";
        internal const string AdminReplyRpc = "CysaRa_ServerCharacterAdminReply";
        /// <summary>
        /// Written first in every request, reply and save package; the client fails on a reply with
        /// another number, and the server drops a save with another number.
        /// </summary>
        private const int Protocol = 1;
        /// <summary>
        /// Seconds HoldSpawn holds the spawn for the server's reply before it fails, or spawns as
        /// normal when the synced setting is known to be off.
        /// </summary>
        private const float WaitLimit = 40f;
        /// <summary>
        /// Seconds between timed uploads; every upload that is actually attempted moves the next
        /// timed one this far ahead.
        /// </summary>
        private const float UploadEvery = 300f;
        /// <summary>
        /// Seconds between a failure and the logout, so the centre message stays up for a while
        /// first.
        /// </summary>
        private const float LeaveDelay = 8f;
        private const int LocalBackupsToKeep = 5;

        /// <summary>
        /// Server-controlled setting; ServerOn needs it true, and HoldSpawn trusts a false value
        /// only when IsServerControlled says it came from the server.
        /// </summary>
        internal static Synced<bool> Keep;
        /// <summary>
        /// On a first join with no stored copy, picks Fresh over First.
        /// </summary>
        internal static Synced<bool> StartFresh;

        /// <summary>
        /// Sent as its int value in the reply, so these numbers are part of what both sides must
        /// agree on.
        /// </summary>
        internal enum Mode { Off = 0, First = 1, Fresh = 2, Stored = 3, Error = 4 }

        /// <summary>
        /// Client states: Idle before a connection, Waiting for the reply, Off when the server
        /// keeps no characters, Active while playing the server copy, Stopped after an admin
        /// restore or reset (saves are captured but not sent), and Failed while counting down to
        /// logout.
        /// </summary>
        private enum Phase { Idle, Waiting, Off, Active, Stopped, Failed }

        private static Phase _phase = Phase.Idle;
        private static bool _requested;
        /// <summary>
        /// Below zero means the wait has not started; the first HoldSpawn call in Waiting sets it.
        /// </summary>
        private static float _waitSince = -1f;
        private static Mode _mode = Mode.Off;
        private static string _token;
        /// <summary>
        /// Bytes from a Stored reply, already checked with TryRead before being kept.
        /// </summary>
        private static byte[] _serverData;
        private static PlayerProfile _profile;
        /// <summary>
        /// The exact array the profile held at Begin; GuardDiskSave compares by reference, not by
        /// content.
        /// </summary>
        private static byte[] _localBytes;
        private static bool _begun;
        /// <summary>
        /// What LoadInto loads from, refreshed by each capture; null means the player gets default
        /// items.
        /// </summary>
        private static byte[] _buffer;
        private static bool _spawned;
        private static bool _toldJoin;
        private static float _nextUpload;
        /// <summary>
        /// Starts at -100 so the one-second gap in Upload never blocks the first send.
        /// </summary>
        private static float _lastUpload = -100f;
        /// <summary>
        /// Below zero means no logout is scheduled; float.MaxValue means Logout was already called.
        /// </summary>
        private static float _leaveAt = -1f;
        private static float _nextFailMessage;
        private static string _failText;
        private static bool _warnedSize;

        /// <summary>
        /// Accessor for the profile's player data array; Begin and GuardDiskSave treat a null
        /// accessor as unavailable.
        /// </summary>
        private static readonly AccessTools.FieldRef<PlayerProfile, byte[]> PlayerData =
            SafeAccess.FieldRef<PlayerProfile, byte[]>("m_playerData");

        /// <summary>
        /// A failure here is only logged, so the rest of the feature still loads without the
        /// console command.
        /// </summary>
        internal static void RegisterCommand()
        {
            try
            {
                CommandManager.Instance.AddConsoleCommand(new Command());
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(
                    "Could not add the servercharacter console command: " + e.Message);
            }
        }

        /// <summary>
        /// Command and admin output goes to the in-game console when there is one, and to the log
        /// in every case.
        /// </summary>
        private static void Print(string text)
        {
            try
            {
                if (Console.instance != null)
                {
                    Console.instance.Print(text);
                }
            }
            catch (Exception)
            {
                // The console may not be set up; the log still has it.
            }

            Plugin.Log.LogInfo(text);
        }

        /// <summary>
        /// True only on a dedicated server with Keep on; a listen host, or Keep off, answers
        /// requests with Off.
        /// </summary>
        private static bool ServerOn
        {
            get
            {
                return ZNet.instance != null && ZNet.instance.IsServer() &&
                       ZNet.instance.IsDedicated() && Keep != null && Keep.Value;
            }
        }

        /// <summary>
        /// Each peer gets its handlers on its own RPC; the client first clears everything from any
        /// earlier session, so an old token, buffer or phase can't carry into the new join.
        /// </summary>
        internal static void OnConnection(ZNet znet, ZNetPeer peer)
        {
            if (znet == null || peer == null || peer.m_rpc == null)
            {
                return;
            }

            if (znet.IsServer())
            {
                peer.m_rpc.Register<ZPackage>(RequestRpc, OnRequest);
                peer.m_rpc.Register<ZPackage>(SaveRpc, OnSave);
                peer.m_rpc.Register<string>(AdminRpc, OnAdmin);
            }
            else
            {
                ResetClient();
                _phase = Phase.Waiting;
                peer.m_rpc.Register<ZPackage>(ReplyRpc, OnReply);
                peer.m_rpc.Register<string>(NoticeRpc, OnNotice);
                peer.m_rpc.Register<string>(AdminReplyRpc, OnAdminReply);
            }
        }

        /// <summary>
        /// Sends the request at most once per connection, and only once the server peer is ready;
        /// an empty name is allowed because the server prefers the peer's own player name.
        /// </summary>
        internal static void AfterPeerInfo(ZNet znet)
        {
            if (znet == null || znet.IsServer() || _phase != Phase.Waiting || _requested)
            {
                return;
            }

            var server = znet.GetServerPeer();
            if (server == null || server.m_rpc == null || !server.IsReady())
            {
                return;
            }

            _requested = true;
            var pkg = new ZPackage();
            pkg.Write(Protocol);
            pkg.Write(Game.instance?.GetPlayerProfile()?.GetName() ?? "");
            server.m_rpc.Invoke(RequestRpc, pkg);
        }

        /// <summary>
        /// Store migration runs only on a dedicated server, the only kind that serves characters.
        /// </summary>
        internal static void ServerOpened(ZNet znet)
        {
            if (znet != null && znet.IsServer() && znet.IsDedicated())
            {
                ServerCharacterStore.Migrate();
            }
        }

        /// <summary>
        /// Without a session, any later save arriving on this connection is ignored by OnSave.
        /// </summary>
        internal static void OnDisconnect(ZNet znet, ZNetPeer peer)
        {
            if (znet != null && znet.IsServer() && peer != null && peer.m_rpc != null)
            {
                Sessions.Remove(peer.m_rpc);
            }
        }

        /// <summary>
        /// Must match the field initialisers, such as -100 for _lastUpload and -1 for _waitSince
        /// and _leaveAt.
        /// </summary>
        private static void ResetClient()
        {
            _phase = Phase.Idle;
            _requested = false;
            _waitSince = -1f;
            _mode = Mode.Off;
            _token = null;
            _serverData = null;
            _profile = null;
            _localBytes = null;
            _begun = false;
            _buffer = null;
            _spawned = false;
            _toldJoin = false;
            _nextUpload = 0f;
            _lastUpload = -100f;
            _leaveAt = -1f;
            _nextFailMessage = 0f;
            _failText = null;
            _warnedSize = false;
        }

        internal static void GameDestroyed()
        {
            ResetClient();
        }

        /// <summary>
        /// Only a reply in Waiting is used, so a late or second reply can't change an Active or
        /// Failed session. Fields are read in the order Reply writes them.
        /// </summary>
        private static void OnReply(ZRpc rpc, ZPackage pkg)
        {
            if (_phase != Phase.Waiting)
            {
                return;
            }

            try
            {
                int protocol = pkg.ReadInt();
                if (protocol != Protocol)
                {
                    Fail(Loc.T("srvchar_fail_bad"), "the server answered with protocol " +
                        protocol + " instead of " + Protocol);
                    return;
                }

                var mode = (Mode)pkg.ReadInt();
                string token = pkg.ReadString();
                byte[] stored = pkg.ReadByteArray();
                string detail = pkg.ReadString();

                // Off returns before the guard and token checks, so a server that keeps no
                // characters never needs them.
                switch (mode)
                {
                    case Mode.Off:
                        _phase = Phase.Off;
                        return;
                    case Mode.Error:
                        Fail(Loc.T("srvchar_fail_server"), "the server could not read its copy of " +
                            "this character: " + detail);
                        return;
                    // Stored bytes must read here too before the client accepts them, so a bad
                    // copy fails the join instead of the load.
                    case Mode.Stored:
                        ServerCharacterData.Summary check;
                        string whyNot;
                        if (!ServerCharacterData.TryRead(stored, out check, out whyNot))
                        {
                            Fail(Loc.T("srvchar_fail_bad"), "the server's copy of this character " +
                                "did not read here: " + whyNot);
                            return;
                        }

                        _serverData = stored;
                        break;
                    // These carry no data; Begin builds the buffer from the local profile or
                    // leaves it null.
                    case Mode.First:
                    case Mode.Fresh:
                        break;
                    default:
                        Fail(Loc.T("srvchar_fail_bad"), "the server answered with an unknown mode " +
                            ((int)mode));
                        return;
                }

                // Even a valid answer leads to failure when the guards are not in place.
                if (!ServerCharacterGuards.InPlace())
                {
                    Fail(Loc.T("srvchar_fail_guard"), "the patches that keep the local character " +
                        "file safe are not in place, so this join is refused");
                    return;
                }

                if (string.IsNullOrEmpty(token))
                {
                    Fail(Loc.T("srvchar_fail_bad"), "the server did not send a session token");
                    return;
                }

                // The only place the client turns Active, with mode and token set together.
                _mode = mode;
                _token = token;
                _phase = Phase.Active;
                Plugin.Log.LogInfo("Server characters: this server keeps characters (" +
                    mode.ToString().ToLowerInvariant() + "). The character file on this PC is left as it is.");
            }
            catch (Exception e)
            {
                Fail(Loc.T("srvchar_fail_bad"), "the server's answer about this character " +
                    "could not be read: " + e.Message);
            }
        }

        /// <summary>
        /// Logs only the first failure, but each call replaces the shown text and the menu notice;
        /// the logout time is set once, so repeated failures don't put it off, and clearing
        /// _nextFailMessage shows the message at once.
        /// </summary>
        private static void Fail(string text, string log)
        {
            if (_phase != Phase.Failed)
            {
                Plugin.Log.LogError("Server characters: " + log +
                    ". Not spawning; going back to the menu. Nothing was saved, and the character " +
                    "file on this PC is untouched.");
            }

            _phase = Phase.Failed;
            _failText = text;
            PendingMenuNotice = text;
            if (_leaveAt < 0f)
            {
                _leaveAt = Time.realtimeSinceStartup + LeaveDelay;
            }

            _nextFailMessage = 0f;
            ShowFailure();
        }

        /// <summary>
        /// Shows at most once every three seconds, however often LeaveIfDue calls it.
        /// </summary>
        private static void ShowFailure()
        {
            if (Time.realtimeSinceStartup < _nextFailMessage || _failText == null)
            {
                return;
            }

            _nextFailMessage = Time.realtimeSinceStartup + 3f;
            try
            {
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                    _failText + "\n" + Loc.T("srvchar_leaving"), 0, null, true, true);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// _leaveAt is set to float.MaxValue before Logout, so later calls see it as not yet due
        /// and logout is attempted once, even if it throws.
        /// </summary>
        private static void LeaveIfDue()
        {
            ShowFailure();
            if (_leaveAt < 0f || Time.realtimeSinceStartup < _leaveAt)
            {
                return;
            }

            Game game = Game.instance;
            if (game == null || game.IsShuttingDown())
            {
                return;
            }

            _leaveAt = float.MaxValue;
            try
            {
                game.Logout(true, true);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Server characters: could not go back to the menu: " + e.Message);
            }
        }

        /// <summary>
        /// True holds the spawn. Example: the first call in Waiting at t=10 sets _waitSince to 10;
        /// calls up to t=49.9 hold, and from t=50 the limit is passed. A failure keeps holding
        /// while LeaveIfDue counts down; Active holds until Begin succeeds; other phases don't
        /// hold.
        /// </summary>
        internal static bool HoldSpawn()
        {
            if (ZNet.instance == null || ZNet.instance.IsServer())
            {
                return false;
            }

            switch (_phase)
            {
                case Phase.Waiting:
                    float now = Time.realtimeSinceStartup;
                    if (_waitSince < 0f)
                    {
                        _waitSince = now;
                    }

                    if (now - _waitSince < WaitLimit)
                    {
                        return true;
                    }

                    // Only a value that came from the server and is false lets the spawn go ahead;
                    // an unsynced or true value is taken as the server keeping characters.
                    if (Keep != null && Keep.IsServerControlled && !Keep.Value)
                    {
                        Plugin.Log.LogWarning("Server characters: the server did not answer in " +
                            "time, but its Server keeps characters setting is off, so spawning as normal.");
                        _phase = Phase.Off;
                        return false;
                    }

                    Fail(Loc.T("srvchar_fail_noanswer"), "the server did not answer about this " +
                        "character within " + WaitLimit + " seconds");
                    return true;
                case Phase.Active:
                    return !Begin();
                case Phase.Failed:
                    LeaveIfDue();
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Runs once per session; without a profile or accessor it returns false, so the spawn
        /// stays held and the next call tries again. Stored uses the server bytes, First uses a
        /// copy of the local bytes so the local array is not shared with the buffer, and Fresh, or
        /// First with no local data, leaves null for a default start.
        /// </summary>
        private static bool Begin()
        {
            if (_begun)
            {
                return true;
            }

            PlayerProfile profile = Game.instance?.GetPlayerProfile();
            if (profile == null || PlayerData == null)
            {
                return false;
            }

            _profile = profile;
            _localBytes = PlayerData(profile);
            BackupLocal(profile);
            _buffer = _mode == Mode.Stored
                ? _serverData
                : _mode == Mode.First && _localBytes != null ? (byte[])_localBytes.Clone() : null;
            _begun = true;
            return true;
        }

        /// <summary>
        /// Only profiles stored as local files are copied. The UTC stamp sorts in time order, so
        /// ordering names from last to first puts the newest first and everything from the sixth on
        /// is deleted; with seven copies, indices 5 and 6, the two oldest, go. A second copy within
        /// the same second is skipped. Errors are only logged.
        /// </summary>
        private static void BackupLocal(PlayerProfile profile)
        {
            try
            {
                if (profile.m_fileSource != FileHelpers.FileSource.Local)
                {
                    Plugin.Log.LogInfo("Server characters: this character is saved in the " +
                        "cloud, so no extra local copy was made. It is still never " +
                        "overwritten with server data.");
                    return;
                }

                string file = profile.GetPath();
                if (string.IsNullOrEmpty(file) || !File.Exists(file))
                {
                    return;
                }

                string dir = Path.Combine(Paths.ConfigPath, "cysara-character-backups");
                Directory.CreateDirectory(dir);
                string prefix = ServerCharacterStore.Safe(profile.GetFilename()) + "-before-server-";
                string target = Path.Combine(dir, prefix +
                    DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture) + ".fch.bak");
                if (!File.Exists(target))
                {
                    File.Copy(file, target);
                }

                string[] old = Directory.GetFiles(dir, prefix + "*.fch.bak")
                    .OrderByDescending(f => Path.GetFileName(f), StringComparer.Ordinal).ToArray();
                for (int i = LocalBackupsToKeep; i < old.Length; i++)
                {
                    File.Delete(old[i]);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Server characters: could not make the extra copy of the " +
                    "local character file (it is still never overwritten): " + e.Message);
            }
        }

        /// <summary>
        /// False before Begin and for any profile object other than the one Begin took.
        /// </summary>
        internal static bool OwnsProfile(PlayerProfile profile)
        {
            return _begun && profile != null && profile == _profile;
        }

        /// <summary>
        /// True means this code handled the profile. The id is set before the phase check, so a
        /// Failed session still gets the profile's id but no data. A load error switches to Failed
        /// but still returns true.
        /// </summary>
        internal static bool LoadInto(PlayerProfile profile, Player player)
        {
            if (!OwnsProfile(profile) || player == null)
            {
                return false;
            }

            player.SetPlayerID(profile.GetPlayerID(), profile.GetName());
            if (_phase != Phase.Active && _phase != Phase.Stopped)
            {
                return true;
            }

            try
            {
                if (_buffer != null)
                {
                    player.Load(new ZPackage(_buffer));
                }
                else
                {
                    player.GiveDefaultItems();
                    if (_mode == Mode.Fresh)
                    {
                        ApplyLooks(player, _localBytes);
                    }
                }
            }
            catch (Exception e)
            {
                Fail(Loc.T("srvchar_fail_load"), "the character did not load: " + e);
            }

            return true;
        }

        /// <summary>
        /// Only the summary of the local bytes is read; when TryRead succeeds but has no looks, why
        /// is null, hence the fallback text in the log.
        /// </summary>
        private static void ApplyLooks(Player player, byte[] local)
        {
            if (local == null)
            {
                return;
            }

            ServerCharacterData.Summary looks;
            string why;
            if (!ServerCharacterData.TryRead(local, out looks, out why) || !looks.HasLooks)
            {
                Plugin.Log.LogWarning("Server characters: could not read the looks from the local " +
                    "character, so the fresh character has the default looks: " +
                    (why ?? "no looks in this format"));
                return;
            }

            player.SetBeard(looks.Beard);
            player.SetHair(looks.Hair);
            player.SetSkinColor(looks.SkinColor);
            player.SetHairColor(looks.HairColor);
            player.SetPlayerModel(looks.Model);
        }

        /// <summary>
        /// True claims the save for this code. Nothing is taken before OnSpawned, and a Stopped
        /// session still refreshes _buffer but sends nothing, so it can't overwrite the admin's
        /// restore or reset.
        /// </summary>
        internal static bool CaptureOnSave(PlayerProfile profile, Player player)
        {
            if (!OwnsProfile(profile))
            {
                return false;
            }

            if ((_phase != Phase.Active && _phase != Phase.Stopped) || !_spawned || player == null)
            {
                return true;
            }

            try
            {
                var pkg = new ZPackage();
                player.Save(pkg);
                _buffer = pkg.GetArray();
                if (_phase == Phase.Active)
                {
                    Upload(_buffer, true);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Server characters: could not take the character's save data: " + e.Message);
            }

            return true;
        }

        /// <summary>
        /// Any other array, even one with the same content, is replaced with the array taken at
        /// Begin, so the profile saved to disk holds the local data as it was then.
        /// </summary>
        internal static void GuardDiskSave(PlayerProfile profile)
        {
            if (PlayerData == null || !OwnsProfile(profile))
            {
                return;
            }

            if (!ReferenceEquals(PlayerData(profile), _localBytes))
            {
                // Something put server data (or an empty buffer) into the local copy;
                // putting ours back keeps the local file untouched.
                Plugin.Log.LogWarning("Server characters: something put server data into the " +
                    "local character before saving it, so the local data was put back first.");
                PlayerData(profile) = _localBytes;
            }
        }

        /// <summary>
        /// Acts only for the local player, after Begin, and not once Failed. The join message shows
        /// once per session.
        /// </summary>
        internal static void OnSpawned(Player player)
        {
            if (player == null || player != Player.m_localPlayer || !_begun)
            {
                return;
            }

            if (_phase == Phase.Failed)
            {
                return;
            }

            _spawned = true;
            if (!_toldJoin)
            {
                _toldJoin = true;
                player.Message(MessageHud.MessageType.Center, Loc.T("srvchar_join"));
                player.Message(MessageHud.MessageType.TopLeft, Loc.T("srvchar_join"));
            }

            // Forced, so it is sent right away unless the last send was under a second ago.
            if (_phase == Phase.Active)
            {
                // Now the server has the full character, which is what its backups
                // and any restore are made of.
                try
                {
                    var pkg = new ZPackage();
                    player.Save(pkg);
                    _buffer = pkg.GetArray();
                    Upload(_buffer, true);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("Server characters: could not send the character after spawning: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Failed only counts down to logout; uploads happen only when Active, spawned and the
        /// timer is due. A capture error moves the timer forward by UploadEvery, so it is not
        /// retried on every call.
        /// </summary>
        internal static void Tick()
        {
            if (_phase == Phase.Idle || _phase == Phase.Off)
            {
                return;
            }

            if (_phase == Phase.Failed)
            {
                LeaveIfDue();
                return;
            }

            if (_phase != Phase.Active || !_spawned ||
                Time.realtimeSinceStartup < _nextUpload)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            try
            {
                var pkg = new ZPackage();
                player.Save(pkg);
                _buffer = pkg.GetArray();
                Upload(_buffer, false);
            }
            catch (Exception e)
            {
                _nextUpload = Time.realtimeSinceStartup + UploadEvery;
                Plugin.Log.LogError("Server characters: could not take the character's data for the regular save: " + e.Message);
            }
        }

        /// <summary>
        /// Force skips the timer but not the one-second gap. Example: a forced send at t=100 sets
        /// the next timed one to t=400, and a forced call at t=100.5 is dropped. The timer moves
        /// before the null and size checks, so an oversized character is retried only once per
        /// interval.
        /// </summary>
        private static void Upload(byte[] data, bool force)
        {
            float now = Time.realtimeSinceStartup;
            if (!force && now < _nextUpload)
            {
                return;
            }

            if (now - _lastUpload < 1f)
            {
                return;
            }

            _nextUpload = now + UploadEvery;
            if (data == null || _token == null)
            {
                return;
            }

            // The same limit OnSave applies, which adds 64 bytes for the array's length prefix.
            if (data.Length > 400000)
            {
                if (!_warnedSize)
                {
                    _warnedSize = true;
                    Plugin.Log.LogError("Server characters: this character's data is " + data.Length +
                        " bytes, more than the " + 400000 + " the server takes, so it " +
                        "is not sent. The server keeps its last copy.");
                }

                return;
            }

            ZNetPeer server = ZNet.instance?.GetServerPeer();
            if (server == null || server.m_rpc == null)
            {
                return;
            }

            // Set only when a package actually goes out.
            _lastUpload = now;
            var pkg = new ZPackage();
            pkg.Write(Protocol);
            pkg.Write(_token);
            pkg.Write(data);
            server.m_rpc.Invoke(SaveRpc, pkg);
        }

        /// <summary>
        /// Restored or reset turns Active into Stopped, so later saves stay in _buffer and are not
        /// sent over the admin's change; other phases stay as they are. Any other code, such as
        /// refused, only shows a message, and uploads go on.
        /// </summary>
        private static void OnNotice(ZRpc rpc, string code)
        {
            switch (code)
            {
                case "restored":
                    _phase = _phase == Phase.Active ? Phase.Stopped : _phase;
                    string text1 = Loc.T("srvchar_stopped_restored");
                    Plugin.Log.LogWarning("Server characters: " + text1);
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center, text1);
                    break;
                case "reset":
                    _phase = _phase == Phase.Active ? Phase.Stopped : _phase;
                    string text2 = Loc.T("srvchar_stopped_reset");
                    Plugin.Log.LogWarning("Server characters: " + text2);
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center, text2);
                    break;
                default:
                    string text0 = Loc.T("srvchar_refused");
                    Plugin.Log.LogWarning("Server characters: " + text0);
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center, text0);
                    break;
            }
        }

        /// <summary>
        /// Each line is printed separately; a null text prints one empty line.
        /// </summary>
        private static void OnAdminReply(ZRpc rpc, string text)
        {
            foreach (string line in (text ?? "").Split('\n'))
            {
                Print(line);
            }
        }

        /// <summary>
        /// Set by Fail; MenuStarted shows it once after the logout and then clears it.
        /// </summary>
        internal static string PendingMenuNotice;

        internal static void MenuStarted()
        {
            string pending = PendingMenuNotice;
            if (pending == null)
            {
                return;
            }

            PendingMenuNotice = null;
            try
            {
                var popup = new WarningPopup(Loc.T("srvchar_title"), pending, delegate { UnifiedPopup.Pop(); }, false);
                UnifiedPopup.Push(popup);
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Server characters: could not show the menu notice: " + e.Message);
            }
        }

        /// <summary>
        /// Null when the connection is no longer among the peers; every handler then does nothing.
        /// </summary>
        private static ZNetPeer PeerOf(ZRpc rpc)
        {
            if (ZNet.instance == null || rpc == null)
            {
                return null;
            }

            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer != null && peer.m_rpc == rpc)
                {
                    return peer;
                }
            }

            return null;
        }

        /// <summary>
        /// Sixteen bytes from the cryptographic generator, written as 32 hex characters once the
        /// dashes are removed.
        /// </summary>
        private static string NewToken()
        {
            var bytes = new byte[16];
            using (System.Security.Cryptography.RandomNumberGenerator rng =
                System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }

            return BitConverter.ToString(bytes).Replace("-", "");
        }

        /// <summary>
        /// Writes the five fields in the order OnReply reads them; nulls become empty values so the
        /// layout never changes.
        /// </summary>
        private static void Reply(ZRpc rpc, Mode mode, string token, byte[] data, string detail)
        {
            var pkg = new ZPackage();
            pkg.Write(Protocol);
            pkg.Write((int)mode);
            pkg.Write(token ?? "");
            pkg.Write(data ?? new byte[0]);
            pkg.Write(detail ?? "");
            rpc.Invoke(ReplyRpc, pkg);
        }

        /// <summary>
        /// Any earlier session on this connection is dropped first. The peer's own player name is
        /// preferred over the name the client sent. Other connections on the same folder lose their
        /// sessions, so only the newest one can save to that character. A stored copy that exists
        /// but can't be read gives Error, and no session is made.
        /// </summary>
        private static void OnRequest(ZRpc rpc, ZPackage pkg)
        {
            try
            {
                ZNetPeer peer = PeerOf(rpc);
                if (peer == null)
                {
                    return;
                }

                // A second request from the same connection replaces the first.
                Sessions.Remove(rpc);
                pkg.ReadInt();
                string clientName = pkg.ReadString();

                // The answer Off lets the client spawn as normal, with no session kept.
                if (!ServerOn)
                {
                    Reply(rpc, Mode.Off, null, null, null);
                    return;
                }

                string sock = peer.m_socket?.GetHostName();
                string name = string.IsNullOrEmpty(peer.m_playerName) ? clientName : peer.m_playerName;
                if (string.IsNullOrEmpty(sock) || string.IsNullOrEmpty(name))
                {
                    Plugin.Log.LogError("Server characters: a player joined without a platform " +
                        "id or character name, so they can't spawn.");
                    Reply(rpc, Mode.Error, null, null, "no platform id or character name");
                    return;
                }

                string folder = ServerCharacterStore.FolderFor(sock, name);
                foreach (ZRpc other in Sessions.Where(kv =>
                    string.Equals(kv.Value.Folder, folder, StringComparison.OrdinalIgnoreCase))
                    .Select(kv => kv.Key).ToList())
                {
                    Sessions.Remove(other);
                }

                ServerCharacterData.Stored stored;
                string why;
                ServerCharacterStore.LoadResult result = ServerCharacterStore.Load(folder, out stored, out why);

                byte[] bytes = null;
                Mode mode;
                if (result == ServerCharacterStore.LoadResult.None)
                {
                    // StartFresh is read at each first join, so changing it affects only later
                    // first joins.
                    mode = StartFresh != null && StartFresh.Value ? Mode.Fresh : Mode.First;
                }
                else if (result == ServerCharacterStore.LoadResult.Found)
                {
                    mode = Mode.Stored;
                    bytes = stored.Data;
                }
                else
                {
                    Plugin.Log.LogError("Server characters: the stored copy of " + name + " in " + folder +
                        " can't be read (" + why + "). They can't spawn until an admin restores a " +
                        "backup with servercharacter restore. Nothing was deleted.");
                    Reply(rpc, Mode.Error, null, null, why);
                    return;
                }

                string token = NewToken();
                Sessions[rpc] = new Session
                {
                    Id = PlayerIds.Bare(sock),
                    Name = name,
                    Folder = folder,
                    Token = token,
                };
                Plugin.Log.LogInfo("Server characters: " + name + " joined, " +
                    (mode == Mode.Stored ? "sending the stored copy" : mode == Mode.Fresh ? "first join, starting fresh" : "first join, taking their own character") + ".");
                Reply(rpc, mode, token, bytes, null);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Server characters: could not answer a join: " + e);
                try
                {
                    // Only the exception's type name goes back to the client as the detail.
                    Reply(rpc, Mode.Error, null, null, e.GetType().Name);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Checks run in this order: a known session on a live peer, protocol and token, ServerOn,
        /// a two-second rate limit, size, format, then the store. Token and rate failures are
        /// silent; the others send refused. Example: saves at t=10 and t=11.5, and the second is
        /// dropped. LastSave moves only after the format passes, so a refused save doesn't hold
        /// back the next.
        /// </summary>
        private static void OnSave(ZRpc rpc, ZPackage pkg)
        {
            try
            {
                Session session;
                if (!Sessions.TryGetValue(rpc, out session) || PeerOf(rpc) == null)
                {
                    return;
                }

                int protocol = pkg.ReadInt();
                string token = pkg.ReadString();
                if (protocol != Protocol || !string.Equals(token, session.Token, StringComparison.Ordinal))
                {
                    Plugin.Log.LogWarning("Server characters: refused a save for " + session.Name +
                        " that did not carry this session's token.");
                    return;
                }

                if (!ServerOn)
                {
                    return;
                }

                float now = Time.realtimeSinceStartup;
                if (now - session.LastSave < 2f)
                {
                    return;
                }

                // The remaining bytes include the array's length prefix, and they are measured
                // before the array is read.
                int declared = pkg.Size() - pkg.GetPos();
                if (declared > 400000 + 64)
                {
                    Plugin.Log.LogWarning("Server characters: refused a save for " + session.Name +
                        " that was too big.");
                    rpc.Invoke(NoticeRpc, "refused");
                    return;
                }

                byte[] data = pkg.ReadByteArray();
                ServerCharacterData.Summary summary;
                string why;
                if (!ServerCharacterData.TryRead(data, out summary, out why))
                {
                    Plugin.Log.LogWarning("Server characters: refused a save for " + session.Name + ": " + why +
                        ". The last good copy stays.");
                    rpc.Invoke(NoticeRpc, "refused");
                    return;
                }

                if (!summary.FullyChecked && !session.WarnedUnchecked)
                {
                    session.WarnedUnchecked = true;
                    Plugin.Log.LogWarning("Server characters: " + session.Name + " saves in a newer game " +
                        "format (" + summary.Version + ") than CysaRa fully checks, so only its size " +
                        "and header were checked. Backups are still kept.");
                }

                session.LastSave = now;
                // The last argument is true only until this session's first save succeeds.
                if (!ServerCharacterStore.Save(session.Folder, session.Id, session.Name, data, !session.Saved, out why))
                {
                    Plugin.Log.LogError("Server characters: could not store " + session.Name + ": " + why +
                        ". The last good copy stays.");
                    rpc.Invoke(NoticeRpc, "refused");
                    return;
                }

                session.Saved = true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Server characters: a save could not be handled, the last good copy stays: " + e.Message);
            }
        }

        /// <summary>
        /// Admin rights are checked by host name, and an exception from IsAdmin counts as not
        /// admin. Only a dedicated server runs the commands: list with no arguments, restore with a
        /// name and a backup, reset with a name; anything else returns the usage text. The off note
        /// is added whenever Keep is not on.
        /// </summary>
        private static void OnAdmin(ZRpc rpc, string line)
        {
            try
            {
                ZNetPeer peer = PeerOf(rpc);
                if (peer == null || ZNet.instance == null)
                {
                    return;
                }

                string sock = peer.m_socket?.GetHostName();
                bool isAdmin = false;
                try
                {
                    isAdmin = !string.IsNullOrEmpty(sock) && ZNet.instance.IsAdmin(sock);
                }
                catch (Exception)
                {
                }

                if (!isAdmin)
                {
                    Plugin.Log.LogWarning("Server characters: " + (peer.m_playerName ?? "someone") +
                        " tried servercharacter without being an admin.");
                    rpc.Invoke(AdminReplyRpc, Loc.T("srvchar_admin_not_admin"));
                    return;
                }

                if (!ZNet.instance.IsDedicated())
                {
                    rpc.Invoke(AdminReplyRpc, Loc.T("srvchar_admin_not_dedicated"));
                    return;
                }

                string[] args = (line ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                string sub = args.Length > 0 ? args[0].ToLowerInvariant() : "";
                string result;
                if (sub == "list" && args.Length == 1)
                {
                    result = List();
                }
                else if (sub == "restore" && args.Length == 3)
                {
                    result = Restore(peer, args[1], args[2]);
                }
                else if (sub == "reset" && args.Length == 2)
                {
                    result = Reset(peer, args[1]);
                }
                else
                {
                    result = Loc.T("srvchar_usage");
                }

                if (Keep == null || !Keep.Value)
                {
                    result += "\n" + Loc.T("srvchar_admin_off_note");
                }

                rpc.Invoke(AdminReplyRpc, result);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Server characters: an admin command failed: " + e);
                try
                {
                    rpc.Invoke(AdminReplyRpc, Loc.T("srvchar_admin_failed", e.GetType().Name));
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// At most 60 entries are shown: the check fails on the 61st, after shown has reached 60.
        /// Each entry lists up to 12 of its backups.
        /// </summary>
        private static string List()
        {
            var entries = ServerCharacterStore.All();
            if (entries.Count == 0)
            {
                return Loc.T("srvchar_admin_none");
            }

            var text = new StringBuilder();
            int shown = 0;
            foreach (ServerCharacterStore.Entry e in entries)
            {
                if (shown++ >= 60)
                {
                    break;
                }

                List<string> backups = ServerCharacterStore.Backups(e.Folder);
                string recent = backups.Count == 0 ? Loc.T("srvchar_admin_no_backups") : string.Join(", ", backups.Take(12).ToArray());
                if (text.Length > 0)
                {
                    text.Append('\n');
                }

                text.Append(Loc.T("srvchar_admin_entry", e.Id, e.Name, ServerCharacterStore.Describe(e.Folder), recent));
            }

            return text.ToString();
        }

        /// <summary>
        /// Accepts id/name or a bare name. The name goes through Safe and is lowercased, and the id
        /// goes through IdFolder before comparing, with case ignored. Exactly one match is needed:
        /// a bare name stored under two ids is ambiguous, while giving the id picks one.
        /// </summary>
        private static ServerCharacterStore.Entry Find(string text, out string problem)
        {
            problem = null;
            string id = null;
            string name = text ?? "";
            int slash = name.IndexOf('/');
            if (slash >= 0)
            {
                id = name.Substring(0, slash);
                name = name.Substring(slash + 1);
            }

            string wanted = ServerCharacterStore.Safe(name).ToLowerInvariant();
            var matches = ServerCharacterStore.All().Where(e =>
                string.Equals(e.Name, wanted, StringComparison.OrdinalIgnoreCase) &&
                (id == null || string.Equals(e.Id, ServerCharacterStore.IdFolder(id), StringComparison.OrdinalIgnoreCase))).ToList();
            if (matches.Count == 1)
            {
                return matches[0];
            }

            problem = matches.Count == 0 ? Loc.T("srvchar_admin_not_found", text) : Loc.T("srvchar_admin_ambiguous", text);
            return null;
        }

        /// <summary>
        /// Sessions are stopped only after the store reports success, so a failed restore leaves
        /// players as they were.
        /// </summary>
        private static string Restore(ZNetPeer admin, string who, string backup)
        {
            string problem;
            ServerCharacterStore.Entry entry = Find(who, out problem);
            if (entry == null)
            {
                return problem;
            }

            if (!ServerCharacterStore.Restore(entry.Folder, backup, out problem))
            {
                return Loc.T("srvchar_admin_failed", problem);
            }

            Plugin.Log.LogWarning("Server characters: " + (admin.m_playerName ?? "an admin") +
                " restored " + entry.Id + "/" + entry.Name + " from " + backup + ".");
            StopSessionsFor(entry.Folder, "restored");
            return Loc.T("srvchar_admin_restored", entry.Id + "/" + entry.Name, backup);
        }

        /// <summary>
        /// As with Restore, the live session is stopped only once the store has reset the folder.
        /// </summary>
        private static string Reset(ZNetPeer admin, string who)
        {
            string problem;
            ServerCharacterStore.Entry entry = Find(who, out problem);
            if (entry == null)
            {
                return problem;
            }

            if (!ServerCharacterStore.Reset(entry.Folder, out problem))
            {
                return Loc.T("srvchar_admin_failed", problem);
            }

            Plugin.Log.LogWarning("Server characters: " + (admin.m_playerName ?? "an admin") +
                " reset " + entry.Id + "/" + entry.Name + ".");
            StopSessionsFor(entry.Folder, "reset");
            return Loc.T("srvchar_admin_reset", entry.Id + "/" + entry.Name);
        }

        /// <summary>
        /// Full paths are compared with case ignored, so two spellings of the same folder still
        /// match. Removing the session makes that client's later saves find none and be ignored.
        /// </summary>
        private static void StopSessionsFor(string folder, string code)
        {
            // A current client finished loading its character before a restore or
            // reset, so without this an admin fixing a broken save leaves that player
            // still playing the broken copy, which their next save puts back.
            foreach (ZRpc rpc in Sessions.Where(kv =>
                string.Equals(Path.GetFullPath(kv.Value.Folder), Path.GetFullPath(folder), StringComparison.OrdinalIgnoreCase))
                .Select(kv => kv.Key).ToList())
            {
                Sessions.Remove(rpc);
                try
                {
                    rpc.Invoke(NoticeRpc, code);
                }
                catch (Exception)
                {
                    // Gone already; they find out when they next try to save.
                }
            }
        }

        /// <summary>
        /// Per-connection server state. Saved stays false until the first stored save, and LastSave
        /// starts at -100 so the first save is never rate-limited.
        /// </summary>
        private sealed class Session
        {
            public string Id;
            public string Name;
            public string Folder;
            public string Token;
            public bool Saved;
            public bool WarnedUnchecked;
            public float LastSave = -100f;
        }

        /// <summary>
        /// Keyed by connection; filled by OnRequest and emptied by disconnect, a new request,
        /// another connection on the same folder, or an admin restore or reset.
        /// </summary>
        private static readonly Dictionary<ZRpc, Session> Sessions = new Dictionary<ZRpc, Session>();

        /// <summary>
        /// Client console command that joins its arguments with spaces and sends them to the
        /// server, which does every check; the host itself counts as not connected.
        /// </summary>
        private sealed class Command : Jotunn.Entities.ConsoleCommand
        {
            public override string Name { get { return "servercharacter"; } }

            public override string Help { get { return Loc.T("srvchar_help"); } }

            public override void Run(string[] args)
            {
                if (args == null || args.Length == 0)
                {
                    ServerCharacters.Print(Loc.T("srvchar_usage"));
                    return;
                }

                ZNetPeer server = ZNet.instance != null && !ZNet.instance.IsServer()
                    ? ZNet.instance.GetServerPeer() : null;
                if (server == null || server.m_rpc == null)
                {
                    ServerCharacters.Print(Loc.T("srvchar_cmd_not_connected"));
                    return;
                }

                server.m_rpc.Invoke(ServerCharacters.AdminRpc, string.Join(" ", args));
                ServerCharacters.Print(Loc.T("srvchar_cmd_sent"));
            }
        }
    }
}
