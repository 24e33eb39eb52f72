namespace CysaRa.Content;

using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// First person: scroll the camera all the way in and the view is from the player's own eyes.
/// </summary>
/// <remarks>
/// <para>
/// The game keeps a floor on how close the camera may get, so first person lifts that floor
/// and lets the camera come right in.
/// </para>
/// <para>
/// Normally you would then see the inside of your own head, which comes from the head bone <c>Visual/Armature/Hips/Spine/Spine1/Spine2/Neck/Head</c>.
/// So while the camera is inside the head, that bone is shrunk to nothing and put back the
/// moment you zoom out.
/// </para>
/// <para>
/// The body stays. One bone, shrunk to nothing, is the whole change and it is put back the
/// second the camera comes out.
/// </para>
/// </remarks>
internal static class FirstPerson
{
    /// <summary>
    /// Read through On, so a missing option counts as off rather than throwing.
    /// </summary>
    internal static PlayerOption<bool> Enabled;
    internal static PlayerOption<float> HeadHeight;

    /// <summary>
    /// How close in the camera is treated as being inside rather than looking at it.
    /// </summary>
    private const float Close = 0.35f;

    /// <summary>
    /// Whether the head is hidden now; the bone is touched only when this changes, so the scale is
    /// not rewritten every frame.
    /// </summary>
    private static bool _hidden;
    /// <summary>
    /// Shared by the warning and the ready message, so only one of the two is ever logged per
    /// session.
    /// </summary>
    private static bool _said;
    private static bool _trailTold;

    /// <summary>
    /// Reached by field name; may be null, and every use below checks for that before calling it.
    /// </summary>
    private static readonly AccessTools.FieldRef<GameCamera, float> Distance = SafeAccess.FieldRef<GameCamera, float>("m_distance");
    private static readonly AccessTools.FieldRef<GameCamera, Vector3> Follow = SafeAccess.FieldRef<GameCamera, Vector3>("m_playerPos");
    private static readonly AccessTools.FieldRef<GameCamera, Vector3> FollowSpeed = SafeAccess.FieldRef<GameCamera, Vector3>("m_playerVel");

    internal static bool On => Enabled is { Value: true };

    /// <summary>
    /// True while the view is from inside the head.
    /// </summary>
    /// <remarks>
    /// Asked by position rather than by remembering a change, on purpose: nothing is held, the
    /// camera is only asked where it is.
    /// </remarks>
    internal static bool Inside(GameCamera camera)
    {
        Player player = Player.m_localPlayer;
        // The boat button gives first person too, separate from the option.
        bool holding = BoatFirstPerson.Holding;
        // Dead or in the intro the game owns the camera, so the head is never hidden then.
        if ((!On && !holding) || camera == null || player == null || player.IsDead() || player.InIntro())
        {
            return false;
        }

        // While attached the view is placed somewhere on purpose, so it only counts with the
        // boat button held and where the attachment gives no camera point of its own.
        if (player.IsAttached())
        {
            if (!holding || player.GetAttachCameraPoint() != null)
            {
                return false;
            }
        }

        // The zoom distance is the quick answer; the eye distance below covers a null field ref or
        // a camera placed without that distance.
        if (Distance != null && Distance(camera) <= Close)
        {
            return true;
        }

        Transform eye = player.m_eye;
        // With no eye transform a head height of 1.6 m over the feet stands in, so a camera at 1.6
        // m up counts as inside.
        Vector3 head = eye != null ? eye.position : player.transform.position + Vector3.up * 1.6f;
        return Vector3.Distance(camera.transform.position, head) <= Close;
    }

    /// <summary>
    /// Lets the camera come all the way in when first person is on.
    /// </summary>
    /// <remarks>
    /// The game keeps a floor on how close the camera may get - <c>m_minDistance</c> - which is
    /// what stops the view ever getting inside the body through normal play. First person has to
    /// be past that floor, so it lifts it here. With the option off nothing is changed.
    /// </remarks>
    internal static void OpenTheZoom(GameCamera camera)
    {
        // Called on Awake and again after every camera update, so turning the option on takes
        // effect without a new camera.
        if (!On || camera == null)
        {
            return;
        }

        // Only ever lowered.
        if (camera.m_minDistance > 0f)
        {
            // Nothing puts the old floor back when the option is switched off later.
            camera.m_minDistance = 0f;
        }
    }

