using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using CysaRa.Content;
using UnityEngine;

namespace CysaRa.Patches;

/// <summary>
/// NEW-1 Wet changes, NEW-3 food and regeneration, NEW-4 comfort and resting.
/// </summary>
[HarmonyPatch]
internal static class VitalsPatches
{
    /// <summary>
    /// NEW-5: applies the workbench extension range again after a setting changes.
    /// Each extension's original range is captured the first time it is touched, so
    /// changing the setting later has to be applied to the extensions already in
    /// place; the other settings take effect by being read again on the next call.
    /// </summary>
    internal static void Init()
    {
        ConfigSync.Changed += ApplyExtensions;
    }

    private static bool ForPlayer(SEMan seman)
    {
        // If the owner field could not be found, the accessor is null and no player is matched.
        var owner = seman != null && SemanOwner != null ? SemanOwner(seman) : null;
        return owner != null && owner.IsPlayer();
    }

    /// <summary>NEW-3: the health regeneration multiplier, for players only.</summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(SEMan), "ModifyHealthRegen")]
    private static void ScaleHealthRegen(SEMan __instance, ref float regenMultiplier)
    {
        if (Plugin.HealthRegenMultiplier == null || !ForPlayer(__instance)) return;
        regenMultiplier *= Mathf.Max(0f, Plugin.HealthRegenMultiplier.Value);
    }

    /// <summary>
    /// NEW-3: heals continuously rather than stepping every ten seconds. The game's
    /// own food regeneration timer is held at zero, and the same food regeneration
    /// is paid out in small heals about once a second instead.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Player), "UpdateFood")]
    private static void SmoothRegen(Player __instance, float dt, bool forceUpdate)
    {
        // A forced update is left to the game, so its own timer and heal still run then.
        if (forceUpdate || __instance == null || FoodRegenTimer == null) return;
        if (__instance != Player.m_localPlayer) return;
        if (Plugin.SmoothHealthRegen == null || !Plugin.SmoothHealthRegen.Value) return;

        // Zeroing the timer on every call keeps the game's ten-second heal from ever firing while
        // this runs.
        FoodRegenTimer(__instance) = 0f;

        // Anything saved up is dropped at full health or death, so it is never paid out later as a
        // sudden heal.
        if (dt <= 0f || __instance.IsDead() || __instance.GetHealth() >= __instance.GetMaxHealth())
        {
            _smoothPending = 0f;
            _smoothElapsed = 0f;
            return;
        }

        var foodRegen = 0f;
        foreach (var food in __instance.GetFoods()) foodRegen += food.m_item.m_shared.m_foodRegen;
        if (foodRegen <= 0f)
        {
            _smoothPending = 0f;
            _smoothElapsed = 0f;
            return;
        }

        var multiplier = 1f;
        __instance.GetSEMan().ModifyHealthRegen(ref multiplier);
        // The game pays foodRegen every 10 s, so this adds the same per second: foodRegen 10 at
        // multiplier 1 over dt 0.02 adds 0.02.
        _smoothPending += Mathf.Max(0f, foodRegen * multiplier * dt / FoodRegenInterval);
        _smoothElapsed += dt;

        // Heals are saved up and paid about once a second rather than each frame.
        if (_smoothElapsed < SmoothHealStep) return;

        var heal = _smoothPending;
        _smoothPending = 0f;
        _smoothElapsed = 0f;
        if (heal > 0f) __instance.Heal(heal, false);
    }

    private const float TapLongest = 0.25f;
    private const float ReleaseShortest = 0.04f;
    private const float FoodRegenInterval = 10f;
    private const float SmoothHealStep = 1f;

    private static float _smoothPending;
    private static float _smoothElapsed;

    private static float DoubleTapWindow => 0.30f + CombatSkills.TapWindowBonus();

