/*
 * Plays the remote voices through a chosen Windows wave output using winmm. Open matches the name
 * against Devices, opens a 48 kHz sixteen-bit stereo handle and hands it to a background thread
 * running Loop. Loop keeps four twenty-millisecond blocks queued and refills each one the device
 * marks done by calling Mix, which sums the feeds last set by Use, pans them and soft-limits the
 * result. Close clears _running and waits for the thread, whose finally resets, unprepares, frees
 * and closes everything. Errors on the thread are left in _failure for TakeFailure, while an
 * exception while listing or opening calls Broke, after which Supported stays false.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine;
using ThreadPriority = System.Threading.ThreadPriority;

namespace CysaRa.Content
{
    /// <summary>
    /// Playback straight to a chosen Windows sound output, mixing every voice in range, so the
    /// other players can be put on the headset that is being used, whether or not Valheim
    /// happens to be using the same one.
    /// </summary>
    internal static class VoiceOut
    {
        // Remote streams arrive at sixteen kilohertz and are upsampled to this mix rate.
        internal const int Rate = 48000;
        /// <summary>
        /// Interleaved left and right, so each block holds BlockFrames times two shorts.
        /// </summary>
        private const int Channels = 2;
        /// <summary>
        /// 960 frames at 48000 a second is 20 ms, and 960 × 2 channels × 2 bytes makes each block
        /// 3840 bytes.
        /// </summary>
        private const int BlockFrames = 960;        // twenty milliseconds
        /// <summary>
        /// Four blocks of 20 ms each keep up to 80 ms of sound queued ahead of the device.
        /// </summary>
        private const int Blocks = 4;               // eighty milliseconds held by the device
        private const int DoneFlag = 1;             // WHDR_DONE

        // 16000 / 48000: how far one output sample moves through a remote stream.
        private static readonly double Step = 16000.0 / Rate;

        /// <summary>
        /// Passed by reference to waveOutOpen, so the field order must stay as it is.
        /// </summary>
        private struct WaveFormat
        {
            public ushort Tag;
            public ushort Channels;
            public uint Rate;
            public uint BytesPerSecond;
            public ushort BlockAlign;
            public ushort Bits;
            public ushort Extra;
        }

        /// <summary>
        /// Copied into unmanaged memory with StructureToPtr and read back only through the offset
        /// of Flags, which Loop looks up by that field name.
        /// </summary>
        private struct WaveHeader
        {
            public IntPtr Data;
            public uint Length;
            public uint Recorded;
            public IntPtr User;
            public uint Flags;
            public uint Loops;
            public IntPtr Next;
            public IntPtr Spare;
        }

        /// <summary>
        /// Unicode so Name is marshalled as 32 wide characters; its size from Marshal.SizeOf is
        /// what waveOutGetDevCaps is told.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct OutCaps
        {
            public ushort Maker;
            public ushort Product;
            public uint Driver;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string Name;
            public uint Formats;
            public ushort Channels;
            public ushort Spare;
            public uint Support;
        }

        /// <summary>
        /// Every winmm call here returns zero on success and an error code otherwise, which Open
        /// and Loop put into their messages.
        /// </summary>
        [DllImport("winmm.dll")]
        private static extern uint waveOutGetNumDevs();

        [DllImport("winmm.dll", EntryPoint = "waveOutGetDevCapsW", CharSet = CharSet.Unicode)]
        private static extern uint waveOutGetDevCaps(UIntPtr device, out OutCaps caps, uint size);

        [DllImport("winmm.dll")]
        private static extern uint waveOutOpen(out IntPtr handle, uint device, ref WaveFormat format,
            IntPtr callback, IntPtr instance, uint flags);

        [DllImport("winmm.dll")]
        private static extern uint waveOutPrepareHeader(IntPtr handle, IntPtr header, uint size);

        [DllImport("winmm.dll")]
        private static extern uint waveOutUnprepareHeader(IntPtr handle, IntPtr header, uint size);

        [DllImport("winmm.dll")]
        private static extern uint waveOutWrite(IntPtr handle, IntPtr header, uint size);

        [DllImport("winmm.dll")]
        private static extern uint waveOutReset(IntPtr handle);

        [DllImport("winmm.dll")]
        private static extern uint waveOutClose(IntPtr handle);

        /// <summary>
        /// _running and _failure are volatile because the output thread writes them while the game
        /// thread reads them.
        /// </summary>
        private static Thread _thread;
        private static volatile bool _running;
        private static volatile string _failure;
        private static string _open;
        private static bool _broken;

        internal static bool Supported
        {
            get
            {
                // Once Broke has run, this stays false, and every later Devices or Open call
                // returns early.
                if (_broken) return false;
                try
                {
                    return !Application.isBatchMode
                        && (Application.platform == RuntimePlatform.WindowsPlayer
                            || Application.platform == RuntimePlatform.WindowsEditor);
                }
                catch (Exception) { return false; }
            }
        }

        /// <summary>The output device currently playing, or null.</summary>
        internal static string Current { get { return _running ? _open : null; } }

        internal static string[] Devices()
        {
            var list = new List<string>();
            if (!Supported) return list.ToArray();
            try
            {
                // At most 64 devices are asked about.
                uint count = Math.Min(64, waveOutGetNumDevs());
                uint size = (uint)Marshal.SizeOf(typeof(OutCaps));
                for (uint i = 0; i < count; i++)
                {
                    OutCaps caps;
                    // A device whose capabilities cannot be read, or whose name is empty, is left
                    // out.
                    if (waveOutGetDevCaps(new UIntPtr(i), out caps, size) != 0) continue;
                    if (!string.IsNullOrEmpty(caps.Name)) list.Add(caps.Name.Trim());
                }
            }
            catch (Exception ex) { Broke(ex); }
            return list.ToArray();
        }

        /// <summary>Which voices the next block is mixed from; read once per block.</summary>
        internal static void Use(VoiceFeed[] feeds)
        {
            // Null becomes an empty array, so Mix can loop over the feeds without checking.
            _feeds = feeds ?? new VoiceFeed[0];
        }

        /// <summary>Anything that went wrong since it was last asked, for <see cref="ProximityVoice"/> to fall back over.</summary>
        internal static string TakeFailure()
        {
            // Reading clears it, so each failure is reported once.
            string why = _failure;
            _failure = null;
            return why;
        }

        /// <summary>
        /// Starts playing on the named device, or reports why it could not. Switching devices
        /// closes the old output first.
        /// </summary>
        internal static bool Open(string name, out string why)
        {
            why = null;
            // Asking for the device already playing changes nothing; the comparison is exact, so a
            // name differing only in case closes and reopens.
            if (_running && string.Equals(_open, name, StringComparison.Ordinal)) return true;
            // Closing comes before the support check, so even a failed call stops the old output.
            Close();
            if (!Supported)
            {
                why = "this system has no Windows sound outputs to pick from";
                return false;
            }

            // Match tries the exact name first, then ignores case and outer white space; the list
            // index is used as the winmm device number.
            int index = VoiceMath.Match(Devices(), name);
            if (index < 0)
            {
                why = "missing";
                return false;
            }

            try
            {
                // PCM at 48 kHz stereo: BlockAlign 4 is 2 channels × 2 bytes and 192000 is 48000 ×
                // 4.
                var format = new WaveFormat
                {
                    Tag = 1, Channels = 2, Rate = 48000, Bits = 16, BlockAlign = 4, BytesPerSecond = 192000, Extra = 0
                };
                IntPtr handle;
                // No callback is given, so Loop finds finished blocks by polling their done flag.
                uint code = waveOutOpen(out handle, (uint)index, ref format, IntPtr.Zero, IntPtr.Zero, 0);
                if (code != 0 || handle == IntPtr.Zero)
                {
                    why = "Windows refused to open it, code " + code;
                    return false;
                }

                // Set before the thread starts, so Current reports the name as soon as _running is
                // true.
                _open = name;
                _failure = null;
                _running = true;
                // A background thread does not keep the game alive, and the raised priority helps
                // it refill blocks before the device runs dry.
                _thread = new Thread(Loop)
                {
                    IsBackground = true,
                    Name = "CysaRa voice output",
                    Priority = ThreadPriority.AboveNormal
                };
                // Only the thread closes the handle after this point.
                _thread.Start(handle);
                return true;
            }
            catch (Exception ex)
            {
                Broke(ex);
                why = ex.GetType().Name + " " + ex.Message;
                _running = false;
                return false;
            }
        }

        /// <summary>
        /// Stops playing and releases the device, waiting briefly for the output thread to finish.
        /// </summary>
        internal static void Close()
        {
            // Clearing _running stops Loop; if the thread takes longer than 500 ms, Close returns
            // anyway and the thread still cleans up by itself.
            _running = false;
            Thread thread = _thread;
            _thread = null;
            _open = null;
            if (thread == null) return;
            try { thread.Join(500); } catch (Exception) { }
        }

        private static void Broke(Exception ex)
        {
            // The warning is logged once.
            if (_broken) return;
            _broken = true;
            Plugin.Log.LogWarning("Proximity voice cannot reach the Windows sound outputs on this PC, " +
                "so voices play through the game sound: " + ex.GetType().Name + " " + ex.Message);
        }

        private static void Loop(object state)
        {
            IntPtr handle = (IntPtr)state;
            uint header = (uint)Marshal.SizeOf(typeof(WaveHeader));
            // Byte offset of Flags inside the header, read with ReadInt32 to see whether the
            // device has finished a block.
            int flags = Marshal.OffsetOf(typeof(WaveHeader), "Flags").ToInt32();
            int bytes = BlockFrames * Channels * sizeof(short);

            IntPtr[] head = new IntPtr[Blocks];
            IntPtr[] data = new IntPtr[Blocks];
            bool[] made = new bool[Blocks];
            bool[] sent = new bool[Blocks];
            float[] voices = new float[BlockFrames];
            float[] onLeft = new float[BlockFrames];
            float[] onRight = new float[BlockFrames];
            short[] pcm = new short[BlockFrames * Channels];

            try
            {
                // Each block starts as silence, since pcm is still all zeros, and made records
                // which headers need unpreparing; returning early still runs the finally.
                for (int i = 0; i < Blocks; i++)
                {
                    data[i] = Marshal.AllocHGlobal(bytes);
                    Marshal.Copy(pcm, 0, data[i], pcm.Length);
                    head[i] = Marshal.AllocHGlobal((int)header);
                    Marshal.StructureToPtr(new WaveHeader { Data = data[i], Length = (uint)bytes }, head[i], false);
                    uint why = waveOutPrepareHeader(handle, head[i], header);
                    if (why != 0) { _failure = "Windows could not get the sound output ready, code " + why; return; }
                    made[i] = true;
                }

                while (_running)
                {
                    bool wrote = false;
                    for (int i = 0; i < Blocks && _running; i++)
                    {
                        // A block still queued and not yet done is skipped; blocks never sent are
                        // written straight away, so the first pass queues all four.
                        if (sent[i] && (Marshal.ReadInt32(head[i], flags) & DoneFlag) == 0) continue;
                        Mix(voices, onLeft, onRight, pcm);
                        Marshal.Copy(pcm, 0, data[i], pcm.Length);
                        uint why = waveOutWrite(handle, head[i], header);
                        // Any write failure ends the loop and leaves its code for TakeFailure.
                        if (why != 0) { _failure = "Windows stopped taking sound for it, code " + why; _running = false; break; }
                        sent[i] = true;
                        wrote = true;
                    }

                    // Nothing to refill: a 4 ms pause is well under one 20 ms block.
                    if (!wrote) Thread.Sleep(4);
                }
            }
            catch (Exception ex)
            {
                _failure = ex.GetType().Name + " " + ex.Message;
                _running = false;
            }
            finally
            {
                // Resetting first hands back every queued block, so they can be unprepared before
                // their memory is freed.
                try { waveOutReset(handle); } catch (Exception) { }
                for (int i = 0; i < Blocks; i++)
                {
                    try { if (made[i]) waveOutUnprepareHeader(handle, head[i], header); } catch (Exception) { }
                    if (head[i] != IntPtr.Zero) Marshal.FreeHGlobal(head[i]);
                    if (data[i] != IntPtr.Zero) Marshal.FreeHGlobal(data[i]);
                }

                try { waveOutClose(handle); } catch (Exception) { }
            }
        }

        private static void Mix(float[] mono, float[] left, float[] right, short[] pcm)
        {
            // Both sides are summed from zero for every block.
            Array.Clear(left, 0, left.Length);
            Array.Clear(right, 0, right.Length);
            foreach (VoiceFeed feed in _feeds)
            {
                // A feed that returns false adds nothing to this block; Step of one third is
                // passed as the advance per output frame.
                if (feed != null && feed.Pull(mono, BlockFrames, Step))
                {
                    // The ear gains are read once per block and applied to every frame of it.
                    float l = feed.Left;
                    float r = feed.Right;
                    for (int f = 0; f < BlockFrames; f++)
                    {
                        left[f] += mono[f] * l;
                        right[f] += mono[f] * r;
                    }
                }
            }

            for (int f = 0; f < BlockFrames; f++)
            {
                // Several voices can add past one, so each side is soft-limited before scaling: a
                // sum of 1.2 becomes 0.7 + 0.3 × tanh(1.667), about 0.979, then about 32090.
                pcm[f * 2] = VoiceMath.ToShort(VoiceMath.SoftLimit(left[f]));
                pcm[f * 2 + 1] = VoiceMath.ToShort(VoiceMath.SoftLimit(right[f]));
            }
        }

        /// <summary>
        /// Use replaces this reference from the game thread while Mix reads it on the output
        /// thread; the foreach reads it once, so one block always mixes one whole array.
        /// </summary>
        private static volatile VoiceFeed[] _feeds = new VoiceFeed[0];
    }
}
