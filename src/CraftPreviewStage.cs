using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace CysaRa.Content
{
    // What the crafting panel shows beside a recipe: the recipe's item, turning, or the player's character wearing it. Built off below the world, with its own camera and lights, and seen through one small picture in the panel.
    // The picture is re-drawn at a limited rate, and only while the panel shows it.
    internal sealed class CraftPreviewStage
    {
        internal const int Layer = 30;
        internal const int Mask = 1 << Layer;
        private const int LeastPixels = 64;
        private const int MostPixels = 768;
        private const float Supersample = 1.5f;
        private const float Rate = 30f;
        private const float TurnSpeed = 0.5f;
        private const float TiltSpeed = 0.3f;
        private const float Notch = 0.1f;
        private const float LampCap = 1.2f;
        private const float LampReach = 4f;
        private const float ItemTiltStart = 12f;

        private static bool _failed;
        /// <summary>
        /// Static, so a piece that cannot be built is logged only for the first one in the session.
        /// </summary>
        private static bool _toldItem;
        private static bool _pushing;

        private readonly List<GameObject> _shells = new List<GameObject>(6);
        private readonly List<MonoBehaviour> _scripts = new List<MonoBehaviour>();
        private readonly List<Renderer> _renderers = new List<Renderer>(16);
        private readonly List<GameObject> _worn = new List<GameObject>(4);

        private RawImage _view;
        private GameObject _stage;
        private Transform _turntable;
        private Transform _eye;
        private Camera _camera;
        private RenderTexture _texture;
        private Light _key, _fill, _rim;

        private GameObject _bodyRoot;
        private VisEquipment _vis;

        private GameObject _shelf;
        private GameObject _item;

        private GameObject _prefab;
        private int _slot;
        private int _variant;
        private int _quality = 1;
        private int _tier;
        private Color _tint = Warm;
        private Color _backdrop = new Color(0.09f, 0.08f, 0.07f, 1f);
        private bool _ownGlow;

        private bool _shown;
        private bool _needBuild;
        private bool _needGlow;
        private bool _dressDirty;

        private bool _dragging;
        private float _yaw;
        private float _tilt;
        private float _wheel;
        private float _nextDraw;
        private float _idle = 99f;

        private float _width = 1f;
        private float _height = 1f;
        private float _zoom = 1f;

        internal static bool Pushing => _pushing;
        internal bool Broken => _failed;

        // Something was chosen and built, but nothing could be shown for it.
        internal bool Empty => _prefab != null && !_needBuild && !_shown;
        internal bool Worn => CraftPreviewMath.Worn(_slot);
        internal void Attach(RawImage view)
        {
            // Compared by identity, not Unity's null-aware ==. The same image attached again
            // forces no redraw, while a destroyed one is still replaced.
            if (ReferenceEquals(view, _view)) return;
            _view = view;
            if (_view != null && _texture != null)
            {
                _view.texture = _texture;
                _view.enabled = true;
            }
            _nextDraw = 0f;
        }

        internal void Backdrop(Color color)
        {
            _backdrop = color;
            // Kept, so a stage raised later starts with this colour.
            if (_camera != null) _camera.backgroundColor = color;
        }

        internal void Show(GameObject prefab, int variant, int quality, int tier, Color tint, bool ownGlow, int slot)
        {
            // Only a different piece, slot or variant rebuilds. A change of quality, tier, tint or
            // own glow on the same piece only re-glows. When both change, the build re-glows
            // anyway.
            bool changed = prefab != _prefab || slot != _slot || variant != _variant;
            bool restyle = quality != _quality || tier != _tier || ownGlow != _ownGlow || tint != _tint;
            _prefab = prefab;
            _slot = slot;
            _variant = variant;
            _quality = quality;
            _tier = tier;
            _tint = tint;
            _ownGlow = ownGlow;

            if (changed)
            {
                // Start every build at the same angle and distance, so what is shown is the piece and not whatever pose and zoom the last one ended in. Whatever then happens - dragging round, scrolling - stands until the next one that is actually different is chosen; re-selecting the same one does nothing.
                _yaw = CraftPreviewMath.StartYaw(slot);
                _tilt = CraftPreviewMath.Worn(slot) ? 0f : ItemTiltStart;
                _zoom = CraftPreviewMath.StartZoom(slot);
                _idle = 2.5f;
                _wheel = 0f;
                _dragging = false;
                _needBuild = true;
            }
            else if (restyle)
            {
                _needGlow = true;
            }
        }

        // The character's gear changed - the next tick dresses the figure again. Does nothing while a piece that is not worn is shown.
        internal void Redress() { if (Worn) _dressDirty = true; }

        internal void Tick(Player player, bool blocked)
        {
            if (_failed || _view == null || player == null || _prefab == null) return;
            if (_stage == null)
            {
                Raise();
                if (_stage == null) return;
            }
            // Rest switches the stage off, so a Tick after it switches the stage back on and draws
            // at once.
            if (!_stage.activeSelf)
            {
                _stage.SetActive(true);
                _nextDraw = 0f;
            }
            // Sized before building and aiming, because Aim takes its aspect from the texture.
            Weave();

            // A build also dresses the figure and glows, so it takes the place of the other two
            // requests. A pending redress counts only while a worn piece is shown.
            if (_needBuild) Build(player);
            else if (_dressDirty && Worn) { Dress(player); Glow(); Lamps(); }
            else if (_needGlow)
            {
                _needGlow = false;
                Glow();
                Lamps();
            }

            Steer(blocked);
            // One long frame moves the spin by at most a tenth of a second's worth.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            _yaw = CraftPreviewMath.Spin(_yaw, dt, _idle);
            // _idle counts seconds since the last drag; a drag sets it back to 0, and Spin is
            // given it.
            _idle += dt;
            if (_turntable != null) _turntable.localRotation = Quaternion.Euler(0f, _yaw, 0f);
            Aim();

            // At a Rate of 30, at most one picture about every 33 ms. Setting _nextDraw to 0
            // anywhere makes the next tick draw.
            if (Time.unscaledTime >= _nextDraw)
            {
                _nextDraw = Time.unscaledTime + 1f / Rate;
                Draw();
            }
        }

        // The panel closed or another page is shown - stop drawing.
        internal void Rest()
        {
            _dragging = false;
            _wheel = 0f;
            if (_stage != null && _stage.activeSelf) _stage.SetActive(false);
        }

        internal void Drop()
        {
            // The shells come off before the stage they sit on is destroyed.
            RarityShell.Unwrap(_shells);
            // Detached from the camera before the texture is released.
            if (_camera != null) _camera.targetTexture = null;
            if (_stage != null) UnityEngine.Object.Destroy(_stage);
            if (_texture != null)
            {
                _texture.Release();
                UnityEngine.Object.Destroy(_texture);
            }
            if (_view != null) _view.texture = null;

            _stage = null;
            _turntable = null;
            _eye = null;
            _camera = null;
            _texture = null;
            _key = _fill = _rim = null;
            _bodyRoot = null;
            _vis = null;
            _shelf = null;
            _item = null;
            _prefab = null;
            _worn.Clear();
            _shown = false;
            _needBuild = _needGlow = _dressDirty = false;
            _dragging = false;
        }

        // The stage itself - its own layer, camera and lights, off to the side under the world, and a camera that only looks when asked. If any part of it is refused the preview is given up for the session rather than trying again each piece.
        private void Raise()
        {
            // Without the network switch no copy can be made without setting up network views. The
            // stage is given up before anything is created.
            if (ForceDisableInit == null)
            {
                _failed = true;
                return;
            }

            GameObject root = null;
            try
            {
                root = new GameObject("CysaRaCraftStage");
                // Kept inactive while its parts are added.
                root.SetActive(false);
                root.layer = Layer;
                root.transform.position = StagePlace;
                root.transform.rotation = Quaternion.identity;

                GameObject table = new GameObject("Turntable");
                table.layer = Layer;
                table.transform.SetParent(root.transform, false);
                _turntable = table.transform;

                _key = Lamp(root.transform, "KeyLight", KeyTint, 3f);
                _fill = Lamp(root.transform, "FillLight", FillTint, 1.4f);
                _rim = Lamp(root.transform, "RimLight", Warm, 1.1f);

                GameObject eye = new GameObject("CraftCamera");
                eye.layer = Layer;
                eye.transform.SetParent(root.transform, false);
                _eye = eye.transform;

                _camera = eye.AddComponent<Camera>();
                // Draw calls Render on it by hand.
                _camera.enabled = false; // looked through at the chosen moments, never on its own - and not at all while the panel is away.
                _camera.clearFlags = CameraClearFlags.SolidColor;
                _camera.backgroundColor = _backdrop;
                _camera.cullingMask = Mask;
                _camera.orthographic = false;
                _camera.fieldOfView = 30f;
                _camera.nearClipPlane = 0.05f;
                _camera.farClipPlane = 20f;
                _camera.depth = -100f;
                _camera.allowHDR = false;
                _camera.allowMSAA = false;
                _camera.useOcclusionCulling = false;
                _camera.renderingPath = RenderingPath.Forward;

                _stage = root;
                _bodyRoot = null;
                _vis = null;
                _shelf = null;
                _item = null;
                _needBuild = true;

                // Switched on last, once everything on it is in place.
                root.SetActive(true);
            }
            catch (Exception ex)
            {
                _failed = true;
                // _failed is static, so this is logged once, and Tick does nothing more for any
                // stage this session.
                Plugin.Log?.LogWarning("The crafting item preview could not set up its little stage, so it shows the item's picture instead. " + ex.Message);
                if (root != null) UnityEngine.Object.Destroy(root);
                _turntable = null;
                _eye = null;
                _camera = null;
                _stage = null;
            }
        }

        private static Light Lamp(Transform stage, string name, Color tint, float power)
        {
            GameObject host = new GameObject(name) { layer = Layer };
            host.transform.SetParent(stage, false);
            Light light = host.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = tint;
            light.intensity = power;
            light.range = 9f;
            light.shadows = LightShadows.None;
            light.renderMode = LightRenderMode.ForcePixel;
            light.cullingMask = Mask;
            return light;
        }

        // Puts on the stage what the chosen recipe makes: something worn goes on a copy of the character, anything else is shown by itself.
        private void Build(Player player)
        {
            // Both flags are cleared before anything can return early. A build that shows nothing
            // is not retried every tick; it leaves _shown false, which Empty then reports.
            _needBuild = false;
            _needGlow = false;
            // The glow shells come off before what they wrap is replaced.
            RarityShell.Unwrap(_shells);

            // Hidden first because Destroy only takes effect at the end of the frame, and a build
            // asks for a draw in this same tick.
            if (_shelf != null)
            {
                _shelf.SetActive(false);
                UnityEngine.Object.Destroy(_shelf);
            }
            _shelf = null;
            _item = null;
            _shown = false;

            if (Worn)
            {
                // The body is made once and kept. An item build only hides it, below.
                if (_bodyRoot == null) MakeBody();
                // _bodyRoot is still null after a failed MakeBody, so the next worn build tries to
                // make the body again.
                if (_bodyRoot == null || _vis == null) return; // MakeBody already put down why.
                if (!_bodyRoot.activeSelf) _bodyRoot.SetActive(true);
                Dress(player);
            }
            else
            {
                if (_bodyRoot != null && _bodyRoot.activeSelf) _bodyRoot.SetActive(false);
                MakeItem();
                Frame();
            }
            // Glow and lamps last, once what they go on is in place.
            Glow();
            Lamps();
            _nextDraw = 0f;
        }

        private void MakeBody()
        {
            GameObject prefab = Game.instance != null ? Game.instance.m_playerPrefab : null;
            if (prefab == null && ZNetScene.instance != null) prefab = ZNetScene.instance.GetPrefab("Player");
            if (prefab == null || PushGear == null) return;

            GameObject crate = new GameObject("BodyCrate");
            // Built under an inactive crate, so nothing on the copy wakes before it has been
            // stripped and moved onto the stage's layer.
            crate.SetActive(false);
            crate.layer = Layer;
            crate.transform.SetParent(_turntable, false); // the body turns with the turntable.

            // The switch is read as a ref and its earlier value kept, so the finally below puts
            // back whatever the game had, not a fixed false. Raise gives up when the switch cannot
            // be found, so it is never null by the time a build gets here.
            bool old = ForceDisableInit.Invoke();
            try
            {
                ForceDisableInit.Invoke() = true;
                // A copy of the player prefab, made with network setup switched off and stripped of everything that would run on its own.
                GameObject made = UnityEngine.Object.Instantiate(prefab, crate.transform, false);
                made.name = "CraftPreviewBody";
                made.transform.localPosition = Vector3.zero;
                made.transform.localRotation = Quaternion.identity;
                Strip(made, true);
                Settle(made);
                Isolate(crate);

                // Switched on before the gear goes on.
                crate.SetActive(true);

                _vis = made.GetComponent<VisEquipment>();
                if (_vis == null) // nothing to put the gear on.
                {
                    UnityEngine.Object.Destroy(crate);
                    return;
                }
                // Switched off, so it changes nothing by itself; the gear is put on by hand.
                _vis.enabled = false;

                _bodyRoot = crate;
            }
            catch (Exception ex)
            {
                UnityEngine.Object.Destroy(crate);
                _vis = null;
                _bodyRoot = null;
                Plugin.Log?.LogWarning("The crafting item preview could not build your character for armour, so armour shows its picture instead. " + ex.Message);
            }
            finally
            {
                ForceDisableInit.Invoke() = old;
            }
        }

        // The character's own gear is pushed onto the copy, the hands and back are emptied, the recipe's piece goes into its slot, and the copy is updated once by hand.
        private void Dress(Player player)
        {
            _dressDirty = false;
            _worn.Clear();
            if (_vis == null || player == null || _prefab == null) { _shown = false; return; }

            try
            {
                // Pushing reads true only while the character's gear is being pushed onto the
                // copy. The finally clears it even when the push throws.
                _pushing = true;
                Body(player);
                PushGear.Invoke(player, _vis, false);

                // Nothing held in the hands or carried on the back.
                _vis.SetRightItem(0, 0);
                _vis.SetLeftItem(0, 0, 0);
                _vis.SetRightBackItem(0, 0);
                _vis.SetLeftBackItem(0, 0, 0);

                int hash = _prefab.name.GetStableHashCode();
                // A slot outside 1 to 5 puts no recipe piece on. The figure then wears only the
                // character's own gear.
                switch (_slot)
                {
                    case 1: _vis.SetHelmetItem(hash); break;
                    case 2: _vis.SetChestItem(hash); break;
                    case 3: _vis.SetLegItem(hash); break;
                    case 4: _vis.SetShoulderItem(hash, _variant, _quality); break;
                    case 5: _vis.SetUtilityItem(hash); break;
                }
                // The one update by hand that turns the items set above into instances, since the
                // component itself is switched off.
                _vis.CustomUpdate(0f, 0f);
                _shown = true;
            }
            catch (Exception ex)
            {
                _shown = false;
                Plugin.Log?.LogWarning("The crafting item preview could not dress your character: " + ex.Message);
            }
            finally
            {
                _pushing = false;
            }

            // After the gear went on, the copy holds new instances. They are quieted, settled and
            // moved onto the stage's layer here, and only then gathered for the glow.
            Quiet();
            if (_bodyRoot != null)
            {
                Settle(_bodyRoot);
                Isolate(_bodyRoot);
            }
            Gather();
            _nextDraw = 0f;
        }

        // The copy takes the character's body model, skin colour and hair colour.
        private void Body(Player player)
        {
            VisEquipment mine = player.GetComponent<VisEquipment>();
            if (mine == null) return;
            if (BodyIndex != null) _vis.SetModel(BodyIndex(mine));
            if (SkinTone != null) _vis.SetSkinColor(SkinTone(mine));
            if (HairTone != null) _vis.SetHairColor(HairTone(mine));
        }

        // The instances the copy made for the chosen slot, for the glow to wrap.
        private void Gather()
        {
            _worn.Clear();
            if (_vis == null) return;
            switch (_slot)
            {
                case 1:
                    GameObject mask = HelmetShown != null ? HelmetShown(_vis) : null;
                    if (mask != null) _worn.Add(mask);
                    break;
                case 2: Take(ChestShown); break;
                case 3: Take(LegsShown); break;
                case 4: Take(CapeShown); break;
                case 5: Take(BeltShown); break;
            }
        }

        private void Take(AccessTools.FieldRef<VisEquipment, List<GameObject>> field)
        {
            List<GameObject> list = field != null ? field(_vis) : null;
            if (list == null) return;
            foreach (GameObject piece in list)
                if (piece != null) _worn.Add(piece);
        }

        // A stripped copy of the item's prefab, or of its `attach` child where it has one.
        private void MakeItem()
        {
            // Picks a child named exactly attach, while WearsOnBody accepts any name that starts
            // with attach.
            Transform source = Pick(_prefab);
            GameObject crate = new GameObject("CraftPreviewShelf");
            crate.SetActive(false);
            crate.layer = Layer;
            crate.transform.SetParent(_turntable, false);

            bool old = ForceDisableInit.Invoke();
            try
            {
                ForceDisableInit.Invoke() = true;
                GameObject made = UnityEngine.Object.Instantiate(source.gameObject, crate.transform, false);
                made.name = "CraftPreviewItem";
                made.transform.localPosition = Vector3.zero;
                made.transform.localRotation = Quaternion.identity;

                // Active while stripped; the `equiped` child is switched on as well.
                if (!made.activeSelf) made.SetActive(true);
                Strip(made, false);
                Transform pose = made.transform.Find("equiped");
                if (pose != null && !pose.gameObject.activeSelf) pose.gameObject.SetActive(true);

                Settle(made);
                Isolate(crate);
                // Also inside the try, so whatever wakes on the item copy still sees the network
                // switch on.
                crate.SetActive(true); // before the style is set.

                Style(made, _variant);
                _shelf = crate;
                _item = made;
            }
            catch (Exception ex)
            {
                UnityEngine.Object.Destroy(crate);
                _shelf = null;
                _item = null;
                if (!_toldItem)
                {
                    _toldItem = true;
                    Plugin.Log?.LogWarning("The crafting item preview could not build " + _prefab.name + ", so it shows its picture instead. " + ex.Message);
                }
            }
            finally
            {
                ForceDisableInit.Invoke() = old;
            }
        }

        // Whether the prefab has a child whose name starts with `attach`.
        internal static bool WearsOnBody(GameObject prefab)
        {
            if (prefab == null) return false;
            Transform whole = prefab.transform;
            for (int i = 0; i < whole.childCount; i++)
                if (whole.GetChild(i).name.StartsWith("attach", StringComparison.Ordinal)) return true;
            return false;
        }

        // The prefab's `attach` child if it has one, else the prefab itself.
        private static Transform Pick(GameObject prefab)
        {
            Transform whole = prefab.transform;
            for (int i = 0; i < whole.childCount; i++)
            {
                Transform child = whole.GetChild(i);
                if (child.name == "attach") return child;
            }
            return whole;
        }

        // The chosen variant, set on the copy's equipment visual where there is one.
        private static void Style(GameObject made, int variant)
        {
            // A negative variant leaves the item's own look.
            if (Visual == null || VisualSetup == null || MaterialMan.instance == null || variant < 0) return;
            try
            {
                foreach (MonoBehaviour each in made.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (each == null || !Visual.IsInstanceOfType(each)) continue;
                    VisualSetup.Invoke(each, new object[] { variant });
                    // Only the first equipment visual found is set up.
                    break;
                }
            }
            catch (Exception ex)
            {
                Plugin.Detail("Crafting item preview: the item's style could not be set: " + ex.Message);
            }
        }

        // The scripts a copy keeps: the material notifier and the equipment visual, and for the body also VisEquipment and ZNetView.
        private static bool Kept(MonoBehaviour script, bool body)
        {
            if (script is MaterialManNotifier) return true;
            if (Visual != null && Visual.IsInstanceOfType(script)) return true;
            return body && (script is VisEquipment || script is ZNetView);
        }

        // Every script not kept goes, and all joints, colliders and rigidbodies.
        private static void Strip(GameObject root, bool body)
        {
            // Removed at once rather than at the end of the frame, so the Settle and Isolate
            // passes that follow only find what stays.
            foreach (MonoBehaviour script in root.GetComponentsInChildren<MonoBehaviour>(true))
                if (script != null && !Kept(script, body)) UnityEngine.Object.DestroyImmediate(script);

            // Joints go before rigidbodies because a joint needs its rigidbody, so a rigidbody
            // still holding a joint cannot be removed.
            foreach (Joint joint in root.GetComponentsInChildren<Joint>(true))
                if (joint != null) UnityEngine.Object.DestroyImmediate(joint);
            foreach (Collider each in root.GetComponentsInChildren<Collider>(true))
                if (each != null) UnityEngine.Object.DestroyImmediate(each);
            foreach (Rigidbody each in root.GetComponentsInChildren<Rigidbody>(true))
                if (each != null) UnityEngine.Object.DestroyImmediate(each);
        }

        // Any script that turned up on the body once the gear went on is removed at the end of the frame.
        private void Quiet()
        {
            if (_bodyRoot == null) return;
            _bodyRoot.GetComponentsInChildren(true, _scripts);
            foreach (MonoBehaviour script in _scripts)
                if (script != null && !Kept(script, true)) UnityEngine.Object.Destroy(script);
            _scripts.Clear();
        }

        // Animators always run and fire no events, LODs stay at the finest, no shadows, and any light of its own is dimmed, shortened and kept to this stage.
        private static void Settle(GameObject root)
        {
            foreach (Animator animator in root.GetComponentsInChildren<Animator>(true))
                if (animator != null)
                {
                    animator.updateMode = AnimatorUpdateMode.Normal;
                    animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                    animator.applyRootMotion = false;
                    animator.fireEvents = false;
                }
            foreach (LODGroup group in root.GetComponentsInChildren<LODGroup>(true))
                if (group != null) group.ForceLOD(0);
            foreach (Renderer each in root.GetComponentsInChildren<Renderer>(true))
                if (each != null)
                {
                    each.shadowCastingMode = ShadowCastingMode.Off;
                    each.receiveShadows = false;
                }
            foreach (Light light in root.GetComponentsInChildren<Light>(true))
                if (light != null)
                {
                    // With LampCap 1.2 and LampReach 4, an item lamp of intensity 3 and range 10
                    // becomes 1.2 and 4. The stage's own lamps stay in charge.
                    light.intensity = Mathf.Min(light.intensity, LampCap);
                    light.range = Mathf.Min(light.range, LampReach);
                    light.shadows = LightShadows.None;
                    light.cullingMask = Mask;
                }
        }

        private static void Isolate(GameObject root)
        {
            foreach (Transform each in root.GetComponentsInChildren<Transform>(true))
                if (each != null && each.gameObject.layer != Layer) each.gameObject.layer = Layer;
        }

        // The bounds of the enabled renderers, leaving out particles, trails, lines and objects named `MP_`.
        private bool Measure(GameObject root, out Bounds bounds)
        {
            bounds = default;
            bool any = false;
            // Inactive renderers are skipped. The shared list is cleared after use so it holds no
            // renderers between calls.
            root.GetComponentsInChildren(false, _renderers);
            foreach (Renderer each in _renderers)
            {
                if (each == null || !each.enabled) continue;
                if (each is ParticleSystemRenderer || each is TrailRenderer || each is LineRenderer) continue;
                if (each.gameObject.name.StartsWith("MP_", StringComparison.Ordinal)) continue;
                if (!any) { bounds = each.bounds; any = true; }
                else bounds.Encapsulate(each.bounds);
            }
            _renderers.Clear();
            // A box whose diagonal is under about 0.001 counts as nothing to show.
            return any && bounds.size.sqrMagnitude > 0.000001f;
        }

        // Stands the item up along its longest side, centres it on the turntable and notes its size for the camera.
        private void Frame()
        {
            if (_item == null || _shelf == null) { _shown = false; return; }

            // Measured with the turntable and the shelf back at rest.
            Quaternion spin = _turntable.localRotation;
            _turntable.localRotation = Quaternion.identity;
            Transform mount = _shelf.transform;
            mount.localRotation = Quaternion.identity;
            mount.localPosition = Vector3.zero;
            try
            {
                if (!Measure(_item, out Bounds size)) { _shown = false; return; }

                // Turned so its longest side stands upright.
                switch (CraftPreviewMath.Longest(size.size.x, size.size.y, size.size.z))
                {
                    // Index 0 is x, laid upright by a quarter turn about z; 2 is z, tipped up
                    // about x. Any other index, y, already stands upright and is left as it is.
                    case 0: mount.localRotation = Quaternion.Euler(0f, 0f, 90f); break;
                    case 2: mount.localRotation = Quaternion.Euler(-90f, 0f, 0f); break;
                }
                // Measured again once turned, and centred on what it actually ends up as.
                if (!Measure(_item, out Bounds placed)) placed = size;

                // The turntable is at rest here, so the world centre turned into its space is the
                // offset to undo. Moving the mount by minus that sets the middle of the item on
                // the turntable's pivot.
                Vector3 middle = _turntable.InverseTransformPoint(placed.center);
                mount.localPosition = -middle;

                // Kept at least 0.02 so a flat piece does not bring the camera to zero distance.
                _width = Mathf.Max(0.02f, CraftPreviewMath.Across(placed.size.x, placed.size.z));
                _height = Mathf.Max(0.02f, placed.size.y);
                _shown = true;
            }
            finally
            {
                _turntable.localRotation = spin;
            }
        }

        // Rarity glow shells around what is shown, for a tier above zero on a piece without a glow of its own. Unwrapped first, so the last glow is not wrapped again.
        private void Glow()
        {
            RarityShell.Unwrap(_shells);
            // A tier of 0 or less, a piece with its own glow, or shells that are not ready leave
            // the piece bare. The old shells are already off.
            if (_tier <= 0 || _ownGlow || !RarityShell.Ready) return;
            float amount = CraftPreviewMath.GlowAlpha(_tier);
            Color tint = LootRarity.Tint(_tier);
            if (Worn)
            {
                foreach (GameObject piece in _worn)
                    RarityShell.Wrap(piece, _tier, tint, _shells, amount);
            }
            else if (_item != null)
            {
                RarityShell.Wrap(_item, _tier, tint, _shells, amount);
            }
            // The shells are moved onto the stage's layer.
            foreach (GameObject shell in _shells)
                if (shell != null) shell.layer = Layer;
        }

        // The rim light takes on the rarity tint, with a power from the tier and the quality.
        private void Lamps()
        {
            if (_rim == null) return;
            // At tier 1 and above the rim is 70% of the way from warm white to the rarity tint.
            _rim.color = _tier > 0 ? Color.Lerp(Warm, _tint, 0.7f) : Warm;
            _rim.intensity = CraftPreviewMath.RimPower(_tier, _quality);
        }

        // The camera is trained on the middle of what is shown, backed away far enough to take in its height across the widest width either way round - so what is seen is what the picture has room for, neither cut down the middle nor left at a speck floating in the middle of a black square.
        private void Aim()
        {
            if (_eye == null || _camera == null) return;
            // With no texture yet, an aspect of 0.8 is assumed.
            float aspect = _texture != null && _texture.height > 0 ? (float)_texture.width / _texture.height : 0.8f;
            float target, distance, size;
            if (Worn)
            {
                target = CraftPreviewMath.AimHeight(_slot, _zoom);
                distance = CraftPreviewMath.BodyDistance(_zoom);
                size = 1f;
            }
            else
            {
                target = 0f;
                distance = CraftPreviewMath.ItemDistance(_width, _height, 30f, aspect, _zoom);
                // For example, width 1 and height 2 give 1.2. The result is kept between 0.25 and
                // 1.6, so lamp spread and range never collapse or run away.
                size = Mathf.Clamp(Mathf.Max(_width, _height) * 0.6f, 0.25f, 1.6f);
            }

            Vector3 to = new Vector3(0f, target, 0f);
            float pitch = _tilt * Mathf.Deg2Rad;
            // For a tilt of 12 degrees at distance 2, the eye sits about 0.42 up and 1.96 back
            // from the target.
            Vector3 arm = new Vector3(0f, Mathf.Sin(pitch), Mathf.Cos(pitch)) * distance;
            _eye.localPosition = to + arm;
            _eye.localRotation = Quaternion.LookRotation(-arm, Vector3.up);
            // The near plane is 2% of the distance but no less than 0.02: at distance 3 it is
            // 0.06.
            _camera.nearClipPlane = Mathf.Max(0.02f, distance * 0.02f);
            // The far plane reaches at least 3 past the target, or three times the largest side.
            _camera.farClipPlane = distance + Mathf.Max(3f, Mathf.Max(_width, _height) * 3f);

            // Key, fill and rim lamps around the target, spread out with the size of what is shown.
            Place(_key, to + new Vector3(1.4f, 1.2f, 2.4f) * size, size);
            Place(_fill, to + new Vector3(-1.6f, 0.25f, 1.8f) * size, size);
            Place(_rim, to + new Vector3(0f, 0.95f, -2.2f) * size, size);
        }

        private static void Place(Light light, Vector3 at, float size)
        {
            if (light == null) return;
            light.transform.localPosition = at;
            // The range grows with size: 9 at size 1, 2.25 at the smallest size.
            light.range = 9f * size;
        }

        // Drag at the picture to turn whatever is on it; scroll over it to step the distance. Both only where the mouse actually is, and not while something covers the picture.
        private void Steer(bool blocked)
        {
            bool over = Over();

            if (over && !blocked)
            {
                float scroll = ZInput.GetMouseScrollWheel();
                if (Mathf.Abs(scroll) > 0.0001f)
                {
                    // Scroll is summed until it reaches one Notch of 0.1. Each full notch is one
                    // zoom step, and the rest is dropped.
                    _wheel += scroll;
                    if (Mathf.Abs(_wheel) >= Notch)
                    {
                        _zoom = CraftPreviewMath.Zoom(_zoom, Mathf.Sign(_wheel));
                        _wheel = 0f;
                        _nextDraw = 0f;
                    }
                }
            }
            else _wheel = 0f;

            if (!ZInput.GetMouseButton(0)) { _dragging = false; return; }
            // A drag only starts over the uncovered picture. Once started, it goes on while the
            // button is held, even off the picture.
            if (!_dragging)
            {
                if (!over || blocked) return;
                _dragging = true;
            }

            Vector2 move = ZInput.GetMouseDelta();
            if (move.sqrMagnitude < 0.00000001f) return;
            _yaw = CraftPreviewMath.Wrap(_yaw - move.x * TurnSpeed);
            _tilt = CraftPreviewMath.Tilt(_tilt, -move.y * TiltSpeed, Worn);
            _idle = 0f;
            _nextDraw = 0f;
        }

        private bool Over()
        {
            if (_view == null || !_view.isActiveAndEnabled) return false;
            Canvas canvas = _view.canvas != null ? _view.canvas.rootCanvas : null;
            // An overlay canvas needs a null camera for this test; any other mode uses its own
            // camera.
            Camera eye = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            return RectTransformUtility.RectangleContainsScreenPoint(_view.rectTransform, ZInput.pointerPosition, eye);
        }

        // The render texture is sized from the picture's rect in screen pixels, supersampled and capped, and only rebuilt when that size changes by several pixels.
        private void Weave()
        {
            if (_view == null || _camera == null) return;
            Rect frame = _view.rectTransform.rect;
            Canvas canvas = _view.canvas != null ? _view.canvas.rootCanvas : null;

            // On a canvas that is not an overlay, the image's scale over the canvas's scale, times
            // scaleFactor, turns rect units into screen pixels.
            float scale = Mathf.Abs(_view.rectTransform.lossyScale.x);
            if (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay)
            {
                float hosts = Mathf.Abs(canvas.transform.lossyScale.x);
                scale = hosts > 0.0001f ? scale / hosts * canvas.scaleFactor : canvas.scaleFactor;
            }
            if (scale < 0.01f) scale = 1f;

            // For example, a 640 by 480 rect at scale 1 gives 960, over MostPixels, so ease is
            // 0.8. The factor drops from 1.5 to 1.2 and the longer side asks for 768.
            float n = Mathf.Max(frame.width, frame.height) * scale * Supersample;
            float ease = n > MostPixels ? MostPixels / n : 1f;
            int width = CraftPreviewMath.Pixels(frame.width, scale * Supersample * ease, LeastPixels, MostPixels);
            int height = CraftPreviewMath.Pixels(frame.height, scale * Supersample * ease, LeastPixels, MostPixels);

            // A change under 8 pixels on both sides keeps the texture, so small layout jitter does
            // not rebuild it every tick.
            if (_texture != null && Mathf.Abs(_texture.width - width) < 8 && Mathf.Abs(_texture.height - height) < 8)
            {
                if (_camera.targetTexture != _texture)
                {
                    _camera.targetTexture = _texture;
                    _camera.ResetAspect();
                }
                if (_view.texture != _texture)
                {
                    _view.texture = _texture;
                    _view.enabled = true;
                }
                return;
            }

            if (_texture != null)
            {
                // Detached from the camera before it is released.
                _camera.targetTexture = null;
                _texture.Release();
                UnityEngine.Object.Destroy(_texture);
            }
            _texture = new RenderTexture(width, height, 24, RenderTextureFormat.Default)
            {
                name = "CysaRaCraftPreview",
                antiAliasing = 1,
                useMipMap = false,
                autoGenerateMips = false
            };
            _texture.filterMode = FilterMode.Bilinear;
            _texture.wrapMode = TextureWrapMode.Clamp;
            _texture.Create();

            _camera.targetTexture = _texture;
            _camera.ResetAspect();
            _view.texture = _texture;
            _view.enabled = true;
            _nextDraw = 0f;
        }

        // One picture through the stage camera, with the world's sun, fog and ambient light set aside for that frame.
        private void Draw()
        {
            if (_camera == null || _texture == null || _stage == null || !_stage.activeSelf) return;

            // The world's sun is kept off the stage's layer for the frame.
            Light sun = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
            int save = sun != null ? sun.cullingMask : 0;
            // No fog and a flat ambient light for the frame, put back afterwards.
            bool mist = RenderSettings.fog;
            AmbientMode ambient = RenderSettings.ambientMode;
            Color lit = RenderSettings.ambientLight;
            float light = RenderSettings.ambientIntensity;
            try
            {
                // Only the stage's layer is taken off the sun's mask. The finally puts the saved
                // mask back even when drawing throws.
                if (sun != null) sun.cullingMask = save & ~Mask;
                RenderSettings.fog = false;
                RenderSettings.ambientMode = AmbientMode.Flat;
                RenderSettings.ambientLight = Ambient;
                RenderSettings.ambientIntensity = 1f;
                _camera.Render();
            }
            catch (Exception ex)
            {
                if (!_failed) Plugin.Log?.LogWarning("The crafting item preview could not draw, so it shows the item's picture instead. " + ex.Message);
                _failed = true;
            }
            finally
            {
                if (sun != null) sun.cullingMask = save;
                RenderSettings.fog = mist;
                RenderSettings.ambientMode = ambient;
                RenderSettings.ambientLight = lit;
                RenderSettings.ambientIntensity = light;
            }
        }

        // The stage is pulled far below the world and well away from it, so nothing of the world draws in it - its own lights stand in for all of it.
        private static readonly Vector3 StagePlace = new Vector3(-60f, -5200f, 60f);

        private static readonly Color Warm = new Color(1f, 0.93f, 0.8f, 1f);
        private static readonly Color KeyTint = new Color(1f, 0.96f, 0.88f, 1f);
        private static readonly Color FillTint = new Color(0.72f, 0.79f, 0.95f, 1f);
        private static readonly Color Ambient = new Color(0.36f, 0.34f, 0.32f, 1f);

        private static readonly Action<Humanoid, VisEquipment, bool> PushGear = SafeAccess.Call<Action<Humanoid, VisEquipment, bool>>(
            typeof(Humanoid), "SetupVisEquipment", new Type[] { typeof(VisEquipment), typeof(bool) });
        // The game's switch that keeps network views from setting up; on while copies are made, and set back before returning, whatever happens.
        private static readonly AccessTools.FieldRef<bool> ForceDisableInit = SafeAccess.StaticFieldRef<bool>(typeof(ZNetView), "m_forceDisableInit");

        // The character's body model and colours, and the instances shown for each slot.
        private static readonly AccessTools.FieldRef<VisEquipment, int> BodyIndex = SafeAccess.FieldRef<VisEquipment, int>("m_modelIndex");
        private static readonly AccessTools.FieldRef<VisEquipment, Vector3> SkinTone = SafeAccess.FieldRef<VisEquipment, Vector3>("m_skinColor");
        private static readonly AccessTools.FieldRef<VisEquipment, Vector3> HairTone = SafeAccess.FieldRef<VisEquipment, Vector3>("m_hairColor");
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> HelmetShown = SafeAccess.FieldRef<VisEquipment, GameObject>("m_helmetItemInstance");
        private static readonly AccessTools.FieldRef<VisEquipment, List<GameObject>> ChestShown = SafeAccess.FieldRef<VisEquipment, List<GameObject>>("m_chestItemInstances");
        private static readonly AccessTools.FieldRef<VisEquipment, List<GameObject>> LegsShown = SafeAccess.FieldRef<VisEquipment, List<GameObject>>("m_legItemInstances");
        private static readonly AccessTools.FieldRef<VisEquipment, List<GameObject>> CapeShown = SafeAccess.FieldRef<VisEquipment, List<GameObject>>("m_shoulderItemInstances");
        private static readonly AccessTools.FieldRef<VisEquipment, List<GameObject>> BeltShown = SafeAccess.FieldRef<VisEquipment, List<GameObject>>("m_utilityItemInstances");
        private static readonly Type Visual = AccessTools.TypeByName("IEquipmentVisual");
        private static readonly MethodInfo VisualSetup = Visual != null ? AccessTools.Method(Visual, "Setup", new Type[] { typeof(int) }) : null;
    }
}
