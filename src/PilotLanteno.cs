/*
 * Runs a live, ordered test suite for the Sparkleguard armour set and the Sassbreaker spear
 * against troll dummies spawned in front of the tester. Suite chains the checks through
 * TestPilot.Run, and two values pass from one check to the next: the list of worn pieces and the
 * spear item. Most checks follow the same pattern: spawn a foe, wait with Settle, trigger an
 * ability directly or through a real attack, then record values with Put and assert with Expect.
 * Each check removes its foe at the end, and Clean undoes the equipment at the finish.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Live suite for the supporter crossover: Lanteno’s Sparkleguard and
    /// Sassbreaker doing what they claim on a handmade test troll.
    /// </summary>
    internal static class PilotLanteno
    {
        /// <summary>
        /// Key that registers the suite and names every check. Name also expects it as the key of
        /// the name-in-lights state.
        /// </summary>
        private const string S = "lanteno";
        /// <summary>
        /// The four set pieces that Wear gives and equips. Wear expects all four to land, and it
        /// expects the set to count four worn pieces.
        /// </summary>
        private static readonly string[] Set =
        {
            "MP_Legend_MelbelioSparkleguardHelm",
            "MP_Legend_MelbelioSparkleguardChest",
            "MP_Legend_MelbelioSparkleguardLegs",
            "MP_Legend_MelbelioSparkleguardCape"
        };
        /// <summary>
        /// Stable hash of the status effect that Trail looks for on the troll after it stands in
        /// the glitter.
        /// </summary>
        private static readonly int TrailSlow = "MP_GlitterTrailSlow".GetStableHashCode();
        /// <summary>
        /// Stable hash of the status effect that Swoggle expects on the troll after Gift(p, 1).
        /// </summary>
        private static readonly int Dazzled = "MP_Hornswoggled".GetStableHashCode();

        /// <summary>
        /// Field accessor for the monster AI's current target. Look checks it for null before each
        /// use, so a missing accessor fails the check instead of throwing.
        /// </summary>
        private static readonly AccessTools.FieldRef<MonsterAI, Character> TargetOf =
            SafeAccess.FieldRef<MonsterAI, Character>("m_targetCreature");

        internal static void Register()
        {
            // Stores the suite under its key, so the test runner can start it by that name.
            TestPilot.Suites[S] = Suite;
        }

        /// <summary>
        /// The order matters. Wear must run first because the Sparkleguard checks assume the full
        /// set is worn and awake, and Hold must run before every check that takes the spear. Each
        /// check gets 60 as its last argument, except the stabs check, which gets 90.
        /// </summary>
        private static IEnumerator Suite(TestPilot t)
        {
            // Wear fills this list and Clean reads it again at the end to check tooltips.
            List<ItemDrop.ItemData> worn = new List<ItemDrop.ItemData>();
            yield return t.Run(S, "Sparkleguard spawn, equip and wake", c => Wear(c, worn), 60f);
            yield return t.Run(S, "Look At Me", Look, 60f);
            yield return t.Run(S, "Short and Stout", Stout, 60f);
            yield return t.Run(S, "Glitter Trail", Trail, 60f);
            yield return t.Run(S, "Unbothered", Pulse, 60f);
            yield return t.Run(S, "Ponies Of Doom", Ponies, 60f);
            yield return t.Run(S, "Laugh It Off and the stampede", Laugh, 60f);
            // Passing null makes Name search the worn armour for the name state instead of the
            // spear.
            yield return t.Run(S, "helm name in lights", c => Name(c, null), 60f);

            // The later lambdas read this captured variable when they run, not when they are
            // built, so they see the item that Hold stored. If Hold fails before calling keep, it
            // stays null for every spear check.
            ItemDrop.ItemData spear = null;
            yield return t.Run(S, "Sassbreaker spawn, equip and wake", c => Hold(c, it => spear = it), 60f);
            yield return t.Run(S, "real stabs on a standing troll", c => Stabs(c, spear), 90f);
            yield return t.Run(S, "Rainbow Bolt throw", c => Throw(c, spear), 60f);
            yield return t.Run(S, "Hornswoggle", Swoggle, 60f);
            yield return t.Run(S, "Stampede", Herd, 60f);
            yield return t.Run(S, "Big Shiny Finish", Finish, 60f);
            yield return t.Run(S, "No Encore", c => Encore(c, spear), 60f);
            yield return t.Run(S, "Glitter Storm", c => Storm(c, spear), 60f);
            yield return t.Run(S, "Fourth Wall Poke", c => Poke(c, spear), 60f);
            yield return t.Run(S, "Sassbreaker name in lights", c => Name(c, spear), 60f);
            yield return t.Run(S, "tooltips and clean up", c => Clean(c, worn, spear), 60f);
        }

        /// <summary>
        /// Spawns a troll dummy ahead of the tester at the given distance, 3 by default.
        /// </summary>
        private static Character Foe(float ahead = 3f)
        {
            return PilotLoot.Dummy("Troll", ahead);
        }

        /// <summary>
        /// Aims the tester toward the given character. Nothing happens when the character is null.
        /// </summary>
        private static void Face(Player p, Character who)
        {
            if (who != null)
            {
                PilotKit.Aim(JarlPowers.Flat(who.transform.position - p.transform.position, p.transform.forward));
            }
        }

        /// <summary>
        /// Waits five frames so a freshly spawned foe is in place. When PilotKit.Remote is set, it
        /// waits another 2 seconds.
        /// </summary>
        private static IEnumerator Settle()
        {
            yield return PilotKit.Frames(5);
            if (PilotKit.Remote)
            {
                yield return new WaitForSeconds(2f);
            }
        }

        /// <summary>
        /// Removes the character's object and ignores a null character. Every check that spawns a
        /// foe calls it on the way out.
        /// </summary>
        private static void Gone(Character who)
        {
            if (who != null)
            {
                PilotKit.Remove(who.gameObject);
            }
        }

        /// <summary>
        /// Returns 0 for a missing character. When the foe failed to spawn, both the before and
        /// after health read 0, so any "dealt &gt; 0" style check fails instead of throwing.
        /// </summary>
        private static float Life(Character who)
        {
            return who != null ? who.GetHealth() : 0f;
        }

        /// <summary>
        /// Starts from nothing equipped and an empty bag. It gives each piece whose prefab exists
        /// both through PilotKit and in ObjectDB, sets it fully grown and records its tooltip. Only
        /// after all pieces are given does it equip them, then it waits a second before checking
        /// the results.
        /// </summary>
        private static IEnumerator Wear(TestPilot.Check c, List<ItemDrop.ItemData> worn)
        {
            Player p = PilotKit.Me;
            p.UnequipAllItems();
            PilotKit.ClearBag();
            // Waits one frame so the unequip and bag clear take effect before new items are added.
            yield return null;
            foreach (string pieceName in Set)
            {
                if (!c.Expect(PilotKit.Prefab(pieceName) != null && ObjectDB.instance.GetItemPrefab(pieceName) != null, "no prefab " + pieceName))
                {
                    // A missing prefab is logged by Expect and the piece is skipped, so the count
                    // check below reports how many pieces are short.
                    continue;
                }
                ItemDrop.ItemData piece = PilotKit.Give(pieceName, 1, 1);
                if (!c.Expect(piece != null, "could not give " + pieceName))
                {
                    continue;
                }
                // Growth is set to 1, and the check further down treats that as waking level 5.
                LegendGrowth.Set(piece, 1f);
                c.Put(pieceName + "_tooltip", PilotKit.Plain(PilotKit.Tooltip(piece)));
                worn.Add(piece);
            }
            foreach (ItemDrop.ItemData piece in worn)
            {
                c.Expect(p.EquipItem(piece, true), "could not equip " + piece.m_dropPrefab?.name);
            }
            yield return new WaitForSeconds(1f);
            c.Put("pieces", worn.Count);
            // Records -1 when no piece could be given, because worn[0] would not exist.
            c.Put("level", worn.Count > 0 ? LegendWaking.Level(worn[0]) : -1);
            c.Expect(worn.Count == 4, "only " + worn.Count + " of 4 pieces");
            foreach (ItemDrop.ItemData piece in worn)
            {
                c.Expect(p.IsItemEquiped(piece), piece.m_dropPrefab?.name + " is not worn");
                c.Expect(LegendWaking.Level(piece) == 5, piece.m_dropPrefab?.name + " is not fully awake");
            }
            // The set must count four worn pieces for the set-wide rule that it queries.
            c.Expect(MelbelioSparkleguard.WornOf("laugh_it_off", "sparkleguard") == 4, "the set does not count four pieces");
            // Clears the set's ability state before the ability checks begin. The same pair is
            // called again in later checks that need a fresh start.
            MelbelioSparkleguard.Ready();
            MelbelioSparkleguard.Calm();
        }

        /// <summary>
        /// Fires the taunt, then checks that a foe turned, that the damage cut is 0.3 and that the
        /// troll now targets the tester. It then checks that a second shout is refused by the
        /// cooldown, and finally takes one hit with god mode off to record how much damage came
        /// through.
        /// </summary>
        private static IEnumerator Look(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            Character troll = Foe();
            yield return Settle();
            bool shouted = MelbelioSparkleguard.Shout(p);
            // Waits three frames so the taunt can change the troll's AI target before it is read.
            yield return PilotKit.Frames(3);
            MonsterAI ai = troll != null ? troll.GetComponent<MonsterAI>() : null;
            c.Put("shouted", shouted);
            c.Put("taunted", MelbelioSparkleguard.TauntedCount);
            c.Put("cut", MelbelioSparkleguard.TauntCut);
            c.Put("target", ai != null && TargetOf != null && TargetOf(ai) != null ? TargetOf(ai).name : "none");
            c.Expect(shouted, "Look At Me did not fire");
            c.Expect(MelbelioSparkleguard.TauntedCount >= 1, "no foe turned");
            // The tolerance is strict. A cut of 0.295 passes, but 0.31 fails because its distance
            // from 0.3 is not below 0.01.
            c.Expect(Mathf.Abs(MelbelioSparkleguard.TauntCut - 0.3f) < 0.01f,
                "the full grown cut is " + MelbelioSparkleguard.TauntCut + ", want 0.3");
            c.Expect(ai != null && TargetOf != null && TargetOf(ai) == p, "the troll does not target the tester");
            c.Expect(!MelbelioSparkleguard.Shout(p), "Look At Me ignored its cooldown");
            // God mode is turned off only for this one hit, so real damage reaches the tester. It
            // is turned back on and the tester healed afterwards, whatever the result.
            p.SetGodMode(false);
            PilotKit.Heal(p);
            float before = p.GetHealth();
            p.Damage(PilotKit.Hit(troll, 0f, 40f, HitData.HitType.EnemyHit));
            yield return new WaitForSeconds(0.5f);
            // The damage taken is only recorded, not asserted.
            c.Put("taken_while_taunted", before - p.GetHealth());
            p.SetGodMode(true);
            PilotKit.Heal(p);
            Gone(troll);
        }

        /// <summary>
        /// Checks that a big incoming hit charges the next swing. The expected charge is min(hit ×
        /// GrownShare, GrownMost) from the worn Short and Stout rule, and it falls back to 100 when
        /// that rule is missing. It then checks that a player hit on the troll spends the charge
        /// and deals more than 60.
        /// </summary>
        private static IEnumerator Stout(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            Character troll = Foe();
            yield return Settle();
            // Resets cooldowns and state so that an earlier check cannot have used up or filled
            // the charge.
            MelbelioSparkleguard.Ready();
            MelbelioSparkleguard.Calm();
            // The hit is half of max health but at least 120. With max health 100 the hit is 120;
            // with 300 it is 150.
            float hit = Mathf.Max(p.GetMaxHealth() * 0.5f, 120f);
            bool braced = MelbelioSparkleguard.Brace(p, hit);
            float charge = MelbelioSparkleguard.Charge;
            ShortAndStout stout;
            MelbelioSparkleguard.Piece(p, "short_and_stout", 1, out stout);
            float grown = stout != null ? Mathf.Min(hit * stout.GrownShare, stout.GrownMost) : 100f;
            c.Put("braced", braced);
            c.Put("taken", hit);
            c.Put("max_health", p.GetMaxHealth());
            c.Put("charge", charge);
            c.Put("full_grown_charge", grown);
            c.Expect(braced, "a big hit did not charge the next swing");
            c.Expect(stout != null, "no Short and Stout rule on the worn set");
            // Both bounds must hold. With a 150 hit, GrownShare 0.5 and GrownMost 200, the grown
            // charge is 75, and a charge of 80 still fails because it is under 100.
            c.Expect(charge >= grown - 0.5f && charge >= 100f,
                "the full grown charge is only " + charge + " of " + grown);
            float beforeHit = Life(troll);
            troll.Damage(PilotKit.Hit(p, 10f, 0f, HitData.HitType.PlayerHit));
            yield return new WaitForSeconds(0.4f);
            float dealt = beforeHit - Life(troll);
            c.Put("charged_swing", dealt);
            c.Expect(MelbelioSparkleguard.Charge <= 0f, "the charge was not spent on the swing");
            c.Expect(dealt > 60f, "the charged swing only dealt " + dealt);
            p.SetGodMode(false);
            PilotKit.Heal(p);
            // A hit of 30% of max health with god mode off. Whether the tester staggers is only
            // recorded.
            p.Damage(PilotKit.Hit(troll, 0f, p.GetMaxHealth() * 0.3f, HitData.HitType.EnemyHit));
            yield return new WaitForSeconds(0.5f);
            c.Put("stagger_after_big_hit", p.IsStaggering());
            p.SetGodMode(true);
            PilotKit.Heal(p);
            Gone(troll);
        }

        /// <summary>
        /// Lays the dodge trail with the troll 6 ahead, then moves the troll to half a unit right
        /// of the tester, onto the trail. After a second, the troll must be inside the trail and
        /// must carry the slow effect.
        /// </summary>
        private static IEnumerator Trail(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            Character troll = Foe(6f);
            yield return Settle();
            bool laid = MelbelioSparkleguard.Lay(p);
            yield return new WaitForSeconds(0.3f);
            c.Put("laid", laid);
            c.Put("sparks", MelbelioSparkleguard.Sparks);
            c.Expect(laid, "the dodge left no trail");
            c.Expect(MelbelioSparkleguard.Sparks > 0, "no sparkles on the ground");
            if (troll != null)
            {
                troll.transform.position = p.transform.position + p.transform.right * 0.5f;
            }
            yield return new WaitForSeconds(1f);
            bool slowed = troll != null && troll.GetSEMan().HaveStatusEffect(TrailSlow);
            c.Put("slowed", slowed);
            c.Put("in_trail", MelbelioSparkleguard.InTrail(troll));
            c.Expect(MelbelioSparkleguard.InTrail(troll), "the troll walked through the glitter untouched");
            c.Expect(slowed, "the troll was not slowed");
            Gone(troll);
            // Gives the trail time to play out after the troll is removed, so it does not carry
            // over into the next check.
            yield return new WaitForSeconds(0.5f);
        }

        /// <summary>
        /// Fires the parry pulse next to a troll, which must lose more than 30 health. A second
        /// pulse straight after must be refused by the cooldown.
        /// </summary>
        private static IEnumerator Pulse(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            Character troll = Foe();
            yield return Settle();
            float before = Life(troll);
            bool pulsed = MelbelioSparkleguard.Pulse(p);
            yield return new WaitForSeconds(0.5f);
            c.Put("pulsed", pulsed);
            c.Put("dealt", before - Life(troll));
            c.Expect(pulsed, "the perfect parry pulse did not fire");
            c.Expect(before - Life(troll) > 30f, "the pulse barely hurt the troll");
            c.Expect(!MelbelioSparkleguard.Pulse(p), "the pulse ignored its cooldown");
            Gone(troll);
        }

        /// <summary>
        /// Sends one player hit into the troll and reads the lightning from the same HitData object
        /// afterwards, so the check sees what was added to that object while the damage was
        /// applied.
        /// </summary>
        private static IEnumerator Ponies(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            Character troll = Foe();
            yield return Settle();
            HitData hit = PilotKit.Hit(p, 100f, 0f, HitData.HitType.PlayerHit);
            troll.Damage(hit);
            yield return PilotKit.Frames(3);
            c.Put("lightning_added", hit.m_damage.m_lightning);
            // The check treats this as a 100 hit and wants about 15 lightning added, so anything
            // from 14.01 to 15.99 passes.
            c.Expect(Mathf.Abs(hit.m_damage.m_lightning - 15f) < 1f,
                "Ponies Of Doom added " + hit.m_damage.m_lightning + " lightning to a 100 hit, want 15");
            Gone(troll);
        }

        /// <summary>
        /// First, one kill at 20% health must heal at least another 20% of max health. With max
        /// health 200, health is set to 40 and the heal must be at least 40. Then seven more kills
        /// make a run of eight, counting the first, and that run must call exactly one stampede
        /// that hurts the troll without hurting the tester.
        /// </summary>
        private static IEnumerator Laugh(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            Character troll = Foe(4f);
            yield return Settle();
            p.SetGodMode(false);
            p.SetHealth(p.GetMaxHealth() * 0.2f);
            float low = p.GetHealth();
            // Resets state before the first kill, so this kill starts the run that the loop below
            // continues.
            MelbelioSparkleguard.Calm();
            MelbelioSparkleguard.Killed(p, troll);
            float healed = p.GetHealth() - low;
            c.Put("healed_near_death", healed);
            c.Expect(healed >= p.GetMaxHealth() * 0.2f,
                "a kill near death healed only " + healed);
            PilotKit.Heal(p);
            float full = p.GetHealth();
            int herds = UnicornStampede.Herds;
            float before = Life(troll);
            // Faces the troll so the stampede runs toward it.
            Face(p, troll);
            for (int i = 0; i < 7; i++)
            {
                MelbelioSparkleguard.Killed(p, troll);
            }
            // Waits for the ghost unicorns to run before the troll's health and the ghost count
            // are read.
            yield return new WaitForSeconds(2.5f);
            c.Put("run_after", MelbelioSparkleguard.Run);
            c.Put("herds", UnicornStampede.Herds - herds);
            c.Put("trampled", before - Life(troll));
            c.Put("ghosts_seen", UnityEngine.Object.FindObjectsByType<GhostGallop>(FindObjectsSortMode.None).Length);
            c.Expect(UnicornStampede.Herds - herds == 1, "a run of 8 kills did not call one stampede");
            c.Expect(before - Life(troll) > 0f, "the ghost unicorns ran past the troll");
            c.Put("health_after", p.GetHealth());
            c.Put("health_full", full);
            c.Put("max_after", p.GetMaxHealth());
            // Allows a 0.1 margin below the lower of full health and the current max health, in
            // case max health changed during the run.
            c.Expect(p.GetHealth() >= Mathf.Min(full, p.GetMaxHealth()) - 0.1f, "laughing it off hurt the tester");
            p.SetGodMode(true);
            PilotKit.Heal(p);
            Gone(troll);
        }

        /// <summary>
        /// Gives, grows, equips and wakes the spear, then passes it to the caller through keep. If
        /// the spear cannot be given, the check ends early and keep is never called.
        /// </summary>
        private static IEnumerator Hold(TestPilot.Check c, Action<ItemDrop.ItemData> keep)
        {
            Player p = PilotKit.Me;
            string name = "MP_Legend_MelbelioSassbreaker";
            c.Expect(PilotKit.Prefab(name) != null, "no prefab " + name);
            ItemDrop.ItemData it = PilotKit.Give(name, 1, 1);
            if (!c.Expect(it != null, "could not give " + name))
            {
                yield break;
            }
            LegendGrowth.Set(it, 1f);
            c.Put("tooltip", PilotKit.Plain(PilotKit.Tooltip(it)));
            c.Expect(p.EquipItem(it, true), "could not equip the Sassbreaker");
            yield return new WaitForSeconds(1f);
            c.Expect(p.GetCurrentWeapon() == it, "the Sassbreaker is not in hand");
            // Growth 1 must read as waking level 5, the same rule as for the armour.
            c.Expect(LegendWaking.Level(it) == 5, "the Sassbreaker is not fully awake");
            c.Put("level", LegendWaking.Level(it));
            // Clears the spear's cooldowns before its own checks start.
            MelbelioSassbreaker.Ready();
            keep(it);
        }

        /// <summary>
        /// Drives real primary attacks on a troll 1.8 ahead, until six attacks start, 12 seconds
        /// pass or the troll dies. It turns the tester toward the troll before each try. The
        /// counters are read before and after, so only stabs made here are counted.
        /// </summary>
        private static IEnumerator Stabs(TestPilot.Check c, ItemDrop.ItemData spear)
        {
            Player p = PilotKit.Me;
            Character troll = Foe(1.8f);
            yield return Settle();
            MelbelioSassbreaker.Ready();
            MelbelioSparkleguard.Ready();
            // Primes a charged swing, so that exactly one of the real stabs below must spend it.
            MelbelioSparkleguard.Brace(p, p.GetMaxHealth() * 0.5f);
            int ponies = MelbelioSparkleguard.PonyHits;
            int charged = MelbelioSparkleguard.ChargedSwings;
            int encores = MelbelioSassbreaker.Encores;
            float before = Life(troll);
            int started = 0;
            int unswung = 0;
            float t0 = Time.time;
            int frames0 = Time.frameCount;
            float last = before;
            List<string> swings = new List<string>();
            List<string> hurts = new List<string>();
            // Logs each drop in the troll's health of more than 0.01, with the time since the
            // start and the size of the drop. It is called after every wait, so the log shows when
            // each stab landed.
            Action note = () =>
            {
                float now = Life(troll);
                if (troll != null && now < last - 0.01f)
                {
                    hurts.Add(PilotKit.F(Time.time - t0) + ":" + PilotKit.F(last - now));
                    last = now;
                }
            };
            float until = Time.time + 12f;
            while (started < 6 && Time.time < until && troll != null && !troll.IsDead())
            {
                p.transform.rotation = Quaternion.LookRotation(JarlPowers.Flat(troll.transform.position - p.transform.position, p.transform.forward));
                // After an attack starts, it waits up to 0.6 seconds of physics steps for the
                // tester to enter the attack. Starts that never do are counted as unswung.
                if (p.StartAttack(troll, false))
                {
                    started++;
                    float took = Time.time + 0.6f;
                    while (!p.InAttack() && Time.time < took)
                    {
                        yield return new WaitForFixedUpdate();
                        note();
                    }
                    if (p.InAttack())
                    {
                        swings.Add(PilotKit.F(Time.time - t0));
                    }
                    else
                    {
                        unswung++;
                    }
                }
                yield return new WaitForFixedUpdate();
                note();
            }
            // Divides the frames counted by the physics steps that fit in the elapsed time, with
            // at least one step. For example, 2.4 seconds at a 0.02 step gives 120 steps; 240
            // frames over that time records 2.
            float steps = Mathf.Max(1f, (Time.time - t0) / Time.fixedDeltaTime);
            c.Put("frames_per_physics_step", PilotKit.F((Time.frameCount - frames0) / steps));
            // Keeps logging for another 1.5 seconds, so hits that land after the last start are
            // still counted.
            float settle = Time.time + 1.5f;
            while (Time.time < settle)
            {
                yield return null;
                note();
            }
            c.Put("swings_began_at", string.Join(" ", swings.ToArray()));
            c.Put("starts_that_never_swung", unswung);
            c.Put("troll_hurt_at", string.Join(" ", hurts.ToArray()));
            c.Put("stabs_started", started);
            c.Put("dealt", before - Life(troll));
            c.Put("pony_hits", MelbelioSparkleguard.PonyHits - ponies);
            c.Put("charged_swings", MelbelioSparkleguard.ChargedSwings - charged);
            c.Put("encores", MelbelioSassbreaker.Encores - encores);
            c.Expect(started >= 3, "only " + started + " stabs started");
            c.Expect(before - Life(troll) > 0f, "no real stab hurt the troll");
            // Ponies Of Doom may miss at most one of the started stabs. With 6 started, at least 5
            // pony hits are needed.
            c.Expect(MelbelioSparkleguard.PonyHits - ponies >= started - 1,
                "Ponies Of Doom saw " + (MelbelioSparkleguard.PonyHits - ponies) + " of " + started + " real stabs");
            c.Expect(MelbelioSparkleguard.ChargedSwings - charged == 1, "the charged swing did not land on a real stab");
            c.Expect(MelbelioSassbreaker.Encores - encores >= 1, "three real stabs did not call No Encore");
            Gone(troll);
            yield return new WaitForSeconds(1f);
        }

        /// <summary>
        /// Faces a troll 8 ahead and starts the secondary attack, then polls for 4 seconds for a
        /// flying throw. The damage dealt is only recorded.
        /// </summary>
        private static IEnumerator Throw(TestPilot.Check c, ItemDrop.ItemData spear)
        {
            Player p = PilotKit.Me;
            Character troll = Foe(8f);
            yield return Settle();
            float before = Life(troll);
            p.transform.rotation = Quaternion.LookRotation(JarlPowers.Flat(troll.transform.position - p.transform.position, p.transform.forward));
            // Waits a frame after turning, so the attack starts in the new facing.
            yield return null;
            bool started = p.StartAttack(troll, true);
            float until = Time.time + 4f;
            bool flew = false;
            while (Time.time < until)
            {
                flew |= ReturningThrow.Flying(p) != null;
                yield return null;
            }
            c.Put("started", started);
            c.Put("flew", flew);
            c.Put("dealt", before - Life(troll));
            c.Expect(started, "the secondary attack did not start");
            c.Expect(flew, "no Rainbow Bolt flew");
            Gone(troll);
            yield return new WaitForSeconds(2f);
            // Equips the spear again if the throw left it out of hand while it is still in the
            // bag, because the later checks use it.
            if (p.GetCurrentWeapon() != spear && spear != null && PilotKit.Bag.ContainsItem(spear))
            {
                p.EquipItem(spear, true);
            }
        }

        /// <summary>
        /// Gift 1 must put the effect on a troll 5 ahead, and a second Gift 1 straight after must
        /// be refused by the cooldown.
        /// </summary>
        private static IEnumerator Swoggle(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            Character troll = Foe(5f);
            yield return Settle();
            bool done = MelbelioSassbreaker.Gift(p, 1);
            yield return new WaitForSeconds(0.5f);
            bool dazed = troll != null && troll.GetSEMan().HaveStatusEffect(Dazzled);
            c.Put("done", done);
            c.Put("dazed", dazed);
            c.Expect(done, "Hornswoggle did not fire");
            c.Expect(dazed, "the troll was not hornswoggled");
            c.Expect(!MelbelioSassbreaker.Gift(p, 1), "Hornswoggle ignored its cooldown");
            Gone(troll);
        }

        /// <summary>
        /// Gift 2 must add exactly one herd. The ghost unicorns are counted 0.6 seconds in, and
        /// there must be at least three. The troll's health is read 2 seconds after that.
        /// </summary>
        private static IEnumerator Herd(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            Character troll = Foe(8f);
            yield return Settle();
            float before = Life(troll);
            int herds = UnicornStampede.Herds;
            Face(p, troll);
            bool done = MelbelioSassbreaker.Gift(p, 2);
            yield return new WaitForSeconds(0.6f);
            int ghosts = UnityEngine.Object.FindObjectsByType<GhostGallop>(FindObjectsSortMode.None).Length;
            yield return new WaitForSeconds(2f);
            c.Put("done", done);
            c.Put("ghosts", ghosts);
            c.Put("dealt", before - Life(troll));
            c.Expect(done && UnicornStampede.Herds == herds + 1, "the Stampede did not run");
            c.Expect(ghosts >= 3, "only " + ghosts + " ghost unicorns were seen");
            c.Expect(before - Life(troll) > 0f, "the herd missed the troll");
            Gone(troll);
        }

        /// <summary>
        /// Empties the charge bar first, so Gift 3 must be refused. It then fills the bar, fires
        /// Gift 3, and expects one more finish, an empty bar and a hurt troll after 3.5 seconds.
        /// </summary>
        private static IEnumerator Finish(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            Character troll = Foe(5f);
            yield return Settle();
            LegendCharge.Spend();
            bool early = MelbelioSassbreaker.Gift(p, 3);
            c.Expect(!early, "the Big Shiny Finish went off with an empty bar");
            c.Put("fill", PilotKit.Plain(LegendCharge.FillHeld()));
            c.Expect(LegendCharge.Filled, "the bar did not fill");
            float before = Life(troll);
            int finishes = MelbelioSassbreaker.Finishes;
            bool done = MelbelioSassbreaker.Gift(p, 3);
            yield return new WaitForSeconds(3.5f);
            c.Put("done", done);
            c.Put("dealt", before - Life(troll));
            c.Put("bar_after", LegendCharge.Held);
            c.Expect(done && MelbelioSassbreaker.Finishes == finishes + 1, "the Big Shiny Finish did not fire");
            c.Expect(!LegendCharge.Filled, "the Big Shiny Finish did not spend the bar");
            c.Expect(before - Life(troll) > 0f, "the fireworks missed the troll");
            Gone(troll);
        }

        /// <summary>
        /// Calls No Encore directly with the spear while facing a troll 4 ahead. The troll must
        /// lose health within 1.5 seconds.
        /// </summary>
        private static IEnumerator Encore(TestPilot.Check c, ItemDrop.ItemData spear)
        {
            Player p = PilotKit.Me;
            Character troll = Foe(4f);
            yield return Settle();
            float before = Life(troll);
            Face(p, troll);
            bool done = MelbelioSassbreaker.Encore(p, spear);
            yield return new WaitForSeconds(1.5f);
            c.Put("done", done);
            c.Put("dealt", before - Life(troll));
            c.Expect(done, "No Encore did not fire");
            c.Expect(before - Life(troll) > 0f, "the rainbow bursts missed the troll");
            Gone(troll);
        }

        /// <summary>
        /// Calls Glitter Storm directly while facing a troll 3 ahead. The distance the tester moves
        /// is only recorded; only the damage is asserted.
        /// </summary>
        private static IEnumerator Storm(TestPilot.Check c, ItemDrop.ItemData spear)
        {
            Player p = PilotKit.Me;
            Character troll = Foe(3f);
            yield return Settle();
            float before = Life(troll);
            Vector3 from = p.transform.position;
            Face(p, troll);
            bool done = MelbelioSassbreaker.Storm(p, spear);
            yield return new WaitForSeconds(1.5f);
            c.Put("done", done);
            c.Put("moved", Vector3.Distance(from, p.transform.position));
            c.Put("dealt", before - Life(troll));
            c.Expect(done, "Glitter Storm did not fire");
            c.Expect(before - Life(troll) > 0f, "the dash and shards missed the troll");
            Gone(troll);
        }

        /// <summary>
        /// Poked must report exactly four spears.
        /// </summary>
        private static IEnumerator Poke(TestPilot.Check c, ItemDrop.ItemData spear)
        {
            Player p = PilotKit.Me;
            yield return null;
            int spears = MelbelioSassbreaker.Poked(p, spear);
            c.Put("spears", spears);
            c.Expect(spears == 4, "the Fourth Wall Poke split into " + spears + " spears, want 4");
            yield return new WaitForSeconds(0.5f);
        }

        /// <summary>
        /// With a spear, it reads the name-in-lights state from the spear. Without one, it takes
        /// the first worn piece that has that state, and that piece becomes the carrier. The text
        /// and key are checked, then OdinsGungnirName's Light method is called through reflection
        /// with a null target, so it is called as a static method. The check then looks for the
        /// written object 1.5 seconds later.
        /// </summary>
        private static IEnumerator Name(TestPilot.Check c, ItemDrop.ItemData spear)
        {
            Player p = PilotKit.Me;
            yield return null;
            ItemDrop.ItemData carrier = spear;
            GungnirName state = null;
            if (carrier != null)
            {
                state = LegendLibrary.StateOf<GungnirName>(SupporterLegendaries.Of(carrier), "name_in_lights");
            }
            else
            {
                foreach (ItemDrop.ItemData piece in LegendGrowth.WornCached(p))
                {
                    GungnirName found = LegendLibrary.StateOf<GungnirName>(SupporterLegendaries.Of(piece), "name_in_lights");
                    if (found != null)
                    {
                        carrier = piece;
                        state = found;
                        break;
                    }
                }
            }
            // Without a state there is nothing to light, so the check stops after logging the
            // failure.
            if (!c.Expect(state != null, "no name in lights on " + (spear != null ? "the spear" : "the helm")))
            {
                yield break;
            }
            c.Put("text", state.Text);
            c.Put("key", state.Key);
            c.Expect(state.Text == "LANTENO", "the name reads " + state.Text);
            c.Expect(state.Key == S, "the name listens to " + state.Key);
            c.Expect(OdinsGungnirName.LantenoKey != null, "the Lanteno name key is not bound");
            AccessTools.Method(typeof(OdinsGungnirName), "Light").Invoke(null, new object[] { p, carrier, state });
            yield return new WaitForSeconds(1.5f);
            GameObject written = GameObject.Find("MP_Gungnir_Name");
            c.Put("written", written != null);
            c.Expect(written != null, "LANTENO was not written in the sky");
            // Waits a further 6 seconds before the next check starts.
            yield return new WaitForSeconds(6f);
        }

        /// <summary>
        /// Checks that no armour or spear tooltip still contains the raw "legend_" text. It then
        /// resets the set and spear state, unequips everything, empties the bag and heals the
        /// tester.
        /// </summary>
        private static IEnumerator Clean(TestPilot.Check c, List<ItemDrop.ItemData> worn, ItemDrop.ItemData spear)
        {
            Player p = PilotKit.Me;
            foreach (ItemDrop.ItemData piece in worn)
            {
                string tip = PilotKit.Plain(PilotKit.Tooltip(piece));
                c.Expect(!tip.Contains("legend_"), piece.m_dropPrefab?.name + " tooltip shows a raw key");
            }
            if (spear != null)
            {
                string tip = PilotKit.Plain(PilotKit.Tooltip(spear));
                c.Put("spear_tooltip", tip);
                c.Expect(!tip.Contains("legend_"), "the Sassbreaker tooltip shows a raw key");
            }
            // Waits a second before tearing down, so the last tooltip checks and effects are
            // finished first.
            yield return new WaitForSeconds(1f);
            MelbelioSparkleguard.Calm();
            MelbelioSassbreaker.Ready();
            p.UnequipAllItems();
            PilotKit.ClearBag();
            PilotKit.Heal(p);
        }
    }
}
