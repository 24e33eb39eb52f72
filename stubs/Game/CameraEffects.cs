// The game's plain stand-in: CameraEffects, the camera's post effects (depth of field, motion blur) switched on or off.
using UnityEngine;

public partial class CameraEffects : MonoBehaviour
{
    public static CameraEffects m_instance;

    public Behaviour m_dof;
    public bool m_dofEnabled;
    public bool m_motionBlurEnabled;

    public static CameraEffects instance => m_instance;

    public void Awake()
    {
        m_instance = this;
    }

    public void OnDestroy()
    {
        if (m_instance == this)
        {
            m_instance = null;
        }
    }

    public void LateUpdate()
    {
        if (m_dof != null)
        {
            m_dof.enabled = m_dofEnabled;
        }
    }

    public void ApplySettings()
    {
        SetDof(PlayerPrefs.GetInt("DOF", 1) == 1);
        SetMotionBlur(PlayerPrefs.GetInt("MotionBlur", 1) == 1);
    }

    public void SetDof(bool enabled)
    {
        m_dofEnabled = enabled;
    }

    public void SetMotionBlur(bool enabled)
    {
        m_motionBlurEnabled = enabled;
    }
}
