// The game's plain stand-in: BossStone, the boss trophy stone at the start temple (src finds them by type).
using UnityEngine;

public partial class BossStone : MonoBehaviour
{
}
