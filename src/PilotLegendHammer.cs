using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

// A hammer that was held and put away must not show on the player once legendary gear and a
// ring are worn. Every renderer on the player is asked for, and the props standing close by.
internal static class PilotLegendHammer
{
    private const string S = "legendhammer";

    internal static void Register() => TestPilot.Suites[S] = Suite;

    private static IEnumerator Suite(TestPilot t)
    {
        PilotDev5.Day();
        yield return t.Run(S, "screenshot before", c => PilotDev5.Shot("legend_hammer_before", c), 30f);
        yield return t.Run(S, "no hammer shown with legendary gear and a ring", c => Wear(c), 90f);
        yield return t.Run(S, "screenshot after", c => PilotDev5.Shot("legend_hammer_after", c), 30f);
    }

    private static IEnumerator Wear(TestPilot.Check c)
    {
        var p = PilotKit.Me;
        PilotKit.ClearBag();
        yield return null;
        var hammer = PilotKit.Give("Hammer");
        // The hammer is held for 2 s and then put away before any gear is worn; that order is the
        // case being tested.
        p.EquipItem(hammer);
        yield return new WaitForSeconds(2f);
        p.UnequipItem(hammer);
        yield return new WaitForSeconds(0.5f);
        foreach (var prefab in new[] { "MP_Legend_OdinsRavens", "MP_Legend_AllarixUlfhednarChest", "MP_LanternRing_Green" })
        {
            var it = PilotKit.Give(prefab);
            if (c.Expect(it != null, "could not give " + prefab)) c.Expect(p.EquipItem(it), "could not equip " + prefab);
            yield return new WaitForSeconds(0.5f);
        }
        // The wait of 3 s lets the worn gear settle its visuals before the renderers are read.
        yield return new WaitForSeconds(3f);
        // A hammer that is still equipped, or held by DualWield as its hidden item, may show
        // without failing the check.
        var held = hammer.m_equipped || DualWield.HiddenRightItem(p) == hammer || DualWield.HiddenLeftItem(p) == hammer;
        var houses = new List<string>();
        // Only active objects are searched here, and each renderer must be enabled as well.
        foreach (var r in p.GetComponentsInChildren<Renderer>(false))
        {
            var what = MeshName(r) + Texture(r);
            if (what.ToLowerInvariant().Contains("hammer") && r.enabled) houses.Add(Path(r.transform, null) + " [" + what + "]");
        }
        var near = p.transform.position;
        // Renderers in the scene that are not under the player are checked too, as well as any
        // path containing "repair".
        foreach (var r in Object.FindObjectsOfType<Renderer>())
        {
            if (r == null || !r.enabled || r.transform.IsChildOf(p.transform)) continue;
            // Props within 3 m of the player count too, so a hammer lying close by is reported.
            if ((r.transform.position - near).sqrMagnitude > 9f) continue;
            var what = MeshName(r) + Texture(r);
            if (what.ToLowerInvariant().Contains("hammer") || Path(r.transform, null).ToLowerInvariant().Contains("repair")) houses.Add("near: " + Path(r.transform, null) + " [" + what + "]");
        }
        // Every particle renderer on the player that draws meshes is written down.
        var quads = new List<string>();
        foreach (var r in p.GetComponentsInChildren<Renderer>(false))
        {
            if (r is ParticleSystemRenderer psr && psr.renderMode == ParticleSystemRenderMode.Mesh)
            {
                quads.Add(Path(r.transform, p.transform) + " [" + MeshName(r) + Texture(r) + "]");
            }
        }
        // The wisps of the legendary's aura: every renderer under them is listed, and each is
        // expected to draw as billboard particles.
        var rw = p.transform.Find("MP_RarityWornWisp");
        var wisps = new List<string>();
        if (rw != null)
        {
            // Inactive renderers are included here, so a wisp that is switched off is still
            // checked.
            foreach (var r in rw.GetComponentsInChildren<Renderer>(true))
            {
                wisps.Add(Path(r.transform, p.transform) + " [" + (r is ParticleSystemRenderer psr ? psr.renderMode.ToString() : r.GetType().Name) + MeshName(r) + Texture(r) + "]");
                c.Expect(r is ParticleSystemRenderer q && q.renderMode == ParticleSystemRenderMode.Billboard,
                    "the legendary wisp draws more than sparks: " + Path(r.transform, p.transform));
            }
        }
        c.Put("wisp", rw != null ? string.Join(" | ", wisps) : "none");
        var source = RarityGlow.Runes();
        c.Put("wisp_source", source != null ? Path(source.transform, null) : "none");
        c.Put("mesh_particles", string.Join(" | ", quads));
        c.Put("hammer_held", held);
        c.Put("hammer_renderers", string.Join(" | ", houses));
        // The check fails only when the hammer is put away and a renderer still draws it.
        c.Expect(held || houses.Count == 0, "a hammer shows on the player: " + string.Join(" | ", houses));
    }

    private static string MeshName(Renderer r) =>
        r is SkinnedMeshRenderer smr ? (smr.sharedMesh == null ? "" : smr.sharedMesh.name) :
        r is ParticleSystemRenderer psr ? (psr.mesh == null ? "" : psr.mesh.name) :
        r.GetComponent<MeshFilter>() is MeshFilter mf && mf.sharedMesh != null ? mf.sharedMesh.name : "";

    private static string Texture(Renderer r)
    {
        var m = r.sharedMaterial;
        // The leading space puts the texture name after the mesh name, as in "Mesh Tex".
        return m != null && m.HasProperty("_MainTex") && m.mainTexture != null ? " " + m.mainTexture.name : "";
    }

    // The way up to whatever holds the draw: the part that is seen is a child of the renderer, so
    // which prop or armour piece carried it is the question, not the spot inside it.
    private static string Path(Transform t, Transform stop)
    {
        var sb = new StringBuilder(t.name);
        // Each parent is put in front, up to the stop or the root; a null stop gives the full
        // path, for example "Player/Visual/Hammer".
        for (var p = t.parent; p != null && p != stop; p = p.parent) sb.Insert(0, p.name + "/");
        return sb.ToString();
    }
}
