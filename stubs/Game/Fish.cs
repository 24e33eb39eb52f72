// The game's plain stand-in: Fish.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Fish : MonoBehaviour, IMonoUpdater
{
    public string GetHoverName()
    {
        return m_name;
    }

    public static List<IMonoUpdater> Instances = new List<IMonoUpdater>();

    /// <summary>
    /// Always false in this stub, unlike the game, which reports whether a float has hooked this
    /// fish.
    /// </summary>
    public bool IsHooked()
    {
        return default;
    }

    public bool IsOutOfWater()
    {
        return default;
    }

    public List<Fish.BaitSetting> m_baits = new List<Fish.BaitSetting>();
    public DropTable m_extraDrops = new DropTable();
    public EffectList m_jumpEffects = new EffectList();
    public string m_name = "";

    public void OnHooked(FishingFloat ff)
    {
    }

    public void Jump()
    {
        m_jumpEffects.Create(transform.position, Quaternion.identity);
    }

    [Serializable]
    public partial class BaitSetting
    {
        public ItemDrop m_bait;
        public float m_chance;
    }
}
