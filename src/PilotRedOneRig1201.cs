/*
 * Registers a test suite that stands the Red One boss beside a plain Charred_Melee warrior on a
 * cleared, flat meadow, measures how far his skinned body stretches while idle, walking, charging
 * and attacking, and saves comparison screenshots. Suite runs the steps in order: On fixes
 * lighting and switches the config on, Meadow finds and clears a spot, Summon raises both
 * characters, and Measure records rest lengths into the shared _rest. Each motion step then feeds
 * per-frame Sample calls into a fresh Stretch, and Report turns that Stretch into results and
 * expectations. The static fields carry state from step to step, so Sample reads nothing until
 * Measure has stored _rest. Summon runs only once Meadow has set _spot. At the end the suite puts
 * back god mode, time of day, weather and the remembered config values, and clears the area.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using static CysaRa.Content.BossOrigin;


namespace CysaRa.Content
{
    internal static class PilotRedOneRig1201
    {
        /// <summary>
        /// Suite key under which Register files this test, and the first argument of every t.Run.
        /// </summary>
        private const string S = "redonerig1201";
        /// <summary>
        /// Prefab name of the plain warrior used for comparison: checked in On, spawned in Summon
        /// and searched for by name if the spawn returns nothing.
        /// </summary>
        private const string Vanilla = "Charred_Melee";

        /// <summary>
        /// Config section and key pairs. On remembers each current value in Before and sets it to
        /// true, and Suite writes the remembered values back at the end.
        /// </summary>
        private static readonly string[,] Switches = new[,]
        {
            { "0 - Features", "Red One boss" },
            { "6 - World", "Red One stages" },
            { "6 - World", "Red One ravens" },
            { "6 - World", "Red One wolves" },
            { "6 - World", "Boss scaling" }
        };

        /// <summary>
        /// Keyed by section and key joined with '|', and split on '|' again when restoring, so the
        /// pair is recovered only if neither part contains '|'. Entries whose value is null are not
        /// written back.
        /// </summary>
        private static readonly Dictionary<string, object> Before = new Dictionary<string, object>();
        /// <summary>
        /// Names of the screenshots written so far, listed in the final step.
        /// </summary>
        private static readonly List<string> Saved = new List<string>();

        /// <summary>
        /// Found in Summon; most later steps run only when he was found.
        /// </summary>
        private static Character _boss;
        /// <summary>
        /// Found in Summon; every use checks for null, so the steps still run without him.
        /// </summary>
        private static Character _charred;
        /// <summary>
        /// The boss's RedOneLife component, read for Bound in Summon and for Hold in Report.
        /// </summary>
        private static RedOneLife _life;
        /// <summary>
        /// Ground point picked by Meadow; Vector3.zero stands for no spot, which stops Summon from
        /// running.
        /// </summary>
        private static Vector3 _spot;
        /// <summary>
        /// Count of PNGs written by LookAt; the last step expects at least six.
        /// </summary>
        private static int _shots;

        /// <summary>
        /// Filled once by Measure and read by every Sample. All per-bone arrays are indexed in the
        /// renderer's bone order.
        /// </summary>
        private sealed class Rest
        {
            // The rebound skin and the bones it sits on, with rest lengths read off its source mesh and bind poses.
            public SkinnedMeshRenderer Skin;
            public Transform Root;
            public Transform[] Bones;
            public int[] Parent;          // the bone each bone is measured against, or -1 where none is measured.
            public float[] Length;        // the bind pose length between a bone and that parent, where there is one.
            public int[] EdgeA, EdgeB;    // source mesh edges, and how long they are.
            public float[] EdgeLength;
            public int Hips = -1;         // the pelvis, whose own placement is the body moving rather than bending.
            public Transform VanillaHips; // the same thing on the Charred beside him, for the allowance.
            public Transform VanillaRoot;
            /// <summary>
            /// Reused by each BakeMesh call in Sample, so no new mesh is made per frame.
            /// </summary>
            public readonly Mesh Baked = new Mesh();
        }

        /// <summary>
        /// Results for one step, such as idle or one attack. A new one is made per step, and every
        /// figure keeps the largest value seen across that step's samples.
        /// </summary>
        private sealed class Stretch
        {
            public float Hips;            // the furthest the pelvis sits from where its parent ended up.
            public float VanillaHips = -1f; // what the same check reads on the plain Charred, once there is one.
            public float BoneWorst;       // the largest any bone is out from the length it was made at.
            public string BoneWorstName = "";
            /// <summary>
            /// Both edge figures are ratios against the median edge of the same frame, not against
            /// rest length. If the median edge is at 1.0 of rest and the longest at 1.3, EdgeWorst
            /// reads 1.3.
            /// </summary>
            public float EdgeWorst;
            public float EdgeP99;
            public int EdgesTorn;         // edges stretched more than twice as much as the median edge.
            public int Samples;
            /// <summary>
            /// Worst stretch per bone name; bones sharing a name share one entry. Report lists
            /// those over BoneStretchMost.
            /// </summary>
            public readonly Dictionary<string, float> PerBone = new Dictionary<string, float>();
        }

        private static Rest _rest;

        /// <summary>
        /// Adds Suite under key S, replacing any earlier entry with that key.
        /// </summary>
        internal static void Register()
        {
            TestPilot.Suites[S] = Suite;
        }

        /// <summary>
        /// The statics outlive a run, so they are reset first. Stale _boss or _rest would otherwise
        /// let later steps measure the previous run's objects.
        /// </summary>
        private static IEnumerator Suite(TestPilot t)
        {
            _shots = 0;
            _boss = null;
            _charred = null;
            _rest = null;
            Saved.Clear();

            yield return t.Run(S, "switches on, blur off, sun up", c => { On(c); });

            yield return t.Run(S, "open meadow", c => Meadow(c), 150f);
            // Meadow zeroes _spot before it starts, so a non-zero value means it got as far as
            // placing the spot.
            if (_spot != Vector3.zero)
            {
                yield return t.Run(S, "summon the Red One and a Charred warrior beside him", c => Summon(c), 90f);
            }

            if (_boss != null)
            {
                yield return t.Run(S, "rest lengths of his bones and skin", c => Measure(c));
                yield return t.Run(S, "idle", c => Idle(c), 60f);
                yield return t.Run(S, "walk", c => Move(c, "walk", false), 60f);
                yield return t.Run(S, "charge", c => Move(c, "charge", true), 60f);
                yield return t.Run(S, "each attack", c => Attacks(c), 240f);
            }

            // Runs even when the boss never appeared, so a failed setup still reports how few
            // shots came out.
            yield return t.Run(S, "shots taken", c =>
            {
                c.Put("saved", _shots);
                c.Put("files", String.Join(", ", Saved.ToArray()));
                c.Expect(_shots >= 6, "only " + _shots + " shots came out");
            });

            // Cleanup follows. God mode is switched off, the fixed time and forced weather are
            // released and the Charred is removed before the area is cleared.
            Player me = PilotKit.Me;
            if (me != null && me.InGodMode())
            {
                me.SetGodMode(false);
            }

            if (EnvMan.instance != null)
            {
                EnvMan.instance.m_debugTimeOfDay = false;
                EnvMan.instance.SetForceEnvironment("");
            }

            if (_charred != null)
            {
                PilotKit.Remove(_charred.gameObject);
            }

            yield return PilotLegend.ClearArea(80f);

            // Each key is split back into its section and key to write the remembered value.
            foreach (KeyValuePair<string, object> was in Before)
            {
                string[] parts = was.Key.Split('|');
                if (was.Value != null)
                {
                    PilotKit.Cfg(parts[0], parts[1], was.Value);
                }
            }
            // Cleared so that a later run begins without a spot.
            _spot = Vector3.zero;
        }

        /// <summary>
        /// Fixes the day at 0.44 of its length under clear weather so that every screenshot is lit
        /// alike.
        /// </summary>
        private static void On(TestPilot.Check c)
        {
            if (EnvMan.instance != null)
            {
                EnvMan.instance.m_debugTimeOfDay = true;
                EnvMan.instance.m_debugTime = 0.44f;
                EnvMan.instance.SetForceEnvironment("Clear");
            }

            // Blur and the depth of field both change with where the camera happens to sit, so neither may
            // be on while the two models are compared.
            if (CameraEffects.instance != null)
            {
                // Traverse looks up the camera's SetMotionBlur and SetDof methods by name and with
                // a bool parameter, and GetValue calls them with false.
                Traverse.Create(CameraEffects.instance).Method("SetMotionBlur", new Type[] { typeof(bool) }).GetValue(new object[] { false });
                Traverse.Create(CameraEffects.instance).Method("SetDof", new Type[] { typeof(bool) }).GetValue(new object[] { false });
                c.Put("blur_off", true);
            }

            // Emptied first so that only this run's values are restored.
            Before.Clear();
            for (int i = 0; i < Switches.GetLength(0); i++)
            {
                Before[Switches[i, 0] + "|" + Switches[i, 1]] = PilotKit.CfgGet(Switches[i, 0], Switches[i, 1]);
                // Whatever Cfg returns after setting the switch to true is recorded under the
                // switch's key.
                c.Put(Switches[i, 1], PilotKit.Cfg(Switches[i, 0], Switches[i, 1], true));
            }

            c.Put("prefab", PilotKit.Prefab("MP_RedOne") != null);
            c.Put("vanilla_prefab", PilotKit.Prefab(Vanilla) != null);
            c.Expect(PilotKit.Prefab("MP_RedOne") != null, "MP_RedOne is not in ZNetScene");
            c.Expect(PilotKit.Prefab(Vanilla) != null, "Charred_Melee is not in ZNetScene");
        }

        // Where the sun is coming from, for lining things up to face it.
        private static Vector3 Sunward()
        {
            // A directional light's forward points away from the sun, so it is negated. The result
            // is flattened onto the ground, and a light pointing straight down leaves almost
            // nothing, so that case falls back to world forward.
            Light light = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
            Vector3 toSun = light != null ? -light.transform.forward : Vector3.forward;
            toSun.y = 0f;
            return toSun.sqrMagnitude < 0.001f ? Vector3.forward : toSun.normalized;
        }

        /// <summary>
        /// Picks the flattest meadow point near the start, teleports the player there in god mode,
        /// and clears trees, rocks and other characters around it. It then sets _spot on the ground
        /// and places the player 18 m toward the sun.
        /// </summary>
        private static IEnumerator Meadow(TestPilot.Check c)
        {
            _spot = Vector3.zero;
            Player me = PilotKit.Me;
            WorldGenerator wg = WorldGenerator.instance;
            float sea = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;

            Vector3 origin = Vector3.zero;
            ZoneSystem.LocationInstance temple;
            // The rings are centred on the StartTemple location, or on the world origin if none is
            // found.
            if (ZoneSystem.instance.FindClosestLocation("StartTemple", Vector3.zero, out temple))
            {
                origin = temple.m_position;
            }

            // The flattest meadow on rings around the start temple.
            Vector3 found = Vector3.zero;
            float rough = float.MaxValue;
            // The rings lie at 60, 105 and 150 m, with 24 points each 15 degrees apart. rough
            // stays at MaxValue only while no point qualifies, so the search stops after the first
            // ring that has any candidate.
            for (int step = 0; step < 3 && rough == float.MaxValue; step++)
            {
                float dist = 60f + step * 45f;
                for (int i = 0; i < 24; i++)
                {
                    float ang = i * Mathf.PI / 12f;
                    float x = origin.x + Mathf.Cos(ang) * dist;
                    float z = origin.z + Mathf.Sin(ang) * dist;
                    // A candidate must be in the Meadows biome and at least 1.5 above the water
                    // level.
                    if (wg.GetBiome(x, z, 0.02f, false) != Heightmap.Biome.Meadows || wg.GetHeight(x, z) < sea + 1.5f)
                    {
                        continue;
                    }

                    float y = wg.GetHeight(x, z);
                    // Roughness is the sum of the absolute height differences to eight points 10 m
                    // away at 45 degree steps; perfectly level ground scores 0 and the lowest
                    // score wins.
                    float bumps = 0f;
                    for (int h = 0; h < 8; h++)
                    {
                        float a = h * Mathf.PI / 4f;
                        bumps += Mathf.Abs(wg.GetHeight(x + Mathf.Cos(a) * 10f, z + Mathf.Sin(a) * 10f) - y);
                    }

                    if (bumps < rough)
                    {
                        rough = bumps;
                        found = new Vector3(x, y, z);
                    }
                }
            }

            // With no qualifying point on any ring, the fallback is 60 m along +x from the origin,
            // at terrain height.
            if (rough == float.MaxValue)
            {
                found = new Vector3(origin.x + 60f, wg.GetHeight(origin.x + 60f, origin.z), origin.z);
            }

            c.Put("roughness", rough.ToString("0.0"));
            c.Put("meadow", found.ToString("F0"));

            // God mode keeps the player from being hurt by the boss during the run.
            if (!me.InGodMode())
            {
                me.SetGodMode(true);
            }

            me.TeleportTo(found + Vector3.up * 2f, Quaternion.identity, true);
            // Polls every half second, for up to 60 s, until the teleport is over and the zone
            // around the spot is loaded.
            for (float w = 0f; w < 60f && (me.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(found)); w += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
            }

            // Let the area settle before the trees and rocks around it are taken away.
            yield return new WaitForSeconds(6f);

            // Trees and destructibles within 45 m are removed, and destructibles that are also
            // characters are skipped here.
            int cleared = 0;
            foreach (TreeBase tree in PilotKit.Near<TreeBase>(found, 45f))
            {
                PilotKit.Remove(tree.gameObject);
                cleared++;
            }

            foreach (Destructible rock in PilotKit.Near<Destructible>(found, 45f))
            {
                if (rock.GetComponent<Character>() != null)
                {
                    continue;
                }
                PilotKit.Remove(rock.gameObject);
                cleared++;
            }

            // Iterates a copy, since removing characters may change the list being walked; every
            // non-player within 60 m is removed.
            foreach (Character stray in new List<Character>(Character.GetAllCharacters()))
            {
                if (stray != null && !(stray is Player) && Vector3.Distance(stray.transform.position, found) < 60f)
                {
                    PilotKit.Remove(stray.gameObject);
                }
            }

            c.Put("cleared", cleared);
            // The spot takes the loaded ground height rather than the generator's height, and the
            // player stands 18 m from it toward the sun.
            _spot = new Vector3(found.x, ZoneSystem.instance.GetGroundHeight(found), found.z);
            me.transform.position = _spot + Sunward() * 18f + Vector3.up * 0.5f;
            yield return new WaitForSeconds(2f);
            c.Put("time_of_day", EnvMan.instance != null ? EnvMan.instance.GetDayFraction().ToString("0.000") : "?");
        }

        // How far a bone may stretch from its rest length, and how much more than the median a skin edge
        // may stretch before it counts as torn.
        private const float BoneStretchMost = 0.10f;
        /// <summary>
        /// EdgeTearMost only counts EdgesTorn for the report. The hard limit on a single edge is
        /// the 4 times median checked in Report.
        /// </summary>
        private const float EdgeTearMost = 2f;

        // How much further his hips may travel from his root than those of the Charred beside him given
        // the same move: five per cent.
        private const float HipsBeyondVanilla = 0.05f;

        /// <summary>
        /// With still set, the AI is disabled and move, run, walk and velocity are zeroed. With
        /// still false, only the AI is switched back on. A null character is ignored.
        /// </summary>
        private static void Still(Character who, bool still)
        {
            if (who == null)
            {
                return;
            }

            // The MonsterAI would keep steering the body, so it is switched off, and the Rigidbody is stopped.
            MonsterAI ai = who.GetComponent<MonsterAI>();
            if (ai != null)
            {
                ai.enabled = !still;
            }

            if (still)
            {
                who.SetMoveDir(Vector3.zero);
                who.SetRun(false);
                who.SetWalk(false);
                Rigidbody body = who.GetComponent<Rigidbody>();
                if (body != null)
                {
                    body.velocity = Vector3.zero;
                }
            }
        }

        /// <summary>
        /// Sets both the transform rotation and the look direction; the 0 passed with the look
        /// direction is the same for both characters.
        /// </summary>
        private static void FaceSun(Character who)
        {
            if (who == null)
            {
                return;
            }

            who.transform.rotation = Quaternion.LookRotation(Sunward());
            who.SetLookDir(Sunward(), 0f);
        }

        // Beside him across the sun, where the vanilla Charred goes so both are read from the same angle
        // and one never shields the other.
        private static Vector3 Beside()
        {
            Vector3 toSun = Sunward();
            Vector3 across = Vector3.Cross(Vector3.up, toSun).normalized;
            Vector3 beside = _spot - across * 3.6f;
            beside.y = ZoneSystem.instance.GetGroundHeight(beside) + 0.2f;
            return beside;
        }

        /// <summary>
        /// Raises the boss at the spot facing the sun, waits for him to appear, stills him, then
        /// spawns the Charred beside him and stills that one too.
        /// </summary>
        private static IEnumerator Summon(TestPilot.Check c)
        {
            Player me = PilotKit.Me;
            PilotKit.Heal(me);

            Vector3 sun = Sunward();
            Vector3 root = _spot;
            // Lifted 0.2 above the ground at the spot.
            root.y = ZoneSystem.instance.GetGroundHeight(root) + 0.2f;

            // Through the boss origin's own path rather than spawning the prefab directly.
            Raise(PilotKit.Prefab("MP_RedOne"), root, Quaternion.LookRotation(sun));

            // Polls every half second, for up to 25 s, for the boss by name within 60 m of the
            // spot.
            float waited = 0f;
            while (waited < 25f && _boss == null)
            {
                yield return new WaitForSeconds(0.5f);
                _boss = PilotLegend.FindNear("MP_RedOne", _spot, 60f);
                waited += 0.5f;
            }

            if (!c.Expect(_boss != null, "the Red One never appeared"))
            {
                yield break;
            }

            // Ownership is claimed when another peer holds it. The later direct changes to his
            // movement and transform are made from this client.
            ZNetView view = _boss.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && !view.IsOwner())
            {
                view.ClaimOwnership();
            }

            // Waits three seconds after he appears before stilling him.
            yield return new WaitForSeconds(3f);
            Still(_boss, true);
            FaceSun(_boss);

            _life = _boss.GetComponent<RedOneLife>();
            c.Put("bound", _life != null && _life.Bound);
            c.Put("scale", _boss.transform.localScale.x.ToString("0.00"));
            c.Expect(_life != null && _life.Bound, "his body did not take the Charred's bones");

            // The spawned object's Character is used if Spawn returned one; otherwise the Charred
            // is searched for by name within 30 m.
            GameObject made = PilotKit.Spawn(Vanilla, Beside(), 1);
            waited = 0f;
            while (waited < 10f && _charred == null)
            {
                yield return new WaitForSeconds(0.5f);
                _charred = made != null ? made.GetComponent<Character>() : PilotLegend.FindNear(Vanilla, _spot, 30f);
                waited += 0.5f;
            }

            c.Put("vanilla_beside", _charred != null);
            c.Expect(_charred != null, "no Charred warrior stood beside him");
            if (_charred != null)
            {
                ZNetView view2 = _charred.GetComponent<ZNetView>();
                if (view2 != null && view2.IsValid() && !view2.IsOwner())
                {
                    view2.ClaimOwnership();
                }
                Still(_charred, true);
                FaceSun(_charred);
                c.Put("vanilla_gap", Vector3.Distance(_charred.transform.position, _boss.transform.position).ToString("0.0"));
            }

            // The player goes back 18 m sunward. The boss is stilled and turned again after the
            // wait, since he may have turned while the Charred arrived.
            me.transform.position = _spot + sun * 18f + Vector3.up * 0.5f;
            yield return new WaitForSeconds(1.5f);
            Still(_boss, true);
            FaceSun(_boss);
        }

        /// <summary>
        /// Returns the first renderer, inactive ones included, whose object name starts with
        /// MosskinOn_ and ends with _LOD0, or null when the boss or such a renderer is missing.
        /// </summary>
        private static SkinnedMeshRenderer Body()
        {
            if (_boss == null)
            {
                return null;
            }
            foreach (SkinnedMeshRenderer rend in _boss.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (rend.gameObject.name.EndsWith("_LOD0", StringComparison.Ordinal) && rend.gameObject.name.StartsWith("MosskinOn_", StringComparison.Ordinal))
                {
                    return rend;
                }
            }
            return null;
        }

        /// <summary>
        /// Records rest lengths for the bones and the skin edges of the LOD0 body, then stores them
        /// in _rest for Sample. An early return leaves _rest null, and every later Sample then does
        /// nothing.
        /// </summary>
        private static void Measure(TestPilot.Check c)
        {
            SkinnedMeshRenderer rend = Body();
            if (!c.Expect(rend != null && rend.sharedMesh != null, "no rebound LOD0 body to measure"))
            {
                return;
            }

            Mesh mesh = rend.sharedMesh;
            Transform[] bones = rend.bones;
            Matrix4x4[] binds = mesh.bindposes;

            Rest r = new Rest
            {
                Skin = rend,
                Root = _boss.transform,
                Bones = bones,
                Parent = new int[bones.Length],
                Length = new float[bones.Length]
            };

            // Maps each bone transform to its slot, so that a bone's parent can be found in the
            // same array.
            Dictionary<Transform, int> index = new Dictionary<Transform, int>();
            for (int i = 0; i < bones.Length; i++)
            {
                if (bones[i] != null)
                {
                    index[bones[i]] = i;
                }
            }

            // Only bones the body's skin weights to are measured, so a length is only taken across joints
            // where both ends bend the skin.
            bool[] bent = Bending(bones.Length);

            int counted = 0;
            for (int i = 0; i < bones.Length; i++)
            {
                r.Parent[i] = -1;
                // Parent starts at -1, and bones with no bind pose are left that way and never
                // measured.
                if (bones[i] == null || i >= binds.Length)
                {
                    continue;
                }

                Transform parent = bones[i].parent;
                // A parent that is not itself one of the renderer's bones gives nothing to measure
                // against.
                if (parent == null || !index.TryGetValue(parent, out int p) || p >= binds.Length)
                {
                    continue;
                }

                // The inverse of a bind pose maps bone space into mesh space, so its fourth column
                // is the bone's rest position in the mesh. The distance between child and parent
                // positions is the rest length.
                Vector3 childAt = binds[i].inverse.GetColumn(3);
                Vector3 daddyAt = binds[p].inverse.GetColumn(3);
                float apart = Vector3.Distance(childAt, daddyAt);

                // The hips keep Parent at -1 so the per-bone loop in Sample skips them. Their
                // length is kept separately as the divisor for the hips check.
                if (bones[i].name == "Hips")
                {
                    r.Hips = i;
                    r.Length[i] = apart;
                    continue;
                }

                if (!bent[i] || !bent[p])
                {
                    continue;
                }
                r.Parent[i] = p;
                r.Length[i] = apart;
                // A joint this short is too small to measure a stretch across.
                if (r.Length[i] > 0.02f)
                {
                    counted++;
                }
            }

            // The pelvis is compared against the one on the plain Charred given the same move, so there is
            // something to compare against.
            if (_charred != null)
            {
                // VanillaRoot is whatever the Charred's Hips is parented to; both stay null
                // without a Charred.
                r.VanillaHips = Named(_charred.transform, "Hips");
                r.VanillaRoot = r.VanillaHips != null ? r.VanillaHips.parent : null;
            }

            Vector3[] verts = mesh.vertices;
            int[] tris = mesh.triangles;
            List<int> ea = new List<int>();
            List<int> eb = new List<int>();
            List<float> len = new List<float>();
            HashSet<long> seen = new HashSet<long>();
            // Edges come from the triangle list, three per triangle, and each unordered vertex
            // pair is kept once.
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                for (int k = 0; k < 3; k++)
                {
                    int a = tris[t + k];
                    int b = tris[t + (k + 1) % 3];
                    // The smaller index goes in the high 32 bits and the larger in the low ones,
                    // so (9, 5) and (5, 9) both give (5 << 32) | 9 and the shared edge is counted
                    // once.
                    long key = ((long)Mathf.Min(a, b) << 32) | (uint)Mathf.Max(a, b);
                    if (!seen.Add(key))
                    {
                        continue;
                    }

                    // Edges of next to no length say nothing about deformation.
                    float apart = Vector3.Distance(verts[a], verts[b]);
                    if (apart <= 0.004f)
                    {
                        continue;
                    }
                    ea.Add(a);
                    eb.Add(b);
                    len.Add(apart);
                }
            }
            r.EdgeA = ea.ToArray();
            r.EdgeB = eb.ToArray();
            r.EdgeLength = len.ToArray();

            // Stored only after everything is read, so Sample never sees a half-filled Rest.
            _rest = r;
            c.Put("bones", bones.Length);
            c.Put("bones_with_rest_length", counted);
            c.Put("hips_rest_above_root", r.Hips >= 0 ? r.Length[r.Hips].ToString("0.000") : "?");
            c.Put("vanilla_hips_found", r.VanillaHips != null && r.VanillaRoot != null);
            c.Put("edges_sampled", r.EdgeA.Length);
            c.Put("mesh_readable", mesh.isReadable);
            // Expects at least 20 measurable bones and more than 500 usable edges; the results are
            // stored either way.
            c.Expect(counted >= 20, "only " + counted + " bones have a rest length to compare against");
            c.Expect(r.EdgeA.Length > 500, "only " + r.EdgeA.Length + " skin edges to watch");
        }

        /// <summary>
        /// Returns the first transform with that exact name, inactive ones included, or null.
        /// </summary>
        private static Transform Named(Transform root, string name)
        {
            foreach (Transform link in root.GetComponentsInChildren<Transform>(true))
            {
                if (link.name == name)
                {
                    return link;
                }
            }
            return null;
        }

        // The body's own weights, read back rather than taken from a list, so it stays the body's account.
        private static bool[] Bending(int count)
        {
            // Only readable meshes whose object name starts with MosskinOn_ are read. A bone is
            // marked when any vertex gives it a weight above 0.01 in any of the four slots, and
            // indices at or beyond count are ignored.
            bool[] bent = new bool[count];
            foreach (SkinnedMeshRenderer skin in _boss.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (skin.sharedMesh == null || !skin.sharedMesh.isReadable || !skin.gameObject.name.StartsWith("MosskinOn_", StringComparison.Ordinal))
                {
                    continue;
                }
                foreach (BoneWeight weight in skin.sharedMesh.boneWeights)
                {
                    if (weight.weight0 > 0.01f && weight.boneIndex0 < count)
                    {
                        bent[weight.boneIndex0] = true;
                    }
                    if (weight.weight1 > 0.01f && weight.boneIndex1 < count)
                    {
                        bent[weight.boneIndex1] = true;
                    }
                    if (weight.weight2 > 0.01f && weight.boneIndex2 < count)
                    {
                        bent[weight.boneIndex2] = true;
                    }
                    if (weight.weight3 > 0.01f && weight.boneIndex3 < count)
                    {
                        bent[weight.boneIndex3] = true;
                    }
                }
            }
            return bent;
        }

        /// <summary>
        /// Takes one frame's reading and folds it into the running maxima. Samples counts calls
        /// that found _rest, even when the skin part returns early.
        /// </summary>
        private static void Sample(Stretch into)
        {
            Rest r = _rest;
            if (r == null || r.Skin == null)
            {
                return;
            }

            into.Samples++;

            // The rig: the pelvis against its parent, on him and on the Charred beside him.
            if (r.Hips >= 0 && r.Bones[r.Hips] != null && r.Bones[r.Hips].parent != null && r.Length[r.Hips] > 0.02f)
            {
                float hip = r.Length[r.Hips];
                // Hips travel is the distance from the hips to their parent in the root's space,
                // over the rest length, minus one. A rest length of 1.0 read as 1.08 gives 0.08,
                // and 0.92 also gives 0.08.
                into.Hips = Mathf.Max(into.Hips, Mathf.Abs(Vector3.Distance(r.Root.InverseTransformPoint(r.Bones[r.Hips].position), r.Root.InverseTransformPoint(r.Bones[r.Hips].parent.position)) / hip - 1f));
                if (r.VanillaHips != null && r.VanillaRoot != null && _charred != null)
                {
                    Transform v = _charred.transform;
                    // The Charred's pelvis is measured in his own root's space but divided by the
                    // boss's hips rest length. Since VanillaHips starts at -1, the first reading
                    // replaces it.
                    into.VanillaHips = Mathf.Max(into.VanillaHips, Mathf.Abs(Vector3.Distance(v.InverseTransformPoint(r.VanillaHips.position), v.InverseTransformPoint(r.VanillaRoot.position)) / hip - 1f));
                }
            }

            for (int i = 0; i < r.Bones.Length; i++)
            {
                int parent = r.Parent[i];
                if (parent < 0 || r.Length[i] <= 0.02f || r.Bones[i] == null || r.Bones[parent] == null)
                {
                    continue;
                }

                // Each bone against the parent recorded at rest, both taken in the root's space.
                Vector3 childAt = r.Root.InverseTransformPoint(r.Bones[i].position);
                Vector3 parentAt = r.Root.InverseTransformPoint(r.Bones[parent].position);
                // Shortening counts as much as lengthening: a joint at 0.9 of its rest length
                // reads 0.1.
                float stretch = Mathf.Abs(Vector3.Distance(childAt, parentAt) / r.Length[i] - 1f);

                string name = r.Bones[i].name;
                if (!into.PerBone.TryGetValue(name, out float seen) || stretch > seen)
                {
                    into.PerBone[name] = stretch;
                }
                if (stretch > into.BoneWorst)
                {
                    into.BoneWorst = stretch;
                    into.BoneWorstName = name;
                }
            }

            // The skin. BakeMesh reads the vertices out of the animated skeleton, so this is what is on
            // screen rather than what the mesh was made as.
            r.Skin.BakeMesh(r.Baked);
            Vector3[] verts = r.Baked.vertices;
            if (verts == null || verts.Length == 0)
            {
                return;
            }

            // Each edge's baked length over its rest length. Edges whose vertices fall outside the
            // baked mesh are skipped, and n counts only those kept.
            float[] ratios = new float[r.EdgeA.Length];
            int n = 0;
            for (int i = 0; i < r.EdgeA.Length; i++)
            {
                int a = r.EdgeA[i];
                int b = r.EdgeB[i];
                if (a >= verts.Length || b >= verts.Length)
                {
                    continue;
                }
                ratios[n++] = Vector3.Distance(verts[a], verts[b]) / r.EdgeLength[i];
            }
            if (n == 0)
            {
                return;
            }

            // Only the first n ratios are sorted, and the median is at n/2. Dividing by it cancels
            // a change that affects every edge alike, so a body scaled by 1.5 reads about 1 on
            // every edge.
            Array.Sort(ratios, 0, n);
            float reference = ratios[n / 2];
            if (reference <= 0.0001f)
            {
                return;
            }

            // The 99th percentile index is round(n * 0.99) clamped to n - 1, so with 1000 edges it
            // is 990.
            float p99 = ratios[Mathf.Min(n - 1, Mathf.RoundToInt(n * 0.99f))] / reference;
            float worst = ratios[n - 1] / reference;
            int torn = 0;
            // Counts down from the longest edge and stops at the first one not over twice the
            // median, which works because the ratios are sorted.
            for (int i = n - 1; i >= 0 && ratios[i] / reference > EdgeTearMost; i--)
            {
                torn++;
            }

            into.EdgeP99 = Mathf.Max(into.EdgeP99, p99);
            into.EdgeWorst = Mathf.Max(into.EdgeWorst, worst);
            into.EdgesTorn = Mathf.Max(into.EdgesTorn, torn);
        }

        /// <summary>
        /// Writes a step's readings under its tag, then checks three limits. The hips must stay
        /// within HipsBeyondVanilla of the Charred when both did the same move and he was read. No
        /// bone may pass BoneStretchMost, and no edge may pass 4 times the median. The p99 and torn
        /// counts are reported but not checked.
        /// </summary>
        private static void Report(TestPilot.Check c, string tag, Stretch s, bool vanillaSame)
        {
            c.Put(tag + "_samples", s.Samples);
            c.Put(tag + "_bone_stretch_worst", (s.BoneWorst * 100f).ToString("0.0") + "% " + s.BoneWorstName);
            int over = 0;
            List<string> named = new List<string>();
            foreach (KeyValuePair<string, float> bone in s.PerBone)
            {
                if (bone.Value > BoneStretchMost)
                {
                    over++;
                    named.Add(bone.Key + " " + (bone.Value * 100f).ToString("0") + "%");
                }
            }
            // Bones over the limit are listed with their percentages after the count.
            c.Put(tag + "_bones_over_10pct", over + (named.Count > 0 ? " (" + String.Join(", ", named.ToArray()) + ")" : ""));
            c.Put(tag + "_skin_edge_p99", s.EdgeP99.ToString("0.00"));
            c.Put(tag + "_skin_edge_worst", s.EdgeWorst.ToString("0.00"));
            c.Put(tag + "_skin_edges_torn", s.EdgesTorn + " of " + (_rest != null ? _rest.EdgeA.Length : 0));
            if (_life != null)
            {
                c.Put(tag + "_spear_hold", _life.Hold.ToString("0.00"));
            }

            c.Put(tag + "_hips_travel", (s.Hips * 100f).ToString("0.0") + "%");
            c.Put(tag + "_vanilla_hips_travel", s.VanillaHips >= 0f ? (s.VanillaHips * 100f).ToString("0.0") + "%" + (vanillaSame ? "" : " (not the same move)") : "none");

            // If the Charred reads 0.03, his hips may read up to 0.08 before this fails.
            if (vanillaSame && s.VanillaHips >= 0f)
            {
                // His pelvis should travel no further from his root than the plain Charred's does given
                // the same move.
                c.Expect(
                    s.Hips <= s.VanillaHips + HipsBeyondVanilla,
                    tag + ": his hips travel " + (s.Hips * 100f).ToString("0") + "% from his root against " + (s.VanillaHips * 100f).ToString("0") + "% on the Charred beside him");
            }

            c.Expect(
                s.BoneWorst <= BoneStretchMost,
                tag + ": " + s.BoneWorstName + " stretched " + (s.BoneWorst * 100f).ToString("0") + "% from its rest length");
            c.Expect(
                s.EdgeWorst <= 4f,
                tag + ": a skin edge stretched to " + s.EdgeWorst.ToString("0.0") + " times its rest length");
        }

        // ----------------------------------------------------------------------------------- idle ---

        private static IEnumerator Idle(TestPilot.Check c)
        {
            // Both stand still facing the sun for 45 frames of sampling before the shots.
            Still(_boss, true);
            Still(_charred, true);
            FaceSun(_boss);
            FaceSun(_charred);

            Stretch s = new Stretch();
            for (int i = 0; i < 45; i++)
            {
                Sample(s);
                yield return null;
            }
            Report(c, "idle", s, true);

            // Pair's arguments are the degrees turned from the sun direction, the camera distance
            // and its height.
            yield return Pair("idle_three", 40f, 11f, 1.6f, c);
            yield return Pair("idle_front", 12f, 11f, 1.6f, c);
            yield return Pair("idle_side", 85f, 10f, 1.6f, c);
            yield return Solo("idle_three_close", _boss, 40f, 7f, 1.2f, 2.3f, c);
            if (_charred != null)
            {
                yield return Solo("idle_three_vanilla", _charred, 40f, 6f, 0.8f, 1.6f, c);
            }
        }

        private static IEnumerator Move(TestPilot.Check c, string tag, bool run)
        {
            // Both are turned to face along the line across the sun and given the same move
            // direction, walking or running, so the camera on the sun side sees them side on.
            Vector3 sun = Sunward();
            Vector3 across = Vector3.Cross(Vector3.up, sun);
            Vector3 way = across.normalized;

            Vector3 from = _boss.transform.position;
            foreach (Character who in new[] { _boss, _charred })
            {
                if (who == null)
                {
                    continue;
                }
                Still(who, true);
                who.transform.rotation = Quaternion.LookRotation(way);
                who.SetLookDir(way, 0f);
                who.SetRun(run);
                who.SetWalk(!run);
                who.SetMoveDir(way);
            }

            Stretch s = new Stretch();
            float sinceShot = 0f;
            int taken = 0;
            // t gains one frame's delta per pass, so the frames spent inside Pair do not count
            // toward the 2.6 s. The move direction is set again every pass, since their AI is off.
            for (float t = 0f; t < 2.6f; t += Time.deltaTime)
            {
                if (_boss != null) _boss.SetMoveDir(way);
                if (_charred != null) _charred.SetMoveDir(way);
                Sample(s);

                sinceShot += Time.deltaTime;
                // At most two shots, each after more than 0.9 s since the last.
                if (sinceShot > 0.9f && taken < 2)
                {
                    sinceShot = 0f;
                    yield return Pair(tag + "_three_" + (++taken), 40f, 11f, 1.6f, c);
                }
                yield return null;
            }

            // Distance covered on the ground plane, ignoring height.
            c.Put(tag + "_moved", Utils.DistanceXZ(from, _boss.transform.position).ToString("0.0"));
            yield return Pair(tag + "_side", 85f, 10f, 1.6f, c);
            Report(c, tag, s, true);

            foreach (Character who in new[] { _boss, _charred })
            {
                Still(who, true);
            }
            yield return new WaitForSeconds(0.6f);
            if (_charred != null)
            {
                // Both are stilled and put back, the Charred beside the spot and the boss 0.1
                // above the ground at it, so the next step starts from the same place.
                _charred.transform.SetPositionAndRotation(Beside(), Quaternion.LookRotation(sun));
            }
            Vector3 back = _spot;
            back.y = ZoneSystem.instance.GetGroundHeight(back) + 0.1f;
            _boss.transform.SetPositionAndRotation(back, Quaternion.LookRotation(sun));
            yield return new WaitForSeconds(0.6f);
        }

        // ------------------------------------------------------------------------------- attacks ---

        private static string Clip(ItemDrop.ItemData item)
        {
            // The weapon's attack animation name, or an empty string when any link on the way is
            // null.
            return item?.m_shared?.m_attack?.m_attackAnimation ?? "";
        }

        /// <summary>
        /// Returns the first weapon in the inventory with the same animation name, or null when
        /// there is none or no inventory.
        /// </summary>
        private static ItemDrop.ItemData Matching(Humanoid who, string clip)
        {
            if (who == null || who.GetInventory() == null)
            {
                return null;
            }
            foreach (ItemDrop.ItemData item in who.GetInventory().GetAllItems())
            {
                if (item.IsWeapon() && Clip(item) == clip)
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Equips the item only when it is not already the current weapon, then returns whether
        /// StartAttack accepted the attack.
        /// </summary>
        private static bool Swing(Humanoid who, ItemDrop.ItemData item)
        {
            if (who == null || item == null)
            {
                return false;
            }
            if (who.GetCurrentWeapon() != item)
            {
                who.EquipItem(item, false);
            }
            return who.StartAttack(null, false);
        }

        // Every weapon in his own kit is played through once, with the Charred beside him doing the
        // same clip where he has it, and the stretch is taken across all of it rather than from one swing.
        private static IEnumerator Attacks(TestPilot.Check c)
        {
            // Every weapon with a non-empty clip is played once. The tag drops charred_ from the
            // clip, so a clip named charred_x gives attack_x.
            Humanoid man = _boss as Humanoid;
            if (!c.Expect(man != null && man.GetInventory() != null, "the Red One has no inventory to pick attacks from"))
            {
                yield break;
            }
            Humanoid other = _charred as Humanoid;

            List<ItemDrop.ItemData> weapons = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData item in man.GetInventory().GetAllItems())
            {
                if (item.IsWeapon() && Clip(item).Length > 0)
                {
                    weapons.Add(item);
                }
            }
            c.Put("attacks", weapons.Count);
            c.Expect(weapons.Count >= 4, "he carries only " + weapons.Count + " attacks");

            int done = 0;
            foreach (ItemDrop.ItemData item in weapons)
            {
                string clip = Clip(item);
                string tag = "attack_" + clip.Replace("charred_", "");

                Still(_boss, true);
                Still(_charred, true);
                FaceSun(_boss);
                FaceSun(_charred);
                yield return new WaitForSeconds(0.4f);

                ItemDrop.ItemData twin = Matching(other, clip);

                // A refused start is retried a few times rather than taken as the attack not existing.
                bool started = false;
                // Up to six tries, half a second apart.
                for (int tries = 0; tries < 6 && !started; tries++)
                {
                    started = Swing(man, item);
                    if (!started)
                    {
                        yield return new WaitForSeconds(0.5f);
                    }
                }
                // The Charred swings only if the boss started and the Charred holds a weapon with
                // the same clip. twinStarted then decides whether Report compares their hips.
                bool twinStarted = started && twin != null && Swing(other, twin);

                c.Put(tag + "_started", started);
                c.Put(tag + "_vanilla_same_clip", twin != null ? twinStarted.ToString() : "none");
                if (!started)
                {
                    c.Note(tag + ": he would not start it");
                    continue;
                }
                done++;

                Stretch s = new Stretch();
                float t = 0f;
                bool shotA = false;
                bool shotB = false;
                // Sampled until the attack ends, for at most 3.2 seconds.
                while (t < 3.2f && (t < 0.3f || _boss.InAttack()))
                {
                    Sample(s);
                    // The else keeps to one shot per pass: the first at 0.28 s, and the second
                    // with a close-up at 0.6 s.
                    if (!shotA && t >= 0.28f)
                    {
                        shotA = true;
                        yield return Pair(tag + "_three_a", 40f, 11f, 1.6f, c);
                    }
                    else if (!shotB && t >= 0.6f)
                    {
                        shotB = true;
                        yield return Pair(tag + "_three_b", 40f, 11f, 1.6f, c);
                        yield return Solo(tag + "_close", _boss, 30f, 7f, 1.2f, 2.3f, c);
                    }
                    t += Time.deltaTime;
                    yield return null;
                }

                c.Put(tag + "_lasted", t.ToString("0.00"));
                Report(c, tag, s, twinStarted);
                yield return new WaitForSeconds(1.2f);
            }
            c.Put("attacks_done", done);
            c.Expect(done >= 4, "only " + done + " attacks played");
        }

        // ------------------------------------------------------------------------------- shooting ---

        private static IEnumerator Pair(string name, float turn, float far, float up, TestPilot.Check c)
        {
            if (_boss == null)
            {
                yield break;
            }
            float size = _boss.transform.localScale.x;
            Vector3 focus = _boss.transform.position + Vector3.up * 1.7f * size;
            if (_charred != null)
            {
                focus = Vector3.Lerp(_boss.transform.position + Vector3.up * 1.7f * size, _charred.transform.position + Vector3.up * 1.4f, 0.4f);
            }
            yield return LookAt(name, focus, Sunward(), turn, far, up, c);
        }

        /// <summary>
        /// Aims at high times the character's scale above their feet, framing one of them alone.
        /// </summary>
        private static IEnumerator Solo(string name, Character who, float turn, float far, float up, float high, TestPilot.Check c)
        {
            if (who == null)
            {
                yield break;
            }
            float size = who.transform.localScale.x;
            yield return LookAt(name, who.transform.position + Vector3.up * high * size, Sunward(), turn, far, up, c);
        }

        /// <summary>
        /// Moves the camera, renders one 1920 by 1080 frame into a PNG and puts everything back.
        /// Nothing happens when BossFx.NoScreen() is true or there is no TestPilot instance.
        /// </summary>
        private static IEnumerator LookAt(string name, Vector3 focus, Vector3 facing, float turn, float far, float up, TestPilot.Check c)
        {
            if (BossFx.NoScreen() || TestPilot.Instance == null)
            {
                yield break;
            }

            Camera cam = GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : Camera.main;
            if (cam == null)
            {
                yield break;
            }

            // The game camera is disabled so it does not pull the camera back, and the HUD and
            // message HUD are hidden. The earlier states are kept to restore afterwards.
            bool was = GameCamera.instance != null && GameCamera.instance.enabled;
            if (GameCamera.instance != null)
            {
                GameCamera.instance.enabled = false;
            }
            bool hud = Hud.instance != null && Hud.instance.gameObject.activeSelf;
            Hud.instance?.gameObject.SetActive(false);
            bool said = MessageHud.instance != null && MessageHud.instance.gameObject.activeSelf;
            MessageHud.instance?.gameObject.SetActive(false);

            // The facing direction is turned by turn degrees about the vertical and pushed out far
            // metres, then raised by up. A turn of 0 places the camera on the sun side.
            Vector3 from = focus + Quaternion.Euler(0f, turn, 0f) * facing * far + Vector3.up * up;
            if (ZoneSystem.instance != null)
            {
                // The camera is kept at least 1.6 above the ground under it.
                from.y = Mathf.Max(from.y, ZoneSystem.instance.GetGroundHeight(from) + 1.6f);
            }
            // The pose is held for three frames before capture.
            for (int i = 0; i < 3; i++)
            {
                cam.transform.position = from;
                cam.transform.LookAt(focus);
                yield return null;
            }

            yield return new WaitForEndOfFrame();
            try
            {
                RenderTexture target = RenderTexture.GetTemporary(1920, 1080, 24);
                // The camera's own target is put back right after Render. RenderTexture.active is
                // set to the temporary texture, so ReadPixels copies from it.
                RenderTexture was2 = cam.targetTexture;
                cam.targetTexture = target;
                cam.Render();
                cam.targetTexture = was2;
                RenderTexture.active = target;

                Texture2D frame = new Texture2D(1920, 1080, TextureFormat.RGB24, false);
                frame.ReadPixels(new Rect(0f, 0f, 1920f, 1080f), 0, 0);
                frame.Apply();
                RenderTexture.active = null;
                RenderTexture.ReleaseTemporary(target);

                // Shots go two levels above OutDir, in a shots folder named after the suite and
                // the run's Tag.
                string dir = System.IO.Path.GetFullPath(System.IO.Path.Combine(TestPilot.Instance.OutDir, "..", "..", "shots", "redonerig1201-" + TestPilot.Instance.Tag));
                System.IO.Directory.CreateDirectory(dir);
                System.IO.File.WriteAllBytes(System.IO.Path.Combine(dir, name + ".png"), frame.EncodeToPNG());
                Saved.Add(name);
                _shots++;
                // Saved and _shots change only once the file is written.
                UnityEngine.Object.Destroy(frame);
            }
            catch (Exception e)
            {
                // A failed capture is only noted, and the camera and HUD are restored below in
                // either case.
                c.Note(name + " shot failed: " + e.Message);
            }

            Hud.instance?.gameObject.SetActive(hud);
            MessageHud.instance?.gameObject.SetActive(said);
            if (GameCamera.instance != null)
            {
                GameCamera.instance.enabled = was;
            }
        }
    }
}
