// The game's plain stand-in: FootStep.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class FootStep : MonoBehaviour
{
    // Fields the plug-in reaches by name.
    public Animator m_animator;

    public void SetEffectCreator(GameObject go)
    {
    }

    public enum GroundMaterial
    {
        Default,
        Stone,
        Wood,
        Snow,
        Mud,
        Grass,
        Metal,
        Tar,
        Ashlands,
        Lava,
        IceSolid,
        SnowLight,
        SnowHeavy,
    }
}
