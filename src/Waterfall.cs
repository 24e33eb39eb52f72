/*
 * Registers a buildable water piece and, for each placed copy, draws a sheet of water falling from
 * its front edge to whatever lies below. Register clones the wood floor, strips it and adds named
 * children: a visible surface, a thin collider, a hidden landing surface and a swimmable water
 * volume. WaterfallPiece finds those children in Awake, measures the drop on a timer or when its
 * synced data changes, then calls DrawFalling or FallingWater.Set to place the sheet and moves the
 * landing water to its bottom. All sheets share one scrolling material, one cached pair of
 * particle materials and one generated looping sound, each built on first use.
 */
using System.Collections.Generic;
using System.Globalization;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace CysaRa.Content
{
    /// <summary>
    /// A sheet of falling water. Build one at an edge and it makes a waterfall off it: a strip of water
    /// curving down to whatever is below, with splashing and mist where it lands and a rushing sound.
    /// When nothing below can be measured, no sheet is drawn.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The <b>piece</b> (Register) is the prefab you build: a clone of the wood floor, stripped, carrying the
    /// hot tub's water surface as its look. Its width is 1, 2 or 4 metres, switched by interacting with it.
    /// </para>
    /// <para>
    /// The <b>falling water</b> (DrawFalling) is a <c>GameObject</c> made in code: a double-sided mesh with
    /// spray, mist, streaks and sound. Each piece holds one of them and sets where it runs.
    /// </para>
    /// </remarks>
    internal static class Waterfall
    {
        /// <summary>
        /// Used both as the prefab name and as the mesh name given to the visible surface.
        /// </summary>
        internal const string PieceName = "MP_Waterfall";
        /// <summary>
        /// Key in the piece's synced data that holds an index into Widths, not a width in metres.
        /// </summary>
        private const string WidthKey = "mp_fall_width";
        private const int DefaultWidth = 1;

        /// <summary>The shortest drop a waterfall is given.</summary>
        private const float MinDrop = 1f;

        private const float EdgeOut = 0.5f;
        private const float Lip = 0.35f;
        /// <summary>Fans wider by this much at the bottom.</summary>
        private const float Spread = 0.15f;
        /// <summary>Texture repeats per metre of water, so a long waterfall does not stretch the texture.</summary>
        private const float UvScale = 0.25f;
        /// <summary>How fast the water's texture runs down the sheet.</summary>
        private const float ScrollSpeed = 0.9f;
        /// <summary>The depth the water volume below the piece is forced to.</summary>
        private const float SplashDepth = 0.35f;

        /// <summary>
        /// Cloned once from the hot tub's water by SheetMaterial and shared by every sheet, so
        /// scrolling it moves all of them together.
        /// </summary>
        private static Material _sheetMaterial;
        /// <summary>
        /// Both particle materials are looked up once by FindLooks; either may end up being the
        /// same object as the other, or null.
        /// </summary>
        private static Material _splashMaterial;
        private static Material _mistMaterial;
        /// <summary>
        /// Set before the search runs, so the search happens at most once even when it finds
        /// nothing.
        /// </summary>
        private static bool _looksFound;
        /// <summary>
        /// _clip is the generated rush from Rush; _mixer may stay null, and then sources play
        /// without a mixer group.
        /// </summary>
        private static AudioClip _clip;
        private static UnityEngine.Audio.AudioMixerGroup _mixer;
        private static bool _soundFound;
        /// <summary>
        /// Layer bitmask for the ground rays, built lazily by GroundMask; zero means it is not
        /// built yet.
        /// </summary>
        private static int _groundMask;

        /// <summary>How often a placed piece measures again where its water lands.</summary>
        private const float RecheckSeconds = 2f;
        /// <summary>How often a piece that is not yet placed (the build ghost) measures again.</summary>
        private const float GhostSeconds = 0.1f;

        #region Registration

        internal static void Register()
        {
            // The hot tub water and the wood floor are both checked before anything is cloned, so
            // a failed lookup leaves no half-made prefab.
            Material water = BuildingPieces.WaterMaterial();
            if (water == null)
            {
                Plugin.Log.LogWarning("Could not find the hot tub's water, so the waterfall will be unavailable.");
                return;
            }
            if (PrefabManager.Instance.GetPrefab("wood_floor") == null)
            {
                Plugin.Log.LogWarning("Could not find 'wood_floor', so the waterfall will be unavailable.");
                return;
            }

            // The clone must keep the floor's Piece, which is checked here, and any WearNTear and
            // ZNetView are adjusted below; Strip then removes its look, colliders and children.
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(PieceName, "wood_floor");
            if (prefab == null || prefab.GetComponent<Piece>() == null)
            {
                Plugin.Log.LogWarning("Could not make the waterfall piece, so it will be unavailable.");
                return;
            }

            // After Strip, four children are added whose names New, collider, surface and volume
            // are looked up by WaterfallPiece.Awake; renaming one leaves that field null, and the
            // part using it is skipped.
            Strip(prefab);

            // What you build: the hot tub's water surface.
            GameObject surface = new GameObject("New");
            surface.layer = prefab.layer;
            surface.transform.SetParent(prefab.transform, false);
            // WaterfallPiece.Refresh later scales this child along its local x by the chosen width
            // of 1, 2 or 4.
            surface.AddComponent<MeshFilter>().sharedMesh = BuildingPieces.WaterSurface(PieceName, 0.5f);
            MeshRenderer surfaceRenderer = surface.AddComponent<MeshRenderer>();
            surfaceRenderer.sharedMaterials = new Material[] { water };
            BuildingPieces.TellLook("waterfall", water);
            surfaceRenderer.shadowCastingMode = ShadowCastingMode.Off;

            // A thin, non-solid collider to build against.
            GameObject shape = new GameObject("collider");
            shape.layer = LayerMask.NameToLayer("piece_nonsolid");
            shape.transform.SetParent(prefab.transform, false);
            BoxCollider catcher = shape.AddComponent<BoxCollider>();
            catcher.isTrigger = false;
            // GhostSeconds serves as a length here: the box is 0.1 tall and centred 0.05 below the
            // origin, so its top face lies flush with the piece's origin; Refresh later sets its x
            // size to the chosen width.
            catcher.center = new Vector3(0f, -GhostSeconds * 0.5f, 0f);
            catcher.size = new Vector3(1f, GhostSeconds, 1f);

            // A hidden water surface where the water lands, which the water volume below measures against.
            GameObject pool = new GameObject("surface");
            pool.layer = prefab.layer;
            pool.transform.SetParent(prefab.transform, false);
            // Only a starting spot; on a placed piece, Refresh moves it to where the water lands
            // once a drop has been measured.
            pool.transform.localPosition = new Vector3(0f, -1f, 1f);
            pool.AddComponent<MeshFilter>().sharedMesh = BuildingPieces.WaterSurface("MP_Waterfall_pool", 0.5f);
            MeshRenderer poolRenderer = pool.AddComponent<MeshRenderer>();
            poolRenderer.sharedMaterials = new Material[] { water };
            poolRenderer.shadowCastingMode = ShadowCastingMode.Off;
            poolRenderer.enabled = false;
            pool.AddComponent<InstancedLook>();

            // The water volume where the water lands, so characters can swim there.
            GameObject volume = new GameObject("volume");
            // Refresh later resizes this box to the width plus one metre across, 1.35 tall and 2.5
            // deep, with its top at the landing level.
            volume.layer = LayerMask.NameToLayer("WaterVolume");
            volume.transform.SetParent(prefab.transform, false);
            volume.transform.localPosition = new Vector3(0f, -1f, 1f);
            BoxCollider volumeBox = volume.AddComponent<BoxCollider>();
            volumeBox.isTrigger = true;
            volumeBox.center = new Vector3(0f, -0.5f, 0f);
            volumeBox.size = new Vector3(2f, 1f, 2f);

            // No heightmap and no global wind; the forced depth is SplashDepth, which matches the
            // 0.35 metres Refresh lifts the landing level above the bottom of the sheet.
            WaterVolume volumeControl = volume.AddComponent<WaterVolume>();
            volumeControl.m_waterSurface = poolRenderer;
            volumeControl.m_heightmap = null;
            volumeControl.m_forceDepth = SplashDepth;
            volumeControl.m_surfaceOffset = 0f;
            volumeControl.m_useGlobalWind = false;

            // All three wear states point at the same surface child, so a damaged piece looks the
            // same; snow and fragment references are cleared because Strip already destroyed the
            // floor's own children.
            WearNTear wear = prefab.GetComponent<WearNTear>();
            if (wear != null)
            {
                wear.m_new = surface;
                wear.m_worn = surface;
                wear.m_broken = surface;
                wear.m_fragmentRoots = null;
                wear.m_noRoofWear = false;
                wear.m_noSupportWear = false;
                wear.m_snow = null;
                wear.m_snowWorn = null;
                wear.m_snowBroken = null;
            }

            ZNetView sync = prefab.GetComponent<ZNetView>();
            // Marked persistent so the piece and its data, including the width index, are kept
            // with the world.
            if (sync != null) sync.m_persistent = true;

            // Added last, after every child that it looks up in Awake exists on the prefab.
            prefab.AddComponent<WaterfallPiece>();

            CustomPiece piece = new CustomPiece(prefab, false, new PieceConfig
            {
                Name = Loc.Token("newest_waterfall_name"),
                Icon = Art.Sprite(PieceName),
                Description = Loc.Token("newest_waterfall_name_desc"),
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Misc,
                CraftingStation = CraftingStations.Workbench,
                Requirements = new[]
                {
                    new RequirementConfig { Item = "Stone", Amount = 10, Recover = true },
                    new RequirementConfig { Item = "Resin", Amount = 2, Recover = true }
                }
            });

            Features.TrackWaterfall(piece);

            if (PieceManager.Instance.AddPiece(piece))
            {
                Plugin.Log.LogInfo("Registered the waterfall.");
            }
        }

        #endregion

        #region Interface

        /// <summary>
        /// Some water falling between two points, for whatever places its own.
        /// </summary>
        /// <remarks>Returns null when the game has no graphics to draw a sheet of water with.</remarks>
        internal static FallingWater DrawFalling(Vector3 top, Vector3 bottom, float width, Vector3 facing, Transform parent = null, bool effects = true)
        {
            // A Null graphics device means the game runs without rendering, as a server without
            // graphics does, so nothing is made and callers must handle null.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return null;

            GameObject shape = new GameObject("MP_FallingWater");
            // With a parent the object takes the parent's layer; Build sets the world position and
            // an identity rotation anyway, so the parent's rotation never tilts the sheet.
            if (parent != null)
            {
                shape.layer = parent.gameObject.layer;
                shape.transform.SetParent(parent, false);
            }

            FallingWater water = shape.AddComponent<FallingWater>();
            // Setup must run before Set, because it creates the mesh and the optional particles
            // and sound that Build fills in and positions.
            water.Setup(effects);
            water.Set(top, bottom, width, facing);
            return water;
        }

        #endregion

        #region Registration internals

        /// <summary>
        /// Everything the wood floor arrived with is taken away: its colliders, level of detail, mesh and
        /// children.
        /// </summary>
        private static void Strip(GameObject prefab)
        {
            // DestroyImmediate removes each component now rather than at the end of the frame, so
            // the prefab is already bare when Register adds its own parts.
            foreach (Collider catcher in prefab.GetComponents<Collider>())
            {
                UnityEngine.Object.DestroyImmediate(catcher);
            }
            LODGroup lods = prefab.GetComponent<LODGroup>();
            if (lods != null) UnityEngine.Object.DestroyImmediate(lods);
            MeshRenderer renderer = prefab.GetComponent<MeshRenderer>();
            if (renderer != null) UnityEngine.Object.DestroyImmediate(renderer);
            MeshFilter mesh = prefab.GetComponent<MeshFilter>();
            if (mesh != null) UnityEngine.Object.DestroyImmediate(mesh);

            Transform transform = prefab.transform;
            // Counts down, because each destruction shifts the indices of the children after it.
            for (int child = transform.childCount - 1; child >= 0; child--)
            {
                UnityEngine.Object.DestroyImmediate(transform.GetChild(child).gameObject);
            }
        }

        private static float MaxDrop()
        {
            // Falls back to 40 metres when the config entry is missing and keeps any setting
            // within 5 to 100 metres; for example, a configured 150 gives 100.
            return Mathf.Clamp(Plugin.WaterfallMaxDrop != null ? Plugin.WaterfallMaxDrop.Value : 40f, 5f, 100f);
        }

        /// <summary>
        /// How far the water will fall from where it starts. Three rays rather than one, across the width,
        /// and the deepest of them is used.
        /// </summary>
        private static bool Measure(Vector3 from, float width, Vector3 across, out float drop)
        {
            float limit = MaxDrop();
            drop = 0f;
            bool anything = false;

            // For a 1 m sheet the reach is 0.35, so rays start at -0.35, 0 and +0.35 m across; a
            // width under 0.3 m would give a negative reach, which is held at 0 so all three rays
            // coincide.
            float reach = Mathf.Max(0f, width * 0.5f - Spread);
            for (int side = -1; side <= 1; side++)
            {
                // Each ray starts 5 cm lower, and the 5 cm is added back on a hit, so found is
                // measured from the edge itself.
                Vector3 from_ = from + across * (reach * side) - Vector3.up * 0.05f;
                float found;
                // Only layers in GroundMask are hit, and triggers are ignored as well, so the
                // piece's own water volume never shortens the drop.
                if (Physics.Raycast(from_, Vector3.down, out RaycastHit hit, limit, GroundMask(), QueryTriggerInteraction.Ignore))
                {
                    found = hit.distance + 0.05f;
                }
                else if (ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(from_))
                {
                    // Nothing to stand on within reach: the water falls as far as it may.
                    found = limit;
                }
                else
                {
                    // The ground is not loaded here, so there is nothing to judge by until it is.
                    continue;
                }
                anything = true;
                // The deepest ray wins: rays finding 3 m, 6 m and an open fall to a 40 m limit
                // give 40.
                drop = Mathf.Max(drop, found);
            }
            // Returns false only when every ray fell in unloaded ground; the caller then keeps its
            // last sheet instead of drawing one of arbitrary length.
            if (!anything) return false;

            // It will not fall past the game's own water level.
            if (ZoneSystem.instance != null)
            {
                float surface = ZoneSystem.instance.m_waterLevel;
                // Only a drop that starts above the sea level and would end below it is cut; an
                // edge at 32 with the sea at 30 and 40 measured becomes 2, and an edge already
                // under the sea level is left alone.
                if (from.y > surface && from.y - drop < surface)
                {
                    drop = from.y - surface;
                }
            }

            // A drop cut below a metre by the sea level is raised back to MinDrop here, so the
            // sheet may end just under the water surface.
            drop = Mathf.Clamp(drop, MinDrop, limit);
            return true;
        }

        private static int GroundMask()
        {
            // Cached once built; if none of the layer names exist, the mask stays zero and is
            // rebuilt on each call, and a zero mask hits nothing.
            if (_groundMask == 0)
            {
                foreach (string name in new string[] { "terrain", "static_solid", "Default", "Default_small", "piece", "vehicle" })
                {
                    int value = LayerMask.NameToLayer(name);
                    // NameToLayer returns -1 for an unknown name, which is skipped rather than
                    // shifted.
                    if (value >= 0) _groundMask |= 1 << value;
                }
            }
            return _groundMask;
        }

        #endregion

        #region Looks

        /// <summary>
        /// A copy of the hot tub's water material, whose textures are scrolled so the water runs down the sheet.
        /// </summary>
        private static Material SheetMaterial()
        {
            // Made once and then shared; a null return tells Setup to disable its sheet's
            // renderer.
            if (_sheetMaterial != null) return _sheetMaterial;
            Material water = BuildingPieces.WaterMaterial();
            if (water == null) return null;

            _sheetMaterial = new Material(water);
            _sheetMaterial.name = "MP_FallingWater";

            // The lists are refilled only here, when the shared material is first made, and they
            // pair each texture property with its original offset by index.
            ScrollProperties.Clear();
            ScrollStarts.Clear();
            foreach (string property in _sheetMaterial.GetTexturePropertyNames())
            {
                // Properties without a texture are left out, so Scroll only moves offsets that can
                // be seen.
                if (_sheetMaterial.GetTexture(property) == null) continue;
                ScrollProperties.Add(property);
                ScrollStarts.Add(_sheetMaterial.GetTextureOffset(property));
            }
            return _sheetMaterial;
        }

        /// <remarks>
        /// Once per frame, not once per sheet of water, because there is one material behind them all.
        /// </remarks>
        private static void Scroll()
        {
            // Every FallingWater calls this from its Update; the frame check lets only the first
            // call in a frame do the work.
            if (_sheetMaterial == null || _scrolledFrame == Time.frameCount) return;
            _scrolledFrame = Time.frameCount;

            // Based on total game time rather than summed per call, so the speed does not depend
            // on how many sheets exist; at 0.9 per second, one texture repeat (4 m of sheet, given
            // UvScale) passes in about 1.1 s.
            float down = -Time.time * ScrollSpeed;
            for (int i = 0; i < ScrollProperties.Count; i++)
            {
                _sheetMaterial.SetTextureOffset(ScrollProperties[i], ScrollStarts[i] + new Vector2(0f, down));
            }
        }

        private static void Fade(ParticleSystem system, float start, float middle)
        {
            ParticleSystem.ColorOverLifetimeModule over = system.colorOverLifetime;
            over.enabled = true;
            // Alpha starts at start, holds the larger of start and middle at 30% of life and
            // reaches zero at death; splash (0.7, 0) stays at 0.7 and then fades, while mist (0,
            // 0.22) fades in to 0.22 and back out.
            var gradient = new Gradient();
            gradient.SetKeys(
                new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new GradientAlphaKey[] { new GradientAlphaKey(start, 0f), new GradientAlphaKey(Mathf.Max(start, middle), 0.3f), new GradientAlphaKey(0f, 1f) });
            over.color = new ParticleSystem.MinMaxGradient(gradient);
        }

        private static void Grow(ParticleSystem system, float from, float to)
        {
            ParticleSystem.SizeOverLifetimeModule over = system.sizeOverLifetime;
            over.enabled = true;
            // Size is multiplied along a straight line from from at birth to to at death; splash
            // drops, for example, grow from 0.6 to 1.4 times their start size.
            over.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, from, 1f, to));
        }

        /// <summary>
        /// The spray and the mist, taken from the game's particle materials where it has any, and a plain
        /// sprite material where it does not.
        /// </summary>
        private static void FindLooks()
        {
            // Waits for ZNetScene, since the search reads its prefab list; once the search has
            // run, it never runs again, even if nothing was found.
            if (_looksFound || ZNetScene.instance == null) return;
            _looksFound = true;

            _splashMaterial = ParticleMaterial("splash", "water", "rain");
            _mistMaterial = ParticleMaterial("mist", "steam", "fog", "smoke");
            // Each kind falls back on the other; only if both are missing is one Sprites/Default
            // material made and shared, and if that shader is missing too, both stay null and
            // Particles makes no emitters.
            if (_splashMaterial == null) _splashMaterial = _mistMaterial;
            if (_mistMaterial == null) _mistMaterial = _splashMaterial;

            if (_splashMaterial == null)
            {
                Shader plain = Shader.Find("Sprites/Default");
                if (plain != null)
                {
                    _splashMaterial = new Material(plain);
                    _mistMaterial = _splashMaterial;
                }
            }
            Plugin.Log.LogInfo("Waterfalls use spray '" + (_splashMaterial != null ? _splashMaterial.name : "none") + "' and mist '" + (_mistMaterial != null ? _mistMaterial.name : "none") + "'.");
        }

        /// <summary>A material of the game's with a texture, from anything whose prefab name has one of these in it.</summary>
        private static Material ParticleMaterial(params string[] words)
        {
            // Words are tried in order, so an earlier word wins over a later one; within a word,
            // the first matching prefab in the scene's list that has a textured particle material
            // is used.
            foreach (string word in words)
            {
                foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                {
                    // Prefab names are lowercased before matching, so the words must be given in
                    // lower case.
                    if (prefab == null || !prefab.name.ToLowerInvariant().Contains(word)) continue;
                    foreach (ParticleSystemRenderer rendering in prefab.GetComponentsInChildren<ParticleSystemRenderer>(true))
                    {
                        Material material = rendering.sharedMaterial;
                        if (material != null && material.HasProperty("_MainTex") && material.GetTexture("_MainTex") != null)
                        {
                            return material;
                        }
                    }
                }
            }
            return null;
        }

        /// <remarks>
        /// The game's ambience mixer, so this obeys the game's ambience volume.
        /// </remarks>
        private static void FindSound()
        {
            if (_soundFound || ZNetScene.instance == null) return;
            _soundFound = true;

            // A missing AudioMan leaves the mixer null; the sound still plays, but not through the
            // ambience group.
            _mixer = AudioMan.instance != null ? AudioMan.instance.m_ambientMixer : null;
            _clip = Rush();
            Plugin.Log.LogInfo("Waterfalls use their own rushing water sound, since the game has no waterfall or river sound.");
        }

        /// <summary>Three seconds of noise, low-passed, with its loop joined.</summary>
        private static AudioClip Rush()
        {
            // At 22050 samples per second the loop is 66150 samples long, and an extra 5512
            // samples, a quarter second, are generated past its end for the join.
            int rate = 22050;
            int samples = rate * 3;
            int overlap = rate / 4;
            // A fixed seed makes the same noise on every run.
            var shared = new System.Random(7);
            var all = new float[samples + overlap];
            // peak starts just above zero, so the normalising division below cannot divide by
            // zero.
            float low = 0f, middle = 0f, peak = 0.0001f;
            for (int i = 0; i < all.Length; i++)
            {
                float white = (float)(shared.NextDouble() * 2.0 - 1.0);
                // Two passes of a filter each: a rush, with water's lack of any particular pitch.
                low += (white - low) * 0.05f;
                // Each is a one-pole low-pass: the 0.05 filter keeps a deep rumble, the 0.3 filter
                // lets more hiss through, and the two are mixed at 1.2 to 0.35.
                middle += (white - middle) * 0.3f;
                all[i] = low * 1.2f + middle * 0.35f;
                peak = Mathf.Max(peak, Mathf.Abs(all[i]));
            }

            // Make the end agree with the beginning, or the loop clicks where it repeats.
            var data = new float[samples];
            for (int i = 0; i < samples; i++)
            {
                float value = all[i];
                // The first quarter second crossfades from the samples just past the end into the
                // start; at i = 0 it equals all[samples], which directly follows all[samples - 1],
                // the last sample kept, so the wrap is continuous.
                if (i < overlap)
                {
                    float blend = (float)i / overlap;
                    value = all[i] * blend + all[samples + i] * (1f - blend);
                }
                // Scaled so that the loudest generated sample reaches 0.5.
                data[i] = (value / peak) * 0.5f;
            }

            // The clip reads its data through a callback; written tracks how far it has read, so
            // each call continues where the last stopped and wraps with the modulo.
            int written = 0;
            return AudioClip.Create("MP_WaterfallRush", samples, 1, rate, false, (float[] buffer) =>
            {
                for (int i = 0; i < buffer.Length; i++)
                {
                    buffer[i] = data[(written + i) % samples];
                }
                written += buffer.Length;
            });
        }

        #endregion

        #region FallingWater

        /// <summary>The widths a waterfall piece can be.</summary>
        private static readonly float[] Widths = { 1f, 2f, 4f };

        // Reused between rebuilds of the sheet's mesh.
        private static readonly List<Vector3> Vertices = new List<Vector3>();
        /// <summary>
        /// Static and shared by every sheet: Build clears them, refills them and hands them to the
        /// mesh before returning, so nothing is kept between calls.
        /// </summary>
        private static readonly List<Vector2> Uvs = new List<Vector2>();
        private static readonly List<int> Triangles = new List<int>();

        /// <summary>
        /// Filled by SheetMaterial and read by Scroll; the two lists stay the same length and match
        /// by index.
        /// </summary>
        private static readonly List<string> ScrollProperties = new List<string>();
        private static readonly List<Vector2> ScrollStarts = new List<Vector2>();
        /// <summary>
        /// The frame in which Scroll last ran; -1 lets the very first frame scroll.
        /// </summary>
        private static int _scrolledFrame = -1;

        /// <summary>
        /// A sheet of water running down between two points, with its spray, mist and sound.
        /// </summary>
        internal sealed class FallingWater : MonoBehaviour
        {
            private MeshRenderer _renderer;
            private Mesh _mesh;
            private ParticleSystem _splash;
            private ParticleSystem _mist;
            private ParticleSystem _streaks;
            private AudioSource _audio;
            /// <summary>
            /// The values Build last used, compared in Set to skip needless rebuilds.
            /// </summary>
            private Vector3 _top;
            private Vector3 _bottom;
            private Vector3 _facing;
            /// <summary>
            /// Negative until the first Set, which forces that first call to build.
            /// </summary>
            private float _width = -1f;

            private static readonly int UpdateTiming = Timing.Part("FallingWater.Update, every one of them");

            /// <summary>
            /// Only scrolls the shared material; the mesh is rebuilt by Set, not every frame.
            /// </summary>
            private void Update()
            {
                long timing = Timing.Begin();
                try { Waterfall.Scroll(); } finally { Timing.Add(UpdateTiming, timing); }
            }

            private void OnDestroy()
            {
                // The mesh was created in code, so it is destroyed here along with its owner
                // rather than left behind.
                if (_mesh != null) UnityEngine.Object.Destroy(_mesh);
            }

            /// <summary>
            /// Creates the parts that Build later fills or moves: a sheet child with an empty mesh,
            /// plus the spray, mist, streaks and sound when effects is true; with effects false,
            /// Build skips the rest through its null checks.
            /// </summary>
            internal void Setup(bool effects)
            {
                var sheet = new GameObject("sheet");
                sheet.layer = gameObject.layer;
                sheet.transform.SetParent(transform, false);

                _mesh = new Mesh();
                _mesh.name = "MP_FallingWater";
                sheet.AddComponent<MeshFilter>().sharedMesh = _mesh;

                _renderer = sheet.AddComponent<MeshRenderer>();
                _renderer.shadowCastingMode = ShadowCastingMode.Off;
                _renderer.receiveShadows = false;
                // Without the hot tub material the sheet is still made but never drawn.
                Material water = Waterfall.SheetMaterial();
                if (water != null)
                {
                    _renderer.sharedMaterial = water;
                }
                else
                {
                    _renderer.enabled = false;
                }

                if (!effects) return;

                // Looks and sound are looked up only here, so a sheet made with effects false
                // never starts the searches.
                Waterfall.FindLooks();

                _splash = Particles("splash", Waterfall._splashMaterial, false);
                if (_splash != null)
                {
                    ParticleSystem.MainModule main = _splash.main;
                    main.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 1f);
                    main.startSize = new ParticleSystem.MinMaxCurve(0.25f, 0.7f);
                    main.gravityModifier = 0.8f;
                    main.startColor = new Color(0.9f, 0.95f, 1f, 0.7f);
                    // The drops are short-lived and fall under gravity; the cone is turned -90
                    // degrees about x so that it opens upward from the landing point.
                    ParticleSystem.ShapeModule shape = _splash.shape;
                    shape.shapeType = ParticleSystemShapeType.Cone;
                    shape.angle = 35f;
                    shape.rotation = new Vector3(-90f, 0f, 0f);

                    Fade(_splash, 0.7f, 0f);
                    Grow(_splash, 0.6f, 1.4f);
                }

                _mist = Particles("mist", Waterfall._mistMaterial, false);
                if (_mist != null)
                {
                    ParticleSystem.MainModule main = _mist.main;
                    main.startLifetime = new ParticleSystem.MinMaxCurve(2.5f, 4f);
                    main.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 0.8f);
                    main.startSize = new ParticleSystem.MinMaxCurve(1.5f, 3.5f);
                    main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                    // A slight negative gravity makes the mist rise slowly; each puff lives 2.5 to
                    // 4 s and starts at any rotation.
                    main.gravityModifier = -0.02f;
                    main.startColor = new Color(0.92f, 0.96f, 1f, 1f);
                    ParticleSystem.ShapeModule shape = _mist.shape;
                    shape.shapeType = ParticleSystemShapeType.Box;

                    Fade(_mist, 0f, 0.22f);
                    Grow(_mist, 0.7f, 1.8f);
                }

                // A faster, stretched pearling up top gives the sheet under it some rhythm.
                _streaks = Particles("streaks", Waterfall._splashMaterial, true);
                // Streaks have no gravity; Build aims the emitter along the fall and sets their
                // speed and lifetime to cover it.
                if (_streaks != null)
                {
                    ParticleSystem.MainModule main = _streaks.main;
                    main.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.2f);
                    main.startColor = new Color(0.95f, 0.98f, 1f, 0.55f);
                    main.gravityModifier = 0f;
                    ParticleSystem.ShapeModule shape = _streaks.shape;
                    shape.shapeType = ParticleSystemShapeType.Box;
                    Fade(_streaks, 0.55f, 0.35f);
                }

                // The sound source is set up stopped; Build positions it and starts it at a random
                // point in the loop.
                Waterfall.FindSound();
                if (Waterfall._clip != null)
                {
                    var voice = new GameObject("sound");
                    voice.layer = gameObject.layer;
                    voice.transform.SetParent(transform, false);
                    _audio = voice.AddComponent<AudioSource>();
                    _audio.clip = Waterfall._clip;
                    _audio.loop = true;
                    _audio.playOnAwake = false;
                    // Fully 3D with no Doppler shift, fading linearly from 3 m out to the
                    // maxDistance that Build sets from the drop.
                    _audio.spatialBlend = 1f;
                    _audio.dopplerLevel = 0f;
                    _audio.rolloffMode = AudioRolloffMode.Linear;
                    _audio.minDistance = 3f;
                    _audio.outputAudioMixerGroup = Waterfall._mixer;
                }
            }

            /// <remarks>
            /// Rebuilds only when the points, the facing or the width have really changed.
            /// </remarks>
            internal void Set(Vector3 top, Vector3 bottom, float width, Vector3 facing)
            {
                // Widths under 0.2 m are raised to 0.2 before comparing.
                width = Mathf.Max(0.2f, width);
                // Changes under 5 cm in either point or in the facing (0.0025 is 0.05 squared) and
                // under 1 cm in width are ignored, so the two-second re-measure does not rebuild a
                // steady waterfall.
                if (_width > 0f
                    && (top - _top).sqrMagnitude < 0.0025f
                    && (bottom - _bottom).sqrMagnitude < 0.0025f
                    && (facing - _facing).sqrMagnitude < 0.0025f
                    && Mathf.Abs(width - _width) < 0.01f)
                {
                    return;
                }
                _top = top;
                _bottom = bottom;
                _facing = facing;
                _width = width;
                Build();
            }

            private void Build()
            {
                // across is the horizontal direction the water leaves in: the facing, else the
                // horizontal part of the fall, else world forward, so a purely vertical call with
                // no facing still builds.
                Vector3 across = _facing;
                across.y = 0f;
                Vector3 run = _bottom - _top;
                run.y = 0f;
                if (across.sqrMagnitude < 0.0001f) across = run;
                if (across.sqrMagnitude < 0.0001f) across = Vector3.forward;
                across.Normalize();

                // sideways is the sheet's width axis, at right angles to across on the ground
                // plane.
                Vector3 sideways = Vector3.Cross(Vector3.up, across).normalized;
                // straight is the signed vertical fall, at most -0.1, so a bottom level with or
                // above the top still gives a 0.1 m drop; down is its positive size.
                float straight = Mathf.Min(-GhostSeconds, _bottom.y - _top.y);
                float down = -straight;

                // The mesh is built in world-aligned axes relative to top, so the object's
                // rotation is reset whatever its parent's rotation is.
                transform.position = _top;
                transform.rotation = Quaternion.identity;

                // Enough bends to look round, not so many that a waterfall is a mesh of its own.
                int steps = Mathf.Clamp(Mathf.CeilToInt(down * 1.5f) + 4, 6, 64);

                // steps grows with the drop: 1 m gives the minimum of 6, 10 m gives ceil(15) + 4 =
                // 19, and drops of 40 m or more reach the cap of 64.
                Vertices.Clear();
                Uvs.Clear();
                Triangles.Clear();

                float length = 0f;
                Vector3 previous = Vector3.zero;
                for (int i = 0; i <= steps; i++)
                {
                    float along = (float)i / steps;
                    // The horizontal offset grows with the square root of along while the height
                    // falls linearly, which traces a parabola like a thrown jet: the water leaves
                    // nearly level at the top and hangs almost straight at the bottom.
                    Vector3 centre = run * Mathf.Sqrt(along) + Vector3.up * (straight * along);
                    if (i > 0) length += Vector3.Distance(centre, previous);
                    previous = centre;

                    // The half-width widens linearly to 15% more at the bottom, so a 2 m sheet is
                    // 2 m wide at the top and 2.3 m at the bottom.
                    float half = _width * 0.5f * (1f + Spread * along);
                    Vertices.Add(centre - sideways * half);
                    Vertices.Add(centre + sideways * half);

                    // Down the sheet by its length, and across it by its width.
                    Uvs.Add(new Vector2(0f, length * UvScale));
                    // v follows the arc length, so the texture does not stretch on the curve; with
                    // UvScale 0.25, one repeat covers 4 m down, and u spans width × 0.25, for
                    // example 0.5 across a 2 m sheet.
                    Uvs.Add(new Vector2(_width * UvScale, length * UvScale));
                }

                // Two triangles for each strip between a pair of rows, and the same again with the winding
                // thrown the other way, so the water is seen from either side.
                int perSide = Vertices.Count;
                // Each row holds a left vertex at an even index and a right vertex after it, so a
                // and a+1 are one row and a+2 and a+3 are the next.
                for (int i = 0; i < steps; i++)
                {
                    int a = i * 2;
                    Triangles.Add(a); Triangles.Add(a + 2); Triangles.Add(a + 3);
                    Triangles.Add(a); Triangles.Add(a + 3); Triangles.Add(a + 1);
                }
                // The back face needs its own copies of the vertices; shared vertices would get
                // the average of both faces' normals, which cancel out, and the lighting would be
                // lost.
                for (int i = 0; i < perSide; i++)
                {
                    Vertices.Add(Vertices[i]);
                    Uvs.Add(Uvs[i]);
                }
                for (int i = 0; i < steps; i++)
                {
                    // The same quads offset into the copies, with the last two indices of each
                    // triangle swapped to reverse the winding.
                    int a = i * 2 + perSide;
                    Triangles.Add(a); Triangles.Add(a + 3); Triangles.Add(a + 2);
                    Triangles.Add(a); Triangles.Add(a + 1); Triangles.Add(a + 3);
                }

                // Clear drops the old triangles first, so the new vertices never meet stale
                // indices.
                _mesh.Clear();
                _mesh.SetVertices(Vertices);
                _mesh.SetUVs(0, Uvs);
                _mesh.SetTriangles(Triangles, 0);
                _mesh.RecalculateNormals();
                _mesh.RecalculateTangents();
                _mesh.RecalculateBounds();

                // force ramps from 0.3 with no drop to 1 at 12 m or more, so a 6 m drop gives 0.3
                // + 0.7 × 0.5 = 0.65; it scales the splash speed and both emission rates.
                float force = 0.3f + 0.7f * Mathf.Clamp01(down / 12f);
                // spread is the landing width, 15% wider than the sheet, which matches the sheet's
                // widened bottom.
                float spread = _width * 1.15f;
                Quaternion facingRotation = Quaternion.LookRotation(across);

                if (_splash != null)
                {
                    // The splash sits 0.1 m above the landing point; a 2 m sheet falling 12 m
                    // emits 22 × 2.3 × 1, about 51 drops a second, capped at 120.
                    _splash.transform.SetPositionAndRotation(_bottom + Vector3.up * GhostSeconds, facingRotation);
                    ParticleSystem.ShapeModule shape = _splash.shape;
                    shape.scale = new Vector3(spread, 0.5f, 1f);
                    ParticleSystem.MainModule main = _splash.main;
                    main.startSpeed = new ParticleSystem.MinMaxCurve(1f + 1.5f * force, 2f + 3f * force);
                    ParticleSystem.EmissionModule emission = _splash.emission;
                    emission.rateOverTime = Mathf.Min(120f, 22f * spread * force);
                }

                if (_mist != null)
                {
                    // Mist sits 0.4 m up in a box a metre wider than the landing; the same 2 m, 12
                    // m case gives 2.5 × 2.3, about 5.75 puffs a second, capped at 24.
                    _mist.transform.SetPositionAndRotation(_bottom + Vector3.up * 0.4f, facingRotation);
                    ParticleSystem.ShapeModule shape = _mist.shape;
                    shape.scale = new Vector3(spread + 1f, 0.4f, 1.5f);
                    ParticleSystem.EmissionModule emission = _mist.emission;
                    emission.rateOverTime = Mathf.Min(24f, 2.5f * spread * force);
                }

                if (_streaks != null)
                {
                    // from is the sheet's centre line at along = 0.12, using the same formula as
                    // the mesh rows, so streaks start just below the lip.
                    Vector3 from = _top + run * Mathf.Sqrt(0.12f) + Vector3.up * (straight * 0.12f);
                    Vector3 fall = _bottom - from;
                    float length2 = fall.magnitude;
                    // Streaks run only when more than 1.5 m of fall remains below that point.
                    bool falling = length2 > 1.5f;
                    ParticleSystem.EmissionModule emission = _streaks.emission;
                    emission.enabled = falling;
                    if (falling)
                    {
                        // Nudged 4 cm outward so the streaks sit just in front of the sheet, with
                        // the emitter's forward along the fall and its up along across.
                        _streaks.transform.SetPositionAndRotation(from + across * 0.04f, Quaternion.LookRotation(fall / length2, across));
                        // Lifetime is distance over speed, so each streak dies at the landing
                        // point: a 10 m fall gives speed 12 and a lifetime of about 0.83 s, and
                        // falls under 3.3 m are held at speed 4.
                        float speed = Mathf.Clamp(length2 * 1.2f, 4f, 14f);
                        ParticleSystem.MainModule main = _streaks.main;
                        main.startSpeed = speed;
                        main.startLifetime = length2 / speed;
                        ParticleSystem.ShapeModule shape = _streaks.shape;
                        shape.scale = new Vector3(_width, 0.05f, 0.05f);
                        // Emission scales with width, at 9 a second per metre, up to 60.
                        emission.rateOverTime = Mathf.Min(60f, 9f * _width);
                    }
                }

                if (_audio != null)
                {
                    // Placed three quarters of the way down, nearer the splash than the lip.
                    _audio.transform.position = Vector3.Lerp(_top, _bottom, 0.75f);
                    // Heard further and louder the longer the drop, and the wider the sheet.
                    _audio.maxDistance = Mathf.Clamp(18f + down, 20f, 50f);
                    // A 10 m drop from a 2 m sheet gives 0.25 + 0.75 × 0.5 = 0.625, and a 1 m
                    // sheet takes 0.6 of that, 0.375; drops of 20 m or more on sheets of 2 m or
                    // more play at full volume.
                    _audio.volume = Mathf.Clamp01((0.25f + 0.75f * Mathf.Clamp01(down / 20f)) * Mathf.Clamp(_width / 2f, 0.6f, 1f));
                    // Started only once, and later rebuilds change only distance and volume; the
                    // random start keeps sheets made together from playing the same part of the
                    // clip at once.
                    if (!_audio.isPlaying && _audio.clip != null)
                    {
                        _audio.time = UnityEngine.Random.Range(0f, _audio.clip.length * 0.9f);
                        _audio.Play();
                    }
                }
            }

            private ParticleSystem Particles(string name, Material material, bool stretched)
            {
                // Returns null without a material, which every caller checks, so a missing look
                // drops only that one effect.
                if (material == null) return null;

                var emitter = new GameObject(name);
                emitter.layer = gameObject.layer;
                emitter.transform.SetParent(transform, false);

                var system = emitter.AddComponent<ParticleSystem>();
                // Stopped before anything about it is changed.
                system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                // A new ParticleSystem starts out playing, and Unity does not accept a duration
                // change while it plays, which is why it is stopped above.
                ParticleSystem.MainModule main = system.main;
                main.loop = true;
                main.duration = 5f;
                main.playOnAwake = true;
                // World space, so particles already emitted stay where they are when Build moves
                // the emitter.
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.maxParticles = 300;
                ParticleSystem.EmissionModule emission = system.emission;
                // Emits nothing until Build sets a rate for it.
                emission.rateOverTime = 0f;

                ParticleSystemRenderer renderer = emitter.GetComponent<ParticleSystemRenderer>();
                renderer.sharedMaterial = material;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                if (stretched)
                {
                    // Stretched particles are drawn longer along their direction of travel, by 4
                    // times their size plus a share of their speed.
                    renderer.renderMode = ParticleSystemRenderMode.Stretch;
                    renderer.lengthScale = 4f;
                    renderer.velocityScale = 0.05f;
                }
                system.Play();
                return system;
            }
        }

        #endregion

        #region WaterfallPiece

        /// <summary>
        /// The piece itself: it measures where its water lands, keeps its falling water there, and lets
        /// players with access switch its width.
        /// </summary>
        internal sealed class WaterfallPiece : MonoBehaviour, Hoverable, Interactable
        {
            private ZNetView _nview;
            private FallingWater _fall;
            /// <summary>
            /// The prefab's named children; any of them may be null, and each use checks for that.
            /// </summary>
            private Transform _head;
            private BoxCollider _touch;
            private Transform _volume;
            private BoxCollider _volumeBox;
            private Transform _surface;

            /// <summary>
            /// The last measured drop and width, shown in the hover text; -1 until the first
            /// successful measure, and the hover text shows the waiting line until then.
            /// </summary>
            private float _drop = -1f;
            private float _width = -1f;
            /// <summary>
            /// The Time.time at which Refresh runs again; 0 means at the next Update.
            /// </summary>
            private float _next;
            /// <summary>
            /// Starts at the largest uint, so the first Update on a placed piece sees a changed
            /// revision and refreshes at once.
            /// </summary>
            private uint _revision = uint.MaxValue;

            private static readonly int UpdateTiming = Timing.Part("WaterfallPiece.Update, every one of them");

            /// <summary>
            /// Refresh treats a piece that is not Live as the build ghost: it checks more often,
            /// gets no effects and does not move its landing water.
            /// </summary>
            private bool Live => _nview != null && _nview.IsValid();

            private void Awake()
            {
                _nview = GetComponent<ZNetView>();
                _head = transform.Find("New");
                Transform catcher = transform.Find("collider");
                if (catcher != null) _touch = catcher.GetComponent<BoxCollider>();
                _volume = transform.Find("volume");
                if (_volume != null) _volumeBox = _volume.GetComponent<BoxCollider>();
                _surface = transform.Find("surface");
            }

            private void Start()
            {
                // Without graphics the piece never refreshes, so no sheet is made and its water
                // volume keeps the prefab's starting place.
                if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
                {
                    enabled = false;
                    return;
                }

                // The ghost's water volume is switched off, so the preview carries no swimmable
                // water; its sheet is still drawn, without effects.
                if (!Live && _volume != null)
                {
                    _volume.gameObject.SetActive(false);
                }
                // Refreshes at once rather than waiting for the first timed check.
                Refresh();
            }

            private void Update()
            {
                long timing = Timing.Begin();
                try
                {
                    // When the piece's data changes, for instance its width, measure again at once.
                    if (Live)
                    {
                        ZDO zdo = _nview.GetZDO();
                        // Any change to the piece's synced data, such as another player switching
                        // the width, zeroes _next, so Refresh runs in this same Update.
                        if (zdo != null && zdo.DataRevision != _revision)
                        {
                            _revision = zdo.DataRevision;
                            _next = 0f;
                        }
                    }
                    if (Time.time >= _next) Refresh();
                }
                finally { Timing.Add(UpdateTiming, timing); }
            }

            private int WidthIndex()
            {
                // A stored index outside 0 to 2 is clamped into range; with no stored value, and
                // for every ghost, index 1 gives 2 metres.
                return Mathf.Clamp(Live ? _nview.GetZDO().GetInt(WidthKey, 1) : 1, 0, Widths.Length - 1);
            }

            private void Refresh()
            {
                bool live = Live;
                // The next check is scheduled before measuring, so a failed measure still waits: 2
                // s on a placed piece and 0.1 s on the ghost.
                _next = Time.time + (live ? RecheckSeconds : GhostSeconds);

                float width = Widths[WidthIndex()];
                // Only the horizontal part of the piece's forward is used, so a tilted piece still
                // pours level; a piece facing straight up or down falls back to world forward.
                Vector3 outward = transform.forward;
                outward.y = 0f;
                if (outward.sqrMagnitude < 0.0001f) outward = Vector3.forward;
                outward.Normalize();
                Vector3 sideways = Vector3.Cross(Vector3.up, outward).normalized;

                if (_head != null) _head.localScale = new Vector3(width, 1f, 1f);
                if (_touch != null) _touch.size = new Vector3(width, _touch.size.y, _touch.size.z);

                // The sheet starts at the front edge, half a metre ahead of the centre and 1 cm
                // up, and the drop is measured from 0.35 m further out, where bottom is also
                // placed.
                Vector3 top = transform.position + outward * 0.5f + Vector3.up * 0.01f;
                // When Measure has nothing loaded to judge by, the old sheet, drop and width stay
                // unchanged until a later check succeeds.
                if (!Measure(top + outward * 0.35f, width, sideways, out float drop)) return;
                Vector3 bottom = top + outward * 0.35f - Vector3.up * drop;

                // The sheet is made on the first successful measure, with effects only when the
                // piece is Live, and is moved with Set afterwards.
                if (_fall == null)
                {
                    _fall = Waterfall.DrawFalling(top, bottom, width, outward, transform, live);
                }
                else
                {
                    _fall.Set(top, bottom, width, outward);
                }
                _drop = drop;
                _width = width;

                if (live && _volume != null && _volumeBox != null && _surface != null)
                {
                    // The hidden surface and the water volume go where the water lands.
                    Vector3 level = bottom + Vector3.up * 0.35f;
                    _surface.SetPositionAndRotation(level, Quaternion.LookRotation(outward));

                    // Both face outward, so the box's 2.5 m depth lies along the direction the
                    // water travels.
                    _volume.SetPositionAndRotation(level, Quaternion.LookRotation(outward));
                    // The box hangs its 1.35 m height below the level, which is 0.35 m above the
                    // bottom, so it reaches a metre under the sheet's end.
                    float tall = 1.35f;
                    _volumeBox.size = new Vector3(width + 1f, tall, 2.5f);
                    _volumeBox.center = new Vector3(0f, -tall * 0.5f, 0f);
                }
            }

            #region Hoverable & Interactable

            /// <summary>
            /// A ghost shows only the name; a placed piece adds its width and rounded drop, or the
            /// waiting line before the first measure, and shows the use prompt only when the player
            /// passes the ward check.
            /// </summary>
            public string GetHoverText()
            {
                string text = Loc.T("newest_waterfall_name");
                if (!Live) return text;

                if (_drop > 0f)
                {
                    // The width prints with at most one decimal in invariant culture, so 2 shows
                    // as 2 and never uses a comma.
                    text += "\n" + Loc.T("newest_waterfall_size", _width.ToString("0.#", CultureInfo.InvariantCulture), Mathf.RoundToInt(_drop));
                }
                else
                {
                    text += "\n" + Loc.T("newest_waterfall_waiting");
                }
                if (PrivateArea.CheckAccess(transform.position, 0f, flash: false, wardCheck: false))
                {
                    text += "\n[<color=yellow><b>" + Localization.instance.Localize("$KEY_Use") + "</b></color>] " + Loc.T("newest_waterfall_width");
                }
                return text;
            }

            public string GetHoverName() => Loc.T("newest_waterfall_name");
            public float GetHoverOffset() => 0f;

            public bool Interact(Humanoid user, bool hold, bool alt)
            {
                // Holding the key does nothing, and a failed ward check flashes the ward and
                // refuses.
                if (hold || !Live || !PrivateArea.CheckAccess(transform.position, 0f, flash: true, wardCheck: false)) return false;

                ZDO zdo = _nview.GetZDO();
                int count = Widths.Length;
                int current = WidthIndex();
                // Plain use steps forward through 1, 2 and 4 m and wraps; alt steps back, adding
                // count before the modulo so that index 0 goes to 2 rather than -1.
                int next = alt ? (current + count - 1) % count : (current + 1) % count;
                // Ownership is claimed before writing, so this client may write the shared data.
                _nview.ClaimOwnership();
                zdo.Set(WidthKey, next);
                // Refresh runs on the next Update here; other clients pick up the change through
                // the revision check in Update.
                _next = 0f;
                return true;
            }

            public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

            #endregion
        }

        #endregion
    }
}
