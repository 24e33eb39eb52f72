/*
 * Intercepts Humanoid.UseItem so that using bone fragments on a hovered crop speeds up its growth.
 * Returning true lets the game's own use run, and returning false ends it here. Uses made from the
 * inventory screen, by other characters, or while Enabled is unset or off all pass through. The
 * plant's grow time is read through reflection on GetGrowTime, and its planting time is read from
 * the plant's ZDO. When the plant is less than half grown, its planting time is moved back, two
 * fragments are removed, and Farming is raised.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Bone meal for crops. Using bone fragments on a plant that is less than half grown spends two of them and
    /// moves the plant's planting time back by a quarter of its grow time, so it ripens sooner.
    /// </summary>
    [HarmonyPatch]
    internal static class BoneMeal
    {
        internal static Synced<bool> Enabled;

        private const string Meal = "BoneFragments";
        private const int Dose = 2;
        private const float Hurry = 0.25f;

        // A crop at least this far along is left to finish on its own.
        private const float HalfGrown = 0.5f;

        private static readonly MethodInfo GrowTime = AccessTools.Method(typeof(Plant), "GetGrowTime");

        private static bool On { get { return Enabled != null && Enabled.Value; } }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
        private static bool FeedCrop(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
        {
            if (!On || fromInventoryGui || item == null || item.m_dropPrefab == null || item.m_dropPrefab.name != Meal) { return true; }
            Player player = __instance as Player;
            // Only the local player's own use is handled, because the hover object and the
            // messages are local to that player.
            if (player == null || player != Player.m_localPlayer) { return true; }

            GameObject under = player.GetHoverObject();
            Plant plant = under != null ? under.GetComponentInParent<Plant>() : null;
            // GrowTime is null when the GetGrowTime method could not be found, and then the item
            // is used as usual.
            if (plant == null || GrowTime == null || ZNet.instance == null) { return true; }

            ZNetView view = plant.GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null) { return true; }

            Inventory from = inventory ?? player.GetInventory();
            // CountItems counts by shared name across every stack, so two single fragments in
            // separate slots are enough.
            if (from == null || from.CountItems(item.m_shared.m_name) < Dose)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("bonemeal_few", Dose));
                return false;
            }

            float grow;
            try
            {
                grow = (float)GrowTime.Invoke(plant, null);
            }
            catch (Exception e)
            {
                Plugin.Detail("Bone meal could not read a crop's grow time: " + e.Message);
                return true;
            }

            DateTime now = ZNet.instance.GetTime();
            // A plant with no stored planting time counts as planted just now, so it reads as 0
            // seconds grown.
            DateTime planted = new DateTime(zdo.GetLong(ZDOVars.s_plantTime, now.Ticks));
            double have = (now - planted).TotalSeconds;

            // For example, with a grow time of 4000 s and 1000 s already grown, 1000 < 2000, so it
            // is fed. A plant at 2000 s or more is refused.
            if (grow <= 0f || have >= grow * HalfGrown)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("bonemeal_enough", plant.GetHoverName()));
                return false;
            }

            // Ownership is claimed before the write, so this client's change to the ZDO is the one
            // kept.
            view.ClaimOwnership();
            // Continuing the example, planting moves back 1000 s, so the plant reads 2000 s grown.
            // That is exactly half, so a second dose is refused.
            zdo.Set(ZDOVars.s_plantTime, planted.AddSeconds(-grow * Hurry).Ticks);
            from.RemoveItem(item.m_shared.m_name, Dose);
            player.RaiseSkill(Skills.SkillType.Farming, HalfGrown);
            player.Message(MessageHud.MessageType.Center, Loc.T("bonemeal_fed", plant.GetHoverName()));
            return false;
        }
    }
}
