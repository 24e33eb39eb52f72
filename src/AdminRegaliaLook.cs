/*
 * Every half second, each player wearing the helm hashed from MP_Legend_AdminRegaliaHelm gets a
 * child object named MP_RegaliaOrbit, which carries an AdminRegaliaOrbit. Players who are dead or
 * not wearing it lose that child. The shoulder slot then sets the orbit's lamp: the cape hash
 * gives a range of 14, anything else gives 0, which turns the lamp off. Nothing runs on a headless
 * build. The first exception is logged once, and later ticks keep trying.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>Puts the runes round a worn head and the lamp down from a worn set.</summary>
    internal static class AdminRegaliaLook
    {
        private const string Orbit = "MP_RegaliaOrbit";
        private const float Every = 0.5f;
        private const float CapeLamp = 14f;
        /// <summary>
        /// Time before which Tick returns at once, moved Every seconds ahead on each run that
        /// passes the gate.
        /// </summary>
        private static float _at;
        /// <summary>
        /// Set after the first caught exception so the warning is written only once.
        /// </summary>
        private static bool _failed;

        private static readonly int Helm = StringExtensionMethods.GetStableHashCode("MP_Legend_AdminRegaliaHelm");
        private static readonly int Cape = StringExtensionMethods.GetStableHashCode("MP_Legend_AdminRegaliaCape");
        private static readonly AccessTools.FieldRef<VisEquipment, int> HelmetHash =
            SafeAccess.FieldRef<VisEquipment, int>("m_currentHelmetItemHash");
        private static readonly AccessTools.FieldRef<VisEquipment, int> ShoulderHash =
            SafeAccess.FieldRef<VisEquipment, int>("m_currentShoulderItemHash");
        private static readonly List<Player> Seen = new List<Player>();

        internal static void Tick()
        {
            // Without the helmet field there is no way to tell who wears the helm, so the whole
            // tick is skipped.
            if (Time.time < _at || GUIManager.IsHeadless() || HelmetHash == null) return;
            _at = Time.time + Every;

            try
            {
                // The players are copied into the reused list, so the loop walks a snapshot while
                // it destroys or adds children.
                Seen.Clear();
                Seen.AddRange(Player.GetAllPlayers());
                foreach (Player player in Seen)
                {
                    if (player == null) continue;
                    VisEquipment vis = player.GetComponent<VisEquipment>();
                    Transform have = player.transform.Find(Orbit);

                    // A dead wearer counts as not wearing it, so their runes are removed as well.
                    bool worn = vis != null && !player.IsDead() && HelmetHash(vis) == Helm;
                    if (!worn)
                    {
                        if (have != null) Object.Destroy(have.gameObject);
                        continue;
                    }

                    // The orbit is found by its child name, so at most one is made per player, and
                    // later ticks only update it.
                    AdminRegaliaOrbit orbit = have != null ? have.GetComponent<AdminRegaliaOrbit>() : null;
                    if (orbit == null)
                    {
                        GameObject made = new GameObject(Orbit);
                        made.transform.SetParent(player.transform, false);
                        orbit = made.AddComponent<AdminRegaliaOrbit>();
                    }

                    // If the shoulder field could not be read, the cape counts as not worn and the
                    // lamp stays off.
                    bool dressed = ShoulderHash != null && ShoulderHash(vis) == Cape;
                    orbit.SetLamp(dressed ? CapeLamp : 0f);
                }
            }
            catch (System.Exception e)
            {
                if (!_failed)
                {
                    _failed = true;
                    Plugin.Log.LogWarning("Admin regalia: the halo runes could not be shown. This is only logged once. " + e.Message);
                }
            }
        }
    }
}
