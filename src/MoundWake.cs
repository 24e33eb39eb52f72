using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    // Haugvakn. When the sword is swung among enough foes close by, twelve
    // shades rise in turn on a ring around the wielder, each facing a foe,
    // and then they all strike at once. After dark fewer foes are needed,
    // the cooldown is shorter and each strike carries lightning.

    internal sealed class MoundWake
    {
        private const float RiseTime = 0.42f;
        private const float LungeTime = 0.22f;
        private const float Beat = 0.03f;
        internal int Crowd = 3;               // foes that must be close
        internal float Close = 6f;
        internal float Radius = 13f;          // reach each one is raised from
        internal float Share = 0.8f;          // of the wielder's own blow, per each
        internal float Push = 40f;
        internal float Stagger = 2f;
        internal float Cooldown = 16f;
        internal float Night = 0.6f;             // cooldown scale after dark
        internal int Shades = 12;                // the named twelve
        internal string Rise = "vfx_ghost_spawn";
        internal string Strike = "vfx_wraith_hit";
        internal string Look = "fx_tombstone_destroyed";
        internal string Sound = "sfx_ghosts_melee_attack";
        internal string Bolt = "fx_chainlightning_hit"; // night's lightning off each shade
        private float _readyAt;
        internal string Forge(Legend legend)
        {
            _readyAt = 0f;
            return ", and when " + Crowd.ToString(CultureInfo.InvariantCulture)
                + " close in the twelve stand up out to "
                + Mathf.RoundToInt(Radius).ToString(CultureInfo.InvariantCulture) + " m";
        }
        internal void Forget() { _readyAt = 0f; }

        internal void Swung(Player player, ItemDrop.ItemData item, Legend legend)
        {
            if (player == null || item == null || player.IsDead() || Time.time < _readyAt) return;
            bool night = Skofnung.Dark;
            // After dark one fewer foe is needed, but never fewer than one.
            int need = Mathf.Max(1, night ? Crowd - 1 : Crowd);
            var near = new List<Character>(16);
            OdinsTwinBlades.Around(player, player.transform.position + Vector3.up * 0.6f,
                Close * LegendGrowth.Reach(item), near);
            if (near.Count < need) return;
            // The night scale is held to 0.1..1 and the result to at least 1 s: 16 × 0.6 gives 9.6
            // s after dark.
            _readyAt = Time.time + Mathf.Max(1f, Cooldown * (night ? Mathf.Clamp(Night, 0.1f, 1f) : 1f));
            LegendKit.Shout(player, "legend_skofnung_wake");
            // The cooldown is set before the rise runs, so a second swing during the rise cannot
            // start another.
            Supporters.Run(Wake(player, item, legend, night));
        }

        // The companion each shade is a mounting of: the foe standing nearest
        // the spot it is raised at, favouring one not already taken so twelve
        // shades do not all crowd a single creature, else the nearest at all.
        private static Character Pick(Vector3 spot, List<Character> near, HashSet<Character> taken)
        {
            Character free = null; Character any = null;
            float fd = float.MaxValue, ad = float.MaxValue;
            foreach (var ch in near)
            {
                if (ch == null || ch.IsDead()) continue;
                float d = (ch.transform.position - spot).sqrMagnitude;
                if (d < ad) { ad = d; any = ch; }
                // Any is the nearest overall, free the nearest not yet taken; taken foes are only
                // a fallback once every live one is claimed.
                if (!taken.Contains(ch) && d < fd) { fd = d; free = ch; }
            }
            var pick = free ?? any;
            if (pick != null) taken.Add(pick);
            return pick;
        }

        private IEnumerator Wake(Player player, ItemDrop.ItemData item, Legend legend, bool night)
        {
            var middle = player.transform.position;
            // The gathering uses the wider Radius, while the trigger counted only foes within
            // Close.
            float reach = Radius * LegendGrowth.Reach(item);
            Skofnung.Show(Look, middle + Vector3.up * 0.2f, LegendFx.Big(0.8f, 1.2f));
            Skofnung.Show(Sound, middle);
            var near = new List<Character>(24);
            OdinsTwinBlades.Around(player, middle + Vector3.up * 0.6f, reach, near);
            var taken = new HashSet<Character>();
            int many = Mathf.Clamp(Shades, 1, 24);
            float turn = player.transform.eulerAngles.y;
            // The ring's size follows the reach but stays 2.5..7 m: a reach of 13 gives 5.46 m.
            float stand = Mathf.Clamp(reach * RiseTime, 2.5f, 7f);
            var prey = new Character[many];
            var spots = new Vector3[many];
            // Each rises on a ring around the wielder, facing the foe nearest
            // its spot, one beat after the one before.
            for (int i = 0; i < many; i++)
            {
                // Shades are spaced evenly starting at the wielder's facing: twelve are 30° apart.
                var ahead = Quaternion.Euler(0f, turn + 360f * i / many, 0f) * Vector3.forward;
                var spot = LegendKit.Ground(middle + ahead * stand);
                var foe = Pick(spot, near, taken);
                var face = foe != null ? foe.GetCenterPoint()
                    : spot + ahead * 2.5f + Vector3.up * 1.1f;
                // Later shades get a shorter rise, so all of them finish rising together even
                // though they are placed one beat apart.
                float at = (many - 1 - i) * Beat;
                SkofnungLooks.Rise(spot, face, legend.HaloColour, 1.35f,
                    RiseTime + at, LungeTime, 0.4f);
                if (i % 3 == 0) Skofnung.Show(Rise, spot, LegendFx.Big(0.6f, 0.9f));
                prey[i] = foe;
                spots[i] = spot;
                yield return new WaitForSeconds(Beat);
            }
            // The strike waits out the rise after the last shade, so every blow lands at once.
            yield return new WaitForSeconds(0.61f);
            if (player == null || player.IsDead()) yield break;
            for (int i = 0; i < many; i++)
            {
                var foe = prey[i];
                // A foe can die or vanish during the rise; its shade then strikes nothing, and no
                // new target is picked.
                if (foe == null || foe.IsDead()) continue;
                float bite = LegendKit.Roll(player, item, Share);
                JarlPowers.Strike(player, item, foe, Skofnung.Bite(bite), Push, Stagger,
                    foe.transform.position - spots[i]);
                Skofnung.Show(Strike, foe.GetCenterPoint());
                if (night)
                {
                    Skofnung.Show(Bolt, foe.GetCenterPoint());
                    LegendChain.Link(null, spots[i] + Vector3.up * 1.2f, foe,
                        foe.GetCenterPoint(), 0.35f, legend.HaloColour, 0.05f);
                }
            }
        }
        internal string Describe(ItemDrop.ItemData item)
        {
            return Loc.T("legend_power_skofnung_wake",
                Crowd.ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Close * LegendGrowth.Reach(item))
                    .ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(LegendKit.Might(item) * Share)
                    .ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Cooldown).ToString(CultureInfo.InvariantCulture));
        }
    }
}
