/*
 * Runs the Autobuild test suite as one ordered chain of checked steps against a live world.
 * Register files All under the "autobuild" suite, and All sets the config switches, runs each step
 * through the pilot, then cleans up. The steps share static state and must run in the listed
 * order: Setup fixes the build spot and facing, Body makes the 20 part body that Save writes and
 * Refused reuses, Save puts the scroll in the bag that Scroll reads, and Big makes the 64 part
 * body that Full and Shots use. Every body and loose piece the run makes is tracked so Cleanup can
 * remove it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    /// <summary>
    /// The Autobuild suite. A schematic is saved from a real body of glued
    /// pieces and read back onto a fresh list, drawn and priced in the menu,
    /// ghosted on the ground for the build spot, built whole out of the bag
    /// and a nearby chest, refused into the dirt, and counted, merged, and
    /// timed at the 64 part cap.
    /// </summary>
    internal static class PilotAutobuild
    {
        static readonly string Suite = "autobuild";
        const string Name = "pilot_autobuild_cart";
        const string BigName = "pilot_autobuild_big";

        /// <summary>
        /// Loose pieces placed by the run (the chest and the extra floor), removed through
        /// PilotKit.Remove in Cleanup.
        /// </summary>
        static readonly List<GameObject> Made = new List<GameObject>();
        /// <summary>
        /// Every body spawned or built by the run, destroyed through ZNetScene in Cleanup; a null
        /// result is never added.
        /// </summary>
        static readonly List<Contraption> Bodies = new List<Contraption>();
        /// <summary>
        /// The first 20 part body, the copy built from its schematic, and the 64 part body, kept
        /// for later steps.
        /// </summary>
        static Contraption _body, _spawned, _big;
        /// <summary>
        /// Build spot and yaw-only facing set once by Setup; every later position is an offset from
        /// _spot turned by _turn.
        /// </summary>
        static Vector3 _spot;
        static Quaternion _turn;
        /// <summary>
        /// Request counter for AskGlue; it is pre-incremented, so the first request sent is 9001.
        /// </summary>
        static int _request = 9000;

        internal static void Register()
        {
            TestPilot.Suites[Suite] = All;
        }

        /// <summary>
        /// Each config switch is set before the first step, so every step sees Autobuild,
        /// contraptions and the 64 part limit on. Chest crafting starts off and is only turned on
        /// inside Spawn.
        /// </summary>
        static IEnumerator All(TestPilot t)
        {
            PilotDev5.Day();
            PilotKit.Cfg("3 - Building", "Grab and glue", true);
            PilotKit.Cfg("3 - Building", "Grab and glue pieces", "Your own pieces");
            PilotKit.Cfg("0 - Features", "Dvergr rune devices", true);
            PilotKit.Cfg("0 - Features", "Device batteries", true);
            PilotKit.Cfg("0 - Features", "Contraptions", true);
            PilotKit.Cfg("0 - Features", "Autobuild", true);
            PilotKit.Cfg("3 - Building", "Contraption part limit", 64);
            PilotKit.Cfg("3 - Building", "Running contraptions per player", 3);
            PilotKit.Cfg("8 - Containers", "Craft from nearby chests", false);

            yield return t.Run(Suite, "dry flat land", c => Setup(c), 150f);
            yield return t.Run(Suite, "a body of 20 parts stands ready", c => Body(c), 40f);
            yield return t.Run(Suite, "saving it keeps the schematic and hands over a scroll", c => Save(c), 30f);
            yield return t.Run(Suite, "reading the scroll puts the schematic back on a fresh list", c => Scroll(c), 30f);
            yield return t.Run(Suite, "the menu lists it with parts and cost", c => Menu(c), 40f);
            yield return t.Run(Suite, "the ghost shows the glued layout with no colliders", c => Ghost(c), 30f);
            yield return t.Run(Suite, "building it pays from the bag and a chest and makes the same body", c => Spawn(c), 60f);
            yield return t.Run(Suite, "a spot inside the ground or another body is refused", c => Refused(c), 30f);
            yield return t.Run(Suite, "a 64 part body builds inside a frame budget", c => Big(c), 60f);
            yield return t.Run(Suite, "the 64 part body takes no 65th part", c => Full(c), 40f);
            yield return t.Run(Suite, "close shots of the machine", c => Shots(c), 60f);

            // Cleanup runs once after the last step and only then is Autobuild switched off again.
            Cleanup();
            PilotKit.Cfg("0 - Features", "Autobuild", false);
        }

        //The saved schematics and the scrolls in the bag go, and every body
        //and piece the run made is removed.
        static void Cleanup()
        {
            // Clears the payment flag that Spawn turned on, and stops any placement still in
            // progress before the panel is closed.
            Autobuild.PilotPays = false;
            Autobuild.Stop();
            AutobuildPanel.Close();
            Player p = PilotKit.Me;
            if (p != null)
            {
                Autobuild.Delete(p, Name);
                Autobuild.Delete(p, BigName);
                // The item list is copied first because removing scrolls while walking the
                // inventory's own list would change the collection being enumerated.
                foreach (ItemDrop.ItemData d in new List<ItemDrop.ItemData>(p.GetInventory().GetAllItems()))
                {
                    if (Autobuild.IsScroll(d)) p.GetInventory().RemoveItem(d);
                }
            }
            foreach (Contraption c in Bodies)
            {
                // Only bodies whose network view is still valid are destroyed, so a body already
                // gone is skipped rather than destroyed twice.
                if (c != null && c.View != null && c.View.IsValid()) ZNetScene.instance.Destroy(c.gameObject);
            }
            Bodies.Clear();
            foreach (GameObject g in Made)
            {
                if (g != null) PilotKit.Remove(g);
            }
            Made.Clear();
            _body = null;
            _spawned = null;
            _big = null;
        }

        /// <summary>
        /// Builds one part entry at a local offset, with its Kind worked out from the prefab name
        /// rather than passed in.
        /// </summary>
        static ContraptionMath.Spec Spec(string prefab, float x, float y, float z)
        {
            return new ContraptionMath.Spec { Prefab = prefab, Kind = ContraptionMath.KindOf(prefab), X = x, Y = y, Z = z };
        }

        //A deck of floors two metres apart with a brace under each corner.
        static List<ContraptionMath.Spec> Cart(int across, int deep)
        {
            List<ContraptionMath.Spec> parts = new List<ContraptionMath.Spec>();
            for (int x = 0; x < across; x++)
            {
                for (int z = 0; z < deep; z++) parts.Add(Spec("wood_floor", x * 2f, 0f, z * 2f));
            }
            // Coordinate of the last floor on each axis; (across - 1) * 2, so 6 for four floors
            // across.
            float right = (across - 1) * 2f;
            float back = (deep - 1) * 2f;
            parts.Add(Spec("MP_Part_Hvel", -0.7f, -0.8f, -0.7f));
            parts.Add(Spec("MP_Part_Hvel", right + 0.7f, -0.8f, -0.7f));
            parts.Add(Spec("MP_Part_Hvel", -0.7f, -0.8f, back + 0.7f));
            parts.Add(Spec("MP_Part_Hvel", right + 0.7f, -0.8f, back + 0.7f));
            return parts;
        }

        static Contraption Make(List<ContraptionMath.Spec> parts, Vector3 at)
        {
            // Every spawn uses the shared _turn and the local player's ID.
            Contraption c = Contraptions.Spawn(parts, at, _turn, PilotKit.Me.GetPlayerID());
            if (c != null) Bodies.Add(c);
            return c;
        }

        /// <summary>
        /// Keeps x and z and puts y at the ground height plus up.
        /// </summary>
        static Vector3 Ground(Vector3 at, float up)
        {
            at.y = ZoneSystem.instance.GetGroundHeight(at) + up;
            return at;
        }

        static IEnumerator Setup(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // Waits for the character to be on land before the bag is cleared and the area around
            // it emptied.
            yield return PilotDev5.OnLand(c);
            PilotKit.ClearBag();
            PilotKit.Heal(p);
            PilotDev5.ClearAround(p.transform.position, 50f, p);
            // Schematics left from an earlier run are removed so Save and Scroll start from
            // nothing.
            Autobuild.Delete(p, Name);
            Autobuild.Delete(p, BigName);
            Vector3 look = p.transform.forward;
            // Flattening the forward vector before normalizing keeps _turn a pure yaw, so bodies
            // are not tilted when the player looks up or down.
            look.y = 0f;
            look.Normalize();
            _turn = Quaternion.LookRotation(look);
            // The spot is 8 metres ahead of the player and 1.2 above the ground.
            _spot = Ground(p.transform.position + look * 8f, 1.2f);
            //Growth around the build spot is cleared for the run.
            c.Put("spot", _spot.ToString("F1"));
            c.Put("cleared", PilotDev5.ClearGrowth(_spot, 32f));
            c.Put("part_limit", Autobuild.PartLimit);
            c.Put("size_limit", Autobuild.SizeLimit);
            c.Put("scroll_item", ObjectDB.instance.GetItemPrefab("MP_ConstructScroll") != null);
            c.Expect(Autobuild.On, "Autobuild is not on");
            // A part limit of 64 comes from the config set in All; the 32 size limit is only read
            // here, not set.
            c.Expect(Autobuild.PartLimit == 64 && Autobuild.SizeLimit == 32f, "the raised limits are not in force");
            c.Expect(ObjectDB.instance.GetItemPrefab("MP_ConstructScroll") != null, "no construct scroll item");
        }

        //Sixteen floors and four braces make a body of twenty parts.
        static IEnumerator Body(TestPilot.Check c)
        {
            // Cart(4, 4) gives 16 floors plus 4 braces, 20 parts.
            _body = Make(Cart(4, 4), _spot);
            // The two second wait comes before the count, collider and merged plank readings.
            yield return new WaitForSeconds(2f);
            c.Put("parts", _body != null ? _body.Count : -1);
            c.Put("colliders", Autobuild.Colliders(_body));
            c.Put("merged_planks", _body != null ? _body.Holders.FindAll(h => h != null && h.Merged).Count : -1);
            c.Expect(_body != null && _body.Count == 20, "the body does not hold 20 parts");
        }

        //Saving keeps the schematic on the character, a scroll item lands in
        //the bag with the parts riding in its custom data, and the console
        //load still finds the same file.
        static IEnumerator Save(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // Without the body from the previous step there is nothing to save, so the step stops
            // after the failed check.
            if (!c.Expect(_body != null, "no body")) yield break;
            string why;
            string stored = Autobuild.SaveBody(p, Name, _body, out why);
            yield return new WaitForSeconds(0.5f);
            ItemDrop.ItemData scroll = null;
            foreach (ItemDrop.ItemData d in p.GetInventory().GetAllItems())
            {
                // The last scroll in the bag whose stored name matches wins if there are several.
                if (Autobuild.IsScroll(d) && Autobuild.ScrollName(d) == Name) scroll = d;
            }
            List<ContraptionMath.Spec> canned = Autobuild.FromProfile(p, Name);
            // The parts blob is read from the scroll's custom data under the key MP_ab_parts; with
            // no scroll or no key the empty string is used.
            string data = scroll != null && scroll.m_customData.TryGetValue("MP_ab_parts", out string blob) ? blob : "";
            c.Put("stored", stored);
            c.Put("why", why);
            c.Put("said", Autobuild.LastSaid);
            c.Put("in_profile", canned != null ? canned.Count : -1);
            c.Put("file", File.Exists(Contraptions.FileOf(Name)));
            c.Put("scroll", scroll != null);
            c.Put("scroll_parts", ContraptionMath.Decode(data).Count);
            c.Put("listed", Autobuild.Names(p).Contains(Name));
            c.Expect(stored == Name, "the schematic was not saved under its name");
            c.Expect(canned != null && canned.Count == 20, "the character does not hold the 20 part schematic");
            c.Expect(scroll != null, "no construct scroll in the bag");
            c.Expect(ContraptionMath.Decode(data).Count == 20, "the scroll does not carry the parts");
            // Reads the same schematic back from disk by name, separately from the character
            // profile checked above.
            List<ContraptionMath.Spec> disk = Contraptions.Load(Name);
            c.Expect(disk != null && disk.Count == 20, "the console load does not find it");
        }

        //Reading the scroll names the schematic, puts it back on the list and
        //leaves the scroll in the bag, and reading it again replaces nothing.
        static IEnumerator Scroll(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            ItemDrop.ItemData scroll = null;
            foreach (ItemDrop.ItemData d in p.GetInventory().GetAllItems())
            {
                // Any scroll is taken here, not only one named for this schematic; the bag was
                // cleared in Setup, so the one from Save is expected.
                if (Autobuild.IsScroll(d)) scroll = d;
            }
            if (!c.Expect(scroll != null, "no scroll to read")) yield break;
            // Deleting first means the schematic can only be found again if reading the scroll
            // restores it; gone records that the delete worked.
            Autobuild.Delete(p, Name);
            bool gone = Autobuild.Find(p, Name) == null;
            // Reads the scroll through the normal use-item path, as a player would.
            p.UseItem(p.GetInventory(), scroll, true);
            yield return new WaitForSeconds(0.5f);
            List<ContraptionMath.Spec> back = Autobuild.Find(p, Name);
            c.Put("gone_before", gone);
            c.Put("said", Autobuild.LastSaid);
            c.Put("back", back != null ? back.Count : -1);
            c.Put("scroll_kept", p.GetInventory().ContainsItem(scroll));
            c.Put("tooltip", PilotKit.Plain(ItemDrop.ItemData.GetTooltip(scroll, 1, false, 1f, -1, false)));
            c.Expect(gone, "the delete left the schematic behind");
            c.Expect(back != null && back.Count == 20, "reading the scroll did not add the schematic");
            c.Expect(p.GetInventory().ContainsItem(scroll), "reading used the scroll up");
            // A second read goes straight through Autobuild.Read; its result is only logged.
            string again = Autobuild.Read(p, scroll);
            c.Put("read_again", again);
            // Counts listed names that begin with the schematic name, ignoring case, so a second
            // copy saved under a longer name that starts with it is caught as well.
            c.Expect(Autobuild.Names(p).FindAll(n => n.StartsWith(Name, StringComparison.OrdinalIgnoreCase)).Count == 1,
                "reading it twice made a second copy");
        }

        static void Snap(string name, TestPilot.Check c)
        {
            string file = Path.Combine(PilotDev5.ShotDir(), name + "_" + TestPilot.Instance.Tag + ".png");
            // ScreenCapture is looked up by assembly-qualified name through reflection; if the
            // type or method is not found the null checks skip the capture, but the file path is
            // still logged.
            Type shot = Type.GetType("UnityEngine.ScreenCapture, UnityEngine.ScreenCaptureModule");
            shot?.GetMethod("CaptureScreenshot", new[] { typeof(string) })?.Invoke(null, new object[] { file });
            c.Put("shot_" + name, file);
        }

        //The menu opens with the schematic listed, holds the game input while
        //open, and closes again.
        static IEnumerator Menu(TestPilot.Check c)
        {
            AutobuildPanel.Open();
            yield return new WaitForSeconds(1f);
            // The panel object is looked up by name while it is open so the later check can tell
            // it really exists.
            GameObject panel = GameObject.Find("CysaRa_AutobuildPanel");
            c.Put("open", AutobuildPanel.IsOpen);
            c.Put("rows", AutobuildPanel.Rows);
            c.Put("blocking", Ui.Busy());
            // Waiting for the end of the frame lets the open panel be drawn before the screenshot
            // is taken.
            yield return new WaitForEndOfFrame();
            Snap("autobuild_menu", c);
            // Real-time wait, unaffected by game time scale, gives the capture time to finish
            // before the panel closes.
            yield return new WaitForSecondsRealtime(1f);
            c.Expect(AutobuildPanel.IsOpen && panel != null, "the Autobuild panel did not open");
            c.Expect(AutobuildPanel.Rows >= 1, "the panel shows no schematic");
            c.Expect(Ui.Busy(), "the open panel does not hold the game input");
            AutobuildPanel.Close();
            yield return new WaitForSeconds(0.3f);
            c.Expect(!AutobuildPanel.IsOpen, "the panel did not close");
        }

        //Build on a schematic makes the ghost of the same machine: every part
        //shown, no collider, and a camera on it.
        static IEnumerator Ghost(TestPilot.Check c)
        {
            _ = PilotKit.Me;
            AutobuildPanel.Open();
            yield return new WaitForSeconds(0.3f);
            // Spawn is called for the schematic saved and restored in the earlier steps, after the
            // panel has had 0.3 seconds to open.
            AutobuildPanel.Spawn(Name);
            // Twenty frames pass before the ghost is read.
            for (int i = 0; i < 20; i++) yield return null;
            GameObject g = Autobuild.Ghost;
            c.Put("placing", Autobuild.Placing);
            c.Put("panel_closed", !AutobuildPanel.IsOpen);
            c.Put("ghost_parts", g != null ? g.transform.childCount : -1);
            c.Put("ghost_colliders", g != null ? g.GetComponentsInChildren<Collider>(true).Length : -1);
            c.Put("ghost_renderers", g != null ? g.GetComponentsInChildren<Renderer>(true).Length : -1);
            c.Put("ghost_valid", Autobuild.GhostValid);
            c.Put("ghost_why", Autobuild.GhostWhy);
            c.Put("ghost_at", g != null ? g.transform.position.ToString("F1") : "none");
            c.Expect(g != null, "the Build button made no ghost");
            // One child per part is expected, so 20 children for the 20 part schematic.
            c.Expect(g != null && g.transform.childCount == 20, "the ghost does not show all 20 parts");
            c.Expect(g != null && g.GetComponentsInChildren<Collider>(true).Length == 0, "the ghost has colliders");
            c.Expect(g != null && g.GetComponentsInChildren<Renderer>(true).Length > 0, "the ghost shows nothing");
            if (g != null) yield return PilotSoak.Vista("autobuild_ghost", g.transform.position, 35f, 14f, 6f, c);
        }

        //Twenty parts cost 32 wood, 8 nails and 16 fine wood. The character
        //has 37 wood and the 8 nails in the bag, a nearby chest holds 20 fine
        //wood, and the rest comes out of the chest.
        static IEnumerator Spawn(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // Stops the placement left running by Ghost and sets the payment flag before the bag
            // is refilled.
            Autobuild.Stop();
            Autobuild.PilotPays = true;
            PilotKit.ClearBag();
            // 37 wood and 8 nails are given; after paying 32 wood and 8 nails the bag should hold
            // 5 wood and 0 nails.
            PilotKit.Give("Wood", 37, 1);
            PilotKit.Give("BronzeNails", 8, 1);
            GameObject chest = PilotKit.Spawn("piece_chest_wood", PilotKit.Ahead(2f, -3f), 1);
            if (chest != null)
            {
                Made.Add(chest);
                // The chest is given the local player as creator.
                chest.GetComponent<Piece>()?.SetCreator(p.GetPlayerID(), UserInfo.GetLocalUser().UserId);
            }
            // The one second wait comes before the chest's Container is fetched and filled.
            yield return new WaitForSeconds(1f);
            Container box = chest != null ? chest.GetComponent<Container>() : null;
            // 20 fine wood go into the chest; paying 16 should leave 4, as the check below
            // expects.
            box?.GetInventory().AddItem("FineWood", 20, 1, 0, 0, "", false, false);
            // Chest crafting is switched on only after the chest is filled, and switched off again
            // before Broke.
            PilotKit.Cfg("8 - Containers", "Craft from nearby chests", true);
            yield return new WaitForSeconds(0.5f);
            foreach (KeyValuePair<string, int> kv in Contraptions.Cost(Autobuild.Find(p, Name)))
            {
                c.Put("cost_" + kv.Key, kv.Value);
            }
            // The copy is built 14 metres along the facing's sideways axis from the first body, on
            // the ground plus 1.2.
            Vector3 spawnAt = Ground(_spot + _turn * new Vector3(14f, 0f, 0f), 1.2f);
            string why;
            _spawned = Autobuild.PlaceAt(p, Name, spawnAt, _turn, out why);
            if (_spawned != null) Bodies.Add(_spawned);
            yield return new WaitForSeconds(2f);
            int woodLeft = PilotKit.CountOf("Wood");
            int nailsLeft = PilotKit.CountOf("BronzeNails");
            // The chest is counted by its localized item name, $item_finewood.
            int fineLeft = box != null ? box.GetInventory().CountItems("$item_finewood", -1, true) : -1;
            c.Put("why", why);
            c.Put("blocker", Autobuild.LastBlocker);
            c.Put("parts", _spawned != null ? _spawned.Count : -1);
            c.Put("colliders", Autobuild.Colliders(_spawned));
            c.Put("wood_left", woodLeft);
            c.Put("nails_left", nailsLeft);
            c.Put("fine_wood_left_in_chest", fineLeft);
            c.Put("estimate_ms", PilotKit.F(Autobuild.Estimate(_spawned)));
            c.Expect(_spawned != null, "the schematic did not build: " + why);
            c.Expect(_spawned != null && _spawned.Count == 20, "the built body does not hold 20 parts");
            c.Expect(woodLeft == 5 && nailsLeft == 0, "the bag did not pay 32 wood and 8 nails");
            c.Expect(fineLeft == 4, "the chest did not pay the 16 fine wood");
            // Twenty parts must end up with fewer than 12 colliders.
            c.Expect(_spawned != null && Autobuild.Colliders(_spawned) < 12, "the 20 part body has 12 or more colliders");
            PilotKit.Cfg("8 - Containers", "Craft from nearby chests", false);
            // Broke runs right after, with 5 wood and no nails in the bag and chest crafting
            // already off, so the build cannot be paid for.
            Broke(c);
        }

        //With the materials spent, a second build is refused and the reason
        //is given.
        static void Broke(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // Uses the spot on the other side, 14 metres the opposite way from the copy built in
            // Spawn.
            Vector3 spot = Ground(_spot + _turn * new Vector3(-14f, 0f, 0f), 1.2f);
            string why;
            Contraption second = Autobuild.PlaceAt(p, Name, spot, _turn, out why);
            if (second != null) Bodies.Add(second);
            c.Put("broke_why", why);
            // Passing needs both no body and a non-empty reason.
            c.Expect(second == null && !string.IsNullOrEmpty(why), "a second build went up with an empty bag");
        }

        //Two metres under the ground, and a spot on top of the standing body,
        //are both refused and nothing built.
        static IEnumerator Refused(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // The payment flag is turned off here.
            Autobuild.PilotPays = false;
            Vector3 buried = _spot + _turn * new Vector3(-14f, 0f, 0f);
            // Same sideways offset as Broke, but 2 metres below the ground height there.
            buried.y = ZoneSystem.instance.GetGroundHeight(buried) - 2f;
            string whyBuried;
            Contraption low = Autobuild.PlaceAt(p, Name, buried, _turn, out whyBuried);
            if (low != null) Bodies.Add(low);
            string whyIn;
            // The second try reuses the first body's own position and rotation; if that body is
            // missing no build is tried and inside stays null.
            Contraption inside = _body != null ? Autobuild.PlaceAt(p, Name, _body.transform.position, _body.transform.rotation, out whyIn) : null;
            if (inside != null) Bodies.Add(inside);
            yield return new WaitForSeconds(0.5f);
            c.Put("buried_why", whyBuried);
            c.Put("inside_said", Autobuild.LastSaid);
            // The buried spot must fail with the localized ab_buried text exactly, not just any
            // reason.
            c.Expect(low == null && whyBuried == Loc.T("ab_buried"), "a build inside the ground was not refused as buried");
            c.Expect(inside == null, "a build inside another body went up");
        }

        //Sixty four parts: the spawn and the rebuild are timed, the rebuild
        //finishes inside a 60 fps frame, and the frame cost estimate stays
        //under budget.
        static IEnumerator Big(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // Cart(6, 10) gives 60 floors plus 4 braces, 64 parts, matching the part limit set in
            // All.
            List<ContraptionMath.Spec> box = Cart(6, 10);
            c.Put("asked", box.Count);
            Vector3 boxAt = Ground(_spot + _turn * new Vector3(0f, 0f, 16f), 1.2f);
            // The stopwatch only covers the synchronous spawn call, not the two seconds that
            // follow.
            Stopwatch spawn = Stopwatch.StartNew();
            _big = Make(box, boxAt);
            spawn.Stop();
            yield return new WaitForSeconds(2f);
            if (!c.Expect(_big != null, "no 64 part body")) yield break;
            Stopwatch rebuild = Stopwatch.StartNew();
            _big.Rebuild();
            rebuild.Stop();
            float busy = 0f;
            int frames = 0;
            // Adds up unscaled frame times for about two seconds while counting frames; frame_ms
            // is their average, e.g. 2 seconds over 120 frames gives about 16.7 ms.
            for (float s = 0f; s < 2f; s += Time.unscaledDeltaTime)
            {
                busy += Time.unscaledDeltaTime;
                frames++;
                yield return null;
            }
            float estimate = Autobuild.Estimate(_big);
            c.Put("parts", _big.Count);
            c.Put("colliders", Autobuild.Colliders(_big));
            c.Put("mass", PilotKit.F(_big.GetComponent<Rigidbody>().mass));
            c.Put("spawn_ms", PilotKit.F((float)spawn.Elapsed.TotalMilliseconds));
            c.Put("rebuild_ms", PilotKit.F((float)rebuild.Elapsed.TotalMilliseconds));
            c.Put("frame_ms", PilotKit.F(frames > 0 ? busy * 1000f / frames : -1f));
            c.Put("estimate_ms", PilotKit.F(estimate));
            //The big body is saved as a schematic on the character too.
            string bigWhy;
            string bigStored = Autobuild.SaveBody(p, BigName, _big, out bigWhy);
            c.Put("big_saved", bigStored ?? bigWhy);
            c.Expect(_big.Count == 64, "the body does not hold 64 parts");
            c.Expect(Autobuild.Colliders(_big) < 12, "the 64 part body has 12 or more colliders");
            // 16.7 ms is one frame at 60 frames a second, 1000 / 60.
            c.Expect(rebuild.Elapsed.TotalMilliseconds < 16.7, "rebuilding 64 parts took longer than a frame");
            c.Expect(AutobuildMath.UnderBudget(estimate), "the frame cost estimate is over budget");
            // The rigidbody mass must stay at or below 4000, with a small allowance for float
            // error.
            c.Expect(_big.GetComponent<Rigidbody>().mass <= 4000.01f, "the body mass is over the cap");
        }

        //One loose piece placed in the world, owned by the local player.
        static GameObject Build(string prefab, Vector3 at, Quaternion turn)
        {
            // An unknown prefab gives null; the piece is created with a plain Instantiate and
            // added to Made for Cleanup.
            GameObject p = PilotKit.Prefab(prefab);
            if (p == null) return null;
            GameObject g = UnityEngine.Object.Instantiate(p, at, turn);
            g.GetComponent<Piece>()?.SetCreator(PilotKit.Me.GetPlayerID(), UserInfo.GetLocalUser().UserId);
            Made.Add(g);
            return g;
        }

        //Standing by the body of 64, a floor glued on from nearby is refused
        //as full by the server and the piece stays where it is.
        static IEnumerator Full(TestPilot.Check c)
        {
            // The big body must still have a valid network view, since its ZDO id is sent with the
            // glue request.
            if (!c.Expect(_big != null && _big.View != null && _big.View.IsValid(), "no big body")) yield break;
            Transform body = _big.transform;
            //The extra floor goes one floor width past the edge of the body.
            Vector3 floor = body.TransformPoint(new Vector3(-2f, 0f, 0f));
            GameObject extra = Build("wood_floor", floor, body.rotation);
            // The floor's ZDO id is what the glue request names, so a floor without a network
            // object stops the step.
            ZNetView extraView = extra != null ? extra.GetComponent<ZNetView>() : null;
            if (!c.Expect(extraView != null && extraView.GetZDO() != null, "no extra floor")) yield break;
            ZDOID extraId = extraView.GetZDO().m_uid;
            Vector3 pos = extra.transform.position;
            Quaternion rot = extra.transform.rotation;
            Player p = PilotKit.Me;
            // The player stands at a point in the big body's local space, on the ground plus 0.3,
            // turned to face the extra floor.
            Vector3 standAt = Ground(body.TransformPoint(new Vector3(-6f, 0f, 2f)), 0.3f);
            p.TeleportTo(standAt, Quaternion.LookRotation(pos - standAt), false);
            yield return new WaitForSeconds(2f);
            c.Put("stand_gap", PilotKit.F(Vector3.Distance(p.transform.position, pos)));
            // Both message fields are emptied first, so the check reads only what this request
            // produces.
            GrabCarry.LastSaid = "";
            Contraptions.LastSaid = "";
            // The same position and rotation are sent twice, so the glue target is where the floor
            // already lies.
            Contraptions.AskGlue(++_request, extraId, pos, rot, pos, rot, _big.View.GetZDO().m_uid);
            yield return new WaitForSeconds(3f);
            c.Put("parts_after", _big.Count);
            c.Put("said", Contraptions.LastSaid + " " + GrabCarry.LastSaid);
            // Finding the floor by its ZDO id afterwards shows it was not absorbed or destroyed.
            c.Put("floor_still_loose", ZNetScene.instance.FindInstance(extraId) != null);
            c.Expect(Contraptions.LastSaid == "ab_full", "the server did not refuse the 65th part as full");
            c.Expect(_big.Count == 64, "a 65th part glued on");
            c.Expect(ZNetScene.instance.FindInstance(extraId) != null, "the 65th floor vanished");
        }

        //Close shots of the built machine and of the big body.
        static IEnumerator Shots(TestPilot.Check c)
        {
            // The built copy is preferred; if Spawn built nothing, the first body is shot instead.
            Contraption body = _spawned != null ? _spawned : _body;
            if (body != null)
            {
                // Bounds start at the body origin with a 1 metre box and grow over every renderer,
                // so the camera centres on the drawn machine.
                Bounds bounds = new Bounds(body.transform.position, Vector3.one);
                foreach (Renderer r in body.GetComponentsInChildren<Renderer>()) bounds.Encapsulate(r.bounds);
                // Camera distance is the bounds extent length times 1.6 held between 8 and 30,
                // e.g. extents of 10 give 16 and extents of 3 give 8.
                yield return PilotSoak.Vista("autobuild_machine", bounds.center, 35f,
                    Mathf.Clamp(bounds.extents.magnitude * 1.6f, 8f, 30f), 4f, c);
                yield return PilotSoak.Vista("autobuild_machine_side", bounds.center, 110f,
                    Mathf.Clamp(bounds.extents.magnitude * 1.6f, 8f, 30f), 3f, c);
            }
            if (_big != null)
            {
                yield return PilotSoak.Vista("autobuild_big", _big.transform.position, 35f, 26f, 10f, c);
            }
            // The check comes last so the shots of the big body are still taken when no machine
            // exists.
            c.Expect(body != null, "no machine to shoot");
        }
    }
}
