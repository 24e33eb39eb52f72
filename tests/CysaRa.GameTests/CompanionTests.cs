// Tests of the companions after the host's start: the horns and bodies are registered and the warrior's horn calls one
// with its mind (none on the bodies built for others); the horn asks for barracks, calls followers over and dismisses
// the nearest; a companion takes a job, its view's calls, its owner's settings and orders, brings its level, gear and
// death into its owner's record, gets its gear back, shows its bag, minds doors, shoves no player and backs off at its
// retreat share; the carter's cart, the builder's repair, the feeder, the healer's range, the guard's radius and leash
// (no foe taken past it), the gatherer's chests and combat strength share, and a squad sent home; its arrows topped up from a
// chest when it cares to, its meal healing it and its bonus gone when the meal ends, and its own weapon known as its own.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Xunit;

using static CysaRa.Tests.HostRun;

namespace CysaRa.Tests
{
    /// <summary>
    /// Shares the HostRun.InProcess collection, so xUnit runs none of these alongside the other
    /// tests of that collection, which use the same local player, scene and settings.
    /// </summary>
    [Collection(HostRun.InProcess)]
    public class CompanionTests
    {
        /// <summary>
        /// Config text in two sections: it turns on companions, companion jobs, levels, keeping
        /// levels, keeping gear and gatherer carts, and sets the companion health multiplier to 2.
        /// The horn test's check that the recorded cap is the body's base health times 2 matches
        /// that multiplier.
        /// </summary>
        internal const string Settings = "[0 - Features]\nCompanions = true\nCompanion jobs = true\n"
            + "[7 - Companions]\nCompanion levels = true\nCompanion keep levels = true\nCompanion keep gear = true\n"
            + "Gatherer carts = true\nCompanion health multiplier = 2\n";

        // One companion prefab built as VikingBody builds the companion's body and added to the game as Jotunn adds prefabs.
        private static readonly Lazy<object> Prefab = new Lazy<object>(BuildPrefab);

        /// <summary>
        /// The companion's behaviour component type, looked up by name in the CysaRa assembly on
        /// each read.
        /// </summary>
        private static Type Mind => Type("CysaRa", "CysaRa.Content.CompanionBehaviour");

        /// <summary>
        /// Builds the body named MP_TestCompanion and gives it a bag and a Tameable. It then
        /// registers the body through Jotunn's PrefabManager.AddPrefab so its hash resolves in the
        /// scene. The Lazy runs this once, so every test shares one prefab, and any change to it,
        /// as in the weapon test, must be put back.
        /// </summary>
        private static object BuildPrefab()
        {
            object body = Invoke(Type("CysaRa", "CysaRa.Content.VikingBody"), "Build", "MP_TestCompanion");
            Assert.NotNull(body);
            Invoke(Type("CysaRa", "CysaRa.Content.CompanionGear"), "AddBag", body);
            Invoke(body, "AddComponent", Game("Tameable"));
            object prefabs = Field(Type("Jotunn", "Jotunn.Managers.PrefabManager"), "Instance");
            Invoke(prefabs, "AddPrefab", body);
            return body;
        }

        // A companion of the local player's at the given level (of the test's body, or of a body the game calls), made from
        // its world data as the game loads one.
        private static object Spawn(int level, string body = null)
        {
            // When no body is named, reading Prefab.Value builds and registers the test prefab
            // before its hash is used. When a body is named, prefab stays null and the check below
            // only rules out a null result.
            object prefab = body == null ? Prefab.Value : null;
            object zdos = Field(Game("ZDOMan"), "instance");
            // Every spawn lands at (3, 0, 3) unless its test moves it afterwards.
            object zdo = Invoke(zdos, "CreateNewZDO", Vector(3f, 0f, 3f), Hash(body ?? "MP_TestCompanion"));
            Invoke(zdo, "Set", "MP_OwnerId", (long)Invoke(LocalPlayer, "GetPlayerID"));
            Invoke(zdo, "Set", "MP_OwnerName", (string)Invoke(LocalPlayer, "GetPlayerName"));
            // The level, like the owner fields, is in the ZDO before CreateObject, so the
            // companion wakes at that level.
            Invoke(zdo, "Set", "MP_CompanionLevel", level);
            object made = Invoke(Field(Game("ZNetScene"), "instance"), "CreateObject", zdo);
            // made != prefab rules out CreateObject handing back the registered prefab object
            // itself.
            Assert.True(made != null && made != prefab, "no companion was made from its world data");
            return made;
        }

        private static object View(object companion) => Component(companion, Game("ZNetView"));

        private static object Zdo(object companion) => Invoke(View(companion), "GetZDO");

        [Fact]
        public void TheHornsAndEveryBodyAreRegisteredAndTheWarriorsHornCallsACompanionWithItsMind()
        {
            object database = Field(Game("ObjectDB"), "instance");
            object scene = Field(Game("ZNetScene"), "instance");
            // All five horn items must be registered in ObjectDB.
            foreach (string horn in new[] { "MP_CompanionHorn", "MP_GathererHorn", "MP_BuilderHorn", "MP_GardenerHorn", "MP_HealerHorn" })
            {
                Assert.True(Invoke(database, "GetItemPrefab", horn) != null, horn + " is not in ObjectDB");
            }
            // Every body name listed in CompanionDismiss.Prefabs must be in ZNetScene and carry
            // the companion's behaviour component.
            foreach (string body in (string[])Field(Type("CysaRa", "CysaRa.Content.CompanionDismiss"), "Prefabs"))
            {
                object prefab = Invoke(scene, "GetPrefab", body);
                Assert.True(prefab != null, body + " is not in ZNetScene");
                Assert.True(Component(prefab, Mind) != null, body + " carries no companion's mind");
            }

            // The warrior's horn in the player's bag, used as the player uses an item. The stand-in's ground lies under
            // its sea, so the player calls from the sea's surface, where a companion is put.
            object inventory = Invoke(LocalPlayer, "GetInventory");
            // AddItem returns the horn item that UseItem is given below.
            object item = Invoke(inventory, "AddItem", "MP_CompanionHorn", 1, 1, 0, 0L, "", false, false, false, false);
            object transform = Field(LocalPlayer, "transform");
            PropertyInfo position = transform.GetType().GetProperty("position");
            object was = position.GetValue(transform);
            // The player is moved to (0, water level, 0). The finally puts the player back before
            // the asserts, whether UseItem throws or not.
            position.SetValue(transform, Vector(0f, (float)Field(Field(Game("ZoneSystem"), "instance"), "m_waterLevel"), 0f));
            // Mind.All is counted before the horn is used. Skip(before).Single() below expects
            // exactly one new entry, placed after the existing ones.
            int before = ((IEnumerable)Field(Mind, "All")).Cast<object>().Count();
            try
            {
                Invoke(LocalPlayer, "UseItem", inventory, item, false);
            }
            finally
            {
                position.SetValue(transform, was);
            }
            object mind = ((IEnumerable)Field(Mind, "All")).Cast<object>().Skip(before).Single();
            object zdo = Zdo(Field(mind, "gameObject"));
            // The called companion is made from the MP_Companion prefab and is owned by the local
            // player.
            Assert.Equal(Hash("MP_Companion"), Invoke(zdo, "GetPrefab"));
            Assert.Equal(Invoke(LocalPlayer, "GetPlayerID"), Invoke(zdo, "GetLong", "MP_OwnerId", 0L));
            // Its natural cap, recorded as it came: its body's own health times the multiplier (2).
            Assert.Equal((float)Invoke(Field(mind, "Body"), "GetMaxHealthBase") * 2f, Invoke(zdo, "GetFloat", "MP_MaxHealth", 0f));
            // and it comes with that cap.
            Assert.Equal(Invoke(zdo, "GetFloat", "MP_MaxHealth", 0f), Invoke(Field(mind, "Body"), "GetMaxHealth"));
        }

