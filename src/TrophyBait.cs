/*
 * Takes over the fireplace's UseItem when the local player uses a trophy that maps to a creature
 * kind. Checks run in order: fire lit, cooldown over, right biome, item still in the inventory.
 * Then one trophy is spent, the cooldown starts and rolls pick nothing, a normal answer or a
 * frenzy. A coroutine on the fireplace spawns the creatures after a delay. The trophy-to-kind
 * table is built from the scene's prefabs on first use.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// A trophy burnt at a lit fireplace, in the land its kind lives in, calls that kind: some
    /// moments later a few of them arrive a little beyond the flames and hunt the player.
    /// Sometimes nothing answers, and sometimes the kind comes in a frenzy.
    /// </summary>
    [HarmonyPatch]
    internal static class TrophyBait
    {
        internal static Synced<bool> Enabled;

        /// <summary>The share, %, of burnt trophies that nothing answers.</summary>
        internal static Synced<float> FailChance;

        /// <summary>The share, %, of answers that come in a frenzy.</summary>
        internal static Synced<float> FrenzyChance;

        /// <summary>Seconds before another trophy can be burnt.</summary>
        private const float Wait = 30f;

        /// <summary>Seconds from the burning to the arrivals.</summary>
        private const float Arrives = 8f;

        /// <summary>Beyond the flames.</summary>
        private const float Near = 18f;
        /// <summary>
        /// Spawn points are drawn at a random distance between Near and Far, 18 to 26 units from
        /// the fire.
        /// </summary>
        private const float Far = 26f;

        private static bool On => Enabled != null && Enabled.Value;

        /// <summary>
        /// Percent settings are clamped and turned into fractions: a fail setting of 120 gives 0.9
        /// and a frenzy setting of 75 gives 0.5. With no setting, the defaults are 0.25 and 0.10.
        /// </summary>
        private static float Fail => FailChance != null ? Mathf.Clamp(FailChance.Value, 0, 90) / 100f : 0.25f;
        private static float Frenzy => FrenzyChance != null ? Mathf.Clamp(FrenzyChance.Value, 0, 50) / 100f : 0.10f;

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.UseItem))]
        private static bool BurnTrophy(Fireplace __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            // Returning true lets the game's own UseItem run, which happens for non-trophies,
            // other users and trophies with no known kind.
            if (!On || __instance == null || item == null || item.m_shared == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy)
                return true;
            var player = user as Player;
            if (player == null || player != Player.m_localPlayer)
                return true;
            string kind = KindOf(item);
            if (kind == null)
                return true;
            // From here on the use is reported as taken, and every false return skips the game's
            // method, even when only a message is shown.
            __result = true;
            if (!__instance.IsBurning())
            {
                player.Message(MessageHud.MessageType.Center, "$msg_firenotburning");
                return false;
            }
            // _readyAt is one static time shared by all fireplaces, and the message rounds the
            // wait up, so 12.3 seconds left shows as 13.
            if (Time.time < _readyAt)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("bait_wait", Mathf.CeilToInt(_readyAt - Time.time)));
                return false;
            }
            Heightmap.Biome here = player.GetCurrentBiome();
            Heightmap.Biome land = LegendRumours.SpawnLand(kind);
            // The trophy works only where the kind's spawn biome flags share at least one flag
            // with the player's current biome.
            if (land == Heightmap.Biome.None || (land & here) == 0)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("bait_wrong_land", item.m_shared.m_name));
                return false;
            }
            Inventory inventory = player.GetInventory();
            if (inventory == null || !inventory.ContainsItem(item))
                return false;
            // The trophy is spent and the cooldown set before the fail roll, so a call that
            // nothing answers still costs both.
            inventory.RemoveOneItem(item);
            _readyAt = Time.time + Wait;
            Transform fire = __instance.transform;
            __instance.m_fuelAddedEffects.Create(fire.position, fire.rotation);
            if (Random.value < Fail)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("bait_nothing"));
                Plugin.Detail("Trophy bait: " + kind + " was called and nothing answered.");
                return false;
            }
            bool frenzy = Random.value < Frenzy;
            // Unity's integer Random.Range leaves out its upper bound, so a frenzy brings 3 or 4
            // creatures and a normal answer brings 1 or 2.
            int count = frenzy ? Random.Range(3, 5) : Random.Range(1, 3);
            player.Message(MessageHud.MessageType.Center, Loc.T(frenzy ? "bait_frenzy" : "bait_burnt", item.m_shared.m_name));
            Plugin.Detail("Trophy bait: " + count + " " + kind + (frenzy ? " in a frenzy" : "") + " answer the smoke.");
            // The coroutine runs on the fireplace, so Unity stops it if that object is destroyed
            // or deactivated before the arrivals.
            __instance.StartCoroutine(Arrive(kind, fire.position, count, frenzy));
            return false;
        }

        private static IEnumerator Arrive(string kind, Vector3 fire, int count, bool frenzy)
        {
            yield return new WaitForSeconds(Arrives);
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(kind) : null;
            if (prefab == null || ZoneSystem.instance == null)
                yield break;
            for (int i = 0; i < count; i++)
            {
                // When no dry spot is found, that creature is skipped, so fewer than count may
                // arrive.
                if (!Spot(fire, out Vector3 spot))
                    continue;
                GameObject spawned = Object.Instantiate(prefab, spot, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
                var creature = spawned != null ? spawned.GetComponent<Character>() : null;
                if (creature == null)
                    continue;
                if (frenzy)
                    creature.SetLevel(2);
                var ai = spawned.GetComponent<BaseAI>();
                if (ai != null)
                {
                    ai.SetHuntPlayer(true);
                    if (frenzy)
                        ai.Alert();
                }
            }
        }

        /// <summary>A spot on dry land, <see cref="Near"/>..<see cref="Far"/> from the fire.</summary>
        private static bool Spot(Vector3 fire, out Vector3 spot)
        {
            // There are up to 10 random tries. A point counts as dry when its ground is at most
            // 0.5 below water level, and the creature is placed 0.5 above that ground.
            for (int tries = 0; tries < 10; tries++)
            {
                float angle = Random.Range(0f, Mathf.PI * 2f);
                float range = Random.Range(Near, Far);
                var point = fire + new Vector3(Mathf.Cos(angle) * range, 0f, Mathf.Sin(angle) * range);
                float ground = ZoneSystem.instance.GetGroundHeight(point);
                if (ground >= ZoneSystem.instance.m_waterLevel - 0.5f)
                {
                    spot = new Vector3(point.x, ground + 0.5f, point.z);
                    return true;
                }
            }
            spot = fire;
            return false;
        }

        /// <summary>
        /// The table is built on first use and built again on later calls for as long as it is
        /// empty.
        /// </summary>
        private static string KindOf(ItemDrop.ItemData item)
        {
            string drop = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            if (string.IsNullOrEmpty(drop))
                return null;
            if (_kinds == null || _kinds.Count == 0)
                _kinds = Kinds();
            string kind;
            return _kinds.TryGetValue(drop, out kind) ? kind : null;
        }

        /// <summary>
        /// Scene prefabs are skipped when their name starts with "MP_", when they lack Character or
        /// CharacterDrop, when they are bosses or players, and when they have no spawn land. When
        /// several creatures drop the same trophy, the first one scanned keeps it.
        /// </summary>
        private static Dictionary<string, string> Kinds()
        {
            var map = new Dictionary<string, string>(System.StringComparer.Ordinal);
            if (ZNetScene.instance == null || ZNetScene.instance.m_prefabs == null)
                return map;
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null || prefab.name.StartsWith("MP_", System.StringComparison.Ordinal))
                    continue;
                var character = prefab.GetComponent<Character>();
                var drops = prefab.GetComponent<CharacterDrop>();
                if (character == null || drops == null || drops.m_drops == null)
                    continue;
                if (character.m_boss || character is Player)
                    continue;
                if (LegendRumours.SpawnLand(prefab.name) == Heightmap.Biome.None)
                    continue;
                foreach (CharacterDrop.Drop drop in drops.m_drops)
                {
                    ItemDrop itemDrop = (drop != null && drop.m_prefab != null) ? drop.m_prefab.GetComponent<ItemDrop>() : null;
                    if (itemDrop == null || itemDrop.m_itemData == null || itemDrop.m_itemData.m_shared == null || itemDrop.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy)
                        continue;
                    if (!map.ContainsKey(drop.m_prefab.name))
                        map[drop.m_prefab.name] = prefab.name;
                }
            }
            Plugin.Detail("Trophy bait: " + map.Count + " trophies can call their kind.");
            return map;
        }

        private static Dictionary<string, string> _kinds;
        private static float _readyAt;
    }
}
