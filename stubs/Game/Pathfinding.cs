// The game's plain stand-in: Pathfinding (no paths are computed; the agent kinds are kept).
using UnityEngine;

public partial class Pathfinding : MonoBehaviour
{
    public static Pathfinding instance;

    public enum AgentType
    {
        Humanoid = 1,
    }
}
