using System;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content;

/// <summary>A small three dimensional model of the player, dressed in the armour being painted, drawn into a texture the painter can show.</summary>
internal sealed class PaintPreview
{
    /// <summary>The game's own call that puts a humanoid's gear onto a VisEquipment.</summary>
    private static readonly Action<Humanoid, VisEquipment, bool> PushGear =
        SafeAccess.Call<Action<Humanoid, VisEquipment, bool>>(
            typeof(Humanoid), "SetupVisEquipment", typeof(VisEquipment), typeof(bool));

    /// <summary>
    /// Turned on for the instantiate, so the copied player does not register itself on the network
    /// as a real object.
    /// </summary>
    private static readonly AccessTools.FieldRef<bool> ForceDisableInit =
        SafeAccess.StaticFieldRef<bool>(typeof(ZNetView), "m_forceDisableInit");

    /// <summary>
    /// These are read from the live player, so the model has the same body, skin and hair.
    /// </summary>
    private static readonly AccessTools.FieldRef<VisEquipment, int> BodyIndex =
        SafeAccess.FieldRef<VisEquipment, int>("m_modelIndex");

    private static readonly AccessTools.FieldRef<VisEquipment, Vector3> SkinTone =
        SafeAccess.FieldRef<VisEquipment, Vector3>("m_skinColor");

    private static readonly AccessTools.FieldRef<VisEquipment, Vector3> HairTone =
        SafeAccess.FieldRef<VisEquipment, Vector3>("m_hairColor");

    /// <summary>Somewhere far below the world, so no camera the game keeps anywhere else
    /// picks this picture up.</summary>
    private static readonly Vector3 StagePlace = new Vector3(60f, -5000f, 60f);

    /// <summary>How high the camera stands, measured up from the stage's feet.</summary>
    private const float AimHeight = 0.95f;

    /// <summary>How far the camera stands back from that point.</summary>
    private const float CameraBack = 3.7f;

    /// <summary>The camera's field of view, in degrees.</summary>
    private const float CameraFov = 30f;

    /// <summary>How fast a drag turns the model, in degrees for each pixel moved.</summary>
    private const float TurnSpeed = 0.6f;

    /// <summary>Renders a second.</summary>
    private const float Rate = 24f;

    /// <summary>The shortest a staging is let stand before the next repaint, so a row being dragged across does not repaint the model once a frame.</summary>
    private const float ShortestStage = 0.35f;

    /// <summary>Enough to look good and keep the texture small.</summary>
    private const int MostPixels = 640;

    /// <summary>Set when something stops the preview working for good, so it is reported once and the icon stays in its place, instead of every frame.</summary>
    private static bool _failed;

    /// <summary>
    /// The UI slot the texture is shown in. It is owned by the caller, and Drop only clears its
    /// texture.
    /// </summary>
    private readonly RawImage _view;

    /// <summary>The staged copy of the player, its camera and the texture it draws into.</summary>
    private GameObject _stage;
    private Transform _model;
    private VisEquipment _vis;
    private Camera _camera;
    private RenderTexture _texture;

    private bool _dragging;
    private float _nextDraw;
    private float _stagedAt;

    /// <summary>What the model is dressed in and the paint on it, so it is redone only
    /// when either changes.</summary>
    private ItemDrop.ItemData _wear;
    /// <summary>
    /// Five paint values. Want copies only as many as both arrays share, so a shorter array leaves
    /// the rest as they were.
    /// </summary>
    private readonly long[] _paint = new long[5];
    private bool _dressDirty = true;
    private bool _paintDirty = true;
    private readonly System.Collections.Generic.List<MonoBehaviour> _scripts =
        new System.Collections.Generic.List<MonoBehaviour>();

    internal PaintPreview(RawImage view)
    {
        _view = view;
    }

    /// <summary>True once it is known that nothing about this will work, so the picker can
    /// say an icon stands in for the model rather than showing a black rectangle and no reason.</summary>
    internal bool Broken => _failed;

