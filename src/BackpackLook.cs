using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
namespace CysaRa.Content;
/// <summary>Draws the pack on the player's back with the backpack models from the mod's bundle,
/// one model per pack tier. The look is stored on the player's network object, so every client
/// builds it for the players around it. With a cape worn the pack sits further out from the
/// back. Where the models cannot be loaded it falls back to the old chest look.</summary>
[HarmonyPatch]
static class BackpackLook
{
    static bool _failed, _warned;
    internal static readonly int LevelKey = StringExtensionMethods.GetStableHashCode("MP_PackLevel");

    internal static readonly int LookKey = StringExtensionMethods.GetStableHashCode("MP_PackLook");

    // The chest a tier's fallback look is copied from, its scale and its tint.
    struct Style
    {
        public string Prefab;
        public float Size;
        public Color Tint;

        public Style(string prefab, float size, Color tint)
        {
            Prefab = prefab;
            Size = size;
            Tint = tint;
        }
    }

    static readonly Style[] Styles = new Style[7]
    {
        new("piece_chest_wood", 0.36f, new Color(1f, 1f, 1f)),
        new("piece_chest_wood", 0.38f, new Color(0.62f, 0.78f, 0.58f)),
        new("piece_chest_barrel", 0.42f, new Color(0.62f, 0.7f, 0.5f)),
        new("piece_chest", 0.36f, new Color(0.8f, 0.9f, 1.1f)),
        new("piece_chest", 0.38f, new Color(1.1f, 0.95f, 0.65f)),
        new("piece_chest_blackmetal", 0.34f, new Color(0.85f, 0.75f, 1.05f)),
        new("piece_chest_blackmetal", 0.36f, new Color(0.85f, 1f, 1.15f)),
    };

    static readonly Dictionary<int, Mesh> Meshes = new();
    static readonly Dictionary<int, Material[]> Materials = new();
    static readonly int ColorId = Shader.PropertyToID("_Color");

    internal static int LevelOf(Player player)
    {
        ZNetView view = player != null ? player.GetComponent<ZNetView>() : null;
        ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
        return zdo == null ? 0 : zdo.GetInt(LevelKey, 0);
    }

    // Every player gets a watcher that keeps their pack drawn.
    [HarmonyPostfix] [HarmonyPatch(typeof(Player), "Awake")]
    static void Carry(Player __instance)
    {
        if (__instance != null && __instance.GetComponent<PackOnBack>() == null)
            __instance.gameObject.AddComponent<PackOnBack>();
    }

    // What a player's ZDO should say about their pack. Level is what the item in the bag says, or 0
    // with nothing worn or in play; look is that level again only when the pack really is shown on
    // the back, so it goes to 0 when Show backpack is off, yet Level keeps whatever pack the player
    // has on them.
    internal static void Publish(Player player, ZDO zdo)
    {
        Backpack.Refresh(player);
        int level = Backpack.On ? Backpack.Level : 0;
        int look = Backpack.Shown ? level : 0;
        if (zdo.GetInt(LevelKey, 0) != level) zdo.Set(LevelKey, level);
        if (zdo.GetInt(LookKey, 0) != look) zdo.Set(LookKey, look);
    }

    // The name each tier's model has in the bundle.
    static readonly string[] Tiers = new string[7] { "Leather", "Leather", "Fur", "Fur", "Lox", "Black", "Black" };

    static readonly Dictionary<int, GameObject> Models = new();

    // One tinted mesh and material set per pack tier, copied from that tier's chest, for when the
    // models cannot be loaded.
    static bool Parts(int level, out Mesh mesh, out Material[] materials)
    {
        mesh = null;
        materials = null;
        // Levels outside 1..7 are clamped, so 0 or a negative level uses tier 1 and anything above
        // 7 uses tier 7; the cache key is that tier index 0..6.
        int i = Mathf.Clamp(level, 1, 7) - 1;
        // A tier cached as null after a failed lookup returns false at once instead of searching
        // the prefabs again on every rebuild.
        if (Meshes.TryGetValue(i, out mesh) && Materials.TryGetValue(i, out materials))
            return mesh != null && materials != null;
        Style style = Styles[i];
        GameObject prefab = PrefabManager.Instance.GetPrefab(style.Prefab);
        MeshFilter source = Backpack.Biggest(prefab);
        // A tier whose own chest yields no mesh borrows the first tier's chest, so it is drawn
        // untinted in shape but still tinted in colour.
        if (source == null && style.Prefab != Styles[0].Prefab)
            source = Backpack.Biggest(PrefabManager.Instance.GetPrefab(Styles[0].Prefab));
        if (source == null)
        {
            Meshes[i] = null;
            Materials[i] = null;
            return false;
        }
        Material[] palette = source.GetComponent<MeshRenderer>().sharedMaterials;
        materials = new Material[palette.Length];
        for (int j = 0; j < palette.Length; j++)
        {
            // Empty material slots stay null so the array keeps the same length and order as the
            // mesh's submeshes.
            if (palette[j] == null) continue;
            // The shared chest material is copied before tinting, so placed chests in the world
            // keep their own colour.
            Material material = new(palette[j]);
            material.name = palette[j].name + " (pack " + (i + 1) + ")";
            if (material.HasProperty(ColorId))
                material.SetColor(ColorId, material.GetColor(ColorId) * style.Tint);
            materials[j] = material;
        }
        mesh = source.sharedMesh;
        Meshes[i] = mesh;
        Materials[i] = materials;
        return true;
    }

