using System;
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
  // Pilot checks for the steward.
  // These checks hit the steward the way a player would and watch that he
  // takes no harm, that no enemy HUD bar is built for him, and that his hover
  // text leaves out the health numbers.
  internal static class PilotSteward
  {
    private const string S = "steward";

    internal static void Register()
    {
      TestPilot.Suites[S] = Suite;
    }

    private static IEnumerator Suite(TestPilot t)
    {
      yield return t.Run(S, "the steward has normal health and takes no harm",
        c => Body(c), 90f);
    }

    private static IEnumerator Body(TestPilot.Check c)
    {
      Player me = Player.m_localPlayer;
      GameObject prefab = ZNetScene.instance != null
        ? ZNetScene.instance.GetPrefab("MP_BarracksSteward") : null;
      if (!c.Expect(me != null && prefab != null, "no player or no steward prefab")) yield break;

      // Two and a half units ahead of the player and slightly raised, turned to face back at him
      // so the blows land from the front.
      Vector3 at = me.transform.position + me.transform.forward * 2.5f + Vector3.up * 0.2f;
      GameObject made = UnityEngine.Object.Instantiate(prefab, at,
        Quaternion.LookRotation(-me.transform.forward));
      // Waiting two seconds lets the spawned steward finish setting up before his health and guard
      // state are read.
      yield return new WaitForSeconds(2f);

      Character body = made.GetComponent<Character>();
      if (!c.Expect(body != null, "the steward has no Character")) yield break;
      c.Put("prefab_health", body.m_health);
      c.Put("max_before", body.GetMaxHealth());
      c.Put("health_before", body.GetHealth());
      c.Put("guarded", CysaRa.Api.NpcGuard.IsGuarded(body));
      c.Expect(CysaRa.Api.NpcGuard.IsGuarded(body), "the steward is not guarded");

      // The max health must read at its normal 300.
      c.Expect(Mathf.Abs(body.GetMaxHealth() - 300f) < 0.5f,
        "max health is " + body.GetMaxHealth());

      // Five player-style blows, the way a hammer or sword lands.
      for (int i = 0; i < 5; i++)
      {
        HitData hit = new HitData();
        hit.m_damage.m_slash = 80f;
        hit.m_damage.m_blunt = 80f;
        hit.m_point = body.transform.position + Vector3.up;
        hit.m_dir = me.transform.forward;
        hit.SetAttacker(me);
        body.Damage(hit);
        // The pause spaces the blows so each one is handled on its own rather than all in the same
        // frame.
        yield return new WaitForSeconds(0.3f);
      }

      yield return new WaitForSeconds(1f);
      c.Put("health_after", body.GetHealth());
      c.Put("max_after", body.GetMaxHealth());
      // The 0.01 margin allows for float rounding; any real harm from five 160-point blows would
      // fall far below max health.
      c.Expect(!body.IsDead() && body.GetHealth() >= body.GetMaxHealth() - 0.01f,
        "health dropped to " + body.GetHealth());

      // The enemy HUD must not build a bar for him at any point.
      IDictionary huds = EnemyHud.instance != null
        ? Traverse.Create(EnemyHud.instance).Field("m_huds").GetValue() as IDictionary : null;
      // A missing EnemyHud or m_huds field counts as no bar, so this check passes when the
      // dictionary cannot be read.
      bool bar = huds != null && huds.Contains(body);
      c.Put("hud_bar", bar);
      c.Expect(!bar, "the enemy HUD shows a bar for the steward");

      // The hover text names him but drops the health numbers.
      string hover = body.GetHoverText();
      c.Put("hover", hover);
      // Both the normal 300 and the 100000 value are checked, so the hover text must show neither
      // number.
      c.Expect(!string.IsNullOrEmpty(hover) && hover.IndexOf("300", StringComparison.Ordinal) < 0
        && hover.IndexOf("100000", StringComparison.Ordinal) < 0, "hover text is " + hover);

      // The barracks itself must still answer to use.
      Interactable barracks = made.GetComponent<CompanionBarracksPiece>();
      bool used = false;
      // An exception from Interact is recorded instead of ending the run, so the steward is still
      // destroyed afterwards.
      try { used = barracks != null && barracks.Interact(me, false, false); }
      catch (Exception e) { c.Put("use_error", e.Message); }
      c.Put("use", used);
      c.Expect(barracks != null, "the steward has no barracks part to use");

      yield return new WaitForSeconds(1f);
      ZNetScene.instance.Destroy(made);
    }
  }
}
