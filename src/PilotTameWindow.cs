/*
 * Runs an in-game test suite for the tame window. It switches on the tame-skill settings, then
 * tames two boars, breeds them, grows the baby up, opens the window on the grown baby and on the
 * mother, and toggles follow from the window. The checks run in the order Suite lists them and
 * pass creatures along through the static fields _mother, _father and _baby. Each later check
 * stops early if a field it needs is still null. Clean closes the window and removes the test
 * creatures after the last check.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    internal static class PilotTameWindow
    {
        /// <summary>
        /// Key under which the suite is registered, also passed to every t.Run so each check is
        /// filed under this suite.
        /// </summary>
        const string S = "tamewindow";
        /// <summary>
        /// Shared between checks: Taming fills _mother and _father, Breeding sets _baby to the
        /// newborn, and Grow replaces _baby with the adult it becomes.
        /// </summary>
        static GameObject _mother, _father, _baby;

        internal static void Register()
        {
            TestPilot.Suites[S] = Suite;
        }

        static IEnumerator Suite(TestPilot t)
        {
            // Both settings are switched on before any check runs, and the one-second wait comes
            // before the first check reads TameSkills.On.
            PilotKit.Cfg("6 - World", "Tame skills", true);
            PilotKit.Cfg("6 - World", "Tame skills pass to offspring", true);
            yield return new WaitForSeconds(1f);

            yield return t.Run(S, "tame skills on for the window", c =>
            {
                c.Put("on", TameSkills.On);
                c.Expect(TameSkills.On, "Tame skills is off, the window cannot open");
            });
            yield return t.Run(S, "taming records the owner and the day", c => Taming(c), 60f);
            yield return t.Run(S, "a baby knows its mother, father and owner", c => Breeding(c), 120f);
            // Grow runs before Window, so Window sees a baby without a Growup component, which its
            // entry check requires.
            yield return t.Run(S, "a grown baby keeps its family", c => Grow(c), 60f);
            yield return t.Run(S, "the window shows family, care and food", c => Window(c), 60f);
            yield return t.Run(S, "follow and stay from the window", c => Orders(c), 60f);

            Clean();
        }

        /// <summary>
        /// Closes the window, removes the three tracked creatures, then removes any non-player
        /// character named with a "Boar" prefix within 25 units of the tester. ToList iterates over
        /// a copy, so removing characters does not change the sequence being looped over.
        /// </summary>
        static void Clean()
        {
            TameWindow.Close();
            PilotKit.Remove(_mother); PilotKit.Remove(_father); PilotKit.Remove(_baby);
            foreach (Character c in Character.GetAllCharacters().ToList())
                if (c != null && !c.IsPlayer() && Vector3.Distance(c.transform.position, PilotKit.Me.transform.position) < 25f &&
                    c.name.StartsWith("Boar")) PilotKit.Remove(c.gameObject);
        }

        /// <summary>
        /// Spawns a prefab at a position through PilotKit.Spawn; the result can be null, which
        /// Taming checks.
        /// </summary>
        static GameObject Calm(string prefab, Vector3 at) { return PilotKit.Spawn(prefab, at, 1); }

        /* feed a creature so it is no longer hungry */
        static void Feed(GameObject go)
        {
            // Stamps the current network time as the last feeding, so the game's hunger check sees
            // a fresh meal; ?. skips the write when the creature has no ZDO.
            ZDO zdo = TameSkills.Zdo(go.GetComponent<Character>());
            zdo?.Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks);
        }

        static IEnumerator Taming(TestPilot.Check c)
        {
            // The two boars are spawned at mirrored sideways offsets, one on each side, ahead of
            // the tester.
            _mother = Calm("Boar", PilotKit.Ahead(4f, -0.9f));
            _father = Calm("Boar", PilotKit.Ahead(4f, 0.9f));
            if (!c.Expect(_mother != null && _father != null, "no boars")) yield break;
            yield return new WaitForSeconds(1.5f);
            // Tame is called through Traverse, so the game's own taming code runs on each boar
            // instead of the test setting flags by hand.
            Traverse.Create(_mother.GetComponent<Tameable>()).Method("Tame").GetValue();
            Traverse.Create(_father.GetComponent<Tameable>()).Method("Tame").GetValue();
            yield return new WaitForSeconds(1f);

            Character mum = _mother.GetComponent<Character>();
            c.Put("tamed", mum.IsTamed());
            /* names come from the game, not from the mod */
            _mother.GetComponent<Tameable>().SetText("Freyja");
            _father.GetComponent<Tameable>().SetText("Gullin");
            // Both are fed after taming so hunger does not block breeding in the next check.
            Feed(_mother); Feed(_father);
            yield return new WaitForSeconds(1f);

            // A tamed creature must read back How 1, the tester as owner, and a stored day.
            TameFamily.Record rec = TameFamily.Read(mum);
            c.Put("how", rec.How);
            c.Put("owner", rec.Owner);
            c.Put("day", rec.Day);
            c.Put("today", TameFamily.Today());
            c.Put("me", PilotKit.Me.GetPlayerName());
            c.Expect(rec.How == 1, "not marked as tamed");
            c.Expect(rec.Owner == PilotKit.Me.GetPlayerName(), "owner is not the tester");
            c.Expect(rec.Day == TameFamily.Today() + 1, "day not stored");
            /* the window reads the name the game holds for the creature */
            c.Put("name", TameSkills.NameOf(mum));
            c.Expect(TameSkills.NameOf(mum) == "Freyja", "rename did not stick");
        }

        static IEnumerator Breeding(TestPilot.Check c)
        {
            if (!c.Expect(_mother != null && _father != null, "no parents from the last check")) yield break;

            /* other boars near the pair would keep both calling for a partner */
            int cleared = 0;
            // Removes every non-player character within 60 units of the mother, not only boars,
            // and counts them for the report.
            foreach (Character other in Character.GetAllCharacters().ToList())
                if (other != null && !other.IsPlayer() &&
                    other.gameObject != _mother && other.gameObject != _father &&
                    Vector3.Distance(other.transform.position, _mother.transform.position) < 60f)
                { PilotKit.Remove(other.gameObject); cleared++; }
            c.Put("cleared_nearby", cleared);
            yield return new WaitForSeconds(1f);

            // mz is not null-checked, so the loop below relies on the mother having a ZDO.
            Procreation breed = _mother.GetComponent<Procreation>();
            ZDO mz = TameSkills.Zdo(_mother.GetComponent<Character>());

            /* the game only breeds when a partner is right there, so keep the
               pair fed, close together and one lovepoint shy of what it
               needs, then let the game do the rest */
            int tries = 0;
            // Runs for at most 200 frames and stops once s_pregnant holds a start time. Each frame
            // it feeds both boars, puts the father 1.2 units to the mother's right, and sets love
            // points one below the requirement before calling Procreate. For example, a
            // requirement of 4 writes 3. Mathf.Max keeps a requirement of 0 from writing -1.
            while (tries < 200 && mz.GetLong(ZDOVars.s_pregnant, 0L) == 0)
            {
                tries++;
                Feed(_mother); Feed(_father);
                _father.transform.position = _mother.transform.position + _mother.transform.right * 1.2f;
                mz.Set(ZDOVars.s_lovePoints, Mathf.Max(0, breed.m_requiredLovePoints - 1));
                Traverse.Create(breed).Method("Procreate").GetValue();
                yield return null;
            }
            // These values are recorded before the pregnancy expectation, so a failed run still
            // shows hunger, alert state, partner and crowd counts, love points and distance.
            c.Put("tries", tries);
            c.Put("mother_tamed", _mother.GetComponent<Character>().IsTamed());
            c.Put("mother_alerted", _mother.GetComponent<BaseAI>().IsAlerted());
            c.Put("mother_hungry", _mother.GetComponent<Tameable>().IsHungry());
            c.Put("father_ready", _father.GetComponent<Procreation>().ReadyForProcreation());
            c.Put("partners", SpawnSystem.GetNrOfInstances(PilotKit.Prefab("Boar"), _mother.transform.position, breed.m_partnerCheckRange, false, true));
            c.Put("all_near", SpawnSystem.GetNrOfInstances(PilotKit.Prefab("Boar"), _mother.transform.position, breed.m_totalCheckRange, false, false));
            c.Put("max", breed.m_maxCreatures);
            c.Put("love", mz.GetInt(ZDOVars.s_lovePoints, 0));
            c.Put("needed_love", breed.m_requiredLovePoints);
            c.Put("distance", Vector3.Distance(_mother.transform.position, _father.transform.position));
            c.Put("mate_name", mz.GetString("MP_TW_MateName", ""));
            if (!c.Expect(mz.GetLong(ZDOVars.s_pregnant, 0) != 0, "mother never fell pregnant")) yield break;
            /* the mate is remembered when the pregnancy starts */
            c.Expect(mz.GetString("MP_TW_MateName", "") == "Gullin", "mate name not stored at conception");

            /* the birth would have to wait out the whole pregnancy in real
               time, so fast forward it the game's own way and let the game
               bring the baby */
            mz.Set(ZDOVars.s_pregnant, ZNet.instance.GetTime().Ticks -
                TimeSpan.FromSeconds(breed.m_pregnancyDuration + 60f).Ticks);
            // With the pregnancy start moved back by the duration plus 60 seconds, the next
            // Procreate sees it as due. For example, a 10-second duration dates the start 70
            // seconds ago. The instance IDs captured first let the newborn be found as a character
            // that was not there before.
            List<int> before = Character.GetAllCharacters().Select(x => x.GetInstanceID()).ToList();
            Traverse.Create(breed).Method("Procreate").GetValue();
            yield return new WaitForSeconds(1.5f);

            // The baby is the first non-player character whose instance ID was not in the
            // snapshot.
            Character baby = Character.GetAllCharacters().FirstOrDefault(x => x != null && !before.Contains(x.GetInstanceID()) && !x.IsPlayer());
            if (!c.Expect(baby != null, "no baby born")) yield break;
            _baby = baby.gameObject;
            c.Put("baby", baby.name);
            TameFamily.Record br = TameFamily.Read(baby);
            c.Put("how", br.How);
            c.Put("mother", br.Mother);
            c.Put("father", br.Father);
            c.Put("owner", br.Owner);
            // How 2 marks a creature born from parents, where 1 marks one tamed directly.
            c.Expect(br.How == 2, "baby not marked as born");
            c.Expect(br.Mother == "Freyja", "mother name wrong");
            c.Expect(br.Father == "Gullin", "father name wrong");
            c.Expect(br.Owner == PilotKit.Me.GetPlayerName(), "owner not passed down");
            // After exactly one birth, each parent's Kids count must be 1.
            int mumKids = TameFamily.Read(_mother.GetComponent<Character>()).Kids;
            int dadKids = TameFamily.Read(_father.GetComponent<Character>()).Kids;
            c.Put("mother_kids", mumKids);
            c.Put("father_kids", dadKids);
            c.Expect(mumKids == 1, "mother baby count is " + mumKids);
            c.Expect(dadKids == 1, "father baby count is " + dadKids);
            TameSkills.Sheet bs = TameSkills.Of(baby);
            // -1 is recorded when the baby has no skill sheet.
            c.Put("baby_generation", bs != null ? bs.Generation : -1);
        }

        /// <summary>
        /// Waits for end of frame so the window is drawn, then saves a PNG named after the shot and
        /// the run tag. The file goes to a "shots" folder next to OutDir. ScreenCapture is looked
        /// up by reflection; if the type or method is not found, no file is written, but the path
        /// is still recorded. The final wait uses real time.
        /// </summary>
        static IEnumerator Snap(string name, TestPilot.Check c)
        {
            yield return new WaitForEndOfFrame();
            string dir = Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..", "shots"));
            Directory.CreateDirectory(dir);
            string shot = Path.Combine(dir, name + "_" + TestPilot.Instance.Tag + ".png");
            Type t = Type.GetType("UnityEngine.ScreenCapture, UnityEngine.ScreenCaptureModule");
            t?.GetMethod("CaptureScreenshot", new[] { typeof(string) })?.Invoke(null, new object[] { shot });
            c.Put("shot_" + name, shot);
            yield return new WaitForSecondsRealtime(1f);
        }

        /// <summary>
        /// Reads a static Text field of TameWindow by name and returns its text through
        /// PilotKit.Plain, or "" when the field holds no Text.
        /// </summary>
        static string Field(string name)
        {
            Text t = Traverse.Create(typeof(TameWindow)).Field(name).GetValue<Text>();
            return t != null ? PilotKit.Plain(t.text) : "";
        }

        static IEnumerator Window(TestPilot.Check c)
        {
            // A null Growup here means Grow already swapped the baby for its adult form.
            if (!c.Expect(_baby != null && _mother != null && _baby.GetComponent<Growup>() == null, "no grown baby to open"))
                yield break;
            Player me = PilotKit.Me;
            PilotDev5.Face(me, _baby.transform.position);

            /* a grown adult: everything it knows about itself */
            TameWindow.Open(_baby.GetComponent<Character>());
            yield return new WaitForSeconds(1.5f);
            c.Expect(TameWindow.IsOpen, "window did not open on the grown baby");
            string parents = Field("_mother") + " | " + Field("_father");
            string kids = Field("_kids");
            string owner = Field("_owner");
            string food = Field("_food");
            string status = Field("_status");
            string orderLabel = Field("_orderLabel");
            c.Put("baby_parents", parents);
            c.Put("baby_kids", kids);
            c.Put("baby_owner", owner);
            c.Put("baby_food", food);
            c.Put("baby_status", status);
            c.Put("baby_order", orderLabel);
            // The parents line is built from the _mother and _father fields joined with " | ", so
            // it must contain both names.
            c.Expect(parents.Contains("Freyja") && parents.Contains("Gullin"), "parents line misses a parent");
            c.Expect(owner.Contains(me.GetPlayerName()), "owner line misses the owner");
            // The food line must be non-empty and differ from the localized text shown when a
            // creature eats nothing.
            c.Expect(food.Length > 0 && food != Loc.T("tamewin_eats_none"), "no food listed for a boar");
            c.Expect(orderLabel.Length > 0, "order button has no label");
            yield return Snap("tamewindow_grown_baby", c);

            /* a mother: the kids line must count her babies */
            TameWindow.Close();
            yield return new WaitForSeconds(0.5f);
            TameWindow.Open(_mother.GetComponent<Character>());
            yield return new WaitForSeconds(1.5f);
            c.Put("mother_kids_line", Field("_kids"));
            c.Put("mother_parents_line", Field("_mother") + " | " + Field("_father"));
            c.Put("mother_owner_line", Field("_owner"));
            // Breeding left the mother with one baby, so her kids line is expected to contain "1".
            c.Expect(Field("_kids").Contains("1"), "mother kids line does not count the baby");
            yield return Snap("tamewindow_mother", c);
        }

        static IEnumerator Orders(TestPilot.Check c)
        {
            if (!c.Expect(_mother != null, "no mother")) yield break;
            // After Window the window is normally still open on the mother; it is opened here only
            // if it is not.
            if (!TameWindow.IsOpen)
            {
                TameWindow.Open(_mother.GetComponent<Character>());
                yield return new WaitForSeconds(1f);
            }
            Character mum = _mother.GetComponent<Character>();
            // The starting follow state is arbitrary. One press must flip it and a second press
            // must restore it.
            bool first = TameWindow.Following(mum);
            TameWindow.Order();                  /* button press */
            yield return new WaitForSeconds(1.5f);
            bool second = TameWindow.Following(mum);
            TameWindow.Order();
            yield return new WaitForSeconds(1.5f);
            bool back = TameWindow.Following(mum);
            c.Put("start", first);
            c.Put("after_one", second);
            c.Put("after_two", back);
            c.Put("label", Field("_orderLabel"));
            c.Expect(second != first, "first press did not change follow");
            c.Expect(back == first, "second press did not change it back");
            // Closed so Clean and later suites start without the window open.
            TameWindow.Close();
        }

        static IEnumerator Grow(TestPilot.Check c)
        {
            if (!c.Expect(_baby != null, "no baby")) yield break;
            Growup g = _baby.GetComponent<Growup>();
            if (!c.Expect(g != null, "baby has no Growup")) yield break;

            /* make it find itself grown enough */
            TameSkills.Zdo(_baby.GetComponent<Character>()).Set(ZDOVars.s_spawnTime,
                Math.Max(1, ZNet.instance.GetTime().Ticks - TimeSpan.FromSeconds(30).Ticks));
            // The spawn time is moved 30 seconds into the past and the grow time shortened to 1
            // second, so GrowUpdate sees the baby as grown. Math.Max keeps the stored ticks at
            // least 1. The old grow time is restored right after the call.
            float old = g.m_growTime;
            g.m_growTime = 1f;
            // The instance-ID snapshot lets the adult be told apart from every character that
            // existed before growing.
            List<int> before = Character.GetAllCharacters().Select(x => x.GetInstanceID()).ToList();
            Traverse.Create(g).Method("GrowUpdate").GetValue();
            if (g != null) g.m_growTime = old;
            yield return new WaitForSeconds(1.5f);

            /* only a character nobody knew about before counts as the adult */
            Character adult = Character.GetAllCharacters().FirstOrDefault(x => x != null && !before.Contains(x.GetInstanceID()) && !x.IsPlayer());
            if (!c.Expect(adult != null, "baby did not grow up")) yield break;
            // From here on _baby points at the adult, which the Window check opens.
            _baby = adult.gameObject;
            TameFamily.Record rec = TameFamily.Read(adult);
            c.Put("adult", adult.name);
            c.Put("mother", rec.Mother);
            c.Put("father", rec.Father);
            c.Put("how", rec.How);
            // The adult must carry over both parent names and How 2; it is then fed for the next
            // check.
            c.Expect(rec.Mother == "Freyja" && rec.Father == "Gullin" && rec.How == 2,
                "family lost when it grew up");
            /* and keep it fed for the next step */
            Feed(adult.gameObject);
        }
    }
}
