// The game's plain stand-in: GameCamera, the player's camera: its distance, zoom limits, least height over water, free-fly state and shakes.
using UnityEngine;

public partial class GameCamera : MonoBehaviour
{
    public static GameCamera m_instance;

    public Camera m_camera;
    public Camera m_skyCamera;
    public Vector3 m_playerPos;
    public Vector3 m_playerVel;
    public Transform m_freeFlyTarget;
    public Transform m_freeFlyLockon;
    public float m_freeFlyYaw;
    public float m_freeFlyPitch;
    public Vector3 m_freeFlySavedVel;
    public float m_distance = 4f;
    public float m_minDistance = 1f;
    public float m_maxDistance = 6f;
    public float m_maxDistanceBoat = 6f;
    public float m_zoomSens = 10f;
    public float m_minWaterDistance = 0.3f;
    public bool m_freeFly;
    public float m_freeFlySpeed = 20f;
    public float m_shakeIntensity;
    public float m_shakeTimer;
    public Vector3 m_freeFlyPosition;
    public Quaternion m_freeFlyRotation = Quaternion.identity;

    public static GameCamera instance => m_instance;

    public void Awake()
    {
        m_instance = this;
        m_camera = GetComponent<Camera>();
    }

    public void OnDestroy()
    {
        if (m_instance == this)
        {
            m_instance = null;
        }
    }

    public static bool InFreeFly()
    {
        return m_instance != null && m_instance.m_freeFly;
    }

    public void LateUpdate()
    {
        float deltaTime = Time.unscaledDeltaTime;
        if (m_freeFly)
        {
            UpdateFreeFly(deltaTime);
        }
        else
        {
            UpdateCamera(deltaTime);
        }
        m_shakeTimer = Mathf.Max(0f, m_shakeTimer - deltaTime);
        if (m_shakeTimer <= 0f)
        {
            m_shakeIntensity = 0f;
        }
    }

    public void UpdateCamera(float dt)
    {
        float scroll = ZInput.GetMouseScrollWheel();
        if (!Chat.instance || !Chat.instance.HasFocus())
        {
            m_distance -= scroll / m_zoomSens;
        }
        Player player = Player.m_localPlayer;
        float max = player != null && player.GetControlledShip() != null ? m_maxDistanceBoat : m_maxDistance;
        m_distance = Mathf.Clamp(m_distance, m_minDistance, max);
        if (player != null)
        {
            Vector3 eye = player.GetEyePoint();
            Quaternion rotation = player.m_eye != null ? player.m_eye.rotation : player.transform.rotation;
            m_playerVel = dt > 0f ? (eye - m_playerPos) / dt : Vector3.zero;
            m_playerPos = eye;
            // The camera sits straight back from the eye at m_distance, with no smoothing and no
            // check against ground, obstacles or water; m_minWaterDistance is never read. The
            // game's camera does keep itself clear of these.
            transform.position = eye - rotation * Vector3.forward * m_distance;
            transform.rotation = rotation;
        }
    }

    public void UpdateFreeFly(float dt)
    {
        if (m_freeFlyTarget != null)
        {
            m_freeFlyPosition = m_freeFlyTarget.position;
        }
        transform.position = m_freeFlyPosition;
        transform.rotation = m_freeFlyLockon != null
            ? Quaternion.LookRotation(m_freeFlyLockon.position - m_freeFlyPosition)
            : Quaternion.Euler(m_freeFlyPitch, m_freeFlyYaw, 0f);
    }

    public void ToggleFreeFly()
    {
        m_freeFly = !m_freeFly;
        m_freeFlyPosition = transform.position;
        m_freeFlyRotation = transform.rotation;
        m_freeFlyYaw = transform.rotation.eulerAngles.y;
        m_freeFlyPitch = transform.rotation.eulerAngles.x;
    }

    public void AddShake(Vector3 point, float range, float strength, bool continous)
    {
        if (Vector3.Distance(point, transform.position) > range)
        {
            return;
        }
        // Shakes are only recorded in this stub: m_shakeIntensity never moves the camera, while
        // the game's camera jitters while a shake lasts.
        m_shakeIntensity = Mathf.Max(m_shakeIntensity, strength);
        m_shakeTimer = continous ? Time.deltaTime : 0.5f;
    }

    public void ScreenShot()
    {
        ScreenCapture.CaptureScreenshot("screenshot.png");
    }
}
