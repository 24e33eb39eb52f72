// Tests of first-commit parts the running program never started, in the one start of the host in this process:
// a cave's dust thinned by the QoL tick, the hidden pieces put in the hammer as their setting turns on, rain wearing a
// soaked wood piece past half, a ring power cast on its key, a quiver key picking its ammo, and a mark's note in a tooltip.
using System;
using System.Collections;
using System.Linq;
using Xunit;

using static CysaRa.Tests.HostRun;

namespace CysaRa.Tests
{
    [Collection(HostRun.InProcess)]
    public class StartedPartsTests
    {
        internal const string Settings = "[0 - Features]\nLantern Ring = true\nLantern Ring powers = true\n"
            + "[1 - Quality of Life]\nCave dust and haze = 0.5\nMark explanations = true\nRing tutorial = false\n"
            + "[3 - Building]\nBuildings decay in the rain = true\nRain can wreck wood = true\n"
            + "[4 - Combat]\nAmmo quiver bar = true\nAmmo quiver key 2 = Keypad2\n"
            + "[6 - World]\nLantern Ring power 1 key = Keypad1\nLoot rarity = true\n";

        private static Type Ours(string name) => Type("CysaRa", "CysaRa.Content." + name);

        private static void Frames(int count) => Invoke(Type("UnityEngine", "UnityEngine.EngineStandIn"), "RunFrames", count, 0.02f);

        private static void Tap(string key) => Invoke(Type("UnityEngine", "UnityEngine.EngineStandIn"), "Tap", Enum.Parse(Type("UnityEngine", "UnityEngine.KeyCode"), key));

        // As the launcher's settings window does: the setting's own entry is given its new value.
        private static void Set(object setting, object value)
        {
            object entry = Field(setting, "Entry");
            entry.GetType().GetProperty("BoxedValue").SetValue(entry, value);
        }

        private static object Add(object gameObject, Type type) => Invoke(gameObject, "AddComponent", type);

        private static object Give(string name, int stack)
        {
            object prefab = Invoke(Field(Game("ObjectDB"), "instance"), "GetItemPrefab", name);
            return Invoke(LocalPlayer, "PickupPrefab", prefab, stack, false);
        }

        private static object Shared(object item) => Field(item, "m_shared");

        // A cave at the player with a dust effect in it: at 0.5 the QoL tick halves its rate, and at 1 it comes back.
        [Fact]
        public void ACavesDustThinsToTheSettingAndComesBackAtOne()
        {
            Type gameObject = Type("UnityEngine", "UnityEngine.GameObject");
            object cave = Activator.CreateInstance(gameObject, "TrollCave02");
            object dust = Activator.CreateInstance(gameObject, "cave_dust");
            try
            {
                Field(cave, "transform").GetType().GetProperty("position").SetValue(Field(cave, "transform"), Field(Field(LocalPlayer, "transform"), "position"));
                Add(cave, Game("Location"));
                Invoke(Field(dust, "transform"), "SetParent", Field(cave, "transform"), false);
                object system = Add(dust, Type("UnityEngine", "UnityEngine.ParticleSystem"));
                object emission = Field(system, "emission");
                emission.GetType().GetProperty("rateOverTimeMultiplier").SetValue(emission, 10f);
                Frames(150);
                Assert.Equal(5f, (float)Field(Field(system, "emission"), "rateOverTimeMultiplier"), 3);

                Set(Field(Ours("CaveDust"), "Amount"), 1f);
                Frames(150);
                Assert.Equal(10f, (float)Field(Field(system, "emission"), "rateOverTimeMultiplier"), 3);
            }
            finally
            {
                Invoke(Type("UnityEngine", "UnityEngine.Object"), "DestroyImmediate", cave);
                Set(Field(Ours("CaveDust"), "Amount"), 0.5f);
            }
        }

        // A Dvergr and marble piece the hammer lacks, as in the game: the setting turned on puts it in the hammer, and
        // turned off takes it out of the build menu.
        [Fact]
        public void DvergrAndMarblePiecesComeAndGoWithTheirSetting()
        {
            object prefab = Invoke(Field(Game("ZNetScene"), "instance"), "GetPrefab", "blackmarble_2x2_enforced");
            object hammer = Invoke(Field(Game("ObjectDB"), "instance"), "GetItemPrefab", "Hammer");
            var pieces = (IList)Field(Field(Shared(Field(Component(hammer, Game("ItemDrop")), "m_itemData")), "m_buildPieces"), "m_pieces");
            pieces.Remove(prefab);
            Invoke(Field(Ours("HiddenPieces"), "Vanilla"), "Remove", prefab);
            if (Component(prefab, Game("WearNTear")) == null) Add(prefab, Game("WearNTear"));
            object setting = Field(Type("CysaRa", "CysaRa.Plugin"), "DvergrAndMarblePiecesEnabled");
            object piece = Component(prefab, Game("Piece"));

            Set(setting, true);
            Frames(20);
            Assert.Contains(prefab, pieces.Cast<object>());
            Assert.True((bool)Field(piece, "m_enabled"), "the marble piece is not in the build menu");

            Set(setting, false);
            Frames(20);
            Assert.False((bool)Field(piece, "m_enabled"), "the marble piece stayed in the build menu");
        }

