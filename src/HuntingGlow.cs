using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    // Wild prey near the player is given a warm emission glow. The Hunting rank decides how far away
    // creatures are looked for and how strongly they glow.
    //
    // The colour is set through the game's MaterialMan, which keeps it on the creature's renderers and
    // can put the original back. The number of creatures lit at once is capped.
    internal static class HuntingGlow
    {
        // Refreshed twice a second; a creature already lit is only written again when the colour changes.
        private const float RefreshEvery = 0.5f;
        /// <summary>
        /// At most this many creatures glow at once; the nearest are chosen.
        /// </summary>
        private const int MaxLit = 16;
        // At most this many creatures within reach are considered in one pass.
        private const int MaxLooks = 64;
        // The configured range never goes below ShortestRange, and at Hunting zero both range and
        // strength are scaled down to FaintestAt0 of their full value.
        private const float ShortestRange = 15f;
        /// <summary>
        /// At Hunting 0 the multiplier is 0.25, rising linearly to 1 at full rank.
        /// </summary>
        private const float FaintestAt0 = 0.25f;
        /// <summary>
        /// Cached so the sort does not build a new delegate each pass; it reads _from, which
        /// Refresh sets before sorting.
        /// </summary>
        private static Comparison<Character> _byDistance;
        private static Vector3 _from;
        private static Color _glow;
        private static float _nextRefresh;

        private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");
        // A warm, firelight colour.
        private static readonly Color Warm = new Color(1f, 0.72f, 0.32f, 1f);
        private static readonly List<Character> Near = new List<Character>();
        private static readonly List<Character> Lit = new List<Character>();
        private static bool _warned;

        // Each diagnostic is logged once per session: the first creature lit, and the first pass in
        // which nothing within reach could be lit.
        private static bool _saidLit;
        private static bool _saidNothing;

        // A per-player switch, flipped with Key, that turns the glow off for this player alone.
        internal static ConfigEntry<bool> OffForMe;
        internal static ConfigEntry<KeyboardShortcut> Key;

        private static void FlipWithKey(Player player)
        {
            if (Key == null || OffForMe == null || Key.Value.MainKey == KeyCode.None ||
                player == null || player.IsDead() || !Shortcuts.Down(Key.Value))
                return;

            OffForMe.Value = !OffForMe.Value;
            // Lets the reason for an idle glow be logged again after the switch changes.
            _saidGated = false;
            player.Message(MessageHud.MessageType.Center, Loc.T(OffForMe.Value ? "hunting_glow_key_off" : "hunting_glow_key_on"));
        }
        private static bool _saidGated;

        // The skill being on, the server allowing the glow, the player not having switched it off for
        // themselves, and the player's own glow setting.
        internal static bool Allowed =>
            HuntingSkill.Active && Plugin.HuntingGlowAllowed != null && Plugin.HuntingGlowAllowed.Value
            && (OffForMe == null || !OffForMe.Value)
            && Plugin.HuntingGlow != null && Plugin.HuntingGlow.Value;

        // Called from the player's Update. Says once why the glow is idle when the player has it on but
        // it is not allowed, darkens everything when it cannot run, and otherwise refreshes every
        // RefreshEvery seconds.
        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            FlipWithKey(player);

            // Logged only while the player's own glow setting is on, so a player who switched it
            // off is not told why it is idle.
            if (!_saidGated && player != null && Plugin.HuntingGlow != null && Plugin.HuntingGlow.Value && !Allowed)
            {
                _saidGated = true;
                Plugin.Log?.LogInfo("Hunting glow: you have it on but it is not looking for animals, because "
                    + (OffForMe != null && OffForMe.Value ? "Hunting glow off for me is on"
                        : HuntingSkill.Active ? "Hunting glow allowed is off on this server"
                        : "Hunting skill is off on this server") + ".");
            }

            // Everything lit is put back as soon as the glow cannot run, so no creature keeps the
            // colour.
            if (!Allowed || player == null || player.IsDead() || MaterialMan.instance == null || GUIManager.IsHeadless())
            {
                if (Lit.Count > 0) DarkenAll();
                return;
            }
            if (Time.time < _nextRefresh) return;
            _nextRefresh = Time.time + RefreshEvery;
            Refresh(player);
        }

        private static void Refresh(Player player)
        {
            // How far the player is shown a creature and how strong its light is; the Hunting rank
            // scales both.
            float level = HuntingSkill.Level(player);
            // A configured range of 40 at Hunting 0 gives 40 * 0.25 = 10 m; below 15 it is raised
            // to 15 first, giving at least 3.75 m.
            float range = Mathf.Max(ShortestRange, Plugin.HuntingGlowRange == null ? ShortestRange : Plugin.HuntingGlowRange.Value)
                          * Mathf.Lerp(FaintestAt0, 1f, level);
            // Strength is clamped to 0.25..3 and halved; strength 1 at full rank gives 0.5, so the
            // colour is (0.5, 0.36, 0.16).
            float strength = Mathf.Clamp(Plugin.HuntingGlowStrength == null ? 1f : Plugin.HuntingGlowStrength.Value, FaintestAt0, 3f)
                             * Mathf.Lerp(FaintestAt0, 1f, level) * 0.5f;
            Color glow = new Color(Warm.r * strength, Warm.g * strength, Warm.b * strength, 1f);
            // A changed colour forces every lit creature to be written again in this pass.
            bool colourChanged = glow != _glow;
            _glow = glow;
            _from = player.transform.position;

            // Living prey within reach, up to MaxLooks of them.
            Near.Clear();
            // Compared squared to skip a square root per creature.
            float reach = range * range;
            List<Character> all = Character.GetAllCharacters();
            // Creatures past MaxLooks are not looked at, so some prey within reach can be missed
            // in a crowded area.
            for (int i = 0; i < all.Count && Near.Count < MaxLooks; i++)
            {
                Character creature = all[i];
                if (creature == null || creature.IsDead()) continue;
                if ((creature.transform.position - _from).sqrMagnitude > reach) continue;
                if (!HuntingSkill.IsPrey(creature)) continue;
                Near.Add(creature);
            }
            // The nearest MaxLit of them are lit.
            if (Near.Count > 1) Near.Sort(ByDistance());
            int wanted = Mathf.Min(Near.Count, MaxLit);

            if (wanted == 0 && !_saidNothing)
            {
                _saidNothing = true;
                SayNothing(all, range, level);
            }

            // Darken those no longer chosen, then light the new ones; the ones already lit are only
            // written again when the colour changed.
            for (int i = Lit.Count - 1; i >= 0; i--)
            {
                Character creature = Lit[i];
                if (creature == null || !Chosen(creature, wanted))
                {
                    Darken(creature);
                    Lit.RemoveAt(i);
                }
            }
            for (int i = 0; i < wanted; i++)
            {
                Character creature = Near[i];
                // A linear search, bounded by MaxLit.
                bool were = Lit.Contains(creature);
                if (!were) Lit.Add(creature);
                if (!were || colourChanged) Light(creature, glow);
            }
        }

        private static Comparison<Character> ByDistance()
        {
            if (_byDistance == null)
                _byDistance = (a, b) =>
                {
                    float da = (a.transform.position - _from).sqrMagnitude;
                    return da.CompareTo((b.transform.position - _from).sqrMagnitude);
                };
            return _byDistance;
        }

        private static bool Chosen(Character creature, int wanted)
        {
            for (int j = 0; j < wanted; j++)
                if (Near[j] == creature) return true;
            return false;
        }

        // Sets the emission colour on the creature through MaterialMan.
        private static void Light(Character creature, Color glow)
        {
            if (creature == null || MaterialMan.instance == null) return;
            try
            {
                MaterialMan.instance.SetValue(creature.gameObject, EmissionId, glow);
                if (!_saidLit)
                {
                    _saidLit = true;
                    SayLit(creature, glow);
                }
            }
            catch (Exception ex)
            {
                Complain(ex);
            }
        }

        // MaterialMan puts back whatever emission colour the creature had to start with.
        private static void Darken(Character creature)
        {
            if (creature == null || MaterialMan.instance == null) return;
            try { MaterialMan.instance.ResetValue(creature.gameObject, EmissionId); }
            catch (Exception ex) { Complain(ex); }
        }

        private static void DarkenAll()
        {
            for (int i = Lit.Count - 1; i >= 0; i--)
                Darken(Lit[i]);
            Lit.Clear();
            // Clearing the remembered colour makes the next pass count as a change and write every
            // light again.
            _glow = Color.clear;
        }

        // The first glow that landed, once per session: how many of the animal's renderers take an
        // emission colour at all, which is what makes the glow visible on it.
        private static void SayLit(Character creature, Color glow)
        {
            int renderers = 0;
            int lit = 0;
            string shader = "";
            Renderer[] all = creature.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < all.Length; i++)
            {
                Renderer renderer = all[i];
                if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer)) continue;
                renderers++;
                Material material = renderer.sharedMaterial;
                if (material == null) continue;
                if (shader.Length == 0 && material.shader != null) shader = material.shader.name;
                if (material.HasProperty(EmissionId)) lit++;
            }
            float distance = (creature.transform.position - _from).magnitude;
            Plugin.Log?.LogInfo("Hunting glow: lit its first animal, " + Utils.GetPrefabName(creature.gameObject)
                + " at " + distance.ToString("0") + " m, with light " + glow.r.ToString("0.00") + ", " + glow.g.ToString("0.00")
                + ", " + glow.b.ToString("0.00") + ". It has " + renderers + " renderer(s), " + lit
                + " of them on a material that takes a glow colour, shader " + (shader.Length > 0 ? shader : "unknown") + "."
                + (lit == 0 ? " None of its materials takes a glow colour, so nothing will show on it." : ""));
        }

        // The first pass that lit nothing, once per session: how many creatures are within reach, how
        // many of them are tamed, and where the nearest prey is.
        private static void SayNothing(List<Character> all, float reach, float level)
        {
            int close = 0;
            int animals = 0;
            float nearest = float.MaxValue;
            string thing = "";
            for (int i = 0; i < all.Count; i++)
            {
                Character creature = all[i];
                if (creature == null || creature.IsDead() || creature.IsPlayer()) continue;
                float distance = (creature.transform.position - _from).magnitude;
                // Here reach is the range in metres, compared to a true distance, not a squared
                // one.
                if (distance <= reach)
                {
                    close++;
                    // Only tamed creatures are counted as animals in this log line.
                    if (creature.IsTamed()) animals++;
                }
                // The nearest prey anywhere, whether or not it is within reach.
                if (HuntingSkill.IsPrey(creature) && distance < nearest)
                {
                    nearest = distance;
                    thing = Utils.GetPrefabName(creature.gameObject);
                }
            }
            string met = thing.Length > 0 ? "the nearest wild animal is " + thing + " at " + nearest.ToString("0") + " m, past your reach" : "there is no wild animal loaded around you";
            Plugin.Log?.LogInfo("Hunting glow: looked and lit nothing. Your reach is " + reach.ToString("0")
                + " m at Hunting " + (level * 100f).ToString("0") + ", " + close
                + " creature(s) are inside it, " + animals + " of them tamed, and " + met + ". It keeps looking twice a second.");
        }

        // The glow is a finish, and everything underneath it must keep going when it cannot be done:
        // one line about what failed, said once.
        private static void Complain(Exception ex)
        {
            // Only the first failure is logged; later ones pass in silence.
            if (_warned) return;
            _warned = true;
            Plugin.Log?.LogWarning("The hunting glow could not be put on a creature: " + ex.Message + ". The skill still rises and nothing else in the mod is affected.");
        }
    }
}
