// Tests of the companion choices that the companion's tick reads, after the host's start: a gardener told to plant only
// chest seeds leaves its bag's seeds, "Companion fighters take on" picks what a follower goes for, a sleeper walks to the
// bed near its home at night, and a Passive companion leaves a boar alone. The stand-in's physics hits nothing, so the
// pieces the companion's piece query would find (its garden sign, a bed) are handed to that query here.
using System;
using System.Reflection;
using HarmonyLib;
using Xunit;

using static CysaRa.Tests.HostRun;

namespace CysaRa.Tests
{
    /// <summary>
    /// Tests in the HostRun.InProcess collection are not run in parallel with one another by xUnit.
    /// That matters here because the Harmony patches and the static fields below reach across the
    /// whole process.
    /// </summary>
    [Collection(HostRun.InProcess)]
    public class CompanionChoiceTests
    {
        /// <summary>
        /// The companion's behaviour component type, looked up by name in the CysaRa assembly on
        /// each read. The tests pass it to Component to reach a companion's mind, then call
        /// AfterAI, Idle or the static IdleText on it.
        /// </summary>
        private static Type Mind => Type("CysaRa", "CysaRa.Content.CompanionBehaviour");

        /// <summary>
        /// ZNetScene's static instance, read afresh on each access rather than kept.
        /// </summary>
        private static object Scene => Field(Game("ZNetScene"), "instance");

        // The colliders the piece query finds, and the AI whose last walk is noted with where it went.
        private static object[] _found = new object[0];
        /// <summary>
        /// The sleeper test sets _walker before it calls Idle and clears both fields in its
        /// finally. In every other test NoteWalk sees no match and _walkedTo stays null.
        /// </summary>
        private static object _walker, _walkedTo;

        /// <summary>
        /// Harmony prefix on CompanionJobs.Overlap. While _found is empty it returns true, so the
        /// real Overlap runs unchanged. Otherwise it writes the colliders from _found into
        /// Overlap's third argument, makes Overlap return how many it wrote, and skips the real
        /// query.
        /// </summary>
        private static bool HandFound(object[] __args, ref int __result)
        {
            if (_found.Length == 0)
            {
                return true;
            }
            // Overlap's buffer must hold at least _found.Length entries, or Array.Copy throws
            // inside the patched call. Each test puts one collider in _found.
            Array.Copy(_found, (Array)__args[2], _found.Length);
            __result = _found.Length;
            // Returning false is Harmony's signal to skip the original method, so __result is all
            // the caller gets.
            return false;
        }

        /// <summary>
        /// Harmony prefix on BaseAI.MoveTo. It returns void, so the real MoveTo still runs after
        /// it. It keeps MoveTo's second argument only when the call is made on _walker.
        /// </summary>
        private static void NoteWalk(object __instance, object[] __args)
        {
            if (__instance == _walker)
            {
                _walkedTo = __args[1];
            }
        }

        /// <summary>
        /// Both patches go under one Harmony id, so UnpatchAll(harmony.Id) in a test's finally
        /// removes exactly these and no others. Callers patch after their objects are built and
        /// must unpatch even when an assertion fails.
        /// </summary>
        private static Harmony Patch()
        {
            var harmony = new Harmony("cysara.tests.companionchoice");
            // Both handlers are private static methods, so GetMethod finds them only with
            // NonPublic | Static.
            BindingFlags any = BindingFlags.NonPublic | BindingFlags.Static;
            harmony.Patch(AccessTools.Method(Type("CysaRa", "CysaRa.Content.CompanionJobs"), "Overlap"), prefix: new HarmonyMethod(typeof(CompanionChoiceTests).GetMethod(nameof(HandFound), any)));
            harmony.Patch(AccessTools.Method(Game("BaseAI"), "MoveTo"), prefix: new HarmonyMethod(typeof(CompanionChoiceTests).GetMethod(nameof(NoteWalk), any)));
            return harmony;
        }

        // A companion of the local player's, made from its world data as the game loads one, standing at a spot.
        private static object Spawn(object at)
        {
            // Owner id, owner name and level go into the ZDO before CreateObject, so the
            // companion's components find them already there when it is made from this data.
            object zdo = Invoke(Field(Game("ZDOMan"), "instance"), "CreateNewZDO", at, Hash("MP_Companion"));
            Invoke(zdo, "Set", "MP_OwnerId", (long)Invoke(LocalPlayer, "GetPlayerID"));
            Invoke(zdo, "Set", "MP_OwnerName", (string)Invoke(LocalPlayer, "GetPlayerName"));
            Invoke(zdo, "Set", "MP_CompanionLevel", 1);
            object made = Invoke(Scene, "CreateObject", zdo);
            // The home is written after creation and set to the spawn spot itself. That makes the
            // sleeper test's bed, 10 m along x, the bed near its home.
            Place(made, at);
            Invoke(zdo, "Set", "MP_CompanionHome", at);
            return made;
        }

