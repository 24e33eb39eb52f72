// Tests of first-commit parts that nothing called, joined where the game does what their names say: the sealed tint put
// back after a highlight, a chick's record as it hatches, a tame's hit points set up anew, a ride step, a pet, a meal, a
// fight and a birth training or passing on a tame's skills, sturdy steep beams standing aside for another mod, a
// companion called back with the looks and name it was given, and a crop's row planted by the click that places it, at the
// spacing its preview shows.
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using Xunit;

using static CysaRa.Tests.HostRun;

namespace CysaRa.Tests
{
    [Collection(HostRun.InProcess)]
    public class UncalledPartsTests
    {
        /// <summary>
        /// Config text in the same section-and-key form the other test classes use. It turns on the
        /// features these tests exercise: tar and resin sealing, sturdy steep beams, planting rows,
        /// tame skills, and skills passing to offspring.
        /// </summary>
        internal const string Settings = "[3 - Building]\nWaterproof pieces with tar or resin = true\nSturdy steep beams = true\n"
            + "[5 - Production]\nPlanting row length = 3\n[6 - World]\nTame skills = true\nTame skills pass to offspring = true\n";

        /// <summary>
        /// Resolves a type by its full name under CysaRa.Content in the CysaRa assembly, so the
        /// tests reach the mod's classes without referencing them directly.
        /// </summary>
        private static Type Ours(string name) => Type("CysaRa", "CysaRa.Content." + name);

        /// <summary>
        /// Calls AddComponent through reflection and returns the new component, so callers can set
        /// its fields.
        /// </summary>
        private static object Add(object gameObject, Type type) => Invoke(gameObject, "AddComponent", type);

        /// <summary>
        /// Builds a UnityEngine.GameObject through its name-taking constructor.
        /// </summary>
        private static object NewObject(string name) => Activator.CreateInstance(Type("UnityEngine", "UnityEngine.GameObject"), name);

        // A wild boar made from its world data as the game loads one, owned here.
        private static object Boar()
        {
            // Each call makes a fresh world record for the Boar prefab at the same spot, so every
            // test gets its own boar rather than sharing one.
            object zdo = Invoke(Field(Game("ZDOMan"), "instance"), "CreateNewZDO", Vector(6f, 0f, 6f), Hash("Boar"));
            object made = Invoke(Field(Game("ZNetScene"), "instance"), "CreateObject", zdo);
            // Fails at this point with a readable message, rather than later on a null component.
            Assert.True(made != null, "no boar was made from its world data");
            // Returns the Character component, not the GameObject, since the tests call SetLevel,
            // Damage and SetTamed on it.
            return Component(made, Game("Character"));
        }

        /// <summary>
        /// Goes from the component to its GameObject's ZNetView and then its ZDO, where the MP_
        /// keys the assertions read are kept.
        /// </summary>
        private static object Zdo(object component) => Invoke(Component(Field(component, "gameObject"), Game("ZNetView")), "GetZDO");

        [Fact]
        public void ASealedPieceTakesItsTintBackAfterAHighlightResetsIt()
        {
            // Creates a MaterialMan only when none exists, so a later run in the same process
            // reuses the first one.
            if (Field(Game("MaterialMan"), "instance") == null) Add(NewObject("_MaterialMan"), Game("MaterialMan"));
            object materials = Field(Game("MaterialMan"), "instance");
            object gameObject = NewObject("sealed_wall");
            object piece = Add(gameObject, Game("Piece"));
            object wear = Add(gameObject, Game("WearNTear"));
            // Tint applies the sealed colour under ColorId; ResetValue then wipes it, leaving the
            // piece as a highlight reset would leave it.
            Invoke(Ours("RainWreck"), "Tint", piece);
            int colour = (int)Field(Ours("RainWreck"), "ColorId");
            Invoke(materials, "ResetValue", gameObject, colour);

            // The game's own call; the assertions below only pass if the mod puts the tint back at
            // this point.
            Invoke(wear, "ResetHighlight");

            // The third slot receives GetValue's out parameter; reflection writes the read colour
            // into read[2].
            object[] read = { gameObject, colour, null };
            // GetValue is generic, so it is closed over Color before it is invoked.
            MethodInfo get = materials.GetType().GetMethod("GetValue").MakeGenericMethod(Type("UnityEngine", "UnityEngine.Color"));
            Assert.True((bool)get.Invoke(materials, read), "the sealed tint did not come back after the highlight");
            Assert.Equal(Field(Ours("RainWreck"), "SealTint"), read[2]);
        }

