/*
 * Holds back a projectile's area blast and hit effects until it has flown Arm units. Start zeroes
 * the blast and swaps the hit effects for an empty list, and Update puts them back once the
 * distance is reached, rolling Chance a single time.
 */
using UnityEngine;

namespace CysaRa.Content;

internal sealed class LegendReach : MonoBehaviour
{
    internal float Chance = 1f;
    internal float Arm;
    internal float Blast;
    private Vector3 _from;
    private Projectile _shot;
    private EffectList _kept;
    private bool _armed;
    private bool _rolled;

    private void Start()
    {
        _from = transform.position;
        _shot = GetComponent<Projectile>();
        if (_shot == null) return;
        _shot.m_aoe = 0f;
        _kept = _shot.m_hitEffects;
        _shot.m_hitEffects = new EffectList();
    }

    private void Update()
    {
        if (_armed || _shot == null) return;
        if (Vector3.Distance(_from, transform.position) < Arm) return;
        _armed = true;
        // A failed roll leaves the blast off for the rest of the flight, because _armed is already
        // set.
        if (!_rolled) { _rolled = true; if (Random.value > Chance) return; }
        _shot.m_aoe = Blast;
        if (_kept != null) _shot.m_hitEffects = _kept;
    }
}
