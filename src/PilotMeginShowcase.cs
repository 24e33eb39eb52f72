/*
 * Registers a suite under the key "meginshow" that drives the loaded Lodge plugin through
 * reflection. It switches the plugin's new packs on in its config, waits for LodgeNet and the
 * admin rank, stages the player on open ground, then swears each power set, casts it at a spawned
 * troll and takes screenshots. The first check sets _asm. Every helper resolves types through it,
 * so nothing after that check can run without it. The boss count, camera distance, time of day and
 * camera effects are overridden inside a try and restored in its finally.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
  // casts each new Megin shape and each combo in front of a staged foe, with the
  // camera framed for the shot, and records what each cast left on the ground.
  internal static class PilotMeginShowcase
  {
    /// <summary>
    /// The key under which Register stores Suite, and the first argument of every t.Run, so every
    /// check here reports under it.
    /// </summary>
    private const string S = "meginshow";

    /// <summary>
    /// The Lodge plugin's assembly, set by the first check; T, Prop and Invoke all go through it,
    /// and T yields null while it is unset.
    /// </summary>
    private static Assembly _asm;

    internal static void Register()
    {
      // Assignment by key replaces any suite already registered under the same key.
      TestPilot.Suites[S] = Suite;
    }

    private static Type T(string name)
    {
      // Types are found by full name in CysaRa.Lodge; a wrong name gives null, and AccessTools
      // then finds no member on it.
      return _asm?.GetType("CysaRa.Lodge." + name);
    }

    private static object Prop(string type, string name)
    {
      // Only static properties are read, with a null target; a missing type or property returns
      // null, and the callers that unbox it with (bool) throw then.
      return AccessTools.Property(T(type), name)?.GetValue(null);
    }

    private static object Invoke(string type, string method, params object[] args)
    {
      var m = AccessTools.Method(T(type), method);
      // Unlike Prop, a missing method throws at once, so a renamed member fails the running check
      // instead of returning null.
      if (m == null) throw new MissingMethodException(type, method);
      // Only static methods are called; an exception raised inside the method reaches the caller
      // wrapped in a TargetInvocationException.
      return m.Invoke(null, args);
    }

    private static ConfigFile Cfg()
    {
      // The indexer throws if the plugin is absent; the first check tests for it with TryGetValue
      // before anything else calls this.
      return Chainloader.PluginInfos["cysara.lodge"].Instance.Config;
    }

    private static void Set(string section, string key, object value)
    {
      var def = new ConfigDefinition(section, key);
      // A key the plugin never bound is skipped without a trace, unlike the Packs loop, which
      // records it as missing.
      if (Cfg().ContainsKey(def)) Cfg()[def].BoxedValue = value;
    }

    /// <summary>
    /// Each row holds a shape, an element and the distance ahead handed to Foe and Ahead; the
    /// distance is parsed with the invariant culture in Suite, so "14" becomes 14f for the spear
    /// and the comet.
    /// </summary>
    private static readonly string[][] Powers =
    {
      new[] { "spear", "lightning", "14" },
      new[] { "pillar", "fire", "10" },
      new[] { "nova", "frost", "4" },
      new[] { "comet", "fire", "14" },
      new[] { "aurora", "spirit", "9" },
    };

    // A, then B: the oaths that join two powers into one, each cast as a plain bolt.
    private static readonly string[][] Combos =
    {
      new[] { "thruma", "fire", "lightning" },
      new[] { "eitrhrim", "frost", "poison" },
      new[] { "seidlogi", "spirit", "fire" },
    };

    // the new packs, switched on for the suite.
    private static readonly string[] Packs =
    {
      "New Megin shapes", "New Megin oaths", "New Megin combos",
      "New hunter contracts", "Bounty chains",
    };


    private static IEnumerator Suite(TestPilot t)
    {
      BepInEx.PluginInfo info = null;
      // This check must run first, because every later helper needs the assembly it stores.
      yield return t.Run(S, "Megin loaded with the new packs on", c =>
      {
        Chainloader.PluginInfos.TryGetValue("cysara.lodge", out info);
        // Expect returns its condition, so a missing plugin ends this check before _asm is set,
        // and the suite stops at the null test below.
        if (!c.Expect(info?.Instance != null, "Lodge not loaded")) return;
        _asm = info.Instance.GetType().Assembly;
        // the Lodge and its quests go on for the pilot, and the new packs
        // are switched in the cfg the same way a player switches them.
        Set("Lodge", "The Lodge", true);
        Set("Lodge - Quests", "Lodge quests", true);
        var missing = new List<string>();
        foreach (var key in Packs)
        {
          // Keys are matched by name alone, in any section; if two sections share a name, the
          // first match is the one switched.
          var def = Cfg().Keys.FirstOrDefault(k => k.Key == key);
          if (def == null) { missing.Add(key); continue; }
          // record what this server ships before switching
          c.Put("default_" + key.Replace(' ', '_'), Cfg()[def].DefaultValue);
          // A pack whose default is true fails this expectation but is still switched on.
          c.Expect(Equals(Cfg()[def].DefaultValue, false), key + " starts on");
          Cfg()[def].BoxedValue = true;
        }
        c.Expect(missing.Count == 0, "settings missing: " + string.Join(", ", missing.ToArray()));
      });

      // Without the assembly every helper would fail; nothing has been overridden yet, so there is
      // nothing to restore.
      if (_asm == null) yield break;

      // PilotStrays.Begin comes before staging, so the labelled dumps bracket the stage; its End
      // is in the finally.
      PilotStrays.Begin();
      PilotStrays.Dump("suite_start", null);

      yield return t.Run(S, "Lodge ready and admin max", c => Ready(c), 90f);

      yield return t.Run(S, "staged on open ground", c => Stage(c), 120f);
      PilotStrays.Dump("after_stage", null);

      // the boss count is pinned for the suite and put back when it ends.
      var killsField = AccessTools.Field(T("PowerRules"), "Bosses");
      // The old value is kept for the finally; the replacement is a delegate that returns 7 on
      // every call, so the field must accept a Func<int>.
      var earnedKills = killsField == null ? null : killsField.GetValue(null);
      if (killsField != null) killsField.SetValue(null, new Func<int>(() => 7));
      // the camera distance is changed for the shots and has to be set back after.
      float normalDistance = GameCamera.instance != null
          ? Traverse.Create(GameCamera.instance).Field("m_distance").GetValue<float>() : 4f;
      // the time of day is fixed for the shots and restored afterwards.
      var env = EnvMan.instance;
      // These are read before they are overwritten below; the 0.5f is only a fallback for when
      // there is no EnvMan, and then nothing is restored.
      bool fixedDay = env != null && env.m_debugTimeOfDay;
      float fixedAt = env != null ? env.m_debugTime : 0.5f;
      try
      {
        // Every shot is taken at the same fixed debug time of day, so the pictures match each
        // other.
        if (env != null) { env.m_debugTimeOfDay = true; env.m_debugTime = 0.64f; }
        Sharp(true);

        // A foreach variable is fresh on each pass in C#, so every lambda keeps its own row even
        // though Run calls it later.
        foreach (var one in Powers)
          yield return t.Run(S, "shot " + one[0], c => Showcase(c, one[0], one[1],
              float.Parse(one[2], CultureInfo.InvariantCulture)), 60f);

        foreach (var one in Combos)
          yield return t.Run(S, "combo " + one[0], c => Combo(c, one[0], one[1], one[2]), 60f);

        yield return t.Run(S, "shapes off hides the spear",
            c => Off(c), 30f);

        yield return t.Run(S, "signature switches are off at first and turn on",
            c => SignatureSettings(c), 20f);

        // The signature suite runs with every signature switch left on by the previous check.
        yield return PilotMeginSigs.Run(t, _asm);

        yield return t.Run(S, "a Megin line left behind fails the line check",
            c => PilotStrays.SelfTest(c), 30f);
      }
      finally
      {
        // The restores run even when a check throws; the camera distance goes back to the value
        // read before Frame changed it.
        PilotStrays.End();
        if (killsField != null) killsField.SetValue(null, earnedKills);
        Sharp(false);
        if (env != null) { env.m_debugTimeOfDay = fixedDay; env.m_debugTime = fixedAt; }
        if (GameCamera.instance != null)
          Traverse.Create(GameCamera.instance).Field("m_distance").SetValue(normalDistance);
      }
    }

    private static IEnumerator Ready(TestPilot.Check c)
    {
      float waited = 0;
      // Polls every 0.5 s for up to 40 s, about 80 polls; a null from Prop here would throw on the
      // unbox.
      while (!(bool)Prop("LodgeNet", "Ready") && waited < 40f)
      {
        waited += 0.5f;
        yield return new WaitForSeconds(0.5f);
      }
      // Ready is read again, so a readiness that arrives during the last wait still passes.
      if (!c.Expect((bool)Prop("LodgeNet", "Ready"), "LodgeNet never got ready")) yield break;

      c.Put("admin_max", TestPilot.Short(PilotMore.Cmd("mpl_admin max"), 300));
      var me = PilotKit.Me;

      // wait for the rank to arrive before checking it.
      waited = 0;
      // The loop stops at any rank of 4 or more, but the final expectation demands exactly 4,
      // which the failure text names Meistari.
      while (Convert.ToInt32(Invoke("Lodge", "RankOf", me)) < 4 && waited < 20f)
      {
        waited += 0.5f;
        yield return new WaitForSeconds(0.5f);
      }
      c.Put("rank", Invoke("Lodge", "RankOf", me));
      c.Put("affinity", Invoke("Lodge", "AffinityOf", me));
      c.Expect(Convert.ToInt32(Invoke("Lodge", "RankOf", me)) == 4, "rank did not reach Meistari");
    }

    internal static IEnumerator Stage(TestPilot.Check c)
    {
      var me = PilotKit.Me;
      // Returns without recording anything, so the check shows no staged_at value.
      if (me == null || WorldGenerator.instance == null) yield break;

      // MP_STAGE, or a sweep stepping out in equal rings, picks dry flat ground.
      Vector3 spot = Pinned();
      // The sweep walks 10 rings, from 150 m to 1500 m in steps of 150, with 16 bearings 22.5°
      // apart: 160 candidates, nearest ring first, and the first dry flat one wins.
      float firstRing = 150;
      // Vector3.zero stands for "not found", so a real spot at the exact origin would be treated
      // as none.
      if (spot == Vector3.zero)
        for (float distance = firstRing; distance <= 1500f && spot == Vector3.zero; distance += 150f)
          for (int i = 0; i < 16 && spot == Vector3.zero; i++)
          {
            Vector3 at = me.transform.position
              + Quaternion.Euler(0f, i * 22.5f, 0f) * Vector3.forward * distance;
            if (!PilotDev5.DryFlat(at, 3f)) continue;
            // The height comes from the world generator, because the candidate's own y is only the
            // player's height.
            spot = new Vector3(at.x, WorldGenerator.instance.GetHeight(at.x, at.z), at.z);
          }

      if (spot == Vector3.zero)
      {
        c.Put("staged_at", "no open meadow within 1500 m, staying at " + me.transform.position.ToString("F0"));
        yield break;
      }

      // Growth and the area are cleared around where the teleport actually landed, not around the
      // chosen spot.
      yield return PilotDev5.TeleportNear(spot, c);
      // clear the growth and the animals around the stage.
      c.Put("felled", PilotDev5.ClearGrowth(me.transform.position, 25f));
      yield return PilotLegend.ClearArea(40f);
      c.Put("staged_at", me.transform.position.ToString("F0"));
    }

    // MP_STAGE is "x,z".
    private static Vector3 Pinned()
    {
      string one = Environment.GetEnvironmentVariable("MP_STAGE");
      // For example "120.5,-340" gives x 120.5 and z -340, with y read from the terrain;
      // NumberStyles.Float also accepts spaces around each number.
      var pair = string.IsNullOrEmpty(one) ? new string[0] : one.Split(new[] { ',' });
      // An unset value, or anything not split into exactly two parts such as "1,2,3", falls back
      // to the sweep.
      if (pair.Length != 2 || WorldGenerator.instance == null) return Vector3.zero;
      CultureInfo ci = CultureInfo.InvariantCulture;
      if (!float.TryParse(pair[0], NumberStyles.Float, ci, out float x)) return Vector3.zero;
      if (!float.TryParse(pair[1], NumberStyles.Float, ci, out float z)) return Vector3.zero;
      return new Vector3(x, WorldGenerator.instance.GetHeight(x, z), z);
    }

    private static object Def(int slot, string shape, string element)
    {
      // Every def gets the trigger "key"; only the slot, shape and element differ between calls.
      var def = Activator.CreateInstance(T("PowerDef"));
      Traverse.Create(def).Field("slot").SetValue(slot);
      Traverse.Create(def).Field("trigger").SetValue("key");
      Traverse.Create(def).Field("shape").SetValue(shape);
      Traverse.Create(def).Field("element").SetValue(element);
      return def;
    }

    /// <summary>Swear a set and wait until the server has confirmed every header in it.</summary>
    private static IEnumerator Swear(TestPilot.Check c, params object[] defs)
    {
      var me = PilotKit.Me;
      // A fresh PowerSet replaces the whole sworn set each time, so a combo swears both of its
      // slots in one call.
      var set = Activator.CreateInstance(T("PowerSet"));
      var list = Traverse.Create(set).Field("slots").GetValue<System.Collections.IList>();
      foreach (var def in defs) list.Add(def);
      Invoke("Lodge", "SavePowers", me, set);

      // send the hello again right away so the server answers for the new set.
      Traverse.Create(T("LodgeNet")).Field("_helloAt").SetValue(-10f);
      Invoke("LodgeNet", "SendHello");

      // Waits only on the highest slot, for up to 5 s in 0.25 s steps, and returns quietly on
      // timeout; callers read Approved themselves.
      for (float w = 0; w < 5f && !(bool)Invoke("LodgeNet", "Approved", defs.Length - 1); w += 0.25f)
        yield return new WaitForSeconds(0.25f);
    }

    private static void Fill(Player p)
    {
      Traverse.Create(Invoke("Lodge", "State", p)).Field("megin")
        .SetValue(Convert.ToSingle(Invoke("Lodge", "MeginMax", p)));
      // Cooldowns for slots 0 to 3 are cleared, and errors are swallowed so that one failing slot
      // does not stop the rest.
      for (int slot = 0; slot < 4; slot++)
        try { Invoke("Cooldowns", "Clear", p, slot); } catch (Exception) { }
    }

    private static void Frame(Player p)
    {
      if (GameCamera.instance != null)
        Traverse.Create(GameCamera.instance).Field("m_distance").SetValue(Mathf.Min(7f, GameCamera.instance.m_maxDistance));
      p.SetGodMode(true);
    }

    private static void Aim(Player p, Vector3 at)
    {
      PilotDev5.Face(p, at);
      var d = at - p.GetEyePoint();
      // An eye within 0.1 m of the target gives no usable direction, so only Face applies.
      if (d.sqrMagnitude <= 0.01f) return;
      d.Normalize();
      p.SetLookDir(d);
      // Looking down gives a positive pitch; d.y = -0.5 gives asin of -30°, so the pitch is 30.
      // The clamp keeps Asin from returning NaN on rounding past ±1.
      Traverse.Create(p).Field("m_lookPitch").SetValue(-Mathf.Asin(Mathf.Clamp(d.y, -1f, 1f)) * Mathf.Rad2Deg);
      // The eye transform is turned as well, so the look direction and the eye agree before the
      // cast.
      if (p.m_eye != null) p.m_eye.rotation = Quaternion.LookRotation(d);
    }

    /// <summary>Turn the player along the line of the environment's light, offset by 35 degrees.</summary>
    internal static void SunBehind(Player p)
    {
      var lit = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
      Vector3 toward = lit != null ? lit.transform.forward : p.transform.forward;
      toward.y = 0;
      // When the light points almost straight down, or is missing, its flattened length is near
      // zero and the player's own heading is used.
      toward = toward.sqrMagnitude > 0.0001f ? toward.normalized : p.transform.forward;
      // Facing along the light's travel direction puts the light behind the player; the point is
      // 10 units out, turned 35° about the vertical.
      var at = p.transform.position + Quaternion.Euler(0f, 35f, 0f) * toward * 10f;
      PilotDev5.Face(p, at);
    }

    /// <summary>Motion blur and depth of field off for the suite.</summary>
    internal static void Sharp(bool on)
    {
      var effects = CameraEffects.instance;
      if (effects == null) return;
      // restore through the class's own apply.
      if (!on) { AccessTools.Method(typeof(CameraEffects), "ApplySettings")?.Invoke(effects, null); return; }
      AccessTools.Method(typeof(CameraEffects), "SetMotionBlur")?.Invoke(effects, new object[] { false });
      // If there is no depth-of-field component, only the motion blur is turned off.
      var dof = Traverse.Create(effects).Field("m_dof").GetValue<Behaviour>();
      if (dof != null) dof.enabled = false;
    }

    private static float Flat(Vector3 a, Vector3 b)
    {
      a.y = 0; b.y = 0;
      // Heights are dropped, so a point high in the air is measured against a ground target by
      // horizontal distance only.
      return Vector3.Distance(a, b);
    }

    private static int Near(string prefix, Vector3 at, float within)
    {
      // Scans every Transform in the scene on each call, matching the prefix by ordinal
      // comparison, so clone names still count.
      return UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Count(x =>
          x != null && x.name.StartsWith(prefix, StringComparison.Ordinal) && Flat(x.position, at) <= within);
    }

    private static int Rings()
    {
      // Rings and streaks are counted together across the whole scene, not only near the cast.
      return UnityEngine.Object.FindObjectsByType<LineRenderer>(FindObjectsSortMode.None).Count(l =>
          l != null && (l.name.StartsWith("MPL_MeginRing", StringComparison.Ordinal)
                     || l.name.StartsWith("MPL_MeginStreak", StringComparison.Ordinal)));
    }

    private static IEnumerator Showcase(TestPilot.Check c, string shape, string element, float ahead)
    {
      var p = PilotKit.Me;
      Frame(p);
      yield return Swear(c, Def(0, shape, element));
      // Read again here, because Swear returns without failing when its wait times out.
      bool approved = (bool)Invoke("LodgeNet", "Approved", 0);
      c.Put("approved", approved);
      if (!c.Expect(approved, shape + " was not approved by the server")) yield break;

      SunBehind(p);
      var foe = PilotDev5.Foe("Troll", ahead, 0);
      yield return new WaitForSeconds(0.6f);
      // Without a foe, the aim and the landing check use the point ahead at the same distance.
      var target = foe != null ? foe.transform.position : PilotKit.Ahead(ahead);
      // aim at the chest, not the feet.
      Aim(p, foe != null ? foe.GetCenterPoint() : target);
      Fill(p);

      // the projectiles already in the air, so Landed watches only the new one.
      var before = new HashSet<int>(UnityEngine.Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None)
          .Where(x => x != null).Select(x => x.GetInstanceID()));

      bool cast = (bool)Invoke("Caster", "Cast", 0);
      c.Put("cast", cast);
      // Blocked is invoked on every cast, even a successful one, because the message is built
      // before Expect sees the result.
      c.Expect(cast, shape + " would not cast: " + Invoke("Caster", "Blocked", 0));
      PilotMeginSigs.ThreeQuarter(p, target);

      // Shared with Landed: [0] means Landed has finished or found no projectile, and [1] means it
      // took the impact shot itself.
      bool[] landed = { false, false };
      // Only the spear and the comet are followed in flight; the other shapes rely on fixed
      // delays.
      bool watch = cast && (shape == "spear" || shape == "comet");
      if (watch)
        TestPilot.Instance.StartCoroutine(Landed(c, shape, before, landed, target, p.transform.position));

      // The comet gets no cast shot; the other shapes are shot 0.08 s after casting.
      if (shape == "comet") yield return new WaitForSeconds(0.32f);
      else
      {
        yield return new WaitForSeconds(0.08f);
        yield return PilotDev5.Shot("meginshow_" + shape + "_cast", c);
        yield return new WaitForSeconds(0.12f);
      }

      // what is standing on the ground while the shape is still in flight.
      int flight = Rings();
      c.Put("lines_in_flight", flight);
      if (shape == "comet")
      {
        c.Put("comet_heads", Near("MPL_Comet", target, 60f));
        c.Put("marks_at_target", Near("MPL_Glyph", target, 4f));
        c.Put("marks_at_caster", Near("MPL_Glyph", p.transform.position, 1.5f));
        c.Expect(Near("MPL_Glyph", target, 4f) > 0, "comet drew no mark on the ground at its target");
      }

      yield return PilotDev5.Shot("meginshow_" + shape + "_travel", c);

      // a watched shape takes its own impact shot once it lands.
      for (float w = 0; watch && !landed[0] && w < 6f; w += 0.1f)
        yield return new WaitForSeconds(0.1f);
      if (!landed[1])
      {
        // The delay before the impact shot: 0.45 s for the comet, 1.2 s for aurora, and 0.35 s for
        // the rest.
        yield return new WaitForSeconds(shape == "comet" ? 0.45f : shape == "aurora" ? 1.2f : 0.35f);
        yield return PilotDev5.Shot("meginshow_" + shape + "_impact", c);
      }

      int now = Rings();
      c.Put("lines_at_impact", now);
      // Passes if lines stood either during flight or now.
      c.Expect(now > 0 || flight > 0, shape + " drew no rings or streaks");

      // Aurora is given 5 s to play out, the others 1.5 s, before the troll is removed.
      yield return new WaitForSeconds(shape == "aurora" ? 5f : 1.5f);
      if (foe != null) PilotKit.Remove(foe.gameObject);
    }

    /// <summary>Wait for the running shape to land, and show where it landed first.</summary>
    private static IEnumerator Landed(TestPilot.Check c, string shape, HashSet<int> before,
        bool[] landed, Vector3 target, Vector3 caster)
    {
      // the new projectile may take a few frames to appear.
      float start = Time.time;
      Projectile flying = null;
      // Polls every frame for up to 1 s after the start.
      while (flying == null && Time.time - start < 1f)
      {
        flying = UnityEngine.Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None)
            .FirstOrDefault(x => x != null && !before.Contains(x.GetInstanceID()));
        if (flying == null) yield return null;
      }
      c.Put("shot_seen", flying != null);
      // Only [0] is set, so Showcase takes the impact shot itself.
      if (flying == null) { landed[0] = true; yield break; }

      // the last point it was seen is kept while it is still travelling, since
      // the projectile is gone once it has hit.
      var last = flying.transform.position;
      var way = flying.transform.forward;
      // Ends on a hit, when the projectile is destroyed, or 5 s after the start, a limit that
      // includes the search above.
      while (flying != null && !Traverse.Create((object)flying).Field("m_didHit").GetValue<bool>()
          && Time.time - start < 5f)
      {
        last = flying.transform.position;
        way = flying.transform.forward;
        yield return null;
      }
      // A projectile still present counts at its own position; a destroyed one is traced by a ray
      // from the last seen point along its last heading, up to 60.
      if (flying != null) last = flying.transform.position;
      else if (Physics.Raycast(last, way, out RaycastHit ground, 60f,
          Physics.AllLayers, QueryTriggerInteraction.Ignore))
        last = ground.point;
      c.Put("hit_after", Time.time - start);
      c.Put("hit_landed", flying == null || Traverse.Create((object)flying).Field("m_didHit").GetValue<bool>());

      float where = Flat(last, target);
      c.Put("hit_from_target", where.ToString("0.0", CultureInfo.InvariantCulture));
      c.Put("hit_from_caster", Flat(last, caster).ToString("0.0", CultureInfo.InvariantCulture));
      // Fails beyond 4 m of horizontal distance, so a landing at 5.3 is reported as "came down 5.3
      // m".
      c.Expect(where <= 4f, shape + " came down " + where.ToString("0.0", CultureInfo.InvariantCulture) + " m from its target");

      yield return new WaitForSeconds(shape == "comet" ? 0.35f : 0.1f);
      yield return PilotDev5.Shot("meginshow_" + shape + "_impact", c);
      // Both flags are set only after the impact shot, so Showcase never takes a second one.
      landed[1] = true;
      landed[0] = true;
    }

    private static IEnumerator Combo(TestPilot.Check c, string id, string first, string second)
    {
      var p = PilotKit.Me;
      Frame(p);
      // Slot 0 holds the first element and slot 1 the second, each cast as a plain bolt.
      yield return Swear(c, Def(0, "bolt", first), Def(1, "bolt", second));
      // Approved counts only when both slots are approved.
      c.Put("approved", Convert.ToBoolean(Invoke("LodgeNet", "Approved", 0)) && Convert.ToBoolean(Invoke("LodgeNet", "Approved", 1)));

      SunBehind(p);
      var foe = PilotDev5.Foe("Troll", 6f, 0);
      yield return new WaitForSeconds(0.6f);
      if (foe != null) Aim(p, foe.GetCenterPoint());
      Fill(p);

      // The line count is taken before the first cast, so it can be compared with the count after
      // the shots.
      int before = Rings();
      bool a = (bool)Invoke("Caster", "Cast", 0);
      yield return new WaitForSeconds(0.6f);
      // Refilled between the casts, so the second bolt starts from full megin and cleared
      // cooldowns, as the first did.
      Fill(p);
      bool b = (bool)Invoke("Caster", "Cast", 1);
      if (foe != null) PilotMeginSigs.ThreeQuarter(p, foe.transform.position);
      // Recorded as, for example, "True,False".
      c.Put("cast", a + "," + b);

      yield return new WaitForSeconds(0.45f);
      yield return PilotDev5.Shot("meginshow_combo_" + id, c);
      yield return new WaitForSeconds(0.35f);
      yield return PilotDev5.Shot("meginshow_combo_" + id + "_late", c);
      c.Put("lines_before", before);
      c.Put("lines_after", Rings());
      c.Expect(a && b, "the two bolts did not both cast");
      yield return new WaitForSeconds(1.5f);
      if (foe != null) PilotKit.Remove(foe.gameObject);
    }

    /// <summary>
    /// Every signature switch turned on, after checking that each one is off at
    /// first. Held on for the rest of the run.
    /// </summary>
    private static IEnumerator SignatureSettings(TestPilot.Check c)
    {
      var seen = new List<string>();
      foreach (var def in Cfg().Keys.Where(k => k.Section == "Lodge - Signatures").ToList())
      {
        // A switch whose default is on fails here but is still turned on and counted.
        c.Expect(Equals(Cfg()[def].DefaultValue, false), def.Key + " starts on");
        Cfg()[def].BoxedValue = true;
        seen.Add(def.Key);
      }
      // This switch lies outside the signature section and is not counted.
      Set("Lodge", "Mimirs wheel", true);
      c.Put("switches", seen.Count);
      // The section must hold at least 22 switches.
      c.Expect(seen.Count >= 22, "only " + seen.Count + " signature switches");
      yield return new WaitForSeconds(0.5f);
    }

    private static IEnumerator Off(TestPilot.Check c)
    {
      Set("Lodge", "New Megin shapes", false);
      // The spear is sworn with the element "megin" while its shape pack is off, and the server is
      // expected to refuse it.
      yield return Swear(c, Def(0, "spear", "megin"));
      bool approved = (bool)Invoke("LodgeNet", "Approved", 0);
      c.Put("approved_with_shapes_off", approved);
      c.Expect(!approved, "the spear was approved with New Megin shapes off");
      // The pack is switched back on, so the signature checks that follow run with the shapes
      // available.
      Set("Lodge", "New Megin shapes", true);
      // Ends the god mode that Frame turned on in every shot and combo.
      PilotKit.Me.SetGodMode(false);
    }

  }
}
