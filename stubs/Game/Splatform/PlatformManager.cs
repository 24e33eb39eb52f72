// The game's plain stand-in: Splatform.PlatformManager, the platform this copy runs on and its local user.
namespace Splatform
{
    public static class PlatformManager
    {
        public static DistributionPlatform DistributionPlatform { get; set; } = new DistributionPlatform();
    }

    public class DistributionPlatform
    {
        public string Platform { get; set; } = "Steam";

        public LocalUser LocalUser { get; set; } = new LocalUser();
    }

    public class LocalUser
    {
        public PlatformUserID PlatformUserID { get; set; } = new PlatformUserID("Steam", "76561190000000001");

        public string DisplayName { get; set; } = "Host";
    }
}
