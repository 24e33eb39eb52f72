using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// A skill that pays for what you kill. The higher the killer's Looting, the more of each
    /// stackable drop a slain creature leaves, with knife kills of animals counting extra.
    /// </summary>
    [HarmonyPatch]
    internal static class LootingSkill
    {
        internal const string XpRpc = "CysaRa_LootingXp";
        internal const string LevelKey = "MP_LootingLevel";

        internal static Skills.SkillType Looting;
        private static bool _registered;

        internal static bool Active => _registered && Plugin.LootingSkillEnabled != null && Plugin.LootingSkillEnabled.Value;

        internal static bool Hidden(Skills.SkillType skill)
        {
            // None never matches, so an unregistered Looting value hides no real skill.
            if (skill == Skills.SkillType.None || skill != Looting) return false;
            return !Active;
        }

        // The game keeps a character's last hit in a private field; the killer is read from it.
        private static readonly AccessTools.FieldRef<Character, HitData> LastHit = SafeAccess.FieldRef<Character, HitData>("m_lastHit");

        internal static void Register()
        {
            SkillConfig cfg = new()
            {
                Identifier = "cysara.looting",
                Name = Loc.Token("looting_skill"),
                Description = Loc.Token("looting_skill_desc"),
                IncreaseStep = 1f,
            };
            Sprite icon = Art.Sprite("MP_SkillLooting");
            if (icon != null) cfg.Icon = icon;

            Looting = SkillManager.Instance.AddSkill(cfg);
            _registered = true;

            // The skill registers ahead of Jotunn's own prefabs, so its icon has to land once they do.
            PrefabManager.OnVanillaPrefabsAvailable += SetIcon;
            Plugin.Log.LogInfo("The Looting skill is ready; it rises and shows up in your skills list while its setting is on.");
        }

        // The game's knife icons stand in for the skill's icon.
        private static void SetIcon()
        {
            if (!_registered) return;
            Player local = Player.m_localPlayer;
            MidgardSkills.Apply(local != null ? Traverse.Create(local).Field("m_skills").GetValue<Skills>() : null,
                                Looting, MidgardSkills.ItemIcon("KnifeButcher") ?? MidgardSkills.ItemIcon("KnifeFlint") ?? MidgardSkills.ItemIcon("LeatherScraps"));
        }

        // --- Reporting -----------------------------------------------------------------------

        // Kills handled on another client earn the killer Looting XP through this RPC.
        [HarmonyPostfix, HarmonyPatch(typeof(Game), nameof(Game.Start))]
        private static void RegisterRpc()
        {
            if (ZRoutedRpc.instance == null) return;
            // Registering twice throws; the warning keeps the game starting without remote XP.
            try { ZRoutedRpc.instance.Register<ZPackage>(XpRpc, OnXp); }
            catch (System.Exception e) { Plugin.Log.LogWarning($"Could not set up Looting XP for kills other players own: {e.Message}"); }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        private static void OnSpawned(Player __instance) { SetIcon(); Publish(__instance); }

        [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.RaiseSkill))]
        private static void OnRaise(Player __instance, Skills.SkillType skill)
        {
            if (skill == Looting) Publish(__instance);
        }

        // The local player writes their Looting level to their own ZDO, so a client handling a kill
        // for another player can read it.
        private static void Publish(Player player)
        {
            if (!Active || player == null || player != Player.m_localPlayer) return;
            ZNetView view = player.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            // Stored as a whole level from 0 to 100, the same scale LevelOf reads for remote
            // killers.
            int level = Mathf.FloorToInt(player.GetSkillFactor(Looting) * 100f);
            ZDO zdo = view.GetZDO();
            // Written only on change so the ZDO is not dirtied and resent on every raise.
            if (zdo.GetInt(LevelKey, 0) != level) zdo.Set(LevelKey, level);
        }

        // Another client handled the kill; the XP is raised here on the killer's own player.
        private static void OnXp(long sender, ZPackage package)
        {
            Player player = Player.m_localPlayer;
            if (!Active || player == null || player.IsDead()) return;
            // The sender's amount is capped to 0 to 1, so a message cannot raise more than one
            // kill's worth.
            float amount = Mathf.Clamp(package.ReadSingle(), 0f, 1f);
            if (amount > 0f) player.RaiseSkill(Looting, amount);
        }

        // --- The payout ------------------------------------------------------------------------

        // A low-priority postfix, so it runs after other postfixes and scales the drop list they leave.
        [HarmonyPostfix, HarmonyPriority(Priority.Low), HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
        private static void ScaleLoot(CharacterDrop __instance, ref System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<GameObject, int>> __result)
        {
            if (!Active || __instance == null || __result == null || __result.Count == 0) return;
            Character dead = __instance.GetComponent<Character>();
            if (dead == null || dead.IsPlayer() || dead.IsBoss()) return;
            ZNetView view = dead.GetComponent<ZNetView>();
            // Only the owner of the dead creature scales its drops, so one kill is not scaled on
            // several clients.
            if (view != null && view.IsValid() && !view.IsOwner()) return;

            HitData hit = LastHit != null ? LastHit(dead) : null;
            Player killer = hit?.GetAttacker() as Player;
            if (killer == null) return;

            // How much the kind of creature counts; zero turns the bonus off for it.
            float kind = Mathf.Clamp(KindMultiplier(dead), 0f, 2f);
            if (kind <= 0f) return;

            // The level is read before this kill's XP is granted.
            float level = LevelOf(killer);
            GrantXp(killer);

            // Bonus 100 with knife 50 at level 60 on a wild creature of kind 1: (100 + 50) / 100 ×
            // 0.6 = 0.9.
            float chance = (Mathf.Clamp(Plugin.LootingBonusAt100.Value, 0, 200) + KnifeExtra(dead, hit)) / 100f
                           * Mathf.Clamp01(level / 100f) * kind;
            if (chance <= 0f) return;

            var rolled = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<GameObject, int>>(__result.Count);
            foreach (var pair in __result)
            {
                int quantity = pair.Value;
                if (quantity > 0 && Stackable(pair.Key))
                {
                    int added = Mathf.FloorToInt(chance);
                    // The fraction is rolled: a chance of 1.3 adds one copy for sure and a second
                    // 30 percent of the time.
                    if (Random.value < chance - added) added++;
                    // Each added step repeats the whole stack: 3 hides with added 2 become 9;
                    // capped at 1000.
                    quantity = Mathf.Min(1000, quantity + quantity * added);
                }
                rolled.Add(new System.Collections.Generic.KeyValuePair<GameObject, int>(pair.Key, quantity));
            }
            // A new list replaces the result instead of editing the one other postfixes may still
            // hold.
            __result = rolled;
        }

        // Animals killed with a knife add an extra percentage to the bonus.
        private static int KnifeExtra(Character dead, HitData hit)
        {
            if (dead == null || hit == null || Plugin.LootingKnifeBonus == null) return 0;
            if (hit.m_skill != Skills.SkillType.Knives) return 0;
            if (!HuntingSkill.IsAnimal(dead)) return 0;
            return Mathf.Clamp(Plugin.LootingKnifeBonus.Value, 0, 200);
        }

        private static float KindMultiplier(Character dead)
        {
            // Tamed is checked first, so a tamed humanoid uses the tamed multiplier.
            if (dead.IsTamed()) return Plugin.LootingOnTamed.Value;
            if (dead is Humanoid) return Plugin.LootingOnHumanoids.Value;
            return Plugin.LootingOnWild.Value;
        }

        private static float LevelOf(Player killer)
        {
            if (killer == Player.m_localPlayer) return killer.GetSkillFactor(Looting) * 100f;
            ZNetView view = killer.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return 0f;
            // A remote killer's level comes from what their own client published; 0 if it never
            // did.
            return view.GetZDO().GetInt(LevelKey, 0);
        }

        private static void GrantXp(Player killer)
        {
            if (killer == Player.m_localPlayer) { killer.RaiseSkill(Looting, 1f); return; }
            long owner = killer.GetOwner();
            // Owner 0 means no known client for the killer, so this kill's XP is dropped.
            if (owner == 0 || ZRoutedRpc.instance == null) return;
            ZPackage package = new();
            package.Write(1f);
            ZRoutedRpc.instance.InvokeRoutedRPC(owner, XpRpc, package);
        }

        // Only items that stack get more; items that do not stack, such as gear, are left as they are.
        private static bool Stackable(GameObject prefab)
        {
            if (prefab == null) return false;
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) return false;
            return drop.m_itemData.m_shared.m_maxStackSize > 1;
        }
    }
}
