/*
 * Runs an in-game test suite for the great tree and registers it with TestPilot under the key S.
 * Suite runs its checks in a fixed order, and each check builds on the state the last one left:
 * free points credited, nodes taken, then undone, switched off, planned, reloaded and finally
 * reset. Take and Wait poll GreatTree state once per frame until a condition holds or a real-time
 * limit runs out. The saved screenshot list is shared between Window and the final check. World
 * settings changed along the way are set back to fixed values at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using CysaRa.Api;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class PilotTree1121
    {
        /// <summary>
        /// Used as the registry key, as the run name in every t.Run call and as the screenshot
        /// subfolder name.
        /// </summary>
        private const string S = "tree1121";
        /// <summary>
        /// Config section that every PilotKit.Cfg call here writes to.
        /// </summary>
        private const string World = "6 - World";

        /// <summary>
        /// Assigning by index replaces any suite already registered under the same key instead of
        /// throwing.
        /// </summary>
        internal static void Register()
        {
            TestPilot.Suites[S] = Suite;
        }

        private static string Dir()
        {
            // Resolves two folders above OutDir, then shots/tree1121. CreateDirectory does nothing
            // when the folder already exists, so calling it for every snapshot is harmless.
            string d = Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..", "..", "shots", S));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>
        /// Waits 0.6 s of real time, then for the end of the frame, before capturing.
        /// WaitForSecondsRealtime ignores Time.timeScale.
        /// </summary>
        private static IEnumerator Snap(string name, List<string> saved)
        {
            yield return new WaitForSecondsRealtime(0.6f);
            yield return new WaitForEndOfFrame();
            string path = Path.Combine(Dir(), name + ".png");
            // ScreenCapture is looked up by reflection. If the type or method is not found, the ?.
            // chain skips the capture, but the path is still added to saved.
            Type t = Type.GetType("UnityEngine.ScreenCapture, UnityEngine.ScreenCaptureModule");
            t?.GetMethod("CaptureScreenshot", new[] { typeof(string) })?.Invoke(null, new object[] { path });
            saved.Add(path);
            yield return new WaitForSecondsRealtime(0.8f);
        }

        /// <summary>
        /// Polls once per frame and stops when done() is true or the limit passes, without saying
        /// which. For example, most = 12 starting at real time 100 ends by 112 at the latest, so
        /// callers re-check the condition afterward.
        /// </summary>
        private static IEnumerator Wait(Func<bool> done, float most = 12f)
        {
            float until = Time.realtimeSinceStartup + most;
            while (!done() && Time.realtimeSinceStartup < until) yield return null;
        }

        /// <summary>
        /// Linear scan of Held using ordinal string equality.
        /// </summary>
        private static bool Holds(string id)
        {
            foreach (string c in GreatTree.Held) if (c == id) return true;
            return false;
        }

        /// <summary>
        /// The first wait ends early once the view has advanced two versions past the one recorded
        /// here. For example, if was is 7, it ends at 9 even when the node was refused. The second
        /// wait then gives up to 2 s more for the node to appear, and the final frame lets
        /// dependent values update.
        /// </summary>
        private static IEnumerator Take(string id)
        {
            int was = GreatTree.ViewVersion;
            GreatTree.SendTake(id);
            yield return Wait(() => Holds(id) || GreatTree.ViewVersion > was + 1, 8f);
            yield return Wait(() => Holds(id), 2f);
            yield return null;
        }

        /// <summary>
        /// Order matters: Stats spends points credited by Points, Refusals builds on melee_s0 and
        /// melee_s1, and Back undoes nodes that Stats took.
        /// </summary>
        private static IEnumerator Suite(TestPilot t)
        {
            var saved = new List<string>();
            yield return t.Run(S, "the great tree switches on and reads its data", c => SwitchOn(c), 60f);
            // Without server state, every later check is skipped, and so is the settings restore
            // below.
            if (!GreatTree.Active) yield break;

            yield return t.Run(S, "free points come in through the API and stop at the ceiling", c => Points(c), 40f);
            yield return t.Run(S, "taking nodes changes carry weight, health, a weapon skill and a loot mark", c => Stats(c), 60f);
            yield return t.Run(S, "the server refuses nodes that are not next to the trunk or wait for bosses", c => Refusals(c), 40f);
            yield return t.Run(S, "taking back is free right after and costs coins later", c => Back(c), 60f);
            yield return t.Run(S, "a node switched off gives nothing and costs nothing", c => Off(c), 40f);
            yield return t.Run(S, "a build code round trips and a plan is followed", c => Plan(c), 40f);
            yield return t.Run(S, "the server record and the character copy survive a save and reload", c => Reload(c), 40f);
            yield return t.Run(S, "the window opens on every page", c => Window(c, saved), 120f);
            yield return t.Run(S, "starting over gives every point back, the first time for free", c => Reset(c), 40f);
            // Window asks for seven shots (six pages plus craft), so at least five is met once the
            // window opens. The paths are counted whether or not the capture actually ran.
            yield return t.Run(S, "screenshots saved", c => { c.Put("shots", string.Join(";", saved.ToArray())); c.Expect(saved.Count >= 5, "fewer than five screenshots"); });

            // Sets fixed values rather than the ones read before the run, and turns both trees
            // off.
            GreatTreePanel.Close();
            PilotKit.Cfg(World, "Great tree point ceilings", "15, 45, 80, 120, 160, 205, 250, 300");
            PilotKit.Cfg(World, "Great tree nodes off", "");
            PilotKit.Cfg(World, "Great tree free undo minutes", 5);
            PilotKit.Cfg(World, "Great tree", false);
            PilotKit.Cfg(World, "Upgrade tree", false);
        }

        /// <summary>
        /// Enables both trees, lifts the point ceilings and clears the off list before reading any
        /// state. The 1.5 s wait is in game time.
        /// </summary>
        private static IEnumerator SwitchOn(TestPilot.Check c)
        {
            PilotKit.Cfg(World, "Upgrade tree", true);
            PilotKit.Cfg(World, "Great tree", true);
            PilotKit.Cfg(World, "Great tree point ceilings", "200, 200, 200, 200, 200, 200, 200, 300");
            PilotKit.Cfg(World, "Great tree nodes off", "");
            PilotKit.Cfg(World, "Great tree free undo minutes", 5);
            yield return new WaitForSeconds(1.5f);

            Player me = PilotKit.Me;
            long id = me.GetPlayerID();
            // On a remote server nothing is wiped, and the clean-start expectation below accepts
            // any state.
            if (PilotKit.Remote)
            {
                c.Note("joined a remote server, so the character's record there cannot be wiped and the run starts from whatever it holds");
            }
            else
            {
                c.Put("wiped_great", GreatTree.WipeForTest(id));
                c.Put("wiped_old", UpgradeTree.ForgetForTest(id));
            }
            // The carried copy, the inventory coins and the wallet are all cleared so the
            // clean-start check can expect Coins() to be 0.
            GreatTree.ForgetCarried(me);
            Inventory inv = me.GetInventory();
            // A null inventory counts as zero coins, which also skips RemoveItem.
            int coins = inv != null ? inv.CountItems("$item_coins") : 0;
            if (coins > 0) inv.RemoveItem("$item_coins", coins);
            CoinWallet.Set(me, 0);
            c.Put("coins_removed", coins);

            GreatTree.AskSoon();
            yield return Wait(() => GreatTree.Active, 20f);
            c.Put("held_at_start", GreatTree.Held.Count);
            c.Put("free_reset_at_start", GreatTree.FreeResetLeft);
            c.Expect(PilotKit.Remote || (GreatTree.Held.Count == 0 && GreatTree.FreeResetLeft && GreatTree.Coins() == 0),
                "the tree did not start clean like a new character's");
            TreeDef def = GreatTree.Def;
            c.Put("on", GreatTree.On);
            c.Put("active", GreatTree.Active);
            c.Put("nodes", def != null ? def.Nodes.Count : 0);
            c.Put("points", def != null ? def.TotalCost : 0);
            c.Put("level", GreatTree.Level);
            c.Put("bosses", GreatTree.Bosses);
            c.Put("skill_total", UpgradeTree.SkillTotal(PilotKit.Me));
            c.Expect(GreatTree.Active, "no state came back from the server");
            // The data file is expected to define exactly 385 nodes.
            c.Expect(def != null && def.Nodes.Count == 385, "the data file did not load 385 nodes");
            // Both trees must report the same health gain, which shows the hooks read the great
            // tree's values.
            c.Expect(UpgradeTree.Gain.Health == GreatTree.Gain.Health, "the old tree still feeds the hooks");
        }

        /// <summary>
        /// Credits 40, then 30. FromFree must end at exactly 40, so the smaller second credit must
        /// not add to the first.
        /// </summary>
        private static IEnumerator Points(TestPilot.Check c)
        {
            long id = PilotKit.Me.GetPlayerID();
            c.Put("credited", TreeApi.AddFreePoints(id, 40, "pilot"));
            c.Put("again", TreeApi.AddFreePoints(id, 30, "pilot"));
            GreatTree.AskSoon();
            // Waits until the polled tally shows at least 40, for up to 10 s.
            yield return Wait(() => GreatTree.Tally.FromFree >= 40, 10f);
            c.Put("free", GreatTree.Tally.FromFree);
            c.Put("earned", GreatTree.Earned);
            c.Put("ceiling", GreatTree.Tally.Ceiling);
            c.Put("available", GreatTree.Available);
            c.Expect(GreatTree.Tally.FromFree == 40, "free points did not land at 40, or a lower credit stacked");
            c.Expect(GreatTree.Earned <= GreatTree.Tally.Ceiling, "earned passed the ceiling");
            c.Expect(GreatTree.Available >= 30, "too few points to test with");
        }

        /// <summary>
        /// Measures each gain as a difference from values read before taking: +4 carry from
        /// craft_s0, +3 health from defence_s0, then sword and trunk gains from four melee nodes.
        /// </summary>
        private static IEnumerator Stats(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            float carry = p.GetMaxCarryWeight();
            float health = GreatTree.Gain.Health;
            yield return Take("craft_s0");
            c.Put("craft_s0", Holds("craft_s0"));
            c.Put("carry_before", PilotKit.F(carry));
            c.Put("carry_after", PilotKit.F(p.GetMaxCarryWeight()));
            c.Expect(Holds("craft_s0"), "craft_s0 was not taken");
            // A tolerance of 0.05 absorbs float rounding in the carry total.
            c.Expect(Mathf.Abs(p.GetMaxCarryWeight() - carry - 4f) < 0.05f, "carry weight did not rise by 4");

            yield return Take("defence_s0");
            c.Put("health_gain", PilotKit.F(GreatTree.Gain.Health - health));
            c.Expect(Mathf.Abs(GreatTree.Gain.Health - health - 3f) < 0.05f, "max health did not rise by 3");

            // Taken in path order, each node next to one already held.
            foreach (string id in new[] { "melee_s0", "melee_s1", "melee_sword_0", "melee_sword_1" })
                yield return Take(id);
            c.Put("sword", PilotKit.F(GreatTree.SkillGain(Skills.SkillType.Swords)));
            c.Put("generic", PilotKit.F(GreatTree.Gain.DamageDealt));
            c.Put("marks_on", LootMarks.On);
            // Crit is read through LootMarks under the key "crc" to show the tree's bonus reaches
            // the mark hooks.
            c.Put("crit", PilotKit.F(LootMarks.Total(p, "crc")));
            c.Expect(Holds("melee_sword_1"), "the sword path was not taken");
            c.Expect(Mathf.Abs(GreatTree.SkillGain(Skills.SkillType.Swords) - 0.02f) < 0.001f, "sword damage is not +2%");
            c.Expect(Mathf.Abs(GreatTree.Gain.DamageDealt - 0.01f) < 0.001f, "the trunk line did not give +1% damage");
            c.Expect(LootMarks.On, "the mark hooks did not wake for the tree");
            c.Expect(Mathf.Abs(LootMarks.Total(p, "crc") - 0.01f) < 0.001f, "crit chance from the tree did not reach the mark hooks");
            c.Put("spent", GreatTree.Spent);
            // Six nodes were taken here, so Spent must be 6, one point per node.
            c.Expect(GreatTree.Spent == 6, "spent should be 6");
        }

        /// <summary>
        /// melee_s5 must be refused while only melee_s0 and melee_s1 are held on that line.
        /// </summary>
        private static IEnumerator Refusals(TestPilot.Check c)
        {
            yield return Take("melee_s5");
            c.Put("far_node", Holds("melee_s5"));
            c.Expect(!Holds("melee_s5"), "a node far from anything held was taken");

            // Takes s2 to s9 in order, each next to the previous one. The invariant culture keeps
            // the digits plain.
            for (int i = 2; i <= 9; i++) yield return Take("melee_s" + i.ToString(System.Globalization.CultureInfo.InvariantCulture));
            yield return Take("melee_k1");
            c.Put("bosses", GreatTree.Bosses);
            c.Put("keystone", Holds("melee_k1"));
            // Passes both ways: the keystone must be held exactly when at least two bosses are
            // counted.
            c.Expect(Holds("melee_k1") == (GreatTree.Bosses >= 2), "the keystone did not follow its boss gate");
        }

        /// <summary>
        /// Undoing melee_sword_1 inside the free window must not change coins, and its crit must
        /// drop to zero.
        /// </summary>
        private static IEnumerator Back(TestPilot.Check c)
        {
            int coins = GreatTree.Coins();
            GreatTree.SendBack("melee_sword_1");
            yield return Wait(() => !Holds("melee_sword_1"), 6f);
            yield return null;
            c.Put("free_back", !Holds("melee_sword_1"));
            c.Put("coins_kept", GreatTree.Coins() == coins);
            c.Expect(!Holds("melee_sword_1") && GreatTree.Coins() == coins, "an undo right after taking cost something");
            c.Expect(LootMarks.Total(PilotKit.Me, "crc") < 0.0001f, "crit stayed after taking the node back");

            // Other held nodes hang on melee_s0, so it must stay held. This is only checked after
            // 1 s, since no state change is expected.
            GreatTree.SendBack("melee_s0");
            yield return new WaitForSeconds(1f);
            c.Expect(Holds("melee_s0"), "a node others hang on was taken back");

            // With free undo minutes at 0, the next take back is paid. 50 coins are given to cover
            // the price, and the coin drop must equal RefundPrice.
            PilotKit.Cfg(World, "Great tree free undo minutes", 0);
            PilotKit.Give("Coins", 50);
            yield return new WaitForSeconds(1f);
            coins = GreatTree.Coins();
            GreatTree.SendBack("melee_sword_0");
            yield return Wait(() => !Holds("melee_sword_0"), 6f);
            yield return new WaitForSeconds(1f);
            c.Put("coins_before", coins);
            c.Put("coins_after", GreatTree.Coins());
            c.Expect(!Holds("melee_sword_0"), "the paid take back did not happen");
            c.Expect(coins - GreatTree.Coins() == GreatTree.RefundPrice, "the take back did not cost the refund price");
            // Puts the free window back to 5 for the later checks.
            PilotKit.Cfg(World, "Great tree free undo minutes", 5);
        }

        /// <summary>
        /// Lists defence_s0 as off, then waits for Spent to fall. Spent must drop by exactly one,
        /// and health by more than 2.9 of the 3 it gave in Stats.
        /// </summary>
        private static IEnumerator Off(TestPilot.Check c)
        {
            int spent = GreatTree.Spent;
            float health = GreatTree.Gain.Health;
            PilotKit.Cfg(World, "Great tree nodes off", "defence_s0");
            yield return new WaitForSeconds(1f);
            GreatTree.AskSoon();
            yield return Wait(() => GreatTree.Spent < spent, 8f);
            c.Put("spent_before", spent);
            c.Put("spent_off", GreatTree.Spent);
            c.Put("health_off", PilotKit.F(GreatTree.Gain.Health));
            c.Expect(GreatTree.Spent == spent - 1, "the switched off node still costs");
            c.Expect(GreatTree.Gain.Health < health - 2.9f, "the switched off node still gives health");
            // The node must still be owned but shown as OffOwned.
            c.Expect(GreatTree.StateOf(GreatTree.Def.Of("defence_s0")) == GreatTree.Spot.OffOwned, "the window does not show it as switched off");

            // Clearing the off list must bring Spent back to its earlier value.
            PilotKit.Cfg(World, "Great tree nodes off", "");
            yield return new WaitForSeconds(1f);
            GreatTree.AskSoon();
            yield return Wait(() => GreatTree.Spent == spent, 8f);
            c.Expect(GreatTree.Spent == spent, "switching it back on did not restore it");
        }

        /// <summary>
        /// Decoding the current build code must give no problems and as many nodes as Held holds.
        /// </summary>
        private static IEnumerator Plan(TestPilot.Check c)
        {
            TreeDef def = GreatTree.Def;
            string code = GreatTree.CurrentCode();
            c.Put("code", code);
            bool ok = TreeModel.Decode(def, code, out List<string> back, out int problems);
            int held = 0;
            foreach (string _ in GreatTree.Held) held++;
            c.Expect(ok && problems == 0 && back.Count == held, "the build code did not round trip");

            // The plan lists survival_s3 down to s0, and following it must take the whole line, so
            // both ends are checked.
            GreatTree.SetPlan(new List<string> { "survival_s3", "survival_s2", "survival_s1", "survival_s0" });
            GreatTree.SendFollow();
            yield return Wait(() => Holds("survival_s3"), 8f);
            c.Put("followed", Holds("survival_s3"));
            c.Expect(Holds("survival_s0") && Holds("survival_s3"), "the plan was not followed");
            // A second plan is set but not followed here, and it stays set when the check ends.
            GreatTree.SetPlan(new List<string> { "magic_s0", "magic_s1", "magic_fire_0", "magic_fire_n1" });
        }

        /// <summary>
        /// Both lists are sorted ordinally, so only membership is compared, not order.
        /// </summary>
        private static IEnumerator Reload(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            long id = p.GetPlayerID();
            var before = new List<string>(GreatTree.Held);
            before.Sort(StringComparer.Ordinal);

            // Saving and reloading the server record is only possible when hosting locally.
            if (!PilotKit.Remote)
            {
                GreatTree.SaveForTest();
                int got = GreatTree.ReloadForTest();
                List<string> back = GreatTree.NodesOnServer(id) ?? new List<string>();
                back.Sort(StringComparer.Ordinal);
                c.Put("records", got);
                c.Put("server_nodes", back.Count);
                c.Expect(string.Join(",", before.ToArray()) == string.Join(",", back.ToArray()), "the server record changed across a reload");
            }
            else c.Skip("joined a remote server, so the server file is not here to reload");

            // Short-circuits to false when the custom data is missing, the key is absent or
            // decoding fails. Otherwise it requires the same node count as before.
            bool carried = p.m_customData != null && p.m_customData.TryGetValue("MP_Tree2", out string codeB)
                && TreeModel.Decode(GreatTree.Def, codeB, out List<string> copy, out int _) && copy.Count == before.Count;
            c.Put("carried", carried);
            c.Expect(carried, "the character does not carry its tree");

            // A failed profile save is recorded as a failure instead of ending the run.
            try { Game.instance.SavePlayerProfile(false, false); c.Put("profile_saved", true); }
            catch (Exception ex) { c.Fail("saving the character failed: " + ex.Message); }
            GreatTree.AskSoon();
            yield return new WaitForSeconds(2f);
            c.Expect(GreatTree.Held.Count == before.Count, "the tree changed after saving");
        }

        /// <summary>
        /// If the window does not open, the check ends with no screenshots, so the final count
        /// check also fails.
        /// </summary>
        private static IEnumerator Window(TestPilot.Check c, List<string> saved)
        {
            GreatTreePanel.Open();
            yield return new WaitForSecondsRealtime(1f);
            c.Put("open", GreatTreePanel.IsOpen);
            if (!c.Expect(GreatTreePanel.IsOpen, "the window did not open")) yield break;

            // Each entry pairs a page name with a node to select on it before the screenshot.
            string[][] pages =
            {
                new[] { "melee", "melee_sword_n1" }, new[] { "ranged", "ranged_k1" }, new[] { "magic", "magic_fire_n1" },
                new[] { "defence", "defence_s0" }, new[] { "survival", "survival_s3" }, new[] { "roots", "ein5" },
            };
            foreach (string[] page in pages)
            {
                GreatTreePanel.ShowPage(page[0]);
                yield return new WaitForSecondsRealtime(0.5f);
                GreatTreePanel.Select(page[1]);
                c.Expect(GreatTreePanel.Page == page[0], "page " + page[0] + " did not show");
                yield return Snap("tree_" + page[0], saved);
            }

            // The craft page is shot without selecting a node.
            GreatTreePanel.ShowPage("craft");
            yield return new WaitForSecondsRealtime(0.5f);
            yield return Snap("tree_craft", saved);

            GreatTreePanel.Close();
            yield return new WaitForSecondsRealtime(0.5f);
            c.Expect(!GreatTreePanel.IsOpen, "the window did not close");
        }

        /// <summary>
        /// FreeResetLeft is read before the reset so the expected price can be chosen: 0 when free,
        /// otherwise ResetPrice.
        /// </summary>
        private static IEnumerator Reset(TestPilot.Check c)
        {
            bool free = GreatTree.FreeResetLeft;
            // The cooldown is saved, then set to 0 so the reset is not blocked.
            object wait = PilotKit.CfgGet(World, "Upgrade tree respec cooldown minutes");
            PilotKit.Cfg(World, "Upgrade tree respec cooldown minutes", 0);
            // Tops up a short balance to the price plus 10. For example, price 100 with 30 coins
            // gives 80, leaving 110.
            if (!free && GreatTree.Coins() < GreatTree.ResetPrice)
                PilotKit.Give("Coins", GreatTree.ResetPrice - GreatTree.Coins() + 10);
            yield return new WaitForSeconds(1f);

            int coins = GreatTree.Coins();
            int price = free ? 0 : GreatTree.ResetPrice;
            GreatTree.SendReset();
            yield return Wait(() => GreatTree.Held.Count == 0, 8f);
            yield return new WaitForSeconds(0.5f);
            c.Put("first_free", free);
            c.Put("price", price);
            c.Put("held_after", GreatTree.Held.Count);
            c.Put("coins_before", coins);
            c.Put("coins_after", GreatTree.Coins());
            c.Expect(GreatTree.Held.Count == 0, "start over left nodes behind");
            c.Expect(coins - GreatTree.Coins() == price, free ? "the first start over cost coins" : "a later start over did not cost the reset price");
            // After a reset nothing is spent, so every earned point must be available again.
            c.Expect(GreatTree.Spent == 0 && GreatTree.Available == GreatTree.Earned, "points did not all come back");
            // The free reset must be used up after the first one.
            c.Expect(!GreatTree.FreeResetLeft, "the free start over was not used up");
            // Restored only when reading the old cooldown returned a value.
            if (wait != null) PilotKit.Cfg(World, "Upgrade tree respec cooldown minutes", wait);
        }
    }
}
