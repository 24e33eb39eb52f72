// The game's plain stand-in: RenderGroupSubscriber, puts its renderers in a render group (nothing more happens here).
using UnityEngine;

public partial class RenderGroupSubscriber : MonoBehaviour
{
}