        // A wood wall at 40% that the game's rain wear reaches, soaked in the rain: a minute on, its wear takes another 5%.
        [Fact]
        public void RainKeepsWearingASoakedWoodPiecePastHalf()
        {
            object zdo = Invoke(Field(Game("ZDOMan"), "instance"), "CreateNewZDO", Vector(-4f, 0f, -4f), Hash("woodwall"));
            object wall = Invoke(Field(Game("ZNetScene"), "instance"), "CreateObject", zdo);
            object env = Field(Game("EnvMan"), "instance");
            try
            {
                object wear = Add(wall, Game("WearNTear"));
                wear.GetType().GetMethod("ApplyDamage").Invoke(wear, new object[] { 60f, null });
                SetField(wear, "m_rainWet", true);
                SetField(env, "m_debugEnv", "Rain");
                Frames(2);

                Invoke(wear, "UpdateWear", 1000f);
                Invoke(wear, "UpdateWear", 1061f);

                Assert.Equal(0.35f, (float)Invoke(wear, "GetHealthPercentage"), 3);
            }
            finally
            {
                SetField(env, "m_debugEnv", "");
                Invoke(Field(Game("ZNetScene"), "instance"), "Destroy", wall);
            }
        }

        // A violet ring worn by a player who woke it, with power 1 on Keypad1: the key casts its spark, which spends charge,
        // and the tooltip names the key.
        [Fact]
        public void ARingPowerKeyCastsAndTheTooltipNamesIt()
        {
            Type charge = Type("CysaRa", "CysaRa.Content.LanternCharge");
            object ring = Give("MP_LanternRing_Green", 1);
            var kept = (IDictionary)Field(LocalPlayer, "m_customData");
            try
            {
                kept["mp_lr_colour"] = "5";
                ((IDictionary)Field(ring, "m_customData"))["mp_lr_colour"] = "5";
                Invoke(LocalPlayer, "EquipItem", ring, true);
                Frames(2);
                float before = (float)Invoke(charge, "Now", LocalPlayer);
                Tap("Keypad1");
                Frames(2);
                Assert.True((float)Invoke(charge, "Now", LocalPlayer) < before, "the power key cast nothing");
                Assert.Contains("Spark: Num 1", (string)Invoke(ring, "GetTooltip", -1));
            }
            finally
            {
                kept.Remove("mp_lr_colour");
                Invoke(LocalPlayer, "UnequipItem", ring, false);
                Invoke(Invoke(LocalPlayer, "GetInventory"), "RemoveItem", ring);
                Frames(2);
            }
        }

        // A bow held with wood and flint arrows carried: the second quiver key picks the flint arrows.
        [Fact]
        public void AQuiverKeyPicksTheAmmoInItsPlace()
        {
            object bow = Give("Bow", 1);
            object wood = Give("ArrowWood", 20);
            object flint = Give("ArrowFlint", 20);
            try
            {
                foreach (object item in new[] { bow, wood, flint })
                {
                    SetField(Shared(item), "m_ammoType", "$ammo_arrows");
                }
                Invoke(LocalPlayer, "EquipItem", bow, true);
                Invoke(LocalPlayer, "EquipItem", wood, true);
                Frames(2);
                Tap("Keypad2");
                Frames(2);
                Assert.Same(flint, Invoke(LocalPlayer, "GetAmmoItem"));
            }
            finally
            {
                foreach (object item in new[] { bow, wood, flint })
                {
                    SetField(Shared(item), "m_ammoType", "");
                    Invoke(LocalPlayer, "UnequipItem", item, false);
                    Invoke(Invoke(LocalPlayer, "GetInventory"), "RemoveItem", item);
                }
                Frames(2);
            }
        }

        // A sword with a burning mark: with Mark explanations on, its tooltip tells in words what the mark does.
        [Fact]
        public void AMarksNoteShowsUnderItInTheTooltip()
        {
            object sword = Give("SwordIron", 1);
            try
            {
                ((IDictionary)Field(sword, "m_customData"))["MP_Rarity"] = "3;-1;-1;-1;0|brn:10";
                string tooltip = (string)Invoke(sword, "GetTooltip", -1);
                Assert.Contains("add fire worth a quarter of its damage", tooltip);
                Assert.DoesNotContain("marknote_brn", tooltip);
            }
            finally
            {
                Invoke(Invoke(LocalPlayer, "GetInventory"), "RemoveItem", sword);
            }
        }
    }
}
