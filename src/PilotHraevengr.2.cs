/*
 * Registers two test suites with TestPilot. The full suite summons the Hraevengr boss beside the
 * player and checks his model. It then drives him through his stages by setting his health and
 * forcing his powers, measures frame cost, kills him, and checks his body, drops and the power his
 * trophy gives on a stand; the short suite only summons him and takes the pictures. Summon fills
 * _boss, _powers and _life, and every later step reads them, so the step order in Suite matters.
 * KeepingMarks wraps both suites because Switch wipes the player's boss marks. Look moves the game
 * camera, renders a 1280x720 frame, and saves it unless it is nearly black.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // two suites: "hraevengr" all of him, "hraevengrshots" the boss pictures alone
    internal static class PilotHraevengr
    {
        /// <summary>
        /// Used as the suite key, the suite name passed to t.Run, the summon request for
        /// PilotLegend.Ask, and the mark name that Switch reports and Stand expects after the kill.
        /// </summary>
        private const string S = "hraevengr";

        /// <summary>
        /// Set only by Summon and read by every later step. When it stays null, Suite stops before
        /// any stage step, and the steps that check it fail with "no boss".
        /// </summary>
        private static Character _boss;
        /// <summary>
        /// Taken off him in Summon. Drive and the stage steps read it without their own check, so
        /// they need Summon to have found it.
        /// </summary>
        private static HraevengrPowers _powers;
        private static HraevengrLife _life;
        /// <summary>
        /// Counts of pictures written and black frames dropped by Look. Both suites reset them, and
        /// the last step of the full suite reports them.
        /// </summary>
        private static int _shots;
        private static int _dark;

        /// <summary>
        /// Each entry maps a suite key to a factory that builds a fresh enumerator for the pilot
        /// and wraps it in KeepingMarks. Assigning through the indexer replaces any entry already
        /// under the same key.
        /// </summary>
        internal static void Register()
        {
            TestPilot.Suites[S] = t => KeepingMarks(Suite(t));
            TestPilot.Suites["hraevengrshots"] = t => KeepingMarks(Shots(t));
        }

        // Whatever marks the save had before the suite, it has again when the suite ends.
        private static IEnumerator KeepingMarks(IEnumerator run)
        {
            // MarksBefore is one shared static list, so it is emptied first and a previous run's
            // marks do not leak in. It is filled before run is stepped at all, because Switch
            // clears every mark early in the suite.
            MarksBefore.Clear();
            MarksBefore.AddRange(BossRewards.MarksOf(PilotKit.Me));
            // The suite is yielded as a nested enumerator, and the restore below happens only
            // after it has been stepped through.
            yield return run;
            Player me = PilotKit.Me;
            // With no player left there is nothing to give the marks back to.
            if (me == null) yield break;
            // Only missing marks are given back; marks gained during the suite, such as the one
            // the kill leaves, are kept. For example, with {moder} before, Switch clears it and
            // the kill adds hraevengr, so the save ends with both.
            foreach (string was in MarksBefore)
                if (!BossRewards.HasMark(me, was)) BossRewards.GiveMark(me, was);
        }

        // the switches that decide how he fights, and how the others are worth taking
        private static readonly string[] Switches = {
            "Hraevengr stages", "Hraevengr aura", "Hraevengr frost nova", "Hraevengr rimefall",
            "Hraevengr oathsworn", "Hraevengr hallfall", "Boss scaling", "Boss trophies",
            "Boss trophy powers", "Boss marks"
        };

        // ------------------------------------------------------------------ main suite

        private static IEnumerator Suite(TestPilot t)
        {
            // Reset per run, so the final report counts only this run's pictures.
            _shots = 0;
            _dark = 0;

            // When the boss is off, Switch records a skip and nothing else runs, since every later
            // step needs him.
            yield return t.Run(S, "switches on", c => Switch(c));
            if (!Hraevengr.On) yield break;

            // Every step after this one uses the boss found here, so a failed summon ends the
            // suite.
            yield return t.Run(S, "summon and look", c => Summon(t, c), 60f);
            if (_boss == null) yield break;

            // Health is driven down step by step: 60 percent for stage two, 25 for stage three,
            // then 12 for the enrage. Kill comes before Stand because Stand expects the mark the
            // kill left.
            yield return t.Run(S, "stage one: glaive, aura and frost nova", c => StageOne(c), 60f);
            yield return t.Run(S, "stage two: rimefall and oathsworn",       c => StageTwo(c), 90f);
            yield return t.Run(S, "stage three: the hall falls",             c => StageThree(c), 120f);
            yield return t.Run(S, "frame time while he fights",              c => Fight(t, c), 60f);
            yield return t.Run(S, "enrage at low health",                    c => Rage(c), 40f);
            yield return t.Run(S, "kill, drops and trophy",                  c => Kill(c), 90f);
            yield return t.Run(S, "trophy on a stand gives his power",       c => Stand(c), 60f);
            // Runs after every Look in the suite, so the counts are complete.
            yield return t.Run(S, "shots taken",                             c => {
                c.Put("saved",        _shots);
                c.Put("dropped_black", _dark);
            });
            yield return PilotLegend.ClearArea(80f);
        }

        // just the pictures, for a run that only needs them
        private static IEnumerator Shots(TestPilot t)
        {
            // Same opening as the full suite: counters reset, switches checked, boss summoned and
            // pictured, and no fight steps.
            _shots = 0;
            _dark  = 0;

            yield return t.Run(S, "switches on", c => Switch(c));
            if (!Hraevengr.On) yield break;
            yield return t.Run(S, "summon and look", c => Summon(t, c), 60f);
            yield return PilotLegend.ClearArea(80f);
        }

        // ------------------------------------------------------------------ switches

        private static void Switch(TestPilot.Check c)
        {
            // Recorded before the check, so the result carries the value whether or not the step
            // is skipped.
            c.Put("boss_on", Hraevengr.On);
            if (!Hraevengr.On)
            {
                c.Skip("Hraevengr boss is off in this config; it only takes hold when the world loads, so turn it on before the run");
                return;
            }

            // Each switch is read from the "6 - World" section with true as its fallback, and it
            // is only reported, never expected.
            foreach (string k in Switches) c.Put(k, PilotKit.Cfg("6 - World", k, true));

            // Presence of each prefab, item and effect is reported here. Only four of them become
            // hard expectations below.
            c.Put("prefab",       PilotKit.Prefab("MP_Hraevengr") != null);
            c.Put("ring_item",    ObjectDB.instance.GetItemPrefab("MP_UnpaidRing") != null);
            c.Put("trophy_item",  ObjectDB.instance.GetItemPrefab("MP_HraevengrTrophy") != null);
            c.Put("cape_item",    ObjectDB.instance.GetItemPrefab("MP_CapeHraevengr") != null);
            c.Put("guardian_power",
                  ObjectDB.instance.GetStatusEffect(HraevengrGift.PowerName.GetStableHashCode()) != null);
            c.Put("mark_effect",  ObjectDB.instance.GetStatusEffect("MP_BossMarks".GetStableHashCode()) != null);

            // Whether the mark was already there is reported first. All marks are then cleared, so
            // the mark checked in Stand can only have come from this run's kill; KeepingMarks
            // restores the old ones at the end.
            c.Put("mark_before", BossRewards.HasMark(PilotKit.Me, S));
            BossRewards.ClearMarks(PilotKit.Me);

            // The cape and the marks effect are only reported above. The guardian power, boss
            // prefab, ring and trophy must exist for the step to pass.
            c.Expect(ObjectDB.instance.GetStatusEffect(HraevengrGift.PowerName.GetStableHashCode()) != null,
                     "no GP_Hraevengr in ObjectDB");
            c.Expect(PilotKit.Prefab("MP_Hraevengr") != null, "MP_Hraevengr is not in ZNetScene");
            c.Expect(ObjectDB.instance.GetItemPrefab("MP_UnpaidRing") != null, "no Unpaid Ring item");
            c.Expect(ObjectDB.instance.GetItemPrefab("MP_HraevengrTrophy") != null, "no trophy item");
        }

        // ------------------------------------------------------------------ summon and look

        private static IEnumerator Summon(TestPilot t, TestPilot.Check c)
        {
            // An empty bag matters later: Kill adds the bag's contents to the drops it counts.
            Player p = PilotKit.Me;
            PilotKit.ClearBag();
            PilotKit.Heal(p);
            // Cleared so the wait loop below keeps searching until he is actually found.
            _boss = null;

            // He is shown over open ground: trees and boulders near the player are cleared
            // so the checks and the pictures look at him instead of at a tree.
            int cleared = 0;
            // Every tree within 35 units goes. Destructibles go too, except those with a Character
            // component, so no creature nearby is removed.
            foreach (TreeBase tree in PilotKit.Near<TreeBase>(p.transform.position, 35f))
            {
                PilotKit.Remove(tree.gameObject); cleared++;
            }
            foreach (Destructible rock in PilotKit.Near<Destructible>(p.transform.position, 35f))
                if (rock.GetComponent<Character>() == null) { PilotKit.Remove(rock.gameObject); cleared++; }
            c.Put("cleared_for_the_view", cleared);
            // A short pause after the removals before summoning.
            yield return new WaitForSeconds(0.5f);

            // On a dedicated server he is asked of the server through the altar message,
            // otherwise he is summoned here.
            bool remote = PilotKit.Remote;
            c.Put("remote", remote);

            if (remote)
            {
                // The dragon's defeat key is set before asking, and BossTales.Fallen reports
                // whether it reads as fallen after a 2-second wait.
                ZoneSystem.instance.SetGlobalKey("defeated_dragon");
                yield return new WaitForSeconds(2f);
                c.Put("moder_fallen", BossTales.Fallen("defeated_dragon"));

                // The package holds one position, 14 units in front of the player, and goes to the
                // server peer under the altar message name.
                ZPackage pkg = new ZPackage();
                pkg.Write(p.transform.position + p.transform.forward * 14f);
                ZRoutedRpc.instance.InvokeRoutedRPC(ZNet.instance.GetServerPeer().m_uid,
                                                    "CysaRa_HraevengrSummon", pkg);
                c.Put("summon", "asked the server through the altar message");
            }
            else
            {
                // Locally the summon is asked of PilotLegend with the suite key, and its answer is
                // reported.
                c.Put("summon", PilotLegend.Ask(new[] { S }));
            }
            // Polls every half second for up to 40 seconds, which is 80 tries, looking within 120
            // units of the player.
            for (float w = 0f; w < 40f && _boss == null; w += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
                _boss = PilotLegend.FindNear("MP_Hraevengr", p.transform.position, 120f);
            }

            // Expect's result decides whether to go on, so nothing below runs without him.
            if (!c.Expect(_boss != null, "he never appeared")) yield break;

            // Who made him and who owns him, before anything else.
            ZNetView nv = _boss.GetComponent<ZNetView>();
            // The ZDO is only read when the view is valid, so a view without one skips the creator
            // and owner report.
            ZDO zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            if (zdo != null)
            {
                // The user part of a ZDO id names the session that created it, so a mismatch with
                // this session means someone else made him.
                c.Put("made_by_server", zdo.m_uid.UserID != ZDOMan.GetSessionID());
                c.Put("owner_is_me",    zdo.GetOwner() == ZDOMan.GetSessionID());
                // Always false when playing locally, because the remote check comes first.
                c.Put("owner_is_server", remote && zdo.GetOwner() == ZNet.instance.GetServerPeer().m_uid);
                c.Put("boss_raised_key", zdo.GetBool("MP_BossRaised", false));
                // Want: on a dedicated server he is made by the server, not by this client.
                if (remote)
                    c.Expect(!(zdo.m_uid.UserID == ZDOMan.GetSessionID()),
                             "on a dedicated server he was made by this client, not the server");
            }

            // Later steps set his health and force his powers on this game's copy, so ownership is
            // claimed here before that; Drive claims it again.
            Own(c);
            _powers = _boss.GetComponent<HraevengrPowers>();
            _life   = _boss.GetComponent<HraevengrLife>();
            // Two seconds pass before health and scale are read.
            yield return new WaitForSeconds(2f);

            c.Put("health",   _boss.GetMaxHealth());
            c.Put("scale",    _boss.transform.localScale.x);
            c.Put("bound",    _life != null && _life.Bound);
            c.Put("winged",   _life != null && _life.Winged);
            // Bound and Winged both count as false when he has no HraevengrLife.
            c.Expect(_life != null && _life.Bound, "his model did not take the Charred's bones");
            c.Expect(_life != null && _life.Winged, "his wings are not on");

            // His own parts have to draw, none of them with the error shader, and none of
            // the Charred's own parts may still show.
            int shown = 0, wrong = 0, theirs = 0;
            // Particle renderers are skipped. A renderer under a Tag-named transform is his own.
            // Any other renderer that is enabled, not forced off and active counts as a host part
            // unless it lies under his HraevengrBody child. When that child is missing, the
            // fallback is his own root, and every renderer lies under it, so none is counted.
            foreach (Renderer rd in _boss.GetComponentsInChildren<Renderer>(true))
            {
                if (rd is ParticleSystemRenderer) continue;
                if (Ours(rd.transform))
                {
                    // "Shown" ignores whether the object is active, only the renderer's own
                    // switches.
                    if (!rd.forceRenderingOff && rd.enabled) shown++;
                    // Unity draws materials whose shader failed with this shader, in magenta.
                    if (rd.sharedMaterial != null && rd.sharedMaterial.shader != null &&
                        rd.sharedMaterial.shader.name == "Hidden/InternalErrorShader") wrong++;
                }
                else if (!rd.forceRenderingOff && rd.enabled && rd.gameObject.activeInHierarchy
                         && !rd.transform.IsChildOf(_boss.transform.Find("HraevengrBody") ?? _boss.transform))
                {
                    theirs++;
                    c.Note("host part showing: " + rd.gameObject.name + " under " + (rd.transform.parent != null ? rd.transform.parent.name : "root"));
                }
            }
            // At least three of his parts must draw, none in magenta and none of the host's.
            c.Put("our_renderers_shown", shown);
            c.Put("magenta",            wrong);
            c.Put("host_renderers_left_showing", theirs);
            c.Expect(shown >= 3, "only " + shown + " of his own parts show");
            c.Expect(wrong == 0, wrong + " part(s) draw magenta");
            c.Expect(theirs == 0, theirs + " of the Charred's own parts still show");

            // Height of the highest top of his Tag-named skinned meshes above his root position, 0
            // when there are none. For example, a top at 12.3 over a root at 5.0 reports "7.30".
            float tall = 0f;
            foreach (SkinnedMeshRenderer r in _boss.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (r.gameObject.name.StartsWith(HraevengrBind.Tag, StringComparison.Ordinal))
                    tall = Mathf.Max(tall, r.bounds.max.y - _boss.transform.position.y);
            c.Put("standing_height", tall.ToString("0.00"));

            // Front, side and back pictures. The turn is in degrees around his forward direction,
            // followed by the distance and the height of the camera.
            yield return Look("summon",      _boss, 0f,   11f, 2.5f, c);
            yield return Look("summon_side", _boss, 120f, 10f, 2.5f, c);
            yield return Look("summon_back", _boss, 180f, 10f, 3f,   c);
        }

        // it is his own, one of the bones being moved or a glow
        private static bool Ours(Transform t)
        {
            // Walks up the parents until it reaches his root, true at the first name that starts
            // with the Tag. The root itself is never tested, and a transform outside him is walked
            // up to the scene root.
            for (Transform x = t; x != null && x != _boss.transform; x = x.parent)
                if (x.name.StartsWith(HraevengrBind.Tag, StringComparison.Ordinal)) return true;
            return false;
        }

        // Take him over here if this game does not own him yet.
        private static void Own(TestPilot.Check c)
        {
            // Quietly does nothing without a boss or a valid view.
            ZNetView nv = _boss != null ? _boss.GetComponent<ZNetView>() : null;
            if (nv == null || !nv.IsValid()) return;
            c.Put("owned_here_before", nv.IsOwner());
            // Ownership is claimed only when this game does not hold it, and the earlier state is
            // reported.
            if (!nv.IsOwner()) nv.ClaimOwnership();
        }

        // ------------------------------------------------------------------ abilities

        // Stand next to him and his aura chills; then a frost nova is forced.
        private static IEnumerator StageOne(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            PilotKit.Heal(p);
            // The boss check comes after the heal and before any use of _powers.
            if (_boss == null || _powers == null) { c.Fail("no boss"); yield break; }
            // Four units in front of him and half a unit up, so the player lands on the ground
            // rather than inside it.
            p.transform.position = _boss.transform.position + _boss.transform.forward * 4f + Vector3.up * 0.5f;

            // Puts the player back in place every quarter second for up to 6 seconds until the
            // aura chills, since either of them may have moved.
            for (float w = 0f; w < 6f && !HraevengrPowers.Chilled(p); w += 0.25f)
            {
                p.transform.position = _boss.transform.position + _boss.transform.forward * 4f + Vector3.up * 0.5f;
                yield return new WaitForSeconds(0.25f);
            }

            c.Put("gap",     Utils.DistanceXZ(p.transform.position, _boss.transform.position).ToString("0.0"));
            c.Put("phase",   _powers.Phase);
            c.Put("chilled", HraevengrPowers.Chilled(p));
            c.Expect(HraevengrPowers.Chilled(p), "standing next to him, his aura did not chill you");

            // Health and the nova count are taken before forcing, so the difference afterwards is
            // this nova's work alone.
            float before = p.GetHealth();
            int novas    = _powers.Novas;
            _powers.ForceNova();
            // The rings are expected on the ground 0.6 seconds after the force, before the blast,
            // and the windup picture is taken while they show.
            yield return new WaitForSeconds(0.6f);
            c.Put("marks_during_nova", HraevengrPowers.MarksShown);
            c.Expect(HraevengrPowers.MarksShown > 0, "no ring on the ground before the nova");
            yield return Look("nova_windup", _boss, 40f, 13f, 6f, c);

            // About 2.8 seconds after the force, plus the time the picture took, the nova count
            // must have gone up. Health lost is only reported.
            yield return new WaitForSeconds(2.2f);
            c.Put("novas",       _powers.Novas - novas);
            c.Put("health_lost", (before - p.GetHealth()).ToString("0"));
            c.Expect(_powers.Novas > novas, "the frost nova never landed");

            // Healed, then four seconds for lingering hits, after which the running strike total
            // is reported.
            PilotKit.Heal(p);
            yield return new WaitForSeconds(4f);
            c.Put("struck_total", _powers.Struck);
            PilotKit.Heal(p);
        }

        // Set his health to a share of it and wait for his stage to follow.
        private static IEnumerator Drive(TestPilot.Check c, float share, int want)
        {
            // Gives nothing and expects nothing when there is no boss.
            if (_boss == null) yield break;
            Own(c);
            // Health is set directly as a share of his maximum, for example 10000 × 0.6 = 6000.
            _boss.SetHealth(_boss.GetMaxHealth() * share);
            // Waits up to 6 seconds in quarter steps for his stage to reach the wanted one.
            for (float w = 0f; w < 6f && _powers.Phase < want; w += 0.25f)
                yield return new WaitForSeconds(0.25f);
            // The key carries the rounded percent, so 0.6 gives phase_after_60 and 0.12 gives
            // phase_after_12.
            c.Put("phase_after_" + Mathf.RoundToInt(share * 100f), _powers.Phase);
            c.Expect(_powers.Phase >= want, "at " + Mathf.RoundToInt(share * 100f) + " percent he is still at stage " + _powers.Phase);
        }

        private static IEnumerator StageTwo(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            PilotKit.Heal(p);
            // Down to 60 percent, expecting stage two.
            yield return Drive(c, 0.6f, 2);
            yield return new WaitForSeconds(1f);

            // Twelve units out, so the rimefall has room to land around the player.
            p.transform.position = _boss.transform.position + _boss.transform.forward * 12f + Vector3.up * 0.5f;
            yield return new WaitForSeconds(1f);

            // The count is taken before forcing so only this rimefall is measured. The picture is
            // centred on the player because the rings fall around them.
            int rimes = _powers.Rimes;
            _powers.ForceRime();
            yield return new WaitForSeconds(0.5f);
            c.Put("marks_during_rime", HraevengrPowers.MarksShown);
            yield return Look("rimefall_windup", p, 30f, 9f, 6f, c);     // while the rings are still there

            // The shard must land within 2.6 seconds after the picture.
            yield return new WaitForSeconds(2.6f);
            c.Put("rimes", _powers.Rimes - rimes);
            c.Expect(_powers.Rimes > rimes, "no rimefall shard landed");

            PilotKit.Heal(p);

            // The raise count is taken before forcing, and the bodies are counted within 60 units
            // three seconds later.
            int raised = _powers.Raised;
            _powers.ForceOath();
            yield return new WaitForSeconds(3f);
            int under = HraevengrPowers.Standing(_boss.transform.position, 60f);   // before the look, so it is them he is shown with
            c.Put("oathsworn_raised",   _powers.Raised - raised);
            c.Put("oathsworn_standing", under);
            // Both a higher raise count and at least one body standing are needed.
            c.Expect(_powers.Raised > raised && under > 0, "no oathsworn came");
            yield return Look("oathsworn", _boss, 70f, 16f, 5f, c);

            // what they are called
            foreach (var ch in Character.GetAllCharacters().ToList())
            {
                string pre = ch != null ? Utils.GetPrefabName(ch.gameObject) : "";
                if (pre == "MP_Hraevengr_Oathbound" || pre == "MP_Hraevengr_Rook")
                    c.Put("oath_name_" + pre, ch.m_name);
            }
            // The summoned bodies within 80 units are sent away, so stage three starts without
            // them.
            HraevengrPowers.Dismiss(_boss.transform.position, 80f, true);
            PilotKit.Heal(p);
        }

        private static IEnumerator StageThree(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            PilotKit.Heal(p);

            // Down to 25 percent, expecting stage three.
            yield return Drive(c, 0.25f, 3);
            yield return new WaitForSeconds(5f);
            // If entering the stage set off a hallfall on its own, six more seconds let it end, so
            // the forced one below is counted alone.
            if (_powers.Winding)
            {
                c.Note("a hallfall started by itself on entering stage three");
                yield return new WaitForSeconds(6f);
            }
            PilotKit.Heal(p);

            // The count is taken before forcing. After 0.4 seconds the safe spots are copied, so
            // later changes to Safe do not affect this list.
            int halls = _powers.Halls;
            _powers.ForceHall();
            yield return new WaitForSeconds(0.4f);
            List<Vector3> safe = _powers.Safe.ToList();
            c.Put("winding",            _powers.Winding);
            c.Put("safe_spots",        safe.Count);
            c.Put("marks_during_hall", HraevengrPowers.MarksShown);
            // The wing fold is read at the windup, with "?" when he has no HraevengrLife.
            c.Put("fold_during_hall",  _life != null ? _life.Fold.ToString("0") : "?");
            c.Expect(_powers.Winding, "the hallfall did not start");
            c.Expect(safe.Count > 0, "no lit place to stand in");
            // The hall needs at least three marks on the ground.
            c.Expect(HraevengrPowers.MarksShown >= 3, "the hall is not marked on the ground");
            // The player is set on the first lit spot before the windup picture.
            if (safe.Count > 0) p.transform.position = safe[0] + Vector3.up * 0.4f;
            yield return Look("hallfall_windup", _boss, 20f, 30f, 16f, c);

            yield return new WaitForSeconds(1.2f);
            c.Put("wings_spread", _life != null ? _life.Fold.ToString("0") : "?");
            // A fold under 30 counts as spread. The check passes when HraevengrLife is missing.
            c.Expect(_life == null || _life.Fold < 30f, "his wings did not spread for the hallfall");

            // Holds the player on the first safe spot every quarter second until the hall count
            // changes or 6 seconds pass; strikes in that window are the first hall's.
            float safeBefore = p.GetHealth();
            int struckBefore = _powers.Struck;
            for (float w = 0f; w < 6f && _powers.Halls == halls; w += 0.25f)
            {
                if (safe.Count > 0) p.transform.position = safe[0] + Vector3.up * 0.2f;
                yield return new WaitForSeconds(0.25f);
            }
            int hallStruck = _powers.Struck - struckBefore;
            c.Put("struck_by_first_hall", hallStruck);
            c.Expect(_powers.Halls > halls, "the hall never fell");
            // He must be spent once the hall has fallen.
            c.Put("spent_after_hall", _powers.IsSpent);
            c.Put("wings_droop", _life != null && _life.Drooping);
            c.Expect(_powers.IsSpent, "he was not spent after the hall fell");

            // The same PilotKit.Hit lands once while he is spent and once after. For example, 520
            // lost while spent against 300 after passes, since it needs more than 300 × 1.3 = 390.
            float spentBefore = _boss.GetHealth();
            _boss.Damage(PilotKit.Hit(p, 300f, 0f, HitData.HitType.PlayerHit));
            yield return new WaitForSeconds(0.4f);
            float spentLoss = spentBefore - _boss.GetHealth();
            c.Put("loss_while_spent", spentLoss.ToString("0"));
            // Waits up to 8 seconds for the spent state to end before the plain blow.
            for (float w = 0f; w < 8f && _powers.IsSpent; w += 0.25f)
                yield return new WaitForSeconds(0.25f);
            c.Put("spent_ended", !_powers.IsSpent);

            float plainBefore = _boss.GetHealth();
            _boss.Damage(PilotKit.Hit(p, 300f, 0f, HitData.HitType.PlayerHit));
            yield return new WaitForSeconds(0.4f);
            float plainLoss = plainBefore - _boss.GetHealth();
            c.Put("loss_after_spent", plainLoss.ToString("0"));
            // The plain blow must also do some damage, or the comparison means nothing.
            c.Expect(plainLoss > 0f && spentLoss > plainLoss * 1.3f,
                "a blow while he was spent did " + spentLoss.ToString("0") + " against " + plainLoss.ToString("0") + " after");
            PilotKit.Heal(p);

            yield return new WaitForSeconds(0.5f);
            // Health lost in the light is only reported, after heals in between. Passing needs no
            // strikes from the first hall.
            yield return Look("hallfall_land", _boss, 20f, 28f, 14f, c);
            float safeLost = safeBefore - p.GetHealth();
            c.Put("lost_in_the_light", safeLost.ToString("0"));
            c.Expect(_powers.Struck >= struckBefore && hallStruck == 0,
                "standing in a lit circle the hall still struck " + hallStruck + " time(s)");

            PilotKit.Heal(p);
            yield return new WaitForSeconds(2f);

            // A second hall, this time with the player out in the open.
            halls = _powers.Halls;
            _powers.ForceHall();
            yield return new WaitForSeconds(0.3f);
            safe = _powers.Safe.ToList();
            // Six units in front of him. If any safe spot lies within 5 units of it, the point
            // moves to six units behind; only that one move is made.
            Vector3 open = _boss.transform.position + _boss.transform.forward * 6f;
            foreach (Vector3 s in safe) if (Utils.DistanceXZ(open, s) < 5f)
                open = _boss.transform.position - _boss.transform.forward * 6f;

            // Holds the player on the open point until the hall falls or 6 seconds pass, and at
            // least one strike is expected.
            int struck = _powers.Struck;
            for (float w = 0f; w < 6f && _powers.Halls == halls; w += 0.25f)
            {
                p.transform.position = open + Vector3.up * 0.2f;
                yield return new WaitForSeconds(0.25f);
            }
            c.Put("struck_outside_light", _powers.Struck - struck);
            c.Expect(_powers.Struck > struck, "standing in the open, the hall did not hit");

            PilotKit.Heal(p);
            yield return new WaitForSeconds(1f);
        }

        // ------------------------------------------------------------------ performance

        // How much a frame costs while he fights, standing close to him.
        private static IEnumerator Fight(TestPilot t, TestPilot.Check c)
        {
            // Fails at once without a boss.
            Player p = PilotKit.Me;
            if (_boss == null) { c.Fail("no boss"); yield break; }

            PilotKit.Heal(p);
            // God mode is turned on so the player survives the window, and its earlier state is
            // put back afterwards.
            bool god = p.InGodMode();
            p.SetGodMode(true);
            p.transform.position = _boss.transform.position + _boss.transform.forward * 7f + Vector3.up * 0.5f;

            // The oathsworn are raised two seconds before measuring, so their cost is inside the
            // window.
            _powers.ForceOath();                 // an extra body is part of what costs
            yield return new WaitForSeconds(2f);

            // The counts are taken right before PilotMore.Measure, so the differences after it are
            // what he did during the measured window. They are reported, not expected.
            int novas = _powers.Novas, rimes = _powers.Rimes, halls = _powers.Halls, struck = _powers.Struck;
            yield return PilotMore.Measure(t, c, 15f, null);
            c.Put("novas_in_window",   _powers.Novas - novas);
            c.Put("rimes_in_window",   _powers.Rimes - rimes);
            c.Put("halls_in_window",   _powers.Halls - halls);
            c.Put("struck_in_window",  _powers.Struck - struck);
            c.Put("oathsworn_standing", HraevengrPowers.Standing(_boss.transform.position, 60f));
            c.Put("marks_shown",        HraevengrPowers.MarksShown);

            p.SetGodMode(god);
            // The bodies are dismissed so Rage and Kill start from the same state.
            HraevengrPowers.Dismiss(_boss.transform.position, 80f, true);
            PilotKit.Heal(p);
        }

        private static IEnumerator Rage(TestPilot.Check c)
        {
            PilotKit.Heal(PilotKit.Me);
            if (_boss == null) { c.Fail("no boss"); yield break; }

            // bring him low and wait for him to enrage
            float run = _boss.m_runSpeed;
            // Down to 12 percent, below the 15 percent the message names.
            yield return Drive(c, 0.12f, 3);
            // Waits up to 5 seconds for the enrage.
            for (float w = 0f; w < 5f && !_powers.Raging; w += 0.25f)
                yield return new WaitForSeconds(0.25f);
            c.Put("raging",    _powers.Raging);
            c.Put("run_before", run.ToString("0.0"));
            c.Put("run_after",  _boss.m_runSpeed.ToString("0.0"));
            c.Put("glow_raging", _life != null && _life.Raging);
            c.Expect(_powers.Raging, "under 15 percent he did not enrage");
            // A run speed more than 0.1 higher passes, and so does a spent state.
            c.Expect(_boss.m_runSpeed > run + 0.1f || _powers.IsSpent, "his run speed did not go up when he enraged");

            yield return new WaitForSeconds(1f);
        }

        // ------------------------------------------------------------------ taking his power

        // The mark the kill left, and whether his trophy on a stand hands over his power.
        private static IEnumerator Stand(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            PilotKit.Heal(p);
            PilotKit.ClearBag();
            // The guardian power is emptied first, so a later match can only come from the stand.
            p.SetGuardianPower("");
            c.Put("power_before", p.GetGuardianPowerName());

            // This relies on Kill having run first in the suite. Switch cleared every mark, so
            // only the kill could have set it.
            c.Put("marked_after_kill", BossRewards.HasMark(p, S));
            c.Expect(BossRewards.HasMark(p, S), "killing him left no mark on this character");

            // the mark works on it what the other marks work on theirs
            float before = p.GetMaxStamina();
            // After 1.5 seconds the marks effect and the maximum stamina are reported.
            yield return new WaitForSeconds(1.5f);
            c.Put("mark_effect_on", p.GetSEMan().HaveStatusEffect("MP_BossMarks".GetStableHashCode()));
            c.Put("max_stamina",    p.GetMaxStamina().ToString("0"));

            Vector3 at = PilotKit.Ahead(2.5f, 0f);
            // An item stand is put 2.5 units ahead. The stand component may sit on a child.
            GameObject made = PilotKit.Spawn("itemstandh", at, 1);
            ItemStand stand = made != null ? made.GetComponentInChildren<ItemStand>() : null;
            if (!c.Expect(stand != null, "no item stand could be put down")) yield break;
            Piece made_piece = made.GetComponent<Piece>();
            // The player is recorded as the builder of the placed piece, when the spawned object
            // has a Piece.
            if (made_piece != null) made_piece.SetCreator(p.GetPlayerID(), UserInfo.GetLocalUser().UserId);

            // a trophy in the bag to hang
            ItemDrop.ItemData trophy = PilotKit.Give("MP_HraevengrTrophy", 1, 1);
            c.Expect(trophy != null, "no trophy to hang");
            yield return new WaitForSeconds(0.5f);

            // Hung through the stand's own item use, then up to 4 seconds wait for the attachment
            // to show.
            bool used = stand.UseItem(p, trophy);
            for (float w = 0f; w < 4f && !stand.HaveAttachment(); w += 0.25f)
                yield return new WaitForSeconds(0.25f);
            c.Put("used",  used);
            c.Put("hung",  stand.HaveAttachment());
            c.Expect(stand.HaveAttachment(), "the trophy would not hang on the stand");

            // The stand's hover text must say something once the trophy hangs.
            string hover = ForsakenStands.HoverLine(stand);
            c.Put("hover", PilotKit.Plain(hover));
            c.Expect(hover.Length > 0, "the stand says nothing about his power");

            // Waits up to 6 seconds for the held power to become his.
            bool answered = ForsakenStands.Use(stand, p);
            c.Put("use_answered", answered);
            for (float w = 0f; w < 6f && p.GetGuardianPowerName() != HraevengrGift.PowerName; w += 0.25f)
                yield return new WaitForSeconds(0.25f);
            c.Put("power_held", p.GetGuardianPowerName());
            c.Expect(p.GetGuardianPowerName() == HraevengrGift.PowerName, "the stand did not hand over his power");

            // his power used, which is the whole point of taking it
            Traverse.Create(p).Field("m_guardianPowerCooldown").SetValue(0f);
            p.StartGuardianPower();
            // Waits up to 6 seconds for the power's status effect to appear.
            for (float w = 0f; w < 6f && !p.GetSEMan().HaveStatusEffect(HraevengrGift.PowerName.GetStableHashCode()); w += 0.25f)
                yield return new WaitForSeconds(0.25f);
            bool active = p.GetSEMan().HaveStatusEffect(HraevengrGift.PowerName.GetStableHashCode());
            c.Put("power_active", active);
            c.Expect(active, "his power did not take hold when used");

            // Its display name and time to live are reported when the effect can be read.
            StatusEffect se = p.GetSEMan().GetStatusEffect(HraevengrGift.PowerName.GetStableHashCode());
            if (se != null)
            {
                c.Put("power_name", Localization.instance.Localize(se.m_name));
                c.Put("power_ttl",  se.m_ttl.ToString("0"));
            }

            // The effect, the stand and the bag are cleared, so later runs start clean.
            p.GetSEMan().RemoveStatusEffect(HraevengrGift.PowerName.GetStableHashCode(), true);
            PilotKit.Remove(made);
            PilotKit.ClearBag();
            yield return null;
        }

        // ------------------------------------------------------------------ the kill

        private static IEnumerator Kill(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            PilotKit.Heal(p);
            PilotKit.ClearBag();
            if (_boss == null) { c.Fail("no boss"); yield break; }

            // an oathsworn or two, so there is proof that one vanishes with its master
            _powers.ForceOath();
            yield return new WaitForSeconds(2f);
            c.Put("oathsworn_before_kill", HraevengrPowers.Standing(_boss.transform.position, 80f));

            // He is handed to the server to be killed where he lives, and what the player
            // sees is measured after that: his death effects, his body.
            Vector3 died = _boss.transform.position;
            bool onServer = PilotKit.HandToServer(_boss.gameObject);
            c.Put("killed_on_server", onServer);
            Fallen(c);
            // Up to 120 blows of 50000, one every half second, for at most a minute. His position
            // is taken before each blow, so the body is then searched for where he last stood.
            for (int i = 0; i < 120 && _boss != null && !_boss.IsDead(); i++)
            {
                died = _boss.transform.position;
                _boss.Damage(PilotKit.Hit(p, 50000f, 0f, HitData.HitType.PlayerHit));
                yield return new WaitForSeconds(0.5f);
            }
            c.Expect(_boss == null || _boss.IsDead(), "he could not be killed");

            Ragdoll body = null;
            // Looks within 30 units of that point for up to 4 seconds for a ragdoll carrying
            // HraevengrDeath.
            for (float w = 0f; w < 4f && body == null; w += 0.25f)
            {
                body = PilotKit.Near<Ragdoll>(died, 30f).FirstOrDefault(r => r.GetComponent<HraevengrDeath>() != null);
                if (body == null) yield return new WaitForSeconds(0.25f);
            }
            c.Put("corpse", body != null);
            c.Expect(body != null, "he left no body when he fell");
            if (body != null)
            {
                ZNetView bznv = body.GetComponent<ZNetView>();
                c.Put("corpse_mine", bznv != null && bznv.IsValid() && bznv.IsOwner());
                // He counts as dressed when the body has a HraevengrBody child.
                c.Put("corpse_dressed", body.transform.Find("HraevengrBody") != null);
                c.Expect(body.transform.Find("HraevengrBody") != null, "his body fell but it is not wearing his own model");

                // his own parts drawing on the body, and any of the Charred's still drawing
                int seen = 0, extra = 0;
                // Disabled, forced-off and inactive renderers are skipped. A renderer under
                // HraevengrBody or a Tag-named transform is his; anything else showing is a host
                // part and is noted by name.
                foreach (Renderer rd in body.GetComponentsInChildren<Renderer>(true))
                {
                    if (rd is ParticleSystemRenderer) continue;
                    if (!rd.enabled || rd.forceRenderingOff || !rd.gameObject.activeInHierarchy) continue;
                    bool his = false;
                    for (Transform x = rd.transform; x != null && x != body.transform; x = x.parent)
                        if (x.name == "HraevengrBody" || x.name.StartsWith(HraevengrBind.Tag, StringComparison.Ordinal)) { his = true; break; }
                    if (his) seen++;
                    else     { extra++; c.Note("Charred part showing on the body: " + rd.gameObject.name); }
                }
                c.Put("corpse_parts_shown", seen);
                c.Put("corpse_charred_parts_shown", extra);
                c.Expect(seen >= 3, "only " + seen + " of his own parts show on the body");
                c.Expect(extra == 0, extra + " of the Charred's own parts show on the body");

                // Which of his cold death effects have particles within 25 units of where he died.
                c.Put("death_fx_seen", string.Join(", ", Seen(died, Hraevengr.ColdDeath).ToArray()));

                // With no character given, Look centres on the body's average position.
                yield return Look("death_now", null, 30f, 8f, 4f, c, body.GetAverageBodyPosition());

                // The height is measured four seconds after the fall, against the ground under the
                // body. For example, a body at 33.1 over ground at 31.4 reports "1.70" and passes
                // under 2.5. Without ZoneSystem, the death height is used instead.
                yield return new WaitForSeconds(4f);
                if (body != null)
                {
                    c.Put("corpse_after_4s", true);
                    Vector3 bp = body.GetAverageBodyPosition();
                    // Measured against the ground under him, not the point he died at.
                    float low = bp.y - (ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(bp) : died.y);
                    c.Put("corpse_above_ground_m", low.ToString("0.00"));
                    c.Expect(low < 2.5f, "his body did not come down, it hangs " + low.ToString("0.0") + " m over the ground");

                    // He is looked at where he lies.
                    yield return Look("death_later", null, 30f, 8f, 4f, c, body.GetAverageBodyPosition());

                    // What a player who does not own him sees: the body is rebuilt the way
                    // another client builds it, an ownerless copy with the original taken away.
                    if (PilotKit.Remote)
                    {
                        // Only on a dedicated server is the body rebuilt as another client would
                        // see it. The body is then searched for again, because Elsewhere destroyed
                        // the one held here.
                        yield return Elsewhere(body, c);
                        // the rebuilt copy is the one looked at from here on
                        body = PilotKit.Near<Ragdoll>(died, 30f).FirstOrDefault(r => r.GetComponent<HraevengrDeath>() != null);
                    }
                }
                else c.Fail("his body was gone 4 s after he fell");
            }

            // Two seconds after, no oathsworn may stand within 120 units of where he died.
            yield return new WaitForSeconds(2f);
            c.Put("oathsworn_after_kill", HraevengrPowers.Standing(died, 120f));
            c.Expect(HraevengrPowers.Standing(died, 120f) == 0, "his oathsworn stayed after he fell");

            // the drops: trophy, mantle and silver
            List<ItemDrop.ItemData> dropped = PilotKit.Near<ItemDrop>(died, 40f)
                .Where(d => d.m_itemData != null).Select(d => d.m_itemData).ToList();
            dropped.AddRange(PilotKit.Bag.GetAllItems());
            List<string> names = dropped.Select(x => ((x.m_dropPrefab)?.name ?? x.m_shared.m_name) + "x" + x.m_stack).ToList();
            // The weight is summed over whole stacks.
            float weight = dropped.Sum(x => x.m_shared.m_weight * x.m_stack);
            c.Put("drops",  string.Join(", ", names.ToArray()));
            c.Put("weight", weight.ToString("0.0"));

            c.Expect(names.Any(n => n.StartsWith("MP_HraevengrTrophy", StringComparison.Ordinal)), "no trophy");
            c.Expect(names.Any(n => n.StartsWith("MP_CapeHraevengr",  StringComparison.Ordinal)), "no Rook Mantle");
            c.Expect(names.Any(n => n.StartsWith("Silver",            StringComparison.Ordinal)), "no silver");

            // The trophy's localized name, and whether it has an icon, are reported when it was
            // dropped.
            ItemDrop.ItemData item = dropped.FirstOrDefault(x =>
                x.m_dropPrefab != null && x.m_dropPrefab.name == "MP_HraevengrTrophy");
            if (item != null)
            {
                c.Put("trophy_name", Localization.instance.Localize(item.m_shared.m_name));
                c.Put("trophy_icon", item.m_shared.m_icons != null && item.m_shared.m_icons.Length > 0
                                     && item.m_shared.m_icons[0] != null);
            }

            // His body fades, and no second loot may fall when it does: the drops are
            // counted before the fade and again after, at the same place.
            int dropsBefore = PilotKit.Near<ItemDrop>(died, 40f).Count();
            for (float w = 0f; w < 16f && body != null; w += 0.5f)
                yield return new WaitForSeconds(0.5f);
            c.Put("corpse_gone_in_time", body == null);
            c.Expect(body == null, "his body never faded");
            yield return new WaitForSeconds(1.5f);

            int dropsAfter = PilotKit.Near<ItemDrop>(died, 40f).Count();
            c.Put("drops_before_fade", dropsBefore);
            c.Put("drops_after_fade",  dropsAfter);
            c.Expect(dropsAfter <= dropsBefore,
                "more loot fell when his body faded, " + dropsBefore + " before and " + dropsAfter + " after");

            // the trophy where it lies on the ground
            ItemDrop ground = PilotKit.Near<ItemDrop>(died, 40f)
                .FirstOrDefault(d => d.m_itemData != null && d.m_itemData.m_dropPrefab != null
                                     && d.m_itemData.m_dropPrefab.name == "MP_HraevengrTrophy");
            if (ground != null)
                yield return Look("trophy_ground", null, 0f, 2f, 1.2f, c, ground.transform.position);

            // The drops and the bag are cleared, so Stand starts with an empty bag.
            foreach (ItemDrop d in PilotKit.Near<ItemDrop>(died, 40f)) PilotKit.Remove(d.gameObject);
            PilotKit.ClearBag();
        }

        // ------------------------------------------------------------------ another player's game

        // The body is given to the server, this game's copy is dropped from the scene and
        // destroyed, and the scene is left to build it again as another client would.
        private static IEnumerator Elsewhere(Ragdoll body, TestPilot.Check c)
        {
            // Does nothing without a valid view or a server peer.
            ZNetView nv = body.GetComponent<ZNetView>();
            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (nv == null || !nv.IsValid() || server == null) yield break;

            ZDO zdo = nv.GetZDO();
            // The server is made the owner, then the view is detached from the ZDO. Through
            // Traverse, the scene's map from ZDO to view loses this entry, so the scene treats the
            // ZDO as having no object and can build one again.
            zdo.SetOwner(server.m_uid);
            nv.ResetZDO();

            Traverse.Create(ZNetScene.instance).Field("m_instances").GetValue<Dictionary<ZDO, ZNetView>>().Remove(zdo);
            UnityEngine.Object.Destroy(body.gameObject);

            // Waits up to 120 frames for the scene to build a new object for the same ZDO.
            ZNetView again = null;
            for (int f = 0; f < 120 && again == null; f++)
            {
                yield return null;
                again = ZNetScene.instance.FindInstance(zdo);
            }
            c.Put("seen_elsewhere_rebuilt", again != null);
            // Want: he is still there, able to be found, for someone with another client.
            if (!c.Expect(again != null,
                "his body did not come back when built the way another player's game builds it")) yield break;

            // The rebuilt body must not be owned here and must wear HraevengrBody.
            c.Put("seen_elsewhere_owner",  again.IsOwner());
            c.Put("seen_elsewhere_dressed", again.transform.Find("HraevengrBody") != null);
            // Want: they see him, wearing his own model.
            c.Expect(!again.IsOwner(), "the rebuilt body was still this game's own");
            c.Expect(again.transform.Find("HraevengrBody") != null,
                "a player who does not own him sees a body without his model");

            // What they see: him lying there.
            yield return new WaitForSeconds(0.5f);
            Ragdoll r = again.GetComponent<Ragdoll>();
            yield return Look("death_seen_elsewhere", null, 30f, 8f, 4f, c,
                r != null ? r.GetAverageBodyPosition() : again.transform.position);
        }

        // ------------------------------------------------------------------ what is on him

        // His death effects and his body's, read off the prefabs.
        private static void Fallen(TestPilot.Check c)
        {
            // The prefab is failed outright when its death effects cannot be read.
            GameObject prefab = PilotKit.Prefab("MP_Hraevengr");
            Character ch = prefab != null ? prefab.GetComponent<Character>() : null;
            if (ch == null || ch.m_deathEffects == null || ch.m_deathEffects.m_effectPrefabs == null)
            { c.Fail("no death effects on his prefab"); return; }

            // Only entries with a prefab are listed, by prefab name.
            List<string> on = ch.m_deathEffects.m_effectPrefabs
                .Where(e => e != null && e.m_prefab != null).Select(e => e.m_prefab.name).ToList();
            c.Put("death_effects", string.Join(", ", on.ToArray()));

            // It leaves a body of his own.
            c.Expect(on.Contains("MP_Hraevengr_ragdoll"), "his death leaves no body of his own");

            // None of the Charred's ash and fire, and his own frost or shadow burst.
            c.Expect(!on.Any(n => Array.IndexOf(Hraevengr.FireDeath, n) >= 0),
                "he still dies in the Charred's ash and fire");
            // No name from the fire list may be present, and at least one from the cold list must
            // be.
            c.Expect(on.Any(n => Array.IndexOf(Hraevengr.ColdDeath, n) >= 0),
                "no frost or shadow burst when he dies");

            // The body prefab's lifetime, item drop setting and fade effects are reported. The
            // setting must be off so loot falls only once.
            GameObject so = PilotKit.Prefab("MP_Hraevengr_ragdoll");
            Ragdoll r = so != null ? so.GetComponent<Ragdoll>() : null;
            if (r != null)
            {
                c.Put("corpse_ttl", r.m_ttl);
                c.Put("corpse_drops_items", r.m_dropItems);
                c.Put("corpse_fade", string.Join(", ",
                    r.m_removeEffect.m_effectPrefabs.Where(e => e != null && e.m_prefab != null)
                    .Select(e => e.m_prefab.name).ToArray()));
                // The loot must not fall a second time when the body vanishes.
                c.Expect(!r.m_dropItems, "his body would drop the loot a second time");
            }
        }

        // ------------------------------------------------------------------ shots

        private static List<string> Seen(Vector3 at, string[] names)
        {
            // Looks at every particle system in the scene, keeps those within 25 units, and
            // compares their root's name with "(Clone)" removed against the list. Each name is
            // listed once.
            List<string> seen = new List<string>();
            foreach (ParticleSystem ps in UnityEngine.Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None))
            {
                if (ps == null || Vector3.Distance(ps.transform.position, at) > 25f) continue;
                string pre = ps.transform.root.name.Replace("(Clone)", "");
                if (Array.IndexOf(names, pre) >= 0 && !seen.Contains(pre)) seen.Add(pre);
            }
            return seen;
        }

        // Saved with the others; a black frame is dropped.
        private static IEnumerator Look(string name, Character who, float turn, float far, float up,
                                        TestPilot.Check c, Vector3 at = default)
        {
            // With no screen, pilot or camera, Look returns at once and leaves both counters
            // untouched.
            if (BossFx.NoScreen()) yield break;
            if (TestPilot.Instance == null) yield break;
            Camera cam = GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : Camera.main;
            if (cam == null) yield break;

            // The focus is 2.4 above a character's position, or 0.6 above the given point with
            // forward as facing.
            Vector3 focus   = who != null ? who.transform.position + Vector3.up * 2.4f : at + Vector3.up * 0.6f;
            Vector3 facing  = who != null ? who.transform.forward : Vector3.forward;
            // The camera and HUD states are remembered. GameCamera is switched off so it does not
            // move the camera away.
            bool wasCam = GameCamera.instance != null && GameCamera.instance.enabled;
            if (GameCamera.instance != null) GameCamera.instance.enabled = false;
            bool hud = Hud.instance != null && Hud.instance.gameObject.activeSelf;
            Hud.instance?.gameObject.SetActive(false);
            // His forward is turned by the turn angle around the vertical, scaled by the distance
            // and raised by the height. For example, a forward of (0,0,1), turn 180, distance 10
            // and height 3 puts the camera at the focus plus (0,3,-10).
            cam.transform.position = focus + Quaternion.Euler(0f, turn, 0f) * facing * far + Vector3.up * up;
            cam.transform.LookAt(focus);

            // The placement is set again on each of four frames, so a moving target and the scene
            // have settled before the frame is taken.
            for (int f = 0; f < 4; f++)
            {
                cam.transform.position = focus + Quaternion.Euler(0f, turn, 0f) * facing * far + Vector3.up * up;
                cam.transform.LookAt(focus);
                yield return null;
            }
            yield return new WaitForEndOfFrame();
            try
            {
                // The camera draws once into a temporary 1280x720 target, and its own target is
                // put back. The pixels are then read into a texture and the target is released.
                RenderTexture rt = RenderTexture.GetTemporary(1280, 720, 24);
                RenderTexture old = cam.targetTexture;
                cam.targetTexture = rt;
                cam.Render();
                cam.targetTexture = old;
                RenderTexture.active = rt;
                Texture2D tex = new Texture2D(1280, 720, TextureFormat.RGB24, false);
                tex.ReadPixels(new Rect(0, 0, 1280, 720), 0, 0);
                tex.Apply();
                RenderTexture.active = null;
                RenderTexture.ReleaseTemporary(rt);

                // Every 37th pixel's r+g+b is summed and averaged, then divided by 765 to give 0
                // to 1. Below 0.03 the frame is black, meaning an average under 22.95 per sampled
                // pixel.
                Color32[] px = tex.GetPixels32();
                double lum = 0;
                for (int i = 0; i < px.Length; i += 37) lum += px[i].r + px[i].g + px[i].b;
                if (lum / (px.Length / 37.0) / 765.0 < 0.03) { _dark++; c.Note(name + " came out black and was dropped"); }
                else
                {
                    // Written two folders above the pilot's output folder, under
                    // shots/hraevengr-<tag>/<name>.png. A picture with the same name is
                    // overwritten.
                    string dir = Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..", "..",
                        "shots", "hraevengr-" + TestPilot.Instance.Tag));
                    Directory.CreateDirectory(dir);
                    File.WriteAllBytes(Path.Combine(dir, name + ".png"), tex.EncodeToPNG());
                    _shots++;
                }
                UnityEngine.Object.Destroy(tex);
            }
            catch (Exception e) { c.Note("shot " + name + " failed: " + e.Message); }
            if (GameCamera.instance != null) GameCamera.instance.enabled = wasCam;
            if (hud) Hud.instance?.gameObject.SetActive(true);
            yield return null;
        }

        // the marks the save had before the suite
        private static readonly List<string> MarksBefore = new List<string>();
    }
}
