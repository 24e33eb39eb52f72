using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content;

// A stone head for a construct's carry spot.
//
// Built at run time from the game's own stone pieces: a slab for the neck, a
// face, and a thin brow, with a faint light for eyes. The head's storage is
// kept in the construct's persisted item blob, and spills on the ground when
// the construct goes down.
internal static class ConstructHead
{
    // Vanilla pieces, copied at run time.
    internal const string FaceSource = "blackmarble_head_big01";
    internal const string StoneSource = "stone_wall_1x1";
    internal const string ChestSource = "piece_chest_wood";

    // Turn applied to the face piece.
    internal const float FaceTurn = 180f;

    // Screen heights at which the head drops to its far look and then culls.
    internal const float Lod1At = 0.12f;
    internal const float CullAt = 0.02f;

    // Logged once per session.
    private static bool _said;

    internal static int Built { get; private set; }
    internal static int Spilled { get; private set; }

    // The prefab by name, from the scene first and Jotunn second.
    private static GameObject Source(string name)
    {
        // The scene's prefab list wins; Jotunn's manager is asked only when the scene has none or
        // has no such name.
        GameObject source = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
        if (source == null) source = Jotunn.Managers.PrefabManager.Instance.GetPrefab(name);
        return source;
    }

    // The mesh renderers of one LOD level of a prefab, or every active mesh
    // renderer at level 0 on a prefab with no LODGroup.
    private static List<Renderer> Level(GameObject prefab, int level)
    {
        List<Renderer> renderers = new List<Renderer>();
        LODGroup group = prefab.GetComponentInChildren<LODGroup>();
        LOD[] lods = group != null ? group.GetLODs() : null;
        if (lods != null && lods.Length > 0)
        {
            // Asking past the last level clamps to it, so level 1 on a one-level LODGroup gives
            // the closest level again.
            int use = Mathf.Min(level, lods.Length - 1);
            foreach (Renderer part in lods[use].renderers)
            {
                // Only mesh renderers, because the copy needs a MeshFilter beside each one;
                // skinned or particle renderers are skipped.
                if (part is MeshRenderer && part != null) renderers.Add(part);
            }
            return renderers;
        }
        // A prefab with no LODGroup only has a first level.
        if (level > 0) return renderers;
        foreach (MeshRenderer part in prefab.GetComponentsInChildren<MeshRenderer>(true))
        {
            // Inactive children are left out so hidden variants of the piece do not show up in the
            // head; the prefab's own holder may be inactive, so only the prefab's own parts count.
            if (part != null && Shown(part.transform, prefab.transform)) renderers.Add(part);
        }
        return renderers;
    }

    private static bool Shown(Transform part, Transform root)
    {
        for (Transform at = part; at != null && at != root; at = at.parent)
            if (!at.gameObject.activeSelf) return false;
        return true;
    }

    // Copies renderers, not gameobjects, so nothing else the prefab carries
    // comes along. Each copy keeps its place, turn and scale relative to the
    // prefab's root.
    private static List<Renderer> Copy(GameObject prefab, Transform into, int level, bool shadows)
    {
        List<Renderer> out_ = new List<Renderer>();
        Transform root = prefab.transform;
        foreach (Renderer part in Level(prefab, level))
        {
            MeshFilter filter = part.GetComponent<MeshFilter>();
            if (filter == null || filter.sharedMesh == null) continue;

            GameObject copy = new GameObject("lod" + level.ToString());
            copy.layer = into.gameObject.layer;
            copy.transform.SetParent(into, false);
            // Placed relative to the prefab root, so the copy under `into` keeps the same layout
            // whatever the prefab's own world pose.
            copy.transform.localPosition = root.InverseTransformPoint(part.transform.position);
            copy.transform.localRotation = Quaternion.Inverse(root.rotation) * part.transform.rotation;
            Vector3 size = part.transform.lossyScale, host = root.lossyScale;
            // Dividing by the root's scale undoes it; the 0.0001 floor keeps a zero-scaled root
            // from dividing by zero.
            copy.transform.localScale = new Vector3(size.x / Mathf.Max(0.0001f, host.x), size.y / Mathf.Max(0.0001f, host.y), size.z / Mathf.Max(0.0001f, host.z));

            MeshFilter clone = copy.AddComponent<MeshFilter>();
            clone.sharedMesh = filter.sharedMesh;
            MeshRenderer renderer = copy.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = part.sharedMaterials;
            renderer.shadowCastingMode = shadows ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
            out_.Add(renderer);
        }
        return out_;
    }