        [Fact]
        public void WhenCompanionsNeedABarracksTheHornAsksItBeforeOneComes()
        {
            // The entries behind NeedsHouse and CompanionLimit are read so their values can be set
            // now and restored in finally.
            object needs = Field(Field(Type("CysaRa", "CysaRa.Content.CompanionBarracks"), "NeedsHouse"), "_entry");
            object limit = Field(Field(Type("CysaRa", "CysaRa.Plugin"), "CompanionLimit"), "_entry");
            object wasNeeded = Field(needs, "Value"), wasLimit = Field(limit, "Value");
            int before = ((IEnumerable)Field(Mind, "All")).Cast<object>().Count();
            try
            {
                needs.GetType().GetProperty("Value").SetValue(needs, true);
                // A limit of 99 keeps the count limit from being the reason for a refusal, leaving
                // the barracks requirement as the only one tested.
                limit.GetType().GetProperty("Value").SetValue(limit, 99);
                // TrySummon for role 0 returns false.
                Assert.False((bool)Invoke(Type("CysaRa", "CysaRa.Content.Companion"), "TrySummon", LocalPlayer, Enum.ToObject(Type("CysaRa", "CysaRa.Content.Role"), 0)));
                // No companion was made, because Mind.All still holds the same number.
                Assert.Equal(before, ((IEnumerable)Field(Mind, "All")).Cast<object>().Count());
                // The last entry in the player's messages must be one of two texts: the counting
                // notice or the barracks demand.
                string said = ((IEnumerable)Field(LocalPlayer, "m_messages")).Cast<string>().Last();
                Assert.True(said == "Counting your companions..." || said == "Build barracks first.", "the horn said: " + said);
            }
            finally
            {
                needs.GetType().GetProperty("Value").SetValue(needs, wasNeeded);
                limit.GetType().GetProperty("Value").SetValue(limit, wasLimit);
            }
        }

        [Fact]
        public void ACarterIsBoundToTheCartAtHisSpotHitchesItByDayAndLetsItGoWhenReleased()
        {
            object companion = Spawn(1);
            object mind = Component(companion, Mind);
            object zdos = Field(Game("ZDOMan"), "instance");
            // The cart's ZDO is created at (4, 0, 4), about 1.41 m from the companion's spawn at
            // (3, 0, 3).
            object cart = Invoke(Field(Game("ZNetScene"), "instance"), "CreateObject", Invoke(zdos, "CreateNewZDO", Vector(4f, 0f, 4f), Hash("Cart")));
            object vagon = Component(cart, Game("Vagon"));
            Type carts = Type("CysaRa", "CysaRa.Content.CompanionCart");
            object env = Field(Game("EnvMan"), "instance");
            object debug = Field(env, "m_debugTimeOfDay"), time = Field(env, "m_debugTime");
            try
            {
                // The carter's job (JobKind 5) at the cart's spot, asked through the view as any player asks.
                Invoke(View(companion), "InvokeRPC", "MP_CompanionJob", new object[] { 5, Vector(4f, 0f, 4f) });
                // The job RPC with kind 5 at the cart's spot stores the cart's ZDO id in
                // MP_JobCart.
                Assert.Equal(Field(Zdo(cart), "m_uid"), Invoke(Zdo(companion), "GetZDOID", "MP_JobCart"));
                object carter = Enum.ToObject(Type("CysaRa", "CysaRa.Content.JobKind"), 5);
                // WorkingAt, given kind 5, the spot and the Vagon, lists this mind.
                Assert.Contains(mind, ((IEnumerable)Invoke(Type("CysaRa", "CysaRa.Content.CompanionJobs"), "WorkingAt", carter, Vector(4f, 0f, 4f), vagon)).Cast<object>());

                // At midday, after his AI, he stands by the harness and is hitched.
                env.GetType().GetField("m_debugTimeOfDay").SetValue(env, true);
                // Debug time 0.5 pins the day at midday.
                env.GetType().GetField("m_debugTime").SetValue(env, 0.5f);
                Invoke(mind, "AfterAI");
                // One AfterAI at midday leaves the Vagon hitched to the carter's body.
                Assert.True((bool)Invoke(carts, "Hitched", vagon, Field(mind, "Body")), "the carter did not hitch his cart");

                // Job kind 0 with a zero spot releases him. Hitched turns false and MP_JobCart
                // goes back to ZDOID.None.
                Invoke(View(companion), "InvokeRPC", "MP_CompanionJob", new object[] { 0, Vector(0f, 0f, 0f) });
                Assert.False((bool)Invoke(carts, "Hitched", vagon, Field(mind, "Body")), "the released carter still pulls the cart");
                Assert.Equal(Field(Game("ZDOID"), "None"), Invoke(Zdo(companion), "GetZDOID", "MP_JobCart"));
            }
            finally
            {
                env.GetType().GetField("m_debugTimeOfDay").SetValue(env, debug);
                env.GetType().GetField("m_debugTime").SetValue(env, time);
            }
        }

        [Fact]
        public void ACompanionBodyCarriesItsMindAndTakesAJob()
        {
            object companion = Spawn(1);
            object mind = Component(companion, Mind);
            Assert.NotNull(mind);
            Assert.Contains(mind, ((IEnumerable)Field(Mind, "All")).Cast<object>());

            // The cook's job (JobKind 1) at a spot, asked through the view as any player asks.
            Invoke(View(companion), "InvokeRPC", "MP_CompanionJob", new object[] { 1, Vector(8f, 0f, 2f) });
            // MP_Job holds the kind 1 and MP_JobAt the spot. The zero vector is only GetVec3's
            // default when the key is missing.
            Assert.Equal(1, Invoke(Zdo(companion), "GetInt", "MP_Job", 0));
            Assert.Equal(Vector(8f, 0f, 2f), Invoke(Zdo(companion), "GetVec3", "MP_JobAt", Vector(0f, 0f, 0f)));
        }

