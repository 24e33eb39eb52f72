/*
 * Turns a legendary weapon prefab into a twin-blade storm weapon in two passes. Forge edits the
 * shared item data: it swaps the five elemental damages for the legend's one element, removes
 * on-hit spawns and the attack status effect, and scales both attacks from the base item's own
 * attacks. Look edits the visual prefab: it destroys the stock effect children named in Strip,
 * dresses the attach_skin grip with copies carrying grown meshes and glowing materials, then
 * scales the guard meshes under attach. Size drives every growth step, and both methods return a
 * text fragment describing what changed.
 */
using System;
using System.Globalization;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace CysaRa.Content
{
    /// <summary>
    /// The Storm on Both Edges. The legend's element on both edges, the reach grown from the base
    /// item's attacks, and the worn blades grown in the grip, each with its own halo.
    /// </summary>
    internal sealed class BoundBlades
    {
        /// <summary>
        /// Name of the worn model fetched through SupporterLegendaries.ModelOf; an empty or null
        /// value makes Wear leave the grip alone.
        /// </summary>
        internal string Skin = "MP_LegendModel_OdinsTwinBladesSkin";
        /// <summary>
        /// Halo tint for worn pieces named Fetter; WingHalo is the tint for pieces named Wing, and
        /// any other piece uses the legend's HaloColour.
        /// </summary>
        internal Color FetterHalo = new Color(0.42f, 0.66f, 1f, 1f);
        internal Color WingHalo = new Color(0.8f, 0.92f, 1f, 1f);
        /// <summary>
        /// Child object names that Look destroys anywhere under the prefab, matched exactly.
        /// </summary>
        internal string[] Strip = { "Lightning", "Clouds" };
        /// <summary>
        /// Growth factor for reach, grown meshes, guard scale and render bounds; values within 0.01
        /// of 1 skip mesh and guard growth.
        /// </summary>
        internal float Size = 1.8f;

        /// <summary>Replaces the base element with the legend's own and lengthens both attacks.</summary>
        internal string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend)
        {
            HitData.DamageTypes types = shared.m_damages;
            // Fire, frost, lightning, poison and spirit all go to zero so only the legend's
            // element remains; the physical kinds are kept.
            types.m_fire = types.m_frost = types.m_lightning = types.m_poison = types.m_spirit = 0f;
            // A negative tier element is clamped to 0 before it is added to the legend's element
            // kind.
            LootRarity.AddKind(ref types, LootRarity.KindIndex(legend.Element), Mathf.Max(0f, legend.Tier.Element));
            shared.m_damages = types;

            // Per-level elemental damage is cleared too, so upgrade levels add no elemental
            // damage, not even to the legend's element.
            HitData.DamageTypes perLevel = shared.m_damagesPerLevel;
            perLevel.m_fire = perLevel.m_frost = perLevel.m_lightning = perLevel.m_poison = perLevel.m_spirit = 0f;
            shared.m_damagesPerLevel = perLevel;

            shared.m_attackStatusEffect = null;
            if (shared.m_attack != null)
            {
                // The edits go to the object Clone returns and the field is repointed at it, so
                // the Attack referenced before is not changed here.
                shared.m_attack = shared.m_attack.Clone();
                shared.m_attack.m_spawnOnHit = null;
                shared.m_attack.m_spawnOnHitChance = 0f;
            }
            if (shared.m_secondaryAttack != null)
            {
                shared.m_secondaryAttack = shared.m_secondaryAttack.Clone();
                shared.m_secondaryAttack.m_spawnOnHit = null;
                shared.m_secondaryAttack.m_spawnOnHitChance = 0f;
            }
            // Sizes are read from the base item's attacks when it can be found, so running Forge
            // again starts from the same numbers instead of compounding.
            ItemDrop.ItemData.SharedData plain = Plain(legend);
            Lengthen(shared.m_attack, plain?.m_attack);
            Lengthen(shared.m_secondaryAttack, plain?.m_secondaryAttack);
            // Example: a tier element of 39.6 rounds to 40 and yields ", the storm on both blades
            // (40)".
            return ", the storm on both blades (" +
                   Mathf.RoundToInt(legend.Tier.Element).ToString(CultureInfo.InvariantCulture) + ")";
        }

        /// <summary>Takes off the stock Lightning and Clouds effects, then dresses and grows the blades.</summary>
        internal string Look(GameObject prefab, Legend legend)
        {
            int stripped = 0;
            // The array is a snapshot taken before any destruction; a listed child whose parent
            // was already destroyed then compares equal to null and is skipped by the check below.
            foreach (Transform child in prefab.GetComponentsInChildren<Transform>(true))
            {
                if (child != null && child != prefab.transform && Array.IndexOf(Strip, child.name) >= 0)
                {
                    UnityEngine.Object.DestroyImmediate(child.gameObject);
                    stripped++;
                }
            }

            // Wear runs before Lay and reports the grip renderers dressed, the halo shells made,
            // and a growth note for each grown mesh.
            int worn = Wear(prefab, legend, out int shells, out string grown);
            int laid = Lay(prefab);
            return ", " + stripped.ToString() + " base effect(s) taken off, " +
                   (worn > 0
                       ? worn.ToString() + " blade(s) in the Berserkir grip with " + shells.ToString() + " halo shell(s)" + grown
                       : "the Berserkir axes kept in the hands") +
                   ", " + laid.ToString() + " blade(s) on the ground grown " +
                   Size.ToString("0.00", CultureInfo.InvariantCulture) + " times";
        }

        /// <summary>The base item's shared data, the reference for the attack sizes.</summary>
        private static ItemDrop.ItemData.SharedData Plain(Legend legend)
        {
            // Each missing step (no Base name, no prefab, no ItemDrop, no item data) yields null,
            // and Lengthen then reads from the weapon's own attack.
            GameObject go = string.IsNullOrEmpty(legend.Base) ? null : PrefabManager.Instance.GetPrefab(legend.Base);
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            return drop != null && drop.m_itemData != null ? drop.m_itemData.m_shared : null;
        }

        /// <summary>Grows reach, height and ray width from the base item's attack.</summary>
        private void Lengthen(Attack attack, Attack plain)
        {
            if (attack == null)
            {
                return;
            }

            // Falling back to the attack itself means a repeat call compounds the growth.
            Attack basis = plain ?? attack;
            const float ReachShare = 0.75f;
            const float HeightGrow = 1.2f;
            const float WidthGrow = 1.5f;
            // Only three quarters of the extra size goes to reach: Size 1.8 gives 1 + 0.8 × 0.75 =
            // 1.6, so a base range of 2.2 becomes 3.52; a Size below 1 keeps the base range.
            float multiplier = 1f + Mathf.Max(0f, Size - 1f) * ReachShare;
            attack.m_attackRange = basis.m_attackRange * multiplier;
            // Height and ray width grow by fixed factors whatever Size is; the width never drops
            // below 0.3, so a base width of 0.1 gives 0.3 rather than 0.15.
            attack.m_attackHeight = basis.m_attackHeight * HeightGrow;
            attack.m_attackRayWidth = Mathf.Max(basis.m_attackRayWidth * WidthGrow, 0.3f);
        }

        /// <summary>
        /// The attach holds the grip, and any mesh under it called Fetter or Wing is a guard. Growing
        /// the attach would swell the haft over the wielder's arm, so only those meshes scale.
        /// </summary>
        private int Lay(GameObject prefab)
        {
            Transform attach = prefab.transform.Find("attach");
            if (attach == null || Mathf.Abs(Size - 1f) < 0.01f)
            {
                return 0;
            }

            int grown = 0;
            foreach (MeshRenderer renderer in attach.GetComponentsInChildren<MeshRenderer>(true))
            {
                // Only renderers named exactly Fetter or Wing qualify; every other mesh under
                // attach keeps its scale.
                if (renderer == null || (renderer.gameObject.name != "Fetter" && renderer.gameObject.name != "Wing"))
                {
                    continue;
                }

                // The scale is set rather than multiplied, so a repeat call gives the same result.
                renderer.transform.localScale = Vector3.one * Size;
                grown++;
            }
            return grown;
        }

        /// <summary>
        /// Grows a copy of the mesh about the grip point on its longest axis; the original mesh
        /// is left untouched.
        /// </summary>
        private static Mesh Grown(Mesh from, float size, out float was)
        {
            was = 0f;
            // The input mesh comes back unchanged, with was at 0, when it is null, its vertices
            // are not readable, size is effectively 1, or it has fewer than two vertices.
            if (from == null || !from.isReadable || Mathf.Abs(size - 1f) < 0.01f)
            {
                return from;
            }

            Vector3[] verts = from.vertices;
            if (verts == null || verts.Length < 2)
            {
                return from;
            }

            // The grip point defaults to the bounds centre; for a skinned mesh it becomes the
            // origin of the first vertex's primary bone, found by inverting that bone's bind pose.
            Vector3 pivot = from.bounds.center;
            BoneWeight[] weights = from.boneWeights;
            Matrix4x4[] poses = from.bindposes;
            if (weights != null && weights.Length > 0 && poses != null && weights[0].boneIndex0 >= 0 && weights[0].boneIndex0 < poses.Length)
            {
                pivot = poses[weights[0].boneIndex0].inverse.MultiplyPoint3x4(Vector3.zero);
            }

            // The longest axis is found in two scans: the vertex farthest from the grip point,
            // then the vertex farthest from that one; ends that coincide leave the mesh unchanged.
            int wielderEnd = Farthest(verts, pivot);
            int bladeEnd = Farthest(verts, verts[wielderEnd]);
            Vector3 axis = verts[bladeEnd] - verts[wielderEnd];
            float length = axis.magnitude;
            if (length < 0.000001f)
            {
                return from;
            }
            axis /= length;
            // The anchor is the grip point projected onto the axis and clamped to the segment, so
            // a grip past either end anchors at that end.
            Vector3 anchor = verts[wielderEnd] +
                axis * Mathf.Clamp(Vector3.Dot(pivot - verts[wielderEnd], axis), 0f, length);

            // Every vertex scales uniformly in all three directions about the anchor; at size 1.8
            // a vertex 0.5 from the anchor ends 0.9 away.
            for (int i = 0; i < verts.Length; i++)
            {
                verts[i] = anchor + (verts[i] - anchor) * size;
            }

            // The new vertices go onto an instantiated copy, leaving the source mesh as it was.
            Mesh clone = UnityEngine.Object.Instantiate(from);
            clone.name = from.name + "_Grown";
            clone.vertices = verts;
            clone.RecalculateBounds();
            // was holds the length before growth, e.g. 0.9 for a blade that measures 1.62 at size
            // 1.8.
            was = length;
            return clone;
        }

        /// <summary>
        /// Returns the index with the greatest squared distance from the point; ties keep the
        /// earlier index, and starting below zero lets index 0 win when every distance is 0.
        /// </summary>
        private static int Farthest(Vector3[] verts, Vector3 from)
        {
            int best = 0;
            float far = -1f;
            for (int i = 0; i < verts.Length; i++)
            {
                float d = (verts[i] - from).sqrMagnitude;
                if (d > far)
                {
                    far = d;
                    best = i;
                }
            }
            return best;
        }

        /// <summary>
        /// Copies of the grip renderer in <c>attach_skin</c>, one per renderer of the worn model, each
        /// under its own enchant shell in its own halo. Anything without the model, or without the grip
        /// renderer, leaves the hands holding the base axes.
        /// </summary>
        private int Wear(GameObject prefab, Legend legend, out int shells, out string grown)
        {
            shells = 0;
            grown = "";
            Transform mount = prefab.transform.Find("attach_skin");
            if (mount == null || string.IsNullOrEmpty(Skin))
            {
                return 0;
            }

            SkinnedMeshRenderer basis = null;
            // The first skinned renderer not prefixed MP_ becomes the template; if it is already
            // named Fetter or Wing, names given to copies when worn pieces carry them, nothing
            // changes and 0 is returned.
            foreach (SkinnedMeshRenderer original in mount.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (original == null || original.gameObject.name.StartsWith("MP_", StringComparison.Ordinal))
                {
                    continue;
                }
                if (original.gameObject.name == "Fetter" || original.gameObject.name == "Wing")
                {
                    return 0;
                }
                basis = original;
                break;
            }
            GameObject worn = SupporterLegendaries.ModelOf(legend.ModelBundle, Skin);
            // A missing model gives an empty array, so the warning below covers both a missing
            // model and a missing grip.
            SkinnedMeshRenderer[] pieces = worn != null ? worn.GetComponentsInChildren<SkinnedMeshRenderer>(true) : new SkinnedMeshRenderer[0];
            if (basis == null || pieces.Length == 0)
            {
                Plugin.Log.LogWarning(
                    "Supporter legendaries: " + legend.Prefab + " could not find " + Skin +
                    " or the Berserkir grip, so the hands hold the base axes. Everything else is unaffected.");
                return 0;
            }

            Bounds bounds = basis.localBounds;
            // Enlarged local bounds keep the grown blades from being culled while on screen; at
            // Size 1.8 each axis grows by 1.05 times the bounds diagonal, at Size 1 by a quarter
            // of it.
            bounds.Expand(bounds.size.magnitude * (0.25f + Mathf.Max(0f, Size - 1f)));
            // A Lit colour with zero alpha counts as unset, and the halo colour lights the blades
            // instead.
            Color lit = legend.Lit.a > 0f ? legend.Lit : legend.HaloColour;
            System.Collections.Generic.List<SkinnedMeshRenderer> made = new System.Collections.Generic.List<SkinnedMeshRenderer>();
            for (int i = 0; i < pieces.Length; i++)
            {
                // Piece 0 reuses the template itself; each further piece gets a copy of the
                // template's object under the same parent, so worn pieces map one to one onto grip
                // renderers.
                SkinnedMeshRenderer skin = i == 0 ? basis : UnityEngine.Object.Instantiate(basis.gameObject, basis.transform.parent, false).GetComponent<SkinnedMeshRenderer>();
                if (skin == null)
                {
                    continue;
                }
                skin.gameObject.name = pieces[i].gameObject.name;
                skin.sharedMesh = Grown(pieces[i].sharedMesh, Size, out float blade);
                // A note is added only when Grown produced a copy; it quotes the length times 100
                // before and after growth.
                if (blade > 0f)
                {
                    grown += ", " + skin.gameObject.name + " grown " + Size.ToString("0.00", CultureInfo.InvariantCulture) + " times from " +
                        (blade * 100f).ToString("0.00", CultureInfo.InvariantCulture) + " m to " + (blade * Size * 100f).ToString("0.00", CultureInfo.InvariantCulture) + " m about the grip";
                }
                skin.sharedMaterials = Glowing(pieces[i].sharedMaterials, lit);
                skin.localBounds = bounds;
                skin.shadowCastingMode = ShadowCastingMode.Off;
                skin.receiveShadows = false;
                made.Add(skin);
            }

            // Wrap is called with the mount active, and the mount's own active flag is put back
            // afterwards.
            bool was = mount.gameObject.activeSelf;
            mount.gameObject.SetActive(true);
            System.Collections.Generic.List<GameObject> halos = new System.Collections.Generic.List<GameObject>();
            foreach (SkinnedMeshRenderer skin in made)
            {
                Color tint = skin.gameObject.name == "Wing"
                    ? WingHalo
                    : skin.gameObject.name == "Fetter"
                        ? FetterHalo
                        : legend.HaloColour;
                RarityShell.Wrap(skin.gameObject, legend.Step, tint, halos);
            }
            mount.gameObject.SetActive(was);
            shells = halos.Count;
            // The count covers dressed renderers only; a copy lacking a SkinnedMeshRenderer is
            // skipped and not counted.
            return made.Count;
        }

        private static Material[] Glowing(Material[] from, Color lit)
        {
            // Returns a same-length array; null slots stay null and every other slot holds a new
            // copy, so the worn model's materials are not modified.
            Material[] copies = new Material[from.Length];
            for (int i = 0; i < from.Length; i++)
            {
                if (from[i] == null)
                {
                    continue;
                }
                Material m = new Material(from[i]);
                m.name = from[i].name + "_Worn";
                // Materials without an emission colour are copied plain; others glow at four times
                // the lit colour, e.g. (0.4, 0.6, 1) becomes (1.6, 2.4, 4).
                if (m.HasProperty("_EmissionColor"))
                {
                    m.EnableKeyword("_EMISSION");
                    m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                    m.SetColor("_EmissionColor", lit * 4f);
                }
                copies[i] = m;
            }
            return copies;
        }
    }
}