    // One modelled backpack per tier, from the mod's own bundle.
    static string BundleName => "cysara_packs.bundle";

    static GameObject Model(int level)
    {
        int i = Mathf.Clamp(level, 1, 7) - 1;
        // A null model is cached too, so a missing bundle is only tried once per tier and the
        // warning only fires once.
        if (Models.TryGetValue(i, out GameObject model)) return model;
        string name = "MP_PackModel_" + Tiers[i];
        GameObject prefab = null;
        try { prefab = Bundles.Present(BundleName) ? Bundles.Prefab(BundleName, name) : null; }
        catch (System.Exception) { prefab = null; }
        if (prefab == null && !_warned)
        {
            _warned = true;
            Plugin.Log.LogWarning("The backpack models in " + BundleName + " could not be loaded, so packs on players' backs use the old chest look for now.");
        }
        Models[i] = prefab;
        return prefab;
    }

    // How far the pack is carried from the spine, away from the body and up off its centreline.
    const float Gap = 0.11f, CapedGap = 0.15f, Lift = 0.02f;

    // The bone's bind pose seen from the player's own space, so an offset around the player can be
    // turned into the bone's local space and follows that body's own proportions. False when the
    // body is not skinned to that bone.
    static bool Rest(Player player, VisEquipment vis, Transform bone, out Matrix4x4 into)
    {
        into = Matrix4x4.identity;
        SkinnedMeshRenderer body = vis != null ? vis.m_bodyModel : null;
        Mesh skinned = body != null ? body.sharedMesh : null;
        if (skinned == null) return false;
        Transform[] bones = body.bones;
        int index = bones != null ? System.Array.IndexOf(bones, bone) : -1;
        Matrix4x4[] binds = skinned.bindposes;
        if (index < 0 || binds == null || index >= binds.Length) return false;
        // Chains bind pose, body-from-world and world-from-player, so the matrix maps player-space
        // directions into the bone's rest space.
        into = binds[index] * body.transform.worldToLocalMatrix * player.transform.localToWorldMatrix;
        // A near-zero mapped up vector means the bind pose collapses the offset; returning false
        // sends Build to the world-placement path.
        return into.MultiplyVector(Vector3.up).sqrMagnitude > 1e-8f;
    }

    static readonly string[] SpineNames = new[] { "Spine2", "Spine1", "Spine" };

    // The bone the pack hangs from: the one holding the back shield when the body is skinned to it,
    // else the first spine bone the body is skinned to, else a spine bone found under the skeleton,
    // else the back shield's bone.
    internal static Transform Spine(Player player, VisEquipment vis)
    {
        SkinnedMeshRenderer body = vis != null ? vis.m_bodyModel : null;
        Transform[] bones = body != null ? body.bones : null;
        Transform held = vis != null && vis.m_backShield != null ? vis.m_backShield.parent : null;
        if (bones != null && bones.Length != 0)
        {
            // The back shield's holder is preferred because shields already sit right on that bone
            // for this body.
            if (held != null && System.Array.IndexOf(bones, held) >= 0) return held;
            foreach (string name in SpineNames)
                foreach (Transform bone in bones)
                    if (bone != null && bone.name == name) return bone;
        }
        Transform skeleton = body != null && body.rootBone != null ? body.rootBone : player.transform;
        foreach (string name in SpineNames)
        {
            Transform bone = Utils.FindChild(skeleton, name, Utils.IterativeSearchType.DepthFirst);
            if (bone != null) return bone;
        }
        // May still be null when there is no shield holder, and Build then draws nothing.
        return held;
    }

