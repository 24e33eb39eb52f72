// The plug-in's own interface ICompanionDutySource, written from its users.
namespace CysaRa.Content
{
    /// <summary>
    /// A job board that CompanionDuty asks for work for a free companion; it answers with a job,
    /// or null when it has none for that body.
    /// </summary>
    internal interface ICompanionDutySource
    {
        ICompanionDuty Offer(CompanionBehaviour worker);
    }
}