        [Fact]
        public void HoldingUseOnACompanionTakesWhatItsBagCannotShowOutBeforeItShows()
        {
            object companion = Spawn(1);
            object bag = Invoke(Component(companion, Game("Container")), "GetInventory");
            // The blank item carries only a name, an empty icon array and a stack of 1, which is
            // the item this test expects the bag cannot show.
            object blank = Activator.CreateInstance(Game("ItemDrop+ItemData"));
            object shared = Activator.CreateInstance(Game("ItemDrop+ItemData+SharedData"));
            shared.GetType().GetField("m_name").SetValue(shared, "$item_blank");
            shared.GetType().GetField("m_icons").SetValue(shared, Array.CreateInstance(Type("UnityEngine", "UnityEngine.Sprite"), 0));
            blank.GetType().GetField("m_shared").SetValue(blank, shared);
            blank.GetType().GetField("m_stack").SetValue(blank, 1);
            // The ItemData overload of AddItem returns whether the item found room.
            Assert.True((bool)Invoke(bag, "AddItem", blank));

            // Nothing else is open, and a second has passed since any bag opened, so the bag may show.
            object gui = Field(Game("InventoryGui"), "instance");
            if (gui != null) Invoke(gui, "Hide");
            // 50 frames of 0.02 s pass 1 s.
            Invoke(Type("UnityEngine", "UnityEngine.EngineStandIn"), "RunFrames", 50, 0.02f);
            try
            {
                // Interact is called with its hold flag true and its alt flag false.
                Invoke(Component(companion, Game("Tameable")), "Interact", LocalPlayer, true, false);
                // Afterwards the blank item is no longer among the bag's items.
                Assert.DoesNotContain(blank, ((IEnumerable)Invoke(bag, "GetAllItems")).Cast<object>());
            }
            finally
            {
                // Hides the inventory again in case the interaction opened it.
                if (gui != null) Invoke(gui, "Hide");
            }
        }

        [Fact]
        public void ACompanionThatDiesHandsItsGearToItsOwnersRecord()
        {
            object companion = Spawn(1);
            object bag = Invoke(Component(companion, Game("Container")), "GetInventory");
            Invoke(bag, "AddItem", "HelmetLeather", 1, 1, 0, 0L, "", false, false, false, false);
            IDictionary record = (IDictionary)Field(LocalPlayer, "m_customData");
            // The key is removed first, so finding it afterwards can only come from this death.
            record.Remove("MP_CompanionGear0");

            // OnDeath is called directly on the mind's Body, with no damage dealt.
            Invoke(Field(Component(companion, Mind), "Body"), "OnDeath");
            Assert.True(record.Contains("MP_CompanionGear0"), "the fallen warrior's gear did not reach its owner's record");
        }

        [Fact]
        public void ACompanionThatDiesCarryingNothingLeavesTheGearAlreadyInItsOwnersRecord()
        {
            IDictionary record = (IDictionary)Field(LocalPlayer, "m_customData");
            record.Remove("MP_CompanionGear0");
            object first = Spawn(1);
            Invoke(Invoke(Component(first, Game("Container")), "GetInventory"), "AddItem", "HelmetLeather", 1, 1, 0, 0L, "", false, false, false, false);
            Invoke(Field(Component(first, Mind), "Body"), "OnDeath");
            // Keeps what the first death wrote, for comparison after a second companion dies
            // carrying nothing.
            object saved = record["MP_CompanionGear0"];
            Assert.NotNull(saved);

            // A fresh companion with an empty bag dies, and the stored gear value must be
            // unchanged.
            Invoke(Field(Component(Spawn(1), Mind), "Body"), "OnDeath");
            Assert.Equal(saved, record["MP_CompanionGear0"]);
        }

        [Fact]
        public void TheFirstTierOfLevelGearIsWornFromLevelOne()
        {
            Assert.Equal(0, (int)Invoke(Type("CysaRa", "CysaRa.Content.CompanionLevels"), "TierFor", 1));
        }

        [Fact]
        public void ACompanionThatDiesIsToldToItsOwnersRecordWhichLosesItsShareOfXp()
        {
            object loss = Field(Field(Type("CysaRa", "CysaRa.Plugin"), "CompanionDeathXpLoss"), "_entry");
            object wasLoss = Field(loss, "Value");
            IDictionary record = (IDictionary)Field(LocalPlayer, "m_customData");
            object wasRecord = record["MP_CompanionProgress0"];
            object companion = Spawn(7);
            try
            {
                loss.GetType().GetProperty("Value").SetValue(loss, 50);
                // The record "7|10" becomes "7|5": the level 7 before the bar is kept, and the 10
                // after it loses 50%, leaving 5.
                record["MP_CompanionProgress0"] = "7|10";
                Invoke(Field(Component(companion, Mind), "Body"), "OnDeath");
                Assert.Equal("7|5", record["MP_CompanionProgress0"]);
            }
            finally
            {
                loss.GetType().GetProperty("Value").SetValue(loss, wasLoss);
                // The previous record value is written back, along with the loss setting.
                record["MP_CompanionProgress0"] = wasRecord;
                Invoke(Field(Game("ZNetScene"), "instance"), "Destroy", companion);
            }
        }

        [Fact]
        public void ACompanionMindsTheDoorsOnItsWayAfterItsFight()
        {
            object companion = Spawn(1);
            try
            {
                // Where it stood when it last moved is the door watch's own mark of progress.
                Invoke(Component(companion, Mind), "AfterAI");
                // After one AfterAI, the fight part's LastSpot equals the companion's current
                // position.
                Assert.Equal(Field(Field(companion, "transform"), "position"), Field(Field(Component(companion, Mind), "_fight"), "LastSpot"));
            }
            finally
            {
                Invoke(Field(Game("ZNetScene"), "instance"), "Destroy", companion);
            }
        }

        [Fact]
        public void ACompanionGetsBackTheGearItWasGivenOnceItsBagHasLoaded()
        {
            object companion = Spawn(1);
            try
            {
                // A helmet given to it and saved as worn, then lost from its body as a body loaded again has none.
                object humanoid = Component(companion, Game("Humanoid"));
                object body = Invoke(humanoid, "GetInventory");
                object helmet = Invoke(body, "AddItem", "HelmetLeather", 1, 1, 0, 0L, "", false, false, false, false);
                ((IDictionary)Field(helmet, "m_customData"))["MP_Given"] = "1";
                // SaveWorn records the worn helmet through the view before the helmet is removed
                // from the body.
                Invoke(Type("CysaRa", "CysaRa.Content.CompanionGear"), "SaveWorn", View(companion), humanoid);
                Invoke(body, "RemoveItem", helmet);

                Invoke(Component(companion, Mind), "AfterAI");
                object bag = Invoke(Component(companion, Game("Container")), "GetInventory");
                // After an AfterAI, the bag holds an item with the helmet's drop prefab, so the
                // gear came back.
                Assert.Contains(((IEnumerable)Invoke(bag, "GetAllItems")).Cast<object>(), i => Equals(Field(i, "m_dropPrefab"), Field(helmet, "m_dropPrefab")));
            }
            finally
            {
                Invoke(Field(Game("ZNetScene"), "instance"), "Destroy", companion);
            }
        }

