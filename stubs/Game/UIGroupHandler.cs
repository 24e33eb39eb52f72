// The game's plain stand-in: UIGroupHandler, a group of UI parts that gamepad focus moves between.
using UnityEngine;

public partial class UIGroupHandler : MonoBehaviour
{
    public bool m_active = true;

    public bool IsActive => m_active;

    public void SetActive(bool active)
    {
        m_active = active;
    }
}
