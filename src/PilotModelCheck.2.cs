using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Checks the staged vault models on a test character.
    ///
    /// The staged bundles are loaded and every legend item of the kits is forged again
    /// with their models in place of the live ones. The test character then wears each
    /// armour set and holds each weapon. The suite checks that the staged parts are on
    /// the body and that each body shows its own cut, and it takes shots from several
    /// angles. Afterwards the live models go back, and the weapons are forged and shot
    /// once more with the Upgraded legend models setting on.
    ///
    /// Runs only through the host's test pilot. Puts the models, the body and the
    /// setting back as they were, and clears the gear bag after each check.
    /// </summary>
    internal static class PilotModelCheck
    {
        /// <summary>
        /// This key names the suite and also the shots subfolder under which the pictures are
        /// saved.
        /// </summary>
        private const string S = "modelcheck";

        internal static void Register()
        {
            // Registering again replaces the suite under the same key rather than adding a second
            // one.
            TestPilot.Suites[S] = All;
        }

        // The staged bundles sit under this subfolder of the plugin's Bundles directory.
        internal const string Folder = "ModelCheck";
        /// <summary>
        /// Only files in the folder that start with this prefix and end in .bundle are opened.
        /// </summary>
        internal const string BundlePrefix = "mp_modelcheck_";

        // Every model the four armour sets contribute, by the name the bundles give it.
        private static readonly Kit[] Armour =
        {
            new Kit
            {
                // The Set name goes into the shot file names, so each kit needs its own Set or its
                // shots overwrite another's.
                Set = "exalted_night",
                Ids = new[] { "nightgod_exalted_helm", "nightgod_exalted_chest", "nightgod_exalted_legs", "nightgod_exalted_cape" },
                Models = Named("MP_LegendModel_Exalted_", new[] { "Brow", "ChestPlate", "ChestPlate_F", "BracerL", "BracerR",
                    "Buckle", "KneeL", "KneeR", "Clasp" }),
            },
            new Kit
            {
                Set = "allarix_ulfhednar",
                Ids = new[] { "allarix_ulfhednar_helm", "allarix_ulfhednar_chest", "allarix_ulfhednar_legs", "allarix_ulfhednar_cape" },
                Models = Named("MP_LegendModel_AllarixUlfhednar_", new[] { "PauldronL", "PauldronR", "HelmWolf" }),
            },
            new Kit
            {
                Set = "skjaldmey",
                Ids = new[] { "skjaldmey_helm", "skjaldmey_chest", "skjaldmey_legs", "skjaldmey_cape" },
                Models = Named("MP_LegendModel_Skjaldmey_", new[] { "Crest", "Braid", "Hawk", "PauldronL", "PauldronR",
                    "BracerL", "BracerR", "Belt", "Clasps" }),
            },
            new Kit
            {
                Set = "aptrganga",
                Ids = new[] { "aptrganga_helm", "aptrganga_chest", "aptrganga_legs", "aptrganga_cape" },
                Models = Named("MP_LegendModel_Aptrganga_", new[] { "Crown", "Brow" }),
            },
        };

        // The Hrimkonungr armour is worn as a stand in on the Exalted Night items: its
        // helm, chest plates and knee plates take the place of the exalted pieces. Each
        // stand in is found in the staged bundles by this prefix.
        private const string HrimPrefix = "MP_LegendModel_Hrimkonungr_";
        /// <summary>
        /// Each pair holds the exalted model name and the Rime King part suffix added to
        /// HrimPrefix. A null suffix means the blank.
        /// </summary>
        private static readonly string[][] StandIns =
        {
            // model stood in for, and the Hrimkonungr part that stands in for it
            new[] { "MP_LegendModel_Exalted_Brow", "Helm" },
            new[] { "MP_LegendModel_Exalted_ChestPlate", "ChestPlate" },
            new[] { "MP_LegendModel_Exalted_ChestPlate_F", "ChestPlate_F" },
            new[] { "MP_LegendModel_Exalted_KneeL", "KneeL" },
            new[] { "MP_LegendModel_Exalted_KneeR", "KneeR" },
            // with no stand in: a blank takes their place, so they stay off the body
            new[] { "MP_LegendModel_Exalted_BracerL", null },
            new[] { "MP_LegendModel_Exalted_BracerR", null },
            new[] { "MP_LegendModel_Exalted_Buckle", null },
            new[] { "MP_LegendModel_Exalted_Clasp", null },
        };

        private static readonly Kit StandIn = new Kit
        {
            Set = "hrimkonungr_standin",
            Ids = new[] { "nightgod_exalted_helm", "nightgod_exalted_chest", "nightgod_exalted_legs", "nightgod_exalted_cape" },
            Models = Named(HrimPrefix, new[] { "Helm", "ChestPlate", "KneeL", "KneeR" }),
        };

        // The Rime King sword, held as a stand in for Hringmaekir.
        private const string HrimSword = "MP_LegendModel_HrimkonungrSword";
        /// <summary>
        /// This uses the same item id as the hringmaekir weapon kit, so the sword is checked on the
        /// item the player already has.
        /// </summary>
        private static readonly Kit SwordStandIn = new Kit
        {
            Set = "hrimbitr_standin",
            Ids = new[] { "skjaldmey_hringmaekir" },
            Models = new[] { HrimSword },
        };

        // Filled by the swap: the Hrimkonungr prefabs the staged bundles carry, by name.
        private static readonly Dictionary<string, GameObject> Hrim = new Dictionary<string, GameObject>();

        // The bundles opened by the swap, unloaded again when the live models go back.
        private static readonly List<AssetBundle> Opened = new List<AssetBundle>();

        // Each weapon with the model it is checked for, under its item id.
        private static readonly Kit[] Weapons =
        {
            new Kit { Set = "crescent", Ids = new[] { "nightgods_edge" }, Models = new[] { "MP_LegendModel_NightgodsEdge", "MP_LegendModel_NightgodsEdgeGreat" } },
            new Kit { Set = "fang", Ids = new[] { "ulfrinns_fang" }, Models = new[] { "MP_LegendModel_UlfrinnsFang" } },
            new Kit { Set = "draugadrottinn", Ids = new[] { "draugadrottinn" }, Models = new[] { "MP_LegendModel_Draugadrottinn" } },
            new Kit { Set = "talon", Ids = new[] { "sweatys_talon" }, Models = new[] { "MP_LegendModel_SweatysTalon" } },
            new Kit { Set = "xiuhcoatl", Ids = new[] { "xiuhcoatl" }, Models = new[] { "MP_LegendModel_Xiuhcoatl" } },
            new Kit { Set = "hringmaekir", Ids = new[] { "skjaldmey_hringmaekir" }, Models = new[] { "MP_LegendModel_SkjaldmeyHringmaekir" } },
        };

        // The second set: the upgraded models of the weapons. Nightgod's Edge carries
        // two, the regular and the great, so both go in.
        private static readonly Kit[] Upgrades =
        {
            new Kit { Set = "upgrade_crescent", Ids = new[] { "nightgods_edge" }, Models = new[] { "MP_LegendModelUpgrade_NightgodsEdge", "MP_LegendModelUpgrade_NightgodsEdgeGreat" } },
            new Kit { Set = "upgrade_fang", Ids = new[] { "ulfrinns_fang" }, Models = new[] { "MP_LegendModelUpgrade_UlfrinnsFang" } },
            new Kit { Set = "upgrade_draugadrottinn", Ids = new[] { "draugadrottinn" }, Models = new[] { "MP_LegendModelUpgrade_Draugadrottinn" } },
            new Kit { Set = "upgrade_xiuhcoatl", Ids = new[] { "xiuhcoatl" }, Models = new[] { "MP_LegendModelUpgrade_Xiuhcoatl" } },
            new Kit { Set = "upgrade_hringmaekir", Ids = new[] { "skjaldmey_hringmaekir" }, Models = new[] { "MP_LegendModelUpgrade_SkjaldmeyHringmaekir" } },
        };

        /// <summary>
        /// A Kit is a set name for logs and shots, the item ids to equip, and the model names
        /// expected on the body.
        /// </summary>
        private sealed class Kit
        {
            internal string Set;
            internal string[] Ids;
            internal string[] Models;
        }

        private static string[] Named(string prefix, params string[] parts)
        {
            var names = new string[parts.Length];
            // Each name is the prefix joined to one part, so Named("MP_LegendModel_Skjaldmey_",
            // "Belt") gives "MP_LegendModel_Skjaldmey_Belt". An empty parts array yields no names.
            for (int i = 0; i < parts.Length; i++) names[i] = prefix + parts[i];
            return names;
        }

        // ------------------------------------------------------------------ picture

        // Where the shots go: a shots/modelcheck folder next to the test output, so the
        // pass is readable afterwards instead of streaming past.
        internal static string ShotDir()
        {
            // ".." takes the folder up from the test output, so the shots sit beside it rather
            // than inside it.
            string o = Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..", "shots", S));
            Directory.CreateDirectory(o);
            return o;
        }

        // One file per set and view, overwritten on every run.
        private static string ShotFile(string set, string view)
        {
            return Path.Combine(ShotDir(), "modelcheck_" + set + "_" + view + ".png");
        }

        // ------------------------------------------------------------------ the run

        private static IEnumerator All(TestPilot t)
        {
            // A clear day, so the colours read as they would in the field.
            PilotDev5.Day();
            if (EnvMan.instance != null) EnvMan.instance.SetForceEnvironment("Clear");
            yield return new WaitForSeconds(2f);

            // The swap must run first. Every wear and hold check after it skips while Swapped is
            // empty, and Unswap unloads the bundles that this step opens.
            yield return t.Run(S, "load the staged models and forge the kits with them", c => Swap(c), 240f);

            foreach (Kit kit in Armour)
                yield return t.Run(S, $"armour {kit.Set} worn on the test character", c => Wear(c, kit), 240f);

            // The Rime King armour, dressed over the Exalted Night items it stands in
            // on, and the Rime King sword held in place of Hringmaekir.
            yield return t.Run(S, "armour hrimkonungr worn as a stand in on the Exalted Night items, female cut on the female body", c => WearStandIn(c), 300f);
            yield return t.Run(S, "weapon hrimbitr held as a stand in for Hringmaekir", c => HoldSwordStandIn(c), 240f);

            foreach (Kit kit in Weapons)
                yield return t.Run(S, $"weapon {kit.Set} held by the test character", c => Hold(c, kit), 180f);

            // Back to the live models, forged as they were.
            yield return t.Run(S, "put the live models back", c => Unswap(c), 180f);

            // The second set: Upgraded legend models on, and the same weapons forged
            // again, so the shots show what a player gets with the option switched.
            yield return t.Run(S, "turn Upgraded legend models on and forge the weapons again", c => UpgradeOn(c), 180f);
            // These holds pass upgraded as true. Swapped is empty after Unswap, and without the
            // flag every one of them would skip.
            foreach (Kit kit in Upgrades)
                yield return t.Run(S, $"upgraded weapon {kit.Set} held by the test character", c => Hold(c, kit, true), 180f);
            yield return t.Run(S, "put Upgraded legend models back as it was", c => UpgradeOff(c), 180f);
        }

        // Switches the Upgraded legend models setting on, checks that every upgraded
        // model is there, and forges the items again.
        private static IEnumerator UpgradeOn(TestPilot.Check c)
        {
            // Without the bound setting there is no upgraded pass. The held checks that follow
            // then run with the setting as it stands.
            if (SupporterLegendaries.Upgraded == null) { c.Fail("the Upgraded legend models setting is not bound"); yield break; }
            // The setting is kept so UpgradeOff can restore the player's own choice instead of
            // switching the setting off.
            upgradedWas = SupporterLegendaries.Upgraded.Value;
            SupporterLegendaries.Upgraded.Value = true;

            // Prove the upgraded models are there before forging with them.
            var absent = new List<string>();
            foreach (string name in SupporterLegendaries.UpgradedModels)
            {
                GameObject u = SupporterLegendaries.UpgradeOf(name);
                c.Put("upgrade_" + name, u != null ? u.name : "missing");
                if (u == null) absent.Add(name);
            }
            // The check expects every upgraded model to resolve before the weapons are forged
            // again, so a missing one is named here rather than showing up as a live model in the
            // hand.
            c.Expect(absent.Count == 0, "no upgraded model in mp_legends_upgrade.bundle for " + string.Join(", ", absent.ToArray()));
            yield return Reforge(c);
        }

        private static IEnumerator UpgradeOff(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            if (SupporterLegendaries.Upgraded != null) SupporterLegendaries.Upgraded.Value = upgradedWas;
            yield return Reforge(c);
            // The body goes back here as well as in Unswap, because the upgraded holds set the
            // male body again after Unswap ran.
            if (bodyWas >= 0) p.SetPlayerModel(bodyWas);
            p.SetGodMode(false);
            c.Put("upgraded_back_to", upgradedWas);
        }

        // ------------------------------------------------------------------ swap

        // Every model name the armour and weapon kits contribute.
        private static HashSet<string> Wanted()
        {
            // Ordinal comparison matches the exact, case-sensitive names the bundles give.
            var set = new HashSet<string>(StringComparer.Ordinal);
            foreach (Kit k in Armour) set.UnionWith(k.Models);
            foreach (Kit k in Weapons) set.UnionWith(k.Models);
            return set;
        }

        // Every item id the armour and weapon kits ship.
        private static HashSet<string> Ids()
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            foreach (Kit k in Armour) set.UnionWith(k.Ids);
            foreach (Kit k in Weapons) set.UnionWith(k.Ids);
            return set;
        }

        /// <summary>
        /// -1 marks a body that was never recorded, so the put-back steps leave the body alone if
        /// Swap did not run.
        /// </summary>
        private static int bodyWas = -1;
        private static bool upgradedWas;

        // Opens each staged bundle and files the models it gives in place of the live
        // ones, then forges every item again.
        private static IEnumerator Swap(TestPilot.Check c)
        {
            // The body as the player was left, so it can be put back afterwards.
            bodyWas = PilotKit.Me.GetPlayerModel();
            c.Put("body_was", bodyWas);

            string folder = Path.Combine(Bundles.Folder(), Folder);
            c.Put("folder", folder);
            // A missing folder gives no paths, so it fails in the same way as an empty folder.
            string[] paths = Directory.Exists(folder)
                ? Directory.GetFiles(folder, BundlePrefix + "*.bundle")
                : new string[0];
            if (paths.Length == 0)
            {
                c.Fail("no staged bundles in " + folder + "; run tools/remade/install_staged_into_test.py first");
                yield break;
            }
            var wanted = Wanted();
            // Swapped is emptied before loading, so a model left from an earlier run cannot count
            // as found when the missing list is built.
            SupporterLegendaries.Swapped.Clear();
            foreach (string path in paths)
            {
                AssetBundle b = null;
                // A load that throws is noted here. It then fails as a bundle that would not open,
                // and the remaining bundles still load.
                try { b = AssetBundle.LoadFromFile(path); }
                catch (Exception e) { c.Note(Path.GetFileName(path) + " threw: " + e.Message); }
                if (b == null) { c.Fail(Path.GetFileName(path) + " would not open"); continue; }
                // Each opened bundle is kept so Unswap can unload it. Unity refuses to load the
                // same bundle file twice while it is still open.
                Opened.Add(b);
                int n = 0;
                foreach (GameObject go in b.LoadAllAssets<GameObject>())
                {
                    // Hrimkonungr's stand ins are filed under their own names.
                    if (go != null && (go.name.StartsWith(HrimPrefix, StringComparison.Ordinal) || go.name == HrimSword))
                        Hrim[go.name] = go;
                    // Null entries are tested here, after the filing above, which guards its own
                    // null. Only names from the armour and weapon kits enter Swapped.
                    if (go == null || !wanted.Contains(go.name)) continue;
                    SupporterLegendaries.Swapped[go.name] = go;
                    n++;
                }
                c.Put("took_" + Path.GetFileNameWithoutExtension(path), n);
            }
            var missing = new List<string>();
            foreach (string m in wanted) if (!SupporterLegendaries.Swapped.ContainsKey(m)) missing.Add(m);
            c.Put("swapped", SupporterLegendaries.Swapped.Count);
            c.Expect(missing.Count == 0, "staged models missing from the bundles: " + string.Join(", ", missing.ToArray()));

            yield return Reforge(c);
        }

        // Clears the gear, reloads the vault pack and puts every shipped legend of the
        // kits through the forge again under its own id.
        private static IEnumerator Reforge(TestPilot.Check c)
        {
            // The gear comes off and the bag is emptied before the reload, so no equipped item
            // keeps the model from the previous forge.
            PilotKit.Me.UnequipAllItems();
            PilotKit.ClearBag();
            yield return new WaitForSeconds(0.5f);
            VaultPack.Reload();
            yield return new WaitForSeconds(3f);

            var ids = Ids();
            // The loop walks a copy of ShippedLegends, so changes made to that list while forging
            // do not disturb it.
            var pool = new List<Legend>(SupporterLegendaries.ShippedLegends);
            var forged = new List<string>();
            foreach (Legend L in pool)
            {
                // Legends without a made item, or outside the armour and weapon kits, are left as
                // they are.
                if (L == null || L.Made == null || !ids.Contains(L.Id)) continue;
                // Both stores forget the legend before it is forged again, so the new forge is not
                // served from what they held.
                LegendForms.Forget(L);
                LegendLibrary.Forget(L);
                // A legend that will not forge is noted rather than failed. The Seen check of the
                // wear or hold step then reports what is missing from the body.
                if (SupporterLegendaries.Forge(L.Made, L, false) == null) c.Note(L.Id + " would not forge again");
                else forged.Add(L.Id);
            }
            // The rebuild runs once, after all the forges, rather than once for each legend.
            SupporterLegendaries.Rebuild();
            c.Put("forged_again", string.Join(" ", forged.ToArray()));
            yield return new WaitForSeconds(1f);
        }

        // ------------------------------------------------------------------ stage

        // The prefab name an item id is given under: the vault gear first, then the
        // supporter legendaries and the shipped ones.
        private static string PrefabOf(string id)
        {
            // Gear slots are read from 1 up to and including Count.
            foreach (GearKind k in VaultGear.Kinds)
                for (int i = 1; i <= k.Count; i++)
                    if (k.Current[i] != null && k.Current[i].Id == id) return k.PrefabName(i);
            foreach (Legend L in SupporterLegendaries.All)
                if (L != null && L.Id == id && !string.IsNullOrEmpty(L.Prefab)) return L.Prefab;
            foreach (Legend L in SupporterLegendaries.ShippedLegends)
                if (L != null && L.Id == id && !string.IsNullOrEmpty(L.Prefab)) return L.Prefab;
            return null;
        }

        // Somewhere on land and cleared around, in the day and clear, with the gear
        // taken off.
        private static IEnumerator Stage(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            Vector3 spot = PilotSoak.LandNear(3);
            yield return PilotDev5.TeleportNear(spot, c, 0f);
            // God mode keeps the test character alive while it stands for the shots. UpgradeOff
            // and Unswap switch it off again.
            p.SetGodMode(true);
            PilotDev5.ClearAround(p.transform.position, 40f, p);
            // The forced clear weather is set again for each check, so the shots all share the
            // same light.
            if (EnvMan.instance != null) EnvMan.instance.SetForceEnvironment("Clear");
            PilotSoak.Golden();
            p.UnequipAllItems();
            PilotKit.ClearBag();
            yield return new WaitForSeconds(0.5f);
        }

        // ------------------------------------------------------------------ check

        // Gives each item of the kit by its own prefab, fully grown, and equips it.
        // Returns how many were given, so a caller can tell a missing item from an
        // unworn model.
        private static int Dress(TestPilot.Check c, Kit kit)
        {
            Player p = PilotKit.Me;
            int worn = 0;
            foreach (string id in kit.Ids)
            {
                string prefab = PrefabOf(id);
                if (prefab == null) { c.Fail("no item for " + id + " in this game"); continue; }
                ItemDrop.ItemData made = PilotKit.Give(prefab, 1, 1);
                if (made == null) { c.Fail("could not give " + prefab + " for " + id); continue; }
                // Growth set to 1 shows each item at its full size in the shots.
                LegendGrowth.Set(made, 1f);
                p.EquipItem(made, true);
                c.Put("item_" + id, prefab);
                worn++;
            }
            return worn;
        }

        // Turns the body to face the sun, so the front, the three quarter view and the
        // back of the same armour can be compared.
        private static void FaceSun(Player p)
        {
            Light sun = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
            // A directional light shines along its forward axis, so the reverse of that axis
            // points toward the sun.
            Vector3 toward = sun != null ? -sun.transform.forward : Vector3.forward;
            toward.y = 0f;
            // With the sun straight overhead the flattened direction is close to zero and cannot
            // be normalised, so the body faces world forward instead.
            if (toward.sqrMagnitude < 0.01f) toward = Vector3.forward;
            PilotDev5.Face(p, p.transform.position + toward.normalized * 5f);
        }

        // How many LOD groups on the player show one of the kit's models, counted by
        // the group's name or by the parts it carries. None means the live models are
        // showing instead.
        private static int Seen(Player p, Kit kit, TestPilot.Check c)
        {
            int hits = 0;
            foreach (LODGroup g in p.GetComponentsInChildren<LODGroup>(false))
            {
                foreach (string m in kit.Models)
                {
                    // A group counts when its own name starts with the model name, or when it
                    // hangs a part named after the model's LODs.
                    if (!g.gameObject.name.StartsWith(m, StringComparison.Ordinal) && !Carries(g, m)) continue;
                    hits++;
                    c.Put("seen_" + m, true);
                    // The break makes each group count once, even if it matches more than one
                    // model name.
                    break;
                }
            }
            c.Put("staged_parts_seen", hits);
            return hits;
        }

        // Whether a group hangs a part with this model's LOD naming under it.
        private static bool Carries(LODGroup group, string model)
        {
            foreach (Transform t in group.GetComponentsInChildren<Transform>(true))
                if (t.name.StartsWith(model + "_LOD", StringComparison.Ordinal)) return true;
            return false;
        }

        // ------------------------------------------------------------------ wear

        private static IEnumerator Wear(TestPilot.Check c, Kit kit)
        {
            // Without the staged bundles the worn armour is the live one, and the suite
            // would pass having proven nothing, so it is skipped, not failed.
            if (SupporterLegendaries.Swapped.Count == 0)
            {
                c.Skip("the staged models are not loaded, so this would only show the live ones"); yield break;
            }
            Player p = PilotKit.Me;
            yield return Stage(c);
            p.SetPlayerModel(0);                // male body first
            yield return new WaitForSeconds(0.5f);

            // The worn count is stored even when an item failed, so the log shows how many of the
            // kit reached the body.
            int worn = Dress(c, kit);
            c.Put("worn", worn);
            yield return new WaitForSeconds(2f);
            FaceSun(p);
            yield return new WaitForSeconds(0.5f);

            c.Expect(Seen(p, kit, c) > 0, "none of the staged " + kit.Set + " parts is on the body; the live parts are showing");

            Transform body = p.transform;
            yield return PilotSoak.Vista("front", Vector3.zero, 0f, 2.7f, 0.15f, c, body, 1f, ShotFile(kit.Set, "front"));
            yield return PilotSoak.Vista("three", Vector3.zero, 40f, 2.7f, 0.25f, c, body, 1f, ShotFile(kit.Set, "three"));
            yield return PilotSoak.Vista("back", Vector3.zero, 180f, 2.7f, 0.25f, c, body, 1f, ShotFile(kit.Set, "back"));
            // A close up of the helm and of the chest plate.
            yield return PilotSoak.Vista("helm", Vector3.zero, 25f, 0.95f, 0.1f, c, body, 1.68f, ShotFile(kit.Set, "helm"));
            yield return PilotSoak.Vista("chest", Vector3.zero, 20f, 1.3f, 0.05f, c, body, 1.3f, ShotFile(kit.Set, "chest"));

            Cuts(p, c, "male");

            p.SetPlayerModel(1);                // female body: the other body cut shows
            yield return new WaitForSeconds(2f);
            FaceSun(p);
            yield return new WaitForSeconds(0.5f);
            Cuts(p, c, "female");
            yield return PilotSoak.Vista("female_front", Vector3.zero, 0f, 2.7f, 0.15f, c, body, 1f, ShotFile(kit.Set, "female_front"));
            yield return PilotSoak.Vista("female_three", Vector3.zero, 40f, 2.7f, 0.25f, c, body, 1f, ShotFile(kit.Set, "female_three"));
            yield return PilotSoak.Vista("female_chest", Vector3.zero, 20f, 1.3f, 0.05f, c, body, 1.3f, ShotFile(kit.Set, "female_chest"));

            // Going back to the male body leaves the next check starting from the same body as
            // this one.
            p.SetPlayerModel(0);
            yield return new WaitForSeconds(0.5f);
            p.UnequipAllItems();
            PilotKit.ClearBag();
        }

        // The Rime King armour, worn as the Exalted Night items with stand ins: the
        // exalted models are swapped for the Hrimkonungr parts, or for a blank where
        // there is none, the items are forged and worn, and then the exalted models go
        // back and the items are forged once more.
        private static IEnumerator WearStandIn(TestPilot.Check c)
        {
            if (SupporterLegendaries.Swapped.Count == 0 || Hrim.Count == 0)
            {
                c.Skip("the staged Rime King bundle (mp_modelcheck_mp_vault_hrimkonungr) is not loaded"); yield break;
            }

            // The swapped models are taken first, so they can be put back afterwards.
            var keep = new Dictionary<string, GameObject>();
            // The blank stands in for exalted parts that have no Rime King counterpart. It is kept
            // inactive, so whatever the forge builds from it stays off the body. It is marked
            // DontDestroyOnLoad so it outlives a scene change during the check.
            GameObject blank = new GameObject("MP_ModelCheck_Blank");
            blank.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(blank);
            foreach (string[] pair in StandIns)
            {
                GameObject existing;
                // Only models that were actually swapped are kept. On the way back, a name with
                // nothing kept is removed rather than set, so Swapped ends up with exactly the
                // entries it started with.
                if (SupporterLegendaries.Swapped.TryGetValue(pair[0], out existing)) keep[pair[0]] = existing;
                if (pair[1] == null)
                {
                    // No stand in: a blank takes the model's place.
                    SupporterLegendaries.Swapped[pair[0]] = blank;
                    continue;
                }
                GameObject standIn;
                if (!Hrim.TryGetValue(HrimPrefix + pair[1], out standIn))
                    c.Fail("the stand in bundle has no " + HrimPrefix + pair[1]);
                else SupporterLegendaries.Swapped[pair[0]] = standIn;
            }
            yield return Reforge(c);
            yield return Wear(c, StandIn);

            foreach (string[] pair in StandIns)
            {
                GameObject original;
                if (keep.TryGetValue(pair[0], out original)) SupporterLegendaries.Swapped[pair[0]] = original;
                else SupporterLegendaries.Swapped.Remove(pair[0]);
            }
            yield return Reforge(c);
            // The blank is destroyed only after the second forge, when no Swapped entry points at
            // it any more.
            UnityEngine.Object.Destroy(blank);
        }

        // Hringmaekir with Hrimbitr standing in for it, held as the new weapon.
        private static IEnumerator HoldSwordStandIn(TestPilot.Check c)
        {
            GameObject sword;
            if (!Hrim.TryGetValue(HrimSword, out sword))
            {
                c.Skip("the staged Rime King bundle has no " + HrimSword); yield break;
            }
            const string key = "MP_LegendModel_SkjaldmeyHringmaekir";
            GameObject was;
            // had records whether a staged Hringmaekir was there. Restoring then either puts it
            // back or removes the key, leaving Swapped as it was found.
            bool had = SupporterLegendaries.Swapped.TryGetValue(key, out was);
            SupporterLegendaries.Swapped[key] = sword;
            yield return Reforge(c);
            yield return Hold(c, SwordStandIn);
            // The kept model goes back, or the key is removed, before the final forge.
            if (had) SupporterLegendaries.Swapped[key] = was;
            else SupporterLegendaries.Swapped.Remove(key);
            // This forges again so the weapon checks that follow hold Hringmaekir's own staged
            // model, not the Rime King sword.
            yield return Reforge(c);
        }

        // The BodyCut components under the player, each holding the female and the
        // male version of a part. Every one of them must show the cut of the body worn
        // and hide the other.
        private static void Cuts(Player p, TestPilot.Check c, string body)
        {
            var bodyCuts = p.GetComponentsInChildren<BodyCut>(true);
            int female = 0, male = 0;
            int total = 0;
            foreach (BodyCut cut in bodyCuts)
            {
                total++;
                // activeSelf is read rather than activeInHierarchy. A cut switched on under a
                // hidden parent still counts as shown for its body.
                if (cut.Female != null && cut.Female.activeSelf) female++;
                if (cut.Male != null && cut.Male.activeSelf) male++;
            }
            c.Put("body_cuts_" + body, total);
            c.Put("female_cut_shown_" + body, female);
            c.Put("male_cut_shown_" + body, male);
            // With no BodyCut under the player there is nothing to expect. Only the counts, all
            // zero, are recorded.
            if (total > 0)
                c.Expect(body == "female" ? (female == total && male == 0) : (male == total && female == 0),
                    "the " + body + " body shows the wrong cut (" + female + " female, " + male + " male of " + total + ")");
        }

        // ------------------------------------------------------------------ close up

        private static IEnumerator Hold(TestPilot.Check c, Kit kit, bool upgraded = false)
        {
            // Held over a live model the weapon would only show its own prefab, so this
            // is skipped rather than passed without proof, except for the pass that has
            // switched the Upgraded setting on.
            if (!upgraded && SupporterLegendaries.Swapped.Count == 0)
            {
                c.Skip("the staged models are not loaded, so this would only show the live ones"); yield break;
            }
            Player p = PilotKit.Me;
            yield return Stage(c);
            p.SetPlayerModel(0);
            yield return new WaitForSeconds(0.5f);
            // Dress has already failed the check for every item it could not give, so the hold
            // stops without an extra failure.
            if (Dress(c, kit) == 0) yield break;
            yield return new WaitForSeconds(2f);
            FaceSun(p);
            yield return new WaitForSeconds(0.5f);
            c.Expect(Seen(p, kit, c) > 0, "the " + (upgraded ? "upgraded " : "staged ") + kit.Set + " model is not in the hand; the live one is showing");

            Transform body = p.transform;
            yield return PilotSoak.Vista("front", Vector3.zero, 0f, 2.6f, 0.2f, c, body, 1.05f, ShotFile(kit.Set, "front"));
            yield return PilotSoak.Vista("three", Vector3.zero, 35f, 2.6f, 0.25f, c, body, 1.05f, ShotFile(kit.Set, "three"));
            yield return PilotSoak.Vista("back", Vector3.zero, 160f, 2.6f, 0.3f, c, body, 1.05f, ShotFile(kit.Set, "back"));

            // The close up is framed on the weapon itself, whichever hand bears it:
            // the right hand piece if there is one, else the left, and the camera turns
            // toward that side.
            VisEquipment vis = p.GetComponent<VisEquipment>();
            // The held instances sit in private fields of VisEquipment, so they are read through
            // Harmony's Traverse.
            GameObject right = vis != null ? Traverse.Create(vis).Field("m_rightItemInstance").GetValue<GameObject>() : null;
            GameObject left = vis != null ? Traverse.Create(vis).Field("m_leftItemInstance").GetValue<GameObject>() : null;
            GameObject held = right != null ? right : left;
            Bounds blade;
            if (held == null || !Box(held, out blade)) { c.Note("no weapon in either hand to frame for the close up"); yield break; }
            c.Put("hand", held == right ? "right" : "left");
            c.Put("weapon_size", blade.size);
            // The longest side of the bounds sets the camera distance. A blade 1.2 long frames at
            // 1.2 * 1.15 + 0.35 = 1.73.
            float extent = Mathf.Max(blade.size.x, Mathf.Max(blade.size.y, blade.size.z));
            // The camera turns 75 degrees toward the side of the bearing hand, to the right for
            // the right hand and to the left for the left.
            float turn = held == right ? 75f : -75f;
            yield return PilotSoak.Vista("close", blade.center, body.eulerAngles.y + turn,
                extent * 1.15f + 0.35f, 0.1f, c, null, 0f, ShotFile(kit.Set, "close"));

            p.UnequipAllItems();
            PilotKit.ClearBag();
        }

        // The bounds of a held item's enabled renderers, particle renderers left out.
        private static bool Box(GameObject held, out Bounds box)
        {
            // The starting box only serves when no renderer is found. The first renderer replaces
            // it, so the item's pivot is not pulled into the box.
            box = new Bounds(held.transform.position, Vector3.zero);
            bool any = false;
            foreach (Renderer r in held.GetComponentsInChildren<Renderer>(false))
            {
                // Particle renderers are left out, and so are disabled ones. Their bounds would
                // make the close up frame effects rather than the blade.
                if (r == null || !r.enabled || r is ParticleSystemRenderer) continue;
                if (!any) { box = r.bounds; any = true; }
                else box.Encapsulate(r.bounds);
            }
            return any;
        }

        // ------------------------------------------------------------------ put back

        // Drops the staged models, forges the kits once more with the live models,
        // unloads the staged bundles and puts the body back.
        private static IEnumerator Unswap(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // Swapped is cleared before the forge, so the reforged items take the live models and
            // nothing holds the staged prefabs when their bundles are unloaded.
            SupporterLegendaries.Swapped.Clear();
            yield return Reforge(c);
            // Unload(false) frees the bundle but leaves the already loaded prefabs alone. Items
            // forged earlier keep their objects, even though Reforge has just moved them to the
            // live models.
            foreach (AssetBundle b in Opened) if (b != null) b.Unload(false);
            Opened.Clear();
            if (bodyWas >= 0) p.SetPlayerModel(bodyWas);
            p.SetGodMode(false);
            c.Put("shots", ShotDir());
        }

    }
}
