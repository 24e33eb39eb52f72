using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
///     The painter's table, a bench the player places with the hammer and where armour is painted. It is
///     cloned from a table the game already has and dressed with the game's own prefabs, so losing any one
///     of them only loses that prop.
/// </summary>
internal static class PaintTable
{
    internal const string PrefabName = "MP_PaintTable";

    // How far from a placed table a point may be and still count as near it.
    internal const float Reach = 6f;

    /// <summary>
    /// Tried in this order; the first one the game has and that clones becomes the painter's table.
    /// </summary>
    private static readonly string[] TableBases = { "piece_table", "piece_tablesquare", "piece_table_oak", "piece_workbench" };

    private static readonly List<PaintTableStand> Stands = new();
    private static readonly List<Piece> Pieces = new();
    private static bool _registered;

    internal static string Name => Loc.Token("armpaint_table_name");

    /// <summary>
    ///     Makes the table once: clones the first table the game has, dresses it, and registers it as a
    ///     hammer piece built at the workbench.
    /// </summary>
    internal static void Register()
    {
        if (_registered)
        {
            return;
        }

        // Set before the work so a failure part way through is not retried on a later call.
        _registered = true;
        try
        {
            GameObject clone = null;
            foreach (string source in TableBases)
            {
                if (PrefabManager.Instance.GetPrefab(source) == null)
                {
                    continue;
                }

                clone = PrefabManager.Instance.CreateClonedPrefab(PrefabName, source);
                if (clone != null)
                {
                    break;
                }
            }

            if (clone == null)
            {
                Plugin.Log.LogWarning("Could not clone a table for the painter's table, so armour painting has no table this session.");
                return;
            }

            // The painter's table is no crafting station, so the station the cloned table had comes off.
            CraftingStation station = clone.GetComponent<CraftingStation>();
            if (station != null)
            {
                UnityEngine.Object.DestroyImmediate(station);
            }

            Dress(clone);
            clone.AddComponent<PaintTableStand>();

            Piece piece = clone.GetComponent<Piece>();
            Sprite icon = Draw(clone);
            if (piece != null && icon != null)
            {
                piece.m_icon = icon;
            }

            CustomPiece custom = new(clone, false, new PieceConfig
            {
                Name = Name,
                Description = Loc.Token("armpaint_table_desc"),
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Crafting,
                CraftingStation = CraftingStations.Workbench,
                Requirements =
                [
                    new RequirementConfig
                    {
                        Item = "Wood",
                        Amount = 10,
                        Recover = true,
                    },
                    new RequirementConfig
                    {
                        Item = "Raspberry",
                        Amount = 5,
                        Recover = true,
                    },
                    new RequirementConfig
                    {
                        Item = "Blueberries",
                        Amount = 5,
                        Recover = true,
                    },
                    new RequirementConfig
                    {
                        Item = "Coal",
                        Amount = 4,
                        Recover = true,
                    },
                    new RequirementConfig
                    {
                        Item = "Resin",
                        Amount = 4,
                        Recover = true,
                    },
                ],
            });
            if (custom.Piece != null)
            {
                Pieces.Add(custom.Piece);
            }

            if (PieceManager.Instance.AddPiece(custom))
            {
                Plugin.Log.LogInfo("Registered the painter's table.");
            }

            // Subscribed only after the piece exists, so Apply always has the piece in Pieces to
            // switch on or off.
            ConfigSync.Changed += Apply;
            PieceManager.OnPiecesRegistered += Apply;
            // Runs once now so the piece starts in step with the current setting.
            Apply();
        }
        catch (Exception err)
        {
            // Any failure leaves the game running without the table; only the message is logged.
            Plugin.Log.LogWarning("Could not make the painter's table, so armour painting has no table this session. " + err.Message);
        }
    }

