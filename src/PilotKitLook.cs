/*
 * Inspects and temporarily alters how the player's worn equipment is drawn. Private VisEquipment
 * instance fields are read through field references, and Worn turns the helmet, chest, leg and
 * shoulder objects plus the body model into one list of renderers. Glows, Props and Dump write
 * tagged log lines about materials, emission, property blocks, nearby lights and post-processing.
 * Dim/Undim, Rough/Unrough and Unlit/Relit edit shared materials and return the previous values,
 * so the caller must keep each returned list and pass it to the matching restore call. Because
 * sharedMaterials are edited, every other renderer using the same material changes too.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.PostProcessing;
using UnityEngine.Rendering;

namespace CysaRa.Content
{
    internal static class PilotKitLook
    {
        /// <summary>
        /// Each reference is checked for null before it is invoked, so a field that could not be
        /// resolved only drops that equipment slot from the results.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> Helm = SafeAccess.FieldRef<VisEquipment, GameObject>("m_helmetItemInstance");
        private static readonly AccessTools.FieldRef<VisEquipment, List<GameObject>> Chest = SafeAccess.FieldRef<VisEquipment, List<GameObject>>("m_chestItemInstances");
        private static readonly AccessTools.FieldRef<VisEquipment, List<GameObject>> Legs = SafeAccess.FieldRef<VisEquipment, List<GameObject>>("m_legItemInstances");
        private static readonly AccessTools.FieldRef<VisEquipment, List<GameObject>> Cape = SafeAccess.FieldRef<VisEquipment, List<GameObject>>("m_shoulderItemInstances");

        /// <summary>
        /// One property block is shared by Glows and Shown, and each GetPropertyBlock call
        /// overwrites it, so a value read from it belongs only to the most recent fetch.
        /// </summary>
        private static readonly MaterialPropertyBlock Block = new MaterialPropertyBlock();

        // Logs the emission state of every worn material, then the sun, ambient
        // light, post-processing and the lamps and renderers close to the player.
        internal static void Glows(string tag, Player p)
        {
            // Worn returns an empty list for a null player, so this loop is skipped and the null
            // check further down ends the method.
            foreach (Renderer shown in Worn(p))
            {
                StringBuilder line = new StringBuilder(256);
                line.Append("[MPKITGLOW] ").Append(tag).Append(' ').Append(shown.name)
                    .Append(" on=").Append(shown.enabled && shown.gameObject.activeInHierarchy);

                // Reading sharedMaterials rather than materials keeps the logging from creating
                // per-renderer material copies.
                Material[] onSlot = shown.sharedMaterials;
                for (int slot = 0; slot < onSlot.Length; slot++)
                {
                    Material m = onSlot[slot];
                    line.Append(" |").Append(slot).Append(' ');
                    if (m == null) { line.Append("none"); continue; }
                    // The instance ID tells apart two materials that share a name, such as an
                    // asset and a clone of it.
                    line.Append(m.name).Append('#').Append(m.GetInstanceID());
                    if (m.HasProperty(EmissionId))
                        line.Append(" em=").Append(m.GetColor(EmissionId).ToString("F2"))
                            .Append(m.IsKeywordEnabled("_EMISSION") ? " on" : " off");
                    if (m.HasProperty("_EmissionMap"))
                    {
                        Texture glow = m.GetTexture("_EmissionMap");
                        line.Append(" map=").Append(glow != null ? glow.name : "none");
                    }
                    if (m.HasProperty("_MainTex"))
                    {
                        Texture tex = m.GetTexture("_MainTex");
                        line.Append(" main=").Append(tex != null ? tex.name : "none");
                    }
                    // First the override stored for this one material slot, then below the
                    // override set for the whole renderer; both can carry an emission colour.
                    shown.GetPropertyBlock(Block, slot);
                    if (!Block.isEmpty && Block.HasColor(EmissionId))
                        line.Append(" slotblock=").Append(Block.GetColor(EmissionId).ToString("F2"));
                }
                shown.GetPropertyBlock(Block);
                if (!Block.isEmpty && Block.HasColor(EmissionId))
                    line.Append(" block=").Append(Block.GetColor(EmissionId).ToString("F2"));
                Plugin.Log.LogInfo(line.ToString());
            }

            // The lighting part needs the player's position, so it stops here for a null player.
            if (p == null) return;

            EnvMan env = EnvMan.instance;
            Light sun = env != null ? env.m_dirLight : null;
            EnvSetup current = env != null ? env.GetCurrentEnvironment() : null;
            SEMan effects = p.GetSEMan();
            // With no CameraEffects instance or no post-processing component, profile stays null
            // and the bloom line is not written.
            PostProcessingBehaviour post = CameraEffects.instance != null
                ? CameraEffects.instance.GetComponent<PostProcessingBehaviour>() : null;
            PostProcessingProfile profile = post != null ? post.profile : null;

            if (profile != null)
                Plugin.Log.LogInfo(
                    "[MPKITGLOW] " + tag
                    + " post bloom " + profile.bloom.enabled
                    + " threshold " + profile.bloom.settings.bloom.threshold.ToString("F2")
                    + " knee " + profile.bloom.settings.bloom.softKnee.ToString("F2")
                    + " intensity " + profile.bloom.settings.bloom.intensity.ToString("F2")
                    + " eye " + profile.eyeAdaptation.enabled
                    + " tonemapper " + profile.colorGrading.settings.tonemapping.tonemapper
                    + " exposure " + profile.colorGrading.settings.basic.postExposure.ToString("F2")
                    + " daylight " + ArmourShade.Sun.ToString("F2") + " " + ArmourShade.Why);

            // "facing" is the angle between the player's forward and the horizontal direction
            // toward the sun, because -forward of the directional light points back at its source.
            // For example, 0 means facing the sun and 180 means the sun is behind. Without a sun,
            // world forward is used instead.
            Plugin.Log.LogInfo(
                "[MPKITGLOW] " + tag
                + " light env " + (current != null ? current.m_name : "-")
                + " biome " + Heightmap.FindBiome(p.transform.position)
                + " at " + p.transform.position.ToString("F0")
                + " sun " + (sun != null ? sun.intensity.ToString("F2") + " "
                    + sun.color.ToString("F2") + " pitch "
                    + sun.transform.eulerAngles.x.ToString("F0") : "-")
                + " ambient " + RenderSettings.ambientLight.ToString("F2")
                + " wet " + (effects != null && effects.HaveStatusEffect(SEMan.s_statusEffectWet))
                + " facing " + Vector3.Angle(p.transform.forward,
                    sun != null ? Vector3.ProjectOnPlane(-sun.transform.forward, Vector3.up)
                        : Vector3.forward).ToString("F0"));

            // This scans every loaded Light, then keeps only point, spot and area lights that are
            // active, enabled, have positive intensity and sit within 6 units of the player's
            // position.
            Light[] lights = UnityEngine.Object.FindObjectsOfType<Light>();
            foreach (Light l in lights)
            {
                if (l == null || l.type == LightType.Directional || !l.isActiveAndEnabled) continue;
                if (l.intensity <= 0f) continue;
                if (Vector3.Distance(l.transform.position, p.transform.position) > 6f) continue;
                Plugin.Log.LogInfo(
                    "[MPKITGLOW] " + tag + " lamp " + l.name
                    + " under " + (l.transform.parent != null ? l.transform.parent.name : "-")
                    + " intensity " + l.intensity.ToString("F2")
                    + " range " + l.range.ToString("F1")
                    + " colour " + l.color.ToString("F2"));
            }

            // Lit by what is lit near it? The sun is not the only glow in this game.
            HashSet<Renderer> worn = new HashSet<Renderer>(Worn(p));
            // Each renderer whose bounds centre lies within 2.5 units of a point one unit above
            // the player's position is logged, except the worn ones collected into the set above.
            Renderer[] renderers = UnityEngine.Object.FindObjectsOfType<Renderer>();
            foreach (Renderer other in renderers)
            {
                if (other == null || worn.Contains(other)) continue;
                if (!other.enabled || !other.gameObject.activeInHierarchy) continue;
                // Names containing "_LOD" are skipped here as in Worn, so one object does not show
                // up once per level of detail.
                if (other.name.Contains("_LOD")) continue;
                if (Vector3.Distance(other.bounds.center, p.transform.position + Vector3.up) > 2.5f) continue;
                ParticleSystem fx = other.GetComponent<ParticleSystem>();
                // A particle system with no live particles draws nothing, so it is left out.
                if (fx != null && fx.particleCount == 0) continue;
                Material mat = other.sharedMaterial;
                Plugin.Log.LogInfo(
                    "[MPKITGLOW] " + tag + " near " + other.GetType().Name + " " + other.name
                    + " under " + (other.transform.parent != null ? other.transform.parent.name : "-")
                    + " mat " + (mat != null ? mat.name : "none")
                    + " shader " + (mat != null && mat.shader != null ? mat.shader.name : "-")
                    + (fx != null ? " particles " + fx.particleCount : "")
                    + " size " + other.bounds.size.ToString("F2"));
            }
        }

        // Logs every shader property of the cape's materials, with any
        // per-slot or per-renderer block override beside it.
        internal static void Props(string tag, Player p)
        {
            // Only the shoulder-slot pieces are covered; a null player, a missing VisEquipment or
            // an unresolved field reference ends the method with nothing logged.
            VisEquipment v = p != null ? p.GetVisEquipment() : null;
            List<GameObject> capes = v != null && Cape != null ? Cape(v) : null;
            if (capes == null) return;

            foreach (GameObject piece in capes)
            {
                if (piece == null) continue;
                foreach (Renderer r in piece.GetComponentsInChildren<Renderer>(true))
                {
                    Material[] onSlot = r.sharedMaterials;
                    for (int slot = 0; slot < onSlot.Length; slot++)
                    {
                        Material m = onSlot[slot];
                        if (m == null || m.shader == null) continue;

                        // One line per material slot holds every shader property, so it starts
                        // with a large capacity.
                        StringBuilder line = new StringBuilder(1024);
                        line.Append("[MPKITPROPS] ").Append(tag).Append(' ').Append(r.name)
                            .Append(" |").Append(slot).Append(' ').Append(m.name)
                            .Append(" queue=").Append(m.renderQueue)
                            .Append(" kw=").Append(string.Join(" ", m.shaderKeywords));

                        // Fresh blocks are used here instead of the shared one, because the slot
                        // block and the whole-renderer block must both be held at once to be
                        // compared property by property.
                        MaterialPropertyBlock slotBlock = new MaterialPropertyBlock();
                        r.GetPropertyBlock(slotBlock, slot);
                        MaterialPropertyBlock whole = new MaterialPropertyBlock();
                        r.GetPropertyBlock(whole);

                        // The property list comes from the shader, so each property the shader
                        // declares is printed, not a fixed set. The default branch reads any
                        // remaining type as a float.
                        int count = m.shader.GetPropertyCount();
                        for (int i = 0; i < count; i++)
                        {
                            string name = m.shader.GetPropertyName(i);
                            line.Append(' ').Append(name).Append('=');
                            switch (m.shader.GetPropertyType(i))
                            {
                                case ShaderPropertyType.Color:
                                    line.Append(m.GetColor(name).ToString("F2"));
                                    break;
                                case ShaderPropertyType.Vector:
                                    line.Append(m.GetVector(name).ToString("F2"));
                                    break;
                                case ShaderPropertyType.Texture:
                                    Texture tex = m.GetTexture(name);
                                    line.Append(tex != null ? tex.name : "none");
                                    break;
                                default:
                                    line.Append(m.GetFloat(name).ToString("F2"));
                                    break;
                            }

                            // The slot block is printed before the whole-renderer block, so a
                            // property overridden in both gets two braces. Within one block the
                            // Has checks run color, float, vector, texture, and the first match is
                            // printed.
                            foreach (MaterialPropertyBlock over in new[] { slotBlock, whole })
                            {
                                if (over.isEmpty) continue;
                                if (over.HasColor(name))
                                    line.Append("{block ").Append(over.GetColor(name).ToString("F2")).Append('}');
                                else if (over.HasFloat(name))
                                    line.Append("{block ").Append(over.GetFloat(name).ToString("F2")).Append('}');
                                else if (over.HasVector(name))
                                    line.Append("{block ").Append(over.GetVector(name).ToString("F2")).Append('}');
                                else if (over.HasTexture(name))
                                {
                                    Texture t = over.GetTexture(name);
                                    line.Append("{block ").Append(t != null ? t.name : "none").Append('}');
                                }
                            }
                        }
                        Plugin.Log.LogInfo(line.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Collects renderers in the order helmet, chest, legs, shoulders, then body. Inactive
        /// children are included, and particle, trail and line renderers and "_LOD" names are
        /// dropped. A renderer reachable from two lists would appear twice, and Glows removes that
        /// repeat with a HashSet.
        /// </summary>
        internal static List<Renderer> Worn(Player p)
        {
            List<Renderer> renderers = new List<Renderer>();

            VisEquipment v = p != null ? p.GetVisEquipment() : null;
            if (v == null) return renderers;

            List<GameObject> pieces = new List<GameObject>();
            GameObject helm = Helm != null ? Helm(v) : null;
            if (helm != null) pieces.Add(helm);
            // Any of the three lists can be null, either through an unresolved field reference or
            // because the field itself is null, and a null list is simply not added.
            foreach (var list in new[] { Chest != null ? Chest(v) : null,
                    Legs != null ? Legs(v) : null, Cape != null ? Cape(v) : null })
                if (list != null) pieces.AddRange(list);

            foreach (GameObject piece in pieces)
            {
                if (piece == null) continue;
                foreach (Renderer r in piece.GetComponentsInChildren<Renderer>(true))
                {
                    if (r == null) continue;
                    if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
                    if (r.name.Contains("_LOD")) continue;
                    renderers.Add(r);
                }
            }

            // The body model is added last without the name or type filters used for the equipment
            // pieces.
            if (v.m_bodyModel != null) renderers.Add(v.m_bodyModel);

            return renderers;
        }

        private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");

        /// <summary>
        /// Multiplies the RGB of _Color by k and keeps alpha. For example, with k = 0.5, (0.8, 0.6,
        /// 0.4, 1) becomes (0.4, 0.3, 0.2, 1). Materials without _Color are skipped and are not
        /// saved.
        /// </summary>
        internal static List<KeyValuePair<Material, Color>> Dim(List<Material> mats, float k)
        {
            List<KeyValuePair<Material, Color>> saved = new List<KeyValuePair<Material, Color>>();
            // A material listed twice is dimmed twice and saved twice; Undim replays the pairs in
            // reverse order, so the earlier pair, which holds the original colour, ends up applied.
            foreach (Material m in mats)
            {
                if (m == null || !m.HasProperty("_Color")) continue;
                Color was = m.GetColor("_Color");
                saved.Add(new KeyValuePair<Material, Color>(m, was));
                m.SetColor("_Color", new Color(was.r * k, was.g * k, was.b * k, was.a));
            }
            return saved;
        }

        /// <summary>
        /// Materials destroyed since Dim compare equal to null and are skipped. The rest get back
        /// the exact colour recorded for them.
        /// </summary>
        internal static void Undim(List<KeyValuePair<Material, Color>> was)
        {
            for (int j = was.Count - 1; j >= 0; j--)
                if (was[j].Key != null) was[j].Key.SetColor("_Color", was[j].Value);
        }

        // Makes the given materials matte by zeroing their gloss values; the
        // originals are returned so Unrough can put them back.
        internal static List<KeyValuePair<Material, float[]>> Rough(List<Material> mats)
        {
            // A slot holding -1 marks a property the material lacks; Unrough skips those slots. A
            // property that really holds a negative value is treated the same way: it is neither
            // zeroed nor restored.
            List<KeyValuePair<Material, float[]>> saved = new List<KeyValuePair<Material, float[]>>();
            foreach (Material m in mats)
            {
                if (m == null) continue;
                float[] was = new float[Shines.Length];
                for (int i = 0; i < Shines.Length; i++)
                {
                    was[i] = m.HasProperty(Shines[i]) ? m.GetFloat(Shines[i]) : -1f;
                    if (was[i] >= 0f) m.SetFloat(Shines[i], 0f);
                }
                saved.Add(new KeyValuePair<Material, float[]>(m, was));
            }
            return saved;
        }

        internal static void Unrough(List<KeyValuePair<Material, float[]>> was)
        {
            // This runs in reverse, like Undim, so a material listed twice ends with the values
            // from its first entry, which are its originals. A null material skips the inner loop.
            for (int j = was.Count - 1; j >= 0; j--)
                for (int i = 0; i < Shines.Length && was[j].Key != null; i++)
                    if (was[j].Value[i] >= 0f) was[j].Key.SetFloat(Shines[i], was[j].Value[i]);
        }

        /// <summary>
        /// Positions in this array are the indices of every saved float array, so its order must
        /// stay the same between Rough and Unrough.
        /// </summary>
        private static readonly string[] Shines = { "_Glossiness", "_MetalGloss", "_GlossMapScale" };

        // Turns the emission of every worn material black, once per material,
        // and returns the previous colours so Relit can restore them.
        internal static List<KeyValuePair<Material, Color>> Unlit(Player p)
        {
            // The set records each material once, however many worn renderers share it, so the
            // saved colour is always the one from before any change.
            List<KeyValuePair<Material, Color>> saved = new List<KeyValuePair<Material, Color>>();
            HashSet<Material> dark = new HashSet<Material>();
            foreach (Renderer r in Worn(p))
            {
                foreach (Material m in r.sharedMaterials)
                {
                    // Because of short-circuit evaluation, Add runs only for materials that have
                    // an emission colour, and it returns false for a material already darkened.
                    if (m == null || !m.HasProperty(EmissionId) || !dark.Add(m)) continue;
                    saved.Add(new KeyValuePair<Material, Color>(m, m.GetColor(EmissionId)));
                    m.SetColor(EmissionId, Color.black);
                }
            }
            return saved;
        }

        /// <summary>
        /// Forward order is enough here, because Unlit never saves a material twice.
        /// </summary>
        internal static void Relit(List<KeyValuePair<Material, Color>> was)
        {
            foreach (var pair in was)
                if (pair.Key != null) pair.Key.SetColor(EmissionId, pair.Value);
        }

        /// <summary>
        /// Logs one line per material for each equipment slot and then for the body model. Unlike
        /// Worn, this keeps renderers whose names contain "_LOD".
        /// </summary>
        internal static void Dump(string tag, Player p)
        {
            VisEquipment v = p != null ? p.GetVisEquipment() : null;
            if (v == null) return;

            if (Helm != null) One(tag, "helm", Helm(v));
            Many(tag, "chest", Chest != null ? Chest(v) : null);
            Many(tag, "legs", Legs != null ? Legs(v) : null);
            Many(tag, "cape", Cape != null ? Cape(v) : null);
            if (v.m_bodyModel != null) Shown(tag, "body", v.m_bodyModel);
        }

        private static void Many(string tag, string slot, List<GameObject> list)
        {
            if (list == null) return;
            foreach (GameObject made in list) One(tag, slot, made);
        }

        /// <summary>
        /// Particle, trail and line renderers are skipped, and a null object logs nothing, so One
        /// can also be called directly for any single object.
        /// </summary>
        internal static void One(string tag, string slot, GameObject made)
        {
            if (made == null) return;
            foreach (Renderer r in made.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
                Shown(tag, slot, r);
            }
        }

        /// <summary>
        /// Each name in Maps, Tones and Numbers is checked with HasProperty, so a shader without a
        /// property just leaves it out of the line.
        /// </summary>
        private static readonly string[] Maps =
        {
            "_MainTex", "_EmissionMap", "_MetallicGlossMap", "_BumpMap",
            "_ChestTex", "_LegsTex", "_ChestMetal", "_LegsMetal"
        };
        private static readonly string[] Tones = { "_Color", "_MetalColor", "_EmissionColor" };
        private static readonly string[] Numbers =
        {
            "_Metallic", "_Glossiness", "_GlossMapScale", "_MetalGloss",
            "_UseGlossmap", "_BumpScale", "_Cutoff"
        };

        /// <summary>
        /// The whole-renderer block is fetched once before the loop, since it is the same for every
        /// material on this renderer. Per-slot blocks are not read here.
        /// </summary>
        private static void Shown(string tag, string slot, Renderer shown)
        {
            shown.GetPropertyBlock(Block);
            foreach (Material mat in shown.sharedMaterials)
            {
                if (mat == null) continue;
                StringBuilder line = new StringBuilder(512);
                line.Append("[MPKITLOOK] ").Append(tag).Append(' ').Append(slot)
                    .Append(' ').Append(shown.name)
                    .Append(" on=").Append(shown.enabled && shown.gameObject.activeInHierarchy);
                line.Append(" mat=").Append(mat.name)
                    .Append(" shader=").Append(mat.shader != null ? mat.shader.name : "-")
                    .Append(" kw=").Append(string.Join(" ", mat.shaderKeywords));
                foreach (string p in Tones)
                    if (mat.HasProperty(p)) line.Append(' ').Append(p).Append('=').Append(mat.GetColor(p).ToString("F2"));
                foreach (string p in Numbers)
                    if (mat.HasProperty(p)) line.Append(' ').Append(p).Append('=').Append(mat.GetFloat(p).ToString("F2"));
                foreach (string p in Maps)
                {
                    if (!mat.HasProperty(p)) continue;
                    Texture t = mat.GetTexture(p);
                    // Textures appear as name@width, so a swapped or resized map shows up in the
                    // log.
                    line.Append(' ').Append(p).Append('=').Append(t != null
                        ? t.name + "@" + t.width : "none");
                    if (t != null && (p == "_BumpMap" || p == "_MainTex"))
                        line.Append(" fmt=").Append(t.graphicsFormat.ToString());
                    // Only emission maps get the extra peak and share figures from LegendEmit.
                    if (t != null && p == "_EmissionMap")
                        line.Append(" peak=").Append(LegendEmit.Peak(t).ToString("F3"))
                            .Append(" share=").Append(LegendEmit.Share(mat).ToString("F3"));
                }
                // The block section lists only colour and texture overrides from Tones and Maps;
                // float overrides of the Numbers properties are not shown.
                if (!Block.isEmpty)
                {
                    line.Append(" block");
                    foreach (string p in Tones)
                        if (Block.HasColor(p)) line.Append(' ').Append(p).Append('=').Append(Block.GetColor(p).ToString("F2"));
                    foreach (string p in Maps)
                        if (Block.HasTexture(p))
                        {
                            Texture t = Block.GetTexture(p);
                            line.Append(' ').Append(p).Append('=').Append(t != null ? t.name + "@" + t.width : "none");
                        }
                }
                Plugin.Log.LogInfo(line.ToString());
            }
        }
    }
}
