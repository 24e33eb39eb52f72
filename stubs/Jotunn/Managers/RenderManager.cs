// A small working replacement of the modding library Jotunn: its icon renderer, a plain stand-in that hands back a blank sprite of the asked size (the engine stand-in draws nothing).
using UnityEngine;

namespace Jotunn.Managers
{
    public class RenderManager
    {
        private static RenderManager _instance;

        public static RenderManager Instance
        {
            get
            {
                if (_instance == null) _instance = new RenderManager();
                return _instance;
            }
        }

        public static readonly Quaternion IsometricRotation = Quaternion.Euler(23f, 51f, 25.8f);

        public Sprite Render(RenderRequest renderRequest)
        {
            if (renderRequest == null || renderRequest.Target == null) return null;
            int width = renderRequest.Width > 0 ? renderRequest.Width : 128;
            int height = renderRequest.Height > 0 ? renderRequest.Height : 128;
            // Rotation and ParticleSimulationTime are never read, so the request only sets the
            // texture's size and name; Jotunn uses them to pose and render the target.
            Texture2D texture = new Texture2D(width, height);
            texture.name = renderRequest.Target.name + "_Icon";
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, width, height), new Vector2(0.5f, 0.5f));
            sprite.name = texture.name;
            return sprite;
        }

        public class RenderRequest
        {
            internal GameObject Target { get; }

            public Quaternion Rotation { get; set; } = Quaternion.identity;

            public int Width { get; set; } = 128;

            public int Height { get; set; } = 128;

            public float ParticleSimulationTime { get; set; } = 5f;

            public RenderRequest(GameObject target)
            {
                Target = target;
            }
        }
    }
}
