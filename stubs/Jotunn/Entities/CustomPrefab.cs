// A small working replacement of the modding library Jotunn: a prefab a plug-in adds to the game's network scene.
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomPrefab : CustomEntity
    {
        public GameObject Prefab { get; }

        public CustomPrefab(GameObject prefab, bool fixReference)
        {
            Prefab = prefab;
        }

        internal bool IsValid()
        {
            return Prefab != null && !string.IsNullOrEmpty(Prefab.name);
        }

        public static bool IsCustomPrefab(string prefabName)
        {
            return PrefabManager.Instance.IsCustom(prefabName);
        }

        public override string ToString()
        {
            return Prefab != null ? Prefab.name : base.ToString();
        }
    }
}
