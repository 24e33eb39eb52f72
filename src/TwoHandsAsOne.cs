using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Two-handed weapons, carried in one hand: an atgeir, a greatsword, a
    // two-handed club or a two-handed axe becomes a one-handed weapon that draws
    // and swings like its one-handed kin. Its skill and damage stay its own.
    // What was changed is kept, and put back when the option is turned off.
    [HarmonyPatch]
    internal static class TwoHandsAsOne
    {
        internal static Synced<bool> Enabled;

        // What each changed weapon was before, so it can be put back.
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, Kept> Changed =
            new Dictionary<ItemDrop.ItemData.SharedData, Kept>();
        private static bool _hooked;    // subscribed to setting changes
        private static bool _told;

        // The weapon as the game made it, whether or not it is changed now.
        internal static void AsMade(ItemDrop.ItemData.SharedData shared, out ItemDrop.ItemData.ItemType type,
            out ItemDrop.ItemData.AnimationState hold, out Attack primary, out Attack secondary)
        {
            // A weapon changed earlier reports the values kept from before the change, not what it
            // holds now.
            if (shared != null && Changed.TryGetValue(shared, out Kept kept) && kept != null)
            { type = kept.Type; hold = kept.Hold; primary = kept.Primary; secondary = kept.Secondary; return; }
            type = shared != null ? shared.m_itemType : ItemDrop.ItemData.ItemType.None;
            hold = shared != null ? shared.m_animationState : ItemDrop.ItemData.AnimationState.Unarmed;
            primary = SpearsForward.Original(shared);
            secondary = shared?.m_secondaryAttack;
        }

        private static bool On => Enabled != null && Enabled.Value;    // off until the setting is bound

        internal static void Init()
        {
            // Only one subscription, however often Init runs.
            if (_hooked) return;
            _hooked = true;
            ConfigSync.Changed += Apply;
        }

        // Applied once the item database is built.
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Low)]
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static void AfterAwake() => Apply();

        // And again when the database is copied from another one.
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Low)]
        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
        private static void AfterCopy() => Apply();

        // The family pair of a two-handed prefab, or null.
        internal static string Counterpart(ItemDrop.ItemData.SharedData shared, string prefab)
        {
            // Never a piece of the mod's own.
            if (shared == null || shared.m_itemType != ItemDrop.ItemData.ItemType.TwoHandedWeapon
                || (prefab ?? "").StartsWith("MP_", StringComparison.Ordinal)) return null;
            // Clubs and axes are matched by skill too, so only weapons of the club or axe skill
            // are changed.
            switch (shared.m_animationState)
            {
                case ItemDrop.ItemData.AnimationState.Atgeir: return "SpearBronze";
                case ItemDrop.ItemData.AnimationState.Greatsword: return "SwordIron";
                case ItemDrop.ItemData.AnimationState.TwoHandedClub
                    when shared.m_skillType == Skills.SkillType.Clubs: return "MaceIron";
                case ItemDrop.ItemData.AnimationState.TwoHandedAxe
                    when shared.m_skillType == Skills.SkillType.Axes: return "AxeIron";
                default: return null;
            }
        }

        internal static void Apply()
        {
            try
            {
                ObjectDB db = ObjectDB.instance;
                // Everything changed earlier goes back exactly as it was first.
                foreach (KeyValuePair<ItemDrop.ItemData.SharedData, Kept> item in Changed)
                    Restore(item.Key, item.Value);
                Changed.Clear();
                if (!On || db == null || db.m_items == null) return;
                int done = 0;
                foreach (GameObject go in db.m_items)
                {
                    ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
                    ItemDrop.ItemData.SharedData twoHanded = drop?.m_itemData?.m_shared;
                    string match = Counterpart(twoHanded, go?.name);
                    // Items sharing one SharedData are changed only once, so the kept values stay
                    // the ones from before the change.
                    if (match == null || Changed.ContainsKey(twoHanded)) continue;
                    GameObject oneHandedGo = db.GetItemPrefab(match);
                    ItemDrop.ItemData.SharedData oneHanded = oneHandedGo != null ? oneHandedGo.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                    // Skipped when the one-handed weapon or its attack is missing.
                    if (oneHanded == null || SpearsForward.Original(oneHanded) == null) continue;
                    Changed[twoHanded] = new Kept
                    {
                        Type = twoHanded.m_itemType, Hold = twoHanded.m_animationState,
                        Primary = twoHanded.m_attack, Secondary = twoHanded.m_secondaryAttack
                    };
                    twoHanded.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
                    twoHanded.m_animationState = oneHanded.m_animationState;      // ie the one-handed family's draw
                    // The attacks are cloned, so the one-handed weapon's own attacks are never
                    // shared or altered.
                    twoHanded.m_attack = SpearsForward.Original(oneHanded).Clone();  // ...and its own swing of the main attack
                    twoHanded.m_secondaryAttack = oneHanded.m_secondaryAttack?.Clone();
                    done++;
                }
                if (done > 0) Plugin.Log.LogInfo("Two handed weapons in one hand: " + done + " weapons now swing like their one handed kin.");
            }
            catch (Exception error)
            {
                // Logged only once per session, however many times Apply fails.
                if (!_told) { _told = true; Plugin.Log.LogWarning("Two handed weapons in one hand tripped up, so those weapons stay as the game made them. This is only logged once. " + error.Message); }
            }
        }

        // Puts a weapon back as it was.
        private static void Restore(ItemDrop.ItemData.SharedData shared,
            Kept kept)
        {
            if (shared == null || kept == null) return;
            shared.m_itemType = kept.Type;
            shared.m_animationState = kept.Hold;
            shared.m_attack = kept.Primary;
            shared.m_secondaryAttack = kept.Secondary;
        }

        private sealed class Kept
        {
            public ItemDrop.ItemData.ItemType Type;
            public ItemDrop.ItemData.AnimationState Hold;
            public Attack Primary, Secondary;
        }
    }
}