        [Fact]
        public void AChickWhoseLevelIsSetAsItsEggHatchesIsRecordedAsHatched()
        {
            object chick = Boar();
            object egg = Add(NewObject("egg"), Game("EggGrow"));
            // A non-null TameFamily.Egg is what marks the next SetLevel as a hatching.
            SetField(Ours("TameFamily"), "Egg", egg);
            try
            {
                Invoke(chick, "SetLevel", 2);
            }
            finally
            {
                // Cleared in finally so that later tests' SetLevel calls are not taken as
                // hatchings.
                SetField(Ours("TameFamily"), "Egg", null);
            }
            // Hatched is recorded as 3 here, against 2 for a birth in the young-one test below.
            Assert.Equal(3, Invoke(Zdo(chick), "GetInt", "MP_TW_How", 0));
        }

        [Fact]
        public void HitPointsSetUpAnewLeaveNoOldScaleKept()
        {
            object boar = Boar();
            // A stale scale of 1.5 is planted first, so the test can see SetupMaxHealth put it
            // back to 1.
            Invoke(Zdo(boar), "Set", "MP_TS_Hp", 1.5f);
            Invoke(boar, "SetupMaxHealth");
            Assert.Equal(1f, Invoke(Zdo(boar), "GetFloat", "MP_TS_Hp", 0f));
        }

        [Fact]
        public void ARideStepStartsTheMountsRideClock()
        {
            object boar = Boar();
            // A component added at run time has no m_character, so the rider's character is set by
            // hand on the next line.
            object saddle = Add(Field(boar, "gameObject"), Game("Sadle"));
            SetField(saddle, "m_character", boar);
            // One riding step of 0.1 s is enough for the saddle's instance ID to appear as a key
            // in RideClock.
            Invoke(saddle, "UpdateRiding", 0.1f);
            IDictionary clock = (IDictionary)Field(Type("CysaRa", "CysaRa.Content.TameSkills"), "RideClock");
            Assert.True(clock.Contains(Invoke(saddle, "GetInstanceID")), "the ride step was not counted");
        }

        // A tamed boar whose five skills were rolled at the given value.
        private static object Tame(float skill)
        {
            object boar = Boar();
            Invoke(boar, "SetTamed", true);
            // All five skills start at the same value, so any single one rising above it shows
            // that training happened.
            foreach (string key in new[] { "MP_TS_Vit", "MP_TS_Str", "MP_TS_Swi", "MP_TS_End", "MP_TS_Tou" })
                Invoke(Zdo(boar), "Set", key, skill);
            return boar;
        }

        /// <summary>
        /// Reads with a default of 0, so a missing key reads as untrained.
        /// </summary>
        private static float Skill(object boar, string key) => (float)Invoke(Zdo(boar), "GetFloat", key, 0f);

        private static object Tameable(object boar) => Component(Field(boar, "gameObject"), Game("Tameable"));

        [Fact]
        public void PettingATameTrainsItsSkills()
        {
            object boar = Tame(30f);
            // Interact is called with both flags false, as a plain press on the tame.
            Invoke(Tameable(boar), "Interact", LocalPlayer, false, false);
            Assert.True(Skill(boar, "MP_TS_Vit") > 30f, "the pet trained nothing");
        }

        [Fact]
        public void ATamesHoverCarriesItsSkillLine()
        {
            object tameable = Tameable(Tame(30f));
            // Hover gives the skill line on its own; the game's hover text must end with that
            // line, after a newline.
            string line = (string)Invoke(Ours("TameSkills"), "Hover", tameable);
            Assert.False(string.IsNullOrEmpty(line), "the tame has no skill line");
            Assert.EndsWith("\n" + line, (string)Invoke(tameable, "GetHoverText"));
        }

        [Fact]
        public void FeedingATameTrainsItsSkills()
        {
            object boar = Tame(30f);
            // Only Swi is checked after the meal; the pet test checks Vit instead.
            Invoke(Tameable(boar), "OnConsumedItem");
            Assert.True(Skill(boar, "MP_TS_Swi") > 30f, "the meal trained nothing");
        }

