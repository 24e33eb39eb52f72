/*
 * Adds two looping entries, one for the fight and one for the frenzy, to the game's MusicMan list,
 * with clips loaded from the Mosskin bundle, and starts them by name when Fight or Frenzy is
 * called. Placing is lazy: the first Play after MusicMan exists looks in the bundle once, and
 * Forget clears that state for the next night. _playing remembers the last name started so
 * repeated calls do not restart it, and Quiet clears it.
 */
using System;
using UnityEngine;

namespace CysaRa.Content
{
    // Mosskin's own music, for when the game is given it.
    internal static class MosskinMusic
    {
        /// <summary>
        /// Opened again through Bundles.Open on each Clip call, once per clip name.
        /// </summary>
        const string BundleName = "cysara_mosskin.bundle";

        // Two names, one for each turn: MusicMan finds its music by name.
        // The names have nothing to do with the files.
        const string FightClip = "mosskin_fight";
        const string FrenzyClip = "mosskin_frenzy";
        internal const string FightName = "MP_Mosskin_Fight";
        internal const string FrenzyName = "MP_Mosskin_Frenzy";

        /// <summary>
        /// Left null, the music counts as off.
        /// </summary>
        internal static Synced<bool> Enabled;

        /// <summary>
        /// Set once at least one entry is in the music list.
        /// </summary>
        static bool _placed;
        /// <summary>
        /// Set once a look has been made, whether or not it found anything.
        /// </summary>
        static bool _looked;
        /// <summary>
        /// The name last started; an empty string means nothing is playing.
        /// </summary>
        static string _playing = "";

        internal static bool On
        {
            get
            {
                // Needs Mosskin himself on, plus this switch set and not null.
                return Mosskin.On && Enabled != null && Enabled.Value;
            }
        }

        // A new night: he may be made again, so the place is to be looked
        // for again too.
        internal static void Forget()
        {
            _placed = false;
            _looked = false;
            _playing = "";
        }

        // Once, and only once, and not at all if there is no MusicMan yet.
        static bool Place()
        {
            if (_placed)
            {
                return true;
            }

            // Checked before _looked, so a call made before MusicMan exists does not use up the
            // single look.
            if (MusicMan.instance == null || MusicMan.instance.m_music == null)
            {
                return false;
            }

            // A look that placed nothing is not repeated until Forget.
            if (_looked)
            {
                return false;
            }

            _looked = true;

            AudioClip fight = Clip(FightClip);
            AudioClip frenzy = Clip(FrenzyClip);
            // One clip missing is enough to go on: Add skips the null one, so a build with only
            // the fight clip places 1.
            if (fight == null && frenzy == null)
            {
                Plugin.Log.LogWarning("Mosskin has no music in this build, so his fight uses whatever the game would play. Everything else is unaffected.");
                return false;
            }

            int placed = 0;
            if (Add(FightName, fight)) { placed++; }
            if (Add(FrenzyName, frenzy)) { placed++; }

            _placed = placed > 0;
            if (_placed)
            {
                Plugin.Log.LogInfo("Mosskin brought " + placed + " piece(s) of his own music.");
            }
            return _placed;
        }

        static AudioClip Clip(string name)
        {
            AssetBundle bundle = Bundles.Open(BundleName);
            if (bundle == null)
            {
                return null;
            }

            AudioClip clip = bundle.LoadAsset<AudioClip>(name);
            if (clip == null)
            {
                Plugin.Detail("Mosskin: the bundle holds no sound called " + name + ".");
            }
            return clip;
        }

        // Same name seen twice does nothing the second time.
        static bool Add(string name, AudioClip clip)
        {
            if (clip == null)
            {
                return false;
            }

            var list = MusicMan.instance.m_music;
            // A name already in the list counts as placed without adding a second entry, as when
            // the list still holds it after Forget.
            foreach (var existing in list)
            {
                if (existing != null && existing.m_name == name)
                {
                    return true;
                }
            }

            var added = new MusicMan.NamedMusic();
            added.m_name = name;
            added.m_clips = new AudioClip[] { clip };
            added.m_loop = true;
            added.m_resume = false;
            added.m_volume = 1f;
            added.m_fadeInTime = 2f;
            added.m_alwaysFadeout = true;
            added.m_ambientMusic = false;
            added.m_enabled = true;
            list.Add(added);
            return true;
        }

        internal static void Fight()
        {
            Play(FightName);
        }

        internal static void Frenzy()
        {
            Play(FrenzyName);
        }

        static void Play(string name)
        {
            // On is checked first, so nothing is added to MusicMan while the music is off.
            if (!On || string.IsNullOrEmpty(name))
            {
                return;
            }

            if (!Place())
            {
                return;
            }

            // Fight then Frenzy switches tracks; Frenzy twice in a row leaves the first one
            // running.
            if (_playing == name)
            {
                return;
            }

            try
            {
                MusicMan.instance.TriggerMusic(name);
                // Set only when TriggerMusic returns without throwing, so a failed start is tried
                // again on the next call.
                _playing = name;
                Plugin.Detail("Mosskin music: " + name + " is playing.");
            }
            catch (Exception e)
            {
                Plugin.Detail("Mosskin music could not start " + name + ": " + e.Message);
            }
        }

        // Lets the next Play start the music again.
        internal static void Quiet()
        {
            _playing = "";
        }
    }
}
