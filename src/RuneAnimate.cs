using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// One contraption device's body of moving parts.
/// The pivot gets spun, never the part: parents move children, not the reverse.
/// </summary>
public class RuneAnimPart
{
    public Transform Pivot;
    public Renderer Shown;
    public Vector3 RestPos;
    public Vector3 LastPos;
    public float Radius;
    public Color BaseColor = new(0.176f, 0.659f, 0.980f, 0.25f);
    /// <summary>Current spin rate in degrees per second.</summary>
    public float Rate;
    /// <summary>Degrees of spin so far.</summary>
    public float Spun;
    /// <summary>0..1 easing: how much of a device's "alive" look is showing.</summary>
    public float Ease;
    /// <summary>Current turn in degrees, for the ones that sweep back and forth.</summary>
    public float Turn;
    /// <summary>The last glint or swell factor shown.</summary>
    public float Shine;
    /// <summary>The hull lamp's size before the flicker ran, or negative before it has one.</summary>
    public float LampBase = -1f;
}

/// <summary>
/// Gives the contraption device kinds a body. Everything else sits still, as ever.
///
/// A part's shape is its child called "shape" when the model has one, else its first
/// child with a mesh renderer under it. The shape is moved under a pivot at its centre,
/// and the pivot is what turns, swells or glints.
///
/// Step only does work when the body is near the camera and one of its parts is visible.
/// </summary>
internal static class RuneAnimate
{
    /// <summary>Whether a device kind gets a moving body.</summary>
    internal static bool Animates(int kind)
    {
        return kind is 1 or 2 or 3 or 4 or 5 or 7 or 8 or 9 or 10 or 11 or 12 or 13 or 15
            or 20 or 21 or 22 or 23 or 24 or 25 or 26 or 27;
    }

    /// <summary>The two wheel kinds, which turn with the body's motion.</summary>
    internal static bool Spins(int kind)
    {
        return kind is 3 or 15;
    }

    /// <summary>The spinning piece, found by name so a model change does not break it. null if it has none.</summary>
    private static Transform ShapeOf(Transform holder)
    {
        Transform named = holder.Find("shape");
        if (named != null)
        {
            return named;
        }
        // Otherwise the first child with a mesh renderer anywhere under it.
        for (int i = 0; i < holder.childCount; i++)
        {
            Transform child = holder.GetChild(i);
            if (child.GetComponentInChildren<MeshRenderer>(true) != null)
            {
                return child;
            }
        }
        return null;
    }

    /// <summary>Builds the body under one applied device. Idempotent.</summary>
    internal static void Rig(ContraptionPart part)
    {
        // Headless runs draw nothing, so no pivot is built there; a part that already has Anim is
        // left alone, which keeps a second call from nesting a second pivot.
        if (part == null || part.Anim != null || !Animates(part.Kind) || Jotunn.Managers.GUIManager.IsHeadless())
        {
            return;
        }
        Transform holder = part.transform;
        Transform shape = ShapeOf(holder);
        if (shape == null)
        {
            return;
        }
        MeshFilter mesh = shape.GetComponentInChildren<MeshFilter>(true);
        // The renderer beside the mesh is preferred so its bounds and tint match; without a mesh
        // filter, any renderer under the shape is used for tinting and visibility.
        Renderer shown = mesh != null ? mesh.GetComponent<Renderer>() : shape.GetComponentInChildren<Renderer>(true);
        GameObject pivot = new("anim");
        pivot.layer = holder.gameObject.layer;
        // Put at the piece and aligned to it, so a spin is about the piece's own axle.
        pivot.transform.SetParent(holder, false);
        RuneAnimPart anim = new();
        if (mesh != null && mesh.sharedMesh != null)
        {
            // The shape's local origin is not always its middle, so the pivot goes to
            // the centre of the mesh bounds.
            Bounds b = mesh.sharedMesh.bounds;
            pivot.transform.position = mesh.transform.TransformPoint(b.center);
            // The shortest extent is the axle; the middle one is the rim's radius.
            Vector3 e = b.extents;
            // Sorting the three extents: for extents (0.1, 0.5, 0.5) the axle is 0.1, across is
            // 0.5 and round is the other 0.5, so a flat disc's radius is its face extent.
            float axle = Mathf.Min(e.x, Mathf.Min(e.y, e.z));
            float across = Mathf.Max(e.x, Mathf.Max(e.y, e.z));
            float round = e.x + e.y + e.z - axle - across;
            // Only the x scale is read, so a wheel scaled unevenly gets a radius from x alone; the
            // 0.05 floor keeps WheelRate from dividing by a tiny radius.
            anim.Radius = Mathf.Max(0.05f, round * mesh.transform.lossyScale.x);
        }
        // The world-position flag keeps the shape where it was on screen while it moves under the
        // centred pivot.
        shape.SetParent(pivot.transform, true);
        anim.Pivot = pivot.transform;
        anim.Shown = shown;
        // RestPos is the pivot's local place before any bob, so the bob in Step always adds to the
        // same base and never drifts.
        anim.RestPos = pivot.transform.localPosition;
        anim.LastPos = pivot.transform.position;
        // BaseColor keeps its default tint unless the material has a _Color to read.
        if (shown != null && shown.sharedMaterial != null && shown.sharedMaterial.HasProperty(ColorId))
        {
            anim.BaseColor = shown.sharedMaterial.GetColor(ColorId);
        }
        part.Anim = anim;
    }

