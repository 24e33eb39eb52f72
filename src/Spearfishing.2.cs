using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Spearfishing: a spear, arrow or bolt the local player throws or shoots into water can strike
    // a fish swimming near the spot where it comes to rest. The reach grows with the Fishing skill,
    // and the chance to hold the fish shrinks with its quality. A struck fish is taken over once
    // ownership has moved here, then either played out by the fishing fight or put straight into
    // the inventory (or at the player's feet when there is no room).
    [HarmonyPatch]
    internal static class Spearfishing
    {
        internal static Synced<bool> Enabled;

        /// <summary>
        /// Both field accessors may come back null when the game field cannot be found; On then
        /// stays false, so no patch here ever calls a null delegate.
        /// </summary>
        private static readonly AccessTools.FieldRef<Projectile, Character> Owner =
            SafeAccess.FieldRef<Projectile, Character>("m_owner");
        private static readonly AccessTools.FieldRef<Projectile, bool> DidHit =
            SafeAccess.FieldRef<Projectile, bool>("m_didHit");

        // Flights already judged, by instance id.
        private static readonly HashSet<int> Done = new HashSet<int>();

        /// <summary>
        /// One struck fish waiting for ownership: the item it becomes, its network view, and the
        /// Time.time after which it is given up.
        /// </summary>
        private sealed class Catch
        {
            public ItemDrop Drop;
            public ZNetView View;
            public float Until;
        }

        private static readonly List<Catch> Pending = new List<Catch>();

        // Fish already struck and waiting to be landed, by ZDOID, so a fish is never struck twice.
        private static readonly HashSet<ZDOID> Claimed = new HashSet<ZDOID>();

        /// <summary>
        /// How far below the water surface, in metres, a flight may sink and still be judged.
        /// </summary>
        private const float Depth = 3.5f;

        internal static bool On
        {
            // Off unless the setting is on and both field accessors were found.
            get { return Enabled != null && Enabled.Value && Owner != null && DidHit != null; }
        }

        // Only spears, bows and crossbows count as fishing throws.
        private static bool Throws(Skills.SkillType skill)
        {
            return skill == Skills.SkillType.Spears
                || skill == Skills.SkillType.Bows
                || skill == Skills.SkillType.Crossbows;
        }

        // Whether the flight had already hit something before this frame; only a flight that had
        // not is looked at afterwards.
        [HarmonyPatch(typeof(Projectile), "FixedUpdate")]
        [HarmonyPrefix]
        private static void BeforeFlight(Projectile __instance, out bool __state)
        {
            // Started hit (or nothing to look at): no capture.
            __state = true;
            // With __state left true the postfix returns at once, so a flight that cannot be read
            // is never judged.
            if (!On || __instance == null)
            {
                return;
            }

            try
            {
                __state = DidHit(__instance);
            }
            catch
            {
                // If the field cannot be read, the flight is treated as already hit and left
                // alone.
                __state = true;
            }
        }

        [HarmonyPatch(typeof(Projectile), "FixedUpdate")]
        [HarmonyPostfix]
        private static void AfterFlight(Projectile __instance, bool __state)
        {
            // A flight that had already hit before this frame is skipped, so only the frame in
            // which it comes to rest or enters the water is judged.
            if (__state || !On || __instance == null)
            {
                return;
            }

            try
            {
                Player player = Player.m_localPlayer;
                // Only the local player's own throws and shots with a fishing skill count; other
                // players' projectiles are judged on their own machines.
                if (player == null || Owner(__instance) != player || !Throws(__instance.m_skill))
                {
                    return;
                }

                int id = __instance.GetInstanceID();
                // A flight found no fish last frame is not in Done, so it is looked at again each
                // frame while it stays near the surface.
                if (Done.Contains(id))
                {
                    return;
                }

                Vector3 position = __instance.transform.position;
                float surface = Floating.GetLiquidLevel(position, 1f, LiquidType.Water);
                // Still above the water, with 0.2 m of slack for waves and the weapon's own
                // height.
                if (position.y > surface + 0.2f)
                {
                    return;
                }

                // A rough cap on memory: ids are only cleared in bulk, so a flight already judged
                // could in principle be judged again after a clear.
                if (Done.Count > 256)
                {
                    Done.Clear();
                }

                // Sunk too deep: judged once and left to the game.
                if (position.y < surface - Depth)
                {
                    Done.Add(id);
                    return;
                }

                // Reach grows linearly with the skill: 0.7 m at skill 0 up to 1.5 m at full skill,
                // e.g. 1.1 m at a factor of 0.5.
                float skill = Mathf.Clamp01(player.GetSkillFactor(Skills.SkillType.Fishing));
                Fish fish = Nearest(position, 0.7f + 0.8f * skill);
                if (fish == null)
                {
                    return;
                }

                // Marked only once a fish is found, so a miss this frame may still find a fish
                // that swims closer next frame.
                Done.Add(id);
                Strike(player, fish, __instance, skill);
            }
            catch (Exception exception)
            {
                Plugin.Detail("Spearfishing: a throw was left to the game (" + exception.Message + ").");
            }
        }

        // The closest fish in the water within the horizontal reach, from a little above the
        // weapon down to two metres below it.
        private static Fish Nearest(Vector3 position, float reach)
        {
            Fish best = null;
            float bestDistance = float.MaxValue;
            foreach (IMonoUpdater instance in Fish.Instances)
            {
                Fish fish = instance as Fish;
                if (fish == null || fish.IsOutOfWater())
                {
                    continue;
                }

                Vector3 to = fish.transform.position - position;
                // Vertical window relative to the weapon: up to 0.6 m above and 2 m below it.
                if (to.y < -2f || to.y > 0.6f)
                {
                    continue;
                }

                float horizontal = new Vector2(to.x, to.z).magnitude;
                // Distance is horizontal only; height was already limited by the window above.
                if (horizontal <= reach && horizontal < bestDistance)
                {
                    best = fish;
                    bestDistance = horizontal;
                }
            }
            return best;
        }

        private static void Strike(Player player, Fish fish, Projectile projectile, float skill)
        {
            ItemDrop drop = fish.GetComponent<ItemDrop>();
            ZNetView view = fish.GetComponent<ZNetView>();
            if (drop == null || view == null || !view.IsValid())
            {
                return;
            }

            ZDOID uid = view.GetZDO().m_uid;
            // A fish already claimed by an earlier strike is not struck again until every pending
            // catch has finished.
            if (Claimed.Contains(uid))
            {
                return;
            }

            // Higher quality fish slip away more often; the Fishing skill helps hold them.
            int quality = Mathf.Max(1, drop.m_itemData.m_quality);
            // At skill 0 and quality 1 the chance is 0.55; full skill adds 0.35, each quality step
            // takes off 0.12. For example, skill 0.5 and quality 3 give 0.55 + 0.175 - 0.24 =
            // 0.485.
            float chance = 0.55f + 0.35f * skill - 0.12f * (quality - 1);
            // Never below 15% nor above 95%, whatever the quality or skill.
            chance = Mathf.Clamp(chance, 0.15f, 0.95f);

            Vector3 at = fish.transform.position;
            if (UnityEngine.Random.value > chance)
            {
                DamageText.instance?.ShowText(
                    DamageText.TextType.TooHard,
                    at + Vector3.up * 0.3f,
                    Loc.T("skills_fish_slipped"),
                    true);
                // A slipped fish still earns a quarter of the skill gain and stays unclaimed, so
                // another throw may try it.
                player.RaiseSkill(Skills.SkillType.Fishing, 0.25f);
                return;
            }

            // Claimed before ownership is asked for, so a second throw landing while the request
            // is in flight cannot strike the same fish.
            Claimed.Add(uid);
            player.RaiseSkill(Skills.SkillType.Fishing, 1f);
            // The weapon skill gets at least 0.1, even if the projectile carries a smaller or zero
            // raise amount.
            player.RaiseSkill(projectile.m_skill, Mathf.Max(0.1f, projectile.m_raiseSkillAmount));
            DamageText.instance?.ShowText(
                DamageText.TextType.Bonus,
                at + Vector3.up * 0.3f,
                Loc.T("skills_fish_struck"),
                true);

            // The fish is landed once ownership has moved here, or given up after five seconds.
            Pending.Add(new Catch { Drop = drop, View = view, Until = Time.time + 5f });
            // Ownership is requested at once; Tick keeps asking every call until it arrives or the
            // five seconds run out.
            if (!view.IsOwner())
            {
                drop.RequestOwn();
            }
        }

        /// <summary>
        /// Meant to be called each frame; walks backwards so entries can be removed while
        /// iterating.
        /// </summary>
        internal static void Tick()
        {
            if (Pending.Count == 0)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            for (int i = Pending.Count - 1; i >= 0; i--)
            {
                Catch pending = Pending[i];
                try
                {
                    // Dropped without landing when the player is gone, the fish object or its view
                    // is gone, or the deadline has passed.
                    if (player == null || pending.Drop == null || pending.View == null ||
                        !pending.View.IsValid() || Time.time > pending.Until)
                    {
                        Pending.RemoveAt(i);
                        continue;
                    }

                    if (!pending.View.IsOwner())
                    {
                        pending.Drop.RequestOwn();
                        continue;
                    }

                    Pending.RemoveAt(i);
                    Land(player, pending.Drop);
                }
                catch (Exception exception)
                {
                    // A failure drops only this catch; the others are still tried.
                    Pending.RemoveAt(i);
                    Plugin.Detail("Spearfishing: a caught fish was left in the water (" +
                        exception.Message + ").");
                }
            }

            // Claims are cleared only once nothing is pending, so a fish given up while others
            // were pending stays unstrikable until the list empties.
            if (Pending.Count == 0)
            {
                Claimed.Clear();
            }
        }

        // The fishing fight plays the catch out when it can; otherwise the fish goes into the
        // inventory, or lands in front of the player when there is no room.
        private static void Land(Player player, ItemDrop drop)
        {
            // Load runs before the fight or pickup, once this client owns the ZDO.
            drop.Load();

            bool fishing = Fishing.On;
            // The fishing fight takes the catch only when the fishing feature is on and it accepts
            // the fish.
            if (fishing && FishingFight.Speared(player, drop))
            {
                return;
            }

            if (player.GetInventory().CanAddItem(drop.m_itemData) &&
                player.Pickup(drop.gameObject, false, false))
            {
                return;
            }

            // Neither fight nor pickup took the fish: it is placed 0.8 m in front of the player
            // and 0.6 m up.
            Vector3 dropAt = player.transform.position + player.transform.forward * 0.8f +
                             Vector3.up * 0.6f;
            drop.transform.position = dropAt;
            Rigidbody body = drop.GetComponent<Rigidbody>();
            if (body != null)
            {
                // The body is reset too, so physics does not carry the fish away from where it was
                // placed.
                body.velocity = Vector3.zero;
                body.position = dropAt;
            }

            player.Message(MessageHud.MessageType.Center, Loc.T("skills_fish_no_room"));
        }
    }
}
