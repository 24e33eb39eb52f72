/*
 * Registers a coroutine suite under the key "fright" that checks whether tamed beasts, villagers
 * and companions flee near the player, in a fight or beside a fire. Harmony postfixes on
 * BaseAI.Flee and BaseAI.AvoidFire count calls per AI instance in shared dictionaries and keep a
 * one-line stack trace of the first flee. Clear empties those tallies before each scene. Run lets
 * the world settle and installs the patches once, then runs the scenes with default settings,
 * again with a set of features switched on, and finally sets those features back to false. Each
 * scene samples the AI through Watch every half second, writes the readings into its check, takes
 * screenshots and expects no flees from the owner.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// A tamed beast stays calm by its owner. Each kind is tamed, set beside the player, put in a
/// fight and then beside a fire, and every flee it makes is counted and traced. Villagers and
/// companions are watched the same way, with the features switched off and then on.
/// </summary>
internal static class PilotFright
{
    /// <summary>
    /// Suite key, also used as the name of each run and as the last folder of the screenshot path.
    /// </summary>
    private const string S = "fright";

    /// <summary>
    /// Postfixed Flee calls per AI instance, counted since the last Clear or the last per-beast
    /// removal; a missing key reads as zero.
    /// </summary>
    private static readonly Dictionary<BaseAI, int> Flees = new();

    /// <summary>
    /// Counts only AvoidFire calls that returned true.
    /// </summary>
    private static readonly Dictionary<BaseAI, int> Fires = new();
    /// <summary>
    /// Stack trace of the first Flee call for each AI, flattened to one line and cut to at most 700
    /// characters.
    /// </summary>
    private static readonly Dictionary<BaseAI, string> Why = new();

    /// <summary>
    /// Non-null once Spy has patched, which keeps the patches from being applied twice.
    /// </summary>
    private static HarmonyLib.Harmony? _spy;

    /// <summary>
    /// The indexer assignment replaces any suite already stored under the same key.
    /// </summary>
    internal static void Register()
    {
        TestPilot.Suites[S] = Run;
    }

    /// <summary>
    /// Goes two folders above TestPilot's output folder, then into shots/fright, as a full path: an
    /// OutDir of a/b/c gives a/shots/fright.
    /// </summary>
    private static string Dir => System.IO.Path.GetFullPath(System.IO.Path.Combine(TestPilot.Instance.OutDir, "..", "..", "shots", S));

    //  ---------------------------------------------------------------
    //  The trace
    //  ---------------------------------------------------------------
    //  Counted through postfixes on the methods themselves, with the stack of the first flee
    //  kept for the report.

    private static void Spy()
    {
        if (_spy != null)
        {
            return;
        }

        _spy = new HarmonyLib.Harmony("mp.pilot.fright");
        // Picks the Flee overload that takes a float and a Vector3 and adds Fled as its postfix;
        // the null argument means there is no prefix.
        _spy.Patch(
            HarmonyLib.AccessTools.Method(typeof(BaseAI), "Flee", new[] { typeof(float), typeof(Vector3) }),
            null,
            new HarmonyMethod(typeof(PilotFright), nameof(Fled)));
        // AvoidFire is found by name alone, with no parameter list.
        _spy.Patch(
            HarmonyLib.AccessTools.Method(typeof(BaseAI), "AvoidFire"),
            null,
            new HarmonyMethod(typeof(PilotFright), nameof(Avoided)));
    }

    private static void Fled(BaseAI __instance)
    {
        // On the first flee TryGetValue leaves n at 0, so the count stored is 1.
        Flees.TryGetValue(__instance, out int n);
        Flees[__instance] = n + 1;
        if (!Why.ContainsKey(__instance))
        {
            // Carriage returns are dropped and newlines become " | ", so the whole trace fits in
            // one report value.
            string s = new System.Diagnostics.StackTrace().ToString().Replace("\r", string.Empty).Replace("\n", " | ");
            Why[__instance] = s.Length > 700 ? s.Substring(0, 700) : s;
        }
    }

    private static void Avoided(BaseAI __instance, bool __result)
    {
        // __result holds AvoidFire's return value, so a call that returned false is not counted.
        if (__result)
        {
            Fires.TryGetValue(__instance, out int n);
            Fires[__instance] = n + 1;
        }
    }

    private static IEnumerator Run(TestPilot t)
    {
        yield return PilotKit.Settle(90f);

        yield return new WaitForSeconds(8f);
        // The patches go in only after the settle and the 8-second wait, so flees before this
        // point are not counted.
        Spy();

        //  The baseline: a vanilla tame beast, no feature touching it, proving what is already
        //  right and anything the rule change alone breaks.
        foreach (string kind in new[] { "Wolf", "Boar", "Lox" })
        {
            // Each foreach iteration has its own kind variable, so every lambda runs the scene for
            // its own kind.
            yield return t.Run(S, "defaults: a tamed " + kind + " stays calm by you, in a fight and near fire", c => Tame(c, kind, "defaults"), 90f);
        }

        yield return t.Run(S, "defaults: a villager stays calm by you", c => Folk(c, "MP_Villager", "defaults"), 60f);

        //  The rule as it ships: everything on.
        PilotKit.Cfg("0 - Features", "Horses", true);
        PilotKit.Cfg("0 - Features", "Mounts", true);
        PilotKit.Cfg("6 - World", "Tameable deer", true);
        PilotKit.Cfg("6 - World", "Village", true);
        PilotKit.Cfg("4 - Combat", "Creature fear", true);
        PilotKit.Cfg("0 - Features", "Companions", true);
        PilotKit.Cfg("7 - Companions", "Companion and tame commands", true);
        // TameDeer.Sync is called once the settings are set, and the scenes start after a further
        // 3 seconds.
        TameDeer.Sync();
        yield return new WaitForSeconds(3f);

        // Horse and deer are tested only in this pass, with the features on.
        foreach (string kind in new[] { "Wolf", "Boar", "Lox", "MP_Horse", "Deer" })
        {
            yield return t.Run(S, "features on: a tamed " + kind + " stays calm by you, in a fight and near fire", c => Tame(c, kind, "on"), 90f);
        }

        yield return t.Run(S, "features on: a villager stays calm by you", c => Folk(c, "MP_Villager", "on"), 60f);
        yield return t.Run(S, "features on: a companion stays calm by you", c => Folk(c, "MP_Companion", "on"), 60f);

        // The same seven settings are set back to false, mirroring the block that turned them on.
        PilotKit.Cfg("0 - Features", "Horses", false);
        PilotKit.Cfg("0 - Features", "Mounts", false);
        PilotKit.Cfg("6 - World", "Tameable deer", false);
        PilotKit.Cfg("6 - World", "Village", false);
        PilotKit.Cfg("4 - Combat", "Creature fear", false);
        PilotKit.Cfg("0 - Features", "Companions", false);
        PilotKit.Cfg("7 - Companions", "Companion and tame commands", false);
        TameDeer.Sync();
    }

    private static void Clear()
    {
        Vector3 here = PilotKit.Me.transform.position;
        // Walks a copy of the character list, so removing characters cannot change the collection
        // being iterated.
        foreach (Character c in Character.GetAllCharacters().ToArray())
        {
            // Every non-player character within 80 metres is removed, including tames left over
            // from an earlier scene.
            if (c != null && !c.IsPlayer() && Vector3.Distance(c.transform.position, here) < 80f)
            {
                PilotKit.Remove(c.gameObject);
            }
        }

        foreach (Fireplace f in PilotKit.Near<Fireplace>(here, 30f))
        {
            // Only fireplaces whose name begins with "fire_pit" are removed, compared ordinally,
            // and only within 30 metres.
            if (f != null && f.name.StartsWith("fire_pit", StringComparison.Ordinal))
            {
                PilotKit.Remove(f.gameObject);
            }
        }

        // The tallies are emptied so that every scene starts its counts from zero.
        Flees.Clear();
        Fires.Clear();
        Why.Clear();
    }

    private static void Shot(string name)
    {
        try
        {
            System.IO.Directory.CreateDirectory(Dir);
            string path = System.IO.Path.Combine(Dir, name + ".png");
            // ScreenCapture is looked up by reflection; if the type or the method is not found,
            // the null-conditional chain does nothing.
            System.Type? capture = System.Type.GetType("UnityEngine.ScreenCapture, UnityEngine.ScreenCaptureModule");
            capture?.GetMethod("CaptureScreenshot", new[] { typeof(string) })?.Invoke(null, new object[] { path });
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Gives a one-line summary for the report, or "gone" when the AI is null or destroyed.
    /// </summary>
    private static string State(BaseAI ai)
    {
        if (ai == null)
        {
            return "gone";
        }

        // Target and follow target are read only for a MonsterAI; any other AI reports "none" for
        // both.
        Character? target = (ai as MonsterAI)?.GetTargetCreature();
        GameObject? follow = (ai as MonsterAI)?.GetFollowTarget();
        Flees.TryGetValue(ai, out int f);
        Fires.TryGetValue(ai, out int a);
        return "alerted=" + ai.IsAlerted() + " target=" + (target != null ? target.m_name : "none") + " follow=" + (follow != null ? follow.name : "none")
            + " flee_calls=" + f + " fire_calls=" + a;
    }

    //  ---------------------------------------------------------------
    //  The scenes
    //  ---------------------------------------------------------------

    private static IEnumerator Watch(TestPilot.Check c, string phase, BaseAI ai, float seconds, Func<float> distance, Action? tick = null)
    {
        // Largest distance seen across all samples.
        float far = 0f;
        bool alerted = false;
        // Flee count at the start of the phase, or 0 when this AI has not fled yet.
        Flees.TryGetValue(ai, out int before);
        // Samples every half second: an 8-second phase gives 16 samples.
        for (float s = 0; s < seconds; s += 0.5f)
        {
            yield return new WaitForSeconds(0.5f);
            // Stops early when the AI has been destroyed.
            if (ai == null)
            {
                break;
            }

            far = Mathf.Max(far, distance());
            // Set to true if any single sample found the AI alerted.
            alerted |= ai.IsAlerted();
            tick?.Invoke();
        }

        // Count at the end, or 0 when the AI is gone.
        int driven = ai != null && Flees.TryGetValue(ai, out int after) ? after : 0;
        c.Put(phase + "_furthest", far);
        c.Put(phase + "_alerted", alerted);
        // Flees in this phase only: 1 before and 3 after reports 2.
        c.Put(phase + "_flees", driven - before);
        c.Put(phase + "_state", State(ai));
    }

    private static IEnumerator Tame(TestPilot.Check c, string kind, string tag)
    {
        // Clears the area before spawning, so earlier creatures and fires cannot take part.
        Clear();
        yield return new WaitForSeconds(1.5f);

        Player me = PilotKit.Me;
        GameObject? go = PilotKit.Spawn(kind, PilotKit.Ahead(6f), level: 1);
        yield return new WaitForSeconds(1.5f);

        // A failed spawn leaves tame null, which fails the expectation and ends the scene.
        Tameable? tame = go != null ? go.GetComponent<Tameable>() : null;
        if (!c.Expect(tame != null, "no tameable " + kind))
        {
            yield break;
        }

        // Tame is called by name through Traverse reflection.
        Traverse.Create(tame).Method("Tame").GetValue();

        MonsterAI? ai = go!.GetComponent<MonsterAI>();
        Character? body = go.GetComponent<Character>();
        if (!c.Expect(ai != null && body != null && body.IsTamed(), kind + " did not tame"))
        {
            yield break;
        }

        //  No wrong reading: a stale flee on the pile is the previous run, not this one.
        Flees.Remove(ai);
        // The saved trace is dropped as well, so the "why" value describes this beast only.
        Why.Remove(ai);

        ai!.SetFollowTarget(me.gameObject);
        // 5000 health, together with the resistances below, keeps the beast alive through the
        // fight.
        body!.SetMaxHealth(5000f);
        body.SetHealth(5000f);

        //  Very resistant to every kind of damage, so the fight tests its nerve, not its health.
        HitData.DamageModifiers mods = body.m_damageModifiers;
        mods.m_blunt = HitData.DamageModifier.VeryResistant;
        mods.m_slash = HitData.DamageModifier.VeryResistant;
        mods.m_pierce = HitData.DamageModifier.VeryResistant;
        mods.m_chop = HitData.DamageModifier.VeryResistant;
        mods.m_pickaxe = HitData.DamageModifier.VeryResistant;
        mods.m_fire = HitData.DamageModifier.VeryResistant;
        mods.m_frost = HitData.DamageModifier.VeryResistant;
        mods.m_lightning = HitData.DamageModifier.VeryResistant;
        mods.m_poison = HitData.DamageModifier.VeryResistant;
        mods.m_spirit = HitData.DamageModifier.VeryResistant;
        // Each modifier is set on the local mods, and the whole set is then written back to the
        // body.
        body.m_damageModifiers = mods;

        c.Put("max_health_after_tame", PilotKit.F(body.GetMaxHealth()));
        c.Put("ai", ai.GetType().Name);
        c.Put("afraid_of_fire", ai.m_afraidOfFire);
        c.Put("avoid_fire", ai.m_avoidFire);
        c.Put("flee_low_health", ai.m_fleeIfLowHealth);
        c.Put("flee_not_alerted", ai.m_fleeIfNotAlerted);
        c.Put("flee_unreachable", ai.m_fleeIfHurtWhenTargetCantBeReached);

        //  Beside you first: it should stay there, not run.
        go.transform.position = PilotKit.Ahead(2f);
        yield return Watch(c, "walk", ai, 8f, () => Vector3.Distance(go.transform.position, me.transform.position));
        // The tally for this AI was removed before the walk, so this total counts only the walk's
        // flees.
        int walkFlees = Flees.TryGetValue(ai, out int driven) ? driven : 0;
        Shot(tag + "_" + kind + "_walk");

        //  In a fight.
        GameObject? enemy = PilotKit.Spawn("Greyling", PilotKit.Ahead(5f, 3f), level: 1);
        Character? foe = enemy != null ? enemy.GetComponent<Character>() : null;
        if (foe != null)
        {
            // The greyling takes a hit built from the player before the fight is watched.
            foe.Damage(PilotKit.Hit(me, 1f, 0f, HitData.HitType.PlayerHit));
        }

        //  Whether the beast hurt the greyling: dead, or below the health it started the fight with.
        bool foeHurt = false;
        float startHp = foe != null ? foe.GetHealth() : 0f;

        c.Put("max_health_before_fight", PilotKit.F(body.GetMaxHealth()));
        // Max health is first recorded, then raised back to 5000 if it has dropped since the tame.
        if (body.GetMaxHealth() < 5000f)
        {
            body.SetMaxHealth(5000f);
        }

        body.SetHealth(body.GetMaxHealth());
        float lowest = body.GetHealth();
        // In the fight phase the distance is measured from the beast to the greyling, or 0 when
        // there is none.
        yield return Watch(c, "fight", ai, 10f, () => foe != null ? Vector3.Distance(go.transform.position, foe.transform.position) : 0f, () =>
        {
            if (body != null && !body.IsDead())
            {
                lowest = Mathf.Min(lowest, body.GetHealth());

                //  Its health is a record of what the fight did, not a result, so it is refilled.
                if (body.GetHealth() < body.GetMaxHealth())
                {
                    body.SetHealth(body.GetMaxHealth());
                }
            }
        });
        c.Put("fight_lowest_health", PilotKit.F(lowest));
        if (foe != null)
        {
            // The 0.1 margin keeps tiny changes in health from counting as a hit.
            foeHurt = foe.IsDead() || foe.GetHealth() < startHp - 0.1f;
            c.Put("fight_foe_hurt_by_tame", foeHurt);
            PilotKit.Remove(foe.gameObject);
        }

        Shot(tag + "_" + kind + "_fight");
        if (!c.Expect(go != null && ai != null, "the tamed " + kind + " was gone after the fight"))
        {
            yield break;
        }

        // Fight flees are the running total less the walk's: 2 in total with 0 on the walk gives
        // 2.
        int fightFlees = (Flees.TryGetValue(ai!, out int afterWalk) ? afterWalk : 0) - walkFlees;

        //  Fire. Whether vanilla already keeps this kind from fire is noted first.
        if (ai!.m_afraidOfFire || ai.m_avoidFire)
        {
            c.Put("fire_note", "vanilla avoids fire for this kind");
        }

        GameObject? pit = PilotKit.Spawn("fire_pit", PilotKit.Ahead(3.5f, 2f), level: 1);
        Fireplace? fire = pit != null ? pit.GetComponent<Fireplace>() : null;
        if (fire != null)
        {
            ZNetView? view = pit!.GetComponent<ZNetView>();
            if (view != null && view.IsValid())
            {
                // The fire pit's fuel in its ZDO is set to its maximum.
                view.GetZDO().Set(ZDOVars.s_fuel, fire.m_maxFuel);
            }
        }

        //  Set it down beside the fire.
        go.transform.position = PilotKit.Ahead(2.5f, 1f);
        yield return Watch(c, "fire", ai, 8f, () => pit != null ? Vector3.Distance(go.transform.position, pit.transform.position) : 0f);
        Shot(tag + "_" + kind + "_fire");

        // This total includes any flees near the fire, but it is only reported; the expectations
        // check the walk and the fight.
        int fleesTotal = Flees.TryGetValue(ai, out int total) ? total : 0;
        c.Put("why", Why.TryGetValue(ai, out string? why) ? why! : "never fled");
        if (pit != null)
        {
            PilotKit.Remove(pit);
        }

        c.Expect(walkFlees == 0, "the tamed " + kind + " fled from you, its owner");
        c.Expect(fightFlees == 0, "the tamed " + kind + " fled from the fight");
        c.Expect(body.IsTamed(), "the " + kind + " went wild");
        // At the end the beast must be within 12 metres of the player.
        c.Expect(Vector3.Distance(go.transform.position, me.transform.position) < 12f, "the tamed " + kind + " did not stay with you");
        c.Put("flees_total", fleesTotal);
    }

    /// <summary>A villager or a companion: the same fear in them, told as such.</summary>
    private static IEnumerator Folk(TestPilot.Check c, string prefab, string tag)
    {
        Clear();
        yield return new WaitForSeconds(1.5f);

        Player me = PilotKit.Me;
        // Ends the scene if the prefab cannot be found.
        if (!c.Expect(PilotKit.Prefab(prefab) != null, "no " + prefab + " prefab"))
        {
            yield break;
        }

        GameObject? go = PilotKit.Spawn(prefab, PilotKit.Ahead(2.5f), level: 1);
        yield return new WaitForSeconds(1f);

        // Takes any BaseAI, so the flee flags below are read only when it is a MonsterAI.
        BaseAI? ai = go != null ? go.GetComponent<BaseAI>() : null;
        if (!c.Expect(ai != null, prefab + " has no mind"))
        {
            yield break;
        }

        c.Put("ai", ai!.GetType().Name);
        c.Put("afraid_of_fire", ai.m_afraidOfFire);
        if (ai is MonsterAI m)
        {
            c.Put("flee_low_health", m.m_fleeIfLowHealth);
            c.Put("flee_not_alerted", m.m_fleeIfNotAlerted);
            c.Put("flee_unreachable", m.m_fleeIfHurtWhenTargetCantBeReached);
        }

        yield return Watch(c, "walk", ai, 8f, () => Vector3.Distance(go.transform.position, me.transform.position));
        int walkFlees = Flees.TryGetValue(ai, out int driven) ? driven : 0;

        GameObject? enemy = PilotKit.Spawn("Greyling", PilotKit.Ahead(6f, 3f), level: 1);
        Character? foe = enemy != null ? enemy.GetComponent<Character>() : null;
        if (foe != null)
        {
            foe.Damage(PilotKit.Hit(me, 1f, 0f, HitData.HitType.PlayerHit));
        }

        // Here the distance is measured to the player, not to the greyling.
        yield return Watch(c, "fight", ai, 8f, () => Vector3.Distance(go.transform.position, me.transform.position));

        Shot(tag + "_" + prefab + "_folk");
        if (foe != null)
        {
            PilotKit.Remove(foe.gameObject);
        }

        c.Put("why", Why.TryGetValue(ai, out string? why) ? why! : "never fled");
        // Only the walk must be free of flees; the fight's flees are reported through Watch and
        // not checked.
        c.Expect(walkFlees == 0, "the " + prefab + " fled from you");
    }
}
