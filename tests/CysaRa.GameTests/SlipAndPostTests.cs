// Slips mended and Discord's event posts, in the one start of the host in this process: the posts a join, a leave, a boss
// kill and a death queue, armour wear, a craft queue, a first catch's trophy, a tree node's crit chance and a spell burst.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Xunit;

using static CysaRa.Tests.HostRun;

namespace CysaRa.Tests
{
    [Collection(HostRun.InProcess)]
    public class SlipAndPostTests
    {
        /// <summary>
        /// Needed for SpellOn and Blast, which are reached as non-public statics.
        /// </summary>
        private const BindingFlags AnyMember = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        /// <summary>
        /// Takes the full type name, unlike the prefix helpers in the other test classes.
        /// </summary>
        private static Type Ours(string name) => Type("CysaRa", name);

        // Sets a setting of the started game (a synced one through its entry) and gives back what it held.
        private static object Set(Type owner, string field, object value)
        {
            object setting = Field(owner, field);
            // A setting whose type name starts with Synced wraps its entry in an Entry field; any
            // other setting is its own entry. Both kinds are written through BoxedValue.
            object entry = setting.GetType().Name.StartsWith("Synced", StringComparison.Ordinal) ? Field(setting, "Entry") : setting;
            PropertyInfo boxed = entry.GetType().GetProperty("BoxedValue");
            object was = boxed.GetValue(entry);
            boxed.SetValue(entry, value);
            // Callers keep this previous value and restore it with another Set, for example
            // Set(plugin, "DiscordJoins", was[1]).
            return was;
        }

        /// <summary>
        /// Puts the prefab's item into the local player's inventory without equipping it. Every
        /// caller removes it again in finally.
        /// </summary>
        private static object Item(string prefab) => Invoke(LocalPlayer, "PickupPrefab",
            Invoke(Field(Game("ObjectDB"), "instance"), "GetItemPrefab", prefab), 0, false);

        private static void Frames(int count, float step) => Invoke(Type("UnityEngine", "UnityEngine.EngineStandIn"), "RunFrames", count, step);

        // With Discord joins, bosses and deaths on and Server leaderboard off, a join, a boss kill, a death and a leave are
        // each queued for the webhook. The game's stand-in sends nothing, so the posts are read where they wait.
        [Fact]
        public void AJoinABossKillADeathAndALeaveArePostedToDiscord()
        {
            Type plugin = Ours("CysaRa.Plugin");
            Type board = Ours("CysaRa.Content.Leaderboard");
            // The feed's queue of JSON bodies. Posts wait here unsent, so the test reads them
            // here.
            var posts = (LinkedList<string>)Field(Ours("CysaRa.Content.DiscordFeed"), "Pending");
            object[] was =
            {
                Set(plugin, "DiscordWebhookUrl", "https://discord.com/api/webhooks/0/slip"), Set(plugin, "DiscordJoins", true),
                Set(plugin, "DiscordBosses", true), Set(plugin, "DiscordDeaths", true), Set(plugin, "ServerLeaderboard", false)
            };
            object net = Field(Game("ZNet"), "instance");
            // A peer with no socket, registered with ZNet so that the peer-info RPC and Disconnect
            // act on it.
            object peer = Activator.CreateInstance(Game("ZNetPeer"), null, false);
            object none = Field(Game("ZDOID"), "None");
            string me = (string)Invoke(LocalPlayer, "GetPlayerName");
            try
            {
                Invoke(net, "AddPeer", peer);
                object info = Activator.CreateInstance(Game("ZPackage"));
                Invoke(info, "Write", 4242L);
                Invoke(info, "Write", "Slipa");
                Invoke(info, "Write", Vector(0f, 0f, 0f));
                Invoke(info, "Write", none);
                // The package is written in the order RPC_PeerInfo reads it (id, name, position,
                // ZDOID), then rewound to 0 so reading starts from the first value.
                Invoke(info, "SetPos", 0);
                Invoke(net, "RPC_PeerInfo", Field(peer, "m_rpc"), info);
                // The kill and the death go through Leaderboard.Report with ZDOID.None on the
                // other side. They are still expected as posts with Server leaderboard off.
                Invoke(board, "Report", "kill", none, Invoke(LocalPlayer, "GetZDOID"), "Eikthyr", true);
                Invoke(board, "Report", "death", Invoke(LocalPlayer, "GetZDOID"), none, "", false);
                Invoke(net, "Disconnect", peer);
                string said = string.Join("\n", posts);
                Assert.Contains("\"content\":\"Slipa joined.\"", said);
                // Only the boss post's opening is checked, up to "beat ".
                Assert.Contains("\"content\":\"" + me + " beat ", said);
                Assert.Contains("\"content\":\"" + me + " died.\"", said);
                Assert.Contains("\"content\":\"Slipa left.\"", said);
            }
            finally
            {
                // The queue is cleared so later tests see no leftover posts; then each setting
                // gets its old value back.
                posts.Clear();
                Set(plugin, "DiscordWebhookUrl", was[0]);
                Set(plugin, "DiscordJoins", was[1]);
                Set(plugin, "DiscordBosses", was[2]);
                Set(plugin, "DiscordDeaths", was[3]);
                Set(plugin, "ServerLeaderboard", was[4]);
            }
        }

