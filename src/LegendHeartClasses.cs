/*
 * Registers two legend powers, heart_seeker and opened, as LegendPowerClass subclasses. Attach
 * reads each number and string from a parameter dictionary into a new HeartSeeker or RidillOpened,
 * passing the object's current value as the fallback and clamping every number to a fixed range.
 * The object Attach returns comes back as state to Forget, Forge and Describe, which cast it and
 * do nothing, or return an empty string, when the state is null or of the wrong type. HeartClass
 * holds the shared clamp helpers and the check that refuses slotted legends for a power that
 * builds a network prefab.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    internal abstract class HeartClass : LegendPowerClass
    {
        // A power that builds its own network prefab cannot live in a slot.
        protected static bool Shipped(Legend legend, string name, List<string> problems)
        {
            // A Slot above zero marks a slotted legend; a problem line is recorded and false is
            // returned.
            if (legend.Slot <= 0) return true;
            problems.Add("legend " + legend.Id + " " + name +
                " makes a new network prefab, so it works only on a shipped legendary, not in a slot");
            return false;
        }

        /// <summary>
        /// Reads a float through LegendDefinitions with now as the fallback, then clamps it, so
        /// even the fallback ends up within low..high.
        /// </summary>
        protected static float Num(Dictionary<string, object> p, string key, float now, float low, float high)
        {
            return Mathf.Clamp(LegendDefinitions.Num(p, key, now), low, high);
        }

        /// <summary>
        /// Int works the same way as Num, but for whole numbers.
        /// </summary>
        protected static int Int(Dictionary<string, object> p, string key, int now, int low, int high)
        {
            return Mathf.Clamp(LegendDefinitions.Int(p, key, now), low, high);
        }
    }

    internal sealed class HeartSeekerClass : HeartClass
    {
        internal const string Key = "heart_seeker";

        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            // Only heart_seeker checks Shipped, because its Forge clones a projectile prefab;
            // opened builds no prefab and is allowed in a slot.
            if (!Shipped(legend, Key, problems)) return null;
            HeartSeeker seeker = new HeartSeeker();
            seeker.Share = Num(p, "share", seeker.Share, 0f, 4f);
            seeker.Gain = Num(p, "gain", seeker.Gain, 0f, 5f);
            // These ranges match the clamps applied again at run time to Cone, Turn, Most and
            // Back.
            seeker.Speed = Num(p, "speed", seeker.Speed, 8f, 120f);
            seeker.Range = Num(p, "range", seeker.Range, 4f, 60f);
            seeker.Cone = Num(p, "cone", seeker.Cone, 5f, 90f);
            seeker.Turn = Num(p, "turn", seeker.Turn, 0.5f, 30f);
            seeker.Cooldown = Num(p, "cooldown", seeker.Cooldown, 0f, 10f);
            seeker.Most = Int(p, "most", seeker.Most, 1, 8);
            seeker.Back = Num(p, "back", seeker.Back, 0.5f, 30f);
            seeker.Scale = Num(p, "scale", seeker.Scale, 0.3f, 4f);
            seeker.Spin = Num(p, "spin", seeker.Spin, 0f, 3600f);
            seeker.Push = Num(p, "push", seeker.Push, 0f, 400f);
            // String settings are taken as given, with the current value as the fallback and no
            // clamp.
            seeker.Source = LegendDefinitions.Str(p, "source", seeker.Source);
            seeker.Cast = LegendDefinitions.Str(p, "cast", seeker.Cast);
            seeker.Hit = LegendDefinitions.Str(p, "hit", seeker.Hit);
            seeker.Catch = LegendDefinitions.Str(p, "catch", seeker.Catch);
            return seeker;
        }

        internal override void Forget(Legend legend, object state)
        {
            (state as HeartSeeker)?.Forget();
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            HeartSeeker seeker = state as HeartSeeker;
            if (seeker == null) return "";
            return seeker.Forge(legend);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            HeartSeeker seeker = state as HeartSeeker;
            // Describe also stays empty when Forge could not make the knife, so no power text
            // appears for a knife that cannot be thrown.
            if (seeker == null || seeker.Made == null) return "";
            return seeker.Describe(item);
        }
    }

    internal sealed class OpenedClass : HeartClass
    {
        internal const string Key = "opened";

        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            // No Shipped check here, so this power also works in a slot.
            RidillOpened opened = new RidillOpened();
            opened.Radius = Num(p, "radius", opened.Radius, 2f, 30f);
            // Share is kept within 0..1 of the corpse's max health.
            opened.Share = Num(p, "share", opened.Share, 0f, 1f);
            opened.Floor = Num(p, "floor", opened.Floor, 0f, 4f);
            // Cap bounds the damage pool of one burst.
            opened.Cap = Num(p, "cap", opened.Cap, 0f, 5000f);
            opened.Push = Num(p, "push", opened.Push, 0f, 600f);
            opened.Stagger = Num(p, "stagger", opened.Stagger, 0f, 20f);
            opened.Cooldown = Num(p, "cooldown", opened.Cooldown, 0f, 30f);
            opened.Look = LegendDefinitions.Str(p, "look", opened.Look);
            opened.Ring = LegendDefinitions.Str(p, "ring", opened.Ring);
            opened.Gore = LegendDefinitions.Str(p, "gore", opened.Gore);
            opened.Sound = LegendDefinitions.Str(p, "sound", opened.Sound);
            return opened;
        }

        internal override void Forget(Legend legend, object state)
        {
            (state as RidillOpened)?.Forget();
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            RidillOpened opened = state as RidillOpened;
            if (opened == null) return "";
            // Forge only resets the burst state and builds the tooltip phrase.
            return opened.Forge(legend);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            RidillOpened opened = state as RidillOpened;
            if (opened == null) return "";
            return opened.Describe(item);
        }
    }
}
