using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// A gear piece can come out of its loot roll asleep: one extra line stays inert until its carrier has made enough kills with the piece equipped, then wakes at its rolled rank. Every hundred kills after a wake grow the line one more rank until it reaches its cap.
    /// A kill is counted on the machine that owns the slain creature and, when that is not the killer's, reported to the killer's own machine.
    [HarmonyPatch]
    internal static class LootAwaken
    {
        /// In a piece's customData while a line is still asleep.
        internal const string Asleep = "MP_Asleep";

        /// Once a line has woken: its code and the kills counted since.
        internal const string Awoke = "MP_Awoke";

        /// The routed call by which another machine reports a kill to the killer's own; its argument is where the slain stood.
        private const string KillCall = "CysaRa_LootKill";

        /// The lowest tier whose pieces may fall asleep.
        private const int EpicTier = 3;

        /// The percent chance that a piece at Epic, and at Legendary, falls asleep.
        private const int EpicChance = 25;
        private const int LegendChance = 40;

        /// The kills a line sleeps for, by tier.
        private const int EpicKills = 150;
        private const int LegendKills = 100;

        /// The kills a woken line grows one more rank on, up to its cap. A kill another player's machine reports counts as well.
        internal const int GrowEvery = 100;

        /// The tooltip's colour for a line's state.
        private const string Grey = "#8a8a8a";

        /// Whether waking is switched on, synced from the host.
        internal static Synced<bool> Enabled;

        /// Whether lines wake at all. They ride on the same config as the rolls themselves.
        internal static bool On => LootMarks.Rolls && Enabled != null && Enabled.Value;

        /// A line's sleeping state: which line it holds, the amount it is owed when it wakes, the kills it needs and the kills it has.
        internal sealed class Sleep
        {
            internal string Code;
            internal int Amount;
            internal int Needed;
            internal int Done;
        }

        internal static Sleep SleepOf(ItemDrop.ItemData item)
        {
            if (item?.m_customData == null
                || !item.m_customData.TryGetValue(Asleep, out var data)
                || string.IsNullOrEmpty(data))
                return null;
            // The marker is "code:amount:needed:done"; fewer than four fields, or any number that
            // does not parse, makes the piece read as not asleep.
            var parts = data.Split(':');
            if (parts.Length < 4)
                return null;
            if (!int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var amount)
                || !int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var needed)
                || !int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var done))
                return null;
            // A stored need below one is raised to one so a line always has a goal, and a negative
            // count is raised to zero; for example "Crit:3:0:-2" reads as needing 1 kill with 0
            // done.
            return new Sleep { Code = parts[0], Amount = amount, Needed = Mathf.Max(1, needed), Done = Mathf.Max(0, done) };
        }

        private static void Store(ItemDrop.ItemData item, Sleep sleep)
        {
            item.m_customData[Asleep] = sleep.Code + ":"
                + sleep.Amount.ToString(CultureInfo.InvariantCulture) + ":"
                + sleep.Needed.ToString(CultureInfo.InvariantCulture) + ":"
                + sleep.Done.ToString(CultureInfo.InvariantCulture);
        }

        /// A woken line's marker: its code and the kills its counter has reached.
        internal static bool WokeOf(ItemDrop.ItemData item, out string code, out int kills)
        {
            code = null;
            kills = 0;
            if (item?.m_customData == null
                || !item.m_customData.TryGetValue(Awoke, out var data)
                || string.IsNullOrEmpty(data))
                return false;
            var at = data.IndexOf(':');
            // A colon at the very start leaves no code, so it is refused along with a count that
            // does not parse; "Crit:250" gives code "Crit" and 250 kills.
            if (at <= 0 || !int.TryParse(data.Substring(at + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out kills))
                return false;
            code = data.Substring(0, at);
            return true;
        }

        /// Lets a freshly rolled piece of Epic tier or better fall asleep by chance, holding one more drawn line that it does not carry yet.
        [HarmonyPostfix, HarmonyPatch(typeof(LootRarity), "Give")]
        private static void MaybeSleep(ItemDrop.ItemData item, int tier, bool __result)
        {
            if (!__result || !On || tier < EpicTier || item?.m_customData == null)
                return;
            // A piece that already carries either marker keeps it; a second roll never puts a new
            // sleeper over an old one.
            if (item.m_customData.ContainsKey(Asleep) || item.m_customData.ContainsKey(Awoke))
                return;
            // Tier 4 and above share the Legendary chance and kill count; only tier 3 uses the
            // Epic values.
            var chance = tier >= 4 ? LegendChance : EpicChance;
            // Range(0, 100) gives 0 to 99, so a chance of 25 passes on exactly 25 of the 100
            // values.
            if (UnityEngine.Random.Range(0, 100) >= chance)
                return;
            var drawn = Draw(item, tier);
            if (drawn == null)
                return;
            Store(item, new Sleep
            {
                Code = drawn.Code,
                Amount = Mathf.Max(1, drawn.Low),
                Needed = tier >= 4 ? LegendKills : EpicKills,
                Done = 0,
            });
        }

        private static readonly List<LootMarks.Affix> Choices = new List<LootMarks.Affix>(32);


        private static LootMarks.Affix Draw(ItemDrop.ItemData item, int tier)
        {
            Choices.Clear();
            var total = 0;
            foreach (var affix in LootMarks.Every)
            {
                if (!LootMarks.Fits(affix, item, tier))
                    continue;
                // A line the piece already carries is left out, so the sleeper always adds a new
                // line rather than raising one it has.
                if (LootRarity.AmountOn(item, affix.Code) > 0)
                    continue;
                Choices.Add(affix);
                // Each weight counts as at least one, so a zero or negative weight still leaves a
                // line drawable, and the same floor is used when picking so the two sums agree.
                total += Mathf.Max(1, affix.Weight);
            }
            if (Choices.Count == 0)
                return null;
            // Example: weights 3, 1, 2 give a total of 6; a pick of 4 passes the first (4-3=1) and
            // lands on the second (1-1=0 is not below zero), so it goes on to the third.
            var pick = UnityEngine.Random.Range(0, total);
            foreach (var affix in Choices)
            {
                pick -= Mathf.Max(1, affix.Weight);
                if (pick < 0)
                {
                    // The shared list is cleared before returning so no affix stays referenced
                    // between draws.
                    Choices.Clear();
                    return affix;
                }
            }
            // Kept as a fallback; with matching sums the loop above always returns first.
            var last = Choices[Choices.Count - 1];
            Choices.Clear();
            return last;
        }

        /// Registers the kill call once the network layer exists.
        [HarmonyPostfix, HarmonyPatch(typeof(Game), "Start")]
        private static void RegisterRpc()
        {
            if (ZRoutedRpc.instance == null)
                return;
            try
            {
                // A second Game.Start in one process would register the same name again; the
                // failure is caught so the rest of the start-up goes on.
                ZRoutedRpc.instance.Register<Vector3>(KillCall, Heard);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Marks awaken: kills made on creatures another player looks after will not count this session: " + ex.Message);
            }
        }

        /// Received on the killer's own machine when another machine reported the kill.
        private static void Heard(long sender, Vector3 at)
        {
            Slain(at);
        }

        /// Counts a kill toward the gear of whoever struck it.
        /// Runs on the machine that owns the dying creature; a kill by another player is sent on to that player's machine by KillCall.
        [HarmonyPrefix, HarmonyPatch(typeof(Character), "OnDeath")]
        private static void Fell(Character __instance, ZNetView ___m_nview, HitData ___m_lastHit)
        {
            // Only the creature's owning machine goes on, so each death is counted once across all
            // machines; player deaths never count.
            if ((!On && !LootSets.On) || __instance == null || __instance.IsPlayer() || ___m_lastHit == null
                || ___m_nview == null || !___m_nview.IsValid() || !___m_nview.IsOwner())
                return;
            try
            {
                var killer = ___m_lastHit.GetAttacker() as Player;
                if (killer == null)
                    return;
                var at = __instance.GetCenterPoint();
                // A kill by the player on this machine is counted here with no network call.
                if (killer == Player.m_localPlayer)
                {
                    Slain(at);
                    return;
                }
                // The killer's player lives on its owner's machine; the kill is sent there to be counted once.
                var owner = killer.GetComponent<ZNetView>();
                var view = owner != null && owner.IsValid() ? owner.GetZDO() : null;
                if (view != null && ZRoutedRpc.instance != null)
                    ZRoutedRpc.instance.InvokeRoutedRPC(view.GetOwner(), KillCall, at);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Marks awaken: a kill could not be counted: " + ex.Message);
            }
        }

        private static void Slain(Vector3 at)
        {
            var player = Player.m_localPlayer;
            if (player == null)
                return;
            // Set powers are told of the kill even when waking is off, since the kill hook also
            // runs for them.
            if (On)
                Feed(player);
            LootSetsPowers.Slain(player, at);
        }

        private static readonly List<ItemDrop.ItemData> Fed = new List<ItemDrop.ItemData>(12);

        private static void Feed(Player player)
        {
            var inventory = player.GetInventory();
            if (inventory == null)
                return;
            // Matching pieces are gathered first and changed after, so AddPart and marker writes
            // never touch the inventory while it is being walked.
            Fed.Clear();
            foreach (var item in inventory.GetAllItems())
            {
                if (item == null || !item.m_equipped || item.m_customData == null)
                    continue;
                if (!item.m_customData.ContainsKey(Asleep) && !item.m_customData.ContainsKey(Awoke))
                    continue;
                Fed.Add(item);
            }
            foreach (var item in Fed)
            {
                // A piece whose sleep marker is unreadable falls through to the woken path, where
                // it is skipped unless it holds a valid woken marker.
                var sleep = SleepOf(item);
                if (sleep != null)
                    FeedSleep(player, item, sleep);
                else
                    FeedWoke(player, item);
            }
            Fed.Clear();
        }

        private static void FeedSleep(Player player, ItemDrop.ItemData item, Sleep sleep)
        {
            sleep.Done++;
            // Until the need is met only the count is saved; for example 149 of 150 stores and
            // returns, and the 150th kill wakes the line.
            if (sleep.Done < sleep.Needed)
            {
                Store(item, sleep);
                return;
            }
            // When the line cannot be added the sleeper stays, held at its need, and each later
            // kill tries again.
            if (!LootRarity.AddPart(item, sleep.Code, sleep.Amount))
            {
                // Full already: hold the line at its rank rather than refilling the marker forever.
                sleep.Done = sleep.Needed;
                Store(item, sleep);
                return;
            }
            item.m_customData.Remove(Asleep);
            // The woken counter starts at zero so the first growth comes after GrowEvery more
            // kills.
            item.m_customData[Awoke] = sleep.Code + ":0";
            // Cached line data for the player is dropped so the new line shows up.
            LootMarks.Forget(player);
            var title = LootMarks.Line(sleep.Code, sleep.Amount) ?? sleep.Code;
            player.Message(MessageHud.MessageType.Center, Loc.T("lwake_woke", ItemName(item), title));
        }

        private static void FeedWoke(Player player, ItemDrop.ItemData item)
        {
            if (!WokeOf(item, out var code, out var count))
                return;
            var has = LootRarity.AmountOn(item, code);
            var cap = CapOf(item, code);
            // A line that has gone from the piece or is already at its cap stops counting, so the
            // counter freezes at its last value.
            if (has <= 0 || has >= cap)
                return;
            count++;
            item.m_customData[Awoke] = code + ":" + count.ToString(CultureInfo.InvariantCulture);
            // Growth happens only on every hundredth kill; for example 99 to 100 grows, and 100 to
            // 101 only counts.
            if (count % GrowEvery != 0)
                return;
            var affix = LootMarks.Find(code);
            var step = Mathf.Max(1, affix != null ? affix.Step : 1);
            // Growth never passes the cap; with 8 held, step 3 and cap 10, the line goes to 10,
            // not 11.
            var grown = Mathf.Min(cap, has + step);
            // The amount is passed as the new total, not as an increase.
            if (!LootRarity.AddPart(item, code, grown))
                return;
            LootMarks.Forget(player);
            var title = LootMarks.Line(code, grown) ?? code;
            player.Message(MessageHud.MessageType.TopLeft, Loc.T("lwake_grew", ItemName(item), title));
        }

        /// The most a line may grow to on this piece: the band's cap at its tier (Epic at least), no higher than the line's own most, no lower than its low.
        internal static int CapOf(ItemDrop.ItemData item, string code)
        {
            var affix = LootMarks.Find(code);
            // A line with no step cannot grow, so its cap is 0 and the woken path stops at once.
            if (affix == null || affix.Step <= 0)
                return 0;
            // Tiers below Epic are read as Epic, so a piece with a lower tier still has an Epic
            // cap.
            var cap = LootRarity.Cap(code, Mathf.Max(EpicTier, LootRarity.TierOf(item)));
            var most = affix.Most;
            if (most > 0)
                cap = Mathf.Min(cap, most);
            // The cap never drops below the line's lowest roll, even when the line's own most is
            // lower.
            return Mathf.Max(cap, affix.Low);
        }

        private static string ItemName(ItemDrop.ItemData item)
        {
            var tier = LootRarity.TierOf(item);
            return LootRarity.Paint(tier, LootRarity.Named(item, tier));
        }

        /// Tells in a piece's tooltip how its line stands - asleep with the kills it still needs, or awake with the kills to its next rank or full - in the tooltip's grey.
        [HarmonyPostfix,
            HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) }),
            HarmonyPriority(Priority.Low)]
        private static void TellTheSleep(ItemDrop.ItemData item, bool appending, ref string __result)
        {
            // Only the outer tooltip call is annotated; nested appending calls are skipped so the
            // note is added once.
            if (appending || !LootMarks.Rolls || item?.m_customData == null)
                return;
            // One annotation at most, whichever state the line is in.
            string text = null;
            var sleep = SleepOf(item);
            if (sleep != null)
            {
                var named = LootMarks.Line(sleep.Code, sleep.Amount);
                if (named != null)
                    text = Loc.T("lwake_asleep", named, Mathf.Max(0, sleep.Needed - sleep.Done).ToString(CultureInfo.InvariantCulture));
            }
            else if (WokeOf(item, out var code, out var count))
            {
                var has = LootRarity.AmountOn(item, code);
                if (has > 0)
                    text = has >= CapOf(item, code)
                        ? Loc.T("lwake_full")
                        : Loc.T("lwake_grows", (GrowEvery - count % GrowEvery).ToString(CultureInfo.InvariantCulture));
            }
            if (text == null)
                return;
            var sb = new System.Text.StringBuilder(__result ?? "");
            sb.Append("\n<color=");
            sb.Append(Grey);
            sb.Append(">");
            sb.Append(text);
            sb.Append("</color>");
            __result = sb.ToString();
        }
    }
}
