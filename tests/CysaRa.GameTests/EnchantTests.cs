// The enchanting table in the one start of the host in this process: the bench opened at a table beside the player, its
// Confirm paying for a raise, and an enchanting key doing what its button does.
using System;
using System.Linq;
using Xunit;

using static CysaRa.Tests.HostRun;

namespace CysaRa.Tests
{
    [Collection(HostRun.InProcess)]
    public class EnchantTests
    {
        internal const string Settings = "[5 - Production]\nEnchant raise key = Keypad7\n[6 - World]\nLoot rarity = true\nLoot rarity more marks = true\nEnchanting = true\n";

        private static Type Panel => Type("CysaRa", "CysaRa.Content.EnchantPanel");

        private static void Frames(int count) => Invoke(Type("UnityEngine", "UnityEngine.EngineStandIn"), "RunFrames", count, 0.02f);

        private static object Give(string name, int stack)
        {
            object prefab = Invoke(Field(Game("ObjectDB"), "instance"), "GetItemPrefab", name);
            return Invoke(LocalPlayer, "PickupPrefab", prefab, stack, false);
        }

        // The last button of the bench whose words start so (the actions come after the window's own Craft and Enchant), clicked.
        private static void Click(string words)
        {
            Type button = Type("UnityEngine", "UnityEngine.UI.Button");
            var buttons = (Array)Invoke(Field(Panel, "_panel"), "GetComponentsInChildren", button);
            object found = buttons.Cast<object>().Last(each => Invoke(Field(each, "gameObject"), "GetComponentInChildren",
                Type("UnityEngine", "UnityEngine.UI.Text")) is object text && ((string)Field(text, "text")).StartsWith(words, StringComparison.Ordinal));
            Invoke(Field(found, "onClick"), "Invoke");
            Frames(2);
        }

        // A table a little way off, the player at it with the inventory open, the Enchant tab clicked and the item laid in
        // the slot; then the test, and all of it taken away again.
        private static void AtTheBench(object item, Action test)
        {
            Type unityObject = Type("UnityEngine", "UnityEngine.Object");
            object prefab = Invoke(Field(Game("ZNetScene"), "instance"), "GetPrefab", "MP_EnchantTable");
            object table = unityObject.GetMethod("Instantiate", new[] { unityObject }).Invoke(null, new[] { prefab });
            object at = Field(Field(LocalPlayer, "transform"), "position");
            object transform = Field(table, "transform");
            transform.GetType().GetProperty("position").SetValue(transform, Vector((float)Field(at, "x") + 1.2f, (float)Field(at, "y"), (float)Field(at, "z")));
            object gui = Field(Game("InventoryGui"), "instance");
            var setStation = Game("Player").GetMethod("SetCraftingStation");
            try
            {
                setStation.Invoke(LocalPlayer, new[] { Component(table, Game("CraftingStation")) });
                Game("InventoryGui").GetMethod("Show").Invoke(gui, new object[] { null, 1 });
                Frames(2);
                Invoke(Field(Field(Panel, "_tab"), "onClick"), "Invoke");
                Frames(2);
                Invoke(Panel, "Show", item);
                Frames(2);
                test();
            }
            finally
            {
                Invoke(gui, "Hide");
                setStation.Invoke(LocalPlayer, new object[] { null });
                Invoke(unityObject, "Destroy", table);
                Invoke(Invoke(LocalPlayer, "GetInventory"), "RemoveItem", item);
                Frames(2);
            }
        }

        // With the three runestones a plain sword's raise asks for, Confirm makes it Magic and takes the stones.
        [Fact]
        public void ConfirmAtTheTableRaisesTheItemAndTakesTheStones()
        {
            object sword = Give("SwordIron", 1);
            object stones = Give("MP_Runestone", 3);
            object bag = Invoke(LocalPlayer, "GetInventory");
            AtTheBench(sword, () =>
            {
                Click("Enchant");
                Click("Confirm");
                var data = (System.Collections.IDictionary)Field(sword, "m_customData");
                Assert.True(data.Contains("MP_Rarity"), "the sword was not enchanted");
                Assert.False((bool)Invoke(bag, "ContainsItem", stones), "the runestones were not taken");
            });
        }

        // The raise key, pressed with the bench open on a sword, picks the raise as its button does.
        [Fact]
        public void TheRaiseKeyPicksTheRaise()
        {
            object sword = Give("SwordIron", 1);
            AtTheBench(sword, () =>
            {
                Assert.Equal("None", Field(Panel, "_act").ToString());
                object key = Enum.Parse(Type("UnityEngine", "UnityEngine.KeyCode"), "Keypad7");
                Invoke(Type("UnityEngine", "UnityEngine.EngineStandIn"), "Tap", key);
                Frames(2);
                Assert.Equal("Raise", Field(Panel, "_act").ToString());
            });
        }
    }
}
