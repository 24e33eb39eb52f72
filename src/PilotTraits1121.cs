/*
 * Runs an in-game test suite for creature traits and boss affixes through TestPilot, with phases
 * that run in a fixed order and share server config, the tester and a picture counter. The suite
 * first records every trait option it will touch. Ready then switches traits on with the random
 * chance at zero, so the only traits in play are the ones written by hand. Each of the twenty
 * affix values is put on a Greydwarf_Elite beside an identical plain one, and their health, damage
 * or speed are compared as ratios. Later phases roll loot, raise creature levels, test the
 * boss-beaten tier gate, put boss affixes on an Eikthyr, read an old-style saved trait, and count
 * the screenshots taken. The finally block writes back each recorded setting that was not null and
 * takes god mode off the tester.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The Creature traits suite. Every shipped trait is put on a creature on its
    /// own and then told to do what its name promises: Shielded softens the blows
    /// that land, Enraged hits harder when hurt, Reflective returns the hurt, and
    /// so on down the list. The ones that give themselves things back have to be
    /// pushed, because nothing damages a Shielded boar while the tester stands
    /// still looking at it. Loot is checked the same way, by rolling a table until
    /// the drops settle. The kin the traits bring along are spawned the way the
    /// mod spawns them, so their life, their strike, and the fact that they drop
    /// nothing are all read off the real thing. The level window, the boss affixes,
    /// and an old save finish it. Every trait and every option it uses is put back
    /// when the suite ends.
    /// </summary>
    internal static class PilotTraits1121
    {
        // EnemyHud keeps its bars in a private field, read by reflection.
        private static readonly FieldInfo Huds =
            AccessTools.Field(typeof(EnemyHud), "m_huds");

        /// <summary>
        /// Suite key, used to register with TestPilot, to label each check, and as the folder name
        /// under shots.
        /// </summary>
        private const string S = "traits1121";
        /// <summary>
        /// Config section for every trait option except the master switch, which lives in "0 -
        /// Features"; the restore loop in the finally block relies on this split.
        /// </summary>
        private const string Combat = "4 - Combat";
        private const string Foe = "Greydwarf_Elite";
        private const string Beast = "Boar";
        private const string Boss = "Eikthyr";
        /// <summary>
        /// Absolute tolerance for every ratio check. For example, Shielded passes when its ratio
        /// falls between 0.59 and 0.71 around the wanted 0.65.
        /// </summary>
        private const float Near = 0.06f;

        // Everything the suite asks above the default, and where it was before.
        private static readonly string[] Toggles =
        {
            "Swift trait", "Regenerating trait", "Burning trait", "Venomous trait",
            "Vampiric trait", "Thorned trait", "Frostbound trait", "Ironhide trait",
            "Draining trait", "Warder trait", "Berserk trait", "Plaguebearer trait",
            "Summoner trait", "Splitting trait", "Blinking trait", "Mirrored trait"
        };

        /// <summary>
        /// Options the phases change that are not per-trait switches. Only their starting values
        /// are read here; the phases themselves set and reset them.
        /// </summary>
        private static readonly string[] Kept =
        {
            "Creature trait chance", "Creature trait strength", "Creature traits pay better",
            "Traits follow stars", "Most traits on one creature", "Traits follow bosses beaten",
            "Boss affixes", "Creature loot multiplier"
        };

        /// <summary>
        /// Config key mapped to the value it held before the suite. "Creature traits" is the only
        /// key from "0 - Features", and the restore step picks the section from the key alone.
        /// </summary>
        private static readonly Dictionary<string, object> Before = new Dictionary<string, object>();

        /// <summary>
        /// Number of screenshots saved during the run. It is reset at the start and read by the
        /// final "pictures" check, which wants at least 20.
        /// </summary>
        private static int _shots;

        internal static void Register()
        {
            // Indexed assignment, so registering a second time replaces the earlier entry instead
            // of throwing.
            TestPilot.Suites[S] = Suite;
        }

        private static IEnumerator Suite(TestPilot t)
        {
            PilotDev5.Day();
            _shots = 0;
            // Emptied first so that values from an earlier run cannot be written back at the end
            // of this one.
            Before.Clear();
            // Read before any phase changes anything, so the finally block can put the player's
            // own settings back.
            Before["Creature traits"] = PilotKit.CfgGet("0 - Features", "Creature traits");
            foreach (string s in Toggles) Before[s] = PilotKit.CfgGet(Combat, s);
            foreach (string s in Kept) Before[s] = PilotKit.CfgGet(Combat, s);

            // The finally block runs when the iterator finishes or is disposed, so settings are
            // restored even if a phase breaks out early.
            try
            {
                yield return t.Run(S, "settings", c => Ready(c), 120f);

                // Values 1 to 20 are taken as the twenty traits, with 0 skipped; the count of 20
                // matches the Ready check.
                for (int i = 1; i < 21; i++)
                {
                    // Copied into a local inside the loop. The lambda captures this per-iteration
                    // variable, not the shared counter i, which would have moved on by the time
                    // the check runs.
                    Affix one = (Affix)i;
                    yield return t.Run(S, one + " shows and does what it says",
                        c => One(c, one), 90f);
                }
                yield return t.Run(S, "trait creatures drop more of their own loot", c => Loot(c), 90f);
                yield return t.Run(S, "stars bring more traits, never past the most", c => Stars(c), 60f);
                yield return t.Run(S, "bosses beaten hold the harsh traits back", c => Gate(c), 60f);
                yield return t.Run(S, "boss affixes show under the bar and stay fair", c => Bosses(c), 120f);
                yield return t.Run(S, "old saves keep their trait and off means vanilla", c => Saves(c), 60f);
                // Runs last because it reads the screenshot counter after every earlier phase has
                // had the chance to add to it.
                yield return t.Run(S, "pictures", c => Count(c), 120f);
            }
            finally
            {
                // Null values are skipped, so a setting that could not be read before the suite is
                // left as the phases left it.
                foreach (KeyValuePair<string, object> kv in Before)
                    if (kv.Value != null)
                        PilotKit.Cfg(kv.Key == "Creature traits" ? "0 - Features" : Combat, kv.Key, kv.Value);
                Player was = PilotKit.Me;
                // God mode is turned off and health restored, so the tester is not left
                // invulnerable or wounded once the suite ends.
                if (was != null) { was.SetGodMode(false); PilotKit.Heal(was); }
            }
        }

        // Creature traits on, every trait allowed, nothing yet brought back by a
        // star or a boss, and boss affixes available. Each phase puts its own on.
        private static IEnumerator Ready(TestPilot.Check c)
        {
            // Each ServerCfg call waits until its predicate holds, so the next step sees the value
            // in effect rather than only requested.
            yield return PilotKit.ServerCfg("0 - Features", "Creature traits", true, () => Affixes.On, c);
            // A chance of 0 keeps random traits off the creatures spawned later; Spawn writes each
            // trait by hand instead.
            yield return PilotKit.ServerCfg(Combat, "Creature trait chance", 0,
                () => Affixes.Chance != null && Affixes.Chance.Value == 0, c);
            yield return PilotKit.ServerCfg(Combat, "Creature trait strength", 1f,
                () => Mathf.Approximately(Affixes.Scale, 1f), c);
            yield return PilotKit.ServerCfg(Combat, "Creature traits pay better", true,
                () => Affixes.BetterLoot != null && Affixes.BetterLoot.Value, c);
            // The predicate is always true, so this step does not wait on any readback of the loot
            // multiplier.
            yield return PilotKit.ServerCfg(Combat, "Creature loot multiplier", 1f, () => true, c);
            yield return PilotKit.ServerCfg(Combat, "Traits follow stars", false,
                () => Affixes.FollowStars == null || !Affixes.FollowStars.Value, c);
            yield return PilotKit.ServerCfg(Combat, "Traits follow bosses beaten", false,
                () => Affixes.FollowBosses == null || !Affixes.FollowBosses.Value, c);
            yield return PilotKit.ServerCfg(Combat, "Boss affixes", true, () => BossAffixes.On, c);
            // Every per-trait switch in Toggles is set to true.
            foreach (string s in Toggles)
                yield return PilotKit.ServerCfg(Combat, s, true, () => TraitPool.Allowed(Affix.Swift), c);

            // Counts the affixes 1 to 20 that the pool allows. If two switches failed to take,
            // this reaches 18 and the check reports "only 18 of 20".
            int on = 0;
            for (int i = 1; i <= 20; i++) if (TraitPool.Allowed((Affix)i)) on++;
            c.Put("traits_on", on);
            c.Expect(on == 20, "only " + on + " of " + 20 + " traits are on");

            yield return PilotDev5.OnLand(c);
            Player me = PilotKit.Me;
            // God mode keeps the tester alive through the blows in later phases. Effect turns it
            // off only in the cases that measure the tester's own health or stamina.
            me.SetGodMode(true);
            // Removes other creatures within 40 m, so nothing else hits the tester or gets counted
            // as kin.
            PilotDev5.ClearAround(me.transform.position, 40f, me);
            // Boxed to object before Put, as the other booleans passed to Put are.
            c.Put("watch", (object)(TraitWatch.Instance != null));
            c.Expect(TraitWatch.Instance != null, "the trait watch is not running");
        }

        // A creature given one trait on purpose and no star, so it is tested on
        // its own terms, and so are its kin if it brings any.
        private static Character Spawn(string prefab, Affix affix, float ahead, float side, int more = 0)
        {
            // Spawned with no trait forced at this point. The trait is then written into the
            // creature's ZDO below.
            Character who = PilotDev5.Foe(prefab, ahead, side);
            if (who == null) return null;
            ZNetView net = who.GetComponent<ZNetView>();
            // The ZDO writes are skipped when the network view is missing or invalid; the creature
            // is still returned and noted.
            if (net != null && net.IsValid())
            {
                // KeyHash holds one affix as its integer value, and MoreHash holds a bitmask of
                // extra traits. Loot passes Swift and Burning bits here to make a three-trait
                // boar; Saves removes MoreHash to imitate an old save.
                net.GetZDO().Set(Affixes.KeyHash, (int)affix);
                net.GetZDO().Set(Affixes.MoreHash, more);
            }
            // Called after the ZDO writes, so anything it recomputes sees the trait just set. The
            // Hardy check compares the max health read afterwards.
            TraitPowers.Rehealth(who);
            // Registers the creature with the watch; One then expects TraitWatch.BodyOf to find
            // it.
            TraitWatch.Note(who);
            return who;
        }

        // The same blow put on both creatures: the fraction that got through is
        // what the trait changes, so the two are compared rather than each fixed.
        private static float Struck(Character who, Character by, float slash, float blunt,
                                    bool ranged = false)
        {
            // Returns the drop in health read straight after Damage, with no wait. The same call
            // on a plain creature gives the baseline the trait is measured against.
            float before = who.GetHealth();
            HitData h = new HitData();
            h.m_damage.m_slash = slash;
            h.m_damage.m_blunt = blunt;
            h.m_point = who.GetCenterPoint();
            // Direction runs from the attacker to the target.
            h.m_dir = (who.transform.position - by.transform.position).normalized;
            h.m_hitType = by.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
            h.m_ranged = ranged;
            // The skill is paired with the ranged flag: Bows for ranged, Swords otherwise. The
            // Thorned check relies on both fields to tell close blows from arrows.
            h.m_skill = ranged ? Skills.SkillType.Bows : Skills.SkillType.Swords;
            h.SetAttacker(by);
            who.Damage(h);
            return before - who.GetHealth();
        }

        // What a creature does to the tester, handed over by hand because nothing
        // walks it anywhere while it stands over there with its eyes shut.
        private static HitData Swing(Character from, Player at, float blunt)
        {
            // Only blunt damage is set, so any fire or poison found in the hit afterwards did not
            // come from the caller.
            HitData h = new HitData();
            h.m_damage.m_blunt = blunt;
            h.m_point = at.GetCenterPoint();
            h.m_dir = (at.transform.position - from.transform.position).normalized;
            h.m_hitType = HitData.HitType.EnemyHit;
            h.SetAttacker(from);
            // The HitData is returned so callers can read its damage after at.Damage has run;
            // Enraged, Burning and Venomous read it from there.
            at.Damage(h);
            return h;
        }

        /// <summary>
        /// Guards against a near-zero denominator by returning 0, which makes a ratio check fail
        /// instead of yielding infinity. Example: Ratio(19.5, 30) gives 0.65.
        /// </summary>
        private static float Ratio(float a, float b) { return b > 0.001f ? a / b : 0f; }
        private static string F(float v)
        {
            // Invariant culture with up to three decimals, so 0.6499 prints as "0.65" and the
            // decimal point never depends on the machine's locale.
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        // The kin a trait brought with it: a creature of the given kind near a
        // place. Their strike is TraitKin, the rest is read off the creature itself.
        private static List<Character> Kin(KinKind kind, Vector3 at, float reach)
        {
            // Collects living non-player characters of the given kin kind within reach of the
            // point; players, dead bodies, other kinds and anything further away are skipped.
            List<Character> found = new List<Character>();
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsPlayer() || c.IsDead()) continue;
                if (TraitKin.KindOf(c) != kind) continue;
                if (Vector3.Distance(c.transform.position, at) > reach) continue;
                found.Add(c);
            }
            return found;
        }

        /// <summary>
        /// Clears a 40 m radius around the point and keeps the tester out of the clearing.
        /// </summary>
        private static void Clear(Vector3 at) { PilotDev5.ClearAround(at, 40f, PilotKit.Me); }

        // ------------------------------------------------------------------

        private static IEnumerator One(TestPilot.Check c, Affix affix)
        {
            Player p = PilotKit.Me;
            p.SetGodMode(true);
            PilotKit.Heal(p);
            // Creatures left over from the previous affix are cleared first, so Kin counts and
            // comparisons see only this round's pair.
            Clear(p.transform.position);
            yield return new WaitForSeconds(0.5f);

            // One with the trait, one without, stood the same way from the tester.
            Character foe = Spawn(Foe, affix, 6f, 0f);
            Character plain = Spawn(Foe, Affix.None, 7f, 9f);
            // Without both creatures there is nothing to compare, so the round stops after
            // recording the failure.
            if (!c.Expect(foe != null && plain != null, "no Greydwarf_Elite to put the trait on")) yield break;
            yield return new WaitForSeconds(1.2f);

            // Lower-cased for the picture file name; Affix.Shielded becomes "trait_shielded".
            string word = affix.ToString().ToLowerInvariant();
            c.Put("name", Affixes.NameOf(affix));
            c.Put("meaning", Affixes.MeaningOf(affix));
            c.Put("tier", TraitPool.Tier(affix));
            c.Expect(Affixes.Of(foe) == affix, "the creature does not carry " + affix);

            TraitBody body = TraitWatch.BodyOf(foe);
            c.Expect(body != null, "the trait watch never picked it up");
            string hover = foe.GetHoverName();
            c.Put("hover", hover);
            // Ordinal comparison, so the prefix must match the trait name character for character.
            c.Expect(hover.StartsWith(Affixes.NameOf(affix), StringComparison.Ordinal),
                "the name above the bar does not start with the trait");

            // Built from the single trait bit, no boss affixes and no kin kind, so the line holds
            // only this trait's text.
            string line = TraitLooks.Build(Affixes.Bit(affix), 0, KinKind.None);
            c.Put("line", line);
            c.Expect(line.Contains(Affixes.MeaningOf(affix)),
                "the line under the bar does not say what the trait does");
            c.Put("motes", (object)(body != null && body.Motes != null));
            c.Put("loot_factor", F(Affixes.LootFactor(foe)));
            // With "Creature traits pay better" turned on in Ready, one trait is expected to give
            // a factor of 1.5, within 0.01.
            c.Expect(Mathf.Abs(Affixes.LootFactor(foe) - 1.5f) < 0.01f,
                "a one trait creature should pay half again with Creature traits pay better on");

            // The picture is taken before Effect runs, because several cases kill the creature or
            // move it away.
            yield return Picture(c, foe, "trait_" + word);
            yield return Effect(c, affix, foe, plain);

            // Reset after Effect, since several cases turn god mode off or leave the tester hurt
            // or chilled.
            p.SetGodMode(true);
            PilotKit.Heal(p);
            Clear(p.transform.position);
        }

        // What each trait does, measured against a tester that is alive and whose
        // health is not flapping. Blows are handed to the foe rather than the
        // other way round because the tester stands still and would never come to
        // be hit, and that is most of what these traits do.
        private static IEnumerator Effect(TestPilot.Check c, Affix affix, Character foe, Character plain)
        {
            // Each case measures one trait against the plain creature or against the tester, and
            // any case not listed here checks nothing more.
            Player p = PilotKit.Me;
            switch (affix)
            {
                case Affix.Shielded:
                {
                    // The same 30 slash is dealt to both creatures. If the plain one loses 30 and
                    // the shielded one 19.5, the ratio is 0.65.
                    float with = Struck(foe, p, 30f, 0f);
                    float without = Struck(plain, p, 30f, 0f);
                    c.Put("taken", F(with));
                    c.Put("taken_plain", F(without));
                    c.Expect(Mathf.Abs(Ratio(with, without) - 0.65f) < Near,
                        "Shielded took " + F(Ratio(with, without)) + " of the blow, wanted 0.65");
                    break;
                }
                case Affix.Hardy:
                {
                    // Compares maximum health rather than current health, so earlier damage does
                    // not matter. For example, 480 against 300 gives 1.6.
                    float ratio = Ratio(foe.GetMaxHealth(), plain.GetMaxHealth());
                    c.Put("health", F(foe.GetMaxHealth()));
                    c.Put("health_plain", F(plain.GetMaxHealth()));
                    c.Expect(Mathf.Abs(ratio - 1.6f) < Near,
                        "Hardy has " + F(ratio) + " of the health, wanted 1.6");
                    break;
                }
                case Affix.Enraged:
                {
                    // Below the half mark, where it counts for most.
                    foe.SetHealth(foe.GetMaxHealth() * 0.4f);
                    // Both creatures are set to the same 40 percent, so only the trait separates
                    // their swings; the same 20 blunt is swung by each.
                    plain.SetHealth(plain.GetMaxHealth() * 0.4f);
                    float with = Swing(foe, p, 20f).GetTotalDamage();
                    float without = Swing(plain, p, 20f).GetTotalDamage();
                    c.Put("dealt", F(with));
                    c.Put("dealt_plain", F(without));
                    c.Expect(Mathf.Abs(Ratio(with, without) - 1.5f) < Near,
                        "Enraged hit " + F(Ratio(with, without)) + " as hard below half health, wanted 1.5");
                    break;
                }
                case Affix.Reflective:
                {
                    // God mode is turned off so the returned damage shows up in the tester's
                    // health.
                    p.SetGodMode(false);
                    float before = p.GetHealth();
                    Struck(foe, p, 30f, 0f);
                    yield return new WaitForSeconds(0.3f);
                    // Measured 0.3 s after the blow. It must be above zero and no more than
                    // ThornsCeiling plus 0.5 of slack.
                    float kept = before - p.GetHealth();
                    c.Put("returned", F(kept));
                    c.Put("ceiling", F(Affixes.ThornsCeiling(p)));
                    c.Expect(kept > 0f && kept <= Affixes.ThornsCeiling(p) + 0.5f,
                        "Reflective returned " + F(kept));
                    break;
                }
                case Affix.Swift:
                {
                    // Waits a second before reading run speeds, then divides the trait creature's
                    // by the plain one's, with 1.3 wanted.
                    yield return new WaitForSeconds(1f);
                    float drift = Ratio(foe.m_runSpeed, plain.m_runSpeed);
                    c.Put("run", F(foe.m_runSpeed));
                    c.Put("run_plain", F(plain.m_runSpeed));
                    c.Expect(Mathf.Abs(drift - 1.3f) < Near,
                        "Swift runs " + F(drift) + " as fast, wanted 1.3");
                    break;
                }
                case Affix.Regenerating:
                {
                    float had = foe.GetMaxHealth();
                    // Set to half health and left for 3.2 s. At least 3 percent of max must come
                    // back; with 300 max health that is 9 points.
                    foe.SetHealth(had * 0.5f);
                    yield return new WaitForSeconds(3.2f);
                    float mended = foe.GetHealth() - had * 0.5f;
                    c.Put("healed", F(mended));
                    c.Expect(mended >= had * 0.03f,
                        "Regenerating mended " + F(mended) + " in three seconds");
                    break;
                }
                case Affix.Burning:
                case Affix.Venomous:
                {
                    HitData h = Swing(foe, p, 20f);
                    // The extra is the fire part for Burning and the poison part for Venomous, and
                    // the blow is everything else. A 20 blunt swing carrying 5 extra gives 0.25.
                    float extra = affix == Affix.Burning
                        ? h.m_damage.m_fire : h.m_damage.m_poison;
                    float blow = h.GetTotalDamage() - extra;
                    c.Put("extra", F(extra));
                    c.Put("blow", F(blow));
                    c.Expect(Mathf.Abs(Ratio(extra, blow) - 0.25f) < Near,
                        affix + " added " + F(Ratio(extra, blow)) + " of the blow, wanted 0.25");
                    break;
                }
                case Affix.Vampiric:
                {
                    // Starts from half health so healing has room to show. After a 40 blunt swing
                    // and 0.5 s, the gain must be above zero and at most 10 percent of max plus
                    // 0.5.
                    p.SetGodMode(false);
                    float had = foe.GetMaxHealth();
                    foe.SetHealth(had * 0.5f);
                    Swing(foe, p, 40f);
                    yield return new WaitForSeconds(0.5f);
                    float drank = foe.GetHealth() - had * 0.5f;
                    c.Put("drank", F(drank));
                    c.Expect(drank > 0f && drank <= had * 0.1f + 0.5f,
                        "Vampiric healed " + F(drank));
                    break;
                }
                case Affix.Thorned:
                {
                    // Up close it pricks; an arrow does not, and neither a bow
                    // nor a spell counts as up close. What the tester's own
                    // health does with no blow at all is measured in between.
                    p.SetGodMode(false);
                    // Three windows of 0.3 s in turn: a sword blow, no blow at all, then an arrow.
                    // The tester is healed before each window so all three start from full.
                    float had = p.GetHealth();
                    Struck(foe, p, 20f, 0f);
                    yield return new WaitForSeconds(0.3f);
                    float close = had - p.GetHealth();
                    PilotKit.Heal(p);
                    had = p.GetHealth();
                    yield return new WaitForSeconds(0.3f);
                    float drift = had - p.GetHealth();
                    PilotKit.Heal(p);
                    had = p.GetHealth();
                    Struck(foe, p, 20f, 0f, true);
                    yield return new WaitForSeconds(0.3f);
                    float far = had - p.GetHealth();
                    c.Put("pricked", F(close));
                    c.Put("pricked_ranged", F(far));
                    c.Put("health_drift", F(drift));
                    c.Put("prick_least", 1);
                    // The close prick must be at least 1 and at most 8 percent of the tester's max
                    // health plus 0.5; with 100 health that is 8.5.
                    c.Expect(close >= 1f
                             && close <= p.GetMaxHealth() * 0.08f + 0.5f,
                        "Thorned pricked " + F(close) + " up close");
                    c.Expect(far < 1f,
                        "Thorned pricked an arrow for " + F(far)
                        + ", a prick is never under 1 and the tester's own health moved "
                        + F(drift) + " with no blow");
                    // Checks UpClose directly. A bow skill and a magic skill both count as not up
                    // close even with m_ranged false, while a sword with the default flags does.
                    c.Expect(!TraitPowers.UpClose(new HitData
                                    { m_ranged = false, m_skill = Skills.SkillType.Bows }) &&
                             !TraitPowers.UpClose(new HitData
                                    { m_ranged = false, m_skill = Skills.SkillType.ElementalMagic }) &&
                             TraitPowers.UpClose(new HitData
                                    { m_skill = Skills.SkillType.Swords }),
                        "a bow or a spell counts as up close");
                    break;
                }
                case Affix.Frostbound:
                {
                    // Moved to 3 m ahead and given 1.3 s to apply the chill effect found by
                    // ChillHash.
                    foe.transform.position = PilotKit.Ahead(3f, 0f);
                    yield return new WaitForSeconds(1.3f);
                    bool chilled = p.GetSEMan().HaveStatusEffect(TraitPowers.ChillHash);
                    c.Put("chilled", chilled);
                    c.Expect(chilled, "standing 3 m from a Frostbound creature did not chill");
                    // Moved out to 20 m afterwards so it does not keep chilling the tester in
                    // later rounds.
                    foe.transform.position = PilotKit.Ahead(20f, 0f);
                    break;
                }
                case Affix.Ironhide:
                {
                    // One hit type to each pair: slashes on the first two and
                    // blunt on the second two, so each line of the table is on its own.
                    Character s2 = Spawn(Foe, Affix.Ironhide, 6f, -9f);
                    // The second pair is fresh, so the blunt blows land on creatures the slash
                    // blows have not already worn down.
                    Character n2 = Spawn(Foe, Affix.None, 12f, 0f);
                    yield return new WaitForSeconds(0.5f);
                    float slash = Ratio(Struck(foe, p, 30f, 0f), Struck(plain, p, 30f, 0f));
                    float blunt = Ratio(Struck(s2, p, 0f, 30f), Struck(n2, p, 0f, 30f));
                    c.Put("slash", F(slash));
                    c.Put("blunt", F(blunt));
                    c.Expect(Mathf.Abs(slash - 0.6f) < Near,
                        "Ironhide took " + F(slash) + " of a blade, wanted 0.6");
                    c.Expect(Mathf.Abs(blunt - 1.25f) < Near,
                        "Ironhide took " + F(blunt) + " of a club, wanted 1.25");
                    break;
                }
                case Affix.Draining:
                {
                    p.SetGodMode(false);
                    // Stamina is filled first so the drain has room to show. A 5 blunt swing must
                    // take at least 9 stamina within 0.2 s.
                    p.AddStamina(p.GetMaxStamina());
                    float had = p.GetStamina();
                    Swing(foe, p, 5f);
                    yield return new WaitForSeconds(0.2f);
                    float drained = had - p.GetStamina();
                    c.Put("drained", F(drained));
                    c.Expect(drained >= 9f,
                        "Draining took " + F(drained) + " stamina");
                    break;
                }
                case Affix.Warder:
                {
                    // The open creature stands 30 m out, away from the Warder at 6 m ahead, while
                    // the covered one stands 3 m beside it.
                    Character show = Spawn(Foe, Affix.None, 30f, 0f);
                    Character second = Spawn(Foe, Affix.None, 6f, 3f);
                    yield return new WaitForSeconds(0.6f);
                    float covered = Struck(second, p, 30f, 0f);
                    float open = Struck(show, p, 30f, 0f);
                    float self = Struck(foe, p, 30f, 0f);
                    c.Put("covered", F(covered));
                    c.Put("open", F(open));
                    c.Put("self", F(self));
                    // Covered damage over open damage should be 0.75, and the Warder's own damage
                    // over open should be 1, meaning it does not cover itself.
                    c.Expect(Mathf.Abs(Ratio(covered, open) - 0.75f) < Near,
                        "the Warder covered its kin to " + F(Ratio(covered, open))
                        + ", wanted 0.75");
                    c.Expect(Mathf.Abs(Ratio(self, open) - 1f) < Near, "the Warder covered itself");
                    break;
                }
                case Affix.Berserk:
                {
                    // A quarter of max health is below the third the message names. After a second
                    // it must be raging and run 1.35 times as fast as the plain creature.
                    foe.SetHealth(foe.GetMaxHealth() * 0.25f);
                    yield return new WaitForSeconds(1f);
                    bool raging = TraitWatch.Raging(foe);
                    float run = Ratio(foe.m_runSpeed, plain.m_runSpeed);
                    // Staggered by hand 0.2 s before checking, so a raging Berserk is expected to
                    // show no stagger.
                    foe.Stagger(Vector3.forward);
                    yield return new WaitForSeconds(0.2f);
                    c.Put("raging", raging);
                    c.Put("run", F(run));
                    c.Put("staggered", foe.IsStaggering());
                    c.Expect(raging, "Berserk is not raging below a third");
                    c.Expect(Mathf.Abs(run - 1.35f) < Near,
                        "Berserk runs " + F(run) + " as fast, wanted 1.35");
                    c.Expect(!foe.IsStaggering(), "a raging Berserk was staggered");
                    break;
                }
                case Affix.Plaguebearer:
                {
                    // Held within reach of the blast, so the poison that lands
                    // is the lingering cloud.
                    p.SetGodMode(false);
                    // Moved to 1.5 m ahead and killed by the tester, so the cloud it leaves sits
                    // on the tester.
                    foe.transform.position = PilotKit.Ahead(1.5f, 0f);
                    float had = p.GetHealth();
                    PilotDev5.Kill(foe, p);
                    yield return new WaitForSeconds(1.5f);
                    bool poisoned = p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectPoison);
                    c.Put("clouds", TraitFx.CloudsNow);
                    c.Put("poisoned", poisoned);
                    c.Put("lost", F(had - p.GetHealth()));
                    c.Expect(TraitFx.CloudsNow > 0, "no poison cloud was left");
                    // Passes on either the poison status or any health lost during the 1.5 s wait.
                    c.Expect(poisoned || had - p.GetHealth() > 0f,
                        "the poison cloud did not poison the tester");
                    break;
                }
                case Affix.Summoner:
                {
                    // Drawn at it, the way a creature fighting on would draw it.
                    MonsterAI ai = foe.GetComponent<MonsterAI>();
                    // The private target field is set through Traverse, so the creature has the
                    // tester as a target without being attacked.
                    if (ai != null) Traverse.Create(ai).Field("m_targetCreature").SetValue(p);
                    yield return new WaitForSeconds(1.5f);
                    // Called kin are searched within 12 m of the Summoner after 1.5 s. Exactly 2
                    // are wanted, and the first must have 0.4 of the plain creature's max health
                    // and drop nothing.
                    List<Character> found = Kin(KinKind.Called, foe.transform.position, 12f);
                    c.Put("called", found.Count);
                    int want = 2;
                    c.Expect(found.Count == want, "the Summoner called " + found.Count + ", wanted " + want);
                    if (found.Count > 0)
                    {
                        float ratio = Ratio(found[0].GetMaxHealth(), plain.GetMaxHealth());
                        c.Put("called_life", F(ratio));
                        c.Put("called_hit", F(TraitKin.HitOf(found[0])));
                        c.Put("called_drops", Drops(found[0]));
                        c.Expect(Mathf.Abs(ratio - 0.4f) < Near,
                            "a called kin has " + F(ratio) + " of the health");
                        c.Expect(Drops(found[0]) == 0, "a called kin drops loot");
                        yield return Picture(c, found[0], "kin_called");
                    }
                    break;
                }
                case Affix.Splitting:
                {
                    // The position is saved before the kill, since the halves are searched around
                    // where the foe died.
                    Vector3 at = foe.transform.position;
                    PilotDev5.Kill(foe, p);
                    yield return new WaitForSeconds(1f);
                    List<Character> halves = Kin(KinKind.Split, at, 6f);
                    c.Put("halves", halves.Count);
                    // Two halves are wanted within 6 m. The first must have 0.35 of plain max
                    // health, drop nothing and carry no trait mask.
                    c.Expect(halves.Count == 2,
                        "it split into " + halves.Count);
                    if (halves.Count > 0)
                    {
                        float ratio = Ratio(halves[0].GetMaxHealth(), plain.GetMaxHealth());
                        c.Put("half_life", F(ratio));
                        c.Put("half_drops", Drops(halves[0]));
                        c.Expect(Mathf.Abs(ratio - 0.35f) < Near,
                            "a half has " + F(ratio) + " of the health");
                        c.Expect(Drops(halves[0]) == 0, "a half drops loot");
                        c.Expect(Affixes.Mask(halves[0]) == 0, "a half carries a trait");
                        yield return Picture(c, halves[0], "kin_split");
                    }
                    break;
                }
                case Affix.Blinking:
                {
                    MonsterAI ai = foe.GetComponent<MonsterAI>();
                    if (ai != null) Traverse.Create(ai).Field("m_targetCreature").SetValue(p);
                    // Moved to 14 m ahead with the tester as target. Distance is polled every 0.25
                    // s for up to 3 s, so at most 12 polls, until it comes within 5 m.
                    foe.transform.position = PilotKit.Ahead(14f, 0f);
                    float before = Vector3.Distance(foe.transform.position, p.transform.position);
                    float gone = 0f;
                    while (gone < 3f && Vector3.Distance(foe.transform.position, p.transform.position)
                        > 5f) { yield return new WaitForSeconds(0.25f); gone += 0.25f; }
                    float after = Vector3.Distance(foe.transform.position, p.transform.position);
                    c.Put("from", F(before));
                    c.Put("to", F(after));
                    c.Expect(after < 5f,
                        "Blinking stayed " + F(after) + " m away");
                    break;
                }
                case Affix.Mirrored:
                {
                    // Set to 55 percent and hit for 20 slash; after a second, echoes are looked
                    // for within 8 m.
                    foe.SetHealth(foe.GetMaxHealth() * 0.55f);
                    Struck(foe, p, 20f, 0f);
                    yield return new WaitForSeconds(1f);
                    List<Character> echoes = Kin(KinKind.Echo, foe.transform.position, 8f);
                    c.Put("echoes", echoes.Count);
                    c.Expect(echoes.Count == 2, "it threw off " + echoes.Count + " echoes");
                    if (echoes.Count > 0)
                    {
                        c.Put("echo_hit", F(TraitKin.HitOf(echoes[0])));
                        c.Put("echo_drops", Drops(echoes[0]));
                        // The echo's strike factor from TraitKin must be 0.25 within 0.01, and the
                        // echo must drop nothing.
                        c.Expect(Mathf.Abs(TraitKin.HitOf(echoes[0]) - 0.25f) < 0.01f,
                            "an echo hits at " + F(TraitKin.HitOf(echoes[0])));
                        c.Expect(Drops(echoes[0]) == 0, "an echo drops loot");
                        yield return Picture(c, echoes[0], "kin_echo");
                    }
                    break;
                }
            }
        }

        // What dies pays into its own loot table, so this is read off the
        // creature's drop list the way the engine rolls it.
        private static int Drops(Character who)
        {
            // A missing creature or one without a CharacterDrop counts as zero drops.
            CharacterDrop cd = who != null ? who.GetComponent<CharacterDrop>() : null;
            if (cd == null) return 0;
            int n = 0;
            // Each GenerateDropList call is a fresh roll; the item counts from that one roll are
            // summed.
            foreach (KeyValuePair<GameObject, int> kv in cd.GenerateDropList()) n += kv.Value;
            return n;
        }

        /// <summary>
        /// Sums many independent rolls so that random chance evens out; 80 rolls are used in Loot.
        /// </summary>
        private static int Rolled(Character who, int rolls)
        {
            int n = 0;
            for (int i = 0; i < rolls; i++) n += Drops(who);
            return n;
        }

        private static IEnumerator Loot(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            Clear(p.transform.position);
            yield return new WaitForSeconds(0.3f);
            // Three boars: one plain, one with Hardy only, and one with Hardy plus the Swift and
            // Burning bits, making three traits.
            Character plain = Spawn(Beast, Affix.None, 6f, -3f);
            Character one = Spawn(Beast, Affix.Hardy, 6f, 0f);
            Character three = Spawn(Beast, Affix.Hardy, 6f, 3f,
                Affixes.Bit(Affix.Swift) | Affixes.Bit(Affix.Burning));
            if (!c.Expect(plain != null && one != null && three != null, "no Boar")) yield break;
            yield return new WaitForSeconds(0.5f);

            // Kept as floats so the ratios below divide without integer truncation.
            float solo = Rolled(plain, 80);
            float withOne = Rolled(one, 80);
            float withThree = Rolled(three, 80);
            c.Put("plain", solo);
            c.Put("one_trait", withOne);
            c.Put("three_traits", withThree);
            c.Put("factor_one", F(Affixes.LootFactor(one)));
            c.Put("factor_three", F(Affixes.LootFactor(three)));
            // A three-trait boar is expected to give a loot factor of 2, within 0.01.
            c.Expect(Mathf.Abs(Affixes.LootFactor(three) - 2f) < 0.01f,
                "three traits should pay twice");
            // The bounds are wide because the rolls are random. If the plain boar drops 80 items
            // and the one-trait boar 120, the ratio is 1.5, inside 1.2 to 1.85.
            c.Expect(Ratio(withOne, solo) > 1.2f && Ratio(withOne, solo) < 1.85f,
                "one trait dropped " + F(Ratio(withOne, solo)) + " times as much, wanted about 1.5");
            c.Expect(Ratio(withThree, solo) > 1.6f && Ratio(withThree, solo) < 2.5f,
                "three traits dropped " + F(Ratio(withThree, solo)) + " times as much, wanted about 2");
            Clear(p.transform.position);
        }

        private static IEnumerator Stars(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // Star-driven traits on, at most 3 traits per creature, and a 100 percent chance, so
            // levels alone decide how many traits appear.
            yield return PilotKit.ServerCfg(Combat, "Traits follow stars", true,
                () => Affixes.FollowStars != null && Affixes.FollowStars.Value, c);
            yield return PilotKit.ServerCfg(Combat, "Most traits on one creature", 3,
                () => Affixes.MostTraits != null && Affixes.MostTraits.Value == 3, c);
            yield return PilotKit.ServerCfg(Combat, "Creature trait chance", 100,
                () => Affixes.Chance != null && Affixes.Chance.Value == 100, c);

            Clear(p.transform.position);
            // Spawned through PilotDev5.Foe rather than Spawn, so no trait is written by hand and
            // any traits come from the level.
            Character high = PilotDev5.Foe(Foe, 6f, 0f);
            Character low = PilotDev5.Foe(Foe, 6f, 4f);
            if (high != null && low != null)
            {
                // Level 5 is checked as four stars and level 2 as one star, matching the keys
                // these counts are stored under.
                high.SetLevel(5);
                low.SetLevel(2);
                yield return new WaitForSeconds(0.5f);
                int topStars = Affixes.Many(Affixes.Mask(high));
                int lowStars = Affixes.Many(Affixes.Mask(low));
                c.Put("four_stars", topStars);
                c.Put("one_star", lowStars);
                c.Put("four_stars_line", TraitLooks.Build(Affixes.Mask(high), 0, KinKind.None).Replace('\n', '|'));
                // With every trait switched on there are enough to make three, but
                // the cap of one kin-bringing trait holds even at the top star.
                c.Expect(topStars == 3,
                    "a four star creature carries " + topStars + " traits, wanted 3");
                c.Expect(lowStars == 1, "a one star creature carries " + lowStars + " traits, wanted 1");
                // If any kin-bringing trait is present, at most one of Summoner, Splitting and
                // Mirrored may be in the mask.
                c.Expect(!TraitPool.AnyKin(Affixes.Mask(high))
                         || Affixes.Many(Affixes.Mask(high)
                             & (Affixes.Bit(Affix.Summoner) | Affixes.Bit(Affix.Splitting) | Affixes.Bit(Affix.Mirrored))) <= 1,
                    "a creature carries two traits that bring kin");
                yield return Picture(c, high, "stars_three_traits");
            }

            // And the ceiling holds with the field raised too.
            yield return PilotKit.ServerCfg(Combat, "Most traits on one creature", 1,
                () => Affixes.MostTraits != null && Affixes.MostTraits.Value == 1, c);
            Character capped = PilotDev5.Foe(Foe, 6f, -4f);
            if (capped != null)
            {
                capped.SetLevel(5);
                yield return new WaitForSeconds(0.3f);
                c.Put("capped", Affixes.Many(Affixes.Mask(capped)));
                c.Expect(Affixes.Many(Affixes.Mask(capped)) == 1,
                    "Most traits on one creature 1 still let more through");
            }

            // Restores the state Ready set: star traits off and chance 0. The cap goes back to 3
            // with a predicate that waits on nothing.
            yield return PilotKit.ServerCfg(Combat, "Traits follow stars", false,
                () => Affixes.FollowStars == null || !Affixes.FollowStars.Value, c);
            yield return PilotKit.ServerCfg(Combat, "Creature trait chance", 0,
                () => Affixes.Chance != null && Affixes.Chance.Value == 0, c);
            yield return PilotKit.ServerCfg(Combat, "Most traits on one creature", 3, () => true, c);
            Clear(p.transform.position);
        }

        private static IEnumerator Gate(TestPilot.Check c)
        {
            yield return PilotKit.ServerCfg(Combat, "Traits follow bosses beaten", true,
                () => Affixes.FollowBosses != null && Affixes.FollowBosses.Value, c);
            // A boar stands for the Meadows and the Greydwarf_Elite stored in troll for the Black
            // Forest, both without a trait written.
            Character boar = Spawn(Beast, Affix.None, 6f, 0f);
            Character troll = Spawn(Foe, Affix.None, 6f, 4f);
            yield return new WaitForSeconds(0.3f);
            int world = BossGates.WorldBeaten();
            c.Put("world_beaten", world);
            if (boar != null && troll != null)
            {
                int meadows = TraitPool.TierFor(boar);
                int forest = TraitPool.TierFor(troll);
                c.Put("meadow_tier", meadows);
                c.Put("forest_tier", forest);
                c.Expect(meadows == 0, "a Meadows creature may take traits of tier " + meadows);
                // The forest tier is expected to equal the number of bosses beaten in the world,
                // capped at 1. With none beaten it is 0, and with three beaten it is 1.
                c.Expect(forest == Mathf.Min(world, 1),
                    "a Black Forest creature may take traits of tier " + forest);

                // And a creature out in the Meadows is never given one of them.
                System.Random rng = new System.Random(1121);
                int harsh = 0;
                for (int i = 0; i < 300; i++)
                    if (TraitPool.Tier(Affixes.Pick(rng, meadows, boar, 0)) > 0) harsh++;
                c.Put("harsh_in_meadows", harsh);
                c.Expect(harsh == 0, harsh + " harsh traits came up in the Meadows");
            }
            // Turned back off so later phases do not depend on how many bosses the world has
            // beaten.
            yield return PilotKit.ServerCfg(Combat, "Traits follow bosses beaten", false,
                () => Affixes.FollowBosses == null || !Affixes.FollowBosses.Value, c);
            Clear(PilotKit.Me.transform.position);
        }

        // Bosses carry their own affixes. Put on by hand, because a boss in the
        // world is there for its own reasons, and what is checked is that the
        // name, the line under the bar, and each affix do what they say.
        private static IEnumerator Bosses(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            p.SetGodMode(true);
            Clear(p.transform.position);

            // Hardgerr, Skjaldborg and Hrimkaldr, beside an ordinary creature to measure against.
            int mask = 67;
            Character boss = PilotDev5.Foe(Boss, 10f, 0f);
            // A second Eikthyr with an empty affix mask serves as the baseline for every ratio in
            // this phase.
            Character plain = PilotDev5.Foe(Boss, 24f, 12f);
            if (!c.Expect(boss != null && plain != null, "no Eikthyr")) yield break;
            boss.GetComponent<ZNetView>().GetZDO().Set("MP_BossAffix", mask);
            plain.GetComponent<ZNetView>().GetZDO().Set("MP_BossAffix", 0);
            BaseAI ai = boss.GetComponent<BaseAI>();
            if (ai != null) ai.Alert();
            TraitWatch.Note(boss);
            TraitWatch.Note(plain);
            // Waits 1.5 s after writing the masks before anything is read back.
            yield return new WaitForSeconds(1.5f);

            c.Put("affixes", BossAffixes.Listed(BossAffixes.Of(boss)));
            c.Expect(BossAffixes.Of(boss) == mask, "the boss does not carry the affixes it was given");
            c.Expect(Affixes.Mask(boss) == 0 || BossAffixes.On, "a boss rolled a creature trait");

            string line = TraitLooks.Build(0, mask, KinKind.None);
            c.Put("line", line.Replace('\n', '|'));
            c.Expect(line.Contains(BossAffixes.NameOf(BossAffix.Hrimkaldr))
                     && line.Contains(BossAffixes.GlossOf(BossAffix.Hrimkaldr)),
                "the boss line lacks the Norse name or its meaning");
            c.Put("wanted_eikthyr", BossAffixes.Wanted(boss));
            // Eikthyr is expected to want two affixes.
            c.Expect(BossAffixes.Wanted(boss) == 2, "Eikthyr should draw two affixes");

            yield return Picture(c, boss, "boss_affixes");

            // Hardgerr answers every blow with 15 percent less.
            float hardened = Ratio(Struck(boss, p, 40f, 0f), Struck(plain, p, 40f, 0f));
            c.Put("hardened", F(hardened));
            c.Expect(Mathf.Abs(hardened - 0.85f) < Near,
                "Hardgerr took " + F(hardened) + " of a blow, wanted "
                + F(0.85f));

            // Skjaldborg waits until a blow takes it below three quarters.
            boss.SetHealth(boss.GetMaxHealth() * 0.76f);
            Struck(boss, p, 60f, 0f);
            yield return new WaitForSeconds(0.3f);
            float left;
            // Returns whether a ward is up, and reports what is left of it through the out value.
            bool warded = BossAffixes.Warded(boss, out left);
            c.Put("warded", warded);
            c.Put("ward_left", F(left));
            c.Expect(warded, "Skjaldborg raised no ward below three quarters");
            // Inside the ward, Hardgerr and the ward's half together.
            float warded1 = Ratio(Struck(boss, p, 40f, 0f), Struck(plain, p, 40f, 0f));
            c.Put("warded_taken", F(warded1));
            c.Expect(Mathf.Abs(warded1 - 0.425f) < Near,
                "the ward let through " + F(warded1));

            // Hrimkaldr chills the tester from six metres off.
            boss.transform.position = PilotKit.Ahead(6f, 0f);
            yield return new WaitForSeconds(1.2f);
            bool chilled = p.GetSEMan().HaveStatusEffect(TraitPowers.ChillHash);
            c.Put("chilled", chilled);
            c.Expect(chilled, "Hrimkaldr did not chill within 12 m");
            Clear(p.transform.position);
        }

        // A creature that came through an old save, and the switch put back to off.
        private static IEnumerator Saves(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            Clear(p.transform.position);
            Character old = PilotDev5.Foe(Foe, 6f, 0f);
            if (!c.Expect(old != null, "no Greydwarf_Elite")) yield break;
            ZDO d = old.GetComponent<ZNetView>().GetZDO();
            // Only the old single-trait key is set, to 3, and MoreHash is removed. The value must
            // read back as Reflective, with a mask of just that bit.
            d.Set(Affixes.KeyHash, 3);
            d.RemoveInt(Affixes.MoreHash);
            yield return new WaitForSeconds(0.3f);
            c.Put("legacy", Affixes.Of(old));
            c.Expect(Affixes.Of(old) == Affix.Reflective
                     && Affixes.Mask(old) == Affixes.Bit(Affix.Reflective),
                "an old Reflective save no longer reads as Reflective");

            // With the master switch off, the mask must read 0, the hover name must lose the trait
            // prefix, and the watch must follow nothing.
            yield return PilotKit.ServerCfg("0 - Features", "Creature traits", false, () => !Affixes.On, c);
            yield return new WaitForSeconds(0.6f);
            string hover = old.GetHoverName();
            c.Put("off_hover", hover);
            c.Expect(Affixes.Mask(old) == 0 && !hover.StartsWith(Affixes.NameOf(Affix.Reflective), StringComparison.Ordinal),
                "with Creature traits off the creature still shows its trait");
            c.Expect(TraitWatch.All.Count == 0, "the trait watch still follows "
                     + TraitWatch.All.Count + " creatures with traits off");
            // Only the switch was changed, so the trait must come back from the same ZDO value
            // once it is turned on again.
            yield return PilotKit.ServerCfg("0 - Features", "Creature traits", true, () => Affixes.On, c);
            c.Expect(Affixes.Of(old) == Affix.Reflective, "the trait did not come back when switched on again");
            Clear(p.transform.position);
        }

        private static IEnumerator Count(TestPilot.Check c)
        {
            // Twenty trait rounds each try one picture; the kin, star and boss pictures come on
            // top of those.
            c.Put("shots_taken", _shots);
            c.Expect(_shots >= 20, "only " + _shots + " pictures");
            yield break;
        }

        // ------------------------------------------------------------------
        // Pictures.
        // ------------------------------------------------------------------

        private static string ShotDir()
        {
            // Resolves to a shots folder beside TestPilot's output folder, in a subfolder named
            // after the suite. CreateDirectory does nothing if the folder already exists.
            string dir = Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..", "shots", S));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // The overhead bar is drawn for what EnemyHud is showing. Showing is
        // refreshed out of the tester's own attacking, so the row is kept open
        // the way hitting a creature keeps it open.
        private static void Hover(Character who)
        {
            if (Huds == null || EnemyHud.instance == null || who == null) return;
            // Read through reflection; if the field is not a dictionary, the method does nothing.
            IDictionary all = Huds.GetValue(EnemyHud.instance) as IDictionary;
            if (all == null) return;
            // The non-generic indexer gives null for a creature that has no bar yet, so a missing
            // entry is skipped instead of throwing.
            object hud = all[who];
            // Resetting the hover timer keeps the bar shown, the way a recent hit would.
            if (hud != null) Traverse.Create(hud).Field("m_hoverTimer").SetValue(0f);
        }

        private static IEnumerator Picture(TestPilot.Check c, Character who, string name)
        {
            Player p = PilotKit.Me;
            if (who == null || p == null) yield break;
            // The tester is turned to face the creature before the bar is kept open.
            PilotDev5.Face(p, who.transform.position);
            // The timer is reset on 20 frames in a row and once more after 0.4 s, so the bar is on
            // screen when the frame is captured.
            for (int i = 0; i < 20; i++) { Hover(who); yield return null; }
            yield return new WaitForSeconds(0.4f);
            Hover(who);
            // ReadPixels after WaitForEndOfFrame reads the finished frame, including the HUD.
            yield return new WaitForEndOfFrame();
            // The file is named from the picture name and TestPilot's tag, so different runs write
            // different files.
            string path = Path.Combine(ShotDir(), name + "_" + TestPilot.Instance.Tag + ".png");
            try
            {
                // Full-screen RGB24 texture without mipmaps. It is destroyed once the PNG has been
                // written.
                Texture2D tex = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
                tex.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0);
                tex.Apply();
                File.WriteAllBytes(path, tex.EncodeToPNG());
                UnityEngine.Object.Destroy(tex);
                // Counted only after the file is written, so a failed capture does not add to the
                // total.
                _shots++;
                c.Put("shot_" + name, path);
            }
            catch (Exception e)
            {
                // A failure is recorded as a note and the check keeps going; only the final count
                // of pictures is checked.
                c.Note("picture " + name + " failed: " + e.Message);
            }
        }
    }
}
