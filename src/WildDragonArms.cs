using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Where the bite, the claws, the breath, the gust and the spit of a wild dragon kind come
    /// from: the moder's own, copied and then made to read as what the kind is.
    ///
    /// The breath and the spit keep the moder's effects, recoloured into the kind's own tone;
    /// the spit fires a recoloured copy of the moder's ice ball, and the kind's element is what
    /// its damage is dealt in. A wyvern has no breath and gets a gust instead.
    /// </summary>
    internal static class WildDragonArms
    {
        // The most the kind's size stretches the breath's reach.
        internal const float BreathReachMost = 1.4f;

        // The names behind it, in the assets the game ships.
        private const string BreathLook = "vfx_dragon_coldbreath";
        /// <summary>
        /// Dropped from a recoloured breath's start effects, so the moder's glow does not show
        /// under another tone.
        /// </summary>
        private const string BreathGlow = "vfx_greydwarf_shaman_pray";
        private const string SpitLaunch = "vfx_ColdBall_launch";
        private const string SpitBall = "dragon_ice_projectile";
        private const string GustDust = "fx_dragon_land";

        // The widest a melee swing's ray gets; whatever the size asks for beyond it is carried as
        // extra width against characters only.
        internal const float MeleeWorldWidth = 1.2f;

        /// <summary>
        /// These two are not read in this file.
        /// </summary>
        internal const float GustReach = 16f;

        internal const float GustWorldReach = 4f;

        /// <summary>
        /// What the frost breath's glow is wrapped with, top and bottom.
        /// </summary>
        internal const float FrostAlpha = 0.16f;

        /// <summary>
        /// How much of its brightness a recoloured effect's light keeps.
        /// </summary>
        internal const float FrostBright = 0.6f;

        /// <summary>
        /// The colour a kind's breath, spit and swing glow in: its own, so it reads apart from the
        /// moder's blue.
        /// </summary>
        internal static Color Tone(DragonElement element)
        {
            switch (element)
            {
                case DragonElement.Fire:
                    return new Color(1f, 0.42f, 0.10f);
                case DragonElement.Poison:
                    return new Color(0.42f, 0.85f, 0.18f);
                case DragonElement.Wind:
                    return new Color(0.85f, 0.72f, 0.50f);
                case DragonElement.Lightning:
                    return new Color(0.55f, 0.45f, 1f);
                default:
                    return new Color(0.6f, 0.85f, 1f);
            }
        }

        /// <summary>
        /// One per name, cached, so a recoloured effect is made once; the materials likewise, one
        /// per source material and tone.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Tinted
            = new Dictionary<string, GameObject>(System.StringComparer.Ordinal);

        private static readonly Dictionary<string, Material> Painted
            = new Dictionary<string, Material>(System.StringComparer.Ordinal);

        /// <summary>What the kind's element hurts with, next to what a kind does raw.</summary>
        internal static HitData.DamageTypes Hurt(DragonElement element, float amount, float pierce)
        {
            HitData.DamageTypes dealt = default(HitData.DamageTypes);
            switch (element)
            {
                case DragonElement.Fire: dealt.m_fire = amount; break;
                case DragonElement.Poison: dealt.m_poison = amount; break;
                case DragonElement.Lightning: dealt.m_lightning = amount; break;
                // Wind has no damage type of its own, so it is dealt as blunt.
                case DragonElement.Wind: dealt.m_blunt = amount; break;
                default: dealt.m_frost = amount; break;
            }
            dealt.m_pierce = pierce;
            return dealt;
        }

        /// <summary>
        /// The kind's attacks, already made, so a shaping can be done to it before it is
        /// registered - a kind can only be registered once.
        /// </summary>
        internal static GameObject[] Make(WildDragonKind kind, GameObject[] moder)
        {
            List<GameObject> made = new List<GameObject>();
            // Arguments are pierce, then slash: the bite pierces, the claws slash.
            Keep(made, Melee(kind, Source(moder, "dragon_bite"), "Bite", kind.Bite, 0f, 8f, 7f));

            // One claw per side.
            Keep(made, Melee(kind, Source(moder, "dragon_claw_left"), "ClawL", 0f, kind.Claw, 12f, 10f));
            Keep(made, Melee(kind, Source(moder, "dragon_claw_right"), "ClawR", 0f, kind.Claw, 12f, 10f));

            // A wyvern has no breath; the gust is what is in place of it.
            if (kind.Wyvern)
            {
                Keep(made, Gust(kind, Source(moder, "dragon_taunt")));
            }
            else
            {
                Keep(made, Breath(kind, Source(moder, "dragon_coldbreath")));
                // The taunt is copied unchanged so the kind keeps it; a wyvern's taunt became its
                // gust.
                Keep(made, Copy(kind, Source(moder, "dragon_taunt"), "Taunt"));
            }
            // Make's order sets the order of the returned array.
            Keep(made, Spit(kind, Source(moder, "dragon_spit_shotgun")));
            return made.ToArray();
        }
        private static void Keep(List<GameObject> made, GameObject one)
        {
            if (one != null)
            {
                made.Add(one);
            }
        }

        /// <summary>A source attack: the moder's own objects by name, then anything the game already has.</summary>
        private static GameObject Source(GameObject[] moder, string name)
        {
            if (moder != null)
            {
                foreach (GameObject candidate in moder)
                {
                    if (candidate != null && candidate.name == name)
                    {
                        return candidate;
                    }
                }
            }
            return PrefabManager.Instance.GetPrefab(name);
        }

        /// <summary>
        /// A cloned copy of a source attack under the kind's own name, with itself as its drop
        /// prefab, registered as an item.
        /// </summary>
        private static GameObject Copy(WildDragonKind kind, GameObject source, string part)
        {
            if (source == null)
            {
                return null;
            }
            string name = kind.Prefab + "_" + part;
            // A name already registered comes back as is, so Make can be called again for the same
            // kind without duplicates or re-edits.
            GameObject made = PrefabManager.Instance.GetPrefab(name);
            if (made != null)
            {
                return made;
            }
            made = PrefabManager.Instance.CreateClonedPrefab(name, source);
            if (made == null)
            {
                return null;
            }
            ItemDrop drop = made.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
            {
                return null;
            }
            // Pointing the drop prefab at the copy keeps it from naming the moder's prefab.
            drop.m_itemData.m_dropPrefab = made;

            // A failed registration is only logged; the copy is still returned and used.
            if (!ItemManager.Instance.AddItem(new CustomItem(made, false)))
            {
                Plugin.Log.LogWarning("The " + kind.Key + " dragon's " + part
                    + " could not be added to the item list. It still fights with it.");
            }
            return made;
        }

        /// <summary>The shared data of a cloned item prefab.</summary>
        private static ItemDrop.ItemData.SharedData Shared(GameObject copy)
        {
            ItemDrop item = copy == null ? null : copy.GetComponent<ItemDrop>();
            return item == null || item.m_itemData == null ? null : item.m_itemData.m_shared;
        }

        /// <summary>
        /// A bite or claw: the moder's swing with the kind's own damage. `range` is the attack's
        /// reach and `reach` the distance the AI attacks from, both scaled with the kind's size;
        /// the swing's height and ray width follow the size too.
        /// </summary>
        private static GameObject Melee(WildDragonKind kind, GameObject source, string part,
            float pierce, float slash, float range, float reach)
        {
            // A copy registered by an earlier call is already shaped, so it is returned as is.
            bool shaped = PrefabManager.Instance.GetPrefab(kind.Prefab + "_" + part) != null;
            GameObject made = Copy(kind, source, part);
            ItemDrop.ItemData.SharedData data = Shared(made);
            if (data == null || shaped)
            {
                // A copy without item data is returned unshaped rather than dropped.
                return made;
            }
            HitData.DamageTypes amount = default(HitData.DamageTypes);
            amount.m_pierce = pierce;
            amount.m_slash = slash;
            data.m_damages = amount;
            // The extra tenth gives the swing slack beyond its base range; a size of 2 turns a
            // bite's 8 into 17.6.
            data.m_attack.m_attackRange = range * kind.Size * 1.1f;

            data.m_attack.m_attackHeight = data.m_attack.m_attackHeight * kind.Size;

            // The ray against the world stays at most `MeleeWorldWidth`; the rest of the scaled
            // width only counts against characters.
            float width = Mathf.Max(0.8f, data.m_attack.m_attackRayWidth * kind.Size * MeleeWorldWidth);
            data.m_attack.m_attackRayWidth = Mathf.Min(width, MeleeWorldWidth);
            data.m_attack.m_attackRayWidthCharExtra = width - data.m_attack.m_attackRayWidth;

            data.m_aiAttackRange = reach * kind.Size * 1.1f;
            // Caps the interval at 12 s without lengthening a shorter one.
            data.m_aiAttackInterval = Mathf.Min(data.m_aiAttackInterval, 12f);
            return made;
        }

        /// <summary>
        /// The breath: the moder's frost breath dealt in the kind's element, with a reach scaled
        /// by the kind's size up to `BreathReachMost`.
        ///
        /// <para>
        /// A kind other than frost has the breath's look recoloured into its tone; a frost kind
        /// keeps the blue but under a calmer copy. Either way the casting glow is dropped.
        /// </para>
        /// </summary>
        private static GameObject Breath(WildDragonKind kind, GameObject source)
        {
            GameObject made = Copy(kind, source, "Breath");
            ItemDrop.ItemData.SharedData data = Shared(made);
            if (data == null)
            {
                return made;
            }
            data.m_damages = Hurt(kind.Element, kind.Breath, 0f);

            // A size of 2 is held to 1.4, so the breath reaches 30 × 1.4 × 1.2 = 50.4 and the AI
            // breathes from 33.6.
            float coverage = Mathf.Min(kind.Size, BreathReachMost);
            data.m_attack.m_attackRange = 30f * coverage * MeleeWorldWidth;
            data.m_aiAttackRange = 20f * coverage * MeleeWorldWidth;

            data.m_aiAttackRangeMin = 5f * coverage;

            data.m_aiAttackInterval = 10f;

            if (kind.Element != DragonElement.Frost)
            {
                Color glow = Tone(kind.Element);
                // Only the named breath look is recoloured; other effects in the list keep their
                // own.
                data.m_trailStartEffect = Swap(data.m_trailStartEffect, BreathLook,
                    "MP_DragonBreath" + kind.Element, glow);
                data.m_startEffect = Drop(data.m_startEffect, BreathGlow);
            }
            else
            {
                data.m_trailStartEffect = Hush(data.m_trailStartEffect, BreathLook, "MP_DragonBreathFrostCalm");
                data.m_startEffect = Drop(data.m_startEffect, BreathGlow);
            }
            return made;
        }

        /// <summary>
        /// The spit: the moder's ranged shot with the kind's own damage, its own cadence and its
        /// own ball.
        /// </summary>
        private static GameObject Spit(WildDragonKind kind, GameObject source)
        {
            GameObject made = Copy(kind, source, "Spit");
            ItemDrop.ItemData.SharedData data = Shared(made);
            if (data == null)
            {
                return made;
            }

            // Pierce at a fifth of the spit's damage; wind keeps none.
            data.m_damages = Hurt(kind.Element, kind.Spit,
                kind.Element == DragonElement.Wind ? 0f : kind.Spit * 0.2f);

            // A wind spit pushes what it hits.
            data.m_attackForce = kind.Element == DragonElement.Wind ? 60f : data.m_attackForce;

            // One burst per spit the kind has, never none.
            data.m_attack.m_projectileBursts = Mathf.Max(1, kind.Spits);
            data.m_aiAttackInterval = 12f;

            // The ball, and the colour of the launch.
            Color tone = Tone(kind.Element);
            GameObject ball = Ball(kind.Element, tone);
            // Without the game's ice ball the copy keeps the moder's projectile.
            if (ball != null)
            {
                data.m_attack.m_attackProjectile = ball;
            }
            if (kind.Element != DragonElement.Frost)
            {
                data.m_triggerEffect = Swap(data.m_triggerEffect, SpitLaunch,
                    "MP_DragonSpitLaunch" + kind.Element, tone);
            }
            return made;
        }

        /// <summary>
        /// The gust: a wide, short fan of wind in front of a wyvern, dealt as wind with the kind's
        /// breath damage and a strong push, dodgeable and blockable, thrown only on the ground.
        /// The game's landing dust is added to its trigger effect.
        /// </summary>
        private static GameObject Gust(WildDragonKind kind, GameObject source)
        {
            GameObject made = Copy(kind, source, "Gust");
            ItemDrop.ItemData.SharedData data = Shared(made);
            if (data == null)
            {
                return made;
            }
            data.m_damages = Hurt(DragonElement.Wind, kind.Breath, 0f);
            data.m_attackForce = 160f;
            data.m_dodgeable = true;
            data.m_blockable = true;

            data.m_attack.m_attackType = Attack.AttackType.Area;
            data.m_attack.m_attackRange = 6f * kind.Size;
            data.m_attack.m_attackHeight = 1f;
            data.m_attack.m_attackRayWidth = 4f * kind.Size;
            data.m_attack.m_attackRayWidthCharExtra = 12f * kind.Size;
            // Off, so the wide fan does not strike the ground it is thrown over.
            data.m_attack.m_hitTerrain = false;

            data.m_aiAttackRange = 14f * kind.Size;
            data.m_aiAttackRangeMin = 0f;
            data.m_aiAttackInterval = 14f;
            data.m_aiAttackMaxAngle = 45f;
            data.m_aiWhenWalking = true;
            data.m_aiWhenFlying = false;

            GameObject dust = PrefabManager.Instance.GetPrefab(GustDust);
            if (dust != null)
            {
                // The trigger effect's own list is copied into a new EffectList, not added to, so
                // the moder's shared list is left as it was.
                List<EffectList.EffectData> effects = new List<EffectList.EffectData>(
                    data.m_triggerEffect.m_effectPrefabs ?? new EffectList.EffectData[0]);
                effects.Add(new EffectList.EffectData { m_prefab = dust, m_enabled = true, m_variant = -1 });
                data.m_triggerEffect = new EffectList { m_effectPrefabs = effects.ToArray() };
            }
            return made;
        }

        /// <summary>
        /// The kind's own ball: the moder's ice projectile cloned, with nothing spawned on its hit,
        /// and its colour and hit effects repainted for any element but frost. Prepared once a
        /// session and cached; the native one is never edited, so the native dragon keeps the ice.
        /// </summary>
        private static GameObject Ball(DragonElement element, Color tone)
        {
            string name = "MP_DragonSpit" + element;
            // The ball is found by element, so every kind of the same element shares one ball and
            // its tone; a second tone for that element would not be applied.
            GameObject existing = PrefabManager.Instance.GetPrefab(name);
            if (existing != null)
            {
                return existing;
            }
            GameObject ice = PrefabManager.Instance.GetPrefab(SpitBall);
            if (ice == null)
            {
                return null;
            }
            GameObject made = PrefabManager.Instance.CreateClonedPrefab(name, ice);
            if (made == null)
            {
                return null;
            }

            Projectile bullet = made.GetComponent<Projectile>();
            if (bullet != null)
            {
                // Nothing spawns when the ball hits.
                bullet.m_spawnOnHit = null;

                if (element != DragonElement.Frost)
                {
                    bullet.m_hitEffects = Tint(bullet.m_hitEffects, name + "Hit", tone);
                }
            }

            if (element != DragonElement.Frost)
            {
                Paint(made, tone);
            }
            // Lights are dimmed for frost too, so every element's ball is softer than the native
            // one.
            Dim(made);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(made, false));
            return made;
        }

        private static EffectList Swap(EffectList list, string look, string name, Color tone)
        {
            if (list == null || list.m_effectPrefabs == null)
            {
                return list;
            }
            EffectList.EffectData[] swapped = new EffectList.EffectData[list.m_effectPrefabs.Length];
            for (int i = 0; i < swapped.Length; i++)
            {
                EffectList.EffectData was = list.m_effectPrefabs[i];
                // Each entry is copied, so editing the swapped list never touches the source's
                // entries.
                swapped[i] = Clone(was);
                if (was != null && was.m_prefab != null && was.m_prefab.name == look)
                {
                    GameObject recoloured = Effect(was.m_prefab, name, tone);
                    if (recoloured != null)
                    {
                        swapped[i].m_prefab = recoloured;
                    }
                }
            }
            return new EffectList { m_effectPrefabs = swapped };
        }

        /// <summary>
        /// `Swap`'s tint rule without `Swap`'s target: every `vfx` effect in the list is
        /// recoloured rather than only one named - what a ball's hit needs.
        /// </summary>
        private static EffectList Tint(EffectList list, string name, Color tone)
        {
            if (list == null || list.m_effectPrefabs == null)
            {
                return list;
            }
            EffectList.EffectData[] swapped = new EffectList.EffectData[list.m_effectPrefabs.Length];
            for (int i = 0; i < swapped.Length; i++)
            {
                EffectList.EffectData was = list.m_effectPrefabs[i];
                swapped[i] = Clone(was);
                if (was != null && was.m_prefab != null
                    && was.m_prefab.name.StartsWith("vfx", System.StringComparison.OrdinalIgnoreCase))
                {
                    // The index goes into the name so two vfx entries get two distinct copies.
                    GameObject recoloured = Effect(was.m_prefab, name + i, tone);
                    if (recoloured != null)
                    {
                        swapped[i].m_prefab = recoloured;
                    }
                }
            }
            return new EffectList { m_effectPrefabs = swapped };
        }

        /// <summary>
        /// The frost breath's look swapped for a calmer copy under a new name: wrapped with
        /// `FrostAlpha` and `FrostBright` and with its lights dimmed.
        /// </summary>
        private static EffectList Hush(EffectList list, string look, string name)
        {
            if (list == null || list.m_effectPrefabs == null)
            {
                return list;
            }
            EffectList.EffectData[] swapped = new EffectList.EffectData[list.m_effectPrefabs.Length];
            for (int i = 0; i < swapped.Length; i++)
            {
                EffectList.EffectData was = list.m_effectPrefabs[i];
                swapped[i] = Clone(was);
                if (was == null || was.m_prefab == null || was.m_prefab.name != look)
                {
                    continue;
                }
                // The calm copy is made once, under a fixed name, and reused for every frost kind.
                GameObject calm = PrefabManager.Instance.GetPrefab(name);
                if (calm == null)
                {
                    calm = PrefabManager.Instance.CreateClonedPrefab(name, was.m_prefab);
                    if (calm == null)
                    {
                        continue;
                    }
                    FxBurst.Breath(calm, FrostAlpha, FrostBright);
                    Dim(calm);
                    PrefabManager.Instance.AddPrefab(new CustomPrefab(calm, false));
                }
                swapped[i].m_prefab = calm;
            }
            return new EffectList { m_effectPrefabs = swapped };
        }

        private static EffectList Drop(EffectList list, string look)
        {
            if (list == null || list.m_effectPrefabs == null)
            {
                return list;
            }
            List<EffectList.EffectData> kept = new List<EffectList.EffectData>();
            foreach (EffectList.EffectData data in list.m_effectPrefabs)
            {
                if (data == null || data.m_prefab == null || data.m_prefab.name != look)
                {
                    // Null entries are kept, as empty copies.
                    kept.Add(Clone(data));
                }
            }
            return new EffectList { m_effectPrefabs = kept.ToArray() };
        }

        private static EffectList.EffectData Clone(EffectList.EffectData was)
        {
            if (was == null)
            {
                // A null entry turns into an empty one, so the new list has no nulls.
                return new EffectList.EffectData();
            }
            return new EffectList.EffectData
            {
                m_prefab = was.m_prefab,
                m_enabled = was.m_enabled,
                m_variant = was.m_variant,
                m_attach = was.m_attach,
                m_follow = was.m_follow,
                m_inheritParentRotation = was.m_inheritParentRotation,
                m_inheritParentScale = was.m_inheritParentScale,
                m_multiplyParentVisualScale = was.m_multiplyParentVisualScale,
                m_randomRotation = was.m_randomRotation,
                m_scale = was.m_scale,
                m_childTransform = was.m_childTransform,
            };
        }

        /// <summary>
        /// The kind's coloured copy of a source effect prefab, made once and cached by name. The
        /// source prefab the moder still uses is never edited - its materials are shared, which is
        /// exactly why this clones rather than writes.
        /// </summary>
        private static GameObject Effect(GameObject source, string name, Color tone)
        {
            GameObject prepared;
            // Both the cache and the prefab registry are checked, so a copy made in an earlier
            // call is reused even after the cache is cleared.
            if (Tinted.TryGetValue(name, out prepared) && prepared != null)
            {
                return prepared;
            }

            GameObject made = PrefabManager.Instance.GetPrefab(name);
            if (made == null)
            {
                made = PrefabManager.Instance.CreateClonedPrefab(name, source);
                if (made == null)
                {
                    return null;
                }
                Paint(made, tone);
                Dim(made);
                PrefabManager.Instance.AddPrefab(new CustomPrefab(made, false));
            }
            Tinted[name] = made;
            return made;
        }

        /// <summary>
        /// The kind's colour through every part of an effect: each particle system's start colour
        /// and, when it is on, its colour over lifetime; every light; and every renderer's
        /// materials, each swapped for a recoloured copy.
        /// </summary>
        internal static void Paint(GameObject made, Color tone)
        {
            foreach (ParticleSystem system in made.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = system.main;
                main.startColor = Hue(main.startColor, tone);

                var over = system.colorOverLifetime;
                if (over.enabled)
                {
                    over.color = Hue(over.color, tone);
                }
            }
            foreach (Light light in made.GetComponentsInChildren<Light>(true))
            {
                light.color = tone;
            }

            foreach (Renderer renderer in made.GetComponentsInChildren<Renderer>(true))
            {
                // sharedMaterials returns a copy, so the array has to be assigned back for a
                // change to take.
                Material[] shared = renderer.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < shared.Length; i++)
                {
                    Material next = Recolour(shared[i], tone);
                    if (next != shared[i])
                    {
                        shared[i] = next;
                        changed = true;
                    }
                }
                if (changed)
                {
                    renderer.sharedMaterials = shared;
                }
            }
        }

        private static void Dim(GameObject made)
        {
            foreach (Light light in made.GetComponentsInChildren<Light>(true))
            {
                light.intensity *= FrostBright;

                light.range *= 0.7f;
            }
        }

        private static Material Recolour(Material from, Color tone)
        {
            if (from == null)
            {
                return from;
            }
            // Keyed by source instance and tone rounded to hundredths, so two tones within that
            // rounding share one material.
            string key = from.GetInstanceID() + Key(tone);
            Material made;
            if (Painted.TryGetValue(key, out made) && made != null)
            {
                return made;
            }

            made = new Material(from);
            made.name = from.name + Key(tone);

            bool told = false;

            // One material can carry several colour channels at once, and each is recoloured.
            foreach (string channel in new[] { "_Color", "_TintColor", "_EmissionColor" })
            {
                if (made.HasProperty(channel))
                {
                    made.SetColor(channel, Hue(made.GetColor(channel), tone));
                    told = true;
                }
            }

            // A material without any of them keeps its own colour.
            if (!told)
            {
                // The unused copy is destroyed so it does not linger; the source stays in place.
                Object.Destroy(made);
                return from;
            }
            Painted[key] = made;
            return made;
        }

        private static string Key(Color tone)
        {
            return "_MP" + Mathf.RoundToInt(tone.r * 100f)
                 + "_" + Mathf.RoundToInt(tone.g * 100f)
                 + "_" + Mathf.RoundToInt(tone.b * 100f);
        }

        /// <summary>A colour in the tone's hue at the source's brightness - which stays black where the source is black, keeping the source's alpha.</summary>
        internal static Color Hue(Color c, Color tone)
        {
            // Brightness is the largest channel: (0.2, 0.5, 0.1) in a tone of (1, 0.42, 0.10)
            // gives (0.5, 0.21, 0.05).
            float light = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
            return new Color(light * tone.r, light * tone.g, light * tone.b, c.a);
        }

        private static Gradient Hue(Gradient g, Color tone)
        {
            if (g == null)
            {
                return null;
            }
            GradientColorKey[] keys = g.colorKeys;
            for (int i = 0; i < keys.Length; i++)
            {
                keys[i].color = Hue(keys[i].color, tone);
            }
            // Alpha keys are kept as they are, so fades still follow the source.
            Gradient made = new Gradient { mode = g.mode };
            made.SetKeys(keys, g.alphaKeys);
            return made;
        }

        private static ParticleSystem.MinMaxGradient Hue(ParticleSystem.MinMaxGradient g, Color tone)
        {
            switch (g.mode)
            {
                case ParticleSystemGradientMode.Color:
                    return new ParticleSystem.MinMaxGradient(Hue(g.color, tone));
                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleSystem.MinMaxGradient(Hue(g.colorMin, tone), Hue(g.colorMax, tone));
                case ParticleSystemGradientMode.Gradient:
                    return new ParticleSystem.MinMaxGradient(Hue(g.gradient, tone));
                case ParticleSystemGradientMode.TwoGradients:
                    return new ParticleSystem.MinMaxGradient(Hue(g.gradientMin, tone), Hue(g.gradientMax, tone));
                case ParticleSystemGradientMode.RandomColor:
                    // Random-colour picks from the gradient, so the mode is set back after
                    // building from it.
                    return new ParticleSystem.MinMaxGradient(Hue(g.gradient, tone)) { mode = ParticleSystemGradientMode.RandomColor };
                default:
                    // Other modes are returned unchanged.
                    return g;
            }
        }
    }
}
