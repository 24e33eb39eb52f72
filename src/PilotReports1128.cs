/*
 * Registers two in-game test suites with TestPilot. The aim suite equips each listed legendary
 * weapon, turns the player toward the clearest lane, and builds a target board at set distances.
 * It then fires the weapon's aimed shot while steering the crosshair at the board, traces each new
 * projectile, and measures where it crossed the board or stopped relative to the crosshair line.
 * Results, retries and screenshots are written to the check. The writ suite hands a nearby village
 * to clan 1, asks it for five errands through VillageTalk's non-public members, completes and
 * hands each in, and checks that the "writs" record and the Writ-Bearer deed moved.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;
namespace CysaRa.Content
{
    /// <summary>
    /// Static helpers only: the single mutable state is the cached output folder and the flags
    /// inside the Record objects that each traced shot fills.
    /// </summary>
    internal static class PilotReports1128
    {
        /// <summary>
        /// Suite keys under which Register places the two coroutines in TestPilot.Suites.
        /// </summary>
        private const string AimSuite = "legendaim";
        private const string WritSuite = "writs1128";
        /// <summary>
        /// Marker distances in metres, measured flat along the lane from the player's feet.
        /// </summary>
        private const float NearMark = 12f;
        private const float FarMark = 25f;
        /// <summary>
        /// One traced projectile: Path starts with the position where the shot was first seen and
        /// is handed to a PilotAimTrace component; Shoot waits for Done and reads Hit to tell an
        /// obstacle stop from a shot that ran out in the air.
        /// </summary>
        internal sealed class Record { internal readonly System.Collections.Generic.List<Vector3> Path = new System.Collections.Generic.List<Vector3>(); internal bool Done; internal bool Hit; }
        /// <summary>
        /// Height of the marker centre above the ground, and also half the board's edge, so the 3 m
        /// board spans exactly ±1.5 m around the marker.
        /// </summary>
        private const float MarkHeight = 1.5f;
        /// <summary>
        /// Combined miss distance that Measure allows; Shoot applies its own per-axis 0.5 m limits
        /// instead of reading Measure's Pass.
        /// </summary>
        private const float Allowed = 0.5f;
        private const float BoardSize = 3f;
        /// <summary>
        /// One row of the weapon table: Tag names the report keys, Prefab is the item to give, Id
        /// the legend it must resolve to, Kind picks the branch in Pick, and every Level is shot at
        /// every Mark distance.
        /// </summary>
        private sealed class Weapon
        {
            internal string Tag;
            internal string Prefab;
            internal string Id;
            internal string Kind = "cast";
            internal float[] Levels;
            internal float[] Marks;
            internal bool Wide;
        }

        /// <summary>
        /// Outcome of one shot. Up and Side are metres off the target in world up and the lane's
        /// sideways axis; Land is the board crossing or the last traced point, and Said is the text
        /// put into the report.
        /// </summary>
        private sealed class Result
        {
            internal bool Pass;
            internal bool OnBoard;
            internal bool Beyond;
            internal float Up;
            internal float Side;
            internal float Miss;
            internal Vector3 Land;
            internal Vector3 Start;
            internal string Said = "";
        }

        /// <summary>
        /// Exalted is shot at five growth levels times two distances, ten shots in all, and also
        /// gets the wide picture; each other weapon is shot once at full growth.
        /// </summary>
        private static readonly Weapon[] Weapons = new[]
        {
            new Weapon { Tag = "exalted", Prefab = "MP_Legend_Slot13", Id = "nightgod_exalted_night",
                         Levels = new[] { 0f, 0.25f, 0.5f, 0.75f, 1f }, Marks = new[] { NearMark, FarMark }, Wide = true },
            new Weapon { Tag = "hringmaekir", Prefab = "MP_Legend_Slot08", Id = "skjaldmey_hringmaekir",
                         Levels = new[] { 1f }, Marks = new[] { 22f } },
            new Weapon { Tag = "hrimbitr", Prefab = "MP_Legend_Slot09", Id = "hrimkonungr_hrimbitr",
                         Levels = new[] { 1f }, Marks = new[] { 22f } },
            new Weapon { Tag = "naudfjotrar", Prefab = "MP_Legend_Naudfjotrar", Id = "naudfjotrar",
                         Levels = new[] { 1f }, Marks = new[] { 22f } },
            new Weapon { Tag = "reapers", Prefab = "MP_Legend_ReapersHarvest", Id = "reapers_harvest",
                         Levels = new[] { 1f }, Marks = new[] { 18f } },
            new Weapon { Tag = "ulfrinn", Prefab = "MP_Legend_UlfrinnsFang", Id = "ulfrinns_fang", Kind = "bolt",
                         Levels = new[] { 1f }, Marks = new[] { FarMark } },
            new Weapon { Tag = "nightgodsedge", Prefab = "MP_Legend_NightgodsEdge", Id = "nightgods_edge", Kind = "crescent",
                         Levels = new[] { 1f }, Marks = new[] { FarMark } },
        };

        /// <summary>
        /// Reads the projectile's private owner field; if SafeAccess returns null the owner filter
        /// in Shoot is skipped and any matching new projectile counts.
        /// </summary>
        private static readonly AccessTools.FieldRef<Projectile, Character> ShotOwner
            = SafeAccess.FieldRef<Projectile, Character>("m_owner");

        /// <summary>
        /// Screenshot folder, built once by Dir and reused for the rest of the session.
        /// </summary>
        private static string _dir;

        /// <summary>
        /// The aimed shot under test. Name is matched as a substring of projectile object names,
        /// Range feeds the "beyond reach" rule, Spread only matters when several shots leave at
        /// once, and Cast is set only for the "cast" kind so its ReadyAt can be cleared before each
        /// shot.
        /// </summary>
        private sealed class Aimed { internal string Name; internal float Speed; internal float Range; internal float Spread; internal LegendCast Cast; }

        /// <summary>
        /// Resolves a Weapon.Kind into shot data. "bolt" uses the legend's bolt, "crescent" uses
        /// the slash, whose reach is speed times life (for example 20 m/s for 1.25 s gives 25 m),
        /// and any other kind takes the first cast that fires on a swing with the "aim" setting.
        /// Returns null if the legend or the needed part is missing.
        /// </summary>
        private static Aimed Pick(Legend legend, string kind)
        {
            if (legend == null) return null;
            if (kind == "bolt")
            {
                LegendBolt bolt = legend.Bolt;
                return bolt != null && bolt.Made != null
                    ? new Aimed { Name = bolt.Made.name, Speed = bolt.Speed, Range = bolt.Range }
                    : null;
            }
            if (kind == "crescent")
            {
                LegendSlash slash = LegendForms.Cutting(legend);
                return slash != null && slash.Made != null
                    ? new Aimed { Name = slash.Made.name, Speed = slash.Speed, Range = slash.Speed * slash.Life }
                    : null;
            }
            LegendCast cast = legend.Casts.FirstOrDefault(x => x.Trigger == "swing" && x.Action == "cast" && x.Aim == "aim");
            return cast != null ? new Aimed { Name = cast.Prefab, Speed = cast.Speed, Range = cast.Range, Spread = cast.Spread, Cast = cast } : null;
        }

        /// <summary>
        /// Must run before the suites are started by name; registering again just replaces the same
        /// two entries.
        /// </summary>
        internal static void Register()
        {
            TestPilot.Suites[AimSuite] = Aims;
            TestPilot.Suites[WritSuite] = Writs;
        }

        /// <summary>
        /// Places the folder next to TestPilot's output folder under "shots", with the run tag in
        /// its name, and creates it on first use.
        /// </summary>
        private static string Dir()
        {
            if (_dir == null)
            {
                _dir = System.IO.Path.GetFullPath(System.IO.Path.Combine(TestPilot.Instance.OutDir, "..", "shots", "reports1128-" + TestPilot.Instance.Tag));
                System.IO.Directory.CreateDirectory(_dir);
            }
            return _dir;
        }

        /// <summary>
        /// Two decimals with the invariant culture, so report text uses a dot separator whatever
        /// the machine's locale.
        /// </summary>
        private static string F(float v) => v.ToString("0.00", CultureInfo.InvariantCulture);

        /// <summary>
        /// Runs one check per weapon in table order, then strips the player's gear and bag so later
        /// suites start empty.
        /// </summary>
        private static System.Collections.IEnumerator Aims(TestPilot t)
        {
            PilotDev5.Day();
            foreach (Weapon one in Weapons)
            {
                // A fresh local per pass gives each lambda its own weapon rather than sharing the
                // loop variable.
                Weapon weapon = one;
                yield return t.Run(AimSuite, weapon.Tag + " shots land where the crosshair points",
                    c => Fire(c, weapon), 360f);
            }
            PilotKit.Me?.UnequipAllItems();
            PilotKit.ClearBag();
        }

        /// <summary>
        /// Drops the vertical part so the lane stays level; a near-vertical input falls back to
        /// world forward instead of normalising a zero vector.
        /// </summary>
        private static Vector3 Flat(Vector3 way)
        {
            way.y = 0f;
            return way.sqrMagnitude < 0.0001f ? Vector3.forward : way.normalized;
        }

        /// <summary>
        /// Without a ZoneSystem the point's own height stands in for the ground.
        /// </summary>
        private static float Ground(Vector3 at)
        {
            return ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(at) : at.y;
        }

        private static Camera Cam()
        {
            return GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : Camera.main;
        }

        /// <summary>
        /// Steers the player's view through its private look fields. Pitch is the negative arcsine
        /// of the normalised y, so a direction with y 0.5 gives pitch -30 degrees, that is looking
        /// up. A zero direction, or one pointing straight up or down, leaves the view unchanged.
        /// Mouse look is then fed a zero delta.
        /// </summary>
        private static void Look(Player p, Vector3 dir)
        {
            if (p == null || dir.sqrMagnitude < 0.0001f) return;
            dir.Normalize();
            Vector3 flat = new Vector3(dir.x, 0f, dir.z);
            if (flat.sqrMagnitude < 0.0001f) return;
            Quaternion yaw = Quaternion.LookRotation(flat.normalized);
            float pitch = -Mathf.Asin(Mathf.Clamp(dir.y, -1f, 1f)) * Mathf.Rad2Deg;
            Traverse mine = Traverse.Create(p);
            mine.Field("m_lookYaw").SetValue(yaw);
            mine.Field("m_lookPitch").SetValue(pitch);
            p.SetMouseLook(Vector2.zero);
        }

        /// <summary>
        /// Check body for one weapon. It waits for landing, makes the player immune, and clears
        /// creatures and plants around the spot. It chooses a lane, gives, wakes and equips the
        /// weapon, and confirms both the legend id and an aimed shot. Then it fires once per level
        /// and mark pair. Each early exit unequips and empties the bag.
        /// </summary>
        private static System.Collections.IEnumerator Fire(TestPilot.Check c, Weapon weapon)
        {
            yield return PilotDev5.OnLand(c);
            Player p = PilotKit.Me;
            if (!c.Expect(p != null, "no player")) yield break;
            p.SetGodMode(true);
            p.UnequipAllItems();
            PilotKit.ClearBag();
            Vector3 facing = Flat(p.transform.forward);
            Vector3 feet = p.transform.position;
            // Clearing a 50 m area of creatures and a 30 m area of growth keeps them off the
            // firing lane.
            PilotDev5.ClearAround(feet, 50f, p);
            PilotDev5.ClearGrowth(feet, 30f);
            float least;
            // least comes back as the marker lift still needed on the best heading; zero means
            // every marker is in sight.
            facing = Lane(p, feet, facing, weapon.Marks, out least);
            c.Put("lane", "facing " + facing.ToString("F2") + (least > 0f ? ", the clearest way still needs the marker " + F(least) + " m higher" : ", clear to every marker"));
            ItemDrop.ItemData it = PilotKit.Give(weapon.Prefab, 1, 1);
            if (!c.Expect(it != null, "could not give " + weapon.Prefab)) yield break;
            LegendWaking.Wake(p, it);
            p.EquipItem(it);
            Legend legend = SupporterLegendaries.Of(it);
            if (!c.Expect(legend != null && legend.Id == weapon.Id, weapon.Prefab + " is " + (legend != null ? legend.Id : "no legend") + ", not " + weapon.Id))
            {
                p.UnequipItem(it);
                PilotKit.ClearBag();
                yield break;
            }
            Aimed cast = Pick(legend, weapon.Kind);
            if (!c.Expect(cast != null, "no aimed " + weapon.Kind + " shot on " + legend.Id))
            {
                p.UnequipItem(it);
                PilotKit.ClearBag();
                yield break;
            }
            c.Put("shot", weapon.Kind + " " + cast.Name + ", " + F(cast.Speed) + " m/s, reach " + F(cast.Range) + " m");
            // One second lets the equip settle before the first growth level is set.
            yield return new WaitForSeconds(1f);

            int shots = 0;
            int good = 0;
            var missed = new System.Collections.Generic.List<string>();
            foreach (float level in weapon.Levels)
            {
                // Growth is set per level, and the returned text plus the waking stage go into the
                // report so a miss can be tied to the stage it happened at.
                string said = LegendGrowth.Set(it, level);
                c.Put(weapon.Tag + "_L" + Mathf.RoundToInt(level * 100f) + "_growth", said + ", stage " + LegendWaking.Level(it));
                foreach (float far in weapon.Marks)
                {
                    shots++;
                    Result out_ = new Result();
                    // Shoot fills out_ in place, because a coroutine cannot return a value.
                    yield return Shoot(c, p, cast, weapon, level, far, feet, facing, out_);
                    if (out_.Pass) good++;
                    else missed.Add(weapon.Tag + " at " + Mathf.RoundToInt(level * 100f) + "% growth, mark " + Mathf.RoundToInt(far) + " m: " + out_.Said);
                }
            }
            c.Put("shots", shots);
            c.Put("on_the_crosshair", good);
            // Fails unless every shot passed, and lists each miss's text.
            c.Expect(good == shots, good + " of " + shots + " shots went where the crosshair pointed. " + string.Join(" | ", missed.ToArray()));
            // LegendCharge.Spend is called after the last shot and before the weapon is
            // unequipped.
            LegendCharge.Spend();
            p.UnequipItem(it);
            PilotKit.ClearBag();
            yield return new WaitForSeconds(0.5f);
        }

        /// <summary>
        /// Fires one shot at one marker, with at most one retry. The second pass runs only when the
        /// first shot was stopped by the ground close to the terrain (the marker is then lifted 1
        /// m) or by a creature. Any other result, and any result of the second pass, is reported
        /// and ends the coroutine.
        /// </summary>
        private static System.Collections.IEnumerator Shoot(TestPilot.Check c, Player p, Aimed cast, Weapon weapon,
            float level, float far, Vector3 feet, Vector3 facing, Result r)
        {
            Camera cam = Cam();
            if (!c.Expect(cam != null, "no camera")) yield break;
            float raise = 0f;
            for (int pass = 1; pass <= 2; pass++)
            {
                // Waits up to 3 s for an attack still playing from an earlier shot, so the new
                // swing can start.
                for (float settle = 0f; p.InAttack() && settle < 3f; settle += Time.deltaTime) yield return null;
                // The player is put back on the same spot and heading each pass, and the area is
                // cleared again at 60 m since creatures may have wandered in.
                p.transform.position = feet;
                p.transform.rotation = Quaternion.LookRotation(facing);
                PilotDev5.ClearAround(feet, 60f, p);
                Vector3 ground = feet + facing * far;
                ground.y = Ground(ground);
                // Marker centre is 1.5 m above the ground at the mark distance, plus any retry
                // raise, plus whatever lift Clearance needs to be seen from the chest.
                Vector3 mark = ground + Vector3.up * (MarkHeight + raise);
                float climb = Clearance(p, mark);
                mark = mark + Vector3.up * climb;
                if (climb > 0f || raise > 0f) c.Put(weapon.Tag + "_L" + Mathf.RoundToInt(level * 100f) + "_" + Mathf.RoundToInt(far) + "m_marker_raised", F(climb + raise) + " m so the ground between stays out of the way");
                // Everything drawn for this shot hangs under this one object, so destroying it
                // removes the board, its collider and the proof lines together.
                GameObject proof = new GameObject("MP_AimProof");
                try { Board(proof, mark, facing); } catch (System.Exception e) { c.Note("could not build the marker: " + e.Message); }
                // Fifty frames of steering let the camera catch up with the view before the shot.
                for (int lead = 0; lead < 50; lead++)
                {
                    Look(p, mark - cam.transform.position);
                    yield return null;
                }
                // Leftover angle between the camera and the marker; the report includes it to show
                // how well the crosshair had settled.
                float before = Vector3.Angle(cam.transform.forward, mark - cam.transform.position);
                if (cast.Cast != null) cast.Cast.ReadyAt = 0f;
                p.AddStamina(999f);
                // IDs of projectiles that already exist, so only ones spawned by this swing are
                // traced.
                HashSet<int> old = new HashSet<int>(UnityEngine.Object.FindObjectsOfType<Projectile>().Select(x => x.GetInstanceID()));
                bool started = p.StartAttack(null, false);
                var shots = new System.Collections.Generic.List<Projectile>();
                var marks = new System.Collections.Generic.List<Record>();
                var notes = new System.Collections.Generic.List<string>();
                float time = Time.time;
                Vector3 eye0 = cam.transform.position;
                Vector3 look0 = cam.transform.forward;
                int refind = 0;
                // Polls for up to 2.5 s; once a shot is seen, three more frames are allowed for
                // the rest of a fan to appear, then polling stops.
                for (float wait = 0f; wait < 2.5f && refind < 3; wait += Time.deltaTime)
                {
                    Look(p, mark - cam.transform.position);
                    yield return null;
                    if (shots.Count > 0) refind++;
                    foreach (Projectile shot in UnityEngine.Object.FindObjectsOfType<Projectile>())
                    {
                        // A projectile counts once, must be new since the swing, must carry the
                        // shot's name, and must belong to this player.
                        if (shot == null || old.Contains(shot.GetInstanceID()) || shots.Contains(shot)) continue;
                        if (shot.name.IndexOf(cast.Name, System.StringComparison.Ordinal) < 0) continue;
                        if (ShotOwner != null && ShotOwner(shot) != (Character)p) continue;
                        // The crosshair line is taken again when the first shot shows up, since
                        // the camera may have moved after the swing began.
                        if (shots.Count == 0) { eye0 = cam.transform.position; look0 = cam.transform.forward; }
                        shots.Add(shot);
                        notes.Add(shot.name + " seen " + F(Time.time - time) + " s after the swing at " + F(Vector3.Distance(shot.transform.position, p.GetCenterPoint())) + " m from the chest");
                        Record record = new Record();
                        record.Path.Add(shot.transform.position);
                        shot.gameObject.AddComponent<PilotAimTrace>().Into = record;
                        marks.Add(record);
                    }
                }
                // With no shot, the pass fails with Pass left false and no retry.
                if (!c.Expect(shots.Count > 0, weapon.Tag + "_L" + Mathf.RoundToInt(level * 100f) + "_" + Mathf.RoundToInt(far) + "m: no " + cast.Name + " came out of the swing (swing started " + started + ")"))
                {
                    UnityEngine.Object.Destroy(proof);
                    r.Said = "no shot";
                    yield break;
                }
                // Gives traced shots up to 4 s to finish their flight.
                for (float land = 0f; land < 4f && marks.Any(x => !x.Done); land += Time.deltaTime) yield return null;
                // Extra vertical allowance for fans only, from the spread angle scaled by 0.12.
                // With spread 10 at a 22 m mark, tan(1.2 degrees) times 22 is about 0.46 m, so Up
                // may reach about 0.96 m.
                float wobble = shots.Count > 1 ? far * Mathf.Tan(cast.Spread * 0.12f * Mathf.Deg2Rad) : 0f;
                var all = new System.Collections.Generic.List<Result>();
                foreach (Record m in marks)
                {
                    Result one = new Result();
                    Measure(m, mark, facing, eye0, look0, cast, one);
                    all.Add(one);
                }
                // In a fan, the shot closest sideways to the crosshair is the one judged; the rest
                // are drawn as side shots.
                int middle = 0;
                for (int i = 1; i < all.Count; i++)
                    if (Mathf.Abs(all[i].Side) < Mathf.Abs(all[middle].Side)) middle = i;
                Result first = all[middle];
                Record path = marks[middle];
                r.OnBoard = first.OnBoard;
                r.Beyond = first.Beyond;
                r.Up = first.Up;
                r.Side = first.Side;
                r.Miss = first.Miss;
                r.Land = first.Land;
                r.Start = first.Start;
                // Passes if the judged shot is within 0.5 m sideways and 0.5 m plus wobble
                // vertically, and either met the board or flew clean past a marker beyond its
                // reach.
                r.Pass = Mathf.Abs(first.Side) <= 0.5f && Mathf.Abs(first.Up) <= 0.5f + wobble && (first.OnBoard || (first.Beyond && !path.Hit));
                var near = new System.Collections.Generic.List<Character>();
                // A creature within 1.5 m of where the shot ended is taken as what it hit.
                Character.GetCharactersInRange(first.Land, MarkHeight, near);
                Character hit = near.FirstOrDefault(x => x != null && x != (Character)p);
                r.Said = (first.OnBoard ? "landed on the marker " : "ended " + (path.Hit ? "on " + (hit != null ? hit.m_name : "something") + " " : "in the air ") + F(Vector3.Distance(first.Start, first.Land)) + " m out, off the crosshair line by ")
                         + F(first.Miss) + " m (up " + F(first.Up) + ", side " + F(first.Side) + "), crosshair settled to " + F(before) + " deg"
                         + (first.Beyond ? ", the marker is past this shot's reach" : "")
                         + (shots.Count > 1 ? ", the middle one of a fan of " + shots.Count + " (sides " + string.Join(" ", all.Select(x => F(x.Side)).ToArray()) + ", designed wobble up to " + F(wobble) + " m)" : "");
                // Ground-clip retry: the shot was stopped by something other than a creature,
                // missed the board, and ended less than 1.2 m above the terrain. The marker goes
                // up 1 m for the second pass.
                if (!r.Pass && path.Hit && hit == null && !first.OnBoard && pass == 1 && first.Land.y - Ground(first.Land) < 1.2f)
                {
                    c.Put(weapon.Tag + "_L" + Mathf.RoundToInt(level * 100f) + "_" + Mathf.RoundToInt(far) + "m_retry", "the ground clipped the shot " + F(first.Land.y - Ground(first.Land)) + " m above it, shot again with the marker 1 m higher: " + r.Said);
                    raise = 1f;
                    UnityEngine.Object.Destroy(proof);
                    yield return new WaitForSeconds(1f);
                    continue;
                }
                // Creature retry: same marker, just shot again.
                if (!r.Pass && path.Hit && hit != null && pass == 1)
                {
                    c.Put(weapon.Tag + "_L" + Mathf.RoundToInt(level * 100f) + "_" + Mathf.RoundToInt(far) + "m_retry", "a " + hit.m_name + " got in the way, shot again: " + r.Said);
                    UnityEngine.Object.Destroy(proof);
                    yield return new WaitForSeconds(1f);
                    continue;
                }
                // The pass's verdict and its detection notes go into the report only when no retry
                // follows.
                c.Put(weapon.Tag + "_L" + Mathf.RoundToInt(level * 100f) + "_" + Mathf.RoundToInt(far) + "m", (r.Pass ? "ON " : "OFF ") + r.Said);
                c.Put(weapon.Tag + "_L" + Mathf.RoundToInt(level * 100f) + "_" + Mathf.RoundToInt(far) + "m_seen", string.Join(" | ", notes.ToArray()) + ", path points " + path.Path.Count);
                try
                {
                    // Side shots are drawn first and the judged shot last.
                    for (int i = 0; i < marks.Count; i++) if (i != middle) Proof(proof, marks[i], all[i], eye0, mark, facing, true);
                    Proof(proof, path, first, eye0, mark, facing, false);
                }
                catch (System.Exception e) { c.Note("could not draw the proof lines: " + e.Message); }
                // The wide picture is added for weapons marked Wide or when a fan left the weapon.
                yield return Snap(c, weapon.Tag + "_L" + Mathf.RoundToInt(level * 100f) + "_" + Mathf.RoundToInt(far) + "m", p, eye0, look0, mark, facing, feet, r,
                    weapon.Wide || shots.Count > 1);
                UnityEngine.Object.Destroy(proof);
                yield return new WaitForSeconds(0.3f);
                yield break;
            }
        }

        /// <summary>
        /// Tries twelve headings 30 degrees apart, starting from the current facing. It returns the
        /// first one where every marker needs no lift, otherwise the one whose worst marker needs
        /// the least. For example, if the first heading needs 1 m and the second needs 0, the
        /// second is returned with least 0.
        /// </summary>
        private static Vector3 Lane(Player p, Vector3 feet, Vector3 facing, float[] marks, out float least)
        {
            Vector3 best = facing;
            least = float.MaxValue;
            for (int k = 0; k < 12; k++)
            {
                Vector3 way = Quaternion.AngleAxis(30f * k, Vector3.up) * facing;
                float worst = 0f;
                foreach (float far in marks)
                {
                    Vector3 at = feet + way * far;
                    at.y = Ground(at);
                    worst = Mathf.Max(worst, Clearance(p, at + Vector3.up * MarkHeight));
                }
                if (worst < least) { least = worst; best = way; }
                if (worst <= 0f) break;
            }
            return best;
        }

        /// <summary>
        /// Finds how far a marker must be lifted, in 0.5 m steps from 0 up to 2.5 m, to be seen
        /// from 1 m above the player's feet. It sweeps a 0.45 m sphere toward each lifted point
        /// over the solid and terrain layers. The sweep stops 0.8 m short so the ground under the
        /// marker itself does not count. If every lift is blocked it returns 3.
        /// </summary>
        private static float Clearance(Player p, Vector3 mark)
        {
            int walls = LayerMask.GetMask("Default", "static_solid", "Default_small", "terrain", "piece");
            Vector3 chest = p.transform.position + Vector3.up;
            for (float lift = 0f; lift < 3f; lift += 0.5f)
            {
                Vector3 delta = mark + Vector3.up * lift - chest;
                float reach = delta.magnitude - 0.8f;
                if (reach <= 0f || !Physics.SphereCast(chest, 0.45f, delta.normalized, out RaycastHit hit, reach, walls, QueryTriggerInteraction.Ignore)) return lift;
            }
            return 3f;
        }

        /// <summary>
        /// Judges one traced path. The board face sits 0.1 m in front of the marker, which is the
        /// front of the board's collider. The first path segment that crosses that plane gives an
        /// interpolated crossing point. If no segment crosses within the 3 m square, the last point
        /// is measured against the crosshair line from eye along look. Path always holds at least
        /// its first point, so Start and last exist.
        /// </summary>
        private static void Measure(Record record, Vector3 mark, Vector3 facing, Vector3 eye, Vector3 look, Aimed cast, Result r)
        {
            // Sideways axis of the lane, pointing to the right of facing.
            Vector3 across = Vector3.Cross(Vector3.up, facing).normalized;
            Vector3 face = mark - facing * 0.1f;
            Vector3 crossing = Vector3.zero;
            bool onBoard = false;
            for (int i = 1; i < record.Path.Count; i++)
            {
                float behind = Vector3.Dot(record.Path[i - 1] - face, facing);
                float ahead = Vector3.Dot(record.Path[i] - face, facing);
                // The 2 cm tolerance also counts a step that ends just short of the plane, as when
                // a shot stops on the collider face.
                if (behind < 0f && ahead >= -0.02f)
                {
                    // Fraction of the segment at which the plane is met. With behind -0.3 and
                    // ahead 0.1 it is 0.75.
                    float part = ahead - behind > 0.0001f ? Mathf.Clamp01(-behind / (ahead - behind)) : 1f;
                    crossing = Vector3.Lerp(record.Path[i - 1], record.Path[i], part);
                    onBoard = Mathf.Abs(crossing.y - mark.y) <= MarkHeight && Mathf.Abs(Vector3.Dot(crossing - face, across)) <= MarkHeight;
                    break;
                }
            }
            Vector3 last = record.Path[record.Path.Count - 1];
            r.Start = record.Path[0];
            // A marker within 0.5 m of the shot's reach, or past it, counts as beyond. A zero
            // range never does.
            r.Beyond = cast.Range > 0f && Vector3.Distance(r.Start, mark) > cast.Range - 0.5f;
            if (onBoard)
            {
                Vector3 off = crossing - face;
                r.Up = off.y;
                r.Side = Vector3.Dot(off, across);
                r.Miss = new Vector2(r.Up, r.Side).magnitude;
                r.Land = crossing;
                r.OnBoard = true;
            }
            else
            {
                // Nearest point on the crosshair line to where the shot ended, so the miss is the
                // sideways and vertical gap off that line.
                Vector3 onLine = eye + look * Vector3.Dot(last - eye, look);
                Vector3 off = last - onLine;
                r.Up = off.y;
                r.Side = Vector3.Dot(off, across);
                r.Miss = off.magnitude;
                r.Land = last;
                r.OnBoard = false;
            }
            r.Pass = r.Miss <= Allowed && (r.OnBoard || (r.Beyond && !record.Hit));
        }

        private static Material Paint(Color colour)
        {
            // Unlit sprite material, so the colours show the same in any light.
            return new Material(Shader.Find("Sprites/Default")) { color = colour };
        }

        /// <summary>
        /// Each line is its own child of root, in world space, with white material tinted by the
        /// start and end colours and no shadows.
        /// </summary>
        private static LineRenderer Line(GameObject root, Vector3[] points, Color colour, float width, bool loop = false)
        {
            GameObject go = new GameObject("MP_AimLine");
            go.transform.SetParent(root.transform, false);
            LineRenderer line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.loop = loop;
            line.positionCount = points.Length;
            line.SetPositions(points);
            line.widthMultiplier = width;
            line.material = Paint(Color.white);
            line.startColor = colour;
            line.endColor = colour;
            line.numCapVertices = 2;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            return line;
        }

        /// <summary>
        /// Circle of points in the upright plane facing along the lane, ready for a looped line.
        /// </summary>
        private static Vector3[] Ring(Vector3 centre, Vector3 facing, float radius, int steps = 40)
        {
            Vector3 across = Vector3.Cross(Vector3.up, facing).normalized;
            Vector3[] points = new Vector3[steps];
            for (int i = 0; i < steps; i++)
            {
                float a = (float)i / steps * Mathf.PI * 2f;
                points[i] = centre + (across * Mathf.Cos(a) + Vector3.up * Mathf.Sin(a)) * radius;
            }
            return points;
        }

        /// <summary>
        /// The visible plate has its collider removed. The separate wall collider, 3 by 3 by 0.2 m
        /// on the static_solid layer and centred on the marker, is what the shot meets. Its front
        /// face is the plane Measure tests against.
        /// </summary>
        private static void Board(GameObject root, Vector3 mark, Vector3 facing)
        {
            Vector3 across = Vector3.Cross(Vector3.up, facing).normalized;
            GameObject plate = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Collider box = plate.GetComponent<Collider>();
            if (box != null) UnityEngine.Object.DestroyImmediate(box);
            plate.name = "MP_AimBoard";
            plate.transform.SetParent(root.transform, false);
            plate.transform.position = mark - facing * 0.11f;
            plate.transform.rotation = Quaternion.LookRotation(facing);
            plate.transform.localScale = new Vector3(BoardSize, BoardSize, 1f);
            Renderer paper = plate.GetComponent<Renderer>();
            paper.material = Paint(new Color(0.30f, 0.25f, 0.20f, 1f));
            paper.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            // The weapon answers this, so it needs a surface it cannot pass through.
            GameObject wall = new GameObject("MP_AimBoardWall") { layer = LayerMask.NameToLayer("static_solid") };
            wall.transform.SetParent(root.transform, false);
            wall.transform.position = mark;
            wall.transform.rotation = Quaternion.LookRotation(facing);
            BoxCollider screen = wall.AddComponent<BoxCollider>();
            screen.size = new Vector3(BoardSize, BoardSize, 0.2f);

            // Black edge, white ring, gold bullseye and crosshair.
            Vector3 hole = mark - facing * 0.13f;
            // The black square uses half of 1.5 m, matching the 3 m board; the 0.5 m white ring
            // matches the per-axis pass limit.
            float half = MarkHeight;
            Line(root, new[] { hole + across * half + Vector3.up * half, hole - across * half + Vector3.up * half, hole - across * half - Vector3.up * half, hole + across * half - Vector3.up * half },
                new Color(0.02f, 0.02f, 0.02f, 1f), 0.12f, true);
            Line(root, Ring(hole, facing, 0.5f), new Color(0.9f, 0.9f, 0.9f, 1f), 0.06f, true);
            Line(root, Ring(hole, facing, 0.2f), new Color(1f, 0.85f, 0.1f, 1f), 0.09f, true);
            Line(root, new[] { hole - across * 0.35f, hole + across * 0.35f }, new Color(1f, 0.85f, 0.1f, 1f), 0.05f, false);
            Line(root, new[] { hole - Vector3.up * 0.35f, hole + Vector3.up * 0.35f }, new Color(1f, 0.85f, 0.1f, 1f), 0.05f, false);
        }

        /// <summary>
        /// Draws a shot's trail and an X where it was judged; side shots are paler and 0.6 times as
        /// wide. For a board hit, the trail is cut at the first point within 0.12 m of the marker
        /// plane and ends at the crossing. The judged shot also gets a faint gold line along the
        /// aim, starting 1.5 m from the eye.
        /// </summary>
        private static void Proof(GameObject root, Record record, Result r, Vector3 eye, Vector3 mark, Vector3 facing, bool side)
        {
            Vector3 across = Vector3.Cross(Vector3.up, facing).normalized;
            Color colour = side ? new Color(0.95f, 0.55f, 0.45f, 1f) : new Color(0.95f, 0.08f, 0.05f, 1f);
            float width = side ? 0.6f : 1f;
            var trail = new System.Collections.Generic.List<Vector3>(record.Path);
            if (r.OnBoard)
            {
                int cut = trail.FindIndex(x => Vector3.Dot(x - mark, facing) > -0.12f);
                if (cut > 0) trail.RemoveRange(cut, trail.Count - cut);
                trail.Add(r.Land);
            }
            if (trail.Count >= 2)
                Line(root, trail.ToArray(), side ? new Color(0.95f, 0.6f, 0.35f, 1f) : new Color(0.95f, 0.25f, 0.05f, 1f), 0.09f * width, false);
            Vector3 cross = r.Land - facing * 0.16f;
            Line(root, new[] { cross - across * 0.28f - Vector3.up * 0.28f, cross + across * 0.28f + Vector3.up * 0.28f }, colour, 0.10f * width);
            Line(root, new[] { cross - across * 0.28f + Vector3.up * 0.28f, cross + across * 0.28f - Vector3.up * 0.28f }, colour, 0.10f * width);
            if (!side)
                Line(root, new[] { eye + (mark - eye).normalized * MarkHeight, mark - facing * 0.14f },
                    new Color(1f, 0.85f, 0.10f, 0.55f), 0.025f);
        }

        /// <summary>
        /// Takes up to three pictures: from the shot's eye and look, from a corner behind and
        /// beside the flight, and optionally a wide side view scaled to the distance. Motion blur,
        /// depth of field, the game camera's control and the HUD are turned off first. The finally
        /// block restores the camera pose, effect settings, camera control, and the HUD if it had
        /// been visible.
        /// </summary>
        private static System.Collections.IEnumerator Snap(TestPilot.Check c, string name, Player p, Vector3 eye, Vector3 look, Vector3 mark, Vector3 facing, Vector3 feet, Result r, bool wide)
        {
            Camera cam = Cam();
            if (cam == null) yield break;
            GameCamera game = GameCamera.instance;
            CameraEffects effects = CameraEffects.instance;
            if (effects != null)
            {
                Traverse.Create(effects).Method("SetMotionBlur", new System.Type[] { typeof(bool) }).GetValue(new object[] { false });
                Traverse.Create(effects).Method("SetDof", new System.Type[] { typeof(bool) }).GetValue(new object[] { false });
            }
            if (game != null) game.enabled = false;
            bool hud = Hud.instance != null && Hud.instance.gameObject.activeSelf;
            if (Hud.instance != null) Hud.instance.gameObject.SetActive(false);
            Vector3 saved = cam.transform.position;
            Quaternion savedRot = cam.transform.rotation;
            var made = new System.Collections.Generic.List<string>();
            Vector3 across = Vector3.Cross(Vector3.up, facing);
            Vector3 aside = across.normalized;
            float distance = Utils.DistanceXZ(mark, feet);
            Vector3 midpoint = Vector3.Lerp(feet + Vector3.up * 1.2f, mark, 0.5f);
            Vector3 flight = Vector3.Lerp(mark, r.Land, 0.5f) - facing * 1.2f;
            Vector3 corner = flight - facing * 5.5f + aside * 4.2f + Vector3.up * 1.4f;
            var pictures = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, Pose>>
            {
                new System.Collections.Generic.KeyValuePair<string, Pose>("aim", new Pose(eye, Quaternion.LookRotation(look))),
                new System.Collections.Generic.KeyValuePair<string, Pose>("threequarter", new Pose(corner, Quaternion.LookRotation(flight - corner))),
            };
            if (wide)
            {
                // Side offset is at least 9 m or 60% of the distance and height at least 3 m or
                // 20%, so at 25 m the camera stands 15 m aside and 5 m up.
                Vector3 across2 = midpoint + aside * Mathf.Max(9f, distance * 0.6f) + Vector3.up * Mathf.Max(3f, distance * 0.2f) - facing * 2f;
                pictures.Add(new System.Collections.Generic.KeyValuePair<string, Pose>("wide", new Pose(across2, Quaternion.LookRotation(midpoint - across2))));
            }
            try
            {
                foreach (var pic in pictures)
                {
                    cam.transform.SetPositionAndRotation(pic.Value.position, pic.Value.rotation);
                    // The pose is set again after ten frames because something else may move the
                    // camera in between, and the read waits for the end of the frame.
                    for (int f = 0; f < 10; f++) yield return null;
                    cam.transform.SetPositionAndRotation(pic.Value.position, pic.Value.rotation);
                    yield return new WaitForEndOfFrame();
                    string path = System.IO.Path.Combine(Dir(), name + "_" + pic.Key + ".png");
                    float spread = Render(cam, path);
                    // A frame that comes back empty is not a proof.
                    if (spread < 0.03f) { System.IO.File.Delete(path); continue; }
                    made.Add(path);
                }
            }
            finally
            {
                cam.transform.SetPositionAndRotation(saved, savedRot);
                if (effects != null) Traverse.Create(effects).Method("ApplySettings").GetValue();
                if (game != null) game.enabled = true;
                if (hud) Hud.instance?.gameObject.SetActive(true);
            }
            c.Put(name + "_shots", string.Join(" ; ", made.ToArray()));
        }

        /// <summary>
        /// Renders the camera into a 1600 by 900 temporary texture and saves it as PNG. It returns
        /// mean brightness from 0 to 1, sampled every 97th pixel. The 1,440,000 pixels give 14,846
        /// samples, and each channel sum is divided by 765, the largest r+g+b. The active texture
        /// and the camera's own target are put back afterwards.
        /// </summary>
        private static float Render(Camera cam, string path)
        {
            const int width = 1600;
            const int height = 900;
            RenderTexture target = RenderTexture.GetTemporary(width, height, 24, RenderTextureFormat.ARGB32);
            RenderTexture was = RenderTexture.active;
            try
            {
                RenderTexture kept = cam.targetTexture;
                cam.targetTexture = target;
                cam.Render();
                cam.targetTexture = kept;
                RenderTexture.active = target;
                var image = new Texture2D(width, height, TextureFormat.RGB24, false);
                image.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                image.Apply();
                Color32[] pixels = image.GetPixels32();
                long sampled = 0;
                for (int i = 0; i < pixels.Length; i += 97)
                    sampled += pixels[i].r + pixels[i].g + pixels[i].b;
                System.IO.File.WriteAllBytes(path, image.EncodeToPNG());
                UnityEngine.Object.Destroy(image);
                return (float)sampled / (pixels.Length / 97 + 1) / 765f;
            }
            finally
            {
                RenderTexture.active = was;
                RenderTexture.ReleaseTemporary(target);
            }
        }

        // ---- Hearthguard writs ------------------------------------------------

        private static System.Collections.IEnumerator Writs(TestPilot t)
        {
            // One check with a 600 passed to t.Run, then an empty bag for what runs next.
            PilotDev5.Day();
            yield return t.Run(WritSuite, "finished village errands count as Hearthguard writs and move the Writ-Bearer deed",
                Errands, 600f);
            PilotKit.ClearBag();
        }

        /// <summary>Ask the village the way talking to it does.</summary>
        private static void Talk(int verb, int held)
        {
            // Calls VillageTalk's non-public static Ask with the given verb and held values,
            // through reflection.
            Traverse.Create(typeof(VillageTalk)).Method("Ask", new System.Type[] { typeof(int), typeof(int) }).GetValue(new object[] { verb, held });
        }

        private static VillageErrands.Errand Asked()
        {
            // The current errand comes from the Active field of VillageTalk's stored reply; no
            // reply or no active errand gives null.
            object reply = Traverse.Create(typeof(VillageTalk)).Field("_reply").GetValue();
            return reply == null ? null : Traverse.Create(reply).Field("Active").GetValue<VillageErrands.Errand>();
        }

        /// <summary>Why the village said no, so a failure says what to fix instead of only that it failed.</summary>
        private static string Why()
        {
            object reply = Traverse.Create(typeof(VillageTalk)).Field("_reply").GetValue();
            if (reply == null) return "no reply from the village";
            Traverse r = Traverse.Create(reply);
            return "clan " + r.Field("Clan").GetValue() + ", oath " + r.Field("Oath").GetValue()
                 + ", reputation " + r.Field("Reputation").GetValue() + ", done today " + r.Field("DoneToday").GetValue()
                 + ", offer " + (r.Field("Offer").GetValue() != null);
        }

        private static void ForgetToday()
        {
            // Empties the static Finished dictionary before each round so earlier hand-ins do not
            // carry into the next request.
            if (Traverse.Create(typeof(VillageErrands)).Field("Finished").GetValue() is System.Collections.IDictionary done) done.Clear();
        }

        /// <summary>Finish whatever the village set, here and now, so a hunt needs nobody fighting.</summary>
        private static int Ready()
        {
            int done = 0;
            if (Traverse.Create(typeof(VillageErrands)).Field("Active").GetValue() is System.Collections.IDictionary active)
            {
                foreach (object value in active.Values)
                {
                    VillageErrands.Errand errand = value as VillageErrands.Errand;
                    if (errand != null) { errand.Done = errand.Need; done++; }
                }
            }
            return done;
        }

        /// <summary>
        /// Any kind other than 0 or 1 is reported as defend.
        /// </summary>
        private static string KindName(int kind) { return kind == 0 ? "bring" : kind == 1 ? "hunt" : "defend"; }

        /// <summary>
        /// Give out exactly the thing the village asked for, no more, by as many stacks as the item stacks in.
        /// </summary>
        private static int Bring(string prefab, int need)
        {
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            int stack = drop != null ? Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize) : 1;
            int given = 0;
            for (int i = 0; given < need && i < 200; i++)
            {
                ItemDrop.ItemData item = PilotKit.Give(prefab, Mathf.Min(stack, need - given), 1);
                if (item == null) break;
                given += item.m_stack;
            }
            return given;
        }

        /// <summary>
        /// Finished village errands must count in the `writs` record that the Writ-Bearer deed reads.
        /// </summary>
        private static System.Collections.IEnumerator Errands(TestPilot.Check c)
        {
            yield return PilotDev5.OnLand(c);
            yield return PilotVillage.Place(c);
            Player p = PilotKit.Me;
            if (!c.Expect(p != null, "no player")) yield break;
            p.SetGodMode(true);
            PilotKit.ClearBag();

            VillageLife.Place place = VillageLife.Near(p.transform.position, 40f);
            c.Put("village_folk_talk", VillageTalk.On);
            c.Put("saga_deeds", SagaDeeds.On);
            // Nothing can be tested without a village within 40 m of the player after placing one.
            if (!c.Expect(place != null, "no village within " + 40f + " m of " + p.transform.position.ToString("F0"))) yield break;
            c.Put("village_at", place.Centre.ToString("F0") + ", level " + VillageLife.LevelOf(place) + ", clan " + VillageLife.ClanOf(place));
            // The village is handed to the Hearthguard first, as a won settlement assault would.
            int had = VillageLife.ClanOf(place);
            if (had != 1) { VillageLife.SetClan(place, 1); c.Put("village_handed_over", "held by " + Oaths.Name(had) + ", handed to the Hearthguard the way a won settlement assault does, now clan " + VillageLife.ClanOf(place)); }

            SagaDeeds.Deed deed = SagaDeeds.List.FirstOrDefault(d => d.Id == "writ_bearer");
            if (!c.Expect(deed != null, "no Writ-Bearer deed")) yield break;
            c.Put("deed_text", deed.Text);
            long start = SagaRecord.Count("writs");
            bool had_ = SagaDeeds.Has(deed.Id);
            c.Put("writs_before", start);
            c.Put("deed_progress_before", SagaDeeds.Progress(deed, p) + " of " + deed.Target);
            c.Put("deed_had_before", had_);

            // Talk(3, 0) is called once before the rounds.
            Talk(3, 0);
            yield return new WaitForSeconds(0.7f);

            int finished = 0;
            for (int round = 1; round <= 5; round++)
            {
                ForgetToday();
                PilotKit.ClearBag();
                Talk(1, 0);
                yield return new WaitForSeconds(0.8f);
                VillageErrands.Errand set = Asked();
                // A round with no errand is logged with the village's reasons and counts as not
                // finished.
                if (set == null) { c.Put("round" + round, "no errand came back from asking for work: " + Why()); continue; }
                string what = KindName(set.Kind) + " " + set.Need + " " + set.Target;
                // Bring errands are filled from the bag. Every other kind is simply marked
                // complete.
                if (set.Kind == 0) what += ", carried " + Bring(set.Target, set.Need);
                else what += ", marked done on the server " + Ready();
                yield return new WaitForSeconds(0.3f);
                long was = SagaRecord.Count("writs");
                Traverse.Create(typeof(VillageTalk)).Method("HandIn").GetValue();
                yield return new WaitForSeconds(0.8f);
                long now = SagaRecord.Count("writs");
                // An errand counts as handed in once the reply no longer shows an active one.
                bool gone = Asked() == null;
                if (gone) finished++;
                c.Put("round" + round, what + ", handed in " + gone + ", writs " + was + " to " + now);
            }
            long end = SagaRecord.Count("writs");
            c.Put("errands_finished", finished);
            c.Put("writs_after", end);
            c.Put("deed_progress_after", SagaDeeds.Progress(deed, p) + " of " + deed.Target);
            c.Expect(finished == 5, "only " + finished + " of 5 errands were handed in");
            // At least one round must finish, and the writ count must grow by no less than the
            // rounds finished.
            c.Expect(end - start >= finished && finished > 0, finished + " finished errands moved the writ count from " + start + " to " + end);
            bool cheat = Terminal.m_cheat;
            c.Put("devcommands_on", cheat);
            c.Put("keep_achievements", KeepAchievements.On);
            c.Put("deeds_written_now", SagaDeeds.Counts());
            // A deed held before the run cannot show progress, so the check ends here with dev
            // commands untouched.
            if (had_) { c.Put("deed_done", "already done before this run"); yield break; }
            // When deeds are not being counted, it first waits 5 s and records whether the deed
            // appeared anyway, then clears the cheat flag so counting can proceed.
            if (!SagaDeeds.Counts()) { yield return new WaitForSeconds(5f); c.Put("deed_done_while_devcommands", SagaDeeds.Has(deed.Id)); Terminal.m_cheat = false; }
            // Polls every 0.5 s for up to 12 s for the deed to be written.
            for (float wait = 0f; !SagaDeeds.Has(deed.Id) && wait < 12f; wait += 0.5f)
                yield return new WaitForSeconds(0.5f);
            c.Put("deed_done", SagaDeeds.Has(deed.Id));
            // Missing the deed is a failure only once the writ count has reached the deed's
            // target.
            c.Expect(SagaDeeds.Has(deed.Id) || end < deed.Target, "the writ count is " + end + " of " + deed.Target + " but the Writ-Bearer deed is not written");
            // The cheat flag goes back to what it was before the check.
            Terminal.m_cheat = cheat;
        }

    }
}
