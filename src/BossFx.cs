// The plug-in's own BossFx, written from its users: finds and shows the game's effect prefabs for the bosses.
using UnityEngine;
using UnityEngine.Rendering;

namespace CysaRa.Content
{
    /// <summary>
    /// The bosses' effects: a prefab found by name (or the first of several names the game has),
    /// shown here only, or placed in the world where every player sees it. Nothing is shown on a
    /// machine without a screen.
    /// </summary>
    internal static class BossFx
    {
        /// <summary>True on a machine that draws nothing, such as a dedicated server.</summary>
        internal static bool NoScreen()
        {
            return SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
        }

        /// <summary>The prefab of that name, or null when the game has none.</summary>
        internal static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name) || ZNetScene.instance == null)
            {
                return null;
            }
            return ZNetScene.instance.GetPrefab(name);
        }

        /// <summary>The prefab of the first name the game has, or null.</summary>
        internal static GameObject First(params string[] names)
        {
            if (names == null)
            {
                return null;
            }
            foreach (string name in names)
            {
                GameObject found = Find(name != null ? name.Trim() : null);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>The first of the names the game has a prefab for, or null.</summary>
        internal static string Pick(params string[] names)
        {
            GameObject found = First(names);
            return found != null ? found.name : null;
        }

        /// <summary>
        /// Shows the effect of that name here only, scaled, for life seconds (0 or less: it ends on
        /// its own). Null when nothing is shown.
        /// </summary>
        internal static GameObject Local(string name, Vector3 at, Quaternion rotation, float life = 0f, float scale = 1f)
        {
            return NoScreen() ? null : Local(Find(name), at, rotation, life, scale);
        }

        internal static GameObject Local(GameObject prefab, Vector3 at, Quaternion rotation, float life = 0f, float scale = 1f)
        {
            if (prefab == null || NoScreen())
            {
                return null;
            }
            GameObject shown = Object.Instantiate(prefab, at, rotation);
            if (scale > 0f && !Mathf.Approximately(scale, 1f))
            {
                shown.transform.localScale = shown.transform.localScale * scale;
            }
            if (life > 0f)
            {
                Object.Destroy(shown, life);
            }
            return shown;
        }

        /// <summary>
        /// Places the effect of that name in the world. A prefab with a net view is shared by the
        /// game with every player near; one without shows on this machine.
        /// </summary>
        internal static GameObject Everyone(string name, Vector3 at)
        {
            GameObject prefab = Find(name);
            if (prefab == null)
            {
                return null;
            }
            if (prefab.GetComponent<ZNetView>() == null && NoScreen())
            {
                return null;
            }
            return Object.Instantiate(prefab, at, Quaternion.identity);
        }
    }
}
