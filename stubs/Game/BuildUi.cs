// The game's plain stand-in: BuildUi, the build menu's search box.
using TMPro;
using UnityEngine;

public partial class BuildUi : MonoBehaviour
{
    public TMP_InputField m_searchField;

    public bool SearchFieldFocused => m_searchField != null && m_searchField.isFocused;
}
