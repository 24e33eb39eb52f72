/*
 * Defines the boss-linked loot sets. Each set is tied to boss prefab names and a land, and grants
 * bonuses at two, three and four equipped pieces. When a listed boss dies on the client that owns
 * it, a coin flip may drop one random carryable piece of that land's gear. The piece is stamped
 * with the set id in its custom data and, unless Beside is on, given a rolled rarity tier.
 * Equipped pieces are counted through that stamp, and the counts feed LootMarks through an adder
 * registered at game start. The tooltip shows each step lit or greyed by the local player's count.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CysaRa.Content;

[HarmonyPatch]
internal static class LootSets
{
    /// <summary>
    /// Custom-data key that holds a piece's set id: Piece writes it and SetOf reads it.
    /// </summary>
    internal const string Key = "MP_Set";

    /// <summary>
    /// Piece count of a complete set. Worn caps at it, and it is the step that grants the Four
    /// bonuses and the power line.
    /// </summary>
    internal const int Full = 4;

    /// <summary>
    /// One stat code and amount. The code is looked up with LootMarks.Find for tooltip text and
    /// summed through LootMarks.Give.
    /// </summary>
    internal sealed class Bonus
    {
        internal readonly string Code;
        internal readonly float Value;

        internal Bonus(string code, float value)
        {
            Code = code;
            Value = value;
        }
    }

    /// <summary>
    /// Bosses are matched by ForBoss, Land chooses the gear pool in Piece, and Colour is a
    /// rich-text colour used by Paint. Power adds a localized power line to the four-piece tooltip
    /// step.
    /// </summary>
    internal sealed class Set
    {
        internal string Id;
        internal string[] Bosses;
        internal string Land;
        internal string Colour;
        internal Bonus[] Two;
        internal Bonus[] Three;
        internal Bonus[] Four;
        internal bool Power;
    }

    internal static Synced<bool>? Enabled;

    internal static Synced<bool>? BesideOthers;

    internal const string RarityKey = "6 - World/Loot rarity";

    /// <summary>
    /// Percent chance out of Range(0, 100): rolls 0 to 49 drop a piece, 50 to 99 do not.
    /// </summary>
    private const int DropChance = 50;

    /// <summary>
    /// Floor for a rolled tier: a roll of 1 becomes 2 through Mathf.Max, while a roll of 4 stays 4.
    /// </summary>
    private const int LeastTier = 2;

    /// <summary>
    /// Rich-text colour for tooltip steps the player has not reached yet.
    /// </summary>
    private const string Grey = "#8a8a8a";

    /// <summary>
    /// Keeps Hook from subscribing AddSetMarks a second time when Game.Start runs again in the same
    /// process.
    /// </summary>
    private static bool _hooked;

    /// The boss that last left a set piece behind.
    private static Character? _leftBy;

    /// <summary>
    /// When true, pieces skip the rarity roll in Piece, and On can be true even with LootRarity
    /// off.
    /// </summary>
    internal static bool Beside => OtherLoot.Plain;

    internal static bool BesideOn => Enabled is { Value: true } && Beside;

    /// <summary>
    /// Master switch checked by nearly every patch here and in the powers. A null Enabled counts as
    /// off.
    /// </summary>
    internal static bool On => Enabled is { Value: true } && (LootRarity.On || Beside);

    /// Whether this character is the one that last left a set piece behind.
    internal static bool LeftAPiece(Character? who) => who != null && ReferenceEquals(_leftBy, who);

    private static Bonus B(string code, float value) => new Bonus(code, value);

    private static Set Make(
        string id,
        string land,
        string colour,
        bool power,
        string[] bosses,
        Bonus[] two,
        Bonus[] three,
        Bonus[] four)
    {
        return new Set
        {
            Id = id,
            Land = land,
            Colour = colour,
            Power = power,
            Bosses = bosses,
            Two = two,
            Three = three,
            Four = four,
        };
    }

    /// Every set, for the pickers that say which ones a player owns.
    internal static IReadOnlyList<Set> Every => All;

    /// <summary>
    /// Linear search by exact id. A null, empty or unknown id gives null, so items stamped with an
    /// id not in All are ignored.
    /// </summary>
    internal static Set? Find(string? id)
    {
        if (string.IsNullOrEmpty(id))
        {
            return null;
        }

        foreach (var set in All)
        {
            if (set.Id == id)
            {
                return set;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the first set whose Bosses holds this exact prefab name, or null.
    /// </summary>
    internal static Set? ForBoss(string prefab)
    {
        if (string.IsNullOrEmpty(prefab))
        {
            return null;
        }

        foreach (var set in All)
        {
            if (Array.IndexOf(set.Bosses, prefab) >= 0)
            {
                return set;
            }
        }

        return null;
    }

    /// The set an item belongs to, if it is one of its pieces and not a roll from other loot.
    internal static string? SetOf(ItemDrop.ItemData? item)
    {
        // Items with no custom data, no set key, or flagged by OtherLoot as rolled count as
        // belonging to no set.
        if (item?.m_customData == null || !item.m_customData.TryGetValue(Key, out var id)
            || OtherLoot.Rolled(item))
        {
            return null;
        }

        return id;
    }

    /// How many of a set's pieces are equipped. Stops at four, which is where the bonus stops too.
    internal static int Worn(Player player, string id)
    {
        if (player == null || id == null)
        {
            return 0;
        }

        var inventory = ((Humanoid)player).GetInventory();
        if (inventory == null)
        {
            return 0;
        }

        var count = 0;
        foreach (var item in inventory.GetAllItems())
        {
            if (item != null && item.m_equipped && SetOf(item) == id)
            {
                count++;
            }
        }

        // For example, five matching equipped items still return 4.
        return Mathf.Min(count, Full);
    }

    /// Each set worn, with how many pieces. Reused buffer: this runs every recount,
    /// and an allocation per pass would be seen.
    internal static Dictionary<string, int> WornSets(Player player)
    {
        // The same dictionary is returned on every call, so clearing here empties what an earlier
        // caller holds. Read the result before calling again.
        Counts.Clear();
        // A null player yields the cleared, empty buffer through the null-conditional.
        var inventory = ((Humanoid?)player)?.GetInventory();
        if (inventory == null)
        {
            return Counts;
        }

        foreach (var item in inventory.GetAllItems())
        {
            if (item == null || !item.m_equipped)
            {
                continue;
            }

            var id = SetOf(item);
            if (id == null)
            {
                continue;
            }

            // TryGetValue leaves have at 0 for a new id, so the first piece stores 1. Unlike Worn,
            // these counts are not capped.
            Counts.TryGetValue(id, out var have);
            Counts[id] = have + 1;
        }

        return Counts;
    }

    /// True when this player is wearing all four pieces of a set.
    internal static bool Complete(Player player, string id)
    {
        // False whenever On is off, even with four pieces equipped.
        return On && Worn(player, id) >= Full;
    }

    /// <summary>
    /// Postfix on Game.Start that connects the set bonuses to the LootMarks summing pass.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Game), "Start")]
    private static void Hook()
    {
        if (_hooked)
        {
            return;
        }

        _hooked = true;
        LootMarks.Adders += AddSetMarks;
    }

    /// Adds the bonuses of every set the player holds at two or more pieces, through the same sum
    /// the per-item marks use.
    private static void AddSetMarks(Player player, Dictionary<string, float> sums)
    {
        if (!On || player == null)
        {
            return;
        }

        var worn = WornSets(player);
        if (worn.Count == 0)
        {
            return;
        }

        foreach (var kv in worn)
        {
            var set = Find(kv.Key);
            // Unknown ids and single pieces add nothing.
            if (set == null || kv.Value < 2)
            {
                continue;
            }

            // Steps add up. Three pieces pass Two and Three, and four pass all three arrays; a
            // full eikthyr set hands Give run 0.1 twice and atk 0.05 twice.
            GiveAll(sums, set.Two);
            if (kv.Value >= 3)
            {
                GiveAll(sums, set.Three);
            }

            if (kv.Value >= Full)
            {
                GiveAll(sums, set.Four);
            }
        }
    }

    /// <summary>
    /// Passes each bonus to LootMarks.Give in array order.
    /// </summary>
    private static void GiveAll(Dictionary<string, float> sums, Bonus[] bonuses)
    {
        foreach (var bonus in bonuses)
        {
            LootMarks.Give(sums, bonus.Code, bonus.Value);
        }
    }

    /// The boss's set piece, sometimes dropped next to it when it dies.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Character), "OnDeath")]
    private static void BossLeavesAPiece(Character __instance, ZNetView ___m_nview)
    {
        // Players never drop pieces. Only the owner of the dying character's network view rolls,
        // so one client decides the drop.
        if (!On || __instance == null || __instance.IsPlayer() || ___m_nview == null || !___m_nview.IsValid()
            || !___m_nview.IsOwner())
        {
            return;
        }

        // The prefab name of the instance is what the Bosses arrays are matched against.
        var set = ForBoss(Utils.GetPrefabName(__instance.gameObject));
        if (set == null)
        {
            return;
        }

        var roll = UnityEngine.Random.Range(0, 100);
        if (roll >= DropChance)
        {
            Plugin.Detail($"Loot sets: {set.Id} fell and rolled {roll} against "
                + $"{DropChance}, so no set piece this time.");
            return;
        }

        try
        {
            // The piece spawns one unit above the boss's position.
            if (Drop(set, __instance.transform.position + Vector3.up))
            {
                // Recorded only after a successful drop. LeftAPiece compares against it by
                // reference.
                _leftBy = __instance;
            }
        }
        catch (Exception e)
        {
            // The exception is logged and swallowed, so the prefix lets the game's own death
            // handling go on.
            Plugin.Log.LogWarning($"Loot sets: the set piece could not be dropped, so the boss "
                + $"leaves only its usual loot: {e.Message}");
        }
    }

    /// <summary>
    /// Returns false when Piece builds nothing, either because no gear fits or the tier could not
    /// be given. The piece gets a random yaw.
    /// </summary>
    private static bool Drop(Set set, Vector3 at)
    {
        var item = Piece(set);
        if (item == null)
        {
            Plugin.Log.LogInfo($"Loot sets: no {set.Land} gear exists in this game, so "
                + $"{set.Id} leaves no set piece.");
            return false;
        }

        ItemDrop.DropItem(item, 1, at,
            Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        Plugin.Log.LogInfo($"Loot sets: {set.Id} leaves a set piece, "
            + $"{item.m_dropPrefab.name} at tier {LootRarity.TierOf(item)}.");
        return true;
    }

    /// <summary>
    /// Scratch list reused by Piece. It is cleared before filling and again after the pick.
    /// </summary>
    private static readonly List<string> Fitting = new List<string>(24);

    /// <summary>
    /// Candidates come from LootRarity.GearFor for the set's land, filtered to prefabs with an
    /// ItemDrop that CanCarry accepts. One is picked uniformly and cloned from the prefab's item
    /// data. The clone is reset to a single, unequipped, quality 1 item at the world level with
    /// full durability.
    /// </summary>
    internal static ItemDrop.ItemData? Piece(Set set)
    {
        if (set == null || ObjectDB.instance == null)
        {
            return null;
        }

        var candidates = LootRarity.GearFor(set.Land);
        if (candidates == null)
        {
            return null;
        }

        Fitting.Clear();
        foreach (var name in candidates)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(name);
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop != null && LootRarity.CanCarry(drop.m_itemData))
            {
                Fitting.Add(name);
            }
        }

        if (Fitting.Count == 0)
        {
            return null;
        }

        var chosen = Fitting[UnityEngine.Random.Range(0, Fitting.Count)];
        Fitting.Clear();

        var prefabObject = ObjectDB.instance.GetItemPrefab(chosen);
        // Cloning keeps changes off the prefab's shared item data.
        var item = prefabObject.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefabObject;
        item.m_stack = 1;
        item.m_quality = 1;
        item.m_equipped = false;
        item.m_worldLevel = (byte)Game.m_worldLevel;
        item.m_durability = item.GetMaxDurability();

        // The dictionary must exist before Give and the set stamp write into it.
        item.m_customData ??= new Dictionary<string, string>();
        if (!Beside)
        {
            var tier = Mathf.Max(LeastTier, LootRarity.RollTier());
            // If the tier cannot be given, the whole piece is discarded and no drop happens.
            if (!LootRarity.Give(item, tier))
            {
                return null;
            }
        }

        // Written after rarity so the set id is stamped on the finished item.
        item.m_customData[Key] = set.Id;
        LootMarks.Touch();

        // Filled again, since the marks may change the maximum durability.
        item.m_durability = item.GetMaxDurability();
        return item;
    }

    /// The set's display name, through localization so a translator can reach it.
    internal static string Name(Set set)
    {
        return Loc.T("lset_name_" + set.Id);
    }

    /// <summary>
    /// Wraps text in a Unity rich-text colour tag using the set's colour.
    /// </summary>
    internal static string Paint(Set set, string text)
    {
        return "<color=" + set.Colour + ">" + text + "</color>";
    }

    /// <summary>
    /// Postfix on the six-argument GetTooltip. Its very low priority lets it run after other
    /// postfixes, so the set block lands at the end.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
        new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    [HarmonyPriority(Priority.VeryLow)]
    private static void TellTheSet(ItemDrop.ItemData item, bool appending, ref string __result)
    {
        if (appending || !On)
        {
            return;
        }

        // SetOf gives null for non-set items, and Find then returns null as well.
        var set = Find(SetOf(item));
        if (set == null)
        {
            return;
        }

        // Counted here rather than taken from Counts, which belongs to the recount.
        var worn = Worn(Player.m_localPlayer, set.Id);

        var text = new StringBuilder(__result ?? "");
        text.Append("\n\n");
        text.Append(Paint(set,
            Loc.T("lset_head", Name(set),
                worn.ToString(CultureInfo.InvariantCulture),
                Full.ToString(CultureInfo.InvariantCulture))));

        // The power line is only offered on the four-piece step.
        Step(text, set, 2, set.Two, worn, false);
        Step(text, set, 3, set.Three, worn, false);
        Step(text, set, Full, set.Four, worn, set.Power);

        __result = text.ToString();
    }

    /// <summary>
    /// Builds one tooltip line per step from the bonus texts joined by commas, plus the set's power
    /// line when asked. A step with no text is left out. Reached steps take the set's colour;
    /// others are grey with a note of how many pieces are missing, so worn 1 at needed 3 shows 2.
    /// </summary>
    private static void Step(StringBuilder text, Set set, int needed, Bonus[] bonuses, int worn, bool power)
    {
        var parts = new List<string>(3);
        foreach (var bonus in bonuses)
        {
            var part = BonusText(bonus);
            if (part != null)
            {
                parts.Add(part);
            }
        }

        if (power)
        {
            parts.Add(Loc.T("lset_power_" + set.Id));
        }

        if (parts.Count == 0)
        {
            return;
        }

        var line = Loc.T("lset_step", needed.ToString(CultureInfo.InvariantCulture), string.Join(", ", parts.ToArray()));
        text.Append('\n');
        if (worn >= needed)
        {
            text.Append(Paint(set, line));
        }
        else
        {
            text.Append("<color=");
            text.Append(Grey);
            text.Append('>');
            text.Append(line);
            text.Append(' ');
            text.Append(Loc.T("lset_lack",
                (needed - worn).ToString(CultureInfo.InvariantCulture)));
            text.Append("</color>");
        }
    }

    /// A bonus in the words its mark uses, scaled by the mark's unit.
    internal static string? BonusText(Bonus bonus)
    {
        var affix = LootMarks.Find(bonus.Code);
        // Unknown codes or a non-positive unit give null, which drops that bonus from the tooltip.
        // The check also keeps the division below from using zero.
        if (affix == null || affix.Unit <= 0f)
        {
            return null;
        }

        // With a unit of 0.01, a value of 0.05 shows as 5. An amount of 2.5 shows as 2.5, and 12.3
        // rounds to 12 because amounts of 10 and up are shown as whole numbers.
        var amount = bonus.Value / affix.Unit;
        var figure = amount >= 10f || Mathf.Approximately(amount, Mathf.Round(amount))
            ? Mathf.RoundToInt(amount).ToString(CultureInfo.InvariantCulture)
            : amount.ToString("0.#", CultureInfo.InvariantCulture);

        return Loc.T(affix.Key, figure);
    }

    /// <summary>
    /// Find and ForBoss return the first match in this order. Each set here lists one boss.
    /// </summary>
    private static readonly Set[] All =
    {
        Make("eikthyr", "Meadows", "#7fd4ff", true,
            new[] { "Eikthyr" },
            new[] { B("run", 0.1f) },
            new[] { B("atk", 0.05f) },
            new[] { B("atk", 0.05f), B("run", 0.1f) }),
        Make("elder", "BlackForest", "#6fbf4a", true,
            new[] { "gd_king" },
            new[] { B("hp", 15f) },
            new[] { B("hrg", 0.1f) },
            new[] { B("blk", 0.15f) }),
        Make("bonemass", "Swamp", "#a3c94a", true,
            new[] { "Bonemass" },
            new[] { B("hp", 20f) },
            new[] { B("hrg", 0.15f) },
            new[] { B("hp", 30f) }),
        Make("moder", "Mountain", "#bfe6ff", true,
            new[] { "Dragon" },
            new[] { B("sta", 20f) },
            new[] { B("avd", 0.04f) },
            new[] { B("srg", 0.15f) }),
        Make("yagluth", "Plains", "#ff7a3a", true,
            new[] { "GoblinKing" },
            new[] { B("crd", 0.15f) },
            new[] { B("crc", 0.05f) },
            new[] { B("crd", 0.20f) }),
        Make("queen", "Mistlands", "#c58cff", false,
            new[] { "SeekerQueen" },
            new[] { B("ls", 0.03f) },
            new[] { B("atk", 0.05f) },
            new[] { B("ls", 0.03f), B("exe", 0.1f) }),
        Make("fader", "Ashlands", "#ff4d2e", true,
            new[] { "Fader" },
            new[] { B("bos", 0.08f) },
            new[] { B("crd", 0.20f) },
            new[] { B("brs", 0.15f) }),
        Make("mosskin", "BlackForest", "#4fb36a", true,
            new[] { "MP_Mosskin" },
            new[] { B("hrg", 0.15f) },
            new[] { B("hp", 20f) },
            new[] { B("rst", 0.10f) }),
        Make("vordr", "Swamp", "#8fa37a", false,
            new[] { "MP_Vordr" },
            new[] { B("thn", 0.10f) },
            new[] { B("blk", 0.10f) },
            new[] { B("hp", 20f), B("thn", 0.10f) }),
        Make("gravejarl", "Mountain", "#9aa6b8", false,
            new[] { "MP_Gravejarl" },
            new[] { B("exe", 0.08f) },
            new[] { B("sta", 20f) },
            new[] { B("exe", 0.10f), B("skl", 0.10f) }),
        Make("ulfarr", "Plains", "#d9d2c2", true,
            new[] { "MP_Ulfarr" },
            new[] { B("run", 0.10f) },
            new[] { B("drw", 0.08f) },
            new[] { B("crc", 0.05f) }),
        Make("hraevengr", "Plains", "#7f9cff", false,
            new[] { "MP_Hraevengr" },
            new[] { B("srg", 0.10f) },
            new[] { B("hp", 20f) },
            new[] { B("blk", 0.10f), B("sta", 15f) }),
        Make("bokr", "Mistlands", "#6ad1c8", false,
            new[] { "MP_Bokr" },
            new[] { B("eit", 25f) },
            new[] { B("sdm", 0.10f) },
            new[] { B("ecs", 0.10f), B("erg", 0.15f) }),
        Make("thogn", "Ashlands", "#ffb347", false,
            new[] { "MP_Thogn" },
            new[] { B("cw", 50f) },
            new[] { B("hp", 30f) },
            new[] { B("blk", 0.15f), B("fal", 0.50f) }),
        Make("redone", "Ashlands", "#ff3b3b", true,
            new[] { "MP_RedOne" },
            new[] { B("brs", 0.10f) },
            new[] { B("ls", 0.03f) },
            new[] { B("crd", 0.25f) }),
    };

    /// <summary>
    /// Buffer behind WornSets, keyed by exact ordinal set id.
    /// </summary>
    private static readonly Dictionary<string, int> Counts = new Dictionary<string, int>(StringComparer.Ordinal);
}
