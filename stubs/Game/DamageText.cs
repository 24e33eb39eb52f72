// The game's plain stand-in: DamageText.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class DamageText : MonoBehaviour
{
    /// <summary>
    /// Shows nothing in this stub, while the game's DamageText draws floating text at the point.
    /// </summary>
    public void RPC_DamageText(long sender, ZPackage pkg)
    {
    }

    public void ShowText(HitData.DamageModifier type, Vector3 pos, float dmg, bool player = false)
    {
    }

    public void ShowText(DamageText.TextType type, Vector3 pos, string text, bool player = false)
    {
    }

    public static DamageText instance;

    public enum TextType
    {
        Weak,
        Immune,
        Heal,
        TooHard,
        Bonus,
    }
}
