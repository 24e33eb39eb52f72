/*
 * Registers four test suites with TestPilot and runs them as coroutines that change config
 * entries, pretend the epic_loot rule has or has not triggered through StepAside.PretendFor, wait,
 * and then run named checks that record values with Put and assert with Expect. Beside and
 * BesideJoin check that with Epic Loot present, rarity, enchanting and mark rolls stay aside while
 * Loot sets run beside it when the setting is on. They do this through Eikthyr kills and a
 * Bonemass set worn one piece at a time. Warm and WarmJoin check that the warmth and comfort marks
 * fit hand items and that holding a marked axe turns freezing weather into plain cold. The suites
 * share the config, the pretended rule and the player's bag, and most reset them at the end.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    // Loot rarity, Weapon marks keep you warm and Loot sets step aside for
    // Epic Loot by default (epic_loot rule), and a setting lets sets work beside it.
    internal static class PilotLootBeside
    {
        /// <summary>
        /// Rule key passed to StepAside both to pretend the mod is present and to ask which mod
        /// triggered the rule.
        /// </summary>
        private const string Rule = "epic_loot";
        /// <summary>
        /// Warm checks the lbody_wrm text in each of these languages, and a missing one fails one
        /// Expect per language.
        /// </summary>
        private static readonly string[] Langs = { "English", "Russian", "Spanish", "Portuguese_Brazilian", "Italian" };

        /// <summary>
        /// Each key names a suite TestPilot can run by that key. The join variants expect a client
        /// joined to a dedicated server and do not set the config themselves.
        /// </summary>
        internal static void Register()
        {
            TestPilot.Suites["lootbeside"] = Beside;
            TestPilot.Suites["warmmarks"] = Warm;
            TestPilot.Suites["lootbesidejoin"] = BesideJoin;
            TestPilot.Suites["warmjoin"] = WarmJoin;
        }

        /// <summary>
        /// Baseline config for Beside and Warm, so each starts from the same state whatever an
        /// earlier suite left. Loot is on, stepping aside is allowed with nothing exempt, and both
        /// new settings are off.
        /// </summary>
        private static void Plain()
        {
            PilotLoot.LootOn();
            PilotKit.Cfg("0 - Features", "Step aside for other mods", true);
            PilotKit.Cfg("0 - Features", "Never step aside for", "");
            PilotKit.Cfg("6 - World", "Loot sets beside Epic Loot", false);
            PilotKit.Cfg("6 - World", "Weapon marks keep you warm", false);
        }

        // A screenshot the pilot report can show beside the numbers
        private static IEnumerator Snap(string name, TestPilot.Check c)
        {
            // Waits for the end of the frame so the capture is taken from a finished frame.
            yield return new WaitForEndOfFrame();
            // The shots folder sits beside OutDir, one level up, and GetFullPath folds away the
            // "..": an OutDir of run/out gives run/shots.
            string dir = Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..", "shots"));
            Directory.CreateDirectory(dir);
            // The tag keeps runs apart: name warmmarks_axe_tooltip with tag a gives
            // warmmarks_axe_tooltip_a.png.
            string path = Path.Combine(dir, name + "_" + TestPilot.Instance.Tag + ".png");
            // ScreenCapture is found by reflection. If the type or method is not found, the
            // null-conditional calls skip the capture, but the path is still recorded in the
            // check.
            Type io = Type.GetType("UnityEngine.ScreenCapture, UnityEngine.ScreenCaptureModule");
            var cap = io?.GetMethod("CaptureScreenshot", new[] { typeof(string) });
            cap?.Invoke(null, new object[] { path });
            c.Put("shot_" + name, path);
            // Waits one real-time second, which Time.timeScale does not affect, before the caller
            // goes on.
            yield return new WaitForSecondsRealtime(1f);
        }

        // The item tooltip in a screenshot, built the way the inventory builds one
        private static IEnumerator TipShot(ItemDrop.ItemData item, string name, TestPilot.Check c)
        {
            // The tooltip prefab is taken from the inventory grid's element prefab. Without an
            // inventory or grid the check only gets a note and goes on with no screenshot.
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || gui.m_playerGrid == null)
            {
                c.Note("no inventory to show the tooltip in");
                yield break;
            }
            // Opens the inventory so its canvas is shown, then waits a second before building the
            // tooltip.
            gui.Show(null, 1);
            yield return new WaitForSeconds(1f);
            GameObject sample = gui.m_playerGrid.m_elementPrefab;
            UITooltip tipper = sample != null ? sample.GetComponentInChildren<UITooltip>(true) : null;
            Canvas canvas = gui.m_playerGrid.GetComponentInParent<Canvas>();
            if (tipper == null || tipper.m_tooltipPrefab == null || canvas == null)
            {
                c.Note("no tooltip prefab");
                gui.Hide();
                yield break;
            }
            // The tooltip is built directly under the grid's canvas instead of by hovering. Its
            // body text comes from PilotKit.Tooltip and its topic from the item name, both
            // localized.
            GameObject tip = UnityEngine.Object.Instantiate(tipper.m_tooltipPrefab, canvas.transform);
            Transform body = Utils.FindChild(tip.transform, "Text", Utils.IterativeSearchType.DepthFirst);
            Transform topic = Utils.FindChild(tip.transform, "Topic", Utils.IterativeSearchType.DepthFirst);
            if (body != null) body.GetComponent<TMP_Text>().text = Localization.instance.Localize(PilotKit.Tooltip(item));
            if (topic != null) topic.GetComponent<TMP_Text>().text = Localization.instance.Localize(item.m_shared.m_name);
            tip.SetActive(true);
            // Placed at 62% of the width and 90% of the height: on a 1920x1080 screen that is
            // (1190.4, 972). The first child's RectTransform is then clamped to the screen.
            tip.transform.position = new Vector3(Screen.width * 0.62f, Screen.height * 0.9f, 0f);
            Utils.ClampUIToScreen(tip.transform.GetChild(0) as RectTransform);
            yield return new WaitForSeconds(0.6f);
            yield return Snap(name, c);
            // The tooltip copy is destroyed and the inventory hidden after the shot, so later
            // steps start with the UI closed.
            UnityEngine.Object.Destroy(tip);
            gui.Hide();
            yield return new WaitForSeconds(0.5f);
        }

        // A named set piece, the way a corrupted boss room drops one
        private static ItemDrop.ItemData SetPiece(string prefab, string set)
        {
            // Creates and carries the item, then tags it with MP_Set only. It gets no MP_Rarity
            // entry, so it counts as a plain, unmarked piece. Returns null if Carry gave none.
            ItemDrop.ItemData item = PilotKit.Carry(PilotKit.Make(prefab));
            if (item != null)
            {
                // The custom data may be null on a fresh item and must exist before the write.
                if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
                item.m_customData["MP_Set"] = set;
            }
            return item;
        }

        /// <summary>
        /// GetTotalFoodValue is called by name through AccessTools with three out parameters.
        /// Reflection writes the out values back into the array, so a[0] holds the first one, read
        /// here as health.
        /// </summary>
        private static float FoodHp(Player p)
        {
            object[] a = { 0f, 0f, 0f };
            AccessTools.Method(typeof(Player), "GetTotalFoodValue").Invoke(p, a);
            return (float)a[0];
        }

        /// <summary>
        /// An item is marked when its custom data has an MP_Rarity key. A null item or null
        /// dictionary counts as unmarked.
        /// </summary>
        private static bool HasMarks(ItemDrop.ItemData item)
        {
            return item?.m_customData != null && item.m_customData.ContainsKey("MP_Rarity");
        }

        /// <summary>
        /// The phases run in order: no mod; mod with the setting off; mod with the setting on, plus
        /// boss drop and wearing; setting off again; mod gone. Each phase changes one thing and
        /// waits five frames before its check.
        /// </summary>
        private static IEnumerator Beside(TestPilot t)
        {
            Plain();
            // The rule is set to not triggered before Settle, so the first check sees no Epic
            // Loot.
            StepAside.PretendFor(Rule, false);
            yield return PilotKit.Settle(60f);
            yield return t.Run("lootbeside", "without Epic Loot nothing changed", c =>
            {
                c.Put("rarity", LootRarity.On);
                c.Put("sets", LootSets.On);
                c.Put("beside", LootSets.Beside);
                c.Expect(LootRarity.On && LootSets.On && LootMarks.Rolls,
                    "Loot rarity, sets or marks are off without Epic Loot");
                c.Expect(!LootSets.Beside, "sets think they run beside Epic Loot with no such mod");
                // Without the mod a Bonemass piece must still come out at tier 2 or higher with
                // rarity marks.
                var kit = LootSets.Find("bonemass");
                var item = LootSets.Piece(kit);
                c.Expect(item != null && LootRarity.TierOf(item) >= 2 && HasMarks(item),
                    "a set piece without Epic Loot came out without its rarity marks");
                // the new setting must do nothing without the mod
                PilotKit.Cfg("6 - World", "Loot sets beside Epic Loot", true);
                // The setting is turned on inside this check and back off before the next phase,
                // so that phase starts with it off.
                c.Put("beside_on_no_mod", LootSets.Beside);
                c.Expect(!LootSets.Beside && LootRarity.On, "the new setting changed things with no Epic Loot installed");
                item = LootSets.Piece(LootSets.Find("bonemass"));
                c.Expect(item != null && LootRarity.TierOf(item) >= 2 && HasMarks(item),
                    "with no Epic Loot the new setting stripped marks from set pieces");
                PilotKit.Cfg("6 - World", "Loot sets beside Epic Loot", false);
            });

            // From here the rule counts as triggered. AsToday expects no set pieces from four
            // Eikthyr kills.
            StepAside.PretendFor(Rule, true);
            yield return PilotKit.Frames(5);
            yield return t.Run("lootbeside", "Epic Loot found, setting off: as today", c => AsToday(c), 180f);

            PilotKit.Cfg("6 - World", "Loot sets beside Epic Loot", true);
            yield return PilotKit.Frames(5);
            // With the mod and the setting on, rarity, enchanting and rolls stay off, while
            // LootMarks.On must be true because set bonuses run through it.
            yield return t.Run("lootbeside", "Epic Loot found, setting on: rarity stays aside", c =>
            {
                c.Put("aside", StepAside.IsAside("6 - World/Loot rarity"));
                c.Put("rarity", LootRarity.On);
                c.Put("enchanting", Enchanting.On);
                c.Put("sets", LootSets.On);
                c.Put("marks_on", LootMarks.On);
                c.Put("rolls", LootMarks.Rolls);
                c.Expect(StepAside.IsAside("6 - World/Loot rarity"), "Loot rarity is not stepped aside");
                c.Expect(!LootRarity.On, "Loot rarity came back on beside Epic Loot");
                c.Expect(!Enchanting.On, "Enchanting came back on beside Epic Loot");
                c.Expect(!LootMarks.Rolls, "CysaRa marks roll beside Epic Loot");
                c.Expect(LootSets.On && LootSets.Beside, "Loot sets did not turn on beside Epic Loot");
                c.Expect(LootMarks.On, "set bonuses have nothing to run through");
            });

            // Wear leaves the helm and chest equipped, and the setting-off check after it reads
            // that state.
            yield return t.Run("lootbeside", "a boss drops a plain set piece", c => BossDrop(c), 240f);
            yield return t.Run("lootbeside", "two pieces wake the set power", c => Wear(c), 120f);

            // back to the setting off: the powers let go, nothing broke
            PilotKit.Cfg("6 - World", "Loot sets beside Epic Loot", false);
            yield return PilotKit.Frames(5);
            yield return t.Run("lootbeside", "setting off again: the power goes quiet", c =>
            {
                Player p = PilotKit.Me;
                // Forget is called before each Total read after equipment or settings change. The
                // helm and chest are still worn, yet the hp total must be under 0.01.
                LootMarks.Forget(p);
                c.Put("worn", LootSets.Worn(p, "bonemass"));
                c.Put("hp_mark", LootMarks.Total(p, "hp"));
                c.Expect(!LootSets.On && !LootMarks.On, "Loot sets still on with the setting off beside Epic Loot");
                c.Expect(LootMarks.Total(p, "hp") < 0.01f, "set health still counts with the setting off");
            });

            // Restores the rule and empties the bag so later suites start without the pretend mod
            // or leftover pieces.
            StepAside.PretendFor(Rule, false);
            PilotKit.ClearBag();
            yield return PilotKit.Frames(5);
            yield return t.Run("lootbeside", "Epic Loot gone: rarity back", c =>
            {
                c.Expect(LootRarity.On && LootSets.On && !LootSets.Beside,
                    "Loot rarity did not come back after the pretend Epic Loot left");
            });
        }

        /// <summary>
        /// Does not call Plain, because on a joined client the settings are expected from the
        /// server. It waits three more seconds after Settle before checking.
        /// </summary>
        private static IEnumerator BesideJoin(TestPilot t)
        {
            StepAside.PretendFor(Rule, true);
            yield return PilotKit.Settle(60f);
            yield return new WaitForSeconds(3f);
            yield return t.Run("lootbesidejoin", "server stepped aside, sets beside it", c =>
            {
                c.Put("remote", PilotKit.Remote);
                c.Put("rarity", LootRarity.On);
                c.Put("sets", LootSets.On);
                c.Put("beside", LootSets.Beside);
                c.Put("rolls", LootMarks.Rolls);
                // Records whether BesideOthers is server controlled together with its value, in
                // one string.
                c.Put("server_beside", LootSets.BesideOthers.IsServerControlled + " " + LootSets.BesideOthers.Value);
                c.Expect(PilotKit.Remote, "not joined to a dedicated server");
                c.Expect(!LootRarity.On && !LootMarks.Rolls, "Loot rarity still runs while the server steps aside for Epic Loot");
                c.Expect(LootSets.On && LootSets.Beside, "Loot sets beside Epic Loot did not reach the player");
            });
            yield return t.Run("lootbesidejoin", "a boss drops a plain set piece", c => BossDrop(c), 240f);
            yield return t.Run("lootbesidejoin", "two pieces wake the set power", c => Wear(c), 120f);
            // Resets the pretended rule and the bag for whatever runs next.
            StepAside.PretendFor(Rule, false);
            PilotKit.ClearBag();
        }

        /// <summary>
        /// Expects the Held setting to be server controlled and on, and rolls to be on, before the
        /// Freeze check. In Freeze's remote branch the setting-off part is skipped.
        /// </summary>
        private static IEnumerator WarmJoin(TestPilot t)
        {
            StepAside.PretendFor(Rule, false);
            yield return PilotKit.Settle(60f);
            yield return new WaitForSeconds(3f);
            yield return t.Run("warmjoin", "server turned weapon warmth on", c =>
            {
                c.Put("remote", PilotKit.Remote);
                c.Put("held", LootMarksBody.Held.IsServerControlled + " " + LootMarksBody.HeldOn);
                c.Expect(PilotKit.Remote, "not joined to a dedicated server");
                c.Expect(LootMarksBody.Held.IsServerControlled && LootMarksBody.HeldOn,
                    "Weapon marks keep you warm did not come from the server");
                c.Expect(LootMarks.Rolls, "Loot rarity more marks is off on the server");
            });
            yield return t.Run("warmjoin", "a warm axe in hand turns freezing to cold", c => Freeze(c), 180f);
            PilotKit.ClearBag();
        }

        // Beside Epic Loot with the setting off no boss drops a set piece, as today
        private static IEnumerator AsToday(TestPilot.Check c)
        {
            c.Put("aside", StepAside.IsAside("6 - World/Loot rarity"));
            c.Put("mod", StepAside.AsideMod(Rule));
            c.Expect(StepAside.AsideMod(Rule) != null, "the epic_loot rule did not count as triggered");
            c.Expect(!LootRarity.On, "Loot rarity did not step aside");
            c.Expect(!LootSets.On && !LootMarks.On, "Loot sets run beside Epic Loot with the new setting off");

            int pieces = 0;
            // The lambda sums the per-kill counts. No keep list is passed, so all four kills
            // happen unless a spawn fails.
            yield return Kill(4, n => { pieces += n; });
            c.Put("set_pieces", pieces);
            c.Expect(pieces == 0, pieces + " set pieces dropped beside Epic Loot with the setting off");
        }

        // Kills Eikthyr a number of times, tallying dropped set pieces, optionally keeping one
        private static IEnumerator Kill(int times, Action<int> found, List<ItemDrop.ItemData> keep = null)
        {
            Player p = PilotKit.Me;
            for (int i = 0; i < times; i++)
            {
                GameObject go = PilotKit.Spawn("Eikthyr", PilotKit.Ahead(8f, (i % 4 - 2) * 3f));
                if (go == null) yield break;
                yield return PilotKit.Frames(10);
                Character ch = go.GetComponent<Character>();
                // The position is taken before the lethal hit, and drops are then searched within
                // 6 of it.
                Vector3 at = ch.transform.position;
                ch.Damage(PilotKit.Hit(p, 100000f));
                yield return new WaitForSeconds(2f);
                int n = 0;
                foreach (ItemDrop d in PilotKit.Near<ItemDrop>(at, 6f))
                {
                    if (d.m_itemData != null && LootSets.SetOf(d.m_itemData) != null)
                    {
                        n++;
                        // A Clone is kept because the drop's game object is removed on the next
                        // line.
                        keep?.Add(d.m_itemData.Clone());
                    }
                    // Every nearby drop is removed, set piece or not, so the next kill's scan
                    // counts only its own drops.
                    PilotKit.Remove(d.gameObject);
                }
                found(n);
                // With a keep list, the loop stops after the first kill that yielded a set piece.
                if (keep != null && keep.Count > 0) yield break;
            }
        }

        // An unmarked set piece rolls on a boss kill beside Epic Loot
        private static IEnumerator BossDrop(TestPilot.Check c)
        {
            var got = new List<ItemDrop.ItemData>();
            int pieces = 0;
            yield return Kill(14, n => { pieces += n; }, got);
            c.Put("set_pieces", pieces);
            // Expect returns whether it held. On failure the coroutine ends here, before got[0] is
            // read.
            if (!c.Expect(got.Count > 0, "14 Eikthyr deaths beside Epic Loot left no set piece (50% each)")) yield break;
            ItemDrop.ItemData item = got[0];
            c.Put("piece", item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name);
            c.Put("set", LootSets.SetOf(item));
            c.Put("custom", string.Join(";", item.m_customData.Select(kv => kv.Key + "=" + kv.Value).ToArray()));
            c.Expect(LootSets.SetOf(item) == "eikthyr", "Eikthyr dropped a piece of set " + LootSets.SetOf(item));
            // A piece dropped beside Epic Loot must have no MP_Rarity entry and tier 0.
            c.Expect(!HasMarks(item) && LootRarity.TierOf(item) == 0,
                "the set piece carries CysaRa rarity marks beside Epic Loot");
            // The tooltip is localized and passed through PilotKit.Plain before the text search.
            // It must name the set and show none of the four tier words.
            string tip = PilotKit.Plain(Localization.instance.Localize(PilotKit.Tooltip(item)));
            c.Put("tooltip", TestPilot.Short(tip, 600));
            c.Expect(tip.Contains(Loc.T("lset_name_eikthyr")), "the tooltip does not name the set");
            foreach (string key in new[] { "rarity_tier_magic", "rarity_tier_rare", "rarity_tier_epic", "rarity_tier_legendary" })
                c.Expect(!tip.Contains(Loc.T(key)), "the tooltip shows the CysaRa step " + Loc.T(key));
            // The screenshot uses a carried clone of the kept piece, and the bag is cleared
            // afterwards.
            yield return TipShot(PilotKit.Carry(item.Clone()), "lootbeside_set_piece", c);
            PilotKit.ClearBag();
        }

        // The Bonemass set bonuses with nothing but plain pieces worn: health and regen
        private static IEnumerator Wear(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            PilotKit.ClearBag();
            // One frame passes between emptying the bag and the bare reading.
            yield return null;
            float bare = FoodHp(p);

            ItemDrop.ItemData helm = SetPiece("HelmetBronze", "bonemass");
            ItemDrop.ItemData chest = SetPiece("ArmorBronzeChest", "bonemass");
            ItemDrop.ItemData legs = SetPiece("ArmorBronzeLegs", "bonemass");
            ItemDrop.ItemData cape = SetPiece("CapeTrollHide", "bonemass");

            p.EquipItem(helm, true);
            yield return null;
            LootMarks.Forget(p);
            float one = FoodHp(p);
            p.EquipItem(chest, true);
            yield return PilotKit.Frames(3);
            LootMarks.Forget(p);
            float two = FoodHp(p);
            c.Put("food_hp_bare", PilotKit.F(bare));
            c.Put("food_hp_one", PilotKit.F(one));
            c.Put("food_hp_two", PilotKit.F(two));
            c.Put("hp_mark_two", PilotKit.F(LootMarks.Total(p, "hp")));
            c.Expect(Mathf.Abs(one - bare) < 0.5f, "one piece already changed health by " + (one - bare));
            // Gains are measured against the bare value with a tolerance of 0.5 health.
            c.Expect(Mathf.Abs(two - bare - 20f) < 0.5f, "two Bonemass pieces add " + (two - bare) + " health, want 20");

            p.EquipItem(legs, true);
            yield return PilotKit.Frames(3);
            LootMarks.Forget(p);
            c.Put("hrg_three", PilotKit.F(LootMarks.Total(p, "hrg")));
            // Regen is read from the hrg total with a tolerance of 0.01.
            c.Expect(Mathf.Abs(LootMarks.Total(p, "hrg") - 0.15f) < 0.01f,
                "three pieces give health regen " + LootMarks.Total(p, "hrg"));

            p.EquipItem(cape, true);
            yield return PilotKit.Frames(3);
            LootMarks.Forget(p);
            float four = FoodHp(p);
            c.Put("food_hp_four", PilotKit.F(four));
            c.Expect(Mathf.Abs(four - bare - 50f) < 0.5f, "four pieces add " + (four - bare) + " health, want 50");
            c.Expect(LootSets.Complete(p, "bonemass"), "the full set does not count as complete");
            // Wearing the pieces must not add rarity marks to any of them.
            foreach (ItemDrop.ItemData it in new[] { helm, chest, legs, cape })
                c.Expect(!HasMarks(it), "a worn set piece carries CysaRa marks");

            string tip = PilotKit.Plain(Localization.instance.Localize(PilotKit.Tooltip(helm)));
            c.Put("tooltip", TestPilot.Short(tip, 600));
            c.Expect(tip.Contains(Loc.T("lset_name_bonemass")), "the worn piece tooltip lost the set lines");
            yield return TipShot(helm, "lootbeside_worn_bonemass", c);
            // Only legs and cape are taken off. The helm and chest stay equipped for the
            // setting-off check in Beside.
            p.UnequipItem(legs, true);
            p.UnequipItem(cape, true);
            yield return PilotKit.Frames(3);
        }

        // An item in the bag carrying the given rarity marks as raw custom data
        private static ItemDrop.ItemData Marked(string prefab, string raw)
        {
            // The raw string is stored as MP_Rarity unchanged, and LootMarks.Touch is called after
            // the write. Returns null if Carry gave no item.
            ItemDrop.ItemData item = PilotKit.Carry(PilotKit.Make(prefab));
            if (item == null) return null;
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            item.m_customData["MP_Rarity"] = raw;
            LootMarks.Touch();
            return item;
        }

        // A weather the game has, in the freezing class or the plain cold class
        private static string FindEnv(bool freezing)
        {
            // Returns the first match in m_environments order and skips null entries. Plain cold
            // needs m_isCold with neither freezing flag, so a cold that freezes at night is not
            // taken. Returns null when nothing matches.
            foreach (EnvSetup e in EnvMan.instance.m_environments)
            {
                if (e == null) continue;
                if (freezing && e.m_isFreezing) return e.m_name;
                if (!freezing && e.m_isCold && !e.m_isFreezing && !e.m_isFreezingAtNight) return e.m_name;
            }
            return null;
        }

        private static bool Has(Player p, int hash)
        {
            // Checks for a status effect by its hash through the player's SEMan.
            return p.GetSEMan().HaveStatusEffect(hash);
        }

        private static IEnumerator Warm(TestPilot t)
        {
            Plain();
            StepAside.PretendFor(Rule, false);
            // Warmth is turned on after Plain, which set it off.
            PilotKit.Cfg("6 - World", "Weapon marks keep you warm", true);
            yield return PilotKit.Settle(60f);
            yield return t.Run("warmmarks", "warmth and comfort fit weapons, tools and shields", c =>
            {
                LootMarks.Affix warm = LootMarks.Find("wrm");
                LootMarks.Affix comfort = LootMarks.Find("cmf");
                c.Expect(warm != null && comfort != null, "the warmth or comfort mark is missing");
                if (warm == null || comfort == null) return;
                // Each of these five must fit both marks at the level of 4 passed to Fits.
                string[] hand = { "AxeBronze", "SwordIron", "PickaxeIron", "ShieldBronzeBuckler", "Bow" };
                foreach (string prefab in hand)
                {
                    ItemDrop.ItemData weapon = PilotKit.Make(prefab);
                    c.Expect(LootMarks.Fits(warm, weapon, 4), "warmth does not fit " + prefab);
                    c.Expect(LootMarks.Fits(comfort, weapon, 4), "comfort does not fit " + prefab);
                }
                // On a cape, comfort must fit but warmth must not.
                ItemDrop.ItemData cape = PilotKit.Make("CapeTrollHide");
                c.Expect(!LootMarks.Fits(warm, cape, 4), "the hand warmth mark fits a cape");
                c.Expect(LootMarks.Fits(comfort, cape, 4), "comfort no longer fits a cape");

                // every hand item rolls both marks when the rarity pass runs
                var seen = new HashSet<string>();
                // The 400 rolls cycle the five prefabs, 80 each. Only items for which Give returns
                // true are scanned, and each code must show up at least once across all rolls.
                for (int i = 0; i < 400; i++)
                {
                    ItemDrop.ItemData weapon = PilotKit.Make(hand[i % hand.Length]);
                    if (LootRarity.Give(weapon, 4))
                        LootRarity.EachExtra(weapon, (code, amount) => seen.Add(code));
                }
                c.Put("rolled_warm", seen.Contains("wrm"));
                c.Put("rolled_comfort", seen.Contains("cmf"));
                c.Expect(seen.Contains("wrm"), "400 hand rolls never gave warmth");
                c.Expect(seen.Contains("cmf"), "400 hand rolls never gave comfort");
                foreach (string lang in Langs)
                    c.Expect(Loc.Has(lang, "lbody_wrm"), lang + " has no warmth mark text");

                // the setting off: the marks play no part
                PilotKit.Cfg("6 - World", "Weapon marks keep you warm", false);
                // With the setting off, neither mark fits an axe, but comfort still fits the cape.
                // The setting goes back on before Freeze runs.
                c.Expect(!LootMarks.Fits(warm, PilotKit.Make("AxeBronze"), 4), "warmth fits an axe with the setting off");
                c.Expect(!LootMarks.Fits(comfort, PilotKit.Make("AxeBronze"), 4), "comfort fits an axe with the setting off");
                c.Expect(LootMarks.Fits(comfort, cape, 4), "comfort left capes with the setting off");
                PilotKit.Cfg("6 - World", "Weapon marks keep you warm", true);
            });

            yield return t.Run("warmmarks", "a warm axe in hand turns freezing to cold", c => Freeze(c), 180f);
            // The setting, the rule and the bag are reset after the Freeze check.
            PilotKit.Cfg("6 - World", "Weapon marks keep you warm", false);
            StepAside.PretendFor(Rule, false);
            PilotKit.ClearBag();
        }

        // Freezing weather: the warmth axe turns it to plain cold and adds comfort while equipped
        private static IEnumerator Freeze(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            PilotKit.ClearBag();
            yield return null;
            string freezing = FindEnv(true);
            string cold = FindEnv(false);
            c.Put("freezing_env", freezing);
            c.Put("cold_env", cold);
            // Without both kinds of weather the rest cannot run, so the check ends here.
            if (!c.Expect(freezing != null && cold != null, "no freezing or plain cold weather in this game")) yield break;

            // a warm axe like a spawn or the loot table gives
            ItemDrop.ItemData axe = Marked("AxeBronze", "2|wrm:1,cmf:2");
            // The tooltip and comfort checks below expect the cmf entry of this raw value to show
            // as +2.
            c.Put("axe_custom", axe.m_customData["MP_Rarity"]);
            string tip = PilotKit.Plain(Localization.instance.Localize(PilotKit.Tooltip(axe)));
            c.Put("axe_tooltip", TestPilot.Short(tip, 600));
            c.Expect(tip.Contains(Loc.T("lbody_wrm")), "the axe tooltip does not show the warmth mark");
            c.Expect(tip.Contains(Loc.T("lbody_cmf", "2")), "the axe tooltip does not show Comfort +2");
            yield return TipShot(axe, "warmmarks_axe_tooltip", c);

            // freezing weather, bare handed
            EnvMan.instance.SetForceEnvironment(freezing);
            yield return new WaitForSeconds(3f);
            c.Put("env_freezing", EnvMan.IsFreezing());
            c.Put("shelter", p.InShelter());
            // Bare in freezing weather the player must be freezing. Shelter is recorded with it to
            // explain a failed reading.
            bool freezeBare = Has(p, SEMan.s_statusEffectFreezing);
            c.Put("bare_freezing", freezeBare);
            c.Expect(freezeBare, "standing bare in " + freezing + " does not freeze");

            // Comfort is taken before equipping and is the base for both later comfort checks.
            int baseComfort = SE_Rested.CalculateComfortLevel(p);
            p.EquipItem(axe, true);
            yield return new WaitForSeconds(3f); // the status-effect tick
            LootMarks.Forget(p);
            bool freezeHeld = Has(p, SEMan.s_statusEffectFreezing);
            bool coldHeld = Has(p, SEMan.s_statusEffectCold);
            int heldComfort = SE_Rested.CalculateComfortLevel(p);
            c.Put("held_equipped", axe.m_equipped);
            c.Put("held_warm_total", PilotKit.F(LootMarks.Total(p, "wrm")));
            c.Put("held_freezing", freezeHeld);
            c.Put("held_cold", coldHeld);
            c.Put("comfort_bare", baseComfort);
            c.Put("comfort_held", heldComfort);
            c.Expect(!freezeHeld && coldHeld, "with the warm axe in hand: freezing " + freezeHeld + ", cold " + coldHeld + ", want only cold");
            // The held comfort must be exactly the base plus 2: a base of 3 must read 5.
            c.Expect(heldComfort == baseComfort + 2, "comfort went from " + baseComfort + " to " + heldComfort + ", want +2");
            yield return Snap("warmmarks_freezing_held", c);

            // plain cold weather stops chilling while it is held
            EnvMan.instance.SetForceEnvironment(cold);
            yield return new WaitForSeconds(3f);
            // Counts as chilled if either the cold or the freezing effect is present.
            bool chilled = Has(p, SEMan.s_statusEffectCold) || Has(p, SEMan.s_statusEffectFreezing);
            c.Put("cold_env_held_chilled", chilled);
            c.Expect(!chilled, "plain cold still bites with the warm axe in hand");

            // put it away and a chilly spell comes back
            p.UnequipItem(axe, true);
            yield return new WaitForSeconds(3f);
            // After unequipping, only the plain cold effect is expected.
            bool chilledBare = Has(p, SEMan.s_statusEffectCold);
            c.Put("cold_env_bare_cold", chilledBare);
            c.Expect(chilledBare, "plain cold weather does not chill without the axe");

            // When joined, the forced weather is cleared with an empty name and the player healed,
            // and the setting-off part is skipped.
            if (PilotKit.Remote)
            {
                // a shared world stays as it was for everyone else
                EnvMan.instance.SetForceEnvironment("");
                yield return new WaitForSeconds(2f);
                PilotKit.Heal(p);
                yield break;
            }
            // back in freezing weather with the setting off the axe no longer helps
            EnvMan.instance.SetForceEnvironment(freezing);
            // The setting is turned off after forcing freezing weather again. The re-equipped axe
            // must then leave freezing in place and add no comfort.
            PilotKit.Cfg("6 - World", "Weapon marks keep you warm", false);
            p.EquipItem(axe, true);
            yield return new WaitForSeconds(3f);
            LootMarks.Forget(p);
            bool off = Has(p, SEMan.s_statusEffectFreezing);
            int offComfort = SE_Rested.CalculateComfortLevel(p);
            c.Put("off_freezing", off);
            c.Put("off_comfort", offComfort);
            c.Expect(off, "with the setting off the axe still keeps freezing away");
            c.Expect(offComfort == baseComfort, "with the setting off the axe still adds comfort");
            // Restores the setting, unequips the axe, clears the forced weather and heals the
            // player. Warm turns the setting off again afterwards.
            PilotKit.Cfg("6 - World", "Weapon marks keep you warm", true);
            p.UnequipItem(axe, true);
            EnvMan.instance.SetForceEnvironment("");
            yield return new WaitForSeconds(2f);
            PilotKit.Heal(p);
        }
    }
}
