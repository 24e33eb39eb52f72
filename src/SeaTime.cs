using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    // === One number for how long a ship has been out ===
    //
    // The number lives on the ship's ZDO, together with the host time it was last written at, and only
    // the ship's owner writes it.

    internal static class SeaTime
    {
        /// <summary>Minutes of open sea, a float on the ship.</summary>
        internal const string TimeKey = "MP_sea_time";

        /// <summary>When that number was last written, in the host's clock.</summary>
        internal const string AtKey = "MP_sea_at";

        /// <summary>From here the sea is busy.</summary>
        internal const float Busy = 25f;
        /// <summary>From here the sea is restless.</summary>
        internal const float Restless = 50f;
        /// <summary>From here the sea is wild.</summary>
        internal const float Wild = 75f;
        /// <summary>The cap once the dragon is beaten.</summary>
        internal const float KrakenAt = 85f;

        /// <summary>Only on while the Living waters setting is on as well.</summary>
        internal static Synced<bool> Busier;
        internal static Synced<bool> Hazards;

        /// <summary>
        /// Both need the Living waters setting too. A null setting counts as off.
        /// </summary>
        internal static bool BusierOn { get { return LivingWater.On && Busier != null && Busier.Value; } }
        internal static bool HazardsOn { get { return LivingWater.On && Hazards != null && Hazards.Value; } }

        /// <summary>
        ///     Whether sea time is kept at all. With both settings off nothing writes the number.
        /// </summary>
        internal static bool Tracking { get { return BusierOn || HazardsOn; } }

        /// <summary>Rate multipliers, clamped between 0 and 5, and 1 when there is no setting.</summary>
        internal static float Waves { get { return Mul(WaveRate); } }
        internal static float Spouts { get { return Mul(SpoutRate); } }
        internal static float Pools { get { return Mul(PoolRate); } }
        internal static float Debris { get { return Mul(DebrisRate); } }
        internal static Synced<float> WaveRate;
        internal static Synced<float> SpoutRate;
        internal static Synced<float> PoolRate;
        internal static Synced<float> DebrisRate;
        private static float Mul(Synced<float> one) { return one == null ? 1f : Mathf.Clamp(one.Value, 0f, 5f); }

        internal static bool Bonemass { get { return LivingWater.Key("defeated_bonemass"); } }
        internal static bool Moder { get { return LivingWater.Key("defeated_dragon"); } }
        internal static bool LateGame
        {
            get
            {
                return LivingWater.Key("defeated_goblinking") || LivingWater.Key("defeated_queen") || LivingWater.Key("defeated_fader");
            }
        }

        /// <summary>How high the number is allowed to run, by bosses beaten.</summary>
        internal static float Cap()
        {
            if (LateGame)
            {
                // Late game is checked first, so it wins over Moder and Bonemass whatever order
                // the bosses fell in.
                return 100f;
            }

            if (Moder)
            {
                return KrakenAt;
            }

            return Bonemass ? 65f : 35f;
        }

        /// <summary>How fast sea time builds, by bosses beaten.</summary>
        internal static float World()
        {
            if (LateGame)
            {
                return 1.4f;
            }

            if (Moder)
            {
                return 1.25f;
            }

            if (Bonemass)
            {
                return 1.1f;
            }

            // Before the first boss, time builds at 0.85 a minute, so it is slower than at any
            // later stage.
            return LivingWater.Key("defeated_gdking") ? 1f : 0.85f;
        }

        /// <summary>Which band a pressure is in. Zero is calm, one busy, two restless, three wild.</summary>
        internal static int Stage(float pressure)
        {
            if (pressure < Busy)
            {
                return 0;
            }

            if (pressure < Restless)
            {
                return 1;
            }

            return pressure < Wild ? 2 : 3;
        }

        internal static string StageName(int stage)
        {
            switch (stage)
            {
                case 0: return "calm";
                case 1: return "busy";
                case 2: return "restless";
                default: return "wild";
            }
        }

        /// <summary>
        ///     How open the sea is around a point, from rings at 200 m and 500 m.
        /// </summary>
        internal static float Open(Vector3 at)
        {
            float loose = Ring(at, 200f);
            float wide = Ring(at, 500f);
            // Ranges from 0.3 with no open ring points to 1.5 with all of them, e.g. 4 of 8 at 200
            // m and 8 of 8 at 500 m gives 0.3 + 0.35 + 0.5 = 1.15.
            return 0.3f + 0.7f * loose + 0.5f * wide;
        }

        /// <summary>The share of eight points at the given distance that are ocean at least 8 m deep.</summary>
        internal static float Ring(Vector3 at, float reach)
        {
            int open = 0;
            for (int i = 0; i < 8; i++)
            {
                // Eight points 45 degrees apart on a flat ring around the point.
                float angle = i * Mathf.PI / 4f;
                Vector3 point = at + new Vector3(Mathf.Cos(angle) * reach, 0f, Mathf.Sin(angle) * reach);
                if (LivingWater.Ocean(point) && LivingWater.Depth(point) >= 8f)
                {
                    open++;
                }
            }

            return open / 8f;
        }

        /// <summary>The number this ship carries, 0 until something has written one, clamped to 0 to 100.</summary>
        internal static float Read(Ship ship)
        {
            ZNetView view = ship != null ? ship.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid())
            {
                return 0f;
            }

            return Mathf.Clamp(view.GetZDO().GetFloat(TimeKey, 0f), 0f, 100f);
        }

        /// <summary>Writes it, taking the object first. False when there is no ship or no view, which is a game
        ///     state and not an error.</summary>
        internal static bool Write(Ship ship, float value)
        {
            ZNetView view = ship != null ? ship.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid())
            {
                return false;
            }

            // Ownership is claimed first, so that the write sticks. This can take the ship from
            // another client.
            if (!view.IsOwner())
            {
                view.ClaimOwnership();
            }

            view.GetZDO().Set(TimeKey, Mathf.Clamp(value, 0f, 100f));
            // Stored as whole seconds, so the minutes worked out from it in Tick lose up to a
            // second.
            view.GetZDO().Set(AtKey, (long)Now);
            return true;
        }

        /// <summary>The clock the number is stored in: the host's time when there is one, else the local time.</summary>
        internal static double Now { get { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time; } }

        /// <summary>Far north, or with the Deep North or mountains within 400 m.</summary>
        internal static bool Cold(Vector3 at)
        {
            // Anything past z = 6500 counts as cold whatever the biome, and works even before the
            // world generator exists.
            if (at.z > 6500f)
            {
                return true;
            }

            WorldGenerator gen = WorldGenerator.instance;
            if (gen == null)
            {
                return false;
            }

            for (int i = 0; i < 8; i++)
            {
                float angle = i * Mathf.PI / 4f;
                Vector3 point = at + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 400f;
                Heightmap.Biome biome = gen.GetBiome(point);
                if (biome == Heightmap.Biome.DeepNorth || biome == Heightmap.Biome.Mountain)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Whether the current weather is a storm or the wind is strong. False while EnvMan has not started.</summary>
        internal static bool Stormy()
        {
            EnvMan env = EnvMan.instance;
            if (env == null)
            {
                return false;
            }

            var now = env.GetCurrentEnvironment();
            if (now != null && !string.IsNullOrEmpty(now.m_name) && now.m_name.IndexOf("storm", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            return env.GetWindIntensity() > 0.8f;
        }

        /// <summary>The sea time console command: shows the ship's number, and sets it when a value is given.</summary>
        internal static List<string> Command(string[] args)
        {
            List<string> lines = new List<string>();
            Ship ship = LivingWater.ShipOf(Player.m_localPlayer);
            string said = args != null && args.Length > 2 ? args[2].ToLowerInvariant() : "";

            if (ship == null)
            {
                lines.Add("Stand on or steer a ship first. Sea time lives on the ship.");
                return lines;
            }

            // A given value is written to the ship, and the crew hint starts over from it.
            float put;
            // Only the third argument is read, parsed with the invariant culture, so "80.5" works
            // everywhere and "80,5" is ignored. No value, or one that does not parse, only shows
            // the number.
            if (said.Length > 0 && float.TryParse(said, NumberStyles.Float, CultureInfo.InvariantCulture, out put))
            {
                // Write clamps to 0 to 100 but not to the cap. Tick lowers a value over the cap
                // only while the ship gains.
                Write(ship, put);
                SeaVoyage mind = ship.GetComponent<SeaVoyage>();
                if (mind != null)
                {
                    // Without this, a jump over two bands would be hinted on the next tick as if
                    // sailed into.
                    mind.Forget();
                }
            }

            float pressure = Read(ship);
            lines.Add("Sea time on this ship: " + LivingWater.Format(pressure) + " of 100, " + StageName(Stage(pressure)) + ". The cap right now is " + LivingWater.Format(Cap()) + " by bosses beaten, and the sea here counts " + LivingWater.Format(Open(ship.transform.position) * World()) + " times as fast.");
            lines.Add("Sea gets busier is " + (BusierOn ? "on" : "off") + ", Sea hazards is " + (HazardsOn ? "on" : "off") + ". Set it with cysara sea time 80. A value over the cap is kept until you sail on, then it settles to the cap.");
            return lines;
        }
    }

    // === The part that owns the number, and tells its crew when it moves ===
    //
    // One per ship. Only the ship's owner writes the number and rolls events and hazards; every client
    // reads it and gives its own local player the hints and the sea life.

    internal sealed class SeaVoyage : MonoBehaviour
    {
        internal static readonly List<SeaVoyage> All = new List<SeaVoyage>();
        private ZNetView _view;
        private Ship _ship;
        private Rigidbody _body;
        private bool _raider;
        /// <summary>Which band the crew was last told, so a hint is said once on a change and not on
        ///     every tick spent in the same band.</summary>
        private int _told = -1;
        private float _tick;
        private float _roll;
        private float _hazard;
        private float _shoal;
        private float _fish;
        private float _whale;
        private readonly HashSet<ZDOID> _hit = new HashSet<ZDOID>();
        private bool _peaked = false;

        internal Ship Ship { get { return _ship; } }
        internal Rigidbody Body { get { return _body; } }

        /// <summary>Lets the next hint start over, for when the number is set by hand.</summary>
        internal void Forget() { _told = -1; }

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            _ship = GetComponent<Ship>();
            _body = GetComponent<Rigidbody>();
            _raider = SeaRaider.IsRaiderPrefab(gameObject);
            float now = Time.time;
            // The first tick comes after 5 s and the first roll and hazard only after 30 and 45 s,
            // so a ship just loaded does not roll at once. Sea life times are spread at random so
            // ships do not fire together.
            _tick = now + 5f;
            _roll = now + 30f;
            _hazard = now + 45f;
            _shoal = now + UnityEngine.Random.Range(60f, 180f);
            _fish = now + UnityEngine.Random.Range(8f, 20f);
            _whale = now + UnityEngine.Random.Range(120f, 300f);
            All.Add(this);
        }

        private void OnDestroy()
        {
            All.Remove(this);
        }

        /// <summary>True when this id was already hit by this ship; the first call for an id returns false.</summary>
        internal bool Hit(ZDOID id)
        {
            return !_hit.Add(id);
        }

        internal float Pressure { get { return SeaTime.Read(_ship); } }
        private bool Owner { get { return _view != null && _view.IsValid() && _view.IsOwner(); } }

        private void Update()
        {
            // Raider ships keep no sea time of their own.
            if (_raider || _ship == null || _view == null || !_view.IsValid() || !SeaTime.Tracking)
            {
                return;
            }

            float now = Time.time;
            // Everyone, not only the owner, runs Hint on the same 5 s tick, since each client
            // hints to its own player.
            if (now >= _tick)
            {
                _tick = now + 5f;
                if (Owner)
                {
                    Tick();
                }
                Hint();
            }

            if (!_ship.HasPlayerOnboard())
            {
                return;
            }

            if (Owner && now >= _roll)
            {
                _roll = now + 20f;
                if (SeaTime.BusierOn)
                {
                    SeaEvents.Paced(_ship, Pressure);
                }
            }

            if (Owner && now >= _hazard)
            {
                _hazard = now + 15f;
                if (SeaTime.HazardsOn)
                {
                    SeaHazard.Roll(_ship, Pressure);
                }
            }

            if (!SeaTime.BusierOn)
            {
                return;
            }

            if (Owner && now >= _shoal)
            {
                // Shoals come every 300 to 480 s at zero pressure, and that shrinks to 0.6 times
                // at 100, e.g. 180 to 288 s.
                _shoal = now + UnityEngine.Random.Range(300f, 480f) * Mathf.Lerp(1f, 0.6f, Pressure / 100f);
                SeaLife.Shoal(_ship);
            }
            Player local = Player.m_localPlayer;
            if (local == null || LivingWater.ShipOf(local) != _ship)
            {
                return;
            }
            if (now >= _fish)
            {
                // Jumping fish come every 10 to 26 s, down to half of that at full pressure. Only
                // clients with their player on this ship see them.
                _fish = now + UnityEngine.Random.Range(10f, 26f) * Mathf.Lerp(1f, 0.5f, Pressure / 100f);
                SeaLife.Jump(_ship);
            }
            if (now >= _whale)
            {
                _whale = now + UnityEngine.Random.Range(180f, 360f);
                if (Pressure >= 15f)
                {
                    SeaLife.Whale(_ship);
                }
            }
        }

        /// <summary>Moves the number by the minutes since the field was last written, by where and how the ship sails.</summary>
        private void Tick()
        {
            ZDO zdo = _view.GetZDO();
            float before = Mathf.Clamp(zdo.GetFloat(SeaTime.TimeKey, 0f), 0f, 100f);
            long written = zdo.GetLong(SeaTime.AtKey, 0L);
            double now = SeaTime.Now;
            // Minutes since it was written, none when it never was, and never below zero or above 600.
            float since = written > 0L ? Mathf.Clamp((float)((now - written) / 60d), 0f, 600f) : 0f;

            Vector3 at = transform.position;
            float move = _body != null ? _body.linearVelocity.magnitude : 0f;

            // After a long pause, or with no one aboard, the number falls. In a harbour and in shallow or
            // closed water it falls faster, and only on open water does it climb.
            float delta;
            // A gap over half a minute means the ship was not being ticked, so the time is counted
            // as time in port. With ticks every 5 s, since is normally about 0.08.
            if (since > 0.5f)
            {
                delta = -3f * since;
            }
            else if (!_ship.HasPlayerOnboard())
            {
                delta = -3f * since;
            }
            else if (Harbour(at))
            {
                delta = -20f * since;
            }
            else if (!LivingWater.Deep(at, 8f) || SeaTime.Ring(at, 120f) < 0.6f)
            {
                delta = -6f * since;
            }
            else
            {
                // On open water at rate 1, with Open 1.5 and moving, one 5 s tick adds 1.5 × 1.5 ×
                // 0.083 ≈ 0.19. A ship standing still builds at a quarter of that.
                delta = 1.5f * SeaTime.Open(at) * SeaTime.World() * (move > 1f ? 1f : 0.25f) * since;
            }

            float cap = SeaTime.Cap();
            float value = before + delta;
            // Only a gain is held back by the cap. A falling number is never pushed up to it.
            if (delta > 0f && value > cap)
            {
                // A number already over the cap settles to it slowly rather than at once.
                value = Mathf.Max(cap, before - 2f * since);
            }

            value = Mathf.Clamp(value, 0f, 100f);
            // The time is rewritten even with no change, so the next since stays short and is not
            // taken as a pause.
            if (Mathf.Abs(value - before) > 0.001f || written == 0L || since > 0.05f)
            {
                zdo.Set(SeaTime.TimeKey, value);
                zdo.Set(SeaTime.AtKey, (long)now);
            }
        }

        /// <summary>Inside a player base, within 30 m.</summary>
        private static bool Harbour(Vector3 at)
        {
            var point = at;
            // Tested at the water surface, so a deep hull or the height of the mast does not
            // change the answer.
            point.y = LivingWater.Water(at);
            return EffectArea.IsPointInsideArea(point, EffectArea.Type.PlayerBase, 30f) != null;
        }

        /// <summary>Tells the local crew when the sea turns restless or wild, and when it settles to calm again.</summary>
        private void Hint()
        {
            Player local = Player.m_localPlayer;
            if (local == null || LivingWater.ShipOf(local) != _ship || !SeaTime.BusierOn)
            {
                return;
            }

            int band = SeaTime.Stage(Pressure);
            // The first read only sets the band, so joining a ship already restless says nothing.
            if (_told < 0)
            {
                _told = band;
                _peaked = band >= 2;
                return;
            }

            // Only a rise into restless or wild is said. Rising from calm to busy is silent.
            if (band > _told && band >= 2)
            {
                local.Message(MessageHud.MessageType.TopLeft, Loc.T(band >= 3 ? "sea_wild" : "sea_restless"));
                _peaked = true;
            }
            else if (band == 0 && _told > 0 && _peaked)
            {
                local.Message(MessageHud.MessageType.TopLeft, Loc.T("sea_settles"));
                _peaked = false;
            }
            _told = band;
        }

        private void FixedUpdate()
        {
            // Only the owner pushes, since it runs the physics for the ship. Another client's push
            // would be overwritten.
            if (_raider || _body == null || !SeaTime.HazardsOn || SeaHazard.All.Count == 0 || !Owner)
            {
                return;
            }

            // Every hazard near the ship pushes on it.
            Vector3 at = transform.position;
            foreach (SeaHazard patch in SeaHazard.All)
            {
                // Every hazard is checked on every physics step for each owned ship, with 160 m as
                // the reach.
                if (patch != null && patch.Near(at, 160f))
                {
                    patch.Push(this, Time.fixedDeltaTime);
                }
            }
        }
    }
}
