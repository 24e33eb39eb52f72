/*
 * Four weapon powers that share one "seeded" mark on characters, set through LandeTor.Seed and
 * consumed through LandeTor.Unseed. JadeSeed fires projectiles that seed what they hit. Taproot
 * drags a line of strikes from a landed spear back to the player and then picks the spear up.
 * RatatoskrRun turns every few quick blows into a chain of hops that prefers seeded foes.
 * AskrBloom spreads rings of damage that re-seed every victim. Each power scales its numbers by
 * Mathf.Lerp between a base and a Grown value using LandeTor.Growth, and Forge clears its timers
 * before returning a summary line.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// One instance holds both the tuning and the cooldown, so every caller that shares it also
    /// shares _next.
    /// </summary>
    internal sealed class JadeSeed
    {
        /// <summary>
        /// The damage share runs from Share at Growth 0 to GrownShare at Growth 1. Growth 0.5 gives
        /// 0.22 + 0.5 * 0.18 = 0.31.
        /// </summary>
        internal float Share = 0.22f;
        internal float GrownShare = 0.40f;
        internal float Poison = 0.40f;

        /// <summary>The jade seeds it looses.</summary>
        internal float Speed = 42f;
        /// <summary>
        /// Range is turned into the projectile's lifetime as range / Speed + 0.1. With the defaults
        /// that is 26 / 42 + 0.1, about 0.72 s of flight.
        /// </summary>
        internal float Range = 26f;
        internal float GrownRange = 34f;
        internal float Cooldown = 0.8f;
        /// <summary>How many seeds a blow looses, and how far apart they fly.</summary>
        internal int Seeds = 1;
        internal int GrownSeeds = 2;
        /// <summary>
        /// This is the fan spread in degrees, split across the side seeds by Loose.
        /// </summary>
        internal float Spread = 7f;
        /// <summary>How long a planted seed lasts.</summary>
        internal float Lasts = 10f;
        internal float GrownLasts = 16f;
        internal float Push = 10f;
        internal float Scale = 0.7f;
        internal float Pvp = 0.5f;
        internal string Source = "projectile_splitner_nature";
        internal string Cast = "sfx_staff_elder_root_swing";
        internal string Hit = "fx_vines_hit";
        internal string Mark = "fx_ashvine_leaf_puff";
        internal Color Tint = new Color(0.32f, 1f, 0.45f, 1f);
        internal float Glow = 1.6f;

        /// <summary>
        /// This is the Time.time before which Loose refuses to fire. Forget and Forge set it to 0
        /// so the next call fires at once.
        /// </summary>
        float _next;
        /// <summary>
        /// Loosed counts projectiles actually spawned, Hits counts every impact including terrain,
        /// and Planted counts impacts that seeded a character.
        /// </summary>
        internal int Loosed, Hits, Planted;

        internal float ShareOf(ItemDrop.ItemData item)
        { return Mathf.Lerp(Share, GrownShare, LandeTor.Growth(item)); }
        internal float RangeOf(ItemDrop.ItemData item)
        { return Mathf.Lerp(Range, GrownRange, LandeTor.Growth(item)); }
        internal float LastsOf(ItemDrop.ItemData item)
        { return Mathf.Lerp(Lasts, GrownLasts, LandeTor.Growth(item)); }
        internal int SeedsOf(Player player, ItemDrop.ItemData item)
        {
            // Mathf.RoundToInt rounds halves to even, so Growth 0.5 gives Lerp(1, 2) = 1.5, which
            // rounds to 2. A kin bonus is then added, and the clamp keeps the total between 1 and
            // 5.
            int n = Mathf.Max(1, Mathf.RoundToInt(Mathf.Lerp(Seeds, GrownSeeds, LandeTor.Growth(item))));
            WardensKin kin = LandeTor.KinOf(item);
            if (kin != null && LandeTor.Kin(player) >= kin.Two) n += kin.Seed;
            return Mathf.Clamp(n, 1, 5);
        }
        internal void Forget() { _next = 0f; }

        internal int Loose(Player player, ItemDrop.ItemData item)
        {
            // A blocked call returns 0 and leaves the cooldown unchanged, so a missing prefab
            // never starts a cooldown.
            if (player == null || item == null || player.IsDead() || Time.time < _next) return 0;
            GameObject prefab = LegendKit.Prefab(Source);
            if (prefab == null) return 0;
            // The cooldown is set before any shot, so it applies even if every Shoot call returns
            // null. It is never shorter than 0.1 s.
            _next = Time.time + Mathf.Max(0.1f, Cooldown);
            Vector3 origin = player.GetCenterPoint() + Vector3.up * 0.25f;
            Vector3 aim = player.GetAimDir(origin);
            // A near-zero aim vector falls back to the facing direction so that Normalize has a
            // usable vector.
            if (aim.sqrMagnitude < 0.01f) aim = player.transform.forward;
            aim.Normalize();
            int n = SeedsOf(player, item);
            float range = RangeOf(item), lasts = LastsOf(item);
            float grow = Mathf.Lerp(0.85f, 1.3f, LandeTor.Growth(item));
            int seeded = 0;
            for (int i = 0; i < n; i++)
            {
                // Seed 0 flies straight ahead. Odd seeds turn right and even seeds turn left about
                // world up, by Spread * ((i + 1) / 2) / (n / 2) using integer halves. With n = 5
                // and Spread 7 the angles are 0, 3.5, -3.5, 7 and -7 degrees; with n = 3 they are
                // 0, 7 and -7.
                Vector3 dir = Quaternion.AngleAxis(i == 0 ? 0f : ((i % 2 == 1 ? 1f : -1f) * Spread * ((i + 1) / 2) / Mathf.Max(1, n / 2)), Vector3.up) * aim;
                // Each seed rolls its own damage, so the seeds of one volley can differ.
                float hit = LegendKit.Roll(player, item, ShareOf(item));
                // The shot spawns 0.8 m ahead along its own direction so it clears the player's
                // body.
                Projectile proj = LegendKit.Shoot(prefab, player, item, origin + dir * 0.8f, dir, Speed, LandeTor.Bite(hit, Poison), Push, range / Mathf.Max(1f, Speed) + 0.1f);
                if (proj == null) continue;
                seeded++;
                proj.transform.localScale = proj.transform.localScale * Scale * grow;
                if (!LegendFx.Blind) LegendKit.Drench(proj.gameObject, Tint, Glow);
                // The callback captures player and the lasts value from the moment of firing, so
                // later growth does not change seeds already in flight. The water flag is ignored.
                proj.m_onHit = delegate (Collider met, Vector3 point, bool water) { Landed(player, met, point, lasts); };
            }
            // The cast sound plays once per volley, even when no projectile spawned.
            OdinsTwinBlades.Show(Cast, origin);
            Loosed += seeded;
            return seeded;
        }

        /// <summary>
        /// Every impact counts as a hit and shows the effect. Only a Character that LandeTor.Fair
        /// accepts for this player gets seeded.
        /// </summary>
        void Landed(Player player, Collider met, Vector3 point, float lasts)
        {
            Hits++;
            LandeTor.Look(Hit, point, 0.8f, Tint, Glow);
            Character victim = LegendKit.Struck(met);
            if (player != null && victim != null && LandeTor.Fair(player, victim))
            {
                Planted++;
                LandeTor.Seed(victim, lasts, Mark, Tint);
            }
        }

        internal string Forge()
        {
            // Clearing the cooldown here means the power is ready straight after forging.
            _next = 0f;
            return ", a jade seed off every thrust that plants itself in what it hits for up to "
                + GrownLasts.ToString("0.#", CultureInfo.InvariantCulture) + " s";
        }
        internal string Describe(ItemDrop.ItemData item)
        {
            // The damage figure is Might times the current share, rounded. Range and lifetime are
            // shown as whole numbers.
            return Loc.T("legend_power_landetor_seed",
                Mathf.RoundToInt(LegendKit.Might(item) * ShareOf(item)).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(RangeOf(item)).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(LastsOf(item)).ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Tuning and tallies for the spear-return power. Run is an enumerator and must be driven as a
    /// coroutine.
    /// </summary>
    internal sealed class Taproot
    {
        internal float Delay = 0.35f;
        internal float Speed = 30f;
        /// <summary>
        /// Step is the metres advanced per beat, and Speed sets the beat length: 1.6 / 30 is about
        /// 0.053 s, clamped to between 0.02 and 0.2 s.
        /// </summary>
        internal float Step = 1.6f;
        internal float Lane = 2f;
        internal float GrownLane = 3.2f;
        internal float Share = 0.35f;
        internal float GrownShare = 0.70f;
        internal float Poison = 0.40f;
        internal float Burst = 0.50f;
        internal float Pull = 70f;
        /// <summary>
        /// If the spear landed farther than this from the player, the run is refused with a
        /// message.
        /// </summary>
        internal float Reach = 45f;
        internal float Pvp = 0.5f;
        internal string Look = "fx_gdking_rootspawn";
        internal string Sound = "sfx_weapons_nature_root";
        internal string Home = "vfx_Place_replant";
        internal string HomeSound = "sfx_staff_elder_grow";
        internal string Pop = "fx_vinegreen_destruction";
        internal Color Tint = new Color(0.32f, 1f, 0.45f, 1f);

        /// <summary>
        /// Homes counts successful pickups. Caught sums the distinct victims of every run, whether
        /// or not the pickup worked.
        /// </summary>
        internal int Homes, Caught;

        internal float LaneOf(Player player, ItemDrop.ItemData item)
        {
            float lane = Mathf.Lerp(Lane, GrownLane, LandeTor.Growth(item));
            WardensKin kin = LandeTor.KinOf(item);
            // Reaching kin.Four multiplies the lane width, so LaneOf can go past GrownLane.
            if (kin != null && LandeTor.Kin(player) >= kin.Four) lane *= kin.Wider;
            return lane;
        }
        internal float ShareOf(ItemDrop.ItemData item)
        { return Mathf.Lerp(Share, GrownShare, LandeTor.Growth(item)); }

        internal IEnumerator Run(Player player, ItemDrop.ItemData item, Vector3 landed, ItemDrop drop)
        {
            // The player and item are rechecked after the wait because either can change during
            // it.
            yield return new WaitForSeconds(Mathf.Max(0f, Delay));
            if (player == null || player.IsDead() || item == null) yield break;
            // This check uses full 3D distance, while the walk below measures only horizontal
            // distance.
            if ((landed - player.transform.position).magnitude > Reach)
            {
                LegendKit.Say(player, "legend_landetor_taproot_far");
                yield break;
            }

            float lane = LaneOf(player, item);
            float share = ShareOf(item);
            float grow = Mathf.Lerp(0.8f, 1.35f, LandeTor.Growth(item));
            // Each character is struck at most once per run, even if it stands in several steps'
            // lanes.
            HashSet<Character> struck = new HashSet<Character>();
            Vector3 at = landed;
            WaitForSeconds beat = new WaitForSeconds(Mathf.Clamp(Step / Mathf.Max(1f, Speed), 0.02f, 0.2f));
            int steps = 0;
            // The cap of 60 steps limits the walk to about 96 m at Step 1.6. The player's position
            // is read again on every step, so the path follows a moving player.
            while (steps < 60 && player != null && !player.IsDead())
            {
                Vector3 back = player.transform.position;
                // Height is ignored when steering, and each step is snapped to the ground
                // separately through LegendKit.Ground.
                Vector3 flat = back - at;
                flat.y = 0f;
                if (flat.magnitude <= Step) break;
                at += flat.normalized * Step;
                Vector3 ground = LegendKit.Ground(at);
                steps++;
                // A failing step only logs a warning and the walk goes on. The yield stays outside
                // the try because C# forbids yield return inside a try that has a catch.
                try
                {
                    LandeTor.Look(Look, ground, 0.55f * grow, Tint, 0f);
                    // The sound plays on steps 1, 4, 7 and so on, not on every step.
                    if (steps % 3 == 1) OdinsTwinBlades.Show(Sound, ground);
                    foreach (Character victim in LandeTor.Near(player, ground, lane))
                    {
                        if (!struck.Add(victim)) continue;
                        float damage = LegendKit.Roll(player, item, share);
                        // A seeded victim loses its seed and takes an extra Burst roll on top of
                        // its normal damage.
                        if (LandeTor.Unseed(victim))
                        {
                            damage += LegendKit.Roll(player, item, Burst);
                            LandeTor.Look(Pop, victim.GetCenterPoint(), 1f, Tint, 1.2f);
                        }
                        // The pull direction points at where the player stood at this step.
                        LandeTor.Hit(player, item, victim, damage, Poison, Pull, 1f, back - victim.transform.position, Pvp);
                    }
                }
                catch (System.Exception oops) { LegendKit.Warn("the taproot snagged", oops); }
                yield return beat;
            }

            // After the walk the run needs a live player, because the pickup and effects play on
            // them.
            if (player == null || player.IsDead()) yield break;
            bool home = false;
            if (drop != null && drop.gameObject != null)
            {
                // Home stays false if the drop is gone, if Pickup refuses, or if Pickup throws.
                try { home = player.Pickup(drop.gameObject, true, false); }
                catch (System.Exception oops) { LegendKit.Warn("the taproot could not bring the spear home", oops); }
            }
            LandeTor.Look(Home, player.transform.position, 1.2f * grow, Tint, 1.4f);
            OdinsTwinBlades.Show(HomeSound, player.GetCenterPoint());
            // Caught is updated even when the spear did not come home. Homes and the message
            // require a successful pickup.
            Caught += struck.Count;
            if (home)
            {
                Homes++;
                LegendKit.Say(player, "legend_landetor_taproot_home", struck.Count);
            }
            Plugin.Detail("Supporter legendaries: the Jarðgeirr's taproot ran " + steps + " steps home, struck " + struck.Count + " foe(s), spear back " + home + ".");
        }

        internal string Forge()
        { return ", and a thrown spear sinks into the ground and comes home through the roots, dragging what stands in the way"; }
        internal string Describe(Player player, ItemDrop.ItemData item)
        {
            return Loc.T("legend_power_landetor_taproot",
                Mathf.RoundToInt(LegendKit.Might(item) * ShareOf(item)).ToString(CultureInfo.InvariantCulture),
                LaneOf(player, item).ToString("0.#", CultureInfo.InvariantCulture));
        }
    }

    internal sealed class RatatoskrRun
    {
        /// <summary>
        /// The chain fires on the Every-th blow, as long as no gap between blows is longer than
        /// Window seconds.
        /// </summary>
        internal int Every = 4;
        internal float Window = 3f;
        internal int Hops = 3;
        internal int GrownHops = 6;
        internal float Range = 10f;
        internal float Share = 0.30f;
        internal float GrownShare = 0.60f;
        internal float Poison = 0.50f;
        internal float Burst = 0.40f;
        internal float Gap = 0.14f;
        internal float Push = 20f;
        internal float Pvp = 0.5f;
        internal string Look = "fx_QueenPierceGround";
        internal string Trail = "fx_vines_hit";
        internal string Sound = "sfx_tentaroot_attack";
        internal string Pop = "fx_vinegreen_destruction";
        internal Color Tint = new Color(0.32f, 1f, 0.45f, 1f);

        /// <summary>
        /// The blow counter and the time of the last blow are shared across every call to Landed on
        /// this instance.
        /// </summary>
        int _blows;
        float _lastAt;
        internal int Hopped;

        internal int Count { get { return _blows; } }
        internal int HopsOf(ItemDrop.ItemData item)
        { return Mathf.Max(1, Mathf.RoundToInt(Mathf.Lerp(Hops, GrownHops, LandeTor.Growth(item)))); }
        internal float ShareOf(ItemDrop.ItemData item)
        { return Mathf.Lerp(Share, GrownShare, LandeTor.Growth(item)); }
        internal void Forget() { _blows = 0; _lastAt = 0f; }

        /// <summary>
        /// With Every 4, blows at 0, 1, 2 and 3 s fire the chain on the fourth. Blows at 0 and 1 s
        /// followed by one at 5 s (a gap of 4 &gt; 3) restart the count at 1. The method returns
        /// true only when it launches a chain.
        /// </summary>
        internal bool Landed(Player player, ItemDrop.ItemData item, Character who)
        {
            if (Time.time - _lastAt > Window) _blows = 0;
            _lastAt = Time.time;
            _blows++;
            if (_blows < Mathf.Max(1, Every)) return false;
            _blows = 0;
            Supporters.Run(Hop(player, item, who));
            return true;
        }

        internal IEnumerator Hop(Player player, ItemDrop.ItemData item, Character from)
        {
            if (player == null || item == null || from == null) yield break;
            LegendKit.Say(player, "legend_landetor_ratatoskr");

            // The first target goes into visited at once, so the chain never strikes it again.
            HashSet<Character> visited = new HashSet<Character> { from };
            Character current = from;
            Vector3 last = from.transform.position;
            int hops = HopsOf(item);
            float share = ShareOf(item);
            float grow = Mathf.Lerp(0.8f, 1.3f, LandeTor.Growth(item));
            WaitForSeconds gap = new WaitForSeconds(Mathf.Max(0.03f, Gap));
            int made = 0;
            for (int i = 0; i < hops; i++)
            {
                if (player == null || player.IsDead()) yield break;
                Character target = null;
                try
                {
                    // If the current target has died, the next search starts from the last
                    // position it reached.
                    Vector3 at = current != null && !current.IsDead() ? current.transform.position : last;
                    target = Next(player, at, visited);
                    if (target != null)
                    {
                        visited.Add(target);
                        Vector3 from2 = last;
                        Vector3 to = target.transform.position;
                        // Trail marks are placed one per 1.6 m, from 1 up to 8. An 8 m hop gives 5
                        // marks at 1/6 to 5/6 of the way, leaving out both ends.
                        int mark = Mathf.Clamp(Mathf.RoundToInt(Vector3.Distance(from2, to) / 1.6f), 1, 8);
                        for (int f = 1; f <= mark; f++)
                            LandeTor.Look(Trail, LegendKit.Ground(Vector3.Lerp(from2, to, f / (float)(mark + 1))), 0.5f * grow, Tint, 0.8f);
                        LegendChain.Link(current, from2 + Vector3.up * 0.3f, target, target.GetCenterPoint(), 0.4f, Tint);
                        LandeTor.Look(Look, to, 0.75f * grow, Tint, 0f);
                        OdinsTwinBlades.Show(Sound, to);
                        float damage = LegendKit.Roll(player, item, share);
                        if (LandeTor.Unseed(target))
                        {
                            damage += LegendKit.Roll(player, item, Burst);
                            LandeTor.Look(Pop, target.GetCenterPoint(), 1f, Tint, 1.2f);
                        }
                        // Knockback follows the direction of the hop.
                        LandeTor.Hit(player, item, target, damage, Poison, Push, 1.5f, to - from2, Pvp);
                        last = to;
                        current = target;
                        made++;
                        Hopped++;
                    }
                }
                catch (System.Exception oops) { LegendKit.Warn("Ratatoskr lost the trail", oops); yield break; }
                // When no unvisited foe is in Range the chain stops early, so made can be less
                // than hops.
                if (target == null) break;
                yield return gap;
            }
            Plugin.Detail("Supporter legendaries: Ratatoskr ran " + made + " hop(s) from the Jarðgeirr's blow.");
        }

        /// <summary>
        /// Next picks the closest unvisited character within Range, where a seeded one counts at
        /// half its distance. A seeded foe at 6 m scores 3 and beats an unseeded foe at 4 m.
        /// </summary>
        Character Next(Player player, Vector3 at, HashSet<Character> visited)
        {
            Character best = null;
            float bestGap = float.MaxValue;
            foreach (Character c in LandeTor.Near(player, at, Range))
            {
                if (visited.Contains(c)) continue;
                float g = Vector3.Distance(c.transform.position, at) * (LandeTor.Seeded(c) ? 0.5f : 1f);
                if (g < bestGap) { bestGap = g; best = c; }
            }
            return best;
        }

        internal string Forge()
        {
            // Forge resets the blow count but keeps _lastAt.
            _blows = 0;
            return ", and every " + Every.ToString(CultureInfo.InvariantCulture) + "th blow sends Ratatoskr running under the ground to up to "
                + GrownHops.ToString(CultureInfo.InvariantCulture) + " foes";
        }
        internal string Describe(ItemDrop.ItemData item)
        {
            return Loc.T("legend_power_landetor_ratatoskr",
                Every.ToString(CultureInfo.InvariantCulture),
                HopsOf(item).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(LegendKit.Might(item) * ShareOf(item)).ToString(CultureInfo.InvariantCulture));
        }
    }

    internal sealed class AskrBloom
    {
        internal float Radius = 9f;
        internal float GrownRadius = 16f;
        internal float Share = 0.45f;
        internal float GrownShare = 0.90f;
        internal float Poison = 0.50f;
        internal float Cooldown = 5f;
        internal float GrownCooldown = 3f;
        /// <summary>Share of the radius a corpse that was never seeded by the Jarðgeirr blooms over.</summary>
        internal float Unseeded = 0.6f;
        /// <summary>
        /// Rise clamps this to between 1 and 8 rings.
        /// </summary>
        internal int Rings = 4;
        internal float Push = 40f;
        internal float Stagger = 2f;
        internal float Lasts = 8f;
        internal float Pvp = 0.5f;
        internal string Look = "fx_vinegreen_destruction";
        internal string Centre = "vfx_RockDestroyed_large";
        internal string Sound = "sfx_tree_fall";
        internal string Mark = "fx_ashvine_leaf_puff";
        internal Color Tint = new Color(0.32f, 1f, 0.45f, 1f);

        /// <summary>
        /// This is the Time.time at which Ready becomes true again. Forget and Forge set it to 0.
        /// </summary>
        float _readyAt;
        internal int Blooms, Struck;

        internal float RadiusOf(ItemDrop.ItemData item)
        { return Mathf.Lerp(Radius, GrownRadius, LandeTor.Growth(item)); }
        internal float ShareOf(ItemDrop.ItemData item)
        { return Mathf.Lerp(Share, GrownShare, LandeTor.Growth(item)); }
        internal float CooldownOf(ItemDrop.ItemData item)
        { return Mathf.Lerp(Cooldown, GrownCooldown, LandeTor.Growth(item)); }
        internal bool Ready { get { return Time.time >= _readyAt; } }
        internal void Forget() { _readyAt = 0f; }

        internal bool Bloom(Player player, ItemDrop.ItemData item, Vector3 at, bool seeded)
        {
            if (player == null || item == null || player.IsDead() || !Ready) return false;
            // The cooldown starts when the bloom is launched, not when its rings finish spreading.
            _readyAt = Time.time + CooldownOf(item);
            Blooms++;
            // At Growth 0 a seeded corpse blooms over 9 m and an unseeded one over 5.4 m (9 *
            // 0.6).
            Supporters.Run(Rise(player, item, at, RadiusOf(item) * (seeded ? 1f : Unseeded)));
            return true;
        }

        IEnumerator Rise(Player player, ItemDrop.ItemData item, Vector3 at, float radius)
        {
            Vector3 centre = LegendKit.Ground(at);
            float grow = Mathf.Lerp(0.85f, 1.4f, LandeTor.Growth(item));
            LandeTor.Look(Centre, centre + Vector3.up * 0.3f, 1.2f * grow, Tint, 0f);
            OdinsTwinBlades.Show(Sound, centre);
            LegendKit.Say(player, "legend_landetor_bloom");

            HashSet<Character> struck = new HashSet<Character>();
            float share = ShareOf(item);
            // The whole spread takes rings beats of 0.1 s each, so 0.4 s with the default 4 rings.
            int rings = Mathf.Clamp(Rings, 1, 8);
            WaitForSeconds beat = new WaitForSeconds(0.1f);
            for (int ring = 1; ring <= rings; ring++)
            {
                if (player == null || player.IsDead()) yield break;
                // With a 9 m radius and 4 rings, the rings reach 2.25, 4.5, 6.75 and 9 m.
                float reach = radius * ring / rings;
                // About 1.1 effects are shown per metre of reach, between 5 and 18. A 9 m ring
                // gets round(9.9) = 10 effects.
                int n = Mathf.Clamp(Mathf.RoundToInt(reach * 1.1f), 5, 18);
                try
                {
                    for (int i = 0; i < n; i++)
                    {
                        // The ring index shifts each ring's starting angle by half a slot per
                        // ring, so neighbouring rings do not line up.
                        float a = 2f * Mathf.PI * (i + 0.5f * ring) / n;
                        LandeTor.Look(Look, LegendKit.Ground(centre + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * reach), 0.7f * grow, Tint);
                    }
                    // Each ring queries the whole disc out to its reach. The struck set keeps
                    // inner victims from being hit again by the outer rings.
                    foreach (Character victim in LandeTor.Near(player, centre, reach))
                    {
                        if (!struck.Add(victim)) continue;
                        LandeTor.Hit(player, item, victim, LegendKit.Roll(player, item, share), Poison, Push, Stagger, victim.transform.position - centre, Pvp);
                        // Every victim is seeded for Lasts seconds, so it can feed a later Taproot
                        // or Ratatoskr burst or its own bloom.
                        LandeTor.Seed(victim, Lasts, Mark, Tint);
                    }
                }
                catch (System.Exception oops) { LegendKit.Warn("the ash would not bloom", oops); }
                yield return beat;
            }
            // Struck gains the distinct victims only when every ring has run. An early exit after
            // the player dies adds nothing.
            Struck += struck.Count;
            Plugin.Detail("Supporter legendaries: the Jarðgeirr's seed bloomed over " + radius.ToString("0.0", CultureInfo.InvariantCulture) + " m and struck " + struck.Count + " foe(s).");
        }

        internal string Forge()
        { _readyAt = 0f; return ", and a seeded foe that dies blooms into roots out to " + GrownRadius.ToString("0.#", CultureInfo.InvariantCulture) + " m"; }
        internal string Describe(ItemDrop.ItemData item)
        {
            // The cooldown is printed to one decimal place and the radius and damage as whole
            // numbers, all in the invariant culture.
            return Loc.T("legend_power_landetor_bloom",
                Mathf.RoundToInt(RadiusOf(item)).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(LegendKit.Might(item) * ShareOf(item)).ToString(CultureInfo.InvariantCulture),
                CooldownOf(item).ToString("0.#", CultureInfo.InvariantCulture));
        }
    }
}
