/*
 * Removes bosses that appear without their altar or a console command. The static counter _open is
 * raised around Raise's Instantiate and, through the Harmony patches at the end, around each
 * console command. A BossOrigin that wakes while it is above zero marks its ZDO with Key. In
 * Start, on the owning peer, a boss stays if its ZDO is marked or its profile's phase value is
 * above zero. Otherwise, if this session created its ZDO, it is destroyed and the stack trace
 * caught in Awake is logged.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class BossOrigin : MonoBehaviour
    {
        internal const string Key = "MP_BossRaised";

        /// <summary>
        /// Nesting depth of open windows in which new bosses count as legitimately raised; shared
        /// by every instance.
        /// </summary>
        private static int _open;
        private bool _fresh;
        private string _from = "";

        internal static void Open()
        {
            _open++;
        }

        /// <summary>
        /// Never drops below zero, so an unmatched Close cannot turn the counter negative.
        /// </summary>
        internal static void Close()
        {
            if (_open > 0)
            {
                _open--;
            }
        }

        internal static GameObject Raise(GameObject prefab, Vector3 at, Quaternion facing)
        {
            if (prefab == null)
            {
                return null;
            }

            Open();
            GameObject made;
            // The finally keeps Open and Close paired even if Instantiate throws.
            try
            {
                made = UnityEngine.Object.Instantiate(prefab, at, facing);
            }
            finally
            {
                Close();
            }

            Stamp(made);
            return made;
        }

        /// <summary>
        /// Sets the mark again after Instantiate returns, and only on an object that has BossOrigin
        /// and a valid view owned by this peer.
        /// </summary>
        internal static void Stamp(GameObject born)
        {
            if (born == null || born.GetComponent<BossOrigin>() == null)
            {
                return;
            }

            ZNetView view = born.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return;
            }

            view.GetZDO().Set(Key, true);
        }

        internal static void Add(GameObject made)
        {
            if (made != null && made.GetComponent<BossOrigin>() == null)
            {
                made.AddComponent<BossOrigin>();
            }
        }

        private void Awake()
        {
            ZNetView view = GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return;
            }

            ZDO z = view.GetZDO();
            // True when the ZDO id carries this session's id, which a boss loaded from a save or
            // created by another peer would not.
            _fresh = z.m_uid.UserID == ZDOMan.GetSessionID();
            if (_open > 0)
            {
                z.Set(Key, true);
                return;
            }

            if (_fresh && !z.GetBool(Key, false))
            {
                // The trace is taken here, while the code that spawned the boss is still on the
                // stack; by Start it is gone.
                _from = Environment.StackTrace;
            }
        }

        private void Start()
        {
            ZNetView view = GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return;
            }

            ZDO z = view.GetZDO();
            if (z.GetBool(Key, false))
            {
                return;
            }

            string name = Utils.GetPrefabName(gameObject);
            BossProfile profile = BossProfiles.ForPrefab(name);
            // A boss whose phase value is already above zero is kept and marked, so its later
            // loads pass the first check.
            if (profile != null && !string.IsNullOrEmpty(profile.PhaseKey) && z.GetInt(profile.PhaseKey, 0) > 0)
            {
                z.Set(Key, true);
                return;
            }

            // Bosses not created in this session are left alone rather than destroyed.
            if (!_fresh)
            {
                return;
            }

            Plugin.Log.LogWarning(name + " appeared at " + transform.position.ToString("F0") +
                                  " without being raised by its altar or a console command, so it went back " +
                                  "quietly. Only its own altar or an admin may call it. What made it:\n" + _from);
            view.Destroy();
        }
    }

    [HarmonyPatch]
    internal static class BossOriginPatches
    {
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Terminal), "TryRunCommand")]
        private static void ConsoleMayCall()
        {
            BossOrigin.Open();
        }

        /// <summary>
        /// Runs even when the command throws, keeping the counter balanced, and passes the
        /// exception on unchanged.
        /// </summary>
        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Terminal), "TryRunCommand")]
        private static Exception ConsoleDone(Exception __exception)
        {
            BossOrigin.Close();
            return __exception;
        }
    }
}