        [Fact]
        public void ACompanionsBodyIsKeptFromShovingThePlayers()
        {
            Type capsule = Type("UnityEngine", "UnityEngine.CapsuleCollider");
            object companion = Spawn(1);
            // Both the companion and the player get a CapsuleCollider so there is a pair to
            // ignore.
            object own = Invoke(companion, "AddComponent", capsule);
            object players = Invoke(Field(LocalPlayer, "gameObject"), "AddComponent", capsule);
            try
            {
                // 150 frames of 0.02 s is 3 s of simulated time.
                Invoke(Type("UnityEngine", "UnityEngine.EngineStandIn"), "RunFrames", 150, 0.02f);
                // Physics.GetIgnoreCollision must report that the two capsules ignore each other.
                Assert.True((bool)Invoke(Type("UnityEngine", "UnityEngine.Physics"), "GetIgnoreCollision", own, players), "the companion's capsule still meets the player's");
            }
            finally
            {
                Invoke(Type("UnityEngine", "UnityEngine.Object"), "Destroy", players);
                Invoke(Field(Game("ZNetScene"), "instance"), "Destroy", companion);
            }
        }

        [Fact]
        public void ACompanionKeepsItsOwnersCompanionSettings()
        {
            object companion = Spawn(1);
            try
            {
                // Five frames pass before the check.
                Invoke(Type("UnityEngine", "UnityEngine.EngineStandIn"), "RunFrames", 5, 0.02f);
                // Pack, called with no arguments, gives the owner's current prefs string. The
                // companion's MP_Prefs must equal it.
                string packed = (string)Invoke(Type("CysaRa", "CysaRa.Content.CompanionPrefs"), "Pack");
                Assert.Equal(packed, Invoke(Zdo(companion), "GetString", "MP_Prefs", ""));
            }
            finally
            {
                Invoke(Field(Game("ZNetScene"), "instance"), "Destroy", companion);
            }
        }

        [Fact]
        public void ASquadSentHomeStandsAtAFreeSpotInFrontOfItsHouse()
        {
            // The stand-in's ground lies under its sea, so the house stands at the sea's surface,
            // where SafeGround puts a spot; physics hits nothing there, so the nearest spot ahead is free.
            float sea = (float)Field(Field(Game("ZoneSystem"), "instance"), "m_waterLevel");
            object zdo = Zdo(Spawn(1));
            Type barracks = Type("CysaRa", "CysaRa.Content.CompanionBarracks");
            // Write gets the companion's ZDO, 3, "0;1" and the house's position at (10, sea, 10).
            Invoke(barracks, "Write", zdo, 3, "0;1", Vector(10f, sea, 10f));
            object stands = Invoke(zdo, "GetPosition");
            // The expected spot is (10, sea + 0.3, 12.5): 2.5 m along +z from the house and 0.3 m
            // above the water level, within 0.01 m.
            Assert.True((float)Invoke(Type("UnityEngine", "UnityEngine.Vector3"), "Distance", Vector(10f, sea + 0.3f, 12.5f), stands) < 0.01f,
                "the squad stands at " + stands + ", not at the free spot 2.5 m before its house");
        }

        [Fact]
        public void TheCompanionsViewTakesItsXpLevelUpAndAssistCalls()
        {
            object companion = Spawn(1);
            // The view's m_functions is keyed by the hash of each RPC name.
            IDictionary functions = (IDictionary)Field(View(companion), "m_functions");
            foreach (string name in new[] { "MP_CompanionXp", "MP_CompanionLevelUp", "MP_CompanionAssist" })
            {
                Assert.True(functions.Contains(Hash(name)), name + " is not registered on the companion's view");
            }

            // XP sent to the body, as CompanionLevels.Earn sends it from another peer, reaches the owner's count.
            Invoke(View(companion), "InvokeRPC", "MP_CompanionXp", new object[] { 5f });
            Assert.True((float)Invoke(Zdo(companion), "GetFloat", "MP_CompanionXp", 0f) > 0f
                || (int)Invoke(Zdo(companion), "GetInt", "MP_CompanionLevel", 1) > 1, "the XP sent did not reach the companion");
        }

        [Fact]
        public void ACompanionWakingBringsItsLevelIntoItsOwnersRecord()
        {
            // A level-7 companion is spawned, and its owner's record must then start with "7|".
            Spawn(7);
            IDictionary record = (IDictionary)Field(LocalPlayer, "m_customData");
            Assert.True(record.Contains("MP_CompanionProgress0"), "the owner keeps no record of the warrior's level");
            Assert.StartsWith("7|", (string)record["MP_CompanionProgress0"]);
        }

        [Fact]
        public void ABuilderWithNothingElseOnRepairsADamagedPieceBesideItAndSaysWhatItIsDoing()
        {
            // The builder's body, with its role as its horn writes it.
            object scene = Field(Game("ZNetScene"), "instance");
            // A builder body is spawned, and role 2 is written into its ZDO as the horn writes it.
            object companion = Spawn(1, "MP_CompanionBuilder");
            object mind = Component(companion, Mind);
            Invoke(Zdo(companion), "Set", "MP_CompanionRole", 2);

            // A wall the player built beside it, worn down to 30%.
            object zdo = Invoke(Field(Game("ZDOMan"), "instance"), "CreateNewZDO", Vector(4f, 0f, 3f), Hash("stone_wall_1x1"));
            // The wall stands at (4, 0, 3), 1 m along x from the companion's spawn.
            object wall = Invoke(scene, "CreateObject", zdo);
            try
            {
                // The creator is set so the wall counts as the player's own.
                Invoke(Component(wall, Game("Piece")), "SetCreator", (long)Invoke(LocalPlayer, "GetPlayerID"), Activator.CreateInstance(Game("Splatform.PlatformUserID")));
                object wear = Component(wall, Game("WearNTear"));
                // The ZDO's "health" is set to 0.3 times the wall's full m_health, leaving it at
                // 30%.
                Invoke(zdo, "Set", "health", 0.3f * (float)Field(wear, "m_health"));

                // The mind's last word after the game's AI: it picks the repair and says so, then does it.
                Invoke(mind, "AfterAI");
                Assert.StartsWith("Repairing ", (string)Invoke(Zdo(companion), "GetString", "MP_Task", ""));
                // The first AfterAI only picks the repair and names it in MP_Task. The second
                // brings the wall to a health percentage of exactly 1.
                Invoke(mind, "AfterAI");
                Assert.Equal(1f, (float)Invoke(wear, "GetHealthPercentage"));
            }
            finally
            {
                // Gone again, so the player's one companion may still be called by a horn.
                Invoke(scene, "Destroy", companion);
                Invoke(scene, "Destroy", wall);
            }
        }

