using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// The piece floating above the enchanting table while its window is open: a stripped copy of
/// the item's own stand attachment, turning slowly under a point light with a star-shaped ring
/// and drifting runes in the current colour.
///
/// A legendary is painted with its glow; any other piece carries the rarity etching of its mark.
/// </summary>
internal static class EnchantDisplay
{
    /// <summary>The game's network init switch, raised while a copy is made.</summary>
    private static readonly AccessTools.FieldRef<bool> ForceDisableInit =
        SafeAccess.StaticFieldRef<bool>(typeof(ZNetView), "m_forceDisableInit");

    private const float Height = 1.5f;
    private const float Size = 0.75f;
    private const float Glow = 1.2f;

    private static GameObject _root;
    private static Transform _spin;
    private static GameObject _model;
    private static CraftingStation _table;
    private static ItemDrop.ItemData _item;
    private static Light _light;
    private static LineRenderer _ring;
    private static readonly List<ParticleSystem> Sparks = [];
    private static Color _colour = Color.white;
    private static float _flash;
    private static int _etch = -1;
    private static readonly RarityEtch.Etched Etched = new();
    private static float _nextLook;
    private static bool _failed;

    /// <summary>
    /// Shows the piece floating above the table in its current colour. A piece that cannot be
    /// turned into a display turns the display off for good, and the window carries on without it.
    /// </summary>
    internal static void Show(CraftingStation table, ItemDrop.ItemData item, Color colour)
    {
        // Once a copy has failed, every later call only clears what is left, so one bad item never
        // retries each frame.
        if (_failed || table == null || item == null) { Hide(); return; }
        try
        {
            // A different table means a new sign; the old root is destroyed before the new one is
            // built.
            if (_root == null || _table != table) { Hide(); Build(table); }
            // Reference equality is used, so an item swapped for an equal copy still gets a fresh
            // model.
            if (!ReferenceEquals(item, _item)) { _item = item; Model(item); }
            // Looking the displayed mark up again is what costs, so it is done at most four times a
            // second, and the etch is only redone when the mark has changed.
            else if (_model != null && Time.time >= _nextLook)
            {
                _nextLook = Time.time + 0.25f;
                // A legendary is painted rather than etched, so its mark is never looked up here.
                if (!SupporterLegendaries.Is(item) && Pack(item) != _etch) Etch(item);
            }
            // Tint runs every call, and it skips the work when neither the colour nor the light
            // has changed.
            Tint(colour);
        }
        catch (Exception e)
        {
            // Setting the flag before Hide means a fault in Hide itself cannot start a loop of
            // retries.
            _failed = true;
            Plugin.Log.LogWarning("The enchanting table could not float the piece above itself, so the window carries on without it: " + e.Message);
            Hide();
        }
    }

    internal static void Hide()
    {
        // The etch is taken back before the root is destroyed, so the shared etch record holds
        // nothing that points into destroyed objects.
        RarityEtch.Take(Etched);
        // Minus one never matches Pack, which returns zero or more, so the next item is always
        // etched afresh.
        _etch = -1;
        if (_root != null) UnityEngine.Object.Destroy(_root);
        _root = null; _spin = null; _model = null; _table = null; _item = null;
        _light = null; _ring = null;
        Sparks.Clear();
        _flash = 0f;
    }

    /// <summary>Brightens the sign above the table for an instant - a raise has just happened.</summary>
    internal static void Burst()
    {
        if (_root == null) return;
        // The flash falls at 1.4 per second in Tick, so a burst fades in about 0.7 seconds.
        _flash = 1f;
        foreach (ParticleSystem fx in Sparks)
        {
            if (fx != null) fx.Emit(24);
        }
    }

