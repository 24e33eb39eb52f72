// The game's plain stand-in: IDoodadController (something a player controls while attached: a saddle, a ship's helm).
using UnityEngine;

public partial interface IDoodadController
{
}
