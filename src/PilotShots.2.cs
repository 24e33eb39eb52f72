/*
 * Registers two test suites that pose the player and items in the world and save screenshots to a
 * shots folder beside the pilot's output directory. Each suite hands a coroutine to TestPilot.Run.
 * That coroutine turns off the game camera controller and HUD with Free, moves the freed camera
 * itself with Aim, forces the time of day through EnvMan's debug fields, and saves frames with
 * Snap, collecting their paths in one list. Measuring starts once setup has settled and stops
 * after Back hands the camera back, and its results go into the check alongside the names of the
 * written files. Auto pickup is off for the whole run, so dropped and laid-out items stay on the
 * ground, and it is switched back on at the end.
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
    /// Puts the new uniques where a tester can look at them. One set worn in
    /// good light and from several sides, one piece laid on the ground, and
    /// the swords held and in motion.
    /// </summary>
    internal static class PilotShots
    {
        private static readonly string[] Armour =
            { "MP_Legend_AllarixUlfhednarHelm", "MP_Legend_AllarixUlfhednarChest",
              "MP_Legend_AllarixUlfhednarLegs", "MP_Legend_AllarixUlfhednarCape" };

        /// <summary>
        /// The keys here are the names that select each suite, and each value takes the TestPilot
        /// and returns the coroutine to run.
        /// </summary>
        internal static void Register()
        {
            TestPilot.Suites["colorshots"] = Color;
            TestPilot.Suites["rarityshots"] = Rarity;
        }

        private static string Dir(string leaf)
        {
            // Climbs two levels above OutDir, so an OutDir of C:/x/pilot/out gives
            // C:/x/shots/color-ingame; CreateDirectory leaves an existing folder as it is.
            var path = Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..", "..", "shots", leaf));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>One shot to disk. The capture may only run after the frame
        /// has been drawn, so it waits for the end of this one and then for a
        /// moment, or the file comes back black or half finished.</summary>
        private static IEnumerator Snap(string dir, string name, List<string> saved)
        {
            yield return new WaitForEndOfFrame();
            var file = Path.Combine(dir, name + ".png");
            // ScreenCapture is found by name through reflection; if the type or method is not
            // found nothing is written, yet the path is still added to saved, which is why both
            // suites later keep only the paths that exist.
            var type = Type.GetType("UnityEngine.ScreenCapture, UnityEngine.ScreenCaptureModule");
            type?.GetMethod("CaptureScreenshot", new[] { typeof(string) })?.Invoke(null, new object[] { file });
            saved.Add(file);
            yield return new WaitForSecondsRealtime(0.7f);
        }

        /// <summary>The first-person camera rides on the pilot's head and turns
        /// the body away with every pixel, so it comes off and a camera of our
        /// own takes its place.</summary>
        private static Camera Free()
        {
            if (GameCamera.instance != null)
            {
                GameCamera.instance.enabled = false;
            }
            Hud.instance?.gameObject.SetActive(false);
            // When a GameCamera exists, this returns that controller's own Camera, so Aim moves
            // the camera the game renders with; Back re-enables the controller, which then drives
            // that camera again.
            return GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : Camera.main;
        }

        private static void Back()
        {
            if (GameCamera.instance != null)
            {
                GameCamera.instance.enabled = true;
            }
            Hud.instance?.gameObject.SetActive(true);
        }

        /// <summary>
        /// While m_debugTimeOfDay is set the clock stays at 0.5 for day or 0 for night; the suites
        /// clear the flag themselves at the end, not through this helper.
        /// </summary>
        private static void Day(bool day) { EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = day ? 0.5f : 0f; }

        private static void Aim(Camera cam, Vector3 focus, Vector3 dir, float dist, float up)
        {
            // Puts the lens dist along dir from the focus and up metres higher, then turns it to
            // the focus: a focus 1.1 above the feet with dist 3 and up 0.3 puts the lens 3 m out
            // and 1.4 m above the feet.
            cam.transform.position = focus + dir.normalized * dist + Vector3.up * up;
            cam.transform.LookAt(focus);
        }

        private static void Pickup(Player p, bool on)
        {
            // m_enableAutoPickup is reached through Harmony's Traverse, so it can be set without a
            // public setter on Player.
            Traverse.Create(p).Field("m_enableAutoPickup").SetValue(on);
        }

        private static IEnumerator Color(TestPilot t)
        {
            yield return t.Run("shots", "colour shots of worn and held legendaries", c => ColorShots(t, c), 300f);
        }

        private static IEnumerator ColorShots(TestPilot t, TestPilot.Check c)
        {
            var dir = Dir("color-ingame");
            var saved = new List<string>();
            var p = PilotKit.Me;
            PilotKit.ClearBag();
            Pickup(p, false);

            foreach (var prefab in Armour)
            {
                var it = PilotKit.Give(prefab, 1, 1);
                // Expect returns whether its condition held, so a missing prefab is recorded as a
                // failure and only that piece is skipped while the others are still worn.
                if (c.Expect(it != null, "no " + prefab))
                {
                    LegendGrowth.Set(it, 1f);
                    p.EquipItem(it);
                }
            }
            yield return new WaitForSeconds(2f);

            // Measuring begins only after the set is worn and two seconds have passed, so
            // equipping falls outside what is measured.
            t.StartMeasure();
            var cam = Free();
            Day(true);
            yield return new WaitForSeconds(2f);

            var focus = p.transform.position + Vector3.up * 1.1f;
            var angles = new[] { 0f, 45f, 90f, 180f };
            var labels = new[] { "front", "three_quarter", "side", "back" };
            for (int i = 0; i < angles.Length; i++)
            {
                // Rotates the player's forward about the vertical axis by the angle at the same
                // index as its label: 0 puts the camera in front, 90 at the side and 180 behind.
                Aim(cam, focus, Quaternion.Euler(0, angles[i], 0) * p.transform.forward, 3f, 0.3f);
                yield return new WaitForSeconds(0.5f);
                yield return Snap(dir, "ulfhednar_" + labels[i], saved);
            }

            Day(false);
            yield return new WaitForSeconds(3f);
            Aim(cam, focus, Quaternion.Euler(0, 30, 0) * p.transform.forward, 3f, 0.3f);
            yield return new WaitForSeconds(0.5f);
            yield return Snap(dir, "ulfhednar_night", saved);
            Day(true);
            yield return new WaitForSeconds(2f);

            // Loose on the ground.
            var cape = PilotKit.Make("MP_Legend_AllarixUlfhednarCape");
            // The three-second wait lets the drop come to rest before its position is read for the
            // camera.
            var dropped = ItemDrop.DropItem(cape, 1, PilotKit.Ahead(3f), Quaternion.identity);
            yield return new WaitForSeconds(3f);
            if (dropped != null)
            {
                var at = dropped.transform.position;
                // The offset of 1.2 on both x and z and 1.4 up gives a diagonal view looking down
                // onto the item.
                cam.transform.position = at + new Vector3(1.2f, 1.4f, 1.2f);
                cam.transform.LookAt(at);
                yield return new WaitForSeconds(0.5f);
                yield return Snap(dir, "ulfhednar_cape_ground", saved);
                PilotKit.Remove(dropped.gameObject);
            }

            // The same pilot shown through the paperdoll, since that is where
            // most people change what they are wearing.
            Back();
            // Back has already restored the HUD and game camera, so the inventory opens as it does
            // in normal play; it is hidden again before the camera is freed for the swords.
            InventoryGui.instance.Show(null, 1);
            yield return new WaitForSeconds(2f);
            yield return Snap(dir, "ulfhednar_inventory_paperdoll", saved);
            InventoryGui.instance.Hide();
            yield return new WaitForSeconds(1f);

            // The swords in hand, so the blade and guard can be judged.
            cam = Free();
            // Each pair is a prefab name and the label used in its file names and in the two
            // special cases below.
            var held = new[] {
                new[] { "MP_Legend_AllarixHrodvitnir", "hrodvitnir" },
                new[] { "MP_Legend_WeltetiaWayfinder", "wayfinder" },
                new[] { "MP_Legend_Stormwing", "stormwing" },
                new[] { "MP_Legend_NightgodsEdge", "nightgods_edge" } };
            foreach (var pair in held)
            {
                var item = PilotKit.Give(pair[0], 1, 1);
                if (!c.Expect(item != null, "no " + pair[0]))
                {
                    continue;
                }
                LegendGrowth.Set(item, 1f);
                p.EquipItem(item);
                yield return new WaitForSeconds(1.5f);
                // The focus is taken afresh for each sword because the player may have moved
                // during the previous equip or attack.
                focus = p.transform.position + Vector3.up * 1.1f;
                Aim(cam, focus, Quaternion.Euler(0, 35, 0) * p.transform.forward, 2.6f, 0.2f);
                yield return new WaitForSeconds(0.5f);
                yield return Snap(dir, pair[1] + "_held", saved);

                // The snap 0.45 s after StartAttack catches the swing under way, and the further
                // 1.5 s lets it finish before the next sword.
                if (pair[1] == "hrodvitnir")
                {
                    p.StartAttack(null, false);
                    yield return new WaitForSeconds(0.45f);
                    yield return Snap(dir, pair[1] + "_drawn", saved);
                    yield return new WaitForSeconds(1.5f);
                }
                if (pair[1] == "wayfinder")
                {
                    // The atgeir is easy to miss, so the form is changed on
                    // camera and the result is written down with the frame.
                    var turned = LegendForms.Turn(p, item);
                    yield return new WaitForSeconds(1.5f);
                    // If nothing is reported as the current weapon, the given item stands in; the
                    // check stores that weapon's attack animation with Turn's result, and Turn is
                    // called once more on the same weapon before it is unequipped.
                    var now = p.GetCurrentWeapon() ?? item;
                    c.Put("wayfinder_second_form", now.m_shared.m_attack?.m_attackAnimation + " turned " + turned);
                    yield return Snap(dir, pair[1] + "_atgeir", saved);
                    LegendForms.Turn(p, now);
                    yield return new WaitForSeconds(1f);
                }
                // Each sword is unequipped before the next one is given, so only one is in hand
                // per shot.
                p.UnequipItem(item);
            }
            Back();
            // Clearing the flag lets the normal clock run again after Day fixed it.
            EnvMan.instance.m_debugTimeOfDay = false;
            foreach (var kv in t.StopMeasure())
            {
                c.Put(kv.Key, kv.Value);
            }
            Pickup(p, true);
            p.UnequipAllItems();
            PilotKit.ClearBag();
            yield return new WaitForSeconds(1f);

            // Only files that exist are listed, and the Expect below fails the check if any saved
            // path was not written.
            c.Put("shots", string.Join(";", saved.Where(File.Exists).Select(Path.GetFileName).ToArray()));
            c.Put("dir", dir);
            c.Expect(saved.All(File.Exists), "some shots were not written");
        }

        private static IEnumerator Rarity(TestPilot t)
        {
            yield return t.Run("shots", "rarity showcase shots", c => RarityShots(t, c), 240f);
        }

        /// <summary>
        /// The uniques laid out by the showcase command, filmed once from
        /// above and then row by row from both sides, so no item hides
        /// another. Day and night, and measured the same way as the
        /// legendary set.
        /// </summary>
        private static IEnumerator RarityShots(TestPilot t, TestPilot.Check c)
        {
            var dir = Dir("rarity-ingame");
            var saved = new List<string>();
            var p = PilotKit.Me;
            PilotKit.ClearBag();
            Pickup(p, false);
            PilotLoot.LootOn();

            c.Put("showcase", PilotLegend.Ask(new[] { "rarity", "showcase" }));

            // The showcase is laid out a beat later.
            yield return new WaitForSeconds(4f);

            // Drops within 12 m count as laid only if they carry custom data, so ordinary items
            // lying nearby are left out.
            var laid = PilotKit.Near<ItemDrop>(p.transform.position, 12f).Where(d => d.m_itemData?.m_customData != null && d.m_itemData.m_customData.Count > 0).ToList();
            c.Put("items_laid", laid.Count);
            // Each entry is the prefab name, then t and the tier, so a prefab X at tier 2 reads "X
            // t2".
            c.Put("items", string.Join(",", laid.Select(d => Utils.GetPrefabName(d.gameObject) + " t" + LootRarity.TierOf(d.m_itemData)).ToArray()));
            t.StartMeasure();

            var cam = Free();
            // Forward is flattened to the ground plane, so a tilted player still yields a level
            // direction, and side is its right-hand perpendicular; negative offsets below are
            // therefore on the left.
            var lookDir = p.transform.forward;
            lookDir.y = 0;
            lookDir.Normalize();
            var side = Vector3.Cross(Vector3.up, lookDir);
            var centre = p.transform.position + lookDir * 4.2f;

            foreach (var day in new[] { true, false })
            {
                Day(day);
                yield return new WaitForSeconds(3f);
                var light = day ? "day" : "night";

                // One look over the whole showcase from above.
                cam.transform.position = p.transform.position - lookDir * 0.5f + Vector3.up * 4.2f;
                // The overview camera stands 0.5 m behind the player and 4.2 m up, looking at a
                // point 4.2 m ahead.
                cam.transform.LookAt(centre);
                yield return new WaitForSeconds(0.5f);
                yield return Snap(dir, "showcase_overview_" + light, saved);

                for (int look = 0; look < 3; look++)
                {
                    // The three rows are aimed 2.6, 4.2 and 5.8 m ahead and 0.2 m up, so the
                    // middle row sits level with the overview's centre.
                    var row = p.transform.position + lookDir * (2.6f + look * 1.6f) + Vector3.up * 0.2f;
                    var offs = new[] { -2.2f, 2.2f };
                    for (int s = 0; s < offs.Length; s++)
                    {
                        // Each row is filmed from 2.2 m to either side, with the camera 1.6 m back
                        // toward the player and 1.3 m up, giving names such as
                        // showcase_row1_left_night.
                        var aim = row + side * offs[s];
                        cam.transform.position = aim - lookDir * 1.6f + Vector3.up * 1.3f;
                        cam.transform.LookAt(aim);
                        yield return new WaitForSeconds(0.4f);
                        yield return Snap(dir, "showcase_row" + look + (offs[s] < 0 ? "_left_" : "_right_") + light, saved);
                    }
                }
            }

            Back();
            EnvMan.instance.m_debugTimeOfDay = false;
            foreach (var kv in t.StopMeasure())
            {
                c.Put(kv.Key, kv.Value);
            }
            // The showcase is cleared by a second command only after measuring has stopped and the
            // camera has been handed back.
            c.Put("clear", PilotLegend.Ask(new[] { "rarity", "showcase", "clear" }));
            Pickup(p, true);
            yield return new WaitForSeconds(1f);

            c.Put("shots", string.Join(";", saved.Where(File.Exists).Select(Path.GetFileName).ToArray()));
            c.Put("dir", dir);
            // The suite passes on the count of laid items alone; written files are listed but not
            // required here.
            c.Expect(laid.Count >= 15, "showcase laid " + laid.Count + " items");
        }
    }
}
