/*
 * Moves a named tree part from one model onto a creature, keeps its placement under a fit scale
 * and shift, hides it, and later grows it from nothing to full size with an eased wobble. Attach
 * must run before Grow, because Hide records the full scale and the renderers that Grow and Update
 * rely on. Three tuning holders for a weapon's powers blend each value between a base figure and a
 * grown figure by the item's growth, and turn the results into invariant-culture text. A small
 * light component fades out and then destroys its object.
 */
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>The trees fit onto the creature: hidden until <see cref="Grow"/> is called, then
    /// scaled up out of nothing over a few seconds.</summary>
    internal sealed class MosskinTrees : MonoBehaviour
    {
        /// <summary>
        /// Growth has begun once _began holds a time. It starts at -1, and Grow sets it to
        /// Time.time, which is never negative.
        /// </summary>
        internal bool Grown => _began >= 0f;

        internal static MosskinTrees Attach(GameObject creature, GameObject ours)
        {
            if (creature == null || ours == null) return null;

            Transform holder = null;
            // The search includes inactive children and takes the first transform whose name
            // matches Part.
            foreach (var found in ours.GetComponentsInChildren<Transform>(true))
                if (found.name == Part) { holder = found; break; }
            if (holder == null) { Plugin.Detail("Mosskin: this model carries no trees, so his back stays bare when he rages."); return null; }

            var creatureRoot = creature.transform;
            var scale = MosskinBind.FitScale;
            // The part's position is taken in the creature's local space, multiplied by FitScale
            // and offset by FitShift.
            var localPos = creatureRoot.InverseTransformPoint(holder.position) * scale + MosskinBind.FitShift;
            var localRot = Quaternion.Inverse(creatureRoot.rotation) * holder.rotation;
            var lossy = creatureRoot.lossyScale.x;
            // The local scale is the part's world x-scale relative to the creature's, times the
            // fit: a holder at 2, a creature at 4 and a fit of 1.5 give 0.75. A creature scale
            // near zero skips the division and uses the fit alone.
            var local = lossy > 1e-4f ? (holder.lossyScale.x / lossy) * scale : scale;

            // Reparenting with worldPositionStays false lets the computed local values be applied
            // directly.
            holder.SetParent(creatureRoot, false);
            holder.localPosition = localPos;
            holder.localRotation = localRot;
            holder.localScale = Vector3.one * local;

            var carrier = AttachPoint(creatureRoot);
            // This second reparenting keeps the world placement just set, so the trees follow the
            // carrier bone without moving.
            if (carrier != null) holder.SetParent(carrier, true);
            holder.gameObject.SetActive(true);

            // An existing component is reused rather than stacked. Hide runs after localScale is
            // set, so the full scale it records is the fitted one.
            var trees = holder.gameObject.GetComponent<MosskinTrees>();
            if (trees == null) trees = holder.gameObject.AddComponent<MosskinTrees>();
            trees.Hide();

            Plugin.Detail("Mosskin's trees wait on " + (carrier != null ? carrier.name : "the creature itself") + ", scaled by " + local.ToString("0.00") + ".");
            return trees;
        }

        /// <summary>
        /// Searches inactive children too, and returns null for a null creature.
        /// </summary>
        internal static MosskinTrees On(GameObject creature) =>
            creature != null ? creature.GetComponentInChildren<MosskinTrees>(true) : null;

        private static Transform AttachPoint(Transform root)
        {
            // Names are tried in the order listed in Holds, so an earlier name wins even if a
            // later one sits higher in the hierarchy.
            foreach (var name in Holds)
            foreach (var found in root.GetComponentsInChildren<Transform>(true))
                if (found.name == name) return found;
            return null;
        }

        private void Hide()
        {
            // Stores the fitted scale as Update's target before collapsing the part to zero, then
            // switches off every renderer found, inactive ones included.
            _full = transform.localScale;
            _shown = GetComponentsInChildren<Renderer>(true);
            transform.localScale = Vector3.zero;
            foreach (var shown in _shown) if (shown != null) shown.enabled = false;
        }

        internal void Grow()
        {
            // A second call is ignored, so the growth never restarts.
            if (Grown) return;
            _began = Time.time;
            // Only the renderers recorded by Hide are switched back on. Update raises the scale
            // itself.
            if (_shown == null) return;
            foreach (var shown in _shown) if (shown != null) shown.enabled = true;
        }

        private float _began = -1f;
        private Vector3 _full;
        private Renderer[] _shown;

        private void Update()
        {
            // The finally block records the time even on the early return.
            var perf = Timing.Begin();
            try
            {
                if (!Grown) return;
                // t runs from 0 to 1 over Seconds.
                var t = Mathf.Clamp01((Time.time - _began) / Seconds);
                // A cubic ease-out that starts fast and finishes slow: at t = 0.5, ease is 0.875.
                var ease = 1f - (1f - t) * (1f - t) * (1f - t);
                // A damped wobble of up to 8% that fades to nothing by the end. At t = 0.5,
                // sin(1.5π) = -1 gives 0.96, so the scale is 0.875 × 0.96 = 0.84 of full.
                var swell = t < 1f ? 1f + Mathf.Sin(t * Mathf.PI * 3f) * 0.08f * (1f - t) : 1f;
                transform.localScale = _full * (ease * swell);
                // At t = 1 the scale is exactly full, and disabling the component stops further
                // Update calls.
                if (t >= 1f) enabled = false;
            }
            finally { Timing.Add(UpdateTiming, perf); }
        }

        private const string Part = "MosskinTrees";
        private const float Seconds = 2.5f;
        private static readonly string[] Holds = { "Spine2", "Spine1", "Spine0" };
        private static readonly int UpdateTiming = Timing.Part("MosskinTrees.Update, every one of them");
    }

    /// <summary>
    /// Holds the tuning for a crouched all-in strike and its burst. Each base value pairs with a
    /// Grown value, and the pair is blended by the item's growth.
    /// </summary>
    internal sealed class AllIn
    {
        internal float Bonus = 0.20f;
        internal float GrownBonus = 0.60f;
        internal float Risk = 0.35f;
        internal float Lasts = 1.4f;
        internal float Stamina = 10f;
        internal float Cooldown = 2.0f;
        internal float Pvp = 0.5f;
        internal string Look = "fx_DvergerMage_Support_start";
        internal string Sound = "sfx_dverger_ball_start";
        internal string Hit = "fx_redlightning_burst";
        internal string HitSound = "sfx_weapons_lightning_impact";
        internal Color Tone = new Color(0.85f, 0.05f, 0.05f, 1f);
        internal float BurstShare = 0.25f;
        internal float GrownBurstShare = 0.50f;
        internal float BurstRadius = 3.0f;
        internal float GrownBurstRadius = 5.0f;
        internal int BurstMost = 6;
        internal string Burst = "fx_redlightning_burst";
        internal string Crackle = "fx_lightningweapon_hit";

        /// <summary>
        /// Mathf.Lerp clamps growth to 0..1, so a growth of 0.5 blends 0.20 and 0.60 into 0.40.
        /// </summary>
        internal float BonusOf(ItemDrop.ItemData item) =>
            Mathf.Lerp(Bonus, GrownBonus, WeltetiaWayfinder.Growth(item));

        internal float BurstShareOf(ItemDrop.ItemData item) =>
            Mathf.Lerp(BurstShare, GrownBurstShare, WeltetiaWayfinder.Growth(item));

        internal float BurstRadiusOf(ItemDrop.ItemData item) =>
            Mathf.Lerp(BurstRadius, GrownBurstRadius, WeltetiaWayfinder.Growth(item));

        internal string Forge()
        {
            // Calls Forget before building the text. The text quotes only the grown figures, so
            // 0.60 becomes 60 and a radius of 5.0 prints as 5.
            WeltetiaWayfinder.Forget();
            return ", and a crouched strike goes all in, up to " +
                Mathf.RoundToInt(GrownBonus * 100f).ToString(System.Globalization.CultureInfo.InvariantCulture) +
                "% harder for " + Mathf.RoundToInt(Risk * 100f).ToString(System.Globalization.CultureInfo.InvariantCulture) +
                "% more harm taken while it swings, and ends in Blood Thunder over " +
                GrownBurstRadius.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " m";
        }

        /// <summary>
        /// Fills two localized strings with rounded figures at the item's current growth and joins
        /// them with a newline.
        /// </summary>
        internal string Describe(ItemDrop.ItemData item) =>
            Loc.T("legend_power_weltetia_wayfinder_all_in",
                Mathf.RoundToInt(BonusOf(item) * 100f).ToString(System.Globalization.CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Risk * 100f).ToString(System.Globalization.CultureInfo.InvariantCulture)) + "\n" +
            Loc.T("legend_power_weltetia_wayfinder_blood_thunder",
                Mathf.RoundToInt(BurstShareOf(item) * 100f).ToString(System.Globalization.CultureInfo.InvariantCulture),
                BurstRadiusOf(item).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Holds the tuning for a heal on every few blows. Share, cap and duration are each blended by
    /// growth.
    /// </summary>
    internal sealed class LifeSlash
    {
        internal int Every = 3;
        internal float Window = 8f;
        internal float Share = 0.10f;
        internal float GrownShare = 0.30f;
        internal float Cap = 6f;
        internal float GrownCap = 20f;
        internal float Bleed = 0.03f;
        internal float Lasts = 3f;
        internal float GrownLasts = 6f;
        internal float Pvp = 0.5f;
        internal string Look = "fx_bloodweapon_hit";
        internal string Sound = "sfx_weapons_blood_impact";
        internal string Spill = "vfx_BloodHit";

        internal float ShareOf(ItemDrop.ItemData item) =>
            Mathf.Lerp(Share, GrownShare, WeltetiaWayfinder.Growth(item));

        internal float CapOf(ItemDrop.ItemData item) =>
            Mathf.Lerp(Cap, GrownCap, WeltetiaWayfinder.Growth(item));

        internal float LastsOf(ItemDrop.ItemData item) =>
            Mathf.Lerp(Lasts, GrownLasts, WeltetiaWayfinder.Growth(item));

        /// <summary>
        /// The text quotes Every and the grown cap, not the cap at the current growth.
        /// </summary>
        internal string Forge() =>
            ", and every " + Every.ToString(System.Globalization.CultureInfo.InvariantCulture) +
            " blows a Life Slash heals the wielder, never more than " +
            GrownCap.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " health";

        internal string Describe(ItemDrop.ItemData item) =>
            Loc.T("legend_power_weltetia_wayfinder_life_slash",
                Every.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Mathf.RoundToInt(ShareOf(item) * 100f).ToString(System.Globalization.CultureInfo.InvariantCulture),
                Mathf.RoundToInt(CapOf(item)).ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Holds the tuning for a storm of strikes. Strike count and radius are blended by growth.
    /// </summary>
    internal sealed class Bloodstorm
    {
        internal float Hold = 0.95f;
        internal int Strikes = 3;
        internal int GrownStrikes = 9;
        internal float Radius = 8f;
        internal float GrownRadius = 14f;
        internal float Share = 0.9f;
        internal float Drink = 0.08f;
        internal float Cap = 30f;
        internal float Push = 30f;
        internal string Look = "fx_redlightning_burst";
        internal string Strike = "fx_Lightning_red";
        internal string Burst = "vfx_BloodDeath";
        internal string Spill = "vfx_BloodHit";
        internal string Sound = "sfx_thunder";
        /// <summary>The pause between one bolt striking and the next, in seconds.</summary>
        internal float Gap = 0.08f;
        internal Color Tone = new Color(0.85f, 0.05f, 0.05f, 1f);

        /// <summary>
        /// The count is blended and then rounded: a growth of 0.5 gives 6. A growth of 0.25 gives
        /// 4.5, which RoundToInt takes to the even value 4.
        /// </summary>
        internal int StrikesOf(ItemDrop.ItemData item) =>
            Mathf.RoundToInt(Mathf.Lerp(Strikes, GrownStrikes, WeltetiaWayfinder.Growth(item)));

        internal float RadiusOf(ItemDrop.ItemData item) =>
            Mathf.Lerp(Radius, GrownRadius, WeltetiaWayfinder.Growth(item));

        internal string Forge() =>
            ", and a full bar held on the legend key breaks a Bloodstorm of red lightning over up to " +
            GrownStrikes.ToString(System.Globalization.CultureInfo.InvariantCulture) + " foes";

        internal string Describe(ItemDrop.ItemData item) =>
            Loc.T("legend_power_weltetia_wayfinder_bloodstorm",
                StrikesOf(item).ToString(System.Globalization.CultureInfo.InvariantCulture),
                Mathf.RoundToInt(RadiusOf(item)).ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>The short-lived light a Bloodstorm strike throws, fading out and destroying
    /// itself after its life is over.</summary>
    internal sealed class WayfinderFlash : MonoBehaviour
    {
        /// <summary>
        /// Sets how long the flash lasts and its starting brightness. Both can be changed before
        /// Start runs.
        /// </summary>
        internal float Life = 0.6f;
        internal float Bright = 4f;

        private float _born;
        private Light _lamp;

        private void Start()
        {
            _born = Time.time;
            // Without a Light on the object, only the timed destroy happens.
            _lamp = GetComponent<Light>();
        }

        private void Update()
        {
            var age = Time.time - _born;
            // Once the object reaches Life, it removes itself and skips the intensity update.
            if (age >= Life) { Destroy(gameObject); return; }
            if (_lamp != null)
            {
                // The Max keeps a zero Life from dividing by zero.
                var left = 1f - age / Mathf.Max(0.01f, Life);
                // Intensity falls with the square of the fraction of life remaining: at half life,
                // 4 drops to 1.
                _lamp.intensity = Bright * left * left;
            }
        }
    }
}
