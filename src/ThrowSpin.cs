using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>Decides whether a ride may go ahead, and if not, which setting refuses it.</summary>
    internal static class RideGateMath
    {
        /// <summary>Which thing is refusing, so the one sentence that says so is picked rather than assembled.</summary>
        internal enum Ride { Go, MountsOff, SizeOff, DragonOff }

        /// <summary>
        /// The first refusing setting wins: mounts, then dragon, then size.
        /// </summary>
        internal static Ride Check(bool grafted, bool mountsOn, bool sized, bool bySizeOn, bool dragon, bool dragonRidingOn)
        {
            if (!grafted)
            {
                return Ride.Go;
            }

            if (!mountsOn)
            {
                return Ride.MountsOff;
            }

            if (dragon && !dragonRidingOn)
            {
                return Ride.DragonOff;
            }

            if (sized && !bySizeOn)
            {
                return Ride.SizeOff;
            }

            return Ride.Go;
        }
    }

    /// <summary>Spins a thrown model around its own right axis while it flies.</summary>
    internal sealed class ThrowSpin : MonoBehaviour
    {
        /// <summary>Degrees a second, two and a half turns.</summary>
        internal float Speed = 900f;

        private void Update() => transform.Rotate(Vector3.right, Speed * Time.deltaTime, Space.Self);
    }
}
