using System;
using System.Collections;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Each wild dragon kind is spawned in front of the player and made to cast its fury at him.
/// The breath is shot from three angles, and the health the player lost and the element of
/// the kind go into the report.
/// </summary>
internal static class PilotFury
{
    internal static void Register()
    {
        TestPilot.Suites["fury"] = Suite;
    }

    private static IEnumerator Suite(TestPilot t)
    {
        PilotDev5.Day();

        yield return t.Run("fury", "settings", c => Ready(c), 60f);

        foreach (WildDragonKind kind in WildDragons.Kinds)
        {
            // Each kind is copied for the deferred lambda, so every run gets its own kind.
            WildDragonKind one = kind;
            yield return t.Run("fury", one.Key + " calls its fury", c => One(c, one), 90f);
        }

        // Force is turned back off only after every kind has run.
        DragonFury.Force = false;
    }

    private static IEnumerator Ready(TestPilot.Check c)
    {
        // Each setting is applied through the server and waits until the given flag reports it is
        // on.
        yield return PilotKit.ServerCfg("0 - Features", "Wild dragons", true, () => WildDragons.On, c);
        yield return PilotKit.ServerCfg("0 - Features", "Pack dragons", true, () => WildDragonPack.On, c);
        WildDragons.Follow();
        DragonFury.Force = true;

        yield return PilotDev5.OnLand(c);
        c.Put("fury_on", DragonFury.On);
    }

    private static IEnumerator One(TestPilot.Check c, WildDragonKind kind)
    {
        Player p = PilotKit.Me;
        // God mode is on and the area within 40 m is cleared, so only this dragon is present.
        p.SetGodMode(true);
        PilotDev5.ClearAround(p.transform.position, 40f, p);

        GameObject? made = PilotKit.Spawn(kind.Prefab, PilotKit.Ahead(22f), level: 1);
        if (!c.Expect(made != null, "no " + kind.Prefab))
        {
            p.SetGodMode(false);
            yield break;
        }

        yield return new WaitForSeconds(2.5f);

        DragonFury? fury = made!.GetComponent<DragonFury>();
        if (!c.Expect(fury != null, "the dragon has no fury part"))
        {
            p.SetGodMode(false);
            PilotKit.Remove(made);
            yield break;
        }

        //  The dragon's own mind is switched off, so nothing but the cast acts while it is shot.
        BaseAI? ai = made.GetComponent<BaseAI>();
        if (ai != null)
        {
            // With the AI disabled, the dragon does not move or turn between the cast and the
            // shots.
            ai.enabled = false;
        }

        p.SetGodMode(false);
        float before = p.GetHealth();
        GameObject mid = new GameObject("MP_FuryCam");
        // The camera anchor sits 45% of the way from the player to the dragon, about 9.9 m out for
        // a dragon spawned 22 m ahead. It faces the dragon.
        mid.transform.position = Vector3.Lerp(p.transform.position, made.transform.position, 0.45f);
        mid.transform.rotation = Quaternion.LookRotation(made.transform.position - p.transform.position);

        fury!.Cast(p.transform.position);
        string key = kind.Key.ToLowerInvariant();

        //  The front of it: the breath and the dragon making it.
        yield return new WaitForSeconds(0.7f);
        yield return PilotSoak.Vista("fury_" + key + "_breath", Vector3.zero, 90f, 44f, 12f, c, mid.transform, 7f);

        //  Then the sky the breath is crossing.
        yield return new WaitForSeconds(1.2f);
        yield return PilotSoak.Vista("fury_" + key + "_sky", Vector3.zero, 100f, 46f, 14f, c, mid.transform, 9f);

        //  And the ground end, where the breath lands, shot low.
        yield return new WaitForSeconds(1.4f);
        yield return PilotSoak.Vista("fury_" + key + "_ground", Vector3.zero, 120f, 34f, 12f, c, mid.transform, 4f);

        yield return new WaitForSeconds(1.5f);
        UnityEngine.Object.Destroy(mid);

        // Health lost is taken across the whole cast and all three shots, and rounded to a whole
        // number.
        c.Put("health_lost", (before - p.GetHealth()).ToString("0"));
        c.Put("element", kind.Element.ToString());
        PilotKit.Remove(made);
    }
}
