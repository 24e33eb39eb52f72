/*
 * Turns one catalogue row into an ElivagarTorrent settings object and hands that object back when
 * the item is forged or described. Attach returns null when the Shipped check fails. Otherwise
 * each setting is read from the row under its own key, and the fresh object's value is used when
 * the row lacks it. Forge and Describe cast the state they are given and return an empty string
 * when it is not an ElivagarTorrent.
 */
using System;
using System.Collections.Generic;

namespace CysaRa.Content
{
    /// <summary>
    /// The Elivagar Torrent gesture, read from a legend's catalogue row.
    /// </summary>
    internal sealed class ElivagarTorrentClass : GloveClass
    {
        internal const string Key = "elivagar_torrent";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p,
            List<string> problems)
        {
            // Shipped receives the problems list, so any report about this row goes there, and a
            // failed check leaves the gesture without settings.
            if (!Shipped(legend, Key, problems))
            {
                return null;
            }
            // The new object's field values are the fallbacks for every Num and Str call below.
            // Each Num call also passes two limits, for example 0 and 2 for "windup".
            ElivagarTorrent config = new ElivagarTorrent();
            config.Windup = Num(p, "windup", config.Windup, 0f, 2f);
            config.Most = Num(p, "most", config.Most, 0.5f, 10f);
            config.Range = Num(p, "range", config.Range, 5f, 60f);
            config.Width = Num(p, "width", config.Width, 0.3f, 4f);
            config.Every = Num(p, "every", config.Every, 0.1f, 1f);
            config.Start = Num(p, "start", config.Start, 0f, 2f);
            config.End = Num(p, "end", config.End, 0f, 2f);
            config.Push = Num(p, "push", config.Push, 0f, 300f);
            config.Stamina = Num(p, "stamina", config.Stamina, 0f, 100f);
            config.Open = Num(p, "open", config.Open, 0f, 100f);
            config.Cooldown = Num(p, "cooldown", config.Cooldown, 0f, 120f);
            config.Gap = Num(p, "gap", config.Gap, 0.04f, 0.5f);
            config.Speed = Num(p, "speed", config.Speed, 10f, 200f);
            // The element comes from Kind with Frost as its fallback, so a row that names no
            // element stays frost.
            config.Element = Kind(p, HitData.DamageType.Frost);
            config.Source = Str(p, "source", config.Source);
            config.Hit = Str(p, "hit", config.Hit);
            config.Charge = Str(p, "charge", config.Charge);
            config.Sound = Str(p, "sound", config.Sound);
            return config;
        }

        internal override string Forge(UnityEngine.GameObject prefab, ItemDrop.ItemData.SharedData shared,
            Legend legend, object state)
        {
            ElivagarTorrent config = state as ElivagarTorrent;
            // A null state or a state of another type yields an empty string instead of an
            // exception.
            return config == null ? "" : config.Forge(legend);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            ElivagarTorrent config = state as ElivagarTorrent;
            return config == null ? "" : config.Describe(item);
        }
    }
}
