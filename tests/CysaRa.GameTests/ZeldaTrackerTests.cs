// Tests of the tutorial's hint card, in the one start of the host in this process: a hint shown before the HUD is there
// is written on the card once the HUD is.
using System;
using Xunit;

using static CysaRa.Tests.HostRun;

namespace CysaRa.Tests
{
    [Collection(HostRun.InProcess)]
    public class ZeldaTrackerTests
    {
        private static Type Ours(string name) => Type("CysaRa", "CysaRa.Content." + name);

        // The same hint shown while there is no HUD yet and again once there is: the card built then carries its words.
        [Fact]
        public void AHintShownBeforeTheHudIsWrittenOnTheCardOnceTheHudIsThere()
        {
            Type tracker = Ours("ZeldaTracker");
            object hud = Field(Game("Hud"), "m_instance");
            Assert.True(hud != null, "the started game has no HUD");
            object kept = Field(tracker, "_root"), keptRect = Field(tracker, "_rect"), keptText = Field(tracker, "_text");
            object made = null;
            try
            {
                SetField(Game("Hud"), "m_instance", null);
                SetField(tracker, "_root", null);
                Invoke(tracker, "Show", "Chop a tree", "Swing the axe at a tree", "", "", "");

                SetField(Game("Hud"), "m_instance", hud);
                Invoke(tracker, "Show", "Chop a tree", "Swing the axe at a tree", "", "", "");
                made = Field(tracker, "_root");

                Assert.Contains("Swing the axe at a tree", (string)Field(Field(tracker, "_text"), "text"));
            }
            finally
            {
                SetField(Game("Hud"), "m_instance", hud);
                if (made != null && !ReferenceEquals(made, kept)) Invoke(Type("UnityEngine", "UnityEngine.Object"), "DestroyImmediate", made);
                SetField(tracker, "_root", kept);
                SetField(tracker, "_rect", keptRect);
                SetField(tracker, "_text", keptText);
                Invoke(tracker, "Hide");
            }
        }
    }
}
