/*
 * Registers a test suite that checks the pack dragon bodies, run through TestPilot.Run as timed
 * coroutine steps that record values with Put and failures with Expect. It switches on three
 * server features and checks that every adult and baby dragon prefab wears the pack body. It then
 * clears a stretch of open ground, and for each dragon kind it spawns an adult, drives it to walk
 * and take off, checks its animator and takes framed pictures; a tamed whelp gets a smaller check.
 * Field stores the cleared spot in _field, and Adult and Whelp read it, so Field has to run before
 * them. At the end the suite turns the player's god and ghost modes off, switches pack dragons off
 * and calls Follow.
 */
using System;
using System.Collections;
using System.Linq;
using HarmonyLib;
using UnityEngine;
namespace CysaRa.Content;
internal static class PilotPackDragons
{
    private const string S = "packdragons";
    /// <summary>
    /// Want is the least share of the frame height that the subject must fill. Aim is the share
    /// that Shot scales toward when it pulls the camera closer.
    /// </summary>
    private const float Want = 0.3f, Aim = 0.45f;
    /// <summary>
    /// Stage is the radius that ClearStage and Standing use, and it is also added to a yaw as a 90
    /// degree turn for the side shots.
    /// </summary>
    private const float Stage = 90f;
    /// <summary>
    /// Field accepts a spot once Standing counts this many or fewer objects still standing.
    /// </summary>
    private const int OpenEnough = 8;
    /// <summary>
    /// Hashed once so that Adult can read the animator parameters each frame.
    /// </summary>
    private static readonly int Forward = ZSyncAnimation.GetHash("forward_speed");
    private static readonly int Flying = ZSyncAnimation.GetHash("flying");
    /// <summary>
    /// Holds the cleared ground spot, written by Field and read by Adult and Whelp; it stays at the
    /// zero vector until Field runs.
    /// </summary>
    internal static Vector3 _field;
    internal static void Register() { TestPilot.Suites[S] = All; }
    private static IEnumerator All(TestPilot t)
    {
        PilotDev5.Day();
        yield return t.Run(S, "settings on and the pack bundle", Ready, 60f);
        yield return t.Run(S, "open land", Field, 150f);
        // Runs one step per dragon kind, each with a 200 second limit.
        foreach (var kind in WildDragons.Kinds)
            yield return t.Run(S, kind.Key + " pack dragon", c => Adult(c, kind), 200f);
        // The whelp step uses the third kind, so Kinds must hold at least three entries.
        yield return t.Run(S, "a pack whelp", c => Whelp(c, WildDragons.Kinds[2]), 150f);
        // Undoes the god and ghost modes that Field turned on.
        var me = PilotKit.Me; me.SetGodMode(false); me.SetGhostMode(false); PilotDev5.Day();
        // Only pack dragons are switched off here, and the step waits until WildDragonPack.On
        // reads false; wild and baby dragons are left on.
        yield return PilotKit.ServerCfg("0 - Features", "Pack dragons", false, () => !WildDragonPack.On);
        WildDragons.Follow();
    }
    private static IEnumerator Ready(TestPilot.Check c)
    {
        yield return PilotKit.ServerCfg("0 - Features", "Wild dragons", true, () => WildDragons.On, c);
        yield return PilotKit.ServerCfg("0 - Features", "Pack dragons", true, () => WildDragonPack.On, c);
        yield return PilotKit.ServerCfg("0 - Features", "Baby dragons", true, () => WildDragonBabies.On, c);
        WildDragons.Follow();
        yield return new WaitForSeconds(1f);
        // A missing bundle is recorded and expected, but the prefab checks below still run.
        c.Put("bundle_loaded", WildDragonPack.HasBundle);
        c.Expect(WildDragonPack.HasBundle, "no mp_packdragons.bundle in this build, the dragons keep their old bodies");
        foreach (var kind in WildDragons.Kinds)
            foreach (var baby in new[] { false, true })
            {
                // Each kind is checked twice, once for its adult prefab and once for its baby
                // prefab.
                var gone = baby ? WildDragonBabies.PrefabOf(kind) : kind.Prefab;
                var go = ZNetScene.instance.GetPrefab(gone);
                var fit = WildDragonPack.FitOf(kind.Key, baby);
                var worn = go != null && WildDragonPack.Worn(go);
                // The fit details are added only when FitOf returns one, and Why is added only
                // when it is not empty.
                c.Put(gone, (go != null ? "prefab" : "no prefab") + ", " + (worn ? "pack body" : "old body") + (fit != null ? ", " + fit.Type + " from " + fit.Asset + ", " + fit.Skins + " skinned, " + fit.Bones + " bones, " + PilotKit.F(fit.OwnLength) + " m against Moder's " + PilotKit.F(fit.ModerLength) + " m, fit " + PilotKit.F(fit.Fit) + ", " + fit.Aliases + " anchors" + (string.IsNullOrEmpty(fit.Why) ? "" : ", " + fit.Why) : ""));
                c.Expect(go != null, gone + " is missing");
                c.Expect(worn, gone + " kept its old body");
            }
    }
    // Finds open land near the player and clears the trees, rocks and walls around it, trying up to three spots.
    internal static IEnumerator Field(TestPilot.Check c)
    {
        yield return PilotDev5.OnLand(c);
        var me = PilotKit.Me; PilotKit.Heal(me); me.SetGodMode(true); me.SetGhostMode(true);
        var picks = PilotDragonWire.Candidates(me.transform.position, 400f);
        c.Put("candidates", picks.Count);
        // With no candidates, the player's own position becomes the single spot to try.
        if (picks.Count == 0) picks.Add(me.transform.position);
        var open = -1;
        // Tries at most three spots; the fallback above means the loop always runs at least once,
        // so open is always set.
        for (var k = 0; k < picks.Count && k < 3; k++)
        {
            var where = picks[k];
            me.TeleportTo(where + Vector3.up * 2f, Quaternion.identity, true);
            yield return new WaitForSeconds(1f);
            // Polls every half second, up to 60 seconds of counted time, until the teleport ends
            // and the zone is loaded; after that it carries on regardless.
            for (var t = 0f; t < 60f && (me.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(where)); t += 0.5f) yield return new WaitForSeconds(0.5f);
            // Let the props this zone drops settle and reload, and stand on what is actually there.
            yield return new WaitForSeconds(3f);
            // When no solid height is found, the spot keeps the candidate's own height.
            if (ZoneSystem.instance.GetSolidHeight(where, out var g, 1000)) where.y = g;
            _field = where;
            PilotDev5.ClearAround(_field, 100f, me);
            var felled = 0;
            // Three clearing passes with a one second pause after each; felled adds up all three.
            for (var pass = 0; pass < 3; pass++) { felled += PilotDragonWire.ClearStage(_field, Stage); yield return new WaitForSeconds(1f); }
            open = PilotDragonWire.Standing(_field, Stage);
            c.Put("try" + k, where.ToString("F0") + ", felled " + felled + ", standing " + open);
            // Stops at the first spot that is open enough; otherwise _field ends on the last spot
            // tried and the Expect below fails.
            if (open <= OpenEnough) break;
        }
        c.Put("field", _field.ToString("F0"));
        c.Expect(open <= OpenEnough, "no open stage: " + open + " trees, rocks or walls still stand within " + Stage.ToString("0") + " m");
    }
    internal static GameObject Spawn(string prefab, Vector3 at)
    {
        var pr = ZNetScene.instance.GetPrefab(prefab);
        if (pr == null) return null;
        // Returns null for an unknown prefab name. The dragon is set 0.5 m above solid ground when
        // that is found, and it faces along the Sun direction.
        if (ZoneSystem.instance.GetSolidHeight(at, out var g, 1000)) at.y = g + 0.5f;
        return UnityEngine.Object.Instantiate(pr, at, Quaternion.LookRotation(PilotDragonWire.Sun()));
    }
    internal static Animator Moves(GameObject go)
    {
        // Transform.Find with a plain name looks only among direct children; inactive animators
        // under Visual are included.
        var v = go != null ? go.transform.Find("Visual") : null;
        return v != null ? v.GetComponentInChildren<Animator>(true) : null;
    }
    internal static string StateOf(Animator moves)
    {
        // Returns the first listed name that matches the base layer state, "none" when there is no
        // enabled animator, and "other" when nothing matches.
        if (moves == null || !moves.isActiveAndEnabled) return "none";
        var state = moves.GetCurrentAnimatorStateInfo(0);
        foreach (var name in new[] { "Ground", "Air", "TakeOff", "Land", "Bite", "Claw", "Breath", "AirAttack", "Scream", "Hit", "Sleep", "Die", "Defend" })
            if (state.IsName(name)) return name;
        return "other";
    }
    private static void Body(TestPilot.Check c, GameObject dragon, string who)
    {
        var anim = Moves(dragon);
        var controller = anim != null ? anim.runtimeAnimatorController : null;
        var skinned = 0; var bones = 0;
        // bones keeps the largest bone count of any single renderer, not the sum; renderers with
        // 30 and 12 bones give skinned 2 and bones 30, which passes the check of at least 20.
        foreach (var found in dragon.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        { skinned++; bones = Mathf.Max(bones, found.bones != null ? found.bones.Length : 0); }
        c.Put(who + "_pack", WildDragonPack.Worn(dragon));
        c.Put(who + "_controller", controller != null ? controller.name : "none");
        c.Put(who + "_skinned", skinned);
        c.Put(who + "_bones", bones);
        c.Put(who + "_anim_event", anim != null && anim.GetComponent<CharacterAnimEvent>() != null);
        c.Put(who + "_seat_bone", WildDragonPack.Find(dragon.transform, "Spine1") != null);
        c.Expect(WildDragonPack.Worn(dragon), who + " does not wear the pack body");
        // The controller name must begin with this prefix, compared by ordinal.
        c.Expect(controller != null && controller.name.StartsWith("MP_PackDragon_", StringComparison.Ordinal), who + " has no pack animator controller");
        c.Expect(skinned >= 1 && bones >= 20, who + " has " + skinned + " skinned renderers with " + bones + " bones");
        c.Expect(anim != null && anim.GetComponent<CharacterAnimEvent>() != null, who + " has no animation event bridge");
    }
    private static IEnumerator Adult(TestPilot.Check c, WildDragonKind kind)
    {
        var me = PilotKit.Me;
        me.TeleportTo(_field + Vector3.up * 0.5f, Quaternion.identity, false);
        yield return new WaitForSeconds(1.5f);
        PilotDev5.ClearAround(_field, 100f, me); PilotDragonWire.ClearStage(_field, Stage);
        PilotSoak.Golden(); yield return new WaitForSeconds(1.5f);
        var sun = PilotDragonWire.Sun();
        // Spawns 16 m out along the Sun direction from the field.
        var dragon = Spawn(kind.Prefab, _field + sun * 16f);
        if (!c.Expect(dragon != null, kind.Key + " did not spawn")) yield break;
        var body = dragon.GetComponent<Character>();
        yield return new WaitForSeconds(4f);
        // If the dragon is still in the air after four seconds, it is told to land and given five
        // seconds.
        if (body.IsFlying()) { body.Land(); yield return new WaitForSeconds(5f); }
        var ai = dragon.GetComponent<MonsterAI>();
        // With MonsterAI off, only the SetMoveDir calls below move the dragon.
        if (ai != null) ai.enabled = false;
        Body(c, dragon, kind.Lower);
        var moves = Moves(dragon);
        var most = 0f; var walking = "none";
        // For about 2.5 s of frame time the dragon is pushed forward every frame; most keeps the
        // highest forward_speed seen, but walking holds only the last frame's state.
        for (var t = 0f; t < 2.5f; t += Time.deltaTime)
        {
            body.SetMoveDir(dragon.transform.forward);
            if (moves != null) { most = Mathf.Max(most, moves.GetFloat(Forward)); walking = StateOf(moves); }
            yield return null;
        }
        body.SetMoveDir(Vector3.zero);
        c.Put("walk_forward_speed", PilotKit.F(most));
        c.Put("walk_state", walking);
        c.Expect(most > 0.1f, kind.Key + " walked but forward_speed stayed at " + PilotKit.F(most));
        c.Expect(walking == "Ground", kind.Key + " walked in the " + walking + " state");
        yield return new WaitForSeconds(1.5f);
        // A dragon that walked more than 45 m away is put back at its spawn point.
        if (Vector3.Distance(dragon.transform.position, _field) > 45f)
        {
            var back = _field + sun * 16f;
            if (ZoneSystem.instance.GetSolidHeight(back, out var g, 1000)) back.y = g + 0.5f;
            dragon.transform.position = back;
        }
        PilotDragonWire.Turn(dragon, sun);
        yield return new WaitForSeconds(1.5f);
        var box = PilotDragonWire.Body(dragon);
        var length = PilotDragonWire.Along(dragon, box);
        // The camera height is 35% of the box height, kept between 1.5 and 6 m; a 10 m box gives
        // 3.5 m and a 20 m box gives 6 m.
        var up = Mathf.Clamp(box.size.y * 0.35f, 1.5f, 6f);
        c.Put("scale", PilotKit.F(dragon.transform.localScale.x));
        c.Put("body_length", PilotKit.F(length));
        c.Put("box", PilotKit.F(box.size.x) + " x " + PilotKit.F(box.size.y) + " x " + PilotKit.F(box.size.z));
        var yaw = dragon.transform.eulerAngles.y;
        // Front, side (yaw plus 90) and quarter (yaw plus 45) shots, each starting at one body
        // length, with the range kept between 0.7 and 1.2 lengths.
        yield return Shot(kind.Lower + "_front", box, yaw, length, up, length * 0.7f, length * 1.2f, c, dragon);
        yield return Shot(kind.Lower + "_side", box, yaw + Stage, length, up, length * 0.7f, length * 1.2f, c, dragon);
        yield return Shot(kind.Lower + "_quarter", box, yaw + 45f, length, up, length * 0.7f, length * 1.2f, c, dragon);
        body.TakeOff();
        var flying = false; var rising = "none";
        // For four seconds the dragon is steered forward and upward; flying turns true the first
        // time the bool is set and then stays true, while rising keeps the last TakeOff or Air
        // state seen.
        for (var t = 0f; t < 4f; t += Time.deltaTime)
        {
            body.SetMoveDir((dragon.transform.forward + Vector3.up * 0.8f).normalized);
            if (moves != null)
            {
                flying |= moves.GetBool(Flying);
                var took = StateOf(moves);
                if (took == "TakeOff" || took == "Air") rising = took;
            }
            yield return null;
        }
        c.Put("takeoff_flying", flying);
        c.Put("takeoff_state", rising);
        c.Put("takeoff_height", PilotKit.F(dragon.transform.position.y - _field.y));
        c.Expect(body.IsFlying() && flying, kind.Key + " did not take off");
        c.Expect(rising != "none", kind.Key + " never played its take off or flight animation");
        box = PilotDragonWire.Body(dragon);
        // Passing the dragon's transform as follow makes Shot skip the view check and leave the
        // player where she is.
        yield return Shot(kind.Lower + "_flight", box, dragon.transform.eulerAngles.y + 120f, length * 1.2f, 2f, length * 0.8f, length * 1.5f, c, dragon, dragon.transform);
        body.SetMoveDir(Vector3.zero);
        PilotDev5.Day();
        ZNetScene.instance.Destroy(dragon);
        yield return new WaitForSeconds(1f);
    }
    private static IEnumerator Whelp(TestPilot.Check c, WildDragonKind kind)
    {
        var me = PilotKit.Me;
        me.TeleportTo(_field + Vector3.up * 0.5f, Quaternion.identity, false);
        yield return new WaitForSeconds(1.5f);
        PilotDev5.ClearAround(_field, 100f, me); PilotDragonWire.ClearStage(_field, Stage);
        var whelp = Spawn(WildDragonBabies.PrefabOf(kind), _field + PilotDragonWire.Sun() * 6f);
        if (!c.Expect(whelp != null, "the whelp did not spawn")) yield break;
        yield return new WaitForSeconds(3f);
        // Tames every tameable creature within 5 m of the whelp, not only the whelp.
        Tameable.TameAllInArea(whelp.transform.position, 5f);
        yield return new WaitForSeconds(1.5f);
        var body = whelp.GetComponent<Character>();
        var ai = whelp.GetComponent<MonsterAI>();
        if (ai != null) ai.enabled = false;
        c.Put("tamed", body.IsTamed());
        Body(c, whelp, "whelp");
        var pack = whelp.GetComponent<PackDragonBody>();
        yield return new WaitForSeconds(0.5f);
        c.Put("whelp_scale", PilotKit.F(whelp.transform.localScale.x));
        c.Put("whelp_round", pack != null ? PilotKit.F(pack.Round) : "none");
        // A young whelp may wear its own whelp body instead of the pack body; either must draw it round.
        var own = whelp.GetComponent<WhelpBody>();
        // Counts as round only when a WhelpBody is present, active and not at the Adult age.
        var round = own != null && own.isActiveAndEnabled && own.Current != WhelpAge.Adult;
        c.Put("whelp_body", round ? "own whelp body" : "pack body");
        c.Expect(round || (pack != null && pack.Round > 0.5f), "the young whelp is not drawn round with a big head");
        PilotSoak.Golden(); yield return new WaitForSeconds(1.5f);
        // Turns the whelp toward the Sun direction rotated 90 degrees the other way around the
        // vertical axis.
        PilotDragonWire.Turn(whelp, Quaternion.Euler(0f, -90f, 0f) * PilotDragonWire.Sun());
        yield return new WaitForSeconds(0.5f);
        var box = PilotDragonWire.Body(whelp);
        // The distance is 2.5 m plus 0.6 of the largest box side, then kept between 1.8 and 4 m by
        // Shot; a 3 m box gives 4.3 m, which becomes 4 m.
        var round1 = Mathf.Max(new[] { box.size.x, box.size.y, box.size.z });
        yield return Shot("whelp_side", box, whelp.transform.eulerAngles.y + Stage, 2.5f + round1 * 0.6f, 2f, 1.8f, 4f, c, whelp);
        PilotDev5.Day();
        ZNetScene.instance.Destroy(whelp);
        yield return new WaitForSeconds(1f);
    }
    // Frames a body for a picture, moving closer until it fills enough of the frame height, and turning round in steps
    // when something blocks the view. Following shots skip the view check and leave the player where she is.
    internal static IEnumerator Shot(string name, Bounds box, float turn, float far, float up, float least, float most,
        TestPilot.Check c, GameObject subject, Transform follow = null)
    {
        var cam = GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : Camera.main;
        var face = box.center;
        var use = Mathf.Clamp(far, least, most);
        var fraction = 0f;
        for (var pull = 0; pull < 3; pull++)
        {
            fraction = PilotDragonWire.Fraction(cam, PilotDragonWire.Spot(face, turn, use, up), face, box);
            if (fraction >= Want) break;
            // Scales the distance by fraction over Aim, kept between 0.4 and 0.9, or by 0.5 when
            // almost nothing shows, and never goes below least. For example, a fraction of 0.15 at
            // 20 m gives 0.33, raised to 0.4, so the next try is at 8 m.
            var closer = Mathf.Max(least, use * Mathf.Clamp(fraction > 0.01f ? fraction / Aim : 0.5f, 0.4f, 0.9f));
            // Stops pulling once a step would shorten the distance by 0.05 m or less, such as when
            // the distance is already at least.
            if (closer >= use - 0.05f) break;
            use = closer;
        }
        var blocked = follow == null && PilotDragonWire.Blocked(face, PilotDragonWire.Spot(face, turn, use, up), subject);
        // Tries offsets of 30 to 330 degrees from the first turn; if none is clear, blocked stays
        // true and turn is unchanged.
        if (blocked)
            for (var side = 1; side < 12 && blocked; side++)
            {
                // Turns in steps of 30 degrees: the first clear view wins.
                if (PilotDragonWire.Blocked(face, PilotDragonWire.Spot(face, turn + side * 30f, use, up), subject)) continue;
                turn += side * 30f;
                blocked = false;
            }
        // Measured again because the turn may have changed after the pulls.
        fraction = PilotDragonWire.Fraction(cam, PilotDragonWire.Spot(face, turn, use, up), face, box);
        // Keep the player behind the camera, out of her own picture.
        var me = PilotKit.Me;
        if (follow == null && me != null)
        {
            // The player stands 1.5 m beyond the camera distance, 0.2 m above the ground when it
            // is found.
            var spot = PilotDragonWire.Spot(face, turn, use + 1.5f, 0f);
            if (ZoneSystem.instance.GetSolidHeight(spot, out var g, 1000)) spot.y = g + 0.2f;
            me.transform.position = spot;
        }
        // For a following shot, dip is the box centre's height above the followed transform;
        // otherwise it is a fixed 1.25.
        var dip = follow != null ? face.y - follow.position.y : 1.25f;
        yield return PilotSoak.Vista("packdragons_" + name, face, turn, use, up, c, follow, dip);
        c.Put(name + "_fraction", PilotKit.F(fraction));
        c.Put(name + "_far_up", PilotKit.F(use) + " m, " + PilotKit.F(up) + " m up");
        // Recorded after the picture, so a failing frame is still captured.
        c.Expect(fraction >= Want, name + " shows the dragon at " + PilotKit.F(fraction) + " of the frame height, under " + PilotKit.F(Want));
        c.Expect(!blocked, name + " has something between the camera and the dragon from every side");
    }
}
