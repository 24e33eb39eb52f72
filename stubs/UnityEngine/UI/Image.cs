// The engine's plain stand-in: a UI image; it holds its sprite, kind and fill.
namespace UnityEngine.UI
{
    public class Image : MaskableGraphic
    {
        private Sprite _overrideSprite;

        public enum Type
        {
            Simple,
            Sliced,
            Tiled,
            Filled
        }

        public Sprite sprite { get; set; }

        public Sprite overrideSprite
        {
            get => _overrideSprite != null ? _overrideSprite : sprite;
            set => _overrideSprite = value;
        }

        public Type type { get; set; }

        public bool fillCenter { get; set; } = true;

        public bool preserveAspect { get; set; }

        public float pixelsPerUnitMultiplier { get; set; } = 1f;

        /// <summary>
        /// Unlike Unity, with no sprite this gives white and never falls back to the material's
        /// main texture.
        /// </summary>
        public override Texture mainTexture
        {
            get
            {
                Sprite shown = overrideSprite;
                return shown != null ? shown.texture : s_WhiteTexture;
            }
        }
    }
}