        [Fact]
        public void AFightTrainsATamesStrengthAndToughness()
        {
            object tame = Tame(30f);
            object wild = Boar();
            // Each HitData carries 1 point of damage. The tame is the attacker here, which should
            // raise its strength.
            object dealt = Activator.CreateInstance(Game("HitData"), 1f);
            Invoke(dealt, "SetAttacker", tame);
            Invoke(wild, "Damage", dealt);
            Assert.True(Skill(tame, "MP_TS_Str") > 30f, "the tame's hit trained no strength");

            // The same 1 point hit now lands on the tame, which should raise its toughness.
            object taken = Activator.CreateInstance(Game("HitData"), 1f);
            Invoke(taken, "SetAttacker", wild);
            float health = (float)Invoke(tame, "GetHealth");
            Invoke(tame, "Damage", taken);
            Assert.True(Skill(tame, "MP_TS_Tou") > 30f, "the hit taken trained no toughness");
            // Of that 1 point, the loss must fall between 0.01 and 0.999. So toughness cut the hit
            // without cancelling it.
            Assert.InRange(health - (float)Invoke(tame, "GetHealth"), 0.01f, 0.999f);
        }

        [Fact]
        public void AYoungOneBornOfTamesTakesItsParentsSkills()
        {
            object mother = Tame(80f);
            // The mother is at generation 2 with all skills at 80. The mate record holds five
            // values of 60 and two more fields.
            Invoke(Zdo(mother), "Set", "MP_TS_Gen", 2);
            Invoke(Zdo(mother), "Set", "MP_TS_Mate", "60;60;60;60;60;0;4");
            object child = Boar();
            Type skills = Ours("TameSkills");
            // Setting Mother and MotherBreeding marks the next SetLevel as a birth from this
            // mother. All three statics are reset in finally.
            SetField(skills, "Mother", mother);
            SetField(skills, "MotherBreeding", Component(Field(mother, "gameObject"), Game("Procreation")));
            try
            {
                // The game levels its offspring as Procreate brings it.
                Invoke(child, "SetLevel", 1);
            }
            finally
            {
                SetField(skills, "Mother", null);
                SetField(skills, "MotherBreeding", null);
                SetField(skills, "Born", false);
            }
            // Generation 5 comes from the mother's record and the mate record.
            Assert.Equal(5, Invoke(Zdo(child), "GetInt", "MP_TS_Gen", 0));
            // The child's vitality must land between 65 and 75, which lies between the mate's 60
            // and the mother's 80.
            Assert.InRange(Skill(child, "MP_TS_Vit"), 65f, 75f);
            Assert.Equal(2, Invoke(Zdo(child), "GetInt", "MP_TW_How", 0));
        }

        [Fact]
        public void SturdySteepBeamsStandAsideWhileAnotherModHoldsPieces()
        {
            Type beams = Ours("SteepBeams");
            // The beams start on, from the settings above.
            Assert.True((bool)Field(beams, "On"));
            // PretendFor makes StepAside behave as though another mod handles steep beams.
            Invoke(Type("CysaRa", "CysaRa.StepAside"), "PretendFor", "steep_beams", true);
            try
            {
                Assert.False((bool)Field(beams, "On"), "steep beams kept holding pieces while another mod does");
            }
            finally
            {
                // Undone in finally so that later tests see the beams on.
                Invoke(Type("CysaRa", "CysaRa.StepAside"), "PretendFor", "steep_beams", false);
            }
            // The beams being on again shows that On is read live rather than fixed when it first
            // went off.
            Assert.True((bool)Field(beams, "On"));
        }