    /// <summary>
    ///     While the feature is off the piece cannot be built, and a table already placed is left where it
    ///     stands but does nothing, the panel refuses.
    /// </summary>
    internal static void Apply()
    {
        // Only the piece's enabled flag changes, tables already placed stay and are refused by the
        // stand itself.
        bool on = ArmourPaint.On;
        foreach (Piece piece in Pieces)
        {
            if (piece != null)
            {
                piece.m_enabled = on;
            }
        }
    }

    internal static void Add(PaintTableStand stand)
    {
        // A stand enabled twice is listed once, so Nearest never weighs the same table twice.
        if (stand != null && !Stands.Contains(stand))
        {
            Stands.Add(stand);
        }
    }

    internal static void Remove(PaintTableStand stand)
    {
        Stands.Remove(stand);
    }

    /// <summary>
    ///     The nearest placed table to a point, within <see cref="Reach"/>. Entries the game has already
    ///     destroyed are dropped while looking.
    /// </summary>
    internal static PaintTableStand Nearest(Vector3 position)
    {
        PaintTableStand best = null;
        float bestDistance = Reach;
        // Walks backwards so RemoveAt does not shift entries still to be visited.
        for (int i = Stands.Count - 1; i >= 0; i--)
        {
            PaintTableStand stand = Stands[i];
            // Unity's null check, true for a stand the game has destroyed but the list still
            // holds.
            if (stand == null)
            {
                Stands.RemoveAt(i);
                continue;
            }

            // A stand without a valid network view, such as the prefab itself or a ghost being
            // placed, never counts.
            if (!stand.Placed)
            {
                continue;
            }

            float gap = Vector3.Distance(stand.transform.position, position);
            // Starting at Reach means a table exactly 6 metres off still counts; equal distances
            // go to the stand met later in the walk.
            if (gap <= bestDistance)
            {
                best = stand;
                bestDistance = gap;
            }
        }

        return best;
    }

    internal static bool Near(Player player)
    {
        return player != null && Nearest(player.transform.position) != null;
    }

    /// <summary>
    ///     Renders an icon of the dressed table, or null on a headless server or when rendering fails.
    /// </summary>
    internal static Sprite Draw(GameObject prefab)
    {
        if (GUIManager.IsHeadless())
        {
            return null;
        }

        try
        {
            // A 64 by 64 isometric render of the clone after dressing, so the icon shows the props
            // too.
            return RenderManager.Instance.Render(new RenderManager.RenderRequest(prefab)
            {
                Rotation = RenderManager.IsometricRotation,
                Width = 64,
                Height = 64,
            });
        }
        catch (Exception err)
        {
            Plugin.Log.LogDebug("Could not draw an icon for the painter's table, it keeps the table's: " + err.Message);
            return null;
        }
    }

