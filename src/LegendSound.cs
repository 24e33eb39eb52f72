using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The legendaries' sounds: a share of its own level for every sound they
    /// make, and a <b>Play quieter</b> switch that pulls the sharp clips down
    /// further by <see cref="SoftVolume"/> and pitches them to
    /// <see cref="SoftPitch"/>.
    ///
    /// At full volume with the switch off nothing is read and no sound is
    /// touched; a change applies to new sounds, never to one already playing.
    /// </summary>
    [HarmonyPatch]
    internal static class LegendSound
    {
        // Between 0 and 1 of each sound's own level.
        internal static ConfigEntry<float> Volume;

        // The Play quieter switch.
        internal static ConfigEntry<bool> Soften;

        // how much of a sharp clip's full share it keeps when the switch is on
        internal const float SoftVolume = 0.35f;

        // What a sharp clip is pitched to when the switch is on.
        internal const float SoftPitch = 0.75f;

        /// <summary>
        /// The prefix every legendary's prefab name starts with.
        /// </summary>
        private const string Ours = "MP_Legend_";

        // What makes a clip sharp: a name that starts with one of these.
        internal static readonly string[] Sharp =
        {
            "Smash_IceCrystalShatter", "Enemy_FrozenKing_SpikeRain_",
            "Weapons_Arrow_Hit_M", "Hit_Metal_HighPitch",
            "UI_TreasureStack_Break", "UI_TreasurePile_Place",
            "Obliterator_Electricity_Start", "EnergyRifle_ElecHumLoop",
            "Enemy_Dverger_Ice_",
            "Enemy_FrozenKing_AttackMelee_Single_ChainBack",
            "Enemy_FrozenKing_FrozenSparks_Whip",
            "Enemy_Seeker_Attack_VO", "FrostMagic_", "Magic_AiryHit",
            "Magic_KeyExplode", "Ui_Forge_Idle", "Weapons_IceStaff_Impact",
            "magic_spell_electro", "Player_Block_Metal",
            "LizardMan_AttackHiss", "Zombie04_Claw_Swipe",
            "Weapons_ArbalestCrossbow_Reload_Start",
            "DarkMagic_CastSpell_Decay", "EvilGhost_Death",
        };

        /// <summary>
        /// Reused by every Tune call so gathering sounds allocates no new list; cleared after each
        /// use.
        /// </summary>
        private static readonly System.Collections.Generic.List<ZSFX> Found =
            new System.Collections.Generic.List<ZSFX>(8);
        /// <summary>
        /// Clip to whether it is sharp; cleared once it grows past 1024 so it cannot grow without
        /// end.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<AudioClip, bool> Known =
            new System.Collections.Generic.Dictionary<AudioClip, bool>();

        // what <see cref="Volume"/> reads now, loudest by default
        internal static float Loudness => Volume != null ? Mathf.Clamp01(Volume.Value) : 1f;
        /// <summary>
        /// Off when the setting is not bound.
        /// </summary>
        internal static bool Softer => Soften != null && Soften.Value;

        // the vanilla path: at full volume with the switch off, no clip is
        // read and no sound is touched
        internal static bool Plain => Loudness >= 0.999f && !Softer;

        /// <summary>
        /// Whether a clip's name starts with one of <see cref="Sharp"/>'s prefixes.
        /// </summary>
        internal static bool IsSharp(string clip)
        {
            if (string.IsNullOrEmpty(clip)) { return false; }
            for (int i = 0; i < Sharp.Length; i++)
                if (clip.StartsWith(Sharp[i], System.StringComparison.Ordinal)) { return true; }
            return false;
        }

        // a sound is sharp when any of its clips is; each clip's answer is
        // remembered
        private static bool IsSharp(ZSFX sound)
        {
            AudioClip[] clips = sound.m_audioClips;
            if (clips == null) { return false; }
            for (int i = 0; i < clips.Length; i++)
            {
                AudioClip clip = clips[i];
                if (clip == null) { continue; }
                bool known;
                if (!Known.TryGetValue(clip, out known))
                {
                    known = IsSharp(clip.name);
                    if (Known.Count > 1024) { Known.Clear(); } // a fresh world's clips
                    Known[clip] = known;
                }
                if (known) { return true; }
            }
            return false;
        }

        /// <summary>
        /// The share of its own level to play a sound at, and the pitch to
        /// play it at.
        /// </summary>
        internal static float Share(bool sharp, out float pitch)
        {
            pitch = 1f;
            float share = Loudness;
            // For example, at Volume 0.8 a sharp clip with the switch on plays at 0.8 × 0.35 =
            // 0.28 and pitch 0.75; a clip that is not sharp stays at 0.8 and pitch 1.
            if (sharp && Softer) { share *= SoftVolume; pitch = SoftPitch; }
            return share;
        }

        internal static void Apply(ZSFX sound)
        {
            if (sound == null) { return; }
            float pitch;
            float share = Share(IsSharp(sound), out pitch);
            sound.SetVolumeModifier(share);
            sound.SetPitchModifier(pitch);
        }

        /// <summary>
        /// Applies the shares to every sound under an object, inactive ones too.
        /// </summary>
        internal static void Tune(GameObject made)
        {
            if (made == null || Plain) { return; }
            // Passing true takes sounds on inactive children too, so they are tuned before they
            // are ever switched on.
            made.GetComponentsInChildren(true, Found);
            for (int i = 0; i < Found.Count; i++) { Apply(Found[i]); }
            Found.Clear();
        }
        internal static void Tune(GameObject[] made)
        {
            if (made == null || Plain) { return; }
            for (int i = 0; i < made.Length; i++) { Tune(made[i]); }
        }

        /// <summary>
        /// The share a ring plays at: nothing while the switch is on.
        /// </summary>
        internal static float RingShare() => Softer ? 0f : Loudness;

        /// <summary>
        /// Whether the player behind <paramref name="sender"/> holds a
        /// legendary: the local player by their own items, any other by the
        /// items their record shows in their hands.
        /// </summary>
        internal static bool FromLegend(long sender)
        {
            if (Plain || ZNetScene.instance == null) { return false; }
            foreach (Player player in Player.GetAllPlayers())
            {
                // A player's UserID is the session that owns them, so it matches the sender of a
                // routed message.
                if (player == null || player.GetZDOID().UserID != sender) { continue; }
                if (player == Player.m_localPlayer)
                    return SupporterLegendaries.Is(player.GetCurrentWeapon())
                        || SupporterLegendaries.Is(player.LeftItem)
                        || SupporterLegendaries.Is(GameAccess.RightItem(player));
                ZNetView remote = player.GetComponent<ZNetView>();
                ZDO zdo = remote != null && remote.IsValid() ? remote.GetZDO() : null;
                // Another machine's hands are known only from the prefab hashes its record shows;
                // 0 means nothing is held.
                return zdo != null && (Held(zdo.GetInt(ZDOVars.s_rightItem, 0))
                    || Held(zdo.GetInt(ZDOVars.s_leftItem, 0)));
            }
            return false;
        }

        private static bool Held(int hash)
        {
            if (hash == 0) { return false; }
            GameObject prefab = ZNetScene.instance.GetPrefab(hash);
            return prefab != null && prefab.name.StartsWith(Ours, System.StringComparison.Ordinal);
        }

        private static bool Legendary(GameObject thing, ItemDrop.ItemData item) =>
            SupporterLegendaries.Is(item) || (thing != null
                && LegendFx.NameOf(thing).StartsWith(Ours, System.StringComparison.Ordinal));

        // open while a legendary's projectile or area hits or starts, so every
        // sound that wakes meanwhile is tuned too
        private static int _scope;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZSFX), "Awake")]
        private static void Woke(ZSFX __instance)
        {
            if (Plain || __instance == null) { return; }
            // A sound is tuned when it wakes inside a legendary's hit or under an object whose
            // root is a legendary.
            if (_scope > 0 || __instance.transform.root.name.StartsWith(Ours, System.StringComparison.Ordinal))
                Apply(__instance);
        }

        // a legendary's projectile and area are tuned when they are set up
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
        private static void Shot(Projectile __instance, ItemDrop.ItemData item)
        {
            if (!Plain && __instance != null && SupporterLegendaries.Is(item))
                Tune(__instance.gameObject);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Aoe), nameof(Aoe.Setup))]
        private static void Spread(Aoe __instance, ItemDrop.ItemData item)
        {
            if (!Plain && __instance != null && SupporterLegendaries.Is(item))
                Tune(__instance.gameObject);
        }

        // While a legendary's projectile or area hits, what it spawns is
        // tuned. The counter is let down in a finalizer, so a hit that throws
        // still closes it.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Projectile), "OnHit")]
        private static void Hitting(Projectile __instance, ItemDrop.ItemData ___m_weapon, out bool __state)
        {
            __state = !Plain && __instance != null
                && Legendary(__instance.gameObject, ___m_weapon);
            // A counter rather than a flag, so a hit that starts another inside it does not close
            // the scope early.
            if (__state) { _scope++; }
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Projectile), "OnHit")]
        private static System.Exception Hit(bool __state, System.Exception __exception)
        {
            // Never let below zero, even if a finalizer runs without its matching increment.
            if (__state) { _scope = Mathf.Max(0, _scope - 1); }
            return __exception;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Aoe), "OnHit")]
        private static void Touching(Aoe __instance, ItemDrop.ItemData ___m_itemData, out bool __state)
        {
            __state = !Plain && __instance != null
                && Legendary(__instance.gameObject, ___m_itemData);
            if (__state) { _scope++; }
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Aoe), "OnHit")]
        private static System.Exception Touched(bool __state, System.Exception __exception)
        {
            if (__state) { _scope = Mathf.Max(0, _scope - 1); }
            return __exception;
        }

        // the same while an area starts
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Aoe), "Initiate")]
        private static void Starting(Aoe __instance, ItemDrop.ItemData ___m_itemData, out bool __state)
        {
            __state = !Plain && __instance != null
                && Legendary(__instance.gameObject, ___m_itemData);
            if (__state) { _scope++; }
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Aoe), "Initiate")]
        private static System.Exception Started(bool __state, System.Exception __exception)
        {
            if (__state) { _scope = Mathf.Max(0, _scope - 1); }
            return __exception;
        }
    }
}
