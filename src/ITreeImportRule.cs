// The plug-in's own interface ITreeImportRule, written from its users.
namespace CysaRa.Content
{
    /// <summary>
    /// How an imported character's progress turns into upgrade tree levels: the level a full import
    /// reaches, the level a plan earns, and the bonus it earns for each milestone.
    /// </summary>
    internal interface ITreeImportRule
    {
        int FullLevel { get; }

        int Level(ImportMath.Plan plan);

        int Bonus(ImportMath.Plan plan, int perMilestone);
    }
}
