// Hoe undo in the one start of the host in this process: the copy a stroke takes of the paint under it.
using System;
using Xunit;

using static CysaRa.Tests.HostRun;

namespace CysaRa.Tests
{
    [Collection(HostRun.InProcess)]
    public class HoeUndoTests
    {
        private static object Add(object gameObject, Type type) =>
            gameObject.GetType().GetMethod("AddComponent", new[] { typeof(Type) }).Invoke(gameObject, new object[] { type });

        // The paint grid is 32 cells a row; the copy of a stroke at the middle holds the middle cell's own paint, so an
        // undo puts back the paint the stroke cleared.
        [Fact]
        public void AStrokesCopyHoldsThePaintUnderIt()
        {
            object ground = Activator.CreateInstance(Type("UnityEngine", "UnityEngine.GameObject"), "_TerrainCompiler");
            try
            {
                object map = Add(ground, Game("Heightmap"));
                object comp = Add(ground, Game("TerrainComp"));
                SetField(comp, "m_hmap", map);
                object dirt = Activator.CreateInstance(Type("UnityEngine", "UnityEngine.Color"), 0.7f, 0.2f, 0.1f, 1f);
                // The stroke's centre, the ground's own middle, falls in cell 16 of row 16.
                ((Array)Field(comp, "m_paintMask")).SetValue(dirt, 16 * 32 + 16);
                ((bool[])Field(comp, "m_modifiedPaint"))[16 * 32 + 16] = true;

                object patch = Invoke(Type("CysaRa", "CysaRa.Content.HoeUndo"), "Take", comp, Vector(0f, 0f, 0f),
                    Activator.CreateInstance(Game("TerrainOp+Settings")));
                int at = (16 - (int)Field(patch, "PY")) * (int)Field(patch, "PW") + 16 - (int)Field(patch, "PX");
                Assert.True(((bool[])Field(patch, "PaintMod"))[at], "the copy holds another cell's paint");
                Assert.Equal(dirt, ((Array)Field(patch, "Paint")).GetValue(at));
            }
            finally
            {
                Invoke(Type("UnityEngine", "UnityEngine.Object"), "DestroyImmediate", ground);
            }
        }
    }
}