    // The work surface, measured from the meshes that are actually on, a part switched off in the prefab
    // is left out.
    private static void Dress(GameObject table)
    {
        Bounds surface = Shown(table, table.transform);
        // A surface under 10 centimetres either way gives nowhere to lay props, so the table stays
        // bare.
        if (surface.size.x < 0.1f || surface.size.z < 0.1f)
        {
            return;
        }

        // Props are laid out along the table's long side, whichever way round the table was built.
        bool wide = surface.size.x >= surface.size.z;
        // Half lengths, so Spot's u and v run from -1 to 1 edge to edge; a table 2 by 1 metres
        // gives along 1 and across 0.5.
        float along = (wide ? surface.size.x : surface.size.z) * 0.5f;
        float across = (wide ? surface.size.z : surface.size.x) * 0.5f;

        Vector3 Spot(float u, float v, float lift)
        {
            Vector3 inset = wide
                ? new Vector3(u * along, 0f, v * across)
                : new Vector3(v * across, 0f, u * along);
            // Every spot sits on the table's top face, raised by lift, and offset from the
            // surface's centre.
            return new Vector3(surface.center.x, surface.max.y + lift, surface.center.z) + inset;
        }

        GameObject holder = new("PaintTableLook");
        holder.transform.SetParent(table.transform, false);

        // Cauldron width follows the table's depth: across 0.5 gives 0.31 metres, and any table
        // stays between 0.22 and 0.42.
        float span = Mathf.Clamp(across * 0.62f, 0.22f, 0.42f);
        // The berries below reuse each cauldron's spot and height, so the two must move together.
        Transform cauldron = Prop(holder.transform, "piece_cauldron", Spot(-0.62f, 0.18f, 0f), span, 0f, out float cauldronTall);
        Transform cauldron2 = Prop(holder.transform, "piece_cauldron", Spot(-0.20f, -0.12f, 0f), span * 0.9f, 35f, out float cauldron2Tall);

        // Berries sit in the cauldrons, or on the table where a cauldron is missing; a missing prefab only
        // drops that prop.
        Prop(holder.transform, "Raspberry", Spot(-0.62f, 0.18f, cauldron != null ? cauldronTall * 0.72f : 0f), span * 0.55f, 0f, out _);
        Prop(holder.transform, "Blueberries", Spot(-0.20f, -0.12f, cauldron2 != null ? cauldron2Tall * 0.72f : 0f), span * 0.5f, 60f, out _);

        Prop(holder.transform, "Coal", Spot(0.22f, 0.3f, 0f), span * 0.6f, 20f, out _);
        Prop(holder.transform, "Resin", Spot(0.18f, -0.4f, 0f), span * 0.45f, 80f, out _);

        // Two rolls of jute, the blue one resting on the red one.
        Prop(holder.transform, "JuteRed", Spot(0.66f, 0.05f, 0f), Mathf.Min(across * 1.2f, 0.6f), 10f, out float roll);
        Prop(holder.transform, "JuteBlue", Spot(0.62f, 0.02f, roll), Mathf.Min(across * 1.05f, 0.52f), 32f, out _);
    }

    /// <summary>
    ///     A copy of one of the game's prefabs, scaled to reach <paramref name="wide"/> metres across along its
    ///     longest side, turned by <paramref name="turn"/> degrees and lifted so its own lowest point lands on
    ///     <paramref name="at"/>. <paramref name="tall"/> is its scaled height.
    /// </summary>
    internal static Transform Prop(Transform parent, string name, Vector3 at, float wide, float turn, out float tall)
    {
        tall = 0f;
        GameObject source = PrefabManager.Instance.GetPrefab(name);
        if (source == null)
        {
            Plugin.Log.LogDebug("The painter's table has no " + name + " on it, the game has no such prefab.");
            return null;
        }

        GameObject holder = new("Prop_" + name);
        holder.transform.SetParent(parent, false);
        // Nothing drawable was copied, so the empty holder is removed rather than left as an
        // invisible prop.
        if (Copy(source, holder.transform) == 0)
        {
            UnityEngine.Object.DestroyImmediate(holder);
            return null;
        }

        Bounds bounds = Shown(holder, holder.transform);
        float reach = Mathf.Max(bounds.size.x, bounds.size.z);
        // A prefab with no width would make the scale divide by nearly zero, so it is dropped.
        if (reach < 0.001f)
        {
            UnityEngine.Object.DestroyImmediate(holder);
            return null;
        }

        // A prop 2 metres across asked to be 0.3 wide scales by 0.15; the clamp keeps tiny or huge
        // meshes within 0.01 to 20.
        float scale = Mathf.Clamp(wide / reach, 0.01f, 20f);
        Quaternion rotation = Quaternion.Euler(0f, turn, 0f);
        holder.transform.localScale = Vector3.one * scale;
        holder.transform.localRotation = rotation;

        // The bounds' bottom centre, turned and scaled as the holder will be, is taken away from
        // at so that point lands exactly on at.
        Vector3 angled = rotation * new Vector3(bounds.center.x, bounds.min.y, bounds.center.z) * scale;
        holder.transform.localPosition = at - angled;
        tall = bounds.size.y * scale;
        return holder.transform;
    }

