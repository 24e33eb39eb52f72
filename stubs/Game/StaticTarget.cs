// The game's plain stand-in: StaticTarget.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class StaticTarget : MonoBehaviour
{
    public bool m_primaryTarget;
    public bool m_randomTarget;
}
