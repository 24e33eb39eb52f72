// The engine's plain stand-in: a TextMeshPro font.
using UnityEngine;

namespace TMPro
{
    public class TMP_FontAsset : ScriptableObject
    {
    }
}
