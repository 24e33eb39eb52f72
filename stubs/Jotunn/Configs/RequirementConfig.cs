// A small working replacement of the modding library Jotunn: one ingredient of a recipe or piece, named by its item prefab.
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public string Item { get; set; }

        public int Amount { get; set; } = 1;

        public int AmountPerLevel { get; set; }

        public bool Recover { get; set; }

        public RequirementConfig()
        {
        }

        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        internal bool IsValid()
        {
            return !string.IsNullOrEmpty(Item) && (Amount > 0 || AmountPerLevel > 0);
        }

        // The game's requirement, its item found by name among the game's and the added prefabs; null while the item is unknown.
        internal Piece.Requirement GetRequirement()
        {
            // Jotunn returns a requirement here whose item is a mock reference filled in later;
            // this stub returns null while the item is unknown, so Resolve leaves that ingredient
            // out of the recipe for now.
            ItemDrop item = FindItem(Item);
            if (item == null) return null;
            Piece.Requirement requirement = new Piece.Requirement();
            requirement.m_resItem = item;
            requirement.m_amount = Amount;
            requirement.m_amountPerLevel = AmountPerLevel;
            requirement.m_recover = Recover;
            return requirement;
        }

        internal static ItemDrop FindItem(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            GameObject prefab = null;
            if (ObjectDB.instance != null) prefab = ObjectDB.instance.GetItemPrefab(name);
            if (prefab == null) prefab = PrefabManager.Instance.GetPrefab(name);
            return prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        }

        // The requirements whose items are known now; the names of the others go into missing.
        internal static Piece.Requirement[] Resolve(RequirementConfig[] requirements, List<string> missing)
        {
            List<Piece.Requirement> resolved = new List<Piece.Requirement>();
            if (requirements == null) return resolved.ToArray();
            foreach (RequirementConfig config in requirements)
            {
                if (config == null || !config.IsValid()) continue;
                Piece.Requirement requirement = config.GetRequirement();
                if (requirement == null)
                {
                    if (missing != null && !missing.Contains(config.Item)) missing.Add(config.Item);
                    continue;
                }
                resolved.Add(requirement);
            }
            return resolved.ToArray();
        }

        internal static CraftingStation FindStation(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            return prefab != null ? prefab.GetComponent<CraftingStation>() : null;
        }

        public override string ToString()
        {
            return Item + " x" + Amount;
        }
    }
}
