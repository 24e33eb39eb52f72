// Tests of the start: what CysaRa adds through Jotunn is found by name in the game's stand-in after the host's start-up.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Xunit;

namespace CysaRa.Tests
{
    [Collection(HostRun.InProcess)]
    public class RegistrationTests
    {
        private static Assembly Loaded(string name)
        {
            return HostRun.Loaded(HostRun.InProcessStart, name);
        }

        private static object Field(object owner, string name) => HostRun.Field(owner, name);

        private static object Call(object owner, string method, params object[] arguments)
        {
            Type[] types = arguments.Select(argument => argument.GetType()).ToArray();
            return owner.GetType().GetMethod(method, types).Invoke(owner, arguments);
        }

        private static object Component(object gameObject, Type type)
        {
            return gameObject.GetType().GetMethod("GetComponent", Type.EmptyTypes).MakeGenericMethod(type).Invoke(gameObject, null);
        }

        private static List<object> List(object list)
        {
            return ((IEnumerable)list).Cast<object>().Where(item => item != null).ToList();
        }

        private static string Name(object unityObject)
        {
            return (string)Field(unityObject, "name");
        }

        [Fact]
        public void ItemsRecipesPiecesEffectsWordsAndCommandsLandInTheGame()
        {
            Assembly game = Loaded("assembly_valheim");
            object database = Field(game.GetType("ObjectDB", true), "instance");
            object scene = Field(game.GetType("ZNetScene", true), "instance");
            Assert.NotNull(database);
            Assert.NotNull(scene);

            // Items (Backpack.cs, Foraging.cs, Enchanting.cs): in the object database and the network scene.
            foreach (string item in new[] { "MP_Backpack", "MP_Yarrow", "MP_Runestone" })
            {
                object prefab = Call(database, "GetItemPrefab", item);
                Assert.True(prefab != null, item + " is not in ObjectDB");
                Assert.NotNull(Component(prefab, game.GetType("ItemDrop", true)));
                Assert.True(Call(scene, "GetPrefab", item) != null, item + " is not in ZNetScene");
            }

            // The backpack's recipe makes the backpack from ingredients that were all found.
            object recipe = List(Field(database, "m_recipes")).SingleOrDefault(made => Name(made) == "Recipe_MP_Backpack");
            Assert.NotNull(recipe);
            Assert.Equal("MP_Backpack", Name(Field(recipe, "m_item")));
            List<object> resources = List(Field(recipe, "m_resources"));
            Assert.NotEmpty(resources);
            Assert.All(resources, requirement => Assert.NotNull(Field(requirement, "m_resItem")));

            // The companion feeder (CompanionFeeder.cs) in the hammer's piece table, its name translated.
            object hammer = Call(database, "GetItemPrefab", "Hammer");
            object table = Field(Field(Field(Component(hammer, game.GetType("ItemDrop", true)), "m_itemData"), "m_shared"), "m_buildPieces");
            object feeder = List(Field(table, "m_pieces")).SingleOrDefault(piece => Name(piece) == "MP_CompanionFeeder");
            Assert.NotNull(feeder);
            string pieceName = (string)Field(Component(feeder, game.GetType("Piece", true)), "m_name");
            Assert.Equal("$mp_compa_feeder_name", pieceName);
            object localization = Field(game.GetType("Localization", true), "instance");
            Assert.Equal("Companion feeder", Call(localization, "Localize", pieceName));
            Assert.Contains("MP_EnchantTable", List(Field(table, "m_pieces")).Select(Name));

            // The village's people (VillageFolk.cs), which the village location is built around.
            Assert.True(Call(scene, "GetPrefab", "MP_VillageTrader") != null, "no village trader in ZNetScene");

            // The yarrow's status effect (Foraging.cs).
            Assert.Contains("MP_SE_Yarrow", List(Field(database, "m_StatusEffects")).Select(Name));

            // The console command of Diagnostics.cs.
            IDictionary commands = (IDictionary)Field(game.GetType("Terminal", true), "commands");
            Assert.True(commands.Contains("cysara"), "no cysara console command");
        }

        // Every setting field that a class of CysaRa declares is bound into cysara.cfg at the start, so no part reads a
        // setting that is not there. Coastline's fields hold another mod's settings, found only when it is installed;
        // FirstPerson.HeadHeight and WildDragonSculpt.Enabled are read by nothing.
        [Fact]
        public void EverySettingFieldIsBoundAtTheStart()
        {
            string[] unread = { "Coastline._dirtyOn", "Coastline._dirtyHigh", "Coastline._dirtyLow", "FirstPerson.HeadHeight", "WildDragonSculpt.Enabled" };
            string[] kinds = { "Synced`1", "PlayerOption`1", "ConfigEntry`1" };
            var unbound = new List<string>();
            foreach (Type type in Loaded("CysaRa").GetTypes().Where(type => !type.ContainsGenericParameters))
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.FieldType.IsGenericType && kinds.Contains(field.FieldType.GetGenericTypeDefinition().Name)
                        && field.GetValue(null) == null && !unread.Contains(type.Name + "." + field.Name))
                    {
                        unbound.Add(type.FullName + "." + field.Name);
                    }
                }
            }
            Assert.Empty(unbound);
        }
    }
}
