/*
 * Runs five steps in a fixed order, and they share one tamed whelp and its hatchling baseline held
 * in static fields. Off spawns and tames the whelp and stores its hatchling health, bite and
 * reach. On, Levelled and Back compare later readings against those stored numbers. Each later
 * step stops early when _whelp is null. Every settings change waits on a condition for the flag to
 * flip, and fixed waits then let the whelp's numbers settle before each reading.
 */
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

// ---------------------------------------------------------------------------
//  Pilot suite for the setting that makes raised dragons stronger.
//
//  A tamed whelp is read as a hatchling and as a grown one with the setting
//  off, then grown with the setting on: its health is judged against the wild
//  dragon's on this world, its bite against twice the hatchling's, and its
//  reach against its body size. Riding level five must add a quarter to the
//  bite, a grown dragon fights a greydwarf with the setting off and on, and
//  turning the setting off again must put the whelp back.
// ---------------------------------------------------------------------------

internal static class PilotDragonMight
{
    private const string S = "dragonmight";
    private const string Key = "Dragons grow stronger";

    /// <summary>
    /// The one dragon every step uses. It stays null if spawning fails and is set back to null when
    /// taming fails, so every later step stops on "no whelp".
    /// </summary>
    private static GameObject _whelp;
    /// <summary>
    /// Hatchling baseline written by Off: max health, total bite damage and AI reach, all read
    /// while the setting is off.
    /// </summary>
    private static float _h0, _d0, _r0;

    /// <summary>
    /// Stores the suite under "dragonmight", replacing any suite already kept under that key.
    /// </summary>
    internal static void Register() => TestPilot.Suites[S] = All;

    private static IEnumerator All(TestPilot t)
    {
        PilotDev5.Day();
        yield return t.Run(S, "a hatchling and a grown whelp with the setting off", Off, 200f);
        yield return t.Run(S, "the setting on: grown health, damage and reach", On, 120f);
        yield return t.Run(S, "riding level 5 adds a quarter", Levelled, 60f);
        yield return t.Run(S, "a grown dragon fights a greydwarf, setting off then on", Fights, 200f);
        yield return t.Run(S, "the setting off puts the whelp back", Back, 60f);

        // Cleanup after the steps: the player's modes are reset only when a player exists, and the
        // setting is left off.
        Player me = PilotKit.Me;
        if (me != null)
        {
            me.SetGhostMode(false);
            me.SetGodMode(false);
        }
        PilotKit.Remove(_whelp);
        // No check object is passed here, because this change happens outside any step.
        yield return PilotKit.ServerCfg("0 - Features", Key, false, () => !DragonMight.On);
    }

    /// <summary>
    /// Returns the first inventory item that has an attack, is not a projectile and deals positive
    /// total damage. The inventory's item order decides the pick when several qualify. It returns
    /// null when there is no Humanoid or no such item.
    /// </summary>
    private static ItemDrop.ItemData Bite(GameObject go)
    {
        Humanoid h = go.GetComponent<Humanoid>();
        if (h == null) return null;
        foreach (ItemDrop.ItemData it in h.GetInventory().GetAllItems())
        {
            if (it?.m_shared?.m_attack == null) continue;
            if (it.m_shared.m_attack.m_attackType == Attack.AttackType.Projectile) continue;
            if (it.m_shared.m_damages.GetTotalDamage() <= 0f) continue;
            return it;
        }
        return null;
    }

    /// <summary>
    /// Fills the three outputs from max health and the chosen bite, with damage and reach both 0
    /// when there is no bite. It logs every value under keys prefixed with the tag. It expects
    /// _whelp to be set and to carry a Character.
    /// </summary>
    private static void Read(TestPilot.Check c, string tag, out float health, out float damage, out float reach)
    {
        Character ch = _whelp.GetComponent<Character>();
        ItemDrop.ItemData bite = Bite(_whelp);
        health = ch.GetMaxHealth();
        damage = bite != null ? bite.m_shared.m_damages.GetTotalDamage() : 0f;
        reach = bite != null ? bite.m_shared.m_aiAttackRange : 0f;
        c.Put(tag + "_scale", PilotKit.F(_whelp.transform.localScale.y));
        c.Put(tag + "_health", PilotKit.F(health) + " (now " + PilotKit.F(ch.GetHealth()) + ")");
        c.Put(tag + "_bite", bite != null ? bite.m_shared.m_name : "none");
        c.Put(tag + "_bite_damage", PilotKit.F(damage));
        c.Put(tag + "_ai_reach", PilotKit.F(reach));
        c.Put(tag + "_attack_range", bite != null ? PilotKit.F(bite.m_shared.m_attack.m_attackRange) : "none");
        c.Put(tag + "_tamed", ch.IsTamed());
        c.Put(tag + "_might_on", DragonMight.On);
        DragonMight part = _whelp.GetComponent<DragonMight>();
        c.Put(tag + "_might", part != null
            ? "health x" + PilotKit.F(part.HealthFactor) + ", hit x" + PilotKit.F(part.HitFactor)
              + ", reach x" + PilotKit.F(part.ReachFactor) + ", level " + part.Level
            : "no part");
    }

