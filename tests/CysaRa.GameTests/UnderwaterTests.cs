// Tests of the underwater world's pieces, in the one start of the host in this process: the world switch turned on puts
// the sea floor pieces in the build menu.
using System;
using System.Collections;
using Xunit;

using static CysaRa.Tests.HostRun;

namespace CysaRa.Tests
{
    [Collection(HostRun.InProcess)]
    public class UnderwaterTests
    {
        private static Type Ours(string name) => Type("CysaRa", "CysaRa.Content." + name);

        // As the launcher's settings window does: the setting's own entry is given its new value.
        private static void Set(object setting, object value)
        {
            object entry = Field(setting, "Entry");
            entry.GetType().GetProperty("BoxedValue").SetValue(entry, value);
        }

        // A sea floor piece made here, and the world switch turned on: pushing the switch onto the pieces lets it be built.
        [Fact]
        public void TheWorldSwitchOnPutsTheSeaFloorPiecesInTheBuildMenu()
        {
            Type underwater = Ours("Underwater");
            object made = Activator.CreateInstance(Type("UnityEngine", "UnityEngine.GameObject"), "MP_UW_Arch");
            object piece = Invoke(made, "AddComponent", Game("Piece"));
            SetField(piece, "m_enabled", false);
            var pieces = (IList)Field(underwater, "Pieces");
            pieces.Add(piece);
            object setting = Field(underwater, "Enabled");
            try
            {
                Set(setting, true);
                Invoke(underwater, "Apply");
                Assert.True((bool)Field(piece, "m_enabled"), "the sea floor piece is not in the build menu with the world on");
            }
            finally
            {
                Set(setting, false);
                pieces.Remove(piece);
                Invoke(Type("UnityEngine", "UnityEngine.Object"), "DestroyImmediate", made);
            }
        }
    }
}
