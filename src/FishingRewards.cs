using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>The kinder, fuller side of fishing (ADR-0051). Everything here is grants, never
    /// spawns: extra catches, small treasures, journal gifts and the news of a legendary.</summary>
    [HarmonyPatch]
    internal static class FishingRewards
    {
        internal const string GiftKey = "MP_fish_gift";
        internal const string LegendCall = "MP_FishLegend";
        // The journal's sixth bit, past the five species steps.
        private const int LegendBit = 5;
        /// <summary>
        /// These are cumulative species counts. A species counts once it has at least one logged
        /// catch.
        /// </summary>
        private static readonly int[] KindSteps = { 3, 6, 10, 15, 20 };

        /// <summary>The legend is told to the whole server as a routed RPC on every peer. It
        /// registers once, at Game.Start, before any catch can land; with no routed RPC the
        /// message is shown locally instead.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Game), nameof(Game.Start))]
        private static void RegisterCall()
        {
            // Without a routed RPC, nothing is registered, and Announce and Start show their
            // messages locally instead.
            if (ZRoutedRpc.instance == null) return;
            try
            {
                ZRoutedRpc.instance.Register<string, string, float>(LegendCall,
                    (System.Action<long, string, string, float>)Heard);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Fishing: legendary catches could not be shared with other players this session: {ex.Message}");
            }
        }

        /// <summary>The skill at the end of a cast ADR-0050's way: the catch's tier, doubled for a
        /// perfect landing and raised for a quick one, and with rewards on, a larger share plus
        /// the fight's phases.</summary>
        internal static float SkillGain(int tier, bool perfect, bool quick, FishFightState s)
        {
            // Worked example: tier 2, perfect and quick gives 2 × 2 = 4, then 6, then 10.5 with
            // rewards on, before any phase bonus.
            float gain = tier * (perfect ? 2f : 1f);
            if (quick) gain *= 1.5f;
            if (Fishing.RewardsOn)
            {
                gain *= 1.75f;
                if (s != null && s.Phases != null) gain += tier * s.Phase;
            }
            return gain;
        }

        /// <summary>The chance that a small, common catch is two. Only those — a double of a trophy
        /// would strand a half-size or double-weight monster with no fight behind it (ADR-0045) —
        /// raised by the skill, the rod's tier and a perfect landing.</summary>
        internal static float DoubleChance(FishKind kind, float skill, int rod, bool perfect)
        {
            if (kind == null || kind.Rarity != FishRarity.Common || kind.MaxKg > 10f) return 0f;
            // Capped at 1. Worked example: full skill, a tier 4 rod and a perfect landing give
            // 0.08 + 0.17 + 0.09 + 0.1 = 0.44. A tier 1 rod adds nothing.
            return Mathf.Clamp01(0.08f + 0.17f * Mathf.Clamp01(skill) + 0.03f * Mathf.Max(0, rod - 1)
                + (perfect ? 0.1f : 0f));
        }

        /// <summary>The second one lands as a real catch: the same kind and stars, sized anew,
        /// handed over like the first, and counted as a catch-board stat.</summary>
        internal static void Double(Player owner, FishCatch made, Fish hooked, FishFightState s, bool perfect)
        {
            if (!Fishing.RewardsOn || owner == null || made == null || made.Special != FishSpecial.None
                || s == null) return;
            var chance = DoubleChance(made.Kind, s.Place != null ? s.Place.Skill : 0f, s.Rod, perfect);
            // Random.value lies in [0, 1], so a chance of 0 never fires.
            if (chance <= 0f || UnityEngine.Random.value >= chance) return;
            // The twin copies only the kind and stars. The size is rolled fresh.
            var twin = new FishCatch { Kind = made.Kind, Stars = made.Stars };
            FishingKinds.Size(twin, live: false);
            FishingItems.GiveFish(owner, twin, hooked);
            // The twin counts as a second catch in the fishing stat.
            Game.instance?.IncrementPlayerStat(PlayerStatType.Fishing, 1L);
            owner.Message(MessageHud.MessageType.TopLeft, Loc.T("fish_double", made.Name));
        }

        /// <summary>After a catch lands: the journal gifts, a line to everybody for a legendary,
        /// and for a perfect or quick landing a chance at a small treasure — a grant, never a
        /// spawn, so nothing here can out-grow its box.</summary>
        internal static void Landed(Player owner, FishCatch made, FishFightState s, bool perfect, bool quick, string bait)
        {
            if (!Fishing.RewardsOn || owner == null || made == null) return;
            if (made.Special == FishSpecial.None && made.Kind != null)
            {
                try { Milestones(owner); }
                catch (Exception ex) { Plugin.Detail($"Fishing: a journal gift was skipped ({ex.Message})."); }
                if (made.Kind.Rarity == FishRarity.Legendary) Announce(owner, made);
            }
            // Special catches never roll for treasure. A perfect landing beats a quick one: 35%
            // against 15%.
            var chance = made.Special != FishSpecial.None ? 0f : perfect ? 0.35f : quick ? 0.15f : 0f;
            // The place is needed to pick the biome tier, so without a fight state there is no
            // treasure.
            if (chance > 0f && UnityEngine.Random.value < chance && s != null) Treasure(owner, s.Place, bait);
        }

        /// <summary>The name a box line shows — the amount and the item's own display name
        /// (ADR-0045).</summary>
        private static string Named(string prefab, int amount)
        {
            var itemPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var drop = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
            // An unknown prefab or a non-positive amount returns null. GiveAll then neither gives
            // that item nor names it.
            if (drop == null || amount <= 0) return null;
            var name = Localization.instance != null ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name) : prefab;
            return $"{amount} {name}";
        }

        private static string GiveAll(Player owner, params KeyValuePair<string, int>[] items)
        {
            var names = new List<string>();
            foreach (var item in items)
            {
                var name = Named(item.Key, item.Value);
                if (name == null) continue;
                FishingItems.Give(owner, item.Key, item.Value);
                names.Add(name);
            }
            return string.Join(", ", names);
        }

        /// <summary>A prefab and its amount.</summary>
        private static KeyValuePair<string, int> P(string prefab, int amount)
        {
            return new KeyValuePair<string, int>(prefab, amount);
        }

        internal static void Treasure(Player owner, FishPlace place, string bait)
        {
            var tier = FishingItems.Tier(place != null ? place.Biome : Heightmap.Biome.Meadows);
            var ocean = place != null && place.Biome == Heightmap.Biome.Ocean;
            var pool = new List<KeyValuePair<KeyValuePair<string, int>, float>>();
            void Eligible(string prefab, int amount, float weight)
            {
                // Only items the ObjectDB knows enter the pool, so a missing prefab never takes up
                // weight.
                if (ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(prefab) != null) pool.Add(new KeyValuePair<KeyValuePair<string, int>, float>(P(prefab, amount), weight));
            }
            // The legend lure is never handed back as bait. It keeps its own, rarer entry further
            // down. Without bait the treasure is plain FishingBait.
            Eligible(!string.IsNullOrEmpty(bait) && !string.Equals(bait, "MP_LegendLure", StringComparison.Ordinal)
                ? bait : "FishingBait", UnityEngine.Random.Range(2, 4), 30f);
            // The coin count grows 40% per biome tier. At tier 2 the factor is 1.8, so the range
            // is roughly 11 to 25.
            Eligible("Coins", Mathf.RoundToInt(UnityEngine.Random.Range(6f, 14f) * (1f + 0.4f * tier)), 25f);
            Eligible("Amber", 1, 15f);
            if (tier >= 3 || ocean) Eligible("AmberPearl", 1, 8f);
            if (tier >= 4) Eligible("Ruby", 1, 4f);
            if (ocean)
            {
                Eligible("Chitin", UnityEngine.Random.Range(1, 3), 8f);
                // place cannot be null here, because ocean is only true when place is set.
                if (place.Sea) Eligible("MP_MessageBottle", 1, 6f);
            }
            Eligible("MP_LegendLure", 1, 4f);
            var total = 0f;
            foreach (var entry in pool) total += entry.Value;
            // This is a weighted pick. The roll falls in [0, total), and the first entry that
            // drives it below zero wins. With an empty pool the total is 0, no entry is visited
            // and nothing is given.
            var pick = UnityEngine.Random.value * total;
            foreach (var entry in pool)
            {
                pick -= entry.Value;
                if (pick >= 0f) continue;
                var names = GiveAll(owner, entry.Key);
                if (names.Length > 0) owner.Message(MessageHud.MessageType.TopLeft, Loc.T("fish_treasure", names));
                return;
            }
        }

        internal static int Gifts(Player player)
        {
            if (player == null || player.m_customData == null
                || !player.m_customData.TryGetValue(GiftKey, out var raw)) return 0;
            // A missing or unreadable value counts as no gifts given.
            return int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var bits) ? bits : 0;
        }

        /// <summary>Gifts for the species the player's journal (ADR-0059) holds, and one for a
        /// legendary. Only ever adds the gifts: each is marked once given, so being met again
        /// issues nothing a second time (ADR-0006).</summary>
        private static void Milestones(Player owner)
        {
            if (owner.m_customData == null) return;
            var species = 0;
            var legend = false;
            foreach (var record in FishingRecords.Read(owner).Values)
            {
                if (record == null || record.Count <= 0) continue;
                species++;
                var kind = FishingKinds.Of(record.Prefab);
                if (kind != null && kind.Rarity == FishRarity.Legendary) legend = true;
            }
            var bits = Gifts(owner);
            var before = bits;
            for (var i = 0; i < KindSteps.Length; i++)
            {
                // Bit i records step i. One call can pass several steps: a player at 6 species
                // with no bits set gets steps 0 and 1 together.
                if ((bits & (1 << i)) != 0 || species < KindSteps[i]) continue;
                bits |= 1 << i;
                var names = GiveAll(owner, Gift(i));
                owner.Message(MessageHud.MessageType.TopLeft, Loc.T("fish_gift_kinds", KindSteps[i], names));
            }
            // Bit 5 sits past the five species steps, so the legendary gift shares the same stored
            // number.
            if (legend && (bits & (1 << LegendBit)) == 0)
            {
                bits |= 1 << LegendBit;
                var names = GiveAll(owner, P("MP_LegendLure", 2), P("AmberPearl", 1));
                owner.Message(MessageHud.MessageType.TopLeft, Loc.T("fish_gift_legend", names));
            }
            // Nothing is written and no sound plays unless at least one new gift was marked.
            if (bits == before) return;
            // The bits are stored invariant so Gifts parses them back the same way on any locale.
            owner.m_customData[GiftKey] = bits.ToString(CultureInfo.InvariantCulture);
            Fishing.Sound("sfx_gui_biomefound", owner.transform.position, 0.5f);
        }

        private static KeyValuePair<string, int>[] Gift(int step)
        {
            switch (step)
            {
                case 0: return new[] { P("FishingBait", 10) };
                case 1: return new[] { P("MP_LegendLure", 2) };
                case 2: return new[] { P("FineWood", 4), P("BronzeNails", 4) };
                case 3: return new[] { P("FishingBait", 20), P("AmberPearl", 1) };
                default: return new[] { P("MP_LegendLure", 3), P("Coins", 60) };
            }
        }

        private static void Announce(Player owner, FishCatch made)
        {
            var who = owner.GetPlayerName();
            // The message goes out as a broadcast. Without a routed RPC it is shown only on this
            // machine.
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, LegendCall, who, made.Kind.Prefab, made.Kg);
            else Heard(0L, who, made.Kind.Prefab, made.Kg);
        }

        /// <summary>A peer's legend, as the local player's own message: who caught it, what it
        /// was and how much it weighed. Every recipient re-checks the toggle (ADR-0018).</summary>
        private static void Heard(long sender, string who, string prefab, float kg)
        {
            try
            {
                var me = Player.m_localPlayer;
                var kind = FishingKinds.Of(prefab ?? "");
                // With the mod off, no local player or an unknown prefab, the message is dropped.
                if (!Fishing.On || me == null || kind == null) return;
                // A peer's weight is clamped to 0 to 1000 kg before it is shown.
                var catchRow = new FishCatch { Kind = kind, Kg = Mathf.Clamp(kg, 0f, 1000f) };
                // The length follows the cube root of the weight. For example, 8 kg gives 2 ×
                // Shape. The 0.01 floor keeps a zero weight from giving a zero length.
                catchRow.Cm = kind.Shape * Mathf.Pow(Mathf.Max(0.01f, catchRow.Kg), 1f / 3f);
                me.Message(MessageHud.MessageType.TopLeft,
                    Loc.T("fish_legend_news", who ?? "?", catchRow.Name, FishingFight.Weight(catchRow)));
            }
            catch (Exception ex) { Plugin.Detail($"Fishing: a legendary catch message was skipped ({ex.Message})."); }
        }
    }

    /// <summary>The better rod (ADR-0050): a fourth quality tier the vanilla Fishing Rod can carry,
    /// with a longer line. With the toggle off the rod's own maximum quality is put back
    /// (ADR-0018).</summary>
    [HarmonyPatch]
    internal static class FishingRod
    {
        internal const string Rod = "FishingRod";
        internal const int Top = 4;

        private static readonly List<Recipe> Recipes = new List<Recipe>();
        private static int _vanillaQuality = -1;

        /// <summary>The rod's recipe at the workbench, with materials per upgrade level and the
        /// station's level (MinStationLevel) as a second gate.</summary>
        internal static void Register()
        {
            try
            {
                var config = new Jotunn.Configs.RecipeConfig();
                config.Name = "MP_Recipe_Fishing_Rod";
                config.Item = Rod;
                config.Amount = 1;
                config.CraftingStation = Jotunn.Configs.CraftingStations.Workbench;
                // The workbench must be at level 2 before the rod can be crafted here.
                config.MinStationLevel = 2;
                config.Requirements = new[]
                {
                    new Jotunn.Configs.RequirementConfig { Item = "FineWood", Amount = 3, AmountPerLevel = 2, Recover = true },
                    new Jotunn.Configs.RequirementConfig { Item = "LeatherScraps", Amount = 4, AmountPerLevel = 2, Recover = true },
                    new Jotunn.Configs.RequirementConfig { Item = "BronzeNails", Amount = 4, AmountPerLevel = 4, Recover = true },
                    new Jotunn.Configs.RequirementConfig { Item = "Iron", Amount = 0, AmountPerLevel = 1, Recover = true },
                };
                var recipe = new Jotunn.Entities.CustomRecipe(config);
                // Only a recipe that was actually added is tracked, so Apply only toggles recipes
                // that exist.
                if (Jotunn.Managers.ItemManager.Instance.AddRecipe(recipe)
                    && recipe.Recipe != null)
                {
                    Recipes.Add(recipe.Recipe);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Fishing: the rod recipe could not be added, so rods stay as they are. {ex.Message}");
            }
        }

        /// <summary>The toggle's side on the vanilla rod: its recipe and its fourth quality tier,
        /// both on, or put back exactly as the game had them.</summary>
        internal static void Apply()
        {
            var on = Fishing.On;
            foreach (var recipe in Recipes)
            {
                if (recipe != null) recipe.m_enabled = on;
            }
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Rod) : null;
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) return;
            var shared = drop.m_itemData.m_shared;
            // The game's own maximum is captured on the first call only, before this method
            // changes it. Later calls can then put it back exactly.
            if (_vanillaQuality < 0) _vanillaQuality = shared.m_maxQuality;
            // Max keeps a higher maximum the game may already have.
            shared.m_maxQuality = on ? Mathf.Max(Top, _vanillaQuality) : _vanillaQuality;
        }

        private static bool IsRod(ItemDrop.ItemData item)
        {
            if (item == null) return false;
            // The prefab name is checked first. The shared name is only the fallback for items
            // without a drop prefab.
            if (item.m_dropPrefab != null) return item.m_dropPrefab.name == Rod;
            return item.m_shared != null && item.m_shared.m_name == "$item_fishingrod";
        }

        /// <summary>The tier of the held rod (1 for no rod, or the mod off). Reads the main
        /// hand.</summary>
        internal static int Level(Player player)
        {
            if (!Fishing.On || player == null) return 1;
            // RightItem may be unset, and in that case the player counts as holding no rod.
            var item = DualWield.RightItem != null ? DualWield.RightItem((Humanoid)player) : null;
            if (!IsRod(item)) return 1;
            // The item's own quality clamps to the tiers this mod knows about.
            return Mathf.Clamp(item.m_quality, 1, Top);
        }

        /// <summary>The line a rod of this tier gives out: 30 m on the crudest rod and 6 m more
        /// for each tier above it.</summary>
        internal static float LineAt(int level)
        {
            // Tier 1 gives 30 m and tier 4 gives 48 m. Levels outside 1 to 4 are clamped first.
            return 30f + 6f * (Mathf.Clamp(level, 1, Top) - 1);
        }

        internal static void GiveUpgraded(Player player, int level)
        {
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Rod) : null;
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) return;
            // Working on a clone leaves the prefab's shared item data as it is.
            var data = drop.m_itemData.Clone();
            data.m_dropPrefab = prefab;
            data.m_stack = 1;
            data.m_quality = Mathf.Clamp(level, 1, Top);
            // This runs after the quality is set, so the durability is the maximum for the chosen
            // tier.
            data.m_durability = data.GetMaxDurability();
            FishingItems.Give(player, data);
        }

        /// <summary>The tooltip's lines about this rod, under vanilla's own: its tier and line
        /// length, and for a higher tier a second line.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
            new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        private static void TooltipShowsReel(ItemDrop.ItemData item, int qualityLevel, ref string __result)
        {
            if (!Fishing.On || __result == null || !IsRod(item)) return;
            // The tooltip clamps the same way Level does, so an out-of-range quality shows as tier
            // 1 to 4.
            var shown = Mathf.Clamp(qualityLevel, 1, Top);
            __result += "\n" + Loc.T("fish_rod_tip", shown, Mathf.RoundToInt(LineAt(shown)));
            // Only tiers above 1 get the second line. For example, tier 3 passes 2.
            if (shown <= 1) return;
            __result += "\n" + Loc.T("fish_rod_tip_more", shown - 1);
        }
    }

    /// <summary>A shoal (ADR-0051): a crew of floats at one patch — or a catch at a spot with its
    /// own fish — may start a pod for two minutes, shared with every peer as a routed RPC.</summary>
    [HarmonyPatch]
    internal static class FishingShoal
    {
        internal const string Call = "MP_FishShoal";
        internal const float Radius = 35f;
        private const float Seconds = 120f;
        /// <summary>Floats this close make a crew at one patch.</summary>
        private const float Crew = 40f;

        /// <summary>The game's clock in seconds: the shared network time where there is one,
        /// Time.time where there is none — never persisted anywhere.</summary>
        private static double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;

        private sealed class Shoal
        {
            internal Vector3 At;
            internal double Until;
            internal float RippleAt;
        }

        private static readonly List<Shoal> Live = new List<Shoal>();

        /// <summary>One call on every peer, registered once at Game.Start before any catch can
        /// land; with no routed RPC the shoal starts locally only.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Game), nameof(Game.Start))]
        private static void RegisterCall()
        {
            // Shoals from an earlier session are dropped on every Game.Start.
            Live.Clear();
            if (ZRoutedRpc.instance == null) return;
            try
            {
                ZRoutedRpc.instance.Register<Vector3, float>(Call, (System.Action<long, Vector3, float>)Heard);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Fishing shoals could not be shared with other players this session: {ex.Message}");
            }
        }

        private static float Flat(Vector3 a, Vector3 b)
        {
            var x = a.x - b.x;
            var z = a.z - b.z;
            return Mathf.Sqrt((x * x) + (z * z));
        }

        private static void Prune()
        {
            var now = Now;
            Live.RemoveAll(s => s.Until < now);
        }

        /// <summary>True while a live shoal covers this spot. A shoal never starts inside another,
        /// so two finds at one spot cannot chain into a never-ending run.</summary>
        internal static bool Near(Vector3 at)
        {
            // The check returns before pruning when nothing is live, which avoids a clock read on
            // every call.
            if (Live.Count == 0) return false;
            Prune();
            foreach (var shoal in Live)
            {
                if (Flat(shoal.At, at) < Radius) return true;
            }
            return false;
        }

        /// <summary>How many fishing floats are out within a crew's patch of this catch.</summary>
        internal static int Floats(Vector3 at)
        {
            var crew = 0;
            foreach (var fishingFloat in FishingFloat.GetAllInstances())
            {
                if (fishingFloat != null && Flat(fishingFloat.transform.position, at) < Crew) crew++;
            }
            return crew;
        }

        /// <summary>A finished, unremarkable catch may bring a shoal with it: a chance if a crew of
        /// floats is working this patch, a smaller one if it was fished at a spot that has its own
        /// fish. Never from a legendary — the boss has its own announcement (ADR-0047).</summary>
        internal static void Caught(Vector3 at, FishCatch made, FishPlace place)
        {
            // Near(at) stops a new shoal from starting inside a live one.
            if (!Fishing.On || made == null || made.Special != FishSpecial.None || made.Kind == null
                || made.Kind.Rarity == FishRarity.Legendary || Near(at)) return;
            // Crew is 40, so this needs 40 / 20 = 2 floats, the catcher's own included, within 40
            // m of the catch.
            var crew = Floats(at) >= Crew / 20f;
            var rewarded = Fishing.RewardsOn;
            var chance = crew ? (rewarded ? 0.1f : 0.08f)
                : (place != null && place.Spot ? (rewarded ? 0.035f : 0.025f) : 0f);
            if (chance > 0f && UnityEngine.Random.value < chance) Start(at);
        }

        /// <summary>Starts a shoal at sea level over this spot, for every peer.</summary>
        internal static void Start(Vector3 at)
        {
            var sea = Fishing.SeaLevel();
            // The shoal is pinned to sea level, whatever height the catch had.
            var spot = new Vector3(at.x, sea, at.z);
            // Target 0 is the everybody address, so the sender also receives the call through
            // Heard.
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(0L, Call, spot, Seconds);
            else Heard(0L, spot, Seconds);
        }

        private static void Heard(long sender, Vector3 at, float seconds)
        {
            if (!Fishing.On) return;
            Prune();
            // The duration is clamped to 10 to 300 s, whatever a peer sends. The end time uses the
            // shared clock, so peers agree on it.
            Live.Add(new Shoal { At = at, Until = Now + Mathf.Clamp(seconds, 10f, 300f) });
            var me = Player.m_localPlayer;
            // Only a player within 80 m hears that a shoal has started. Every peer still records
            // it.
            if (me != null && Flat(me.transform.position, at) < 80f)
            {
                me.Message(MessageHud.MessageType.Center, Loc.T("fish_shoal_start"));
                Fishing.Sound("sfx_gui_biomefound", me.transform.position, 0.5f);
            }
        }

        /// <summary>A slow ripple at a live shoal's spread, for anyone close to it: local
        /// decoration with a five-second life, never a net sync.</summary>
        internal static void Tick(Player player)
        {
            if (Live.Count == 0) return;
            Prune();
            // Ripple timing uses local Time.time, because RippleAt is never shared, unlike Until.
            var now = Time.time;
            foreach (var shoal in Live)
            {
                // Ripples play only within 90 m of the player, and each shoal waits 0.6 to 1.2 s
                // between them.
                if (now < shoal.RippleAt || Flat(player.transform.position, shoal.At) > 90f) continue;
                shoal.RippleAt = now + UnityEngine.Random.Range(0.6f, 1.2f);
                // Ripples stay inside 60% of the radius, that is 21 m, so they fall within the
                // area Near reports.
                var spread = UnityEngine.Random.insideUnitCircle * (Radius * 0.6f);
                var spot = new Vector3(shoal.At.x + spread.x, shoal.At.y, shoal.At.z + spread.y);
                // If the fish-surface effect is not available, the plain water-surface effect is
                // used instead.
                if (BossFx.Local("vfx_water_surface_fish", spot, Quaternion.identity, 5f) == null)
                    BossFx.Local("vfx_water_surface", spot, Quaternion.identity, 5f);
            }
        }

        /// <summary>The longest time left on a live shoal at this spot — 0 when there is none.</summary>
        internal static float SecondsLeft(Vector3 at)
        {
            Prune();
            double left = 0f;
            foreach (var shoal in Live)
            {
                // Where shoals overlap, the longest remaining time wins.
                if (Flat(shoal.At, at) < Radius) left = System.Math.Max(left, shoal.Until - Now);
            }
            return (float)left;
        }
    }
}
