// The plug-in's own LegendPower, written from its users: the stage at which each of Telroria's powers wakes.
namespace CysaRa.Content
{
    /// <summary>
    /// Telroria's powers, each as the LegendWaking stage that opens it (Telroria passes
    /// (int)LegendPower.X to LegendWaking.Opens); the same stages as LegendWaking's own table of roles.
    /// </summary>
    internal enum LegendPower
    {
        SoapBubble = LegendWaking.Projectile,
        SweepTheLeg = LegendWaking.Secondary,
        ElbowGrease = LegendWaking.Combo,
        SpringCleaning = LegendWaking.Area,
        TeaTime = LegendWaking.Special,
    }
}
