using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// promises1113. The dragon nest is a straw bed in two rings of game logs,
    /// and a wild creature that kills a tame one earns a star off its kills.
    ///
    ///   IL_STARS off: nothing turned on above 1
    ///   IL_STARS on:  a wild creature that kills a tame one goes to 2 and
    ///                 then 3 at the second kill, health up, level in ZDO
    ///   IL_NEST model: two rings of VerticalLog, two LOD levels, about
    ///                 3.4 m wide, no light or particles
    ///   IL_NEST off:   the hover says so and a whelp on it does not heal
    ///   IL_NEST on:    a whelp on the nest heals and stays dry; a whelp
    ///                 fourteen metres away does not heal
    ///   IL_NEST stay:  a stay order keeps the whelp at the nest
    ///</summary>
    internal static class PilotPromises1113
    {
        private const string S = "promises1113";

        internal static void Register()
        {
            TestPilot.Suites[S] = All;
            TestPilot.Suites[S + "nest"] = NestOnly;
            TestPilot.Suites[S + "stars"] = StarsOnly;
        }

        private static IEnumerator All(TestPilot t)
        {
            yield return StarsOnly(t);
            yield return NestOnly(t);
        }

        private static readonly List<GameObject> Cast = new List<GameObject>();

        private static IEnumerator Shot(TestPilot.Check c, string name, Vector3 focus, Vector3 from)
        {
            if (GameCamera.instance == null) yield break;
            // The game camera is switched off so it does not pull the view back while the shot is
            // taken.
            GameCamera.instance.enabled = false;
            // The HUD is only switched back on afterwards if it was showing to begin with.
            bool hud = Hud.instance != null && Hud.instance.gameObject.activeSelf;
            if (Hud.instance != null) Hud.instance.gameObject.SetActive(false);

            Transform cam = GameCamera.instance.transform;
            cam.position = from;
            cam.LookAt(focus);
            // Real time is used for the wait, so the shot still settles even if game time is
            // scaled or paused.
            yield return new WaitForSecondsRealtime(0.6f);
            yield return PilotDev5.Shot(name, c);

            GameCamera.instance.enabled = true;
            if (Hud.instance != null && hud) Hud.instance.gameObject.SetActive(true);
        }

        private static string F(float v) { return v.ToString("0.000", CultureInfo.InvariantCulture); }

        private static void Tidy()
        {
            foreach (GameObject g in Cast) PilotKit.Remove(g);
            Cast.Clear();
        }

        private static GameObject Add(GameObject go)
        {
            if (go != null) Cast.Add(go);
            return go;
        }

        /// <summary>
        /// Level stars on wild creatures. Off, a kill changes nothing; on, the
        /// killer goes from 1 to 2 then 2 to 3 on the second kill, its health
        /// goes up and the level is in ZDO. Every wolf is tamed first: only
        /// kills of tame ones count.
        /// </summary>
        private static IEnumerator StarsOnly(TestPilot t)
        {
            PilotDev5.Day();

            yield return t.Run(S, "with Wild creatures earn stars off a killer keeps its stars",
                c => StarsOff(c), 60f);

            yield return t.Run(S, "a wild creature that kills tames earns up to two stars",
                c => StarsOn(c), 90f);

            // The setting is turned back off when the run ends, so later suites start with it off.
            PilotKit.Cfg("6 - World", "Wild creatures earn stars", false);
            Tidy();
        }

        private static IEnumerator NestOnly(TestPilot t)
        {
            PilotDev5.Day();

            yield return t.Run(S, "the dragon nest is a straw bed in two rings of game logs with a far look",
                c => Model(c));

            yield return t.Run(S, "with Dragon nest off the nest says so and heals nothing",
                c => NestOff(c), 60f);

            yield return t.Run(S, "a whelp on its nest heals, stays dry and a stay order keeps it at the nest",
                c => NestOn(c), 180f);

            PilotKit.Cfg("0 - Features", "Dragon nest", false);
            // The empty environment name clears the forced weather.
            if (EnvMan.instance != null) EnvMan.instance.SetForceEnvironment("");
            Tidy();
            PilotDev5.Day();
        }

        /// <summary>Gives the creature a moment, then tames everything right around it.</summary>
        private static IEnumerator Tamed(GameObject go)
        {
            yield return new WaitForSeconds(1f);
            // Taming covers a one-metre radius around the creature, so anything else standing that
            // close is tamed too.
            Tameable.TameAllInArea(go.transform.position, 1f);
            yield return new WaitForSeconds(0.8f);
        }

        /// <summary>Kills one creature from another, as a bite would.</summary>
        private static IEnumerator Kill(Character killer, Character victim)
        {
            HitData h = new HitData();
            // The damage is far beyond any wolf's health, so one hit kills it and the death is
            // credited to the killer.
            h.m_damage.m_damage = 99999f;
            h.m_point = victim.GetCenterPoint();
            h.SetAttacker(killer);
            victim.Damage(h);
            yield return new WaitForSeconds(1.5f);
        }

        /// <summary>
        /// A wolf in front of the player: tame it, then kill it from the
        /// killer through the same Damage path a bite takes.
        /// </summary>
        private static IEnumerator Victim(TestPilot.Check c, Character killer, int round)
        {
            // Each round puts its wolf a metre further along, so wolves from earlier rounds do not
            // stack in one place.
            GameObject prey = Add(PilotKit.Spawn("Wolf", PilotKit.Ahead(8f, 3f + round), 1));
            if (!c.Expect(prey != null, "no wolf to lose")) yield break;

            // Stop it attacking while it is tamed, so the only death is the
            // one under test.
            MonsterAI ai = prey.GetComponent<MonsterAI>();
            if (ai != null) ai.enabled = false;

            yield return Tamed(prey);

            Character wolf = prey.GetComponent<Character>();
            c.Expect(wolf.IsTamed(), "the wolf did not get tamed");

            yield return Kill(killer, wolf);
            // The wolf may already be destroyed, so a null reference also counts as dead.
            c.Put("wolf_dead_" + round, wolf == null || wolf.IsDead());
        }

        private static IEnumerator StarsOff(TestPilot.Check c)
        {
            PilotKit.Cfg("6 - World", "Wild creatures earn stars", false);

            GameObject go = Add(PilotKit.Spawn("Greyling", PilotKit.Ahead(6f, 0f), 1));
            if (!c.Expect(go != null, "no greyling")) yield break;
            yield return new WaitForSeconds(1f);

            Character greyling = go.GetComponent<Character>();
            // The greyling's AI is turned off so it kills nothing on its own; the only kills are
            // the ones made through Kill.
            greyling.GetBaseAI().enabled = false;

            yield return Victim(c, greyling, 0);

            c.Put("level", greyling.GetLevel());
            c.Expect(greyling.GetLevel() == 1, "the greyling earned a star with the setting off");
            Tidy();
        }

        private static IEnumerator StarsOn(TestPilot.Check c)
        {
            PilotKit.Cfg("6 - World", "Wild creatures earn stars", true);
            yield return null;
            c.Expect(WildStars.On, "the setting is on but Wild stars is not");

            GameObject go = Add(PilotKit.Spawn("Greyling", PilotKit.Ahead(6f, 0f), 1));
            if (!c.Expect(go != null, "no greyling")) yield break;
            yield return new WaitForSeconds(1f);

            Character greyling = go.GetComponent<Character>();
            greyling.GetBaseAI().enabled = false;
            // Max health is taken before any kill so the stars' health gain can be compared.
            float before = greyling.GetMaxHealth();

            List<int> levels = new List<int>();
            // Three rounds: the first two kills should each add a star and the third should leave
            // the level at 3, so the cap shows up.
            for (int round = 1; round <= 3; round++)
            {
                yield return Victim(c, greyling, round);
                levels.Add(greyling.GetLevel());
            }

            c.Put("levels", string.Join(",", levels));
            c.Put("health", F(before) + " to " + F(greyling.GetMaxHealth()));
            // The level is read back from the ZDO to show that it is stored on the creature and
            // not only in memory.
            ZDO z = go.GetComponent<ZNetView>().GetZDO();
            c.Put("saved_level", z.GetInt(ZDOVars.s_level, 0));

            // The first kill gives a star, the second a star, the third and
            // everything later stops at two.
            c.Expect(levels.Count == 3 && levels[0] == 2, "the first kill gave no star");
            c.Expect(levels.Count == 3 && levels[1] == 3, "the second kill gave no second star");
            c.Expect(levels.Count == 3 && levels[2] == 3, "a third kill went past two stars");
            c.Expect(greyling.GetMaxHealth() > before, "the stars added no health");
            c.Expect(z.GetInt(ZDOVars.s_level, 0) == 3, "the stars are not saved on the creature");
            Tidy();
        }

        // ---- dragon nest

        /// <summary>
        /// The nest prefab: under Furniture, a straw bed about 3.4 m wide in
        /// two rings of the game's own logs, with no light or particles.
        /// </summary>
        private static void Model(TestPilot.Check c)
        {
            GameObject prefab = PilotKit.Prefab("MP_DragonNest");
            if (!c.Expect(prefab != null, "no dragon nest prefab")) return;

            Piece p = prefab.GetComponent<Piece>();
            c.Expect(p != null && p.m_category == Piece.PieceCategory.Furniture,
                "the nest is not under Furniture");
            string needs = p != null
                ? string.Join(",", p.m_resources.Select(r => r.m_resItem.name + " " + r.m_amount))
                : "none";
            c.Put("needs", needs);

            Transform logs = prefab.transform.Find("NestRing");
            Transform bed = prefab.transform.Find("NestBed");
            c.Expect(logs != null, "no log ring");
            c.Expect(bed != null, "no straw bed");
            if (logs == null || bed == null) return;

            // Two LOD levels, the real log on top and the game's own low
            // log mesh when far away.
            LODGroup lod = logs.GetComponent<LODGroup>();
            LOD[] lods = lod != null ? lod.GetLODs() : new LOD[0];
            c.Put("near_logs", lods.Length > 0 ? lods[0].renderers.Length : 0);
            c.Put("far_logs", lods.Length > 1 ? lods[1].renderers.Length : 0);
            // The near look is expected to have sixteen log renderers, the two rings of logs.
            c.Expect(lods.Length == 2 && lods[0].renderers.Length == 16, "the near look does not have two rings of logs");
            c.Expect(lods.Length == 2 && lods[1].renderers.All(r => r != null && r.GetComponent<MeshFilter>()?.sharedMesh?.name == "VerticalLog_lod"), "the far look does not use the game's low log mesh");

            c.Expect(logs.GetComponentsInChildren<MeshFilter>().All(f => f.sharedMesh != null && f.sharedMesh.name.StartsWith("VerticalLog")),
                "the ring uses a mesh that is not the game's log");

            // Size of the bed's meshes, not its colliders.
            Bounds b = new Bounds(prefab.transform.position, Vector3.zero);
            foreach (Renderer r in bed.GetComponentsInChildren<Renderer>(true))
                if (r is MeshRenderer) b.Encapsulate(r.bounds);
            c.Put("bed_size", F(b.size.x) + " x " + F(b.size.z));
            // The bed has to measure between 3 and 4 m along its wider side, which brackets the
            // 3.4 m it is meant to be.
            c.Expect(Mathf.Max(b.size.x, b.size.z) > 3f && Mathf.Max(b.size.x, b.size.z) < 4f, "the straw bed is not about 3.4 m wide");
            int tris = 0;
            foreach (MeshFilter mf in prefab.GetComponentsInChildren<MeshFilter>(true))
                tris += mf.sharedMesh != null && mf.sharedMesh.isReadable ? mf.sharedMesh.triangles.Length / 3 : 0;
            c.Put("tris", tris);
            c.Expect(prefab.GetComponentsInChildren<Light>(true).Length == 0
                && prefab.GetComponentsInChildren<ParticleSystem>(true).Length == 0,
                "the nest carries a light or particles");
        }

        private static GameObject Whelp(Vector3 at)
        {
            GameObject go = Add(PilotPackDragons.Spawn(
                WildDragonBabies.PrefabOf(WildDragons.Kinds.FirstOrDefault(k => k.Key == "Forest") ?? WildDragons.Kinds[0]), at));
            if (go == null) return null;

            // Tame it, and keep a fresh feeding time so it does not go hungry
            // while the scenario runs.
            Tameable.TameAllInArea(go.transform.position, 1f);
            // The last feeding time is set to now so the whelp does not go hungry during the run.
            ZNetView view = go.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && ZNet.instance != null)
                view.GetZDO().Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks);
            return go;
        }

        // ---- where there is room to stage the test

        // How far from a village or its buildings the nest has to stand.
        internal const float VillageClear = 150f;

        internal static bool NearVillage(Vector3 at)
            => VillageLife.Near(at, VillageClear) != null || VillageLife.BuiltNear(at, VillageClear);

        /// <summary>
        /// Finds dry, level ground away from villages: the player's own spot if it
        /// will do, otherwise the first fit on rings every two hundred metres out to
        /// 1600 m. The steps are narrated so the result says where it was staged.
        /// </summary>
        private static IEnumerator OpenGround(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            if (p == null || WorldGenerator.instance == null) yield break;

            Vector3 start = p.transform.position;
            bool nearStart = NearVillage(start);
            c.Put("village_near_start", nearStart);

            // Standing somewhere already open does not need to move at all.
            if (!nearStart && PilotDev5.DryFlat(start, 1f))
            {
                c.Put("staged_at", start.ToString("F0") + " already open");
            }
            else
            {
                Vector3 pick = Vector3.zero;
                // Rings go out every 200 m up to 1600 m, which is eight rings of sixteen points
                // 22.5 degrees apart, and the first fit stops both loops.
                for (float reach = 200f; reach <= 1600f && pick == Vector3.zero; reach += 200f)
                {
                    for (int step = 0; step < 16 && pick == Vector3.zero; step++)
                    {
                        Vector3 at = start + Quaternion.Euler(0f, step * 22.5f, 0f) * Vector3.forward * reach;
                        if (PilotDev5.DryFlat(at, 1f) && !NearVillage(at))
                            pick = new Vector3(at.x, WorldGenerator.instance.GetHeight(at.x, at.z), at.z);
                    }
                }

                if (pick == Vector3.zero)
                {
                    c.Put("staged_at", "no open meadow away from villages within 1600 m, staying at " + start.ToString("F0"));
                }
                else
                {
                    yield return PilotDev5.TeleportNear(pick, c, 0f);
                    c.Put("staged_at", p.transform.position.ToString("F0"));
                }
            }

            // The area is cleared to 40 m after the move so nothing already there gets in the way
            // of the nest or the whelps.
            yield return PilotLegend.ClearArea(40f);
            PilotDev5.Day();
            c.Put("village_near_nest", NearVillage(p.transform.position));
        }

        /// <summary>Puts the whelp back on the nest if it has slid a metre or more off it.</summary>
        private static void OnNest(Character whelp, Vector3 centre)
        {
            if (whelp == null) return;
            Vector3 offset = whelp.transform.position - centre;
            // Only flat distance counts, so a whelp bouncing in height stays where it is; one
            // metre or more sideways brings it back.
            if (new Vector2(offset.x, offset.z).magnitude < 1f) return;

            whelp.transform.position = centre + Vector3.up * 0.3f;
            Rigidbody body = whelp.GetComponent<Rigidbody>();
            // Its velocity is zeroed so the whelp does not keep sliding after it is moved back.
            if (body != null) body.linearVelocity = Vector3.zero;
        }

        /// <summary>One line on where the whelp is, what it is doing and what it has healed.</summary>
        private static string Tick(Character whelp, Vector3 centre, float start)
        {
            if (whelp == null) return "gone";

            Vector3 at = whelp.transform.position;
            Vector3 offset = at - centre;
            float flat = new Vector2(offset.x, offset.z).magnitude;
            MonsterAI ai = whelp.GetComponent<MonsterAI>();
            Tameable tame = whelp.GetComponent<Tameable>();

            string doing = "nothing";
            if (ai != null)
            {
                Character target = ai.GetTargetCreature();
                GameObject follow = ai.GetFollowTarget();
                StaticTarget spot = ai.GetStaticTarget();
                if (target != null) doing = "attacking " + target.name;
                else if (follow != null) doing = "following " + follow.name;
                else if (spot != null) doing = "at " + spot.name;
            }

            return "flat " + F(flat) + " up " + F(offset.y)
                + " held " + DragonNest.Holds(at)
                + " alerted " + (ai != null && ai.IsAlerted())
                + " hungry " + (tame != null && tame.IsHungry())
                + " rests " + DragonNest.Rests(whelp)
                + " after " + doing
                + " gain " + F(whelp.GetHealth() - start);
        }

        /// <summary>
        /// With the nest switched off the hover says so, and a whelp set on it
        /// with its AI asleep heals nothing.
        /// </summary>
        private static IEnumerator NestOff(TestPilot.Check c)
        {
            yield return OpenGround(c);
            PilotKit.Cfg("0 - Features", "Baby dragons", true);
            PilotKit.Cfg("0 - Features", "Dragon nest", false);
            yield return null;
            c.Expect(!DragonNest.On, "the setting is off but the nest works");

            GameObject nest = Add(PilotKit.Spawn("MP_DragonNest", PilotKit.Ahead(7f, 0f), 1));
            yield return new WaitForSeconds(0.5f);
            DragonNestBed area = nest != null ? nest.GetComponent<DragonNestBed>() : null;
            if (!c.Expect(area != null, "no dragon nest")) yield break;

            c.Put("hover", PilotKit.Plain(area.GetHoverText()));
            c.Expect(PilotKit.Plain(area.GetHoverText()).Contains(PilotKit.Plain(Loc.T("dragonnest_off"))),
                "the hover does not say nests are off");

            GameObject go = Whelp(nest.transform.position + Vector3.up * 0.5f);
            if (!c.Expect(go != null, "no whelp")) yield break;
            yield return new WaitForSeconds(1.5f);

            Character whelp = go.GetComponent<Character>();
            MonsterAI ai = go.GetComponent<MonsterAI>();
            if (ai != null) ai.enabled = false;

            // Health is set to half so there is room to heal and any gain can be measured.
            whelp.SetHealth(whelp.GetMaxHealth() * 0.5f);
            float start = whelp.GetHealth();
            yield return new WaitForSeconds(6f);

            c.Put("healed", F(whelp.GetHealth() - start));
            // The whelp's AI is off, so any gain here would come from the nest even though it is
            // switched off.
            c.Expect(whelp.GetHealth() - start < 0.01f, "the whelp healed on a nest that is off");
            Tidy();
        }

        // ---- the shots

        /// <summary>
        /// Seconds the whelp is held while both halves are measured, by the clock
        /// rather than a count of ticks.
        /// </summary>
        private const float RestWindow = 10.5f;

        /// <summary>
        /// The scenario, on the open ground the steps above found. The rain only switches on after
        /// the whelps have been measured, so that number still means something; the second whelp
        /// is then set down beside the nest for the pictures.
        /// </summary>
        private static IEnumerator NestOn(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            yield return OpenGround(c);
            PilotKit.Cfg("0 - Features", "Baby dragons", true);
            PilotKit.Cfg("0 - Features", "Dragon nest", true);
            yield return null;
            c.Expect(DragonNest.On, "the setting is on but the nest is not");

            GameObject nest = Add(PilotKit.Spawn("MP_DragonNest", PilotKit.Ahead(7f, 0f), 1));
            yield return new WaitForSeconds(0.5f);
            DragonNestBed area = nest != null ? nest.GetComponent<DragonNestBed>() : null;
            if (!c.Expect(area != null, "no dragon nest")) yield break;

            Vector3 centre = nest.transform.position;
            GameObject go = Whelp(centre + Vector3.up * 0.5f);
            // The second whelp goes fourteen metres to the player's right, well outside the nest,
            // to compare healing with the one on it.
            GameObject far = Whelp(centre + p.transform.right * 14f + Vector3.up * 0.5f);
            if (!c.Expect(go != null && far != null, "no whelps")) yield break;
            yield return new WaitForSeconds(1.5f);

            Character whelp = go.GetComponent<Character>();
            Character away = far.GetComponent<Character>();
            foreach (GameObject g in new[] { go, far })
            {
                MonsterAI ai = g.GetComponent<MonsterAI>();
                if (ai != null) ai.enabled = false;   // so it does not walk off
            }
            // The whelp is dropped on the centre at 0.3 m up, the same height OnNest uses, so the
            // first hold check sees it on the bed.
            whelp.transform.position = centre + Vector3.up * 0.3f;

            c.Put("hover", PilotKit.Plain(area.GetHoverText()));

            c.Expect(area.Resting() >= 1, "the nest does not see the whelp on it");
            c.Expect(DragonNest.Holds(whelp.transform.position), "the whelp on the nest is not held by it");
            c.Expect(!DragonNest.Holds(away.transform.position), "a whelp 14 m away counts as on the nest");

            whelp.SetHealth(whelp.GetMaxHealth() * 0.5f);
            away.SetHealth(away.GetMaxHealth() * 0.5f);
            float start = whelp.GetHealth();
            float startAway = away.GetHealth();

            // Held on the nest for a clock's worth of time rather than a count
            // of game ticks: the measurement is the same whether the machine
            // renders ten frames in a second or two hundred.
            var ticksOn = new List<string>();
            var ticksOff = new List<string>();
            // Time.time is scaled game time, so the window follows the game clock: a
            // ten-and-a-half second window gives about five two-second steps.
            float end = Time.time + RestWindow;
            while (Time.time < end)
            {
                OnNest(whelp, centre);
                // The wait is clamped so the last step lands close to the window's end and no
                // single step runs past two seconds; at 0.3 s left it waits 0.3 s, and at 12 s
                // left it would still wait only 2 s.
                yield return new WaitForSeconds(Mathf.Clamp(end - Time.time, 0.05f, 2f));
                ticksOn.Add(Tick(whelp, centre, start));
                ticksOff.Add(Tick(away, centre, startAway));
            }
            c.Put("rest_ticks", string.Join("; ", ticksOn));
            c.Put("away_ticks", string.Join("; ", ticksOff));

            float gain = whelp.GetHealth() - start;
            float gainAway = away.GetHealth() - startAway;
            // The expected gain is the nest heal for a two-second step times five steps, roughly
            // what RestWindow covers; the check below asks for at least half of it, which leaves
            // room for frame timing.
            float expect = DragonNest.RestHeal(whelp, 2f) * 5f;
            c.Put("rest_gain", F(gain));
            c.Put("away_gain", F(gainAway));
            c.Put("expected", F(expect));
            c.Put("regen_time", F(whelp.m_regenAllHPTime));
            // A gain of zero fails even if the expected figure is zero, so a nest that heals
            // nothing never passes.
            c.Expect(gain > 0f && gain >= expect * 0.5f, "the whelp on the nest did not heal faster");
            // Both whelps have their AI off, so the whelp fourteen metres away should gain
            // nothing; any gain there would mean healing reached past the nest.
            c.Expect(gainAway < 0.01f, "the whelp away from the nest healed with its AI asleep");

            // Rain for the comfort check.
            if (EnvMan.instance != null) EnvMan.instance.SetForceEnvironment("Rain");
            OnNest(whelp, centre);
            yield return new WaitForSeconds(3f);

            int comfortOn = DragonRaise.Comfort(go);
            int comfortOff = DragonRaise.Comfort(far);
            c.Put("comfort_on", comfortOn);
            c.Put("comfort_off", comfortOff);
            c.Put("wet", EnvMan.IsWet());
            // The nest is dry enough: the whelp's rain comfort does not point
            // at misery.
            c.Expect(comfortOn != 2, "the whelp on its nest is still too wet");
            // Comfort value 2 is what the check above treats as too wet, and it is only asserted
            // for the far whelp when the forced rain actually reads as wet and not cold, since
            // cold weather would give a different reading.
            if (EnvMan.IsWet() && !EnvMan.IsCold())
                c.Expect(comfortOff == 2, "the whelp away from the nest is not wet in the rain");

            // Clear weather for the picture.
            if (EnvMan.instance != null) EnvMan.instance.SetForceEnvironment("");
            PilotDev5.Day();

            // Stay: put the second whelp by it and give it two commands, follow then stay.
            Vector3 move = p.transform.right;
            // The second whelp is set five metres from the centre along the player's right, the
            // same side it spawned on, so the stay order is given beside the nest rather than on
            // it.
            away.transform.position = centre + move * 5f + Vector3.up * 0.3f;
            MonsterAI aiAway = far.GetComponent<MonsterAI>();
            if (aiAway != null) aiAway.enabled = true;
            yield return new WaitForSeconds(0.5f);
            Tameable tameAway = far.GetComponent<Tameable>();
            // The first command is expected to make the whelp follow the player; the second one,
            // sent with the same arguments, toggles it to stay.
            tameAway.Command(p, false);
            yield return new WaitForSeconds(0.8f);
            c.Put("follows", aiAway != null && aiAway.GetFollowTarget() != null);
            tameAway.Command(p, false);
            yield return new WaitForSeconds(0.8f);

            ZDO z = far.GetComponent<ZNetView>().GetZDO();
            // The patrol point defaults to zero, so a missing point shows up as the distance from
            // the origin to the nest and fails the check.
            Vector3 patrol = z.GetVec3(ZDOVars.s_patrolPoint, Vector3.zero);
            c.Put("patrol_gap", F(Vector3.Distance(patrol, centre)));
            // A stay order saves the patrol flag and point in the ZDO; the point has to be within
            // 0.1 m of the nest centre for the whelp to count as kept there.
            c.Expect(z.GetBool(ZDOVars.s_patrol, false) && Vector3.Distance(patrol, centre) < 0.1f, "the stay order did not keep the whelp at the nest");

            // Set it down beside the nest for the pictures.
            if (aiAway != null) aiAway.enabled = false;
            // It is set down 1.2 m out, inside the nest's reach, so both whelps fit in the
            // pictures.
            away.transform.position = centre + move * 1.2f + Vector3.up * 0.3f;

            yield return Shot(c, "dragonnest", centre + Vector3.up * 0.4f,
                centre + (p.transform.position - centre).normalized * 6.5f + Vector3.up * 3.2f);
            yield return Shot(c, "dragonnest_top", centre,
                centre + Vector3.up * 7f + (p.transform.position - centre).normalized * 1.5f);

            Tidy();
        }
    }
}
