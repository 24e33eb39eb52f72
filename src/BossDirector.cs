using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Shares boss fight cues between clients, hands them to the cinema, and gives the pack's own
    /// bosses their domain and stage when they come into being.
    /// </summary>
    [HarmonyPatch]
    internal static class BossDirector
    {
        /// <summary>The routed call that carries boss fight cues.</summary>
        internal const string CueCall = "MP_BossCue";
        /// <summary>Bumped when a field is added, so two clients never act on odd numbers.</summary>
        internal const int CueVersion = 1;

        /// <summary>What a cue is about.</summary>
        internal const int CueIntro = 1, CueStage = 2, CueSuper = 3, CueVolley = 4, CueDeath = 5, CueMark = 6;

        /// <summary>The shortest warning a mark may carry.</summary>
        internal const float LandGrace = 0.2f;

        /// <summary>
        /// How near a strike may land to a player, as a share of its radius, and still count as a
        /// fair hit.
        /// </summary>
        internal const float FairReach = 0.9f;

        /// <summary>What the mark shows before a named move.</summary>
        internal const float MarkTime = 1.5f;

        /// <summary>How many marks one swing may draw, so a carpet of volleys stays readable.</summary>
        internal const int MostImpacts = 48;

        /// <summary>From how far away the first moment of a fight may be played to one player.</summary>
        internal const float IntroReach = 60f;

        /// <summary>Within how far of the end of a fight another player still watches it was won.</summary>
        internal const float ShowReach = 120f;

        /// <summary>
        /// Values shared across players; each switch below also needs the master switch on.
        /// </summary>
        internal static Synced<bool> Enabled,
            Intro, Music, Arena, SetPieces, Supers,
            Ambient, Deaths, SlowMotion;

        /// <summary>
        /// The raw dials; read them through the clamped properties below rather than directly.
        /// </summary>
        internal static Synced<float> ArenaHealing, ArenaSize, SuperDamage;

        /// <summary>
        /// Bosses whose opening has already been played, so it is not shown twice; emptied with
        /// each new game.
        /// </summary>
        internal static readonly HashSet<ZDOID> Introduced = new HashSet<ZDOID>();
        static bool _saidBadCue;

        /// <summary>
        /// Every switch reads false until its entry is set, so nothing plays before the settings
        /// are bound.
        /// </summary>
        internal static bool On => Enabled != null && Enabled.Value;
        internal static bool IntroOn => On && Intro != null && Intro.Value;
        internal static bool MusicOn => On && Music != null && Music.Value;
        internal static bool ArenaOn => On && Arena != null && Arena.Value;
        internal static bool SetPiecesOn => On && SetPieces != null && SetPieces.Value;
        internal static bool SupersOn => On && Supers != null && Supers.Value;
        internal static bool AmbientOn => On && Ambient != null && Ambient.Value;
        internal static bool DeathsOn => On && Deaths != null && Deaths.Value;
        /// <summary>
        /// Slow motion also yields to the local wish to skip scenes, which is not shared between
        /// players.
        /// </summary>
        internal static bool SlowOn => On && SlowMotion != null && SlowMotion.Value && !SkipScenes;

        /// <summary>When set, the cinema's slow motion is skipped.</summary>
        internal static ConfigEntry<bool> SkipScenesEntry;
        internal static bool SkipScenes => SkipScenesEntry != null && SkipScenesEntry.Value;

        /// <summary>The arena's healing share, clamped to between none and five percent.</summary>
        internal static float HealShare =>
            ArenaHealing != null ? Mathf.Clamp(ArenaHealing.Value, 0f, 5f) / 100f : 0.01f;

        /// <summary>The dial on a named move's harm beyond the table, neutral at 1.</summary>
        internal static float SuperScale =>
            SuperDamage != null ? Mathf.Clamp(SuperDamage.Value, 0.1f, 5f) : 1f;

        /// <summary>The dial on every ring, neutral at 1 and clamped either side of it.</summary>
        internal static float ArenaScale =>
            ArenaSize != null ? Mathf.Clamp(ArenaSize.Value, 1f, 3f) : 1f;

        /// <summary>
        /// Called when a game starts, so a boss id from an earlier session is not taken as already
        /// introduced.
        /// </summary>
        internal static void Reset()
        {
            Introduced.Clear();
        }

        /// <summary>Begin a cue package with what every cue carries alike.</summary>
        internal static ZPackage Begin(int kind, ZDOID boss, BossProfile profile, Vector3 at)
        {
            // The field order here is what Heard reads back; a new field is appended and
            // CueVersion raised.
            var pkg = new ZPackage();
            pkg.Write(CueVersion);
            pkg.Write(kind);
            pkg.Write(boss);
            pkg.Write(profile.Id);
            pkg.Write(at);
            return pkg;
        }

        /// <summary>
        /// Send a cue to everyone; where there is no routed call yet, it is heard here directly.
        /// </summary>
        internal static void Send(ZPackage pkg)
        {
            if (pkg == null) return;
            if (ZRoutedRpc.instance == null)
            {
                // The package was just written, so its read position sits at the end; rewind
                // before reading it back here.
                pkg.SetPos(0);
                Heard(0L, pkg);
                return;
            }
            // A target of 0 sends to everyone, the sender included, so the local player hears his
            // own cue through Heard too.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, CueCall, pkg);
        }

        /// <summary>Send a mark for where a move will land.</summary>
        internal static void Mark(Character boss, BossProfile profile, Vector3 at,
            float radius, float warn)
        {
            if (boss == null || profile == null) return;
            var pkg = Begin(CueMark, boss.GetZDOID(), profile, at);
            // Both values are clamped again on receipt, so an out-of-range sender cannot push a
            // mark past 0.5 to 40 across or 8 seconds of warning.
            pkg.Write(Mathf.Clamp(radius, 0.5f, 40f));
            pkg.Write(Mathf.Clamp(warn, LandGrace, 8f));
            Send(pkg);
        }

        /// <summary>Send a mark by prefab, for a call the cinema only sees by name.</summary>
        internal static void Mark(Character boss, string prefab, Vector3 at,
            float radius, float warn)
        {
            Mark(boss, BossProfiles.ForPrefab(prefab), at, radius, warn);
        }

        static void Heard(long sender, ZPackage pkg)
        {
            // Nothing here changes the fight, so a client without a screen has nothing to do.
            if (pkg == null || BossFx.NoScreen()) return;
            try
            {
                // A cue from another version is dropped before any field is read, since the layout
                // past the header may differ.
                if (pkg.ReadInt() != CueVersion) return;
                int kind = pkg.ReadInt();
                ZDOID boss = pkg.ReadZDOID();
                var profile = BossProfiles.Get(pkg.ReadString());
                Vector3 at = pkg.ReadVector3();
                if (profile == null || !profile.Live()) return;

                // Marks show even when the fight switches are off, since they warn of real harm.
                if (kind == CueMark)
                {
                    float radius = Mathf.Clamp(pkg.ReadSingle(), 0.5f, 40f);
                    float warn = Mathf.Clamp(pkg.ReadSingle(), LandGrace, 8f);
                    var shown = BossCinema.Instance;
                    if (shown != null) shown.Mark(profile, at, radius, warn);
                    return;
                }

                if (!On) return;
                var c = BossCinema.Instance;
                if (c == null) return;

                switch (kind)
                {
                    case CueIntro:
                        if (IntroOn) c.Intro(profile, boss, at);
                        break;
                    case CueStage:
                        // Only stages two and three have a scene; any other number is pulled into
                        // that range.
                        if (SetPiecesOn) c.Stage(profile, boss, at, Mathf.Clamp(pkg.ReadInt(), 2, 3));
                        break;
                    case CueSuper:
                    case CueVolley:
                        {
                            // The wave count is read before the switch test, so the package is
                            // left at the strike data for Strikes to read.
                            int wave = Mathf.Clamp(pkg.ReadInt(), 1, 3);
                            bool super = kind == CueSuper;
                            // A named move follows the supers switch, a plain volley the set
                            // pieces switch.
                            if (super ? SupersOn : SetPiecesOn) c.Strikes(profile, boss, at, wave, super, pkg);
                        }
                        break;
                    case CueDeath:
                        if (DeathsOn) c.Death(profile, boss, at);
                        break;
                }
            }
            catch (Exception e)
            {
                // Warn only once per run; a bad sender could otherwise flood the log with every
                // cue.
                if (!_saidBadCue)
                {
                    _saidBadCue = true;
                    Plugin.Log.LogWarning(
                        "A boss fight cue could not be read, so that part of the show is skipped. " +
                        "The fight itself is unaffected. " + e.Message);
                }
            }
        }

        /// <summary>Register the cue once the session exists, so the first fight isn't lost waiting for a handler.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Game), "Start")]
        static void RegisterCue()
        {
            // Clears the fights of the last game even when no routed call exists yet.
            Reset();
            if (ZRoutedRpc.instance == null) return;
            try
            {
                // Without this, Send still reaches the routed call but no one here acts on it.
                ZRoutedRpc.instance.Register<ZPackage>(CueCall, Heard);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Boss fight cues could not be shared with other players this session: " +
                   e.Message);
            }
        }

        /// <summary>
        /// Give one of the pack's own bosses, found by its "MP_" prefab name and its profile, its
        /// domain and its stage as it comes into being.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "Awake")]
        static void Attach(Character __instance)
        {
            // The name test is cheap and runs first, because every character that wakes passes
            // through here.
            if (__instance == null || __instance.IsPlayer()) return;
            string name = __instance.gameObject.name;
            if (name == null || !name.StartsWith("MP_", StringComparison.Ordinal)) return;
            // The prefab name drops the clone suffix, so it matches the profile's key where the
            // object name would not.
            var profile = BossProfiles.ForPrefab(Utils.GetPrefabName(__instance.gameObject));
            if (profile == null) return;
            // Each part is only added when missing, so a second wake never doubles the domain or
            // the stage.
            if (__instance.GetComponent<BossDomain>() == null)
                __instance.gameObject.AddComponent<BossDomain>().Profile = profile;
            if (__instance.GetComponent<BossStage>() != null) return;
            var stage = __instance.gameObject.AddComponent<BossStage>();
            stage.Profile = profile;
        }

        /// <summary>While guarded, a boss whose stage is invulnerable takes no damage.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        static bool Guard(Character __instance)
        {
            // Outside a guarded span this costs one comparison and lets all damage through.
            if (BossStage.Guarded <= 0 || __instance == null) return true;
            var stage = __instance.GetComponent<BossStage>();
            // Returning false skips the game's damage handling altogether.
            return stage == null || !stage.Invulnerable;
        }

        /// <summary>Tell his stage that he died.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "OnDeath")]
        static void Fell(Character __instance)
        {
            if (__instance == null || __instance.IsPlayer()) return;
            var stage = __instance.GetComponent<BossStage>();
            if (stage != null) stage.Died();
        }

        /// <summary>The camera is taken after the game has moved it, so the shot is the last word.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
        [HarmonyPriority(Priority.Last)]
        static void Shot(GameCamera __instance)
        {
            // Runs with the lowest priority, so other postfixes on the camera run first and the
            // shot is not moved afterward.
            BossCinema.Shot(__instance);
        }
    }
}
