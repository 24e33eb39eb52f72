/*
 * Sweeps every item in ObjectDB that uses the Spears skill and checks the "Spears thrust forward"
 * setting across all of them, not just a fixed list. Find sorts those items into wielded spears
 * whose original primary is "spear_poke" and loose items that SpearsForward.Wielded rejects. The
 * two lists it fills feed every later check through the closures in All, so Find must run first.
 * With the setting on and then off, the later checks look at item attacks, at legendary shapes
 * that are worn temporarily and then restored, and at each spear equipped in turn for its forward
 * hold and point position. The starting setting is written back at the end, defaulting to true,
 * and the bag is cleared.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

internal static class PilotSpearsAll1125
{
    /// <summary>
    /// Suite key, used both as the TestPilot.Suites entry and as the first argument of every t.Run
    /// call.
    /// </summary>
    private const string S = "spearsall1125";
    private const string Combat = "4 - Combat";

    /// <summary>
    /// Accessor for the right-hand visual item instance; Hands checks it for null before invoking
    /// it.
    /// </summary>
    private static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightInstance =
        SafeAccess.FieldRef<VisEquipment, GameObject>("m_rightItemInstance");

    /// <summary>
    /// Minimum distance in metres, measured along the player's forward, that a held spear's point
    /// must lie ahead of the instance origin when the setting is on.
    /// </summary>
    private const float RestAhead = 0.2f;

    /// <summary>
    /// One spear-skill item as found by Find: its prefab name, its live shared data, and the
    /// original primary that SpearsForward.Original reported at that time.
    /// </summary>
    private sealed class Spear
    {
        public string Prefab;
        public ItemDrop.ItemData.SharedData Shared;
        public Attack Own;
    }

    /// <summary>
    /// Snapshot of the SharedData fields that Keep copies; only these seven fields are put back by
    /// Restore after a shape is worn.
    /// </summary>
    private sealed class Worn
    {
        public ItemDrop.ItemData.ItemType Kind;
        public ItemDrop.ItemData.AnimationState Pose;
        public Attack Swing;
        public Attack Second;
        public HitData.DamageTypes Bite;
        public float Force;
        public float Block;
    }

    internal static void Register()
    {
        TestPilot.Suites[S] = All;
    }

    private static IEnumerator All(TestPilot t)
    {
        object? start = PilotKit.CfgGet(Combat, "Spears thrust forward");

        // Both lists stay empty until Find fills them; if Find finds nothing, the later item and
        // hand checks have nothing to loop over and pass with no entries.
        List<Spear> spears = new List<Spear>();
        List<Spear> loose = new List<Spear>();
        yield return t.Run(S, "every spear in the game is found", c => Find(c, spears, loose), 30f);
        yield return t.Run(S, "on, every spear stab is the forward thrust and keeps its throw, damage and stamina", c => Data(c, spears, true), 30f);
        yield return t.Run(S, "on, spear skill items that are not a weapon in the hand are left alone", c => Loose(c, loose), 30f);
        yield return t.Run(S, "on, every legendary spear shape that stabs thrusts forward", c => Shapes(c, true), 30f);
        yield return t.Run(S, "on, every spear points ahead in the hand", c => Hands(c, spears, true), 600f);
        yield return t.Run(S, "off, every spear has the game's own stab", c => Data(c, spears, false), 30f);
        yield return t.Run(S, "off, legendary spear shapes keep the game's own stab", c => Shapes(c, false), 30f);
        yield return t.Run(S, "off, no spear is turned in the hand", c => Hands(c, spears, false), 600f);

        // Falls back to true when the starting value could not be read.
        PilotKit.Cfg(Combat, "Spears thrust forward", start ?? true);
        yield return new WaitForSeconds(1f);
        PilotKit.ClearBag();
    }

    /// <summary>
    /// Writes the setting, then polls SpearsForward.On every 0.25 s for at most 5 s until it
    /// matches, then waits another 0.5 s; a mismatch is left for the callers' checks to catch.
    /// </summary>
    private static IEnumerator Set(bool on)
    {
        PilotKit.Cfg(Combat, "Spears thrust forward", on);
        for (float w = 0f; w < 5f && SpearsForward.On != on; w += 0.25f)
            yield return new WaitForSeconds(0.25f);
        yield return new WaitForSeconds(0.5f);
    }

    private static IEnumerator Find(TestPilot.Check c, List<Spear> spears, List<Spear> loose)
    {
        // Turned on first, presumably so SpearsForward.Original and Wielded see the items in their
        // changed state.
        yield return Set(true);

        spears.Clear();
        loose.Clear();

        List<string> found = new List<string>();
        List<string> missing = new List<string>();
        List<string> wrongSkill = new List<string>();
        int mp = 0;
        int legend = 0;

        foreach (GameObject item in ObjectDB.instance.m_items)
        {
            ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
            ItemDrop.ItemData.SharedData shared = drop?.m_itemData?.m_shared;
            // Skips items without shared data and items whose skill is not Spears.
            if (shared == null || shared.m_skillType != Skills.SkillType.Spears) continue;

            Attack own = SpearsForward.Original(shared);
            // Spear-skill items that SpearsForward.Wielded rejects go to the loose list and are
            // checked only by Loose.
            if (!SpearsForward.Wielded(shared))
            {
                wrongSkill.Add(item.name + " (" + shared.m_itemType + ")");
                loose.Add(new Spear { Prefab = item.name, Shared = shared, Own = own });
                continue;
            }
            // Wielded items whose original primary is missing or is not "spear_poke" are only
            // reported, and are left out of every later check.
            if (own == null || own.m_attackAnimation != "spear_poke")
            {
                missing.Add(item.name + " (" + (own != null ? own.m_attackAnimation : "none") + ")");
                continue;
            }

            spears.Add(new Spear { Prefab = item.name, Shared = shared, Own = own });
            found.Add(item.name);
            // Counts prefabs whose names start with "MP_", using an ordinal comparison; at least
            // one is required below.
            if (item.name.StartsWith("MP_", StringComparison.Ordinal)) mp++;
            // The legendary count is recorded for information only.
            if (SupporterLegendaries.Of(shared) != null) legend++;
        }

        c.Put("spears", spears.Count);
        c.Put("mp_spears", mp);
        c.Put("legend_spears", legend);
        c.Put("names", string.Join(" ", found.ToArray()));
        c.Put("spears_without_a_stab", string.Join(", ", missing.ToArray()));
        c.Put("spear_skill_not_a_weapon_in_the_hand", string.Join(", ", wrongSkill.ToArray()));
        // The sweep fails if fewer than eight stabbing spears are found or none has the "MP_"
        // prefix.
        c.Expect(spears.Count >= 8, "fewer than eight spears with a stab were found");
        c.Expect(mp > 0, "no CysaRa spear was found, so MP_ spears were not checked");
    }

    private static IEnumerator Loose(TestPilot.Check c, List<Spear> loose)
    {
        yield return Set(true);
        List<string> wrong = new List<string>();
        List<string> seen = new List<string>();
        foreach (Spear spear in loose)
        {
            ItemDrop.ItemData.SharedData shared = spear.Shared;
            Attack attack = shared.m_attack;
            seen.Add(spear.Prefab + " " + (attack != null ? attack.m_attackAnimation : "none"));
            // A loose item fails if SpearsForward reports it as changed or its primary counts as a
            // thrust.
            if (SpearsForward.Changes(shared) || SpearsForward.Thrusting(attack))
                wrong.Add(spear.Prefab + " was given the thrust, primary " + (attack != null ? attack.m_attackAnimation : "none"));
        }
        c.Put("checked", loose.Count);
        c.Put("primaries", string.Join("; ", seen.ToArray()));
        c.Put("wrong", string.Join("; ", wrong.ToArray()));
        c.Expect(wrong.Count == 0, wrong.Count + " item(s) that are not a weapon in the hand were changed: " + string.Join("; ", wrong.ToArray()));
    }

    private static IEnumerator Data(TestPilot.Check c, List<Spear> spears, bool on)
    {
        yield return Set(on);
        List<string> wrong = new List<string>();
        foreach (Spear spear in spears)
        {
            ItemDrop.ItemData.SharedData shared = spear.Shared;
            Attack attack = shared.m_attack;
            if (attack == null) { wrong.Add(spear.Prefab + " has no primary"); continue; }

            if (on)
            {
                // On, the primary must be "sword_secondary" at range 3.2 and be reported as
                // changed.
                if (attack.m_attackAnimation != "sword_secondary" || !Mathf.Approximately(attack.m_attackRange, 3.2f) || !SpearsForward.Changes(shared))
                    wrong.Add(spear.Prefab + " primary " + attack.m_attackAnimation);
                Attack original = SpearsForward.Original(shared);
                // The thrust must keep the original's stamina and damage multiplier, each compared
                // with Mathf.Approximately; the message reports stamina even when only the
                // multiplier differs.
                if (original == null || original.m_attackAnimation != "spear_poke")
                    wrong.Add(spear.Prefab + " lost its own stab underneath");
                else if (!Mathf.Approximately(original.m_attackStamina, attack.m_attackStamina)
                    || !Mathf.Approximately(original.m_damageMultiplier, attack.m_damageMultiplier))
                    wrong.Add(spear.Prefab + " thrust stamina " + PilotKit.F(attack.m_attackStamina) + " against its own " + PilotKit.F(original.m_attackStamina));
                // A null secondary passes; only a secondary that became the thrust counts as a
                // lost throw.
                if (shared.m_secondaryAttack != null && shared.m_secondaryAttack.m_attackAnimation == "sword_secondary")
                    wrong.Add(spear.Prefab + " lost its throw");
            }
            else if (attack.m_attackAnimation != "spear_poke")
            {
                wrong.Add(spear.Prefab + " primary " + attack.m_attackAnimation + " with the setting off");
            }
        }

        c.Put("checked", spears.Count);
        c.Put("changed", SpearsForward.Count);
        c.Put("wrong", string.Join("; ", wrong.ToArray()));
        c.Expect(wrong.Count == 0, wrong.Count + " spear(s) are wrong: " + string.Join("; ", wrong.ToArray()));
        // Off, no item may be counted as changed, beyond each primary being "spear_poke".
        if (!on) c.Expect(SpearsForward.Count == 0, "spears were changed with the setting off");
    }

    /// <summary>
    /// Copies the field values, so the attacks are kept as the same objects and Restore puts those
    /// objects back.
    /// </summary>
    private static Worn Keep(ItemDrop.ItemData.SharedData shared) =>
        new Worn { Kind = shared.m_itemType, Pose = shared.m_animationState, Swing = shared.m_attack, Second = shared.m_secondaryAttack,
                   Bite = shared.m_damages, Force = shared.m_attackForce, Block = shared.m_blockPower };

    private static void Restore(ItemDrop.ItemData.SharedData shared, Worn was)
    {
        shared.m_itemType = was.Kind;
        shared.m_animationState = was.Pose;
        shared.m_attack = was.Swing;
        shared.m_secondaryAttack = was.Second;
        shared.m_damages = was.Bite;
        shared.m_attackForce = was.Force;
        shared.m_blockPower = was.Block;
    }

    /// <summary>
    /// Reads the private static dictionaries Greaters and Known by field name through Traverse; if
    /// either is missing or is not an IDictionary, it contributes nothing. The greater shape comes
    /// first, then the states in index order, with null states skipped.
    /// </summary>
    private static List<KeyValuePair<string, LegendForms.Shape>> ShapesOf(Legend legend)
    {
        List<KeyValuePair<string, LegendForms.Shape>> found = new List<KeyValuePair<string, LegendForms.Shape>>();

        System.Collections.IDictionary greaters = Traverse.Create(typeof(LegendForms)).Field("Greaters").GetValue() as System.Collections.IDictionary;
        if (greaters != null && greaters.Contains(legend) && greaters[legend] is LegendForms.Shape greater)
            found.Add(new KeyValuePair<string, LegendForms.Shape>("great", greater));

        System.Collections.IDictionary known = Traverse.Create(typeof(LegendStates)).Field("Known").GetValue() as System.Collections.IDictionary;
        if (known != null && known.Contains(legend) && known[legend] is LegendForms.Shape[] states)
            for (int state = 0; state < states.Length; state++)
                if (states[state] != null) found.Add(new KeyValuePair<string, LegendForms.Shape>("state " + state, states[state]));

        return found;
    }

    private static IEnumerator Shapes(TestPilot.Check c, bool on)
    {
        yield return Set(on);

        List<string> wrong = new List<string>();
        List<string> yes = new List<string>();
        List<string> no = new List<string>();

        // Legends without a made prefab or shared data are skipped.
        foreach (Legend legend in SupporterLegendaries.All)
        {
            GameObject made = legend != null ? legend.Made : null;
            ItemDrop.ItemData.SharedData shared = made != null ? made.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
            if (shared == null) continue;
            // Fits decides whether this legendary counts as a spear; stab shapes on legendaries
            // that do not fit are only listed.
            bool spear = SpearsForward.Fits(shared, made.name);

            foreach (KeyValuePair<string, LegendForms.Shape> shape in ShapesOf(legend))
            {
                Attack stab = shape.Value.Swing;
                // Shapes whose swing is not "spear_poke" are not checked at all.
                if (stab == null || stab.m_attackAnimation != "spear_poke") continue;  // not a stab shape
                string label = legend.Id + " " + shape.Key;
                if (!spear) { no.Add(label); continue; }
                yes.Add(label);

                // Keep before Wear and Restore after, so each shape is tested from the prefab's
                // own data and the prefab is left as it was.
                Worn was = Keep(shared);
                LegendForms.Wear(shared, shape.Value);
                string got = shared.m_attack != null ? shared.m_attack.m_attackAnimation : "none";
                // On, the worn primary must be "sword_secondary" and must count as a thrust; off,
                // it must stay "spear_poke".
                if (on && (got != "sword_secondary" || !SpearsForward.Thrusting(shared.m_attack)))
                    wrong.Add(label + " wears " + got);
                if (!on && got != "spear_poke")
                    wrong.Add(label + " wears " + got + " with the setting off");
                // The thrust must cost the same stamina as the shape's own stab.
                if (on && shared.m_attack != null && !Mathf.Approximately(shared.m_attack.m_attackStamina, stab.m_attackStamina))
                    wrong.Add(label + " thrust stamina " + PilotKit.F(shared.m_attack.m_attackStamina) + " against its own " + PilotKit.F(stab.m_attackStamina));
                Restore(shared, was);
            }
        }

        c.Put("stab_shapes", string.Join(", ", yes.ToArray()));
        c.Put("stab_shapes_on_other_weapons", string.Join(", ", no.ToArray()));
        c.Put("wrong", string.Join("; ", wrong.ToArray()));
        c.Expect(wrong.Count == 0, wrong.Count + " legendary shape(s) are wrong: " + string.Join("; ", wrong.ToArray()));
    }

    private static IEnumerator Hands(TestPilot.Check c, List<Spear> spears, bool on)
    {
        yield return Set(on);
        // Waits until PilotDev5.OnLand finishes before God mode is set and equipment is cleared.
        yield return PilotDev5.OnLand(c);

        Player player = PilotKit.Me;
        player.SetGodMode(true);
        player.UnequipAllItems();
        PilotKit.ClearBag();
        // Aims along world forward so every spear is held facing the same way.
        PilotKit.Aim(Vector3.forward);

        List<string> wrong = new List<string>();
        List<string> seen = new List<string>();
        foreach (Spear spear in spears)
        {
            ItemDrop.ItemData item = PilotKit.Give(spear.Prefab, 1, 1);
            // A spear that cannot be given or equipped is recorded, the bag is cleared, and the
            // loop moves on.
            if (item == null || !player.EquipItem(item, true)) { wrong.Add(spear.Prefab + " could not be equipped"); PilotKit.ClearBag(); continue; }
            // The wait gives the visual instance and its SpearHold time to settle before they are
            // read.
            yield return new WaitForSeconds(1.2f);

            VisEquipment equip = player.GetVisEquipment();
            GameObject instance = equip != null && RightInstance != null ? RightInstance(equip) : null;
            SpearHold hold = instance != null ? instance.GetComponent<SpearHold>() : null;
            bool ahead = hold != null && hold.Ahead;

            string seenAs = spear.Prefab + (ahead ? " ahead" : " not ahead");
            if (instance != null && PilotSpearPoint.Measure(instance, out Vector3 point, out string phase, out _))
            {
                // Projects the point's world offset from the instance origin onto the player's
                // forward; a point 0.5 m ahead gives 0.50. With the setting on, a value of 0.2 or
                // less fails unless Measure named the phase "far end".
                float before = Vector3.Dot(instance.transform.TransformPoint(point) - instance.transform.position, player.transform.forward);
                seenAs += " point " + before.ToString("F2", CultureInfo.InvariantCulture) + " m by " + phase;
                if (on && before <= RestAhead && phase != "far end")
                    wrong.Add(spear.Prefab + " trails its point at rest: " + before.ToString("F2", CultureInfo.InvariantCulture) + " m ahead of the hand");
            }
            seen.Add(seenAs);

            // On, every spear must be Ahead; off, none may be.
            if (on && !ahead) wrong.Add(spear.Prefab + " is not turned ahead");
            if (!on &&  ahead) wrong.Add(spear.Prefab + " is turned ahead with the setting off");

            // Each spear is unequipped and the bag cleared before the next one, with a short wait
            // between them.
            player.UnequipItem(item, true);
            PilotKit.ClearBag();
            yield return new WaitForSeconds(0.2f);
        }

        c.Put("held", string.Join("; ", seen.ToArray()));
        c.Put("wrong", string.Join("; ", wrong.ToArray()));
        c.Expect(wrong.Count == 0, wrong.Count + " spear(s) are wrong in the hand: " + string.Join("; ", wrong.ToArray()));
        // God mode is turned off only after every spear has been checked.
        player.SetGodMode(false);
    }
}
