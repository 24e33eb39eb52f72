using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Two things the Hunting rank adds, each behind its own switch and both off the same level:
    // nearby wild prey marked on the minimap, and more meat from starred prey.
    [HarmonyPatch]
    internal static class HuntingTracks
    {
        // Within this far a wild animal can be marked on the minimap; the reach grows with the rank.
        // Each pin names the animal and its distance.
        private const float ReachAt0 = 40f;
        private const float ReachAt100 = 150f;
        private const float Every = 3f;
        private const float YieldPerStarAt100 = 0.25f;
        /// <summary>
        /// This caps the number of pins however high the rank rises.
        /// </summary>
        private const int MostPins = 3;
        private static float _next;

        // The tracks are followed from the local player's own Update, patched below.
        private static bool TracksOn => HuntingSkill.Active && Tracks != null && Tracks.Value;
        internal static Synced<bool> Tracks;

        // Every track this client has put up, so each pass takes down only its own rather than
        // leaving a pin per pass to stack up.
        private static readonly List<Minimap.PinData> Pins = new List<Minimap.PinData>();
        private static readonly List<KeyValuePair<float, Character>> Found = new List<KeyValuePair<float, Character>>();

        private static void Clear()
        {
            if (Minimap.instance != null)
                foreach (Minimap.PinData pin in Pins)
                    if (pin != null) Minimap.instance.RemovePin(pin);
            Pins.Clear();
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "Update")]
        private static void Follow(Player __instance)
        {
            // Runs for the local player only, and at most every Every seconds.
            if (__instance == null || __instance != Player.m_localPlayer || Time.time < _next) return;
            _next = Time.time + Every;

            if (!TracksOn || Minimap.instance == null || __instance.IsDead())
            {
                if (Pins.Count > 0) Clear();
                return;
            }
            // Each pass takes down the old pins before adding new ones, so pins never stack up.
            Clear();

            // The level is read again at each pass, since the pins are remade every few seconds.
            float level = HuntingSkill.Level(__instance);
            // 40 m at Hunting 0, 95 m at half, 150 m at full.
            float reach = Mathf.Lerp(ReachAt0, ReachAt100, level);
            Vector3 at = __instance.transform.position;

            Found.Clear();
            foreach (Character creature in Character.GetAllCharacters())
            {
                if (creature == null || creature.IsDead() || !HuntingSkill.IsPrey(creature)) continue;
                float distance = Vector3.Distance(at, creature.transform.position);
                if (distance <= reach) Found.Add(new KeyValuePair<float, Character>(distance, creature));
            }
            // The old pins are already gone, so nothing stays on the map when no prey is found.
            if (Found.Count == 0) return;
            // Nearest first.
            Found.Sort((a, b) => a.Key.CompareTo(b.Key));

            // One pin at rank zero, two from half way, three at full rank.
            int wanted = Mathf.Clamp(1 + Mathf.FloorToInt(level * 2f + 0.001f), 1, MostPins);
            for (int i = 0; i < Found.Count && i < wanted; i++)
            {
                Character creature = Found[i].Value;
                string name = Localization.instance != null ? Localization.instance.Localize(creature.m_name) : creature.m_name;
                Pins.Add(Minimap.instance.AddPin(creature.transform.position, Minimap.PinType.Icon3, Loc.T("pack_hunting_track", name, Mathf.RoundToInt(Found[i].Key)), false, false, 0L));
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "OnDestroy")]
        private static void Gone(Player __instance)
        {
            // The minimap may already be gone here, so the list is only emptied without calling
            // RemovePin.
            if (__instance == Player.m_localPlayer) Pins.Clear();
        }

        // Only stackable drops are scaled. The list is changed only on the peer that owns the prey,
        // and only when the local player landed the last hit.
        private static readonly AccessTools.FieldRef<Character, HitData> LastHit =
            SafeAccess.FieldRef<Character, HitData>("m_lastHit");

        [HarmonyPostfix]
        [HarmonyPriority(Priority.Low)]
        [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
        private static void BiggerPreyMoreMeat(CharacterDrop __instance, ref List<KeyValuePair<GameObject, int>> __result)
        {
            if (!YieldOn || __instance == null || __result == null || __result.Count == 0) return;
            Character prey = __instance.GetComponent<Character>();
            // Starred prey only.
            if (prey == null || !HuntingSkill.IsPrey(prey) || prey.GetLevel() <= 1) return;
            ZNetView nview = prey.GetComponent<ZNetView>();
            // Owner only, so the drop list is scaled once and not again on every peer; a missing
            // or invalid view still passes.
            if (nview != null && nview.IsValid() && !nview.IsOwner()) return;
            Character killer = LastHit != null ? LastHit(prey)?.GetAttacker() : null;
            // A null attacker or one that is not a Player fails the cast check and is skipped.
            if (killer as Player == null || (Player)killer != Player.m_localPlayer) return;

            // A share per star above one at full rank, scaled by the tuning value and the rank.
            float per = YieldPerStarAt100
                        * SkillTuning.Of(SkillTuning.Hunting, SkillTuning.HuntingYield)
                        * HuntingSkill.Level((Player)killer)
                        * (prey.GetLevel() - 1);
            if (per <= 0f) return;

            // A new list is returned rather than editing the one the game gave.
            List<KeyValuePair<GameObject, int>> scaled = new List<KeyValuePair<GameObject, int>>(__result.Count);
            foreach (KeyValuePair<GameObject, int> drop in __result)
            {
                ItemDrop item = drop.Key != null ? drop.Key.GetComponent<ItemDrop>() : null;
                // Any stackable item counts as meat here; single items such as trophies keep their
                // count.
                bool meat = item?.m_itemData?.m_shared != null && item.m_itemData.m_shared.m_maxStackSize > 1;
                scaled.Add(new KeyValuePair<GameObject, int>(drop.Key, meat ? SkillsPack.Extra(drop.Value, per) : drop.Value));
            }
            __result = scaled;
        }
        internal static Synced<bool> PreyYield;
        private static bool YieldOn => HuntingSkill.Active && PreyYield != null && PreyYield.Value;
    }
}
