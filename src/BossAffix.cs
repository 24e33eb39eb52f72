// The plug-in's own enum BossAffix, written from its users.

namespace CysaRa.Content
{
    /// <summary>
    /// A strength a boss can be rolled with; the value is its bit in the boss's mask, in the order
    /// of BossAffixes' names.
    /// </summary>
    internal enum BossAffix
    {
        Hrimkaldr,
        Skjaldborg,
        Thraelar,
        Endrborinn,
        Eitrblodr,
        Eldhjarta,
        Hardgerr,
        Skjotr,
        Thyrnir,
        Reidi
    }
}
