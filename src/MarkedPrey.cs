/*
 * Holds the tuning numbers and effect names for four powers of one legendary weapon. Each class
 * has a Forge method that sets things up through AllarixHrodvitnir and returns an English phrase
 * beginning with ", and", ready to be added to a longer sentence. Each class also has a Describe
 * method that passes formatted values to Loc.T. FenrirBreath and FireName keep the object that
 * forging builds, in Made and Ember, and that object changes the phrase Forge returns. All numbers
 * are formatted with the invariant culture, so the text stays the same whatever the machine's
 * locale.
 */
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class MarkedPrey
    {
        internal float Lasts = 6f;
        internal float Bonus = 0.25f;
        internal int Most = 8;

        internal string Look = "fx_bloodweapon_hit";
        internal string Sound = "";

        /// <summary>
        /// Calls AllarixHrodvitnir.Forget before it builds the phrase. The "0.#" format drops a
        /// trailing zero, so 6 prints as "6" and 6.5 as "6.5".
        /// </summary>
        internal string Forge()
        {
            AllarixHrodvitnir.Forget();
            return ", and every hit marks its prey for "
                   + Lasts.ToString("0.#", CultureInfo.InvariantCulture) + " s";
        }

        internal string Describe()
        {
            // Bonus is turned into a whole percent, so 0.25 becomes "25".
            return Loc.T("legend_power_allarix_hrodvitnir_marked",
                Lasts.ToString("0.#", CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Bonus * 100f).ToString(CultureInfo.InvariantCulture));
        }
    }

    internal sealed class BloodDraw
    {
        internal float Cost = 1f;
        internal string Ammo = "$ammo_arrows";

        /// <summary>
        /// Returns false when the config entry is null, so a missing setting counts as off rather
        /// than throwing.
        /// </summary>
        internal static bool On => Plugin.HrodvitnirDrawsBlood != null && Plugin.HrodvitnirDrawsBlood.Value;

        internal string Forge()
        {
            return ", and when its wielder asks it draws on arrows first and then on "
                   + Cost.ToString("0.#", CultureInfo.InvariantCulture) + " health a shot";
        }

        /// <summary>
        /// Returns false when the player or inventory is null, when Ammo is empty, or when
        /// GetAmmoItem finds nothing for Ammo.
        /// </summary>
        internal bool Carrying(Player player)
        {
            Inventory inv = player != null ? player.GetInventory() : null;
            return inv != null && !string.IsNullOrEmpty(Ammo)
                   && inv.GetAmmoItem(Ammo, null) != null;
        }

        internal string Describe()
        {
            // When the setting is off, this returns an empty string and Loc.T is not called.
            if (!On) return "";
            return Loc.T("legend_power_allarix_hrodvitnir_blood",
                Cost.ToString("0.#", CultureInfo.InvariantCulture));
        }
    }

    // It scales on the item, not on the wielder: an item without growth
    // starts from the young numbers.
    internal sealed class FenrirBreath
    {
        internal float Hold = 0.7f;
        internal float Lasts = 3f;
        internal float Range = 9f;
        internal float GrownRange = 13f;
        internal float Angle = 45f;
        internal float GrownAngle = 65f;
        internal float Every = 0.25f;
        internal float Share = 0.3f;
        internal float Push = 20f;
        internal float Size = 2.1f;
        internal float Health = 3000f;
        internal float Reach = 2.5f;
        internal float Seek = 20f;
        internal float Scale = 0.35f;
        internal string Wolf = "Wolf";
        internal string Blast = "fx_lavabomb_explosion";
        internal string Jet = "fx_fireball_staff_explosion";
        internal float BlastRadius = 3.5f;
        internal float GrownBlastRadius = 7f;
        internal float BlastShare = 1f;
        internal string Rise = "vfx_BloodDeath";
        internal string Vanish = "vfx_wolf_death";

        internal string Look = "fx_fader_firebreath";
        internal string Howl = "sfx_fenring_howl";
        internal string Start = "sfx_fader_firebreath_in";
        internal string End = "sfx_fader_firebreath_out";
        internal string Burn = "Burning";
        internal Color Fur = new Color(0.05f, 0.03f, 0.035f, 1f);
        internal Color Eyes = new Color(1f, 0.06f, 0.05f, 1f);
        internal Color Flame = new Color(0.9f, 0.08f, 0.04f, 1f);
        internal float Glow = 2.2f;
        internal float Lamp = 9f;
        // Where range and angle start, as a share of the base numbers.
        internal float Young = 0.55f;
        // The wolf built when the power is forged.
        internal GameObject Made;

        /// <summary>
        /// A null item counts as ungrown, and the clamp keeps any growth value in the range 0 to 1.
        /// </summary>
        internal float Growth(ItemDrop.ItemData item)
        {
            return item == null ? 0f : Mathf.Clamp01(LegendGrowth.Grown(item));
        }

        internal float RangeOf(ItemDrop.ItemData item)
        {
            // At growth 0 the range is 9 × 0.55 = 4.95, at growth 1 it is 13, and halfway it is
            // about 8.98.
            return Mathf.Lerp(Range * Young, GrownRange, Growth(item));
        }

        internal float AngleOf(ItemDrop.ItemData item)
        {
            // Runs from 45 × 0.55 = 24.75 degrees when ungrown up to 65 degrees when fully grown.
            return Mathf.Lerp(Angle * Young, GrownAngle, Growth(item));
        }

        internal float BlastOf(ItemDrop.ItemData item)
        {
            // Young is not applied here, so the blast radius runs straight from 3.5 to 7.
            return Mathf.Lerp(BlastRadius, GrownBlastRadius, Growth(item));
        }

        internal float LookOf(ItemDrop.ItemData item)
        {
            // At growth 0 this gives 0.35 × 0.33 ≈ 0.116, and at full growth 0.35 × 1.25 = 0.4375.
            return Scale * Mathf.Lerp(Young * 0.6f, 1.25f, Growth(item));
        }

        internal string Forge(Legend legend)
        {
            // Stop runs first, then the wolf is rebuilt and kept in Made. BuildBreath runs even if
            // Made is null, but a null Made makes Forge return an empty phrase.
            AllarixHrodvitnir.Stop(null, false);
            Made = AllarixHrodvitnir.BuildWolf(legend, this);
            AllarixHrodvitnir.BuildBreath(this);
            return Made == null ? ""
                   : ", and a full bar held on the legend key raises " + Made.name
                   + " to breathe fire for " + Lasts.ToString("0.#", CultureInfo.InvariantCulture) + " s";
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            // The range is rounded, so an ungrown item shows 5. The damage shown is the item's
            // might times Share, also rounded.
            return Loc.T("legend_power_allarix_hrodvitnir_breath",
                Mathf.RoundToInt(RangeOf(item)).ToString(CultureInfo.InvariantCulture),
                Lasts.ToString("0.#", CultureInfo.InvariantCulture),
                Mathf.RoundToInt(LegendKit.Might(item) * Share).ToString(CultureInfo.InvariantCulture));
        }
    }

    internal sealed class FireName
    {
        internal string Text = "PELBETIA84";
        internal float Scale = 0.16f;
        internal float Lasts = 6f;
        internal float Cooldown = 20f;
        internal float Hold = 1f;
        internal float Ahead = 6f;
        internal float Lift = 1.2f;

        internal string Look = "fx_fenring_flames";
        internal string Sound = "sfx_fenring_fireclaw";
        internal Color Tint = new Color(1f, 0.1f, 0.04f, 1f);
        internal float Glow = 2.5f;

        internal bool Runes;
        internal bool Vault;
        internal GameObject Ember;

        internal string Key = "";
        internal string Said = "legend_allarix_hrodvitnir_sign_loosed";
        internal string Rest = "legend_allarix_hrodvitnir_sign_rest";

        internal string Forge(Legend legend)
        {
            // Key becomes empty when there is no legend or its Prefab is null.
            Key = legend == null ? "" : legend.Prefab ?? "";
            Vault = legend != null && legend.Vaulted;
            // Vault picks which fallback key LegendCharge.Key receives, so it must be set before
            // this call.
            Said = LegendCharge.Key(legend, "_sign_loosed",
                Vault ? "legend_fire_name_loosed" : "legend_allarix_hrodvitnir_sign_loosed");
            Rest = LegendCharge.Key(legend, "_sign_rest",
                Vault ? "legend_fire_name_rest" : "legend_allarix_hrodvitnir_sign_rest");
            // BuildEmber is given this object, and Ember is read right after it to choose the
            // ending of the phrase.
            AllarixHrodvitnir.BuildEmber(this);
            return ", and it can write " + Text + " in fire" +
                   (Ember != null ? " from " + Ember.name : ", with no fire to write it in");
        }

        internal string Describe()
        {
            // Only vaulted legends get this description. For every other legend it returns an
            // empty string.
            return Vault ? Loc.T("legend_power_fire_name", Text,
                Lasts.ToString("0.#", CultureInfo.InvariantCulture)) : "";
        }
    }
}
