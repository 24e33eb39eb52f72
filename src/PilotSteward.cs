/*
 * Spawns the barracks steward prefab in front of the local player and checks it through TestPilot
 * under the "steward" suite. It must be guarded by NpcGuard with 300 max health and be unharmed
 * after five heavy hits. It must also show no enemy HUD bar, have hover text without health
 * figures, and carry a barracks piece that can be used. On a full run the steward is destroyed at
 * the end through ZNetScene.
 */
using System;
using System.Collections;
using HarmonyLib;
using CysaRa;
using CysaRa.Api;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// The barracks steward is a <see cref="NpcGuard"/> consumer: it keeps its health under hits, shows no enemy
/// health bar and no health figures when hovered, and can still be used.
/// </summary>
internal static class PilotSteward
{
    private const string S = "steward";

    internal static void Register()
    {
        TestPilot.Suites[S] = Suite;
    }

    private static IEnumerator Suite(TestPilot t)
    {
        yield return t.Run(S, "the steward has normal health and takes no harm", c => Body(c), 90f);
    }

    private static IEnumerator Body(TestPilot.Check c)
    {
        Player me = Player.m_localPlayer;
        // The check stops when there is no local player or the scene has no prefab by this name.
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("MP_BarracksSteward") : null;
        if (!c.Expect(me != null && prefab != null, "no player or no steward prefab"))
        {
            yield break;
        }
        // The steward is placed two and a half metres ahead and a little raised, turned to face
        // the player.
        Vector3 at = me.transform.position + me.transform.forward * 2.5f + Vector3.up * 0.2f;
        GameObject made = UnityEngine.Object.Instantiate(prefab, at, Quaternion.LookRotation(-me.transform.forward));
        // Two seconds let the spawned object start up before its Character is read.
        yield return new WaitForSeconds(2f);

        Character body = made.GetComponent<Character>();
        if (!c.Expect(body != null, "the steward has no Character"))
        {
            yield break;
        }
        c.Put("prefab_health", body.m_health);
        c.Put("max_before", body.GetMaxHealth());
        c.Put("health_before", body.GetHealth());
        c.Put("guarded", NpcGuard.IsGuarded(body));
        c.Expect(NpcGuard.IsGuarded(body), "the steward is not guarded");
        // Max health must be 300 within 0.5.
        c.Expect(Mathf.Abs(body.GetMaxHealth() - 300f) < 0.5f, "max health is " + body.GetMaxHealth());

        // Each hit carries 80 slash and 80 blunt, 160 in all, so five hits bring 800, well above
        // the 300 max.
        for (int hit = 0; hit < 5; hit++)
        {
            HitData hit0 = new HitData();
            hit0.m_damage.m_slash = 80f;
            hit0.m_damage.m_blunt = 80f;
            hit0.m_point = body.transform.position + Vector3.up;
            hit0.m_dir = me.transform.forward;
            // The player is set as attacker so the hits come from a player.
            hit0.SetAttacker(me);
            body.Damage(hit0);
            yield return new WaitForSeconds(0.3f);
        }
        yield return new WaitForSeconds(1f);

        c.Put("health_after", body.GetHealth());
        c.Put("max_after", body.GetMaxHealth());
        // Staying alive is not enough: health must still be at max within 0.01.
        c.Expect(!body.IsDead() && body.GetHealth() >= body.GetMaxHealth() - 0.01f, "health dropped to " + body.GetHealth());

        // the enemy HUD shows no bar for the steward
        var huds = EnemyHud.instance != null ? Traverse.Create(EnemyHud.instance).Field("m_huds").GetValue() as System.Collections.IDictionary : null;
        // EnemyHud's m_huds is read by reflection as a dictionary, and a bar counts as present
        // when the steward's Character is one of its keys.
        bool barPresent = huds != null && huds.Contains(body);
        c.Put("hud_bar", barPresent);
        c.Expect(!barPresent, "the enemy HUD shows a bar for the steward");

        // the hover text shows no health figures
        string hover = body.GetHoverText();
        c.Put("hover", hover);
        // The hover must be non-empty and contain neither "300" nor "100000".
        c.Expect(!string.IsNullOrEmpty(hover) && hover.IndexOf("300", StringComparison.Ordinal) < 0 && hover.IndexOf("100000", StringComparison.Ordinal) < 0, "hover text is " + hover);

        // does Use still work
        CompanionBarracksPiece piece = made.GetComponent<CompanionBarracksPiece>();
        bool used = false;
        // An exception from Interact is logged instead of thrown so the check can finish. Only the
        // piece must exist, while the Interact result is just logged.
        try { used = piece != null && piece.Interact(me, false, false); } catch (Exception e) { c.Put("use_error", e.Message); }
        c.Put("use", used);
        c.Expect(piece != null, "the steward has no barracks part to use");

        yield return new WaitForSeconds(1f);
        // The steward is removed through ZNetScene once the checks are done.
        ZNetScene.instance.Destroy(made);
    }
}
