/*
 * Registers a four-step test suite that checks a custom armour set and its helm on the local
 * player, run one step after another through TestPilot. Part names from MP_LYF_FZ_PARTS drive the
 * kit step and the skin-binding step, and MP_LYF_FZ_HIDE_BASE set to exactly "1" turns on the
 * strict expectations about a hidden base mesh. Each step clears equipment and bag, gives and
 * equips items, waits a fixed time for visuals to build, then reads renderer state, recording
 * facts with Put and failures with Expect. Drawn and Worn share one rule: only mesh and skinned
 * renderers on active objects that are enabled and not forced off count as drawn.
 */
using System.Collections;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// The Daldaza "from zero" test suite: the kit beside the vanilla set,
/// the skinned parts on the body skeleton, the helm's hidden base cap while
/// worn, and the helm lying on the ground and worn again after pickup.
/// </summary>
internal static class PilotDaldazaFz
{
    /// <summary>
    /// Key under which the suite is registered, also passed as the first argument of every Run.
    /// </summary>
    private const string S = "daldaza_fz";

    /// <summary>
    /// Reads VisEquipment's helmet visual instance; BaseOff and Ground check this reference against
    /// null before calling it.
    /// </summary>
    private static readonly AccessTools.FieldRef<VisEquipment, GameObject> HelmetShown =
        SafeAccess.FieldRef<VisEquipment, GameObject>("m_helmetItemInstance");

    /// <summary>
    /// Stores Suite in TestPilot.Suites under S.
    /// </summary>
    internal static void Register() => TestPilot.Suites[S] = Suite;

