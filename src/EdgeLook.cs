/*
 * Shows a per-player sharpening effect driven by an integer edge value read from that player's
 * ZDO. Tick reads the value at most every 0.2 seconds. When the value changes, the old glint is
 * removed; a value from 1 to 99 puts a pulsing light of that tier's colour on the held item. The
 * value Full plays sparks and a grinding sound at the hand, and a drop from Full to a tier value
 * plays a finishing sound. Effect prefabs are looked up once the scene exists, and the state for
 * each player is kept in Looks, which is swept of destroyed players.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>The look of a sharpened weapon: while it is being ground, sparks and a grinding
/// sound at the hand; when that ends, a finishing sound; after that, a faint pulsing light of
/// the tier's colour on the weapon held. Read from a value on each player's ZDO, so every
/// client shows it.</summary>
internal static class EdgeLook
{
    /// <summary>
    /// Each list is tried in order, and the first usable prefab becomes the effect.
    /// </summary>
    private static readonly string[] SparkNames = { "vfx_HitSparks", "fx_HitSparks" };
    private static readonly string[] SoundNames = { "sfx_sparks", "sfx_gui_repairitem_forge", "sfx_gui_repairitem_workbench" };
    private static readonly string[] DoneNames = { "sfx_gui_repairitem_forge", "sfx_gui_repairitem_workbench" };

    private static EffectList _sparks;
    private static EffectList _sound;
    private static EffectList _done;
    private static bool _looked;

    private static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightInstance =
        SafeAccess.FieldRef<VisEquipment, GameObject>("m_rightItemInstance");
    private static readonly AccessTools.FieldRef<VisEquipment, GameObject> LeftInstance =
        SafeAccess.FieldRef<VisEquipment, GameObject>("m_leftItemInstance");

    /// <summary>
    /// Per-player state: Next is when the ZDO is read again, Value the last value read, Glint the
    /// light object, On the item instance it sits on, and the last two are the spark and sound
    /// timers.
    /// </summary>
    private sealed class Look
    {
        internal float Next;
        internal int Value;
        internal GameObject Glint;
        internal GameObject On;
        internal float NextSpark;
        internal float NextSound;
    }

    private static readonly Dictionary<Player, Look> Looks = new Dictionary<Player, Look>();

    // A small, soft point of the tier's colour on the edge. Its own little light, so turning
    // it off is one Destroy. Its intensity rises and falls, with a brief flash now and then.
    private sealed class Pulse : MonoBehaviour
    {
        internal Light Lamp;
        private float _seed;
        /// <summary>
        /// A random phase offset of 0 to 10 seconds, so lights on different players do not pulse in
        /// step.
        /// </summary>
        private void Awake() { _seed = Random.value * 10f; }
        private void Update()
        {
            if (Lamp == null)
            {
                return;
            }
            float t = Time.time + _seed;
            // The sine is raised to the 24th power, so the flash is near zero except close to each
            // peak. At a peak it adds 1.6, taking intensity up to about 2.02 from the base 0.28 ±
            // 0.14.
            float flash = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(t * 0.9f)), 24f) * 1.6f;
            Lamp.intensity = 0.28f + 0.14f * Mathf.Sin(t * 2.3f) + flash;
        }
    }

    // Whether any sharpened weapon has been seen in this world.
    internal static bool Seen;

    // The ZDO key holding the edge value; Full means the weapon is being ground.
    private static readonly int EdgeHash = "MP_Edge".GetStableHashCode();
    private const int Full = 100;
    /// <summary>
    /// The earliest time the next sweep of Looks may run.
    /// </summary>
    private static float _sweep;

    internal static void Tick(Player player)
    {
        // Nothing is shown on a headless instance.
        if (player == null || GUIManager.IsHeadless())
        {
            return;
        }
        if (!Looks.TryGetValue(player, out Look look))
        {
            // A sweep happens only when a new player is added and at least 10 seconds have passed
            // since the last one.
            if (Time.time >= _sweep)
            {
                Sweep();
            }
            look = new Look();
            Looks[player] = look;
        }
        float now = Time.time;
        if (now >= look.Next)
        {
            look.Next = now + 0.2f;
            ZNetView net = player.GetComponent<ZNetView>();
            int tier = net != null && net.IsValid() ? net.GetZDO().GetInt(EdgeHash, 0) : 0;
            if (tier != 0)
            {
                Seen = true;
            }
            if (tier != look.Value)
            {
                // Leaving Full for a tier value means grinding has ended, so the finishing sound
                // plays at the hand.
                if (look.Value == Full && tier > 0 && tier < Full)
                {
                    Find();
                    _done?.Create(Hand(player), Quaternion.identity);
                }
                look.Value = tier;
                // Any change removes the glint, so Keep rebuilds it with the new tier's colour.
                Clear(look);
            }
            // Runs on every read, not only on changes, so a newly held item gets its own glint.
            if (tier > 0 && tier < Full)
            {
                Keep(player, look, tier);
            }
        }
        // Grinding is checked every Tick; its own timers set the pace.
        if (look.Value == Full)
        {
            Grind(player, look, now);
        }
    }

    private static void Grind(Player player, Look look, float now)
    {
        Find();
        Vector3 at = Hand(player);
        if (now >= look.NextSpark)
        {
            // Sparks come every 0.35 to 0.55 seconds, each facing a random direction.
            look.NextSpark = now + 0.35f + Random.value * 0.2f;
            _sparks?.Create(at, Quaternion.LookRotation(Random.onUnitSphere));
        }
        if (now >= look.NextSound)
        {
            look.NextSound = now + 0.9f;
            _sound?.Create(at, Quaternion.identity);
        }
    }

    private static Vector3 Hand(Player player)
    {
        VisEquipment vis = player.GetVisEquipment();
        if (vis != null && vis.m_rightHand != null)
        {
            return vis.m_rightHand.position;
        }
        // When there is no right hand, a point 1.1 up and 0.4 in front of the player is used.
        return player.transform.position + Vector3.up * 1.1f + player.transform.forward * 0.4f;
    }

    private static void Keep(Player player, Look look, int tier)
    {
        VisEquipment vis = player.GetVisEquipment();
        if (vis == null)
        {
            return;
        }
        // The right-hand item is preferred; the left-hand one is used only when the right is
        // empty.
        GameObject meshes = RightInstance != null ? RightInstance(vis) : null;
        if (meshes == null && LeftInstance != null)
        {
            meshes = LeftInstance(vis);
        }
        // The same item already carries a glint, so nothing is rebuilt.
        if (meshes == look.On && look.Glint != null)
        {
            return;
        }
        Clear(look);
        if (meshes == null)
        {
            return;
        }
        Bounds bounds = new Bounds();
        bool any = false;
        foreach (Renderer r in meshes.GetComponentsInChildren<Renderer>())
        {
            // Particle, trail and line renderers are left out, so they do not widen the item's
            // bounds.
            if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer)
            {
                continue;
            }
            // The first renderer's bounds start the box; a default Bounds would pull the origin
            // into it.
            if (!any)
            {
                bounds = r.bounds;
                any = true;
            }
            else
            {
                bounds.Encapsulate(r.bounds);
            }
        }
        GameObject glint = new GameObject("MP_EdgeGlint");
        // Parented to the item, so the light follows it and goes when the item is destroyed.
        glint.transform.SetParent(meshes.transform, false);
        glint.transform.position = any ? bounds.center : meshes.transform.position;
        Light point = FxCalm.Calm(glint.AddComponent<Light>());
        point.type = LightType.Point;
        point.color = Whetstones.GlintOf(tier);
        // For example, bounds extents of magnitude 0.5 give a range of 0.7; the result is clamped
        // to 0.5 to 1.6, and 0.8 is used when no renderer was found.
        point.range = any ? Mathf.Clamp(bounds.extents.magnitude * 1.4f, 0.5f, 1.6f) : 0.8f;
        point.intensity = 0.3f;
        point.shadows = LightShadows.None;
        glint.AddComponent<Pulse>().Lamp = point;
        look.Glint = glint;
        look.On = meshes;
    }

    private static void Clear(Look look)
    {
        if (look.Glint != null)
        {
            Object.Destroy(look.Glint);
        }
        look.Glint = null;
        look.On = null;
    }

    private static void Sweep()
    {
        _sweep = Time.time + 10f;
        List<Player> gone = new List<Player>();
        foreach (KeyValuePair<Player, Look> pair in Looks)
        {
            // A destroyed Player compares equal to null, but its key still removes the entry.
            if (pair.Key == null)
            {
                gone.Add(pair.Key);
                Clear(pair.Value);
            }
        }
        foreach (Player key in gone)
        {
            Looks.Remove(key);
        }
    }

    private static void Find()
    {
        // The lookup runs once only after ZNetScene exists and is not retried, even when nothing
        // was found.
        if (_looked || ZNetScene.instance == null)
        {
            return;
        }
        _looked = true;
        _sparks = First(SparkNames);
        _sound = First(SoundNames);
        _done = First(DoneNames);
        Plugin.Log.LogInfo("Sharpening uses " + (_sparks != null ? "sparks" : "no sparks")
            + " and " + (_sound != null ? "a grinding sound" : "no sound") + ".");
    }

    private static EffectList First(string[] names)
    {
        foreach (string name in names)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(name);
            // Prefabs that carry a ZNetView are passed over.
            if (prefab == null || prefab.GetComponent<ZNetView>() != null)
            {
                continue;
            }
            EffectList list = new EffectList();
            list.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = prefab, m_enabled = true, m_variant = -1 } };
            return list;
        }
        return null;
    }
}