    private static IEnumerator Off(TestPilot.Check c)
    {
        // Turns on the features the whelp needs and turns off dragon raising and the might
        // setting, waiting for each flag before going on.
        yield return PilotKit.ServerCfg("0 - Features", "Mounts", true, () => Mounts.Enabled, c);
        yield return PilotKit.ServerCfg("0 - Features", "Wild dragons", true, () => WildDragons.On, c);
        yield return PilotKit.ServerCfg("0 - Features", "Baby dragons", true, () => WildDragonBabies.On, c);
        yield return PilotKit.ServerCfg("0 - Features", "Dragon raising", false, () => !DragonRaise.On, c);
        yield return PilotKit.ServerCfg("0 - Features", Key, false, () => !DragonMight.On, c);
        WildDragons.Follow();
        yield return PilotDev5.OnLand(c);
        Player me = PilotKit.Me;
        me.SetGodMode(true);
        me.SetGhostMode(true);
        PilotDev5.ClearAround(me.transform.position, 60f, me);
        PilotDragonWire.ClearStage(me.transform.position, 50f);
        // Spawns the first kind's baby prefab 10 m in front of the player.
        _whelp = PilotKit.Spawn(WildDragonBabies.PrefabOf(WildDragons.Kinds[0]),
            me.transform.position + me.transform.forward * 10f);
        if (!c.Expect(_whelp != null, "no whelp")) yield break;
        yield return new WaitForSeconds(2f);
        c.Put("tame_gap", PilotKit.F(Vector3.Distance(me.transform.position, _whelp.transform.position)));
        // Tames everything within 5 m of the whelp, and tamed_by_console records whether that
        // alone worked.
        Tameable.TameAllInArea(_whelp.transform.position, 5f);
        yield return new WaitForSeconds(2.5f);
        Character whelpBody = _whelp.GetComponent<Character>();
        c.Put("tamed_by_console", whelpBody != null && whelpBody.IsTamed());
        // If the console did not tame the whelp, tame it directly.
        if (whelpBody != null && !whelpBody.IsTamed())
        {
            Tameable tame = _whelp.GetComponent<Tameable>();
            // Calls the Tameable's non-public Tame method through Harmony's Traverse reflection.
            if (tame != null) Traverse.Create(tame).Method("Tame").GetValue();
            yield return new WaitForSeconds(1f);
        }
        // An untamed whelp is removed and cleared so that the later steps stop early.
        if (!c.Expect(whelpBody != null && whelpBody.IsTamed(),
            "the whelp did not tame, so its might cannot be judged")) { PilotKit.Remove(_whelp); _whelp = null; yield break; }

        // A hatchling first, then a grown one.
        ZDO zdo = _whelp.GetComponent<ZNetView>().GetZDO();
        // A grown value of 0 reads as a hatchling and GrowTime reads as fully grown, with a 2.5 s
        // wait after each write.
        zdo.Set(WildDragonBabies.GrownHash, 0f);
        yield return new WaitForSeconds(2.5f);
        Read(c, "hatchling", out _h0, out _d0, out _r0);
        zdo.Set(WildDragonBabies.GrownHash, WildDragonBabies.GrowTime);
        yield return new WaitForSeconds(2.5f);
        Read(c, "grown_off", out float ho, out float doo, out float roo);
        // Growing up must change nothing while the setting is off: health within 1, damage and
        // reach within 0.01.
        c.Expect(Mathf.Abs(ho - _h0) < 1f && Mathf.Abs(doo - _d0) < 0.01f && Mathf.Abs(roo - _r0) < 0.01f,
            "with the setting off the grown whelp should keep the hatchling numbers as before");
    }

    private static IEnumerator On(TestPilot.Check c)
    {
        if (!c.Expect(_whelp != null, "no whelp")) yield break;
        yield return PilotKit.ServerCfg("0 - Features", Key, true, () => DragonMight.On, c);
        yield return new WaitForSeconds(2.5f);
        Read(c, "grown_on", out float h, out float d, out float r);
        float die = ZNetScene.instance.GetPrefab(WildDragonBabies.PrefabOf(WildDragons.Kinds[0]))
            .GetComponent<Character>().m_health;
        // Scales hatchling health by the ratio of DragonMightMath.Health to the prefab's health.
        // For example, if _h0 is 100, the prefab has 200 and Health returns 500, then want is 250,
        // and the reading must land within 2 of it.
        float want = _h0 * DragonMightMath.Health(die, WildDragons.Kinds[0].Health, 1f, 0) / die;
        c.Put("grown_on_want", PilotKit.F(want));
        c.Expect(Mathf.Abs(h - want) < 2f, "grown health " + h + " is not half the wild dragon's, " + want + " on this world");
        // The bite must be twice the hatchling's within 0.1, so a 30 hatchling bite must read 60.
        c.Expect(Mathf.Abs(d - _d0 * 2f) < 0.1f, "grown bite " + d + " is not twice the hatchling's " + _d0);
        // Size is the body scale relative to 0.15, and reach must grow with it. A scale of 0.45
        // gives a size of 3, so a hatchling reach of 2 must read 6, within 0.05.
        float size = _whelp.transform.localScale.y / 0.15f;
        c.Expect(Mathf.Abs(r - _r0 * size) < 0.05f, "grown reach " + r + " does not follow the body (" + _r0 + " x " + size + ")");
    }