    private static IEnumerator Suite(TestPilot t)
    {
        // Turns on the detailed log only when that setting exists.
        if (Plugin.DetailedLog != null) Plugin.DetailedLog.Value = true;
        // Comma-separated part list; unset gives an empty array, and "Visor:skin, Cape" becomes
        // ["Visor:skin", "Cape"].
        string[] parts = (System.Environment.GetEnvironmentVariable("MP_LYF_FZ_PARTS") ?? "")
            .Split([','], System.StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray();
        // Each Run is yielded, so the four steps run strictly in this order and each ends before
        // the next starts.
        yield return t.Run(S,
            "Daldaza from-zero kit beside vanilla Ask: every exported part on its bone, views at clear noon with night and dusk sets, close ups, runes, walk, draw, ride",
            c => PilotKits1201.FromZero(c, parts), 480f);
        yield return t.Run(S, "Daldaza from-zero skinned parts are bound to the body skeleton",
            c => Bound(c, parts), 90f);
        yield return t.Run(S, "Daldaza from-zero helm hides its base cap when worn and leaves the next helmet alone",
            c => BaseOff(c), 60f);
        yield return t.Run(S, "Daldaza from-zero helm with a hidden base still shows on the ground and looks the same when picked up and worn again",
            c => Ground(c), 60f);
    }

    /// <summary>
    /// With the helm worn, reads which base renderers still draw and how many parts under a
    /// CrestTie draw, then checks that a leather helmet worn afterwards draws every renderer.
    /// </summary>
    private static IEnumerator BaseOff(TestPilot.Check c)
    {
        Player p = PilotKit.Me;
        VisEquipment vis = p.GetComponent<VisEquipment>();
        // Only the exact value "1" enables the strict checks below; otherwise the step just
        // records.
        bool want = System.Environment.GetEnvironmentVariable("MP_LYF_FZ_HIDE_BASE") == "1";
        // Starts from no equipment and an empty bag so the given helm is the only one and Unequip
        // later leaves nothing behind.
        p.UnequipAllItems(); PilotKit.ClearBag();
        ItemDrop.ItemData helm = PilotKit.Give("MP_Vault_Helm11", 1, 1);
        // Expect returns the condition, so a missing helm, visual or field reference ends the step
        // early.
        if (!c.Expect(helm != null && vis != null && (object)HelmetShown != null, "no Daldaza helm or no visual to read")) yield break;
        // The two-second wait lets the helmet visual get built before it is read.
        p.EquipItem(helm, true); yield return new WaitForSeconds(2f);
        // Asks about the item prefab, not the worn copy; with no ObjectDB it passes null.
        bool hide = AllarixUlfhednar.BaseIsHidden(ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("MP_Vault_Helm11") : null);
        c.Put("hide_base_on_prefab", hide);
        System.Collections.Generic.List<string> drawn = Drawn(HelmetShown(vis));
        c.Put("worn_base_drawn", drawn.Count == 0 ? "none" : string.Join(" | ", drawn.ToArray()));
        // Counts renderers on active objects below the player that sit under a CrestTie, and how
        // many of them draw.
        int ours = 0, oursDrawn = 0;
        foreach (Renderer r in p.GetComponentsInChildren<Renderer>(false))
        {
            if (r == null || !(r is MeshRenderer || r is SkinnedMeshRenderer)) continue;
            if (r.GetComponentInParent<CrestTie>() == null) continue;
            ours++;
            if (r.enabled && !r.forceRenderingOff) oursDrawn++;
        }
        c.Put("worn_our_parts", oursDrawn + " of " + ours + " drawn");
        if (want)
        {
            // The base mesh under the new parts must not draw while worn.
            c.Expect(hide, "hide_base is asked for but the helm prefab keeps its base drawn");
            c.Expect(drawn.Count == 0, "the base cap still draws while worn: " + string.Join(", ", drawn.ToArray()));
            c.Expect(ours > 0 && oursDrawn == ours, "our helm parts are not all drawn: " + oursDrawn + " of " + ours);
        }
        // The Daldaza helm is removed before the leather helmet so that one is shown fresh and
        // any leftover hiding would show up as a missing base.
        p.UnequipItem(helm, true); yield return new WaitForSeconds(1f);
        // The neighbour kept whole: a plain leather helmet worn next must
        // draw its own base again.
        ItemDrop.ItemData plain = PilotKit.Give("HelmetLeather", 1, 1);
        if (c.Expect(plain != null, "could not give HelmetLeather"))
        {
            p.EquipItem(plain, true); yield return new WaitForSeconds(2f);
            GameObject shown = HelmetShown(vis);
            // total counts mesh and skinned renderers on active objects; d keeps the ones also
            // enabled and not forced off, so equal counts mean none is switched off.
            int total = shown != null ? shown.GetComponentsInChildren<Renderer>(false).Count(r => r is MeshRenderer || r is SkinnedMeshRenderer) : 0;
            System.Collections.Generic.List<string> d = Drawn(shown);
            c.Put("next_helmet_drawn", d.Count + " of " + total);
            c.Expect(shown != null && total > 0 && d.Count == total, "the plain leather helmet worn next is not fully drawn: " + d.Count + " of " + total);
            p.UnequipItem(plain, true);
        }
        // Leaves the player bare and the bag empty for the next step.
        p.UnequipAllItems(); PilotKit.ClearBag();
    }

    /// <summary>
    /// Worn, a helm with a hidden base shows nothing of the base mesh; drop it
    /// and the art parts stand on the floor in its place, so the look never
    /// changes under the player. Picked up again, the same look returns.
    /// </summary>
    private static IEnumerator Ground(TestPilot.Check c)
    {
        Player p = PilotKit.Me;
        VisEquipment vis = p.GetComponent<VisEquipment>();
        // Same switch as in BaseOff: only "1" turns on the hidden-base checks.
        bool hide = System.Environment.GetEnvironmentVariable("MP_LYF_FZ_HIDE_BASE") == "1";
        p.UnequipAllItems(); PilotKit.ClearBag();
        ItemDrop.ItemData helm = PilotKit.Give("MP_Vault_Helm11", 1, 1);
        if (!c.Expect(helm != null && vis != null && (object)HelmetShown != null, "no Daldaza helm or no visual to read")) yield break;
        p.EquipItem(helm, true); yield return new WaitForSeconds(2f);
        string before = Worn(p, vis);
        c.Put("worn_before", before);
        // Expected landing point, one unit ahead of and one above the player, used to find the
        // dropped helm.
        Vector3 spot = p.transform.position + p.transform.forward + p.transform.up;
        c.Expect(p.DropItem(PilotKit.Bag, helm, 1), "the helm could not be dropped");
        // Three seconds gives the dropped item time to spawn and settle.
        yield return new WaitForSeconds(3f);
        ItemDrop drop = null;
        // Only drops closer than 6 m are taken; the nearest with the helm's prefab name wins, and
        // a null entry gets 99 so it never qualifies.
        float best = 6f;
        foreach (ItemDrop i in Object.FindObjectsOfType<ItemDrop>())
        {
            float d = i != null ? Vector3.Distance(i.transform.position, spot) : 99f;
            if (i != null && Utils.GetPrefabName(i.gameObject) == "MP_Vault_Helm11" && d < best) { drop = i; best = d; }
        }
        if (!c.Expect(drop != null, "the dropped helm is not found near the drop point")) yield break;
        Vector3 at = drop.transform.position;
        c.Put("lying_at", PilotKit.F(at.x) + " " + PilotKit.F(at.y) + " " + PilotKit.F(at.z) + ", " + PilotKit.F(best) + " m from the drop point");
        GroundStandIn stand = drop.GetComponentInChildren<GroundStandIn>(true);
        int drawnHelm = 0, inBox = 0;
        System.Collections.Generic.List<string> leftover = new System.Collections.Generic.List<string>();
        int drawnAll = 0;
        // Drawn renderers under a GroundStandIn count as the helm's parts; every other drawn
        // renderer on the drop is listed as leftover base.
        foreach (Renderer r in drop.GetComponentsInChildren<Renderer>(false))
        {
            if (r == null || !(r is MeshRenderer || r is SkinnedMeshRenderer)) continue;
            if (!r.enabled || r.forceRenderingOff) continue;
            drawnAll++;
            if (r.GetComponentInParent<GroundStandIn>() != null)
            {
                drawnHelm++;
                Bounds b = r.bounds;
                // Box test around the drop: bounds centre within 0.6, diagonal under 1.2, bottom
                // no lower than 0.6 below; at y 0.2 a bottom of -0.3 passes, -0.5 fails.
                if (Vector3.Distance(b.center, at) < 0.6f && b.size.magnitude < 1.2f && b.min.y > at.y - 0.6f) inBox++;
            }
            else leftover.Add(r.name);
        }
        c.Put("ground_stand_in", stand != null ? stand.name : "none");
        c.Put("ground_our_parts_drawn", drawnHelm + ", " + inBox + " inside the box around the drop");
        c.Put("ground_base_drawn", leftover.Count == 0 ? "none" : string.Join(" | ", leftover.ToArray()));
        c.Expect(drawnAll > 0, "the dropped helm draws nothing on the ground");
        if (GameCamera.instance != null)
        {
            // Pins the time of day for the screenshots and releases it after the second shot.
            if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.695f; }
            // The game camera is disabled so it does not move the camera back while it is placed
            // by hand.
            GameCamera.instance.enabled = false;
            Transform cam = GameCamera.instance.transform;
            // Forward turned 35 degrees about the vertical; the two shots stand 0.8 m to either
            // side of the drop along this line.
            Vector3 side = Quaternion.Euler(0f, 35f, 0f) * p.transform.forward;
            cam.position = at - side * 0.8f + Vector3.up * 0.55f;
            cam.LookAt(at);
            // Realtime waits keep the pause independent of the game's time scale.
            yield return new WaitForSecondsRealtime(0.6f);
            yield return PilotDev5.Shot("daldaza_fz_helm_ground", c);
            cam.position = at + side * 0.8f + Vector3.up * 0.4f;
            cam.LookAt(at);
            yield return new WaitForSecondsRealtime(0.6f);
            yield return PilotDev5.Shot("daldaza_fz_helm_ground_other_side", c);
            GameCamera.instance.enabled = true;
            if (EnvMan.instance != null) EnvMan.instance.m_debugTimeOfDay = false;
        }
        if (hide)
        {
            // The base is masked, so the art parts must stand in for it on
            // the floor, or the look changes under the player once worn.
            c.Expect(stand != null && drawnHelm > 0 && inBox > 0, "our parts do not stand in for the hidden base on the ground: " + drawnHelm + " drawn, " + inBox + " in the box");
            c.Expect(leftover.Count == 0, "the hidden base still draws on the ground: " + string.Join(", ", leftover.ToArray()));
        }
        // Picks up the exact drop found above, then looks for the helm in the bag by its drop
        // prefab name.
        bool picked = p.Pickup(drop.gameObject, false, false);
        yield return new WaitForSeconds(1f);
        ItemDrop.ItemData carried = PilotKit.Bag.GetAllItems().FirstOrDefault(x => x.m_dropPrefab != null && x.m_dropPrefab.name == "MP_Vault_Helm11");
        if (c.Expect(picked && carried != null, "the dropped helm could not be picked up"))
        {
            p.EquipItem(carried, true); yield return new WaitForSeconds(2f);
            string after = Worn(p, vis);
            c.Put("worn_after", after);
            // Compares the Worn summary strings exactly, so base and part counts must both match
            // those from before the drop.
            c.Expect(after == before, "the worn look changed after the drop and pickup: " + before + " then " + after);
        }
        p.UnequipAllItems(); PilotKit.ClearBag();
    }