    // One block, measured, stood on its centre at the size asked for. `even`
    // scales all axes by the smallest factor so the piece keeps its
    // proportions.
    //
    // `near` gets the closest level, `far` the next one, or the closest again
    // when the prefab has no second level. With no `far` list the second level
    // is discarded.
    private static bool Block(Transform shape, string source, Vector3 size, Vector3 centre, Quaternion turn, bool even, List<Renderer> near, List<Renderer> far)
    {
        GameObject prefab = Source(source);
        if (prefab == null) return false;
        GameObject copy = new GameObject(source);
        copy.layer = shape.gameObject.layer;
        copy.transform.SetParent(shape, false);
        copy.transform.localRotation = turn;

        List<Renderer> close = Copy(prefab, copy.transform, 0, true);
        // A prefab with no usable mesh leaves nothing behind and reports failure, so the caller
        // can try a fallback.
        if (close.Count == 0) { UnityEngine.Object.DestroyImmediate(copy); return false; }
        List<Renderer> distant = Copy(prefab, copy.transform, 1, false);

        var extent = VehicleLooks.Measure(copy.transform);
        // Factor per axis to reach the asked size, e.g. a 2 m wide stone asked to be 0.72 m gets
        // 0.36 on x; 0.01 guards a flat axis.
        Vector3 scale = new Vector3(size.x / Mathf.Max(0.01f, extent.size.x), size.y / Mathf.Max(0.01f, extent.size.y), size.z / Mathf.Max(0.01f, extent.size.z));
        if (even) { float all = Mathf.Min(scale.x, Mathf.Min(scale.y, scale.z)); scale = new Vector3(all, all, all); }
        copy.transform.localScale = scale;
        // Shifts by the scaled, turned bounds centre so the block's middle lands on `centre`, not
        // its pivot.
        copy.transform.localPosition = centre - turn * Vector3.Scale(extent.center, scale);

        near.AddRange(close);
        // Without its own far level the close renderers serve both levels of the group.
        if (far != null) far.AddRange(distant.Count > 0 ? distant : close);
        else foreach (Renderer part in distant) UnityEngine.Object.DestroyImmediate(part.gameObject);
        return true;
    }

    // Builds the head under the holder it sits on.
    internal static void Dress(Transform holder)
    {
        if (holder == null) return;
        GameObject shape = new GameObject("shape");
        shape.layer = holder.gameObject.layer;
        shape.transform.SetParent(holder, false);

        List<Renderer> near = new List<Renderer>(), far = new List<Renderer>();
        bool neck = Block(shape.transform, StoneSource, new Vector3(0.72f, 0.16f, 0.62f), new Vector3(0f, 0.08f, 0f), Quaternion.identity, false, near, far);
        bool face = Block(shape.transform, FaceSource, new Vector3(0.6f, 0.62f, 0.6f), new Vector3(0f, 0.47f, 0f), Quaternion.Euler(0f, FaceTurn, 0f), true, near, far);
        // Falls back to a plain stone block, slightly smaller and lower, when the face prefab
        // cannot be copied.
        if (!face) face = Block(shape.transform, StoneSource, new Vector3(0.46f, 0.5f, 0.46f), new Vector3(0f, 0.41f, 0f), Quaternion.identity, false, near, far);
        // The brow, shown close up only.
        bool brow = Block(shape.transform, StoneSource, new Vector3(0.64f, 0.08f, 0.16f), new Vector3(0f, 0.2f, 0.24f), Quaternion.identity, false, near, null);

        // With neither neck nor face there is no head to light or group, so eyes and LOD are
        // skipped and Built is not counted.
        if (!neck && !face)
        {
            if (!_said) { _said = true; Plugin.Log.LogWarning("The construct head could not copy any vanilla stone, so it shows plain. Said once."); }
            return;
        }

        LastLook = (face ? "face" : "") + (neck ? "+slab" : "") + (brow ? "+brow" : "");
        Eyes(shape.transform);

        // Headless servers render nothing, so the LOD group is only added where there is a screen.
        if (!Jotunn.Managers.GUIManager.IsHeadless() && near.Count > 0)
        {
            LODGroup group = shape.AddComponent<LODGroup>();
            group.SetLODs(new[]
            {
                new LOD(Lod1At, near.ToArray()), new LOD(CullAt, far.ToArray())
            });
            group.RecalculateBounds();
        }

        Built++;
    }