    private static IEnumerator Levelled(TestPilot.Check c)
    {
        if (!c.Expect(_whelp != null, "no whelp")) yield break;
        ZDO zdo = _whelp.GetComponent<ZNetView>().GetZDO();
        // Writes the riding value and then checks against the level 5 numbers. The value is reset
        // to 0 at the end so that Fights and Back read the whelp without it.
        zdo.Set("MP_MountRide", 9060f);
        yield return new WaitForSeconds(2.5f);
        Read(c, "level5", out float h, out float d, out _);
        float die = ZNetScene.instance.GetPrefab(WildDragonBabies.PrefabOf(WildDragons.Kinds[0]))
            .GetComponent<Character>().m_health;
        float want = _h0 * DragonMightMath.Health(die, WildDragons.Kinds[0].Health, 1f, 5) / die;
        c.Put("level5_want", PilotKit.F(want));
        c.Expect(Mathf.Abs(h - want) < 2f, "level 5 health " + h + " is not " + want);
        // Expects 2 × 1.25 = 2.5 times the hatchling bite, so 30 must read 75.
        c.Expect(Mathf.Abs(d - _d0 * 2f * 1.25f) < 0.1f, "level 5 bite " + d + " is not a quarter over grown");
        zdo.Set("MP_MountRide", 0f);
        yield return new WaitForSeconds(2.5f);
    }

    // A greydwarf is spawned a few metres in front of the dragon, and the suite
    // reports whether it was brought down, how much health it lost and how long
    // that took. A fresh greydwarf is spawned on each call.
    private static IEnumerator Fight(TestPilot.Check c, string tag)
    {
        Vector3 from = _whelp.transform.position + _whelp.transform.forward * 9f;
        // Spawns the greydwarf 9 m ahead along the whelp's facing.
        GameObject foe = PilotKit.Spawn("Greydwarf", from);
        if (foe == null) { c.Put(tag + "_foe", "none"); yield break; }
        Character target = foe.GetComponent<Character>();
        float start = target.GetHealth();
        // Polls every 0.5 s for up to 25 s, and the null check covers the foe being destroyed
        // meanwhile.
        float until = Time.time + 25f;
        while (Time.time < until && target != null && !target.IsDead())
            yield return new WaitForSeconds(0.5f);
        bool dead = target == null || target.IsDead();
        c.Put(tag + "_foe_dead", dead);
        // A dead foe is reported as having lost all of its starting health.
        c.Put(tag + "_foe_lost", dead ? PilotKit.F(start) : PilotKit.F(start - target.GetHealth()));
        // Reports elapsed time as 25 minus the remaining time clamped at 0, so a timeout reads 25.
        // A death with 10 s left reads 15.
        c.Put(tag + "_seconds", PilotKit.F(25f - Mathf.Max(0f, until - Time.time)));
        // A destroyed Unity object compares equal to null, so removal is skipped once it is gone.
        if (foe != null) PilotKit.Remove(foe);
        yield return new WaitForSeconds(2f);
    }

    private static IEnumerator Fights(TestPilot.Check c)
    {
        if (!c.Expect(_whelp != null, "no whelp")) yield break;
        // Makes no pass or fail check and only logs both fights side by side. It leaves the
        // setting on, which Back then turns off.
        yield return PilotKit.ServerCfg("0 - Features", Key, false, () => !DragonMight.On, c);
        yield return new WaitForSeconds(2.5f);
        yield return Fight(c, "off");
        yield return PilotKit.ServerCfg("0 - Features", Key, true, () => DragonMight.On, c);
        yield return new WaitForSeconds(2.5f);
        yield return Fight(c, "on");
    }

    private static IEnumerator Back(TestPilot.Check c)
    {
        if (!c.Expect(_whelp != null, "no whelp")) yield break;
        yield return PilotKit.ServerCfg("0 - Features", Key, false, () => !DragonMight.On, c);
        yield return new WaitForSeconds(2.5f);
        Read(c, "off_again", out float h, out float d, out float r);
        // Uses the same tolerances as the grown-off check in Off.
        c.Expect(Mathf.Abs(h - _h0) < 1f && Mathf.Abs(d - _d0) < 0.01f && Mathf.Abs(r - _r0) < 0.01f,
            "the setting off did not put the whelp back");
    }
}
