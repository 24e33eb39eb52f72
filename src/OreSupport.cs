using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Ore already taken off the deposit between two strokes still hung above the
    /// stone, each piece held only by the seam it had met.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Ore generates as several overlapping pieces, each with its own health and
    /// supported flag. A few frames after each stroke that breaks a piece, the game's
    /// own support check is run again and every piece it no longer finds supported is
    /// broken through <c>MineRock5.DamageArea</c>. Breaking one can leave others loose,
    /// so the settle is queued again for as long as it keeps breaking pieces, up to a
    /// fixed number of passes.
    /// </para>
    /// <para>
    /// While a pickaxe is in hand, the deposit looked at is drawn as one box per piece:
    /// green where it rests on the terrain or on what holds it, amber where it is held
    /// through its neighbours, red where it hangs from nothing.
    /// </para>
    /// </remarks>
    [HarmonyPatch]
    internal static class OreSupport
    {
        /// <summary>The game's own helpers, read once.</summary>
        private static readonly FieldInfo AreasField = AccessTools.Field(typeof(MineRock5), "m_hitAreas");

        /// <summary>
        /// The inner type is looked up by name; if it is missing, every field read from it stays
        /// null and both the settle and the overlay stand down.
        /// </summary>
        private static readonly Type AreaType = AccessTools.Inner(typeof(MineRock5), "HitArea");
        private static readonly FieldInfo HealthField = AreaType == null ? null : AccessTools.Field(AreaType, "m_health");
        private static readonly FieldInfo SupportedField = AreaType == null ? null : AccessTools.Field(AreaType, "m_supported");
        private static readonly FieldInfo ColliderField = AreaType == null ? null : AccessTools.Field(AreaType, "m_collider");
        private static readonly FieldInfo FilterField = AreaType == null ? null : AccessTools.Field(AreaType, "m_meshFilter");
        private static readonly MethodInfo UpdateSupportMethod = AccessTools.Method(typeof(MineRock5), "UpdateSupport");
        private static readonly MethodInfo DamageAreaMethod = AccessTools.Method(typeof(MineRock5), "DamageArea");
        private static readonly AccessTools.FieldRef<MineRock5, ZNetView> View = SafeAccess.FieldRef<MineRock5, ZNetView>("m_nview");

        /// <summary>
        /// Frames to wait after a break before the support check runs again, so the game has
        /// applied the break first.
        /// </summary>
        private const int Delay = 3;
        /// <summary>
        /// At most six settles follow one stroke: the first plus five requeued while pieces keep
        /// breaking.
        /// </summary>
        private const int MaxPasses = 6;
        private const float Reach = 8f;
        private const float Refresh = 0.25f;

        /// <summary>
        /// Pending and Queued move together: a rock is in Queued exactly while its settle waits in
        /// Pending, so one rock never waits twice.
        /// </summary>
        private static readonly List<Settle> Pending = new List<Settle>();
        private static readonly HashSet<MineRock5> Queued = new HashSet<MineRock5>();
        /// <summary>
        /// Set while this class itself calls DamageArea, so its own breaks do not queue a fresh
        /// settle through the postfix.
        /// </summary>
        private static bool _breaking;

        private static bool Readable
        {
            // The overlay needs only these three fields; settling also needs the supported flag
            // and the two methods, checked in Break.
            get { return AreasField != null && HealthField != null && ColliderField != null; }
        }

        /// <summary>A later pass only runs where a stroke broke one off.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(MineRock5), "DamageArea")]
        private static void AreaBroken(MineRock5 __instance, bool __result)
        {
            // Only a stroke that reported breaking a piece queues a settle; a glancing hit changes
            // no support.
            if (!__result || _breaking || __instance == null) return;
            if (Plugin.NoFloatingOre == null || !Plugin.NoFloatingOre.Value) return;
            Queue(__instance, 0);
        }

        private static void Queue(MineRock5 rock, int pass)
        {
            // A rock already waiting keeps its first due frame and pass number; a second break
            // before then adds nothing.
            if (!Queued.Add(rock)) return;
            Pending.Add(new Settle { Rock = rock, Due = Time.frameCount + Delay, Pass = pass });
        }

        /// <summary>Runs the settles whose delay has passed.</summary>
        private static void RunPending()
        {
            int frame = Time.frameCount;
            // Walked backwards so RemoveAt leaves the indices still to visit unchanged, and a
            // settle requeued here lands at the end, past the walk, and waits its own delay.
            for (int i = Pending.Count - 1; i >= 0; i--)
            {
                Settle next = Pending[i];
                if (next.Due > frame) continue;
                Pending.RemoveAt(i);
                // Cleared from Queued before Break so a requeue of the same rock is accepted.
                Queued.Remove(next.Rock);
                // A Unity object destroyed since it was queued compares equal to null here.
                if (next.Rock == null) continue;
                if (Plugin.NoFloatingOre == null || !Plugin.NoFloatingOre.Value) continue;
                // The rock is checked again because breaking its last pieces can destroy it.
                if (Break(next.Rock) && next.Pass + 1 < MaxPasses && next.Rock != null) Queue(next.Rock, next.Pass + 1);
            }
        }

        /// <summary>
        /// Re-evaluates the support the game itself maintains, and goes through
        /// <c>DamageArea</c> where a piece has come loose. Returns whether a piece was
        /// broken off, since only a break can leave more loose.
        /// </summary>
        private static bool Break(MineRock5 rock)
        {
            if (!Readable || View == null || SupportedField == null || UpdateSupportMethod == null || DamageAreaMethod == null) return false;
            ZNetView view = View(rock);
            // Only the owner of the network view breaks pieces, so each settle happens once across
            // the session.
            if (view == null || !view.IsValid() || !view.IsOwner()) return false;

            bool any = false;
            _breaking = true;
            try
            {
                IList areas = AreasField.GetValue(rock) as IList;
                if (areas == null || areas.Count == 0) return false;
                // Refreshes each piece's supported flag with the game's own rule before any is
                // read.
                UpdateSupportMethod.Invoke(rock, null);
                for (int i = 0; i < areas.Count; i++)
                {
                    // A break inside the loop can destroy the deposit; once its view is gone
                    // nothing more is read.
                    if (!view.IsValid()) return false;

                    object area = areas[i];
                    float health = (float)HealthField.GetValue(area);
                    if (health <= 0f || (bool)SupportedField.GetValue(area)) continue;

                    Collider collider = ColliderField.GetValue(area) as Collider;
                    HitData hit = new HitData();
                    // One more than the remaining health, so the single hit always takes the piece
                    // down; 40 health takes a 41 hit.
                    hit.m_damage.m_damage = health + 1f;
                    hit.m_point = collider == null ? rock.transform.position : collider.bounds.center;
                    // A tier far above any tool, so no tier check turns the hit away.
                    hit.m_toolTier = 100;
                    hit.m_hitType = HitData.HitType.Structural;
                    // DamageArea reports whether the piece broke; only then may another piece have
                    // come loose.
                    if ((bool)DamageAreaMethod.Invoke(rock, new object[] { i, hit })) any = true;
                }
            }
            catch (Exception e)
            {
                // Any reflection or game error ends this settle quietly and stops further passes
                // for the rock.
                Plugin.Log.LogDebug("No floating ore could not settle a deposit: " + e.Message);
                return false;
            }
            finally { _breaking = false; }
            // A break that destroyed the deposit is not reported, so it is not queued again.
            return any && view.IsValid();
        }

        private sealed class Settle
        {
            public MineRock5 Rock;
            public int Due;
            public int Pass;
        }

        internal static void Tick()
        {
            if (Pending.Count > 0) RunPending();
            Overlay();
        }

        private static readonly List<LineRenderer> Lines = new List<LineRenderer>();
        /// <summary>
        /// Holds at most 128 overlaps per box; any beyond that are not seen.
        /// </summary>
        private static readonly UnityEngine.Collider[] Overlaps = new UnityEngine.Collider[128];
        private static readonly Dictionary<UnityEngine.Collider, int> Index = new Dictionary<UnityEngine.Collider, int>();
        private static readonly List<int> Active = new List<int>();
        private static readonly List<int> Links = new List<int>();
        /// <summary>
        /// Links for the piece at Active[i] lie between LinkStart[i] and LinkStart[i + 1]; the
        /// extra entry at the end closes the last range.
        /// </summary>
        private static readonly List<int> LinkStart = new List<int>();
        private static readonly Vector3[] Corners = new Vector3[8];
        /// <summary>
        /// Visits the eight corners of a box so one unbroken line traces all twelve edges. A
        /// corner's index carries x in bit 1, y in bit 2 and z in bit 4.
        /// </summary>
        private static readonly int[] Path = { 0, 1, 5, 4, 0, 2, 3, 1, 3, 7, 5, 7, 6, 4, 6, 2 };
        private static readonly Color Grounded = new Color(0.35f, 0.9f, 0.4f, 0.9f);
        private static readonly Color Resting = new Color(1f, 0.72f, 0.2f, 0.9f);
        private static readonly Color Loose = new Color(1f, 0.25f, 0.2f, 0.9f);
        private static GameObject _root;
        private static Material _material;
        private static int _mask;
        /// <summary>
        /// Indexed by the piece's slot in the deposit, and grown only, never shrunk.
        /// </summary>
        private static bool[] _ground = new bool[0];
        private static bool[] _held = new bool[0];
        private static int _terrain = -1;
        private static bool _hidden;
        private static float _nextLook;

        private static int LineMask
        {
            get
            {
                // Layer lookups need the engine ready, so they are made on first use rather than
                // in a static initialiser.
                if (_mask == 0)
                {
                    _mask = LayerMask.GetMask("piece", "Default", "static_solid", "Default_small", "terrain");
                    _terrain = LayerMask.NameToLayer("terrain");
                }
                return _mask;
            }
        }

        private static MineRock5 Looked(Player player)
        {
            Transform camera = GameCamera.instance.transform;
            // The ray starts at the camera, so its reach adds the camera's distance from the
            // player; the hit point is then held to eight units from the player himself.
            float reach = 8f + Vector3.Distance(camera.position, player.transform.position);
            RaycastHit hit;
            if (!Physics.Raycast(camera.position, camera.forward, out hit, reach, LineMask) || hit.collider == null) return null;
            if (Vector3.Distance(hit.point, player.transform.position) > 8f) return null;
            return hit.collider.GetComponentInParent<MineRock5>();
        }

        private static bool Draw(MineRock5 rock)
        {
            IList areas = AreasField.GetValue(rock) as IList;
            if (areas == null || areas.Count == 0) return false;
            int count = areas.Count;
            // Both arrays grow together, since a slot is read from each.
            if (_ground.Length < count) { _ground = new bool[count]; _held = new bool[count]; }

            Index.Clear();
            Active.Clear();
            for (int i = 0; i < count; i++)
            {
                UnityEngine.Collider c = ColliderField.GetValue(areas[i]) as UnityEngine.Collider;
                // A piece with no collider left on can be neither hit nor supported.
                if (c == null || !c.gameObject.activeInHierarchy || (float)HealthField.GetValue(areas[i]) <= 0f) continue;
                Index[c] = i;
                Active.Add(i);
            }
            if (Active.Count == 0) return false;

            // One pass records everything each box overlaps: another piece of the
            // deposit is a link, anything else may be what holds it up.
            Links.Clear();
            LinkStart.Clear();
            int mask = LineMask;
            float rockHeight = rock.transform.position.y;
            foreach (int slot in Active)
            {
                UnityEngine.Collider c = (UnityEngine.Collider)ColliderField.GetValue(areas[slot]);
                Bounds b = c.bounds;
                bool down = false;
                LinkStart.Add(Links.Count);
                int n = Physics.OverlapBoxNonAlloc(b.center, b.extents, Overlaps, Quaternion.identity, mask);
                for (int j = 0; j < n; j++)
                {
                    UnityEngine.Collider other = Overlaps[j];
                    if (other == null || other == c) continue;
                    // Anything on a rigidbody moves and holds nothing up.
                    if (other.attachedRigidbody != null) continue;
                    // Triggers hold nothing up either.
                    if (other.isTrigger) continue;
                    int beside;
                    if (Index.TryGetValue(other, out beside)) { Links.Add(beside); continue; }
                    // Overlaps with other pieces are always recorded as links, even once one
                    // support is found; only the support check stops early.
                    if (!down && Holds(other, rock, rockHeight)) down = true;
                }
                _ground[slot] = down;
                // Grounded pieces start out held, which is where support spreads from.
                _held[slot] = down;
            }
            LinkStart.Add(Links.Count);

            // Held along its seams: support spreads from a grounded piece to its
            // neighbours, three steps deep.
            for (int pass = 0; pass < 3; pass++)
            {
                for (int i = 0; i < Active.Count; i++)
                {
                    int slot = Active[i];
                    if (_held[slot]) continue;
                    for (int j = LinkStart[i]; j < LinkStart[i + 1]; j++)
                    {
                        if (!_held[Links[j]]) continue;
                        _held[slot] = true;
                        break;
                    }
                }
            }

            // Active[i] draws with Lines[i]; lines past the count are hidden below.
            if (!EnsureLines(Active.Count)) return false;
            for (int i = 0; i < Active.Count; i++)
            {
                int slot = Active[i];
                object area = areas[slot];
                Box((UnityEngine.Collider)ColliderField.GetValue(area), FilterField == null ? null : FilterField.GetValue(area) as MeshFilter);
                LineRenderer line = Lines[i];
                Color colour = _ground[slot] ? Grounded : (_held[slot] ? Resting : Loose);
                line.startColor = colour;
                line.endColor = colour;
                for (int k = 0; k < Path.Length; k++) line.SetPosition(k, Corners[Path[k]]);
                if (!line.gameObject.activeSelf) line.gameObject.SetActive(true);
            }
            for (int i = Active.Count; i < Lines.Count; i++)
            {
                if (Lines[i].gameObject.activeSelf) Lines[i].gameObject.SetActive(false);
            }
            return true;
        }

        /// <summary>
        /// What carries the rock: the terrain, anything that cannot be destroyed, and
        /// anything destructible lying below it. The deposit does not hold itself.
        /// </summary>
        private static bool Holds(UnityEngine.Collider other, MineRock5 rock, float rockHeight)
        {
            // Terrain holds the rock before anything else is asked.
            if (other.gameObject.layer == _terrain) return true;
            IDestructible destructible = other.gameObject.GetComponentInParent<IDestructible>();
            // Anything that cannot be destroyed counts as holding.
            if (destructible == null) return true;
            // The deposit does not hold itself up.
            MineRock5 stands = destructible as MineRock5;
            if (stands != null && object.ReferenceEquals(stands, rock)) return false;
            // What is below the deposit is holding it up, whatever it is; only a
            // piece level with it or above it can be something else's weight.
            return other.transform.position.y < rockHeight;
        }

        /// <summary>The object's own box, not the collider's, which rotation breaks open.</summary>
        private static void Box(UnityEngine.Collider collider, MeshFilter filter)
        {
            // Mesh bounds are local, so taking the corners through the transform keeps the box
            // turned with the piece; the collider's bounds are world-axis aligned and grow when it
            // is rotated.
            if (filter != null && filter.sharedMesh != null)
            {
                Bounds mesh = filter.sharedMesh.bounds;
                Transform owner = filter.transform;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 local = new Vector3((i & 1) == 0 ? mesh.min.x : mesh.max.x, (i & 2) == 0 ? mesh.min.y : mesh.max.y, (i & 4) == 0 ? mesh.min.z : mesh.max.z);
                    Corners[i] = owner.TransformPoint(local);
                }
                return;
            }

            Bounds b = collider.bounds;
            for (int i = 0; i < 8; i++)
            {
                Corners[i] = new Vector3((i & 1) == 0 ? b.min.x : b.max.x, (i & 2) == 0 ? b.min.y : b.max.y, (i & 4) == 0 ? b.min.z : b.max.z);
            }
        }

        private static bool EnsureLines(int count)
        {
            if (_root == null)
            {
                _root = new GameObject("CysaRa_OreSupport");
                // The root outlives scene loads; if it is destroyed anyway, the lines listed under
                // it are dropped and rebuilt.
                UnityEngine.Object.DontDestroyOnLoad(_root);
                Lines.Clear();
                Shader shader = Shader.Find("Sprites/Default");
                if (shader != null) _material = new Material(shader);
            }
            // Without the shader no line can be drawn, and the overlay stays hidden.
            if (_material == null) return false;
            while (Lines.Count < count)
            {
                GameObject host = new GameObject("line");
                host.transform.SetParent(_root.transform, false);
                LineRenderer line = host.AddComponent<LineRenderer>();
                line.material = _material;
                line.startWidth = 0.03f;
                line.endWidth = 0.03f;
                line.positionCount = Path.Length;
                line.useWorldSpace = true;
                Lines.Add(line);
            }
            if (!_root.activeSelf) _root.SetActive(true);
            return true;
        }

        private static void Hide()
        {
            if (_root != null && _root.activeSelf) _root.SetActive(false);
        }

        /// <summary>Only while a pickaxe is in hand; the key turns it off and on.</summary>
        private static void Overlay()
        {
            Player player = Player.m_localPlayer;
            // Logged before the checks below so a change of source is told even while the overlay
            // is off.
            if (player != null) TellSource();
            if (Plugin.ShowOreSupport == null || !Plugin.ShowOreSupport.Value || player == null || player.IsDead() || !Excavation.HasPickaxe(player) || GameCamera.instance == null || !Readable)
            {
                Hide();
                return;
            }
            if (!Ui.Busy() && Plugin.OreSupportKey != null)
            {
                if (Plugin.OreSupportKey.Value.MainKey != KeyCode.None && Shortcuts.Down(Plugin.OreSupportKey.Value))
                {
                    _hidden = !_hidden;
                    // Zero makes the next frame look at the rock at once after the key turns it
                    // back on.
                    _nextLook = 0f;
                    player.Message(MessageHud.MessageType.TopLeft, Loc.T(_hidden ? "newest_ore_support_off" : "newest_ore_support_on"));
                }
            }
            if (_hidden)
            {
                Hide();
                return;
            }
            // The rock can stop being what is looked at for a single frame now and
            // then; it is asked for four times a second, and the drawing holds still.
            if (Time.time < _nextLook) return;
            _nextLook = Time.time + 0.25f;
            MineRock5 rock = Looked(player);
            if (rock == null || !Draw(rock)) Hide();
        }

        /// <summary>Logged whenever the setting's value or where it comes from changes.</summary>
        private static int _toldSource = -1;

        private static void TellSource()
        {
            if (Plugin.ShowOreSupport == null) return;
            bool local = Plugin.ShowOreSupport.LocalValue;
            bool value = Plugin.ShowOreSupport.Value;
            // Each of the three flags takes its own bit, so any change in one gives a new key; -1
            // matches none at the start.
            int key = (local ? 1 : 0) + (value ? 2 : 0) + (ConfigSync.OptionsFollowServer ? 4 : 0);
            if (key == _toldSource) return;
            _toldSource = key;
            Plugin.Log.LogInfo("Show ore support is " + (value ? "on" : "off") + " here, " + (ConfigSync.OptionsFollowServer ? "following the server" : "from your own settings") + ". Your own setting says " + (local ? "on" : "off") + ".");
        }
    }
}
