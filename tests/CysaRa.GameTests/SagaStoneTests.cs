// The saga stones and the Red One's Rest, set down from the world's locations as the game spawns a place: each stone
// tells its texts under their labels and a read one counts in the saga book; at the Rest's own stone the Wanderer's Eye
// calls the Red One, and the Rest's chest holds the red cloak that the Eye's recipe asks for.
using System;
using System.Collections;
using System.Linq;
using Xunit;

using static CysaRa.Tests.HostRun;

namespace CysaRa.Tests
{
    [Collection(HostRun.InProcess)]
    public class SagaStoneTests
    {
        internal const string Settings = "[0 - Features]\nRed One boss = true\n[6 - World]\nSaga stones enabled = true\n";

        private static Type Ours(string name) => Type("CysaRa", "CysaRa.Content." + name);

        // A place as the game sets it down from the world's locations, and a part of it.
        private static object Part(string place, string part)
        {
            object zones = Field(Game("ZoneSystem"), "instance");
            object location = Invoke(zones, "GetLocation", place);
            Assert.True(location != null, place + " is not among the world's locations");
            object made = zones.GetType().GetMethod("SpawnLocation").Invoke(zones, new[] { location, 0, Vector(0f, 0f, 0f),
                Field(Type("UnityEngine", "UnityEngine.Quaternion"), "identity"), Enum.ToObject(Game("ZoneSystem+SpawnMode"), 0), null, false });
            return made.GetType().GetMethod("GetComponentInChildren", System.Type.EmptyTypes).MakeGenericMethod(Game(part)).Invoke(made, null);
        }

        private static int RedOnes() => ((IEnumerable)Invoke(Game("Character"), "GetAllCharacters")).Cast<object>().Count(c => Field(c, "name").ToString().StartsWith("MP_RedOne"));

        [Fact]
        public void SagaStonesTellTheirTextsAndTheEyeAtTheRestCallsTheRedOne()
        {
            object player = LocalPlayer;
            object stone = null;
            foreach (object kind in (IEnumerable)Field(Ours("Saga"), "Stones"))
            {
                string prefab = (string)Field(kind, "Prefab");
                stone = Part(prefab, "RuneStone");
                Assert.Equal(((string[])Field(kind, "Texts")).Select((text, i) => "MP_Saga_" + prefab + "_" + i),
                    ((IEnumerable)Field(stone, "m_randomTexts")).Cast<object>().Select(text => (string)Field(text, "m_label")));
            }
            int read = (int)Invoke(Ours("SagaBook"), "StonesRead", player);
            Invoke(stone, "Interact", player, false, false);
            Assert.Equal(read + 1, Invoke(Ours("SagaBook"), "StonesRead", player));

            object rest = Part("MP_RedShrine", "RuneStone");
            object chest = Invoke(Part("MP_RedShrine", "Container"), "GetInventory");
            Assert.True((bool)Invoke(chest, "HaveItem", "Cloak of the Red One", true), "the Rest's chest holds no red cloak");
            object eye = Invoke(Field(Game("ObjectDB"), "instance"), "GetRecipe", Field(Component(Invoke(Field(Game("ObjectDB"), "instance"), "GetItemPrefab", "MP_WanderersEye"), Game("ItemDrop")), "m_itemData"));
            Assert.Contains(((IEnumerable)Field(eye, "m_resources")).Cast<object>(), need => Field(Field(need, "m_resItem"), "name").ToString() == "MP_CapeRed");

            Invoke(Field(Game("ZoneSystem"), "instance"), "SetGlobalKey", "defeated_fader");
            SetField(Ours("RedOneShrine"), "_nextAsk", 0f);
            object bag = Invoke(player, "GetInventory");
            Invoke(bag, "AddItem", Invoke(Field(Game("ObjectDB"), "instance"), "GetItemPrefab", "MP_WanderersEye"), 1);
            int before = RedOnes();
            Assert.True((bool)Invoke(rest, "UseItem", player, ((IEnumerable)Invoke(bag, "GetAllItems")).Cast<object>().Last()));
            Assert.Equal(before + 1, RedOnes());
        }
    }
}