    /// <summary>
    /// Keeps the camera on the body while it is zoomed all the way in.
    /// </summary>
    /// <remarks>
    /// The camera follows a smoothed copy of the player's position, which trails behind the body
    /// while moving and shows the body from inside the head. Up close that copy is put on the
    /// body and its speed is cleared, so nothing smooths it back towards the old position.
    /// </remarks>
    internal static void KeepUp(GameCamera camera)
    {
        Player player = Player.m_localPlayer;
        if (!On || camera == null || player == null || Distance == null || Follow == null)
        {
            return;
        }

        // Attached or dead the game places the camera itself, so the follow point is left alone.
        if (Distance(camera) > Close || player.IsAttached() || player.IsDead())
        {
            return;
        }

        // The follow point is set to the player's root, not the eye; the game's own camera update
        // adds the height above it.
        Vector3 eye = player.transform.position;
        float drift = Vector3.Distance(Follow(camera), eye);
        // Only a trail wider than the inside radius is worth reporting, and only once.
        if (drift > Close && !_trailTold)
        {
            _trailTold = true;
            Plugin.Log.LogInfo("First person: the game's camera was trailing the body by " + drift.ToString("0.00") + " m while moving, which is what showed the body. It now follows the body directly while zoomed all the way in.");
        }

        Follow(camera) = eye;

        if (FollowSpeed != null)
        {
            // Cleared too, otherwise the smoothing velocity carries the point back away from the
            // body next frame.
            FollowSpeed(camera) = Vector3.zero;
        }
    }

    /// <summary>
    /// Shows or hides the head so the eyes are not covered.
    /// </summary>
    /// <remarks>
    /// The head bone is scaled to nothing while the view is inside it and back to its normal
    /// size once the camera comes out. Never hidden while in bed.
    /// </remarks>
    internal static void ShowOrHideTheHead(GameCamera camera)
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }

        // In bed the camera is placed close to the head on purpose, so the head stays shown there.
        bool hide = Inside(camera) && !player.InBed();
        if (hide == _hidden)
        {
            return;
        }
        // Set before the bone lookup, so a missing bone is not searched for again until the state
        // flips.
        _hidden = hide;

        Transform head = player.transform.Find("Visual/Armature/Hips/Spine/Spine1/Spine2/Neck/Head");
        if (head == null)
        {
            if (!_said)
            {
                _said = true;
                Plugin.Log.LogWarning("First person could not find the head bone on the player, so the view goes inside the head without hiding it. Another mod may have changed the player's body.");
            }
            return;
        }

        // Scale one is assumed to be the bone's normal size; any other resting scale is not kept.
        head.localScale = hide ? Vector3.zero : Vector3.one;
        if (!_said)
        {
            _said = true;
            Plugin.Log.LogInfo("First person is ready: scroll all the way in and the head is hidden so you can see.");
        }
    }
}

/// <summary>
/// Where first person hooks into the game's camera.
/// </summary>
[HarmonyPatch]
internal static class FirstPersonPatches
{
    [HarmonyPostfix]
    [HarmonyPatch(typeof(GameCamera), "Awake")]
    private static void LetItComeAllTheWayIn(GameCamera __instance)
    {
        // Awake alone would miss the option being turned on later; the postfix on UpdateCamera
        // repeats it.
        FirstPerson.OpenTheZoom(__instance);
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
    private static void NoTrailUpClose(GameCamera __instance)
    {
        // Prefix, so the follow point is on the body before the game works out the camera position
        // from it.
        FirstPerson.KeepUp(__instance);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
    private static void HideTheHeadUpClose(GameCamera __instance)
    {
        // Postfix, so the head check sees where the camera ended up this frame.
        FirstPerson.OpenTheZoom(__instance);
        FirstPerson.ShowOrHideTheHead(__instance);
    }
}
