/*
 * Gives the boss and its followers their extra visuals: growing heads, blue flames, point lights
 * and pumpkin heads on summoned minions. Phase maps to a head count through For, Clamp and Shows
 * decide which growth slots appear, and Grown eases each head in over GrowTime. Flame clones the
 * king's own fire or a jack-o-turnip flame and recolours it, sharing one cached material through
 * FlameLook. Dress is meant to be called repeatedly. It keeps a set of dressed character instance
 * IDs, adds pumpkin heads through Head, and prunes IDs not seen on the current pass.
 */
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class HallowKingHeads
    {
        /// <summary>
        /// Seconds for a newly shown head to grow from nothing to full size in Grown.
        /// </summary>
        internal const float GrowTime = 1.5f;
        internal const string FlameSource = "piece_jackoturnip";
        internal const string FlamePath = "_enabled/flames (1)";
        internal const string FlareePath = "_enabled/flare";
        internal static readonly Color FlameCore = new Color(0.66f, 0.86f, 1.0f, 0.85f);
        internal static readonly Color FlameEdge = new Color(0.23f, 0.47f, 0.78f, 0.70f);
        internal static readonly Color FlameStart = new Color(1.0f, 1.0f, 1.0f, 0.9f);
        internal static readonly Color FlamePale = new Color(0.85f, 0.93f, 1.0f, 1.0f);
        private static readonly string[] FlameShaders = { "Particles/Additive", "Legacy Shaders/Particles/Additive", "Mobile/Particles/Additive", "Particles/Standard Unlit" };
        /// <summary>
        /// Built once by FlameLook and shared by every recoloured flame. FlameShader reports its
        /// shader name.
        /// </summary>
        private static Material _flameLook;
        internal const string MinionHead = "HallowMinionHead";
        internal const float MinionHeadSize = 0.7f;
        internal const float JackFlame = 0.35f;
        internal const string GroundName = "HallowKingGround";
        internal const float GroundFlame = 1.8f;
        internal const float GroundReach = 10f;
        internal const float GroundStrength = 0.9f;
        internal static readonly Color GlowBlue = new Color(0.55f, 0.76f, 1.0f, 1.0f);
        internal static readonly Color GlowWarm = new Color(1.0f, 0.6f, 0.22f, 1.0f);
        internal const float GlowBlueReach = 8f;
        internal const float GlowBlueStrength = 1.1f;
        internal const float GlowWarmReach = 14f;
        internal const float GlowWarmStrength = 2.0f;
        /// <summary>
        /// Dressed keeps instance IDs across calls. Alive and Gone are scratch collections refilled
        /// on each Dress pass.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<int> Dressed = new System.Collections.Generic.HashSet<int>();
        private static readonly System.Collections.Generic.List<int> Gone = new System.Collections.Generic.List<int>();
        private static readonly System.Collections.Generic.HashSet<int> Alive = new System.Collections.Generic.HashSet<int>();

        internal static string FlameShader
        {
            get { return _flameLook != null && _flameLook.shader != null ? _flameLook.shader.name : "none"; }
        }

        /// <summary>
        /// Heads per fight phase: phase 3 and above gives 5, phase 2 gives 2, anything else gives
        /// 1.
        /// </summary>
        internal static int For(int phase)
        {
            if (phase >= 3)
            {
                return 5;
            }
            if (phase == 2)
            {
                return 2;
            }
            return 1;
        }

        internal static int Clamp(int heads)
        {
            return Mathf.Clamp(heads, 1, 5);
        }

        /// <summary>
        /// Growth slot 0 never shows. With 2 heads only slot 1 is visible, with 5 heads slots 1 to
        /// 4.
        /// </summary>
        internal static bool Shows(int heads, int growth)
        {
            return growth >= 1 && growth < Clamp(heads);
        }

        /// <summary>
        /// Smoothstep of elapsed time over GrowTime, clamped to 0..1. For example, since = 0.75
        /// gives slip 0.5 and a result of 0.25 × 2 = 0.5.
        /// </summary>
        internal static float Grown(float since)
        {
            float slip = Mathf.Clamp01(since / GrowTime);
            return slip * slip * (3f - 2f * slip);
        }

        internal static string GrowthName(int growth)
        {
            return "HeadGrowth" + growth;
        }

        /// <summary>
        /// Returns null with no parent, when BossFx.NoScreen holds, or when no flame source can be
        /// found.
        /// </summary>
        internal static GameObject Flame(Transform parent, float worldSize, float kingScale)
        {
            if (parent == null || BossFx.NoScreen())
            {
                return null;
            }
            GameObject made = null;
            // With the king's own fire present, that fire is cloned, sized by kingScale and
            // recoloured by Pale. Otherwise a child of the turnip piece prefab is used, sized by
            // worldSize and tinted directly.
            bool kingWas = HallowKing.Fire != null;
            if (kingWas)
            {
                made = Object.Instantiate(HallowKing.Fire, parent, false);
            }
            else
            {
                // ZNetScene is used when it exists. Otherwise the prefab is looked up through
                // Jotunn's PrefabManager.
                GameObject prefab = ZNetScene.instance != null
                    ? ZNetScene.instance.GetPrefab(FlameSource)
                    : PrefabManager.Instance.GetPrefab(FlameSource);
                Transform source = prefab != null
                    ? prefab.transform.Find(FlamePath) ?? prefab.transform.Find(FlareePath)
                    : null;
                if (source == null)
                {
                    return null;
                }
                made = Object.Instantiate(source.gameObject, parent, false);
                made.SetActive(true);
            }
            made.name = "HallowKingBody_Fire";
            made.transform.localPosition = Vector3.zero;
            made.transform.localRotation = Quaternion.identity;
            // The scale is divided by the parent's world x scale so the flame keeps the requested
            // world size. For example, 0.35 under a parent at 0.5 gives a local scale of 0.7. The
            // minimum avoids dividing by zero.
            float owner = Mathf.Max(0.0001f, parent.lossyScale.x);
            made.transform.localScale = Vector3.one * ((kingWas ? kingScale : worldSize) / owner);
            ParticleSystem[] running = made.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < running.Length; i++)
            {
                ParticleSystem.MainModule singing = running[i].main;
                // Hierarchy scaling makes the particles follow the local scale set above.
                singing.scalingMode = ParticleSystemScalingMode.Hierarchy;
                if (kingWas)
                {
                    Pale(running[i]);
                }
                else
                {
                    singing.startColor = new ParticleSystem.MinMaxGradient(FlameCore, FlameEdge);
                }
                FxCalm.Calm(running[i]);
                running[i].Play(true);
            }
            // Every light in the clone is removed, together with its flicker and LOD components,
            // so the flame gives particles only. Light is added separately through Lamp.
            Light[] lights = made.GetComponentsInChildren<Light>(true);
            for (int i = 0; i < lights.Length; i++)
            {
                LightFlicker[] flicker = lights[i].GetComponents<LightFlicker>();
                for (int j = 0; j < flicker.Length; j++)
                {
                    Object.DestroyImmediate(flicker[j]);
                }
                LightLod[] watched = lights[i].GetComponents<LightLod>();
                for (int j = 0; j < watched.Length; j++)
                {
                    Object.DestroyImmediate(watched[j]);
                }
                Object.DestroyImmediate(lights[i]);
            }
            return made;
        }

        /// <summary>
        /// Recolours a cloned king flame. It starts white, goes pale, then core, then edge colour
        /// over its lifetime. Alpha fades in to 0.9 at 15% of the lifetime, is 0.6 at 60%, and
        /// falls to zero at the end.
        /// </summary>
        private static void Pale(ParticleSystem one)
        {
            ParticleSystem.MainModule main = one.main;
            main.startColor = new ParticleSystem.MinMaxGradient(FlameStart);
            ParticleSystem.ColorOverLifetimeModule over = one.colorOverLifetime;
            Gradient holds = new Gradient();
            holds.SetKeys(
                new GradientColorKey[]
                {
                    new GradientColorKey(FlamePale, 0f), new GradientColorKey(FlameCore, 0.5f), new GradientColorKey(FlameEdge, 1f)
                },
                new GradientAlphaKey[]
                {
                    new GradientAlphaKey(0f, 0f), new GradientAlphaKey(GroundStrength, 0.15f), new GradientAlphaKey(0.6f, 0.6f), new GradientAlphaKey(0f, 1f)
                });
            over.enabled = true;
            over.color = new ParticleSystem.MinMaxGradient(holds);
            ParticleSystemRenderer shown = one.GetComponent<ParticleSystemRenderer>();
            Material look = FlameLook(shown);
            if (shown != null && look != null)
            {
                shown.sharedMaterial = look;
            }
        }

        /// <summary>
        /// Builds the shared flame material once and then always returns the cached one. The
        /// texture comes from whichever renderer first reaches this, so later flames reuse that
        /// texture. A null result is not cached, so the next call tries again.
        /// </summary>
        private static Material FlameLook(ParticleSystemRenderer shown)
        {
            if (_flameLook != null)
            {
                return _flameLook;
            }
            if (shown == null || shown.sharedMaterial == null)
            {
                return null;
            }
            GameObject prefab = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(FlameSource)
                : PrefabManager.Instance.GetPrefab(FlameSource);
            Transform source = prefab != null ? prefab.transform.Find(FlamePath) : null;
            ParticleSystemRenderer from = source != null ? source.GetComponent<ParticleSystemRenderer>() : null;
            Material made = null;
            // Copying the turnip flame's own material is preferred when it has a main texture.
            // Otherwise the first shader in FlameShaders that Shader.Find returns is used.
            if (from != null && from.sharedMaterial != null && from.sharedMaterial.HasProperty("_MainTex"))
            {
                made = new Material(from.sharedMaterial);
            }
            for (int i = 0; made == null && i < FlameShaders.Length; i++)
            {
                Shader found = Shader.Find(FlameShaders[i]);
                if (found != null)
                {
                    made = new Material(found);
                }
            }
            if (made == null)
            {
                return null;
            }
            made.name = "HallowKingBody_FlameLook";
            made.mainTexture = shown.sharedMaterial.mainTexture;
            if (made.HasProperty("_Color"))
            {
                made.SetColor("_Color", Color.white);
            }
            if (made.HasProperty("_TintColor"))
            {
                made.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            }
            _flameLook = made;
            return made;
        }

        /// <summary>
        /// Reuses a Light already on parent and resets it to the blue glow. Only when none exists
        /// does it add a new child lamp.
        /// </summary>
        internal static Light Glow(Transform parent, float scale)
        {
            Light kept = parent != null ? parent.GetComponent<Light>() : null;
            if (kept == null)
            {
                return Lamp(parent, "HallowKingBody_Glow", GlowBlue, GlowBlueReach * scale, GlowBlueStrength);
            }
            kept.type = LightType.Point;
            kept.color = GlowBlue;
            kept.range = GlowBlueReach * scale;
            kept.intensity = GlowBlueStrength;
            kept.shadows = LightShadows.None;
            return kept;
        }

        /// <summary>
        /// Places a warm light 2.5 × scale in world units in front of the king. If king is null, it
        /// stays on the parent.
        /// </summary>
        internal static Light Warm(Transform parent, Transform king, float scale)
        {
            Light made = Lamp(parent, "HallowKingBody_Warm", GlowWarm, GlowWarmReach * scale, 2.0f);
            if (made != null && king != null)
            {
                made.transform.position = parent.position + king.forward * 2.5f * scale;
            }
            return made;
        }

        /// <summary>
        /// Creates a point light child without shadows and forced to per-pixel rendering. Returns
        /// null with no parent or when BossFx.NoScreen holds.
        /// </summary>
        private static Light Lamp(Transform parent, string name, Color colour, float reach, float strength)
        {
            if (parent == null || BossFx.NoScreen())
            {
                return null;
            }
            GameObject glow = new GameObject(name);
            glow.transform.SetParent(parent, false);
            glow.transform.localPosition = Vector3.zero;
            Light made = glow.AddComponent<Light>();
            made.type = LightType.Point;
            made.color = colour;
            made.range = reach;
            made.intensity = strength;
            made.shadows = LightShadows.None;
            made.renderMode = LightRenderMode.ForcePixel;
            return made;
        }

        internal static bool WearsPumpkin(string prefab)
        {
            return prefab == "Greydwarf" || prefab == "Skeleton";
        }

        /// <summary>
        /// A character counts as summoned when its network ZDO carries a non-empty MP_HallowSummon
        /// id.
        /// </summary>
        internal static bool Summoned(Character one)
        {
            ZNetView view = one != null ? one.GetComponent<ZNetView>() : null;
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            return zdo != null && !zdo.GetZDOID("MP_HallowSummon").IsNone();
        }

        /// <summary>
        /// Runs only while the hunt is on and either a king is alive or the night has switched.
        /// </summary>
        internal static void Dress()
        {
            if (!HallowHunt.On || (HallowKingLife.Living.Count == 0 && !HallowNight.Switched))
            {
                return;
            }
            Alive.Clear();
            foreach (Character one in Character.GetAllCharacters())
            {
                if (one == null || one.IsPlayer() || HallowKingLife.Living.Contains(one))
                {
                    continue;
                }
                int handle = one.GetInstanceID();
                // Already dressed characters are only marked as still present, so their heads are
                // not rebuilt on every pass.
                if (Dressed.Contains(handle))
                {
                    Alive.Add(handle);
                    continue;
                }
                if (!Summoned(one) && !HallowHorde.Is(one))
                {
                    continue;
                }
                // The group is set on every summoned or horde character, whether or not it gets a
                // pumpkin.
                one.m_group = "MP_HallowKing";
                // Kinds that wear no pumpkin count as dressed at once. A pumpkin wearer whose Head
                // call fails stays undressed and is tried again on the next pass.
                if (!WearsPumpkin(Utils.GetPrefabName(one.gameObject)) || Head(one))
                {
                    Dressed.Add(handle);
                    Alive.Add(handle);
                }
            }
            // IDs of characters no longer found are collected first and removed afterwards,
            // because changing a HashSet while enumerating it throws.
            Gone.Clear();
            foreach (int once in Dressed)
            {
                if (!Alive.Contains(once))
                {
                    Gone.Add(once);
                }
            }
            for (int i = 0; i < Gone.Count; i++)
            {
                Dressed.Remove(Gone[i]);
            }
        }

        /// <summary>
        /// Depth-first, case-insensitive search of the whole hierarchy, inactive objects included.
        /// Returns the first match in GetComponentsInChildren order, root first.
        /// </summary>
        private static Transform Bone(Transform root, string want)
        {
            Transform[] all = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] != null && string.Equals(all[i].name, want, System.StringComparison.OrdinalIgnoreCase))
                {
                    return all[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Returns true when the character needs no further attempts, including when nothing can be
        /// drawn or no pumpkin prefab exists. Returns false only when no Head bone is found.
        /// </summary>
        private static bool Head(Character one)
        {
            // A head directly under the character root also counts as already dressed.
            if (BossFx.NoScreen() || HallowKing.Pumpkin == null || one.transform.Find(MinionHead) != null)
            {
                return true;
            }
            Transform neck = Bone(one.transform, "Head");
            if (neck == null)
            {
                return false;
            }
            if (neck.GetComponentsInChildren<Transform>(true).Any(t => t.name == MinionHead))
            {
                return true;
            }
            GameObject made = Object.Instantiate(HallowKing.Pumpkin);
            made.name = MinionHead;
            // The pumpkin's colliders are stripped so the prop does not add collision to the
            // minion.
            Collider[] blocking = made.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < blocking.Length; i++)
            {
                Object.Destroy(blocking[i]);
            }
            // Placed 0.12 above the head bone along the character's up, facing the character's
            // forward.
            made.transform.position = neck.position + one.transform.up * 0.12f;
            made.transform.rotation = Quaternion.LookRotation(one.transform.forward, one.transform.up);
            // Scale and pose are set in world space first, then parented with world position kept,
            // so the head keeps that world size and place on the bone.
            made.transform.localScale = Vector3.one * Fit(made, MinionHeadSize);
            made.transform.SetParent(neck, true);
            // Skeletons also get a small flame inside the pumpkin. JackFlame serves as both sizes,
            // since only one of them is used depending on whether the king's fire exists.
            if (Utils.GetPrefabName(one.gameObject) == "Skeleton")
            {
                Flame(made.transform, JackFlame, JackFlame);
            }
            return true;
        }

        internal static Light Ground(Transform parent, float scale)
        {
            return Lamp(parent, "HallowKingBody_Ground", GlowBlue, GroundReach * scale, GroundStrength);
        }

        /// <summary>
        /// Returns the factor that makes the object's largest world-space extent equal want. For
        /// example, a widest side of 1.4 with want 0.7 gives 0.5.
        /// </summary>
        internal static float Fit(GameObject made, float want)
        {
            bool found = false;
            // The starting box is replaced by the first counted renderer's bounds, so the object's
            // own position is not forced into the box.
            Bounds box = new Bounds(made.transform.position, Vector3.zero);
            Renderer[] all = made.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] == null || all[i] is ParticleSystemRenderer)
                {
                    continue;
                }
                if (!found)
                {
                    box = all[i].bounds;
                    found = true;
                }
                else
                {
                    box.Encapsulate(all[i].bounds);
                }
            }
            float wide = found ? Mathf.Max(box.size.x, Mathf.Max(box.size.y, box.size.z)) : 0f;
            // With no non-particle renderer, or an extent of 0.01 or less, the factor is 1.
            return wide > 0.01f ? want / wide : 1f;
        }
    }
}