        // A 10-damage hit wears a worn chest 20 at armour x2, nothing at 0, and the plain 10 when the left-out list names it.
        [Fact]
        public void ArmourWearFollowsItsMultiplierSavedForTheArmourLeftOut()
        {
            Type plugin = Ours("CysaRa.Plugin");
            Type leftOut = Ours("CysaRa.Content.DurabilityLeftOut");
            object chest = Item("ArmorLeatherChest");
            object wasMultiplier = Field(Field(Field(plugin, "ArmourDurabilityLossMultiplier"), "Entry"), "BoxedValue");
            object wasNames = Field(Field(Field(leftOut, "Names"), "Entry"), "BoxedValue");
            // Resets the chest to 100 durability and applies a 10-blunt hit. The wear returned is
            // 10 × 2 = 20 at x2 and 0 at x0. Once the chest is on the left-out list the multiplier
            // is skipped, leaving the plain 10.
            float Lost(float multiplier, string names)
            {
                Set(plugin, "ArmourDurabilityLossMultiplier", multiplier);
                Set(leftOut, "Names", names);
                SetField(chest, "m_durability", 100f);
                object hit = Activator.CreateInstance(Game("HitData"));
                object damage = Field(hit, "m_damage");
                SetField(damage, "m_blunt", 10f);
                // The damage is written back after its change, so the change holds whether
                // m_damage is a value or a reference.
                SetField(hit, "m_damage", damage);
                Invoke(LocalPlayer, "DamageArmorDurability", hit);
                return 100f - (float)Field(chest, "m_durability");
            }
            try
            {
                // The chest is equipped before any hit, since DamageArmorDurability wears what is
                // worn.
                Invoke(LocalPlayer, "EquipItem", chest, true);
                Assert.Equal(20f, Lost(2f, ""), 3);
                Assert.Equal(0f, Lost(0f, ""), 3);
                Assert.Equal(10f, Lost(2f, "ArmorLeatherChest"), 3);
            }
            finally
            {
                Set(plugin, "ArmourDurabilityLossMultiplier", wasMultiplier);
                Set(leftOut, "Names", wasNames);
                Invoke(LocalPlayer, "UnequipItem", chest, true);
                Invoke(Invoke(LocalPlayer, "GetInventory"), "RemoveItem", chest);
            }
        }

        // A queue of 3 crafts 3 and says so.
        [Fact]
        public void AQueueOfThreeCraftsThree()
        {
            Type plugin = Ours("CysaRa.Plugin");
            object gui = Field(Game("InventoryGui"), "m_instance");
            object player = LocalPlayer;
            object inventory = Invoke(player, "GetInventory");
            var recipes = (System.Collections.IEnumerable)Field(Field(Game("ObjectDB"), "instance"), "m_recipes");
            // The first recipe that makes one item per craft, so three crafts raise the count by
            // exactly 3.
            object recipe = recipes.Cast<object>().First(one => Field(one, "m_item") != null && (int)Field(one, "m_amount") == 1);
            string name = (string)Field(Field(Field(Field(recipe, "m_item"), "m_itemData"), "m_shared"), "m_name");
            int before = (int)Invoke(inventory, "CountItems", name, -1, true);
            object was = Set(plugin, "CraftingQueueAmount", 3);
            var messages = (List<string>)Field(player, "m_messages");
            try
            {
                SetField(player, "m_noPlacementCost", true);
                // Opens the inventory GUI with no container, then selects the recipe through a
                // hand-built pair.
                Game("InventoryGui").GetMethod("Show").Invoke(gui, new object[] { null, 1 });
                SetField(gui, "m_selectedRecipe", Activator.CreateInstance(Game("InventoryGui+RecipeDataPair"), recipe, null, null, true, 1));
                Invoke(gui, "OnCraftPressed");
                // 40 frames of 0.5 give 20 in all for the queue to finish its three crafts.
                Frames(40, 0.5f);
                Assert.Equal(before + 3, (int)Invoke(inventory, "CountItems", name, -1, true));
                Assert.Contains("The craft queue finished 3 crafts.", messages);
            }
            finally
            {
                Invoke(gui, "Hide");
                // Removes only the difference from before, so items the player already had stay.
                Invoke(inventory, "RemoveItem", name, (int)Invoke(inventory, "CountItems", name, -1, true) - before, -1, true);
                SetField(player, "m_noPlacementCost", false);
                Set(plugin, "CraftingQueueAmount", was);
            }
        }

