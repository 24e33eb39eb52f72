// The game's plain stand-in: CharacterTimedDestruction.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class CharacterTimedDestruction : MonoBehaviour
{
}
