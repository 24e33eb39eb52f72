/*
 * Gives every item of seven fixed groups to the player a page at a time, reads each item's icon
 * and judges it against the set of icons used by items whose names do not start with MP_. After
 * each page the inventory is opened and a screenshot is taken through reflection, and every shot
 * path goes into one shared list that is checked on disk at the end. Group records per item and
 * per group values on the check and adds each icon that is not new to a shared gaps list. Shots
 * reads the vanilla icons once before any group runs, then runs the groups one after another,
 * since each clears the bag before it fills it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Every icon bearing item CysaRa ships, looked at in the game's own UI. The items
    /// of each group are put in the bag a page at a time, the inventory is opened and a
    /// screenshot taken. Each icon is judged missing, vanilla, placeholder or new, and a
    /// legendary that does not show a new icon fails the check.
    /// </summary>
    internal static class PilotIconShots {
        /// <summary>
        /// Folder for every shot; Shots creates it before the first group and Snap joins each shot
        /// name to it.
        /// </summary>
        private const string Dir = "D:/CysaRa/tests/hotfix1571/shots/iconshots";
        /// <summary>
        /// Verdict tests this prefix only after a sprite is known not to be vanilla.
        /// </summary>
        private const string VariantPrefix = "MP_IconVariant_";

        internal static void Register() {
            // Assigning by key replaces any suite already registered as iconshots.
            TestPilot.Suites["iconshots"] = Suite;
        }

        private static IEnumerator Suite(TestPilot t) {
            yield return t.Run("iconshots", "every icon bearing item in the bag, with shots", c => Shots(c), 420f);
        }

        /// <summary>
        /// Group name legendweapons is one of the two prefixes the final legendary check fails on,
        /// and the order here sets the page breaks and what the hotbar shot shows.
        /// </summary>
        private static readonly string[] LegendWeapons = {
            "MP_Legend_BrannocsFang", "MP_Legend_GrimblesTalon", "MP_Legend_DuskmoorsEdge",
            "MP_Legend_Hornbearer", "MP_Legend_TamsinTwinAxes", "MP_Legend_Stormwing",
            "MP_Legend_OdinsRavens", "MP_Legend_Stormgrinder", "MP_Legend_OdinsTwinBlades",
            "MP_Legend_TamsinBow", "MP_Legend_MagicGloves", "MP_Legend_OdinsSwiftBlades",
            "MP_Legend_Gelgja", "MP_Legend_Thrymludr", "MP_Legend_Tyrfing",
            "MP_Legend_Laevateinn", "MP_Legend_Vegtamr", "MP_Legend_Skofnung",
            "MP_Legend_Orrinsnidhoggr", "MP_Legend_Hnikarr", "MP_Legend_Ridill",
            "MP_Legend_Naegling", "MP_Legend_Mistilteinn", "MP_Legend_Draugadrottinn",
            "MP_Legend_Dainsleif", "MP_Legend_Angurvadall", "MP_Legend_Biflindi",
            "MP_Legend_Thrudhendr", "MP_Legend_Hlautvid", "MP_Legend_Naudfjotrar",
            "MP_Legend_Nornahjol", "MP_Legend_CorvinsValgaldr", "MP_Legend_VeyrasSkjoldr",
            "MP_Legend_HalvardsHrodvitnir", "MP_Legend_PimsVeinTearer", "MP_Legend_KestrelsWayfinder",
            "MP_Legend_OdinsGungnir", "MP_Legend_MirasJardgeirr", "MP_Legend_MirasJardvordrBuckler",
            "MP_Legend_GloomhammersSassbreaker", "MP_Legend_Dalretor", "MP_Legend_Telroria",
            "MP_Legend_WobbletMain", "MP_Legend_WobbletSecond", "MP_Legend_Xiuhcoatl",
            "MP_Legend_ReapersHarvest", "MP_Legend_OrrinsReckoning", "MP_Legend_LanternOfTheLost"
        };

        /// <summary>
        /// Six sets of Helm, Chest, Legs and Cape, checked under the legendarmour group, which also
        /// fails the final check.
        /// </summary>
        private static readonly string[] LegendArmour = {
            "MP_Legend_HalvardsUlfhednarHelm", "MP_Legend_HalvardsUlfhednarChest",
            "MP_Legend_HalvardsUlfhednarLegs", "MP_Legend_HalvardsUlfhednarCape",
            "MP_Legend_OdinsAlfodrHelm", "MP_Legend_OdinsAlfodrChest",
            "MP_Legend_OdinsAlfodrLegs", "MP_Legend_OdinsAlfodrCape",
            "MP_Legend_DorviksSkollHatiHelm", "MP_Legend_DorviksSkollHatiChest",
            "MP_Legend_DorviksSkollHatiLegs", "MP_Legend_DorviksSkollHatiCape",
            "MP_Legend_MirasJardvordrHelm", "MP_Legend_MirasJardvordrChest",
            "MP_Legend_MirasJardvordrLegs", "MP_Legend_MirasJardvordrCape",
            "MP_Legend_AdminRegaliaHelm", "MP_Legend_AdminRegaliaChest",
            "MP_Legend_AdminRegaliaLegs", "MP_Legend_AdminRegaliaCape",
            "MP_Legend_GloomhammersSparkleguardHelm", "MP_Legend_GloomhammersSparkleguardChest",
            "MP_Legend_GloomhammersSparkleguardLegs", "MP_Legend_GloomhammersSparkleguardCape"
        };

        /// <summary>
        /// Vault pairs each slot with each part: 5 slots times 4 parts gives 20 names.
        /// </summary>
        private static readonly int[] VaultSlots = { 2, 3, 4, 7, 20 };
        private static readonly string[] VaultParts = { "Helm", "Chest", "Legs", "Cape" };

        /// <summary>
        /// Names go slot by slot with a two digit slot, so slot 2 gives MP_Vault_Helm02 to
        /// MP_Vault_Cape02 and slot 20 gives MP_Vault_Helm20.
        /// </summary>
        private static List<string> Vault() {
            List<string> all = new List<string>();
            foreach (int slot in VaultSlots) {
                foreach (string part in VaultParts)
                    all.Add("MP_Vault_" + part + slot.ToString("00", CultureInfo.InvariantCulture));
            }
            return all;
        }

        private static List<string> Underwater() {
            return new List<string> {
                "MP_UW_DivingHelmet", "MP_UW_DivingChest", "MP_UW_DivingLegs",
                "MP_UW_Trident", "MP_UW_Coral", "MP_UW_SeaGlass", "MP_UW_Pearl",
                "MP_SeaChart", "MP_UW_SeaLung",
                "MP_UW_MeadDeep", "MP_UW_MeadTide", "MP_UW_MeadSjofolk",
                "MP_UW_MeadBaseDeep", "MP_UW_MeadBaseTide", "MP_UW_MeadBaseSjofolk"
            };
        }

        private static List<string> Devices() {
            return new List<string> {
                "MP_DeviceBattery", "MP_DeviceBatteryBig", "MP_RuneLeapShield",
                "MP_Rune_Eldflaug", "MP_Rune_Vatnsmunnr", "MP_Rune_Skotbelgr",
                "MP_Rune_Loftbelgr", "MP_Rune_Vindbelgr", "MP_RuneHand"
            };
        }

        private static List<string> Dragons() {
            List<string> all = new List<string>();
            // Two passes, so all eggs come first in the order of WildDragons.Kinds and all scales
            // after them.
            foreach (WildDragonKind k in WildDragons.Kinds) all.Add(k.Egg);
            foreach (WildDragonKind k in WildDragons.Kinds) all.Add(k.Scale);
            return all;
        }

        private static List<string> Trophies() {
            List<string> all = new List<string>();
            // One trophy per wild dragon kind, then three fixed trophies.
            foreach (WildDragonKind k in WildDragons.Kinds) all.Add(k.Trophy);
            all.Add("MP_HraevengrTrophy");
            all.Add("MP_UlfarrTrophy");
            all.Add("MP_KrakenTrophy");
            return all;
        }

        // vanilla icons by reference, so one of ours that is still the stock one shows.
        private static HashSet<Sprite> VanillaIcons() {
            // A set, so Verdict's lookup is one hash test per icon, and duplicates shared by
            // several items count once.
            HashSet<Sprite> sprites = new HashSet<Sprite>();
            ObjectDB db = ObjectDB.instance;
            // With no ObjectDB or item list the set stays empty, so no icon can be judged vanilla
            // and each non-null icon becomes placeholder or new.
            if (db?.m_items == null) return sprites;
            foreach (GameObject go in db.m_items) {
                // Our own MP_ items are skipped so their icons never count as vanilla.
                if (go == null || go.name.StartsWith("MP_", StringComparison.Ordinal)) continue;
                ItemDrop drop = go.GetComponent<ItemDrop>();
                Sprite[] icons = drop?.m_itemData?.m_shared?.m_icons;
                if (icons == null) continue;
                foreach (Sprite s in icons) if (s != null) sprites.Add(s);
            }
            return sprites;
        }

        /// <summary>
        /// The order decides overlaps: null is missing before anything else, and a stock sprite
        /// whose name also has the variant prefix is reported as vanilla.
        /// </summary>
        private static string Verdict(Sprite icon, HashSet<Sprite> vanilla) {
            if (icon == null) return "missing";
            if (vanilla.Contains(icon)) return "vanilla";
            if (icon.name.StartsWith(VariantPrefix, StringComparison.Ordinal)) return "placeholder";
            return "new";
        }

        // at the end of the frame, so what is on screen has been drawn
        private static IEnumerator Snap(string name, List<string> saved) {
            yield return new WaitForEndOfFrame();
            // Each shot is the given name plus .png inside Dir, for example iconshots_vault_1.png.
            string path = Path.Combine(Dir, name + ".png");
            // ScreenCapture lives in its own module and is not referenced; reflection keeps us compiling
            Type capture = Type.GetType("UnityEngine.ScreenCapture, UnityEngine.ScreenCaptureModule");
            // If the type or method cannot be found the call is skipped without error, but the
            // path is still added to saved, so only the File.Exists check in Shots shows the
            // missing shot.
            capture?.GetMethod("CaptureScreenshot", new[] { typeof(string) })
                ?.Invoke(null, new object[] { path });
            saved.Add(path);
            // Unscaled time, so the pause lasts the same whatever the game's time scale.
            yield return new WaitForSecondsRealtime(0.6f);
        }

        internal static bool TestOnly(string name) {
            // Ordinal suffix match on _Test; a null name is never test-only.
            return name != null && name.EndsWith("_Test", StringComparison.Ordinal);
        }

        private static IEnumerator Group(TestPilot.Check c, string group, IList<string> names,
            HashSet<Sprite> vanilla, List<string> saved, List<string> gaps) {
            // test-only items are left out
            names = names.Where(n => !TestOnly(n)).ToList();
            // fresh counts new verdicts, given counts items placed, and page counts bags that were
            // shot.
            int fresh = 0, given = 0;
            List<string> notGiven = new List<string>();
            int page = 0;
            // next is shared by all pages: the inner loop resumes where the last page stopped.
            int next = 0;
            // cleared and filled a page at a time, so nothing the player already carries is read as ours
            while (next < names.Count) {
                page++;
                PilotKit.ClearBag();
                int inPage = 0;
                for (; next < names.Count; next++) {
                    string name = names[next];
                    // A null return means the item was not placed in the bag.
                    ItemDrop.ItemData item = PilotKit.Give(name, 1, 1);
                    if (item == null) {
                        // a page that already holds items ends here, and the item is tried again on a fresh one
                        if (inPage > 0) break;
                        notGiven.Add(name);
                        c.Put("icon_" + name, "not_given");
                        continue;
                    }
                    inPage++;
                    given++;
                    Sprite icon = item.GetIcon();
                    string verdict = Verdict(icon, vanilla);
                    // Recorded as sprite name and verdict, such as MP_Sword|new or none|missing.
                    c.Put("icon_" + name, (icon != null ? icon.name : "none") + "|" + verdict);
                    if (verdict == "new") fresh++;
                    else gaps.Add(group + ":" + name + "=" + verdict);
                }
                yield return new WaitForSeconds(0.5f);
                // the hotbar before the inventory opens, then the whole bag
                if (page == 1) yield return Snap("iconshots_" + group + "_hotbar", saved);
                InventoryGui.instance.Show(null, 1);
                yield return new WaitForSeconds(1.2f);
                yield return Snap("iconshots_" + group + "_" + page.ToString(CultureInfo.InvariantCulture), saved);
                // Closed again so the next page is cleared and filled with the inventory hidden.
                InventoryGui.instance.Hide();
                yield return new WaitForSeconds(0.4f);
            }
            // The count after test-only names were dropped.
            c.Put(group + "_items", names.Count);
            c.Put(group + "_given", given);
            c.Put(group + "_new", fresh);
            // An empty group never enters the loop, so it records zero pages and takes no shots.
            c.Put(group + "_pages", page);
            if (notGiven.Count > 0) c.Put(group + "_not_given", string.Join(",", notGiven.ToArray()));
            // Fails the check for the group when any name could not be given, listing each of
            // them.
            c.Expect(notGiven.Count == 0, group + ": could not give " + string.Join(",", notGiven.ToArray()));
        }

        private static IEnumerator Shots(TestPilot.Check c) {
            Directory.CreateDirectory(Dir);
            Player me = PilotKit.Me;
            // Without a player or inventory GUI the run stops here, before any item is given.
            if (!c.Expect(me != null && InventoryGui.instance != null, "no player or inventory gui")) yield break;

            // Read once and shared by every group, so each verdict uses the same vanilla set.
            HashSet<Sprite> vanilla = VanillaIcons();
            c.Put("vanilla_icons", vanilla.Count);
            List<string> saved = new List<string>();
            List<string> gaps = new List<string>();

            // Each group clears the bag on its first page, so items from the group before never
            // reach its shots.
            yield return Group(c, "legendweapons", LegendWeapons, vanilla, saved, gaps);
            yield return Group(c, "legendarmour", LegendArmour, vanilla, saved, gaps);
            yield return Group(c, "vault", Vault(), vanilla, saved, gaps);
            yield return Group(c, "underwater", Underwater(), vanilla, saved, gaps);
            yield return Group(c, "devices", Devices(), vanilla, saved, gaps);
            yield return Group(c, "dragons", Dragons(), vanilla, saved, gaps);
            yield return Group(c, "trophies", Trophies(), vanilla, saved, gaps);

            // The bag is left empty once the last group is done.
            PilotKit.ClearBag();
            c.Put("gaps", string.Join(";", gaps.ToArray()));
            c.Put("gap_count", gaps.Count);
            // Gives the last captures time to be written before the files are checked.
            yield return new WaitForSeconds(1f);

            // Only shots found on disk are listed, by file name alone.
            c.Put("shots", string.Join(";", saved.Where(File.Exists).Select(Path.GetFileName).ToArray()));
            // Fails if any recorded path has no file, which includes every shot that reflection
            // could not take.
            c.Expect(saved.All(File.Exists), "some shots were not written");
            // every legendary must show an icon of its own
            c.Expect(!gaps.Any(g => g.StartsWith("legendweapons:", StringComparison.Ordinal)
                    || g.StartsWith("legendarmour:", StringComparison.Ordinal)),
                "a legendary shows a vanilla or placeholder icon: "
                + string.Join(";", gaps.Where(g => g.StartsWith("legend", StringComparison.Ordinal)).ToArray()));
        }
    }
}
