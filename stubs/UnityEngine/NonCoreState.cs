// The engine's plain stand-in: resets the state kept by the non-core part (scenes, the event system list, ignored collisions, the copy buffer), for EngineStandIn.Reset.
namespace UnityEngine
{
    internal static class NonCoreState
    {
        internal static void Reset()
        {
            SceneManagement.SceneManager.Reset();
            EventSystems.EventSystem.ResetCurrent();
            Physics.ResetIgnoredCollisions();
            GUIUtility.systemCopyBuffer = string.Empty;
        }
    }
}
