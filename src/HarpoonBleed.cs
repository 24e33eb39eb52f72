using UnityEngine;

namespace CysaRa.Content
{
    // Ongoing bleed for a harpooned creature. Five rounds of slash damage two
    // seconds apart, stopping if the creature dies or despawns.
    internal sealed class HarpoonBleed : MonoBehaviour
    {
        private Player _by;
        private int _left;
        private float _next;

        internal void Begin(Player by)
        {
            _by = by;
            _left = 5;
            _next = Time.time + 2f;
        }

        private void Update()
        {
            if (Time.time < _next) return;
            // The next tick is scheduled before the checks, so ticks stay two seconds apart
            // whatever happens below.
            _next = Time.time + 2f;
            Character c = GetComponent<Character>();
            // The post-decrement lets _left values 5 through 1 each deal a hit, which makes five
            // hits. The sixth due tick removes the bleed. If Begin was never called, _left is 0
            // and the first tick removes it.
            if (_left-- <= 0 || c == null || c.IsDead() || _by == null) { Destroy(this); return; }
            HitData h = new HitData();
            h.m_point = c.GetCenterPoint();
            h.m_dir = Vector3.down;
            h.m_damage.m_slash = 3f;
            h.m_hitType = HitData.HitType.Turret; // bleed, not player "hit"
            h.SetAttacker(_by);
            c.Damage(h);
        }
    }
}
