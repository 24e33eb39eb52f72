// The plug-in's own interface ICompanionDuty, written from its users.
namespace CysaRa.Content
{
    /// <summary>
    /// A job a job board offers a companion: whether it is still wanted, and the role it is meant for.
    /// </summary>
    internal interface ICompanionDuty
    {
        bool Wanted { get; }

        Role Role { get; }
    }
}
