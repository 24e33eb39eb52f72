using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The effects of the thrown weapon: tinted copies of game effects, and the
    /// helpers that spawn them.
    /// </summary>
    internal static class NaeglingLook
    {
        /// <summary>
        /// The tone of the shatter effect.
        /// </summary>
        internal static readonly Color Iron = new Color(0.30f, 0.31f, 0.34f);

        internal const string Shatter = "vfx_troll_rock_destroyed";

        internal const string Sparks = "fx_frozenking_chain_sparks";
        internal const string Snap = "fx_lightningweapon_hit";

        internal const string Crack = "sfx_troll_rock_destroyed";

        internal const string Clang = "sfx_metal_blocked";

        /// <summary>
        /// One tinted copy of an effect per name and colour, made once and parked on
        /// an inactive shelf.
        /// </summary>
        private static readonly Dictionary<LookKey, GameObject> Tinted = new Dictionary<LookKey, GameObject>();
        private static GameObject _shelf;

        /// <summary>
        /// An effect painted in a colour: the prefab is copied once onto the shelf,
        /// its network parts removed, and the copy reused afterwards.
        /// </summary>
        internal static GameObject Tint(string name, Color tone)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            // Keys by name and exact colour, so tones that differ only slightly each get a copy of
            // their own.
            LookKey key = new LookKey(name, tone);
            GameObject made;
            // A cached copy that has since been destroyed compares equal to null in Unity, so it
            // is built again.
            if (Tinted.TryGetValue(key, out made) && made != null)
            {
                return made;
            }
            GameObject source = PrefabManager.Instance.GetPrefab(name);
            if (source == null)
            {
                return null;
            }
            if (_shelf == null)
            {
                // The shelf is inactive, so copies parented to it never run or show. It survives
                // scene loads so the cache stays valid.
                _shelf = new GameObject("MP_NaeglingShelf");
                _shelf.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_shelf);
            }
            GameObject copy;
            // The game's network-view setup is suppressed while copying, so the parked copy never
            // registers as a network object. The previous flag is restored even if the copy
            // throws.
            bool muted = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            try
            {
                copy = UnityEngine.Object.Instantiate(source, _shelf.transform, false);
            }
            finally
            {
                ZNetView.m_forceDisableInit = muted;
            }
            copy.name = name;
            // The sync and network parts are removed so the parked copy and anything spawned from
            // it stay purely local.
            foreach (ZSyncTransform sync in copy.GetComponentsInChildren<ZSyncTransform>(true))
            {
                UnityEngine.Object.Destroy(sync);
            }
            foreach (ZNetView net in copy.GetComponentsInChildren<ZNetView>(true))
            {
                UnityEngine.Object.Destroy(net);
            }
            // Dark tones get no glow.
            bool dark = tone.maxColorComponent < 0.5f;
            // Dark tones are painted with no glow, and the rest at 2.4. Iron falls below 0.5 and
            // so stays matte.
            LegendKit.Paint(copy, tone, dark ? 0f : 2.4f, 0f);
            Tinted[key] = copy;
            return copy;
        }

        /// <summary>
        /// Builds a tinted copy for the warm-up.
        /// </summary>
        private static readonly Func<string, Color, GameObject> Build = Tint;


        /// <summary>
        /// Builds the tinted copies ahead of the first cast.
        /// </summary>
        internal static void Warm(Legend legend)
        {
            // Set only when one of this weapon's own powers is met, so the shared shatter, spark
            // and snap copies are built only for legends that use them.
            bool ours = false;
            Color tone = Naegling.Tone(legend);
            LegendWarm.Looks(
                legend,
                (object state) =>
                {
                    if (state is ShardBurst || state is Hondgemot || state is Overtax
                        || state is Reforge || state is WyrmHead)
                    {
                        ours = true;
                        return tone;
                    }
                    return null;
                },
                Build);
            if (ours)
            {
                LegendWarm.One(Shatter, Iron, Build);
                LegendWarm.One(Sparks, tone, Build);
                LegendWarm.One(Snap, tone, Build);
            }
        }

        /// <summary>
        /// Spawns the tinted copy of an effect at a scale.
        /// </summary>
        internal static void Show(string name, Vector3 at, float scale, Color tone)
        {
            GameObject made = Tint(name, tone);
            if (made != null)
            {
                // Spawned effects come from network-free copies, and network setup is also held
                // off while they spawn. The flag is put back afterwards.
                bool muted = ZNetView.m_forceDisableInit;
                ZNetView.m_forceDisableInit = true;
                try
                {
                    LegendFx.Show(made, at, Quaternion.identity, scale, 6f, FxNear.Push);
                }
                finally
                {
                    ZNetView.m_forceDisableInit = muted;
                }
            }
        }

        /// <summary>
        /// Spawns an effect by name, untinted, at a scale.
        /// </summary>
        internal static void Plain(string name, Vector3 at, float scale)
        {
            if (!string.IsNullOrEmpty(name))
            {
                LegendFx.Show(name, at, Quaternion.identity, scale, 6f, FxNear.Push);
            }
        }

        /// <summary>Spawns the tinted copy of an effect at the hand.</summary>
        internal static void Hand(string name, Vector3 at, Color tone)
        {
            GameObject made = Tint(name, tone);
            if (made != null)
            {
                LegendFx.Show(made, at, Quaternion.identity, 1f, 1f, FxNear.Hand);
            }
        }

        /// <summary>Plays a sound effect by name where it happens, untinted.</summary>
        internal static void Sound(string name, Vector3 at)
        {
            if (!string.IsNullOrEmpty(name))
            {
                LegendFx.Show(name, at, Quaternion.identity, 1f, 6f, FxNear.Ground);
            }
        }
    }
}
