/*
 * Builds a fresh HelGateRide on each Attach call, overwrites its defaults from the settings
 * dictionary, and returns it as the opaque state the caller keeps. Forget, Forge and Describe
 * later get that same object back and cast it. If the state is not a HelGateRide, Forget does
 * nothing and Forge and Describe return an empty string.
 */
using System.Collections.Generic;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace CysaRa.Content
{
    // Reads the hel gate ride's settings into its state and passes forging and describing on to it.
    internal sealed class HelGateRideClass : WayfarerClass
    {
        internal const string Key = "hel_gate_ride";

        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            // A new ride is created first so each of its own field defaults can be passed in as
            // the fallback for its setting.
            HelGateRide ride = new HelGateRide();
            // Each number passes the ride's current value, then a lower and an upper bound; for
            // example, hold uses 0.2 to 4 and cooldown uses 1 to 120.
            ride.Hold = Num(p, "hold", ride.Hold, 0.2f, 4f);
            ride.Range = Num(p, "range", ride.Range, 6f, 80f);
            ride.Speed = Num(p, "speed", ride.Speed, 10f, 200f);
            ride.Lane = Num(p, "lane", ride.Lane, 0.5f, 6f);
            ride.Share = Num(p, "share", ride.Share, 0f, 4f);
            ride.Radius = Num(p, "radius", ride.Radius, 2f, 30f);
            ride.Burst = Num(p, "burst", ride.Burst, 0f, 8f);
            ride.BurstBrightness = Num(p, "burst_brightness", ride.BurstBrightness, 0.2f, 1f);
            ride.BurstScale = Num(p, "burst_scale", ride.BurstScale, 0.3f, 1f);
            ride.Push = Num(p, "push", ride.Push, 0f, 600f);
            ride.Stagger = Num(p, "stagger", ride.Stagger, 0f, 20f);
            ride.Stamina = Num(p, "stamina", ride.Stamina, 0f, 100f);
            ride.Cooldown = Num(p, "cooldown", ride.Cooldown, 1f, 120f);
            ride.Grace = Num(p, "grace", ride.Grace, 0f, 2f);
            // Strings get no bounds, only the ride's current value as their fallback.
            ride.Charge = Str(p, "charge", ride.Charge);
            ride.Gate = Str(p, "gate", ride.Gate);
            ride.Sound = Str(p, "sound", ride.Sound);
            ride.Hit = Str(p, "hit", ride.Hit);
            ride.Arrive = Str(p, "arrive", ride.Arrive);
            ride.Thunder = Str(p, "thunder", ride.Thunder);
            return ride;
        }

        /// <summary>
        /// The null-conditional call means a null or foreign state is ignored rather than throwing.
        /// </summary>
        internal override void Forget(Legend legend, object state)
        {
            (state as HelGateRide)?.Forget();
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            HelGateRide ride = state as HelGateRide;
            // A wrong or null state yields an empty string instead of an exception.
            if (ride == null) return "";
            return ride.Forge(legend);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            HelGateRide ride = state as HelGateRide;
            if (ride == null) return "";
            return ride.Describe(item);
        }
    }
}
