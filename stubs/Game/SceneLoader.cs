// The game's plain stand-in: SceneLoader, the start-up screen that shows the logos before the main menu.
using UnityEngine;

public partial class SceneLoader : MonoBehaviour
{
    public bool _showLogos = true;
    public bool _logosSkippable;
    public bool _skipAllAtOnce;
    public bool _skipped;
}
