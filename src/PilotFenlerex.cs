/*
 * Runs in-game checks for four features: resting on a bench by a fire, tame pen pieces and
 * feeders, chest tag filtering, and the player's share of damage against built pieces. Register
 * adds four coroutine suites by name to TestPilot.Suites. Each suite sets the config it needs,
 * either locally or by asking a remote server, then runs its checks in order through t.Run, and
 * calls Clean when it reaches its end. Objects spawned through Put collect in the shared Made list
 * until Clean removes them. The rest checks share the bench and fire held in _bench and _fire, so
 * Rules must run before Skip and AmbushRun can use them.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Checks for the rest bench, the tame pen pieces, chest tags and your damage to built pieces.
/// </summary>
internal static class PilotFenlerex
{
  /// <summary>
  /// Holds every object Put spawned, kept until Clean removes them. Feeding, Water and Hay also
  /// remove some of their own objects directly.
  /// </summary>
  private static readonly List<GameObject> Made = new();
  /// <summary>
  /// The bench built by Rules. Skip and AmbushRun reuse it, so they depend on Rules having run
  /// first in the rest suite.
  /// </summary>
  private static GameObject _bench;
  /// <summary>
  /// The fire pit Rules places beside the bench. Skip refuses to run when it is null.
  /// </summary>
  private static GameObject _fire;

  internal static void Register()
  {
    // Each suite is stored under the same key its checks report through t.Run, so restbench,
    // tamepens, storagetags and piecedamage name both the suite and its results.
    TestPilot.Suites["restbench"] = Rest;
    TestPilot.Suites["tamepens"] = Pens;
    TestPilot.Suites["storagetags"] = Tags;
    TestPilot.Suites["piecedamage"] = Damage;
  }

  /// <summary>
  /// Places a prefab and remembers it for cleaning up.
  /// Pieces that are not creatures are set on the solid ground the ZoneSystem
  /// reports under the spot.
  /// </summary>
  private static GameObject Put(string prefab, Vector3 at)
  {
    // The prefab is looked up here only to decide on ground snapping. A Piece that is not a
    // Character, such as a bench or wall, is moved to the solid height plus 0.02 m, while a Boar
    // keeps the y it was given. If the ZoneSystem finds no solid height, the spot is left as
    // passed.
    GameObject original = PilotKit.Prefab(prefab);
    if (original != null && original.GetComponent<Piece>() != null &&
        original.GetComponent<Character>() == null && ZoneSystem.instance != null)
      if (ZoneSystem.instance.GetSolidHeight(at, out float ground))
        at.y = ground + 0.02f;
    // Only objects that actually spawned are tracked, so a failed spawn returns null and leaves
    // Made unchanged.
    GameObject go = PilotKit.Spawn(prefab, at);
    if (go != null)
      Made.Add(go);
    return go;
  }

  private static void Clean()
  {
    // Removes objects in spawn order and then empties the list, so a second call has nothing left
    // to remove.
    foreach (GameObject go in Made)
      PilotKit.Remove(go);
    Made.Clear();
  }

  /// <summary>The game's network time in seconds.</summary>
  private static double Now => ZNet.instance.GetTimeSeconds();

  private static IEnumerator Snap(string name, TestPilot.Check c)
  {
    // Waiting for the end of the frame lets the capture take the fully drawn frame.
    yield return new WaitForEndOfFrame();
    // Screenshots go to a shots folder beside OutDir. Each file name carries the run's Tag, so
    // runs with different tags get separate images.
    string dir = System.IO.Path.GetFullPath(System.IO.Path.Combine(TestPilot.Instance.OutDir, "..", "shots"));
    System.IO.Directory.CreateDirectory(dir);
    string file = System.IO.Path.Combine(dir, name + "_" + TestPilot.Instance.Tag + ".png");
    // ScreenCapture is found by name through reflection. If the type or method is not found, the
    // null-conditional calls do nothing and no image is written, but the path is still recorded.
    System.Type t = System.Type.GetType("UnityEngine.ScreenCapture, UnityEngine.ScreenCaptureModule");
    t?.GetMethod("CaptureScreenshot", new[] { typeof(string) })?.Invoke(null, new object[] { file });
    c.Put("shot_" + name, file);
    // One second of real time passes before the check goes on, and this wait is unaffected by the
    // game's time scale.
    yield return new WaitForSecondsRealtime(1f);
  }

  // ---------------------------------------------------------------------------
  //
  // 1. resting by a fire
  //
  // ---------------------------------------------------------------------------

  private static IEnumerator Rest(TestPilot t)
  {
    // On a local world the config is written directly, with the ambush chance at 0 so the rest
    // checks cannot turn into an ambush. On a remote server only the on/off setting is requested,
    // and only when the bench is off.
    if (!PilotKit.Remote)
    {
      PilotKit.Cfg("2 - Player", "Rest bench", "Vote");
      PilotKit.Cfg("2 - Player", "Rest bench ambush chance", 0f);
      PilotKit.Cfg("2 - Player", "Rest bench food cost", 1f);
    }
    else if (!RestBench.On)
      yield return PilotKit.ServerCfg("2 - Player", "Rest bench", "Everyone nearby", () => RestBench.On);

    yield return new WaitForSeconds(1f);

    // If the bench is still off, one skipped check is recorded under the same name as the first
    // real check, and the suite ends without building anything.
    if (!RestBench.On)
    {
      yield return t.Run("restbench", "bench is in the hammer", c =>
      {
        c.Skip("Rest bench is off " + (PilotKit.Remote
          ? "on this server and the server did not take the change"
          : "in this config"));
      });
      yield break;
    }

    // Reads the prefab rather than a placed piece: it checks m_enabled on its Piece, and looks for
    // a Chair anywhere in its children, inactive ones included through the true argument.
    yield return t.Run("restbench", "bench is in the hammer", c =>
    {
      GameObject prefab = PilotKit.Prefab("MP_RestBench");
      Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
      c.Put("mode", RestBench.Mode != null ? RestBench.Mode.Value : "");
      c.Put("enabled", piece != null && piece.m_enabled);
      c.Put("chair", prefab != null && prefab.GetComponentInChildren<Chair>(true) != null);
      c.Expect(RestBench.On, "Rest bench is off");
      c.Expect(piece != null && piece.m_enabled, "no rest bench piece in the hammer");
    });

    // Rules builds _bench and _fire, which the next check and the ambush check then use.
    yield return t.Run("restbench", "it only rests on a full belly by a fire", c => Rules(c), 60f);
    yield return t.Run("restbench", "resting moves the day on and eats the meals", c => Skip(c), 90f);

    // The ambush chance is set in the local config only, so this runs on a
    // local world alone.
    if (!PilotKit.Remote)
    {
      // With chance 1 the next rest has to turn into an ambush. The chance is put back to 0 once
      // that check is done.
      PilotKit.Cfg("2 - Player", "Rest bench ambush chance", 1f);
      yield return new WaitForSeconds(0.5f);
      yield return t.Run("restbench", "an ambush cuts the rest short", c => AmbushRun(c), 90f);
      PilotKit.Cfg("2 - Player", "Rest bench ambush chance", 0f);
    }

    Clean();
  }

  /// <summary>
  /// Sets the local clock to the morning of the next day.
  /// Does nothing on a remote server.
  /// </summary>
  private static void Morning()
  {
    // Only the local clock is moved here. Daytime handles the remote case by asking the server.
    if (PilotKit.Remote || EnvMan.instance == null)
      return;
    double len = EnvMan.instance.m_dayLengthSec;
    // Jumps to 30% into the next whole day. Example: with a day length of 1800 s and a current
    // time of 4000 s, floor(2.22) + 1 = 3, so the time becomes 3 × 1800 + 540 = 5940 s.
    double next = System.Math.Floor(Now / len) + 1d;
    ZNet.instance.SetNetTime(next * len + len * 0.3d);
  }

  /// <summary>
  /// Makes sure it is day.
  /// On a remote server, if it is night, the server is asked to set the time
  /// to morning and the check waits for it.
  /// </summary>
  private static IEnumerator Daytime(TestPilot.Check c)
  {
    Morning();
    if (!PilotKit.Remote)
      yield break;
    // A step of 0 or more is treated as day, where the bench will rest. A negative step is treated
    // as night.
    if (RestBench.Step(out _) >= 0)
      yield break;
    // Asks the server for morning, then polls every 0.5 s for up to 15 s until the step turns
    // non-negative. The time waited is recorded, and the check goes on even if night persists,
    // leaving Rules to skip.
    AdminTools.Execute("settime morning", AdminTools.Source.Panel);
    float waited = 0f;
    while (waited < 15f && RestBench.Step(out _) < 0)
    {
      waited += 0.5f;
      yield return new WaitForSeconds(0.5f);
    }
    c.Put("server_morning_after_s", waited);
  }

  /// <summary>
  /// The bench rests only by daylight and only with a full belly and a fire at hand.
  /// </summary>
  private static IEnumerator Rules(TestPilot.Check c)
  {
    Player p = PilotKit.Me;
    yield return Daytime(c);
    yield return new WaitForSeconds(2f);

    // The step is recorded together with the day fraction. A negative step ends the check as
    // skipped rather than failed.
    int step = RestBench.Step(out _);
    c.Put("step", step);
    c.Put("fraction", EnvMan.instance.GetDayFraction());
    if (step < 0)
    {
      c.Skip("it is night on this world right now, the bench refuses by design");
      yield break;
    }

    // The bench goes 2.5 m ahead with no side offset. One second passes before its Chair is looked
    // up in the spawned object.
    Vector3 apart = PilotKit.Ahead(2.5f, 0f);
    _bench = Put("MP_RestBench", apart);
    yield return new WaitForSeconds(1f);
    Chair chair = _bench != null ? _bench.GetComponentInChildren<Chair>() : null;
    if (!c.Expect(chair != null, "bench has no seat"))
      yield break;

    // The player faces the bench before the hover text is read. The text only has to contain the
    // rest offer built for the same step, with Plain applied to both sides.
    PilotDev5.Face(p, _bench.transform.position);
    string hover = PilotKit.Plain(chair.GetHoverText());
    c.Put("hover", hover);
    c.Expect(hover.Contains(PilotKit.Plain(Loc.T("rest_hover", RestBench.Until(step)))),
      "hover does not offer a rest");

    // No fire and no food, so it refuses.
    p.ClearFood();
    // With no food and no fire, either refusal message passes, because both blockers are missing
    // and the check does not fix which one Problem reports.
    string blocked = RestBench.Problem(p, _bench.transform.position);
    c.Put("no_fire_no_food", blocked);
    c.Expect(blocked == Loc.T("rest_nofire") || blocked == Loc.T("rest_hungry"),
      "rested with no fire and no food");

    // A fire pit close by must count.
    _fire = Put("fire_pit", _bench.transform.position + _bench.transform.right * 2.2f);
    // Three seconds pass after the fire pit is placed 2.2 m to the bench's right, before FireNear
    // is asked.
    yield return new WaitForSeconds(3f);
    c.Put("fire_near", RestBench.FireNear(_bench.transform.position));
    c.Expect(RestBench.FireNear(_bench.transform.position), "a lit fire pit 2 m away does not count");
    // Once the fire is found, hunger is the only blocker left, so Problem must return exactly the
    // hungry message.
    string stillEmpty = RestBench.Problem(p, _bench.transform.position);
    c.Put("fire_no_food", stillEmpty);
    c.Expect(stillEmpty == Loc.T("rest_hungry"), "rested on an empty belly");

    // Three different foods are eaten. An empty string from Problem then means the rest is
    // allowed.
    foreach (string food in new[] { "CookedMeat", "Raspberry", "Blueberries" })
      p.EatFood(PilotKit.Make(food, 1));
    yield return new WaitForSeconds(0.5f);
    string fed = RestBench.Problem(p, _bench.transform.position);
    c.Put("fed_by_fire", fed);
    c.Expect(fed.Length == 0, "still refused with three meals by a fire: " + fed);

    yield return Snap("restbench_fire", c);
  }

  /// <summary>
  /// Sums the remaining time on every food the player carries. Eating a meal raises this number and
  /// resting is expected to lower it.
  /// </summary>
  private static float FoodLeft(Player p)
  {
    float left = 0f;
    foreach (Player.Food f in p.GetFoods())
      left += f.m_time;
    return left;
  }

  /// <summary>
  /// Resting moves the day forward and eats the meals.
  /// </summary>
  private static IEnumerator Skip(TestPilot.Check c)
  {
    Player p = PilotKit.Me;
    // Skip depends on the bench and fire from Rules. If Rules skipped at night or stopped early,
    // there is nothing to rest on.
    if (_bench == null || _fire == null)
    {
      c.Skip("the last check built no bench, so there is nothing to rest on");
      yield break;
    }
    // Step also returns the target time in to, which the settle loop below waits for.
    if (RestBench.Step(out double to) < 0)
    {
      c.Skip("night, nothing to rest through");
      yield break;
    }

    double before = Now;
    float food = FoodLeft(p);
    // LastAnswer is cleared so the wait below sees only the answer to this request.
    RestBench.LastAnswer = "";
    c.Put("time_before", before);
    c.Put("aim", to);
    c.Put("food_before", food);

    // The vanilla rest request is answered with the bench's own question.
    Chair chair = _bench.GetComponentInChildren<Chair>();
    // The patch method is called by reflection with the chair and the player. A false return is
    // taken to mean the bench stopped the vanilla rest.
    bool intercepted = !(bool)AccessTools.Method(typeof(RestBenchPatches), "Rest")
      .Invoke(null, new object[] { chair, p, false, true, false });
    c.Put("intercepted", intercepted);

    float waited = 0f;
    // Polls every 0.5 s for up to 20 s until an answer arrives. The answer is compared as the key
    // rest_rested, not as translated text.
    while (RestBench.LastAnswer.Length == 0 && waited < 20f)
    {
      waited += 0.5f;
      yield return new WaitForSeconds(0.5f);
    }
    c.Put("answer", RestBench.LastAnswer);
    c.Expect(RestBench.LastAnswer == "rest_rested", "no rest granted: " + RestBench.LastAnswer);

    // The skip may land some time after the answer, so wait for the clock.
    float settle = 0f;
    // Keeps waiting, one second at a time for up to 60 s, while the clock is more than 5 s short
    // of the target and a skip length has been recorded.
    while (settle < 60f && (Now < to - 5d && RestBench.LastSkipped > 0))
    {
      settle += 1f;
      yield return new WaitForSeconds(1f);
    }
    c.Put("skip_took", settle);

    double after = Now;
    c.Put("time_after", after);
    c.Put("skipped", RestBench.LastSkipped);
    c.Put("food_after", FoodLeft(p));
    c.Put("step_after", RestBench.Step(out _));
    // The clock must move by at least 90% of the skipped time, and the food total must drop by
    // more than half of it. Example: a 600 s skip needs at least 540 s more on the clock and over
    // 300 s less food time.
    c.Expect(after - before >= RestBench.LastSkipped * 0.9, "time did not move on");
    c.Expect(FoodLeft(p) < food - RestBench.LastSkipped * 0.5f, "meals were not eaten");

    yield return Snap("restbench_after", c);
  }

  /// <summary>
  /// Chance 1, so an ambush fires on this rest.
  /// The answer is an ambush and creatures come.
  /// </summary>
  private static IEnumerator AmbushRun(TestPilot.Check c)
  {
    Player p = PilotKit.Me;
    // Uses _bench from Rules and only the local Morning, since this check runs on a local world
    // alone.
    Morning();
    yield return new WaitForSeconds(2f);
    // The player eats three foods so that hunger cannot be the answer.
    foreach (string food in new[] { "CookedMeat", "Raspberry", "Blueberries" })
      p.EatFood(PilotKit.Make(food, 1));
    int before = Character.GetAllCharacters().Count(x => !x.IsPlayer());
    RestBench.LastAnswer = "";
    // Asks the bench directly rather than through the chair patch. It then waits up to 20 s for an
    // answer and 2 s more for creatures to appear.
    RestBench.Ask(p, _bench.transform.position);
    float waited = 0f;
    while (RestBench.LastAnswer.Length == 0 && waited < 20f)
    {
      waited += 0.5f;
      yield return new WaitForSeconds(0.5f);
    }
    yield return new WaitForSeconds(2f);
    // Foes are all non-player characters within 25 m of the player. The check needs both the
    // ambush answer and at least two such creatures.
    List<Character> foes = Character.GetAllCharacters()
      .Where(x => !x.IsPlayer() && Vector3.Distance(x.transform.position, p.transform.position) < 25f).ToList();
    c.Put("answer", RestBench.LastAnswer);
    c.Put("ambush", RestBench.LastAmbush);
    c.Put("foes", string.Join(",", foes.Select(x => x.name).ToArray()));
    c.Expect(RestBench.LastAnswer == "rest_ambush" && RestBench.LastAmbush, "no ambush at chance 1");
    c.Expect(foes.Count >= 2, "no creatures came");
    // The creatures are removed here because Put did not spawn them, so Clean does not know about
    // them.
    foreach (Character x in foes)
      PilotKit.Remove(x.gameObject);
  }

  // ---------------------------------------------------------------------------
  //
  // 2. tame boars, their pen and hungry pantry
  //
  // ---------------------------------------------------------------------------

  private static IEnumerator Pens(TestPilot t)
  {
    // Locally all five settings are written, including the trough look and letting tames eat from
    // chests. A remote server is asked for three of them, and each request is waited on through
    // its own predicate.
    if (!PilotKit.Remote)
    {
      PilotKit.Cfg("1 - Quality of Life", "Tame pen pieces", true);
      PilotKit.Cfg("1 - Quality of Life", "Separate tame and companion feeders", true);
      PilotKit.Cfg("1 - Quality of Life", "Tame feeder look", "Trough");
      PilotKit.Cfg("1 - Quality of Life", "Tames eat from nearby chests", true);
      PilotKit.Cfg("7 - Companions", "Feeder look", "Small table");
    }
    else
    {
      yield return PilotKit.ServerCfg("1 - Quality of Life", "Tame pen pieces", true, () => TamePens.On);
      yield return PilotKit.ServerCfg("1 - Quality of Life", "Separate tame and companion feeders", true, () => TamePens.SeparateOn);
      yield return PilotKit.ServerCfg("7 - Companions", "Feeder look", "Small table", () => CompanionFeeder.WantsSmall());
    }
    yield return new WaitForSeconds(1f);
    // Both the pen pieces and the separate feeders must be on, because the feeding check tests
    // that separation.
    if (!TamePens.On || !TamePens.SeparateOn)
    {
      yield return t.Run("tamepens", "pen pieces are in the hammer", c =>
      {
        c.Skip("Tame pen pieces or Separate tame and companion feeders is off " + (PilotKit.Remote
          ? "on this server and the server did not take the change"
          : "in this config"));
      });
      yield break;
    }

    yield return t.Run("tamepens", "pen pieces are in the hammer", c =>
    {
      // Each prefab is reported as on, off or missing, so a failure shows which one it was.
      foreach (string name in new[] { "MP_TameFeeder", "MP_WaterTrough", "MP_HayBale" })
      {
        GameObject go = PilotKit.Prefab(name);
        Piece p = go != null ? go.GetComponent<Piece>() : null;
        c.Put(name, p != null ? (p.m_enabled ? "on" : "off") : "missing");
        c.Expect(p != null && p.m_enabled, name + " not in the hammer");
      }
    });

    // Looks places a water trough that Feeding then removes, and Clean at the end takes whatever
    // Put still tracks.
    yield return t.Run("tamepens", "the looks build", c => Looks(c), 40f);
    yield return t.Run("tamepens", "a hungry boar eats from the tame feeder, not the companion one", c => Feeding(c), 90f);
    yield return t.Run("tamepens", "the water trough keeps a tame fed longer", c => Water(c), 40f);
    yield return t.Run("tamepens", "hay keeps an egg warm", c => Hay(c), 60f);
    Clean();
  }

  /// <summary>World space size of the enabled renderers under a transform.</summary>
  private static Vector3 Size(Transform root)
  {
    // A null root, or one with no enabled renderer, gives zero size, which fails the size rule in
    // Looks.
    if (root == null)
      return Vector3.zero;
    bool any = false;
    Bounds box = default;
    foreach (Renderer r in root.GetComponentsInChildren<Renderer>())
    {
      if (r == null || !r.enabled)
        continue;
      // The first bounds are copied rather than encapsulated, because growing the default Bounds
      // would stretch the box out to the world origin.
      if (any)
        box.Encapsulate(r.bounds);
      else
      {
        box = r.bounds;
        any = true;
      }
    }
    return any ? box.size : Vector3.zero;
  }

  private static IEnumerator Looks(TestPilot.Check c)
  {
    Player p = PilotKit.Me;
    // The three pen pieces stand 2.5 m apart at 3 m ahead, and the companion feeder stands further
    // out at 5.5 m.
    GameObject feeder = Put("MP_TameFeeder", PilotKit.Ahead(3f, -2.5f));
    GameObject water = Put("MP_WaterTrough", PilotKit.Ahead(3f, 0f));
    GameObject hay = Put("MP_HayBale", PilotKit.Ahead(3f, 2.5f));
    GameObject companion = Put("MP_CompanionFeeder", PilotKit.Ahead(5.5f, 0f));
    yield return new WaitForSeconds(2f);

    // The tame feeder's look is checked on its MP_Trough child. It must be active, between 0.2 and
    // 1 m high, under 2 m across either way, and use a mesh whose name has no "snow" in any letter
    // case.
    Transform trough = feeder != null ? feeder.transform.Find("MP_Trough") : null;
    c.Put("feeder_trough_active", trough != null && trough.gameObject.activeInHierarchy);
    c.Expect(trough != null && trough.gameObject.activeInHierarchy, "tame feeder shows no trough");
    Vector3 size = Size(trough);
    c.Put("feeder_trough_size", size.ToString("F2"));
    c.Expect(size.y > 0.2f && size.y < 1f && size.x < 2f && size.z < 2f, "tame feeder trough is not a low trough");
    MeshFilter mesh = trough != null ? trough.GetComponentInChildren<MeshFilter>() : null;
    c.Put("feeder_trough_mesh", mesh != null && mesh.sharedMesh != null ? mesh.sharedMesh.name : "");
    c.Expect(mesh != null && mesh.sharedMesh != null && mesh.sharedMesh.name.IndexOf("snow", System.StringComparison.OrdinalIgnoreCase) < 0,
      "tame feeder trough is cut from snow");

    // The water and hay checks only need the child to exist. Their material names are recorded for
    // reading.
    Transform water2 = water != null ? water.transform.Find("MP_Trough/Water") : null;
    c.Put("water_material", water2 != null ? water2.GetComponent<MeshRenderer>().sharedMaterial.name : "");
    c.Expect(water2 != null, "water trough has no water");

    c.Put("hay_material", hay != null && hay.transform.Find("Bale") != null
      ? hay.transform.Find("Bale").GetComponent<MeshRenderer>().sharedMaterial.name : "");
    c.Put("water_listed", TamePens.Waters.Count);
    c.Put("hay_listed", TamePens.Hays.Count);
    c.Expect(TamePens.Waters.Count > 0 && TamePens.Hays.Count > 0, "pen pieces not tracked");

    Transform table = companion != null ? companion.transform.Find("MP_FeederSmallTable") : null;
    c.Put("companion_small_table", table != null && table.gameObject.activeInHierarchy);
    c.Expect(table != null && table.gameObject.activeInHierarchy, "companion feeder has no small table look");
    // Whether the tame feeder also counts as a companion feeder is recorded along with its hover
    // text, without any expectation.
    c.Put("tame_feeder_is_feeder", CompanionFeeder.IsFeeder(feeder.GetComponent<Container>()));
    c.Put("tame_feeder_hover", PilotKit.Plain(feeder.GetComponent<Container>().GetHoverText()));

    PilotDev5.Face(p, water.transform.position);
    yield return new WaitForSeconds(0.5f);
    yield return Snap("tamepens_pieces", c);
  }

  /// <summary>
  /// Winds the last feeding mark back to three fed durations plus 10 s before now. Example: an
  /// m_fedDuration of 600 s puts the mark 1810 s in the past. The value is written in TimeSpan
  /// ticks of 100 ns, to match the network time's Ticks.
  /// </summary>
  private static void Hungry(GameObject go)
  {
    // s_tameLastFeeding is stored in ticks of the network time.
    ZDO zdo = go.GetComponent<ZNetView>().GetZDO();
    Tameable tame = go.GetComponent<Tameable>();
    zdo.Set(ZDOVars.s_tameLastFeeding,
      ZNet.instance.GetTime().Ticks - System.TimeSpan.FromSeconds(tame.m_fedDuration * 3f + 10f).Ticks);
  }

  private static IEnumerator Feeding(TestPilot.Check c)
  {
    // Water troughs already listed are removed first. The Water check shows that a trough can
    // change IsHungry, which could keep this boar from getting hungry.
    foreach (var old in TamePens.Waters.ToList())
      if (old != null)
        PilotKit.Remove(old.gameObject);
    // The boar stands 12 m ahead, with the tame feeder 3 m to one world side and the companion
    // feeder 3 m to the other, so both feeders are equally far from it.
    Vector3 spot = PilotKit.Ahead(12f, 0f);
    GameObject feeder = Put("MP_TameFeeder", spot + Vector3.right * 3f);
    GameObject companionFeeder = Put("MP_CompanionFeeder", spot + Vector3.left * 3f);
    GameObject boar = Put("Boar", spot);
    yield return new WaitForSeconds(1.5f);
    if (!c.Expect(feeder != null && companionFeeder != null && boar != null &&
        feeder.GetComponent<Container>() != null && companionFeeder.GetComponent<Container>() != null,
        "could not build the feeders and the boar: tame feeder " + (feeder != null) +
        ", companion feeder " + (companionFeeder != null) + ", boar " + (boar != null)))
      yield break;

    // Tame is called through Traverse. Both feeders then get the same five raspberries, so a count
    // below five shows which feeder was eaten from.
    Traverse.Create(boar.GetComponent<Tameable>()).Method("Tame").GetValue();
    feeder.GetComponent<Container>().GetInventory().AddItem(PilotKit.Prefab("Raspberry"), 5);
    companionFeeder.GetComponent<Container>().GetInventory().AddItem(PilotKit.Prefab("Raspberry"), 5);
    Hungry(boar);

    yield return new WaitForSeconds(1f);
    c.Put("hungry", boar.GetComponent<Tameable>().IsHungry());
    c.Put("pens_on", TamePens.On);
    c.Put("pantry_on", TamePantry.Enabled);
    c.Put("separate", TamePens.SeparateOn);
    c.Put("boar_owner", boar.GetComponent<ZNetView>().IsOwner());
    c.Put("feeder_owner", feeder.GetComponent<ZNetView>().IsOwner());

    // Polls each second for up to 60 s while the boar stays hungry. Unity's null check also ends
    // the wait if the boar is destroyed.
    float waited = 0f;
    while (waited < 60f && boar != null && boar.GetComponent<Tameable>().IsHungry())
    {
      waited += 1f;
      yield return new WaitForSeconds(1f);
    }
    if (!c.Expect(boar != null, "the boar was gone after " + waited + " s"))
      yield break;
    c.Put("tame_feeder_standing", feeder != null);
    c.Put("companion_feeder_standing", companionFeeder != null);
    if (!c.Expect(feeder != null && companionFeeder != null,
        "a feeder broke while the boar was hungry: tame feeder " + (feeder != null) +
        ", companion feeder " + (companionFeeder != null)))
      yield break;

    MonsterAI mon = boar.GetComponent<MonsterAI>();
    if (mon != null)
    {
      // Asks TamePantry's Find, through Traverse, which container the pantry would pick, and
      // records it together with the AI's state. None of these values has an expectation.
      Container found = Traverse.Create(typeof(TamePantry)).Method("Find", new object[] { mon, boar.transform.position }).GetValue<Container>();
      c.Put("pantry_finds", found == null ? "nothing" :
        found.gameObject == feeder ? "the tame feeder"
        : found.gameObject == companionFeeder ? "the companion feeder"
        : found.name);
      c.Put("ai_enabled", mon.enabled);
      c.Put("alerted", mon.IsAlerted());
      c.Put("target", mon.GetTargetCreature() != null ? mon.GetTargetCreature().name : "");
      c.Put("sleeping", mon.IsSleeping());
      c.Put("boar_to_tame_feeder", Vector3.Distance(boar.transform.position, feeder.transform.position));
      c.Put("fire_near", EffectArea.IsPointInsideArea(boar.transform.position, EffectArea.Type.Fire, 6f) != null);
    }
    int left = feeder.GetComponent<Container>().GetInventory().CountItems("$item_raspberries");
    int sameLeft = companionFeeder.GetComponent<Container>().GetInventory().CountItems("$item_raspberries");
    c.Put("waited", waited);
    c.Put("fed", !boar.GetComponent<Tameable>().IsHungry());
    c.Put("tame_feeder_left", left);
    c.Put("companion_feeder_left", sameLeft);
    // The boar must end up fed, and the tame feeder must have lost at least one raspberry.
    c.Expect(!boar.GetComponent<Tameable>().IsHungry(), "boar stayed hungry");
    c.Expect(left < 5, "boar did not eat from the tame feeder");
    // With separate feeders on, the companion feeder keeps its 5.
    c.Expect(sameLeft == 5, "boar ate from the companion feeder with separate feeders on");

    PilotDev5.Face(PilotKit.Me, boar.transform.position);
    yield return Snap("tamepens_boar_fed", c);
    PilotKit.Remove(boar);
  }

  /// <summary>
  /// Water in the trough keeps the boar fed longer than eating alone would.
  /// The boar's feeding mark is wound back: without water it is hungry, with
  /// water it is not, and much later it is hungry again.
  /// </summary>
  private static IEnumerator Water(TestPilot.Check c)
  {
    Vector3 spot = PilotKit.Ahead(5f, -6f);
    GameObject boar = Put("Boar", spot);
    yield return new WaitForSeconds(1.5f);
    Traverse.Create(boar.GetComponent<Tameable>()).Method("Tame").GetValue();
    Tameable tame = boar.GetComponent<Tameable>();
    MonsterAI mon = boar.GetComponent<MonsterAI>();
    // The AI is turned off after taming, so the boar does not walk away from the spot where the
    // trough is then placed.
    if (mon != null)
      mon.enabled = false;
    // Two feeding marks bracket the trough's effect. Example: with an m_fedDuration of 600 s, the
    // first mark is 720 s ago and must read hungry without water but fed once the trough is 2 m
    // ahead. The second mark is 1020 s ago and must read hungry again, so with the trough the fed
    // span ends between 1.2 and 1.7 fed durations.
    ZDO boarZdo = boar.GetComponent<ZNetView>().GetZDO();
    // A feeding mark in the past, just past what the food alone would hold.
    boarZdo.Set(ZDOVars.s_tameLastFeeding,
      ZNet.instance.GetTime().Ticks - System.TimeSpan.FromSeconds(tame.m_fedDuration * 1.2f).Ticks);
    bool before = tame.IsHungry();

    GameObject water = Put("MP_WaterTrough", boar.transform.position + Vector3.forward * 2f);
    yield return new WaitForSeconds(1f);
    bool withWater = tame.IsHungry();
    // Well past the water as well, so only the food is left.
    boarZdo.Set(ZDOVars.s_tameLastFeeding,
      ZNet.instance.GetTime().Ticks - System.TimeSpan.FromSeconds(tame.m_fedDuration * 1.7f).Ticks);
    bool worn = tame.IsHungry();
    c.Put("hungry_without_water", before);
    c.Put("hungry_with_water", withWater);
    c.Put("hungry_with_water_much_later", worn);
    c.Expect(before, "boar was not hungry to start with");
    c.Expect(!withWater, "water trough did not keep it fed");
    c.Expect(worn, "water trough keeps it fed for ever");

    PilotKit.Remove(boar);
    PilotKit.Remove(water);
  }

  /// <summary>
  /// An egg under a roof with no fire does not grow until a hay bale is put
  /// beside it. The egg's own roof rule must not change under hay.
  /// </summary>
  private static IEnumerator Hay(TestPilot.Check c)
  {
    // A 3 by 3 grid of 2 m wood floors placed 2.6 m up makes a roof about 6 m across over the egg,
    // with no fire placed.
    Vector3 spot = PilotKit.Ahead(4f, 6f);
    var roof = new List<GameObject>();
    for (int dx = -1; dx <= 1; dx++)
      for (int dz = -1; dz <= 1; dz++)
        roof.Add(Put("wood_floor", spot + new Vector3(dx * 2f, 2.6f, dz * 2f)));
    GameObject egg = Put("ChickenEgg", spot + Vector3.up * 0.3f);
    yield return new WaitForSeconds(2f);
    EggGrow grow = egg != null ? egg.GetComponent<EggGrow>() : null;
    if (!c.Expect(grow != null, "no egg"))
      yield break;
    // The egg is made kinematic so it stays at its spot while cover and hay are read.
    Rigidbody rb = egg.GetComponent<Rigidbody>();
    if (rb != null)
      rb.isKinematic = true;

    // Cover and the under-roof flag are read at the egg, both for the report and for the final
    // roof expectation.
    Cover.GetCoverForPoint(egg.transform.position, out float cover, out bool underRoof);
    c.Put("cover", cover);
    c.Put("under_roof", underRoof);

    // The roof requirement is switched off around the first two CanGrow calls, so they measure
    // warmth alone. It is put back before the third call.
    bool roofWas = grow.m_requireUnderRoof;
    grow.m_requireUnderRoof = false;
    bool cold = Traverse.Create(grow).Method("CanGrow").GetValue<bool>();
    // The hay bale goes 1.2 m to the side at about the egg's spawn height. One second passes
    // before CanGrow is asked again.
    Put("MP_HayBale", egg.transform.position + Vector3.right * 1.2f + Vector3.down * 0.3f);
    yield return new WaitForSeconds(1f);
    bool warmed = Traverse.Create(grow).Method("CanGrow").GetValue<bool>();
    grow.m_requireUnderRoof = roofWas;
    bool afterRule = Traverse.Create(grow).Method("CanGrow").GetValue<bool>();
    c.Put("can_grow_with_hay_and_the_eggs_own_roof_rule", afterRule);
    // With the egg's own rule restored, growing must match being under a roof, unless the cover is
    // below the egg's required percentage, which can refuse on its own.
    c.Expect(afterRule == underRoof || cover < grow.m_requireCoverPercentige, "the roof rule changed under hay");
    float time = grow.m_growTime;

    c.Put("can_grow_without_hay", cold);
    c.Put("can_grow_with_hay", warmed);
    c.Put("grow_time", time);
    c.Expect(!cold, "egg grew with no fire and no hay, check the test spot");
    c.Expect(warmed, "hay did not warm the egg");
    PilotDev5.Face(PilotKit.Me, egg.transform.position);
    yield return Snap("tamepens_hay_egg", c);

    // Only the roof is removed here. The egg and hay stay in Made until Clean runs at the end of
    // the suite.
    foreach (GameObject o in roof)
      PilotKit.Remove(o);
  }

  // ---------------------------------------------------------------------------
  //
  // 3 and 9. chest tag prefixes and chest names
  //
  // ---------------------------------------------------------------------------

  private static IEnumerator Tags(TestPilot t)
  {
    yield return new WaitForSeconds(0.5f);
    yield return t.Run("storagetags", "materials except metal", c =>
    {
      // Each line checks one tag text against one item. Exclusions written as except, ! or but not
      // must refuse the item, and both mushroom and mushrooms must work.
      Check(c, "materials except metal", "Wood", true);
      Check(c, "materials except metal", "Iron", false);
      Check(c, "materials except metal", "Copper", false);
      Check(c, "materials, !metal", "Iron", false);
      Check(c, "materials, !metal", "Stone", true);
      Check(c, "materials, !metal", "Wood", true);
      Check(c, "metal", "Iron", true);
      Check(c, "materials", "Iron", true);
      Check(c, "food except mushrooms", "Raspberry", true);
      Check(c, "food except mushrooms", "Mushroom", false);
      Check(c, "food except mushroom", "Raspberry", true);
      Check(c, "food except mushroom", "Mushroom", false);
      Check(c, "materials but not wood", "Wood", false);
      Check(c, "materials but not wood", "Resin", true);
    });

    // Chest names are turned on only in the local config. On a remote server the setting is left
    // as it is.
    if (!PilotKit.Remote)
      PilotKit.Cfg("8 - Containers", "Chest names", true);
    yield return new WaitForSeconds(0.5f);
    yield return t.Run("storagetags", "a chest named with except refuses the left out items", c => Named(c), 30f);
    Clean();
  }

  /// <summary>
  /// Splits the tag with StorageRoutes.Parts and scores the item with PartsScore, both called by
  /// reflection. A score above zero counts as taking the item, and each score is recorded under
  /// "tag | item".
  /// </summary>
  private static void Check(TestPilot.Check c, string tag, string item, bool want)
  {
    ItemDrop.ItemData piece = PilotKit.Make(item, 1);
    string[] parts = (string[])AccessTools.Method(typeof(StorageRoutes), "Parts").Invoke(null, new object[] { tag });
    int score = (int)AccessTools.Method(typeof(StorageRoutes), "PartsScore").Invoke(null, new object[] { parts, piece });
    c.Put(tag + " | " + item, score);
    c.Expect((score > 0) == want, "'" + tag + "' " + (want ? "refuses " : "takes ") + item);
  }

  private static IEnumerator Named(TestPilot.Check c)
  {
    // The name is written straight into the chest's ZDO, under the NameKey read from ChestNames by
    // reflection.
    GameObject chest = Put("piece_chest_wood", PilotKit.Ahead(3f, 0f));
    yield return new WaitForSeconds(1f);
    ZNetView nv = chest.GetComponent<ZNetView>();
    string key = (string)AccessTools.Field(typeof(ChestNames), "NameKey").GetValue(null);
    nv.GetZDO().Set(key, "Materials except Metal");

    // Six seconds pass before NamedFor is asked, using each item's shared name. Iron must be
    // refused and Wood accepted.
    yield return new WaitForSeconds(6f);
    Container box = chest.GetComponent<Container>();
    bool takesIron = StorageRoutes.NamedFor(box, PilotKit.Make("Iron", 1).m_shared.m_name);
    bool takesWood = StorageRoutes.NamedFor(box, PilotKit.Make("Wood", 1).m_shared.m_name);
    c.Put("name", ChestNames.NameOf(box));
    c.Put("takes_iron", takesIron);
    c.Put("takes_wood", takesWood);
    c.Expect(!takesIron, "named chest still takes iron");
    c.Expect(takesWood, "named chest refuses wood");
  }

  // ---------------------------------------------------------------------------
  //
  // 4. your half of hits on built pieces
  //
  // ---------------------------------------------------------------------------

  private static IEnumerator Damage(TestPilot t)
  {
    // Read before the suite puts its own share in, so a remote server can be
    // given back what it had.
    float serverHad = CombatTweaks.PieceShare;
    // Locally the share is written as 0.5. Remotely the server is asked, and the wait ends when
    // the seen share is within 0.01 of 0.5.
    if (!PilotKit.Remote)
      PilotKit.Cfg("4 - Combat", "Your damage to built pieces", 0.5f);
    else
      yield return PilotKit.ServerCfg("4 - Combat", "Your damage to built pieces", 0.5f,
        () => Mathf.Abs(CombatTweaks.PieceShare - 0.5f) < 0.01f);

    yield return new WaitForSeconds(1f);
    // The check measures against the share actually in force. A server that settled on another
    // value below 1 is therefore still checked at that value.
    float inForce = CombatTweaks.PieceShare;
    // A share of 1 or more did not take the change, so there is nothing to measure.
    if (inForce >= 1f)
    {
      yield return t.Run("piecedamage", "your hits on built pieces follow the slider", c =>
      {
        c.Put("share_seen", inForce);
        c.Skip("the server keeps Your damage to built pieces at " + inForce
          + " for its players and did not take the change");
      });
    }
    else
    {
      yield return t.Run("piecedamage", "your hits on built pieces follow the slider", c => Walls(c, inForce), 40f);
    }

    // A remote server is set back to the share it had before, but only if the current share
    // differs from it by more than 0.01.
    if (PilotKit.Remote && Mathf.Abs(serverHad - CombatTweaks.PieceShare) > 0.01f)
      yield return PilotKit.ServerCfg("4 - Combat", "Your damage to built pieces", serverHad,
        () => Mathf.Abs(CombatTweaks.PieceShare - serverHad) < 0.01f);

    // Only a local world runs the zero case, since it needs the config written directly.
    // Afterwards the local share is written as 1.
    if (!PilotKit.Remote)
    {
      // ...and 0 has to leave built pieces alone entirely.
      PilotKit.Cfg("4 - Combat", "Your damage to built pieces", 0f);
      yield return new WaitForSeconds(0.5f);
      yield return t.Run("piecedamage", "at 0 your hits leave built pieces alone", c => Walls(c, 0f), 40f);
      PilotKit.Cfg("4 - Combat", "Your damage to built pieces", 1f);
    }
    Clean();
  }

  /// <summary>
  /// Two walls side by side, one hit by you and one by no one.
  /// The hit you land loses the share, the other one does not.
  /// </summary>
  private static IEnumerator Walls(TestPilot.Check c, float share)
  {
    Player p = PilotKit.Me;
    c.Put("share_seen", CombatTweaks.PieceShare);
    GameObject mine = Put("wood_wall_half", PilotKit.Ahead(3f, -1.5f));
    GameObject wild = Put("wood_wall_half", PilotKit.Ahead(3f, 1.5f));
    yield return new WaitForSeconds(1f);
    // Both walls get the player as creator, so the only difference between them is the attacker
    // named on the hit.
    mine.GetComponent<Piece>().SetCreator(p.GetPlayerID());
    wild.GetComponent<Piece>().SetCreator(p.GetPlayerID());
    WearNTear a = mine.GetComponent<WearNTear>();
    WearNTear b = wild.GetComponent<WearNTear>();
    // The walls' health is read from the world rather than assumed to be full.
    float startA = a.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_health, a.m_health);
    float startB = b.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_health, b.m_health);

    // Both hits carry 40 slash at their own wall's position, and only the first names the player
    // as attacker.
    HitData hit = new();
    hit.m_damage.m_slash = 40f;
    hit.m_point = mine.transform.position;
    hit.SetAttacker(p);
    HitData control = new();
    control.m_damage.m_slash = 40f;
    control.m_point = wild.transform.position;
    // Damage is applied directly. Then 1.5 s pass before the health is read back from each ZDO.
    a.Damage(hit);
    b.Damage(control);
    yield return new WaitForSeconds(1.5f);

    float lostMine = startA - a.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_health, a.m_health);
    float lostWild = startB - b.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_health, b.m_health);
    c.Put("lost_by_your_hit", lostMine);
    c.Put("lost_by_no_one", lostWild);
    // A ratio of -1 marks that the control wall lost nothing.
    c.Put("ratio", lostWild > 0 ? lostMine / lostWild : -1f);
    c.Expect(lostWild > 0, "the control wall took no damage");
    // Your wall's loss must equal the share times the control's loss, within the larger of 0.6 and
    // 5% of the control's loss. Example: if the control loses 40 at share 0.5, a loss of 20 is
    // wanted, within 2. At share 0 your wall may lose at most 2.
    c.Expect(Mathf.Abs(lostMine - lostWild * share) <= Mathf.Max(0.6f, lostWild * 0.05f),
      "your hit did " + lostMine + " instead of " + (lostWild * share));
  }
}
