/*
 * Runs a suite of in-game checks, registered under S, on NPC faction behaviour. All saves three
 * world settings, then runs Setup, Progress and two Aftermath checks in that order, and finally
 * puts back the faction switches, the player's modes and the saved settings. Setup must run first,
 * because it fills the shared _arena position that Clear, Fight and Aftermath all work around.
 * Fight stages two sides, polls the living members each second and writes a result string into the
 * check's data under a key. Series and Aftermath then read that string back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content {
    /// <summary>
    /// Pilot suite for NPC factions: sets up an arena away from the start, checks which factions the world's progress
    /// lets come and how strong they may be, and checks that the survivors of a fight stand down and leave bystanders,
    /// tames and walls alone.
    /// </summary>
    internal static class PilotFactions1117 {
        /// <summary>
        /// Suite key: Register stores All under it, and every Run call names it as the suite.
        /// </summary>
        private const string S = "factions1117";
        /// <summary>
        /// Settings section that holds the three faction settings this suite reads, changes and
        /// restores.
        /// </summary>
        private const string World = "6 - World";

        /// <summary>
        /// Fights per Series, so win_rate_a can only be 0, 1/3, 2/3 or 1.
        /// </summary>
        private const int Rounds = 3;
        /// <summary>
        /// Upper bound, in whole seconds, on Fight's once-a-second polling loop.
        /// </summary>
        private const float FightSeconds = 100f;
        /// <summary>
        /// Aftermath samples every 0.5 s over this span, which gives 50 samples.
        /// </summary>
        private const float WatchSeconds = 25f;
        /// <summary>
        /// Used as the z offset of the fallback spot (700, 0, 300) from the start, which lies about
        /// 762 m out.
        /// </summary>
        private const float SafeZone = 300f;
        /// <summary>
        /// Distance from the start below which a spot counts as inside the safe zone and is moved
        /// further out.
        /// </summary>
        private const float FarFromStart = 450f;
        /// <summary>
        /// Arena centre set by Setup and shared by Clear, Fight and Aftermath; it stays at its
        /// default until Setup runs.
        /// </summary>
        private static Vector3 _arena;

        /// <summary>
        /// Staged pairings: sides are numbered factions, bodies are prefab names, and a Tier left
        /// unset stays 0.
        /// </summary>
        private static readonly Matchup[] Matchups = new Matchup[] {
            new Matchup { Label = "hearthguard_dverger_vs_ashen_skeleton", SideA = 1, BodyA = "Dverger", CountA = 3, SideB = 2, BodyB = "Skeleton", CountB = 7 },
            new Matchup { Label = "hearthguard_dverger_vs_ashen_draugr", SideA = 1, BodyA = "Dverger", CountA = 4, SideB = 2, BodyB = "Draugr", CountB = 9, Tier = 2 },
            new Matchup { Label = "ulfhednar_wolf_vs_jotnar_troll", SideA = 3, BodyA = "Wolf", CountA = 4, SideB = 5, BodyB = "Troll", CountB = 2, Tier = 1 },
            new Matchup { Label = "ulfhednar_wolf_vs_ashen_skeleton", SideA = 3, BodyA = "Wolf", CountA = 4, SideB = 2, BodyB = "Skeleton", CountB = 8, Tier = 1 },
        };

        internal static void Register() {
            // Indexer assignment, so registering again replaces the earlier entry instead of
            // throwing.
            TestPilot.Suites[S] = All;
        }

        private static IEnumerator All(TestPilot t) {
            // Read before Setup overwrites them; a null reading is restored below as 0 or false.
            object factionsWas = PilotKit.CfgGet(World, "NPC factions");
            object moreWas = PilotKit.CfgGet(World, "More factions");
            object minutesWas = PilotKit.CfgGet(World, "NPC faction event minutes");

            yield return t.Run(S, "set up an arena away from the start", Setup, 120f);

            yield return t.Run(S, "parties stay within what the world has beaten", Progress, 30f);

            // The same arena is used twice: first with stand-down off, then with it on, and only
            // the second run asserts.
            yield return t.Run(S, "before: survivors once the other side is dead", (c) => Aftermath(c, false), 200f);
            yield return t.Run(S, "after: survivors once the other side is dead", (c) => Aftermath(c, true), 200f);

            // Puts the faction switches back to the values Series and the end of Aftermath set,
            // whatever a failed check left behind.
            Factions.EvenFights = false;
            Factions.StandDown = true;
            Factions.ProgressGate = true;
            Player me = PilotKit.Me;
            if (me != null) {
                // Undoes the ghost and god modes Setup turned on; skipped when no local player is
                // found.
                me.SetGhostMode(false);
                me.SetGodMode(false);
            }
            // Restores the settings in reverse order of Setup, with the main faction switch turned
            // off last.
            PilotKit.Cfg(World, "NPC faction event minutes", minutesWas ?? (object)0);
            PilotKit.Cfg(World, "More factions", moreWas ?? (object)false);
            PilotKit.Cfg(World, "NPC factions", factionsWas ?? (object)false);
        }

        private static IEnumerator Setup(TestPilot.Check c) {
            PilotKit.Cfg(World, "NPC factions", true);
            PilotKit.Cfg(World, "More factions", true);
            PilotKit.Cfg(World, "NPC faction event minutes", 0);
            // Polls up to 5 s in 0.25 s steps (20 tries) until both flags read on, since changing
            // the settings may not apply at once.
            for (float w = 0f; w < 5f && (!Factions.On || !FactionBook.MoreOn); w += 0.25f) {
                yield return new WaitForSeconds(0.25f);
            }
            c.Expect(Factions.On && FactionBook.MoreOn, "factions did not switch on");

            Player me = PilotKit.Me;
            // God and ghost mode keep the player from being hurt by, or drawn into, the staged
            // fights.
            me.SetGodMode(true);
            if (!me.InGhostMode()) {
                me.SetGhostMode(true);
            }
            PilotDev5.Day();

            // Away from the start settlement: a party stepping into its safe zone goes home within 15 s.
            Vector3 at = me.transform.position;
            Vector3 start = Vector3.zero;
            bool haveStart = ZoneSystem.instance != null && ZoneSystem.instance.GetLocationIcon("StartTemple", out start);
            if (!haveStart) {
                start = Vector3.zero; // the world's centre stands in for it only if the temple will not say where it is
            }
            // Example: a player 100 m from the start is moved to start + (700, 0, 300), about 762
            // m out, well past 450.
            if (Utils.DistanceXZ(start, at) < FarFromStart) {
                at = start + new Vector3(700f, 0f, SafeZone);
            }
            Vector3 pad = PilotDev5.FlatLand(at, c);
            // FlatLand may shift the point, so the distance is checked again on its result.
            if (Utils.DistanceXZ(start, pad) < FarFromStart) {
                // FlatLand came back inside the safe zone. Look further out instead.
                c.Put("flat_land_in_safe_zone", pad.ToString("F0"));
                pad = AwayFromStart(start);
            }
            yield return PilotDev5.TeleportNear(pad, c, 0f);

            // A spot 22 m ahead, set down on the ground.
            _arena = me.transform.position + me.transform.forward * 22f;
            // Raised 0.5 m above the ground so spawned bodies are not set into the terrain.
            _arena.y = ServerFar.Ground(_arena) + 0.5f;
            c.Put("arena", _arena.ToString("F0"));
            c.Put("arena_from_start", Mathf.RoundToInt(Utils.DistanceXZ(start, _arena)).ToString() + " m" +
                (haveStart ? "" : ", no start temple found so measured from the world centre"));
            // 320 m is looser than FarFromStart but clears the 300 m SafeZone, so an arena just
            // outside the zone still passes.
            c.Expect(Utils.DistanceXZ(start, _arena) >= 320f, "the arena is inside the spawn safe zone, where faction fighters are sent home every 15 s");
            c.Put("bosses", Sieges.BossesBeaten());
            // Checked last, so the arena and boss data above are still recorded on a client that
            // is not the host.
            c.Expect(ZNet.instance != null && ZNet.instance.IsServer(), "this run is not the host, so it cannot stage fights");
        }

        /// <summary>
        /// Tries random spots 470-1600 m from the start for meadows well above the water line and keeps the flattest.
        /// This is the fallback when FlatLand comes back inside the safe zone.
        /// </summary>
        private static Vector3 AwayFromStart(Vector3 start) {
            // Without a generator the fixed fallback spot is returned unchecked.
            WorldGenerator gen = WorldGenerator.instance;
            // Falls back to a water level of 30 when no ZoneSystem exists.
            float sea = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            // Fallback when nothing qualifies.
            Vector3 best = start + new Vector3(700f, 0f, SafeZone);
            // Starts at the largest float so the first meadow that passes the height test is
            // always taken.
            float bestFlat = float.MaxValue;
            if (gen == null) {
                return best;
            }
            // Up to 2400 random tries, stopping early once a spread below 1 is found.
            for (int i = 0; i < 2400 && bestFlat >= 1f; i++) {
                // Random bearing and a distance of 470–1600 m, so every candidate lies beyond
                // FarFromStart.
                Vector3 p = start + (Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward) * UnityEngine.Random.Range(470f, 1600f);
                if (gen.GetBiome(p) != Heightmap.Biome.Meadows) {
                    continue;
                }
                float was, height;
                was = PilotDev5.Spread(p, out height);
                // Skips spots less than 3 m above the water, and any not strictly flatter than the
                // best so far.
                if (height < sea + 3f || was >= bestFlat) {
                    continue;
                }
                bestFlat = was;
                // The height comes from the generator, not from the height Spread reported.
                best = new Vector3(p.x, gen.GetHeight(p.x, p.z), p.z);
            }
            return best;
        }

        private static IEnumerator Progress(TestPilot.Check c) {
            // Records the raw answers first, so the data still shows them when an expectation
            // below fails.
            c.Put("wolves_with_0", Factions.ReachableWith(3, 0));
            c.Put("wolves_with_2", Factions.ReachableWith(3, 2));
            c.Put("sea_kings_with_0", Factions.ReachableWith(4, 0));
            c.Put("trolls_with_0", Factions.ReachableWith(5, 0));
            c.Put("ashen_with_0", Factions.ReachableWith(2, 0));
            // The cap, not the gate: what the host will let be fielded against a boss the world still has standing.
            c.Put("ashen_tier4_with_0", Factions.CappedWith(4, 1, 2, 0));
            c.Put("ashen_tier4_with_1", Factions.CappedWith(4, 1, 2, 1));
            c.Put("wolves_tier4_with_2", Factions.CappedWith(4, 3, 5, 2));
            c.Put("wolves_tier4_with_4", Factions.CappedWith(4, 3, 5, 4));
            c.Put("wolves_tier4_with_6", Factions.CappedWith(4, 3, 5, 6));
            // Side 3 must be closed with 0 bosses beaten but open with 2; sides 1 and 2 must be
            // open from the start.
            c.Expect(!Factions.ReachableWith(3, 0), "wolf clans can still come to a world with no boss down");
            c.Expect(Factions.ReachableWith(3, 2), "wolf clans never come once the swamp is open");
            c.Expect(Factions.ReachableWith(2, 0) && Factions.ReachableWith(1, 0), "the first two sides are held back on a new world");
            // The cap for side 1 against side 2 with 0 bosses must be 0, and for side 3 against
            // side 5 with 6 bosses it must be 4.
            c.Expect(Factions.CappedWith(4, 1, 2, 0) == 0, "draugr can still come to a world with no boss down");
            c.Expect(Factions.CappedWith(4, 3, 5, 6) == 4, "a late world lost its strong parties");
            // Makes this an iterator that finishes without waiting a frame.
            yield break;
        }

        /// <summary>The party members still alive on this client.</summary>
        private static List<Character> Living(List<ZDOID> ids) {
            List<Character> living = new List<Character>();
            // Returns an empty list when either manager is missing, which callers read as "nobody
            // left".
            if (ZDOMan.instance == null || ZNetScene.instance == null) {
                return living;
            }
            foreach (ZDOID id in ids) {
                ZDO zdo = ZDOMan.instance.GetZDO(id);
                // Skips ids whose ZDO is gone or invalid, or has no loaded instance on this
                // client.
                ZNetView view = zdo != null && zdo.IsValid() ? ZNetScene.instance.FindInstance(zdo) : null;
                Character who = view != null ? view.GetComponent<Character>() : null;
                // Dead bodies are left out, so a side whose members all died counts as empty.
                if (who != null && !who.IsDead()) {
                    living.Add(who);
                }
            }
            return living;
        }

        /// <summary>
        /// Pooled health fraction of a side: 50/100 and 100/100 give 150/200 = 0.75; an empty side
        /// gives 0.
        /// </summary>
        private static float Left(List<Character> side) {
            float now = 0f, max = 0f;
            foreach (Character who in side) {
                now += who.GetHealth();
                max += who.GetMaxHealth();
            }
            return max > 0f ? now / max : 0f;
        }

        private static void Clear(float radius) {
            Player me = PilotKit.Me;
            List<Character> all = new List<Character>();
            // Removes every non-player character within the radius, bystanders included, not just
            // staged fighters.
            Character.GetCharactersInRange(_arena, radius, all);
            foreach (Character who in all) {
                if (who != null && !who.IsPlayer() && who != me) {
                    PilotKit.Remove(who.gameObject);
                }
            }
        }

        /// <summary>One staged fight, judged on whoever is left with how much health at the end.</summary>
        private static IEnumerator Fight(TestPilot.Check c, Matchup m, string key, List<ZDOID> madeA, List<ZDOID> madeB) {
            // Ends any earlier staging and clears 90 m around the arena, then waits 2 s before
            // staging again.
            Factions.Unstage();
            Clear(90f);
            yield return new WaitForSeconds(2f);
            // The lists are reused across rounds; Stage adds ids to them as bodies are made.
            madeA.Clear();
            madeB.Clear();
            // A false return fails the check and ends this fight without writing a result key.
            if (!Factions.Stage(_arena, m.SideA, m.SideB, m.BodyA, m.BodyB, m.CountA, m.CountB, m.Tier, madeA, madeB)) {
                c.Fail("could not stage " + m.Label);
                yield break;
            }
            // The bodies are made over several ticks, so wait until both sides are on the ground or 15 s have passed.
            for (float w = 0f; w < 15f && (madeA.Count < m.CountA || madeB.Count < m.CountB); w += 0.25f) {
                yield return new WaitForSeconds(0.25f);
            }
            // One more second after both sides appear, before the first count.
            yield return new WaitForSeconds(1f);
            float waited = 0f;
            List<Character> left = Living(madeA);
            List<Character> right = Living(madeB);
            c.Put(key + "_fielded", left.Count.ToString() + " vs " + right.Count.ToString());
            // Polls once a second, for at most 100 s, until one side is empty.
            while (waited < FightSeconds && left.Count > 0 && right.Count > 0) {
                yield return new WaitForSeconds(1f);
                waited += 1f;
                left = Living(madeA);
                right = Living(madeB);
            }
            // "A" or "B" only when exactly one side has anyone living; two empty sides or two
            // living sides give "draw".
            string winner = left.Count > 0 && right.Count == 0 ? "A" : right.Count > 0 && left.Count == 0 ? "B" : "draw";
            // The result string begins with the winner, which Series and Aftermath read back by
            // key.
            c.Put(key, winner + " in " + Mathf.RoundToInt(waited).ToString() + "s, left " + left.Count.ToString() + " (" + PilotKit.F(Left(left)) + ") vs " + right.Count.ToString() + " (" + PilotKit.F(Left(right)) + ")");
        }

        private static IEnumerator Series(TestPilot.Check c, Matchup m, bool even) {
            // Switches are set per series, and All resets them afterwards.
            Factions.EvenFights = even;
            Factions.StandDown = true;
            Factions.ProgressGate = true;
            PilotDev5.Day();
            List<ZDOID> madeA = new List<ZDOID>();
            List<ZDOID> madeB = new List<ZDOID>();
            int winsA = 0, winsB = 0;
            float leftA = 0f, leftB = 0f;
            for (int round = 0; round < Rounds; round++) {
                // Keys are round1 to round3, each written by Fight.
                string key = "round" + (round + 1).ToString();
                yield return Fight(c, m, key, madeA, madeB);
                string result;
                // A missing key, left when staging failed, reads as empty and counts as neither a
                // win nor a loss.
                string outcome = c.Data.TryGetValue(key, out result) ? result : "";
                if (outcome.StartsWith("A")) {
                    winsA++;
                    // Health is read again after the fight. Example: wins with 0.5 and 0.7 left
                    // give a mean of 0.6 and a win rate of 2/3.
                    leftA += Left(Living(madeA));
                } else if (outcome.StartsWith("B")) {
                    winsB++;
                    leftB += Left(Living(madeB));
                }
            }
            Factions.Unstage();
            Clear(90f);
            c.Put("matchup", m.CountA.ToString() + " " + m.BodyA + " vs " + m.CountB.ToString() + " " + m.BodyB + " tier " + m.Tier.ToString());
            c.Put("evened", even);
            c.Put("wins_a", winsA);
            c.Put("wins_b", winsB);
            c.Put("win_rate_a", PilotKit.F(winsA / (float)Rounds));
            c.Put("mean_left_a_when_won", PilotKit.F(winsA > 0 ? leftA / winsA : 0f));
            c.Put("mean_left_b_when_won", PilotKit.F(winsB > 0 ? leftB / winsB : 0f));
            // Only evened series must finish at least one round; uneven ones may end in draws.
            if (even) {
                c.Expect(winsA + winsB > 0, "no round of " + m.Label + " came to an end");
            }
        }

        /// <summary>
        /// How whole a body is: a character by health, anything else by its wear. -1 when there is nothing to read,
        /// which the caller turns into a failure rather than passing it off as undamaged.
        /// </summary>
        private static float Health(GameObject go) {
            // -1 marks nothing to read, which is told apart from a reading of 0.
            if (go == null) {
                return -1f;
            }
            Character who = go.GetComponent<Character>();
            if (who != null) {
                // A dead character reads 0, so a kill still counts as a drop from its starting
                // health.
                return who.IsDead() ? 0f : who.GetHealth();
            }
            WearNTear wear = go.GetComponent<WearNTear>();
            return wear != null ? wear.GetHealthPercentage() : -1f;
        }

        /// <summary>A creature staged on the ground, taken off its AI so it stays where the check can see it.</summary>
        private static GameObject Bystander(string prefab, Vector3 at, bool tame) {
            // Placed 0.3 m above the ground at the given x and z.
            at.y = ServerFar.Ground(at) + 0.3f;
            GameObject go = PilotKit.Spawn(prefab, at, 1);
            if (go == null) {
                return null;
            }
            if (tame) {
                Tameable t = go.GetComponent<Tameable>();
                if (t != null) {
                    // Calls the component's Tame method by name through Harmony's Traverse, so the
                    // boar starts out tamed.
                    Traverse.Create(t).Method("Tame").GetValue();
                }
            }
            // Both AI kinds are turned off so the boar neither wanders off nor flees the wolves.
            MonsterAI ai = go.GetComponent<MonsterAI>();
            if (ai != null) {
                ai.enabled = false;
            }
            AnimalAI animal = go.GetComponent<AnimalAI>();
            if (animal != null) {
                animal.enabled = false;
            }
            return go;
        }

        /// <summary>
        /// What the survivors of a fight do once the other side is dead: whether they leave a wild boar, a tame boar
        /// and a player's wall alone, and whether the tame still counts a calm survivor as an enemy.
        /// </summary>
        private static IEnumerator Aftermath(TestPilot.Check c, bool standDown) {
            // Even fights are off so the three wolves keep their numbers.
            Factions.EvenFights = false;
            Factions.StandDown = standDown;
            PilotDev5.Day();

            List<ZDOID> madeA = new List<ZDOID>();
            List<ZDOID> madeB = new List<ZDOID>();
            // Three wolves on side 3 against one skeleton on side 2.
            Matchup m = new Matchup { Label = "aftermath", SideA = 3, BodyA = "Wolf", CountA = 3, SideB = 2, BodyB = "Skeleton", CountB = 1 };

            // Fight, and once more if no wolf came through, so there is somebody to watch go quiet.
            yield return Fight(c, m, "fight", madeA, madeB);
            List<Character> left = Living(madeA);
            // A second fight overwrites the "fight" key, so the first result is kept under
            // first_fight.
            if (left.Count == 0) {
                string was;
                c.Put("first_fight", c.Data.TryGetValue("fight", out was) ? was : "");
                yield return Fight(c, m, "fight", madeA, madeB);
                left = Living(madeA);
            }
            c.Put("survivors", left.Count);
            if (left.Count == 0) {
                c.Fail("no wolf lived through the fight, so there was nobody to watch");
                yield break;
            }

            // Centre of the survivors: wolves at x = 0 and x = 10 give x = 5.
            Vector3 near = Vector3.zero;
            foreach (Character who in left) {
                near += who.transform.position;
            }
            near /= left.Count;

            // The boars are placed 6 m either side along x and the wall 6 m along z, each on the
            // ground below it.
            GameObject neutral = Bystander("Boar", near + new Vector3(6f, 0f, 0f), false);
            GameObject pet = Bystander("Boar", near + new Vector3(-6f, 0f, 0f), true);
            GameObject wall = PilotKit.Spawn("woodwall", new Vector3(near.x, ServerFar.Ground(near + new Vector3(0f, 0f, 6f)), near.z + 6f), 1);
            Player me = PilotKit.Me;
            if (wall != null && me != null) {
                // Sets the local player as the wall's creator, so it counts as a player's build.
                wall.GetComponent<Piece>()?.SetCreator(me.GetPlayerID(), UserInfo.GetLocalUser().UserId);
            }
            // Half a second to settle before the starting readings are taken.
            yield return new WaitForSeconds(0.5f);

            float neutralStart = Health(neutral);
            float petStart = Health(pet);
            float wallStart = Health(wall);
            c.Put("pet_tamed", pet != null && pet.GetComponent<Character>() != null && pet.GetComponent<Character>().IsTamed());

            float hurtNeutral = -1f, hurtPet = -1f, hurtWall = -1f;
            int calmSeen = 0;
            for (float w = 0f; w < WatchSeconds; w += 0.5f) {
                yield return new WaitForSeconds(0.5f);
                // Records the first sample at which health fell past the threshold; the wall uses
                // a finer 0.001 threshold on its wear reading.
                if (hurtNeutral < 0f && Health(neutral) < neutralStart - 0.01f) {
                    // w is read before it is stepped, so a drop at the first sample, taken 0.5 s
                    // in, is reported as 0.
                    hurtNeutral = w;
                }
                if (hurtPet < 0f && Health(pet) < petStart - 0.01f) {
                    hurtPet = w;
                }
                if (hurtWall < 0f && Health(wall) < wallStart - 0.001f) {
                    hurtWall = w;
                }
                int standingDown = 0;
                foreach (Character who in Living(madeA)) {
                    if (Factions.IsCalm(who)) {
                        standingDown++;
                    }
                }
                // Keeps the highest number of calm survivors seen in any one sample.
                calmSeen = Mathf.Max(calmSeen, standingDown);
            }
            c.Put("watched_seconds", WatchSeconds);
            c.Put("stood_down", calmSeen);
            c.Put("neutral_boar_hurt_at", hurtNeutral < 0f ? "never" : PilotKit.F(hurtNeutral));
            c.Put("tame_boar_hurt_at", hurtPet < 0f ? "never" : PilotKit.F(hurtPet));
            c.Put("wall_hurt_at", hurtWall < 0f ? "never" : PilotKit.F(hurtWall));
            c.Put("neutral_left", PilotKit.F(Health(neutral)));
            c.Put("tame_left", PilotKit.F(Health(pet)));
            c.Put("wall_left", PilotKit.F(Health(wall)));

            if (standDown) {
                c.Expect(calmSeen > 0, "the wolves never stood down");
                c.Expect(hurtNeutral < 0f, "a wolf still went for the wild boar");
                c.Expect(hurtPet < 0f, "a wolf still went for the tame boar");
                c.Expect(hurtWall < 0f, "a wolf still went for the wall");

                // The tame's own definition of an enemy, which is what decides whether it defends its owner.
                Character calm = null;
                foreach (Character who in Living(madeA)) {
                    if (Factions.IsCalm(who)) {
                        calm = who;
                        break;
                    }
                }
                Character owner = pet != null ? pet.GetComponent<Character>() : null;
                MonsterAI petAi = calm != null ? calm.GetComponent<MonsterAI>() : null;
                if (calm != null && owner != null && petAi != null && me != null) {
                    // Compares the tame boar's view of the calm wolf before and after giving the
                    // wolf the player as its target.
                    bool before = BaseAI.IsEnemy(owner, calm);
                    Traverse.Create(petAi).Field("m_targetCreature").SetValue(me);
                    bool after = BaseAI.IsEnemy(owner, calm);
                    // The target is set back to null, so the probe does not leave the wolf aimed
                    // at the player.
                    Traverse.Create(petAi).Field("m_targetCreature").SetValue(null);
                    c.Put("tame_sees_calm_wolf_as_enemy", before);
                    c.Put("tame_sees_wolf_after_player_as_enemy", after);
                    c.Expect(!before, "the tame still treats a calm wolf as an enemy");
                    c.Expect(after, "the tame would not defend the player from a wolf that went for them");
                } else {
                    c.Fail("no calm wolf or tame left to check the tame defence");
                }
            }

            // The bystanders and wall are removed by object, and the arena is cleared again.
            PilotKit.Remove(neutral);
            PilotKit.Remove(pet);
            PilotKit.Remove(wall);
            Factions.Unstage();
            Clear(90f);
            // Leaves stand-down on, as the next check and All expect.
            Factions.StandDown = true;
        }

        /// <summary>
        /// Plain holder for one pairing; Tier stays 0 unless set.
        /// </summary>
        private sealed class Matchup {
            public string Label;
            public int SideA;
            public string BodyA;
            public int CountA;
            public int SideB;
            public string BodyB;
            public int CountB;
            public int Tier;
        }
    }
}
