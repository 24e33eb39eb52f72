using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>Puts a legend's twin-knife skin on the skinned grips under the weapon's attach_skin.</summary>
    internal sealed class MoonPair
    {
        /// <summary>Name of the model in the legend's bundle whose skinned meshes are worn on the grips.</summary>
        internal string Skin = "";

        /// <summary>Copies the named model's skinned meshes onto the renderers under attach_skin, using the first renderer not starting with "MP_" as the template for root and bones. Returns how many were worn, or <c>0</c> when the attach point or skin is missing, the bundle is not available headless, or the grips already wear the skin.</summary>
        internal static int Wear(GameObject prefab, Legend legend, string skinName)
        {
            Transform attach = prefab.transform.Find("attach_skin");
            // Nothing is worn when the bundle is a vault bundle on a headless host, so the grips
            // keep the base knives there.
            if (attach == null || string.IsNullOrEmpty(skinName) || (VaultPack.Headless && VaultPack.IsVaultBundle(legend.ModelBundle)))
            {
                return 0;
            }

            GameObject model = SupporterLegendaries.ModelOf(legend.ModelBundle, skinName);
            SkinnedMeshRenderer[] sources = model != null ? model.GetComponentsInChildren<SkinnedMeshRenderer>(true) : new SkinnedMeshRenderer[0];
            // Names are compared ordinally, so a skin mesh and a grip count as the same only when
            // their object names match exactly.
            HashSet<string> own = new HashSet<string>(StringComparer.Ordinal);
            foreach (SkinnedMeshRenderer source in sources)
            {
                own.Add(source.gameObject.name);
            }

            SkinnedMeshRenderer template = null;
            foreach (SkinnedMeshRenderer held in attach.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (held == null)
                {
                    continue;
                }
                // A grip already named like one of the skin's meshes shows this skin was worn
                // before, so a second call leaves the grips as they are and returns 0.
                if (own.Contains(held.gameObject.name))
                {
                    return 0;
                }
                // Renderers whose names start with "MP_" are never taken as the template, and the
                // first other one found is kept.
                if (template == null && !held.gameObject.name.StartsWith("MP_", StringComparison.Ordinal))
                {
                    template = held;
                }
            }
            // Either a missing template or an empty skin model leaves the grips untouched, and
            // this only logs a warning.
            if (template == null || sources.Length == 0)
            {
                Plugin.Log.LogWarning("Supporter legendaries: " + legend.Prefab + " could not find " + skinName + " or the Skoll and Hati grips, so the hands hold the base knives. Everything else is unaffected.");
                return 0;
            }

            // Every copy shares the template's bounds, padded so a swinging grip is not culled too early.
            Bounds bounds = template.localBounds;
            // A worked example: bounds 1 by 1 by 1 have a size magnitude of about 1.73, so each
            // side grows by about 2.17, and the box becomes about 3.17 wide.
            bounds.Expand(bounds.size.magnitude * 1.25f);
            int worn = 0;
            List<SkinnedMeshRenderer> grips = new List<SkinnedMeshRenderer>();
            for (int i = 0; i < sources.Length; i++)
            {
                // The first source mesh reuses the template itself, and each later one gets a
                // clone under the same parent, so the clones share the template's root and bones.
                SkinnedMeshRenderer grip = i == 0
                    ? template
                    : UnityEngine.Object.Instantiate(template.gameObject, template.transform.parent, false).GetComponent<SkinnedMeshRenderer>();
                // A clone without a SkinnedMeshRenderer is skipped, so worn can end up below
                // sources.Length.
                if (grip == null)
                {
                    continue;
                }
                grip.gameObject.name = sources[i].gameObject.name;
                grip.sharedMesh = sources[i].sharedMesh;
                grip.sharedMaterials = sources[i].sharedMaterials;
                grip.localBounds = bounds;
                grips.Add(grip);
                worn++;
            }

            Levels(attach.gameObject, grips);
            return worn;
        }

        /// <summary>Screen heights at which each detail level gives way.</summary>
        private static readonly float[] Heights = { 0.08f, 0.03f, 0.01f };

        /// <summary>Groups the worn copies by their _LOD suffix into a LODGroup on the holder; copies without a _LOD1 mesh keep the plain culling.</summary>
        private static void Levels(GameObject holder, List<SkinnedMeshRenderer> worn)
        {
            // Without any _LOD1 copy no LODGroup is added, and the copies keep ordinary
            // per-renderer culling.
            if (!worn.Any(r => r.gameObject.name.EndsWith("_LOD1", StringComparison.Ordinal)))
            {
                return;
            }

            // An LODGroup already on the holder is reused rather than stacked.
            LODGroup group = holder.GetComponent<LODGroup>() ?? holder.AddComponent<LODGroup>();
            LOD[] bands = new LOD[3];
            for (int level = 0; level < 3; level++)
            {
                string tail = "_LOD" + level;
                // Level 0 takes every copy with no "_LOD" in its name. Levels 1 and 2 take the
                // copies ending in _LOD1 and _LOD2, and _LOD0 or _LOD3 names fall into no band.
                Renderer[] rendering = worn.Where(r => level == 0 ? !r.gameObject.name.Contains("_LOD") : r.gameObject.name.EndsWith(tail, StringComparison.Ordinal)).Cast<Renderer>().ToArray();
                // Heights must shrink from band to band for SetLODs, so 0.08, 0.03 and 0.01 keep
                // that order.
                bands[level] = new LOD(Heights[level], rendering);
            }
            group.SetLODs(bands);
            group.RecalculateBounds();
        }
    }

    [HarmonyPatch]
    internal static class WolfMoonPatches
    {
        private static readonly HarmonyLib.AccessTools.FieldRef<Character, Animator> BodyAnim = SafeAccess.FieldRef<Character, Animator>("m_animator");

        /// <summary>Tells the legend about a melee hit the local player lands on someone else.</summary>
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        [HarmonyPrefix]
        private static void Weighed(Character __instance, HitData hit)
        {
            Player player = Player.m_localPlayer;
            // Hits on the local player itself, and every hit while WolfMoon.Cares is false, are
            // never reported.
            if (player == null || __instance == null || __instance == player || hit == null || !WolfMoon.Cares)
            {
                return;
            }
            // Only hits the local player lands with a skill are reported, and ranged hits and hits
            // of other types are left out.
            if (hit.m_skill == Skills.SkillType.None || hit.m_hitType != HitData.HitType.PlayerHit || hit.m_ranged || hit.GetAttacker() != player)
            {
                return;
            }
            WolfMoon.Struck(player, __instance);
        }

        /// <summary>Takes a tenth off the damage the local player receives while the legend bargains.</summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        [HarmonyPrefix]
        private static void Bargained(Character __instance, HitData hit)
        {
            if (hit != null && __instance != null && __instance == Player.m_localPlayer && WolfMoon.Bargained)
            {
                // Modify(0.9f) scales the damage before the RPC applies it, so a hit of 50 lands
                // as 45.
                hit.m_damage.Modify(0.9f);
            }
        }

        /// <summary>Reports a heavy swing to the legend and quickens the body's animator when the local player starts a swing in trance.</summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack), new[] { typeof(Character), typeof(bool) })]
        [HarmonyPostfix]
        private static void QuickerSwing(Humanoid __instance, bool __result, bool secondaryAttack)
        {
            // Swings that failed to start, or that are started by anyone but the local player,
            // change nothing.
            if (!__result || __instance == null || __instance != Player.m_localPlayer)
            {
                return;
            }
            if (secondaryAttack)
            {
                WolfMoon.Heavy(__instance as Player, __instance.GetCurrentWeapon());
            }

            if (!WolfMoon.Trance || BodyAnim == null)
            {
                return;
            }
            Animator animator = BodyAnim(__instance);
            if (animator != null)
            {
                // Speed is set here to 1.12, not multiplied, so repeated calls keep it at 1.12.
                animator.speed = 1.12f;
            }
        }

        /// <summary>Keeps the quicker pace when an animation event sets the speed during the local player's attack in trance.</summary>
        [HarmonyPatch(typeof(CharacterAnimEvent), "Speed")]
        [HarmonyPostfix]
        private static void QuickerBeat(Character ___m_character, Animator ___m_animator)
        {
            if (___m_animator == null || ___m_character == null || ___m_character != Player.m_localPlayer || !WolfMoon.Trance || !___m_character.InAttack())
            {
                return;
            }
            // This multiplies whatever speed the event just set, so an event speed of 0.5 becomes
            // 0.56 during the attack.
            ___m_animator.speed *= 1.12f;
        }

        /// <summary>Clears the legend's state when the local player goes away.</summary>
        [HarmonyPatch(typeof(Player), "OnDestroy")]
        [HarmonyPrefix]
        private static void Leaving(Player __instance)
        {
            if (__instance != null && __instance == Player.m_localPlayer)
            {
                // The legend's state is cleared before the local player object is destroyed.
                WolfMoon.Forget();
            }
        }
    }
}
