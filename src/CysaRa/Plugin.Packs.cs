// The plug-in's own binding of settings declared in other classes that no other Bind method binds.
using BepInEx;

namespace CysaRa
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Binds the loot rarity switches. The keys are the ones the loot pilots and Step aside
        /// name ("6 - World/Loot rarity"). Readers clamp the curse chance to 0 to 100.
        /// </summary>
        private void BindPackLootRarity()
        {
            // Defaults to false, so a world where nothing is set keeps the game's own loot. Every
            // other switch in this method matters only once this one is on, as their texts say.
            CysaRa.Content.LootRarity.Enabled = Bind(SecWorld, "Loot rarity", false,
                "Gear can come with a rarity tier that adds marks and strength to it: from CysaRa's own bosses, sieges and bounties while Loot rarity rewards is on, from Haldor gambles, loot sets and the enchanting table, and dropped by creatures only with Loot rarity adds gear to creature drops on and Loot rarity chance above 0; gear found in the world's chests stays plain. Off is the game's own loot. This is a server setting.");
            // Kinds act differently on the two sorts of gear. Weapons gain damage of their
            // element, while armour gains only a ward that colours its glow. Turning this on
            // therefore changes weapon damage but no armour numbers.
            CysaRa.Content.LootRarity.KindsEnabled = Bind(SecWorld, "Loot rarity kinds", false,
                "Rarity weapons also roll a kind of element, which adds damage of that element, and rarity armour a ward, an element mark that only colours its glow. Needs Loot rarity. This is a server setting.");
            // This is the only switch in this method that defaults to true. Once Loot rarity is
            // turned on, CysaRa's own bosses, sieges and bounties pay rarity gear with no further
            // setting.
            CysaRa.Content.LootRarity.Rewards = Bind(SecWorld, "Loot rarity rewards", true,
                "CysaRa's own bosses, sieges and bounties give rarity gear as a reward. Needs Loot rarity. This is a server setting.");
            // Changes only how bounties word the reward, not the item itself. It waits on four
            // other switches, named in its text, before it shows.
            CysaRa.Content.LootRarity.PlainNames = Bind(SecWorld, "Loot rarity plain names", false,
                "Bounties name the rarity gear they pay without its tier: the reward line says gear instead of Magic or better gear, and the message names the piece by its plain item name. The piece keeps its tier. Needs Loot rarity, Loot rarity rewards, Bounties and Saga Book. This is a server setting.");
            // An int chance in a hundred: at 15, about 15 of every 100 rarity pieces found or
            // drawn come cursed. The default 0 leaves curses off even with Loot rarity on.
            CysaRa.Content.LootRarity.CurseChance = Range(SecWorld, "Loot rarity curse chance", 0, 0, 100,
                "The chance in a hundred that a rarity piece comes cursed, when found or when its marks are drawn at the enchanting table, a plain piece's first ones too. 0 curses nothing. Needs Loot rarity. This is a server setting.");
            // The only float in this method, kept float by the f suffixes on the default and both
            // bounds. At 0.5 a mark's strength is halved and at 2 it is doubled. All-or-nothing
            // marks such as wards ignore the factor.
            CysaRa.Content.LootRarity.Strength = Range(SecWorld, "Loot rarity strength", 1f, 0f, 5f,
                "How strong the marks and kinds on rarity gear and the bites of loot set powers are, as a multiplier: 1 is as made, 0 takes their strength away, though all-or-nothing marks such as wards and comfort stay whole. Needs Loot rarity or Loot sets. This is a server setting.");
            // Worked through the rule its text gives: at 50, an unstarred creature drops rarity
            // gear 2 times in a hundred, a one-star 4 and a two-star 8. A boss always drops one.
            // At 0 nothing drops, bosses included.
            CysaRa.Content.LootRarity.Chance = Range(SecWorld, "Loot rarity chance", 0, 0, 100,
                "How often an untamed creature that drops no gear of its own drops a piece of rarity gear, from the land Loot rarity adds gear to creature drops says: a twenty-fifth of this is its chance in a hundred, doubled for each star, and a boss always does. 0 drops none. Needs Loot rarity and Loot rarity adds gear to creature drops. This is a server setting.");
            // The land is picked by boss progress. A Swamp creature drops Swamp gear once the
            // Black Forest boss has fallen. With only Eikthyr down it drops Black Forest gear, the
            // last land below whose previous boss has fallen.
            CysaRa.Content.LootRarity.CreatureGear = Bind(SecWorld, "Loot rarity adds gear to creature drops", false,
                "Untamed creatures that drop no gear of their own can drop a piece of rarity gear from their land once the boss of the land before it has fallen, else from the last land below it for which that holds (the Deep North counts as the Ashlands), at a twenty-fifth of Loot rarity chance doubled for each star, and always for a boss if that chance is above 0. Needs Loot rarity. This is a server setting.");
        }

        /// <summary>Binds the enchanting table; the key is the one Step aside and the pilots name.</summary>
        private void BindPackEnchanting()
        {
            // Defaults off. The table works rarity marks into gear, which is why its text asks for
            // Loot rarity as well.
            CysaRa.Content.Enchanting.Enabled = Bind(SecWorld, "Enchanting", false,
                "Adds the enchanting table, which works marks into gear. Off is the game's own way. Needs Loot rarity. This is a server setting.");
            // At 10, about one in ten deaths of untamed creatures drops a runestone. At the
            // default 0 none drop.
            CysaRa.Content.Enchanting.StoneChance = Range(SecWorld, "Enchanting stone chance", 0, 0, 100,
                "The chance in a hundred that a creature that is not tamed drops a runestone when it dies. 0 drops none. Needs Enchanting. This is a server setting.");
        }

        /// <summary>
        /// Binds the village. "Village" and "Village trader buys from players" are the keys the
        /// village pilots name; readers clamp rarity to 0 to 200, villagers to 0 to 8, restock to
        /// 5 to 720 minutes and the purse to 0 to 100000 coins.
        /// </summary>
        private void BindPackVillage()
        {
            // Off stops only new villages. Villages already standing stay but their trader stops
            // trading, so this switch does not remove them.
            CysaRa.Content.Village.Enabled = Bind(SecWorld, "Village", false,
                "New ground can hold a village with a trader and villagers of the Hearthguard. Off: no new villages are placed, as in the game; villages already standing stay, but their trader does not trade. This is a server setting.");
            // The default is the first entry of BiomeChoices, read when this line runs, so that
            // array must hold at least one entry or the indexing throws. The same array is passed
            // as the allowed choices.
            CysaRa.Content.Village.Biome = Choice(SecWorld, "Village biome", CysaRa.Content.Village.BiomeChoices[0], CysaRa.Content.Village.BiomeChoices,
                "The lands new plain villages are placed in while Village sizes is off; sized villages, those of Villages in every biome and the one of Village near the start keep lands of their own. Needs Village. This is a server setting.");
            // A count of tries, not a chance. The default 40 sits inside 0 to 200.
            CysaRa.Content.Village.Rarity = Range(SecWorld, "Village rarity", 40, 0, 200,
                "How many villages the world tries to place in new ground. Needs Village. This is a server setting.");
            // With the default 4, a hamlet has 3 villagers, a plain village 4, a town 6 and a
            // stronghold 7.
            CysaRa.Content.Village.Villagers = Range(SecWorld, "Villagers", 4, 0, 8,
                "How many villagers live in each village, up to 8; a hamlet has one fewer, a town two more and a stronghold three more. Needs Village. This is a server setting.");
            // Buying from players spends the village purse, so this switch works together with
            // Village trader purse and Village restock minutes below.
            CysaRa.Content.Village.TraderBuys = Bind(SecWorld, "Village trader buys from players", false,
                "The village trader also buys things from players, paying from the village purse. Needs Village. This is a server setting.");
            // At the default 60, wares and purse top up once an hour. Each restock fills them only
            // part way, so an emptied trader needs more than one restock to fill again.
            CysaRa.Content.Village.RestockMinutes = Range(SecWorld, "Village restock minutes", 60, 5, 720,
                "How many minutes pass between two restocks of the village trader's wares and purse; each restock tops them up part way. Needs Village. This is a server setting.");
            // Worked from its text: with 1000, an empty purse holds 500 after one restock and 1000
            // after the next. Coins players spend there can lift it past 1000 until the following
            // restock.
            CysaRa.Content.Village.Purse = Range(SecWorld, "Village trader purse", 1000, 0, 100000,
                "How many coins the village trader's purse is filled up to at each restock, half of that at a time. It pays for what the trader buys from players and for errands; what players spend there is added to it, past this, until the next restock. Needs Village. This is a server setting.");
            // Needs three other switches, because standing moves only with NPC factions and
            // Faction fame. The shut-out threshold of -50 is inclusive.
            CysaRa.Content.Village.StandingPrices = Bind(SecWorld, "Village prices follow standing", false,
                "Village buying and selling prices follow your standing with the Hearthguard, and trade, the village board's bounties and errands shut to those whose standing is -50 or lower. Needs Village, NPC factions and Faction fame, as standing moves only with them. This is a server setting.");
            // Applies to a new world, or to an older one only while New places in old worlds is
            // on.
            CysaRa.Content.Village.NearTheStart = Bind(SecWorld, "Village near the start", false,
                "Places a village near the start of a new world, or of an older one with New places in old worlds on. Needs Village. This is a server setting.");
            // Stored on VillageLife rather than Village, yet bound here with the village switches
            // under the same section.
            CysaRa.Content.VillageLife.Growth = Bind(SecWorld, "Village growth", false,
                "Villages grow with each day they are left in peace, and a little more with the trade and help they get; a lost raid or war sets them back. Ashen villages do not grow. Needs Village. This is a server setting.");
        }

        /// <summary>Binds the parties; readers clamp the size to 2 to 10 and take 5 when unbound.</summary>
        private void BindPackParties()
        {
            // Parties keep their own switches. The Groups switches that cover both parties and
            // guilds are bound in BindPackGuilds.
            CysaRa.Content.Parties.Enabled = Bind(SecWorld, "Parties", false,
                "Players can form parties. This is a server setting.");
            // The default 5 is the same number readers take when the entry is unbound, so a fresh
            // config and an unbound read agree.
            CysaRa.Content.Parties.SizeLimit = Range(SecWorld, "Party size limit", 5, 2, 10,
                "The most players in one party. Needs Parties. This is a server setting.");
            CysaRa.Content.Parties.ShareWards = Bind(SecWorld, "Parties share wards", false,
                "Party members are let in at each other's wards. Needs Parties. This is a server setting.");
            // A duel overrides this: two party members in a duel can still hurt each other.
            CysaRa.Content.Parties.NoFriendlyFire = Bind(SecWorld, "Parties no friendly fire", false,
                "Party members cannot hurt each other, unless the two are in a duel. Needs Parties. This is a server setting.");
            // While this is on, a party member cannot hide from the map. Map shows only group
            // members narrows who sees them to party and guild.
            CysaRa.Content.Parties.ForceMapVisibility = Bind(SecWorld, "Parties show on the map", false,
                "While a player is in a party, their place on the map is shown to everyone (only to their party and guild with Map shows only group members on) and cannot be hidden. Needs Parties. This is a server setting.");
        }

        /// <summary>
        /// Binds the guilds and the switches parties and guilds share; readers clamp the guild
        /// size to 2 to 200 and take 40 when unbound. The section is the one Step aside names
        /// ("6 - World/Guilds").
        /// </summary>
        private void BindPackGuilds()
        {
            CysaRa.Content.Guilds.Enabled = Bind(SecWorld, "Guilds", false,
                "Players can found guilds and join them. This is a server setting.");
            // The default 40 matches what readers take when unbound. The ceiling of 200 is twenty
            // times the party ceiling of 10.
            CysaRa.Content.Guilds.SizeLimit = Range(SecWorld, "Guild size limit", 40, 2, 200,
                "The most players in one guild. Needs Guilds. This is a server setting.");
            CysaRa.Content.Guilds.ShareWards = Bind(SecWorld, "Guilds share wards", false,
                "Guild members are let in at each other's wards. Needs Guilds. This is a server setting.");
            CysaRa.Content.Guilds.NoFriendlyFire = Bind(SecWorld, "Guilds no friendly fire", false,
                "Guild members cannot hurt each other, unless the two are in a duel. Needs Guilds. This is a server setting.");
            // When on, this overrides both Parties share wards and Guilds share wards. When off,
            // each group's own switch decides.
            CysaRa.Content.Groups.ShareWards = Bind(SecWorld, "Groups share wards", false,
                "Members of the same party or guild are let in at each other's wards, whatever each group's own switch says. Needs Parties or Guilds. This is a server setting.");
            // Overrides each group's own no-friendly-fire switch in the same way, with duels still
            // excepted.
            CysaRa.Content.Groups.NoFriendlyFire = Bind(SecWorld, "Groups no friendly fire", false,
                "Members of the same party or guild cannot hurt each other, whatever each group's own switch says, unless the two are in a duel. Needs Parties or Guilds. This is a server setting.");
        }

        /// <summary>Binds the feature switches the admin panel and the ring altar read.</summary>
        private void BindPackFeatures()
        {
            // The section is the literal text "0 - Features" rather than a Sec field. It must
            // match that text exactly to share the section with the other feature switches.
            CysaRa.Content.LanternAltar.WaitsForEikthyr = Bind("0 - Features", "Ring altar waits for Eikthyr", false,
                "The ring altar sleeps until Eikthyr has fallen. Needs Lantern Ring. This is a server setting.");
            // Only the switch is bound here; the starting values themselves are set in the admin
            // panel.
            CysaRa.Content.AdminPanel.StartValuesSetting = Bind("0 - Features", "Starting values for new players", false,
                "New players start with the starting values set in the admin panel. This is a server setting.");
        }
    }
}
