// The game's plain stand-in: MaterialManNotifier, tells MaterialMan when its renderers change (nothing more happens here).
using UnityEngine;

public partial class MaterialManNotifier : MonoBehaviour
{
}
