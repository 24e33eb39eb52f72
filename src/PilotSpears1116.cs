/*
 * Runs five checks in a fixed order on the "Spears thrust forward" setting. With the setting off,
 * spears keep "spear_poke". With it on, listed spears carry "sword_secondary" at range 3.2, while
 * SpearsForward.Original still reports the stab. An equipped bronze spear is then sampled frame by
 * frame through a primary thrust and a secondary throw, the two-handed setting is toggled to check
 * atgeirs, and turning the setting off again must restore items and the held spear. The checks
 * share live game state, so each one depends on the setting the one before it left, and All
 * captures both settings up front and writes them back afterwards.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

internal static class PilotSpears1116
{
    /// <summary>
    /// Suite key, used both as the TestPilot.Suites entry and as the first argument of every t.Run
    /// call.
    /// </summary>
    private const string S = "spears1116";
    private const string Combat = "4 - Combat";
    private const string TwoHands = "Two handed weapons in one hand";

    /// <summary>
    /// Normalized thrust time, as returned by SpearsForward.ThrustTime, at which InHand counts the
    /// thrust as landed; the first frame at or past it is taken.
    /// </summary>
    private const float HitAt = 0.61f;

    /// <summary>
    /// Accessor for the right-hand visual item instance; it can be null when SafeAccess cannot
    /// resolve the field, so every caller checks it before invoking it.
    /// </summary>
    private static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightInstance =
        SafeAccess.FieldRef<VisEquipment, GameObject>("m_rightItemInstance");

    /// <summary>
    /// Scratch list reused by ClipNames so per-frame sampling does not allocate a new list; it is
    /// cleared on every call, so its contents are only valid until the next call.
    /// </summary>
    private static readonly List<AnimatorClipInfo> Clips = new List<AnimatorClipInfo>();

    internal static void Register()
    {
        // Assigning by index replaces any earlier suite under the same key rather than throwing.
        TestPilot.Suites[S] = All;
    }

    private static IEnumerator All(TestPilot t)
    {
        // CfgGet returns object?, so an unreadable setting comes back null; the restore at the end
        // then falls back to false.
        object? spears = PilotKit.CfgGet(Combat, "Spears thrust forward");
        object? twoHands = PilotKit.CfgGet(Combat, TwoHands);

        // Order matters: StartsOff leaves the setting off, Data turns it on, InHand and
        // WithTwoHands rely on it still being on, and OffAgain ends with it off.
        yield return t.Run(S, "off, spears keep the game's overhead stab", c => StartsOff(c, spears), 30f);
        yield return t.Run(S, "on, spears thrust ahead at atgeir reach and the harpoon keeps its pull", Data, 30f);
        yield return t.Run(S, "a spear in the hand points ahead, thrusts, and turns back for the throw", InHand, 60f);
        yield return t.Run(S, "atgeirs in one hand still copy the game's spear stab", WithTwoHands, 30f);
        yield return t.Run(S, "off again, spears and the hand are the game's own", OffAgain, 30f);

        // Both settings are written back after the last check, even when they could not be read at
        // the start.
        PilotKit.Cfg(Combat, TwoHands, twoHands ?? false);
        PilotKit.Cfg(Combat, "Spears thrust forward", spears ?? false);
    }

    /// <summary>
    /// Returns the shared item data of a prefab, or null when the prefab, its ItemDrop or its item
    /// data is missing.
    /// </summary>
    private static ItemDrop.ItemData.SharedData Shared(string prefab)
    {
        GameObject item = PilotKit.Prefab(prefab);
        if (item == null) return null;
        return item.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
    }

    /// <summary>
    /// Writes the setting, then polls SpearsForward.On every 0.25 s for at most 5 s (20 polls)
    /// until it matches, then waits another 0.5 s; a flag that never matches does not fail here, so
    /// the caller's own checks must catch it.
    /// </summary>
    private static IEnumerator Set(bool on)
    {
        PilotKit.Cfg(Combat, "Spears thrust forward", on);
        for (float w = 0f; w < 5f && SpearsForward.On != on; w += 0.25f)
            yield return new WaitForSeconds(0.25f);
        yield return new WaitForSeconds(0.5f);
    }

    /// <summary>
    /// Returns the SpearHold on the right-hand visual instance, or null when the VisEquipment, the
    /// accessor, the instance or the component is absent.
    /// </summary>
    private static SpearHold Hold(Player player)
    {
        VisEquipment equip = player.GetComponent<VisEquipment>();
        GameObject instance = equip != null && RightInstance != null ? RightInstance(equip) : null;
        return instance == null ? null : instance.GetComponent<SpearHold>();
    }

    /// <summary>
    /// Joins the names of the clips playing on layer 0 with "+", so a blend of clips A and B gives
    /// "A+B"; a null animator or no clips gives an empty string.
    /// </summary>
    private static string ClipNames(Animator animator)
    {
        Clips.Clear();
        if (animator != null) animator.GetCurrentAnimatorClipInfo(0, Clips);
        List<string> names = new List<string>();
        foreach (AnimatorClipInfo info in Clips)
            if (info.clip != null) names.Add(info.clip.name);
        return string.Join("+", names.ToArray());
    }

    private static IEnumerator StartsOff(TestPilot.Check c, object? start)
    {
        // The starting value and the entry's default are only recorded, not checked; the default
        // is null when Settings is missing or holds no bool entry for this definition.
        c.Put("setting_now", start);
        c.Put("shipped_default", Plugin.Settings != null && Plugin.Settings.TryGetEntry(new ConfigDefinition(Combat, "Spears thrust forward"), out ConfigEntry<bool> entry)
            ? entry.DefaultValue
            : null);

        yield return Set(false);

        ItemDrop.ItemData.SharedData bronze = Shared("SpearBronze");
        c.Expect(bronze != null && bronze.m_attack.m_attackAnimation == "spear_poke",
            "the bronze spear lost the game's stab with the setting off: " + (bronze != null ? bronze.m_attack?.m_attackAnimation : null));
        // With the setting off, SpearsForward.Count must be zero, meaning no item is reported as
        // changed.
        c.Put("changed_off", SpearsForward.Count);
        c.Expect(SpearsForward.Count == 0, "spears were changed with the setting off");
    }

    private static IEnumerator Data(TestPilot.Check c)
    {
        yield return Set(true);
        c.Put("changed_on", SpearsForward.Count);
        // The on state is checked through the count first, then item by item for five named
        // prefabs.
        c.Expect(SpearsForward.Count >= 5, "fewer than five spears were turned");

        foreach (string prefab in new[] { "SpearFlint", "SpearBronze", "SpearElderbark", "SpearWolfFang", "SpearCarapace" })
        {
            ItemDrop.ItemData.SharedData shared = Shared(prefab);
            // A missing prefab is recorded and skipped rather than failed.
            if (shared == null) { c.Put(prefab, "missing"); continue; }
            Attack attack = shared.m_attack;
            c.Put(prefab, attack.m_attackAnimation + " reach " + PilotKit.F(attack.m_attackRange) + " height " + PilotKit.F(attack.m_attackHeight));
            // Mathf.Approximately is used because the range is a float; the thrust must have both
            // the new animation and the 3.2 reach.
            c.Expect(attack.m_attackAnimation == "sword_secondary" && Mathf.Approximately(attack.m_attackRange, 3.2f), prefab + " does not thrust ahead");
            // The original stab must still be retrievable underneath, so the change can be undone.
            c.Expect(SpearsForward.Original(shared).m_attackAnimation == "spear_poke", prefab + " lost its original stab");
            // The secondary attack must exist and must not have been turned into the thrust as
            // well.
            c.Expect(shared.m_secondaryAttack != null && shared.m_secondaryAttack.m_attackAnimation != "sword_secondary", prefab + " lost its throw");
        }

        ItemDrop.ItemData.SharedData chitin = Shared("SpearChitin");
        if (chitin != null)
        {
            c.Put("SpearChitin", chitin.m_attack.m_attackAnimation + ", throw " + chitin.m_secondaryAttack?.m_attackAnimation
                + " with " + (chitin.m_secondaryAttack?.m_attackProjectile != null ? chitin.m_secondaryAttack.m_attackProjectile.name : "nothing"));

            // Two outcomes are accepted: if the harpoon's original primary is a stab, it must
            // become the thrust; otherwise its primary must be the very same object as the
            // original and SpearsForward.Changes must report it untouched.
            Attack original = SpearsForward.Original(chitin);
            if (original != null && original.m_attackAnimation == "spear_poke")
                c.Expect(chitin.m_attack.m_attackAnimation == "sword_secondary", "the harpoon kept the overhead stab");
            else
                c.Expect(ReferenceEquals(chitin.m_attack, original) && !SpearsForward.Changes(chitin),
                    "the harpoon has no stab but its own attack was changed");

            // The pull is accepted on either attack, since the projectile may sit on the primary
            // or the secondary.
            c.Expect((chitin.m_attack != null && chitin.m_attack.m_attackProjectile != null) || (chitin.m_secondaryAttack != null && chitin.m_secondaryAttack.m_attackProjectile != null),
                "the harpoon lost its pulling throw");
        }
    }

    /// <summary>
    /// Relies on the setting still being on from Data; nothing here switches it.
    /// </summary>
    private static IEnumerator InHand(TestPilot.Check c)
    {
        Player player = PilotKit.Me;
        ItemDrop.ItemData spear = PilotKit.Give("SpearBronze", 1, 1);
        c.Expect(spear != null && player.EquipItem(spear, true), "could not equip the bronze spear");
        // The wait gives the visual instance and its SpearHold time to appear before Hold reads
        // them.
        yield return new WaitForSeconds(1f);

        SpearHold hold = Hold(player);
        c.Expect(hold != null, "the spear in the hand has no forward hold");
        c.Put("ahead_idle", hold != null && hold.Ahead);
        c.Expect(hold != null && hold.Ahead, "the spear does not point ahead while idle");
        if (hold != null) c.Put("local_rotation", hold.transform.localEulerAngles.ToString());

        Animator animator = player.GetComponentInChildren<Animator>();
        yield return new WaitForSeconds(0.5f);

        float started = Time.time;
        player.StartAttack(null, false);
        bool thrust = false;
        float hit = -1f;
        float free = -1f;
        float windUp = 0f;
        HashSet<string> seen = new HashSet<string>();
        // Samples once per frame for about 2 s of game time, stepping by Time.deltaTime.
        for (float w = 0f; w < 2f; w += Time.deltaTime)
        {
            string clips = ClipNames(animator);
            seen.Add(clips);
            // The thrust counts as played if any sampled frame's clip names contain
            // "Sword-Attack-R4".
            if (clips.Contains("Sword-Attack-R4")) thrust = true;

            float time = SpearsForward.ThrustTime(animator);
            // A negative thrust time means no thrust is under way; while it lies in [0, 0.3) the
            // highest animator.speed seen is kept as the wind-up speed.
            if (time >= 0f && time < 0.3f && animator != null) windUp = Mathf.Max(windUp, animator.speed);
            // Seconds from StartAttack to the first frame at HitAt; started at 10.0 and reached at
            // 10.55 gives 0.55, inside the 0.4 to 0.75 window checked below.
            if (hit < 0f && time >= HitAt) hit = Time.time - started;
            // Free time is taken only after the hit, at the first frame the player is no longer in
            // an attack.
            if (hit >= 0f && free < 0f && !player.InAttack()) free = Time.time - started;
            yield return null;
        }

        c.Put("primary_clips", string.Join(", ", new List<string>(seen).ToArray()));
        c.Expect(thrust, "the primary attack did not play the thrust");
        c.Put("wind_up_speed", PilotKit.F(windUp));
        c.Put("hit_seconds", PilotKit.F(hit));
        c.Put("free_seconds", PilotKit.F(free));
        c.Put("spear_lift", PilotKit.F(SpearsForward.Lift(player)));
        // If HitAt is never reached, hit stays -1 and this check fails, as does the next one with
        // free at -1.
        c.Expect(hit > 0.4f && hit < 0.75f, "the thrust did not land between 0.4 and 0.75 seconds, it took " + PilotKit.F(hit));
        c.Expect(free > 0f && free < 1.6f, "the thrust held the player longer than 1.6 seconds, " + PilotKit.F(free));

        yield return new WaitForSeconds(1f);

        bool throwing = false;
        bool turnedBack = false;
        seen.Clear();
        player.StartAttack(null, true);
        for (float w = 0f; w < 2f; w += Time.deltaTime)
        {
            string clips = ClipNames(animator);
            seen.Add(clips);
            // Hold is fetched again every frame so a replaced instance is still seen.
            SpearHold h = Hold(player);
            if (clips.Contains("throw_spear"))
            {
                throwing = true;
                // The spear counts as turned back only when a frame playing "throw_spear" also
                // shows a hold that is not Ahead.
                if (h != null && !h.Ahead) turnedBack = true;
            }
            yield return null;
        }

        c.Put("secondary_clips", string.Join(", ", new List<string>(seen).ToArray()));
        c.Expect(throwing, "the secondary attack did not throw");
        c.Expect(turnedBack, "the spear did not turn back for the throw");

        yield return new WaitForSeconds(1f);
        // Unequips only if the current weapon uses the Spears skill.
        if (player.GetCurrentWeapon() != null && player.GetCurrentWeapon().m_shared.m_skillType == Skills.SkillType.Spears)
            player.UnequipItem(player.GetCurrentWeapon(), true);
    }

    /// <summary>
    /// With two-handed weapons allowed in one hand, the bronze atgeir's primary must still be
    /// "spear_poke", the spears must keep their thrust, and the setting is switched off again at
    /// the end.
    /// </summary>
    private static IEnumerator WithTwoHands(TestPilot.Check c)
    {
        PilotKit.Cfg(Combat, TwoHands, true);
        yield return new WaitForSeconds(1f);

        ItemDrop.ItemData.SharedData atgeir = Shared("AtgeirBronze");
        c.Put("atgeir", atgeir != null ? atgeir.m_attack?.m_attackAnimation : null);
        c.Expect(atgeir != null && atgeir.m_attack.m_attackAnimation == "spear_poke", "a one handed atgeir took the thrust instead of the spear stab");
        c.Expect(SpearsForward.Count >= 5, "spears lost the thrust when Two handed weapons in one hand changed");

        PilotKit.Cfg(Combat, TwoHands, false);
        yield return new WaitForSeconds(1f);
    }

    private static IEnumerator OffAgain(TestPilot.Check c)
    {
        // The bronze spear's shared primary must return to "spear_poke" once the setting is off.
        yield return Set(false);

        ItemDrop.ItemData.SharedData bronze = Shared("SpearBronze");
        c.Put("bronze_off", bronze != null ? bronze.m_attack?.m_attackAnimation : null);
        c.Expect(bronze != null && bronze.m_attack.m_attackAnimation == "spear_poke", "the bronze spear did not get the game's stab back");

        Player player = PilotKit.Me;
        ItemDrop.ItemData spear = PilotKit.Give("SpearFlint", 1, 1);
        c.Expect(spear != null && player.EquipItem(spear, true), "could not equip the flint spear");
        yield return new WaitForSeconds(1f);
        SpearHold hold = Hold(player);
        c.Put("ahead_off", hold != null && hold.Ahead);
        // With the setting off, either no SpearHold or one that is not Ahead is accepted.
        c.Expect(hold == null || !hold.Ahead, "the spear still points ahead with the setting off");

        // The spear stays equipped here, so this checks that the held item turns ahead without
        // being re-equipped.
        yield return Set(true);
        hold = Hold(player);
        c.Put("ahead_back_on", hold != null && hold.Ahead);
        c.Expect(hold != null && hold.Ahead, "turning it on again did not turn the held spear");

        // Leaves the setting off, then unequips the flint spear and removes it from the inventory.
        yield return Set(false);
        player.UnequipItem(spear, true);
        player.GetInventory().RemoveItem(spear);
    }
}
