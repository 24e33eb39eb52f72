/*
 * Builds the look, eye light and storage of a construct part on a contraption. Dress puts together
 * a shape from copies of stock prefab meshes, which Block fits into set boxes and sorts into two
 * LOD levels, and adds an eye light that starts off. ConstructHold sits on the contraption's
 * object and polls every half second. It builds a 5 by 2 Container on first need, keeps it at the
 * first part of Kind 22, and has Shine light the eyes while the body runs with units left. Stored,
 * Items and Spill read or empty the item data kept on the contraption's ZDO.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using Vehicle = Jotunn.Managers.GUIManager;

namespace CysaRa.Content;

internal static class ConstructHead
{
    internal const string FaceSource = "blackmarble_head_big01";
    internal const string StoneSource = "stone_wall_1x1";
    internal const string ChestSource = "piece_chest_wood";

    /// <summary>
    /// Yaw in degrees given to the face copy.
    /// </summary>
    internal const float FaceTurn = 180f;
    /// <summary>
    /// LOD screen-height thresholds: the near level shows down to 12% of screen height and the far
    /// level down to 2%. Below that the shape is culled.
    /// </summary>
    internal const float Lod1At = 0.12f;
    internal const float CullAt = 0.02f;

    private static bool _said;

    /// <summary>
    /// Number of shapes Dress finished, and the running total of stacks Spill has dropped.
    /// </summary>
    internal static int Built { get; private set; }
    internal static int Spilled { get; private set; }
    /// <summary>
    /// Which blocks the last finished Dress used, for example face+slab+brow.
    /// </summary>
    internal static string LastLook = "";

    /// <summary>
    /// Looks in the live scene first and falls back to Jotunn's prefab manager, so a lookup before
    /// ZNetScene exists can still succeed; null when neither has the prefab.
    /// </summary>
    private static GameObject Source(string name)
    {
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
        if (prefab == null)
        {
            prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(name);
        }

        return prefab;
    }

    /// <summary>
    /// With an LODGroup, a level past the last one is clamped to it, so asking for level 1 on a
    /// one-level group returns level 0 again. Without one, level 0 takes every mesh renderer whose
    /// chain up to the prefab is active, and higher levels get an empty list.
    /// </summary>
    private static List<Renderer> Level(GameObject prefab, int level)
    {
        var picked = new List<Renderer>();
        LODGroup group = prefab.GetComponentInChildren<LODGroup>();
        LOD[] lods = group != null ? group.GetLODs() : null;
        if (lods != null && lods.Length > 0)
        {
            int at = Mathf.Min(level, lods.Length - 1);
            foreach (Renderer one in lods[at].renderers)
            {
                if (one is MeshRenderer && one != null)
                {
                    picked.Add(one);
                }
            }

            return picked;
        }

        if (level > 0)
        {
            return picked;
        }

        foreach (MeshRenderer one in prefab.GetComponentsInChildren<MeshRenderer>(true))
        {
            if (one != null && Shown(one.transform, prefab.transform))
            {
                picked.Add(one);
            }
        }

        return picked;
    }

    /// <summary>
    /// True when the transform and every parent below root are activeSelf; the root's own flag is
    /// not checked.
    /// </summary>
    private static bool Shown(Transform one, Transform root)
    {
        for (Transform at = one; at != null && at != root; at = at.parent)
        {
            if (!at.gameObject.activeSelf)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Each picked renderer with a mesh becomes a bare child of into, placed relative to the prefab
    /// root. The copy carries only a MeshFilter and a MeshRenderer, not the prefab's other
    /// components.
    /// </summary>
    private static List<Renderer> Copy(GameObject prefab, Transform into, int level, bool shadows)
    {
        var made = new List<Renderer>();
        Transform root = prefab.transform;
        foreach (Renderer source in Level(prefab, level))
        {
            MeshFilter filter = source.GetComponent<MeshFilter>();
            if (filter == null || filter.sharedMesh == null)
            {
                continue;
            }

            var piece = new GameObject("lod" + level) { layer = into.gameObject.layer };
            piece.transform.SetParent(into, false);
            piece.transform.localPosition = root.InverseTransformPoint(source.transform.position);
            piece.transform.localRotation = Quaternion.Inverse(root.rotation) * source.transform.rotation;

            // World scale divided by the root's, with a 0.0001 floor against a zero axis: a part
            // at scale 2 under a root at 0.5 becomes 4.
            Vector3 scale = source.transform.lossyScale;
            Vector3 holder = root.lossyScale;
            piece.transform.localScale = new Vector3(scale.x / Mathf.Max(0.0001f, holder.x), scale.y / Mathf.Max(0.0001f, holder.y), scale.z / Mathf.Max(0.0001f, holder.z));

            piece.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
            var made1 = piece.AddComponent<MeshRenderer>();
            // Materials are shared with the prefab, not duplicated.
            made1.sharedMaterials = source.sharedMaterials;
            made1.shadowCastingMode = shadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
            made.Add(made1);
        }

        return made;
    }

    /// <summary>
    /// Copies one prefab under shape, turned by turn, sized to fit size and centred on centre.
    /// Level-0 copies go to near and level-1 copies to far. Returns false when the prefab is
    /// missing or has no level-0 mesh, and leaves nothing behind in that case.
    /// </summary>
    private static bool Block(Transform shape, string source, Vector3 size, Vector3 centre, Quaternion turn, bool even, List<Renderer> near, List<Renderer> far)
    {
        GameObject prefab = Source(source);
        if (prefab == null)
        {
            return false;
        }

        var holder = new GameObject(source) { layer = shape.gameObject.layer };
        holder.transform.SetParent(shape, false);
        holder.transform.localRotation = turn;

        List<Renderer> now = Copy(prefab, holder.transform, 0, true);
        if (now.Count == 0)
        {
            UnityEngine.Object.DestroyImmediate(holder);
            return false;
        }

        // Level-1 copies cast no shadows.
        List<Renderer> further = Copy(prefab, holder.transform, 1, false);

        Bounds box = VehicleLooks.Measure(holder.transform);
        // Per-axis factor from the measured size to the target, floored at 0.01 against flat
        // bounds. With even set, the smallest factor is used on every axis, so the copy keeps its
        // proportions and fits inside size. Bounds of 1.2 by 0.6 by 0.3 against 0.6 by 0.62 by 0.6
        // give 0.5, 1.03 and 2, and 0.5 is used.
        Vector3 scale = new(size.x / Mathf.Max(0.01f, box.size.x), size.y / Mathf.Max(0.01f, box.size.y), size.z / Mathf.Max(0.01f, box.size.z));
        if (even)
        {
            float grow = Mathf.Min(scale.x, Mathf.Min(scale.y, scale.z));
            scale = new Vector3(grow, grow, grow);
        }

        holder.transform.localScale = scale;
        // Moves the holder back by the bounds centre, scaled and turned the same way the holder
        // is, so that centre lands on centre.
        holder.transform.localPosition = centre - (turn * Vector3.Scale(box.center, scale));

        near.AddRange(now);
        // A prefab with no level-1 meshes reuses its level-0 copies at the far level. With far
        // null the block is near-only, so its level-1 copies are destroyed.
        if (far != null)
        {
            far.AddRange(further.Count > 0 ? further : now);
        }
        else
        {
            foreach (Renderer spare in further)
            {
                UnityEngine.Object.DestroyImmediate(spare.gameObject);
            }
        }

        return true;
    }

    /// <summary>
    /// Builds the shape under holder: a flat stone slab, a face from FaceSource or a stone block
    /// when that is missing, and a stone brow that shows only at the near level.
    /// </summary>
    internal static void Dress(Transform holder)
    {
        if (holder == null)
        {
            return;
        }

        var shape = new GameObject("shape") { layer = holder.gameObject.layer };
        shape.transform.SetParent(holder, false);

        var near = new List<Renderer>();
        var far = new List<Renderer>();

        bool slab = Block(shape.transform, StoneSource, new Vector3(0.72f, 0.16f, 0.62f), new Vector3(0f, 0.08f, 0f), Quaternion.identity, false, near, far);
        bool face = Block(shape.transform, FaceSource, new Vector3(0.6f, 0.62f, 0.6f), new Vector3(0f, 0.47f, 0f), Quaternion.Euler(0f, FaceTurn, 0f), true, near, far);
        if (!face)
        {
            face = Block(shape.transform, StoneSource, new Vector3(0.46f, 0.5f, 0.46f), new Vector3(0f, 0.41f, 0f), Quaternion.identity, false, near, far);
        }

        bool brow = Block(shape.transform, StoneSource, new Vector3(0.64f, 0.08f, 0.16f), new Vector3(0f, 0.2f, 0.24f), Quaternion.identity, false, near, null);

        // With neither slab nor face, no eye light is added, no LODGroup is made and Built does
        // not count the shape.
        if (!slab && !face)
        {
            if (!_said)
            {
                _said = true;
                Plugin.Log.LogWarning("The construct head could not copy any vanilla stone, so it shows plain. Said once.");
            }

            return;
        }

        LastLook = (face ? "face" : "") + (slab ? "+slab" : "") + (brow ? "+brow" : "");

        Eyes(shape.transform);

        // The LODGroup is skipped on a headless run, as Vehicle.IsHeadless reports it, and when
        // nothing was copied.
        if (!Vehicle.IsHeadless() && near.Count > 0)
        {
            var group = shape.AddComponent<LODGroup>();
            group.SetLODs(new[] { new LOD(Lod1At, near.ToArray()), new LOD(CullAt, far.ToArray()) });
            group.RecalculateBounds();
        }

        ++Built;
    }

    /// <summary>
    /// Adds the point light that Shine finds by its name; it starts switched off.
    /// </summary>
    private static void Eyes(Transform shape)
    {
        var eyes = new GameObject("MP_ConstructEyes");
        eyes.transform.SetParent(shape, false);
        eyes.transform.localPosition = new Vector3(0f, 0.52f, 0.42f);

        var light = eyes.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = new Color(0.55f, 0.82f, 1f);
        light.intensity = 0.9f;
        light.range = 2.5f;
        light.shadows = LightShadows.None;
        light.enabled = false;
    }

    /// <summary>
    /// Switches the eye lights in every part of Kind 22 on the body, touching only lights whose
    /// state differs from on.
    /// </summary>
    internal static void Shine(Contraption body, bool on)
    {
        if (body == null)
        {
            return;
        }

        foreach (ContraptionPart part in body.Holders)
        {
            if (part == null || part.Kind != 22)
            {
                continue;
            }

            foreach (Light light in part.GetComponentsInChildren<Light>(true))
            {
                if (light != null && light.name == "MP_ConstructEyes" && light.enabled != on)
                {
                    light.enabled = on;
                }
            }
        }
    }

    /// <summary>
    /// The Container of the ChestSource prefab, whose background and effects Build copies; null
    /// when the prefab cannot be found.
    /// </summary>
    internal static Container Chest()
    {
        GameObject prefab = Source(ChestSource);
        return prefab != null ? prefab.GetComponentInChildren<Container>() : null;
    }

    /// <summary>
    /// True when Of(22) gives more than zero; a null body gives false.
    /// </summary>
    internal static bool Has(Contraption body) => body != null && body.Of(22) > 0;

    /// <summary>
    /// Rebuilds a 5 by 2 inventory from the item bytes on the ZDO. A null ZDO or no data gives an
    /// empty inventory, never null.
    /// </summary>
    internal static Inventory Stored(ZDO zdo)
    {
        var inventory = new Inventory(Loc.Token("ct_hold_name"), null, 5, 2);
        byte[] data = zdo?.GetByteArray(ZDOVars.s_items, null);
        if (data != null && data.Length > 0)
        {
            inventory.Load(new ZPackage(data));
        }

        return inventory;
    }

    internal static int Items(Contraption body)
    {
        if (body == null || body.View == null || !body.View.IsValid())
        {
            return 0;
        }

        // The live container's inventory is used once the box exists; otherwise the items are read
        // from the ZDO.
        var hold = body.GetComponent<ConstructHold>();
        Inventory inventory = hold != null && hold.Box != null ? hold.Box.GetInventory() : null;
        inventory ??= Stored(body.View.GetZDO());
        return inventory.NrOfItems();
    }

    internal static string Line(Contraption body)
    {
        // Hover line with the key hint, the item count from Items and the slot total from
        // RuneRestMath.HoldSlots.
        return Localization.instance.Localize("[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] ") + Loc.T("ct_hold_open", Items(body), RuneRestMath.HoldSlots());
    }

    /// <summary>
    /// Returns true when the use was handled, including when heads are off and only a message is
    /// shown. Returns false when Has is false, there is no player or the box cannot be built.
    /// </summary>
    internal static bool Open(Contraption body, Player player)
    {
        if (!Has(body) || player == null)
        {
            return false;
        }

        if (!RuneRest.HeadsOn)
        {
            player.Message(MessageHud.MessageType.Center, Loc.T("ct_head_off"));
            return true;
        }

        var hold = body.GetComponent<ConstructHold>();
        Container box = hold != null ? hold.Build() : null;
        if (box == null)
        {
            return false;
        }

        box.Interact(player, false, false);
        return true;
    }

    /// <summary>
    /// Drops every stored stack that has a drop prefab near at, empties the stored items, and
    /// returns how many stacks were dropped.
    /// </summary>
    internal static int Spill(ZDO zdo, Vector3 at)
    {
        if (zdo == null || ObjectDB.instance == null)
        {
            return 0;
        }

        byte[] data = zdo.GetByteArray(ZDOVars.s_items, null);
        if (data == null || data.Length == 0)
        {
            return 0;
        }

        Inventory inventory = Stored(zdo);
        var count = 0;
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
        {
            if (item == null || item.m_dropPrefab == null)
            {
                continue;
            }

            // Each stack lands 0.6 above at, scattered up to 0.6 either way on x and z, with a
            // random yaw.
            var spot = at + (Vector3.up * 0.6f) + new Vector3(UnityEngine.Random.Range(-0.6f, 0.6f), 0f, UnityEngine.Random.Range(-0.6f, 0.6f));
            ItemDrop.DropItem(item, item.m_stack, spot, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            ++count;
        }

        // The saved items are replaced by an empty 5 by 2 inventory, so a second Spill on the same
        // ZDO drops nothing.
        var empty = new ZPackage();
        new Inventory(Loc.Token("ct_hold_name"), null, 5, 2).Save(empty);
        zdo.Set(ZDOVars.s_items, empty.GetArray());
        Spilled += count;
        if (count > 0)
        {
            Plugin.Log.LogInfo("A construct hold spilled " + count + " stacks at " + at.ToString("F1") + ".");
        }

        return count;
    }
}

/// <summary>
/// Per-contraption component that keeps the hold container and the eye lights in step with the
/// body.
/// </summary>
internal sealed class ConstructHold : MonoBehaviour
{
    private ZNetView _view;
    private Contraption _body;
    private Container _box;
    private ContraptionPart _head;

    internal Container Box => _box;
    internal bool Lit { get; private set; }

    private void Awake()
    {
        _view = GetComponent<ZNetView>();
        _body = GetComponent<Contraption>();
        // Without a ZNetView that has a ZDO, or without a Contraption, the component switches
        // itself off and never polls.
        if (_view == null || _view.GetZDO() == null || _body == null)
        {
            enabled = false;
            return;
        }

        // Polls every 0.5 s after a random first delay of 0.3 to 0.9 s, so holds loaded together
        // do not all poll on the same frame.
        InvokeRepeating(nameof(Check), UnityEngine.Random.Range(0.3f, 0.9f), 0.5f);
    }

    private void Check()
    {
        if (_view == null || !_view.IsValid() || _body == null)
        {
            return;
        }

        bool has = ConstructHead.Has(_body);
        // The box is built the first time a part of Kind 22 is present while heads are on; nothing
        // here removes it if the part goes away.
        if (has && _box == null && RuneRest.HeadsOn)
        {
            Build();
        }

        // The eyes shine only when there is a part of Kind 22, heads are on, the body is running
        // and Units is above zero.
        bool on = has && RuneRest.HeadsOn && _body.Running && _body.Units > 0f;

        ContraptionPart head = First(_body);
        if (_box != null && head != null)
        {
            // The part moves with the body; the box follows it.
            _box.transform.localPosition = transform.InverseTransformPoint(head.transform.position);
        }

        // Shine is called when the lit state changes, or while lit when the first part of Kind 22
        // is a different one, so a new part gets its light turned on.
        if (on != Lit || (on && head != _head))
        {
            Lit = on;
            _head = head;
            ConstructHead.Shine(_body, on);
        }
    }

    /// <summary>
    /// First part of Kind 22 in the body's Holders, or null.
    /// </summary>
    private static ContraptionPart First(Contraption body)
    {
        foreach (ContraptionPart part in body.Holders)
        {
            if (part != null && part.Kind == 22)
            {
                return part;
            }
        }

        return null;
    }

    /// <summary>
    /// Builds the hold once and returns the same Container on later calls; null while the ZNetView
    /// is not valid.
    /// </summary>
    internal Container Build()
    {
        if (_box != null)
        {
            return _box;
        }

        if (_view == null || !_view.IsValid())
        {
            return null;
        }

        var holder = new GameObject("MP_ConstructHold");
        // The object stays inactive while the Container is added and set up, so its Awake runs
        // only at SetActive(true), with these fields already in place.
        holder.SetActive(false);
        holder.transform.SetParent(transform, false);
        ContraptionPart head = First(_body);
        // Placed at the first part of Kind 22, or 0.5 above the body's origin when there is none.
        holder.transform.localPosition = head != null ? transform.InverseTransformPoint(head.transform.position) : Vector3.up * 0.5f;

        var box = holder.AddComponent<Container>();
        box.m_name = Loc.Token("ct_hold_name");
        box.m_width = 5;
        box.m_height = 2;
        box.m_privacy = Container.PrivacySetting.Public;
        box.m_checkGuardStone = true;
        // The body's ZNetView is given as the root object override; Stored and Spill read items
        // from that view's ZDO under the s_items key.
        box.m_rootObjectOverride = _view;

        Container stock = ConstructHead.Chest();
        // Without the chest prefab the box still works, only without its background and its open
        // and close effects.
        if (stock != null)
        {
            box.m_bkg = stock.m_bkg;
            box.m_openEffects = stock.m_openEffects;
            box.m_closeEffects = stock.m_closeEffects;
        }

        holder.SetActive(true);
        _box = box;
        return _box;
    }
}
