using System;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// <para>Reads the size of a world made bigger or smaller by another mod (Expand World Size,
/// BetterContinents), so that places are laid out for the world that exists and every "is this far
/// from civilisation?" question is measured from the same place the game measures it from.</para>
/// </summary>
internal static class WorldShape
{
    internal const string RiverheimGuid = "dev.gurebu.riverheim.stable";
    internal const string RiverheimBetaGuid = "dev.gurebu.riverheim.unstable";
    internal const string BetterContinentsGuid = "BetterContinents";
    internal const string ExpandWorldSizeGuid = "expand_world_size";
    internal const string ExpandWorldDataGuid = "expand_world_data";

    /// <summary>
    /// <para>How far out from the centre the world's own places are laid out. Valheim's own 10000 m
    /// when no mod that changes the world's size is loaded.</para>
    /// </summary>
    internal static float Layout
    {
        get { Refresh(); return _layout; }
    }

    /// <summary>
    /// <para>How far from the centre the world itself ends, in metres.</para>
    /// </summary>
    internal static float Edge
    {
        get { Refresh(); return _edge; }
    }

    /// <summary>
    /// How far out the world reaches past its edge — Valheim's own 10500 m, or no limit at all where
    /// the edge's drop-off is turned off.
    /// </summary>
    internal static float Total
    {
        get { Refresh(); return _total; }
    }

    /// <summary>How much the game's own world-facing numbers have to grow to still fit a world of this
    /// size — 1 for Valheim's own.</summary>
    internal static float LayoutScale
    {
        get { return WorldShapeMath.Scale(Layout); }
    }

    /// <summary>
    /// <para>How much the distances a world's places keep from its centre grow, relative to Valheim's
    /// own. 1 for Valheim's own, and in any world no such mod has anything to say about.</para>
    /// </summary>
    internal static float PlaceScale
    {
        get { Refresh(); return _places; }
    }

    /// <summary>What is loaded — "Name Version" for each — for the log; or nothing.</summary>
    internal static string Shapers
    {
        get
        {
            if (!_shapersKnown)
            {
                _shapersKnown = true;
                var names = new System.Collections.Generic.List<string>();
                foreach (string guid in new string[] { RiverheimGuid, RiverheimBetaGuid, BetterContinentsGuid, ExpandWorldSizeGuid })
                {
                    PluginInfo info;
                    if (Find(guid, out info)) names.Add(info.Metadata.Name + " " + info.Metadata.Version);
                }
                _shapers = names.Count > 0 ? string.Join(", ", names.ToArray()) : null;
            }

            return _shapers;
        }
    }

    /// <summary>Riverheim's own stable or unstable build is loaded.</summary>
    internal static bool Riverheim
    {
        get { PluginInfo info; return Find(RiverheimGuid, out info) || Find(RiverheimBetaGuid, out info); }
    }

    /// <summary>
    /// Valheim's own world until the first look-up finds a mod that changes it.
    /// </summary>
    private static float _layout = WorldShapeMath.VanillaRadius;
    private static float _edge = WorldShapeMath.VanillaRadius;
    private static float _total = WorldShapeMath.VanillaRadius + WorldShapeMath.VanillaEdge;
    private static float _places = 1f;

    /// <summary>Looks it up at most this often, in milliseconds.</summary>
    private const int Every = 5000;
    private static int _next;
    private static bool _read;
    private static string _shapers;
    private static bool _shapersKnown;
    private static string _told;
    private static bool _failed;

    /// <summary>
    /// Makes the next question read the world's size again.
    /// </summary>
    internal static void Forget()
    {
        _read = false;
        _next = 0;
    }

