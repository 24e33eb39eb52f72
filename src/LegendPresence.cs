using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The Legendary Presence: a legendary that is wielded or
    /// swung is SEEN to be raised — a lantern-bright glow held at the
    /// weapon hand, a broken burst of its element where it connects, and
    /// from the fourth tier a nova ring where it lands. Every effect is
    /// a Valheim hit/status photograph (Cinder flare, Fire Skeleton nova,
    /// Eikthyr stomp, the Root King's nova and ring, a Seeker slam),
    /// calmed FxNear-style so a pack cannot flood the screen.
    /// </summary>
    [HarmonyPatch]
    internal static class LegendPresence
    {
        /// <summary>
        /// Null when no config entry is bound, which leaves the presence on; LegendFx.Soft turns it
        /// off either way.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<bool> Wanted;

        /// <summary>
        /// The one live glow object; only Drop destroys it, so every path that replaces it calls
        /// Drop first.
        /// </summary>
        private static GameObject _aura;
        private static Legend _auraFor;
        private static float _nextCheck;
        private static float _nextHit;
        private static float _nextNova;
        private const float NovaRest = 1.5f;

        private static readonly AccessTools.FieldRef<Player, VisEquipment> Vis =
            AccessTools.FieldRefAccess<Player, VisEquipment>("m_visEquipment");

        internal const float PresenceReach = 1.5f;   // out where the weapon IS
        internal const float PresenceBright = 0.60f; // the element's own lamp level

        /// <summary>
        /// Set to -1 so no real tier matches it, which forces a rebuild on the next check after a
        /// drop.
        /// </summary>
        private static int _auraTier = -1;

        private static bool On => (Wanted == null || Wanted.Value) && !LegendFx.Soft;

        /// <summary>
        /// The element's own hit-FX family — the Valheim look meant for
        /// that element, so the presence reads as the weapon that made it.
        /// Three layers so a missing one costs nothing.
        /// </summary>
        internal static string[] LooksFor(HitData.DamageType element)
        {
            // Index 0 is the hit burst, 1 the nova and 2 the release layer; callers read all
            // three, so every case returns exactly three names.
            switch (element)
            {
                case HitData.DamageType.Fire:
                    return new[] { "fx_Cinder_hit", "fx_fireskeleton_nova", "fx_lavabomb_explosion" };
                case HitData.DamageType.Frost:
                    return new[] { "fx_iceshard_hit", "fx_fenring_icenova", "fx_frozenking_chain_ground_impact_1" };
                case HitData.DamageType.Lightning:
                    return new[] { "fx_lightningweapon_hit", "fx_eikthyr_stomp", "fx_JotunWitch_LightningBolt_Explosion" };
                case HitData.DamageType.Poison:
                    return new[] { "fx_greenroots_projectile_hit", "fx_vinegreen_destruction", "fx_gdking_rootspawn" };
                case HitData.DamageType.Spirit:
                    return new[] { "vfx_ghost_hit", "fx_DvergerMage_Nova_ring", "vfx_ghost_spawn" };
                default:
                    return new[] { "vfx_HitSparks", "fx_eikthyr_stomp", "vfx_seekerbrute_groundslam" };
            }
        }

        internal static Color ColourOf(Legend legend)
        {
            // The second tint is preferred when present; with one tint the first is used, and with
            // none a warm fallback.
            if (legend != null && legend.Tints != null && legend.Tints.Length > 1) return legend.Tints[1];
            if (legend != null && legend.Tints != null && legend.Tints.Length > 0) return legend.Tints[0];
            return new Color(1f, 0.75f, 0.35f, 1f);
        }

        internal static void Spawn(string name, Vector3 at, float scale)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (prefab == null) return; // a layer this build lacks costs nothing
            // The reach widens with scale: at scale 1 the calm radius is 1.5 + 1.5 = 3.
            FxBurst.Calm(LegendFx.Show(prefab, at, Quaternion.identity, scale, 4f, FxNear.Push),
                PresenceReach + 1.5f * scale, PresenceBright, 1.0f);
        }

        private static void Drop()
        {
            if (_aura != null) UnityEngine.Object.Destroy(_aura);
            _aura = null;
            _auraFor = null;
            _auraTier = -1;
        }

        internal static void Tick()
        {
            // Checked only twice a second; the glow is rebuilt only when the legend or the tier
            // changes.
            if (Time.time < _nextCheck) return;
            _nextCheck = Time.time + 0.5f;
            Player me = Player.m_localPlayer;
            ItemDrop.ItemData w = me != null && !me.IsDead() ? me.GetCurrentWeapon() : null;
            Legend legend = w != null && On ? SupporterLegendaries.Of(w.m_shared) : null;
            if (legend == null || legend.Gear)
            {
                Drop();
                return;
            }
            int tier = LegendHeirloom.Tier(w);
            // Same legend and tier with the glow still alive means nothing to rebuild.
            if (legend == _auraFor && tier == _auraTier && _aura != null) return; // still standing
            Drop();
            // Tiers 0 and 1 get no glow, but Drop above has already removed any old one.
            if (tier < 2) return; // raised at tier 2
            VisEquipment vis = Vis != null ? Vis(me) : null;
            Transform hand = vis != null && vis.m_rightHand != null ? vis.m_rightHand : me.transform;
            Color c = Color.Lerp(ColourOf(legend), new Color(0.8f, 0.8f, 0.8f, 1f), 0.4f);
            _aura = new GameObject("MP_LegendPresence");
            _aura.transform.SetParent(hand, false);
            _auraFor = legend;
            _auraTier = tier;
            // k runs from 0.25 at tier 2 to 1 at tier 5, e.g. tier 3 gives 0.5 and a lamp range of
            // 1.6.
            float k = (tier - 1) / 4f;
            LanternLooks.Lamp(_aura.transform, Vector3.zero, c, 1.2f + 0.8f * k, 0.10f + 0.15f * k, true);
            if (tier >= 3)
            {
                LanternLooks.Puffs(_aura.transform, new Vector3(0f, 0f, 0.4f), c, 0.9f,
                    0.015f + 0.008f * k, 0.08f, 0.12f, 0.12f + 0.05f * k, 4 + 2 * tier, 2f + 3f * k);
            }
            if (tier >= 5)
            {
                // The tier is FIVE — at five it has earned the mark on the
                // ground too; a second paving rides the feet, not the weapon.
                GameObject feet = new GameObject("MP_LegendPresenceGround");
                // The ground object is placed at the player's feet in world space and then
                // parented under the glow, so destroying the glow removes it too.
                feet.transform.SetParent(_aura.transform, false);
                feet.transform.position = me.transform.position + Vector3.up * 0.1f;
                feet.transform.SetParent(me.transform, true);
                LanternLooks.Puffs(feet.transform, Vector3.zero, c, 1.6f, 0.03f, 0.05f, 0.15f, 0.7f, 12, 4f);
                LanternLooks.Lamp(feet.transform, Vector3.up * 0.5f, c, 2.5f, 0.15f, true);
                feet.transform.SetParent(_aura.transform, true);
                // The hand swings the parent, so FollowFeet pins the ground object to the feet and
                // keeps it upright every frame.
                feet.AddComponent<FollowFeet>().Player = me;
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "Update")]
        private static void Update(Player __instance)
        {
            // Player.Update runs for every player; only the local one drives the glow.
            if (__instance != Player.m_localPlayer) return;
            // Any failure drops the glow so a half-built one is not left behind.
            try { Tick(); }
            catch (System.Exception e) { Plugin.Log.LogDebug($"Legend presence: {e.Message}"); Drop(); }
        }

        /// <summary>
        /// ONE effect on local contact, throttled — never one per hit of a
        /// full-power attack.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "Damage")]
        private static void Impact(Character __instance, HitData hit)
        {
            // The gate allows at most one burst every 0.12 s, however many targets one swing
            // strikes.
            if (!On || hit == null || Time.time < _nextHit) return;
            if (Player.m_localPlayer == null || hit.GetAttacker() != Player.m_localPlayer) return;
            // Damage the player deals to itself is ignored.
            if (__instance == Player.m_localPlayer) return;
            try
            {
                ItemDrop.ItemData w = Player.m_localPlayer.GetCurrentWeapon();
                Legend legend = w != null ? SupporterLegendaries.Of(w.m_shared) : null;
                if (legend == null || legend.Gear) return;
                int tier = LegendHeirloom.Tier(w);
                if (tier < 1) return;
                // The timer is set only once a burst is certain, so hits from other weapons do not
                // use up the throttle.
                _nextHit = Time.time + 0.12f;
                string[] looks = LooksFor(legend.Element);
                // A zero hit point is read as unset, and the target's centre is used instead.
                Vector3 at = hit.m_point != Vector3.zero ? hit.m_point : __instance.GetCenterPoint();
                Spawn(looks[0], at, PresenceBright + 0.12f * tier);
                // From tier 4 a nova joins the hit burst, at most once per NovaRest seconds.
                if (tier >= 4 && Time.time >= _nextNova)
                {
                    _nextNova = Time.time + NovaRest;
                    Spawn(looks[1], at, 0.3f + 0.06f * tier);
                }
            }
            catch (System.Exception e) { Plugin.Log.LogDebug($"Legend presence impact: {e.Message}"); }
        }

        /// <summary>
        /// A big moment — the loose that fires BIG: the
        /// element's nova and ring at the release point, and a camera
        /// shake, so the seen effect matches the damage the release
        /// already deals.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(LegendHold), nameof(LegendHold.Loosed))]
        private static void BigMoment(bool done)
        {
            if (!done || !On) return;
            try
            {
                Player me = Player.m_localPlayer;
                // The charged item is preferred, since the current weapon may already differ by
                // the time of release.
                ItemDrop.ItemData w = me != null ? (LegendCharge.Charged(me) ?? me.GetCurrentWeapon()) : null;
                Legend legend = w != null ? SupporterLegendaries.Of(w.m_shared) : null;
                if (legend == null) return;
                // The tier is floored at 1, so even an untiered legend gets a visible release.
                int tier = Mathf.Max(1, LegendHeirloom.Tier(w));
                string[] looks = LooksFor(legend.Element);
                // The burst lands 4 m ahead, with the third layer 2 m further on.
                Vector3 at = me.transform.position + me.transform.forward * 4f;
                Spawn(looks[1], at, PresenceBright + 0.12f * tier);
                Spawn(looks[2], at + me.transform.forward * 2f, 0.5f + 0.1f * tier);
                if (GameCamera.instance != null)
                    GameCamera.instance.AddShake(at, 30f, PresenceBright + 0.25f * tier, false);
            }
            catch (System.Exception e) { Plugin.Log.LogDebug($"Legend presence big moment: {e.Message}"); }
        }
    }

    internal sealed class FollowFeet : MonoBehaviour
    {
        internal Player Player;
        private void LateUpdate()
        {
            if (Player != null)
            {
                transform.position = Player.transform.position + Vector3.up * 0.1f;
                transform.rotation = Quaternion.identity;
            }
        }
    }
}