    /// <summary>
    /// Summary of the worn look as "base N, ours A of B", compared as text before and after pickup.
    /// </summary>
    private static string Worn(Player p, VisEquipment vis)
    {
        System.Collections.Generic.List<string> d = Drawn(HelmetShown(vis));
        int ours = 0, oursDrawn = 0;
        foreach (Renderer r in p.GetComponentsInChildren<Renderer>(false))
        {
            if (r == null || !(r is MeshRenderer || r is SkinnedMeshRenderer)) continue;
            if (r.GetComponentInParent<CrestTie>() == null) continue;
            ours++;
            if (r.enabled && !r.forceRenderingOff) oursDrawn++;
        }
        return "base " + d.Count + ", ours " + oursDrawn + " of " + ours;
    }

    /// <summary>
    /// Names of drawn mesh and skinned renderers under shown; a null object yields an empty list,
    /// read by callers as no base drawn.
    /// </summary>
    private static System.Collections.Generic.List<string> Drawn(GameObject shown)
    {
        System.Collections.Generic.List<string> d = new System.Collections.Generic.List<string>();
        if (shown == null) return d;
        foreach (Renderer r in shown.GetComponentsInChildren<Renderer>(false))
        {
            if (r == null || !(r is MeshRenderer || r is SkinnedMeshRenderer)) continue;
            if (r.enabled && !r.forceRenderingOff) d.Add(r.name);
        }
        return d;
    }

