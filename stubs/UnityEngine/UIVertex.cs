// The engine's plain stand-in: a vertex of a UI mesh.
namespace UnityEngine
{
    public struct UIVertex
    {
        public Vector3 position;
        public Vector3 normal;
        public Vector4 tangent;
        public Color32 color;
        /// <summary>
        /// Unity's UIVertex also has uv1 to uv3.
        /// </summary>
        public Vector4 uv0;

        public static UIVertex simpleVert = new UIVertex
        {
            position = Vector3.zero,
            normal = Vector3.back,
            tangent = new Vector4(1f, 0f, 0f, -1f),
            color = new Color32(255, 255, 255, 255),
            uv0 = Vector4.zero
        };
    }
}
