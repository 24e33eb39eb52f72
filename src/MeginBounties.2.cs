using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Haldor's Megin bounties: every few days he may offer a hunt on a strong
    /// creature from the tier of the last boss beaten. The bounty pays coin and
    /// one oath rune, and once one is taken he rests for a few days before
    /// offering another.
    /// </summary>
    [HarmonyPatch]
    internal static class MeginBounties
    {
        /// <summary>True only while Megin bounties are on.</summary>
        internal static Synced<bool> Enabled;

        /// <summary>
        /// Item names are this prefix plus the oath, so a rune's prefab name is always RunePrefix
        /// followed by one entry of Oaths.
        /// </summary>
        internal const string RunePrefix = "MP_MeginRune_";  // one per oath
        /// <summary>
        /// The key under which each player's record keeps the first day after the rest, written as
        /// an invariant-culture integer.
        /// </summary>
        internal const string NextKey = "MP_MeginNext";
        /// <summary>
        /// The key under which each player's record keeps a semicolon-separated list of the oaths
        /// already earned, each listed once.
        /// </summary>
        internal const string EarnedKey = "MP_MeginRunes";

        private const string HaldorPrefab = "Haldor";

        /// <summary>One in three days carries the offer.</summary>
        private const int OneIn = 3;
        /// <summary>
        /// Written as Day() + RestDays when a hunt is taken, and also the widest gap Resting
        /// accepts.
        /// </summary>
        private const int RestDays = 3;

        /// <summary>Speak again inside this long and he takes the bounty on
        /// rather than offering afresh.</summary>
        private const float AskWindow = 20f;

        /// <summary>The boss keys in order; the last one set decides the tier
        /// the bounties are drawn from.</summary>
        private static readonly string[] Bosses =
        {
            "defeated_eikthyr", "defeated_gdking", "defeated_bonemass",
            "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader",
        };

        /// <summary>The oaths, one rune each, in order. The icons are drawn by
        /// <see cref="LootRunesArt"/>.</summary>
        internal static readonly string[] Oaths =
        {
            "night", "day", "wounded", "weapon", "fasting", "rooted", "blood",
            "spoken", "single", "frith", "wilds", "bare", "once", "doom",
        };

        /// <summary>Cold blue-white, the colour of the rune icons.</summary>
        private static readonly Color Tone = new Color(0.55f, 0.62f, 1f, 1f);

        /// <summary>
        /// Filled once by Build and never cleared, so its count doubles as the built flag.
        /// </summary>
        private static readonly List<SagaBounties.Hunt> Hunts = new List<SagaBounties.Hunt>();
        /// <summary>
        /// Hunt id to tier, 1 to 7, the same numbering Tier() returns.
        /// </summary>
        private static readonly Dictionary<string, int> TierOf =
            new Dictionary<string, int>(System.StringComparer.Ordinal);
        private static bool _registered;

        // The hunt last offered and when. A second ask for the same hunt
        // inside AskWindow seconds takes it on; asking later than that states
        // the terms fresh.
        private static string _asked;
        /// <summary>
        /// Time.time in seconds at the moment the terms were stated.
        /// </summary>
        private static float _askedAt;

        /// <summary>True only while Megin bounties are actually on offer: the
        /// config allows them and the saga bounties are on.</summary>
        internal static bool On => Enabled != null && Enabled.Value && SagaBounties.On;

        /// <summary>The fourteen hunts, every one of them.</summary>
        internal static IEnumerable<SagaBounties.Hunt> All()
        {
            // Build is guarded, so calling All many times never adds a hunt twice.
            Build();
            return Hunts;
        }

        /// <summary>
        /// Adds one two-star hunt. The coin reward grows with the tier: tier 1 pays 120 coins and
        /// tier 7 pays 840.
        /// </summary>
        private static void H(int tier, string id, string creature, Heightmap.Biome biome,
            float health, string minions, string rune, float damage)
        {
            SagaBounties.Hunt hunt = new SagaBounties.Hunt
            {
                Id = id, Creature = creature, Biome = biome, Stars = 2,
                Health = health, Damage = damage,
                Reward = "Coins:" + (120 * tier).ToString(CultureInfo.InvariantCulture),
                Rune = rune,
            };
            // The minions use the same "Prefab:count,Prefab:count" form as the saga deeds. An
            // empty string adds none.
            hunt.Minions.AddRange(SagaDeeds.Parse(minions));
            Hunts.Add(hunt);
            // Offer matches on this tier and not on the biome, so the two AshLands tiers stay
            // apart.
            TierOf[id] = tier;
        }

        private static void Build()
        {
            // Both All and Offer call Build, and this early return keeps the list at fourteen
            // hunts.
            if (Hunts.Count > 0) return;
            H(1, "megin_mossjarl", "Greydwarf_Shaman", Heightmap.Biome.BlackForest, 6f, "Greydwarf_Elite:2,Greydwarf:3", "night", 1.2f);
            H(1, "megin_haugtroll", "Troll", Heightmap.Biome.BlackForest, 4f, "", "day", 1.2f);
            H(2, "megin_kolfinn", "Draugr_Elite", Heightmap.Biome.Swamp, 5f, "Draugr_Elite:2,Draugr:2", "wounded", 1.25f);
            H(2, "megin_bogheart", "Abomination", Heightmap.Biome.Swamp, 3f, "", "weapon", 1.25f);
            H(3, "megin_hrimfang", "Fenring", Heightmap.Biome.Mountain, 5f, "Ulv:3", "fasting", 1.3f);
            H(3, "megin_cragfather", "StoneGolem", Heightmap.Biome.Mountain, 3f, "", "rooted", 1.3f);
            H(4, "megin_bloodtusk", "GoblinBrute", Heightmap.Biome.Plains, 5f, "GoblinShaman:2,Goblin:3", "blood", 1.3f);
            H(4, "megin_thunderhide", "Lox", Heightmap.Biome.Plains, 4f, "Lox:2", "spoken", 1.3f);
            H(5, "megin_skrikja", "SeekerBrute", Heightmap.Biome.Mistlands, 4f, "Seeker:4", "single", 1.35f);
            H(5, "megin_mistmaw", "Gjall", Heightmap.Biome.Mistlands, 3f, "Tick:6", "frith", 1.35f);
            H(6, "megin_glodjarl", "Charred_Melee", Heightmap.Biome.AshLands, 6f, "Charred_Archer:2,Charred_Mage:1", "wilds", 1.4f);
            H(6, "megin_waking", "Morgen", Heightmap.Biome.AshLands, 3f, "", "bare", 1.4f);
            H(7, "megin_svanhild", "FallenValkyrie", Heightmap.Biome.AshLands, 4f, "Volture:2", "once", 1.5f);
            H(7, "megin_ashhorn", "Asksvin", Heightmap.Biome.AshLands, 6f, "Asksvin:3", "doom", 1.5f);
        }

        /// <summary>
        /// Cuts the fourteen oath runes: one item per oath, each with its own
        /// drawn icon.
        /// </summary>
        internal static void Register()
        {
            if (_registered) return;
            _registered = true;

            // The first stone item this version has is the base of the runes;
            // without one the bounties pay coin only.
            string stone = null;
            foreach (string candidate in new[] { "Flint", "Thunderstone", "Stone" })
            {
                // The first candidate found wins, so the runes stay Flint-based whenever Flint
                // exists.
                if (PrefabManager.Instance.GetPrefab(candidate) != null) { stone = candidate; break; }
            }
            // Returns before any rune is made, and _registered stays set, so the runes are not
            // tried again.
            if (stone == null)
            {
                Plugin.Log.LogWarning("Haldor Megin bounties could not find a stone to cut the oath runes from, so the bounties pay coin only.");
                return;
            }

            // Each rune borrows the strokes of one of the loot runes — the one
            // its number lands on, offset by the oath — and LootRunesArt draws
            // them in the rune colour.
            int made = 0;
            for (int i = 0; i < Oaths.Length; i++)
            {
                string oath = Oaths[i];
                try
                {
                    // Spreads the oaths over the loot runes. With ten loot runes, oath 0 takes
                    // rune 3 and oath 2 takes rune 3 again, since 13 % 10 = 3. With no loot runes
                    // at all, the rune keeps the stone's icon.
                    float[][] set = LootRunes.All.Length > 0
                        ? LootRunes.All[(i * 5 + 3) % LootRunes.All.Length].Strokes
                        : null;
                    CustomItem ci = new CustomItem(RunePrefix + oath, stone, new ItemConfig
                    {
                        Name = Loc.Token("megin_rune_" + oath),
                        Description = Loc.Token("megin_rune_desc"),
                        Amount = 1,
                        Enabled = false,
                        StackSize = 10,
                        Weight = 0.2f,
                        Icon = set != null
                            ? LootRunesArt.Draw("Megin_" + oath, set, Tone, 40 + i)
                            : null,
                    });
                    // A rune the manager refuses is skipped and not counted in made. The other
                    // oaths still go ahead.
                    if (!ItemManager.Instance.AddItem(ci)) continue;

                    ItemDrop drop = ci.ItemPrefab != null
                        ? ci.ItemPrefab.GetComponent<ItemDrop>() : null;
                    if (drop?.m_itemData?.m_shared != null)
                    {
                        // Sets the stack size, weight and teleport flag directly on the prefab's
                        // shared item data, which is what the game reads when it handles the item.
                        drop.m_itemData.m_shared.m_maxStackSize = 10;
                        drop.m_itemData.m_shared.m_weight = 0.2f;
                        drop.m_itemData.m_shared.m_teleportable = true;
                    }
                    made++;
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogWarning("The oath rune " + oath + " could not be made: " + e.Message);
                }
            }
            Plugin.Detail("Haldor Megin bounties cut " + made + " oath runes.");
        }

        /// <summary>How far the saga has run: the position of the last boss
        /// beaten in <see cref="Bosses"/>, counting from one. Zero while no boss
        /// is beaten.</summary>
        internal static int Tier()
        {
            // Before the world's zone system exists there is no saga, and a zero here means no
            // offer.
            if (ZoneSystem.instance == null) return 0;
            // Searches from the last boss back, so the latest boss beaten sets the tier even when
            // an earlier key is missing.
            for (int i = Bosses.Length - 1; i >= 0; i--)
            {
                if (ZoneSystem.instance.GetGlobalKey(Bosses[i])) return i + 1;
            }
            return 0;
        }

        internal static string RuneName(string oath)
        {
            return Loc.T("megin_rune_" + oath);
        }

        private static int Day()
        {
            return EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
        }

        private static bool Earned(Player player, string oath)
        {
            // Empty entries are dropped, so an empty record or a stray ';' never counts as an
            // earned oath.
            foreach (string held in SagaRecord.Get(player, EarnedKey).Split(
                new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                if (held == oath) return true;
            }
            return false;
        }

        /// <summary>True for the days after one was taken on. Three, so a player
        /// is not stuck forever behind a hunt they cannot be bothered with.</summary>
        internal static bool Resting(Player player)
        {
            int next;
            // An unreadable or missing value leaves next at 0, which means the player is not
            // resting.
            int.TryParse(SagaRecord.Get(player, NextKey), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out next);
            int today = Day();
            // Taken on day 10 gives next = 13, so days 10 to 12 rest and day 13 may offer again. A
            // next lying more than RestDays ahead is ignored, so a day counter that drops back
            // cannot block a player for good.
            return today < next && next - today <= RestDays;
        }

        /// <summary>
        /// The Megin bounty the player would be offered today, or null for no
        /// offer. Recomputable: the day and the player's id fix the draw.
        /// </summary>
        internal static SagaBounties.Hunt Offer(Player player)
        {
            int tier = Tier();
            if (player == null || !On || tier == 0 || Resting(player)) return null;
            int day = Day();
            // In C#, & binds tighter than ^. The seed is therefore the masked id, xor day *
            // 15485863 with unchecked wrap, xor 0x4D47. The same player on the same day always
            // gets the same roll and the same hunt, so asking again never rerolls.
            System.Random rng = new System.Random(
                (int)player.GetPlayerID() & 0x7fffffff ^ day * 15485863 ^ 0x4D47);
            // About one day in three has an offer. The other days return null for the whole day.
            if (rng.Next(OneIn) != 0) return null;

            Build();
            List<SagaBounties.Hunt> reachable = new List<SagaBounties.Hunt>();
            List<SagaBounties.Hunt> missing = new List<SagaBounties.Hunt>();
            foreach (SagaBounties.Hunt hunt in Hunts)
            {
                // Only hunts of the current tier whose creature actually exists in the scene are
                // offered.
                if (!TierOf.TryGetValue(hunt.Id, out int t) || t != tier || !Spawnable(hunt)) continue;
                reachable.Add(hunt);
                if (!Earned(player, hunt.Rune)) missing.Add(hunt);
            }
            // A rune not yet earned is the offer while one is waiting; once all
            // of the tier's are held the whole tier pool comes back.
            List<SagaBounties.Hunt> pool = missing.Count > 0 ? missing : reachable;
            // This second draw comes from the same seeded sequence, so the hunt chosen is also
            // fixed for the day.
            return pool.Count > 0 ? pool[rng.Next(pool.Count)] : null;
        }

        private static bool Spawnable(SagaBounties.Hunt hunt)
        {
            GameObject prefab = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(hunt.Creature) : null;
            // Needs a prefab that carries a Character, so a name that matches only an object that
            // is not a creature is not offered.
            return prefab != null && prefab.GetComponent<Character>() != null;
        }

        /// <summary>
        /// Gives the player the hunt's oath rune and records it as earned, so
        /// the next offer draws a missing one first.
        /// </summary>
        internal static void Pay(Player player, SagaBounties.Hunt hunt)
        {
            if (player == null || hunt == null || string.IsNullOrEmpty(hunt.Rune)) return;
            Gifts.Give(player, RunePrefix + hunt.Rune, 1);
            // The earned list is appended only on a first earning. A repeat still gives the rune
            // but never adds a duplicate entry.
            if (!Earned(player, hunt.Rune))
            {
                string now = SagaRecord.Get(player, EarnedKey);
                SagaRecord.Set(player, EarnedKey,
                    now.Length > 0 ? now + ";" + hunt.Rune : hunt.Rune);
            }
            // A running count of Megin bounties paid, kept alongside the saga tallies.
            SagaRecord.Add("meginbounties", 1);
            player.Message(MessageHud.MessageType.TopLeft, Loc.T("haldor_megin_paid", RuneName(hunt.Rune)));
        }

        /// <summary>True for a trader that is Haldor and not for any other
        /// trader: the check keys on the prefab name.</summary>
        private static bool IsHaldor(Trader trader)
        {
            return trader != null && Utils.GetPrefabName(trader.gameObject) == HaldorPrefab;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Trader), nameof(Trader.GetHoverText))]
        private static void Hover(Trader __instance, ref string __result)
        {
            if (!On || !IsHaldor(__instance)) return;
            // The key names go through Localize so the hint shows the player's own bindings.
            __result += SagaRecord.Localize("\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] "
                + Loc.Token("haldor_megin_ask"));
        }

        /// <summary>
        /// Alt-use on Haldor asks about a Megin bounty. Each refusal names the
        /// reason a player can act on.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Trader), nameof(Trader.Interact))]
        private static bool Ask(Trader __instance, Humanoid character, bool hold, bool alt, ref bool __result)
        {
            // Plain use, held use, other players and other traders fall through to the game's own
            // Interact unchanged.
            if (!alt || hold || !On || character == null || character != Player.m_localPlayer
                || !IsHaldor(__instance)) return true;
            // Returning false skips the original Interact, so __result has to be set here to
            // report that the interaction was handled.
            __result = true;
            Player player = (Player)character;
            try
            {
                Talk(player);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Haldor lost his train of thought over a Megin bounty: " + e.Message);
            }
            return false;
        }

        private static void Talk(Player player)
        {
            // One bounty at a time: a hunt already under way blocks every Megin offer.
            if (SagaBounties.Current(player) != null)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("bounty_busy"));
                return;
            }
            if (Tier() == 0)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("haldor_megin_no_boss"));
                return;
            }
            SagaBounties.Hunt hunt = Offer(player);
            if (hunt == null)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("haldor_megin_none"));
                return;
            }

            // Two asks are needed to take a hunt. The first ask, or an ask after AskWindow seconds
            // or about a different hunt, only states the terms.
            if (_asked != hunt.Id || Time.time - _askedAt > AskWindow)
            {
                _asked = hunt.Id;
                _askedAt = Time.time;
                player.Message(MessageHud.MessageType.Center,
                    Loc.T("haldor_megin_offer", hunt.Name, SagaRecord.LandName(hunt.Biome),
                        RuneName(hunt.Rune)));
                return;
            }
            // Cleared before accepting, so a third ask starts over with the terms instead of
            // accepting twice.
            _asked = null;

            string outcome = SagaBounties.Accept(player, hunt, 'h');
            SagaBounties.Active book = SagaBounties.Current(player);
            // The rest begins only when Accept really made this hunt the current one. A refused
            // accept leaves the player free to ask again.
            if (book != null && book.Id == hunt.Id)
            {
                SagaRecord.Set(player, NextKey,
                    (Day() + RestDays).ToString(CultureInfo.InvariantCulture));
            }
            player.Message(MessageHud.MessageType.Center, outcome);
        }
    }
}