    internal static GameObject Build(Player player, VisEquipment vis, int level, bool caped)
    {
        try
        {
            Transform spine = Spine(player, vis);
            if (spine == null) return null;

            GameObject detailed = Model(level);
            Mesh fallbackMesh = null; Material[] fallbackMaterials = null;
            if (detailed == null && !Parts(level, out fallbackMesh, out fallbackMaterials)) return null;

            GameObject pack = new("backpack_on_back");
            pack.layer = spine.gameObject.layer;
            // The model is lifted slightly; the chest fallback instead drops 0.08 below the bone.
            // A worn cape moves it from 0.11 to 0.15 behind the back.
            Vector3 heldAt = new(0f, detailed != null ? Lift : -0.08f, -(caped ? CapedGap : Gap));
            if (detailed != null && Rest(player, vis, spine, out Matrix4x4 rest))
            {
                pack.transform.SetParent(spine, false);
                pack.transform.localPosition = rest.MultiplyVector(heldAt);
                // Faces the pack backwards from the body, with up taken from the rest pose so a
                // tilted bone does not tilt the model.
                pack.transform.localRotation = Quaternion.LookRotation(rest.MultiplyVector(Vector3.back), rest.MultiplyVector(Vector3.up));
                // The bind pose may carry scale; copying its length along right cancels it so the
                // model keeps its modelled size.
                pack.transform.localScale = Vector3.one * rest.MultiplyVector(Vector3.right).magnitude;
            }
            else
            {
                Transform facing = player.transform;
                float seat = 0f;
                // Half the chest's scaled depth pushes it further back so its front face, not its
                // centre, rests on the back. A depth of 1 at size 0.36 adds 0.18.
                if (detailed == null) seat = fallbackMesh.bounds.size.z * Styles[Mathf.Clamp(level, 1, 7) - 1].Size * 0.5f;
                pack.transform.position = spine.position + facing.rotation * heldAt - facing.forward * seat;
                pack.transform.rotation = facing.rotation * Quaternion.Euler(0f, 180f, 0f);
                // Parenting keeps world pose, so the placement above survives while the pack then
                // follows the bone.
                pack.transform.SetParent(spine, true);
            }

            if (detailed != null)
            {
                GameObject drawn = Object.Instantiate(detailed, pack.transform, false);
                drawn.name = "backpack_model";
                // Every child takes the bone's layer so the model is drawn and culled like the
                // body it hangs on.
                foreach (Transform child in drawn.GetComponentsInChildren<Transform>(true)) child.gameObject.layer = pack.layer;
                return pack;
            }

            Style style = Styles[Mathf.Clamp(level, 1, 7) - 1];
            Bounds bounds = fallbackMesh.bounds;
            GameObject piece = new("backpack_model") { layer = pack.layer };
            piece.transform.SetParent(pack.transform, false);
            piece.transform.localScale = Vector3.one * style.Size;
            // Recentres the mesh on the pack's origin, scaled with it, so chests whose pivot is
            // off-centre still sit on the seat point.
            piece.transform.localPosition = -bounds.center * style.Size;
            piece.transform.localRotation = Quaternion.identity;
            piece.AddComponent<MeshFilter>().sharedMesh = fallbackMesh;
            piece.AddComponent<MeshRenderer>().sharedMaterials = fallbackMaterials;
            return pack;
        }
        catch (System.Exception error)
        {
            // Logged once only, since a failing build would otherwise repeat every half second for
            // every player.
            if (!_failed)
            {
                _failed = true;
                Plugin.Log.LogError("The backpack on a player's back could not be built, so it stays hidden. This is only logged once. " + error);
            }
            return null;
        }
    }
}

/// <summary>Keeps the chosen pack drawn on the holder's back, so other players see it too. Twice a
/// second a watcher on every player checks whether the look its ZDO says should be there matches
/// the one it is carrying, and removes the pack or builds a new one when they disagree.</summary>
sealed class PackOnBack : MonoBehaviour
{
    Player _player; ZNetView _view; VisEquipment _vis; GameObject _model; int _shown; bool _caped;
    float _next;

    void Awake()
    {
        _player = GetComponent<Player>();
        _view = GetComponent<ZNetView>();
        _vis = GetComponent<VisEquipment>();
        // A random first delay spreads the checks of many players across frames.
        _next = Random.value * 0.5f;
    }

    void Update()
    {
        if (Time.time < _next) return;
        _next = Time.time + 0.5f;
        ZDO zdo = _view != null && _view.IsValid() ? _view.GetZDO() : null;
        if (zdo == null || _player == null) return;
        // Only the owning local client writes its own ZDO; everyone else just reads it.
        if (_player == Player.m_localPlayer && _view.IsOwner())
            BackpackLook.Publish(_player, zdo);
        // A dead player or the feature switched off locally shows nothing, whatever the ZDO says.
        int look = Backpack.On && !_player.IsDead() ? zdo.GetInt(BackpackLook.LookKey, 0) : 0;
        bool caped = zdo.GetInt(ZDOVars.s_shoulderItem, 0) != 0;
        // A rebuild also happens when the look is unchanged but an earlier Build returned null, so
        // a failed build is retried every half second.
        if (look == _shown && caped == _caped && (look == 0 || _model != null)) return;
        _shown = look;
        _caped = caped;
        // The old pack is always destroyed first so a level or cape change never leaves two packs
        // drawn.
        if (_model != null) { Object.Destroy(_model); _model = null; }
        if (look > 0) _model = BackpackLook.Build(_player, _vis, look, caped);
    }

    void OnDestroy()
    {
        if (_model != null) Object.Destroy(_model);
    }
}
