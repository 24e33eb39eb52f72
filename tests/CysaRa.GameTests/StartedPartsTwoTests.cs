// First-commit parts that nothing started, reached where the program now starts them, in the one start of the host in
// this process: the raven's tick, the belt lantern's colour, a kin's name, the see-through sails and the echo powers of a
// heavy attack and a block.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Xunit;

using static CysaRa.Tests.HostRun;

namespace CysaRa.Tests
{
    [Collection(HostRun.InProcess)]
    public class StartedPartsTwoTests
    {
        private static Type Ours(string name) => Type("CysaRa", "CysaRa.Content." + name);

        private static void Frames(int count) => Invoke(Type("UnityEngine", "UnityEngine.EngineStandIn"), "RunFrames", count, 0.02f);

        // A setting's entry in cysara.cfg, changed as a player changes it.
        private static void Set(object setting, object value)
        {
            object entry = Field(setting, "Entry");
            entry.GetType().GetProperty("BoxedValue").SetValue(entry, value);
        }

        private static object Made(string prefab, float x) => Invoke(Field(Game("ZNetScene"), "instance"), "CreateObject",
            Invoke(Field(Game("ZDOMan"), "instance"), "CreateNewZDO", Vector(x, 0f, -300f), Hash(prefab)));

        private static void Gone(object made) => Invoke(Field(Game("ZNetScene"), "instance"), "Destroy", made);

        private static object Add(object gameObject, string type) =>
            gameObject.GetType().GetMethod("AddComponent", new[] { typeof(Type) }).Invoke(gameObject, new object[] { Type("UnityEngine", type) });

        // With supporter legendaries in loot, the raven's tick runs the caches, whose server side then knows the homes.
        [Fact]
        public void TheRavensTickRunsTheCaches()
        {
            object loot = Field(Ours("SupporterLegendaries"), "InLoot");
            Set(loot, true);
            try
            {
                Frames(120);
                Assert.True((bool)Field(Ours("LegendCaches"), "Known"), "the caches' server tick never ran");
            }
            finally
            {
                Set(loot, false);
            }
        }

        // The belt lantern's light takes the colour chosen in "Hip lantern colour", and takes it again when it changes.
        [Fact]
        public void TheBeltLanternsLightTakesTheChosenColour()
        {
            object prefab = Invoke(Field(Game("ObjectDB"), "instance"), "GetItemPrefab", "MP_HipLantern");
            object light = Add(Field(Invoke(Field(prefab, "transform"), "Find", "attach_Hips"), "gameObject"), "UnityEngine.Light");
            object colour = Field(Ours("LanternBelt"), "Colour");
            object lantern = Invoke(LocalPlayer, "PickupPrefab", prefab, 0, false);
            try
            {
                Invoke(LocalPlayer, "ToggleEquipped", lantern);
                foreach (var chosen in new[] { ("Red", 4), ("Blue", 7) })
                {
                    Set(colour, chosen.Item1);
                    Frames(20);
                    object model = Field(Invoke(Field(LocalPlayer, "transform"), "Find", "Hips/hip_lantern_on_belt"), "gameObject");
                    object shown = Component(model, Type("UnityEngine", "UnityEngine.Light"));
                    Assert.Equal(Invoke(Ours("LanternBelt"), "Tint", chosen.Item2), Field(shown, "color"));
                }
            }
            finally
            {
                Set(colour, "Warm");
                Invoke(Invoke(LocalPlayer, "GetInventory"), "RemoveItem", lantern);
                Invoke(Type("UnityEngine", "UnityEngine.Object"), "DestroyImmediate", light);
                Frames(20);
            }
        }

        // A split half's hover name is its kin name.
        [Fact]
        public void ASplitHalfIsNamedAsKin()
        {
            object zdo = Invoke(Field(Game("ZDOMan"), "instance"), "CreateNewZDO", Vector(-330f, 0f, -300f), Hash("Greydwarf"));
            Invoke(zdo, "Set", "MP_TraitKin", 1);
            object half = Invoke(Field(Game("ZNetScene"), "instance"), "CreateObject", zdo);
            try
            {
                Assert.StartsWith("Split ", (string)Invoke(Component(half, Game("Character")), "GetHoverName"));
            }
            finally
            {
                Gone(half);
            }
        }

