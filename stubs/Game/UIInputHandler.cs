// The game's plain stand-in: UIInputHandler, the clicks a UI part reports.
using System;
using UnityEngine;

public partial class UIInputHandler : MonoBehaviour
{
    public Action<UIInputHandler> m_onLeftDown;
    public Action<UIInputHandler> m_onRightDown;
    public Action<UIInputHandler> m_onRightClick;
}
