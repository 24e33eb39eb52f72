/*
 * Catches fish with the local player's thrown or shot projectiles. A Harmony prefix on
 * Projectile.FixedUpdate records whether the projectile had already hit before the frame, and the
 * postfix acts only when it had not. The postfix checks the projectile's height against the water
 * surface, picks the nearest swimming fish within a skill-scaled reach, and rolls a catch chance.
 * A successful strike claims the fish's ZDOID, queues a Catch and asks for ownership. Tick must
 * then be called repeatedly to land each queued fish once this client owns it. Done, Pending and
 * Claimed are static state shared by these steps.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Spear fishing. A spear, arrow or bolt shot by the local player that
    /// strikes shallow water near a swimming fish may catch it. The chance grows
    /// with fishing skill and falls with the fish's quality.
    /// </summary>
    [HarmonyPatch]
    internal static class Spearfishing
    {
        internal static Synced<bool> Enabled;
        private const float Depth = 3.5f;
        /// <summary>
        /// Accessors for private Projectile fields. On stays false unless both resolved, so the
        /// patches never call a null accessor.
        /// </summary>
        private static readonly AccessTools.FieldRef<Projectile, Character> Owner = SafeAccess.FieldRef<Projectile, Character>("m_owner");
        private static readonly AccessTools.FieldRef<Projectile, bool> DidHit = SafeAccess.FieldRef<Projectile, bool>("m_didHit");
        /// <summary>
        /// Instance IDs of projectiles already judged, so that one projectile is rolled at most
        /// once.
        /// </summary>
        private static readonly HashSet<int> Done = new HashSet<int>();
        private static readonly List<Catch> Pending = new List<Catch>();
        /// <summary>
        /// Fish already taken by a successful strike. The set is emptied only when Tick finds
        /// nothing left pending.
        /// </summary>
        private static readonly HashSet<ZDOID> Claimed = new HashSet<ZDOID>();

        internal static bool On
        {
            get { return Enabled != null && Enabled.Value && Owner != null && DidHit != null; }
        }

        /// <summary>
        /// Whether the other mod's Fishing &amp; Throwing feature is on. Spears are
        /// then left to it.
        /// </summary>
        internal static bool SpearsLeftToBrivovel
        {
            get { return OtherMods.BaoOn("01 - Features", "Fishing & Throwing"); }
        }

        /// <summary>The ranged weapons that can land a fish.</summary>
        private static bool Throws(Skills.SkillType skill)
        {
            // Spears count only while the other mod's throwing feature is off. Bows and crossbows
            // always count.
            if (skill == Skills.SkillType.Spears) return !SpearsLeftToBrivovel;
            return skill == Skills.SkillType.Bows || skill == Skills.SkillType.Crossbows;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Projectile), "FixedUpdate")]
        private static void BeforeFlight(Projectile __instance, out bool __state)
        {
            // Defaults to true, so the postfix skips the projectile when the feature is off or
            // reading the field throws.
            __state = true;
            if (!On || __instance == null) return;
            try { __state = DidHit(__instance); }
            catch { __state = true; }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Projectile), "FixedUpdate")]
        private static void AfterFlight(Projectile __instance, bool __state)
        {
            // It was already sticking before this frame. Throw only at a strike.
            if (__state || !On || __instance == null) return;
            try
            {
                Player player = Player.m_localPlayer;
                // Only the local player's own projectiles are handled, so each client judges just
                // its own throws.
                if (player == null || Owner(__instance) != player || !Throws(__instance.m_skill)) return;

                int id = __instance.GetInstanceID();
                if (Done.Contains(id)) return;

                Vector3 position = __instance.transform.position;
                float surface = Floating.GetLiquidLevel(position, 1f, LiquidType.Water);
                // A 0.2 margin above the surface lets a projectile that just touched the water
                // count.
                if (position.y > surface + 0.2f) return;            // still clear of the water

                // Bounds the set's growth. After a clear, a projectile still in flight could be
                // judged again.
                if (Done.Count > 256) Done.Clear();                 // an age of stuck spears
                if (position.y < surface - Depth)                   // too far below to reach
                { Done.Add(id); return; }

                float skill = Mathf.Clamp01(player.GetSkillFactor(Skills.SkillType.Fishing));
                // Reach grows with skill: 0.7 at skill 0, 1.1 at 0.5 and 1.5 at full skill.
                Fish fish = Nearest(position, 0.7f + 0.8f * skill);
                // The projectile is not marked done here, so later frames try again while it is
                // still near the water.
                if (fish == null) return;

                Done.Add(id);
                Strike(player, fish, __instance, skill);
            }
            catch (Exception ex)
            {
                Plugin.Detail("Spearfishing: a throw was left to the game (" + ex.Message + ").");
            }
        }

        /// <summary>The reachable fish whose ground it struck.</summary>
        private static Fish Nearest(Vector3 position, float reach)
        {
            Fish best = null;
            float bestDistance = float.MaxValue;
            foreach (IMonoUpdater instance in Fish.Instances)
            {
                Fish candidate = instance as Fish;
                if (candidate == null || candidate.IsOutOfWater()) continue;
                Vector3 to = candidate.transform.position - position;
                // The fish must lie between 2 below and 0.6 above the impact point. Only
                // horizontal distance counts toward reach.
                if (to.y < -2f || to.y > 0.6f) continue;            // not at this depth
                float across = new Vector2(to.x, to.z).magnitude;
                // A tie does not replace the earlier candidate, so the first fish found at that
                // distance wins.
                if (across > reach || across >= bestDistance) continue;
                best = candidate;
                bestDistance = across;
            }
            return best;
        }

        private static void Strike(Player player, Fish fish, Projectile projectile, float skill)
        {
            ItemDrop item = fish.GetComponent<ItemDrop>();
            ZNetView view = fish.GetComponent<ZNetView>();
            if (item == null || view == null || !view.IsValid()) return;
            ZDOID id = view.GetZDO().m_uid;
            // The second of two spears on one fish does nothing, not even a skill raise.
            if (Claimed.Contains(id)) return;                       // two spears on one fish

            int quality = Mathf.Max(1, item.m_itemData.m_quality);
            // Example: skill 0.5 at quality 1 gives 0.725, and skill 0 at quality 3 gives 0.31.
            // Skill 0 at quality 5 works out to 0.07 and is clamped up to 0.15.
            float chance = Mathf.Clamp(0.55f + 0.35f * skill - 0.12f * (quality - 1), 0.15f, 0.95f);
            Vector3 spot = fish.transform.position;

            if (UnityEngine.Random.value > chance)
            {
                DamageText.instance?.ShowText(DamageText.TextType.TooHard, spot + Vector3.up * 0.3f, Loc.T("skills_fish_slipped"), true);
                // A miss still trains fishing, at a quarter of the amount a catch gives.
                player.RaiseSkill(Skills.SkillType.Fishing, 0.25f);
                return;
            }

            // Claimed, so that a second hit does not take the same fish.
            Claimed.Add(id);
            player.RaiseSkill(Skills.SkillType.Fishing, 1f);
            // The weapon skill rises by at least 0.1 even when the projectile's own amount is
            // smaller.
            player.RaiseSkill(projectile.m_skill, Mathf.Max(0.1f, projectile.m_raiseSkillAmount));
            DamageText.instance?.ShowText(DamageText.TextType.Bonus, spot + Vector3.up * 0.3f, Loc.T("skills_fish_struck"), true);
            Pending.Add(new Catch { Drop = item, View = view, Until = Time.time + 5f });
            // Landing waits for ownership. Tick asks again on each call until the five seconds set
            // here run out.
            if (!view.IsOwner()) item.RequestOwn();
        }

        /// <summary>
        /// Lands each struck fish once this client owns it. Ownership is asked
        /// for until then, for up to five seconds.
        /// </summary>
        internal static void Tick()
        {
            if (Pending.Count == 0) return;
            Player player = Player.m_localPlayer;

            // Walks backwards so that RemoveAt does not skip the next entry.
            for (int i = Pending.Count - 1; i >= 0; i--)
            {
                Catch catching = Pending[i];
                try
                {
                    bool gone = player == null || catching.Drop == null || catching.View == null
                        || !catching.View.IsValid() || Time.time > catching.Until;
                    if (gone) { Pending.RemoveAt(i); continue; }

                    if (!catching.View.IsOwner())
                    {
                        catching.Drop.RequestOwn();
                        continue;
                    }

                    Pending.RemoveAt(i);
                    Land(player, catching.Drop);
                }
                catch (Exception ex)
                {
                    Pending.RemoveAt(i);
                    Plugin.Detail("Spearfishing: a caught fish was left in the water (" + ex.Message + ").");
                }
            }

            // Claims are released only once every pending catch has ended.
            if (Pending.Count == 0) Claimed.Clear();
        }

        private static void Land(Player player, ItemDrop drop)
        {
            drop.Load();
            if (Fishing.On && FishingFight.Speared(player, drop)) return;

            Inventory inventory = player.GetInventory();
            if (inventory.CanAddItem(drop.m_itemData) && player.Pickup(drop.gameObject, false, false)) return;

            // A fish that cannot be picked up is placed 0.8 in front of the player and 0.6 up.
            Vector3 spot = player.transform.position + player.transform.forward * 0.8f + Vector3.up * 0.6f;
            drop.transform.position = spot;
            Rigidbody body = drop.GetComponent<Rigidbody>();
            // Velocity is zeroed and the body position set too, so the rigidbody neither drifts
            // nor pulls the fish back.
            if (body != null) { body.velocity = Vector3.zero; body.position = spot; }
            player.Message(MessageHud.MessageType.Center, Loc.T("skills_fish_no_room"));
        }

        private sealed class Catch
        {
            public ItemDrop Drop;
            public ZNetView View;
            public float Until;
        }
    }
}
