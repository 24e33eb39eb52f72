/*
 * Runs an on-screen check of staged replacement models for the legendary armour and weapons,
 * registered with TestPilot as the "modelcheck" suite. All loads the staged bundles into
 * SupporterLegendaries.Swapped, reforges the legends, dresses the test character in each kit and
 * saves screenshots, then clears the swap and repeats the weapon shots with the Upgraded setting
 * on. Reforge is called after every change to Swapped or to the setting, so the forged items take
 * the models current at that moment. Static fields hold the opened bundles, the Hrimkonungr assets
 * and the body and setting to restore, and the later checks rely on Swap having run first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class PilotModelCheck
    {
        /// <summary>
        /// Serves as the suite key, the first argument to every t.Run, and the name of the
        /// screenshot subfolder.
        /// </summary>
        private const string S = "modelcheck";
        /// <summary>
        /// Subfolder under Bundles.Folder() that Swap searches for staged bundle files.
        /// </summary>
        internal const string Folder = "ModelCheck";
        /// <summary>
        /// File-name prefix for staged bundles; Swap matches files against BundlePrefix +
        /// "*.bundle".
        /// </summary>
        internal const string BundlePrefix = "mp_modelcheck_";

        // the armour parts, per set
        private sealed class Kit
        {
            /// <summary>
            /// Label used in check names and screenshot file names, so each kit needs its own value
            /// or its shots overwrite another kit's.
            /// </summary>
            internal string Set;
            /// <summary>
            /// Item ids that Dress resolves through PrefabOf and equips. Ids also lists the legends
            /// that Reforge forges again.
            /// </summary>
            internal string[] Ids;
            /// <summary>
            /// Asset names that Swap looks up in the bundles and Seen looks for on the character.
            /// Seen matches by prefix, so a name also matches longer names that begin with it.
            /// </summary>
            internal string[] Models;
        }

        private static readonly Kit[] Armour =
        {
            new Kit
            {
                Set = "exalted_night", Ids = new[] { "zalretro_exalted_helm", "zalretro_exalted_chest", "zalretro_exalted_legs", "zalretro_exalted_cape" },
                Models = Named("MP_LegendModel_Exalted_", "Brow", "ChestPlate", "ChestPlate_F", "BracerL", "BracerR", "Buckle", "KneeL", "KneeR", "Clasp")
            },
            new Kit
            {
                Set = "allarix_ulfhednar", Ids = new[] { "allarix_ulfhednar_helm", "allarix_ulfhednar_chest", "allarix_ulfhednar_legs", "allarix_ulfhednar_cape" },
                Models = Named("MP_LegendModel_AllarixUlfhednar_", "PauldronL", "PauldronR", "HelmWolf")
            },
            new Kit
            {
                Set = "skjaldmey", Ids = new[] { "skjaldmey_helm", "skjaldmey_chest", "skjaldmey_legs", "skjaldmey_cape" },
                Models = Named("MP_LegendModel_Skjaldmey_", "Crest", "Braid", "Hawk", "PauldronL", "PauldronR", "BracerL", "BracerR", "Belt", "Clasps")
            },
            new Kit
            {
                Set = "aptrganga", Ids = new[] { "aptrganga_helm", "aptrganga_chest", "aptrganga_legs", "aptrganga_cape" },
                Models = Named("MP_LegendModel_Aptrganga_", "Crown", "Brow")
            }
        };

        // the Exalted parts the Hrimkonungr pieces stand in for; a part without a piece is hidden
        // behind an empty stand in
        private const string HrimPrefix = "MP_LegendModel_Hrimkonungr_";

        /// <summary>
        /// Each pair is the Exalted model name to replace and the Hrimkonungr suffix to put in its
        /// place. A null suffix means the part is replaced by an inactive blank object.
        /// </summary>
        private static readonly string[][] StandIns =
        {
            new[] { "MP_LegendModel_Exalted_Brow", "Helm" },
            new[] { "MP_LegendModel_Exalted_ChestPlate", "ChestPlate" },
            new[] { "MP_LegendModel_Exalted_ChestPlate_F", "ChestPlate_F" },
            new[] { "MP_LegendModel_Exalted_KneeL", "KneeL" },
            new[] { "MP_LegendModel_Exalted_KneeR", "KneeR" },
            new[] { "MP_LegendModel_Exalted_BracerL", null },
            new[] { "MP_LegendModel_Exalted_BracerR", null },
            new[] { "MP_LegendModel_Exalted_Buckle", null },
            new[] { "MP_LegendModel_Exalted_Clasp", null }
        };

        /// <summary>
        /// Uses the Exalted Night item ids, so Dress gives the same items as the exalted kit, while
        /// Seen looks for Hrimkonungr names. "..._ChestPlate" also prefix-matches a group named
        /// "..._ChestPlate_F", so the female chest needs no entry of its own.
        /// </summary>
        private static readonly Kit StandIn = new Kit
        {
            Set = "hrimkonungr_standin",
            Ids = new[] { "zalretro_exalted_helm", "zalretro_exalted_chest", "zalretro_exalted_legs", "zalretro_exalted_cape" },
            Models = Named(HrimPrefix, "Helm", "ChestPlate", "KneeL", "KneeR")
        };

        // the Hrimkonungr sword, held in place of Hringmaekir
        private const string HrimSword = "MP_LegendModel_HrimkonungrSword";

        /// <summary>
        /// Gives the Hringmaekir item and expects the Hrimkonungr sword model to be seen on it.
        /// </summary>
        private static readonly Kit SwordStandIn = new Kit
        {
            Set = "hrimbitr_standin",
            Ids = new[] { "skjaldmey_hringmaekir" },
            Models = new[] { HrimSword }
        };

        // the Hrimkonungr replacements the stand-ins are cut from, loaded beside the staged set
        private static readonly Dictionary<string, GameObject> Hrim = new Dictionary<string, GameObject>();

        // the weapons, per legend
        private static readonly Kit[] Weapons =
        {
            new Kit { Set = "crescent",        Ids = new[] { "zalretros_edge" },           Models = new[] { "MP_LegendModel_ZalretrosEdge", "MP_LegendModel_ZalretrosEdgeGreat" } },
            new Kit { Set = "fang",            Ids = new[] { "norsaras_fang" },            Models = new[] { "MP_LegendModel_NorsarasFang" } },
            new Kit { Set = "draugadrottinn",  Ids = new[] { "draugadrottinn" },           Models = new[] { "MP_LegendModel_Draugadrottinn" } },
            new Kit { Set = "talon",           Ids = new[] { "dramevel_talon" },            Models = new[] { "MP_LegendModel_DramevelTalon" } },
            new Kit { Set = "xiuhcoatl",       Ids = new[] { "xiuhcoatl" },                Models = new[] { "MP_LegendModel_Xiuhcoatl" } },
            new Kit { Set = "hringmaekir",     Ids = new[] { "skjaldmey_hringmaekir" },    Models = new[] { "MP_LegendModel_SkjaldmeyHringmaekir" } }
        };

        // the upgraded weapons, per legend
        private static readonly Kit[] Upgrades =
        {
            new Kit { Set = "upgrade_crescent",    Ids = new[] { "zalretros_edge" },           Models = new[] { "MP_LegendModelUpgrade_ZalretrosEdge", "MP_LegendModelUpgrade_ZalretrosEdgeGreat" } },
            new Kit { Set = "upgrade_fang",        Ids = new[] { "norsaras_fang" },            Models = new[] { "MP_LegendModelUpgrade_NorsarasFang" } },
            new Kit { Set = "upgrade_draugadrottinn", Ids = new[] { "draugadrottinn" },        Models = new[] { "MP_LegendModelUpgrade_Draugadrottinn" } },
            new Kit { Set = "upgrade_xiuhcoatl",   Ids = new[] { "xiuhcoatl" },                Models = new[] { "MP_LegendModelUpgrade_Xiuhcoatl" } },
            new Kit { Set = "upgrade_hringmaekir", Ids = new[] { "skjaldmey_hringmaekir" },    Models = new[] { "MP_LegendModelUpgrade_SkjaldmeyHringmaekir" } }
        };

        // the bundles opened for the run, unloaded when the live models go back
        private static readonly List<AssetBundle> Opened = new List<AssetBundle>();

        /// <summary>
        /// Value of the Upgraded setting that UpgradeOn saw; UpgradeOff puts it back.
        /// </summary>
        private static bool _upgradedWas;
        /// <summary>
        /// Body index recorded by Swap; -1 means none was recorded, and the restore steps then
        /// leave the body as it is.
        /// </summary>
        private static int _bodyWas = -1;

        /// <summary>
        /// Stores All under the "modelcheck" key, replacing any suite already registered under that
        /// key.
        /// </summary>
        internal static void Register()
        {
            TestPilot.Suites[S] = All;
        }

        /// <summary>
        /// Prefixes each part with the shared name, in order. For example, Named(HrimPrefix,
        /// "Helm", "KneeL") gives { "MP_LegendModel_Hrimkonungr_Helm",
        /// "MP_LegendModel_Hrimkonungr_KneeL" }.
        /// </summary>
        private static string[] Named(string prefix, params string[] parts)
        {
            string[] names = new string[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                names[i] = prefix + parts[i];
            }
            return names;
        }

        // the shots, in shots/modelcheck one level up from the output folder
        internal static string ShotDir()
        {
            // For example, an OutDir of /run/out resolves to /run/shots/modelcheck.
            // CreateDirectory does nothing when the folder already exists.
            string dir = Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..", "shots", S));
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static string ShotFile(string set, string view)
        {
            // For example, set "skjaldmey" and view "front" give modelcheck_skjaldmey_front.png. A
            // later shot with the same set and view replaces the earlier file.
            return Path.Combine(ShotDir(), "modelcheck_" + set + "_" + view + ".png");
        }

        /// <summary>
        /// Runs the whole suite in order, with each step a separate check. Swap must come first,
        /// because Wear and the non-upgraded Hold skip when Swapped is empty. After Unswap clears
        /// Swapped, the upgraded Hold calls pass true so they do not skip.
        /// </summary>
        private static IEnumerator All(TestPilot t)
        {
            // Forces daytime and clear weather, then waits 2 seconds, so every shot is taken in
            // the same light.
            PilotDev5.Day();
            if (EnvMan.instance != null)
            {
                EnvMan.instance.SetForceEnvironment("Clear");
            }
            yield return new WaitForSeconds(2f);

            yield return t.Run(S, "load the staged models and forge the kits with them", Swap, 240f);
            foreach (Kit kit in Armour)
            {
                // Since C# 5 the foreach variable is new on each pass, so every delegate captures
                // its own kit.
                yield return t.Run(S, "armour " + kit.Set + " worn on the test character", delegate (TestPilot.Check c) { return Wear(c, kit); }, 240f);
            }
            yield return t.Run(S, "armour hrimkonungr worn as a stand in on the Exalted Night items, female cut on the female body", WearStandIn, 300f);
            yield return t.Run(S, "weapon hrimbitr held as a stand in for Hringmaekir", HoldSwordStandIn, 240f);
            foreach (Kit kit in Weapons)
            {
                yield return t.Run(S, "weapon " + kit.Set + " held by the test character", delegate (TestPilot.Check c) { return Hold(c, kit); }, 180f);
            }
            yield return t.Run(S, "put the live models back", Unswap, 180f);

            // Runs after Unswap, so the upgraded weapons are forged with the live models and not
            // the staged ones.
            yield return t.Run(S, "turn Upgraded legend models on and forge the weapons again", UpgradeOn, 180f);
            foreach (Kit kit in Upgrades)
            {
                yield return t.Run(S, "upgraded weapon " + kit.Set + " held by the test character", delegate (TestPilot.Check c) { return Hold(c, kit, true); }, 180f);
            }
            yield return t.Run(S, "put Upgraded legend models back as it was", UpgradeOff, 180f);
        }

        // the Upgraded legend models setting turned on, each upgraded model checked, and the kits forged again
        private static IEnumerator UpgradeOn(TestPilot.Check c)
        {
            // If the setting was never bound, the check fails before _upgradedWas is written, so
            // UpgradeOff restores the default false. UpgradeOff also checks for null before
            // writing the setting.
            if (SupporterLegendaries.Upgraded == null)
            {
                c.Fail("the Upgraded legend models setting is not bound");
                yield break;
            }
            _upgradedWas = SupporterLegendaries.Upgraded.Value;
            SupporterLegendaries.Upgraded.Value = true;

            List<string> none = new List<string>();
            // Records the upgrade model name, or "missing", for each weapon in UpgradedModels. The
            // weapons that have none are listed in a single failed expectation.
            foreach (string weapon in SupporterLegendaries.UpgradedModels)
            {
                GameObject upgrade = SupporterLegendaries.UpgradeOf(weapon);
                c.Put("upgrade_" + weapon, upgrade != null ? upgrade.name : "missing");
                if (upgrade == null)
                {
                    none.Add(weapon);
                }
            }
            c.Expect(none.Count == 0, "no upgraded model in mp_legends_upgrade.bundle for " + string.Join(", ", none.ToArray()));

            // Reforges so the weapons given in the following Hold calls are built with the setting
            // on.
            yield return Reforge(c);
        }

        // the setting and the body the test had before
        private static IEnumerator UpgradeOff(TestPilot.Check c)
        {
            // Restores the setting and reforges before resetting the body and turning off god
            // mode, so the items are rebuilt under the earlier setting.
            Player p = PilotKit.Me;
            if (SupporterLegendaries.Upgraded != null)
            {
                SupporterLegendaries.Upgraded.Value = _upgradedWas;
            }
            yield return Reforge(c);
            if (_bodyWas >= 0)
            {
                p.SetPlayerModel(_bodyWas);
            }
            p.SetGodMode(false);
            c.Put("upgraded_back_to", _upgradedWas);
        }

        // every model the swap needs, the armour and the weapons, each name once
        private static HashSet<string> Wanted()
        {
            // Ordinal comparison, and a name shared by two kits is kept only once.
            HashSet<string> set = new HashSet<string>(StringComparer.Ordinal);
            foreach (Kit kit in Armour)
            {
                set.UnionWith(kit.Models);
            }
            foreach (Kit kit in Weapons)
            {
                set.UnionWith(kit.Models);
            }
            return set;
        }

        // the ids the forge has to be put through again, the armour and the weapons
        private static HashSet<string> Ids()
        {
            // Includes weapon ids as well as armour ids, since Reforge uses this set for every
            // legend the suite dresses.
            HashSet<string> set = new HashSet<string>(StringComparer.Ordinal);
            foreach (Kit kit in Armour)
            {
                set.UnionWith(kit.Ids);
            }
            foreach (Kit kit in Weapons)
            {
                set.UnionWith(kit.Ids);
            }
            return set;
        }

        /// <summary>
        /// Loads every staged bundle in the folder, maps the wanted models into Swapped and the
        /// Hrimkonungr assets into Hrim, then reforges. The body is recorded first so Unswap and
        /// UpgradeOff can put it back.
        /// </summary>
        private static IEnumerator Swap(TestPilot.Check c)
        {
            _bodyWas = PilotKit.Me.GetPlayerModel();
            c.Put("body_was", _bodyWas);

            string folder = Path.Combine(Bundles.Folder(), Folder);
            c.Put("folder", folder);
            // If the folder is missing, this falls back to an empty list and the check fails below
            // without touching Swapped.
            string[] files = Directory.Exists(folder) ? Directory.GetFiles(folder, BundlePrefix + "*.bundle") : new string[0];
            if (files.Length == 0)
            {
                c.Fail("no staged bundles in " + folder + "; run tools/remade/install_staged_into_test.py first");
                yield break;
            }

            HashSet<string> wanted = Wanted();
            // Cleared before loading, so Swapped holds only models from this run's bundles.
            SupporterLegendaries.Swapped.Clear();

            foreach (string path in files)
            {
                AssetBundle bundle = null;
                try
                {
                    // A bundle that throws is noted here and then also fails below, since bundle
                    // stays null. The other bundles still load.
                    bundle = AssetBundle.LoadFromFile(path);
                }
                catch (Exception e)
                {
                    c.Note(Path.GetFileName(path) + " threw: " + e.Message);
                }
                if (bundle == null)
                {
                    c.Fail(Path.GetFileName(path) + " would not open");
                    continue;
                }
                // Kept in Opened so Unswap can close the bundle later.
                Opened.Add(bundle);

                int took = 0;
                foreach (GameObject asset in bundle.LoadAllAssets<GameObject>())
                {
                    // One asset can land in both Hrim and Swapped. When two bundles have an asset
                    // of the same name, the later file's asset replaces the earlier one.
                    if (asset != null && (asset.name.StartsWith(HrimPrefix, StringComparison.Ordinal) || asset.name == HrimSword))
                    {
                        Hrim[asset.name] = asset;
                    }
                    if (asset != null && wanted.Contains(asset.name))
                    {
                        SupporterLegendaries.Swapped[asset.name] = asset;
                        took++;
                    }
                }
                // took counts how many wanted models came from this file; a 0 shows a bundle that
                // added nothing to the swap.
                c.Put("took_" + Path.GetFileNameWithoutExtension(path), took);
            }

            List<string> missing = new List<string>();
            // Lists each wanted name that no bundle supplied; it fails in a single expectation,
            // but the suite goes on with the models found.
            foreach (string name in wanted)
            {
                if (!SupporterLegendaries.Swapped.ContainsKey(name))
                {
                    missing.Add(name);
                }
            }
            c.Put("swapped", SupporterLegendaries.Swapped.Count);
            c.Expect(missing.Count == 0, "staged models missing from the bundles: " + string.Join(", ", missing.ToArray()));

            yield return Reforge(c);
        }

        // re-forge the kits' legends so they pick up the current models; each is forgotten first
        private static IEnumerator Reforge(TestPilot.Check c)
        {
            // Strips the character and bag, then reloads VaultPack and waits. Each legend named in
            // Ids is forgotten and forged again, and Rebuild runs once after the loop.
            PilotKit.Me.UnequipAllItems();
            PilotKit.ClearBag();
            yield return new WaitForSeconds(0.5f);

            VaultPack.Reload();
            yield return new WaitForSeconds(3f);

            HashSet<string> armour = Ids();
            // Iterates a copy, so the loop stays valid even if Forge changes ShippedLegends while
            // it runs.
            List<Legend> list = new List<Legend>(SupporterLegendaries.ShippedLegends);
            List<string> again = new List<string>();
            foreach (Legend legend in list)
            {
                if (legend != null && legend.Made != null && armour.Contains(legend.Id))
                {
                    // Legends without a Made value, or not in Ids, are skipped. A legend whose
                    // Forge returns null is noted and left out of forged_again.
                    LegendForms.Forget(legend);
                    LegendLibrary.Forget(legend);
                    if (SupporterLegendaries.Forge(legend.Made, legend, false) == null)
                    {
                        c.Note(legend.Id + " would not forge again");
                        continue;
                    }
                    again.Add(legend.Id);
                }
            }
            SupporterLegendaries.Rebuild();
            c.Put("forged_again", string.Join(" ", again.ToArray()));
            yield return new WaitForSeconds(1f);
        }

        /// <summary>
        /// Finds the prefab name for an item id: first in the VaultGear kinds, then in
        /// SupporterLegendaries.All, then in ShippedLegends. It returns the first match, or null if
        /// none is found.
        /// </summary>
        private static string PrefabOf(string id)
        {
            foreach (GearKind kind in VaultGear.Kinds)
            {
                // Slots are numbered from 1 to Count inclusive.
                for (int i = 1; i <= kind.Count; i++)
                {
                    if (kind.Current[i] != null && kind.Current[i].Id == id)
                    {
                        return kind.PrefabName(i);
                    }
                }
            }
            foreach (Legend legend in SupporterLegendaries.All)
            {
                if (legend != null && legend.Id == id && !string.IsNullOrEmpty(legend.Prefab))
                {
                    return legend.Prefab;
                }
            }
            foreach (Legend legend in SupporterLegendaries.ShippedLegends)
            {
                if (legend != null && legend.Id == id && !string.IsNullOrEmpty(legend.Prefab))
                {
                    return legend.Prefab;
                }
            }
            return null;
        }

        // the test character on its own ground, lit, for an armour shot
        private static IEnumerator Stage(TestPilot.Check c)
        {
            // Moves the character to land found by PilotSoak.LandNear(3) and turns on god mode. It
            // clears a 40-unit radius, forces clear weather, calls PilotSoak.Golden, and strips
            // gear and bag so only the kit shows.
            Player p = PilotKit.Me;
            Vector3 land = PilotSoak.LandNear(3);
            yield return PilotDev5.TeleportNear(land, c);
            p.SetGodMode(true);
            PilotDev5.ClearAround(p.transform.position, 40f, p);
            if (EnvMan.instance != null)
            {
                EnvMan.instance.SetForceEnvironment("Clear");
            }
            PilotSoak.Golden();
            p.UnequipAllItems();
            PilotKit.ClearBag();
            yield return new WaitForSeconds(0.5f);
        }

        // the kit's items, forged, worn
        private static int Dress(TestPilot.Check c, Kit kit)
        {
            // Each id that has no prefab, or cannot be given, fails on its own and is skipped. The
            // return value counts only the items actually equipped, which Hold uses to stop when
            // nothing was worn.
            Player p = PilotKit.Me;
            int worn = 0;
            foreach (string id in kit.Ids)
            {
                string prefab = PrefabOf(id);
                if (prefab == null)
                {
                    c.Fail("no item for " + id + " in this game");
                    continue;
                }
                ItemDrop.ItemData item = PilotKit.Give(prefab, 1, 1);
                if (item == null)
                {
                    c.Fail("could not give " + prefab + " for " + id);
                    continue;
                }
                // Growth is set to 1 before equipping, so every item is shown at the same growth
                // value.
                LegendGrowth.Set(item, 1f);
                p.EquipItem(item);
                c.Put("item_" + id, prefab);
                worn++;
            }
            return worn;
        }

        // turn the character toward the sun so its front is lit for the shots
        private static void FaceSun(Player p)
        {
            // Faces the point 5 units along the opposite of the light's forward vector, flattened
            // onto the ground. For example, a light pointing straight down gives (0,1,0), which
            // becomes zero once y is cleared and falls back to Vector3.forward.
            Light sun = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
            Vector3 from = sun != null ? -sun.transform.forward : Vector3.forward;
            from.y = 0f;
            if (from.sqrMagnitude < 0.01f)
            {
                from = Vector3.forward;
            }
            PilotDev5.Face(p, p.transform.position + from.normalized * 5f);
        }

        // how many of the LOD groups on the character show one of the kit's models, by the
        // group's own name or a child's
        private static int Seen(Player p, Kit kit, TestPilot.Check c)
        {
            // Looks only at active LOD groups. The break after the first matching model means each
            // group counts at most once, even when several kit models match it.
            int seen = 0;
            foreach (LODGroup group in p.GetComponentsInChildren<LODGroup>(false))
            {
                foreach (string model in kit.Models)
                {
                    if (group.gameObject.name.StartsWith(model, StringComparison.Ordinal) || Carries(group, model))
                    {
                        seen++;
                        c.Put("seen_" + model, true);
                        break;
                    }
                }
            }
            c.Put("staged_parts_seen", seen);
            return seen;
        }

        // whether anything under the group is one of the model's LODs
        private static bool Carries(LODGroup group, string model)
        {
            // Includes inactive children. For a model named "X", a child named "X_LOD0" matches.
            Transform[] children = group.GetComponentsInChildren<Transform>(true);
            foreach (Transform t in children)
            {
                if (t.name.StartsWith(model + "_LOD", StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        // the kit on the character, staged, shot from several angles on the male body, then on the female
        private static IEnumerator Wear(TestPilot.Check c, Kit kit)
        {
            // With nothing swapped, the character would show only the live models, so the check
            // skips and the shots are not taken.
            if (SupporterLegendaries.Swapped.Count == 0)
            {
                c.Skip("the staged models are not loaded, so this would only show the live ones");
                yield break;
            }
            Player p = PilotKit.Me;
            yield return Stage(c);
            // Body 0 is shot and labelled male, body 1 female, matching the labels given to Cuts.
            p.SetPlayerModel(0);
            yield return new WaitForSeconds(0.5f);
            int worn = Dress(c, kit);
            c.Put("worn", worn);
            yield return new WaitForSeconds(2f);
            FaceSun(p);
            yield return new WaitForSeconds(0.5f);

            // Passes if at least one kit part is found on the body; it does not require every part
            // to be present.
            c.Expect(Seen(p, kit, c) > 0, "none of the staged " + kit.Set + " parts is on the body; the live parts are showing");

            Transform lookAt = p.transform;
            yield return PilotSoak.Vista("front", Vector3.zero, 0f, 2.7f, 0.15f, c, lookAt, 1f, ShotFile(kit.Set, "front"));
            yield return PilotSoak.Vista("three", Vector3.zero, 40f, 2.7f, 0.25f, c, lookAt, 1f, ShotFile(kit.Set, "three"));
            yield return PilotSoak.Vista("back", Vector3.zero, 180f, 2.7f, 0.25f, c, lookAt, 1f, ShotFile(kit.Set, "back"));
            yield return PilotSoak.Vista("helm", Vector3.zero, 25f, 0.95f, 0.1f, c, lookAt, 1.68f, ShotFile(kit.Set, "helm"));
            yield return PilotSoak.Vista("chest", Vector3.zero, 20f, 1.3f, 0.05f, c, lookAt, 1.3f, ShotFile(kit.Set, "chest"));

            // Checks the cuts after the male shots and again after the switch to body 1, once the
            // 2-second wait has let the model change.
            Cuts(p, c, "male");

            p.SetPlayerModel(1);
            yield return new WaitForSeconds(2f);
            FaceSun(p);
            yield return new WaitForSeconds(0.5f);
            Cuts(p, c, "female");

            yield return PilotSoak.Vista("female_front", Vector3.zero, 0f, 2.7f, 0.15f, c, lookAt, 1f, ShotFile(kit.Set, "female_front"));
            yield return PilotSoak.Vista("female_three", Vector3.zero, 40f, 2.7f, 0.25f, c, lookAt, 1f, ShotFile(kit.Set, "female_three"));
            yield return PilotSoak.Vista("female_chest", Vector3.zero, 20f, 1.3f, 0.05f, c, lookAt, 1.3f, ShotFile(kit.Set, "female_chest"));

            // Returns to body 0 and strips the character, so the next check starts from the same
            // state.
            p.SetPlayerModel(0);
            yield return new WaitForSeconds(0.5f);
            p.UnequipAllItems();
            PilotKit.ClearBag();
        }

        // the Hrimkonungr cuts dressed as the Exalted Night set and worn, on the male and then the female
        // body, whose own cut is the one that ought to be showing
        private static IEnumerator WearStandIn(TestPilot.Check c)
        {
            // Needs both the swapped Exalted models and the Hrimkonungr assets that Swap collected
            // into Hrim.
            if (SupporterLegendaries.Swapped.Count == 0 || Hrim.Count == 0)
            {
                c.Skip("the staged Rime King bundle (" + BundlePrefix + "mp_vault_hrimkonungr) is not loaded");
                yield break;
            }

            // kept holds the earlier Swapped entries so they can be put back after the shots. The
            // blank starts inactive and is marked DontDestroyOnLoad before it goes into Swapped.
            Dictionary<string, GameObject> kept = new Dictionary<string, GameObject>();
            GameObject blank = new GameObject("MP_ModelCheck_Blank");
            blank.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(blank);
            foreach (string[] swap in StandIns)
            {
                GameObject was;
                if (SupporterLegendaries.Swapped.TryGetValue(swap[0], out was))
                {
                    kept[swap[0]] = was;
                }
                // A part with no Hrimkonungr piece is mapped to the blank, so it does not show as
                // the Exalted part.
                if (swap[1] == null)
                {
                    SupporterLegendaries.Swapped[swap[0]] = blank;
                    continue;
                }
                GameObject stand;
                if (Hrim.TryGetValue(HrimPrefix + swap[1], out stand))
                {
                    SupporterLegendaries.Swapped[swap[0]] = stand;
                }
                else
                {
                    // A missing piece fails the check but leaves that Exalted entry as it was, and
                    // the other swaps still go ahead.
                    c.Fail("the stand in bundle has no " + HrimPrefix + swap[1]);
                }
            }

            yield return Reforge(c);
            yield return Wear(c, StandIn);

            // An entry that existed before is restored; one that did not is removed, leaving
            // Swapped as Swap left it.
            foreach (string[] swap in StandIns)
            {
                GameObject was;
                if (kept.TryGetValue(swap[0], out was))
                {
                    SupporterLegendaries.Swapped[swap[0]] = was;
                }
                else
                {
                    SupporterLegendaries.Swapped.Remove(swap[0]);
                }
            }
            yield return Reforge(c);
            // The blank is destroyed only after the second Reforge has forged the items again with
            // the restored entries.
            UnityEngine.Object.Destroy(blank);
        }

        // Hringmaekir held as the Hrimbitr instead, and put back as it was
        private static IEnumerator HoldSwordStandIn(TestPilot.Check c)
        {
            GameObject stand;
            if (!Hrim.TryGetValue(HrimSword, out stand))
            {
                c.Skip("the staged Rime King bundle has no " + HrimSword);
                yield break;
            }

            GameObject was;
            // had tells an entry that was absent apart from one that was present, so the restore
            // below can remove or replace it.
            bool had = SupporterLegendaries.Swapped.TryGetValue("MP_LegendModel_SkjaldmeyHringmaekir", out was);
            SupporterLegendaries.Swapped["MP_LegendModel_SkjaldmeyHringmaekir"] = stand;

            yield return Reforge(c);
            // Forges with the Hrimkonungr sword in place and holds it as SwordStandIn. It then
            // restores Swapped and forges again, so the later Hringmaekir check sees the staged
            // model.
            yield return Hold(c, SwordStandIn);

            if (had)
            {
                SupporterLegendaries.Swapped["MP_LegendModel_SkjaldmeyHringmaekir"] = was;
            }
            else
            {
                SupporterLegendaries.Swapped.Remove("MP_LegendModel_SkjaldmeyHringmaekir");
            }
            yield return Reforge(c);
        }

        // how many of the BodyCuts under the player show the female and the male cut; only the
        // cut of the body worn ought to be showing
        private static void Cuts(Player p, TestPilot.Check c, string body)
        {
            // Counts BodyCuts, including inactive ones, with an active Female or Male object.
            int cuts = 0;
            int female = 0;
            int male = 0;
            foreach (BodyCut cut in p.GetComponentsInChildren<BodyCut>(true))
            {
                cuts++;
                if (cut.Female != null && cut.Female.activeSelf)
                {
                    female++;
                }
                if (cut.Male != null && cut.Male.activeSelf)
                {
                    male++;
                }
            }
            c.Put("body_cuts_" + body, cuts);
            c.Put("female_cut_shown_" + body, female);
            c.Put("male_cut_shown_" + body, male);
            // The expectation applies only when there is at least one cut. For example, on the
            // female body with 3 cuts it needs female 3 and male 0; a result of 2 female and 1
            // male fails with "(2 female, 1 male of 3)".
            if (cuts > 0)
            {
                c.Expect(body == "female" ? female == cuts && male == 0 : male == cuts && female == 0, "the " + body + " body shows the wrong cut (" + female + " female, " + male + " male of " + cuts + ")");
            }
        }

        // the weapon in the hand, shot from the front, at an angle and from behind, then a close up
        // framed on the bounds of the held model
        private static IEnumerator Hold(TestPilot.Check c, Kit kit, bool upgraded = false)
        {
            // Upgraded runs come after Unswap has cleared Swapped, so they must not skip on the
            // empty dictionary.
            if (!upgraded && SupporterLegendaries.Swapped.Count == 0)
            {
                c.Skip("the staged models are not loaded, so this would only show the live ones");
                yield break;
            }
            Player p = PilotKit.Me;
            yield return Stage(c);
            p.SetPlayerModel(0);
            yield return new WaitForSeconds(0.5f);
            // If nothing was equipped, the check stops; Dress has already recorded the failures.
            if (Dress(c, kit) == 0)
            {
                yield break;
            }
            yield return new WaitForSeconds(2f);
            FaceSun(p);
            yield return new WaitForSeconds(0.5f);

            c.Expect(Seen(p, kit, c) > 0, "the " + (upgraded ? "upgraded " : "staged ") + kit.Set + " model is not in the hand; the live one is showing");

            Transform lookAt = p.transform;
            yield return PilotSoak.Vista("front", Vector3.zero, 0f, 2.6f, 0.2f, c, lookAt, 1.05f, ShotFile(kit.Set, "front"));
            yield return PilotSoak.Vista("three", Vector3.zero, 35f, 2.6f, 0.25f, c, lookAt, 1.05f, ShotFile(kit.Set, "three"));
            yield return PilotSoak.Vista("back", Vector3.zero, 160f, 2.6f, 0.3f, c, lookAt, 1.05f, ShotFile(kit.Set, "back"));

            // whichever hand holds it, measured off the renderers under it
            VisEquipment vis = p.GetComponent<VisEquipment>();
            // Reads VisEquipment's private instance fields through Harmony's Traverse. When both
            // hands hold something, the right hand is used.
            GameObject right = vis != null ? Traverse.Create(vis).Field("m_rightItemInstance").GetValue<GameObject>() : null;
            GameObject left = vis != null ? Traverse.Create(vis).Field("m_leftItemInstance").GetValue<GameObject>() : null;
            GameObject held = right != null ? right : left;
            Bounds box;
            // The check ends without the close-up, and without the unequip below, when there is no
            // held object or it has no renderer to frame.
            if (held == null || !Box(held, out box))
            {
                c.Note("no weapon in either hand to frame for the close up");
                yield break;
            }
            c.Put("hand", held == right ? "right" : "left");
            c.Put("weapon_size", box.size);

            // close enough that the weapon fills the shot, from the side of the hand holding it
            float longest = Mathf.Max(box.size.x, Mathf.Max(box.size.y, box.size.z));
            // The camera is placed 75 degrees off the character's facing, on the side of the
            // holding hand: plus for the right hand, minus for the left.
            float side = held == right ? 75f : -75f;
            // The distance grows with the weapon's longest side. For example, a box of (0.2, 1.4,
            // 0.1) gives 1.4 × 1.15 + 0.35 = 1.96. This shot is aimed at the box centre and passes
            // no lookAt transform.
            yield return PilotSoak.Vista("close", box.center, lookAt.eulerAngles.y + side, longest * 1.15f + 0.35f, 0.1f, c, null, 0f, ShotFile(kit.Set, "close"));

            p.UnequipAllItems();
            PilotKit.ClearBag();
        }

        // the bounds of whatever renders under the held weapon; false when nothing does
        private static bool Box(GameObject held, out Bounds box)
        {
            // The starting box at the weapon's position is replaced by the first renderer's
            // bounds, so that point is not part of the union. Later renderers are added with
            // Encapsulate.
            box = new Bounds(held.transform.position, Vector3.zero);
            bool any = false;
            foreach (Renderer r in held.GetComponentsInChildren<Renderer>(false))
            {
                // Skips null and disabled renderers and particle renderers; inactive children were
                // already left out by GetComponentsInChildren(false).
                if (r == null || !r.enabled || r is ParticleSystemRenderer)
                {
                    continue;
                }
                if (!any)
                {
                    box = r.bounds;
                    any = true;
                }
                else
                {
                    box.Encapsulate(r.bounds);
                }
            }
            return any;
        }

        /// <summary>
        /// Clears Swapped and reforges so the items take the live models again. It then closes the
        /// staged bundles and restores the body and god mode that Swap found.
        /// </summary>
        private static IEnumerator Unswap(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            SupporterLegendaries.Swapped.Clear();
            yield return Reforge(c);

            // close the staged bundles, leaving the assets already loaded from them
            foreach (AssetBundle bundle in Opened)
            {
                if (bundle != null)
                {
                    // Unload(false) frees the bundle but keeps the assets already loaded from it.
                    bundle.Unload(false);
                }
            }
            // Cleared so a later run does not try to unload the same bundles again.
            Opened.Clear();

            if (_bodyWas >= 0)
            {
                p.SetPlayerModel(_bodyWas);
            }
            p.SetGodMode(false);
            // Records the screenshot folder path in the check output.
            c.Put("shots", ShotDir());
        }
    }
}