        [Fact]
        public void ACompanionCalledAgainComesBackWithTheLooksAndNameItWasGiven()
        {
            IDictionary record = (IDictionary)Field(LocalPlayer, "m_customData");
            // The horn should restore name Astrid, model index 1 and hair 7, as the assertions
            // below check.
            record["MP_CompanionLook_0"] = "Astrid|1|7|8|0.5,0.4,0.3|0.2,0.1,0";
            object limit = Field(Field(Type("CysaRa", "CysaRa.Plugin"), "CompanionLimit"), "Entry");
            PropertyInfo boxed = limit.GetType().GetProperty("BoxedValue");
            object had = boxed.GetValue(limit);
            // The companion limit is raised to 50 so the horn is not refused. The old value is put
            // back in finally.
            boxed.SetValue(limit, 50);
            Type mind = Ours("CompanionBehaviour");
            // Counting first lets Skip(before) isolate the companion this horn calls.
            int before = ((IEnumerable)Field(mind, "All")).Cast<object>().Count();

            // The warrior's horn, used from the sea's surface, where the stand-in puts a companion.
            object inventory = Invoke(LocalPlayer, "GetInventory");
            object item = Invoke(inventory, "AddItem", "MP_CompanionHorn", 1, 1, 0, 0L, "", false, false, false, false);
            object transform = Field(LocalPlayer, "transform");
            PropertyInfo position = transform.GetType().GetProperty("position");
            object was = position.GetValue(transform);
            // The player is moved to water level, matching the comment above. The old position is
            // restored in finally before any assertion can fail.
            position.SetValue(transform, Vector(0f, (float)Field(Field(Game("ZoneSystem"), "instance"), "m_waterLevel"), 0f));
            try
            {
                Invoke(LocalPlayer, "UseItem", inventory, item, false);
            }
            finally
            {
                position.SetValue(transform, was);
                boxed.SetValue(limit, had);
                record.Remove("MP_CompanionLook_0");
            }

            // Single requires exactly one companion added after the earlier count, and it must sit
            // at the end of All.
            object companion = Field(((IEnumerable)Field(mind, "All")).Cast<object>().Skip(before).Single(), "gameObject");
            try
            {
                object zdo = Invoke(Component(companion, Game("ZNetView")), "GetZDO");
                Assert.Equal("Astrid", Invoke(zdo, "GetString", "MP_CompanionName", ""));
                Assert.Equal("Astrid", Field(Component(companion, Game("Character")), "m_name"));
                Assert.Equal(1, Invoke(zdo, "GetInt", (int)Field(Game("ZDOVars"), "s_modelIndex"), 0));
                Assert.Equal(7, Invoke(zdo, "GetInt", (int)Field(Game("ZDOVars"), "s_hairItem"), 0));
            }
            finally
            {
                // Sent off again, so the player's one companion is free for the other tests' horns.
                Invoke(Field(Game("ZNetScene"), "instance"), "Destroy", companion);
                // DestroyImmediate follows the network Destroy so the object is gone before the
                // next test runs.
                Invoke(Type("UnityEngine", "UnityEngine.Object"), "DestroyImmediate", companion);
            }
        }

        [Fact]
        public void TheClickThatPlacesACropPlantsTheRestOfItsRow()
        {
            // The player's row made three long, as the wheel makes it with the cultivator in hand.
            Type area = Ours("AreaSize");
            // Kind and Grow are non-public, so both are found with explicit binding flags.
            object planting = Enum.Parse(area.GetNestedType("Kind", BindingFlags.NonPublic), "Planting");
            MethodInfo grow = area.GetMethod("Grow", BindingFlags.NonPublic | BindingFlags.Static);
            // A step of 2 is undone by -2 in finally, so other tests keep the row length they
            // started with.
            grow.Invoke(null, new object[] { null, planting, 2 });
            object player = LocalPlayer;
            // The piece comes from the scene's sapling_carrot prefab. The ghost is a bare object
            // standing where the preview would be.
            object piece = Component(Invoke(Field(Game("ZNetScene"), "instance"), "GetPrefab", "sapling_carrot"), Game("Piece"));
            object ghost = NewObject("sapling_carrot_ghost");
            object centre = Vector(12f, 0f, 12f);
            object turn = Field(Type("UnityEngine", "UnityEngine.Quaternion"), "identity");
            PropertyInfo at = Field(ghost, "transform").GetType().GetProperty("position");
            at.SetValue(Field(ghost, "transform"), centre);
            // The game's world has ground everywhere; the stand-in's has none until a piece of it is made.
            object ground = NewObject("ground");
            at.SetValue(Field(ground, "transform"), centre);
            Add(ground, Game("Heightmap"));
            // The player's ghost and yaw are saved and swapped in, then put back in finally,
            // because PlacePiece reads both.
            object oldGhost = Field(player, "m_placementGhost");
            object oldYaw = Field(player, "m_lookYaw");
            SetField(player, "m_placementGhost", ghost);
            SetField(player, "m_lookYaw", turn);
            // Picks the generic, parameterless FindObjectsOfType overload and closes it over
            // Plant, to list every plant before and after.
            MethodInfo all = Type("UnityEngine", "UnityEngine.Object").GetMethods().First(method => method.Name == "FindObjectsOfType"
                && method.IsGenericMethod && method.GetParameters().Length == 0).MakeGenericMethod(Game("Plant"));
            var before = ((IEnumerable)all.Invoke(null, null)).Cast<object>().ToList();
            try
            {
                Invoke(player, "PlacePiece", piece, centre, turn, false, false);
            }
            finally
            {
                SetField(player, "m_placementGhost", oldGhost);
                SetField(player, "m_lookYaw", oldYaw);
                grow.Invoke(null, new object[] { null, planting, -2 });
                Invoke(Type("UnityEngine", "UnityEngine.Object"), "DestroyImmediate", ground);
            }
            // Plants within 0.3 m of the centre are dropped as the clicked crop itself. Only the
            // row's other crops are counted.
            var beside = ((IEnumerable)all.Invoke(null, null)).Cast<object>().Except(before)
                .Select(plant => (float)Invoke(Type("UnityEngine", "UnityEngine.Vector3"), "Distance", at.GetValue(Field(plant, "transform")), centre))
                .Where(distance => distance > 0.3f).ToList();
            Assert.True(beside.Count == 2, "the row's two spots beside the clicked crop hold " + beside.Count + " crops");
        }

