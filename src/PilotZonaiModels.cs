using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Puts every Zonai device standing side by side, four metres apart, and
    /// looks at each one up close, so the look and scale of all of them can be
    /// seen together.
    ///
    /// Each device is turned towards the camera so its face is the thing on
    /// show. After a short wait each one is checked, and the camera is then put
    /// in front of each device for a shot.
    ///
    /// Three things are asserted: the model bundle is in the build and every
    /// device has its model, no device shows nothing, and every device was
    /// logged wearing its look and carries its mesh.
    ///
    /// The shots land in shots/zonaimodels/ beside the run's output folder and
    /// are not there to be compared against anything: they are there so the
    /// models can be looked over by eye.
    /// </summary>
    internal static class PilotZonaiModels
    {
        private const string S = "zonaimodels";

        /// <summary>Gap between devices.</summary>
        private const float Gap = 4f;

        /// <summary>How far the camera is held back from each device.</summary>
        private const float ShotFar = 3f;

        /// <summary>How far up from the feet the camera sits, and where it looks.</summary>
        private const float ShotUp = 1.5f;

        private static float _turn;
        private static int _shots;

        /// <summary>Every device, with its look and the mesh it has to be wearing.</summary>
        private static readonly string[][] Devices =
        {
            new[] { "MP_Part_Vindbelgr",     "Vindbelgr",     "Vindbelgr" },
            new[] { "MP_Part_Loftbelgr",     "Loftbelgr",     "Loftbelgr" },
            new[] { "MP_Part_Eldkoll",       "Eldkoll",       "Eldkoll" },
            new[] { "MP_Part_Vatnsmunnr",    "Vatnsmunnr",    "Vatnsmunnr" },
            new[] { "MP_Part_Skotbelgr",     "Skotbelgr",     "Skotbelgr" },
            new[] { "MP_Rune_Runaljos",      "Runaljos",      "Runaljos" },
            new[] { "MP_Rune_Stikill",       "Stikill",       "Stikill" },
            new[] { "MP_Part_Hvel",          "Hvel",          "Hvel" },
            new[] { "MP_Part_HvelStor",      "HvelStor",      "Hvel" },
            new[] { "MP_Part_Vaengr",        "Vaengr",        "Vaengr" },
            new[] { "MP_Part_Svifsteinn",    "Svifsteinn",    "Svifsteinn" },
            new[] { "MP_Part_Leidarsteinn",  "Leidarsteinn",  "Leidarsteinn" },
            new[] { "MP_Part_Jafnsteinn",    "Jafnsteinn",    "Jafnsteinn" },
            new[] { "MP_Part_Eldmunnr",      "Eldmunnr",      "Munnr" },
            new[] { "MP_Part_Hrimmunnr",     "Hrimmunnr",     "Munnr" },
            new[] { "MP_Part_Gneistmunnr",   "Gneistmunnr",   "Munnr" },
            new[] { "MP_Part_Ljosgeisli",    "Ljosgeisli",    "Ljosgeisli" },
            new[] { "MP_Part_Spegill",       "Spegill",       "Spegill" },
            new[] { "MP_Part_Eldflaug",      "Eldflaug",      "Eldflaug" },
            new[] { "MP_Part_Vogga",         "Vogga",         "Vogga" },
            new[] { "MP_Part_Gneistasteinn", "Gneistasteinn", "Gneistasteinn" },
            new[] { "MP_Part_Sled",          "Sled",          "Sled" },
            new[] { "MP_BatteryPost",        "BatteryPost",   "BatteryPost" },
            new[] { "MP_VatnsmunnrPost",     "Vatnsmunnr",    "Vatnsmunnr" },
        };

        private static readonly List<GameObject> Made = new List<GameObject>();
        private static readonly List<int> Kinds = new List<int>();

        internal static void Register()
        {
            TestPilot.Suites[S] = All;
        }

        private static IEnumerator All(TestPilot t)
        {
            PilotKit.Cfg("3 - Building", "Grab and glue", true);

            PilotKit.Cfg("0 - Features", "Dvergr rune devices", true);
            PilotKit.Cfg("0 - Features", "Device batteries", true);
            PilotKit.Cfg("0 - Features", "Rune bellows", true);
            PilotKit.Cfg("0 - Features", "Rune lift bladders", true);
            PilotKit.Cfg("0 - Features", "Rune lights", true);
            PilotKit.Cfg("0 - Features", "Rune stakes", true);
            PilotKit.Cfg("0 - Features", "Rune fuse bombs", true);
            PilotKit.Cfg("0 - Features", "Rune water mouth", true);
            PilotKit.Cfg("0 - Features", "Contraptions", true);

            // The lists and count are static and outlive a run, so they are reset before every run
            // of the suite.
            _shots = 0;
            Made.Clear();
            Kinds.Clear();

            yield return t.Run(S, "dry land first", c => PilotDev5.OnLand(c), 120f);

            PilotSoak.Golden();

            yield return t.Run(S, "the Zonai model bundle is in the build", c => Bundle(c));
            yield return t.Run(S, "one of each device four metres apart, each wearing its model",
                c => Row(c), 120f);
            yield return t.Run(S, "a close golden shot of each device", c => Shots(c), 900f);
            yield return t.Run(S, "tidy up and count the shots", c => Done(c), 30f);
        }

        private static string ShotFile(string name)
        {
            // The folder sits beside the output folder, one level up, and is created on each call
            // so a missing folder never stops a shot.
            var dir = Path.GetFullPath(
                Path.Combine(TestPilot.Instance.OutDir, @"..\shots\" + S));
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "zonaimodels_" + name + ".png");
        }

        // ------------------------------------------------------ the bundle.

        private static void Bundle(TestPilot.Check c)
        {
            var in_build = Bundles.Present("mp_zonai.bundle");
            c.Put("bundle", in_build);
            c.Expect(in_build, "mp_zonai.bundle is not in the build");

            var found = 0;
            foreach (var d in Devices)
            {
                if (ContraptionLooks.ZonaiModel(d[1]) != null) found++;
                else c.Expect(false, "MP_Zonai_" + d[1] + " is missing from the bundle");
            }
            c.Put("models", found);
            c.Put("worn_at_start", ContraptionLooks.Worn.Count);
        }

        // ----------------------------------------------------------- the row.

        /// <summary>How many parts are actually being drawn under a device.</summary>
        private static int Shown(GameObject made)
        {
            var shown = 0;
            foreach (var r in made.GetComponentsInChildren<Renderer>(false))
            {
                // Particle renderers are left out so smoke or sparks alone cannot make a device
                // that lost its model count as showing something.
                if (r.enabled && !r.forceRenderingOff && !(r is ParticleSystemRenderer)) shown++;
            }
            return shown;
        }

        /// <summary>True if any part is wearing the named mesh.</summary>
        private static bool Wears(GameObject made, string mesh)
        {
            foreach (var mf in made.GetComponentsInChildren<MeshFilter>(true))
            {
                // The match is on a prefix with _LOD0, so a mesh whose name only begins with the
                // look name, but has no LOD0 suffix, does not count.
                if (mf.sharedMesh != null && mf.sharedMesh.name.StartsWith(mesh + "_LOD0", StringComparison.Ordinal)) return true;
            }
            return false;
        }

        private static IEnumerator Row(TestPilot.Check c)
        {
            // Every device and every shot uses this one heading, so the row faces the same way and
            // each camera angle matches; 160 degrees puts it close to facing back towards the
            // player.
            _turn = PilotKit.Me.transform.eulerAngles.y + 160f;
            // Centring the offsets on the middle index spreads the row evenly to both sides: with
            // 24 devices the middle is 11.5, so offsets run from -46 to +46 metres.
            var middle = (Devices.Length - 1) * 0.5f;

            for (var i = 0; i < Devices.Length; i++)
            {
                var d = Devices[i];
                var at = PilotKit.Ahead(6f, (i - middle) * Gap);
                var made = PilotKit.Spawn(d[0], at, 1);
                c.Put(d[0] + "_spawned", made != null);
                if (!c.Expect(made != null, d[0] + " could not be spawned")) continue;

                // The extra 35 degrees turns each device a little off square so its face and one
                // side show in the shot.
                made.transform.rotation = Quaternion.Euler(0f, _turn + 35f, 0f);
                Made.Add(made);
                // Kinds holds the Devices index for each entry in Made, so the two lists stay the
                // same length and in the same order; a device that failed to spawn adds to
                // neither.
                Kinds.Add(i);
            }

            // Give the look registrar a moment to put the models on.
            yield return new WaitForSeconds(2f);

            for (var i = 0; i < Made.Count; i++)
            {
                var d = Devices[Kinds[i]];
                var made = Made[i];
                // A device can be destroyed during the wait, so destroyed entries are skipped here
                // rather than counted as failures.
                if (made == null) continue;

                var shown = Shown(made);
                var logged = ContraptionLooks.Worn.Contains(d[1]);
                var carries = Wears(made, d[2]);
                c.Put(d[0] + "_renderers", shown);
                c.Put(d[0] + "_logged", logged);
                c.Put(d[0] + "_mesh", carries);
                c.Expect(shown > 0, d[0] + " shows nothing");
                c.Expect(logged, d[0] + " never logged wearing MP_Zonai_" + d[1]);
                c.Expect(carries, d[0] + " does not carry the " + d[2] + " mesh");
            }

            c.Put("battery_seat_logged", ContraptionLooks.Worn.Contains("DeviceBattery"));
            c.Put("placed", Made.Count);
        }

        // ----------------------------------------------------------- shooting.

        /// <summary>The centre of everything a device drew.</summary>
        private static Vector3 Focus(GameObject made)
        {
            // The default Bounds is never used on its own; the first renderer replaces it, so the
            // origin is never pulled into the box.
            var b = default(Bounds);
            var any = false;
            foreach (var r in made.GetComponentsInChildren<Renderer>(false))
            {
                if (r is ParticleSystemRenderer) continue;
                if (!any)
                {
                    b = r.bounds;
                    any = true;
                }
                else b.Encapsulate(r.bounds);
            }
            // With nothing drawn there are no bounds, so the camera aims half a metre above the
            // device's origin instead.
            return !any ? made.transform.position + Vector3.up * 0.5f : b.center;
        }

        private static IEnumerator Shots(TestPilot.Check c)
        {
            for (var i = 0; i < Made.Count; i++)
            {
                var made = Made[i];
                if (made == null) continue;
                var d = Devices[Kinds[i]];
                var file = ShotFile(d[0]);

                yield return PilotSoak.Vista(d[0], Focus(made), _turn, ShotFar, ShotUp, c, null, 0.6f, file, false, null);
                // The count only goes up for a file that exists on disk after the shot, so a
                // capture that failed to write lowers the total checked at the end.
                if (File.Exists(file)) _shots++;
            }
            c.Put("shots", _shots);
        }

        // ------------------------------------------------------------- tidy up.

        private static IEnumerator Done(TestPilot.Check c)
        {
            // Let the last frame settle so the run's final screenshot files.
            yield return new WaitForSeconds(1f);

            var removed = 0;
            foreach (var made in Made)
            {
                if (made == null) continue;
                PilotKit.Remove(made);
                removed++;
            }
            Made.Clear();
            Kinds.Clear();

            // The flag is turned off here so later suites run with the normal day cycle.
            if (EnvMan.instance != null) EnvMan.instance.m_debugTimeOfDay = false;

            c.Put("removed", removed);
            c.Put("shots", _shots);
            // A device that never spawned takes no shot, so any spawn failure also fails this
            // check.
            c.Expect(_shots >= Devices.Length,
                "only " + _shots + " shots were saved");
        }
    }

    // ------------------------------------------------------------ the textures.

    /// <summary>
    /// Logs, once, when the local player spawns, how much texture detail this
    /// machine is being shown: the texture detail and filtering settings, how
    /// the 3D picture is scaled, the screen size, and the size, mips, filtering
    /// and format of a few sample textures. Worth keeping, because when
    /// something looks vague the texture settings are almost always where it is.
    /// </summary>
    [HarmonyLib.HarmonyPatch]
    internal static class TextureCheck
    {
        private static bool _told;

        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPatch(typeof(Player), "OnSpawned")]
        private static void Spawned(Player __instance)
        {
            // OnSpawned also fires for other players, and can fire again after respawning; the
            // flag makes the log appear only once per game session.
            if (_told || __instance == null || __instance != Player.m_localPlayer) return;
            // The flag is set before reading, so a read that throws is not tried again on the next
            // spawn.
            _told = true;
            try
            {
                Plugin.Log.LogInfo(Describe(__instance, out _));
            }
            catch (Exception e)
            {
                Plugin.Log.LogInfo("Texture check could not read the textures this time: " + e.Message);
            }
        }

        /// <summary>The pieces whose textures are read.</summary>
        internal static readonly string[] Pieces = { "stone_wall_1x1", "woodwall" };

        internal struct Sample
        {
            internal string Where;
            internal string Texture;
            internal int Width;
            internal int Height;
            internal int Mips;
            internal FilterMode Filter;
            internal int Aniso;
            internal string Format;
        }

        internal static string Describe(Player player, out List<Sample> samples)
        {
            samples = new List<Sample>();
            foreach (var name in Pieces)
            {
                var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
                Add(samples, "the game's " + name, prefab != null ? prefab.GetComponentInChildren<Renderer>(true) : null);
            }

            var equipment = player != null ? player.GetComponent<VisEquipment>() : null;
            if (equipment != null)
            {
                Add(samples, "your body", equipment.m_bodyModel);
            }

            var vertical = Upscale("m_targetResolutionVertical");
            var auto = Upscale("m_autoTargetResolution");
            // Both fields are read by reflection and may be missing or of another type; they then
            // fall back to 0 rows and not automatic.
            uint v = vertical is uint u ? u : (uint)0;
            bool a = auto is bool b && b;
            // uint.MaxValue for the vertical target is taken to mean full resolution.
            var how = a ? "automatic" : v == uint.MaxValue ? "full" : v + " rows";

            var words =
                "Texture check: texture detail drops " + QualitySettings.globalTextureMipmapLimit
                + " step(s), anisotropic " + QualitySettings.anisotropicFiltering
                + ", mip streaming " + (QualitySettings.streamingMipmapsActive ? "on" : "off")
                + ", 3D picture " + how + " with " + Upscale("m_upscalingAlgorithm")
                + ", screen " + Screen.width + " by " + Screen.height + ".";

            foreach (var s in samples)
            {
                words += " " + s.Where + " wears '" + s.Texture + "' " + s.Width + " by " + s.Height
                       + ", " + s.Mips + " mip(s), " + s.Filter + ", aniso " + s.Aniso
                       + ", " + s.Format + ".";
            }
            if (samples.Count == 0) words += " No sample texture was found to read.";

            return words;
        }

        internal static object Upscale(string field)
        {
            var f = HarmonyLib.AccessTools.Field(typeof(UpscaledFrameBuffer), field);
            // Passing null reads the field as static; a field that does not exist gives null,
            // which prints as empty in the log line.
            return f == null ? null : f.GetValue(null);
        }

        private static void Add(List<Sample> samples, string where, Renderer shown)
        {
            var mat = shown != null ? shown.sharedMaterial : null;
            var tex = mat != null && mat.HasProperty("_MainTex") ? mat.GetTexture("_MainTex") : null;
            // A renderer without a material or without a _MainTex texture adds no sample, so the
            // sample list can end up empty.
            if (tex == null) return;
            samples.Add(new Sample
            {
                Where = where,
                Texture = tex.name,
                Width = tex.width,
                Height = tex.height,
                Mips = tex.mipmapCount,
                Filter = tex.filterMode,
                Aniso = tex.anisoLevel,
                Format = tex is Texture2D tex2 ? tex2.format.ToString() : tex.GetType().Name,
            });
        }
    }

    // ---------------------------------------------- the legendary recolouring.

    /// <summary>
    /// Turns a recoloured look's texture into a plain grey one, so that the
    /// model's own detail is what shows and the look's colour lands on top of it.
    ///
    /// The grey copy is brightened so its brightest pixel sits at
    /// <see cref="Top"/>, made once per source texture and shared. The source is
    /// resampled down to at most <see cref="Side"/> pixels a side; the original
    /// texture is never touched.
    /// </summary>
    internal static class TextureGrey
    {
        /// <summary>
        /// Keyed by the source texture's instance id, with the grey copies' own ids kept in Ours.
        /// </summary>
        private static readonly int Main = Shader.PropertyToID("_MainTex");
        private static readonly Dictionary<int, Texture2D> Made = new Dictionary<int, Texture2D>();
        private static readonly HashSet<int> Ours = new HashSet<int>();

        /// <summary>No source is bigger than this, and nothing this draws on is bigger.</summary>
        internal const int Side = 512;

        /// <summary>The most any texture is brightened by.</summary>
        internal const float MostLift = 2.5f;

        /// <summary>Where the brightest pixel ends up.</summary>
        internal const float Top = 0.9f;

        /// <summary>How many grey textures have been made so far.</summary>
        internal static int Count { get { return Made.Count; } }

        /// <summary>Swaps the material's main texture for its grey copy, if one can be made.</summary>
        internal static void Apply(Material mat)
        {
            if (mat == null || !mat.HasProperty(Main)) return;
            var grey = Of(mat.GetTexture(Main));
            if (grey != null) mat.SetTexture(Main, grey);
        }

        /// <summary>The grey texture for this one, made once. Null if it cannot be.</summary>
        internal static Texture2D Of(Texture tex)
        {
            if (tex == null) return null;
            var id = tex.GetInstanceID();
            // A texture this class made is handed back as it is, so greying a material a second
            // time never builds a grey copy of a grey copy.
            if (Ours.Contains(id)) return tex as Texture2D;

            Texture2D made;
            if (Made.TryGetValue(id, out made)) return made;

            var grey = Build(tex);
            // A failed build is stored as null too, so a texture that cannot be greyed is tried
            // once and then answers null straight from the dictionary, and the warning is not
            // repeated.
            Made[id] = grey;
            if (grey != null) Ours.Add(grey.GetInstanceID());
            return grey;
        }

        /// <summary>
        /// Brightness of one pixel as a single grey number between 0 and 1.
        ///
        /// Weighted the way the eye weights colour (0.299 / 0.587 / 0.114, the
        /// usual Rec.601 luma) so that a red or orange pixel comes out lighter
        /// than a blue one of the same brightness.
        /// </summary>
        internal static float Luma(Color32 one)
        {
            return (0.299f * one.r + 0.587f * one.g + 0.114f * one.b) / 255f;
        }

        /// <summary>
        /// The lift to give a grey texture with this brightest pixel: enough to
        /// put the brightest pixel at <see cref="Top"/>, but never more than
        /// <see cref="MostLift"/>. A texture that is all but black is left as it is.
        /// </summary>
        internal static float Lift(float brightest)
        {
            // At or below 0.001 the division would give a huge lift (0.9 / 0.0005 is 1800), and
            // even with the cap it would only brighten noise, so the texture is left at 1.
            if (brightest <= 0.001f) return 1f;
            // Example: brightest 0.6 gives 0.9 / 0.6 = 1.5; brightest 0.2 would give 4.5 but is
            // capped at 2.5. A texture already brighter than Top gets a lift below 1 and is
            // darkened to reach it.
            return Mathf.Min(MostLift, Top / brightest);
        }

        private static Texture2D Build(Texture tex)
        {
            // The active render target is remembered here and put back in the finally block, so
            // whatever the caller had drawing to is never left pointed at the temporary target,
            // even when the build throws.
            var was = RenderTexture.active;
            RenderTexture temp = null;
            Texture2D read = null;
            try
            {
                // Clamping each side on its own does not keep the aspect ratio: a 2048 by 1024
                // source becomes 512 by 512, and a 300 by 100 one stays 300 by 100. Both values
                // are at least 1, so the temporary target always has a size.
                var w = Mathf.Clamp(tex.width, 1, Side);
                var h = Mathf.Clamp(tex.height, 1, Side);

                // Drawn into a temporary target at the new size and read back
                // from there, since the source need not be readable. The
                // original import is untouched by all of this.
                temp = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                Graphics.Blit(tex, temp);
                RenderTexture.active = temp;

                read = new Texture2D(w, h, TextureFormat.RGBA32, false);
                read.ReadPixels(new Rect(0, 0, w, h), 0, 0, false);
                var pixels = read.GetPixels32();

                var brightest = 0f;
                for (var i = 0; i < pixels.Length; i++)
                {
                    // Only pixels with alpha above 8 count towards the brightest, but every pixel,
                    // transparent or not, is greyed and lifted below.
                    if (pixels[i].a <= 8) continue;     // transparent edges carry no colour
                    brightest = Mathf.Max(brightest, Luma(pixels[i]));
                }
                var lift = Lift(brightest);

                for (var i = 0; i < pixels.Length; i++)
                {
                    // Luma is measured on the pixel's own colour, then scaled by the lift. With
                    // the brightest pixel at 0.3 the lift is 2.5 (0.9 / 0.3 would be 3), so a
                    // pixel of luma 0.2 becomes round(0.2 * 2.5 * 255) = 128. The clamp keeps any
                    // overshoot inside a byte.
                    var v = (byte)Mathf.Clamp(Mathf.RoundToInt(Luma(pixels[i]) * lift * 255f), 0, 255);
                    // Alpha is carried over unchanged so cut-out edges keep their shape.
                    pixels[i] = new Color32(v, v, v, pixels[i].a);
                }

                var grey = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = tex.name + "_MPGrey" };
                grey.wrapMode = tex.wrapMode;
                grey.filterMode = tex.filterMode;
                grey.SetPixels32(pixels);
                // Mips are built from the greyed pixels, then the CPU copy is dropped, so the
                // result cannot be read back with GetPixels later.
                grey.Apply(true, true);
                return grey;
            }
            catch (Exception e)
            {
                // Leaving the texture alone means the look keeps the game's own
                // colours, which is wrong but survivable - so it is worth a
                // single line, not one each.
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Log.LogWarning("A recoloured legendary look could not grey its texture, so it keeps the game's colours. This is only logged once. " + e.Message);
                }
                return null;
            }
            finally
            {
                RenderTexture.active = was;
                if (temp != null) RenderTexture.ReleaseTemporary(temp);
                // The readback texture only lives for this build; the grey copy that is returned
                // is a separate texture.
                if (read != null) UnityEngine.Object.DestroyImmediate(read);
            }
        }

        private static bool _warned;
    }
}
