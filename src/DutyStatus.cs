// The plug-in's own enum DutyStatus, written from its users.
namespace CysaRa.Content
{
    /// <summary>
    /// How a companion's job ended, as CompanionDuty.Finished reports it to the job boards.
    /// </summary>
    internal enum DutyStatus
    {
    }
}
