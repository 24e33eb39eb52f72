using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    // ------------------------------------------------------------------
    // THOGN'S CAIRN
    //
    // The Quiet Cairn is built from the game's own black marble prefabs: a ring of
    // leaning posts, two fallen heads, a middle stand that is a RuneStone with a light
    // over it, and two standing lanterns. It is registered as a location in the Mistlands.
    // ------------------------------------------------------------------
    internal static class ThognPlace
    {
        internal const string PrefabName = "MP_ThognAltar";
        internal const string Label = "MP_Altar_Thogn";

        internal const string PinToken = "thogn_altar_pin";

        // The prefabs the cairn is built from.
        private const string StandSource = "blackmarble_altar_crystal"; // the middle stand
        private const string PostSource = "blackmarble_post01";         // a leaning post of black marble
        private const string HeadSource = "blackmarble_head_big01";     // a carved head
        private const string LampSource = "dvergrprops_lantern_standing";

        // Parts of a prefab whose name holds any of these are left out.
        private static readonly string[] Skip =
        {
            "low", "lod", "worn", "broken", "destruction", "collider", "model"
        };

        private static bool _registered;

        // Returns false when the cairn cannot be built or registered in this game build.
        internal static bool Register()
        {
            // Repeated calls after a successful registration do nothing and report success.
            if (_registered) return true;

            GameObject stand = PrefabManager.Instance.GetPrefab(StandSource);
            GameObject post = PrefabManager.Instance.GetPrefab(PostSource);
            // Either prefab alone is enough, because a post can stand in for the middle stand.
            if (stand == null && post == null)
            {
                Plugin.Log.LogWarning("The game has no black marble to build the Quiet Cairn "
                    + "from, so Thogn can only be called from the console.");
                return false;
            }

            // The container is empty, so every piece below is what becomes the location.
            GameObject root = ZoneManager.Instance.CreateLocationContainer(PrefabName);
            // A missing container means nothing is registered, and _registered stays false so a
            // later call can try again.
            if (root == null) return false;

            int posts = 0;
            if (post != null)
            {
                // Seven leaning posts in a loose ring around the middle stand.
                float[] turns = { 8f, 61f, 112f, 163f, 215f, 268f, 317f };
                // The three arrays are read by the same index, so they must all hold as many
                // entries as turns.
                float[] rings = { 5.6f, 5.9f, 5.4f, 5.8f, 5.5f, 6f, 5.7f };
                float[] heights = { 0.62f, 0.48f, 0.7f, 0.4f, 0.66f, 0.52f, 0.58f };

                for (int i = 0; i < turns.Length; i++)
                {
                    // The angle runs clockwise from +Z. For example, 90 degrees at ring 6 puts a
                    // post at (6, 0, 0).
                    float turn = turns[i] * Mathf.Deg2Rad;
                    Vector3 at = new Vector3(Mathf.Sin(turn) * rings[i], 0f,
                        Mathf.Cos(turn) * rings[i]);

                    Quaternion lean = Quaternion.Euler(
                        i % 2 == 0 ? 5f : -6f,
                        turns[i] + 45f,                 // swung so a flat face meets you
                        i % 3 == 0 ? -7f : 4f);

                    // A post whose prefab has no wanted mesh returns null and is left out of the
                    // count.
                    if (Whole(root, "QuietPost" + i, post, at, lean,
                            new Vector3(0.55f, heights[i], 0.55f), 0.5f) != null) posts++;
                }
            }

            // Two heads lying around the stand, turned away from each other and knocked on
            // their side.
            GameObject head = PrefabManager.Instance.GetPrefab(HeadSource);
            int heads = 0;
            if (head != null)
            {
                float[] turns = { 35f, 190f };
                for (int i = 0; i < turns.Length; i++)
                {
                    float turn = turns[i] * Mathf.Deg2Rad;
                    // At 35 degrees the head lies about (1.95, 0, 2.79) from the middle.
                    Vector3 at = new Vector3(Mathf.Sin(turn) * 3.4f, 0f, Mathf.Cos(turn) * 3.4f);
                    Quaternion lay = Quaternion.Euler(i == 0 ? 14f : -9f, turns[i] + 180f,
                        i == 0 ? 8f : -12f);

                    if (Whole(root, "SilentHead" + i, head, at, lay,
                            Vector3.one * 0.9f, 0.35f) != null) heads++;
                }
            }

            GameObject horn;
            if (stand != null)
            {
                // The marble altar stand, turned a little.
                horn = Whole(root, "HornStand", stand, Vector3.zero,
                    Quaternion.Euler(0f, 20f, 0f), Vector3.one * 1.25f, 0.05f);
            }
            else
            {
                // Without the stand, a short post takes its place.
                horn = Whole(root, "HornStand", post,
                    Vector3.zero, Quaternion.identity,
                    new Vector3(0.7f, 0.3f, 0.7f), 0.2f);
            }

            // The cairn is never registered without a middle part, because that part is the
            // RuneStone the horn works through.
            if (horn == null)
            {
                Plugin.Log.LogWarning("The Quiet Cairn has no middle stone in this build of the "
                    + "game, so Thogn can only be called from the console.");
                return false;
            }
            Stone(horn);
            // Glow runs after Whole, so it can read the box collider that Whole added.
            Glow(horn);

            // Two standing lanterns beside the stand.
            GameObject lantern = PrefabManager.Instance.GetPrefab(LampSource);
            if (lantern != null)
            {
                Whole(root, "ColdLamp0", lantern,
                    new Vector3(1.6f, 0f, 0.9f), Quaternion.Euler(0f, 70f, 0f), Vector3.one * 1.3f, 0f);
                Whole(root, "ColdLamp1", lantern,
                    new Vector3(-1.5f, 0f, -1.1f), Quaternion.Euler(6f, 200f, -4f), Vector3.one * 1.3f, 0.05f);
            }

            // Quantity 5 asks for up to five cairns, each at least 1500 m from another and within
            // 10500 m of the world's middle.
            var def = new LocationConfig
            {
                // A Mistlands cairn, set in Mistlands ground, and nowhere else.
                Biome = Heightmap.Biome.Mistlands,
                Quantity = 5,
                MinDistance = 0f,
                MaxDistance = 10500f,
                MinDistanceFromSimilar = 1500f,
                ExteriorRadius = 9f,
                ClearArea = true,
                RandomRotation = true,
                SlopeRotation = false,
                MinTerrainDelta = 0f,
                MaxTerrainDelta = 4f,
                MinAltitude = 2f,
                InForest = false,
                Group = PrefabName,
                IconAlways = false,
                IconPlaced = false,
            };

            var location = new CustomLocation(root, false, def);
            // The random damage flag is cleared only when Jotunn supplied a Location component.
            if (location.Location != null) location.Location.m_applyRandomDamage = false;
            bool ok = ZoneManager.Instance.AddCustomLocation(location);
            if (!ok) return false;
            // _registered is set only after AddCustomLocation accepts the cairn, so a refused
            // location can be tried again.
            _registered = true;

            Plugin.Log.LogInfo("Built the Quiet Cairn: a horn stand of "
                + (stand != null ? StandSource : PostSource) + ", "
                + posts + " leaning black marble posts and " + heads + " fallen heads around it, "
                + "set in the Mistlands.");
            return true;
        }

        // ------------------------------------------------------------------------------

        // A part is wanted when it and every parent up to the root are active and none of
        // them is named as skipped.
        private static bool Wanted(Transform part, Transform root)
        {
            // Walking stops at the root, so the root's own name and active state are never checked
            // against the skip list.
            for (Transform t = part; t != null && t != root; t = t.parent)
            {
                if (!t.gameObject.activeSelf) return false;

                // The match is by substring, so any name containing "model" or "low" is skipped as
                // well, for example "Flower".
                string name = t.gameObject.name.ToLowerInvariant();
                foreach (string skip in Skip)
                    if (name.Contains(skip)) return false;
            }
            return true;
        }

        // Copies every wanted mesh of a prefab under a new object of its own, with a box
        // collider around all of them, then turns and scales that object and sets it so
        // its foot stands at the given spot, sunk by the given depth. Returns null when the
        // prefab has nothing to show.
        private static GameObject Whole(GameObject parent, string name, GameObject source,
            Vector3 at, Quaternion lay, Vector3 scale, float sink)
        {
            if (source == null) return null;

            var piece = new GameObject(name);
            piece.transform.SetParent(parent.transform, false);
            piece.transform.localPosition = Vector3.zero;
            piece.transform.localRotation = Quaternion.identity;
            piece.transform.localScale = Vector3.one;

            int layer = LayerMask.NameToLayer("static_solid");
            if (layer >= 0) piece.layer = layer;

            // Each mesh is placed relative to the source prefab's root, so the source's own
            // position and rotation are dropped.
            Matrix4x4 toSource = source.transform.worldToLocalMatrix;
            Bounds box = default(Bounds);
            bool first = true;
            int meshes = 0;

            foreach (MeshFilter filter in source.GetComponentsInChildren<MeshFilter>(true))
            {
                MeshRenderer shown = filter != null ? filter.GetComponent<MeshRenderer>() : null;
                if (filter == null || filter.sharedMesh == null || shown == null || !shown.enabled) continue;
                if (shown.sharedMaterials == null || shown.sharedMaterials.Length == 0) continue;
                if (!Wanted(filter.transform, source.transform)) continue;

                Matrix4x4 place = toSource * filter.transform.localToWorldMatrix;
                var copy = new GameObject(filter.gameObject.name);
                copy.transform.SetParent(piece.transform, false);
                copy.layer = piece.layer;
                copy.transform.localPosition = place.GetColumn(3);
                copy.transform.localRotation = place.rotation;
                // lossyScale cannot hold shear, so a mesh under skewed parents is copied as an
                // approximation.
                copy.transform.localScale = place.lossyScale;
                copy.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                copy.AddComponent<MeshRenderer>().sharedMaterials = shown.sharedMaterials;

                Bounds mesh = filter.sharedMesh.bounds;
                // All eight corners of the mesh's local box are moved into place, so the collider
                // holds each mesh however it is turned.
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 point = place.MultiplyPoint3x4(new Vector3(
                        (corner & 1) == 0 ? mesh.min.x : mesh.max.x,
                        (corner & 2) == 0 ? mesh.min.y : mesh.max.y,
                        (corner & 4) == 0 ? mesh.min.z : mesh.max.z));
                    if (first)
                    {
                        box = new Bounds(point, Vector3.zero);
                        first = false;
                    }
                    else
                    {
                        box.Encapsulate(point);
                    }
                }
                meshes++;
            }

            // A prefab with nothing to show leaves no empty object behind under the root.
            if (meshes == 0)
            {
                UnityEngine.Object.DestroyImmediate(piece);
                return null;
            }

            var collider = piece.AddComponent<BoxCollider>();
            collider.center = box.center;
            collider.size = box.size;

            Vector3 foot = new Vector3(box.center.x, box.min.y, box.center.z);
            piece.transform.localRotation = lay;
            piece.transform.localScale = scale;
            // The scaled and rotated foot point is subtracted, so the bottom middle of the box
            // lands on at, then the piece is lowered by sink.
            piece.transform.localPosition = at - lay * Vector3.Scale(foot, scale) - new Vector3(0f, sink, 0f);
            return piece;
        }

        private static void Stone(GameObject part)
        {
            var stone = part.AddComponent<RuneStone>();
            stone.m_name = Loc.Token("thogn_altar_name");
            stone.m_topic = Loc.Token("thogn_altar_name");
            stone.m_label = Label;

            // One fixed text.
            stone.m_text = Loc.Token("thogn_altar_text");
            stone.m_locationName = "";
            // An empty random list together with m_text means the stone always shows the one fixed
            // text.
            stone.m_randomTexts = new List<RuneStone.RandomRuneText>();
        }

        // A faint point of light off the top of the stand, so the stand can be found.
        private static void Glow(GameObject part)
        {
            var pole = part.GetComponent<BoxCollider>();
            var light = new GameObject("HornLight");
            light.transform.SetParent(part.transform, false);
            // Without a collider the light sits 1.5 m up. Otherwise it sits 0.3 m above the top of
            // the box, in local units before the piece's scale.
            light.transform.localPosition = pole != null
                ? new Vector3(pole.center.x, pole.center.y + pole.size.y * 0.5f + 0.3f, pole.center.z)
                : new Vector3(0f, 1.5f, 0f);

            var lamp = light.AddComponent<Light>();
            lamp.type = LightType.Point;
            lamp.color = new Color(0.45f, 0.8f, 1f, 1f);
            lamp.range = 8f;
            lamp.intensity = 1.3f;
            lamp.shadows = LightShadows.None;
        }

        // ------------------------------------------------------------------------------

        internal static bool Is(string name)
        {
            // The match is ordinal and case-sensitive. A null name never matches.
            return string.Equals(name, PrefabName, StringComparison.Ordinal);
        }
    }
}
