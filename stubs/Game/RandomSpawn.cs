// The game's plain stand-in: RandomSpawn, a part of a location that is there only by chance (m_chanceToSpawn percent);
// the roll is left to the game, so every part stays.
using UnityEngine;

public partial class RandomSpawn : MonoBehaviour
{
    public float m_chanceToSpawn = 50f;
}
