using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// While the local player is aboard a ship, the closest hostile sea serpent in
/// range is tracked. The Wishbone's ping sounds at the player, faster as the
/// serpent closes in, and a centre message names the serpent, the side of the
/// ship it is on and how far off it is.
/// </summary>
internal static class SeaSerpentAlert
{
    /// <summary>
    /// Seconds between scans for the closest serpent; pings and messages run every frame between
    /// scans.
    /// </summary>
    private const float ScanEvery = 1.5f;
    /// <summary>
    /// Ping interval, in seconds, with the serpent at the player; it stretches toward FarPing at
    /// the edge of range.
    /// </summary>
    private const float NearPing = 1.0f;
    private const float FarPing = 5.0f;
    private const float MessageEvery = 3.0f;

    private static Character _target;
    private static float _nextScan;
    private static float _pingTimer;
    private static float _nextMessage;

    /// <summary>
    /// Cached finder effect, valid only for the object database in _finderFrom.
    /// </summary>
    private static SE_Finder _finder;
    private static ObjectDB _finderFrom;

    private static readonly HashSet<string> SeaMonsters =
        new HashSet<string> { "Serpent", "BonemawSerpent" };

    private static bool Active => Plugin.SeaSerpentAlertAllowed != null
        && Plugin.SeaSerpentAlertAllowed.Value
        && Plugin.SeaSerpentAlert != null && Plugin.SeaSerpentAlert.Value;

    /// <summary>
    /// The configured range is held to 20..200 m, with 80 m when no setting exists, so a zero range
    /// never reaches the division below.
    /// </summary>
    private static float Range => Mathf.Clamp(
        Plugin.SeaSerpentAlertRange != null ? Plugin.SeaSerpentAlertRange.Value : 80f, 20f, 200f);

    /// <summary>Runs each frame; does nothing unless the local player is on a ship.</summary>
    internal static void Tick()
    {
        Player player = Player.m_localPlayer;

        if (!Active || player == null || player.IsDead())
        {
            // Dropping the target makes the next valid frame pick afresh and ping at once.
            _target = null;

            return;
        }

        Ship ship = Ship.GetLocalShip();

        if (ship == null)
        {
            _target = null;

            return;
        }

        float range = Range;

        if (Time.time >= _nextScan)
        {
            // The scan time is set before scanning, so a scan that finds nothing still waits a
            // full interval.
            _nextScan = Time.time + ScanEvery;

            Character found = Closest(player, range);

            if (found != _target)
            {
                _target = found;

                // A fresh serpent is pinged at once, not after a full interval.
                _pingTimer = FarPing;
                _nextMessage = 0f;
            }
        }

        if (_target == null)
        {
            return;
        }

        // A serpent that dies between scans is dropped at once, not at the next scan.
        if (_target.IsDead())
        {
            _target = null;

            return;
        }

        float distance = Utils.DistanceXZ(player.transform.position, _target.transform.position);

        // The target can swim out of range between scans; it is dropped rather than pinged.
        if (distance > range)
        {
            _target = null;

            return;
        }

        // 0 at the player, 1 at the edge; e.g. 40 m in an 80 m range gives 0.5, a ping every 3 s.
        float closeness = Mathf.Clamp01(distance / range);

        _pingTimer += Time.deltaTime;

        if (_pingTimer < Mathf.Lerp(NearPing, FarPing, closeness))
        {
            return;
        }

        // Messages only go out on a ping frame, so with a 1 s ping and 3 s message interval
        // roughly every third ping shows one.
        _pingTimer = 0f;

        Ping(player, closeness);

        if (Time.time >= _nextMessage && MessageHud.instance != null)
        {
            _nextMessage = Time.time + MessageEvery;

            string name = Localization.instance != null
                ? Localization.instance.Localize(_target.m_name)
                : _target.m_name;

            MessageHud.instance.ShowMessage(
                MessageHud.MessageType.Center,
                Loc.T("newest_serpent_alert",
                    name,
                    Loc.T(Side(ship, _target.transform.position)),
                    Mathf.RoundToInt(distance)),
                0, null, false, true);
        }
    }

    private static Character Closest(Player player, float range)
    {
        Vector3 at = player.transform.position;

        Character best = null;
        // Starting at the range makes anything farther than it fail the distance test below.
        float bestDistance = range;

        foreach (Character character in Character.GetAllCharacters())
        {
            if (character == null || character.IsDead() || character.IsTamed())
            {
                continue;
            }

            float distance = Utils.DistanceXZ(at, character.transform.position);

            // The cheap distance test comes before the name lookup and the enemy check.
            if (distance > bestDistance)
            {
                continue;
            }

            // Matched by prefab name, so only these two kinds of serpent count.
            if (!SeaMonsters.Contains(Utils.GetPrefabName(character.gameObject)))
            {
                continue;
            }

            if (!BaseAI.IsEnemy(character, player))
            {
                continue;
            }

            best = character;
            bestDistance = distance;
        }

        return best;
    }

    /// <summary>Which side of the ship a position is on, as a localization key.</summary>
    private static string Side(Ship ship, Vector3 position)
    {
        Vector3 forward = ship.transform.forward;
        // Heights are flattened so a rolling or pitching ship does not tilt the angle.
        forward.y = 0f;

        Vector3 to = position - ship.transform.position;
        to.y = 0f;

        // Signed about world up: negative is to the left of the bow, positive to the right.
        float angle = Vector3.SignedAngle(forward, to, Vector3.up);

        if (Mathf.Abs(angle) <= 45f)
        {
            return "newest_serpent_ahead";
        }

        if (Mathf.Abs(angle) >= 135f)
        {
            return "newest_serpent_astern";
        }

        return angle < 0f ? "newest_serpent_port" : "newest_serpent_starboard";
    }

    /// <summary>The Wishbone's own pulse, picked by how close the serpent is.</summary>
    private static void Ping(Player player, float closeness)
    {
        SE_Finder finder = Finder();

        if (finder == null)
        {
            return;
        }

        // Below 0.2 of the range the near pulse, below 0.6 the medium one, beyond that the far
        // one.
        EffectList effect = closeness < 0.2f
            ? finder.m_pingEffectNear
            : (closeness < 0.6f ? finder.m_pingEffectMed : finder.m_pingEffectFar);

        if (effect == null)
        {
            return;
        }

        effect.Create(player.transform.position, player.transform.rotation, player.transform);
    }

    /// <summary>
    /// The first finder status effect in the object database, whose ping
    /// sounds are reused. Looked up again only when the database changes.
    /// </summary>
    private static SE_Finder Finder()
    {
        ObjectDB db = ObjectDB.instance;

        if (db == null)
        {
            return null;
        }

        // A database seen before returns the cached result, even when it was null, so a failed
        // search is not repeated.
        if (db == _finderFrom)
        {
            return _finder;
        }

        _finderFrom = db;
        _finder = null;

        foreach (StatusEffect effect in db.m_StatusEffects)
        {
            if (effect is SE_Finder finder)
            {
                _finder = finder;

                break;
            }
        }

        // Logged once per database, since a null result is cached along with it.
        if (_finder == null)
        {
            Plugin.Log.LogInfo(
                "No Wishbone ping found; the sea serpent alert shows its message without a sound.");
        }

        return _finder;
    }
}
