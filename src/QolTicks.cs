/*
 * Runs a fixed list of quality-of-life updates after every Hud.Update, timing the whole pass as
 * one entry. A part that throws is switched off for the rest of the session, and the others keep
 * running.
 */
using System;
using HarmonyLib;
using Logger = Jotunn.Logger;

namespace CysaRa.Content;

[HarmonyPatch]
internal static class QolTicks
{
    private static readonly Action[] Parts =
    {
        WeatherForecast.Tick,
        UiTweaks.Tick,
        ItemBrowser.Tick,
        HoverIcons.Tick,
        BuildPanel.Tick,
        Lanterns.Tick,
        CaveDust.Tick,
        LoadingScreen.Tick,
        AchievementGoals.Tick,
        ArrowRetrieval.Tick,
        CartHitch.Tick,
        CompanionVoice.Tick,
        Diving.Tick,
        OrePins.Tick,
        QuickBar.Tick,
        PlayerParts,
    };

    /// <summary>
    /// Each flag matches the part at the same index in Parts. This array must stay as long as
    /// Parts, or indexing past its end throws outside the per-part catch.
    /// </summary>
    private static readonly bool[] Broken = new bool[16];
    private static readonly int Timed = Timing.Part("QoL pack after Hud.Update");

    /// <summary>The parts that follow the local player on the Hud: the quiver, the draw bar, the arc and the ring's rumour.</summary>
    private static void PlayerParts()
    {
        Player player = Player.m_localPlayer;
        Hud hud = Hud.instance;
        Quiver.Tick(player, hud);
        // Without a local player, the draw percentage falls back to 0 so the bar can still tick.
        DrawBar.Tick(player, hud, player != null ? player.GetAttackDrawPercentage() : 0f);
        Trajectory.Tick(player);
        RingRumour.Tick(player);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Hud), nameof(Hud.Update))]
    private static void Run()
    {
        long started = Timing.Begin();
        // The finally block records the elapsed time even when the loop exits through an
        // exception.
        try
        {
            for (int i = 0; i < Parts.Length; i++)
            {
                if (Broken[i]) continue;
                try
                {
                    Parts[i]();
                }
                catch (Exception ex)
                {
                    // Nothing clears this flag, so the part is skipped on every later frame.
                    Broken[i] = true;
                    Plugin.Log.LogError((Parts[i].Method.DeclaringType?.Name ?? "A QoL part")
                        + " tripped up and is off until the game restarts. The rest keep going. " + ex);
                }
            }
        }
        finally { Timing.Add(Timed, started); }
    }
}