    /// <summary>What the model should be dressed in, and what it should be wearing over that; nothing is made until the next frame, so a whole row being dragged across is one picture, not one per pixel.</summary>
    internal void Want(ItemDrop.ItemData wear, long[] paint)
    {
        // A change of item is compared by reference, so a different instance of the same piece
        // still counts as a change.
        if (wear != _wear)
        {
            _wear = wear;
            _dressDirty = true;
        }
        bool any = false;
        for (int i = 0; i < _paint.Length && i < paint.Length; i++)
        {
            if (_paint[i] != paint[i]) { _paint[i] = paint[i]; any = true; }
        }
        if (any) _paintDirty = true;
    }

    /// <summary>Asks for the model to be dressed again on the next frame.</summary>
    internal void Redress()
    {
        _dressDirty = true;
    }

    /// <summary>Builds it on the first frame there is something to build it from, and from then keeps it dressed, painted and drawn.</summary>
    internal void Tick()
    {
        if (_failed || _view == null) return;
        Player player = Player.m_localPlayer;
        if (player == null) return;
        // Raise may fail and set _failed. The stage then stays null and later frames return at the
        // first line.
        if (_stage == null) { Raise(); if (_stage == null) return; }
        Weave();
        Turn();
        // A redress also applies the paint, so a pending paint waits only when no dress is due. A
        // paint alone waits ShortestStage after the last staging.
        if (_dressDirty) Dress(player);
        else if (_paintDirty && Time.unscaledTime - _stagedAt >= ShortestStage) Paint();

        if (Time.unscaledTime >= _nextDraw)
        {
            // Caps drawing at Rate, 24 times a second, about every 42 ms. Dress and Paint reset
            // _nextDraw to 0, so a change draws at once.
            _nextDraw = Time.unscaledTime + 1f / Rate;
            Draw();
        }
    }

    /// <summary>Undoes the staging behind it and frees the stage and the texture.</summary>
    internal void Drop()
    {
        // Removes this model's entry from the staged paint before the model is destroyed.
        if (_vis != null) ArmourPaint.Unstage(_vis);
        // The texture is taken off the camera before it is released.
        if (_camera != null) _camera.targetTexture = null;
        if (_stage != null) UnityEngine.Object.Destroy(_stage);
        if (_texture != null)
        {
            _texture.Release();
            UnityEngine.Object.Destroy(_texture);
        }
        if (_view != null) _view.texture = null;
        _stage = null;
        _model = null;
        _vis = null;
        _camera = null;
        _texture = null;
        // Clearing _wear makes the next Want count as a change. _failed stays set, because it is
        // shared by all previews.
        _wear = null;
    }

    // Copies the game's player prefab onto a stage of its own, with its own lamps and camera.
    private void Raise()
    {
        GameObject prefab = Game.instance != null ? Game.instance.m_playerPrefab : null;
        if (prefab == null && ZNetScene.instance != null) prefab = ZNetScene.instance.GetPrefab("Player");
        // Without the prefab or either reflected member nothing can work, so this fails for good
        // instead of retrying every frame.
        if (prefab == null || ForceDisableInit == null || PushGear == null) { _failed = true; return; }

        GameObject root = new GameObject("CysaRaPaintStage");
        // Kept inactive while building, so no Awake or OnEnable runs on the copy before it is
        // stripped.
        root.SetActive(false);
        root.transform.position = StagePlace;
        root.transform.rotation = Quaternion.identity;

        // The flag is global, so its old value is put back on both paths.
        bool was = ForceDisableInit();
        GameObject body;
        try
        {
            ForceDisableInit() = true;
            body = UnityEngine.Object.Instantiate(prefab, root.transform);
            body.name = "PaintBody";
            body.transform.localPosition = Vector3.zero;
            body.transform.localRotation = Quaternion.identity;
            Strip(body);
            Settle(body);
            // Activated only after Strip, so only VisEquipment, ZNetView, animators and renderers
            // wake.
            root.SetActive(true);
        }
        catch (Exception ex)
        {
            ForceDisableInit() = was;
            UnityEngine.Object.Destroy(root);
            _failed = true;
            Plugin.Log.LogWarning("The painter's table could not build its preview, so it shows the piece's icon instead. "
                + ex.Message);
            return;
        }
        ForceDisableInit() = was;

        _vis = body.GetComponent<VisEquipment>();
        if (_vis == null) { UnityEngine.Object.Destroy(root); _failed = true; return; }
        // Off, so it only updates when the preview asks it to.
        _vis.enabled = false;

        _stage = root;
        _model = body.transform;
        _model.localRotation = Quaternion.Euler(0f, 20f, 0f);

        Lamp("KeyLight", new Vector3(1.4f, 2.1f, 2.4f), new Color(1.0f, 0.96f, 0.88f), 3.4f);
        Lamp("FillLight", new Vector3(-1.6f, 1.2f, 1.8f), new Color(0.72f, 0.79f, 0.95f), 1.6f);
        Lamp("RimLight", new Vector3(0f, 1.9f, -2.2f), new Color(0.95f, 0.88f, 0.7f), 2.0f);

        GameObject eye = new GameObject("PaintCamera");
        eye.transform.SetParent(root.transform, false);
        eye.transform.localPosition = new Vector3(0f, AimHeight, CameraBack);
        // Turned to face back toward the model, which stands at the origin facing +Z after its own
        // 20° turn.
        eye.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);

