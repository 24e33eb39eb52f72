using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Where a Hallow King is. His host works it out and hands it to every
    /// player. Each player gets it as a distance and a direction in the
    /// middle of the screen, and as a compass marker and a pin on the map.
    /// Every King gets his own pin, keyed by his ZDOID.
    /// </summary>
    internal static class HallowKingWhere
    {
        internal const int RpcWhere = 1001;
        internal const int Rose = 1;
        internal const int Moved = 2;
        internal const int Gone = 3;
        internal const int Called = 4;
        internal const string Marker = "mp_hallow_king_where_";

        internal static int LastKind;
        internal static int LastPeers;
        internal static int Sends;

        private static readonly string[] Headings = new[]
        {
            "hallow_king_dir_n", "hallow_king_dir_ne", "hallow_king_dir_e",
            "hallow_king_dir_se", "hallow_king_dir_s", "hallow_king_dir_sw",
            "hallow_king_dir_w", "hallow_king_dir_nw"
        };

        private static readonly Color Calm = new Color(1f, 0.62f, 0.25f, 1f);

        // Privates read once, the way the rest of the mod reads them.
        private static readonly AccessTools.FieldRef<Minimap, System.Collections.Generic.List<Minimap.PinData>>
            PinsOf = SafeAccess.FieldRef<Minimap, List<Minimap.PinData>>("m_pins");

        // Host: where each King was last sent, by his ZDOID.
        private static readonly Dictionary<ZDOID, Sent> Tracked =
            new Dictionary<ZDOID, Sent>();
        // Player: each King heard of, with his place, pin and marker.
        private static readonly Dictionary<ZDOID, Shown> Kings =
            new Dictionary<ZDOID, Shown>();
        private static readonly List<ZDOID> Done = new List<ZDOID>();

        internal static string LastText = "";
        internal static int LastHeard;

        private const float LookEvery = 1f;
        private const int Most = 16;
        private static float _nextLook;
        private static Minimap _map;

        /// <summary>The first King's pin, if any is drawn.</summary>
        internal static Minimap.PinData Pin
        {
            get
            {
                foreach (var one in Kings.Values)
                {
                    if (one.Pin != null) return one.Pin;
                }
                return null;
            }
        }

        internal static bool Showing
        {
            get
            {
                if (_map == null) return false;
                foreach (var one in Kings.Values)
                {
                    if (one.Pin != null && Live(_map, one.Pin)) return true;
                }
                return false;
            }
        }

        internal static bool Marked
        {
            get
            {
                foreach (var one in Kings.Values)
                {
                    if (one.Marked) return true;
                }
                return false;
            }
        }

        internal static int Pins => Kings.Count;

        /// <summary>Whether this King is being shown.</summary>
        internal static bool Has(ZDOID king) => Kings.ContainsKey(king);

        /// <summary>The first King seen, for the few readouts that still
        /// speak of one.</summary>
        internal static Vector3 At
        {
            get
            {
                foreach (var one in Kings.Values) return one.At;
                return Vector3.zero;
            }
        }

        internal static Vector3 AtOf(ZDOID king)
        {
            Shown one;
            return Kings.TryGetValue(king, out one) ? one.At : Vector3.zero;
        }

        /// <summary>
        /// Host, the moment one comes alive: tell every player where he
        /// is, and start following him. <paramref name="kind"/> words the
        /// line -- it rose, or it was called.
        /// </summary>
        internal static void Risen(ZDOID king, Vector3 at, int kind)
        {
            if (king.IsNone()) return;
            if (Tracked.Count >= Most) Tracked.Clear();
            Tracked[king] = new Sent { At = at, Time = Time.time };
            Send(kind, king, at);
            Plugin.Log.LogInfo(
                "Hallow night: where the Hallow King "
                + (kind == Called ? "was called" : "rose")
                + " was sent to every player on the server, "
                + LastPeers
                + " player(s), each told the distance and direction from "
                + "where they stand, with a map pin that follows him every "
                + Mathf.RoundToInt(10f)
                + " s.");
        }

        /// <summary>
        /// Host: follow each King this is showing for, and forget any that
        /// are dead or gone -- by his ZDOID, so one's death takes off only
        /// his pin and another's keeps his.
        /// </summary>
        internal static void Follow()
        {
            if (Tracked.Count == 0 || ZDOMan.instance == null) return;
            Done.Clear();
            float now = Time.time;
            foreach (var pair in Tracked)
            {
                var king = ZDOMan.instance.GetZDO(pair.Key);
                var one = pair.Value;
                if (king == null || !king.IsValid()
                    || king.GetFloat(ZDOVars.s_health, 1f) <= 0f)
                {
                    Done.Add(pair.Key);
                    continue;
                }
                var at = king.GetPosition();
                if (HallowNightMath.WhereDue(
                        now, one.Time, Utils.DistanceXZ(at, one.At)))
                {
                    one.At = at;
                    one.Time = now;
                    Send(Moved, pair.Key, at);
                }
            }
            foreach (var id in Done)
            {
                var at = Tracked[id].At;
                Tracked.Remove(id);
                Send(Gone, id, at);
                Plugin.Log.LogInfo(
                    "Hallow night: a Hallow King is gone, so every player's "
                    + "pin of him was taken off.");
            }
            Done.Clear();
        }

        private static void Send(int kind, ZDOID king, Vector3 at)
        {
            LastKind = kind;
            LastPeers = 0;
            if (ZNet.instance == null || ZRoutedRpc.instance == null)
            {
                return;
            }
            // A host that plays counts as one of the players told.
            if (!ZNet.instance.IsDedicated() && Player.m_localPlayer != null)
            {
                LastPeers++;
            }
            foreach (var peer in ZNet.instance.GetPeers())
            {
                if (peer != null && peer.IsReady()) LastPeers++;
            }
            var package = new ZPackage();
            package.Write(RpcWhere);
            package.Write(kind);
            package.Write(at);
            package.Write(king);
            ZRoutedRpc.instance.InvokeRoutedRPC(
                0L, "MP_HallowKingSay", package);
            Sends++;
        }

        /// <summary>
        /// Player, on the call: where this night's King is. Says it in
        /// words and keeps where he is for his pin and compass marker.
        /// </summary>
        internal static void Heard(ZPackage package)
        {
            int kind = package.ReadInt();
            var at = package.ReadVector3();
            var king = package.ReadZDOID();
            LastHeard = kind;
            if (kind == Gone)
            {
                Drop(king);
                return;
            }
            if (kind != Rose && kind != Moved && kind != Called) return;
            Shown one;
            if (!Kings.TryGetValue(king, out one))
            {
                if (Kings.Count >= Most) Forget();
                one = new Shown();
                Kings[king] = one;
            }
            one.At = at;
            one.Heard = Time.time;
            _nextLook = 0f;

            var me = Player.m_localPlayer;
            if (kind == Moved || me == null) return;
            LastText = Words(me.transform.position, at, kind == Called);
            me.Message(
                MessageHud.MessageType.Center,
                LastText, 0, null, false);
            Plugin.Log.LogInfo(
                "Hallow night: where the Hallow King "
                + (kind == Called ? "was called" : "rose")
                + " was shown in the middle of the screen, "
                + Mathf.RoundToInt(
                    Utils.DistanceXZ(me.transform.position, at))
                + " m from you, and he is pinned on your map.");
        }

        /// <summary>The words for where he is from a given place, worded
        /// as a rise.</summary>
        internal static string Words(Vector3 from, Vector3 king)
        {
            return Words(from, king, false);
        }

        /// <summary>The words for where he is from a given place;
        /// <paramref name="called"/> picks the wording for a King that was
        /// called rather than one that rose.</summary>
        internal static string Words(Vector3 from, Vector3 king, bool called)
        {
            float dx = king.x - from.x;
            float dz = king.z - from.z;
            int metres = Mathf.RoundToInt(Mathf.Sqrt(dx * dx + dz * dz));
            if (metres <= 50)
            {
                return Loc.T(called
                    ? "hallow_king_called_close"
                    : "hallow_king_where_close");
            }
            string distance = metres < 1000
                ? Loc.T("compass_metres", metres)
                : Loc.T("compass_km",
                    (metres / 1000f).ToString(
                        "0.0", CultureInfo.InvariantCulture));
            return Loc.T(called
                    ? "hallow_king_called_where"
                    : "hallow_king_where",
                distance,
                Loc.T(
                    Headings[HallowNightMath.Heading(dx, dz)]));
        }

        /// <summary>The compass label for one of the eight headings the
        /// mod names.</summary>
        internal static string Heading(int index)
        {
            return Loc.T(Headings[((index % 8) + 8) % 8]);
        }

        /// <summary>
        /// Player, about once a second: keep each King's map pin and
        /// compass marker where he was last heard.
        /// </summary>
        internal static void Tick()
        {
            if (Kings.Count == 0) return;
            if (Time.time < _nextLook) return;
            _nextLook = Time.time + LookEvery;
            try
            {
                Show();
            }
            catch (Exception ex)
            {
                // Off until he is seen again rather than thrashing.
                Forget();
                Plugin.Log.LogWarning(
                    "Hallow night: the Hallow King's map pin tripped and is "
                    + "off until he is seen again: " + ex.Message);
            }
        }

        private static void Show()
        {
            var map = Minimap.instance;
            if (map != (Minimap)_map)
            {
                // A new Minimap: the old pins went with it.
                foreach (var pair in Kings) pair.Value.Pin = null;
                _map = map;
            }
            var gone = new List<ZDOID>();
            foreach (var pair in Kings)
            {
                if (Time.time - pair.Value.Heard > 90f)
                {
                    gone.Add(pair.Key);
                }
            }
            foreach (var king in gone) Drop(king);
            if (map == null || Player.m_localPlayer == null)
            {
                foreach (var pair in Kings) Hide(pair.Key, pair.Value);
                return;
            }
            string name = Loc.T("hallow_king_name");
            var icon = Compass.PinIcon(Minimap.PinType.Boss);
            foreach (var pair in Kings)
            {
                var king = pair.Value;
                if (!CarriedMap.Showing)
                {
                    if (king.Pin == null || !Live(map, king.Pin))
                    {
                        king.Pin = map.AddPin(
                            king.At, Minimap.PinType.Boss, name,
                            false, false, 0L, default(Splatform.PlatformUserID));
                    }
                    else
                    {
                        king.Pin.m_pos = king.At;
                    }
                }
                if (icon != null)
                {
                    Compass.SetMarker(
                        Marker + pair.Key.ToString(), king.At, icon,
                        Calm, true, name);
                    king.Marked = true;
                }
            }
        }

        private static void Hide(ZDOID king, Shown one)
        {
            if (one.Pin != null && _map != null && Live(_map, one.Pin))
            {
                _map.RemovePin(one.Pin);
            }
            one.Pin = null;
            if (one.Marked)
            {
                Compass.RemoveMarker(Marker + king.ToString());
                one.Marked = false;
            }
        }

        /// <summary>Take one King's pin and marker off, his alone -- the
        /// others stay.</summary>
        private static void Drop(ZDOID king)
        {
            Shown one;
            if (Kings.TryGetValue(king, out one))
            {
                Hide(king, one);
                Kings.Remove(king);
            }
        }

        /// <summary>
        /// Whether this exact pin is still on the map.
        /// </summary>
        private static bool Live(Minimap map, Minimap.PinData pin)
        {
            var pins = PinsOf != null ? PinsOf(map) : null;
            return pins != null && pins.Contains(pin);
        }

        /// <summary>
        /// Forget every King, take off his pin and marker, and clear what
        /// was last sent and heard.
        /// </summary>
        internal static void Forget()
        {
            Tracked.Clear();
            foreach (var pair in Kings) Hide(pair.Key, pair.Value);
            Kings.Clear();
            LastText = "";
            LastHeard = 0;
            LastKind = 0;
        }

        private sealed class Sent
        {
            internal Vector3 At;
            internal float Time;
        }

        private sealed class Shown
        {
            internal Vector3 At;
            internal float Heard;
            internal Minimap.PinData Pin;
            internal bool Marked;
        }
    }
}
