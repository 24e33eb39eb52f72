using System.Collections.Generic;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content;

/** The decorations that can be built during the Hallow Hunt, each cloned from a vanilla
    piece: a jack-o'-lantern with a warm light, a blue one with a blue flame, a pumpkin
    pile and a scarecrow. The lanterns cost a Hallow pumpkin plus Resin or an ember, the
    pile five pumpkins, and the scarecrow Wood, a pumpkin and Leather scraps. All sit in
    the hammer's Misc tab at the workbench and are only enabled while the hunt is on and
    unlocked.

    Models come from mp_hallow_props.bundle and mp_hallow.bundle when present; without
    them the pieces are shaped from vanilla meshes. */
internal static class HallowPieces
{
    /// <summary>
    /// Also the fallback clone source in Make when a piece's own source prefab is missing.
    /// </summary>
    internal const string LanternBase = "piece_jackoturnip";
    /// <summary>
    /// Cloned for the scarecrow; without a bundle model its vanilla meshes are kept as the post.
    /// </summary>
    internal const string ScarecrowBase = "wood_pole2";
    internal const string Crossbar = "wood_pole";
    internal const string Cloth = "piece_banner01";
    internal const string Workbench = "piece_workbench";
    /// <summary>
    /// Child name that Lantern creates and BlueFlame.Start looks up; the two must match.
    /// </summary>
    internal const string FlameSeat = "HallowFlame";
    /// <summary>
    /// Range and intensity shared by recoloured lights and by lights Shine adds.
    /// </summary>
    internal const float LightReach = 5f;
    internal const float LightStrength = 0.9f;
    internal const float FlameSize = 0.35f;
    /// <summary>
    /// Passed to HallowKingHeads.Flame, but also used as a plain 0.3 offset in Face and Pile, so
    /// changing it moves eyes and pile pumpkins too.
    /// </summary>
    internal const float FlameKingScale = 0.3f;
    internal const float LanternWidth = 0.55f;
    internal const float HeadWidth = 0.5f;
    internal const float ArmHeight = 1.4f;   // his arms, set just above his coat
    internal const float ArmLength = 1.2f;
    internal const float BodyHeight = 0.9f;
    internal const float HeadHeight = 1.9f;
    internal const float ScarecrowHeight = 2.2f;
    /// <summary>
    /// Height of the light added to a bundle-model scarecrow.
    /// </summary>
    internal const float ScarecrowLampHeight = 1.91f;
    internal const float ScarecrowSink = 0.04f;
    internal const float ScarecrowNeck = 1.72f;

    internal const bool ShipExtras = true;

    /// <summary>
    /// Assets listed here never fall back to mp_hallow.bundle in Find, so with no props model they
    /// get the vanilla-shaped build.
    /// </summary>
    internal static readonly string[] BuiltFromPumpkins = { "MP_HallowPumpkinPile" };
    internal static readonly Color WarmFire = new(1f, 0.62f, 0.28f, 1f);
    internal static readonly Color Carved = new(0.05f, 0.02f, 0.01f, 1f);
    /// <summary>
    /// The set IsDecor matches against, one entry per piece Register tries to build.
    /// </summary>
    internal static readonly string[] Names = { "MP_HallowLantern", "MP_HallowLanternBlue", "MP_HallowPumpkinPile", "MP_HallowScarecrow" };
    /// <summary>
    /// Refers to the same array instance as Names, so a change to one's contents shows in the
    /// other.
    /// </summary>
    internal static readonly string[] Shipped = Names;
    /// <summary>
    /// Filled by Make with each piece Jotunn accepted, read by Apply.
    /// </summary>
    private static readonly List<Piece> Pieces = new();
    private static bool _made;

