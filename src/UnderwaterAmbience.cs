/*
 * Keeps an underwater light effect around the camera: a downward directional light whose cookie is
 * a generated, tiling caustic pattern, plus two world-space particle systems of motes and rising
 * bubbles. Everything sits under one root that persists across scene loads and is built lazily on
 * the first Tick that finds the player under water. Each Tick hides the root when the blend is
 * near zero, otherwise moves it to the camera and slides and rotates the caustic light over time.
 * Any exception turns the effect off for the rest of the session.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace CysaRa.Content
{
    /// <summary>
    /// The light of the reef: a slow caustics sweep and drifting motes around the player while they are under water,
    /// blended with depth like the tint itself. Textures are generated in code - no bundles.
    /// </summary>
    internal static class UnderwaterAmbience
    {
        internal const float CausticStrength = 0.55f;
        internal const float CausticSize = 7f;
        internal const float CausticDrift = 0.35f;

        internal const int Motes = 260;
        internal const int Bubbles = 40;

        internal static bool Headless => SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;

        private static Texture2D _disc;
        private static Texture2D _caustic;
        private static Material _soft;
        private static GameObject _root;
        private static Light _caustics;
        private static ParticleSystem _motes;
        private static ParticleSystem _bubbles;
        /// <summary>
        /// Set once Tick catches an exception; from then on Tick returns at once.
        /// </summary>
        private static bool _broken;

        /// <summary>A soft round white dot with a feathered border - the sprite motes are drawn with.</summary>
        internal static Texture2D Disc
        {
            get
            {
                if (_disc == null)
                {
                    int N = 64;
                    _disc = new Texture2D(N, N, TextureFormat.RGBA32, true);
                    _disc.wrapMode = TextureWrapMode.Clamp;
                    Color32[] px = new Color32[N * N];
                    for (int y = 0; y < N; y++)
                    {
                        for (int x = 0; x < N; x++)
                        {
                            // Maps pixel centres to [-1,1], so a pixel's distance from the middle
                            // is its radius; alpha is (1-r)^2, near 255 at the centre and 0 at r
                            // >= 1, which clears the corners.
                            float dx = (x + 0.5f) / N * 2 - 1, dy = (y + 0.5f) / N * 2 - 1;
                            float a = Mathf.Clamp01(1 - Mathf.Sqrt(dx * dx + dy * dy));
                            px[y * N + x] = new Color32(255, 255, 255, (byte)(a * a * 255));
                        }
                    }
                    _disc.SetPixels32(px);
                    _disc.Apply();
                }
                return _disc;
            }
        }

        /// <summary>One cell of a wrapping voronoi field: 1 where the cell's nucleus is, fading to 0 across its border.</summary>
        internal static float CausticAt(float u, float v, int cells, int seed)
        {
            // Starts above any reachable distance; the farthest nucleus in the 3x3 search is under
            // 2.9 cells away.
            float d1 = 9f, d2 = 9f;
            float X = u * cells, Y = v * cells;
            int cx0 = Mathf.FloorToInt(X), cy0 = Mathf.FloorToInt(Y);
            for (int j = -1; j <= 1; j++)
            {
                for (int i = -1; i <= 1; i++)
                {
                    // Wraps cell indices into [0, cells), with +cells handling negative
                    // remainders, so the hash repeats every cells cells and the texture tiles at u
                    // or v = 1.
                    int cx = ((cx0 + i) % cells + cells) % cells, cy = ((cy0 + j) % cells + cells) % cells;
                    // The integer products overflow and wrap, so h may be negative; masking with
                    // 1023 below still yields 0..1023, jittering the nucleus within its cell.
                    int h = cx * 73856093 ^ cy * 19349663 ^ seed * 83492791;
                    // Nuclei stay in unwrapped coordinates so distances are measured against the
                    // true neighbouring cell.
                    float nx = cx0 + i + (h & 1023) / 1023f, ny = cy0 + j + ((h >> 10) & 1023) / 1023f;
                    float d = Mathf.Sqrt((X - nx) * (X - nx) + (Y - ny) * (Y - ny));
                    // Keeps d1 and d2 as the nearest and second-nearest nucleus distances.
                    if (d < d1) { d2 = d1; d1 = d; } else if (d < d2) d2 = d;
                }
            }
            // Equals 1 where two nuclei are equally near, which is along cell borders, and reaches
            // 0 once d2-d1 >= 0.3125; for d2-d1 = 0.1, e = 0.68 and the cube gives about 0.31.
            float e = Mathf.Clamp01(1 - (d2 - d1) * 3.2f);
            return e * e * e;
        }

        /// <summary>The two overlaid cell layers a real caustic is: a broad slow one and a sharper faster one.</summary>
        internal static Texture2D Caustic
        {
            get
            {
                if (_caustic == null)
                {
                    int N = 256;
                    // Alpha8 stores one byte per pixel and has no mip chain, so the N*N byte array
                    // below matches the raw data exactly.
                    _caustic = new Texture2D(N, N, TextureFormat.Alpha8, false);
                    _caustic.wrapMode = TextureWrapMode.Repeat;
                    byte[] px = new byte[N * N];
                    for (int y = 0; y < N; y++)
                    {
                        for (int x = 0; x < N; x++)
                        {
                            float u = (float)x / N, v = (float)y / N;
                            // Layers of 7 and 11 cells both wrap over the unit square, so the
                            // Repeat wrap mode shows no seam; the brighter of the two layers wins.
                            float w = Mathf.Max(CausticAt(u, v, 7, 1), CausticAt(u, v, 11, 2) * 0.7f);
                            // The 0.18 floor keeps some light between cells: a zero pattern still
                            // writes about 45.
                            px[y * N + x] = (byte)(Mathf.Clamp01(0.18f + w) * 255f);
                        }
                    }
                    _caustic.LoadRawTextureData(px);
                    _caustic.Apply();
                }
                return _caustic;
            }
        }

        internal static Material Soft
        {
            get
            {
                if (_soft == null)
                {
                    // When the shader is missing, Soft stays null and the lookup is retried on
                    // each access.
                    Shader s = Shader.Find("Sprites/Default");
                    if (s != null) { _soft = new Material(s); _soft.mainTexture = Disc; }
                }
                return _soft;
            }
        }

        /// <summary>
        /// A looping particle system of soft dots under the given parent, simulated in world space and emitted
        /// from a box (or a point when the box is zero).
        /// </summary>
        internal static ParticleSystem Glow(Transform parent, Vector3 local, Color colour, float size, int count,
                                            float lifetime, float speed, Vector3 box, string name)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = local;
            // The object stays inactive while the system is configured; activating it at the end
            // lets playOnAwake start it with the final settings.
            go.SetActive(false);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.playOnAwake = true;
            main.startLifetime = lifetime;
            main.startSpeed = speed;
            main.startSize = size;
            main.startColor = colour;
            main.maxParticles = count;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var emission = ps.emission;
            // Spawns count particles per lifetime, keeping about count alive: 260 motes over 9 s
            // is about 28.9 per second. The floor of 0.1 guards against a zero lifetime.
            emission.rateOverTime = count / Mathf.Max(0.1f, lifetime);
            var shape = ps.shape;
            // With a zero box the shape module is off and particles start at the object's own
            // position.
            shape.enabled = box != Vector3.zero;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = box;
            ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = Soft;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            go.SetActive(true);
            return ps;
        }

        private static void Make()
        {
            _root = new GameObject("MPUW_Ambience");
            UnityEngine.Object.DontDestroyOnLoad(_root);

            GameObject C = new GameObject("caustics");
            C.transform.SetParent(_root.transform, false);
            // Pitching 90 degrees about X points the directional light straight down, so the
            // cookie falls on the ground.
            C.transform.rotation = Quaternion.Euler(90, 0, 0);
            _caustics = C.AddComponent<Light>();
            _caustics.type = LightType.Directional;
            _caustics.color = new Color(0.62f, 0.95f, 0.9f, 1f);
            _caustics.shadows = LightShadows.None;
            _caustics.cookie = Caustic;
            // The cookie repeats every CausticSize metres in world space.
            _caustics.cookieSize = CausticSize;
            // Off until Tick sets the intensity from the blend.
            _caustics.intensity = 0f;
            _caustics.enabled = false;

            // Motes live in a box around the listener, walking with it.
            _motes = Glow(_root.transform, Vector3.zero, new Color(0.75f, 0.95f, 0.9f, 0.22f), 0.045f, Motes,
                          9f, 0.08f, new Vector3(22f, 10f, 22f), "motes");
            // Adds a small random drift to each mote's slow start speed.
            var mv = _motes.velocityOverLifetime;
            mv.enabled = true;
            mv.x = new ParticleSystem.MinMaxCurve(-0.08f, 0.08f);
            mv.y = new ParticleSystem.MinMaxCurve(-0.03f, 0.06f);
            mv.z = new ParticleSystem.MinMaxCurve(-0.08f, 0.08f);

            // Bubbles start from a thin slab 3 m below the camera and rise 0.6 to 1.1 m/s, 3.6 to
            // 6.6 m over their 6 s life.
            _bubbles = Glow(_root.transform, new Vector3(0, -3, 0), new Color(0.85f, 1f, 1f, 0.45f), 0.07f, Bubbles,
                            6f, 0f, new Vector3(18f, 1f, 18f), "bubbles");
            var bv = _bubbles.velocityOverLifetime;
            bv.enabled = true;
            bv.x = new ParticleSystem.MinMaxCurve(-0.05f, 0.05f);
            bv.y = new ParticleSystem.MinMaxCurve(0.6f, 1.1f);
            bv.z = new ParticleSystem.MinMaxCurve(-0.05f, 0.05f);
            var bm = _bubbles.main;
            // Replaces the single size Glow set with a random range per bubble.
            bm.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.09f);
        }

        /// <summary>
        /// Read on every Tick, so switching it takes effect on the next frame under water.
        /// </summary>
        internal static bool CausticsOn = true;

        /// <summary>Updates the effect with the current wash blend (0 = not under water).</summary>
        internal static void Tick(float blend, Camera camera)
        {
            if (_broken || Headless) return;
            try
            {
                // Deactivating the root hides the light and both particle systems together; the
                // objects are kept for reuse.
                if (blend <= 0.01f || camera == null)
                {
                    if (_root != null && _root.activeSelf) _root.SetActive(false);
                    return;
                }
                // Make runs only once; the root persists across scene loads.
                if (_root == null) Make();
                if (!_root.activeSelf) _root.SetActive(true);

                // The whole thing is carried along with the listener, so there is never a clearing outside the
                // effect's box.
                Vector3 at = camera.transform.position;
                _root.transform.position = at;

                // Time scaled by the drift rate drives all the motion below.
                float t = Time.time * CausticDrift;
                _caustics.enabled = CausticsOn;
                // Brightness follows the depth blend: for example, a blend of 0.5 gives 0.275.
                _caustics.intensity = CausticStrength * blend;
                // Moving a directional light shifts where its cookie lands. The growing t terms
                // slide the caustics steadily, and the sines add a wobble of up to 3 m.
                _caustics.transform.position = new Vector3(Mathf.Sin(t * 0.7f) * 3f + t, 0f,
                                                           Mathf.Cos(t * 0.5f) * 3f + t * 0.6f);
                // Swings the pattern's heading by up to 25 degrees either way while it keeps
                // pointing down.
                _caustics.transform.rotation = Quaternion.Euler(90, Mathf.Sin(t * 0.21f) * 25f, 0);
            }
            catch (Exception e)
            {
                _broken = true;
                Plugin.Log.LogWarning("The underwater glow and drifting motes are off for this session: " + e.Message);
            }
        }
    }
}
