using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// ravens_flight - reads the flight's settings from the legend's parameters,
    /// forges it with the weapon and describes it on the tooltip.
    /// </summary>
    internal sealed class RavensFlightClass : RavenClass
    {
        internal const string Key = "ravens_flight";

        internal override string Name => Key;

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            // Starts from the flight's own defaults, so any parameter the legend leaves out keeps
            // its default value before clamping.
            RavensFlight made = new RavensFlight();
            // Every number is clamped into a fixed range, so a bad or extreme parameter is pulled
            // to the nearest bound rather than rejected; problems is never added to here.
            made.Hold = Mathf.Clamp(LegendDefinitions.Num(p, "hold", made.Hold), 0.2f, 5f);
            made.Lasts = Mathf.Clamp(LegendDefinitions.Num(p, "lasts", made.Lasts), 1f, 20f);
            made.Every = Mathf.Clamp(LegendDefinitions.Num(p, "every", made.Every), 0.05f, 3f);
            made.Range = Mathf.Clamp(LegendDefinitions.Num(p, "range", made.Range), 2f, 40f);
            made.Height = Mathf.Clamp(LegendDefinitions.Num(p, "height", made.Height), 0.5f, 15f);
            made.Orbit = Mathf.Clamp(LegendDefinitions.Num(p, "orbit", made.Orbit), 0.5f, 10f);
            made.Share = Mathf.Clamp(LegendDefinitions.Num(p, "share", made.Share), 0f, 3f);
            // Strings are taken as given with no range check; an absent key keeps the default.
            made.Look = LegendDefinitions.Str(p, "look", made.Look);
            made.Sound = LegendDefinitions.Str(p, "sound", made.Sound);
            made.FinalShare = Mathf.Clamp(LegendDefinitions.Num(p, "final_share", made.FinalShare), 0f, 3f);
            made.FinalRadius = Mathf.Clamp(LegendDefinitions.Num(p, "final_radius", made.FinalRadius), 2f, 20f);
            made.Dive = LegendDefinitions.Str(p, "dive", made.Dive);
            return made;
        }

        /// <summary>
        /// The cast makes a state of any other type a no-op instead of a throw.
        /// </summary>
        internal override void Forget(Legend legend, object state) => (state as RavensFlight)?.Forget();

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            RavensFlight made = state as RavensFlight;
            // A missing or mistyped state adds nothing to the tooltip rather than failing the
            // forge.
            return made == null ? "" : made.Forge(legend);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            RavensFlight made = state as RavensFlight;
            return made == null ? "" : made.Describe(item, legend);
        }
    }

    /// <summary>
    /// Blood marks. Every foe a mark is laid on wears it for Life seconds, and
    /// marks stack, one count per lay, up to Most counts. While it wears any,
    /// every Every seconds a marked foe bleeds for Bleed times the number of
    /// counts it wears. When a lay fills it to Most it opens at once and takes
    /// Veins times its counts as slash damage.
    /// </summary>
    internal sealed class BloodMarks
    {
        internal int Most = 5;
        internal float Life = 10f;
        internal float Every = 1f;
        internal float Bleed = 0.03f;
        internal float Veins = 0.14f;
        internal string Mark = "fx_TickBloodHit";
        internal string Burst = "fx_QueenPierceGround";

        /// <summary>
        /// One entry per foe; a foe appears at most once, and a second lay on it updates the same
        /// BloodMark.
        /// </summary>
        private readonly Dictionary<Character, BloodMark> _marked = new Dictionary<Character, BloodMark>();
        /// <summary>
        /// Scratch lists are kept as fields and cleared on each use, so Tick and Sweep allocate
        /// nothing per call.
        /// </summary>
        private readonly List<Character> _stale = new List<Character>();
        private readonly List<Character> _bleeding = new List<Character>();
        /// <summary>
        /// Parallel to _bleeding: _amounts[i] is the count that _bleeding[i] wore when its bleed
        /// came due.
        /// </summary>
        private readonly List<int> _amounts = new List<int>();
        private Player _owner;
        private ItemDrop.ItemData _item;

        /// <summary>Starts clean and names the marks for the tooltip.</summary>
        internal string Forge(Legend legend)
        {
            // Clears marks left from any earlier forge before describing the new weapon.
            Forget();
            return ", blood marks up to "
                   + Most.ToString(System.Globalization.CultureInfo.InvariantCulture)
                   + " that bleed and open the veins when full";
        }

        /// <summary>A new weapon starts clean, and no stale mark survives it.</summary>
        internal void Forget()
        {
            _marked.Clear();
            _stale.Clear();
            // With no owner or item, Tick returns at once until the next Lay sets them again.
            _owner = null;
            _item = null;
        }

        /// <summary>How many marks this foe still wears; 0 once they have run out.</summary>
        internal int Count(Character who)
        {
            if (who == null || !_marked.TryGetValue(who, out BloodMark mark))
            {
                return 0;
            }

            // An expired mark still sitting in the dictionary reads as 0 here, so callers never
            // see stale counts before Tick removes them.
            return Time.time > mark.Until ? 0 : mark.Count;
        }

        /// <summary>
        /// Lays <paramref name="many"/> marks on a foe, up to Most, and renews how
        /// long they last. When a lay fills him to Most he opens on the spot.
        /// </summary>
        internal void Lay(Player player, ItemDrop.ItemData item, Character who, int many)
        {
            // Dead foes, non-foes and non-positive counts lay nothing and do not change the
            // remembered owner or item.
            if (player == null || item == null || who == null || who.IsDead() || many <= 0
                || !LegendPowers.Foe(player, who))
            {
                return;
            }

            // Tick bleeds with the last player and item that laid a mark, so every foe's bleed
            // uses the latest weapon.
            _owner = player;
            _item = item;
            // A missing or expired mark is replaced with a fresh one, so counts from a run-out
            // marking never carry over.
            if (!_marked.TryGetValue(who, out BloodMark mark) || Time.time > mark.Until)
            {
                // Expired or dead entries are only cleared when a new foe is added past 40, which
                // keeps the dictionary bounded between Ticks.
                if (_marked.Count > 40)
                {
                    Sweep();
                }

                // The first bleed comes one Every after the first lay, not at once.
                mark = new BloodMark { Next = Time.time + Every };
                _marked[who] = mark;
            }

            // Mathf.Max(1, Most) keeps the cap at least 1 even if Most is 0 or negative; with Most
            // 5, counts 3 plus a lay of 4 give 5.
            mark.Count = Mathf.Min(Mathf.Max(1, Most), mark.Count + many);
            // Each lay renews the full Life from now, so steady laying keeps a mark alive
            // indefinitely.
            mark.Until = Time.time + Life;
            OdinsTwinBlades.Show(Mark, who.GetCenterPoint());
            // Reaching Most opens at once, so a foe never keeps sitting at a full stack.
            if (mark.Count >= Most)
            {
                Open(player, item, who);
            }
        }

        /// <summary>
        /// Opens everything the foe wears, once, for Veins per count as slash
        /// damage, and returns how many counts were opened.
        /// </summary>
        internal int Open(Player player, ItemDrop.ItemData item, Character who)
        {
            if (who == null || !_marked.TryGetValue(who, out BloodMark wears))
            {
                return 0;
            }

            // Removed before the dead and null checks, so the mark is spent even when no damage is
            // dealt.
            _marked.Remove(who);
            if (who.IsDead() || player == null || item == null)
            {
                return 0;
            }

            // At least one count is always paid; with Veins 0.14 and 5 counts the roll is for 0.7
            // of the weapon.
            int count = Mathf.Max(1, wears.Count);
            HitData.DamageTypes burst = new HitData.DamageTypes();
            burst.m_slash = LegendKit.Roll(player, item, Veins * count);
            OdinsTwinBlades.Show(Burst, who.transform.position);
            JarlPowers.Strike(player, item, who, burst, 20f, 1.5f, Vector3.zero);
            LegendKit.Say(player, "legend_odins_ravens_veins", Mathf.RoundToInt(burst.m_slash));
            return count;
        }

        /// <summary>The bleed, paid out every Every seconds per marked foe; expired marks are dropped.</summary>
        internal void Tick()
        {
            // No work until a live owner and item are known.
            if (_marked.Count == 0 || _owner == null || _item == null)
            {
                return;
            }

            _stale.Clear();
            _bleeding.Clear();
            // Stale foes are gathered first and removed after the loop, because removing from a
            // dictionary while enumerating it throws.
            foreach (KeyValuePair<Character, BloodMark> kv in _marked)
            {
                Character who = kv.Key;
                BloodMark mark = kv.Value;
                if (who == null || who.IsDead() || Time.time > mark.Until)
                {
                    _stale.Add(who);
                }
                else if (Time.time >= mark.Next)
                {
                    // Next moves forward from the current time, not from the old Next, so a late
                    // tick pays one bleed, not several to catch up.
                    mark.Next = Time.time + Every;
                    _bleeding.Add(who);
                    // The count is copied now because the mark may change or be removed before the
                    // strikes below run.
                    _amounts.Add(mark.Count);
                }
            }

            foreach (Character gone in _stale)
            {
                _marked.Remove(gone);
            }

            _stale.Clear();
            Player player = _owner;
            ItemDrop.ItemData item = _item;
            for (int i = 0; i < _bleeding.Count; i++)
            {
                HitData.DamageTypes bite = new HitData.DamageTypes();
                bite.m_slash = LegendKit.Roll(player, item, Bleed * _amounts[i]);
                if (bite.m_slash <= 0f || _bleeding[i] == null || _bleeding[i].IsDead())
                {
                    continue;
                }

                // The flag is raised only around the bleed strike and lowered in finally, so a
                // throwing strike cannot leave it set.
                OdinsRavenPair.Bleeding = true;
                try
                {
                    // Zero push and zero stagger, so the bleed never shoves or staggers the foe.
                    JarlPowers.Strike(player, item, _bleeding[i], bite, 0f, 0f, Vector3.zero);
                }
                finally
                {
                    OdinsRavenPair.Bleeding = false;
                }
            }

            _bleeding.Clear();
            _amounts.Clear();
        }

        /// <summary>
        /// Drops dead, destroyed or expired foes; called from Lay so the dictionary stays small
        /// without waiting for Tick.
        /// </summary>
        private void Sweep()
        {
            _stale.Clear();
            foreach (KeyValuePair<Character, BloodMark> kv in _marked)
            {
                if (kv.Key == null || kv.Key.IsDead() || Time.time > kv.Value.Until)
                {
                    _stale.Add(kv.Key);
                }
            }

            foreach (Character gone in _stale)
            {
                _marked.Remove(gone);
            }

            _stale.Clear();
        }

        /// <summary>Every marked foe within radius of a point.</summary>
        internal List<Character> Near(Player player, Vector3 at, float radius)
        {
            List<Character> foes = new List<Character>(16);
            OdinsTwinBlades.Around(player, at, radius, foes);
            // Walks backward so RemoveAt does not skip the entry that slides into the removed
            // slot.
            for (int i = foes.Count - 1; i >= 0; i--)
            {
                if (Count(foes[i]) <= 0)
                {
                    foes.RemoveAt(i);
                }
            }

            return foes;
        }

        /// <summary>
        /// Tooltip numbers: bleed per count each tick and the full burst at Most counts, both
        /// scaled by the weapon's might.
        /// </summary>
        internal string Describe(ItemDrop.ItemData item)
        {
            float might = LegendKit.Might(item);
            return Loc.T("legend_power_ravens_blood_marks",
                Most.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Life).ToString(System.Globalization.CultureInfo.InvariantCulture),
                Mathf.RoundToInt(might * Bleed).ToString(System.Globalization.CultureInfo.InvariantCulture),
                Mathf.RoundToInt(might * Veins * Most).ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    /// <summary>One foe's marking - how many counts he wears, the next bleed, and
    /// the moment he stops wearing them.</summary>
    internal sealed class BloodMark
    {
        internal int Count;
        internal float Until;
        internal float Next;
    }
}
