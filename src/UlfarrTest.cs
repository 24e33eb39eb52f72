using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Stand Ulfarr in the room as a statue beside the player, and clear him and any Ulfarr near the player again.
///
/// The copy is remembered by being the last one made, so a second spawn replaces it rather than adding another.
/// </summary>
internal static class UlfarrTest
{
    private const string PrefabName = "MP_Ulfarr";

    /// <summary>How far the clear reaches for any other Ulfarr, beyond the copy it remembers itself.</summary>
    private const float ClearReach = 200f;

    /// <summary>
    /// Only the last copy made is remembered. Older ones are reached only by the radius search in
    /// Clear.
    /// </summary>
    private static GameObject _shown;

    /// <summary>Put one in the room and say what it is made of.</summary>
    internal static List<string> Spawn()
    {
        List<string> says = new List<string>();

        // With the boss switched on, the real one is summoned instead.
        if (Ulfarr.On)
        {
            // Summon's own messages are returned, and the list built above goes unused.
            return Ulfarr.Summon();
        }

        GameObject prefab = Ulfarr.Model();

        if (prefab == null)
        {
            says.Add("The Ulfarr bundle has no MP_Ulfarr in it, so he is unavailable. The log says which way it failed.");

            return says;
        }

        Player player = Player.m_localPlayer;

        if (player == null)
        {
            says.Add("Loaded the prefab, but there is no player to put it beside.");

            return says;
        }

        if (_shown != null)
        {
            Object.Destroy(_shown);
            _shown = null;
            says.Add("Cleared the one that was already standing there.");
        }

        // Seven metres out, facing the player.
        Vector3 at = player.transform.position + (player.transform.forward * 7f);

        try
        {
            _shown = Object.Instantiate(prefab, at, Quaternion.LookRotation(-player.transform.forward));

            // Scaled the way the boss's body is.
            _shown.transform.localScale = Vector3.one * Ulfarr.BodyScale;
        }
        catch (System.Exception ex)
        {
            says.Add("Instantiating it threw: " + ex.Message);

            return says;
        }

        if (_shown == null)
        {
            says.Add("Instantiating it gave nothing back.");

            return says;
        }

        int rigs = 0;
        int tris = 0;
        int bones = 0;

        foreach (SkinnedMeshRenderer r in _shown.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            rigs++;
            r.updateWhenOffscreen = true; // so it still draws when its bounds are off screen

            if (r.sharedMesh != null)
            {
                // The triangles array holds three indices per triangle.
                tris += r.sharedMesh.triangles.Length / 3;
            }

            if (r.bones != null && r.bones.Length > bones)
            {
                bones = r.bones.Length;
            }

            if (r.sharedMaterial != null && r.sharedMaterial.shader != null &&
                r.sharedMaterial.shader.name == "Hidden/InternalErrorShader")
            {
                says.Add($"Warning: {r.gameObject.name} has a broken shader, so it will draw magenta.");
            }
        }

        says.Add($"He stands there as a statue with his arms out, {rigs} skinned parts, {tris} triangles, {bones} bones.");
        says.Add("He is scenery only: no health, no behaviour, nothing to fight yet. Turn Ulfarr boss on for the real one.");

        return says;
    }

    /// <summary>Put him away, and anything else of his that is still standing in reach.</summary>
    internal static List<string> Clear()
    {
        List<string> says = new List<string>();

        if (_shown != null)
        {
            Object.Destroy(_shown);
            _shown = null;
            says.Add("Cleared the statue.");
        }

        Player player = Player.m_localPlayer;

        if (player == null || ZNetScene.instance == null)
        {
            if (says.Count == 0)
            {
                says.Add("There is no test Ulfarr standing about.");
            }

            return says;
        }

        // Any Ulfarr in reach, not only the one this file made.
        Vector3 from = player.transform.position;
        int vanished = 0;

        // Iterates over a copy, because destroying characters during the loop can change the
        // game's own list.
        foreach (Character c in new List<Character>(Character.GetAllCharacters()))
        {
            // Distance is checked against ClearReach inclusively: one standing exactly 200 m away
            // is still cleared.
            if (c == null || !Ulfarr.Is(c) || Vector3.Distance(c.transform.position, from) > ClearReach)
            {
                continue;
            }

            // Only the owner can destroy a networked object, so ownership is claimed first where it is not held.
            ZNetView view = c.GetComponent<ZNetView>();

            if (view == null || !view.IsValid())
            {
                continue;
            }

            if (!view.IsOwner())
            {
                view.ClaimOwnership();
            }

            ZNetScene.instance.Destroy(c.gameObject);
            vanished++;
        }

        // The pack count is added to the message, so a clear that finds only the pack still
        // reports something.
        int froze = UlfarrPowers.Dismiss(from, ClearReach, claim: true);

        // The "none found" line appears only when nothing at all was cleared, including the
        // remembered statue.
        if (vanished == 0 && froze == 0 && says.Count == 0)
        {
            says.Add($"There is no Ulfarr within {Mathf.RoundToInt(ClearReach)} m of you.");
        }
        else if (vanished > 0 || froze > 0)
        {
            says.Add($"Sent {vanished} of him and {froze} of his pack away, with no loot and no tale told.");
        }

        return says;
    }
}
