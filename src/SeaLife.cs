using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace CysaRa.Content
{
    // The sea has life around it. None of it is danger. Some of it is useful.
    //
    // - Gulls circle over a boat's mast.
    // - Whales swim by far off, where it is deep, and blow once.
    // - Small fish leap out of the water near a boat now and then, sometimes three at once.
    // - A shoal can be started near a boat where fishing at sea is on.
    // - A boat can carry a stall that trades: bait and food for a fisher, boat supplies otherwise.
    //
    // Sea warnings go out over a routed call so every client says them itself, each only
    // within the reach its key allows. Without the call the line is said where it happened.
    [HarmonyPatch]
    internal static class SeaLife
    {
        /// <summary>
        /// Every client must register and call this exact name, or warnings sent from one client
        /// are never heard on another.
        /// </summary>
        internal const string TellCall = "MP_SeaTell";

        // A trader on a boat that buys and sells like any other.
        internal const string StallName = "MP_SeaTraderStall";

        private static Material _spray;
        private static bool _warned;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Game), "Start")]
        private static void RegisterCall()
        {
            if (ZRoutedRpc.instance == null) return;
            try
            {
                // Registered after Game.Start, the first point where the routed RPC instance
                // exists. A failure is only logged so the game still starts.
                ZRoutedRpc.instance.Register<Vector3, string>(TellCall, Heard);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Sea warnings could not be shared with other players this session: " + ex.Message);
            }
        }

        // How far a warning carries, or 0 to say nothing: every "sea_" key reaches 220 m,
        // the other keys their own reach.
        internal static float Within(string key)
        {
            // A null or empty key, or any key not matched below, returns 0, and 0 means the line
            // is not said at all.
            if (string.IsNullOrEmpty(key)) return 0f;
            // The "sea_" prefix is checked before the table, so a "sea_" key always reaches 220 m
            // even if the table also lists it.
            if (key.StartsWith("sea_", StringComparison.Ordinal)) return 220f;
            float d;
            return Reach.TryGetValue(key, out d) ? d : 0f;
        }

        // Every client reads the line in its own languages; the call only says where it was said.
        private static void Heard(long sender, Vector3 at, string key)
        {
            float d = Within(key);
            // Each receiving client applies its own LivingWater switch and reach, so one client
            // can stay silent while others speak.
            if (!LivingWater.On || d <= 0f) return;
            LivingWater.Tell(at, d, key);
        }

        // A warning goes out to every client, so each player hears it in their own language.
        internal static void Shout(Vector3 at, string key)
        {
            // Target 0 sends to every peer. The line is then said through Heard, not directly
            // here.
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(0, TellCall, at, key);
            else
            {
                // Single player, or before Game.Start: say it here.
                float d = Within(key);
                // Same reach rule as Heard, so a line is said the same way with or without the
                // routed call.
                if (d > 0f) LivingWater.Tell(at, d, key);
            }
        }

        // A boat's own warning, where the boat is now.
        internal static void Say(Ship ship, string key)
        {
            if (ship == null) return;
            Shout(ship.transform.position, key);
        }

        // ---- the stall ---------------------------------------------------------------------
        // The stall trades like any trader but skips the trader's own reactions to a sale.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Trader), "OnBought")]
        private static bool QuietBuy(Trader __instance)
        {
            // Returning false skips the game's own OnBought, and only for an object named
            // StallName. A null instance always lets the original run.
            return __instance == null || __instance.gameObject.name != StallName;
        }

        /// <summary>
        /// Same rule as QuietBuy, for sales.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Trader), "OnSold")]
        private static bool QuietSell(Trader __instance)
        {
            return __instance == null || __instance.gameObject.name != StallName;
        }

        /// <summary>
        /// The effect is placed at the water surface under the point, whatever height the caller
        /// gave.
        /// </summary>
        internal static void Splash(Vector3 at, float scale)
        {
            at.y = LivingWater.Water(at);
            // If the first effect can't be made, the fish splash is tried instead.
            if (BossFx.Local("vfx_water_surface", at, Quaternion.identity, 4f, scale) == null)
                BossFx.Local("vfx_water_surface_fish", at, Quaternion.identity, 4f, scale);
        }

        // A spray material of our own: a copy of the water surface effect's material, never
        // the original, or the lantern particle look where none can be found.
        private static Material Spray(Color tone)
        {
            // Built once and cached, so only the first caller's tone is used by the fallback look;
            // later tones are ignored.
            if (_spray != null) return _spray;
            GameObject splash = BossFx.Find("vfx_water_surface");
            if (splash != null)
                foreach (ParticleSystemRenderer r in splash.GetComponentsInChildren<ParticleSystemRenderer>(true))
                    if (r != null && r.sharedMaterial != null)
                    {
                        // A new material copied from the effect's, so changes to the spray never
                        // reach the game's own splash.
                        _spray = new Material(r.sharedMaterial) { name = "MP_SeaSpray" };
                        return _spray;
                    }
            // Used only when no splash renderer has a material.
            _spray = LanternLooks.Particles(tone);
            return _spray;
        }

        // A rising box of mist at a point under a transform. Null where nothing is drawn;
        // none of the caller's behaviour waits on it.
        internal static ParticleSystem Mist(Transform under, Vector3 at, Color tone, Vector3 box,
            float size, float rate, float life, float lift, int most)
        {
            // With no screen, or no parent, nothing is made and callers get null.
            if (under == null || BossFx.NoScreen()) return null;
            GameObject shaft = new GameObject("MP_SeaMist");
            // Same layer as the parent, so the mist is drawn or culled with it.
            shaft.layer = under.gameObject.layer;
            shaft.transform.SetParent(under, false);
            shaft.transform.localPosition = at;
            ParticleSystem mist = FxCalm.Calm(shaft.AddComponent<ParticleSystem>());
            // Stopped and cleared before setup, so nothing plays with default settings; Play at
            // the end starts it as configured.
            mist.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = mist.main;
            main.loop = true;
            main.playOnAwake = true;
            // Lifetime spans 60–100% of life. For example, life 1.4 gives 0.84 to 1.4 s.
            main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.6f, life);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.1f, 0.6f);
            main.startSize = new ParticleSystem.MinMaxCurve(size * 0.6f, size);
            Color c = tone;
            c.a = 0.45f;
            main.startColor = new ParticleSystem.MinMaxGradient(c, Color.Lerp(c, new Color(1f, 1f, 1f, 0.35f), 0.5f));
            // Negative gravity makes the mist rise. Lift 2 gives −0.2.
            main.gravityModifier = -lift * 0.1f; // gentle rise
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            // The particle cap is held to 8–90. The spout's 30 passes unchanged, and 200 would
            // become 90.
            main.maxParticles = Mathf.Clamp(most, 8, 90);
            ParticleSystem.EmissionModule emission = mist.emission;
            emission.rateOverTime = rate;
            ParticleSystem.ShapeModule shape = mist.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = box;
            ParticleSystem.ColorOverLifetimeModule col = mist.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            // Alpha fades in from 0 to full by a quarter of the lifetime, then out to 0 at death,
            // so no particle appears or vanishes abruptly.
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.25f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(g);
            ParticleSystemRenderer r = shaft.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = Spray(tone);
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            mist.Play();
            return mist;
        }

        // A frost tint over a copied look: the renderers' own materials, each copied first and
        // then set a pale blue-white.
        internal static void Frost(GameObject look)
        {
            Tint(look, new Color(0.82f, 0.9f, 1f));
        }

        private static void Tint(GameObject look, Color tone)
        {
            // Each material is copied before tinting, so other objects sharing it keep their
            // colour. Null slots are left as they are.
            foreach (Renderer r in look.GetComponentsInChildren<Renderer>(true))
            {
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null) continue;
                    Material m = new Material(mats[i]);
                    // Materials with no _Color property are still copied, but keep their look.
                    if (m.HasProperty("_Color")) m.SetColor("_Color", tone);
                    mats[i] = m;
                }
                r.sharedMaterials = mats;
            }
        }

        // A creature's look copied onto a holder: the whole look where it copies, otherwise
        // each skinned mesh as a plain mesh at the place it was sitting, aimed the same way,
        // the same mesh and materials. Returns how many pieces were copied.
        internal static int Shell(GameObject prefab, Transform holder)
        {
            if (prefab == null || holder == null) return 0;
            // A full copy counts as done when anything was copied. Only when nothing was does it
            // fall back to the skinned meshes.
            int rig = VehicleLooks.CopyLooks(prefab, holder, 999f);
            if (rig > 0) return rig;
            Transform body = prefab.transform;
            foreach (SkinnedMeshRenderer smr in prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (smr == null || smr.sharedMesh == null) continue;
                GameObject look = new GameObject("look") { layer = holder.gameObject.layer };
                look.transform.SetParent(holder, false);
                // Position and rotation are taken relative to the prefab root, so each piece sits
                // in the holder as it sat in the creature.
                look.transform.localPosition = body.InverseTransformPoint(smr.transform.position);
                look.transform.localRotation = Quaternion.Inverse(body.rotation) * smr.transform.rotation;

                MeshFilter mf = look.AddComponent<MeshFilter>();
                // The mesh is shown in its bind pose as a plain mesh, with no bones or animation.
                mf.sharedMesh = smr.sharedMesh;
                MeshRenderer mr = look.AddComponent<MeshRenderer>();
                mr.sharedMaterials = smr.sharedMaterials;
                rig++;
            }
            return rig;
        }

        // A place on the water around a boat, between near and far of it.
        private static Vector3 Around(Ship ship, float near, float far)
        {
            // The angle is uniform and the distance is uniform between near and far. The spot is
            // then placed on the water surface.
            float a = Random.Range(0f, Mathf.PI * 2f);
            Vector3 c = ship.transform.position + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * Random.Range(near, far);
            c.y = LivingWater.Water(c);
            return c;
        }

        // A shoal near a boat where fishing at sea is on, in deep enough water and never
        // beside one already there.
        internal static bool Shoal(Ship ship)
        {
            if (ship == null || !Fishing.SeaOn) return false;
            Vector3 w = Around(ship, 25f, 40f);
            // A spot in shallow water, or next to an existing shoal, gives false and starts
            // nothing. Callers may simply try again later.
            if (!LivingWater.Deep(w, 4f) || FishingShoal.Near(w)) return false;
            FishingShoal.Start(w);
            return true;
        }

        // Fish leap out of the water near a boat now and again. Never the boat itself.
        internal static bool Jump(Ship ship)
        {
            if (ship == null || BossFx.NoScreen()) return false;
            Vector3 at = Around(ship, 14f, 38f);
            if (!LivingWater.Deep(at, 3f)) return false;
            // A school sometimes: three fish where one would do, but not often.
            int n = Random.value < 0.3f ? 3 : 1;
            for (int i = 0; i < n; i++)
                Leap(at + new Vector3(Random.Range(-3f, 3f), 0f, Random.Range(-3f, 3f)), i * 0.35f);
            return true;
        }

        private static void Leap(Vector3 at, float wait)
        {
            GameObject go = new GameObject("MP_SeaLeap");
            go.transform.position = at;
            Transform pivot = new GameObject("fish").transform;
            pivot.SetParent(go.transform, false);
            // Three kinds of fish, picked at random.
            string[] looks = { "Fish1", "Fish2", "Fish3" };
            int seen = Shell(LivingWater.Prefab(looks[Random.Range(0, looks.Length)]), pivot);
            // Only sized when a look was copied. With no look, the leap still runs, splash only.
            if (seen > 0) VehicleLooks.Fit(pivot, new Vector3(0.5f, 0.5f, 0.9f));
            go.AddComponent<SeaLeap>().Begin(at, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward,
                Random.Range(1.2f, 2.2f), wait, seen > 0);
        }

        internal static bool Whale(Ship ship)
        {
            // Needs water at least 18 m deep, 60–95 m from the boat, so the whale stays far off.
            if (ship == null || BossFx.NoScreen()) return false;
            Vector3 at = Around(ship, 60f, 95f);
            if (!LivingWater.Deep(at, 18f)) return false;
            GameObject go = new GameObject("MP_SeaWhale");
            go.transform.position = at;
            Transform body = new GameObject("body").transform;
            body.SetParent(go.transform, false);
            if (Shell(LivingWater.Prefab("Leviathan"), body) == 0)
            {
                // With no look copied, the empty object is removed and no whale is counted.
                Object.Destroy(go);
                return false;
            }
            VehicleLooks.Fit(body, new Vector3(9f, 4f, 16f));
            Tint(body.gameObject, new Color(0.42f, 0.47f, 0.52f));
            // The heading is at right angles to the line from the boat, so the whale passes across
            // the boat's view rather than toward or away from it.
            Vector3 heading = Vector3.Cross(Vector3.up, (at - ship.transform.position).normalized);
            go.AddComponent<SeaWhale>().Begin(at, heading);
            return true;
        }

        // A small gull flock circling over a mast, added once per transform.
        internal static void Gulls(Transform over)
        {
            // At most one flock per transform, however often this is called.
            if (over == null || BossFx.NoScreen() || over.GetComponent<SeaGulls>() != null) return;
            over.gameObject.AddComponent<SeaGulls>();
        }

        // ---- the stall's stock -------------------------------------------------------------
        // Item, quantity and price, by trader kind and tier.
        internal static string[][] Stock(bool fisher, int tier)
        {
            // Each row is { prefab name, quantity, price }. Stall parses the last two with
            // int.Parse, so they must stay whole numbers.
            List<string[]> s = new List<string[]>();
            if (fisher)
            {
                s.Add(new[] { "FishingBait", "20", "10" });
                s.Add(new[] { "FishCooked", "5", "30" });
                s.Add(new[] { "Fish1", "3", "15" });
                // Tiers add stock: tier 2 adds to tier 1, and tier 3 adds to both. A tier below 2
                // gets only the base rows.
                if (tier >= 2)
                {
                    s.Add(new[] { "Fish2", "2", "25" });
                    s.Add(new[] { "FishingBaitOcean", "20", "30" });
                }
                if (tier >= 3) s.Add(new[] { "FishAndBread", "3", "60" });
            }
            else
            {
                s.Add(new[] { "Resin", "20", "20" });
                s.Add(new[] { "FineWood", "10", "30" });
                s.Add(new[] { "BronzeNails", "20", "40" });
                s.Add(new[] { "Feathers", "10", "20" });
                if (tier >= 2)
                {
                    s.Add(new[] { "IronNails", "20", "80" });
                    s.Add(new[] { "Chitin", "5", "60" });
                }
                if (tier >= 3)
                {
                    s.Add(new[] { "Tar", "10", "60" });
                    s.Add(new[] { "SerpentScale", "4", "80" });
                }
            }
            return s.ToArray();
        }

        // The trader behaviour on a boat, left inactive for the caller to finish.
        internal static Trader Stall(Transform boat, bool fisher, int tier)
        {
            // The name must stay StallName, or QuietBuy and QuietSell no longer match this trader.
            GameObject go = new GameObject(StallName);
            // Made inactive before the Trader is added, so its own start-up waits until the caller
            // finishes and activates it.
            go.SetActive(false);
            go.transform.SetParent(boat, false);
            Trader t = go.AddComponent<Trader>();
            t.m_name = Loc.T(fisher ? "sea_fisher_name" : "sea_trader_name");
            List<Trader.TradeItem> items = new List<Trader.TradeItem>();
            foreach (string[] row in Stock(fisher, tier))
            {
                GameObject prefab = LivingWater.Prefab(row[0]);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                // Items whose prefab or ItemDrop can't be found are skipped, so the stall can
                // offer fewer rows than Stock lists.
                if (drop != null) items.Add(VillageTrade.Item(drop, int.Parse(row[1]), int.Parse(row[2])));
            }
            t.m_items = items;
            return t;
        }

        internal static void Warn(Exception ex)
        {
            // Only the first failure in a session is logged. Later ones stay silent.
            if (_warned) return;
            _warned = true;
            Plugin.Log.LogWarning("Sea life tripped up; the sea keeps going without that bit. " + ex.Message);
        }

        // Each line's own distance.
        private static readonly Dictionary<string, float> Reach = new Dictionary<string, float>
        {
            { "lw_raid_hooks", 60f }, { "lw_raid_ram", 50f }, { "lw_raid_board", 60f },
            { "lw_merchant_seen", 300f }, { "lw_merchant_thanks", 120f },
        };
    }

    // A leap out of the water and back, in an arc, with a splash at each end and a turn to
    // match the heading.
    internal sealed class SeaLeap : MonoBehaviour
    {
        private Vector3 _from, _dir;
        private float _length, _start;
        private bool _shown, _splashed;
        private const float Time0 = 1.1f;

        internal void Begin(Vector3 at, Vector3 dir, float length, float wait, bool shown)
        {
            _from = at;
            _dir = dir;
            _length = length;
            _start = Time.time + wait;
            _shown = shown;
            // Held 2 m under the water until the leap begins, so the fish isn't seen during the
            // wait.
            transform.position = at + Vector3.down * 2f;
            // Removed 1 s after the leap ends. For example, a wait of 0.7 gives 0.7 + 1.1 + 1 =
            // 2.8 s.
            Destroy(gameObject, wait + Time0 + 1f);
        }

        private void Update()
        {
            // k runs 0 to 1 over Time0 (1.1 s). Below 0 is still waiting.
            float k = (Time.time - _start) / Time0;
            if (k < 0f) return;
            if (!_splashed)
            {
                _splashed = true;
                // The entry splash happens once, on the first frame with k at 0 or above.
                SeaLife.Splash(_from, 0.5f);
            }
            if (k > 1f)
            {
                // The exit splash happens only when a look was shown, and only once.
                if (_shown)
                {
                    _shown = false;
                    SeaLife.Splash(_from + _dir * (_length * 1.6f), 0.4f);
                }
                // After the leap the fish is held 3 m down until the object is destroyed.
                transform.position = _from + Vector3.down * 3f;
                return;
            }
            // With length 2, the peak is 4·0.5·0.5·2 = 2 m at k = 0.5. The −0.2 offset starts and
            // ends the fish just under the surface.
            float arc = 4f * k * (1f - k) * _length; // 0 at both ends, peaks mid-leap
            Vector3 at = _from + _dir * (_length * 1.6f * k) + Vector3.up * (arc - 0.2f);
            transform.position = at;
            // This is the derivative of the position over k, so the fish points along its path,
            // nose up rising and nose down falling.
            Vector3 tangent = _dir * (_length * 1.6f) + Vector3.up * (4f * (1f - 2f * k) * _length);
            // Guards LookRotation against a zero vector.
            if (tangent.sqrMagnitude > 0.001f)
                transform.rotation = Quaternion.LookRotation(tangent.normalized, Vector3.up);
        }
    }

    // A whale swims by: steady on its heading, rising in at the start and sinking away at the
    // end so it never pops in or out, and blows once when it is far enough in.
    internal sealed class SeaWhale : MonoBehaviour
    {
        private Vector3 _from, _swim;
        private float _born;
        private bool _blown;
        private const float Life = 14f;

        internal void Begin(Vector3 at, Vector3 swim)
        {
            _from = at;
            _swim = swim;
            _born = Time.time;
            transform.position = at + Vector3.down * 6f;
            transform.rotation = Quaternion.LookRotation(swim, Vector3.up);
            Destroy(gameObject, Life + 0.5f);
        }

        private void Update()
        {
            float t = Time.time - _born;
            // Fades in over the first 4 s and out over the last 4 s of the 14 s life, and is 1 in
            // between.
            float inOut = t < 4f ? t / 4f : t > Life - 4f ? Mathf.Clamp01((Life - t) / 4f) : 1f;
            // Depth goes from 6 m down to 2.4 m while fully in.
            float depth = Mathf.Lerp(6f, 2.4f, Mathf.SmoothStep(0f, 1f, inOut));
            // Swims at 2.5 m/s, which is 35 m over its life, following the water height.
            Vector3 at = _from + _swim * (2.5f * t);
            at.y = LivingWater.Water(at) - depth;
            transform.position = at;
            transform.rotation = Quaternion.LookRotation(_swim, Vector3.up) *
                                 Quaternion.Euler(Mathf.Sin(t * 0.6f) * 4f, 0f, 0f);

            // Blows once, just after 5 s, when it is fully risen.
            if (!_blown && t > 5f)
            {
                _blown = true;
                Vector3 at2 = at;
                at2.y = LivingWater.Water(at);
                SeaLife.Splash(at2, 1.6f);
                // The spout is its own object, not a child of the whale, so the spray stays where
                // it blew while the whale moves on. It is removed after 4 s.
                GameObject under = new GameObject("MP_SeaWhaleSpout") { transform = { position = at2 } };
                // The breath's own spray: a short burst of mist above the blowhole.
                ParticleSystem breath = SeaLife.Mist(under.transform, Vector3.up * 2f,
                    new Color(0.85f, 0.9f, 0.95f), new Vector3(0.8f, 3f, 0.8f), 1.2f, 18f, 1.4f, 2f, 30);
                // With no screen, Mist gives null and only the splash remains.
                if (breath != null)
                {
                    ParticleSystem.MainModule bm = breath.main;
                    bm.duration = 1.5f;
                    bm.loop = false; // a breath, not a waterfall
                }
                Destroy(under, 4f);
            }
        }
    }

    // A little flock over a boat's mast, made once in Start and swept away with it.
    internal sealed class SeaGulls : MonoBehaviour
    {
        private readonly List<Gull> _gulls = new List<Gull>();

        private sealed class Gull
        {
            internal Transform Body;
            internal float Phase, Radius, Height;
        }

        private void Start()
        {
            GameObject prefab = LivingWater.Prefab("Seagal");
            if (prefab == null) return;
            // The upper bound is exclusive, so there are 2 or 3 gulls.
            int n = Random.Range(2, 4);
            for (int i = 0; i < n; i++)
            {
                GameObject body = null;
                bool was = prefab.activeSelf;
                try
                {
                    // The prefab is made inactive so the copy is created inactive and its
                    // components don't start before being stripped. The finally restores the
                    // prefab even if copying throws.
                    prefab.SetActive(false);
                    body = Object.Instantiate(prefab, transform.position + Vector3.up * 14f, Quaternion.identity);
                }
                catch (Exception ex) { SeaLife.Warn(ex); }
                finally { prefab.SetActive(was); }
                if (body == null) continue;
                body.name = "MP_SeaGull";
                // Stripped and set to fly before being shown, while still inactive.
                FishingSpots.Strip(body);
                body.SetActive(true);
                FishingSpots.Fly(body);
                _gulls.Add(new Gull
                {
                    Body = body.transform,
                    Phase = Random.value * Mathf.PI * 2f,
                    Radius = Random.Range(8f, 13f),
                    Height = Random.Range(11f, 18f),
                });
            }
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            Vector3 at = transform.position;
            foreach (Gull g in _gulls)
            {
                if (g.Body == null) continue;
                // 0.4 rad/s gives one circle about every 15.7 s.
                g.Phase += dt * 0.4f;
                // Each gull bobs ±1.2 m around its height, at 2.3 times the circling rate.
                Vector3 to = at + new Vector3(Mathf.Cos(g.Phase) * g.Radius, g.Height + Mathf.Sin(g.Phase * 2.3f) * 1.2f, Mathf.Sin(g.Phase) * g.Radius);
                g.Body.position = to;
                // Faces along the circle's tangent, the direction the gull is flying.
                g.Body.rotation = Quaternion.LookRotation(new Vector3(-Mathf.Sin(g.Phase), 0f, Mathf.Cos(g.Phase)), Vector3.up);
            }
        }

        private void OnDestroy()
        {
            // The gulls aren't children of this transform, so they are destroyed here or they
            // would stay behind.
            foreach (Gull g in _gulls)
                if (g.Body != null) Destroy(g.Body.gameObject);
            _gulls.Clear();
        }
    }
}
