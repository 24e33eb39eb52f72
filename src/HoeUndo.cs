using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Undo for the hoe and cultivator. Before a stroke changes the ground, the height deltas and the paint under it
    // are copied; undoing sends that copy to the ground's owner, which writes it back and saves the terrain.
    // Only the last MostStrokes strokes are kept, and only within Reach of the player and where the ward allows it.
    internal static class HoeUndo
    {
        internal static PlayerOption<bool> Enabled;
        internal static ConfigEntry<KeyboardShortcut> Key;

        // Stands aside together with the hoe and cultivator's scroll resize.
        internal const string AsideKey = "3 - Building/Hoe undo";
        internal const int MostStrokes = 10;
        internal const float Reach = 40f;
        internal const string Rpc = "MP_HoeUndo";

        private const int Version = 1;
        private const int MostSide = 64;   // The largest patch side a received package may claim.
        private const float MostDelta = 256f;
        private static Player _who;
        private static readonly List<Stroke> History = new List<Stroke>();

        // TerrainComp's own fields, bound by name.
        private static readonly AccessTools.FieldRef<TerrainComp, ZNetView> View =
            SafeAccess.FieldRef<TerrainComp, ZNetView>("m_nview");

        private static readonly AccessTools.FieldRef<TerrainComp, Heightmap> Map =
            SafeAccess.FieldRef<TerrainComp, Heightmap>("m_hmap");

        // Cells per side; the vertex arrays are one wider.
        private static readonly AccessTools.FieldRef<TerrainComp, int> Width =
            SafeAccess.FieldRef<TerrainComp, int>("m_width");

        private static readonly AccessTools.FieldRef<TerrainComp, bool> Ready =
            SafeAccess.FieldRef<TerrainComp, bool>("m_initialized");

        private static readonly AccessTools.FieldRef<TerrainComp, bool[]> ModifiedHeight =
            SafeAccess.FieldRef<TerrainComp, bool[]>("m_modifiedHeight");

        private static readonly AccessTools.FieldRef<TerrainComp, float[]> LevelDelta =
            SafeAccess.FieldRef<TerrainComp, float[]>("m_levelDelta");

        private static readonly AccessTools.FieldRef<TerrainComp, float[]> SmoothDelta =
            SafeAccess.FieldRef<TerrainComp, float[]>("m_smoothDelta");

        private static readonly AccessTools.FieldRef<TerrainComp, bool[]> ModifiedPaint =
            SafeAccess.FieldRef<TerrainComp, bool[]>("m_modifiedPaint");

        private static readonly AccessTools.FieldRef<TerrainComp, Color[]> PaintMask =
            SafeAccess.FieldRef<TerrainComp, Color[]>("m_paintMask");

        private static readonly Action<TerrainComp, bool> Save =
            SafeAccess.Call<Action<TerrainComp, bool>>(typeof(TerrainComp), "Save");

        // Whether it is on and not standing aside for another mod.
        internal static bool On()
            => Enabled != null && Enabled.Value
               && !StepAside.IsAside(AsideKey)
               && !StepAside.IsAside("3 - Building/Scroll to size the hoe and cultivator");

        internal static int Count => History.Count;

        // Undoes the last stroke when the key is pressed with a hoe or cultivator in hand and nothing else in the way.
        // The history is dropped when the local player changes.
        internal static void Tick()
        {
            Player player = Player.m_localPlayer;

            if (player != _who)
            {
                _who = player;
                History.Clear();
            }

            if (!On() || Key == null || Key.Value.MainKey == KeyCode.None || player == null
                || player.IsDead() || Ui.Busy() || Hud.IsPieceSelectionVisible()
                || KeyActions.Typing() || CraftSearch.Typing)
            {
                return;
            }

            if (!Shortcuts.Down(Key.Value))
            {
                return;
            }

            // A hoe or cultivator only.
            if (HoeSize.Tool(player) < 0)
            {
                return;
            }

            Undo(player, true);
        }

        // Copies the ground a terrain op is about to change. Patches from the same op are gathered into one stroke,
        // and at most MostStrokes strokes are kept, the oldest dropped first.
        internal static void Snapshot(TerrainComp comp, TerrainOp op)
        {
            if (!On() || comp == null || op == null || op.m_settings == null)
            {
                return;
            }

            int operation = op.GetInstanceID();
            Stroke stroke = History.Count > 0 && History[History.Count - 1].Op == operation
                ? History[History.Count - 1] : null;

            Patch slice = Take(comp, op.transform.position, op.m_settings);
            if (slice == null)
            {
                return;
            }

            if (stroke == null)
            {
                stroke = new Stroke
                {
                    Op = operation, Centre = op.transform.position, Radius = op.m_settings.GetRadius()
                };
                History.Add(stroke);
                while (History.Count > MostStrokes)
                {
                    History.RemoveAt(0);
                }
            }

            stroke.Patches.Add(slice);
        }

        // Used where there is no TerrainOp in hand: the caller passes the settings that are about to be applied,
        // and the copy becomes a stroke of its own.
        internal static bool Remember(TerrainComp comp, Vector3 position, TerrainOp.Settings settings)
        {
            Patch slice = Take(comp, position, settings);
            if (slice == null)
            {
                return false;
            }

            Stroke stroke = new Stroke { Op = 0, Centre = position, Radius = settings.GetRadius() };
            stroke.Patches.Add(slice);

            History.Add(stroke);
            while (History.Count > MostStrokes)
            {
                History.RemoveAt(0);
            }

            return true;
        }

        // Copies the height deltas (for level, raise and smooth) and the paint (for paint_cleared) in a box around
        // the position that covers the op's radius. Null when nothing was taken.
        private static Patch Take(TerrainComp comp, Vector3 position, TerrainOp.Settings settings)
        {
            Heightmap hmap = Map != null ? Map(comp) : null;
            if (hmap == null || Width == null || Ready == null || !Ready(comp))
            {
                return null;
            }

            bool[] modified = ModifiedHeight != null ? ModifiedHeight(comp) : null;
            float[] level = LevelDelta != null ? LevelDelta(comp) : null;
            float[] smooth = SmoothDelta != null ? SmoothDelta(comp) : null;
            bool[] paint = ModifiedPaint != null ? ModifiedPaint(comp) : null;
            Color[] mask = PaintMask != null ? PaintMask(comp) : null;

            if (modified == null || level == null || smooth == null || paint == null || mask == null)
            {
                return null;
            }

            int edge = Width(comp);
            int stride = edge + 1;
            float radius = settings.GetRadius();
            if (radius <= 0f)
            {
                return null;
            }

            // The radius in vertices plus one, capped.
            int span = Mathf.Min(31, Mathf.CeilToInt(radius / Mathf.Max(0.01f, hmap.m_scale)) + 1);

            Patch patch = new Patch { Comp = comp.transform.position };
            bool taken = false;

            if (settings.m_level || settings.m_raise || settings.m_smooth)
            {
                hmap.WorldToVertex(position, out int vx, out int vy);
                if (Box(vx, vy, span, stride - 1, out patch.X, out patch.Y, out patch.W, out patch.H))
                {
                    int cells = patch.W * patch.H;
                    patch.Mod = new bool[cells];
                    patch.Level = new float[cells];
                    patch.Smooth = new float[cells];

                    for (int y = 0; y < patch.H; y++)
                    {
                        for (int x = 0; x < patch.W; x++)
                        {
                            int at = (patch.Y + y) * stride + patch.X + x;
                            int i = y * patch.W + x;

                            if (at < modified.Length)
                            {
                                patch.Mod[i] = modified[at];
                                patch.Level[i] = level[at];
                                patch.Smooth[i] = smooth[at];
                            }
                        }
                    }

                    taken = true;
                }
            }

            if (settings.m_paintCleared)
            {
                // The paint mask is addressed half a cell off when the op asks for it.
                Vector3 centre = position;

                if (settings.m_halfOffset)
                {
                    centre.x -= 0.5f;
                    centre.z -= 0.5f;
                }

                hmap.WorldToVertexMask(centre, out int vx, out int vy);

                if (Box(vx, vy, span, edge - 1, out patch.PX, out patch.PY, out patch.PW, out patch.PH))
                {
                    int cells = patch.PW * patch.PH;
                    patch.PaintMod = new bool[cells];
                    patch.Paint = new Color[cells];

                    for (int y = 0; y < patch.PH; y++)
                    {
                        for (int x = 0; x < patch.PW; x++)
                        {
                            int at = (patch.PY + y) * edge + patch.PX + x;
                            int i = y * patch.PW + x;

                            if (at < paint.Length && at < mask.Length)
                            {
                                patch.PaintMod[i] = paint[at];
                                patch.Paint[i] = mask[at];
                            }
                        }
                    }

                    taken = true;
                }
            }

            return taken ? patch : null;
        }

        // A box of span around a vertex, clamped to the map's bounds.
        private static bool Box(int cx, int cy, int span, int last,
            out int x, out int y, out int w, out int h)
        {
            x = Mathf.Max(0, cx - span);
            y = Mathf.Max(0, cy - span);
            int right = Mathf.Min(last, cx + span);
            int top = Mathf.Min(last, cy + span);

            w = right - x + 1;
            h = top - y + 1;

            if (w <= 0 || h <= 0)
            {
                w = h = 0;
                return false;
            }

            return true;
        }

        // Puts the last stroke back, one RPC per ground it covered. Refuses, and keeps the stroke, when there is
        // nothing to undo, the player is too far away, the ward does not allow it, or a ground is no longer loaded.
        internal static bool Undo(Player player, bool say)
        {
            if (History.Count == 0)
            {
                if (say)
                {
                    player.Message(MessageHud.MessageType.TopLeft, Loc.T("hoe1125_undo_none"));
                }

                return false;
            }

            Stroke stroke = History[History.Count - 1];
            if (Utils.DistanceXZ(player.transform.position, stroke.Centre) > Reach)
            {
                if (say)
                {
                    player.Message(MessageHud.MessageType.TopLeft, Loc.T("hoe1125_undo_far", Reach.ToString("0")));
                }

                return false;
            }

            if (!PrivateArea.CheckAccess(stroke.Centre, stroke.Radius, say, false))
            {
                if (say)
                {
                    player.Message(MessageHud.MessageType.TopLeft, Loc.T("hoe1125_undo_ward"));
                }

                return false;
            }

            // Every ground is found before anything is sent, so a missing one drops the whole undo rather than
            // only part of it.
            List<TerrainComp> grounds = new List<TerrainComp>(stroke.Patches.Count);

            foreach (Patch slice in stroke.Patches)
            {
                TerrainComp target = TerrainComp.FindTerrainCompiler(slice.Comp);
                ZNetView view = target != null && View != null ? View(target) : null;

                if (view == null || !view.IsValid())
                {
                    if (say)
                    {
                        player.Message(MessageHud.MessageType.TopLeft, Loc.T("hoe1125_undo_far", Reach.ToString("0")));
                    }

                    return false;
                }

                grounds.Add(target);
            }

            for (int i = 0; i < grounds.Count; i++)
            {
                View(grounds[i]).InvokeRPC(Rpc, Pack(stroke, stroke.Patches[i]));
            }

            History.RemoveAt(History.Count - 1);

            if (say)
            {
                player.Message(MessageHud.MessageType.TopLeft, Loc.T("hoe1125_undo_done", History.Count));
            }

            return true;
        }

        private static ZPackage Pack(Stroke stroke, Patch slice)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(Version);
            pkg.Write(stroke.Centre);
            pkg.Write(stroke.Radius);

            if (slice.Mod != null)
            {
                pkg.Write(slice.X);
                pkg.Write(slice.Y);
                pkg.Write(slice.W);
                pkg.Write(slice.H);

                for (int i = 0; i < slice.Mod.Length; i++)
                {
                    pkg.Write(slice.Mod[i]);
                    pkg.Write(slice.Level[i]);
                    pkg.Write(slice.Smooth[i]);
                }
            }
            else
            {
                pkg.Write(0);
                pkg.Write(0);
                pkg.Write(0);
                pkg.Write(0);
            }

            if (slice.PaintMod != null)
            {
                pkg.Write(slice.PX);
                pkg.Write(slice.PY);
                pkg.Write(slice.PW);
                pkg.Write(slice.PH);

                for (int i = 0; i < slice.PaintMod.Length; i++)
                {
                    pkg.Write(slice.PaintMod[i]);
                    Color colour = slice.Paint[i];
                    pkg.Write(colour.r);
                    pkg.Write(colour.g);
                    pkg.Write(colour.b);
                    pkg.Write(colour.a);
                }
            }
            else
            {
                pkg.Write(0);
                pkg.Write(0);
                pkg.Write(0);
                pkg.Write(0);
            }

            return pkg;
        }

        // Registers the undo RPC on a terrain's view.
        internal static void Register(TerrainComp comp)
        {
            ZNetView view = comp != null && View != null ? View(comp) : null;
            if (view == null || !view.IsValid())
            {
                return;
            }

            TerrainComp kept = comp;
            view.Register<ZPackage>(Rpc, (_, pkg) => Receive(kept, pkg));
        }

        // Runs on the ground's owner: writes the copied height deltas and paint back, saves the terrain, redraws
        // the heightmap and resets the grass over the stroke.
        private static void Receive(TerrainComp comp, ZPackage pkg)
        {
            ZNetView view = comp != null && View != null ? View(comp) : null;
            Heightmap hmap = Map != null && comp != null ? Map(comp) : null;
            if (view == null || !view.IsValid() || !view.IsOwner() || hmap == null || pkg == null
                || Width == null || Ready == null || !Ready(comp))
            {
                return;
            }

            bool[] modified = ModifiedHeight != null ? ModifiedHeight(comp) : null;
            float[] level = LevelDelta != null ? LevelDelta(comp) : null;
            float[] smooth = SmoothDelta != null ? SmoothDelta(comp) : null;
            bool[] paint = ModifiedPaint != null ? ModifiedPaint(comp) : null;
            Color[] mask = PaintMask != null ? PaintMask(comp) : null;

            if (modified == null || level == null || smooth == null || paint == null || mask == null)
            {
                return;
            }

            try
            {
                if (pkg.ReadInt() != Version)
                {
                    return;
                }

                Vector3 at = pkg.ReadVector3();
                float clear = Mathf.Clamp(pkg.ReadSingle(), 0f, MostSide);

                // Cells plus one, the vertex count the arrays are laid out with.
                int stride = Width(comp) + 1;

                int hx = pkg.ReadInt();
                int hy = pkg.ReadInt();
                int hw = pkg.ReadInt();
                int hh = pkg.ReadInt();

                if (hw < 0 || hh < 0 || hw > MostSide || hh > MostSide)
                {
                    return;
                }

                for (int y = 0; y < hh; y++)
                {
                    for (int x = 0; x < hw; x++)
                    {
                        bool mod = pkg.ReadBool();
                        float dlevel = pkg.ReadSingle();
                        float dsmooth = pkg.ReadSingle();

                        int vx = hx + x;
                        int vy = hy + y;
                        int i = vy * stride + vx;

                        if (vx < 0 || vy < 0 || vx >= stride || vy >= stride || i >= modified.Length)
                        {
                            continue;
                        }

                        modified[i] = mod;
                        level[i] = Clean(dlevel, MostDelta);
                        smooth[i] = Clean(dsmooth, 1f);
                    }
                }

                int px = pkg.ReadInt();
                int py = pkg.ReadInt();
                int pw = pkg.ReadInt();
                int ph = pkg.ReadInt();

                if (pw < 0 || ph < 0 || pw > MostSide || ph > MostSide)
                {
                    pw = ph = 0;
                }

                for (int y = 0; y < ph; y++)
                {
                    for (int x = 0; x < pw; x++)
                    {
                        bool mod = pkg.ReadBool();
                        Color colour = new Color(
                            Clean01(pkg.ReadSingle()), Clean01(pkg.ReadSingle()),
                            Clean01(pkg.ReadSingle()), Clean01(pkg.ReadSingle()));

                        int vx = px + x;
                        int vy = py + y;
                        int i = vy * (stride - 1) + vx;

                        if (vx < 0 || vy < 0 || vx >= stride - 1 || vy >= stride - 1 || i >= paint.Length || i >= mask.Length)
                        {
                            continue;
                        }

                        paint[i] = mod;
                        mask[i] = colour;
                    }
                }

                Save?.Invoke(comp, false);
                hmap.Poke(1, false);

                if (ClutterSystem.instance != null && clear > 0f)
                {
                    ClutterSystem.instance.ResetGrass(at, clear);
                }
            }
            catch (Exception error)
            {
                // A package that cannot be read leaves the ground as it is.
                Plugin.Detail("A hoe undo could not be read, so that ground stays as it is: " + error.Message);
            }
        }

        private static float Clean(float value, float most)
        {
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                return 0f;
            }

            return Mathf.Clamp(value, -most, most);
        }

        private static float Clean01(float value)
            => float.IsNaN(value) || float.IsInfinity(value) ? 0f : Mathf.Clamp01(value);

        private sealed class Patch
        {
            public Vector3 Comp;
            public int X, Y, W, H;
            public bool[] Mod;
            public float[] Level, Smooth;
            public int PX, PY, PW, PH;
            public bool[] PaintMod;
            public Color[] Paint;
        }

        private sealed class Stroke
        {
            public int Op;
            public Vector3 Centre;
            public float Radius;
            public readonly List<Patch> Patches = new List<Patch>();
        }
    }
}
