/*
 * Adds a craftable item, cloned from the surtling core and tinted cold, that stores lantern-ring
 * charge as a number in its custom data and pours it into the worn ring when the local player uses
 * it. Register hooks two events once and builds the item once, while Apply turns its recipe on or
 * off to match On. A battery's capacity is the ring's full charge times a charge count that rises
 * with the ring's level. Feed fills carried batteries in inventory order, Missing and HearthLine
 * report on them, and two Harmony patches take over item use and extend the tooltip.
 */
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
    /// A stone that stores lantern-ring charge and pours it back into the worn ring.
    ///
    /// How much each one holds grows with the ring's own rune level: one ring's full
    /// charge for every so many levels.
    [HarmonyPatch]
    internal static class RingBattery
    {
        internal const string Prefab = "MP_RingBattery";
        internal const string StoreKey = "mp_rb_store";
        private const string Base = "SurtlingCore";

        private static readonly Color Tone = new Color(0.55f, 0.75f, 0.85f, 1f);
        private static readonly Color Glow = new Color(0.12f, 0.22f, 0.28f, 1f);

        internal static Synced<bool> Enabled;
        internal static Synced<int> LevelsPerCharge;

        /// <summary>
        /// Needs both the lantern ring feature and this item's own synced switch.
        /// </summary>
        internal static bool On
        { get { return LanternRing.On && Enabled != null && Enabled.Value; } }

        /// <summary>
        /// Clamped to 1–10, and 5 when the synced setting does not exist yet.
        /// </summary>
        private static int Per
        { get { return LevelsPerCharge != null ? Mathf.Clamp(LevelsPerCharge.Value, 1, 10) : 5; } }

        private static bool _made;
        private static bool _hooked;

        // Every recipe made is remembered, so one switch can take the batteries out of
        // every crafting menu at once without remaking them.
        private static readonly List<Recipe> Made = new List<Recipe>();
        private static readonly List<ItemDrop.ItemData> Found = new List<ItemDrop.ItemData>();

        internal static void Register()
        {
            if (!_hooked)
            {
                _hooked = true;
                // Apply reruns after every config sync and after item registration, so recipe
                // availability keeps following the switch.
                ConfigSync.Changed += Apply;
                ItemManager.OnItemsRegistered += Apply;
            }
            // _made is set before Make runs, so a failed build is not retried on later calls.
            if (_made) return;
            _made = true;
            // A failure leaves the item out but still lets Apply run over whatever recipes were
            // recorded.
            try { Make(); } catch (Exception e)
            { Plugin.Log.LogWarning("The ring battery could not be made, so it is left out. " + e.Message); }
            Apply();
        }

        private static void Make()
        {
            // Without the base prefab nothing is built and Made stays empty, so Apply has nothing
            // to toggle.
            if (PrefabManager.Instance.GetPrefab(Base) == null)
            { Plugin.Log.LogWarning("The game has no surtling core to build the ring battery from, so it is left out."); return; }

            // Built from a surtling core, and it shows as one, tinted cold.
            var custom = new CustomItem(Prefab, Base, new ItemConfig
            {
                Name = Loc.Token("ring_battery_name"),
                Description = Loc.Token("ring_battery_desc"),
                Icons = Art.Icons(Prefab),
                CraftingStation = CraftingStations.Forge,
                Amount = 1,
                Requirements = new[]
                {
                    new RequirementConfig { Item = "Bronze", Amount = 2 },
                    new RequirementConfig { Item = Base, Amount = 2 },
                    new RequirementConfig { Item = "GreydwarfEye", Amount = 5 },
                },
            });

            if (!ItemManager.Instance.AddItem(custom))
            { Plugin.Log.LogWarning("The ring battery could not be added to the game."); return; }

            // One to a slot, so each keeps its own charge.
            ItemDrop drop = custom.ItemDrop;
            if (drop != null && drop.m_itemData?.m_shared != null)
            {
                var s = drop.m_itemData.m_shared;
                // A stack size of 1 gives every battery its own custom data, and so its own stored
                // charge.
                s.m_itemType = ItemDrop.ItemData.ItemType.Material;
                s.m_maxStackSize = 1;
                s.m_teleportable = true;
                s.m_weight = 1f;
                s.m_value = 0;
            }

            Tint(custom.ItemPrefab);

            // The recipe is recorded so Apply can enable or disable it later.
            if (custom.Recipe?.Recipe != null) Made.Add(custom.Recipe.Recipe);
            Plugin.Log.LogInfo("Registered the ring battery.");
        }

        /// Same shape, cooled off: a cold tint and glow, a dim light, pale sparks.
        private static void Tint(GameObject prefab)
        {
            if (prefab == null) return;
            foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers are skipped here; their colour is set through the particle
                // systems below.
                if (r is ParticleSystemRenderer) continue;
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null) continue;
                    // Each material is copied before tinting, so the shared material asset keeps
                    // its look wherever else it is used.
                    var m = new UnityEngine.Material(mats[i]);
                    m.name = mats[i].name + "_MPBattery";
                    // Moves the colour 70% of the way toward Tone.
                    if (m.HasProperty("_Color")) m.color = Color.Lerp(m.color, Tone, 0.7f);
                    if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Glow);
                    mats[i] = m;
                }
                r.sharedMaterials = mats;
            }
            foreach (var l in prefab.GetComponentsInChildren<Light>(true))
            {
                l.color = Tone;
                l.intensity *= 0.5f;
            }
            foreach (var ps in prefab.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                main.startColor = new ParticleSystem.MinMaxGradient(
                    new Color(Tone.r, Tone.g, Tone.b, 0.4f));
            }
        }

        internal static void Apply()
        {
            bool on = On;
            // The recipe stays defined and is only enabled or disabled, so switching back needs no
            // rebuild.
            foreach (var r in Made) if (r != null) r.m_enabled = on;
        }

        // --- the hit, read off the item ---

        internal static bool Is(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null) return false;
            // The prefab name is checked first; the shared display name is only a fallback for
            // items without a drop prefab.
            if (item.m_dropPrefab != null) return item.m_dropPrefab.name == Prefab;
            return item.m_shared.m_name == Loc.Token("ring_battery_name");
        }

        internal static float Stored(ItemDrop.ItemData item)
        {
            string raw; float v;
            // A missing or unparsable value reads as 0, and a negative one is raised to 0;
            // invariant culture matches the format Keep writes.
            if (item?.m_customData != null && item.m_customData.TryGetValue(StoreKey, out raw)
                && float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                return Mathf.Max(0f, v);
            return 0f;
        }

        private static void Keep(ItemDrop.ItemData item, float value)
        {
            if (item == null) return;
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            // Written with at most two decimals and a dot whatever the locale, e.g. 3.14159
            // becomes "3.14".
            item.m_customData[StoreKey] = Mathf.Max(0f, value).ToString("0.##", CultureInfo.InvariantCulture);
        }

        // --- what it is holding, the ring's own level ---

        // The worn ring wins; otherwise the first lantern ring carried.
        private static ItemDrop.ItemData RingOf(Player player)
        {
            ItemDrop.ItemData worn = LanternRing.WornRing(player);
            if (worn != null) return worn;
            Inventory inv = player?.GetInventory();
            if (inv != null)
                foreach (var it in inv.GetAllItems())
                    if (LanternRing.IsRing(it)) return it;
            return null;
        }

        internal static int Charges(Player player)
        {
            // Level 0 or below counts as level 1 in the division below.
            int level = LanternGrowth.LevelOf(RingOf(player));
            // At five levels a charge, 1-5 is one charge, 6-10 two, and so on.
            return 1 + (Mathf.Max(1, level) - 1) / Per;
        }

        internal static float Most(Player player)
        {
            // For example, a ring whose full charge is 100 with two charges allows each battery to
            // hold 200.
            return Charges(player) * LanternCharge.FullOf(RingOf(player));
        }

        private static List<ItemDrop.ItemData> Batteries(Player player)
        {
            // The same list is cleared and refilled on each call, so a result is only good until
            // the next call.
            Found.Clear();
            Inventory inv = player?.GetInventory();
            if (inv == null) return Found;
            foreach (var it in inv.GetAllItems()) if (Is(it)) Found.Add(it);
            return Found;
        }

        internal static float Missing(Player player)
        {
            if (!On || player == null) return 0f;
            float most = Most(player);
            float gap = 0f;
            // Each gap is floored at 0, so an overfull battery does not cancel another's need:
            // with Most 200, batteries at 150 and 250 give 50.
            foreach (var b in Batteries(player)) gap += Mathf.Max(0f, most - Stored(b));
            return gap;
        }

        internal static void Feed(Player player, float amount)
        {
            if (!On || player == null || amount <= 0f) return;
            float most = Most(player);
            foreach (var b in Batteries(player))
            {
                float held = Stored(b);
                // Batteries within 0.01 of full are treated as full and skipped.
                if (held >= most - 0.01f) continue;
                // With amount 80 and a battery at 150 of 200, 50 goes here and 30 moves on to the
                // next battery.
                float added = Mathf.Min(amount, most - held);
                Keep(b, held + added);
                amount -= added;
                // Whatever is left after every battery is full is not stored anywhere.
                if (amount <= 0f) return;
            }
        }

        internal static string HearthLine(Player player)
        {
            if (!On || player == null) return null;
            List<ItemDrop.ItemData> bs = Batteries(player);
            if (bs.Count == 0) return null;
            float most = Most(player);
            float held = 0f;
            // Each battery counts only up to the current capacity, and the percent is taken
            // against capacity times the number of batteries.
            foreach (var b in bs) held += Mathf.Min(Stored(b), most);
            return Loc.T("ring_battery_hearth", RuneHearth.Percent(held, most * bs.Count));
        }

        private static string Whole(float value)
        {
            // Floors, so 12.9 shows as "12".
            return Mathf.FloorToInt(value).ToString(CultureInfo.InvariantCulture);
        }

        // --- using one: give it to the ring the hand is already holding ---

        private static void Drain(Player player, ItemDrop.ItemData battery)
        {
            if (!On)
            { player.Message(MessageHud.MessageType.Center, Loc.T("ring_battery_off")); return; }

            ItemDrop.ItemData ring = LanternRing.WornRing(player);
            if (ring == null)
            { player.Message(MessageHud.MessageType.Center, Loc.T("ring_battery_no_ring")); return; }

            // Stored charge is capped at the current capacity before use.
            float held = Mathf.Min(Stored(battery), Most(player));
            // Below half a unit, the battery counts as empty.
            if (held <= 0.5f)
            { player.Message(MessageHud.MessageType.Center, Loc.T("ring_battery_empty")); return; }

            // Only the worn ring is filled; a ring that is merely carried is not.
            float spare = LanternCharge.FullOf(ring) - LanternCharge.Of(ring);
            if (spare <= 0.5f)
            { player.Message(MessageHud.MessageType.Center, Loc.T("ring_battery_ring_full")); return; }

            // With 150 held and 60 of room in the ring, 60 is poured and the battery keeps 90.
            float pour = Mathf.Min(held, spare);
            LanternCharge.Fill(ring, pour);
            Keep(battery, held - pour);
            // Saved once, after both the ring and the battery have changed.
            LanternCharge.Save();
            LanternLooks.Sound("sfx_dverger_heal_finish", player.transform.position + Vector3.up, false);
            player.Message(MessageHud.MessageType.Center,
                Loc.T("ring_battery_used", Whole(pour), Whole(held - pour)));
        }

        /// Activation is the game's own: clicking the item in the inventory, just as with
        /// a torch or a tonic.
        [HarmonyPrefix, HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
        private static bool Use(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item)
        {
            // Returning true hands the call back to the game: for other items, for other humanoids
            // or remote players, and for items not in that inventory.
            if (!Is(item)) return true;
            var player = __instance as Player;
            if (player == null || player != Player.m_localPlayer) return true;

            Inventory inv = inventory ?? player.GetInventory();
            if (inv == null || !inv.ContainsItem(item)) return true;

            try
            {
                // A throw inside Drain is logged, and the use is still swallowed below.
                Drain(player, item);
            }
            catch (Exception e)
            { Plugin.Log.LogWarning("The ring battery tripped up and gave nothing. " + e.Message); }

            // Never reaches the game's own handling.
            return false;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
            new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        private static void Tooltip(ItemDrop.ItemData item, ref string __result)
        {
            // The tooltip gains one of three endings: the switch is off, no ring is carried, or
            // stored and capacity figures with the charge count and levels per charge.
            if (!Is(item)) return;
            Player p = Player.m_localPlayer;
            if (!On || p == null)
            { __result += "\n\n" + Loc.T("ring_battery_off"); return; }

            if (RingOf(p) == null)
            {
                __result += "\n\n" + Loc.T("ring_battery_tip_no_ring", Whole(Stored(item)));
                return;
            }

            float most = Most(p);
            __result += "\n\n" + Loc.T("ring_battery_tip",
                Whole(Mathf.Min(Stored(item), most)), Whole(most), Charges(p), Per);
        }
    }
}
