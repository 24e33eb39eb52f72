// The underwater gear's looks in the one start of the host in this process: a piece whose look has no model.
using System;
using System.Reflection;
using Xunit;

using static CysaRa.Tests.HostRun;

namespace CysaRa.Tests
{
    [Collection(HostRun.InProcess)]
    public class GearLooksTests
    {
        private static object Add(object gameObject, string type) =>
            gameObject.GetType().GetMethod("AddComponent", new[] { typeof(Type) }).Invoke(gameObject, new object[] { Type("UnityEngine", type) });

        // With no bundled or built-in model for the look, nothing is put in and the game's own mesh stays shown.
        [Fact]
        public void APieceWhoseLookHasNoModelKeepsItsOwnMesh()
        {
            object piece = Activator.CreateInstance(Type("UnityEngine", "UnityEngine.GameObject"), "MP_UW_Piece");
            try
            {
                Add(piece, "UnityEngine.MeshFilter");
                Add(piece, "UnityEngine.MeshRenderer");
                MethodInfo replace = Type("CysaRa", "CysaRa.Content.GearLooks").GetMethod("Replace", BindingFlags.NonPublic | BindingFlags.Static);
                Assert.Null(replace.Invoke(null, new object[] { piece, "NoSuchLook", true, 0f, null }));
                Assert.NotNull(Component(piece, Type("UnityEngine", "UnityEngine.MeshRenderer")));
            }
            finally
            {
                Invoke(Type("UnityEngine", "UnityEngine.Object"), "DestroyImmediate", piece);
            }
        }
    }
}