    /// <summary>NEW-3: the eitr regeneration multiplier, for players only.</summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(SEMan), "ModifyEitrRegen")]
    private static void ScaleEitrRegen(SEMan __instance, ref float eitrMultiplier)
    {
        if (Plugin.EitrRegenMultiplier == null || !ForPlayer(__instance)) return;
        eitrMultiplier *= Mathf.Max(0f, Plugin.EitrRegenMultiplier.Value);
    }

    /// <summary>
    /// NEW-3: the health, stamina and eitr a meal gives out, on top of what each
    /// food already gives. GetTotalFoodValue is the one place all three meet.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
    private static void ScaleFoodStats(Player __instance, ref float hp, ref float stamina, ref float eitr)
    {
        if (Plugin.FoodStatsMultiplier == null || __instance == null) return;

        // A setting below 0.1 or above 3 is clamped, and at exactly 1 nothing changes.
        var multiplier = Mathf.Clamp(Plugin.FoodStatsMultiplier.Value, 0.1f, 3f);
        if (Mathf.Approximately(multiplier, 1f)) return;

        // Each food's full value is already in the totals, so only the part above 1 is added: at
        // 1.5 a food giving 40 health adds 20.
        var extra = multiplier - 1f;
        foreach (var food in __instance.GetFoods())
        {
            if (food == null) continue;
            hp += food.m_health * extra;
            stamina += food.m_stamina * extra;
            eitr += food.m_eitr * extra;
        }

        // Health and stamina never drop below 1 and eitr never below 0, even at a low multiplier.
        hp = Mathf.Max(1f, hp);
        stamina = Mathf.Max(1f, stamina);
        eitr = Mathf.Max(0f, eitr);
    }

    /// <summary>
    /// NEW-3: flat health, stamina and eitr added on top of the food totals. A
    /// multiplier cannot do this, because it scales nothing when nothing is eaten.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
    private static void AddBaseStats(ref float hp, ref float stamina, ref float eitr)
    {
        // A negative bonus can lower a total, but not below the same floor.
        if (Plugin.BaseHealthBonus != null) hp = Mathf.Max(1f, hp + Plugin.BaseHealthBonus.Value);
        if (Plugin.BaseStaminaBonus != null) stamina = Mathf.Max(1f, stamina + Plugin.BaseStaminaBonus.Value);
        if (Plugin.BaseEitrBonus != null) eitr = Mathf.Max(0f, eitr + Plugin.BaseEitrBonus.Value);
    }

    /// <summary>
    /// NEW-4: a wider search around the player for the comfort pieces it counts.
    ///
    /// Replaces the query the status effect makes with the same query over a larger
    /// radius, so only the radius changes. The buffer is refilled rather than
    /// recreated, because this runs whenever the player's comfort is recalculated.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(SE_Rested), "GetNearbyComfortPieces")]
    private static bool WiderComfort(Vector3 point, ref List<Piece> __result)
    {
        if (Plugin.ComfortRangeMultiplier == null) return true;

        var multiplier = Mathf.Clamp(Plugin.ComfortRangeMultiplier.Value, 0.5f, 10f);
        if (Mathf.Approximately(multiplier, 1f)) return true;

        ComfortPieces.Clear();
        // The multiplier scales a base radius of 10: at 2 the search reaches 20.
        Piece.GetAllComfortPiecesInRadius(point, 10f * multiplier, ComfortPieces);
        // The same list is returned each time, so it is only good until the next call.
        __result = ComfortPieces;
        return false;
    }

    /// <summary>NEW-4: comfort points on top of what the game counts.</summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(SE_Rested), "CalculateComfortLevel", new Type[] { typeof(bool), typeof(Vector3) })]
    private static void ExtraComfort(ref int __result)
    {
        if (Plugin.ComfortLevelBonus == null || Plugin.ComfortLevelBonus.Value <= 0) return;

        // The bonus adds at most 20 points.
        __result += Mathf.Clamp(Plugin.ComfortLevelBonus.Value, 0, 20);
    }

