/*
 * Runs every spell of one school through simulated key presses and records whether each cast did
 * what its kind promises. It reaches the spell code by reflection into types under CysaRa.Lodge in
 * the assembly passed to Run, and reports through a TestPilot.Check. Run unlocks boss keys, raises
 * the skill, loads the school's entries from the book, learns each one, then hands each spell to
 * One and removes that spell's spawns afterwards. One equips the spell, spawns foes or items for
 * its kind, casts through Hold, takes screenshots through Look, and compares values taken before
 * and after. The static lists and the remembered summon carry state across spells, so the book's
 * order matters for banish.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace CysaRa.Content {
  internal static class PilotSpellArsenal {
    /// <summary>
    /// Set at the start of Run. Until then T returns null, so Prop yields null and Invoke throws.
    /// </summary>
    private static Assembly _asm;
    /// <summary>
    /// Written by the summon case and read by the banish case, so the banish check depends on a
    /// summon having run earlier in the same book order. A null value counts as already sent away.
    /// </summary>
    private static Character _lastCalled;

    /// <summary>
    /// Prefixes the name with the namespace. For example, "Spellcraft" resolves to
    /// CysaRa.Lodge.Spellcraft. The result is null if the assembly is unset or has no such type.
    /// </summary>
    private static Type T(string name) {
      return _asm?.GetType("CysaRa.Lodge." + name);
    }
    /// <summary>
    /// Reads a static property and gives null if the type or property is absent. The callers pass
    /// the result to Convert, which reads null as 0, false or an empty string.
    /// </summary>
    private static object Prop(string type, string name) {
      return AccessTools.Property(T(type), name)?.GetValue(null);
    }
    /// <summary>
    /// Unlike Prop, a missing static method is not silently skipped: it throws. An exception here
    /// inside Run's loop ends the run, but the finally block still restores the player.
    /// </summary>
    private static object Invoke(string type, string method, params object[] args) {
      var m = AccessTools.Method(T(type), method);
      if (m == null) {
        throw new MissingMethodException(type, method);
      }
      return m.Invoke(null, args);
    }

    /// <summary>
    /// Holds the fields of one book entry. Flow chooses the casting pattern: "toggle" is a short
    /// press, "stream" a long hold, and anything else a charge. Both means the spell is equipped
    /// and pressed in both hands.
    /// </summary>
    private sealed class Spell {
      internal string Id = "", Kind = "", Flow = "";
      internal int Rank;
      internal float Charge;
      internal float Power;
      internal float Range;
      internal float Radius;
      internal bool Both;
      internal bool Heals;
    }

    /// <summary>
    /// Uses the static Spells property, or the SpellList field if that property gives null. If
    /// neither is enumerable the list comes back empty, which Run reports as a failure. Only
    /// entries whose school field matches exactly are kept, in book order.
    /// </summary>
    private static List<Spell> Book(string school) {
      var list = new List<Spell>();
      object all = AccessTools.Property(T("SpellBook"), "Spells")?.GetValue(null);
      if (all == null) {
        all = AccessTools.Field(T("SpellBook"), "SpellList")?.GetValue(null);
      }
      if (!(all is System.Collections.IEnumerable e)) {
        return list;
      }
      foreach (object raw in e) {
        // Fields are read by name. A missing field yields the type's default value, such as an
        // empty Id or a Charge of zero.
        Traverse t = Traverse.Create(raw);
        if (t.Field("school").GetValue<string>() != school) {
          continue;
        }
        list.Add(new Spell {
          Id = t.Field("id").GetValue<string>(),
          Kind = t.Field("kind").GetValue<string>(),
          Flow = t.Field("flow").GetValue<string>(),
          Rank = t.Field("rank").GetValue<int>(),
          Charge = t.Field("charge").GetValue<float>(),
          Power = t.Field("power").GetValue<float>(),
          Range = t.Field("range").GetValue<float>(),
          Radius = t.Field("radius").GetValue<float>(),
          Both = t.Field("both").GetValue<bool>(),
          Heals = t.Field("heals").GetValue<bool>()
        });
      }
      return list;
    }

    private static void Keys(Player p, bool right, bool left, bool rightDown, bool leftDown) {
      // Movement is zero and every flag not named here is false. The "down" pair is meant for the
      // first frame of a press and the plain pair for every frame it is held, as Hold uses them.
      p.SetControls(Vector3.zero, rightDown, right, false, false, leftDown, left, false, false, false, false, false);
    }

    /// <summary>
    /// Turns the body, then sets the look direction and pitch from the eye to the point. For a
    /// point 3 m below and 10 m away across the ground, Atan2(-3, 10) is about -0.29 rad. Negating
    /// it and multiplying by degrees per radian gives a pitch of about 16.7. Points within 0.1 m of
    /// the eye are skipped, so the direction is never normalised from nearly zero.
    /// </summary>
    private static void Aim(Player p, Vector3 at) {
      PilotDev5.Face(p, at);
      Vector3 d = at - p.GetEyePoint();
      if (d.sqrMagnitude > 0.01f) {
        p.SetLookDir(d.normalized);
        float flat = new Vector2(d.x, d.z).magnitude;
        Traverse.Create(p).Field("m_lookPitch").SetValue(-Mathf.Atan2(d.y, Mathf.Max(0.01f, flat)) * 57.29578f);
        p.SetMouseLook(Vector2.zero);
      }
    }

    /// <summary>
    /// True turns motion blur and depth of field off; false lets ApplySettings restore the effects
    /// from the current settings. Nothing happens when there is no CameraEffects instance.
    /// </summary>
    private static void Calm(bool calm) {
      if (CameraEffects.instance == null) {
        return;
      }
      if (calm) {
        Traverse.Create(CameraEffects.instance).Method("SetMotionBlur", new[] { typeof(bool) }).GetValue(new object[] { false });
        Traverse.Create(CameraEffects.instance).Method("SetDof", new[] { typeof(bool) }).GetValue(new object[] { false });
      } else {
        Traverse.Create(CameraEffects.instance).Method("ApplySettings").GetValue();
      }
    }

    /// <summary>
    /// Disables the game camera so it stops steering its own transform, then places it by hand for
    /// eight frames before PilotDev5.Shot. The hold callback runs every one of those frames so a
    /// cast in progress keeps its keys. The camera's earlier enabled state comes back once the shot
    /// returns.
    /// </summary>
    private static IEnumerator Look(Player p, Vector3 focus, string name, TestPilot.Check c, Action hold) {
      if (GameCamera.instance == null) {
        yield break;
      }
      bool was = GameCamera.instance.enabled;
      GameCamera.instance.enabled = false;
      Transform cam = GameCamera.instance.transform;
      // Distance grows with the spread between player and focus. For a player 5 m from the focus
      // it is 5 × 1.1 + 4.5 = 10 m, and any result is kept between 6 and 15 m.
      float far = Mathf.Clamp(Vector3.Distance(p.transform.position, focus) * 1.1f + 4.5f, 6f, 15f);
      for (int f = 0; f < 8; f++) {
        // Points the player's backward direction turned 125 degrees about the vertical, and raises
        // the camera 3.6 m above the higher of the focus and the player.
        Vector3 back = Quaternion.Euler(0f, 125f, 0f) * (p.transform.forward * -1f);
        cam.position = new Vector3(focus.x, Mathf.Max(focus.y, p.transform.position.y) + 3.6f, focus.z) + back * far;
        cam.LookAt(focus);
        hold?.Invoke();
        yield return null;
      }
      yield return PilotDev5.Shot(name, c);
      GameCamera.instance.enabled = was;
    }

    /// <summary>
    /// Run sets only the keys that are missing and records them in Added. The finally block
    /// therefore removes just those and leaves keys the world already had.
    /// </summary>
    private static readonly string[] BossKeys = { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking" };
    private static readonly List<string> Added = new List<string>();
    /// <summary>
    /// Every creature or object made for the current spell. Clear empties it after each spell and
    /// again at the end.
    /// </summary>
    private static readonly List<GameObject> Spawned = new List<GameObject>();

    /// <summary>
    /// Null results are not tracked, so a failed spawn leaves the caller's variable null and its
    /// checks are skipped.
    /// </summary>
    private static Character Spawn(string prefab, float ahead, float side = 0f) {
      Character c = PilotDev5.Foe(prefab, ahead, side);
      if (c != null) {
        Spawned.Add(c.gameObject);
      }
      return c;
    }

    private static void Clear() {
      foreach (GameObject o in Spawned) {
        if (o != null) {
          PilotKit.Remove(o);
        }
      }
      Spawned.Clear();
    }

    /// <summary>
    /// Null, including a destroyed Character through Unity's null comparison, reads as 0. A foe
    /// that died and was removed therefore counts as having lost all its health.
    /// </summary>
    private static float Health(Character who) {
      return who != null ? who.GetHealth() : 0f;
    }

    /// <summary>
    /// learn must return an empty string or "known" for each spell. Any other answer is logged as a
    /// failure but does not stop the run. fill is passed to One, which calls it before each cast.
    /// </summary>
    internal static IEnumerator Run(Assembly asm, TestPilot.Check c, string school, Func<string, string> learn, Action fill) {
      _asm = asm;
      Player p = PilotKit.Me;
      PlayerController controller = p.GetComponent<PlayerController>();
      // Without a controller there is nothing to disable and re-enable around the casts, so the
      // run stops before changing anything.
      if (!c.Expect(controller != null, "the pilot has no player controller")) {
        yield break;
      }
      foreach (string key in BossKeys) {
        if (!ZoneSystem.instance.GetGlobalKey(key)) {
          ZoneSystem.instance.SetGlobalKey(key);
          Added.Add(key);
        }
      }
      // The wait comes before the skill is set and the book is read.
      yield return new WaitForSeconds(2.5f);
      Invoke("Spellcraft", "SetSkill", school, 90);
      List<Spell> book = Book(school);
      c.Put("spells", book.Count);
      if (!c.Expect(book.Count > 0, "no spells in " + school)) {
        yield break;
      }
      // With the controller off, only Keys sets the player's controls. Unequipping leaves the
      // hands free for the spell slots.
      p.UnequipAllItems();
      controller.enabled = false;
      Calm(true);
      try {
        foreach (Spell s in book) {
          string state = learn(s.Id);
          c.Expect(state.Length == 0 || state == "known", s.Id + " is not in the book: " + state);
        }
        foreach (Spell s in book) {
          yield return One(p, s, c, fill);
          Clear();
        }
      } finally {
        // Runs whether the loop finishes or the coroutine is cut short. It releases the keys,
        // banishes summons for the saering school, and empties both spell slots. It then restores
        // control and camera effects, removes spawns and only the added keys, strips poison and
        // burning, and refills health.
        Keys(p, false, false, false, false);
        if (school == "saering") {
          Invoke("SpellSummons", "Banish", p);
        }
        Invoke("Spellcraft", "Equip", 0, "");
        Invoke("Spellcraft", "Equip", 1, "");
        controller.enabled = true;
        Calm(false);
        Clear();
        foreach (string key in Added) {
          ZoneSystem.instance.RemoveGlobalKey(key);
        }
        Added.Clear();
        p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectPoison, true);
        p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
        p.SetHealth(p.GetMaxHealth());
      }
    }

    /// <summary>
    /// The first frame sends the down flags, and later frames only the held ones. The left hand
    /// joins only when Both is set. Once 70% of the time has passed, one screenshot is taken while
    /// the callback keeps both keys held. With a 1.6 s hold that happens after about 1.12 s.
    /// </summary>
    private static IEnumerator Hold(Player p, Spell spell, float seconds, string shot, Vector3 focus, TestPilot.Check c) {
      bool both = spell.Both;
      bool first = true;
      bool took = false;
      float held = 0f;
      while (held < seconds) {
        Keys(p, true, both, first, first && both);
        first = false;
        yield return null;
        if (!took && shot.Length > 0 && held >= seconds * 0.7f) {
          took = true;
          yield return Look(p, focus, shot, c, () => Keys(p, true, both, false, false));
        }
        // Only the last frame's delta is added after Look returns, so the eight framing frames and
        // the shot do not count toward the hold.
        held += Time.deltaTime;
      }
    }

    // Lets the spell's own set-up run without the player casting.
    private static IEnumerator Rest(Player p, float seconds) {
      // Keys are released on every frame, not once, so nothing held over from a cast carries on.
      float gone = 0f;
      while (gone < seconds) {
        Keys(p, false, false, false, false);
        yield return null;
        gone += Time.deltaTime;
      }
    }

    /// <summary>
    /// Handles one spell from start to end. It equips the spell, sets up the scene for its kind,
    /// records values, casts with the real keys, waits, checks the result for the kind, and tidies
    /// up. Slot 0 always gets the spell; slot 1 gets it only when Both is set, otherwise it is
    /// emptied.
    /// </summary>
    private static IEnumerator One(Player p, Spell spell, TestPilot.Check c, Action fill) {
      string id = spell.Id;
      Invoke("Spellcraft", "Equip", 0, id);
      Invoke("Spellcraft", "Equip", 1, spell.Both ? id : "");
      p.SetHealth(p.GetMaxHealth());
      Vector3 bearing = p.transform.forward;
      bearing.y = 0f;
      // Looks at a point 10 m ahead and 1.4 m below eye height, level with the player's heading,
      // before anything is spawned.
      Aim(p, p.GetEyePoint() + bearing.normalized * 10f + Vector3.down * 1.4f);
      yield return Rest(p, 0.6f);
      fill.Invoke();
      Character target = null;
      Character other = null;
      Character sweet = null;
      GameObject thing = null;
      // Taken before the cast so that the skin, feather and breath checks compare against the
      // state the spell started from.
      float armour = p.GetBodyArmor();
      float carry = p.GetMaxCarryWeight();
      bool breath = Convert.ToBoolean(Prop("SpellEffects", "BreathReady"));
      float before = 0f;
      float before2 = 0f;
      // Ward, cleanse and healbolt also heal, but they have their own checks. Only the other
      // healing kinds go through the self-heal check at the end.
      bool healer = spell.Heals && spell.Kind != "ward" && spell.Kind != "cleanse" && spell.Kind != "healbolt";
      switch (spell.Kind) {
        case "stream":
          // A stream's foe stands at 60% of its range, capped at 6 m. A range of 8 puts it at 4.8
          // m, and a range of 15 at 6 m.
          target = Spawn("Greydwarf_Elite", Mathf.Min(6f, spell.Range * 0.6f));
          break;
        case "bolt":
        case "rune":
        case "globe":
          target = Spawn("Troll", 9f);
          break;
        case "chain":
          target = Spawn("Greydwarf_Elite", 9f, -1.5f);
          other = Spawn("Greydwarf_Elite", 9f, 2f);
          break;
        case "march":
          target = Spawn("Troll", 5f);
          break;
        case "storm":
          target = Spawn("Troll", 10f);
          break;
        case "nova":
        case "cloak":
          target = Spawn("Greydwarf_Elite", 2f);
          break;
        case "sunbeam":
          target = Spawn("Skeleton", 8f, -1.5f);
          other = Spawn("Greydwarf_Elite", 8f, 3f);
          break;
        case "healbolt":
          sweet = Spawn("Wolf", 6f);
          break;
        case "bind":
          target = Spawn("Greydwarf_Elite", 8f);
          break;
        case "frenzy":
        case "calm":
        case "flee":
          // A single-target flee makes its greydwarf through PilotKit.Spawn and tracks it by hand.
          // Area versions put both greydwarfs at 6 m instead of 8 and 9.
          if (spell.Kind == "flee" && spell.Radius <= 0f) {
            GameObject grey = PilotKit.Spawn("Greydwarf", PilotKit.Ahead(8f, -1.5f), 1);
            if (grey != null) {
              Spawned.Add(grey);
              target = grey.GetComponent<Character>();
            }
          } else {
            target = Spawn("Greydwarf", spell.Radius > 0f ? 6f : 8f, -1.5f);
          }
          other = Spawn("Greydwarf", spell.Radius > 0f ? 6f : 9f, 2f);
          break;
        case "sight":
          target = Spawn("Greydwarf_Elite", 15f, 4f);
          break;
        case "grasp":
          // The wood starts 8 m ahead and 0.3 m up. For grasp, before holds its distance from the
          // player, not a health value.
          thing = PilotKit.Spawn("Wood", PilotKit.Ahead(8f, 0f) + Vector3.up * 0.3f, 1);
          if (thing != null) {
            Spawned.Add(thing);
          }
          break;
      }
      yield return Rest(p, 0.8f);
      // The tame is set to 40% of its maximum so the heal has room to show. before is read after
      // that change.
      if (sweet != null) {
        sweet.SetTamed(true);
        sweet.SetHealth(sweet.GetMaxHealth() * 0.4f);
        before = sweet.GetHealth();
        Aim(p, sweet.GetCenterPoint());
      }
      if (target != null) {
        before = target.GetHealth();
        // Rune and storm aim at the foe's feet; other kinds aim at its centre.
        Aim(p, spell.Kind == "rune" || spell.Kind == "storm" ? target.transform.position : target.GetCenterPoint());
      }
      if (other != null) {
        before2 = other.GetHealth();
      }
      if (thing != null) {
        Aim(p, thing.transform.position);
        before = Vector3.Distance(thing.transform.position, p.transform.position);
      }
      // Second sight aims level ahead, not at the elite standing 15 m out and off to the side.
      if (spell.Kind == "sight") {
        Aim(p, p.GetEyePoint() + bearing.normalized * 10f);
      }
      if (spell.Kind == "cleanse") {
        p.GetSEMan().AddStatusEffect(SEMan.s_statusEffectPoison, true);
        p.GetSEMan().AddStatusEffect(SEMan.s_statusEffectBurning, true);
      }
      // Drops the player to 35% of maximum health, and never below 5. With a maximum of 100,
      // before becomes 35.
      if (healer) {
        p.SetHealth(Mathf.Max(5f, p.GetMaxHealth() * 0.35f));
        before = p.GetHealth();
      }
      // The camera frames the midpoint between the player and, in order of preference, the item,
      // the target (skipped for sight) or the tame. It falls back to the player alone, and the
      // result is raised 1 m.
      Vector3 focus = thing != null ? Vector3.Lerp(p.transform.position, thing.transform.position, 0.5f)
                    : target != null && spell.Kind != "sight" ? Vector3.Lerp(p.transform.position, target.transform.position, 0.5f)
                    : sweet != null ? Vector3.Lerp(p.transform.position, sweet.transform.position, 0.5f)
                    : p.transform.position;
      focus += Vector3.up * 1.0f;
      // Counters taken before the cast. Önd spent is computed later as the old value minus the new
      // one.
      int casts0 = Convert.ToInt32(Prop("Spellcraft", "Casts"));
      float ond0 = Convert.ToSingle(Prop("Spellcraft", "Ond"));
      float gap = target != null ? Vector3.Distance(target.transform.position, p.transform.position) : 0f;
      // A toggle is pressed for 0.15 s, and the mantle must then name this spell. Its screenshot
      // comes later, with the keys released.
      if (spell.Flow == "toggle") {
        yield return Hold(p, spell, 0.15f, "", focus, c);
        yield return Rest(p, 0.2f);
        c.Expect(Convert.ToString(Prop("Spellcraft", "Cloak")) == id, id + ": the mantle is not worn after the press");
        yield return Rest(p, 1.2f);
        yield return Look(p, focus, "arsenal_" + id + "_cast", c, () => Keys(p, false, false, false, false));
        c.Expect(UnityEngine.GameObject.Find("MPL_SpellMantle") != null, id + ": the mantle shows no aura");
      } else if (spell.Flow == "stream") {
        // Grasp streams for 2.6 s and the other streams for 1.6 s. Charged spells hold their
        // charge plus 0.35 s, so a 1.2 s charge is held for 1.55 s.
        yield return Hold(p, spell, spell.Kind == "grasp" ? 2.6f : 1.6f, "arsenal_" + id + "_cast", focus, c);
        if (spell.Kind == "sight") {
          c.Expect(UnityEngine.GameObject.Find("MPL_SpellSeen") != null, id + ": no creature is marked");
        }
        if (spell.Kind == "ward") {
          // The remaining ward must exceed 60% of Power. With a Power of 50 it must be above 30.
          float ward = Convert.ToSingle(Prop("SpellCasts", "WardLeft"));
          c.Put(id + "_ward", PilotKit.F(ward));
          c.Expect(ward > spell.Power * 0.6f, id + ": the ward holds only " + PilotKit.F(ward) + " of " + PilotKit.F(spell.Power));
        }
      } else {
        yield return Hold(p, spell, spell.Charge + 0.35f, "arsenal_" + id + "_cast", focus, c);
      }
      Keys(p, false, false, false, false);
      if (spell.Flow != "toggle") {
        // Ward, stream and mend kinds wait only 0.05 s before the Önd and hit readings. Other
        // kinds wait 0.35 s.
        yield return Rest(p, spell.Kind == "ward" || spell.Kind == "stream" || spell.Kind == "mend" ? 0.05f : 0.35f);
      }
      // Read before the effect screenshot and the watch period, so only what the cast itself spent
      // counts.
      float ond = ond0 - Convert.ToSingle(Prop("Spellcraft", "Ond"));
      int hits = Convert.ToInt32(Prop("Spellcraft", "LastHits"));
      if (spell.Flow != "toggle") {
        yield return Look(p, focus, "arsenal_" + id + "_effect", c, () => Keys(p, false, false, false, false));
      }
      // Storm, grove and wave are watched for 2.5 s, march for 2 s, and everything else for 1.5 s,
      // before the cast count and the effect checks.
      float watch = spell.Kind == "storm" || spell.Kind == "grove" || spell.Kind == "wave" ? 2.5f
                  : spell.Kind == "march" ? 2f : 1.5f;
      yield return Rest(p, watch);
      int casts = Convert.ToInt32(Prop("Spellcraft", "Casts")) - casts0;
      c.Put(id + "_casts", casts);
      c.Put(id + "_ond", PilotKit.F(ond));
      c.Put(id + "_hits", hits);
      // If breath was not ready before the cast, the spell must refuse. That means no cast and
      // less than 0.5 Önd spent.
      if (spell.Kind == "breath" && !breath) {
        c.Note(id + " is unavailable here, so the cast must refuse");
        c.Expect(casts == 0 && ond < 0.5f, id + ": cast without the diving it needs");
      } else {
        c.Expect(casts > 0, id + ": the real keys cast nothing");
        c.Expect(ond > 0.5f, id + ": no Önd was paid");
      }

      switch (spell.Kind) {
        case "ward":
          break;
        case "calm":
        case "flee":
        case "frenzy": {
          bool swayed = target != null && (bool)Invoke("SpellIllusion", "HasKind", target, spell.Kind);
          c.Put(id + "_swayed", swayed + ", " + hits + " in all");
          c.Expect(swayed, id + ": the greydwarf was not swayed");
          // Area versions must reach at least two creatures, which the two greydwarfs spawned for
          // them allow.
          if (spell.Radius > 0f) {
            c.Expect(hits >= 2, id + ": only " + hits + " creatures were swayed in the area");
          }
          if (spell.Kind == "calm" && target != null) {
            c.Expect(!BaseAI.IsEnemy(target, p), id + ": the calmed greydwarf still counts the player as a foe");
          }
          if (spell.Kind == "frenzy" && target != null && other != null) {
            // Raged apart: the swayed beast now hunts its own kind and not
            // the player, so the stirred foe is the one it turned on.
            c.Expect(BaseAI.IsEnemy(target, other) && !BaseAI.IsEnemy(target, p), id + ": the raging greydwarf does not turn on its own kind, or still turns on the player");
          }
          if (spell.Kind == "flee" && target != null && spell.Radius <= 0f) {
            float after = Vector3.Distance(target.transform.position, p.transform.position);
            c.Put(id + "_fled", PilotKit.F(gap) + " m to " + PilotKit.F(after) + " m");
            // The greydwarf must end more than 2 m further away than it started. From 8 m, it must
            // reach beyond 10 m.
            c.Expect(after > gap + 2f, id + ": the greydwarf did not run, " + PilotKit.F(gap) + " m to " + PilotKit.F(after) + " m");
          }
          break;
        }
        case "hush":
          c.Expect((bool)Invoke("SpellEffects", "Has", p, id), id + ": the soft step is not on the player");
          break;
        case "hide": {
          // Hidden is read before the watcher exists. The watcher is then spawned at 5 m and must
          // not count the player as a foe, and starting an attack must end the hiding.
          bool hidden = (bool)Invoke("SpellIllusion", "Hidden", p);
          Character watcher = Spawn("Greydwarf", 5f);
          yield return Rest(p, 0.3f);
          c.Put(id + "_hidden", hidden);
          c.Expect(hidden, id + ": the player is not hidden");
          c.Expect(watcher == null || !BaseAI.IsEnemy(watcher, p), id + ": a greydwarf still counts the hidden player as a foe");
          p.StartAttack(null, false);
          yield return Rest(p, 0.3f);
          c.Expect(!(bool)Invoke("SpellIllusion", "Hidden", p), id + ": an attack did not end the hiding");
          break;
        }
        case "bind": {
          bool bound = target != null && (bool)Invoke("SpellEffects", "Has", target, id);
          // A target that is not Humanoid counts as unable to strike.
          bool struck = target is Humanoid bee && bee.StartAttack(p, false);
          c.Put(id + "_bound", bound);
          c.Expect(bound, id + ": the greydwarf is not bound");
          c.Expect(!struck, id + ": the bound greydwarf could still strike");
          break;
        }
        case "healbolt": {
          float healed = Health(sweet) - before;
          c.Put(id + "_healed", PilotKit.F(healed));
          // The tame must regain more than half of Power. With a Power of 30 it must gain over 15.
          c.Expect(healed > spell.Power * 0.5f, id + ": the tame healed only " + PilotKit.F(healed));
          break;
        }
        case "cleanse": {
          bool p1 = p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectPoison);
          bool p2 = p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectBurning);
          c.Put(id + "_left", (p1 ? "poison " : "") + (p2 ? "burning" : ""));
          c.Expect(!p1 && !p2, id + ": poison or burning is still on");
          break;
        }
        case "sunbeam": {
          // Sunbeam must hurt the skeleton by more than 1 and the living greydwarf by less than
          // 0.5.
          float upon = before - Health(target);
          float living = before2 - Health(other);
          c.Put(id + "_undead_damage", PilotKit.F(upon));
          c.Put(id + "_living_damage", PilotKit.F(living));
          c.Expect(upon > 1f, id + ": the skeleton took no harm");
          c.Expect(living < 0.5f, id + ": the living greydwarf took " + PilotKit.F(living));
          break;
        }
        case "skin": {
          float gain = p.GetBodyArmor() - armour;
          c.Put(id + "_armour", PilotKit.F(armour) + " to " + PilotKit.F(p.GetBodyArmor()));
          // The 0.1 margin allows for rounding. A Power of 10 passes with a gain of 9.9.
          c.Expect(gain >= spell.Power - 0.1f, id + ": armour rose only " + PilotKit.F(gain));
          break;
        }
        case "feather": {
          float gain = p.GetMaxCarryWeight() - carry;
          c.Put(id + "_carry", PilotKit.F(carry) + " to " + PilotKit.F(p.GetMaxCarryWeight()));
          c.Expect(gain >= spell.Power - 0.1f, id + ": carry weight rose only " + PilotKit.F(gain));
          break;
        }
        case "light": {
          GameObject orb = UnityEngine.GameObject.Find("MPL_SpellWayLight");
          Light l = orb != null ? orb.GetComponentInChildren<Light>() : null;
          c.Put(id + "_light", l != null ? PilotKit.F(l.intensity) + " over " + PilotKit.F(l.range) + " m" : "none");
          // The light must exist and be dimmer than 0.3 intensity.
          c.Expect(l != null && l.intensity < 0.3f, id + ": no calm light floats by the player");
          break;
        }
        case "breath":
          if (breath) {
            c.Expect((bool)Invoke("SpellEffects", "Has", p, id), id + ": no water breath on the player");
          }
          break;
        case "sight":
          c.Expect(hits > 0, id + ": second sight found nobody within its reach");
          break;
        case "grasp": {
          bool gone = thing == null;
          float far = gone ? 0f : Vector3.Distance(thing.transform.position, p.transform.position);
          c.Put(id + "_pulled", PilotKit.F(before) + " m to " + (gone ? "picked up" : PilotKit.F(far) + " m"));
          // A thing picked up is withdrawn, so its being gone counts as
          // arrived; otherwise the haul holds only if it has closed ground
          // and sits within grasp, at the cast's own reach.
          c.Expect(before > 5f && (gone || (far < before - 3f && far < 3.5f)),
                   id + ": the wood came only from " + PilotKit.F(before) + " m to " + PilotKit.F(far) + " m");
          break;
        }
        case "summon": {
          object called = Prop("SpellCasts", "Called");
          Character c1 = called as Character;
          c.Put(id + "_called", c1 != null ? Utils.GetPrefabName(c1.gameObject) + (c1.IsTamed() ? ", tame" : ", wild") : "none");
          c.Expect(c1 != null && !c1.IsDead() && c1.IsTamed(), id + ": nothing tame answered the call");
          _lastCalled = c1;
          break;
        }
        case "banish": {
          // A null summon, one destroyed through Unity's null comparison, or a dead one all count
          // as sent away, but the spell must also report hits.
          bool gone = _lastCalled == null || _lastCalled.IsDead();
          c.Put(id + "_sent_away", gone);
          c.Expect(hits > 0 && gone, id + ": the summon was not sent away");
          break;
        }
        case "conjure": {
          ItemDrop.ItemData it = null;
          // If more than one conjured item is in the inventory, the last one found is checked.
          foreach (ItemDrop.ItemData d in p.GetInventory().GetAllItems()) {
            if (d.m_dropPrefab != null && d.m_dropPrefab.name.StartsWith("MPL_SpellConj_", StringComparison.Ordinal)) {
              it = d;
            }
          }
          c.Put(id + "_model", Convert.ToString(Prop("SpellConjured", "Tiered")));
          c.Put(id + "_damage", it != null ? PilotKit.F(it.GetDamage().GetTotalDamage()) : "none");
          c.Expect(it != null && p.IsItemEquiped(it), id + ": no conjured weapon in the hands");
          if (it != null) {
            c.Expect(it.GetDamage().GetTotalDamage() > 1f, id + ": the conjured weapon does no damage");
            // After the held screenshot the weapon is put away. After 0.8 s it must no longer be
            // in the inventory.
            yield return Look(p, p.transform.position + Vector3.up * 1.2f, "arsenal_" + id + "_held", c, null);
            p.UnequipItem(it);
            yield return Rest(p, 0.8f);
            c.Expect(!p.GetInventory().ContainsItem(it), id + ": the conjured weapon stayed after it was put away");
          }
          break;
        }
        default:
          // Self-heals must restore more than 3 health. Damage kinds must take more than 1 from
          // the target, and chain must also take more than 1 from the second foe.
          if (healer) {
            float healed = p.GetHealth() - before;
            c.Put(id + "_healed", PilotKit.F(healed));
            c.Expect(healed > 3f, id + ": healed only " + PilotKit.F(healed));
          } else if (target != null) {
            float off = before - Health(target);
            c.Put(id + "_damage", PilotKit.F(off));
            c.Expect(off > 1f, id + ": the foe took no harm");
            if (spell.Kind == "chain") {
              float off2 = before2 - Health(other);
              c.Put(id + "_leap_damage", PilotKit.F(off2));
              c.Expect(off2 > 1f, id + ": the lightning did not leap to the second foe");
            }
          }
          break;
      }
      if (spell.Kind == "grove") {
        c.Expect(UnityEngine.GameObject.Find("MPL_SpellGarden") != null, id + ": the garden shows nothing");
      }
      if (spell.Flow == "toggle") {
        // The cloak is toggled again, through the keys, so nothing is left on.
        yield return Hold(p, spell, 0.15f, "", focus, c);
        yield return Rest(p, 0.3f);
        // Convert turns a null Cloak into an empty string, so a missing property passes this
        // check.
        c.Expect(Convert.ToString(Prop("Spellcraft", "Cloak")).Length == 0, id + ": a second press did not take the mantle off");
        yield return Rest(p, 0.4f);
        c.Expect(UnityEngine.GameObject.Find("MPL_SpellMantle") == null, id + ": the aura stays after the mantle is off");
      }
      // Clears what this spell may have left on the player and refills health before the next
      // spell is equipped.
      p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectPoison, true);
      p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
      Invoke("SpellEffects", "Drop", p, id);
      p.SetHealth(p.GetMaxHealth());
      yield return Rest(p, 0.5f);
    }
  }
}
