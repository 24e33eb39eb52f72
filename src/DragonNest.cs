using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    // A large dragon nest, built from a rug widened into a bed and ringed with
    // the game's own log pole mesh and materials.
    //
    // A tame dragon that rests on it heals faster, and a tame dragon told to
    // stay near one is sent back to it.
    [HarmonyPatch]
    internal static class DragonNest
    {
        internal const string PrefabName = "MP_DragonNest";

        // The rug makes the bed. The first one that is present is used.
        internal static readonly string[] BedSources = new string[] { "rug_straw", "rug_deer", "rug_wolf" };

        private const string LogSource = "wood_pole_log";

        // The bed is scaled to this width, so a dragon fits on it.
        internal const float BedWidth = 3.4f;

        internal const float RingRadius = 2.0f;

        internal const float LogThick = 0.32f;
        internal const float TopThick = 0.26f;
        internal const int LogsPerRing = 8;
        internal static Synced<bool> Enabled;
        private static bool _hooked;
        private static bool _registered;

        internal static bool On
        {
            // The nest works only while the young dragons feature is on as well.
            get { return Enabled != null && Enabled.Value && WildDragonBabies.On; }
        }

        // The nests that are standing, so a dragon resting on one can find it.
        internal static readonly List<DragonNestBed> All = new List<DragonNestBed>();

        internal const float Reach = 2.6f;
        internal const float StayReach = 8f;
        internal const float RestEvery = 2f;

        internal const float RestTimes = 3f;
        internal static void Init()
        {
            // This guard keeps the handler from being subscribed twice when Init runs more than
            // once.
            if (_hooked) return;
            _hooked = true;

            // Build prefabs clone a vanilla prefab, so they are made once they are
            // available.
            PrefabManager.OnVanillaPrefabsAvailable += Register;
        }

        private static void Register()
        {
            // The vanilla-prefabs event can fire more than once. This guard keeps a second clone
            // with the same name from being made.
            if (_registered) return;
            _registered = true;
            try
            {
                GameObject prefab = null;
                foreach (string source in BedSources)
                {
                    if (PrefabManager.Instance.GetPrefab(source) == null) continue;
                    prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, source);
                    if (prefab != null) break;
                }
                // A clone without a Piece cannot be placed, so it is treated the same as a missing
                // rug.
                if (prefab == null || prefab.GetComponent<Piece>() == null)
                {
                    Plugin.Log.LogWarning("Could not find a rug to make the dragon nest from, so it is left out.");
                    return;
                }

                Piece root = prefab.GetComponent<Piece>();
                root.m_allowedInDungeons = false;
                root.m_canBeRemoved = true;
                // The rug's comfort is removed, so the nest adds nothing to rest comfort.
                root.m_comfort = 0;
                root.m_comfortGroup = Piece.ComfortGroup.None;

                Widen(prefab);
                if (!Ring(prefab))
                {
                    Plugin.Log.LogWarning("The dragon nest has no log ring, the game's log pole is not built the way it used to be.");
                }

                prefab.AddComponent<DragonNestBed>();

                PieceConfig piece = new PieceConfig
                {
                    Name = Loc.Token("dragonnest_name"),
                    Description = Loc.Token("dragonnest_desc"),
                    PieceTable = PieceTables.Hammer,
                    Category = PieceCategories.Furniture,
                    CraftingStation = CraftingStations.Workbench,
                    Requirements = new[]
                    {
                        new RequirementConfig { Item = "Wood", Amount = 12, Recover = true },
                        new RequirementConfig { Item = "DeerHide", Amount = 4, Recover = true }
                    }
                };

                CustomPiece custom = new CustomPiece(prefab, false, piece);

                // The piece is shown or hidden with On, so it follows the synced setting.
                Features.TrackGated(custom, () => On);

                if (PieceManager.Instance.AddPiece(custom))
                {
                    Plugin.Log.LogInfo("Registered the dragon nest.");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not make the dragon nest, so it is left out. " + e.Message);
            }
        }

        // Scales the rug's parts across the ground so the bed is BedWidth wide,
        // leaving its height alone. Snap points stay on the prefab and are only
        // moved out to match.
        private static void Widen(GameObject prefab)
        {
            Bounds whole = new Bounds(Vector3.zero, Vector3.zero);
            bool any = false;
            foreach (MeshRenderer render in prefab.GetComponentsInChildren<MeshRenderer>(true))
            {
                MeshFilter filter = render.GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null) continue;
                Bounds b = filter.sharedMesh.bounds;
                // Each renderer's mesh bounds are taken into the prefab root's space, so parts
                // that are nested, rotated or scaled all land in one frame before they are merged.
                Matrix4x4 local = prefab.transform.worldToLocalMatrix * render.transform.localToWorldMatrix;
                Vector3 c = local.MultiplyPoint3x4(b.center);
                Vector3 e = b.extents;
                // The box is rotated into root space by summing the absolute parts of each rotated
                // half-extent. This gives the axis-aligned box around the turned one. For example,
                // a 1 by 1 square turned 45 degrees gives about 0.707 + 0.707 = 1.414 on each
                // side.
                Vector3 x = local.MultiplyVector(new Vector3(e.x, 0, 0));
                Vector3 y = local.MultiplyVector(new Vector3(0, e.y, 0));
                Vector3 z = local.MultiplyVector(new Vector3(0, 0, e.z));
                Vector3 extents = new Vector3(
                    Mathf.Abs(x.x) + Mathf.Abs(y.x) + Mathf.Abs(z.x),
                    Mathf.Abs(x.y) + Mathf.Abs(y.y) + Mathf.Abs(z.y),
                    Mathf.Abs(x.z) + Mathf.Abs(y.z) + Mathf.Abs(z.z));
                Bounds box = new Bounds(c, extents * 2f);
                if (!any)
                {
                    whole = box;
                    any = true;
                }
                else
                {
                    whole.Encapsulate(box);
                }
            }
            // With no mesh found, nothing is measured and the rug keeps its own size.
            if (!any) return;

            float size = Mathf.Max(whole.size.x, whole.size.z);
            // A rug with almost no ground size would give a huge scale, so it is left as it is.
            if (size < 0.1f) return;
            // The larger ground side sets the scale. A rug 2 wide gives k = 3.4 / 2 = 1.7, and
            // both ground axes are scaled by it, so the rug keeps its shape.
            float k = BedWidth / size;

            // Copied off before anything is parented, so adding the new parent
            // does not itself disturb the list being read.
            List<Transform> original = new List<Transform>();
            foreach (Transform child in prefab.transform) original.Add(child);

            GameObject parent = new GameObject("NestBed");
            parent.layer = prefab.layer;
            parent.transform.SetParent(prefab.transform, false);
            // Y stays at 1 so the bed keeps the rug's thickness and does not float or sink.
            parent.transform.localScale = new Vector3(k, 1f, k);

            foreach (Transform child in original)
            {
                // A snap point stays on the prefab itself and is moved out to the
                // widened edge.
                if (child.CompareTag("snappoint"))
                {
                    // Snap points are not reparented. They must stay direct children of the
                    // prefab, so their position is scaled by hand with the same k.
                    child.localPosition = new Vector3(
                        child.localPosition.x * k,
                        child.localPosition.y,
                        child.localPosition.z * k);
                    continue;
                }

                child.SetParent(parent.transform, false);
            }

            // The bounds were taken before anything moved, so they are
            // remeasured rather than trusted.
            LODGroup group = prefab.GetComponent<LODGroup>();
            if (group != null) group.RecalculateBounds();
        }

        // The game's log pole mesh, both levels of detail, read off the log pole
        // prefab. Only the vertical logs are wanted.
        internal static bool Log(out MeshFilter log, out MeshFilter low)
        {
            log = null;
            low = null;
            GameObject pole = PrefabManager.Instance.GetPrefab(LogSource);
            if (pole == null) return false;
            foreach (MeshFilter filter in pole.GetComponentsInChildren<MeshFilter>(true))
            {
                string name = filter.sharedMesh != null ? filter.sharedMesh.name : "";
                // Only the first mesh of each name that has a renderer is kept. Both levels share
                // the full-detail log's materials.
                if (name == "VerticalLog" && log == null && filter.GetComponent<MeshRenderer>() != null) log = filter;
                else if (name == "VerticalLog_lod" && low == null && filter.GetComponent<MeshRenderer>() != null) low = filter;
            }
            // A missing low-detail mesh still counts as success. The ring is then built without an
            // LOD group.
            return log != null;
        }

        // A ring of the game's logs laid as planks around the bed, in two
        // courses, the upper one offset by half a step so the joins break.
        //
        // Two LOD levels when the pole has a low detail mesh, built through the
        // ring's own LODGroup.
        private static bool Ring(GameObject prefab)
        {
            MeshFilter log, low;
            if (!Log(out log, out low)) return false;
            GameObject ring = new GameObject("NestRing");
            ring.layer = prefab.layer;
            ring.transform.SetParent(prefab.transform, false);

            float angle = 360f / LogsPerRing;
            // This is the chord of one side of the octagon. 2 × 2.0 × tan(22.5°) ≈ 1.657, and
            // adding LogThick gives about 1.977 per lower log.
            float span = 2f * RingRadius * Mathf.Tan(angle * Mathf.Deg2Rad * 0.5f);
            Material[] materials = log.GetComponent<MeshRenderer>().sharedMaterials;

            List<Renderer> top = new List<Renderer>();
            List<Renderer> far = new List<Renderer>();
            for (int i = 0; i < LogsPerRing; i++)
            {
                // The lower course sits at half-step angles (22.5°, 67.5°, …). The upper course
                // uses whole steps (0°, 45°, …), so each upper log spans a lower join.
                float radians = (i * angle + angle * 0.5f) * Mathf.Deg2Rad;
                Vector3 outward = new Vector3(Mathf.Sin(radians), 0f, Mathf.Cos(radians));
                Vector3 centre = outward * RingRadius + Vector3.up * 0.16f;
                Vector3 tangent = new Vector3(Mathf.Cos(radians), 0f, -Mathf.Sin(radians));

                // Longer than the side of the ring by its thickness, so it
                // overlaps its neighbours.
                top.Add(Lay(ring.transform, "log_" + i, log.sharedMesh, materials, centre, tangent, span + LogThick, LogThick, true));

                // The upper course, offset by half a step and a little inward.
                Vector3 up = new Vector3(Mathf.Sin(i * angle * Mathf.Deg2Rad), 0f, Mathf.Cos(i * angle * Mathf.Deg2Rad)) * (RingRadius - 0.05f);
                Vector3 crossing = new Vector3(Mathf.Cos(i * angle * Mathf.Deg2Rad), 0f, -Mathf.Sin(i * angle * Mathf.Deg2Rad));

                // The upper log is raised above the lower course and pulled 0.05 inward. It is
                // thinner, so it sits on the ring rather than beside it.
                top.Add(Lay(ring.transform, "top_" + i, log.sharedMesh, materials, up + Vector3.up * 0.424f, crossing, span + TopThick, TopThick, true));

                // The same lower course at the game's other level of detail,
                // without shadows.
                if (low != null)
                {
                    // The low-detail log takes the same place, direction and length as the lower
                    // log. Switching level then does not shift the ring.
                    far.Add(Lay(ring.transform, "far_" + i, low.sharedMesh, materials, outward * RingRadius + Vector3.up * 0.16f, tangent, span + LogThick, LogThick, false));
                }
            }

            if (far.Count > 0)
            {
                LODGroup group = ring.AddComponent<LODGroup>();
                // Full detail shows while the ring covers more than 12% of screen height and the
                // low mesh down to 2%. Below that the ring is culled. The upper course exists only
                // in full detail.
                group.SetLODs(new LOD[]
                {
                    new LOD(0.12f, top.ToArray()),
                    new LOD(0.02f, far.ToArray())
                });
                group.RecalculateBounds();
            }
            return true;
        }

        // The index of the longest axis of the bounds.
        private static int Longest(Bounds bounds)
        {
            Vector3 e = bounds.size;
            if (e.x >= e.y && e.x >= e.z) return 0;
            // On ties, x wins over y, and y over z.
            return e.y >= e.z ? 1 : 2;
        }

        // One piece of the ring, with the mesh's longest axis running along the
        // given direction at the given length and the other two scaled to the
        // given thickness, centred on the given point.
        private static Renderer Lay(Transform parent, string name, Mesh mesh, Material[] materials, Vector3 centre, Vector3 along, float length, float thick, bool shadows)
        {
            GameObject obj = new GameObject(name);
            obj.layer = parent.gameObject.layer;
            obj.transform.SetParent(parent, false);

            Bounds box = mesh.bounds;
            int axis = Longest(box);
            Vector3 from = Vector3.zero;
            from[axis] = 1f;
            Vector3 scale = new Vector3(
                thick / Mathf.Max(0.001f, box.size.x),
                thick / Mathf.Max(0.001f, box.size.y),
                thick / Mathf.Max(0.001f, box.size.z));
            // The 0.001 floor keeps a flat mesh axis from dividing by zero.
            scale[axis] = length / Mathf.Max(0.001f, box.size[axis]);

            Quaternion rotation = Quaternion.FromToRotation(from, along.normalized);
            obj.transform.localRotation = rotation;
            obj.transform.localScale = scale;
            // Rotation and scale are applied about the object's origin, not the mesh centre. The
            // scaled, rotated mesh centre is subtracted so the log's middle lands on the given
            // point.
            obj.transform.localPosition = centre - rotation * Vector3.Scale(box.center, scale);

            obj.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer render = obj.AddComponent<MeshRenderer>();
            render.sharedMaterials = materials;
            render.shadowCastingMode = shadows ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
            return render;
        }

        internal static bool IsDragon(Character character)
        {
            return character != null
                && character.IsTamed()
                && !character.IsDead()
                && WildDragonBabies.IsBaby(Utils.GetPrefabName(character.gameObject));
        }

        internal static DragonNestBed Nearest(Vector3 at, float reach)
        {
            DragonNestBed best = null;
            // The search starts at reach squared, so only nests within reach count. The closest
            // one wins, and on equal distance the later nest in the list replaces the earlier.
            float bestDistance = reach * reach;
            foreach (DragonNestBed nest in All)
            {
                if (nest == null || !nest.Standing) continue;
                Vector3 from = nest.transform.position - at;
                // Nests more than 3 above or below are ignored. Distance is then measured on the
                // ground plane only.
                if (Mathf.Abs(from.y) > 3f) continue;
                from.y = 0f;
                if (from.sqrMagnitude > bestDistance) continue;
                bestDistance = from.sqrMagnitude;
                best = nest;
            }
            return best;
        }

        internal static bool Holds(Vector3 at)
        {
            return On && All.Count > 0 && Nearest(at, Reach) != null;
        }

        // The extra healing on top of the game's own regeneration, so a resting
        // dragon heals three times as fast in all.
        internal static float RestHeal(Character dragon, float seconds)
        {
            if (dragon == null || dragon.m_regenAllHPTime <= 0f) return 0f;
            // This gives twice the game's own full-regeneration rate over the given time. For
            // example, max health 100, full regen time 60 and 2 seconds give 100 / 60 × 2 × 2 ≈
            // 6.67. A zero regen time gives no bonus and avoids a divide by zero.
            return (dragon.GetMaxHealth() / dragon.m_regenAllHPTime) * seconds * 2f;
        }

        // A tame dragon rests when it is neither hungry nor alerted.
        internal static bool Rests(Character dragon)
        {
            if (!IsDragon(dragon)) return false;
            Tameable tame = dragon.GetComponent<Tameable>();
            if (tame != null && tame.IsHungry()) return false;
            BaseAI ai = dragon.GetBaseAI();
            return ai == null || !ai.IsAlerted();
        }

        // A tame dragon that is told to stay near a nest is given the nest as
        // its patrol point, so it goes back to it.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Tameable), "RPC_Command")]
        private static void Stay(Tameable __instance)
        {
            if (!On || __instance == null) return;
            try
            {
                Character dragon = __instance.GetComponent<Character>();
                ZNetView view = __instance.GetComponent<ZNetView>();
                MonsterAI ai = __instance.GetComponent<MonsterAI>();
                // Only the owner of the dragon's ZDO writes the patrol point. Others would have
                // their writes overwritten or rejected.
                if (!IsDragon(dragon) || view == null || !view.IsValid() || !view.IsOwner()) return;
                // A dragon that is following someone was told to follow, not stay, so it gets no
                // patrol point.
                if (ai == null || ai.GetFollowTarget() != null) return;

                DragonNestBed nest = Nearest(dragon.transform.position, StayReach);
                if (nest == null) return;

                ZDO zdo = view.GetZDO();
                zdo.Set(ZDOVars.s_patrolPoint, nest.transform.position);
                zdo.Set(ZDOVars.s_patrol, true);
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Dragon nest stay: " + e.Message);
            }
        }
    }

    // Heals tame dragons resting on the nest every couple of seconds, and
    // shows how many are resting on it. Where two nests reach a dragon, only
    // the nearest one heals it.
    internal sealed class DragonNestBed : MonoBehaviour, Hoverable
    {
        public string GetHoverName()
        {
            return Loc.T("dragonnest_name");
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public string GetHoverText()
        {
            if (!Standing) return "";
            string title = Loc.T("dragonnest_name");
            if (!DragonNest.On) return title + "\n" + Loc.T("dragonnest_off");
            int resting = Resting();
            return title + "\n" + (resting > 0 ? Loc.T("dragonnest_resting", resting) : Loc.T("dragonnest_empty"));
        }

        private ZNetView _nview;
        private float _next;
        private bool _told;

        internal bool Standing
        {
            // Comparing this with null uses Unity's destroyed-object check. A nest that is
            // destroyed but still in All counts as not standing.
            get { return this != null && _nview != null && _nview.IsValid(); }
        }

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            // The first tick is set at a random time within one period. Many nests loaded together
            // then do not all scan on the same frame.
            _next = Time.time + UnityEngine.Random.Range(0f, DragonNest.RestEvery);
            DragonNest.All.Add(this);
        }

        private void OnDestroy()
        {
            DragonNest.All.Remove(this);
        }

        private void Update()
        {
            if (Time.time < _next) return;
            // The next tick is set before the checks, so a disabled or fallen nest still waits a
            // full period before it checks again.
            _next = Time.time + DragonNest.RestEvery;
            if (!DragonNest.On || !Standing) return;

            try
            {
                Near.Clear();
                // The scan radius is wider than Reach. The Nearest check below decides which nest
                // a dragon actually belongs to.
                Character.GetCharactersInRange(transform.position, 3.6f, Near);
                foreach (Character c in Near)
                {
                    if (c == null || !DragonNest.Rests(c)) continue;
                    ZNetView view = c.GetComponent<ZNetView>();

                    // Only the dragon's owner heals it.
                    if (view == null || !view.IsValid() || !view.IsOwner()) continue;
                    // This check means a dragon in reach of two nests is healed only by the
                    // nearest one, not twice.
                    if (DragonNest.Nearest(c.transform.position, DragonNest.Reach) != this) continue;

                    float back = DragonNest.RestHeal(c, DragonNest.RestEvery);
                    if (back <= 0f) continue;

                    // A dragon at full health gets no heal, and it does not trigger the one-time
                    // log line.
                    if (c.GetHealth() < c.GetMaxHealth())
                    {
                        c.Heal(back, false);
                        if (!_told)
                        {
                            _told = true;
                            Plugin.Log.LogInfo("Dragon nest: a tame dragon rests on its nest and heals three times as fast.");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Dragon nest rest: " + e.Message);
            }
            finally
            {
                Near.Clear();
            }
        }

        /// <summary>
        /// One list is shared by every nest and by both Update and Resting. Each use clears it
        /// before filling and after reading, so no stale characters carry over.
        /// </summary>
        private static readonly List<Character> Near = new List<Character>(16);

        // The number of tame dragons on this nest.
        internal int Resting()
        {
            int count = 0;
            Near.Clear();
            Character.GetCharactersInRange(transform.position, 3.6f, Near);
            foreach (Character c in Near)
            {
                // This counts tame dragons whether or not they currently rest, such as hungry or
                // alerted ones, as long as this is their nearest nest.
                if (DragonNest.IsDragon(c) && DragonNest.Nearest(c.transform.position, DragonNest.Reach) == this) count++;
            }
            Near.Clear();
            return count;
        }
    }
}
