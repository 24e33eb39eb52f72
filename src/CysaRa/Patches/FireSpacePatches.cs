/*
 * Driven by settings: SmokeScale clamps the smoke size to 0..2, NoSmoke treats a size near zero as
 * off, and PassOpen decides whether open pieces stop counting as cover and as smoke blockers. The
 * fireplace prefix scales the spawner's test radius from the first value seen. When scaling or
 * passing is active, it replaces the game's under-terrain check with its own terrain, raycast and
 * spawner tests. OpenPiece sorts colliders by prefab name and caches the answer by instance id;
 * the cover raycast, the smoke-blocking prefix and SmokeSlip all use it. Original values are kept
 * so that repeated scaling never compounds.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Patches
{
    // Fire that needs open sky and smoke that can be resized: the game's
    // checks are kept, scaled by the open-space setting, and open pieces can
    // be let through by the smoke.
    [HarmonyPatch]
    internal static class FireSpacePatches
    {
        /// <summary>
        /// When an accessor is null, the patch that needs it leaves the game's behaviour in place.
        /// </summary>
        private static readonly AccessTools.FieldRef<Fireplace, bool> Blocked =
            SafeAccess.FieldRef<Fireplace, bool>("m_blocked");
        private static readonly AccessTools.FieldRef<SmokeRenderer, float> BallSize =
            SafeAccess.FieldRef<SmokeRenderer, float>("m_smokeBallSize");

        // The original radius and ball size are kept in weak tables, so they
        // are let go of once their owner is gone.
        private static readonly ConditionalWeakTable<SmokeSpawner, Original> SpawnerRadius =
            new ConditionalWeakTable<SmokeSpawner, Original>();
        private static readonly ConditionalWeakTable<SmokeRenderer, Original> RendererSize =
            new ConditionalWeakTable<SmokeRenderer, Original>();
        /// <summary>
        /// Shared result buffers reused by every query, so each cast sees at most 32 colliders.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[32];
        private static readonly Collider[] Near = new Collider[32];
        /// <summary>
        /// Keyed by collider instance id and emptied as a whole once it grows past 8192 entries.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, bool> OpenCache =
            new System.Collections.Generic.Dictionary<int, bool>();
        /// <summary>
        /// Zero means the mask is not built yet; ScaleOpenSpace builds it on first use.
        /// </summary>
        private static int s_solidMask;

        internal static bool PassOpen => Plugin.SmokePassesOpenPieces != null && Plugin.SmokePassesOpenPieces.Value;

        /// <summary>
        /// A missing setting reads as 1.
        /// </summary>
        private static float SmokeScale() =>
            Mathf.Clamp(Plugin.SmokeSize?.Value ?? 1f, 0f, 2f);

        /// <summary>
        /// Any size at or below 0.001 counts as no smoke.
        /// </summary>
        internal static bool NoSmoke => SmokeScale() <= 0.001f;

        // With the smoke sized to nothing, no puff spawns and the fire is
        // never choked.
        [HarmonyPatch(typeof(SmokeSpawner), nameof(SmokeSpawner.Spawn)), HarmonyPrefix]
        private static bool NoPuff() => !NoSmoke;

        /// <summary>
        /// Only turns a blocked result into clear; while smoke is on, the game's answer stands.
        /// </summary>
        [HarmonyPatch(typeof(SmokeSpawner), nameof(SmokeSpawner.IsBlocked)), HarmonyPostfix]
        private static void NeverChoked(ref bool __result)
        {
            if (__result && NoSmoke)
            {
                __result = false;
            }
        }

        /// <summary>
        /// Returning true runs the game's own check with the scaled radius. Returning false skips
        /// it, after this prefix has set m_blocked itself.
        /// </summary>
        [HarmonyPatch(typeof(Fireplace), "CheckUnderTerrain"), HarmonyPrefix]
        private static bool ScaleOpenSpace(Fireplace __instance)
        {
            float scale = Mathf.Clamp01(Plugin.FireNeedsOpenSpace?.Value ?? 1f);
            SmokeSpawner spawner = __instance.m_smokeSpawner;
            if (spawner != null)
            {
                // The first radius seen is stored per spawner and the scale is applied to it on
                // each call, so it never compounds. With a stored 0.5 and a scale of 0.6, the
                // radius is 0.3 every time.
                Original radius = SpawnerRadius.GetValue(spawner,
                    _ => new Original { Value = spawner.m_testRadius });
                spawner.m_testRadius = radius.Value * scale;
            }

            // At full scale with passing off, or with no blocked accessor, the game's check runs
            // on its own.
            if (scale >= 0.999f && !PassOpen || Blocked == null)
            {
                return true;
            }

            // Cleared first, so each branch below only needs to set it.
            Blocked(__instance) = false;
            // A scale of zero, or a fireplace with its cover check disabled, is never blocked.
            if (scale <= 0f || __instance.m_disableCoverCheck)
            {
                return false;
            }

            Vector3 position = __instance.transform.position;
            // Terrain above the fire's height plus its terrain offset blocks the fire.
            if (Heightmap.GetHeight(position, out float height) && height > position.y + __instance.m_checkTerrainOffset)
            {
                Blocked(__instance) = true;
                return false;
            }

            if (s_solidMask == 0)
            {
                s_solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
            }

            // The cover ray reaches 0.5 units at full scale and less as the setting drops; a scale
            // of 0.4 gives 0.2.
            if (HasSolidCover(position + Vector3.up * __instance.m_coverCheckOffset, 0.5f * scale))
            {
                Blocked(__instance) = true;
            }
            else if (spawner != null && spawner.IsBlocked())
            {
                // Otherwise the spawner's own blocked test decides, which SkipOpenPieces reshapes
                // while passing is on.
                Blocked(__instance) = true;
            }

            return false;
        }

        /// <summary>
        /// Casts straight up. Any hit counts as cover unless passing is on and the collider is an
        /// open piece.
        /// </summary>
        private static bool HasSolidCover(Vector3 origin, float distance)
        {
            int count = Physics.RaycastNonAlloc(origin, Vector3.up, Hits, distance, s_solidMask);
            bool pass = PassOpen;
            for (int i = 0; i < count; i++)
            {
                Collider col = Hits[i].collider;
                if (col == null)
                {
                    continue;
                }

                if (!pass || !OpenPiece(col))
                {
                    return true;
                }
            }

            return false;
        }

        // Open pieces around the spawner don't block the smoke; anything else
        // still does.
        [HarmonyPatch(typeof(SmokeSpawner), nameof(SmokeSpawner.TestBlocked)), HarmonyPrefix]
        private static bool SkipOpenPieces(SmokeSpawner __instance, ref bool __result)
        {
            // With passing off, the game's own test runs.
            if (!PassOpen)
            {
                return true;
            }

            // Uses the spawner's current, scaled radius. The result is blocked as soon as one
            // overlapping collider is not an open piece, and clear otherwise.
            int count = Physics.OverlapSphereNonAlloc(__instance.transform.position,
                __instance.m_testRadius, Near, __instance.m_testMask.value);
            __result = false;
            for (int i = 0; i < count; i++)
            {
                if (Near[i] == null)
                {
                    continue;
                }

                if (!OpenPiece(Near[i]))
                {
                    __result = true;
                    break;
                }
            }

            return false;
        }

        // Decided once per collider and kept.
        internal static bool OpenPiece(Collider collider)
        {
            // A collider with no Piece in its parents is never open. Other names are lower-cased
            // prefab names, matched through SeeThroughPieces or by substring, so any prefab whose
            // name contains "fence" counts.
            int id = collider.GetInstanceID();
            if (OpenCache.TryGetValue(id, out bool known))
            {
                return known;
            }

            Piece piece = collider.GetComponentInParent<Piece>();
            string name = piece != null ? Utils.GetPrefabName(piece.gameObject).ToLowerInvariant() : null;

            known = name != null && (CysaRa.Content.SeeThroughPieces.Matches(name) ||
                                     name.Contains("cage") || name.Contains("grate") ||
                                     name.Contains("fence") || name.Contains("stakewall") ||
                                     name.Contains("lattice") ||
                                     name.Contains("iron_gate") || name.Contains("wood_gate") ||
                                     name.Contains("wood_ladder") || name.Contains("wood_stair") ||
                                     name.Contains("darkwood_divider") || name.Contains("decowall"));
            // Emptying the whole cache keeps its size bounded; entries are rebuilt as colliders
            // come up again.
            if (OpenCache.Count > 8192)
            {
                OpenCache.Clear();
            }

            OpenCache[id] = known;
            return known;
        }

        // Puffs follow the smoke size: gone at zero, scaled otherwise, and
        // let slip past open pieces when that is on.
        [HarmonyPatch(typeof(Smoke), "Awake"), HarmonyPostfix]
        private static void ScaleSmoke(Smoke __instance)
        {
            // Uses the same 0.001 cut-off as NoSmoke, so a puff that spawns anyway is removed at
            // once.
            float scale = SmokeScale();
            if (scale <= 0.001f)
            {
                UnityEngine.Object.Destroy(__instance.gameObject);
                return;
            }

            if (PassOpen)
            {
                __instance.gameObject.AddComponent<SmokeSlip>();
            }

            // Multiplies the local scale the puff already has.
            if (!Mathf.Approximately(scale, 1f))
            {
                __instance.transform.localScale *= scale;
            }
        }

        [HarmonyPatch(typeof(SmokeRenderer), "LateUpdate"), HarmonyPrefix]
        private static void ScaleSmokeBalls(SmokeRenderer __instance)
        {
            if (BallSize == null)
            {
                return;
            }

            // Each frame the ball size is set from the first value seen times the current scale,
            // so a setting change takes effect without drift.
            Original size = RendererSize.GetValue(__instance, _ => new Original { Value = BallSize(__instance) });
            BallSize(__instance) = size.Value * SmokeScale();
        }

        /// <summary>
        /// A reference type, so the weak tables can hold a float per owner.
        /// </summary>
        private sealed class Original
        {
            public float Value;
        }
    }

    // A puff that touches an open piece stops colliding with it.
    internal sealed class SmokeSlip : MonoBehaviour
    {
        /// <summary>
        /// Every collider on the puff and its children, gathered once in Awake.
        /// </summary>
        private Collider[] _own;

        private void Awake()
        {
            _own = GetComponentsInChildren<Collider>();
        }

        /// <summary>
        /// Each of the puff's colliders is set to ignore the open piece, so later contacts with it
        /// pass through.
        /// </summary>
        private void OnCollisionEnter(Collision collision)
        {
            Collider other = collision.collider;
            if (other == null || _own == null || !FireSpacePatches.OpenPiece(other))
            {
                return;
            }

            foreach (Collider own in _own)
            {
                if (own != null)
                {
                    Physics.IgnoreCollision(own, other, true);
                }
            }
        }
    }
}
