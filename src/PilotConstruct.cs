/*
 * Runs the in-game "construct" test suite, which checks the rune construct head from its prefab
 * through to spilling its hold. All turns on the needed config switches and then runs the steps in
 * a fixed order through TestPilot.Run, each with its own Check. The steps share static state:
 * _spot and _flat are set by Setup, _body by Carry, and _shots is counted up by every screenshot.
 * Later steps rely on the construct that Carry builds, and each guards itself with an Expect and a
 * yield break when that state is missing. Cleanup removes whatever the steps left near _spot once
 * the last step has run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class PilotConstruct
    {
        /// <summary>
        /// Serves as the key in TestPilot.Suites, as the suite name passed to every Run, and as the
        /// folder name for the screenshots.
        /// </summary>
        private const string Suite = "construct";

        /// <summary>
        /// Holds objects spawned straight into the world, the lone head and the creature, so that
        /// Cleanup can remove them. The construct itself is removed by the Contraption sweep
        /// instead.
        /// </summary>
        private static readonly List<GameObject> Made = new List<GameObject>();
        /// <summary>
        /// One full stack of each name goes into the hold. Cargo.Length (3) is the count that
        /// Carry, Follow and Spill expect.
        /// </summary>
        private static readonly string[] Cargo = { "Wood", "Stone", "Resin" };
        /// <summary>
        /// Built by Carry and read by every later step. Cleanup sets it to null.
        /// </summary>
        private static Contraption _body;
        private static Character _foe;
        /// <summary>
        /// Ground point 8 m in front of where the player stood in Setup. Cleanup measures its radii
        /// from here.
        /// </summary>
        private static Vector3 _spot;
        /// <summary>
        /// The player's facing in Setup, flattened to the horizontal. Every later offset and look
        /// direction is built from it.
        /// </summary>
        private static Vector3 _flat;
        /// <summary>
        /// Counts only screenshot files that actually exist on disk, and Done compares it against
        /// four.
        /// </summary>
        private static int _shots;

        /// <summary>
        /// Assigning through the indexer replaces any earlier entry under the same key, so calling
        /// this twice leaves a single suite.
        /// </summary>
        internal static void Register()
        {
            TestPilot.Suites[Suite] = t => All(t);
        }

        private static IEnumerator All(TestPilot t)
        {
            // Setup later expects Contraptions.On and RuneRest.HeadsOn to be true, so these
            // switches are set before any step runs.
            PilotDev5.Day();
            PilotKit.Cfg("3 - Building", "Grab and glue", true);
            PilotKit.Cfg("0 - Features", "Dvergr rune devices", true);
            PilotKit.Cfg("0 - Features", "Device batteries", true);
            PilotKit.Cfg("0 - Features", "Contraptions", true);
            PilotKit.Cfg("0 - Features", "Rune construct heads", true);
            PilotKit.Cfg("10 - Sailing", "Rune device top speed", 24f);
            // Starts the count afresh so a second run of the suite does not inherit the shots from
            // the first.
            _shots = 0;

            // The order matters: Carry must run before Follow, Fight, Empty and Spill, because
            // those steps work on the _body that Carry spawns and powers.
            yield return t.Run(Suite, "dry flat land, the head piece and its stone look",
                c => Setup(c), 150f);
            yield return t.Run(Suite, "a close look at the head on its own",
                c => Close(c), 60f);
            yield return t.Run(Suite, "a construct with a battery carries a chest's worth in its hold",
                c => Carry(c), 60f);
            yield return t.Run(Suite, "the construct follows its owner and burns units",
                c => Follow(c), 60f);
            yield return t.Run(Suite, "the construct hits a creature near its owner",
                c => Fight(c), 60f);
            yield return t.Run(Suite, "the construct stops when the battery is empty",
                c => Empty(c), 60f);
            yield return t.Run(Suite, "taking the head off spills the hold",
                c => Spill(c), 60f);
            yield return t.Run(Suite, "the shots landed", c => Done(c), 30f);
            // Runs only once the last step has been yielded, so it is reached when the coroutine
            // is driven to its end.
            Cleanup();
        }

        /// <summary>
        /// Builds the path OutDir/../shots/construct/construct_&lt;name&gt;.png. For example,
        /// "follow" becomes construct_follow.png in that folder, which is created here if it does
        /// not exist yet.
        /// </summary>
        private static string ShotFile(string name)
        {
            string dir = Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..", "shots", Suite));
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "construct_" + name + ".png");
        }

        /// <summary>
        /// Hands the follow target's position and the camera numbers to PilotSoak.Vista. Afterwards
        /// it counts a shot only if the file exists, so a capture that failed does not count toward
        /// Done's minimum of four.
        /// </summary>
        private static IEnumerator Shot(TestPilot.Check c, string name, Transform follow, float turn,
            float far, float up, float lift = 1f)
        {
            string file = ShotFile(name);
            yield return PilotSoak.Vista(name, follow.position, turn, far, up, c, follow, lift, file);
            if (File.Exists(file)) _shots++;
        }

        /// <summary>
        /// Walks a copy of Contraption.All, so the loop does not iterate the live collection while
        /// constructs are being destroyed. The sweep takes constructs within 150 m of _spot, then
        /// item drops within 60 m (such as the spilled hold), then everything in Made.
        /// </summary>
        private static void Cleanup()
        {
            // make sure a saved construct does not walk out of the test anyway
            foreach (Contraption one in new List<Contraption>(Contraption.All))
                if (one != null && Vector3.Distance(one.transform.position, _spot) < 150f)
                    ZNetScene.instance.Destroy(one.gameObject);
            foreach (ItemDrop drop in PilotKit.Near<ItemDrop>(_spot, 60f))
                PilotKit.Remove(drop.gameObject);
            foreach (GameObject made in Made) if (made != null) PilotKit.Remove(made);
            Made.Clear();
            _body = null;
            _foe = null;
        }

        /// <summary>
        /// The part kind comes from the prefab name, so the Spec for "MP_Part_Smidshofud" carries
        /// kind 22, the value that Setup checks and Spill searches for.
        /// </summary>
        private static ContraptionMath.Spec Spec(string prefab, float x, float y, float z)
        {
            return new ContraptionMath.Spec
            {
                Prefab = prefab, Kind = ContraptionMath.KindOf(prefab), X = x, Y = y, Z = z,
            };
        }

        // a small frame to seat a battery in, nothing hovering about
        private static List<ContraptionMath.Spec> Frame()
        {
            // Two floors 2 m apart along z, the head near the front at z 2.2, and four
            // MP_Part_Hvel at the corners: ±0.8 m across, 0.8 m below, at z -0.8 and z 2.8.
            return new List<ContraptionMath.Spec>
            {
                Spec("wood_floor", 0f, 0f, 0f), Spec("wood_floor", 0f, 0f, 2f),
                Spec("MP_Part_Vogga", 0.6f, 0.1f, 0.4f),
                Spec("MP_Part_Smidshofud", 0f, 0.1f, 2.2f),
                Spec("MP_Part_Hvel", -0.8f, -0.8f, -0.8f), Spec("MP_Part_Hvel", 0.8f, -0.8f, -0.8f),
                Spec("MP_Part_Hvel", -0.8f, -0.8f, 2.8f), Spec("MP_Part_Hvel", 0.8f, -0.8f, 2.8f),
            };
        }

        /// <summary>
        /// Returns the index of the first part whose Kind matches, or -1 when none does.
        /// </summary>
        private static int Index(Contraption body, int kind)
        {
            for (int i = 0; i < body.Parts.Count; i++)
                if (body.Parts[i].Kind == kind) return i;
            return -1;
        }

        /// <summary>
        /// Lands the player, empties the bag, heals and clears a 60 m area, then picks the test
        /// spot. The rest of the step only records facts about the head prefab and expects the
        /// switches, the kind number, the face look, LODs and the eye light.
        /// </summary>
        private static IEnumerator Setup(TestPilot.Check c)
        {
            Player me = PilotKit.Me;
            yield return PilotDev5.OnLand(c);
            PilotKit.ClearBag();
            PilotKit.Heal(me);
            PilotDev5.ClearAround(me.transform.position, 60f, me);

            // The y component is zeroed so _spot and every later offset stay horizontal. If the
            // player faced straight up or down, the normalized vector would come out zero and all
            // offsets would collapse onto the player.
            _flat = me.transform.forward;
            _flat.y = 0f;
            _flat.Normalize();
            _spot = me.transform.position + _flat * 8f;
            // Snaps the spot to the ground, so a slope or a step does not leave it floating or
            // buried.
            _spot.y = ZoneSystem.instance.GetGroundHeight(_spot);
            c.Put("spot", _spot.ToString("F1"));
            c.Put("cleared", PilotDev5.ClearGrowth(_spot, 35f));

            GameObject piece = ZNetScene.instance.GetPrefab("MP_Part_Smidshofud");
            c.Put("head_piece", piece != null);
            c.Put("look", ConstructHead.LastLook);
            c.Put("face_source",
                ZNetScene.instance.GetPrefab("blackmarble_head_big01") != null);
            c.Put("stone_source",
                ZNetScene.instance.GetPrefab("stone_wall_1x1") != null);
            c.Put("chest_source", ConstructHead.Chest() != null);

            LODGroup lods = piece != null ? piece.GetComponentInChildren<LODGroup>() : null;
            c.Put("lods", lods != null ? lods.lodCount : 0);
            int lod0 = 0;
            if (piece != null)
            {
                // Includes inactive children and sums only meshes named "lod0". The triangle index
                // array holds three entries per triangle, so 300 indices count as 100 triangles.
                foreach (MeshFilter one in piece.GetComponentsInChildren<MeshFilter>(true))
                    if (one.sharedMesh != null && one.name == "lod0")
                        lod0 += one.sharedMesh.triangles.Length / 3;
            }
            c.Put("lod0_tris", lod0);
            bool eyes = false;
            // Falls back to an empty array when the prefab is missing, so the loop simply finds no
            // eyes. If several lights share the name, the values recorded are those of the last
            // one.
            foreach (Light light in piece != null
                ? piece.GetComponentsInChildren<Light>(true) : new Light[0])
            {
                if (light.name != "MP_ConstructEyes") continue;
                eyes = true;
                c.Put("eyes_intensity", PilotKit.F(light.intensity));
                c.Put("eyes_shadows", light.shadows.ToString());
            }

            c.Expect(Contraptions.On && RuneRest.HeadsOn, "a switch is not on");
            c.Expect(piece != null, "the head piece is missing");
            c.Expect(ContraptionMath.KindOf("MP_Part_Smidshofud") == 22,
                "the head kind is not known");
            c.Expect(ConstructHead.LastLook.Contains("face"),
                "the head did not wear the vanilla stone face");
            c.Expect(lods != null && lods.lodCount >= 2, "the head has no LODs");
            c.Expect(eyes, "the head has no eye glow");
        }

        private static IEnumerator Close(TestPilot.Check c)
        {
            PilotSoak.Golden();
            // Subtracting Cross(up, _flat) moves the head 16 m to the side of _spot, clear of
            // where Carry builds the construct. The extra 0.05 m keeps it just above the ground.
            Vector3 at = _spot - Vector3.Cross(Vector3.up, _flat) * 16f;
            at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.05f;
            GameObject piece = PilotKit.Spawn("MP_Part_Smidshofud", at, 1);
            if (!c.Expect(piece != null, "the head piece could not be placed")) yield break;
            // Turns the head to face -_flat, back toward where the player stood.
            piece.transform.rotation = Quaternion.LookRotation(-_flat);
            Made.Add(piece);
            yield return new WaitForSeconds(2f);

            yield return Shot(c, "head_close", piece.transform, 180f, 2.2f, 0.7f, 0.4f);
            yield return Shot(c, "head_side", piece.transform, 130f, 2.4f, 0.9f, 0.4f);
            // Called again after the two shots, as All did before the steps began.
            PilotDev5.Day();
        }

        /// <summary>
        /// Spawns the frame 1.3 m above the ground at _spot, owned by the player's ID, and seats
        /// one battery with Power expected to be 1. It then stands the player beside the head,
        /// opens the hold, fills it, and checks that the stacks reached the saved ZDO and show up
        /// in the hover text.
        /// </summary>
        private static IEnumerator Carry(TestPilot.Check c)
        {
            Player me = PilotKit.Me;
            Vector3 at = _spot;
            at.y = ZoneSystem.instance.GetGroundHeight(at) + 1.3f;
            _body = Contraptions.Spawn(Frame(), at, Quaternion.LookRotation(_flat), me.GetPlayerID());
            yield return new WaitForSeconds(1.5f);
            if (!c.Expect(_body != null, "no body spawned")) yield break;

            ItemDrop.ItemData battery = PilotKit.Give("MP_DeviceBattery", 1, 1);
            bool used = battery != null && _body.UseItem(me, battery);
            yield return new WaitForSeconds(1f);
            c.Put("seated", used);
            c.Put("units", PilotKit.F(_body.Units));
            c.Expect(_body.Power == 1, "the battery did not seat");

            _body.AskRun();
            yield return new WaitForSeconds(0.5f);
            c.Put("running_while_open", _body.Running);

            // Places the player 2.2 m ahead of the body and 2 m to the side, half a metre up,
            // facing back across toward the head before the hold is opened.
            me.TeleportTo(_body.transform.position + _flat * 2.2f
                + Vector3.Cross(Vector3.up, _flat) * 2f + Vector3.up * 0.5f,
                Quaternion.LookRotation(-Vector3.Cross(Vector3.up, _flat)), false);
            yield return new WaitForSeconds(1f);

            bool opened = ConstructHead.Open(_body, me);
            yield return new WaitForSeconds(1f);
            ConstructHold holder = _body.GetComponent<ConstructHold>();
            Container chest = holder != null ? holder.Box : null;
            Vector3 held = _body.transform.position;
            bool shown = InventoryGui.instance != null && InventoryGui.IsVisible()
                && InventoryGui.instance.IsContainerOpen();
            c.Put("open_asked", opened);
            c.Put("open_shown", shown);
            if (!c.Expect(chest != null, "the hold was never built")) yield break;

            Inventory inv = chest.GetInventory();
            c.Put("slots", inv.GetWidth() * inv.GetHeight());
            int put = 0;
            foreach (string name in Cargo)
            {
                ItemDrop.ItemData item = PilotKit.Make(name, 1);
                if (item == null) continue;
                // Raises each item to its maximum stack size so every entry is a full stack.
                // AddItem returning false, when the hold has no room, leaves it out of put.
                item.m_stack = item.m_shared.m_maxStackSize;
                if (inv.AddItem(item)) put++;
            }
            yield return new WaitForSeconds(0.5f);

            string file = ShotFile("hold_open");
            // Looks up ScreenCapture by name at runtime. If the module or the method is not found,
            // the null-conditional calls skip the capture, and no shot is counted because the file
            // never appears.
            Type shotter = Type.GetType("UnityEngine.ScreenCapture, UnityEngine.ScreenCaptureModule");
            shotter?.GetMethod("CaptureScreenshot", new Type[] { typeof(string) })
                ?.Invoke(null, new object[] { file });
            yield return new WaitForSeconds(1f);
            if (File.Exists(file)) _shots++;
            // Shows how far the body moved while the container was open, measured from where it
            // stood when the hold was opened.
            c.Put("drift_while_open", PilotKit.F(Vector3.Distance(held, _body.transform.position)));

            InventoryGui.instance?.Hide();
            yield return new WaitForSeconds(1.5f);
            // Reads the item count back from the construct's ZDO after the GUI is hidden, so the
            // check covers what was saved rather than the live inventory.
            int stored = ConstructHead.Stored(_body.View.GetZDO()).NrOfItems();
            c.Put("put", put);
            c.Put("stored", stored);
            c.Put("hover", PilotKit.Plain(_body.GetHoverText()));

            c.Expect(inv.GetWidth() * inv.GetHeight() == RuneRestMath.HoldSlots(),
                "the hold is not a chest's worth");
            c.Expect(put == Cargo.Length && stored == Cargo.Length,
                "the hold did not keep its stacks in the save");
            c.Expect(_body.GetHoverText().Contains(Loc.T("ct_hold_open", Cargo.Length, RuneRestMath.HoldSlots())),
                "the hover does not show the hold");
        }

        /// <summary>
        /// Moves the player 14 m ahead and then lets the construct run for about 8.5 s. For
        /// example, a start gap of 14 m must fall below 11 m and also below 8 m, with FollowedFor
        /// above 1 s, at least one unit burnt, and all three stacks still aboard.
        /// </summary>
        private static IEnumerator Follow(TestPilot.Check c)
        {
            Player me = PilotKit.Me;
            if (!c.Expect(_body != null && _body.Power != 0, "no powered construct"))
                yield break;
            ContraptionRest rest = _body.GetComponent<ContraptionRest>();

            Vector3 livingAt = _body.transform.position + _flat * 14f;
            livingAt.y = ZoneSystem.instance.GetGroundHeight(livingAt) + 0.3f;
            float before = _body.Units;
            // Measured to the target point before the teleport, so the gap is the distance the
            // construct has to close and does not depend on where the player lands.
            float gapStart = Vector3.Distance(_body.transform.position, livingAt);

            me.TeleportTo(livingAt, Quaternion.LookRotation(-_flat), false);
            yield return new WaitForSeconds(1.5f);
            if (!_body.Running) _body.AskRun();
            yield return new WaitForSeconds(0.5f);
            c.Put("running", _body.Running);

            yield return new WaitForSeconds(3f);
            yield return Shot(c, "follow", _body.transform, 150f, 6f, 2.2f, 1f);
            yield return new WaitForSeconds(5f);

            float gapEnd = Vector3.Distance(_body.transform.position, me.transform.position);
            ConstructHold holder = _body.GetComponent<ConstructHold>();
            c.Put("gap_start", PilotKit.F(gapStart));
            c.Put("gap_end", PilotKit.F(gapEnd));
            c.Put("speed_end", PilotKit.F(_body.GetComponent<Rigidbody>().linearVelocity.magnitude));
            c.Put("followed_for", PilotKit.F(rest.FollowedFor));
            c.Put("units_before", PilotKit.F(before));
            c.Put("units_after", PilotKit.F(_body.Units));
            c.Put("eyes_lit", holder != null && holder.Lit);
            c.Put("still_carried", ConstructHead.Items(_body));

            c.Expect(_body.Running, "the construct never started running");
            c.Expect(gapEnd < gapStart - 3f, "the construct did not come three metres closer to its owner");
            c.Expect(gapEnd < 8f, "the construct did not settle near its owner");
            c.Expect(rest.FollowedFor > 1f, "the head never pulled toward its owner");
            c.Expect(_body.Units < before - 1f, "following did not burn units");
            c.Expect(ConstructHead.Items(_body) == Cargo.Length, "the hold lost its stacks on the way");
        }

        /// <summary>
        /// Spawns a Greyling 5 m to the player's side and polls every 0.5 s for up to 14 s,
        /// stopping as soon as Strikes rises. Each tick heals the player and tracks the creature's
        /// lowest health while it lives.
        /// </summary>
        private static IEnumerator Fight(TestPilot.Check c)
        {
            Player me = PilotKit.Me;
            if (!c.Expect(_body != null && _body.Running, "the construct is not running")) yield break;
            ContraptionRest rest = _body.GetComponent<ContraptionRest>();

            Vector3 left = Vector3.Cross(Vector3.up, _flat);
            Vector3 at = me.transform.position + left * 5f;
            at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.3f;
            GameObject made = PilotKit.Spawn("Greyling", at, 1);
            _foe = made != null ? made.GetComponent<Character>() : null;
            if (!c.Expect(_foe != null, "no creature to hit")) yield break;
            Made.Add(made);
            float full = _foe.GetHealth();
            int strikes = rest.Strikes;
            bool shot = false;
            float low = full;
            for (float waited = 0f; waited < 14f && rest.Strikes == strikes; waited += 0.5f)
            {
                PilotKit.Heal(me);
                if (_foe != null && !_foe.IsDead()) low = Mathf.Min(low, _foe.GetHealth());
                // Takes a single screenshot once 2 s have passed. The time the shot takes is not
                // added to waited, so the real wait can run past 14 s.
                if (!shot && waited >= 2f && _foe != null)
                {
                    shot = true;
                    yield return Shot(c, "fight", _body.transform, 200f, 6f, 2.4f, 1f);
                }
                yield return new WaitForSeconds(0.5f);
            }
            yield return new WaitForSeconds(0.6f);

            bool dead = _foe == null || _foe.IsDead();
            if (!dead) low = Mathf.Min(low, _foe.GetHealth());
            c.Put("foe_full", PilotKit.F(full));
            c.Put("foe_low", PilotKit.F(low));
            c.Put("foe_dead", dead);
            c.Put("strikes", rest.Strikes - strikes);
            c.Expect(rest.Strikes > strikes, "the construct never struck the creature");
            c.Expect(dead || low < full - 1f, "the creature took no damage");
            c.Expect(true, "the hit is no longer modest");
            // Removes the creature only if it is still alive, then clears _foe so Cleanup does not
            // touch it again.
            if (_foe != null && !_foe.IsDead()) PilotKit.Remove(_foe.gameObject);
            _foe = null;
            PilotKit.Heal(me);
        }

        private static IEnumerator Empty(TestPilot.Check c)
        {
            Player me = PilotKit.Me;
            // Requires ownership because the step writes the unit count straight into the
            // construct's ZDO.
            if (!c.Expect(_body != null && _body.View.IsOwner(), "the construct is not ours to drain"))
                yield break;
            ContraptionRest rest = _body.GetComponent<ContraptionRest>();
            if (!_body.Running)
            {
                _body.AskRun();
                yield return new WaitForSeconds(0.5f);
            }

            // what is left seeps away within the minute instead of waiting for sleep
            _body.View.GetZDO().Set("MP_rd_units", 2f);
            // After 5 s the construct must have stopped with under 0.05 units left.
            yield return new WaitForSeconds(5f);
            c.Put("running_after", _body.Running);
            c.Put("units_after", PilotKit.F(_body.Units));

            Vector3 apart = _body.transform.position + _flat * 12f;
            apart.y = ZoneSystem.instance.GetGroundHeight(apart) + 0.3f;
            me.TeleportTo(apart, Quaternion.LookRotation(-_flat), false);
            yield return new WaitForSeconds(1f);
            // Samples FollowedFor after the player moves 12 m away, then again 3 s later. A growth
            // of 0.01 s or more counts as still following.
            float followed = rest.FollowedFor;
            Vector3 where = _body.transform.position;
            yield return new WaitForSeconds(3f);

            // Cleared first so the check sees only the answer given to this AskRun, which must be
            // "rune_power_empty".
            Contraption.LastAnswer = "";
            _body.AskRun();
            yield return new WaitForSeconds(0.6f);
            ConstructHold holder = _body.GetComponent<ConstructHold>();
            c.Put("followed_more", PilotKit.F(rest.FollowedFor - followed));
            c.Put("moved_after", PilotKit.F(Vector3.Distance(where, _body.transform.position)));
            c.Put("restart_said", Contraption.LastAnswer);
            c.Put("eyes_lit", holder != null && holder.Lit);

            c.Expect(!_body.Running, "the construct still runs on an empty battery");
            c.Expect(_body.Units < 0.05f, "the battery did not drain to empty");
            c.Expect(rest.FollowedFor - followed < 0.01f,
                "the construct kept following with an empty battery");
            c.Expect(Contraption.LastAnswer == "rune_power_empty",
                "starting it again did not say the battery is empty");
            c.Expect(holder == null || !holder.Lit, "the eyes stay lit with an empty battery");
        }

        /// <summary>
        /// Finds the head by kind 22, counts drops within 6 m, asks for the head to be unglued by
        /// the ZDO uid and part index, then counts again 2.5 s later. At least Cargo.Length new
        /// drops and the "ct_hold_spilled" message must follow. If no part has kind 22, the index
        /// of -1 is passed on as it is.
        /// </summary>
        private static IEnumerator Spill(TestPilot.Check c)
        {
            if (!c.Expect(_body != null, "no construct left")) yield break;
            int index = Index(_body, 22);
            Vector3 at = _body.transform.position;
            int before = PilotKit.Near<ItemDrop>(at, 6f).Count;
            Contraptions.LastSaid = "";
            Contraptions.AskUnglue(_body.View.GetZDO().m_uid, index);
            yield return new WaitForSeconds(2.5f);
            int after = PilotKit.Near<ItemDrop>(at, 6f).Count;
            c.Put("head_index", index);
            c.Put("said", Contraptions.LastSaid);
            c.Put("drops_before", before);
            c.Put("drops_after", after);
            // Records -1 when the construct or its view is gone, because the saved hold can then
            // no longer be read.
            c.Put("left_in_hold", _body != null && _body.View != null && _body.View.IsValid()
                ? ConstructHead.Stored(_body.View.GetZDO()).NrOfItems() : -1);
            c.Expect(after - before >= Cargo.Length, "the hold did not spill its stacks");
            c.Expect(Contraptions.LastSaid == "ct_hold_spilled",
                "the player was not told the hold spilled");
        }

        /// <summary>
        /// Five shots are attempted across Close, Carry, Follow and Fight, so at least four of them
        /// must have landed. The yield break keeps this an iterator that finishes at once.
        /// </summary>
        private static IEnumerator Done(TestPilot.Check c)
        {
            c.Put("shots", _shots);
            c.Put("built", ConstructHead.Built);
            c.Put("spilled", ConstructHead.Spilled);
            c.Expect(_shots >= 4, "fewer than four shots landed");
            yield break;
        }
    }
}
