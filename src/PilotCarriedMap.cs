using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Pilot checks for carried maps: a copy drawn at a table carries the player's pins, and a save
    // of the map while the paper map is open must leave the player's own pins exactly as they are.
    internal static class PilotCarriedMap
    {
        private const string S = "carriedmap";
        private const string Features = "0 - Features";
        private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> PinsOf = AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");
        private static readonly AccessTools.FieldRef<Minimap, Dictionary<Vector3, Minimap.PinData>> PlacesOf = AccessTools.FieldRefAccess<Minimap, Dictionary<Vector3, Minimap.PinData>>("m_locationPins");
        private const string HomeName = "MPTEST home";
        private const string CaveName = "MPTEST cave";
        private const string GraveName = "MPTEST grave";

        internal static void Register() { TestPilot.Suites[S] = Suite; }

        private static IEnumerator Suite(TestPilot t)
        {
            yield return t.Run(S, "a new carried map copies your pins, and its pins delete, cross off and ping",
                Body, 240f);
        }

        private static List<Minimap.PinData> Live(Minimap map)
        {
            // A null pin list is read as empty, so counts come out as zero instead of throwing.
            return PinsOf(map) ?? new List<Minimap.PinData>();
        }

        private static Minimap.PinData Named(Minimap map, string name)
        {
            return Live(map).FirstOrDefault(p => p != null && p.m_name == name);
        }

        private static int CountNamed(Minimap map, string name)
        {
            return Live(map).Count(p => p != null && p.m_name == name);
        }

        private static IEnumerator Screen(string name, TestPilot.Check c)
        {
            yield return new WaitForEndOfFrame();
            string shot = Path.Combine(PilotDev5.ShotDir(), "carriedmap_" + name + "_" + TestPilot.Instance.Tag + ".png");
            Type sc = Type.GetType("UnityEngine.ScreenCapture, UnityEngine.ScreenCaptureModule");
            sc?.GetMethod("CaptureScreenshot", new[] { typeof(string) })?.Invoke(null, new object[] { shot });
            yield return new WaitForSecondsRealtime(1.5f);
            c.Put("screen_" + name, File.Exists(shot) ? shot : "(not written)");
        }

        private static bool Read(MapTable table, ItemDrop.ItemData item)
        {
            // The switch argument is passed as null; only the user and the item are given.
            object r = AccessTools.Method(typeof(MapTable), "OnRead", new[] { typeof(Switch), typeof(Humanoid), typeof(ItemDrop.ItemData) })
                ?.Invoke(table, new object[] { null, PilotKit.Me, item });
            // A null result from a missing method, or any non-bool, counts as a failed read.
            bool b = r is bool && (bool)r;
            return b;
        }

        // The pins a save of the map's chart would store, read from the map data straight off disk
        // format. True pin names included, so a strip of a name is seen, not just a count.
        private static List<string> SavedPinNames(Minimap map)
        {
            List<string> names = new List<string>();
            byte[] data = Traverse.Create(map).Method("GetMapData").GetValue<byte[]>();
            ZPackage pkg = new ZPackage(data);
            // The leading int is the data version, read so the compressed package that follows
            // starts at the right place.
            pkg.ReadInt();
            using (MemoryStream ms = new MemoryStream(pkg.ReadCompressedPackage().GetArray(), false))
            using (BinaryReader r = new BinaryReader(ms))
            {
                int tex = r.ReadInt32();
                // The chart is stored as tex*tex samples of two bytes each, so skipping tex*tex*2
                // bytes lands on the pin count; a 64-wide chart skips 8192 bytes.
                ms.Position += tex * tex * 2L;
                int n = r.ReadInt32();
                for (int i = 0; i < n; i++)
                {
                    names.Add(r.ReadString());
                    // Each pin record after its name is position (three floats), type, checked
                    // flag, owner id and author string, read only to keep the stream aligned for
                    // the next name.
                    r.ReadSingle(); r.ReadSingle(); r.ReadSingle();
                    r.ReadInt32();
                    r.ReadBoolean();
                    r.ReadInt64();
                    r.ReadString();
                }
            }
            return names;
        }
        private static IEnumerator Body(TestPilot.Check c)
        {
            Minimap map = Minimap.instance;
            Player me = PilotKit.Me;
            if (!c.Expect(map != null && me != null, "no map or no player")) yield break;
            // Old values are read before anything is set, so the end of the test can put them
            // back.
            object oldFeatures = PilotKit.CfgGet(Features, "Carried maps");
            object oldMarker = PilotKit.CfgGet(Features, "Hide your marker on carried maps");
            object oldClusters = PilotKit.CfgGet("1 - Quality of Life", "Map pin clusters");

            // Pin clusters have their own check and would fold the test pins together here.
            PilotKit.Cfg("1 - Quality of Life", "Map pin clusters", false);

            // Each server setting waits until the mod reports the new value, so the test does not
            // run against a stale setting.
            yield return PilotKit.ServerCfg(Features, "Carried maps", true, () => CarriedMap.Allowed, c);
            yield return PilotKit.ServerCfg(Features, "Hide your marker on carried maps", false, () => !CarriedMap.HideMarker, c);
            map.SetMapMode(Minimap.MapMode.Small);
            yield return null;

            Vector3 spot = me.transform.position;
            Minimap.PinData home = map.AddPin(spot + new Vector3(30f, 0f, 10f), Minimap.PinType.Icon0, HomeName, true, false, 0L, new Splatform.PlatformUserID());
            Minimap.PinData cave = map.AddPin(spot + new Vector3(-40f, 0f, 25f), Minimap.PinType.Icon2, CaveName, true, false, 0L, new Splatform.PlatformUserID());
            Minimap.PinData grave = map.AddPin(spot + new Vector3(10f, 0f, -35f), Minimap.PinType.Death, GraveName, true, false, 0L, new Splatform.PlatformUserID());
            int locations = PlacesOf(map) == null ? 0 : PlacesOf(map).Count;
            c.Put("location_pins", locations);

            GameObject table = PilotKit.Spawn("piece_cartographytable", PilotKit.Ahead(3f), 1);
            yield return PilotKit.Seconds(1.5f);
            MapTable mapTable = table == null ? null : table.GetComponentInChildren<MapTable>();
            ItemDrop.ItemData paper = null;
            try
            {
                if (!c.Expect(mapTable != null, "no cartography table to draw at")) yield break;
                PilotKit.Give("LeatherScraps", 2);
                ItemDrop.ItemData scraps = PilotKit.Bag.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "LeatherScraps");
                c.Expect(Read(mapTable, scraps), "the table did not take the leather scraps");
                paper = CarriedMap.Carried();
                if (!c.Expect(paper != null, "no carried map came out of the table")) yield break;
                // Remember what the item should look like from now on, pins included.
                c.Expect(Read(mapTable, paper), "the table did not redraw the carried map");

                c.Expect(CarriedMap.Open(paper), "the carried map would not open");
                yield return PilotKit.Seconds(1.0f);

                c.Put("open_pins", string.Join(" | ", Live(map).Where(p => p != null).Select(p => p.m_type + ":" + p.m_name)));
                c.Expect(CountNamed(map, HomeName) == 1, "home pin was not copied once onto the new map, count " + CountNamed(map, HomeName));
                c.Expect(CountNamed(map, CaveName) == 1, "cave pin was not copied once onto the new map, count " + CountNamed(map, CaveName));
                // Death pins are made the same way as the others, so a grave count of zero shows
                // the copy leaves that pin type out.
                c.Expect(CountNamed(map, GraveName) == 0, "the grave pin was copied onto the paper map");
                // The paper map shows copies, never the big map's own pins.
                c.Expect(!Live(map).Contains(home) && !Live(map).Contains(cave), "the big map pins themselves were left on the paper map");
                // With no location pins loaded there is nothing to compare, and All on an empty
                // set would pass anyway.
                if (locations > 0)
                    c.Expect(PlacesOf(map).Values.All(p => Live(map).Contains(p)), "the places the game always marks were hidden on the paper map");

                // The failing save: a map data save while the paper map is open is what reaches
                // the disk. It must come out as it should be, pins included, and not twice over.
                List<string> saved = SavedPinNames(map);
                c.Put("saved_while_open", string.Join(" | ", saved));
                // Counting exactly one of each catches both a save that stripped the pins and one
                // that wrote copy and original together.
                c.Expect(saved.Count(n => n == HomeName) == 1 && saved.Count(n => n == CaveName) == 1,
                    "a save while the paper map was open did not hold the big map pins once each");

                yield return Screen("copied", c);

                // Delete, cross off and ping on the paper map. One pin is written on the paper;
                // the copied pin is found the way a click finds it.
                Vector3 deep = spot + new Vector3(15f, 0f, 15f);
                Minimap.PinData written = map.AddPin(deep, Minimap.PinType.Icon3, "", true, false, 0L, new Splatform.PlatformUserID());
                yield return PilotKit.Seconds(0.5f);
                c.Expect(Live(map).Contains(written), "a new pin did not stay on the paper map");
                yield return Screen("added", c);

                // Removal goes by position within 5 units, the way a click deletes, rather than by
                // the pin reference.
                c.Expect(map.RemovePin(deep, 5f), "the unnamed pin could not be deleted");
                yield return PilotKit.Seconds(0.3f);
                c.Expect(!Live(map).Contains(written), "the unnamed pin is still on the paper map after delete");
                yield return Screen("deleted", c);

                // Crossing off happens across the drawn map itself, so it is set on the copied
                // pin directly and the screenshot is the evidence that it shows.
                Minimap.PinData copiedCave = Named(map, CaveName);
                // The closest-pin search is private, so it is called by name with its exact
                // parameter types to pick the right overload.
                Minimap.PinData clicked = Traverse.Create(map).Method("GetClosestPin", new[] { typeof(Vector3), typeof(float), typeof(bool) })
                    .GetValue<Minimap.PinData>(cave.m_pos, 5f, true);
                c.Expect(clicked != null && clicked == copiedCave, "a click on the copied cave pin found nothing to cross off");
                // Set only when something was found, so a failed lookup is reported by the check
                // above instead of throwing here.
                if (clicked != null) clicked.m_checked = true;
                yield return PilotKit.Seconds(0.3f);
                yield return Screen("crossed", c);

                // A ping has to show on the paper map.
                Vector3 pingSpot = spot + new Vector3(-20f, 0f, -20f);
                Chat.instance.SendPing(pingSpot);
                Minimap.PinData pinged = null;
                float pingWait = 0f;
                // The ping arrives through chat, so it is polled every quarter second for up to 4
                // seconds, at most 16 tries.
                while (pingWait < 4f && pinged == null)
                {
                    yield return PilotKit.Seconds(0.25f);
                    pingWait += 0.25f;
                    pinged = Live(map).FirstOrDefault(p => p != null && p.m_type == Minimap.PinType.Ping);
                }
                c.Expect(pinged != null, "a ping did not show on the paper map");
                yield return Screen("ping", c);

                // Your own marker, hidden by the setting, also on the big map read at a table.
                yield return PilotKit.ServerCfg(Features, "Hide your marker on carried maps", true, () => CarriedMap.HideMarker, c);
                yield return PilotKit.Seconds(0.5f);
                c.Expect(!map.m_largeMarker.gameObject.activeSelf, "your own marker still shows with the hide setting on");
                yield return Screen("hidden", c);
                yield return PilotKit.ServerCfg(Features, "Hide your marker on carried maps", false, () => !CarriedMap.HideMarker, c);
                yield return PilotKit.Seconds(0.5f);
                c.Expect(map.m_largeMarker.gameObject.activeSelf, "your own marker stayed hidden with the hide setting off");
                // The helper is checked directly for the table case, since only the carried-map
                // case is shown on screen above.
                c.Expect(CarriedMap.HidesMarkerHere(false, true, false) && CarriedMap.HidesMarkerHere(false, false, true) && !CarriedMap.HidesMarkerHere(false, false, false),
                    "the hide setting does not cover the big map read at a table");
                map.SetMapMode(Minimap.MapMode.Small);
                yield return PilotKit.Seconds(0.5f);

                c.Expect(!CarriedMap.Showing, "the paper map did not close");
                // The big map kept its own pins, and closing left them with it, unstripped by the
                // save the paper map just did, and none twice over.
                c.Expect(Live(map).Contains(home) && Live(map).Contains(cave) && Live(map).Contains(grave), "the big map pins did not come back after closing");
                c.Expect(CountNamed(map, HomeName) == 1 && CountNamed(map, CaveName) == 1, "big map pins came back doubled");
                // The crossed-off mark was set on the copy, so the original keeping it unset shows
                // the two are separate objects.
                c.Expect(!cave.m_checked, "crossing off on paper crossed off the big map pin");

                // The item keeps its own notes: opening it again shows them.
                c.Expect(CarriedMap.Open(paper), "the carried map would not open a second time");
                yield return PilotKit.Seconds(0.5f);
                Minimap.PinData reopenedCave = Named(map, CaveName);
                c.Expect(reopenedCave != null && reopenedCave.m_checked, "the cave pin did not stay crossed off on the item");
                // The deleted pin had no name, so it is found again by its type and by lying
                // within 2 units of where it was.
                c.Expect(!Live(map).Any(p => p != null && p.m_type == Minimap.PinType.Icon3 && Utils.DistanceXZ(p.m_pos, deep) < 2f),
                    "the deleted pin came back on the item");
                yield return Screen("reopened", c);
                map.SetMapMode(Minimap.MapMode.Small);
                yield return PilotKit.Seconds(0.5f);
            }
            finally
            {
                // Runs on early exits too, so the paper map is closed before the big map pins are
                // removed.
                if (CarriedMap.Showing) map.SetMapMode(Minimap.MapMode.Small);
                // The big map pins are removed by reference, so only the pins this test made are
                // taken off.
                map.RemovePin(home); map.RemovePin(cave); map.RemovePin(grave);
                if (paper != null) PilotKit.Bag.RemoveItem(paper);
                PilotKit.Remove(table);
            }

            // What this test changed is put back.
            yield return PilotKit.ServerCfg(Features, "Hide your marker on carried maps", oldMarker is bool && (bool)oldMarker, () => true, c);
            yield return PilotKit.ServerCfg(Features, "Carried maps", oldFeatures is bool && (bool)oldFeatures, () => true, c);
            PilotKit.Cfg("1 - Quality of Life", "Map pin clusters", oldClusters is bool && (bool)oldClusters);
        }
    }
}
