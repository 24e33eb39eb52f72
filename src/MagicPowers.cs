/*
 * Two power classes read a legend's power parameters and hand prefab work to the state they build.
 * Attach turns the parameter dictionary into a GaldrHands or GaldrBolt, and Forge and Describe
 * cast that state back and pass it on, returning an empty string when it is not the expected type.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class GaldrHandsClass : GloveClass
    {
        internal const string Key = "galdr_hands";

        internal override string Name
        {
            get { return Key; }
        }

        /// <summary>
        /// Only the skin and lods names are read; each keeps the GaldrHands default when absent.
        /// </summary>
        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            GaldrHands hands = new GaldrHands();
            hands.Skin = Str(p, "skin", hands.Skin);
            hands.Lods = Str(p, "lods", hands.Lods);
            return hands;
        }

        /// <summary>
        /// The hands forge onto the item prefab itself, unlike the bolt.
        /// </summary>
        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            GaldrHands hands = state as GaldrHands;
            if (hands == null)
            {
                return "";
            }
            return hands.Forge(prefab, legend);
        }
    }

    // the pair's bolt: works only on a shipped legendary, since it makes a new network prefab
    internal sealed class GaldrBoltClass : GloveClass
    {
        internal const string Key = "galdr_bolt";

        internal override string Name
        {
            get { return Key; }
        }

        /// <summary>
        /// On a slotted legendary nothing is attached and the problem is recorded.
        /// </summary>
        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            if (!Shipped(legend, Key, problems))
            {
                return null;
            }
            GaldrBolt bolt = new GaldrBolt();
            // Each number is clamped: share to 0–2, speed to 5–150, range to 3–80, blast to 0–6,
            // push to 0–300.
            bolt.Share = Num(p, "share", bolt.Share, 0f, 2f);
            bolt.Speed = Num(p, "speed", bolt.Speed, 5f, 150f);
            bolt.Range = Num(p, "range", bolt.Range, 3f, 80f);
            bolt.Blast = Num(p, "blast", bolt.Blast, 0f, 6f);
            bolt.Push = Num(p, "push", bolt.Push, 0f, 300f);
            // Without an "element" key the bolt takes the legend's own element.
            bolt.Element = Kind(p, legend.Element);
            bolt.Source = Str(p, "source", bolt.Source);
            bolt.Hit = Str(p, "hit", bolt.Hit);
            bolt.Sound = Str(p, "sound", bolt.Sound);
            return bolt;
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            GaldrBolt bolt = state as GaldrBolt;
            if (bolt == null)
            {
                return "";
            }
            // The bolt builds its prefab from the legend alone and ignores the item prefab.
            return bolt.Forge(legend);
        }

        /// <summary>
        /// Tooltip text comes from the bolt for the given item; empty without bolt state.
        /// </summary>
        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            GaldrBolt bolt = state as GaldrBolt;
            if (bolt == null)
            {
                return "";
            }
            return bolt.Describe(item);
        }
    }
}
