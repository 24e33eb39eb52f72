/*
 * Equips the four Ulfhednar pieces at growth one and records where each worn part sits. For each
 * part it logs its size and centre and its distance to the head and shoulder bones. It then takes
 * control of the camera and forces the time of day to shoot the wearer from four sides by day and
 * once at night. After that it drops a fresh cape to shoot it on the ground, restores the camera
 * and HUD, and shoots the inventory. Suite hands Shots to t.Run, and every image goes through
 * Snap, which adds to one shared list that the closing check compares against the files on disk.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
  /// <summary>
  /// Test pilot "armourvis" suite. Ulfhednar worn at growth one, photographed in the world from front, three quarter, side and back, by day and at night, plus each part's size against the bone it sits on, plus the cape lying on the ground and the inventory icons. It reads the armour transform names starting with MP_Ulfhednar.
  /// </summary>
  internal static class PilotArmourShots
  {
    /// <summary>
    /// The cape is found later by a drop prefab name ending in "Cape", which only the last entry
    /// matches.
    /// </summary>
    private static readonly string[] Pieces =
    {
      "MP_Legend_AllarixUlfhednarHelm", "MP_Legend_AllarixUlfhednarChest",
      "MP_Legend_AllarixUlfhednarLegs", "MP_Legend_AllarixUlfhednarCape"
    };

    internal static void Register()
    {
      TestPilot.Suites["armourvis"] = Suite;
    }

    private static IEnumerator Suite(TestPilot t)
    {
      yield return t.Run("armourvis", "Ulfhednar worn, shots and part sizes", (TestPilot.Check c) => Shots(c), 180f);
    }

    private static string F(float v)
    {
      // Invariant culture keeps a dot as the decimal mark on any locale, so 1.23456f becomes
      // "1.235".
      return v.ToString("0.000", CultureInfo.InvariantCulture);
    }

    private static string V(Vector3 v)
    {
      return "(" + F(v.x) + ", " + F(v.y) + ", " + F(v.z) + ")";
    }

    private static Transform Bone(Transform root, string name)
    {
      // Passing true includes inactive children. The first match in hierarchy order wins, and null
      // comes back when nothing matches, which every caller checks before use.
      return root.GetComponentsInChildren<Transform>(true).FirstOrDefault(x => x.name == name);
    }

    private static string Dir
    {
      // Climbs two levels above the test output folder into shots/armor-ingame, and GetFullPath
      // folds the ".." segments away.
      get { return Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..", "..", "shots", "armor-ingame")); }
    }

    private static IEnumerator Snap(string name, List<string> saved)
    {
      // Waiting for the end of the frame lets the capture see the fully rendered frame.
      yield return new WaitForEndOfFrame();
      string path = Path.Combine(Dir, name + ".png");
      // ScreenCapture is reached by reflection, so if the type or method is absent nothing is
      // written. The path is still added to saved, which is why the last check tests each path
      // with File.Exists.
      var scn = Type.GetType("UnityEngine.ScreenCapture, UnityEngine.ScreenCaptureModule");
      scn?.GetMethod("CaptureScreenshot", new[] { typeof(string) })?.Invoke(null, new object[] { path });
      saved.Add(path);
      yield return new WaitForSecondsRealtime(0.6f);
    }

    private static IEnumerator Shots(TestPilot.Check c)
    {
      Directory.CreateDirectory(Dir);
      Player p = PilotKit.Me; PilotKit.ClearBag();
      var given = new List<ItemDrop.ItemData>();
      foreach (string nm in Pieces)
      {
        ItemDrop.ItemData it = PilotKit.Give(nm, 1, 1);
        // A piece that could not be given fails an expectation but the run goes on, and only given
        // pieces are equipped and tracked.
        if (c.Expect(it != null, "could not give " + nm)) { given.Add(it); p.EquipItem(it, true); }
      }
      yield return new WaitForSeconds(1f);
      // Push them to growth one.
      foreach (var it in given) { p.UnequipItem(it, true); LegendGrowth.Set(it, 1f); p.EquipItem(it, true); }
      yield return new WaitForSeconds(2f);
      c.Put("armour", p.GetBodyArmor());

      // The wearer's parts, and the bones they hang from.
      Transform body = p.transform;
      Transform head = Bone(body, "Head");
      Transform lsh = Bone(body, "LeftShoulder"), rsh = Bone(body, "RightShoulder");
      // Keeps transforms whose names start with MP_Ulfhednar, plus shoulder attach points only
      // when they carry an UlfhednarSeat.
      var parts = body.GetComponentsInChildren<Transform>(true)
        .Where(x => x.name.StartsWith("MP_Ulfhednar", StringComparison.Ordinal)
                 || ((x.name == "attach_LeftShoulder" || x.name == "attach_RightShoulder")
                     && x.GetComponent<UlfhednarSeat>() != null))
        .ToList();
      c.Put("parts_found", parts.Count);
      foreach (var part in parts)
      {
        Renderer[] rds = part.GetComponentsInChildren<Renderer>(false);
        // Passing false leaves out inactive renderers, so a part with nothing visible is skipped.
        if (rds.Length == 0) { continue; }
        Bounds b = rds[0].bounds;
        // Starts from the first renderer's world box and grows it over all of them. Including the
        // first one twice changes nothing.
        foreach (var r in rds) { b.Encapsulate(r.bounds); }
        string bone = part.parent != null ? part.parent.name : "";
        // -1 marks a bone that was not found.
        float toHead = head != null ? Vector3.Distance(b.center, head.position) : -1f;
        float toL = lsh != null ? Vector3.Distance(b.center, lsh.position) : -1f;
        float toR = rsh != null ? Vector3.Distance(b.center, rsh.position) : -1f;
        // The parent bone name goes into the key so parts with the same name on different bones
        // stay apart.
        c.Put("part_" + part.name + "@" + bone, "size " + V(b.size) + " centre " + V(b.center)
          + " lossy " + V(part.lossyScale) + " to head " + F(toHead) + " to Lshoulder " + F(toL)
          + " to Rshoulder " + F(toR) + " renderers " + rds.Length);
      }
      if (head != null) { c.Put("bone_head_lossy", V(head.lossyScale)); }
      if (lsh != null) { c.Put("bone_lshoulder_lossy", V(lsh.lossyScale)); }

      // Third person shots from the game's own camera, with its control switched off.
      GameCamera gc = GameCamera.instance;
      Camera cam = gc != null ? gc.GetComponent<Camera>() : Camera.main;
      // The game camera is switched off so it does not move the camera back over the positions set
      // below.
      if (gc != null) { gc.enabled = false; }
      Hud.instance?.gameObject.SetActive(false);
      var shots = new List<string>();
      // Aim point 1.1 units above the player's feet.
      Vector3 look = p.transform.position + Vector3.up * 1.1f;
      float[] yaws = { 0f, 45f, 90f, 180f };
      string[] names = { "front", "three_quarter", "side", "back" };
      EnvMan.instance.m_debugTimeOfDay = true;
      EnvMan.instance.m_debugTime = 0.5f;
      yield return new WaitForSeconds(2f);
      for (int i = 0; i < 4; i += 1)
      {
        // Turns the player's forward by the yaw, so 0 is in front and 180 behind. The camera then
        // sits 3 units out along that line and 0.3 above the aim point.
        Vector3 dir = Quaternion.Euler(0f, yaws[i], 0f) * p.transform.forward;
        cam.transform.position = look + dir * 3f + Vector3.up * 0.3f;
        cam.transform.LookAt(look);
        yield return new WaitForSeconds(0.5f);
        yield return Snap("ulfhednar_" + names[i], shots);
      }
      // Day value 0.5 is used for the four shots and 0 for the night one, and 0.5 is set again
      // afterwards.
      EnvMan.instance.m_debugTime = 0f;
      yield return new WaitForSeconds(3f);
      Vector3 c3 = Quaternion.Euler(0f, 30f, 0f) * p.transform.forward;
      cam.transform.position = look + c3 * 3f + Vector3.up * 0.3f;
      cam.transform.LookAt(look);
      yield return new WaitForSeconds(0.5f);
      yield return Snap("ulfhednar_night", shots);
      EnvMan.instance.m_debugTime = 0.5f;
      yield return new WaitForSeconds(2f);

      // The cape on the ground, seen close up.
      ItemDrop.ItemData cape = given.FirstOrDefault(x => x.m_dropPrefab != null
        && x.m_dropPrefab.name.EndsWith("Cape", StringComparison.Ordinal));
      if (cape != null)
      {
        ItemDrop.ItemData drop = PilotKit.Make(cape.m_dropPrefab.name, 1);
        Vector3 cp = PilotKit.Ahead(3f, 0f);
        // Drops a new item made from the cape's prefab name, leaving the worn cape untouched.
        ItemDrop go = ItemDrop.DropItem(drop, 1, cp, Quaternion.identity);
        yield return new WaitForSeconds(3f);
        // Falls back to the intended drop spot if DropItem gave nothing.
        Vector3 at = go != null ? go.transform.position : cp;
        // Places the camera diagonally above and beside the cape.
        cam.transform.position = at + new Vector3(1.2f, 1.4f, 1.2f);
        cam.transform.LookAt(at);
        yield return new WaitForSeconds(0.5f);
        yield return Snap("ulfhednar_cape_ground", shots);
        if (go != null)
        {
          Renderer[] rds = go.GetComponentsInChildren<Renderer>();
          c.Put("cape_ground_renderers", rds.Length);
          PilotKit.Remove(go.gameObject);
        }
        go = null;
      }

      // Back to normal for the icon.
      if (gc != null) { gc.enabled = true; }
      Hud.instance?.gameObject.SetActive(true);
      InventoryGui.instance.Show(null, 1);
      yield return new WaitForSeconds(1.5f);
      yield return Snap("ulfhednar_inventory_icons", shots);
      InventoryGui.instance.Hide();
      EnvMan.instance.m_debugTimeOfDay = false;
      c.Put("icons", string.Join(",", given.Select(x => x.m_dropPrefab.name + ":"
        + (x.GetIcon() != null ? x.GetIcon().name : "none")).ToArray()));
      yield return new WaitForSeconds(1f);
      c.Put("shots", string.Join(";", shots.Where(File.Exists).ToArray()));
      // Fails if any listed screenshot path has no file behind it.
      c.Expect(shots.Count(File.Exists) == shots.Count, "some screenshots were not written");
    }
  }
}
