/*
 * Offer is the entry point. It skips tames that already have a saddle or their own listed kind,
 * and builds and caches a kind per prefab with Make. It then returns that kind only if the caller
 * says the tame is saddled or its bulk clears Threshold. Boar measures the boar prefab lazily,
 * once, after ZNetScene exists, and every later comparison uses those cached figures. Sized keeps
 * kinds even for prefabs under the threshold, so changing MinSize later changes the answer without
 * rebuilding them.
 */
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    ///     Extends Ride to every tame creature big enough to be ridden: once tame, those take the saddle the boar
    ///     already has.
    ///
    ///     A creature's size comes from its own capsule collider and scale and is compared with the boar's, measured
    ///     the same way. The threshold is one boar's size times a tunable factor. A creature that passes gets a
    ///     mount kind derived from the boar's, with the saddle scaled to the creature's width against the boar's, so
    ///     one saddle serves every tame rather than a prefab for each.
    /// </summary>
    internal static class MountsBySize
    {
        /// <summary>
        /// On treats a null Allowed as switched off, and Threshold treats a null MinSize as a
        /// factor of 1.
        /// </summary>
        internal static Synced<bool> Allowed;
        internal static Synced<float> MinSize;

        internal const string SaddleName = "MP_Saddle";

        private const string Measure = "Boar";
        private const float Fallback = 1.2f;

        internal static bool On => Mounts.Enabled && Allowed != null && Allowed.Value;

        private static readonly Dictionary<string, MountKind> Sized =
            new Dictionary<string, MountKind>(StringComparer.Ordinal);
        /// <summary>
        /// Only used so the too-small debug line is logged once per prefab.
        /// </summary>
        private static readonly HashSet<string> Small = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Stays false while ZNetScene is missing, so the boar is measured on a later call instead.
        /// </summary>
        private static bool _measured;
        private static Vector3 _boarScale = Vector3.one;
        private static float _boarSize;
        private static float _boarWidth;

        internal static MountKind KindOf(string prefab)
        {
            if (Sized.Count == 0 || prefab == null)
            {
                return null;
            }

            Sized.TryGetValue(prefab, out MountKind kind);
            return kind;
        }

        /// <summary>The sized mount for a tame big enough to carry one, or null.</summary>
        internal static MountKind Offer(Tameable tame, bool saddled)
        {
            // With saddled true, both the On switch and the size threshold are skipped, so an
            // already saddled tame keeps its kind.
            if (tame == null || tame.m_saddle != null || (!saddled && !On))
            {
                return null;
            }

            string prefab = Utils.GetPrefabName(tame.gameObject);
            if (Mounts.Kinds.ContainsKey(prefab))
            {
                return null;
            }

            MountKind kind = KindOf(prefab);
            if (kind == null)
            {
                kind = Make(tame, prefab);
                if (kind == null)
                {
                    return null;
                }
            }

            // For example, the fallback boar size of 1.2 and a MinSize of 1.5 give a threshold of
            // 1.8, so a tame of bulk 1.5 gets null.
            if (!saddled && kind.Bulk < Threshold())
            {
                if (Small.Add(prefab))
                {
                    Plugin.Log.LogDebug(prefab + " is too small to saddle with Ride any tame big enough.");
                }

                return null;
            }

            return kind;
        }

        private static MountKind Make(Tameable tame, string prefab)
        {
            Mounts.Kinds.TryGetValue(Measure, out MountKind boar);
            if (boar?.Item == null || boar.Look == null)
            {
                return null;
            }

            Character character = tame.GetComponent<Character>();
            CapsuleCollider capsule = tame.GetComponent<CapsuleCollider>();
            // Players, flying creatures and creatures without a capsule collider are never given a
            // sized kind.
            if (character == null || character is Player || character.m_flying || capsule == null)
            {
                return null;
            }

            Vector3 scale = tame.transform.localScale;
            Size(capsule, scale, out float bulk, out float width);
            Boar();

            // The saddle widens with the creature, clamped to 0.7 to 3 times. A tame twice the
            // boar's width gives 2, and an unmeasured boar gives 1.
            float cling = _boarWidth > 0.01f ? Mathf.Clamp(width / _boarWidth, 0.7f, 3f) : 1f;
            // Divides out the tame's own x scale. With boar scale 1, boar x scale 1, cling 2 and a
            // tame x scale of 2, the result is 1. The 0.01 floor keeps a zero scale from dividing
            // by zero.
            float scaleOf = boar.Scale * _boarScale.x * cling / Mathf.Max(0.01f, Mathf.Abs(scale.x));
            // Top of the capsule above its centre. Upright capsules (direction 1) use half the
            // height but at least the radius; lying capsules use the radius.
            float top = capsule.center.y + (capsule.direction == 1
                ? Mathf.Max(capsule.height * 0.5f, capsule.radius)
                : capsule.radius);

            MountKind kind = new MountKind
            {
                Creature = prefab,
                Saddle = boar.Saddle,
                Grafted = true,
                Sized = true,
                MaxTier = boar.MaxTier,
                Scale = scaleOf,
                Base = -0.05f * scaleOf,
                Seat = 0.45f * scaleOf,
                Forward = 0f,
                Top = top,
                Middle = capsule.center.z,
                UseRange = Mathf.Max(4f, bulk + 2f),
                Tint = boar.Tint,
                Stamina = 120f,
                RunDrain = 3f,
                SwimDrain = 8f,
                Regen = 1.5f,
                RegenHungry = 0.3f,
                Carry = 40f,
                Bulk = bulk,
                Heavy = _boarSize > 0.01f && bulk >= _boarSize * 1.8f,
                Item = boar.Item,
                Look = boar.Look
            };

            // Cached before the threshold check in Offer, so later calls skip Make.
            Sized[prefab] = kind;
            Plugin.Log.LogDebug("Ride any tame big enough: " + prefab + " measures " + bulk.ToString("0.00") +
                " m and can take a " + boar.Creature.ToLowerInvariant() + " saddle once it is tame and big enough.");
            return kind;
        }

        /// <summary>
        ///     Whether a creature prefab is big enough to saddle, measured by its capsule collider the same way a
        ///     tame is.
        /// </summary>
        internal static bool BigEnough(GameObject prefab)
        {
            CapsuleCollider capsule = prefab != null ? prefab.GetComponent<CapsuleCollider>() : null;
            if (capsule == null)
            {
                return false;
            }

            Size(capsule, prefab.transform.localScale, out float bulk, out _);
            return bulk >= Threshold();
        }

        private static float Threshold()
        {
            Boar();
            // The factor is held to 0.5 to 3, so a MinSize of 5 acts as 3.
            float factor = MinSize != null ? Mathf.Clamp(MinSize.Value, 0.5f, 3f) : 1f;
            return (_boarSize > 0.01f ? _boarSize : Fallback) * factor;
        }

        private static void Boar()
        {
            if (_measured || ZNetScene.instance == null)
            {
                return;
            }

            // Set before the capsule check, so a boar without a capsule leaves _boarSize at zero
            // and Threshold keeps using Fallback.
            _measured = true;
            GameObject prefab = ZNetScene.instance.GetPrefab(Measure);
            CapsuleCollider capsule = prefab != null ? prefab.GetComponent<CapsuleCollider>() : null;
            if (capsule == null)
            {
                Plugin.Log.LogInfo("Ride any tame big enough could not measure the boar, so it uses " +
                    Fallback.ToString("0.0") + " m as a boar's size.");
                return;
            }

            _boarScale = prefab.transform.localScale;
            Size(capsule, _boarScale, out _boarSize, out _boarWidth);
        }

        private static void Size(CapsuleCollider capsule, Vector3 scale, out float size, out float width)
        {
            float across = capsule.radius * 2f;
            float lengthways = Mathf.Max(capsule.height, across);
            Vector3 extents = new Vector3(across, across, across);
            // The capsule's long axis gets the height, never less than the diameter, and the other
            // two axes get the diameter.
            extents[Mathf.Clamp(capsule.direction, 0, 2)] = lengthways;
            Vector3 world = Vector3.Scale(extents,
                new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
            // Radius 0.5, height 2 and direction 2 give extents (1, 1, 2). At unit scale, size is
            // 2 and width is 1.
            size = Mathf.Max(world.y, world.z);
            width = world.x;
        }
    }
}
