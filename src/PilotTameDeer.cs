/*
 * Registers a test suite under "tamedeer" that switches on the deer and hare taming, pen and
 * chest-feeding settings, then runs checks in the live world. The checks cover prefab setup, wild
 * animals eating food on the ground, tamed animals eating from a tame feeder, staying calm after
 * taming, and breeding against the herd cap. Every object spawned through Put is recorded in Made,
 * so Clean, called between checks in Run, removes it before the next check starts. Each check
 * records measurements with c.Put and pass conditions with c.Expect. The polling loops take a
 * Sample every five seconds to build a trail for diagnosis.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
  /// <summary>Pilot suite for wild deer and hares: tamed by feeding, breeding up to the herd
  /// cap, eating from containers.</summary>
  internal static class PilotTameDeer
  {
    /// <summary>
    /// Suite key, used both to register in TestPilot.Suites and to tag every t.Run.
    /// </summary>
    const string S = "tamedeer";

    internal static void Register()
    {
      TestPilot.Suites[S] = Run;
    }

    /// <summary>
    /// Shared by all checks in the suite and emptied by Clean. Birth also appends newborn hares
    /// here so they get removed too.
    /// </summary>
    static readonly List<GameObject> Made = new List<GameObject>();

    static GameObject Put(string prefab, Vector3 at)
    {
      GameObject go = PilotKit.Spawn(prefab, at, 1);
      // A failed spawn returns null and is not recorded, so callers must check the result
      // themselves.
      if (go != null) Made.Add(go);
      return go;
    }

    static void Clean()
    {
      // Clear follows the removals so the next check starts with an empty list and nothing is
      // removed twice.
      foreach (GameObject go in Made) PilotKit.Remove(go);
      Made.Clear();
    }

    /// <summary>Remove the dropped items lying near the player, such as food left behind by an
    /// earlier test.</summary>
    static void Sweep()
    {
      Vector3 me = PilotKit.Me.transform.position;
      foreach (ItemDrop drop in Object.FindObjectsOfType<ItemDrop>())
      {
        // Removes every item drop within 60 m of the player, not only ones this suite spawned.
        if (drop != null && Vector3.Distance(drop.transform.position, me) < 60f) PilotKit.Remove(drop.gameObject);
      }
    }

    /// <summary>Make an animal hungry now, without waiting out the real feeding interval, so
    /// only the eating is left to measure.</summary>
    static void Hungry(GameObject go)
    {
      ZDO zdo = go.GetComponent<ZNetView>().GetZDO();
      Tameable tame = go.GetComponent<Tameable>();
      // Moves the last-feeding stamp back by three fed durations plus ten seconds, in game-time
      // ticks. For example, an m_fedDuration of 600 s puts the stamp 1810 s in the past.
      zdo.Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks
        - System.TimeSpan.FromSeconds(tame.m_fedDuration * 3f + 10f).Ticks);
    }

    static void Tame(GameObject go)
    {
      Tameable tame = go.GetComponent<Tameable>();
      // Tame is not public on Tameable, so it is invoked through Harmony's Traverse reflection.
      Traverse.Create(tame).Method("Tame").GetValue();
    }

    static Vector3 Ground(Vector3 at, float lift = 0.3f)
    {
      // If ZoneSystem is missing or no solid height is found, the point comes back unchanged.
      // Otherwise it is raised to the surface plus lift: 0.3 m by default, 0.02 m for the feeder.
      if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out float h, 1000))
      {
        at.y = h + lift;
      }
      return at;
    }

    /// <summary>
    /// Builds a one-line snapshot. It holds the XZ distance to the food, then " alert", then " sees
    /// name@distance/height" for the closest consumable the AI would pick, then " path" and "
    /// target" when they apply, and finally the search timer. It returns "gone" when the animal or
    /// its MonsterAI no longer exists.
    /// </summary>
    static string Sample(GameObject animal, Vector3 food)
    {
      MonsterAI ai = animal != null ? animal.GetComponent<MonsterAI>() : null;
      if (ai == null) return "gone";
      Traverse tr = Traverse.Create(ai);
      ItemDrop target = tr.Field("m_consumeTarget").GetValue<ItemDrop>();
      // Private AI methods are called by reflection, using the animal's own search range so the
      // result matches what its AI would find.
      ItemDrop sees = tr.Method("FindClosestConsumableItem", new object[] { ai.m_consumeSearchRange }).GetValue<ItemDrop>();
      bool path = tr.Method("HavePath", new object[] { food }).GetValue<bool>();
      return PilotKit.F(Utils.DistanceXZ(animal.transform.position, food))
        + (ai.IsAlerted() ? " alert" : "")
        + (sees != null ? " sees " + Utils.GetPrefabName(sees.gameObject) + "@"
           + PilotKit.F(Utils.DistanceXZ(sees.transform.position, food))
           + "/" + PilotKit.F(sees.transform.position.y - food.y) : "")
        + (path ? " path" : "")
        + (target != null ? " target" : "")
        + " t" + PilotKit.F(tr.Field("m_consumeSearchTimer").GetValue<float>());
    }

    static IEnumerator Run(TestPilot t)
    {
      // These settings go in before any check. TameDeer.Sync runs after they change, and a
      // one-second wait lets them take hold before the first check.
      PilotKit.Cfg("6 - World", "Tameable deer", true);
      PilotKit.Cfg("6 - World", "Tameable hares", true);
      PilotKit.Cfg("1 - Quality of Life", "Tame pen pieces", true);
      PilotKit.Cfg("1 - Quality of Life", "Separate tame and companion feeders", true);
      PilotKit.Cfg("1 - Quality of Life", "Tames eat from nearby chests", true);
      PilotKit.Cfg("1 - Quality of Life", "Breeding limit multiplier", 1f);
      TameDeer.Sync();
      yield return new WaitForSeconds(1f);

      // Reads prefabs only, without spawning anything. The boar values are recorded for
      // comparison, with -1 standing for a missing boar or Procreation.
      yield return t.Run(S, "deer and hares are set up to tame and breed", c =>
      {
        GameObject boarGo = PilotKit.Prefab("Boar");
        Procreation boar = boarGo != null ? boarGo.GetComponent<Procreation>() : null;
        c.Put("boar_pregnancy", boar != null ? boar.m_pregnancyDuration : -1f);
        c.Put("boar_max", boar != null ? boar.m_maxCreatures : -1);
        foreach (string kind in new[] { "Deer", "Hare" })
        {
          GameObject go = PilotKit.Prefab(kind);
          MonsterAI ai = go != null ? go.GetComponent<MonsterAI>() : null;
          Procreation p = go != null ? go.GetComponent<Procreation>() : null;
          c.Expect(ai != null && go.GetComponent<Tameable>() != null && p != null,
            kind + " is not tameable");
          // The failure has already been recorded by Expect; continue avoids reading fields of
          // missing components.
          if (ai == null || p == null) continue;
          c.Put(kind + "_pregnancy", p.m_pregnancyDuration);
          c.Put(kind + "_max", p.m_maxCreatures);
          c.Put(kind + "_food", ai.m_consumeItems.Count);
          c.Put(kind + "_search", ai.m_consumeSearchRange);
          c.Put(kind + "_reach", ai.m_consumeRange);
          c.Put(kind + "_agent", ai.m_pathAgentType.ToString());
          c.Put(kind + "_view", ai.m_viewRange);
          // Each kind must have a pregnancy of at least 600 s.
          c.Expect(p.m_pregnancyDuration >= 600f, kind + " pregnancy is only " + p.m_pregnancyDuration + " s");
        }
      });

      yield return t.Run(S, "a wild deer eats food on the ground with you watching",
        c => GroundMeal(c, "Deer", "Raspberry"), 90f);
      // Clean runs after every check so spawned animals and food do not carry over into the next
      // one.
      Clean();
      yield return t.Run(S, "a wild hare eats food on the ground with you watching",
        c => GroundMeal(c, "Hare", "Carrot"), 90f);
      Clean();
      yield return t.Run(S, "a tamed deer eats from the tame feeder",
        c => FeederMeal(c, "Deer", "Raspberry"), 100f);
      Clean();
      yield return t.Run(S, "a tamed hare eats from the tame feeder",
        c => FeederMeal(c, "Hare", "Carrot"), 100f);
      Clean();
      yield return t.Run(S, "a deer tamed after it saw you stays calm by you",
        c => Calm(c, "Deer"), 60f);
      Clean();
      yield return t.Run(S, "a hare tamed after it saw you stays calm by you",
        c => Calm(c, "Hare"), 60f);
      Clean();
      yield return t.Run(S, "a due hare gives birth when the pen has room",
        c => Birth(c, 2, true), 40f);
      Clean();
      yield return t.Run(S, "a due hare holds off when the pen is full",
        c => Birth(c, 0, false), 40f);
      Clean();
    }

    /// <summary>A wild hare or deer eats what is laid in front of it, on the ground, with the
    /// player close enough to watch.</summary>
    static IEnumerator GroundMeal(TestPilot.Check c, string kind, string food)
    {
      Sweep();
      // The animal spawns 22 m ahead of the player.
      Vector3 spot = PilotKit.Ahead(22f, 0f);
      GameObject animal = Put(kind, spot);
      yield return new WaitForSeconds(1f);
      if (!c.Expect(animal != null && animal.GetComponent<Tameable>() != null,
        "no tameable " + kind)) yield break;
      PilotDev5.Face(PilotKit.Me, animal.transform.position);
      // The food goes 1.5 m to the right of where the animal stands after its first second,
      // snapped to the ground.
      Vector3 foodSpot = Ground(animal.transform.position + Vector3.right * 1.5f);
      GameObject meal = Put(food, foodSpot);
      Tameable tame = animal.GetComponent<Tameable>();
      c.Put("hungry_before", tame.IsHungry());
      float waited = 0f;
      var trail = new List<string>();
      // Polls once a second for up to 75 s and stops early once the animal is no longer hungry or
      // has been destroyed.
      while (waited < 75f && animal != null && tame.IsHungry())
      {
        // waited only ever holds whole seconds, so the modulo is exactly zero at 0, 5, 10 and so
        // on. Once the meal object is gone, the sample measures to the original food spot instead.
        if (waited % 5f == 0f) trail.Add(Sample(animal, meal != null ? meal.transform.position : foodSpot));
        waited += 1f;
        yield return new WaitForSeconds(1f);
      }
      c.Put("trail", string.Join(", ", trail.ToArray()));
      if (!c.Expect(animal != null, kind + " was gone")) yield break;
      MonsterAI ai = animal.GetComponent<MonsterAI>();
      c.Put("waited", waited);
      c.Put("distance_to_you", Vector3.Distance(animal.transform.position, PilotKit.Me.transform.position));
      c.Put("alerted", ai != null && ai.IsAlerted());
      c.Put("food_left", meal != null);
      c.Expect(!tame.IsHungry(), kind + " never ate the " + food + " on the ground");
    }

    /// <summary>A tamed hare or deer finds the tame feeder nearby and eats from it.</summary>
    static IEnumerator FeederMeal(TestPilot.Check c, string kind, string food)
    {
      // Fails and stops at once when the tame pen setting is off.
      if (!c.Expect(TamePens.On, "Tame pen pieces is off")) yield break;
      Sweep();
      Vector3 centre = PilotKit.Ahead(14f, 0f);
      // The feeder goes 10 m to the player's right of the centre point and sits on the ground with
      // only 0.02 m lift.
      GameObject feeder = Put("MP_TameFeeder", Ground(centre + PilotKit.Me.transform.right * 10f, 0.02f));
      GameObject animal = Put(kind, centre);
      WearNTear wear = feeder != null ? feeder.GetComponent<WearNTear>() : null;
      // Keeps the unsupported feeder from wearing down during the check.
      if (wear != null) wear.m_noSupportWear = false;
      yield return new WaitForSeconds(1.5f);
      if (!c.Expect(feeder != null && feeder.GetComponent<Container>() != null
        && animal != null && animal.GetComponent<Tameable>() != null,
        "could not build the feeder or the " + kind)) yield break;
      Tame(animal);
      Container box = feeder.GetComponent<Container>();
      // Five items go in; the final check compares the remaining count against this 5.
      box.GetInventory().AddItem(PilotKit.Prefab(food), 5);
      Hungry(animal);
      yield return new WaitForSeconds(0.5f);
      Tameable tame = animal.GetComponent<Tameable>();
      c.Put("tamed", animal.GetComponent<Character>().IsTamed());
      c.Put("hungry", tame.IsHungry());
      float waited = 0f;
      var trail = new List<string>();
      // Same polling as GroundMeal, but it runs up to 80 s and also stops if the feeder
      // disappears.
      while (waited < 80f && animal != null && feeder != null && tame.IsHungry())
      {
        if (waited % 5f == 0f) trail.Add(Sample(animal, feeder.transform.position));
        waited += 1f;
        yield return new WaitForSeconds(1f);
      }
      c.Put("trail", string.Join(", ", trail.ToArray()));
      if (!c.Expect(animal != null && feeder != null,
        "the " + kind + " was " + (animal != null ? "there" : "gone") + " and the feeder was " + (feeder != null ? "there" : "gone")))
        yield break;
      MonsterAI ai = animal.GetComponent<MonsterAI>();
      // Calls TamePantry.Find by reflection to record which container the animal's AI would pick
      // from its current position.
      Container found = ai != null
        ? Traverse.Create(typeof(TamePantry)).Method("Find", new object[] { ai, animal.transform.position }).GetValue<Container>()
        : null;
      // Counts the food still in the feeder by its shared item name, so a value below 5 means at
      // least one item was eaten.
      int eaten = box.GetInventory().CountItems(PilotKit.Prefab(food).GetComponent<ItemDrop>().m_itemData.m_shared.m_name, -1, true);
      c.Put("waited", waited);
      c.Put("pantry_finds", found == null ? "nothing" : found == box ? "the tame feeder" : found.name);
      c.Put("to_feeder", Vector3.Distance(animal.transform.position, feeder.transform.position));
      c.Put("alerted", ai != null && ai.IsAlerted());
      c.Put("left", eaten);
      c.Expect(!tame.IsHungry(), "the tamed " + kind + " stayed hungry next to a full feeder");
      c.Expect(eaten < 5, "the " + kind + " did not eat from the tame feeder");
    }

    /// <summary>Taming a wild animal that was alerted by the player must not leave it
    /// frightened: once tamed it stays calm and close by.</summary>
    static IEnumerator Calm(TestPilot.Check c, string kind)
    {
      Player me = PilotKit.Me;
      GameObject animal = Put(kind, PilotKit.Ahead(5f, 0f));
      yield return new WaitForSeconds(4f);
      if (!c.Expect(animal != null && animal.GetComponent<Tameable>() != null,
        "no tameable " + kind)) yield break;
      MonsterAI ai = animal.GetComponent<MonsterAI>();
      // Reaches TameDeer's private Minds store and gets or creates this AI's entry. Setting its
      // Target to the player and alerting the AI makes the animal wild and frightened of the
      // player before it is tamed.
      object dict = Traverse.Create(typeof(TameDeer)).Field("Minds").GetValue();
      object mind = dict?.GetType().GetMethod("GetOrCreateValue")?.Invoke(dict, new object[] { ai });
      if (!c.Expect(mind != null, "could not reach the animal's memory")) yield break;
      Traverse.Create(mind).Field("Target").SetValue(me);
      Traverse.Create(ai).Method("SetAlerted", new object[] { true }).GetValue();
      yield return new WaitForSeconds(1f);
      c.Put("alerted_while_wild", ai.IsAlerted());
      Tame(animal);
      // After taming, the animal follows the player and is moved 3 m ahead. A one-second settle
      // follows before measuring.
      ai.SetFollowTarget(me.gameObject);
      animal.transform.position = PilotKit.Ahead(3f, 0f);
      yield return new WaitForSeconds(1f);
      float far = 0f;
      bool alerted = false;
      // Takes twelve one-second samples. far keeps the largest distance seen, and alerted stays
      // true once any sample is alerted.
      for (int i = 0; i < 12; i++)
      {
        yield return new WaitForSeconds(1f);
        if (animal == null) break;
        far = Mathf.Max(far, Vector3.Distance(animal.transform.position, me.transform.position));
        alerted |= ai.IsAlerted();
      }
      if (!c.Expect(animal != null, kind + " was gone")) yield break;
      c.Put("tamed", animal.GetComponent<Character>().IsTamed());
      c.Put("furthest", far);
      c.Put("alerted_after_tame", alerted);
      c.Expect(!alerted, "the tamed " + kind + " got frightened of you");
      // Ending up 9 m or more from the player at any sample counts as running off.
      c.Expect(far < 9f, "the tamed " + kind + " ran off to " + far + " m");
    }

    /// <summary>A due tamed hare gives birth when the pen has room and holds off when it is
    /// full.</summary>
    static IEnumerator Birth(TestPilot.Check c, int herd, bool room)
    {
      // The pen sits 40 m ahead of the player and 25 m to the right, away from the earlier checks.
      Vector3 home = Ground(PilotKit.Me.transform.position + PilotKit.Me.transform.forward * 40f
        + PilotKit.Me.transform.right * 25f);
      GameObject prefab = PilotKit.Prefab("Hare");
      Procreation p0 = prefab != null ? prefab.GetComponent<Procreation>() : null;
      if (!c.Expect(p0 != null, "hares do not breed")) yield break;
      // With room, exactly herd hares are spawned. When full, the count is half the breeding limit
      // rounded up, plus one. For example, a limit of 6 gives 3 + 1 = 4 hares, and 4 * 2 = 8 then
      // satisfies the fullness check further down.
      int count = room ? herd : Mathf.CeilToInt(AnimalLabels.BreedingLimit(p0) / 2f) + 1;
      GameObject mother = null;
      for (int i = 0; i < count; i++)
      {
        // Lays the hares out in rows of three, 1.2 m apart. For example, i = 4 lands at x 1.2, z
        // 1.2.
        Vector3 at = home + new Vector3(i % 3 * 1.2f, 0f, i / 3 * 1.2f);
        GameObject go = Put("Hare", Ground(at));
        // Each spawned hare is tamed, and the first one to spawn becomes the mother.
        if (go != null) { Tame(go); mother = mother ?? go; }
      }
      yield return new WaitForSeconds(1f);
      if (!c.Expect(mother != null, "could not spawn the hares")) yield break;
      Procreation breed = mother.GetComponent<Procreation>();
      ZDO zdo = mother.GetComponent<ZNetView>().GetZDO();
      // Backdates the pregnancy start by its full duration plus 60 s so the birth is already due.
      zdo.Set(ZDOVars.s_pregnant, ZNet.instance.GetTime().Ticks
        - System.TimeSpan.FromSeconds(breed.m_pregnancyDuration + 60f).Ticks);
      int before = SpawnSystem.GetNrOfInstances(prefab, mother.transform.position,
        breed.m_totalCheckRange, false, false);
      // Procreate is private and is called once directly, without waiting for its own timer.
      Traverse.Create(breed).Method("Procreate").GetValue();
      yield return new WaitForSeconds(1f);
      int after = SpawnSystem.GetNrOfInstances(prefab, mother.transform.position,
        breed.m_totalCheckRange, false, false);
      int born = 0;
      // Any Hare within 20 m of the pen that is not already in Made counts as born. It is then
      // added to Made so Clean removes it.
      foreach (Character ch in Character.GetAllCharacters())
      {
        if (ch == null || Utils.GetPrefabName(ch.gameObject) != "Hare") continue;
        if (Made.Contains(ch.gameObject) || Vector3.Distance(ch.transform.position, home) >= 20f) continue;
        Made.Add(ch.gameObject);
        born++;
      }
      c.Put("born", born);
      c.Put("limit", AnimalLabels.BreedingLimit(breed));
      c.Put("herd_before", before);
      c.Put("herd_after", after);
      // A pregnant stamp of zero means the pregnancy was cleared.
      c.Put("still_pregnant", zdo.GetLong(ZDOVars.s_pregnant) != 0L);
      c.Put("pregnancy", breed.m_pregnancyDuration);
      if (room)
      {
        c.Expect(born == 1, "no young hare with room in the pen: " + before + " then " + after);
      }
      else
      {
        // Confirms the setup really reached the cap: twice the herd counted before must be at
        // least the breeding limit.
        c.Expect(before * 2 >= AnimalLabels.BreedingLimit(breed), "the pen was not full yet: " + before);
        c.Expect(born == 0, "a hare was born into a full pen: " + before + " then " + after);
        c.Expect(zdo.GetLong(ZDOVars.s_pregnant) == 0L, "the full pen left the hare pregnant");
      }
    }
  }
}