    /// <summary>
    /// Degrees per second a wheel turns when the ship is coasting at the given velocity,
    /// about the given axle, so its rim runs at the ship's speed.
    /// </summary>
    internal static float WheelRate(Vector3 velocity, Vector3 axle, float radius)
    {
        // An axle pointing straight up has no rolling direction on the ground, so the cross
        // product is near zero and the rate is 0.
        Vector3 across = Vector3.Cross(axle, Vector3.up);
        if (across.sqrMagnitude < 1e-4f || radius < 0.01f)
        {
            return 0f;
        }
        // Rim speed over radius gives radians per second. At 5 m/s and radius 0.5 that is 10
        // rad/s, about 573 degrees per second.
        return Vector3.Dot(velocity, across.normalized) / radius * Mathf.Rad2Deg;
    }

    private static readonly MaterialPropertyBlock Block = new();
    private static readonly int ColorId = Shader.PropertyToID("_Color");
    private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");

    /// <summary>Beyond this distance from the camera nothing moves. FanTop is the fans' top rate in degrees per second.</summary>
    internal const float Near = 60f;
    internal const float FanTop = 540f;

    /// <summary>
    /// Seconds to ease fully on and fully off, so a switch never flips a look instantly.
    /// </summary>
    internal const float EaseIn = 0.4f;
    internal const float EaseOut = 0.8f;

    /// <summary>On and off, so a flip ramps instead of cutting.</summary>
    private static float Toward(float now, bool on, float dt)
    {
        // With dt 0.1, on climbs 0.25 a frame (0.4 s to full) and off falls 0.125 (0.8 s to
        // empty); the result stays in 0..1.
        return on ? Mathf.Min(1f, now + dt / EaseIn) : Mathf.Max(0f, now - dt / EaseOut);
    }

    /// <summary>
    /// Tints the shown renderer by the glint factor through a property block.
    /// </summary>
    private static void Paint(RuneAnimPart anim, float shine)
    {
        anim.Shine = shine;
        if (anim.Shown == null)
        {
            return;
        }
        // One shared block serves every part, so it is cleared before each use or the last part's
        // values would carry over.
        Block.Clear();
        // Brightness is held between half and 1.6 times the base; alpha is put back so a glint
        // never changes transparency.
        Color c = anim.BaseColor * Mathf.Clamp(shine, 0.5f, 1.6f);
        c.a = anim.BaseColor.a;
        Block.SetColor(ColorId, c);
        // A touch of emission once it runs past a full glint.
        float glow = Mathf.Clamp01(shine - 1.0f) * 0.6f;
        Block.SetColor(EmissionId, new Color(glow, glow * 0.75f, glow * 0.45f, 1f));
        anim.Shown.SetPropertyBlock(Block);
    }

    /// <summary>
    /// Script-cost tally for the run check, in Stopwatch ticks.
    /// </summary>
    internal static long Ticks;
    internal static int Frames;
    internal static int PartsStepped;
    private static int _lastFrame = -1;

