/*
 * Provides an empty Tick hook that HallowHunt.Tick calls.
 */
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class HallowBanner
    {
        internal static void Tick()
        {
        }
    }
}
