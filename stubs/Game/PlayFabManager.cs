// The game's plain stand-in: PlayFabManager, the online back end's session; there is no back end here, so no id.
using UnityEngine;

public partial class PlayFabManager : MonoBehaviour
{
    public static PlayFabManager instance;

    public string PlayFabUniqueId { get; set; } = "";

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
}
