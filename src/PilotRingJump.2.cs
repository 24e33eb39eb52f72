using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// The lantern jumps and flights are written for a player with the ground under him,
/// and a flight that starts from the solid ground is a different code path from one
/// that starts already airborne. This holds that path with a number rather than with words.
///
/// Every set gets the same treatment - set free, stand still, wait for the ground, note
/// it, press, and count how far he rose. The threshold is not the height a target would
/// want but a floor well under what the code does; what is being guarded against here
/// is a flight that does nothing at all from the ground.
/// </summary>
internal static class PilotRingJump
{
    private const string S = "ringjump";

    internal static void Register()
    {
        TestPilot.Suites[S] = Suite;
    }

    private static IEnumerator Suite(TestPilot t)
    {
        yield return t.Run(S, "red leap from solid ground", (TestPilot.Check c) =>
            Measure(c, typeof(LanternBerserk), "Leap", 2.5f), 30);
        yield return t.Run(S, "blue leap from solid ground", (TestPilot.Check c) =>
            Measure(c, typeof(LanternAegir), "Leap", 4f), 30);
        yield return t.Run(S, "orange wing from solid ground", (TestPilot.Check c) =>
            Measure(c, typeof(LanternFafnir), "Wing", 1.5f), 30);
        yield return t.Run(S, "violet falcon from solid ground", (TestPilot.Check c) =>
            Measure(c, typeof(LanternFreyja), "Falcon", 3f), 30);
        yield return t.Run(S, "team lift from solid ground", (TestPilot.Check c) =>
            Measure(c, typeof(LanternTeam), "Lift", 5f), 30);
    }

    /// <summary>
    /// Triggers one static power method on the local player and fails the check when the highest
    /// point reached within about 1.6 s sits less than least metres above the start; for example,
    /// 0.9 m against a least of 1.5 fails.
    /// </summary>
    private static IEnumerator Measure(TestPilot.Check c, System.Type type, string name, float least)
    {
        Player p = PilotKit.Me;
        p.SetGodMode(true);

        float w = 0f;
        // Waits at most 6 s for the ground; on timeout it goes on anyway, and on_ground records
        // false.
        while (w < 6f && !p.IsOnGround()) { yield return new WaitForSeconds(0.2f); w += 0.2f; }
        // The extra second lets a landing settle, so start is not taken mid-bounce.
        yield return new WaitForSeconds(1f);
        c.Put("on_ground", p.IsOnGround());

        float start = p.transform.position.y;
        float top = start;
        // The method must be static, taking a single Player; otherwise AccessTools returns null
        // and Invoke throws.
        AccessTools.Method(type, name, new[] { typeof(Player) }).Invoke(null, new object[] { p });

        w = 0f;
        while (w < 1.6f)
        {
            // Tracks the peak rather than the final height, since he may already be falling back.
            top = Mathf.Max(top, p.transform.position.y);
            yield return null;
            w += Time.deltaTime;
        }
        c.Put("rise_m", top - start);
        c.Expect(top - start >= least,
            $"{name} rose only {top - start} m from the ground, wanted at least {least}");

        w = 0f;
        // Letting him land before god mode is turned off keeps the fall from hurting him and gives
        // the next set solid ground.
        while (w < 6f && !p.IsOnGround()) { yield return new WaitForSeconds(0.2f); w += 0.2f; }
        p.SetGodMode(false);
    }
}
