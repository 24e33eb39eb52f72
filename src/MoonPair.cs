/*
 * Dresses twin-knife legends with the Skoll and Hati grips and hooks the local player's combat
 * into the shared wolf moon state. MoonPairClass.Attach reads the skin name into a MoonPair and
 * refuses worn legends. Dress then calls Wear, which turns the knife renderer under attach_skin
 * into the grip meshes from the supporter model, one renderer per grip. When LOD-suffixed grips
 * are present, Levels adds an LOD group. The Harmony hooks report the local player's melee hits
 * and heavy attacks to WolfMoon and apply its damage and speed effects. They clear WolfMoon when
 * the local player is destroyed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityObject = UnityEngine.Object;
namespace CysaRa.Content
{
    // Wolf Moon Pair: a power for twin knives only. The Skoll and Hati grips of
    // the supporter model are worn in place of the base knife's own mesh under
    // the attach_skin holder.
    internal sealed class MoonPair
    {
        internal string Skin = "";

        /// <summary>
        /// Returns how many renderers were dressed. It returns zero, leaving the base knife, for a
        /// missing holder, an empty skin, a vault bundle while headless, a prefab already dressed,
        /// or no usable grips.
        /// </summary>
        internal static int Wear(GameObject prefab, Legend legend, string skinName)
        {
            var place = prefab.transform.Find("attach_skin");
            if (place == null || string.IsNullOrEmpty(skinName))
                return 0;
            if (VaultPack.Headless && VaultPack.IsVaultBundle(legend.ModelBundle))
                return 0;
            var model = SupporterLegendaries.ModelOf(legend.ModelBundle, skinName);
            var grips = model != null ? model.GetComponentsInChildren<SkinnedMeshRenderer>(true) : new SkinnedMeshRenderer[0];
            // Grip names are gathered so a holder that already carries one counts as dressed,
            // which keeps a second call from stacking copies.
            var takenOn = new HashSet<string>(StringComparer.Ordinal);
            foreach (var t in grips)
                takenOn.Add(t.gameObject.name);
            SkinnedMeshRenderer hand = null;
            foreach (var mesh in place.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (mesh == null)
                    continue;
                if (takenOn.Contains(mesh.gameObject.name))
                    return 0;
                // The first renderer without the MP_ prefix becomes the template that every grip
                // copies.
                if (hand == null && !mesh.gameObject.name.StartsWith("MP_", StringComparison.Ordinal))
                    hand = mesh;
            }
            if (hand == null || grips.Length == 0)
            {
                Plugin.Log.LogWarning("Supporter legendaries: " + legend.Prefab + " could not find " + skinName
                    + " or the Skoll and Hati grips, so the hands hold the base knives. Everything else is unaffected.");
                return 0;
            }
            var palm = hand.localBounds;
            // Grows the bounds by 1.25 times their diagonal, so a diagonal of 0.4 adds 0.5 to each
            // axis. This keeps the larger grip meshes from being culled early.
            palm.Expand(palm.size.magnitude * 1.25f);
            var made = 0;
            var forged = new List<SkinnedMeshRenderer>();
            for (var g = 0; g < grips.Length; g++)
            {
                // The first grip reuses the template itself, and each later grip is a clone under
                // the same parent, so all of them share its placement and rig.
                var mesh = g == 0 ? hand : UnityObject.Instantiate(hand.gameObject, hand.transform.parent, worldPositionStays: false)
                    .GetComponent<SkinnedMeshRenderer>();
                if (mesh == null)
                    continue;
                // Taking the grip's name lets Levels sort renderers by _LOD suffix and lets a
                // later Wear detect the dressing.
                mesh.gameObject.name = grips[g].gameObject.name;
                mesh.sharedMesh = grips[g].sharedMesh;
                mesh.sharedMaterials = grips[g].sharedMaterials;
                mesh.localBounds = palm;
                forged.Add(mesh);
                made++;
            }
            Levels(place.gameObject, forged);
            return made;
        }

        /// <summary>
        /// Screen-height thresholds for LOD levels 0, 1 and 2.
        /// </summary>
        private static readonly float[] Heights = new[] { 0.08f, 0.03f, 0.01f };

        private static void Levels(GameObject holder, List<SkinnedMeshRenderer> worn)
        {
            // An LOD group is only built when at least one grip ends in _LOD1.
            if (!worn.Any(r => r.gameObject.name.EndsWith("_LOD1", StringComparison.Ordinal)))
                return;
            var group = holder.GetComponent<LODGroup>() ?? holder.AddComponent<LODGroup>();
            var lods = new LOD[3];
            for (var level = 0; level < 3; level++)
            {
                var tail = "_LOD" + level;
                // Level 0 takes names with no _LOD at all, and levels 1 and 2 take names ending in
                // exactly _LOD1 or _LOD2. For example, Skoll, Skoll_LOD1 and Skoll_LOD2 land on
                // levels 0, 1 and 2.
                var renderers = worn.Where(r => level == 0
                    ? !r.gameObject.name.Contains("_LOD")
                    : r.gameObject.name.EndsWith(tail, StringComparison.Ordinal)).Cast<Renderer>().ToArray();
                lods[level] = new LOD(Heights[level], renderers);
            }
            group.SetLODs(lods);
            group.RecalculateBounds();
        }
    }

    internal sealed class MoonPairClass : LegendPowerClass
    {
        internal override string Name { get { return Key; } }
        internal const string Key = "moon_pair";

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            // Armour gets no state, so Dress later returns an empty description for it.
            if (legend.Worn) { problems.Add("legend " + legend.Id + " moon_pair is a power for twin knives, so it is left off armour"); return null; }
            return new MoonPair { Skin = LegendDefinitions.Str(p, "skin", "") };
        }

        internal override string Dress(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            var settings = state as MoonPair;
            if (settings == null || prefab == null) return "";
            var worn = MoonPair.Wear(prefab, legend, settings.Skin);
            // Appends a clause such as ", 2 dagger(s) of" plus the skin name to the item text, and
            // nothing when no renderer was dressed.
            return worn <= 0 ? "" : ", " + worn + " dagger(s) of " + settings.Skin + " on the Skoll and Hati grips";
        }
    }

    // The hooks that feed and read the shared wolf moon state. Leaving the world
    // wipes it, so nothing is carried from one player to the next.
    [HarmonyPatch]
    internal static class WolfMoonPatches
    {
        /// <summary>
        /// Reads Character's private animator so a successful swing can set its speed directly.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Animator> BodyAnim =
            SafeAccess.FieldRef<Character, Animator>("m_animator");

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "Damage")]
        private static void Weighed(Character __instance, HitData hit)
        {
            var player = Player.m_localPlayer;
            // Only the local player's own hits on other characters count, and only while WolfMoon
            // wants them.
            if (player == null || __instance == null || __instance == player || hit == null || !WolfMoon.Cares) return;
            // The hit must carry a skill, be a player hit and be melee, so ranged shots and
            // skill-less damage are ignored.
            if (hit.m_skill == Skills.SkillType.None || hit.m_hitType != HitData.HitType.PlayerHit || hit.m_ranged) return;
            if (hit.GetAttacker() != player) return;
            WolfMoon.Struck(player, __instance);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static void Bargained(Character __instance, HitData hit)
        {
            if (hit == null || __instance == null || __instance != Player.m_localPlayer) return;
            // Incoming damage to the local player is cut to 90% while the bargain holds.
            if (WolfMoon.Bargained) hit.m_damage.Modify(0.9f);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), "StartAttack", new Type[] { typeof(Character), typeof(bool) })]
        private static void QuickerSwing(Humanoid __instance, bool __result, bool secondaryAttack)
        {
            // Runs only after StartAttack succeeded for the local player. Secondary attacks are
            // reported as heavy, and trance sets the animator speed to 1.12.
            if (!__result || __instance == null || __instance != Player.m_localPlayer) return;
            if (secondaryAttack) WolfMoon.Heavy(__instance as Player, __instance.GetCurrentWeapon());
            if (!WolfMoon.Trance || BodyAnim == null) return;
            var anim = BodyAnim(__instance);
            if (anim != null) anim.speed = 1.12f;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(CharacterAnimEvent), "Speed")]
        private static void QuickerBeat(Character ___m_character, Animator ___m_animator)
        {
            if (___m_animator == null || ___m_character == null || ___m_character != Player.m_localPlayer) return;
            if (!WolfMoon.Trance || !___m_character.InAttack()) return;
            // Multiplies whatever speed the animation event just set, so attacks in trance stay
            // 12% faster for the whole animation.
            ___m_animator.speed *= 1.12f;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "OnDestroy")]
        private static void Leaving(Player __instance)
        {
            // Clears the wolf moon state when the local player object goes away.
            if (__instance != null && __instance == Player.m_localPlayer) WolfMoon.Forget();
        }
    }
}