        _camera = eye.AddComponent<Camera>();
        // Disabled so Unity never renders it by itself. It draws only through Render in Draw.
        _camera.enabled = false;
        _camera.clearFlags = CameraClearFlags.SolidColor;
        _camera.backgroundColor = new Color(0.07f, 0.04f, 0.09f, 1f);
        _camera.orthographic = false;
        _camera.fieldOfView = CameraFov;
        _camera.nearClipPlane = 0.05f;
        _camera.farClipPlane = 12f;
        // Rendered before any other camera in case it is ever enabled.
        _camera.depth = -100f;
        _camera.allowHDR = false;
        _camera.allowMSAA = false;
        _camera.useOcclusionCulling = false;
        // Forward, which is all a one model picture needs.
        _camera.renderingPath = RenderingPath.Forward;

        _dressDirty = true;
    }

    /// <summary>A point light with no shadows, placed on the stage.</summary>
    private void Lamp(string name, Vector3 where, Color tint, float power)
    {
        GameObject lamp = new GameObject(name);
        lamp.transform.SetParent(_stage.transform, false);
        lamp.transform.localPosition = where;
        Light light = lamp.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = tint;
        light.intensity = power;
        light.range = 9f;
        light.shadows = LightShadows.None;
        // Forced to per-pixel lighting so each of the three lamps lights the model even under a
        // pixel light limit.
        light.renderMode = LightRenderMode.ForcePixel;
    }

    /// <summary>Every script but the VisEquipment and ZNetView, and every joint, collider and rigidbody the player prefab has is taken off, so the copy is nothing but meshes already posed and skinned.</summary>
    private static void Strip(GameObject clone)
    {
        foreach (MonoBehaviour script in clone.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (script == null || script is VisEquipment || script is ZNetView) continue;
            // DestroyImmediate, because the copy is activated right after and a deferred destroy
            // would let these scripts wake first.
            UnityEngine.Object.DestroyImmediate(script);
        }
        foreach (Joint joint in clone.GetComponentsInChildren<Joint>(true))
            if (joint != null) UnityEngine.Object.DestroyImmediate(joint);
        foreach (Collider collider in clone.GetComponentsInChildren<Collider>(true))
            if (collider != null) UnityEngine.Object.DestroyImmediate(collider);
        foreach (Rigidbody body in clone.GetComponentsInChildren<Rigidbody>(true))
            if (body != null) UnityEngine.Object.DestroyImmediate(body);
    }

    /// <summary>Each model's level of detail is pinned to its first one, or a camera can
    /// land one apart from another of the same body; and no shadow is cast or received at all.</summary>
    private static void Settle(GameObject clone)
    {
        foreach (Animator animator in clone.GetComponentsInChildren<Animator>(true))
        {
            if (animator == null) continue;
            // No root motion and no events, so it cannot move itself or call anything.
            animator.updateMode = AnimatorUpdateMode.Normal;
            // Keeps animating though no game camera sees it far below the world.
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            animator.applyRootMotion = false;
            animator.fireEvents = false;
        }
        foreach (LODGroup group in clone.GetComponentsInChildren<LODGroup>(true))
            if (group != null) group.ForceLOD(0);
        foreach (Renderer renderer in clone.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer == null) continue;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }
    }

    /// <summary>Scales the picture to how big the slot actually is on screen, because a
    /// fixed one is too sharp to look at under upscaling and too blurry to read at the
    /// smallest size the row can be dragged to; the texture is only remade when that size changes by a few pixels.</summary>
    private void Weave()
    {
        Rect frame = _view.rectTransform.rect;
        float scale = Mathf.Abs(_view.rectTransform.lossyScale.x);
        Canvas canvas = _view.canvas != null ? _view.canvas.rootCanvas : null;
        if (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay)
        {
            float up = Mathf.Abs(canvas.transform.lossyScale.x);
            // On a non-overlay canvas the slot's world scale is turned back into screen pixels
            // through the canvas scale factor.
            scale = up > 0.0001f ? (scale / up) * canvas.scaleFactor : canvas.scaleFactor;
        }
        // Treats a degenerate scale as 1 rather than making a texture of one pixel.
        if (scale < 0.01f) scale = 1f;

        float width = Mathf.Max(frame.width * scale, 1f);
        float height = Mathf.Max(frame.height * scale, 1f);
        // Shrinks the longest side to at most 640. For example, 1280×960 becomes 640×480. Neither
        // side goes below 32.
        float fit = Mathf.Min(1f, MostPixels / Mathf.Max(width, height));
        int perWidth = Mathf.Max(32, Mathf.RoundToInt(width * fit));
        int perHeight = Mathf.Max(32, Mathf.RoundToInt(height * fit));
        // A change under 8 pixels on both sides keeps the current texture, so slight resizing does
        // not reallocate every frame.
        if (_texture != null && Mathf.Abs(_texture.width - perWidth) < 8 && Mathf.Abs(_texture.height - perHeight) < 8) return;

        if (_texture != null)
        {
            // Detached from the camera before release, so the camera never keeps a freed target.
            _camera.targetTexture = null;
            _texture.Release();
            UnityEngine.Object.Destroy(_texture);
        }
        _texture = new RenderTexture(perWidth, perHeight, 24, RenderTextureFormat.Default)
        {
            name = "CysaRaPaintPreview",
            antiAliasing = 1,
            useMipMap = false,
            autoGenerateMips = false
        };
        // Bilinear, so a slot drawn larger than its own texture stays smooth.
        _texture.filterMode = FilterMode.Bilinear;
        _texture.wrapMode = TextureWrapMode.Clamp;
        _texture.Create();

        _camera.targetTexture = _texture;
        _view.texture = _texture;
        _view.enabled = true;
        // Draws on this frame, so the new texture never shows empty.
        _nextDraw = 0f;
    }

    /// <summary>Everything that puts a look on the model, run once when either what is
    /// worn or what it is dressed in has actually changed.</summary>
    private void Dress(Player player)
    {
        _dressDirty = false;
        // Dressing also applies the paint, so both flags clear together.
        _paintDirty = false;
        _stagedAt = Time.unscaledTime;
        // Staged before the dressing, so the first dressing already shows the paint.
        ArmourPaint.Staged[_vis] = (long[])_paint.Clone();
        try
        {
            Body(player);
            PushGear(player, _vis, false);
            Wear();
            // Driven by hand because the component is disabled.
            _vis.CustomUpdate(0f, 0f);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("The painter's table preview could not dress the model: " + ex.Message);
        }
        // Run even when dressing threw, since a partial dressing may still have added scripts.
        Quiet();
        _nextDraw = 0f;
    }

    /// <summary>Only the staging has changed since the model was last dressed, so this
    /// re-runs just the paint and leaves the model itself alone.</summary>
    private void Paint()
    {
        _paintDirty = false;
        _stagedAt = Time.unscaledTime;
        ArmourPaint.Staged[_vis] = (long[])_paint.Clone();
        try
        {
            _vis.CustomUpdate(0f, 0f);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("The painter's table preview could not paint the model: " + ex.Message);
        }
        _nextDraw = 0f;
    }

    /// <summary>The body shape, skin and hair of the live player, copied onto the model.</summary>
    private void Body(Player player)
    {
        VisEquipment live = player.GetComponent<VisEquipment>();
        if (live == null) return;
        if (BodyIndex != null) _vis.SetModel(BodyIndex(live));
        if (SkinTone != null) _vis.SetSkinColor(SkinTone(live));
        if (HairTone != null) _vis.SetHairColor(HairTone(live));
    }

    /// <summary>The one piece being painted, put on the model in the slot its kind of item goes to.</summary>
    private void Wear()
    {
        if (_wear?.m_dropPrefab == null || _wear.m_shared == null) return;
        int id = _wear.m_dropPrefab.name.GetStableHashCode();
        switch (_wear.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Helmet:
                _vis.SetHelmetItem(id);
                break;
            case ItemDrop.ItemData.ItemType.Chest:
                _vis.SetChestItem(id);
                break;
            case ItemDrop.ItemData.ItemType.Legs:
                _vis.SetLegItem(id);
                break;
            case ItemDrop.ItemData.ItemType.Shoulder:
                _vis.SetShoulderItem(id, _wear.m_variant, _wear.m_quality);
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                _vis.SetLeftBackItem(0, 0, 0);
                _vis.SetLeftItem(id, _wear.m_variant, _wear.m_quality);
                break;
        }
    }

    /// <summary>Every script the dressing brought onto the model, but its VisEquipment and
    /// ZNetView, is taken off again, so nothing worn on it runs on its own.</summary>
    private void Quiet()
    {
        if (_model == null) return;
        // The list is reused to avoid an allocation per dress, and cleared after.
        _model.GetComponentsInChildren(true, _scripts);
        foreach (MonoBehaviour script in _scripts)
        {
            if (script == null || script is VisEquipment || script is ZNetView) continue;
            // Destroy is deferred to the end of the frame here, unlike in Strip, since the stage
            // is already active.
            UnityEngine.Object.Destroy(script);
        }
        _scripts.Clear();
    }

    /// <summary>Turns about the model's own vertical axis while the left mouse button is
    /// held; only once the press began on the picture, so dragging across
    /// the picker's own window elsewhere does not spin this at all.</summary>
    private void Turn()
    {
        if (_model == null) return;
        // Releasing the button always ends a drag.
        if (!ZInput.GetMouseButton(0)) { _dragging = false; return; }
        if (!_dragging)
        {
            Canvas canvas = _view.canvas != null ? _view.canvas.rootCanvas : null;
            // An overlay canvas needs no camera for the hit test. Other modes use the canvas
            // camera.
            Camera stage = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            if (!RectTransformUtility.RectangleContainsScreenPoint(_view.rectTransform, Input.mousePosition, stage)) return;
            _dragging = true;
        }
        float x = ZInput.GetMouseDelta().x;
        // Dragging right turns the model the other way. For example, 10 pixels turns it by 6°.
        if (Mathf.Abs(x) > 0.0001f) _model.Rotate(0f, -x * TurnSpeed, 0f);
    }

    /// <summary>Turns the model about its own vertical axis by the given degrees.</summary>
    internal void Spin(float degrees)
    {
        if (_model != null) _model.Rotate(0f, degrees, 0f);
    }

    /// <summary>Renders the stage on its own, with fog off and a flat ambient light for
    /// this one render only, so the world's fog and night do not reach the picture.</summary>
    private void Draw()
    {
        if (_camera == null || _texture == null || _stage == null) return;
        // The global render settings are saved so the finally block restores them even if Render
        // throws.
        bool fog = RenderSettings.fog;
        UnityEngine.Rendering.AmbientMode mode = RenderSettings.ambientMode;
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
        catch (Exception ex)
        {
            if (!_failed) Plugin.Log.LogWarning("The painter's table preview could not draw: " + ex.Message);
            // A draw failure stops every preview for good, and is logged only the first time.
            _failed = true;
        }
        finally
        {
            RenderSettings.fog = fog;
            RenderSettings.ambientMode = mode;
            RenderSettings.ambientLight = ambient;
            RenderSettings.ambientIntensity = intensity;
        }
    }
}