    /// <summary>
    /// The gentle life of the sign: it turns and bobs, the light breathes, and a burst fades out.
    /// A display whose table is gone is taken down.
    /// </summary>
    internal static void Tick()
    {
        if (_root == null) return;
        // Unity's overloaded null check is true for a destroyed table, so this catches a table
        // that was torn down.
        if (_table == null) { Hide(); return; }
        float now = Time.time;
        float dt = Time.deltaTime;
        // At 60 frames per second a full flash of 1 drops by about 0.023 each frame.
        _flash = Mathf.Max(0f, _flash - dt * 1.4f);
        if (_spin != null)
        {
            _spin.Rotate(0f, 35f * dt, 0f, Space.World);
            // The bob is relative to the root, 0.06 up and down, with a period of about 3.9
            // seconds.
            _spin.localPosition = Vector3.up * (0.06f * Mathf.Sin(now * 1.6f));
            // At the peak of a burst the model is 1.2 times its size.
            _spin.localScale = Vector3.one * (1f + 0.2f * _flash);
        }
        // The light swings between about 0.95 and 1.45, and reaches 5.2 at the instant of a burst.
        if (_light != null) _light.intensity = Glow + 0.25f * Mathf.Sin(now * 3f) + 4f * _flash;
        if (_ring != null)
        {
            // The ring turns against the model, at 20 degrees a second to the model's 35.
            _ring.transform.Rotate(0f, -20f * dt, 0f, Space.Self);
            float width = 0.02f + 0.03f * _flash;
            _ring.startWidth = width; _ring.endWidth = width;
        }
    }

    private static void Build(CraftingStation table)
    {
        _table = table;
        _root = new GameObject("MP_EnchantDisplay");
        // The root is placed in world space before it is parented, so its 1.5 height does not take
        // on the table's scale.
        _root.transform.position = table.transform.position + Vector3.up * Height;
        _root.transform.rotation = table.transform.rotation;
        // World position kept, parented to the table: when the table goes, the sign goes with it.
        _root.transform.SetParent(table.transform, true);
        var turner = new GameObject("Spin");
        turner.transform.SetParent(_root.transform, false);
        _spin = turner.transform;

        _light = _root.AddComponent<Light>();
        _light.type = LightType.Point;
        _light.range = 3.5f;
        _light.intensity = Glow;
        _light.shadows = LightShadows.None; // saves a shadow pass

        // The drifting runes, left out on machines that ask for a lighter game.
        GameObject prefab = RarityGlow.Runes();
        // When the runes are skipped, Sparks stays empty, and Burst and Tint have nothing to
        // touch.
        if (prefab != null && !LowSpec.Lighter)
        {
            // The runes take the root's rotation but not its spin, so they stay still while the
            // model turns.
            GameObject fx = UnityEngine.Object.Instantiate(prefab, _root.transform);
            fx.name = "MP_EnchantDisplayRunes";
            fx.transform.localPosition = Vector3.zero;
            fx.transform.localRotation = Quaternion.identity;
            fx.transform.localScale = Vector3.one * 0.7f;
            fx.SetActive(true);
            // Inactive children are included so that every system gets tinted and bursts.
            Sparks.AddRange(fx.GetComponentsInChildren<ParticleSystem>(true));
        }

        // Without this shader the ring is left out and _ring stays null; the other steps check for
        // that.
        Shader line = Shader.Find("Sprites/Default");
        if (line != null)
        {
            var ring = new GameObject("MP_EnchantDisplayRing");
            ring.transform.SetParent(_root.transform, false);
            // The ring sits 0.42 below the root, under the bobbing model.
            ring.transform.localPosition = Vector3.down * 0.42f;
            _ring = ring.AddComponent<LineRenderer>();
            _ring.useWorldSpace = false;
            _ring.loop = true;
            // A new material is made for each build.
            _ring.material = new Material(line);
            _ring.widthMultiplier = 1f;
            _ring.startWidth = 0.02f; _ring.endWidth = 0.02f;
            // An outer radius of 0.45 and an inner of 0.30 give an eight-pointed star.
            Star(_ring, 0.45f, 0.30f);
        }
    }

