using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // ---- First person ---------------------------------------------------------------------
    //
    // The game's first person is a third-person camera that has been scrolled all the way in,
    // so three things stand between a zoomed-in player and a view out of the head:
    //
    //  1. The minimum zoom distance is above zero; it is set to zero while first person is on.
    //  2. The camera trails the body while it moves; that follow is held on the body while the
    //     camera is this close.
    //  3. The head is in the way; its bone is scaled to nothing while the view is inside it
    //     and put back when it is not.
    internal static class FirstPerson
    {
        internal static PlayerOption<bool> Enabled;
        internal static PlayerOption<float> HeadHeight;

        // At or inside this distance the camera counts as first person.
        private const float Close = 0.35f;
        private static bool _hidden;
        private static bool _said;
        private static bool _trailTold;

        private static readonly AccessTools.FieldRef<GameCamera, float> Distance =
            SafeAccess.FieldRef<GameCamera, float>("m_distance");
        private static readonly AccessTools.FieldRef<GameCamera, Vector3> Follow =
            SafeAccess.FieldRef<GameCamera, Vector3>("m_playerPos");
        private static readonly AccessTools.FieldRef<GameCamera, Vector3> FollowSpeed =
            SafeAccess.FieldRef<GameCamera, Vector3>("m_playerVel");

        internal static bool On
        {
            get { return Enabled != null && Enabled.Value; }
        }

        internal static bool Inside(GameCamera camera)
        {
            Player player = Player.m_localPlayer;
            // While the boat's first-person view is held, the player counts as inside even when
            // attached, unless the attachment has its own camera point.
            bool holding = BoatFirstPerson.Holding;
            // The boat's hold lets the view count as inside even while the first-person option is
            // off.
            if ((!On && !holding) || camera == null || player == null ||
                player.IsDead() || player.InIntro()) return false;
            // An attachment with its own camera point keeps that camera, even while the boat view
            // is held.
            if (player.IsAttached() && (!holding || player.GetAttachCameraPoint() != null))
                return false;
            if (Distance != null && Distance(camera) <= Close) return true;
            // The camera can lag the body for a frame while it catches up; anchor on the place
            // the eye is actually sitting.
            Transform eye = player.m_eye;
            // When there is no eye transform, a point 1.6 m above the feet stands in for the eye.
            Vector3 eyePos = eye != null ? eye.position : player.transform.position + Vector3.up * 1.6f;
            return Vector3.Distance(camera.transform.position, eyePos) <= Close;
        }

        internal static void OpenTheZoom(GameCamera camera)
        {
            if (!On || camera == null) return;
            // Only lowered, never raised, so turning the option off leaves the minimum at zero
            // until the camera is created again.
            if (camera.m_minDistance > 0f) camera.m_minDistance = 0f;
        }

        internal static void KeepUp(GameCamera camera)
        {
            Player player = Player.m_localPlayer;
            if (!On || camera == null || player == null || Distance == null || Follow == null) return;
            // Attached or dead players keep the game's trailing follow.
            if (Distance(camera) > Close || player.IsAttached() || player.IsDead()) return;
            Vector3 feet = player.transform.position;
            float sway = Vector3.Distance(Follow(camera), feet);
            // This is logged once per session, on the first time the trail exceeds the close
            // distance.
            if (sway > Close && !_trailTold)
            {
                _trailTold = true;
                Plugin.Log.LogInfo("First person: the game's camera was trailing the body by " +
                    sway.ToString("0.00") + " m while moving, which is what showed the body. " +
                    "It now follows the body directly while zoomed all the way in.");
            }
            // The follow point is pinned to the feet and its velocity zeroed; without this the
            // smoothing would pull it back behind the body.
            Follow(camera) = feet;
            if (FollowSpeed != null) FollowSpeed(camera) = Vector3.zero;
        }

        // Hides the head bone while the view is inside it and shows it again when not; only
        // acts when that changes.
        internal static void ShowOrHideTheHead(GameCamera camera)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            bool wants = Inside(camera) && !player.InBed();
            // The bone is touched only when the wanted state changes, not every frame.
            if (wants == _hidden) return;
            // The state is recorded before the search for the head, so a missing bone is not
            // searched for again every frame.
            _hidden = wants;
            Transform head = player.transform.Find(
                "Visual/Armature/Hips/Spine/Spine1/Spine2/Neck/Head");
            if (head == null)
            {
                if (!_said)
                {
                    _said = true;
                    Plugin.Log.LogWarning("First person could not find the head bone on the " +
                        "player, so the view goes inside the head without hiding it. Another " +
                        "mod may have changed the player's body.");
                }
                return;
            }
            // Restoring to one assumes the head's scale is normally unit.
            head.localScale = wants ? Vector3.zero : Vector3.one;
            // _said is shared with the warning above, so only one of the two messages is ever
            // logged.
            if (!_said)
            {
                _said = true;
                Plugin.Log.LogInfo("First person is ready: scroll all the way in and the head " +
                    "is hidden so you can see.");
            }
        }
    }

    [HarmonyPatch]
    internal static class FirstPersonPatches
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(GameCamera), "Awake")]
        private static void LetItComeAllTheWayIn(GameCamera __instance)
        {
            // Runs after Awake, so the game's own minimum is already set before it is lowered.
            FirstPerson.OpenTheZoom(__instance);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
        private static void NoTrailUpClose(GameCamera __instance)
        {
            // Runs before the camera update, so the pinned follow point is used in that same
            // frame.
            FirstPerson.KeepUp(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
        private static void HideTheHeadUpClose(GameCamera __instance)
        {
            // The zoom is opened again after every update, so a change of the option takes effect
            // without a new camera.
            FirstPerson.OpenTheZoom(__instance);
            FirstPerson.ShowOrHideTheHead(__instance);
        }
    }
}
