// The game's plain stand-in: NpcTalk, the component that lets a character say lines to players nearby.
using UnityEngine;

public partial class NpcTalk : MonoBehaviour
{
}