    /** Registers the pieces once; later calls do nothing. */
    internal static void Register()
    {
        // The flag is set before any piece is built, so even a run where every piece fails is not
        // repeated and the event handlers are subscribed only once.
        if (_made) return;
        _made = true;
        // Counts pieces whose clone was made and finished, for the log line.
        int made = 0;
        // keepBase is false, so the turnip lantern's own meshes are removed whether or not a
        // bundle model is found.
        GameObject lantern = Make("MP_HallowLantern", LanternBase, "MP_HallowLanternModel", "MP_HallowLantern", "MP_HallowIcon_Lantern",
            "hallow_lantern_name", "hallow_lantern_desc", false, new[]
            {
                new RequirementConfig { Item = "MP_HallowPumpkin", Amount = 1, Recover = true },
                new RequirementConfig { Item = "Resin", Amount = 1, Recover = true }
            }, out bool lanternOwn);
        if (lantern != null) { Lantern(lantern, lanternOwn, WarmFire, false); made++; }
        GameObject ember = Make("MP_HallowLanternBlue", LanternBase, "MP_HallowLanternBlueModel", "MP_HallowLanternBlue", "MP_HallowIcon_LanternBlue",
            "hallow_lantern_blue_name", "hallow_lantern_blue_desc", false, new[]
            {
                new RequirementConfig { Item = "MP_HallowPumpkin", Amount = 1, Recover = true },
                new RequirementConfig { Item = "MP_HallowEmber", Amount = 1, Recover = true }
            }, out bool emberOwn);
        // Passing blue as true adds the flame seat, the BlueFlame component and blue particles.
        if (ember != null) { Lantern(ember, emberOwn, HallowLoot.BlueFire, true); made++; }
        // No props model name is given and the asset is in BuiltFromPumpkins, so Find returns null
        // and the pile is assembled from pumpkins.
        GameObject pile = Make("MP_HallowPumpkinPile", LanternBase, null, "MP_HallowPumpkinPile", "MP_HallowIcon_PumpkinPile",
            "hallow_pumpkin_pile_name", "hallow_pumpkin_pile_desc", false, new[]
            {
                new RequirementConfig { Item = "MP_HallowPumpkin", Amount = 5, Recover = true }
            }, out bool pileOwn);
        if (pile != null) { Pile(pile, pileOwn); made++; }
        GameObject scarecrow = Make("MP_HallowScarecrow", ScarecrowBase, "MP_HallowScarecrowModel", "MP_HallowScarecrow", "MP_HallowIcon_Scarecrow",
            "hallow_scarecrow_name", "hallow_scarecrow_desc", true, new[]
            {
                new RequirementConfig { Item = "Wood", Amount = 4, Recover = true },
                new RequirementConfig { Item = "MP_HallowPumpkin", Amount = 1, Recover = true },
                new RequirementConfig { Item = "LeatherScraps", Amount = 2, Recover = true }
            }, out bool scarecrowOwn);
        if (scarecrow != null) { Scarecrow(scarecrow, scarecrowOwn); made++; }

        // Apply reruns when synced config changes and when Jotunn registers pieces; it is also
        // called now, because Make leaves each piece disabled.
        ConfigSync.Changed += Apply;
        PieceManager.OnPiecesRegistered += Apply;
        Apply();
        // The closing phrase checks only whether mp_hallow_props.bundle is present.
        Plugin.Log.LogInfo($"{made} Hallow decor pieces are in the hammer while Hallow Hunt is on and Eikthyr is down: two jack-o'-lanterns, a pumpkin pile and a scarecrow"
            + (Bundles.Present("mp_hallow_props.bundle") ? ", with the carved models." : ", shaped from vanilla pieces because mp_hallow_props.bundle is missing."));
    }

    internal static void Apply()
    {
        // Pieces are enabled only when the hunt is both on and unlocked; either being false hides
        // all of them.
        bool on = HallowHunt.On && HallowHunt.Unlocked;
        // Null entries, such as destroyed Unity objects, are skipped.
        for (int i = 0; i < Pieces.Count; i++)
            if (Pieces[i] != null) Pieces[i].m_enabled = on;
    }

    /// <summary>
    /// Exact, case-sensitive match against the four piece names.
    /// </summary>
    internal static bool IsDecor(string prefab) => System.Array.IndexOf(Names, prefab) >= 0;

