// The game's plain stand-in: OnlineBackendType, which online service a session runs on.
public enum OnlineBackendType
{
    None,
    Steamworks,
    PlayFab,
    CustomSocket
}
