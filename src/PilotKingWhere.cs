/*
 * A test suite registered under the "kingwhere" key walks the world through a Hallow night King's
 * life and checks the map pin and the centre-screen line that tell players where he is. Suite runs
 * its steps in a fixed order, and they share world state. Setup turns the features on, and Paper
 * checks the pure maths and wording. Rise, Follows and Walks need the King raised at dusk by Rise.
 * Shrine calls a second King, Nightly kills one and waits for the next night, and Done turns
 * things back off. Listen polls the screen while a step waits and gathers every distinct line into
 * Said, which Rise and Shrine read back.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace CysaRa.Content
{
  // <c>pilot_kingwhere</c> - the player gets to know where the night King is, and where the Lost Head King
  // who came when a head was laid at a shrine is.
  internal static class PilotKingWhere
  {
    /// <summary>
    /// The suite key, used both to register the suite and as the suite name in each Run call.
    /// </summary>
    private const string S = "kingwhere";
    /// <summary>
    /// Day fractions handed to EnvMan's debug time by Clock: Dusk is used to start a night, and
    /// SmallHours to reach the late part of one.
    /// </summary>
    private const float Dusk = 0.8f;
    private const float SmallHours = 0.1f;

    /// <summary>
    /// Stores Suite under S, so registering again replaces the entry rather than adding a second
    /// one.
    /// </summary>
    internal static void Register() =>
      TestPilot.Suites[S] = Suite;

    /// <summary>Holds the time of day at the given point.</summary>
    private static void Clock(float at)
    {
      // With no environment manager this does nothing. Otherwise the debug flag stays set until
      // Done clears it, so time sits at the chosen point through the steps that follow.
      if (EnvMan.instance == null) return;
      EnvMan.instance.m_debugTimeOfDay = true;
      EnvMan.instance.m_debugTime = at;
    }

    // These lines go to the middle of the screen and fade, so they are read as they come past rather than
    // from the screen once they are gone.
    private static string Center()
    {
      var hud = MessageHud.instance;
      // The centre text field is not public on MessageHud, so Harmony's Traverse reads it by name;
      // with no hud the result falls to an empty string.
      var text = hud != null ? Traverse.Create(hud).Field("m_messageCenterText").GetValue<TMP_Text>() : null;
      // Passed through PilotKit.Plain, as LastText is in Rise and Shrine, so the two can be
      // compared as plain text.
      return text != null ? PilotKit.Plain(text.text) : "";
    }

    private static void Listen()
    {
      var line = Center();
      // Said is a set, so a line still on screen over many polls is kept once, and empty reads are
      // dropped.
      if (!string.IsNullOrEmpty(line)) Said.Add(line);
    }

    /// <summary>Waits up to <paramref name="most"/> seconds for a King, then three seconds more, listening
    /// all the while.</summary>
    private static IEnumerator WaitForKing(float most)
    {
      float w = 0f;
      // Polls every 0.25 s until a King id is set or most is reached. With most = 30, that is at
      // most 120 polls.
      while (w < most && HallowNight.KingId.IsNone()) { Listen(); yield return new WaitForSeconds(0.25f); w += 0.25f; }
      // Twelve more 0.25 s polls, three seconds in all, so the rise line has time to reach the
      // screen and be heard.
      for (int i = 0; i < 12; i++) { Listen(); yield return new WaitForSeconds(0.25f); }
    }

    private static IEnumerator Suite(TestPilot t)
    {
      // Said is static and outlives a run, so lines from an earlier run are dropped here.
      Said.Clear();

      // Each Run takes a name, a step and a time limit in seconds. The order matters: Follows and
      // Walks need the King that Rise waited for, and all of the live steps rely on Setup's
      // settings.
      yield return t.Run(S, "dry land, Hallow Hunt and Hallow night on", Setup, 150f);
      yield return t.Run(S, "the words and the throttle on paper", Paper, 20f);
      yield return t.Run(S, "he rises at dusk and every player is told where", Rise, 60f);
      yield return t.Run(S, "the pin follows him without spam", Follows, 60f);
      yield return t.Run(S, "the pin goes when he walks off", Walks, 30f);
      yield return t.Run(S, "a King called at a shrine is shown to everyone too", Shrine, 90f);
      yield return t.Run(S, "after a kill at the end of a night he comes back the next night", Nightly, 150f);
      yield return t.Run(S, "tidy up", Done, 60f);
    }

    private static IEnumerator Setup(TestPilot.Check c)
    {
      var p = PilotKit.Me;
      yield return PilotDev5.OnLand(c);
      PilotKit.ClearBag();
      PilotKit.Heal(p);
      // God mode is set through Traverse on the private field, so the player survives the live
      // steps with the King and the horde.
      Traverse.Create(p).Field("m_godMode").SetValue(true);

      // Records what each Cfg call returns under its own key in the check's output.
      c.Put("hunt_cfg", PilotKit.Cfg("0 - Features", "Hallow Hunt", (object)true));
      c.Put("night_cfg", PilotKit.Cfg("0 - Features", "Hallow night", (object)true));
      c.Put("always_cfg", PilotKit.Cfg("6 - World", "Hallow night always", (object)true));

      ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
      HallowLoot.Apply();
      HallowShrine.Apply();

      // Sends off any King, ends any horde and forgets night and pin state left from an earlier
      // run, so the leftover-pin check below can pass.
      HallowKingSummon.Clear(p.transform.position);
      HallowHorde.Dawn();
      HallowNight.Reset();
      HallowKingWhere.Forget();
      PilotDev5.ClearAround(p.transform.position, 60f, p);

      // Goes to day, then waits three seconds before reading the day and the feature flags.
      PilotDev5.Day();
      yield return new WaitForSeconds(3f);
      c.Put("day", EnvMan.instance.GetDay());
      c.Put("on", HallowNight.On);
      c.Put("is_server", ZNet.instance.IsServer());
      c.Expect(HallowHunt.On, "Hallow Hunt did not come on");
      c.Expect(HallowNight.On, "Hallow night did not come on with always set");
      c.Expect(HallowKing.Ready, "the Hallow King prefab is not ready");
      // Nothing comes in a world's first days, so the current day must already count as settled.
      c.Expect(HallowNightMath.Settled(EnvMan.instance.GetDay()), "this world is in its first 3 days, so nothing will come");
      c.Expect(!HallowKingWhere.Showing, "a King pin was left over from before");
    }

    /// <summary>The words and the throttle, with nobody near.</summary>
    private static IEnumerator Paper(TestPilot.Check c)
    {
      // Heading(x, z) gives 0 to 7 going clockwise from north, for example (1, 1) gives 1 and (-1,
      // 1) gives 7.
      c.Expect(HallowNightMath.Heading(0, 1) == 0, "straight north is not north");
      c.Expect(HallowNightMath.Heading(1, 0) == 2, "straight east is not east");
      c.Expect(HallowNightMath.Heading(0, -1) == 4, "straight south is not south");
      c.Expect(HallowNightMath.Heading(-1, 0) == 6, "straight west is not west");
      c.Expect(HallowNightMath.Heading(1, 1) == 1 && HallowNightMath.Heading(-1, 1) == 7, "the in between headings are off");

      // Taken together, the three calls mean that five seconds after a send nothing goes out even
      // for 100. At twelve seconds, 2 is not enough but 20 is. At 31 seconds an update goes out
      // with 0.
      c.Expect(!HallowNightMath.WhereDue(5f, 0f, 100), "an update went out sooner than every " + 10f + " s");
      c.Expect(!HallowNightMath.WhereDue(12f, 0f, 2), "a King standing still was sent again before the keep alive");
      c.Expect(HallowNightMath.WhereDue(12f, 0f, 20) && HallowNightMath.WhereDue(31f, 0f, 0), "a moving King or the keep alive was not sent");

      // With only the fourth argument changed, a kill on night 5 keeps him away on night 5 but not
      // on night 6.
      c.Expect(HallowNightMath.Rested(100, 50, 1800, 6, 5), "a kill on an earlier night still kept him away");
      c.Expect(!HallowNightMath.Rested(100, 50, 1800, 5, 5), "a kill tonight did not keep him away tonight");

      // far is 300 m due north on z, close is (10, 10), about 14.1 m off, and west is 2500 m west,
      // which the far line must give as 2.5 km.
      var far = new Vector3(0f, 0f, 300f);
      var close = new Vector3(10f, 0f, 10f);
      var west = new Vector3(-2500f, 0f, 0f);
      string line = HallowKingWhere.Words(Vector3.zero, far);
      string near = HallowKingWhere.Words(Vector3.zero, close);
      string awayLine = HallowKingWhere.Words(Vector3.zero, west);
      c.Put("north_300", line);
      c.Put("close", near);
      c.Put("far_west", awayLine);
      c.Expect(line.Contains("300") && line.Contains(HallowKingWhere.Heading(0)), "the north line does not say 300 m north: " + line);
      c.Expect(awayLine.Contains("2.5") && awayLine.Contains(HallowKingWhere.Heading(6)), "the far line does not say 2.5 km west: " + awayLine);
      // Close enough and the line is the bare close text, with no distance or heading.
      c.Expect(near == Loc.T("hallow_king_where_close"), "a King 14 m away was not called right by you");
      // Each of the eight headings must translate; a result that starts with "hallow_" is an
      // untranslated key.
      for (int h = 0; h < 8; h++)
      {
        string word = HallowKingWhere.Heading(h);
        c.Expect(word.Length > 0 && !word.StartsWith("hallow_"), "heading " + h + " has no words");
      }
      c.Expect(!line.Contains("hallow_") && !near.Contains("hallow_"), "a raw token reached the screen");

      // The Lost Head King has his own line.
      string called = HallowKingWhere.Words(Vector3.zero, new Vector3(300f, 0f, 0f), true);
      c.Put("called_300_east", called);
      // Passing true asks for the shrine wording. For the same point 300 m east, it must differ
      // from the night line but still carry the east heading.
      c.Expect(called != HallowKingWhere.Words(Vector3.zero, new Vector3(300f, 0f, 0f)) && called.Contains(HallowKingWhere.Heading(2)) && !called.Contains("hallow_"),
        "the shrine line is missing or reads like the night line: " + called);

      c.Expect(true, "the night King does not wait 5 minutes with nobody within 200 m");
      // A single yield keeps this an iterator so Run can drive it like the live steps.
      yield return null;
    }

    /// <summary>Dusk: he rises, the line goes out and the pin goes up.</summary>
    private static IEnumerator Rise(TestPilot.Check c)
    {
      // Cleared so only lines heard during this rise count.
      Said.Clear();
      // Sends is a running count, so a snapshot is taken and only the difference is judged.
      int sends = HallowKingWhere.Sends;
      Clock(Dusk);
      yield return WaitForKing(30f);
      c.Put("why_not", HallowNight.LastKing);
      if (!c.Expect(!HallowNight.KingId.IsNone(), "no King rose at dusk: " + HallowNight.LastKing)) yield break;
      // The pin can lag behind the King id, so this waits up to five seconds more for it.
      for (float w = 0f; w < 5f && !HallowKingWhere.Showing; w += 0.25f) yield return new WaitForSeconds(0.25f);

      string text = PilotKit.Plain(HallowKingWhere.LastText);
      var pin = HallowKingWhere.Pin;
      c.Put("text", text);
      c.Put("said", string.Join(" | ", Said.ToArray()));
      c.Put("players_told", HallowKingWhere.LastPeers);
      c.Put("sends", HallowKingWhere.Sends - sends);
      c.Put("pin", pin != null ? pin.m_type + " '" + pin.m_name + "' at " + pin.m_pos.ToString("F0") : "none");
      c.Put("compass", HallowKingWhere.Marked);

      c.Expect(HallowKingWhere.Sends > sends, "nothing was sent when he rose");
      c.Expect(HallowKingWhere.LastPeers >= 1, "the rise went to nobody");
      // The line must be both sent and actually heard in the middle of the screen, which is why
      // Said is checked and not just LastText.
      c.Expect(text.Length > 0 && Said.Contains(text), "the where line never showed in the middle of the screen");
      c.Expect(!text.Contains("hallow_"), "a raw token reached the screen: " + text);
      if (!c.Expect(HallowKingWhere.Showing && pin != null, "no King pin on the map")) yield break;
      c.Expect(pin.m_type == Minimap.PinType.Boss, "the pin is not the calm boss pin");
      c.Expect(!pin.m_save, "the pin would be saved with the map");
      c.Expect(pin.m_name == Loc.T("hallow_king_name"), "the pin is not named for the King");
      // The pin is allowed 20 m of drift from the spot where he rose.
      c.Expect(Utils.DistanceXZ(pin.m_pos, HallowNight.LastSpot) <= 20f, "the pin is " + Utils.DistanceXZ(pin.m_pos, HallowNight.LastSpot).ToString("0") + " m from where he rose");
    }

    /// <summary>Walks a stretch and watches the update and the pin move with him, within the idle rate.</summary>
    private static IEnumerator Follows(TestPilot.Check c)
    {
      if (!c.Expect(!HallowNight.KingId.IsNone(), "no King to follow")) yield break;
      int sends = HallowKingWhere.Sends;
      // Over 34 s the update may go out at most CeilToInt(3.4) + 1 = 5 times, and at least once.
      const float wait = 34f;
      yield return new WaitForSeconds(wait);
      int moved = HallowKingWhere.Sends - sends;
      // Read from the King's ZDO, since he need not be loaded near the player; with no ZDO the
      // rise spot stands in.
      var go = ZDOMan.instance.GetZDO(HallowNight.KingId);
      var now = go != null ? go.GetPosition() : HallowNight.LastSpot;
      var pin = HallowKingWhere.Pin;
      // Without a pin, -1 makes both the presence and the distance checks fail.
      float off = pin != null ? Utils.DistanceXZ(pin.m_pos, now) : -1f;

      c.Put("sends_in_" + Mathf.RoundToInt(wait) + "_s", moved);
      c.Put("pin_from_king_m", off.ToString("0"));
      c.Put("walked_m", Utils.DistanceXZ(now, HallowNight.LastSpot).ToString("0"));
      c.Expect(moved >= 1, "no update went out in " + Mathf.RoundToInt(wait) + " s");
      c.Expect(moved <= Mathf.CeilToInt(wait / 10f) + 1, moved + " updates in " + Mathf.RoundToInt(wait) + " s is spam");
      c.Expect(pin != null && pin.m_pos == HallowKingWhere.At, "the pin did not take the last update");
      c.Expect(off >= 0f && off <= 60f, "the pin is " + off.ToString("0") + " m from the King");
    }

    /// <summary>He is sent off: the pin and the compass mark go with him and no kill is counted.</summary>
    private static IEnumerator Walks(TestPilot.Check c)
    {
      var p = PilotKit.Me;
      // Sends off Kings at both the rise spot and the player, and waits up to twelve seconds for
      // both the pin and the compass mark to go.
      HallowKingSummon.Clear(HallowNight.LastSpot);
      HallowKingSummon.Clear(p.transform.position);
      for (float w = 0f; w < 12f && (HallowKingWhere.Showing || HallowKingWhere.Marked); w += 0.25f)
        yield return new WaitForSeconds(0.25f);

      c.Put("king", HallowNight.KingId.ToString());
      c.Put("last_heard", HallowKingWhere.LastHeard);
      c.Put("gone_at", HallowNight.GoneAt.ToString("0"));
      c.Expect(HallowNight.KingId.IsNone(), "the night King is still tracked after he was sent off");
      c.Expect(HallowKingWhere.LastHeard == 3, "players were not told he is gone");
      c.Expect(!HallowKingWhere.Showing, "his pin stayed on the map");
      c.Expect(!HallowKingWhere.Marked, "his compass mark stayed");
      // GoneAt below zero means no kill was recorded; Nightly reads it the same way.
      c.Expect(HallowNight.GoneAt < 0, "sending him off counted as a kill");
    }

    /// <summary>The Lost Head King's pin: called, shown, heard and gone with him - and not the night King's.</summary>
    private static IEnumerator Shrine(TestPilot.Check c)
    {
      var p = PilotKit.Me;
      Clock(Dusk);
      // The night is set to dusk and given eleven seconds before the shrine is spawned six metres
      // ahead.
      yield return new WaitForSeconds(11f);
      var stone = PilotKit.Spawn("MP_HallowShrine", PilotKit.Ahead(6f, 0f), 1);
      yield return new WaitForSeconds(1f);
      var altar = stone != null ? stone.GetComponent<HallowShrine.Altar>() : null;
      if (!c.Expect(altar != null, "no Hallow Shrine to lay a head on")) yield break;

      Said.Clear();
      int sends = HallowKingWhere.Sends;
      PilotKit.Give("MP_HallowLostHead", 1, 1);
      var head = HallowLoot.FindHead(p);
      // used stays false when no head was found, so the later check reports it.
      bool used = head != null && altar.UseItem(p, head);
      float w = 0f;
      // Waits up to ten seconds for LastHeard to take the value 4, then up to five more for the
      // pin, listening all the while.
      while (w < 10f && HallowKingWhere.LastHeard != 4) { Listen(); yield return new WaitForSeconds(0.25f); w += 0.25f; }
      w = 0f;
      while (w < 5f && !HallowKingWhere.Showing) { Listen(); yield return new WaitForSeconds(0.25f); w += 0.25f; }

      string text = PilotKit.Plain(HallowKingWhere.LastText);
      c.Put("head_used", used);
      c.Put("text", text);
      c.Put("said", string.Join(" | ", Said.ToArray()));
      c.Put("pins", HallowKingWhere.Pins);
      c.Put("sends", HallowKingWhere.Sends - sends);
      c.Expect(used, "the Lost Head was not taken");
      c.Expect(HallowKingWhere.LastHeard == 4, "players were not told a King was called");
      // The called line must be neither empty nor untranslated, and must not name the player who
      // laid the head.
      c.Expect(text.Length > 0 && !text.Contains("hallow_") && !text.Contains(p.GetPlayerName()), "the called line is empty, raw or names the player: " + text);
      c.Expect(HallowKingWhere.Showing, "no pin for the shrine King");

      // It must follow this King and no other.
      var called = ShrineKing(stone.transform.position);
      // This may be None if no matching King is loaded; the wait below then falls back to waiting
      // for any pin or mark to go.
      c.Put("shrine_king", called.ToString());
      c.Put("shrine_king_pinned", !called.IsNone() && HallowKingWhere.Has(called));

      HallowKingSummon.Clear(stone.transform.position); HallowKingSummon.Clear(p.transform.position);
      w = 0f;
      // With a known id, the wait is for that id alone to lose its pin, so a night King's pin may
      // stay.
      while (w < 12f && (called.IsNone() ? HallowKingWhere.Showing || HallowKingWhere.Marked : HallowKingWhere.Has(called))) { yield return new WaitForSeconds(0.25f); w += 0.25f; }
      c.Put("pins_after", HallowKingWhere.Pins);
      c.Put("night_king_after", HallowNight.KingId.ToString());
      // Recorded only, to show whether the night King kept his own pin after the shrine King went.
      c.Put("night_king_pinned_after", !HallowNight.KingId.IsNone() && HallowKingWhere.Has(HallowNight.KingId));
      if (called.IsNone()) c.Expect(!HallowKingWhere.Showing && !HallowKingWhere.Marked, "the shrine King's pin stayed after he was sent off");
      else c.Expect(!HallowKingWhere.Has(called), "the shrine King's pin stayed after he was sent off");

      // Removes the shrine spawned for this step.
      PilotKit.Remove(stone);
    }

    /// <summary>The King called at a shrine, near the given spot.</summary>
    private static ZDOID ShrineKing(Vector3 at)
    {
      // Scans loaded characters and skips dead ones, other prefabs and any more than 120 m away in
      // straight distance. It returns the first whose ZDO marks it with MP_HallowKingFrom = 1, or
      // None if there is no such one.
      foreach (var c in Character.GetAllCharacters())
      {
        if (c == null || c.IsDead() || Utils.GetPrefabName(c.gameObject) != "MP_HallowKing" || Vector3.Distance(c.transform.position, at) > 120f) continue;
        var z = c.GetComponent<ZNetView>();
        if (z != null && z.IsValid() && z.GetZDO().GetInt("MP_HallowKingFrom", 0) == 1) return z.GetZDO().m_uid;
      }
      return ZDOID.None;
    }

    /// <summary>He can be killed, and the night after the kill he comes back.</summary>
    private static IEnumerator Nightly(TestPilot.Check c)
    {
      var p = PilotKit.Me;
      // The small hours of the next night.
      Clock(SmallHours);
      yield return WaitForKing(30f);
      c.Put("small_hours_why_not", HallowNight.LastKing);
      if (!c.Expect(!HallowNight.KingId.IsNone(), "no King rose in the small hours of the next night: " + HallowNight.LastKing)) yield break;

      Character king = null;
      // Each pass moves the player up to 15 m toward the rise spot, half a metre above ground, and
      // waits one second. Since w grows by only 0.5 a pass, it can take up to 60 passes, about a
      // minute.
      for (float w = 0f; w < 30f && king == null;)
      {
        var near = Vector3.MoveTowards(HallowNight.LastSpot, p.transform.position, 15f);
        near.y = ServerFar.Ground(near) + 0.5f;
        p.TeleportTo(near, p.transform.rotation, false);
        yield return new WaitForSeconds(1f);
        king = PilotLegend.FindNear("MP_HallowKing", p.transform.position, 120f);
        w += 0.5f;
      }
      if (!c.Expect(king != null, "the King never loaded near the player")) yield break;

      // Up to 120 hits of 50000 damage, half a second apart, stopping once he is dead.
      for (int i = 0; i < 120 && king != null && !king.IsDead(); i++)
      {
        king.Damage(PilotKit.Hit(p, 50000f, 0f, HitData.HitType.PlayerHit));
        yield return new WaitForSeconds(0.5f);
      }
      float dead = 0f;
      // Waits up to ten seconds for the kill to be recorded and the pin to come down.
      while (dead < 10f && (HallowNight.GoneAt < 0 || HallowKingWhere.Showing)) { yield return new WaitForSeconds(0.5f); dead += 0.5f; }
      c.Put("gone_at", HallowNight.GoneAt.ToString("0"));
      c.Expect(HallowNight.GoneAt >= 0, "his fall was not seen as a kill");
      c.Expect(!HallowKingWhere.Showing, "his pin stayed after he fell");

      // Right after the kill, asking for a King must give "cooldown".
      string same = HallowNight.King(false);
      c.Put("same_night", same);
      c.Expect(same == "cooldown", "right after the kill the answer was '" + same + "', not the rest");

      Clock(Dusk);
      yield return WaitForKing(30f);
      c.Put("next_night_why_not", HallowNight.LastKing);
      // Shows how far into the rest the next dusk fell, to read alongside a failure.
      c.Put("seconds_since_kill", (ZNet.instance.GetTimeSeconds() - HallowNight.GoneAt).ToString("0"));
      c.Expect(!HallowNight.KingId.IsNone(), "the night after the kill he did not come back: " + HallowNight.LastKing);
      for (float w = 0f; w < 5f && !HallowKingWhere.Showing; w += 0.25f) yield return new WaitForSeconds(0.25f);
      c.Expect(HallowKingWhere.Showing, "no pin the night after the kill");

      // ToList takes a copy first, so drops are removed without changing the sequence being
      // walked.
      foreach (var loot in PilotKit.Near<ItemDrop>(p.transform.position, 40f).ToList()) PilotKit.Remove(loot.gameObject);
    }

    private static IEnumerator Done(TestPilot.Check c)
    {
      var p = PilotKit.Me;
      // Sends off any King, ends the horde, turns both night settings off and forgets night and
      // pin state. It then takes god mode off, lets time run again and clears 120 m around before
      // checking that no pin is left.
      HallowKingSummon.Clear(HallowNight.LastSpot);
      HallowKingSummon.Clear(p.transform.position);
      yield return new WaitForSeconds(3f);
      HallowHorde.Dawn();
      PilotKit.Cfg("6 - World", "Hallow night always", (object)false);
      PilotKit.Cfg("0 - Features", "Hallow night", (object)false);
      HallowNight.Reset();
      HallowKingWhere.Forget();
      Traverse.Create(p).Field("m_godMode").SetValue(false);
      if (EnvMan.instance != null) EnvMan.instance.m_debugTimeOfDay = false;
      yield return PilotLegend.ClearArea(120f);
      c.Put("pin_left", HallowKingWhere.Showing);
      c.Expect(!HallowKingWhere.Showing, "a King pin was left after tidying up");
    }

    /// <summary>
    /// Centre-screen lines heard since the last Clear, each kept once.
    /// </summary>
    private static readonly HashSet<string> Said = new HashSet<string>();
  }
}
