// The game's plain stand-in: GuidePoint, a place where the raven waits with its text.
using UnityEngine;

public partial class GuidePoint : MonoBehaviour
{
    public Raven.RavenText m_text = new Raven.RavenText();
}