    private static int Copy(GameObject source, Transform into)
    {
        HashSet<Renderer> skip = new();
        foreach (LODGroup lod in source.GetComponentsInChildren<LODGroup>(true))
        {
            LOD[] levels = lod.GetLODs();
            // Level 0 is the detailed mesh; every lower level is skipped so one prop is not drawn
            // several times over.
            for (int level = 1; level < levels.Length; level++)
            {
                foreach (Renderer lower in levels[level].renderers)
                {
                    if (lower != null && Array.IndexOf(levels[0].renderers, lower) < 0)
                    {
                        skip.Add(lower);
                    }
                }
            }
        }

        WearNTear wear = source.GetComponent<WearNTear>();
        if (wear != null)
        {
            // The worn and broken looks are skipped unless they are the same object as the new
            // look, which is always kept.
            Skip(wear.m_worn, wear.m_new, skip);
            Skip(wear.m_broken, wear.m_new, skip);
            if (wear.m_snow != null)
            {
                // The snow cover is left off the copy as well.
                skip.Add(wear.m_snow);
            }
        }

        int copied = 0;
        foreach (MeshRenderer renderer in source.GetComponentsInChildren<MeshRenderer>(true))
        {
            MeshFilter filter = renderer.GetComponent<MeshFilter>();
            // A renderer switched off, meshless or under an inactive object is not copied, the
            // same rule Shown uses for measuring.
            if (skip.Contains(renderer) || !renderer.enabled || filter == null || filter.sharedMesh == null
                || !Lit(renderer.transform, source.transform))
            {
                continue;
            }

            GameObject part = new("part")
            {
                layer = into.gameObject.layer,
            };
            part.transform.SetParent(into, false);

            // The part keeps the pose it had relative to the prefab's root.
            Matrix4x4 path = source.transform.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
            part.transform.localPosition = path.GetColumn(3);
            part.transform.localRotation = path.rotation;
            part.transform.localScale = path.lossyScale;

            part.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
            MeshRenderer mine = part.AddComponent<MeshRenderer>();
            // Materials and meshes are shared, not duplicated, so a copy adds no new assets.
            mine.sharedMaterials = renderer.sharedMaterials;
            mine.shadowCastingMode = renderer.shadowCastingMode;
            mine.receiveShadows = renderer.receiveShadows;
            copied++;
        }

        return copied;
    }

    private static void Skip(GameObject part, GameObject keep, HashSet<Renderer> skip)
    {
        // Passing the new look as keep stops a shared object from being skipped along with the
        // damaged look.
        if (part == null || part == keep)
        {
            return;
        }

        foreach (Renderer r in part.GetComponentsInChildren<Renderer>(true))
        {
            if (r != null)
            {
                skip.Add(r);
            }
        }
    }

    private static bool Lit(Transform at, Transform root)
    {
        // Checks activeSelf on each object up to the root, not activeInHierarchy, so a prefab root
        // that is itself inactive still counts as shown.
        while (at != null)
        {
            if (!at.gameObject.activeSelf)
            {
                return false;
            }

            if (at == root)
            {
                break;
            }

            at = at.parent;
        }

        return true;
    }

