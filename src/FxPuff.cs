namespace CysaRa.Content;

using HarmonyLib;
using UnityEngine;

/// <summary>
/// <para><b>Calms one particle system.</b></para>
/// <para>
/// Settles the system once, by what it is, and keeps a smoke's rate thinned when
/// its author changes that rate later.
/// </para>
/// </summary>
internal sealed class FxPuff : MonoBehaviour
{
    [SerializeField] private float _setRate = -1.0f;   // the rate last set, so an author's later change is accepted

    /// <summary>A particle system's rate as its author set it.</summary>
    internal static float Raw(ParticleSystem puff)
    {
        FxPuff own = puff != null ? puff.GetComponent<FxPuff>() : null;
        return own != null ? own.RawRate : (puff != null ? puff.emission.rateOverTimeMultiplier : 0.0f);
    }

    [SerializeField] private bool _smoke;
    [SerializeField] private float _rawRate;

    /// <summary>The rate a smoke emission carried as the author wrote it.</summary>
    internal float RawRate => _smoke && _done ? _rawRate : _puff != null ? _puff.emission.rateOverTimeMultiplier : 0.0f;

    [SerializeField] private bool _done;
    private ParticleSystem _puff;

    private void Start()
    {
        Settle();
    }

    internal void Settle()
    {
        // Settle runs only once. It can be called from FxCalm.Calm before Start as well as from
        // Start itself.
        if (_done)
        {
            return;
        }
        _done = true;
        _puff = GetComponent<ParticleSystem>();
        if (_puff == null || LegendFx.Blind)
        {
            enabled = false;
            return;
        }
        FxCalm.Kind(_puff, out _smoke, out bool hot, out bool wide);
        // The rate is captured before FxCalm.Settle thins it, so the raw rate is the prefab's own.
        _rawRate = _puff.emission.rateOverTimeMultiplier; // the prefab's own, before this change moves it
        FxCalm.Settle(_puff, _smoke, hot, wide);
        _setRate = _puff.emission.rateOverTimeMultiplier;
        if (!_smoke)
        {
            // Only smoke needs watching afterwards, so other systems stop their LateUpdate here.
            enabled = false;
        }
    }

    private void LateUpdate()
    {
        if (!_done)
        {
            return;
        }
        // When the author's rate has changed since it was last set here, it is taken
        // as the new raw rate and thinned again.
        if (_smoke && _puff != null)
        {
            ParticleSystem.EmissionModule em = _puff.emission;
            float current = em.rateOverTimeMultiplier;
            // A rate that differs from the one written last is taken as new from the author and
            // thinned by the current share.
            if (!Mathf.Approximately(current, _setRate))
            {
                _rawRate = current;
                _setRate = current * FxCalm.SmokeShare;
                em.rateOverTimeMultiplier = _setRate;
            }
        }
    }
}
