// Tests of the companion's tick after the host's start for the parts it joins: a builder near a Hall Board takes the
// board's Furnace job and feeds the smelter from the board's chests up to the job's target, as the board's window shows,
// a gatherer with "Mend gear" on mends the worn helmet it wears, and a bow taken from the bag is made usable (no draw, no reload).
using System;
using System.Collections;
using System.Linq;
using Xunit;

using static CysaRa.Tests.HostRun;

namespace CysaRa.Tests
{
    [Collection(HostRun.InProcess)]
    public class HallJobTests
    {
        private static Type Mind => Type("CysaRa", "CysaRa.Content.CompanionBehaviour");

        private static object Scene => Field(Game("ZNetScene"), "instance");

        private static long Owner => (long)Invoke(LocalPlayer, "GetPlayerID");

        // A companion of the local player's with the given body and role, at a spot of its own, made from its world data
        // as the game loads one.
        private static object Spawn(string body, int role, object at)
        {
            object zdo = Invoke(Field(Game("ZDOMan"), "instance"), "CreateNewZDO", at, Hash(body));
            Invoke(zdo, "Set", "MP_OwnerId", Owner);
            Invoke(zdo, "Set", "MP_OwnerName", (string)Invoke(LocalPlayer, "GetPlayerName"));
            Invoke(zdo, "Set", "MP_CompanionLevel", 1);
            Invoke(zdo, "Set", "MP_CompanionRole", role);
            return Invoke(Scene, "CreateObject", zdo);
        }

        // A piece of the player's at a spot, as it stands once built.
        private static object Build(string prefab, object at)
        {
            object made = Invoke(Scene, "CreateObject", Invoke(Field(Game("ZDOMan"), "instance"), "CreateNewZDO", at, Hash(prefab)));
            Invoke(Component(made, Game("Piece")), "SetCreator", Owner, Activator.CreateInstance(Game("Splatform.PlatformUserID")));
            return made;
        }

        private static object Zdo(object thing) => Invoke(Component(thing, Game("ZNetView")), "GetZDO");

        private static object ItemDrop(string prefab) => Component(Invoke(Field(Game("ObjectDB"), "instance"), "GetItemPrefab", prefab), Game("ItemDrop"));

        private static void Destroy(params object[] things)
        {
            foreach (object thing in things.Where(thing => thing != null))
            {
                Invoke(Scene, "Destroy", thing);
            }
        }

        // A board of the player's with one Furnace job for 5 copper, a chest with the given copper ore and a smelter that makes
        // copper of it, all within a builder's reach at (-300, 0, 300), away from what other tests leave.
        private static object[] FurnaceJob(int ore)
        {
            Type boards = Type("CysaRa", "CysaRa.Content.HallBoard");
            object plan = Activator.CreateInstance(Type("CysaRa", "CysaRa.Content.HallPlan"), true);
            object job = Invoke(boards, "NewJob", plan, Enum.Parse(Type("CysaRa", "CysaRa.Content.HallKind"), "Furnace"));
            SetField(job, "Item", "Copper");
            SetField(job, "Target", 5);
            Invoke(Field(plan, "Jobs"), "Add", job);
            object board = Build("MP_HallBoard", Vector(-300f, 0f, 300f));
            Invoke(Zdo(board), "Set", "MP_HallJobs", (string)Invoke(boards, "Pack", plan));
            object chest = Build("piece_chest_wood", Vector(-299f, 0f, 301f));
            Invoke(Invoke(Component(chest, Game("Container")), "GetInventory"), "AddItem", "CopperOre", ore, 1, 0, 0L, "", false, false, false, false);
            object smelter = Build("smelter", Vector(-301f, 0f, 301f));
            object conversion = Activator.CreateInstance(Game("Smelter+ItemConversion"));
            SetField(conversion, "m_from", ItemDrop("CopperOre"));
            SetField(conversion, "m_to", ItemDrop("Copper"));
            Invoke(Field(Component(smelter, Game("Smelter")), "m_conversion"), "Add", conversion);
            return new[] { board, chest, smelter };
        }

