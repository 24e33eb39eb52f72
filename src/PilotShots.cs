using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Two suites that make pictures instead of asking questions.
/// </summary>
internal static class PilotShots
{
    internal static void Register()
    {
        TestPilot.Suites["colorshots"] = Color;
        TestPilot.Suites["rarityshots"] = Rarity;
    }

    /// <summary>
    /// Two levels above the run folder. An OutDir of base/runs/r1 gives base/shots/leaf. Creating
    /// an existing folder does nothing.
    /// </summary>
    private static string Dir(string leaf)
    {
        // Alongside the run folders, so shots from one session line up with the next.
        string d = Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..", "..", "shots", leaf));
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>
    /// Waits for end of frame so the capture holds the finished frame. Then it pauses 0.7 s in real
    /// time, so time scale does not change the pause.
    /// </summary>
    private static IEnumerator Snap(string dir, string name, List<string> saved)
    {
        yield return new WaitForEndOfFrame();
        string path = Path.Combine(dir, name + ".png");
        // ScreenCapture is found by reflection. If the type or method is missing, nothing is
        // written but the path is still listed. The File.Exists checks at the end catch that.
        System.Type? sc = System.Type.GetType("UnityEngine.ScreenCapture, UnityEngine.ScreenCaptureModule");
        sc?.GetMethod("CaptureScreenshot", new[] { typeof(string) })?.Invoke(null, new object[] { path });
        saved.Add(path);
        yield return new WaitForSecondsRealtime(0.7f);
    }

    /// <summary>
    /// Stops GameCamera so it no longer moves the camera, and hides the HUD. Back must follow.
    /// Without a GameCamera it falls back to Camera.main.
    /// </summary>
    private static Camera Free()
    {
        if (GameCamera.instance != null)
        {
            GameCamera.instance.enabled = false;
        }

        Hud.instance?.gameObject.SetActive(false);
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
    /// Pins the time of day: 0.5 for day, 0 for night. Callers must clear m_debugTimeOfDay
    /// afterwards.
    /// </summary>
    private static void Day(bool day)
    {
        EnvMan.instance.m_debugTimeOfDay = true;
        EnvMan.instance.m_debugTime = day ? 0.5f : 0.0f;
    }

    /// <summary>
    /// The direction is normalised, so only dist sets the range. Dist 3 and up 0.3 put the camera 3
    /// m out along dir and 0.3 m above focus.
    /// </summary>
    private static void Aim(Camera cam, Vector3 focus, Vector3 dir, float dist, float up)
    {
        cam.transform.position = focus + dir.normalized * dist + Vector3.up * up;
        cam.transform.LookAt(focus);
    }

    private static void Pickup(Player p, bool on)
    {
        // Without this the run picks up its own drops, and every frame lands with a hand in it.
        Traverse.Create(p).Field("m_enableAutoPickup").SetValue(on);
    }

    private static readonly string[] Armour =
        { "MP_Legend_AllarixUlfhednarHelm", "MP_Legend_AllarixUlfhednarChest",
          "MP_Legend_AllarixUlfhednarLegs", "MP_Legend_AllarixUlfhednarCape" };

    /// <summary>
    /// The full set worn, by day and by night, the cape lying on the ground, the inventory with the set on,
    /// and the four weapons held.
    /// </summary>
    private static IEnumerator Color(TestPilot t)
    {
        yield return t.Run("shots", "colour shots of worn and held legendaries", c => ColorShots(t, c), 300f);
    }

    private static IEnumerator ColorShots(TestPilot t, TestPilot.Check c)
    {
        string dir = Dir("color-ingame");
        var saved = new List<string>();
        Player p = PilotKit.Me;
        PilotKit.ClearBag();
        // The run is about to put the whole suite on the ground; take its own drops off it or every other
        // frame lands with an item in it.
        PilotShots.Pickup(p, false);
        foreach (string name in PilotShots.Armour)
        {
            ItemDrop.ItemData item = PilotKit.Give(name, 1, 1);
            // A piece that cannot be given is recorded and skipped, and the shots go on with the
            // rest of the set.
            if (c.Expect(item != null, "no " + name))
            {
                LegendGrowth.Set(item, 1f);
                p.EquipItem(item);
            }
        }

        yield return new WaitForSeconds(2f);

        // Paired with StopMeasure below, whose readings go into the check.
        t.StartMeasure();
        Camera? cam = PilotShots.Free();
        PilotShots.Day(true);
        yield return new WaitForSeconds(2f);

        Vector3 focus = p.transform.position + Vector3.up * 1.1f;
        float[] faces = { 0f, 45f, 90f, 180f };
        string[] names = { "front", "three_quarter", "side", "back" };
        // Yaw is relative to the player's facing. faces and names must stay the same length and
        // order.
        for (int i = 0; i < 4; i++)
        {
            // The yaw is all that changes, so the four look the same coloured from four sides.
            PilotShots.Aim(cam!, focus, Quaternion.Euler(0f, faces[i], 0f) * p.transform.forward,
                3.0f, 0.3f);
            yield return new WaitForSeconds(0.5f);
            yield return PilotShots.Snap(dir, "ulfhednar_" + names[i], saved);
        }

        PilotShots.Day(false);
        // Longer wait than by day, for the light to settle after the switch.
        yield return new WaitForSeconds(3f);
        PilotShots.Aim(cam!, focus, Quaternion.Euler(0f, 30f, 0f) * p.transform.forward, 3.0f, 0.3f);
        yield return new WaitForSeconds(0.5f);
        yield return PilotShots.Snap(dir, "ulfhednar_night", saved);

        // The cape on the ground, by day.
        PilotShots.Day(true);
        yield return new WaitForSeconds(2f);
        // A second cape is made for the drop, so the worn one stays on.
        ItemDrop.ItemData cape = PilotKit.Make("MP_Legend_AllarixUlfhednarCape", 1);
        ItemDrop? dropped = ItemDrop.DropItem(cape, 1, PilotKit.Ahead(3f), Quaternion.identity);
        yield return new WaitForSeconds(3f);
        // If the drop fails, there is no ground shot and nothing is listed for it.
        if (dropped != null)
        {
            Vector3 at = dropped.transform.position;
            // Diagonally above the cape: 1.2 m out on both axes and 1.4 m up.
            cam!.transform.position = at + new Vector3(1.2f, 1.4f, 1.2f);
            cam.transform.LookAt(at);
            yield return new WaitForSeconds(0.5f);
            yield return PilotShots.Snap(dir, "ulfhednar_cape_ground", saved);
            // Removed so it does not show in later frames.
            PilotKit.Remove(dropped.gameObject);
        }

        // The inventory, with the set on.
        PilotShots.Back();
        InventoryGui.instance.Show(null);
        yield return new WaitForSeconds(2f);
        yield return PilotShots.Snap(dir, "ulfhednar_inventory_paperdoll", saved);
        InventoryGui.instance.Hide();
        yield return new WaitForSeconds(1f);

        // The four weapons, each held; the bow is also caught drawn and the wayfinder in its second form.
        cam = PilotShots.Free();
        string[][] weapons =
        {
            new[] { "MP_Legend_AllarixHrodvitnir", "hrodvitnir" },
            new[] { "MP_Legend_WeltetiaWayfinder", "wayfinder" },
            new[] { "MP_Legend_Stormwing", "stormwing" },
            new[] { "MP_Legend_NightgodsEdge", "nightgods_edge" },
        };
        foreach (string[] w in weapons)
        {
            ItemDrop.ItemData? gun = PilotKit.Give(w[0], 1, 1);
            if (!c.Expect(gun != null, "no " + w[0]))
            {
                continue;
            }

            LegendGrowth.Set(gun!, 1f);
            p.EquipItem(gun!);
            yield return new WaitForSeconds(1.5f);
            // Beside the body rather than in front of it, so it is the weapon and not the player that is
            // in the picture.
            focus = p.transform.position + Vector3.up * 1.1f;
            PilotShots.Aim(cam!, focus, Quaternion.Euler(0f, 35f, 0f) * p.transform.forward, 2.6f, 0.2f);
            yield return new WaitForSeconds(0.5f);
            yield return PilotShots.Snap(dir, w[1] + "_held", saved);
            if (w[1] == "hrodvitnir")
            {
                // An attack, so the bow is caught drawn.
                p.StartAttack(null, false);
                // Snapped 0.45 s into the attack, mid-draw. The 1.5 s after lets the attack end.
                yield return new WaitForSeconds(0.45f);
                yield return PilotShots.Snap(dir, w[1] + "_drawn", saved);
                yield return new WaitForSeconds(1.5f);
            }

            if (w[1] == "wayfinder")
            {
                bool turned = LegendForms.Turn(p, gun!);
                yield return new WaitForSeconds(1.5f);
                // The turned weapon may be another item. Fall back to the one given, and turn back
                // from whatever is held.
                ItemDrop.ItemData full = p.GetCurrentWeapon() ?? gun!;
                c.Put("wayfinder_second_form", full.m_shared.m_attack?.m_attackAnimation + " turned " + turned);
                yield return PilotShots.Snap(dir, w[1] + "_atgeir", saved);
                LegendForms.Turn(p, full);
                yield return new WaitForSeconds(1f);
            }

            p.UnequipItem(gun!);
        }

        PilotShots.Back();
        EnvMan.instance.m_debugTimeOfDay = false;
        foreach (KeyValuePair<string, string> reading in t.StopMeasure())
        {
            c.Put(reading.Key, reading.Value);
        }

        PilotShots.Pickup(p, true);
        p.UnequipAllItems();
        PilotKit.ClearBag();
        // Gives the last captures time to land before File.Exists is checked.
        yield return new WaitForSeconds(1f);
        c.Put("shots", string.Join(";", saved.Where(File.Exists).Select(Path.GetFileName).ToArray()));
        c.Put("dir", dir);
        // Fails if any listed shot is missing on disk.
        c.Expect(saved.All(File.Exists), "some shots were not written");
    }

    /// <summary>
    /// The rarity showcase laid out around the player, shot from above and row by row, by day and by night.
    /// </summary>
    private static IEnumerator Rarity(TestPilot t)
    {
        yield return t.Run("shots", "rarity showcase shots", c => RarityShots(t, c), 240f);
    }

    private static IEnumerator RarityShots(TestPilot t, TestPilot.Check c)
    {
        string dir = Dir("rarity-ingame");
        var saved = new List<string>();
        Player p = PilotKit.Me;
        PilotKit.ClearBag();

        // The run is about to put the whole suite on the ground; take its own drops off it or every other
        // frame lands with an item in it.
        PilotShots.Pickup(p, false);
        PilotLoot.LootOn();
        c.Put("showcase", PilotLegend.Ask(new[] { "rarity", "showcase" }));
        yield return new WaitForSeconds(4f);

        // Only drops with custom data within 12 m count. Ordinary items lying nearby are left out.
        List<ItemDrop> laid = PilotKit.Near<ItemDrop>(p.transform.position, 12f)
            .Where(d => d.m_itemData?.m_customData != null && d.m_itemData.m_customData.Count > 0).ToList();
        c.Put("items_laid", laid.Count);
        c.Put("items", string.Join(",", laid.Select(d => Utils.GetPrefabName(d.gameObject) + " t"
            + LootRarity.TierOf(d.m_itemData)).ToArray()));

        t.StartMeasure();
        Camera? cam = PilotShots.Free();

        // Level with the ground, so the rows are shot straight on.
        Vector3 ahead = p.transform.forward;
        ahead.y = 0f;
        ahead.Normalize();
        // Cross(up, forward) points to the player's right, so a negative offset is the left side.
        Vector3 aside = Vector3.Cross(Vector3.up, ahead);

        Vector3 looking = p.transform.position + ahead * 4.2f;

        // Day and night both.
        bool[] times = { true, false };
        // 2 times × (1 overview + 3 rows × 2 sides) = 14 shots.
        for (int c2 = 0; c2 < 2; c2++)
        {
            bool day = times[c2];
            string day_or_night = day ? "day" : "night";
            PilotShots.Day(day);
            yield return new WaitForSeconds(3f);

            // Half a metre behind and 4.2 m up, looking 4.2 m ahead. That is roughly 42° down.
            cam!.transform.position = p.transform.position - ahead * 0.5f + Vector3.up * 4.2f;
            cam.transform.LookAt(looking);
            yield return new WaitForSeconds(0.5f);
            yield return PilotShots.Snap(dir, "showcase_overview_" + day_or_night, saved);

            // Each row from its left and from its right, so the tags stay readable.
            for (int row = 0; row < 3; row++)
            {
                // Rows at 2.6, 4.2 and 5.8 m ahead, 0.2 m above the player's feet.
                Vector3 across = p.transform.position + ahead * (2.6f + row * 1.6f) + Vector3.up * 0.2f;
                float[] sides = { -2.2f, 2.2f };
                for (int pass = 0; pass < 2; pass++)
                {
                    float off = sides[pass];
                    Vector3 look = across + aside * off;
                    // 1.6 m back toward the player, 1.3 m up, 2.2 m to one side of the row.
                    cam!.transform.position = look - ahead * 1.6f + Vector3.up * 1.3f;
                    cam.transform.LookAt(look);
                    yield return new WaitForSeconds(0.4f);
                    yield return PilotShots.Snap(dir, "showcase_row" + row
                        + (off < 0 ? "_left_" : "_right_") + day_or_night, saved);
                }
            }
        }

        PilotShots.Back();
        EnvMan.instance.m_debugTimeOfDay = false;
        foreach (KeyValuePair<string, string> reading in t.StopMeasure())
        {
            c.Put(reading.Key, reading.Value);
        }

        c.Put("clear", PilotLegend.Ask(new[] { "rarity", "showcase", "clear" }));
        PilotShots.Pickup(p, true);
        yield return new WaitForSeconds(1f);
        c.Put("shots", string.Join(";", saved.Where(File.Exists).Select(Path.GetFileName).ToArray()));
        c.Put("dir", dir);
        // The showcase must have laid at least 15 tagged items for the run to pass.
        c.Expect(laid.Count >= 15, "showcase laid " + laid.Count + " items");
    }
}