    /** A clone of `source` dressed in a bundle model when one exists. `own` reports
        whether the bundle model is standing in. */
    private static GameObject Make(string name, string source, string model, string asset, string icon,
        string nameKey, string descKey, bool keepBase, RequirementConfig[] needs, out bool own)
    {
        // own stays false on every early return.
        own = false;
        // If the named source is missing the lantern base is used instead; a game without
        // wood_pole2 would give a scarecrow shaped from the turnip lantern.
        string from = PrefabManager.Instance.GetPrefab(source) != null ? source : LanternBase;
        if (PrefabManager.Instance.GetPrefab(from) == null)
        {
            Plugin.Log.LogWarning($"The game has no {from} to shape {name} from, so the Hallow Hunt leaves that piece out. Everything else is unaffected.");
            return null;
        }
        GameObject made = PrefabManager.Instance.CreateClonedPrefab(name, from);
        // A clone lacking a Piece component is rejected here.
        if (made == null || made.GetComponent<Piece>() == null)
        {
            Plugin.Log.LogWarning($"{name} could not be shaped from {from}, so it is left out.");
            return null;
        }
        GameObject meshes = Find(model, asset);
        // Vanilla meshes are removed when a bundle model will replace them or the piece does not
        // keep its base; only a scarecrow with no model keeps them.
        if (meshes != null || !keepBase) Hide(made);
        // Dress returns false when meshes is null, which is what the finishing steps read as own.
        own = Dress(made, meshes, asset);
        var piece = new CustomPiece(made, false, new PieceConfig
        {
            Name = Loc.Token(nameKey),
            Description = Loc.Token(descKey),
            PieceTable = PieceTables.Hammer,
            Category = PieceCategories.Misc,
            CraftingStation = Workbench,
            Icon = Icon(name, icon),
            Requirements = needs
        });
        // A piece Jotunn refuses yields null, so Register skips its finishing step and does not
        // count it.
        if (!PieceManager.Instance.AddPiece(piece))
        {
            Plugin.Log.LogWarning($"{name} could not be added to the hammer, so it is left out.");
            return null;
        }
        // Every accepted piece starts disabled and is held for Apply to switch on.
        if (piece.Piece != null) { piece.Piece.m_enabled = false; Pieces.Add(piece.Piece); }
        return made;
    }

    private static Sprite Icon(string name, string asset)
    {
        // Custom art looked up by the piece name wins; otherwise the icon asset is read from
        // mp_hallow.bundle.
        Sprite art = Art.Sprite(name);
        return art != null ? art : Bundles.Sprite("mp_hallow.bundle", asset);
    }

    private static GameObject Find(string model, string asset)
    {
        // The props bundle is searched by model name only when one is given.
        GameObject found = model != null ? Bundles.Prefab("mp_hallow_props.bundle", model) : null;
        // For the lantern with no props model, this falls back to mp_hallow.bundle by asset name,
        // MP_HallowLantern.
        return found != null || System.Array.IndexOf(BuiltFromPumpkins, asset) >= 0 ? found : Bundles.Prefab("mp_hallow.bundle", asset);
    }