    /// <summary>
    ///     The bounds of whatever is shown, in <paramref name="space"/>'s own coordinates, taken from the
    ///     meshes' own bounds rather than <see cref="Renderer.bounds"/>.
    /// </summary>
    internal static Bounds Shown(GameObject root, Transform space)
    {
        // Unlike Copy, the snow cover is not skipped here, so it can add to the measured size.
        HashSet<Renderer> skip = new();
        WearNTear wear = root.GetComponent<WearNTear>();
        if (wear != null)
        {
            Skip(wear.m_worn, wear.m_new, skip);
            Skip(wear.m_broken, wear.m_new, skip);
        }

        foreach (LODGroup lod in root.GetComponentsInChildren<LODGroup>(true))
        {
            LOD[] levels = lod.GetLODs();
            for (int level = 1; level < levels.Length; level++)
            {
                foreach (Renderer lower in levels[level].renderers)
                {
                    if (lower != null && Array.IndexOf(levels[0].renderers, lower) < 0)
                    {
                        skip.Add(lower);
                    }
                }
            }
        }

        // Stays an empty box at the origin when nothing is shown, which Dress and Prop treat as
        // too small.
        Bounds bounds = new(Vector3.zero, Vector3.zero);
        bool any = false;
        foreach (MeshFilter filter in root.GetComponentsInChildren<MeshFilter>(true))
        {
            Mesh mesh = filter != null ? filter.sharedMesh : null;
            Renderer renderer = filter != null ? filter.GetComponent<Renderer>() : null;
            if (mesh == null || renderer == null || !renderer.enabled || skip.Contains(renderer)
                || !Lit(filter.transform, root.transform))
            {
                continue;
            }

            Bounds local = mesh.bounds;
            // All eight corners of each mesh's box are carried into space, so a turned part is
            // measured by its real reach rather than its unrotated size.
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = new(
                    (i & 1) == 0 ? local.min.x : local.max.x,
                    (i & 2) == 0 ? local.min.y : local.max.y,
                    (i & 4) == 0 ? local.min.z : local.max.z);
                Vector3 there = space.InverseTransformPoint(filter.transform.TransformPoint(corner));
                // The first corner starts the box; growing from the zero box would wrongly pull in
                // the origin.
                if (any)
                {
                    bounds.Encapsulate(there);
                }
                else
                {
                    bounds = new Bounds(there, Vector3.zero);
                    any = true;
                }
            }
        }

        return bounds;
    }
}

/// <summary>
///     Sits on a painter's table and opens the painting panel when the local player uses it.
/// </summary>
internal sealed class PaintTableStand : MonoBehaviour, Hoverable, Interactable
{
    private ZNetView _view;

    internal bool Placed => _view != null && _view.IsValid();

    private void Awake()
    {
        _view = GetComponent<ZNetView>();
    }

    private void OnEnable()
    {
        PaintTable.Add(this);
    }

    private void OnDisable()
    {
        PaintTable.Remove(this);
    }

    public string GetHoverText()
    {
        string text = PaintTable.Name;
        if (ArmourPaint.On)
        {
            text += "\n[<color=yellow><b>$KEY_Use</b></color>] " + Loc.Token("armpaint_table_use");
        }
        else
        {
            text += "\n" + Loc.Token("armpaint_table_off");
        }

        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    public string GetHoverName()
    {
        return Localization.instance != null ? Localization.instance.Localize(PaintTable.Name) : PaintTable.Name;
    }

    public float GetHoverOffset()
    {
        return 0f;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Only a simple press by the local player opens the panel; holding the key does nothing.
        if (hold || user == null || user != Player.m_localPlayer)
        {
            return false;
        }

        Player player = Player.m_localPlayer;

        // The feature being off is reported before any ward.
        if (!ArmourPaint.On)
        {
            player.Message(MessageHud.MessageType.Center, Loc.T("armpaint_table_off"), 0, null);
            return false;
        }

        // A table inside someone else's ward cannot be used.
        if (!PrivateArea.CheckAccess(transform.position))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_privatezone", 0, null);
            return false;
        }

        ArmourPaintPanel.Open(null);
        return true;
    }

    /// <summary>
    ///     Using a paintable item on the table opens the same panel with that item. The item is not consumed.
    /// </summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (user == null || user != Player.m_localPlayer || item == null || !ArmourPaint.On || !ArmourPaint.Paintable(item))
        {
            return false;
        }

        ArmourPaintPanel.Open(item);
        return true;
    }
}
