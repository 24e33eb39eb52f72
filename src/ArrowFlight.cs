using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using CysaRa.Content;

namespace CysaRa.Content
{
    /// <summary>
    /// Where the arrows go, and how fast and far they fly.
    /// </summary>
    [HarmonyPatch]
    internal static class ArrowFlight
    {
        /// <summary>Things an arrow flies to: the world, creatures, and vehicles.</summary>
        private static int _mask;
        
        /// <summary>
        /// These settings may be null. Readers then take 1 for the numbers and off for
        /// FollowCrosshair.
        /// </summary>
        internal static Synced<bool> FollowCrosshair;
        internal static Synced<float> ArrowSpeed;
        internal static Synced<float> ArrowDrop;
        internal static Synced<float> ArrowSpread;
        internal static Synced<int> ArrowRecovery;
        private static bool _toldAim;
        /// <summary>
        /// Either reference may be null when the field is not found, and Converge then leaves
        /// aiming to the game.
        /// </summary>
        private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackOwner = SafeAccess.FieldRef<Attack, Humanoid>("m_character");
        private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackWeapon = SafeAccess.FieldRef<Attack, ItemDrop.ItemData>("m_weapon");
        /// <summary>The raycast's answer box, reused so a shot allocates nothing.</summary>
        private static readonly RaycastHit[] Looked = new RaycastHit[24];
        /// <summary>How far the sight is cast. Past this a target is treated as at the reach.</summary>
        private const float Reach = 250f;

        internal static int Mask
        {
            get
            {
                // Zero means not built yet. The mask is worked out on first use and kept.
                if (_mask == 0)
                {
                    _mask = LayerMask.GetMask(
                        "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain",
                        "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle");
                }
                return _mask;
            }
        }

        /// <summary>The local player's arrow is given a heading toward what the crosshair is on.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Attack), "GetProjectileSpawnPoint")]
        private static void Converge(Attack __instance, ref Vector3 spawnPoint, ref Vector3 aimDir)
        {
            // Only bow shots, only with the setting on, and never for attacks that aim along the
            // character's facing.
            if (__instance == null || Archery.Stood || ArrowFlight.FollowCrosshair == null || !ArrowFlight.FollowCrosshair.Value || __instance.m_useCharacterFacing || AttackOwner == null || AttackWeapon == null)
            {
                return;
            }
            Player player = Player.m_localPlayer;
            // Shots from other players and creatures keep the game's heading.
            if (player == null || AttackOwner(__instance) != player)
            {
                return;
            }
            ItemDrop.ItemData weapon = AttackWeapon(__instance);
            if (weapon?.m_shared == null || weapon.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Bow) return;
            try
            {
                // Only the direction changes. The arrow still leaves from the game's spawn point.
                aimDir = Toward(player, spawnPoint, aimDir);
            }
            catch (Exception ex)
            {
                // Logged once. Later failures fall back to the game's heading without a word.
                if (!_toldAim)
                {
                    _toldAim = true;
                    Plugin.Log.LogWarning("Arrows follow the crosshair stumbled and left aiming to the game. " + ex);
                }
            }
        }

        /// <summary>Where the arrow should point: along the camera, stopping where the crosshair lands.</summary>
        internal static Vector3 Toward(Player player, Vector3 spawnPoint, Vector3 aimDir)
        {
            GameCamera cam = GameCamera.instance;
            if (cam == null || player == null)
            {
                return aimDir;
            }
            Transform t = cam.transform;
            Vector3 hit = LookedAt(player, t.position, t.forward, spawnPoint);
            Vector3 ray = hit - spawnPoint;
            // If the point landed on the spawn point, the game's heading is kept rather than
            // normalizing a zero vector.
            return ray.sqrMagnitude > 0.0001f ? ray.normalized : aimDir;
        }

        /// <summary>
        /// What the sight from the camera runs into first beyond the bow, passing over the
        /// player&apos;s own colliders. The end of the reach when it meets nothing.
        /// </summary>
        internal static Vector3 LookedAt(Player player, Vector3 from, Vector3 dir, Vector3 spawnPoint)
        {
            // Hits nearer the camera than the bow are passed over, so nothing between the camera
            // and the bow catches the aim.
            float bow = Vector3.Distance(from, spawnPoint);
            // RaycastNonAlloc returns hits in no set order, which is why the loop keeps the
            // nearest. Past 24 hits the rest are not seen.
            int count = Physics.RaycastNonAlloc(from, dir, Looked, Reach, Mask, QueryTriggerInteraction.Ignore);
            float at = float.MaxValue;
            // With no accepted hit, the aim point is the full reach along the view.
            Vector3 end = from + dir * Reach;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = Looked[i];
                if (hit.distance <= bow || hit.distance >= at || hit.collider == null || Own(player, hit.collider))
                {
                    continue;
                }
                at = hit.distance;
                end = hit.point;
            }
            return end;
        }

        /// <summary>Is this collider part of the player carrying the bow, then?</summary>
        internal static bool Own(Player player, Collider collider)
        {
            if (collider.attachedRigidbody != null && collider.attachedRigidbody.gameObject == player.gameObject)
            {
                return true;
            }
            // IsChildOf also holds for the player's own transform.
            return collider.transform.IsChildOf(player.transform);
        }

        /// <summary>
        /// The draw&apos;s accuracy, and its least, scaled by the spread setting for a player&apos;s bow.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
        private static void Spread(Attack __instance, Humanoid character, ItemDrop.ItemData weapon, bool __result)
        {
            // __result false means the attack did not start, so nothing is changed.
            if (!__result || __instance == null || Archery.Stood || !(character is Player))
            {
                return;
            }
            if (weapon?.m_shared == null || weapon.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Bow)
            {
                return;
            }
            float spread = ArrowFlight.ArrowSpread?.Value ?? 1f;
            // At exactly 1 the game's values are left as they are.
            if (spread == 1f)
            {
                return;
            }
            // Both values are scaled by the same factor. For example, 0.5 halves each.
            __instance.m_projectileAccuracy *= spread;
            __instance.m_projectileAccuracyMin *= spread;
        }

        /// <summary>
        /// Faster arrows, lower arcs: the velocity handed to <c>Setup</c> and the
        /// projectile&apos;s <c>m_gravity</c> are scaled by the settings before it runs.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
        private static void Speed(Projectile __instance, Character owner, ref Vector3 velocity, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
        {
            if (__instance == null || Archery.Stood || !Shot(owner, item, ammo))
            {
                return;
            }
            float speed = ArrowFlight.ArrowSpeed?.Value ?? 1f;
            if (speed != 1f)
            {
                // As a prefix, this hands Setup the scaled velocity. For example, speed 1.5 makes
                // a 60 m/s shot 90 m/s.
                velocity = velocity * speed;
            }
            float drop = ArrowFlight.ArrowDrop?.Value ?? 1f;
            if (drop != 1f)
            {
                // Scales this projectile's own gravity. For example, drop 0.5 halves how fast the
                // arrow falls.
                __instance.m_gravity *= drop;
            }
        }

        /// <summary>Is this what the local player&apos;s bow just let fly, with ammo loaded?</summary>
        internal static bool Shot(Character owner, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
        {
            // Only the local player's shots count.
            if (owner == null || owner != Player.m_localPlayer)
            {
                return false;
            }
            if (item?.m_shared == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Bow)
            {
                return false;
            }
            // No ammo, or ammo that is not of the Ammo type, is not counted as a shot.
            return ammo?.m_shared != null && ammo.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo;
        }
    }
}
