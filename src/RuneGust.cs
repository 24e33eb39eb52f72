/*
 * Drives the Vindbelgr gust: each burner's RuneGustState.Step runs three timers. Once a second
 * Feeds scans a 3 m sphere for parts and pieces and turns them into a bit mask, which is kept in
 * Mask and written to the ZDO key MP_rd_gust. Every 0.25 s Shove pushes foes in the stream and
 * kicks loose bodies and items that this client owns or claims. Every 0.5 s, when the mask carries
 * something, Carry sends a water spray and one burst for each fed element. Separately,
 * RuneGustState.Show builds, tints, starts and stops the particle wind and plays the sound. The
 * collider, character and body-id buffers are static and shared by all gusts.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    // Vindbelgr's body: a long push along the direction it is given, and what it
    // carries along with it.
    internal static class RuneGust
    {
        /// <summary>
        /// Synced setting; On also needs RuneFan.On and a non-null setting.
        /// </summary>
        internal static Synced<bool> Enabled;

        // A voice that is already in the game, played softly every few seconds.
        internal const string Sound = "sfx_frozenking_frozentwirl_wind";

        /// <summary>
        /// Zero means not looked up yet; each mask is built on first use and cached.
        /// </summary>
        private static int _bodyMask, _feedMask;
        private static Material _windMaterial;
        private static bool _lookedForMaterial;

        /// <summary>
        /// Tallies that are only ever increased here.
        /// </summary>
        internal static int Ticks, Shoved, Spared, Items, Bodies, Carried, Sounds;

        internal static bool On { get { return RuneFan.On && Enabled != null && Enabled.Value; } }

        // Near enough to hear or see it: a dedicated server watches nothing.
        internal static bool Watched(Vector3 at)
        {
            // A dedicated server or a missing local player counts as not watched; the distance
            // test itself lives in RuneGustMath.Watched.
            if (ZNet.instance == null || ZNet.instance.IsDedicated()) return false;
            Player you = Player.m_localPlayer;
            return you != null && RuneGustMath.Watched(Vector3.Distance(you.transform.position, at));
        }

        private static int BodyMask()
        {
            if (_bodyMask == 0) _bodyMask = LayerMask.GetMask("item", "vehicle", "Default", "Default_small");
            return _bodyMask;
        }

        private static int FeedMask()
        {
            // Includes piece layers, and Feeds queries it with triggers included, so non-solid
            // pieces are found too.
            if (_feedMask == 0) _feedMask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "Default_small", "vehicle");
            return _feedMask;
        }

        // What feeds it: the parts and pieces close beside it.
        internal static int Feeds(int kinds, Vector3 at, Transform self)
        {
            // The starting mask comes from the kinds passed in, which Step reads from the ZDO key
            // MP_rd_kind.
            int mask = RuneGustMath.Feeds(kinds);
            // The shared 64-slot buffer caps how many colliders one scan sees; any beyond that are
            // not returned.
            int found = Physics.OverlapSphereNonAlloc(at, 3f, Hits, FeedMask(), QueryTriggerInteraction.Collide);
            for (int i = 0; i < found; i++)
            {
                Collider hit = Hits[i];
                // Each slot is cleared as it is read, so the shared buffer keeps no stale
                // colliders.
                Hits[i] = null;
                if (hit == null) continue;
                // Colliders under the burner's own transform are skipped, so it does not feed
                // itself.
                if (self != null && hit.transform.IsChildOf(self)) continue;

                ContraptionPart part = hit.GetComponentInParent<ContraptionPart>();
                if (part != null)
                {
                    mask |= RuneGustMath.Bit(part.Kind);
                    continue;
                }

                // Vatnsmunnr carries its sprays on the piece itself: no part, no Kind.
                if (hit.GetComponentInParent<VatnsmunnrPost>() != null) { mask |= 16; continue; }

                // A piece, not a part: the prefab's own name tells what it is.
                Piece piece = hit.GetComponentInParent<Piece>();
                // A piece whose name is not a known kind adds whatever bit RuneGustMath.Bit gives
                // for that kind.
                if (piece != null) mask |= RuneGustMath.Bit(ContraptionMath.KindOf(Utils.GetPrefabName(piece.gameObject)));
            }
            // RuneGustMath.Allowed gets the raw mask together with the emit and water switches.
            return RuneGustMath.Allowed(mask, RuneEmit.On, RuneArms.WaterOn);
        }

        // The shove: enemies in the stream are pushed, loose bodies and items are
        // kicked along.
        internal static int Shove(Vector3 from, Vector3 dir, Transform self)
        {
            Ticks++;
            float strength = RuneDevices.Strength;
            float cap = RuneDevices.Cap;

            // The query sphere is centred 4 m ahead with a 5.5 m radius, so it reaches from 1.5 m
            // behind the mouth to 9.5 m ahead; InGust then narrows it to the stream.
            Vector3 centre = from + dir * 4f;
            float reach = 5.5f;

            Vector3 horizontal = new Vector3(dir.x, 0f, dir.z);
            // The hit direction is flattened to the ground; a stream pointing almost straight up
            // or down, with a flat length squared of 0.0001 or less, keeps its full direction.
            Vector3 horizontalDir = horizontal.sqrMagnitude > 0.0001f ? horizontal.normalized : dir;

            Player you = Player.m_localPlayer;
            int pushing = 0;

            // The shared list is cleared before it is filled and again after use.
            Near.Clear();
            Character.GetCharactersInRange(centre, reach, Near);
            foreach (Character victim in Near)
            {
                if (victim == null || victim.IsDead()) continue;

                Vector3 to = victim.GetCenterPoint() - from;
                if (!RuneGustMath.InGust(dir.x, dir.y, dir.z, to.x, to.y, to.z)) continue;

                // A character that is not an enemy is left alone - walking into a
                // Vindbelgr's stream is not a weapon.
                if (victim.IsPlayer() || !LegendPowers.Foe(you, victim)) { Spared++; continue; }

                Rigidbody body = victim.GetComponent<Rigidbody>();
                HitData hit = new HitData();
                hit.m_point = victim.GetCenterPoint();
                hit.m_dir = horizontalDir;
                // The push falls out of the distance along the stream, the gust strength, the
                // rigidbody's mass (0 if there is none) and the cap; the hit carries only a point,
                // a direction and this push force.
                hit.m_pushForce = RuneGustMath.PushFor(Vector3.Dot(to, dir), strength, body != null ? body.mass : 0f, cap);
                victim.Damage(hit);
                Shoved++;
                pushing++;
            }
            Near.Clear();

            // Only the owner moves a body; a loose item is claimed first.
            Seen.Clear();
            // The stream tilted upward: for a flat stream (1, 0, 0) this gives about (0.958,
            // 0.287, 0).
            Vector3 lift = (dir + Vector3.up * 0.3f).normalized;
            // Triggers are ignored here. A body with several colliders turns up more than once,
            // and Seen lets only its first collider through.
            int nearby = Physics.OverlapSphereNonAlloc(centre, reach, Hits, BodyMask(), QueryTriggerInteraction.Ignore);
            for (int i = 0; i < nearby; i++)
            {
                Collider hit = Hits[i];
                Hits[i] = null;
                Rigidbody body = hit != null ? hit.attachedRigidbody : null;
                if (body == null || body.isKinematic || !Seen.Add(body.GetInstanceID())) continue;
                if (self != null && body.transform.IsChildOf(self)) continue;

                // A character's own rigidbody: characters were pushed above.
                if (body.GetComponent<Character>() != null) continue;

                Vector3 fromTo = body.worldCenterOfMass - from;
                if (!RuneGustMath.InGust(dir.x, dir.y, dir.z, fromTo.x, fromTo.y, fromTo.z)) continue;

                ZNetView zdo = body.GetComponent<ZNetView>();
                ItemDrop item = body.GetComponent<ItemDrop>();
                if (zdo == null || !zdo.IsValid()) continue;
                // A body owned elsewhere is left alone unless it is an item; items are claimed and
                // pushed in the same call.
                if (!zdo.IsOwner() && item == null) continue;
                if (!zdo.IsOwner()) zdo.ClaimOwnership();

                // Despite its name, this holds the body's distance along the stream, not a speed;
                // ahead is its current speed along the stream.
                float velocity = Vector3.Dot(fromTo, dir);
                float ahead = Vector3.Dot(body.linearVelocity, dir);

                if (item != null)
                {
                    float kick = RuneGustMath.ItemKickFor(velocity, strength, ahead, cap);
                    // A kick of zero or less skips the item without counting it.
                    if (kick <= 0f) continue;
                    body.WakeUp();
                    // A change of speed, not a force: the same speed whatever the
                    // item weighs.
                    body.AddForce(lift * kick, ForceMode.VelocityChange);
                    Items++;
                    pushing++;
                }
                else
                {
                    // Any other loose body is pushed along the stream, not lifted.
                    float kick = RuneGustMath.BodyKickFor(velocity, strength, body.mass, ahead, cap);
                    if (kick <= 0f) continue;
                    body.WakeUp();
                    // Unlike items, other bodies go straight along the stream, and BodyKickFor
                    // also takes their mass.
                    body.AddForce(dir * kick, ForceMode.VelocityChange);
                    Bodies++;
                    pushing++;
                }
            }
            Seen.Clear();

            return pushing;
        }

        // Carried through the gusting mouth: water as a spray, and each element
        // it is fed as a burst.
        internal static int Carry(int mask, Vector3 from, Vector3 dir, Transform self, HashSet<int> doused)
        {
            // Steam needs both the water bit and water switched on; hot also needs
            // RuneGustMath.Quenched to hold for the mask.
            bool steam = RuneGustMath.Has(mask, 16) && RuneArms.WaterOn;
            bool hot = steam && RuneGustMath.Quenched(mask);
            int made = 0;

            // Counts every call, even one that makes nothing.
            Carried++;

            // The Doused set belongs to the gust's state and lasts until Rest clears it.
            if (steam) made += RuneWater.Spray(from, RuneWater.Stream(dir), doused);

            // With emits off, only the spray is made and counted.
            if (!RuneEmit.On) return made;

            foreach (int element in RuneGustMath.Elements)
            {
                if (!RuneGustMath.Has(mask, RuneGustMath.Bit(element))) continue;
                // One burst for each element whose bit is set, with a reach that depends on
                // whether steam is present.
                made += RuneEmit.Burst(element, from, dir, true, steam, hot, self, null, RuneGustMath.ElementReach(element, steam));
            }
            return made;
        }

        // Smoke's own colour, tinted by what the gust carries.
        internal static Color Tint(int mask)
        {
            Color smoke = new Color(0.86f, 0.9f, 0.93f, 0.14f);

            // Fire together with water shows as near-white steam before any element is considered.
            if (RuneGustMath.Has(mask, 16) && RuneGustMath.Has(mask, 1)) return new Color(0.95f, 0.95f, 0.95f, 0.20f);

            // The first element in the Elements order whose bit is set wins: 55% of the way from
            // smoke to its colour, alpha 0.17.
            foreach (int element in RuneGustMath.Elements)
            {
                if (!RuneGustMath.Has(mask, RuneGustMath.Bit(element))) continue;
                Color colour = Color.Lerp(smoke, RuneEmit.Colour(element), 0.55f);
                colour.a = 0.17f;
                return colour;
            }
            if (RuneGustMath.Has(mask, 16)) return new Color(0.75f, 0.88f, 1f, 0.17f);
            return smoke;
        }

        internal static Color Glow(int mask)
        {
            // Unlike Tint there is no steam case; water alone gives pale blue, and an empty mask
            // gives orange.
            foreach (int element in RuneGustMath.Elements)
            {
                if (RuneGustMath.Has(mask, RuneGustMath.Bit(element))) return RuneEmit.Colour(element);
            }
            if (RuneGustMath.Has(mask, 16)) return new Color(0.75f, 0.9f, 1f);
            return new Color(1f, 0.62f, 0.3f);
        }

        internal static string Words(int mask)
        {
            // Fire together with water becomes the one steam word; the rest follow in a fixed
            // order, comma-separated, and an empty mask gives an empty string.
            string text = "";
            if (RuneGustMath.Has(mask, 1) && RuneGustMath.Has(mask, 16))
                text = Add(text, Loc.T("rune_gust_steam"));
            else
            {
                if (RuneGustMath.Has(mask, 1)) text = Add(text, Loc.T("rune_gust_fire"));
                if (RuneGustMath.Has(mask, 16)) text = Add(text, Loc.T("rune_gust_water"));
            }
            if (RuneGustMath.Has(mask, 2)) text = Add(text, Loc.T("rune_gust_frost"));
            if (RuneGustMath.Has(mask, 4)) text = Add(text, Loc.T("rune_gust_shock"));
            if (RuneGustMath.Has(mask, 8)) text = Add(text, Loc.T("rune_gust_light"));
            return text;
        }

        private static string Add(string text, string word)
        {
            return text.Length == 0 ? word : text + ", " + word;
        }

        // Smoke looks the game ships, tried in order for the wind's material.
        private static readonly string[] Looks = new[] { "fx_FoodSteam", "vfx_Smoke", "vfx_FireAddFuel" };

        /// <summary>
        /// Shared scratch space: Feeds and Shove both fill Hits and empty it before returning.
        /// </summary>
        private static readonly List<Character> Near = new List<Character>();
        private static readonly Collider[] Hits = new Collider[64];
        private static readonly HashSet<int> Seen = new HashSet<int>();

        internal static ParticleSystem Wind(Transform mouth)
        {
            // No wind is built without a graphics device.
            if (mouth == null || GUIManager.IsHeadless()) return null;

            GameObject go = new GameObject("MP_GustWind");
            go.transform.SetParent(mouth, false);
            go.transform.localPosition = Vector3.zero;
            // Turned half round about its vertical axis, so the emitting cone points against the
            // mouth's forward axis.
            go.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);

            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared while it is set up; with playOnAwake off, it starts only when
            // RuneGustState.Show calls Play.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.playOnAwake = false;
            main.loop = true;
            main.duration = 1f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.7f, 1.05f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(6f, 8.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.35f, 0.75f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            // Plain smoke until Show tints it for a mask.
            main.startColor = Tint(0);
            main.maxParticles = 40;
            // World space leaves the puffs behind as the mouth moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = 0f;

            var emission = ps.emission;
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(18f);

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 16f;
            shape.radius = 0.2f;

            var growth = ps.sizeOverLifetime;
            growth.enabled = true;
            // Each puff grows from 0.6 to 2.4 times its start size over its life.
            growth.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 2.4f));

            var fade = ps.colorOverLifetime;
            fade.enabled = true;
            var ramp = new Gradient();
            // Alpha rises to full a quarter of the way through a puff's life and falls to zero by
            // its end; the colour keys are white, so the start colour decides the hue.
            ramp.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) }, new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.25f), new GradientAlphaKey(0f, 1f) });
            fade.color = new ParticleSystem.MinMaxGradient(ramp);

            ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
            if (renderer != null)
            {
                renderer.renderMode = ParticleSystemRenderMode.Billboard;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                Material look = WindMaterial();
                if (look != null) renderer.sharedMaterial = look;
            }
            return ps;
        }

        /// <summary>
        /// Records which look was used: a prefab name from Looks, "soft" for the made texture, or
        /// empty before any lookup or when none was found.
        /// </summary>
        internal static string WindLook = "";

        // The first look the game has that one can be made of, else the first plain
        // shader there is with a soft disc on it. Without either, a billboard
        // draws a white square.
        private static Material WindMaterial()
        {
            // The search runs once and its result is cached, null included; if ZNetScene is not up
            // on that first call, no game look is found and the plain shader is used from then on.
            if (_lookedForMaterial) return _windMaterial;
            _lookedForMaterial = true;

            foreach (string name in Looks)
            {
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
                ParticleSystemRenderer renderer = prefab != null ? prefab.GetComponentInChildren<ParticleSystemRenderer>(true) : null;
                if (renderer != null && renderer.sharedMaterial != null)
                {
                    // A copy, so the game's own material is left unchanged.
                    _windMaterial = new Material(renderer.sharedMaterial);
                    WindLook = name;
                    return _windMaterial;
                }
            }

            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Particles/Standard Unlit");
            if (shader == null) { Plugin.Log.LogWarning("The Vindbelgr gust found no smoke look and no plain shader, so its wind is not drawn. Said once."); return null; }

            _windMaterial = new Material(shader);
            _windMaterial.mainTexture = Soft();
            WindLook = "soft";
            return _windMaterial;
        }

        // A white disc with its alpha in it, made here so the sprite is alike on
        // every client.
        private static Texture2D Soft()
        {
            // 32 by 32 with centre 15.5; alpha is (1 - r) squared, where r is the distance divided
            // by 15.5. Pixel (15, 15) lies about 0.71 from the centre, so r is 0.046 and alpha is
            // 0.91; edges and corners reach r of 1 or more, so their alpha is 0.
            const int size = 32;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            float centre = (size - 1) * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float r = Mathf.Sqrt((x - centre) * (x - centre) + (y - centre) * (y - centre)) / centre;
                    float a = Mathf.Clamp01(1f - r);
                    texture.SetPixel(x, y, new Color(1f, 1f, 1f, a * a));
                }
            }
            texture.Apply();
            // Clamp keeps the disc edge from bleeding in from the opposite side.
            texture.wrapMode = TextureWrapMode.Clamp;
            return texture;
        }

        internal static void Hear(Vector3 at)
        {
            Player you = Player.m_localPlayer;
            // Only within 40 m of the local player, and only if the sound prefab exists; played at
            // volume 0.35.
            if (you == null || Vector3.Distance(you.transform.position, at) > 40f) return;
            if (LivingWater.Prefab(Sound) == null) return;
            Sounds++;
            LivingWater.Sound(Sound, at, 0.35f);
        }
    }

    // One burner's gust state.
    internal sealed class RuneGustState
    {
        /// <summary>
        /// The feed mask from the last scan, and the one Carry uses.
        /// </summary>
        internal int Mask;
        internal ParticleSystem Wind;

        /// <summary>
        /// Times in Time.time seconds; at zero each timer is due on the first Step.
        /// </summary>
        private float _nextFeed, _nextPush, _nextPower, _nextSound;
        private bool _shown;

        // The tint last given out, so a long gust does not restyle its cloud every
        // time just to make the same colour.
        internal int ShownMask = -1;

        // What this gust has already doused.
        internal readonly HashSet<int> Doused = new HashSet<int>();

        /// <summary>
        /// Runs feed, then shove, then carry, so a carry uses the mask found in the same step.
        /// </summary>
        internal void Step(ZDO zdo, Vector3 from, Vector3 way, Transform self)
        {
            float now = Time.time;

            if (RuneGustMath.Due(now, _nextFeed))
            {
                _nextFeed = now + 1f;
                int mask = RuneGust.Feeds(zdo.GetInt("MP_rd_kind"), from, self);
                // The ZDO is written only when the mask changed or the stored value differs from
                // it.
                if (mask != Mask || zdo.GetInt("MP_rd_gust") != mask) { Mask = mask; zdo.Set("MP_rd_gust", mask); }
            }

            if (RuneGustMath.Due(now, _nextPush))
            {
                _nextPush = now + 0.25f;
                RuneGust.Shove(from, way, self);
            }

            // The carry timer only advances while the mask carries something.
            if (RuneGustMath.Carries(Mask) && RuneGustMath.Due(now, _nextPower))
            {
                _nextPower = now + 0.5f;
                RuneGust.Carry(Mask, from, way, self, Doused);
            }
        }

        /// <summary>
        /// Clearing _nextFeed makes the next Step scan at once; the ZDO is written only if the
        /// local mask was nonzero, and the doused set empties so a later gust can douse again.
        /// </summary>
        internal void Rest(ZDO zdo)
        {
            _nextFeed = 0f;
            if (Mask != 0) { Mask = 0; zdo.Set("MP_rd_gust", 0); }
            if (Doused.Count > 0) Doused.Clear();
        }

        internal void Show(Transform mouth, bool gusting, int mask)
        {
            // The wind is made on the mouth it blows from, and made again if the
            // mouth changed.
            if (gusting)
            {
                // A new system also resets ShownMask and _shown, so it gets tinted and started
                // below.
                if (Wind == null || Wind.transform.parent != mouth)
                {
                    if (Wind != null) UnityEngine.Object.Destroy(Wind.gameObject);
                    Wind = RuneGust.Wind(mouth);
                    ShownMask = -1;
                    _shown = false;
                }
            }
            // Not gusting and never built: nothing to show or stop.
            if (Wind == null) return;

            // The colour of what it is carrying.
            if (gusting && mask != ShownMask)
            {
                ShownMask = mask;
                var main = Wind.main;
                main.startColor = RuneGust.Tint(mask);
            }

            // Play and stop are only called on a change; stopping ends emission but lets puffs in
            // flight fade out.
            if (gusting != _shown)
            {
                _shown = gusting;
                if (gusting) Wind.Play(true);
                else Wind.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }

            float now = Time.time;
            // While gusting, the sound repeats at most every 2.5 s.
            if (gusting && mouth != null && RuneGustMath.Due(now, _nextSound))
            {
                _nextSound = now + 2.5f;
                RuneGust.Hear(mouth.position);
            }
        }
    }
}