        // A piece the local player built, with a collider the piece query can hand back.
        private static object Built(string prefab, object at)
        {
            object made = Invoke(Scene, "CreateObject", Invoke(Field(Game("ZDOMan"), "instance"), "CreateNewZDO", at, Hash(prefab)));
            // A default PlatformUserID goes with the local player's id, so the piece counts as
            // built by that player.
            Invoke(Component(made, Game("Piece")), "SetCreator", (long)Invoke(LocalPlayer, "GetPlayerID"), Activator.CreateInstance(Game("Splatform.PlatformUserID")));
            // The BoxCollider gives the piece a Collider component, which the tests fetch and put
            // into _found for HandFound to return.
            Invoke(made, "AddComponent", Type("UnityEngine", "UnityEngine.BoxCollider"));
            return made;
        }

        private static object Zdo(object thing) => Invoke(Component(thing, Game("ZNetView")), "GetZDO");

        /// <summary>
        /// Writes transform.position by reflection, reading the transform field twice from the same
        /// object.
        /// </summary>
        private static void Place(object thing, object at) => Field(thing, "transform").GetType().GetProperty("position").SetValue(Field(thing, "transform"), at);

        /// <summary>
        /// A setting is a static field on the owner type, and its _entry field holds the stored
        /// value. Writing the entry's Value changes the setting for every reader, so each test puts
        /// the old value back in its finally.
        /// </summary>
        private static void Set(object owner, string setting, object value)
        {
            object entry = Field(Field(owner, setting), "_entry");
            entry.GetType().GetProperty("Value").SetValue(entry, value);
        }

        /// <summary>
        /// The packed prefs travel through the companion's own view as the MP_CompanionPrefs RPC.
        /// In these tests "fi=0" leaves a nearby boar untargeted and "fi=1" makes it the target.
        /// </summary>
        private static void Prefs(object companion, string packed) => Invoke(Component(companion, Game("ZNetView")), "InvokeRPC", "MP_CompanionPrefs", new object[] { packed });

        // A boar near the player, that goes for nobody.
        private static object Boar(object at)
        {
            object boar = Invoke(Scene, "CreateObject", Invoke(Field(Game("ZDOMan"), "instance"), "CreateNewZDO", at, Hash("Boar")));
            // The AnimalsVeg faction keeps the boar from going for anyone. Any target the
            // companion then holds comes from its own choice.
            SetField(Component(boar, Game("Character")), "m_faction", Enum.Parse(Game("Character+Faction"), "AnimalsVeg"));
            return boar;
        }

