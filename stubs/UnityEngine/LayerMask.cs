// The engine's plain stand-in: a layer mask, and the table of the layers' names (the engine's own and the game's).
namespace UnityEngine
{
    /// <summary>
    /// Wraps an int bit mask and looks layer names up in a fixed 32-slot table built in code, not
    /// in Unity's project settings. GetMask ORs in 1 &lt;&lt; layer for each name found, so
    /// "terrain", at slot 11, gives 2048.
    /// </summary>
    public struct LayerMask
    {
        private static readonly string[] LayerNames = CreateLayerNames();

        private int _mask;

        public int value
        {
            get => _mask;
            set => _mask = value;
        }

        private static string[] CreateLayerNames()
        {
            var names = new string[32];
            names[0] = "Default";
            names[1] = "TransparentFX";
            names[2] = "Ignore Raycast";
            names[4] = "Water";
            names[5] = "UI";
            string[] gameLayers =
            {
                "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid",
                "piece_nonsolid", "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume", "weapon",
                "blocker", "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle", "player"
            };
            for (int i = 0; i < gameLayers.Length; i++)
            {
                names[8 + i] = gameLayers[i];
            }
            return names;
        }

        public static int NameToLayer(string layerName)
        {
            for (int i = 0; i < LayerNames.Length; i++)
            {
                if (LayerNames[i] != null && LayerNames[i] == layerName)
                {
                    return i;
                }
            }
            return -1;
        }

        public static string LayerToName(int layer) => layer >= 0 && layer < LayerNames.Length ? LayerNames[layer] ?? string.Empty : string.Empty;

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            if (layerNames == null)
            {
                return mask;
            }
            foreach (string layerName in layerNames)
            {
                int layer = NameToLayer(layerName);
                if (layer != -1)
                {
                    mask |= 1 << layer;
                }
            }
            return mask;
        }

        public static implicit operator int(LayerMask mask) => mask._mask;

        public static implicit operator LayerMask(int intVal) => new LayerMask { _mask = intVal };
    }
}
