// A small working replacement of the modding library Jotunn: keeps added creatures and puts them into ZNetScene when the world starts.
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class CreatureManager
    {
        private static CreatureManager _instance;

        public static CreatureManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new CreatureManager();
                    GameHooks.Apply();
                }
                return _instance;
            }
        }

        internal readonly List<CustomCreature> Creatures = new List<CustomCreature>();

        public bool AddCreature(CustomCreature customCreature)
        {
            if (customCreature == null || !customCreature.IsValid())
            {
                Jotunn.Logger.LogWarning("A creature without a prefab or Character component was not added.");
                return false;
            }
            string name = customCreature.Prefab.name;
            if (Creatures.Exists(c => c.Prefab != null && c.Prefab.name == name))
            {
                Jotunn.Logger.LogWarning("A creature named " + name + " is already added.");
                return false;
            }
            // This stub only keeps the creature and puts its prefab into ZNetScene. Jotunn also
            // adds the creature's spawn configs to the game's spawn lists, and nothing here does
            // that.
            Creatures.Add(customCreature);
            PrefabManager.Cache.Add(customCreature.Prefab);
            if (ZNetScene.instance != null) PrefabManager.Instance.RegisterToZNetScene(customCreature.Prefab);
            return true;
        }

        internal CustomCreature GetCreature(string creatureName)
        {
            return Creatures.Find(c => c.Prefab != null && c.Prefab.name == creatureName);
        }

        internal void RegisterToZNetScene()
        {
            foreach (CustomCreature creature in Creatures)
            {
                if (creature.Prefab != null) PrefabManager.Instance.RegisterToZNetScene(creature.Prefab);
            }
        }
    }
}
