using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// A snap point this mod added to a prefab, kept apart from the ones the prefab
    /// already had. <c>Owner</c> names what added it: <c>"chest"</c>,
    /// <c>"wall"</c>, <c>"extra"</c>, <c>"fence"</c> or <c>"hearth"</c>.
    /// </summary>
    internal sealed class AddedSnapPoint : MonoBehaviour
    {
        /// <summary>
        /// Which feature added this point; Strip only removes points whose Owner equals the given
        /// value exactly.
        /// </summary>
        internal string Owner;

        /// <summary>
        /// Records the root's name in Changed so the next SyncLive copies the new point onto pieces
        /// already in the world.
        /// </summary>
        internal static GameObject Add(Transform root, string name, string owner, Vector3 at)
        {
            var go = new GameObject(name) { tag = Tag };
            go.AddComponent<AddedSnapPoint>().Owner = owner;
            go.transform.SetParent(root, false);
            go.transform.localPosition = at;
            Changed.Add(root.name);
            return go;
        }

        /// <summary>
        /// Returns how many points were removed, and records the prefab as changed only when at
        /// least one was.
        /// </summary>
        internal static int Strip(GameObject prefab, string owner)
        {
            if (prefab == null) return 0;
            Transform root = prefab.transform;
            // Collected first and destroyed after the loop, because destroying a child while
            // walking by index would shift the later children and skip some.
            var doomed = new List<GameObject>();
            for (int i = 0; i < root.childCount; i++)
            {
                Transform child = root.GetChild(i);
                AddedSnapPoint mine = child.GetComponent<AddedSnapPoint>();
                if (mine != null && mine.Owner == owner) doomed.Add(child.gameObject);
            }
            foreach (GameObject go in doomed) Object.DestroyImmediate(go);
            if (doomed.Count > 0) Changed.Add(prefab.name);
            return doomed.Count;
        }

        /// <summary>
        /// Copy the added snap points of every prefab this mod changed onto the pieces that already
        /// stand in the world. Pieces near the local player are updated at once; the rest are queued
        /// and handled a chunk per frame.
        /// </summary>
        internal static void SyncLive()
        {
            if (Changed.Count == 0) return;
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) { Changed.Clear(); return; }
            // A new scene means new prefabs; anything left from the last one belongs to it.
            if (_drainer != scene) { _drainer = null; Pending.Clear(); Queued.Clear(); _synced = 0; }
            try
            {
                Player local = Player.m_localPlayer;
                bool near = local != null;
                var here = near ? local.transform.position : Vector3.zero;

                Live.Clear();
                // Asks for every piece at any distance from the origin, so this is a full list of
                // loaded pieces.
                Piece.GetAllPiecesInRadius(Vector3.zero, float.MaxValue, Live);
                foreach (Piece piece in Live)
                {
                    if (piece == null) continue;
                    string pieceName = Utils.GetPrefabName(piece.gameObject);
                    if (!Changed.Contains(pieceName)) continue;
                    // Compares squared distances so no square root is needed: 50 m gives 2500.
                    if (near && (piece.transform.position - here).sqrMagnitude <= CysaRa.Content.AddedSnapPoint.NearRange * CysaRa.Content.AddedSnapPoint.NearRange)
                    {
                        GameObject prefab = scene.GetPrefab(pieceName);
                        // Skips a piece that is the prefab itself, since copying onto it would
                        // destroy the very points being copied.
                        if (prefab == null || prefab == piece.gameObject) continue;
                        Copy(prefab.transform, piece.transform);
                        _synced++;
                    }
                    else if (Queued.Add(piece)) Pending.Add(piece);
                }
            }
            catch (System.Exception e) { Plugin.Log.LogDebug("Could not bring the snap points of pieces already in the world up to date: " + e.Message); }
            finally { Live.Clear(); Changed.Clear(); }

            // A running drain keeps reading Pending, so newly queued pieces are picked up by it
            // rather than by a second coroutine.
            if (_drainer != null) return;          // already spreading the far ones
            if (Pending.Count == 0) { Told(); return; }
            // Set before starting, so a second SyncLive in the same frame sees the drain as
            // running.
            _drainer = scene;
            try { scene.StartCoroutine(Drain(scene)); }
            catch (System.Exception e) { _drainer = null; Pending.Clear(); Queued.Clear(); Plugin.Log.LogDebug("Could not spread the snap point update over the next frames: " + e.Message); Told(); }
        }

        /// <summary>
        /// Copy the snap points of the prefab onto each queued piece, a chunk at a time and skipping
        /// any piece already gone.
        /// </summary>
        static IEnumerator Drain(ZNetScene scene)
        {
            int next = 0;
            bool failed = false;
            while (next < Pending.Count)
            {
                // Waits a frame before each chunk, so the first chunk runs on the frame after
                // SyncLive.
                yield return null;
                // Stops without clearing anything when the scene is gone or a new scene has taken
                // over; SyncLive already reset the shared lists for that case.
                if (scene == null || _drainer != scene) yield break;
                // At most 300 pieces per frame. With 1000 queued pieces this takes four frames:
                // 300, 300, 300 and 100.
                int stop = Mathf.Min(Pending.Count, next + CysaRa.Content.AddedSnapPoint.PerFrame);
                while (next < stop)
                {
                    Piece piece = Pending[next++];
                    if (piece == null) continue;       // taken off while we waited
                    try
                    {
                        GameObject prefab = scene.GetPrefab(Utils.GetPrefabName(piece.gameObject));
                        if (prefab == null || prefab == piece.gameObject) continue;
                        Copy(prefab.transform, piece.transform);
                        _synced++;
                    }
                    catch (System.Exception e)
                    {
                        // Keep it short if it keeps going wrong: one note in the log, not a line per piece.
                        if (!failed) { failed = true; Plugin.Log.LogDebug("Could not bring the snap points of pieces already in the world up to date: " + e.Message); }
                    }
                }
            }
            _drainer = null;
            Pending.Clear();
            Queued.Clear();
            Told();
        }

        /// <summary>
        /// Logs the total once and resets it, so each finished pass reports only its own count.
        /// </summary>
        static void Told()
        {
            if (_synced > 0) Plugin.Log.LogInfo("Snap points brought up to date on " + _synced + " pieces already in the world, so they snap the same as pieces loaded after the change.");
            _synced = 0;
        }

        static readonly HashSet<string> Changed = new HashSet<string>(System.StringComparer.Ordinal);
        static readonly List<Piece> Live = new List<Piece>();
        static readonly List<GameObject> Doomed = new List<GameObject>();
        static readonly List<Piece> Pending = new List<Piece>();
        static readonly HashSet<Piece> Queued = new HashSet<Piece>();

        /// <summary>
        /// Removes every added point on the target, whatever its owner, then rebuilds them from the
        /// prefab. Repeated syncs therefore never duplicate points, and points stripped from the
        /// prefab also disappear from live pieces.
        /// </summary>
        static void Copy(Transform from, Transform to)
        {
            Doomed.Clear();
            for (int i = 0; i < to.childCount; i++)
            {
                Transform child = to.GetChild(i);
                if (child.GetComponent<AddedSnapPoint>() != null) Doomed.Add(child.gameObject);
            }
            foreach (GameObject go in Doomed) Object.DestroyImmediate(go);
            Doomed.Clear();
            for (int i = 0; i < from.childCount; i++)
            {
                Transform child = from.GetChild(i);
                AddedSnapPoint h = child.GetComponent<AddedSnapPoint>();
                if (h == null) continue;
                var go = new GameObject(child.name) { tag = Tag };
                go.AddComponent<AddedSnapPoint>().Owner = h.Owner;
                go.transform.SetParent(to, false);
                go.transform.localPosition = child.localPosition;
            }
        }

        internal const string Chest = "chest";
        internal const string Wall = "wall";
        internal const string Extra = "extra";
        internal const string Fence = "fence";
        internal const string Hearth = "hearth";
        const string Tag = "snappoint";
        const float NearRange = 50f;
        const int PerFrame = 300;
        static ZNetScene _drainer;
        static int _synced;
    }
}
