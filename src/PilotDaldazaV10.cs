/*
 * Builds a photo test suite for the Daldaza v10 kit and registers it with TestPilot; a run goes
 * through All and then Restore. Ready lands and clears the player, fixes the time of day, raises
 * quality settings, hides grass and sets hair and skin. All then photographs the vanilla Ask set
 * and the kit through Views, Close, Stand, Draw, Run and Poses, and finally at day and dusk. Snap
 * takes every picture: it places the camera, hides effects and anything in the way, renders at
 * double size, saves a PNG and puts the camera state back. The static fields keep the original
 * settings, marked by null or -1 until captured, so that Restore can put them back afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Puts the Daldaza v10 kit on the character beside the vanilla ash set and
    /// photographs it at golden hour, in daylight and at dusk.
    /// </summary>
    internal static class PilotDaldazaV10
    {
        /// <summary>
        /// Key for the suite in TestPilot.Suites and the name passed to each t.Run. The shot folder
        /// built in Dir has its own literal prefix and does not read this constant.
        /// </summary>
        private const string S = "lyfv10";
        /// <summary>
        /// Size of each saved PNG. Snap renders at twice these sizes (5120x2880) and scales the
        /// picture down to this size before saving.
        /// </summary>
        private const int Wide = 2560, High = 1440;
        /// <summary>
        /// Values written to EnvMan.m_debugTime by Time. Ready and All use golden hour; the day and
        /// dusk values are used near the end of All.
        /// </summary>
        private const float GoldenAt = 0.66f, DayAt = 0.52f, DuskAt = 0.73f;

        /// <summary>
        /// Kit item names. All gives each one, sets it with LegendGrowth and LegendWaking, and
        /// equips it, counting the successes in pieces_worn.
        /// </summary>
        private static readonly string[] Wear =
        {
            "MP_Vault_Helm11", "MP_Vault_Chest11", "MP_Vault_Legs11", "MP_Vault_Cape11"
        };

        /// <summary>
        /// Vanilla set, in the order helmet, chest, legs, cape. Stand indexes this array by
        /// position (0 to 3) for its slots, so reordering it puts items in the wrong slots.
        /// </summary>
        private static readonly string[] Ask =
        {
            "HelmetAshlandsMediumHood", "ArmorAshlandsMediumChest",
            "ArmorAshlandsMediumlegs", "CapeAsh"
        };

        /// <summary>
        /// Child transform names that Check expects to find active under the player after the kit
        /// is equipped. A name that is missing or inactive fails the check.
        /// </summary>
        private static readonly string[] Parts =
        {
            "MP_LegendModel_Daldaza_V10ChestSpine2",
            "MP_LegendModel_Daldaza_V10ChestLeftForeArm",
            "MP_LegendModel_Daldaza_V10ChestRightForeArm",
            "MP_LegendModel_Daldaza_V10LegsHips",
            "MP_LegendModel_Daldaza_V10LegsLeftLeg",
            "MP_LegendModel_Daldaza_V10LegsRightLeg",
            "MP_LegendModel_Daldaza_V10CapeSpine2"
        };

        /// <summary>
        /// Transform name whose own or child SkinnedMeshRenderer Check inspects for bones and a
        /// root bone.
        /// </summary>
        private const string Skin = "MP_LegendModel_Daldaza_V10CoatSkin";
        private const string Crest = "MP_LegendModel_Daldaza_V10HelmHeadHelm";
        /// <summary>
        /// World position that Ready teleports to before any picture is taken.
        /// </summary>
        private static readonly Vector3 SunSpot = new Vector3(420f, 39f, 303f);
        /// <summary>
        /// Armour stand made by Stand. HideBetween leaves its renderers alone, Pair and Measure
        /// show and measure it, and Restore destroys it.
        /// </summary>
        private static GameObject _stand;
        /// <summary>
        /// Original hair and beard items. Null means not captured yet; Ready stores "" in place of
        /// null so the capture runs only once.
        /// </summary>
        private static string _hair, _beard;
        /// <summary>
        /// Original hair colour. An x below zero marks it as not captured, because a real colour
        /// has no negative channel.
        /// </summary>
        private static Vector3 _hairTone = new Vector3(-1f, 0f, 0f);
        private static Vector3 _skinWas = Vector3.one;
        /// <summary>
        /// _skinSet records that All changed the skin colour, so Restore puts _skinWas back only in
        /// that case.
        /// </summary>
        private static bool _skinSet, _streaming;
        /// <summary>
        /// Originals saved by NoGrass and Quality, with -1 meaning not saved. Because they are
        /// saved only once, a second Ready cannot overwrite them with values that were already
        /// raised.
        /// </summary>
        private static float _grass = -1f, _shadow = -1f, _lod = -1f;
        private static int _mips = -1;
        /// <summary>
        /// Grass instance renderers switched off by HideGrass. Restore switches them on again and
        /// empties the list.
        /// </summary>
        private static readonly List<Behaviour> _grassOff = new List<Behaviour>();
        /// <summary>
        /// Original _Glossiness for each body material that Matte has touched. Keyed by material so
        /// each one is saved only once.
        /// </summary>
        private static readonly Dictionary<Material, float> _glossWas = new Dictionary<Material, float>();

        /// <summary>
        /// Stores Suite under the key S, replacing any suite already registered under that key.
        /// </summary>
        internal static void Register()
        {
            TestPilot.Suites[S] = Suite;
        }

        /// <summary>
        /// Waits three seconds, then runs the photo pass and after it the restore step as separate
        /// TestPilot runs, each with its own description and number.
        /// </summary>
        private static IEnumerator Suite(TestPilot t)
        {
            yield return new WaitForSeconds(3f);
            yield return t.Run(S, "Daldaza v10 kit on the character beside vanilla Ask: parts on their bones, views at golden hour, day and dusk, draw, run, close ups, poses",
                c => All(c), 900f);
            yield return t.Run(S, "put the character back", c => Restore(c), 30f);
        }

        /// <summary>
        /// Called by every Snap. Directory.CreateDirectory does nothing if the folder already
        /// exists, so the repeated calls are harmless.
        /// </summary>
        private static string Dir()
        {
            var d = Path.Combine(PilotDev5.ShotDir(), "lyfv10_" + TestPilot.Instance.Tag);
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>
        /// Fixes the time of day through EnvMan's debug time and forces the Clear environment, so
        /// the light does not drift between pictures. Does nothing if there is no EnvMan. Restore
        /// turns debug time off and clears the forced environment.
        /// </summary>
        private static void Time(float at)
        {
            if (EnvMan.instance != null)
            {
                EnvMan.instance.m_debugTimeOfDay = true;
                EnvMan.instance.m_debugTime = at;
                EnvMan.instance.SetForceEnvironment("Clear");
            }
        }

        /// <summary>Full shadows, full texture detail, everything drawn</summary>
        private static void Quality()
        {
            // The originals are saved before the first change. Mathf.Max only ever raises the
            // values: a shadow distance of 40 becomes 80, while one of 150 stays 150.
            if (_shadow < 0f) { _shadow = QualitySettings.shadowDistance; _lod = QualitySettings.lodBias; }
            if (_mips < 0) { _mips = QualitySettings.globalTextureMipmapLimit; _streaming = QualitySettings.streamingMipmapsActive; }
            QualitySettings.globalTextureMipmapLimit = 0;
            QualitySettings.streamingMipmapsActive = false;
            QualitySettings.shadowDistance = Mathf.Max(QualitySettings.shadowDistance, 80f);
            QualitySettings.shadowResolution = UnityEngine.ShadowResolution.VeryHigh;
            QualitySettings.lodBias = Mathf.Max(QualitySettings.lodBias, 4f);
            QualitySettings.anisotropicFiltering = AnisotropicFiltering.ForceEnable;
            if (CameraEffects.instance != null)
            {
                // Motion blur is turned off through a private SetMotionBlur(bool) call made by
                // reflection.
                Traverse.Create(CameraEffects.instance).Method("SetMotionBlur", new Type[] { typeof(bool) })
                    .GetValue(new object[] { false });
            }
        }

        /// <summary>Grass off until the character is put back.</summary>
        private static void NoGrass()
        {
            // Does nothing when there is no ClutterSystem, and then grass is not hidden at all.
            var cs = ClutterSystem.instance;
            if (cs == null) return;
            if (_grass < 0f) _grass = cs.m_amountScale;
            cs.m_amountScale = 0f;
            // The private m_forceRebuild flag is set so that the zero amount takes effect, and
            // HideGrass then turns off the instance renderers that are already drawn.
            Traverse.Create(cs).Field("m_forceRebuild").SetValue(true);
            HideGrass();
        }

        /// <summary>
        /// Snap calls this again before each shot, so grass renderers enabled since the last call
        /// are caught too. Only enabled renderers are added, so a renderer already in _grassOff is
        /// not added twice.
        /// </summary>
        private static void HideGrass()
        {
            foreach (var ir in UnityEngine.Object.FindObjectsOfType<InstanceRenderer>())
            {
                if (ir.enabled) { ir.enabled = false; _grassOff.Add(ir); }
            }
        }

        /// <summary>
        /// Hides the small renderers that stand between the camera and the player,
        /// and returns them so they can be shown again.
        /// </summary>
        private static List<Renderer> HideBetween(Vector3 from, Vector3 to, Player p)
        {
            // Samples 25 points along the line from the camera toward the target and stops 0.5 m
            // short of it, so geometry at the player's own spot is not counted. A renderer is
            // hidden when its bounds lie within 0.3 m of any sample. Example: at 4.2 m the samples
            // fall (4.2 - 0.5) / 24, about 0.154 m, apart.
            var hidden = new List<Renderer>();
            var way = to - from;
            float len = way.magnitude;
            // If camera and target are almost at the same point there is no line to test, and
            // nothing is hidden.
            if (len < 0.01f) return hidden;
            var kit = _stand != null ? _stand.transform : null;
            foreach (var r in UnityEngine.Object.FindObjectsOfType<Renderer>())
            {
                // Particles, the player's own parts, the stand, anything wider than 8 m in x or z,
                // and terrain under a Heightmap are left drawn. Only small props in the way are
                // hidden.
                if (!r.enabled || r is ParticleSystemRenderer) continue;
                if (r.transform.IsChildOf(p.transform)) continue;
                if (kit != null && r.transform.IsChildOf(kit)) continue;
                var b = r.bounds;
                if (b.size.x > 8f || b.size.z > 8f) continue;
                if (r.GetComponentInParent<Heightmap>() != null) continue;
                bool across = false;
                for (int i = 0; i <= 24 && !across; i++)
                {
                    var at = from + way / len * (i / 24f * Mathf.Max(0f, len - 0.5f));
                    if (b.SqrDistance(at) < 0.3f * 0.3f) across = true;
                }
                if (!across) continue;
                r.enabled = false;
                hidden.Add(r);
            }
            // The caller owns the returned list; Snap re-enables the renderers in its finally
            // block.
            return hidden;
        }

        /// <summary>
        /// Renders the camera's view small, with the given renderers drawn only as
        /// shadows, and reads the pixels back.
        /// </summary>
        private static Color32[] Small(Camera cam, List<Renderer> hide)
        {
            // Renderers passed in are switched to ShadowsOnly for this one render, so they vanish
            // from view but still cast their shadows. Their previous modes are kept in the same
            // order and restored by index in the finally block.
            var set = hide ?? new List<Renderer>();
            var was = new List<UnityEngine.Rendering.ShadowCastingMode>();
            foreach (var r in set) { was.Add(r.shadowCastingMode); r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly; }
            // The view is rendered into a 480x270 temporary texture and read back as 129600
            // pixels. Both Masked renders use this same size, so their arrays line up pixel for
            // pixel.
            var rt = RenderTexture.GetTemporary(480, 270, 24);
            var target = cam.targetTexture;
            var active = RenderTexture.active;
            var tex = new Texture2D(480, 270, TextureFormat.RGB24, false);
            try
            {
                cam.targetTexture = rt;
                cam.Render();
                RenderTexture.active = rt;
                tex.ReadPixels(new Rect(0, 0, 480, 270), 0, 0);
                return tex.GetPixels32();
            }
            finally
            {
                // The camera target, the active render texture and the shadow modes are put back
                // even if the render or read throws. Renderers destroyed in the meantime are
                // skipped.
                cam.targetTexture = target;
                RenderTexture.active = active;
                RenderTexture.ReleaseTemporary(rt);
                UnityEngine.Object.Destroy(tex);
                for (int i = 0; i < set.Count; i++)
                {
                    if (set[i] != null) set[i].shadowCastingMode = was[i];
                }
            }
        }

        /// <summary>
        /// Enabled renderers under the root, without particle, trail and line renderers. An empty
        /// list comes back for a null root.
        /// </summary>
        private static List<Renderer> Shown(GameObject root)
        {
            var list = new List<Renderer>();
            if (root == null) return list;
            foreach (var r in root.GetComponentsInChildren<Renderer>())
            {
                if (!r.enabled) continue;
                if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
                list.Add(r);
            }
            return list;
        }

        /// <summary>
        /// Renders again with the target hidden and compares it with the full render. A pixel
        /// counts as part of the target when its r+g+b difference exceeds 30; for example
        /// (200,180,160) against (100,100,100) differs by 240 and counts. The counted pixels are
        /// averaged from the full render, and luminance uses the 0.2126, 0.7152 and 0.0722 weights.
        /// If no pixel differs the result is "none".
        /// </summary>
        private static string Masked(Camera cam, List<Renderer> target, Color32[] all)
        {
            var one = Small(cam, target);
            double r = 0, g = 0, b = 0; int n = 0;
            for (int i = 0; i < all.Length; i++)
            {
                int d = Mathf.Abs(all[i].r - one[i].r) + Mathf.Abs(all[i].g - one[i].g) + Mathf.Abs(all[i].b - one[i].b);
                if (d <= 30) continue;
                r += all[i].r; g += all[i].g; b += all[i].b; n++;
            }
            if (n == 0) return "none";
            double lum = 0.2126 * r / n + 0.7152 * g / n + 0.0722 * b / n;
            // Invariant culture keeps the decimal point the same whatever the machine's locale is.
            return "lum " + lum.ToString("0.0", CultureInfo.InvariantCulture)
                + " rgb " + (r / n).ToString("0", CultureInfo.InvariantCulture) + ","
                + (g / n).ToString("0", CultureInfo.InvariantCulture) + ","
                + (b / n).ToString("0", CultureInfo.InvariantCulture) + " px " + n;
        }

        /// <summary>How bright the kit and the stand come out in the camera's view.</summary>
        private static void Measure(TestPilot.Check c, Player p, string tag)
        {
            // Runs right after a Snap. GameCamera is still disabled at that point, so the camera
            // stays where Snap put it, and both renders here are made without a yield between
            // them.
            var cam = GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : Camera.main;
            if (cam == null) return;
            var all = Small(cam, null);
            c.Put("measure_" + tag + "_kit", Masked(cam, Shown(p.gameObject), all));
            // The kit and the stand are measured against the same full render, so their numbers
            // come from one view.
            if (_stand != null) c.Put("measure_" + tag + "_ask", Masked(cam, Shown(_stand), all));
        }

        /// <summary>Drops the emission of every part on the player, and returns what it was.</summary>
        private static List<KeyValuePair<Material, Color>> GlowOff(Player p)
        {
            // Clears each renderer's property block first, so that only the material colour drives
            // emission in the glow-off shot. The shared materials themselves are changed, so every
            // renderer using them goes dark too.
            var back = new List<KeyValuePair<Material, Color>>();
            foreach (var r in Shown(p.gameObject))
            {
                r.SetPropertyBlock(null);
                foreach (var m in r.sharedMaterials)
                {
                    // The Any check stops a material used on several renderers from being saved
                    // twice; a second save would record black as its original colour.
                    if (m == null || !m.HasProperty("_EmissionColor") || back.Any(kv => kv.Key == m)) continue;
                    back.Add(new KeyValuePair<Material, Color>(m, m.GetColor("_EmissionColor")));
                    m.SetColor("_EmissionColor", Color.black);
                }
            }
            return back;
        }

        /// <summary>
        /// Puts back only the material emission colours saved by GlowOff, and skips materials that
        /// have been destroyed.
        /// </summary>
        private static void GlowBack(List<KeyValuePair<Material, Color>> saved)
        {
            foreach (var kv in saved)
            {
                if (kv.Key != null) kv.Key.SetColor("_EmissionColor", kv.Value);
            }
        }

        /// <summary>The player beside the stand, with the glow on and then off.</summary>
        private static IEnumerator Pair(TestPilot.Check c, Player p, string tag)
        {
            // Stand hides the stand at its end; the dusk pair shows it again for these shots and
            // hides it afterwards. If Stand made no stand, the shots are taken without one.
            bool hid = _stand != null && !_stand.activeSelf;
            if (hid) _stand.SetActive(true);
            Face(p, Sun(p));
            yield return new WaitForSeconds(1.2f);
            // The shift of -0.65 m along the player's local x moves the aim halfway toward the
            // stand, which Stand places 1.3 m to the player's left. This frames both figures.
            yield return Snap(c, tag + "_side_by_side", p, 15f, 5f, 0.3f, 1f, 32f, new Vector3(-0.65f, 0f, 0f));
            Measure(c, p, tag + "_on");
            var saved = GlowOff(p);
            // One frame is waited so the black emission is drawn before the second shot.
            yield return null;
            yield return Snap(c, tag + "_side_by_side_glow_off", p, 15f, 5f, 0.3f, 1f, 32f, new Vector3(-0.65f, 0f, 0f));
            Measure(c, p, tag + "_off");
            c.Put("glow_off_" + tag, saved.Count + " materials");
            GlowBack(saved);
            if (hid) _stand.SetActive(false);
            yield return null;
        }

        private static void Quiet()
        {
            // VaultWorn's private _wornAt is set 100000 seconds past the current time; Restore
            // sets it back to 0.
            Traverse.Create(typeof(VaultWorn)).Field("_wornAt").SetValue(UnityEngine.Time.time + 100000f);
        }

        /// <summary>Horizontal way to the sun, so the shadow lands behind the figure.</summary>
        private static Vector3 Sun(Player p)
        {
            // The vertical part is dropped. If almost nothing is left (squared length of 0.001 or
            // less, a horizontal part under about 0.032), the player's own forward is used
            // instead.
            Vector3 s = PilotKitMeter.SunWay();
            s.y = 0f;
            return s.sqrMagnitude > 0.001f ? s.normalized : p.transform.forward;
        }

        /// <summary>
        /// Turns the player toward a point one unit along the given way, aims through PilotKit, and
        /// stops any sliding by zeroing the rigidbody velocity.
        /// </summary>
        private static void Face(Player p, Vector3 way)
        {
            PilotDev5.Face(p, p.transform.position + way);
            PilotKit.Aim(way);
            var rb = p.GetComponent<Rigidbody>();
            if (rb != null) rb.velocity = Vector3.zero;
        }

        /// <summary>
        /// Hold and Keep switch the PlayerController off while they feed controls and switch it on
        /// again afterwards; Poses does the same around the dodges.
        /// </summary>
        private static void Hand(Player p, bool on)
        {
            var pc = p.GetComponent<PlayerController>();
            if (pc != null) pc.enabled = on;
        }

        private static void Still(Player p)
        {
            // Zero movement with every button flag off, which ends a held attack or a run.
            p.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
        }

        /// <summary>
        /// Takes the gloss off the body material while the character is
        /// photographed. Called with null, puts the saved gloss back.
        /// </summary>
        private static void Matte(Player p)
        {
            // Restore calls this with null. All saved gloss values are then written back and the
            // map is emptied, so a later call starts fresh.
            if (p == null)
            {
                foreach (var kv in _glossWas)
                {
                    if (kv.Key != null) kv.Key.SetFloat("_Glossiness", kv.Value);
                }
                _glossWas.Clear();
                return;
            }
            // Only the renderer at Visual/body is touched. If it is missing, or its material has
            // no _Glossiness, nothing happens.
            var body = p.transform.Find("Visual/body");
            var r = body != null ? body.GetComponent<Renderer>() : null;
            var m = r != null ? r.sharedMaterial : null;
            if (m == null || !m.HasProperty("_Glossiness")) return;
            // Snap calls this before every shot, so the original is recorded only the first time
            // and the later calls just set 0.04 again.
            if (!_glossWas.ContainsKey(m)) _glossWas[m] = m.GetFloat("_Glossiness");
            m.SetFloat("_Glossiness", 0.04f);
        }

        /// <summary>
        /// Turns the character to a heading and holds it there for some frames,
        /// so the next shot does not land on the old heading.
        /// </summary>
        private static IEnumerator Turn(TestPilot.Check c, Player p, Vector3 way, string tag)
        {
            // The heading is written on 15 straight frames to the transform, the rigidbody, the
            // private m_lookYaw, the look direction and the network ZDO. Writing it to each one
            // stops any of them from turning the character back.
            way.y = 0f;
            way.Normalize();
            var look = Quaternion.LookRotation(way);
            var body = p.GetComponent<Rigidbody>();
            var view = p.GetComponent<ZNetView>();
            for (int i = 0; i < 15; i++)
            {
                p.transform.rotation = look;
                if (body != null) { body.rotation = look; body.velocity = Vector3.zero; body.angularVelocity = Vector3.zero; }
                Traverse.Create(p).Field("m_lookYaw").SetValue(look);
                p.SetLookDir(way, 0f);
                if (view != null && view.IsValid() && view.GetZDO() != null) view.GetZDO().SetRotation(look);
                yield return null;
            }
            // After the extra 0.4 s the heading is logged: its angle from the target, and its dot
            // with the sun, which is 1 when the character faces the sun and -1 when it faces away.
            yield return new WaitForSeconds(0.4f);
            var got = p.transform.forward;
            got.y = 0f;
            c.Put("heading_" + tag, "off by " + Vector3.Angle(got, way).ToString("0.0", CultureInfo.InvariantCulture)
                + " deg, facing the sun " + Vector3.Dot(got.normalized, Sun(p)).ToString("0.00", CultureInfo.InvariantCulture));
        }

        /// <summary>Every renderer on the player that hangs under something named like a cape.</summary>
        private static List<Renderer> Capes(Player p)
        {
            var list = new List<Renderer>();
            foreach (var r in p.GetComponentsInChildren<Renderer>())
            {
                // Walks up from each renderer to just below the player root. Any ancestor whose
                // name contains "cape", in any case, takes the renderer, and the break adds it
                // only once.
                for (var t = r.transform; t != null && t != p.transform; t = t.parent)
                {
                    if (t.name.IndexOf("cape", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    list.Add(r);
                    break;
                }
            }
            return list;
        }

        /// <summary>Name, size and whether the texture is streaming at all</summary>
        private static string Tex(Material m, string key)
        {
            // Returns null when the material has no such slot, so Dump leaves the key out; an
            // empty slot gives "=none". Texture2D values also report their mip count, and the
            // loaded level when they stream.
            if (!m.HasProperty(key)) return null;
            var t = m.GetTexture(key);
            if (t == null) return key + "=none";
            string stream = "";
            var t2 = t as Texture2D;
            if (t2 != null) stream = " mips " + t2.mipmapCount + (t2.streamingMipmaps ? " streamed at " + t2.loadedMipmapLevel : "");
            return key + "=" + t.name + " " + t.width + "x" + t.height + " " + t.filterMode + stream;
        }

        /// <summary>
        /// Every part the character is made of, what mesh it has, and which
        /// textures and values its materials carry.
        /// </summary>
        private static void Dump(TestPilot.Check c, Player p)
        {
            // Logs the mip limit and streaming as they stand, so Dump shows whether Quality took
            // effect.
            c.Put("dump_quality", "mip limit " + QualitySettings.globalTextureMipmapLimit + ", streaming " + QualitySettings.streamingMipmapsActive);
            string[] maps = { "_MainTex", "_ChestTex", "_ChestBumpMap", "_ChestMetal", "_LegsTex", "_LegsBumpMap", "_LegsMetal", "_BumpMap", "_MetallicGlossMap", "_EmissionMap" };
            string[] nums = { "_Glossiness", "_GlossMapScale", "_Metallic", "_MetalGloss", "_Cutoff" };
            int i = 0;
            // The true argument includes inactive objects, so hidden parts are listed too and
            // marked "(hidden)". Particle, trail and line renderers are skipped.
            foreach (var r in p.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
                var smr = r as SkinnedMeshRenderer;
                var mesh = (smr != null ? (Mesh)smr.sharedMesh : (Mesh)r.GetComponent<MeshFilter>()?.sharedMesh);
                var bits = new List<string>();
                string name = r.name;
                // The path is built from parent names up to, but not including, the player root.
                for (var t = r.transform.parent; t != null && t != p.transform; t = t.parent) name = t.name + "/" + name;
                bits.Add(name + (r.enabled && r.gameObject.activeInHierarchy ? "" : " (hidden)"));
                bits.Add("mesh " + (mesh != null ? mesh.name + " sub " + mesh.subMeshCount : "none"));
                foreach (var m in r.sharedMaterials)
                {
                    if (m == null) { bits.Add("material none"); continue; }
                    var line = new List<string> { m.name + " [" + m.shader.name + "]" };
                    foreach (var k in maps) { var v = Tex(m, k); if (v != null) line.Add(v); }
                    foreach (var k in nums) if (m.HasProperty(k)) line.Add(k + "=" + m.GetFloat(k).ToString("0.00", CultureInfo.InvariantCulture));
                    bits.Add(string.Join(", ", line.ToArray()));
                }
                // Entries are keyed dump_00, dump_01 and on, so they sort in hierarchy order; from
                // 100 on the number has three digits.
                c.Put("dump_" + (i++).ToString("00"), string.Join(" | ", bits.ToArray()));
            }
        }

        /// <summary>
        /// Puts the camera around the player, renders at twice 2560x1440, scales
        /// the picture down and saves it as a PNG.
        /// </summary>
        private static IEnumerator Snap(TestPilot.Check c, string name, Player p, float turn, float far, float up, float lift,
            float fov = 32f, Vector3 shift = default(Vector3), bool tele = true)
        {
            // Nothing is taken without a camera and a player. GameCamera stays disabled and the
            // HUD hidden after the shot; only Restore turns them back on.
            var cam = GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : Camera.main;
            if (cam == null || p == null) yield break;
            if (GameCamera.instance != null) GameCamera.instance.enabled = false;
            if (Hud.instance != null) Hud.instance.gameObject.SetActive(false);
            // Projectiles in flight are destroyed, and trails are cleared, so neither shows in the
            // picture.
            foreach (var pr in UnityEngine.Object.FindObjectsOfType<Projectile>())
                UnityEngine.Object.Destroy(pr.gameObject);
            Matte(p);
            var fx = new List<Renderer>();
            foreach (var tr in UnityEngine.Object.FindObjectsOfType<TrailRenderer>()) tr.Clear();
            // Effect renderers that do not belong to the player are hidden for the shot and
            // switched on again in the finally block.
            foreach (var r in UnityEngine.Object.FindObjectsOfType<Renderer>())
            {
                if (!r.enabled) continue;
                if (!(r is TrailRenderer || r is LineRenderer || r is ParticleSystemRenderer)) continue;
                if (r.transform.IsChildOf(p.transform)) continue;
                r.enabled = false;
                fx.Add(r);
            }
            // Closer than 3.2 m the camera is pulled back to 3.2 m and the lens
            // narrowed, so the framing stays the same.
            if (tele && far < 3.2f)
            {
                // Keeps the half height of the view at the aim point the same and scales the
                // camera's rise in proportion. Example: far 1.1 and fov 34 give a half height of
                // 1.1 x tan 17°, about 0.336. The rise goes from 0.05 to about 0.145, and the fov
                // becomes 2 x atan(0.336 / 3.2), about 12°.
                float field = far * Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad);
                up *= 3.2f / far;
                far = 3.2f;
                fov = 2f * Mathf.Atan(field / far) * Mathf.Rad2Deg;
            }
            float fovWas = cam.fieldOfView;
            cam.fieldOfView = fov;
            // The camera is placed again on five frames, so it follows the character while its
            // pose settles. turn is measured from the player's yaw: 0 puts the camera in front and
            // 180 behind. The camera is kept at least 0.25 m above the ground.
            for (int k = 0; k < 5; k++)
            {
                var look = p.transform.position + Vector3.up * lift + p.transform.rotation * shift;
                var way = Quaternion.Euler(0f, turn + p.transform.eulerAngles.y, 0f) * Vector3.forward;
                var pos = look + way * far + Vector3.up * up;
                float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(pos) : pos.y - 2f;
                if (pos.y < ground + 0.25f) pos.y = ground + 0.25f;
                cam.transform.position = pos;
                cam.transform.LookAt(look);
                yield return null;
            }
            var heading = cam.transform.forward;
            heading.y = 0f;
            // A negative dot means the camera looks away from the sun, so the sun is behind it and
            // lights the side being photographed.
            float lit = Vector3.Dot(heading.normalized, Sun(p));
            c.Put("light_" + name, (lit < 0f ? "sun behind camera " : "sun ahead of camera ") + lit.ToString("0.00", CultureInfo.InvariantCulture));
            HideGrass();
            // Objects between the camera and the aim point are hidden just before the render. The
            // end-of-frame wait lets the changes settle first.
            var hidden = HideBetween(cam.transform.position, p.transform.position + Vector3.up * lift + p.transform.rotation * shift, p);
            yield return null;
            yield return new WaitForEndOfFrame();
            var file = Path.Combine(Dir(), name + ".png");
            var big = new RenderTexture(Wide * 2, High * 2, 24, RenderTextureFormat.ARGB32);
            var out2 = new RenderTexture(Wide, High, 0, RenderTextureFormat.ARGB32);
            var target = cam.targetTexture;
            var active = RenderTexture.active;
            Texture2D tex = null;
            try
            {
                // Renders at 5120x2880 with a depth buffer and blits down to 2560x1440. The
                // camera's own target is put back right after the render.
                cam.targetTexture = big;
                cam.Render();
                cam.targetTexture = target;
                Graphics.Blit(big, out2);
                RenderTexture.active = out2;
                tex = new Texture2D(Wide, High, TextureFormat.RGB24, false);
                tex.ReadPixels(new Rect(0, 0, Wide, High), 0, 0);
                tex.Apply(false);
                File.WriteAllBytes(file, tex.EncodeToPNG());
                c.Put("shot_" + name, file);
            }
            catch (Exception ex) { c.Put("shot_failed_" + name, ex.Message); }
            finally
            {
                cam.targetTexture = target;
                RenderTexture.active = active;
                out2.Release(); UnityEngine.Object.Destroy(out2);
                big.Release(); UnityEngine.Object.Destroy(big);
                if (tex != null) UnityEngine.Object.Destroy(tex);
                cam.fieldOfView = fovWas;
                foreach (var r in hidden)
                {
                    if (r != null) r.enabled = true;
                }
                foreach (var r in fx)
                {
                    if (r != null) r.enabled = true;
                }
            }
        }

        /// <summary>One character, one way to the sun, so the pictures do not disagree with each other.</summary>
        private static IEnumerator Views(TestPilot.Check c, string tag, Player p)
        {
            // Faces the sun before the first three shots, so those show the lit front and side.
            Face(p, Sun(p));
            yield return new WaitForSeconds(0.8f);
            yield return Snap(c, tag + "_three", p, 35f, 4.2f, 0.25f, 1f);
            yield return Snap(c, tag + "_front", p, 0f, 4.2f, 0.25f, 1f);
            yield return Snap(c, tag + "_side", p, 90f, 4.2f, 0.25f, 1f);
            // To photograph the back the character first turns away from the sun. The 180° camera
            // then sits on the sun side, so the back is lit; afterwards the character turns to
            // face the sun again.
            yield return Turn(c, p, -Sun(p), tag + "_back");
            yield return Snap(c, tag + "_back", p, 180f, 4.2f, 0.25f, 1f);
            yield return Turn(c, p, Sun(p), tag + "_front_again");
        }

        private static IEnumerator Ready(TestPilot.Check c)
        {
            // Order matters: time of day is set before the teleport, and the area is cleared,
            // grass hidden and quality raised only after arriving.
            yield return PilotDev5.OnLand(c);
            var p = PilotKit.Me;
            p.SetGodMode(true);
            p.UnequipAllItems();
            PilotKit.ClearBag();
            Time(GoldenAt);
            yield return PilotDev5.TeleportNear(SunSpot, c, 0f);
            PilotDev5.ClearAround(p.transform.position, 30f, p);
            PilotDev5.ClearGrowth(p.transform.position, 20f);
            NoGrass();
            Quality();
            c.Put("mip_limit", QualitySettings.globalTextureMipmapLimit);
            c.Put("streaming", QualitySettings.streamingMipmapsActive);
            var h = Traverse.Create(p);
            // Hair and beard are read through private fields and saved only once. A missing value
            // is stored as "" so the null check does not run the capture again.
            if (_hair == null) { _hair = h.Field("m_hairItem").GetValue<string>() ?? ""; _beard = h.Field("m_beardItem").GetValue<string>() ?? ""; }
            p.SetHair("Hair11");
            p.SetBeard("Beard9");
            // The hair colour is saved only while _hairTone.x is still negative, that is, on the
            // first call.
            if (_hairTone.x < 0f) _hairTone = p.GetHairColor();
            p.SetHairColor(new Vector3(0.36f, 0.29f, 0.22f));
            Quiet();
            // Waits four seconds before the position is logged and any picture is taken.
            yield return new WaitForSeconds(4f);
            c.Put("stand_at", p.transform.position.ToString("F1"));
        }

        /// <summary>
        /// How tall the player is standing, from the top of the head to the feet.
        /// </summary>
        private static float Height(Player p)
        {
            // Combines the bounds of enabled renderers, leaving out particles and anything under
            // an ItemDrop. The result is the top minus the feet: bounds top 31.92 with the player
            // at y 30.00 gives 1.920, and 0 when there are no renderers.
            var b = new Bounds();
            bool any = false;
            foreach (var r in p.GetComponentsInChildren<Renderer>())
            {
                if (r is ParticleSystemRenderer || !r.enabled) continue;
                if (r.GetComponentInParent<ItemDrop>() != null) continue;
                if (!any) { b = r.bounds; any = true; }
                else b.Encapsulate(r.bounds);
            }
            return any ? b.max.y - p.transform.position.y : 0f;
        }

        private static IEnumerator All(TestPilot.Check c)
        {
            // Ready runs first, then gear is removed and the character faces the sun before the
            // bare-face shots.
            yield return Ready(c);
            var p = PilotKit.Me;
            p.UnequipAllItems();
            Face(p, Sun(p));
            yield return new WaitForSeconds(1.5f);

            // Bare face, before anything is put on, with the character's own skin
            // and then with a darker one.
            _skinWas = Traverse.Create(p).Field("m_skinColor").GetValue<Vector3>();
            // The skin colour was read through the private m_skinColor field before any change.
            // Restore puts it back once _skinSet is true.
            c.Put("skin_was", _skinWas.ToString("F2"));
            Lights(c, p, "bare");
            // At 1.1 m the shot is under 3.2 m, so Snap pulls the camera back and narrows the
            // lens, as worked out in Snap.
            yield return Snap(c, "check_bare_face", p, 20f, 1.1f, 0.05f, 1.7f, 34f);
            p.SetSkinColor(new Vector3(0.62f, 0.50f, 0.42f));
            _skinSet = true;
            yield return new WaitForSeconds(0.5f);
            yield return Snap(c, "check_bare_face_dark", p, 20f, 1.1f, 0.05f, 1.7f, 34f);

            // The vanilla set first, so both heights can be compared.
            foreach (var name in Ask)
            {
                // A missing vanilla item fails its Expect and is not equipped; the rest go on.
                var ask = PilotKit.Give(name, 1, 1);
                if (c.Expect(ask != null, "no vanilla " + name)) p.EquipItem(ask);
            }
            // The vanilla bow goes on without an Expect, so its absence is not reported.
            var bowRef = PilotKit.Give("BowAshlands", 1, 1);
            if (bowRef != null) p.EquipItem(bowRef);
            yield return new WaitForSeconds(2f);
            // Measured before the kit goes on, to compare with kit_height.
            c.Put("vanilla_height", Height(p).ToString("0.000", CultureInfo.InvariantCulture));
            yield return Views(c, "vanilla_golden", p);
            p.UnequipAllItems();
            PilotKit.ClearBag();
            yield return new WaitForSeconds(1f);

            // Counts only the pieces actually equipped. A missing item is reported and skipped.
            int worn = 0;
            foreach (var name in Wear)
            {
                var it = PilotKit.Give(name, 1, 1);
                if (!c.Expect(it != null, "could not give " + name + " (run with the v10 test pack in MP_VAULT_PACK)")) continue;
                LegendGrowth.Set(it, 1f);
                LegendWaking.Wake(p, it);
                p.EquipItem(it);
                worn++;
            }
            // The kit bow is set and woken like the armour, and bow_is records its legend Id, or
            // "no legend".
            var bow = PilotKit.Give("MP_Legend_Slot04", 1, 1);
            if (c.Expect(bow != null, "could not give the bow"))
            {
                LegendGrowth.Set(bow, 1f);
                LegendWaking.Wake(p, bow);
                c.Put("bow_is", SupporterLegendaries.Of(bow)?.Id ?? "no legend");
                p.EquipItem(bow);
            }
            // a few arrows in the quiver, drawn as in play
            var arrows = PilotKit.Give("ArrowWood", 50, 1);
            // Fifty ArrowWood are equipped only if giving them worked.
            if (arrows != null) p.EquipItem(arrows);
            Quiet();
            // long enough for the cloth to settle
            yield return new WaitForSeconds(4f);
            // After the wait, the parts, helm and coat skirt are checked, and the kit height and
            // nearby lights are logged.
            c.Put("pieces_worn", worn);
            Check(c, p);
            c.Put("kit_height", Height(p).ToString("0.000", CultureInfo.InvariantCulture));
            Lights(c, p, "kit");

            // golden hour
            yield return Views(c, "golden", p);
            yield return Close(c, p, "golden");
            // Dump runs after the golden close ups, while the kit is worn in its settled state.
            Dump(c, p);
            // the player next to a stand wearing the vanilla set
            yield return Stand(c, p);
            yield return Draw(c, p);
            yield return Run(c, p);
            yield return Poses(c, p);

            // day, then dusk
            Time(DayAt);
            yield return new WaitForSeconds(1.5f);
            yield return Views(c, "day", p);
            Time(DuskAt);
            yield return new WaitForSeconds(1.5f);
            // Pair shows the hidden stand again for the dusk pair.
            yield return Pair(c, p, "dusk");
            Face(p, Sun(p));
            yield return new WaitForSeconds(0.8f);
            yield return Snap(c, "dusk_three", p, 35f, 4.2f, 0.25f, 1f);
            yield return Close(c, p, "dusk");
            // Glow logs the emission colours after all shots, when GlowOff has long been undone by
            // GlowBack.
            Glow(c, p);
        }

        /// <summary>Where each shin part sits along and off the leg bone.</summary>
        private static void Rims(TestPilot.Check c, Player p)
        {
            // Bone names are looked up as LeftLeg/RightLeg and LeftFoot/RightFoot. If the bone,
            // foot or shin part is missing, only "missing" is logged for that side.
            var map = p.GetComponentsInChildren<Transform>();
            foreach (var side in new[] { "Left", "Right" })
            {
                var leg = map.FirstOrDefault(x => x.name == side + "Leg");
                var foot = map.FirstOrDefault(x => x.name == side + "Foot");
                var shin = map.FirstOrDefault(x => x.name.StartsWith("MP_LegendModel_Daldaza_V10Legs" + side + "Leg", StringComparison.Ordinal));
                if (leg == null || foot == null || shin == null) { c.Put("rim_" + side, "missing"); continue; }
                // axis runs from the leg bone to the foot. Example: leg at (0,1,0), foot at
                // (0,0.5,0), renderer centre at (0.05,0.8,0). That gives along 0.2 of 0.5 and off
                // axis 0.05.
                var axis = foot.position - leg.position;
                foreach (var r in shin.GetComponentsInChildren<Renderer>())
                {
                    var pos = r.bounds.center;
                    float along = Vector3.Dot(pos - leg.position, axis.normalized);
                    var off = (pos - leg.position) - axis.normalized * along;
                    c.Put("rim_" + side + "_" + r.name, "under " + r.transform.parent.name
                        + ", along shin " + along.ToString("0.000", CultureInfo.InvariantCulture) + " of " + axis.magnitude.ToString("0.000", CultureInfo.InvariantCulture)
                        + ", off axis " + off.magnitude.ToString("0.000", CultureInfo.InvariantCulture)
                        + ", size " + r.bounds.size.ToString("F3")
                        + ", knee y " + (leg.position.y - p.transform.position.y).ToString("0.000", CultureInfo.InvariantCulture));
                }
            }
        }

        /// <summary>Every enabled light other than the sun within six metres of the player's head.</summary>
        private static void Lights(TestPilot.Check c, Player p, string tag)
        {
            // Directional lights are skipped. Distance is measured from a point 1.5 m above the
            // player's feet, and each nearby light gets its own numbered key.
            int n = 0;
            foreach (var l in UnityEngine.Object.FindObjectsOfType<UnityEngine.Light>())
            {
                if (l == null || !l.enabled || l.type == UnityEngine.LightType.Directional) continue;
                float d = Vector3.Distance(l.transform.position, p.transform.position + Vector3.up * 1.5f);
                if (d >= 6f) continue;
                c.Put("light_near_" + tag + "_" + n, l.name + " under " + (l.transform.parent != null ? l.transform.parent.name : "-")
                    + ", " + l.type + ", intensity " + l.intensity.ToString("0.00", CultureInfo.InvariantCulture)
                    + ", range " + l.range.ToString("0.0", CultureInfo.InvariantCulture)
                    + ", at " + d.ToString("0.00", CultureInfo.InvariantCulture));
                n++;
            }
            c.Put("lights_near_" + tag, n);
        }

        private static void Check(TestPilot.Check c, Player p)
        {
            // The true argument includes inactive objects, so a part that exists but is switched
            // off also fails the same Expect.
            var map = p.GetComponentsInChildren<Transform>(true);
            foreach (var part in Parts)
            {
                var t = map.FirstOrDefault(x => x.name == part);
                bool on = t != null && t.gameObject.activeInHierarchy;
                c.Expect(on, part + " is not on the body");
                // The prefix is cut from the key, and the parent and grandparent names are logged
                // to show which bone carries the part.
                if (on) c.Put("part_" + part.Replace("MP_LegendModel_Daldaza_", ""),
                    "under " + (t.parent != null ? t.parent.name : "?") + " / " + (t.parent != null && t.parent.parent != null ? t.parent.parent.name : "?")
                    + ", renderers " + t.GetComponentsInChildren<Renderer>().Length);
            }
            var crest = map.FirstOrDefault(x => x.name == Crest);
            c.Expect(crest != null && crest.gameObject.activeInHierarchy, "the helm is not on the head");
            // The coat skirt has to be skinned to the body's bones.
            var skirtT = map.FirstOrDefault(x => x.name == Skin);
            var skirt = skirtT != null ? skirtT.GetComponentInChildren<SkinnedMeshRenderer>() : null;
            // The skirt counts as skinned only when it has a root bone and exactly as many bones
            // as its mesh has bind poses.
            bool skinned = skirt != null && skirt.bones != null && skirt.bones.Length == skirt.sharedMesh.bindposes.Length
                && skirt.rootBone != null;
            c.Expect(skinned, "the coat skirt is not skinned to the body");
            if (skirt != null)
            {
                c.Put("coat_skin", "bones " + (skirt.bones != null ? skirt.bones.Length : 0) + " of " + skirt.sharedMesh.bindposes.Length
                    + ", root " + (skirt.rootBone != null ? skirt.rootBone.name : "none")
                    + ", enabled " + skirt.enabled + ", parent " + (skirtT.parent != null ? skirtT.parent.name : "?"));
            }
        }

        /// <summary>The emission colour of every material on the kit's parts.</summary>
        private static void Glow(TestPilot.Check c, Player p)
        {
            var got = new List<string>();
            foreach (var r in p.GetComponentsInChildren<Renderer>())
            {
                // Only renderers named from "model", or any SkinnedMeshRenderer, whose direct
                // parent name contains Daldaza_V10 are read. Distinct drops repeated material
                // entries.
                if (!r.name.StartsWith("model") && !(r is SkinnedMeshRenderer)) continue;
                var t = r.transform.parent;
                if (t == null || !t.name.Contains("Daldaza_V10")) continue;
                foreach (var m in r.sharedMaterials)
                    if (m != null && m.HasProperty("_EmissionColor"))
                        got.Add(t.name.Replace("MP_LegendModel_Daldaza_", "") + "/" + m.name + " " + m.GetColor("_EmissionColor").ToString("F2"));
            }
            c.Put("rune_emission", string.Join(" | ", got.Distinct().ToArray()));
        }

        /// <summary>
        /// How many property blocks on the player carry emission, and the
        /// strongest of them.
        /// </summary>
        private static string NightBlock(Player p)
        {
            // One block object is reused for every read. GetPropertyBlock fills it each time, so
            // no earlier values carry over.
            var block = new MaterialPropertyBlock();
            int n = 0;
            float peak = 0f;
            foreach (var r in p.GetComponentsInChildren<Renderer>())
            {
                if (!r.HasPropertyBlock()) continue;
                // s starts at -1, which reads the block for the whole renderer, and then goes
                // through each material index. A renderer with two materials is read three times
                // and can be counted more than once.
                for (int i = r.sharedMaterials.Length, s = -1; s < i; s++)
                {
                    if (s < 0) r.GetPropertyBlock(block); else r.GetPropertyBlock(block, s);
                    if (block.isEmpty) continue;
                    float e = block.GetColor("_EmissionColor").maxColorComponent;
                    if (e <= 0f) continue;
                    n++;
                    peak = Mathf.Max(peak, e);
                }
            }
            return n + " lit, strongest " + peak.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>The same character from close, at both times of day.</summary>
        private static IEnumerator Close(TestPilot.Check c, Player p, string tag)
        {
            // A bow in the hand is put away for the close shots.
            var bow = p.GetCurrentWeapon();
            // The current weapon is put away only if it uses the Bows skill. It is equipped again
            // at the end with a one-second wait.
            bool held = bow != null && bow.m_shared != null && bow.m_shared.m_skillType == Skills.SkillType.Bows;
            if (held) p.UnequipItem(bow, false);
            Face(p, Sun(p));
            yield return new WaitForSeconds(1.2f);
            yield return Snap(c, tag + "_close_chest_arms", p, 20f, 1.9f, 0.05f, 1.2f, 34f);
            // At dusk the RuneGlow.Dark value and the block count are logged next to a leg close
            // up.
            if (tag == "dusk")
            {
                c.Put("night_dark", RuneGlow.Dark().ToString("0.00", CultureInfo.InvariantCulture));
                c.Put("night_block", NightBlock(p));
                yield return Snap(c, "dusk_close_legs", p, 20f, 1.7f, 0.2f, 0.6f, 34f);
            }
            if (tag == "golden")
            {
                yield return Snap(c, tag + "_close_helm", p, 0f, 1.05f, 0.05f, 1.76f, 34f);
                yield return Snap(c, tag + "_close_helm_three", p, 40f, 1.05f, 0.05f, 1.76f, 34f);
                yield return Snap(c, tag + "_close_helm_side", p, 90f, 1.05f, 0.05f, 1.76f, 34f);
                yield return Snap(c, tag + "_close_neck", p, 30f, 1.1f, 0.1f, 1.52f, 34f);
                yield return Snap(c, tag + "_close_neck_side", p, 75f, 1.1f, 0.1f, 1.52f, 34f);
                yield return Snap(c, tag + "_close_quiver_front", p, 55f, 1.6f, 0.08f, 0.98f, 34f, new Vector3(0.22f, 0f, 0.02f));
                yield return Snap(c, tag + "_close_quiver_side", p, 100f, 1.6f, 0.1f, 0.98f, 34f, new Vector3(0.22f, 0f, 0f));
                yield return Snap(c, tag + "_close_bracer_right", p, 25f, 1.2f, 0.15f, 1f, 34f, new Vector3(0.36f, 0f, 0.06f));
                // The cape is hidden so the left bracer is not covered.
                var wornCape = Capes(p);
                foreach (var r in wornCape) r.enabled = false;
                yield return Snap(c, tag + "_close_bracer_left", p, -25f, 1.2f, 0.15f, 1f, 34f, new Vector3(-0.36f, 0f, 0.06f));
                foreach (var r in wornCape) if (r != null) r.enabled = true;
                // Rims is logged between the bracer and boot shots, with the character still in
                // the same pose.
                Rims(c, p);
                yield return Snap(c, tag + "_close_boots", p, 20f, 2f, 0.3f, 0.5f, 34f);
                // From behind, for the helm, the cape and the quiver.
                yield return Turn(c, p, -Sun(p), tag + "_close_back");
                yield return Snap(c, tag + "_close_helm_back", p, 160f, 1.1f, 0.1f, 1.7f, 34f);
                yield return Snap(c, tag + "_close_cape_back", p, 180f, 2.6f, 0.15f, 0.95f, 34f);
                yield return Snap(c, tag + "_close_fletch", p, 150f, 1.2f, 0.3f, 1.12f, 30f, new Vector3(0.2f, 0f, -0.16f));
                yield return Snap(c, tag + "_close_quiver_three", p, 130f, 1.4f, 0.12f, 0.98f, 32f, new Vector3(0.2f, 0f, -0.08f));
                yield return Snap(c, tag + "_close_quiver", p, 152f, 1.3f, 0.14f, 0.95f, 30f, new Vector3(0.16f, 0f, -0.12f));
                yield return Snap(c, tag + "_close_quiver_back", p, 172f, 1.4f, 0.22f, 0.98f, 30f, new Vector3(0.14f, 0f, -0.12f));
                yield return Turn(c, p, Sun(p), tag + "_close_front_again");
                yield return Snap(c, tag + "_close_gloves", p, 0f, 1.35f, 0.05f, 0.98f, 34f);
                yield return Snap(c, tag + "_close_throat", p, 18f, 1.4f, 0.02f, 1.55f, 28f);
                yield return Snap(c, tag + "_close_emblem", p, 8f, 1.4f, 0f, 1.42f, 20f);
                yield return Snap(c, tag + "_close_belt", p, 0f, 1.7f, 0.05f, 0.98f, 30f);
            }
            if (held) { p.EquipItem(bow, false); yield return new WaitForSeconds(1f); }
        }

        /// <summary>A stand, asked for by prefab name, first one that resolves.</summary>
        private static IEnumerator Stand(TestPilot.Check c, Player p)
        {
            // The three prefab names are tried in order and the first that resolves is used. With
            // no ZNetScene none resolves, and the step fails.
            GameObject prefab = null;
            foreach (var name in new[] { "ArmorStand_Male", "ArmorStand", "ArmorStand_Female" })
            {
                prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
                if (prefab != null) { c.Put("stand_prefab", name); break; }
            }
            if (!c.Expect(prefab != null, "no armour stand prefab")) yield break;
            var way = Sun(p);
            Face(p, way);
            // beside the player, so both are lit the same
            var side = Vector3.Cross(Vector3.up, way).normalized;
            var at = p.transform.position - side * 1.3f;
            if (ZoneSystem.instance != null) at.y = ZoneSystem.instance.GetGroundHeight(at);
            _stand = UnityEngine.Object.Instantiate(prefab, at, Quaternion.LookRotation(way));
            yield return new WaitForSeconds(1f);
            var stand = _stand.GetComponent<ArmorStand>();
            // If this check fails the coroutine ends and the stand stays in the scene, visible,
            // until Restore destroys it.
            if (!c.Expect(stand != null, "the stand has no ArmorStand")) yield break;
            // Each slot's item is written to the stand's ZDO and its visual built.
            var keys = Traverse.Create(typeof(ArmorStand)).Field("s_itemKeyHashes").GetValue<int[]>();
            var view = _stand.GetComponent<ZNetView>();
            var wear = new List<string>();
            var slots = Ask.Concat(new[] { "BowAshlands" }).ToArray();
            for (int i = 0; i < stand.m_slots.Count; i++)
            {
                var slot = stand.m_slots[i].m_slot;
                // Helmet, chest, legs and shoulder take Ask[0] to Ask[3], and the left hand takes
                // the vanilla bow. Any other slot is skipped.
                string item = slot == VisSlot.Helmet ? slots[0] : slot == VisSlot.Chest ? slots[1]
                    : slot == VisSlot.Legs ? slots[2] : slot == VisSlot.Shoulder ? slots[3]
                    : slot == VisSlot.HandLeft ? slots[4] : null;
                if (item == null) continue;
                int hash = item.GetStableHashCode();
                if (keys != null && i < keys.Length && view != null && view.GetZDO() != null) view.GetZDO().Set(keys[i], hash);
                Traverse.Create(stand).Method("SetVisualItem", new Type[] { typeof(int), typeof(int), typeof(int) })
                    .GetValue(new object[] { i, hash, 0 });
                wear.Add(slot + "=" + item);
            }
            c.Put("stand_wears", string.Join(", ", wear.ToArray()));
            yield return new WaitForSeconds(2f);
            float top = 0f;
            // Height is the top of the stand's renderers above the ground point it was placed on.
            foreach (var r in _stand.GetComponentsInChildren<Renderer>()) top = Mathf.Max(top, r.bounds.max.y - at.y);
            c.Put("stand_height", top.ToString("0.000", CultureInfo.InvariantCulture));
            Face(p, way);
            yield return new WaitForSeconds(0.5f);
            yield return Pair(c, p, "golden");
            yield return Snap(c, "golden_side_by_side_three", p, 40f, 5f, 0.3f, 1f, 32f, new Vector3(-0.65f, 0f, 0f));
            // Hidden rather than destroyed, so the dusk Pair can show it again.
            _stand.SetActive(false);
            yield return new WaitForSeconds(0.5f);
        }

        /// <summary>Holds the attack down for some seconds, then lets go.</summary>
        private static IEnumerator Hold(Player p, Vector3 way, float seconds)
        {
            // Runs as its own coroutine, started by Draw, so the attack is held while Draw takes
            // its pictures. The attack flag is set only while under 0.1 s has passed, and the hold
            // flag stays set throughout.
            Hand(p, false);
            float t = 0f;
            while (t < seconds)
            {
                p.SetLookDir(way, 0f);
                // attack pressed on the first frames, then held
                p.SetControls(Vector3.zero, t < 0.1f, true, false, false, false, false, false, false, false, false, false);
                yield return null;
                // Time is added after each frame, so the last frame can run past the limit by up
                // to one frame's deltaTime.
                t += UnityEngine.Time.deltaTime;
            }
            Still(p);
            Hand(p, true);
        }

        /// <summary>
        /// Photographs the upper tip of the held bow, found from the bounds of
        /// the largest mesh under it.
        /// </summary>
        private static IEnumerator TipShot(TestPilot.Check c, string name, Player p, float turn,
            float far, float fov = 26f)
        {
            // Looks for the mesh with the largest bounds diagonal under any transform whose name
            // contains Beinskeyti. That mesh is taken as the bow.
            Transform tip = null;
            Bounds b = new Bounds();
            float best = 0f;
            foreach (var r in p.GetComponentsInChildren<Renderer>())
            {
                Mesh mesh = r is SkinnedMeshRenderer smr ? smr.sharedMesh
                    : r is MeshRenderer mr ? mr.GetComponent<MeshFilter>()?.sharedMesh : null;
                if (mesh == null) continue;
                bool held = false;
                for (var t = r.transform; t != null && t != p.transform; t = t.parent)
                {
                    if (t.name.Contains("Beinskeyti")) { held = true; break; }
                }
                if (!held) continue;
                if (mesh.bounds.size.magnitude > best)
                {
                    best = mesh.bounds.size.magnitude;
                    b = mesh.bounds;
                    tip = r.transform;
                }
            }
            if (tip == null) { c.Put("tip_" + name, "no bow mesh"); yield break; }
            // whichever axis is the length of the bow
            var axis = Vector3.right; float len = b.extents.x;
            if (b.extents.y > len) { axis = Vector3.up; len = b.extents.y; }
            if (b.extents.z > len) { axis = Vector3.forward; len = b.extents.z; }
            var e1 = tip.transform.TransformPoint(b.center + axis * (len - 0.07f));
            var e2 = tip.transform.TransformPoint(b.center - axis * (len - 0.07f));
            var hi = e1.y > e2.y ? e1 : e2;
            c.Put("tipbox_" + name, tip.name + " half " + len.ToString("0.00", CultureInfo.InvariantCulture)
                + " ends " + e1.y.ToString("0.00", CultureInfo.InvariantCulture) + " " + e2.y.ToString("0.00", CultureInfo.InvariantCulture));
            // The tip's height above the feet becomes the lift, and its horizontal offset is
            // turned into player local space to be used as the shift.
            float lift = hi.y - p.transform.position.y;
            var side = hi - p.transform.position;
            side.y = 0f;
            var local = Quaternion.Inverse(p.transform.rotation) * side;
            c.Put("tip_" + name, "lift " + lift.ToString("0.00", CultureInfo.InvariantCulture));
            // tele is false, so the camera stays as close as asked and the narrow lens is kept.
            yield return Snap(c, name, p, turn, far, 0.02f, lift, fov, local, false);
        }

        /// <summary>
        /// The bow drawn, photographed facing the sun and then facing away from it.
        /// </summary>
        private static IEnumerator Draw(TestPilot.Check c, Player p)
        {
            // Stamina is topped up and Hold starts in parallel for 10 s; the shots begin after 1.4
            // s. drawing is logged again before the quiver shots to show whether the draw still
            // held.
            var way = Sun(p);
            Face(p, way);
            p.AddStamina(999f);
            yield return new WaitForSeconds(0.5f);
            TestPilot.Instance.StartCoroutine(Hold(p, way, 10f));
            yield return new WaitForSeconds(1.4f);
            c.Put("drawing", p.IsDrawingBow() || p.InAttack() ? "drawing" : "not drawing");
            // The tip at full draw.
            yield return TipShot(c, "golden_bow_tip_draw", p, 40f, 1.3f);
            yield return TipShot(c, "golden_bow_tip_draw_side", p, 85f, 1.2f);
            c.Put("drawing_quiver", p.IsDrawingBow() || p.InAttack() ? "drawing" : "not drawing");
            yield return Snap(c, "golden_draw_quiver_front", p, 40f, 1.6f, 0.06f, 0.98f, 34f, new Vector3(0.22f, 0f, 0f));
            yield return Snap(c, "golden_draw_quiver_side", p, 80f, 1.6f, 0.08f, 0.98f, 34f, new Vector3(0.22f, 0f, 0f));
            yield return Snap(c, "golden_draw_quiver_three", p, 125f, 1.5f, 0.1f, 0.98f, 34f, new Vector3(0.2f, 0f, -0.06f));
            yield return Snap(c, "golden_draw_three", p, 35f, 3f, 0.15f, 1.2f, 32f);
            yield return Snap(c, "golden_draw_side", p, 90f, 3f, 0.15f, 1.2f, 32f);
            yield return Snap(c, "golden_draw_back", p, 160f, 3f, 0.15f, 1.2f, 32f);
            yield return Snap(c, "golden_draw_close", p, 60f, 1.6f, 0.05f, 1.35f, 34f);
            yield return Snap(c, "golden_draw_string", p, 80f, 1.9f, 0.1f, 1.4f, 34f, new Vector3(0f, 0f, 0.35f));
            yield return new WaitForSeconds(4.5f);
            // Drawn again facing away from the sun.
            Face(p, -way);
            p.AddStamina(999f);
            yield return new WaitForSeconds(0.6f);
            TestPilot.Instance.StartCoroutine(Hold(p, -way, 6f));
            yield return new WaitForSeconds(1.4f);
            c.Put("drawing_away", p.IsDrawingBow() || p.InAttack() ? "drawing" : "not drawing");
            yield return Snap(c, "golden_draw_quiver_pillow", p, 125f, 1.5f, 0.1f, 0.98f, 34f, new Vector3(0.2f, 0f, -0.06f));
            yield return Snap(c, "golden_draw_quiver_mouth", p, 120f, 1.3f, 0.45f, 1.02f, 32f, new Vector3(0.2f, 0f, -0.06f));
            yield return Snap(c, "golden_draw_quiver_profile", p, 140f, 1.5f, 0.1f, 0.98f, 34f, new Vector3(0.2f, 0f, -0.06f));
            yield return new WaitForSeconds(4.5f);
            Face(p, way);
            yield return new WaitForSeconds(0.5f);
        }

        /// <summary>
        /// Like Hold, but pushes the character straight ahead on each frame, with the run flag set
        /// when run is true.
        /// </summary>
        private static IEnumerator Keep(Player p, Vector3 way, float seconds, bool run)
        {
            Hand(p, false);
            float t = 0f;
            while (t < seconds)
            {
                p.SetLookDir(way, 0f);
                // straight ahead
                p.SetControls(new Vector3(0f, 0f, 1f), false, false, false, false, false, false, false, false, run, false, false);
                yield return null;
                t += UnityEngine.Time.deltaTime;
            }
            Still(p);
            Hand(p, true);
        }

        private static IEnumerator Run(TestPilot.Check c, Player p)
        {
            var start = p.transform.position;
            var across = Sun(p);
            // The run goes across the sun, not toward it. At -90° the camera sits on the player's
            // left, which for this heading is the sun side, so the sun is behind the camera.
            var way = (Vector3)Vector3.Cross(Vector3.up, across).normalized;
            Face(p, way);
            p.AddStamina(999f);
            // Keep runs in parallel for 3.2 s. running is logged at 1.2 s, the two shots follow,
            // and after 2 s more the distance is logged.
            TestPilot.Instance.StartCoroutine(Keep(p, way, 3.2f, true));
            yield return new WaitForSeconds(1.2f);
            c.Put("running", p.IsRunning() ? "running" : "not running");
            yield return Snap(c, "golden_run_side", p, -90f, 4.2f, 0.2f, 1f);
            yield return Snap(c, "golden_run_three", p, -35f, 4.4f, 0.2f, 1f);
            yield return new WaitForSeconds(2f);
            c.Put("ran_m", Vector3.Distance(start, p.transform.position).ToString("0.0", CultureInfo.InvariantCulture));
            // The character is teleported back to where the run began, so later shots keep the
            // same spot.
            yield return PilotDev5.TeleportNear(start, c, 0f);
            yield return new WaitForSeconds(1f);
        }

        /// <summary>Whether the helm is on and whether the hood behind it is up.</summary>
        private static string HoodState(Player p)
        {
            // Only the first UlfhednarHood under the player is read; an active Hood object reads
            // as "hood up".
            var part = p.GetComponentInChildren<UlfhednarHood>();
            if (part == null) return "no hood part";
            bool up = part.Hood != null && part.Hood.activeSelf;
            return up ? "hood up" : "helm on";
        }

        private static IEnumerator Poses(TestPilot.Check c, Player p)
        {
            var way = Sun(p);
            Face(p, way);
            yield return new WaitForSeconds(0.6f);
            // The idle side shot comes first, before the hood is enabled.
            yield return Snap(c, "check_idle_side", p, 90f, 2.8f, 0.1f, 1f);
            // The hood is switched on for the crouch shots.
            UlfhednarHood.Enabled = true;
            // Crouching is set through the private SetCrouch(bool) call, with a 1.2 s wait before
            // the check and the shots.
            Traverse.Create(p).Method("SetCrouch", new Type[] { typeof(bool) }).GetValue(new object[] { true });
            yield return new WaitForSeconds(1.2f);
            c.Put("crouching", p.IsCrouching() ? "crouching" : "standing");
            c.Put("hood_up", HoodState(p));
            yield return Snap(c, "check_crouch_three", p, 35f, 2.8f, 0.1f, 0.8f);
            yield return Snap(c, "golden_hood_up", p, 30f, 2.4f, 0.15f, 0.95f);
            yield return Snap(c, "golden_hood_up_close", p, 25f, 1.1f, 0.05f, 1.35f, 34f);
            yield return Snap(c, "golden_crouch_quiver", p, 60f, 1.6f, 0.1f, 0.75f, 34f,
                new Vector3(0.22f, 0f, 0f));
            yield return Snap(c, "check_crouch_side", p, 90f, 2.8f, 0.1f, 0.8f);
            yield return Snap(c, "check_crouch_back", p, 180f, 2.8f, 0.1f, 0.8f);
            Traverse.Create(p).Method("SetCrouch", new Type[] { typeof(bool) }).GetValue(new object[] { false });
            yield return new WaitForSeconds(1f);
            c.Put("hood_after_standing", HoodState(p));
            UlfhednarHood.Enabled = false;

            // Dodged sideways, one way and then the other.
            p.AddStamina(999f);
            // Cross(up, way) gives the player's right. The private Dodge is called toward it and
            // then to the left, with the PlayerController off so input does not break in.
            var across = Vector3.Cross(Vector3.up, way);
            var right = across.normalized;
            Hand(p, false);
            Traverse.Create(p).Method("Dodge", new Type[] { typeof(Vector3) }).GetValue(new object[] { right });
            yield return new WaitForSeconds(0.25f);
            // The dodge is checked and photographed 0.25 s in, while it is still under way; the
            // second dodge shot comes 0.3 s in.
            c.Put("dodging", p.InDodge() ? "dodging" : "not dodging");
            yield return Snap(c, "check_dodge_three", p, 35f, 3f, 0.1f, 0.8f);
            yield return new WaitForSeconds(1.2f);
            Traverse.Create(p).Method("Dodge", new Type[] { typeof(Vector3) }).GetValue(new object[] { -right });
            yield return new WaitForSeconds(0.3f);
            yield return Snap(c, "check_dodge_side", p, 90f, 3f, 0.1f, 0.8f);
            yield return new WaitForSeconds(1.2f);
            Hand(p, true);
            Face(p, way);
            yield return new WaitForSeconds(0.5f);
        }

        private static IEnumerator Restore(TestPilot.Check c)
        {
            // Each step is guarded by its own check or saved marker, so only what was changed is
            // put back; a second Restore finds the markers reset and does little.
            UlfhednarHood.Enabled = false;
            var p = PilotKit.Me;
            if (_stand != null)
            {
                // With no ZNetScene the stand is not destroyed, though the field is still cleared.
                ZNetScene.instance?.Destroy(_stand);
                _stand = null;
            }
            p.UnequipAllItems();
            PilotKit.ClearBag();
            Hand(p, true);
            Traverse.Create(typeof(VaultWorn)).Field("_wornAt").SetValue(0f);
            if (_skinSet) { p.SetSkinColor(_skinWas); _skinSet = false; }
            // Matte(null) puts the body gloss back here, inside the hair-tone branch, so it runs
            // only when a hair colour was saved.
            if (_hairTone.x >= 0f) { p.SetHairColor(_hairTone); Matte(null); _hairTone = new Vector3(-1f, 0f, 0f); }
            if (_hair != null)
            {
                p.SetHair(_hair);
                p.SetBeard(_beard);
                _hair = null; _beard = null;
            }
            // The grass amount is restored with a forced rebuild, and the hidden grass renderers
            // are switched on again.
            if (_grass >= 0f && ClutterSystem.instance != null)
            {
                ClutterSystem.instance.m_amountScale = _grass;
                Traverse.Create(ClutterSystem.instance).Field("m_forceRebuild").SetValue(true);
                _grass = -1f;
            }
            foreach (var b in _grassOff) if (b != null) b.enabled = true;
            _grassOff.Clear();
            if (_mips >= 0)
            {
                // Texture settings and shadow settings are restored separately, each with its own
                // marker reset to -1.
                QualitySettings.globalTextureMipmapLimit = _mips;
                QualitySettings.streamingMipmapsActive = _streaming;
                _mips = -1;
            }
            if (_shadow >= 0f)
            {
                QualitySettings.shadowDistance = _shadow;
                QualitySettings.lodBias = _lod;
                _shadow = -1f;
            }
            // GameCamera and the HUD, which Snap left off, are turned back on here.
            if (GameCamera.instance != null) GameCamera.instance.enabled = true;
            if (Hud.instance != null) Hud.instance.gameObject.SetActive(true);
            p.SetGodMode(false);
            if (EnvMan.instance != null)
            {
                // Debug time is turned off and the forced environment cleared, so the normal day
                // cycle resumes.
                EnvMan.instance.m_debugTimeOfDay = false;
                EnvMan.instance.SetForceEnvironment("");
            }
            yield return null;
        }
    }
}
