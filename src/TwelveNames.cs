using System.Collections;
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    // Ellefu nafna – the counting sword. Held, it notes how many names it
    // holds in the item's own saved data. Each landed blow adds a name, and
    // every few names add an echoing blow behind every swing.
    //
    // Counted and worn away: stop fighting for a while and names wear off
    // the blade one by one, though never after dark. Spending the names
    // takes a handful off the count.

    internal sealed class TwelveNames
    {
        /// <summary>
        /// This key names the saved count in the item's data; changing it leaves counts already
        /// saved behind.
        /// </summary>
        internal const string Tally = "MP_SkofnungNames";
        internal int Every = 4;               // names per echoing blow
        internal int Most = 12;                  // the tale itself
        internal float Calm = 20f;            // stop counting, keep them
        internal float Decay = 10f;           // seconds per name once calm
        internal float Gap = 0.12f;           // between echoes, so the count reads
        internal float Share = 0.35f;         // per echo, of sword might
        internal float Reach = 2.4f;
        internal float Radius = 2.6f;
        internal float Push = 20f;
        internal float Stagger = 1f;
        internal int Spend = 4;                  // names burned when spent
        internal string Look = "vfx_ghost_hit";
        internal string Sound = "sfx_sword_swing";
        internal string Full = "vfx_ghost_spawn"; // the twelfth name landing
        internal string Breaker = "fx_goblinking_groundpunch";
        internal string Crack = "sfx_stonegolem_attack_hit";

        private float _fadeAt;
        private ItemDrop.ItemData _seen;
        internal string Forge(Legend legend)
        {
            _fadeAt = 0f; _seen = null;
            return ", and it keeps count of " + Most.ToString(CultureInfo.InvariantCulture)
                + " names across every fight, a blow more for each "
                + Every.ToString(CultureInfo.InvariantCulture);
        }
        internal void Forget() { _seen = null; }
        internal static int Count(ItemDrop.ItemData item)
        {
            string raw;
            if (item == null || item.m_customData == null ||
                !item.m_customData.TryGetValue(Tally, out raw)) return 0;
            int n;
            // An entry that cannot be read, or is negative, counts as zero.
            return int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture,
                out n) ? Mathf.Max(0, n) : 0;
        }
        private static void Write(ItemDrop.ItemData item, int many)
        {
            if (item == null || item.m_customData == null) return;
            // A count of zero or less removes the entry rather than saving it.
            if (many <= 0) item.m_customData.Remove(Tally);
            else item.m_customData[Tally] = many.ToString(CultureInfo.InvariantCulture);
        }
        internal bool Called(ItemDrop.ItemData item)
        {
            return Count(item) >= Mathf.Max(1, Most);
        }

        // Struck another creature with the sword in hand: one more name, up
        // to the most, and the calm spell before wearing off starts over.
        internal void Landed(Player player, ItemDrop.ItemData item)
        {
            if (player == null || item == null) return;
            // The calm timer restarts even when the count is already full.
            _fadeAt = Time.time + Mathf.Max(1f, Calm);
            int most = Mathf.Max(1, Most);
            int held = Count(item);
            if (held >= most) return;
            held++;
            Write(item, held);
            // Reaching the most gives the full signal instead of the every-few notice.
            if (held >= most)
            {
                LegendKit.Shout(player, "legend_skofnung_names_full");
                Skofnung.Show(Full, player.GetCenterPoint());
                return;
            }
            if (held % Mathf.Max(1, Every) == 0)
                LegendKit.Say(player, "legend_skofnung_names", held, most);
        }

        // Called while the hilt is worn: the worn-down count. By day it
        // ticks away once the bearer has stopped fighting for a spell; by
        // night the wearing is held off.
        internal void Tick(Player player, ItemDrop.ItemData item)
        {
            // A new item in hand gets a full calm spell before it starts to wear down.
            if (!ReferenceEquals(item, _seen))
            {
                _seen = item;
                _fadeAt = Time.time + Mathf.Max(1f, Calm);
            }
            if (Skofnung.Dark)
            {
                // After dark the next wearing is pushed at least one Decay ahead, so names do not
                // drop the moment night ends.
                _fadeAt = Mathf.Max(_fadeAt, Time.time + Mathf.Max(1f, Decay));
                return;
            }
            if (Time.time < _fadeAt) return;
            // By day one name wears off per Decay seconds (10 s by default) once the calm spell is
            // over.
            _fadeAt = Time.time + Mathf.Max(1f, Decay);
            int held = Count(item);
            if (held > 0) Write(item, held - 1);
        }

        // Spending the names: the count falls by the spent share.
        internal void Spent(Player player, ItemDrop.ItemData item)
        {
            // Spending takes at least one name; Write drops the entry if the count falls to zero
            // or below.
            Write(item, Count(item) - Mathf.Max(1, Spend));
            _fadeAt = Time.time + Mathf.Max(1f, Calm);
            Skofnung.Show(Breaker, Skofnung.Middle(player)
                + OdinsRavens.Flat(player.transform.forward) * 1.4f);
            Skofnung.Show(Crack, Skofnung.Middle(player));
            LegendKit.Say(player, "legend_skofnung_names_break");
        }

        // On a swing with a held count, the sword's own staggered echoes
        // strike ahead of the wielder, one per few names, six at most.
        internal void Swung(Player player, ItemDrop.ItemData item, Legend legend)
        {
            if (player == null || item == null) return;
            int held = Count(item);
            // Integer division: 11 names with Every 4 give 2 echoes; the call below caps it at 6.
            int many = held / Mathf.Max(1, Every);
            if (many <= 0) return;
            Supporters.Run(Echo(player, item, legend, Mathf.Min(many, 6)));
        }
        private IEnumerator Echo(Player player, ItemDrop.ItemData item, Legend legend,
            int extra)
        {
            for (int i = 0; i < extra; i++)
            {
                // The gap is held to 0.02..1 s, and it comes before each echo, the first included.
                yield return new WaitForSeconds(Mathf.Clamp(Gap, 0.02f, 1f));
                if (player == null || player.IsDead()) yield break;
                var ahead = OdinsRavens.Flat(player.transform.forward);
                var spot = player.transform.position + ahead * Reach + Vector3.up * 0.9f;
                var near = new System.Collections.Generic.List<Character>(8);
                OdinsTwinBlades.Around(player, spot,
                    Radius * LegendGrowth.Reach(item), near);
                Skofnung.Show(Sound, spot);
                // The swipe aims at the first foe found, or at the spot ahead when there is none.
                var at = near.Count > 0 && near[0] != null
                    ? near[0].GetCenterPoint() : spot;
                SkofnungLooks.Swipe(Skofnung.Middle(player), at, legend.HaloColour,
                    1.1f, 0.2f);
                foreach (var foe in near)
                {
                    float bite = LegendKit.Roll(player, item, Share);
                    JarlPowers.Strike(player, item, foe, Skofnung.Bite(bite), Push, Stagger,
                        foe.transform.position - player.transform.position);
                    Skofnung.Show(Look, foe.GetCenterPoint());
                }
            }
        }
        internal string Describe(ItemDrop.ItemData item)
        {
            return Loc.T("legend_power_skofnung_names",
                Count(item).ToString(CultureInfo.InvariantCulture),
                Mathf.Max(1, Most).ToString(CultureInfo.InvariantCulture),
                Mathf.Max(1, Every).ToString(CultureInfo.InvariantCulture));
        }
    }
}