        // "See through sails" at 0.5 makes the sails of a ship afloat half clear.
        [Fact]
        public void SeeThroughSailsMakesTheSailsHalfClear()
        {
            object ship = Made("Karve", -340f);
            object sail = Activator.CreateInstance(Type("UnityEngine", "UnityEngine.GameObject"), "sail");
            object cloth = Add(sail, "UnityEngine.MeshRenderer");
            object material = Activator.CreateInstance(Type("UnityEngine", "UnityEngine.Material"), "sail");
            Invoke(material, "SetColor", "_Color", Field(Type("UnityEngine", "UnityEngine.Color"), "white"));
            cloth.GetType().GetProperty("sharedMaterial").SetValue(cloth, material);
            SetField(Component(ship, Game("Ship")), "m_sailObject", sail);
            object sails = Field(Type("CysaRa", "CysaRa.Plugin"), "SeeThroughSails");
            Set(sails, 0.5f);
            try
            {
                object block = Activator.CreateInstance(Type("UnityEngine", "UnityEngine.MaterialPropertyBlock"));
                Invoke(cloth, "GetPropertyBlock", block);
                Assert.Equal(0.5f, (float)Field(Invoke(block, "GetColor", "_Color"), "a"), 3);
            }
            finally
            {
                Set(sails, 0f);
                Gone(ship);
            }
        }

        // A legend carrying one echo power, on a sword of its own in the player's hand, since this build ships no legends.
        private static object Wield(string power, string kind, out object sword)
        {
            object legend = Activator.CreateInstance(Ours("Legend"), true);
            SetField(legend, "Id", "test_" + power);
            SetField(legend, "Token", "$test_" + power);
            object rule = Invoke(Activator.CreateInstance(Ours(kind), true), "Attach", legend, new Dictionary<string, object>(), new List<string>());
            ((IDictionary)Field(legend, "Classes"))[power] = rule;
            ((IDictionary)Field(Ours("SupporterLegendaries"), "ByToken"))["$test_" + power] = legend;
            sword = Invoke(LocalPlayer, "PickupPrefab", Invoke(Field(Game("ObjectDB"), "instance"), "GetItemPrefab", "SwordIron"), 0, false);
            object shared = Activator.CreateInstance(Game("ItemDrop+ItemData+SharedData"));
            SetField(shared, "m_name", "$test_" + power);
            SetField(shared, "m_itemType", Enum.Parse(Game("ItemDrop+ItemData+ItemType"), "OneHandedWeapon"));
            SetField(shared, "m_attack", Activator.CreateInstance(Game("Attack")));
            SetField(shared, "m_secondaryAttack", Activator.CreateInstance(Game("Attack")));
            SetField(sword, "m_shared", shared);
            Assert.True((bool)Invoke(LocalPlayer, "EquipItem", sword, true));
            return rule;
        }

        private static void Drop(string power, object sword)
        {
            ((IDictionary)Field(Ours("SupporterLegendaries"), "ByToken")).Remove("$test_" + power);
            Invoke(LocalPlayer, "UnequipItem", sword, false);
            Invoke(Invoke(LocalPlayer, "GetInventory"), "RemoveItem", sword);
        }

        // A heavy attack, started as the game starts a player's, fires the echo rule of a secondary attack.
        [Fact]
        public void AHeavyAttackFiresTheEchoPowers()
        {
            object rule = Wield("helsjon", "HelsjonClass", out object sword);
            try
            {
                Assert.True((bool)Game("Humanoid").GetMethod("StartAttack").Invoke(LocalPlayer, new object[] { null, true }));
                Assert.Equal(1, (int)Field(rule, "Fired"));
            }
            finally
            {
                Drop("helsjon", sword);
            }
        }

        // Standing in for the game's block that held.
        private static bool Held(ref bool __result)
        {
            __result = true;
            return false;
        }

        // Every third block that holds fires the block echo.
        [Fact]
        public void BlocksFireTheEchoPowers()
        {
            object rule = Wield("eldbrot", "EldbrotClass", out object sword);
            object foe = Made("Greydwarf", -360f);
            var harmony = new Harmony("cysara.tests.startedpartstwo.block");
            harmony.Patch(AccessTools.Method(Game("Humanoid"), "BlockAttack"),
                prefix: new HarmonyMethod(typeof(StartedPartsTwoTests).GetMethod(nameof(Held), BindingFlags.NonPublic | BindingFlags.Static)) { priority = Priority.Last });
            try
            {
                for (int i = 0; i < 3; i++)
                {
                    Game("Humanoid").GetMethod("BlockAttack").Invoke(LocalPlayer, new[] { Activator.CreateInstance(Game("HitData")), Component(foe, Game("Character")) });
                }
                Assert.Equal(1, (int)Field(rule, "Fired"));
            }
            finally
            {
                harmony.UnpatchAll(harmony.Id);
                Drop("eldbrot", sword);
                Gone(foe);
            }
        }
    }
}
