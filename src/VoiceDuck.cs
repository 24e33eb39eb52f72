using System;
using UnityEngine;
using UnityEngine.Audio;

namespace CysaRa.Content;

/// <summary>
/// Lowers the rest of the game while someone is talking to you, so you can hear them.
///
/// When a voice starts, the game's sound effects and music come down, and when it stops, they come back up,
/// slowly, so the world does not snap.
///
/// Everything taken is given back once the voice has stopped, or when this is released.
/// </summary>
internal static class VoiceDuck
{
    /// <summary>The AudioMixer exposed parameter the game's SFX bus answers to, in dB.</summary>
    private const string SfxParam = "SfxVol";

    /// <summary>How fast the game is lowered once someone starts talking, per second.</summary>
    private const float Down = 4f;

    /// <summary>How fast the game comes back up once the voice has stopped, per second.  Slower than going down,
    /// so the world does not jump.</summary>
    private const float Up = 1.2f;

    // Whether the game is currently being held down, so it can be put back, and the values it was at before.
    private static bool _holding;
    /// <summary>
    /// Levels as they were before ducking: the mixer value in dB and the music volume as a factor.
    /// </summary>
    private static float _sfxBase;
    private static float _musicBase;
    /// <summary>
    /// Once set, ducking stays off until the game restarts; nothing here clears it.
    /// </summary>
    private static bool _failed;
    /// <summary>
    /// Fraction of the game level kept, 1 meaning untouched.
    /// </summary>
    private static float _keep = 1f;
    /// <summary>
    /// NaN means nothing has been written yet, so there is nothing to give back.
    /// </summary>
    private static float _sfxSet = float.NaN;
    private static float _musicSet = float.NaN;

    /// <summary>Whether the game's sound is currently being held down because someone is talking.</summary>
    internal static bool Holding => _holding;

    /// <summary>
    /// The power of the game's SFX bus as it stands without the duck: the remembered level while the game is held
    /// down, otherwise what the game reports.
    /// </summary>
    internal static float SfxPower()
    {
        try
        {
            if (_holding && !float.IsNaN(_sfxSet))
                return _sfxBase > -80f ? Mathf.Pow(10f, _sfxBase / 10f) : 0f;
            // Any failure reports full power rather than silence.
            return AudioMan.GetSFXVolume();
        }
        catch (Exception) { return 1f; }
    }

    /// <summary>Holds the game down while someone is talking, and puts it back when they stop.</summary>
    internal static void Tick(bool talking, float amount)
    {
        if (_failed) return;

        // The position the game should be at: down while someone talks, back up when they stop.  It
        // moves there quickly and comes back slowly, so the world does not snap when a sentence ends.
        float target = talking ? 1f - VoiceMath.ClampDucking(amount) : 1f;
        float delta = Mathf.Max(0f, Time.unscaledDeltaTime);
        // Down 4 per second means full ducking to 0 takes 0.25 s; Up 1.2 means coming back takes
        // about 0.83 s.
        _keep = Mathf.MoveTowards(_keep, target, (target < _keep ? Down : Up) * delta);

        // Fully back and not talking: hand the levels back instead of writing 0 dB of change each
        // frame.
        if (_keep >= 0.999f && target >= 0.999f)
        {
            Release();
            return;
        }

        try { Apply(); }
        catch (Exception e)
        {
            _failed = true;
            Release();
            Plugin.Log.LogWarning($"Proximity voice could not lower the game sound while someone talks, so Voice ducking stays off this session: {e.Message}");
        }
    }

    private static AudioMixer Mixer()
    {
        var man = AudioMan.instance;
        return man != null ? man.m_masterMixer : null;
    }

    /// <summary>Lowers the game's SFX bus and its music by the current amount, remembering what they were if that has not been remembered already.</summary>
    private static void Apply()
    {
        AudioMixer mixer = Mixer();
        // No mixer or no such parameter: nothing is changed and _holding stays as it was.
        if (mixer == null || !mixer.GetFloat(SfxParam, out float sfx)) return;

        // A value that is neither what was set last nor an unset one is taken as the game's doing and kept as the base.
        if (!_holding || float.IsNaN(_sfxSet) || Mathf.Abs(sfx - _sfxSet) > 0.05f) _sfxBase = sfx;
        // A keep of 0.5 gives about -6 dB; the 0.0001 floor keeps Log10 finite, bottoming at -80
        // dB.
        float turn = 20f * Mathf.Log10(Mathf.Max(0.0001f, _keep));

        // A bus that is already silent is left where it is.
        float set = _sfxBase <= -79.9f ? _sfxBase : Mathf.Max(-80f, _sfxBase + turn);
        mixer.SetFloat(SfxParam, set);
        _sfxSet = set;

        // The music is held down by the same amount, from where the game had it.
        float music = MusicMan.m_masterMusicVolume;
        // The same check as for SFX, with a tighter tolerance because the volume is a 0 to 1
        // factor.
        if (!_holding || float.IsNaN(_musicSet) || Mathf.Abs(music - _musicSet) > 0.0005f) _musicBase = music;
        float lower = _musicBase * _keep;
        MusicMan.m_masterMusicVolume = lower;
        _musicSet = lower;

        // Set last, so a throw above leaves _holding false and Release has nothing to restore.
        _holding = true;
    }

    /// <summary>
    /// Gives the game back whatever was held of it, and forgets it was being held.
    ///
    /// Only what was recorded as taken is given back, and only where nothing else has written the mix since — if
    /// something has, it has its own use for the value rather than this one.
    /// </summary>
    internal static void Release()
    {
        _keep = 1f;
        // _keep is reset even when not holding, so the next duck starts from the top.
        if (!_holding) return;
        _holding = false;

        try
        {
            AudioMixer mixer = Mixer();
            // Put back only while each still sits at what was set last.
            if (mixer != null && !float.IsNaN(_sfxSet) && mixer.GetFloat(SfxParam, out float sfx) && Mathf.Abs(sfx - _sfxSet) <= 0.05f)
                mixer.SetFloat(SfxParam, _sfxBase);
            if (!float.IsNaN(_musicSet) && Mathf.Abs(MusicMan.m_masterMusicVolume - _musicSet) <= 0.0005f)
                MusicMan.m_masterMusicVolume = _musicBase;
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Proximity voice could not bring the game sound back up after Voice ducking: {e.Message}"); }

        // Cleared even when a value was not put back, so a stale one cannot pass the check later.
        _sfxSet = float.NaN;
        _musicSet = float.NaN;
    }
}
