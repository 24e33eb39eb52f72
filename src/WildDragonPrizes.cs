// The plug-in's own WildDragonPrizes, written from its users: what a wild dragon drops.
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The three things a wild dragon of each kind drops (WildDragons.Loot lists them by name): its
    /// trophy, its scales (worth ScaleValue each to a trader) and its egg, which hatches into the
    /// kind's whelp (WildDragonBabies) in the warmth of a fire and under a roof, as the incubator and
    /// the egg's hover expect. Each is a copy of the game's own item under the kind's name.
    /// </summary>
    internal static class WildDragonPrizes
    {
        private const string TrophySource = "TrophyDragonQueen";
        private const string ScaleSource = "DragonTear";
        private const string EggSource = "DragonEgg";

        /// <summary>How long an egg takes to hatch, in seconds.</summary>
        private const float HatchTime = 1800f;

        private static readonly List<WildDragonKind> Made = new List<WildDragonKind>();
        private static bool _listening;

        /// <summary>Make the kind's trophy, scale and egg; a name already made is left as it is.</summary>
        internal static void Make(WildDragonKind kind)
        {
            if (kind == null) return;
            Item(kind, kind.Trophy, TrophySource, "trophy", null);
            Item(kind, kind.Scale, ScaleSource, "scale", shared => shared.m_value = kind.ScaleValue);
            GameObject egg = Item(kind, kind.Egg, EggSource, "egg", null);
            if (egg != null)
            {
                EggGrow grow = egg.GetComponent<EggGrow>() ?? egg.AddComponent<EggGrow>();
                grow.m_growTime = HatchTime;
                grow.m_requireNearbyFire = true;
                grow.m_requireUnderRoof = true;
                grow.m_tamed = false;
            }
            if (!Made.Contains(kind)) Made.Add(kind);
            if (!_listening)
            {
                _listening = true;
                PrefabManager.OnPrefabsRegistered += Link;
            }
            // The whelps are built after the adults; an egg made again later links at once.
            Link();
        }

        /// <summary>Each egg hatches into its kind's whelp, once the whelp exists.</summary>
        private static void Link()
        {
            foreach (WildDragonKind kind in Made)
            {
                GameObject egg = PrefabManager.Instance.GetPrefab(kind.Egg);
                EggGrow grow = egg != null ? egg.GetComponent<EggGrow>() : null;
                if (grow == null || grow.m_grownPrefab != null) continue;
                grow.m_grownPrefab = PrefabManager.Instance.GetPrefab(WildDragonBabies.Prefix + kind.Key);
            }
        }

        private static GameObject Item(WildDragonKind kind, string name, string source, string part,
            System.Action<ItemDrop.ItemData.SharedData> tune)
        {
            GameObject made = PrefabManager.Instance.GetPrefab(name);
            if (made != null) return made;
            if (PrefabManager.Instance.GetPrefab(source) == null)
            {
                Plugin.Log.LogWarning("The " + kind.Key + " dragon's " + part + " has no " + source + " to be made from, so it does not drop.");
                return null;
            }
            made = PrefabManager.Instance.CreateClonedPrefab(name, source);
            ItemDrop drop = made != null ? made.GetComponent<ItemDrop>() : null;
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) return null;
            drop.m_itemData.m_dropPrefab = made;
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            shared.m_name = Loc.Token("wilddragons_" + kind.Lower + "_" + part);
            shared.m_description = Loc.Token("wilddragons_" + kind.Lower + "_" + part + "_desc");
            tune?.Invoke(shared);
            if (!ItemManager.Instance.AddItem(new CustomItem(made, false)))
            {
                Plugin.Log.LogWarning("The " + kind.Key + " dragon's " + part + " could not be added to the item list.");
            }
            return made;
        }
    }
}
