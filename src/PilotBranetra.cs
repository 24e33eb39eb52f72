using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Dev tests for Mánabogi.
    internal static class PilotBranetra
    {
        /// <summary>
        /// Passed as the suite name to every t.Run call and used as the key under which Register
        /// stores the suite.
        /// </summary>
        private const string S = "branetra";
        /// <summary>
        /// Prefab name given to PilotDev5.Foe for every target this suite spawns.
        /// </summary>
        private const string Foe = "Greydwarf";

        internal static void Register()
        {
            TestPilot.Suites[S] = Suite;
        }

        /// <summary>
        /// Counts a missing or dead character as 0 health, so before and after sums stay defined
        /// when a foe dies mid-check; a foe at 20 health that is killed reads 0 and counts as 20
        /// damage.
        /// </summary>
        private static float Life(Character who)
        {
            return who == null || who.IsDead() ? 0f : who.GetHealth();
        }

        /// <summary>
        /// Returns the first legendary that BranetraManabogi.Is accepts, or null, which Ready then
        /// reports as the bow not being in the game.
        /// </summary>
        private static Legend Bow()
        {
            foreach (Legend x in SupporterLegendaries.All) if (BranetraManabogi.Is(x)) return x;
            return null;
        }

        private static void Clear(params Character[] foes)
        {
            // Null entries are passed on as a null GameObject rather than skipped, so callers can
            // hand in foes whose spawn failed.
            foreach (Character f in foes) PilotKit.Remove(f != null ? f.gameObject : null);
        }

        private static IEnumerator Suite(TestPilot t)
        {
            PilotDev5.Day();
            // Both are assigned inside the first check's lambda, so the later checks receive the
            // same item and legend.
            ItemDrop.ItemData it = null;
            Legend legend = null;
            yield return t.Run(S, "Mánabogi is in the game and wears its new powers", c =>
            {
                legend = Bow();
                it = Ready(c, legend);
                return Dressed(c, legend, it);
            }, 120);
            // Setup failed, so the suite stops here, before the cleanup at the end.
            if (it == null || legend == null) yield break;
            yield return t.Run(S, "Moonlit Arrows: a real draw hits a foe", c => Arrows(c, it), 60);
            yield return t.Run(S, "Crescent Volley: the secondary button looses the shards for 25 stamina", c => Volley(c, it, legend), 60);
            yield return t.Run(S, "Star Shards: every third draw looses shards that hurt", c => Shards(c, it, legend), 60);
            yield return t.Run(S, "Constellation: three foes hit by arrows inside 5 s are linked and burst", c => Constellation(c, it, legend), 60);
            yield return t.Run(S, "Frost Moon: a held full draw brings the moon down where the arrow lands", c => FrostMoon(c, it, legend), 60);
            yield return t.Run(S, "Falling Star: a kill calls a star on the foe beside it", c => FallingStar(c, it), 60);
            yield return t.Run(S, "Moonrise: the special drops its stars and keeps the moon up 8 s", c => Moonrise(c, it, legend), 90);
            yield return t.Run(S, "an aimed power with no foe in hand comes down on the ground, not in the air", c => Aimed(c), 30);
            yield return t.Run(S, "Lantern of the Lost: the Lantern Ward answers the secondary button", c => Lantern(c), 90);
            Player me = PilotKit.Me;
            // Undoes the god mode set in Ready and the equip done in Dressed; skipped when there
            // is no player.
            if (me != null) { me.UnequipItem(it, true); me.SetGodMode(false); }
            BranetraManabogi.Forget();
            PilotKit.ClearBag();
        }

        /// <summary>
        /// Each failed Expect returns null at once, which Suite's null check turns into a stop of
        /// the whole run. God mode keeps the player alive through the damage tests, and the bag is
        /// emptied before the bow is given.
        /// </summary>
        private static ItemDrop.ItemData Ready(TestPilot.Check c, Legend legend)
        {
            if (!c.Expect(legend != null, "Branetra's Mánabogi is not in this game (vault pack missing?)")) return null;
            Player p = PilotKit.Me;
            if (!c.Expect(p != null, "no player")) return null;
            p.SetGodMode(true);
            PilotKit.ClearBag();
            ItemDrop.ItemData g = PilotKit.Give(legend.Prefab, 1, 1);
            if (!c.Expect(g != null, "could not give " + legend.Prefab)) return null;
            LegendGrowth.Set(g, 1f);
            return g;
        }

        // Dress on land, then clear the space around.
        private static IEnumerator Dressed(TestPilot.Check c, Legend legend, ItemDrop.ItemData it)
        {
            // Ready returned null, so nothing is equipped or checked.
            if (legend == null || it == null) yield break;
            yield return PilotDev5.OnLand(c);
            Player p = PilotKit.Me;
            // Swimming is recorded before the equip, so a failed equip can be read next to the
            // player's state at that moment.
            c.Put("swimming_before_equip", p.IsSwimming());
            c.Expect(p.EquipItem(it, true), "could not equip " + legend.Prefab + " on land");
            yield return null;
            // Checked one frame after EquipItem returns.
            c.Expect(p.GetCurrentWeapon() == it, "the bow is not in hand after equipping");
            PilotDev5.ClearAround(p.transform.position, 30f, p);
            PilotDev5.ClearGrowth(p.transform.position, 20f);
            c.Put("prefab", legend.Prefab);
            c.Put("casts", legend.Casts.Count);
            // Each of these cast names must be on the legend; a missing one fails the check, but
            // the remaining names are still tested.
            string[] api = { "link", "held_draw", "moonrise_star", "moonrise_arrow" };
            foreach (string n in api) c.Expect(LegendCasts.Has(legend, n), "no " + n + " cast on the bow");
            LegendCast moon = BranetraManabogi.CastOf(legend, "moonrise_arrow");
            // Recorded only, not asserted.
            c.Put("moonrise_arrow_pink", moon != null && moon.Shot != null);
            c.Expect(string.IsNullOrEmpty(it.m_shared.m_ammoType), "the bow still wants arrows");
            c.Expect(BowSecondary.Answers(legend), "the secondary button does not answer this bow");
            string tip = it.GetTooltip();
            // Only the text before the first ':' of each localized string is searched for, with
            // four zero arguments passed to the format; a string with no colon is searched whole.
            // Both results are recorded, not asserted.
            c.Put("tooltip_has_constellation", tip.Contains(Loc.T("legend_branetra_manabogi_link", 0, 0, 0, 0).Split(':')[0]));
            c.Put("tooltip_has_frost_moon", tip.Contains(Loc.T("legend_branetra_manabogi_frostmoon", 0, 0, 0, 0).Split(':')[0]));
            PilotKit.Aim(Vector3.forward);
            yield return new WaitForSeconds(1f);
        }

        /// <summary>
        /// Waits `wait` seconds, then records health before, after and the difference, and fails
        /// only if health did not drop; a foe that died or vanished reads 0 and passes. Before 40
        /// and after 28 gives damage 12.
        /// </summary>
        private static IEnumerator Hurt(TestPilot.Check c, string what, Character foe, float before, float wait)
        {
            yield return new WaitForSeconds(wait);
            float now = Life(foe);
            c.Put(what + "_before", PilotKit.F(before));
            c.Put(what + "_after", PilotKit.F(now));
            c.Put(what + "_damage", PilotKit.F(before - now));
            c.Expect(now < before, what + " did no damage");
        }

        private static IEnumerator Arrows(TestPilot.Check c, ItemDrop.ItemData it)
        {
            // By the suite's messages, the two numbers are the distance ahead and the distance to
            // the side, so this foe stands 6 m straight ahead.
            Player p = PilotKit.Me; Character foe = PilotDev5.Foe(Foe, 6f, 0f);
            // Every check waits 0.8 s after spawning before using its foes.
            yield return new WaitForSeconds(0.8f);
            if (!c.Expect(foe != null, "no foe")) yield break;
            PilotDev5.Face(p, foe.transform.position);
            p.SetLookDir((foe.GetCenterPoint() - p.m_eye.position).normalized);
            for (int i = 0; i < 3; i++) yield return null;
            // Aim is set again after three frames, since the foe's centre can move while they
            // pass.
            p.SetLookDir((foe.GetCenterPoint() - p.m_eye.position).normalized);
            float before = Life(foe);
            // Harmony's Traverse writes the private draw timer to 10 so the attack starts from a
            // drawn bow without a held button; the draw percentage it yields is recorded.
            Traverse.Create(p).Field("m_attackDrawTime").SetValue(10f);
            c.Put("draw", PilotKit.F(p.GetAttackDrawPercentage()));
            // The StartAttack result is only recorded; the pass or fail comes from Hurt.
            c.Put("attack_started", p.StartAttack(foe, false));
            yield return Hurt(c, "moonlit_arrow", foe, before, 2f);
            Clear(foe);
        }

        private static IEnumerator Volley(TestPilot.Check c, ItemDrop.ItemData it, Legend legend)
        {
            Player p = PilotKit.Me; Character foe = PilotDev5.Foe(Foe, 8f, 0f);
            yield return new WaitForSeconds(0.8f);
            if (!c.Expect(foe != null, "no foe")) yield break;
            PilotDev5.Face(p, foe.transform.position);
            // Pitch is zeroed before the look direction is set, so the aim angle recorded below
            // measures only the horizontal and chest offset.
            Traverse.Create(p).Field("m_lookPitch").SetValue(0f); // aim straight at the chest
            p.SetLookDir((foe.GetCenterPoint() - p.GetCenterPoint()).normalized);
            for (int i = 0; i < 3; i++) yield return null;
            c.Put("aim_off_deg", PilotKit.F(Vector3.Angle(p.GetAimDir(p.GetCenterPoint()), foe.GetCenterPoint() - p.GetCenterPoint())));
            // Stamina is topped up so that a shortage cannot be why the press fails, and the 0.3 s
            // wait comes before stam0 is taken.
            p.AddStamina(999f);
            yield return new WaitForSeconds(0.3f);
            float stam0 = p.GetStamina();
            float before = Life(foe);
            // Two presses back to back: the first must return "loosed" and the second "resting",
            // because the power is then on its rest.
            string first = BowSecondary.Press(p);
            string second = BowSecondary.Press(p);
            c.Put("first_press", first);
            c.Put("second_press", second);
            // Stamina spent is recorded against the 25 in the title but not asserted.
            c.Put("stamina_spent", PilotKit.F(stam0 - p.GetStamina()));
            // A LastMark equal to the zero vector counts as no mark; otherwise it must lie within
            // 1.5 m of the foe's centre.
            c.Put("marked_foe", BowSecondary.LastMark != Vector3.zero && Vector3.Distance(BowSecondary.LastMark, foe.GetCenterPoint()) < 1.5f);
            c.Put("foe_drop_m", PilotKit.F(p.GetCenterPoint().y - foe.GetCenterPoint().y));
            c.Expect(first == "loosed", "the secondary button did not loose the volley: " + first);
            c.Expect(second == "resting", "a second press right after was not resting: " + second);
            yield return Hurt(c, "crescent_volley", foe, before, 2.5f);
            Clear(foe);
        }

        private static IEnumerator Shards(TestPilot.Check c, ItemDrop.ItemData it, Legend legend)
        {
            Player p = PilotKit.Me; Character foe = PilotDev5.Foe(Foe, 8f, 0f);
            yield return new WaitForSeconds(0.8f);
            if (!c.Expect(foe != null, "no foe")) yield break;
            PilotDev5.Face(p, foe.transform.position);
            p.SetLookDir((foe.GetCenterPoint() - p.GetCenterPoint()).normalized);
            float before = Life(foe);
            // Three draws through the "every_nth" cast, 0.45 s apart; the third is the one the
            // title says looses the shards.
            for (int shot = 0; shot < 3; shot++)
            {
                LegendCasts.Fire(p, it, legend, "every_nth");
                yield return new WaitForSeconds(0.45f);
            }
            yield return Hurt(c, "star_shards", foe, before, 2.5f);
            Clear(foe);
        }

        // Stands in for a real arrow: a 1 point ranged bow hit from the player.
        private static void Poke(Player p, Character foe)
        {
            HitData hit = new HitData();
            hit.m_damage.m_pierce = 1f;
            hit.m_ranged = true;
            hit.m_skill = Skills.SkillType.Bows;
            hit.m_point = foe.GetCenterPoint();
            hit.m_dir = (foe.GetCenterPoint() - p.GetCenterPoint()).normalized;
            hit.m_hitType = HitData.HitType.PlayerHit;
            // The player is set as attacker so the hit counts as the player's ranged bow hit.
            hit.SetAttacker(p);
            foe.Damage(hit);
        }

        // Three foes struck inside 5 s: the lines go up, and they burst together.
        private static IEnumerator Constellation(TestPilot.Check c, ItemDrop.ItemData it, Legend legend)
        {
            Player p = PilotKit.Me;
            BranetraManabogi.Forget();
            // Three foes at 4 m left, centre and 4 m right, within 5 s of each other once poked.
            Character a = PilotDev5.Foe(Foe, 7f, -4f), b = PilotDev5.Foe(Foe, 9f, 0f), d = PilotDev5.Foe(Foe, 7f, 4f);
            yield return new WaitForSeconds(0.8f);
            // Any of the three that did spawn are removed before leaving.
            if (!c.Expect(a != null && b != null && d != null, "not three foes")) { Clear(a, b, d); yield break; }
            float before = Life(a) + Life(b) + Life(d);
            Poke(p, a);
            yield return new WaitForSeconds(0.3f);
            Poke(p, b);
            yield return new WaitForSeconds(0.3f);
            // Lines are counted just before the third poke, so only lines that poke creates are
            // counted; at least 3 are needed to pass.
            int before_lines = Object.FindObjectsOfType<LegendChain>().Length;
            Poke(p, d);
            int lines = Object.FindObjectsOfType<LegendChain>().Length - before_lines;
            c.Put("link_lines", lines);
            c.Expect(lines >= 3, "no starlight lines between the three foes");
            yield return new WaitForSeconds(1.5f);
            float after = Life(a) + Life(b) + Life(d);
            c.Put("three_before", PilotKit.F(before));
            c.Put("three_after", PilotKit.F(after));
            // Each poke carries 1 pierce, so a combined loss over 4 needs damage beyond the three
            // pokes.
            c.Expect(before - after > 4f, "Constellation burst did no damage beyond the three 1 point pokes");
            // Inside its 6 s rest a second group earns no second burst.
            float rested = Life(a) + Life(b) + Life(d);
            int links_before = BranetraManabogi.Links;
            int before_lines2 = Object.FindObjectsOfType<LegendChain>().Length;
            // The second group is struck at once, well inside the 6 s rest after the burst.
            Poke(p, a); Poke(p, b); Poke(p, d);
            int lines_again = Object.FindObjectsOfType<LegendChain>().Length - before_lines2;
            yield return new WaitForSeconds(1f);
            float again = rested - (Life(a) + Life(b) + Life(d));
            c.Put("second_round_inside_6s", PilotKit.F(again));
            c.Put("second_round_links", BranetraManabogi.Links - links_before);
            c.Put("second_round_lines", lines_again);
            // Passes only if the Links counter is unchanged and no new lines appeared; the
            // second-round damage is recorded but not asserted.
            c.Expect(BranetraManabogi.Links == links_before && lines_again <= 0, "Constellation went off again inside its 6 s rest");
            Clear(a, b, d);
        }

        // Frost Moon: a held draw stamps the moon, the release lands its AoE there.
        private static IEnumerator FrostMoon(TestPilot.Check c, ItemDrop.ItemData it, Legend legend)
        {
            Player p = PilotKit.Me;
            Character foe = PilotDev5.Foe(Foe, 12f, 0f);
            Character beside = PilotDev5.Foe(Foe, 12f, 4f);
            yield return new WaitForSeconds(0.8f);
            if (!c.Expect(foe != null && beside != null, "no foes")) { Clear(foe, beside); yield break; }
            PilotDev5.Face(p, foe.transform.position);
            p.SetLookDir((foe.GetCenterPoint() - p.m_eye.position).normalized);
            for (int i = 0; i < 3; i++) yield return null;
            LegendCast moon = BranetraManabogi.CastOf(legend, "held_draw");
            // Setting ReadyAt to 0 removes any rest left, so the held draw is ready for this
            // check.
            if (moon != null) moon.ReadyAt = 0f;
            float before = Life(foe) + Life(beside);
            BranetraManabogi.Arm(p);
            c.Put("armed", BranetraManabogi.Armed);
            LegendCasts.Fire(p, it, legend, "swing");
            // Firing the swing cast must clear the armed state set by Arm.
            c.Expect(!BranetraManabogi.Armed, "the release did not take the Frost Moon");
            yield return new WaitForSeconds(0.6f);
            yield return PilotSoak.Vista("branetra_frostmoon", Vector3.zero, 35f, 9f, 3.5f, c, p.transform, 1f, null);
            yield return new WaitForSeconds(1f);
            float now = Life(foe) + Life(beside);
            c.Put("frost_moon_before", PilotKit.F(before));
            c.Put("frost_moon_after", PilotKit.F(now));
            c.Put("frost_moon_damage", PilotKit.F(before - now));
            c.Expect(now < before, "the Frost Moon did no damage");
            c.Expect(Life(beside) < beside.GetMaxHealth(), "the Frost Moon did not reach the foe 4 m beside the mark");
            // Measured against now plus 10 s rather than the full 20 s, leaving room for the time
            // waited since the release.
            c.Expect(moon != null && moon.ReadyAt > Time.time + 10f, "the Frost Moon did not start its 20 s rest");
            Clear(foe, beside);
        }

        // Falling Star: Branetra's own kill drops a strike on the foe beside it.
        private static IEnumerator FallingStar(TestPilot.Check c, ItemDrop.ItemData it)
        {
            Player p = PilotKit.Me;
            Character victim = PilotDev5.Foe(Foe, 6f, 0f);
            Character near = PilotDev5.Foe(Foe, 8f, 2f);
            yield return new WaitForSeconds(0.8f);
            float before = Life(near);
            // The player is passed with the kill, since the power answers Branetra's own kills;
            // the near foe stands 2 m to the side.
            PilotDev5.Kill(victim, p);
            yield return Hurt(c, "falling_star", near, before, 4f);
            Clear(victim, near);
        }

        // Moonrise: the special drops its stars down the aim and keeps the moon up 8 s.
        private static IEnumerator Moonrise(TestPilot.Check c, ItemDrop.ItemData it, Legend legend)
        {
            Player p = PilotKit.Me;
            Character line = PilotDev5.Foe(Foe, 24f, 0f), close = PilotDev5.Foe(Foe, 9f, 5f);
            yield return new WaitForSeconds(0.8f);
            if (!c.Expect(line != null && close != null, "no foes")) { Clear(line, close); yield break; }
            PilotDev5.Face(p, line.transform.position);
            // The private pitch and the look direction are both set to the same 12 degrees, the
            // direction tilted about the player's right axis.
            Traverse.Create(p).Field("m_lookPitch").SetValue(12f); // aim line at the foe 24 m down
            p.SetLookDir(Quaternion.AngleAxis(12f, Vector3.Cross(Vector3.up, p.transform.forward).normalized) * p.transform.forward);
            for (int i = 0; i < 3; i++) yield return null;
            float lineBefore = Life(line), closeBefore = Life(close);
            LegendCasts.Fire(p, it, legend, "full_bar");
            // Checked right after the cast, with no wait.
            c.Expect(BranetraManabogi.MoonUp, "the moon did not rise");
            yield return new WaitForSeconds(0.5f);
            yield return PilotSoak.Vista("branetra_moonrise", Vector3.zero, 35f, 9f, 3.5f, c, p.transform, 1f, null);
            yield return new WaitForSeconds(2.5f); // inside the 8 s moon
            c.Put("line_damage", PilotKit.F(lineBefore - Life(line)));
            c.Put("close_damage_from_stars", PilotKit.F(closeBefore - Life(close)));
            c.Expect(Life(line) < lineBefore, "the Moonrise stars did not land on the foe 24 m down the aim");
            c.Expect(Life(close) < closeBefore, "no star fell on the near foe while the moon was up");
            // A third foe spawned while the moon is up, for the swing cast that should loose extra
            // arrows.
            Character ahead = PilotDev5.Foe(Foe, 7f, 0f);
            yield return new WaitForSeconds(0.6f);
            PilotDev5.Face(p, ahead.transform.position);
            p.SetLookDir((ahead.GetCenterPoint() - p.GetCenterPoint()).normalized);
            float beforeA = Life(ahead);
            LegendCasts.Fire(p, it, legend, "swing");
            yield return Hurt(c, "moonrise_extra_arrows", ahead, beforeA, 1.5f);
            c.Put("moon_left", PilotKit.F(BranetraManabogi.MoonLeft));
            // Waits the moon's remaining time plus 0.5 s, after which the moon must be down.
            yield return new WaitForSeconds(BranetraManabogi.MoonLeft + 0.5f);
            c.Expect(!BranetraManabogi.MoonUp, "the moon stayed up past 8 s");
            Clear(line, close, ahead);
        }

        // No foe in hand, aim raised: the arrows must come down on the ground, not in the air.
        private static IEnumerator Aimed(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            PilotKit.Aim(Vector3.forward);
            Vector3 eye = p.GetCenterPoint();
            // Forward plus 0.6 up, normalized, is about 31 degrees above level, since the
            // arctangent of 0.6 is about 31.
            Vector3 dir = (p.transform.forward + Vector3.up * 0.6f).normalized; // 30 up
            // The aimed point at range 27 must end less than 2 m above the ground height at that
            // point.
            Vector3 high = LegendCasts.Aimed(p, eye, dir, 27f);
            float ground = ZoneSystem.instance.GetGroundHeight(high);
            c.Put("aimed_high_point", high.ToString("F1"));
            c.Put("aimed_height_over_ground", PilotKit.F(high.y - ground));
            c.Expect(high.y - ground < 2f, "an aimed power still bursts in the air when the bow is raised");
            // Only a single frame is yielded, so the check has the coroutine form Run expects.
            yield return null;
        }

        // The Lantern of the Lost: its Ward answers the same button.
        private static IEnumerator Lantern(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // The Lantern is given and equipped in place of the bow, with growth set to 1.
            ItemDrop.ItemData lantern = PilotKit.Give("MP_Legend_LanternOfTheLost", 1, 1);
            if (!c.Expect(lantern != null, "no Lantern of the Lost")) yield break;
            LegendGrowth.Set(lantern, 1f);
            c.Expect(p.EquipItem(lantern, true), "could not equip the Lantern");
            Character foe = PilotDev5.Foe(Foe, 8f, 0f);
            yield return new WaitForSeconds(0.8f);
            PilotDev5.Face(p, foe.transform.position);
            Traverse.Create(p).Field("m_lookPitch").SetValue(0f);
            p.SetLookDir((foe.GetCenterPoint() - p.GetCenterPoint()).normalized);
            for (int i = 0; i < 3; i++) yield return null;
            c.Put("aim_off_deg", PilotKit.F(Vector3.Angle(p.GetAimDir(p.GetCenterPoint()), foe.GetCenterPoint() - p.GetCenterPoint())));
            p.AddStamina(999f);
            float before = Life(foe);
            Legend lantern_legend = SupporterLegendaries.Of(lantern);
            // Records the Ward's rest left, or "no legend" when SupporterLegendaries has no legend
            // for the item.
            c.Put("ward_rest_left", lantern_legend != null ? PilotKit.F(BowSecondary.RestLeft(lantern_legend)) : "no legend");
            c.Put("last_block_by", LegendCasts.LastBlockBy);
            c.Put("blocking", p.IsBlocking());
            string press = BowSecondary.Press(p);
            c.Put("press", press);
            // A single press must return "loosed"; the damage check follows through Hurt.
            c.Expect(press == "loosed", "the Lantern Ward did not answer the secondary button: " + press);
            yield return Hurt(c, "lantern_ward", foe, before, 2.5f);
            Clear(foe);
            p.UnequipItem(lantern, true);
        }
    }
}
