using System;
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content {

    /// <summary>
    /// Sea hazards: the things that can ruin a crossing. A wave out in the deep that boards a
    /// ship that meets it on the beam. A spout, a tall shaft of white water. A pool where the
    /// water goes round and round. Timber and ice in the water. Each is one small networked
    /// object that its owner runs.
    /// </summary>
    internal sealed class SeaHazard : MonoBehaviour {

        /// <summary>
        /// Kept off the persistent world save: a hazard only lives while someone is near to see it.
        /// </summary>
        internal const string PrefabName = "MP_SeaHazard";
        internal const string DirKey = "MP_hz_dir";
        internal const string BornKey = "MP_hz_born";
        internal const string SeedKey = "MP_hz_seed";
        internal const string HitKey = "MP_hz_hit";

        /// <summary>
        /// Zero is kept free to mean no kind read yet, and every reader treats it as inert.
        /// </summary>
        internal const int Wave = 1, Spout = 2, Pool = 3, Drift = 4, Ice = 5;

        private const float WaveSpeed = 9f, WaveWidth = 44f;
        private const float SpoutSpeed = 3f, SpoutReach = 30f, SpoutCore = 9f;
        private const float PoolReach = 45f, PoolCore = 9f;
        private const float PieceReach = 2.2f;

        /// <summary>
        /// Guards against a second registration when Register is called again.
        /// </summary>
        private static bool _made;
        internal static readonly List<SeaHazard> All = new List<SeaHazard>();

        private ZNetView _view;
        private bool _built;
        private float _check, _splash, _hurt;
        private Transform _looks;
        private readonly List<Transform> _pieces = new List<Transform>();
        private readonly List<Vector3> _spots = new List<Vector3>();
        private bool _staggered, _rodeOut;

        /// <summary>
        /// Makes the hazards a prefab, once, and empties it: every collider, mesh renderer and
        /// mesh filter gone. A real collider there would push the ship it was meant to ride.
        /// </summary>
        internal static void Register() {
            if (_made) {
                return;
            }

            // Set before the prefab is made, so a failed attempt is not retried either.
            _made = true;
            GameObject prefab = PrefabManager.Instance.CreateEmptyPrefab(PrefabName, true);
            if (prefab == null) {
                Plugin.Log.LogWarning("The sea hazard marker could not be made, so sea hazards stay off.");
                return;
            }

            foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true)) {
                UnityEngine.Object.DestroyImmediate(collider);
            }

            foreach (MeshRenderer renderer in prefab.GetComponentsInChildren<MeshRenderer>(true)) {
                UnityEngine.Object.DestroyImmediate(renderer);
            }

            foreach (MeshFilter mesh in prefab.GetComponentsInChildren<MeshFilter>(true)) {
                UnityEngine.Object.DestroyImmediate(mesh);
            }

            // Not persistent, so a hazard left behind in an unloaded area is dropped rather than
            // saved.
            prefab.GetComponent<ZNetView>().m_persistent = false;
            prefab.AddComponent<SeaHazard>();
            PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
        }

        /// <summary>
        /// Rolls for a hazard near a ship out in the deep in weather. At most one hazard starts
        /// per roll.
        /// </summary>
        internal static void Roll(Ship ship, float pressure) {
            // Below a pressure of 40 nothing is rolled at all, which makes the 40 a floor under
            // every chance below.
            if (ship == null || !SeaTime.Bonemass || pressure < 40f) {
                return;
            }

            Vector3 at = ship.transform.position;
            // The 260 m check keeps hazards from stacking on one ship or on a group of ships
            // sailing together.
            if (!LivingWater.Deep(at, 12f) || Busy(at, 260f)) {
                return; // in the shallows there is rock enough to be hazard
            }

            // Chances are additive weights against one draw in [0,1), so their sum is the chance
            // that anything starts at all. For example, at pressure 70 with Waves at 1, the wave
            // weight is 0.0625 * 0.5 = 0.03125.
            List<KeyValuePair<int, float>> roll = new List<KeyValuePair<int, float>>();
            // Waves need a pressure of 45 or more. The gate compares against PoolReach, so
            // changing that constant moves this threshold too.
            if (pressure >= PoolReach) {
                roll.Add(new KeyValuePair<int, float>(Wave, 0.0625f * Mathf.Clamp01((pressure - 40f) / 60f) * SeaTime.Waves));
            }
            // Timber or ice is always in the list, ice only where the water is cold. Its weight is
            // still zero at a pressure of 35 or less.
            roll.Add(new KeyValuePair<int, float>(SeaTime.Cold(at) ? Ice : Drift, 0.042f * Mathf.Clamp01((pressure - 35f) / 65f) * SeaTime.Debris));
            if (pressure >= 55f) {
                roll.Add(new KeyValuePair<int, float>(Pool, 0.031f * Mathf.Clamp01((pressure - 50f) / 50f) * SeaTime.Pools));
            }
            // Spouts need every condition here at once: high pressure, the Moder flag and a storm.
            if (pressure >= 65f && SeaTime.Moder && SeaTime.Stormy()) {
                roll.Add(new KeyValuePair<int, float>(Spout, 0.05f * Mathf.Clamp01((pressure - 60f) / 40f) * SeaTime.Spouts));
            }

            // Each weight is subtracted in list order, so the earlier entries are checked first;
            // when the weights sum below 1, most rolls start nothing.
            float pick = UnityEngine.Random.value;
            foreach (KeyValuePair<int, float> chance in roll) {
                pick -= chance.Value;
                if (pick < 0f) {
                    Start(chance.Key, ship);
                    return;
                }
            }
        }

        internal static bool Busy(Vector3 at, float within) {
            foreach (SeaHazard hazard in All) {
                if (hazard != null && Vector3.Distance(hazard.transform.position, at) < within) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The way the boat is going along the top of the water. Slow boats have too little
        /// velocity, so they get the way they point.
        /// </summary>
        private static Vector3 Heading(Ship ship) {
            Rigidbody body = ship.GetComponent<Rigidbody>();
            // Below 1 m/s the velocity direction is mostly noise from bobbing, so the bow
            // direction is used instead.
            Vector3 v = body != null && body.linearVelocity.sqrMagnitude > 1f ? body.linearVelocity : ship.transform.forward;
            v.y = 0f;
            // This falls back to world forward when both give no flat direction, so callers always
            // get a unit vector.
            return v.sqrMagnitude > 0.001f ? v.normalized : Vector3.forward;
        }

        /// <summary>
        /// One hazard, started where it will cross the ship rather than where the ship is. A wave
        /// comes in from one flank towards a point ahead of the boat. A spout comes up ahead and
        /// off to one side. A pool is ahead and across.
        /// </summary>
        internal static bool Start(int kind, Ship ship) {
            if (ship == null) {
                return false;
            }

            Vector3 r = ship.transform.position;
            Vector3 ahead = Heading(ship);
            Vector3 side = Vector3.Cross(Vector3.up, ahead) * (UnityEngine.Random.value < 0.5f ? 1f : -1f);
            Vector3 at, dir;
            float life;
            string shout;

            switch (kind) {
                case Wave: {
                    // Aimed at a point further ahead the faster the boat is.
                    Rigidbody rig = ship.GetComponent<Rigidbody>();
                    // Speed is capped at 12 m/s so a very fast boat does not push the meeting
                    // point out of range.
                    float g = rig != null ? Mathf.Clamp(rig.linearVelocity.magnitude, 0f, 12f) : 0f;
                    // 10.555 s is 95 m / 9 m/s, the time the wave needs to cover its 95 m start
                    // offset. At 12 m/s the meeting point is about 127 m ahead, so wave and boat
                    // arrive there together.
                    Vector3 middle = r + ahead * (g * 10.555555f);
                    // The random turn of up to 35 degrees keeps the wave from always coming
                    // exactly on the beam.
                    Vector3 line = Quaternion.Euler(0f, UnityEngine.Random.Range(-35f, 35f), 0f) * side;
                    at = middle + line * 95f;
                    dir = middle - at;
                    life = 30f;
                    shout = "sea_wave_coming";
                    break;
                }

                case Spout: {
                    // The spout moves back across towards the ship's line, give or take 50
                    // degrees.
                    at = r + ahead.normalized * 140f + side * UnityEngine.Random.Range(15f, 45f);
                    dir = Quaternion.Euler(0f, UnityEngine.Random.Range(-50f, 50f), 0f) * -side;
                    life = 100f;
                    shout = "sea_spout_seen";
                    break;
                }

                case Pool: {
                    // The pool reuses SpoutReach (30) as its sideways offset, so changing that
                    // constant moves pools as well.
                    at = r + ahead.normalized * UnityEngine.Random.Range(110f, 150f) + side * UnityEngine.Random.Range(0f, SpoutReach);
                    dir = ahead.normalized;
                    life = 150f;
                    shout = "sea_pool_seen";
                    break;
                }

                case Drift:
                case Ice: {
                    // Timber and ice: ahead, drifting whichever way.
                    at = r + ahead.normalized * UnityEngine.Random.Range(110f, 140f);
                    dir = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
                    life = 240f;
                    shout = kind == Ice ? "sea_ice_seen" : "sea_drift_seen";
                    break;
                }

                default:
                    return false;
            }

            // The placement is tested before spawning, so a hazard is never created over ground. A
            // false return means the roll was used up.
            if (!LivingWater.Deep(at, 6f)) {
                return false; // would have ground under it
            }

            dir.y = 0f;
            dir = dir.sqrMagnitude > 0.001f ? dir.normalized : Vector3.forward;
            // The stored start height is the water surface; Centre recomputes the surface as the
            // hazard moves.
            at.y = LivingWater.Water(at);

            GameObject hazard = LivingWater.Spawn(PrefabName, at, Quaternion.identity);
            ZNetView view = hazard != null ? hazard.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid()) {
                return false;
            }

            ZDO zdo = view.GetZDO();
            zdo.Set("MP_lw_kind", kind);
            zdo.Set(DirKey, dir);
            // The birth time is stored in milliseconds as a long, so all clients measure age from
            // one shared stamp.
            zdo.Set(BornKey, (long)(SeaTime.Now * 1000.0));
            // The seed is never zero. The default of 7 used on read only applies when no seed has
            // arrived yet.
            zdo.Set(SeedKey, UnityEngine.Random.Range(1, int.MaxValue));
            // The end time is absolute, on the SeaTime clock, so the owner can expire the hazard
            // even if ownership changed hands.
            zdo.Set("MP_lw_until", (float)(SeaTime.Now + life));

            SeaLife.Shout(r, shout);
            return true;
        }

        private void Awake() {
            _view = GetComponent<ZNetView>();
            All.Add(this);
        }

        private void OnDestroy() => All.Remove(this);

        private int Kind => _view != null && _view.IsValid() ? _view.GetZDO().GetInt("MP_lw_kind", 0) : 0;

        private Vector3 Dir {
            get {
                // Read fresh every time, so a direction written by the owner after spawn reaches
                // every client.
                Vector3 d = _view != null && _view.IsValid() ? _view.GetZDO().GetVec3(DirKey, Vector3.forward) : Vector3.forward;
                d.y = 0f;
                return d.sqrMagnitude > 0.001f ? d.normalized : Vector3.forward;
            }
        }

        private float Age {
            get {
                if (_view == null || !_view.IsValid()) {
                    return 0f;
                }

                long born = _view.GetZDO().GetLong(BornKey, 0L);
                // Age is 0 while no birth stamp is present and never negative if clocks disagree.
                return born > 0L ? Mathf.Max(0f, (float)((SeaTime.Now * 1000.0 - born) / 1000.0)) : 0f;
            }
        }

        /// <summary>
        /// Bit i set means piece i is broken. The mask is shared through the ZDO.
        /// </summary>
        private int Broken => _view != null && _view.IsValid() ? _view.GetZDO().GetInt(HitKey) : 0;

        /// <summary>
        /// Where the hazard is now. Everyone computes this the same way, from the same start and age.
        /// </summary>
        internal Vector3 Centre {
            get {
                Vector3 p = transform.position;
                switch (Kind) {
                    // Pools are not listed and so never move from where they were spawned.
                    case Wave: p += Dir * (WaveSpeed * Age); break;
                    case Spout: p += Dir * (SpoutSpeed * Age); break;
                    case Drift: case Ice: p += Dir * (0.35f * Age); break;
                }

                p.y = LivingWater.Water(p);
                return p;
            }
        }

        /// <summary>
        /// True when whatever this is has come near enough to be reckoned with. The wave is a
        /// line in the water; the rest are points on it.
        /// </summary>
        internal bool Near(Vector3 at, float within) {
            int kind = Kind;
            if (kind == 0) {
                return false;
            }

            float dist = Flat(Centre, at);
            // A wave counts as near out to half its length plus the given distance. The test uses
            // the full 44 m width as margin.
            return dist < within + (kind == Wave ? WaveWidth : 0f);
        }

        private static float Flat(Vector3 a, Vector3 b) {
            float dx = a.x - b.x, dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        // ---------------------------------------------------------------- looks ---------------

        private void Update() {
            if (_view == null || !_view.IsValid()) {
                return;
            }

            int kind = Kind;
            if (kind == 0) {
                return;
            }

            if (!_built) {
                _built = true;
                // The looks are built once, on the first frame the kind is known, not in Awake,
                // because the ZDO values may not have arrived yet then.
                Build(kind);
            }

            if (_looks != null) {
                Animate(kind);
            }

            // Runs every frame on every client, since each player's stagger is local.
            Crew(kind);

            if (Time.time < _check) {
                return;
            }

            _check = Time.time + 3f;
            // Checked every 3 s and only by the owner, so exactly one machine removes the object.
            // The hazard is also removed when the feature is switched off.
            if (_view.IsOwner() && ZNet.instance != null && (SeaTime.Now > _view.GetZDO().GetFloat("MP_lw_until", float.MaxValue) || !LivingWater.On)) {
                ZNetScene.instance.Destroy(gameObject);
            }
        }

        /// <summary>
        /// The look of it: a mist with a faint white for the wave, the spout and the pool, and
        /// pieces of timber or ice copied from the game's own objects for the rest.
        /// </summary>
        private void Build(int kind) {
            // Headless servers get no visuals, and _looks stays null so Animate is skipped there.
            if (BossFx.NoScreen()) {
                return;
            }

            GameObject holder = new GameObject("MP_SeaHazardLooks");
            holder.transform.SetParent(transform, false);
            _looks = holder.transform;

            Color grey = new Color(0.78f, 0.84f, 0.88f);
            switch (kind) {
                case Wave: {
                    ParticleSystem sys = SeaLife.Mist(_looks, Vector3.up * 0.8f, grey, new Vector3(WaveWidth, 1.5f, 3f), 1.4f, 26f, 1.6f, 0.4f, 70);
                    if (sys != null) {
                        sys.transform.localRotation = Quaternion.LookRotation(Dir);
                    }
                    break;
                }

                case Spout: {
                    // A narrow column of white water.
                    for (int i = 0; i < 4; i++) {
                        // Each higher ring is wider and greyer; at i = 3 the width is 5.6 and the
                        // colour is 75% of the way to the darker grey.
                        float w = 2f + i * 1.2f;
                        LanternLooks.Swirl(SeaLife.Mist(_looks, Vector3.up * (i * 8f), Color.Lerp(grey, new Color(0.55f, 0.6f, 0.66f), i * 0.25f), new Vector3(w, 6f, w), PieceReach + 0.6f * i, 16f, 2.4f, 1.2f, 50), 2.4f - 0.3f * i, 3f);
                    }

                    break;
                }

                case Pool: {
                    LanternLooks.Swirl(SeaLife.Mist(_looks, Vector3.up * 0.4f, grey, new Vector3(PoolReach * 1.2f, 0.6f, PoolReach * 1.2f), 1.6f, SpoutReach, 3f, 0.1f, 80), PoolReach / 90f, 0.1f);
                    break;
                }

                case Drift:
                case Ice: BuildPieces(kind); break;
            }
        }

        /// <summary>
        /// The pieces, laid out once from this object's own seed so the machine that breaks one
        /// and the machine that draws it agree where each one is.
        /// </summary>
        private void Spots() {
            if (_spots.Count > 0 || _view == null || !_view.IsValid()) {
                return;
            }

            // Spots must be drawn first and in this exact order from this seed. Changing the draws
            // moves pieces apart between the machine that breaks them and the machine that draws
            // them.
            System.Random rng = new System.Random(_view.GetZDO().GetInt(SeedKey, 7));
            // This gives 6 to 10 pieces, well under the 30 bits the hit mask allows.
            int n = 6 + rng.Next(5);
            for (int i = 0; i < n; i++) {
                float along = (float)(rng.NextDouble() * 2.0 - 1.0) * (WaveWidth * 0.5f);
                float across = (float)(rng.NextDouble() * 2.0 - 1.0) * SpoutReach;
                _spots.Add(new Vector3(along, 0f, across));
            }
        }

        /// <summary>
        /// One piece per spot, turned and sized from the seed, with its look copied from the
        /// first of the game's timber or ice objects that can be found. Ice is frosted.
        /// </summary>
        private void BuildPieces(int kind) {
            Spots();
            // A separate stream for turn and size, so cosmetic draws never shift the shared spot
            // layout.
            System.Random rng = new System.Random(_view.GetZDO().GetInt(SeedKey, 7) ^ 24301);
            string[] sources = kind == Ice ? new string[] { "ice_rock1", "IceBlocker", "rock4_coast" } : new string[] { "wood_beam", "wood_log_26", "wood_pole2" };
            for (int i = 0; i < _spots.Count; i++) {
                float turn = (float)rng.NextDouble() * 360f;
                float size = (float)rng.NextDouble();
                GameObject piece = new GameObject("piece");
                piece.transform.SetParent(_looks, false);
                piece.transform.localPosition = _spots[i];
                // Timber is laid on its side by the 90-degree roll; ice stands upright.
                piece.transform.localRotation = Quaternion.Euler(0f, turn, kind == Ice ? 0f : 90f);

                GameObject look = new GameObject("look");
                look.transform.SetParent(piece.transform, false);
                int copied = 0;
                foreach (string source in sources) {
                    // A piece whose sources all fail stays an empty object but still holds its
                    // slot, so the indices keep matching the spots.
                    copied = VehicleLooks.CopyLooks(LivingWater.Prefab(source), look.transform, 99f, null);
                    if (copied > 0) {
                        break;
                    }
                }

                if (copied > 0) {
                    float span = kind == Ice ? 2.4f + size * 1.6f : 3f + size * 2f;
                    VehicleLooks.Fit(look.transform, new Vector3(span, kind == Ice ? span * 0.7f : 0.6f, span));
                    look.transform.localPosition += Vector3.down * (kind == Ice ? span * 0.35f : 0.3f);
                    if (kind == Ice) {
                        SeaLife.Frost(look);
                    }
                }

                _pieces.Add(piece.transform);
            }
        }

        private Vector3 PieceAt(int i) {
            Vector3 spot = i < _spots.Count ? _spots[i] : Vector3.zero;
            // Must match the drift applied to _looks in Animate, or hits would land away from the
            // drawn pieces.
            return transform.position + spot + Dir * (0.35f * Age);
        }

        private int PieceCount {
            get {
                // Fills the spots on demand, so collision works even on a machine that never built
                // the looks.
                Spots();
                return _spots.Count;
            }
        }

        private void Animate(int kind) {
            float t = Time.time;
            Vector3 c = Centre;

            switch (kind) {
                case Wave: {
                    _looks.position = c;
                    // Spray stops after 22 s, before the wave's 30 s life ends, so it fades out
                    // rather than cutting off.
                    if (t >= _splash && Age < 22f) {
                        _splash = t + 0.25f;
                        Vector3 sideways = Vector3.Cross(Vector3.up, Dir);
                        for (int i = 0; i < 2; i++) {
                            SeaLife.Splash(c + sideways * UnityEngine.Random.Range(-WaveWidth * 0.5f, WaveWidth * 0.5f), 0.9f);
                        }
                    }

                    break;
                }

                case Spout: {
                    _looks.position = c;
                    if (t >= _splash) {
                        _splash = t + 0.35f;
                        Vector2 cast = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(3f, 7f);
                        SeaLife.Splash(c + new Vector3(cast.x, 0f, cast.y), 1.0f);
                    }

                    break;
                }

                case Pool: {
                    _looks.position = c;
                    if (t >= _splash) {
                        _splash = t + 0.3f;
                        float turn = t * 1.4f + UnityEngine.Random.Range(0f, 0.5f);
                        // The radius sweeps inward from 38 m and wraps back out, so the splashes
                        // spiral in towards the centre.
                        float widen = Mathf.Repeat(t * SpoutSpeed * 2f, PoolReach * 0.85f);
                        Vector3 out_ = new Vector3(Mathf.Cos(turn), 0f, Mathf.Sin(turn)) * (PoolReach * 0.85f - widen + 4f);
                        SeaLife.Splash(c + out_, 0.8f);
                    }

                    break;
                }

                case Drift:
                case Ice: {
                    // Broken pieces are hidden; the rest bob on the water.
                    int broken = Broken;
                    _looks.position = transform.position + Dir * (0.35f * Age);
                    for (int i = 0; i < _pieces.Count; i++) {
                        Transform piece = _pieces[i];
                        if (piece == null) {
                            continue;
                        }

                        // Bit i marks piece i as broken, in the same layout that Ram writes.
                        bool gone = (broken & 1 << i) != 0;
                        // Only toggled when the state differs, to avoid calling SetActive every
                        // frame.
                        if (piece.gameObject.activeSelf == gone) {
                            piece.gameObject.SetActive(!gone);
                        }

                        Vector3 spot = _spots[i];
                        spot.y = Mathf.Sin(t * 0.7f + i) * 0.15f;
                        piece.localPosition = spot;
                    }

                    break;
                }
            }
        }

        /// <summary>A wave is felt once by whoever is on the ship when it arrives.</summary>
        private void Crew(int kind) {
            Player player = Player.m_localPlayer;
            // A wave staggers the local player at most once in its lifetime.
            if (player == null || kind != Wave || _staggered || player.IsDead()) {
                return;
            }

            Ship ship = LivingWater.ShipOf(player);
            if (ship == null || !Crossing(ship.transform.position)) {
                return;
            }

            _staggered = true;
            float severity = Severity(ship);
            if (severity > 0.5f) {
                player.Stagger(Dir);
                player.Message(MessageHud.MessageType.Center, Loc.T("sea_wave_slam"));
            } else {
                player.Message(MessageHud.MessageType.TopLeft, Loc.T("sea_wave_rode"));
            }
        }

        /// <summary>True while a thing is on its width in two dimensions, whatever its height.</summary>
        private bool Crossing(Vector3 at) {
            Vector3 diff = at - Centre;
            diff.y = 0f;
            float along = Vector3.Dot(diff, Dir);
            float across = Vector3.Dot(diff, Vector3.Cross(Vector3.up, Dir));
            // The band is 7 m thick along the wave's motion. At 9 m/s the wave passes a point in
            // under a second, so per-frame checks still catch it.
            return Mathf.Abs(along) < 3.5f && Mathf.Abs(across) < WaveWidth * 0.5f;
        }

        /// <summary>How much the ship is taking it on the beam, which is what breaks one.</summary>
        private float Severity(Ship ship) {
            Vector3 heading = ship.transform.forward;
            heading.y = 0f;
            float head = Mathf.Abs(Vector3.Dot(heading.normalized, Dir));
            // Only the ship's axis against the wave counts, not its speed. Severity is the same
            // whichever way the ship sails along that axis.
            return Mathf.Clamp01(1.15f - head * 1.1f); // head on is 0.05, beam on is 1
        }

        // ----------------------------------------------- boat -------------

        internal void Push(SeaVoyage voyage, float dt) {
            Ship ship = voyage.Ship;
            Rigidbody body = voyage.Body;
            if (ship == null || body == null || _view == null || !_view.IsValid()) {
                return;
            }

            Vector3 at = ship.transform.position;
            // The hazard's id lets the voyage record that this wave has already hit it.
            ZDOID stamp = _view.GetZDO().m_uid;
            switch (Kind) {
                // The wave: a shove along its line and a lift, taken once per ship.
                case Wave: {
                    // voyage.Hit records the wave as taken, so each ship is shoved once per wave.
                    if (Crossing(at) && !voyage.Hit(stamp)) {
                        float head = Severity(ship);
                        Vector3 dir = Dir;
                        body.AddForce(dir * (3f * head) + Vector3.up * (1.2f + 1.3f * head), ForceMode.VelocityChange);
                        Vector3 f = ship.transform.forward;
                        // The roll sign heels the ship away from the side the wave comes from.
                        float roll = Mathf.Sign(Vector3.Dot(Vector3.Cross(f, Vector3.up), dir));
                        body.AddTorque(f * (0.5f * head * roll), ForceMode.VelocityChange);
                        SeaLife.Splash(at + Vector3.up, 2f);
                        BossFx.Local("fx_WaterImpact_Big", at, Quaternion.identity, 4f, 1f);
                        // Nearly head-on hits, with severity 0.3 or less, shove the ship without
                        // damaging it.
                        if (head > 0.3f) {
                            Hurt(ship, 40f * head, Dir);
                        }
                    }

                    break;
                }

                // The spout: a pull in and round that grows as the ship comes into the column,
                // and a lift and a hurt every two seconds inside its core.
                case Spout: {
                    Vector3 across = Centre - at;
                    across.y = 0f;
                    float reach = across.magnitude;
                    // Within 0.5 m the direction to the centre is unreliable, so no force is
                    // applied there.
                    if (reach < SpoutReach && reach > 0.5f) {
                        // The pull goes from 0.3 at the rim to 1.6 near the core. It is scaled by
                        // dt, so its strength per second does not depend on frame rate.
                        float near = Mathf.Lerp(1.6f, 0.3f, reach / SpoutReach);
                        Vector3 round = Vector3.Cross(Vector3.up, across.normalized);
                        body.AddForce((across.normalized * near + round * near * 0.8f) * dt, ForceMode.VelocityChange);
                        // _hurt belongs to the hazard, not the ship, so several ships in the core
                        // share one 2 s timer.
                        if (reach < SpoutCore && Time.time >= _hurt) {
                            _hurt = Time.time + 2f;
                            body.AddForce(Vector3.up * 1.5f, ForceMode.VelocityChange);
                            Hurt(ship, 20f, round);
                        }
                    }

                    break;
                }

                // The pool: a steady pull in and round, and a slow spin.
                case Pool: {
                    Vector3 across = Centre - at;
                    across.y = 0f;
                    float d = across.magnitude;
                    if (d < PoolReach && d > 0.5f) {
                        float f = Mathf.Lerp(0.6f, 0.15f, d / PoolReach);
                        Vector3 round = Vector3.Cross(Vector3.up, across.normalized);
                        body.AddForce((across.normalized * f + round * 0.35f) * dt, ForceMode.VelocityChange);
                        body.AddTorque(Vector3.up * (0.25f * f * dt), ForceMode.VelocityChange);
                        if (d < PoolCore && Time.time >= _hurt) {
                            _hurt = Time.time + 2f;
                            Hurt(ship, 12f, round);
                        }
                    }

                    break;
                }

                // Timber and ice. Nothing pushes a boat here: it just meets things.
                case Drift:
                case Ice: {
                    Ram(ship, body);
                    break;
                }
            }
        }

        /// <summary>
        /// Ramming one of these at speed. Taking one breaks a piece off, which is recorded on the
        /// hazard and shown to everyone, so it is not hit again.
        /// </summary>
        private void Ram(Ship ship, Rigidbody body) {
            float speed = body.linearVelocity.magnitude;
            // Below 2.5 m/s a boat bumps through the debris without breaking anything.
            if (speed < 2.5f) {
                return;
            }

            Vector3 span = new Vector3(2f, 1f, 6f);
            BoxCollider hull = ship.m_floatCollider;
            if (hull != null) {
                // Half the float collider's extents, so the test compares against the hull's real
                // footprint.
                span = Vector3.Scale(hull.size, hull.transform.lossyScale) * 0.5f;
            }

            int broken = Broken;
            // The cap of 30 keeps the shift 1 << i inside a 32-bit int.
            int count = Mathf.Min(PieceCount, 30);
            for (int i = 0; i < count; i++) {
                if ((broken & 1 << i) != 0) {
                    continue;
                }

                Vector3 local = ship.transform.InverseTransformPoint(PieceAt(i));
                if (Mathf.Abs(local.x) > span.x + PieceReach || Mathf.Abs(local.z) > span.z + PieceReach) {
                    continue;
                }

                if (!_view.IsOwner()) {
                    // Ownership is taken before writing, so the broken mask is written by the
                    // owner that holds it.
                    _view.ClaimOwnership();
                }

                // Built from the mask read before the loop; at most one piece breaks per call
                // because of the break below.
                _view.GetZDO().Set(HitKey, broken | 1 << i);
                bool ice = Kind == Ice;
                Hurt(ship, speed * (ice ? 8f : 3f), body.linearVelocity.normalized);
                // Ice slows the boat harder, keeping 55% of its speed against 80% for timber.
                body.linearVelocity *= ice ? 0.55f : 0.8f;
                SeaLife.Splash(PieceAt(i), 1.4f);
                LivingWater.Sound(ice ? "sfx_ice_destroyed" : "sfx_wood_break", PieceAt(i), 0.8f);
                SeaLife.Say(ship, ice ? "sea_ice_hit" : "sea_drift_hit");
                break;
            }
        }

        /// <summary>
        /// Hits the boat through its own damage handling. Does nothing on a ship without any.
        /// </summary>
        private static void Hurt(Ship ship, float damage, Vector3 dir) {
            WearNTear wear = ship.GetComponent<WearNTear>();
            if (wear == null || damage <= 0f) {
                return;
            }

            HitData hit = new HitData();
            hit.m_damage.m_blunt = damage;
            hit.m_point = ship.transform.position;
            hit.m_dir = dir;
            // A high tool tier so the hit is not turned away by any armour tier check on the hull.
            hit.m_toolTier = 100;
            wear.Damage(hit);
        }

        /// <summary>
        /// Removes the hazards within reach of a point and returns how many went.
        /// </summary>
        internal static int ClearNear(Vector3 at, float within) {
            int n = 0;
            // Iterates over a copy, because removal can destroy hazards and OnDestroy changes All.
            foreach (SeaHazard hazard in new List<SeaHazard>(All)) {
                if (hazard != null && Vector3.Distance(hazard.transform.position, at) < within && SeaEvents.Remove(hazard.gameObject)) {
                    n++;
                }
            }

            return n;
        }
    }
}