    /// <summary>NEW-4: how long resting lasts, as a multiplier on what the game grants.</summary>
    internal static float RestMultiplier
        => Plugin.RestedDurationMultiplier == null ? 1f
            : Mathf.Clamp(Plugin.RestedDurationMultiplier.Value, 0.1f, 10f);

    /// <summary>
    /// NEW-4: the rest duration for a comfort level, scaled by the multiplier.
    /// </summary>
    internal static float RestFor(float baseTtl, float perComfort, int comfort, float multiplier)
        => (baseTtl + (comfort - 1) * perComfort) * multiplier;

    /// <summary>
    /// NEW-4: how long resting lasts, as a multiplier on what the game grants.
    ///
    /// Rather than reimplement UpdateTTL, this lets the method run and then corrects
    /// its result: the remaining time before the call is remembered here, and
    /// afterwards the effect is set to last the scaled duration, but never less than
    /// the time that was remaining before.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(SE_Rested), "UpdateTTL")]
    private static void LongerRest(SE_Rested __instance, out float[] __state)
    {
        // A null state tells the postfix to leave the game's result alone, as it does at a
        // multiplier of 1.
        __state = null;
        if (__instance != null && !Mathf.Approximately(RestMultiplier, 1f))
            __state = new[] { __instance.GetRemaningTime() };
    }

    /// <summary>
    /// Running first makes the later postfixes on UpdateTTL see the scaled duration.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(SE_Rested), "UpdateTTL")]
    private static void RestoreRest(SE_Rested __instance, float[] __state)
    {
        if (__instance == null || __state == null) return;
        if (!(__instance.m_character is Player player)) return;

        var target = RestFor(__instance.m_baseTTL, __instance.m_TTLPerComfortLevel,
            player.GetComfortLevel(), RestMultiplier);

        // Adding the elapsed duration makes the remaining time equal the larger of the scaled rest
        // and what was left before.
        __instance.m_ttl = __instance.GetDuration() + Mathf.Max(target, __state[0]);
    }

    /// <summary>NEW-4: whether the player was asleep before the game changes that.</summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Player), "SetSleeping")]
    private static void RememberSleep(Player __instance, out bool __state)
        => __state = __instance != null && Sleeping != null && Sleeping(__instance);

    /// <summary>NEW-4: restores the local player's stats on waking up.</summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), "SetSleeping")]
    private static void WakeRestored(Player __instance, bool sleep, bool __state)
    {
        // Only the change from asleep to awake counts; the prefix recorded the state before the
        // game changed it.
        if (!__state || sleep || __instance == null) return;
        if (__instance != Player.m_localPlayer) return;
        if (Plugin.WakeFullyRestored == null || !Plugin.WakeFullyRestored.Value) return;

        // Only the stats named in the setting are restored; Everything is the default.
        var selection = Plugin.WakeRestores == null ? "Everything" : Plugin.WakeRestores.Value ?? "Everything";
        var all = selection == "Everything";

        // Names are matched anywhere in the text and in any case, so one setting can list several
        // stats.
        if (all || selection.IndexOf("Health", StringComparison.OrdinalIgnoreCase) >= 0)
            __instance.Heal(Mathf.Max(0f, __instance.GetMaxHealth() - __instance.GetHealth()), false);
        if (all || selection.IndexOf("stamina", StringComparison.OrdinalIgnoreCase) >= 0)
            __instance.AddStamina(__instance.GetMaxStamina());
        if (all || selection.IndexOf("eitr", StringComparison.OrdinalIgnoreCase) >= 0)
            __instance.AddEitr(__instance.GetMaxEitr());

        Plugin.Log.LogInfo("Woke up restored: " + selection + ".");
    }

    /// <summary>
    /// NEW-5: a wider reach for workbench extensions, as a multiplier on the
    /// distance each extension allowed to begin with.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(StationExtension), "Awake")]
    private static void WiderExtension(StationExtension __instance)
    {
        ApplyExtension(__instance);
    }

