/*
 * Registers a coroutine test suite that checks tame, raised and ridden baby dragons in a running
 * game world and takes screenshots of them. All runs five checks in a fixed order and then resets
 * the world. Ready switches the feature settings and clears the area. Looks spawns each dragon
 * kind at set growth values, measures skeleton drift and head pose, and saves images. Follows and
 * Off share Fight. Ridden saddles and rides a dragon. Every creature made through Spawn goes into
 * the static Cast list, which Clear empties between cases and at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

internal static class PilotWhelpLook
{
    /// <summary>
    /// Suite key, used both to register the suite and as the first argument of every Run call.
    /// </summary>
    private const string S = "whelplook";
    /// <summary>
    /// Name of the breath feature entry, shared by every breath toggle in this suite.
    /// </summary>
    private const string Key = "Tame dragon breath";
    /// <summary>
    /// Folder where Looks and Ridden write their screenshots; Looks creates it before the first
    /// shot.
    /// </summary>
    private const string ShotDir = "D:/CysaRa/renders/whelp-art-1115/shots";

    /// <summary>
    /// Shared by every step: Spawn adds each non-null creature here, and Clear removes and forgets
    /// them. A step that stops early leaves its creatures here until the next Clear.
    /// </summary>
    private static readonly List<GameObject> Cast = new List<GameObject>();

    internal static void Register()
    {
        // The cast turns the method group into the delegate type the dictionary stores. Assigning
        // through the indexer replaces any suite already registered under the same key.
        TestPilot.Suites[S] = (Func<TestPilot, IEnumerator>)All;
    }

    private static IEnumerator All(TestPilot t)
    {
        // Order matters: Ready turns breath off and riding on, Looks depends on Ready's god and
        // ghost mode, Follows turns breath on, and Ridden and Off turn it off again.
        yield return t.Run(S, "settings and a field", c => Ready(c), 150f);
        yield return t.Run(S, "every kind as hatchling and juvenile, and a frost whelp, close up from the front, idle and walking", c => Looks(c), 480f);
        yield return t.Run(S, "a raised Young dragon breathes at a hostile while it follows", c => Follows(c), 120f);
        yield return t.Run(S, "a ridden dragon breathes on the attack key and bites on the secondary", c => Ridden(c), 150f);
        yield return t.Run(S, "the setting off: no breath while following", c => Off(c), 90f);
        // After the last run, undo the world changes: remove creatures, restore grass, detach the
        // player and drop god and ghost mode.
        Clear();
        PilotWhelp162.Grassless(false);
        Player me = PilotKit.Me;
        if (me != null)
        {
            // Stop saddle control before detaching so the player is not left steering a removed
            // dragon.
            if (me.IsAttached())
            {
                me.StopDoodadControl();
                me.AttachStop();
            }
            me.SetGodMode(false);
            me.SetGhostMode(false);
        }
        if (EnvMan.instance != null)
        {
            EnvMan.instance.SetForceEnvironment("");
        }
        PilotDev5.Day();
        // Passing null as the check means these reset steps record no results.
        yield return PilotKit.ServerCfg("0 - Features", Key, false, () => !DragonBreath.On, null);
        yield return PilotKit.ServerCfg("0 - Features", "Dragon raising", false, () => !DragonRaise.On, null);
        yield return PilotKit.ServerCfg("0 - Features", "Dragon riding", false, () => !WildDragonRide.On, null);
    }

    private static void Clear()
    {
        foreach (GameObject go in Cast)
        {
            // PilotKit.Remove runs on every tracked object, including ones already destroyed
            // elsewhere.
            PilotKit.Remove(go);
        }
        // Emptying the list keeps a later Clear from removing the same objects twice.
        Cast.Clear();
    }

    private static GameObject Spawn(string prefab, Vector3 at)
    {
        GameObject go = PilotKit.Spawn(prefab, at, 1);
        if (go != null)
        {
            // Only objects that really spawned are tracked, so Clear never sees a null from a
            // failed spawn.
            Cast.Add(go);
        }
        return go;
    }

    private static Vector3 Ground(Vector3 v)
    {
        // Snaps the height to the solid ground under the point. If no ground is found, the point
        // comes back unchanged.
        if (ZoneSystem.instance.GetSolidHeight(v, out float height, 1000))
        {
            v.y = height;
        }
        return v;
    }

    private static IEnumerator Ready(TestPilot.Check c)
    {
        // Each call passes the value to write and a condition that should hold once it applies.
        // Raising and breath are off here and turned on only by the steps that need them.
        yield return PilotKit.ServerCfg("0 - Features", "Mounts", true, () => Mounts.Enabled, c);
        yield return PilotKit.ServerCfg("0 - Features", "Wild dragons", true, () => WildDragons.On, c);
        yield return PilotKit.ServerCfg("0 - Features", "Baby dragons", true, () => WildDragonBabies.On, c);
        yield return PilotKit.ServerCfg("0 - Features", "Dragon raising", false, () => !DragonRaise.On, c);
        yield return PilotKit.ServerCfg("0 - Features", "Dragon riding", true, () => WildDragonRide.On, c);
        yield return PilotKit.ServerCfg("0 - Features", Key, false, () => !DragonBreath.On, c);
        // Re-applies follow and mount behaviour after the settings change.
        WildDragons.Follow();
        Mounts.Apply();
        yield return PilotDev5.OnLand(c);
        Player p = PilotKit.Me;
        PilotKit.Heal(p);
        // God and ghost mode stay on through Looks. Fight and Ridden turn god mode off to measure
        // owner damage, then turn it back on.
        p.SetGodMode(true);
        p.SetGhostMode(true);
        PilotDev5.ClearAround(p.transform.position, 70f, p);
        // Three passes one second apart, so the stage is cleared again after each pause rather
        // than only once.
        for (int i = 0; i < 3; i++)
        {
            PilotDragonWire.ClearStage(p.transform.position, 50f);
            yield return new WaitForSeconds(1f);
        }
        c.Put("at", p.transform.position.ToString("F0"));
        // Records DragonBreath.On after the breath setting was switched off above.
        c.Put("breath_setting_default", DragonBreath.On);
    }

    // How far the bones sit off their bind pose, relative to the parent bone length,
    // and how far the jaw sits from the head as a share of the body height.
    internal static float BindDrift(GameObject go, out string worstBone, out float jaw)
    {
        // Defaults returned when no LOD0 skin or no head and jaw bones are found.
        worstBone = "";
        jaw = -1f;
        Transform visual = go != null ? go.transform.Find("Visual") : null;
        SkinnedMeshRenderer skin = null;
        if (visual != null)
        {
            // Inactive children count as well. If several LOD0 meshes exist, the last one found
            // wins.
            foreach (SkinnedMeshRenderer r in visual.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (r.sharedMesh != null && r.sharedMesh.name.EndsWith("LOD0"))
                {
                    skin = r;
                }
            }
        }
        if (skin == null)
        {
            // A negative result marks "not measured". Looks starts its running maximum at zero, so
            // this value never raises it.
            return -1f;
        }
        Transform[] bones = skin.bones;
        Matrix4x4[] binds = skin.sharedMesh.bindposes;
        // Maps each bone transform to its slot so a bone's parent can be found among the bind
        // poses. Bones whose parent is outside the skin's list are skipped below.
        Dictionary<Transform, int> index = new Dictionary<Transform, int>();
        for (int n = 0; n < bones.Length; n++)
        {
            if (bones[n] != null)
            {
                index[bones[n]] = n;
            }
        }
        // Only the x scale is read, so the bind lengths are scaled the same on every axis.
        float scale = Mathf.Abs(skin.transform.lossyScale.x);
        float worst = 0f;
        for (int o = 0; o < bones.Length && o < binds.Length; o++)
        {
            if (bones[o] == null || bones[o].parent == null || !index.TryGetValue(bones[o].parent, out int parent))
            {
                continue;
            }
            // Column 3 of an inverse bind pose is the bone's rest position in mesh space. The
            // distance from the parent's rest position, times the scale, gives the rest length.
            float bindLength = ((Vector3)binds[o].inverse.GetColumn(3) - (Vector3)binds[parent].inverse.GetColumn(3)).magnitude * scale;
            // Relative error, for example a rest length of 0.5 with a live distance of 0.55 gives
            // 0.1. The 0.01 floor keeps bones that sit on top of their parent from dividing by
            // zero.
            float off = Mathf.Abs(Vector3.Distance(bones[o].position, bones[parent].position) - bindLength) / Mathf.Max(bindLength, 0.01f);
            if (off > worst)
            {
                worst = off;
                worstBone = bones[o].name;
            }
        }
        Transform head = WildDragonPack.Find(visual, "Head");
        Transform jawBone = WildDragonPack.Find(visual, "Jaw02");
        Bounds box = PilotWhelp162.Box(go);
        if (head != null && jawBone != null)
        {
            // Head-to-jaw gap as a share of body height, for example 0.3 over a 1.5 tall box gives
            // 0.2.
            jaw = Vector3.Distance(head.position, jawBone.position) / Mathf.Max(0.01f, box.size.y);
        }
        return worst;
    }

    private static IEnumerator Looks(TestPilot.Check c)
    {
        Player me = PilotKit.Me;
        if (EnvMan.instance != null)
        {
            // Clear weather and a fixed time of day, so every screenshot gets the same light.
            EnvMan.instance.SetForceEnvironment("Clear");
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.42f;
        }
        // Grass off for clean shots; All turns it back on.
        PilotWhelp162.Grassless(true);
        Directory.CreateDirectory(ShotDir);
        Vector3 home = Ground(me.transform.position);
        Vector3 sun = PilotDragonWire.Sun();
        // Each kind gets a hatchling case at 0 and a juvenile case at 4500, and kind index 2 also
        // gets a whelp case at 2340. For example, three kinds make seven cases.
        List<(string Stage, int Kind, float Grown)> cases = new List<(string, int, float)>();
        for (int kind = 0; kind < WildDragons.Kinds.Length; kind++)
        {
            cases.Add(("hatchling", kind, 0f));
            if (kind == 2)
            {
                cases.Add(("whelp", kind, 2340f));
            }
            cases.Add(("juvenile", kind, 4500f));
        }
        float drift = 0f;
        foreach ((string stage, int kind, float grown) in cases)
        {
            // For example, "hatchling_" followed by the kind's key in lower case. This name
            // prefixes every result and file for the case.
            string name = stage + "_" + WildDragons.Kinds[kind].Key.ToLowerInvariant();
            // Only the current dragon stays on stage, so earlier cases do not crowd the frame.
            Clear();
            Vector3 at = Ground(home + sun * 6f);
            GameObject go = Spawn(WildDragonBabies.PrefabOf(WildDragons.Kinds[kind]), at);
            // Expect returns whether the check held, so a failed spawn skips the case but the loop
            // goes on.
            if (!c.Expect(go != null, name + " did not spawn"))
            {
                continue;
            }
            yield return new WaitForSeconds(2f);
            Tameable.TameAllInArea(go.transform.position, 2f);
            PilotWhelp162.Wake(go);
            MonsterAI ai = go.GetComponent<MonsterAI>();
            if (ai != null)
            {
                // With the AI off, the dragon stays where it was turned for the idle shots.
                ai.enabled = false;
            }
            // The growth value is written after spawning, and the five-second wait gives the body
            // time to react before measuring.
            go.GetComponent<ZNetView>().GetZDO().Set(WildDragonBabies.GrownHash, grown);
            PilotDragonWire.Turn(go, sun);
            yield return new WaitForSeconds(5f);
            WhelpBody whelp = go.GetComponent<WhelpBody>();
            Bounds box = PilotWhelp162.Box(go);
            // The largest box side scales the camera numbers below. For example, a size of 2 gives
            // 4.6 and 0.5 for the idle shot.
            float size = Mathf.Max(box.size.y, Mathf.Max(box.size.x, box.size.z));
            float bone = BindDrift(go, out string worstBone, out float jaw);
            // The worst drift over all cases, idle and walking, feeds the single check at the end.
            drift = Mathf.Max(drift, bone);
            c.Put(name + "_body", whelp != null ? WhelpBodies.NameOf(whelp.Current) + " phase " + whelp.Phase.ToString() : "none");
            c.Put(name + "_box", box.size.ToString("F2"));
            c.Put(name + "_bone_drift_idle", PilotKit.F(bone) + " worst " + worstBone + ", jaw at " + PilotKit.F(jaw) + " of the height");
            Pose(c, name + "_idle", whelp);
            yield return PilotSoak.Vista("whelplook_" + name + "_idle", Vector3.zero, 35f, size * 2.3f, size * 0.25f, c, go.transform, box.size.y * 0.5f, ShotDir + "/" + name + "_idle.png");
            yield return PilotSoak.Vista("whelplook_" + name + "_idle_side", Vector3.zero, 95f, size * 2.3f, size * 0.2f, c, go.transform, box.size.y * 0.5f, ShotDir + "/" + name + "_idle_side.png");
            // Walker makes the dragon walk in a slow circle for the walking measurements, and it
            // is destroyed once the walk shot is taken.
            Walker walk = go.AddComponent<Walker>();
            walk.Body = go.GetComponent<Character>();
            yield return new WaitForSeconds(2.5f);
            bone = BindDrift(go, out worstBone, out jaw);
            drift = Mathf.Max(drift, bone);
            c.Put(name + "_bone_drift_walk", PilotKit.F(bone) + " worst " + worstBone + ", jaw at " + PilotKit.F(jaw));
            c.Put(name + "_walk_speed", PilotKit.F(walk.Body.GetVelocity().magnitude));
            Pose(c, name + "_walk", whelp);
            yield return PilotSoak.Vista("whelplook_" + name + "_walk", Vector3.zero, 25f, size * 2.6f, size * 0.3f, c, go.transform, box.size.y * 0.5f, ShotDir + "/" + name + "_walk.png");
            UnityEngine.Object.Destroy(walk);
        }
        Clear();
        c.Put("worst_bone_drift", PilotKit.F(drift));
        // 0.1 means a bone sits 10% off its rest length relative to its parent.
        c.Expect(drift < 0.1f, "the whelp bones sit " + drift.ToString() + " off their bind pose, the mesh balloons");
    }

    private static void Pose(TestPilot.Check c, string name, WhelpBody whelp)
    {
        // Pose is checked only while the body's Current value is 0.
        if (whelp == null || whelp.Current != 0)
        {
            return;
        }
        c.Put(name + "_lean", "animated " + PilotKit.F(whelp.LeanSeen) + ", shown " + PilotKit.F(whelp.LeanNow) + " (rest " + PilotKit.F(12f) + ")");
        c.Put(name + "_face", "animated " + PilotKit.F(whelp.FaceSeen) + ", shown " + PilotKit.F(whelp.FaceNow) + " (rest " + PilotKit.F(10f) + ")");
        // Allowed bands around the rest values: a face angle of 22 passes, since it is 12 from 10,
        // while 26 fails.
        c.Expect(Mathf.Abs(whelp.FaceNow - 10f) < 15f, name + " looks " + PilotKit.F(whelp.FaceNow) + " degrees off level, not forward");
        c.Expect(Mathf.Abs(whelp.LeanNow - 12f) < 20f, name + " leans " + PilotKit.F(whelp.LeanNow) + " degrees, not sitting up");
    }

    // A tame dragon follows the player while a greydwarf and a tame boar stand ahead.
    private static IEnumerator Fight(TestPilot.Check c, string tag, bool raised, bool wantBreath)
    {
        Player me = PilotKit.Me;
        // God mode off so any health the owner loses can be measured. Ghost mode stays on.
        me.SetGodMode(false);
        me.SetGhostMode(true);
        PilotKit.Heal(me);
        Clear();
        Vector3 at = Ground(me.transform.position);
        // Flattened forward direction. The cross product with up gives the player's right on the
        // ground plane.
        Vector3 ahead = me.transform.forward;
        ahead.y = 0f;
        ahead.Normalize();
        Vector3 right = Vector3.Cross(Vector3.up, ahead);
        // Dragon three metres behind and two to the right. The boar goes at seven ahead, and the
        // greydwarf eight ahead in line.
        GameObject dragon = Spawn(WildDragonBabies.PrefabOf(WildDragons.Kinds[0]), Ground(at - ahead * 3f + right * 2f));
        if (!c.Expect(dragon != null, "no dragon"))
        {
            yield break;
        }
        yield return new WaitForSeconds(2f);
        Tameable.TameAllInArea(dragon.transform.position, 2f);
        ZDO zdo = dragon.GetComponent<ZNetView>().GetZDO();
        // Raised dragons get the raise timer 30 seconds into stage 3 and full bond. Others are set
        // to full growth instead.
        if (raised)
        {
            zdo.Set(DragonRaise.RaiseHash, DragonRaiseMath.StageStart(3, DragonRaise.DayLength) + 30f);
            zdo.Set(DragonRaise.BondHash, 100f);
        }
        else
        {
            zdo.Set(WildDragonBabies.GrownHash, WildDragonBabies.GrowTime);
        }
        PilotWhelp162.Wake(dragon);
        MonsterAI ai = dragon.GetComponent<MonsterAI>();
        // Follow mode: the breath must fire while following, not while sent to attack.
        ai.SetFollowTarget(me.gameObject);
        yield return new WaitForSeconds(4f);
        Character body = dragon.GetComponent<Character>();
        DragonBreath breath = dragon.GetComponent<DragonBreath>();
        c.Put(tag + "_stage", raised ? DragonRaise.StageOf(zdo).ToString() : WildDragonBabies.StageOf(zdo.GetFloat(WildDragonBabies.GrownHash, 0f)).ToString());
        c.Put(tag + "_power", breath != null ? PilotKit.F(breath.Power()) : "no part");
        c.Put(tag + "_range", breath != null ? PilotKit.F(breath.Range()) : "no part");
        c.Put(tag + "_scale", PilotKit.F(dragon.transform.localScale.y));
        GameObject boar = Spawn("Boar", Ground(at + ahead * 7f + right * 1.5f));
        yield return new WaitForSeconds(1f);
        if (boar != null)
        {
            // A small taming radius reaches only the boar, which sits far from the dragon.
            Tameable.TameAllInArea(boar.transform.position, 0.5f);
        }
        GameObject grey = Spawn("Greydwarf", Ground(at + ahead * 8f));
        if (!c.Expect(grey != null, "no greydwarf"))
        {
            yield break;
        }
        Character foe = grey.GetComponent<Character>();
        Character tameBoar = boar != null ? boar.GetComponent<Character>() : null;
        // Baselines, so later losses count only what happens in this fight.
        float foeStart = foe.GetHealth();
        float ownerDown = me.GetMaxHealth() - me.GetHealth();
        float boarStart = tameBoar != null ? tameBoar.GetHealth() : 0f;
        int breathsBefore = breath != null ? breath.Breaths : 0;
        // The fight lasts at most 25 seconds, polled every quarter second.
        float until = Time.time + 25f;
        bool hurt = false;
        while (Time.time < until && foe != null && !foe.IsDead())
        {
            // When the AI has no target, HarmonyLib's Traverse writes the private target field and
            // calls the private SetAlerted method, pointing the dragon at the greydwarf.
            if (ai.GetTargetCreature() == null && foe != null)
            {
                Traverse.Create(ai).Field("m_targetCreature").SetValue(foe);
                Traverse.Create(ai).Method("SetAlerted", new Type[] { typeof(bool) }).GetValue(new object[] { true });
            }
            // Sticky, so damage seen at any poll still counts if the foe later heals or despawns.
            hurt |= foe.GetHealth() < foeStart;
            // A new breath after at least five seconds gets three more seconds for its damage to
            // land, and then the loop ends.
            if (breath != null && breath.Breaths > breathsBefore && Time.time > until - 20f)
            {
                yield return new WaitForSeconds(3f);
                break;
            }
            yield return new WaitForSeconds(0.25f);
        }
        int breaths = breath != null ? breath.Breaths - breathsBefore : 0;
        bool foeGone = foe == null || foe.IsDead();
        c.Put(tag + "_breaths", breaths);
        c.Put(tag + "_last_power", breath != null ? PilotKit.F(breath.LastPower) : "-");
        c.Put(tag + "_foe_lost", foeGone ? "all" : PilotKit.F(foeStart - foe.GetHealth()));
        float ownerLost = me.GetMaxHealth() - me.GetHealth() - ownerDown;
        c.Put(tag + "_owner_lost", PilotKit.F(ownerLost) + " of " + PilotKit.F(me.GetMaxHealth()));
        c.Put(tag + "_tame_boar_lost", tameBoar != null ? PilotKit.F(boarStart - tameBoar.GetHealth()) : "no boar");
        Humanoid armed = body as Humanoid;
        c.Put(tag + "_dragon_weapon", (object)armed != null && armed.GetCurrentWeapon() != null ? armed.GetCurrentWeapon().m_dropPrefab?.name : "none");
        if (wantBreath)
        {
            c.Expect(breaths > 0, "the following dragon never breathed at the greydwarf");
            // Passes if the foe is gone, was seen hurt at any poll, or has less health now.
            c.Expect(foeGone | hurt || foe.GetHealth() < foeStart, "the breath did not hurt the greydwarf");
        }
        else
        {
            c.Expect(breaths == 0, "the dragon breathed with the setting off");
        }
        // 0.01 tolerance: neither the owner nor the tame boar may lose health from the breath.
        c.Expect(ownerLost <= 0.01f, "the owner lost health near the breath");
        c.Expect(tameBoar == null || tameBoar.GetHealth() >= boarStart - 0.01f, "the tame boar lost health near the breath");
        // Restores god mode, which the start of Fight turned off.
        me.SetGodMode(true);
    }

    private static IEnumerator Follows(TestPilot.Check c)
    {
        yield return PilotKit.ServerCfg("0 - Features", Key, true, () => DragonBreath.On, c);
        yield return PilotKit.ServerCfg("0 - Features", "Dragon raising", true, () => DragonRaise.On, c);
        // A raised dragon, with breath wanted.
        yield return Fight(c, "young", true, true);
        // Raising goes back off so Ridden and Off use the growth value instead.
        yield return PilotKit.ServerCfg("0 - Features", "Dragon raising", false, () => !DragonRaise.On, c);
        Clear();
    }

    private static IEnumerator Off(TestPilot.Check c)
    {
        yield return PilotKit.ServerCfg("0 - Features", Key, false, () => !DragonBreath.On, c);
        // A grown, not raised, dragon with the setting off must not breathe at all.
        yield return Fight(c, "off", false, false);
        Clear();
    }

    private static void Hover(Player p, GameObject go)
    {
        // Setting the private hover field makes UseItem and Interact act on this object as if the
        // player were looking at it.
        Traverse.Create(p).Field("m_hovering").SetValue(go);
    }

    // The player saddles and rides a grown dragon, breathes at a greydwarf ahead, then bites.
    private static IEnumerator Ridden(TestPilot.Check c)
    {
        // Turns the breath setting off, as Ready and Off do.
        yield return PilotKit.ServerCfg("0 - Features", Key, false, () => !DragonBreath.On, c);
        Player me = PilotKit.Me;
        me.SetGodMode(false);
        me.SetGhostMode(true);
        PilotKit.Heal(me);
        Clear();
        Vector3 at = Ground(me.transform.position);
        GameObject dragon = Spawn(WildDragonBabies.PrefabOf(WildDragons.Kinds[0]), at + me.transform.forward * 10f);
        if (!c.Expect(dragon != null, "no dragon"))
        {
            yield break;
        }
        yield return new WaitForSeconds(2f);
        Tameable.TameAllInArea(dragon.transform.position, 2f);
        dragon.GetComponent<ZNetView>().GetZDO().Set(WildDragonBabies.GrownHash, WildDragonBabies.GrowTime);
        yield return new WaitForSeconds(4f);
        Character body = dragon.GetComponent<Character>();
        // Stand one metre past the dragon's radius on its right, 0.2 up so the teleport lands
        // above ground, facing the dragon.
        float reach = body.GetRadius() + 1f;
        Vector3 stand = Ground(dragon.transform.position + dragon.transform.right * reach) + Vector3.up * 0.2f;
        me.TeleportTo(stand, Quaternion.LookRotation(dragon.transform.position - stand), false);
        yield return new WaitForSeconds(1.5f);
        PilotKit.ClearBag();
        // An empty bag makes the saddle the only item, so UseItem acts on it alone.
        ItemDrop.ItemData saddleItem = PilotKit.Give("MP_SaddleDragon", 1, 1);
        Hover(me, dragon);
        me.UseItem(me.GetInventory(), saddleItem, false);
        yield return new WaitForSeconds(2f);
        Tameable tameable = dragon.GetComponent<Tameable>();
        Sadle saddle = tameable.m_saddle;
        if (!c.Expect(saddle != null, "the saddle did not go on"))
        {
            yield break;
        }
        // Ghost mode is off only while mounting and back on right after.
        me.SetGhostMode(false);
        Hover(me, saddle.gameObject);
        // Interact is private, so it is called through Traverse with the argument types spelled
        // out.
        Traverse.Create(me).Method("Interact", new Type[] { typeof(GameObject), typeof(bool), typeof(bool) }).GetValue(new object[] { saddle.gameObject, false, false });
        yield return new WaitForSeconds(2.5f);
        if (!me.IsAttached())
        {
            // Fallback if interacting did not seat the player. The reason string is recorded.
            Mounts.TryRide(me, tameable, out string said);
            c.Put("ride_said", said ?? "");
            yield return new WaitForSeconds(2.5f);
        }
        me.SetGhostMode(true);
        c.Put("riding_on", WildDragonRide.On);
        c.Put("fight_from_saddle", MountsFight.Allowed != null && MountsFight.Allowed.Value);
        c.Put("reach_to_seat", PilotKit.F(Vector3.Distance(me.transform.position, saddle.m_attachPoint.position)) + " of " + PilotKit.F(saddle.m_maxUseRange) + " m");
        // Seated only if the player is attached and the controller is this saddle.
        bool seated = me.IsAttached() && (me.GetDoodadController() as Sadle) == saddle;
        if (!c.Expect(seated, "could not get on the dragon"))
        {
            yield break;
        }
        DragonBreath breath = dragon.GetComponent<DragonBreath>();
        Vector3 ahead = dragon.transform.forward;
        ahead.y = 0f;
        ahead.Normalize();
        Vector3 mouth = breath.Mouth();
        // The greydwarf goes eight metres ahead of the mouth, at the dragon's height, snapped to
        // ground.
        GameObject grey = Spawn("Greydwarf", Ground(new Vector3(mouth.x, dragon.transform.position.y, mouth.z) + ahead * 8f));
        MonsterAI greyAI = grey != null ? grey.GetComponent<MonsterAI>() : null;
        if (greyAI != null)
        {
            // Both AIs are off so neither creature moves and the hit depends only on the rider's
            // aim.
            greyAI.enabled = false;
        }
        MonsterAI ai = dragon.GetComponent<MonsterAI>();
        if (ai != null)
        {
            ai.enabled = false;
        }
        yield return new WaitForSeconds(1.5f);
        Character foe = grey != null ? grey.GetComponent<Character>() : null;
        if (!c.Expect(foe != null && breath != null, "no greydwarf or no breath part"))
        {
            yield break;
        }
        float foeStart = foe.GetHealth();
        float ownerDown = me.GetMaxHealth() - me.GetHealth();
        float staminaStart = saddle.GetStamina();
        int riddenBefore = breath.RiddenBreaths;
        Vector3 look = (foe.GetCenterPoint() - me.GetEyePoint()).normalized;
        // A marker value. Reading RiderWhy after each press shows whether the breath code saw the
        // press.
        DragonBreath.RiderWhy = "never asked";
        for (int press = 0; press < 2; press++)
        {
            me.SetLookDir(look, 0f);
            // The second argument is the attack press, held for two frames. The fourth, used
            // later, is the secondary attack.
            me.SetControls(Vector3.zero, true, false, false, false, false, false, false, false, false, false, false);
            c.Put("ridden_why_press_" + press.ToString(), DragonBreath.RiderWhy);
            yield return null;
        }
        bool shot = false;
        // Four seconds of keeping the aim, with one screenshot taken once t reaches 0.7.
        for (float t = 0f; t < 4f; t += 0.1f)
        {
            me.SetLookDir(look, 0f);
            yield return new WaitForSeconds(0.1f);
            if (!shot && t >= 0.7f)
            {
                shot = true;
                c.Put("ridden_in_attack_at_shot", body.InAttack());
                yield return PilotSoak.Vista("whelplook_ridden_breath", Vector3.zero, 90f, 20f, 4f, c, dragon.transform, 2f, ShotDir + "/ridden_breath.png");
            }
        }
        c.Put("ridden_foe_gap", foe != null ? PilotKit.F(Vector3.Distance(foe.transform.position, dragon.transform.position)) + " m from the dragon, " + PilotKit.F(Vector3.Distance(foe.transform.position, breath.Mouth())) + " m from the mouth" : "gone");
        ItemDrop.ItemData weapon = breath.Item(new string[] { "_Breath", "_Gust" });
        c.Put("ridden_breath_weapon", weapon?.m_shared?.m_attack != null ? weapon.m_dropPrefab.name + ", " + weapon.m_shared.m_attack.m_attackType.ToString() + ", range " + PilotKit.F(weapon.m_shared.m_attack.m_attackRange) + ", height " + PilotKit.F(weapon.m_shared.m_attack.m_attackHeight) + ", joint " + weapon.m_shared.m_attack.m_attackOriginJoint + ", facing " + weapon.m_shared.m_attack.m_useCharacterFacing.ToString() : "none");
        if (ai != null)
        {
            ai.enabled = true;
        }
        // Counted from the baseline. Exactly one breath per press is expected.
        int breaths = breath.RiddenBreaths - riddenBefore;
        float stamina = saddle.GetStamina();
        c.Put("ridden_breaths", breaths);
        c.Put("ridden_why", DragonBreath.RiderWhy);
        c.Put("ridden_stamina", PilotKit.F(staminaStart) + " to " + PilotKit.F(stamina));
        c.Put("ridden_foe_lost", foe == null || foe.IsDead() ? "all" : PilotKit.F(foeStart - foe.GetHealth()));
        c.Put("ridden_power", PilotKit.F(breath.LastPower) + ", range " + PilotKit.F(breath.LastRange));
        c.Expect(breaths == 1, "the attack key gave " + breaths.ToString() + " breaths, not one");
        // The breath must cost the saddle at least 9 stamina.
        c.Expect(staminaStart - stamina >= 9f, "the breath took no saddle stamina");
        c.Expect(foe == null || foe.IsDead() || foe.GetHealth() < foeStart, "the ridden breath did not hurt the greydwarf");
        me.SetLookDir(look, 0f);
        // Pressing attack again, with the count still one after three seconds, shows the cooldown
        // holds.
        me.SetControls(Vector3.zero, true, false, false, false, false, false, false, false, false, false, false);
        yield return new WaitForSeconds(3f);
        c.Put("ridden_breaths_in_cooldown", breath.RiddenBreaths - riddenBefore);
        c.Expect(breath.RiddenBreaths - riddenBefore == 1, "a second breath came before the cooldown");
        int bitesBefore = breath.Bites;
        // The secondary attack must give exactly one bite.
        me.SetControls(Vector3.zero, false, false, true, false, false, false, false, false, false, false, false);
        yield return new WaitForSeconds(2.5f);
        c.Put("ridden_bites", breath.Bites - bitesBefore);
        c.Put("ridden_bite_why", DragonBreath.RiderWhy);
        c.Expect(breath.Bites - bitesBefore == 1, "the secondary attack did not bite");
        c.Put("ridden_owner_lost", PilotKit.F(me.GetMaxHealth() - me.GetHealth() - ownerDown));
        c.Expect(me.GetMaxHealth() - me.GetHealth() - ownerDown <= 0.01f, "the rider lost health from the breath");
        yield return PilotSoak.Vista("whelplook_ridden", Vector3.zero, 150f, 14f, 4f, c, dragon.transform, 1.5f, null);
        // Dismount before restoring god mode and removing the dragon.
        me.StopDoodadControl();
        me.AttachStop();
        yield return new WaitForSeconds(1f);
        me.SetGodMode(true);
        Clear();
    }

    // Walks a creature forward in a slow circle.
    private sealed class Walker : MonoBehaviour
    {
        /// <summary>
        /// Must be set after AddComponent. While it is null, Update does nothing.
        /// </summary>
        internal Character Body;
        /// <summary>
        /// Degrees per second. At 25, a full circle takes 14.4 seconds.
        /// </summary>
        internal float Turn = 25f;

        private void Update()
        {
            if (Body == null)
            {
                return;
            }
            // Each frame the current facing turns by Turn times the frame time about the up axis,
            // then goes flat, so move and look stay level.
            Vector3 dir = Quaternion.Euler(0f, Turn * Time.deltaTime, 0f) * Body.transform.forward;
            dir.y = 0f;
            Body.SetWalk(true);
            Body.SetMoveDir(dir.normalized);
            Body.SetLookDir(dir.normalized, 0f);
        }
    }
}
