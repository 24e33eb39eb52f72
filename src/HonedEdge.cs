/*
 * A status effect that raises the blunt, slash and pierce damage of counting attacks and ends
 * after a set number of hits or seconds. Set arms it with tier, bonus, hit count and duration,
 * ModifyAttack spends hits, and IsDone ends it once none are left. Setup and Set pass the current
 * tier to Whetstones, and Stop passes 0, but only when the effect sits on the local player.
 */
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // A whetstone buff: the sharpened share of each counting hit is raised by Bonus,
    // and the buff ends when its hits run out or its time does.
    internal sealed class HonedEdge : StatusEffect
    {
        internal int Tier;
        internal float Bonus;
        internal int Hits;
        internal int Started;

        /// <summary>
        /// Started keeps the first hit count beside the live Hits, and ResetTime restarts the
        /// clock, so setting the buff again gives it the full duration.
        /// </summary>
        internal void Set(int tier, float bonus, int hits, float seconds)
        {
            Tier = tier;
            Bonus = bonus;
            Hits = hits;
            Started = hits;
            m_ttl = seconds;
            ResetTime();
            Publish(tier);
        }

        public override void Setup(Character character)
        {
            base.Setup(character);
            Publish(Tier);
        }

        public override void Stop()
        {
            base.Stop();
            Publish(0);
        }

        public override bool IsDone()
        {
            return base.IsDone() || Hits <= 0;
        }

        public override string GetIconText()
        {
            return Hits > 0 ? Hits.ToString() : "";
        }

        public override string GetTooltipString()
        {
            int percent = Mathf.RoundToInt(Bonus * 100f);
            // The second figure is half the bonus: Bonus 0.2 shows as 20 and 10.
            int offshare = Mathf.RoundToInt(Bonus * 0.5f * 100f);
            return Loc.T("whet_edge_tooltip", new object[] {
                percent, offshare, Hits, GetTimeString(GetRemaningTime(), true) });
        }

        private int _frame = -1;

        // Only blunt, slash and pierce are raised, and a hit is counted once per frame.
        public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
        {
            if (Hits <= 0 || hitData == null || !Whetstones.On)
                return;
            float share = Whetstones.Share(skill);
            if (share <= 0f || !Whetstones.Counts(hitData))
                return;
            // With Bonus 0.2, a share of 1 gives 1.2 and a share of 0.5 gives 1.1; other damage
            // types stay as they are.
            float scale = 1f + Bonus * share;
            hitData.m_damage.m_blunt *= scale;
            hitData.m_damage.m_slash *= scale;
            hitData.m_damage.m_pierce *= scale;
            // Several counting hits in one frame spend only one charge, because _frame remembers
            // the frame that last spent one.
            if (Time.frameCount != _frame) {
                _frame = Time.frameCount;
                Hits--;
            }
        }

        private void Publish(int value)
        {
            Player host = m_character as Player;
            if (host == null || host != Player.m_localPlayer)
                return;
            Whetstones.Publish(host, value);
        }
    }
}