    private static void ApplyExtension(StationExtension extension)
    {
        if (extension == null || Plugin.WorkbenchExtensionRangeMultiplier == null) return;
        // The first range seen is kept per extension, so applying again always scales from the
        // original and never compounds.
        var extensionBase = ExtensionBase.GetValue(extension, delegate(StationExtension e) { return new Original { Value = e.m_maxStationDistance }; });
        // The reach never shrinks: the multiplier is clamped to between 1 and 10.
        extension.m_maxStationDistance = extensionBase.Value * Mathf.Clamp(Plugin.WorkbenchExtensionRangeMultiplier.Value, 1f, 10f);
    }

    private static void ApplyExtensions()
    {
        // Only a change to the range setting walks every extension in the scene.
        if (!ConfigSync.Touches(Plugin.WorkbenchExtensionRangeMultiplier)) return;

        foreach (var extension in UnityEngine.Object.FindObjectsOfType<StationExtension>())
            ApplyExtension(extension);
    }

    private const string WetNoPenalty = "No penalty";
    private const string WetNever = "Never applied";

    private static string WetMode()
    {
        // An empty mode matches neither named mode, so the wet effect then works as in the game.
        return Plugin.WetEffect == null ? "" : Plugin.WetEffect.Value ?? "";
    }

    private static bool WetPenaltyOff(StatusEffect effect)
    {
        if (!(effect is SE_Wet)) return false;
        if (!string.Equals(WetMode(), WetNoPenalty, StringComparison.Ordinal)) return false;

        var character = effect.m_character;
        return character != null && character.IsPlayer();
    }

    /// <summary>
    /// "Never applied": the wet status effect is never added to a player.
    ///
    /// Adding the effect is skipped and null returned instead, as if it could not
    /// apply. The effect is recognised by the same hash the game uses for it,
    /// <c>SEMan.s_statusEffectWet</c>.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(SEMan), "AddStatusEffect", new Type[] { typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short) })]
    private static bool NeverWet(SEMan __instance, StatusEffect statusEffect, ref StatusEffect __result)
    {
        if (statusEffect == null) return true;
        if (!string.Equals(WetMode(), WetNever, StringComparison.Ordinal)) return true;
        if (!ForPlayer(__instance)) return true;
        // Only the wet effect is stopped; every other effect goes through.
        if (statusEffect.NameHash() != SEMan.s_statusEffectWet) return true;

        // Callers of AddStatusEffect get null back, as when an effect cannot apply.
        __result = null;
        return false;
    }

    /// <summary>"No penalty": being wet no longer changes speed.</summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(SE_Stats), "ModifySpeed")]
    private static bool WetDoesNotSlow(SE_Stats __instance)
    {
        return !WetPenaltyOff(__instance);
    }

    /// <summary>"No penalty": the slower stamina regeneration while wet is gone.</summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(SE_Stats), "ModifyStaminaRegen")]
    private static bool WetDoesNotHoldStaminaBack(SE_Stats __instance)
    {
        return !WetPenaltyOff(__instance);
    }

    /// <summary>"No penalty": the extra stamina a sprint costs while wet is gone.</summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(SE_Stats), "ModifyRunStaminaDrain")]
    private static bool WetDoesNotCostStamina(SE_Stats __instance)
    {
        return !WetPenaltyOff(__instance);
    }

    private static readonly System.Collections.Generic.List<Piece> ComfortPieces = new System.Collections.Generic.List<Piece>();
    private static readonly AccessTools.FieldRef<SEMan, Character> SemanOwner = SafeAccess.FieldRef<SEMan, Character>("m_character");
    private static readonly AccessTools.FieldRef<Player, bool> Sleeping = SafeAccess.FieldRef<Player, bool>("m_sleeping");
    private static readonly AccessTools.FieldRef<Player, float> FoodRegenTimer = SafeAccess.FieldRef<Player, float>("m_foodRegenTimer");
    private static readonly ConditionalWeakTable<StationExtension, Original> ExtensionBase = new ConditionalWeakTable<StationExtension, Original>();
    private sealed class Original { public float Value; }
    private static readonly string[] DodgeButtons = new[] { "Forward", "Backward", "Left", "Right" };
    private static readonly float[] LastTap = { -1f, -1f, -1f, -1f };
    private static readonly bool[] Held = new bool[4];
    private static readonly float[] PressedAt = new float[4];
    private static readonly float[] ReleasedAt = new float[4];
    private static readonly Action<Player, Vector3> DodgeToward = SafeAccess.Call<Action<Player, Vector3>>(typeof(Player), "Dodge");

