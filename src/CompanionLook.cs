using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// Gives each role a robe of its own colour. The Dverger robes are one
    /// dye, so each role gets its own copy of the robe material, cloned from
    /// the original with its own shift in hue, saturation and value.
    /// Recolouring a shared material would dye every body that wears it, so
    /// only the copies are changed.
    internal static class CompanionLook
    {
        /// net-synced int on a companion's ZDO: which role it is.
        internal const string RoleKey = "MP_Role";

        /// A Dverger robe by its name and its _Hue tint; our own copies are
        /// skipped.
        private static bool IsRobe(Material material)
        {
            // The MP_ prefix check comes first so a copy already put on a renderer is never tinted
            // again on a later pass.
            return material != null
                && !material.name.StartsWith("MP_", StringComparison.Ordinal)
                && material.name.StartsWith("dverger", StringComparison.OrdinalIgnoreCase)
                && material.HasProperty("_Hue");
        }

        /// The tint is added to the material as it arrives, and the copy is
        /// made once for each source and role.
        private static Material TintedCopy(Material source, Role role, Shift shift)
        {
            // One copy per source material and role, so every body of a role shares it and no new
            // material is made per spawn.
            string key = source.name + "|" + role;
            Material copy;
            // A cached copy that Unity has destroyed compares equal to null, so it is made again
            // rather than handed back.
            if (Tinted.TryGetValue(key, out copy) && copy != null)
            {
                return copy;
            }

            // Cloning first and tinting only the clone leaves the shared Dverger material, and
            // every body wearing it, untouched.
            copy = new Material(source) { name = "MP_" + source.name + "_" + role };
            // The shift is added to whatever the source holds, so a Gatherer robe with a source
            // hue of 0.1 ends at 0.4.
            copy.SetFloat("_Hue", source.GetFloat("_Hue") + shift.Hue);
            copy.SetFloat("_Saturation", source.GetFloat("_Saturation") + shift.Saturation);
            copy.SetFloat("_Value", source.GetFloat("_Value") + shift.Value);
            Tinted[key] = copy;
            Origin[copy] = source;
            return copy;
        }

        /// <summary>
        /// Returns how many robe slots were swapped; 0 when the root is null, the role has no
        /// shift, or no robe is found.
        /// </summary>
        private static int Recolour(GameObject root, Role role)
        {
            Shift shift;
            if (root == null || !RobeShift.TryGetValue(role, out shift))
            {
                return 0;
            }

            int done = 0;
            // Passing true also reaches inactive children, so robes on parts that are switched off
            // are recoloured as well.
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            for (int r = 0; r < renderers.Length; r++)
            {
                // sharedMaterials returns a copy of the array, so the swapped array must be
                // assigned back for the change to take.
                Material[] materials = renderers[r].sharedMaterials;
                bool changed = false;
                for (int i = 0; i < materials.Length; i++)
                {
                    Material original;
                    // A copy tinted for an earlier role goes back to its source first, so the
                    // current role's tint is taken from the original robe.
                    if (materials[i] != null && Origin.TryGetValue(materials[i], out original) && original != null)
                    {
                        materials[i] = original;
                    }

                    if (!IsRobe(materials[i]))
                    {
                        continue;
                    }

                    materials[i] = TintedCopy(materials[i], role, shift);
                    changed = true;
                    done++;
                }

                // Assigns back only when a slot changed, leaving renderers with no robe alone.
                if (changed)
                {
                    renderers[r].sharedMaterials = materials;
                }
            }

            return done;
        }

        internal static void Apply(GameObject prefab, Role role)
        {
            // Skipped when there is nothing to draw.
            if (VaultPack.Headless)
            {
                return;
            }
            if (RobeShift.ContainsKey(role))
            {
                int done = Recolour(prefab, role);
                // A count of 0 means the prefab's robe did not match IsRobe, so the role keeps the
                // warrior's dye.
                if (done == 0)
                {
                    Plugin.Log.LogWarning(
                        "Found no Dverger robe to recolour for the " + role
                        + "; it will look like a warrior.");
                }
                else
                {
                    Plugin.Log.LogInfo(role + " robes recoloured (" + done + " material(s)).");
                }
            }
        }

        /// A VisEquipment never changes which character it belongs to, so the
        /// answer is remembered. Bounded, and swept of destroyed keys.
        internal static Character CompanionOf(VisEquipment vis)
        {
            if (vis == null)
            {
                return null;
            }

            Character companion;
            if (!Companions.TryGetValue(vis, out companion))
            {
                // Over 512 entries, entries for destroyed objects are dropped first; if the map is
                // still too large it is emptied and rebuilt as bodies are seen again.
                if (Companions.Count > 512)
                {
                    Gone.Clear();
                    foreach (KeyValuePair<VisEquipment, Character> pair in Companions)
                    {
                        // A destroyed VisEquipment compares equal to null under Unity's equality,
                        // so this finds the dead keys.
                        if (pair.Key == null)
                        {
                            Gone.Add(pair.Key);
                        }
                    }

                    for (int i = 0; i < Gone.Count; i++)
                    {
                        // Keys are collected first and removed afterwards, since a dictionary
                        // cannot change while it is being enumerated.
                        Companions.Remove(Gone[i]);
                    }
                    Gone.Clear();

                    if (Companions.Count > 512)
                    {
                        Companions.Clear();
                    }
                }

                Character character = vis.GetComponent<Character>();
                companion = character != null
                    && character.m_group == "CysaRaCompanion"
                    ? character : null;
                // A body that is not a companion is cached as null too, so the lookup is not
                // repeated for it.
                Companions[vis] = companion;
            }

            return companion;
        }

        /// Redoes the body's robes whenever what it wears has changed, told
        /// by a hash of its equipment slots and model, kept per VisEquipment.
        internal static void KeepOn(Character character, VisEquipment vis)
        {
            if (character == null || vis == null
                || character.m_group != "CysaRaCompanion")
            {
                return;
            }

            ZNetView view = character.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || view.GetZDO() == null)
            {
                return;
            }

            Role role = CompanionRole.Read(view);
            if (!RobeShift.ContainsKey(role))
            {
                return;
            }

            // The role seeds the hash, so a change of role alone also triggers a recolour.
            int worn = (int)role;
            for (int i = 0; i < Worn.Length; i++)
            {
                // A field that could not be found is left null and is skipped.
                if (Worn[i] != null)
                {
                    // 31 is the usual multiplier for mixing a hash; a collision would only skip
                    // one recolour.
                    worn = worn * 31 + Worn[i](vis);
                }
            }

            int key = vis.GetInstanceID();
            int previous;
            if (!Recoloured.TryGetValue(key, out previous) || previous != worn)
            {
                // Past 512 entries the map is emptied, which costs at most one extra recolour per
                // body.
                if (Recoloured.Count > 512)
                {
                    Recoloured.Clear();
                }
                Recoloured[key] = worn;

                // Runs after a slot changes, because newly worn gear brings its own untinted
                // materials.
                Recolour(character.gameObject, role);
            }
        }

        /// A ragdoll carries the role on its ZDO, so its robes keep their
        /// colour.
        internal static void ApplyToRagdoll(Ragdoll ragdoll)
        {
            ZNetView view = ragdoll != null ? ragdoll.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid() || view.GetZDO() == null)
            {
                return;
            }

            int raw = view.GetZDO().GetInt(RoleKey, -1);
            // -1 means no role was stored; 0 is treated the same, and the body keeps its original
            // robe.
            if (raw <= 0)
            {
                return;
            }

            // This mirrors the Role numbering, so a new role needs a line here, or it falls back
            // to Warrior.
            Role role = raw == 1 ? Role.Gatherer
                : raw == 2 ? Role.Builder
                : raw == 3 ? Role.Gardener
                : raw == 4 ? Role.Healer
                : Role.Warrior;
            Recolour(ragdoll.gameObject, role);
        }

        /// <summary>
        /// Every slot hash plus the model index; a change to any of them means the body has been
        /// redressed.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, int>[] Worn =
        {
            SafeAccess.FieldRef<VisEquipment, int>("m_currentLeftItemHash"),
            SafeAccess.FieldRef<VisEquipment, int>("m_currentRightItemHash"),
            SafeAccess.FieldRef<VisEquipment, int>("m_currentChestItemHash"),
            SafeAccess.FieldRef<VisEquipment, int>("m_currentLegItemHash"),
            SafeAccess.FieldRef<VisEquipment, int>("m_currentHelmetItemHash"),
            SafeAccess.FieldRef<VisEquipment, int>("m_currentShoulderItemHash"),
            SafeAccess.FieldRef<VisEquipment, int>("m_currentBeardItemHash"),
            SafeAccess.FieldRef<VisEquipment, int>("m_currentHairItemHash"),
            SafeAccess.FieldRef<VisEquipment, int>("m_currentUtilityItemHash"),
            SafeAccess.FieldRef<VisEquipment, int>("m_currentTrinketItemHash"),
            SafeAccess.FieldRef<VisEquipment, int>("m_currentLeftBackItemHash"),
            SafeAccess.FieldRef<VisEquipment, int>("m_currentRightBackItemHash"),
            SafeAccess.FieldRef<VisEquipment, int>("m_currentModelIndex")
        };

        private static readonly Dictionary<VisEquipment, Character> Companions =
            new Dictionary<VisEquipment, Character>();

        private static readonly List<VisEquipment> Gone = new List<VisEquipment>();
        private static readonly Dictionary<int, int> Recoloured = new Dictionary<int, int>();

        /// Hue, saturation and value added to the robe for each role; a role
        /// not listed here keeps the warrior's robe.
        private static readonly Dictionary<Role, Shift> RobeShift = new Dictionary<Role, Shift>
        {
            { Role.Gatherer, new Shift(0.30f, 0.10f, 0.00f) },
            { Role.Builder, new Shift(-0.42f, 0.10f, 0.05f) },
            { Role.Gardener, new Shift(0.52f, 0.18f, -0.05f) },
            { Role.Healer, new Shift(0.08f, -0.35f, 0.22f) }
        };

        /// Keyed by source material and role. Cleared only with the process.
        private static readonly Dictionary<string, Material> Tinted = new Dictionary<string, Material>();

        /// Each tinted copy mapped to the source material it was cloned from.
        private static readonly Dictionary<Material, Material> Origin = new Dictionary<Material, Material>();

        private struct Shift
        {
            public readonly float Hue;
            public readonly float Saturation;
            public readonly float Value;

            public Shift(float hue, float saturation, float value)
            {
                Hue = hue;
                Saturation = saturation;
                Value = value;
            }
        }
    }
}
