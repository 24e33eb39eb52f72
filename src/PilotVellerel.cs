/*
 * Drives the Jarðgeirr spear through nine TestPilot steps that run in order and share state. Give
 * stores the spear the game hands over in _spear, and each later step reads its power objects off
 * that item through Rule. Every step that needs targets first calls Gather to remove the goblins
 * left in Foes, then spawns fresh ones with Foe, whose AI is switched off. Most checks snapshot a
 * power's counters, act with a real attack or a direct call, wait, and judge only the difference.
 * Throw may replace _spear with the copy that came back, and Clean strips the player at the end.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    // Every Vellerel's Jarðgeirr power, measured against the real game.
    //
    //   give, wake and equip            every power attaches, the skill is the spears
    //   jade seed by hand and by a real thrust
    //   a thrust on a frozen target     every real blow plants a seed AND counts toward the run
    //   taproot brings a real throw home
    //   ratatoskr runs on the fourth blow
    //   askr blooms from a seeded death
    //   yggdrasil rises on a full bar   pulls, crowns, and the tree stops growing
    //   the warden's kin widens it all  seeds, reach, lane
    //   clean up
    internal static class PilotVellerel
    {
        /// <summary>
        /// Key for TestPilot.Suites and the group name passed to each t.Run.
        /// </summary>
        const string S = "jardgeirr";

        /// <summary>
        /// The four Jarðvörðr pieces Kin gives and equips; Kin expects LandeTor.Kin to report all
        /// four worn.
        /// </summary>
        static readonly string[] Warden =
        {
            "MP_Legend_ZalrerexJardvordrHelm", "MP_Legend_ZalrerexJardvordrChest",
            "MP_Legend_ZalrerexJardvordrLegs", "MP_Legend_ZalrerexJardvordrCape"
        };

        // The copy the game gives us. Every check reads the powers off this item.
        static ItemDrop.ItemData _spear;

        /// <summary>
        /// Every goblin Foe spawned since the last Gather, in spawn order. Run indexes into it, so
        /// the order of Foe calls there matters.
        /// </summary>
        static readonly List<Character> Foes = new List<Character>();

        internal static void Register()
        {
            TestPilot.Suites[S] = Suite;
        }

        /// <summary>
        /// Returns null until Give has stored a spear; otherwise the legend SupporterLegendaries
        /// attaches to that item.
        /// </summary>
        static Legend Of()
        {
            if (_spear == null) return null;
            return SupporterLegendaries.Of(_spear);
        }

        /// <summary>
        /// Looks up one power by type and key on the current spear's legend. Each step treats a
        /// null result as that power missing and stops there.
        /// </summary>
        static T Rule<T>(string key) where T : class
        {
            return LegendLibrary.StateOf<T>(Of(), key);
        }

        static IEnumerator Suite(TestPilot t)
        {
            // The order is load-bearing. Give must fill _spear before any Rule lookup, Throw may
            // swap _spear for the returned copy, and Clean comes last.
            yield return t.Run(S, "give, wake and equip the Jarðgeirr", c => Give(c), 60f);
            yield return t.Run(S, "jade seed by hand and by a real thrust", c => Seeds(c), 60f);
            yield return t.Run(S, "real thrusts on a frozen target plant seeds and wake Ratatoskr",
                c => Melee(c), 90f);
            yield return t.Run(S, "taproot brings a real throw home", c => Throw(c), 60f);
            yield return t.Run(S, "ratatoskr runs on the fourth blow", c => Run(c), 60f);
            yield return t.Run(S, "askr blooms from a seeded death", c => Bloom(c), 60f);
            yield return t.Run(S, "yggdrasil rises on a full bar", c => Tree(c), 60f);
            yield return t.Run(S, "warden's kin with the Jarðvörðr worn", c => Kin(c), 60f);
            yield return t.Run(S, "clean up", c => Clean(c), 30f);
        }

        // --- actors ---------------------------------------------------------

        static void Face(Character who)
        {
            // Does nothing if the player or the target is gone.
            Player me = PilotKit.Me;
            if (me == null || who == null) return;
            Vector3 to = who.GetCenterPoint() - me.GetCenterPoint();
            // The aim takes only the horizontal part of the offset, and is skipped when the target
            // is within 0.1 m horizontally (squared 0.01). The look direction keeps the full
            // vertical angle.
            Vector3 flat = new Vector3(to.x, 0, to.z);
            if (flat.sqrMagnitude > 0.01f) PilotKit.Aim(flat);
            me.SetLookDir(to.normalized, 0f);
        }

        static Character Foe(float ahead, float side)
        {
            // Spawns a Goblin at the point PilotKit.Ahead gives for these distances. The MonsterAI
            // component is disabled so the goblin does not act on its own.
            GameObject go = PilotKit.Spawn("Goblin", PilotKit.Ahead(ahead, side), 1);
            Character c = go != null ? go.GetComponent<Character>() : null;
            if (c != null)
            {
                MonsterAI ai = go.GetComponent<MonsterAI>();
                if (ai != null) ai.enabled = false;
                // Only spawns that produced a Character are tracked, so a failed spawn leaves Foes
                // shorter.
                Foes.Add(c);
            }
            return c;
        }

        static void Gather()
        {
            // The null test skips goblins Unity has already destroyed, such as one killed in
            // Bloom, and Clear empties the list either way.
            foreach (Character c in Foes) if (c != null) PilotKit.Remove(c.gameObject);
            Foes.Clear();
        }

        // --- give and equip -------------------------------------------------

        static IEnumerator Give(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // Empties the bag and hands, then waits a frame so the new spear is the only candidate
            // for LandeTor.Ours.
            PilotKit.ClearBag();
            p.UnequipAllItems();
            yield return null;

            c.Expect(ObjectDB.instance.GetItemPrefab("MP_Legend_LandeTor") != null,
                "no item prefab MP_Legend_LandeTor");

            _spear = PilotKit.Give("MP_Legend_LandeTor", 1, 1);
            if (!c.Expect(_spear != null, "could not give the spear")) yield break;

            // Waking state is recorded before growth is set, so the report shows how the item
            // arrived.
            c.Put("asleep_at_start", LegendWaking.Awake(_spear) ? "no" : "yes");
            // Growth is set to 1 before equipping; the check below then demands waking level 5.
            LegendGrowth.Set(_spear, 1f);

            c.Expect(p.EquipItem(_spear), "could not equip the spear");
            yield return new WaitForSeconds(0.5f);

            string tip = PilotKit.Tooltip(_spear);
            c.Put("level", LegendWaking.Level(_spear));
            c.Put("grown", PilotKit.F(LegendGrowth.Grown(_spear)));
            c.Put("tooltip", PilotKit.Plain(tip));

            c.Expect(LegendWaking.Level(_spear) == 5, "the spear is not fully awake");

            string[] powers = { "Jade Seed", "Taproot", "Ratatoskr", "Askr Blooms", "Yggdrasil Rises",
                "Warden's Kin" };
            // Each power's display name must appear somewhere in the tooltip text.
            foreach (string want in powers)
                c.Expect(tip.Contains(want), "the tooltip does not show " + want);

            // Every power is a real rule on the same item.
            c.Expect(Rule<JadeSeed>("jade_seed") != null
                && Rule<Taproot>("taproot") != null
                && Rule<RatatoskrRun>("ratatoskr_run") != null
                && Rule<AskrBloom>("askr_bloom") != null
                && Rule<YggdrasilRises>("yggdrasil_rises") != null
                && Rule<WardensKin>("wardens_kin") != null,
                "a power did not attach");

            c.Put("base", _spear.m_shared.m_name);
            c.Put("skill", _spear.m_shared.m_skillType.ToString());
            // The skill must be Spears, since Bloom tags its killing hit with that skill.
            c.Expect(_spear.m_shared.m_skillType == Skills.SkillType.Spears,
                "the Jarðgeirr is not a spear");
        }

        // --- the jade seed --------------------------------------------------

        static IEnumerator Seeds(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            JadeSeed rule = Rule<JadeSeed>("jade_seed");
            if (!c.Expect(rule != null, "no jade seed")) yield break;

            Character foe = Foe(9f, 0f);
            yield return new WaitForSeconds(0.6f);
            Face(foe);
            yield return null;

            // Loosed is snapshotted first, so seeds_total counts the hand call and the thrust
            // together.
            int before = rule.Loosed;
            int fired = rule.Loose(p, _spear);
            c.Put("seeds_by_hand", fired);
            c.Expect(fired >= 1, "no seed left the spear");

            yield return new WaitForSeconds(1.2f);
            c.Put("seeded_after_hand", LandeTor.SeedCount);
            c.Put("foe_seeded", foe != null && LandeTor.Seeded(foe) ? "yes" : "no");

            // And a seed comes off a real thrust too, not only off a key.
            Face(foe);
            bool swung = p.StartAttack(null, false);
            c.Put("thrust_started", swung ? "yes" : "no");
            yield return new WaitForSeconds(1.6f);
            c.Put("seeds_total", rule.Loosed - before);
            // The thrust must raise the total past what the hand call fired. For example, fired 3
            // and Loosed going from 10 to 14 gives 4 > 3. If StartAttack returns false, this
            // expectation holds, and only thrust_started records that.
            c.Expect(!swung || rule.Loosed - before > fired, "a real thrust loosed no seed");
        }

        // --- the melee payoff -----------------------------------------------

        // A frozen target that cannot die or be pushed away. Every number is read before
        // and after, because a single failed probe would otherwise look like the rule failing.
        static Character Frozen(float ahead)
        {
            Character dummy = Foe(ahead, 0f);
            if (dummy != null)
            {
                // 50000 health keeps the dummy alive through ten thrusts, and a kinematic
                // Rigidbody keeps hits from moving it.
                dummy.SetMaxHealth(50000f);
                dummy.SetHealth(50000f);
                Rigidbody rb = dummy.GetComponent<Rigidbody>();
                if (rb != null) rb.isKinematic = true;
            }
            return dummy;
        }

        static IEnumerator Melee(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            JadeSeed seed = Rule<JadeSeed>("jade_seed");
            RatatoskrRun run = Rule<RatatoskrRun>("ratatoskr_run");
            if (!c.Expect(seed != null && run != null, "a power is missing")) yield break;

            // Earlier foes are removed first. The dummy stands 2.2 ahead, and two more goblins
            // stand farther out to either side.
            Gather();
            Character dummy = Frozen(2.2f);
            Foe(7f, 3f);
            Foe(9f, -3f);
            if (!c.Expect(dummy != null, "no target")) yield break;

            yield return new WaitForSeconds(1f);
            // Forget runs before the snapshot, and every report below is a difference from these
            // values.
            run.Forget();
            int melee = LandeTor.Melee;
            int hits = seed.Hits;
            int planted = seed.Planted;
            int loosed = seed.Loosed;
            int hopped = run.Hopped;
            float before = dummy.GetHealth();

            int swings = 0;
            // At most ten swings, ending early once six blows have landed, with 1.1 s between
            // them. For example, if every swing lands, the loop stops after six. The pass mark
            // below is four.
            for (int i = 0; i < 10 && LandeTor.Melee - melee < 6; i++)
            {
                Face(dummy);
                yield return null;
                if (p.StartAttack(null, false)) swings++;
                yield return new WaitForSeconds(1.1f);
            }
            // One more second lets the last blow's seeds and hops register before anything is
            // read.
            yield return new WaitForSeconds(1f);

            c.Put("swings", swings);
            c.Put("landed_melee", LandeTor.Melee - melee);
            c.Put("seeds_loosed", seed.Loosed - loosed);
            c.Put("seed_hits", seed.Hits - hits);
            c.Put("seeds_planted", seed.Planted - planted);
            c.Put("hops", run.Hopped - hopped);
            c.Put("health_lost", PilotKit.F(before - dummy.GetHealth()));
            c.Put("dummy_seeded", LandeTor.Seeded(dummy) ? "yes" : "no");

            c.Expect(LandeTor.Melee - melee >= 4, "only "
                + (LandeTor.Melee - melee) + " real blows landed");
            c.Expect(seed.Planted - planted >= 1, "real thrusts planted no seed");
            c.Expect(run.Hopped - hopped >= 1,
                "the fourth real blow did not wake Ratatoskr");
        }

        // --- the taproot throw ----------------------------------------------

        static IEnumerator Throw(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            Taproot rule = Rule<Taproot>("taproot");
            if (!c.Expect(rule != null, "no taproot")) yield break;

            Gather();
            Character foe = Foe(5f, 0f);
            yield return new WaitForSeconds(0.6f);
            Face(foe);
            // With a level forward vector, 0.8 forward and 0.6 down is already unit length, a
            // little under 37 degrees below the horizon.
            Vector3 down = p.transform.forward * 0.8f + Vector3.down * 0.6f;
            p.SetLookDir(down.normalized, 0f);

            int homes = rule.Homes;
            yield return new WaitForSeconds(0.6f);

            // The true argument starts the secondary attack, which this step treats as the throw.
            bool thrown = p.StartAttack(null, true);
            c.Put("throw_started", thrown ? "yes" : "no");

            float waited = 0f;
            bool left = false;
            // Polls every 0.25 s for up to 8 s. left turns true once the spear is missing from the
            // bag. The loop exits early only when the spear is back and Homes has risen. For
            // example, gone at 0.5 s and back with Homes up by one ends the loop at 2.25 s.
            while (waited < 8f)
            {
                yield return new WaitForSeconds(0.25f);
                waited += 0.25f;
                bool inBag = Mine(p) != null;
                if (!inBag) left = true;
                else if (left && rule.Homes > homes) break;
            }

            ItemDrop.ItemData back = Mine(p);
            c.Put("left_the_hand", left ? "yes" : "no");
            c.Put("came_home", rule.Homes > homes ? "yes" : "no");
            c.Put("in_bag", back != null ? "yes" : "no");
            c.Put("equipped", back != null && p.IsItemEquiped(back) ? "yes" : "no");
            c.Put("caught", rule.Caught);
            c.Put("seconds", PilotKit.F(waited));

            c.Expect(thrown, "the throw did not start");
            c.Expect(left, "the spear never left the hand");
            c.Expect(rule.Homes > homes && back != null, "the spear did not come home through the roots");

            // A spear that did not come home lies on the ground. Pick it up the normal way,
            // so every later check reads the right item.
            if (back == null)
            {
                // Any drop within 60 that LandeTor.Ours recognises is picked up. The expectation
                // above has already been judged, so this pickup cannot turn a failure into a pass.
                foreach (ItemDrop d in PilotKit.Near<ItemDrop>(p.transform.position, 60f))
                    if (LandeTor.Ours(d.m_itemData)) p.Pickup(d.gameObject, true, false);
                yield return new WaitForSeconds(0.5f);
                back = Mine(p);
            }
            // If no copy is found, _spear keeps the old reference. Otherwise the returned copy
            // becomes the item every later step reads.
            _spear = back ?? _spear;
            if (back != null && !p.IsItemEquiped(back)) p.EquipItem(back);
        }

        static ItemDrop.ItemData Mine(Player p)
        {
            // Returns the first inventory item LandeTor.Ours accepts, or null when none is in the
            // bag.
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
                if (LandeTor.Ours(it)) return it;
            return null;
        }

        // --- ratatoskr ------------------------------------------------------

        static IEnumerator Run(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            RatatoskrRun rule = Rule<RatatoskrRun>("ratatoskr_run");
            if (!c.Expect(rule != null, "no ratatoskr")) yield break;

            Gather();
            // Foes is empty after Gather, so these four spawns fill indices 0 to 3. Foes[2] is the
            // goblin at 8 ahead and 3 aside only if the first three spawns all succeed.
            Character first = Foe(3f, 0f);
            Foe(6f, 3f);
            Foe(8f, -3f);
            Foe(11f, 1f);
            yield return new WaitForSeconds(0.8f);

            // A second foe already carries the seed, to be burst on the way.
            LandeTor.Seed(Foes[2], 10f, "fx_ashvine_leaf_puff", Color.green);

            int hopped = rule.Hopped;
            bool woke = false;
            // Calls Landed Every times on the nearest foe. The |= keeps woke true once any single
            // call reports the run starting.
            for (int i = 0; i < rule.Every; i++)
                woke |= rule.Landed(p, _spear, first);
            c.Expect(woke, "the fourth blow did not start the run");

            yield return new WaitForSeconds(2f);
            c.Put("hops", rule.Hopped - hopped);
            c.Put("hops_most", rule.HopsOf(_spear));
            // At least two hops must follow within two seconds, and the pre-seeded foe must have
            // lost its seed.
            c.Expect(rule.Hopped - hopped >= 2, "Ratatoskr ran " + (rule.Hopped - hopped) + " hops");
            c.Expect(!LandeTor.Seeded(Foes[2]), "the seeded foe was not burst on the way");

            // A real swing at a foe does the same thing, and is what a player sees.
            Face(first);
            int swings = 0;
            hopped = rule.Hopped;
            // Six real swings at 0.9 s intervals are only recorded; no expectation rests on them.
            for (int i = 0; i < 6; i++)
            {
                if (p.StartAttack(null, false)) swings++;
                yield return new WaitForSeconds(0.9f);
            }
            c.Put("real_swings", swings);
            c.Put("real_hops", rule.Hopped - hopped);
        }

        // --- the bloom ------------------------------------------------------

        static IEnumerator Bloom(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            AskrBloom rule = Rule<AskrBloom>("askr_bloom");
            if (!c.Expect(rule != null, "no bloom")) yield break;

            Gather();
            Character doomed = Foe(5f, 0f);
            Foe(8f, 4f);
            Foe(10f, -4f);
            yield return new WaitForSeconds(0.8f);

            // Forget runs before the snapshot, so only this kill's bloom is counted.
            rule.Forget();
            int blooms = rule.Blooms;
            int struck = rule.Struck;

            LandeTor.Seed(doomed, 10f, "fx_ashvine_leaf_puff", Color.green);
            // A player hit built with 99999f and tagged with the Spears skill lands on the freshly
            // seeded goblin. The doomed_dead report shows whether it died.
            HitData hit = PilotKit.Hit(p, 99999f, 0f, HitData.HitType.PlayerHit);
            hit.m_skill = Skills.SkillType.Spears;
            doomed.Damage(hit);
            yield return new WaitForSeconds(1.5f);

            // A null reference means Unity has already destroyed the goblin, which counts as dead.
            c.Put("doomed_dead", doomed == null || doomed.IsDead() || doomed.GetHealth() <= 0f ? "yes" : "no");
            c.Put("blooms", rule.Blooms - blooms);
            c.Put("struck", rule.Struck - struck);
            c.Put("radius", PilotKit.F(rule.RadiusOf(_spear)));

            c.Expect(rule.Blooms > blooms, "a seeded death did not bloom");
            c.Expect(rule.Struck - struck >= 1, "the bloom struck nothing");
            // SeedCount is read as a total, not a difference, so seeds left over from earlier
            // steps also satisfy this.
            c.Expect(LandeTor.SeedCount >= 1, "the bloom planted no seeds");
        }

        // --- the tree -------------------------------------------------------

        static IEnumerator Tree(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            YggdrasilRises rule = Rule<YggdrasilRises>("yggdrasil_rises");
            if (!c.Expect(rule != null, "no yggdrasil")) yield break;

            Gather();
            Character near = Foe(7f, 0f);
            Foe(10f, 5f);
            Foe(12f, -5f);
            yield return new WaitForSeconds(0.8f);
            Face(near);

            // The charge bar is filled for the spear's legend, and one frame passes before Filled
            // and Claims are read.
            LegendCharge.Fill(p, Of(), 99);
            yield return null;
            c.Put("bar_full", LegendCharge.Filled ? "yes" : "no");
            c.Put("claims_the_key", LandeTor.Claims(p) ? "yes" : "no");
            c.Expect(LegendCharge.Filled, "the bar did not fill");
            c.Expect(LandeTor.Claims(p), "the spear does not claim the form key on a full bar");

            int pulled = rule.Pulled;
            int felled = rule.Felled;
            // Release must report the rise, and one frame later the bar must be empty.
            bool risen = LandeTor.Release(p, _spear, rule, 1f);
            c.Expect(risen, "Yggdrasil did not rise");
            yield return null;
            c.Expect(!LegendCharge.Filled, "the bar was not spent");

            // The wait is the tree's own duration plus 1.5 s, so Growing should have ended before
            // it is checked.
            float lasts = rule.LastsOf(p, _spear) + 1.5f;
            yield return new WaitForSeconds(lasts);

            c.Put("pulled", rule.Pulled - pulled);
            c.Put("felled", rule.Felled - felled);
            c.Put("lasts", PilotKit.F(rule.LastsOf(p, _spear)));
            c.Expect(rule.Pulled - pulled >= 2, "the tree pulled nothing");
            c.Expect(rule.Felled > felled, "the crown never fell");
            c.Expect(!rule.Growing, "the tree is still growing");
        }

        // --- the kin --------------------------------------------------------

        // The set is measured on the spear: worn pieces add a seed, and a full set widens
        // the tree and the lane.
        static IEnumerator Kin(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            JadeSeed seed = Rule<JadeSeed>("jade_seed");
            YggdrasilRises tree = Rule<YggdrasilRises>("yggdrasil_rises");
            Taproot root = Rule<Taproot>("taproot");
            if (!c.Expect(seed != null && tree != null && root != null, "a power is missing")) yield break;

            // The bare seed count, tree radius and lane are read before any set piece goes on, so
            // each can be compared afterwards.
            int bare = seed.SeedsOf(p, _spear);
            float bareRadius = tree.RadiusOf(p, _spear);
            float bareLane = root.LaneOf(p, _spear);

            var worn = new List<ItemDrop.ItemData>();
            foreach (string name in Warden)
            {
                ItemDrop.ItemData item = PilotKit.Give(name, 1, 1);
                // A piece that cannot be given fails its own expectation, and the loop moves on to
                // the next.
                if (!c.Expect(item != null, "could not give " + name)) continue;
                LegendGrowth.Set(item, 1f);
                p.EquipItem(item);
                worn.Add(item);
            }
            // The 1.2 s wait lets the equipped set register before Kin and the widened values are
            // read.
            yield return new WaitForSeconds(1.2f);

            c.Put("kin", LandeTor.Kin(p));
            c.Put("seeds", bare + " to " + seed.SeedsOf(p, _spear));
            c.Put("tree_radius", PilotKit.F(bareRadius) + " to " + PilotKit.F(tree.RadiusOf(p, _spear)));
            c.Put("lane", PilotKit.F(bareLane) + " to " + PilotKit.F(root.LaneOf(p, _spear)));

            c.Expect(LandeTor.Kin(p) == 4, "the set is not seen as worn");
            // With all four pieces worn, exactly one extra seed is expected: 3 bare must become 4.
            c.Expect(seed.SeedsOf(p, _spear) == bare + 1, "two pieces gave no extra seed");
            c.Expect(tree.RadiusOf(p, _spear) > bareRadius && root.LaneOf(p, _spear) > bareLane,
                "four pieces did not widen the roots");

            // With the set on, a full bar still raises Yggdrasil. The set comes off afterwards.
            Gather();
            Character foe = Foe(6f, 0f);
            yield return new WaitForSeconds(0.6f);
            Face(foe);
            LegendCharge.Fill(p, Of(), 99);
            yield return null;
            c.Expect(LandeTor.Claims(p), "with the set on the spear does not claim the key");
            // The same release runs with the set on, this time passing 0.5f. The step then waits
            // out the tree's duration.
            bool risen = LandeTor.Release(p, _spear, tree, 0.5f);
            c.Expect(risen, "Yggdrasil did not rise with the set on");
            yield return new WaitForSeconds(tree.LastsOf(p, _spear) + 1.5f);

            // The four pieces are unequipped and removed, so Clean and any later suite start
            // without the set.
            foreach (ItemDrop.ItemData it in worn)
            {
                p.UnequipItem(it);
                p.GetInventory().RemoveItem(it);
            }
        }

        // --- tidy up --------------------------------------------------------

        static IEnumerator Clean(TestPilot.Check c)
        {
            // Removes the foes, records any seeds still planted, then strips the player and
            // empties the bag.
            Gather();
            Player p = PilotKit.Me;
            c.Put("seeds_left", LandeTor.SeedCount);
            p.UnequipAllItems();
            PilotKit.ClearBag();
            yield return null;
        }
    }
}
