/*
 * Carries push-to-talk or voice-activated chat between players who are near each other, using the
 * game's routed messages. Each client reads its microphone ring, resamples it to 16 kHz, applies
 * gain and packs up to three encoded 320-sample frames into one packet for the server. The server
 * checks where the packet came from, its rate budget and the server mute list, then relays a copy
 * to every ready peer in range that has recently said it is listening, plus an echo to the sender
 * when asked. Receivers keep one Speaker per voice, with its own decoder, feed and audio source,
 * and place or pan it each tick. Tick drives both roles every frame and does nothing until
 * RegisterRpcs has succeeded; Reset tears all client and listener state down.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Entities;
using Jotunn.Managers;
using CysaRa.Patches;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    // The server picks the listeners itself, out of its own view of where everybody is,
    // and relays each piece of voice only to those in range who said they are listening.
    internal static class ProximityVoice
    {
        /// <summary>
        /// Server-wide settings: On reads Enabled on both sides, and RangeNow clamps Range, using
        /// 30 when it is not bound yet.
        /// </summary>
        internal static Synced<bool> Enabled;
        internal static Synced<float> Range;
        // Names of the players the server won't let anybody hear at all.
        internal static Synced<string> ServerMutes;

        /// <summary>
        /// Local settings, read fresh every tick; every reader checks for null so nothing breaks
        /// before the config is bound.
        /// </summary>
        internal static ConfigEntry<bool> UseMicrophone;
        internal static ConfigEntry<KeyboardShortcut> TalkKey;
        internal static PlayerOption<bool> VoiceActivation;
        internal static PlayerOption<float> ActivationLevel;
        internal static ConfigEntry<string> Device;
        internal static ConfigEntry<float> Volume;
        internal static ConfigEntry<string> OutputDevice;
        internal static ConfigEntry<float> Ducking;
        internal static ConfigEntry<string> MutedPlayers;
        internal static ConfigEntry<bool> HearMyself;
        internal static ConfigEntry<float> MicGain;
        internal static ConfigEntry<bool> AutoGain;
        internal static ConfigEntry<string> PlayerVolumes;

        internal const string DeviceKey = "1 - Quality of Life/Voice microphone device";
        internal const string OutputKey = "1 - Quality of Life/Voice output device";

        /// <summary>
        /// Message names; both ends must register these same strings or packets are never delivered
        /// to a handler.
        /// </summary>
        internal const string UpRpc = "CysaRa_VoiceUp";
        internal const string DownRpc = "CysaRa_VoiceDown";
        internal const string HelloRpc = "CysaRa_VoiceHello";

        /// <summary>
        /// Every package starts with this byte, and each handler silently drops a package whose
        /// first byte differs.
        /// </summary>
        private const byte Version = 1;
        /// <summary>
        /// On an up packet this bit asks the server for a copy back; on a down packet it marks that
        /// copy, so the receiver treats it as the player's own voice.
        /// </summary>
        private const byte EchoFlag = 1;

        // Past this many queued bytes a peer has stopped reading; more voice for it is dropped.
        private const int QueueLimit = 24000;
        /// <summary>
        /// Push-to-talk keeps sending this long after the key is released, so the last syllable is
        /// not cut off.
        /// </summary>
        private const float TalkTail = 0.25f;
        /// <summary>
        /// The microphone stays open this long after release, so a quick second press does not have
        /// to reopen the device.
        /// </summary>
        private const float KeepOpen = 2f;
        /// <summary>
        /// With voice activation, sending continues this long after the last frame at or above the
        /// threshold.
        /// </summary>
        private const float GateHold = 0.4f;
        /// <summary>
        /// A speaker counts as talking, and this client as on air, within this many seconds of the
        /// last packet.
        /// </summary>
        private const float SpeakingFor = 0.35f;
        private const float DuckFor = 0.6f;
        /// <summary>
        /// Also used as the number of rolloff curve keys and as each voice source's priority.
        /// </summary>
        private const int MostSpeakers = 16;
        /// <summary>
        /// Marks are drawn only for heads within this many metres of the camera, and at most
        /// MarkCount of them at once.
        /// </summary>
        private const float MarkReach = 60f;
        private const int MarkCount = 8;

        /// <summary>
        /// Last mute text parsed into ServerMuted, so the set is rebuilt only when the setting's
        /// text changes.
        /// </summary>
        private static string _serverMutesText;
        private static string _mutesText;
        /// <summary>
        /// Next Time.time at which RefreshMutes re-reads the settings; it runs at most once a
        /// second.
        /// </summary>
        private static float _mutesAt;
        /// <summary>
        /// Tick returns straight away until RegisterRpcs succeeds; Reset clears it again.
        /// </summary>
        private static bool _registered;
        private static bool _talking;
        // The key held for talking - the one that was pressed.
        private static KeyCode _talkMain;
        /// <summary>
        /// Deadlines in Time.time seconds: tail of push-to-talk, keep-open after release,
        /// voice-activation hold, next microphone retry and next hello.
        /// </summary>
        private static float _tailUntil;
        private static float _openUntil;
        private static float _gateUntil;
        private static float _retryAt;
        private static float _helloAt;
        /// <summary>
        /// The listening state last told to the server; a change sends a hello at once.
        /// </summary>
        private static bool _helloListening;
        private static VoiceEncoder _encoder;
        /// <summary>
        /// Once set, Capture never opens the microphone again for the session; Reset does not clear
        /// it.
        /// </summary>
        private static bool _encodeBroken;
        /// <summary>
        /// Write position in Payload; byte 0 is held for the frame count, so an open packet starts
        /// at 1.
        /// </summary>
        private static int _payloadAt;
        private static int _payloadFrames;
        /// <summary>
        /// _frameSeq counts every encoded frame; _packetSeq is the number of the first frame in the
        /// current packet, so receivers can spot gaps from seq plus frame count.
        /// </summary>
        private static ushort _frameSeq;
        private static ushort _packetSeq;
        /// <summary>
        /// The looping one-second microphone clip, its length in samples and the read cursor that
        /// trails the device's write position.
        /// </summary>
        private static AudioClip _micClip;
        private static string _micDevice;
        private static int _micLength;
        private static int _micRead;
        /// <summary>
        /// _micChunk holds samples read straight from the clip; _micWide holds them after
        /// resampling to 16 kHz.
        /// </summary>
        private static float[] _micChunk;
        private static float[] _micWide;
        private static VoiceMath.Resampler _resampler;
        /// <summary>
        /// How many 16 kHz samples are already in FrameF toward the next 320-sample frame.
        /// </summary>
        private static int _frameFill;
        private static bool _micOpen;
        private static bool _toldNoMic;
        /// <summary>
        /// Set by NoMic and cleared when a device opens; the HUD shows the no-microphone state from
        /// it.
        /// </summary>
        private static bool _noMic;
        private static bool _toldCodec;
        private static bool _toldMutedByServer;
        private static bool _toldMicOff;
        /// <summary>
        /// Output sample rate, read from AudioSettings when the first speaker is made, and used for
        /// each feed and for the carrier clip's length.
        /// </summary>
        private static int _outputRate;
        // Nothing is ever read out of this: the source's clip only tells Unity how
        // long the loop is.
        private static AudioClip _ones;
        /// <summary>
        /// Per-second counters that Rates turns into the *Rate figures shown by the stats command.
        /// </summary>
        private static int _sentBytes;
        private static int _heardBytes;
        private static int _sentRate;
        private static int _heardRate;
        private static float _rateAt;
        /// <summary>
        /// Frames made up by the decoder for lost packets, counted for the whole session.
        /// </summary>
        private static int _concealed;
        /// <summary>
        /// True while voices play through VoiceOut on a chosen output device instead of through
        /// Unity sources.
        /// </summary>
        private static bool _direct;
        /// <summary>
        /// Set whenever SpeakerList changes; UpdateSpeakers then hands VoiceOut a fresh array of
        /// feeds.
        /// </summary>
        private static bool _feedsDirty;
        private static string _outWanted;
        private static bool _outFailed;
        private static string _volumesText;
        private static string _deviceText;
        /// <summary>
        /// Automatic picking: the device list the candidates were built from, their order, the
        /// loudest level heard from each, which one is on trial, and whether one has been settled
        /// on.
        /// </summary>
        private static string[] _known;
        private static string[] _candidates;
        private static float[] _peaks;
        private static int _candidate;
        private static bool _settled;
        private static bool _manual;
        private static string _manualName;
        /// <summary>
        /// Samples probed so far on the current candidate, or on a device chosen by name.
        /// </summary>
        private static int _probeSamples;
        private static int _manualSamples;
        /// <summary>
        /// When the device opened and how many samples came out of it since, used to spot a device
        /// that delivers nothing.
        /// </summary>
        private static float _openedAt;
        private static int _openSamples;
        private static bool _toldSilent;
        private static bool _toldAllSilent;
        private static bool _toldMissing;
        /// <summary>
        /// Set by Monitor, so Capture keeps the microphone open for a settings meter even without
        /// talking.
        /// </summary>
        private static float _monitorUntil;
        /// <summary>
        /// When push-to-talk started, so the HUD waits 0.8 s before calling it soundless.
        /// </summary>
        private static float _talkSince;
        private static int _capturedSamples;
        private static int _capturedRate;
        private static int _encodedBytes;
        private static int _encodedRate;
        private static int _sentPackets;
        private static int _echoes;
        private static GameObject _hudBarBack;
        private static RectTransform _hudBar;
        private static GameObject _hud;
        private static Image _hudIcon;
        private static Text _hudText;
        // What the indicator is showing, and how often the wording's re-worked.
        private static string _hudShown;
        private static float _hudCheckAt;
        private static Sprite _micSprite;

        /// <summary>
        /// Offered to the console for completion; Run handles each of them.
        /// </summary>
        private static readonly string[] Verbs =
        {
            "devices", "mute", "unmute", "mutes", "volume", "stats"
        };

        /// <summary>
        /// Server side only, keyed by peer uid. Gone collects expired keys so the dictionary is not
        /// changed while it is being enumerated.
        /// </summary>
        private static readonly Dictionary<long, Listener> Listeners = new Dictionary<long, Listener>();
        private static readonly List<long> Gone = new List<long>();
        /// <summary>
        /// Case-insensitive, so a server mute of a name matches any capitalisation of it.
        /// </summary>
        private static readonly HashSet<string> ServerMuted =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Reused for every relayed copy; SendDown clears it before writing.
        /// </summary>
        private static readonly ZPackage DownPackage = new ZPackage();
        /// <summary>
        /// Filled by VoiceMath.Frames with the offset and length of each frame inside a payload.
        /// </summary>
        private static readonly int[] Starts = new int[5];
        private static readonly int[] Sizes = new int[5];
        /// <summary>
        /// Speakers keyed by uid, with -1 kept for this player's own echo; SpeakerList holds the
        /// same objects for ordered loops and never grows past MostSpeakers.
        /// </summary>
        private static readonly Dictionary<long, Speaker> Speakers = new Dictionary<long, Speaker>();
        private static readonly List<Speaker> SpeakerList = new List<Speaker>();

        private static readonly HashSet<string> MutedNames =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// 320 samples is 20 ms at 16 kHz. Payload's 1006 bytes fit a count byte plus five frames
        /// of at most 200 bytes, each with its length byte: 1 + 5 × 201 = 1006.
        /// </summary>
        private static readonly short[] Pcm = new short[320];
        private static readonly short[] Frame = new short[320];
        private static readonly byte[] Payload = new byte[1006];

        /// <summary>
        /// Reused packages for sending up and saying hello; each is cleared before writing.
        /// </summary>
        private static readonly ZPackage UpPackage = new ZPackage();
        private static readonly ZPackage HelloPackage = new ZPackage();
        /// <summary>
        /// Scratch builder for the HUD wording, so each refresh does not allocate a new builder.
        /// </summary>
        private static readonly StringBuilder Words = new StringBuilder(128);
        /// <summary>
        /// Log lines about opened devices already written, so each is logged once per session.
        /// </summary>
        private static readonly HashSet<string> DevicesTold = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Starts far in the past so the HUD does not show on air at startup.
        /// </summary>
        private static float _sentAt = -100f;

        private static readonly List<VoiceFeed> FeedList = new List<VoiceFeed>();
        /// <summary>
        /// Resampled samples gathered until a full frame is ready for FrameReady.
        /// </summary>
        private static readonly float[] FrameF = new float[320];
        /// <summary>
        /// Automatic gain for this player's own microphone; ForgetDevice resets it when the device
        /// changes.
        /// </summary>
        private static readonly VoiceMath.Leveller Leveller = new VoiceMath.Leveller();
        /// <summary>
        /// Per-player volume multipliers parsed from PlayerVolumes; names missing here play at 1.
        /// </summary>
        private static readonly Dictionary<string, float> Volumes =
            new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Devices the player has been told were picked automatically, so each message shows once.
        /// </summary>
        private static readonly HashSet<string> PickTold = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// The previous frame's automatic gain, the start point of the ramp across the next frame.
        /// </summary>
        private static float _lastAuto = 1f;
        /// <summary>
        /// -100 dB stands for silence in the probe, meter and peak values.
        /// </summary>
        private static float _manualPeak = -100f;
        private static float _meterDb = -100f;
        private static float _meterAt = -100f;
        private static readonly Image[] Marks = new Image[MarkCount];
        private static readonly Color OnAir = new Color(0.45f, 0.95f, 0.4f, 1f);
        private static readonly Color Armed = new Color(0.95f, 0.8f, 0.35f, 0.95f);
        private static readonly Color Idle = new Color(0.8f, 0.78f, 0.72f, 0.75f);
        private static readonly Color Silenced = new Color(0.95f, 0.3f, 0.25f, 1f);
        /// <summary>
        /// AudioClip.GetData and SetData with a (float[], int) signature returning bool, found by
        /// reflection; either may be null, and then PollMic reads nothing and the carrier clip
        /// stays unfilled.
        /// </summary>
        private static readonly Func<AudioClip, float[], int, bool> ClipGet = ClipCall("GetData");
        private static readonly Func<AudioClip, float[], int, bool> ClipSet = ClipCall("SetData");

        // ------------------------------------------------------------------ wiring

        internal static bool On => Enabled != null && Enabled.Value;

        private static float Heard
        {
            // Listening volume; at 0.001 or below this client counts as not listening and drops
            // incoming voice.
            get { return Volume == null ? 1f : VoiceMath.ClampVolume(Volume.Value); }
        }

        private static float RangeNow
        {
            get { return VoiceMath.ClampRange(Range != null ? Range.Value : 30f); }
        }

        private static bool MicWanted => UseMicrophone != null && UseMicrophone.Value;

        private static bool Activation => VoiceActivation != null && VoiceActivation.Value;

        /// <summary>
        /// Delegate.CreateDelegate over an instance method yields an open delegate whose first
        /// argument is the clip it is called on.
        /// </summary>
        private static Func<AudioClip, float[], int, bool> ClipCall(string name)
        {
            try
            {
                MethodInfo method = typeof(AudioClip).GetMethod(name, new[] {typeof(float[]), typeof(int)});
                return method != null && method.ReturnType == typeof(bool)
                    ? (Func<AudioClip, float[], int, bool>)Delegate.CreateDelegate(
                        typeof(Func<AudioClip, float[], int, bool>), method)
                    : null;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Proximity voice could not reach the game's sound clips, so it stays silent this session: " +
                                      e.Message);
                return null;
            }
        }

        internal static void Init()
        {
            // The library hook and the console command are set up independently; a failed command
            // is only logged.
            VoiceLibrary.Hook();

            try
            {
                CommandManager.Instance.AddConsoleCommand(new VoiceCommand());
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not add the voice console command: " + e.Message);
            }
        }

        internal static void RegisterRpcs()
        {
            // Needs the routed RPC object to exist; when registration throws, _registered stays
            // false and Tick does nothing all session.
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null) return;

            try
            {
                rpc.Register<ZPackage>(UpRpc, OnUp);
                rpc.Register<ZPackage>(DownRpc, OnDown);
                rpc.Register<ZPackage>(HelloRpc, OnHello);
                _registered = true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Proximity voice could not set up its messages, so voice chat will not carry this session. The rest of CysaRa is set up. " +
                                    e.Message);
            }
        }

        // ------------------------------------------------------------------ host side

        internal static void Reset()
        {
            // StopMic runs first because it flushes any half-built packet before the state below
            // is cleared; clearing _helloAt makes the next hello go out at once.
            StopMic();
            Listeners.Clear();
            DropSpeakers();
            HideHud();
            QuietOutput();
            _registered = false;
            _talking = false;
            _tailUntil = 0f;
            _openUntil = 0f;
            _retryAt = 0f;
            _helloAt = 0f;
            _toldMutedByServer = false;
            _payloadAt = 0;
            _payloadFrames = 0;
        }

        internal static void Tick()
        {
            // A listening host runs both halves; a dedicated server runs only the server half.
            if (ZNet.instance == null || !_registered) return;

            if (ZNet.instance.IsServer()) ServerTick();
            if (!ZNet.instance.IsDedicated()) ClientTick();
        }

        private static void ServerTick()
        {
            // With voice off the server forgets every listener, so turning it back on needs fresh
            // hellos.
            if (!On)
            {
                if (Listeners.Count > 0) Listeners.Clear();
                return;
            }

            float now = Time.time;

            Gone.Clear();
            foreach (KeyValuePair<long, Listener> pair in Listeners)
            {
                // A listener is dropped only when both its last hello and its last message of any
                // kind are over 32 s old; ListenerFor refreshes SeenAt on every voice packet.
                if (now - pair.Value.HelloAt > 32f && now - pair.Value.SeenAt > 32f)
                    Gone.Add(pair.Key);
            }
            foreach (long uid in Gone) Listeners.Remove(uid);
        }

        private static Listener ListenerFor(long uid)
        {
            // Makes a record on a uid's first contact and stamps SeenAt each time, which keeps
            // ServerTick from expiring it.
            Listener listener;
            if (!Listeners.TryGetValue(uid, out listener))
            {
                listener = new Listener();
                Listeners[uid] = listener;
            }
            listener.SeenAt = Time.time;
            return listener;
        }

        // Whether the message really came over the connection of the peer it names.
        private static bool Arrived(long sender)
        {
            // With no arrival connection recorded, the message is taken as local and accepted only
            // when the named sender is this machine's own uid; otherwise the named peer's
            // connection must be that arrival connection.
            ZRpc rpc = VoiceArrival.Rpc;
            if (rpc == null) return sender == ZNet.GetUID();

            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            return peer != null && peer.m_rpc == rpc;
        }

        private static void OnHello(long sender, ZPackage pkg)
        {
            // Hellos only mean something on the server; malformed or wrong-version packages are
            // ignored without a reply.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (pkg == null || !Arrived(sender)) return;

            try
            {
                if (pkg.ReadByte() != Version) return;

                bool listening = pkg.ReadBool();

                Listener listener = ListenerFor(sender);
                listener.Listening = listening;
                listener.HelloAt = Time.time;
            }
            catch (Exception)
            {
            }
        }

        private static bool Listens(long uid)
        {
            Listener listener;
            // Listening needs a hello within the last 16 s; clients repeat it every 5 s, so a
            // couple can be lost before a listener stops being served.
            return Listeners.TryGetValue(uid, out listener) && listener.Listening &&
                   Time.time - listener.HelloAt <= 16f;
        }

        // Whether this peer has fallen so far behind that nothing more should be piled on top.
        private static bool Congested(ZNetPeer peer)
        {
            // No peer or socket, and any error from the queue size, count as not congested so
            // voice still goes out.
            if (peer == null || peer.m_socket == null) return false;

            try
            {
                return peer.m_socket.GetSendQueueSize() > QueueLimit;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Where a body is, straight off the server's copy of it.
        private static Vector3 PositionOf(ZNetPeer peer)
        {
            // Uses the server's object for the character when there is one, and falls back to the
            // peer's reference position.
            ZDO body = ZDOMan.instance != null && !peer.m_characterID.IsNone()
                ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
            return body != null ? body.GetPosition() : peer.m_refPos;
        }

        // ------------------------------------------------------------------ server moderation

        private static void RefreshServerMutes()
        {
            // A comma-separated list of names; entries are trimmed and blanks skipped, and the set
            // is rebuilt only when the text changes.
            string text = ServerMutes != null ? (ServerMutes.Value ?? "") : "";

            if (string.Equals(text, _serverMutesText, StringComparison.Ordinal)) return;
            _serverMutesText = text;

            ServerMuted.Clear();
            foreach (string part in text.Split(','))
            {
                string name = part.Trim();
                if (name.Length > 0) ServerMuted.Add(name);
            }
        }

        // Whether the server named this sender, by player name or by host.
        private static bool MutedOnServer(string name, string host)
        {
            // Matches the player name, the whole host text, or the part after the host's first
            // underscore; with host "X_Y", an entry "Y" matches too.
            RefreshServerMutes();
            if (ServerMuted.Count == 0) return false;

            if (!string.IsNullOrEmpty(name) && ServerMuted.Contains(name)) return true;

            if (string.IsNullOrEmpty(host)) return false;
            if (ServerMuted.Contains(host)) return true;

            int cut = host.IndexOf('_');
            return cut >= 0 && cut + 1 < host.Length &&
                   ServerMuted.Contains(host.Substring(cut + 1));
        }

        private static string HostOf(ZNetPeer peer)
        {
            try
            {
                // Any failure, or a missing socket, gives an empty host, which MutedOnServer
                // treats as no host.
                return peer == null || peer.m_socket == null ? "" : (peer.m_socket.GetHostName() ?? "");
            }
            catch (Exception)
            {
                return "";
            }
        }

        private static void OnUp(long sender, ZPackage pkg)
        {
            // Order matters: read and size-check the packet, find where the speaker is, charge the
            // rate gate, check server mutes, then relay.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (pkg == null || !On || !Arrived(sender)) return;

            byte flags;
            ushort seq;
            byte[] payload;
            try
            {
                if (pkg.ReadByte() != Version) return;

                flags = pkg.ReadByte();
                seq = pkg.ReadUShort();
                payload = pkg.ReadByteArray();
            }
            catch (Exception)
            {
                return;
            }

            // Anything larger than one sender's packet buffer, or with no whole frame in it, is
            // dropped.
            if (payload == null || payload.Length > 1006) return;
            if (VoiceMath.Frames(payload, payload.Length, Starts, Sizes) <= 0) return;

            Vector3 from;
            ZDOID character;
            string name;
            string host;
            ZNetPeer peer = null;

            // The host's own voice has no peer, so its position, character and name come from the
            // local player, and it has no host text.
            if (sender == ZNet.GetUID())
            {
                // This is the host talking into their own world.
                Player me = Player.m_localPlayer;
                if (ZNet.instance.IsDedicated() || me == null) return;

                from = me.transform.position;
                character = me.GetZDOID();
                name = me.GetPlayerName();
                host = "";
            }
            else
            {
                peer = ZNet.instance.GetPeer(sender);
                // Voices are relayed only for peers that are ready and have a character in the
                // world.
                if (peer == null || !peer.IsReady() || peer.m_characterID.IsNone()) return;

                from = PositionOf(peer);
                character = peer.m_characterID;
                name = peer.m_playerName;
                host = HostOf(peer);
            }

            // The rate budget is charged before the mute check, so a server-muted sender still
            // uses up its budget.
            if (!ListenerFor(sender).Gate.Allow(Time.time, payload.Length)) return;
            if (MutedOnServer(name, host)) return;

            float range = RangeNow;
            // The echo bit asks for a copy back; the copies to others are always sent with flags
            // 0.
            bool echo = (flags & EchoFlag) != 0;

            // The listening host is served apart from the peer loop, by its own uid and its local
            // player's position.
            if (!ZNet.instance.IsDedicated() && sender != ZNet.GetUID() &&
                Player.m_localPlayer != null && Listens(ZNet.GetUID()))
            {
                Vector3 at = Player.m_localPlayer.transform.position;
                // Distance is measured in all three axes, so height apart counts toward the range.
                if (VoiceMath.InRange(at.x - from.x, at.y - from.y, at.z - from.z, range))
                    SendDown(ZNet.GetUID(), sender, character, from, 0, seq, payload);
            }

            foreach (ZNetPeer other in ZNet.instance.GetPeers())
            {
                // The sender never gets a normal copy; it only hears itself through the echo
                // below.
                if (other == null || other.m_uid == sender) continue;
                if (!other.IsReady() || other.m_characterID.IsNone() || !Listens(other.m_uid)) continue;

                Vector3 at = PositionOf(other);
                if (!VoiceMath.InRange(at.x - from.x, at.y - from.y, at.z - from.z, range)) continue;
                if (Congested(other)) continue;

                SendDown(other.m_uid, sender, character, from, 0, seq, payload);
            }

            // The echo needs the sender to be listening and not congested; for the host, peer is
            // null and counts as not congested.
            if (echo && Listens(sender) && !Congested(peer))
                SendDown(sender, sender, character, from, EchoFlag, seq, payload);
        }

        private static void SendDown(long target, long speaker, ZDOID character, Vector3 from,
            byte flags, ushort seq, byte[] payload)
        {
            if (ZRoutedRpc.instance == null) return;

            // Layout: version, speaker uid, character, position, flags, seq, payload; OnDown reads
            // the fields in exactly this order.
            ZPackage pkg = DownPackage;
            pkg.Clear();
            pkg.Write(Version);
            pkg.Write(speaker);
            pkg.Write(character);
            pkg.Write(from);
            pkg.Write(flags);
            pkg.Write(seq);
            pkg.Write(payload);

            ZRoutedRpc.instance.InvokeRoutedRPC(target, DownRpc, pkg);
        }

        // ------------------------------------------------------------------ client side

        private static long ServerUid()
        {
            // 0 means no server is known yet; FlushPacket and SayHello then send nothing.
            if (ZNet.instance == null) return 0;
            if (ZNet.instance.IsServer()) return ZNet.GetUID();

            ZNetPeer server = ZNet.instance.GetServerPeer();
            return server != null ? server.m_uid : 0;
        }

        private static void ClientTick()
        {
            Player me = Player.m_localPlayer;
            // Without voice or a player, everything client-side is closed; if voice was switched
            // off while listening, the server is told once that this client stopped.
            if (!On || me == null)
            {
                if (_micOpen) StopMic();
                if (SpeakerList.Count > 0) DropSpeakers();
                _talking = false;
                HideHud();
                QuietOutput();
                if (!On && _helloListening && me != null) SayHello(true, false);
                return;
            }

            bool codec = VoiceLibrary.Ready();
            // Said once per session; only when the player wants a microphone or has listening
            // volume above zero.
            if (!codec && !_toldCodec && (MicWanted || Heard > 0.001f))
            {
                _toldCodec = true;
                Tell(Loc.T("pvoice_no_codec"));
            }

            // Listening is claimed only when the codec is ready and the listening volume is above
            // zero, so the server sends nothing this client would drop.
            SayHello(false, codec && Heard > 0.001f);

            // Keys runs before Capture so the talk state is current, and Route before
            // UpdateSpeakers so placement uses the current output mode.
            RefreshMutes();
            Keys();
            Capture(codec);
            Route();
            UpdateSpeakers(me);
            Duck();
            Rates();
            HudTick(codec);
        }

        // Tells the server whether we are listening, again every few seconds or when it changes.
        private static void SayHello(bool force, bool listening)
        {
            // Sends when forced, when the listening state changed, or when 5 s have passed since
            // the last hello.
            if (ZRoutedRpc.instance == null) return;
            if (!force && Time.time < _helloAt && listening == _helloListening) return;

            long server = ServerUid();
            if (server == 0) return;

            _helloAt = Time.time + 5f;
            _helloListening = listening;

            ZPackage pkg = HelloPackage;
            pkg.Clear();
            pkg.Write(Version);
            pkg.Write(listening);

            ZRoutedRpc.instance.InvokeRoutedRPC(server, HelloRpc, pkg);
        }

        // ------------------------------------------------------------------ microphone

        private static bool Typing()
        {
            // Any focused chat, console, text box, menu or admin field means the talk key is being
            // typed, not pressed to talk.
            if (Chat.instance != null && Chat.instance.HasFocus()) return true;
            if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible()) return true;

            return AdminPanel.FieldFocused();
        }

        private static void Keys()
        {
            // Push-to-talk only: with voice activation on, pressing the key does nothing, and the
            // release branch ends any talk in progress.
            if (TalkKey == null) return;

            KeyboardShortcut shortcut = TalkKey.Value;

            if (!_talking)
            {
                if (shortcut.MainKey != KeyCode.None && !Typing() && Shortcuts.Down(shortcut))
                {
                    // Pressing the key with the microphone turned off only shows a hint, once per
                    // session.
                    if (!MicWanted)
                    {
                        if (!_toldMicOff)
                        {
                            _toldMicOff = true;
                            Tell(Loc.T("pvoice_mic_off_hint"));
                        }
                        return;
                    }

                    if (!Activation)
                    {
                        _talking = true;
                        // The main key is kept so that releasing it ends the talk, whatever
                        // happens to any modifier keys.
                        _talkMain = shortcut.MainKey;
                        _talkSince = Time.time;
                    }
                }
            }
            else if (!CysaRa.Keys.Held(_talkMain) || Activation || !MicWanted)
            {
                // Talking also stops when voice activation is switched on or the microphone is
                // turned off; the tail and keep-open deadlines start here.
                _talking = false;
                _tailUntil = Time.time + TalkTail;
                _openUntil = Time.time + KeepOpen;
            }
        }

        private static bool MutedByServer()
        {
            // Checks only this player's own name; the host form of a mute is matched on the
            // server.
            Player me = Player.m_localPlayer;
            RefreshServerMutes();

            return ServerMuted.Count > 0 && me != null &&
                   ServerMuted.Contains(me.GetPlayerName() ?? "");
        }

        private static void Capture(bool codec)
        {
            // A server mute closes the microphone; the player is told once per connection, since
            // Reset clears the flag.
            bool muted = MutedByServer();
            if (muted && !_toldMutedByServer && MicWanted)
            {
                _toldMutedByServer = true;
                Tell(Loc.T("pvoice_server_muted"));
            }

            // The microphone is open only while it can be used and is needed: voice activation,
            // talking, the keep-open time after release, or a settings meter.
            bool wanted = codec && MicWanted && !muted && !_encodeBroken &&
                          (Activation || _talking || Time.time < _openUntil || Time.time < _monitorUntil);

            string device = Device != null ? (Device.Value ?? "").Trim() : "";
            // A changed device setting restarts picking and closes the current device, and the
            // next tick may open the new one at once.
            if (!string.Equals(device, _deviceText, StringComparison.Ordinal))
            {
                ForgetDevice(device);
                if (_micOpen) StopMic();
                _retryAt = 0f;
            }

            if (!wanted)
            {
                if (_micOpen) StopMic();
                return;
            }

            if (!_micOpen)
            {
                if (Time.time < _retryAt) return;
                if (!StartMic()) return;
            }

            PollMic();
        }

        private static string[] MicDevices()
        {
            try
            {
                // Any failure to list devices gives an empty list, which StartMic treats as no
                // microphone.
                return Microphone.devices ?? new string[0];
            }
            catch (Exception)
            {
                return new string[0];
            }
        }

        private static void NoMic()
        {
            // Retries every 5 s; the centred message shows once per session.
            _noMic = true;
            _retryAt = Time.time + 5f;

            if (!_toldNoMic)
            {
                _toldNoMic = true;
                TellCentre(Loc.T("pvoice_no_mic"));
            }
        }

        // What a device calls itself in a line of the log.
        private static string LogName(string device)
        {
            return device ?? "the system default";
        }

        // What that device's name is for a player's own eyes.
        private static string Shown(string device)
        {
            return device ?? Loc.T("pvoice_device_default");
        }

        private static void ForgetDevice(string text)
        {
            // Clears every trace of automatic picking and of a manual device, so the next StartMic
            // starts choosing from scratch.
            _deviceText = text;
            _candidates = null;
            _known = null;
            _settled = false;
            _manual = false;
            _manualName = null;
            _manualPeak = -100f;
            _manualSamples = 0;
            _toldSilent = false;
            _toldMissing = false;
            _toldAllSilent = false;
            _lastAuto = 1f;

            Leveller.Reset();
        }

        private static bool SameList(string[] a, string[] b)
        {
            // Order-sensitive comparison; a null list never counts as equal.
            if (a == null || b == null || a.Length != b.Length) return false;

            for (int i = 0; i < a.Length; i++)
            {
                if (!string.Equals(a[i], b[i], StringComparison.Ordinal)) return false;
            }
            return true;
        }

        // The device chosen by name if there is one, otherwise the next candidate in
        // VoiceMath.DeviceOrder.
        private static string ChooseDevice(string[] devices)
        {
            // A name typed in the setting wins when VoiceMath.Match finds it; if not, the player
            // is warned once and picking is automatic.
            string wanted = _deviceText ?? "";
            if (wanted.Length > 0)
            {
                int index = VoiceMath.Match(devices, wanted);
                if (index >= 0)
                {
                    _manual = true;
                    _manualName = devices[index];
                    return _manualName;
                }

                if (!_toldMissing)
                {
                    _toldMissing = true;
                    Plugin.Log.LogWarning("Proximity voice found no microphone called " + wanted +
                                          " on this PC, so it picks one by itself. Type voice devices in the F5 console for the names.");
                    TellCentre(Loc.T("pvoice_device_missing", wanted));
                }
            }

            _manual = false;
            _manualName = null;

            // The candidate list is kept when the devices are unchanged, or when one has been
            // settled on and is still attached (or is the null default); otherwise probing
            // restarts from the first candidate.
            bool keep = _candidates != null &&
                        (SameList(devices, _known) ||
                         _settled && (_candidates[_candidate] == null ||
                                      Array.IndexOf(devices, _candidates[_candidate]) >= 0));
            if (!keep)
            {
                _known = (string[])devices.Clone();
                _candidates = VoiceMath.DeviceOrder(devices);
                _peaks = new float[_candidates.Length];
                for (int i = 0; i < _peaks.Length; i++) _peaks[i] = -100f;
                _candidate = 0;
                _probeSamples = 0;
                _settled = false;
                _toldAllSilent = false;
            }
            return _candidates[_candidate];
        }

        // Moves on to the next candidate; after the last one the loudest of them is kept.
        private static void NextCandidate()
        {
            // After the last candidate, the loudest peak wins; at -90 dB or below, all counted as
            // silent and the loudest-index result is kept with that reason.
            _probeSamples = 0;
            _candidate++;

            if (_candidate >= _candidates.Length)
            {
                int loudest = VoiceMath.Loudest(_peaks);
                bool silent = _peaks[loudest] <= -90f;
                Settle(loudest, silent
                    ? "no microphone picked up any sound, so it keeps the first one"
                    : "it was the loudest one");

                if (silent && !_toldAllSilent)
                {
                    _toldAllSilent = true;
                    TellCentre(Loc.T("pvoice_all_silent"));
                }
            }

            // Closing the device makes Capture open the next candidate, and a zero retry time lets
            // that happen on the next tick.
            if (_micOpen || _micClip != null) StopMic();

            _retryAt = 0f;
        }

        private static void Settle(int index, string why)
        {
            // Settling ends probing, so Probe stops counting for automatic picks.
            _candidate = index;
            _settled = true;
            _probeSamples = 0;

            string device = _candidates[index];
            Plugin.Log.LogInfo("Proximity voice picked the microphone " + LogName(device) +
                               " by itself because " + why + ". Choose another under Voice microphone device in F9.");
            // The player is told once per device per session; the log line is written every time.
            if (PickTold.Add(device ?? ""))
                Tell(Loc.T("pvoice_mic_picked", Shown(device)));
        }

        private static void Probe(float raw)
        {
            // Probe runs once per 320-sample frame, so 24000 samples is 75 frames, or 1.5 s at 16
            // kHz.
            int probeFor = 24000;

            if (_manual)
            {
                // A device chosen by name is watched for 1.5 s only; if its peak never rose above
                // -90 dB the player is told it is silent.
                if (_manualSamples >= probeFor) return;

                _manualSamples += 320;
                _manualPeak = Math.Max(_manualPeak, raw);

                if (_manualSamples >= probeFor && _manualPeak <= -90f) Silent(_manualName);
                return;
            }

            if (_settled || _candidates == null) return;

            _peaks[_candidate] = Math.Max(_peaks[_candidate], raw);

            // Any frame at -60 dB or louder settles on the current candidate at once; otherwise
            // after 1.5 s the next candidate is tried.
            if (raw >= -60f)
            {
                Settle(_candidate, "it hears sound");
                return;
            }

            _probeSamples += 320;
            if (_probeSamples >= probeFor) NextCandidate();
        }

        private static void Silent(string device)
        {
            // The warning is given once per device setting; ForgetDevice clears the flag.
            if (_toldSilent) return;

            _toldSilent = true;
            Plugin.Log.LogWarning("Proximity voice hears no sound from the microphone " + LogName(device) +
                                  ". Choose another under Voice microphone device in F9.");
            TellCentre(Loc.T("pvoice_mic_silent", Shown(device)));
        }

        // ------------------------------------------------------------------ picking microphones

        private static bool StartMic()
        {
            // With no devices at all, NoMic schedules a retry in 5 s.
            string[] devices = MicDevices();
            if (devices.Length == 0)
            {
                NoMic();
                return false;
            }

            string device = ChooseDevice(devices);

            try
            {
                int min, max;
                Microphone.GetDeviceCaps(device, out min, out max);
                // Caps of 0 and 0 mean the device takes any rate, so 16000 is asked for; otherwise
                // 16000 is clamped into the device's range, such as 44100 when min and max are
                // both 44100.
                int rate = min == 0 && max == 0 ? 16000 : Mathf.Clamp(16000, min, max);

                // A second of ring, looped.
                _micClip = Microphone.Start(device, true, 1, rate);
            }
            catch (Exception e)
            {
                _micClip = null;
                Plugin.Log.LogWarning("The microphone " + LogName(device) +
                                      " would not open for proximity voice: " + e.Message);
            }

            if (_micClip == null)
            {
                // A candidate that will not open is marked at -100 dB and skipped, with a retry
                // after 0.1 s; a named or settled device falls back to NoMic.
                if (!_manual && !_settled && _candidates != null)
                {
                    Plugin.Log.LogInfo("Proximity voice could not open the microphone " + LogName(device) +
                                       " and tries the next one.");
                    _peaks[_candidate] = -100f;
                    NextCandidate();
                    _retryAt = Time.time + 0.1f;
                    return false;
                }

                NoMic();
                return false;
            }

            _micDevice = device;
            // The ring holds one second, so its length in samples equals the clip's rate.
            _micLength = _micClip.samples;

            int rateNow = _micClip.frequency;

            // The chunk size has to divide the ring's length evenly.
            int chunk = ChunkFor(rateNow, _micLength);
            // Buffers are reused when their size still fits, so reopening the same device does not
            // allocate.
            if (_micChunk == null || _micChunk.Length != chunk) _micChunk = new float[chunk];

            int room = VoiceMath.Resampler.Room(chunk, rateNow, 16000);
            if (_micWide == null || _micWide.Length < room) _micWide = new float[room];

            _resampler = new VoiceMath.Resampler(rateNow, 16000);

            // Where the ring is now, not zero.
            _micRead = Math.Max(0, Microphone.GetPosition(device));

            _frameFill = 0;
            _payloadAt = 0;
            _payloadFrames = 0;
            _openedAt = Time.time;
            _openSamples = 0;
            _micOpen = true;
            _noMic = false;

            // Logged once per device and way of choosing it.
            string how = LogName(device) +
                         (_manual ? ", chosen in Voice microphone device" : _settled ? ", picked by itself" : ", trying it");
            if (DevicesTold.Add(how))
                Plugin.Log.LogInfo("Proximity voice opened the microphone " + how + ", at " + rateNow + " Hz. Nothing it hears is ever saved.");

            return true;
        }

        // The largest size from rate / 100 down to 32 that divides the ring's length.
        private static int ChunkFor(int rate, int length)
        {
            for (int c = Math.Max(64, rate / 100); c >= 32; c--)
                if (length % c == 0) return c;
            // If no size from the start down to 32 divides the ring, one chunk is the whole ring.
            return Math.Max(1, length);
        }

        private static void StopMic()
        {
            if (_micOpen || _micClip != null)
            {
                // Whatever was part way through a packet goes out now.
                FlushPacket();

                // Errors from ending the device are ignored so the state below is always cleared.
                try
                {
                    Microphone.End(_micDevice);
                }
                catch (Exception)
                {
                }
            }

            _micClip = null;
            _micOpen = false;
            _frameFill = 0;
        }

        private static void PollMic()
        {
            // Nothing is read until StartMic has set up the clip, chunk buffer and ring length.
            if (_micClip == null || _micChunk == null || _micLength <= 0) return;

            if (!Microphone.IsRecording(_micDevice))
            {
                // Somebody's taken it away - close it up now and have another go later.
                StopMic();
                // Automatic picking starts over on the next attempt; a device chosen by name is
                // kept.
                _retryAt = Time.time + 5f;
                if (!_manual) _candidates = null;
                return;
            }

            int write = Microphone.GetPosition(_micDevice);
            if (write < 0) return;

            // A device that delivered no samples at all 2.5 s after opening is skipped while
            // picking automatically.
            if (_openSamples == 0 && Time.time - _openedAt > 2.5f)
            {
                if (!_manual && !_settled && _candidates != null)
                {
                    Plugin.Log.LogInfo("Proximity voice got no sound at all from the microphone " +
                                       LogName(_micDevice) + " and tries the next one.");
                    NextCandidate();
                    return;
                }

                // One chosen by name, or the last of the list, which is left alone.
                Silent(_micDevice);
                // Pushing the deadline an hour out stops this check from firing again for the same
                // open.
                _openedAt = Time.time + 3600f;
            }

            int chunk = _micChunk.Length;
            // Samples waiting, modulo the ring: with length 16000, read at 15800 and write at 200,
            // (200 − 15800 + 16000) % 16000 = 400.
            int available = (write - _micRead + _micLength) % _micLength;
            int got = 0;

            // Whole chunks only, and at most 128 per tick; because the chunk divides the ring, a
            // read never runs past its end.
            while (available >= chunk && got++ < 128)
            {
                if (ClipGet == null || !ClipGet(_micClip, _micChunk, _micRead)) break;

                _micRead = (_micRead + chunk) % _micLength;
                available -= chunk;
                _openSamples += chunk;
                _capturedSamples += chunk;

                // Each chunk is resampled to 16 kHz, and every 320 gathered samples make one
                // frame.
                int wide = _resampler.Run(_micChunk, chunk, _micWide);
                for (int s = 0; s < wide; s++)
                {
                    FrameF[_frameFill++] = _micWide[s];
                    if (_frameFill == FrameF.Length)
                    {
                        _frameFill = 0;
                        FrameReady();

                        // StopMic may have run inside this.
                        if (!_micOpen) return;
                    }
                }
            }
        }

        private static bool Sending(float level)
        {
            if (Activation)
            {
                // The threshold is compared with the level after gain; -40 dB is used when the
                // option is missing.
                float gate = ActivationLevel != null ? ActivationLevel.Value : -40f;
                if (level >= gate) _gateUntil = Time.time + GateHold;

                return Time.time < _gateUntil;
            }

            // Push-to-talk sends while the key is held and for TalkTail after release.
            return _talking || Time.time < _tailUntil;
        }

        private static void FrameReady()
        {
            // The raw level drives probing, which may close the device, so the open check after it
            // is needed.
            float level = VoiceMath.LevelDb(FrameF, FrameF.Length);
            Probe(level);

            if (!_micOpen) return;

            // The dial's gain in dB is added to the level the leveller sees, e.g. a dial of 2 adds
            // about 6.02 dB; silence at -99 dB or below is passed on as it is.
            float dial = MicGain != null ? VoiceMath.ClampMicGain(MicGain.Value) : 1f;
            float auto = 1f;
            if (AutoGain != null && AutoGain.Value)
            {
                auto = Leveller.Next(level <= -99f ? level : level + 20f * Mathf.Log10(dial));
            }

            // The gain ramps across the frame from the last one to this one.
            float was = _lastAuto;
            // Sample i of n gets dial × (was + (auto − was) × (i + 1) / n), so the last sample of
            // the frame reaches this frame's gain exactly.
            _lastAuto = auto;

            int n = FrameF.Length;
            for (int i = 0; i < n; i++)
            {
                float gain = dial * (was + (auto - was) * (i + 1) / n);
                Frame[i] = VoiceMath.ToShort(VoiceMath.SoftLimit(FrameF[i] * gain));
            }

            // The meter is measured on what's being sent.
            float measured = VoiceMath.LevelDb(Frame, n);
            // The meter jumps up at once but falls at most 1.5 dB per frame, about 75 dB a second
            // at 50 frames a second.
            _meterDb = measured >= _meterDb ? measured : Math.Max(measured, _meterDb - 1.5f);
            _meterAt = Time.time;
            RingOath.Heard(measured);

            // As soon as sending stops, the frames already gathered go out instead of waiting for
            // a third.
            if (!Sending(measured))
            {
                FlushPacket();
                return;
            }

            if (_encoder == null)
            {
                _encoder = MakeEncoder();
                if (_encoder == null) return;
            }

            // A new packet reserves byte 0 for the count, so the first frame's length byte sits at
            // 1 and its data from 2.
            if (_payloadFrames == 0)
            {
                _payloadAt = 1;
                _packetSeq = _frameSeq;
            }

            int size;
            try
            {
                size = _encoder.Encode(Frame, Payload, _payloadAt + 1);
            }
            catch (Exception e)
            {
                // A failing encoder closes the microphone for the rest of the session; Capture
                // will not reopen it.
                _encodeBroken = true;
                Plugin.Log.LogWarning("Proximity voice could not encode your voice, so your microphone is closed this session: " +
                                      e.Message);
                StopMic();
                return;
            }

            // Empty frames or frames over 200 bytes are dropped without using a sequence number.
            if (size <= 0 || size > 200) return;

            // Layout is [count][len][data][len][data]…; three 40-byte frames make 1 + 3 × 41 = 124
            // bytes.
            Payload[_payloadAt] = (byte)size;
            _payloadAt += 1 + size;
            _encodedBytes += size;
            _payloadFrames++;
            _frameSeq++;

            // Three 20 ms frames, 60 ms of voice, go in each packet.
            if (_payloadFrames >= 3) FlushPacket();
        }

        private static VoiceEncoder MakeEncoder()
        {
            try
            {
                return new VoiceEncoder();
            }
            catch (Exception e)
            {
                _encodeBroken = true;
                Plugin.Log.LogWarning("Proximity voice could not start its encoder: " + e.Message);
                return null;
            }
        }

        private static void FlushPacket()
        {
            if (_payloadFrames <= 0)
            {
                _payloadAt = 0;
                return;
            }

            // State is reset before anything can return below, so a missing server still starts
            // the next packet clean.
            Payload[0] = (byte)_payloadFrames;
            int count = _payloadAt;
            _payloadFrames = 0;
            _payloadAt = 0;

            if (ZRoutedRpc.instance == null) return;

            long server = ServerUid();
            if (server == 0) return;

            // The message keeps what's in it once it's sent, so this one can't be the
            // buffer the next packet's already being built in.
            byte[] payload = new byte[count];
            Buffer.BlockCopy(Payload, 0, payload, 0, count);

            ZPackage pkg = UpPackage;
            pkg.Clear();
            pkg.Write(Version);
            // The echo bit is set only when the player wants to hear themselves.
            pkg.Write(HearMyself != null && HearMyself.Value ? EchoFlag : (byte)0);
            pkg.Write(_packetSeq);
            pkg.Write(payload);

            _sentAt = Time.time;
            _sentBytes += count;
            _sentPackets++;
            ZRoutedRpc.instance.InvokeRoutedRPC(server, UpRpc, pkg);
        }

        // ------------------------------------------------------------------ playing voices

        private static void OnDown(long sender, ZPackage pkg)
        {
            // Only the server's copies are played, and only while listening with the codec ready.
            if (pkg == null || !ConfigSync.FromServer(sender) || !On) return;
            if (Player.m_localPlayer == null || Heard <= 0.001f || !VoiceLibrary.Ready()) return;

            long speaker;
            ZDOID character;
            Vector3 from;
            byte flags;
            ushort seq;
            byte[] payload;
            try
            {
                if (pkg.ReadByte() != Version) return;

                speaker = pkg.ReadLong();
                character = pkg.ReadZDOID();
                from = pkg.ReadVector3();
                flags = pkg.ReadByte();
                seq = pkg.ReadUShort();
                payload = pkg.ReadByteArray();
            }
            catch (Exception)
            {
                return;
            }

            // Packets with no whole frame are dropped before any speaker is made for them.
            int count = payload != null
                ? VoiceMath.Frames(payload, payload.Length, Starts, Sizes)
                : -1;
            if (count <= 0) return;

            _heardBytes += payload.Length;
            bool echo = (flags & EchoFlag) != 0;
            if (echo) _echoes++;

            // All echoes share uid -1, so the player's own voice gets one Speaker of its own,
            // apart from the real sender's.
            Speaker source = SpeakerFor(echo ? -1 : speaker, character);
            if (source == null) return;

            float now = Time.time;
            source.Character = character;
            source.Position = from;
            source.Echo = echo;

            if (source.Muted)
            {
                // A muted speaker stays alive, since LastAt moves on, but nothing is decoded or
                // queued.
                source.LastAt = now;
                return;
            }

            try
            {
                Play(source, seq, count, payload, now);
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Proximity voice dropped a piece of voice it could not decode: " + e.Message);
                // Dropping HasNext makes the next packet reset the decoder instead of trying to
                // conceal.
                source.HasNext = false;
            }
        }

        // One packet: concealing a short gap in front of it while the speaker is recent,
        // then decoding each of its frames.
        private static void Play(Speaker speaker, ushort seq, int count, byte[] data, float now)
        {
            // Worked cases with Next = 100: seq 103 gives a gap of 3 and three concealed frames if
            // the speaker was heard within a second; seq 97 gives -3 and the packet is dropped;
            // any other gap, or an old speaker, resets the decoder.
            if (speaker.HasNext)
            {
                int missing = VoiceMath.Gap(speaker.Next, seq);

                bool recent = now - speaker.LastAt < 1f;

                // A packet overtaken by the one after it, or sent twice.
                bool stalest = missing < 0 && missing > -64 && recent;

                if (stalest)
                {
                    return;
                }

                if (missing > 0 && missing <= 6 && recent)
                {
                    for (int i = 0; i < missing; i++)
                    {
                        int width = speaker.Decoder.Conceal(Pcm);
                        // Made-up frames keep the current level gain at both ends, so there is no
                        // ramp across them.
                        speaker.Feed.Push(Pcm, width, speaker.LevelGain, speaker.LevelGain);
                        _concealed++;
                    }
                }
                else if (missing != 0)
                {
                    speaker.Decoder.Reset();
                }
            }
            else
            {
                speaker.Decoder.Reset();
            }

            for (int i = 0; i < count; i++)
            {
                int size = speaker.Decoder.Decode(data, Starts[i], Sizes[i], Pcm);

                float from = speaker.LevelGain;
                // Each frame updates the speaker's own leveller, and the feed ramps from the old
                // gain to the new one across the frame.
                speaker.LevelGain = speaker.Level.Next(VoiceMath.LevelDb(Pcm, size));
                speaker.Feed.Push(Pcm, size, from, speaker.LevelGain);
            }

            // The cast wraps the sequence, so seq 65534 with three frames makes Next 1.
            speaker.Next = (ushort)(seq + count);
            speaker.HasNext = true;
            speaker.LastAt = now;

            // In direct mode VoiceOut drains the feed, so the Unity source is never started.
            if (!_direct && !speaker.Source.isPlaying) speaker.Source.Play();
        }

        private static Speaker SpeakerFor(long uid, ZDOID character)
        {
            Speaker speaker;
            if (Speakers.TryGetValue(uid, out speaker)) return speaker;

            // A seventeenth voice gets no speaker, and its packets are dropped until one of the
            // sixteen expires.
            if (SpeakerList.Count >= MostSpeakers) return null;

            speaker = new Speaker {Uid = uid, Character = character, Decoder = new VoiceDecoder()};

            speaker.Go = new GameObject("MP_Voice");
            UnityEngine.Object.DontDestroyOnLoad(speaker.Go);

            speaker.Source = speaker.Go.AddComponent<AudioSource>();
            speaker.Feed = speaker.Go.AddComponent<VoiceFeed>();

            if (_outputRate <= 0) _outputRate = AudioSettings.outputSampleRate;
            speaker.Feed.SetOutputRate(_outputRate);

            AudioSource source = speaker.Source;
            // The looping carrier clip keeps the source playing; the voice itself comes from the
            // feed component.
            source.clip = Ones();
            source.loop = true;
            source.playOnAwake = false;
            source.spatialBlend = 1f;
            source.dopplerLevel = 0f;
            source.spread = 0f;
            source.priority = MostSpeakers;
            source.bypassReverbZones = true;
            // The custom rolloff curve is set in UpdateSpeakers, which sees CurveRange -1 and
            // builds it on the first pass.
            source.rolloffMode = AudioRolloffMode.Custom;
            source.minDistance = 1f;
            source.volume = GameVolume();

            speaker.Feed.Direct = _direct;

            speaker.Name = NameOf(character);
            VoiceFeed mix = speaker.Feed;
            // The echo plays at the plain listening volume; others are scaled by their per-player
            // volume as well.
            float boost = uid == -1 ? Heard : Heard * VolumeOf(speaker.Name);
            mix.Boost = boost;

            speaker.Muted = speaker.Name.Length > 0 && MutedNames.Contains(speaker.Name);

            Speakers[uid] = speaker;
            SpeakerList.Add(speaker);
            _feedsDirty = true;
            return speaker;
        }

        private static AudioClip Ones()
        {
            if (_ones != null) return _ones;

            // One second at the output rate, or 48000 samples if the rate is not known yet; the
            // clip is made once and shared by every speaker.
            int size = _outputRate > 0 ? _outputRate : 48000;
            float[] data = new float[size];
            for (int i = 0; i < data.Length; i++) data[i] = 1f;

            _ones = AudioClip.Create("MP_VoiceCarrier", size, 1, size, false);
            if (ClipSet != null) ClipSet(_ones, data, 0);
            return _ones;
        }

        private static string NameOf(ZDOID character)
        {
            // An empty name means the character was not in the player list; RefreshMutes keeps
            // retrying it every second.
            if (ZNet.instance == null || character.IsNone()) return "";

            foreach (ZNet.PlayerInfo player in ZNet.instance.GetPlayerList())
            {
                if (player.m_characterID == character) return player.m_name ?? "";
            }
            return "";
        }

        private static void DropSpeakers()
        {
            foreach (Speaker speaker in SpeakerList)
            {
                // VoiceOut is handed null so it stops reading feeds that are being destroyed.
                if (speaker.Go != null) UnityEngine.Object.Destroy(speaker.Go);
            }

            SpeakerList.Clear();
            Speakers.Clear();
            _feedsDirty = true;
            VoiceOut.Use(null);
            HideMarks();
        }

        private static void RefreshMutes()
        {
            // Runs at most once a second; RefreshNow clears the deadline to force a pass.
            if (Time.time < _mutesAt) return;
            _mutesAt = Time.time + 1f;

            string text = MutedPlayers != null ? (MutedPlayers.Value ?? "") : "";
            if (!string.Equals(text, _mutesText, StringComparison.Ordinal))
            {
                _mutesText = text;

                MutedNames.Clear();
                foreach (string part in text.Split(','))
                {
                    string name = part.Trim();
                    if (name.Length > 0) MutedNames.Add(name);
                }
            }

            // Per-player volumes are re-parsed only when the setting's text changes.
            string map = PlayerVolumes != null ? (PlayerVolumes.Value ?? "") : "";
            if (!string.Equals(map, _volumesText, StringComparison.Ordinal))
            {
                _volumesText = map;

                Volumes.Clear();
                foreach (KeyValuePair<string, float> pair in VoiceMath.ReadVolumes(map))
                    Volumes[pair.Key] = pair.Value;
            }

            foreach (Speaker speaker in SpeakerList)
            {
                if (speaker.Name.Length == 0) speaker.Name = NameOf(speaker.Character);

                // The echo is never muted; a speaker that becomes muted has its buffered voice
                // cleared so it stops at once.
                bool muted = !speaker.Echo && speaker.Name.Length > 0 && MutedNames.Contains(speaker.Name);
                if (muted && !speaker.Muted) speaker.Feed.Clear();
                speaker.Muted = muted;
            }
        }

        private static float VolumeOf(string name)
        {
            float volume;
            // Empty or unknown names play at 1.
            return string.IsNullOrEmpty(name) || !Volumes.TryGetValue(name, out volume) ? 1f : volume;
        }

        private static void UpdateSpeakers(Player me)
        {
            float now = Time.time;
            float range = RangeNow;
            float gain = GameVolume();
            float heard = Heard;

            Vector3 eyes = me.GetEyePoint();
            // In direct mode, panning and distance use the game's hearing point; without one it
            // falls back to the local player's eyes.
            Transform mind = _direct ? HearingPoint() : null;
            Vector3 side = mind != null ? mind.position : eyes;

            // Backward, because speakers are removed from the list during the loop.
            for (int i = SpeakerList.Count - 1; i >= 0; i--)
            {
                Speaker speaker = SpeakerList[i];

                if (speaker.Go == null)
                {
                    SpeakerList.RemoveAt(i);
                    Speakers.Remove(speaker.Uid);
                    _feedsDirty = true;
                    continue;
                }

                float age = now - speaker.LastAt;
                // A voice silent for 30 s is destroyed; the next packet from it makes a new
                // speaker.
                if (age > 30f)
                {
                    UnityEngine.Object.Destroy(speaker.Go);
                    SpeakerList.RemoveAt(i);
                    Speakers.Remove(speaker.Uid);
                    _feedsDirty = true;
                    continue;
                }

                if (_direct)
                {
                    if (speaker.Source.isPlaying) speaker.Source.Stop();
                    // After 2 s with nothing queued, idle voices are skipped, and in source mode
                    // their sources stop.
                    if (age > 2f && speaker.Feed.Held == 0) continue;
                }
                else
                {
                    if (age > 2f && speaker.Source.isPlaying && speaker.Feed.Held == 0) speaker.Source.Stop();
                    if (!speaker.Source.isPlaying) continue;
                }

                if (speaker.Body == null || speaker.Body.GetZDOID() != speaker.Character)
                {
                    // Looking the body up is throttled to once a second per speaker while it is
                    // missing or belongs to another character.
                    if (now >= speaker.BodyCheckAt)
                    {
                        speaker.BodyCheckAt = now + 1f;
                        speaker.Body = FindBody(speaker.Character);
                    }
                }

                // Anchored off the body's own head where it is in the scene, otherwise off
                // the position the server sent.
                Vector3 head = speaker.Body != null
                    ? speaker.Body.GetHeadPoint()
                    : speaker.Position + Vector3.up * 1.6f;

                // The echo sits at the listener's own eyes, so it is heard from inside the head.
                speaker.Go.transform.position = speaker.Echo ? eyes : head;
                VoiceFeed route = speaker.Feed;
                float dial = speaker.Echo ? heard : heard * VolumeOf(speaker.Name);
                route.Boost = dial;

                if (_direct)
                {
                    float left = 1f, right = 1f;
                    if (!speaker.Echo)
                    {
                        // Direct mode works out volume itself: distance falloff from
                        // VoiceMath.Gain, and a pan from the speaker's side in the listener's
                        // local space, e.g. straight to the right gives x / magnitude = 1.
                        float far = VoiceMath.Gain(Vector3.Distance(side, head), range);
                        Vector3 apart = mind != null ? mind.InverseTransformPoint(head) : Vector3.zero;
                        // Dividing by at least 1 keeps the pan small for a speaker within a metre.
                        VoiceMath.Pan(apart.x / Mathf.Max(1f, apart.magnitude), out left, out right);
                        left *= far;
                        right *= far;
                    }

                    speaker.Feed.Left = left;
                    speaker.Feed.Right = right;
                }
                else
                {
                    // In source mode the echo is 2D and others are 3D, with the source volume
                    // following the game's sound effects level.
                    speaker.Source.spatialBlend = speaker.Echo ? 0f : 1f;
                    speaker.Source.volume = gain;

                    // The curve is rebuilt only when the range changes.
                    if (!speaker.Echo && !Mathf.Approximately(speaker.CurveRange, range))
                    {
                        speaker.CurveRange = range;
                        speaker.Source.maxDistance = range;
                        speaker.Source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, Falloff(range));
                    }
                }
            }

            if (_feedsDirty)
            {
                // VoiceOut always gets a new array, so it never sees the list being changed under
                // it.
                _feedsDirty = false;
                FeedList.Clear();
                foreach (Speaker speaker in SpeakerList) FeedList.Add(speaker.Feed);
                VoiceOut.Use(FeedList.ToArray());
            }
        }

        // Where the game hears from: its active audio listener, or else the camera.
        private static Transform HearingPoint()
        {
            // Errors from the audio manager fall through to the camera, and with neither there is
            // no hearing point.
            try
            {
                AudioListener listener = AudioMan.instance != null ? AudioMan.instance.GetActiveAudioListener() : null;
                if (listener != null) return listener.transform;
            }
            catch (Exception)
            {
            }

            return GameCamera.instance != null ? GameCamera.instance.transform : null;
        }

        // Plays the voices on a separate output device when one is chosen.
        private static void Route()
        {
            // A changed output choice clears the earlier failure so it is tried again.
            string wanted = OutputDevice != null ? (OutputDevice.Value ?? "").Trim() : "";
            if (!string.Equals(wanted, _outWanted, StringComparison.Ordinal))
            {
                _outWanted = wanted;
                _outFailed = false;
            }

            string failure = VoiceOut.TakeFailure();
            // A failure while playing closes the device and is told once per chosen name.
            if (failure != null && wanted.Length > 0 && !_outFailed)
            {
                Plugin.Log.LogWarning("Proximity voice lost the sound output " + wanted + ": " + failure);
                VoiceOut.Close();
                _outFailed = true;
                TellCentre(Loc.T("pvoice_out_failed", wanted));
            }

            bool direct = false;
            if (wanted.Length > 0 && !_outFailed)
            {
                // Remembers whether a device was already open, so the success line is logged only
                // on a fresh open.
                bool fresh = VoiceOut.Current == null;
                string why;
                if (VoiceOut.Open(wanted, out why))
                {
                    direct = true;
                    if (fresh)
                        Plugin.Log.LogInfo("Proximity voice plays voices on the sound output " + wanted + ", away from the game sound.");
                }
                else
                {
                    _outFailed = true;
                    // A missing device only tells the player; other reasons are logged as well.
                    if (why == "missing")
                    {
                        TellCentre(Loc.T("pvoice_out_missing", wanted));
                    }
                    else
                    {
                        Plugin.Log.LogWarning("Proximity voice could not play on the sound output " + wanted + ": " + why);
                        TellCentre(Loc.T("pvoice_out_failed", wanted));
                    }
                }
            }
            else if (VoiceOut.Current != null)
            {
                VoiceOut.Close();
            }

            // On a switch between direct and source mode, every feed is emptied and flagged, and
            // sources stop when direct takes over.
            if (direct == _direct) return;

            _direct = direct;
            _feedsDirty = true;
            foreach (Speaker speaker in SpeakerList)
            {
                speaker.Feed.Clear();
                speaker.Feed.Direct = direct;
                if (direct && speaker.Source.isPlaying) speaker.Source.Stop();
            }
        }

        private static void Duck()
        {
            // With ducking at about zero, any ducking in force is released.
            float amount = Ducking != null ? VoiceMath.ClampDucking(Ducking.Value) : 0f;
            if (amount <= 0.001f)
            {
                VoiceDuck.Release();
                return;
            }

            float now = Time.time;
            bool speaking = false;
            foreach (Speaker speaker in SpeakerList)
            {
                // Only other players' unmuted voices heard within DuckFor count; the echo never
                // ducks the game.
                if (!speaker.Echo && !speaker.Muted && now - speaker.LastAt < DuckFor)
                {
                    speaking = true;
                    break;
                }
            }

            VoiceDuck.Tick(speaking, amount);
        }

        private static void QuietOutput()
        {
            // Releases ducking and the output device, and forgets the output choice so Route
            // reopens it later.
            VoiceDuck.Release();
            VoiceOut.Close();
            _direct = false;
            _outWanted = null;
            _outFailed = false;
        }

        private static float GameVolume()
        {
            try
            {
                // Any failure reading the mixer leaves voices at full volume.
                return VoiceMath.MixerAmplitude(VoiceDuck.SfxPower());
            }
            catch (Exception)
            {
                return 1f;
            }
        }

        private static Player FindBody(ZDOID character)
        {
            // Null when the character is not loaded in the scene; speakers then fall back to the
            // sent position.
            if (ZNetScene.instance == null || character.IsNone()) return null;

            GameObject found = ZNetScene.instance.FindInstance(character);
            return found != null ? found.GetComponent<Player>() : null;
        }

        // The rolloff curve the game's sources use, keyed off VoiceMath.Gain out to `range`.
        private static AnimationCurve Falloff(float range)
        {
            // Sixteen evenly spaced keys at t = i / 15 over the normalised distance, each set to
            // VoiceMath.Gain at t × range; the source's maxDistance is set to the same range.
            Keyframe[] keys = new Keyframe[MostSpeakers];

            for (int i = 0; i < keys.Length; i++)
            {
                float t = (float)i / (keys.Length - 1);
                keys[i] = new Keyframe(t, VoiceMath.Gain(t * range, range));
            }

            AnimationCurve curve = new AnimationCurve(keys);
            for (int i = 0; i < keys.Length; i++) curve.SmoothTangents(i, 0f);

            return curve;
        }

        // ---- the call's own state ---------------

        private static void Rates()
        {
            // Once a second the counters become the per-second figures and start again from zero.
            if (Time.time < _rateAt) return;
            _rateAt = Time.time + 1f;

            _sentRate = _sentBytes;
            _heardRate = _heardBytes;
            _capturedRate = _capturedSamples;
            _encodedRate = _encodedBytes;
            _sentBytes = 0;
            _heardBytes = 0;
            _capturedSamples = 0;
            _encodedBytes = 0;
        }

        private static bool Speaking(Speaker speaker)
        {
            // Muted voices never count as speaking, so they get no mark.
            return !speaker.Muted && Time.time - speaker.LastAt < SpeakingFor;
        }

        private static bool OnAirNow()
        {
            // On air means a packet was sent within the last 0.35 s.
            return Time.time - _sentAt < SpeakingFor;
        }

        // ------------------------------------------------------------------ the showing of it

        private static void HideHud()
        {
            // Hides the indicator and all speaking marks.
            if (_hud != null && _hud.activeSelf) _hud.SetActive(false);
            HideMarks();
        }

        private static void HudTick(bool codec)
        {
            // Shown only for players who want a microphone and while the game's HUD is visible.
            bool show = MicWanted && Hud.instance != null && !Hud.IsUserHidden() && !GUIManager.IsHeadless();
            if (!show)
            {
                if (_hud != null && _hud.activeSelf) _hud.SetActive(false);
                return;
            }

            if (_hud == null)
            {
                CreateHud();
                if (_hud == null) return;
            }

            if (!_hud.activeSelf) _hud.SetActive(true);

            bool muted = MutedByServer();
            bool broken = !codec || _encodeBroken;
            bool onAir = OnAirNow();
            // Talking for over 0.8 s without sending, or while sending silence, counts as no
            // sound.
            bool noSound = _talking && Time.time - _talkSince > 0.8f && (!onAir || _meterDb <= -90f);

            // The icon colour updates every tick: red for any problem, green on air, amber while
            // the microphone is open, grey otherwise.
            _hudIcon.color = muted || broken || _noMic && !_micOpen || noSound
                ? Silenced
                : onAir ? OnAir : _micOpen ? Armed : Idle;

            if (_hudBarBack != null)
            {
                if (_hudBarBack.activeSelf != _micOpen) _hudBarBack.SetActive(_micOpen);
                if (_micOpen) _hudBar.anchorMax = new Vector2(MeterLevel(), 1f);
            }

            // The wording is re-worked at most every 0.2 s, in order of importance, and the text
            // is assigned only when it changes.
            if (Time.time < _hudCheckAt) return;
            _hudCheckAt = Time.time + 0.2f;

            Words.Length = 0;
            if (broken)
            {
                Words.Append(Loc.T("pvoice_hud_no_codec"));
            }
            else if (muted)
            {
                Words.Append(Loc.T("pvoice_hud_server_muted"));
            }
            else if (_noMic && !_micOpen)
            {
                Words.Append(Loc.T("pvoice_hud_no_mic"));
            }
            else if (_micOpen && !_manual && !_settled)
            {
                Words.Append(Loc.T("pvoice_hud_finding"));
            }
            else if (noSound)
            {
                Words.Append(Loc.T("pvoice_hud_no_sound"));
            }
            else if (onAir)
            {
                Words.Append(Loc.T("pvoice_hud_onair"));
            }
            else if (Activation)
            {
                Words.Append(Loc.T("pvoice_hud_vad"));
            }
            else
            {
                KeyCode key = TalkKey != null ? TalkKey.Value.MainKey : KeyCode.None;
                Words.Append(key == KeyCode.None
                    ? Loc.T("pvoice_hud_ptt_nokey")
                    : Loc.T("pvoice_hud_ptt", TalkKey.Value.ToString()));
            }

            string shown = Words.ToString();
            if (!string.Equals(shown, _hudShown, StringComparison.Ordinal))
            {
                _hudShown = shown;
                _hudText.text = shown;
            }
        }

        private static void CreateHud()
        {
            GUIManager gui = GUIManager.Instance;
            // Built once under the HUD's root; if the HUD is not ready nothing is made and the
            // next tick tries again.
            if (gui == null || Hud.instance == null || Hud.instance.m_rootObject == null) return;

            _hud = new GameObject("MP_VoiceHud", typeof(RectTransform));
            RectTransform root = (RectTransform)_hud.transform;
            root.SetParent(Hud.instance.m_rootObject.transform, false);
            root.anchorMin = new Vector2(0f, 0.5f);
            root.anchorMax = new Vector2(0f, 0.5f);
            root.pivot = new Vector2(0f, 1f);
            root.sizeDelta = new Vector2(300f, 30f);
            // A 300 × 30 panel at the left edge, 24 px in and 90 px above the middle, with the
            // icon, text and meter hung from its top-left corner.
            root.anchoredPosition = new Vector2(24f, 90f);

            GameObject icon = new GameObject("MP_VoiceIcon", typeof(RectTransform));
            RectTransform iconRect = (RectTransform)icon.transform;
            iconRect.SetParent(root, false);
            iconRect.anchorMin = new Vector2(0f, 1f);
            iconRect.anchorMax = new Vector2(0f, 1f);
            iconRect.pivot = new Vector2(0f, 1f);
            iconRect.sizeDelta = new Vector2(26f, 26f);
            iconRect.anchoredPosition = Vector2.zero;
            _hudIcon = icon.AddComponent<Image>();
            _hudIcon.sprite = MicSprite();
            _hudIcon.raycastTarget = false;

            GameObject label = gui.CreateText("", root, new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero,
                gui.AveriaSerif, 18, gui.ValheimBeige, true, Color.black, 266f, 30f, false);
            RectTransform labelRect = (RectTransform)label.transform;
            labelRect.pivot = new Vector2(0f, 1f);
            labelRect.anchoredPosition = new Vector2(32f, 0f);
            _hudText = label.GetComponent<Text>();
            _hudText.alignment = TextAnchor.UpperLeft;
            _hudText.raycastTarget = false;
            _hudShown = null;

            GameObject back = new GameObject("MP_VoiceLevel", typeof(RectTransform));
            RectTransform backRect = (RectTransform)back.transform;
            backRect.SetParent(root, false);
            backRect.anchorMin = new Vector2(0f, 1f);
            backRect.anchorMax = new Vector2(0f, 1f);
            backRect.pivot = new Vector2(0f, 1f);
            backRect.sizeDelta = new Vector2(120f, 5f);
            backRect.anchoredPosition = new Vector2(32f, -27f);
            Image backImage = back.AddComponent<Image>();
            backImage.color = new Color(0f, 0f, 0f, 0.45f);
            backImage.raycastTarget = false;

            GameObject fill = new GameObject("MP_VoiceLevelFill", typeof(RectTransform));
            // The fill's right anchor is moved by HudTick to MeterLevel, so its width follows the
            // meter from 0 to 1.
            RectTransform fillRect = (RectTransform)fill.transform;
            fillRect.SetParent(backRect, false);
            fillRect.anchorMin = Vector2.zero;
            fillRect.anchorMax = new Vector2(0f, 1f);
            fillRect.offsetMin = Vector2.zero;
            fillRect.offsetMax = Vector2.zero;
            Image fillImage = fill.AddComponent<Image>();
            fillImage.color = OnAir;
            fillImage.raycastTarget = false;

            _hudBarBack = back;
            _hudBar = fillRect;
            back.SetActive(false);
        }

        // A small microphone drawn from distance fields: capsule, stand arc, stem and base.
        private static Sprite MicSprite()
        {
            // Drawn once, then shared by the HUD icon and every speaking mark.
            if (_micSprite != null) return _micSprite;

            Texture2D texture = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;

            Color32[] pixels = new Color32[1024];
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    float px = x + 0.5f;
                    float py = y + 0.5f;
                    float capsule = Segment(px, py, 16f, 15f, 16f, 25f) - 5f;
                    // The stand arc is a ring of radius 9 round (16, 17), 2.6 px thick, kept only
                    // at or below y = 17.5.
                    float arc = py <= 17.5f
                        ? Mathf.Abs(Mathf.Sqrt((px - 16f) * (px - 16f) + (py - 17f) * (py - 17f)) - 9f) - 1.3f
                        : 99f;
                    float stem = Box(px, py, 16f, 6.5f, 1.3f, 2.5f);
                    float foot = Box(px, py, 16f, 3.5f, 6f, 1.2f);
                    // Each pixel takes the nearest of the four shapes' signed distances, negative
                    // inside.
                    float distance = Mathf.Min(Mathf.Min(capsule, arc), Mathf.Min(stem, foot));
                    // Alpha fades over one pixel: a distance of -0.5 or less is solid, 0.5 or more
                    // is clear, and 0 gives 128.
                    byte alpha = (byte)Mathf.RoundToInt(Mathf.Clamp01(0.5f - distance) * 255f);
                    pixels[y * 32 + x] = new Color32(255, 255, 255, alpha);
                }
            }

            texture.SetPixels32(pixels);
            texture.Apply();
            _micSprite = Sprite.Create(texture, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f), 100f);
            return _micSprite;
        }

        private static float Segment(float px, float py, float ax, float ay, float bx, float by)
        {
            // Distance from the point to the nearest point of segment a–b; the capsule subtracts
            // its radius of 5.
            float dx = bx - ax;
            float dy = by - ay;
            float t = Mathf.Clamp01(((px - ax) * dx + (py - ay) * dy) / (dx * dx + dy * dy));
            float ex = ax + t * dx - px;
            float ey = ay + t * dy - py;
            return Mathf.Sqrt(ex * ex + ey * ey);
        }

        private static float Box(float px, float py, float cx, float cy, float hx, float hy)
        {
            // Negative inside a box of half-sizes hx and hy; outside it gives the larger of the
            // two axis distances.
            float dx = Mathf.Abs(px - cx) - hx;
            float dy = Mathf.Abs(py - cy) - hy;
            return Mathf.Max(dx, dy);
        }

        // Marks over the heads of the players talking nearby.
        internal static void PlaceMarks()
        {
            // Up to eight marks, only for non-echo speakers talking now whose body is loaded and
            // within 60 m of the camera.
            if (SpeakerList.Count == 0 || !On || Hud.instance == null || Hud.IsUserHidden() ||
                Player.m_localPlayer == null || GUIManager.IsHeadless())
            {
                HideMarks();
                return;
            }

            Camera camera = Utils.GetMainCamera();
            if (camera == null)
            {
                HideMarks();
                return;
            }

            Vector3 eye = camera.transform.position;
            int shown = 0;
            foreach (Speaker speaker in SpeakerList)
            {
                if (shown >= MarkCount) break;
                if (!Speaking(speaker) || speaker.Echo || speaker.Body == null) continue;

                Vector3 above = speaker.Body.GetHeadPoint() + Vector3.up * 0.55f;
                if ((above - eye).sqrMagnitude > MarkReach * MarkReach) continue;

                Vector3 screen = Utils.WorldToScreenPointScaled(camera, above);
                // Points behind the camera get no mark.
                if (screen.z <= 0f) continue;

                Image mark = Mark(shown);
                if (mark == null) break;

                mark.color = OnAir;
                mark.transform.position = screen;
                if (!mark.gameObject.activeSelf) mark.gameObject.SetActive(true);
                shown++;
            }

            // Marks beyond those placed this pass are hidden.
            for (int i = shown; i < MarkCount; i++)
            {
                if (Marks[i] != null && Marks[i].gameObject.activeSelf) Marks[i].gameObject.SetActive(false);
            }
        }

        private static Image Mark(int index)
        {
            // Marks are made on first use and kept; a missing HUD stops placing for this pass.
            if (Marks[index] != null) return Marks[index];
            if (Hud.instance == null || Hud.instance.m_rootObject == null) return null;

            GameObject go = new GameObject("MP_VoiceMark", typeof(RectTransform));
            RectTransform rect = (RectTransform)go.transform;
            rect.SetParent(Hud.instance.m_rootObject.transform, false);
            rect.sizeDelta = new Vector2(24f, 24f);

            Image image = go.AddComponent<Image>();
            image.sprite = MicSprite();
            image.raycastTarget = false;
            go.SetActive(false);

            Marks[index] = image;
            return image;
        }

        private static void HideMarks()
        {
            for (int i = 0; i < MarkCount; i++)
            {
                if (Marks[i] != null && Marks[i].gameObject.activeSelf) Marks[i].gameObject.SetActive(false);
            }
        }

        private static void Tell(string text)
        {
            // Shown top-left when a player exists, otherwise only printed to the console.
            Player me = Player.m_localPlayer;
            if (me != null)
            {
                me.Message(MessageHud.MessageType.TopLeft, text, 0, null, false);
                return;
            }

            Print(text);
        }

        private static void TellCentre(string text)
        {
            // Printed to the console always, and shown centred when a player exists.
            Print(text);

            Player me = Player.m_localPlayer;
            if (me != null) me.Message(MessageHud.MessageType.Center, text, 0, null, false);
        }

        private static void Print(string text)
        {
            // Console errors are ignored, so telling the player never breaks a tick.
            try
            {
                Console.instance?.Print(text);
            }
            catch (Exception)
            {
            }
        }

        private static void Say(string text)
        {
            Print(text);

            Player me = Player.m_localPlayer;
            if (me != null) me.Message(MessageHud.MessageType.TopLeft, text, 0, null, false);
        }

        // ------------------------------------------------------------------ commands

        internal static void Run(string[] args)
        {
            // The verb is trimmed and lower-cased; the remaining words are joined with spaces, so
            // names with spaces pass through whole.
            string verb = args != null && args.Length != 0 ? (args[0] ?? "").Trim().ToLowerInvariant() : "";
            string rest = args != null && args.Length > 1 ? string.Join(" ", args, 1, args.Length - 1).Trim() : "";

            switch (verb)
            {
                // These verbs work without a connection; stats needs one and voice turned on, and
                // anything else prints the help.
                case "devices":
                    Devices();
                    return;
                case "mute":
                case "unmute":
                    Mute(rest, verb == "mute");
                    return;
                case "mutes":
                    RefreshNow();
                    Say(MutedNames.Count <= 0
                        ? Loc.T("pvoice_mutes_none")
                        : Loc.T("pvoice_mutes", string.Join(", ", new List<string>(MutedNames).ToArray())));
                    return;
                case "volume":
                    SetVolume(rest);
                    return;
            }

            if (ZNet.instance == null || Player.m_localPlayer == null)
            {
                Say(Loc.T("pvoice_not_connected"));
                return;
            }

            if (!On)
            {
                Say(Loc.T("pvoice_off"));
                return;
            }

            if (verb == "stats")
            {
                int underruns = 0;
                // Underruns are summed over the speakers alive now.
                foreach (Speaker speaker in SpeakerList) underruns += speaker.Feed.Underruns;

                Say(Loc.T("pvoice_stats", DeviceNow(), _capturedRate, _encodedRate, _sentRate, _sentPackets,
                    _heardRate, _echoes, SpeakerList.Count, _concealed, underruns));
                return;
            }

            Say(Loc.T("pvoice_help"));
        }

        private static void RefreshNow()
        {
            _mutesAt = 0f;
            RefreshMutes();
        }

        private static void Mute(string name, bool mute)
        {
            // Any existing entry for the name is removed case-insensitively first, so muting twice
            // keeps one entry and unmuting removes it.
            if (string.IsNullOrEmpty(name))
            {
                Say(Loc.T("pvoice_need_name"));
                return;
            }

            if (MutedPlayers == null) return;

            List<string> names = new List<string>();
            foreach (string part in (MutedPlayers.Value ?? "").Split(','))
            {
                string entry = part.Trim();
                if (entry.Length > 0 && !string.Equals(entry, name, StringComparison.OrdinalIgnoreCase))
                    names.Add(entry);
            }

            // Commas, equals signs and quotes are stripped so the stored list still splits into
            // names.
            if (mute) names.Add(name.Replace(",", "").Replace("=", "").Replace("\"", ""));

            MutedPlayers.Value = string.Join(", ", names.ToArray());
            // RefreshNow applies the new list at once, clearing buffered voice from anyone just
            // muted.
            RefreshNow();
            Say(Loc.T(mute ? "pvoice_muted" : "pvoice_unmuted", name));
        }

        private static void SetVolume(string rest)
        {
            if (PlayerVolumes == null) return;

            Dictionary<string, float> volumes = VoiceMath.ReadVolumes(PlayerVolumes.Value ?? "");
            if (string.IsNullOrEmpty(rest))
            {
                Say(volumes.Count > 0
                    ? Loc.T("pvoice_volume_list", VoiceMath.WriteVolumes(volumes))
                    : Loc.T("pvoice_volume_none"));
                return;
            }

            // The last space splits name from value: "Some Name 0.5" gives name "Some Name" and
            // value 0.5; with no space the name is empty and usage is shown.
            int cut = rest.LastIndexOf(' ');
            float volume = 1f;
            string name = cut > 0 ? rest.Substring(0, cut).Replace(",", "").Replace("=", "").Replace("\"", "").Trim() : "";
            if (name.Length == 0 || !VoiceMath.TryVolume(rest.Substring(cut + 1), out volume))
            {
                Say(Loc.T("pvoice_volume_need"));
                return;
            }

            // A volume of 1 removes the entry, since missing names already play at 1.
            if (Mathf.Approximately(volume, 1f)) volumes.Remove(name);
            else volumes[name] = volume;

            PlayerVolumes.Value = VoiceMath.WriteVolumes(volumes);
            RefreshNow();
            Say(Loc.T("pvoice_volume_set", name, volume.ToString("0.##", CultureInfo.InvariantCulture)));
        }

        private static string DeviceNow()
        {
            // The open device first, then a named device, then a settled pick; otherwise none.
            if (_micOpen) return Shown(_micDevice);
            if (_manual && _manualName != null) return _manualName;
            if (_settled && _candidates != null) return Shown(_candidates[_candidate]);
            return Loc.T("pvoice_device_none");
        }

        internal static string DeviceShown(string value)
        {
            // A blank setting means automatic picking.
            return !string.IsNullOrEmpty((value ?? "").Trim()) ? value : Loc.T("pvoice_device_auto");
        }

        internal static string[] DeviceChoices(string current)
        {
            // Blank comes first for automatic, then attached devices, then the current setting
            // even if it is not attached now.
            List<string> choices = new List<string> {""};
            foreach (string device in MicDevices())
            {
                if (!string.IsNullOrEmpty(device) && !choices.Contains(device)) choices.Add(device);
            }

            string now = (current ?? "").Trim();
            if (now.Length > 0 && !choices.Contains(now)) choices.Add(now);

            return choices.ToArray();
        }

        internal static string OutputShown(string value)
        {
            return !string.IsNullOrEmpty((value ?? "").Trim()) ? value : Loc.T("pvoice_out_game");
        }

        internal static string[] OutputChoices(string current)
        {
            // Blank comes first for the game's own output, then the devices VoiceOut lists, then
            // the current setting.
            List<string> choices = new List<string> {""};
            foreach (string device in VoiceOut.Devices())
            {
                if (!string.IsNullOrEmpty(device) && !choices.Contains(device)) choices.Add(device);
            }

            string now = (current ?? "").Trim();
            if (now.Length > 0 && !choices.Contains(now)) choices.Add(now);

            return choices.ToArray();
        }

        internal static bool OathReady()
        {
            // Needs voice on, the microphone wanted, a working encoder and codec, and at least one
            // device.
            return On && MicWanted && !_encodeBroken && VoiceLibrary.Ready() && MicDevices().Length != 0;
        }

        // Keeps the microphone open for a moment so its level can be shown.
        internal static void Monitor()
        {
            // Capture keeps the microphone open while this is in the future, so it must be called
            // again within each half second.
            _monitorUntil = Time.time + 0.5f;
        }

        internal static float MeterLevel()
        {
            // The meter reads 0 when the microphone is closed or no frame has been measured in the
            // last 0.3 s.
            if (!_micOpen || !(Time.time - _meterAt < 0.3f)) return 0f;
            return VoiceMath.Meter(_meterDb);
        }

        private static void Devices()
        {
            // Lists microphones and the one in use; output devices are listed only when VoiceOut
            // reports any.
            string[] devices = MicDevices();
            Say(devices.Length != 0
                ? Loc.T("pvoice_devices", string.Join(", ", devices), DeviceNow())
                : Loc.T("pvoice_devices_none"));

            string[] outputs = VoiceOut.Devices();
            if (outputs.Length != 0)
                Say(Loc.T("pvoice_outputs", string.Join(", ", outputs), OutputShown(VoiceOut.Current)));
        }

        private sealed class VoiceCommand : ConsoleCommand
        {
            /// <summary>
            /// Registered as the voice console command; its options are the Verbs list.
            /// </summary>
            public override string Name => "voice";

            public override string Help => Loc.T("pvoice_help");

            public override void Run(string[] args)
            {
                ProximityVoice.Run(args);
            }

            public override List<string> CommandOptionList()
            {
                return new List<string>(Verbs);
            }
        }

        private sealed class Listener
        {
            /// <summary>
            /// Server-side state per peer: whether it listens, when it was last heard from, its
            /// rate budget, and its last hello, which starts in the past so nothing is sent before
            /// one.
            /// </summary>
            internal bool Listening;
            internal float SeenAt;
            internal readonly VoiceMath.Gate Gate = new VoiceMath.Gate();
            internal float HelloAt = -100f;
        }

        private sealed class Speaker
        {
            /// <summary>
            /// Receiver state per voice: its sequence tracking, audio objects, last known body and
            /// position, mute and echo flags, and its own leveller.
            /// </summary>
            internal long Uid;
            internal ZDOID Character;
            internal Vector3 Position;
            internal GameObject Go;
            internal AudioSource Source;
            internal VoiceFeed Feed;
            internal VoiceDecoder Decoder;
            internal Player Body;
            internal float BodyCheckAt;
            internal ushort Next;
            internal bool HasNext;
            internal bool Echo;
            internal bool Muted;
            internal string Name = "";
            internal float LastAt = -100f;
            /// <summary>
            /// -1 never matches a range, so the rolloff curve is built on the first update.
            /// </summary>
            internal float CurveRange = -1f;
            internal readonly VoiceMath.Leveller Level = new VoiceMath.Leveller(-16f, 0.5f, 8f);
            internal float LevelGain = 1f;
        }
    }
}
