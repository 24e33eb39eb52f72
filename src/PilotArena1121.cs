/*
 * Raises one boss and measures his arena ring, leash and domain, first at arena size 1 and then at
 * 1.6. It checks that a player standing 1.3 times the profile's Arena from the middle counts as
 * outside the first time and inside the second. Suite runs the steps in a fixed order. Setup fills
 * the shared static fields (profile, boss, stage, domain, mind, middle and way) that every later
 * step reads, so those steps run only when Setup found both a boss and his stage. The settings,
 * time of day and god mode that the suite changes are kept and then put back by Restore, which
 * runs whether or not a boss appeared.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace CysaRa.Content
{
    // Claim: state "arena1121".
    // Plays: at size 1 a boss is where he was, his ring is drawn with 72 ring points,
    // and a player 1.3 rings out is outside, so he mends again;
    // set Boss arena size to 1.6 and the drawn radius, the pillars, the point count, the leash, the
    // domain rim and the show reach grow with the ring;
    // at 1.6 the same player is inside, so he does not mend and the domain holds.
    // Both rings are checked to be laid on the ground rather than floating.
    internal static class PilotArena1121
    {
        /// <summary>
        /// Suite name, used as the key of each run and as the name of the screenshot folder.
        /// </summary>
        private const string S = "arena1121";
        const string Features = "0 - Features";
        const string World = "6 - World";
        const string Size = "Boss arena size";

        /// <summary>
        /// Tried in this order by Setup; the first boss that is live and has a prefab is the one
        /// raised.
        /// </summary>
        static readonly string[] Order =
            { "mosskin", "vordr", "gravejarl", "bokr", "ulfarr", "hraevengr", "thogn", "redone" };
        /// <summary>
        /// Every setting the suite may change. Setup reads each one into Before under
        /// "section/key", and Restore writes it back.
        /// </summary>
        static readonly string[][] Touched =
        {
            new[] { Features, Size }, new[] { Features, "Boss domains" }, new[] { Features, "Cinematic boss fights" },
            new[] { World, "Cinematic boss arena" }, new[] { World, "Cinematic arena healing" },
            new[] { World, "Cinematic boss super moves" },
        };
        /// <summary>
        /// Keyed by "section/key". A null value means the setting could not be read, and Restore
        /// then leaves that setting as it is.
        /// </summary>
        static readonly Dictionary<string, object> Before = new Dictionary<string, object>();
        /// <summary>
        /// Paths of screenshots that exist on disk after being taken; the last step needs at least
        /// one.
        /// </summary>
        static readonly List<string> Saved = new List<string>();
        // A line of ring floats or sinks when its points do not follow the ground: anything past this
        // is a line that has left the ground.
        const float Tolerance = 0.3f;

        /// <summary>
        /// Shared between the steps. Suite clears the boss parts first, so a run does not start
        /// with the last run's boss.
        /// </summary>
        static BossProfile _profile;
        static Character _boss;
        static BossStage _stage;
        static BossDomain _domain;
        static MonsterAI _ai;
        /// <summary>
        /// _middle is the ring's centre; _way is a flat unit direction from it toward where the
        /// player stood, along which Spot lays its points.
        /// </summary>
        static Vector3 _middle, _way;
        /// <summary>
        /// Old debug time and environment settings, kept so Restore can bring them back.
        /// </summary>
        static bool _debugTime;
        static float _debugTimeAt;
        static string _debugEnv = "";
        /// <summary>
        /// Whether the player was already in god mode, so Restore only turns off what Setup turned
        /// on.
        /// </summary>
        static bool _god;

        internal static void Register()
        {
            // Adds the suite under its name to the pilot's table of suites.
            TestPilot.Suites["arena1121"] = Suite;
        }

        static string ShotFile(string name)
        {
            // ".." climbs one folder up from OutDir, so shots land in shots/arena1121 beside it;
            // CreateDirectory does nothing if the folder is already there.
            string shots = Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..", "shots", S));
            Directory.CreateDirectory(shots);
            return Path.Combine(shots, $"arena1121_{name}.png");
        }

        static IEnumerator Set(string section, string key, object value, Func<bool> took, TestPilot.Check c)
        {
            // Hands the change to PilotKit.ServerCfg, with took as the sign that the new value has
            // come into force.
            yield return PilotKit.ServerCfg(section, key, value, took, c);
        }

        static bool Same(float a, float b)
        {
            // Floats within 0.01 count as equal, so a product such as 30 × 1.6 that comes out as
            // 48.000002 still matches 48.
            return Mathf.Abs(a - b) < 0.01f;
        }

        static IEnumerator Wait(Func<bool> done, float most)
        {
            // Polls done every quarter second and stops after most seconds either way; nothing
            // reports a timeout, so callers check the state again afterwards.
            float until = Time.time + most;
            while (!done() && Time.time < until)
                yield return new WaitForSeconds(0.25f);
        }

        static float Footing(Vector3 at, out bool sure)
        {
            // Height under at. If the ground height cannot be read, it keeps at.y and sure stays
            // false.
            ZoneSystem z = ZoneSystem.instance;
            float h = at.y;
            sure = false;
            if (z != null && z.GetGroundHeight(at, out float g)) { h = g; sure = true; }
            // Raised to the water level even when the ground was not read, so a point over water
            // is measured at the surface: ground at 25 with water at 30 gives 30.
            if (z != null) h = Mathf.Max(h, z.m_waterLevel);
            return h;
        }

        static Vector3 Spot(float distance)
        {
            // A point distance metres from the middle along _way, half a metre above the ground or
            // water there.
            Vector3 at = _middle + _way * distance;
            at.y = Footing(at, out _) + 0.5f;
            return at;
        }

        /// <summary>
        /// Takes the worst height and circle offsets of the drawn pillars and ring line, records
        /// them under tag, and fails any over Tolerance or too few pillars on loaded ground.
        /// </summary>
        static void Grounded(TestPilot.Check c, string tag)
        {
            BossLooks.ArenaLook look = _stage != null ? _stage.ArenaRing : null;
            // With no ring drawn, this check fails and nothing else is measured.
            if (!c.Expect(look != null && look.Ring != null, tag + ": no arena ring is drawn")) return;

            // the pillars: each one's bottom step and tip sit on the ground it stands on
            float pillarOff = 0f;
            int pillars = 0;
            for (int i = 0; i < look.Count; i++)
            {
                Vector3 foot = look.PillarAt[i];
                float under = Footing(foot, out bool sure);
                // A pillar over ground that is not loaded is skipped and not counted, so it cannot
                // fail the height check, but it does not help reach the ten either.
                if (!sure) continue;
                pillars++;
                pillarOff = Mathf.Max(pillarOff, Mathf.Abs(foot.y - under));
                Vector3 tip = look.Pillars[i].GetPosition(0);
                // The pillar line's first point is expected 0.20 m above the ground, so a tip at
                // ground + 0.20 adds nothing to the offset.
                pillarOff = Mathf.Max(pillarOff, Mathf.Abs(tip.y + 0.20f - under));
            }

            // the ring line: every point is on the ground it is over and on the circle it should be on
            float ringOff = 0f;
            int points = look.Ring.positionCount;
            for (int i = 0; i < points; i++)
            {
                Vector3 p = look.Ring.GetPosition(i);
                float under = Footing(p, out bool sure);
                // Ring points are expected 0.15 m above the ground. Over unloaded ground only the
                // height test is skipped; the circle test below still runs.
                if (sure) ringOff = Mathf.Max(ringOff, Mathf.Abs(p.y - 0.15f - under));
                float off = Utils.DistanceXZ(p, look.Center);
                // Height error and circle error share one worst value, so a point 0.4 m off the
                // radius fails even when it lies on the ground.
                ringOff = Mathf.Max(ringOff, Mathf.Abs(off - look.Radius));
            }

            c.Put(tag + "_pillars_checked", pillars);
            c.Put(tag + "_pillar_off_ground", pillarOff.ToString("0.000"));
            c.Put(tag + "_ring_points", points);
            c.Put(tag + "_ring_off_ground", ringOff.ToString("0.000"));
            c.Put(tag + "_rough", look.Rough);

            c.Expect(pillars >= 10, $"{tag}: only {pillars} pillars stand on loaded ground");
            c.Expect(pillarOff <= Tolerance, $"{tag}: a pillar sits {pillarOff:0.00} m off the ground");
            c.Expect(ringOff <= Tolerance,
                $"{tag}: the ring line strays {ringOff:0.00} m from the ground or its circle");
        }

        /// <summary>
        /// Order matters: Leash at size 1 must run before Grown, because Grown is what moves the
        /// setting to 1.6. Leash's size argument only picks its wait and its checks and does not
        /// change the setting.
        /// </summary>
        static IEnumerator Suite(TestPilot t)
        {
            Saved.Clear();
            Before.Clear();
            _profile = null;
            _boss = null;
            _stage = null;
            _domain = null;
            _ai = null;

            yield return t.Run(S, "a CysaRa boss stands in his arena at size 1", c => Setup(c), timeout: 90);
            // Only the setup step and Restore run when no boss or no stage was found.
            if (_boss != null && _stage != null)
            {
                yield return t.Run(S, "at size 1 the ring, leash and domain are today's numbers",
                    c => Today(c), timeout: 60);
                yield return t.Run(S, "at size 1 a player at 1.3 rings out is outside, so he mends",
                    c => Leash(c, 1.0f), timeout: 60);
                yield return t.Run(S, "at size 1.6 the ring, pillars, leash and domain grow 1.6 times",
                    c => Grown(c), timeout: 60);
                yield return t.Run(S, "at size 1.6 the same player is inside, so he does not mend and the domain holds",
                    c => Leash(c, 1.6f), timeout: 60);
                yield return t.Run(S, "wide shots of the bigger arena", c => Shots(c), timeout: 60);
                yield return t.Run(S, "screenshots saved", c =>
                {
                    // All saved screenshot paths are reported in one value, joined by ';'.
                    c.Put("shots", string.Join(";", Saved.ToArray()));
                    c.Expect(Saved.Count >= 1, "no screenshot of the bigger arena");
                });
            }
            yield return Restore();
        }

        /// <summary>
        /// Saves the touched settings. It switches on cinematic fights, the arena and domains,
        /// turns super moves off and sets size 1. It then fixes the time, makes the player a god,
        /// clears the area and raises the first live boss 12 m ahead. Last, it waits for him,
        /// freezes his mind and fixes the middle and the way out.
        /// </summary>
        static IEnumerator Setup(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // Read before any Set, so Restore gets the values from before the suite.
            foreach (string[] f in Touched)
                Before[f[0] + "/" + f[1]] = PilotKit.CfgGet(f[0], f[1]);
            c.Expect(Before[Features + "/" + Size] != null, "there is no Boss arena size setting");

            yield return Set(Features, "Cinematic boss fights", true, () => BossDirector.On, c);
            yield return Set(World, "Cinematic boss arena", true, () => BossDirector.ArenaOn, c);
            yield return Set(World, "Cinematic boss super moves", false, () => !BossDirector.SupersOn, c);
            // Healing is set to 1 and waited on until BossDirector reads it back as a HealShare of
            // 0.01.
            yield return Set(World, "Cinematic arena healing", 1f,
                () => Mathf.Abs(BossDirector.HealShare - 0.01f) < 0.0001f, c);
            yield return Set(Features, "Boss domains", true, () => BossDomains.On, c);
            yield return Set(Features, Size, 1.0f, () => Same(BossDirector.ArenaScale, 1f), c);

            EnvMan env = EnvMan.instance;
            if (env != null)
            {
                _debugEnv = env.m_debugEnv ?? "";
                _debugTime = env.m_debugTimeOfDay;
                _debugTimeAt = env.m_debugTime;
                // Time of day is held fixed while the suite runs; the old values were kept just
                // above.
                env.m_debugTimeOfDay = true;
                env.m_debugTime = 0.5f;
            }
            _god = p.InGodMode();
            if (!_god) p.SetGodMode(true);
            yield return PilotLegend.ClearArea(90);

            foreach (string id in Order)
            {
                BossProfile b = BossProfiles.Get(id);
                // The first profile in Order that is Live and whose prefab exists.
                if (b != null && b.Live() && PilotKit.Prefab(b.Prefab) != null) { _profile = b; break; }
            }
            if (_profile == null)
            {
                c.Skip("no CysaRa boss is switched on in this config; turn one on, Mosskin boss for one, before the world loads");
                yield break;
            }
            c.Put("boss", _profile.Id);
            c.Put("profile_arena", _profile.Arena);

            // Quaternion.LookRotation of the reversed player forward turns him to face back toward
            // the player.
            GameObject made = BossOrigin.Raise(PilotKit.Prefab(_profile.Prefab),
                PilotKit.Ahead(12f, 0f), Quaternion.LookRotation(-p.transform.forward));
            // Up to 20 tries, half a second apart, for the raised object to have its Character.
            for (float w = 0f; w < 10f && _boss == null; w += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
                _boss = made != null ? made.GetComponent<Character>() : null;
            }
            if (!c.Expect(_boss != null, _profile.Id + " did not appear")) yield break;
            _stage = _boss.GetComponent<BossStage>();
            _domain = _boss.GetComponent<BossDomain>();
            _ai = _boss.GetComponent<MonsterAI>();
            var view = _boss.GetComponent<ZNetView>();
            c.Put("owner_here", view != null && view.IsValid() && view.IsOwner());
            c.Expect(_stage != null && _domain != null, "the boss came without his stage or domain part");

            // his body comes down out of the raise before anything is read off it
            yield return new WaitForSeconds(1.5f);
            // a boss walks off on his own, so his mind is switched off while he is measured
            if (_ai != null) _ai.enabled = false;
            // The domain's middle is used when there is a domain, else where the boss stands.
            _middle = _domain != null ? _domain.Middle : _boss.transform.position;
            _way = p.transform.position - _middle;
            _way.y = 0f;
            // Flattened to the ground plane. If the player is almost on the middle (squared length
            // under 0.01, so under 0.1 m), it falls back to world forward.
            _way = _way.sqrMagnitude > 0.01f ? _way.normalized : Vector3.forward;
            // the ring is drawn a few seconds after he spawns
            yield return Wait(() => _stage != null && _stage.ArenaRing != null, 6f);
            c.Put("ring_drawn", _stage != null && _stage.ArenaRing != null);
        }

        /// <summary>
        /// At size 1, checks that the profile ring, the drawn radius, the leash reach and the
        /// domain rim all equal the profile's Arena. Leash close and domain near must be 14, the
        /// line must have 72 points, and Grown must return each reach unchanged. These comparisons
        /// use exact ==, not Same.
        /// </summary>
        static IEnumerator Today(TestPilot.Check c)
        {
            // the ring is drawn a frame or two after the part is added
            yield return new WaitForSeconds(1f);
            BossLooks.ArenaLook look = _stage.ArenaRing;
            c.Put("scale", BossDirector.ArenaScale);
            c.Put("ring", _profile.Ring);
            c.Put("drawn_radius", look != null ? look.Radius : -1f);
            c.Put("leash", _stage.LeashReach);
            c.Put("leash_close", _stage.LeashClose);
            c.Put("domain_edge", _domain.Rim);
            c.Put("domain_near", _domain.Near);
            c.Put("show_reach", _profile.Grown(120f));
            c.Put("intro_reach", _profile.Grown(60f));
            c.Expect(_profile.Ring == _profile.Arena, $"at size 1 the ring is {_profile.Ring}, not {_profile.Arena}");
            c.Expect(look != null && look.Radius == _profile.Arena, "at size 1 the drawn ring is not the profile's");
            c.Expect(look != null && look.Ring.positionCount == 72, "at size 1 the ring is not drawn with 72 points");
            c.Expect(_stage.LeashReach == _profile.Arena && _stage.LeashClose == 14f, "at size 1 the leash is not today's");
            c.Expect(_domain.Rim == _profile.Arena && _domain.Near == 14f, "at size 1 the domain edge is not today's");
            c.Expect(_profile.Grown(120f) == 120f && _profile.Grown(60f) == 60f && _profile.Grown(160f) == 160f,
                "at size 1 a reach moved");
            Grounded(c, "size1");
        }

        static IEnumerator Leash(TestPilot.Check c, float size)
        {
            Player p = PilotKit.Me;
            // Based on Arena, not Ring, so both sizes use the same spot. With Arena 30 it is 39 m
            // out: 9 m past a 30 m leash, but 9 m inside the 48 m one.
            float from = _profile.Arena * 1.3f;
            Vector3 spot = Spot(from);
            yield return PilotKit.MoveTo(spot);

            // wound him a little, so the mending is a number on his health bar and not noise
            _boss.SetHealth(_boss.GetMaxHealth() * 0.9f);
            float start = _boss.GetHealth();
            // thirteen seconds at size 1, ten at 1.6
            float wait = size > 1.01f ? 10f : 13f;
            for (float w = 0f; w < wait; w += 0.5f) yield return new WaitForSeconds(0.5f);

            // Mending as a share of full health: going from 0.90 to 0.95 gives 0.05.
            float mended = (_boss.GetHealth() - start) / _boss.GetMaxHealth();
            float fromMiddle = Utils.DistanceXZ(p.transform.position, _middle);
            float fromBoss = Vector3.Distance(p.transform.position, _boss.transform.position);

            c.Put("size", size);
            c.Put("spot", spot.ToString("F1"));
            c.Put("player_at", p.transform.position.ToString("F1"));
            c.Put("boss_at", _boss.transform.position.ToString("F1"));
            c.Put("ring_middle", _middle.ToString("F1"));
            c.Put("boss_from_middle", Utils.DistanceXZ(_boss.transform.position, _middle).ToString("0.0"));
            c.Put("from_middle", fromMiddle.ToString("0.0"));
            c.Put("from_boss", fromBoss.ToString("0.0"));
            c.Put("leash", _stage.LeashReach.ToString("0.0"));
            c.Put("leash_close", _stage.LeashClose.ToString("0.0"));
            c.Put("mended_share", mended.ToString("0.000"));
            c.Put("domain_held", BossDomains.Holds(_domain));
            c.Put("fight_flag", _domain.Fight);

            // At 1.6 he must mend under 0.015 and the domain must hold; at size 1 he must mend at
            // least 0.03 and the domain must not hold.
            if (size > 1.01f)
            {
                c.Expect(fromMiddle < _stage.LeashReach, "the player at 1.3 rings out is not inside the bigger ring");
                c.Expect(mended < 0.015f, $"he mended {mended:0.000} of his health with a player inside the bigger ring");
                c.Expect(BossDomains.Holds(_domain), "the domain does not hold a player inside the bigger ring");
            }
            else
            {
                // at size 1 the spot is outside the ring and outside the leash: he mends
                c.Expect(fromMiddle > _stage.LeashReach + 2f && fromBoss > _stage.LeashClose,
                    "the test spot is not outside today's ring and away from him");
                c.Expect(mended >= 0.03f, $"he only mended {mended:0.000} with nobody inside today's ring");
                c.Expect(!BossDomains.Holds(_domain), "the domain held a player outside today's ring");
            }
        }

        /// <summary>
        /// Sets size 1.6 and waits up to 6 s for the drawn ring to reach Arena × 1.6, then one more
        /// second. The reaches are checked with Same; the close distance 22.4 is 14 × 1.6.
        /// </summary>
        static IEnumerator Grown(TestPilot.Check c)
        {
            yield return Set(Features, Size, 1.6f, () => Same(BossDirector.ArenaScale, 1.6f), c);
            // wait for the drawn line to have grown before measuring it
            yield return Wait(() => _stage.ArenaRing != null && Same(_stage.ArenaRing.Radius, _profile.Arena * 1.6f), 6f);
            yield return new WaitForSeconds(1f);

            BossLooks.ArenaLook look = _stage.ArenaRing;
            float radius = _profile.Arena * 1.6f;
            c.Put("scale", BossDirector.ArenaScale);
            c.Put("ring", _profile.Ring);
            c.Put("drawn_radius", look != null ? look.Radius : -1f);
            c.Put("leash", _stage.LeashReach);
            c.Put("leash_close", _stage.LeashClose);
            c.Put("domain_edge", _domain.Rim);
            c.Put("domain_near", _domain.Near);
            c.Expect(Same(_profile.Ring, radius), $"at 1.6 the ring is {_profile.Ring}, not {radius}");
            c.Expect(look != null && Same(look.Radius, radius), "at 1.6 the drawn ring is not 1.6 times the profile's");
            // The point count must match BossLooks.PointsFor(1.6) and also be above the 72 used at
            // size 1.
            c.Expect(look != null && look.Ring.positionCount == BossLooks.PointsFor(1.6f)
                    && look.Ring.positionCount > 72,
                "at 1.6 the ring did not get more points to follow the ground");
            c.Expect(Same(_stage.LeashReach, radius) && Same(_stage.LeashClose, 22.4f), "at 1.6 the leash did not grow");
            c.Expect(Same(_domain.Rim, radius) && Same(_domain.Near, 22.4f), "at 1.6 the domain edge did not grow");
            // The show reach must grow by the same metres as the ring: with Arena 30 the ring
            // gains 18 m, so Grown(120) must give 138.
            c.Expect(Same(_profile.Grown(120f), 120f + _profile.Arena * 0.6f),
                "at 1.6 the show reach did not grow with the ring");
            Grounded(c, "size16");
        }

        static IEnumerator Shots(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // well inside the grown ring, so the look is planted on the ground rather than propped on the rim
            yield return PilotKit.MoveTo(Spot(_profile.Ring * 0.5f));
            yield return new WaitForSeconds(3f);
            float ring = _profile.Ring;

            // one shot of the whole grown ring from above, one along its edge at eye height
            string wide = ShotFile("wide");
            // The view values are scaled by the ring, so the shot widens with the arena; a path is
            // saved only if the file was written.
            yield return PilotSoak.Vista("wide", _middle + Vector3.up * 2f, 30f, ring * 1.35f, ring * 0.9f, c, null, 1.25f, wide);
            if (File.Exists(wide)) Saved.Add(wide);

            // A point on the ring, 30 degrees round from world forward about the up axis, lifted 2
            // m above its footing.
            Vector3 edge = _middle + Quaternion.Euler(0f, 30f, 0f) * Vector3.forward * ring;
            float under = Footing(edge, out bool sure);
            edge.y = under + 2f;
            string ringAt = ShotFile("edge");
            yield return PilotSoak.Vista("edge", edge, 120f, 16f, 5f, c, null, 1.25f, ringAt);
            if (File.Exists(ringAt)) Saved.Add(ringAt);
        }

        /// <summary>
        /// Runs even when Setup found no boss, so each part checks for null before use. It turns
        /// his mind back on, writes back each saved setting and the time, ends god mode only if
        /// Setup began it, and removes the boss.
        /// </summary>
        static IEnumerator Restore()
        {
            if (_ai != null) _ai.enabled = true;
            foreach (string[] f in Touched)
                if (Before.TryGetValue(f[0] + "/" + f[1], out object v) && v != null) PilotKit.Cfg(f[0], f[1], v);
            EnvMan env = EnvMan.instance;
            if (env != null)
            {
                env.m_debugEnv = _debugEnv;
                env.m_debugTimeOfDay = _debugTime;
                env.m_debugTime = _debugTimeAt;
            }
            Player p = PilotKit.Me;
            if (p != null && !_god && p.InGodMode()) p.SetGodMode(false);
            if (_boss != null) PilotKit.Remove(_boss.gameObject);
            _boss = null;
            _stage = null;
            _domain = null;
            _ai = null;
            // whatever the fight left around the player is cleared as well
            yield return PilotLegend.ClearArea(90);
        }
    }
}
