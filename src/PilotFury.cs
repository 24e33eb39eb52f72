using System;
using System.Collections;
using UnityEngine;

namespace CysaRa.Content;

/// Each wild drake, one run per kind, casts its fury at the player. The run takes pictures
/// of the breath from a point between the two and records the health the player lost and
/// the drake's element.
internal static class PilotFury {
  internal static void Register() { TestPilot.Suites["fury"] = Suite; }

  private static IEnumerator Suite(TestPilot t) {
    PilotDev5.Day();
    yield return t.Run("fury", "settings", c => Ready(c), 60f);
    foreach (WildDragonKind kind in WildDragons.Kinds) {
      WildDragonKind one = kind;
      yield return t.Run("fury", one.Key + " calls its fury", c => One(c, one), 90f);
    }
    // Forcing is switched off once every kind has run.
    DragonFury.Force = false;
    PilotKit.Me.SetGodMode(false);
  }

  private static IEnumerator Ready(TestPilot.Check c) {
    yield return PilotKit.ServerCfg("0 - Features", "Wild dragons", true, () => WildDragons.On, c);
    yield return PilotKit.ServerCfg("0 - Features", "Pack dragons", true, () => WildDragonPack.On, c);
    WildDragons.Follow();
    DragonFury.Force = true;
    yield return PilotDev5.OnLand(c);
    c.Put("fury_on", DragonFury.On);
  }

  private static IEnumerator One(TestPilot.Check c, WildDragonKind kind) {
    Player me = PilotKit.Me;
    me.SetGodMode(true);
    // Clears 40 m around you, so this drake is the only creature present.
    PilotDev5.ClearAround(me.transform.position, 40f, me);
    GameObject dragon = PilotKit.Spawn(kind.Prefab, PilotKit.Ahead(22f), 1);
    if (!c.Expect(dragon != null, $"no {kind.Prefab}")) yield break;
    yield return new WaitForSeconds(2.5f);
    DragonFury fury = dragon.GetComponent<DragonFury>();
    if (!c.Expect(fury != null, "the dragon has no fury part")) { PilotKit.Remove(dragon); yield break; }
    BaseAI ai = dragon.GetComponent<BaseAI>();
    // The dragon stands still for the pictures.
    if (ai != null) ai.enabled = false;

    // Health is read before the cast, so health_lost covers only this fury.
    me.SetGodMode(false);
    float before = me.GetHealth();
    // A camera point between you and the dragon, looking toward it.
    GameObject mid = new GameObject("MP_FuryCam");
    // 45% of the way from you: with the drake 22 m ahead, the camera sits about 9.9 m from you.
    mid.transform.position = Vector3.Lerp(me.transform.position, dragon.transform.position, 0.45f);
    // Faces along the line from you toward the drake.
    mid.transform.rotation = Quaternion.LookRotation(dragon.transform.position - me.transform.position);
    fury.Cast(me.transform.position);
    string key = kind.Key.ToLowerInvariant();
    // The three pictures come 0.7, 1.2 and 1.4 s apart, catching the breath at different moments.
    yield return new WaitForSeconds(0.7f);
    yield return PilotSoak.Vista("fury_" + key + "_breath", Vector3.zero, 90f, 44f, 12f, c, mid.transform, 7f);
    yield return new WaitForSeconds(1.2f);
    yield return PilotSoak.Vista("fury_" + key + "_sky", Vector3.zero, 100f, 46f, 14f, c, mid.transform, 9f);
    yield return new WaitForSeconds(1.4f);
    yield return PilotSoak.Vista("fury_" + key + "_ground", Vector3.zero, 120f, 34f, 12f, c, mid.transform, 4f);
    yield return new WaitForSeconds(1.5f);

    UnityEngine.Object.Destroy(mid);
    // Rounded to a whole number.
    c.Put("health_lost", (before - me.GetHealth()).ToString("0"));
    c.Put("element", kind.Element.ToString());
    PilotKit.Remove(dragon);
  }
}
