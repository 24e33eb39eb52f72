using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    // Four grades of taming rope. Thrown at a wild creature, a rope holds it
    // calm for a while and takes a share off what's left of its taming time.
    // With tiers on, the better grades also speed up the rest of the taming,
    // and the top two keep the roped creature from picking a target at all.
    [HarmonyPatch]
    internal static class TamingRope
    {
        internal const string ItemName = "MP_TamingRope";
        internal const string Rpc = "MP_Rope", TierRpc = "MP_RopeT";
        internal const string BoundKey = "MP_BoundUntil", TierKey = "MP_RopeTier";
        private const string BaseItem = "LeatherScraps";
        private const float Reach = 6f;

        internal static Synced<bool> Tiers;

        private sealed class Tier
        {
            internal int Level;
            internal string Prefab, NameKey, DescKey;
            internal Color Tint, Glow;
            internal string Station;
            internal int StationLevel;
            internal int Amount;
            internal RequirementConfig[] Recipe;
            // Taming ticks are divided by Speed while a rope of this grade is on;
            // Hold is how many seconds the creature stays bound, and Share the
            // part of the whole taming time one rope takes off.
            internal float Speed, Hold, Share;
            // Keeps a roped creature from taking a target.
            internal bool Calm;
            // May be thrown again on a creature that's still bound.
            internal bool Instant;
            // The item's name token once registered, which a held rope is looked up by.
            internal string Name;
            internal Recipe Made;
        }

        private static readonly Tier[] All =
        {
            new() { Level = 1, Prefab = ItemName, NameKey = "mounts_rope_name", DescKey = "mounts_rope_desc",
                Tint = new Color(1f, 0.86f, 0.55f, 1f), Glow = Color.clear,
                Station = CraftingStations.Workbench, StationLevel = 1,
                Amount = 2,
                Recipe = new[] { new RequirementConfig(BaseItem, 4, 0, true), new RequirementConfig("Resin", 2, 0, true) },
                Speed = 0.75f, Hold = 15f, Share = 0.15f },

            new() { Level = 2, Prefab = "MP_TamingRopeStrong", NameKey = "mounts_rope2_name", DescKey = "mounts_rope2_desc",
                Tint = new Color(1f, 0.62f, 0.32f, 1f), Glow = Color.clear,
                Station = CraftingStations.Forge, StationLevel = 2,
                Amount = 2,
                Recipe = new[] { new RequirementConfig("Bronze", 1, 0, true), new RequirementConfig("TrollHide", 2, 0, true), new RequirementConfig(BaseItem, 4, 0, true) },
                Speed = 0.5f, Hold = 20f, Share = 0.20f },

            new() { Level = 3, Prefab = "MP_TamingRopeRunic", NameKey = "mounts_rope3_name", DescKey = "mounts_rope3_desc",
                Tint = new Color(0.82f, 0.9f, 1f, 1f), Glow = new Color(0.1f, 0.3f, 0.55f, 1f),
                Station = CraftingStations.Forge, StationLevel = 4,
                Amount = 1,
                Recipe = new[] { new RequirementConfig("Silver", 2, 0, true), new RequirementConfig("WolfPelt", 2, 0, true), new RequirementConfig("Crystal", 1, 0, true) },
                Speed = 0.25f, Hold = 30f, Share = 0.25f, Calm = true },

            new() { Level = 4, Prefab = "MP_Gleipnir", NameKey = "mounts_rope4_name", DescKey = "mounts_rope4_desc",
                Tint = new Color(1f, 0.5f, 0.2f, 1f), Glow = new Color(1.4f, 0.5f, 0.1f, 1f),
                Station = CraftingStations.BlackForge, StationLevel = 3,
                Amount = 1,
                Recipe = new[] { new RequirementConfig("FlametalNew", 4, 0, true), new RequirementConfig("AskHide", 4, 0, true), new RequirementConfig("CelestialFeather", 2, 0, true), new RequirementConfig("MoltenCore", 1, 0, true) },
                Speed = 0.25f, Hold = 30f, Share = 1f, Calm = true, Instant = true },
        };

        // Filled in as each rope is registered, keyed by its item name token.
        private static readonly Dictionary<string, Tier> ByName = new();

        private static readonly AccessTools.FieldRef<MonsterAI, Character> HuntedBy =
            SafeAccess.FieldRef<MonsterAI, Character>("m_targetCreature");

        // The flag that says a warning has been heard and is being acted on,
        // so it has to come down with the hunt.
        private static readonly AccessTools.FieldRef<BaseAI, bool> AlertOf =
            SafeAccess.FieldRef<BaseAI, bool>("m_alerted");
        private static readonly AccessTools.FieldRef<BaseAI, ZNetView> ViewOf =
            SafeAccess.FieldRef<BaseAI, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<BaseAI, Tameable> TameOf =
            SafeAccess.FieldRef<BaseAI, Tameable>("m_tamable");
        private static readonly int BoundHash = BoundKey.GetStableHashCode();
        private static readonly int TierHash = TierKey.GetStableHashCode();

        // The game's own completion of a tame, run once a rope has used up the
        // last of the taming time.
        private static readonly Action<Tameable> Tame = SafeAccess.Call<Action<Tameable>>(typeof(Tameable), "Tame");

        internal static bool Enabled => Plugin.TamingRopesEnabled != null && Plugin.TamingRopesEnabled.Value;
        internal static bool TiersOn => Enabled && Tiers != null && Tiers.Value;

        // -- recipe registration --
        internal static void Register()
        {
            GameObject source = PrefabManager.Instance.GetPrefab(BaseItem);
            if (source == null) { Plugin.Log.LogWarning("Could not find the game's LeatherScraps; the taming ropes will be unavailable."); return; }
            foreach (Tier tier in All)
                Add(source, tier);
        }

        private static void Add(GameObject source, Tier tier)
        {
            GameObject made = PrefabManager.Instance.CreateClonedPrefab(tier.Prefab, source);
            if (made == null) return;
            Paint(made, tier);

            ItemDrop.ItemData.SharedData item = made.GetComponent<ItemDrop>().m_itemData.m_shared;
            item.m_maxStackSize = tier.Instant ? 5 : 20;
            item.m_weight = 0.5f;

            var custom = new CustomItem(made, false, new ItemConfig { Name = Loc.Token(tier.NameKey), Description = Loc.Token(tier.DescKey), Icons = Art.Icons(tier.Prefab) ?? Mounts.Picture(made), CraftingStation = tier.Station, MinStationLevel = tier.StationLevel, Amount = tier.Amount, Requirements = tier.Recipe });
            if (!ItemManager.Instance.AddItem(custom))
            {
                Plugin.Log.LogWarning("Could not add the " + tier.Prefab + " taming rope.");
                return;
            }
            tier.Made = custom.Recipe?.Recipe;
            tier.Name = custom.ItemDrop.m_itemData.m_shared.m_name;
            ByName[tier.Name] = tier;
        }

        // Each grade's materials are cloned and tinted, with a glow on the
        // grades that have one.
        private static void Paint(GameObject item, Tier tier)
        {
            bool glows = tier.Glow.maxColorComponent > 0f;
            foreach (Renderer renderer in item.GetComponentsInChildren<Renderer>(true))
            {
                Material[] mats = renderer.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null) continue;
                    Material clone = new(mats[i]) { name = $"{mats[i].name}_MP{tier.Level}" };
                    // Multiplied rather than replaced, so the ropes stay what
                    // they are and just come up in a different shade.
                    if (clone.HasProperty("_Color")) clone.color = clone.color * tier.Tint;
                    if (glows && clone.HasProperty("_EmissionColor"))
                    {
                        clone.EnableKeyword("_EMISSION");
                        clone.SetColor("_EmissionColor", tier.Glow);
                    }
                    mats[i] = clone;
                }
                renderer.sharedMaterials = mats;
            }
        }

        // The basic rope follows the taming-rope switch, the other grades the
        // tiers one as well.
        internal static void Apply()
        {
            bool basic = Enabled, rest = TiersOn;
            foreach (Tier tier in All)
                if (tier.Made != null)
                    tier.Made.m_enabled = tier.Level == 1 ? basic : rest;
        }

        private static Tier Of(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared?.m_name == null) return null;
            ByName.TryGetValue(item.m_shared.m_name, out Tier tier);
            return tier;
        }

        internal static bool IsRope(ItemDrop.ItemData item) => Of(item) != null;

        private static Tier At(int level) => level >= 1 && level <= All.Length ? All[level - 1] : null;

        internal static void Listen(Tameable tame)
        {
            ZNetView view = tame != null ? tame.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid()) return;
            view.Register<long>(Rpc, (sender, who) => RPC_Rope(tame, view, 1));
            view.Register<int>(TierRpc, (sender, level) => RPC_Rope(tame, view, level));
        }

        internal static bool Use(Tameable tame, Humanoid user, ItemDrop.ItemData item)
        {
            Tier tier = Of(item);
            if (!Enabled)
            {
                user?.Message(MessageHud.MessageType.Center, Loc.T("mounts_rope_off"));
                return true;
            }
            if (tier.Level > 1 && !TiersOn)
            {
                user?.Message(MessageHud.MessageType.Center, Loc.T("mounts_rope_tiers_off"));
                return true;
            }

            Character char_ = tame.GetComponent<Character>();
            ZNetView view = tame.GetComponent<ZNetView>();
            if (char_ == null || view == null || !view.IsValid() || tame.GetComponent<MonsterAI>() == null || char_.IsDead()) return false;

            string name = char_.GetHoverName();
            if (tame.IsTamed()) { user?.Message(MessageHud.MessageType.Center, Loc.T("mounts_rope_tamed", name)); return true; }
            if (TameAny.Excluded(tame)) { user?.Message(MessageHud.MessageType.Center, Loc.T("mounts_rope_refused", name)); return true; }

            if (user != null && Vector3.Distance(user.transform.position, char_.transform.position) > Reach)
            {
                user.Message(MessageHud.MessageType.Center, Loc.T("mounts_rope_far", name));
                return true;
            }

            if (!tier.Instant && Bound(view))
            {
                user?.Message(MessageHud.MessageType.Center, Loc.T("mounts_rope_already", name));
                return true;
            }

            if (tier.Level == 1)
            {
                long who = (user as Player)?.GetPlayerID() ?? 0L;
                view.InvokeRPC(Rpc, who);
            }
            else view.InvokeRPC(TierRpc, tier.Level);

            user?.GetInventory().RemoveOneItem(item);
            user?.Message(MessageHud.MessageType.Center, Loc.T(tier.Instant ? "mounts_rope_bind" : "mounts_rope_thrown", name));
            return true;
        }

        private static void RPC_Rope(Tameable tame, ZNetView view, int level)
        {
            Tier tier = At(level);
            if (tier == null || tame == null || view == null || !view.IsValid() || !view.IsOwner() || tame.IsTamed() || !Enabled) return;
            if (tier.Level > 1 && !TiersOn) return;
            if (TameAny.Excluded(tame)) return;

            ZDO zdo = view.GetZDO();
            zdo.Set(BoundKey, ZNet.instance.GetTime().Ticks + TimeSpan.FromSeconds(tier.Hold).Ticks);
            if (TiersOn && zdo.GetInt(TierHash, 0) < tier.Level)
                zdo.Set(TierHash, tier.Level, false);

            float left = zdo.GetFloat(ZDOVars.s_tameTimeLeft, tame.m_tamingTime);
            left = Mathf.Max(0f, left - tame.m_tamingTime * tier.Share);
            zdo.Set(ZDOVars.s_tameTimeLeft, left);

            Calm(tame);

            Character c = tame.GetComponent<Character>();
            Vector3 pos = c != null ? c.GetCenterPoint() : tame.transform.position;
            tame.m_sootheEffect?.Create(pos, Quaternion.identity, null, 1f);
            if (left <= 0f) Tame?.Invoke(tame);
        }

        // The creature's hunt, the alert it's acting on and where its feet are
        // headed, all brought down to nothing.
        private static void Calm(Tameable tame)
        {
            MonsterAI ai = tame.GetComponent<MonsterAI>();
            if (ai == null) return;
            if (HuntedBy != null) HuntedBy(ai) = null;
            if (AlertOf != null) AlertOf(ai) = false;
            ai.StopMoving();
        }

        // Bound until the host time written by the last rope that landed.
        internal static bool Bound(ZNetView view)
        {
            if (view == null || !view.IsValid() || ZNet.instance == null) return false;
            long bound = view.GetZDO().GetLong(BoundHash, 0L);
            return bound > 0L && ZNet.instance.GetTime().Ticks < bound;
        }

        private static Tier Roped(ZNetView view)
        {
            if (!TiersOn || view == null || !view.IsValid()) return null;
            return At(view.GetZDO().GetInt(TierHash, 0));
        }

        // A bound, untamed creature is kept calm for as long as the rope holds.
        internal static bool Hold(MonsterAI ai)
        {
            if (ai == null || ByName.Count == 0 || !Enabled) return false;
            if (!Bound(ViewOf != null ? ViewOf(ai) : ai.GetComponent<ZNetView>())) return false;
            Tameable tame = TameOf != null ? TameOf(ai) : ai.GetComponent<Tameable>();
            if (tame == null || tame.IsTamed()) return false;

            Calm(tame);
            return true;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Tameable), nameof(Tameable.DecreaseRemainingTime))]
        private static void Boost(Tameable __instance, ref float time)
        {
            if (!TiersOn || __instance == null || __instance.IsTamed()) return;
            Tier tier = Roped(__instance.GetComponent<ZNetView>());
            if (tier != null && tier.Speed > 0f) time /= tier.Speed;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateTarget))]
        private static bool StayCalm(MonsterAI __instance, ref bool canHearTarget, ref bool canSeeTarget)
        {
            if (!TiersOn || __instance == null) return true;
            Tameable tame = TameOf != null ? TameOf(__instance) : __instance.GetComponent<Tameable>();
            if (tame == null || tame.IsTamed()) return true;
            Tier tier = Roped(ViewOf != null ? ViewOf(__instance) : __instance.GetComponent<ZNetView>());
            if (tier == null || !tier.Calm) return true;
            canHearTarget = false;
            canSeeTarget = false;
            if (HuntedBy != null) HuntedBy(__instance) = null;
            if (AlertOf != null) AlertOf(__instance) = false;
            return false;
        }

        // The hover lines for a roped creature: the grade's boost, then how
        // long it stays bound.
        internal static string Describe(Tameable tame)
        {
            if (tame == null || tame.IsTamed()) return null;
            ZNetView view = tame.GetComponent<ZNetView>();
            string line = null;
            Tier roped = Roped(view);
            if (roped != null)
                line = Loc.T(roped.Calm ? "mounts_rope_boost_calm" : "mounts_rope_boost", roped.Speed.ToString("0.##", CultureInfo.InvariantCulture));
            if (!Bound(view)) return line;
            long bound = view.GetZDO().GetLong(BoundKey, 0L);
            int seconds = Mathf.Max(1, Mathf.CeilToInt((float)TimeSpan.FromTicks(bound - ZNet.instance.GetTime().Ticks).TotalSeconds));
            string held = Loc.T("mounts_rope_bound", seconds);
            return line != null ? line + "\n" + held : held;
        }
    }
}
