// The game's plain stand-in: DLCMan. No downloadable content is owned here: a named DLC is never installed.
using UnityEngine;

public partial class DLCMan : MonoBehaviour
{
    public static DLCMan instance;

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    // Content that names no DLC needs none.
    public bool IsDLCInstalled(string name)
    {
        return string.IsNullOrEmpty(name);
    }
}
