using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    // Good fishing water: patches of deep water that, for ten minutes at a time, are live
    // spots. Each one is seeded from the world, so every machine agrees on where it is. The
    // ripples and gulls around a spot are local decorations drawn while you fish, not world
    // objects saved with it. Near a live spot a cast that sits in the water now and then
    // gets a fish of its own, which is cleared again after a few minutes.
    internal static class FishingSpots
    {
        const string TempKey = "MP_fish_tmp";
        /// <summary>
        /// The ZDO key is hashed once here and reused by every spawn and sweep, so both ends always
        /// read the same entry.
        /// </summary>
        static readonly int TempHash = TempKey.GetStableHashCode();
        const float Cell = 96f;          // one possible spot per patch of water
        const float Window = 600f;       // the spots re-roll every ten minutes
        const float Radius = 10f;        // the decorations stand near where the spot is
        const float Near = 80f;          // a spot only shows up this close to you

        sealed class Spot
        {
            public long Key;             // cell it came from, or the forced spot
            public Vector3 At;           // where it is
            public bool Sea;             // over open ocean: gulls
            public float RippleAt;
            public float SeenAt;         // the last scan that saw it: it's gone when that lapses
            public readonly List<Bird> Birds = new List<Bird>();
        }
        sealed class Bird
        {
            public Transform Body;
            public float Phase, Radius, Height, DiveAt, DiveLeft;
        }

        static readonly Dictionary<long, Spot> Shown = new Dictionary<long, Spot>();
        static readonly List<long> Gone = new List<long>();   // reused by the scan: no garbage per second
        static Vector3 _forced;
        static double _forcedUntil;
        static float _nextScan, _nextSweep, _helpAt, _floatSince;
        static FishingFloat _helpFloat;
        static bool _warned;

        // The simulation's own clock: server time, the same on every machine.
        static double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;

        // Is this patch of water a live spot right now?
        static bool Active(int cx, int cz, out Vector3 at)
        {
            at = Vector3.zero;
            var world = WorldGenerator.instance;
            if (world == null)
                return false;
            // Dividing server seconds by the window gives a slot shared by all machines: at 1234s
            // the slot is 2, and it stays 2 until 1800s.
            long slot = (long)(Now / Window);
            // Seed, cell and slot go in together, so a patch's answer changes only when the slot
            // rolls over and is the same everywhere.
            uint h = Mix((uint)world.GetSeed(), (uint)cx, (uint)cz, (uint)slot);
            if (h % 6 != 0)                       // a good mark on one patch of water in six
                return false;
            // Bits 8-13 and 16-21 each give 0..63, so with the 16 added the spot lands 16..79 into
            // the 96 m cell and never on its edge.
            float x = 16f + (float)((h >> 8) & 63u);     // the spot isn't parked in the middle of its patch
            float z = 16f + (float)((h >> 16) & 63u);
            at = new Vector3(cx * Cell + x, 0f, cz * Cell + z);
            float level = Fishing.SeaLevel();
            // A spot needs at least 2.5 m between sea level and the ground.
            if (level - world.GetHeight(at.x, at.z) < 2.5f)   // only where it's actually deep
                return false;
            at.y = level;                          // it sits on the water, not on the bottom
            return true;
        }

        /// <summary>
        /// An FNV-1a style mix of the four values, followed by a final shuffle so that neighbouring
        /// cells and slots give unrelated bits.
        /// </summary>
        static uint Mix(uint a, uint b, uint c, uint d)
        {
            uint h = 2166136261u;
            h = (h ^ a) * 16777619u; h = (h ^ (b * 73856093u)) * 16777619u;
            h = (h ^ (c * 19349663u)) * 16777619u; h = (h ^ (d * 83492791u)) * 16777619u;
            h ^= h >> 13; h *= 1274126177u; h ^= h >> 16;
            return h;
        }

        /// <summary>
        /// The column goes in the high half and the row, taken as unsigned, in the low half, so
        /// negative rows cannot overwrite the column bits.
        /// </summary>
        static long KeyOf(int cx, int cz) => ((long)cx << 32) ^ (uint)cz;

        // Is this point within a live spot - one of the seeded ones in the cells around it,
        // or the one forced near someone for a test?
        internal static bool InSpot(Vector3 at)
        {
            // The forced spot is checked first and counts only until its ten minutes have run out.
            if (Now < _forcedUntil && Flat(at, _forced) < 12f)
                return true;
            // A spot sits at most 80 m into its own cell, so searching the 3x3 block of cells
            // around the point covers the 12 m test radius.
            int cx = Mathf.FloorToInt(at.x / Cell), cz = Mathf.FloorToInt(at.z / Cell);
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                    if (Active(cx + dx, cz + dz, out Vector3 at2) && Flat(at, at2) < 12f)
                        return true;
            return false;
        }

        static float Flat(Vector3 a, Vector3 b)
        {
            float x = a.x - b.x, z = a.z - b.z;
            return Mathf.Sqrt(x * x + z * z);
        }

        // A test's own hook - nothing players type or see: put a spot up where someone is.
        internal static void ForceNear(Vector3 at)
        {
            float level = Fishing.SeaLevel();
            _forced = new Vector3(at.x, level, at.z);
            _forcedUntil = Now + 600d;   // ten minutes
        }

        // Called every frame while a cast is out. Extras: everything in here is allowed to fail quietly.
        internal static void Tick(Player player)
        {
            try
            {
                // Scanning runs once a second, while animation runs every frame.
                if (Time.time >= _nextScan)
                {
                    _nextScan = Time.time + 1f;
                    Scan(player.transform.position);
                }
                Animate();
                if (Time.time >= _nextSweep)
                {
                    _nextSweep = Time.time + 10f;
                    Sweep();
                }
            }
            catch (System.Exception ex)
            {
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Log.LogWarning("Fishing spots tripped up; spots keep working without their ripples and birds. " + ex.Message);
                }
            }
        }

        static void Scan(Vector3 me)
        {
            // Local time is used here because SeenAt is compared with it; the server clock is not.
            float now = Time.time;
            bool sea = Fishing.SeaOn;   // once per second, not once per cell
            int cx = Mathf.FloorToInt(me.x / Cell), cz = Mathf.FloorToInt(me.z / Cell);
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                    if (Active(cx + dx, cz + dz, out Vector3 at) && Flat(me, at) < Near)
                        Keep(KeyOf(cx + dx, cz + dz), at, now, sea);
            // The forced spot takes long.MinValue as its key; since a cell key packs a 32-bit
            // column into the high half, no cell can produce that value.
            if (Now < _forcedUntil && Flat(me, _forced) < Near)
                Keep(long.MinValue, _forced, now, sea);
            // Entries are gathered first and removed afterwards, because removing from Shown while
            // enumerating it would throw.
            Gone.Clear();
            foreach (var kv in Shown)
                if (kv.Value.SeenAt < now - 0.5f)
                    Gone.Add(kv.Key);
            foreach (long key in Gone)
            {
                Drop(Shown[key]);
                Shown.Remove(key);
            }
        }

        // Make up what should be there: first time you see a spot, otherwise just say you still see it.
        static void Keep(long key, Vector3 at, float now, bool sea)
        {
            Spot spot;
            if (!Shown.TryGetValue(key, out spot))
            {
                spot = new Spot { Key = key, At = at };
                // Gulls only over open ocean.
                bool flank = WorldGenerator.instance != null && WorldGenerator.instance.GetBiome(at) == Heightmap.Biome.Ocean;
                spot.Sea = flank;
                if (flank) MakeBirds(spot);
                Shown[key] = spot;
            }
            spot.SeenAt = now;   // always said, even when they were already there, or they'd vanish every scan
        }

        static void Drop(Spot spot)
        {
            foreach (var b in spot.Birds)
            {
                if (b.Body != null)
                    Object.Destroy(b.Body.gameObject);
            }
            spot.Birds.Clear();
        }

        // Gulls: the game's own Seagal drawn a few times, circling above the water.
        static void MakeBirds(Spot spot)
        {
            if (GUIManager.IsHeadless() || ZNetScene.instance == null)
                return;
            var prefab = ZNetScene.instance.GetPrefab("Seagal");
            if (prefab == null)
                return;
            int count = UnityEngine.Random.Range(2, 4);
            for (int i = 0; i < count; i++)
            {
                GameObject made = null;
                // The copy is made while the prefab is inactive so that its components do not wake
                // before Strip removes them. The prefab's own state is put back in finally, even
                // when Instantiate throws.
                bool home = prefab.activeSelf;
                try
                {
                    prefab.SetActive(false);
                    made = Object.Instantiate(prefab, spot.At + Vector3.up * 14f, Quaternion.identity);
                }
                finally
                {
                    prefab.SetActive(home);
                }
                if (made == null)
                    continue;
                made.name = "MP_FishingGull";
                Strip(made);
                made.SetActive(true);
                Fly(made);
                spot.Birds.Add(new Bird
                {
                    Body = made.transform,
                    Phase = Random.value * Mathf.PI * 2f,
                    Radius = Random.Range(6f, 11f),
                    Height = Random.Range(10f, 17f),
                    DiveAt = Time.time + Random.Range(4f, 14f),
                });
            }
        }

        // A decoration, not a gull: its behaviours and colliders go, its bodies stop being physical.
        internal static void Strip(GameObject made)
        {
            // Some behaviours cannot be removed while others depend on them, so repeated passes
            // clear the ones that were blocked earlier.
            for (int pass = 0; pass < 3; pass++)
                foreach (var b in made.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    try { Object.DestroyImmediate(b); }
                    catch { }
                }
            foreach (var c in made.GetComponentsInChildren<Collider>(true))
                Object.DestroyImmediate(c);
            foreach (var rb in made.GetComponentsInChildren<Rigidbody>(true))
            {
                rb.isKinematic = true;
                rb.useGravity = false;
            }
            foreach (var anim in made.GetComponentsInChildren<Animator>(true))
                anim.keepAnimatorStateOnDisable = true;
        }

        // Puts the flying pose on: every bool parameter whose name holds "fly" is switched on.
        internal static void Fly(GameObject made)
        {
            foreach (var anim in made.GetComponentsInChildren<Animator>())
                foreach (var p in anim.parameters)
                    if (p.type == AnimatorControllerParameterType.Bool && p.name.IndexOf("fly", System.StringComparison.OrdinalIgnoreCase) >= 0)
                        anim.SetBool(p.name, true);
        }
        // All the spots' own life: ripples now and then, gulls turning in their circles and sometimes diving.
        static void Animate()
        {
            float now = Time.time, dt = Time.deltaTime;
            foreach (var spot in Shown.Values)
            {
                if (Time.time >= spot.RippleAt)
                {
                    spot.RippleAt = Time.time + Random.Range(1.8f, 3.2f);
                    Vector2 o = Random.insideUnitCircle * Radius * 0.8f;
                    Vector3 pos = new Vector3(spot.At.x + o.x, spot.At.y, spot.At.z + o.y);
                    // The fish-surface ripple, or the plain water one where that isn't there.
                    if (BossFx.Local("vfx_water_surface_fish", pos, Quaternion.identity, 5f) == null)
                        BossFx.Local("vfx_water_surface", pos, Quaternion.identity, 5f);
                }
                foreach (var b in spot.Birds)
                {
                    if (b.Body == null)
                        continue;
                    b.Phase += dt * 0.45f;
                    float height = b.Height;
                    if (b.DiveLeft > 0f)
                    {
                        b.DiveLeft -= dt;
                        // Down to the water and back up again.
                        float t = 1f - b.DiveLeft / 2.4f;
                        height = Mathf.Lerp(b.Height, 0.6f, Mathf.Sin(Mathf.Clamp01(t) * Mathf.PI));
                    }
                    else if (Time.time >= b.DiveAt)
                    {
                        b.DiveLeft = 2.4f;
                        b.DiveAt = Time.time + Random.Range(8f, 20f);
                    }
                    Vector3 p2 = spot.At + new Vector3(Mathf.Cos(b.Phase) * b.Radius, height, Mathf.Sin(b.Phase) * b.Radius);
                    // This is the tangent of the circle, so each bird faces the way it is
                    // circling.
                    Vector3 fwd = new Vector3(-Mathf.Sin(b.Phase), 0f, Mathf.Cos(b.Phase));
                    b.Body.position = p2;
                    b.Body.rotation = Quaternion.LookRotation(fwd, Vector3.up);
                }
            }
        }

        // Now and then a fish for a float lying in the water: at a live spot, over deep ocean,
        // or near a shoal - and only when no fish is already close by.
        internal static void Help(FishingFloat f, Player owner)
        {
            bool warm = FishingShoal.Near(f.transform.position);   // near a shoal fish come sooner
            // The timers only reset when a new float appears; while the same float stays out, the
            // existing schedule continues.
            if (f != _helpFloat)
            {
                _helpFloat = f;
                _floatSince = Time.time;
                _helpAt = Time.time + (warm ? Random.Range(2f, 5f) : Random.Range(6f, 14f));
            }
            if (Time.time < _helpAt || !f.IsInWater())
                return;                                 // out of the water there's nowhere to swim to
            // The next try is booked before the checks below, so a failed check waits a full
            // interval and does not retry on every frame.
            _helpAt = Time.time + (warm ? 6f : 25f);
            Vector3 at = f.transform.position;
            bool bold = InSpot(at);
            bool seaSpot = Fishing.SeaOn && Fishing.Depth(at) >= 25f &&
                           WorldGenerator.instance != null && WorldGenerator.instance.GetBiome(at) == Heightmap.Biome.Ocean;
            if (!bold && !seaSpot && !warm)
                return;
            // No fish is added if an in-water fish is already within 12 m of the float.
            foreach (IMonoUpdater u in Fish.Instances)     // someone's already here? then no crowding
                if (u is Fish fish && fish != null && !fish.IsOutOfWater() && Vector3.Distance(fish.transform.position, at) < 12f)
                    return;
            Spawn(at);
        }

        // Out from under the float, a metre or two deeper than where it sits, so it swims up to it.
        static void Spawn(Vector3 near)
        {
            if (ZNetScene.instance == null || WorldGenerator.instance == null)
                return;
            Heightmap.Biome biome = WorldGenerator.instance.GetBiome(near);
            string prefab;
            if (biome == Heightmap.Biome.Ocean)
            {
                // Open ocean: the big sea kinds.
                string[] pelagic = { "Fish3", "Fish6", "Fish8", "Fish12" };
                prefab = pelagic[Random.Range(0, pelagic.Length)];
            }
            else
                prefab = FishingKinds.Home(biome)?.Prefab ?? "Fish1";
            var prefabGo = ZNetScene.instance.GetPrefab(prefab);
            if (prefabGo == null)
                return;
            // The offset is normalised, so the fish always starts 7 m from the float and never
            // directly beneath it.
            Vector2 off = Random.insideUnitCircle.normalized * 7f;
            Vector3 at = new Vector3(near.x + off.x, near.y - 1.5f, near.z + off.y);
            if (Fishing.Depth(at) < 2f)
                at = new Vector3(near.x, near.y - 1.2f, near.z);   // a shallow spot: right there
            var made = Object.Instantiate(prefabGo, at, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            var view = made != null ? made.GetComponent<ZNetView>() : null;
            if (view != null && view.IsValid())
                view.GetZDO().Set(TempHash, (long)(Now + 300d));   // five minutes of simulated life
        }

        static void Sweep()
        {
            double now = Now;
            List<ZNetView> done = null;   // cleared afterwards, never handed to Destroy mid-walk
            foreach (IMonoUpdater u in Fish.Instances)
            {
                var fish = u as Fish;
                var view = fish != null ? fish.GetComponent<ZNetView>() : null;
                // Only the owner removes a fish, and never one that is hooked or out of the water,
                // so a catch in progress is kept.
                if (view == null || !view.IsValid() || !view.IsOwner() || fish.IsHooked() || fish.IsOutOfWater())
                    continue;
                long limit = view.GetZDO().GetLong(TempHash, 0L);
                // A zero limit belongs to a fish this code never spawned, so it is left alone.
                if (limit > 0 && limit < now)
                    (done ??= new List<ZNetView>()).Add(view);
            }
            if (done == null)
                return;
            foreach (var view in done)
                view.Destroy();
        }

        internal static void Reset()
        {
            foreach (var spot in Shown.Values)
                Drop(spot);
            Shown.Clear();
        }
    }
}
