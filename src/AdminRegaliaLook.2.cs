using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // The halo and the lamplight in the cloak, on every client.
    //
    // What is worn is read off VisEquipment, by the hash of the item's prefab
    // name. VisEquipment is rebuilt from the network on every client, which is
    // what puts the halo in the room for everyone.
    internal static class AdminRegaliaLook
    {
        private const string Orbit = "MP_RegaliaOrbit";
        /// <summary>
        /// Players are scanned at most every half second, not every frame.
        /// </summary>
        private const float Every = 0.5f;

        // The range of the halo's light while the cape is worn.
        private const float CapeLamp = 14f;

        private static readonly int Helm = "MP_Legend_AdminRegaliaHelm".GetStableHashCode();
        private static readonly int Cape = "MP_Legend_AdminRegaliaCape".GetStableHashCode();
        private static readonly AccessTools.FieldRef<VisEquipment, int> HelmetHash =
            SafeAccess.FieldRef<VisEquipment, int>("m_currentHelmetItemHash");
        private static readonly AccessTools.FieldRef<VisEquipment, int> ShoulderHash =
            SafeAccess.FieldRef<VisEquipment, int>("m_currentShoulderItemHash");

        private static float _at;
        private static bool _failed;
        private static readonly List<Player> Seen = new List<Player>();

        internal static void Tick()
        {
            // Headless servers draw nothing, and without the helmet field there is nothing to
            // read.
            if (Time.time < _at || Jotunn.Managers.GUIManager.IsHeadless() || HelmetHash == null) return;
            // The next time is set before the work, so a throw still waits the full interval.
            _at = Time.time + Every;
            try
            {
                Seen.Clear();
                // The list is copied first so destroying or adding objects does not change what is
                // being looped over.
                Seen.AddRange(Player.GetAllPlayers());
                foreach (Player player in Seen)
                {
                    if (player == null) continue;
                    VisEquipment vis = player.GetComponent<VisEquipment>();
                    Transform have = player.transform.Find(Orbit);
                    // No VisEquipment, death or another helmet removes any halo already there.
                    if (vis == null || player.IsDead() || HelmetHash(vis) != Helm)
                    {
                        if (have != null) UnityEngine.Object.Destroy(have.gameObject);
                        continue;
                    }
                    // A child of that name without the component is treated as absent and a new
                    // orbit is made.
                    AdminRegaliaOrbit orbit = have != null ? have.GetComponent<AdminRegaliaOrbit>() : null;
                    if (orbit == null)
                    {
                        GameObject created = new GameObject(Orbit);
                        created.transform.SetParent(player.transform, false);
                        orbit = created.AddComponent<AdminRegaliaOrbit>();
                    }

                    // The lamplight is in the cloak: when the shoulder piece worn
                    // is the cape, the halo's light comes on, for everyone.
                    bool wears = ShoulderHash != null && ShoulderHash(vis) == Cape;
                    // Setting it each pass lets the light follow the cape being put on or taken
                    // off.
                    orbit.SetLamp(wears ? CapeLamp : 0f);
                }
            }
            catch (Exception e)
            {
                // Only the first failure is logged so a repeating error does not flood the log
                // every half second.
                if (!_failed)
                {
                    _failed = true;
                    Plugin.Log.LogWarning("Admin regalia: the halo runes could not be shown. This is only logged once. " + e.Message);
                }
            }
        }
    }
}
