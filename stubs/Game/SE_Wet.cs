// The game's plain stand-in: SE_Wet.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class SE_Wet : StatusEffect
{
}
