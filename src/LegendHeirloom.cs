using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    [HarmonyPatch]
    internal static class LegendHeirloom
    {
        /// <summary>
        /// Compared by exact string against the balance setting, so the stored value must be
        /// spelled the same way.
        /// </summary>
        internal const string Mode = "Heirloom";

        internal static Synced<float> Power;
        internal static Synced<float> SkillBoost;

        // The left hand is a private field on Humanoid, so it is reached by name.
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftField
            = SafeAccess.FieldRef<Humanoid, ItemDrop.ItemData>("m_leftItem");

        // Keys kept in the player's own custom data.
        private const string BestKey = "MP_heirloom_best_";
        private const string ToldKey = "MP_heirloom_told";

        // One name and one colour per tier, from a dull grey at rest up to
        // orange at Mythic.
        internal static readonly string[] TierKeys = { "heir_tier_dormant", "heir_tier_awakened", "heir_tier_risen", "heir_tier_ascended", "heir_tier_exalted", "heir_tier_mythic" };
        private static readonly Color[] TierColours =
        {
            new Color(0.55f, 0.56f, 0.60f),
            new Color(0.72f, 0.86f, 1.00f),
            new Color(0.45f, 0.90f, 0.55f),
            new Color(0.40f, 0.60f, 1.00f),
            new Color(0.78f, 0.45f, 1.00f),
            new Color(1.00f, 0.62f, 0.15f),
        };

        // The best damage per skill, read back from the player's data at most
        // once every two seconds.
        private static readonly Dictionary<string, float> Cached = new Dictionary<string, float>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> CachedName = new Dictionary<string, string>(StringComparer.Ordinal);
        private static float _cachedAt = -10f;

        internal static bool On => LegendGrowth.Balance != null && LegendGrowth.Balance.Value == Mode;
        /// <summary>
        /// The setting is a percentage held between 100 and 300, turned into a factor: 150 gives
        /// 1.5, 400 gives 3. With no setting it is 1.5.
        /// </summary>
        internal static float PowerValue => Power == null ? 1.5f : Mathf.Clamp(Power.Value, 100f, 300f) / 100f;
        /// <summary>
        /// A percentage held between 0 and 50, turned into a share: 25 gives 0.25, and 80 is held
        /// to 0.5.
        /// </summary>
        internal static float BoostAtMythic => SkillBoost == null ? 0.25f : Mathf.Clamp(SkillBoost.Value, 0f, 50f) / 100f;

        // What is held in the left hand, not merely carried.
        private static ItemDrop.ItemData LeftHand(Humanoid who)
        {
            return LeftField != null && who != null ? LeftField(who) : null;
        }

        internal static int Tier(ItemDrop.ItemData item)
        {
            // Only supporter legendaries have a tier. Everything else, null included, is tier 0.
            Legend legend = item != null ? SupporterLegendaries.Of(item.m_shared) : null;
            if (legend == null) return 0;
            // Until it is woken there is no record to show, so neither colour
            // nor paragraph is added to the sword that has not been blessed.
            if (LegendWaking.On && legend.Grow != null && !LegendWaking.Awake(item)) return 0;
            // Tier 0 is only ever given to a weapon that is not a legendary or is still asleep.
            // Any growth at all, even none, is at least tier 1.
            return TierAt(LegendGrowth.Ripe(legend, LegendGrowth.Fed(item)));
        }

        /// <summary>
        /// Growth percent to tier: under 25 is 1, 25 to 74 is 2, 50 to 74 is 3, 75 to 99 is 4, and
        /// 100 or more is 5. For example, 60 gives 3.
        /// </summary>
        internal static int TierAt(int percent)
        {
            if (percent >= 100) return 5;
            if (percent >= 75) return 4;
            if (percent >= 50) return 3;
            if (percent >= 25) return 2;
            return 1;
        }

        /// <summary>
        /// The tier is clamped, so a value below 0 or above 5 still finds a name and a colour
        /// instead of throwing.
        /// </summary>
        internal static string TierName(int tier) { return Loc.T(TierKeys[Mathf.Clamp(tier, 0, TierKeys.Length - 1)]); }
        internal static Color TierColour(int tier) { return TierColours[Mathf.Clamp(tier, 0, TierColours.Length - 1)]; }

        // The learning boost grows in fifths with the tier and reaches the
        // whole configured share at Mythic.
        internal static float Boost(int tier)
        {
            // For example, a share of 0.25 at tier 3 gives 0.25 * 3 / 5 = 0.15, which is a 15%
            // faster gain.
            return BoostAtMythic * Mathf.Clamp(tier, 0, 5) / 5f;
        }
        // Only the weapons the lines are built on. Armour and tools grow no
        // record.
        private static bool IsWeapon(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return false;
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                case ItemDrop.ItemData.ItemType.Bow: return true;
                default: return false;
            }
        }

        // Straight off the item sheet at its own quality. A fixed scale on
        // what you carry, so a record taken on one day still means the same
        // thing on every other, which is the whole point of keeping one.
        internal static float Raw(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return 0f;
            HitData.DamageTypes a = item.m_shared.m_damages;
            HitData.DamageTypes s = item.m_shared.m_damagesPerLevel;
            // Quality 1 adds nothing. Each level above it adds one more step of the per-level
            // damage. Quality 3 with 5 slash a level adds 10.
            float extra = Mathf.Max(0, item.m_quality - 1);
            return a.m_blunt + a.m_slash + a.m_pierce + a.m_fire + a.m_frost + a.m_lightning + a.m_poison + a.m_spirit
                 + extra * (s.m_blunt + s.m_slash + s.m_pierce + s.m_fire + s.m_frost + s.m_lightning + s.m_poison + s.m_spirit);
        }

        // Records every ordinary weapon in the inventory that beats the best
        // kept for its skill, then reads all kept records back into the cache.
        private static void Refresh(Player player)
        {
            // This runs at most once every two seconds, because Best is called from tooltips and
            // every skill raise. Inside that window the old cache is used.
            if (Time.time - _cachedAt < 2f) return;
            _cachedAt = Time.time;
            Cached.Clear();
            CachedName.Clear();
            if (player == null || player.m_customData == null) return;

            // Every weapon a character carries is measured, whether or not
            // it is equipped.
            Inventory inv = player.GetInventory();
            if (inv != null)
            {
                foreach (ItemDrop.ItemData item in inv.GetAllItems())
                {
                    // Legendaries are never recorded, so a legendary cannot set the record that
                    // scales itself.
                    if (!IsWeapon(item) || SupporterLegendaries.Of(item.m_shared) != null) continue;
                    string skill = item.m_shared.m_skillType.ToString();
                    float score = Raw(item);
                    string key = BestKey + skill;
                    float stored = 0f;
                    // A missing or unreadable stored value counts as 0, so any weapon with damage
                    // replaces it.
                    if (player.m_customData.TryGetValue(key, out string now))
                        float.TryParse(now, NumberStyles.Float, CultureInfo.InvariantCulture, out stored);
                    // The record has to be beaten by more than 0.01. Without that, rounding to two
                    // decimals when writing could rewrite an equal record again and again.
                    if (score > stored + 0.01f)
                    {
                        // Written in invariant culture so that the parse above reads it back the
                        // same way in any locale.
                        player.m_customData[key] = score.ToString("0.##", CultureInfo.InvariantCulture);
                        player.m_customData[key + "_name"] = item.m_shared.m_name;
                    }
                }
            }

            foreach (KeyValuePair<string, string> kv in player.m_customData)
            {
                // The "_name" entries share the prefix, so they are skipped here and read only
                // next to the value they name.
                if (!kv.Key.StartsWith(BestKey, StringComparison.Ordinal) || kv.Key.EndsWith("_name", StringComparison.Ordinal)) continue;
                if (!float.TryParse(kv.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed)) continue;
                string skill = kv.Key.Substring(BestKey.Length);
                Cached[skill] = parsed;
                player.m_customData.TryGetValue(kv.Key + "_name", out string nameNow);
                CachedName[skill] = nameNow ?? "";
            }
        }

        // The best this skill's weapons have ever hit for. Kept by SKILL
        // rather than by weapon, so a record won with one carries over to
        // the next.
        internal static float Best(ItemDrop.ItemData item, out string name)
        {
            name = "";
            Refresh(Player.m_localPlayer);
            // The item must not be null and must have shared data. Unlike Raw, nothing here checks
            // for null.
            string skill = item.m_shared.m_skillType.ToString();
            if (Cached.TryGetValue(skill, out float best))
            {
                CachedName.TryGetValue(skill, out name);
                return best;
            }
            return 0f;
        }

        // What it is really going to hit for. A weapon that has never been
        // judged is not at zero, which is what makes the compare worth playing.
        internal static float Floor(ItemDrop.ItemData item)
        {
            return Raw(item) * LegendGrowth.ProgressShare();
        }

        // The damage multiplier: the configured power applied to the better
        // of the record and the floor, never past the configured power.
        internal static float Might(ItemDrop.ItemData item)
        {
            float raw = Raw(item);
            // A weapon with almost no damage gets no scaling, which also keeps the division away
            // from zero.
            if (raw <= 0.01f) return 1f;
            // This is held between 0.1 and the configured power. For example, with power 1.5, raw
            // 40, a record of 30 and a floor of 20, you get 1.5 * 30 / 40 = 1.125.
            return Mathf.Clamp(PowerValue * Mathf.Max(Best(item, out _), Floor(item)) / raw, 0.1f, PowerValue);
        }

        internal static string Line(ItemDrop.ItemData item)
        {
            if (!On || item == null) return "";
            int tier = Tier(item);
            string colour = ColorUtility.ToHtmlStringRGB(TierColour(tier));
            float best = Best(item, out string named);
            string name = Localization.instance != null && !string.IsNullOrEmpty(named) ? Localization.instance.Localize(named) : "";
            float damage = Raw(item) * Might(item);
            string power = Mathf.RoundToInt(PowerValue * 100f).ToString(CultureInfo.InvariantCulture);
            // The record line is shown only when a named record is at least the floor. Otherwise
            // the generic line is shown.
            string detail = best > 0f && name.Length > 0 && best >= Floor(item)
                ? Loc.T("heir_line_best", power, name, Mathf.RoundToInt(best).ToString(CultureInfo.InvariantCulture))
                : Loc.T("heir_line_world", power);
            string raise = Mathf.RoundToInt(Boost(tier) * 100f).ToString(CultureInfo.InvariantCulture);
            return "<color=#" + colour + ">" + Loc.T("heir_line_tier", TierName(tier)) + "</color>\n"
                + detail + " (" + Mathf.RoundToInt(damage).ToString(CultureInfo.InvariantCulture) + ")\n"
                + Loc.T("heir_line_boost", raise);
        }

        // A notice and a burst for the local player when the growth crosses
        // into a higher tier.
        internal static void Stepped(Player player, ItemDrop.ItemData item, Legend legend, int wasPercent, int nowPercent)
        {
            int was = TierAt(wasPercent);
            int now = TierAt(nowPercent);
            // Only a rise shows anything. The same tier or a lower one shows nothing, and neither
            // do other players.
            if (now <= was || player == null || player != Player.m_localPlayer) return;
            player.Message(MessageHud.MessageType.Center, Loc.T("heir_up", SupporterLegendaries.NameOf(legend), TierName(now)));
            Burst(player, now);
        }

        internal static void Burst(Player player, int tier)
        {
            // The size of the burst grows with the tier, from 0.8 at tier 0 to 1.05 at Mythic.
            LegendWaking.Burst(player, TierColour(tier), 0.8f + 0.05f * Mathf.Clamp(tier, 0, 5));
        }

        // Once, on the first legendary equipped, because a weapon that quietly
        // changes how fast a player learns needs saying, and a HUD line alone
        // is not something every player watches.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), "EquipItem")]
        private static void Explain(Humanoid __instance, ItemDrop.ItemData item, bool __result)
        {
            if (!__result || !On || !(__instance is Player p) || p != Player.m_localPlayer) return;
            if (item == null || SupporterLegendaries.Of(item.m_shared) == null) return;
            // Once the key is set, the notice never shows again for this character.
            if (p.m_customData == null || p.m_customData.ContainsKey(ToldKey)) return;
            p.m_customData[ToldKey] = "1";
            string power = Mathf.RoundToInt(PowerValue * 100f).ToString(CultureInfo.InvariantCulture);
            p.Message(MessageHud.MessageType.Center, Loc.T("heir_told_short", power));
            if (Chat.instance != null) Chat.instance.AddString("<color=#F2B544>" + Loc.T("heir_told_long", power, Mathf.RoundToInt(BoostAtMythic * 100f).ToString(CultureInfo.InvariantCulture)) + "</color>");
        }

        // Skills are learned faster by the highest tier among the legendaries
        // held in either hand.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "RaiseSkill")]
        private static void LearnFaster(Player __instance, ref float value)
        {
            // Only a positive gain for the local player is scaled. Zero or negative changes are
            // passed through unchanged.
            if (!On || __instance == null || __instance != Player.m_localPlayer || value <= 0f) return;
            int tier = 0;
            // The left hand is read from the field, because only the main weapon is returned by
            // GetCurrentWeapon.
            foreach (ItemDrop.ItemData hand in new[] { __instance.GetCurrentWeapon(), LeftHand(__instance) })
            {
                if (hand == null || SupporterLegendaries.Of(hand.m_shared) == null) continue;
                tier = Mathf.Max(tier, Tier(hand));
            }
            if (tier > 0) value *= 1f + Boost(tier);
        }
    }
}
