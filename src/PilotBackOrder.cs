using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
  /// <summary>
  /// Checks that every weapon carried on the back or
  /// holstered has to lie on the item below it, in every order it was
  /// equipped and sheathed. The holster offsets are checked as well, for one
  /// handed, two handed, shield, bow, tool and atgeir.
  /// </summary>
  internal static class PilotBackOrder
  {
    private const string S = "backorder1117";
    private const string Section = "1 - Quality of Life";
    private const string On = "Carried weapons on the body";
    private const string LeftOff = "Carried weapons left off the body";
    private const string Holster = "Holstered weapon positions";
    internal static void Register() => TestPilot.Suites[S] = Suite;

    private static readonly string[] Offsets =
    {
      "Holster offset shield",
      "Holster offset two-handed",
      "Holster offset bow",
      "Holster offset one-handed",
    };
    private static readonly string[] OffsetValues =
    {
      "2, 3, 4 | 0, 10, 0",
      "0, 5, 3 | 0, 30, 0",
      "0, 2, 3 | 0, 0, 15",
      "1, 2, 2",
    };
    private static readonly string[] Items =
    {
      "SwordIron", "AxeBronze", "Battleaxe", "BowFineWood", "ShieldWood",
    };
    private static readonly Dictionary<string, ItemDrop.ItemData> Given =
      new Dictionary<string, ItemDrop.ItemData>(StringComparer.Ordinal);
    private static float _worst;
    private static string _worstAt = "";
    private static int _shots;
    private static float _worstGap;
    private static string _worstGapAt = "";
    private static int _measured;
    private static int _bad;

    /// <summary>One holster offset under test, with what setting it moves.</summary>
    private sealed class HolsterCase
    {
      public string Tag;
      public string Key;
      public string Value;
      public string Item;
      public bool Right;
      public Vector3 Move;
      public float Turn;
    }

    /// <summary>Each kind set away in real centimetres from where the game leaves it.</summary>
    private static readonly HolsterCase[] HolsterCases =
    {
      new HolsterCase { Tag = "shield", Key = "Holster offset shield",
        Value = "0, 0, 5 | 0, 20, 0", Item = "ShieldWood", Right = false,
        Move = new Vector3(0, 0, 0.05f), Turn = 20f },
      new HolsterCase { Tag = "onehanded", Key = "Holster offset one-handed",
        Value = "3, 0, 0", Item = "SwordIron", Right = true,
        Move = new Vector3(0.03f, 0, 0), Turn = 0f },
      new HolsterCase { Tag = "twohanded", Key = "Holster offset two-handed",
        Value = "0, 4, 0 | 10, 0, 0", Item = "Battleaxe", Right = true,
        Move = new Vector3(0, 0.04f, 0), Turn = 10f },
      new HolsterCase { Tag = "bow", Key = "Holster offset bow",
        Value = "0, 0, 6", Item = "BowFineWood", Right = false,
        Move = new Vector3(0, 0, 0.06f), Turn = 0f },
      new HolsterCase { Tag = "tool", Key = "Holster offset tool",
        Value = "2, 2, 0", Item = "Hammer", Right = true,
        Move = new Vector3(0.02f, 0.02f, 0), Turn = 0f },
      new HolsterCase { Tag = "atgeir", Key = "Holster offset atgeir",
        Value = "0, 3, 0 | 0, 0, 15", Item = "AtgeirBronze", Right = true,
        Move = new Vector3(0, 0.03f, 0), Turn = 15f },
    };

    // the sample points of one model, reused for each read
    private static readonly List<Vector3> Cloud = new List<Vector3>();

    /// <summary>An item's parent, local transform and carried marker, as they were.</summary>
    private sealed class Kept
    {
      public GameObject Go;
      public Transform Parent;
      public Vector3 Position;
      public Quaternion Rotation;
      public Vector3 Scale;
      public CarriedMoved Moved;
      public bool WasMoved;
      public int Slot;
      public Vector3 WantPosition;
      public Quaternion WantRotation;
    }

    private static IEnumerator Suite(TestPilot t)
    {
      yield return t.Run(S, "carried weapons on: the top back item lies on the one under it in every equip order",
        c => Orders(c, false), 480f);
      yield return t.Run(S, "carried weapons and holstered positions on: the top back item lies on the one under it in every equip order",
        c => Orders(c, true), 480f);
      yield return t.Run(S, "holstered positions with carried weapons off: the shield and every other kind sit their offset away in real centimetres, and go back when drawn or turned off",
        c => Holsters(c), 240f);
      // Cleanup runs after all three suites: the offsets are cleared, the hands are shown, and
      // every setting is turned back off.
      foreach (HolsterCase each in HolsterCases) PilotKit.Cfg(Section, each.Key, "");
      Player p = PilotKit.Me;
      if (p != null) Show(p);
      PilotKit.Cfg(Section, Holster, false);
      foreach (string key in Offsets) PilotKit.Cfg(Section, key, "");
      PilotKit.Cfg(Section, LeftOff, "");
      PilotKit.Cfg(Section, On, false);
      if (EnvMan.instance != null) EnvMan.instance.m_debugTimeOfDay = false;
    }

    private static void Show(Player p) => Traverse.Create(p)
      .Method("ShowHandItems", new[] { typeof(bool), typeof(bool) }).GetValue(new object[] { false, false });
    /// <summary>Puts the weapons in hand away.</summary>
    private static void Sheathe(Player p) => p.HideHandItems(false, false);
    private static IEnumerator Step()
    {
      yield return new WaitForSeconds(0.8f);
    }
    /// <summary>Settles again without equipping anything, so a triggered re-layout is the only one that could still move a bad item.</summary>
    private static IEnumerator Settle() { yield return new WaitForSeconds(1.6f); }
    private static IEnumerator Reset(Player p)
    {
      Show(p);
      yield return new WaitForSeconds(0.3f);
      // Only the items given by this suite are unequipped. The armour and cape put on in Setup
      // stay on.
      foreach (ItemDrop.ItemData it in Given.Values)
        if (it.m_equipped) p.UnequipItem(it, true);
      yield return Step();
    }
    private static IEnumerator Equip(Player p, string name)
    {
      // An item that was not given is skipped, but the step still waits so the timing stays the
      // same.
      ItemDrop.ItemData it; if (Given.TryGetValue(name, out it)) p.EquipItem(it, triggerEquipEffects: true);
      yield return Step();
    }
    /// <summary>Measures a state, and saves vistas of it when it is bad, at most three, and always of the two shield states.</summary>
    private static IEnumerator Look(TestPilot.Check c, Player p, string tag)
    {
      yield return Settle();
      // Vistas are saved only for bad states and only while fewer than three have been taken. The
      // two shield states bypass both limits and are always captured.
      if ((!Measure(c, p, tag) || _shots >= 3)
          && !tag.EndsWith("shield_sword_sheathed", StringComparison.Ordinal)
          && !tag.EndsWith("shield_alone_sheathed", StringComparison.Ordinal)) yield break;
      _shots++;
      yield return PilotSoak.Vista("backorder1117_" + tag + "_back", Vector3.zero, 180f, 2.6f, 0.1f, c, p.transform, 1f);
      yield return PilotSoak.Vista("backorder1117_" + tag + "_side", Vector3.zero, 90f, 2.4f, 0.1f, c, p.transform, 1.1f);
    }

    /// <summary>
    /// Carried weapons on, with the holster offsets used or not, walked through
    /// many orders the back and holster slots were filled in: equip, sheathe,
    /// draw, turn it off and on, sit, flip the holster setting. Every state is
    /// measured against a fresh layout.
    /// </summary>
    private static IEnumerator Orders(TestPilot.Check c, bool holster)
    {
      yield return Setup(c, holster);
      Player p = PilotKit.Me;
      string pre = holster ? "h_" : "c_";
      if (!c.Expect(Given.Count == Items.Length, "not every item was given")) yield break;
      yield return Look(c, p, pre + "bag");

      // the failing pair, shield first and sword after
      yield return Reset(p);
      yield return Equip(p, "ShieldWood");
      yield return Equip(p, "SwordIron");
      Sheathe(p);
      yield return Look(c, p, pre + "shield_sword_sheathed");
      // and the other way round
      yield return Reset(p);
      yield return Equip(p, "SwordIron");
      yield return Equip(p, "ShieldWood");
      Sheathe(p);
      yield return Look(c, p, pre + "sword_shield_sheathed");
      Show(p);
      yield return Look(c, p, pre + "sword_shield_drawn");
      Sheathe(p);
      yield return Look(c, p, pre + "sword_shield_resheathed");
      // and switching the pair out in turn, battle axe against the shield
      yield return Equip(p, "Battleaxe");
      yield return Look(c, p, pre + "swap_battleaxe_drawn");
      Sheathe(p);
      yield return Look(c, p, pre + "battleaxe_sheathed");
      // then the bow
      yield return Equip(p, "BowFineWood");
      Sheathe(p);
      yield return Look(c, p, pre + "swap_bow_sheathed");
      // bow then shield then sword, the shield sheathed against the still sheathed bow
      yield return Equip(p, "ShieldWood");
      yield return Equip(p, "SwordIron");
      Sheathe(p);
      yield return Look(c, p, pre + "bow_then_shield_sword_sheathed");
      // the shield put away again
      ItemDrop.ItemData sh; if (Given.TryGetValue("ShieldWood", out sh)) p.UnequipItem(sh, true);
      yield return Look(c, p, pre + "shield_off_while_sheathed");
      yield return Equip(p, "ShieldWood");
      Sheathe(p);
      yield return Look(c, p, pre + "shield_back_on");

      // battle axe, shield and axe equipped before any sheathe
      yield return Reset(p);
      yield return Equip(p, "Battleaxe");
      yield return Equip(p, "ShieldWood");
      yield return Equip(p, "AxeBronze");
      Sheathe(p);
      yield return Look(c, p, pre + "battleaxe_shield_axe_sheathed");
      // turn it off and on
      PilotKit.Cfg("1 - Quality of Life", On, false);
      // Waiting between off and on lets the carried layout actually tear down, so turning it back
      // on builds a new layout.
      yield return Settle();
      PilotKit.Cfg("1 - Quality of Life", On, true);
      yield return Look(c, p, pre + "carried_toggled");

      // sitting and getting back up, then the holster setting flipped and back
      bool sat = p.StartEmote("sit");
      yield return new WaitForSeconds(2f);
      c.Put(pre + "sit_started", sat + " sitting " + p.IsSitting() + " hidden " + CarriedOnBody.Hide(p));
      Traverse.Create(p).Method("StopEmote").GetValue();
      yield return new WaitForSeconds(0.5f);
      c.Put(pre + "sit_stopped", "sitting " + p.IsSitting());
      yield return Look(c, p, pre + "after_sit");
      PilotKit.Cfg("1 - Quality of Life", Holster, !holster);
      yield return Look(c, p, pre + "holster_flipped");
      PilotKit.Cfg("1 - Quality of Life", Holster, holster);
      yield return Look(c, p, pre + "holster_back");
      Show(p);
      yield return Look(c, p, pre + "drawn_again");

      // the shield alone, then the bow sheathed before shield and axe
      yield return Reset(p);
      yield return Look(c, p, pre + "bag_again");
      yield return Equip(p, "ShieldWood");
      Sheathe(p);
      yield return Look(c, p, pre + "shield_alone_sheathed");
      yield return Reset(p);
      yield return Equip(p, "BowFineWood");
      Sheathe(p);
      // The extra step lets the bow's sheathe finish before the shield is equipped, which gives a
      // different order from equipping everything and then sheathing once.
      yield return Step();
      yield return Equip(p, "ShieldWood");
      yield return Equip(p, "AxeBronze");
      Sheathe(p);
      yield return Look(c, p, pre + "bow_sheathed_then_shield_axe");

      // a weapon sheathed, drawn and sheathed again, then the shield
      yield return Reset(p);
      yield return Equip(p, "Battleaxe");
      Sheathe(p);
      yield return Step();
      Show(p);
      yield return Step();
      Sheathe(p);
      yield return Step();
      yield return Equip(p, "ShieldWood");
      Sheathe(p);
      yield return Look(c, p, pre + "battleaxe_flicked_then_shield");

      yield return Reset(p);
      yield return Look(c, p, pre + "end");
      c.Put(pre + "measured", _measured);
      c.Put(pre + "bad", _bad);
      c.Put(pre + "worst_top", PilotKit.F(_worst) + " at " + _worstAt);
      c.Put(pre + "worst_crossing_gap", PilotKit.F(_worstGap) + " at " + _worstGapAt);
      TestPilot.Log("backorder1117 " + pre + " measured " + _measured + " bad " + _bad
        + " worst top " + PilotKit.F(_worst) + " at " + _worstAt
        + " worst crossing gap " + PilotKit.F(_worstGap) + " at " + _worstGapAt);
    }

    private static IEnumerator Setup(TestPilot.Check c, bool holster)
    {
      yield return PilotDev5.OnLand(c);
      Player p = PilotKit.Me;
      p.SetGodMode(true);
      Show(p);
      PilotKit.ClearBag();
      PilotDev5.ClearAround(p.transform.position, 25f, p);
      PilotDev5.ClearGrowth(p.transform.position, 15f);
      PilotDev5.Day();
      PilotKit.Cfg("1 - Quality of Life", LeftOff, "");
      PilotKit.Cfg("1 - Quality of Life", Holster, holster);
      for (int j = 0; j < Offsets.Length; j++)
        PilotKit.Cfg("1 - Quality of Life", Offsets[j], holster ? OffsetValues[j] : "");
      PilotKit.Cfg("1 - Quality of Life", On, true);
      foreach (string it in new[] { "HelmetIron", "ArmorIronChest", "ArmorIronLegs", "CapeLinen" })
      {
        ItemDrop.ItemData g = PilotKit.Give(it);
        if (g != null) p.EquipItem(g, triggerEquipEffects: true);
      }
      Given.Clear();
      foreach (string it in Items)
      {
        ItemDrop.ItemData g = PilotKit.Give(it);
        if (c.Expect(g != null, "could not give " + it)) Given[it] = g;
      }
      // Held-back items remembered from an earlier run are forgotten, so they don't carry into
      // this one.
      CarriedOnBody.ForgetHeld();
      PilotSkjaldmeyKit.Grassless(true);
      // The worst gap starts at MinValue so that any crossing, even a negative one, replaces it.
      // The counters are per run, so they are reset here for each of the two order suites.
      _worst = 0f; _worstAt = ""; _shots = 0; _measured = 0; _bad = 0; _worstGap = float.MinValue; _worstGapAt = "";
      yield return new WaitForSeconds(2f);
    }

    // ---------- geometry ----------

    private static List<Kept> Snapshot(CarriedOnBodyShown shown, VisEquipment vis)
    {
      List<Kept> kept = new List<Kept>();
      List<GameObject> all = new List<GameObject>(shown.Items);
      all.Add(CarriedOnBody.HeldBack(vis, true));
      all.Add(CarriedOnBody.HeldBack(vis, false));
      foreach (GameObject go in all)
      {
        if (go == null) continue;
        Transform t = go.transform;
        CarriedMoved moved = go.GetComponent<CarriedMoved>();
        kept.Add(new Kept
        {
          Go = go,
          Parent = t.parent,
          Position = t.localPosition,
          Rotation = t.localRotation,
          Scale = t.localScale,
          Moved = moved,
          WasMoved = moved != null && moved.Moved,
          Slot = moved != null ? moved.Slot : 0,
          WantPosition = moved != null ? moved.WantPosition : Vector3.zero,
          WantRotation = moved != null ? moved.WantRotation : Quaternion.identity,
        });
      }
      return kept;
    }

    /// <summary>Puts every item back exactly as it was, so only the layout of a copy is judged.</summary>
    private static void Restore(List<Kept> kept)
    {
      foreach (Kept k in kept)
      {
        if (k.Go == null) continue;
        Transform t = k.Go.transform;
        // The parent is restored before the local values, because the local position, rotation and
        // scale are only meaningful under the original parent.
        if (t.parent != k.Parent) t.SetParent(k.Parent, false);
        t.localPosition = k.Position;
        t.localRotation = k.Rotation;
        t.localScale = k.Scale;
        CarriedMoved moved = k.Go.GetComponent<CarriedMoved>();
        // a marker the layout added goes, a kept one gets its old state back
        if (moved != null && k.Moved == null) UnityEngine.Object.Destroy(moved);
        else if (moved != null)
        {
          moved.Moved = k.WasMoved;
          moved.Slot = k.Slot;
          moved.WantPosition = k.WantPosition;
          moved.WantRotation = k.WantRotation;
        }
      }
    }

    private static string Laid(CarriedOnBodyShown shown)
    {
      return string.Join("; ", shown.Laid.Select(x => CarriedMath.SlotWord(x.Slot)
        + " thick " + PilotKit.F(x.Thick) + " size " + PilotCarried4.F3(x.Max - x.Min) + " placed " + x.Placed).ToArray());
    }

    /// <summary>
    /// Measures what the player is wearing, and measures it again after a
    /// fresh layout: where the two disagree, an older layout was kept.
    /// Returns whether this state is a bad one.
    /// </summary>
    private static bool Measure(TestPilot.Check c, Player p, string tag)
    {
      _measured++;
      CarriedOnBodyShown shown = PilotCarried4.Shown(p);
      VisEquipment vis = p.GetComponent<VisEquipment>();
      c.Put(tag + "_slots", PilotCarried4.Describe(PilotCarried4.SlotNames(p)));
      if (shown == null || shown.Back == null || vis == null)
      {
        c.Fail(tag + ": carried weapons are not set up");
        _bad++;
        return true;
      }
      if (shown.Hiding)
      {
        // the carried items are hidden, so there is nothing of the layout to read
        c.Put(tag + "_hiding", true);
        return false;
      }
      c.Put(tag + "_laid", Laid(shown));
      // Notes added during Backs mark this state bad. The fresh pass runs with judge off, so it
      // adds no notes of its own.
      int fails = c.Notes.Count;
      float top = Backs(c, p, shown, vis, tag, true);
      bool bad = c.Notes.Count > fails;
      // and once more with a fresh layout, then everything put back as it was
      List<Kept> kept = Snapshot(shown, vis);
      string wasLaid = Laid(shown);
      CarriedOnBody.Relayout(vis, shown);
      c.Put(tag + "_fresh_laid", Laid(shown));
      float fresh = Backs(c, p, shown, vis, tag + "_fresh", false);
      Restore(kept);
      // A top of -1 means nothing was on the back, so the two layouts are compared only when both
      // measured something. They may differ by at most half a centimetre before the kept layout
      // counts as stale.
      if (top >= 0 && fresh >= 0 && Mathf.Abs(top - fresh) > 0.005f)
      {
        c.Fail(tag + ": the top back item stood " + PilotKit.F(top) + " off the back, a fresh layout puts it at " + PilotKit.F(fresh) + ", an older layout was kept (" + wasLaid + ")");
        bad = true;
      }
      if (top > _worst) { _worst = top; _worstAt = tag; }
      if (bad) _bad++;
      TestPilot.Log("backorder1117 " + tag + " top " + PilotKit.F(top) + " fresh " + PilotKit.F(fresh)
        + " bad " + bad + " slots " + PilotCarried4.Describe(PilotCarried4.SlotNames(p))
        + " laid " + wasLaid);
      return bad;
    }

    /// <summary>One item's carried sample points, expanded through its own model.</summary>
    private static bool Cloudy(Matrix4x4 frame, GameObject go, List<Vector3> into)
    {
      if (!CarriedOnBody.Points(go.transform, Quaternion.identity, Cloud)) return false;
      Matrix4x4 m = frame * go.transform.localToWorldMatrix;
      into.Clear();
      foreach (Vector3 p in Cloud) into.Add(m.MultiplyPoint3x4(p));
      Cloud.Clear();
      return true;
    }

    /// <summary>
    /// Where one carried item crosses another, how far the one above stands
    /// off the one under it. Outside that footprint the pair is not judged.
    /// </summary>
    internal static void Crossing(TestPilot.Check c, Matrix4x4 frame,
      GameObject under, GameObject over, string tag)
    {
      List<Vector3> pu = new List<Vector3>(), po = new List<Vector3>();
      if (!Cloudy(frame, under, pu) || !Cloudy(frame, over, po))
      {
        c.Put(tag + "_crossing", "not measured, a model cannot be read");
        return;
      }
      // This holds, for each x,y bin of the lower model, the lowest z any of its points reaches
      // there. It is the floor the upper model's points are read against.
      Dictionary<long, float> gravel = new Dictionary<long, float>();
      foreach (Vector3 p in pu)
      {
        long k = CarriedMath.Key(CarriedMath.Bin(p.x), CarriedMath.Bin(p.y));
        float floor;
        if (!gravel.TryGetValue(k, out floor) || p.z < floor) gravel[k] = p.z;
      }
      // The gap starts at MaxValue and is only reported when at least one point crosses, so
      // MaxValue never reaches the worst-gap tally.
      float gap = float.MaxValue; int cross = 0;
      foreach (Vector3 p in po)
      {
        int bx = CarriedMath.Bin(p.x), by = CarriedMath.Bin(p.y);
        // The eight neighbouring bins are searched as well, so a point next to a bin edge still
        // finds the lower model's floor. A single bin could miss a crossing that straddles two
        // bins.
        for (int nx = -1; nx <= 1; nx++)
          for (int ny = -1; ny <= 1; ny++)
          {
            float floor;
            if (!gravel.TryGetValue(CarriedMath.Key(bx + nx, by + ny), out floor)) continue;
            cross++;
            // The gap is the smallest floor minus z over all matched points. A negative value
            // means the upper model reaches below the lower one's floor.
            gap = Mathf.Min(gap, floor - p.z);
          }
      }
      if (cross == 0)
      {
        c.Put(tag + "_crossing", "the two do not cross");
        return;
      }
      c.Put(tag + "_crossing", "gap " + PilotKit.F(gap) + " over " + under.name
        + " points " + pu.Count + "/" + po.Count);
      if (gap > _worstGap) { _worstGap = gap; _worstGapAt = tag; }
      // The one above may float at most about 2.7 cm over the one under it, and sink at most half
      // a centimetre into it.
      c.Expect(gap <= 0.026999999f,
        tag + ": the top item floats " + PilotKit.F(gap) + " above the one under it where they cross");
      c.Expect(gap >= -0.005f,
        tag + ": the top item sinks " + PilotKit.F(-gap) + " into the one under it where they cross");
    }

    /// <summary>
    /// How far each item on the back stands off it, measured in the back's own
    /// frame. Returns the top one's distance, or -1.
    /// </summary>
    private static float Backs(TestPilot.Check c, Player p, CarriedOnBodyShown shown, VisEquipment vis,
      string tag, bool judge)
    {
      List<KeyValuePair<GameObject, int>> items = new List<KeyValuePair<GameObject, int>>();
      // Only items that are lit and in a back slot count. The held-back weapons from the game are
      // added on top, since the carried layout may also place them.
      for (int i = 0; i < shown.Items.Count; i++)
        if (PilotCarried4.Lit(shown.Items[i]) && CarriedMath.IsBack(shown.Slots[i]))
          items.Add(new KeyValuePair<GameObject, int>(shown.Items[i], shown.Slots[i]));
      foreach (bool right in new[] { true, false })
      {
        GameObject go = CarriedOnBody.HeldBack(vis, right);
        if (!PilotCarried4.Lit(go)) continue;
        int slot = right ? shown.HeldRightSlot : shown.HeldLeftSlot;
        if (CarriedMath.IsBack(slot)) items.Add(new KeyValuePair<GameObject, int>(go, slot));
        else if (slot == 0)
        {
          // slot 0 is where the game itself hangs it, outside the carried layout
          c.Put(tag + "_loose_" + (right ? "right" : "left"), go.name + " under "
            + (go.transform.parent != null ? go.transform.parent.name : "-"));
          if (judge) c.Fail(tag + ": the put away " + go.name
            + " hangs where the game puts it, outside the carried layout");
        }
      }

      // the back's own frame, moved to the origin of the inner slot
      Matrix4x4 frame = Matrix4x4.Translate(CarriedOnBody.Origin(shown, CarriedMath.Inner))
        * shown.Back.worldToLocalMatrix;
      CarriedVec away = new CarriedVec(0, 0, 1f);
      // The back's front face sits 1.5 cm in front of BackZ, and a cape adds 2 cm more, so a lone
      // item lying flat on a caped back reads an offset near zero.
      float backFront = shown.Body.BackZ - 0.015f - (shown.Cape ? 0.02f : 0f);
      Dictionary<int, float> offsets = new Dictionary<int, float>();
      Dictionary<int, float> depths = new Dictionary<int, float>();
      Dictionary<int, GameObject> gos = new Dictionary<int, GameObject>();
      foreach (KeyValuePair<GameObject, int> it in items)
      {
        GameObject go = it.Key; int slot = it.Value;
        string card = CarriedMath.SlotWord(slot);
        CarriedBox box;
        if (!PilotCarried4.BoxIn(frame * go.transform.localToWorldMatrix, go, out box))
        {
          if (judge) c.Fail(tag + ": could not measure " + go.name);
          continue;
        }
        float off = backFront - box.High(away);
        float deep = box.High(away) - box.Low(away);
        bool onBack = go.transform.parent == shown.Back;
        c.Put(tag + "_" + card, go.name + " off " + PilotKit.F(off) + " deep " + PilotKit.F(deep)
          + " centre " + PilotCarried4.F3(box.Center) + " under "
          + (go.transform.parent != null ? go.transform.parent.name : "-")
          + " scale " + go.transform.localScale.ToString("F3"));
        // In the fresh pass only the offsets and depths are recorded, with nothing judged or
        // failed. The pass exists so its top value can be compared with the live one.
        if (!judge) { offsets[slot] = off; depths[slot] = deep; continue; }
        c.Expect(onBack, tag + ": the " + card + " item " + go.name + " does not hang on the back");
        c.Expect(off >= -0.005f,
          tag + ": the " + card + " item reaches into the back by " + PilotKit.F(-off));
        if (!c.Expect(!offsets.ContainsKey(slot), tag + ": two items share the " + card + " slot"))
        {
          // two in one slot: the one standing furthest off is the one judged
          offsets[slot] = Mathf.Max(offsets[slot], off);
        }
        else { offsets[slot] = off; depths[slot] = deep; gos[slot] = go; }
      }
      bool inner = offsets.TryGetValue(CarriedMath.Inner, out float low);
      bool outer = offsets.TryGetValue(CarriedMath.Outer, out float high);
      if (inner && outer)
      {
        // The outer item may stand off by the inner one's offset plus its depth plus 1.2 cm and 1
        // cm of slack. For example, inner off 0.01 and deep 0.03 gives an allowance of 0.062.
        float allow = low + depths[CarriedMath.Inner] + 0.012f + 0.010f;
        c.Put(tag + "_stack", "inner off " + PilotKit.F(low) + " inner deep " + PilotKit.F(depths[CarriedMath.Inner])
          + " outer off " + PilotKit.F(high) + " allowed " + PilotKit.F(allow));
        if (judge)
        {
          c.Expect(high <= allow,
            tag + ": the top item on the back stands " + PilotKit.F(high)
            + " off the back, more than the lower one plus its depth, " + PilotKit.F(allow));
          // Regardless of the stack, the top item may never stand more than 13 cm off the back.
          c.Expect(high <= 0.13f,
            tag + ": the top item on the back stands " + PilotKit.F(high)
            + " off the back, over " + PilotKit.F(0.13f));
          // the distances above say nothing about the two touching, so the
          // two models are read against each other where they cross
          if (gos.TryGetValue(CarriedMath.Inner, out GameObject gi)
            && gos.TryGetValue(CarriedMath.Outer, out GameObject go2))
            Crossing(c, frame, gi, go2, tag);
        }
        return high;
      }
      if (inner || outer)
      {
        float one = inner ? low : high;
        c.Put(tag + "_stack", "only one off " + PilotKit.F(one));
        // A single item on the back should lie within 2 cm of the back.
        if (judge) c.Expect(one <= 0.020f,
          tag + ": the only item on the back stands " + PilotKit.F(one) + " off the back");
        return one;
      }
      return -1f;
    }

    // ---------- the holster offset settings ----------

    private static IEnumerator Holsters(TestPilot.Check c)
    {
      yield return PilotDev5.OnLand(c);
      Player p = PilotKit.Me;
      p.SetGodMode(true);
      Show(p);
      PilotKit.ClearBag();
      PilotDev5.Day();
      PilotKit.Cfg("1 - Quality of Life", On, false);
      PilotKit.Cfg("1 - Quality of Life", LeftOff, "");
      PilotKit.Cfg("1 - Quality of Life", Holster, true);
      // an offset for every kind at once
      foreach (HolsterCase each in HolsterCases) PilotKit.Cfg("1 - Quality of Life", each.Key, each.Value);
      Given.Clear();
      foreach (HolsterCase each in HolsterCases)
      {
        ItemDrop.ItemData g = PilotKit.Give(each.Item);
        if (c.Expect(g != null, "could not give " + each.Item)) Given[each.Item] = g;
      }
      yield return new WaitForSeconds(1.5f);
      VisEquipment vis = p.GetComponent<VisEquipment>();
      if (!c.Expect(vis != null, "the player has no VisEquipment")) yield break;

      foreach (HolsterCase each in HolsterCases)
      {
        if (!Given.ContainsKey(each.Item)) continue;
        yield return Reset(p);
        yield return Equip(p, each.Item);
        Sheathe(p);
        yield return Settle();
        Offset(c, vis, Kind(c, each), each.Tag + "_sheathed", true);
        // drawn, nothing hangs on the back and the one in hand is not moved
        Show(p);
        yield return Step();
        GameObject back = CarriedOnBody.HeldBack(vis, each.Right);
        GameObject hand = Traverse.Create(vis).Field(each.Right ? "m_rightItemInstance" : "m_leftItemInstance").GetValue<GameObject>();
        c.Put(each.Tag + "_drawn", "back " + (back != null) + ", in hand " + (hand != null)
          + ", hand moved " + (hand != null && hand.GetComponent<HolsterBase>() != null));
        c.Expect(back == null, each.Tag + ": still hangs on the back after drawing it");
        // A drawn weapon must carry no HolsterBase, because the offset is only for the sheathed
        // copy.
        c.Expect(hand != null && hand.GetComponent<HolsterBase>() == null,
          each.Tag + ": the one in your hand was moved by the holster offset");
        Sheathe(p);
        yield return Settle();
        Offset(c, vis, Kind(c, each), each.Tag + "_sheathed_again", true);
      }

      // the shield again, with the holster positions turned off and on
      yield return Reset(p);
      yield return Equip(p, "ShieldWood");
      Sheathe(p);
      yield return Settle();
      // off first, so the same layout can be judged with and without the offset
      PilotKit.Cfg("1 - Quality of Life", Holster, false);
      yield return Step();
      Offset(c, vis, HolsterCases[0], "shield_holster_off", false);
      PilotKit.Cfg("1 - Quality of Life", Holster, true);
      yield return Step();
      Offset(c, vis, HolsterCases[0], "shield_holster_back_on", true);
      yield return PilotSoak.Vista("backorder1117_holster_shield_back", Vector3.zero, 180f, 2.6f, 0.1f, c, p.transform, 1f);
      yield return PilotSoak.Vista("backorder1117_holster_shield_side", Vector3.zero, 90f, 2.4f, 0.1f, c, p.transform, 1.1f);
      yield return Reset(p);
      PilotKit.Cfg("1 - Quality of Life", Holster, false);
    }

    /// <summary>The right setting to measure against, going by what is actually sheathed.</summary>
    private static HolsterCase Kind(TestPilot.Check c, HolsterCase each)
    {
      ItemDrop.ItemData got;
      // When the two-handed item reports as one-handed, the one-handed case's move and turn are
      // the expectation instead of its own.
      if (each.Tag == "twohanded" && Given.TryGetValue(each.Item, out got)
        && got.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon)
      {
        // two handed weapons in one hand fall back to the one-handed setting,
        // and the game hangs them and moves them like one: judge them as such
        c.Put("twohanded_kind", "Two handed weapons in one hand is on, so the " + each.Item + " hangs and moves like a one-handed weapon");
        return HolsterCases[1];
      }
      return each;
    }

    /// <summary>How far one sheathed kind actually sits away from where the game leaves it.</summary>
    private static void Offset(TestPilot.Check c, VisEquipment vis, HolsterCase each, string tag, bool on)
    {
      GameObject go = CarriedOnBody.HeldBack(vis, each.Right);
      if (!c.Expect(go != null, tag + ": nothing hangs on the back")) return;
      int hash = Traverse.Create(vis).Field(each.Right ? "m_currentRightBackItemHash" : "m_currentLeftBackItemHash").GetValue<int>();
      GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
      c.Put(tag + "_what", go.name + " under " + (go.transform.parent != null ? go.transform.parent.name : "nothing")
        + ", back slot holds " + (prefab != null ? prefab.name : hash.ToString()));
      HolsterBase holster = go.GetComponent<HolsterBase>();
      CarriedMoved moved = go.GetComponent<CarriedMoved>();
      Transform parent = go.transform.parent;
      if (!c.Expect(holster != null && parent != null, tag + ": the holster offset never touched it")) return;
      // the game's own spot: where the parent leaves it until the offset is laid,
      // whatever its local transform is at that moment
      Vector3 at = parent.TransformPoint(holster.Position);
      Vector3 move = go.transform.position - at;
      Vector3 move2 = on ? each.Move : Vector3.zero;
      float tilt = Quaternion.Angle(go.transform.localRotation, holster.Rotation);
      float tilt2 = on ? each.Turn : 0f;
      Vector3 alongParent = parent.InverseTransformDirection(move);
      // When either the measured move or the wanted move is zero, the direction check is set to
      // pass, since no direction can be compared.
      float along2 = move2.sqrMagnitude > 0f && alongParent.sqrMagnitude > 0f
        ? Vector3.Dot(alongParent.normalized, move2.normalized) : 1f;
      c.Put(tag, "moved " + PilotKit.F(move.magnitude * 100f) + " cm, wanted " + PilotKit.F(move2.magnitude * 100f)
        + " cm, along the setting " + PilotKit.F(along2) + ", turned " + PilotKit.F(tilt) + " degrees, wanted "
        + PilotKit.F(tilt2) + ", joint scale " + PilotKit.F(parent.lossyScale.x)
        + ", carried " + (moved != null && moved.Moved));
      c.Expect(moved == null || !moved.Moved, tag + ": Carried weapons on the body moved it although it is off");
      // The distance from the game's spot must match the setting within 1 cm. With the offset
      // turned off, the wanted distance is zero.
      c.Expect(Mathf.Abs(move.magnitude - move2.magnitude) < 0.010f,
        tag + ": sits " + PilotKit.F(move.magnitude * 100f) + " cm from the game's spot, the setting asks for "
        + PilotKit.F(move2.magnitude * 100f) + " cm");
      c.Expect(along2 > 0.98f, tag + ": moved the wrong way for the setting");
      c.Expect(Mathf.Abs(tilt - tilt2) < 1f,
        tag + ": turned " + PilotKit.F(tilt) + " degrees, the setting asks for " + PilotKit.F(tilt2));
    }
  }
}
