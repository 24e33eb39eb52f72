/*
 * Tuning values for the powers of the PellerelVeinTearer weapon, one class per power, and a
 * MonoBehaviour that draws the Red Feast vortex. Most per-item values blend a base number toward
 * its Grown number by PellerelVeinTearer.Growth(item). Forge returns a text fragment naming the
 * power and, in some classes, does setup such as cloning the leech projectile. Describe fills a
 * localized string through Loc.T with the numbers for one item. VeinFeastLook.Make builds a
 * spinning ground figure of rings, spiral arms and a point light, which puffs effects at random
 * spots until its end time and then destroys itself.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class VeinBolt
    {
        internal float Lasts = 4f;
        internal float GrownLasts = 12f;
        internal int Stacks = 1;
        internal int GrownStacks = 3;
        internal float Share = 0.05f;
        internal float Every = 1f;
        internal float Pvp = 0.5f;
        internal string Look = "fx_TickBloodHit";
        internal string Sound = "sfx_weapons_blood_impact";

        /// <summary>
        /// Mathf.Lerp clamps Growth to 0..1, so Growth 0.5 gives 8 s and any Growth above 1 still
        /// gives 12 s.
        /// </summary>
        internal float LastsOf(ItemDrop.ItemData item) { return Mathf.Lerp(Lasts, GrownLasts, PellerelVeinTearer.Growth(item)); }
        /// <summary>
        /// With Stacks 1 and GrownStacks 3, Growth 0.5 gives floor(1.0001) = 1, for 2 stacks, while
        /// Growth 0.49 gives floor(0.9801) = 0, for 1 stack. The added 0.0001 keeps a product that
        /// should be whole from flooring one too low. The clamp keeps the result between 1 and the
        /// larger of the two counts.
        /// </summary>
        internal int DeepOf(ItemDrop.ItemData item) { return Mathf.Clamp(Stacks + Mathf.FloorToInt((GrownStacks - Stacks) * PellerelVeinTearer.Growth(item) + 0.0001f), 1, Mathf.Max(Stacks, GrownStacks)); }

        internal string Forge()
        {
            PellerelVeinTearer.Forget();
            // The fragment quotes only the base and grown durations. The per-item duration comes
            // from Describe.
            return ", and every bolt opens a vein that bleeds for " + Lasts.ToString("0.#", CultureInfo.InvariantCulture) + " to " + GrownLasts.ToString("0.#", CultureInfo.InvariantCulture) + " s as it grows";
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            // The first value is Might times Share, rounded and never below 1. For example, Might
            // 60 gives 3.
            return Loc.T("legend_power_pellerel_vein_tearer_bolt", new object[] { Mathf.Max(1, Mathf.RoundToInt(LegendKit.Might(item) * Share)).ToString(CultureInfo.InvariantCulture), LastsOf(item).ToString("0.#", CultureInfo.InvariantCulture), DeepOf(item).ToString(CultureInfo.InvariantCulture) });
        }
    }

    internal sealed class BloodThirst
    {
        internal float Share = 0.02f;
        internal float GrownShare = 0.05f;
        internal float Cap = 3f;
        internal float GrownCap = 8f;
        internal float Pvp = 0.5f;

        /// <summary>
        /// Growth 0.5 gives a 3.5% share and a cap of 5.5.
        /// </summary>
        internal float ShareOf(ItemDrop.ItemData item) { return Mathf.Lerp(Share, GrownShare, PellerelVeinTearer.Growth(item)); }
        internal float CapOf(ItemDrop.ItemData item) { return Mathf.Lerp(Cap, GrownCap, PellerelVeinTearer.Growth(item)); }

        internal string Forge()
        {
            return ", and it drinks a little of the blood it spills, never more than " + GrownCap.ToString("0.#", CultureInfo.InvariantCulture) + " health a second";
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            // The share is shown as a percentage, so 0.035 appears as "3.5".
            return Loc.T("legend_power_pellerel_vein_tearer_thirst", new object[] { (ShareOf(item) * 100f).ToString("0.#", CultureInfo.InvariantCulture), CapOf(item).ToString("0.#", CultureInfo.InvariantCulture) });
        }
    }

    internal sealed class NightLeeches
    {
        internal int Leeches = 2;
        internal int GrownLeeches = 5;
        internal float Share = 0.22f;
        internal float Speed = 24f;
        internal float Turn = 7f;
        internal float Seek = 30f;
        internal float Spread = 14f;
        internal float Stamina = 18f;
        internal float Cooldown = 6f;
        internal float Scale = 0.55f;
        internal float Glow = 2.2f;
        internal string Source = "projectile_splitner_blood";
        internal string Sound = "sfx_leech_attack";
        internal string Hit = "sfx_leech_attack_hit";
        internal Color Tone = new Color(0.5f, 0f, 0.125f, 1f);
        internal GameObject Made;

        /// <summary>
        /// Growth 0.1 gives 2.3, rounded to 2. Growth 0.5 gives 3.5, which Mathf.RoundToInt rounds
        /// to the even 4.
        /// </summary>
        internal int LeechesOf(ItemDrop.ItemData item) { return Mathf.RoundToInt(Mathf.Lerp(Leeches, GrownLeeches, PellerelVeinTearer.Growth(item))); }

        internal string Forge(Legend legend)
        {
            // When the clone fails, Made stays null and the power adds no text.
            Made = LegendKit.Clone(legend.Prefab + "_Leech", Source, Tone, Glow, 0f);
            if (Made == null) return "";
            Projectile projectile = Made.GetComponent<Projectile>();
            // Makes the clone fly straight without gravity or area damage, and skip water. It also
            // stops the clone staying on whatever it hits.
            projectile.m_gravity = 0f;
            projectile.m_aoe = 0f;
            projectile.m_rayRadius = 0.25f;
            projectile.m_canHitWater = false;
            projectile.m_stayAfterHitStatic = false;
            projectile.m_stayAfterHitDynamic = false;
            Made.transform.localScale = Vector3.one * Scale;
            // Only effect prefabs that are found are added, and the list replaces the clone's
            // existing hit effects.
            List<EffectList.EffectData> hitEffects = new List<EffectList.EffectData>();
            string[] burstNames = new string[] { "fx_bloodweapon_hit", Hit };
            for (int e = 0; e < burstNames.Length; e++)
            {
                GameObject burst = LegendKit.Prefab(burstNames[e]);
                if (burst != null) hitEffects.Add(new EffectList.EffectData() { m_prefab = burst, m_enabled = true, m_variant = -1 });
            }
            projectile.m_hitEffects = new EffectList() { m_effectPrefabs = hitEffects.ToArray() };
            Light[] lights = Made.GetComponentsInChildren<Light>(true);
            // Includes inactive child lights, so every light under the clone takes the Tone color.
            for (int l = 0; l < lights.Length; l++) lights[l].color = Tone;
            return ", and the secondary button looses night leeches that hunt the bleeding";
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            // Leech damage is Might times Share, rounded. Unlike the bolt value, it can be 0.
            return Loc.T("legend_power_pellerel_vein_tearer_leeches", new object[] { LeechesOf(item).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(LegendKit.Might(item) * Share).ToString(CultureInfo.InvariantCulture) });
        }
    }

    internal sealed class VeinRupture
    {
        internal int Every = 4;
        internal float Window = 10f;
        internal float Mult = 1.5f;
        internal float Radius = 4f;
        internal float GrownRadius = 7f;
        internal string Look = "vfx_BloodDeath";
        internal string Sound = "sfx_weapons_blood_impact";

        internal float RadiusOf(ItemDrop.ItemData item) { return Mathf.Lerp(Radius, GrownRadius, PellerelVeinTearer.Growth(item)); }

        internal string Forge()
        {
            return ", and every " + Every.ToString(CultureInfo.InvariantCulture) + "th bolt into a bleeding foe tears the whole wound open";
        }

        internal string Describe()
        {
            // Mult is shown as a percentage, so 1.5 appears as "150".
            return Loc.T("legend_power_pellerel_vein_tearer_rupture", new object[] { Every.ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(Mult * 100f).ToString(CultureInfo.InvariantCulture) });
        }
    }

    internal sealed class BloodBloom
    {
        internal float Radius = 7f;
        internal float GrownRadius = 12f;
        internal float Share = 0.5f;
        internal float Push = 40f;
        internal float Cooldown = 3f;
        internal string Look = "vfx_BloodDeath";
        internal string Sound = "sfx_wraith_attack_hit";

        internal float RadiusOf(ItemDrop.ItemData item) { return Mathf.Lerp(Radius, GrownRadius, PellerelVeinTearer.Growth(item)); }

        internal string Forge() { return ", and a bleeding foe that dies bursts in a bloom of blood up to " + GrownRadius.ToString("0.#", CultureInfo.InvariantCulture) + " m wide"; }

        internal string Describe(ItemDrop.ItemData item)
        {
            // Growth 0.5 gives a 9.5 m radius, which rounds to the even 10.
            return Loc.T("legend_power_pellerel_vein_tearer_bloom", new object[] { Mathf.RoundToInt(RadiusOf(item)).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(LegendKit.Might(item) * Share).ToString(CultureInfo.InvariantCulture) });
        }
    }

    internal sealed class RedFeast
    {
        internal float Hold = 0.8f;
        internal float Radius = 6f;
        internal float GrownRadius = 9f;
        internal float Lasts = 5f;
        internal float GrownLasts = 8f;
        internal float Every = 0.5f;
        internal float Share = 0.16f;
        internal float Reach = 30f;
        internal float Ahead = 4f;
        internal float Drink = 2f;
        internal string Look = "fx_TickBloodHit";
        internal string Burst = "vfx_BloodDeath";
        internal string Sound = "sfx_tick_attack_drain";
        internal string Start = "sfx_wraith_attack";
        internal Color Tone = new Color(0.5f, 0f, 0.125f, 1f);

        internal float RadiusOf(ItemDrop.ItemData item) { return Mathf.Lerp(Radius, GrownRadius, PellerelVeinTearer.Growth(item)); }
        /// <summary>
        /// Growth 0.5 gives a 7.5 m radius and 6.5 s.
        /// </summary>
        internal float LastsOf(ItemDrop.ItemData item) { return Mathf.Lerp(Lasts, GrownLasts, PellerelVeinTearer.Growth(item)); }

        internal string Forge()
        {
            PellerelVeinTearer.BuildLook(this);
            return ", and a full bar held on the legend key opens the Red Feast, a blood vortex that drinks for " + Lasts.ToString("0.#", CultureInfo.InvariantCulture) + " s";
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            return Loc.T("legend_power_pellerel_vein_tearer_feast", new object[] { Mathf.RoundToInt(RadiusOf(item)).ToString(CultureInfo.InvariantCulture), LastsOf(item).ToString("0.#", CultureInfo.InvariantCulture) });
        }
    }

    /// <summary>
    /// Each instance lives on its own GameObject made by Make. Update spins it, pulses its light
    /// and spawns puffs until Until, then destroys it.
    /// </summary>
    internal sealed class VeinFeastLook : MonoBehaviour
    {
        internal float Radius = 6f;
        internal string Look = "fx_TickBloodHit";
        internal Color Tone = new Color(0.5f, 0f, 0.125f, 1f);
        /// <summary>
        /// Time.time at which Update destroys the object.
        /// </summary>
        internal float Until;
        private const int RingPoints = 40;
        private const int Arms = 3;
        private const int ArmPoints = 12;
        private Light _lamp;
        /// <summary>
        /// Starts at 0, so the first Update spawns a puff at once.
        /// </summary>
        private float _puffAt;
        /// <summary>
        /// Together with Until, gives the full lifetime that the light's fade is measured against.
        /// </summary>
        private float _born;

        internal static VeinFeastLook Make(Vector3 at, float radius, float lasts, RedFeast rule)
        {
            GameObject made = new GameObject("MP_VeinTearer_Feast");
            made.transform.position = at + Vector3.up * 0.06f;
            VeinFeastLook look = made.AddComponent<VeinFeastLook>();
            look.Radius = radius;
            look.Until = Time.time + lasts;
            look._born = Time.time;
            // A null rule keeps the field defaults for the puff effect and the tint.
            if (rule != null) { look.Look = rule.Look; look.Tone = rule.Tone; }

            // Brightens red by 1.8 and blue by 1.5, clamped to 1. The default tone (0.5, 0, 0.125)
            // becomes (0.9, 0, 0.1875).
            Color glow = new Color(Mathf.Clamp01(look.Tone.r * 1.8f), look.Tone.g, Mathf.Clamp01(look.Tone.b * 1.5f), 1f);
            Material material = LegendKit.Energy(glow);
            // An outer ring at full radius and an inner one at 62% of it, the outer one drawn
            // thicker.
            look.Ring(made.transform, material, radius, 0.09f);
            look.Ring(made.transform, material, radius * 0.62f, 0.05f);
            // Arms are spaced evenly around the circle: with 3 arms, at 0°, 120° and 240°.
            for (int i = 0; i < Arms; i++) look.Arm(made.transform, material, radius, i * Mathf.PI * 2f / Arms);

            GameObject lampHolder = new GameObject("MP_VeinTearer_FeastLight");
            lampHolder.transform.SetParent(made.transform, false);
            lampHolder.transform.localPosition = Vector3.up * 1.2f;
            look._lamp = FxCalm.Calm(lampHolder.AddComponent<Light>());
            look._lamp.type = LightType.Point;
            look._lamp.color = glow;
            // The light reaches 1.4 times the radius, so a 6 m feast is lit out to 8.4 m.
            look._lamp.range = radius * 1.4f;
            look._lamp.intensity = 2.4f;
            look._lamp.shadows = LightShadows.None;
            LegendFx.Dim(made);
            return look;
        }

        private void Ring(Transform parent, Material mat, float radius, float width)
        {
            GameObject holder = new GameObject("MP_VeinTearer_FeastRing");
            holder.transform.SetParent(parent, false);
            LineRenderer line = holder.AddComponent<LineRenderer>();
            line.useWorldSpace = false;
            // Looping joins the last point to the first, so 40 points draw 40 segments.
            line.loop = true;
            line.positionCount = RingPoints;
            for (int i = 0; i < RingPoints; i++)
            {
                float a = i * Mathf.PI * 2f / RingPoints;
                line.SetPosition(i, new Vector3(Mathf.Cos(a) * radius, 0f, Mathf.Sin(a) * radius));
            }
            Dress(line, mat, width);
        }

        private void Arm(Transform parent, Material mat, float radius, float turn)
        {
            GameObject holder = new GameObject("MP_VeinTearer_FeastArm");
            holder.transform.SetParent(parent, false);
            LineRenderer line = holder.AddComponent<LineRenderer>();
            line.useWorldSpace = false;
            line.positionCount = ArmPoints;
            for (int p = 0; p < ArmPoints; p++)
            {
                // along runs from 0 to 1 over the 12 points. Each arm sweeps 1.1π (198°) while its
                // radius grows from 15% to 100%, and its height drops from 0.65 to 0.05, so it
                // spirals down and outward.
                float along = p / (float)(ArmPoints - 1);
                float a = turn + along * Mathf.PI * 1.1f;
                float r = Mathf.Lerp(radius * 0.15f, radius, along);
                line.SetPosition(p, new Vector3(Mathf.Cos(a) * r, 0.05f + 0.6f * (1f - along), Mathf.Sin(a) * r));
            }
            Dress(line, mat, 0.06f);
        }

        private static void Dress(LineRenderer line, Material mat, float width)
        {
            line.widthMultiplier = width;
            line.sharedMaterial = mat;
            // Both ends of the line take the material's color, so the line has one flat tint.
            line.startColor = mat.color;
            line.endColor = mat.color;
            line.numCapVertices = 2;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
        }

        private void Update()
        {
            float now = Time.time;
            if (now >= Until)
            {
                Destroy(gameObject);
                return;
            }

            // Turns 70° a second about the vertical. The rings and arms use local space, so they
            // turn with it.
            transform.Rotate(Vector3.up, 70f * Time.deltaTime);
            // remaining falls from 1 to 0 over the lifetime. The 0.1 floor avoids dividing by zero
            // for very short feasts. The light goes from 2.8 to 1.2, plus a ±0.5 flicker.
            float remaining = Mathf.Clamp01((Until - now) / Mathf.Max(0.1f, Until - _born));
            if (_lamp != null) _lamp.intensity = 1.2f + 1.6f * remaining + 0.5f * Mathf.Sin(now * 7f);

            if (now < _puffAt) return;
            _puffAt = now + LegendFx.Slow(0.6f, 0.35f);
            float a = Random.value * Mathf.PI * 2f;
            // The square root spreads puffs evenly over the disc's area instead of bunching them
            // at the centre, within 90% of Radius.
            float r = Radius * Mathf.Sqrt(Random.value) * 0.9f;
            Vector3 where = LegendKit.Ground(transform.position + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r));
            GameObject puff = LegendFx.Show(Look, where + Vector3.up * 0.3f, Quaternion.identity, LegendFx.Big(0.9f, 1.3f), 2f, FxNear.Push);
            if (puff != null) LegendKit.Repaint(puff, Tone, 1.6f);
        }
    }
}
