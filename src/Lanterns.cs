// The lanterns' switches (the hip lantern and its flame) and the bright lanterns players build: their reach, strength and slow pulse.
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The hip lantern (MP_HipLantern; LanternBelt wears it) is on with HipLantern, and its flame
    /// warms with HipFlame as well. The bright lanterns a player builds (MP_BrightLantern_*) light
    /// 6 m times Reach, at the game's lantern strength of 1.5, with a slow soft pulse, shadows up
    /// close and the game's light fade: Tick tunes every built one near the local player. Lanterns
    /// nobody built keep the game's own light. Register makes the hip lantern from the game's
    /// lantern and the bright lanterns from its wall and pole lanterns.
    /// </summary>
    internal static class Lanterns
    {
        internal const string BrightPrefix = "MP_BrightLantern_";
        internal const string HipName = "MP_HipLantern";
        private const float BaseReach = 6f;
        private const float Strength = 1.5f;
        private const float PulseSpeed = 0.8f;
        private const float PulseDepth = 0.2f;
        private const float FadeFrom = 60f;
        private const float Near = 80f;
        private const float TickEvery = 1f;

        /// <summary>Whether the hip lantern is in the game.</summary>
        internal static Synced<bool> HipLantern;

        /// <summary>Whether a hip lantern of quality 2 or more burns with a warming flame.</summary>
        internal static Synced<bool> HipFlame;

        /// <summary>How far the bright lanterns reach, times the 6 m of the game's lantern.</summary>
        internal static Synced<float> BrightReach;

        private static readonly Dictionary<int, float> Tuned = new Dictionary<int, float>();
        private static readonly List<Piece> Found = new List<Piece>();
        private static float _nextTick;

        internal static bool HipOn => HipLantern != null && HipLantern.Value;

        internal static bool FlameOn => HipOn && HipFlame != null && HipFlame.Value;

        internal static float Reach => BrightReach != null ? Mathf.Clamp(BrightReach.Value, 0.5f, 3f) : 1.75f;

        internal static void Register()
        {
            GameObject lantern = PrefabManager.Instance.GetPrefab("Lantern");
            Transform held = lantern != null ? lantern.transform.Find("attach") : null;
            if (held == null)
            {
                Plugin.Log.LogWarning("The game has no lantern to shape the hip lantern from, so it is left out.");
            }
            else
            {
                GameObject hip = PrefabManager.Instance.CreateClonedPrefab(HipName, lantern);
                // The lantern the hand holds hangs at the hips as well: LanternBelt wears this copy.
                Object.Instantiate(hip.transform.Find("attach").gameObject, hip.transform, false).name = "attach_Hips";
                ItemDrop drop = hip.GetComponent<ItemDrop>();
                drop.m_itemData.m_shared.m_name = Loc.Token("qol_hiplantern_name");
                drop.m_itemData.m_dropPrefab = hip;
                ItemManager.Instance.AddItem(new CustomItem(hip, false));
            }
            Bright("Wall", "piece_dvergr_lantern");
            Bright("Pole", "piece_dvergr_lantern_pole");
        }

        // A bright lantern: the game's own piece under its own name, built as that one is.
        private static void Bright(string kind, string source)
        {
            GameObject piece = PrefabManager.Instance.CreateClonedPrefab(BrightPrefix + kind, source);
            if (piece == null) return;
            PieceManager.Instance.AddPiece(new CustomPiece(piece, false, new PieceConfig
            {
                Name = Loc.Token("qol_brightlantern_" + kind.ToLowerInvariant() + "_name"),
                PieceTable = PieceTables.Hammer,
            }));
        }

        internal static void Tick()
        {
            if (Time.time < _nextTick) return;
            _nextTick = Time.time + TickEvery;
            Player me = Player.m_localPlayer;
            if (me == null) return;
            float reach = BaseReach * Reach;
            Found.Clear();
            Piece.GetAllPiecesInRadius(me.transform.position, Near, Found);
            foreach (Piece piece in Found)
            {
                if (piece == null || !piece.IsPlacedByPlayer()) continue;
                if (!piece.gameObject.name.StartsWith(BrightPrefix, System.StringComparison.Ordinal)) continue;
                int id = piece.gameObject.GetInstanceID();
                if (Tuned.TryGetValue(id, out float was) && Mathf.Abs(was - reach) < 0.01f) continue;
                foreach (Light light in piece.GetComponentsInChildren<Light>(true))
                {
                    if (light == null || light.type != LightType.Point) continue;
                    LightTune.Reach(light, reach);
                    LightTune.Strength(light, Strength);
                    LightTune.Pulse(light, PulseSpeed, PulseDepth);
                    LightTune.SeenFrom(light, FadeFrom);
                    if (light.shadows == LightShadows.None) light.shadows = LightShadows.Soft;
                }
                Tuned[id] = reach;
            }
            if (Tuned.Count > 512) Tuned.Clear();
        }
    }
}