    /// <summary>
    /// Called for one body with its applied parts; the cost of every call, skipped or not, lands in
    /// the tally.
    /// </summary>
    internal static void Step(Contraption body, System.Collections.Generic.List<ContraptionPart> holders, Camera camera)
    {
        if (holders.Count == 0 || camera == null)
        {
            return;
        }
        long started = System.Diagnostics.Stopwatch.GetTimestamp();
        // Nothing moves when far away or when no part is visible.
        bool near = (body.transform.position - camera.transform.position).sqrMagnitude < Near * Near;
        bool seen = false;
        // The loop ends at the first visible part; a body with no rendered part counts as unseen.
        for (int si = 0; near && si < holders.Count && !seen; si++)
        {
            RuneAnimPart sa = holders[si] != null ? holders[si].Anim : null;
            seen = sa != null && sa.Shown != null && sa.Shown.isVisible;
        }
        if (!near || !seen)
        {
            for (int i = 0; i < holders.Count; i++)
            {
                RuneAnimPart hidden = holders[i] != null ? holders[i].Anim : null;
                if (hidden != null && hidden.Pivot != null)
                {
                    // Keep the last position fresh, or the next real frame sees a huge step.
                    hidden.LastPos = hidden.Pivot.position;
                }
            }
            Count(started);
            return;
        }
        float dt = Time.deltaTime;
        // A paused or zero-length frame would divide by zero in the velocity below.
        if (dt <= 0f)
        {
            Count(started);
            return;
        }
        float now = Time.time;
        // The body's shared state, so every watcher sees the same thing.
        ZDO sz = body.View != null && body.View.IsValid() ? body.View.GetZDO() : null;
        float units = sz != null ? sz.GetFloat("MP_rd_units", 0f) : 0f;
        bool power = sz != null && sz.GetBool("MP_rd_on", false) && units > 0f;
        bool burst = sz != null && sz.GetFloat("MP_ct_burst", 0f) > 0f;
        bool lifting = body.Lifting;
        // Any stored value outside the known kinds becomes kind 0, which shows no stored-power
        // glow.
        int brain = sz != null ? DeviceBatteryMath.ValidKind(sz.GetInt("MP_rd_power", 0)) : 0;
        float unit = brain == 2 ? 400f : 120f;
        // With kind 2, 200 units light half of the way; other kinds are full at 120 units.
        float lit = brain == 0 ? 0f : Mathf.Clamp01(units / unit);
        float strength = brain == 2 ? 1f : 0.7f;
        RuneMoveBody drive = body.GetComponent<RuneMoveBody>();
        float input = drive != null ? Mathf.Clamp(drive.LastInput, -1f, 1f) : 0f;
        for (int i = 0; i < holders.Count; i++)
        {
            ContraptionPart part = holders[i];
            RuneAnimPart anim = part != null ? part.Anim : null;
            if (anim == null || anim.Pivot == null)
            {
                continue;
            }
            PartsStepped++;
            Vector3 at = anim.Pivot.position;
            // Velocity comes from the pivot's own movement between stepped frames, so wheels match
            // what the eye sees.
            Vector3 velocity = (at - anim.LastPos) / dt;
            anim.LastPos = at;
            switch (part.Kind)
            {
                case 3:
                case 15:
                {
                    // Wheels turn about the part's right axis at the speed the body moves.
                    Vector3 axle = part.transform.right;
                    // Above 100 m/s the jump is taken as a teleport or snap, and the old rate is
                    // kept instead of a wild spin.
                    float tell = velocity.sqrMagnitude > 100f * 100f ? anim.Rate : WheelRate(velocity, axle, anim.Radius);
                    // At dt 0.02 the rate closes a fifth of the gap to the target each frame.
                    anim.Rate = Mathf.Lerp(anim.Rate, tell, Mathf.Min(1f, dt * 10f));
                    // And it stops with the body instead of creeping forever.
                    if (Mathf.Abs(anim.Rate) < 0.5f && Mathf.Abs(tell) < 0.5f)
                    {
                        anim.Rate = 0f;
                    }
                    float step = anim.Rate * dt;
                    anim.Spun += step;
                    // The spin is about the pivot's local x axis, which is why the axle used for
                    // speed is the part's right.
                    anim.Pivot.localRotation = anim.Pivot.localRotation * Quaternion.AngleAxis(step, Vector3.right);
                    break;
                }
                case 1:
                {
                    anim.Ease = Toward(anim.Ease, power, dt);
                    anim.Rate = anim.Ease * FanTop * strength;
                    float step = anim.Rate * dt;
                    anim.Spun += step;
                    // A fully eased-off fan leaves its rotation untouched.
                    if (step != 0f)
                    {
                        anim.Pivot.localRotation = anim.Pivot.localRotation * Quaternion.AngleAxis(step, Vector3.forward);
                    }
                    break;
                }
                case 2:
                {
                    // Swells while lifting.
                    anim.Ease = Toward(anim.Ease, lifting, dt);
                    float wobble = 1f + anim.Ease * (0.06f + 0.03f * Mathf.Sin(now * 3.2f));
                    anim.Pivot.localScale = new Vector3(wobble, wobble, wobble);
                    anim.Shine = wobble;
                    break;
                }
                case 5:
                {
                    // Sways while coming down under way without lift.
                    bool wind = !lifting && velocity.y < -0.4f && velocity.x * velocity.x + velocity.z * velocity.z > 1f;
                    anim.Ease = Toward(anim.Ease, wind, dt);
                    anim.Turn = anim.Ease * 6f * Mathf.Sin(now * 1.7f);
                    anim.Pivot.localRotation = Quaternion.Euler(anim.Ease * 2f, 0f, anim.Turn);
                    break;
                }
                case 20:
                {
                    // Twitching light during a burst, off otherwise.
                    anim.Ease = Toward(anim.Ease, burst, dt);
                    Paint(anim, 1f + anim.Ease * (0.45f + 0.1f * Mathf.Sin(now * 23f)));
                    break;
                }
                // The plate kinds glint harder while their line is shown.
                case 7:
                case 8:
                case 21:
                case 23:
                case 24:
                case 25:
                case 26:
                case 27:
                {
                    bool src = part.Line != null && part.Line.enabled;
                    anim.Ease = Toward(anim.Ease, src, dt);
                    // The index offsets the phase, so plates on one body do not pulse in step.
                    float sui = 1.03f + 0.03f * Mathf.Sin(now * 2.1f + i);
                    Paint(anim, sui + anim.Ease * (0.3f + 0.08f * Mathf.Sin(now * 14f)));
                    break;
                }
                case 4:
                {
                    // Glows with the stored power.
                    Paint(anim, 1f + lit * (0.18f + 0.1f * Mathf.Sin(now * 1.8f)));
                    break;
                }
                case 11:
                {
                    // Bobs slowly, a little brighter while powered.
                    anim.Pivot.localPosition = anim.RestPos + new Vector3(0f, 0.04f * Mathf.Sin(now * 1.4f + i), 0f);
                    Paint(anim, 1.05f + (power ? 0.12f : 0f) + 0.05f * Mathf.Sin(now * 1.4f + i));
                    break;
                }
                case 12:
                {
                    Paint(anim, 1.04f + 0.04f * Mathf.Sin(now * 1.1f + i));
                    break;
                }
                case 10:
                {
                    // Turns with the steering input.
                    anim.Turn = Mathf.Lerp(anim.Turn, input * 30f, Mathf.Min(1f, dt * 4f));
                    anim.Pivot.localRotation = Quaternion.Euler(0f, anim.Turn, 0f);
                    // Full 30 degree lock adds 0.15 to the glint.
                    Paint(anim, 1.04f + Mathf.Abs(anim.Turn) / 30f * 0.15f);
                    break;
                }
                case 13:
                case 22:
                {
                    // A slow scanning sweep.
                    anim.Turn = 14f * Mathf.Sin(now * 0.37f + i) + 5f * Mathf.Sin(now * 0.91f);
                    anim.Pivot.localRotation = Quaternion.Euler(3f * Mathf.Sin(now * 0.53f + i), anim.Turn, 0f);
                    break;
                }
            }
            // The part's own light flickers, capped.
            if (part.Glow != null && part.Glow.enabled)
            {
                // The lamp's first intensity, capped at 1.1, is kept as the base; reading it again
                // later would compound the flicker on itself.
                if (anim.LampBase < 0f)
                {
                    anim.LampBase = Mathf.Min(part.Glow.intensity, 1.1f);
                }
                // Intensity stays between 90% and 100% of the base and never above 1.1.
                part.Glow.intensity = Mathf.Min(1.1f,
                    anim.LampBase * (0.9f + 0.1f * Mathf.PerlinNoise(now * 3f, i)));
            }
        }
        Count(started);
    }

    private static void Count(long started)
    {
        Ticks += System.Diagnostics.Stopwatch.GetTimestamp() - started;
        // Frames counts distinct frames, so many bodies stepped in one frame still add one frame.
        if (Time.frameCount != _lastFrame)
        {
            _lastFrame = Time.frameCount;
            Frames++;
        }
    }

    internal static double MicrosPerFrame
    {
        // Ticks over Frequency is seconds; the 1e6 makes it microseconds per counted frame.
        get { return Frames > 0 ? Ticks * 1e6 / System.Diagnostics.Stopwatch.Frequency / Frames : 0.0; }
    }

    internal static void ResetCost()
    {
        Ticks = 0;
        Frames = 0;
        PartsStepped = 0;
    }
}