        [Fact]
        public void WithTheBuildingGridOnTheRowIsPlantedAtTheSpacingItsPreviewShows()
        {
            // The same row of three as above, now with the building grid on, where the preview spans whole grid cells.
            Type area = Ours("AreaSize");
            object planting = Enum.Parse(area.GetNestedType("Kind", BindingFlags.NonPublic), "Planting");
            MethodInfo grow = area.GetMethod("Grow", BindingFlags.NonPublic | BindingFlags.Static);
            // Both the grid setting and WorldGrid's private _on flag are saved, switched on, and
            // restored in finally.
            object gridEntry = Field(Field(Type("CysaRa", "CysaRa.Plugin"), "WorldGridEnabled"), "Entry");
            PropertyInfo boxed = gridEntry.GetType().GetProperty("BoxedValue");
            object gridWas = boxed.GetValue(gridEntry);
            object onWas = Field(Ours("WorldGrid"), "_on");
            grow.Invoke(null, new object[] { null, planting, 2 });
            boxed.SetValue(gridEntry, true);
            SetField(Ours("WorldGrid"), "_on", true);
            object player = LocalPlayer;
            object piece = Component(Invoke(Field(Game("ZNetScene"), "instance"), "GetPrefab", "sapling_carrot"), Game("Piece"));
            object ghost = NewObject("sapling_carrot_ghost");
            object centre = Vector(40f, 0f, 40f);
            object turn = Field(Type("UnityEngine", "UnityEngine.Quaternion"), "identity");
            PropertyInfo at = Field(ghost, "transform").GetType().GetProperty("position");
            at.SetValue(Field(ghost, "transform"), centre);
            object ground = NewObject("ground");
            at.SetValue(Field(ground, "transform"), centre);
            Add(ground, Game("Heightmap"));
            object oldGhost = Field(player, "m_placementGhost");
            object oldYaw = Field(player, "m_lookYaw");
            SetField(player, "m_placementGhost", ghost);
            SetField(player, "m_lookYaw", turn);
            MethodInfo all = Type("UnityEngine", "UnityEngine.Object").GetMethods().First(method => method.Name == "FindObjectsOfType"
                && method.IsGenericMethod && method.GetParameters().Length == 0).MakeGenericMethod(Game("Plant"));
            var before = ((IEnumerable)all.Invoke(null, null)).Cast<object>().ToList();
            // Declared outside the try so the spacing is still readable after the finally block.
            float shown;
            try
            {
                // The spacing the preview uses for a row of 3 is read before placing, so the row
                // can be checked against it.
                shown = (float)Field(Invoke(Ours("Planting"), "LayoutFor", player, ghost,
                    Component(Field(piece, "gameObject"), Game("Plant")), 3, 1), "Spacing");
                Invoke(player, "PlacePiece", piece, centre, turn, false, false);
            }
            finally
            {
                SetField(player, "m_placementGhost", oldGhost);
                SetField(player, "m_lookYaw", oldYaw);
                grow.Invoke(null, new object[] { null, planting, -2 });
                boxed.SetValue(gridEntry, gridWas);
                SetField(Ours("WorldGrid"), "_on", onWas);
                Invoke(Type("UnityEngine", "UnityEngine.Object"), "DestroyImmediate", ground);
            }
            var beside = ((IEnumerable)all.Invoke(null, null)).Cast<object>().Except(before)
                .Select(plant => (float)Invoke(Type("UnityEngine", "UnityEngine.Vector3"), "Distance", at.GetValue(Field(plant, "transform")), centre))
                .Where(distance => distance > 0.3f).ToList();
            Assert.True(beside.Count == 2, "the row's two spots beside the clicked crop hold " + beside.Count + " crops");
            // Every neighbour must sit at the shown spacing. With 1.5 m shown, both crops are 1.5
            // m away, one on each side of the clicked crop.
            Assert.All(beside, distance => Assert.True(Math.Abs(distance - shown) < 0.01f,
                "a crop was planted " + distance + " m from the clicked one, where the preview showed " + shown + " m"));
        }
    }
}
