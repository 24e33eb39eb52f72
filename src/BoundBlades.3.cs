using System.Collections.Generic;
using System.Globalization;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Odin's Twin Blades as a crafting plan: the base elements and effects taken off, the rarity's element set on,
    /// the reach grown, and the worn models replaced with glowing poses wrapped in halo shells.
    /// </summary>
    internal sealed class BoundBlades
    {
        /// <summary>
        /// How much of the extra size is given to the attack range.
        /// </summary>
        const float ReachShare = 0.75f;

        /// <summary>
        /// How much higher than the plain blade's the attack height is set.
        /// </summary>
        const float HeightGrow = 1.2f;

        // Width as a multiple of the plain blade's own, against a floor it does not fall below.
        const float WidthGrow = 1.5f;
        const float WidthLeast = 0.3f;

        /// <summary>
        /// Works over the prefab and shared data given and returns a line reporting what was done.
        /// </summary>
        internal string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend)
        {
            // The base elements off, both the flat figures and the per-level ones.
            HitData.DamageTypes d = shared.m_damages;
            // DamageTypes is a struct, so the fields are changed on a copy and written back to
            // shared afterwards.
            d.m_fire = 0f;
            d.m_frost = 0f;
            d.m_lightning = 0f;
            d.m_poison = 0f;
            d.m_spirit = 0f;
            // The rarity's own element on top, never below zero.
            LootRarity.AddKind(ref d, LootRarity.KindIndex(legend.Element), Mathf.Max(0f, legend.Tier.Element));
            shared.m_damages = d;
            HitData.DamageTypes dl = shared.m_damagesPerLevel;
            dl.m_fire = 0f;
            dl.m_frost = 0f;
            dl.m_lightning = 0f;
            dl.m_poison = 0f;
            dl.m_spirit = 0f;
            shared.m_damagesPerLevel = dl;

            // The base item's status effect and spawn-on-hit effects are taken off.
            shared.m_attackStatusEffect = null;
            if (shared.m_attack != null)
            {
                shared.m_attack = shared.m_attack.Clone();
                // The attack is given its own copy before it is changed, so the change does not reach everywhere the
                // original is shared.
                shared.m_attack.m_spawnOnHit = null;
                shared.m_attack.m_spawnOnHitChance = 0f;
            }
            if (shared.m_secondaryAttack != null)
            {
                shared.m_secondaryAttack = shared.m_secondaryAttack.Clone();
                shared.m_secondaryAttack.m_spawnOnHit = null;
                shared.m_secondaryAttack.m_spawnOnHitChance = 0f;
            }

            // The plain blade's striking area, to be measured against, then grown.
            ItemDrop.ItemData.SharedData plain = Plain(legend);
            // Growing from the plain blade's figures rather than the current ones keeps a second
            // Forge from compounding the reach; without a plain blade the current attack is grown
            // from itself.
            Lengthen(shared.m_attack, plain?.m_attack);
            Lengthen(shared.m_secondaryAttack, plain?.m_secondaryAttack);

            // The base prefab's own effect objects are removed by name.
            int stripped = 0;
            // DestroyImmediate is used because this is prefab work, where a deferred Destroy would
            // leave the objects in place during the same pass.
            foreach (Transform t in prefab.GetComponentsInChildren<Transform>(true))
            {
                // The root is excluded so a prefab whose own name matches Strip is not destroyed.
                if (t != null && t != prefab.transform && System.Array.IndexOf(Strip, t.name) >= 0)
                {
                    Object.DestroyImmediate(t.gameObject);
                    stripped++;
                }
            }

            int worn = Wear(prefab, legend, out int shells, out string grown);
            int lays = Lay(prefab);

            return ", the storm on both blades ("
                + Mathf.RoundToInt(legend.Tier.Element).ToString(CultureInfo.InvariantCulture) + "), " + stripped
                + " base effect(s) taken off, " + (worn > 0
                    ? worn + " blade(s) in the Berserkir grip with " + shells + " halo shell(s)" + grown
                    : "the Berserkir axes kept in the hands") + ", " + lays + " blade(s) on the ground grown "
                + Size.ToString("0.00", CultureInfo.InvariantCulture) + " times";
        }

        /// <summary>
        /// The shared data of the base prefab, which is what the striking area is grown from.
        /// </summary>
        static ItemDrop.ItemData.SharedData Plain(Legend legend)
        {
            GameObject go = string.IsNullOrEmpty(legend.Base) ? null : PrefabManager.Instance.GetPrefab(legend.Base);
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            return drop != null && drop.m_itemData != null ? drop.m_itemData.m_shared : null;
        }

        void Lengthen(Attack attack, Attack plain)
        {
            if (attack == null)
            {
                return;
            }
            Attack from = plain ?? attack;
            // Only part of the growth goes to range: with Size 1.8, share is 1 + 0.8 × 0.75 = 1.6;
            // a Size below 1 never shrinks the range.
            float share = 1f + Mathf.Max(0f, Size - 1f) * ReachShare;
            attack.m_attackRange = from.m_attackRange * share;
            attack.m_attackHeight = from.m_attackHeight * HeightGrow;
            // With a plain width of 0.1, 0.1 × 1.5 = 0.15 falls below the floor, so 0.3 is used.
            attack.m_attackRayWidth = Mathf.Max(from.m_attackRayWidth * WidthGrow, WidthLeast);
        }

        /// <summary>
        /// The fetter and wing meshes of the model as it lies on the ground, scaled by the size. Returns how many were
        /// scaled.
        /// </summary>
        int Lay(GameObject prefab)
        {
            Transform placed = prefab.transform.Find("attach");
            // A size within 0.01 of 1 is treated as no growth and nothing is counted.
            if (placed == null || Mathf.Abs(Size - 1f) < 0.01f)
            {
                return 0;
            }
            int laid = 0;
            foreach (MeshRenderer m in placed.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (m == null || (m.gameObject.name != "Fetter" && m.gameObject.name != "Wing"))
                {
                    continue;
                }
                m.transform.localScale = Vector3.one * Size;
                laid++;
            }
            return laid;
        }

        /// <summary>
        /// The same mesh with every vertex thrown out from the point on its line nearest the grip by the factor given,
        /// so the far end grows out from where it is held instead of both ends growing the same way about the
        /// middle.
        /// </summary>
        static Mesh Grown(Mesh from, float size, out float was)
        {
            was = 0f;
            // Vertices can only be read from a readable mesh; otherwise the mesh is used as it is
            // and was stays 0, which keeps it out of the report.
            if (from == null || !from.isReadable || Mathf.Abs(size - 1f) < 0.01f)
            {
                return from;
            }
            Vector3[] verts = from.vertices;
            if (verts == null || verts.Length < 2)
            {
                return from;
            }

            // The grip is the bounds centre unless the first vertex's bone gives where it actually is.
            Vector3 grip = from.bounds.center;
            BoneWeight[] weights = from.boneWeights;
            Matrix4x4[] poses = from.bindposes;
            if (weights != null && weights.Length != 0 && poses != null
                && weights[0].boneIndex0 >= 0 && weights[0].boneIndex0 < poses.Length)
            {
                // The inverse bind pose maps the bone's origin into mesh space, giving where that
                // bone sits on the blade.
                grip = poses[weights[0].boneIndex0].inverse.MultiplyPoint3x4(Vector3.zero);
            }

            // The two ends: the point farthest from the grip, then the point farthest from that.
            int p = Farthest(verts, grip);
            // Taking the vertex farthest from the far end finds the opposite end, even when the
            // grip lies between them.
            int o = Farthest(verts, verts[p]);

            // The anchor is the grip's nearest point on the line between the two ends, clamped to lie between them.
            Vector3 axis = verts[p] - verts[o];
            float length = axis.magnitude;
            if (length < 1e-6f)
            {
                return from;
            }
            axis /= length;
            // The clamp keeps the anchor between the ends, so a grip beyond the blade anchors at
            // its nearer end.
            Vector3 anchor = verts[o] + axis * Mathf.Clamp(Vector3.Dot(grip - verts[o], axis), 0f, length);

            for (int i = 0; i < verts.Length; i++)
            {
                // A vertex at the anchor stays put while one 0.5 out along the axis moves to 0.9
                // at size 1.8.
                verts[i] = anchor + (verts[i] - anchor) * size;
            }

            // A copy is what gets changed, so the asset it was read from is left as it was.
            Mesh grown = Object.Instantiate(from);
            grown.name = from.name + "_Grown";
            grown.vertices = verts;
            grown.RecalculateBounds();
            was = length;
            return grown;
        }

        static int Farthest(Vector3[] verts, Vector3 from)
        {
            int best = 0;
            // Starting below zero means the first vertex is always taken, so the result is a valid
            // index even when every distance is zero.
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
        /// The fetters and wings worn in the hand, on the skinned renderer of the held model. Returns how many poses
        /// were worn; 0 means the Berserkir axes are left as they sit.
        /// </summary>
        int Wear(GameObject prefab, Legend legend, out int shells, out string grown)
        {
            shells = 0;
            grown = "";
            Transform at = prefab.transform.Find("attach_skin");
            if (at == null || string.IsNullOrEmpty(Skin))
            {
                return 0;
            }

            // The first renderer that is not one of ours.
            SkinnedMeshRenderer body = null;
            foreach (SkinnedMeshRenderer s in at.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Renderers made by this mod are skipped so the halo shells are never taken as the
                // body.
                if (s == null || s.gameObject.name.StartsWith("MP_", System.StringComparison.Ordinal))
                {
                    continue;
                }
                // A renderer already named after a pose means this has run before, and wearing again would grow it
                // again.
                if (s.gameObject.name == "Fetter" || s.gameObject.name == "Wing")
                {
                    return 0;
                }
                body = s;
                break;
            }

            GameObject blades = SupporterLegendaries.ModelOf(legend.ModelBundle, Skin);
            SkinnedMeshRenderer[] poses = blades != null ? blades.GetComponentsInChildren<SkinnedMeshRenderer>(true) : new SkinnedMeshRenderer[0];
            if (body == null || poses.Length == 0)
            {
                Plugin.Log.LogWarning("Supporter legendaries: " + legend.Prefab + " could not find "
                    + Skin + " or the Berserkir grip, so the hands hold the base axes. Everything else is unaffected.");
                return 0;
            }

            // One bounds for every pose, the body's own expanded for the size the set is grown to, so no pose is
            // culled on its own.
            Bounds blade = body.localBounds;
            // With Size 1.8, each side is widened by 1.05 of the bounds' diagonal: 0.25 slack plus
            // the 0.8 growth.
            blade.Expand(blade.size.magnitude * (0.25f + Mathf.Max(0f, Size - 1f)));

            // What the poses glow at, with the halo colour taken when no lit colour is set.
            Color lit = legend.Lit.a > 0f ? legend.Lit : legend.HaloColour;

            var worn = new List<SkinnedMeshRenderer>();
            for (int i = 0; i < poses.Length; i++)
            {
                // The first pose reuses the body itself and each further one is a clone under the
                // same parent, so all share the body's bones.
                SkinnedMeshRenderer pose = i == 0 ? body : Object.Instantiate(body.gameObject, body.transform.parent, false).GetComponent<SkinnedMeshRenderer>();
                if (pose == null)
                {
                    continue;
                }
                // The renaming also marks the body as worn, which is what the check above finds on
                // a second run.
                pose.gameObject.name = poses[i].gameObject.name;

                // The pose's own mesh, grown about the grip, worn by the same bones as the blade it replaces.
                pose.sharedMesh = Grown(poses[i].sharedMesh, Size, out float was);
                if (was > 0f)
                {
                    grown = grown + ", " + pose.gameObject.name + " grown "
                        + Size.ToString("0.00", CultureInfo.InvariantCulture) + " times from "
                        + (was * 100f).ToString("0.00", CultureInfo.InvariantCulture) + " m to "
                        + (was * Size * 100f).ToString("0.00", CultureInfo.InvariantCulture) + " m about the grip";
                }

                // The materials are copied, so the emission change does not reach the model's own
                // materials.
                pose.sharedMaterials = Glowing(poses[i].sharedMaterials, lit);

                pose.localBounds = blade;
                // Shadows are off, since the emissive poses and shells are only meant to glow.
                pose.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                pose.receiveShadows = false;
                worn.Add(pose);
            }

            // The shells are wrapped with the socket active, then it is set back as it was.
            bool wasActive = at.gameObject.activeSelf;
            // The socket is turned on for the wrap and then set back as it was.
            at.gameObject.SetActive(true);
            var shell = new List<GameObject>();
            foreach (SkinnedMeshRenderer s in worn)
            {
                // Each carries the colour of its own slot.
                Color mark = s.gameObject.name == "Wing" ? WingHalo : s.gameObject.name == "Fetter" ? FetterHalo : legend.HaloColour;
                RarityShell.Wrap(s.gameObject, legend.Step, mark, shell);
            }
            at.gameObject.SetActive(wasActive);
            shells = shell.Count;
            return worn.Count;
        }

        /// <summary>
        /// Copies of the pose's own materials with emission switched on at the lit colour, leaving the textures as
        /// they were.
        /// </summary>
        static Material[] Glowing(Material[] from, Color lit)
        {
            var worn = new Material[from.Length];
            for (int i = 0; i < from.Length; i++)
            {
                if (from[i] == null)
                {
                    continue;
                }
                Material m = new Material(from[i]);
                m.name = from[i].name + "_Worn";
                if (m.HasProperty("_EmissionColor"))
                {
                    m.EnableKeyword("_EMISSION");
                    m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                    // The colour is lifted so it reads against dark steel.
                    m.SetColor("_EmissionColor", lit * 4f);
                }
                worn[i] = m;
            }
            return worn;
        }

        /// <summary>
        /// The model worn in the hand, and the halo colours of the fetter band and the wing.
        /// </summary>
        internal string Skin = "MP_LegendModel_OdinsTwinBladesSkin";
        internal Color FetterHalo = new Color(0.42f, 0.66f, 1f, 1f);
        internal Color WingHalo = new Color(0.8f, 0.92f, 1f, 1f);

        /// <summary>
        /// The names of the base prefab's effect objects that are taken off.
        /// </summary>
        internal string[] Strip = new[] { "Lightning", "Clouds" };

        /// <summary>
        /// The factor the worn and laid blades and the striking area are grown by.
        /// </summary>
        internal float Size = 1.8f;
    }
}