        private static object Allowed => Field(Field(Type("CysaRa", "CysaRa.Content.HallBoard"), "Allowed"), "_entry");

        private static void Allow(object value) => Allowed.GetType().GetProperty("Value").SetValue(Allowed, value);

        private static int Ore(object chest) => (int)Invoke(Invoke(Component(chest, Game("Container")), "GetInventory"), "CountItems",
            Field(Field(Field(ItemDrop("CopperOre"), "m_itemData"), "m_shared"), "m_name"), -1, true);

        private static int Queued(object smelter) => (int)Invoke(Zdo(smelter), "GetInt", Field(Game("ZDOVars"), "s_queued"), 0);

        private static object Row(object board) => ((IEnumerable)Field(Field(Component(board, Type("CysaRa", "CysaRa.Content.HallBoardPost")), "Plan"), "Jobs")).Cast<object>().Single();

        [Fact]
        public void ABuilderNearABoardWithAFurnaceJobFeedsTheSmelterFromTheBoardsChests()
        {
            object was = Field(Allowed, "Value");
            object companion = null;
            object[] pieces = { };
            try
            {
                Allow(true);
                pieces = FurnaceJob(10);
                companion = Spawn("MP_CompanionBuilder", 2, Vector(-300f, 0f, 301f));
                object mind = Component(companion, Mind);

                // Its tick takes the errand and fetches the ore, puts it in, and reports it to the board.
                for (int tick = 0; tick < 3; tick++)
                {
                    Invoke(mind, "AfterAI");
                }
                Assert.Equal(5, Queued(pieces[2]));
                Assert.Equal(5, Ore(pieces[1]));
                Invoke(Type("UnityEngine", "UnityEngine.EngineStandIn"), "RunFrames", 1, 0.02f);
                Assert.Equal(5, Field(Row(pieces[0]), "Done"));
            }
            finally
            {
                Allow(was);
                Destroy(pieces.Append(companion).ToArray());
                // The builder looked for damaged pieces once its errand was done; the next builder looks anew.
                SetField(Type("CysaRa", "CysaRa.Content.CompanionBuild"), "_nextDamagedScan", 0f);
            }
        }

        // The board's window shows a job taken by the companions of its trade near the board: a gatherer does not feed a
        // smelter, a builder does.
        [Fact]
        public void TheBoardsRowShowsAJobUnderWayWhileABuilderWorksItAndDoneAtItsTarget()
        {
            Type panel = Type("CysaRa", "CysaRa.Content.AdminPanel");
            object was = Field(Allowed, "Value");
            object gatherer = null, builder = null;
            object[] pieces = { };
            try
            {
                Allow(true);
                pieces = FurnaceJob(10);
                gatherer = Spawn("MP_CompanionGatherer", 1, Vector(-300f, 0f, 299f));
                Invoke(panel, "OpenHall", Component(pieces[0], Type("CysaRa", "CysaRa.Content.HallBoardPost")));
                Func<string> row = () =>
                {
                    Invoke(panel, "FillHall", false);
                    object[] texts = (object[])Invoke(Field(Field(panel, "_hallList"), "gameObject"), "GetComponentsInChildren", Type("UnityEngine", "UnityEngine.UI.Text"), true);
                    return string.Join("|", texts.Select(text => (string)Field(text, "text")));
                };
                Assert.Contains("Nobody to do it", row());

                builder = Spawn("MP_CompanionBuilder", 2, Vector(-300f, 0f, 301f));
                object mind = Component(builder, Mind);
                Invoke(mind, "AfterAI");
                Assert.Contains("Under way", row());
                Assert.Contains("0/5", row());
                Invoke(mind, "AfterAI");
                Invoke(mind, "AfterAI");
                Assert.Contains("5/5", row());
                Assert.Contains("Done", row());
            }
            finally
            {
                Allow(was);
                Invoke(panel, "CloseHall");
                Destroy(pieces.Append(gatherer).Append(builder).ToArray());
                SetField(Type("CysaRa", "CysaRa.Content.CompanionBuild"), "_nextDamagedScan", 0f);
            }
        }