        [Fact]
        public void AGardenerToldToPlantOnlyChestSeedsPaysFromTheChestAndLeavesItsBagsSeeds()
        {
            // The CompanionOptions type is only the owner whose GardenersChestSeedsOnly setting
            // Set flips here.
            object options = Type("CysaRa", "CysaRa.Content.CompanionOptions");
            object companion = Spawn(Vector(900f, 0f, 900f));
            object mind = Component(companion, Mind);
            // The garden sign stands on the companion's own spot, the plan 1 m along x and the
            // chest 2 m along x, all near (900, 0, 900).
            object sign = Built("MP_GardenSign", Vector(900f, 0f, 900f));
            object chest = Built("piece_chest_wood", Vector(902f, 0f, 900f));
            object plan = Invoke(Scene, "CreateObject", Invoke(Field(Game("ZDOMan"), "instance"), "CreateNewZDO", Vector(901f, 0f, 900f), Hash("sapling_carrot")));
            // Patching waits until every object exists, so building them ran against the real
            // Overlap.
            Harmony harmony = Patch();
            try
            {
                // A carrot plan costing one carrot seed, three seeds in the chest and three in the bag beside a cultivator.
                object seeds = Component(Invoke(Field(Game("ObjectDB"), "instance"), "GetItemPrefab", "CarrotSeeds"), Game("ItemDrop"));
                // A single requirement naming carrot seeds. The chest's count falling from 3 to 2
                // below is what shows the plan took one seed.
                object cost = Activator.CreateInstance(Game("Piece+Requirement"));
                SetField(cost, "m_resItem", seeds);
                Array costs = Array.CreateInstance(Game("Piece+Requirement"), 1);
                costs.SetValue(cost, 0);
                SetField(Component(plan, Game("Piece")), "m_resources", costs);
                // MP_Plan true marks the sapling as an unsown plan. Sowing clears it, which is
                // what the first assertion reads.
                Invoke(Zdo(plan), "Set", "MP_Plan", true);
                object held = Invoke(Component(chest, Game("Container")), "GetInventory");
                object bag = Invoke(Component(companion, Game("Container")), "GetInventory");
                // AddItem returns the added item, and its shared m_name is the name CountItems
                // matches below.
                string seed = (string)Field(Field(Invoke(held, "AddItem", "CarrotSeeds", 3, 1, 0, 0L, "", false, false, false, false), "m_shared"), "m_name");
                Invoke(bag, "AddItem", "CarrotSeeds", 3, 1, 0, 0L, "", false, false, false, false);
                Invoke(bag, "AddItem", "Cultivator", 1, 1, 0, 0L, "", false, false, false, false);
                // With this option on, seeds must come from the chest, so the bag's 3 seeds are
                // expected to stay.
                Set(options, "GardenersChestSeedsOnly", true);

                // Bound to the garden (JobKind 3) at its sign, it takes the job, then sows the plan beside it.
                _found = new[] { Component(sign, Type("UnityEngine", "UnityEngine.Collider")) };
                // This is the job RPC with kind 3 at the sign's spot. The first AfterAI takes the
                // job while HandFound hands back the sign as what the piece query finds.
                Invoke(Component(companion, Game("ZNetView")), "InvokeRPC", "MP_CompanionJob", new object[] { 3, Vector(900f, 0f, 900f) });
                Invoke(mind, "AfterAI");
                // Begin starts a Plant step on the plan piece directly, so the second AfterAI sows
                // it without the companion first having to choose it.
                Invoke(Field(mind, "_job"), "Begin", Enum.Parse(Type("CysaRa", "CysaRa.Content.JobStep"), "Plant"), Component(plan, Game("Piece")), "");
                Invoke(mind, "AfterAI");
                Assert.False((bool)Invoke(Zdo(plan), "GetBool", "MP_Plan", false), "the gardener did not sow the plan");
                // Expected counts: the chest goes from 3 to 3 − 1 = 2, and the bag stays at 3.
                Assert.Equal(2, Invoke(held, "CountItems", seed, -1, true));
                Assert.Equal(3, Invoke(bag, "CountItems", seed, -1, true));
            }
            finally
            {
                // _found is emptied and the patches removed before the option is reset and the
                // four objects destroyed, so nothing later is handed these colliders.
                _found = new object[0];
                harmony.UnpatchAll(harmony.Id);
                Set(options, "GardenersChestSeedsOnly", false);
                foreach (object thing in new[] { companion, sign, chest, plan })
                {
                    Invoke(Scene, "Destroy", thing);
                }
            }
        }

        [Fact]
        public void WhatGoesForUsLeavesABoarThatIsNotAfterTheGroupAndAnythingCloseTakesIt()
        {
            // The player's position is saved because the test moves the player, and it is put back
            // in finally.
            object was = Field(Field(LocalPlayer, "transform"), "position");
            object companion = Spawn(Vector(602f, 0f, 600f));
            object ai = Component(companion, Game("MonsterAI"));
            // The boar at x = 605 is 3 m from the companion and 5 m from the player, well inside
            // the 20 m alert range set below.
            object boar = Boar(Vector(605f, 0f, 600f));
            try
            {
                // Following the player, with the alert range the game's Dverger gives it.
                Place(LocalPlayer, Vector(600f, 0f, 600f));
                SetField(ai, "m_alertRange", 20f);
                Invoke(ai, "SetFollowTarget", Field(LocalPlayer, "gameObject"));

                // After one AfterAI with "fi=0", the AI holds no target even though the boar is in
                // range.
                Prefs(companion, "1;fi=0");
                Invoke(Component(companion, Mind), "AfterAI");
                Assert.Null(Invoke(ai, "GetTargetCreature"));

                // The same scene with "fi=1": after one AfterAI the boar's Character is the
                // target.
                Prefs(companion, "1;fi=1");
                Invoke(Component(companion, Mind), "AfterAI");
                Assert.Equal(Component(boar, Game("Character")), Invoke(ai, "GetTargetCreature"));
            }
            finally
            {
                Place(LocalPlayer, was);
                Invoke(Scene, "Destroy", companion);
                Invoke(Scene, "Destroy", boar);
            }
        }

