// The engine's plain stand-in: Sprite, a part of a texture (texture, rect, pivot, pixels per unit kept).
using System;

namespace UnityEngine
{
    /// <summary>
    /// A sprite keeps its texture rect, and the pivot is converted from the normalized argument to
    /// pixels. The extrude, meshType and physics-shape arguments are ignored.
    /// </summary>
    public sealed class Sprite : Object
    {
        private Sprite()
        {
        }

        public Texture2D texture { get; private set; }

        public Rect rect { get; private set; }

        public Rect textureRect => rect;

        public Vector2 pivot { get; private set; }

        public float pixelsPerUnit { get; private set; } = 100f;

        public Vector4 border { get; private set; }

        public Bounds bounds
        {
            get
            {
                float unit = pixelsPerUnit > 0f ? pixelsPerUnit : 100f;
                var size = new Vector3(rect.width / unit, rect.height / unit, 0f);
                var center = new Vector3((rect.width * 0.5f - pivot.x) / unit, (rect.height * 0.5f - pivot.y) / unit, 0f);
                return new Bounds(center, size);
            }
        }

        public bool packed => false;

        /// <summary>
        /// This is always a full-rect quad in pixels from the rect's corner, while Unity gives mesh
        /// vertices in local units about the pivot.
        /// </summary>
        public Vector2[] vertices => new[] { new Vector2(0f, 0f), new Vector2(rect.width, 0f), new Vector2(0f, rect.height), new Vector2(rect.width, rect.height) };

        public ushort[] triangles => new ushort[] { 0, 2, 1, 2, 3, 1 };

        public Vector2[] uv
        {
            get
            {
                float width = texture != null && texture.width > 0 ? texture.width : 1f;
                float height = texture != null && texture.height > 0 ? texture.height : 1f;
                return new[]
                {
                    new Vector2(rect.xMin / width, rect.yMin / height),
                    new Vector2(rect.xMax / width, rect.yMin / height),
                    new Vector2(rect.xMin / width, rect.yMax / height),
                    new Vector2(rect.xMax / width, rect.yMax / height)
                };
            }
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0u, SpriteMeshType.Tight, Vector4.zero, false);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0u, SpriteMeshType.Tight, Vector4.zero, false);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude) => Create(texture, rect, pivot, pixelsPerUnit, extrude, SpriteMeshType.Tight, Vector4.zero, false);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero, false);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, border, false);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border, bool generateFallbackPhysicsShape)
        {
            if (texture == null)
            {
                return null;
            }
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit,
                border = border,
                name = texture.name
            };
        }
    }

    public enum SpriteMeshType
    {
        FullRect = 0,
        Tight = 1
    }
}
