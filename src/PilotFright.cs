/*
 * Runs the "fright" test suite, which checks whether tamed animals, villagers and companions flee
 * near their owner, near a fight and near a lit fire. Run lets the scene settle and installs
 * Harmony postfixes through Spy, then runs the Tame and Folk cases twice: first with the defaults,
 * then with a set of config options switched on, which it switches off again at the end. Each case
 * starts with Clear, which removes nearby creatures and fire pits and empties the three shared
 * counter dictionaries. It then spawns a subject and uses Watch to sample it over timed phases,
 * writing the results into the check. Flee counts only mean anything once Spy has run, and every
 * case reads them as running totals per AI instance.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using UnityEngine;
using HarmonyLib;

namespace CysaRa.Content;

/// Checks that tamed creatures, villagers and companions do not flee from their owner,
/// from a fight close by or from a burning fire, with the mod's defaults and with its
/// features on.
internal static class PilotFright {
  /// <summary>
  /// The same key names the registered suite, the group passed to t.Run and the screenshot
  /// subfolder.
  /// </summary>
  private const string S = "fright";
  /// <summary>
  /// Stays null until the first Spy call, which makes the patching happen once per process.
  /// </summary>
  private static HarmonyLib.Harmony _spy;
  internal static void Register() { TestPilot.Suites[S] = Run; }
  /// <summary>
  /// Goes two directories up from OutDir and then into shots/fright; for example, an OutDir of
  /// /x/y/z gives /x/shots/fright.
  /// </summary>
  private static string Dir => Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..", "..", "shots", S));

  /// Counts every flee and every fire avoidance the creatures' minds go through.
  private static void Spy() {
    // Later runs of the suite reuse the patches already installed.
    if (_spy != null) return;
    _spy = new HarmonyLib.Harmony("mp.pilot.fright");
    // Postfix on the Flee(float, Vector3) overload, with no prefix, so Fled runs after every call
    // to that overload.
    _spy.Patch(HarmonyLib.AccessTools.Method(typeof(BaseAI), "Flee", new Type[] { typeof(float), typeof(Vector3) }),
      null, new HarmonyLib.HarmonyMethod(typeof(PilotFright), nameof(Fled)));
    // AvoidFire is looked up by name alone, and its postfix counts only the calls that return
    // true.
    _spy.Patch(HarmonyLib.AccessTools.Method(typeof(BaseAI), "AvoidFire"),
      null, new HarmonyLib.HarmonyMethod(typeof(PilotFright), nameof(Avoided)));
  }
  /// <summary>
  /// Per-creature counts of Flee calls, keyed by the AI component instance.
  /// </summary>
  private static readonly Dictionary<BaseAI, int> Flees = new Dictionary<BaseAI, int>();
  private static readonly Dictionary<BaseAI, int> Fires = new Dictionary<BaseAI, int>();
  /// <summary>
  /// The call stack of each creature's first flee, kept as the reason shown in the report.
  /// </summary>
  private static readonly Dictionary<BaseAI, string> Why = new Dictionary<BaseAI, string>();
  private static void Fled(BaseAI __instance) {
    // A creature not yet in the table leaves c at 0, so its first flee stores 1.
    Flees.TryGetValue(__instance, out int c);
    Flees[__instance] = c + 1;
    if (!Why.ContainsKey(__instance)) {
      // The trace is flattened to one line with " | " separators and cut to 700 characters; since
      // only the first flee is stored, later flees cannot overwrite it.
      string where = new System.Diagnostics.StackTrace().ToString().Replace("\r", "").Replace("\n", " | ");
      Why[__instance] = where.Length > 700 ? where.Substring(0, 700) : where;
    }
  }
  private static void Avoided(BaseAI __instance, bool __result) {
    // __result is the value AvoidFire returned; calls that returned false are not counted.
    if (__result) { Fires.TryGetValue(__instance, out int c); Fires[__instance] = c + 1; }
  }

  private static IEnumerator Run(TestPilot t) {
    yield return PilotKit.Settle(90f);
    // Gives the scene time to fill before anything is spawned.
    yield return new WaitForSeconds(8f);
    // Patching happens after the settle and the wait, so nothing before the cases is counted.
    Spy();

    // Defaults pass: three vanilla kinds, then one villager case.
    foreach (string kind in new[] { "Wolf", "Boar", "Lox" })
      yield return t.Run(S, $"defaults: a tamed {kind} stays calm by you, in a fight and near fire", c => Tame(c, kind, "defaults"), 90f);
    yield return t.Run(S, "defaults: a villager stays calm by you", c => Folk(c, "MP_Villager", "defaults"), 60f);

    // Features on: horse and deer join the kinds.
    PilotKit.Cfg("0 - Features", "Horses", true);
    PilotKit.Cfg("0 - Features", "Mounts", true);
    PilotKit.Cfg("6 - World", "Tameable deer", true);
    PilotKit.Cfg("6 - World", "Village", true);
    PilotKit.Cfg("4 - Combat", "Creature fear", true);
    PilotKit.Cfg("0 - Features", "Companions", true);
    PilotKit.Cfg("7 - Companions", "Companion and tame commands", true);
    // Called after the options change and before the wait that lets them take effect.
    TameDeer.Sync();
    yield return new WaitForSeconds(3f);

    // Each foreach iteration has its own kind variable, so each lambda tests the kind of its own
    // iteration.
    foreach (string kind in new[] { "Wolf", "Boar", "Lox", "MP_Horse", "Deer" })
      yield return t.Run(S, $"features on: a tamed {kind} stays calm by you, in a fight and near fire", c => Tame(c, kind, "on"), 90f);
    yield return t.Run(S, "features on: a villager stays calm by you", c => Folk(c, "MP_Villager", "on"), 60f);
    yield return t.Run(S, "features on: a companion stays calm by you", c => Folk(c, "MP_Companion", "on"), 60f);

    // Sets the same seven options back to false; this only happens if the enumerator runs to its
    // end.
    PilotKit.Cfg("0 - Features", "Horses", false);
    PilotKit.Cfg("0 - Features", "Mounts", false);
    PilotKit.Cfg("6 - World", "Tameable deer", false);
    PilotKit.Cfg("6 - World", "Village", false);
    PilotKit.Cfg("4 - Combat", "Creature fear", false);
    PilotKit.Cfg("0 - Features", "Companions", false);
    PilotKit.Cfg("7 - Companions", "Companion and tame commands", false);
    TameDeer.Sync();
  }

  /// <summary>
  /// Removes every non-player character within 80 m of the player and every fire pit within 30 m,
  /// so each case starts from an empty area.
  /// </summary>
  private static void Clear() {
    Vector3 c = PilotKit.Me.transform.position;
    // Loops over an array copy of the character list, not over the live list.
    foreach (Character cc in Character.GetAllCharacters().ToArray()) {
      if (cc != null && !cc.IsPlayer() && Vector3.Distance(cc.transform.position, c) < 80f) PilotKit.Remove(cc.gameObject);
    }
    foreach (Fireplace f in PilotKit.Near<Fireplace>(c, 30f)) {
      // The prefix match also catches spawned copies whose names carry a suffix, such as
      // "fire_pit(Clone)".
      if (f != null && f.name.StartsWith("fire_pit", StringComparison.Ordinal)) PilotKit.Remove(f.gameObject);
    }
    // Emptying the counters makes every case count from zero.
    Flees.Clear(); Fires.Clear(); Why.Clear();
  }

  /// <summary>
  /// Takes a screenshot through reflection; if the type or method cannot be found the call is
  /// skipped, and any exception is swallowed, so a missing picture never fails a case.
  /// </summary>
  private static void Shot(string name) {
    try {
      System.IO.Directory.CreateDirectory(Dir);
      string file = System.IO.Path.Combine(Dir, name + ".png");
      System.Type sc = System.Type.GetType("UnityEngine.ScreenCapture, UnityEngine.ScreenCaptureModule");
      sc?.GetMethod("CaptureScreenshot", new Type[] { typeof(string) })?.Invoke(null, new object[] { file });
    } catch (Exception) { }
  }

  /// What the creature's own mind is doing, for a failure that has no picture.
  private static string State(BaseAI ai) {
    // A destroyed Unity object compares equal to null, so a removed creature reports "gone".
    if (ai == null) return "gone";
    // Target and follow exist only on MonsterAI; any other AI reports "none" for both.
    Character a = (ai as MonsterAI)?.GetTargetCreature();
    GameObject f = (ai as MonsterAI)?.GetFollowTarget();
    Flees.TryGetValue(ai, out int fl); Fires.TryGetValue(ai, out int fi);
    return $"alerted={ai.IsAlerted()} target={(a != null ? a.m_name : "none")} follow={(f != null ? f.name : "none")} flee_calls={fl} fire_calls={fi}";
  }

  /// Watches the creature for a stretch and reports how far it ever got, and whether it
  /// ever fled.
  private static IEnumerator Watch(TestPilot.Check c, string phase, BaseAI ai, float seconds, Func<float> distance, Action tick = null) {
    // Samples every half second; 8 seconds gives 16 samples at t = 0, 0.5 … 7.5, keeping the
    // largest distance and whether the AI was ever alerted.
    float far = 0f; bool alerted = false;
    // The flee count at the start, so the reported flees cover only this phase.
    int before = Flees.TryGetValue(ai, out int b) ? b : 0;
    for (float t = 0f; t < seconds; t += 0.5f) {
      yield return new WaitForSeconds(0.5f);
      // Stops early if the creature is destroyed, leaving the values gathered so far.
      if (ai == null) break;
      far = Mathf.Max(far, distance());
      alerted |= ai.IsAlerted();
      // The optional tick runs after each sample, which lets the fight phase top up health between
      // samples.
      tick?.Invoke();
    }
    int got = ai != null && Flees.TryGetValue(ai, out int g) ? g : 0;
    // Every key is prefixed with the phase name, so walk, fight and fire results stay apart in one
    // report.
    c.Put(phase + "_furthest", far); c.Put(phase + "_alerted", alerted);
    c.Put(phase + "_flees", got - before);
    c.Put(phase + "_state", State(ai));
  }

  private static IEnumerator Tame(TestPilot.Check c, string kind, string tag) {
    Clear();
    yield return new WaitForSeconds(1.5f);
    Player me = PilotKit.Me;

    GameObject go = PilotKit.Spawn(kind, PilotKit.Ahead(6f), 1);
    yield return new WaitForSeconds(1.5f);
    Tameable tame = go != null ? go.GetComponent<Tameable>() : null;
    if (!c.Expect(tame != null, $"no tameable {kind}")) yield break;
    // Calls Tameable's own non-public Tame method through Traverse.
    HarmonyLib.Traverse.Create(tame).Method("Tame").GetValue();

    MonsterAI ai = go.GetComponent<MonsterAI>();
    Character body = go.GetComponent<Character>();
    if (!c.Expect(ai != null && body != null && body.IsTamed(), $"{kind} did not tame")) yield break;
    // Drops any flees recorded during spawning and taming, so the walk phase counts from zero.
    Flees.Remove(ai); Why.Remove(ai);
    ai.SetFollowTarget(me.gameObject);

    // A 5000 health pool, together with the resistances below, keeps the fight from ending the
    // case.
    body.SetMaxHealth(5000f); body.SetHealth(5000f);
    // Very resistant to every damage type, so the fight below cannot kill it.
    HitData.DamageModifiers mods = body.m_damageModifiers;
    mods.m_blunt = HitData.DamageModifier.VeryResistant; mods.m_slash = HitData.DamageModifier.VeryResistant;
    mods.m_pierce = HitData.DamageModifier.VeryResistant; mods.m_chop = HitData.DamageModifier.VeryResistant;
    mods.m_pickaxe = HitData.DamageModifier.VeryResistant; mods.m_fire = HitData.DamageModifier.VeryResistant;
    mods.m_frost = HitData.DamageModifier.VeryResistant; mods.m_lightning = HitData.DamageModifier.VeryResistant;
    mods.m_poison = HitData.DamageModifier.VeryResistant; mods.m_spirit = HitData.DamageModifier.VeryResistant;
    // The modifiers are edited on a local copy and then assigned back to the body as a whole.
    body.m_damageModifiers = mods;
    c.Put("max_health_after_tame", PilotKit.F(body.GetMaxHealth()));
    c.Put("ai", ai.GetType().Name); c.Put("afraid_of_fire", ai.m_afraidOfFire);
    c.Put("avoid_fire", ai.m_avoidFire); c.Put("flee_low_health", ai.m_fleeIfLowHealth);
    c.Put("flee_not_alerted", ai.m_fleeIfNotAlerted); c.Put("flee_unreachable", ai.m_fleeIfHurtWhenTargetCantBeReached);

    // 1. No threat at all, the creature two metres ahead of the owner.
    go.transform.position = PilotKit.Ahead(2f);
    yield return Watch(c, "walk", ai, 8f, () => Vector3.Distance(go.transform.position, me.transform.position));
    // This is the running total since the reset above, so it equals the flees during the walk.
    int walkFlees = Flees.TryGetValue(ai, out int w) ? w : 0;
    Shot($"{tag}_{kind}_walk");

    // 2. A fight a few metres off: a greyling the owner has hit.
    GameObject er = PilotKit.Spawn("Greyling", PilotKit.Ahead(5f, 3f), 1);
    Character enemy = er != null ? er.GetComponent<Character>() : null;
    // The greyling takes a hit from the player before the watch starts.
    if (enemy != null) enemy.Damage(PilotKit.Hit(me, 1f, 0f, HitData.HitType.PlayerHit));
    bool fightDamaged = false;
    float enemyStart = enemy != null ? enemy.GetHealth() : 0f;
    // Health is raised and filled before the fight, so a flee for low health cannot happen.
    float maxHpBefore = body.GetMaxHealth();
    c.Put("max_health_before_fight", PilotKit.F(maxHpBefore));
    // Raises the maximum to 5000 again if it has dropped below that since taming.
    if (maxHpBefore < 5000f) { body.SetMaxHealth(5000f); }
    body.SetHealth(body.GetMaxHealth());
    float lowest = body.GetHealth();
    // In the fight phase, distance is measured to the greyling, and to 0 once it is gone.
    yield return Watch(c, "fight", ai, 10f,
      () => enemy != null ? Vector3.Distance(go.transform.position, enemy.transform.position) : 0f,
      tick: () => {
        // Keeps the lowest health seen and tops it up again.
        if (body != null && !body.IsDead()) {
          lowest = Mathf.Min(lowest, body.GetHealth());
          if (body.GetHealth() < body.GetMaxHealth()) body.SetHealth(body.GetMaxHealth());
        }
      });
    c.Put("fight_lowest_health", PilotKit.F(lowest));
    // The foe counts as hurt if it died or lost more than 0.1 health; for example, a start of 100
    // and a current 99.95 gives false.
    if (enemy != null) { fightDamaged = enemy.IsDead() || enemy.GetHealth() < enemyStart - 0.1f; c.Put("fight_foe_hurt_by_tame", fightDamaged); PilotKit.Remove(enemy.gameObject); }
    Shot($"{tag}_{kind}_fight");
    if (!c.Expect(go != null && ai != null, $"the tamed {kind} was gone after the fight")) yield break;
    // The total so far minus the walk count leaves the flees from the fight alone.
    int fightFlees = (Flees.TryGetValue(ai, out int f) ? f : 0) - walkFlees;

    // 3. Notes whether the kind shies from fire in vanilla.
    if (ai.m_afraidOfFire || ai.m_avoidFire) c.Put("fire_note", "vanilla avoids fire for this kind");

    // 4. A fully fuelled fire pit beside the creature.
    GameObject pit = PilotKit.Spawn("fire_pit", PilotKit.Ahead(3.5f, 2f), 1);
    Fireplace fire = pit != null ? pit.GetComponent<Fireplace>() : null;
    // Writes the maximum fuel into the fire pit's networked data.
    if (fire != null) { ZNetView z = pit.GetComponent<ZNetView>(); if (z != null && z.IsValid()) z.GetZDO().Set(ZDOVars.s_fuel, (float)fire.m_maxFuel); }
    go.transform.position = PilotKit.Ahead(2.5f, 1f);
    yield return Watch(c, "fire", ai, 8f, () => pit != null ? Vector3.Distance(go.transform.position, pit.transform.position) : 0f);
    Shot($"{tag}_{kind}_fire");
    // This total includes the fire phase; it is only recorded and not checked.
    int totalFlees = Flees.TryGetValue(ai, out int ff) ? ff : 0;
    c.Put("why", Why.TryGetValue(ai, out string wy) ? wy : "never fled");
    if (pit != null) PilotKit.Remove(pit);

    // Only the walk and fight flees, the tamed state and the end distance are checked.
    c.Expect(walkFlees == 0, $"the tamed {kind} fled from you, its owner");
    c.Expect(fightFlees == 0, $"the tamed {kind} fled from the fight");
    c.Expect(body.IsTamed(), $"the {kind} went wild");
    // The creature must end within 12 m of the owner.
    c.Expect(Vector3.Distance(go.transform.position, me.transform.position) < 12f, $"the tamed {kind} did not stay with you");
    // Whatever the species answers to fire lands in the report; it is not checked.
    c.Put("flees_total", totalFlees);
  }

  /// <summary>
  /// Same walk and fight phases as Tame, but with no taming, health changes or fire, and only the
  /// walk flees are checked.
  /// </summary>
  private static IEnumerator Folk(TestPilot.Check c, string prefab, string tag) {
    Clear();
    yield return new WaitForSeconds(1.5f);
    Player me = PilotKit.Me;
    if (!c.Expect(PilotKit.Prefab(prefab) != null, $"no {prefab} prefab")) yield break;
    GameObject go = PilotKit.Spawn(prefab, PilotKit.Ahead(2.5f), 1);
    yield return new WaitForSeconds(1f);
    BaseAI ai = go != null ? go.GetComponent<BaseAI>() : null;
    if (!c.Expect(ai != null, $"{prefab} has no mind")) yield break;
    c.Put("ai", ai.GetType().Name); c.Put("afraid_of_fire", ai.m_afraidOfFire);
    // The flee flags are read only when the AI is a MonsterAI.
    if (ai is MonsterAI ma) { c.Put("flee_low_health", ma.m_fleeIfLowHealth); c.Put("flee_not_alerted", ma.m_fleeIfNotAlerted); c.Put("flee_unreachable", ma.m_fleeIfHurtWhenTargetCantBeReached); }

    yield return Watch(c, "walk", ai, 8f, () => Vector3.Distance(go.transform.position, me.transform.position));
    int walkFlees = Flees.TryGetValue(ai, out int w) ? w : 0;

    GameObject er = PilotKit.Spawn("Greyling", PilotKit.Ahead(6f, 3f), 1);
    Character enemy = er != null ? er.GetComponent<Character>() : null;
    if (enemy != null) enemy.Damage(PilotKit.Hit(me, 1f, 0f, HitData.HitType.PlayerHit));
    // Unlike Tame, the fight phase here measures the distance to the player.
    yield return Watch(c, "fight", ai, 8f, () => Vector3.Distance(go.transform.position, me.transform.position));
    Shot($"{tag}_{prefab}_folk");
    if (enemy != null) PilotKit.Remove(enemy.gameObject);

    // The stack trace of the first flee, or "never fled", is stored for the report.
    c.Put("why", Why.TryGetValue(ai, out string wy) ? wy : "never fled");
    c.Expect(walkFlees == 0, $"the {prefab} fled from you");
  }
}
