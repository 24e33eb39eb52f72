/*
 * Gives contraption parts their visible models: a part's own prefab from the zonai bundle is
 * copied under a holder and scaled, and when that model is missing, a game prefab found by name is
 * copied and fitted instead, optionally tinted. Zonai and Replace both go through Wear, which
 * strips lod groups and colliders from the copy, and then measure the copy at unit scale to work
 * out its scale and offset. Dress picks the model, fallback prefab, size and turn for each part
 * kind and hands some kinds to other dressers. The static Worn set and _said flag are shared by
 * all calls.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// How contraption parts look: each part wears its own model from the zonai bundle when
    /// there is one, and otherwise a fitted copy of a game prefab.
    /// </summary>
    internal static class ContraptionLooks
    {
        internal const string ZonaiBundle = "mp_zonai.bundle";
        internal const string ZonaiPrefix = "MP_Zonai_";

        /// <summary>
        /// Names already logged by Wear; Add returns false on a repeat, so each model's renderer
        /// count is logged only once.
        /// </summary>
        internal static readonly HashSet<string> Worn = new HashSet<string>();

        /// <summary>One piece's own model from the zonai bundle, or null.</summary>
        internal static GameObject ZonaiModel(string name)
        {
            // A null or empty name and an absent bundle both give null, which callers treat as
            // having no zonai model.
            if (string.IsNullOrEmpty(name) || !Bundles.Present(ContraptionLooks.ZonaiBundle)) return null;
            return Bundles.Prefab(ContraptionLooks.ZonaiBundle, ContraptionLooks.ZonaiPrefix + name);
        }

        /// <summary>
        /// Shared by every Shape call, so the failed-copy warning is written only the first time
        /// any part falls back to a plain look.
        /// </summary>
        private static bool _said;

        /// <summary>Puts a copy of the model under the holder, with its lod groups and colliders
        /// dropped and its layer set to the holder's.</summary>
        private static Transform Wear(Transform holder, GameObject model, string name)
        {
            // The copy is reset to the holder's origin at unit scale so the bounds callers measure
            // straight after describe the bare model; callers then rescale and offset it.
            GameObject m = UnityEngine.Object.Instantiate(model, holder, false);
            m.name = "shape";
            m.transform.localPosition = Vector3.zero;
            m.transform.localRotation = Quaternion.identity;
            m.transform.localScale = Vector3.one;
            // DestroyImmediate rather than Destroy, so the removed lod groups and colliders are
            // already gone when callers measure or gather components in the same frame; the worn
            // copy adds no collision of its own.
            foreach (LODGroup lod in m.GetComponentsInChildren<LODGroup>(true))
                UnityEngine.Object.DestroyImmediate(lod);
            foreach (Collider lc in m.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.DestroyImmediate(lc);
            foreach (Transform t in m.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = holder.gameObject.layer;
            int renderers = 0;
            // Renderers are switched on and counted; the count only feeds the log line below.
            foreach (MeshRenderer mr in m.GetComponentsInChildren<MeshRenderer>(true)) { mr.enabled = true; renderers++; }
            if (Worn.Add(name)) Plugin.Log.LogInfo("Rune devices wear " + ZonaiPrefix + name + ": " + renderers + " mesh renderers.");
            return m.transform;
        }

        /// <summary>
        /// Scales the model so its largest side equals size, then either centres it on the holder
        /// or stands its bottom on the holder's origin. Example: bounds 2 by 4 by 1 with centre (0,
        /// 2, 0), min y 0, size 1: span 4, s 0.25, mid (0, 0.5, 0); not centred gives local
        /// position (0, 0, 0), centred gives (0, -0.5, 0). A span of 0.01 or less keeps scale 1.
        /// Returns null when there is no model or no holder.
        /// </summary>
        internal static Transform Zonai(Transform holder, string name, float size, bool centred)
        {
            GameObject model = ZonaiModel(name);
            if (model == null || holder == null) return null;
            Transform shape = Wear(holder, model, name);
            Bounds b = VehicleLooks.Measure(shape);
            float span = Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
            float s = span > 0.01f ? size / span : 1f;
            shape.localScale = Vector3.one * s;
            Vector3 mid = b.center * s;
            shape.localPosition = centred ? -mid : new Vector3(-mid.x, -b.min.y * s, -mid.z);
            return shape;
        }

        /// <summary>Drops every lod group, mesh renderer with its mesh filter, and skinned mesh
        /// renderer from the made object.</summary>
        internal static void Strip(GameObject made)
        {
            // Immediate destruction matters because Replace measures the object right after;
            // deferred destruction would leave these components in place for that measurement.
            foreach (LODGroup lod in made.GetComponentsInChildren<LODGroup>(true))
                UnityEngine.Object.DestroyImmediate(lod);
            foreach (MeshRenderer mr in made.GetComponentsInChildren<MeshRenderer>(true))
            {
                // The filter is looked up before its renderer is destroyed, then removed with it.
                MeshFilter mf = mr.GetComponent<MeshFilter>();
                UnityEngine.Object.DestroyImmediate(mr);
                if (mf != null) UnityEngine.Object.DestroyImmediate(mf);
            }
            foreach (SkinnedMeshRenderer sm in made.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                UnityEngine.Object.DestroyImmediate(sm);
        }

        /// <summary>A trigger or an EffectArea keeps its original collider.</summary>
        internal static bool Keeps(Collider solid)
        {
            // Replace destroys every other collider, so triggers and effect areas keep working
            // after the swap.
            return solid != null && (solid.isTrigger || solid.GetComponent<EffectArea>() != null);
        }

        /// <summary>Swaps the made object's own looks and colliders for its zonai model, scaled to
        /// the given height (or its old height), standing on its old bottom, with one box collider
        /// around the result.</summary>
        internal static bool Replace(GameObject made, string name, float height)
        {
            GameObject model = ZonaiModel(name);
            // Returns false and changes nothing when there is no model or no object; past this
            // point the looks and colliders are replaced.
            if (model == null || made == null) return false;
            // Measured before stripping, so the old height and bottom survive the swap.
            Bounds before = VehicleLooks.Measure(made.transform);
            Strip(made);
            foreach (Collider hit in made.GetComponentsInChildren<Collider>(true))
                if (!Keeps(hit)) UnityEngine.Object.DestroyImmediate(hit);
            Transform piece = Wear(made.transform, model, name);
            Bounds r = VehicleLooks.Measure(piece);
            // A height of 0.01 or less falls back to the old height. Example: height 0, old bounds
            // 2 tall with bottom at y 0, model 0.5 tall with min y -0.1: s = 4, the piece sits at
            // y 0 - (-0.1 × 4) = 0.4, and its scaled bottom lands on y 0.
            float target = height > 0.01f ? height : before.size.y;
            float s = r.size.y > 0.01f && target > 0.01f ? target / r.size.y : 1f;
            piece.localScale = Vector3.one * s;
            Vector3 mid = r.center * s;
            // Near-zero old bounds mean nothing was measured, so the floor defaults to the
            // object's origin.
            float floor = before.size.sqrMagnitude > 0.0001f ? before.min.y : 0f;
            piece.localPosition = new Vector3(-mid.x, floor - r.min.y * s, -mid.z);
            // Measured again after scaling, so the one box collider wraps the worn model as
            // placed; each side is at least 0.2, so a flat model still gets some thickness.
            Bounds sized = VehicleLooks.Measure(made.transform);
            BoxCollider zone = made.AddComponent<BoxCollider>();
            zone.center = sized.center;
            zone.size = new Vector3(Mathf.Max(0.2f, sized.size.x), Mathf.Max(0.2f, sized.size.y), Mathf.Max(0.2f, sized.size.z));
            return true;
        }

        /// <summary>
        /// Returns the zonai model standing on the origin or, when there is none, a fitted copy of
        /// the source prefab turned by turn; the turn is never applied to the zonai model.
        /// </summary>
        internal static Transform Look(Transform holder, string zonai, string source, float size, Quaternion turn)
        {
            Transform t = Zonai(holder, zonai, size, false);
            return t != null ? t : Shape(holder, source, size, turn);
        }

        /// <summary>
        /// The colour tints only the fallback copy; a zonai model keeps its own materials.
        /// </summary>
        internal static void Look(Transform holder, string zonai, string source, float size, Quaternion turn, Color colour)
        {
            if (Zonai(holder, zonai, size, false) == null) Tint(Shape(holder, source, size, turn), colour);
        }

        /// <summary>
        /// Looks in the running ZNetScene first, then in Jotunn's prefab manager, which is also the
        /// only lookup when ZNetScene.instance is null.
        /// </summary>
        private static GameObject Source(string name)
        {
            GameObject p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            return p != null ? p : Jotunn.Managers.PrefabManager.Instance.GetPrefab(name);
        }

        internal static Transform Shape(Transform holder, string source, float size, Quaternion turn)
        {
            GameObject src = Source(source);
            // The shape object is made and turned before copying, so it is returned even when the
            // copy fails, leaving the part an empty, plain look.
            GameObject shape = new GameObject("shape");
            shape.transform.SetParent(holder, false);
            shape.transform.localRotation = turn;
            if (src == null || VehicleLooks.CopyLooks(src, shape.transform, 4f) == 0)
            {
                if (!_said) { _said = true; Plugin.Log.LogWarning("Contraptions could not copy " + source + " for a part look, so that part shows plain. Said once."); }
                return shape.transform;
            }
            // Reached only when CopyLooks reported copying something; Fit is given a cube of the
            // requested size.
            VehicleLooks.Fit(shape.transform, new Vector3(size, size, size));
            return shape.transform;
        }

        /// <summary>Gives every renderer under the holder, bar particle renderers, its own copies
        /// of its coloured materials in the given colour.</summary>
        internal static void Tint(Transform holder, Color colour)
        {
            // Each coloured material is copied, so shared material assets used elsewhere keep
            // their colour; null slots and materials without _Color stay as they are. The array is
            // written back because the sharedMaterials getter returns a copy.
            foreach (Renderer r in holder.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                    if (mats[i] != null && mats[i].HasProperty("_Color"))
                        mats[i] = new Material(mats[i]) { color = colour };
                r.sharedMaterials = mats;
            }
        }

        /// <summary>
        /// Adds a warm point light at least 0.3 above the holder, created switched off; the caller
        /// that keeps the returned light turns it on.
        /// </summary>
        internal static Light Glow(Transform holder, float height)
        {
            GameObject g = new GameObject("runaljos_glow");
            g.transform.SetParent(holder, false);
            g.transform.localPosition = new Vector3(0f, Mathf.Max(0.3f, height), 0f);
            Light l = g.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = new Color(1f, 0.82f, 0.6f);
            l.range = 16f;
            l.intensity = RuneW1Math.LightIntensity(1.1f);
            l.shadows = LightShadows.None;
            l.enabled = false;
            return l;
        }

        /// <summary>
        /// Literal cases match ContraptionMath's constants: 3 Wheel, 4 Cradle, 5 Wing, 6 Bomb, 7
        /// Water, 8 Shock, 27 Mirror, and 23 to 26 the emitter kinds. Kinds 7 and 21 get a spout
        /// look from RuneWater, and 22, 28 and 29 go to their own dressers. Planks, lights and all
        /// other kinds reach the default, where RuneMove may dress them; if it does not and forBody
        /// is set, the body prefab's looks are copied.
        /// </summary>
        internal static void Dress(int kind, GameObject prefab, Transform holder, bool forBody)
        {
            switch (kind)
            {
            case ContraptionMath.Fan: Look(holder, "Vindbelgr", "forge_ext1", 1f, Quaternion.identity); break;
            case 3: Look(holder, "Hvel", "dvergrprops_barrel", 1f, Quaternion.Euler(0f, 0f, 90f)); break;
            case ContraptionMath.Balloon: Look(holder, "Loftbelgr", "dvergrprops_barrel", 1.4f, Quaternion.identity, new Color(0.85f, 0.75f, 0.55f)); break;
            case 4: Look(holder, "Vogga", "SurtlingCore", 0.5f, Quaternion.identity); break;
            case 5: Look(holder, "Vaengr", "wood_floor", 2.4f, Quaternion.identity); break;
            case 6: Look(holder, "Eldkoll", "dvergrprops_barrel", 0.8f, Quaternion.identity, new Color(0.42f, 0.3f, 0.28f)); break;
            case 7: RuneWater.Spout(holder, 0.9f, "Contraptions could not copy the water mouth look, so it shows plain. Said once.", "Vatnsmunnr"); break;
            case 8: Look(holder, "Gneistasteinn", "Thunderstone", 0.7f, Quaternion.identity); break;
            case 23: case 24: case 25: case 26: RuneEmit.Dress(holder, kind, 0.9f); break;
            case 27: RuneEmit.Dress(holder, kind, 1.4f); break;
            case 20: Look(holder, "Eldflaug", "dvergrprops_barrel", 0.9f, Quaternion.Euler(90f, 0f, 0f), new Color(0.55f, 0.35f, 0.25f)); break;
            case 21: RuneWater.Spout(holder, 1.1f, "Contraptions could not copy the cannon look, so it shows plain. Said once.", "Skotbelgr"); break;
            case 28: case 29: RuneFeel.Dress(kind, holder); break;
            case 22: ConstructHead.Dress(holder); break;
            default:
                if (!RuneMove.Dress(kind, holder) && forBody && prefab != null)
                    VehicleLooks.CopyLooks(prefab, holder, 4f);
                break;
            }
        }
    }
}
