using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content;

// Places the Vordr model in the world beside the player, to check that the
// bundle loads and the model comes out whole.
//
// When the boss is switched on, the real boss is summoned instead. Otherwise
// the model stands as scenery only: no health, no mind, nothing to fight.

internal static class VordrTest
{
    private const string PrefabName = "MP_Vordr";
    private static GameObject _shown;

    internal static List<string> Spawn()
    {
        var message = new List<string>();

        // Summon him through the boss itself if it's on, so this finds out whether the
        // thing we actually ship comes out sane, not just the bundle.
        if (Vordr.On)
        {
            return Vordr.Summon();
        }

        var bundle = Bundles.Open(Vordr.BundleFile);
        if (bundle == null)
        {
            message.Add("The Vordr bundle did not open, so he is unavailable. The log says which way it failed.");
            return message;
        }

        var assets = bundle.GetAllAssetNames();
        message.Add("Bundle opened, " + assets.Length + " assets: " + string.Join(", ", assets));

        var prefab = Bundles.Prefab(Vordr.BundleFile, PrefabName);
        if (prefab == null)
        {
            message.Add("The bundle opened but " + PrefabName + " was not in it.");
            return message;
        }

        var player = Player.m_localPlayer;
        if (player == null)
        {
            message.Add("Loaded the prefab, but there is no player to put it beside.");
            return message;
        }

        if (_shown != null)
        {
            // The old instance is destroyed before a new one is raised, so at most one test Vordr
            // stands at a time and Clear always knows which to remove.
            Object.Destroy(_shown);
            _shown = null;
            message.Add("Cleared the one that was already standing there.");
        }

        // Nine metres in front of the player, the way they are looking.
        var forward = player.transform.position + player.transform.forward * 9f;
        // Instantiating a bundle prefab can throw on bad assets; catching here turns that into a
        // message line rather than aborting the command.
        try
        {
            _shown = BossOrigin.Raise(prefab, forward,
                Quaternion.LookRotation(-player.transform.forward));
        }
        catch (System.Exception e)
        {
            message.Add("Instantiating it threw: " + e.Message);
            return message;
        }

        if (_shown == null)
        {
            message.Add("Instantiating it gave nothing back.");
            return message;
        }

        int skinned = 0, triangles = 0, bones = 0;
        foreach (var smr in _shown.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            skinned++;
            // The triangles array holds three indices per triangle, so a mesh with an index count
            // of 3000 reports 1000 triangles.
            if (smr.sharedMesh != null)  triangles += smr.sharedMesh.triangles.Length / 3;
            // Bones keeps the largest count seen on any one part, not a sum across parts.
            if (smr.bones != null && smr.bones.Length > bones)  bones = smr.bones.Length;

            var shader = smr.sharedMaterial != null ? smr.sharedMaterial.shader : null;
            // Unity swaps in this shader when a material's shader failed to load, which is why the
            // name alone is enough to flag it.
            if (shader != null && shader.name == "Hidden/InternalErrorShader")
            {
                message.Add("Warning: " + smr.gameObject.name + " has a broken shader, so it will draw magenta.");
            }
        }

        message.Add("He stands " + Mathf.RoundToInt(Height(_shown)) + " m tall, "
            + skinned + " skinned parts, " + triangles + " triangles, " + bones + " bones.");
        message.Add("He is scenery only: no health, no mind of his own, nothing to fight yet. Turn Vordr boss on for the real one.");
        return message;
    }

    private static float Height(GameObject go)
    {
        // With no renderers the starting bounds are never used and Height returns 0.
        var bounds = new Bounds(go.transform.position, Vector3.zero);
        bool first = true;
        foreach (var r in go.GetComponentsInChildren<Renderer>(true))
        {
            // The first renderer's bounds replace the seed rather than encapsulating it, so the
            // object's pivot does not stretch the height.
            if (first) { bounds = r.bounds; first = false; }
            else bounds.Encapsulate(r.bounds);
        }
        return first ? 0f : bounds.size.y;
    }

    internal static List<string> Clear()
    {
        var message = new List<string>();
        if (_shown == null)
        {
            message.Add("There is no test Vordr standing about.");
            return message;
        }
        Object.Destroy(_shown);
        _shown = null;
        message.Add("Cleared him.");
        return message;
    }
}
