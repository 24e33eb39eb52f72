/*
 * Keeps the mod's own worn legendary armour from glowing too brightly by lowering emission
 * colours, rarity-shell tints and light intensities on the wearer's renderers. There are three
 * hooks. The AttachArmor and AttachItem postfixes cap each newly made piece whose item hash Gear
 * accepts. The UpdateEquipmentVisuals postfix re-trims each wearer at most every Every seconds and
 * also sweeps the whole character body. Gear and Small cache their answers in static dictionaries
 * keyed by item hash and texture instance id, so each item and each glow map is judged once. Body
 * fills Kept before it tests renderers, because HeldBy reads that list.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Holds the glow of the mod's own worn legendary armour down.
    ///
    /// Emission brighter than Peak is scaled back to Peak, or to SmallPeak for a glow map that lights
    /// only a small share of its texture. A rarity shell's tint is held to ShellPeak and ShellAlpha, and
    /// lights on the gear are held to LampMost. Held and back items are left alone.
    /// </summary>
    [HarmonyPatch]
    internal static class WornGlowCap
    {
        /// <summary>
        /// The usual emission limit: any material whose brightest emission channel is above this,
        /// and above Most for its map, is scaled down to Most.
        /// </summary>
        internal const float Peak = 0.35f;
        // The limit for a glow map that lights only a small share of its texture.
        internal const float SmallPeak = 1f;
        internal const float SmallShare = 0.02f; // lit share under which a map counts as a small one
        private const int SmallSide = 1024;      // a map is sampled no larger than this on a side
        private const byte SmallLit = 12;        // a channel above this is lit
        private static bool _measureWarned;      // LogWarning once if a map could not be measured
        // The brightest a light on worn gear may shine.
        internal const float LampMost = 0.6f;
        // The brightest channel a rarity shell's tint keeps.
        internal const float ShellPeak = 0.5f;
        // The alpha a rarity shell's tint keeps at most.
        internal const float ShellAlpha = 0.25f;
        private static bool _warned; // LogWarning once if a piece could not be softened
        private const float Every = 0.5f; // seconds between trims of one wearer

        /// <summary>
        /// Counts every material this class has changed. Callers compare it before and after a cap
        /// to see whether anything was trimmed.
        /// </summary>
        internal static int Capped;
        /// <summary>
        /// Property id of the emission texture that Small measures.
        /// </summary>
        private static readonly int Map = Shader.PropertyToID("_EmissionMap");
        // Measured once per texture, by instance id.
        private static readonly Dictionary<int, bool> Smalls = new Dictionary<int, bool>();
        private static readonly int ShellTint = Shader.PropertyToID("_Color"); // the shell's tint

        /// <summary>
        /// Cache of Gear answers by item hash. A false answer is stored too, so a hash is only
        /// looked up in ObjectDB once.
        /// </summary>
        private static readonly Dictionary<int, bool> Ours = new Dictionary<int, bool>();

        /// <summary>
        /// A null field reference makes Keep return at once.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> HelmShown =
            SafeAccess.FieldRef<VisEquipment, GameObject>("m_helmetItemInstance");
        private static readonly AccessTools.FieldRef<VisEquipment, List<GameObject>> ChestShown =
            SafeAccess.FieldRef<VisEquipment, List<GameObject>>("m_chestItemInstances");
        private static readonly AccessTools.FieldRef<VisEquipment, List<GameObject>> LegsShown =
            SafeAccess.FieldRef<VisEquipment, List<GameObject>>("m_legItemInstances");
        private static readonly AccessTools.FieldRef<VisEquipment, List<GameObject>> CapeShown =
            SafeAccess.FieldRef<VisEquipment, List<GameObject>>("m_shoulderItemInstances");
        /// <summary>
        /// A null hash reference makes Wears and Late treat that slot as not worn.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, int> HelmHash =
            SafeAccess.FieldRef<VisEquipment, int>("m_currentHelmetItemHash");
        private static readonly AccessTools.FieldRef<VisEquipment, int> ChestHash =
            SafeAccess.FieldRef<VisEquipment, int>("m_currentChestItemHash");
        private static readonly AccessTools.FieldRef<VisEquipment, int> LegsHash =
            SafeAccess.FieldRef<VisEquipment, int>("m_currentLegItemHash");
        private static readonly AccessTools.FieldRef<VisEquipment, int> CapeHash =
            SafeAccess.FieldRef<VisEquipment, int>("m_currentShoulderItemHash");

        /// <summary>
        /// The next time each VisEquipment may be trimmed again.
        /// </summary>
        private static readonly Dictionary<VisEquipment, float> Due = new Dictionary<VisEquipment, float>();

        // Where the last trim found something.
        internal static string LastLate = "";
        internal static string LastLamp = "";

        // The held and back items, which keep their own glow.
        private static readonly string[] Held =
        {
            "m_rightItemInstance", "m_leftItemInstance",
            "m_rightBackItemInstance", "m_leftBackItemInstance"
        };

        /// <summary>
        /// Filled on the first Body call from the names in Held. Names that fail to resolve are
        /// skipped, and an empty list is rebuilt on later calls.
        /// </summary>
        private static readonly List<AccessTools.FieldRef<VisEquipment, GameObject>> HeldShown =
            new List<AccessTools.FieldRef<VisEquipment, GameObject>>();
        /// <summary>
        /// Transforms of the current wearer's held and back items, reused between calls and read by
        /// HeldBy.
        /// </summary>
        private static readonly List<Transform> Kept = new List<Transform>(4);

        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(VisEquipment), "UpdateEquipmentVisuals")]
        private static void Keep(VisEquipment __instance)
        {
            // Runs last among postfixes, so it sees the materials after other patches have set
            // them up.
            if (__instance == null || HelmShown == null || ChestShown == null || LegsShown == null || CapeShown == null)
            {
                return;
            }
            float now = Time.time;
            float due;
            // Throttle: the same wearer is trimmed at most once every half second.
            if (Due.TryGetValue(__instance, out due) && now < due)
            {
                return;
            }
            // Drops every entry once more than 256 wearers are tracked, so destroyed wearers do
            // not pile up. Some wearers may then be trimmed early once.
            if (Due.Count > 256)
            {
                Due.Clear();
            }
            Due[__instance] = now + Every;
            // The single | makes all four Wears calls run, so every slot's hash is cached by Gear,
            // not only the slots up to the first match.
            if (!(Wears(HelmHash, __instance) | Wears(ChestHash, __instance) | Wears(LegsHash, __instance) | Wears(CapeHash, __instance)))
            {
                return;
            }
            // The helmet is a single instance and is capped here without its hash being checked.
            // The other slots are gated by Gear.
            Late(HelmShown(__instance));
            Late(ChestHash, ChestShown, __instance);
            Late(LegsHash, LegsShown, __instance);
            Late(CapeHash, CapeShown, __instance);
            // Once any slot is the mod's gear, the sweep covers every renderer under the
            // character, not only the mod's pieces.
            Body(__instance);
        }

        private static bool Wears(AccessTools.FieldRef<VisEquipment, int> hash, VisEquipment vis)
        {
            return hash != null && hash(vis) != 0 && Gear(hash(vis));
        }

        /// <summary>
        /// Caps every renderer and active light under the wearer that is not inside a held or back
        /// item, and records the last thing it changed in LastLate and LastLamp.
        /// </summary>
        private static void Body(VisEquipment vis)
        {
            if (HeldShown.Count == 0)
            {
                foreach (string field in Held)
                {
                    AccessTools.FieldRef<VisEquipment, GameObject> shown = SafeAccess.FieldRef<VisEquipment, GameObject>(field);
                    if (shown != null)
                    {
                        HeldShown.Add(shown);
                    }
                }
            }
            Kept.Clear();
            foreach (AccessTools.FieldRef<VisEquipment, GameObject> shown in HeldShown)
            {
                GameObject held = shown(vis);
                if (held != null)
                {
                    Kept.Add(held.transform);
                }
            }
            Transform root = vis.transform;
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (HeldBy(renderer.transform))
                {
                    continue;
                }
                // Comparing Capped before and after tells whether this renderer had anything
                // trimmed, so LastLate names only a renderer that changed.
                int before = Capped;
                if (Shell(renderer))
                {
                    CapShell(renderer);
                }
                else if (!LegendLit.Skipped(renderer))
                {
                    CapOne(renderer);
                }
                if (Capped != before)
                {
                    Transform parent = renderer.transform.parent;
                    LastLate = renderer.name + " under " + (parent != null ? parent.name : "");
                }
            }
            // Without the includeInactive argument only active lights are found here. In Cap,
            // inactive lights are found as well.
            foreach (Light lamp in root.GetComponentsInChildren<Light>())
            {
                if (lamp.intensity > LampMost && !HeldBy(lamp.transform))
                {
                    lamp.intensity = LampMost;
                    LastLamp = lamp.name;
                }
            }
        }

        /// <summary>
        /// True when part is the transform of a held or back item or lies beneath one.
        /// </summary>
        private static bool HeldBy(Transform part)
        {
            for (int i = 0; i < Kept.Count; i++)
            {
                if (part.IsChildOf(Kept[i]))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Caps every instance in one slot's list, but only when that slot's hash belongs to the
        /// mod's gear.
        /// </summary>
        private static void Late(AccessTools.FieldRef<VisEquipment, int> hash, AccessTools.FieldRef<VisEquipment, List<GameObject>> shown, VisEquipment vis)
        {
            if (hash == null || hash(vis) == 0 || !Gear(hash(vis)))
            {
                return;
            }
            List<GameObject> made = shown(vis);
            if (made == null)
            {
                return;
            }
            for (int i = 0; i < made.Count; i++)
            {
                Late(made[i]);
            }
        }

        /// <summary>
        /// Caps one instance and records its name when at least one material was changed.
        /// </summary>
        private static void Late(GameObject made)
        {
            int before = Capped;
            Cap(made);
            if (Capped != before && made != null)
            {
                LastLate = made.name;
            }
        }

        /// <summary>
        /// __0 is the item hash passed to AttachArmor, and __result holds the instances it made for
        /// that piece.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(VisEquipment), "AttachArmor")]
        private static void Armour(int __0, List<GameObject> __result)
        {
            if (__result == null || !Gear(__0))
            {
                return;
            }
            foreach (GameObject made in __result)
            {
                Cap(made);
            }
        }

        /// <summary>
        /// Gear only accepts the four armour slot types, so held weapons attached here are left
        /// alone.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(VisEquipment), "AttachItem")]
        private static void Item(int __0, GameObject __result)
        {
            if (__result == null || !Gear(__0))
            {
                return;
            }
            Cap(__result);
        }

        /// <summary>
        /// An item counts as the mod's gear when its prefab is a Helmet, Chest, Legs or Shoulder
        /// item and its name starts with one of the listed prefixes.
        /// </summary>
        internal static bool Gear(int hash)
        {
            bool ours;
            if (Ours.TryGetValue(hash, out ours))
            {
                return ours;
            }
            // Nothing is cached while ObjectDB is missing, so the hash is looked up again once
            // ObjectDB exists.
            if (ObjectDB.instance == null)
            {
                return false;
            }
            GameObject prefab = ObjectDB.instance.GetItemPrefab(hash);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            ours = false;
            if (drop != null)
            {
                string name = prefab.name;
                ItemDrop.ItemData.ItemType type = drop.m_itemData.m_shared.m_itemType;
                ours = (type == ItemDrop.ItemData.ItemType.Helmet || type == ItemDrop.ItemData.ItemType.Chest
                        || type == ItemDrop.ItemData.ItemType.Legs || type == ItemDrop.ItemData.ItemType.Shoulder)
                    && (name.StartsWith("MP_Legend_", StringComparison.Ordinal)
                        || name.StartsWith("MP_Vault_", StringComparison.Ordinal)
                        || name.StartsWith("MP_Legend_AdminRegalia", StringComparison.Ordinal));
            }
            // A hash with no prefab or no ItemDrop is cached as false.
            Ours[hash] = ours;
            return ours;
        }

        /// <summary>
        /// Renderers are searched with inactive ones included, so parts shown later are already
        /// capped. Any failure is logged only once and stops the rest of this piece.
        /// </summary>
        internal static void Cap(GameObject made)
        {
            if (made == null)
            {
                return;
            }
            try
            {
                foreach (Renderer renderer in made.GetComponentsInChildren<Renderer>(true))
                {
                    if (Shell(renderer))
                    {
                        CapShell(renderer);
                    }
                    else if (!LegendLit.Skipped(renderer))
                    {
                        CapOne(renderer);
                    }
                }
                // Mathf.Min lowers a bright light to LampMost and leaves a dimmer one unchanged.
                foreach (Light lamp in made.GetComponentsInChildren<Light>(true))
                {
                    lamp.intensity = Mathf.Min(lamp.intensity, LampMost);
                }
            }
            catch (Exception e)
            {
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Log.LogWarning("Worn legendary glow could not be softened. This is only logged once. " + e.Message);
                }
            }
        }

        /// <summary>
        /// A rarity shell is picked out by its GameObject name prefix.
        /// </summary>
        private static bool Shell(Renderer shown)
        {
            return shown != null && shown.gameObject.name.StartsWith("MP_RarityShell", StringComparison.Ordinal);
        }

        private static bool HotShell(Material mat)
        {
            if (mat == null || !mat.HasProperty(ShellTint))
            {
                return false;
            }
            Color tint = mat.GetColor(ShellTint);
            // The 0.001 margin stops a tint that was already capped to exactly the limit from
            // counting as hot again because of float rounding.
            return Mathf.Max(tint.r, Mathf.Max(tint.g, tint.b)) > ShellPeak + 0.001f || tint.a > ShellAlpha + 0.001f;
        }

        /// <summary>
        /// Reading sharedMaterials first means the per-renderer copies that Renderer.materials
        /// creates are only made when some material actually needs trimming.
        /// </summary>
        private static void CapShell(Renderer shown)
        {
            Material[] shared = shown.sharedMaterials;
            bool hot = false;
            for (int i = 0; i < shared.Length && !hot; i++)
            {
                hot = HotShell(shared[i]);
            }
            if (!hot)
            {
                return;
            }
            Material[] mats = shown.materials;
            for (int i = 0; i < mats.Length; i++)
            {
                if (!HotShell(mats[i]))
                {
                    continue;
                }
                Color tint = mats[i].GetColor(ShellTint);
                float most = Mathf.Max(tint.r, Mathf.Max(tint.g, tint.b));
                // Example: tint (1.0, 0.4, 0.2, 0.8) has 1.0 as its brightest channel. It is
                // scaled by 0.5 to (0.5, 0.2, 0.1), and its alpha becomes min(0.8, 0.25) = 0.25,
                // taken from the original alpha and not the scaled one.
                Color capped = most > ShellPeak ? tint * (ShellPeak / most) : tint;
                capped.a = Mathf.Min(tint.a, ShellAlpha);
                mats[i].SetColor(ShellTint, capped);
                Capped++;
            }
        }

        /// <summary>
        /// Works like CapShell but on emission: materials are only copied when a shared material is
        /// over, and then only the copies that are over get scaled.
        /// </summary>
        private static void CapOne(Renderer shown)
        {
            Material[] shared = shown.sharedMaterials;
            bool over = false;
            for (int i = 0; i < shared.Length && !over; i++)
            {
                over = Over(shared[i]);
            }
            if (!over)
            {
                return;
            }
            Material[] mats = shown.materials;
            for (int i = 0; i < mats.Length; i++)
            {
                if (!Over(mats[i]))
                {
                    continue;
                }
                Color glow = mats[i].GetColor(LegendLit.Emission);
                float most = Mathf.Max(glow.r, Mathf.Max(glow.g, glow.b));
                // Scales all channels by the same factor, which keeps the hue. Example: glow (2,
                // 1, 0.5) on a usual map is multiplied by 0.35 / 2 = 0.175 and becomes (0.35,
                // 0.175, 0.0875). On a small map it becomes (1, 0.5, 0.25).
                mats[i].SetColor(LegendLit.Emission, glow * (Most(mats[i]) / most));
                Capped++;
            }
        }

        private static bool Over(Material mat)
        {
            if (mat == null || !mat.HasProperty(LegendLit.Emission))
            {
                return false;
            }
            Color glow = mat.GetColor(LegendLit.Emission);
            float most = Mathf.Max(glow.r, Mathf.Max(glow.g, glow.b));
            // The most > Peak test skips the Small measurement for any glow already under the
            // usual limit.
            return most > Peak && most > Most(mat);
        }

        internal static float Most(Material mat)
        {
            return Small(mat) ? SmallPeak : Peak;
        }

        /// <summary>
        /// A map counts as small only when the _EMISSION keyword is on, a texture is set, and under
        /// 2% of its sampled pixels are lit.
        /// </summary>
        internal static bool Small(Material mat)
        {
            if (mat == null || !mat.IsKeywordEnabled("_EMISSION") || !mat.HasProperty(Map))
            {
                return false;
            }
            Texture texture = mat.GetTexture(Map);
            if (texture == null)
            {
                return false;
            }
            // Results are cached by texture instance id, so each texture is read back from the GPU
            // only once.
            int id = texture.GetInstanceID();
            bool small;
            if (Smalls.TryGetValue(id, out small))
            {
                return small;
            }
            float? share = LitShare(texture);
            // A failed measurement returns null, which is cached as not small, so that map keeps
            // the Peak cap from then on.
            small = share.HasValue && share.Value >= 0f && share.Value < SmallShare;
            Smalls[id] = small;
            return small;
        }

        internal static int SmallsMeasured
        {
            get { return Smalls.Count; }
        }

        /// <summary>
        /// Returns the share of pixels whose brightest channel is above SmallLit, or null on an
        /// empty read or an error.
        /// </summary>
        private static float? LitShare(Texture tex)
        {
            RenderTexture active = RenderTexture.active;
            RenderTexture target = null;
            Texture2D read = null;
            try
            {
                // Each side is clamped on its own, so 2048×512 is sampled at 1024×512 and the
                // aspect ratio may change.
                int width = Mathf.Clamp(tex.width, 1, SmallSide);
                int height = Mathf.Clamp(tex.height, 1, SmallSide);
                // Copying through a temporary render texture lets the pixels be read back even
                // when the source texture cannot be read from script.
                target = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
                Graphics.Blit(tex, target);
                RenderTexture.active = target;
                read = new Texture2D(width, height, TextureFormat.RGBA32, false, true);
                read.ReadPixels(new Rect(0f, 0f, width, height), 0, 0, false);
                Color32[] pixels = read.GetPixels32();
                if (pixels.Length == 0)
                {
                    return null;
                }
                int lit = 0;
                for (int i = 0; i < pixels.Length; i++)
                {
                    Color32 pixel = pixels[i];
                    // A channel is lit above 12 out of 255. Example: a 1024×1024 sample counts as
                    // small with at most 20,971 lit pixels, because 0.02 × 1,048,576 = 20,971.52.
                    if (Math.Max(pixel.r, Math.Max(pixel.g, pixel.b)) > SmallLit)
                    {
                        lit++;
                    }
                }
                return (float)lit / pixels.Length;
            }
            catch (Exception e)
            {
                if (!_measureWarned)
                {
                    _measureWarned = true;
                    Plugin.Log.LogWarning("Worn legendary glow map could not be measured, so it keeps the usual soft cap. This is only logged once. " + e.Message);
                }
                return null;
            }
            finally
            {
                // The previously active render texture is put back and both temporary textures are
                // freed on every path, including the early return and the catch.
                RenderTexture.active = active;
                if (target != null)
                {
                    RenderTexture.ReleaseTemporary(target);
                }
                if (read != null)
                {
                    UnityEngine.Object.DestroyImmediate(read);
                }
            }
        }
    }
}
