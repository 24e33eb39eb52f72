/*
 * Registers a "tames" suite that turns on tame info, mounts and the troll shoulder ride. It checks
 * the tame info text on a boar, a wolf and a troll, and the troll seat recipe. It also runs a full
 * seat-and-ride sequence, then confirms that switching the ride off through the server leaves the
 * troll prefab and new trolls untameable. Each check removes the creature it spawned, and the last
 * check puts the ride setting back.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
  internal static class PilotTames
  {
    /// <summary>
    /// Suite key, used both for registration and for every t.Run.
    /// </summary>
    const string S = "tames";

    internal static void Register()
    {
      TestPilot.Suites[S] = Tames;
    }

    static IEnumerator Tames(TestPilot t)
    {
      PilotKit.Cfg("1 - Quality of Life", "Show tame info", true);
      PilotKit.Cfg("0 - Features", "Mounts", true);
      PilotKit.Cfg("0 - Features", "Troll shoulder ride", true);
      TameTroll.Sync();
      yield return new WaitForSeconds(1f);

      yield return t.Run(S, "tame info on a boar", c => Info(c, "Boar", true), 30f);
      yield return t.Run(S, "tame info on a wolf", c => Info(c, "Wolf", true), 30f);
      yield return t.Run(S, "tame info on a troll", c => Info(c, "Troll", true), 30f);
      yield return t.Run(S, "troll seat recipe at a level 3 workbench", c =>
      {
        GameObject seatGo = ObjectDB.instance.GetItemPrefab("MP_SaddleTroll");
        c.Expect(seatGo != null, "no MP_SaddleTroll item");
        if (seatGo == null) return;
        Recipe recipe = ObjectDB.instance.GetRecipe(seatGo.GetComponent<ItemDrop>().m_itemData);
        c.Expect(recipe != null, "no seat recipe");
        if (recipe != null)
        {
          c.Put("station", recipe.m_craftingStation != null ? recipe.m_craftingStation.name : "");
          c.Put("level", recipe.m_minStationLevel);
          c.Put("enabled", recipe.m_enabled);
          // Lists the recipe's resources as name x amount, joined by commas.
          c.Put("needs", string.Join(",", System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(recipe.m_resources, (Piece.Requirement q) => q.m_resItem.name + "x" + q.m_amount))));
          c.Expect(recipe.m_minStationLevel == 3, "seat needs workbench level " + recipe.m_minStationLevel);
          c.Expect(recipe.m_enabled, "seat recipe disabled with the ride on");
        }
      });
      yield return t.Run(S, "troll takes a seat and carries the player", c => Ride(c), 90f);
      yield return t.Run(S, "troll ride off makes new trolls wild", c => Off(c), 30f);
    }

    static IEnumerator Info(TestPilot.Check c, string prefab, bool want)
    {
      Player p = PilotKit.Me;
      GameObject go = PilotKit.Spawn(prefab, PilotKit.Ahead(4f, 0f), 1);
      if (!c.Expect(go != null, "no " + prefab)) yield break;
      MonsterAI ai = go.GetComponent<MonsterAI>();
      // Turns the AI off so the creature stays in front of the player for the hover text and
      // screenshot.
      if (ai != null) ai.enabled = false;
      yield return new WaitForSeconds(1f);
      Tameable tame = go.GetComponent<Tameable>();
      Character ch = go.GetComponent<Character>();
      c.Put("tameable", tame != null);
      if (!c.Expect(tame != null, prefab + " has no Tameable")) { PilotKit.Remove(go); yield break; }
      // A null from TameInfo.Lines becomes empty, which fails the length check. Splitting an empty
      // string yields one empty line, which any hover text contains, so the length check is the
      // one that catches the missing info.
      string inline = TameInfo.Lines(tame, ch) ?? "";
      string hover = PilotKit.Plain(tame.GetHoverText());
      c.Put("lines", PilotKit.Plain(inline));
      c.Put("hover", hover);
      c.Expect(inline.Length > 0, "no tame info for " + prefab);
      c.Expect(hover.Contains(PilotKit.Plain(inline).Split('\n')[0]), "tame info missing from the hover text");
      PilotDev5.Face(p, go.transform.position);
      // Only the troll gets a screenshot, taken half a second after the player turns to face it.
      if (prefab == "Troll")
      {
        yield return new UnityEngine.WaitForSeconds(0.5f);
        yield return PilotDev5.Shot("tame_info_troll", c);
      }
      PilotKit.Remove(go);
    }

    static IEnumerator Ride(TestPilot.Check c)
    {
      Player p = PilotKit.Me;
      GameObject go = PilotKit.Spawn("Troll", PilotKit.Ahead(5f, 0f), 1);
      if (!c.Expect(go != null, "no troll")) yield break;
      yield return new WaitForSeconds(1.5f);
      Tameable tame = go.GetComponent<Tameable>();
      Character troll = go.GetComponent<Character>();
      if (!c.Expect(tame != null, "troll not tameable with the ride on")) { PilotKit.Remove(go); yield break; }
      // Tames the troll through reflection before the seat is offered, since the seat is used on a
      // tamed troll.
      Traverse.Create(tame).Method("Tame").GetValue();
      yield return new WaitForSeconds(1.5f);
      c.Put("tamed", troll.IsTamed());
      c.Expect(troll.IsTamed(), "troll did not tame");
      c.Put("saddle_item", tame.m_saddleItem != null ? tame.m_saddleItem.name : "");
      c.Put("has_sadle", tame.m_saddle != null);
      c.Expect(tame.m_saddleItem != null && tame.m_saddleItem.name == "MP_SaddleTroll", "troll does not take the shoulder seat");
      // The seat is given to the player so UseItem can consume it from their hands.
      ItemDrop.ItemData seat = PilotKit.Give("MP_SaddleTroll", 1, 1);
      if (!c.Expect(seat != null, "could not make a seat")) { PilotKit.Remove(go); yield break; }
      bool used = tame.UseItem(p, seat);
      yield return new WaitForSeconds(1.5f);
      c.Put("used", used);
      bool fitted = Traverse.Create(tame).Method("HaveSaddle").GetValue<bool>();
      c.Put("have_saddle", fitted);
      c.Expect(fitted, "seat did not go on the troll");
      Sadle sadle = tame.m_saddle;
      // If m_saddle is still unset, the search falls back to any Sadle child, including inactive
      // ones.
      if (sadle == null) sadle = go.GetComponentInChildren<Sadle>(true);
      if (!c.Expect(sadle != null, "no seat to climb")) { PilotKit.Remove(go); yield break; }
      MonsterAI ai = go.GetComponent<MonsterAI>();
      if (ai != null) ai.enabled = false;
      Vector3 at = go.transform.position + go.transform.right * 2f;
      // Places the player 2 m to the troll's right, never below the ground height at that point.
      at.y = Mathf.Max(at.y, ZoneSystem.instance.GetGroundHeight(at));
      p.transform.position = at;
      yield return new WaitForSeconds(0.5f);
      PilotDev5.Face(p, go.transform.position);
      c.Put("seat_distance", Vector3.Distance(p.transform.position, sadle.m_attachPoint != null ? sadle.m_attachPoint.position : go.transform.position));
      c.Put("seat_hover", PilotKit.Plain(sadle.GetHoverText()));
      bool climbed = sadle.Interact(p, false, false);
      yield return new WaitForSeconds(2f);
      c.Put("climbed", climbed);
      c.Put("attached", p.IsAttached());
      c.Put("doodad", p.GetDoodadController() != null);
      // Passes only when the player is attached and the active doodad controller is this troll's
      // Sadle.
      c.Expect(p.IsAttached() && p.GetDoodadController() as Sadle == sadle, "player is not on the troll's shoulders");
      c.Put("player_above_troll", p.transform.position.y - troll.transform.position.y);
      // Sitting more than 2 m above the troll's root position is taken as being on the shoulders.
      c.Expect(p.transform.position.y - troll.transform.position.y > 2f, "player sits low, not on the shoulders");
      yield return PilotDev5.Shot("troll_shoulder_ride", c);
      p.AttachStop();
      yield return new WaitForSeconds(1.5f);
      c.Expect(!p.IsAttached(), "could not climb down");
      PilotKit.Remove(go);
    }

    static IEnumerator Off(TestPilot.Check c)
    {
      bool was = TameTroll.On;
      // ServerCfg waits until the ride reads as off, and the Check is passed along for reporting.
      yield return PilotKit.ServerCfg("0 - Features", "Troll shoulder ride", false, () => !TameTroll.On, c);
      if (!c.Expect(!TameTroll.On, "the ride stayed on, the server did not take the change")) yield break;
      TameTroll.Sync();
      yield return new WaitForSeconds(0.5f);
      GameObject prefab = PilotKit.Prefab("Troll");
      c.Put("prefab_tameable", prefab.GetComponent<Tameable>() != null);
      c.Expect(prefab.GetComponent<Tameable>() == null, "troll prefab still tameable with the ride off");
      GameObject go = PilotKit.Spawn("Troll", PilotKit.Ahead(5f, 0f), 1);
      yield return new WaitForSeconds(1f);
      c.Expect(go != null && go.GetComponent<Tameable>() == null, "new troll tameable with the ride off");
      PilotKit.Remove(go);
      // On a local session the ride is always switched back on. On a remote one it returns to its
      // value before this check.
      bool back = !PilotKit.Remote || was;
      // The restore passes no Check, so a slow restore adds nothing to the result.
      yield return PilotKit.ServerCfg("0 - Features", "Troll shoulder ride", back, () => TameTroll.On == back, null);
      TameTroll.Sync();
    }
  }
}