        // What a builder reported for a counted job is counted when it asks for its next errand, before the board writes it.
        [Fact]
        public void AFurnaceJobOfFiveFeedsFiveThoughTheChestHoldsMore()
        {
            object was = Field(Allowed, "Value");
            object companion = null;
            object[] pieces = { };
            try
            {
                Allow(true);
                pieces = FurnaceJob(12);
                companion = Spawn("MP_CompanionBuilder", 2, Vector(-300f, 0f, 301f));
                object mind = Component(companion, Mind);

                // It asks the board again each three seconds; a second errand of 5 would take the chest down to 2.
                for (int tick = 0; tick < 6; tick++)
                {
                    Invoke(mind, "AfterAI");
                    Invoke(Type("UnityEngine", "UnityEngine.EngineStandIn"), "RunFrames", 80, 0.05f);
                }
                Assert.Equal(5, Queued(pieces[2]));
                Assert.Equal(7, Ore(pieces[1]));
                Assert.Equal(5, Field(Row(pieces[0]), "Done"));
            }
            finally
            {
                Allow(was);
                Destroy(pieces.Append(companion).ToArray());
                SetField(Type("CysaRa", "CysaRa.Content.CompanionBuild"), "_nextDamagedScan", 0f);
            }
        }

        // Coal put into a smelter burning coal counts nothing toward the Furnace job; its ore does.
        [Fact]
        public void TheCoalAFurnaceJobPutsInCountsNothingTowardItsTarget()
        {
            object was = Field(Allowed, "Value");
            object companion = null;
            object[] pieces = { };
            try
            {
                Allow(true);
                pieces = FurnaceJob(12);
                object smelter = Component(pieces[2], Game("Smelter"));
                SetField(smelter, "m_fuelItem", ItemDrop("Coal"));
                // It bakes nothing while the test watches, so its queue shows all the ore put in.
                SetField(smelter, "m_secPerProduct", 100000f);
                Invoke(Invoke(Component(pieces[1], Game("Container")), "GetInventory"), "AddItem", "Coal", 30, 1, 0, 0L, "", false, false, false, false);
                companion = Spawn("MP_CompanionBuilder", 2, Vector(-300f, 0f, 301f));
                object mind = Component(companion, Mind);

                for (int tick = 0; tick < 8; tick++)
                {
                    Invoke(mind, "AfterAI");
                    Invoke(Type("UnityEngine", "UnityEngine.EngineStandIn"), "RunFrames", 80, 0.05f);
                }
                Assert.Equal(10f, (float)Invoke(smelter, "GetFuel"));
                Assert.Equal(5, Queued(pieces[2]));
                Assert.Equal(7, Ore(pieces[1]));
                Assert.Equal(5, Field(Row(pieces[0]), "Done"));
            }
            finally
            {
                Allow(was);
                Destroy(pieces.Append(companion).ToArray());
                SetField(Type("CysaRa", "CysaRa.Content.CompanionBuild"), "_nextDamagedScan", 0f);
            }
        }

