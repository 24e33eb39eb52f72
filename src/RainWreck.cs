using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    ///     When the server may wreck wood exposed to the weather: Wood + Rain.
    ///
    ///     With wrecking on, rain keeps wearing an uncovered, soaked wood piece past the game's half health floor.
    ///     Inside a shield generator's dome it stands down.
    ///
    ///     Ships and carts, waterproofed pieces, pieces in places the game keeps free of building and pieces in a
    ///     ward this game has no access to are spared.
    ///
    ///     Wear only runs where this game owns the piece, through the game's own ApplyDamage.
    /// </summary>
    internal static class RainWreck
    {
        internal static Synced<bool> Enabled;

        /// <summary>
        ///     Whether rain also gets at wood pieces that would otherwise not count.
        /// </summary>
        internal static Synced<bool> NoImmunity;
        internal const float WearEvery = 60f;
        internal const float WearShare = 0.05f;

        /// <summary>The state kept for a piece, read once when first asked for.</summary>
        private static RainWreck.Soak SoakOf(WearNTear wear)
        {
            // Each piece gets one Soak, created on first ask. The table does not keep a destroyed
            // piece alive.
            RainWreck.Soak soak = RainWreck.Soaks.GetValue(wear, _ => new RainWreck.Soak());
            if (soak.Read)
            {
                return soak;
            }

            // Components are read only once. A Piece, Ship or Vagon added later is not noticed.
            soak.Read = true;
            soak.Piece = wear.GetComponent<Piece>();
            // A ship or a cart is never worn here.
            soak.Skip = wear.GetComponent<Ship>() != null || wear.GetComponent<Vagon>() != null;
            return soak;
        }

        private static readonly ConditionalWeakTable<WearNTear, Soak> Soaks = new();

        private sealed class Soak
        {
            /// <summary>The time the current wait for wear started, or zero.</summary>
            public float Since;
            /// <summary>The share of a wear step not yet applied.</summary>
            public float Credit;
            /// <summary>Whether the piece has been read.</summary>
            public bool Read;
            public bool Skip;
            public Piece Piece;
        }

        /// <summary>
        /// These field refs are checked for null at every use. A missing field makes the wear and
        /// tint paths stand down.
        /// </summary>
        private static readonly AccessTools.FieldRef<WearNTear, ZNetView> WearView = SafeAccess.FieldRef<WearNTear, ZNetView>("m_nview");

        private static readonly AccessTools.FieldRef<WearNTear, bool> RainWet = SafeAccess.FieldRef<WearNTear, bool>("m_rainWet");

        private static readonly AccessTools.FieldRef<WearNTear, bool> HaveRoof = SafeAccess.FieldRef<WearNTear, bool>("m_haveRoof");

        internal static bool Wrecks => Enabled != null && Enabled.Value;

        internal static bool Exposes => NoImmunity != null && NoImmunity.Value;

        internal static bool On => Wrecks || Exposes;

        /// <summary>
        ///     Whether this piece lacks the game's no-roof-wear mark.
        /// </summary>
        internal static bool Immune(WearNTear wear)
        {
            // This returns true exactly when m_noRoofWear is false.
            return wear != null && !wear.m_noRoofWear;
        }

        internal static bool Counts(WearNTear wear)
        {
            if (wear == null || !Waterproofing.Wooden(wear.m_materialType))
            {
                return false;
            }
            // Pieces for which Immune returns true only count when NoImmunity is on.
            return !Immune(wear) || Exposes;
        }

        /// <summary>Whether this piece actually gets wet now: wet weather, and not inside a shield dome.</summary>
        internal static bool Rained(WearNTear wear)
        {
            if (wear == null || !EnvMan.IsWet())
            {
                return false;
            }
            // The game's own wet flag.
            if (!Immune(wear))
            {
                return RainWet != null && RainWet(wear);
            }
            // When the roof field cannot be read, the piece is treated as roofed.
            if (HaveRoof == null || HaveRoof(wear))
            {
                return false;
            }
            return !ShieldGenerator.IsInsideShield(wear.transform.position);
        }

        /// <summary>
        ///     Whether a ward stands over this spot that this game has no access to. Without a local player, any active
        ///     ward counts.
        /// </summary>
        internal static bool WardHolds(Vector3 at)
        {
            if (Player.m_localPlayer == null)
            {
                return WardGuard.InsideActiveWard(at);
            }
            return !PrivateArea.CheckAccess(at, 0f, false, true);
        }

        /// <summary>Whether this piece stands in a place the game keeps free of building, such as a trader's camp.</summary>
        internal static bool KeptPlace(WearNTear wear)
        {
            return wear != null && Location.IsInsideNoBuildLocation(wear.transform.position);
        }

        /// <summary>
        ///     Wears out what rain is at, at most once a minute per piece.
        /// </summary>
        internal static void AfterWear(WearNTear wear, float time)
        {
            if (!On || wear == null)
            {
                return;
            }
            if (Plugin.BuildingsDecayInRain != null && !Plugin.BuildingsDecayInRain.Value)
            {
                return;
            }
            if (!Counts(wear))
            {
                return;
            }

            // Taken from the game's own field rather than looked up with GetComponent.
            ZNetView view = WearView != null ? WearView(wear) : null;
            // Only the owner applies wear, so damage is dealt once across all connected games.
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return;
            }
            if (ZNetScene.instance != null && ZNetScene.instance.OutsideActiveArea(wear.transform.position))
            {
                return;
            }

            Soak soak = SoakOf(wear);
            if (soak.Skip)
            {
                return;
            }

            bool immune = Immune(wear);
            float was = wear.GetHealthPercentage();
            // Pieces for which Immune returns false are worn only at or below half health, and
            // only while Wrecks is on. Any failed condition restarts the wait.
            if (was <= 0f || (!immune && was > 0.5f) || (!Wrecks && was <= 0.5f) || !Rained(wear))
            {
                soak.Since = 0f;
                return;
            }
            if (Waterproofing.Spares(wear, view))
            {
                soak.Since = 0f;
                return;
            }
            // Zero marks that no wait is running. The first qualifying call only starts the clock.
            // Wear comes on the first call more than 60 s later.
            if (soak.Since == 0f)
            {
                soak.Since = time;
                return;
            }
            if (time - soak.Since <= WearEvery)
            {
                return;
            }
            // The clock restarts before the checks below, so a piece skipped here waits a full
            // minute again.
            soak.Since = time;

            if (soak.Piece != null && !soak.Piece.CanBeRemoved())
            {
                return;
            }
            // A place the game keeps free of building is left to the game's own wear.
            if (KeptPlace(wear))
            {
                if (!_toldPlace)
                {
                    _toldPlace = true;
                    Plugin.Detail($"Rain can wreck wood: '{Utils.GetPrefabName(wear.gameObject)}' stands in a place the game keeps free of building, like a trader camp, so the rain leaves it to the game's own wear there.");
                }
                return;
            }
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildDamage))
            {
                return;
            }
            // Below half health, a ward this game has no access to stops the rain.
            if (was <= 0.5f && WardHolds(wear.transform.position))
            {
                if (!_toldWard)
                {
                    _toldWard = true;
                    Plugin.Detail($"Rain can wreck wood: '{Utils.GetPrefabName(wear.gameObject)}' stands in a ward this game has no access to, so rain stops at half its health there.");
                }
                return;
            }

            // The multiplier is clamped to 0..1, and zero turns rain wear off.
            float share = Plugin.RainWearMultiplier == null ? 1f : Mathf.Clamp01(Plugin.RainWearMultiplier.Value);
            if (share <= 0f)
            {
                return;
            }
            // A share below one applies a whole wear step only once enough credit has built up.
            if (share < 1f)
            {
                // For example, a share of 0.25 gives one wear step every fourth elapsed minute.
                soak.Credit += share;
                if (soak.Credit < 1f)
                {
                    return;
                }
                soak.Credit -= 1f;
            }
            // One step is 5% of full health. For example, 1000 health loses 50 per step.
            float damage = WearShare * wear.m_health;
            if (immune && !Wrecks)
            {
                // For example, at 52% of 1000 health, held is 520 and the floor is 500, so damage
                // becomes min(50, 20) = 20.
                float floor = 0.5f * wear.m_health;
                float held = was * wear.m_health;
                // No further than down to half health.
                damage = Mathf.Min(damage, Mathf.Max(0f, held - floor));
                if (damage <= 0f)
                {
                    return;
                }
            }
            // Each of these detail notes is written once per run of the game, for the first piece
            // that qualifies.
            if (!_toldWreck && was <= 0.5f)
            {
                _toldWreck = true;
                Plugin.Detail($"Rain can wreck wood: '{Utils.GetPrefabName(wear.gameObject)}' is soaked and uncovered at {Mathf.RoundToInt(was * 100f)} percent, so the rain keeps wearing it past the game's half way floor.");
            }
            wear.ApplyDamage(damage, null);
        }

        /// <summary>
        ///     Whether this piece is one the rain is wearing here right now.
        /// </summary>
        internal static bool Soaked(WearNTear wear)
        {
            if (!On || wear == null || !Counts(wear))
            {
                return false;
            }
            Soak soak = SoakOf(wear);
            if (soak.Skip || !Rained(wear) || KeptPlace(wear))
            {
                return false;
            }
            ZNetView view = WearView != null ? WearView(wear) : null;
            return view != null && view.IsValid() && !Waterproofing.Spares(wear, view);
        }

        /// <summary>
        ///     Writes the sealed tint into the piece's "_Color" through the game's MaterialMan and remembers the piece.
        ///     A piece that carries its own paint keeps it.
        /// </summary>
        internal static void Tint(Piece piece)
        {
            if (piece == null || MaterialMan.instance == null || !Waterproofing.Enabled())
            {
                return;
            }
            // A piece with its own chosen colour keeps it.
            if (BuildPaint.On && BuildPaint.Read(piece).Length > 0)
            {
                return;
            }
            MaterialMan.instance.SetValue(piece.gameObject, ColorId, SealTint, false);
            // Destroyed pieces are trimmed from the register once it grows large.
            if (Sealed.Count > 4096)
            {
                // Unity's null test also matches destroyed pieces, so they are trimmed here.
                Sealed.RemoveWhere(gone => gone == null);
            }
            Sealed.Add(piece);
        }

        /// <summary>Tints a waterproofed piece that is not tinted yet.</summary>
        internal static void TintIfSealed(WearNTear wear)
        {
            if (wear == null || !Waterproofing.Enabled())
            {
                return;
            }
            if (!Waterproofing.IsWaterproof(WearView != null ? WearView(wear) : null))
            {
                return;
            }
            Piece piece = SoakOf(wear).Piece;
            if (piece != null && !Sealed.Contains(piece))
            {
                Tint(piece);
            }
        }

        /// <summary>
        ///     Puts the tint back on a tinted piece after a highlight has reset its colour.
        /// </summary>
        internal static void AfterHighlight(WearNTear wear)
        {
            // Returns at once when nothing is tinted, which keeps the highlight path cheap.
            if (Sealed.Count == 0 || wear == null)
            {
                return;
            }
            Piece piece = SoakOf(wear).Piece;
            if (piece != null && Sealed.Contains(piece))
            {
                Tint(piece);
            }
        }

        /// <summary>
        ///     Drops a piece from the tinted register.
        /// </summary>
        internal static void Forget(Piece piece)
        {
            if (piece != null)
            {
                Sealed.Remove(piece);
            }
        }

        /// <summary>Whether this piece carries the sealed tint.</summary>
        internal static bool IsTinted(Piece piece)
        {
            return piece != null && Sealed.Contains(piece);
        }

        private static bool _toldWreck;

        private static bool _toldWard;

        private static bool _toldPlace;

        private static readonly int ColorId = Shader.PropertyToID("_Color");

        internal static readonly Color SealTint = new(0.80f, 0.74f, 0.66f, 1f);

        private static readonly HashSet<Piece> Sealed = new();
    }
}