    /// <summary>
    /// Equips the four set pieces, then for each ":skin" entry checks that its SkinnedMeshRenderer
    /// is fully bound to bones.
    /// </summary>
    private static IEnumerator Bound(TestPilot.Check c, string[] parts)
    {
        Player p = PilotKit.Me;
        p.UnequipAllItems(); PilotKit.ClearBag();
        foreach (string name in new[] { "MP_Vault_Helm11", "MP_Vault_Chest11", "MP_Vault_Legs11", "MP_Vault_Cape11" })
        {
            ItemDrop.ItemData artifact = PilotKit.Give(name, 1, 1);
            // A piece that cannot be given is reported and skipped; the rest are still equipped.
            if (c.Expect(artifact != null, "could not give " + name)) p.EquipItem(artifact, true);
        }
        yield return new WaitForSeconds(2f);
        // Inactive transforms are included so a part is found by name even when switched off.
        Transform[] tfs = p.GetComponentsInChildren<Transform>(true);
        int skinned = 0;
        foreach (string x in parts.Where(x => x.EndsWith(":skin", System.StringComparison.Ordinal)))
        {
            // Drops the five characters of ":skin", so "Visor:skin" looks for a transform named
            // "Visor".
            string model = x.Substring(0, x.Length - 5);
            Transform at = tfs.FirstOrDefault(t => t.name == model);
            SkinnedMeshRenderer smr = at != null ? at.GetComponentInChildren<SkinnedMeshRenderer>() : null;
            // Bound means one bone per bind pose, a root bone, and no null bone.
            bool bound = smr != null && smr.sharedMesh != null && smr.bones != null
                         && smr.bones.Length == smr.sharedMesh.bindposes.Length
                         && smr.rootBone != null && smr.bones.All(b => b != null);
            c.Expect(bound, model + " is not skinned to the body");
            if (smr != null)
                c.Put(model, "bones " + (smr.bones != null ? smr.bones.Length : 0).ToString(CultureInfo.InvariantCulture)
                             + " of " + (smr.sharedMesh != null ? smr.sharedMesh.bindposes.Length : 0).ToString(CultureInfo.InvariantCulture)
                             + ", root " + (smr.rootBone != null ? smr.rootBone.name : "none")
                             + ", enabled " + smr.enabled);
            // Counts every ":skin" entry checked, whether it passed or not.
            skinned++;
        }
        c.Put("skinned_parts", skinned.ToString(CultureInfo.InvariantCulture));
        p.UnequipAllItems(); PilotKit.ClearBag();
    }
}
