// The game's plain stand-in: Chair, a seat the player attaches to; the seated character is held.
using System;
using UnityEngine;

public partial class Chair : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Chair";
    public float m_useDistance = 2f;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public string m_attachAnimation = "attach_chair";
    public bool m_inShip;

    [NonSerialized]
    public Humanoid m_seated;

    public string GetHoverText()
    {
        return Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");
    }

    public string GetHoverName()
    {
        return Localization.instance.Localize(m_name);
    }

    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold || human == null)
        {
            return false;
        }
        if (Vector3.Distance(human.transform.position, (m_attachPoint != null ? m_attachPoint : transform).position) > m_useDistance)
        {
            return false;
        }
        // Unlike the game, where using a chair attaches the player to the attach point and plays
        // the attach animation, this stub only checks the distance and records the human in
        // m_seated.
        m_seated = human;
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public bool IsInUse()
    {
        return m_seated != null;
    }
}
