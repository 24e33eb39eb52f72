// The game's plain stand-in: SE_Harpooned.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class SE_Harpooned : StatusEffect
{
}
