/*
 * Pulls the game camera in to first person while the local player is aboard a ship, then eases it
 * back to the zoom distance saved beforehand. A prefix on GameCamera.UpdateCamera calls Before,
 * which steps a three-phase state (Idle, In, Back). Before moves a tracked distance toward 0 or
 * toward the saved distance, and writes it into the camera's m_distance with zoom and minimum
 * distance forced to 0. The overwritten settings go through Harmony's __state to the postfix,
 * where After puts them back and decides when Back has finished.
 */
using UnityEngine;
using HarmonyLib;

namespace CysaRa.Content
{
    internal static class BoatFirstPerson
    {
        internal static PlayerOption<bool> Enabled;

        private const float Speed = 9f;
        /// <summary>
        /// Seconds after last being seen aboard that the camera still stays in, so a brief loss of
        /// ship contact does not start the trip back.
        /// </summary>
        private const float Grace = 1f;

        private static readonly AccessTools.FieldRef<GameCamera, float> Distance =
            SafeAccess.FieldRef<GameCamera, float>("m_distance");

        private enum Phase { Idle, In, Back }
        private static Phase _phase = Phase.Idle;
        private static float _before;
        private static float _current;
        /// <summary>
        /// Starts far in the past so Time.time minus this is well over Grace before the first
        /// boarding.
        /// </summary>
        private static float _lastAboard = -999f;
        private static bool _told;

        internal static bool Holding
        {
            get { return _phase == Phase.In; }
        }

        /// <summary>
        /// Camera settings Before overwrote, passed to After. Changed stays false when Before left
        /// the camera alone.
        /// </summary>
        internal struct Held
        {
            public bool Changed;
            public float Min;
            public float Sens;
        }
        private static bool Aboard(Player player)
        {
            return player.GetStandingOnShip() != null || player.GetControlledShip() != null || player.IsAttachedToShip();
        }

        private static bool Wanted(Player player)
        {
            if (Enabled == null || !Enabled.Value || !Enabled.LocalValue) return false;
            if (player == null || player.IsDead() || player.InIntro() || player.InCutscene()) return false;
            if (GameCamera.InFreeFly() || BuildCamera.Active) return false;
            // An attachment that supplies its own camera point keeps control of the camera, even
            // on a ship.
            if (player.IsAttached() && player.GetAttachCameraPoint() != null) return false;
            if (Aboard(player)) { _lastAboard = Time.time; return true; }
            return Time.time - _lastAboard < Grace;
        }
        internal static void Before(GameCamera camera, float dt, out Held held)
        {
            held = default(Held);
            if (camera == null || Distance == null) return;
            Player player = Player.m_localPlayer;
            if (player == null) { _phase = Phase.Idle; return; }

            bool want = Wanted(player);
            if (want && _phase != Phase.In)
            {
                // The distance is saved only when leaving Idle. Re-boarding during Back keeps the
                // earlier saved distance, and _current carries on from where the return had
                // reached.
                if (_phase == Phase.Idle)
                {
                    _before = Distance(camera);
                    _current = _before;
                    if (!_told)
                    {
                        _told = true;
                        Plugin.Log.LogInfo("First person on ships: aboard a ship, so the camera moves in to your eyes. It goes back to " + _before.ToString("0.0") + " m when you leave the ship.");
                    }
                }
                _phase = Phase.In;
            }
            else if (!want && _phase == Phase.In) _phase = Phase.Back;

            if (_phase == Phase.Idle) return;

            // At 9 m/s with dt 0.02 the step is 0.18 m, so a 4 m zoom reaches 0 in about 0.44 s. A
            // negative dt gives no movement.
            float step = Speed * Mathf.Max(0f, dt);
            _current = _phase == Phase.In ? Mathf.MoveTowards(_current, 0f, step) : Mathf.MoveTowards(_current, _before, step);

            held.Changed = true;
            held.Min = camera.m_minDistance;
            held.Sens = camera.m_zoomSens;
            // Min distance 0 lets the camera reach the eyes, and zoom sensitivity 0 ignores scroll
            // zoom for this update.
            camera.m_minDistance = 0f;
            camera.m_zoomSens = 0f;
            Distance(camera) = _current;
        }

        internal static void After(GameCamera camera, Held held)
        {
            if (!held.Changed || camera == null) return;
            camera.m_minDistance = held.Min;
            camera.m_zoomSens = held.Sens;
            if (_phase != Phase.Back || Distance == null) return;
            float now = Distance(camera);
            // Back ends once _current is within 0.001 of the saved distance. It also ends when the
            // camera's own update left its distance more than 0.01 below the value written, and
            // the camera then keeps that distance.
            if (Mathf.Abs(_current - _before) < 0.001f || now < _current - 0.01f) _phase = Phase.Idle;
        }

    }

    [HarmonyPatch]
    internal static class BoatFirstPersonPatches
    {
        /// <summary>
        /// Priority.Last runs this after the other prefixes, and Priority.First on the postfix
        /// restores the settings before other postfixes run.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
        private static void HoldIn(GameCamera __instance, float dt, out BoatFirstPerson.Held __state)
        {
            BoatFirstPerson.Before(__instance, dt, out __state);
        }

        [HarmonyPostfix]
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
        private static void LetGo(GameCamera __instance, BoatFirstPerson.Held __state)
        {
            BoatFirstPerson.After(__instance, __state);
        }
    }
}
