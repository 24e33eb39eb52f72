/*
 * Registers four craftable emitter heads whose recipes open only while the shared gate is on and a
 * boss key is set. It also maps items, kinds and elements to names, looks and colours, and dresses
 * a head's transform as a tinted mouth or as a mirror plate carrying a box collider and a
 * RuneMirror. A burst runs Burst, then Aim, then Trace, which fills the shared Path list with one
 * or more segments, bending at mirrors. Each segment is then tested against nearby characters and,
 * for fire with building burning on, nearby pieces. Near, Path, Hits and Seen are static scratch
 * buffers cleared and refilled by each call, so Path holds only the last traced burst.
 */
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content {

    // Rune emitters: three elemental mouths and a light beam, and a mirror
    // that bounces the beam. Everything waits behind `Enabled`.
    internal static class RuneEmit {
        /// <summary>
        /// A null switch counts as off in On, so nothing opens before the synced setting exists.
        /// </summary>
        internal static Synced<bool> Enabled;

        // Whether fire bursts also scorch building pieces.
        internal static Synced<bool> Burns;

        /// <summary>
        /// Tallies of burst events: one per fire, frost, spark or light hit on a character, per
        /// mirror turn, per character skipped as a player or non-foe, per piece scorched, and per
        /// quenched fire burst.
        /// </summary>
        internal static int Burnt;
        internal static int Frosted;
        internal static int Sparked;
        internal static int Beamed;
        internal static int Bounced;
        internal static int Spared;
        internal static int Scorched;
        internal static int Steamed;

        // The shared gate: in the pack, this world, power on, switch on.
        internal static bool On {
            // All four conditions must hold; any one false keeps every recipe closed and every
            // burst inert.
            get { return RuneDevices.On && DeviceBattery.On && Enabled != null && Enabled.Value; }
        }

        /// <summary>
        /// Implies On, so scorching stops with the main switch even while Burns stays true.
        /// </summary>
        internal static bool BurnsBuildings {
            get { return On && Burns != null && Burns.Value; }
        }

        // The mouths open after Bonemass, the beam after Moder.
        private const string MouthGate = "defeated_bonemass";
        /// <summary>
        /// Global keys passed to BossGates.Beaten by Gate.
        /// </summary>
        private const string BeamGate = "defeated_dragon";

        /// <summary>
        /// Kept so Gate can flip each recipe later; they stay null until Register runs, which Gate
        /// tolerates.
        /// </summary>
        private static Recipe _flame;
        private static Recipe _frost;
        private static Recipe _spark;
        private static Recipe _beam;

        // The four heads as items, each recipe gated by a boss.
        internal static void Register() {
            // Each head goes through RuneDevices.AddItem with its prefab name, a look name, name
            // and description keys, a number, three requirements, and Tune as the callback on its
            // shared item data.
            _flame = RuneDevices.AddItem(
                "MP_Rune_Eldmunnr", "BarrelRings", "rune_flame_name", "rune_flame_desc", 2,
                new[] {
                    new RequirementConfig { Item = "Bronze", Amount = 4 },
                    new RequirementConfig { Item = "SurtlingCore", Amount = 2 },
                    new RequirementConfig { Item = "FineWood", Amount = 4 }
                },
                shared => Tune(shared));
            _frost = RuneDevices.AddItem(
                "MP_Rune_Hrimmunnr", "BarrelRings", "rune_frost_name", "rune_frost_desc", 2,
                new[] {
                    new RequirementConfig { Item = "Bronze", Amount = 4 },
                    new RequirementConfig { Item = "FreezeGland", Amount = 4 },
                    new RequirementConfig { Item = "FineWood", Amount = 4 }
                },
                shared => Tune(shared));
            _spark = RuneDevices.AddItem(
                "MP_Rune_Gneistmunnr", "BarrelRings", "rune_spark_name", "rune_spark_desc", 2,
                new[] {
                    new RequirementConfig { Item = "Bronze", Amount = 4 },
                    new RequirementConfig { Item = "Thunderstone", Amount = 1 },
                    new RequirementConfig { Item = "Copper", Amount = 4 }
                },
                shared => Tune(shared));
            _beam = RuneDevices.AddItem(
                "MP_Rune_Ljosgeisli", "Crystal", "rune_beam_name", "rune_beam_desc", 3,
                new[] {
                    new RequirementConfig { Item = "Silver", Amount = 4 },
                    new RequirementConfig { Item = "Crystal", Amount = 2 },
                    new RequirementConfig { Item = "SurtlingCore", Amount = 2 }
                },
                shared => Tune(shared));
            // Sets the starting state right after creation; only Gate writes m_enabled, so it must
            // be called again whenever On or a boss key changes.
            Gate();
        }

        /// <summary>
        /// Makes every head a non-stacking material item weighing 6, worth 0, that may pass through
        /// portals.
        /// </summary>
        private static void Tune(ItemDrop.ItemData.SharedData shared) {
            shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            shared.m_maxStackSize = 1;
            shared.m_weight = 6f;
            shared.m_value = 0;
            shared.m_teleportable = true;
        }

        // Opens each recipe once its boss is beaten and the switch is on.
        internal static void Gate() {
            // One mouth flag serves all three mouths; with On false every recipe closes whatever
            // bosses are beaten.
            bool mouth = On && BossGates.Beaten(MouthGate);
            if (_flame != null) _flame.m_enabled = mouth;
            if (_frost != null) _frost.m_enabled = mouth;
            if (_spark != null) _spark.m_enabled = mouth;
            if (_beam != null) _beam.m_enabled = On && BossGates.Beaten(BeamGate);
        }

        // ---- Kinds and looks: pure name-to-look mappings ----

        internal static int KindOf(ItemDrop.ItemData item) {
            // Order does not matter, since each name maps to exactly one kind; an unknown item
            // gives 0, no kind.
            if (RuneDevices.Is(item, "MP_Rune_Eldmunnr")) return RuneEmitMath.Eldmunnr;
            if (RuneDevices.Is(item, "MP_Rune_Hrimmunnr")) return RuneEmitMath.Hrimmunnr;
            if (RuneDevices.Is(item, "MP_Rune_Gneistmunnr")) return RuneEmitMath.Gneistmunnr;
            if (RuneDevices.Is(item, "MP_Rune_Ljosgeisli")) return RuneEmitMath.Ljosgeisli;
            return 0;
        }

        /// <summary>
        /// Inverse of KindOf; an unknown kind gives null, so callers must check before using the
        /// name.
        /// </summary>
        internal static string ItemFor(int kind) {
            switch (kind) {
                case RuneEmitMath.Eldmunnr: return "MP_Rune_Eldmunnr";
                case RuneEmitMath.Hrimmunnr: return "MP_Rune_Hrimmunnr";
                case RuneEmitMath.Gneistmunnr: return "MP_Rune_Gneistmunnr";
                case RuneEmitMath.Ljosgeisli: return "MP_Rune_Ljosgeisli";
                default: return null;
            }
        }

        // The element's colour, so a head on the rail is readable at a glance.
        internal static Color Colour(int element) {
            // Any other element, the mirror included, falls to a light grey.
            switch (element) {
                case Element.Fire: return new Color(1f, 0.55f, 0.3f);        // Eld
                case Element.Frost: return new Color(0.7f, 0.85f, 1f);       // Hrim
                case Element.Spark: return new Color(1f, 0.95f, 0.6f);       // Gneisti
                case Element.Light: return new Color(1f, 0.97f, 0.85f);      // Ljosgeisli
                default: return new Color(0.9f, 0.9f, 0.9f);
            }
        }

        // ---- Coloured trims on the armature ----

        // The mirror wears its own look, or a crystal, and always gets its
        // plate. A mouth wears its element's look, or shows plain and tinted.
        internal static void Dress(Transform holder, int element, float size) {
            // Both mirror branches end with exactly one Plate: directly after a found look, or
            // inside Mirror on either of its paths.
            if (element == Element.Mirror) {
                if (ContraptionLooks.Zonai(holder, "Spegill", size, false) != null) {
                    Plate(holder, size);
                    return;
                }
                Mirror(holder, size);
                return;
            }
            // Mouths ask for their element's look with the final flag true; only when none comes
            // back is the plain, tinted fallback used.
            if (ContraptionLooks.Zonai(holder, ZonaiName(element), size, true) != null) return;

            // The fallback passes its warning text to RuneWater.Spout, then tints the holder with
            // the element's colour.
            RuneWater.Spout(holder, size, "Rune emitters could not copy dvergrprops_barrel for a mouth look, so it shows plain. Said once.", null);
            ContraptionLooks.Tint(holder, Colour(element));
        }

        // The look's name for each element.
        internal static string ZonaiName(int element) {
            switch (element) {
                case Element.Fire: return "Eldmunnr";
                case Element.Frost: return "Hrimmunnr";
                case Element.Spark: return "Gneistmunnr";
                case Element.Light: return "Ljosgeisli";
                default: return null;
            }
        }

        /// <summary>
        /// Scratch list for the characters near one segment, cleared before and after each use.
        /// </summary>
        private static readonly System.Collections.Generic.List<Character> Near
            = new System.Collections.Generic.List<Character>();
        /// <summary>
        /// The traced segments of the latest burst, read by Show and by the damage loop.
        /// </summary>
        private static readonly System.Collections.Generic.List<Segment> Path
            = new System.Collections.Generic.List<Segment>();
        /// <summary>
        /// Fixed buffer for OverlapSphereNonAlloc: at most 64 colliders per segment are examined,
        /// and any more are ignored.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[64];
        /// <summary>
        /// Dedupes pieces, since one WearNTear often owns several colliders and would otherwise be
        /// scorched once per collider.
        /// </summary>
        private static readonly HashSet<WearNTear> Seen = new HashSet<WearNTear>();
        /// <summary>
        /// From is the start, Way a unit direction, Length the distance along Way this segment
        /// covers.
        /// </summary>
        private struct Segment { public Vector3 From, Way; public float Length; }

        private static void Mirror(Transform holder, float size) {
            // The live scene's prefab is tried first, then the Jotunn PrefabManager copy.
            GameObject crystal = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Crystal") : null;
            if (crystal == null) crystal = PrefabManager.Instance.GetPrefab("Crystal");
            GameObject shape = new GameObject("shape");
            shape.transform.SetParent(holder, false);
            // Turns the crystal on its side before sizing.
            shape.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            // A missing prefab or a copy of zero renderers falls back to the bare plate; the
            // warning is logged once per process through _saidLook.
            if (crystal == null || VehicleLooks.CopyLooks(crystal, shape.transform, 3f, null) == 0) {
                if (!_saidLook) {
                    _saidLook = true;
                    Plugin.Log.LogWarning("Rune emitters could not copy Crystal for the Spegill look, " +
                                          "so it shows plain. Said once.");
                }
                Plate(holder, size);
                return;
            }
            Bounds box = VehicleLooks.Measure(shape.transform);
            float widest = Mathf.Max(box.size.x, Mathf.Max(box.size.y, box.size.z));
            // Scales the longest side to size: a crystal 2 wide at size 1 gets scale 0.5; bounds
            // under 0.01 keep scale 1 so a near-empty copy is not blown up.
            shape.transform.localScale = Vector3.one * (widest > 0.01f ? size / widest : 1f);
            Bounds now = VehicleLooks.Measure(holder);
            // Measured after scaling, the shape is shifted by the negated centre of the holder's
            // bounds, then raised half a size, so it sits over the plate collider centred at size
            // * 0.5.
            shape.transform.localPosition = -now.center + Vector3.up * (size * 0.5f);
            Plate(holder, size);
        }

        /// <summary>
        /// Shared by every mirror, so the Crystal warning appears once however many mirrors fail.
        /// </summary>
        private static bool _saidLook;

        // The mirror is a flat box the beam bounces off at its own facing.
        private static void Plate(Transform holder, float size) {
            // Each call adds a new collider and RuneMirror, so it must run once per holder; the
            // box is thin along local z, the forward axis Trace reflects against.
            BoxCollider plate = holder.gameObject.AddComponent<BoxCollider>();
            plate.center = new Vector3(0f, size * 0.5f, 0f);
            plate.size = new Vector3(size, size, size * 0.25f);
            holder.gameObject.AddComponent<RuneMirror>();
        }

        // ---- The emission: traced, damaging, host-only ----

        internal static Light Glow(Transform holder, int element) {
            // Sits 0.4 up and 0.6 forward of the holder and starts disabled; whoever owns the head
            // turns it on.
            GameObject go = new GameObject("emit_glow");
            go.transform.SetParent(holder, false);
            go.transform.localPosition = new Vector3(0f, 0.4f, 0.6f);
            Light light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = Colour(element);
            light.intensity = 1f;
            light.range = 5f;
            // NOT real-time shadowed: several heads, casting shadows, costs
            // the renderer.
            light.shadows = LightShadows.None;
            light.enabled = false;
            return light;
        }

        /// <summary>
        /// World-space positions, because Show writes the traced points in world coordinates.
        /// </summary>
        internal static LineRenderer Line(Transform holder) {
            GameObject go = new GameObject("emit_beam");
            go.transform.SetParent(holder, false);
            LineRenderer line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = 2;
            line.startWidth = 0.14f;
            line.endWidth = 0.08f;
            line.numCapVertices = 2;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            Material mat = LineMaterial();
            if (mat != null) line.sharedMaterial = mat;
            Color c = Colour(Element.Light);
            // Same light colour at both ends; only alpha falls, from 0.85 to 0.25 along the beam.
            line.startColor = new Color(c.r, c.g, c.b, 0.85f);
            line.endColor = new Color(c.r, c.g, c.b, 0.25f);
            line.enabled = false;
            return line;
        }

        private static Material _lineMaterial;
        /// <summary>
        /// Built once and shared by every line; shaders are tried in order, and if none is found
        /// the line keeps its default material.
        /// </summary>
        private static Material LineMaterial() {
            if (_lineMaterial != null) return _lineMaterial;
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Particles/Standard Unlit") ?? Shader.Find("Standard");
            if (shader == null) return null;
            _lineMaterial = new Material(shader);
            return _lineMaterial;
        }

        internal static void Hide(LineRenderer line) {
            // Writes only when the line is showing, so calling it every idle tick costs nothing.
            if (line != null && line.enabled) line.enabled = false;
        }

        private static void Show(LineRenderer line) {
            // Headless instances draw nothing; an empty Path leaves the line as it was.
            if (line == null || Path.Count == 0 || GUIManager.IsHeadless()) return;
            // One point for the start plus one per segment end: a beam with one bounce has two
            // segments and three points.
            line.positionCount = Path.Count + 1;
            line.SetPosition(0, Path[0].From);
            for (int i = 0; i < Path.Count; i++)
                line.SetPosition(i + 1, Path[i].From + Path[i].Way * Path[i].Length);
            line.enabled = true;
        }

        // ---- Bend and bounce ----

        private static int _mask;
        private static int _pieceMask;

        /// <summary>
        /// Layers that can cut a light beam short; looked up once and cached, with 0 marking not
        /// yet looked up.
        /// </summary>
        private static int Mask() {
            if (_mask == 0)
                _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            return _mask;
        }

        /// <summary>
        /// Layers searched for pieces to scorch, non-solid pieces included.
        /// </summary>
        private static int PieceMask() {
            if (_pieceMask == 0) _pieceMask = LayerMask.GetMask("piece", "piece_nonsolid");
            return _pieceMask;
        }

        // The mirror anywhere up a collider's parents, of this contraption or
        // any other: a collider on the Spegill never stops the beam.
        internal static Transform MirrorOf(Collider hit) {
            // A contraption part decides alone: a non-mirror part returns null without checking
            // Piece; otherwise a placed piece counts if its prefab name equals
            // RuneEmitMath.MirrorPart.
            if (hit == null) return null;
            ContraptionPart part = hit.GetComponentInParent<ContraptionPart>();
            if (part != null) return part.Kind == ContraptionMath.Mirror ? part.transform : null;
            Piece piece = hit.GetComponentInParent<Piece>();
            return piece != null && Utils.GetPrefabName(piece.gameObject) == RuneEmitMath.MirrorPart ? piece.transform : null;
        }

        /// <summary>
        /// A near-zero direction aims forward instead of normalizing noise.
        /// </summary>
        internal static Vector3 Aim(Vector3 dir) {
            if (dir.sqrMagnitude < 0.0001f) return Vector3.forward;
            dir.Normalize();
            // When RuneEmitMath.Level accepts the vertical part, it is dropped so the aim stays
            // horizontal, then the vector is renormalized.
            if (RuneEmitMath.Level(dir.y)) dir.y = 0f;
            return dir.normalized;
        }

        // Walks the segments: spark and light bounce off mirrors, light
        // stops at the first wall. `straight` traces one plain segment.
        private static void Trace(int element, Vector3 from, Vector3 dir, float reach, Transform self, bool straight) {
            // Each pass adds one segment; the loop continues only after a successful reflection
            // and ends once under 0.1 of reach remains.
            Path.Clear();
            Vector3 at = from, way = dir.normalized;
            float left = reach;
            int bounced = 0;
            while (left > 0.1f) {
                Segment seg = new Segment { From = at, Way = way, Length = left };
                Vector3 next = way;
                bool turned = false;
                // Straight gust traces and non-bending elements keep the full remaining reach as
                // one segment and never look for walls or mirrors.
                if (!straight && RuneEmitMath.Bends(element)) {
                    // Where the beam ends on its own, so a mirror behind a
                    // wall is never reached.
                    float stop = left;
                    if (element == Element.Light) {
                        RaycastHit wall;
                        // Only the first hit is examined: if it is the head itself or a mirror,
                        // stop stays at the full remaining reach.
                        if (Physics.Raycast(at, way, out wall, left, Mask(), QueryTriggerInteraction.Ignore)) {
                            // The head's own colliders and a mirror do not
                            // stop the beam.
                            bool own = self != null && wall.collider.transform.IsChildOf(self);
                            if (!own && MirrorOf(wall.collider) == null) stop = wall.distance;
                        }
                    }
                    float gap;
                    // Looks for a plate no farther than the wall, plus 0.01 so a mirror flush with
                    // the wall still counts; gap is its distance.
                    Transform plate = RuneMirror.Nearest(at, way, stop + 0.01f, out gap);
                    // Once MayBounce refuses, the plate is ignored and light is cut at the wall
                    // instead.
                    if (plate != null && RuneEmitMath.MayBounce(bounced)) {
                        seg.Length = gap;
                        Vector3 facing = plate.forward;
                        float rx, ry, rz;
                        // If Reflect fails, turned stays false: the segment still ends at the
                        // plate and the trace stops there.
                        if (RuneEmitMath.Reflect(way.x, way.y, way.z,
                                facing.x, facing.y, facing.z, out rx, out ry, out rz)) {
                            next = new Vector3(rx, ry, rz).normalized;
                            turned = true;
                        }
                    } else if (element == Element.Light) {
                        // A light beam with no usable mirror ends at the wall; a spark keeps its
                        // full length here.
                        seg.Length = stop;
                    }
                }
                Path.Add(seg);
                if (!turned) break;
                bounced++;
                Bounced++;
                // Remaining reach comes from RuneEmitMath.Left, given what is left and the length
                // just used.
                left = RuneEmitMath.Left(left, seg.Length);
                // The next start is nudged 0.05 along the new way, off the plate's face, before
                // the next search.
                at = seg.From + seg.Way * seg.Length + next * 0.05f;
                way = next;
            }
        }

        /// <summary>
        /// Light tests a narrow beam unless the cone is asked for; every other element, and any
        /// gust, tests the cone, both relative to the segment start.
        /// </summary>
        private static bool Inside(int element, Segment seg, Vector3 point, bool cone) {
            Vector3 rel = point - seg.From;
            if (element == Element.Light && !cone)
                return RuneEmitMath.InBeam(seg.Way.x, seg.Way.y, seg.Way.z, rel.x, rel.y, rel.z, seg.Length);
            return RuneEmitMath.InCone(seg.Way.x, seg.Way.y, seg.Way.z, rel.x, rel.y, rel.z, seg.Length);
        }

        // One burst of a head. Fire reads the wind for its reach and a
        // quench puts it out, frost and spark hit harder on wet targets,
        // light harder on the undead. Returns what it hit.
        internal static int Burst(int element, Vector3 from, Vector3 dir, bool wind, bool wet, bool quenched,
                                  Transform self, LineRenderer line) {
            // A zero gust selects the normal path: reach from wind, mirrors honoured, light line
            // drawn.
            return Burst(element, from, dir, wind, wet, quenched, self, line, 0f);
        }

        // `gust` above zero traces straight at that reach, without bouncing
        // or drawing the line, and tests targets by the cone.
        internal static int Burst(int element, Vector3 from, Vector3 dir, bool wind, bool wet, bool quenched,
                                  Transform self, LineRenderer line, float gust) {
            bool axe = gust > 0f;
            // Returns 0 with no effect for a non-emitting element, with no network, or on a
            // dedicated server.
            if (!RuneEmitMath.Emits(element) || ZNet.instance == null || ZNet.instance.IsDedicated()) return 0;
            // A quenched fire burst deals nothing: it counts, shows steam only for a local player
            // within 80 m, and hides the line.
            if (element == Element.Fire && quenched) {
                Steamed++;
                if (Player.m_localPlayer != null && Vector3.Distance(Player.m_localPlayer.transform.position, from) < 80f)
                    RuneDevices.Spawn("fx_FoodSteam", from + dir.normalized * 1.5f, Quaternion.LookRotation(Vector3.up), true, 0.9f);
                Hide(line);
                return 0;
            }
            dir = Aim(dir);
            // A gust sets the reach and forces a straight trace; otherwise reach comes from the
            // element and the wind flag.
            Trace(element, from, dir, axe ? gust : RuneEmitMath.Reach(element, wind), self, axe);
            // Only a normal light burst updates the line; other elements leave it untouched.
            if (element == Element.Light && !axe) Show(line);
            int hits = 0;
            Player me = Player.m_localPlayer;
            foreach (Segment seg in Path) {
                Vector3 centre = seg.From + seg.Way * (seg.Length * 0.5f);
                Near.Clear();
                // A sphere at the segment's midpoint wide enough to cover it with 2 to spare: a
                // 10-long segment searches radius 7, and Inside then trims to the shape.
                Character.GetCharactersInRange(centre, seg.Length * 0.5f + 2f, Near);
                foreach (Character c in Near) {
                    if (c == null || c.IsDead() || !Inside(element, seg, c.GetCenterPoint(), axe)) continue;
                    // Players and anyone LegendPowers.Foe does not mark as a foe of the local
                    // player are skipped and counted as spared.
                    if (c.IsPlayer() || !LegendPowers.Foe(me, c)) { Spared++; continue; }
                    // A target counts wet if the burst says so or it carries the Wet status
                    // effect.
                    bool wetTarget = wet || (c.GetSEMan() != null && c.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet));
                    bool undead = c.GetFaction() == Character.Faction.Undead;
                    float tick = RuneEmitMath.Hit(element, wetTarget, undead);
                    HitData hit = new HitData();
                    hit.m_point = c.GetCenterPoint();
                    hit.m_dir = seg.Way;
                    hit.m_hitType = HitData.HitType.PlayerHit;
                    // Damage is credited to the local player, who may be null.
                    hit.SetAttacker(me);
                    switch (element) {
                        case Element.Fire: hit.m_damage.m_fire = tick; Burnt++; break;
                        case Element.Frost: hit.m_damage.m_frost = tick; Frosted++; break;
                        case Element.Spark: hit.m_damage.m_lightning = tick; Sparked++; break;
                        // Light, the only other emitting element here, deals spirit damage.
                        default: hit.m_damage.m_spirit = tick; Beamed++; break;
                    }
                    c.Damage(hit);
                    Fx(element, c.GetCenterPoint());
                    hits++;
                }
                // Cleared again so the static list keeps no references to characters between
                // bursts.
                Near.Clear();
                // Only fire, and only with the building switch on, scorches
                // pieces.
                if (element == Element.Fire && BurnsBuildings)
                    hits += Scorch(seg, me);
            }
            return hits;
        }

        // The fire's price, taken from the pieces it passes: never a
        // contraption's own pieces.
        private static int Scorch(Segment seg, Player me) {
            // Same midpoint as the character search, with 1 of slack instead of 2.
            int found = Physics.OverlapSphereNonAlloc(seg.From + seg.Way * (seg.Length * 0.5f),
                seg.Length * 0.5f + 1f, Hits, PieceMask(), QueryTriggerInteraction.Ignore);
            int burnt = 0;
            Seen.Clear();
            for (int i = 0; i < found; i++) {
                WearNTear wear = Hits[i] != null ? Hits[i].GetComponentInParent<WearNTear>() : null;
                // Pieces under any Contraption are never scorched, and each WearNTear is taken
                // only once per segment.
                if (wear == null || wear.GetComponentInParent<Contraption>() != null || !Seen.Add(wear)) continue;
                // Tests a point half a unit above the piece's origin against the fire's shape.
                if (!Inside(Element.Fire, seg, wear.transform.position + Vector3.up * 0.5f, false)) continue;
                HitData hit = new HitData();
                // Every scorched piece takes the same fixed RuneEmitMath.WoodTick, however close
                // it is.
                hit.m_damage.m_fire = RuneEmitMath.WoodTick;
                hit.m_point = wear.transform.position;
                hit.m_dir = seg.Way;
                hit.m_hitType = HitData.HitType.PlayerHit;
                hit.SetAttacker(me);
                wear.Damage(hit);
                Scorched++;
                burnt++;
            }
            return burnt;
        }

        /// <summary>
        /// Light and anything unrecognized fall to the generic hit sparks.
        /// </summary>
        private static void Fx(int element, Vector3 at) {
            switch (element) {
                case Element.Fire: RuneDevices.Spawn("fx_DvergerMage_Fire_hit", at, Quaternion.identity, true, 0.5f); break;
                case Element.Frost: RuneDevices.Spawn("fx_DvergerMage_Ice_hit", at, Quaternion.identity, true, 0.5f); break;
                case Element.Spark: RuneDevices.Spawn("fx_chainlightning_hit", at, Quaternion.identity, true, 0.6f); break;
                default: RuneDevices.Spawn("vfx_HitSparks", at, Quaternion.identity, true, 0.6f); break;
            }
        }
    }
}