        [Fact]
        public void AtNightASleeperSaysSoAndWalksToTheBedNearItsHome()
        {
            object env = Field(Game("EnvMan"), "instance");
            // Both debug-time fields are saved here and written back in finally, because the test
            // pins the time of day.
            object debug = Field(env, "m_debugTimeOfDay"), time = Field(env, "m_debugTime");
            object companion = Spawn(Vector(800f, 0f, 800f));
            object mind = Component(companion, Mind);
            object bed = Built("bed", Vector(810f, 0f, 800f));
            Harmony harmony = Patch();
            try
            {
                SetField(env, "m_debugTimeOfDay", true);
                // The time is pinned at 0, which this test treats as night.
                SetField(env, "m_debugTime", 0f);
                // "s=1" arrives before the AfterAI. After that call, the static IdleText for the
                // companion's ZDO gives the bedtime line.
                Prefs(companion, "1;s=1");
                Invoke(mind, "AfterAI");
                Assert.Equal("Off to bed for the night.", Invoke(Mind, "IdleText", Zdo(companion)));

                // Only now does the piece query hand back the bed, and only the companion's
                // MonsterAI has its MoveTo noted.
                _found = new[] { Component(bed, Type("UnityEngine", "UnityEngine.Collider")) };
                _walker = Component(companion, Game("MonsterAI"));
                // Idle(0.1f) returns true, and its last MoveTo aims at the bed's exact spot (810,
                // 0, 800), 10 m from the home at (800, 0, 800).
                Assert.True((bool)Invoke(mind, "Idle", 0.1f));
                Assert.Equal(Vector(810f, 0f, 800f), _walkedTo);
            }
            finally
            {
                _found = new object[0];
                // Both are cleared so NoteWalk records nothing for later tests.
                _walker = _walkedTo = null;
                harmony.UnpatchAll(harmony.Id);
                SetField(env, "m_debugTimeOfDay", debug);
                SetField(env, "m_debugTime", time);
                Invoke(Scene, "Destroy", companion);
                Invoke(Scene, "Destroy", bed);
            }
        }

        [Fact]
        public void APassiveCompanionLeavesABoarAloneThoughTheGameOrItsChoicePicksIt()
        {
            // The HouseholdControl type owns the Allowed setting. It is turned on here and off in
            // finally.
            object household = Type("CysaRa", "CysaRa.Content.HouseholdControl");
            object was = Field(Field(LocalPlayer, "transform"), "position");
            // Negative x keeps this companion and boar apart from the other boar test's spots at
            // positive x.
            object companion = Spawn(Vector(-602f, 0f, 600f));
            object ai = Component(companion, Game("MonsterAI"));
            object boar = Boar(Vector(-605f, 0f, 600f));
            try
            {
                // A follower told to take on anything close, set Passive (stance 2).
                Set(household, "Allowed", true);
                Place(LocalPlayer, Vector(-600f, 0f, 600f));
                SetField(ai, "m_alertRange", 20f);
                Invoke(ai, "SetFollowTarget", Field(LocalPlayer, "gameObject"));
                // MP_Stance 2 is written straight to the companion's ZDO.
                Invoke(Zdo(companion), "Set", "MP_Stance", 2);
                Prefs(companion, "1;fi=1");
                Invoke(Component(companion, Mind), "AfterAI");
                // "fi=1" made the boar a target in the other test, yet this Passive companion has
                // no target after AfterAI.
                Assert.Null(Invoke(ai, "GetTargetCreature"));

                // The game's own target search picks the boar; its stance drops it again.
                SetField(ai, "m_character", Component(companion, Game("Character")));
                SetField(ai, "m_targetCreature", Component(boar, Game("Character")));
                // UpdateTarget is called by reflection with the companion's Humanoid, 0.1 and two
                // false flags. The target is null afterwards, which the test reads as the stance
                // dropping the boar.
                Game("MonsterAI").GetMethod("UpdateTarget").Invoke(ai, new object[] { Component(companion, Game("Humanoid")), 0.1f, false, false });
                Assert.Null(Invoke(ai, "GetTargetCreature"));
            }
            finally
            {
                Set(household, "Allowed", false);
                Place(LocalPlayer, was);
                Invoke(Scene, "Destroy", companion);
                Invoke(Scene, "Destroy", boar);
            }
        }
    }
}
