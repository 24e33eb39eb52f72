/*
 * Caps the emission colour and the non-directional lights of prefabs whose names start with the
 * mod's prefixes. When the local player spawns, Trim gathers those prefabs from ZNetScene and
 * ObjectDB and passes each to One. One picks a glow cap by prefix or gear type, then lowers glow,
 * darkens pale pieces and clamps lamps. Materials also used by the game's own prefabs are swapped
 * for cached copies, while materials used only by these prefabs are lowered in place. Again
 * repeats the work for a single prefab once a first trim has run.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Holds the glow and the lights of this mod's own prefabs under the caps, so a glow left at its own
    // strength does not wash a whole slope over.

    [HarmonyPatch]
    internal static class GlowTrim
    {
        /// <summary>
        /// Emission colour properties read on each material; a material with none of them has a
        /// peak of 0.
        /// </summary>
        private static readonly string[] Glows = { "_EmissionColor", "_EmissiveColor", "_GlowColor" };
        /// <summary>
        /// Name prefixes that mark a prefab as this mod's own; matching is ordinal and
        /// case-sensitive.
        /// </summary>
        private static readonly string[] Ours = { "MP_", "MPL_" };
        /// <summary>
        /// Glow caps by name prefix, checked in order with the first match winning. The longer
        /// MP_Rune_Eldflaug entry must stay above MP_Rune: a name like MP_Rune_Eldflaug_A then gets
        /// min(1, cap) rather than 1.2.
        /// </summary>
        private static readonly KeyValuePair<string, float>[] Own =
        {
            new KeyValuePair<string, float>("MP_Part_Vaengr", 0.08f),
            new KeyValuePair<string, float>("MP_Gleipnir", 0.3f),
            new KeyValuePair<string, float>("MP_DrownedEmber", 0.8f),
            new KeyValuePair<string, float>("MP_LanternRing_", 0.6f),
            new KeyValuePair<string, float>("MP_Rune_Eldflaug", 1f),
            new KeyValuePair<string, float>("MP_Legend_AllarixHrodvitnir_Wolf", 0.45f),
            new KeyValuePair<string, float>("MP_Portal", 0.8f),
            new KeyValuePair<string, float>("MP_Fish_", 1f),
            new KeyValuePair<string, float>("MP_Rune", 1.2f),
            new KeyValuePair<string, float>("MP_WayStone", 1.2f),
            new KeyValuePair<string, float>("MP_TravelStone", 1.2f)
        };
        /// <summary>
        /// Lamp intensity caps by prefix, picked the same first-match way and still held under the
        /// general lamp cap.
        /// </summary>
        private static readonly KeyValuePair<string, float>[] OwnLamp =
        {
            new KeyValuePair<string, float>("MP_Portal", 0.9f),
            new KeyValuePair<string, float>("MP_LanternRing_", 0.8f),
            new KeyValuePair<string, float>("MP_Legend_AllarixHrodvitnir_Wolf", 0.8f)
        };
        // Lights whose lamps are left at their own strength and reach.
        private static readonly string[] RoomLights =
        {
            "MP_Rune_Runaljos", "MP_BrightLantern_", "MP_WispLantern_"
        };
        // Pieces whose base colour is darkened by the given share.
        private static readonly KeyValuePair<string, float>[] Pale =
        {
            new KeyValuePair<string, float>("MP_Part_Vaengr", 0.6f),
            new KeyValuePair<string, float>("MP_SeaPlatter", 0.7f)
        };

        /// <summary>
        /// Trimmed copies of game materials, keyed by material and target strength and kept for the
        /// run, so each pair is copied once.
        /// </summary>
        private static readonly Dictionary<long, Material> Made = new Dictionary<long, Material>();
        /// <summary>
        /// Scratch lists shared by Glow, Shade and Lamp so no list is allocated per prefab. Each
        /// call clears its list when done, so these methods must not run nested or from several
        /// threads.
        /// </summary>
        private static readonly List<Renderer> Shown = new List<Renderer>(32);
        private static readonly List<Light> Lamps = new List<Light>(8);

        /// <summary>
        /// Counts of glow values and light properties lowered. Every trim adds to them and nothing
        /// here resets them, so the log line reports totals since load.
        /// </summary>
        internal static int Trimmed;
        internal static int Dimmed;
        /// <summary>
        /// LegendFx.Level at the last full trim, or -1 before the first; Again does nothing while
        /// it is -1.
        /// </summary>
        private static int _step = -1;

        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static void Ready(Player __instance)
        {
            // Only the local player's spawn triggers a trim, and nothing is done while
            // LegendFx.Blind is set.
            if (__instance == null || __instance != Player.m_localPlayer || LegendFx.Blind) return;
            int step = (int)LegendFx.Level;
            // After the first run, a new trim happens only when the level is lower than the one
            // last used. After a trim at level 2, a spawn at level 2 or 3 returns here, and a
            // spawn at level 1 trims again.
            if (_step >= 0 && step >= _step) return;
            _step = step;
            // Errors are logged and caught here, so they do not propagate out of the spawn
            // postfix.
            try
            {
                System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
                Trim();
                Plugin.Detail("Glow trim: " + Trimmed + " glow value(s) and " + Dimmed +
                    " light(s) brought under the caps in " + sw.ElapsedMilliseconds + " ms.");
            }
            catch (Exception ex)
            {
                Plugin.Detail("Glow trim could not finish: " + ex.Message);
            }
        }

        internal static bool Mine(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            for (int i = 0; i < Ours.Length; i++)
                if (name.StartsWith(Ours[i], StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Returns the value of the first prefix that name starts with, held to cap, or cap itself
        /// when nothing matches. Pick(Pale, "MP_SeaPlatter", 1f) gives 0.7, and an unlisted name
        /// gives 1.
        /// </summary>
        private static float Pick(KeyValuePair<string, float>[] list, string name, float cap)
        {
            for (int i = 0; i < list.Length; i++)
                if (name.StartsWith(list[i].Key, StringComparison.Ordinal)) return Mathf.Min(list[i].Value, cap);
            return cap;
        }

        internal static bool RoomLight(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            for (int i = 0; i < RoomLights.Length; i++)
                if (name.StartsWith(RoomLights[i], StringComparison.Ordinal)) return true;
            return false;
        }

        // A piece of ours a player wears is held to its own peak glow.
        internal const float GearPeak = 0.35f;
        /// <summary>
        /// Share of FxCalm.GlowCap that glow is trimmed to; a cap of 2 gives a target of 1.9.
        /// </summary>
        internal const float Under = 0.95f;

        /// <summary>
        /// True only for helmet, chest, legs or shoulder items whose prefab name starts with
        /// MP_Legend_ or MP_Vault_. A prefab without ItemDrop or its shared data is not gear, and
        /// the prefab itself must not be null.
        /// </summary>
        internal static bool Gear(GameObject prefab)
        {
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) return false;
            ItemDrop.ItemData.ItemType type = drop.m_itemData.m_shared.m_itemType;
            if (type != ItemDrop.ItemData.ItemType.Helmet && type != ItemDrop.ItemData.ItemType.Chest &&
                type != ItemDrop.ItemData.ItemType.Legs && type != ItemDrop.ItemData.ItemType.Shoulder) return false;
            return prefab.name.StartsWith("MP_Legend_", StringComparison.Ordinal) ||
                   prefab.name.StartsWith("MP_Vault_", StringComparison.Ordinal);
        }

        internal static void Trim()
        {
            // Caps are read once, so every prefab in this pass is held to the same values.
            float weGlow = FxCalm.GlowCap * Under;
            float weLamp = FxCalm.LampCap;
            float weReach = FxCalm.ReachCap;
            // A prefab listed in both ZNetScene and ObjectDB is gathered once, so it is not
            // trimmed or counted twice.
            HashSet<GameObject> done = new HashSet<GameObject>();
            List<GameObject> ours = new List<GameObject>(1024);
            if (ZNetScene.instance != null)
                foreach (GameObject p in ZNetScene.instance.m_prefabs)
                    if (p != null && Mine(p.name) && done.Add(p)) ours.Add(p);
            if (ObjectDB.instance != null)
                foreach (GameObject p in ObjectDB.instance.m_items)
                    if (p != null && Mine(p.name) && done.Add(p)) ours.Add(p);
            foreach (GameObject p in ours) One(p, weGlow, weLamp, weReach);
        }

        private static void One(GameObject prefab, float weGlow, float weLamp, float weReach)
        {
            // Our worn gear gets GearPeak held under the general glow cap; every other prefab
            // takes its prefix cap from Own. With weGlow 0.95, such a helmet gets 0.35 and an
            // MP_Portal piece gets 0.8.
            float glow = Gear(prefab) ? Mathf.Min(GearPeak, weGlow) : Pick(Own, prefab.name, weGlow);
            Glow(prefab, glow, Gear(prefab));
            // Pick returns 1 for a name not in Pale, which skips Shade.
            float pale = Pick(Pale, prefab.name, 1f);
            if (pale < 1f) Shade(prefab, pale);
            // Underworld pieces and room lights keep their lamps as they are.
            if (!prefab.name.StartsWith("MP_UW_", StringComparison.Ordinal) && !RoomLight(prefab.name))
                Lamp(prefab, Pick(OwnLamp, prefab.name, weLamp), weReach);
        }

        // Called for a prefab placed while play is already under way, so it comes up at the same strength
        // the rest were held to.
        internal static void Again(GameObject prefab)
        {
            // Returns until a first full trim has run, leaving earlier prefabs to that pass.
            if (_step < 0 || prefab == null || LegendFx.Blind || !Mine(prefab.name)) return;
            // Caps are read fresh with the same formula Trim uses.
            try { One(prefab, FxCalm.GlowCap * Under, FxCalm.LampCap, FxCalm.ReachCap); }
            catch (Exception ex) { Plugin.Detail("Glow trim could not trim " + prefab.name + ": " + ex.Message); }
        }

        internal static void Glow(GameObject prefab, float most, bool small = false)
        {
            // Includes renderers on inactive children, so parts switched off at load are capped
            // too.
            prefab.GetComponentsInChildren(true, Shown);
            for (int i = 0; i < Shown.Count; i++)
            {
                Renderer r = Shown[i];
                if (r == null) continue;
                // Particle, trail, line and billboard renderers and rarity-shell objects keep
                // their glow.
                if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer ||
                    r is BillboardRenderer) continue;
                if (r.gameObject.name.StartsWith("MP_RarityShell", StringComparison.Ordinal)) continue;
                Material[] mats = r.sharedMaterials;
                bool changed = false;
                for (int m = 0; m < mats.Length; m++)
                {
                    Material mat = mats[m];
                    // The cap is divided by LegendEmit.Share for this material before comparing,
                    // so the allowed peak can differ per material.
                    float seek = mat != null ? most / LegendEmit.Share(mat) : most;
                    // A small wearable glow is held to its band rather than dimmed below it.
                    if (small && mat != null && WornGlowCap.Small(mat)) seek = Mathf.Max(seek, 1f);
                    // Materials already at or under the target are left alone and not counted.
                    if (mat == null || Peak(mat) <= seek) continue;
                    // A material also used by the game's own prefabs gets a cached copy so those
                    // prefabs keep their glow; one used only by our prefabs is lowered in place.
                    if (Game(mat))
                    {
                        mats[m] = Copy(mat, seek);
                        changed = true;
                    }
                    else
                    {
                        Lower(mat, seek);
                    }
                    Trimmed++;
                }
                // sharedMaterials hands back a copy of the array, so swapped copies take effect
                // only when the array is assigned back.
                if (changed) r.sharedMaterials = mats;
            }
            Shown.Clear();
        }

        // A pale piece is given a darker copy of its own materials rather than edited in place.
        private static void Shade(GameObject prefab, float by)
        {
            prefab.GetComponentsInChildren(true, Shown);
            for (int i = 0; i < Shown.Count; i++)
            {
                Renderer r = Shown[i];
                if (r == null || r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
                Material[] mats = r.sharedMaterials;
                bool changed = false;
                for (int m = 0; m < mats.Length; m++)
                {
                    Material mat = mats[m];
                    // Materials without _Color are skipped, as are ones already named _MPPale, so
                    // a second pass over the same prefab does not darken it again.
                    if (mat == null || !mat.HasProperty("_Color") || mat.name.EndsWith("_MPPale",
                        StringComparison.Ordinal)) continue;
                    // A fresh copy is made on each call; nothing is cached here the way Copy
                    // caches.
                    Material own = new Material(mat);
                    own.name = mat.name + "_MPPale";
                    Color c = own.GetColor("_Color");
                    // RGB is scaled and alpha kept: with by 0.6, a colour of (0.5, 0.5, 0.5)
                    // becomes (0.3, 0.3, 0.3).
                    own.SetColor("_Color", new Color(c.r * by, c.g * by, c.b * by, c.a));
                    mats[m] = own;
                    changed = true;
                }
                if (changed) r.sharedMaterials = mats;
            }
            Shown.Clear();
        }

        private static void Lamp(GameObject prefab, float most, float reach)
        {
            prefab.GetComponentsInChildren(true, Lamps);
            for (int i = 0; i < Lamps.Count; i++)
            {
                Light l = Lamps[i];
                if (l == null || l.type == LightType.Directional) continue;
                // A lamp that owns a flame is left to FxLamp; only the ordinary lights are held down here.
                if (l.GetComponent<FxLamp>() != null) continue;
                // Intensity and range are only lowered, never raised. Each one changed adds to
                // Dimmed, so one light can count twice.
                if (l.intensity > most) { l.intensity = most; Dimmed++; }
                if (l.range > reach) { l.range = reach; Dimmed++; }
            }
            Lamps.Clear();
        }

        internal static float Peak(Material mat)
        {
            // Returns the brightest RGB channel over all emission properties present, or 0 if none
            // are.
            float peak = 0f;
            for (int i = 0; i < Glows.Length; i++)
            {
                if (!mat.HasProperty(Glows[i])) continue;
                Color c = mat.GetColor(Glows[i]);
                peak = Mathf.Max(peak, Mathf.Max(c.r, Mathf.Max(c.g, c.b)));
            }
            return peak;
        }

        internal static void Lower(Material mat, float most)
        {
            for (int i = 0; i < Glows.Length; i++)
            {
                if (!mat.HasProperty(Glows[i])) continue;
                Color c = mat.GetColor(Glows[i]);
                float peak = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
                if (peak <= most) continue;
                // Each property is scaled on its own so its brightest channel lands on most,
                // keeping hue and alpha. With (2, 1, 0.5) and most 0.8, f is 0.4, giving (0.8,
                // 0.4, 0.2).
                float f = most / peak;
                mat.SetColor(Glows[i], new Color(c.r * f, c.g * f, c.b * f, c.a));
            }
        }

        // The game's own glow is brought down on a copy of its own, because the game reuses it, so
        // lowering it in place would change every other thing built with it. A copy is kept per material
        // and strength for the run.
        private static Material Copy(Material mat, float most)
        {
            // Mixes the material's instance id, shifted left 16 bits, with the target in
            // thousandths, so 0.57 adds 570. The same material at another strength gets its own
            // copy.
            long key = ((long)mat.GetInstanceID() << 16) ^ Mathf.RoundToInt(most * 1000f);
            Material own;
            // A cached copy that Unity has since destroyed compares equal to null and is rebuilt.
            if (Made.TryGetValue(key, out own) && own != null) return own;
            own = new Material(mat);
            own.name = mat.name + "_MPTrim";
            Lower(own, most);
            Made[key] = own;
            return own;
        }

        /// <summary>
        /// Materials used by any prefab not of ours, built on the first Game call and then kept for
        /// the run.
        /// </summary>
        private static HashSet<Material> _game;

        private static bool Game(Material mat)
        {
            // The set is filled once, so materials of prefabs registered after that first call are
            // not in it.
            if (_game == null)
            {
                _game = new HashSet<Material>();
                List<Renderer> found = new List<Renderer>(32);
                if (ZNetScene.instance != null)
                    foreach (GameObject p in ZNetScene.instance.m_prefabs)
                    {
                        if (p == null || Mine(p.name)) continue;
                        p.GetComponentsInChildren(true, found);
                        for (int i = 0; i < found.Count; i++)
                        {
                            if (found[i] == null) continue;
                            Material[] mats = found[i].sharedMaterials;
                            for (int m = 0; m < mats.Length; m++)
                                if (mats[m] != null) _game.Add(mats[m]);
                        }
                    }
                if (ObjectDB.instance != null)
                    foreach (GameObject p in ObjectDB.instance.m_items)
                    {
                        if (p == null || Mine(p.name)) continue;
                        p.GetComponentsInChildren(true, found);
                        for (int i = 0; i < found.Count; i++)
                        {
                            if (found[i] == null) continue;
                            Material[] mats = found[i].sharedMaterials;
                            for (int m = 0; m < mats.Length; m++)
                                if (mats[m] != null) _game.Add(mats[m]);
                        }
                    }
            }
            return _game.Contains(mat);
        }
    }
}
