// Tests of OdinStorm: the storm over the spawn stones gives the wind back as it found it when it ends.
using System;
using Xunit;

using static CysaRa.Tests.HostRun;

namespace CysaRa.Tests
{
    [Collection(HostRun.InProcess)]
    public class OdinStormTests
    {
        // A storm opened while the last one still blows its parting gust leaves no forced wind once it ends too.
        [Fact]
        public void AStormOpenedAsTheLastOneEndsGivesTheWindBack()
        {
            Type storm = Type("CysaRa", "CysaRa.Content.OdinStorm");
            object env = Field(Game("EnvMan"), "instance");
            Assert.True(env != null, "no EnvMan in the world");
            Invoke(env, "ResetDebugWind");
            object first = Invoke(storm, "Open", Vector(0f, 30f, 0f), Vector(1f, 0f, 0f));
            object second = null;
            try
            {
                Invoke(first, "End", false);
                second = Invoke(storm, "Open", Vector(0f, 30f, 0f), Vector(0f, 0f, 1f));
                Invoke(second, "End", true);

                Assert.False((bool)Field(env, "m_debugWind"), "the wind stayed forced after both storms ended");
            }
            finally
            {
                foreach (object made in new[] { first, second })
                {
                    if (made != null) Invoke(Type("UnityEngine", "UnityEngine.Object"), "DestroyImmediate", Field(made, "gameObject"));
                }
                Invoke(env, "ResetDebugWind");
            }
        }
    }
}