    // A faint cold light for the eyes, off until the body turns it on.
    private static void Eyes(Transform shape)
    {
        GameObject lamp = new GameObject("MP_ConstructEyes");
        lamp.transform.SetParent(shape, false);
        lamp.transform.localPosition = new Vector3(0f, 0.52f, 0.42f);

        Light light = lamp.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = new Color(0.55f, 0.82f, 1f);
        light.intensity = 0.9f;
        light.range = 2.5f;
        light.shadows = LightShadows.None;
        // Starts off; Shine turns it on by this name, so the name must match.
        light.enabled = false;
    }

    // Every head on the body lights together.
    internal static void Shine(Contraption body, bool on)
    {
        if (body == null) return;
        foreach (ContraptionPart part in body.Holders)
        {
            // Kind 22 marks a head holder; the same number is used by Has and ConstructHold.First.
            if (part == null || part.Kind != 22) continue;
            foreach (Light light in part.GetComponentsInChildren<Light>(true))
            {
                if (light == null || light.name != "MP_ConstructEyes") continue;
                // Only writes when the state differs, avoiding needless light toggles every check.
                if (light.enabled != on) light.enabled = on;
            }
        }
    }

    // The vanilla chest whose look and sounds the hold borrows.
    internal static Container Chest()
    {
        GameObject source = Source(ChestSource);
        return source != null ? source.GetComponentInChildren<Container>() : null;
    }

    internal static bool Has(Contraption body) => body != null && body.Of(22) > 0;

    // The hold's contents, read straight off the persisted blob.
    internal static Inventory Stored(ZDO zdo)
    {
        // 5 by 2 to match the size the live hold's container is given.
        Inventory inventory = new Inventory(Loc.Token("ct_hold_name"), null, 5, 2);
        byte[] blob = zdo?.GetByteArray(ZDOVars.s_items);
        // A missing or empty blob yields an empty inventory rather than a load error.
        if (blob != null && blob.Length > 0) inventory.Load(new ZPackage(blob));
        return inventory;
    }

    internal static int Items(Contraption body)
    {
        if (body == null || body.View == null || !body.View.IsValid()) return 0;
        // The live container when there is one, otherwise the stored blob.
        ConstructHold hold = body.GetComponent<ConstructHold>();
        Inventory live = hold != null && hold.Box != null ? hold.Box.GetInventory() : null;
        return live != null ? live.NrOfItems() : Stored(body.View.GetZDO()).NrOfItems();
    }

    internal static string Line(Contraption body) => Localization.instance.Localize("[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] ") + Loc.T("ct_hold_open", Items(body), RuneRestMath.HoldSlots());

    // Opens the construct's hold for the player.
    internal static bool Open(Contraption body, Player player)
    {
        if (!Has(body) || player == null) return false;
        if (!RuneRest.HeadsOn)
        {
            player.Message(MessageHud.MessageType.Center, Loc.T("ct_head_off"));
            return true;
        }
        ConstructHold hold = body.GetComponent<ConstructHold>();
        Container box = hold != null ? hold.Build() : null;
        // A false return happens only when the hold could not be built; with heads off the message
        // counts as handled.
        if (box == null) return false;
        box.Interact(player, false, false);
        return true;
    }

    // Drops everything the hold carries around the given spot and saves the
    // hold empty. Items without a drop prefab are not dropped.
    internal static int Spill(ZDO zdo, Vector3 at)
    {
        if (zdo == null || ObjectDB.instance == null) return 0;
        byte[] blob = zdo.GetByteArray(ZDOVars.s_items);
        // An empty blob is already clear.
        if (blob == null || blob.Length == 0) return 0;

        Inventory inventory = Stored(zdo);
        int dropped = 0;
        // Iterates a copy of the item list so the inventory is not walked while items are dropped.
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
        {
            if (item == null || item.m_dropPrefab == null) continue;
            // Scatters each stack within 0.6 m sideways and 0.6 m up, so drops do not stack in one
            // spot.
            Vector3 spot = at + Vector3.up * 0.6f + new Vector3(Random.Range(-0.6f, 0.6f), 0f, Random.Range(-0.6f, 0.6f));
            ItemDrop.DropItem(item, item.m_stack, spot, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            dropped++;
        }

        ZPackage empty = new ZPackage();
        // Saves an empty 5 by 2 inventory over the blob so the same items cannot spill twice;
        // skipped items are cleared too.
        new Inventory(Loc.Token("ct_hold_name"), null, 5, 2).Save(empty);
        zdo.Set(ZDOVars.s_items, empty.GetArray());
        Spilled += dropped;
        if (dropped > 0) Plugin.Log.LogInfo("A construct hold spilled " + dropped + " stacks at " + at.ToString("F1") + ".");
        return dropped;
    }

    // What was last built, for the console and reports.
    internal static string LastLook = "";
}