    /// <summary>
    /// DIAG-1: two quick taps of a movement button dodge in that direction, using
    /// the game's own dodge. Off by default, and each player can turn it off for
    /// themselves.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), "Update")]
    private static void DoubleTapDodge(Player __instance)
    {
        long timingBegin = Timing.Begin();
        try
        {
        if (Plugin.DoubleTapDodge == null || !Plugin.DoubleTapDodge.Value) return;
        if (DodgeToward == null) return;
        if (__instance == null || __instance != Player.m_localPlayer) return;
        if (Plugin.NoDoubleTapDodgeForMe != null && Plugin.NoDoubleTapDodgeForMe.Value) return;
        if (Ui.Busy() || GameCamera.InFreeFly()) return;
        if (__instance.IsDead() || __instance.IsAttached()) return;
        var now = Time.time;

        for (var i = 0; i < DodgeButtons.Length; i++)
        {
            var down = Keys.Button(DodgeButtons[i]);
            // Only changes between held and not held are handled, once per frame each.
            if (down == Held[i]) continue;
            Held[i] = down;

            if (!down)
            {
                ReleasedAt[i] = now;
                // Only a press shorter than 0.25 s counts as a tap; a longer hold clears the first
                // tap.
                LastTap[i] = now - PressedAt[i] <= TapLongest ? now : -1f;
                continue;
            }

            var sinceRelease = now - ReleasedAt[i];
            PressedAt[i] = now;

            // A press too soon after a release is key bounce, not a second tap.
            if (sinceRelease < ReleaseShortest) { LastTap[i] = -1f; continue; }

            // The second press must come within 0.30 s plus the skill bonus of the first tap's
            // release.
            if (LastTap[i] > 0f && now - LastTap[i] <= DoubleTapWindow)
            {
                // The tap is used up even when the dodge is held back, so a third tap starts over.
                LastTap[i] = -1f;
                if (HoldStill(__instance)) continue;
                var cam = GameCamera.instance;
                var camera = cam != null ? cam.transform : __instance.transform;
                var forward = camera.forward; forward.y = 0f;
                var right = camera.right; right.y = 0f;
                // Looking straight up or down leaves no heading to dodge along.
                if (forward.sqrMagnitude < 0.01f || right.sqrMagnitude < 0.01f) return;
                forward.Normalize();
                right.Normalize();

                // Dodge relative to the camera.
                var toward =
                    i == 0 ? forward :
                    i == 1 ? -forward :
                    i == 2 ? -right :
                    right;

                DodgeToward(__instance, toward);
                Plugin.Log.LogInfo("Double tap to dodge: " + DodgeButtons[i] + ", taps " +
                                   (now - ReleasedAt[i]).ToString("0.00") + " s apart.");
                // At most one dodge per frame.
                return;
            }
        }
        }
        finally { Timing.Add(DoubleTapDodgeTiming, timingBegin); }
    }

    private static readonly int DoubleTapDodgeTiming = Timing.Part("Double tap dodge after Player.Update");

    /// <summary>
    /// NEW-4: with the setting on, a double tap does not dodge while the player is
    /// building, using the build camera, or holding Left Alt.
    /// </summary>
    private static bool HoldStill(Player player)
    {
        if (Plugin.NoDoubleTapDodgeWhileBuilding == null || !Plugin.NoDoubleTapDodgeWhileBuilding.Value)
            return false;
        return player.InPlaceMode() || BuildCamera.Active || Keys.Held(KeyCode.LeftAlt);
    }
}