    /** Places the bundle model under the piece at its pivot, on the piece's layer, and
        logs how many mesh renderers it brought and their shader. */
    private static bool Dress(GameObject made, GameObject own, string asset)
    {
        if (own == null) return false;
        // The model is parented to the clone, so it moves and is destroyed with the piece.
        GameObject shown = Object.Instantiate(own, made.transform);
        // Scarecrow later finds MP_HallowScarecrow/Model by this name.
        shown.name = asset;
        // Local position, rotation and scale are reset so the model sits exactly at the piece's
        // pivot.
        shown.transform.localPosition = Vector3.zero;
        shown.transform.localRotation = Quaternion.identity;
        shown.transform.localScale = Vector3.one;
        // Every child is moved to the piece's layer so it renders and collides like the vanilla
        // piece.
        foreach (Transform t in shown.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = made.layer;
        // LOD groups below the model's root are removed, the root's own is kept.
        foreach (LODGroup lod in shown.GetComponentsInChildren<LODGroup>(true))
            if (lod.gameObject != shown) Object.DestroyImmediate(lod);
        Ground(made, shown);

        int n = 0;
        string shader = "";
        foreach (var r in shown.GetComponentsInChildren<MeshRenderer>(true))
        {
            // Renderers are switched on even if disabled in the prefab.
            r.enabled = true;
            n++;
            // Only the first shader found is logged.
            if (r.sharedMaterial != null && r.sharedMaterial.shader != null && shader.Length == 0)
                shader = r.sharedMaterial.shader.name;
        }
        Plugin.Log.LogInfo($"{made.name} wears {own.name}: {n} mesh renderers on shader '{shader}'.");
        return true;
    }

    /** When the model has solid colliders of its own, the vanilla solid colliders are
        removed, and snap points lying below -0.01 are lifted so the lowest sits at 0. */
    private static void Ground(GameObject made, GameObject shown)
    {
        bool standing = false;
        // A model whose colliders are all triggers leaves the vanilla colliders and snap points as
        // they are.
        foreach (var c in shown.GetComponentsInChildren<Collider>(true)) standing |= !c.isTrigger;
        if (!standing) return;
        int stripped = 0;
        // Trigger colliders and the model's own colliders survive; every other solid collider on
        // the clone is destroyed.
        foreach (var c in made.GetComponentsInChildren<Collider>(true))
            if (!c.isTrigger && !c.transform.IsChildOf(shown.transform))
            {
                Object.DestroyImmediate(c);
                stripped++;
            }
        List<Transform> points = new();
        float lowest = float.MaxValue;
        // Only direct children tagged snappoint are considered.
        foreach (Transform t in made.transform)
            if (t.CompareTag("snappoint")) { points.Add(t); lowest = Mathf.Min(lowest, t.localPosition.y); }
        // Lifting happens only if the lowest snap point is below -0.01; snap points at -0.05 and
        // 0.4 are raised by 0.05 to 0 and 0.45.
        bool lifted = points.Count > 0 && lowest < -0.01f;
        if (lifted) foreach (Transform t in points) t.localPosition += Vector3.up * -lowest;
        Plugin.Log.LogInfo($"{made.name} stands on its own model's collider: {stripped} vanilla colliders removed, {points.Count} snap points"
            + (lifted ? $" lifted {-lowest:0.00} m." : "."));
    }

    private static void Hide(GameObject made)
    {
        // LOD groups, mesh renderers with their filters and skinned renderers go; colliders,
        // lights and particles stay.
        foreach (LODGroup l in made.GetComponentsInChildren<LODGroup>(true)) Object.DestroyImmediate(l);
        foreach (MeshRenderer r in made.GetComponentsInChildren<MeshRenderer>(true))
        {
            MeshFilter f = r.GetComponent<MeshFilter>();
            Object.DestroyImmediate(r);
            if (f != null) Object.DestroyImmediate(f);
        }
        foreach (SkinnedMeshRenderer r in made.GetComponentsInChildren<SkinnedMeshRenderer>(true)) Object.DestroyImmediate(r);
    }

    /** A pumpkin from the bundle (the carved king pumpkin when asked for, else the plain
        one) stripped of its colliders and lights; without the bundle, a vanilla look.
        `own` reports whether the bundle supplied it. */
    private static GameObject Carve(GameObject owner, string name, bool carved, out bool own)
    {
        // A carved request tries the king pumpkin first, then falls back to the plain pumpkin.
        GameObject head = carved ? Bundles.Prefab("mp_hallow.bundle", "MP_HallowKingPumpkin") : null;
        if (head == null) head = Bundles.Prefab("mp_hallow.bundle", "MP_HallowPumpkin");
        own = head != null;
        if (head != null)
        {
            var made = Object.Instantiate(head, owner.transform);
            made.name = name;
            // Colliders and lights are destroyed immediately, so Lantern's later search, which
            // recolours every light under the piece, finds none from the pumpkin.
            foreach (var c in made.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(c);
            foreach (var light in made.GetComponentsInChildren<Light>(true))
            {
                foreach (LightFlicker f in light.GetComponents<LightFlicker>()) Object.DestroyImmediate(f);
                foreach (LightLod o in light.GetComponents<LightLod>()) Object.DestroyImmediate(o);
                Object.DestroyImmediate(light);
            }
            // The pumpkin and its children take the owner's layer.
            foreach (Transform t in made.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = owner.layer;
            return made;
        }
        // Without the bundle, a pumpkin look or failing that a turnip look from HallowShrine is
        // used; neither gives null.
        HallowShrine.Look already = HallowShrine.Take("MP_HallowPumpkin") ?? HallowShrine.Take("Turnip");
        return already == null ? null : Shape(owner, name, already);
    }

    /** A bare mesh object wearing a taken look, with none of the source's components. */
    private static GameObject Shape(GameObject owner, string name, HallowShrine.Look look)
    {
        // Position is left at zero for Mount to set; only rotation and scale come from the look.
        var made = new GameObject(name);
        made.transform.SetParent(owner.transform, false);
        made.layer = owner.layer;
        made.transform.localRotation = look.Turn;
        made.transform.localScale = look.Scale;
        // The look's mesh and materials are assigned as shared assets, not copied.
        made.AddComponent<MeshFilter>().sharedMesh = look.Mesh;
        made.AddComponent<MeshRenderer>().sharedMaterials = look.Materials;
        return made;
    }

    /** One mesh's real extent, taken piece by piece so a model standing off its own
        pivot is judged where it stands. */
    private static bool Span(GameObject part, Transform frame, out Bounds span)
    {
        // The result is expressed in frame's local space, not in the part's.
        span = default;
        bool any = false;
        foreach (MeshFilter f in part.GetComponentsInChildren<MeshFilter>(true))
        {
            Mesh m = f.sharedMesh;
            if (m == null) continue;
            Bounds b = m.bounds;
            // Each of the eight corners of every mesh's bounds is tested; the bits of c pick a
            // sign per axis, so c = 5 (binary 101) gives +x, -y, +z.
            for (int c = 0; c < 8; c++)
            {
                Vector3 corner = b.center + Vector3.Scale(b.extents,
                    new Vector3((c & 1) == 0 ? -1f : 1f, (c & 2) == 0 ? -1f : 1f, (c & 4) == 0 ? -1f : 1f));
                // A corner goes through its own filter's transform to world space and then into
                // frame, so each child's offset, turn and scale counts.
                Vector3 local = frame.InverseTransformPoint(f.transform.TransformPoint(corner));
                // The first corner seeds a zero-size box; starting from default would wrongly
                // include the frame's origin.
                if (!any) { span = new Bounds(local, Vector3.zero); any = true; }
                else span.Encapsulate(local);
            }
        }
        // false when no filter holds a mesh.
        return any;
    }

    /** Turns a part, scales it so its size along `axis` is `want` metres, and places
        its base (or its centre) on `at`. */
    private static void Mount(GameObject owner, GameObject part, Vector3 at, Quaternion lay,
        float want, int axis, bool bottom)
    {
        if (part == null) return;
        // The lay turn is applied on top of the rotation the part already has.
        part.transform.localRotation = lay * part.transform.localRotation;
        part.transform.localPosition = Vector3.zero;
        // A part with no mesh cannot be measured, so it is only placed at at, unscaled.
        if (!Span(part, owner.transform, out Bounds span)) { part.transform.localPosition = at; return; }
        // Axis 1 fits height, 0 fits x width, any other value fits the larger of the x and z
        // footprint.
        float size = axis == 1 ? span.size.y : axis == 0 ? span.size.x : Mathf.Max(span.size.x, span.size.z);
        // A 1.1 m part asked to be 0.55 m gets fit 0.5; the 0.001 floor keeps a flat part from
        // dividing by zero.
        float fit = want / Mathf.Max(0.001f, size);
        part.transform.localScale *= fit;
        // Measured again after scaling because the centre and base shift with the scale.
        Span(part, owner.transform, out span);
        Vector3 grip = bottom ? new Vector3(span.center.x, span.min.y, span.center.z) : span.center;
        // With the part at zero, a base at (0, 0.2, 0) placed at (0, 1.9, 0) gives position (0,
        // 1.7, 0).
        part.transform.localPosition = at - grip;
    }

    /** The turn that lays a part's long side along the x axis. */
    private static Quaternion Flat(GameObject owner, GameObject part)
    {
        if (part == null || !Span(part, owner.transform, out Bounds span)) return Quaternion.identity;
        // Tallest along y (ties included) turns 90° about z, moving y onto x.
        if (span.size.y >= span.size.x && span.size.y >= span.size.z) return Quaternion.Euler(0f, 0f, 90f);
        // Deeper along z turns 90° about y, moving z onto x; otherwise the long side already runs
        // along x.
        return span.size.z > span.size.x ? Quaternion.Euler(0f, 90f, 0f) : Quaternion.identity;
    }

    /** A pumpkin of width `width` set at `at`, turned by `yaw`; a carved one that did not
        come from the bundle gets a face cut in. */
    private static void Pumpkin(GameObject owner, string name, Vector3 at, float yaw, float width,
        bool carved, Color glow)
    {
        GameObject made = Carve(owner, name, carved, out bool own);
        if (made == null) return;
        // Axis 2 makes width the pumpkin's footprint, and its base rests on at.
        Mount(owner, made, at, Quaternion.Euler(0f, yaw, 0f), width, 2, true);
        // A bundle pumpkin already has its face, so cuts are added only to the vanilla look.
        if (carved && !own) Face(owner, made, at, yaw, width, glow);
    }

    /** The eyes, mouth and mouth corners as dark glowing boxes wearing a copy of the
        pumpkin's own material. */
    private static void Face(GameObject owner, GameObject pumpkin, Vector3 at, float yaw, float width, Color glow)
    {
        MeshRenderer skin = pumpkin.GetComponentInChildren<MeshRenderer>(true);
        if (skin == null || skin.sharedMaterial == null) return;
        // The material is copied so the pumpkin's own stays unchanged.
        var dark = new Material(skin.sharedMaterial) { name = "HallowCarved" };
        if (dark.HasProperty("_Color")) dark.color = Carved;
        if (dark.HasProperty("_EmissionColor"))
        {
            dark.EnableKeyword("_EMISSION");
            // Emission glows at 60% of the lantern colour where the shader supports it.
            dark.SetColor("_EmissionColor", glow * 0.6f);
        }
        // The primitive is made only to borrow Unity's built-in cube mesh and is destroyed at
        // once.
        var unit = GameObject.CreatePrimitive(PrimitiveType.Cube);
        Mesh box = unit.GetComponent<MeshFilter>().sharedMesh;
        Object.DestroyImmediate(unit);
        Quaternion head = Quaternion.Euler(0f, yaw, 0f);
        // All cuts are measured from the pumpkin's base at at; for LanternWidth 0.55, r = 0.275
        // puts the eyes at x ±0.083, y 0.289, z 0.253.
        float r = width * 0.5f;
        // The eyes are turned 45° about z, making diamonds.
        Cut(owner, box, dark, at + head * new Vector3(-r * FlameKingScale, r * 1.05f, r * 0.92f), head * Quaternion.Euler(0f, 0f, 45f), new Vector3(r * 0.22f, r * 0.22f, r * 0.2f));
        Cut(owner, box, dark, at + head * new Vector3(r * FlameKingScale, r * 1.05f, r * 0.92f), head * Quaternion.Euler(0f, 0f, 45f), new Vector3(r * 0.22f, r * 0.22f, r * 0.2f));
        // The mouth is a wide thin bar; the next two boxes raise its corners into a grin.
        Cut(owner, box, dark, at + head * new Vector3(0f, r * 0.6f, r * 0.95f), head, new Vector3(r * 0.9f, r * 0.14f, r * 0.2f));
        Cut(owner, box, dark, at + head * new Vector3(-r * 0.25f, r * 0.72f, r * 0.95f), head, new Vector3(r * 0.14f, r * 0.14f, r * 0.2f));
        Cut(owner, box, dark, at + head * new Vector3(r * 0.25f, r * 0.72f, r * 0.95f), head, new Vector3(r * 0.14f, r * 0.14f, r * 0.2f));
    }

    /// <summary>
    /// The cuts are children of owner, not of the pumpkin, so later changes to the pumpkin's
    /// transform leave them behind.
    /// </summary>
    private static void Cut(GameObject owner, Mesh box, Material dark, Vector3 at, Quaternion lay, Vector3 size)
    {
        var made = new GameObject("Carved");
        made.transform.SetParent(owner.transform, false);
        made.layer = owner.layer;
        made.transform.localPosition = at;
        made.transform.localRotation = lay;
        // Scaling the unit cube makes size its size in metres in owner's space.
        made.transform.localScale = size;
        made.AddComponent<MeshFilter>().sharedMesh = box;
        made.AddComponent<MeshRenderer>().sharedMaterial = dark;
    }

    private static void Lantern(GameObject made, bool own, Color color, bool blue)
    {
        // Without a bundle model, a 0.55 m carved pumpkin is set at the pivot, its face glowing in
        // the lantern colour.
        if (!own) Pumpkin(made, "Pumpkin", Vector3.zero, 0f, LanternWidth, true, color);
        int reached = 0;
        // Every light left on the piece becomes a point light of this colour and reach at 0.275 m
        // height.
        foreach (Light l in made.GetComponentsInChildren<Light>(true))
        {
            l.type = LightType.Point;
            l.color = color;
            l.range = LightReach;
            l.intensity = LightStrength;
            l.shadows = LightShadows.None;
            l.transform.localPosition = new Vector3(0f, 0.275f, 0f);
            reached++;
        }
        /** Without a light of its own, one is added at the same height. */
        if (reached == 0) Shine(made, new Vector3(0f, 0.275f, 0f), color);
        // The warm lantern ends here; the rest applies only to the blue one.
        if (!blue) return;
        foreach (ParticleSystem ps in made.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = ps.main;
            main.startColor = HallowLoot.BlueFire;
        }
        // The seat is empty at build time; BlueFlame fills it at runtime.
        var flame = new GameObject(FlameSeat);
        flame.transform.SetParent(made.transform, false);
        flame.transform.localPosition = new Vector3(0f, 0.495f, 0f);
        made.AddComponent<BlueFlame>();
    }

    private static void Shine(GameObject made, Vector3 at, Color color)
    {
        // Same settings as the recoloured lights, at the height the caller gives.
        var one = new GameObject("HallowLanternLight");
        one.transform.SetParent(made.transform, false);
        one.transform.localPosition = at;
        var light = one.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = color;
        light.range = LightReach;
        light.intensity = LightStrength;
        light.shadows = LightShadows.None;
    }

    /** Strips the source's lights and particles; without a bundle model, stacks six
        pumpkins, the top one carved. */
    private static void Pile(GameObject made, bool own)
    {
        // Lights are removed with their flicker and LOD helpers, then particles along with their
        // whole objects.
        foreach (Light l in made.GetComponentsInChildren<Light>(true))
        {
            foreach (LightFlicker f in l.GetComponents<LightFlicker>()) Object.DestroyImmediate(f);
            foreach (LightLod o in l.GetComponents<LightLod>()) Object.DestroyImmediate(o);
            Object.DestroyImmediate(l);
        }
        foreach (ParticleSystem ps in made.GetComponentsInChildren<ParticleSystem>(true)) Object.DestroyImmediate(ps.gameObject);
        // BuiltFromPumpkins makes Find return null for the pile, so own is false here and the
        // stack below is built.
        if (own) return;
        // Three pumpkins form the ground ring, two sit at about 0.3 m and a carved 0.38 m one tops
        // the pile at 0.58 m.
        Pumpkin(made, "Pumpkin0", new Vector3(FlameKingScale, 0f, 0.1f), 20f, 0.5f, false, WarmFire);
        Pumpkin(made, "Pumpkin1", new Vector3(-0.22f, 0f, 0.24f), 140f, 0.46f, false, WarmFire);
        Pumpkin(made, "Pumpkin2", new Vector3(0.02f, 0f, -0.32f), 260f, 0.48f, false, WarmFire);
        Pumpkin(made, "Pumpkin3", new Vector3(0.1f, FlameKingScale, 0.02f), 75f, 0.44f, false, WarmFire);
        Pumpkin(made, "Pumpkin4", new Vector3(-0.2f, 0.28f, -0.08f), 200f, 0.4f, false, WarmFire);
        Pumpkin(made, "Pumpkin5", new Vector3(-0.03f, 0.58f, -0.02f), 320f, 0.38f, true, WarmFire);
    }

    /** With a bundle model, sinks it slightly and lights its head. Otherwise a pole
        crossbarred with arms, dressed in a cloth coat and sleeves, with a carved
        pumpkin for a head. */
    private static void Scarecrow(GameObject made, bool own)
    {
        if (own)
        {
            // The path relies on Dress naming the model after its asset and on the bundle prefab
            // having a Model child.
            Transform sat = made.transform.Find("MP_HallowScarecrow/Model");
            if (sat != null) sat.localPosition += Vector3.down * ScarecrowSink;
            Shine(made, new Vector3(0f, ScarecrowLampHeight, 0f), WarmFire);
            return;
        }
        HallowShrine.Look pole = HallowShrine.Take(Crossbar);
        if (pole != null)
        {
            GameObject arms = Shape(made, "Arms", pole);
            // Flat lays the pole's long side along x, then Mount scales that length to 1.2 m
            // centred at 1.4 m.
            Mount(made, arms, new Vector3(0f, ArmHeight, 0f), Flat(made, arms), ArmLength, 0, false);
        }
        HallowShrine.Look scarf = HallowShrine.Take(Cloth);
        if (scarf != null)
        {
            // The coat's base sits at 0.5 m, scaled to 0.9 m tall, slightly forward.
            Mount(made, Shape(made, "Coat", scarf), new Vector3(0f, 0.5f, 0.08f), Quaternion.identity, BodyHeight, 1, true);
            // The sleeves are 0.45 m tall, at x ±0.504, tilted 8° in opposite directions.
            Mount(made, Shape(made, "SleeveLeft", scarf), new Vector3(-0.504f, 0.95f, ScarecrowSink), Quaternion.Euler(0f, 0f, 8f), 0.45f, 1, true);
            Mount(made, Shape(made, "SleeveRight", scarf), new Vector3(0.504f, 0.95f, ScarecrowSink), Quaternion.Euler(0f, 0f, -8f), 0.45f, 1, true);
        }
        // The carved head rests on top at 1.9 m, 0.5 m wide.
        Pumpkin(made, "Head", new Vector3(0f, HeadHeight, 0f), 0f, HeadWidth, true, WarmFire);
    }

    /** Adds the blue flame effect to the lantern's flame seat once, when a screen is present. */
    internal sealed class BlueFlame : MonoBehaviour
    {
        private void Start()
        {
            // Start runs once per placed lantern; no flame is added when BossFx reports no screen.
            if (BossFx.NoScreen()) return;
            Transform seat = transform.Find(FlameSeat);
            // A missing seat or one that already has children is left alone, so the effect is
            // added only once.
            if (seat == null || seat.childCount > 0) return;
            HallowKingHeads.Flame(seat, FlameSize, FlameKingScale);
        }
    }
}