        // A first catch of a common fish gets the trophy, headed as a new kind.
        [Fact]
        public void AFirstCatchOfACommonFishGetsTheTrophy()
        {
            // The true argument lets Activator use the types' non-public constructors.
            object kind = Activator.CreateInstance(Ours("CysaRa.Content.FishKind"), true);
            SetField(kind, "Prefab", "SlipFish");
            SetField(kind, "Key", "slip");
            object made = Activator.CreateInstance(Ours("CysaRa.Content.FishCatch"), true);
            SetField(made, "Kind", kind);
            SetField(made, "Kg", 1f);
            var data = (IDictionary<string, string>)Field(LocalPlayer, "m_customData");
            // The fish log is saved because Celebrate records the catch. It is restored (empty if
            // there was none) so the next run is a first catch again.
            data.TryGetValue("MP_fish_log", out string log);
            try
            {
                Invoke(Ours("CysaRa.Content.FishingFight"), "Celebrate", LocalPlayer, made, false, false, false);
            }
            finally
            {
                data["MP_fish_log"] = log ?? "";
            }
            object trophy = Field(Ours("CysaRa.Content.FishingHud"), "_trophy");
            Assert.NotNull(trophy);
            // The trophy's heading is the Text on its child named Label.
            object heading = Invoke(Field(trophy, "transform"), "Find", "Label");
            Assert.Equal("A new kind!", Field(Component(Field(heading, "gameObject"), Type("UnityEngine", "UnityEngine.UI.Text")), "text"));
        }

        // A great tree node of 1% critical hit chance adds 0.01 to the crit roll.
        [Fact]
        public void AOnePercentNodeAddsAHundredthToTheCritRoll()
        {
            Type tree = Ours("CysaRa.Content.GreatTree");
            object[] was = { Set(Ours("CysaRa.Content.UpgradeTree"), "Enabled", true), Set(tree, "Enabled", true) };
            var owned = (HashSet<string>)Field(tree, "Owned");
            object stateAt = Field(tree, "_stateAt");
            try
            {
                SetField(tree, "_stateAt", 1f);
                // Owning the node is not enough alone: Recalculate folds owned nodes into the
                // totals that LootMarks reads under the "crc" code.
                owned.Add("melee_sword_1");
                Invoke(tree, "Recalculate");
                Assert.Equal(0.01f, (float)Invoke(Ours("CysaRa.Content.LootMarks"), "Total", LocalPlayer, "crc"), 4);
            }
            finally
            {
                // Removed and recalculated again so the 0.01 doesn't stay on the player for later
                // tests.
                owned.Remove("melee_sword_1");
                Invoke(tree, "Recalculate");
                SetField(tree, "_stateAt", stateAt);
                Set(Ours("CysaRa.Content.UpgradeTree"), "Enabled", was[0]);
                Set(tree, "Enabled", was[1]);
            }
        }

        // A spell given to a marked piece bursts, at a share of 0.5, for half the strength its marks give.
        [Fact]
        public void ASpellBurstAtHalfIsHalfItsMarksStrength()
        {
            Type rarity = Ours("CysaRa.Content.LootRarity");
            object was = Set(rarity, "Enabled", true);
            object sword = Item("SwordBronze");
            try
            {
                Assert.True((bool)Invoke(rarity, "Give", sword, 3), "the sword took no tier");
                Assert.True((bool)Invoke(rarity, "GiveSpell", sword, 0), "the sword took no spell");
                int strength = 0;
                // Adds up the amount of every mark on the sword, giving the strength the burst is
                // measured against.
                Invoke(rarity, "EachExtra", sword, (Action<string, int>)((code, amount) => strength += amount));
                object[] read = { sword, 0, 0f };
                // SpellOn's out arguments are written back into read by reflection, so read[2]
                // holds the share afterwards. At 0.5 the burst's total damage is 0.5 × strength.
                rarity.GetMethod("SpellOn", AnyMember).Invoke(null, read);
                object hit = Ours("CysaRa.Content.SpellMarks").GetMethod("Blast", AnyMember).Invoke(null, new[] { LocalPlayer, 0, read[2], null });
                Assert.Equal(0.5f * strength, (float)Invoke(hit, "GetTotalDamage"), 3);
            }
            finally
            {
                // The setting is restored and the sword removed even when a Give or an assertion
                // failed.
                Set(rarity, "Enabled", was);
                Invoke(Invoke(LocalPlayer, "GetInventory"), "RemoveItem", sword);
            }
        }
    }
}