    /// <summary>
    /// There are 16 points in a closed loop: even indices lie on the outer radius, odd on the
    /// inner, so there are eight points. The step between points is 22.5 degrees.
    /// </summary>
    internal static void Star(LineRenderer line, float outer, float inner)
    {
        line.positionCount = 16;
        for (int i = 0; i < 16; i++)
        {
            float a = (i % 2 == 0 ? outer : inner);
            float t = i * Mathf.PI * 2f / 16f;
            line.SetPosition(i, new Vector3(Mathf.Cos(t) * a, 0f, Mathf.Sin(t) * a));
        }
    }

    private static void Tint(Color colour)
    {
        // The light check covers a rebuilt display whose new light still has its default colour
        // while _colour is unchanged.
        if (_colour == colour && _light != null && _light.color == colour) return;
        _colour = colour;
        if (_light != null) _light.color = colour;
        if (_ring != null)
        {
            // The ring keeps a fixed alpha of 0.85 whatever alpha the rarity colour has.
            Color c = colour; c.a = 0.85f;
            _ring.startColor = c; _ring.endColor = c;
        }
        foreach (ParticleSystem fx in Sparks)
        {
            if (fx == null) continue;
            var main = fx.main;
            main.startColor = new ParticleSystem.MinMaxGradient(colour);
        }
        if (_model != null && _item != null && SupporterLegendaries.Is(_item))
            RarityGlow.Paint(_model, colour * 0.5f);
    }

    /// <summary>
    /// A number standing for the item's rarity mark, so a changed mark is noticed; zero when the
    /// item has none.
    /// </summary>
    private static int Pack(ItemDrop.ItemData item)
    {
        RarityEtch.Mark m = RarityEtch.MarkOf(item);
        // Multiplying by 8 and adding the tier gives a distinct value only while the tier stays
        // below 8. For example, a pack of 3 with tier 2 gives 26.
        return m.Tier > 0 ? RarityEtch.Pack(m) * 8 + m.Tier : 0;
    }

    /// <summary>
    /// Lays the item's own rarity sign over the displayed model: the same assets and runs as a
    /// held piece, so the floating item and any real copy of it agree.
    /// </summary>
    private static void Etch(ItemDrop.ItemData item)
    {
        RarityEtch.Take(Etched);
        // The mark is recorded even when nothing is drawn, so a mark with no etch is not looked up
        // again at every check.
        _etch = Pack(item);
        RarityEtch.Mark m = RarityEtch.MarkOf(item);
        // There is no etch on a headless server, or for a mark with tier zero or below.
        if (_model == null || m.Tier <= 0 || GUIManager.IsHeadless())
            return;
        // This uses the same call as a held piece, so the floating copy matches a real one.
        RarityEtch.Put(_model, item.m_shared, m, Etched, true, false);
    }

    private static void Model(ItemDrop.ItemData item)
    {
        RarityEtch.Take(Etched);
        _etch = -1;
        // Destroy takes effect at the end of the frame, so the old model is cleared from its
        // reference at once and not touched after that.
        if (_model != null) { UnityEngine.Object.Destroy(_model); _model = null; }
        GameObject attach = item.m_dropPrefab != null ? ItemStand.GetAttachPrefab(item.m_dropPrefab) : null;
        if (attach == null || _spin == null) return;
        _model = Copy(ItemStand.GetAttachGameObject(attach), _spin);
        if (_model == null) return;
        // The model is fitted before it is painted or etched, so those steps see the final scale.
        Fit(_model);
        if (SupporterLegendaries.Is(item))
        {
            RarityGlow.Paint(_model, _colour * 0.5f);
            return;
        }
        Etch(item);
    }

    // --- the copy ------------------------------------------------------------

