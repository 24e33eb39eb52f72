/*
 * Builds the look of the blade named Dainsleif and the wound status it leaves on foes.
 * DainsleifLooks is a static toolkit with two kinds of call. One kind spawns a one-off GameObject:
 * cut lines, slits, sprays, rings, fields, oaths and shades copied from a body. The other kind is
 * called repeatedly for the glow and drip on the worn blade; it caches that blade in static fields
 * and only searches it again when the blade changes. Per-foe tallies live in one dictionary that
 * Tally fills, Dropped prunes and Forget empties. DainnWound is one registered status effect: its
 * level adds a stack, clears the stacks or extends a seal, and its Healing value combines stacks
 * and seal.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    // <summary>
    // Dainsleif, always blooded, never soaked
    // </summary>
    internal static class DainsleifLooks
    {
        // <summary>Where on a blade he drinks</summary>
        internal const string DripMark = "BeardDrip";

        // <summary>The single slit he cuts into a shot</summary>
        private const string CutName = "MP_DainnCut";

        // <summary>The drinking, at his point</summary>
        private const string DripName = "MP_DainnDrip";

        // <summary>How many of a foe's own parts a soaked shadow is given</summary>
        private const int MostShadeParts = 8;

        // <summary>And not a single vertex more, however many parts there were to hold</summary>
        private const int MostShadeVerts = 60000;

        // <summary>The blade the black is already drawn on</summary>
        private static GameObject _litOn;

        // <summary>Red onto every foe's own tally, the one block for all of them</summary>
        private static MaterialPropertyBlock _block;

        // <summary>What he is drinking from</summary>
        private static ParticleSystem _drip;

        // <summary>The blade that drinking is for</summary>
        private static GameObject _dripOn;

        // <summary>The drops, loaded once from the game's own blood</summary>
        private static Material _drops;

        // <summary>We look once, not every frame</summary>
        private static bool _lookedDrops;

        // <summary>Where Dainsleif's point is</summary>
        internal static Vector3 Hand(Player player)
        {
            // A null player yields Vector3.zero rather than a real point, so callers get the world
            // origin in that case.
            if (player == null)
            {
                return Vector3.zero;
            }

            var vis = player.GetVisEquipment();
            // RightInstance is checked before it is called because the accessor itself can be
            // null; if it is missing or the hand is empty, blade stays null.
            GameObject blade = vis != null && RightInstance is not null ? RightInstance(vis) : null;
            // With a blade, the point is 0.18 units along the blade's forward axis from its pivot;
            // without one, it is 0.3 units to the player's right of the centre point.
            return blade != null ? blade.transform.position + (blade.transform.forward * 0.18f) : player.GetCenterPoint() + (player.transform.right * 0.3f);
        }

        // <summary>A drop of the game's own blood, drinking</summary>
        private static Material Drops(Color tone)
        {
            if (!_lookedDrops)
            {
                // The flag is set before searching, so a search that finds nothing is not repeated
                // and the fallback material is used from then on.
                _lookedDrops = true;

                // The three prefabs are tried in order and the first one yielding a material wins;
                // prefabs that cannot be found are skipped.
                foreach (string hit in new[] { "vfx_BloodHit", "vfx_blob_hit", "vfx_Potion_health_medium" })
                {
                    var effect = PrefabManager.Instance.GetPrefab(hit);
                    if (effect == null)
                    {
                        continue;
                    }

                    foreach (var ours in effect.GetComponentsInChildren<ParticleSystemRenderer>(true))
                    {
                        if (ours != null && ours.sharedMaterial != null)
                        {
                            // Only the first particle renderer with a shared material is taken
                            // from a prefab.
                            _drops = ours.sharedMaterial;
                            break;
                        }
                    }

                    // Stops trying further prefabs as soon as a material has been found.
                    if (_drops != null)
                    {
                        break;
                    }
                }
            }

            // Each call returns a fresh copy, so tinting it leaves the prefab's shared material,
            // and earlier callers' copies, untouched.
            var material = _drops != null ? new Material(_drops) : LegendKit.Energy(tone);
            material.name = "MP_DainnDrops";
            // The tint is applied whether the copy came from a blood prefab or from
            // LegendKit.Energy.
            LegendKit.Tint(material, tone, 1.6f);
            return material;
        }

        // <summary>The line Dainsleif cuts in the air, where strike and throw both come from</summary>
        internal static void CutLine(GameObject shot, Color tone, float width, float length)
        {
            // The named child doubles as a marker: a shot that already carries a cut is left
            // alone, so a second call neither stacks lines nor hides anything again.
            if (shot == null || shot.transform.Find(CutName) != null)
            {
                return;
            }

            // Everything the shot already draws is switched off first; the cut is added only
            // afterwards, so its own line, trail and light are not caught by these loops.
            foreach (var ours in shot.GetComponentsInChildren<Renderer>(true))
            {
                if (ours != null)
                {
                    ours.enabled = false;
                }
            }

            foreach (var particles in shot.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Only emission is turned off, so particles already alive run out their lives
                // rather than vanishing.
                var emission = particles.emission;
                emission.enabled = false;
            }

            foreach (var light in shot.GetComponentsInChildren<Light>(true))
            {
                light.enabled = false;
            }

            var cut = new GameObject(CutName);
            cut.transform.SetParent(shot.transform, false);
            cut.transform.localPosition = Vector3.zero;
            cut.transform.localRotation = Quaternion.identity;

            var line = cut.AddComponent<LineRenderer>();
            // Local-space points make the line move and turn with the shot.
            line.useWorldSpace = false;
            line.positionCount = 4;
            // The line runs backwards along the shot's local Z: for length 2 the points sit at
            // 0.05, -0.3, -1.2 and -2.
            line.SetPosition(0, new Vector3(0f, 0f, 0.05f));
            line.SetPosition(1, new Vector3(0f, 0f, -length * 0.15f));
            line.SetPosition(2, new Vector3(0f, 0f, -length * 0.6f));
            line.SetPosition(3, new Vector3(0f, 0f, -length));
            // Width starts at a quarter, peaks just behind the head, narrows to 0.55 by sixty
            // percent and ends at zero; widthMultiplier scales all of it.
            var taper = new AnimationCurve(
                new Keyframe(0f, 0.25f),
                new Keyframe(0.12f, 1f),
                new Keyframe(0.6f, 0.55f),
                new Keyframe(1f, 0f));
            line.widthCurve = taper;
            line.widthMultiplier = width;
            line.numCapVertices = 3;
            // View alignment keeps the flat strip turned toward the camera from any angle.
            line.alignment = LineAlignment.View;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.sharedMaterial = LegendKit.Energy(tone);
            var gradient = new Gradient();
            // Colour runs from near-white at the head into the tone and then to sixty percent of
            // it, while alpha fades from full to nothing at the tail.
            gradient.SetKeys(
                new[]
                {
                    new GradientColorKey(new Color(1f, 0.85f, 0.8f), 0f),
                    new GradientColorKey(tone, 0.15f),
                    new GradientColorKey(tone * 0.6f, 1f)
                },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.9f, 0.3f), new GradientAlphaKey(0f, 1f) });
            line.colorGradient = gradient;

            // The trail sits on its own child of the cut, so it follows the shot and leaves a 0.22
            // second wake a little over half the line's width.
            var wakeHolder = new GameObject("wake");
            wakeHolder.transform.SetParent(cut.transform, false);
            var wake = wakeHolder.AddComponent<TrailRenderer>();
            wake.time = 0.22f;
            wake.minVertexDistance = 0.08f;
            wake.widthMultiplier = width * 0.55f;
            wake.widthCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f));
            wake.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            wake.receiveShadows = false;
            wake.sharedMaterial = LegendKit.Energy(tone * 0.7f);
            wake.startColor = tone;
            wake.endColor = new Color(tone.r, tone.g, tone.b, 0f);

            // The light passes through FxCalm.Calm, and the light it returns is then set up as an
            // unshadowed point light.
            var glow = FxCalm.Calm(cut.AddComponent<Light>());
            glow.type = LightType.Point;
            glow.color = tone;
            glow.range = 2.2f;
            glow.intensity = 1.3f;
            glow.shadows = LightShadows.None;
        }

        // <summary>One red mark left at the cut</summary>
        internal static void Slit(Vector3 at, Vector3 dir, Color tone, float size)
        {
            // When LegendFx.Allow() is false, nothing is made.
            if (!LegendFx.Allow())
            {
                return;
            }

            // Only the horizontal part of dir is used; when that part is shorter than 0.1, the
            // mark is oriented along world forward instead.
            var across = dir;
            across.y = 0f;
            across = across.sqrMagnitude < 0.01f ? Vector3.forward : across.normalized;
            // The mark's axis is the horizontal perpendicular to across, tipped up by 0.6 radians;
            // for across equal to forward this comes to roughly (0.825, 0.565, 0).
            var orthogonal = Vector3.Cross(Vector3.up, across);
            orthogonal = (orthogonal.normalized * Mathf.Cos(0.6f)) + (Vector3.up * Mathf.Sin(0.6f));
            Vector3 upward = orthogonal.normalized;

            var mark = new GameObject("MP_DainnSlit");
            mark.transform.position = at;
            var line = mark.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = 5;
            // Half-length scales with size: size 1 gives a mark 0.56 units long.
            float half = 0.28f * size;

            // Five points are spaced evenly from -half to +half along the tilted axis, all set
            // 0.05 back from the hit point along across.
            for (int i = 0; i < 5; i++)
            {
                float slide = i / 4f;
                line.SetPosition(i, at - (across * 0.05f) + (upward * Mathf.Lerp(-half, half, slide)));
            }

            // Width is zero at both ends and full in the middle, so the slit comes to a point at
            // each end.
            line.widthCurve = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(0.5f, 1f), new Keyframe(1f, 0f));
            line.numCapVertices = 2;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.sharedMaterial = LegendKit.Energy(tone);

            // Colour, width, growth and lifetime are handed to DainnFade once the line is built.
            var fade = mark.AddComponent<DainnFade>();
            fade.Tone = tone * 2f;
            fade.Width = 0.07f * size;
            fade.Grow = 0.07f;
            fade.Life = 1.3f;
        }

        // <summary>Keeps a foe's blood-drop tally, making one only when there is something to count</summary>
        internal static void Tally(Character who, int count, int cap, float sealedUntil, Color tone, bool pulse = false)
        {
            if (who == null || who.IsDead())
            {
                return;
            }

            // A seal counts only while its end time is still ahead of the current time.
            bool seal = Time.time < sealedUntil;
            Tallies.TryGetValue(who, out DainnTally tally);

            if (tally == null)
            {
                // No tally is created for a foe with no drops and no seal; an existing tally is
                // still kept and updated even when the count falls to zero.
                if (count <= 0 && !seal)
                {
                    return;
                }

                var holder = new GameObject("MP_DainnTally");
                tally = holder.AddComponent<DainnTally>();
                tally.Who = who;
                holder.GetComponent<MeshRenderer>().sharedMaterial = LegendKit.Energy(tone);
                // There is one tally per foe, and this dictionary entry is what later calls find
                // and update.
                Tallies[who] = tally;
            }

            // These values are written on every call, for a new tally or an old one.
            tally.Count = count;
            tally.Cap = cap;
            tally.Tone = tone;
            tally.Sealed = seal;
            tally.SealedUntil = sealedUntil;

            if (pulse)
            {
                tally.Pulse();
            }
        }

        // <summary>Forgets a tally that knew itself has gone</summary>
        internal static void Dropped(Character who, DainnTally tally)
        {
            // The entry is removed only if it is still this very tally, so a late call for a
            // replaced tally cannot remove the tally that replaced it.
            if (who != null && Tallies.TryGetValue(who, out DainnTally held) && held == tally)
            {
                Tallies.Remove(who);
            }
        }

        // <summary>Seals the foe to their wielder for a while</summary>
        internal static DainnOath Oath(Player player, Character foe, Color tone, float life)
        {
            // A null player or foe gives null, and nothing is created.
            if (player == null || foe == null)
            {
                return null;
            }

            var holder = new GameObject("MP_DainnOath");
            var oath = holder.AddComponent<DainnOath>();
            oath.Holder = player;
            oath.Sworn = foe;
            oath.Tone = tone;
            // Until is an absolute Time.time value, so life is counted from this call.
            oath.Until = Time.time + life;
            holder.GetComponent<LineRenderer>().sharedMaterial = LegendKit.Energy(tone);
            return oath;
        }

        // <summary>A circle of motionless blood, where he held the drive</summary>
        internal static DainnField Field(Vector3 centre, float radius, Color tone)
        {
            // Unlike the other spawns, the field is made without consulting LegendFx.Allow().
            var holder = new GameObject("MP_DainnField") { transform = { position = centre } };
            var field = holder.AddComponent<DainnField>();
            field.Centre = centre;
            field.Radius = radius;
            field.Tone = tone;
            // Build runs last, after centre, radius and tone are in place.
            field.Build();
            return field;
        }

        // <summary>Blood set down and risen at once, where one kills</summary>
        internal static void Ring(Vector3 centre, float radius, Color tone, float time)
        {
            if (!LegendFx.Allow())
            {
                return;
            }

            var holder = new GameObject("MP_DainnRing");
            var ring = holder.AddComponent<DainnRing>();
            ring.Centre = centre;
            ring.Radius = radius;
            ring.Tone = tone;
            // The time value is passed on unchanged as Time0.
            ring.Time0 = time;
        }

        // <summary>Drops of the game's own blood, starting where the blade went by</summary>
        internal static void Spray(Vector3 at, Vector3 dir, Color tone, int many, float force)
        {
            if (!LegendFx.Allow())
            {
                return;
            }

            var holder = new GameObject("MP_DainnSpray");
            holder.transform.position = at;
            // A direction shorter than 0.1 is replaced by straight up, so LookRotation always
            // receives a usable vector.
            holder.transform.rotation = Quaternion.LookRotation(dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.up);
            var particles = FxCalm.Calm(holder.AddComponent<ParticleSystem>());
            // Unity does not allow a system's duration to change while it plays, so the system is
            // stopped and cleared before main is configured.
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = particles.main;
            main.loop = false;
            main.duration = 0.2f;
            main.playOnAwake = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.45f, 1.0f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.5f * force, 4.5f * force);
            main.startSize = new ParticleSystem.MinMaxCurve(0.035f, 0.09f);
            // Each drop's colour is picked between the tone and a dark red.
            main.startColor = new ParticleSystem.MinMaxGradient(tone, new Color(0.35f, 0.01f, 0.02f));
            main.gravityModifier = 1.4f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // The cap is kept between 4 and 80: many 10 allows 10 live drops, many 200 only 80.
            main.maxParticles = Mathf.Clamp(many, 4, 80);

            var emission = particles.emission;
            emission.enabled = true;
            // All drops come from a single burst at time zero, with no continuous rate.
            emission.rateOverTime = 0f;
            emission.SetBursts(
                new[] { new ParticleSystem.Burst(0f, (short)Mathf.Clamp(LegendFx.Many(many / 2, many), 2, 80)) });

            var shape = particles.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Cone;
            // A 38 degree cone from a 0.08 radius spreads the drops around dir.
            shape.angle = 38f;
            shape.radius = 0.08f;

            var sinking = particles.sizeOverLifetime;
            sinking.enabled = true;
            // Drops shrink to a fifth of their size as they age.
            sinking.size = new ParticleSystem.MinMaxCurve(
                1f,
                new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0.2f)));

            var renderer = holder.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Stretch;
            renderer.velocityScale = 0.05f;
            renderer.lengthScale = 1.4f;
            // Drops(tone) is called for each spray, so each spray gets its own tinted material.
            renderer.sharedMaterial = Drops(tone);

            particles.Play();
            LegendFx.Keep(holder, 2.2f);
        }

        // <summary>The soaked shadow of a body, holding that body's own shape</summary>
        internal static GameObject Shade(Character who, Color tone, out DainnShade shade)
        {
            shade = null;
            // Nothing is made for a null body or when LegendFx.Allow() is false; shade is null in
            // both cases.
            if (who == null || !LegendFx.Allow())
            {
                return null;
            }

            var own = new List<Renderer>(MostShadeParts);
            // The most detailed LOD level is preferred, so a body with LODs is copied once instead
            // of once per level.
            var lod = who.GetComponentInChildren<LODGroup>();
            if (lod != null)
            {
                var top = lod.GetLODs();
                if (top.Length > 0 && top[0].renderers is not null)
                {
                    foreach (var ours in top[0].renderers)
                    {
                        if (ours != null)
                        {
                            own.Add(ours);
                        }
                    }
                }
            }

            // Without a LODGroup, or with an empty first level, every active child renderer that
            // is skinned or a plain mesh is taken instead.
            if (own.Count == 0)
            {
                foreach (var ours in who.GetComponentsInChildren<Renderer>(false))
                {
                    if (ours is SkinnedMeshRenderer or MeshRenderer)
                    {
                        own.Add(ours);
                    }
                }
            }

            var from = who.transform.position;
            var anchor = new GameObject("MP_DainnShade");
            anchor.transform.position = from;
            // The anchor keeps only the body's yaw.
            anchor.transform.rotation = Quaternion.Euler(0f, who.transform.eulerAngles.y, 0f);

            shade = anchor.AddComponent<DainnShade>();
            shade.From = from;
            shade.Tone = tone;

            int parts = 0;
            int meshed = 0;
            foreach (var ours in own)
            {
                // Both caps are checked before a part is added, so the last part can carry the
                // total past 60000: 55000 counted plus a 10000-vertex part gives 65000, and then
                // the loop stops.
                if (parts >= MostShadeParts || meshed >= MostShadeVerts)
                {
                    break;
                }

                // Disabled renderers and objects named with the MP_ prefix are skipped, so effects
                // already hung on the body are not copied into its shade.
                if (ours == null || !ours.enabled || ours.gameObject.name.StartsWith("MP_", System.StringComparison.Ordinal))
                {
                    continue;
                }

                Mesh mesh = null;
                bool own_ = false;
                try
                {
                    if (ours is SkinnedMeshRenderer skinned && skinned.sharedMesh != null)
                    {
                        // A skinned body is baked into a new mesh holding its current pose; that
                        // mesh is created here, which own_ records.
                        mesh = new Mesh();
                        skinned.BakeMesh(mesh, true);
                        own_ = true;
                    }
                    else if (ours is MeshRenderer)
                    {
                        var filter = ours.GetComponent<MeshFilter>();
                        // A plain renderer's shared mesh is used as it is and is not created here.
                        mesh = filter != null ? filter.sharedMesh : null;
                    }
                }
                catch (System.Exception exc)
                {
                    LegendKit.Warn("a body would not hold its shape", exc);
                    // If baking throws after the mesh was created, that mesh is destroyed so it
                    // does not linger.
                    if (own_ && mesh != null)
                    {
                        Object.Destroy(mesh);
                    }

                    mesh = null;
                }

                // Missing or empty meshes are skipped and count toward neither cap.
                if (mesh == null || mesh.vertexCount == 0)
                {
                    continue;
                }

                var part = new GameObject("part");
                part.transform.SetParent(anchor.transform, false);
                // Each part takes the source renderer's world position and rotation at this
                // moment, so the shade stays where the body was.
                part.transform.position = ours.transform.position;
                part.transform.rotation = ours.transform.rotation;

                // A baked body is already scaled; only a bare mesh takes its renderer's scale
                if (!own_)
                {
                    part.transform.localScale = ours.transform.lossyScale;
                }

                part.AddComponent<MeshFilter>().sharedMesh = mesh;
                var draw = part.AddComponent<MeshRenderer>();
                var material = LegendKit.Energy(tone);
                material.name = "MP_DainnShadeSkin";

                // Every submesh slot gets the same material, with at least one slot even when
                // subMeshCount is zero.
                var slots = new Material[Mathf.Max(1, mesh.subMeshCount)];
                for (int s = 0; s < slots.Length; s++)
                {
                    slots[s] = material;
                }

                draw.sharedMaterials = slots;
                draw.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                draw.receiveShadows = false;
                // A baked mesh is handed to the shade with its material; a shared mesh goes as
                // null because it belongs to the body.
                shade.Own(own_ ? mesh : null, material);

                parts++;
                meshed += mesh.vertexCount;
            }

            // If no part was made, the empty anchor is destroyed and both the result and shade are
            // null.
            if (parts == 0)
            {
                Object.Destroy(anchor);
                shade = null;
                return null;
            }

            return anchor;
        }

        // <summary>The game's own emission, in his, down his own blade</summary>
        internal static void Scrapes(Player player, Color lit, float strength)
        {
            var worn = Worn(player);
            if (worn == null)
            {
                // With nothing in hand, the cached blade is dropped, so the next blade rebuilds
                // the renderer list.
                _litOn = null;
                return;
            }

            // For the same blade and a strength within 0.02 of the last one drawn, nothing is
            // redrawn; after Forget this check always fails because _litOn is null.
            if (worn == _litOn && Mathf.Abs(strength - _litAt) < 0.02f)
            {
                return;
            }

            if (worn != _litOn)
            {
                // The renderer list is rebuilt only when the blade changes, and it includes
                // inactive children.
                Glowing.Clear();
                foreach (var ours in worn.GetComponentsInChildren<Renderer>(true))
                {
                    // Particle, trail and line renderers are left out, so effects on the blade
                    // keep their own colour.
                    if (ours == null || ours is ParticleSystemRenderer or TrailRenderer or LineRenderer)
                    {
                        continue;
                    }

                    string named = ours.gameObject.name;
                    // The object named sash and any renderer named with the MP_RarityShell prefix
                    // are excluded as well.
                    if (named is "sash" || named.StartsWith("MP_RarityShell", System.StringComparison.Ordinal))
                    {
                        continue;
                    }

                    var material = ours.sharedMaterial;
                    // Only renderers whose shared material has an emission colour are kept.
                    if (material != null && material.HasProperty(Emission))
                    {
                        Glowing.Add(ours);
                    }
                }
            }

            _litOn = worn;
            _litAt = strength;
            _block ??= new MaterialPropertyBlock();
            // Strength scales the colour by 3.2, and a negative strength counts as zero: strength
            // 0.5 gives lit times 1.6.
            var set = lit * (3.2f * Mathf.Max(0f, strength));

            foreach (var ours in Glowing)
            {
                if (ours == null)
                {
                    continue;
                }

                // The renderer's current block is read first so its other overrides survive; a
                // property block changes only this renderer and leaves the shared material as it
                // is.
                ours.GetPropertyBlock(_block);
                _block.SetColor(Emission, FxCalm.Emit(set, ours.sharedMaterial, -1));
                ours.SetPropertyBlock(_block);
            }
        }

        // <summary>What is drawn in Dainsleif's hand, wherever that is, whatever name the game gives it</summary>
        private static GameObject Worn(Player player)
        {
            // Returns null when there is no player, no accessor, or no VisEquipment.
            if (player == null || RightInstance is null)
            {
                return null;
            }

            var vis = player.GetVisEquipment();
            return vis != null ? RightInstance(vis) : null;
        }

        // <summary>
        // Dainsleif, starting to drink, while the drive runs
        // </summary>
        internal static void Drip(Player player, Color tone, float grown)
        {
            var worn = Worn(player);
            if (worn == null)
            {
                // With no blade, both caches clear so the next blade is searched afresh.
                _drip = null;
                _dripOn = null;
                return;
            }

            if (worn != _dripOn)
            {
                // The blade is recorded before the search, so a blade without the mark is searched
                // once and then left without a drip.
                _dripOn = worn;
                _drip = null;

                Transform mark = null;
                // The mark is found by exact name across every child, inactive ones included.
                foreach (var hosts in worn.GetComponentsInChildren<Transform>(true))
                {
                    if (hosts.name == DripMark)
                    {
                        mark = hosts;
                        break;
                    }
                }

                if (mark == null)
                {
                    return;
                }

                // A drip already under the mark is reused, so switching back to the same blade
                // does not add a second one.
                var own = mark.Find(DripName);
                _drip = own != null ? own.GetComponent<ParticleSystem>() : MakeDrip(mark, tone, worn.layer);
            }

            if (_drip == null)
            {
                return;
            }

            var emission = _drip.emission;
            // Below 0.15 there is no drip; above it, the rate rises linearly from 0.2 to 2.2 drops
            // per second: grown 0.575 gives 1.2, grown 1 gives 2.2.
            float rate = grown < 0.15f ? 0f : Mathf.Lerp(0.2f, 2.2f, Mathf.Clamp01((grown - 0.15f) / 0.85f));
            emission.rateOverTime = rate;
        }

        // <summary>
        // The one place a drop of his blood forms
        // </summary>
        private static ParticleSystem MakeDrip(Transform mark, Color tone, int layer)
        {
            var holder = new GameObject(DripName);
            holder.transform.SetParent(mark, false);
            holder.transform.localPosition = Vector3.zero;
            holder.transform.localRotation = Quaternion.identity;
            // The drip takes the blade's layer, so it is drawn along with the blade.
            holder.layer = layer;

            var particles = FxCalm.Calm(holder.AddComponent<ParticleSystem>());
            // The system is stopped before it is configured, since its duration cannot change
            // while it plays.
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = particles.main;
            main.loop = true;
            main.duration = 5f;
            main.playOnAwake = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.9f, 1.3f);
            // Drops start still and fall only under gravity.
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.012f, 0.02f);
            main.startColor = new ParticleSystem.MinMaxGradient(tone, new Color(0.4f, 0.01f, 0.02f));
            main.gravityModifier = 0.9f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // At most 12 drops exist at once.
            main.maxParticles = 12;

            var emission = particles.emission;
            emission.enabled = true;
            // The rate starts at zero, and Drip sets the real rate on each call.
            emission.rateOverTime = 0f;

            var shape = particles.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.003f;

            var renderer = holder.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Stretch;
            renderer.velocityScale = 0.04f;
            renderer.lengthScale = 2.2f;
            renderer.sharedMaterial = Drops(tone);

            particles.Play();
            return particles;
        }

        // <summary>Lets go of every blade and every blood drop</summary>
        internal static void Forget()
        {
            _litOn = null;
            // Setting -1 together with the null blade makes the next Scrapes call redraw.
            _litAt = -1f;
            Glowing.Clear();
            _drip = null;
            _dripOn = null;

            // The loop runs over a copy of the values, so any change to Tallies while tallies are
            // being destroyed cannot disturb it.
            foreach (var tally in new List<DainnTally>(Tallies.Values))
            {
                if (tally != null)
                {
                    Object.Destroy(tally.gameObject);
                }
            }

            // The dictionary is emptied outright, so entries whose tallies were already gone are
            // removed too.
            Tallies.Clear();
        }

        // <summary>How the worn blade is held in the hand</summary>
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightInstance = SafeAccess.FieldRef<VisEquipment, GameObject>("m_rightItemInstance");

        // <summary>The game's own emission colour</summary>
        private static readonly int Emission = Shader.PropertyToID("_EmissionColor");

        // <summary>Every foe with drops still standing on them</summary>
        private static readonly Dictionary<Character, DainnTally> Tallies = new();

        // <summary>The game's own materials on the blade, found once each wearing</summary>
        private static readonly List<Renderer> Glowing = new(8);

        // <summary>How far along the black was last drawn</summary>
        private static float _litAt = -1f;
    }

    // <summary>
    // A wound left on a foe, cutting his healing for as long as it stands
    // </summary>
    internal sealed class DainnWound : StatusEffect
    {
        // <summary>How this wound is found again later</summary>
        internal const string Key = "MP_DainnWound";

        // <summary>Blood drunk from a wound already there</summary>
        internal const int Open = 1;

        // <summary>That wound healed and spent</summary>
        internal const int Spend = 2;

        // <summary>The pact broken: he says when he may close again</summary>
        internal const int Seal = 3;

        // <summary>The one instance of this wound</summary>
        private static DainnWound _made;

        // <summary>Whether this wound has been added to the game</summary>
        private static bool _added;

        // <summary>How broken he is: less healing while he stands</summary>
        internal int Stacks;

        // <summary>
        // He may not close before this, however much healing arrives
        // </summary>
        internal float SealedUntil;

        /// <summary>Whether the land is sealed against him</summary>
        internal bool Sealed => Time.time < SealedUntil;

        // <summary>How much of his healing actually reaches him</summary>
        internal float Healing => Sealed ? 0f : Mathf.Clamp01(1f - (Stacks * Mathf.Max(0f, CutEach)));

        // <summary>Whether this wound still holds</summary>
        internal bool Closed => Stacks > 0 || Sealed;

        // <summary>Makes the one instance and adds it to the game</summary>
        internal static void Register()
        {
            if (_made == null)
            {
                // The instance is made once and reused, as a hidden effect with m_ttl 0.
                _made = ScriptableObject.CreateInstance<DainnWound>();
                _made.name = Key;
                _made.m_name = Key;
                _made.m_ttl = 0f;
                _made.m_hidden = true;
            }

            // The instance is re-added to ObjectDB whenever it is missing there, so a later
            // Register call puts it back into a rebuilt list.
            if (ObjectDB.instance != null && ObjectDB.instance.m_StatusEffects != null && !ObjectDB.instance.m_StatusEffects.Contains(_made))
            {
                ObjectDB.instance.m_StatusEffects.Add(_made);
            }

            // The ItemManager registration runs only once, whether or not it succeeds.
            if (_added)
            {
                return;
            }

            _added = true;
            if (!ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(_made, false)))
            {
                Plugin.Log.LogWarning("Supporter legendaries: MP_DainnWound could not be added, so Dainsleif's wounds close like any other. Everything else is unaffected.");
            }
        }

        // <summary>Only on a foe, never a player</summary>
        public override bool CanAdd(Character character) => character != null && !character.IsPlayer();

        // <summary>Opened, healed, or sealed, the level deciding which</summary>
        public override void SetLevel(int itemLevel, float skillLevel)
        {
            switch (itemLevel)
            {
                case Open:
                    // Open adds one stack, capped at skillLevel rounded with a floor of 1, so at a
                    // cap of 5 a sixth Open leaves 5. With CutEach at 0.08, three stacks give
                    // Healing 1 - 0.24 = 0.76, and thirteen or more give 0.
                    Stacks = Mathf.Min(Stacks + 1, Mathf.Max(1, Mathf.RoundToInt(skillLevel)));
                    break;
                case Spend:
                    // Spend clears every stack, but a seal still running keeps the wound alive,
                    // since IsDone needs both no stacks and no seal.
                    Stacks = 0;
                    break;
                case Seal:
                    // A seal only ever extends: a wound sealed 30 seconds ahead ignores a new 10
                    // second seal. The length is clamped to 0..120 seconds, and Healing stays 0
                    // while sealed.
                    SealedUntil = Mathf.Max(SealedUntil, Time.time + Mathf.Clamp(skillLevel, 0f, 120f));
                    break;
            }
        }

        // <summary>Ends once nothing is owed and nothing is sealed</summary>
        public override bool IsDone() => !Closed;

        // <summary>Reads the wound off a foe</summary>
        internal static DainnWound On(Character who) =>
            who != null ? who.GetSEMan()?.GetStatusEffect(Hash) as DainnWound : null;

        // <summary>
        // Places one wound level on a foe; a dead or lost one holds nothing
        // </summary>
        internal static void Send(Character who, int what, float value)
        {
            // A null character, a player or a dead foe is turned away before anything reaches a
            // status manager.
            if (who == null || who.IsPlayer() || who.IsDead())
            {
                return;
            }

            // what should be Open, Spend or Seal, the only levels SetLevel acts on; the
            // null-conditional skips a foe without a status manager.
            who.GetSEMan()?.AddStatusEffect(Hash, true, what, value);
        }

        // <summary>Its registration hash, found once</summary>
        internal static readonly int Hash = Key.GetStableHashCode();

        // <summary>How much healing a single wound subtracts</summary>
        internal static float CutEach = 0.08f;

    }
}
