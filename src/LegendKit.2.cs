using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    // Shared helpers the legendary powers use to paint effects, clone prefabs and
    // throw projectiles.
    internal static class LegendKit
    {
        internal static readonly AccessTools.FieldRef<Projectile, Vector3> Velocity =
            SafeAccess.FieldRef<Projectile, Vector3>("m_vel");

        const float LiftTo = 0.85f;
        const int DebrisQueue = 2450;

        // -------------------------------------------------------------- colour

        // A colour as one number.
        internal static int Rgb(Color tone)
        {
            // Each channel is scaled to 0..255 and clamped, so over-bright HDR tones cap at 255;
            // e.g. (1, 0.5, 0) gives 255, 128, 0, that is 0xFF8000.
            int r = Mathf.Clamp(Mathf.RoundToInt(tone.r * 255f), 0, 255);
            int g = Mathf.Clamp(Mathf.RoundToInt(tone.g * 255f), 0, 255);
            int b = Mathf.Clamp(Mathf.RoundToInt(tone.b * 255f), 0, 255);
            // Red takes the high byte, green the middle and blue the low; alpha is dropped.
            return (r << 16) | (g << 8) | b;
        }

        // -------------------------------------------------------------- shared

        internal static float Might(ItemDrop.ItemData item)
        {
            return OdinsTwinBlades.Might(item);
        }

        internal static float Roll(Player player, ItemDrop.ItemData item, float share)
        {
            return OdinsTwinBlades.Roll(player, item, share);
        }

        // A prefab by name, the scene's first, then Jotunn's; null when neither has it.
        internal static GameObject Prefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // The scene is asked first so a live game prefab wins over a registered clone of the
            // same name; before the scene exists only Jotunn is asked.
            GameObject made = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (made != null) return made;
            return PrefabManager.Instance.GetPrefab(name);
        }

        // -------------------------------------------------------------- damage

        internal static HitData.DamageTypes Bite(HitData.DamageType kind, float amount)
        {
            return JarlPowers.Of(kind, amount);
        }

        // -------------------------------------------------------------- colour

        static readonly string[] Tints = { "_Color", "_TintColor", "_EmissionColor", "_AddColor" };

        // Shaders tried in order; the first one found is used.
        static readonly string[] Shaders =
        {
            "Particles/Standard Unlit", "Legacy Shaders/Particles/Additive",
            "Sprites/Default", "Unlit/Color"
        };

        // A glowing material in the given tone.
        internal static Material Energy(Color tone)
        {
            Shader shader = null;
            // Stops at the first shader that exists, so the order of Shaders is the order of
            // preference.
            for (int tried = 0; shader == null && tried < Shaders.Length; tried++)
                shader = Shader.Find(Shaders[tried]);
            // Falls back to Standard when none of the particle shaders can be found.
            Material mat = new Material(shader != null ? shader : Shader.Find("Standard"))
            {
                name = "MP_LegendKitEnergy"
            };
            Tint(mat, tone, 2.5f);
            // Drawn in the transparent range, after ordinary geometry.
            mat.renderQueue = 3100;
            return mat;
        }

        // Tints a material, calming the glow unless the calm ring is on.
        internal static void Tint(Material mat, Color tone, float glow)
        {
            // Only glows above 1 are passed to FxCalm.Glow; glows of 1 or less go through
            // unchanged.
            if (glow > 1f && !FxCalm.Ring()) glow = FxCalm.Glow(glow);
            Tinted(mat, tone, glow);
        }

        static void Tinted(Material mat, Color tone, float glow, bool quad = false)
        {
            if (mat == null) return;
            // Every tint property the material has is set, not just the first one found.
            for (int tried = 0; tried < Tints.Length; tried++)
            {
                if (!mat.HasProperty(Tints[tried])) continue;
                if (Tints[tried] == "_EmissionColor")
                {
                    // A flat particle quad without a map keeps its emission strength
                    // as the cap and only takes the tone where emission is on.
                    if (quad && !FxCalm.Mapped(mat))
                    {
                        // Such a quad only takes an emission colour when emission is already on,
                        // and never glows brighter than its existing emission.
                        if (mat.IsKeywordEnabled("_EMISSION"))
                            mat.SetColor(Tints[tried], tone * Mathf.Min(glow, mat.GetColor(Tints[tried]).maxColorComponent));
                    }
                    else
                    {
                        // Emission is switched on before the colour is set; otherwise an emission
                        // colour may show nothing.
                        mat.EnableKeyword("_EMISSION");
                        mat.SetColor(Tints[tried], tone * glow);
                    }
                }
                else
                {
                    Color held = mat.GetColor(Tints[tried]);
                    // Alpha is kept from the material but never below 0.35, so a nearly clear
                    // material stays visible.
                    mat.SetColor(Tints[tried], new Color(tone.r, tone.g, tone.b, Mathf.Max(0.35f, held.a)));
                }
            }
        }

        /// <summary>
        /// Keyed by source material, so a copy is found again whenever the same source is
        /// repainted; entries are never removed, only their destroyed copies.
        /// </summary>
        static readonly Dictionary<Material, List<Painted>> PaintedFrom = new Dictionary<Material, List<Painted>>();

        // One tinted copy per source material, tone, glow and kind, made once and reused.
        static Material Shared(Material from, Color tone, float glow, bool quad)
        {
            List<Painted> made;
            if (!PaintedFrom.TryGetValue(from, out made))
            {
                made = new List<Painted>(2);
                PaintedFrom[from] = made;
            }
            for (int i = 0; i < made.Count; i++)
            {
                Painted one = made[i];
                // Colours and glows are compared exactly, so a tone that differs by rounding makes
                // a new copy.
                if (one.Made != null && one.Tone == tone && one.Glow == glow && one.Quad == quad)
                    return one.Made;
            }
            Material own = new Material(from);
            own.name = from.name + "_Legend";
            Tinted(own, tone, glow, quad);
            // Destroyed copies are pruned only when a new copy is added, which keeps each list
            // short.
            made.RemoveAll(one => one.Made == null); // destroyed copies are dropped
            made.Add(new Painted { Tone = tone, Glow = glow, Quad = quad, Made = own });
            return own;
        }

        sealed class Painted
        {
            internal Color Tone;
            internal float Glow;
            internal bool Quad;
            internal Material Made;
        }

        // Repaints a finished object using the shared tinted materials.
        internal static void Repaint(GameObject made, Color tone, float glow)
        {
            // Uses the shared copies and adds no lamp.
            Dress(made, tone, glow, 0f, true);
        }

        // Scales a tone up so its strongest channel reaches the floor; nearly dark
        // and already bright tones are left as they are.
        internal static Color Lift(Color tone)
        {
            float best = tone.maxColorComponent;
            // Thresholds: a tone whose best channel is 0.001 or less would blow up when divided,
            // and one at LiftTo or above needs no lift.
            if (best <= 0.001f || best >= LiftTo) return tone;
            // For example, (0.2, 0.1, 0) has best 0.2, so scale 4.25 gives (0.85, 0.425, 0); hue
            // and alpha are kept.
            float scale = LiftTo / best;
            return new Color(tone.r * scale, tone.g * scale, tone.b * scale, tone.a);
        }

        // Hit debris: a surface shader, or mesh particles drawn before the transparent queue.
        static bool Debris(Renderer shown)
        {
            ParticleSystemRenderer burst = shown as ParticleSystemRenderer;
            if (burst == null) return false;
            Material mat = burst.sharedMaterial;
            if (mat == null) return false;
            // Any shader whose name contains Surface counts as debris, whatever its render mode.
            if (mat.shader != null
                && mat.shader.name.IndexOf("Surface", StringComparison.Ordinal) >= 0) return true;
            // Mesh particles below queue 2450 are drawn with solid geometry, so they count as
            // debris such as chips and rocks.
            return burst.renderMode == ParticleSystemRenderMode.Mesh && mat.renderQueue < DebrisQueue;
        }

        static bool Debris(ParticleSystem puff)
        {
            ParticleSystemRenderer burst = puff.GetComponent<ParticleSystemRenderer>();
            return burst != null && Debris(burst);
        }

        // Paints an object through and through: materials, particle colours over
        // their life, particle trails and trail renderers, fading to a deeper tone.
        internal static void Drench(GameObject made, Color tone, float glow)
        {
            if (made == null) return;
            // The tone is lifted first, so every later step, including the deep tone, uses the
            // brighter tone.
            tone = Lift(tone);
            Dress(made, tone, glow, 0f, true);
            // The deep end is 55% of the tone and fully opaque, e.g. 0.85 becomes about 0.47.
            Color deep = new Color(tone.r * 0.55f, tone.g * 0.55f, tone.b * 0.55f, 1f);
            ParticleSystem[] all = made.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < all.Length; i++)
            {
                if (Debris(all[i]))
                {
                    // Debris that is not drawn as meshes is switched off.
                    ParticleSystemRenderer tuft = all[i].GetComponent<ParticleSystemRenderer>();
                    if (tuft != null && tuft.renderMode != ParticleSystemRenderMode.Mesh)
                    {
                        ParticleSystem.EmissionModule emission = all[i].emission;
                        emission.enabled = false;
                        // Clearing as well as stopping removes particles already in the air, and
                        // disabling emission stops them coming back if the system plays again.
                        all[i].Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                    }
                    // Mesh debris is left running in its own colours.
                    continue;
                }
                ParticleSystem.MainModule main = all[i].main;
                Color base0 = main.startColor.color;
                // Each particle starts at a random colour between the tone and the deep tone, with
                // alpha at least 0.4.
                main.startColor = new ParticleSystem.MinMaxGradient(
                    new Color(tone.r, tone.g, tone.b, Mathf.Max(0.4f, base0.a)),
                    new Color(deep.r, deep.g, deep.b, Mathf.Max(0.4f, base0.a)));
                ParticleSystem.ColorOverLifetimeModule over = all[i].colorOverLifetime;
                // Only a colour-over-lifetime the effect already uses is replaced, and its own
                // fade-out is kept where it has one.
                if (over.enabled) over.color = new ParticleSystem.MinMaxGradient(Fade(tone, deep, Alphas(over.color)));
                // Colour by speed would override the tone, so it is turned off.
                ParticleSystem.ColorBySpeedModule bySpeed = all[i].colorBySpeed;
                if (bySpeed.enabled) bySpeed.enabled = false;
                ParticleSystem.TrailModule strands = all[i].trails;
                if (strands.enabled)
                {
                    strands.colorOverLifetime = new ParticleSystem.MinMaxGradient(tone);
                    strands.colorOverTrail = new ParticleSystem.MinMaxGradient(Fade(tone, deep, null));
                }
            }
            TrailRenderer[] rails = made.GetComponentsInChildren<TrailRenderer>(true);
            for (int i = 0; i < rails.Length; i++)
                rails[i].colorGradient = Fade(tone, deep, null);
        }

        // The alpha keys of a gradient, where its mode holds one; otherwise null.
        static GradientAlphaKey[] Alphas(ParticleSystem.MinMaxGradient from)
        {
            // Gradient and RandomColor keep their gradient in gradient; with TwoGradients the max
            // one is used; a plain colour has none, so the default fade is used.
            Gradient held = from.mode == ParticleSystemGradientMode.Gradient
                || from.mode == ParticleSystemGradientMode.RandomColor ? from.gradient
                : from.mode == ParticleSystemGradientMode.TwoGradients ? from.gradientMax : null;
            return held != null && held.alphaKeys != null && held.alphaKeys.Length > 0
                ? held.alphaKeys : null;
        }

        static Gradient Fade(Color tone, Color deep, GradientAlphaKey[] alphas)
        {
            Gradient down = new Gradient();
            // Colour runs from the tone at the start to the deep tone at the end.
            down.SetKeys(
                new[] { new GradientColorKey(tone, 0f), new GradientColorKey(deep, 1f) },
                // The source's own alphas are kept; without them the gradient fades out.
                alphas ?? new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            return down;
        }

        // Paints an object with fresh material copies of its own.
        internal static void Paint(GameObject made, Color tone, float glow, float lamp)
        {
            Dress(made, tone, glow, lamp, false);
        }

        // shared reuses one tinted material per source and tone; otherwise each
        // material is copied and tinted afresh.
        static void Dress(GameObject made, Color tone, float glow, float lamp, bool shared)
        {
            if (made == null) return;
            bool ring = FxCalm.Ring();
            // Shared copies are cached with the calmed glow, so the same input always matches the
            // same copy.
            if (!ring) glow = FxCalm.Glow(glow);
            Renderer[] renderers = made.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] == null || Debris(renderers[i])) continue;
                Material[] held = renderers[i].sharedMaterials;
                // A null slot in the source stays null in the new array.
                Material[] tinted = new Material[held.Length];
                // Particles drawn as flat quads rather than meshes.
                bool flat = renderers[i] is ParticleSystemRenderer burst && burst.renderMode != ParticleSystemRenderMode.Mesh;
                for (int m = 0; m < held.Length; m++)
                {
                    if (held[m] == null) continue;
                    if (shared) tinted[m] = Shared(held[m], tone, glow, flat);
                    else
                    {
                        tinted[m] = new Material(held[m]);
                        tinted[m].name = held[m].name + "_Legend";
                        Tinted(tinted[m], tone, glow, flat);
                    }
                }
                // A whole new array is assigned; changing the returned array in place would not
                // reach the renderer.
                renderers[i].sharedMaterials = tinted;
                TrailRenderer trail = renderers[i] as TrailRenderer;
                if (trail != null)
                {
                    trail.startColor = tone;
                    // Trails fade to clear at the tail, while lines keep one solid tone.
                    trail.endColor = new Color(tone.r, tone.g, tone.b, 0f);
                }
                else
                {
                    LineRenderer line = renderers[i] as LineRenderer;
                    if (line != null)
                    {
                        line.startColor = tone;
                        line.endColor = tone;
                    }
                }
            }
            // The start colour is multiplied into every particle, so it is what
            // finally turns a white or yellow effect into this tone.
            ParticleSystem[] systems = made.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < systems.Length; i++)
            {
                // Skipped in the same way as in the renderer pass, so debris keeps its colours.
                if (Debris(systems[i])) continue;
                ParticleSystem.MainModule main = systems[i].main;
                Color start = main.startColor.color;
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(tone.r, tone.g, tone.b, Mathf.Max(0.4f, start.a)));
            }
            Light[] lights = made.GetComponentsInChildren<Light>(true);
            bool hadLight = false;
            for (int i = 0; i < lights.Length; i++)
            {
                lights[i].color = tone;
                hadLight = true;
            }
            // A lamp is added only when the object has no light anywhere in its children and lamp
            // is above zero; lamp is the range in metres.
            if (!hadLight && lamp > 0f)
            {
                // An object without a light of its own gets a shadowless point lamp.
                Light made_lamp = made.AddComponent<Light>();
                made_lamp.type = LightType.Point;
                made_lamp.color = tone;
                made_lamp.range = lamp;
                made_lamp.intensity = 1.8f;
                made_lamp.shadows = LightShadows.None;
                // Calming is applied only when the ring is off, in the same way as glow above.
                if (!ring) FxCalm.Calm(made_lamp);
            }
        }

        // -------------------------------------------------------------- cloning

        // Makes a projectile prefab from one the game contains, named for it.
        // Returns null, with a warning, when there is nothing to copy from.
        internal static GameObject Clone(string name, string source, Color tone, float glow, float lamp)
        {
            GameObject made = PrefabManager.Instance.GetPrefab(name);
            // A name already registered returns that prefab as it is; tone, glow and lamp are
            // ignored the second time.
            if (made != null) return made;
            GameObject blueprint = Prefab(source);
            if (blueprint == null || blueprint.GetComponent<Projectile>() == null)
            {
                Plugin.Log.LogWarning($"Supporter legendaries: the game has no {source} to make {name} from, so that power flies without it. Everything else is unaffected.");
                return null;
            }
            made = PrefabManager.Instance.CreateClonedPrefab(name, blueprint);
            if (made == null) return null;
            Projectile shot = made.GetComponent<Projectile>();
            // Hit spawns, bounce and status effect are cleared so the clone only does what the
            // power gives it.
            OdinsTwinBlades.Tame(shot);
            shot.m_spawnOnHit = null;
            shot.m_randomSpawnOnHit = new List<GameObject>();
            shot.m_spawnOnTtl = false;
            shot.m_bounce = false;
            shot.m_aoeSkipWearNTear = true;
            shot.m_dodgeable = true;
            shot.m_blockable = true;
            shot.m_statusEffect = "";
            // Paint is skipped when both glow and lamp are zero, leaving the source's look.
            if (glow > 0f || lamp > 0f) Paint(made, tone, glow, lamp);
            // Registered with Jotunn so later calls by this name find it again.
            PrefabManager.Instance.AddPrefab(new CustomPrefab(made, false));
            return made;
        }

        // Makes an area prefab from one the game contains, taming every Aoe in it.
        internal static GameObject CloneArea(string name, string source)
        {
            GameObject made = PrefabManager.Instance.GetPrefab(name);
            // Made once per name, like Clone.
            if (made != null) return made;
            GameObject blueprint = Prefab(source);
            if (blueprint == null || blueprint.GetComponentInChildren<Aoe>(true) == null)
            {
                Plugin.Log.LogWarning($"Supporter legendaries: the game has no {source} to make {name} from, so that power strikes unseen. Everything else is unaffected.");
                return null;
            }
            made = PrefabManager.Instance.CreateClonedPrefab(name, blueprint);
            if (made == null) return null;
            Aoe[] areas = made.GetComponentsInChildren<Aoe>(true);
            for (int i = 0; i < areas.Length; i++)
                OdinsTwinBlades.Tame(areas[i], name);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(made, false));
            return made;
        }

        // -------------------------------------------------------------- launching

        static readonly AccessTools.FieldRef<EnvMan, string> ForcedEnv =
            SafeAccess.FieldRef<EnvMan, string>("m_forceEnv");

        // Launches one projectile from the player's weapon.
        internal static Projectile Shoot(GameObject prefab, Player player, ItemDrop.ItemData item,
            Vector3 from, Vector3 dir, float speed,
            HitData.DamageTypes bite, float push, float life)
        {
            if (prefab == null || player == null || item == null) return null;
            // A near-zero direction falls back to the player's facing, so LookRotation and
            // Normalize get a usable vector.
            if (dir.sqrMagnitude < 0.0001f) dir = player.transform.forward;
            dir.Normalize();

            GameObject made = UnityEngine.Object.Instantiate(prefab, from, Quaternion.LookRotation(dir));
            if (made == null) return null;
            // The clone may be stored inactive; it is switched on before use.
            if (!made.activeSelf) made.SetActive(true);
            Projectile prj = made.GetComponent<Projectile>();
            // A copy without a Projectile is destroyed here and never left in the world.
            if (prj == null) { UnityEngine.Object.Destroy(made); return null; }

            prj.m_respawnItemOnHit = false;
            prj.m_spawnItem = null;
            prj.m_spawnOnHit = null;
            if (prj.m_randomSpawnOnHit != null && prj.m_randomSpawnOnHit.Count > 0)
                prj.m_randomSpawnOnHit = new List<GameObject>();

            prj.m_hitOwner = false;
            prj.m_hitFriendly = false;
            prj.m_noDamageFriendly = true;
            prj.m_doOwnerRaytest = false;

            HitData hit = new HitData();
            hit.m_damage = bite;
            hit.m_pushForce = push;
            hit.m_blockable = true;
            hit.m_dodgeable = true;
            hit.m_backstabBonus = 1f;
            hit.m_skill = item.m_shared.m_skillType;
            hit.m_skillRaiseAmount = 0.05f;
            hit.m_hitType = HitData.HitType.PlayerHit;
            hit.SetAttacker(player);

            // Speed is at least 1, so the shot always moves.
            prj.Setup(player, dir * Mathf.Max(1f, speed), -1f, hit, item, null);
            LegendShots.Own(prj);
            if (!LegendFx.Mine(player, item)) LegendFx.Dim(made);
            // Setup may set these again, so they are cleared after it.
            prj.m_respawnItemOnHit = false;
            prj.m_spawnItem = null;
            // Life of zero or less keeps the prefab's own time to live.
            if (life > 0f) prj.m_ttl = life;
            return prj;
        }

        // The character a projectile's collider belongs to, if any.
        internal static Character Struck(Collider hit)
        {
            if (hit == null) return null;
            GameObject who = Projectile.FindHitObject(hit);
            return who != null ? who.GetComponent<Character>() : null;
        }

        // Launches many projectiles evenly around a center; returns how many flew.
        internal static int Radial(GameObject prefab, Player player, ItemDrop.ItemData item, Vector3 center, int many,
            float speed, HitData.DamageTypes bite, float push, float life, float lift, float turn)
        {
            int shown = 0;
            many = Mathf.Max(1, many);
            for (int i = 0; i < many; i++)
            {
                // Shots are spread evenly by 360/many degrees from turn; e.g. many 4 and turn 10
                // gives 10, 100, 190 and 280.
                float around = turn + 360f * i / many;
                Vector3 dir = Quaternion.Euler(0f, around, 0f) * Vector3.forward;
                // lift sets the vertical part before normalising, so 1 aims about 45 degrees up.
                dir.y = lift;
                // Each shot starts 0.6 m out from the center so they do not start on top of each
                // other.
                if (Shoot(prefab, player, item, center + dir.normalized * 0.6f, dir, speed, bite, push, life) != null)
                    shown++;
            }
            return shown;
        }

        // Places an area effect with the given damage, radius and push.
        internal static void Area(GameObject prefab, Player player, ItemDrop.ItemData item, Vector3 at,
            HitData.DamageTypes bite, float radius, float push)
        {
            if (prefab == null) return;
            OdinsTwinBlades.Area(prefab, player, item, at, area =>
            {
                area.m_damage = bite;
                area.m_attackForce = push;
                // A radius of zero or less keeps the prefab's own radius.
                if (radius > 0f) area.m_radius = radius;
            });
        }

        // The ground under a point.
        internal static Vector3 Ground(Vector3 at)
        {
            // Solid height includes buildings and rocks; bare terrain height is the fallback;
            // without a zone system the point is unchanged.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out float top, 2))
                at.y = top;
            else if (ZoneSystem.instance != null)
                at.y = ZoneSystem.instance.GetGroundHeight(at);
            return at;
        }

        // Where a throw from the player lands: a living foe he looks at, else what
        // solid thing he looks at, else the ground that far ahead.
        internal static Vector3 Aimed(Player player, float range, out Character foe)
        {
            foe = null;
            Transform eye = player.m_eye != null ? player.m_eye : player.transform;
            Vector3 from = eye.position;
            Vector3 aim = eye.forward;
            // The sphere cast also hits triggers, so foes are easier to catch than the raycast for
            // stone below, which ignores triggers.
            if (Physics.SphereCast(from, 0.4f, aim, out RaycastHit figure, range, OdinsTwinBlades.Mask, QueryTriggerInteraction.Collide))
            {
                Character caught = figure.collider != null ? figure.collider.GetComponentInParent<Character>() : null;
                if (caught != null && caught != player && !caught.IsDead() && LegendPowers.Foe(player, caught))
                {
                    foe = caught;
                    return caught.transform.position;
                }
            }
            if (Physics.Raycast(from, aim, out RaycastHit stone, range, OdinsRavens.Solid, QueryTriggerInteraction.Ignore))
                return stone.point;
            return Ground(from + aim * range);
        }

        // The foe nearest a point inside radius, those in skip excepted.
        internal static Character Nearest(Player player, Vector3 at, float radius, ICollection<Character> skip)
        {
            List<Character> within = new List<Character>(16);
            OdinsTwinBlades.Around(player, at, radius, within);
            Character pick = null;
            float sharpest = float.MaxValue;
            foreach (Character who in within)
            {
                if (skip != null && skip.Contains(who)) continue;
                // Squared distances are compared, which gives the same order as true distance.
                float gap = (who.transform.position - at).sqrMagnitude;
                if (gap < sharpest) { sharpest = gap; pick = who; }
            }
            return pick;
        }

        // Drops a bolt from above onto a point on the ground.
        internal static void SkyBolt(GameObject bolt, Player player, ItemDrop.ItemData item, Vector3 ground,
            HitData.DamageTypes bite, float push, float height)
        {
            if (bolt == null) return;
            // The start is jittered up to 1.5 m sideways so repeated bolts do not line up.
            Vector3 from = ground + Vector3.up * height + new Vector3(UnityEngine.Random.Range(-1.5f, 1.5f), 0f, UnityEngine.Random.Range(-1.5f, 1.5f));
            // Life is the time to fall height at 70 per second plus a margin; e.g. height 30 gives
            // 1.1 s.
            Shoot(bolt, player, item, from, (ground - from).normalized, 70f, bite, push, height / 60f + 0.6f);
        }

        static string _ourEnv = "";
        static float _envUntil;

        // Forces an environment over the world for life seconds, then lets go.
        internal static void Darken(Player player, string env, float life)
        {
            // Only the local player changes the sky, and never indoors.
            if (player == null || player != Player.m_localPlayer || EnvMan.instance == null
                || ForcedEnv == null || string.IsNullOrEmpty(env) || player.InInterior()) return;
            // An environment forced by something else is left alone.
            string held = ForcedEnv(EnvMan.instance) ?? "";
            // Recasting with ours still held goes on, so its end time can move later.
            if (held.Length > 0 && held != _ourEnv) return;
            _ourEnv = env;
            _envUntil = Time.time + life;
            EnvMan.instance.SetForceEnvironment(env);
            Supporters.Run(Brighten(life));
        }

        static IEnumerator Brighten(float life)
        {
            // A later cast extends the time; only the last one releases the sky.
            yield return new WaitForSeconds(life + 0.1f);
            // Ends early when a later cast moved _envUntil ahead.
            if (Time.time < _envUntil || EnvMan.instance == null || ForcedEnv == null) yield break;
            // The sky is cleared only while it still shows ours; one taken by something else is
            // left alone.
            if ((ForcedEnv(EnvMan.instance) ?? "") == _ourEnv) EnvMan.instance.SetForceEnvironment("");
            _ourEnv = "";
        }

        // Releases a forced environment at once.
        internal static void Lighten()
        {
            if (_ourEnv.Length == 0 || EnvMan.instance == null || ForcedEnv == null) return;
            if ((ForcedEnv(EnvMan.instance) ?? "") == _ourEnv) EnvMan.instance.SetForceEnvironment("");
            _ourEnv = "";
            _envUntil = 0f;
        }

        // -------------------------------------------------------------- voice

        internal static void Say(Player player, string key, params object[] args)
        {
            if (player != null && player == Player.m_localPlayer)
                player.Message(MessageHud.MessageType.TopLeft, Loc.T(Spoken(player, key), args));
        }

        internal static void Shout(Player player, string key, params object[] args)
        {
            if (player != null && player == Player.m_localPlayer)
                player.Message(MessageHud.MessageType.Center, Loc.T(Spoken(player, key), args));
        }

        // The held legend's own wording of a key, where it has one.
        internal static string Spoken(Player player, string key)
        {
            if (player == null || string.IsNullOrEmpty(key) || !key.StartsWith("legend_", StringComparison.Ordinal)) return key;
            ItemDrop.ItemData held = player.GetCurrentWeapon();
            Legend mark = held != null ? SupporterLegendaries.Of(held) : null;
            if (mark == null || string.IsNullOrEmpty(mark.Id)) return key;
            // key.Substring(7) drops the legend_ prefix, e.g. legend_ready becomes
            // legend_<id>_say_ready.
            string voiced = "legend_" + mark.Id + "_say_" + key.Substring(7);
            // Only English is checked for the voiced key.
            return Loc.Has("English", voiced) ? voiced : key;
        }

        // Busy in a way a message cannot be heard in.
        internal static bool Busy(Player player) =>
            player == null || player.IsDead() || player.InIntro() || player.IsTeleporting()
            || Ui.Busy() || Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus());

        internal static void Warn(string what, Exception ex)
        {
            Plugin.Detail($"Supporter legendaries: {what} ({ex.Message}).");
        }
    }
}
