using System;
using System.Collections.Generic;
using HarmonyLib;
using MagicaCloth2;
using UnityEngine;

namespace CysaRa.Content
{
    // === A cape on a seat rests on the seat ===
    //
    // While the player sits, the player's cloths get a plane collider of their own just above the seat,
    // so the cape stops on it instead of hanging through the bench.
    //
    // The shelf is a child of the player, so it goes with them. It exists only while someone sits, and
    // the cloths get their own collider lists back the moment the player stands up.

    /// <summary>
    ///     This player's cloths are given a shelf to rest on while the player sits, so a cape lies on the bench instead of going through it.
    ///     Off turns it back to the game's own behaviour for the cape.
    /// </summary>
    internal sealed class SeatCape : MonoBehaviour
    {
        private Player _player;
        internal bool Seated { get; private set; }

        /// <summary>How many cloths are standing on a shelf right now. For the check.</summary>
        internal int Held { get { return _held.Count; } }

        /// <summary>Where the shelf is, or null while there is none.</summary>
        internal Transform Shelf { get { return _shelf != null ? _shelf.transform : null; } }

        /// <summary>The name of the shelf object.</summary>
        internal const string ShelfName = "MP_SeatCapeShelf";

        private GameObject _shelf;

        /// <summary>Turns the shelf off.</summary>
        internal static bool Off;

        private Animator _animator;

        // How high above the seat the plane sits.
        private const float Lift = 0.015f;

        // How far from the player a surface may be to count as the seat.
        private const float Reach = 0.3f;

        // How often, in seconds, new cloths are picked up while seated.
        private const float Every = 0.5f;

        private static bool _broken;

        // Null means this is not yet known. An empty array is a known answer, and from then on not worth re-asking.
        private static int[] _seatBools;

        // The layers a seat can be on.
        private static int Mask
        {
            // Filled on first use and cached; GetMask returns 0 only if none of the named layers
            // exist, in which case it is asked again on every read.
            get
            {
                if (_mask == 0)
                {
                    _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
                }

                return _mask;
            }
        }

        private static int _mask;

        private void Awake()
        {
            _player = GetComponent<Player>();
        }

        private void LateUpdate()
        {
            // Once one frame has thrown, the component stops for the rest of the session for every
            // player, since the flag is static.
            if (_player == null || _broken)
            {
                return;
            }

            try
            {
                // Sit and Stand run only on a change of state. While seated, Hold runs at most
                // every Every seconds, so cloths spawned later (a cape put on while sitting) are
                // still picked up.
                bool wants = WantsShelf();
                if (wants != Seated)
                {
                    if (wants)
                    {
                        Sit();
                    }
                    else
                    {
                        Stand();
                    }
                }
                else if (wants && Time.time >= _next)
                {
                    Hold();
                }
            }
            catch (Exception e)
            {
                _broken = true;
                Plugin.Log.LogWarning("Capes on seats: the cloth shelf could not be kept, so capes hang the way the game leaves them. " + "Nothing else is affected. " + e.Message);
            }
        }

        /// <summary>
        ///     Puts the cloths' own collider lists back and removes the shelf when the component goes.
        /// </summary>
        private void OnDestroy()
        {
            try
            {
                // Stand can throw on a cloth half torn down during destruction. The shelf is still
                // removed below either way.
                Stand();
            }
            catch (Exception)
            {
            }

            if (_shelf != null)
            {
                UnityEngine.Object.Destroy(_shelf);
                _shelf = null;
            }
        }

        private bool WantsShelf()
        {
            // Dead, teleporting or in bed counts as standing, so the cape gets its own list back
            // even though the player may still be attached.
            if (Off || _player.IsDead() || _player.IsTeleporting() || _player.InBed())
            {
                return false;
            }

            if (_player == Player.m_localPlayer)
            {
                // The local player sits while attached to something, unless riding.
                return _player.GetAttachPoint() != null && !_player.IsRiding();
            }

            // For remote players attach state is not known locally, so the synced animator bools
            // are read instead.
            return SeatBoolOn();
        }

