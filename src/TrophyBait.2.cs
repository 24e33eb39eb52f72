/*
 * Burning a trophy on a lit fire can summon the creature that drops it. A Harmony prefix on
 * Fireplace.UseItem handles the local player's trophy use, checks the fire, a shared cooldown and
 * the player's biome, then consumes one trophy. After that it either reports that nothing came or
 * starts a coroutine on the fireplace that spawns the creatures around the fire after a delay. The
 * trophy-to-creature table is built once from ZNetScene's prefabs and kept in a static dictionary.
 * The fail and frenzy chances come from synced settings, which are clamped and have defaults when
 * unset.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Burning a creature's trophy on a lit fire calls its kind in, as long as the player stands
    // in a land where that kind spawns.
    [HarmonyPatch]
    internal static class TrophyBait
    {
        internal static Synced<bool> Enabled;
        internal static Synced<float> FailChance;
        internal static Synced<float> FrenzyChance;
        private const float Wait = 30f;
        private const float Arrives = 8f;
        private const float Near = 18f;
        private const float Far = 26f;

        private static Dictionary<string, string> _kinds;
        private static float _readyAt;

        private static bool On => Enabled != null && Enabled.Value;
        /// <summary>
        /// The setting is a percentage clamped to 0–90 and then divided by 100, so 40 gives 0.4,
        /// 150 gives 0.9, and an unset setting gives 0.25.
        /// </summary>
        private static float Fail => FailChance != null ? Mathf.Clamp(FailChance.Value, 0f, 90f) / 100f : 0.25f;
        /// <summary>
        /// Clamped to 0–50 percent in the same way, so at most half of all successful calls become
        /// frenzies. The default is 0.1.
        /// </summary>
        private static float Frenzy => FrenzyChance != null ? Mathf.Clamp(FrenzyChance.Value, 0f, 50f) / 100f : 0.1f;

        [HarmonyPrefix, HarmonyPatch(typeof(Fireplace), nameof(Fireplace.UseItem))]
        private static bool BurnTrophy(Fireplace __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            // Returning true lets the original UseItem run, so any case this code does not claim
            // keeps the fire's normal item handling.
            if (!On || __instance == null || item == null || item.m_shared == null) return true;
            if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy) return true;
            var who = user as Player;
            if (who == null || who != Player.m_localPlayer) return true;
            var kind = KindOf(item);
            if (kind == null) return true;
            // From here on the prefix returns false, so the original method is skipped and the use
            // is reported as handled, even when it is refused.
            __result = true;

            if (!__instance.IsBurning()) { who.Message(MessageHud.MessageType.Center, "$msg_firenotburning"); return false; }
            // One static timestamp covers every fire and every trophy. A remaining time of 12.3
            // seconds is shown as 13.
            if (Time.time < _readyAt) { who.Message(MessageHud.MessageType.Center, Loc.T("bait_wait", Mathf.CeilToInt(_readyAt - Time.time))); return false; }
            var here = who.GetCurrentBiome();
            var land = LegendRumours.SpawnLand(kind);
            // Biomes are bit flags, so a creature that spawns in several lands passes if any of
            // them overlaps the player's current biome.
            if (land == Heightmap.Biome.None || (land & here) == Heightmap.Biome.None)
            {
                who.Message(MessageHud.MessageType.Center, Loc.T("bait_wrong_land", item.m_shared.m_name));
                return false;
            }

            var inv = who.GetInventory();
            if (inv == null || !inv.ContainsItem(item)) return false;
            inv.RemoveOneItem(item);
            // The cooldown starts once the trophy is taken, so a failed call still costs the
            // trophy and the wait.
            _readyAt = Time.time + Wait;
            var fire = __instance.transform;
            __instance.m_fuelAddedEffects.Create(fire.position, fire.rotation);
            if (Random.value < Fail)
            {
                who.Message(MessageHud.MessageType.Center, Loc.T("bait_nothing"));
                Plugin.Detail("Trophy bait: " + kind + " was called and nothing answered.");
                return false;
            }
            var frenzy = Random.value < Frenzy;
            // The integer Random.Range excludes its maximum, so a normal call brings 1 or 2
            // creatures and a frenzy brings 3 or 4.
            var count = frenzy ? Random.Range(3, 5) : Random.Range(1, 3);
            who.Message(MessageHud.MessageType.Center, Loc.T(frenzy ? "bait_frenzy" : "bait_burnt", item.m_shared.m_name));
            Plugin.Detail("Trophy bait: " + count + " " + kind + (frenzy ? " in a frenzy" : "") + " answer the smoke.");
            // The coroutine runs on the fireplace component, so it stops if that fireplace is
            // destroyed before the creatures arrive.
            __instance.StartCoroutine(Arrive(kind, fire.position, count, frenzy));
            return false;
        }

        // After the delay each caller lands on dry ground around the fire and hunts the player;
        // a frenzy brings them stronger and already alerted.
        private static IEnumerator Arrive(string kind, Vector3 fire, int count, bool frenzy)
        {
            yield return new WaitForSeconds(Arrives);
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(kind) : null;
            // If the prefab cannot be found, nothing spawns, although the trophy is already spent.
            if (prefab == null || ZoneSystem.instance == null) yield break;
            for (var i = 0; i < count; i++)
            {
                // A creature with no usable spot is skipped, so fewer than count may arrive.
                if (!Spot(fire, out var at)) continue;
                var instance = Object.Instantiate(prefab, at, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
                var character = instance != null ? instance.GetComponent<Character>() : null;
                if (character == null) continue;
                if (frenzy) character.SetLevel(2);
                var ai = instance.GetComponent<BaseAI>();
                if (ai == null) continue;
                ai.SetHuntPlayer(true);
                if (frenzy) ai.Alert();
            }
        }

        private static bool Spot(Vector3 fire, out Vector3 spot)
        {
            // Up to ten tries on a ring 18 to 26 units from the fire. A point whose ground lies
            // more than 0.5 below water level is rejected, and an accepted point is lifted 0.5
            // above the ground.
            for (var attempt = 0; attempt < 10; attempt++)
            {
                var angle = Random.Range(0f, Mathf.PI * 2f);
                var reach = Random.Range(Near, Far);
                var at = fire + new Vector3(Mathf.Cos(angle) * reach, 0f, Mathf.Sin(angle) * reach);
                var ground = ZoneSystem.instance.GetGroundHeight(at);
                if (ground < ZoneSystem.instance.m_waterLevel - 0.5f) continue;
                spot = new Vector3(at.x, ground + 0.5f, at.z);
                return true;
            }
            // The fallback position is only filled in because out parameters must be assigned.
            // Callers skip on false.
            spot = fire;
            return false;
        }

        // A trophy's kind is the creature that drops it. Bosses, players, the MP_ prefabs and
        // creatures that spawn in no land are left out.
        private static string KindOf(ItemDrop.ItemData item)
        {
            var drop = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            if (string.IsNullOrEmpty(drop)) return null;
            // An empty table is rebuilt on the next call, so a lookup made before ZNetScene exists
            // does not leave the table empty for good.
            if (_kinds == null || _kinds.Count == 0) _kinds = Kinds();
            return _kinds.TryGetValue(drop, out var kind) ? kind : null;
        }

        private static Dictionary<string, string> Kinds()
        {
            var kinds = new Dictionary<string, string>(System.StringComparer.Ordinal);
            if (ZNetScene.instance == null || ZNetScene.instance.m_prefabs == null) return kinds;
            foreach (var prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null || prefab.name.StartsWith("MP_", System.StringComparison.Ordinal)) continue;
                var character = prefab.GetComponent<Character>();
                var drop = prefab.GetComponent<CharacterDrop>();
                if (character == null || drop == null || drop.m_drops == null) continue;
                // A creature with no spawn land could never pass the biome check in BurnTrophy, so
                // it is left out here.
                if (character.m_boss || character is Player || LegendRumours.SpawnLand(prefab.name) == Heightmap.Biome.None) continue;
                foreach (var item in drop.m_drops)
                {
                    var drops = item != null && item.m_prefab != null ? item.m_prefab.GetComponent<ItemDrop>() : null;
                    if (drops == null || drops.m_itemData == null || drops.m_itemData.m_shared == null
                        || drops.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy
                        || kinds.ContainsKey(item.m_prefab.name)) continue;
                    kinds[item.m_prefab.name] = prefab.name;
                }
            }
            Plugin.Detail("Trophy bait: " + kinds.Count + " trophies can call their kind.");
            return kinds;
        }
    }
}
