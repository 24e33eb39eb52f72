using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    // Every fourth blow in a run calls a strike of lightning down on the foe.
    // The run is the count of landed blows; it starts over when too long passes between two
    // blows or when the weapon is put away.
    internal sealed class WyrmThunder
    {
        private int _blows;
        private float _lastAt;

        internal int Calls;

        internal float ShareOf(ItemDrop.ItemData item)
        {
            return Mathf.Lerp(Share, GrownShare, Dalretor.Growth(item));
        }

        // Log out or put the spear away mid-run: the run starts over.
        internal void Forget()
        {
            _blows = 0;
            _lastAt = 0f;
        }

        // True when a call went out on this blow: the strike hits everyone around the foe.
        internal bool Landed(Player player, ItemDrop.ItemData item, Character foe, bool scythe)
        {
            if (player == null || item == null || foe == null)
            {
                return false;
            }
            // A gap longer than Window starts a new run before this blow is counted, so this blow
            // is the first of it.
            if (Time.time - _lastAt > Window)
            {
                _blows = 0;
            }
            _lastAt = Time.time;
            _blows++;
            // Every is floored at 1 so a zero setting calls on each blow rather than never.
            if (_blows < Mathf.Max(1, Every))
            {
                return false;
            }
            // The run starts over after each call, so with Every at 4 the calls come on blows 4,
            // 8, 12 of a steady run.
            _blows = 0;
            Calls++;
            Vector3 point = foe.transform.position;
            Vector3 way = point - player.transform.position;
            DalretorSky.Spread(player, 7, point, way, Radius, scythe);
            float amount = LegendKit.Roll(player, item, ShareOf(item));
            foreach (Character near in Dalretor.Near(player, point, Radius))
            {
                // Push is away from the wielder, not from the strike point, so foes are driven
                // outward along the attack.
                Dalretor.Hit(player, item, near, amount, scythe, Push, Stagger,
                    near.transform.position - player.transform.position, Pvp);
            }
            LegendKit.Say(player, "legend_dalretor_thunder");
            return true;
        }

        internal string Forge()
        {
            // Forging resets the run so blows from before do not count.
            Forget();
            return ", and every " + Every.ToString(CultureInfo.InvariantCulture)
                + "th blow in a row calls lightning down on the foe";
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            return Loc.T("legend_power_dalretor_thunder",
                Every.ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(LegendKit.Might(item) * ShareOf(item)).ToString(CultureInfo.InvariantCulture),
                Radius.ToString("0.#", CultureInfo.InvariantCulture));
        }

        internal int Every = 4;       // every Nth blow in the run calls
        internal float Window = 3f;   // seconds between blows before the run starts over
        internal float Radius = 3.5f;
        internal float Share = 0.4f;  // the call itself, on top of the blow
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
    }
}
