/*
 * Registers two coroutine test suites with TestPilot. One checks the baby dragon bodies: bundle
 * contents, LODs, walk and attack animations, raised and quick growth, the adult body swap and
 * pool choice, saddled riding, and the stronger-dragon stats. The other stages dragons on flat
 * ground and renders still pictures to disk. Each step runs through t.Run with its own time limit,
 * and the order matters: Ready switches the features and Field stores the stage position in
 * PilotPackDragons._field, which later steps read. The check steps share one creature in _whelp,
 * and Adult inspects the dragon that Raised left behind. The shot steps track their creatures in
 * Cast, and Grassless keeps the renderers it hid in Grass.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Static holder for both suites; every member is static, so state such as _whelp, Cast and Grass
/// lasts across steps and across suite runs.
/// </summary>
internal static class PilotWhelp162
{
    /// <summary>
    /// Suite key for the full check run; All also passes it as the suite name to each of its t.Run
    /// calls.
    /// </summary>
    private const string S = "whelp162";

    /// <summary>
    /// The single creature the check steps work on. Spawned replaces it, Adult reads the one Raised
    /// left, and PoolRide removes it and sets it to null at its end.
    /// </summary>
    private static GameObject _whelp;

    /// <summary>
    /// Suite key for the picture run; Hype passes it to each of its t.Run calls.
    /// </summary>
    private const string H = "whelp162hype";
    /// <summary>
    /// Folder for the pictures Snap writes; Snap creates it before each write, so it need not exist
    /// beforehand.
    /// </summary>
    private const string HypeDir = "D:/CysaRa/renders/whelp-162/hype";

    /// <summary>
    /// Folder for the side and top saddle pictures PoolRide writes; PoolRide creates it before the
    /// first picture.
    /// </summary>
    private const string SaddleDir = "D:/CysaRa/renders/whelp-162/saddles";

    /// <summary>
    /// Must run before TestPilot can find either suite. Index assignment replaces any suite already
    /// stored under the same key instead of throwing.
    /// </summary>
    internal static void Register()
    {
        TestPilot.Suites[S] = All;
        TestPilot.Suites[H] = Hype;
    }

    /// <summary>
    /// Picture suite: reuses the Ready and Field steps, then runs Shots. Afterwards it removes
    /// whatever is still in Cast, restores the grass, releases the forced environment, turns god
    /// and ghost mode off and sets day.
    /// </summary>
    private static IEnumerator Hype(TestPilot t)
    {
        // Ready and Field come first because Shots reads PilotPackDragons._field, which Field
        // sets.
        yield return t.Run(H, "settings", Ready, 60f);
        yield return t.Run(H, "a stage on land", Field, 150f);
        yield return t.Run(H, "hype shots", Shots, 240f);
        // Teardown for anything Shots left behind, for example if a step ended before its own
        // Clear call.
        foreach (GameObject m in Cast) PilotKit.Remove(m);
        Cast.Clear();
        Grassless(false);
        if (EnvMan.instance != null) EnvMan.instance.SetForceEnvironment("");
        Player me = PilotKit.Me;
        if (me != null) { me.SetGodMode(false); me.SetGhostMode(false); }
        PilotDev5.Day();
    }

    // A tamed, held whelp for the shots, grown as far as asked.
    private static GameObject Hatch(WildDragonKind kind, Vector3 at, Vector3 face, float grown)
    {
        // When the spawn fails the method returns null. Shots ignores the return value, so a
        // missing creature only leaves a gap in the picture.
        GameObject go = PilotPackDragons.Spawn(WildDragonBabies.PrefabOf(kind), at);
        if (go == null) return null;
        // Added to Cast at once, so Clear and the Hype teardown remove it even if a later step
        // here does not finish.
        Cast.Add(go);
        // The tame radius is only 1 m around the creature. Shots spaces its dragons wider than
        // that, for example 4 and 9 m apart in the growth line, so each call tames just its own
        // dragon.
        Tameable.TameAllInArea(go.transform.position, 1f);
        Wake(go);
        MonsterAI ai = go.GetComponent<MonsterAI>();
        // With the AI off the creature stays where it was placed and facing the way it was turned.
        if (ai != null) ai.enabled = false;
        // The growth age goes into the creature's ZDO. Shots passes 0 for a hatchling and
        // WildDragonBabies.GrowTime for a grown dragon.
        go.GetComponent<ZNetView>().GetZDO().Set(WildDragonBabies.GrownHash, grown);
        PilotDragonWire.Turn(go, face);
        return go;
    }

    /// <summary>
    /// Run just before each picture: every creature in Cast is woken, its sleeping animation flag
    /// is cleared, its movement is stopped, and it is made to look and turn toward the given
    /// direction. Destroyed entries compare equal to null and are skipped.
    /// </summary>
    private static void Pose(Vector3 face)
    {
        foreach (GameObject go in Cast)
        {
            if (go == null) continue;
            Wake(go);
            ZSyncAnimation sync = go.GetComponent<ZSyncAnimation>();
            if (sync != null) sync.SetBool("sleeping", false);
            Character ch = go.GetComponent<Character>();
            if (ch != null)
            {
                ch.SetMoveDir(Vector3.zero);
                ch.SetLookDir(face, 0f);
            }
            PilotDragonWire.Turn(go, face);
        }
    }

    // The flattest dry ground in three rings around the spot, 5 by 5 samples 9 metres apart.
    private static Vector3 Flat(Vector3 near)
    {
        // If every candidate is wet, best keeps the starting spot.
        Vector3 best = near;
        float flattest = float.MaxValue;
        // Ring 0 is the spot itself, ring 1 lies 30 m out and ring 2 lies 60 m out. Each ring has
        // 12 bearings 30 degrees apart; for example ring 1, step 3 turns forward by 90 degrees and
        // gives near + (30, 0, 0).
        for (int ring = 0; ring < 3; ring++)
        {
            for (int step = 0; step < 12; step++)
            {
                // On ring 0 the bearing has no effect, so steps 1 to 11 re-test the centre. They
                // give the same span, and the strict less-than test below never picks them over
                // step 0.
                Vector3 spot = ring == 0 && step > 0
                    ? near
                    : near + Quaternion.Euler(0f, step * 30f, 0f) * Vector3.forward * (ring * 30f);
                float lo = float.MaxValue;
                float hi = float.MinValue;
                bool wet = false;
                for (int x = -2; x <= 2; x++)
                {
                    for (int z = -2; z <= 2; z++)
                    {
                        // A 5 by 5 grid from -18 to +18 m on each axis around the candidate, so
                        // each patch covers 36 m by 36 m.
                        Vector3 probe = spot + new Vector3(x * 9f, 0f, z * 9f);
                        // A probe where no solid ground is found adds nothing to the span or to
                        // the wet test.
                        if (ZoneSystem.instance.GetSolidHeight(probe, out float h, 1000))
                        {
                            lo = Mathf.Min(lo, h);
                            hi = Mathf.Max(hi, h);
                            // A single probe below 30.5 m marks the whole patch wet.
                            wet |= h < 30.5f;
                        }
                    }
                }
                // A wet patch gets the largest float, which can never beat the starting flattest
                // under the strict comparison, so wet patches are never chosen.
                float span = wet ? float.MaxValue : hi - lo;
                if (span < flattest)
                {
                    flattest = span;
                    best = spot;
                }
            }
        }
        return best;
    }

    /// <summary>
    /// Gives the player four gear items and equips each one that was actually handed out; a null
    /// from Give is skipped.
    /// </summary>
    private static void Dress(Player p)
    {
        foreach (string name in new string[] { "HelmetBronze", "ArmorBronzeChest", "ArmorBronzeLegs", "CapeDeerHide" })
        {
            ItemDrop.ItemData item = PilotKit.Give(name, 1, 1);
            if (item != null) p.EquipItem(item, false);
        }
    }

    /// <summary>
    /// Removes every spawned shot creature and empties the list, so the next section starts on a
    /// clear stage.
    /// </summary>
    private static void Clear()
    {
        foreach (GameObject go in Cast) PilotKit.Remove(go);
        Cast.Clear();
    }

    private static IEnumerator Snap(TestPilot.Check c, string name, Vector3 focus, Vector3 from)
    {
        // Lifts the camera to at least 1.1 m above the ground, or above 30 m where the ground lies
        // lower. When no ground is found the height is left as given.
        if (ZoneSystem.instance.GetSolidHeight(from, out float ground, 1000))
            from.y = Mathf.Max(from.y, Mathf.Max(ground, 30f) + 1.1f);
        // Restoring before hiding puts back what was hidden earlier and then hides all clutter
        // that is enabled now, including clutter that has appeared since the last hide.
        Grassless(false);
        Grassless(true);
        // Vista takes a bearing, a flat distance and a height, so the camera offset is split into
        // a horizontal part and its vertical lift.
        Vector3 back = from - focus;
        float lift = back.y;
        back.y = 0f;
        // Atan2(x, z) gives the yaw measured from +z toward +x. For example an offset of (3, y, 3)
        // gives 45 degrees and a flat distance of about 4.24 m.
        float bearing = Mathf.Atan2(back.x, back.z) * Mathf.Rad2Deg;
        Directory.CreateDirectory(HypeDir);
        yield return PilotSoak.Vista("whelp162hype_" + name, focus, bearing, back.magnitude, lift, c, null, 0f,
            HypeDir + "/" + name + ".png");
    }

    /// <summary>
    /// Sets up a clear sky at a fixed time of day and hidden grass, finds flat ground near the
    /// stored field and clears it. It then stages five groups, and for each one it spawns, waits
    /// for the creatures to settle, poses them, takes a picture and clears the stage.
    /// </summary>
    private static IEnumerator Shots(TestPilot.Check c)
    {
        Player p = PilotKit.Me;
        if (EnvMan.instance != null)
        {
            // Forcing the environment and the debug time keeps the weather and light the same for
            // every picture.
            EnvMan.instance.SetForceEnvironment("Clear");
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.4f;
        }
        Grassless(true);
        Dress(p);
        // Flat searches up to 60 m around the field Field stored, so the stage can move away from
        // where the player first stood.
        Vector3 field = Flat(PilotPackDragons._field);
        p.transform.position = field + Vector3.up * 0.5f;
        // The wait gives the new area time to load before anything is cleared or probed there.
        yield return new WaitForSeconds(2f);
        PilotDev5.ClearAround(field, 70f, p);
        PilotDragonWire.ClearStage(field, 60f);
        yield return new WaitForSeconds(1f);
        c.Put("flat_field", field.ToString("F0"));

        // side is the horizontal direction across the sun line. Every layout below is built from
        // these two directions, so the pictures follow the light.
        Vector3 sun = PilotDragonWire.Sun();
        Vector3 side = Vector3.Cross(Vector3.up, sun).normalized;

        // the hatchling beside the player
        Vector3 spot = Grounded(field + sun * 4f);
        // The first kind at growth age 0, placed 4 m sunward of the field.
        Hatch(WildDragons.Kinds[0], spot, sun, 0f);
        yield return new WaitForSeconds(4f);
        Vector3 stand = Grounded(spot + side * 1.3f);
        p.transform.position = stand;
        p.transform.rotation = Quaternion.LookRotation(sun);
        // The camera aims 0.75 m up and 0.6 m to the side of the hatchling, and looks back at it
        // from 3.6 m further along the sun direction.
        Vector3 eye = spot + Vector3.up * 0.75f + side * 0.6f;
        Pose(sun);
        yield return new WaitForSeconds(0.6f);
        yield return Snap(c, "01_hatchling_with_player", eye, eye + sun * 3.6f + side * 0.6f + Vector3.up * 0.05f);
        Clear();

        // hatchling, juvenile and grown side by side
        p.transform.position = Grounded(field - sun * 8f);
        yield return new WaitForSeconds(1f);
        // Age 0, an age of 4680 and GrowTime stand for the hatchling, juvenile and grown dragon.
        // The offsets -4, 0 and 9 leave the widest gap next to the largest body.
        float[] ages = { 0f, 4680f, WildDragonBabies.GrowTime };
        float[] offsets = { -4f, 0f, 9f };
        for (int i = 0; i < 3; i++)
            Hatch(WildDragons.Kinds[3], Grounded(field + sun * 8f + side * offsets[i]), sun, ages[i]);
        yield return new WaitForSeconds(6f);
        // Aim point at 3 m across, about the middle of the -4 to 9 m spread, raised 1.6 m above
        // the ground.
        Vector3 mid = field + sun * 8f + side * 3f;
        mid = Grounded(mid) + Vector3.up * 1.6f;
        Pose(sun);
        yield return new WaitForSeconds(0.6f);
        yield return Snap(c, "02_growth_line", mid + Vector3.up * 2f, mid + sun * 24f + side * -4f + Vector3.up * 0.6f);
        Clear();
        yield return new WaitForSeconds(1f);

        // every colour in an arc
        for (int i = 0; i < WildDragons.Kinds.Length; i++)
        {
            // With six kinds, (i - 2.5) * 0.32 gives angles from -0.8 to +0.8 radians, spread
            // evenly around 0.
            float angle = (i - 2.5f) * 0.32f;
            // Each dragon lies on a circle of radius 3.2 m centred at field + sun * 8.2. Angle 0
            // gives the point field + sun * 5, and the other angles bend the line into an arc
            // around that point.
            Vector3 at = field + sun * 5f + Quaternion.Euler(0f, angle * Mathf.Rad2Deg, 0f) * -sun * 3.2f + sun * 3.2f;
            Hatch(WildDragons.Kinds[i], Grounded(at), sun, 900f);
        }
        yield return new WaitForSeconds(5f);
        Vector3 ring = Grounded(field + sun * 5f) + Vector3.up * 0.7f;
        Pose(sun);
        yield return new WaitForSeconds(0.6f);
        yield return Snap(c, "03_six_colours", ring, ring + sun * 6.5f + Vector3.up * 0.25f);
        Clear();
        yield return new WaitForSeconds(1f);

        // one grown dragon on every pool body
        for (int count = WhelpBodies.Pool(WildDragons.Kinds[0].Key).Count, i = 0; i < count; i++)
        {
            WhelpBodies.ForcePool = i;
            // The kinds cycle through (i * 2 + 1) modulo the kind count, so neighbouring bodies
            // get different colours.
            Hatch(WildDragons.Kinds[(i * 2 + 1) % WildDragons.Kinds.Length],
                Grounded(field + sun * 18f + side * ((i - (count - 1) * 0.5f) * 13f)), sun, WildDragonBabies.GrowTime);
            // The wait lets each dragon settle into its forced body before the index changes for
            // the next one.
            yield return new WaitForSeconds(3.5f);
        }
        // -1 is the same value All and PoolPick set before the body is picked from the dragon's
        // id.
        WhelpBodies.ForcePool = -1;
        yield return new WaitForSeconds(2f);
        Vector3 herd = Grounded(field + sun * 18f) + Vector3.up * 3f;
        Pose(sun);
        yield return new WaitForSeconds(0.6f);
        yield return Snap(c, "05_grown_dragons", herd + Vector3.up * 1.5f, herd + sun * 27f + side * -5f + Vector3.up * 1.5f);
        Clear();
        yield return new WaitForSeconds(1f);

        // the juvenile up close
        Vector3 juvenileAt = Grounded(field + sun * 4f);
        // Growth age 5040, turned slightly across the sun line so the picture shows more of its
        // side.
        Hatch(WildDragons.Kinds[3], juvenileAt, sun + side * 0.5f, 5040f);
        yield return new WaitForSeconds(5f);
        Vector3 juvenileEye = juvenileAt + Vector3.up * 1.6f;
        Pose(sun);
        yield return new WaitForSeconds(0.6f);
        yield return Snap(c, "04_juvenile_close", juvenileEye, juvenileEye + sun * 4.2f + side * 1.6f);
        Clear();
        // Grass hidden at the start of Shots is restored here. Hype restores it again in its
        // teardown.
        Grassless(false);
    }

    /// <summary>
    /// Full check suite. It sets up the features and the stage, checks each colour's hatchling,
    /// then raised growth, the adult swap, quick growth, might, pool picking and one ride per pool
    /// body. At the end it tears everything down and switches the optional features off again.
    /// </summary>
    private static IEnumerator All(TestPilot t)
    {
        PilotDev5.Day();
        yield return t.Run(S, "settings, the bundle and the whelp prefabs", Ready, 60f);
        yield return t.Run(S, "a stage on land", Field, 150f);
        foreach (WildDragonKind kind in WildDragons.Kinds)
            yield return t.Run(S, kind.Key + " whelp: model, LODs, walk and attack", c => Kind(c, kind), 120f);
        // Raised leaves its dragon grown in _whelp, and the Adult step right after it inspects
        // that same dragon.
        yield return t.Run(S, "raised stages: hatchling to grown, the juvenile and the adult swap",
            c => Raised(c, WildDragons.Kinds[0]), 260f);
        yield return t.Run(S, "the adult body walks, attacks and takes a saddle seat", Adult, 90f);
        yield return t.Run(S, "quick growth: juvenile and adult swap", c => Quick(c, WildDragons.Kinds[2]), 150f);
        // Indexes the fifth kind, so this step needs at least five kinds.
        yield return t.Run(S, "Dragons grow stronger on the swapped bodies", c => Might(c, WildDragons.Kinds[4]), 120f);
        yield return t.Run(S, "the adult body pool: one body per dragon from its id", PoolPick, 60f);
        // The ride count comes from the first kind's pool. PoolRide uses the same pool size for
        // the body index and takes the colour modulo the kind count.
        int count = WhelpBodies.Pool(WildDragons.Kinds[0].Key).Count;
        for (int body = 0; body < count; body++)
        {
            // A fresh copy for each pass. A for-loop variable is one variable shared by all
            // passes, so a lambda that captured it directly could see a later value.
            int n = body;
            yield return t.Run(S, "adult body " + n + ": saddle, ride, fly, land, get off, fight",
                c => PoolRide(c, n), 200f);
        }
        // From here on the suite undoes its setup: body forcing off, the rider dismounted, riding
        // off, god and ghost mode off, the shared whelp removed, grass and environment restored,
        // and the raising and might features off.
        WhelpBodies.ForcePool = -1;
        Player rider = PilotKit.Me;
        if (rider != null && rider.IsAttached()) { rider.StopDoodadControl(); rider.AttachStop(); }
        // These teardown calls pass no check, unlike the ones inside the steps.
        yield return PilotKit.ServerCfg("0 - Features", "Dragon riding", false, () => !WildDragonRide.On);
        Player me = PilotKit.Me;
        if (me != null) { me.SetGodMode(false); me.SetGhostMode(false); }
        PilotKit.Remove(_whelp);
        Grassless(false);
        if (EnvMan.instance != null) EnvMan.instance.SetForceEnvironment("");
        PilotDev5.Day();
        yield return PilotKit.ServerCfg("0 - Features", "Dragon raising", false, () => !DragonRaise.On);
        yield return PilotKit.ServerCfg("0 - Features", "Dragons grow stronger", false, () => !DragonMight.On);
    }

    /// <summary>
    /// Step one. It switches the feature toggles, then checks every colour's hatchling and juvenile
    /// model in the bundle for a three-level LOD group with meshes and an animator controller. It
    /// also checks that each baby prefab carries the whelp body.
    /// </summary>
    private static IEnumerator Ready(TestPilot.Check c)
    {
        // Each call gets a predicate that reads whether the feature has reached the wanted state.
        // Raising and might start off here; later steps switch them on as needed.
        yield return PilotKit.ServerCfg("0 - Features", "Mounts", true, () => Mounts.Enabled, c);
        yield return PilotKit.ServerCfg("0 - Features", "Wild dragons", true, () => WildDragons.On, c);
        yield return PilotKit.ServerCfg("0 - Features", "Pack dragons", true, () => WildDragonPack.On, c);
        yield return PilotKit.ServerCfg("0 - Features", "Baby dragons", true, () => WildDragonBabies.On, c);
        yield return PilotKit.ServerCfg("0 - Features", "Dragon raising", false, () => !DragonRaise.On, c);
        yield return PilotKit.ServerCfg("0 - Features", "Dragons grow stronger", false, () => !DragonMight.On, c);

        // The second of waiting gives time to load before the bundle is checked.
        WildDragons.Follow();
        yield return new WaitForSeconds(1f);
        c.Expect(WildDragonPack.HasBundle, "no pack bundle");

        // The hatchling and the juvenile body of every colour carry a three level LOD group
        // and an animator controller.
        foreach (WildDragonKind kind in WildDragons.Kinds)
        {
            // Body indexes 0 and 1, the hatchling and the juvenile, following the comment above.
            foreach (int body in new int[] { 0, 1 })
            {
                GameObject model = WhelpBodies.Model(body, kind.Key);
                string asset = WhelpBodies.AssetOf(body, kind.Key);
                c.Expect(model != null, asset + " is not in the bundle");
                if (model == null) continue;
                LODGroup group = model.GetComponent<LODGroup>();
                LOD[] levels = group != null ? group.GetLODs() : System.Array.Empty<LOD>();
                string meshes = "";
                foreach (LOD lod in levels)
                {
                    // Only the first renderer of each LOD level is counted, and it counts only if
                    // it is a SkinnedMeshRenderer.
                    SkinnedMeshRenderer smr = lod.renderers.Length > 0
                        ? lod.renderers[0] as SkinnedMeshRenderer : null;
                    // Builds counts such as 1200/600/300. triangles holds three indices per
                    // triangle, so 3600 indices mean 1200 triangles. A level without a usable mesh
                    // adds none.
                    meshes += (meshes.Length > 0 ? "/" : "")
                        + (smr != null && smr.sharedMesh != null ? (smr.sharedMesh.triangles.Length / 3).ToString() : "none");
                }
                Animator controller = model.GetComponentInChildren<Animator>(true);
                c.Put(asset, levels.Length + " LODs, " + meshes + " triangles, controller "
                    + (controller != null && controller.runtimeAnimatorController != null
                            ? controller.runtimeAnimatorController.name : "none")
                    + ", " + PilotKit.F(WhelpBodies.ModelHeight(model)) + " m tall raw");
                c.Expect(levels.Length == 3, asset + " has " + levels.Length + " LODs");
                // With no LOD levels the string is empty and splits into one part, so this check
                // fails together with the level-count check.
                c.Expect(meshes.Split('/').Length == 3 && !meshes.Contains("none"),
                    asset + " LOD meshes missing: " + meshes);
                c.Expect(controller != null && controller.runtimeAnimatorController != null,
                    asset + " has no animator controller");
            }

            GameObject prefab = ZNetScene.instance.GetPrefab(WildDragonBabies.PrefabOf(kind));
            Transform visual = prefab != null ? prefab.transform.Find("Visual") : null;
            // The prefab counts as wearing the whelp body when WhelpBody.Wears finds the given
            // name prefix under its Visual child.
            bool wears = visual != null && WhelpBody.Wears(visual, "MP_DragonWhelp_");
            c.Put(WildDragonBabies.PrefabOf(kind), wears ? "wears the whelp body" : "no whelp body");
            c.Expect(wears, WildDragonBabies.PrefabOf(kind) + " does not wear the whelp body");
            c.Expect(prefab != null && prefab.GetComponent<WhelpBody>() != null,
                WildDragonBabies.PrefabOf(kind) + " has no WhelpBody part");
        }
    }

    /// <summary>
    /// Puts the player on land, heals them and turns on god and ghost mode. The player's ground
    /// position is stored as the shared stage for every later step and for Shots.
    /// </summary>
    private static IEnumerator Field(TestPilot.Check c)
    {
        yield return PilotDev5.OnLand(c);
        Player p = PilotKit.Me;
        PilotKit.Heal(p);
        p.SetGodMode(true);
        p.SetGhostMode(true);

        Vector3 at = p.transform.position;
        // Snaps the stored point to solid ground. If no ground is found, the player's own height
        // is kept.
        if (ZoneSystem.instance.GetSolidHeight(at, out float h, 1000)) at.y = h;
        PilotPackDragons._field = at;

        PilotDev5.ClearAround(at, 60f, p);
        int felled = 0;
        // ClearStage runs three times, one second apart, and the removals are added up in felled.
        // The leftover count within 40 m is reported afterwards.
        for (int round = 0; round < 3; round++)
        {
            felled += PilotDragonWire.ClearStage(at, 40f);
            yield return new WaitForSeconds(1f);
        }

        c.Put("field", at.ToString("F0") + ", felled " + felled + ", standing "
            + PilotDragonWire.Standing(at, 40f));
    }

    // Hides the grass and clutter for a shot, and puts back exactly what it hid.
    internal static void Grassless(bool hide)
    {
        // Without a clutter system nothing changes and Grass keeps what it holds.
        if (ClutterSystem.instance == null) return;
        if (hide)
        {
            foreach (Renderer r in ClutterSystem.instance.GetComponentsInChildren<Renderer>())
            {
                // Only renderers that are enabled now are turned off and recorded, so a restore
                // does not turn on renderers that were already off.
                if (r.enabled)
                {
                    r.enabled = false;
                    Grass.Add(r);
                }
            }
        }
        else
        {
            foreach (Renderer r in Grass)
                if (r != null) r.enabled = true;
            Grass.Clear();
        }
        // Instance renderers are not recorded; they are simply set to match the hide flag in both
        // directions.
        foreach (InstanceRenderer ir in ClutterSystem.instance.GetComponentsInChildren<InstanceRenderer>())
            ir.enabled = !hide;
    }

    /// <summary>
    /// World bounds of the first skinned mesh under Visual. Without one it returns a 1 m box at the
    /// creature's position, which Look and PoolRide use for sizes and distances.
    /// </summary>
    internal static Bounds Box(GameObject go)
    {
        Transform visual = go.transform.Find("Visual");
        SkinnedMeshRenderer skin = visual != null
            ? visual.GetComponentInChildren<SkinnedMeshRenderer>() : null;
        if (skin == null) return new Bounds(go.transform.position, Vector3.one);
        bool offscreen = skin.updateWhenOffscreen;
        // updateWhenOffscreen is switched on only for this read, and the previous value is put
        // back straight after.
        skin.updateWhenOffscreen = true;
        Bounds box = skin.bounds;
        skin.updateWhenOffscreen = offscreen;
        return box;
    }

    /// <summary>
    /// Moves the player to the stage, clears it and replaces _whelp with a fresh baby of the given
    /// kind, 6 m sunward and offset across the sun line by side. It retries the spawn once if the
    /// creature vanishes, then tames it. A yield break here ends only this coroutine, so callers
    /// test _whelp for null afterwards.
    /// </summary>
    private static IEnumerator Spawned(TestPilot.Check c, WildDragonKind kind, float side)
    {
        Player me = PilotKit.Me;
        Vector3 field = PilotPackDragons._field;
        me.TeleportTo(field + Vector3.up * 0.5f, Quaternion.identity, false);
        yield return new WaitForSeconds(1.5f);
        PilotDev5.ClearAround(field, 60f, me);
        PilotDragonWire.ClearStage(field, 40f);

        // The previous shared creature is removed first, so only one test whelp is on the stage at
        // a time.
        PilotKit.Remove(_whelp);
        _whelp = PilotPackDragons.Spawn(WildDragonBabies.PrefabOf(kind),
            field + PilotDragonWire.Sun() * 6f + Vector3.Cross(Vector3.up, PilotDragonWire.Sun()) * side);
        if (!c.Expect(_whelp != null, kind.Key + " whelp did not spawn")) yield break;
        yield return new WaitForSeconds(2.5f);

        if (_whelp == null)
        {
            c.Note(kind.Key + " whelp was gone after spawning, spawned again");
            _whelp = PilotPackDragons.Spawn(WildDragonBabies.PrefabOf(kind),
                field + PilotDragonWire.Sun() * 6f + Vector3.Cross(Vector3.up, PilotDragonWire.Sun()) * side);
            if (!c.Expect(_whelp != null, kind.Key + " whelp did not spawn again")) yield break;
            yield return new WaitForSeconds(2.5f);
            if (!c.Expect(_whelp != null, kind.Key + " whelp was gone twice after spawning")) yield break;
        }

        // Tames everything within 5 m of the new whelp.
        Tameable.TameAllInArea(_whelp.transform.position, 5f);
        yield return new WaitForSeconds(1.5f);
    }

    // Pin the whelp, or let its own AI at the target the grown checks set.
    private static void Hold(bool still)
    {
        Wake(_whelp);
        // A null _whelp is tolerated here and in Wake; nothing changes then.
        MonsterAI ai = _whelp != null ? _whelp.GetComponent<MonsterAI>() : null;
        if (ai != null) ai.enabled = !still;
    }

    // A fresh prefab instance sleeps until a player is near it. A whelp that is
    // held and never updates has no meshes on screen, so every hold wakes it.
    internal static void Wake(GameObject go)
    {
        MonsterAI ai = go != null ? go.GetComponent<MonsterAI>() : null;
        if (ai != null && ai.IsSleeping())
        {
            // Wakeup is not public, so Harmony's Traverse calls it by name; the sleeping flag is
            // then also cleared directly.
            Traverse.Create(ai).Method("Wakeup").GetValue();
            ai.m_sleeping = false;
        }
    }

    /// <summary>
    /// Per-colour hatchling check. It tests that the fresh baby wears body 0 with a three-level LOD
    /// group, and that Character's private LOD field points at that same group. Then it runs the
    /// walk, attack and picture steps.
    /// </summary>
    private static IEnumerator Kind(TestPilot.Check c, WildDragonKind kind)
    {
        yield return Spawned(c, kind, 0f);
        if (_whelp == null) yield break;
        Hold(true);

        WhelpBody body = _whelp.GetComponent<WhelpBody>();
        c.Put("body", body != null ? WhelpBodies.NameOf(body.Current)
            + (body.isActiveAndEnabled ? "" : ", off: " + body.Why) : "none");
        c.Expect(body != null && body.isActiveAndEnabled && body.Current == 0,
            kind.Key + " hatchling does not wear the whelp body");

        Transform visual = _whelp.transform.Find("Visual");
        LODGroup group = visual != null ? visual.GetComponent<LODGroup>() : null;
        c.Put("lods", group != null ? group.lodCount : 0);
        c.Expect(group != null && group.lodCount == 3, kind.Key + " hatchling has no 3 level LOD group");
        Character ch = _whelp.GetComponent<Character>();
        c.Expect(Traverse.Create(ch).Field("m_lodGroup").GetValue<LODGroup>() == group,
            "the creature does not use the whelp LOD group");

        // Walk and Attack use the AI pinned by the Hold above and drive the body directly.
        yield return Walk(c, "hatchling");
        yield return Attack(c, "hatchling");
        yield return Look(c, kind.Lower + "_hatchling");
    }

    /// <summary>
    /// Pushes the creature forward every frame for 2.5 s. It records the highest forward_speed the
    /// animator reports, the last state name and the distance covered, and expects a speed above
    /// 0.1, the Ground state (or the native body) and at least 0.5 m moved.
    /// </summary>
    private static IEnumerator Walk(TestPilot.Check c, string tag)
    {
        Character body = _whelp.GetComponent<Character>();
        Animator moves = PilotPackDragons.Moves(_whelp);
        float most = 0f;
        string state = "none";
        Vector3 from = _whelp.transform.position;

        for (float w = 0f; w < 2.5f; w += Time.deltaTime)
        {
            body.SetMoveDir(_whelp.transform.forward);
            // state is overwritten every frame, so the check sees the state from the final frame
            // of the walk.
            if (moves != null) { most = Mathf.Max(most, moves.GetFloat(Forward)); state = PilotPackDragons.StateOf(moves); }
            yield return null;
        }
        // Movement is stopped so the next step starts from a standstill.
        body.SetMoveDir(Vector3.zero);
        float moved = Vector3.Distance(from, _whelp.transform.position);

        c.Put(tag + "_walk_speed", PilotKit.F(most));
        c.Put(tag + "_walk_state", state);
        c.Put(tag + "_walk_moved", PilotKit.F(moved));
        // The native body's states carry other names, so only its state is excused.
        bool moder = Native(_whelp);
        c.Expect(most > 0.1f && (state == "Ground" | moder), tag + " did not play its walk ("
            + PilotKit.F(most) + ", " + state + ")");
        c.Expect((moved > 0.5f), tag + " did not move when walking");
        yield return new WaitForSeconds(1f);
    }

    /// <summary>
    /// Fires the bite and then the left claw trigger, sampling the animator for 1.2 s after each
    /// with a further 0.8 s pause. It passes when both the Bite and Claw states were seen, or, for
    /// the native body, when at least two different layer-0 states were seen.
    /// </summary>
    private static IEnumerator Attack(TestPilot.Check c, string tag)
    {
        ZSyncAnimation sync = _whelp.GetComponent<ZSyncAnimation>();
        Animator moves = PilotPackDragons.Moves(_whelp);
        string seen = "none";

        HashSet<int> states = new HashSet<int>();
        foreach (string trigger in new string[] { "attack_bite", "attack_claw_left" })
        {
            sync.SetTrigger(trigger);
            for (float w = 0f; w < 1.2f; w += Time.deltaTime)
            {
                if (moves != null && moves.isActiveAndEnabled) states.Add(moves.GetCurrentAnimatorStateInfo(0).shortNameHash);
                string now = PilotPackDragons.StateOf(moves);
                if (now == "Bite" || now == "Claw")
                    seen = seen == "none" ? now : seen.Contains(now) ? seen : seen + "+" + now;
                yield return null;
            }
            yield return new WaitForSeconds(0.8f);
        }

        c.Put(tag + "_attack_states", seen + ", " + states.Count + " states seen");
        // && binds tighter than ||, so the native exception needs both Native and at least two
        // states.
        c.Expect(seen.Contains("Bite") && seen.Contains("Claw") || Native(_whelp) && states.Count >= 2,
            tag + " did not play bite and claw: " + seen);
    }

    /// <summary>
    /// True only for a creature on body 2 whose body name is Moder.
    /// </summary>
    private static bool Native(GameObject go)
    {
        WhelpBody body = go != null ? go.GetComponent<WhelpBody>() : null;
        return body != null && body.BodyName == "Moder" && body.Current == 2;
    }

    /// <summary>
    /// Takes one picture of the whelp from the sunny side in golden light, grass hidden. It turns
    /// the whelp three-quarter on and stands the player at its flank, facing it.
    /// </summary>
    private static IEnumerator Look(TestPilot.Check c, string name)
    {
        Player p = PilotKit.Me;
        PilotSoak.Golden();
        Grassless(true);
        Vector3 sun = PilotDragonWire.Sun();

        Hold(true);
        PilotDragonWire.Turn(_whelp, Quaternion.Euler(0f, -60f, 0f) * sun);   // three-quarter on
        yield return new WaitForSeconds(1f);

        Bounds box = Box(_whelp);
        // The camera bearing is the sun's yaw plus 150 degrees.
        float bearing = Mathf.Atan2(sun.x, sun.z) * Mathf.Rad2Deg + 150f;
        // Distance grows with the body: 2.2 times the larger of height and width, plus 2.5, but at
        // least 5 m. For example a box 2 m tall and 1.5 m wide gives 6.9 m.
        float dist = Mathf.Max(5f, Mathf.Max(box.size.y, box.size.x) * 2.2f + 2.5f);
        Vector3 spot = PilotDragonWire.Spot(box.center, bearing, dist, 0f);

        // The player stands at the dragon's flank, facing it.
        Vector3 up = Vector3.up;
        // side runs across the line from the camera spot to the body, so the player ends up on a
        // flank visible to the camera.
        Vector3 side = Vector3.Cross(up, (box.center - spot).normalized).normalized;
        Vector3 at = new Vector3(box.center.x, _whelp.transform.position.y, box.center.z)
            + side * (Mathf.Max(box.extents.x, box.extents.z) + 0.9f);
        if (ZoneSystem.instance.GetSolidHeight(at, out float h, 1000)) at.y = h;
        p.transform.position = at;
        p.transform.rotation = Quaternion.LookRotation(-side);

        c.Put(name + "_height", PilotKit.F(box.size.y));
        // The camera aims halfway between the body's centre and the player's head, no lower than
        // the higher of the two.
        Vector3 eyes = (box.center + at + Vector3.up * 0.9f) * 0.5f;
        eyes.y = Mathf.Max(box.center.y, at.y + 0.9f);
        yield return PilotSoak.Vista("whelp162_" + name, eyes, bearing, dist,
            Mathf.Max(1.2f, box.size.y * 0.45f), c, null, 0f);
        Grassless(false);
    }

    /// <summary>
    /// Raising check. With full bond, it sets the raise time to the start and end of stages 0 to 4,
    /// then expects the stage number, body, eased scale and model height for each. It expects the
    /// saddle to be allowed and shown only from stage 3, and ends with a walk on the grown body.
    /// </summary>
    private static IEnumerator Raised(TestPilot.Check c, WildDragonKind kind)
    {
        yield return PilotKit.ServerCfg("0 - Features", "Dragon raising", true, () => DragonRaise.On, c);
        yield return Spawned(c, kind, 0f);
        if (_whelp == null) yield break;
        Hold(true);

        ZDO zdo = _whelp.GetComponent<ZNetView>().GetZDO();
        WhelpBody body = _whelp.GetComponent<WhelpBody>();
        // Bond 100 is written straight into the ZDO.
        zdo.Set(DragonRaise.BondHash, 100f);

        float stage = DragonRaise.StageTime;
        // Body expected at each raise stage: hatchling for stages 0 and 1, juvenile for 2, adult
        // for 3 and 4.
        int[] want = { 0, 0, 1, 2, 2 };
        float lastHeight = 0f;
        for (int k = 0; k < 5; k++)
        {
            foreach (float part in new[] { 0.05f, 0.9f })
            {
                // Raise time = StageTime * (k + part), at least 0.01. For example, with a
                // StageTime of 600, stage 2 end is 600 * 2.9 = 1740.
                zdo.Set(DragonRaise.RaiseHash, Mathf.Max(0.01f, stage * (k + part)));
                // A pet mark for today is written with each time change.
                zdo.Set(DragonRaise.PetHash, DragonRaiseMath.PetMark(DragonRaise.Today), false);
                yield return new WaitForSeconds(3.5f);

                int reached = DragonRaise.StageOf(zdo);
                Bounds box = Box(_whelp);
                string tag = "stage" + k + "_" + (part < 0.5f ? "start" : "end");
                c.Put(tag, "stage " + reached + ", " + WhelpBodies.NameOf(body.Current) + " body, scale "
                    + PilotKit.F(_whelp.transform.localScale.y) + ", " + PilotKit.F(box.size.y)
                    + " m tall, " + PilotKit.F(box.size.z) + " m long, swaps " + body.Swaps);
                c.Expect(reached == k, tag + " is stage " + reached);
                c.Expect(body.Current == want[k], tag + " wears the " + WhelpBodies.NameOf(body.Current)
                    + " body, not the " + WhelpBodies.NameOf(want[k]));

                WhelpGrowth growth = _whelp.GetComponent<WhelpGrowth>();
                // The creature's scale must have reached WhelpGrowth.Want within 0.01 after the
                // 3.5 s wait.
                c.Expect(growth != null && Mathf.Abs(_whelp.transform.localScale.y - growth.Want) < 0.01f,
                    tag + " creature scale " + PilotKit.F(_whelp.transform.localScale.y)
                    + " has not eased to " + (growth != null ? PilotKit.F(growth.Want) : "none"));

                // Model height is checked only for the hatchling and juvenile bodies, so
                // lastHeight covers those stages only.
                if (want[k] != 2)
                {
                    float wanted = WhelpBodies.HeightOf(want[k], k, part);
                    // Standing height = the Visual child's absolute world Y scale times the raw
                    // model height. It must match HeightOf within 0.05 m and not drop more than
                    // 0.01 m below the previous sample.
                    float standing = Mathf.Abs(_whelp.transform.Find("Visual").lossyScale.y)
                        * WhelpBodies.ModelHeight(WhelpBodies.Model(want[k], kind.Key));
                    c.Put(tag + "_model_height", PilotKit.F(standing) + " m, want " + PilotKit.F(wanted));
                    c.Expect(Mathf.Abs(standing - wanted) < 0.05f,
                        tag + " model stands " + PilotKit.F(standing) + " m tall, not " + PilotKit.F(wanted));
                    c.Expect(standing >= lastHeight - 0.01f,
                        tag + " shrank from " + PilotKit.F(lastHeight));
                    lastHeight = standing;
                }

                // Only the end of each stage gets a picture.
                if (part > 0.5f) yield return Look(c, "raised_stage" + k);
            }
            c.Put("saddle_ok_stage" + k, DragonRaise.SaddleOk(_whelp.GetComponent<Tameable>()));
            // The saddle is forced on before grown, and the stage has to take it off again.
            Tameable shown = _whelp.GetComponent<Tameable>();
            // Before stage 3 the saddle is forced visible, then two frames pass. The check below
            // expects the stage code to have hidden it again.
            bool forced = shown != null && shown.m_saddle != null && k < 3;
            if (forced) { shown.m_saddle.gameObject.SetActive(true); yield return null; yield return null; }
            c.Put("saddle_forced_stage" + k, forced);
            bool shownSaddle = shown != null && shown.m_saddle != null && shown.m_saddle.gameObject.activeInHierarchy;
            c.Put("saddle_shown_stage" + k, shownSaddle);
            c.Expect(!shownSaddle || k >= 3, "a saddle shows on the stage " + k + " body");
            // SaddleOk must be false for stages 0 to 2 and true for 3 and 4.
            c.Expect(DragonRaise.SaddleOk(_whelp.GetComponent<Tameable>()) == (k >= 3),
                "the saddle rule changed at stage " + k);
        }

        yield return Walk(c, "grown");
    }

    /// <summary>
    /// Needs the grown dragon Raised left in _whelp. It expects body 2, then checks through private
    /// fields that the creature, its animator field and the animation sync all point at the new
    /// Visual and animator. It also checks that the old body is gone, the seat bone exists, the
    /// back lift is known and the eye sits under the new body.
    /// </summary>
    private static IEnumerator Adult(TestPilot.Check c)
    {
        if (!c.Expect(_whelp != null, "no grown dragon from the stage check")) yield break;
        WhelpBody body = _whelp.GetComponent<WhelpBody>();
        Character ch = _whelp.GetComponent<Character>();
        Transform visual = _whelp.transform.Find("Visual");
        Animator moves = PilotPackDragons.Moves(_whelp);
        string controller = moves != null && moves.runtimeAnimatorController != null
            ? moves.runtimeAnimatorController.name : "none";

        c.Put("adult_controller", controller);
        c.Expect(body.Current == 2, "not on the adult body");
        c.Put("adult_body", body.BodyName);
        // The adult controller's name must not contain Whelp or Juvenile, so a baby controller
        // left on the adult body fails this check.
        c.Expect(!controller.Contains("Whelp") && !controller.Contains("Juvenile") && controller != "none",
            "the adult body runs " + controller);
        c.Expect(Traverse.Create(ch).Field("m_visual").GetValue<GameObject>() == visual.gameObject,
            "the creature still points at its old body");
        c.Expect(Traverse.Create(ch).Field("m_animator").GetValue<Animator>() == moves,
            "the creature still drives its old animator");
        c.Expect(Traverse.Create(_whelp.GetComponent<ZSyncAnimation>()).Field("m_animator").GetValue<Animator>() == moves,
            "the animation sync still drives the old animator");
        c.Expect(_whelp.transform.Find("VisualOld") == null, "the old body is still there");
        c.Expect(WildDragonPack.Find(_whelp.transform, "Spine1") != null, "no seat bone on the adult body");
        c.Put("back_lift", body.LiftKnown ? PilotKit.F(body.Lift) : "none");
        // The back lift must be above 0.3 m, except on the Moder body, which only needs a known
        // lift.
        c.Expect(body.LiftKnown && (body.Lift > 0.3f || body.BodyName == "Moder"),
            "the saddle has no adult back to sit on");
        c.Put("eye", ch.m_eye != null ? ch.m_eye.name + " under " + ch.m_eye.parent.name : "none");
        c.Expect(ch.m_eye != null && ch.m_eye.IsChildOf(visual), "the eye is not on the adult body");

        yield return Attack(c, "adult");
        yield return Look(c, "adult_swap");
    }

    /// <summary>
    /// Quick growth with raising off. For each growth stage it writes a growth time in the middle
    /// of that stage's band and checks the body and scale. Whenever the juvenile body is worn it
    /// also runs walk, attack and a picture.
    /// </summary>
    private static IEnumerator Quick(TestPilot.Check c, WildDragonKind kind)
    {
        yield return PilotKit.ServerCfg("0 - Features", "Dragon raising", false, () => !DragonRaise.On, c);
        yield return Spawned(c, kind, 0f);
        if (_whelp == null) yield break;
        Hold(true);

        ZDO zdo = _whelp.GetComponent<ZNetView>().GetZDO();
        WhelpBody body = _whelp.GetComponent<WhelpBody>();
        // The stage count is one less than the scale table length, and the loop covers 0 through
        // that count inclusive.
        int stages = WildDragonBabies.StageScales.Length - 1;
        for (int k = 0; k <= stages; k++)
        {
            // 1800 * (k + 0.5), capped at GrowTime. For example k = 0 gives 900 and k = 1 gives
            // 2700.
            zdo.Set(WildDragonBabies.GrownHash, Mathf.Min(WildDragonBabies.GrowTime, 1800f * (k + 0.5f)));
            yield return new WaitForSeconds(3.5f);

            int want = WhelpBodies.BodyAtQuick(k);
            c.Put("quick" + k, WhelpBodies.NameOf(body.Current) + ", scale "
                + PilotKit.F(_whelp.transform.localScale.y) + ", name "
                + Localization.instance.Localize(_whelp.GetComponent<Character>().m_name));
            c.Expect(body.Current == want, "quick stage " + k + " wears the "
                + WhelpBodies.NameOf(body.Current) + " body");
            // The scale must match ScaleOf(k) within 0.02.
            c.Expect(Mathf.Abs(_whelp.transform.localScale.y - WildDragonBabies.ScaleOf(k)) < 0.02f,
                "quick stage " + k + " is not at its size");
            if (body.Current == 1)
            {
                yield return Walk(c, "juvenile");
                yield return Attack(c, "juvenile");
                yield return Look(c, kind.Lower + "_juvenile");
            }
        }
        yield return Walk(c, "quick_adult");
    }

    /// <summary>
    /// Lists each kind's adult pool and expects at least two bodies per kind. It checks that forty
    /// made-up ids reach all four slots of a four-body pick, that one dragon's pick repeats, and
    /// that a grown swamp-colour dragon wears the body its id picks.
    /// </summary>
    private static IEnumerator PoolPick(TestPilot.Check c)
    {
        yield return PilotKit.ServerCfg("0 - Features", "Dragon raising", false, () => !DragonRaise.On, c);
        // Forcing is turned off so the body is picked from the dragon's id.
        WhelpBodies.ForcePool = -1;

        foreach (WildDragonKind kind in WildDragons.Kinds)
        {
            List<AdultBody> pool = WhelpBodies.Pool(kind.Key);
            string list = "";
            foreach (AdultBody b in pool)
            {
                int ears = 0;
                bool lodded = b.Model.GetComponentInChildren<LODGroup>(true) != null;
                foreach (SkinnedMeshRenderer r in b.Model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    if (r.sharedMesh != null) ears += r.sharedMesh.triangles.Length / 3;
                list += (list.Length > 0 ? ", " : "") + b.Name + " " + ears + " tris" + (lodded ? " with LODs" : " no LODs");
            }
            c.Put("pool_" + kind.Key, list);
            c.Expect(pool.Count >= 2, kind.Key + " has only " + pool.Count + " adult bodies");
        }

        // Forty made-up ids have to land on all four bodies.
        int[] tally = new int[4];
        for (int k = 0; k < 40; k++)
        {
            ZDO z = new ZDO();
            // Ids step by 7919 in the first part and by 31 in the second, so all forty differ.
            z.m_uid = new ZDOID(76561198000000000L + k * 7919L, (uint)(1000 + k * 31));
            // PickOf with a count of 4 returns a slot from 0 to 3, which indexes the tally.
            tally[WhelpBodies.PickOf(z, 4)]++;
        }
        c.Put("spread_of_40", string.Join("/", System.Array.ConvertAll(tally, x => x.ToString())));
        c.Expect(tally[0] > 0 && tally[1] > 0 && tally[2] > 0 && tally[3] > 0,
            "the id hash does not spread dragons over the pool");

        yield return Spawned(c, WildDragons.Kinds[1], 0f);
        if (_whelp == null) yield break;
        ZDO zdo = _whelp.GetComponent<ZNetView>().GetZDO();
        // Calls PickOf twice on the same ZDO and expects the same slot both times.
        c.Expect(WhelpBodies.PickOf(zdo, 4) == WhelpBodies.PickOf(zdo, 4), "the same dragon picked two bodies");
        zdo.Set(WildDragonBabies.GrownHash, WildDragonBabies.GrowTime);
        yield return new WaitForSeconds(3.5f);

        WhelpBody body = _whelp.GetComponent<WhelpBody>();
        List<AdultBody> poolB = WhelpBodies.Pool(WildDragons.Kinds[1].Key);
        c.Put("swamp_body", body.BodyName + ", picked " + WhelpBodies.PickOf(zdo, poolB.Count)
            + " of " + poolB.Count);
        c.Expect(body.BodyName == poolB[WhelpBodies.PickOf(zdo, poolB.Count)].Name,
            "the grown dragon does not wear the body its id picks");
    }

    /// <summary>
    /// Writes the player's private hover target, so UseItem and Interact act on this object.
    /// </summary>
    private static void Hover(Player p, GameObject go)
    {
        Traverse.Create(p).Field("m_hovering").SetValue(go);
    }

    /// <summary>
    /// Hovers the object, then calls the player's private Interact overload that takes a GameObject
    /// and two bools, passing false for both. The type array picks out that overload.
    /// </summary>
    private static void PressUse(Player p, GameObject go)
    {
        Hover(p, go);
        Traverse.Create(p).Method("Interact", new System.Type[] { typeof(GameObject), typeof(bool), typeof(bool) })
            .GetValue(new object[] { go, false, false });
    }

    // One grown dragon on the given pool body: saddle it, photograph the saddle, ride,
    // fly, land, get off and let it fight a greydwarf.
    private static IEnumerator PoolRide(TestPilot.Check c, int index)
    {
        // Holds everything Sampled needs during the ride; it starts empty and is filled once the
        // saddle is on.
        saddleWatch w = default;
        Player p = PilotKit.Me;
        yield return PilotKit.ServerCfg("0 - Features", "Dragon raising", false, () => !DragonRaise.On, c);
        yield return PilotKit.ServerCfg("0 - Features", "Dragon riding", true, () => WildDragonRide.On, c);
        yield return PilotKit.ServerCfg("0 - Features", "Dragons grow stronger", true, () => DragonMight.On, c);
        // A rider left attached by an earlier ride is taken off first.
        if (p.IsAttached()) { p.StopDoodadControl(); p.AttachStop(); }
        p.SetGhostMode(false);

        // The body index is taken modulo the kind count for the colour, and ForcePool makes the
        // dragon grow into that pool body.
        WildDragonKind kind = WildDragons.Kinds[index % WildDragons.Kinds.Length];
        WhelpBodies.ForcePool = index;

        yield return Spawned(c, kind, 0f);
        if (_whelp == null) yield break;
        Hold(true);

        ZNetView view = _whelp.GetComponent<ZNetView>();
        // Full growth is written to the ZDO, and the 4 s wait allows the swap to the adult body.
        view.GetZDO().Set(WildDragonBabies.GrownHash, WildDragonBabies.GrowTime);
        yield return new WaitForSeconds(4f);

        WhelpBody body = _whelp.GetComponent<WhelpBody>();
        Character me = _whelp.GetComponent<Character>();
        Tameable tame = _whelp.GetComponent<Tameable>();

        c.Put("kind", kind.Key);
        c.Put("body", body.BodyName + ", lift " + (body.LiftKnown ? PilotKit.F(body.Lift) : "none")
            + ", saddle regrafted " + body.Regrafted);
        // Body 2 must be the pool body at this index, named as in the first kind's pool ordering?
        // No: the pool of this dragon's own kind.
        c.Expect(body.Current == 2 && body.BodyName == WhelpBodies.Pool(kind.Key)[index].Name,
            "dragon " + index + " wears " + body.BodyName);
        yield return Look(c, "pool_" + body.BodyName.ToLowerInvariant() + "_" + kind.Lower);

        // Beside the dragon, level with its seat bone.
        Vector3 beside = _whelp.transform.position + _whelp.transform.right * (me.GetRadius() + 1.2f);
        Transform bone = WildDragonPack.Find(_whelp.transform, "Spine1");
        if (bone != null)
        {
            Vector3 s = bone.position;
            // The seat bone's horizontal position at the creature's foot height, so the player
            // stands level with the seat and not on the ground under the bone.
            s.y = _whelp.transform.position.y;
            beside = s + _whelp.transform.right * (me.GetRadius() + 1.2f);
        }
        // 0.2 m above solid ground when ground is found.
        if (ZoneSystem.instance.GetSolidHeight(beside, out float bh, 1000)) beside.y = bh + 0.2f;
        p.TeleportTo(beside, Quaternion.LookRotation(_whelp.transform.position - beside), false);
        yield return new WaitForSeconds(1.5f);
        // The bag is emptied, so the saddle handed out next is the only item to use.
        PilotKit.ClearBag();

        ItemDrop.ItemData got = PilotKit.Give("MP_SaddleDragon", 1, 1);
        // UseItem acts on the hovered object, so the dragon is hovered first.
        Hover(p, _whelp);
        p.UseItem(p.GetInventory(), got, false);
        yield return new WaitForSeconds(2f);

        w.sadle = tame.m_saddle;
        // The saddle counts as on only when the ZDO flag is set and the Tameable has a saddle
        // object.
        bool saddled = view.GetZDO().GetBool(ZDOVars.s_haveSaddleHash, false);
        c.Put("saddled", saddled);
        if (!c.Expect(saddled && w.sadle != null, "the saddle did not go on")) yield break;

        float waited = 0f;
        // Polls every 0.5 s, for up to 30 s, until the saddle table has a row for this body. If
        // the row is already there, the reported wait is 0.
        for (; waited < 30f && !WhelpBodies.SaddleFits.ContainsKey(body.SaddleKey); waited += 0.5f)
            yield return new WaitForSeconds(0.5f);
        c.Put("saddle_fit_wait_s", PilotKit.F(waited));
        yield return new WaitForSeconds(0.5f);

        w.look = w.sadle.transform.Find("look");
        w.seat = WildDragonPack.Find(_whelp.transform, "Spine1");
        Bounds tallest = Box(_whelp);
        // -99 marks a missing look or seat transform and fails the range test below.
        float overBone = w.look != null && w.seat != null ? w.look.position.y - w.seat.position.y : -99f;
        c.Put("saddle_above_seat_bone", PilotKit.F(overBone));
        c.Put("body_top_above_saddle", (w.look != null ? PilotKit.F(tallest.max.y - w.look.position.y) : "none")
            + " of " + PilotKit.F(tallest.size.y) + " m tall");
        // The saddle's look point must lie between 0.3 m below the seat bone and half the body's
        // height above it.
        c.Expect(w.look != null && w.seat != null && overBone > -0.3f && overBone < tallest.size.y * 0.5f,
            "the saddle does not sit on the back (" + PilotKit.F(overBone) + " m from the seat bone)");

        bool onBone = w.seat != null && w.sadle.transform.parent == w.seat;
        float gapOnBack = w.look != null ? WhelpBodies.BackGap(_whelp.transform, w.look) : float.NaN;
        c.Put("saddle_parent", w.sadle.transform.parent != null ? w.sadle.transform.parent.name : "none");
        c.Put("saddle_gap_to_back", float.IsNaN(gapOnBack) ? "none" : PilotKit.F(gapOnBack));

        WhelpBodies.SaddleFits.TryGetValue(body.SaddleKey, out WhelpBodies.SaddlePose fit);
        c.Put("saddle_fit_table", fit == null ? "none"
            : body.SaddleKey + " at " + fit.Position.ToString("F3") + ", turned "
              + fit.Rotation.eulerAngles.ToString("F1") + ", look " + fit.Look.ToString("F3")
              + ", first moved " + PilotKit.F(fit.Gap));
        c.Expect(fit != null, "the " + body.SaddleKey + " body has no row in the saddle table");
        c.Expect(onBone, "the saddle is not parented to the Spine1 bone");

        // Ratio of the saddle's world X scale to the creature's, with the divisor kept at 0.01 or
        // more. It must land between 1.5 and 3.5.
        float size = w.look != null
            ? Mathf.Abs(w.look.lossyScale.x) / Mathf.Max(0.01f, Mathf.Abs(_whelp.transform.lossyScale.x)) : 0f;
        c.Put("saddle_size", PilotKit.F(size) + " of the creature scale, look "
            + (w.look != null ? w.look.lossyScale.ToString("F3") : "none"));
        c.Expect(size > 1.5f && size < 3.5f, "the saddle is " + PilotKit.F(size) + " times the creature scale, not its own size");
        c.Expect(!float.IsNaN(gapOnBack) && Mathf.Abs(gapOnBack) <= 0.15f, "the saddle is "
            + (float.IsNaN(gapOnBack) ? "not measurable" : PilotKit.F(gapOnBack) + " m") + " off the back");

        // The saddle's position and turn relative to the seat bone at rest. Sampled measures drift
        // from these.
        w.rest = w.seat != null && w.look != null ? w.seat.InverseTransformPoint(w.look.position) : Vector3.zero;
        w.restTurn = w.seat != null && w.look != null
            ? Quaternion.Inverse(w.seat.rotation) * w.look.rotation : Quaternion.identity;

        // The saddle photographed from the side and from above.
        WhelpBodies.SaddleBox(w.look, out Vector3 middle, out float _);
        Vector3 ahead = _whelp.transform.forward;
        ahead.y = 0f;
        // Horizontal facing of the creature, with +z used when the forward vector is almost
        // vertical.
        ahead = ahead.sqrMagnitude > 0.001f ? ahead.normalized : Vector3.forward;
        // Body length along that facing: |size.x * ahead.x| + |size.z * ahead.z|, at least 2 m.
        // For example, facing +z with a 6 m long box gives 6.
        float span = Mathf.Max(2f, Mathf.Abs(tallest.size.x * ahead.x) + Mathf.Abs(tallest.size.z * ahead.z));
        float heading = Mathf.Atan2(ahead.x, ahead.z) * Mathf.Rad2Deg;
        Directory.CreateDirectory(SaddleDir);
        if (EnvMan.instance != null)
        {
            EnvMan.instance.SetForceEnvironment("Clear");
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.5f;
        }
        Grassless(true);
        yield return new WaitForSeconds(2f);

        string shot = body.BodyName + "_" + kind.Lower;
        // Side picture from 90 degrees left of the heading, at 1.2 times the length.
        yield return PilotSoak.Vista("whelp162_saddle_side_" + index, middle, heading - 90f, span * 1.2f, 0f, c, null, 0f,
            SaddleDir + "/" + shot + "_side.png");
        // Top picture from behind, only 0.12 times the length away but 0.8 times the length up, so
        // it looks down onto the saddle.
        yield return PilotSoak.Vista("whelp162_saddle_top_" + index, middle, heading + 180f, span * 0.12f, span * 0.8f, c, null, 0f,
            SaddleDir + "/" + shot + "_top.png");
        Grassless(false);

        c.Put("seat_local", _whelp.transform.InverseTransformPoint(w.seat.position).ToString("F2")
            + ", attach " + _whelp.transform.InverseTransformPoint(w.sadle.m_attachPoint.position).ToString("F2")
            + ", look " + (w.look != null ? _whelp.transform.InverseTransformPoint(w.look.position).ToString("F2") : "none")
            + ", scale " + PilotKit.F(_whelp.transform.localScale.y)
            + ", range " + PilotKit.F(w.sadle.m_maxUseRange));
        c.Put("saddle_to_bone", w.look != null && w.seat != null
            ? PilotKit.F(Vector3.Distance(middle, w.seat.position)) : "none");

        float toSeat = Vector3.Distance(p.transform.position, w.sadle.m_attachPoint.position);
        c.Put("reach_to_seat", PilotKit.F(toSeat) + " of " + PilotKit.F(w.sadle.m_maxUseRange)
            + " m, saddle shown " + w.sadle.gameObject.activeInHierarchy);
        // Keeps a 1 m margin inside the saddle's use range before trying to mount.
        if (toSeat > w.sadle.m_maxUseRange - 1f)
        {
            c.Put("player_drifted", "the player was " + PilotKit.F(Vector3.Distance(p.transform.position, beside))
                + " m from where it was set beside the dragon, set back");
            p.TeleportTo(beside, Quaternion.LookRotation(_whelp.transform.position - beside), false);
            yield return new WaitForSeconds(1.5f);
        }

        PressUse(p, w.sadle.gameObject);
        yield return new WaitForSeconds(2.5f);
        // Seated only when attached and the player's doodad controller is this very saddle.
        bool seated = p.IsAttached() && p.GetDoodadController() as Sadle == w.sadle;
        c.Put("seated", seated);
        if (!c.Expect(seated, "the rider could not get on")) yield break;
        // The AI is released so the creature can respond to the rider's controls below.
        Hold(false);

        w.drift = 0f;
        w.turnDrift = 0f;
        // The gap range starts at the measured gap, or at empty bounds that print none when no gap
        // was measurable.
        w.gapLo = float.IsNaN(gapOnBack) ? float.MaxValue : gapOnBack;
        w.gapHi = float.IsNaN(gapOnBack) ? float.MinValue : gapOnBack;
        w.nextGap = 0f;
        w.lostBone = false;
        float clock = 0f;

        for (float t = 0f; t < 3f; t += Time.deltaTime)
        {
            p.SetLookDir(ahead, 0f);
            // 3 s of steady forward input, with the saddle sampled every frame.
            p.SetControls(new Vector3(0f, 0f, 1f), false, false, false, false, false, false, false,
                false, false, false, false);
            Sampled(clock, ref w);
            clock += Time.deltaTime;
            yield return null;
        }
        c.Put("saddle_drift_walking", PilotKit.F(w.drift));

        DragonRide riding = _whelp.GetComponent<DragonRide>();
        // Keys.TestButton presses Jump, and the true flag in the controls holds jump, for 9 s. The
        // highest DragonRide height is kept.
        Keys.TestButton = "Jump";
        float peak = 0f;
        bool flew = false;
        for (float fly = 0f; fly < 9f; fly += Time.deltaTime)
        {
            p.SetControls(Vector3.zero, false, false, false, false, false, false, true,
                false, false, false, false);
            peak = Mathf.Max(peak, riding != null ? riding.Height : 0f);
            flew |= me.IsFlying();
            Sampled(clock, ref w);
            clock += Time.deltaTime;
            yield return null;
        }
        // Cleared at once so the held key does not leak into later steps.
        Keys.TestButton = null;
        c.Put("saddle_drift_max", PilotKit.F(w.drift) + " m, turned " + PilotKit.F(w.turnDrift) + " deg");
        c.Put("saddle_gap_range", w.gapLo <= w.gapHi ? PilotKit.F(w.gapLo) + " to " + PilotKit.F(w.gapHi) : "none");
        c.Put("saddle_summary_" + body.BodyName, "gap "
            + (float.IsNaN(gapOnBack) ? "none" : PilotKit.F(gapOnBack))
            + " m, drift " + PilotKit.F(w.drift) + " m");
        c.Expect(!w.lostBone, "the saddle came off the Spine1 bone while riding");
        // Limits across the whole ride: at most 0.05 m and 3 degrees away from the rest pose, and
        // never off the seat bone.
        c.Expect(w.drift <= 0.05f, "the saddle drifted " + PilotKit.F(w.drift)
            + " m off the back while walking and flying");
        c.Expect(w.turnDrift <= 3f, "the saddle turned " + PilotKit.F(w.turnDrift)
            + " deg on the back while walking and flying");
        c.Put("flew", flew);
        c.Put("height", PilotKit.F(peak));
        c.Expect(flew && peak > 3f, "it did not fly with a rider (" + PilotKit.F(peak) + " m)");
        // Flight picture that follows the creature's transform.
        yield return PilotSoak.Vista("whelp162_pool_flight_" + index, Vector3.zero, 120f,
            Mathf.Max(10f, tallest.size.y * 2f), 3f, c, _whelp.transform, 1.5f);

        Keys.TestButton = "Crouch";
        // Holds crouch, checking every 0.5 s for up to 15 s, until the creature stops flying.
        for (float t = 0f; t < 15f && me.IsFlying(); t += 0.5f) yield return new WaitForSeconds(0.5f);
        Keys.TestButton = null;
        c.Put("landed", !me.IsFlying());
        c.Expect(!me.IsFlying(), "it did not land");
        yield return new WaitForSeconds(1f);
        c.Put("seated_after_landing", p.IsAttached());
        p.StopDoodadControl();
        p.AttachStop();
        yield return new WaitForSeconds(1.5f);
        c.Put("off", !p.IsAttached());
        c.Expect(!p.IsAttached(), "the rider could not get off");

        float above = p.transform.position.y;
        // Ground under the dismounted rider. The rider may stand no more than 0.5 m below it.
        if (ZoneSystem.instance.GetSolidHeight(p.transform.position, out float ground, 1000)) above = ground;
        c.Put("rider_above_ground", PilotKit.F(p.transform.position.y - above) + " m, dragon "
            + PilotKit.F(_whelp.transform.position.y - above) + " m above the rider's ground, "
            + PilotKit.F(Vector3.Distance(p.transform.position, _whelp.transform.position)) + " m away");
        c.Expect(p.transform.position.y > above - 0.5f, "the rider fell under the ground getting off");

        ItemDrop.ItemData weapon = null;
        // Picks the creature's item with an attack, some damage and the longest AI attack range;
        // ?. skips items with no shared data or attack.
        foreach (ItemDrop.ItemData it in me.GetComponent<Humanoid>().GetInventory().GetAllItems())
            if (it?.m_shared?.m_attack != null && it.m_shared.m_damages.GetTotalDamage() > 0f
                && (weapon == null || it.m_shared.m_aiAttackRange > weapon.m_shared.m_aiAttackRange))
                weapon = it;
        DragonMight might = _whelp.GetComponent<DragonMight>();
        c.Put("longest_reach", weapon != null ? weapon.m_shared.m_name + " " + PilotKit.F(weapon.m_shared.m_aiAttackRange) + " m" : "none");
        c.Put("might", might != null ? "health x" + PilotKit.F(might.HealthFactor)
            + ", hit x" + PilotKit.F(might.HitFactor) + ", reach x" + PilotKit.F(might.ReachFactor) : "none");
        // Might must raise health above the base factor of 1 on this body.
        c.Expect(might != null && might.HealthFactor > 1f, "Dragons grow stronger did not lift this body");

        p.SetGhostMode(true);

        Hold(false);
        Vector3 spot = _whelp.transform.position + _whelp.transform.forward
            * Mathf.Max(5f, tallest.size.z * 0.4f);
        GameObject foe = PilotKit.Spawn("Greydwarf", spot, 1);
        Character target = foe != null ? foe.GetComponent<Character>() : null;
        float before = target != null ? target.GetHealth() : 0f;
        MonsterAI ai = _whelp.GetComponent<MonsterAI>();
        bool pointed = false;
        // Waits up to 25 s in half-second steps while the greydwarf lives.
        for (float t = 0f; t < 25f && target != null && !target.IsDead(); t += 0.5f)
        {
            // After twelve seconds without a hit the dragon is pointed at the greydwarf.
            if (!pointed && t >= 12f && ai != null && target.GetHealth() >= before
                && ai.GetTargetCreature() != target)
            {
                pointed = true;
                c.Put("fight_target_at_12s", ai.GetTargetCreature() != null
                    ? Utils.GetPrefabName(ai.GetTargetCreature().gameObject) : "none");
                // The target is written into the AI's private field and the AI is alerted, at most
                // once.
                Traverse.Create(ai).Field("m_targetCreature").SetValue(target);
                ai.Alert();
            }
            yield return new WaitForSeconds(0.5f);
        }

        // A missing, dead or wounded greydwarf all count as hurt.
        bool hurt = target == null || target.IsDead() || target.GetHealth() < before;
        c.Put("fight", (hurt ? "the greydwarf took damage" : "no damage")
            + (pointed ? ", after the dragon was pointed at it" : ""));
        if (target != null && !hurt)
            c.Put("fight_end", "greydwarf "
                + PilotKit.F(Vector3.Distance(target.transform.position, _whelp.transform.position))
                + " m away, dragon target " + (ai != null && ai.GetTargetCreature() != null
                    ? Utils.GetPrefabName(ai.GetTargetCreature().gameObject) : "none")
                + ", in attack " + me.InAttack());
        c.Expect(hurt, "this body never hurt a greydwarf");
        if (foe != null) PilotKit.Remove(foe);

        Hold(true);
        // The dragon is removed and the shared field emptied, so the next ride spawns its own
        // creature.
        PilotKit.Remove(_whelp);
        _whelp = null;
    }

    /// <summary>
    /// Might check. It sets growth ages 0, 4500 and GrowTime and expects max health to rise
    /// strictly at each step and the grown whelp to wear body 2. Then it frees the AI and expects
    /// the dragon to hurt a greydwarf placed 6 m ahead within 20 s.
    /// </summary>
    private static IEnumerator Might(TestPilot.Check c, WildDragonKind kind)
    {
        yield return PilotKit.ServerCfg("0 - Features", "Dragons grow stronger", true, () => DragonMight.On, c);
        yield return Spawned(c, kind, 0f);
        if (_whelp == null) yield break;
        Hold(true);

        ZDO zdo = _whelp.GetComponent<ZNetView>().GetZDO();
        Character me = _whelp.GetComponent<Character>();
        DragonMight might = _whelp.GetComponent<DragonMight>();
        zdo.Set(WildDragonBabies.GrownHash, 0f);
        yield return new WaitForSeconds(3f);
        float hatchling = me.GetMaxHealth();
        zdo.Set(WildDragonBabies.GrownHash, 4500f);
        yield return new WaitForSeconds(3f);
        float juvenile = me.GetMaxHealth();
        zdo.Set(WildDragonBabies.GrownHash, WildDragonBabies.GrowTime);
        yield return new WaitForSeconds(3.5f);
        float grown = me.GetMaxHealth();

        c.Put("health", PilotKit.F(hatchling) + " hatchling, " + PilotKit.F(juvenile) + " juvenile, "
            + PilotKit.F(grown) + " grown");
        c.Put("might", might != null ? "health x" + PilotKit.F(might.HealthFactor)
            + ", hit x" + PilotKit.F(might.HitFactor) + ", reach x" + PilotKit.F(might.ReachFactor) : "none");
        c.Expect(juvenile > hatchling && grown > juvenile, "health does not climb through the bodies");
        c.Expect(_whelp.GetComponent<WhelpBody>().Current == 2, "the grown whelp did not swap to its adult body");

        Hold(false);
        GameObject foe = PilotKit.Spawn("Greydwarf", _whelp.transform.position + _whelp.transform.forward * 6f, 1);
        Character target = foe != null ? foe.GetComponent<Character>() : null;
        float start = target != null ? target.GetHealth() : 0f;
        for (float w = 0f; w < 20f && target != null && !target.IsDead(); w += 0.5f)
            yield return new WaitForSeconds(0.5f);

        bool hurt = target == null || target.IsDead() || target.GetHealth() < start;
        c.Put("fight", hurt ? "the greydwarf took damage" : "no damage");
        c.Expect(hurt, "the grown dragon never hurt a greydwarf");
        if (foe != null) PilotKit.Remove(foe);
        Hold(true);
    }

    /// <summary>
    /// Animator parameter hash read by Walk for the walking speed.
    /// </summary>
    private static readonly int Forward = ZSyncAnimation.GetHash("forward_speed");

    /// <summary>
    /// Creatures spawned for the pictures; emptied by Clear and by the Hype teardown.
    /// </summary>
    private static readonly List<GameObject> Cast = new List<GameObject>();

    /// <summary>
    /// Renderers Grassless turned off, so a restore re-enables exactly those.
    /// </summary>
    private static readonly List<Renderer> Grass = new List<Renderer>();

    /// <summary>
    /// Returns the point snapped down or up to solid ground, or unchanged when no ground is found.
    /// </summary>
    internal static Vector3 Grounded(Vector3 v)
    {
        if (ZoneSystem.instance.GetSolidHeight(v, out float h, 1000)) v.y = h;
        return v;
    }

    // Tracks, while riding, how far the saddle moves from where it rested on the seat
    // bone and how far it sits off the back.
    private static void Sampled(float now, ref saddleWatch w)
    {
        if (w.look == null || w.seat == null)
        {
            // A missing look or seat counts as losing the bone, and nothing else is measured this
            // frame.
            w.lostBone = true;
            return;
        }
        // Sticky: once the saddle's parent is not the seat bone, the flag stays set for the rest
        // of the ride.
        w.lostBone |= w.sadle.transform.parent != w.seat;
        // The rest offset is re-expressed in the bone's current space. A saddle that moves with
        // the bone has zero drift, and only the largest value is kept.
        w.drift = Mathf.Max(w.drift, Vector3.Distance(w.look.position, w.seat.TransformPoint(w.rest)));
        w.turnDrift = Mathf.Max(w.turnDrift, Quaternion.Angle(w.look.rotation, w.seat.rotation * w.restTurn));
        // The back gap is sampled at most every 0.5 s on the ride clock, and NaN readings are
        // ignored.
        if (now >= w.nextGap)
        {
            w.nextGap = now + 0.5f;
            float gap = WhelpBodies.BackGap(_whelp.transform, w.look);
            if (!float.IsNaN(gap))
            {
                w.gapLo = Mathf.Min(w.gapLo, gap);
                w.gapHi = Mathf.Max(w.gapHi, gap);
            }
        }
    }

    /// <summary>
    /// Passed by ref to Sampled; as a struct, a plain copy would lose each update.
    /// </summary>
    private struct saddleWatch
    {
        /// <summary>
        /// The saddle's child named look, used for position, scale and gap.
        /// </summary>
        public Transform look;
        /// <summary>
        /// The creature's Spine1 bone, which the saddle must stay parented to.
        /// </summary>
        public Transform seat;
        public bool lostBone;
        public Sadle sadle;
        public float drift;
        /// <summary>
        /// The look point in the seat bone's local space, taken before riding.
        /// </summary>
        public Vector3 rest;
        public float turnDrift;
        /// <summary>
        /// The look rotation relative to the seat bone, taken before riding.
        /// </summary>
        public Quaternion restTurn;
        /// <summary>
        /// Ride-clock time of the next back-gap sample.
        /// </summary>
        public float nextGap;
        /// <summary>
        /// Smallest and largest back gap seen during the ride.
        /// </summary>
        public float gapLo, gapHi;
    }
}
