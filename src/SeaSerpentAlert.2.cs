using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// While sailing, pings with the Wishbone's sound when a hostile sea serpent is in range. The pings come faster as it gets closer, and now and then a message says where it is.
    /// </summary>
    internal static class SeaSerpentAlert
    {
        /// <summary>
        /// The nearest serpent is looked for this often, in seconds; between scans only the held
        /// target is followed.
        /// </summary>
        private const float ScanEvery = 1.5f;

        /// <summary>The ping rings out once a second when it is almost on top of you.</summary>
        private const float NearPing = 1f;

        /// <summary>And once every five seconds when it is just in range.</summary>
        private const float FarPing = 5f;

        /// <summary>
        /// Seconds between the centre-screen messages, checked only when a ping sounds.
        /// </summary>
        private const float MessageEvery = 3f;

        private static Character _target;
        private static float _nextScan;
        private static float _pingTimer;
        private static float _nextMessage;

        /// <summary>
        /// The ping is made by the Wishbone's own effects rather than by a sound of our own, found once per object database.
        /// </summary>
        private static SE_Finder _finder;
        private static ObjectDB _finderFrom;

        /// <summary>
        /// Both the server's permission and the player's own option must be on.
        /// </summary>
        private static bool Active => Plugin.SeaSerpentAlertAllowed != null && Plugin.SeaSerpentAlertAllowed.Value
            && Plugin.SeaSerpentAlert != null && Plugin.SeaSerpentAlert.Value;

        /// <summary>
        /// Falls back to 80 metres when the setting is missing, and is held between 20 and 200
        /// whatever is configured.
        /// </summary>
        private static float Range => Mathf.Clamp(Plugin.SeaSerpentAlertRange != null ? Plugin.SeaSerpentAlertRange.Value : 80f, 20f, 200f);

        /// <summary>The prefabs that count as sea serpents.</summary>
        private static readonly System.Collections.Generic.HashSet<string> SeaMonsters = new System.Collections.Generic.HashSet<string> { "Serpent", "BonemawSerpent" };

        internal static void Tick()
        {
            var player = Player.m_localPlayer;
            // Dropping the target here means the next scan that finds one counts as a new target
            // and pings at once.
            if (!Active || player == null || player.IsDead()) { _target = null; return; }

            var ship = Ship.GetLocalShip();
            if (ship == null) { _target = null; return; }

            float maxRange = Range;

            if (Time.time >= _nextScan)
            {
                _nextScan = Time.time + ScanEvery;
                // Passes the range as the starting best distance, so nothing beyond it is ever
                // chosen.
                Character closest = Closest(player, maxRange);

                if (closest != _target)
                {
                    _target = closest;
                    // Setting the timer to the longest interval means the next frame already meets
                    // any threshold, since the interval never exceeds five seconds.
                    _pingTimer = FarPing; // so the first answer comes at once
                    // Zero lets the first message go with the first ping of a new target.
                    _nextMessage = 0f;
                }
            }

            if (_target == null) return;
            if (_target.IsDead()) { _target = null; return; }

            float distance = Utils.DistanceXZ(player.transform.position, _target.transform.position);
            // A held target can drift out between scans; this drops it without waiting for the
            // next scan.
            if (distance > maxRange) { _target = null; return; }

            // The time between pings shrinks from five seconds at the edge of the range to one second close by.
            float closeness = Mathf.Clamp01(distance / maxRange);
            // Example: at 40 of 80 metres closeness is 0.5, so a ping comes every 3 seconds.
            _pingTimer += Time.deltaTime;

            // The interval is read afresh each frame, so closing in shortens the wait already
            // counted towards.
            if (_pingTimer < Mathf.Lerp(NearPing, FarPing, closeness)) return;
            _pingTimer = 0f;

            Ping(player, closeness);

            // And once in a while a message in the middle of the screen, saying what it is, which side it is on and how far.
            if (Time.time >= _nextMessage && MessageHud.instance != null)
            {
                _nextMessage = Time.time + MessageEvery;
                string name = Localization.instance != null ? Localization.instance.Localize(_target.m_name) : _target.m_name;

                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                    Loc.T("newest_serpent_alert", name, Loc.T(Side(ship, _target.transform.position)), Mathf.RoundToInt(distance)));
            }
        }

        private static Character Closest(Player player, float range)
        {
            Vector3 position = player.transform.position;
            Character best = null;
            float bestDistance = range;

            foreach (var character in Character.GetAllCharacters())
            {
                if (character == null || character.IsDead() || character.IsTamed()) continue;

                float distance = Utils.DistanceXZ(position, character.transform.position);
                // Checked before the prefab name because distance is cheaper, and the limit
                // shrinks as closer ones are found.
                if (distance > bestDistance) continue;

                if (!SeaMonsters.Contains(Utils.GetPrefabName(character.gameObject))) continue;
                // Tamed ones were already skipped; this leaves out any the game does not count as
                // hostile to the player.
                if (!BaseAI.IsEnemy(character, player)) continue;

                best = character;
                bestDistance = distance;
            }

            return best;
        }

        /// <summary>Ahead, astern, port or starboard, relative to the ship's heading.</summary>
        private static string Side(Ship ship, Vector3 position)
        {
            // Heights are flattened so a serpent below or above the deck does not skew the
            // bearing.
            Vector3 forward = ship.transform.forward; forward.y = 0f;
            Vector3 to = position - ship.transform.position; to.y = 0f;

            float bearing = Vector3.SignedAngle(forward, to, Vector3.up);

            // Example: a bearing of 60 degrees is starboard, -60 port, 150 astern.
            if (Mathf.Abs(bearing) <= 45f) return "newest_serpent_ahead";
            if (Mathf.Abs(bearing) >= 135f) return "newest_serpent_astern";

            return bearing >= 0f ? "newest_serpent_starboard" : "newest_serpent_port";
        }

        private static void Ping(Player player, float closeness)
        {
            var finder = Finder();
            if (finder == null) return;

            // Closeness below 0.2 is the near sound, up to 0.6 the medium, otherwise the far.
            EffectList effect = closeness < 0.2f ? finder.m_pingEffectNear : closeness < 0.6f ? finder.m_pingEffectMed : finder.m_pingEffectFar;
            if (effect == null) return;

            // Parented to the player so the sound follows them while it plays.
            effect.Create(player.transform.position, player.transform.rotation, player.transform, 1f);
        }

        /// <summary>
        /// The Wishbone's status effect, found in the object database by its type rather than by name.
        /// </summary>
        private static SE_Finder Finder()
        {
            var db = ObjectDB.instance;

            // Searched again only when the object database is a new one.
            if (db == null) return null;
            // Also returns a remembered null, so a database without the effect is searched and
            // logged only once.
            if (db == _finderFrom) return _finder;

            _finderFrom = db;
            _finder = null;

            foreach (var status in db.m_StatusEffects)
            {
                if (!(status is SE_Finder finder)) continue;

                _finder = finder;
                break;
            }

            if (_finder == null)
                Plugin.Log.LogInfo("No Wishbone ping found; the sea serpent alert shows its message without a sound.");

            return _finder;
        }
    }
}
