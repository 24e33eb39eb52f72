// The game's plain stand-in: UpscaledFrameBuffer, the 3D picture's render resolution settings (its statics are
// read by reflection; no picture is drawn here).
using UnityEngine;

public partial class UpscaledFrameBuffer : MonoBehaviour
{
    public enum UpscalingAlgorithm
    {
        Bilinear
    }

    public static uint m_targetResolutionVertical = 1080u;
    public static bool m_autoTargetResolution = true;
    public static UpscalingAlgorithm m_upscalingAlgorithm = UpscalingAlgorithm.Bilinear;
}
