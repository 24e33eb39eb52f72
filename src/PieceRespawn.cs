/*
 * Makes a networked piece rebuild from its saved data by dropping its local instance. Rebuild
 * returns false and changes nothing if the view, its data or the scene is missing.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

internal static class PieceRespawn
{
    private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> SceneInstances =
        SafeAccess.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");

    // Takes the local object out of the scene instance table before releasing it.
    internal static bool Rebuild(ZNetView view)
    {
        ZNetScene scene = ZNetScene.instance;
        if (view == null || !view.IsValid() || scene == null || SceneInstances == null) return false;
        ZDO zdo = view.GetZDO();
        SceneInstances.Invoke(scene).Remove(zdo);
        view.ResetZDO();
        // Cleared so the data counts as not yet created once the object is gone.
        zdo.Created = false;
        Object.Destroy(view.gameObject);
        return true;
    }
}
