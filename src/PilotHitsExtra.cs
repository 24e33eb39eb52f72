using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Hit tests, on the bench's terms: your swing, measured.
    ///
    ///   hitsextra — what legends leave behind when they kill, the mounted fight,
    ///               and creatures the game has grown
    ///   hitsbuddy — a day to meet the tester with a second game
    /// </summary>
    internal static class PilotHitsExtra
    {
        private const string S = "hitsextra";

        internal static void Register()
        {
            // Registering under an existing name replaces the earlier suite.
            TestPilot.Suites[S] = Suite;
            TestPilot.Suites["hitsbuddy"] = Buddy;
        }

        // ---- hitsbuddy: find the other tester's game --------------------------

        private static System.Collections.IEnumerator Buddy(TestPilot t)
        {
            var me = PilotKit.Me;
            me.SetGodMode(true);

            yield return t.Run("hitsbuddy", "go to the meeting spot", c =>
                PilotHits.Arena(c, Vector3.zero, new Vector3(9f, 0f, -4f)), 120f);

            yield return t.Run("hitsbuddy", "stand by for the other tester", c => Stand(c), 1300f);
        }

        private static System.Collections.IEnumerator Stand(TestPilot.Check c)
        {
            var me = PilotKit.Me;
            // The wait stops after 1200 s, which is less than the 1300 s the run allows, so the
            // step finishes on its own before the run's limit.
            float until = Time.time + 1200f;
            bool met = false;
            float seenLast = Time.time;
            while (Time.time < until)
            {
                // The stamina and health top-ups keep the idle tester standing through the whole
                // wait.
                me.AddStamina(1000f);
                me.Heal(1000f, true);
                var other = Other(me);
                if (other != null)
                {
                    met = true;
                    seenLast = Time.time;
                }
                else if (met && Time.time - seenLast > 30f)
                {
                    break;   // the other game is gone; wait no longer
                }
                yield return new WaitForSeconds(1f);
            }
            c.Put("met", met);
        }

        internal static Player Other(Player me)
        {
            // This returns the first player in the list other than me. With more than two players,
            // which one is returned follows the list order.
            foreach (var p in Player.GetAllPlayers())
            {
                if (p != null && p != me)
                {
                    return p;
                }
            }
            return null;
        }

        private static long BuddyUid()
        {
            var o = Other(PilotKit.Me);
            var nz = o != null ? o.GetComponent<ZNetView>() : null;
            return nz != null && nz.IsValid() ? nz.GetZDO().GetOwner() : 0L;
        }

        private static System.Collections.IEnumerator Meet(TestPilot.Check c)
        {
            var me = PilotKit.Me;

            yield return PilotHits.Arena(c, Vector3.zero, Vector3.zero);

            float waited = 0f;
            var other = Other(me);
            // Up to 90 one-second polls fit inside the 150 s allowed for this step.
            while (other == null && waited < 90f)
            {
                yield return new WaitForSeconds(1f);
                waited += 1f;
                other = Other(me);
            }
            if (other == null)
            {
                c.Skip("no second tester joined");
                yield break;
            }
            c.Put("buddy_distance", PilotKit.F(Vector3.Distance(other.transform.position, me.transform.position)));
            c.Put("buddy", other.GetPlayerName());
            c.Put("buddy_uid", BuddyUid());
        }

        // ---- hitsextra ---------------------------------------------------------

        private static System.Collections.IEnumerator Suite(TestPilot t)
        {
            var me = PilotKit.Me;
            PilotDev5.Day();
            me.SetGodMode(true);
            PilotHits.Hook();
            // Everything after hooking runs inside try, so the finally block unhooks and clears
            // spawned objects even when a step fails or the suite is stopped.
            try
            {
                yield return t.Run(S, "settings", c => PilotHits.Settings(c));

                // With a second tester the pass starts by meeting the other game;
                // alone it starts in the local arena.
                if (PilotKit.Remote)
                {
                    yield return t.Run(S, "meet the second tester", c => Meet(c), 150f);
                }
                else
                {
                    yield return t.Run(S, "arena", c => PilotHits.Arena(c), 120f);
                }

                yield return t.Run(S, "legend kills feed the blade", c => Kills(c, server: false), 240f);
                if (PilotKit.Remote)
                {
                    yield return t.Run(S, "legend kills feed the blade on creatures the other tester's game looks after",
                        c => Kills(c, server: true), 300f);
                }

                // A swing finds what the player reaches, and one's own work should
                // never be in its way: the wall placed here is the player's own.
                yield return t.Run(S, "swings pass your own Biflindi ward", c => Wall(c, "MP_Legend_Biflindi_Ward", 1.40f, 2.1f), 120f);
                yield return t.Run(S, "swings pass your own Lantern Ring wall", c => Wall(c, "MP_LanternRing_Wall", 1.40f, 2.2f), 120f);
                // Swings made from the saddle have to reach the target too.
                yield return t.Run(S, "mounted swings reach a boar", c => Mounted(c), 180f);

                // A creature the game grows is drawn bigger than the prefab. Its
                // hit box has to be where it is drawn.
                yield return t.Run(S, "big starred creature takes hits where it shows", c => Starred(c, server: false), 120f);
            }
            finally
            {
                PilotHits.Unhook();
                PilotHits.Clear();
            }
        }

        // ---- shared ------------------------------------------------------------

        /// <summary>
        /// Something to swing at. By default it belongs to this game; on the
        /// server run it is handed to the other one.
        /// </summary>
        private static Character Victim(string prefab, Vector3 at, bool server, int level = 1)
        {
            var go = PilotKit.Spawn(prefab, at, level);
            if (go == null)
            {
                return null;
            }
            PilotHits.Spawned.Add(go);
            if (server)
            {
                // BuddyUid is 0 when no other player or no valid ZDO is found. In that case the
                // creature goes to HandToServer instead of to a named owner.
                long uid = BuddyUid();
                var nz = go.GetComponent<ZNetView>();
                if (uid != 0 && nz != null && nz.IsValid())
                {
                    nz.GetZDO().SetOwner(uid);
                }
                else
                {
                    PilotKit.HandToServer(go);
                }
            }
            else
            {
                // This game owns the creature, so its mind is switched off and
                // it stays where it was put instead of wandering off mid-pass.
                var ai = go.GetComponent<BaseAI>();
                if (ai != null)
                {
                    ai.enabled = false;
                }
                // Its body is frozen in place for all the swings at it.
                var rbx = go.GetComponent<Rigidbody>();
                if (rbx != null)
                {
                    rbx.constraints = RigidbodyConstraints.FreezeAll;
                }
            }
            return go.GetComponent<Character>();
        }

        /// <summary>Enough health to take every swing of a pass.</summary>
        private static void Tough(Character who)
        {
            if (who != null)
            {
                // 100000 health means no swing of a pass can kill the target, so every swing has a
                // living target to land on.
                who.SetMaxHealth(100000f);
                who.SetHealth(100000f);
            }
        }

        private static void Rate(TestPilot.Check c, PilotHits.Tally tally, string what)
        {
            c.Put(what + "_swings", tally.Swings);
            c.Put(what + "_landed", tally.Landed + "/" + tally.Triggers);
            // At most the first two misses are recorded.
            for (int i = 0; i < tally.Misses.Count && i < 2; i++)
            {
                c.Put(what + "_miss_" + i, tally.Misses[i]);
            }
        }

        // ---- legend kills ------------------------------------------------------

        private static System.Collections.IEnumerator Kills(TestPilot.Check c, bool server)
        {
            var me = PilotKit.Me;
            PilotHits.Clear();
            PilotHits.Home(me);
            PilotKit.ClearBag();

            var blade = PilotKit.Give("MP_Legend_Tyrfing", 1, 1);
            if (!c.Expect(blade != null, "no MP_Legend_Tyrfing"))
            {
                yield break;
            }
            LegendGrowth.Set(blade, 0.1f);
            me.EquipItem(blade, true);
            yield return new WaitForSeconds(0.5f);

            // When the creatures belong to the other game, notOwned starts at 8 and drops for
            // every boar this game still owned when struck. It ends as the number of boars that
            // really were the other game's.
            int kills = 0, fed = 0, notOwned = server ? 8 : 0, missed = 0, tried = 0;
            for (int i = 0; i < 8; i++)
            {
                PilotHits.Home(me);
                // PilotHits.Target is assigned even when the spawn failed, so a null from this
                // pass replaces the previous boar and is never left pointing at it.
                var prey = Victim("Boar", PilotKit.Ahead(1.7f, 0f), server);
                PilotHits.Target = prey;
                if (prey == null)
                {
                    continue;
                }
                tried++;
                // A creature handed to the other game gets longer waits here and after the swing,
                // to allow for the ownership change and the hit crossing between the games.
                yield return new WaitForSeconds(server ? 1.5f : 0.4f);

                int before = LegendGrowth.Fed(blade);
                var pnz = prey.GetComponent<ZNetView>();
                if (server && pnz != null && pnz.IsValid() && pnz.IsOwner())
                {
                    notOwned--;
                }
                var sw = new PilotHits.Tally();
                yield return PilotHits.Swing(sw, 1, 0f);
                if (sw.Landed == 0)
                {
                    missed++;
                }
                yield return new WaitForSeconds(server ? 2f : 0.5f);

                // Unity's null check is also true for a destroyed object, so a boar already
                // removed by the time of this check counts as a kill.
                if (prey == null || prey.IsDead() || prey.GetHealth() <= 0f)
                {
                    kills++;
                    if (LegendGrowth.Fed(blade) > before)
                    {
                        fed++;
                    }
                }
                PilotHits.Clear();
            }

            c.Put("owner", server ? "the other tester" : "you");
            c.Put("not_yours_when_struck", notOwned);
            c.Put("targets", tried);
            c.Put("kills", kills);
            c.Put("swings_that_missed", missed);
            c.Put("kills_that_fed", fed);
            c.Put("fed_now", LegendGrowth.Fed(blade));
            c.Expect(kills > 0, "no boar died");
            // Every kill must feed the blade. With 8 kills and 6 fed, this reports "2 of 8 kills
            // never reached the legendary".
            c.Expect(fed == kills, (kills - fed) + " of " + kills + " kills never reached the legendary");
        }

        // ---- their own wall ----------------------------------------------------

        /// <summary>
        /// The swings of your own weapon have to reach what you are aiming at. The
        /// wall is yours and nobody else's, stood where the swing is headed — the
        /// thing behind it is what the player is actually fighting, and a blade that
        /// cannot reach past the thing in its own way is a blade that cannot reach.
        /// </summary>
        private static System.Collections.IEnumerator Wall(TestPilot.Check c, string prefab, float wallAt, float preyAt)
        {
            var me = PilotKit.Me;
            PilotHits.Clear();
            PilotHits.Home(me);
            var made = ZNetScene.instance.GetPrefab(prefab);
            if (made == null)
            {
                c.Skip("no " + prefab + " in this build or with these settings");
                yield break;
            }
            PilotKit.ClearBag();

            var blade = PilotKit.Give("SwordIron", 1, 3);
            me.EquipItem(blade, true);
            yield return new WaitForSeconds(0.4f);

            var at = PilotKit.Ahead(wallAt, 0f);
            // Sinking it keeps a wall placed on uneven ground from floating with a gap beneath it.
            at.y -= 0.3f;   // sink the wall a little into the ground
            var wall = UnityEngine.Object.Instantiate(made, at, Quaternion.LookRotation(me.transform.forward));
            PilotHits.Spawned.Add(wall);
            var wnz = wall.GetComponent<ZNetView>();
            if (wnz != null && wnz.IsValid())
            {
                // Writing the player's ID as the creator is what makes the wall the player's own
                // piece, rather than a stranger's build.
                wnz.GetZDO().Set(ZDOVars.s_creator, me.GetPlayerID());
            }

            var prey = Victim("Greydwarf", PilotKit.Ahead(preyAt, 0f), server: false);
            PilotHits.Target = prey;
            if (!c.Expect(prey != null, "no target"))
            {
                yield break;
            }
            Tough(prey);                        // it has to take six swings
            yield return new WaitForSeconds(0.6f);

            var tally = new PilotHits.Tally();
            yield return PilotHits.Swing(tally, 6, 0f);
            Rate(c, tally, "own_wall");
            // Landed over triggers as a whole percent, in the invariant culture. For example, 5 of
            // 6 gives "83%", and no triggers gives "n/a".
            c.Put("hit_rate", tally.Triggers > 0 ? (100f * tally.Landed / tally.Triggers).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%" : "n/a");
            // A pass needs at least one trigger, and every trigger must land. Zero triggers fails
            // rather than counting as a perfect rate.
            c.Expect(tally.Triggers > 0 && tally.Landed == tally.Triggers,
                tally.Landed + " of " + tally.Triggers + " swings through your own wall landed");
            PilotHits.Clear();
        }

        // ---- riding ------------------------------------------------------------

        private static float _wolfMoved;

        private static System.Collections.IEnumerator Mounted(TestPilot.Check c)
        {
            var me = PilotKit.Me;
            _wolfMoved = 0f;
            PilotHits.Clear();
            PilotHits.Home(me);
            PilotKit.ClearBag();
            if (!PilotKit.Remote)
            {
                // The test supplies the wolf, the saddle and the prey; it can supply
                // the config that makes riding and fighting from the saddle possible.
                PilotKit.Cfg("0 - Features", "Mounts", true);
                PilotKit.Cfg("0 - Features", "Fight from the saddle", true);
            }
            yield return new WaitForSeconds(0.5f);

            var go = PilotKit.Spawn("Wolf", PilotKit.Ahead(3f, 0f), 1);
            if (!c.Expect(go != null, "no wolf"))
            {
                yield break;
            }
            PilotHits.Spawned.Add(go);
            var tame = go.GetComponent<Tameable>();
            yield return new WaitForSeconds(1f);
            if (!c.Expect(tame != null, "the wolf will not tame"))
            {
                yield break;
            }
            // Tame() itself, so everything taming sets up runs.
            Traverse.Create(tame).Method("Tame").GetValue();
            yield return new WaitForSeconds(1f);
            var give = PilotKit.Give("MP_SaddleWolf", 1, 1);
            if (!c.Expect(give != null, "no wolf saddle"))
            {
                yield break;
            }
            // The tamed wolf takes the saddle.
            tame.UseItem(me, give);
            yield return new WaitForSeconds(1.5f);
            var sadle = tame.m_saddle;
            if (sadle == null)
            {
                sadle = go.GetComponentInChildren<Sadle>(true);
            }
            if (!c.Expect(sadle != null, "no saddle to climb"))
            {
                yield break;
            }
            // Hold the mount still and climb.
            var mback = go.GetComponent<BaseAI>();
            if (mback != null)
            {
                mback.enabled = false;
            }
            // The player is placed 1.5 m to the wolf's side and slightly raised, so the saddle is
            // within reach to interact with.
            PilotHits.Place(me, go.transform.position + go.transform.right * 1.5f + Vector3.up * 0.3f);
            yield return new WaitForSeconds(0.5f);
            sadle.Interact(me, false, false);
            yield return new WaitForSeconds(1.5f);
            // The riding state is recorded before the expectation, so it appears in the results
            // even when climbing fails.
            c.Put("riding", (object)me.IsRiding());
            if (!c.Expect(me.IsRiding(), "could not climb on the wolf"))
            {
                yield break;
            }

            // Ride with an ordinary iron sword in hand.
            var holder = PilotKit.Give("SwordIron", 1, 3);
            me.EquipItem(holder, true);
            Hold(sadle, go);
            yield return new WaitForSeconds(0.8f);

            var prey = Victim("Boar", InFront(go), server: false);
            PilotHits.Target = prey;
            if (!c.Expect(prey != null, "no boar"))
            {
                yield break;
            }
            Tough(prey);
            yield return new WaitForSeconds(0.6f);
            c.Put("rider_above_boar", PilotKit.F(me.transform.position.y - prey.transform.position.y));

            // Swings looking level first, then looking down.
            PilotHits.AllMisses = true;
            var level = new PilotHits.Tally();
            var down = new PilotHits.Tally();
            try
            {
                yield return MountedSwings(level, 0f, sadle, go, prey);
                yield return MountedSwings(down, 20f, sadle, go, prey);
            }
            finally
            {
                PilotHits.AllMisses = false;
            }
            c.Put("wolf_moved", PilotKit.F(_wolfMoved));
            Rate(c, level, "level_look");
            Rate(c, down, "looking_down");
            int landed = level.Landed + down.Landed;
            int tried = level.Triggers + down.Triggers;
            c.Put("hit_rate", tried > 0 ? (100f * landed / tried).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%" : "n/a");

            // The rider gets down before the final check, so a failure does not leave the player
            // on the wolf for the next test.
            me.AttachStop();
            yield return new WaitForSeconds(1f);
            c.Expect(tried > 0 && landed == tried, landed + " of " + tried + " mounted swings landed on the boar");
            PilotHits.Clear();
        }

        /// <summary>Ahead of the rider, on the ground.</summary>
        private static Vector3 InFront(GameObject mount)
        {
            var f = PilotKit.Me.transform.forward;
            // When the rider looks almost straight up or down, the flat part of the view is
            // shorter than 0.1 and gives no usable direction. The mount's facing is used instead.
            if (new Vector2(f.x, f.z).sqrMagnitude < 0.01f)
            {
                f = mount.transform.forward;
            }
            f.y = 0f;
            f.Normalize();
            // The spot is 2.6 m ahead of the rider, and 0.2 m above solid ground where the ground
            // height is known.
            var at = PilotKit.Me.transform.position + f * 2.6f;
            if (ZoneSystem.instance.GetSolidHeight(at, out float h))
            {
                at.y = h + 0.2f;
            }
            return at;
        }

        /// <summary>
        /// Stops the mount: no steering, no speed, no drift.
        /// </summary>
        private static void Hold(Sadle sadle, GameObject mount)
        {
            if (sadle != null)
            {
                Traverse.Create(sadle).Field("m_controlDir").SetValue(Vector3.zero);
                // Speed is a nested enum inside Sadle, so it is found by reflection and set to its
                // value 0.
                Traverse.Create(sadle).Field("m_speed")
                    .SetValue(System.Enum.ToObject(AccessTools.Inner(typeof(Sadle), "Speed"), 0));
            }
            var ch = mount != null ? mount.GetComponent<Character>() : null;
            if (ch != null)
            {
                ch.SetMoveDir(Vector3.zero);
                ch.SetRun(false);
            }
            var rb = mount != null ? mount.GetComponent<Rigidbody>() : null;
            if (rb != null)
            {
                // Vertical velocity is kept so the mount still falls and settles on the ground.
                // Only its sliding and turning are stopped.
                rb.linearVelocity = new Vector3(0f, rb.linearVelocity.y, 0f);
                rb.angularVelocity = Vector3.zero;
            }
        }

        private static System.Collections.IEnumerator MountedSwings(PilotHits.Tally tally, float pitch,
            Sadle sadle, GameObject mount, Character prey)
        {
            int swung = 0;
            // The loop stops early if the prey or the mount is destroyed. Up to six single swings
            // are made, each with the mount held and the prey moved back in front of it.
            for (int i = 0; i < 6 && prey != null && mount != null; i++)
            {
                var pos = mount.transform.position;
                Hold(sadle, mount);
                // The prey is put back ahead of the rider before every swing, so a boar knocked
                // back by the previous hit is still within reach.
                prey.transform.position = InFront(mount);
                var prb = prey.GetComponent<Rigidbody>();
                if (prb != null)
                {
                    // The rigidbody position is set as well as the transform, so the physics body
                    // does not pull the prey back to where it was before.
                    prb.position = prey.transform.position;
                }
                yield return new WaitForSeconds(0.2f);
                // The mount is held again while the swing runs.
                yield return PilotHits.Swing(tally, 1, pitch, () => { Hold(sadle, mount); return false; });
                // Swings is read after every single-swing call and the sum is written back at the
                // end, so Rate reports every swing of all six rounds rather than only the last
                // one.
                swung += tally.Swings;
                var d = mount.transform.position - pos;
                d.y = 0f;
                // This keeps the largest horizontal drift of the mount over any one swing. A wolf
                // that slid 0.4 m during one swing reports 0.4 even if every other swing was
                // steady.
                _wolfMoved = Mathf.Max(_wolfMoved, d.magnitude);
            }
            tally.Swings = swung;
        }

        // ---- creatures the game grows -------------------------------------------

        /// <summary>
        /// A creature with a star on it is drawn bigger than the prefab gave it,
        /// and its hit box has to be where it is drawn.
        /// </summary>
        private static System.Collections.IEnumerator Starred(TestPilot.Check c, bool server)
        {
            var me = PilotKit.Me;
            PilotHits.Clear();
            PilotHits.Home(me);
            // The size a star is worth lives in the combat section and reaches both
            // games.
            float sizeWas = StarLevels.SizePerStar != null ? StarLevels.SizePerStar.Value : 0f;
            yield return PilotKit.ServerCfg("4 - Combat", "Size per extra star", 0.5f,
                () => StarLevels.SizePerStar != null && Mathf.Approximately(StarLevels.SizePerStar.Value, 0.5f), c);
            yield return new WaitForSeconds(0.5f);
            PilotKit.ClearBag();

            var blade = PilotKit.Give("SwordIron", 1, 3);
            me.EquipItem(blade, true);
            yield return new WaitForSeconds(0.4f);

            // A level-5 creature, a little further out than an ordinary one.
            var prey = Victim("Greydwarf", PilotKit.Ahead(3.55f, 0f), server, level: 5);
            PilotHits.Target = prey;
            if (!c.Expect(prey != null, "no target"))
            {
                yield break;
            }
            Tough(prey);
            yield return new WaitForSeconds(server ? 2f : 1f);
            var scaling = prey.GetComponentInChildren<LevelEffects>();
            var cap = prey.GetComponent<CapsuleCollider>();
            c.Put("owner", server ? "server" : "you");
            c.Put("level", prey.GetLevel());
            c.Put("visual_scale", scaling != null ? PilotKit.F(scaling.transform.localScale.x) : "?");
            c.Put("capsule_radius", cap != null ? PilotKit.F(cap.radius) : "?");
            var off = prey.transform.position - me.transform.position;
            off.y = 0f;
            c.Put("distance", PilotKit.F(off.magnitude));

            // Before each swing the player goes back to where he stood, and a
            // creature this game owns goes back to where it was.
            var stand = me.transform.position;
            var preyAt = prey.transform.position;
            var tally = new PilotHits.Tally();
            int swung = 0;
            PilotHits.AllMisses = true;
            try
            {
                for (int i = 0; i < 6 && prey != null; i++)
                {
                    PilotHits.Place(me, stand);
                    // A creature owned by the other game is not moved back, because this game's
                    // position writes would not hold for it.
                    if (!server)
                    {
                        prey.transform.position = preyAt;
                    }
                    yield return new WaitForSeconds(0.2f);
                    yield return PilotHits.Swing(tally, 1, 0f);
                    swung += tally.Swings;
                }
            }
            finally
            {
                PilotHits.AllMisses = false;
            }
            tally.Swings = swung;
            Rate(c, tally, "grown");
            c.Put("hit_rate", tally.Triggers > 0 ? (100f * tally.Landed / tally.Triggers).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%" : "n/a");

            // The restore runs before the final Expect, so a failed check still leaves the star
            // size as it was.
            yield return PilotKit.ServerCfg("4 - Combat", "Size per extra star", sizeWas,
                () => StarLevels.SizePerStar != null && Mathf.Approximately(StarLevels.SizePerStar.Value, sizeWas), null);
            c.Expect(tally.Triggers > 0 && tally.Landed == tally.Triggers,
                tally.Landed + " of " + tally.Triggers + " swings at the grown body landed");
            PilotHits.Clear();
        }
    }
}
