using HarmonyLib;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// What winter looks like. Building pieces out in the open keep their snow, and the ground is blended
    /// towards the mountains' colour.
    ///
    /// All of it is put back when winter ends.
    /// </summary>
    [HarmonyPatch]
    internal static class WhiteWinter
    {
        /// <summary>
        /// Looked up once, so every snow write uses the same shader property id instead of hashing
        /// the name each time.
        /// </summary>
        private static readonly int SnowLevel = Shader.PropertyToID("_SnowLevel");
        private static readonly Color32 Mountain = Heightmap.GetBiomeColor(Heightmap.Biome.Mountain);
        /// <summary>
        /// A field reference built once, because the ground mesh is private to the heightmap and is
        /// read on every rebuild.
        /// </summary>
        private static readonly AccessTools.FieldRef<Heightmap, Mesh> RenderMesh = AccessTools.FieldRefAccess<Heightmap, Mesh>("m_renderMesh");

        /// <summary>
        /// What the roof check last said for one piece, and the time until which that answer is
        /// reused.
        /// </summary>
        private sealed class Cover
        {
            internal float Until;
            internal bool Open;
        }

        /// <summary>
        /// Weakly keyed, so a destroyed piece takes its cached answer with it and the table never
        /// keeps a piece alive.
        /// </summary>
        private static readonly ConditionalWeakTable<WearNTear, Cover> Covers = new ConditionalWeakTable<WearNTear, Cover>();
        /// <summary>
        /// Pieces this class has set snow on. Thawing takes a piece out of this set, so each piece
        /// is reset only once.
        /// </summary>
        private static readonly HashSet<WearNTear> Snowed = new HashSet<WearNTear>();
        /// <summary>
        /// The colours each mesh had before it was whitened. An entry here means that mesh is
        /// already white.
        /// </summary>
        private static readonly ConditionalWeakTable<Mesh, Color32[]> GroundOriginal = new ConditionalWeakTable<Mesh, Color32[]>();
        /// <summary>
        /// Kept as a list because a weak table cannot be walked, and the thaw has to reach every
        /// whitened mesh.
        /// </summary>
        private static readonly List<Mesh> Whitened = new List<Mesh>();

        internal static Synced<bool> Enabled;
        internal static float GroundWhite = 0.4f;
        internal static bool Force;

        /// <summary>
        /// The time of the next season check, so the check runs every 3 seconds and not every
        /// frame.
        /// </summary>
        private static float _next;
        /// <summary>
        /// Whether winter was showing at the last check. The tint is only redone when this changes.
        /// </summary>
        private static bool _was;
        /// <summary>
        /// Whether a ground rebuild should be whitened. It is set only by Tint, so a rebuild during
        /// the thaw stays plain.
        /// </summary>
        private static bool _ground;

        /// <summary>
        /// Force shows winter even outside the season. Otherwise the synced setting has to exist
        /// and be on, and seasons have to be running in winter.
        /// </summary>
        internal static bool Active => Force || (Enabled != null && Enabled.Value && Seasons.Active && Seasons.Current == Seasons.Season.Winter);

        internal static int SnowedCount => Snowed.Count;
        internal static int WhitenedCount => Whitened.Count;

        /// <summary>Every biome but the Ashlands and the ocean.</summary>
        internal static bool Biome(Vector3 at)
        {
            // With no world generator loaded the spot counts as Meadows, so it can still take
            // snow.
            Heightmap.Biome biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(at) : Heightmap.Biome.Meadows;
            return biome != Heightmap.Biome.AshLands && biome != Heightmap.Biome.Ocean;
        }

        /// <summary>Whether this piece has nothing over it.</summary>
        /// <remarks>Asked with Valheim's own roof check. Re-asked every 20 to 30 seconds rather than every frame.</remarks>
        private static bool Open(WearNTear piece)
        {
            // The first call for a piece makes a cover whose Until is 0, so the roof is checked
            // straight away.
            Cover cover = Covers.GetValue(piece, _ => new Cover());
            float now = Time.time;
            if (now < cover.Until)
            {
                return cover.Open;
            }

            // Each piece gets its own random 20 to 30 seconds, so pieces loaded together do not
            // all re-run the roof check in the same frame.
            cover.Until = now + 20f + Random.Range(0f, 10f);
            Vector3 at = piece.transform.position;
            cover.Open = Biome(at) && !WearNTear.RoofCheck(piece.transform, at, out _, piece.m_roofCheckOffset);
            return cover.Open;
        }

        /// <summary>Out in the open, show the snow on the piece.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.UpdateSnowVisual))]
        private static bool RoofSnow(WearNTear __instance)
        {
            MeshRenderer snow = __instance.m_snow;
            // Above 0.25 buildup the game is already showing snow, so its own method is left to
            // run.
            if (snow == null || !Active || __instance.m_snowBuildup > 0.25f)
            {
                return true;
            }

            try
            {
                if (!Open(__instance))
                {
                    return true;
                }

                // The snow model Valheim would pick for the piece's health.
                float health = __instance.GetHealthPercentage();
                // Broken needs the broken model to exist. Worn needs its own model and is never on
                // together with broken, so only one model shows.
                bool broken = health <= 0.25f && __instance.m_snowBroken != null;
                bool worn = health <= 0.75f && __instance.m_snowWorn != null && !broken;
                snow.gameObject.SetActive(!worn && !broken);
                if (__instance.m_snowWorn != null)
                {
                    __instance.m_snowWorn.gameObject.SetActive(worn);
                }

                if (__instance.m_snowBroken != null)
                {
                    __instance.m_snowBroken.gameObject.SetActive(broken);
                }

                // Only when it starts, so a piece already snowed on is not set again.
                if (Snowed.Add(__instance) && MaterialMan.instance != null)
                {
                    // 0.65 is the snow level given to every piece out in the open during winter.
                    MaterialMan.instance.SetValue(__instance.gameObject, SnowLevel, 0.65f, false);
                }

                // Returning false skips the game's method, which would otherwise redraw the snow
                // for the piece's real buildup.
                return false;
            }
            catch (System.Exception e)
            {
                // A failure only logs and falls back to the game's own method, so one piece cannot
                // break every update.
                Plugin.Log.LogDebug("White winters roof: " + e.Message);
                return true;
            }
        }

        /// <summary>When winter is over, take the snow back off.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.UpdateSnowVisual))]
        private static void RoofThaw(WearNTear __instance)
        {
            // Checks that cost nothing come first. Remove both tests and un-marks the piece, so it
            // is reset just once.
            if (Snowed.Count == 0 || Active || !Snowed.Remove(__instance))
            {
                return;
            }

            // What Valheim would have written, had the season never snowed on this piece.
            if (__instance.m_snowBuildup <= 0.25f && MaterialMan.instance != null)
            {
                MaterialMan.instance.SetValue(__instance.gameObject, SnowLevel, 0f, false);
            }
        }

        /// <summary>The ground, as it is built.</summary>
        /// <remarks>The rebuilt mesh is whitened afresh.</remarks>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Heightmap), nameof(Heightmap.RebuildRenderMesh))]
        private static void GroundRebuilt(Heightmap __instance)
        {
            if (!_ground)
            {
                return;
            }

            try
            {
                Mesh mesh = RenderMesh.Invoke(__instance);
                if (mesh != null)
                {
                    // A rebuild hands the mesh new colours, so the old saved colours are out of
                    // date. They are dropped so Whiten saves the fresh ones.
                    GroundOriginal.Remove(mesh);
                    Whiten(mesh);
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogDebug("White winters ground: " + e.Message);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "Update")]
        private static void Tick(Player __instance)
        {
            // Only the local player runs the check. Otherwise every player in view would run it on
            // each frame.
            if (__instance != Player.m_localPlayer || Time.time < _next)
            {
                return;
            }

            _next = Time.time + 3f;
            bool active = Active;
            if (active != _was)
            {
                try
                {
                    Tint(active);
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogDebug("White winters: " + e.Message);
                }
            }

            // Saved even when Tint throws, so a failing tint is not retried every 3 seconds.
            _was = active;
        }

        internal static void Tint(bool white)
        {
            // Tint can be called from outside Tick, so it sets the state itself. Tick then does
            // not redo the same change.
            _was = white;
            _ground = white;
            if (white)
            {
                // The ground that already exists, rather than waiting for an update the heightmaps may not be getting.
                foreach (Heightmap map in Heightmap.GetAllHeightmaps())
                {
                    Mesh mesh = map != null ? RenderMesh.Invoke(map) : null;
                    if (mesh != null)
                    {
                        Whiten(mesh);
                    }
                }
            }
            else
            {
                // Mesh colours are not something Unity resets. Put back what each mesh had.
                foreach (Mesh mesh in Whitened)
                {
                    if (mesh != null && GroundOriginal.TryGetValue(mesh, out Color32[] original))
                    {
                        // A mesh whose vertex count has changed since it was saved gets no
                        // restore. Its entry is still removed, so it is not tried again.
                        if (original.Length == mesh.vertexCount)
                        {
                            mesh.colors32 = original;
                        }

                        GroundOriginal.Remove(mesh);
                    }
                }

                Whitened.Clear();
                // Pieces that are still alive stay in the set, so the post-update thaw can clear
                // their snow one by one.
                Snowed.RemoveWhere(piece => piece == null);
            }

            // Seasons tints again, so its own colours are reapplied over whatever this changed.
            Seasons.Retint();
        }

        /// <summary>Blends the ground colours towards the mountains' colour, keeping the originals to put back.</summary>
        private static void Whiten(Mesh mesh)
        {
            // Already whitened.
            if (GroundOriginal.TryGetValue(mesh, out _))
            {
                return;
            }

            Color32[] colors = mesh.colors32;
            if (colors == null || colors.Length == 0)
            {
                return;
            }

            Color32[] original = (Color32[])colors.Clone();
            for (int i = 0; i < colors.Length; i++)
            {
                Color32 c = colors[i];
                // A colour whose red and alpha are both over 127 is left as it is, and only the
                // rest are blended.
                if (c.r > 127 && c.a > 127)
                {
                    continue;
                }

                // With GroundWhite at 0.4 each colour moves 40% of the way to the mountain colour.
                // A red of 100 against a mountain red of 200 becomes 140.
                colors[i] = Color32.Lerp(c, Mountain, GroundWhite);
            }

            mesh.colors32 = colors;
            // Saved only after the colours are written. If the write throws, the mesh is not
            // marked as whitened.
            GroundOriginal.Add(mesh, original);
            if (!Whitened.Contains(mesh))
            {
                // Meshes that Unity has destroyed are cleared out on each add, so the list does
                // not grow without limit.
                Whitened.RemoveAll(other => other == null);
                Whitened.Add(mesh);
            }
        }

        /// <summary>The grass colour, paled in winter.</summary>
        internal static Color Grass(Color current)
        {
            // The grass is moved 80% of the way to a pale blue-white and keeps its own alpha.
            return !Active ? current : Color.Lerp(current, new Color(0.82f, 0.86f, 0.92f, current.a), 0.8f);
        }
    }
}
