/*
 * Registers a buildable water-spout post cloned from a stone wall, and supplies the spray routines
 * that the post uses. When a player uses the post, it writes a spray end time into its ZDO, and
 * each client reads that value to decide whether the post is spraying. The owning non-dedicated
 * client calls Spray every half second. Spray removes Fire objects in the stream, turns off or
 * empties player-built fireplaces, wets water-tolerant characters and pushes foes. Splash plays
 * the effects near the local player. Static counters and reusable buffers are shared by every
 * post.
 */
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class RuneWater
    {
        internal const string PieceName = "MP_VatnsmunnrPost";
        internal const string SprayKey = "MP_rd_spray";
        internal const string SpoutLook = "dvergrprops_barrel";
        private const string From = "stone_wall_1x1";

        /// <summary>
        /// Running totals over every Spray call in this process; nothing here resets them.
        /// </summary>
        internal static int Doused, Wetted, Pushed;

        /// <summary>
        /// Built lazily on the first Spray call; zero means the layer mask has not been built yet.
        /// </summary>
        private static int _mask;
        private static bool _registered, _saidSpout;
        /// <summary>
        /// Reused scratch buffers, so Spray allocates no new lists. Hits caps the overlap query at
        /// 128 colliders, and any further colliders are not reported.
        /// </summary>
        private static readonly List<Character> Near = new List<Character>();
        private static readonly List<Fire> Fires = new List<Fire>();
        private static readonly Collider[] Hits = new Collider[128];

        /// <summary>
        /// The guard flag is set before the prefab check, so a missing stone_wall_1x1 is not
        /// retried on later calls.
        /// </summary>
        internal static void RegisterPiece()
        {
            if (_registered) return;
            _registered = true;
            if (PrefabManager.Instance.GetPrefab(From) == null)
            {
                Plugin.Log.LogWarning("Could not find 'stone_wall_1x1', so the standing Vatnsmunnr is left out.");
                return;
            }
            GameObject post = PrefabManager.Instance.CreateClonedPrefab(PieceName, From);
            if (post == null) return;
            post.AddComponent<VatnsmunnrPost>();
            Bounds b = VehicleLooks.Measure(post.transform);
            // Places the spout 0.3 above the wall's measured top. If the bounds are near empty
            // (squared size at most 0.01), a height of 1 is assumed instead.
            float top = b.size.sqrMagnitude > 0.01f ? b.max.y : 1f;
            GameObject holder = new GameObject("spout");
            holder.transform.SetParent(post.transform, false);
            holder.transform.localPosition = new Vector3(0f, top + 0.3f, 0f);
            Spout(holder.transform, 0.7f,
                "The standing Vatnsmunnr could not copy dvergrprops_barrel, so its spout is left out.", "Vatnsmunnr");
            // VatnsmunnrPost.Awake looks up the spout, mouth and spray_glow children by these
            // exact names, so renaming any of them breaks that lookup. The glow sits at the same
            // 0.5 forward offset as the mouth.
            GameObject mouth = new GameObject("mouth");
            mouth.transform.SetParent(holder.transform, false);
            mouth.transform.localPosition = new Vector3(0f, 0f, 0.5f);
            Glow(holder.transform, new Vector3(0f, 0f, 0.5f));

            var config = new PieceConfig
            {
                Name = Loc.Token("rune_water_post_name"),
                Description = Loc.Token("rune_water_post_desc"),
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Misc,
                CraftingStation = CraftingStations.Workbench,
                Requirements = new[]
                {
                    new RequirementConfig { Item = "MP_Rune_Vatnsmunnr", Amount = 1, Recover = true },
                    new RequirementConfig { Item = "Stone", Amount = 6, Recover = true },
                }
            };
            var piece = new CustomPiece(post, false, config);
            // The piece is gated on RuneArms.WaterOn, and its enabled flag is also set from that
            // same flag right after the piece is added.
            Features.TrackGated(piece, () => RuneArms.WaterOn);
            if (PieceManager.Instance.AddPiece(piece))
            {
                if (piece.Piece != null) piece.Piece.m_enabled = RuneArms.WaterOn;
                Plugin.Log.LogInfo("Registered the standing Vatnsmunnr.");
            }
        }

        /// <summary>
        /// Tries ContraptionLooks.Zonai first and stops if that returns an object. Otherwise it
        /// copies the barrel prefab's looks into a child rotated 90 degrees about X and scales that
        /// child so its largest extent equals size. The warning is logged at most once per process,
        /// across all callers.
        /// </summary>
        internal static void Spout(Transform holder, float size, string warning, string zonai = null)
        {
            if (ContraptionLooks.Zonai(holder, zonai, size, true) != null) return;
            // Uses the live scene's prefab once the game world exists, and the registration-time
            // prefab list before that.
            GameObject look = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(SpoutLook) : PrefabManager.Instance.GetPrefab(SpoutLook);
            GameObject shape = new GameObject("shape");
            shape.transform.SetParent(holder, false);
            shape.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            if (look == null || VehicleLooks.CopyLooks(look, shape.transform, 3f, null) == 0)
            {
                if (!_saidSpout) { _saidSpout = true; Plugin.Log.LogWarning(warning); }
                return;
            }
            Bounds b = VehicleLooks.Measure(shape.transform);
            // half is the largest full extent. For example, extents 2, 0.5 and 1 with size 0.7
            // give a scale of 0.35.
            float half = Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
            shape.transform.localScale = Vector3.one * (half > 0.01f ? size / half : 1f);
            Bounds whole = VehicleLooks.Measure(holder);
            shape.transform.localPosition = -whole.center;
        }

        /// <summary>
        /// Creates a pale-blue point light that starts switched off. VatnsmunnrPost.Update turns it
        /// on only while the post is spraying.
        /// </summary>
        internal static Light Glow(Transform holder, Vector3 at)
        {
            GameObject board = new GameObject("spray_glow");
            board.transform.SetParent(holder, false);
            board.transform.localPosition = at;
            Light light = board.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(0.75f, 0.9f, 1f);
            light.intensity = 0.8f;
            light.range = 4f;
            light.shadows = LightShadows.None;
            light.enabled = false;
            return light;
        }

        /// <summary>
        /// Flattens the facing onto the ground plane and tilts it slightly down. Forward (0,0,1)
        /// becomes (0,-0.08,1) normalised, about 4.6 degrees below horizontal. A straight up or
        /// down facing falls back to world forward.
        /// </summary>
        internal static Vector3 Stream(Vector3 facing)
        {
            facing.y = 0f;
            if (facing.sqrMagnitude < 0.0001f) facing = Vector3.forward;
            return (facing.normalized + Vector3.down * 0.08f).normalized;
        }

        internal static void Splash(Vector3 from, Vector3 dir, bool own)
        {
            // Effects play only when a local player is within 80 units of the nozzle. Two splashes
            // are spawned, 3 and 7 units along the stream.
            if (Player.m_localPlayer == null || Vector3.Distance(Player.m_localPlayer.transform.position, from) > 80f) return;
            Quaternion turn = Quaternion.LookRotation(dir);
            RuneDevices.Spawn("vfx_watersplash_bathtub", from + dir * 3f, turn, true, 0.6f);
            RuneDevices.Spawn("vfx_watersplash_bathtub", from + dir * 7f, turn, true, 0.6f);
        }

        /// <summary>
        /// Returns how many things this call affected: removed fires, doused fireplaces and pushed
        /// foes, but not wetted characters. done carries fireplace instance IDs across calls, so
        /// each fireplace is handled once per spray; the caller clears it.
        /// </summary>
        internal static int Spray(Vector3 from, Vector3 dir, HashSet<int> done)
        {
            // Does nothing and returns 0 on a dedicated server, or before the network and scene
            // exist.
            if (ZNet.instance == null || ZNet.instance.IsDedicated() || ZNetScene.instance == null) return 0;
            if (_mask == 0) _mask = LayerMask.GetMask(new[] { "Default", "static_solid", "Default_small", "piece", "piece_nonsolid" });
            dir.Normalize();
            int doused = 0;
            // The overlap query and the character query both use a sphere of radius 9.6 centred 5
            // units along the stream, covering about 4.6 behind the nozzle to 14.6 ahead. Inside
            // then trims the hits to the stream's shape.
            Vector3 mid = from + dir * 5f;
            float reach = 9.6f;
            // Candidates are gathered first and destroyed in a second pass, which keeps
            // destruction out of the loop over the shared Fire.s_fires collection.
            Fires.Clear();
            foreach (Fire fire in Fire.s_fires)
            {
                if (fire != null && Inside(from, dir, fire.transform.position)) Fires.Add(fire);
            }
            foreach (Fire fire in Fires)
            {
                ZNetView view = fire.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) continue;
                // Ownership is claimed before the destroy call, so this client can remove the
                // networked object.
                view.ClaimOwnership();
                ZNetScene.instance.Destroy(fire.gameObject);
                Doused++;
                doused++;
            }
            Fires.Clear();
            // Trigger colliders are included in the query, so fireplaces that only have trigger
            // colliders are still found.
            int count = Physics.OverlapSphereNonAlloc(mid, reach, Hits, _mask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < count; i++)
            {
                Fireplace place = Hits[i] != null ? Hits[i].GetComponentInParent<Fireplace>() : null;
                if (place == null || done.Contains(place.GetInstanceID())) continue;
                // The test point is raised 0.3 above the fireplace's origin.
                if (!Inside(from, dir, place.transform.position + Vector3.up * 0.3f)) continue;
                if (!Douse(place, done)) continue;
                Doused++;
                doused++;
            }
            Near.Clear();
            Character.GetCharactersInRange(mid, reach, Near);
            Player self = Player.m_localPlayer;
            Vector3 flat = new Vector3(dir.x, 0f, dir.z);
            foreach (Character target in Near)
            {
                if (target == null || target.IsDead() || !Inside(from, dir, target.GetCenterPoint())) continue;
                // Only characters with m_tolerateWater get the wet status. They can still be
                // pushed below if they are foes.
                if (target.m_tolerateWater && target.GetSEMan() != null)
                {
                    target.GetSEMan().AddStatusEffect(SEMan.s_statusEffectWet, true);
                    Wetted++;
                }
                // Players and non-foes are never pushed. A foe gets a horizontal push of force 25
                // with no damage values set, counted in both Pushed and the return value.
                if (target.IsPlayer() || !LegendPowers.Foe(self, target)) continue;
                HitData push = new HitData { m_point = target.GetCenterPoint(), m_dir = flat, m_pushForce = 25f, m_hitType = HitData.HitType.Water };
                target.Damage(push);
                Pushed++;
                doused++;
            }
            Near.Clear();
            return doused;
        }

        /// <summary>
        /// Passes the point to RuneArmsMath.InStream relative to the nozzle, along with the stream
        /// direction.
        /// </summary>
        private static bool Inside(Vector3 from, Vector3 dir, Vector3 point)
        {
            Vector3 delta = point - from;
            return RuneArmsMath.InStream(dir.x, dir.y, dir.z, delta.x, delta.y, delta.z);
        }

        /// <summary>
        /// Only burning fireplaces placed by a player qualify. Switchable fireplaces are turned off
        /// by RPC. Others lose all their fuel, but only if they lack infinite fuel and the local
        /// player has ward access. Each success records the fireplace's ID in done.
        /// </summary>
        private static bool Douse(Fireplace place, HashSet<int> done)
        {
            ZNetView view = place.GetComponent<ZNetView>();
            Piece piece = place.GetComponent<Piece>();
            if (view == null || !view.IsValid() || piece == null || !piece.IsPlacedByPlayer()) return false;
            if (!place.IsBurning()) return false;
            if (place.m_canTurnOff)
            {
                done.Add(place.GetInstanceID());
                view.InvokeRPC("RPC_ToggleOn");
                return true;
            }
            if (place.m_infiniteFuel || !PrivateArea.CheckAccess(place.transform.position, 0f, false, false)) return false;
            done.Add(place.GetInstanceID());
            place.SetFuel(0f);
            return true;
        }
    }

    /// <summary>
    /// Component on the post prefab that starts sprays on interaction and runs them each frame. The
    /// spray state lives in the ZDO under SprayKey as an end time, so all clients share the same
    /// spray window, while only the owner applies the effects.
    /// </summary>
    internal sealed class VatnsmunnrPost : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Counts the sprays started through this instance; the count is not stored in the ZDO.
        /// </summary>
        internal int Sprays { get; private set; }

        private ZNetView _view;
        private Piece _piece;
        private Transform _mouth;
        private Light _glow;
        /// <summary>
        /// Fireplace IDs already handled during the current spray. The set is passed to
        /// RuneWater.Spray and cleared when a new spray starts or spraying stops.
        /// </summary>
        private readonly HashSet<int> _doused = new HashSet<int>();
        private float _nextTick, _nextSplash;
        /// <summary>
        /// The last glow state applied, so the light is toggled only when that state changes.
        /// </summary>
        private bool _shown;

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            _piece = GetComponent<Piece>();
            Transform holder = transform.Find("spout");
            _mouth = holder != null ? holder.Find("mouth") : null;
            Transform light = holder != null ? holder.Find("spray_glow") : null;
            _glow = light != null ? light.GetComponent<Light>() : null;
        }

        /// <summary>
        /// Compares the current network time in ticks with the stored end value via
        /// RuneArmsMath.Spraying. A missing key reads as 0.
        /// </summary>
        internal bool Spraying
        {
            get
            {
                if (_view == null || !_view.IsValid() || ZNet.instance == null) return false;
                return RuneArmsMath.Spraying(ZNet.instance.GetTime().Ticks,
                    _view.GetZDO().GetLong(RuneWater.SprayKey, 0L));
            }
        }

        internal Vector3 From
        {
            // Falls back to a point 1.3 up and 0.6 forward of the post if the mouth child is
            // missing.
            get { return _mouth != null ? _mouth.position : transform.position + Vector3.up * 1.3f + transform.forward * 0.6f; }
        }

        public string GetHoverName()
        {
            return _piece != null ? Localization.instance.Localize(_piece.m_name) : "";
        }

        public string GetHoverText()
        {
            string name = GetHoverName();
            if (!RuneArms.WaterOn) return name + "\n" + Loc.T("rune_arm_off");
            // Without ward access, the hover text shows only the name, with no use prompt.
            if (!PrivateArea.CheckAccess(transform.position, 0f, false, false)) return name;
            return name + "\n" + Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] ")
                + Loc.T("rune_water_use") + "\n" + Loc.T("rune_water_post_hint");
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only a single press by the local player on a valid view is handled. Holds and other
            // users get false.
            if (hold || !(user is Player player) || player != Player.m_localPlayer || _view == null || !_view.IsValid()) return false;
            // The checks run in order: feature off, ward access, already spraying, then enough
            // power near a battery post for one spray. Every refusal except the access check shows
            // a message and still returns true.
            if (!RuneArms.WaterOn) { player.Message(MessageHud.MessageType.Center, Loc.T("rune_arm_off")); return true; }
            if (!PrivateArea.CheckAccess(transform.position)) return false;
            if (Spraying) { player.Message(MessageHud.MessageType.Center, Loc.T("rune_water_busy")); return true; }
            if (!BatteryPosts.PowerNear(transform.position, RuneArmsMath.SprayCost(1)))
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("rune_water_no_post")); return true;
            }
            // Ownership is claimed before writing the end time, because Update applies the spray
            // only on the owner.
            _view.ClaimOwnership();
            _view.GetZDO().Set(RuneWater.SprayKey, RuneArmsMath.SprayEnd(ZNet.instance.GetTime().Ticks));
            _doused.Clear();
            // Resetting _nextTick makes the first Spray call happen on the very next Update.
            _nextTick = 0f;
            Sprays++;
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        private void Update()
        {
            if (_view == null || !_view.IsValid()) return;
            bool spraying = RuneArms.WaterOn && Spraying;
            Vector3 dir = RuneWater.Stream(transform.forward);
            // Effects are applied only by the view owner, every 0.5 seconds, and never on a
            // dedicated server. Other clients only see the splashes and the glow.
            if (spraying && _view.IsOwner() && Time.time >= _nextTick && !ZNet.instance.IsDedicated())
            {
                _nextTick = Time.time + 0.5f;
                RuneWater.Spray(From, dir, _doused);
            }
            if (!spraying && _doused.Count > 0) _doused.Clear();
            // Splash visuals run on any non-headless client, every 0.35 seconds.
            if (spraying && Time.time >= _nextSplash && !GUIManager.IsHeadless())
            {
                _nextSplash = Time.time + 0.35f;
                RuneWater.Splash(From, dir, _view.IsOwner());
            }
            if (spraying != _shown)
            {
                _shown = spraying;
                if (_glow != null) _glow.enabled = spraying;
            }
        }
    }
}
