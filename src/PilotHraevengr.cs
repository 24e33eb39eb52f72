/*
 * Drives a boss encounter end to end as test suites for the test pilot: it raises him, forces each
 * of his powers, lowers his health stage by stage, kills him, checks his body and drops, then
 * hangs his trophy to take his power. Summon fills the shared statics _boss, _powers and _life,
 * and every later step reads them, so the steps only make sense in the order Suite runs them, and
 * most bail out when the boss is missing. Each step receives a Check from t.Run, records values
 * with Put and pass conditions with Expect. Look takes screenshots along the way, counted in
 * _shots and _dark. KeepingMarks wraps both suites so the tester's boss marks are restored
 * afterwards.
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
    /// <summary>
    /// Test suites for the Charred Hraevengr encounter, run through the test pilot.
    /// Lives in its own file so the rest of the pilot needs nothing from it.
    /// The run only goes on when the boss is switched on in the config.
    /// </summary>
    internal static class PilotHraevengr
    {
        /// <summary>
        /// Serves three roles: the suite name and step prefix, the mark name passed to BossRewards,
        /// and part of the shots folder name.
        /// </summary>
        private const string S = "hraevengr";
        /// <summary>
        /// Set by Summon and read by every later step. These are static so they survive from one
        /// t.Run call to the next.
        /// </summary>
        private static Character _boss;
        private static HraevengrPowers _powers;
        private static HraevengrLife _life;
        /// <summary>
        /// Saved and dropped-as-black screenshot counts. Each suite resets them, and the full suite
        /// reports them in its last step.
        /// </summary>
        private static int _shots, _dark;


        /// <summary>
        /// Adds two entries, "hraevengr" for the full pass and "hraevengrshots" for summon and
        /// pictures only. Both are wrapped in KeepingMarks.
        /// </summary>
        internal static void Register()
        {
            TestPilot.Suites[S] = t => KeepingMarks(Suite(t));
            TestPilot.Suites[S + "shots"] = t => KeepingMarks(Shots(t));
        }

        /// <summary>
        /// The run leaves the tester with the marks it came with, whatever else it
        /// did to the save.
        /// </summary>
        private static IEnumerator KeepingMarks(IEnumerator run)
        {
            // MarksBefore is one static list shared by every run, so it is emptied first. It must
            // be filled before the run starts, because Switch clears the marks.
            MarksBefore.Clear();
            MarksBefore.AddRange(BossRewards.MarksOf(PilotKit.Me));
            // The wrapped run is handed on to whatever drives this coroutine. The restore below
            // only happens once control comes back here.
            yield return run;
            var p = PilotKit.Me;
            // If the player is gone by now, nothing is restored.
            if (p == null)
                yield break;
            // This only adds back marks that are missing. Marks gained during the run, such as the
            // one from the kill, are left in place.
            foreach (var n in MarksBefore)
                if (!BossRewards.HasMark(p, n))
                    BossRewards.GiveMark(p, n);
        }

        /// <summary>
        /// One pass over everything the encounter does.
        /// </summary>
        private static IEnumerator Suite(TestPilot t)
        {
            // Reset so the counts reported at the end cover only this run.
            _shots = 0; _dark = 0;
            yield return t.Run(S, "switches on", c => Switch(c));
            // Switch has already called Skip when he is off. Every later step needs him, so the
            // run ends here.
            if (!Hraevengr.On) yield break;
            yield return t.Run(S, "summon and look", c => Summon(t, c), 60f);
            // Summon leaves _boss null when he never appeared. All later steps act on him, so they
            // are not run.
            if (_boss == null) yield break;
            // The health steps go down in order, 60, 25 and 12 percent, in StageTwo, StageThree
            // and Rage. Kill must come before Stand, because Stand expects the mark the kill
            // leaves.
            yield return t.Run(S, "stage one: glaive, aura and frost nova", c => StageOne(c), 60f);
            yield return t.Run(S, "stage two: rimefall and oathsworn", c => StageTwo(c), 90f);
            yield return t.Run(S, "stage three: the hall falls", c => StageThree(c), 120f);
            yield return t.Run(S, "frame time while he fights", c => Fight(t, c), 60f);
            yield return t.Run(S, "enrage at low health", c => Rage(c), 40f);
            yield return t.Run(S, "kill, drops and trophy", c => Kill(c), 90f);
            yield return t.Run(S, "trophy on a stand gives his power", c => Stand(c), 60f);
            // Reporting only, with no Expect, so this step records the shot counts without judging
            // them.
            yield return t.Run(S, "shots taken", c => {
                c.Put("saved", _shots);
                c.Put("dropped_black", _dark);
            });
            yield return PilotLegend.ClearArea(80f);
        }

        /// <summary>
        /// Only raises him and takes the shots of him.
        /// </summary>
        private static IEnumerator Shots(TestPilot t)
        {
            // Summon itself takes the three pictures, so these two steps are all the picture-only
            // suite needs.
            _shots = 0; _dark = 0;
            yield return t.Run(S, "switches on", c => Switch(c));
            if (!Hraevengr.On) yield break;
            yield return t.Run(S, "summon and look", c => Summon(t, c), 60f);
            yield return PilotLegend.ClearArea(80f);
        }

        /// <summary>
        /// Config keys read from the "6 - World" section by Switch, each defaulting to true when it
        /// is absent.
        /// </summary>
        private static readonly string[] Switches =
        {
            "Hraevengr stages", "Hraevengr aura", "Hraevengr frost nova", "Hraevengr rimefall",
            "Hraevengr oathsworn", "Hraevengr hallfall", "Boss scaling", "Boss trophies",
            "Boss trophy powers", "Boss marks",
        };

        /// <summary>
        /// The tester's marks as they were before a run, filled and read only by KeepingMarks.
        /// </summary>
        private static readonly List<string> MarksBefore = new List<string>();

        /// <summary>
        /// Records the switches that gate his parts and whether his prefabs, items and
        /// effects are registered, then clears the tester's marks.
        /// </summary>
        private static void Switch(TestPilot.Check c)
        {
            // Recorded before the check so the report shows the value even when the step is
            // skipped.
            c.Put("boss_on", Hraevengr.On);
            if (!Hraevengr.On)
            {
                c.Skip("Hraevengr boss is off in this config; it only takes hold when the world loads, so turn it on before the run");
                return;
            }
            // Recorded only. None of these switches fails the step.
            foreach (string k in Switches)
                c.Put(k, PilotKit.Cfg("6 - World", k, true));
            // These presence values are recorded first. The Expects below then require four of
            // them; cape_item and mark_effect are recorded but never required.
            c.Put("prefab", PilotKit.Prefab("MP_Hraevengr") != null);
            c.Put("ring_item", ObjectDB.instance.GetItemPrefab("MP_UnpaidRing") != null);
            c.Put("trophy_item", ObjectDB.instance.GetItemPrefab("MP_HraevengrTrophy") != null);
            c.Put("cape_item", ObjectDB.instance.GetItemPrefab("MP_CapeHraevengr") != null);
            c.Put("guardian_power", ObjectDB.instance.GetStatusEffect(
                HraevengrGift.PowerName.GetStableHashCode()) != null);
            c.Put("mark_effect", ObjectDB.instance.GetStatusEffect(
                "MP_BossMarks".GetStableHashCode()) != null);
            // Read before ClearMarks, so the report shows whether an earlier kill had already
            // marked this character. Clearing means the mark Stand looks for must come from this
            // run's kill.
            c.Put("mark_before", BossRewards.HasMark(PilotKit.Me, S));
            BossRewards.ClearMarks(PilotKit.Me);
            c.Expect(ObjectDB.instance.GetStatusEffect(
                HraevengrGift.PowerName.GetStableHashCode()) != null, "no GP_Hraevengr in ObjectDB");
            c.Expect(PilotKit.Prefab("MP_Hraevengr") != null, "MP_Hraevengr is not in ZNetScene");
            c.Expect(ObjectDB.instance.GetItemPrefab("MP_UnpaidRing") != null, "no Unpaid Ring item");
            c.Expect(ObjectDB.instance.GetItemPrefab("MP_HraevengrTrophy") != null, "no trophy item");
        }

        /// <summary>
        /// Raises him where the tester stands, checks who made and owns him, what of his
        /// body shows, and takes the first shots of him.
        /// </summary>
        private static IEnumerator Summon(TestPilot t, TestPilot.Check c)
        {
            // Trees and non-character destructibles within 35 m are removed so the pictures have a
            // clear view. Destructibles that carry a Character are kept.
            var p = PilotKit.Me;
            PilotKit.ClearBag();
            PilotKit.Heal(p);
            _boss = null;
            int cut = 0;
            foreach (var tr in PilotKit.Near<TreeBase>(p.transform.position, 35f))
            { PilotKit.Remove(tr.gameObject); cut++; }
            foreach (var d in PilotKit.Near<Destructible>(p.transform.position, 35f))
                if (d.GetComponent<Character>() == null)
                { PilotKit.Remove(d.gameObject); cut++; }
            c.Put("cleared_for_the_view", cut);
            yield return new WaitForSeconds(0.5f);

            // Two ways to raise him. When remote, a routed message asks the server; otherwise
            // PilotLegend.Ask is used in this game.
            bool remote = PilotKit.Remote;
            c.Put("remote", remote);
            if (remote)
            {
                // A world key is set and given 2 s to settle. The check then reads it back through
                // BossTales.Fallen, before the server is asked.
                ZoneSystem.instance.SetGlobalKey("defeated_dragon");
                yield return new WaitForSeconds(2f);
                c.Put("moder_fallen", BossTales.Fallen("defeated_dragon"));

                // The package carries one position, 14 m in front of the tester, to the server
                // peer.
                var pk = new ZPackage();
                pk.Write(p.transform.position + p.transform.forward * 14f);
                ZRoutedRpc.instance.InvokeRoutedRPC(ZNet.instance.GetServerPeer().m_uid,
                    "CysaRa_HraevengrSummon", new object[] { pk });
                c.Put("summon", "asked the server through the altar message");
            }
            else c.Put("summon", PilotLegend.Ask(S));

            // Polls every 0.5 s for up to 40 s, that is 80 looks within 120 m of the tester. It
            // stops as soon as he is found.
            for (float w = 0f; w < 40f && _boss == null; w += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
                _boss = PilotLegend.FindNear("MP_Hraevengr", p.transform.position, 120f);
            }
            // Expect's result is used to stop the step, since everything after this needs him.
            if (!c.Expect(_boss != null, "he never appeared"))
                yield break;
            var zv = _boss.GetComponent<ZNetView>();
            var zdo = zv != null && zv.IsValid() ? zv.GetZDO() : null;
            if (zdo != null)
            {
                // A ZDO's uid carries the id of the session that created it. A UserID different
                // from this session's therefore means another peer made him.
                c.Put("made_by_server", zdo.m_uid.UserID != ZDOMan.GetSessionID());
                c.Put("owner_is_me", zdo.GetOwner() == ZDOMan.GetSessionID());
                // Only true in the remote case. In a local game it is always recorded as false.
                c.Put("owner_is_server", remote && zdo.GetOwner() == ZNet.instance.GetServerPeer().m_uid);
                c.Put("boss_raised_key", zdo.GetBool("MP_BossRaised", false));
                if (remote)
                    c.Expect(zdo.m_uid.UserID != ZDOMan.GetSessionID(), "on a dedicated server he was made by this client, not the server");
            }

            // Ownership is claimed here so that the later steps, which set his health and force
            // his powers from this game, act on a copy this game owns.
            Own(c);
            _powers = _boss.GetComponent<HraevengrPowers>();
            _life = _boss.GetComponent<HraevengrLife>();
            // Waits 2 s before reading his health and his bind state.
            yield return new WaitForSeconds(2f);
            c.Put("health", _boss.GetMaxHealth());
            c.Put("scale", _boss.transform.localScale.x);
            c.Put("bound", _life != null && _life.Bound);
            c.Put("winged", _life != null && _life.Winged);
            c.Expect(_life != null && _life.Bound, "his model did not take the Charred's bones");
            c.Expect(_life != null && _life.Winged, "his wings are not on");

            // Particle renderers are skipped. His own parts count as shown only when enabled and
            // not forced off, while magenta counts his parts on Unity's error shader whether shown
            // or not. Parts not his are counted as host parts only when visible and outside
            // HraevengrBody. When there is no HraevengrBody child, the test falls back to his
            // root, under which every renderer sits, so nothing counts as a host part then.
            int ours = 0, ash = 0, hosts = 0;
            foreach (var r in _boss.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                if (Ours(r.transform))
                {
                    if (!r.forceRenderingOff && r.enabled) ours++;
                    if (r.sharedMaterial != null && r.sharedMaterial.shader != null
                        && r.sharedMaterial.shader.name == "Hidden/InternalErrorShader") ash++;
                }
                else if (!r.forceRenderingOff && r.enabled && r.gameObject.activeInHierarchy
                         && !r.transform.IsChildOf(_boss.transform.Find("HraevengrBody") ?? _boss.transform))
                {
                    /* The Charred's own body is showing under his. */
                    hosts++;
                    c.Note("host part showing: " + r.gameObject.name + " under "
                        + (r.transform.parent != null ? r.transform.parent.name : "root"));
                }
            }
            c.Put("our_renderers_shown", ours);
            c.Put("magenta", ash);
            c.Put("host_renderers_left_showing", hosts);
            // At least three of his own tagged parts must be drawing.
            c.Expect(ours >= 3, "only " + ours + " of his own parts show");
            c.Expect(ash == 0, ash + " part(s) draw magenta");
            c.Expect(hosts == 0, hosts + " of the Charred's own parts still show");

            // The highest top of his tagged skinned meshes, measured above his root position. It
            // stays 0 when none are found.
            float top = 0f;
            foreach (var r in _boss.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (r.gameObject.name.StartsWith(HraevengrBind.Tag, StringComparison.Ordinal))
                    top = Mathf.Max(top, r.bounds.max.y - _boss.transform.position.y);
            c.Put("standing_height", top.ToString("0.00"));

            /* Right after he is raised, from in front, from off to one side and from
             * behind. */
            yield return Look("summon", _boss, 0f, 11f, 2.5f, c);
            yield return Look("summon_side", _boss, 120f, 10f, 2.5f, c);
            // 180 degrees turns the offset to behind him, here 10 m back and 3 m over the focus
            // point.
            yield return Look("summon_back", _boss, 180f, 10f, 3f, c);
        }

        /// <summary>
        /// Whether a thing belongs to his body rather than to the Charred's left behind.
        /// </summary>
        private static bool Ours(Transform t)
        {
            // Walks from t up through its parents, stopping before his root, so his root's own
            // name never counts. A transform outside his hierarchy walks all the way to the scene
            // root and returns false unless some tagged ancestor is met.
            for (var q = t; q != null && q != _boss.transform; q = q.parent)
                if (q.name.StartsWith(HraevengrBind.Tag, StringComparison.Ordinal))
                    return true;
            return false;
        }

        /// <summary>
        /// Records whether this game already owned him, then claims ownership if not. Nothing
        /// happens when his view is missing or invalid.
        /// </summary>
        private static void Own(TestPilot.Check c)
        {
            var zv = _boss != null ? _boss.GetComponent<ZNetView>() : null;
            if (zv == null || !zv.IsValid())
                return;
            c.Put("owned_here_before", zv.IsOwner());
            if (!zv.IsOwner())
                zv.ClaimOwnership();
        }

        // ---------------------------------------------------------------- stage one

        /// <summary>
        /// Stands the tester in his aura until it chills, then forces the nova,
        /// counting what they do.
        /// </summary>
        private static IEnumerator StageOne(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            PilotKit.Heal(p);
            if (_boss == null || _powers == null)
            {
                c.Fail("no boss");
                yield break;
            }

            // Places the tester 4 m in front of him. The loop re-places them every 0.25 s for up
            // to 6 s, 24 tries, because he can move or turn while the aura works.
            p.transform.position = _boss.transform.position + _boss.transform.forward * 4f + Vector3.up * 0.5f;
            for (float w = 0f; w < 6f && !HraevengrPowers.Chilled(p); w += 0.25f)
            {
                p.transform.position = _boss.transform.position + _boss.transform.forward * 4f + Vector3.up * 0.5f;
                yield return new WaitForSeconds(0.25f);
            }
            c.Put("gap", Utils.DistanceXZ(p.transform.position, _boss.transform.position).ToString("0.0"));
            c.Put("phase", _powers.Phase);
            c.Put("chilled", HraevengrPowers.Chilled(p));
            c.Expect(HraevengrPowers.Chilled(p), "standing next to him, his aura did not chill you");

            // Health and nova count are taken before forcing, so the loss and the number of landed
            // novas are measured as differences.
            float before = p.GetHealth();
            int novas = _powers.Novas;
            _powers.ForceNova();
            // After 0.6 s the nova should be winding up, and its ground rings should be counted in
            // MarksShown.
            yield return new WaitForSeconds(0.6f);
            c.Put("marks_during_nova", HraevengrPowers.MarksShown);
            c.Expect(HraevengrPowers.MarksShown > 0, "no ring on the ground before the nova");
            yield return Look("nova_windup", _boss, 40f, 13f, 6f, c);
            // The wait before the count follows the Look call, which itself spends a dozen or more
            // frames, so the nova has that long plus 2.2 s to land.
            yield return new WaitForSeconds(2.2f);
            c.Put("novas", _powers.Novas - novas);
            c.Put("health_lost", (before - p.GetHealth()).ToString("0"));
            c.Expect(_powers.Novas > novas, "the frost nova never landed");
            PilotKit.Heal(p);
            yield return new WaitForSeconds(4f);
            // Struck is a running total of his hits, recorded after another 4 s for the report
            // only.
            c.Put("struck_total", _powers.Struck);
            PilotKit.Heal(p);
        }

        /// <summary>
        /// Sets his health to a share of his own bar and waits for the phase the
        /// change carries.
        /// </summary>
        private static IEnumerator Drive(TestPilot.Check c, float share, int want)
        {
            if (_boss == null) yield break;
            Own(c);
            // Health is set straight to a share of his maximum. Then it waits up to 6 s in 0.25 s
            // steps for the phase to reach want. For share 0.6 the record key is "phase_after_60".
            _boss.SetHealth(_boss.GetMaxHealth() * share);
            // The loop ends early once the phase is at or above want. A phase that already reached
            // want passes at once.
            for (float w = 0f; w < 6f && _powers.Phase < want; w += 0.25f)
                yield return new WaitForSeconds(0.25f);
            c.Put("phase_after_" + Mathf.RoundToInt(share * 100f), _powers.Phase);
            c.Expect(_powers.Phase >= want, "at " + Mathf.RoundToInt(share * 100f)
                + " percent he is still at stage " + _powers.Phase);
        }

        // ---------------------------------------------------------------- stage two

        /// <summary>
        /// Sets his health low enough for stage two, stands the tester off, then calls the
        /// rimefall and the oathsworn.
        /// </summary>
        private static IEnumerator StageTwo(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            PilotKit.Heal(p);
            yield return Drive(c, 0.6f, 2);
            yield return new WaitForSeconds(1f);
            /* Stood clear, so the rimefall is measured on its own and not the aura. */
            p.transform.position = _boss.transform.position + _boss.transform.forward * 12f
                + Vector3.up * 0.5f;
            yield return new WaitForSeconds(1f);

            int rimes = _powers.Rimes;
            _powers.ForceRime();
            yield return new WaitForSeconds(0.5f);
            c.Put("marks_during_rime", HraevengrPowers.MarksShown);
            // Framed on the tester rather than on him, 9 m off and 6 m up.
            yield return Look("rimefall_windup", p, 30f, 9f, 6f, c);
            yield return new WaitForSeconds(2.6f);
            c.Put("rimes", _powers.Rimes - rimes);
            c.Expect(_powers.Rimes > rimes, "no rimefall shard landed");
            PilotKit.Heal(p);

            // The oathsworn are judged both by his Raised counter and by a live count within 60 m.
            // Both must be above zero.
            int raised = _powers.Raised;
            _powers.ForceOath();
            yield return new WaitForSeconds(3f);
            int sworn = HraevengrPowers.Standing(_boss.transform.position, 60f);
            c.Put("oathsworn_raised", _powers.Raised - raised);
            c.Put("oathsworn_standing", sworn);
            c.Expect(_powers.Raised > raised && sworn > 0, "no oathsworn came");
            yield return Look("oathsworn", _boss, 70f, 16f, 5f, c);

            // Records the display name of each oathsworn prefab found. A second character of the
            // same prefab overwrites the first under the same key.
            foreach (var ch in Character.GetAllCharacters().ToList())
            {
                var nm = ch != null ? Utils.GetPrefabName(ch.gameObject) : "";
                if (nm == "MP_Hraevengr_Oathbound" || nm == "MP_Hraevengr_Rook")
                    c.Put("oath_name_" + nm, ch.m_name);
            }
            // The oathsworn are removed within 80 m so they do not linger into the next step.
            HraevengrPowers.Dismiss(_boss.transform.position, 80f, true);
            PilotKit.Heal(p);
        }

        // ---------------------------------------------------------------- stage three

        /// <summary>
        /// Stage three: the hallfall winds up, the tester stands in a lit circle while it
        /// falls, he is checked for being spent, and then the hall falls again with the
        /// tester stood in the open.
        /// </summary>
        private static IEnumerator StageThree(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            PilotKit.Heal(p);
            yield return Drive(c, 0.25f, 3);
            // Entering stage three can start a hallfall by itself. When one is winding, another 6
            // s lets it finish before one is forced.
            yield return new WaitForSeconds(5f);
            if (_powers.Winding)
            {
                // It began on entering stage three, which is the intended opener.
                c.Note("a hallfall started by itself on entering stage three");
                yield return new WaitForSeconds(6f);
            }
            PilotKit.Heal(p);

            int halls = _powers.Halls;
            _powers.ForceHall();
            yield return new WaitForSeconds(0.4f);
            // The lit safe spots are copied while the wind-up is on, since the test reads them
            // again later in this hallfall.
            var safe = _powers.Safe.ToList();
            c.Put("winding", _powers.Winding);
            c.Put("safe_spots", safe.Count);
            c.Put("marks_during_hall", HraevengrPowers.MarksShown);
            c.Put("fold_during_hall", _life != null ? _life.Fold.ToString("0") : "?");
            c.Expect(_powers.Winding, "the hallfall did not start");
            c.Expect(safe.Count > 0, "no lit place to stand in");
            // The ground must show at least three marks for the hall.
            c.Expect(HraevengrPowers.MarksShown >= 3, "the hall is not marked on the ground");

            /* Stood in a lit circle for the wind-up. */
            if (safe.Count > 0)
                p.transform.position = safe[0] + Vector3.up * 0.4f;
            // A wide view from 30 m out and 16 m up, so the lit circles show.
            yield return Look("hallfall_windup", _boss, 20f, 30f, 16f, c);
            yield return new WaitForSeconds(1.2f);
            c.Put("wings_spread", _life != null ? _life.Fold.ToString("0") : "?");
            // Fold under 30 counts as spread. The check passes when there is no HraevengrLife.
            c.Expect(_life == null || _life.Fold < 30f, "his wings did not spread for the hallfall");

            float safeBefore = p.GetHealth();
            int struckBefore = _powers.Struck;
            /* Held in the circle while it falls. */
            for (float w = 0f; w < 6f && _powers.Halls == halls; w += 0.25f)
            {
                if (safe.Count > 0)
                    p.transform.position = safe[0] + Vector3.up * 0.2f;
                yield return new WaitForSeconds(0.25f);
            }
            int hallStruck = _powers.Struck - struckBefore;
            c.Put("struck_by_first_hall", hallStruck);
            c.Expect(_powers.Halls > halls, "the hall never fell");
            c.Put("spent_after_hall", _powers.IsSpent);
            c.Put("wings_droop", _life != null && _life.Drooping);
            // After the hall lands he must be in his spent state.
            c.Expect(_powers.IsSpent, "he was not spent after the hall fell");

            /* Measured on the boss's health, once while he is spent and once straight
             * after he is not. */
            float spentBefore = _boss.GetHealth();
            _boss.Damage(PilotKit.Hit(p, 300f, 0f, HitData.HitType.PlayerHit));
            yield return new WaitForSeconds(0.4f);
            float spentLoss = spentBefore - _boss.GetHealth();
            c.Put("loss_while_spent", spentLoss.ToString("0"));
            for (float w = 0f; w < 8f && _powers.IsSpent; w += 0.25f)
                yield return new WaitForSeconds(0.25f);
            c.Put("spent_ended", !_powers.IsSpent);
            float plainBefore = _boss.GetHealth();
            _boss.Damage(PilotKit.Hit(p, 300f, 0f, HitData.HitType.PlayerHit));
            yield return new WaitForSeconds(0.4f);
            float plain = plainBefore - _boss.GetHealth();
            c.Put("loss_after_spent", plain.ToString("0"));
            c.Expect(plain > 0f && spentLoss > plain * 1.3f,
                "a blow while he was spent did " + spentLoss.ToString("0")
                + " against " + plain.ToString("0") + " after");

            PilotKit.Heal(p);
            yield return new WaitForSeconds(0.5f);
            yield return Look("hallfall_land", _boss, 20f, 28f, 14f, c);
            // Recorded only. The heal just above happens before this reading.
            float lightBefore = safeBefore - p.GetHealth();
            c.Put("lost_in_the_light", lightBefore.ToString("0"));
            // In practice this passes only when the first hall struck the tester zero times while
            // they stood in the light.
            c.Expect(_powers.Struck >= struckBefore && hallStruck == 0,
                "standing in a lit circle the hall still struck " + hallStruck + " time(s)");
            PilotKit.Heal(p);
            yield return new WaitForSeconds(2f);

            /* The same again stood anywhere but in a circle. */
            halls = _powers.Halls;
            _powers.ForceHall();
            yield return new WaitForSeconds(0.3f);
            safe = _powers.Safe.ToList();
            var open = _boss.transform.position + _boss.transform.forward * 6f;
            foreach (var s in safe)
                if (Utils.DistanceXZ(open, s) < 5f)
                    open = _boss.transform.position - _boss.transform.forward * 6f;
            int struck = _powers.Struck;
            for (float w = 0f; w < 6f && _powers.Halls == halls; w += 0.25f)
            {
                p.transform.position = open + Vector3.up * 0.2f;
                yield return new WaitForSeconds(0.25f);
            }
            c.Put("struck_outside_light", _powers.Struck - struck);
            // At least one strike must land while the tester stands outside the light.
            c.Expect(_powers.Struck > struck, "standing in the open, the hall did not hit");
            PilotKit.Heal(p);
            yield return new WaitForSeconds(1f);
        }

        /// <summary>
        /// Measures the frames while his patterns land around the tester, counting the
        /// patterns and the hits. God mode is on during it, and the Oathsworn are cleared
        /// at the end.
        /// </summary>
        private static IEnumerator Fight(TestPilot t, TestPilot.Check c)
        {
            var p = PilotKit.Me;
            if (_boss == null) { c.Fail("no boss"); yield break; }
            PilotKit.Heal(p);
            // The previous god-mode state is kept and restored at the end, so the 15 s window
            // cannot kill the tester.
            bool god = p.InGodMode();
            p.SetGodMode(true);

            p.transform.position = _boss.transform.position + _boss.transform.forward * 7f
                + Vector3.up * 0.5f;

            // Oathsworn are called up first so the frame timing includes them. No other power is
            // forced, so the window counts only what he does by himself.
            _powers.ForceOath();
            yield return new WaitForSeconds(2f);
            int novas = _powers.Novas, rimes = _powers.Rimes, halls = _powers.Halls,
                struck = _powers.Struck;
            // The counters are snapshot just before the 15 s measurement, so each value recorded
            // below is what happened inside that window.
            yield return PilotMore.Measure(t, c, 15f, null);
            c.Put("novas_in_window", _powers.Novas - novas);
            c.Put("rimes_in_window", _powers.Rimes - rimes);
            c.Put("halls_in_window", _powers.Halls - halls);
            c.Put("struck_in_window", _powers.Struck - struck);
            c.Put("oathsworn_standing", HraevengrPowers.Standing(_boss.transform.position, 60f));
            c.Put("marks_shown", HraevengrPowers.MarksShown);
            p.SetGodMode(god);
            HraevengrPowers.Dismiss(_boss.transform.position, 80f, true);
            PilotKit.Heal(p);
        }

        // ---------------------------------------------------------------- stage four

        /// <summary>
        /// Drops his health low and checks that he enrages and runs faster.
        /// </summary>
        private static IEnumerator Rage(TestPilot.Check c)
        {
            PilotKit.Heal(PilotKit.Me);
            if (_boss == null) { c.Fail("no boss"); yield break; }
            // His run speed is taken before his health is dropped, so the rise can be compared.
            float run = _boss.m_runSpeed;
            // 12 percent of his bar. The phase wanted stays 3; enrage is read separately from
            // Raging.
            yield return Drive(c, 0.12f, 3);
            for (float w = 0f; w < 5f && !_powers.Raging; w += 0.25f)
                yield return new WaitForSeconds(0.25f);
            c.Put("raging", _powers.Raging);
            c.Put("run_before", run.ToString("0.0"));
            c.Put("run_after", _boss.m_runSpeed.ToString("0.0"));
            c.Put("glow_raging", _life != null && _life.Raging);
            c.Expect(_powers.Raging, "under 15 percent he did not enrage");
            // Passes on a rise of more than 0.1, or when he is spent at the time.
            c.Expect(_boss.m_runSpeed > run + 0.1f || _powers.IsSpent, "his run speed did not go up when he enraged");
            yield return new WaitForSeconds(1f);
        }

        /// <summary>
        /// Hangs his trophy on an item stand, takes the power it gives, uses it once and
        /// takes it off again.
        /// </summary>
        private static IEnumerator Stand(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            PilotKit.Heal(p);
            PilotKit.ClearBag();
            // The guardian power is emptied first, so a matching name later can only have come
            // from the stand.
            p.SetGuardianPower("");
            c.Put("power_before", p.GetGuardianPowerName());
            // Switch cleared the marks, so this mark has to come from the kill in this run.
            c.Put("marked_after_kill", BossRewards.HasMark(p, S));
            c.Expect(BossRewards.HasMark(p, S), "killing him left no mark on this character");
            p.GetMaxStamina();
            yield return new WaitForSeconds(1.5f);
            c.Put("mark_effect_on", p.GetSEMan().HaveStatusEffect("MP_BossMarks".GetStableHashCode()));
            float maxStamina = p.GetMaxStamina();
            c.Put("max_stamina", maxStamina.ToString("0"));

            // An item stand is put down 2.5 m ahead of the tester. The step stops if none can be
            // made.
            Vector3 at = PilotKit.Ahead(2.5f, 0f);
            var made = PilotKit.Spawn("itemstandh", at, 1);
            var stand = made != null ? made.GetComponentInChildren<ItemStand>() : null;
            if (!c.Expect(stand != null, "no item stand could be put down"))
                yield break;
            var piece = made.GetComponent<Piece>();
            // The stand is recorded as built by this player.
            if (piece != null)
                piece.SetCreator(p.GetPlayerID(), UserInfo.GetLocalUser().UserId);

            var trophy = PilotKit.Give("MP_HraevengrTrophy", 1, 1);
            c.Expect(trophy != null, "no trophy to hang");
            yield return new WaitForSeconds(0.5f);
            // The trophy is hung, then the test waits up to 4 s for the stand to show it attached.
            bool used = stand.UseItem(p, trophy);
            for (float w = 0f; w < 4f && !stand.HaveAttachment(); w += 0.25f)
                yield return new WaitForSeconds(0.25f);
            c.Put("used", used);
            c.Put("hung", stand.HaveAttachment());
            c.Expect(stand.HaveAttachment(), "the trophy would not hang on the stand");

            string hover = ForsakenStands.HoverLine(stand);
            c.Put("hover", PilotKit.Plain(hover));
            // The stand's hover line must mention something about his power.
            c.Expect(hover.Length > 0, "the stand says nothing about his power");

            bool told = ForsakenStands.Use(stand, p);
            c.Put("use_answered", told);
            // ForsakenStands.Use should hand over the power. This polls up to 6 s for the player's
            // guardian power name to match.
            for (float w = 0f; w < 6f && p.GetGuardianPowerName() != HraevengrGift.PowerName; w += 0.25f)
                yield return new WaitForSeconds(0.25f);
            string power = p.GetGuardianPowerName();
            c.Put("power_held", power);
            c.Expect(power == HraevengrGift.PowerName, "the stand did not hand over his power");

            /* Used once, to prove the power really does something, and then taken off
             * again so the run leaves the tester as it found him. */
            AccessTools.Field(typeof(Player), "m_guardianPowerCooldown").SetValue(p, 0f);
            p.StartGuardianPower();
            // The power's status effect is looked up by the stable hash of its name, for up to 6
            // s.
            for (float w = 0f; w < 6f && !p.GetSEMan().HaveStatusEffect(HraevengrGift.PowerName.GetStableHashCode()); w += 0.25f)
                yield return new WaitForSeconds(0.25f);
            bool active = p.GetSEMan().HaveStatusEffect(HraevengrGift.PowerName.GetStableHashCode());
            c.Put("power_active", active);
            c.Expect(active, "his power did not take hold when used");
            var se = p.GetSEMan().GetStatusEffect(HraevengrGift.PowerName.GetStableHashCode());
            if (se != null)
            {
                c.Put("power_name", Localization.instance.Localize(se.m_name));
                c.Put("power_ttl", se.m_ttl.ToString("0"));
            }
            // The effect is removed again, the stand is taken away and the bag is emptied.
            p.GetSEMan().RemoveStatusEffect(HraevengrGift.PowerName.GetStableHashCode(), true);
            PilotKit.Remove(made);
            PilotKit.ClearBag();
            yield return null;
        }

        /// <summary>
        /// Hands him to the server and kills him, then checks his death effects, his
        /// body, what he dropped and that his body fades without dropping more.
        /// </summary>
        private static IEnumerator Kill(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            PilotKit.Heal(p);
            PilotKit.ClearBag();
            if (_boss == null) { c.Fail("no boss"); yield break; }
            // Oathsworn are raised before the kill, so the test can check later that they go when
            // he falls.
            _powers.ForceOath();
            yield return new WaitForSeconds(2f);
            c.Put("oathsworn_before_kill", HraevengrPowers.Standing(_boss.transform.position, 80f));

            // Updated on every blow, so it holds where he last stood, which is where the body and
            // drops are looked for.
            Vector3 died = _boss.transform.position;
            bool onServer = PilotKit.HandToServer(_boss.gameObject);
            c.Put("killed_on_server", onServer);
            // The prefab checks run before he dies, so they do not depend on the kill succeeding.
            Fallen(c);
            // Up to 120 blows of 50000, 0.5 s apart, about 60 s in all. Unity's null test is also
            // true once his object is destroyed, which ends the loop.
            for (int i = 0; i < 120 && _boss != null && !_boss.IsDead(); i++)
            {
                died = _boss.transform.position;
                _boss.Damage(PilotKit.Hit(p, 50000f, 0f, HitData.HitType.PlayerHit));
                yield return new WaitForSeconds(0.5f);
            }
            c.Expect(_boss == null || _boss.IsDead(), "he could not be killed");

            // Looks for a ragdoll within 30 m that carries HraevengrDeath, for up to 4 s.
            Ragdoll body = null;
            for (float w = 0f; w < 4f && body == null; w += 0.25f)
            {
                body = PilotKit.Near<Ragdoll>(died, 30f)
                    .FirstOrDefault(r => r.GetComponent<HraevengrDeath>() != null);
                if (body == null)
                    yield return new WaitForSeconds(0.25f);
            }
            c.Put("corpse", body != null);
            c.Expect(body != null, "he left no body when he fell");
            if (body != null)
            {
                var nv = body.GetComponent<ZNetView>();
                c.Put("corpse_mine", nv != null && nv.IsValid() && nv.IsOwner());
                c.Put("corpse_dressed", body.transform.Find("HraevengrBody") != null);
                c.Expect(body.transform.Find("HraevengrBody") != null, "his body fell but it is not wearing his own model");
                // Like the check in Summon, except that here HraevengrBody itself also counts as
                // his. Every other visible renderer is a stray Charred part and is noted by name.
                int partsSeen = 0, stray = 0;
                foreach (var r in body.GetComponentsInChildren<Renderer>(true))
                {
                    if (r is ParticleSystemRenderer || !r.enabled || r.forceRenderingOff
                        || !r.gameObject.activeInHierarchy)
                        continue;
                    bool ours = false;
                    for (var q = r.transform; q != null && q != body.transform; q = q.parent)
                        if (q.name == "HraevengrBody" || q.name.StartsWith(HraevengrBind.Tag, StringComparison.Ordinal))
                        { ours = true; break; }
                    if (ours) partsSeen++;
                    else { stray++; c.Note("Charred part showing on the body: " + r.gameObject.name); }
                }
                c.Put("corpse_parts_shown", partsSeen);
                c.Put("corpse_charred_parts_shown", stray);
                c.Expect(partsSeen >= 3, "only " + partsSeen + " of his own parts show on the body");
                c.Expect(stray == 0, stray + " of the Charred's own parts show on the body");

                // Death effects named in ColdDeath and found within 25 m are listed. This is
                // recorded only.
                c.Put("death_fx_seen", string.Join(", ", Seen(died, Hraevengr.ColdDeath).ToArray()));
                yield return Look("death_now", null, 30f, 8f, 4f, c, body.GetAverageBodyPosition());

                yield return new WaitForSeconds(4f);
                // Unity's null test turns true once the body is destroyed, so this tells whether
                // it lasted 4 s.
                if (body != null)
                {
                    c.Put("corpse_after_4s", true);
                    Vector3 mid = body.GetAverageBodyPosition();
                    // Height of the body's middle over the ground. When there is no ZoneSystem,
                    // the height where he died is used instead. It must be under 2.5 m.
                    float above = mid.y - (ZoneSystem.instance != null
                        ? ZoneSystem.instance.GetGroundHeight(mid) : died.y);
                    c.Put("corpse_above_ground_m", above.ToString("0.00"));
                    c.Expect(above < 2.5f, "his body did not come down, it hangs "
                        + above.ToString("0.0") + " m over the ground");
                    yield return Look("death_later", null, 30f, 8f, 4f, c, body.GetAverageBodyPosition());
                    // When remote, Elsewhere destroys this body and waits for a rebuilt one, so it
                    // is looked up again.
                    if (PilotKit.Remote)
                    {
                        yield return Elsewhere(body, c);
                        body = PilotKit.Near<Ragdoll>(died, 30f)
                            .FirstOrDefault(r => r.GetComponent<HraevengrDeath>() != null);
                    }
                }
                else c.Fail("his body was gone 4 s after he fell");
            }
            yield return new WaitForSeconds(2f);
            c.Put("oathsworn_after_kill", HraevengrPowers.Standing(died, 120f));
            // None of his oathsworn may remain within 120 m of where he fell.
            c.Expect(HraevengrPowers.Standing(died, 120f) == 0, "his oathsworn stayed after he fell");

            /* What lies on the ground near him plus what is in the bag. */
            var dropped = PilotKit.Near<ItemDrop>(died, 40f)
                .Where(d => d.m_itemData != null)
                .Select(d => d.m_itemData)
                .ToList();
            dropped.AddRange(PilotKit.Bag.GetAllItems());
            var items = dropped.Select(d => (d.m_dropPrefab?.name ?? d.m_shared.m_name) + "x" + d.m_stack).ToList();
            float weight = dropped.Sum(d => d.m_shared.m_weight * d.m_stack);
            c.Put("drops", string.Join(", ", items.ToArray()));
            c.Put("weight", weight.ToString("0.0"));
            c.Expect(items.Any(d => d.StartsWith("MP_HraevengrTrophy", StringComparison.Ordinal)), "no trophy");
            c.Expect(items.Any(d => d.StartsWith("MP_CapeHraevengr", StringComparison.Ordinal)), "no Rook Mantle");
            // Any item whose name begins with "Silver" satisfies this.
            c.Expect(items.Any(d => d.StartsWith("Silver", StringComparison.Ordinal)), "no silver");

            var trophyDrop = dropped.FirstOrDefault(d =>
                d.m_dropPrefab != null && d.m_dropPrefab.name == "MP_HraevengrTrophy");
            if (trophyDrop != null)
            {
                c.Put("trophy_name", Localization.instance.Localize(trophyDrop.m_shared.m_name));
                c.Put("trophy_icon", trophyDrop.m_shared.m_icons != null && trophyDrop.m_shared.m_icons.Length > 0
                    && trophyDrop.m_shared.m_icons[0] != null);
            }

            /* The body is given time to fade, and the fade must not drop the loot a
             * second time. */
            int dropsBefore = PilotKit.Near<ItemDrop>(died, 40f).Count();
            for (float w = 0f; w < 16f && body != null; w += 0.5f)
                yield return new WaitForSeconds(0.5f);
            c.Put("corpse_gone_in_time", body == null);
            c.Expect(body == null, "his body never faded");

            yield return new WaitForSeconds(1.5f);
            int after = PilotKit.Near<ItemDrop>(died, 40f).Count();
            c.Put("drops_before_fade", dropsBefore);
            c.Put("drops_after_fade", after);
            // The count may stay the same or fall. Any rise means the fade dropped loot again.
            c.Expect(after <= dropsBefore, "more loot fell when his body faded, " + dropsBefore
                + " before and " + after + " after");

            var shown = PilotKit.Near<ItemDrop>(died, 40f)
                .FirstOrDefault(d => d.m_itemData != null && d.m_itemData.m_dropPrefab != null
                    && d.m_itemData.m_dropPrefab.name == "MP_HraevengrTrophy");
            if (shown != null)
                yield return Look("trophy_ground", null, 0f, 2f, 1.2f, c, shown.transform.position);

            // Every item within 40 m is removed and the bag is emptied as cleanup.
            foreach (var d in PilotKit.Near<ItemDrop>(died, 40f))
                PilotKit.Remove(d.gameObject);
            PilotKit.ClearBag();
        }

        /// <summary>
        /// Hands his body's record to the server, drops the local copy and waits for the
        /// body to be built again from the record, the way another player's game builds
        /// it, then checks it is not this game's own and still wears his model.
        /// </summary>
        private static IEnumerator Elsewhere(Ragdoll body, TestPilot.Check c)
        {
            var bz = body.GetComponent<ZNetView>();
            var server = ZNet.instance.GetServerPeer();
            if (bz == null || !bz.IsValid() || server == null)
                yield break;

            // The record is kept in zdo first, because it is still needed after the view lets go
            // of it. Ownership passes to the server before the local copy is dropped.
            var zdo = bz.GetZDO();
            zdo.SetOwner(server.m_uid);
            bz.ResetZDO();
            // The entry is removed from ZNetScene's private instance table so the scene treats the
            // record as having no object. The local body is then destroyed.
            Traverse.Create(ZNetScene.instance).Field("m_instances")
                .GetValue<Dictionary<ZDO, ZNetView>>().Remove(zdo);
            UnityEngine.Object.Destroy(body.gameObject);

            ZNetView again = null;
            // Polls once per frame, up to 120 frames, for the scene to build a new object for the
            // record.
            for (int i = 0; i < 120 && again == null; i++)
            {
                yield return null;
                again = ZNetScene.instance.FindInstance(zdo);
            }
            c.Put("seen_elsewhere_rebuilt", again != null);
            if (!c.Expect(again != null, "his body did not come back when built the way another player's game builds it"))
                yield break;
            c.Put("seen_elsewhere_owner", again.IsOwner());
            c.Put("seen_elsewhere_dressed", again.transform.Find("HraevengrBody") != null);
            // The rebuilt body must not be owned here, and it must still carry HraevengrBody.
            c.Expect(!again.IsOwner(), "the rebuilt body was still this game's own");
            c.Expect(again.transform.Find("HraevengrBody") != null, "a player who does not own him sees a body without his model");

            yield return new WaitForSeconds(0.5f);
            var rb = again.GetComponent<Ragdoll>();
            yield return Look("death_seen_elsewhere", null, 30f, 8f, 4f, c,
                rb != null ? rb.GetAverageBodyPosition() : again.transform.position);
        }

        /// <summary>
        /// Checks the death effects on his prefab and the settings of his body's prefab.
        /// </summary>
        private static void Fallen(TestPilot.Check c)
        {
            var prefab = PilotKit.Prefab("MP_Hraevengr");
            var ch = prefab != null ? prefab.GetComponent<Character>() : null;
            // With no character or death effect list on his prefab, the step fails without
            // checking further.
            if (ch == null || ch.m_deathEffects == null || ch.m_deathEffects.m_effectPrefabs == null)
            {
                c.Fail("no death effects on his prefab");
                return;
            }
            var names = ch.m_deathEffects.m_effectPrefabs
                .Where(e => e != null && e.m_prefab != null).Select(e => e.m_prefab.name).ToList();
            c.Put("death_effects", string.Join(", ", names.ToArray()));
            // The death effects must include his own ragdoll and at least one ColdDeath effect,
            // and none from FireDeath.
            c.Expect(names.Contains("MP_Hraevengr_ragdoll"), "his death leaves no body of his own");
            c.Expect(!names.Any(n => System.Array.IndexOf(Hraevengr.FireDeath, n) >= 0),
                "he still dies in the Charred's ash and fire");
            c.Expect(names.Any(n => System.Array.IndexOf(Hraevengr.ColdDeath, n) >= 0),
                "no frost or shadow burst when he dies");
            var body = PilotKit.Prefab("MP_Hraevengr_ragdoll");
            var rag = body != null ? body.GetComponent<Ragdoll>() : null;
            if (rag != null)
            {
                c.Put("corpse_ttl", rag.m_ttl);
                c.Put("corpse_drops_items", rag.m_dropItems);
                c.Put("corpse_fade", string.Join(", ", rag.m_removeEffect.m_effectPrefabs
                    .Where(e => e != null && e.m_prefab != null).Select(e => e.m_prefab.name).ToArray()));
                // The body prefab must not drop items, or the loot would fall twice.
                c.Expect(!rag.m_dropItems, "his body would drop the loot a second time");
            }
        }

        /// <summary>
        /// Names of the scene's effects of these kinds within 25 m of a spot.
        /// </summary>
        private static List<string> Seen(Vector3 at, string[] names)
        {
            var found = new List<string>();
            // Scans every particle system in the scene, unsorted. Only those within 25 m are kept.
            foreach (var ps in UnityEngine.Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None))
            {
                if (ps == null || Vector3.Distance(ps.transform.position, at) > 25f)
                    continue;
                // Matched by the name of the root object, with Unity's "(Clone)" suffix removed.
                // Each name is listed once.
                var n = ps.transform.root.name.Replace("(Clone)", "");
                if (Array.IndexOf(names, n) >= 0 && !found.Contains(n))
                    found.Add(n);
            }
            return found;
        }

        /// <summary>
        /// Takes one shot of a character, or of a spot, with the game camera and HUD off
        /// and the time set to day, and saves it unless it came out black. Everything it
        /// changed is put back afterwards.
        /// </summary>
        private static IEnumerator Look(string name, Character who, float turn, float far,
            float up, TestPilot.Check c, Vector3 at = default)
        {
            // No shot when BossFx.NoScreen says so or there is no pilot instance. The settings
            // changes below are then never made.
            if (BossFx.NoScreen() || TestPilot.Instance == null)
                yield break;
            var cam = GameCamera.instance != null
                ? GameCamera.instance.GetComponent<Camera>() : Camera.main;
            if (cam == null)
                yield break;
            // Aims 2.4 m above a character's feet, or 0.6 m above a spot. A spot has no facing, so
            // world forward stands in for it.
            Vector3 focus = who != null ? who.transform.position + Vector3.up * 2.4f
                : at + Vector3.up * 0.6f;
            Vector3 facing = who != null ? who.transform.forward : Vector3.forward;
            // The camera's enabled state, the HUD's active state and the debug time fields are all
            // kept so they can be put back after the shot.
            bool was = GameCamera.instance != null && GameCamera.instance.enabled;
            if (GameCamera.instance != null)
                GameCamera.instance.enabled = false;
            bool hud = Hud.instance != null && Hud.instance.gameObject.activeSelf;
            Hud.instance?.gameObject.SetActive(false);
            /* The debug time fields are kept so they go back the way they were. */
            var env = EnvMan.instance;
            bool fixedDay = env != null && env.m_debugTimeOfDay;
            float fixedAt = env != null ? env.m_debugTime : 0.5f;
            PilotDev5.Day();
            PilotMeginShowcase.Sharp(true);
            // The camera sits at focus plus facing turned by turn degrees, times far, lifted by
            // up. For turn 180, far 10 and up 3 on a character, that is 10 m behind and 5.4 m over
            // his feet.
            cam.transform.position = focus
                + Quaternion.Euler(0f, turn, 0f) * facing * far + Vector3.up * up;
            cam.transform.LookAt(focus);
            // Placed again on each of 12 frames, at the same spot, since focus is fixed at the
            // start.
            for (int k = 0; k < 12; k++)
            {
                cam.transform.position = focus
                    + Quaternion.Euler(0f, turn, 0f) * facing * far + Vector3.up * up;
                cam.transform.LookAt(focus);
                yield return null;
            }
            yield return new WaitForEndOfFrame();
            try
            {
                // Renders into a temporary 1280 by 720 target, then puts the camera's own target
                // back before reading pixels.
                var rt = RenderTexture.GetTemporary(1280, 720, 24);
                var keep = cam.targetTexture;
                cam.targetTexture = rt;
                cam.Render();
                cam.targetTexture = keep;
                RenderTexture.active = rt;
                var tex = new Texture2D(1280, 720, TextureFormat.RGB24, false);
                tex.ReadPixels(new Rect(0, 0, 1280, 720), 0, 0);
                tex.Apply();
                RenderTexture.active = null;
                RenderTexture.ReleaseTemporary(rt);
                var px = tex.GetPixels32();
                double sum = 0;
                // Samples every 37th pixel and divides the RGB sum by the sample count and by 765,
                // three times 255, giving 0 to 1. Below 0.03, roughly a mean channel of 7.65 out
                // of 255, the shot counts as black.
                for (int i = 0; i < px.Length; i += 37)
                    sum += px[i].r + px[i].g + px[i].b;
                double average = sum / (px.Length / 37.0) / 765.0;
                if (average < 0.03)
                {
                    /* A shot that came out black is dropped rather than saved. */
                    _dark++;
                    c.Note(name + " came out black and was dropped");
                }
                else
                {
                    // Saved as name.png in a shots folder two levels above the pilot's output
                    // folder, under "hraevengr-" followed by the pilot's Tag.
                    var dir = Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir,
                        "..", "..", "shots", S + "-" + TestPilot.Instance.Tag));
                    Directory.CreateDirectory(dir);
                    File.WriteAllBytes(Path.Combine(dir, name + ".png"), tex.EncodeToPNG());
                    _shots++;
                }
                UnityEngine.Object.Destroy(tex);
            }
            catch (Exception e)
            {
                // A failure is only noted. The restore below runs either way.
                c.Note("shot " + name + " failed: " + e.Message);
            }
            PilotMeginShowcase.Sharp(false);
            if (env != null)
            {
                env.m_debugTimeOfDay = fixedDay;
                env.m_debugTime = fixedAt;
            }
            if (GameCamera.instance != null)
                GameCamera.instance.enabled = was;
            // The HUD is turned back on only if it was active before.
            if (hud)
                Hud.instance?.gameObject.SetActive(true);
            yield return null;
        }
    }
}
