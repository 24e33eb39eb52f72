/*
 * Runs a test suite that gives the player each spear or atgeir legend in turn and checks that the
 * head end, not the butt, leads when it is held and thrust. Suite may first turn on the
 * forward-thrust setting. It then checks the legend states and runs One for each legend. Legends
 * with an upgraded model are reforged and run a second time before the setting is put back. One
 * compares the legend's head end with its base weapon's, measures the lead at rest, swings up to
 * three times to find the stab frame, and can call Through to follow a whole thrust. It then
 * freezes time at the stab frame to measure. HeadIn, One and Through all find the head end through
 * Measure, which shares static scratch lists across calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Checks that every spear and polearm legend thrusts point first.
/// Each spear is put in the hand and its point end is found from the model: by the sash, by where its bulk lies, or by the far end. A real
/// swing is then thrown, and the check asks whether the point is ahead of the hand there. Every finding is written to the report as well as
/// asserted, so a failing check also says what was measured.
/// </summary>
internal static class PilotSpearPoint
{
    /// <summary>
    /// Key under which the suite is registered, and the first argument of every check run below.
    /// </summary>
    private const string S = "spearpoint";

    /// <summary>
    /// Metres the point must lead the hand at the stab frame and all through the thrust; Suite also
    /// reuses it as a polling interval in seconds.
    /// </summary>
    private const float Ahead = 0.25f;
    /// <summary>
    /// Smallest asymmetry, as a fraction of model length, for which Measure trusts the bulk rule.
    /// </summary>
    private const float Clear = 0.03f;
    /// <summary>
    /// Metres the point must lead the hand at rest; Measure also reuses it as the fraction of
    /// length a sash must sit off the middle.
    /// </summary>
    private const float RestAhead = 0.2f;

    // A stab is the furthest the hand gets ahead of where it rested during a swing. It must gain at least this much, and the very start of
    // the swing is not a stab.
    private const float StabGain = 0.15f;
    /// <summary>
    /// Seconds into the swing before which the furthest-ahead frame is not taken as a stab.
    /// </summary>
    private const float StabAfter = 0.1f;
    /// <summary>
    /// Number of swings tried before the stab frame is given up on.
    /// </summary>
    private const int StabTries = 3;

    /// <summary>
    /// Reads VisEquipment's private right-hand item instance. It may be null, so every use checks
    /// it first.
    /// </summary>
    private static readonly HarmonyLib.AccessTools.FieldRef<VisEquipment, UnityEngine.GameObject> RightInstance = SafeAccess.FieldRef<VisEquipment, GameObject>("m_rightItemInstance");

    /// <summary>How far into the swing the follow-through starts being measured.</summary>
    private const float ThroughFrom = 0.15f;

    /// <summary>
    /// Largest angle in degrees that the point may turn from ahead during the thrust; also used as
    /// the camera angle of the swing picture.
    /// </summary>
    private const float ThroughAngle = 35f;
    /// <summary>
    /// Seconds into the thrust at which one frame is frozen for pictures.
    /// </summary>
    private const float SwingShot = 0.28f;

    /// <summary>
    /// Scratch list of model points in the held object's space, filled and cleared within each
    /// Measure call.
    /// </summary>
    private static readonly List<Vector3> Points = new(4096);
    /// <summary>
    /// Per-mesh vertex buffer, cleared before each readable mesh is read.
    /// </summary>
    private static readonly List<Vector3> Verts = new(4096);
    /// <summary>
    /// Buffer that ClipNames fills from the animator, cleared on each call.
    /// </summary>
    private static readonly List<AnimatorClipInfo> Clips = [];

    internal static void Register()
    {
        // Replaces any suite already registered under the same key.
        TestPilot.Suites[S] = Suite;
    }

    private static List<Legend> Picked()
    {
        // A comma-separated list of ids limits the run. Entries are compared exactly as split, so
        // spaces stay part of an id.
        var only = Environment.GetEnvironmentVariable("MP_SPEARPOINT_ONLY");
        var pick = string.IsNullOrEmpty(only) ? null : new HashSet<string>(only.Split(','));
        // Keeps legends that are neither worn nor gear, have both a prefab and a base, and whose
        // id does not end in "_test". Their base must start with "Spear" or "Atgeir", compared
        // case-sensitively. When an id list is given, they must also be in it.
        return SupporterLegendaries.All.Where(one =>
            one is not null && !one.Worn && !one.Gear && !string.IsNullOrEmpty(one.Prefab) && !string.IsNullOrEmpty(one.Base)
            && !one.Id.EndsWith("_test")
            && (one.Base.StartsWith("Spear", StringComparison.Ordinal) || one.Base.StartsWith("Atgeir", StringComparison.Ordinal))
            && (pick is null || pick.Contains(one.Id))).ToList();
    }

    private static IEnumerator Suite(TestPilot t)
    {
        // Daylight and clear weather keep the pictures readable. The weather override is cleared
        // again at the end of the suite.
        PilotDev5.Day();
        if (EnvMan.instance != null)
        {
            EnvMan.instance.m_debugEnv = "Clear";
        }
        var all = Picked();
        // The forward-thrust setting is only forced when this variable is exactly "1". The
        // previous value is saved so it can be restored at the end, where a missing value becomes
        // false.
        var force = Environment.GetEnvironmentVariable("MP_SPEARPOINT_FORWARD") == "1";
        var spears = PilotKit.CfgGet("4 - Combat", "Spears thrust forward");
        if (force)
        {
            PilotKit.Cfg("4 - Combat", "Spears thrust forward", true);
            // Polls every quarter second for up to five seconds until the assist reports itself
            // on, then waits half a second more. If it never turns on, the run goes ahead and the
            // assist-only checks are skipped.
            for (float waited = 0; waited < 5f && !SpearsForward.On; waited += Ahead)
            {
                yield return new WaitForSeconds(Ahead);
            }
            yield return new WaitForSeconds(0.5f);
        }

        yield return t.Run(S, "spears found", c =>
        {
            c.Put("count", all.Count);
            c.Put("upgraded_models", SupporterLegendaries.Upgraded is not null && SupporterLegendaries.Upgraded.Value);
            Plugin.Log.LogInfo($"[MPTEST] spearpoint checks {all.Count} spear and polearm legend(s), Upgraded legend models {(SupporterLegendaries.Upgraded is not null && SupporterLegendaries.Upgraded.Value ? "on" : "off")}.");
        });

        yield return t.Run(S, "legend states never take the forward thrust from a spear grip", c =>
        {
            States(c);
        });

        // Every legend once as it is, then the ones with an upgraded model once more with that model forged.
        foreach (var one in all)
        {
            var legend = one;
            yield return t.Run(S, $"{legend.Id} point leads", c => One(c, legend, ""), 120f);
        }
        // Only legends whose model name appears in the upgraded list are run a second time.
        var newer = all.Where(l => !string.IsNullOrEmpty(l.Model) && Array.IndexOf(SupporterLegendaries.UpgradedModels, l.Model) >= 0).ToList();
        if (newer.Count > 0 && SupporterLegendaries.Upgraded is not null)
        {
            // The setting is saved, switched on and reforged before the second pass, then restored
            // and reforged again, so later suites see the models as they were.
            var was = SupporterLegendaries.Upgraded.Value;
            SupporterLegendaries.Upgraded.Value = true;
            yield return t.Run(S, "upgraded models on", c => Reforge(c, newer), 60f);
            foreach (var one in newer)
            {
                var legend = one;
                yield return t.Run(S, $"{legend.Id} upgraded point leads", c => One(c, legend, "_upgraded"), 120f);
            }
            SupporterLegendaries.Upgraded.Value = was;
            yield return t.Run(S, "upgraded models back", c => Reforge(c, newer), 60f);
        }

        // Resets the time scale and the bag, then puts back the setting and weather that were
        // changed at the start.
        Time.timeScale = 1f;
        PilotKit.ClearBag();
        if (force)
        {
            PilotKit.Cfg("4 - Combat", "Spears thrust forward", spears ?? false);
        }
        if (EnvMan.instance != null)
        {
            EnvMan.instance.m_debugEnv = "";
        }
    }

    /// <summary>
    /// No legend state may use the thrust swing, because a state's swing is played without the turned spear grip and would lead with the butt.
    /// </summary>
    private static void States(TestPilot.Check c)
    {
        c.Put("spears_forward", SpearsForward.On);
        // The dictionary is private, so it is reached through Traverse.
        var known = HarmonyLib.Traverse.Create(typeof(LegendStates)).Field("Known").GetValue();
        var shapes = 0;
        var thrust = new List<string>();
        if (known is System.Collections.IDictionary pairs)
        {
            foreach (System.Collections.DictionaryEntry entry in pairs)
            {
                var owner = entry.Key as Legend;
                // Entries that do not hold a shape array are skipped. Null shapes and shapes
                // without a swing are not flagged.
                if (entry.Value is not LegendForms.Shape[] list)
                {
                    continue;
                }
                for (var i = 0; i < list.Length; i++)
                {
                    shapes++;
                    Attack? attack = list[i]?.Swing;
                    if (attack is not null && attack.m_attackAnimation == "sword_secondary")
                    {
                        thrust.Add($"{owner?.Id ?? "?"} state {i}");
                    }
                }
            }
        }

        c.Put("state_shapes", shapes);
        c.Put("thrust_states", string.Join(" ", thrust));
        // Passes only when no state anywhere uses the thrust animation. The message lists each
        // offender by legend id and state index.
        c.Expect(thrust.Count == 0, $"these legend states thrust without the turned grip, so the butt would lead: {string.Join(", ", thrust)}");
    }

    /// <summary>Empties the hands and the bag, then forges the given legends again so their models follow the Upgraded setting.</summary>
    private static IEnumerator Reforge(TestPilot.Check c, List<Legend> list)
    {
        // Hands and bag are emptied first, so no instance of the old model is still held when the
        // new one is forged.
        PilotKit.Me.UnequipAllItems();
        PilotKit.ClearBag();
        yield return new WaitForSeconds(0.5f);
        var again = new List<string>();
        foreach (var legend in list)
        {
            if (legend is not null && legend.Made != null)
            {
                // Both caches are dropped before forging, so the forge builds the model again
                // under the current setting.
                LegendForms.Forget(legend);
                LegendLibrary.Forget(legend);
                // A legend with no made item is skipped. It still counts in the list size, so the
                // expectation below fails for it.
                if (SupporterLegendaries.Forge(legend.Made, legend, false) is not null)
                {
                    again.Add(legend.Id);
                }
            }
        }
        // Rebuilds after all the forges, and the wait at the end gives the rebuilt items a second
        // to settle before the next run.
        SupporterLegendaries.Rebuild();
        c.Put("upgraded", SupporterLegendaries.Upgraded is not null && SupporterLegendaries.Upgraded.Value);
        c.Put("forged_again", string.Join(" ", again));
        c.Expect(again.Count == list.Count, $"only {again.Count} of {list.Count} legend(s) forged again");
        yield return new WaitForSeconds(1f);
    }

    /// <summary>One legend: its base weapon in the hand first, then the legend at rest, through its swings, and at the stab frame.</summary>
    private static IEnumerator One(TestPilot.Check c, Legend legend, string tag)
    {
        yield return PilotDev5.OnLand(c);
        var player = PilotKit.Me;
        // God mode and a cleared 30 m radius keep anything nearby from interrupting the swings.
        player.SetGodMode(true);
        PilotKit.ClearBag();
        PilotDev5.ClearAround(player.transform.position, 30f, player);
        // Atgeirs are swung and recorded like spears, but the lead and same-end assertions apply
        // to spears only.
        var spear = legend.Base.StartsWith("Spear", StringComparison.Ordinal);
        c.Put("legend", legend.Id);
        c.Put("base", legend.Base);

        // First the base weapon in the hand, so the legend's head end can be compared with the base's.
        var baseDir = Vector3.zero;
        ItemDrop.ItemData plain = PilotKit.Give(legend.Base, 1, 1);
        if (plain is not null && player.EquipItem(plain, true))
        {
            yield return new WaitForSeconds(1.5f);
            // A base direction chosen by the far-end fallback is not kept, so the comparison only
            // rests on the sash or bulk rule.
            if (HeadIn(player, out var baseHead, out var baseRule) && baseRule != "far end")
            {
                baseDir = baseHead;
                c.Put("base_head_local", baseHead.ToString("F2"));
                c.Put("base_rule", baseRule);
            }
            player.UnequipItem(plain, true);
        }
        PilotKit.ClearBag();
        yield return new WaitForSeconds(0.5f);

        // When the legend cannot be given, the failed expectation ends the run here.
        var item = PilotKit.Give(legend.Prefab, 1, 1);
        if (!c.Expect(item is not null, $"could not give {legend.Prefab}"))
        {
            yield break;
        }
        player.EquipItem(item, true);
        LegendGrowth.Set(item, 1f);
        PilotKit.Aim(Vector3.forward);
        // Aiming straight ahead and waiting lets the grip settle before the rest measurement.
        yield return new WaitForSeconds(2.5f);

        VisEquipment equipment = player.GetVisEquipment();
        GameObject? held = equipment != null && RightInstance != null ? RightInstance(equipment) : null;
        var assistOn = SpearsForward.On;
        var check = held != null ? held.GetComponent<SpearHold>() : null;
        c.Put("spears_forward", assistOn);
        c.Put("rest_hold_ahead", check != null && check.Ahead);
        var measured = false;
        var rest = 0f;
        if (held != null && Measure(held, out var tip, out var restRule, out _))
        {
            measured = true;
            // The point is taken from the held model's space into world space and projected on the
            // player's forward from the hand. For example, a point 0.6 m in front of the hand
            // gives 0.6, which clears RestAhead.
            rest = Vector3.Dot(held.transform.TransformPoint(tip) - held.transform.position, player.transform.forward);
            c.Put("rest_ahead_m", rest.ToString("F2", CultureInfo.InvariantCulture));
            c.Put("rest_rule", restRule);
        }

        var hasDir = HeadIn(player, out var headDir, out var headRule);
        if (hasDir)
        {
            c.Put("head_local", headDir.ToString("F2"));
            if (spear && baseDir != Vector3.zero)
            {
                c.Put("same_end_as_base", PilotKit.F(Vector3.Dot(baseDir, headDir)));
                // Both directions are unit vectors, so a dot above 0.5 means they lie within 60
                // degrees. A base head along +z and a legend head along -z give -1 and fail.
                c.Expect(Vector3.Dot(baseDir, headDir) > 0.5f, $"{legend.Id} holds its point at the other end from {legend.Base} in the hand, so it stabs with the butt");
            }
        }
        else if (spear)
        {
            c.Expect(false, $"{legend.Id} has no head end to measure in the hand");
        }

        if (spear && assistOn)
        {
            c.Expect(check != null && check.Ahead, $"{legend.Id} is not turned ahead at rest with Spears thrust forward on");
            c.Expect(measured && rest > RestAhead, $"{legend.Id} trails its point at rest with Spears thrust forward on: its point is {rest.ToString("F2", CultureInfo.InvariantCulture)} m ahead of the hand");
        }

        var animator = player.GetComponentInChildren<Animator>();
        var hand = Hand(player);
        // The hand's lead at rest is the baseline that a stab must beat by StabGain.
        var handRest = Vector3.Dot(hand - player.transform.position, player.transform.forward);
        var best = float.MinValue;
        var bestAt = 0.3f;
        var stabbed = false;
        var tries = 0;
        var started = 0;
        var busy = 0;
        var frames = 0;
        var slowest = float.MaxValue;
        var seen = new HashSet<string>();

        // Each try resets the best frame. A try made while the player is still attacking only
        // counts as busy and swings nothing.
        while (!stabbed && tries < StabTries)
        {
            tries++;
            best = float.MinValue;
            bestAt = 0.3f;
            if (player.InAttack())
            {
                busy++;
            }
            if (!player.InAttack() && player.StartAttack(null, false))
            {
                started++;
                var began = Time.time;
                // Samples every frame for 1.6 s, but only frames while the player is attacking
                // count towards the best lead.
                while (Time.time - began < 1.6f)
                {
                    var lead = Vector3.Dot(Hand(player) - player.transform.position, player.transform.forward);
                    if (player.InAttack())
                    {
                        frames++;
                        if (animator != null)
                        {
                            slowest = Mathf.Min(slowest, animator.speed);
                            seen.Add(ClipNames(animator));
                        }
                        if (lead > best)
                        {
                            best = lead;
                            bestAt = Time.time - began;
                        }
                    }
                    yield return null;
                }
            }
            // With the hand resting 0.2 m ahead, a best of 0.4 m at 0.32 s gains 0.2 and is a
            // stab. A best of 0.3 m at 0.05 s is too early. With no attacking frames, best stays
            // at the minimum float and the try fails.
            stabbed = best - handRest >= StabGain && bestAt >= StabAfter;
            // Waits between tries and after the last one, so the next swing starts from a finished
            // attack.
            yield return new WaitForSeconds(1.2f);
        }

        c.Put("stab_tries", tries);
        c.Put("swings_started", started);
        c.Put("already_in_attack", busy);
        c.Put("attack_frames", frames);
        c.Put("animator_speed_min", slowest < float.MaxValue ? PilotKit.F(slowest) : "none");
        c.Put("attack_clips", string.Join(", ", seen));
        c.Put("stab_gain_m", best > float.MinValue ? (best - handRest).ToString("F2", CultureInfo.InvariantCulture) : "0.00");
        c.Expect(started > 0, $"{legend.Id} would not start a swing in {tries} tries");
        // Passes when any recorded clip set is non-empty, is not "none" and has no "idle" in it,
        // in any case.
        c.Expect(started == 0 || seen.Any(one => one.Length > 0 && one.IndexOf("idle", StringComparison.OrdinalIgnoreCase) < 0 && !one.Equals("none", StringComparison.Ordinal)), $"{legend.Id} swung but played no attack clip");

        if (spear && assistOn)
        {
            // Follows the thrust before the stab-frame check, so spears whose hand never gained
            // still get followed when the assist is on.
            yield return Through(c, legend, tag, player);
        }

        if (!stabbed)
        {
            // Without a stab frame, only the same-end comparison with the base above stands for
            // this legend.
            c.Note($"{legend.Id}: the hand never got further ahead than at rest, so the point was judged in the hand against {legend.Base} instead of at the stab frame");
            player.UnequipItem(item, true);
            PilotKit.ClearBag();
            player.SetGodMode(false);
            yield break;
        }

        if (!c.Expect(!player.InAttack() && player.StartAttack(null, false), $"{legend.Id} would not attack"))
        {
            yield break;
        }
        var start = Time.time;
        // Time.time follows the time scale, so this waits the same game time into a fresh swing as
        // the best frame had in the earlier one.
        while (Time.time - start < bestAt)
        {
            yield return null;
        }

        // Freezing time holds the stab pose while it is measured and pictured. The instance is
        // fetched again because the held object may have changed.
        Time.timeScale = 0f;
        var equipmentNow = player.GetVisEquipment();
        GameObject? heldNow = equipmentNow != null && RightInstance != null ? RightInstance(equipmentNow) : null;
        string how;
        var ahead = 0f;
        float length;
        if (heldNow != null && Measure(heldNow, out var point, out how, out length))
        {
            // If measuring fails, the lead stays 0 and the rule reads "none", so the spear
            // assertion below fails.
            ahead = Vector3.Dot(heldNow.transform.TransformPoint(point) - heldNow.transform.position, player.transform.forward);
        }
        else
        {
            how = "none";
            length = 0f;
        }
        c.Put("rule", how);
        c.Put("ahead_m", ahead.ToString("F2", CultureInfo.InvariantCulture));
        c.Put("length_m", length.ToString("F2", CultureInfo.InvariantCulture));
        c.Put("hit_frame_s", bestAt.ToString("F2", CultureInfo.InvariantCulture));
        Plugin.Log.LogInfo($"[MPTEST] spearpoint {legend.Id}{tag} on {legend.Base}: point {ahead.ToString("F2", CultureInfo.InvariantCulture)} m ahead of the hand at {bestAt.ToString("F2", CultureInfo.InvariantCulture)} s, head end by {how}, model {length.ToString("F2", CultureInfo.InvariantCulture)} m long.");
        yield return PilotSoak.Vista($"sp_{legend.Id}{tag}_side", Vector3.zero, 90f, 3.6f, 0.3f, c, player.transform, 1.2f);
        // Restores time only after the side picture has been taken.
        Time.timeScale = 1f;

        if (spear)
        {
            c.Expect(ahead > Ahead, $"{legend.Id} thrusts with the wrong end: its point is {ahead.ToString("F2", CultureInfo.InvariantCulture)} m ahead of the hand");
        }
        yield return new WaitForSeconds(1.2f);
        player.UnequipItem(item, true);
        PilotKit.ClearBag();
        player.SetGodMode(false);
    }

    /// <summary>
    /// The point has to stay ahead through the thrust, not only at the stab frame.
    /// The spear is measured on every frame its thrust is out, and what is asserted is that the point never falls behind the required lead
    /// and never turns too far away from ahead. One frame is frozen for pictures and its values are recorded.
    /// </summary>
    private static IEnumerator Through(TestPilot.Check c, Legend legend, string tag, Player player)
    {
        var equipment = player.GetVisEquipment();
        // Without a held model, an animator or a measurable point, a note is left and nothing is
        // asserted.
        var held = equipment != null && RightInstance != null ? RightInstance(equipment) : null;
        var animator = player.GetComponentInChildren<Animator>();
        if (held == null || animator == null || !Measure(held, out var point, out _, out _))
        {
            c.Note($"{legend.Id}: no spear in the hand to follow through the thrust");
            yield break;
        }
        PilotKit.Aim(Vector3.forward);
        yield return new WaitForSeconds(0.5f);
        // A second thrust, started after re-aiming ahead, is the one that gets followed.
        if (!c.Expect(!player.InAttack() && player.StartAttack(null, false), $"{legend.Id} would not thrust a second time"))
        {
            yield break;
        }
        var hold = held.GetComponent<SpearHold>();
        var began = Time.time;
        var least = float.MaxValue;
        var leastAt = 0f;
        var widest = 0f;
        var raw = 0f;
        var rawLow = 90f;
        var frames = 0;
        var shot = false;
        while (Time.time - began < 1.6f)
        {
            // Yields before sampling so the attack has begun, and stops if the held instance is
            // destroyed mid-swing.
            yield return null;
            if (held == null)
            {
                break;
            }
            var tAnimation = Time.time - began;
            // Frames where the assist reports no thrust playing, or earlier than ThroughFrom, are
            // not measured.
            if (SpearsForward.ThrustTime(animator) < 0 || tAnimation < ThroughFrom)
            {
                continue;
            }
            // Lead is taken from the held object's parent when there is one, otherwise from the
            // object itself.
            var palms = held.transform.parent != null ? held.transform.parent.position : held.transform.position;
            var toPoint = held.transform.TransformPoint(point) - palms;
            var flat = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up).normalized;
            var lead = Vector3.Dot(toPoint, flat);
            // The angle includes vertical tilt, since the reference is the flattened forward. A
            // point vector (0, 0.5, 0.866) against forward (0, 0, 1) leads 0.87 m at 30 degrees
            // and passes both limits.
            var off = Vector3.Angle(toPoint, flat);
            frames++;
            if (lead < least)
            {
                least = lead;
                leastAt = tAnimation;
            }
            widest = Mathf.Max(widest, off);
            // Also recorded: how far off ahead the grip alone, without its aim, would hold the spear, and how low its head would sit.
            var pitchRest = hold != null ? Vector3.Angle(hold.Unaimed, flat) : -1f;
            var pitch = hold != null ? 90f - Vector3.Angle(hold.Unaimed, Vector3.up) : 0f;
            raw = Mathf.Max(raw, pitchRest);
            rawLow = Mathf.Min(rawLow, pitch);
            // Only the first frame at or after SwingShot is frozen. Time.time does not advance
            // while the scale is zero, so the two pictures do not use up the 1.6 s window.
            if (!shot && tAnimation >= SwingShot)
            {
                shot = true;
                Time.timeScale = 0f;
                c.Put("swing_lead_m", lead.ToString("F2", CultureInfo.InvariantCulture));
                c.Put("swing_angle", off.ToString("F0", CultureInfo.InvariantCulture));
                c.Put("swing_aim", hold != null ? hold.Aiming.ToString("F2", CultureInfo.InvariantCulture) : "none");
                c.Put("swing_unaimed_angle", pitchRest.ToString("F0", CultureInfo.InvariantCulture));
                c.Put("swing_unaimed_pitch", pitch.ToString("F0", CultureInfo.InvariantCulture));
                yield return PilotSoak.Vista($"sp_{legend.Id}{tag}_swing", Vector3.zero, ThroughAngle, 3f, 0.4f, c, player.transform, 1.2f);
                yield return PilotSoak.Vista($"sp_{legend.Id}{tag}_swingside", Vector3.zero, 90f, 3.6f, 0.3f, c, player.transform, 1.2f);
                Time.timeScale = 1f;
            }
        }
        // Makes sure time runs again even if the window ended while frozen.
        Time.timeScale = 1f;
        c.Put("through_frames", frames);
        c.Put("through_least_lead_m", frames > 0 ? least.ToString("F2", CultureInfo.InvariantCulture) : "none");
        c.Put("through_least_at_s", leastAt.ToString("F2", CultureInfo.InvariantCulture));
        c.Put("through_widest_angle", widest.ToString("F0", CultureInfo.InvariantCulture));
        c.Put("through_unaimed_widest_angle", raw.ToString("F0", CultureInfo.InvariantCulture));
        c.Put("through_unaimed_lowest_pitch", rawLow.ToString("F0", CultureInfo.InvariantCulture));
        Plugin.Log.LogInfo($"[MPTEST] spearpoint {legend.Id}{tag} through the thrust: point at least {(frames > 0 ? least.ToString("F2", CultureInfo.InvariantCulture) : "none")} m ahead of the hand (at {leastAt.ToString("F2", CultureInfo.InvariantCulture)} s), at most {widest.ToString("F0", CultureInfo.InvariantCulture)} degrees off ahead, over {frames} frame(s). Held only by the turned grip it would be up to {raw.ToString("F0", CultureInfo.InvariantCulture)} degrees off ahead, its head as low as {rawLow.ToString("F0", CultureInfo.InvariantCulture)} degrees.");
        // The lead and angle assertions are made only when at least one thrust frame was measured.
        if (c.Expect(frames > 0, $"{legend.Id} played no thrust to follow"))
        {
            c.Expect(least > Ahead, $"{legend.Id} lets its point drop behind the hand during the thrust: at {leastAt.ToString("F2", CultureInfo.InvariantCulture)} s it is {least.ToString("F2", CultureInfo.InvariantCulture)} m ahead");
            c.Expect(widest < ThroughAngle, $"{legend.Id} points {widest.ToString("F0", CultureInfo.InvariantCulture)} degrees away from ahead during the thrust");
        }
        yield return new WaitForSeconds(1.2f);
    }

    private static string ClipNames(Animator animator)
    {
        Clips.Clear();
        // Reads only layer 0. The result is the clip names joined by "+", or "none" when no clip
        // has a name.
        animator.GetCurrentAnimatorClipInfo(0, Clips);
        var names = new List<string>();
        foreach (var clip in Clips)
        {
            if (clip.clip != null)
            {
                names.Add(clip.clip.name);
            }
        }
        return names.Count > 0 ? string.Join("+", names) : "none";
    }

    private static bool HeadIn(Player player, out Vector3 head, out string rule)
    {
        head = Vector3.zero;
        rule = "none";
        var equipment = player.GetVisEquipment();
        GameObject? held = equipment != null && RightInstance != null ? RightInstance(equipment) : null;
        // Fails when nothing is held, Measure fails, or the point lies within 1 cm of the held
        // object's origin, where it gives no direction.
        if (held == null || !Measure(held, out var direction, out rule, out _) || direction.sqrMagnitude < 0.0001f)
        {
            return false;
        }
        // The unit direction from the grip origin to the head end, in the held model's own space,
        // so base and legend can be compared whatever the pose.
        head = direction.normalized;
        return true;
    }

    private static Vector3 Hand(Player player)
    {
        var equipment = player.GetVisEquipment();
        GameObject? held = equipment != null && RightInstance != null ? RightInstance(equipment) : null;
        // Falls back to the player's centre point when nothing is held.
        return held != null ? held.transform.position : player.GetCenterPoint();
    }

    /// <summary>
    /// The point end of the held model, and by which rule that end was chosen.
    /// The ends are compared in the held model's own space. Unreadable meshes only add the corners of their bounds, so the bulk rule is only
    /// used when every mesh could be read.
    /// </summary>
    internal static bool Measure(GameObject held, out Vector3 point, out string rule, out float length)
    {
        point = Vector3.zero;
        rule = "none";
        length = 0f;
        Points.Clear();
        var readable = true;
        // Only plain mesh renderers that LegendLit does not skip add points, so skinned meshes are
        // ignored.
        foreach (var renderer in held.GetComponentsInChildren<Renderer>())
        {
            if (LegendLit.Skipped(renderer) || renderer is not MeshRenderer)
            {
                continue;
            }
            var filter = renderer.GetComponent<MeshFilter>();
            var mesh = filter != null ? filter.sharedMesh : null;
            if (mesh == null)
            {
                continue;
            }
            if (mesh.isReadable)
            {
                Verts.Clear();
                mesh.GetVertices(Verts);
                // Thins each mesh to about 1500 points. By integer division, 4500 vertices give a
                // step of 3 and 2999 give a step of 1.
                var step = Mathf.Max(1, Verts.Count / 1500);
                for (var i = 0; i < Verts.Count; i += step)
                {
                    // Every point goes through world space into the held object's space, so all
                    // meshes share one frame.
                    Points.Add(held.transform.InverseTransformPoint(renderer.transform.TransformPoint(Verts[i])));
                }
            }
            else
            {
                readable = false;
                var b = mesh.bounds;
                for (var i = 0; i < 8; i++)
                {
                    // The three low bits of i choose the sign of each extent, so i from 0 to 7
                    // visits the eight corners once each.
                    Vector3 corner = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                    Points.Add(held.transform.InverseTransformPoint(renderer.transform.TransformPoint(corner)));
                }
            }
        }
        // Fails when fewer than eight points were gathered, which includes nothing readable held.
        if (Points.Count < 8)
        {
            return false;
        }

        // A sash hangs off the haft away from the head, so where one sits well off the middle, the point is the other end.
        var sash = false;
        var sashAt = Vector3.zero;
        foreach (var renderer in held.GetComponentsInChildren<Renderer>())
        {
            // Takes the first renderer named "sash" of any type, even one skipped above. Its world
            // bounds centre is moved into held space.
            if (renderer != null && ((UnityEngine.Object)renderer.gameObject).name == "sash")
            {
                sashAt = held.transform.InverseTransformPoint(renderer.bounds.center);
                sash = true;
                break;
            }
        }
        var min = Points[0];
        var max = Points[0];
        for (var i = 1; i < Points.Count; i++)
        {
            min = Vector3.Min(min, Points[i]);
            max = Vector3.Max(max, Points[i]);
        }
        var span = max - min;
        // The longest box axis is the haft. Ties prefer x, then y.
        var spine = span.x >= span.y && span.x >= span.z ? 0 : span.y >= span.z ? 1 : 2;
        var middle = (min + max) * 0.5f;
        length = span[spine];
        var mass = 0f;
        var lean = 0f;
        for (var i = 0; i < Points.Count; i++)
        {
            var off = Points[i] - middle;
            var along = off[spine];
            off[spine] = 0f;
            var width = off.sqrMagnitude;
            mass += width;
            // Each point weighs the squared distance from the haft line through the middle. The
            // lean is that weight times the point's place along the haft, so a wide head pulls the
            // lean towards its end.
            lean += width * along;
        }
        // For example, with length 2, a point at +0.9 weighing 0.01 and one at -0.9 weighing
        // 0.0025 give a lean over mass of 0.54 and an asymmetry of 0.27, so the bulk rule picks
        // the max end.
        var asymmetry = mass > 0.0001f ? lean / mass / Mathf.Max(0.01f, length) : 0f;

        bool pickMax;
        // The sash only decides when it sits more than a fifth of the length off the middle. With
        // length 2, a sash at -0.5 qualifies and the head is the max end.
        if (sash && Mathf.Abs(sashAt[spine] - middle[spine]) > length * RestAhead)
        {
            pickMax = sashAt[spine] < middle[spine];
            rule = "away from the sash";
        }
        else if (readable && Mathf.Abs(asymmetry) >= Clear)
        {
            pickMax = asymmetry > 0f;
            rule = "bulk";
        }
        else
        {
            // The fallback picks the end further from the held origin, with ties going to the max
            // end.
            pickMax = Mathf.Abs(max[spine]) >= Mathf.Abs(min[spine]);
            rule = "far end";
        }
        point = middle;
        // The point sits at the chosen end of the haft axis, centred in the box on the other two
        // axes.
        point[spine] = pickMax ? max[spine] : min[spine];
        Points.Clear();
        return true;
    }
}
