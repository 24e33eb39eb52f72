// The game's plain stand-in: ButtonTextColor, the text colours a button shows when enabled and disabled.
using UnityEngine;

public partial class ButtonTextColor : MonoBehaviour
{
    public Color m_defaultColor = Color.white;
    public Color m_defaultMeshColor = Color.white;
    public Color m_disabledColor = Color.grey;
}