        [Fact]
        public void AGathererWithMendGearOnMendsTheWornHelmetItWears()
        {
            object database = Field(Game("ObjectDB"), "instance");
            object shared = Field(Field(ItemDrop("HelmetLeather"), "m_itemData"), "m_shared");
            object[] was = { Field(shared, "m_useDurability"), Field(shared, "m_maxDurability") };
            object recipe = null, companion = null, bench = null;
            try
            {
                // A leather helmet that wears, mended at the workbench, and a workbench beside the gatherer. The stand-in's
                // ground lies under its sea, so they stand at the sea's surface, where the bench is not in deep water.
                float sea = (float)Field(Field(Game("ZoneSystem"), "instance"), "m_waterLevel");
                SetField(shared, "m_useDurability", true);
                SetField(shared, "m_maxDurability", 200f);
                bench = Build("piece_workbench", Vector(301f, sea, -300f));
                recipe = Activator.CreateInstance(Game("Recipe"));
                SetField(recipe, "m_item", ItemDrop("HelmetLeather"));
                SetField(recipe, "m_craftingStation", Component(bench, Game("CraftingStation")));
                SetField(recipe, "m_resources", Array.CreateInstance(Game("Piece+Requirement"), 0));
                Invoke(Field(database, "m_recipes"), "Add", recipe);
                companion = Spawn("MP_CompanionGatherer", 1, Vector(300f, sea, -300f));
                object mind = Component(companion, Mind);
                object inventory = Invoke(Component(companion, Game("Humanoid")), "GetInventory");
                object helmet = Invoke(inventory, "AddItem", "HelmetLeather", 1, 1, 0, 0L, "", false, false, false, false);
                SetField(helmet, "m_durability", 20f);

                // With "Mend gear" on in its loadout its tick finds the bench for the helmet and mends it there.
                Invoke(Type("CysaRa", "CysaRa.Content.CompanionArmoury"), "SetCare", Component(companion, Game("ZNetView")), 2, true);
                Invoke(mind, "AfterAI");
                Invoke(mind, "AfterAI");
                Assert.Equal(200f, Field(helmet, "m_durability"));
            }
            finally
            {
                SetField(shared, "m_useDurability", was[0]);
                SetField(shared, "m_maxDurability", was[1]);
                if (recipe != null)
                {
                    Invoke(Field(database, "m_recipes"), "Remove", recipe);
                }
                Destroy(companion, bench);
            }
        }

        [Fact]
        public void ABowTakenFromTheBagIsMadeUsableWithNoDrawToWaitOn()
        {
            object shared = Field(Field(ItemDrop("Bow"), "m_itemData"), "m_shared");
            object attack = Field(shared, "m_attack");
            object[] was = { Field(attack, "m_bowDraw"), Field(shared, "m_icons") };
            object companion = null;
            try
            {
                // The game's bow is drawn before it shoots, which the companion's AI cannot do.
                SetField(attack, "m_bowDraw", true);
                SetField(shared, "m_icons", Array.CreateInstance(Type("UnityEngine", "UnityEngine.Sprite"), 1));
                companion = Spawn("MP_Companion", 0, Vector(-300f, 0f, -300f));
                // The game's player body, which the companion's is cloned from, syncs its animations and carries its models;
                // the stand-in's body lacks both.
                SetField(Field(Component(companion, Mind), "Body"), "m_zanim", Invoke(companion, "AddComponent", Game("ZSyncAnimation")));
                SetField(Invoke(companion, "AddComponent", Game("VisEquipment")), "m_models", Array.CreateInstance(Game("VisEquipment+PlayerModel"), 1));
                object bag = Invoke(Component(companion, Game("Container")), "GetInventory");
                Invoke(bag, "AddItem", "Bow", 1, 1, 0, 0L, "", false, false, false, false);

                // Its tick takes the bow from its bag into its hands, and the bow it holds shoots without a draw.
                Invoke(Component(companion, Mind), "AfterAI");
                object held = ((IEnumerable)Invoke(Invoke(Component(companion, Game("Humanoid")), "GetInventory"), "GetAllItems")).Cast<object>()
                    .Single(item => Equals(Field(Field(item, "m_shared"), "m_name"), Field(shared, "m_name")));
                Assert.False((bool)Field(Field(Field(held, "m_shared"), "m_attack"), "m_bowDraw"), "the bow it holds still waits on a draw");
                Assert.True((bool)Field(attack, "m_bowDraw"), "the game's own bow lost its draw");
            }
            finally
            {
                SetField(attack, "m_bowDraw", was[0]);
                SetField(shared, "m_icons", was[1]);
                Destroy(companion);
            }
        }
    }
}
