using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Boss domains suite: a boss's sky only holds for a player inside his ring while the fight
    // is on, it stays off while the setting is off, and it lifts when the player steps out or
    // the boss dies.
    internal static class PilotDomains1121
    {
        private const string S = "domains1121";
        private const string Features = "0 - Features";
        private const string World = "6 - World";
        private const string Domains = "Boss domains";

        // Walk order: the first boss that is switched on in this config and whose prefab is there.
        private static readonly string[] Order =
        {
            "mosskin", "vordr", "gravejarl", "bokr", "ulfarr", "hraevengr", "thogn", "redone",
        };

        // settings the tests change on the server and put back
        private static readonly string[][] Touched =
        {
            new string[] { Features, Domains },
            new string[] { Features, "Cinematic boss fights" },
            new string[] { World, "Cinematic boss super moves" },
        };
        private static readonly Dictionary<string, object> Before = new Dictionary<string, object>();

        // the screenshots the suite saved, reported back so the log can prove they exist
        private static readonly List<string> Saved = new List<string>();
        private static string ShotFile(string name)
        {
            string dir = Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..", "shots", S));
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "domains1121_" + name + ".png");
        }

        private static BossProfile _profile;
        private static Character _boss;
        private static BossDomain _domain;
        private static MonsterAI _ai;
        private static string _worldSky = "";

        // the weather this test forced, put back after
        private static bool _debugTime;
        private static float _debugTimeAt;
        private static string _debugEnv = "";
        private static bool _god;

        internal static void Register()
        {
            TestPilot.Suites[S] = Suite;
        }

        // EnvMan's private answer to the game: the sky IT is asking for right now, null if none
        private static MethodInfo _override;
        private static string Override()
        {
            if (EnvMan.instance == null) return null;
            if (_override == null) _override = AccessTools.Method(typeof(EnvMan), "GetEnvironmentOverride");
            return _override != null ? _override.Invoke(EnvMan.instance, null) as string : null;
        }
        private static string Current()
        {
            EnvSetup env = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment() : null;
            return env != null ? env.m_name : "";
        }

        // whether the Boss domains setting has reached the wanted state
        private static bool Took(bool want) { return BossDomains.On == want; }

        // a bounded wait for something that needs the host's reply to land
        private static IEnumerator Wait(Func<bool> done, float most)
        {
            float until = Time.time + most;
            while (!done() && Time.time < until) yield return new WaitForSeconds(0.25f);
        }

        // one screenshot, named by what it proves
        private static IEnumerator Shot(string name, TestPilot.Check c)
        {
            if (_boss == null) yield break;
            string file = ShotFile(name);
            yield return PilotSoak.Vista(name, _boss.transform.position + Vector3.up * 3f, 35f, 22f, 6f,
                c, null, 1.25f, file);
            if (File.Exists(file)) Saved.Add(file);
        }

        // strikes the boss from a player's hand, enough to put him in the fight
        private static void Rouse(float share)
        {
            Player p = PilotKit.Me;
            if (_boss == null || _boss.IsDead() || p == null) return;
            float dmg = _boss.GetMaxHealth() * share;
            _boss.Damage(PilotKit.Hit(p, dmg, dmg, HitData.HitType.PlayerHit));
        }

        // --------------------------------------------------------------
        private static IEnumerator Suite(TestPilot t)
        {
            Saved.Clear();
            Before.Clear();
            _profile = null;
            _boss = null;
            _domain = null;
            _ai = null;

            yield return t.Run(S, "a CysaRa boss is called with Boss domains off",
                delegate(TestPilot.Check c) { return Setup(c); }, 90f);
            if (_boss != null)
            {
                yield return t.Run(S, "with Boss domains off his fight never holds a domain",
                    delegate(TestPilot.Check c) { return Off(c); }, 60f);
                yield return t.Run(S, "with Boss domains on his sky holds for a player inside his ring",
                    delegate(TestPilot.Check c) { return Hold(c); }, 60f);
                yield return t.Run(S, "the domain stays through his great move and blends back to it",
                    delegate(TestPilot.Check c) { return Special(c); }, 60f);
                yield return t.Run(S, "stepping out of the ring lets go and stepping back in holds again",
                    delegate(TestPilot.Check c) { return StepOut(c); }, 60f);
                yield return t.Run(S, "the domain lifts when he dies",
                    delegate(TestPilot.Check c) { return Death(c); }, 120f);

                yield return t.Run(S, "screenshots saved", delegate(TestPilot.Check c)
                {
                    c.Put("shots", string.Join(";", Saved.ToArray()));
                    c.Expect(Saved.Count >= 2, "fewer than two screenshots");
                });
            }

            yield return Restore();
        }

        // Boss domains off, the world's own weather, one boss from the list.
        private static IEnumerator Setup(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // Snapshot every touched setting under a "section/name" key before anything changes
            // them; Restore looks them up by that same key, so a setting never captured is left as
            // the tests last set it.
            foreach (string[] t in Touched) Before[t[0] + "/" + t[1]] = PilotKit.CfgGet(t[0], t[1]);
            // The wait ends once Domains is no longer reported on, so a setting already off
            // returns at once instead of running out its wait.
            yield return PilotKit.ServerCfg(Features, Domains, false, delegate { return !Took(true); }, c);

            EnvMan envs = EnvMan.instance;
            if (envs != null)
            {
                _debugEnv = envs.m_debugEnv ?? "";
                _debugTime = envs.m_debugTimeOfDay;
                _debugTimeAt = envs.m_debugTime;
                // Clearing the debug environment and any forced one leaves only the world's own
                // weather, so the sky read later as the world's sky is not one a past test forced.
                envs.m_debugEnv = "";
                envs.SetForceEnvironment("");
                // Time of day is pinned to 0.5 for the whole suite so the sky comparisons and
                // screenshots do not drift with the clock; Restore puts back the three saved
                // values.
                envs.m_debugTimeOfDay = true;
                envs.m_debugTime = 0.5f;
            }
            // the testing player takes no hits while the suite proves the sky: on only for the test
            _god = ((Character)p).InGodMode();
            if (!_god) p.SetGodMode(true);

            yield return PilotLegend.ClearArea(70f);

            foreach (string id in Order)
            {
                BossProfile bp = BossProfiles.Get(id);
                if (bp == null || !bp.Live()) continue;
                if (PilotKit.Prefab(bp.Prefab) == null) continue;
                _profile = bp;
                break;
            }
            // a missing translation comes back as its own key, so check that ours has words
            c.Put("domain_text", Loc.T("domain_enter"));
            c.Expect(Loc.T("domain_enter") != "domain_enter", "the domain message has no text");

            if (_profile == null)
            {
                // Skip, not fail: with no boss switched on whose prefab exists there is nothing to
                // test, and every later test is guarded by the boss check in Suite.
                c.Skip("no CysaRa boss is switched on in this config; turn one on, Mosskin boss for one, before the world loads");
                yield break;
            }
            c.Put("boss", _profile.Id);
            c.Put("ring", _profile.Ring);
            c.Put("arena_size", BossDirector.ArenaScale);
            c.Put("special_sky", _profile.SkyEnv);
            c.Put("domain_sky", BossDomains.SkyOf(_profile) ?? "none");
            c.Put("special_sky_exists", BossDomains.Has(_profile.SkyEnv));
            c.Expect(BossDomains.SkyOf(_profile) != null, "no sky from the game's list fits " + _profile.Id + "'s domain");

            // Let the cleared weather settle before reading the world's sky, which Special and
            // Death compare against.
            yield return new WaitForSeconds(3f);
            _worldSky = Current();
            c.Put("world_sky", _worldSky);
            c.Put("override_before", Override() ?? "none");
            c.Put("event_sky", BossDomains.EventSky);

            GameObject made = BossOrigin.Raise(PilotKit.Prefab(_profile.Prefab), PilotKit.Ahead(12f),
                Quaternion.LookRotation(-p.transform.forward));
            // The spawned object may not carry its Character at once, so poll every half second
            // for up to ten seconds.
            for (float w = 0f; w < 10f && _boss == null; w += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
                _boss = made != null ? made.GetComponent<Character>() : null;
            }
            if (!c.Expect(_boss != null, _profile.Id + " did not appear")) yield break;
            _domain = _boss.GetComponent<BossDomain>();
            ZNetView nv = _boss.GetComponent<ZNetView>();
            c.Put("owner_here", nv != null && nv.IsValid() && nv.IsOwner());
            c.Put("has_domain", _domain != null);
            c.Expect(_domain != null, "the boss came without his domain part");

            // let him settle, then start the fight from the player's hand
            yield return new WaitForSeconds(1f);
            Rouse(0.02f);
            yield return new WaitForSeconds(2f);
        }

        // With Boss domains off a player is inside his ring and fighting him:
        // no domain, no flag, no sky that is his.
        private static IEnumerator Off(TestPilot.Check c)
        {
            bool ever = false;
            bool flag = false;
            string seen = "";
            Rouse(0.002f); // a small touch keeps the fight going
            for (float w = 0f; w < 8f; w += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
                ever |= BossDomains.Holding;
                flag |= _domain != null && _domain.Fight;
                string o = Override();
                // Only an override equal to his domain sky counts; another sky asked for by the
                // world is not a failure here.
                if (o != null && o == BossDomains.SkyOf(_profile)) seen = o;
            }
            c.Put("setting", BossDomains.On);
            c.Put("held", ever);
            c.Put("fight_flag", flag);
            c.Put("override_seen", seen);
            c.Put("health_left", _boss != null ? _boss.GetHealthPercentage().ToString("0.000") : "?");
            c.Expect(!BossDomains.On, "Boss domains did not stay off");
            c.Expect(!ever, "a domain held while Boss domains was off");
            c.Expect(!flag, "the boss marked his fight as a domain while Boss domains was off");
            c.Expect(seen.Length == 0, "the sky followed the boss while Boss domains was off");
        }

        // Boss domains on, the player still in his ring and the fight still on: the domain
        // takes, his sky answers, a ring marks his edge - and it holds through the fight.
        private static IEnumerator Hold(TestPilot.Check c)
        {
            yield return PilotKit.ServerCfg(Features, Domains, true, delegate { return Took(true); }, c);
            Rouse(0.005f);
            yield return Wait(delegate { return BossDomains.Holding; }, 10f);

            c.Put("fight_flag", _domain != null && _domain.Fight);
            c.Put("held", BossDomains.Holding);
            c.Put("holder_is_him", BossDomains.Holds(_domain));
            // The weather fades between environments, so the current sky lags behind the override
            // for a while.
            yield return new WaitForSeconds(3f); // give the weather time to switch to the override
            string sky = BossDomains.Sky;
            Vector3 mid = _domain != null ? _domain.Middle : Vector3.zero;
            Player p = PilotKit.Me;
            c.Put("sky", sky ?? "none");
            c.Put("override", Override() ?? "none");
            c.Put("current", Current());
            c.Put("from_ring_middle", p != null ? Utils.DistanceXZ(p.transform.position, mid).ToString("0.0") : "?");
            c.Put("own_ring", _domain != null && _domain.Ringed);
            c.Put("arena_ring_on", BossDirector.ArenaOn);
            c.Expect(_domain != null && _domain.Fight, "his fight never started a domain");
            c.Expect(BossDomains.Holds(_domain), "the player inside his ring is not held by his domain");
            // Both the override and the current sky are checked: the first proves the game asks
            // for his sky, the second that it has arrived.
            c.Expect(sky != null && Override() == sky, "the game's weather does not ask for his sky");
            c.Expect(sky != null && Current() == sky, "the sky is " + Current() + ", not his " + sky);
            // Either the arena ring or the domain's own ring is enough to mark the edge.
            c.Expect(BossDirector.ArenaOn || (_domain != null && _domain.Ringed), "no ring marks the edge of his domain");

            yield return Shot("held", c);

            // six seconds of touching him again: the hold has to survive the ongoing fight
            for (float w = 0f; w < 6f; w += 1f)
            {
                Rouse(0.002f);
                yield return new WaitForSeconds(1f);
            }
            c.Put("still_after_6s", Current());
            c.Expect(BossDomains.Holds(_domain) && Current() == sky, "the domain did not hold through the fight");
        }

        // A boss's great move brings its own sky: the domain holds while it is accenting, no
        // effect forces its sky over the domain, and once the move's time is past the domain
        // has to be back on his sky.
        private static IEnumerator Special(TestPilot.Check c)
        {
            // Special, StepOut and Death run even when an earlier test failed, so each one checks
            // its own starting state and fails early instead of reading stale objects.
            if (!BossDomains.Holds(_domain) || _boss == null)
            {
                c.Fail("no domain held to start from");
                yield break;
            }
            yield return PilotKit.ServerCfg(Features, "Cinematic boss fights", true, delegate { return BossDirector.On; }, c);
            yield return PilotKit.ServerCfg(World, "Cinematic boss super moves", true, delegate { return BossDirector.SupersOn; }, c);
            yield return new WaitForSeconds(0.5f);

            string sky = BossDomains.Sky;
            string special = _profile.SkyEnv;
            bool known = BossDomains.Has(special);
            Vector3 mid = _domain.Middle;
            Vector3 dir = PilotKit.Me.transform.position - mid;
            dir.y = 0f;
            // When the player stands on the ring middle the direction has no length, so a fixed
            // forward stands in to keep the normalize from producing zero.
            dir = dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.forward;
            // The move's target lies eight metres past the middle on the far side from the player,
            // put down on the ground.
            Vector3 spot = BossLooks.Ground(mid - dir * 8f);

            // The values written after Begin make up the move's payload, and they are written in
            // the order Begin's message expects.
            ZPackage pkg = BossDirector.Begin(3, _boss.GetZDOID(), _profile, mid);
            pkg.Write(2);
            pkg.Write(1);
            pkg.Write(spot);
            pkg.Write(0.2f);
            pkg.Write(0);
            // The move's end is measured from the moment it was sent, not from when the checks
            // below ran.
            float sent = Time.time;
            BossDirector.Send(pkg);
            yield return new WaitForSeconds(1f);

            string forced = OdinStorm.Forced();
            c.Put("special_sky", special);
            c.Put("special_sky_exists", known);
            c.Put("domain_sky", sky ?? "none");
            c.Put("during_held", BossDomains.Holding);
            c.Put("during_accent", BossDomains.Accenting);
            c.Put("during_showing", BossDomains.Showing ?? "none");
            c.Put("during_forced", forced);
            c.Put("during_current", Current());
            c.Expect(BossDomains.Holds(_domain), "the domain let go when he called his great move");
            // An empty special sky cannot have been forced, so that case passes.
            c.Expect(forced != special || special.Length == 0, "the great move forced its sky over the domain instead of blending through it");
            // holding through the move means showing the SPECIAL sky while he casts it,
            // when that sky exists and differs from the domain's
            string expect = known && special != sky ? special : sky;
            c.Expect(Current() == expect, "during the great move the sky is " + Current() + ", wanted " + expect);
            yield return new WaitForSeconds(1.5f);
            yield return Shot("special", c);

            // wait out the move's length, with a margin
            float back = sent + _profile.SuperLength + 3f;
            while (Time.time < back) yield return new WaitForSeconds(0.5f);

            c.Put("after_accent", BossDomains.Accenting);
            c.Put("after_current", Current());
            c.Put("after_override", Override() ?? "none");
            c.Expect(!BossDomains.Accenting, "the great move's sky never ended");
            c.Expect(BossDomains.Holds(_domain), "the domain let go after the great move");
            c.Expect(Current() == sky, "after the great move the sky is " + Current() + ", not back to his " + sky);
            // Going back to the world's sky only counts as a failure when that sky differs from
            // his.
            c.Expect(Current() != _worldSky || _worldSky == sky, "after the great move the sky went back to the world's own");

            // Put the two cinematic settings back to their captured values straight away, so
            // StepOut and Death run with the starting configuration; a missing value counts as
            // off, and the wait accepts at once.
            yield return PilotKit.ServerCfg(World, "Cinematic boss super moves", Before["6 - World/Cinematic boss super moves"] ?? false, delegate { return true; }, c);
            yield return PilotKit.ServerCfg(Features, "Cinematic boss fights", Before["0 - Features/Cinematic boss fights"] ?? false, delegate { return true; }, c);
        }

        // Stepping out of his ring lets the domain go - the fight stays, only the marking goes -
        // and stepping back in holds it again.
        private static IEnumerator StepOut(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            if (!BossDomains.Holds(_domain) || p == null)
            {
                c.Fail("no domain held to step out of");
                yield break;
            }
            Vector3 mid = _domain.Middle;
            Vector3 home = p.transform.position;
            Vector3 dir = home - mid;
            dir.y = 0f;
            dir = dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.forward;
            // Twenty metres past the ring radius, along the line from the middle through the
            // player, so the spot is clearly outside whatever the rounding.
            Vector3 outside = mid + dir * (_profile.Ring + 20f);
            // Stand half a metre above the ground so the move does not sink the player into the
            // terrain.
            outside.y = ZoneSystem.instance.GetGroundHeight(outside) + 0.5f;

            // stop him walking for the walk out, so the spot the test stands on holds still
            if (_ai == null) _ai = _boss.GetComponent<MonsterAI>();
            // A walking boss would drag the ring or the fight toward the player; his AI is turned
            // back on below and again in Restore in case this test ends early.
            if (_ai != null) _ai.enabled = false;

            yield return PilotKit.MoveTo(outside);
            // give the host time to let go
            yield return Wait(delegate { return !BossDomains.Holding; }, 4f);

            c.Put("outside_spot", outside.ToString("F1"));
            c.Put("player_at", p.transform.position.ToString("F1"));
            c.Put("boss_at", _boss.transform.position.ToString("F1"));
            c.Put("ring_middle", mid.ToString("F1"));
            c.Put("ring", _profile.Ring.ToString("0.0"));
            c.Put("outside_from_boss", Vector3.Distance(p.transform.position, _boss.transform.position).ToString("0.0"));
            c.Put("outside_from_middle", Utils.DistanceXZ(p.transform.position, mid).ToString("0.0"));
            c.Put("outside_held", BossDomains.Holding);
            c.Put("outside_override", Override() ?? "none");
            c.Put("fight_goes_on", _domain != null && _domain.Fight);
            c.Expect(!BossDomains.Holding, "the domain kept the player who stepped out of the ring");
            c.Expect(Override() == null || Override() != BossDomains.SkyOf(_profile),
                "the sky followed the player out of the ring");
            // letting go of the domain is not letting go of the fight
            c.Expect(_domain != null && _domain.Fight, "the fight ended at once when the player stepped out");

            // Going back to the saved spot puts the player inside the ring, within the reach the
            // earlier tests proved.
            yield return PilotKit.MoveTo(home + Vector3.up * 0.5f);
            if (_ai != null) _ai.enabled = true;
            // A fresh hit keeps the fight going after the time spent outside.
            Rouse(0.002f);
            yield return Wait(delegate { return BossDomains.Holds(_domain); }, 4f);
            c.Put("back_held", BossDomains.Holds(_domain));
            c.Expect(BossDomains.Holds(_domain), "stepping back into the ring did not bring the domain back");
            yield return new WaitForSeconds(2.5f);
            c.Put("back_current", Current());
        }

        // He dies: the domain lifts and the sky goes back to what the world had.
        private static IEnumerator Death(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            string sky = BossDomains.SkyOf(_profile);
            // Take the boss's spot before he is removed, so the final screenshot can still aim at
            // where he fell.
            Vector3 died = _boss != null ? _boss.transform.position : p.transform.position;

            // Hand the boss to the server before the killing blows land.
            bool server = PilotKit.HandToServer(_boss.gameObject);
            c.Put("killed_on_server", server);
            float killing = 0f;
            // Keep hitting for up to sixty seconds, since one blow may not be applied yet or may
            // not be enough.
            while (_boss != null && !_boss.IsDead() && killing < 60f)
            {
                died = _boss.transform.position;
                _boss.Damage(PilotKit.Hit(p, 50000f, 50000f, HitData.HitType.PlayerHit));
                yield return new WaitForSeconds(0.5f);
                killing += 0.5f;
            }
            c.Put("kill_seconds", killing);
            c.Expect(_boss == null || _boss.IsDead(), "he could not be killed");

            // give the host time to lift the domain
            yield return Wait(delegate { return !BossDomains.Holding; }, 8f);
            c.Put("held_after_death", BossDomains.Holding);
            c.Put("override_after_death", Override() ?? "none");
            c.Expect(!BossDomains.Holding, "the domain still held after he died");
            // A null override, or one that is not his sky, both count as the sky being let go.
            c.Expect(Override() == null || Override() != sky, "the game still asks for his sky after he died");
            yield return new WaitForSeconds(3f);
            c.Put("sky_after_death", Current());
            c.Put("world_sky", _worldSky);
            c.Expect(Current() != sky || _worldSky == sky, "the sky stayed his after he died");

            // The boss object may be gone once he dies, so the fallback shoots the last known spot
            // under the same file name.
            if (_boss != null && _boss.transform != null) yield return Shot("lifted", c);
            else
            {
                // the boss is gone; shoot the place he fell
                yield return PilotSoak.Vista("lifted", died + Vector3.up * 3f, 35f, 22f, 6f,
                    c, null, 1.25f, ShotFile("lifted"));
                if (File.Exists(ShotFile("lifted"))) Saved.Add(ShotFile("lifted"));
            }

            // and with the setting off again, no domain holds
            yield return PilotKit.ServerCfg(Features, Domains, false, delegate { return Took(false); }, c);
            yield return new WaitForSeconds(1f);
            c.Put("override_off", Override() ?? "none");
            c.Expect(!BossDomains.Holding, "a domain held after Boss domains went off again");
        }

        // --------------------------------------------------------------
        // put the server's answers back, so the next suite runs over the owner's own
        private static IEnumerator Restore()
        {
            Player p = PilotKit.Me;
            foreach (string[] t in Touched)
            {
                object was;
                // A value that could not be read, so stored as null, is left alone instead of
                // being written back.
                if (Before.TryGetValue(t[0] + "/" + t[1], out was) && was != null)
                    PilotKit.Cfg(t[0], t[1], was);
            }
            EnvMan envs = EnvMan.instance;
            if (envs != null)
            {
                envs.m_debugEnv = _debugEnv;
                envs.m_debugTimeOfDay = _debugTime;
                envs.m_debugTime = _debugTimeAt;
            }
            // Only turn off god mode this suite turned on and that is still on.
            if (p != null && !_god && ((Character)p).InGodMode()) p.SetGodMode(false);
            // A boss still alive after a failed run is removed so he does not carry into the next
            // suite.
            if (_boss != null && !_boss.IsDead()) PilotKit.Remove(_boss.gameObject);
            _boss = null;
            if (_ai != null) _ai.enabled = true;
            _ai = null;
            _domain = null;
            // Clear the area last, after the boss and settings are dealt with, so the next suite
            // starts without leftover creatures.
            yield return PilotLegend.ClearArea(70f);
        }
    }
}
