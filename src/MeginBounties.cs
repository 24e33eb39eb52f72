/*
 * Offers each player at most one Haldor hunt a day and pays it out. Build fills the fixed hunt
 * list and its tier map the first time it is needed. Register runs once and makes one oath-rune
 * item per oath, cut from the first stone prefab it finds. When the local player uses Haldor with
 * the alternate key, not holding it, Ask swaps the trader's own interaction for Talk. Talk checks
 * for a current bounty, the world's boss tier and the day's seeded Offer, then hands the offer to
 * SagaBounties.Accept and writes the rest day only on a second ask within the window. Pay gives
 * the rune and records its oath in the player's earned list, which Offer reads to prefer unearned
 * hunts.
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
    // Work offers from Haldor. The player asks with the alternate use key.
    // Once a boss has fallen, he may name a two-star creature from that boss's
    // tier to hunt. The hunt pays coin and an oath rune. Hunts run through
    // SagaBounties, so a bounty already in hand is never overwritten.
    [HarmonyPatch]
    internal static class MeginBounties
    {
        /// <summary>
        /// Server-synced switch; On also needs SagaBounties itself to be on, so turning either off
        /// hides the hover hint and leaves Haldor's normal interaction alone.
        /// </summary>
        internal static Synced<bool> Enabled;
        internal const string RunePrefix = "MP_MeginRune_";
        /// <summary>
        /// Player record key holding the first day after the rest, written as an invariant-culture
        /// integer.
        /// </summary>
        internal const string NextKey = "MP_MeginNext";
        /// <summary>
        /// Player record key holding the earned oaths as a semicolon-joined list, for example
        /// "night;wounded".
        /// </summary>
        internal const string EarnedKey = "MP_MeginRunes";

        private const string HaldorPrefab = "Haldor";

        // One day in three, and a three-day rest once a request is taken.
        private const int OneIn = 3;
        private const int RestDays = 3;
        /// <summary>
        /// Seconds, by Time.time, that a read-out offer stays open for the confirming second ask.
        /// </summary>
        private const float AskWindow = 20f;

        internal static bool On { get { return Enabled != null && Enabled.Value && SagaBounties.On; } }

        /// <summary>
        /// One rune item per entry is made in Register; each hunt in Build names exactly one of
        /// these as its Rune, and no two hunts share one.
        /// </summary>
        internal static readonly string[] Oaths = { "night", "day", "wounded", "weapon", "fasting", "rooted", "blood", "spoken", "single", "frith", "wilds", "bare", "once", "doom" };

        /// <summary>
        /// Order matters: a key's position plus one is the tier Tier returns, and the hunts in
        /// Build are tagged with the same numbers.
        /// </summary>
        private static readonly string[] Bosses = { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader" };

        private static readonly Color Tone = new Color(0.55f, 0.62f, 1f, 1f);

        /// <summary>
        /// Filled once by Build; Hunts and TierOf are always written together in H, so every listed
        /// hunt has a tier entry.
        /// </summary>
        private static readonly List<SagaBounties.Hunt> Hunts = new List<SagaBounties.Hunt>();
        private static readonly Dictionary<string, int> TierOf = new Dictionary<string, int>(StringComparer.Ordinal);

        private static bool _registered;

        // Whose offer is on the table, and when it was read out: asking twice in
        // a breath takes it; taking it writes the rest.
        private static string _asked;
        /// <summary>
        /// Time.time when _asked was read out; both fields are static, so there is one pending
        /// offer per game client, not per player.
        /// </summary>
        private static float _askedAt;

        internal static IEnumerable<SagaBounties.Hunt> All()
        {
            // Builds on demand so callers get the full list even before Offer has ever run.
            Build();
            return Hunts;
        }

        private static void H(int tier, string id, string creature, Heightmap.Biome biome,
            float health, string minions, string rune, float damage)
        {
            // Every hunt is a two-star creature; the coin reward grows with tier, so tier 3 gives
            // "Coins:360" and tier 7 gives "Coins:840".
            SagaBounties.Hunt hunt = new SagaBounties.Hunt
            {
                Id = id,
                Creature = creature,
                Biome = biome,
                Stars = 2,
                Health = health,
                Damage = damage,
                Reward = "Coins:" + (120 * tier).ToString(CultureInfo.InvariantCulture),
                Rune = rune
            };
            // The minion string is "prefab:count" pairs joined by commas; an empty string adds no
            // minions.
            hunt.Minions.AddRange(SagaDeeds.Parse(minions));
            Hunts.Add(hunt);
            // Keyed by hunt id with ordinal comparison; a repeated id would overwrite its tier.
            TierOf[id] = tier;
        }

        private static void Build()
        {
            // A non-empty list means Build already ran, which keeps repeat calls from adding every
            // hunt twice.
            if (Hunts.Count > 0)
            {
                return;
            }
            // Black Forest
            H(1, "megin_mossjarl", "Greydwarf_Shaman", Heightmap.Biome.BlackForest, 6f, "Greydwarf_Elite:2,Greydwarf:3", "night", 1.2f);
            H(1, "megin_haugtroll", "Troll", Heightmap.Biome.BlackForest, 4f, "", "day", 1.2f);
            // Swamp
            H(2, "megin_kolfinn", "Draugr_Elite", Heightmap.Biome.Swamp, 5f, "Draugr_Elite:2,Draugr:2", "wounded", 1.25f);
            H(2, "megin_bogheart", "Abomination", Heightmap.Biome.Swamp, 3f, "", "weapon", 1.25f);
            // Mountain
            H(3, "megin_hrimfang", "Fenring", Heightmap.Biome.Mountain, 5f, "Ulv:3", "fasting", 1.3f);
            H(3, "megin_cragfather", "StoneGolem", Heightmap.Biome.Mountain, 3f, "", "rooted", 1.3f);
            // Plains
            H(4, "megin_bloodtusk", "GoblinBrute", Heightmap.Biome.Plains, 5f, "GoblinShaman:2,Goblin:3", "blood", 1.3f);
            H(4, "megin_thunderhide", "Lox", Heightmap.Biome.Plains, 4f, "Lox:2", "spoken", 1.3f);
            // Mistlands
            H(5, "megin_skrikja", "SeekerBrute", Heightmap.Biome.Mistlands, 4f, "Seeker:4", "single", 1.35f);
            H(5, "megin_mistmaw", "Gjall", Heightmap.Biome.Mistlands, 3f, "Tick:6", "frith", 1.35f);
            // Ashlands
            H(6, "megin_glodjarl", "Charred_Melee", Heightmap.Biome.AshLands, 6f, "Charred_Archer:2,Charred_Mage:1", "wilds", 1.4f);
            H(6, "megin_waking", "Morgen", Heightmap.Biome.AshLands, 3f, "", "bare", 1.4f);
            H(7, "megin_svanhild", "FallenValkyrie", Heightmap.Biome.AshLands, 4f, "Volture:2", "once", 1.5f);
            H(7, "megin_ashhorn", "Asksvin", Heightmap.Biome.AshLands, 6f, "Asksvin:3", "doom", 1.5f);
        }

        internal static void Register()
        {
            if (_registered)
            {
                return;
            }
            _registered = true;
            // Stone prefabs are tried in this order and the first one that exists becomes the base
            // every oath rune is cloned from.
            string stone = null;
            foreach (string one in new[] { "Flint", "Thunderstone", "Stone" })
            {
                if (PrefabManager.Instance.GetPrefab(one) != null)
                {
                    stone = one;
                    break;
                }
            }
            // With no base at all, no rune items exist, yet hunts still carry rune names that Pay
            // will try to give.
            if (stone == null)
            {
                Plugin.Log.LogWarning("Haldor Megin bounties could not find a stone to cut the oath runes from, so the bounties pay coin only.");
                return;
            }
            int made = 0;
            for (int index = 0; index < Oaths.Length; index++)
            {
                string oath = Oaths[index];
                try
                {
                    // Each oath rune's icon is drawn from one of the loot rune glyphs.
                    float[][] strokes = LootRunes.All.Length == 0
                        ? null
                        : LootRunes.All[(index * 5 + 3) % LootRunes.All.Length].Strokes;
                    // The glyph index spreads the oaths over the loot runes; with ten glyphs, oath
                    // index 2 takes glyph (2·5+3) % 10 = 3. The last argument to Draw, 40 plus the
                    // index, differs for each oath.
                    CustomItem rune = new CustomItem(RunePrefix + oath, stone, new ItemConfig
                    {
                        Name = Loc.Token("megin_rune_" + oath),
                        Description = Loc.Token("megin_rune_desc"),
                        Amount = 1,
                        Enabled = false,
                        StackSize = 10,
                        Weight = 0.2f,
                        Icon = strokes == null
                            ? null
                            : LootRunesArt.Draw("Megin_" + oath, strokes, Tone, 40 + index)
                    });
                    // A rune the item manager refuses is skipped without being counted.
                    if (!ItemManager.Instance.AddItem(rune))
                    {
                        continue;
                    }
                    // Stack size, weight and teleporting are set again on the built prefab's
                    // shared data, after the config has been applied.
                    ItemDrop drop = rune.ItemPrefab != null ? rune.ItemPrefab.GetComponent<ItemDrop>() : null;
                    if (drop?.m_itemData?.m_shared != null)
                    {
                        drop.m_itemData.m_shared.m_maxStackSize = 10;
                        drop.m_itemData.m_shared.m_weight = 0.2f;
                        drop.m_itemData.m_shared.m_teleportable = true;
                    }
                    made++;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("The oath rune " + oath + " could not be made: " + e.Message);
                }
            }
            // The count shows how many of the oaths got an item; a throw for one oath is logged
            // and the loop moves on.
            Plugin.Detail("Haldor Megin bounties cut " + made + " oath runes.");
        }

        // The highest boss the world has beaten, counted from one; none is zero.
        // The request is drawn from that tier.
        internal static int Tier()
        {
            // Without a zone system no keys can be read, so the world counts as having no beaten
            // boss.
            if (ZoneSystem.instance == null)
            {
                return 0;
            }
            // Searched from the end, so the highest set key wins even if earlier ones are missing:
            // only defeated_dragon set gives 4.
            for (int index = Bosses.Length - 1; index >= 0; index--)
            {
                if (ZoneSystem.instance.GetGlobalKey(Bosses[index]))
                {
                    return index + 1;
                }
            }
            return 0;
        }

        internal static string RuneName(string oath)
        {
            return Loc.T("megin_rune_" + oath);
        }

        private static int Day()
        {
            // Day 0 is used when no environment manager exists.
            return EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
        }

        private static bool Earned(Player player, string oath)
        {
            // Missing or empty records split to no entries, so nothing counts as earned.
            string[] kept = SagaRecord.Get(player, EarnedKey).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string one in kept)
            {
                if (one == oath)
                {
                    return true;
                }
            }
            return false;
        }

        internal static bool Resting(Player player)
        {
            // A missing or unparseable record leaves next at 0, so the day < next test fails and
            // the player is not resting.
            int.TryParse(SagaRecord.Get(player, NextKey), NumberStyles.Integer, CultureInfo.InvariantCulture, out int next);
            int day = Day();
            // Taken on day 10, next is 13: days 10 to 12 rest and day 13 does not. A stored day
            // more than RestDays ahead also does not rest.
            return day < next && next - day <= RestDays;
        }

        // The day's offer for this player: deterministic, so asking again
        // gives the same one; most days it is none at all.
        internal static SagaBounties.Hunt Offer(Player player)
        {
            int tier = Tier();
            // The tier is read first, but any one of these checks failing means no offer today.
            if (player == null || !On || tier == 0 || Resting(player))
            {
                return null;
            }
            int day = Day();
            // The seed mixes the non-negative player id with the day times a fixed constant; the
            // multiply wraps silently in unchecked int arithmetic. The same seed gives the same
            // rolls all day.
            System.Random roll = new System.Random((int)(player.GetPlayerID() & int.MaxValue) ^ day * 15485863 ^ 19783);
            // One Random serves both the one-in-OneIn gate and the later pick, so the chosen hunt
            // is also stable for the day.
            if (roll.Next(OneIn) != 0)
            {
                return null;
            }
            // Build runs only after the gate passes, so the list stays empty on days with no
            // offer.
            Build();
            List<SagaBounties.Hunt> abreast = new List<SagaBounties.Hunt>();
            List<SagaBounties.Hunt> open = new List<SagaBounties.Hunt>();
            foreach (SagaBounties.Hunt hunt in Hunts)
            {
                // Only hunts tagged with exactly the current tier and whose creature prefab has a
                // Character survive; at tier 3 that is at most the Fenring and StoneGolem hunts.
                if (!TierOf.TryGetValue(hunt.Id, out int built) || built != tier || !Spawnable(hunt))
                {
                    continue;
                }
                abreast.Add(hunt);
                // The oath earned list is checked per hunt rune; earned hunts still stay in
                // abreast as the fallback pool.
                if (!Earned(player, hunt.Rune))
                {
                    open.Add(hunt);
                }
            }
            // New work first. Only when every one of them is already banked
            // does he offer one anyway.
            List<SagaBounties.Hunt> from = open.Count > 0 ? open : abreast;
            // When both pools are empty, for example because no creature of the tier is spawnable,
            // there is no offer.
            return from.Count > 0 ? from[roll.Next(from.Count)] : null;
        }

        private static bool Spawnable(SagaBounties.Hunt hunt)
        {
            // A prefab without a Character component counts as not spawnable, the same as a
            // missing one.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hunt.Creature) : null;
            return prefab != null && prefab.GetComponent<Character>() != null;
        }

        internal static void Pay(Player player, SagaBounties.Hunt hunt)
        {
            if (player == null || hunt == null || string.IsNullOrEmpty(hunt.Rune))
            {
                return;
            }
            // The rune is given on every payout, even for an oath already earned.
            Gifts.Give(player, RunePrefix + hunt.Rune, 1);
            // The earned list only ever gains an oath once; a second payout of "night" leaves
            // "night;day" unchanged.
            if (!Earned(player, hunt.Rune))
            {
                string kept = SagaRecord.Get(player, EarnedKey);
                SagaRecord.Set(player, EarnedKey, kept.Length > 0 ? kept + ";" + hunt.Rune : hunt.Rune);
            }
            // Counts one Megin payout on the record, separate from the per-player earned list.
            SagaRecord.Add("meginbounties", 1);
            player.Message(MessageHud.MessageType.TopLeft, Loc.T("haldor_megin_paid", RuneName(hunt.Rune)));
        }

        private static bool IsHaldor(Trader trader)
        {
            // Matched by prefab name, so any trader object built from the Haldor prefab qualifies.
            return trader != null && Utils.GetPrefabName(trader.gameObject) == HaldorPrefab;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Trader), "GetHoverText")]
        private static void Hover(Trader __instance, ref string __result)
        {
            if (!On || !IsHaldor(__instance))
            {
                return;
            }
            // The ask hint is added after the game's own hover text, only on Haldor and only while
            // On holds.
            __result = __result + SagaRecord.Localize("\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] " + Loc.Token("haldor_megin_ask"));
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Trader), nameof(Trader.Interact))]
        private static bool Ask(Trader __instance, Humanoid character, bool hold, bool alt, ref bool __result)
        {
            // Every other use, including the plain use key, a held key, another character or
            // another trader, falls through to the game's own Interact.
            if (!alt || hold || !On || character == null || character != Player.m_localPlayer || !IsHaldor(__instance))
            {
                return true;
            }
            // Reports the interaction as handled even if Talk throws.
            __result = true;
            Player player = (Player)character;
            try
            {
                Talk(player);
            }
            catch (Exception e)
            {
                // Never let a failure here break the trader's own interaction.
                Plugin.Log.LogWarning("Haldor lost his train of thought over a Megin bounty: " + e.Message);
            }
            // Returning false skips the trader's own Interact, so the store does not open on an
            // alternate ask.
            return false;
        }

        private static void Talk(Player player)
        {
            // A bounty already in hand blocks a new one before any offer is drawn.
            if (SagaBounties.Current(player) != null)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("bounty_busy"));
                return;
            }
            // The no-boss message is shown here; Offer would return null for tier 0 anyway, but
            // with the generic message.
            if (Tier() == 0)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("haldor_megin_no_boss"));
                return;
            }
            SagaBounties.Hunt offer = Offer(player);
            if (offer == null)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("haldor_megin_none"));
                return;
            }
            // A different offer id or a lapsed window restarts the two-step: the offer is read out
            // and the clock reset. Asking again within 20 seconds falls through to accept.
            if (_asked != offer.Id || Time.time - _askedAt > AskWindow)
            {
                _asked = offer.Id;
                _askedAt = Time.time;
                player.Message(MessageHud.MessageType.Center, Loc.T("haldor_megin_offer", offer.Name, SagaRecord.LandName(offer.Biome), RuneName(offer.Rune)));
                return;
            }
            // Clearing the pending id first means the ask after an accept reads the offer out
            // again instead of accepting twice.
            _asked = null;
            string result = SagaBounties.Accept(player, offer, 'h');
            // The rest is written only when Accept really made this hunt current; a refused accept
            // leaves no rest and only its result message.
            if (SagaBounties.Current(player) is SagaBounties.Active active && active.Id == offer.Id)
            {
                SagaRecord.Set(player, NextKey, (Day() + RestDays).ToString(CultureInfo.InvariantCulture));
            }
            player.Message(MessageHud.MessageType.Center, result);
        }
    }
}
