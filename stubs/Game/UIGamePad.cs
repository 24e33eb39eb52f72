// The game's plain stand-in: UIGamePad, a gamepad binding on a UI element, with its key hint object.
using UnityEngine;

public partial class UIGamePad : MonoBehaviour
{
    public GameObject m_hint;
}