    private static void Refresh()
    {
        // Environment.TickCount wraps after about 24.9 days; comparing by subtraction keeps the 5
        // s throttle working across the wrap.
        int now = Environment.TickCount;
        // Before the first read _next means nothing, so _read forces a look-up; afterwards it
        // waits until the tick count passes _next.
        if (_read && now - _next < 0) return;
        _read = true;
        _next = now + Every;

        // Every look-up starts from Valheim's own world, so a mod that stops reporting a usable
        // size drops back to 10000 m rather than keeping an old value.
        float layout = WorldShapeMath.VanillaRadius, edge = WorldShapeMath.VanillaRadius, total = 10500f, places = 1f;
        string from = null;

        try
        {
            PluginInfo info;

            // Expand World Size is asked first; BetterContinents is read only when it is not
            // loaded.
            if (Find(ExpandWorldSizeGuid, out info))
            {
                Type config = info.Instance.GetType().Assembly.GetType("ExpandWorldSize.Configuration");
                float radius = Number(config, null, "WorldRadius");
                if (WorldShapeMath.Usable(radius))
                {
                    layout = radius;
                    edge = radius;
                    total = WorldShapeMath.Total(radius, Number(config, null, "WorldTotalRadius"));

                    PluginInfo data;
                    // With Expand World Data loaded, place distances stay unscaled (1). Otherwise
                    // a 20000 m radius grows them by x2.
                    places = Find(ExpandWorldDataGuid, out data) ? 1f : WorldShapeMath.Scale(radius);
                    from = info.Metadata.Name;
                }
            }
            else if (Find(BetterContinentsGuid, out info))
            {
                Assembly assembly = info.Instance.GetType().Assembly;
                // Read only by name through reflection, so a renamed member gives null or NaN and
                // Valheim's own values stand instead of failing.
                object settings = Value(assembly.GetType("BetterContinents.BetterContinents"), null, "Settings");
                if (settings != null && Flag(settings.GetType(), settings, "EnabledForThisWorld"))
                {
                    // The source is named as soon as the mod is enabled for this world, even when
                    // its size is not usable, so the log names it.
                    from = info.Metadata.Name;
                    float radius = Number(settings.GetType(), settings, "WorldSize");
                    if (WorldShapeMath.Usable(radius))
                    {
                        edge = radius;
                        total = Flag(settings.GetType(), settings, "DisableMapEdgeDropoff")
                            // No edge at all.
                            ? float.MaxValue
                            : WorldShapeMath.Total(radius, radius + Number(settings.GetType(), settings, "EdgeSize"));
                    }

                    // Measured from the layout it built, not from the setting.
                    Type helper = assembly.GetType("BetterContinents.WorldSizeHelper");
                    object layoutObj = Value(helper, null, "Layout");
                    object size = layoutObj != null ? Value(layoutObj.GetType(), layoutObj, "Size") : null;
                    // NaN when any link in the chain is missing; Usable rejects NaN.
                    float layoutRadius = size != null ? Number(size.GetType(), size, "WorldRadius") : float.NaN;
                    if (WorldShapeMath.Usable(layoutRadius))
                    {
                        layout = layoutRadius;
                        // Distances scale only when the helper says so; otherwise places keep
                        // Valheim's own spacing even in a larger layout.
                        places = Flag(helper, null, "ScalesLocationDistances")
                            ? WorldShapeMath.Scale(layoutRadius)
                            : 1f;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // A member that moved in the mod's next version: Valheim's own world stands.
            layout = WorldShapeMath.VanillaRadius; edge = WorldShapeMath.VanillaRadius; total = 10500f; places = 1f;
            // The warning is logged once for the whole session, though every later failed look-up
            // still falls back.
            if (!_failed)
            {
                _failed = true;
                Plugin.Log.LogWarning("World shape: could not read the world size from " + (Shapers ?? "another mod") + ", so CysaRa assumes the game's own 10000 m world. " + ex.Message);
            }
        }

        _layout = layout;
        _edge = edge;
        _total = total;
        _places = places;
        // Tell logs only when the message changes, so a look-up every 5 s does not flood the log.
        Tell(from);
    }

    /// <summary>Says, once per change, what the world it found is.</summary>
    private static void Tell(string from)
    {
        string shaper = Shapers;
        // Nothing is logged when no mod that changes the world's size is loaded.
        if (shaper == null) return;

        string said =
            "World shape: " + shaper + " loaded. " +
            (from == null
                ? "The world keeps the game's own size, so CysaRa reads it as 10000 m across from the centre."
                : from + " sets this world to " + Whole(_edge) + " m from the centre to the edge" +
                  (_layout != _edge ? ", with places laid out within " + Whole(_layout) + " m" : "") +
                  (_places != 1f ? ", and the distances places keep from the centre grow by x" + _places.ToString("0.###", CultureInfo.InvariantCulture) : "") +
                  ". CysaRa follows that for village danger, legend homes, new places in old worlds and bounties.") +
            (Riverheim
                ? " Riverheim makes its own land and rivers; CysaRa places its villages, camps and altars on it with the game's own rules, and the log says how many villages fit."
                : "");
        if (said == _told) return;
        _told = said;
        Plugin.Log.LogInfo(said);
    }

    /// <summary>Whole metres for the log, or "no edge".</summary>
    private static string Whole(float value)
    {
        // float.MaxValue marks a world with no drop-off; half of it is the threshold, so any such
        // value reads as "no edge".
        return value >= float.MaxValue / 2f ? "no edge" : Math.Round(value).ToString(CultureInfo.InvariantCulture);
    }

    private static bool Find(string guid, out PluginInfo info)
    {
        info = null;
        // A listed plugin counts only with an instance and metadata, because both are read
        // afterwards.
        return Chainloader.PluginInfos != null && Chainloader.PluginInfos.TryGetValue(guid, out info) && info != null && info.Instance != null && info.Metadata != null;
    }

    /// <summary>A member's value read by name from some other mod — never compiled against it.</summary>
    private static object Value(Type type, object target, string name)
    {
        if (type == null) return null;
        FieldInfo field = AccessTools.Field(type, name);
        // An instance member asked for without a target is skipped, never invoked on null.
        if (field != null && (target != null || field.IsStatic)) return field.GetValue(field.IsStatic ? null : target);
        PropertyInfo property = AccessTools.Property(type, name);
        MethodInfo getter = property != null ? property.GetGetMethod(true) : null;
        return getter != null && (target != null || getter.IsStatic) ? getter.Invoke(getter.IsStatic ? null : target, null) : null;
    }

    private static float Number(Type type, object target, string name)
    {
        object value = Value(type, target, name);
        // Anything else, null included, gives NaN, which every caller treats as "not usable".
        return value is float f ? f : value is double d ? (float)d : value is int n ? n : float.NaN;
    }

    private static bool Flag(Type type, object target, string name)
    {
        object value = Value(type, target, name);
        return value is bool b && b;
    }
}

/// <summary>
/// <para>The arithmetic of <see cref="WorldShape"/>, on its own so it can be checked without a game.</para>
/// </summary>
internal static class WorldShapeMath
{
    /// <summary>Valheim's own world — what everything is laid out for without a mod.</summary>
    internal const float VanillaRadius = 10000f;

    /// <summary>
    /// The game's own band between the world's radius and where it ends.
    /// </summary>
    internal const float VanillaEdge = 500f;

    /// <summary>
    /// <para>The smallest scale a usable radius gives (2500 m).</para>
    /// </summary>
    internal const float SmallestScale = 0.25f;

    /// <summary>The largest scale a usable radius gives (200 000 m).</summary>
    internal const float LargestScale = 20f;

    /// <summary>Whether a radius is a real number between 2500 and 200 000 m.</summary>
    internal static bool Usable(float radius)
    {
        return !float.IsNaN(radius) && !float.IsInfinity(radius) && radius >= 2500f && radius <= 200000f;
    }

    /// <summary>Its radius where it is usable — else Valheim's own 10000 m, the game's.</summary>
    internal static float Radius(float radius)
    {
        return Usable(radius) ? radius : VanillaRadius;
    }

    /// <summary>
    /// <para>How far the world reaches: the given total, but never inside the world's radius, and the
    /// radius plus Valheim's own band where no total is given.</para>
    /// </summary>
    internal static float Total(float radius, float total)
    {
        // A missing or non-positive total gives radius + 500; a total set inside the radius is
        // raised to it. Example: Total(20000, 15000) = 20000.
        return float.IsNaN(total) || total <= 0f ? Radius(radius) + VanillaEdge : System.Math.Max(total, Radius(radius));
    }

    /// <summary>
    /// <para>How much a world of this radius is bigger than Valheim's own — exactly 1 where the radius
    /// is not usable.</para>
    /// </summary>
    internal static float Scale(float radius)
    {
        // Example: 5000 m gives 0.5; 1e6 m is not usable and gives 1.
        return Radius(radius) / VanillaRadius;
    }

    /// <summary>
    /// <para>A game distance grown by <see cref="Scale"/>; left as it is where either is not positive.
    /// </para>
    /// </summary>
    internal static float Scaled(float vanilla, float scale)
    {
        // Non-positive or NaN values leave the distance as it is, so a bad scale never zeroes or
        // flips it.
        return vanilla <= 0f || float.IsNaN(scale) || scale <= 0f ? vanilla : vanilla * scale;
    }

    /// <summary>
    /// <para>Whether a delta lies between the least and the most the game takes.</para>
    /// </summary>
    internal static bool GameTakes(float delta, float least, float most)
    {
        return delta <= most && delta >= least;
    }
}
