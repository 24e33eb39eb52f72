namespace CysaRa.Content
{
    // A status effect that, when it has run its full time on its owner, starts the effect that follows it.
    internal sealed class ForageEffect : SE_Stats
    {
        public int m_afterHash;

        public override void Stop()
        {
            // The chained effect starts only if this one ran out naturally, on an owner still
            // alive and under local control; removal more than a quarter second early is treated
            // as cut short.
            base.Stop();
            if (m_afterHash == 0 || m_character == null || m_ttl <= 0f || m_time < m_ttl - 0.25f || m_character.IsDead() || !m_character.IsOwner()) return;
            // Does not chain again because the aftermath is built with a hash of zero.
            m_character.GetSEMan()?.AddStatusEffect(m_afterHash, true, 0, 0f, -1);
        }
    }
}
