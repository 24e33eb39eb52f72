// The echo powers of the legendaries: counts their triggers and, when a rule goes off, throws or strikes its copies.
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Drives every EchoRule a legend carries (the EchoClass powers): hits, blocks and stacks
    /// are counted per rule, a rule fires every Every of them within Gap seconds, then waits its
    /// cooldown. Shots, Hits and Bursts count what was thrown, struck and burst, and Last says
    /// what happened last, for the pilots.
    /// </summary>
    internal static class LegendEcho
    {
        /// <summary>
        /// A delayed echo that Go queues when the rule has a Delay; Tick strikes it once At has
        /// passed, using the player, foe and scale captured at the moment the rule went off.
        /// </summary>
        private sealed class Pending
        {
            internal float At;
            internal Player Player;
            internal ItemDrop.ItemData Item;
            internal Legend Legend;
            internal EchoRule Rule;
            internal Character Foe;
            internal float Scale;
        }

        /// <summary>
        /// Left on each creature an area strike catches when the rule has a Mark time; the owner's
        /// next landed hit on that creature bursts it if Until has not passed.
        /// </summary>
        private sealed class MarkOn
        {
            internal Player Player;
            internal ItemDrop.ItemData Item;
            internal EchoRule Rule;
            internal float Damage;
            internal float Until;
        }

        /// <summary>
        /// These totals are only ever raised here, never reset.
        /// </summary>
        internal static int Shots;
        internal static int Hits;
        internal static int Bursts;
        internal static string Last = "";

        private static readonly List<Pending> Waiting = new List<Pending>();
        /// <summary>
        /// Keyed by creature, so a creature holds at most one mark and a later strike replaces the
        /// earlier one.
        /// </summary>
        private static readonly Dictionary<Character, MarkOn> Marks = new Dictionary<Character, MarkOn>();
        // Set while an echo strikes, so its own blows are not counted as the owner's hits.
        private static bool _striking;

        /// <summary>The echo rule a legend carries under this power key, or null.</summary>
        internal static EchoRule Rule(Legend legend, string key)
        {
            if (legend == null || string.IsNullOrEmpty(key)) return null;
            // A class stored under the key that is not an EchoRule yields null, as a missing key
            // does.
            return legend.Classes.TryGetValue(key, out object state) ? state as EchoRule : null;
        }

        /// <summary>The legend's own colour: its first tint, else its light, else its halo.</summary>
        internal static Color Tone(Legend legend)
        {
            if (legend == null) return Color.white;
            // A tint or light with zero alpha counts as unset and is passed over; the halo colour
            // is returned whatever its alpha.
            if (legend.Tints != null && legend.Tints.Length > 0 && legend.Tints[0].a > 0f) return legend.Tints[0];
            if (legend.Lit.a > 0f) return legend.Lit;
            return legend.HaloColour;
        }

        /// <summary>The whole damage of the item, grown as a legendary grows.</summary>
        internal static float Might(ItemDrop.ItemData item)
        {
            float might = OdinsTwinBlades.Might(item);
            // Growth multiplies the base might only for items that SupporterLegendaries
            // recognises; any other item keeps the OdinsTwinBlades value.
            return SupporterLegendaries.Of(item) != null ? might * LegendGrowth.Might(item) : might;
        }

        /// <summary>A blow of the owner's landed on a creature (the damage hooks call this).</summary>
        internal static void Struck(Player player, ItemDrop.ItemData item, Legend legend, Character target, HitData hit)
        {
            // _striking is true only while Hurt is inside target.Damage, so a hook call made by an
            // echo's own blow or a mark burst returns here and never counts toward nth_hit.
            if (_striking || target == null) return;
            Landed(player, item, legend, target);
        }

        /// <summary>One hit landed: bursts a mark the foe carries, then counts the nth_hit rules.</summary>
        internal static void Landed(Player player, ItemDrop.ItemData item, Legend legend, Character foe)
        {
            if (player == null || legend == null) return;
            // The mark is removed whether or not it has expired, and it bursts before this hit is
            // counted, so a burst never depends on the rule's own count.
            if (foe != null && Marks.TryGetValue(foe, out MarkOn mark))
            {
                Marks.Remove(foe);
                if (mark.Until >= Time.time && !foe.IsDead()) Burst(mark, foe);
            }
            Count(player, item, legend, "nth_hit", foe, 1f);
        }

        internal static void Blocked(Player player, ItemDrop.ItemData item, Legend legend, Character foe)
        {
            Count(player, item, legend, "nth_block", foe, 1f);
        }

        /// <summary>A stack was laid on a foe by one of the legend's own powers.</summary>
        internal static void Stacked(Player player, ItemDrop.ItemData item, Legend legend, Character foe, float scale = 1f)
        {
            Count(player, item, legend, "stack", foe, scale);
        }

        /// <summary>Fires every rule of the legend with this (uncounted) trigger, a secondary one also the rules that
        /// fire on it besides their own; true when any went off.</summary>
        internal static bool Fire(Player player, ItemDrop.ItemData item, Legend legend, string trigger, Character foe, float scale)
        {
            if (player == null || legend == null || string.IsNullOrEmpty(trigger)) return false;
            bool any = false;
            foreach (EchoRule rule in Rules(legend))
            {
                // Fire leaves Counted untouched; a rule with AlsoSecondary answers both its own
                // trigger and "secondary".
                if (rule.Trigger != trigger && !(rule.AlsoSecondary && trigger == "secondary")) continue;
                if (Go(player, item, legend, rule, foe, scale)) any = true;
            }
            return any;
        }

        /// <summary>Runs the delayed echoes that are due and drops marks that faded.</summary>
        internal static void Tick()
        {
            float now = Time.time;
            // Walking backwards lets RemoveAt drop due entries without skipping the next one; an
            // entry whose player is gone or dead is discarded without striking.
            for (int i = Waiting.Count - 1; i >= 0; i--)
            {
                Pending p = Waiting[i];
                if (p.At > now) continue;
                Waiting.RemoveAt(i);
                if (p.Player != null && !p.Player.IsDead()) Strike(p.Player, p.Item, p.Legend, p.Rule, p.Foe, p.Scale);
            }
            if (Marks.Count == 0) return;
            List<Character> gone = null;
            foreach (KeyValuePair<Character, MarkOn> pair in Marks)
            {
                // Faded marks are gathered first and removed after the loop, because a Dictionary
                // cannot be changed while it is being enumerated.
                if (pair.Key == null || pair.Key.IsDead() || pair.Value.Until < now)
                {
                    if (gone == null) gone = new List<Character>();
                    gone.Add(pair.Key);
                }
            }
            if (gone != null) foreach (Character c in gone) Marks.Remove(c);
        }

        private static IEnumerable<EchoRule> Rules(Legend legend)
        {
            // A fresh list each call, so callers iterate a snapshot of the legend's EchoRule
            // classes.
            var rules = new List<EchoRule>();
            foreach (object state in legend.Classes.Values)
                if (state is EchoRule rule) rules.Add(rule);
            return rules;
        }

        private static void Count(Player player, ItemDrop.ItemData item, Legend legend, string trigger, Character foe, float scale)
        {
            if (player == null || legend == null) return;
            float now = Time.time;
            foreach (EchoRule rule in Rules(legend))
            {
                if (rule.Trigger != trigger) continue;
                // A count that waited longer than Gap starts again.
                if (rule.Counted > 0 && now - rule.CountedAt > rule.Gap) rule.Counted = 0;
                rule.Counted++;
                rule.CountedAt = now;
                if (rule.Counted < rule.Every) continue;
                // The count resets only when the rule actually goes off; on cooldown it stays at
                // or above Every, so each further trigger within Gap tries again.
                if (Go(player, item, legend, rule, foe, scale)) rule.Counted = 0;
            }
        }

        private static bool Go(Player player, ItemDrop.ItemData item, Legend legend, EchoRule rule, Character foe, float scale)
        {
            // The rule's role must be open on the item, its cooldown must be over, and a rule that
            // needs a foe must have a living one.
            if (!LegendWaking.Opens(item, LegendWaking.RoleOf(rule.Key))) return false;
            float now = Time.time;
            if (rule.ReadyAt > now) return false;
            if (rule.NeedsFoe && (foe == null || foe.IsDead())) return false;
            float growth = AllarixUlfhednar.Growth(item);
            // The cooldown and Fired are set when the rule goes off, so a delayed echo's cooldown
            // runs from the trigger, not from the strike.
            rule.ReadyAt = now + rule.CooldownOf(growth);
            rule.Fired++;
            if (rule.Delay > 0f)
            {
                Waiting.Add(new Pending { At = now + rule.Delay, Player = player, Item = item, Legend = legend, Rule = rule, Foe = foe, Scale = scale });
                Last = rule.Key + " waits " + rule.Delay.ToString("0.0") + " s";
                // A queued echo reports success, so Count resets the rule's tally at once.
                return true;
            }
            Strike(player, item, legend, rule, foe, scale);
            return true;
        }

        private static HitData.DamageTypes Bite(EchoRule rule, float amount)
        {
            // Slash is passed to LegendDefinitions.Bite as the fallback element.
            HitData.DamageType element = LegendDefinitions.Bite(rule.Element, HitData.DamageType.Slash);
            return JarlPowers.Of(element, amount);
        }

        private static void Strike(Player player, ItemDrop.ItemData item, Legend legend, EchoRule rule, Character foe, float scale)
        {
            float growth = AllarixUlfhednar.Growth(item);
            // Damage per projectile or per target: with Might 100, a share of 0.4 and scale 1,
            // each one carries 40.
            float damage = Might(item) * rule.ShareOf(growth) * scale;
            int count = rule.CountOf(growth);
            float reach = rule.ReachOf(growth);
            Vector3 head = player.GetHeadPoint();
            Vector3 look = player.GetLookDir();
            // With no foe, the centre lies along the look direction at the smaller of reach and
            // Radius + 1; reach 8 and Radius 3 put it 4 m from the player.
            Vector3 centre = foe != null ? foe.transform.position : player.transform.position + look * Mathf.Min(reach, rule.Radius + 1f);
            rule.LastShots = 0;
            rule.LastHits = 0;

            // A throwing kind whose Made is null falls to the area branch below and hits through
            // Caught instead.
            bool throws = rule.Kind == "fan" || rule.Kind == "lob" || rule.Kind == "ring" || rule.Kind == "sky";
            if (throws && rule.Made != null)
            {
                for (int i = 0; i < count; i++)
                {
                    Vector3 from = head;
                    Vector3 dir;
                    switch (rule.Kind)
                    {
                        case "ring":
                            // Ring shots are spaced evenly around world forward, not the player's
                            // facing; a count of 4 gives 0, 90, 180 and 270 degrees, all launched
                            // 1 m above the player's feet.
                            dir = Quaternion.Euler(0f, 360f * i / count, 0f) * Vector3.forward;
                            from = player.transform.position + Vector3.up;
                            break;
                        case "sky":
                            // Sky shots fall straight down from 18 m above a random point within
                            // RadiusOf, flattened to the centre's height.
                            Vector3 spot = centre + Random.insideUnitSphere * rule.RadiusOf(growth);
                            spot.y = centre.y;
                            from = spot + Vector3.up * 18f;
                            dir = Vector3.down;
                            break;
                        case "lob":
                            // The 0.35 upward lift is added to the unnormalised aim vector, so it
                            // tilts a shot at a near foe more than one at a far foe.
                            dir = (foe != null ? foe.GetCenterPoint() - head : look) + Vector3.up * 0.35f;
                            break;
                        default:
                            float step = count > 1 ? rule.Angle / (count - 1) : 0f;
                            // The spread is centred on the aim: Angle 30 with a count of 3 gives a
                            // step of 15 and turns of -15, 0 and 15 degrees; a single shot flies
                            // straight.
                            float turn = count > 1 ? -rule.Angle * 0.5f + step * i : 0f;
                            dir = Quaternion.AngleAxis(turn, Vector3.up) * (foe != null ? foe.GetCenterPoint() - head : look);
                            break;
                    }
                    // The lifetime is the time needed to cover Range plus one second: Range 30 at
                    // Speed 20 gives 2.5 s.
                    Projectile shot = LegendKit.Shoot(rule.Made, player, item, from, dir, rule.Speed, Bite(rule, damage), rule.Push, rule.Range / rule.Speed + 1f);
                    if (shot != null)
                    {
                        Shots++;
                        rule.LastShots++;
                    }
                }
            }
            else
            {
                foreach (Character target in Caught(player, rule, foe, centre, head, look, reach, count))
                {
                    Hurt(player, item, rule, target, damage);
                    if (rule.Mark > 0f)
                    {
                        // The mark's damage is fixed now as the item's Might times MarkShare,
                        // leaving out the rule's share, the growth and the scale.
                        Marks[target] = new MarkOn
                        {
                            Player = player,
                            Item = item,
                            Rule = rule,
                            Damage = Might(item) * rule.MarkShare,
                            Until = Time.time + rule.Mark
                        };
                    }
                }
            }
            Last = rule.Key + " (" + rule.Kind + "): " + rule.LastShots + " shot(s), " + rule.LastHits + " hit(s), "
                + Mathf.RoundToInt(damage) + " damage each";
        }

        // The foes the rule's area takes in, by its kind.
        private static List<Character> Caught(Player player, EchoRule rule, Character foe, Vector3 centre, Vector3 head, Vector3 look, float reach, int count)
        {
            var caught = new List<Character>();
            // Fissure uses the look direction flattened onto the ground, so looking up or down
            // does not shorten the strip.
            Vector3 flat = new Vector3(look.x, 0f, look.z).normalized;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || !LegendPowers.Foe(player, c)) continue;
                Vector3 to = c.GetCenterPoint() - head;
                switch (rule.Kind)
                {
                    case "cone":
                        // Angle is the full width of the cone, measured from the head: Angle 90
                        // takes in foes within 45 degrees of the look direction.
                        if (to.magnitude > reach || Vector3.Angle(look, to) > rule.Angle * 0.5f) continue;
                        break;
                    case "fissure":
                        // The fissure is a strip from the player's feet along the flat look,
                        // Radius to each side and reach long; anything behind the player is left
                        // out.
                        Vector3 ground = c.transform.position - player.transform.position;
                        float along = Vector3.Dot(ground, flat);
                        Vector3 side = ground - flat * along;
                        side.y = 0f;
                        if (along < 0f || along > reach || side.magnitude > rule.Radius) continue;
                        break;
                    case "leap":
                    case "ring":
                        // Leap and ring are measured from the player, not from the centre.
                        if (Vector3.Distance(c.transform.position, player.transform.position) > reach) continue;
                        break;
                    default:
                        if (Vector3.Distance(c.transform.position, centre) > reach) continue;
                        break;
                }
                caught.Add(c);
            }
            // Only chain and Mightiest rules are trimmed to count; every other kind hits all it
            // catches. Mightiest orders by max health, highest first, even on a chain rule;
            // otherwise the nearest to the centre come first.
            if (rule.Kind == "chain" || rule.Mightiest)
            {
                caught.Sort((a, b) => rule.Mightiest
                    ? b.GetMaxHealth().CompareTo(a.GetMaxHealth())
                    : Vector3.Distance(a.transform.position, centre).CompareTo(Vector3.Distance(b.transform.position, centre)));
                if (caught.Count > count) caught.RemoveRange(count, caught.Count - count);
            }
            return caught;
        }

        private static void Hurt(Player player, ItemDrop.ItemData item, EchoRule rule, Character target, float damage)
        {
            var hit = new HitData();
            hit.m_damage = Bite(rule, damage);
            hit.m_point = target.GetCenterPoint();
            hit.m_dir = (target.transform.position - player.transform.position).normalized;
            hit.m_pushForce = rule.Push;
            hit.m_staggerMultiplier = rule.Stagger;
            hit.SetAttacker(player);
            // The finally guarantees the flag is lowered even if Damage throws; otherwise every
            // later blow of the owner would be ignored by Struck.
            _striking = true;
            try
            {
                target.Damage(hit);
            }
            finally
            {
                _striking = false;
            }
            // A hit is counted once Damage returns, however much of it the target actually took.
            Hits++;
            rule.LastHits++;
        }

        private static void Burst(MarkOn mark, Character foe)
        {
            if (mark.Player == null) return;
            // The burst radius never drops below 0.5, and the marked creature itself sits at
            // distance 0, so it is always hit when it is still a living foe.
            float radius = Mathf.Max(0.5f, mark.Rule.MarkRadius);
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || !LegendPowers.Foe(mark.Player, c)) continue;
                if (Vector3.Distance(c.transform.position, foe.transform.position) > radius) continue;
                Hurt(mark.Player, mark.Item, mark.Rule, c, mark.Damage);
            }
            // Hurt raises _striking for each blow, so a burst neither counts toward nth_hit nor
            // sets off marks on the creatures it hits.
            Bursts++;
            Last = mark.Rule.Key + " mark burst for " + Mathf.RoundToInt(mark.Damage) + " damage";
        }
    }
}