        /// <summary>
        ///     Whether any of the animator's seat bools is set. Used for players other than the local one.
        /// </summary>
        private bool SeatBoolOn()
        {
            if (_animator == null)
            {
                _animator = GetComponentInChildren<Animator>();
                if (_animator == null)
                {
                    return false;
                }
            }

            // Cached statically from the first animator seen, on the assumption that all players
            // share one controller. An empty result is kept too, and then remote players never get
            // a shelf.
            if (_seatBools == null)
            {
                _seatBools = SeatBools(_animator);
            }

            for (int i = 0; i < _seatBools.Length; i++)
            {
                if (_animator.GetBool(_seatBools[i]))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        ///     The hashes of the animator's attach_ bools, leaving out beds and mounts.
        /// </summary>
        internal static int[] SeatBools(Animator animator)
        {
            List<int> found = new List<int>();
            foreach (AnimatorControllerParameter p in animator.parameters)
            {
                if (p.type == AnimatorControllerParameterType.Bool && p.name.StartsWith("attach_", StringComparison.Ordinal))
                {
                    string rest = p.name.Substring("attach_".Length).ToLowerInvariant();
                    // Substring tests on the lowered name, so any bool whose name contains one of
                    // these words is left out, wherever the word falls.
                    if (!rest.Contains("bed") && !rest.Contains("lox") && !rest.Contains("asksvin") && !rest.Contains("mount") && !rest.Contains("ride"))
                    {
                        found.Add(p.nameHash);
                    }
                }
            }
            return found.ToArray();
        }

        // === Putting the shelf under a seated player ===
        private void Sit()
        {
            if (_shelf == null)
            {
                _shelf = new GameObject(ShelfName);
                // Parented with worldPositionStays false, so the local position set below is
                // measured from the player's root.
                _shelf.transform.SetParent(transform, false);
                _shelf.AddComponent<MagicaPlaneCollider>().SetSize(Vector3.one);
            }

            // Kept level with the player.
            _shelf.transform.localRotation = Quaternion.identity;

            // SeatHeight is read once per sitting. A seat that moves under a sitting player (a
            // rocking ship) is followed only because the shelf is parented to the player.
            _shelf.transform.localPosition = new Vector3(0f, SeatHeight() + Lift, 0f);
            _shelf.SetActive(true);
            Seated = true;
            // Seated is set before Hold, so a throw inside Hold still leaves Stand to undo any
            // cloths already changed.
            Hold();

            if (!_said)
            {
                _said = true;
                Plugin.Log.LogInfo("Capes on seats: a cloth shelf now sits under a seated player, so capes rest on the bench " + "instead of hanging through it. It exists only while someone sits.");
            }
        }

        private static bool _said;

        // The height of the nearest surface under the player, in the player's own space, read when the player sits down.
        private float SeatHeight()
        {
            // The ray starts 0.5 m above the root and runs 0.8 m down, so it covers from 0.5 m
            // above to 0.3 m below the root. Only hits within Reach of the root are kept.
            RaycastHit[] hits = Physics.RaycastAll(transform.position + transform.up * 0.5f, -transform.up, 0.8f, Mask, QueryTriggerInteraction.Ignore);
            float top = 0f;
            float nearest = float.MaxValue;
            foreach (RaycastHit hit in hits)
            {
                // The player's own colliders and those of other characters are skipped, so a body
                // is never taken for the seat.
                if (hit.collider == null || hit.collider.GetComponentInParent<Character>() != null)
                {
                    continue;
                }

                float local = transform.InverseTransformPoint(hit.point).y;
                float distance = Mathf.Abs(local);
                if (distance <= Reach && distance < nearest)
                {
                    nearest = distance;
                    top = local;
                }
            }

            // With no hit in reach this is 0, so the shelf sits Lift above the player's root.
            return top;
        }

        private float _next;

        // Which cloths are standing on a shelf, and what their own list was, put back when the player stands.
        private readonly Dictionary<MagicaCloth, List<ColliderComponent>> _held = new Dictionary<MagicaCloth, List<ColliderComponent>>();

        private void Hold()
        {
            // Pushed forward even on the early returns, so a missing shelf is retried no more
            // often than every Every seconds.
            _next = Time.time + Every;
            if (_shelf == null)
            {
                return;
            }

            ColliderComponent plane = _shelf.GetComponent<ColliderComponent>();
            if (plane == null)
            {
                return;
            }

            foreach (MagicaCloth cloth in GetComponentsInChildren<MagicaCloth>())
            {
                // A cloth already held is left alone, so its saved original is never overwritten
                // with a list that already holds the shelf.
                if (cloth == null || _held.ContainsKey(cloth))
                {
                    continue;
                }

                // The cloth's collider list gets the shelf added, and the change is applied with SetParameterChange.
                ColliderCollisionConstraint.SerializeData data = cloth.SerializeData.colliderCollisionConstraint;
                var original = data.colliderList;
                // A new list is made rather than the cloth's own one being changed, so the saved
                // original stays as it was. A null list becomes an empty copy.
                var held = new List<ColliderComponent>(original ?? new List<ColliderComponent>());
                if (!held.Contains(plane))
                {
                    held.Add(plane);
                }
                data.colliderList = held;
                // The original, null included, is what Stand puts back.
                _held[cloth] = original;
                cloth.SetParameterChange();
            }
        }

        private void Stand()
        {
            Seated = false;
            // Exactly what was there is put back.
            foreach (KeyValuePair<MagicaCloth, List<ColliderComponent>> pair in _held)
            {
                MagicaCloth cloth = pair.Key;
                if (cloth == null)
                {
                    continue;
                }
                // A null original is put back as an empty list and not as null.
                cloth.SerializeData.colliderCollisionConstraint.colliderList = pair.Value ?? new List<ColliderComponent>();
                cloth.SetParameterChange();
            }
            // Cleared after the loop. Destroyed cloths are skipped above and dropped here.
            _held.Clear();

            if (_shelf != null)
            {
                // The shelf is deactivated, not destroyed, and reused on the next Sit.
                _shelf.SetActive(false);
            }
        }
    }

    /// <summary>Gives every player the component that puts a shelf under their cloths while they sit.</summary>
    [HarmonyPatch]
    internal static class SeatCapePatches
    {
        private static bool _off;

        /// <summary>Kept out of line, so the cloth library is only asked for when a player is actually given the component.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Attach(Player player)
        {
            if (player.GetComponent<SeatCape>() == null)
            {
                player.gameObject.AddComponent<SeatCape>();
            }
        }

        [HarmonyPatch(typeof(Player), "Awake")]
        [HarmonyPostfix]
        private static void Wear(Player __instance)
        {
            if (_off || __instance == null)
            {
                return;
            }

            // A dedicated host has no cloths to rest.
            if (ZNet.instance != null && ZNet.instance.IsDedicated())
            {
                // Static, so no later player on this process is given the component either.
                _off = true;

                return;
            }

            try
            {
                // In a method of its own so that a missing cloth assembly fails inside the try, on
                // the JIT of Attach, rather than when Wear itself is compiled.
                Attach(__instance);
            }
            catch (Exception e)
            {
                // Any failure turns the feature off for every later player as well.
                _off = true;
                Plugin.Log.LogWarning("Capes on seats: the cloth library is not available here, so capes hang the way the game leaves them. " + e.Message);
            }
        }
    }
}
