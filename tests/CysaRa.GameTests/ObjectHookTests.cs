// Tests of the per-object hooks: what CysaRa does to a chest, a drop, a piece of ground and the spawn stones as each wakes
// in the game's stand-in, after one start of the host with those settings on.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Xunit;

namespace CysaRa.Tests
{
    [Collection(HostRun.InProcess)]
    public class ObjectHookTests
    {
        internal const string Settings =
            "[3 - Building]\nSupporter names = true\n" +
            "[6 - World]\nEverything floats = true\n" +
            "[8 - Containers]\nWood chest size = 6x4\n";

        private static Type Game(string name)
        {
            return HostRun.Loaded(HostRun.InProcessStart, "assembly_valheim").GetType(name, true);
        }

        private static Type Engine(string name)
        {
            return HostRun.Loaded(HostRun.InProcessStart, "UnityEngine").GetType(name, true);
        }

        private static object Field(object owner, string name) => HostRun.Field(owner, name);

        private static object Call(object owner, string method, params object[] arguments)
        {
            Type[] types = arguments.Select(argument => argument.GetType()).ToArray();
            return owner.GetType().GetMethod(method, types).Invoke(owner, arguments);
        }

        // A new object in the scene with the given components, added in order, each waking as it is added.
        private static object NewObject(string name, params Type[] components)
        {
            object gameObject = Activator.CreateInstance(Engine("UnityEngine.GameObject"), name);
            foreach (Type component in components)
            {
                gameObject.GetType().GetMethod("AddComponent", new[] { typeof(Type) }).Invoke(gameObject, new object[] { component });
            }
            return gameObject;
        }

        private static object Component(object gameObject, Type type)
        {
            return gameObject.GetType().GetMethod("GetComponent", new[] { typeof(Type) }).Invoke(gameObject, new object[] { type });
        }

        private static bool Registered(object view, string rpc)
        {
            int hash = (int)Game("StringExtensionMethods").GetMethod("GetStableHashCode").Invoke(null, new object[] { rpc });
            return ((System.Collections.IDictionary)Field(view, "m_functions")).Contains(hash);
        }

        // "8 - Containers": a wood chest set down in the world takes the configured size.
        [Fact]
        public void AChestTakesTheConfiguredSize()
        {
            object prefab = Call(Field(Game("ZNetScene"), "instance"), "GetPrefab", "piece_chest_wood");
            MethodInfo instantiate = Engine("UnityEngine.Object").GetMethods()
                .Single(method => method.Name == "Instantiate" && !method.IsGenericMethod && method.GetParameters().Length == 1);
            object chest = instantiate.Invoke(null, new[] { prefab });
            object inventory = Field(Component(chest, Game("Container")), "m_inventory");
            Assert.Equal(6, (int)Call(inventory, "GetWidth"));
            Assert.Equal(4, (int)Call(inventory, "GetHeight"));
        }

        // "Everything floats": a drop that the game lets sink is given a Floating as it wakes.
        [Fact]
        public void ADropFloatsWhenEverythingFloats()
        {
            object drop = NewObject("Stone", Game("ZNetView"), Engine("UnityEngine.Rigidbody"), Engine("UnityEngine.BoxCollider"), Game("ItemDrop"));
            Assert.NotNull(Component(drop, Game("Floating")));
        }

        // Excavation: every piece of ground listens for the jobs sent to it.
        [Fact]
        public void GroundListensForExcavation()
        {
            object ground = NewObject("_TerrainCompiler", Game("ZNetView"), Game("TerrainComp"));
            Assert.True(Registered(Component(ground, Game("ZNetView")), "MP_Excavate"), "no excavation RPC on the ground");
        }

        // Hoe undo: every piece of ground takes back the strokes sent to it.
        [Fact]
        public void GroundTakesHoeUndo()
        {
            object ground = NewObject("_TerrainCompiler", Game("ZNetView"), Game("TerrainComp"));
            Assert.True(Registered(Component(ground, Game("ZNetView")), "MP_HoeUndo"), "no hoe undo RPC on the ground");
        }

        // "Supporter names": the Hall of Mead stone stands beside the spawn stones once they wake.
        [Fact]
        public void TheHallOfMeadStandsByTheSpawnStones()
        {
            object temple = NewObject("StartTemple", Game("Location"));
            object transform = Field(temple, "transform");
            Assert.NotNull(transform.GetType().GetMethod("Find", new[] { typeof(string) }).Invoke(transform, new object[] { "MP_HallOfMead" }));
        }
    }
}
