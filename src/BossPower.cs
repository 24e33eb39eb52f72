/*
 * A status effect whose attacks get the base changes, then BossRewards.AddBite's addition.
 */
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class BossPower : SE_Stats
    {
        public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
        {
            base.ModifyAttack(skill, ref hitData);
            BossRewards.AddBite(this, ref hitData);
        }
    }
}
