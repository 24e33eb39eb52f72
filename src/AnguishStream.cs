using System.Collections;
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content;

// A chain of connected blows. Each new swing that lands adds another step of fire to its
// cut. A swing that starts too long after the last one breaks the chain. At the last
// step, the blow turns to a blaze and the chain starts over.
internal sealed class AnguishStream
{
    internal float Window = 1.8f;
    internal int Most = 8;
    internal float Step = 0.1f;
    internal float Final = 1.2f;
    internal string Look = "fx_Cinder_hit";
    internal string Blaze = "fx_lavabomb_explosion";
    internal string Sound = "sfx_trollfire_attack_club_impact";
    private int _steps;
    private Attack _counted;
    private float _swungAt = -100f;

    internal int Steps => _steps;

    internal string Forge(Legend legend)
    {
        _steps = 0;
        return ", and a chain that is not let go burns hotter with every blow until the "
               + Most.ToString(CultureInfo.InvariantCulture)
               + "th is more fire than steel";
    }

    internal void Forget()
    {
        _steps = 0;
        _counted = null;
    }

    internal void Swung()
    {
        // Gaps longer than the window break the chain. The window is never shorter than 0.3
        // seconds.
        if (Time.time - _swungAt > Mathf.Max(0.3f, Window))
        {
            _steps = 0;
        }
        _swungAt = Time.time;
    }

    internal void Feed(Attack now, HitData hit, Character who)
    {
        if (hit == null)
        {
            return;
        }
        // A step is added once per swing, not once per target, so one swing through three enemies
        // adds one step. At least 2 steps are needed before the blaze can happen.
        if (now != null && now != _counted)
        {
            _counted = now;
            _steps = Mathf.Min(_steps + 1, Mathf.Max(2, Most));
        }
        float cut = hit.m_damage.m_slash + hit.m_damage.m_blunt + hit.m_damage.m_pierce;
        if (cut <= 0f)
        {
            return;
        }
        // At full steps the added fire is the whole cut times Final, which is never below 1. A cut
        // of 50 with Final 1.2 gives 60 fire.
        if (_steps >= Mathf.Max(2, Most))
        {
            hit.m_damage.m_fire += cut * Mathf.Max(1f, Final);
            if (who != null)
            {
                Angurvadall.Show(Blaze, who.GetCenterPoint());
                Angurvadall.Show(Sound, who.GetCenterPoint());
            }
            // The reset waits until the current call is done, so every target hit by this same
            // swing also gets the blaze.
            if (now == _counted)
            {
                Supporters.Run(Reset(now));
            }
            return;
        }
        // Below full steps, each step adds Step of the cut. With Step 0.1 and 4 steps, a cut of 50
        // gains 20 fire.
        hit.m_damage.m_fire += cut * Mathf.Max(0f, Step) * _steps;
        if (who != null && _steps >= 3)
        {
            Angurvadall.Show(Look, who.GetCenterPoint(), 0.5f + 0.1f * _steps);
        }
    }

    // The blaze lasts for the whole swing it landed on. The chain resets a frame later.
    private IEnumerator Reset(Attack now)
    {
        yield return null;
        // If a new swing has been counted by the time the frame ends, its steps are kept.
        if (_counted == now)
        {
            _steps = 0;
        }
    }

    internal string Describe(ItemDrop.ItemData item)
    {
        return Loc.T("legend_power_angurvadall_stream",
            Mathf.RoundToInt(Step * 100f).ToString(CultureInfo.InvariantCulture),
            Most.ToString(CultureInfo.InvariantCulture));
    }
}
