using CysaRa.Content;
using UnityEngine;

namespace CysaRa.Api
{
    // The effect-strength setting as other pieces read it.
    public static class FxApi
    {
        // The effect level as a number.
        public static int Level
        {
            get { return (int)LegendFx.Level; }
        }

        public static bool Allow()
        {
            return LegendFx.Allow();
        }

        public static float Big(float tame, float full)
        {
            return LegendFx.Big(tame, full);
        }

        public static int Many(int tame, int full)
        {
            return LegendFx.Many(tame, full);
        }

        // Spawns an effect; null when the API is off or the prefab is not allowed.
        public static GameObject Show(string prefab, Vector3 at, Quaternion turn, float scale, float life, int near)
        {
            if (!MidgardApi.Active)
            {
                return null;
            }

            return ShowOwn(prefab, at, turn, scale, life, near);
        }

        // Show without the API's active check; near outside 0 to 3 counts as 0.
        internal static GameObject ShowOwn(string prefab, Vector3 at, Quaternion turn, float scale, float life, int near = 0)
        {
            if (!LegendCasts.Looks(prefab))
            {
                return null;
            }

            // Values outside 0 to 3 fall back to 0 rather than making an unknown enum value.
            FxNear level = (FxNear)(near >= 0 && near <= 3 ? near : 0);
            GameObject made = LegendFx.Show(prefab, at, turn, scale, life, level);
            // The shown effect passes through ApiShapes.Strip before being handed back.
            ApiShapes.Strip(made);
            return made;
        }
    }
}
