/*
 * Defines six configurable item powers and two MonoBehaviours. Each WyrmClass subclass builds its
 * own state object from a parameter dictionary in Attach. Its Forge, Describe and, for four of
 * them, Forget take an object state and cast it back to that same type, returning empty text or
 * doing nothing when the cast fails. DragonBreathGlow pulses the emission of an object's glowing
 * pieces and drives a body lamp and an eye lamp. SolvefenWyrm steers a floating head beside its
 * owner: it grows the head in, lunges it at points, and shrinks it away before destroying its own
 * GameObject.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Configs;
using Jotunn.Utils;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Ember heart.
    /// </summary>
    internal sealed class EmberHeartClass : WyrmClass
    {
        internal const string Key = "ember_heart";
        internal override string Name { get { return Key; } }

        /// <summary>
        /// Each setting is read with Num or Tone, passing the state field's own initial value and,
        /// for numbers, a lower and an upper bound; the problems list is not touched here.
        /// </summary>
        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            EmberHeart c = new EmberHeart();
            c.Bonus = Num(p, "bonus", c.Bonus, 0f, 0.5f);
            c.GrownBonus = Num(p, "grown_bonus", c.GrownBonus, 0f, 0.5f);
            c.Period = Num(p, "period", c.Period, 0.5f, 12f);
            c.Low = Num(p, "low", c.Low, 0f, 4f);
            c.High = Num(p, "high", c.High, 0f, 6f);
            c.Eyes = Num(p, "eyes", c.Eyes, 0f, 8f);
            c.Lamp = Num(p, "lamp", c.Lamp, 0f, 8f);
            c.Reach = Num(p, "reach", c.Reach, 0.5f, 8f);
            // The key names differ from the fields: "tint" sets Ember and "eye_tint" sets Blood.
            c.Ember = Tone(p, "tint", c.Ember);
            c.Blood = Tone(p, "eye_tint", c.Blood);
            return c;
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            EmberHeart c = state as EmberHeart;
            if (c == null)
            {
                // Empty text whenever state is not an EmberHeart, including when it is null.
                return "";
            }
            return c.Forge(legend);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            EmberHeart c = state as EmberHeart;
            if (c == null)
            {
                return "";
            }
            return c.Describe(item);
        }
    }

    /// <summary>
    /// Ember scales.
    /// </summary>
    internal sealed class EmberScalesClass : WyrmClass
    {
        internal const string Key = "ember_scales";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            // Only this class checks Shipped before reading anything; when it fails, Attach
            // returns null and the casts in Forge and Describe then give empty text.
            if (!Shipped(legend, Key, problems))
            {
                return null;
            }
            EmberScales c = new EmberScales();
            c.Share = Num(p, "share", c.Share, 0f, 4f);
            // Counts are read with Int and held between 1 and 9, grown and ungrown alike.
            c.Scales = Int(p, "scales", c.Scales, 1, 9);
            c.GrownScales = Int(p, "grown_scales", c.GrownScales, 1, 9);
            c.Speed = Num(p, "speed", c.Speed, 8f, 120f);
            c.Range = Num(p, "range", c.Range, 4f, 60f);
            c.Spread = Num(p, "spread", c.Spread, 0f, 45f);
            c.Burst = Num(p, "burst", c.Burst, 0f, 10f);
            c.BurstShare = Num(p, "burst_share", c.BurstShare, 0f, 4f);
            c.Fire = Num(p, "fire", c.Fire, 0f, 1f);
            c.Push = Num(p, "push", c.Push, 0f, 400f);
            c.Cooldown = Num(p, "cooldown", c.Cooldown, 0f, 10f);
            c.Scale = Num(p, "scale", c.Scale, 0.2f, 3f);
            // String settings go through LegendDefinitions.Str with no bounds, again passing the
            // field's initial value.
            c.Source = LegendDefinitions.Str(p, "source", c.Source);
            c.Cast = LegendDefinitions.Str(p, "cast", c.Cast);
            c.Hit = LegendDefinitions.Str(p, "hit", c.Hit);
            c.Sound = LegendDefinitions.Str(p, "sound", c.Sound);
            return c;
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            EmberScales c = state as EmberScales;
            if (c == null)
            {
                return "";
            }
            return c.Forge(legend);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            EmberScales c = state as EmberScales;
            // Unlike Forge, Describe also needs Made to be non-null, so a state that is attached
            // but has no Made value describes as empty.
            if (c == null || c.Made == null)
            {
                return "";
            }
            return c.Describe(item);
        }
    }

    /// <summary>
    /// Dragon's bite.
    /// </summary>
    internal sealed class DragonsBiteClass : WyrmClass
    {
        internal const string Key = "dragons_bite";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            DragonsBite c = new DragonsBite();
            c.Reach = Num(p, "reach", c.Reach, 1f, 15f);
            c.Lane = Num(p, "lane", c.Lane, 0.3f, 5f);
            c.Share = Num(p, "share", c.Share, 0f, 6f);
            c.Fire = Num(p, "fire", c.Fire, 0f, 1f);
            c.Push = Num(p, "push", c.Push, 0f, 400f);
            c.Stagger = Num(p, "stagger", c.Stagger, 0f, 20f);
            c.Bleed = Num(p, "bleed", c.Bleed, 0f, 30f);
            c.BleedShare = Num(p, "bleed_share", c.BleedShare, 0f, 1f);
            c.Cooldown = Num(p, "cooldown", c.Cooldown, 0f, 60f);
            c.Flash = Num(p, "flash", c.Flash, 0f, 20f);
            c.Look = LegendDefinitions.Str(p, "look", c.Look);
            c.Wound = LegendDefinitions.Str(p, "wound", c.Wound);
            c.Sound = LegendDefinitions.Str(p, "sound", c.Sound);
            c.Snarl = LegendDefinitions.Str(p, "snarl", c.Snarl);
            return c;
        }

        /// <summary>
        /// The null-conditional call skips Forget when state is null or of another type; EmberHeart
        /// and EmberScales do not override Forget.
        /// </summary>
        internal override void Forget(Legend legend, object state)
        {
            (state as DragonsBite)?.Forget();
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            DragonsBite c = state as DragonsBite;
            if (c == null)
            {
                return "";
            }
            return c.Forge(legend);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            DragonsBite c = state as DragonsBite;
            if (c == null)
            {
                return "";
            }
            return c.Describe(item);
        }
    }

    /// <summary>
    /// Root-gnaw source.
    /// </summary>
    internal sealed class RootGnawClass : WyrmClass
    {
        internal const string Key = "root_gnaw";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            RootGnaw c = new RootGnaw();
            c.Bursts = Int(p, "bursts", c.Bursts, 1, 12);
            c.GrownBursts = Int(p, "grown_bursts", c.GrownBursts, 1, 12);
            c.Step = Num(p, "step", c.Step, 0.5f, 6f);
            c.Radius = Num(p, "radius", c.Radius, 0.5f, 8f);
            c.Share = Num(p, "share", c.Share, 0f, 4f);
            c.Fire = Num(p, "fire", c.Fire, 0f, 1f);
            c.Push = Num(p, "push", c.Push, 0f, 400f);
            c.Stagger = Num(p, "stagger", c.Stagger, 0f, 20f);
            c.Gap = Num(p, "gap", c.Gap, 0.02f, 0.5f);
            // Cooldown's floor here is 0.5, while Gap may go as low as 0.02.
            c.Cooldown = Num(p, "cooldown", c.Cooldown, 0.5f, 60f);
            c.Look = LegendDefinitions.Str(p, "look", c.Look);
            c.Spark = LegendDefinitions.Str(p, "spark", c.Spark);
            c.Sound = LegendDefinitions.Str(p, "sound", c.Sound);
            return c;
        }

        internal override void Forget(Legend legend, object state)
        {
            (state as RootGnaw)?.Forget();
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            RootGnaw c = state as RootGnaw;
            if (c == null)
            {
                return "";
            }
            return c.Forge(legend);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            RootGnaw c = state as RootGnaw;
            if (c == null)
            {
                return "";
            }
            return c.Describe(item);
        }
    }

    /// <summary>
    /// Nidhoggr's Breath source.
    /// </summary>
    internal sealed class NidhoggsBreathClass : WyrmClass
    {
        internal const string Key = "nidhoggs_breath";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            NidhoggsBreath c = new NidhoggsBreath();
            // Crowd and Licks are integers; Angle is kept strictly inside 5 to 89.
            c.Crowd = Int(p, "crowd", c.Crowd, 1, 12);
            c.Range = Num(p, "range", c.Range, 2f, 30f);
            c.Angle = Num(p, "angle", c.Angle, 5f, 89f);
            c.Licks = Int(p, "licks", c.Licks, 1, 20);
            c.Every = Num(p, "every", c.Every, 0.05f, 1f);
            c.Share = Num(p, "share", c.Share, 0f, 4f);
            c.Drink = Num(p, "drink", c.Drink, 0f, 1f);
            c.MostDrink = Num(p, "most_drink", c.MostDrink, 0f, 1f);
            c.Cooldown = Num(p, "cooldown", c.Cooldown, 1f, 180f);
            c.GrownCooldown = Num(p, "grown_cooldown", c.GrownCooldown, 1f, 180f);
            c.Push = Num(p, "push", c.Push, 0f, 400f);
            c.Look = LegendDefinitions.Str(p, "look", c.Look);
            c.Hit = LegendDefinitions.Str(p, "hit", c.Hit);
            c.Start = LegendDefinitions.Str(p, "start", c.Start);
            c.End = LegendDefinitions.Str(p, "end", c.End);
            c.Mend = LegendDefinitions.Str(p, "mend", c.Mend);
            return c;
        }

        internal override void Forget(Legend legend, object state)
        {
            (state as NidhoggsBreath)?.Forget();
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            NidhoggsBreath c = state as NidhoggsBreath;
            if (c == null)
            {
                return "";
            }
            return c.Forge(legend);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            NidhoggsBreath c = state as NidhoggsBreath;
            if (c == null)
            {
                return "";
            }
            return c.Describe(item);
        }
    }

    /// <summary>
    /// Wyrm wakes source.
    /// </summary>
    internal sealed class WyrmWakesClass : WyrmClass
    {
        internal const string Key = "wyrm_wakes";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            WyrmWakes c = new WyrmWakes();
            c.Hold = Num(p, "hold", c.Hold, 0.2f, 4f);
            c.Lasts = Num(p, "lasts", c.Lasts, 2f, 60f);
            c.GrownLasts = Num(p, "grown_lasts", c.GrownLasts, 2f, 60f);
            c.Every = Num(p, "every", c.Every, 0.2f, 5f);
            c.Reach = Num(p, "reach", c.Reach, 2f, 40f);
            c.Share = Num(p, "share", c.Share, 0f, 6f);
            c.Fire = Num(p, "fire", c.Fire, 0f, 1f);
            // SpitEvery is the only integer setting in this file whose lower bound is 0; every
            // other Int call starts at 1.
            c.SpitEvery = Int(p, "spit_every", c.SpitEvery, 0, 10);
            c.SpitShare = Num(p, "spit_share", c.SpitShare, 0f, 6f);
            c.Push = Num(p, "push", c.Push, 0f, 400f);
            c.Stagger = Num(p, "stagger", c.Stagger, 0f, 20f);
            c.Cooldown = Num(p, "cooldown", c.Cooldown, 5f, 600f);
            c.GrownCooldown = Num(p, "grown_cooldown", c.GrownCooldown, 5f, 600f);
            c.Stamina = Num(p, "stamina", c.Stamina, 0f, 100f);
            c.Size = Num(p, "size", c.Size, 0.3f, 3f);
            c.Rise = LegendDefinitions.Str(p, "rise", c.Rise);
            c.Roar = LegendDefinitions.Str(p, "roar", c.Roar);
            c.Bitten = LegendDefinitions.Str(p, "bitten", c.Bitten);
            c.Chomp = LegendDefinitions.Str(p, "chomp", c.Chomp);
            c.Vanish = LegendDefinitions.Str(p, "vanish", c.Vanish);
            return c;
        }

        internal override void Forget(Legend legend, object state)
        {
            (state as WyrmWakes)?.Forget();
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            WyrmWakes c = state as WyrmWakes;
            if (c == null)
            {
                return "";
            }
            return c.Forge(legend);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            WyrmWakes c = state as WyrmWakes;
            if (c == null)
            {
                return "";
            }
            return c.Describe(item);
        }
    }

    /// <summary>
    /// Dragon breath glow.
    /// </summary>
    /// <remarks>
    /// Pulses the emission of the item's glowing pieces and drives a body lamp and an eye lamp.
    /// </remarks>
    internal sealed class DragonBreathGlow : MonoBehaviour
    {
        internal Player Owner;

        /// <summary>
        /// _biggest is the renderer with the largest bounds; the body lamp is moved to its center
        /// every frame.
        /// </summary>
        private Renderer _biggest;
        private Light _lamp;
        private Light _eye;
        /// <summary>
        /// A per-instance offset added to Time.time so separate glows do not pulse in step.
        /// </summary>
        private float _phase;
        private MaterialPropertyBlock _block;

        /// <summary>
        /// Period is seconds per pulse cycle and is floored at 0.5 in Update; Low and High are the
        /// pulse limits before the Shine factor.
        /// </summary>
        internal float Period = 3.2f;
        internal float Low = 0.3f;
        internal float High = 1.7f;
        internal float Eyes = 2.4f;
        internal float Lamp = 1.6f;
        internal float Reach = 2.2f;
        internal Color Ember = Solvefen.Glow;
        internal Color Blood = Solvefen.EyeRed;
        /// <summary>
        /// Clamped to 0..1 in Update; it scales the pulse between 35% and 100% and the eye between
        /// 55% and 100%.
        /// </summary>
        internal float Shine = 1f;

        /// <summary>
        /// _lit and _base are parallel: _base[i] is the original emission of _lit[i], and Start
        /// appends to both together so the indices stay matched.
        /// </summary>
        private readonly List<Renderer> _lit = new List<Renderer>(4);
        private readonly List<Color> _base = new List<Color>(4);

        // Current pulse strength, updated every frame.
        internal float Pulse { get; private set; }

        private void Start()
        {
            // Random.value lies in 0..1, so the offset is up to ten seconds into the cycle.
            _phase = UnityEngine.Random.value * 10f;
            _block = new MaterialPropertyBlock();

            // The largest renderer carries the lamp; every emissive piece joins the pulse.
            float byArea = 0f;
            // The true argument includes inactive children.
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            {
                if (LegendLit.Skipped(r) || HeldLooks.Aura(r.transform))
                {
                    continue;
                }
                // The comparison uses the squared length of the bounds size, a squared diagonal
                // rather than an area. It runs before the emission checks, so a renderer with no
                // emission can still become _biggest.
                if (r.bounds.size.sqrMagnitude > byArea)
                {
                    byArea = r.bounds.size.sqrMagnitude;
                    _biggest = r;
                }
                Material m = r.sharedMaterial;
                if (m == null || !m.HasProperty(LegendLit.Emission))
                {
                    continue;
                }
                Color e = m.GetColor(LegendLit.Emission);
                // Emission at or below 0.001 in every channel counts as unlit, and that piece is
                // left alone.
                if (e.maxColorComponent <= 0.001f)
                {
                    continue;
                }
                _lit.Add(r);
                // The piece's own emission, scaled by the pulse.
                _base.Add(e);
            }

            // On the dedicated server there is no renderer, so nothing here but the bookkeeping.
            if (Jotunn.Managers.GUIManager.IsHeadless())
            {
                return;
            }

            // One shadowless lamp for the whole body rather than a light per piece.
            GameObject go = new GameObject("MP_WyrmBreathLamp");
            go.transform.SetParent(transform, false);
            _lamp = FxCalm.Calm(go.AddComponent<Light>());
            _lamp.type = LightType.Point;
            _lamp.shadows = LightShadows.None;
            _lamp.color = Ember;
            // Starts dark; the first Update sets the real intensity.
            _lamp.intensity = 0f;
            _lamp.range = Reach;

            // A small lamp on the eye, if the model has one.
            Transform eye = SolvefenLooks.Find(transform, "NidhoggEye");
            // Without a child of that name _eye stays null and the eye branch in Update is
            // skipped.
            if (eye != null)
            {
                GameObject glow = new GameObject("MP_WyrmEyeLamp");
                glow.transform.SetParent(eye, false);
                _eye = FxCalm.Calm(glow.AddComponent<Light>());
                _eye.type = LightType.Point;
                _eye.shadows = LightShadows.None;
                _eye.color = Blood;
                // The eye lamp's range is fixed and does not follow Reach.
                _eye.range = 0.45f;
                _eye.intensity = Eyes;
            }
        }

        private void Update()
        {
            float t = Time.time + _phase;

            // A slow swell that rests near the bottom of the range rather than sitting in the middle.
            float wave = 0.5f - 0.5f * Mathf.Cos(t * Mathf.PI * 2f / Mathf.Max(0.5f, Period));
            // Raising to 1.4 keeps 0 and 1 but lowers the middle: 0.5 becomes about 0.38 and 0.25
            // about 0.14.
            wave = Mathf.Pow(wave, 1.4f);
            float warmed = Mathf.Clamp01(Shine);
            // With defaults Low 0.3, High 1.7, wave 0.38 and Shine 1, Pulse is 0.3 + 1.4 × 0.38 ≈
            // 0.83; with Shine 0 it is 0.35 times that.
            Pulse = Mathf.Lerp(Low, High, wave) * (0.35f + 0.65f * warmed);

            // Unity's null test also catches renderers destroyed since Start, so those entries are
            // skipped without breaking the index pairing.
            for (int i = 0; i < _lit.Count; i++)
            {
                Renderer r = _lit[i];
                if (r == null)
                {
                    continue;
                }
                // The renderer's current block is fetched first so only emission is overwritten
                // and any other values already set on it are kept.
                r.GetPropertyBlock(_block);
                // The original emission is scaled by Pulse and passed through FxCalm.Emit together
                // with the piece's material.
                _block.SetColor(LegendLit.Emission, FxCalm.Emit(_base[i] * Pulse, r.sharedMaterial));
                r.SetPropertyBlock(_block);
            }

            if (_lamp != null)
            {
                if (_biggest != null)
                {
                    _lamp.transform.position = _biggest.bounds.center;
                }
                // With Lamp 1.6 and Pulse 0.83 the intensity is 1.6 × 0.83 × 0.8 ≈ 1.06.
                _lamp.intensity = Lamp * Pulse * 0.8f;
                // The range swings from 70% of Reach at the bottom of the wave to all of it at the
                // top; with 2.2 that is 1.54 to 2.2.
                _lamp.range = Reach * (0.7f + 0.3f * wave);
            }

            // The eye flickers slightly on top of the steady glow.
            if (_eye != null)
            {
                // Perlin noise gives roughly 0..1, so flicker stays near 0.92 to 1; the eye
                // follows Shine but not Pulse.
                float flicker = 0.92f + 0.08f * Mathf.PerlinNoise(t * 2.3f, 0.41f);
                _eye.intensity = Eyes * (0.55f + 0.45f * warmed) * flicker;
            }
        }

        /// <summary>
        /// Clear the property blocks so the pieces show their own emission again.
        /// </summary>
        private void OnDestroy()
        {
            foreach (Renderer r in _lit)
            {
                if (r != null)
                {
                    // A null block removes the overrides set in Update.
                    r.SetPropertyBlock(null);
                }
            }
        }
    }

    /// <summary>
    /// Jackvalheim wyrm.
    /// </summary>
    /// <remarks>
    /// A serpent head that hovers beside its owner and lunges at prey. A remote copy lunges only
    /// when it reads a new call from its owner.
    /// </remarks>
    internal sealed class SolvefenWyrm : MonoBehaviour
    {
        internal Player Owner;

        /// <summary>
        /// When Remote is true, Update polls the owner's call through Listen; Heard is the last
        /// call value acted on.
        /// </summary>
        internal bool Remote;
        internal float Heard;

        /// <summary>
        /// Size scales the home offsets, the mouth distance, the lunge stand-off and the drawn
        /// scale.
        /// </summary>
        internal float Size = 1f;

        private Vector3 _vel;
        private Vector3 _target;
        /// <summary>
        /// Starting ten seconds in the past makes the elapsed time far above 0.34, so no lunge
        /// plays until Lunge is called.
        /// </summary>
        private float _lungeAt = -10f;
        private float _lookUntil;
        private Vector3 _lookAt;
        private float _born;
        /// <summary>
        /// Negative means not leaving; once set, it holds the time the fade began.
        /// </summary>
        private float _leaveAt = -1f;

        /// <summary>
        /// Where the jaws open, a fixed distance in front of the head.
        /// </summary>
        internal Vector3 Mouth { get { return transform.position + transform.forward * (0.55f * Size); } }

        private void Start()
        {
            _born = Time.time;
            // The first Update overwrites this with at least 0.02, because grown is 0 at birth.
            transform.localScale = Vector3.one * 0.05f;
        }

        /// <summary>
        /// Snap the jaws at a point.
        /// </summary>
        internal void Lunge(Vector3 at)
        {
            // Lunge also calls Look, so the head keeps facing the target for 0.8 s, longer than
            // the 0.34 s lunge.
            _target = at;
            _lungeAt = Time.time;
            Look(at);
        }

        /// <summary>
        /// Face a point for a short while.
        /// </summary>
        internal void Look(Vector3 at)
        {
            _lookAt = at;
            _lookUntil = Time.time + 0.8f;
        }

        /// <summary>
        /// Answer the owner's call once per new value heard; leave when the call stops.
        /// </summary>
        private void Listen()
        {
            // A value under 1, including the default 0 when nothing is read, is taken as the call
            // having stopped.
            float said = LegendLit.Read(Owner, "MP_JackWyrm", 0f);
            if (said < 1f)
            {
                Leave();
                return;
            }
            // A call acts only when it exceeds Heard by more than 0.5: with Heard at 3, a value of
            // 3.4 is ignored and 4 triggers a lunge.
            if (said <= Heard + 0.5f)
            {
                return;
            }
            // Heard is updated before the prey search, so a call with no prey within 14 is still
            // used up.
            Heard = said;
            Character prey = SolvefenLooks.Prey(Owner, 14f);
            if (prey != null)
            {
                SolvefenLooks.RemoteLunges++;
                Lunge(prey.GetCenterPoint());
            }
        }

        /// <summary>
        /// Start shrinking away; the object is destroyed once it has faded out.
        /// </summary>
        internal void Leave()
        {
            // Only the first call sets the time, so repeated calls each frame do not restart the
            // fade.
            if (_leaveAt < 0f)
            {
                _leaveAt = Time.time;
            }
        }

        private Vector3 Home()
        {
            // With Size 1 the head rests 0.95 to the right, 2.05 up and 0.35 behind the owner.
            Transform t = Owner.transform;

            // Up, out to the right and a step behind the owner.
            return t.position + t.right * (0.95f * Size) + Vector3.up * (2.05f * Size) - t.forward * (0.35f * Size);
        }

        private void Update()
        {
            // A missing or dead owner starts the fade. Listen runs only while the owner is alive,
            // the copy is remote and no fade has begun, so it never reads a null Owner.
            if (Owner == null || Owner.IsDead())
            {
                Leave();
            }
            else if (Remote && _leaveAt < 0f)
            {
                Listen();
            }

            // Grows from 0 to 1 over the first 0.45 s after Start.
            float grown = Mathf.Clamp01((Time.time - _born) / 0.45f);
            // The fade takes 0.45 s: 0.2 s after Leave, gone is 1 − 0.2 / 0.45 ≈ 0.56.
            float gone = _leaveAt < 0f ? 1f : Mathf.Clamp01(1f - (Time.time - _leaveAt) / 0.45f);
            if (_leaveAt >= 0f && gone <= 0f)
            {
                Destroy(gameObject);
                return;
            }
            // With Size 1, fully grown and not leaving, the scale is 0.45; 0.02 is the floor.
            transform.localScale = Vector3.one * Mathf.Max(0.02f, 0.45f * Size * grown * gone);

            // The grow and fade above still run without an owner; everything below needs Owner.
            if (Owner == null)
            {
                return;
            }

            Vector3 home = Home();
            float lunged = Time.time - _lungeAt;

            Vector3 goal = home;
            // k follows half a sine over 0.34 s, reaching 1 at 0.17 s and falling back to 0.
            if (lunged < 0.34f)
            {
                float k = Mathf.Sin(Mathf.Clamp01(lunged / 0.34f) * Mathf.PI);
                // The lunge stops short of the target by 0.6 × Size along the line from home; a
                // target 5 m from home with Size 1 gives a point 4.4 m out.
                Vector3 at = _target - (_target - home).normalized * (0.6f * Size);
                goal = Vector3.Lerp(home, at, k);
                // During the lunge the position is set directly and _vel is left as it was;
                // afterwards SmoothDamp carries the head back from wherever the lunge left it.
                transform.position = goal;
            }
            else
            {
                transform.position = Vector3.SmoothDamp(transform.position, goal, ref _vel, 0.18f);
            }

            // Face the looked-at point while it lasts, otherwise the owner's facing.
            Vector3 face = Time.time < _lookUntil ? _lookAt - transform.position : Owner.transform.forward;
            // Vectors this short are skipped so LookRotation is never handed a near-zero
            // direction.
            if (face.sqrMagnitude > 0.01f)
            {
                // A slow rock of the whole head about its own roll.
                float rock = Mathf.Sin((Time.time - _born) * 2.1f) * 6f;
                // The roll rocks by up to ±6 degrees, one swing every 2π / 2.1 ≈ 3 s of the head's
                // age.
                Quaternion aim = Quaternion.LookRotation(face.normalized, Vector3.up) * Quaternion.Euler(0f, 0f, rock);
                // The blend factor is deltaTime × 10, about 0.17 per frame at 60 fps, clamped so
                // long frames snap straight to the aim.
                transform.rotation = Quaternion.Slerp(transform.rotation, aim, Mathf.Clamp01(Time.deltaTime * 10f));
            }
        }
    }
}
