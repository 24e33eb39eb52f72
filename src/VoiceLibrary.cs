using System;
using System.Reflection;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// The Opus codec that carries the voices, loaded from a resource inside CysaRa.dll itself.
///
/// Concentus travels as bytes and is passed to Assembly.Load here, and the resolver below answers for it and for
/// the facade assemblies it asks for.  The code that touches the codec is kept in methods of its own so that a
/// missing or broken codec only leaves voice chat silent.
/// </summary>
internal static class VoiceLibrary
{
    /// <summary>
    /// Must match the embedded resource name exactly, or the codec is reported missing.
    /// </summary>
    internal const string Resource = "CysaRa.Codec.Concentus.dll";
    private const string CodecName = "Concentus";

    private static bool _hooked;
    /// <summary>
    /// Decided once in Hook; before Hook it is false.
    /// </summary>
    private static bool _server;
    // One attempt at loading is enough, whatever the result, so a failure is logged only once.
    private static bool _failed;

    /// <summary>
    /// Whether <see cref="Ready"/> has been asked already, and what it answered — so the test of the codec is
    /// only ever paid once.
    /// </summary>
    private static bool _tested;
    /// <summary>
    /// Only meaningful once _tested is true.
    /// </summary>
    private static bool _works;

    /// <summary>The loaded copy of the codec.</summary>
    private static Assembly _codec;

    // netstandard as this process loaded it, found once.
    private static Assembly _standard;

    /// <summary>
    /// The facade assemblies the codec may ask for, which are answered with netstandard.  Compared exactly.
    /// </summary>
    private static readonly string[] Facades =
    {
        "System.Runtime", "System.Collections", "System.Runtime.Extensions", "System.Resources.ResourceManager",
    };

    /// <summary>
    /// Resolve can run on any thread, so loading is serialised to load the bytes only once.
    /// </summary>
    private static readonly object Lock = new();

    /// <summary>
    /// Registers the resolver the codec is reached through.  Runs once however many times it is called.
    ///
    /// A dedicated server gets the resolver but never loads the codec: it never speaks and never hears.
    /// </summary>
    internal static void Hook()
    {
        // Not locked; Hook is meant to be called from one thread.
        if (_hooked) return;
        _hooked = true;

        _server = Server();
        if (_server)
            Plugin.Log.LogInfo("Proximity voice runs on this dedicated server without its sound codec. The server only passes voices on and never plays or records sound.");

        // Must be in place before any type from the codec is touched, or the runtime cannot find
        // it.
        try { AppDomain.CurrentDomain.AssemblyResolve += Resolve; }
        catch (Exception e)
        {
            _failed = true;
            Plugin.Log.LogWarning($"Proximity voice could not set up its sound codec, so voice chat stays silent this session. The rest of CysaRa works. {e.Message}");
        }
    }

    /// <summary>
    /// True once the codec has been loaded and has encoded and decoded a test frame.  Asked once and remembered.
    /// </summary>
    internal static bool Ready()
    {
        // The answer is cached even when false; a codec that fails its test is never tried again.
        if (_tested) return _works;
        _tested = true;

        // A dedicated server never plays or records sound, so the codec is not tried there.
        if (_server) { _works = false; return false; }

        // Codec() comes first so Try only runs with the assembly loaded.
        _works = Codec() != null && Try();
        if (!_works)
            Plugin.Log.LogWarning("Proximity voice could not start its sound codec, so you cannot talk or hear voices this session. Everything else in CysaRa works.");
        return _works;
    }

    /// <summary>
    /// Kept out of line so the runtime does not resolve codec types while compiling the caller.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool Try()
    {
        // One encode and one decode before any voice reaches the wire.  NoInlining keeps the codec's types out of
        // this method, so a failure to load them lands in the catch.
        try { return Probe(); }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Proximity voice sound codec test failed: {e.GetType().Name} {e.Message}");
            return false;
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool Probe()
    {
        var encoder = new VoiceEncoder();
        var decoder = new VoiceDecoder();
        // 320 samples is one 20 ms frame at 16000.
        var samples = new short[320];
        for (int i = 0; i < samples.Length; i++)
            samples[i] = (short)(Math.Sin(i * 0.12) * 8000.0);

        var payload = new byte[200];
        int written = encoder.Encode(samples, payload, 0);
        if (written <= 0) return false;
        // Both a decode and a concealed frame must come back whole.
        return decoder.Decode(payload, 0, written, samples) == 320
            && decoder.Conceal(samples) == 320;
    }

    private static Assembly Resolve(object sender, ResolveEventArgs args)
    {
        string name;
        try { name = new AssemblyName(args.Name).Name; }
        catch (Exception) { return null; }

        // The server gets null, so nothing on it can pull in the codec.
        if (name == CodecName)
            return _server ? null : Codec();

        // Only the listed facades, and only when the codec's own assembly is the one asking: this handler sees
        // every assembly in the process.
        if (Array.IndexOf(Facades, name) < 0) return null;
        var asker = args.RequestingAssembly;
        // A null requester is let through since the runtime does not always say who asked.
        return _codec != null && (asker == null || asker == _codec) ? Standard() : null;
    }

    private static Assembly Codec()
    {
        lock (Lock)
        {
            // Null after any failure, without trying again.
            if (_codec != null || _failed || _server) return _codec;
            try
            {
                using var stream = typeof(VoiceLibrary).Assembly.GetManifestResourceStream(Resource);
                if (stream == null)
                {
                    // The resource is missing from this build, which is worth saying once rather than failing
                    // each time the voice is needed.
                    _failed = true;
                    Plugin.Log.LogWarning("Proximity voice found no sound codec inside CysaRa.dll, so voice chat stays silent this session.");
                    return null;
                }
                // Read in a loop because one Read may return fewer bytes than asked.
                var bytes = new byte[stream.Length];
                int at = 0;
                while (at < bytes.Length)
                {
                    int n = stream.Read(bytes, at, bytes.Length - at);
                    if (n <= 0) break;
                    at += n;
                }
                _codec = Assembly.Load(bytes);
                Plugin.Log.LogInfo($"Proximity voice loaded its Opus codec, {_codec.GetName().Name} {_codec.GetName().Version}.");
            }
            catch (Exception e)
            {
                _failed = true;
                Plugin.Log.LogWarning($"Proximity voice could not load its sound codec, so voice chat stays silent this session: {e.Message}");
            }
            return _codec;
        }
    }

    /// <summary>Whether this is a dedicated server: batch mode or no graphics device.</summary>
    private static bool Server()
    {
        // Any exception while asking counts as a client, so the codec is still tried.
        try { return Application.isBatchMode || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null; }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// netstandard as this process loaded it, found by walking the domain first and loaded by name otherwise.
    /// </summary>
    private static Assembly Standard()
    {
        // Not locked; two threads may both search, and either finds the same assembly.
        if (_standard != null) return _standard;
        foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            if (a.GetName().Name == "netstandard") { _standard = a; return _standard; }
        try { _standard = Assembly.Load("netstandard"); }
        catch (Exception e) { Plugin.Log.LogWarning($"Proximity voice could not find netstandard for its sound codec: {e.Message}"); }
        return _standard;
    }
}
