/*
 * Hooks the glove legendaries' powers into the local player's controls, updates and damage through
 * Harmony patches. The SetControls prefix takes over the secondary attack, leaping in the air or
 * holding the torrent on the ground, and mutes the primary while the sphere gathers or the torrent
 * pours. The Update postfix ticks both powers and records the live ones in _gathering and
 * _pouring; Drop and Dry end them. Melee hits set off the rune flurry, blows taken feed the
 * sphere, and attack triggers loose the bolt. Shared helpers build tinted projectile clones, the
 * network sphere and hand orbs, and strike or sweep foes with _quiet raised so those strikes never
 * count as melee hits.
 */
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Marks the class so Harmony picks up the method-level patches below.
    /// </summary>
    [HarmonyPatch]
    internal static class MagicGloves
    {
        /// <summary>
        /// Suffixes for the tail argument of Clone and Sphere, which join it to legend.Prefab; a
        /// legend prefab named P with BoltTail gives P_Bolt.
        /// </summary>
        internal const string BoltTail = "_Bolt";
        internal const string TorrentTail = "_Torrent";
        internal const string OrbTail = "_Orb";
        internal const string BombTail = "_Bomb";
        /// <summary>
        /// Name of the child object Dress hangs its particles and lamp under.
        /// </summary>
        internal const string SphereName = "MP_GloveSphere";
        /// <summary>
        /// HandOrb gives this name to the cached template and to every copy it returns.
        /// </summary>
        internal const string OrbName = "MP_Legend_TorrentOrb";

        /// <summary>
        /// Layer masks built lazily on first use; zero means not built yet.
        /// </summary>
        private static int _solid;
        private static int _body;
        /// <summary>
        /// True only while Strike runs; Weigh reads it to keep the gloves' own strikes from
        /// counting as melee hits.
        /// </summary>
        private static bool _quiet;
        /// <summary>
        /// The attack that last set off the rune flurry, so one attack landing on several foes
        /// triggers it once.
        /// </summary>
        private static Attack _lastLanded;
        /// <summary>
        /// The sphere power currently gathering; set by Tick, cleared by Drop or when Shaken sees
        /// gathering end.
        /// </summary>
        private static Ginnungagap _gathering;
        /// <summary>
        /// The torrent currently pouring; set by Tick and stopped by Dry.
        /// </summary>
        private static ElivagarTorrent _pouring;

        internal static bool Quiet
        {
            get { return _quiet; }
        }

        /// <summary>
        /// Effect prefabs Glow searches in this order for a particle material to copy.
        /// </summary>
        private static readonly string[] Glows =
        {
            "fx_goblinking_nova",
            "fx_lightningstaff_charge",
            "fx_Fader_Roar",
            "fx_chainlightning_spread"
        };
        /// <summary>
        /// Colour properties Tint and Glow recolour wherever a material has them.
        /// </summary>
        private static readonly string[] Tones = { "_Color", "_TintColor", "_EmissionColor", "_AddColor" };
        /// <summary>
        /// Accessor for Humanoid's private m_currentAttack; Landed checks it for null before
        /// calling it.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack =
            SafeAccess.FieldRef<Humanoid, Attack>("m_currentAttack");
        /// <summary>
        /// Shared buffer for the capsule overlap in Sweep; colliders beyond 128 are not seen.
        /// </summary>
        private static readonly Collider[] Near = new Collider[128];
        /// <summary>
        /// A creature with several colliders is added once, so Sweep strikes it once.
        /// </summary>
        private static readonly HashSet<Character> Swept = new HashSet<Character>();
        /// <summary>
        /// Reused by Look for GetComponentsInChildren and cleared after each use.
        /// </summary>
        private static readonly List<Aoe> Areas = new List<Aoe>(4);
        private static readonly List<Projectile> Shots = new List<Projectile>(4);
        /// <summary>
        /// Inactive template orbs per tint, built once and copied by HandOrb.
        /// </summary>
        private static readonly Dictionary<Color, GameObject> Orbs = new Dictionary<Color, GameObject>();

        /// <summary>
        /// The named power's state on the legend as T, or null when the legend lacks that power.
        /// </summary>
        private static T Power<T>(Legend legend, string name) where T : class
        {
            return LegendLibrary.StateOf<T>(legend, name);
        }

        // whether this client's player holds a legendary with one of the glove powers
        private static bool Mine(Player player, out ItemDrop.ItemData held, out Legend legend)
        {
            held = null;
            legend = null;
            // Only the local player counts; other players' gloves are never driven from here.
            if (player == null || player != Player.m_localPlayer)
            {
                return false;
            }
            held = player.GetCurrentWeapon();
            legend = held != null ? SupporterLegendaries.Of(held) : null;
            // A legendary with no power classes cannot carry a glove power, so it is rejected
            // before the lookups.
            if (legend == null || legend.Classes.Count == 0)
            {
                return false;
            }
            return Power<GaldrBolt>(legend, "galdr_bolt") != null
                || Power<ElivagarTorrent>(legend, "elivagar_torrent") != null
                || Power<RuneFlurry>(legend, "rune_flurry") != null
                || Power<YmirFall>(legend, "ymir_fall") != null
                || Power<Ginnungagap>(legend, "ginnungagap") != null;
        }

        /// <summary>
        /// Collapses any gathering sphere and stops any torrent; Player.m_localPlayer may be null
        /// here and is passed on as it is.
        /// </summary>
        internal static void Drop()
        {
            Player player = Player.m_localPlayer;
            if (_gathering != null)
            {
                _gathering.Collapse(player, null);
            }
            _gathering = null;
            Dry();
        }

        /// <summary>
        /// Stops only the torrent, leaving a gathering sphere as it is.
        /// </summary>
        private static void Dry()
        {
            if (_pouring != null)
            {
                _pouring.Stop();
            }
            _pouring = null;
        }

        // a torrent's orb in the player's hand, dressed like the sphere in the given tint
        internal static GameObject HandOrb(Color tint)
        {
            GameObject source;
            // The template is rebuilt when missing or when Unity has destroyed it, since a
            // destroyed object compares equal to null.
            if (!Orbs.TryGetValue(tint, out source) || source == null)
            {
                source = new GameObject(OrbName);
                // Kept inactive so the template never shows or runs, and kept across scene loads
                // so the cache stays valid.
                source.SetActive(false);
                Object.DontDestroyOnLoad(source);
                Dress(source, tint);
                Orbs[tint] = source;
            }
            // The copy starts inactive like its template, so the caller must activate it.
            GameObject made = Object.Instantiate(source);
            if (made != null)
            {
                // Drops the "(Clone)" suffix Unity appends to instantiated copies.
                made.name = OrbName;
            }
            return made;
        }

        // where the bolt leaves the player from: between the two hands
        internal static Vector3 Palms(Player player)
        {
            // Hands at x = -0.2 and x = 0.2 give x = 0, then pushed 0.25 m along the player's
            // facing.
            return (OdinsTwinBlades.HandOf(player, true) + OdinsTwinBlades.HandOf(player, false)) * 0.5f
                + player.transform.forward * 0.25f;
        }

        // one strike of a glove on one foe, kept quiet so it sets off no rune flurry of its own
        internal static void Strike(Player player, ItemDrop.ItemData item, Character who, HitData.DamageTypes bite, float push, float stagger, Vector3 away)
        {
            // Non-foes and missing arguments are ignored silently.
            if (player == null || item == null || who == null || !LegendPowers.Foe(player, who))
            {
                return;
            }
            // The previous value is kept so a strike made inside another strike does not lower the
            // flag early; finally restores it even if the strike throws.
            bool was = _quiet;
            _quiet = true;
            try
            {
                JarlPowers.Strike(player, item, who, bite, push, stagger, away);
            }
            finally
            {
                _quiet = was;
            }
        }

        // how far the effect may go from the point before something solid stops it, at least half a meter
        internal static float Lane(Vector3 from, Vector3 dir, float most)
        {
            // Only solid world layers stop the effect; characters do not.
            if (_solid == 0)
            {
                _solid = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            }
            RaycastHit hit;
            // Trigger colliders are ignored; with no hit the full distance comes back.
            if (!Physics.Raycast(from, dir, out hit, most, _solid, QueryTriggerInteraction.Ignore))
            {
                return most;
            }
            // A wall 0.2 m away still gives 0.5, so the effect never shrinks to nothing.
            return Mathf.Max(0.5f, hit.distance);
        }

        // a wide strike: every creature a capsule between the two points would touch, once each,
        // and the power strikes it once
        internal static int Sweep(Player player, ItemDrop.ItemData item, Vector3 from, Vector3 dir, float length, float width, HitData.DamageTypes bite, float push)
        {
            if (_body == 0)
            {
                // Hitbox and character layers, so creatures are found even by their hitboxes.
                _body = LayerMask.GetMask("character", "character_net", "character_ghost", "character_noenv", "hitbox");
            }
            // Cleared first so creatures from an earlier sweep are not skipped.
            Swept.Clear();
            // Triggers are included here because hitboxes may be triggers; got is at most the
            // buffer's 128.
            int got = Physics.OverlapCapsuleNonAlloc(from, from + dir * length, width, Near, _body, QueryTriggerInteraction.Collide);
            int hits = 0;
            for (int i = 0; i < got; i++)
            {
                // A collider counts only when a Character sits on it or above it.
                Character who = Near[i] != null ? Near[i].GetComponentInParent<Character>() : null;
                // Dead creatures and creatures already met through another collider are skipped.
                if (who == null || who.IsDead() || !Swept.Add(who))
                {
                    continue;
                }
                // Non-foes are recorded in Swept but not struck; each foe takes stagger 0.6 pushed
                // along dir.
                if (LegendPowers.Foe(player, who))
                {
                    Strike(player, item, who, bite, push, 0.6f, dir);
                    hits++;
                }
            }
            // Cleared again so the set holds no characters between sweeps.
            Swept.Clear();
            return hits;
        }

        // shows the effect with every area and projectile in it tamed, so that it hurts nothing
        internal static void Look(string name, Vector3 at, Quaternion turn, float scale)
        {
            // Shorthand with a life of 0 and the default FxNear.Push placement.
            Look(name, at, turn, scale, 0f);
        }

        internal static void Look(string name, Vector3 at, Quaternion turn, float scale, float life)
        {
            Look(name, at, turn, scale, life, FxNear.Push);
        }

        /// <summary>
        /// Nothing happens when the effect could not be shown.
        /// </summary>
        internal static void Look(string name, Vector3 at, Quaternion turn, float scale, float life, FxNear near)
        {
            GameObject made = LegendFx.Show(name, at, turn, scale, life, near);
            if (made == null)
            {
                return;
            }
            // Inactive children are included so areas that switch on later are tamed too.
            made.GetComponentsInChildren(true, Areas);
            foreach (Aoe area in Areas)
            {
                OdinsTwinBlades.Tame(area, null);
                // Besides taming, the area is told to hit neither characters, props nor terrain.
                area.m_hitCharacters = false;
                area.m_hitProps = false;
                area.m_hitTerrain = false;
            }
            // Cleared so the shared list keeps no components between calls.
            Areas.Clear();
            made.GetComponentsInChildren(true, Shots);
            foreach (Projectile shot in Shots)
            {
                OdinsTwinBlades.Tame(shot);
            }
            Shots.Clear();
        }

        // a copy of one of the game's own projectiles under the legend's name: no gravity, drag or
        // area damage, in the legend's tint; a visual one has no hit effects and hits nothing
        internal static GameObject Clone(Legend legend, string tail, string source, Color tint, float bright, string hit, bool visual)
        {
            // Repeat calls for the same legend and tail return the one prefab already registered.
            string name = legend.Prefab + tail;
            GameObject existing = PrefabManager.Instance.GetPrefab(name);
            if (existing != null)
            {
                return existing;
            }
            GameObject original = PrefabManager.Instance.GetPrefab(source);
            // The source must exist and carry a Projectile; otherwise the legend goes without this
            // power's prefab and null comes back.
            if (original == null || original.GetComponent<Projectile>() == null)
            {
                Plugin.Log.LogWarning("Supporter legendaries: the game has no " + source
                    + " to make " + name + " from, so " + legend.Prefab
                    + " goes without it. Everything else is unaffected.");
                return null;
            }
            GameObject made = PrefabManager.Instance.CreateClonedPrefab(name, original);
            if (made == null)
            {
                return null;
            }
            Projectile shot = made.GetComponent<Projectile>();
            OdinsTwinBlades.Tame(shot);
            // No gravity, drag or area damage, and no spawns, bounces, sticking or item drops, so
            // the shot flies straight and simply ends on a hit.
            shot.m_gravity = 0f;
            shot.m_drag = 0f;
            shot.m_aoe = 0f;
            shot.m_aoeSkipWearNTear = true;
            shot.m_hitMidFlight = false;
            shot.m_spawnOnHit = null;
            shot.m_randomSpawnOnHit = new List<GameObject>();
            shot.m_spawnOnTtl = false;
            shot.m_bounce = false;
            // It can still be dodged and blocked like an ordinary projectile.
            shot.m_dodgeable = true;
            shot.m_blockable = true;
            shot.m_stayAfterHitStatic = false;
            shot.m_stayAfterHitDynamic = false;
            shot.m_attachToClosestBone = false;
            shot.m_attachToRigidBody = false;
            shot.m_canChangeVisuals = false;
            shot.m_respawnItemOnHit = false;
            shot.m_spawnItem = null;
            // A visual shot loses its hit effects and noise and gets the MagicGlovesVisual marker,
            // which Pass uses to make it reject every target.
            if (visual)
            {
                shot.m_hitEffects = new EffectList();
                shot.m_hitWaterEffects = new EffectList();
                shot.m_hitNoise = 0f;
                if (made.GetComponent<MagicGlovesVisual>() == null)
                {
                    made.AddComponent<MagicGlovesVisual>();
                }
            }
            else if (!string.IsNullOrEmpty(hit))
            {
                GameObject burst = PrefabManager.Instance.GetPrefab(hit);
                if (burst != null)
                {
                    shot.m_hitEffects = new EffectList
                    {
                        m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = burst, m_enabled = true, m_variant = -1 } }
                    };
                }
            }
            // Recoloured before registering, so every spawned copy carries the tint.
            Tint(made, tint, bright);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(made, false));
            return made;
        }

        // recolours the particles, materials and lights in the given tint, larger when brighter
        private static void Tint(GameObject made, Color tint, float bright)
        {
            // Particles take the tint at full alpha; above brightness 1 their start size grows by
            // that factor.
            foreach (ParticleSystem particle in made.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = particle.main;
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(tint.r, tint.g, tint.b, 1f));
                if (bright > 1f)
                {
                    main.startSizeMultiplier *= bright;
                }
            }
            foreach (Renderer render in made.GetComponentsInChildren<Renderer>(true))
            {
                // Each shared material is replaced by a recoloured copy, so the game's own source
                // materials stay untouched.
                Material[] materials = render.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    if (materials[i] == null)
                    {
                        continue;
                    }
                    Material sheeted = new Material(materials[i]);
                    sheeted.name = materials[i].name + "_Eitr";
                    foreach (string tone in Tones)
                    {
                        if (!sheeted.HasProperty(tone))
                        {
                            continue;
                        }
                        // The original alpha is kept and the result is scaled by the brightest
                        // original channel when above 1: was (2, 1, 0.5) with tint (0.2, 0.4, 1)
                        // gives (0.4, 0.8, 2), alpha doubled too.
                        Color was = sheeted.GetColor(tone);
                        sheeted.SetColor(tone, new Color(tint.r, tint.g, tint.b, was.a)
                            * Mathf.Max(1f, Mathf.Max(was.r, Mathf.Max(was.g, was.b))));
                    }
                    materials[i] = sheeted;
                }
                render.sharedMaterials = materials;
            }
            foreach (Light lamp in made.GetComponentsInChildren<Light>(true))
            {
                // Lights take the tint; above brightness 1 their range scales by it and intensity
                // rises by 30%.
                lamp.color = tint;
                if (bright > 1f)
                {
                    lamp.range *= bright;
                    lamp.intensity *= 1.3f;
                }
            }
        }

        // the gathering sphere: an empty network object that syncs its position and scale but not
        // its rotation, dressed in the legend's halo colour
        internal static GameObject Sphere(Legend legend, string tail, float size)
        {
            // Repeat calls return the registered prefab, so the size passed later only reaches the
            // log line.
            string name = legend.Prefab + tail;
            GameObject existing = PrefabManager.Instance.GetPrefab(name);
            if (existing != null)
            {
                return existing;
            }
            // Created with a network view, which the code below relies on.
            GameObject made = PrefabManager.Instance.CreateEmptyPrefab(name, true);
            if (made == null)
            {
                return null;
            }
            // Any collider, mesh renderer and mesh filter are removed so only the dressed glow
            // shows and nothing collides with it.
            foreach (Collider hull in made.GetComponents<Collider>())
            {
                Object.DestroyImmediate(hull);
            }
            MeshRenderer none = made.GetComponent<MeshRenderer>();
            if (none != null)
            {
                Object.DestroyImmediate(none);
            }
            MeshFilter mesh = made.GetComponent<MeshFilter>();
            if (mesh != null)
            {
                Object.DestroyImmediate(mesh);
            }
            ZNetView view = made.GetComponent<ZNetView>();
            // Not saved with the world; the scale given at spawn is sent with it, so other clients
            // see the grown size.
            view.m_persistent = false;
            view.m_syncInitialScale = true;
            ZSyncTransform sync = made.AddComponent<ZSyncTransform>();
            sync.m_syncPosition = true;
            // Position and scale follow the owner; rotation is left alone since the glow is round.
            sync.m_syncRotation = false;
            sync.m_syncScale = true;
            Dress(made, legend.HaloColour);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(made, false));
            Plugin.Detail("Supporter legendaries: " + name + " is the gathering sphere, growing to "
                + size.ToString("0.#", CultureInfo.InvariantCulture) + " times its size.");
            return made;
        }

        // what the sphere and the orb are made of: one of the game's glow materials recoloured in
        // the tint, three particle flows and a lamp
        internal static void Dress(GameObject host, Color tint)
        {
            // Everything goes under one child, so the host can be scaled or moved as a whole.
            GameObject under = new GameObject(SphereName);
            under.transform.SetParent(host.transform, false);
            under.transform.localPosition = Vector3.zero;
            under.transform.localRotation = Quaternion.identity;
            under.layer = host.layer;

            Material glow = Glow(tint);
            // Halfway and more toward white: tint (1, 0, 0) gives (1, 0.55, 0.55).
            Color star = Color.Lerp(tint, Color.white, 0.55f);
            // The large soft core and smaller bright heart drift gently; the pull flow has
            // negative speed from a 2.6 radius, so its streaks rush inward.
            Motes(under, "core", glow, new Color(tint.r, tint.g, tint.b, 0.6f), 1.15f, 0.55f, 0.15f, 0.2f, 70f, false);
            Motes(under, "heart", glow, new Color(star.r, star.g, star.b, 0.9f), 0.6f, 0.4f, 0.05f, 0.05f, 40f, false);
            Motes(under, "pull", glow, new Color(star.r, star.g, star.b, 1f), 0.12f, 0.85f, -3f, 2.6f, 90f, true);

            GameObject lightness = new GameObject("lamp");
            lightness.transform.SetParent(under.transform, false);
            // A shadowless point light in the tint, 10 m range.
            Light lamp = FxCalm.Calm(lightness.AddComponent<Light>());
            lamp.type = LightType.Point;
            lamp.color = tint;
            lamp.range = 10f;
            lamp.intensity = 3f;
            lamp.shadows = LightShadows.None;
            LegendFx.Far(lamp);
        }

        private static void Motes(GameObject under, string name, Material glow, Color colour, float size, float life, float speed, float radius, float rate, bool streak)
        {
            GameObject stream = new GameObject(name);
            stream.transform.SetParent(under.transform, false);
            stream.layer = under.layer;
            ParticleSystem particles = FxCalm.Calm(stream.AddComponent<ParticleSystem>());
            ParticleSystem.MainModule main = particles.main;
            main.loop = true;
            main.playOnAwake = true;
            main.startLifetime = life;
            main.startSpeed = speed;
            // Streaks vary from 0.6 to 1.3 times the size; other flows keep one size.
            main.startSize = streak
                ? new ParticleSystem.MinMaxCurve(size * 0.6f, size * 1.3f)
                : new ParticleSystem.MinMaxCurve(size);
            main.startColor = colour;
            // Local space with hierarchy scaling makes the particles follow and grow with the
            // host's transform.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            main.maxParticles = 200;
            ParticleSystem.EmissionModule emission = particles.emission;
            emission.rateOverTime = rate;
            ParticleSystem.ShapeModule shape = particles.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            // A zero radius becomes 0.01.
            shape.radius = Mathf.Max(0.01f, radius);
            ParticleSystem.ColorOverLifetimeModule fade = particles.colorOverLifetime;
            fade.enabled = true;
            Gradient fading = new Gradient();
            // Billboards fade in by 30% of their life and out to nothing; streaks fade in by 40%
            // and keep 0.2 alpha at the end.
            fading.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                streak
                    ? new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.4f), new GradientAlphaKey(0.2f, 1f) }
                    : new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.3f), new GradientAlphaKey(0f, 1f) });
            fade.color = fading;
            ParticleSystemRenderer look = stream.GetComponent<ParticleSystemRenderer>();
            // With no glow found, the renderer keeps its default material.
            if (glow != null)
            {
                look.sharedMaterial = glow;
            }
            // Streaks stretch along their motion, longer the faster they move.
            look.renderMode = streak ? ParticleSystemRenderMode.Stretch : ParticleSystemRenderMode.Billboard;
            if (streak)
            {
                look.velocityScale = 0.12f;
                look.lengthScale = 1.5f;
            }
            look.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            look.receiveShadows = false;
        }

        // a soft glow in the tint, copied from one of the game's own; if none of them is found,
        // the motes keep their default material
        private static Material Glow(Color tint)
        {
            // The first material in the first prefab found wins; later entries are fallbacks.
            for (int i = 0; i < Glows.Length; i++)
            {
                GameObject source = PrefabManager.Instance.GetPrefab(Glows[i]);
                if (source == null)
                {
                    continue;
                }
                foreach (ParticleSystemRenderer look in source.GetComponentsInChildren<ParticleSystemRenderer>(true))
                {
                    if (look == null || look.sharedMaterial == null)
                    {
                        continue;
                    }
                    Material made = new Material(look.sharedMaterial);
                    made.name = "MP_GloveGlow";
                    foreach (string tone in Tones)
                    {
                        if (made.HasProperty(tone))
                        {
                            // Every channel, alpha included, is the tint times 1.6, so the glow
                            // reads brighter than the tint.
                            made.SetColor(tone, new Color(tint.r, tint.g, tint.b, 1f) * 1.6f);
                        }
                    }
                    return made;
                }
            }
            // Null when none of the prefabs exists or has a particle material.
            return null;
        }

        // with a glove in hand the secondary attack belongs to its powers: in the air it leaps,
        // held on the ground it pours the torrent; while gathering or pouring, the primary attack
        // is held back too
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
        private static void Palms(Player __instance, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold)
        {
            // Only the local player's input is changed.
            if (__instance == null || __instance != Player.m_localPlayer)
            {
                return;
            }
            ItemDrop.ItemData item;
            Legend legend;
            if (!Mine(__instance, out item, out legend))
            {
                return;
            }
            ElivagarTorrent torrent = Power<ElivagarTorrent>(legend, "elivagar_torrent");
            YmirFall leap = Power<YmirFall>(legend, "ymir_fall");
            Ginnungagap gather = Power<Ginnungagap>(legend, "ginnungagap");
            // Holding covers a sphere already gathering and one ready to start while the hold key
            // is down.
            bool gathering = gather != null && gather.Gathering;
            bool holding = gather != null && (gathering
                || (LegendCharge.Ready && gather.Ready && LegendHold.Key()));
            // Falling means neither on the ground, swimming nor attached to something.
            bool falling = !__instance.IsOnGround() && !__instance.IsSwimming() && !__instance.IsAttached();
            try
            {
                // The leap needs a fresh press in the air, no sphere held or gathering, and no
                // attack already running.
                if (secondaryAttack && falling && leap != null && !holding && !__instance.InAttack())
                {
                    leap.Leap(__instance, item);
                }
                if (torrent != null)
                {
                    // Recomputed every frame, so the torrent stops as soon as the button is
                    // released, the player leaves the ground or the sphere takes the hold.
                    torrent.Held = secondaryAttackHold && !falling && !holding;
                }
            }
            catch (System.Exception error)
            {
                // Logged and carried on so the input is still cleaned up below.
                Plugin.Detail("Supporter legendaries: the gloves could not read the secondary attack ("
                    + error.Message + ").");
            }
            // With any of the three powers the game's own secondary attack never sees the button,
            // even on frames where no power used it.
            if (torrent != null || leap != null || gather != null)
            {
                secondaryAttack = false;
                secondaryAttackHold = false;
            }
            // The primary attack is held back while gathering or pouring.
            if (gathering || (torrent != null && torrent.On))
            {
                attack = false;
                attackHold = false;
            }
        }

        /// <summary>
        /// Stops the torrent when the local player's object is destroyed; a gathering sphere is not
        /// collapsed here.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "OnDestroy")]
        private static void Leaving(Player __instance)
        {
            if (__instance != null && __instance == Player.m_localPlayer)
            {
                Dry();
            }
        }

        /// <summary>
        /// Runs after each player update and drives the powers frame by frame.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "Update")]
        private static void Tick(Player __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer)
            {
                return;
            }
            try
            {
                ItemDrop.ItemData item;
                Legend legend;
                // Death, the intro, or no glove in hand ends both powers.
                if (__instance.IsDead() || __instance.InIntro() || !Mine(__instance, out item, out legend))
                {
                    Drop();
                    return;
                }
                Ginnungagap gather = Power<Ginnungagap>(legend, "ginnungagap");
                if (gather != null)
                {
                    // A different sphere power than the one gathering, as after a weapon change,
                    // collapses the old one before the new one ticks.
                    if (_gathering != null && _gathering != gather)
                    {
                        Drop();
                    }
                    gather.Tick(__instance, item, legend, LegendHold.Key());
                    // Remembered only while it gathers, so Shaken and Drop act only on a live
                    // sphere.
                    _gathering = gather.Gathering ? gather : null;
                }
                ElivagarTorrent torrent = Power<ElivagarTorrent>(legend, "elivagar_torrent");
                // Likewise the old torrent stops when the held torrent power changes.
                if (_pouring != null && _pouring != torrent)
                {
                    Dry();
                }
                if (torrent != null)
                {
                    torrent.Tick(__instance, item);
                    _pouring = torrent.On ? torrent : null;
                }
            }
            catch (System.Exception error)
            {
                Plugin.Detail("Supporter legendaries: the gloves could not keep up ("
                    + error.Message + ").");
            }
        }

        // no attack starts while the sphere gathers or the torrent pours
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        private static bool Hush(Humanoid __instance, ref bool __result)
        {
            // Returning true lets the game start the attack as usual.
            Player player = __instance as Player;
            Legend legend;
            Ginnungagap gather;
            ElivagarTorrent torrent;
            ItemDrop.ItemData item;
            if (player == null || player != Player.m_localPlayer
                || !Mine(player, out item, out legend))
            {
                return true;
            }
            gather = Power<Ginnungagap>(legend, "ginnungagap");
            torrent = Power<ElivagarTorrent>(legend, "elivagar_torrent");
            // Returning false with a false result skips the game's StartAttack and reports that no
            // attack began.
            if ((gather != null && gather.Gathering) || (torrent != null && torrent.On))
            {
                __result = false;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs after the game fires an attack's trigger; each trigger looses one bolt when the
        /// legend has the bolt power.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), "OnAttackTrigger")]
        private static void Punched(Humanoid __instance)
        {
            Player player = __instance as Player;
            ItemDrop.ItemData item;
            Legend legend;
            if (player == null || player != Player.m_localPlayer || !Mine(player, out item, out legend))
            {
                return;
            }
            try
            {
                Power<GaldrBolt>(legend, "galdr_bolt")?.Loose(player, item);
            }
            catch (System.Exception error)
            {
                Plugin.Detail("Supporter legendaries: the galdr bolt failed (" + error.Message + ").");
            }
        }

        // runes fall on a melee hit of the local player's own on a living creature, once per
        // attack, and never on the gloves' own quiet strikes
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static void Weigh(Character __instance, HitData hit, out bool __state)
        {
            // __state carries the verdict to the postfix, and is worked out before the damage
            // lands, while the creature is still alive.
            __state = false;
            if (__instance == null || hit == null || __instance.IsPlayer() || __instance.IsDead()
                || _quiet || hit.m_ranged)
            {
                return;
            }
            Player player = Player.m_localPlayer;
            // True only when GameAccess.ByLocal says the hit is the local player's own.
            __state = player != null && GameAccess.ByLocal(hit, player);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static void Landed(Character __instance, bool __state)
        {
            if (!__state || __instance == null)
            {
                return;
            }
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData item;
            Legend legend;
            // The player must still hold a glove when the damage has landed.
            if (!Mine(player, out item, out legend))
            {
                return;
            }
            RuneFlurry flurry = Power<RuneFlurry>(legend, "rune_flurry");
            if (flurry == null || !LegendPowers.Foe(player, __instance))
            {
                return;
            }
            // With no readable current attack it is null, and then every hit lands the flurry.
            Attack attack = CurrentAttack != null ? CurrentAttack(player) : null;
            // Further hits of the same attack on other foes are ignored.
            if (attack != null && attack == _lastLanded)
            {
                return;
            }
            _lastLanded = attack;
            try
            {
                flurry.Land(player, item, __instance);
            }
            catch (System.Exception error)
            {
                Plugin.Detail("Supporter legendaries: the rune flurry failed (" + error.Message + ").");
            }
        }

        // a blow the player takes while the sphere gathers is passed on to it, and may end it
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        private static void Shaken(Character __instance, HitData hit)
        {
            // Only blows on the local player while a sphere is gathering matter.
            if (_gathering == null || __instance == null || __instance != Player.m_localPlayer)
            {
                return;
            }
            try
            {
                _gathering.Shaken((Player)__instance, hit);
                // If the blow ended the gathering, the sphere is forgotten.
                if (!_gathering.Gathering)
                {
                    _gathering = null;
                }
            }
            catch (System.Exception error)
            {
                Plugin.Detail("Supporter legendaries: the sphere could not feel the blow ("
                    + error.Message + ").");
            }
        }

        /// <summary>
        /// Projectiles carrying MagicGlovesVisual never accept a target, so they pass through
        /// everything.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Projectile), "IsValidTarget")]
        private static void Pass(Projectile __instance, ref bool __result)
        {
            if (__result && __instance != null
                && __instance.GetComponent<MagicGlovesVisual>() != null)
            {
                __result = false;
            }
        }
    }

    /// <summary>
    /// Base for the glove power classes, with parsing helpers that clamp every number into its
    /// allowed range.
    /// </summary>
    internal abstract class GloveClass : LegendPowerClass
    {
        /// <summary>
        /// True for a legendary with no slot; for a slotted one it records a problem and returns
        /// false, and the power is not attached.
        /// </summary>
        protected static bool Shipped(Legend legend, string name, List<string> problems)
        {
            if (legend.Slot <= 0)
            {
                return true;
            }
            problems.Add("legend " + legend.Id + " " + name
                + " makes a new network prefab, so it works only on a shipped legendary, not in a slot");
            return false;
        }

        /// <summary>
        /// The parsed value, or the default, clamped: 5 with bounds 0 to 2 gives 2.
        /// </summary>
        protected static float Num(Dictionary<string, object> p, string key, float now, float low, float high)
        {
            return Mathf.Clamp(LegendDefinitions.Num(p, key, now), low, high);
        }

        protected static int Int(Dictionary<string, object> p, string key, int now, int low, int high)
        {
            return Mathf.Clamp(LegendDefinitions.Int(p, key, now), low, high);
        }

        protected static string Str(Dictionary<string, object> p, string key, string now)
        {
            return LegendDefinitions.Str(p, key, now);
        }

        // the damage type named under the "element" key, or the given one
        protected static HitData.DamageType Kind(Dictionary<string, object> p, HitData.DamageType now)
        {
            // An empty or missing element keeps the given damage type, as decided by
            // LegendDefinitions.Bite.
            return LegendDefinitions.Bite(LegendDefinitions.Str(p, "element", ""), now);
        }
    }
}
