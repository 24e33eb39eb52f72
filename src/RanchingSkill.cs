using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Ranching: raising and slaughtering animals as a trade, paid back in faster taming,
    // larger yields, a wider pantry reach and more eggs.
    [HarmonyPatch]
    internal static class RanchingSkill
    {
        internal static Synced<bool> Enabled;
        internal const string LevelKey = "MP_RanchLevel";

        const float TamingAt100 = 1f; // +100 percent taming speed
        const float YieldAt100 = 0.5f; // scaled off the vanilla drop count, once
        const float PantryAt100 = 0.5f;
        const int BreedingAt100 = 4; // extra eggs at the top
        const float Reach = 30f;

        // Skill experience per feed, per pet and per slaughter.
        const float FeedXp = 0.5f;
        const float PetXp = 0.2f;
        const float SlaughterXp = 1f;

        internal static bool On => Enabled != null && Enabled.Value && SkillsPack.IsOn(SkillsPack.Ranching);

        // A player's level: the local player's own skill, others' from what they published.
        internal static float LevelOf(Player player)
        {
            if (!On || player == null) return 0f;
            // The local player's level is read live; others' come from the published integer, 0 to
            // 100, over 100.
            if (player == Player.m_localPlayer) return Mathf.Clamp01(player.GetSkillFactor(SkillsPack.Ranching));
            var view = player.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return 0f;
            // A player who never published reads 0.
            return Mathf.Clamp01(view.GetZDO().GetInt(LevelKey, 0) / 100f);
        }

        // The strongest player near this point.
        internal static float NearbyLevel(Vector3 position, float range)
        {
            if (!On) return 0f;
            Around.Clear();
            Player.GetPlayersInRange(position, range, Around);
            float best = 0f;
            foreach (var player in Around) best = Mathf.Max(best, LevelOf(player));
            return best;
        }

        // A multiplier on the pantry's reach, from 1 up to 1.5.
        internal static float PantryReach(Vector3 position) => 1f + PantryAt100 * SkillTuning.Of(SkillTuning.Ranching, SkillTuning.RanchingPantry) * NearbyLevel(position, Reach);

        // Extra eggs allowed by the strongest rancher nearby.
        internal static int BreedingExtra(Vector3 position) => Mathf.FloorToInt(BreedingAt100 * SkillTuning.Of(SkillTuning.Ranching, SkillTuning.RanchingBreeding) * NearbyLevel(position, Reach) + 0.001f);

        private static void Publish(Player player)
        {
            if (!On || player == null || player != Player.m_localPlayer) return;
            var view = player.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            // Published as a whole percent, for example a factor of 0.456 becomes 45; writing only
            // on change avoids needless network updates.
            int level = Mathf.FloorToInt(player.GetSkillFactor(SkillsPack.Ranching) * 100f);
            if (view.GetZDO().GetInt(LevelKey, 0) != level) view.GetZDO().Set(LevelKey, level);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        static void OnSpawned(Player __instance) => Publish(__instance);

        [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.RaiseSkill))]
        static void OnRaise(Player __instance, Skills.SkillType skill)
        {
            if (skill == SkillsPack.Ranching) Publish(__instance);
        }

        // Taming faster, up to double the vanilla speed.
        [HarmonyPrefix, HarmonyPatch(typeof(Tameable), nameof(Tameable.DecreaseRemainingTime))]
        static void TamesFaster(Tameable __instance, ref float time)
        {
            if (!On || __instance == null || time <= 0f) return;
            float level = NearbyLevel(__instance.transform.position, Reach);
            // Remaining time is spent faster: at level 1 with a tuning of 1, each tick takes off
            // twice the time.
            if (level > 0f) time *= 1f + TamingAt100 * SkillTuning.Of(SkillTuning.Ranching, SkillTuning.RanchingTaming) * level;
        }

        static bool Close(Component thing, float range)
        {
            var player = Player.m_localPlayer;
            return player != null && thing != null && Vector3.Distance(player.transform.position, thing.transform.position) <= range;
        }

        // A feed is a kindness, and the animals remember the one who keeps them.
        [HarmonyPostfix, HarmonyPatch(typeof(Tameable), nameof(Tameable.OnConsumedItem))]
        static void FedNearYou(Tameable __instance)
        {
            if (On && Close(__instance, 15f)) SkillsPack.Raise(SkillsPack.Ranching, FeedXp);
        }

        // Once a minute per animal, so standing and petting one is not a way to farm it.
        static readonly Dictionary<int, float> Petted = new Dictionary<int, float>();
        [HarmonyPostfix, HarmonyPatch(typeof(Tameable), nameof(Tameable.Interact))]
        static void Petting(Tameable __instance, Humanoid user, bool hold, bool alt)
        {
            if (!On || hold || alt || __instance == null || user == null || user != Player.m_localPlayer || !__instance.IsTamed()) return;
            int id = __instance.GetInstanceID();
            // Last holds when the next pet is allowed, not when the last one happened.
            if (Petted.TryGetValue(id, out float last) && Time.time < last) return;
            // The table is emptied past 256 animals so it cannot grow without end; cooldowns are
            // lost when that happens.
            if (Petted.Count > 256) Petted.Clear();
            Petted[id] = Time.time + 60f;
            SkillsPack.Raise(SkillsPack.Ranching, PetXp);
        }

        static readonly HarmonyLib.AccessTools.FieldRef<Character, HitData> LastHit = SafeAccess.FieldRef<Character, HitData>("m_lastHit");
        static readonly List<Player> Around = new List<Player>();

        [HarmonyPostfix, HarmonyPriority(Priority.Low)]
        [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
        static void MoreFromTheHerd(CharacterDrop __instance, ref List<KeyValuePair<GameObject, int>> __result)
        {
            if (!On || __instance == null || __result == null || __result.Count == 0) return;
            var character = __instance.GetComponent<Character>();
            if (character == null || character.IsPlayer() || character.IsBoss() || !character.IsTamed()) return;
            // Companions are left out.
            if (character.GetComponent<CompanionBehaviour>() != null) return;
            var netView = character.GetComponent<ZNetView>();
            // Only the owner of the dying animal changes the drops, so the yield is raised once
            // and not on every client.
            if (netView != null && netView.IsValid() && !netView.IsOwner()) return;

            var hit = LastHit == null ? null : LastHit(character);
            // Only a kill whose last hit came from a player counts; other deaths leave the drops
            // as they are.
            var player = hit?.GetAttacker() as Player;
            if (player == null) return;

            // Slaughter by the local player raises the skill; the killer's level raises the yield.
            if (player == Player.m_localPlayer) SkillsPack.Raise(SkillsPack.Ranching, SlaughterXp);
            float extra = YieldAt100 * SkillTuning.Of(SkillTuning.Ranching, SkillTuning.RanchingYield) * LevelOf(player);
            if (extra <= 0f) return;

            // Only stackable drops are raised.
            var result = new List<KeyValuePair<GameObject, int>>(__result.Count);
            foreach (var drop in __result)
            {
                var item = drop.Key != null ? drop.Key.GetComponent<ItemDrop>() : null;
                // Single items, like trophies, are left as they were, so the bonus never makes a
                // second unique item.
                bool stacks = item?.m_itemData?.m_shared != null && item.m_itemData.m_shared.m_maxStackSize > 1;
                result.Add(new KeyValuePair<GameObject, int>(drop.Key, stacks ? SkillsPack.Extra(drop.Value, extra) : drop.Value));
            }
            __result = result;
        }
    }
}
