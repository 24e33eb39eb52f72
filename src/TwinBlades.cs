/*
 * Reshapes the twin-axe item: damage becomes fire equal to the legend tier's element value,
 * lightning and poison are cleared, and both attacks are cloned so their on-hit spawns can be
 * removed. Forge then destroys the child effects named in Strip and calls Wear. Wear swaps the
 * hand-held mesh for each mesh of a bundled model, gives each one glowing material copies, and
 * wraps it in a rarity halo shell. The returned phrase reports how many effects were removed, axes
 * worn and shells added.
 */
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class TwinBlades
    {
        internal string Skin = "MP_LegendModel_ZeroTwinAxesSkin";
        internal Color EmberHalo = new Color(1f, 0.42f, 0.12f, 1f);
        internal Color RimeHalo = new Color(0.35f, 0.72f, 1f, 1f);
        /// <summary>
        /// Any child other than the root whose name matches one of these exactly is destroyed by
        /// Forge.
        /// </summary>
        internal string[] Strip = { "Lightning", "Clouds" };

        internal string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend)
        {
            // The damage block is read into a local, edited, and written back to the shared data.
            var d = shared.m_damages;
            d.m_lightning = 0f; d.m_poison = 0f;
            // A negative element value is clamped to zero fire.
            d.m_fire = Mathf.Max(0f, legend.Tier.Element); d.m_frost = 0f;
            shared.m_damages = d;
            d = shared.m_damagesPerLevel;
            d.m_lightning = 0f; d.m_poison = 0f;
            shared.m_damagesPerLevel = d;
            shared.m_attackStatusEffect = null;
            // Each attack is cloned before its spawn-on-hit fields are cleared.
            if (shared.m_attack != null) { shared.m_attack = shared.m_attack.Clone(); shared.m_attack.m_spawnOnHit = null; shared.m_attack.m_spawnOnHitChance = 0f; }
            if (shared.m_secondaryAttack != null) { shared.m_secondaryAttack = shared.m_secondaryAttack.Clone(); shared.m_secondaryAttack.m_spawnOnHit = null; shared.m_secondaryAttack.m_spawnOnHitChance = 0f; }
            var taken = 0;
            foreach (var t in prefab.GetComponentsInChildren<Transform>(true))
            {
                if (t != null && t != prefab.transform && Array.IndexOf(Strip, t.name) >= 0) { UnityEngine.Object.DestroyImmediate(t.gameObject); taken++; }
            }
            var sides = Wear(prefab, legend, out var shells);
            return ", fire on Ember and frost on Rime (" + Mathf.RoundToInt(legend.Tier.Element).ToString(System.Globalization.CultureInfo.InvariantCulture) + "), " + taken + " base effect(s) taken off, "
                + (sides > 0 ? sides + " axe(s) in the Berserkir grip with " + shells + " halo shell(s)" : "the Berserkir axes kept in the hands");
        }

        private int Wear(GameObject prefab, Legend legend, out int shells)
        {
            shells = 0;
            var attach = prefab.transform.Find("attach_skin");
            // Without an attach_skin child or a skin name, nothing is worn and the summary says
            // the base axes are kept.
            if (attach == null || string.IsNullOrEmpty(Skin)) return 0;
            SkinnedMeshRenderer hand = null;
            foreach (var r in attach.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Renderers whose names start with MP_ are skipped, and the first other renderer
                // becomes the hand mesh to replace.
                if (r == null || r.gameObject.name.StartsWith("MP_", StringComparison.Ordinal)) continue;
                // Meshes already named Ember or Rime mean an earlier Wear pass renamed them, so a
                // second pass returns 0 instead of adding duplicates.
                if (r.gameObject.name == "Ember" || r.gameObject.name == "Rime") return 0;
                hand = r;
                break;
            }
            var look = SupporterLegendaries.ModelOf(legend.ModelBundle, Skin);
            var sides = look != null ? look.GetComponentsInChildren<SkinnedMeshRenderer>(true) : new SkinnedMeshRenderer[0];
            if (hand == null || sides.Length == 0)
            {
                Plugin.Log.LogWarning("Supporter legendaries: " + legend.Prefab + " could not find " + Skin + " or the Berserkir grip, so the hands hold the base axes. Everything else is unaffected.");
                return 0;
            }
            var bounds = hand.localBounds;
            // Bounds grow by a quarter of their diagonal. For a size of magnitude 2, Expand(0.5)
            // widens each axis by 0.5.
            bounds.Expand(bounds.size.magnitude * 0.25f);
            // Lit is used for emission when its alpha is above zero, and HaloColour otherwise.
            var ember = legend.Lit.a > 0f ? legend.Lit : legend.HaloColour;
            var made = new List<SkinnedMeshRenderer>();
            for (var i = 0; i < sides.Length; i++)
            {
                // The first model mesh reuses the existing hand renderer, and each further mesh
                // gets a copy of it under the same parent.
                var r = i == 0 ? hand : UnityEngine.Object.Instantiate(hand.gameObject, hand.transform.parent, false).GetComponent<SkinnedMeshRenderer>();
                if (r == null) continue;
                // The renderer takes the model mesh's name, which the Ember/Rime checks in Wear
                // rely on.
                r.gameObject.name = sides[i].gameObject.name;
                r.sharedMesh = sides[i].sharedMesh;
                r.sharedMaterials = Glowing(sides[i].sharedMaterials, ember);
                r.localBounds = bounds;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
                made.Add(r);
            }
            var was = attach.gameObject.activeSelf;
            // The attach object is switched on while halos are wrapped, then restored to its
            // earlier active state.
            attach.gameObject.SetActive(true);
            var extra = new List<GameObject>();
            foreach (var r in made)
            {
                // Rime and Ember get their own halo colours, and any other mesh gets the legend's
                // halo colour.
                var own = r.gameObject.name == "Rime" ? RimeHalo : r.gameObject.name == "Ember" ? EmberHalo : legend.HaloColour;
                RarityShell.Wrap(r.gameObject, legend.Step, own, extra);
            }
            attach.gameObject.SetActive(was);
            // Shells counts every object RarityShell.Wrap added to the list.
            shells = extra.Count;
            return made.Count;
        }

        private static Material[] Glowing(Material[] from, Color ember)
        {
            // Null source slots stay null in the result.
            var m = new Material[from.Length];
            for (var i = 0; i < from.Length; i++)
            {
                if (from[i] == null) continue;
                // Each material is copied, so changing emission leaves the bundle's shared
                // materials untouched.
                var copy = new Material(from[i]) { name = from[i].name + "_Worn" };
                if (copy.HasProperty("_EmissionColor"))
                {
                    copy.EnableKeyword("_EMISSION");
                    copy.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                    // The emission colour is scaled by 4 so the glow reads brighter than the plain
                    // colour.
                    copy.SetColor("_EmissionColor", ember * 4f);
                }
                m[i] = copy;
            }
            return m;
        }
    }
}
