/*
 * Reshapes two prefabs out of vanilla parts. Rack adds two poles, two beams and three bronze
 * weapons under one box collider. Board lifts the existing top onto two legs. Both stop early if
 * the first part cannot be placed, and each new collider takes the layer of the prefab's
 * "collider" child when it has one.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

internal static class PieceLooks
{
    private static readonly string[] RackWeapons = {"SpearBronze", "AxeBronze", "SwordBronze"};

    internal static void Rack(GameObject prefab)
    {
        if (prefab == null) return;
        Transform root = prefab.transform;
        // Hide runs only after the first pole was placed, so a missing part leaves the prefab as
        // it was.
        if (VanillaParts.Place("wood_pole", "New", root, new Vector3(-0.62f, 0.7f, 0f), new Vector3(0.14f, 1.4f, 0.14f)) == null) return;
        VanillaParts.Hide(root, "New");
        VanillaParts.Place("wood_pole", "New", root, new Vector3(0.62f, 0.7f, 0f), new Vector3(0.14f, 1.4f, 0.14f));
        VanillaParts.Place("wood_beam", "new", root, new Vector3(0f, 1.22f, -0.02f), new Vector3(1.38f, 0.12f, 0.12f));
        VanillaParts.Place("wood_beam", "new", root, new Vector3(0f, 0.35f, -0.02f), new Vector3(1.38f, 0.1f, 0.1f));
        // Weapons sit at x = -0.38, 0 and 0.38. The spear tilts 82° and the others -98°, then
        // Ground drops each one to 0.02 above the base.
        for (int i = 0; i < RackWeapons.Length; i++)
            VanillaParts.Ground(VanillaParts.Copy(RackWeapons[i], "attach", root,
                new Vector3(-0.38f + 0.38f * i, 0f, 0.2f), Quaternion.Euler(RackWeapons[i] == "SpearBronze" ? 82f : -98f, 0f, 0f), Vector3.one), root, 0.02f);
        Transform own = root.Find("collider");
        VanillaParts.Solid(root, "rack_collider", new Vector3(0f, 0.7f, 0.05f), new Vector3(1.4f, 1.4f, 0.4f), own != null ? own.gameObject.layer : prefab.layer);
    }

    internal static void Board(GameObject prefab)
    {
        if (prefab == null) return;
        Transform root = prefab.transform;
        Transform top = root.Find("New");
        if (top == null) return;
        if (VanillaParts.Place("wood_pole", "New", root, new Vector3(-0.44f, 0.5f, -0.07f), new Vector3(0.09f, 1f, 0.09f)) == null) return;
        VanillaParts.Place("wood_pole", "New", root, new Vector3(0.44f, 0.5f, -0.07f), new Vector3(0.09f, 1f, 0.09f));
        // The top, canvas and own collider all rise by 0.75 so they stay aligned. The legs'
        // collider spans 0 to 0.74 below them.
        Vector3 down = new Vector3(0f, 0.75f, 0f);
        top.localPosition += down;
        Transform canvas = root.Find("Canvas");
        if (canvas != null) canvas.localPosition += down;
        Transform own = root.Find("collider");
        if (own != null) own.localPosition += down;
        VanillaParts.Solid(root, "legs_collider", new Vector3(0f, 0.37f, -0.07f), new Vector3(1f, 0.74f, 0.1f), own != null ? own.gameObject.layer : prefab.layer);
    }
}
