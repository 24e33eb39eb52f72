// A small working replacement of the modding library Jotunn: what a plug-in sets on a building piece and where it goes.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Configs
{
    public class PieceConfig
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public string PieceTable { get; set; } = string.Empty;

        public string Category { get; set; } = string.Empty;

        public string CraftingStation { get; set; } = string.Empty;

        public Sprite Icon { get; set; }

        public RequirementConfig[] Requirements { get; set; } = Array.Empty<RequirementConfig>();

        public void AddRequirement(RequirementConfig requirement)
        {
            if (requirement == null) return;
            RequirementConfig[] list = Requirements ?? Array.Empty<RequirementConfig>();
            Array.Resize(ref list, list.Length + 1);
            list[list.Length - 1] = requirement;
            Requirements = list;
        }

        // Writes the names and icon into the piece; stations, ingredients and category follow at registration.
        internal void Apply(GameObject prefab)
        {
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null) return;
            if (!string.IsNullOrEmpty(Name)) piece.m_name = Name;
            if (!string.IsNullOrEmpty(Description)) piece.m_description = Description;
            if (Icon != null) piece.m_icon = Icon;
        }

        // Resolves the names of stations and ingredients, once the game's prefabs are there; the names not known yet go
        // into missing.
        internal void Fill(Piece piece, List<string> missing = null)
        {
            if (piece == null) return;
            if (!string.IsNullOrEmpty(CraftingStation))
            {
                CraftingStation station = RequirementConfig.FindStation(CraftingStation);
                if (station != null) piece.m_craftingStation = station;
                else if (missing != null) missing.Add(CraftingStation);
            }
            if (Requirements != null && Requirements.Length > 0)
            {
                Piece.Requirement[] requirements = RequirementConfig.Resolve(Requirements, missing);
                if (piece.m_resources == null || requirements.Length >= piece.m_resources.Length) piece.m_resources = requirements;
            }
        }
    }
}