        [Fact]
        public void AHungryCompanionBesideAFeederWithFoodEatsFromIt()
        {
            // The stand-in's ground lies under its sea, so the companion and the player's feeder stand at the sea's
            // surface, where the feeder is not in deep water.
            float sea = (float)Field(Field(Game("ZoneSystem"), "instance"), "m_waterLevel");
            object scene = Field(Game("ZNetScene"), "instance");
            object companion = Spawn(1);
            object transform = Field(companion, "transform");
            // The companion moves to (3, sea, 3), and the feeder is made 1 m along x from it.
            transform.GetType().GetProperty("position").SetValue(transform, Vector(3f, sea, 3f));
            object feeder = Invoke(scene, "CreateObject", Invoke(Field(Game("ZDOMan"), "instance"), "CreateNewZDO", Vector(4f, sea, 3f), Hash("MP_CompanionFeeder")));
            try
            {
                Invoke(Component(feeder, Game("Piece")), "SetCreator", (long)Invoke(LocalPlayer, "GetPlayerID"), Activator.CreateInstance(Game("Splatform.PlatformUserID")));
                object meal = Activator.CreateInstance(Game("ItemDrop+ItemData"));
                object shared = Activator.CreateInstance(Game("ItemDrop+ItemData+SharedData"));
                shared.GetType().GetField("m_name").SetValue(shared, "$item_testmeal");
                shared.GetType().GetField("m_food").SetValue(shared, 20f);
                shared.GetType().GetField("m_foodBurnTime").SetValue(shared, 600f);
                shared.GetType().GetField("m_itemType").SetValue(shared, Enum.Parse(Game("ItemDrop+ItemData+ItemType"), "Consumable"));
                shared.GetType().GetField("m_icons").SetValue(shared, Array.CreateInstance(Type("UnityEngine", "UnityEngine.Sprite"), 0));
                meal.GetType().GetField("m_shared").SetValue(meal, shared);
                // A stack of 2, so the one meal eaten leaves 1 behind.
                meal.GetType().GetField("m_stack").SetValue(meal, 2);
                object container = Component(feeder, Game("Container"));
                Assert.True((bool)Invoke(Invoke(container, "GetInventory"), "AddItem", meal));
                // The feeders are scanned at most once a second; the new one is looked for at once.
                Type feeders = Type("CysaRa", "CysaRa.Content.CompanionFeeder");
                // _nextFeederScan is private and static. Setting it to 0 makes the next AfterAI
                // scan at once instead of waiting.
                feeders.GetField("_nextFeederScan", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0f);

                Invoke(Component(companion, Mind), "AfterAI");
                // The count goes from 2 to 2 − 1 = 1, and MP_Fed starts with the meal's name
                // followed by a bar.
                Assert.Equal(1, Invoke(feeders, "FoodCount", container));
                Assert.StartsWith("$item_testmeal|", (string)Invoke(Zdo(companion), "GetString", "MP_Fed", ""));
            }
            finally
            {
                // Gone again, so the player's one companion may still be called by a horn.
                Invoke(scene, "Destroy", companion);
                Invoke(scene, "Destroy", feeder);
            }
        }

        /// <summary>
        /// Writes transform.position by reflection.
        /// </summary>
        private static void Place(object thing, object at) => Field(thing, "transform").GetType().GetProperty("position").SetValue(Field(thing, "transform"), at);

        [Fact]
        public void ACompanionThatCaresToRefillTakesArrowsFromAChestNearItAndOtherwiseNone()
        {
            object scene = Field(Game("ZNetScene"), "instance");
            object companion = Spawn(1);
            // The chest's ZDO sits at (202, 0, -200), 2 m along x from where the companion is
            // placed.
            object chest = Invoke(scene, "CreateObject", Invoke(Field(Game("ZDOMan"), "instance"), "CreateNewZDO", Vector(202f, 0f, -200f), Hash("piece_chest_wood")));
            // The stand-in's bow and arrows name no ammunition; here they name the game's arrows.
            object[] shared = new[] { "Bow", "ArrowWood" }.Select(name => Field(Field(Component(Invoke(Field(Game("ObjectDB"), "instance"), "GetItemPrefab", name), Game("ItemDrop")), "m_itemData"), "m_shared")).ToArray();
            Type armoury = Type("CysaRa", "CysaRa.Content.CompanionArmoury");
            object bag = Component(companion, Game("Container"));
            try
            {
                foreach (object data in shared)
                {
                    SetField(data, "m_ammoType", "$ammo_arrows");
                }
                // Away from what other tests leave: a bow in its bag and no arrows, 50 arrows in the player's chest beside it.
                Place(companion, Vector(200f, 0f, -200f));
                Invoke(Component(chest, Game("Piece")), "SetCreator", (long)Invoke(LocalPlayer, "GetPlayerID"), Activator.CreateInstance(Game("Splatform.PlatformUserID")));
                object held = Invoke(Component(chest, Game("Container")), "GetInventory");
                Invoke(held, "AddItem", "ArrowWood", 50, 1, 0, 0L, "", false, false, false, false);
                Invoke(Invoke(bag, "GetInventory"), "AddItem", "Bow", 1, 1, 0, 0L, "", false, false, false, false);

                // With "refill" off in its loadout it takes none; turned on, it takes the chest's arrows.
                Invoke(Component(companion, Mind), "AfterAI");
                // Before the care is set, one AfterAI moves no arrows into the bag.
                Assert.Equal(0, Invoke(armoury, "AmmoCount", bag, "$ammo_arrows"));
                // SetCare is called through the companion's view with 1 and true.
                Invoke(armoury, "SetCare", View(companion), 1, true);
                Invoke(Component(companion, Mind), "AfterAI");
                // The next AfterAI moves all 50 arrows into the bag, and the chest holds no items.
                Assert.Equal(50, Invoke(armoury, "AmmoCount", bag, "$ammo_arrows"));
                Assert.Equal(0, Invoke(held, "NrOfItems"));
            }
            finally
            {
                foreach (object data in shared)
                {
                    SetField(data, "m_ammoType", "");
                }
                Invoke(scene, "Destroy", companion);
                Invoke(scene, "Destroy", chest);
            }
        }

        [Fact]
        public void AFedCompanionHealsByItsMealOverTimeAndLosesItsBonusWhenTheMealEnds()
        {
            object companion = Spawn(1);
            object mind = Component(companion, Mind);
            object body = Field(mind, "Body");
            object net = Field(Game("ZNet"), "instance");
            // The network time is saved here, and SetNetTime is later used to jump past the meal's
            // end and back.
            double now = (double)Invoke(net, "GetTimeSeconds");
            try
            {
                // Away from what other tests leave: its natural cap as the horn writes it, a meal of 20 health and 5
                // regeneration for ten minutes as the feeder writes one, and the body worn down to 10.
                float natural = (float)Invoke(body, "GetMaxHealth");
                Place(companion, Vector(-200f, 0f, 200f));
                Invoke(Zdo(companion), "Set", "MP_MaxHealth", natural);
                // MP_Fed reads name|20|5|600|end, with the end at now + 600. It is formatted with
                // the invariant culture so the decimal separator is a dot.
                Invoke(Zdo(companion), "Set", "MP_Fed", "$item_testmeal|20|5|600|" + (now + 600.0).ToString(System.Globalization.CultureInfo.InvariantCulture));
                Invoke(body, "SetHealth", 10f);
                Invoke(mind, "AfterAI");
                // The cap becomes natural + 20, and health becomes 10 + 5 = 15.
                Assert.Equal(natural + 20f, Invoke(body, "GetMaxHealth"));
                Assert.Equal(15f, Invoke(body, "GetHealth"));
                // Not again in the same moment, but once its time comes round.
                Invoke(mind, "AfterAI");
                // A second AfterAI in the same moment adds nothing.
                Assert.Equal(15f, Invoke(body, "GetHealth"));
                // Clearing _nextRegen lets the next AfterAI regenerate again, from 15 to 20.
                SetField(mind, "_nextRegen", 0f);
                Invoke(mind, "AfterAI");
                Assert.Equal(20f, Invoke(body, "GetHealth"));

                // The meal over, its bonus is gone.
                Invoke(net, "SetNetTime", now + 601.0);
                SetField(mind, "_nextRegen", 0f);
                Invoke(mind, "AfterAI");
                Assert.Equal(natural, Invoke(body, "GetMaxHealth"));
            }
            finally
            {
                // The network time is put back along with destroying the companion.
                Invoke(net, "SetNetTime", now);
                Invoke(Field(Game("ZNetScene"), "instance"), "Destroy", companion);
            }
        }

