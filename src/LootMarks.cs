using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;

using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    ///     Qualities rolled onto a piece of gear, the table of what may roll and on which gear, and the
    ///     sums a player's gear gives of each. Each kind sits in its own file; this one carries what
    ///     they share and tells them apart. A quality is a row of the table: it says what it is called,
    ///     which gear may carry it, and how it reads.
    /// </summary>
    [HarmonyPatch]
    internal static class LootMarks
    {
        /// <summary>One quality a piece of gear can carry, low to high with the round height it climbs by.</summary>
        internal sealed class Affix
        {
            internal string Code;
            internal string Key;
            internal int Weight = 1;
            internal int Low;
            internal int High;
            internal int Step;
            internal int Most;
            internal int From = 1;
            internal Fit Fits = Fit.Any;
            internal Func<ItemDrop.ItemData, bool> Also;
            internal float Unit = 0.01f;
            internal bool Scaled = true;
        }

        /// <summary>The kinds of gear a quality may be struck onto.</summary>
        [Flags]
        internal enum Fit
        {
            None = 0,
            Melee = 1,
            Bow = 2,
            Staff = 4,
            Shield = 8,
            Worn = 16,
            Cape = 32,
            Tool = 64,
            Weapon = Melee | Bow | Staff,
            Guard = Shield | Worn,
            Body = Worn | Cape,
            Defence = Shield | Worn | Cape,
            Any = Melee | Bow | Staff | Shield | Worn | Cape | Tool
        }

        internal static Synced<bool> Enabled;
        internal static Synced<bool> Names;

        /// <summary>
        ///     Set while the weapon being thrown is read, so a knife that is flying is counted even
        ///     though it is not among the items the player is wearing.
        /// </summary>
        internal static ItemDrop.ItemData Thrown;

        /// <summary>Other sources of marks, asked of the player rather than of one item.</summary>
        internal static event Action<Player, Dictionary<string, float>> Adders;

        /// <summary>Whether marks roll on magic items.</summary>
        internal static bool Rolls => LootRarity.On && Enabled != null && Enabled.Value;

        /// <summary><see cref="Rolls" /> or any series that still carries marks of its own.</summary>
        internal static bool On => (LootRarity.On && ((Enabled != null && Enabled.Value) || LootRunes.On || LootSets.On)) || LootSets.BesideOn || GreatTree.MarksOn;

        /// <summary>What can roll.</summary>
        internal static IReadOnlyList<Affix> Every
        {
            get
            {
                Build();
                return Order;
            }
        }

        private static readonly Dictionary<string, Affix> All = new Dictionary<string, Affix>(StringComparer.Ordinal);
        private static readonly List<Affix> Order = new List<Affix>();
        private static bool _built;

        private static void Build()
        {
            if (_built)
            {
                return;
            }

            // Building latches first, because a set of marks that cannot be built is not retried
            // on every use, and a second run would hand back the same ones twice and say nothing.
            _built = true;

            List<Affix> affix = new List<Affix>(96);

            // Each kind appends its rows in turn, so this order is the order of Every and the
            // order pools are offered in.
            LootMarksBody.Add(affix);
            LootMarksFight.Add(affix);
            LootMarksCraft.Add(affix);
            LootMarksWards.Add(affix);

            // A quality with no code, or one named twice, would otherwise be skipped with nothing
            // said; this says it once, where it can be seen.
            foreach (Affix one in affix)
            {
                // The first row with a code wins; any later row with the same code is dropped, and
                // a null row is dropped without a warning.
                if (one == null || string.IsNullOrEmpty(one.Code) || All.ContainsKey(one.Code))
                {
                    if (one != null)
                    {
                        Plugin.Log.LogWarning("Loot marks: the mark code " + one.Code +
                                              " is empty or used twice, so the second one was left out.");
                    }

                    continue;
                }

                All[one.Code] = one;
                Order.Add(one);
            }
        }

        internal static Affix Find(string code)
        {
            Build();
            // A null code is answered before the lookup, since Dictionary throws on a null key.
            return code == null ? null : All.TryGetValue(code, out Affix one) ? one : null;
        }

        /// <summary>What part of the body a piece of gear is worn on, in whatever way of being worn it is.</summary>
        internal static Fit FitOf(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null)
            {
                return Fit.None;
            }

            ItemDrop.ItemData.SharedData shared = item.m_shared;
            switch (shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Bow:
                    return Fit.Bow;
                case ItemDrop.ItemData.ItemType.Shield:
                    return Fit.Shield;
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                    return Fit.Worn;
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Utility:
                    return Fit.Cape;
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                {
                    Skills.SkillType skill = shared.m_skillType;
                    if (skill == Skills.SkillType.ElementalMagic || skill == Skills.SkillType.BloodMagic)
                    {
                        return Fit.Staff;
                    }

                    // An axe counts as a tool as well only when it has a tool tier and chops
                    // harder than it slashes, so a battle axe stays Melee alone.
                    if (skill == Skills.SkillType.Pickaxes ||
                        (skill == Skills.SkillType.Axes && shared.m_toolTier > 0 && shared.m_damages.m_chop > shared.m_damages.m_slash))
                    {
                        return Fit.Melee | Fit.Tool;
                    }

                    return Fit.Melee;
                }
                default:
                    return Fit.None;
            }
        }

        /// <summary>Whether a quality may be struck onto this one.</summary>
        internal static bool Fits(Affix affix, ItemDrop.ItemData item, int tier)
        {
            // A tier below the row's From never rolls it, and a row whose Fits shares no bit with
            // the item's kind is refused before Also is asked.
            if (affix == null || tier < affix.From || (FitOf(item) & affix.Fits) == 0)
            {
                return false;
            }

            return affix.Also == null || affix.Also(item);
        }

        internal static void AddPool(ItemDrop.ItemData item, int tier, List<string> into)
        {
            if (!Rolls || item == null)
            {
                return;
            }

            foreach (Affix affix in Every)
            {
                // The Contains check keeps a code from entering the pool twice when a pool is
                // filled more than once.
                if (Fits(affix, item, tier) && !into.Contains(affix.Code))
                {
                    into.Add(affix.Code);
                }
            }
        }

        internal static int Roll(string code)
        {
            Affix affix = Find(code);
            // Unity's integer Random.Range leaves out its upper end, so the +1 lets High itself
            // roll: Low 5, High 15 gives 5 to 15. Step plays no part here.
            return affix == null ? 0 : UnityEngine.Random.Range(affix.Low, affix.High + 1);
        }

        /// <summary>What an amount of a quality is worth: raised by the strength scale, capped, then in its unit.</summary>
        internal static float Worth(Affix affix, int amount)
        {
            // Zero or negative amounts give nothing, so a missing mark and an empty one read
            // alike.
            if (affix == null || amount <= 0)
            {
                return 0f;
            }

            // A quality not marked Scaled is read as it is on every piece.
            float raise = affix.Scaled ? LootRarity.StrengthScale : 1f;
            // The cap is applied after scaling: Running amount 20 at scale 2 is 40, capped to 25,
            // then times 0.01 is 0.25. Health amount 10 at scale 1.5 is 15, under its cap of 40,
            // unit 1 gives 15.
            float worth = amount * raise;

            // Never more than the most one mark of it may give.
            if (affix.Most > 0)
            {
                worth = Mathf.Min(worth, affix.Most);
            }

            return worth * affix.Unit;
        }

        /// <summary>What one mark reads as in a tooltip: a whole number where there is one, otherwise one decimal, no matter the region's decimal sign.</summary>
        internal static string Shown(Affix affix, int amount)
        {
            // The same figure <see cref="Worth" /> adds for the amount: raised, then capped.
            float raise = affix != null && affix.Scaled ? LootRarity.StrengthScale : 1f;
            // This repeats the steps of Worth without the unit, so a tooltip figure and the summed
            // bonus stay in step; change both together.
            float shown = amount * raise;
            if (affix != null && affix.Most > 0)
            {
                shown = Mathf.Min(shown, affix.Most);
            }

            // From 10 up the figure is rounded to whole, so 12.4 reads "12"; below 10 a fraction
            // keeps one place, so 7.5 reads "7.5" and 7.0 reads "7".
            return shown >= 10f || Mathf.Approximately(shown, Mathf.Round(shown))
                ? Mathf.RoundToInt(shown).ToString(CultureInfo.InvariantCulture)
                : shown.ToString("0.#", CultureInfo.InvariantCulture);
        }

        /// <summary>The row an item shows, or null when it has no mark of this quality or marks are off.</summary>
        internal static string Line(string code, int amount)
        {
            Affix affix = Find(code);
            return Rolls && affix != null && amount > 0 ? Loc.T(affix.Key, Shown(affix, amount)) : null;
        }

        /// <summary>One mark of a quality as a range, for the settings that tune the roll: its low end up to its high.</summary>
        internal static string Range(string code, int low, int high)
        {
            Affix affix = Find(code);
            if (affix == null)
            {
                return code;
            }

            // A low or high end below 1 is shown as 1, so a setting of zero still reads as the
            // smallest mark.
            string small = Shown(affix, Mathf.Max(1, low));
            string large = Shown(affix, Mathf.Max(1, high));
            // When both ends read the same after rounding, a single figure is shown instead of a
            // span.
            return Loc.T(affix.Key, small == large ? small : Loc.T("lmark_span", small, large));
        }

        /// <summary>The amount one piece gives of it, for a tooltip to compare a change against.</summary>
        internal static float Of(ItemDrop.ItemData item, string code)
        {
            return Rolls ? Worth(Find(code), LootRarity.AmountOn(item, code)) : 0f;
        }

        internal static float Total(Player player, string code)
        {
            if (!On || player == null || code == null)
            {
                return 0f;
            }

            // The table holds the sheet weakly, so it goes when the player object is collected.
            Sheet sheet = Sheets.GetOrCreateValue(player);
            int frame = Time.frameCount;

            // Two questions in one frame ask the same answer, so the sums are looked at once a frame.
            if (sheet.Frame != frame)
            {
                // The frame is stamped before Stale runs, so a second question in the same frame
                // is answered from the sums as they stand.
                sheet.Frame = frame;
                if (Stale(player, sheet))
                {
                    Fill(player, sheet.Sums);
                }
            }

            sheet.Sums.TryGetValue(code, out float sum);
            return sum;
        }

        /// <summary>Whether any of the player's gear carries the quality.</summary>
        internal static bool Has(Player player, string code)
        {
            return Total(player, code) > 0f;
        }

        /// <summary>Makes the next question about this player add the sums up again.</summary>
        internal static void Forget(Player player)
        {
            if (player != null && Sheets.TryGetValue(player, out Sheet sheet))
            {
                // Both stamps are set to -1 so the next Total both passes the frame check and sees
                // an epoch that does not match.
                sheet.Frame = -1;
                sheet.Epoch = -1;
            }
        }

        /// <summary>Marks every player's sums as possibly moved.</summary>
        internal static void Touch()
        {
            // Any change to _epoch leaves every sheet's stored epoch behind, so each one is filled
            // again on its next check.
            _epoch++;
        }

        /// <summary>What the last answer was read from, so it is only added up again when any of it has moved.</summary>
        private sealed class Sheet
        {
            internal float At;
            internal ItemDrop.ItemData Thrown;
            internal ItemDrop.ItemData Side;
            internal ItemDrop.ItemData Pack;
            internal bool Local;
            internal bool Dead;
            internal bool On;
            internal bool Rolls;
            internal bool Held;
            internal int Frame = -1;
            internal int Epoch = -1;
            internal float Scale;
            internal Action<Player, Dictionary<string, float>> Adders;
            internal readonly Dictionary<string, float> Sums = new Dictionary<string, float>(StringComparer.Ordinal);
        }

        /// <summary>
        ///     One per player for as long as that player is there, so a mark that is asked for is only
        ///     added up again when what it counts from has moved, not on every question it is put.
        /// </summary>
        private static readonly ConditionalWeakTable<Player, Sheet> Sheets = new ConditionalWeakTable<Player, Sheet>();

        /// <summary>Bumped whenever gear may have moved, so a sheet read before it is read again.</summary>
        private static int _epoch;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.Changed))]
        private static void InventoryChanged()
        {
            // These three patches do not care which inventory or humanoid changed; every sheet
            // goes stale at once.
            _epoch++;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        private static void Equipped()
        {
            _epoch++;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
        private static void Unequipped()
        {
            _epoch++;
        }

        /// <summary>Whether anything the answer was read from may have moved.</summary>
        private static bool Stale(Player player, Sheet sheet)
        {
            // The tray slots are only read for the local player while alive.
            bool local = player == Player.m_localPlayer;
            bool dead = player.IsDead();
            bool sheetOf = local && !dead;
            // Side and pack are read only for the local player while alive, matching what
            // AddSlotted counts; for anyone else they stay null.
            ItemDrop.ItemData side = sheetOf ? EquipmentSlots.SideItem() : null;
            ItemDrop.ItemData pack = sheetOf ? EquipmentSlots.PackItem() : null;
            bool on = On, rolls = Rolls, held = LootMarksBody.HeldOn;
            float scale = LootRarity.StrengthScale;
            Action<Player, Dictionary<string, float>> adders = Adders;

            // Even when nothing seems to have moved, the sums are added up again at least once a second.
            float now = Time.time;
            // A clock reading earlier than the stored time, or a second gone by, forces a refill.
            // The scale is compared exactly, so any change in it refills.
            if (sheet.Epoch == _epoch && now - sheet.At < 1f && now >= sheet.At &&
                ReferenceEquals(sheet.Thrown, Thrown) && ReferenceEquals(sheet.Side, side) && ReferenceEquals(sheet.Pack, pack) &&
                sheet.Local == local && sheet.Dead == dead && sheet.On == on && sheet.Rolls == rolls &&
                sheet.Held == held && sheet.Scale == scale && ReferenceEquals(sheet.Adders, adders))
            {
                return false;
            }

            // Everything compared above is stored here, so the next call compares against what
            // this fill is read from.
            sheet.Epoch = _epoch;
            sheet.At = now;
            sheet.Thrown = Thrown;
            sheet.Side = side;
            sheet.Pack = pack;
            sheet.Local = local;
            sheet.Dead = dead;
            sheet.On = on;
            sheet.Rolls = rolls;
            sheet.Held = held;
            sheet.Scale = scale;
            sheet.Adders = adders;
            return true;
        }

        /// <summary>The gear being summed, reused from one fill to the next.</summary>
        private static readonly List<ItemDrop.ItemData> Worn = new List<ItemDrop.ItemData>(12);

        /// <summary>Every mark a player's gear gives: worn gear, tray slots, and a thrown weapon while it is being thrown.</summary>
        private static void Fill(Player player, Dictionary<string, float> sums)
        {
            // Sums are cleared first, so a player without an inventory ends up with none rather
            // than keeping stale ones.
            sums.Clear();
            Inventory inventory = player.GetInventory();
            if (inventory == null)
            {
                return;
            }

            // While a weapon is being thrown, the one in hand is left out here and the thrown one is
            // added below instead.
            Worn.Clear();
            // While something is being thrown, the current weapon is dropped from the worn list.
            // This keeps a weapon thrown from the hand from being counted twice.
            ItemDrop.ItemData heldOut = Thrown != null ? player.GetCurrentWeapon() : null;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item != null && item.m_equipped)
                {
                    if (heldOut == null || !ReferenceEquals(item, heldOut))
                    {
                        Worn.Add(item);
                    }
                }
            }

            // And what a tray slot is letting a player carry without wearing it.
            AddSlotted(player, inventory, Worn);

            // The thrown item joins only if a slot or equip did not already put it in.
            if (Thrown != null && !Worn.Contains(Thrown))
            {
                Worn.Add(Thrown);
            }

            if (Rolls)
            {
                // The sums and the item go through static fields rather than a fresh closure, so
                // the shared AddExtra delegate allocates nothing per item. The finally clears them
                // even if a read throws.
                _filling = sums;
                try
                {
                    foreach (ItemDrop.ItemData item in Worn)
                    {
                        LootRarity.EachExtra(_fillingItem = item, AddExtra);
                    }
                }
                finally
                {
                    _filling = null;
                    _fillingItem = null;
                }
            }

            // The qualities of everything else that gives them, asked of the player rather than of
            // one item. Looked up once each time the source changes rather than on every question,
            // since this answer is asked often and Delegate.GetInvocationList allocates; listed in
            // the order filed, so a clash in two sources' numbers is settled the same way each time.
            Action<Player, Dictionary<string, float>> adders = Adders;
            if (adders == null)
            {
                return;
            }

            if (!ReferenceEquals(adders, _addersSeen))
            {
                _addersSeen = adders;
                // The invocation list is rebuilt only when the event's delegate object changes,
                // which happens on every subscribe or unsubscribe.
                _addersList = adders.GetInvocationList();
            }

            foreach (Action<Player, Dictionary<string, float>> add in _addersList)
            {
                try
                {
                    // Each source runs on its own, so one that throws is logged and the rest still
                    // add theirs.
                    add(player, sums);
                }
                catch (Exception exception)
                {
                    Plugin.Log.LogWarning("Loot marks: one source of marks failed and was skipped: " + exception.Message);
                }
            }
        }

        private static Action<Player, Dictionary<string, float>> _addersSeen;

        /// <summary>The sums being filled, for <see cref="AddExtra" />.</summary>
        private static Dictionary<string, float> _filling;

        /// <summary>Whose extra marks are being added, so a quality is counted only where it is felt.</summary>
        private static ItemDrop.ItemData _fillingItem;

        private static readonly System.Action<string, int> AddExtra = (code, amount) =>
        {
            Dictionary<string, float> filling = _filling;
            Affix affix = Find(code);
            // Codes with no row are ignored, and Counts may refuse a code for this item even
            // though it rolled there.
            if (filling == null || affix == null || !LootMarksBody.Counts(code, _fillingItem))
            {
                return;
            }

            float sum;
            filling.TryGetValue(code, out sum);
            // Marks of one code from several pieces add up, each one capped on its own by Worth.
            filling[code] = sum + Worth(affix, amount);
        };

        private static Delegate[] _addersList;

        /// <summary>Adds an amount of a quality to the sums, for a source of marks.</summary>
        internal static void Give(Dictionary<string, float> sums, string code, float amount)
        {
            // A zero amount changes nothing and is skipped; a negative amount is added and lowers
            // the sum.
            if (sums == null || code == null || amount == 0f)
            {
                return;
            }

            sums.TryGetValue(code, out float current);
            sums[code] = current + amount;
        }

        /// <summary>Every piece a player wears, with what a tray slot holds for the local player.</summary>
        internal static IEnumerable<ItemDrop.ItemData> WornBy(Player player)
        {
            Inventory inventory = player?.GetInventory();
            if (inventory == null)
            {
                yield break;
            }

            // This is an iterator, so the list is built on the first MoveNext, not when WornBy is
            // called.
            List<ItemDrop.ItemData> worn = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item != null && item.m_equipped)
                {
                    worn.Add(item);
                }
            }

            AddSlotted(player, inventory, worn);

            foreach (ItemDrop.ItemData item in worn)
            {
                yield return item;
            }
        }

        /// <summary>What a tray slot holds, which is not equipped in the game's eyes: counted as worn.</summary>
        private static void AddSlotted(Player player, Inventory inventory, List<ItemDrop.ItemData> worn)
        {
            // Only the local, living player's tray slots are read, matching the side and pack that
            // Stale compares.
            if (player == null || !ReferenceEquals(player, Player.m_localPlayer) || player.IsDead())
            {
                return;
            }

            AddSlotted(inventory, worn, EquipmentSlots.SideItem());
            AddSlotted(inventory, worn, EquipmentSlots.PackItem());
        }

        private static void AddSlotted(Inventory inventory, List<ItemDrop.ItemData> worn, ItemDrop.ItemData item)
        {
            // An equipped item is left out here, since the equipped loop has already counted it.
            // An item no longer in the inventory is not counted even if a slot still names it.
            if (item != null && !item.m_equipped && !worn.Contains(item) && inventory.ContainsItem(item))
            {
                worn.Add(item);
            }
        }
    }
}
