// The engine's plain stand-in: a UI image of a texture; it holds its texture and UV rectangle.
namespace UnityEngine.UI
{
    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }

        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        public override Texture mainTexture => texture != null ? texture : s_WhiteTexture;
    }
}
