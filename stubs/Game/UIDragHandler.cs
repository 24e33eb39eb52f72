// The game's plain stand-in: UIDragHandler, a UI element that can be dragged; m_onReleasedOn is called with the handler
// it is released on.
using System;
using UnityEngine;

public partial class UIDragHandler : MonoBehaviour
{
    public Action<UIDragHandler> m_onReleasedOn;
}
