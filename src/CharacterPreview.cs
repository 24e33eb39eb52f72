// The character preview: a turning likeness of the local player, wearing what the player wears, in the bag screen's portrait cradle.
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    /// <summary>
    /// While the bag is open and the preview is on, a copy of the local player's body stands far out
    /// of sight and a camera of its own draws it into a picture in the equipment panel's cradle
    /// (EquipmentPanel.PortraitFor), or wherever the layout editor has put it ("preview"). Every gear
    /// change of the local player dresses the copy again (Changed); it goes when the player goes
    /// (Drop).
    /// </summary>
    internal static class CharacterPreview
    {
        private const string LayoutId = "preview";
        private const float TurnPerSecond = 20f;
        // Far above the world, where nothing else stands in the picture.
        private static readonly Vector3 Stage = new Vector3(0f, 5000f, 0f);

        /// <summary>Whether the bag screen shows the preview.</summary>
        internal static PlayerOption<bool> Enabled;

        private static RectTransform _rect;
        private static RawImage _view;
        private static RenderTexture _texture;
        private static Camera _camera;
        private static GameObject _model;
        private static bool _dirty = true;
        private static float _turn;

        internal static bool On => Enabled != null && Enabled.Value;

        /// <summary>The equipment panel makes room for the portrait while the preview is on.</summary>
        internal static bool Wanted => On;

        internal static bool Showing => _rect != null && _rect.gameObject.activeInHierarchy;

        internal static RectTransform LayoutRect => _rect;

        /// <summary>Placed by the player with the layout editor, away from the cradle.</summary>
        internal static bool Pinned => HudLayout.Moved(LayoutId);

        internal static void Tick(InventoryGui gui)
        {
            Player me = Player.m_localPlayer;
            if (!On || gui == null || me == null || !InventoryGui.IsVisible())
            {
                Hide();
                return;
            }
            if (_rect == null) Build(gui);
            if (_rect == null) return;

            RectTransform cradle = EquipmentPanel.PortraitFor(gui);
            if (!Pinned && cradle != null)
            {
                if (_rect.parent != cradle) _rect.SetParent(cradle, false);
                _rect.anchorMin = Vector2.zero;
                _rect.anchorMax = Vector2.one;
                _rect.offsetMin = Vector2.zero;
                _rect.offsetMax = Vector2.zero;
            }
            else if (cradle == null && !Pinned)
            {
                Hide();
                return;
            }
            if (!_rect.gameObject.activeSelf) _rect.gameObject.SetActive(true);

            if (_dirty || _model == null) Dress(me);
            _turn = Mathf.Repeat(_turn + TurnPerSecond * Time.unscaledDeltaTime, 360f);
            if (_model != null) _model.transform.rotation = Quaternion.Euler(0f, 180f + _turn, 0f);
            if (_camera != null) _camera.enabled = true;
        }

        /// <summary>A gear change: the local player's dresses the copy again on the next frame.</summary>
        internal static void Changed(Humanoid humanoid, VisEquipment visEq)
        {
            if (humanoid != null && humanoid == Player.m_localPlayer) _dirty = true;
        }

        internal static void Drop()
        {
            if (_model != null) Object.Destroy(_model);
            if (_camera != null)
            {
                _camera.targetTexture = null;
                Object.Destroy(_camera.gameObject);
            }
            if (_texture != null)
            {
                _texture.Release();
                Object.Destroy(_texture);
            }
            if (_rect != null) Object.Destroy(_rect.gameObject);
            _model = null;
            _camera = null;
            _texture = null;
            _rect = null;
            _view = null;
            _dirty = true;
        }

        private static void Hide()
        {
            if (_rect != null && _rect.gameObject.activeSelf) _rect.gameObject.SetActive(false);
            if (_camera != null) _camera.enabled = false;
        }

        private static void Build(InventoryGui gui)
        {
            Transform parent = gui.m_player != null ? gui.m_player.parent : gui.transform;
            var box = new GameObject("CysaRaCharacterPreview", typeof(RectTransform), typeof(RawImage));
            _rect = (RectTransform)box.transform;
            _rect.SetParent(parent, false);
            _rect.sizeDelta = new Vector2(180f, 280f);
            _view = box.GetComponent<RawImage>();
            _view.raycastTarget = false;

            _texture = new RenderTexture(256, 400, 24) { name = "CysaRaCharacterPreview" };
            _texture.Create();
            _view.texture = _texture;

            var eye = new GameObject("CysaRaCharacterPreviewCamera");
            Object.DontDestroyOnLoad(eye);
            _camera = eye.AddComponent<Camera>();
            _camera.targetTexture = _texture;
            _camera.clearFlags = CameraClearFlags.SolidColor;
            _camera.backgroundColor = new Color(0f, 0f, 0f, 0f);
            _camera.fieldOfView = 30f;
            _camera.nearClipPlane = 0.1f;
            _camera.farClipPlane = 20f;
            eye.transform.position = Stage + new Vector3(0f, 1f, 4.2f);
            eye.transform.rotation = Quaternion.LookRotation(Vector3.back);
            _dirty = true;
        }

        // A fresh copy of the player's body as it is dressed now, standing on the stage.
        private static void Dress(Player me)
        {
            _dirty = false;
            if (_model != null) Object.Destroy(_model);
            _model = null;
            GameObject body = me.m_visual;
            if (body == null) return;
            _model = Object.Instantiate(body, Stage, Quaternion.Euler(0f, 180f + _turn, 0f));
            _model.name = "CysaRaCharacterPreviewBody";
            Object.DontDestroyOnLoad(_model);
            // The copy only shows: no sounds, lights or effects of its own.
            foreach (AudioSource sound in _model.GetComponentsInChildren<AudioSource>(true)) sound.enabled = false;
            foreach (Light light in _model.GetComponentsInChildren<Light>(true)) light.enabled = false;
            foreach (ParticleSystem ps in _model.GetComponentsInChildren<ParticleSystem>(true)) ps.Stop(true);
        }
    }
}
