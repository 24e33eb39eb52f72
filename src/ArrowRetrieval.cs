using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using CysaRa.Content;

namespace CysaRa.Content
{
    /// <summary>
    /// What the arrow is to stop against, worked out when it is taken rather than when it lands.
    /// </summary>
    internal sealed class ArcheryShot : MonoBehaviour
    {
        /// <summary>
        /// A single, unequipped copy of the ammo, taken when the arrow is fired.
        /// </summary>
        internal ItemDrop.ItemData Ammo;
        internal Player Owner;
        /// <summary>
        /// Set on the first valid hit, so later hits by the same projectile return nothing.
        /// </summary>
        internal bool Done;
    }

    /// <summary>
    /// Arrows that hit may come back: dropped where they struck, or held against a creature
    /// they struck and dropped where it falls when it dies.
    /// </summary>
    [HarmonyPatch]
    internal static class ArrowRetrieval
    {
        /// <summary>Whether every arrow carries its own chance, by kind, or all share the one the setting gives.</summary>
        internal static Synced<bool> ByKind;
        /// <summary>
        /// For each kind of arrow, the share of the set chance it comes back with. Zero never comes back.
        /// </summary>
        private static readonly Dictionary<string, float> Toughness = new Dictionary<string, float>(StringComparer.Ordinal)
        {
            { "ArrowWood", 0.5f }, { "ArrowFire", 0f },
            { "ArrowFlint", 0.7f }, { "ArrowBronze", 0.85f }, { "ArrowNeedle", 0.3f },
            { "BoltBone", 0.7f }
        };
        /// <summary>Kinds of arrow that come back as another kind.</summary>
        private static readonly Dictionary<string, string> Leaves = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "ArrowPoison", "ArrowObsidian" }, { "ArrowFrost", "ArrowObsidian" }
        };
        /// <summary>
        /// When on, arrows that hit a creature are held until it dies rather than dropped at the
        /// hit.
        /// </summary>
        internal static Synced<bool> FromKills;
        
        /// <summary>
        /// The game&apos;s own <c>IsValidTarget</c>: whether a projectile may hit a thing.
        /// Null when it cannot be found.
        /// </summary>
        private static readonly Func<Projectile, IDestructible, bool> ValidTarget = SafeAccess.Call<Func<Projectile, IDestructible, bool>>(typeof(Projectile), "IsValidTarget");
        /// <summary>
        /// At most one hold per creature, because Hold adds to an existing entry.
        /// </summary>
        private static readonly List<Stuck> Kills = new List<Stuck>();
        /// <summary>
        /// Time.time before which Tick does nothing.
        /// </summary>
        private static float _nextLook;
        private static bool _toldHit;
        private static bool _toldKill;
        /// <summary>The arrows kept back a while, per creature they struck.</summary>
        private sealed class Stuck
        {
            internal Character Who;
            internal Vector3 At;
            internal float Until;
            internal readonly List<ItemDrop.ItemData> Items = new List<ItemDrop.ItemData>();
        }
        internal static bool On
        {
            get
            {
                // A recovery setting of 0, or none at all, turns the whole feature off.
                return !Archery.Stood && ArrowFlight.ArrowRecovery != null && ArrowFlight.ArrowRecovery.Value > 0;
            }
        }
        private static string PrefabOf(ItemDrop.ItemData ammo)
        {
            // The drop prefab's name is the key into Toughness and Leaves. It is null when there
            // is no drop prefab.
            return ammo?.m_dropPrefab != null ? ammo.m_dropPrefab.name : null;
        }

        /// <summary>Odds of getting this arrow back, 0 to 100: the setting, the kind of arrow, and for the
        /// local player, hunting.</summary>
        internal static float Odds(Player player, ItemDrop.ItemData ammo)
        {
            if (!On || ammo?.m_shared == null)
            {
                return 0f;
            }
            // For example, a setting of 60 with ArrowFlint at 0.7 gives 42. For the local player
            // with a Hunter value of 1, that becomes 67.
            float odds = Mathf.Clamp(ArrowFlight.ArrowRecovery.Value, 0, 100);
            string prefab = PrefabOf(ammo);
            // Kinds not in the table keep the full setting. A kind set to zero, such as ArrowFire,
            // never comes back.
            if (ByKind != null && ByKind.Value && prefab != null && Toughness.TryGetValue(prefab, out float kind))
            {
                if (kind <= 0f)
                {
                    return 0f;
                }
                odds *= kind;
            }
            // Hunting raises the odds only for the local player.
            if (player != null && player == Player.m_localPlayer)
            {
                odds += 25f * BowCraft.Hunter(player);
            }
            // Clamped again because the hunting bonus can push the odds past 100.
            return Mathf.Clamp(odds, 0f, 100f);
        }
        /// <summary>
        /// What is handed back: another kind where the fired kind has one set, and otherwise a
        /// single copy of what the player fired.
        /// </summary>
        private static ItemDrop.ItemData Becomes(ItemDrop.ItemData ammo)
        {
            string prefab = PrefabOf(ammo);
            // Leaves is used only when ByKind is on. Otherwise each arrow comes back as its own
            // kind.
            if (ByKind != null && ByKind.Value && prefab != null && Leaves.TryGetValue(prefab, out string story)
                && ObjectDB.instance != null)
            {
                GameObject prefab2 = ObjectDB.instance.GetItemPrefab(story);
                ItemDrop drop = prefab2 != null ? prefab2.GetComponent<ItemDrop>() : null;
                if (drop != null)
                {
                    // A clone, so the prefab's own item data is never changed.
                    ItemDrop.ItemData made = drop.m_itemData.Clone();
                    made.m_dropPrefab = prefab2;
                    made.m_stack = 1;
                    // Quality and maker carry over from the arrow fired.
                    made.m_quality = Mathf.Max(1, ammo.m_quality);
                    made.m_crafterID = ammo.m_crafterID;
                    made.m_crafterName = ammo.m_crafterName;
                    return made;
                }
            }
            // Stack 1 and unequipped, so a clone of equipped ammo does not drop marked as
            // equipped.
            ItemDrop.ItemData plain = ammo.Clone();
            plain.m_stack = 1;
            plain.m_equipped = false;
            return plain;
        }

        /// <summary>
        /// Whether this hit returns an arrow, and what it is; null when it does not.
        /// </summary>
        private static ItemDrop.ItemData Roll(Player player, ItemDrop.ItemData ammo)
        {
            float odds = Odds(player, ammo);
            // For example, odds of 42 return an arrow on rolls below 42.
            if (odds <= 0f || UnityEngine.Random.Range(0f, 100f) >= odds)
            {
                return null;
            }
            return Becomes(ammo);
        }

        /// <summary>
        /// Notes what the local player&apos;s bow fired, so the hit can return it. Projectiles that
        /// already leave an item behind, the mod&apos;s own projectiles, and quiver ammo are passed over.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
        private static void Tag(Projectile __instance, Character owner, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
        {
            // Projectiles that already leave an item on hit are skipped, so no arrow comes back
            // twice.
            if (__instance == null || Archery.Stood || __instance.m_respawnItemOnHit || __instance.m_spawnItem != null)
            {
                return;
            }
            // The MP_ prefix marks this mod's own projectiles, which are never tagged.
            if (!ArrowFlight.Shot(owner, item, ammo) || ammo.m_dropPrefab == null || __instance.gameObject.name.StartsWith("MP_", StringComparison.Ordinal))
            {
                return;
            }
            if (CompanionCombat.IsQuiver(ammo))
            {
                // Quiver ammo is not kept back here.
                return;
            }
            try
            {
                // An existing ArcheryShot is reused, so a projectile carries at most one.
                ArcheryShot shot = __instance.gameObject.GetComponent<ArcheryShot>() ?? __instance.gameObject.AddComponent<ArcheryShot>();
                // The copy is taken at firing time, so later changes to the player's stack do not
                // change what comes back.
                ItemDrop.ItemData kept = ammo.Clone();
                kept.m_stack = 1;
                kept.m_equipped = false;
                shot.Ammo = kept;
                shot.Owner = owner as Player;
                // Cleared so a reused component can be hit again.
                shot.Done = false;
            }
            catch (Exception ex)
            {
                if (!_toldHit)
                {
                    _toldHit = true;
                    Plugin.Log.LogWarning("Arrow recovery stumbled and let this arrow go. " + ex);
                }
            }
        }

        /// <summary>
        /// On the first valid hit of a tagged arrow: rolls whether it comes back, then drops it
        /// by the hit, or holds it against a creature it struck until that dies. Arrows landing
        /// in water are lost.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Projectile), "OnHit")]
        private static void Hit(Projectile __instance, Collider collider, Vector3 hitPoint, bool water, Vector3 normal, bool __runOriginal)
        {
            // When another prefix skips OnHit, this does nothing and the shot stays tagged.
            if (!__runOriginal || __instance == null)
            {
                return;
            }
            ArcheryShot shot = __instance.GetComponent<ArcheryShot>();
            // Only shots tagged on this client, and only once.
            if (shot == null || shot.Done || shot.Ammo == null)
            {
                return;
            }
            try
            {
                GameObject gameObject = collider != null ? Projectile.FindHitObject(collider) : null;
                IDestructible destructible = gameObject != null ? gameObject.GetComponent<IDestructible>() : null;
                // A hit the game would not count leaves the shot unused, so a later valid hit can
                // still return the arrow.
                if (destructible != null && ValidTarget != null && !ValidTarget(__instance, destructible))
                {
                    return;
                }
                // Marked before the crit, water and roll checks, so water or a failed roll still
                // uses up the shot.
                shot.Done = true;
                Character who = destructible as Character;
                if (who != null)
                {
                    // The crit runs on every valid character hit, players included, even when the
                    // arrow then lands in water.
                    BowCraft.Crit(__instance, shot.Owner, who);
                }
                if (water)
                {
                    return;
                }
                ItemDrop.ItemData made = Roll(shot.Owner, shot.Ammo);
                if (made == null)
                {
                    return;
                }
                // Players never hold arrows. A creature holds them only with FromKills on;
                // otherwise they drop at the hit.
                if (who != null && !who.IsPlayer() && FromKills != null && FromKills.Value)
                {
                    Hold(who, made);
                    return;
                }
                Vector3 heading = __instance.GetVelocity();
                // The drop point is moved 0.2 out along the surface normal. Without a normal, it
                // steps 0.3 back along the flight. With neither, it is the hit point itself.
                Vector3 spot = normal.sqrMagnitude > 0.01f
                    ? hitPoint + normal.normalized * 0.2f
                    : hitPoint - (heading.sqrMagnitude > 0.01f ? heading.normalized : Vector3.zero) * 0.3f;
                ItemDrop.DropItem(made, 1, spot, __instance.transform.rotation);
            }
            catch (Exception ex)
            {
                if (!_toldHit)
                {
                    _toldHit = true;
                    Plugin.Log.LogWarning("Arrow recovery stumbled and let this arrow go. " + ex);
                }
            }
        }

        /// <summary>How long arrows are held against a creature, in seconds.</summary>
        private const float KeepInKill = 600f;
        /// <summary>Farther than this from the player when the creature dies, its arrows are given up.</summary>
        private const float DeathReach = 64f;
        /// <summary>How often the held arrows are looked at, in seconds.</summary>
        private const float LookEvery = 0.25f;

        /// <summary>
        /// Holds an arrow against a creature it struck, to be dropped where it falls when it dies.
        /// Another arrow in the same creature joins the same hold and renews its time.
        /// </summary>
        private static void Hold(Character who, ItemDrop.ItemData item)
        {
            // Each creature has at most one hold, so a second arrow joins the first.
            foreach (Stuck one in Kills)
            {
                if (one.Who == who)
                {
                    one.Items.Add(item);
                    // Every arrow in a hold shares one deadline, and each new arrow pushes it
                    // back.
                    one.Until = Time.time + KeepInKill;
                    return;
                }
            }
            // Position at the hit. Tick updates it while the creature lives.
            var stuck = new Stuck { Who = who, At = who.transform.position, Until = Time.time + KeepInKill };
            stuck.Items.Add(item);
            Kills.Add(stuck);
        }

        /// <summary>
        /// A few times a second while anything is held: follows each creature, drops its arrows
        /// where it died if the player is near, and lets go of holds that ran out of time.
        /// </summary>
        internal static void Tick()
        {
            // Returns at once when nothing is held, and runs at most once every LookEvery seconds.
            if (Kills.Count == 0 || Time.time < _nextLook)
            {
                return;
            }
            _nextLook = Time.time + LookEvery;
            Player player = Player.m_localPlayer;
            try
            {
                // Walks backwards because entries are removed inside the loop.
                for (int i = Kills.Count - 1; i >= 0; i--)
                {
                    Stuck one = Kills[i];
                    Character who = one.Who;
                    // gone covers a destroyed creature, which compares to null in Unity. Health at
                    // or below zero counts as dead even before IsDead says so.
                    bool gone = who == null, down = !gone && (who.IsDead() || who.GetHealth() <= 0f);
                    if (gone || down)
                    {
                        Kills.RemoveAt(i);
                        // Distance is measured to the last known position, because a destroyed
                        // creature has no transform to read.
                        if (player == null || Vector3.Distance(player.transform.position, one.At) > DeathReach)
                        {
                            // Too far from the player: the arrows are given up.
                            continue;
                        }
                        foreach (ItemDrop.ItemData item in one.Items)
                        {
                            // Each dropped a little apart and facing its own way.
                            Vector2 ring = UnityEngine.Random.insideUnitCircle * 0.6f;
                            // Each arrow lands within 0.6 of the spot, 0.6 above it.
                            ItemDrop.DropItem(item, 1, one.At + new Vector3(ring.x, 0.6f, ring.y),
                                Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                        }
                        continue;
                    }
                    // Only living creatures update the drop point.
                    one.At = who.transform.position;

                    // After KeepInKill seconds without a new arrow, the hold is removed and its
                    // arrows never drop.
                    if (Time.time > one.Until)
                    {
                        // Held too long; the arrows are let go.
                        Kills.RemoveAt(i);
                    }
                }
            }
            catch (Exception ex)
            {
                // On any failure every hold is dropped, not only the one that failed.
                Kills.Clear();
                if (!_toldKill)
                {
                    _toldKill = true;
                    Plugin.Log.LogWarning("Arrows left in a kill stumbled and were lost. " + ex);
                }
            }
        }
    }
}
