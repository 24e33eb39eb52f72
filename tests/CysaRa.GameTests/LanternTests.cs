// The lanterns and Haldor's sealed bundle in the one start of the host in this process: the hip lantern on the belt, a
// built bright lantern's reach, and the bundle a spawned Haldor offers.
using System;
using System.Collections;
using System.Linq;
using Xunit;

using static CysaRa.Tests.HostRun;

namespace CysaRa.Tests
{
    [Collection(HostRun.InProcess)]
    public class LanternTests
    {
        internal const string Settings = "[5 - Production]\nHip lantern = true\nHip lantern on the belt = true\n"
            + "[6 - World]\nLoot rarity = true\nHaldor gambles = true\n";

        private static object Made(string prefab) => Invoke(Field(Game("ZNetScene"), "instance"), "CreateObject",
            Invoke(Field(Game("ZDOMan"), "instance"), "CreateNewZDO", Vector(3f, 0f, 3f), Hash(prefab)));

        private static void Frames(int count) => Invoke(Type("UnityEngine", "UnityEngine.EngineStandIn"), "RunFrames", count, 0.02f);

        private static object Find(object gameObject, string path)
        {
            object transform = Field(gameObject, "transform");
            return Invoke(transform, "Find", path);
        }

        // The hip lantern, lit from the bag, hangs at the player's hips.
        [Fact]
        public void TheHipLanternLitFromTheBagHangsAtTheHips()
        {
            object prefab = Invoke(Field(Game("ObjectDB"), "instance"), "GetItemPrefab", "MP_HipLantern");
            object lantern = Invoke(LocalPlayer, "PickupPrefab", prefab, 0, false);
            try
            {
                Invoke(LocalPlayer, "ToggleEquipped", lantern);
                Frames(20);
                Assert.NotNull(Find(LocalPlayer, "Hips/hip_lantern_on_belt"));
            }
            finally
            {
                Invoke(Invoke(LocalPlayer, "GetInventory"), "RemoveItem", lantern);
                Frames(20);
            }
        }

        // A bright wall lantern a player built is lit to 6 m times "Bright lantern reach".
        [Fact]
        public void ABuiltBrightLanternReachesAsFarAsTheSettingGives()
        {
            object lantern = Made("MP_BrightLantern_Wall");
            try
            {
                Invoke(Component(lantern, Game("Piece")), "SetCreator", (long)Invoke(LocalPlayer, "GetPlayerID"), Activator.CreateInstance(Game("Splatform.PlatformUserID")));
                Frames(75);
                object light = Component(lantern, Type("UnityEngine", "UnityEngine.Light"));
                Assert.Equal(6f * 1.75f, (float)Field(light, "range"), 3);
            }
            finally
            {
                Invoke(Field(Game("ZNetScene"), "instance"), "Destroy", lantern);
            }
        }

        // A spawned Haldor offers the sealed bundle.
        [Fact]
        public void ASpawnedHaldorOffersTheSealedBundle()
        {
            object haldor = Made("Haldor");
            try
            {
                var offers = (IEnumerable)Invoke(Component(haldor, Game("Trader")), "GetAvailableItems");
                Assert.Contains("MP_SealedBundle", offers.Cast<object>().Select(offer => (string)Field(Field(offer, "m_prefab"), "name")));
            }
            finally
            {
                Invoke(Field(Game("ZNetScene"), "instance"), "Destroy", haldor);
            }
        }
    }
}
