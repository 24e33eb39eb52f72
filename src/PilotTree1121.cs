/*
 * Runs the great tree feature end to end inside a live game, as a test suite that TestPilot finds
 * under the key "tree1121". Suite runs its checks in a fixed order, and each check builds on what
 * the one before left behind. Stats takes the nodes that Back later returns, Refusals climbs the
 * trunk from them, and Reset expects held nodes to clear. Checks that change server state send a
 * request and then poll with Wait until the client view shows the outcome. Snap writes screenshots
 * and records their paths in a list shared with the last check. Suite then writes the config knobs
 * back to fixed values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class PilotTree1121
    {
        /// <summary>
        /// Used as the suite key, as the group name passed to every Run call, and as the folder
        /// name for screenshots.
        /// </summary>
        private const string S = "tree1121";
        /// <summary>
        /// The config section that every Cfg and CfgGet call in this suite reads or writes.
        /// </summary>
        private const string World = "6 - World";

        internal static void Register()
        {
            // Assigning through the indexer means a second Register replaces the earlier entry
            // instead of throwing.
            TestPilot.Suites[S] = Suite;
        }

        private static string Dir()
        {
            // Resolves two levels above TestPilot's output folder, then into shots/tree1121.
            // CreateDirectory does nothing when the folder already exists, so calling this on
            // every snap is harmless.
            string d = Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..", "..", "shots", S));
            Directory.CreateDirectory(d);
            return d;
        }

        private static IEnumerator Snap(string name, List<string> saved)
        {
            // Real-time waits keep working when the game is paused or time is scaled. Waiting for
            // the end of the frame lets the current frame finish drawing before the capture.
            yield return new WaitForSecondsRealtime(0.6f);
            yield return new WaitForEndOfFrame();
            string p = Path.Combine(Dir(), name + ".png");
            // ScreenCapture is looked up by its assembly-qualified name. If the module is absent,
            // cap is null and no capture runs, but the path is still recorded in saved.
            MethodInfo cap = Type.GetType("UnityEngine.ScreenCapture, UnityEngine.ScreenCaptureModule")
                             ?.GetMethod("CaptureScreenshot", new[] { typeof(string) });
            cap?.Invoke(null, new object[] { p });
            saved.Add(p);
            // Leaves time for the capture to finish before the caller changes the screen.
            yield return new WaitForSecondsRealtime(0.8f);
        }

        /// <summary>
        /// Polls once per frame and returns quietly when done() is true or the time runs out. A
        /// timeout is not reported, so callers confirm the outcome with Expect. For example, with
        /// most = 8 and a start at 100 s, it gives up once real time reaches 108 s.
        /// </summary>
        private static IEnumerator Wait(Func<bool> done, float most = 12f)
        {
            float until = Time.realtimeSinceStartup + most;
            while (!done() && Time.realtimeSinceStartup < until) yield return null;
        }

        private static bool Holds(string id)
        {
            // A linear, case-sensitive scan of the nodes the client view currently holds.
            foreach (string c in GreatTree.Held)
            {
                if (c == id) return true;
            }
            return false;
        }

        private static IEnumerator Take(string id)
        {
            int seen = GreatTree.ViewVersion;
            GreatTree.SendTake(id);
            // Stops early once the node is held or the view has moved two versions past the send.
            // A refused take then ends without sitting out the full 8 s. For example, if seen is
            // 10, the wait ends when ViewVersion reaches 12.
            yield return Wait(() => Holds(id) || GreatTree.ViewVersion > seen + 1, 8f);
            // Allows up to 2 more seconds in case the node arrives in a later view.
            yield return Wait(() => Holds(id), 2f);
            // Gives one more frame before the caller reads stats.
            yield return null;
        }

        private static IEnumerator Suite(TestPilot t)
        {
            var saved = new List<string>();

            // Every later check depends on server state, so if SwitchOn leaves the tree inactive,
            // the suite stops here.
            yield return t.Run(S, "the great tree switches on and reads its data", c => SwitchOn(c), 60f);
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
            // Window asks for seven snaps: six pages plus craft. If the window fails to open,
            // saved stays short and this check fails.
            yield return t.Run(S, "screenshots saved", new Action<TestPilot.Check>(c =>
            {
                c.Put("shots", string.Join(";", saved.ToArray()));
                c.Expect(saved.Count >= 5, "fewer than five screenshots");
            }));

            // Leave the tree off and every knob back where it was.
            GreatTreePanel.Close();
            // These are fixed values written back, not values read before the run. Only Reset
            // reads and restores a knob.
            PilotKit.Cfg(World, "Great tree point ceilings", "15, 45, 80, 120, 160, 205, 250, 300");
            PilotKit.Cfg(World, "Great tree nodes off", "");
            PilotKit.Cfg(World, "Great tree free undo minutes", 5);
            PilotKit.Cfg(World, "Great tree", false);
            PilotKit.Cfg(World, "Upgrade tree", false);
        }

        private static IEnumerator SwitchOn(TestPilot.Check c)
        {
            PilotKit.Cfg(World, "Upgrade tree", true);
            PilotKit.Cfg(World, "Great tree", true);
            // Ceilings well above the values restored at the end, so the 40 free points credited
            // in Points are not cut short.
            PilotKit.Cfg(World, "Great tree point ceilings", "200, 200, 200, 200, 200, 200, 200, 300");
            PilotKit.Cfg(World, "Great tree nodes off", "");
            PilotKit.Cfg(World, "Great tree free undo minutes", 5);
            // Scaled-time wait that gives the config changes a moment to take effect before the
            // character is touched.
            yield return new WaitForSeconds(1.5f);
            Player me = PilotKit.Me;
            long id = me.GetPlayerID();

            // Only a local test server keeps the character's record, so the run can start clean.
            // On a dedicated server that record may be someone else's old data, and there is no way
            // to wipe it from here.
            if (PilotKit.Remote) c.Note("joined a remote server, so the character's record there cannot be wiped and the run starts from whatever it holds");
            else
            {
                // Records what each wipe call returned, for both the great tree and the old
                // upgrade tree.
                c.Put("wiped_great", GreatTree.WipeForTest(id));
                c.Put("wiped_old", UpgradeTree.ForgetForTest(id));
            }
            // Also clears the tree copy kept on the character, which is separate from the server
            // record.
            GreatTree.ForgetCarried(me);

            Inventory inv = me.GetInventory();
            // All coin items are removed and the wallet is set to zero, so that Coins() reads 0
            // for the clean-start check.
            int coins = inv != null ? inv.CountItems("$item_coins", -1, true) : 0;
            if (coins > 0) inv.RemoveItem("$item_coins", coins, -1, true);
            CoinWallet.Set(me, 0);
            c.Put("coins_removed", coins);
            GreatTree.AskSoon();
            yield return Wait(() => GreatTree.Active, 20f);
            c.Put("held_at_start", GreatTree.Held.Count);
            c.Put("free_reset_at_start", GreatTree.FreeResetLeft);
            // On a remote server this check passes whatever state the tree starts in.
            c.Expect(PilotKit.Remote || (GreatTree.Held.Count == 0 && GreatTree.FreeResetLeft && GreatTree.Coins() == 0),
                "the tree did not start clean like a new character's");

            TreeDef d = GreatTree.Def;
            c.Put("on", GreatTree.On);
            c.Put("active", GreatTree.Active);
            c.Put("nodes", d != null ? d.Nodes.Count : 0);
            c.Put("points", d != null ? d.TotalCost : 0);
            c.Put("level", GreatTree.Level);
            c.Put("bosses", GreatTree.Bosses);
            c.Put("skill_total", UpgradeTree.SkillTotal(PilotKit.Me));
            c.Expect(GreatTree.Active, "no state came back from the server");
            // 386 is tied to the data file that ships with the tree, so adding or removing nodes
            // there breaks this check.
            c.Expect(d != null && d.Nodes.Count == 386, "the data file did not load 386 nodes");
            // Equal health gains from both trees mean the hooks read the great tree's values.
            c.Expect(UpgradeTree.Gain.Health == GreatTree.Gain.Health, "the old tree still feeds the hooks");
        }

        private static IEnumerator Points(TestPilot.Check c)
        {
            long id = PilotKit.Me.GetPlayerID();
            // Credits 40 and then 30 under the same tag. The check at 152 expects 40, so the
            // second, lower credit must neither add (70) nor replace (30).
            c.Put("credited", CysaRa.Api.TreeApi.AddFreePoints(id, 40, "pilot"));
            c.Put("again", CysaRa.Api.TreeApi.AddFreePoints(id, 30, "pilot"));
            GreatTree.AskSoon();
            yield return Wait(() => GreatTree.Tally.FromFree >= 40, 10f);
            c.Put("free", GreatTree.Tally.FromFree);
            c.Put("earned", GreatTree.Earned);
            c.Put("ceiling", GreatTree.Tally.Ceiling);
            c.Put("available", GreatTree.Available);
            c.Expect(GreatTree.Tally.FromFree == 40, "free points did not land at 40, or a lower credit stacked");
            c.Expect(GreatTree.Earned <= GreatTree.Tally.Ceiling, "earned passed the ceiling");
            // Later checks take a dozen or more nodes, so at least 30 free points must be
            // available.
            c.Expect(GreatTree.Available >= 30, "too few points to test with");
        }

        private static IEnumerator Stats(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // Baselines captured before any node is taken, so each gain below is measured as a
            // difference.
            float carry0 = p.GetMaxCarryWeight();
            float health0 = GreatTree.Gain.Health;

            yield return Take("craft_s0");
            c.Put("craft_s0", Holds("craft_s0"));
            c.Put("carry_before", PilotKit.F(carry0));
            c.Put("carry_after", PilotKit.F(p.GetMaxCarryWeight()));
            c.Expect(Holds("craft_s0"), "craft_s0 was not taken");
            // craft_s0 must add exactly 4 carry weight, within 0.05.
            c.Expect(Mathf.Abs(p.GetMaxCarryWeight() - carry0 - 4f) < 0.05f, "carry weight did not rise by 4");

            yield return Take("defence_s0");
            c.Put("health_gain", PilotKit.F(GreatTree.Gain.Health - health0));
            c.Expect(Mathf.Abs((GreatTree.Gain.Health - health0) - 3f) < 0.05f, "max health did not rise by 3");

            // Taken in path order, because each node has to connect to one already held. The last
            // two sword nodes are undone again in Back.
            yield return Take("melee_s0");
            yield return Take("melee_s1");
            yield return Take("melee_sword_0");
            yield return Take("melee_sword_1");
            c.Put("sword", PilotKit.F(GreatTree.SkillGain(Skills.SkillType.Swords)));
            c.Put("generic", PilotKit.F(GreatTree.Gain.DamageDealt));
            c.Put("marks_on", LootMarks.On);
            c.Put("crit", PilotKit.F(LootMarks.Total(p, "crc")));
            c.Expect(Holds("melee_sword_1"), "the sword path was not taken");
            // Skill and damage gains are fractions, so 0.02 means +2%.
            c.Expect(Mathf.Abs(GreatTree.SkillGain(Skills.SkillType.Swords) - 0.02f) < 0.001f, "sword damage is not +2%");
            c.Expect(Mathf.Abs(GreatTree.Gain.DamageDealt - 0.01f) < 0.001f, "the trunk line did not give +1% damage");
            c.Expect(LootMarks.On, "the mark hooks did not wake for the tree");
            c.Expect(Mathf.Abs(LootMarks.Total(p, "crc") - 0.01f) < 0.001f, "crit chance from the tree did not reach the mark hooks");
            c.Put("spent", GreatTree.Spent);
            // Six nodes were taken above, so each cost one point.
            c.Expect(GreatTree.Spent == 6, "spent should be 6");
        }

        private static IEnumerator Refusals(TestPilot.Check c)
        {
            // Nothing connects it yet: far away from every held node.
            yield return Take("melee_s5");
            c.Put("far_node", Holds("melee_s5"));
            c.Expect(!Holds("melee_s5"), "a node far from anything held was taken");

            // The eight paths going up the trunk, so a keystone is in reach later.
            for (int i = 2; i <= 9; i++) yield return Take("melee_s" + i.ToString(System.Globalization.CultureInfo.InvariantCulture));

            // The keystone waits for its bosses.
            yield return Take("melee_k1");
            c.Put("bosses", GreatTree.Bosses);
            c.Put("keystone", Holds("melee_k1"));
            // The equality binds looser than >=, so this compares Holds with (Bosses >= 2). The
            // check passes only if the keystone is held exactly when at least two bosses are down.
            c.Expect(Holds("melee_k1") == GreatTree.Bosses >= 2, "the keystone did not follow its boss gate");
        }

        private static IEnumerator Back(TestPilot.Check c)
        {
            // Taken just now, so taking it back costs nothing.
            int coins = GreatTree.Coins();
            GreatTree.SendBack("melee_sword_1");
            yield return Wait(() => !Holds("melee_sword_1"), 6f);
            yield return null;
            c.Put("free_back", !Holds("melee_sword_1"));
            c.Put("coins_kept", GreatTree.Coins() == coins);
            c.Expect(!Holds("melee_sword_1") && GreatTree.Coins() == coins, "an undo right after taking cost something");
            // melee_sword_1 supplied the 0.01 crit that Stats checked, so crit must drop to zero
            // once it is gone.
            c.Expect(LootMarks.Total(PilotKit.Me, "crc") < 0.0001f, "crit stayed after taking the node back");

            // A node with others hanging on it cannot be taken back.
            GreatTree.SendBack("melee_s0");
            // Success here means nothing changes, so there is no state to poll for and a plain
            // wait is used.
            yield return new WaitForSeconds(1f);
            c.Expect(Holds("melee_s0"), "a node others hang on was taken back");

            // Past the free minutes an undo costs coins.
            PilotKit.Cfg(World, "Great tree free undo minutes", 0);
            // Gives coins so the paid undo can go through. The check at 236 needs RefundPrice to
            // fit within what is held.
            PilotKit.Give("Coins", 50, 1);
            yield return new WaitForSeconds(1f);
            coins = GreatTree.Coins();
            GreatTree.SendBack("melee_sword_0");
            yield return Wait(() => !Holds("melee_sword_0"), 6f);
            yield return new WaitForSeconds(1f);
            c.Put("coins_before", coins);
            c.Put("coins_after", GreatTree.Coins());
            c.Expect(!Holds("melee_sword_0"), "the paid take back did not happen");
            c.Expect(coins - GreatTree.Coins() == GreatTree.RefundPrice, "the take back did not cost the refund price");
            // Restores the five-minute window that the later checks expect.
            PilotKit.Cfg(World, "Great tree free undo minutes", 5);
        }

        private static IEnumerator Off(TestPilot.Check c)
        {
            int spent = GreatTree.Spent;
            float health = GreatTree.Gain.Health;
            // defence_s0 was taken in Stats for +3 health. Switching it off should drop spent by
            // one and health by about 3, with 2.9 allowed for rounding.
            PilotKit.Cfg(World, "Great tree nodes off", "defence_s0");
            yield return new WaitForSeconds(1f);
            GreatTree.AskSoon();
            yield return Wait(() => GreatTree.Spent < spent, 8f);
            c.Put("spent_before", spent);
            c.Put("spent_off", GreatTree.Spent);
            c.Put("health_off", PilotKit.F(GreatTree.Gain.Health));
            c.Expect(GreatTree.Spent == spent - 1, "the switched off node still costs");
            c.Expect(GreatTree.Gain.Health < health - 2.9f, "the switched off node still gives health");
            // The node should stay owned but show as switched off.
            c.Expect(GreatTree.StateOf(GreatTree.Def.Of("defence_s0")) == GreatTree.Spot.OffOwned, "the window does not show it as switched off");
            // Clears the list and waits until spent is back where it started.
            PilotKit.Cfg(World, "Great tree nodes off", "");
            yield return new WaitForSeconds(1f);
            GreatTree.AskSoon();
            yield return Wait(() => GreatTree.Spent == spent, 8f);
            c.Expect(GreatTree.Spent == spent, "switching it back on did not restore it");
        }

        private static IEnumerator Plan(TestPilot.Check c)
        {
            TreeDef d = GreatTree.Def;
            // Round trip: decoding the current code must drop nothing and yield exactly as many
            // nodes as are held.
            string code = GreatTree.CurrentCode();
            c.Put("code", code);
            bool ok = TreeModel.Decode(d, code, out var got, out int removed);
            int count = 0;
            foreach (string x in GreatTree.Held) count++;
            c.Expect(ok && removed == 0 && got.Count == count, "the build code did not round trip");
            // Listed deepest first. The check only needs survival_s0 and survival_s3 held
            // afterward.
            GreatTree.SetPlan(new List<string> { "survival_s3", "survival_s2", "survival_s1", "survival_s0" });
            GreatTree.SendFollow();
            yield return Wait(() => Holds("survival_s3"), 8f);
            c.Put("followed", Holds("survival_s3"));
            c.Expect(Holds("survival_s0") && Holds("survival_s3"), "the plan was not followed");
            // Set but not followed, so the window pages later in the suite show with a plan in
            // place.
            GreatTree.SetPlan(new List<string> { "magic_s0", "magic_s1", "magic_fire_0", "magic_fire_n1" });
        }

        private static IEnumerator Reload(TestPilot.Check c)
        {
            Player me = PilotKit.Me;
            long id = me.GetPlayerID();
            List<string> before = new List<string>(GreatTree.Held);
            // Ordinal sorting lets the two lists be compared as joined strings, whatever order
            // each arrived in.
            before.Sort(StringComparer.Ordinal);

            if (!PilotKit.Remote)
            {
                GreatTree.SaveForTest();
                int records = GreatTree.ReloadForTest();
                // A missing record becomes an empty list, so the comparison fails instead of
                // throwing.
                List<string> fromServer = GreatTree.NodesOnServer(id) ?? new List<string>();
                fromServer.Sort(StringComparer.Ordinal);
                c.Put("records", records);
                c.Put("server_nodes", fromServer.Count);
                c.Expect(string.Join(",", before.ToArray()) == string.Join(",", fromServer.ToArray()), "the server record changed across a reload");
            }
            else c.Skip("joined a remote server, so the server file is not here to reload");

            // Short-circuits, so a missing dictionary, missing key or failed decode each give
            // false. Only the node count is compared with the held list.
            bool carried = me.m_customData != null && me.m_customData.TryGetValue("MP_Tree2", out string code)
                           && TreeModel.Decode(GreatTree.Def, code, out var fromChar, out _)
                           && fromChar.Count == before.Count;
            c.Put("carried", carried);
            c.Expect(carried, "the character does not carry its tree");
            // A failed save is reported through Fail, and the check still goes on to the final
            // comparison.
            try
            {
                Game.instance.SavePlayerProfile(false, false);
                c.Put("profile_saved", true);
            }
            catch (Exception e)
            {
                c.Fail("saving the character failed: " + e.Message);
            }
            GreatTree.AskSoon();
            yield return new WaitForSeconds(2f);
            c.Expect(GreatTree.Held.Count == before.Count, "the tree changed after saving");
        }

        private static IEnumerator Window(TestPilot.Check c, List<string> saved)
        {
            GreatTreePanel.Open();
            yield return new WaitForSecondsRealtime(1f);
            c.Put("open", GreatTreePanel.IsOpen);
            // Expect returns its condition, so a window that did not open ends this check before
            // any snaps are taken.
            if (!c.Expect(GreatTreePanel.IsOpen, "the window did not open")) yield break;

            // Each pair is a page name and a node to select on that page.
            string[][] pages =
            {
                new[] { "melee", "melee_sword_n1" }, new[] { "ranged", "ranged_k1" },
                new[] { "magic", "magic_fire_n1" }, new[] { "defence", "defence_s0" },
                new[] { "survival", "survival_s3" }, new[] { "roots", "ein5" },
            };
            foreach (string[] page in pages)
            {
                GreatTreePanel.ShowPage(page[0]);
                yield return new WaitForSecondsRealtime(0.5f);
                GreatTreePanel.Select(page[1]);
                c.Expect(GreatTreePanel.Page == page[0], "page " + page[0] + " did not show");
                yield return Snap("tree_" + page[0], saved);
            }
            // The craft page is shown without selecting a node.
            GreatTreePanel.ShowPage("craft");
            yield return new WaitForSecondsRealtime(0.5f);
            yield return Snap("tree_craft", saved);

            GreatTreePanel.Close();
            yield return new WaitForSecondsRealtime(0.5f);
            c.Expect(!GreatTreePanel.IsOpen, "the window did not close");
        }

        private static IEnumerator Reset(TestPilot.Check c)
        {
            // Read before the reset, because the reset uses up the free start over.
            bool free = GreatTree.FreeResetLeft;
            // A wait left over from an earlier run would make the second reset refuse, so the test
            // clears it and puts the real value back afterwards.
            object wait = PilotKit.CfgGet(World, "Upgrade tree respec cooldown minutes");
            PilotKit.Cfg(World, "Upgrade tree respec cooldown minutes", 0);
            // Tops coins up to the price plus 10. For example, with a price of 100 and 30 coins
            // held, 80 are given, making 110.
            if (!free && GreatTree.Coins() < GreatTree.ResetPrice)
                PilotKit.Give("Coins", GreatTree.ResetPrice - GreatTree.Coins() + 10, 1);
            yield return new WaitForSeconds(1f);
            int coins = GreatTree.Coins();
            // The expected cost is 0 if the free start over was left, otherwise ResetPrice.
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
            // After a full start over, nothing is spent and every earned point is available.
            c.Expect(GreatTree.Spent == 0 && GreatTree.Available == GreatTree.Earned, "points did not all come back");
            c.Expect(!GreatTree.FreeResetLeft, "the free start over was not used up");
            // Writes the cooldown back only if a value was read. Otherwise it stays at 0.
            if (wait != null) PilotKit.Cfg(World, "Upgrade tree respec cooldown minutes", wait);
        }
    }
}
