using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    // Sleif, the Trough: taking it up costs a bite out of the wielder, every
    // blow that lands gets a bonk, and the heavy swing is a slurp that heals a
    // little and gives back stamina.
    internal sealed class NornLadle : NornForm
    {
        internal override string Key { get { return "skulds_ladle"; } }
        internal override string Word { get { return "sleif"; } }

        internal float Bitten = 0.2f;
        internal float Heal = 0.05f;
        internal float Refresh = 20f;

        internal string Blood = "vfx_BloodHit";
        internal string BiteSound = "sfx_crow_death";
        internal string Splash = "vfx_MeadSplash";
        internal string Slurp = "sfx_MeadBurp";
        internal string Bonk = "sfx_skeleton_mace_hit";

        internal NornLadle()
        {
            this.Grip = "Club";
            this.Heavy = "swing";
            this.Element = HitData.DamageType.Blunt;
            this.Cut = HitData.DamageType.Blunt;
            this.Uses = 6;
            this.Lasts = 30f;
            this.Weight = 6f;
            this.Bite = 0.25f;
            this.Stamina = 8f;
            this.HeavyStamina = 8f;
        }

        internal override void Began(Player player, ItemDrop.ItemData item, Legend legend)
        {
            // taking the drink costs a little of the drinker first — enough to
            // feel it, never enough to finish them off on its own
            var health = player.GetHealth();
            // The bite never leaves less than 1 health. At 100 health it takes 20; at 1.2 it takes
            // 0.2; at 1 or below it takes nothing. Clamp01 keeps the share within 0..1.
            var bite = Mathf.Min(health - 1f, health * Mathf.Clamp01(this.Bitten));

            if (bite > 0f)
            {
                player.SetHealth(health - bite);
            }

            var at = player.GetCenterPoint();
            NaeglingLook.Plain(this.Blood, at, 1.2f);
            NaeglingLook.Sound(this.BiteSound, at);
            // The message shows zero, not a negative number, when no bite was taken.
            LegendKit.Say(player, "legend_nornahjol_bitten", Mathf.RoundToInt(Mathf.Max(0f, bite)));
        }

        internal override void Landed(Player player, ItemDrop.ItemData item, Legend legend, Character who)
        {
            // a bonk for whatever the blow landed on
            if (who != null)
            {
                NaeglingLook.Sound(this.Bonk, who.GetCenterPoint());
            }
        }

        internal override void Struck(Player player, ItemDrop.ItemData item, Legend legend)
        {
            // Heal is a clamped fraction of max health: with 0.05 and a maximum of 200, the slurp
            // heals 10.
            player.Heal(player.GetMaxHealth() * Mathf.Clamp01(this.Heal), true);
            player.AddStamina(this.Refresh);
            var at = Nornahjol.HeadAt(player);
            NaeglingLook.Plain(this.Splash, at, 1f);
            NaeglingLook.Sound(this.Slurp, at);
            LegendKit.Say(player, "legend_nornahjol_slurp");
        }

        internal override string Describe(ItemDrop.ItemData item)
        {
            // Bitten is stored as a fraction and shown as a percent: 0.2 reads as 20.
            return Loc.T("legend_power_nornahjol_sleif", N(this.Bitten * 100f),
                this.Uses.ToString(CultureInfo.InvariantCulture));
        }
    }
}
