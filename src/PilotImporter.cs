/*
 * Runs an ordered in-game test suite for the character importer. All saves three config switches,
 * turns the importer and upgrade tree on, and clears the pilot character. It then runs each check
 * in sequence and finally restores the switches. The checks are not independent. Reads plants the
 * fake keys that the later checks import. Previews records the starting skill and tree values in
 * static fields, Commits reads them and stores the gain and resulting points, and Undoes and
 * Clears compare against those, so reordering or running one alone breaks the expectations.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class PilotImporter
    {
        /// <summary>
        /// Key under which the suite is registered, also passed as the first argument to every Run
        /// call so results group under it.
        /// </summary>
        private const string S = "importer";
        /// <summary>
        /// Config section names, used together with an entry name to read and set switches through
        /// PilotKit.
        /// </summary>
        private const string World = "6 - World";
        private const string Features = "0 - Features";

        /// <summary>
        /// Fake Path of Valheiman data written straight into the player's custom data by Plant; the
        /// expected level, spent points and path in Reads are what Scan must derive from these
        /// values. The node names use the ASCII unit separator between id and name and the record
        /// separator between entries.
        /// </summary>
        private static readonly Dictionary<string, string> FakePov = new Dictionary<string, string>
        {
            {"pt.level", "120"}, {"pt.xp", "512.25"}, {"pt.nodes.r", "a1:x,a2:x,a3:x,a4:x,a5:x,a6:x,a7:x,a8:x,a9:x,a10:x,a11:x,a12:x,root:x"},
            {"pt.opts.r", "a5:2"}, {"pt.class.asc-marksman-draft.nodes", "cls:m1,cls:m2"}, {"pt.nodeNames.r", "a1\u001FFirst\u001Ea2\u001FSecond"},
            {"pt.path", "skitalets"}, {"pt.sub.active", "asc-marksman-draft"}, {"pt.bosses", "defeated_eikthyr,defeated_gdking,defeated_mistmother"},
            {"pt.mono.stale.10_20", "1"}, {"pt.legacy.points", "30"}, {"pt.ver.r", "5"}
        };
        /// <summary>
        /// Orphan skill entries, each a type id hashed by ImportMath.BrainType from a skill name
        /// plus a level; Lumberjacking at 55 is the value Commits later expects Wood cutting to
        /// reach.
        /// </summary>
        private static readonly List<KeyValuePair<int, float>> FakeSkills = new List<KeyValuePair<int, float>>
        { new KeyValuePair<int, float>(ImportMath.BrainType("Lumberjacking"), 55f), new KeyValuePair<int, float>(ImportMath.BrainType("Mining"), 40f) };
        /// <summary>
        /// Levels captured by Previews before any import, read again by Commits and Undoes to judge
        /// whether a skill moved.
        /// </summary>
        private static readonly Dictionary<string, float> SkillsBefore = new Dictionary<string, float>();
        /// <summary>
        /// Tree points before and after the commit and the gain the preview promised, carried from
        /// Commits into Undoes.
        /// </summary>
        private static int _treeBefore, _treeAfter, _gain;

        /// <summary>
        /// Replaces any suite already stored under the same key, so registering twice leaves a
        /// single entry.
        /// </summary>
        internal static void Register() { TestPilot.Suites[S] = All; }

        private static IEnumerator All(TestPilot t)
        {
            // Remembers the current values so the end of All can put them back; a null result is
            // later restored as false.
            object importer = PilotKit.CfgGet(World, "Character importer");
            object tree = PilotKit.CfgGet(World, "Upgrade tree");
            object mounts = PilotKit.CfgGet(Features, "Mounts");
            PilotKit.Cfg(World, "Character importer", true);
            PilotKit.Cfg(World, "Upgrade tree", true);
            // Lets the changed switches take effect, then clears earlier import state and waits
            // again before the first check runs.
            yield return new WaitForSeconds(1f);
            Clean();
            yield return new WaitForSeconds(6f);

            yield return t.Run(S, "the hashes match the game's own, so Smoothbrain skills are found by name", Hashes);
            yield return t.Run(S, "fake Path of Valheiman keys and skills of gone mods are read off the pilot character", Reads, 30f);
            yield return t.Run(S, "the preview shows the credit and changes nothing", Previews, 30f);
            yield return t.Run(S, "bring it across credits the tree, the skills and the Megin path, and leaves the pt keys", Commits, 40f);
            yield return t.Run(S, "a second import of the same character is refused", Refuses, 20f);
            yield return t.Run(S, "undo takes the credit back and the pt keys stay", Undoes, 40f);
            yield return t.Run(S, "after an admin reset, clearing the old data keeps a copy and undo puts it back", Clears, 60f);
            yield return t.Run(S, "the saved skills keep the skills of mods that are gone", Keeps);
            // The lambda hands Saddles the Mounts value saved above, so that check can restore the
            // original setting rather than false.
            yield return t.Run(S, "a saddle another mod put on is left to that mod, and adopted once no riding mod is left", p => Saddles(p, mounts), 30f);
            yield return t.Run(S, "with Path of Valheiman loaded, the importer, the tree and the saddles stand down for it", Pov, 40f);

            // Clears pilot data left by the checks, including the ClearWanted flag set in Clears,
            // before restoring the three switches in reverse order of reading.
            Clean();
            PilotKit.Cfg(Features, "Mounts", mounts ?? false);
            PilotKit.Cfg(World, "Upgrade tree", tree ?? false);
            PilotKit.Cfg(World, "Character importer", importer ?? false);
        }

        /// <summary>
        /// Player id of the local player, or 0 when there is none, used to query the server-side
        /// import and tree records.
        /// </summary>
        private static long Me { get { return Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L; } }

        /// <summary>
        /// Removes every trace an import or Plant could leave: the pending pilot record, all pt
        /// keys, the import mark, the kept copy, the Megin path key and the fake orphan skills.
        /// Does nothing when no player exists.
        /// </summary>
        private static void Clean()
        {
            Player p = Player.m_localPlayer;
            if (p == null) { return; }
            CharacterImport.PilotForget(Me);
            // Keys are gathered first and removed afterwards because removing from a dictionary
            // while enumerating it throws.
            List<string> pt = new List<string>();
            foreach (string k in p.m_customData.Keys) { if (k.StartsWith("pt.", StringComparison.Ordinal)) { pt.Add(k); } }
            foreach (string k in pt) { p.m_customData.Remove(k); }
            p.m_customData.Remove("MP_Import");
            p.m_customData.Remove("MP_ImportKept");
            p.m_customData.Remove("MPL_ImportMeginPath");
            CharacterImport.PilotOrphans(null);
            CharacterImport.ClearWanted = false;
        }

        /// <summary>
        /// Writes the fake keys, overwriting any existing values, and supplies the fake orphan
        /// skills. Unlike Clean, it assumes a local player exists.
        /// </summary>
        private static void Plant()
        {
            Player p = Player.m_localPlayer;
            foreach (KeyValuePair<string, string> kv in FakePov) { p.m_customData[kv.Key] = kv.Value; }
            CharacterImport.PilotOrphans(FakeSkills);
        }

        /// <summary>
        /// Returns the player's level in the skill the importer resolves the name to, or -1 when
        /// the name resolves to no skill or there is no player.
        /// </summary>
        private static float Level(string target)
        {
            Skills.SkillType type = CharacterImport.Resolve(target);
            return type == Skills.SkillType.None || Player.m_localPlayer == null ? -1f : Player.m_localPlayer.GetSkills().GetSkillLevel(type);
        }

        /// <summary>
        /// Polls every quarter second while CharacterImport.Waiting is set, giving up after 12
        /// seconds. It then always waits one more quarter second, so the longest wait is about
        /// 12.25 seconds. It never fails on its own; callers check the resulting status.
        /// </summary>
        private static IEnumerator Settle(string op)
        {
            for (float w = 0f; w < 12f && CharacterImport.Waiting; w += 0.25f) { yield return new WaitForSeconds(0.25f); }
            yield return new WaitForSeconds(0.25f);
        }

        /// <summary>
        /// Waits in half-second steps until the tree has at least want points or most seconds pass;
        /// with most 14 that is up to 28 polls. The caller checks the outcome.
        /// </summary>
        private static IEnumerator TreeAtLeast(int want, float most)
        {
            for (float w = 0f; w < most && UpgradeTree.Points < want; w += 0.5f) { yield return new WaitForSeconds(0.5f); }
        }

        /// <summary>
        /// Counterpart of TreeAtLeast that waits until the points drop below was.
        /// </summary>
        private static IEnumerator TreeBelow(int was, float most)
        {
            for (float w = 0f; w < most && UpgradeTree.Points >= was; w += 0.5f) { yield return new WaitForSeconds(0.5f); }
        }

        /// <summary>
        /// Compares the importer's own hash with the game's for every name it looks up, plus one
        /// CysaRa skill id. If the two differed, skills saved by other add-ons could not be
        /// matched by name.
        /// </summary>
        private static void Hashes(TestPilot.Check c)
        {
            foreach (string brain in ImportMath.BrainNames)
            {
                c.Expect(ImportMath.StableHash(brain) == brain.GetStableHashCode(), "the stable hash of " + brain + " differs from the game's");
            }
            c.Expect(ImportMath.StableHash("cysara.mining") == "cysara.mining".GetStableHashCode(),
                "the stable hash of a CysaRa skill id differs from the game's");
        }

        /// <summary>
        /// Starts from a cleared character with fresh fake data and waits one frame before
        /// scanning, then checks both sources Scan can report.
        /// </summary>
        private static IEnumerator Reads(TestPilot.Check c)
        {
            Clean();
            Plant();
            yield return null;
            List<ImportMath.Summary> found = CharacterImport.Scan(Player.m_localPlayer);
            c.Put("sources", CharacterImport.SourceNames(found));
            ImportMath.Summary pov = found.Find(s => s.Source == "pov");
            ImportMath.Summary smooth = found.Find(s => s.Source == "smoothbrain");
            // While Path of Valheiman is loaded, its keys must be withheld and listed as blocked
            // instead of offered; only otherwise are the derived figures checked.
            if (CharacterImport.PovRunning())
            {
                c.Expect(pov == null && CharacterImport.Blocked.Contains("pov"), "Path of Valheiman is loaded but its keys were offered anyway");
            }
            else if (c.Expect(pov != null, "the fake pt keys were not found"))
            {
                c.Put("level", pov.Level);
                c.Put("spent", pov.Spent);
                c.Expect(pov.Level == 120, "level " + pov.Level + " instead of 120");
                c.Expect(pov.Spent == 15, "spent " + pov.Spent + " instead of 15");
                c.Expect(pov.Path == "dexterity", "path " + pov.Path + " instead of dexterity");
                c.Expect(pov.Bosses.Count == 2 && pov.Other == 1, "bosses " + pov.Bosses.Count + " and other " + pov.Other);
            }
            // Orphan skills are keyed by lower-case name in the summary, so both planted entries
            // must appear as lumberjacking and mining.
            if (c.Expect(smooth != null, "the skills of gone mods were not found"))
            {
                c.Expect(smooth.Skills.ContainsKey("lumberjacking") && smooth.Skills.ContainsKey("mining"), "Lumberjacking and Mining were not both read");
            }
        }

        /// <summary>
        /// Captures the baseline that Commits and Undoes compare against, then opens the panel. The
        /// panel must produce a preview that writes nothing: no mark, no server record and no skill
        /// change.
        /// </summary>
        private static IEnumerator Previews(TestPilot.Check c)
        {
            SkillsBefore.Clear();
            SkillsBefore["WoodCutting"] = Level("WoodCutting");
            SkillsBefore["cysara.mining"] = Level("cysara.mining");
            _treeBefore = UpgradeTree.Points;
            c.Put("tree_before", _treeBefore);
            CharacterImportPanel.Open();
            yield return Settle("preview");
            CharacterImport.View v = CharacterImport.Current;
            c.Expect(CharacterImportPanel.IsOpen, "the panel did not open");
            // If no preview arrived, the panel is closed before returning so a later check does
            // not start with it open.
            if (!c.Expect(v != null && v.Status == "preview" && v.Record != null, "no preview came back, status " + ((v != null ? v.Status : null) ?? "none")))
            {
                CharacterImportPanel.Close();
                yield break;
            }
            c.Put("tree_level", v.TreeLevel);
            c.Put("tree_gain", v.TreeGain);
            c.Put("milestones", v.Milestones);
            c.Put("refund", v.Refund);
            c.Put("megin", v.Record.Plan.Megin);
            c.Put("skills", v.Record.Plan.Skills.Count);
            c.Put("text", PilotKit.Plain(CharacterImportPanel.Body(v, CharacterImportPanel.Kind(v))));
            // The tree level and Bogsveigir Megin path are only expected when Path of Valheiman is
            // absent, since the importer ignores the pt keys while it runs.
            if (!CharacterImport.PovRunning())
            {
                c.Expect(v.TreeLevel > 0, "the preview gives no tree level");
                c.Expect(v.Record.Plan.Megin == "bogsveigir", "Megin path " + v.Record.Plan.Megin + " instead of bogsveigir");
            }
            c.Expect(v.Record.Plan.Skills.ContainsKey("WoodCutting"), "Lumberjacking does not land on Wood cutting");
            c.Expect(v.TreeGain <= v.TreeCap, "the preview offers more than the tree limit");
            yield return PilotDev5.Shot("import_preview", c);
            c.Expect(CharacterImport.Marker(Player.m_localPlayer) == null, "the preview wrote an import mark");
            c.Expect(CharacterImport.StateOf(Me) == "none", "the preview wrote a server record");
            c.Expect(Mathf.Approximately(Level("WoodCutting"), SkillsBefore["WoodCutting"]), "the preview changed a skill");
            CharacterImportPanel.Close();
        }

        /// <summary>
        /// Commits the import planted in Reads and checks each effect: status, character mark,
        /// server record, skill level, Megin key and tree credit.
        /// </summary>
        private static IEnumerator Commits(TestPilot.Check c)
        {
            CharacterImport.Ask("commit", "", false);
            yield return Settle("commit");
            CharacterImport.View v = CharacterImport.Current;
            c.Put("status", v != null ? v.Status : null);
            c.Expect(v != null && v.Status == "done", "the import did not go through");
            ImportMath.Record mark = CharacterImport.Marker(Player.m_localPlayer);
            c.Expect(mark != null && mark.State == "done", "no done mark on the character");
            c.Expect(CharacterImport.StateOf(Me) == "done", "no done record on the server");
            float wood = Level("WoodCutting");
            c.Put("woodcutting", wood);
            // Wood cutting must reach the planted 55 unless the skill cap is lower; with a cap of
            // 50 the bar is 50. It also passes if the skill was already at 55 or above before the
            // import.
            c.Expect(wood >= Mathf.Min(55f, SkillCaps.Cap()) || SkillsBefore["WoodCutting"] >= 55f, "Wood cutting is " + wood + " after the import");
            c.Expect(Player.m_localPlayer.m_customData.ContainsKey("pt.level"), "the pt keys were taken although the player did not ask");
            if (!CharacterImport.PovRunning())
            {
                string megin;
                c.Expect(Player.m_localPlayer.m_customData.TryGetValue("MPL_ImportMeginPath", out megin) && megin == "bogsveigir", "the Megin path was not handed to the add-on key");
            }
            // Points per milestone fall back to 1 when the setting is absent; the server must show
            // either a level or a bonus.
            int per = UpgradeTree.PointsPerMilestone != null ? UpgradeTree.PointsPerMilestone.Value : 1;
            c.Put("server_tree_level", TreeImport.Level(Me));
            c.Put("server_tree_bonus", TreeImport.Bonus(Me, per));
            c.Expect(TreeImport.Level(Me) > 0 || TreeImport.Bonus(Me, per) > 0, "the server gives the tree no credit for the import");
            _gain = v != null ? v.TreeGain : 0;
            // Expected points are the earlier count plus the previewed gain, limited by the cap.
            // With 3 before, a gain of 10 and a cap of 10, want is 10.
            int want = Mathf.Min(UpgradeTree.Cap, _treeBefore + _gain);
            yield return TreeAtLeast(want, 14f);
            _treeAfter = UpgradeTree.Points;
            c.Put("tree_after", _treeAfter);
            c.Expect(_treeAfter >= want, "the tree has " + _treeAfter + " points, wanted at least " + want);
            c.Expect(_treeAfter <= UpgradeTree.Cap, "the tree went past its max points");
        }

        /// <summary>
        /// Both a new preview and a direct commit must answer "already" once the character carries
        /// a done import.
        /// </summary>
        private static IEnumerator Refuses(TestPilot.Check c)
        {
            CharacterImport.Ask("preview", "", false);
            yield return Settle("preview");
            CharacterImport.View v = CharacterImport.Current;
            c.Put("status", v != null ? v.Status : null);
            c.Expect(v != null && v.Status == "already", "a second import was offered");
            CharacterImport.Ask("commit", "", false);
            yield return Settle("commit");
            c.Expect(CharacterImport.Current != null && CharacterImport.Current.Status == "already", "a second commit was taken");
        }

        /// <summary>
        /// Undo must remove the commit's effects while keeping the pt keys, which Clears relies on
        /// next.
        /// </summary>
        private static IEnumerator Undoes(TestPilot.Check c)
        {
            CharacterImport.Ask("undo", "", false);
            yield return Settle("undo");
            CharacterImport.View v = CharacterImport.Current;
            c.Put("status", v != null ? v.Status : null);
            c.Expect(v != null && v.Status == "undone", "the undo did not go through");
            ImportMath.Record mark = CharacterImport.Marker(Player.m_localPlayer);
            c.Expect(mark != null && mark.State == "undone", "the mark does not say undone");
            // The skill must come back within one point of the floored earlier level. From 12.7,
            // anything strictly between 11 and 13 passes.
            c.Expect(Mathf.Abs(Level("WoodCutting") - Mathf.Floor(SkillsBefore["WoodCutting"])) < 1f,
                "Wood cutting is " + Level("WoodCutting") + ", it was " + SkillsBefore["WoodCutting"]);
            c.Expect(Player.m_localPlayer.m_customData.ContainsKey("pt.level"), "the pt keys went missing");
            c.Expect(!Player.m_localPlayer.m_customData.ContainsKey("MPL_ImportMeginPath"), "the Megin path key stayed");
            c.Expect(TreeImport.Level(Me) == 0 && TreeImport.Bonus(Me, 1) == 0, "the server still credits the tree after the undo");
            // The drop in points is only awaited when the commit promised a gain, since otherwise
            // there is nothing to take back.
            if (_gain > 0)
            {
                yield return TreeBelow(_treeAfter, 14f);
                c.Put("tree_after_undo", UpgradeTree.Points);
                c.Expect(UpgradeTree.Points < _treeAfter, "the tree kept its " + _treeAfter + " points after the undo");
            }
        }

        /// <summary>
        /// Snapshots the pt keys and orphan count, has the player reset their own import, and
        /// re-imports with clearing on. The clearing must keep a copy. The following undo must
        /// restore every pt key with its exact value and the orphan count.
        /// </summary>
        private static IEnumerator Clears(TestPilot.Check c)
        {
            Player p = Player.m_localPlayer;
            Dictionary<string, string> before = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> kv in p.m_customData)
            {
                if (kv.Key.StartsWith("pt.", StringComparison.Ordinal)) { before[kv.Key] = kv.Value; }
            }
            int orphans = CharacterImport.OrphanCount;
            // The reset targets the local player's own name; the extra half second after settling
            // gives the server record time to read "reset".
            CharacterImport.Ask("admin_reset", p.GetPlayerName(), false);
            yield return Settle("admin_reset");
            yield return new WaitForSeconds(0.5f);
            c.Put("after_reset", CharacterImport.StateOf(Me));
            c.Expect(CharacterImport.StateOf(Me) == "reset", "the admin reset did not take");
            c.Expect(CharacterImport.Marker(p) == null, "the mark stayed after the reset");
            // Stays true after this check; Clean later sets it back to false.
            CharacterImport.ClearWanted = true;
            CharacterImport.Ask("preview", "", false);
            yield return Settle("preview");
            c.Expect(CharacterImport.Current != null && CharacterImport.Current.Status == "preview", "no preview after the reset");
            CharacterImport.Ask("commit", "", false);
            yield return Settle("commit");
            c.Expect(CharacterImport.Current != null && CharacterImport.Current.Status == "done", "the import after the reset did not go through");
            int left = 0;
            foreach (string k in p.m_customData.Keys) { if (k.StartsWith("pt.", StringComparison.Ordinal)) { left++; } }
            c.Put("pt_left", left);
            string kept;
            c.Put("kept_size", p.m_customData.TryGetValue("MP_ImportKept", out kept) ? kept.Length : 0);
            // With Path of Valheiman loaded its keys are not part of the import, so they are only
            // expected gone when it is absent.
            if (!CharacterImport.PovRunning())
            {
                c.Expect(left == 0, left + " pt keys stayed although the player chose to clear them");
            }
            c.Expect(p.m_customData.ContainsKey("MP_ImportKept"), "no copy was kept for an undo");
            c.Expect(CharacterImport.OrphanCount < orphans, "the skills of gone mods were not cleared");
            CharacterImport.Ask("undo", "", false);
            yield return Settle("undo");
            int back = 0;
            foreach (KeyValuePair<string, string> kv in before)
            {
                string v;
                if (p.m_customData.TryGetValue(kv.Key, out v) && v == kv.Value) { back++; }
            }
            c.Put("pt_back", back + " of " + before.Count);
            c.Expect(back == before.Count, "only " + back + " of " + before.Count + " pt keys came back exactly");
            c.Expect(!p.m_customData.ContainsKey("MP_ImportKept"), "the copy stayed after the undo");
            c.Expect(CharacterImport.OrphanCount == orphans, "the skills of gone mods did not come back");
        }

        /// <summary>
        /// Saves the player's skills into a package with the fake orphans in place and reads it
        /// back with Peek. Each fake pair must be present with a matching type and level.
        /// </summary>
        private static void Keeps(TestPilot.Check c)
        {
            Player p = Player.m_localPlayer;
            CharacterImport.PilotOrphans(FakeSkills);
            ZPackage z = new ZPackage();
            p.GetSkills().Save(z);
            // Rewinds the package so Peek reads from the start of what Save wrote.
            z.SetPos(0);
            List<CharacterImport.Orphan> found = CharacterImport.Peek(z);
            int n = 0;
            foreach (KeyValuePair<int, float> fake in FakeSkills)
            {
                if (found.Exists(o => o.Type == fake.Key && Mathf.Approximately(o.Level, fake.Value))) { n++; }
            }
            c.Put("entries", found.Count);
            c.Expect(n == FakeSkills.Count, "the saved skills hold " + n + " of " + FakeSkills.Count + " skills of gone mods");
        }

        /// <summary>
        /// Turns Mounts off and spawns a wolf. The game's have-saddle flag is set on it while a
        /// made-up riding mod is registered, and Graft must then add no saddle. Once that name is
        /// removed and no riding mod remains, Graft must add one.
        /// </summary>
        private static IEnumerator Saddles(TestPilot.Check c, object mounts)
        {
            PilotKit.Cfg(Features, "Mounts", false);
            yield return new WaitForSeconds(0.5f);
            GameObject made = PilotKit.Spawn("Wolf", PilotKit.Ahead(4f, 0f), 1);
            yield return new WaitForSeconds(0.5f);
            Tameable tame = made != null ? made.GetComponent<Tameable>() : null;
            ZNetView view = made != null ? made.GetComponent<ZNetView>() : null;
            // The early returns here skip restoring Mounts; All restores it at the end of the
            // suite.
            if (!c.Expect(tame != null && view != null && view.IsValid(), "no wolf to saddle"))
            {
                PilotKit.Remove(made);
                yield break;
            }
            // A wolf already carrying another mod's saddle cannot show the difference, so the
            // check is skipped.
            if (tame.m_saddle != null)
            {
                c.Skip("this wolf already has a saddle from another mod: " + tame.m_saddle.gameObject.name);
                PilotKit.Remove(made);
                yield break;
            }
            view.GetZDO().Set(ZDOVars.s_haveSaddleHash, true);
            Mounts.RidingMods.Add("Pilot riding mod");
            Mounts.Graft(tame);
            c.Put("with_rider", tame.m_saddle != null ? tame.m_saddle.gameObject.name : "none");
            c.Expect(tame.m_saddle == null, "CysaRa put its saddle over another mod's saddle");
            Mounts.RidingMods.Remove("Pilot riding mod");
            // Other loaded riding mods keep the list non-empty, so the adoption half can only run
            // when the test's name was the last one.
            if (Mounts.RidingMods.Count == 0)
            {
                Mounts.Graft(tame);
                c.Put("without_rider", tame.m_saddle != null ? tame.m_saddle.gameObject.name : "none");
                c.Expect(tame.m_saddle != null, "a saddled wolf with no riding mod left lost its saddle");
            }
            else
            {
                c.Note("other riding mods are loaded: " + string.Join(", ", Mounts.RidingMods));
            }
            PilotKit.Remove(made);
            PilotKit.Cfg(Features, "Mounts", mounts ?? false);
        }

        /// <summary>
        /// Runs only with Path of Valheiman loaded. It checks that CysaRa has stood aside for it,
        /// that its pt keys are not offered, and how saddles behave on a tamed wolf.
        /// </summary>
        private static IEnumerator Pov(TestPilot.Check c)
        {
            if (!CharacterImport.PovRunning())
            {
                c.Skip("Path of Valheiman is not loaded");
                yield break;
            }
            StepAside.Check();
            yield return new WaitForSeconds(1f);
            c.Put("aside_mod", StepAside.AsideMod("path_of_valheiman"));
            c.Expect(StepAside.AsideMod("path_of_valheiman") != null, "CysaRa did not step aside for Path of Valheiman");
            // Aside entries are named by section and entry joined with a slash.
            c.Expect(StepAside.IsAside("6 - World/Upgrade tree"), "the upgrade tree did not stand down");
            c.Expect(StepAside.IsAside("0 - Features/Professions"), "professions did not stand down");
            c.Expect(StepAside.IsAside("8 - Containers/Craft from nearby chests"), "crafting from nearby chests did not stand down");
            c.Put("riding_mods", string.Join(", ", Mounts.RidingMods));
            c.Expect(Mounts.RidingMods.Count > 0, "Path of Valheiman is not known as a riding mod");

            Clean();
            Plant();
            List<ImportMath.Summary> found = CharacterImport.Scan(Player.m_localPlayer);
            c.Expect(!found.Exists(s => s.Source == "pov"), "pt keys were offered while Path of Valheiman runs");

            PilotKit.Cfg(Features, "Mounts", true);
            yield return new WaitForSeconds(0.5f);
            GameObject made = PilotKit.Spawn("Wolf", PilotKit.Ahead(4f, 0f), 1);
            yield return new WaitForSeconds(0.5f);
            Tameable tame = made != null ? made.GetComponent<Tameable>() : null;
            Character chr = made != null ? made.GetComponent<Character>() : null;
            if (tame != null && chr != null)
            {
                chr.SetTamed(true);
                c.Put("wolf_saddle", tame.m_saddle != null ? tame.m_saddle.gameObject.name : "none");
                c.Put("wolf_saddle_item", tame.m_saddleItem != null ? tame.m_saddleItem.name : "none");
                string owner;
                c.Put("wolf_owner", Mounts.Owners.TryGetValue("Wolf", out owner) ? owner : "");
                int mine = 0;
                // Counts CysaRa seats among the wolf's direct children; more than one means a seat
                // was added twice.
                foreach (Transform t in made.transform) { if (t.name == "MP_Saddle") { mine++; } }
                c.Expect(mine <= 1, mine + " CysaRa saddle seats on one wolf");
                bool ours = tame.m_saddle != null && tame.m_saddle.gameObject.name == "MP_Saddle";
                c.Expect(ours || mine == 0, "a CysaRa seat was left under another mod's saddle");
                // When another mod's saddle is on the wolf, CysaRa must record that mod as the
                // wolf's owner and keep its own wolf saddle recipe disabled.
                if (!ours && tame.m_saddle != null)
                {
                    c.Expect(Mounts.Owners.ContainsKey("Wolf"), "another mod saddles wolves but our wolf saddle stays on the workbench");
                    MountKind kind;
                    c.Expect(!(Mounts.Kinds.TryGetValue("Wolf", out kind) && kind.Crafted != null && kind.Crafted.m_enabled), "our wolf saddle recipe is still open");
                }
                ItemDrop.ItemData lox = PilotKit.Make("SaddleLox", 1);
                // A lox saddle on CysaRa's wolf seat must make Explain return true.
                if (ours && lox != null)
                {
                    c.Expect(Mounts.Explain(tame, Player.m_localPlayer, lox), "the lox saddle on our wolf seat gave no reason");
                }
            }
            // Removes the wolf and the fake data planted above.
            PilotKit.Remove(made);
            Clean();
        }
    }
}
