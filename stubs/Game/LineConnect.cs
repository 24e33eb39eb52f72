// The game's plain stand-in: LineConnect (a drawn line between two points; only its slack is kept).
using UnityEngine;

public partial class LineConnect : MonoBehaviour
{
    public float m_slack;

    public void SetSlack(float slack)
    {
        m_slack = slack;
    }
}
