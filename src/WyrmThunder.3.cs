/*
 * Counts blows that land on a foe while the chain holds. A gap longer than Window seconds starts
 * the count over, and every Every-th blow calls lightning down around the struck foe. The blow
 * count and the last blow's time are the only state; Forget clears them, and Forge calls Forget
 * before returning its summary.
 */
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    // Every so many blows in a row, while the chain lasts, lightning finds the foe and
    // strikes those around it.
    internal sealed class WyrmThunder
    {
        internal int Every = 4;
        internal float Window = 3f;
        internal float Radius = 3.5f;
        internal float Share = 0.4f;
        internal float GrownShare = 0.8f;
        internal float Height = 14f;
        internal float Push = 20f;
        internal float Stagger = 1f;
        internal float Pvp = 0.5f;
        internal string Look = "fx_chainlightning_hit";
        internal string Hit = "fx_lightningweapon_hit";
        internal string Sound = "sfx_weapons_lightning_impact";
        internal Color Tint = new Color(0.45f, 0.72f, 1f, 1f);
        internal float Glow = 0.9f;
        internal int Calls;

        private int _blows;
        private float _lastAt;

        internal float ShareOf(ItemDrop.ItemData item) { return Mathf.Lerp(Share, GrownShare, Dalretor.Growth(item)); }

        internal void Forget()
        {
            _blows = 0;
            _lastAt = 0f;
        }

        // Returns true when the blow called the lightning down.
        internal bool Landed(Player player, ItemDrop.ItemData item, Character foe, bool scythe)
        {
            // A call missing the player, item or foe returns false without counting the blow or
            // moving the chain's clock.
            if (player == null || item == null || foe == null) return false;
            // The gap is checked before this blow counts. With Window 3, blows at 0, 1, 2 and 3 s
            // reach four and strike, while blows at 0, 1 and 5 s leave the count at one.
            if (Time.time - _lastAt > Window) _blows = 0;
            _lastAt = Time.time;
            _blows++;
            // Every is floored at 1, so a value of 0 or less makes every blow strike.
            if (_blows < Mathf.Max(1, Every)) return false;
            _blows = 0;
            Calls++;
            Vector3 aim = foe.transform.position;
            Vector3 way = aim - player.transform.position;
            DalretorSky.Spread(player, 7, aim, way, Radius, scythe);
            float amount = LegendKit.Roll(player, item, ShareOf(item));
            foreach (Character near in Dalretor.Near(player, aim, Radius))
                Dalretor.Hit(player, item, near, amount, scythe, Push, Stagger, near.transform.position - player.transform.position, Pvp);
            LegendKit.Say(player, "legend_dalretor_thunder");
            return true;
        }

        internal string Forge()
        {
            Forget();
            // The suffix is always "th", which reads right for the default of 4.
            return ", and every " + Every.ToString(CultureInfo.InvariantCulture) + "th blow in a row calls lightning down on the foe";
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            return Loc.T("legend_power_dalretor_thunder",
                Every.ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(LegendKit.Might(item) * ShareOf(item)).ToString(CultureInfo.InvariantCulture),
                Radius.ToString("0.#", CultureInfo.InvariantCulture));
        }
    }
}
