// The game's plain stand-in: LevelEffects.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class LevelEffects : MonoBehaviour
{
    public void GetColorChanges()
    {
    }

    public void SetupLevelVisualization(int level)
    {
        m_level = level;
    }

    // Fields the plug-in reaches by name.
    public Character m_character;
    public List<LevelEffects.LevelSetup> m_levelSetups = new List<LevelEffects.LevelSetup>();

    public int m_level;

    [Serializable]
    public partial class LevelSetup
    {
        public GameObject m_enableObject;
    }
}