        [Fact]
        public void ACompanionsOwnWeaponCountsAsItsOwnAndItsWorkSwingIsTheWeapons()
        {
            object club = Invoke(Field(Game("ObjectDB"), "instance"), "GetItemPrefab", "Club");
            object shared = Field(Field(Component(club, Game("ItemDrop")), "m_itemData"), "m_shared");
            object attack = Field(shared, "m_attack");
            object humanoid = Component(Prefab.Value, Game("Humanoid"));
            // The club's animation, its AI attack range and the shared prefab's default items are
            // saved for the finally.
            object[] was = { Field(attack, "m_attackAnimation"), Field(shared, "m_aiAttackRange"), Field(humanoid, "m_defaultItems") };
            // A one-element GameObject array holding the club, to serve as the body's default
            // items.
            Array own = Array.CreateInstance(Type("UnityEngine", "UnityEngine.GameObject"), 1);
            own.SetValue(club, 0);
            object companion = null;
            try
            {
                // A body that comes with a club of its own, which swings as its attack says.
                SetField(attack, "m_attackAnimation", "swing_club");
                SetField(shared, "m_aiAttackRange", 2f);
                // The shared prefab's default items are changed before Spawn, so the companion
                // made next starts with the club.
                SetField(humanoid, "m_defaultItems", own);
                companion = Spawn(1);
                // One frame runs after the spawn.
                Invoke(Type("UnityEngine", "UnityEngine.EngineStandIn"), "RunFrames", 1, 0.02f);
                Type combat = Type("CysaRa", "CysaRa.Content.CompanionCombat");
                // Single requires exactly one item in the Humanoid's inventory with the club's
                // drop prefab.
                object held = ((IEnumerable)Invoke(Invoke(Component(companion, Game("Humanoid")), "GetInventory"), "GetAllItems")).Cast<object>().Single(i => Equals(Field(i, "m_dropPrefab"), club));
                Assert.True((bool)Invoke(combat, "IsNative", held), "the companion's own club is not known as its own");
                // SwingAnimation, read as a static member, equals the club's attack animation.
                Assert.Equal("swing_club", Field(combat, "SwingAnimation"));
            }
            finally
            {
                SetField(attack, "m_attackAnimation", was[0]);
                SetField(shared, "m_aiAttackRange", was[1]);
                SetField(humanoid, "m_defaultItems", was[2]);
                // companion stays null if Spawn threw, so it is destroyed only when it was made.
                if (companion != null)
                {
                    Invoke(Field(Game("ZNetScene"), "instance"), "Destroy", companion);
                }
            }
        }

        [Fact]
        public void AHealerHealsItsHurtLeaderByItsAmountOnlyWithinItsRange()
        {
            object companion = Spawn(1);
            object mind = Component(companion, Mind);
            // Role 4 is written to the companion's ZDO.
            Invoke(Zdo(companion), "Set", "MP_CompanionRole", 4);
            object amount = Field(Field(Type("CysaRa", "CysaRa.Plugin"), "HealerHealAmount"), "_entry");
            // The player's health and position are read before anything changes. The health is
            // restored in finally.
            object health = Invoke(LocalPlayer, "GetHealth");
            object at = Field(Field(LocalPlayer, "transform"), "position");
            try
            {
                // Beside its hurt leader it heals by the built-in 10, and by "Healer heal amount" once set.
                Place(companion, Invoke(at, "op_Addition", at, Vector(2f, 0f, 0f)));
                Invoke(LocalPlayer, "SetHealth", 1f);
                Invoke(mind, "AfterAI");
                // From health 1, one heal of the built-in 10 gives 11.
                Assert.Equal(11f, Invoke(LocalPlayer, "GetHealth"));
                amount.GetType().GetProperty("Value").SetValue(amount, 3f);
                // Clearing _nextHeal lets the next AfterAI heal at once.
                SetField(mind, "_nextHeal", 0f);
                Invoke(mind, "AfterAI");
                // With the amount at 3: 11 + 3 = 14.
                Assert.Equal(14f, Invoke(LocalPlayer, "GetHealth"));

                // Past its reach (the built-in 10 m) it heals nobody.
                Place(companion, Invoke(at, "op_Addition", at, Vector(12f, 0f, 0f)));
                SetField(mind, "_nextHeal", 0f);
                Invoke(mind, "AfterAI");
                Assert.Equal(14f, Invoke(LocalPlayer, "GetHealth"));
            }
            finally
            {
                // The heal amount is reset to 0 and the player's health restored.
                amount.GetType().GetProperty("Value").SetValue(amount, 0f);
                Invoke(LocalPlayer, "SetHealth", health);
                Invoke(Field(Game("ZNetScene"), "instance"), "Destroy", companion);
            }
        }