    /// <summary>
    /// A copy of a prefab with every behaviour, network view, joint, collider and rigidbody
    /// stripped. Renderers, lights and particle systems are untouched.
    /// </summary>
    internal static GameObject Copy(GameObject source, Transform parent)
    {
        // Without the init switch field, no copy is made and the display simply shows no model.
        if (source == null || parent == null || ForceDisableInit == null) return null;
        // Made under an inactive holder with the network init switch on, so nothing in the copy
        // wakes up before it has been stripped.
        var holder = new GameObject("MP_EnchantHolder");
        // An inactive holder keeps Awake and OnEnable from running on the fresh copy until Strip
        // has removed them.
        holder.SetActive(false);
        bool previous = ForceDisableInit();
        GameObject made = null;
        try
        {
            // While this switch is on, the game's network views skip their setup, so the copy does
            // not register with the network.
            ForceDisableInit() = true;
            made = UnityEngine.Object.Instantiate(source, holder.transform);
            Strip(made);
            made.name = "MP_EnchantCopy";
            made.transform.SetParent(parent, false);
            made.transform.localPosition = Vector3.zero;
            made.transform.localRotation = Quaternion.identity;
            made.SetActive(true);
        }
        finally
        {
            // The old value is restored even if Instantiate or Strip throws, so the game's own
            // spawning is never left switched off.
            ForceDisableInit() = previous;
            UnityEngine.Object.Destroy(holder);
        }
        return made;
    }

    private static void Strip(GameObject made)
    {
        // This list is gathered once, so it includes components that were inactive when the copy
        // was made.
        MonoBehaviour[] behaviours = made.GetComponentsInChildren<MonoBehaviour>(true);
        // Behaviours first, in two passes, leaving the network views for after them; then the
        // network views, joints, colliders and rigidbodies in that order.
        for (int pass = 0; pass < 2; pass++)
        {
            // The loop runs backwards, and two passes are made, so a behaviour that another one
            // requires, and that refused to go on the first pass, is removed on the second.
            for (int i = behaviours.Length - 1; i >= 0; i--)
            {
                if (behaviours[i] != null && !(behaviours[i] is ZNetView))
                    UnityEngine.Object.DestroyImmediate(behaviours[i]);
            }
        }
        // Network views go last among the scripts, after every behaviour that might still look
        // them up has gone.
        foreach (ZNetView view in made.GetComponentsInChildren<ZNetView>(true))
        {
            if (view != null) UnityEngine.Object.DestroyImmediate(view);
        }
        // Joints are removed before rigidbodies, because a joint requires a rigidbody and Unity
        // will not destroy a rigidbody while a joint still needs it.
        foreach (Joint j in made.GetComponentsInChildren<Joint>(true))
        {
            if (j != null) UnityEngine.Object.DestroyImmediate(j);
        }
        foreach (Collider c in made.GetComponentsInChildren<Collider>(true))
        {
            if (c != null) UnityEngine.Object.DestroyImmediate(c);
        }
        foreach (Rigidbody rb in made.GetComponentsInChildren<Rigidbody>(true))
        {
            if (rb != null) UnityEngine.Object.DestroyImmediate(rb);
        }
    }

    // --- fitting -------------------------------------------------------------

    /// <summary>
    /// Scales the model so its largest side is the display size, and centres it on its holder.
    /// </summary>
    private static void Fit(GameObject model)
    {
        // Only active renderers are counted, so hidden parts do not stretch the size.
        Renderer[] renderers = model.GetComponentsInChildren<Renderer>();
        // Particles drift around their emitter and their boxes are meaningless as a size.
        Bounds bounds = default;
        bool any = false;
        foreach (Renderer r in renderers)
        {
            if (r == null || r is ParticleSystemRenderer) continue;
            if (!any) { bounds = r.bounds; any = true; }
            else bounds.Encapsulate(r.bounds);
        }
        if (!any) return;
        float biggest = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
        // For example, with a largest side of 1.5 the scale is halved so that the side becomes
        // 0.75.
        if (biggest > 0.001f) model.transform.localScale *= Size / biggest;

        // Centre on the table, whatever pivot the asset happened to have.
        Vector3 centre = bounds.center;
        // The bounds were measured before the scale was applied, so the offset is in unscaled
        // units.
        Vector3 offset = model.transform.parent.InverseTransformPoint(centre) - model.transform.localPosition;
        // The offset is multiplied by the same factor as the scale, so the centre of the scaled
        // model lands on the holder.
        model.transform.localPosition -= offset * (Size / Mathf.Max(biggest, 0.001f));
    }
}
