/*
 * Builds a small offscreen 3D turntable of a live creature and shows it in a UI RawImage. Show
 * clones the creature's prefab onto a hidden stage far from the origin, strips its behaviours and
 * physics, copies the live creature's look, then frames a camera, three lights and one ring per
 * set trait bit. The owner then calls Tick each frame, which sizes the render texture to the view,
 * spins or drags the turntable, pulses the rings and renders at a capped rate. Drop tears it all
 * down; Show calls it first, so calling Show again replaces the old stage.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    internal sealed class TamePreview
    {
        /// <summary>
        /// Fixed point far below the origin where the stage is built.
        /// </summary>
        private static readonly Vector3 StagePlace = new Vector3(-120f, -5000f, 120f);
        /// <summary>
        /// Show treats a null ref as a failure and builds nothing.
        /// </summary>
        private static readonly AccessTools.FieldRef<bool> ForceDisableInit = SafeAccess.StaticFieldRef<bool>(typeof(ZNetView), "m_forceDisableInit");

        /// <summary>
        /// Indexed by position in TameSkillsMath.TraitList, so Rings needs this array to be at
        /// least as long as that list.
        /// </summary>
        internal static readonly Color[] TraitColours = new[]
        {
            new Color(0.35f, 0.85f, 1f, 1f),
            new Color(0.75f, 0.8f, 0.9f, 1f),
            new Color(0.45f, 1f, 0.45f, 1f),
            new Color(1f, 0.4f, 0.3f, 1f)
        };

        /// <summary>
        /// Vertical field of view in degrees, also used to work out how far back the camera sits.
        /// </summary>
        private const float CameraFov = 30f;
        /// <summary>
        /// Degrees of turn per unit of horizontal mouse delta while dragging.
        /// </summary>
        private const float TurnSpeed = 0.6f;
        /// <summary>
        /// Idle spin in degrees per second.
        /// </summary>
        private const float SpinSpeed = 14f;
        /// <summary>
        /// Most renders per second.
        /// </summary>
        private const float Rate = 24f;
        /// <summary>
        /// Cap on the longer side of the render texture, in pixels.
        /// </summary>
        private const int MostPixels = 640;

        private readonly RawImage _view;
        private GameObject _stage;
        private Transform _turn;
        private Camera _camera;
        private RenderTexture _texture;
        /// <summary>
        /// Set once a press starts inside the view, so the drag keeps turning the model after the
        /// pointer leaves the rect.
        /// </summary>
        private bool _dragging;
        /// <summary>
        /// Set by Show and Draw on failure, cleared only by Drop; while set, Tick does nothing.
        /// </summary>
        private bool _failed;
        /// <summary>
        /// Unscaled time of the next render; zero forces a render on the next Tick.
        /// </summary>
        private float _nextDraw;
        private readonly List<LineRenderer> _rings = new List<LineRenderer>();

        internal TamePreview(RawImage view)
        {
            _view = view;
        }

        internal bool Broken
        {
            get { return _failed; }
        }

        /// <summary>
        /// traits is a bit mask tested against the flags in TameSkillsMath.TraitList.
        /// </summary>
        internal void Show(Character live, int traits)
        {
            // Clears any earlier stage and the failed flag, so each call starts fresh.
            Drop();
            if (live == null || ForceDisableInit == null || ZNetScene.instance == null)
            {
                _failed = true;
                return;
            }
            // Clones the registered prefab found by the live object's prefab name, not the live
            // object itself.
            GameObject source = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(live.gameObject));
            if (source == null)
            {
                _failed = true;
                return;
            }
            GameObject stage = new GameObject("CysaRaTameStage");
            // The stage stays inactive while building, so the copy's components do not wake up
            // before Strip removes them.
            stage.SetActive(false);
            stage.transform.position = StagePlace;
            GameObject turn = new GameObject("Turn");
            turn.transform.SetParent(stage.transform, false);
            // The static flag is saved here and restored on both the failure path and the success
            // path.
            bool before = ForceDisableInit.Invoke();
            GameObject copy;
            try
            {
                ForceDisableInit.Invoke() = true;
                copy = UnityEngine.Object.Instantiate(source, turn.transform);
                copy.name = "TameBody";
                copy.transform.localPosition = Vector3.zero;
                copy.transform.localRotation = Quaternion.identity;
                // Order matters: behaviours and physics go first, then the live look is copied and
                // rendering settled, and only then is the stage switched on.
                Strip(copy);
                Copy(live.transform, copy.transform);
                Settle(copy);
                stage.SetActive(true);
            }
            catch (Exception e)
            {
                ForceDisableInit.Invoke() = before;
                UnityEngine.Object.Destroy(stage);
                _failed = true;
                Plugin.Log.LogWarning("The tame window could not build its preview, so it shows no animal. " + e.Message);
                return;
            }
            ForceDisableInit.Invoke() = before;
            _stage = stage;
            _turn = turn.transform;
            Bounds measured = Measure(copy);
            // Offset of the bounds centre from the stage origin. The copy is moved sideways so
            // that centre sits on the turn axis, while its height is kept; for a centre at (0.3,
            // 1.2, -0.2) the copy goes to (-0.3, 0, 0.2) and the camera aims at height 1.2.
            Vector3 centre = measured.center - stage.transform.position;
            copy.transform.localPosition = new Vector3(-centre.x, 0f, -centre.z);
            // Radius of a sphere around the bounds, never below 0.4.
            float radius = Mathf.Max(0.4f, measured.extents.magnitude);
            // Distance at which that sphere fits the vertical view, plus 5%; for radius 1 that is
            // 1 / sin 15° × 1.05 ≈ 4.06.
            float distance = radius / Mathf.Sin(CameraFov * 0.5f * Mathf.Deg2Rad) * 1.05f;
            Vector3 aim = new Vector3(0f, centre.y, 0f);
            // Camera sits in front, a little to the right and above, looking back at the aim
            // point.
            Vector3 from = aim + new Vector3(0.45f, 0.3f, 1f).normalized * distance;
            // Light positions and ranges grow with the model's radius, so the lighting looks alike
            // for small and large creatures.
            Lamp("KeyLight", aim + new Vector3(1.4f, 2.1f, 2.4f) * (radius + 0.5f), new Color(1f, 0.96f, 0.88f), 3.4f, radius * 8f + 6f);
            Lamp("FillLight", aim + new Vector3(-1.6f, 1.2f, 1.8f) * (radius + 0.5f), new Color(0.72f, 0.79f, 0.95f), 1.6f, radius * 8f + 6f);
            Lamp("RimLight", aim + new Vector3(0f, 1.9f, -2.2f) * (radius + 0.5f), new Color(0.95f, 0.88f, 0.7f), 2f, radius * 8f + 6f);
            GameObject cam = new GameObject("TameCamera");
            cam.transform.SetParent(stage.transform, false);
            cam.transform.localPosition = from;
            cam.transform.localRotation = Quaternion.LookRotation(aim - from);
            _camera = cam.AddComponent<Camera>();
            // Disabled so it renders only when Draw calls Render, at the capped rate.
            _camera.enabled = false;
            _camera.clearFlags = CameraClearFlags.SolidColor;
            _camera.backgroundColor = new Color(0.09f, 0.08f, 0.07f, 1f);
            _camera.fieldOfView = CameraFov;
            _camera.nearClipPlane = 0.05f;
            // Far plane reaches well past the far side of the model.
            _camera.farClipPlane = distance + radius * 3f + 2f;
            _camera.depth = -100f;
            _camera.allowHDR = false;
            _camera.allowMSAA = false;
            _camera.useOcclusionCulling = false;
            _camera.renderingPath = RenderingPath.Forward;
            // Rings are sized by the wider of the two horizontal extents.
            Rings(traits, Mathf.Max(measured.extents.x, measured.extents.z));
            _turn.localRotation = Quaternion.Euler(0f, -25f, 0f);
            _nextDraw = 0f;
        }

        /// <summary>
        /// Called each frame by the owner; it does nothing until a stage exists or after a failure.
        /// </summary>
        internal void Tick()
        {
            if (_failed || _view == null || _stage == null)
            {
                return;
            }
            // Runs before Draw so the camera has a texture sized to the current view.
            Weave();
            // Turn returns true while the user drags, and the idle spin is skipped then.
            if (!Turn())
            {
                _turn.Rotate(0f, SpinSpeed * Time.unscaledDeltaTime, 0f);
            }
            // Ring alpha swings between 0.25 and 0.85 on unscaled time.
            float pulse = 0.55f + 0.3f * Mathf.Sin(Time.unscaledTime * 2.2f);
            foreach (LineRenderer ring in _rings)
            {
                Color tint = ring.startColor;
                tint.a = pulse;
                ring.startColor = tint;
                ring.endColor = tint;
            }
            if (Time.unscaledTime >= _nextDraw)
            {
                // With Rate 24 the next render is about 0.042 s later, whatever the frame rate.
                _nextDraw = Time.unscaledTime + 1f / Rate;
                Draw();
            }
        }

        internal void Drop()
        {
            if (_camera != null)
            {
                // Detaches the texture from the camera before either is destroyed.
                _camera.targetTexture = null;
            }
            if (_stage != null)
            {
                UnityEngine.Object.Destroy(_stage);
            }
            if (_texture != null)
            {
                _texture.Release();
                UnityEngine.Object.Destroy(_texture);
            }
            if (_view != null)
            {
                _view.texture = null;
            }
            // Each ring got its own new Material in Rings, and destroying the stage does not free
            // those, so they are destroyed here.
            foreach (LineRenderer ring in _rings)
            {
                if (ring != null && ring.sharedMaterial != null)
                {
                    UnityEngine.Object.Destroy(ring.sharedMaterial);
                }
            }
            _rings.Clear();
            _stage = null;
            _turn = null;
            _camera = null;
            _texture = null;
            // Clears failure so a later Show can try again.
            _failed = false;
        }

        private void Rings(int traits, float wide)
        {
            Shader lit = Shader.Find("Sprites/Default");
            // No shader or no trait bits means no rings.
            if (lit == null || traits == 0)
            {
                return;
            }
            // Base ring radius is 10% beyond the widest extent, never under 0.35.
            float radius = Mathf.Max(0.35f, wide * 1.1f);
            int slot = 0;
            for (int i = 0; i < TameSkillsMath.TraitList.Length; i++)
            {
                if ((traits & TameSkillsMath.TraitList[i]) == 0)
                {
                    continue;
                }
                GameObject go = new GameObject("TraitRing");
                go.transform.SetParent(_stage.transform, false);
                // slot counts only traits that are present, so rings stack without gaps, each 0.02
                // higher than the last.
                go.transform.localPosition = new Vector3(0f, 0.03f + slot * 0.02f, 0f);
                LineRenderer line = go.AddComponent<LineRenderer>();
                line.sharedMaterial = new Material(lit);
                line.useWorldSpace = false;
                line.loop = true;
                line.widthMultiplier = Mathf.Max(0.03f, radius * 0.04f);
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                line.receiveShadows = false;
                line.startColor = TraitColours[i];
                line.endColor = TraitColours[i];
                line.positionCount = 64;
                // Each slot adds 12% of the base radius; for base 1 the rings are 1.0, 1.12 and
                // 1.24 wide.
                float ringWide = radius + slot * radius * 0.12f;
                // 64 points on a closed loop give a smooth circle in the stage's local space.
                for (int p = 0; p < 64; p++)
                {
                    float angle = p * Mathf.PI * 2f / 64f;
                    line.SetPosition(p, new Vector3(Mathf.Cos(angle) * ringWide, 0f, Mathf.Sin(angle) * ringWide));
                }
                _rings.Add(line);
                slot++;
            }
        }

        /// <summary>
        /// Falls back to a 1-unit box centred one unit above the clone when no renderer qualifies.
        /// Disabled renderers, renderers on inactive objects and particle, line and trail renderers
        /// are left out, so effects do not spoil the framing.
        /// </summary>
        private static Bounds Measure(GameObject clone)
        {
            bool any = false;
            Bounds box = new Bounds(clone.transform.position + Vector3.up, Vector3.one);
            foreach (Renderer r in clone.GetComponentsInChildren<Renderer>())
            {
                if (r == null || !r.enabled)
                {
                    continue;
                }
                if (r is ParticleSystemRenderer || r is LineRenderer || r is TrailRenderer)
                {
                    continue;
                }
                if (!any)
                {
                    box = r.bounds;
                    any = true;
                }
                else
                {
                    box.Encapsulate(r.bounds);
                }
            }
            return box;
        }

        /// <summary>
        /// Builds a slash path from root down to child, leaving out root's own name, in the form
        /// Transform.Find expects.
        /// </summary>
        private static string PathOf(Transform child, Transform root)
        {
            string path = child.name;
            Transform up = child.parent;
            while (up != null && up != root)
            {
                path = up.name + "/" + path;
                up = up.parent;
            }
            return path;
        }

        /// <summary>
        /// Walks every transform of the clone, inactive ones too, and finds the one at the same
        /// path on the live creature. It mirrors active state, materials and renderer enabled
        /// state, so visible gear and variants match. Parts with no match keep the prefab's look.
        /// </summary>
        private static void Copy(Transform live, Transform clone)
        {
            clone.localScale = live.localScale;
            foreach (Transform slot in clone.GetComponentsInChildren<Transform>(true))
            {
                if (slot == clone)
                {
                    continue;
                }
                Transform match = live.Find(PathOf(slot, clone));
                if (match == null)
                {
                    continue;
                }
                if (slot.gameObject.activeSelf != match.gameObject.activeSelf)
                {
                    slot.gameObject.SetActive(match.gameObject.activeSelf);
                }
                Renderer into = slot.GetComponent<Renderer>();
                Renderer from = match.GetComponent<Renderer>();
                if (into != null && from != null)
                {
                    into.sharedMaterials = from.sharedMaterials;
                    into.enabled = from.enabled;
                }
            }
            // The scale of the live LevelEffects transform is copied to the same path on the
            // clone.
            LevelEffects effects = live.GetComponentInChildren<LevelEffects>(true);
            if (effects != null && effects.transform != live)
            {
                Transform target = clone.Find(PathOf(effects.transform, live));
                if (target != null)
                {
                    target.localScale = effects.transform.localScale;
                }
            }
        }

        /// <summary>
        /// Removes behaviours over three passes, so one that could not be removed on an earlier
        /// pass gets another try once others are gone. ZNetView is kept on every pass, and
        /// Character is kept until the second pass. Joints go before rigidbodies, since a Joint
        /// needs a Rigidbody, and audio sources are only disabled.
        /// </summary>
        private static void Strip(GameObject clone)
        {
            for (int pass = 0; pass < 3; pass++)
            {
                foreach (MonoBehaviour behaviour in clone.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (behaviour == null || behaviour is ZNetView)
                    {
                        continue;
                    }
                    if (pass == 0 && behaviour is Character)
                    {
                        continue;
                    }
                    try
                    {
                        UnityEngine.Object.DestroyImmediate(behaviour);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            foreach (Joint joint in clone.GetComponentsInChildren<Joint>(true))
            {
                if (joint != null)
                {
                    UnityEngine.Object.DestroyImmediate(joint);
                }
            }
            foreach (Collider collider in clone.GetComponentsInChildren<Collider>(true))
            {
                if (collider != null)
                {
                    UnityEngine.Object.DestroyImmediate(collider);
                }
            }
            foreach (Rigidbody body in clone.GetComponentsInChildren<Rigidbody>(true))
            {
                if (body != null)
                {
                    UnityEngine.Object.DestroyImmediate(body);
                }
            }
            foreach (AudioSource sound in clone.GetComponentsInChildren<AudioSource>(true))
            {
                if (sound != null)
                {
                    sound.enabled = false;
                }
            }
        }

        /// <summary>
        /// Animators run on unscaled time and always animate, so the pose keeps moving when the
        /// game is paused and the model is off screen. Root motion and animation events are off, so
        /// the model stays in place and fires nothing. Top LOD is forced, and shadows are off on
        /// every renderer.
        /// </summary>
        private static void Settle(GameObject clone)
        {
            foreach (Animator animator in clone.GetComponentsInChildren<Animator>(true))
            {
                if (animator != null)
                {
                    animator.updateMode = AnimatorUpdateMode.UnscaledTime;
                    animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                    animator.applyRootMotion = false;
                    animator.fireEvents = false;
                }
            }
            foreach (LODGroup group in clone.GetComponentsInChildren<LODGroup>(true))
            {
                if (group != null)
                {
                    group.ForceLOD(0);
                }
            }
            foreach (Renderer r in clone.GetComponentsInChildren<Renderer>(true))
            {
                if (r != null)
                {
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    r.receiveShadows = false;
                }
            }
        }

        /// <summary>
        /// Adds a shadowless point light under the stage, forced to per-pixel lighting.
        /// </summary>
        private void Lamp(string name, Vector3 where, Color tint, float power, float reach)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(_stage.transform, false);
            go.transform.localPosition = where;
            Light lamp = go.AddComponent<Light>();
            lamp.type = LightType.Point;
            lamp.color = tint;
            lamp.intensity = power;
            lamp.range = reach;
            lamp.shadows = LightShadows.None;
            lamp.renderMode = LightRenderMode.ForcePixel;
        }

        /// <summary>
        /// Works out how many screen pixels the view covers. On an overlay canvas the rect's world
        /// scale already gives pixels per unit; on other canvases it is divided by the root canvas
        /// scale and multiplied by scaleFactor. A 400×300 rect at 2 pixels per unit becomes
        /// 800×600, is scaled by 640/800 to 640×480, and neither side goes below 32.
        /// </summary>
        private void Weave()
        {
            Rect rect = _view.rectTransform.rect;
            Canvas canvas = _view.canvas != null ? _view.canvas.rootCanvas : null;
            float pixels = Mathf.Abs(_view.rectTransform.lossyScale.x);
            if (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay)
            {
                float scaleX = Mathf.Abs(canvas.transform.lossyScale.x);
                pixels = scaleX > 0.0001f ? pixels / scaleX * canvas.scaleFactor : canvas.scaleFactor;
            }
            if (pixels < 0.01f)
            {
                pixels = 1f;
            }
            float wide = Mathf.Max(rect.width * pixels, 1f);
            float high = Mathf.Max(rect.height * pixels, 1f);
            float scale = Mathf.Min(1f, MostPixels / Mathf.Max(wide, high));
            int w = Mathf.Max(32, Mathf.RoundToInt(wide * scale));
            int h = Mathf.Max(32, Mathf.RoundToInt(high * scale));
            // Keeps the current texture when both sides are within 8 pixels, so small layout
            // jitter does not rebuild it every frame.
            if (_texture != null && Mathf.Abs(_texture.width - w) < 8 && Mathf.Abs(_texture.height - h) < 8)
            {
                return;
            }
            if (_texture != null)
            {
                _camera.targetTexture = null;
                _texture.Release();
                UnityEngine.Object.Destroy(_texture);
            }
            _texture = new RenderTexture(w, h, 24, RenderTextureFormat.Default)
            {
                name = "CysaRaTamePreview",
                antiAliasing = 1,
                useMipMap = false,
                autoGenerateMips = false
            };
            _texture.filterMode = FilterMode.Bilinear;
            _texture.wrapMode = TextureWrapMode.Clamp;
            _texture.Create();
            _camera.targetTexture = _texture;
            _camera.aspect = (float)w / h;
            _view.texture = _texture;
            _view.enabled = true;
            // Forces an immediate render into the new texture.
            _nextDraw = 0f;
        }

        /// <summary>
        /// A drag may only begin while the pointer is over the view; non-overlay canvases hit-test
        /// through their world camera. Returns true for as long as the button is held after such a
        /// start.
        /// </summary>
        private bool Turn()
        {
            if (!ZInput.GetMouseButton(0))
            {
                _dragging = false;
                return false;
            }
            if (!_dragging)
            {
                Canvas canvas = _view.canvas != null ? _view.canvas.rootCanvas : null;
                Camera cast = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
                if (!RectTransformUtility.RectangleContainsScreenPoint(_view.rectTransform, Input.mousePosition, cast))
                {
                    return false;
                }
                _dragging = true;
            }
            float dragged = ZInput.GetMouseDelta().x;
            if (Mathf.Abs(dragged) > 0.0001f)
            {
                _turn.Rotate(0f, -dragged * TurnSpeed, 0f);
            }
            return true;
        }

        /// <summary>
        /// Turns off the global fog and sets a flat ambient light around the render, so the world's
        /// weather and time of day do not tint the preview. The finally block restores the saved
        /// settings even when Render throws.
        /// </summary>
        private void Draw()
        {
            if (_camera == null || _texture == null || _stage == null)
            {
                return;
            }
            bool fog = RenderSettings.fog;
            UnityEngine.Rendering.AmbientMode ambientMode = RenderSettings.ambientMode;
            Color ambient = RenderSettings.ambientLight;
            float intensity = RenderSettings.ambientIntensity;
            try
            {
                RenderSettings.fog = false;
                RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
                RenderSettings.ambientLight = new Color(0.34f, 0.33f, 0.32f, 1f);
                RenderSettings.ambientIntensity = 1f;
                _camera.Render();
            }
            catch (Exception e)
            {
                // Logs only the first failure; setting _failed then stops Tick until Drop.
                if (!_failed)
                {
                    Plugin.Log.LogWarning("The tame window preview could not draw: " + e.Message);
                }
                _failed = true;
            }
            finally
            {
                RenderSettings.fog = fog;
                RenderSettings.ambientMode = ambientMode;
                RenderSettings.ambientLight = ambient;
                RenderSettings.ambientIntensity = intensity;
            }
        }
    }
}