        [Fact]
        public void AGuardAtItsPostTakesOnAFoeWithinItsRadiusAndLetsItGoPastItsLeash()
        {
            object scene = Field(Game("ZNetScene"), "instance");
            object companion = Spawn(1);
            object mind = Component(companion, Mind);
            object ai = Component(companion, Game("MonsterAI"));
            // A Greydwarf is made at (310, 0, 300), 10 m from the guard's post.
            object foe = Invoke(scene, "CreateObject", Invoke(Field(Game("ZDOMan"), "instance"), "CreateNewZDO", Vector(310f, 0f, 300f), Hash("Greydwarf")));
            object character = Component(foe, Game("Character"));
            // The ForestMonsters faction makes it a foe.
            SetField(character, "m_faction", Enum.Parse(Game("Character+Faction"), "ForestMonsters"));
            // The GuardRadius and GuardLeash entries, set mid-test and reset to 0 in finally.
            object[] settings = { Field(Field(Type("CysaRa", "CysaRa.Plugin"), "GuardRadius"), "_entry"), Field(Field(Type("CysaRa", "CysaRa.Plugin"), "GuardLeash"), "_entry") };
            try
            {
                // The guard's job (JobKind 4) at its spot, away from what other tests leave; a foe 10 m off is within the
                // built-in 15 m of its watch.
                Place(companion, Vector(300f, 0f, 300f));
                Invoke(View(companion), "InvokeRPC", "MP_CompanionJob", new object[] { 4, Vector(300f, 0f, 300f) });
                Invoke(mind, "AfterAI");
                Assert.Equal(character, Invoke(ai, "GetTargetCreature"));

                // Chased past the built-in 30 m leash, it lets the foe go.
                Place(companion, Vector(340f, 0f, 300f));
                Place(foe, Vector(342f, 0f, 300f));
                Invoke(mind, "AfterAI");
                Assert.Null(Invoke(ai, "GetTargetCreature"));

                // With a leash (10 m) shorter than its radius (25 m), it takes on a foe 12 m off, lets it go at 11 m and
                // takes on none, that one neither, until it is back within its leash.
                settings[0].GetType().GetProperty("Value").SetValue(settings[0], 25f);
                settings[1].GetType().GetProperty("Value").SetValue(settings[1], 10f);
                Place(companion, Vector(300f, 0f, 300f));
                // With the companion back at the post, the foe 12 m off is within the 25 m radius.
                Place(foe, Vector(312f, 0f, 300f));
                Invoke(mind, "AfterAI");
                Assert.Equal(character, Invoke(ai, "GetTargetCreature"));
                // At 11 m from the post the companion is past its 10 m leash, so it drops the foe,
                // which is only 1 m away.
                Place(companion, Vector(311f, 0f, 300f));
                Invoke(mind, "AfterAI");
                Assert.Null(Invoke(ai, "GetTargetCreature"));
                // Back at 5 m from the post, within the leash, it takes the foe again.
                Place(companion, Vector(305f, 0f, 300f));
                Invoke(mind, "AfterAI");
                Assert.Equal(character, Invoke(ai, "GetTargetCreature"));
            }
            finally
            {
                foreach (object setting in settings)
                {
                    // Both settings are reset to 0, the values in force at the start of the test.
                    setting.GetType().GetProperty("Value").SetValue(setting, 0f);
                }
                Invoke(scene, "Destroy", companion);
                Invoke(scene, "Destroy", foe);
            }
        }

        [Fact]
        public void AFollowOrderFromTheHouseholdReachesALoadedCompanionAtItsJob()
        {
            // The body is named explicitly as MP_Companion rather than the test prefab.
            object companion = Spawn(1, "MP_Companion");
            try
            {
                // Bound to the guard's job (JobKind 4), then told to follow as the household tells one companion.
                Invoke(View(companion), "InvokeRPC", "MP_CompanionJob", new object[] { 4, Vector(3f, 0f, 3f) });
                // Send carries the companion's ZDO id, 1 and an empty string.
                Invoke(Type("CysaRa", "CysaRa.Content.CompanionBarracks"), "Send", Field(Zdo(companion), "m_uid"), 1, "");
                // The guard job is cleared to 0, and the follow target becomes the player's
                // GameObject.
                Assert.Equal(0, Invoke(Zdo(companion), "GetInt", "MP_Job", 0));
                Assert.Equal(Field(LocalPlayer, "gameObject"), Invoke(Component(companion, Game("MonsterAI")), "GetFollowTarget"));
                // The companion stands within 3 m of the player.
                Assert.True((float)Invoke(Type("UnityEngine", "UnityEngine.Vector3"), "Distance", Field(Field(LocalPlayer, "transform"), "position"), Field(Field(companion, "transform"), "position")) < 3f, "the companion did not come over");
            }
            finally
            {
                Invoke(Field(Game("ZNetScene"), "instance"), "Destroy", companion);
            }
        }

        [Fact]
        public void ACompanionBacksOffAtItsOwnersRetreatShareThoughTheServersNeverDoes()
        {
            object companion = Spawn(1);
            object mind = Component(companion, Mind);
            object body = Field(mind, "Body");
            try
            {
                // "Companion retreat health" is 0 (never), until the owner's game hands over "Companion retreat at" 0.5.
                Invoke(body, "SetHealth", (float)Invoke(body, "GetMaxHealth") * 0.3f);
                // With the retreat share at 0, the companion is not fleeing.
                Assert.False((bool)Field(mind, "Fleeing"));
                // After "rt=0.5" arrives, 0.3 is below 0.5, so Fleeing turns true with no AfterAI
                // needed.
                Invoke(View(companion), "InvokeRPC", "MP_CompanionPrefs", new object[] { "1;rt=0.5" });
                Assert.True((bool)Field(mind, "Fleeing"));
            }
            finally
            {
                Invoke(Field(Game("ZNetScene"), "instance"), "Destroy", companion);
            }
        }

        [Fact]
        public void AGathererWithAFullBagStacksItsHaulOntoTheChestThatHoldsItWhenToldTo()
        {
            object scene = Field(Game("ZNetScene"), "instance");
            // A gatherer body is spawned, and role 1 is written into its ZDO.
            object companion = Spawn(1, "MP_CompanionGatherer");
            Invoke(Zdo(companion), "Set", "MP_CompanionRole", 1);
            object stacks = Field(Field(Type("CysaRa", "CysaRa.Plugin"), "GathererStacksOntoMatchingChests"), "_entry");
            // Chests sit at (4, 0, 3), 1 m from the companion's spawn, and at (3, 0, 5), 2 m from
            // it.
            object[] chests = new[] { Vector(4f, 0f, 3f), Vector(3f, 0f, 5f) }.Select(at => Invoke(scene, "CreateObject", Invoke(Field(Game("ZDOMan"), "instance"), "CreateNewZDO", at, Hash("piece_chest_wood")))).ToArray();
            try
            {
                foreach (object chest in chests)
                {
                    Invoke(Component(chest, Game("Piece")), "SetCreator", (long)Invoke(LocalPlayer, "GetPlayerID"), Activator.CreateInstance(Game("Splatform.PlatformUserID")));
                }
                // The farther chest holds wood; the bag is full of stone and one stack of wood.
                object held = Invoke(Component(chests[1], Game("Container")), "GetInventory");
                // The name of the wood added to the farther chest is what CountItems matches
                // below.
                string wood = (string)Field(Field(Invoke(held, "AddItem", "Wood", 1, 1, 0, 0L, "", false, false, false, false), "m_shared"), "m_name");
                object bag = Invoke(Component(companion, Game("Container")), "GetInventory");
                // The 10 wood go in before the stone.
                Invoke(bag, "AddItem", "Wood", 10, 1, 0, 0L, "", false, false, false, false);
                // Stone is added at every grid position of the bag, so every free cell is taken.
                for (int x = 0; x < (int)Invoke(bag, "GetWidth"); x++)
                {
                    for (int y = 0; y < (int)Invoke(bag, "GetHeight"); y++)
                    {
                        Invoke(bag, "AddItem", "Stone", 1, 1, 0, 0L, "", Activator.CreateInstance(Game("Vector2i"), x, y), false, false, false, false);
                    }
                }
                // Stacking onto matching chests is turned on here and off in finally.
                stacks.GetType().GetProperty("Value").SetValue(stacks, true);

                // It picks the chest, then puts its wood in with the wood, and nothing in the nearer, empty chest.
                Invoke(Component(companion, Mind), "AfterAI");
                Invoke(Component(companion, Mind), "AfterAI");
                // The farther chest holds 1 + 10 = 11 wood, and the nearer chest holds no items.
                Assert.Equal(11, Invoke(held, "CountItems", wood, -1, true));
                Assert.Equal(0, Invoke(Invoke(Component(chests[0], Game("Container")), "GetInventory"), "NrOfItems"));
            }
            finally
            {
                stacks.GetType().GetProperty("Value").SetValue(stacks, false);
                Invoke(scene, "Destroy", companion);
                foreach (object chest in chests)
                {
                    Invoke(scene, "Destroy", chest);
                }
            }
        }

