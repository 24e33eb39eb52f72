// The game's plain stand-in: UserInfo, the name and platform id shown beside a chat line.
using Splatform;

public partial class UserInfo
{
    public string Name;
    public PlatformUserID UserId;

    public static UserInfo GetLocalUser()
    {
        return new UserInfo { Name = PlatformManager.DistributionPlatform.LocalUser.DisplayName, UserId = PlatformManager.DistributionPlatform.LocalUser.PlatformUserID };
    }
}
