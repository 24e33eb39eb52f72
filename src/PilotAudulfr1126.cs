/*
 * Runs an in-game test suite, registered under the key in S, that raises the toll boss from a
 * stone on a freshly paved road and checks its pieces in a fixed order. Suite is a coroutine that
 * hands each check to t.Run in turn. Shared static fields carry results forward: Road sets _stone
 * and _road, Pay or Console finds _boss, and the boss checks read both. Was, Other and _keySet
 * remember every setting the run changes so that Grip and Tidy can put it back. Two Harmony
 * prefixes record boss sword hits and sword power casts, but only while _watched or _counting is
 * set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
  // Pilot block for Audulfr1126. Covers the toll switches, the Tollsteinn
  // and its road, the paid call and the refunded one, his look and his
  // stages, the road charge, Úlfbrandr's swing, the sure falls of Gullsproti
  // and Úlfbrandr, Úlfbrandr's powers in the hand and on a stand, the stance
  // key, the back and the spear thrust. Writes suite "audulfr1126".
  [HarmonyPatch]
  static class PilotAudulfr1126
  {
    /// <summary>
    /// Suite key, used for the TestPilot.Suites entry, for every t.Run name and for the folder the
    /// shots are written into.
    /// </summary>
    private const string S = "audulfr1126";
    /// <summary>
    /// Global key the stone waits for; Pay sets it only when it is missing, and _keySet lets Tidy
    /// remove only a key that the test added.
    /// </summary>
    private const string Unlock = "defeated_bonemass";
    private const float RoadLength = 26f;
    /// <summary>
    /// Config entry names; the "6 - World" section is written inline, while the Combat and Life
    /// section names are joined with an entry name by '|' to form the keys of Other.
    /// </summary>
    private const string Chest = "Boss loot in a chest";
    private const string Combat = "4 - Combat";
    private const string Life = "1 - Quality of Life";
    private const string StanceSwitch = "Weapon stances";
    private const string TwoInOne = "Two handed weapons in one hand";
    private const string CarriedOn = "Carried weapons on the body";
    /// <summary>
    /// Key that Grip binds the stance shortcut to for the run, and that Press feeds to
    /// Shortcuts.TestDown.
    /// </summary>
    private const KeyCode StanceKey = KeyCode.Keypad6;

    /// <summary>
    /// While true, Counted tallies Úlfbrandr casts into Fired; Powers sets and clears it around the
    /// firing and the wait after it.
    /// </summary>
    private static bool _counting;
    /// <summary>
    /// Character whose hits on the local player Struck records; Sword sets it only for the length
    /// of one swing attempt.
    /// </summary>
    private static Character _watched;
    private static int _swingHits;
    /// <summary>
    /// Damage of the last recorded hit, overwritten on each hit rather than summed.
    /// </summary>
    private static HitData.DamageTypes _swingBite;
    private static float _swingStagger;
    /// <summary>
    /// The standing boss, found by Pay or Console and set back to null by Fall once he is dead.
    /// </summary>
    private static Character _boss;
    private static AudulfrToll.Stone _stone;
    /// <summary>
    /// Horizontal unit direction of the strip that Road paved; Pay measures his arrival against it
    /// and Refund writes it into the call package.
    /// </summary>
    private static Vector3 _road;
    private static bool _keySet;
    /// <summary>
    /// Coins the stone removed in Pay, worked out as the count before paying minus the count after.
    /// </summary>
    private static int _paid;

    /// <summary>
    /// World switches that Switch turns on, each with its earlier value saved in Was.
    /// </summary>
    private static readonly string[] Switches = new[]
    {
      "Audulfr stages", "Audulfr gold hail",
      "Audulfr spirit wolves", "Audulfr road charge",
    };
    /// <summary>
    /// Combat and Life settings saved by Grip under "section|name" keys and written back when Grip
    /// ends.
    /// </summary>
    private static readonly Dictionary<string, object> Other =
      new Dictionary<string, object>(StringComparer.Ordinal);
    /// <summary>
    /// Number of counted casts for each trigger name.
    /// </summary>
    private static readonly Dictionary<string, int> Fired =
      new Dictionary<string, int>(StringComparer.Ordinal);
    /// <summary>
    /// Boss kit item names; Switch only reports whether each one exists.
    /// </summary>
    private static readonly string[] Kit = new[]
    {
      "MP_Audulfr_Sceptre", "MP_Audulfr_Helm", "MP_Audulfr_Plate",
      "MP_Audulfr_Greaves", "MP_Audulfr_Cloak",
    };
    /// <summary>
    /// World settings as they were before Switch, written back by Tidy.
    /// </summary>
    private static readonly Dictionary<string, object> Was =
      new Dictionary<string, object>(StringComparer.Ordinal);

    /// <summary>
    /// Adds Suite to the table of suites, replacing any earlier entry under the same key.
    /// </summary>
    internal static void Register()
    {
      TestPilot.Suites[S] = Suite;
    }

    /// <summary>
    /// Builds OutDir/../shots/audulfr1126/audulfr1126_&lt;name&gt;.png. GetFullPath resolves the
    /// "..", and the folder is created if it does not exist yet.
    /// </summary>
    private static string ShotFile(string name)
    {
      string dir = Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..", "shots", S));
      Directory.CreateDirectory(dir);
      return Path.Combine(dir, "audulfr1126_" + name + ".png");
    }

    /// <summary>
    /// Resets the shared boss, stone and key state first, so a second run does not reuse a dead
    /// boss or a removed stone. Day and clear weather come next, so the shots are lit the same way
    /// each run.
    /// </summary>
    private static IEnumerator Suite(TestPilot t)
    {
      _boss = null;
      _stone = null;
      _keySet = false;
      PilotDev5.Day();
      if (EnvMan.instance != null) EnvMan.instance.SetForceEnvironment("Clear");
      yield return new WaitForSeconds(1.0f);

      yield return t.Run(S, "the switches are on and every part is registered", c => Switch(c));
      yield return t.Run(S, "the toll, the stages, the hail and the road charge add up", c => Sums(c));

      // With the boss off, the run ends after the switch and maths checks. Switch has changed no
      // setting in that case, so there is nothing left for Tidy to restore.
      if (!Audulfr.On) yield break;

      Player p = PilotKit.Me;
      // God mode keeps the player alive through the boss fight and the swing tests; Tidy turns it
      // off again.
      if (p != null) p.SetGodMode(true);

      yield return t.Run(S, "the Tollsteinn wants a road and finds which way it runs",
        c => Road(c), 60f);
      if (_stone != null)
      {
        yield return t.Run(S, "paying the toll takes the coins and he comes down the road",
          c => Pay(c), 90f);
      }
      // The console call is tried only when no boss was found, and that includes the case where
      // Road could not put the stone down.
      if (_boss == null)
      {
        yield return t.Run(S, "the console calls him when the stone could not",
          c => Console(c), 60f);
      }
      // The refund path needs both the stone's position and road and a boss who is already
      // standing.
      if (_boss != null && _stone != null)
      {
        yield return t.Run(S, "a toll he cannot answer comes back to the payer",
          c => Refund(c), 30f);
      }
      if (_boss != null)
      {
        yield return t.Run(S, "he stands half again a man's size in gold, wolf helm and grey cloak",
          c => Look(c), 90f);
        yield return t.Run(S, "stage two: the pack runs, coins fall, he charges down the road",
          c => StageTwo(c), 120f);
        yield return t.Run(S, "stage two: he draws Úlfbrandr, it shows its own model and a swing lands",
          c => Sword(c), 90f);
        yield return t.Run(S, "stage three: every coin comes due",
          c => StageThree(c), 90f);
        yield return t.Run(S, "he falls, pays the toll back with interest and leaves his helm and pelt",
          c => Fall(c), 90f);
      }
      // The sure drops, the powers, the stance key and the thrust are checked whether or not a
      // boss was found.
      yield return t.Run(S, "Gullsproti drops on the sure fall and carries the Jarl formula",
        c => Sceptre(c), 60f);
      yield return t.Run(S, "Úlfbrandr drops on its own sure fall, on the ground in its own model",
        c => Blade(c), 60f);
      yield return t.Run(S, "Úlfbrandr carries every Jarl power and fires each one, in the hand and on a stand",
        c => Powers(c), 90f);
      yield return t.Run(S, "the stance key takes Úlfbrandr and Gullsproti, and Úlfbrandr sits on the back",
        c => Grip(c), 90f);
      yield return t.Run(S, "Gullsproti thrusts forward at chest height",
        c => Thrust(c), 60f);
      yield return t.Run(S, "clean up", c => Tidy(c), 60f);
    }

    // the switches and the prefabs
    private static void Switch(TestPilot.Check c)
    {
      // When the boss is off, the check is skipped before any setting is touched, so Was stays
      // empty and Tidy restores nothing.
      c.Put("boss_on", Audulfr.On);
      if (!Audulfr.On)
      {
        c.Skip("Audulfr boss is off in this config; it only takes hold when the world loads, so turn it on before the run");
        return;
      }

      // Each switch's earlier value is saved before Cfg forces it on. Tidy writes back only saved
      // values that are not null.
      Was.Clear();
      foreach (string name in Switches)
      {
        Was[name] = PilotKit.CfgGet("6 - World", name);
        c.Put(name, PilotKit.Cfg("6 - World", name, true));
      }
      // Chest loot is turned off so that Fall can count the drops lying on the road; Fall also
      // accepts the case where BossChest.On is still true.
      Was[Chest] = PilotKit.CfgGet("6 - World", Chest);
      c.Put("boss_loot_in_a_chest_was", Was[Chest]);
      c.Put("boss_loot_in_a_chest", PilotKit.Cfg("6 - World", Chest, false));

      c.Put("prefab", PilotKit.Prefab("MP_Audulfr") != null);
      c.Put("stone", PilotKit.Prefab("MP_Tollsteinn") != null);
      c.Put("wolf", PilotKit.Prefab("MP_Audulfr_SpiritWolf") != null);
      c.Put("look_bundle", AudulfrLook.Ready);
      c.Put("wearing", string.Join(", ", new List<string>(Audulfr.Wearing).ToArray()));
      c.Expect(Audulfr.Ready, "Auðúlfr was not built this session");
      c.Expect(PilotKit.Prefab("MP_Audulfr") != null, "MP_Audulfr is not in ZNetScene");
      c.Expect(PilotKit.Prefab("MP_Tollsteinn") != null, "the Tollsteinn is not in ZNetScene");
      c.Expect(PilotKit.Prefab("MP_Audulfr_SpiritWolf") != null, "the spirit wolf is not in ZNetScene");

      // the parts and the drops all exist
      foreach (string item in new[]
      {
        "MP_AudulfrTrophy", "MP_AudulfrPelt",
        "MP_Legend_Gullsproti", "MP_Legend_Ulfbrandr", "MP_Audulfr_Ulfbrandr",
      })
      {
        bool has = ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(item) != null;
        c.Put("item_" + item, has);
        c.Expect(has, item + " is not in ObjectDB");
      }
      // The kit pieces are only reported; the sceptre is the one kit item that is required.
      foreach (string item in Kit) c.Put("kit_" + item,
        ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(item) != null);
      c.Expect(ObjectDB.instance.GetItemPrefab("MP_Audulfr_Sceptre") != null,
        "his sceptre is not in ObjectDB");

      // Haldor will buy the pelt he dropped
      GameObject pelt = ObjectDB.instance.GetItemPrefab("MP_AudulfrPelt");
      // The pelt's shared value must be exactly 40.
      ItemDrop drop = pelt != null ? pelt.GetComponent<ItemDrop>() : null;
      c.Expect(drop != null && drop.m_itemData.m_shared.m_value == 40,
        "Haldor will not buy the pelt");
      c.Expect(BossProfiles.ForPrefab("MP_Audulfr") != null, "he has no boss fight profile");
    }

    // the toll, the stages, the hail, the charge and the road
    private static void Sums(TestPilot.Check c)
    {
      // Pure AudulfrMath checks that need no world. The payout is the toll plus the interest: 150
      // at 50 percent is 150 + 75 = 225, and a toll of 0 gives back 0.
      c.Expect(AudulfrMath.Payout(150, 50) == 225, "a toll of 150 at 50 percent should come back as 225");
      c.Expect(AudulfrMath.Payout(0, 50) == 0, "a free call should pay back nothing");
      c.Expect(AudulfrMath.Stacks(2500) == 3, "2500 coins should be three stacks");
      // With thresholds 65 and 30, health 100 gives stage 1, 60 gives stage 2 and 25 gives stage
      // 3. With the thresholds swapped (40 and 60), 50 must still read as 1 and 35 as 3.
      c.Expect(AudulfrMath.Stage(100f, 65, 30) == 1 && AudulfrMath.Stage(60f, 65, 30) == 2
               && AudulfrMath.Stage(25f, 65, 30) == 3, "stages do not follow health");
      c.Expect(AudulfrMath.Stage(50f, 40, 60) == 1 && AudulfrMath.Stage(35f, 40, 60) == 3,
        "the third stage must never sit above the second");
      // The dry count is the number of earlier empty falls. At 3 the roll is sure even at 0.99,
      // and at 2 it is not. For an owner, 0.10 falls under the 0.2 chance but must still lose,
      // because an owner rolls at only a quarter of it.
      c.Expect(AudulfrMath.Won(0.99f, 0.2f, 3, false), "the fourth empty fall should be sure");
      c.Expect(!AudulfrMath.Won(0.99f, 0.2f, 2, false), "the third empty fall should not be sure");
      c.Expect(!AudulfrMath.Won(0.10f, 0.2f, 3, true), "an owner should roll at a quarter with no sure fall");
      // The hail grows by two coins each stage: 3, 5 and 7.
      c.Expect(AudulfrMath.Coins(1) == 3 && AudulfrMath.Coins(2) == 5 && AudulfrMath.Coins(3) == 7,
        "the hail should be three, five and seven coins");

      // the road he charges down is the road he came by
      bool[] paved = new bool[16];
      // Of 16 spokes, 4 and 12 lie opposite each other (8 apart) and form the road. Spoke 3 is a
      // lone paved sample beside it, and Axis must still answer 4.
      paved[4] = true; paved[12] = true; paved[3] = true;
      c.Expect(AudulfrMath.Axis(paved) == 4, "a road through spokes 4 and 12 was not found");
      Vector3 start = AudulfrMath.Spoke(4, 16);
      // A target 10 m out along spoke 4 and 2 m to its side must keep the charge within 1 degree
      // of the road. A target straight off to the side must turn the charge more than 45 degrees.
      Vector3 along = AudulfrMath.Along(start, Vector3.zero, start * 10f + Vector3.Cross(start, Vector3.up) * 2f);
      c.Expect(Vector3.Angle(along, start) < 1f, "a target along the road should bring the charge down the road");
      Vector3 across = AudulfrMath.Along(start, Vector3.zero, Vector3.Cross(start, Vector3.up) * 10f);
      c.Expect(Vector3.Angle(across, start) > 45f, "a target off the road should bring the charge straight at it");
      // The distance from (0,0,5) to the line from the origin toward (10,0,0) is 5.
      c.Expect(Mathf.Abs(AudulfrMath.Off(new Vector3(0f, 0f, 5f), Vector3.zero, new Vector3(10f, 0f, 0f)) - 5f) < 0.01f,
        "distance to the charge line is wrong");

      // Reports the payout for the configured toll and interest.
      c.Put("payout_default", AudulfrMath.Payout(Audulfr.TollCoins, Audulfr.InterestPercent));
    }

    // lay a strip of paved earth so the test does not depend on the ground's own state
    private static readonly Action<TerrainComp, Vector3, Vector3, TerrainOp.Settings>
      TerrainDo = SafeAccess.Call<Action<TerrainComp, Vector3, Vector3, TerrainOp.Settings>>(
        typeof(TerrainComp), "DoOperation");

    /// <summary>
    /// Paints a strip of paved ground from one point to another without changing its height.
    /// Returns the number of paint operations made, or -1 when DoOperation could not be reached.
    /// </summary>
    private static int Pave(Vector3 from, Vector3 to, float radius)
    {
      // TerrainDo is null when SafeAccess.Call could not bind DoOperation, and then nothing is
      // painted.
      if (TerrainDo == null) return -1;
      var ops = new TerrainOp.Settings();
      // Level, raise and smooth are off, so only the paint changes; the height check is off so
      // that every spot gets painted.
      ops.m_level = false; ops.m_raise = false; ops.m_smooth = false;
      ops.m_paintCleared = true; ops.m_paintHeightCheck = false;
      ops.m_paintType = TerrainModifier.PaintType.Paved;
      ops.m_paintRadius = radius;
      int hits = 0;
      // Steps go along the line one radius apart. For 26 m at radius 2 that is the points 0, 2, …,
      // 26: 14 steps, and the +0.01 keeps the step that lands exactly on the end. A zero-length
      // line paints once, at the start.
      float length = Vector3.Distance(from, to);
      for (float along = 0f; along <= length + 0.01f; along += radius)
      {
        Vector3 at = Vector3.Lerp(from, to, length > 0.01f ? along / length : 0f);
        var found = new List<Heightmap>();
        // Heightmaps are searched within 1.5 radii, so a disc that crosses a border paints both
        // sides. That is why the count can be larger than the number of steps.
        Heightmap.FindHeightmap(at, radius * 1.5f, found);
        foreach (Heightmap h in found)
        {
          TerrainComp c = h != null ? h.GetAndCreateTerrainCompiler() : null;
          // Only terrain compilers this client owns are painted.
          if (c != null && c.IsOwner()) { TerrainDo(c, at, Vector3.zero, ops); hits += 1; }
        }
      }
      return hits;
    }

    /// <summary>
    /// Sets the stone down 6 m ahead of the player at ground height, reads how much road it sees on
    /// bare ground, then paves a 26 m strip through it, across the player's facing, and reads
    /// again.
    /// </summary>
    private static IEnumerator Road(TestPilot.Check c)
    {
      Player p = PilotKit.Me;
      PilotKit.ClearBag();
      yield return PilotLegend.ClearArea(60f);

      Vector3 at = PilotKit.Ahead(6f, 0f);
      if (ZoneSystem.instance != null) at.y = ZoneSystem.instance.GetGroundHeight(at);
      var made = PilotKit.Spawn("MP_Tollsteinn", at, 1);
      yield return PilotKit.Frames(3);
      _stone = made != null ? made.GetComponent<AudulfrToll.Stone>() : null;
      if (!c.Expect(_stone != null, "the Tollsteinn could not be set down")) yield break;

      // no road yet: the samples round the stone find no road of their own
      int bare = AudulfrToll.RoadAround(at);
      c.Put("paved_samples_bare", bare);
      c.Put("hover_bare", PilotKit.Plain(_stone.GetHoverText()));

      // now pave a strip of road through it
      Vector3 way = Vector3.Cross(p.transform.forward, Vector3.up);
      // The road direction is flattened and normalised, because _road is later compared by angle
      // with flattened offsets.
      way.y = 0f; way.Normalize();
      _road = way;
      int ops = Pave(at - way * 13f, at + way * 13f, 2f);
      c.Put("paved_ops", ops);
      // Waits for the ground to be rebuilt and one more second before sampling, so the stone reads
      // the new paint.
      yield return PilotKit.GroundRebuilt();
      yield return new WaitForSeconds(1f);

      int samples = AudulfrToll.RoadAround(at);
      c.Put("paved_samples", samples);
      c.Expect(bare < 3 || samples >= 3, "the stone counted bare ground as a road");
      c.Expect(AudulfrToll.OnRoad(at), "the stone does not see the road paved through it");

      // the road it read was under it, so the spokes around it line with that road
      Vector3 axis = AudulfrToll.Axis(at, _stone.transform.forward);
      // A road has no heading, so the smaller angle to either direction is taken; the axis must
      // lie within 25 degrees of the paved strip.
      float off = Mathf.Min(Vector3.Angle(axis, way), Vector3.Angle(axis, -way));
      c.Put("axis_off_degrees", PilotKit.F(off));
      c.Expect(off < 25f, "the stone read the road " + PilotKit.F(off) + " degrees off");
    }

    /// <summary>
    /// Pays the toll at the stone and waits for the boss. It then checks where he arrived and what
    /// his ZDO remembers about the toll and the stone.
    /// </summary>
    private static IEnumerator Pay(TestPilot.Check c)
    {
      Player p = PilotKit.Me;

      // the key the stone waits for is set for the test and taken off at the end
      if (ZoneSystem.instance != null && !ZoneSystem.instance.GetGlobalKey(Unlock))
      {
        ZoneSystem.instance.SetGlobalKey(Unlock);
        _keySet = true;
        yield return new WaitForSeconds(1f);
      }
      c.Put("bonemass_set_for_the_test", _keySet);

      int toll = Audulfr.TollCoins;
      // Gives 17 coins more than the toll, so a stone that took every coin would not match the
      // toll.
      PilotKit.Give("Coins", toll + 17, 1);
      yield return PilotKit.Frames(2);
      int before = PilotKit.CountOf("Coins");

      // Interact is called as a normal use, the way a key press would make it.
      bool took = _stone.Interact(p, false, false);
      yield return PilotKit.Frames(3);
      int after = PilotKit.CountOf("Coins");
      _paid = before - after;

      c.Put("coins_before", before);
      c.Put("coins_after", after);
      c.Expect(took, "the stone did not take the use key");
      c.Expect(_paid == toll, "the toll took " + _paid + " coins, not " + toll);

      // he comes down the road the stone stands by
      Vector3 home = _stone.transform.position;
      // Polls every half second for up to 30 s, looking within ArriveFrom + 40 m of the stone.
      for (float waited = 0f; waited < 30f && _boss == null; waited += 0.5f)
      {
        yield return new WaitForSeconds(0.5f);
        _boss = PilotLegend.FindNear("MP_Audulfr", home, Audulfr.ArriveFrom + 40f);
      }
      if (!c.Expect(_boss != null, "he never came down the road")) yield break;
      // The arrival offset is flattened; within 2 m of the stone its angle means little, so either
      // a short distance or an angle under 30 degrees to the road passes.
      Vector3 at = _boss.transform.position - home;
      at.y = 0f;
      float off = Mathf.Min(Vector3.Angle(at, _road), Vector3.Angle(at, -_road));
      c.Put("arrived_metres", PilotKit.F(at.magnitude));
      c.Put("arrived_off_road_degrees", PilotKit.F(off));
      c.Expect(at.magnitude < 2f || off < 30f, "he did not come along the road");

      ZNetView view = _boss.GetComponent<ZNetView>();
      ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
      if (zdo != null)
      {
        c.Put("zdo_toll", zdo.GetInt("MP_AudulfrToll", 0));
        c.Put("zdo_road", zdo.GetVec3("MP_AudulfrRoad", Vector3.zero).ToString("F2"));
        c.Put("raised_key", zdo.GetBool("MP_BossRaised", false));
        c.Expect(zdo.GetInt("MP_AudulfrToll", 0) == toll, "he does not remember the toll he came for");
        c.Expect(zdo.GetBool("MP_BossRaised", false), "he was not marked as raised by his stone");
      }
    }

    // a second call while he stands is not answered, and its toll goes back
    // to the payer
    private static IEnumerator Refund(TestPilot.Check c)
    {
      // Sends the stone's call straight to AudulfrToll.Answer while a boss already stands, then
      // expects no second boss and the full toll returned to the pack.
      int toll = Audulfr.TollCoins;
      int before = PilotKit.CountOf("Coins");
      // LastBack is zeroed so that the value read afterwards comes from this call alone.
      AudulfrToll.LastBack = 0;

      // The package holds position, road and toll in that order, and SetPos(0) rewinds it so
      // Answer reads from the start.
      var package = new ZPackage();
      package.Write(_stone.transform.position);
      package.Write(_road);
      package.Write(toll);
      package.SetPos(0);
      bool came = AudulfrToll.Answer(ZNet.GetUID(), package);
      yield return PilotKit.Frames(3);

      int after = PilotKit.CountOf("Coins");
      int standing = 0;
      // Counts every living character that Audulfr.Is accepts, which catches a second boss
      // wherever it spawned.
      foreach (Character ch in Character.GetAllCharacters())
      {
        if (ch != null && !ch.IsDead() && Audulfr.Is(ch)) standing += 1;
      }
      c.Put("second_came", came);
      c.Put("coins_before", before);
      c.Put("coins_after", after);
      c.Put("given_back", AudulfrToll.LastBack);
      c.Put("standing", standing);
      c.Expect(!came, "a second Auðúlfr answered while the first one stands");
      c.Expect(standing == 1, standing + " Auðúlfr stand on the road, not one");
      c.Expect(AudulfrToll.LastBack == toll, "the stone gave back " + AudulfrToll.LastBack + " coins, not " + toll);
      c.Expect(after - before == toll, "the pack got " + (after - before) + " coins back, not " + toll);
    }

    /// <summary>
    /// Calls the boss through the summon command and polls for up to 20 s for him within 60 m of
    /// the player.
    /// </summary>
    private static IEnumerator Console(TestPilot.Check c)
    {
      var said = Audulfr.Summon();
      foreach (string line in said) c.Put("said", line);
      Player p = PilotKit.Me;
      for (float waited = 0f; waited < 20f && _boss == null; waited += 0.5f)
      {
        yield return new WaitForSeconds(0.5f);
        _boss = PilotLegend.FindNear("MP_Audulfr", p.transform.position, 60f);
      }
      c.Expect(_boss != null, "the console could not call him either");
    }

    // size, model and the marks on him
    private static IEnumerator Look(TestPilot.Check c)
    {
      // Waits 3 s before reading his size, equipment and renderers.
      yield return new WaitForSeconds(3f);
      if (_boss == null) yield break;
      c.Put("scale", PilotKit.F(_boss.transform.localScale.x));
      c.Put("health", Mathf.RoundToInt(_boss.GetMaxHealth()));
      c.Put("name", _boss.m_name);
      // Scale must match Audulfr.BodyScale to within 0.01.
      c.Expect(Mathf.Abs(_boss.transform.localScale.x - Audulfr.BodyScale) < 0.01f,
        "he does not stand at his set size");
      c.Expect(_boss.IsBoss(), "he does not count as a boss");
      c.Expect(VikingBody.IsViking(_boss), "he is not on the player rig");
      ZNetView view = _boss.GetComponent<ZNetView>();
      ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
      if (zdo != null)
      {
        // Equipment slots in the ZDO hold stable hashes of item names, so each slot is compared
        // with the hash of the expected piece.
        c.Put("helmet", zdo.GetInt(ZDOVars.s_helmetItem, 0)
                        == StringExtensionMethods.GetStableHashCode("MP_Audulfr_Helm"));
        c.Put("chest", zdo.GetInt(ZDOVars.s_chestItem, 0)
                       == StringExtensionMethods.GetStableHashCode("MP_Audulfr_Plate"));
        c.Put("legs", zdo.GetInt(ZDOVars.s_legItem, 0)
                      == StringExtensionMethods.GetStableHashCode("MP_Audulfr_Greaves"));
        c.Put("cloak", zdo.GetInt(ZDOVars.s_shoulderItem, 0)
                       == StringExtensionMethods.GetStableHashCode("MP_Audulfr_Cloak"));
        c.Put("beard", zdo.GetInt(ZDOVars.s_beardItem, 0) != 0);
        c.Put("groomed", zdo.GetBool("MP_AudulfrGroomed", false));
        // with his own bundle in the build the game's armour is not checked,
        // because his own model stands in for it
        if (!AudulfrLook.Ready)
        {
          c.Expect(zdo.GetInt(ZDOVars.s_chestItem, 0)
                   == StringExtensionMethods.GetStableHashCode("MP_Audulfr_Plate"), "he is not wearing his gold plate");
          c.Expect(zdo.GetInt(ZDOVars.s_beardItem, 0) != 0, "his beard is missing under the wolf helm");
        }
      }
      // the gold is on the body too, not only in his hands
      int tinted = 0;
      // Counts active non-particle renderers whose shared material name ends in "_Legend".
      foreach (Renderer r in _boss.GetComponentsInChildren<Renderer>(false))
      {
        if (r == null || r is ParticleSystemRenderer || r.sharedMaterial == null) continue;
        if (r.sharedMaterial.name.EndsWith("_Legend", StringComparison.Ordinal)) tinted += 1;
      }
      c.Put("tinted_renderers", tinted);
      c.Put("ulfbrandr_before_stage_two", Carried(_boss as Humanoid, "MP_Audulfr_Ulfbrandr") != null);
      // Úlfbrandr must not be in his inventory before stage two; Sword later expects it from stage
      // two on.
      c.Expect(Carried(_boss as Humanoid, "MP_Audulfr_Ulfbrandr") == null,
        "he carries Úlfbrandr before his second stage");

      // Front and side shots at 0 and 90 degrees around him.
      yield return PilotSoak.Vista("audulfr_front", Vector3.zero, 0f, 6.5f, 0.6f,
        c, _boss.transform, 2.2f, ShotFile("front"));
      yield return PilotSoak.Vista("audulfr_side", Vector3.zero, 90f, 6.5f, 0.6f,
        c, _boss.transform, 2.2f, ShotFile("side"));
    }

    // second stage on him: the pack, the hail and the road charge
    private static IEnumerator StageTwo(TestPilot.Check c)
    {
      // Takes the boss to 60 percent health and expects stage two, the wolves, a five-coin hail
      // and a charge of more than 4 m.
      AudulfrPowers powers = _boss != null ? _boss.GetComponent<AudulfrPowers>() : null;
      if (!c.Expect(powers != null, "he has no powers")) yield break;
      ZNetView view = _boss.GetComponent<ZNetView>();
      // When another peer owns the boss, ownership is claimed and one second is allowed for it to
      // pass before his health is set.
      if (view != null && view.IsValid() && !view.IsOwner())
      {
        view.ClaimOwnership();
        yield return new WaitForSeconds(1f);
      }
      _boss.SetHealth(_boss.GetMaxHealth() * 0.6f);
      float waited = 0f;
      // Polls the stage for up to 10 s in half-second steps.
      while (waited < 10f && powers.Phase() < 2) { yield return new WaitForSeconds(0.5f); waited += 0.5f; }
      c.Put("phase", powers.Phase());
      c.Expect(powers.Phase() == 2, "he did not step into his second stage at 60 percent");

      yield return new WaitForSeconds(2f);
      int kin = powers.Kin().Count;
      c.Put("wolves", kin);
      c.Put("wolves_called", powers.Called);
      c.Expect(powers.Called > 0, "no spirit wolves answered his howl");

      // the hail of the second stage
      int coins = powers.CallHail(2);
      c.Put("hail_coins", coins);
      c.Expect(coins == AudulfrMath.Coins(2), "the second stage hail was not five coins");

      // the charge reads the road and runs down it
      yield return new WaitForSeconds(2.65f);
      Vector3 target = PilotKit.Me.transform.position;
      // Aims the charge at the player's position and then waits for up to 6 s while InCharge
      // holds; travel is measured on the ground plane only.
      bool aimed = powers.Aim(target);
      c.Put("charge_aimed", aimed);
      c.Put("charge_down_the_road", powers.LastAlongRoad);
      Vector3 before = _boss.transform.position;
      waited = 0f;
      while (waited < 6f && aimed && powers.InCharge)
      {
        yield return new WaitForSeconds(0.25f);
        waited += 0.25f;
      }
      float travelled = Utils.DistanceXZ(before, _boss.transform.position);
      c.Put("charge_metres", PilotKit.F(travelled));
      c.Put("charges", powers.Charges);
      c.Expect(aimed, "the road charge would not start");
      c.Expect(travelled > 4f, "he did not charge, he moved " + PilotKit.F(travelled) + " m");

      yield return PilotSoak.Vista("audulfr_stage_two", Vector3.zero, 35f, 9f, 2f,
        c, _boss.transform, 2.0f, ShotFile("stage_two"));
    }

    // counts the hits Úlfbrandr lands on the player while he is watched, and
    // empties them so the player takes nothing
    [HarmonyPrefix, HarmonyPatch(typeof(Character), "Damage")]
    private static void Struck(Character __instance, HitData hit)
    {
      // Harmony prefix on Character.Damage. It acts only on hits against the local player whose
      // attacker is _watched and whose current weapon drops as MP_Audulfr_Ulfbrandr.
      if (TestPilot.Instance == null || _watched == null || hit == null) return;
      if (__instance != PilotKit.Me || hit.GetAttacker() != _watched) return;
      var human = _watched as Humanoid;
      ItemDrop.ItemData weapon = human != null ? human.GetCurrentWeapon() : null;
      if (weapon == null || weapon.m_dropPrefab == null
          || weapon.m_dropPrefab.name != "MP_Audulfr_Ulfbrandr") return;
      // Records the hit, then zeroes damage, push, stagger and status effect on the same HitData
      // that Damage goes on to apply, so the god-mode player is neither hurt nor moved.
      _swingHits += 1;
      _swingBite = hit.m_damage;
      _swingStagger = hit.m_staggerMultiplier;
      hit.m_damage = new HitData.DamageTypes();
      hit.m_pushForce = 0f;
      hit.m_staggerMultiplier = 0f;
      hit.m_statusEffectHash = 0;
    }

    // what a character carries of one prefab, or nothing
    private static ItemDrop.ItemData Carried(Humanoid human, string prefab)
    {
      // Returns the first inventory item whose drop prefab has the given name, or null when there
      // is no humanoid, no inventory or no match.
      Inventory inv = human != null ? human.GetInventory() : null;
      if (inv == null) return null;
      foreach (ItemDrop.ItemData item in inv.GetAllItems())
      {
        if (item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == prefab) return item;
      }
      return null;
    }

    // stands the player in front of the boss facing him, at a set range
    private static void Square(Player p, Character boss, float gap)
    {
      // Places the player gap metres along the boss's forward, lifted to the ground if below it,
      // and turns both to face each other.
      Vector3 at = boss.transform.position + boss.transform.forward * gap;
      if (ZoneSystem.instance != null)
        at.y = Mathf.Max(at.y, ZoneSystem.instance.GetGroundHeight(at));
      p.transform.position = at;
      PilotDev5.Face(p, boss.transform.position);
      Vector3 facing = at - boss.transform.position;
      facing.y = 0f;
      // LookRotation is skipped when the two stand closer than 0.1 m, where the flattened
      // direction is too short to use.
      if (facing.sqrMagnitude > 0.01f) boss.transform.rotation = Quaternion.LookRotation(facing);
      Rigidbody body = boss.GetComponent<Rigidbody>();
      // The boss's rigidbody velocity is zeroed so he does not slide out of range before the
      // swing.
      if (body != null) body.velocity = Vector3.zero;
    }

    // Ulfbrandr drawn, shown, and swung at a player who stands still
    private static IEnumerator Sword(TestPilot.Check c)
    {
      // Checks Úlfbrandr's stats against the stage's thrust, shows it in his hand, then makes him
      // swing at a player standing 2 m away until a hit lands.
      AudulfrPowers powers = _boss != null ? _boss.GetComponent<AudulfrPowers>() : null;
      var human = _boss as Humanoid;
      if (!c.Expect(powers != null && human != null, "he has no powers")) yield break;
      // a charge still running is waited out first
      float waited = 0f;
      // A running charge is waited out for up to 3 s first.
      while (waited < 3f && powers.InCharge) { yield return new WaitForSeconds(0.25f); waited += 0.25f; }

      ItemDrop.ItemData blade = Carried(human, "MP_Audulfr_Ulfbrandr");
      ItemDrop.ItemData sceptre = Carried(human, "MP_Audulfr_Sceptre");
      c.Put("phase", powers.Phase());
      c.Put("carries_ulfbrandr", blade != null);
      if (!c.Expect(blade != null, "from his second stage he does not carry Úlfbrandr")) yield break;

      ItemDrop.ItemData.SharedData shared = blade.m_shared;
      // The expected total is nine tenths of AudulfrMath.Hit at factor 1.15 for the current stage,
      // within 1 point. If that thrust were 100, the blade should total 90.
      float would = AudulfrMath.Hit(Audulfr.Hit, 1.15f, powers.Phase());
      c.Put("sword_slash", PilotKit.F(shared.m_damages.m_slash));
      c.Put("sword_spirit", PilotKit.F(shared.m_damages.m_spirit));
      c.Put("sword_reach", PilotKit.F(shared.m_attack.m_attackRange));
      c.Put("sword_ai_reach", PilotKit.F(shared.m_aiAttackRange));
      c.Put("sword_stagger", PilotKit.F(shared.m_attack.m_staggerMultiplier));
      c.Put("sword_animation", shared.m_attack.m_attackAnimation);
      // a slash for nine tenths of the stage's own thrust, with a little spirit
      c.Expect(Mathf.Abs((shared.m_damages.GetTotalDamage() - would * 0.9f)) < 1f,
        "Úlfbrandr lands " + PilotKit.F(shared.m_damages.GetTotalDamage())
        + ", not nine tenths of a " + PilotKit.F(would) + " thrust");
      c.Expect(shared.m_damages.m_slash > shared.m_damages.m_spirit && shared.m_damages.m_spirit > 0f,
        "Úlfbrandr is not a slash with a little spirit");
      c.Expect(shared.m_attack.m_staggerMultiplier >= 2.5f, "Úlfbrandr does not stagger");
      if (sceptre != null)
      {
        c.Put("sceptre_ai_reach", PilotKit.F(sceptre.m_shared.m_aiAttackRange));
        c.Put("sceptre_keeps_past", PilotKit.F(sceptre.m_shared.m_aiAttackRangeMin));
        // The sceptre's AI range must reach past the sword's, and its minimum must sit above 0 but
        // inside the sword's reach.
        c.Expect(sceptre.m_shared.m_aiAttackRangeMin > 0f
                 && sceptre.m_shared.m_aiAttackRangeMin < shared.m_aiAttackRange
                 && sceptre.m_shared.m_aiAttackRange > shared.m_aiAttackRange,
          "the sceptre does not keep to reach while the sword takes the close fight");
      }

      // the brain stands down while the swing is taken
      MonsterAI ai = _boss.GetComponent<MonsterAI>();
      // The AI's enabled state is saved before it is turned off, and it is put back after the
      // swing checks.
      bool thinking = ai != null && ai.enabled;
      if (ai != null) ai.enabled = false;
      Player p = PilotKit.Me;

      // a swing already under way is waited out, then the draw is made
      // deliberately and then shown
      waited = 0f;
      while (waited < 3f && human.InAttack()) { yield return new WaitForSeconds(0.25f); waited += 0.25f; }
      human.EquipItem(blade, false);
      yield return new WaitForSeconds(1.5f);
      ZNetView view = _boss.GetComponent<ZNetView>();
      ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
      c.Put("in_hand", human.GetCurrentWeapon() == blade);
      // The right-hand slot in the ZDO must hold the hash of the sword's name, which is what other
      // clients see.
      c.Put("shown_in_hand", zdo != null && zdo.GetInt(ZDOVars.s_rightItem, 0)
                              == StringExtensionMethods.GetStableHashCode("MP_Audulfr_Ulfbrandr"));
      c.Expect(human.GetCurrentWeapon() == blade, "he would not take Úlfbrandr in hand");

      // the sword is its own model now, and while it is in hand the game's
      // greatsword shape must not be drawn over the top of it
      Transform bundled = AudulfrLook.Drawn(_boss.gameObject);
      c.Put("look_bundle", AudulfrLook.Ready);
      c.Put("own_model_in_hand", bundled != null);
      if (AudulfrLook.Ready)
      {
        int own = 0, striking = 0;
        if (c.Expect(bundled != null, "his hand does not hold the sword's own model"))
        {
          foreach (Renderer r in bundled.GetComponentsInChildren<Renderer>(false))
          {
            if (r != null && r.enabled && !r.forceRenderingOff) own += 1;
          }
          // and nothing else in the hand may show beside it
          foreach (Renderer r in bundled.parent.GetComponentsInChildren<Renderer>(false))
          {
            if (r == null || r.transform.IsChildOf(bundled)) continue;
            if (!r.enabled || r.forceRenderingOff) continue;
            if (r is ParticleSystemRenderer) continue;
            striking += 1;
            c.Note("stand-in part still showing: " + r.gameObject.name);
          }
        }
        c.Put("own_renderers", own);
        c.Put("stand_in_renderers", striking);
        c.Expect(own > 0, "the sword's own model is in his hand but draws nothing");
        c.Expect(striking == 0, striking + " part(s) of the stand-in greatsword still show in his hand");
      }
      else
      {
        c.Note("no Audulfr bundle in this build, so he swings the gold tinted stand-in");
      }

      // The record is cleared before the swings, so only hits from these attempts count.
      _swingHits = 0;
      _swingBite = new HitData.DamageTypes();
      _swingStagger = 0f;
      bool started = false;
      // Up to three attempts, stopping at the first hit. Each one squares the pair at 2 m, watches
      // only during the attack, and keeps any successful StartAttack through |=.
      for (int tries = 0; tries < 3 && _swingHits == 0; tries += 1)
      {
        Square(p, _boss, 2f);
        yield return new WaitForSeconds(0.3f);
        _watched = _boss;
        started |= human.StartAttack(p, false);
        if (tries == 0)
        {
          // On the first attempt only, a shot is taken 0.45 s into the swing.
          yield return new WaitForSeconds(0.45f);
          yield return PilotSoak.Vista("audulfr_ulfbrandr_swing", Vector3.zero, 70f, 7f, 1.2f,
            c, _boss.transform, 2f, ShotFile("ulfbrandr_swing"));
        }
        waited = 0f;
        // Waits at least 0.5 s and at most 3.5 s, ending early once he is out of the attack.
        while (waited < 3.5f && (human.InAttack() || waited < 0.5f)) { yield return new WaitForSeconds(0.25f); waited += 0.25f; }
        _watched = null;
      }
      c.Put("swing_started", started);
      c.Put("swing_hits", _swingHits);
      c.Put("swing_slash", PilotKit.F(_swingBite.m_slash));
      c.Put("swing_spirit", PilotKit.F(_swingBite.m_spirit));
      c.Put("swing_stagger", PilotKit.F(_swingStagger));
      c.Expect(started, "he would not swing Úlfbrandr");
      c.Expect(_swingHits > 0, "a swing of Úlfbrandr from 2 m did not hit");

      if (ai != null) ai.enabled = thinking;
      yield return PilotSoak.Vista("audulfr_ulfbrandr", Vector3.zero, 30f, 6.5f, 0.6f,
        c, _boss.transform, 2.2f, ShotFile("ulfbrandr"));
    }

    /// <summary>
    /// Takes the boss to 25 percent health and expects stage three and another call of the pack.
    /// The hail count is only reported.
    /// </summary>
    private static IEnumerator StageThree(TestPilot.Check c)
    {
      AudulfrPowers powers = _boss != null ? _boss.GetComponent<AudulfrPowers>() : null;
      if (powers == null) yield break;
      // The call count is taken before the drop in health, so only wolves called at stage three
      // count.
      int calledBefore = powers.Called;
      _boss.SetHealth(_boss.GetMaxHealth() * 0.25f);
      for (float waited = 0f; waited < 10f && powers.Phase() < 3; waited += 0.5f)
        yield return new WaitForSeconds(0.5f);
      c.Put("phase", powers.Phase());
      c.Expect(powers.Phase() == 3, "he did not step into his third stage at 25 percent");
      yield return new WaitForSeconds(2f);
      c.Put("wolves_called_now", powers.Called - calledBefore);
      c.Expect(powers.Called > calledBefore, "the pack did not run again at the third stage");
      c.Put("hail_coins", powers.CallHail(3));
    }

    // he falls: watches the road for his own drops
    private static IEnumerator Fall(TestPilot.Check c)
    {
      // Kills the boss and counts the coins, helms and pelts that land within 15 m of where he
      // stood. It also checks what the two legendary rolls decided.
      if (_boss == null) yield break;
      Vector3 at = _boss.transform.position;

      int toll = 0;
      ZNetView view = _boss.GetComponent<ZNetView>();
      // The toll is read from his ZDO while he is still alive; the expected payout follows from it
      // and the interest.
      if (view != null && view.IsValid()) toll = view.GetZDO().GetInt("MP_AudulfrToll", 0);
      int payout = AudulfrMath.Payout(toll, Audulfr.InterestPercent);
      c.Put("toll", toll);
      c.Put("payout_expected", payout);

      // A 1,000,000-point player hit, then up to 10 s for him to die and 3 s more for the drops.
      _boss.Damage(PilotKit.Hit(PilotKit.Me, 0f, 1000000f, HitData.HitType.PlayerHit));
      for (float waited = 0f; waited < 10f && _boss != null && !_boss.IsDead(); waited += 0.5f)
        yield return new WaitForSeconds(0.5f);
      yield return new WaitForSeconds(3f);

      int coins = 0, trophies = 0, pelts = 0;
      foreach (ItemDrop drop in PilotKit.Near<ItemDrop>(at, 15f))
      {
        // The prefab name is taken from the item data, or from the object's name when the item
        // data has no drop prefab; coins add up their stack sizes.
        string prefab = drop != null && drop.m_itemData != null && drop.m_itemData.m_dropPrefab != null
                        ? drop.m_itemData.m_dropPrefab.name : Utils.GetPrefabName(drop.gameObject);
        if (prefab == "Coins") coins += drop.m_itemData.m_stack;
        else if (prefab == "MP_AudulfrTrophy") trophies += 1;
        else if (prefab == "MP_AudulfrPelt") pelts += 1;
      }
      c.Put("coins_on_the_road", coins);
      c.Put("last_paid", AudulfrPrize.LastPaid);
      c.Put("trophies", trophies);
      c.Put("pelts", pelts);
      c.Put("last_roll", AudulfrPrize.LastRoll);
      c.Put("last_sword_roll", AudulfrPrize.LastSword);
      c.Expect(AudulfrPrize.LastPaid == payout,
        "he paid back " + AudulfrPrize.LastPaid + ", not " + payout);
      // With chest loot on, the drops are not on the road, so only the roll records are checked.
      c.Expect(BossChest.On || coins >= payout, "the coins on the road are " + coins + ", not " + payout);
      c.Expect(BossChest.On || trophies >= 1, "his wolf helm did not drop");
      c.Expect(BossChest.On || pelts >= 1, "no Gráfeldr pelt dropped");
      // "kept" and the prefab name are the two outcomes that show a roll was made.
      c.Expect(AudulfrPrize.LastRoll == "kept" || AudulfrPrize.LastRoll == "MP_Legend_Gullsproti",
        "nobody rolled for Gullsproti: " + AudulfrPrize.LastRoll);
      c.Expect(AudulfrPrize.LastSword == "kept" || AudulfrPrize.LastSword == "MP_Legend_Ulfbrandr",
        "nobody rolled for Úlfbrandr: " + AudulfrPrize.LastSword);

      yield return PilotSoak.Vista("audulfr_fallen", at, 20f, 5f, 2.5f,
        c, null, 0.5f, ShotFile("fallen"));
      _boss = null;
    }

    // the sure spear drop, on the road
    private static IEnumerator Sceptre(TestPilot.Check c)
    {
      // Forces a sure Gullsproti roll and looks for it on the ground. It then checks its tooltip
      // and that it can be held, and puts the player's drop counters back afterwards.
      Player p = PilotKit.Me;
      PilotKit.ClearBag();
      if (!Audulfr.On) { c.Skip("Audulfr boss is off"); yield break; }

      string dryWas;
      // The player's two Gullsproti counters are saved first; a counter that was missing stays as
      // Forget leaves it when the check ends.
      if (!p.m_customData.TryGetValue("MP_audulfr_dry", out dryWas)) dryWas = null;
      string gotWas;
      if (!p.m_customData.TryGetValue("MP_audulfr_got", out gotWas)) gotWas = null;

      AudulfrPrize.Forget(p);
      // Three earlier empty falls make this roll the fourth, which Sums showed is sure.
      AudulfrPrize.SetDry(p, 3);
      Vector3 at = PilotKit.Ahead(3f, 0f);
      // A new ZDOID each run, with a random id, is used for the roll.
      string roll = AudulfrPrize.Roll(new ZDOID(424242, (uint)UnityEngine.Random.Range(1, 1000000)), at);
      c.Put("sure_roll", roll);
      c.Expect(roll == "MP_Legend_Gullsproti", "the fourth fall did not give Gullsproti: " + roll);
      yield return new WaitForSeconds(1.5f);

      ItemDrop found = null;
      // Searches within 6 m of the roll spot and removes the spear once it is found.
      foreach (ItemDrop drop in PilotKit.Near<ItemDrop>(at, 6f))
      {
        if (drop != null && drop.m_itemData != null && drop.m_itemData.m_dropPrefab != null
            && drop.m_itemData.m_dropPrefab.name == "MP_Legend_Gullsproti") found = drop;
      }
      c.Expect(found != null, "Gullsproti is not lying on the road");
      if (found != null) PilotKit.Remove(found.gameObject);

      ItemDrop.ItemData item = PilotKit.Give("MP_Legend_Gullsproti", 1, 1);
      Legend legend = item != null ? SupporterLegendaries.Of(item) : null;
      c.Expect(legend != null, "Gullsproti is not a legendary in this game");
      if (item != null)
      {
        string tip = PilotKit.Plain(PilotKit.Tooltip(item));
        c.Put("tooltip", tip);
        // the Jarl formula rides on the spear
        foreach (string power in new[] { "Toll Coin", "Counting Coins", "Gold Hail",
                                         "Gold-Road Pack", "Toll-Free Road" })
          c.Put("shows_" + power, tip.Contains(power));
        p.EquipItem(item, true);
        yield return new WaitForSeconds(1f);
        c.Put("held", p.GetCurrentWeapon() == item);
        p.UnequipItem(item, true);
      }

      AudulfrPrize.Forget(p);
      if (dryWas != null) p.m_customData["MP_audulfr_dry"] = dryWas;
      if (gotWas != null) p.m_customData["MP_audulfr_got"] = gotWas;
      PilotKit.ClearBag();
    }

    // the sure Ulfbrandr drop, lying on the road in its own model
    private static IEnumerator Blade(TestPilot.Check c)
    {
      // Forces a sure Úlfbrandr roll and checks that it leaves the Gullsproti counter alone and
      // marks the player. The sword must lie on the ground in its own model.
      Player p = PilotKit.Me;
      PilotKit.ClearBag();
      if (!Audulfr.On) { c.Skip("Audulfr boss is off"); yield break; }

      // All four counters are saved by Keep and written back by Give at the end.
      Dictionary<string, string> kept = Keep(p);
      AudulfrPrize.Forget(p);
      AudulfrPrize.SetDry(p, "MP_audulfr_sword_dry", 3);
      Vector3 at = PilotKit.Ahead(3f, 0f);
      AudulfrPrize.Roll(new ZDOID(434343, (uint)UnityEngine.Random.Range(1, 1000000)), at);
      c.Put("sure_sword_roll", AudulfrPrize.LastSword);
      c.Put("sceptre_roll_beside_it", AudulfrPrize.LastRoll);
      c.Expect(AudulfrPrize.LastSword == "MP_Legend_Ulfbrandr",
        "the fourth fall did not give Úlfbrandr: " + AudulfrPrize.LastSword);
      // This single roll may move Gullsproti's own count by at most one.
      c.Expect(AudulfrPrize.DryOf(p, "MP_audulfr_dry") <= 1,
        "Gullsproti's count moved with Úlfbrandr's");
      c.Expect(AudulfrPrize.GotSword(p), "the player is not marked as carrying Úlfbrandr");
      yield return new WaitForSeconds(1.5f);

      ItemDrop dropped = null;
      foreach (ItemDrop drop in PilotKit.Near<ItemDrop>(at, 6f))
      {
        string prefab = drop != null && drop.m_itemData != null && drop.m_itemData.m_dropPrefab != null
                        ? drop.m_itemData.m_dropPrefab.name : "";
        // A Gullsproti dropped beside it by the same roll is removed.
        if (prefab == "MP_Legend_Ulfbrandr") dropped = drop;
        else if (prefab == "MP_Legend_Gullsproti") PilotKit.Remove(drop.gameObject);
      }
      c.Expect(dropped != null, "Úlfbrandr is not lying on the road");
      if (dropped != null)
      {
        c.Put("on_the_ground_shows_its_model", Shows(dropped.gameObject));
        c.Expect(Shows(dropped.gameObject), "Úlfbrandr lies on the ground without its own model");
        yield return PilotSoak.Vista("audulfr_ulfbrandr_ground", dropped.transform.position,
          35f, 2.2f, 1.2f, c, null, 0.2f, ShotFile("ulfbrandr_ground"));
        PilotKit.Remove(dropped.gameObject);
      }

      Give(kept, p);
    }

    // the marks a drop of one fall leaves on a character, kept and put back
    private static Dictionary<string, string> Keep(Player p)
    {
      // Copies only the counters the player has; missing ones are simply absent from the result.
      var keep = new Dictionary<string, string>(StringComparer.Ordinal);
      foreach (string key in new[] { "MP_audulfr_dry", "MP_audulfr_got",
                                     "MP_audulfr_sword_dry", "MP_audulfr_sword_got" })
      {
        string value;
        if (p.m_customData.TryGetValue(key, out value)) keep[key] = value;
      }
      return keep;
    }

    private static void Give(Dictionary<string, string> kept, Player p)
    {
      // Clears the counters through Forget, then writes back the saved ones.
      AudulfrPrize.Forget(p);
      foreach (KeyValuePair<string, string> pair in kept) p.m_customData[pair.Key] = pair.Value;
      PilotKit.ClearBag();
    }

    // a model is drawn on something if any renderer of it is on and shows
    private static bool Shows(GameObject go)
    {
      // True when some active, non-particle renderer has an ancestor, or is itself an object,
      // named MP_AudulfrUlfbrandr. The walk stops at go's own parent, so go itself is included.
      if (go == null) return false;
      foreach (Renderer r in go.GetComponentsInChildren<Renderer>(false))
      {
        if (r == null || !r.enabled || r.forceRenderingOff) continue;
        if (r is ParticleSystemRenderer) continue;
        // the model holder names itself for what it holds
        for (Transform t = r.transform; t != null && t != go.transform.parent; t = t.parent)
        {
          if (t.name == "MP_AudulfrUlfbrandr") return true;
        }
      }
      return false;
    }

    // counts each of Úlfbrandr's powers as it is cast
    [HarmonyPrefix, HarmonyPatch(typeof(LegendCasts), "Cast")]
    private static void Counted(Legend legend, LegendCast cast)
    {
      // Harmony prefix on LegendCasts.Cast. While _counting is set, it adds one per trigger name
      // for casts of MP_Legend_Ulfbrandr.
      if (!_counting || legend == null || cast == null) return;
      if (legend.Prefab != "MP_Legend_Ulfbrandr") return;
      int n;
      Fired[cast.Trigger] = Fired.TryGetValue(cast.Trigger, out n) ? n + 1 : 1;
    }

    /// <summary>
    /// Checks Úlfbrandr's tier, stats, model, icon and power list. It then fires each trigger at a
    /// dummy troll and counts the casts, and hangs the sword on an item stand.
    /// </summary>
    private static IEnumerator Powers(TestPilot.Check c)
    {
      Player p = PilotKit.Me;
      PilotKit.ClearBag();
      ItemDrop.ItemData item = PilotKit.Give("MP_Legend_Ulfbrandr", 1, 1);
      Legend legend = item != null ? SupporterLegendaries.Of(item) : null;
      if (!c.Expect(legend != null, "Úlfbrandr is not a legendary in this game")) yield break;

      c.Put("tier", legend.Tier.Name);
      c.Put("damage", "slash " + PilotKit.F(item.m_shared.m_damages.m_slash)
            + " spirit " + PilotKit.F(item.m_shared.m_damages.m_spirit));
      c.Put("block", item.m_shared.m_blockPower);
      c.Put("shaped", legend.Shaped || legend.ArtLater);
      c.Put("model", legend.Model);
      c.Expect(!string.IsNullOrEmpty(legend.Model) && legend.Model == "MP_AudulfrUlfbrandr",
        "Úlfbrandr does not wear MP_AudulfrUlfbrandr");
      // Block must be at most 40.01, and slash plus spirit at most 120, with some slash.
      c.Expect(item.m_shared.m_blockPower <= 40.01f,
        "Úlfbrandr blocks above the crystal battleaxe: " + item.m_shared.m_blockPower);
      c.Expect(item.m_shared.m_damages.m_slash > 0f
               && item.m_shared.m_damages.m_slash + item.m_shared.m_damages.m_spirit <= 120f,
        "Úlfbrandr hits harder than the Mountain's crystal battleaxe");
      c.Expect(item.m_shared.m_icons != null && item.m_shared.m_icons.Length > 0
               && item.m_shared.m_icons[0] != null, "Úlfbrandr has no icon");
      c.Put("icon", item.m_shared.m_icons != null && item.m_shared.m_icons.Length > 0
                    && item.m_shared.m_icons[0] != null ? item.m_shared.m_icons[0].name : "none");

      string[] wanted = { "swing", "secondary", "every_nth", "kill", "full_bar" };
      foreach (string trigger in wanted)
        c.Expect(LegendCasts.Has(legend, trigger), "Úlfbrandr has no " + trigger + " power");
      // Every cast must name a prefab that LegendCasts.Usable accepts.
      foreach (LegendCast cast in legend.Casts)
        c.Expect(LegendCasts.Usable(cast.Prefab),
          "Úlfbrandr's " + cast.Trigger + " power names " + cast.Prefab + ", which the game does not have");
      c.Expect(legend.Bar != null && legend.Bar.Release == "hold_key",
        "Úlfbrandr's bar is not released with the form key");
      c.Expect(legend.Passive != null, "Úlfbrandr has no passive while held");
      c.Expect(legend.Grow != null, "Úlfbrandr does not grow with kills");
      c.Expect(legend.Halo, "Úlfbrandr has no legendary glow");

      string tooltip = PilotKit.Plain(PilotKit.Tooltip(item));
      c.Put("tooltip", tooltip);
      foreach (string power in new[] { "Gullbogi", "Vegtollr", "Úlfaþytr",
                                       "Dauðagjald", "Gullvegr", "Úlfhugr" })
        c.Put("shows_" + power, tooltip.Contains(power));

      // The sword is woken and grown fully before it is equipped.
      LegendWaking.Wake(p, item);
      LegendGrowth.Set(item, 1f);
      p.EquipItem(item, true);
      yield return new WaitForSeconds(1f);
      c.Put("held", p.GetCurrentWeapon() == item);
      c.Expect(p.GetCurrentWeapon() == item, "Úlfbrandr would not go into the hand");
      p.GetComponent<VisEquipment>();
      // the sword is its own model now, not the game blade tinted gold, so the
      // hand is read for the bundle and not for the fittings of the old one
      c.Put("in_hand_shows_its_model", Shows(p.gameObject));
      c.Expect(Shows(p.gameObject), "Úlfbrandr is in the hand without its own model");
      yield return PilotSoak.Vista("audulfr_ulfbrandr_held", Vector3.zero, 35f, 3f, 0.3f,
        c, p.transform, 1.1f, ShotFile("ulfbrandr_held"));

      Character troll = PilotLoot.Dummy("Troll", 4f);
      yield return PilotKit.Frames(5);
      Vector3 where = troll != null ? troll.transform.position + Vector3.up : PilotKit.Ahead(4f, 0f);
      // Fired is cleared so only these calls are counted. every_nth is fired four times, and the
      // charge bar is filled before full_bar.
      Fired.Clear();
      _counting = true;
      try
      {
        LegendCasts.Fire(p, item, legend, "swing", troll, where);
        LegendCasts.Fire(p, item, legend, "secondary", troll, where);
        for (int i = 0; i < 4; i += 1) LegendCasts.Fire(p, item, legend, "every_nth", troll, where);
        LegendCasts.Fire(p, item, legend, "kill", troll, where);
        LegendCharge.Fill(p, legend, 10000);
        LegendCasts.Fire(p, item, legend, "full_bar", troll, where);
      }
      finally
      {
        _counting = false;
      }
      // Counting resumes during the shot and the 1.2 s after it, so casts that land later still
      // count. One full_bar must make at least four counted casts in that time.
      _counting = true;
      yield return PilotSoak.Vista("audulfr_ulfbrandr_gullvegr", Vector3.zero, 25f, 6f, 1.6f,
        c, p.transform, 1.0f, ShotFile("ulfbrandr_gullvegr"));
      yield return new WaitForSeconds(1.2f);
      _counting = false;
      foreach (string trigger in wanted)
      {
        int n; int count = Fired.TryGetValue(trigger, out n) ? n : 0;
        c.Put("fired_" + trigger, count);
        c.Expect(count > 0, "Úlfbrandr's " + trigger + " power did not fire");
      }
      int gullvegr; c.Expect(Fired.TryGetValue("full_bar", out gullvegr) && gullvegr >= 4,
        "Gullvegr did not run its whole road");

      if (troll != null) PilotKit.Remove(troll.gameObject);
      PilotKit.Heal(p);

      // hung on an item stand, it shows its own model there too
      GameObject made = PilotKit.Spawn("itemstandh", PilotKit.Ahead(2.5f, 0f) + Vector3.up * 0.2f, 1);
      ItemStand stand = made != null ? made.GetComponentInChildren<ItemStand>() : null;
      if (c.Expect(stand != null, "no item stand could be put down"))
      {
        Piece piece = made.GetComponent<Piece>();
        if (piece != null) piece.SetCreator(p.GetPlayerID(), UserInfo.GetLocalUser().UserId);
        p.UnequipItem(item, true);
        yield return new WaitForSeconds(0.3f);
        bool used = stand.UseItem(p, item);
        for (float waited = 0f; waited < 4f && !stand.HaveAttachment(); waited += 0.25f)
          yield return new WaitForSeconds(0.25f);
        c.Put("stand_used", used);
        c.Put("stand_holds", stand.HaveAttachment());
        c.Put("stand_shows_its_model", Shows(made));
        c.Expect(stand.HaveAttachment(), "Úlfbrandr would not go on the item stand");
        c.Expect(Shows(made), "Úlfbrandr hangs on the stand without its own model");
        yield return PilotSoak.Vista("audulfr_ulfbrandr_stand", made.transform.position,
          20f, 2.6f, 0.6f, c, null, 0.5f, ShotFile("ulfbrandr_stand"));
        PilotKit.Remove(made);
      }
      PilotKit.ClearBag();
    }

    // the stance key moves Úlfbrandr and Gullsproti between one hand and
    // both, and Úlfbrandr is carried on the back when put away
    private static IEnumerator Grip(TestPilot.Check c)
    {
      // Turns on the stance and one-hand settings, binds the stance key and presses it on both
      // weapons. It also checks that the sword hangs on the back, then restores every setting.
      Player p = PilotKit.Me;
      PilotKit.ClearBag();
      foreach (string name in new[] { StanceSwitch, TwoInOne })
        Other[Combat + "|" + name] = PilotKit.CfgGet(Combat, name);
      Other[Life + "|" + CarriedOn] = PilotKit.CfgGet(Life, CarriedOn);
      // each switch is set through the server and waited on until it reads back as on
      yield return PilotKit.ServerCfg(Combat, StanceSwitch, true, () => WeaponStances.On, c);
      yield return PilotKit.ServerCfg(Combat, TwoInOne, true,
        () => TwoHandsAsOne.Enabled != null && TwoHandsAsOne.Enabled.Value, c);
      PilotKit.Cfg(Life, CarriedOn, true);
      // Apply is called after the settings change so the one-hand rule takes effect, and again at
      // the end after they are restored.
      TwoHandsAsOne.Apply();
      // The old shortcut is kept, or Empty when there is no key setting, and written back at the
      // end.
      KeyboardShortcut keyWas = WeaponStances.Key != null ? WeaponStances.Key.Value : KeyboardShortcut.Empty;
      // the stance key is moved to the test's own key for the run
      if (WeaponStances.Key != null)
        WeaponStances.Key.Value = new KeyboardShortcut(StanceKey);
      yield return new WaitForSeconds(0.5f);

      ItemDrop.ItemData sword = PilotKit.Give("MP_Legend_Ulfbrandr", 1, 1);
      if (c.Expect(sword != null, "could not give Úlfbrandr"))
      {
        p.EquipItem(sword, true);
        yield return new WaitForSeconds(0.8f);
        // With the one-hand setting on, the sword must be marked bent at its original shape and
        // must no longer count as two-handed.
        bool bent = TwoHandsAsOne.Bent(WeaponStances.OriginOf(sword.m_shared));
        bool single = !sword.IsTwoHanded();
        c.Put("ulfbrandr_in_one_hand", bent + " " + single + " " + Grips(sword));
        c.Expect(bent && single,
          "Two handed weapons in one hand did not take Úlfbrandr into one hand like the game's greatswords");
        c.Expect(WeaponStances.Fits(sword), "the stance key does not know Úlfbrandr");
        // The first press must take it to both hands, and the second back to one.
        yield return Press();
        c.Put("ulfbrandr_after_key", Grips(sword));
        c.Expect(sword.IsTwoHanded() && WeaponStances.WantsBoth(sword),
          "the stance key did not take Úlfbrandr back into both hands");
        yield return Press();
        c.Expect(!sword.IsTwoHanded(), "a second press did not put Úlfbrandr back in one hand");
        yield return Press();

        // Hands are hidden and 1.8 s allowed for the sword to be hung on the body before Back
        // reads it.
        p.HideHandItems(false, false);
        yield return new WaitForSeconds(1.8f);
        Back(c, p);
        // the back from behind and from the side
        yield return PilotSoak.Vista("audulfr_ulfbrandr_back", Vector3.zero, 165f, 2.7f, 0.25f,
          c, p.transform, 1.15f, ShotFile("ulfbrandr_back"));
        yield return PilotSoak.Vista("audulfr_ulfbrandr_back_side", Vector3.zero, 100f, 2.3f, 0.1f,
          c, p.transform, 1.2f, ShotFile("ulfbrandr_back_side"));

        // ShowHandItems is called through Traverse by its parameter types.
        Traverse.Create(p).Method("ShowHandItems", new[] { typeof(bool), typeof(bool) }, null)
          .GetValue(new object[] { false, false });
        yield return new WaitForSeconds(0.3f);
        p.UnequipItem(sword, true);
      }

      ItemDrop.ItemData spear = PilotKit.Give("MP_Legend_Gullsproti", 1, 1);
      if (c.Expect(spear != null, "could not give Gullsproti"))
      {
        p.EquipItem(spear, true);
        yield return new WaitForSeconds(0.8f);
        c.Expect(WeaponStances.Fits(spear), "the stance key does not know Gullsproti");
        bool before = spear.IsTwoHanded();
        yield return Press();
        c.Put("gullsproti_after_key", Grips(spear));
        // The spear starts in one hand, and one press must make it two-handed with the Atgeir
        // animation state.
        c.Expect(!before && spear.IsTwoHanded()
                 && spear.m_shared.m_animationState == ItemDrop.ItemData.AnimationState.Atgeir,
          "the stance key did not take Gullsproti into both hands like an atgeir");
        yield return Press();
        c.Expect(!spear.IsTwoHanded(), "a second press did not put Gullsproti back in one hand");
        p.UnequipItem(spear, true);
      }

      if (WeaponStances.Key != null) WeaponStances.Key.Value = keyWas;
      PilotKit.ClearBag();
      foreach (KeyValuePair<string, object> pair in Other)
      {
        // Keys are split at the first '|' into section and name; values that are null, or keys
        // without a section, are not written back.
        int cut = pair.Key.IndexOf('|');
        if (pair.Value != null && cut > 0) PilotKit.Cfg(pair.Key.Substring(0, cut),
          pair.Key.Substring(cut + 1), pair.Value);
      }
      Other.Clear();
      TwoHandsAsOne.Apply();
    }

    private static string Grips(ItemDrop.ItemData item)
    {
      // Reports the item type, the animation state and the attack animation; a missing attack
      // leaves the last part empty.
      return item != null && item.m_shared != null
             ? item.m_shared.m_itemType + " " + item.m_shared.m_animationState + " "
               + item.m_shared.m_attack?.m_attackAnimation
             : "nothing";
    }

    // one press of the stance key, with room to let it read the key frame
    private static IEnumerator Press()
    {
      // Holds the stance key for up to 10 frames, until something clears TestDown, then releases
      // it and waits 0.6 s for the change.
      Shortcuts.TestDown = StanceKey;
      for (int tries = 0; tries < 10 && Shortcuts.TestDown == StanceKey; tries += 1)
        yield return null;
      Shortcuts.TestDown = KeyCode.None;
      yield return new WaitForSeconds(0.6f);
    }

    // the back: the item hung there, its own model, and how close it sits
    // to the body
    private static void Back(TestPilot.Check c, Player p)
    {
      // Finds what hangs on the back and its layout, then checks the slot and how far the blade
      // stands from the body.
      var equip = p.GetComponent<VisEquipment>();
      CarriedOnBodyShown placed = PilotCarried4.Shown(p);
      GameObject hung = equip != null ? CarriedOnBody.HeldBack(equip, true) : null;
      c.Put("back_item", hung != null ? hung.name : "none");
      if (!c.Expect(hung != null && PilotCarried4.Lit(hung), "Úlfbrandr is not on the back when put away")) return;
      c.Expect(Shows(hung), "Úlfbrandr hangs on the back without its own model");
      if (!c.Expect(placed != null && placed.Back != null && !placed.Hiding,
            "the back layout is not set up")) return;

      c.Put("back_slot", CarriedMath.SlotWord(placed.HeldRightSlot));
      c.Expect(CarriedMath.IsBack(placed.HeldRightSlot),
        "Úlfbrandr hangs where the game puts it, outside the back layout");

      // the model is always drawn from its own origin, so where it stands is
      // the origin it is lifted to and the model's own shape, not renderer
      // bounds that say nothing of a blade
      Matrix4x4 toAttach = Matrix4x4.Translate(CarriedOnBody.Origin(placed, 6))
                         * placed.Back.worldToLocalMatrix;
      // The body line is BackZ less 0.015, and 0.02 more with a cape. For BackZ 0.10 with a cape
      // that gives 0.065.
      float bodyZ = placed.Body.BackZ - 0.015f
                    - (placed.Cape ? 0.02f : 0f);
      float deepest = float.MinValue;
      foreach (Renderer r in hung.GetComponentsInChildren<Renderer>(false))
      {
        MeshFilter filter = r is MeshRenderer ? r.GetComponent<MeshFilter>() : null;
        // Only skinned meshes and mesh renderers with a filter give samples; disabled or force-off
        // renderers are skipped.
        Mesh mesh = r is SkinnedMeshRenderer smr ? smr.sharedMesh
                    : filter != null ? filter.sharedMesh : null;
        Vector3[] samples = mesh != null && r.enabled && !r.forceRenderingOff
                            ? CarriedOnBody.SamplesOf(mesh) : null;
        if (samples == null) continue;
        Matrix4x4 at = toAttach * r.transform.localToWorldMatrix;
        foreach (Vector3 sample in samples) deepest = Mathf.Max(deepest, at.MultiplyPoint3x4(sample).z);
      }
      if (!c.Expect(deepest > float.MinValue, "the test could not read Úlfbrandr's shape on the back")) return;

      // The gap is the body line less the deepest point, and it must lie between -0.01 and 0.03.
      // With a body line of 0.065, a deepest point of 0.05 gives 0.015 and passes, while 0.08
      // gives -0.015 and sinks.
      float gap = bodyZ - deepest;
      c.Put("back_body_gap", PilotKit.F(gap));
      c.Expect(gap <= 0.03f, "Úlfbrandr floats " + PilotKit.F(gap) + " off the back");
      c.Expect(gap >= -0.01f, "Úlfbrandr sinks " + PilotKit.F(-gap) + " into the back");
    }

    // Gullsproti thrusts forward at chest height
    private static IEnumerator Thrust(TestPilot.Check c)
    {
      // With spear thrusts on, checks that Gullsproti's attack is the forward sword thrust at
      // height 1 and reach 3.2 and that it points ahead in the hand. It then takes a shot of one
      // thrust.
      Player p = PilotKit.Me;
      PilotKit.ClearBag();
      c.Put("spears_thrust_forward", SpearsForward.On);
      if (!SpearsForward.On) { c.Skip("Spears thrust forward is off in this config"); yield break; }

      ItemDrop.ItemData spear = PilotKit.Give("MP_Legend_Gullsproti", 1, 1);
      if (!c.Expect(spear != null, "could not give Gullsproti")) yield break;

      Attack attack = spear.m_shared.m_attack;
      c.Put("attack", attack != null
                      ? attack.m_attackAnimation + " reach " + PilotKit.F(attack.m_attackRange)
                        + " height " + PilotKit.F(attack.m_attackHeight)
                      : "none");
      c.Expect(SpearsForward.Changes(spear.m_shared), "Spears thrust forward left Gullsproti out");
      c.Expect(attack != null && attack.m_attackAnimation == "sword_secondary",
        "Gullsproti still stabs overhead");
      c.Expect(attack != null && Mathf.Approximately(attack.m_attackHeight, 1f)
               && Mathf.Approximately(attack.m_attackRange, 3.2f),
        "Gullsproti does not thrust at chest height to an atgeir's reach");

      p.EquipItem(spear, true);
      yield return new WaitForSeconds(1.0f);
      SpearHold held = p.GetComponentInChildren<SpearHold>();
      c.Put("points_ahead", held != null && held.Ahead);
      c.Expect(held != null && held.Ahead, "Gullsproti does not point ahead in the hand");

      // the thrust itself, watched from the front
      p.StartAttack(null, false);
      yield return new WaitForSeconds(0.3f);
      yield return PilotSoak.Vista("audulfr_gullsproti_thrust", Vector3.zero, 80f, 3f, 0.3f,
        c, p.transform, 1.2f, ShotFile("gullsproti_thrust"));
      yield return new WaitForSeconds(1.0f);

      p.UnequipItem(spear, true);
      PilotKit.ClearBag();
    }

    /// <summary>
    /// Removes any boss and the stone, writes back the world switches and removes the global key if
    /// this run set it. God mode goes off and the area is cleared.
    /// </summary>
    private static IEnumerator Tidy(TestPilot.Check c)
    {
      foreach (string said in Audulfr.Clear()) c.Put("clear", said);
      if (_stone != null) { PilotKit.Remove(_stone.gameObject); _stone = null; }
      foreach (KeyValuePair<string, object> pair in Was)
        if (pair.Value != null) PilotKit.Cfg("6 - World", pair.Key, pair.Value);
      Was.Clear();
      // The key is removed only when Pay added it, so a world that already had it keeps it.
      if (_keySet && ZoneSystem.instance != null)
      {
        ZoneSystem.instance.RemoveGlobalKey(Unlock);
        _keySet = false;
      }
      Player p = PilotKit.Me;
      if (p != null) p.SetGodMode(false);
      yield return PilotLegend.ClearArea(60f);
      c.Put("done", true);
    }
  }
}