        [Fact]
        public void TheHornCallsOverTheCompanionsThatFollowAndLeavesTheStayers()
        {
            // The stand-in's ground lies under its sea, so the player calls from the sea's surface, where a spot is found.
            float sea = (float)Field(Field(Game("ZoneSystem"), "instance"), "m_waterLevel");
            object plugin = Type("CysaRa", "CysaRa.Plugin");
            // The HornCallsThemOver and HornLeavesStayers entries, both set true here and false in
            // finally.
            object[] settings = { Field(Field(plugin, "HornCallsThemOver"), "_entry"), Field(Field(plugin, "HornLeavesStayers"), "_entry") };
            object was = Field(Field(LocalPlayer, "transform"), "position");
            object follower = Spawn(1), stayer = Spawn(1);
            try
            {
                Place(LocalPlayer, Vector(0f, sea, 0f));
                // The follower stands 30 m along x from the player, and the stayer 30 m along z.
                Place(follower, Vector(30f, sea, 0f));
                Place(stayer, Vector(0f, sea, 30f));
                // Only the follower gets the player as its follow target.
                Invoke(Component(follower, Game("MonsterAI")), "SetFollowTarget", Field(LocalPlayer, "gameObject"));
                foreach (object setting in settings)
                {
                    setting.GetType().GetProperty("Value").SetValue(setting, true);
                }

                // CallOver is called for the player.
                Invoke(Type("CysaRa", "CysaRa.Content.Companion"), "CallOver", LocalPlayer);
                // The follower ends within 4 m of the player.
                Assert.True((float)Invoke(Type("UnityEngine", "UnityEngine.Vector3"), "Distance", Vector(0f, sea, 0f), Field(Field(follower, "transform"), "position")) < 4f, "the follower did not come over");
                // The stayer's position is exactly unchanged.
                Assert.Equal(Vector(0f, sea, 30f), Field(Field(stayer, "transform"), "position"));
            }
            finally
            {
                foreach (object setting in settings)
                {
                    setting.GetType().GetProperty("Value").SetValue(setting, false);
                }
                Place(LocalPlayer, was);
                Invoke(Field(Game("ZNetScene"), "instance"), "Destroy", follower);
                Invoke(Field(Game("ZNetScene"), "instance"), "Destroy", stayer);
            }
        }

        [Fact]
        public void ToldToDismissOneTheHornSendsTheNearestCompanionHome()
        {
            object dismissOne = Field(Field(Type("CysaRa", "CysaRa.Plugin"), "DismissOneCompanion"), "_entry");
            object was = Field(Field(LocalPlayer, "transform"), "position");
            object near = Spawn(1, "MP_Companion"), far = Spawn(1, "MP_Companion");
            try
            {
                // Away from the companions other tests leave.
                Place(LocalPlayer, Vector(500f, 0f, 500f));
                // The positions are set on the ZDOs, not on the transforms: near is 5 m from the
                // player, far is 20 m.
                Invoke(Zdo(near), "SetPosition", Vector(505f, 0f, 500f));
                Invoke(Zdo(far), "SetPosition", Vector(520f, 0f, 500f));
                dismissOne.GetType().GetProperty("Value").SetValue(dismissOne, true);

                // Crouched at the horn twice, to be sure.
                Invoke(Type("CysaRa", "CysaRa.Content.CompanionDismiss"), "Confirm", LocalPlayer);
                Invoke(Type("CysaRa", "CysaRa.Content.CompanionDismiss"), "Confirm", LocalPlayer);
                // Only the nearest companion gets MP_Dismissed.
                Assert.True((bool)Invoke(Zdo(near), "GetBool", "MP_Dismissed", false), "the nearest companion did not go home");
                Assert.False((bool)Invoke(Zdo(far), "GetBool", "MP_Dismissed", false), "a farther companion went home too");
            }
            finally
            {
                dismissOne.GetType().GetProperty("Value").SetValue(dismissOne, false);
                Place(LocalPlayer, was);
                Invoke(Field(Game("ZNetScene"), "instance"), "Destroy", near);
                Invoke(Field(Game("ZNetScene"), "instance"), "Destroy", far);
            }
        }

        [Fact]
        public void AGathererHitsAtItsCombatStrengthShareOfAFightersHit()
        {
            object scene = Field(Game("ZNetScene"), "instance");
            object companion = Spawn(1, "MP_CompanionGatherer");
            Invoke(Zdo(companion), "Set", "MP_CompanionRole", 1);
            object strength = Field(Field(Type("CysaRa", "CysaRa.Plugin"), "GathererCombatStrength"), "_entry");
            // A Greydwarf is made at (-300, 0, -300) to take the hits.
            object foe = Invoke(scene, "CreateObject", Invoke(Field(Game("ZDOMan"), "instance"), "CreateNewZDO", Vector(-300f, 0f, -300f), Hash("Greydwarf")));
            object character = Component(foe, Game("Character"));
            // Hits the foe once with 20 slash damage, attributed to the companion's body, and
            // returns how much health the foe lost.
            float Lost()
            {
                object hit = Activator.CreateInstance(Game("HitData"));
                object damage = Field(hit, "m_damage");
                SetField(damage, "m_slash", 20f);
                // The changed damage is written back into the hit, so the hit carries it whether
                // Field handed back the stored value or a copy.
                SetField(hit, "m_damage", damage);
                Invoke(hit, "SetAttacker", Field(Component(companion, Mind), "Body"));
                float before = (float)Invoke(character, "GetHealth");
                Invoke(character, "Damage", hit);
                return before - (float)Invoke(character, "GetHealth");
            }
            try
            {
                // The first hit lands at the current strength. With strength 0.5, the second must
                // take half as much, to 3 decimal places.
                float full = Lost();
                strength.GetType().GetProperty("Value").SetValue(strength, 0.5f);
                Assert.Equal(full / 2f, Lost(), 3);
            }
            finally
            {
                // Strength goes back to 1 in finally.
                strength.GetType().GetProperty("Value").SetValue(strength, 1f);
                Invoke(scene, "Destroy", companion);
                Invoke(scene, "Destroy", foe);
            }
        }

        [Fact]
        public void BodiesBuiltFromTheCompanionsForOthersCarryNoMind()
        {
            object scene = Field(Game("ZNetScene"), "instance");
            // Each of these three bodies must be in ZNetScene and must carry no companion
            // behaviour component.
            foreach (string name in new[] { "MP_SeaKing", "MP_Villager", "MP_Bryti" })
            {
                object prefab = Invoke(scene, "GetPrefab", name);
                Assert.True(prefab != null, name + " is not in ZNetScene");
                Assert.True(Component(prefab, Mind) == null, name + " carries a companion's mind");
            }
        }
    }
}
