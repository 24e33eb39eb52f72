// The Red One's stages, in the one start of the host in this process: two Red Ones at once each scale their own weapons.
using System;
using System.Reflection;
using Xunit;

using static CysaRa.Tests.HostRun;

namespace CysaRa.Tests
{
    [Collection(HostRun.InProcess)]
    public class RedOnePowersTests
    {
        private static Type Ours(string name) => Type("CysaRa", "CysaRa.Content." + name);

        // A Red One made of a humanoid carrying a copy of the given spear.
        private static object RedOne(string name, object shared)
        {
            object gameObject = Activator.CreateInstance(Type("UnityEngine", "UnityEngine.GameObject"), name);
            object humanoid = Invoke(gameObject, "AddComponent", Game("Humanoid"));
            object spear = Activator.CreateInstance(Game("ItemDrop+ItemData"));
            SetField(spear, "m_shared", shared);
            SetField(spear, "m_stack", 1);
            Assert.True((bool)Invoke(Invoke(humanoid, "GetInventory"), "AddItem", spear), "the spear did not go into " + name + "'s pack");
            return Invoke(gameObject, "AddComponent", Ours("RedOnePowers"));
        }

        private static float Pierce(object redOne) =>
            (float)Field(Field(Field(((System.Collections.IList)Invoke(Invoke(Field(redOne, "_humanoid"), "GetInventory"), "GetAllItems"))[0],
                "m_shared"), "m_damages"), "m_pierce");

        // With a stage step of 1.5, a second Red One reaching stage two while the first is there hits half again as hard
        // as his spear's own damage, not that step taken twice.
        [Fact]
        public void ASecondRedOneAtStageTwoHitsOneStepHarderNotTwo()
        {
            object entry = Field(Field(Ours("RedOnePowers"), "DamageStep"), "Entry");
            PropertyInfo boxed = entry.GetType().GetProperty("BoxedValue");
            object was = boxed.GetValue(entry);
            // One spear's data shared by both copies of it, as the game shares an item's data between its copies.
            object shared = Activator.CreateInstance(Game("ItemDrop+ItemData+SharedData"));
            SetField(shared, "m_name", "redone_test_spear");
            object damage = Activator.CreateInstance(Game("HitData+DamageTypes"));
            SetField(damage, "m_pierce", 100f);
            SetField(shared, "m_damages", damage);
            object first = null;
            object second = null;
            try
            {
                boxed.SetValue(entry, 1.5f);
                first = RedOne("MP_RedOne_first", shared);
                second = RedOne("MP_RedOne_second", shared);
                Invoke(first, "Apply", 2);
                Invoke(second, "Apply", 2);
                Assert.Equal(150f, Pierce(second), 2);
                Assert.Equal(150f, Pierce(first), 2);
            }
            finally
            {
                boxed.SetValue(entry, was);
                foreach (object one in new[] { first, second })
                {
                    if (one != null) Invoke(Type("UnityEngine", "UnityEngine.Object"), "DestroyImmediate", Field(one, "gameObject"));
                }
            }
        }
    }
}
