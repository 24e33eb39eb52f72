/*
 * Checks, in a running game, how carried weapons are drawn on the player's body, as a suite of
 * coroutines that TestPilot runs under the key "carried4". Suite reads the item lists from
 * environment variables, runs six checks in a fixed order, then clears the left off list, turns
 * the feature off and ends the debug time of day. Setup builds a shared bag in Given and dresses
 * the player, and Order, Capes, Swim and Ride run it again only when Given is empty or the body
 * has no CarriedOnBodyShown. Each check reads what the body published in its ZDO and what is
 * drawn, measures model boxes in the body's frame against the measured slot positions, records the
 * numbers with Put, and takes frames through PilotSoak.Vista. Ride ends by clearing the bag, and
 * Tips gives its own two items.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Carried weapons show on the body in four places: two on the hips and two
    /// on the back. This pilot checks the arrangement from the real rest poses
    /// and the real model boxes, and takes frames of it for a person to judge.
    /// </summary>
    internal static class PilotCarried4
    {
        /// <summary>
        /// The suite key in TestPilot.Suites and the first argument of every t.Run below; the frame
        /// names use the same word as their prefix.
        /// </summary>
        private const string S = "carried4";
        /// <summary>
        /// The config section, and the two entries in it that the checks write through
        /// PilotKit.Cfg.
        /// </summary>
        private const string Section = "1 - Quality of Life";
        private const string On = "Carried weapons on the body";
        /// <summary>
        /// Set to "Bow" in Order and back to empty everywhere else.
        /// </summary>
        private const string LeftOff = "Carried weapons left off the body";
        /// <summary>
        /// Maps each name from _items to the ItemData that Setup handed out, compared ordinally.
        /// Only successful gives are stored, and an empty map is the signal for a later check to
        /// run Setup again.
        /// </summary>
        private static readonly Dictionary<string, ItemDrop.ItemData> Given = new Dictionary<string, ItemDrop.ItemData>(StringComparer.Ordinal);

        // the four slots carried weapons are published under
        private const int RightHip = 4;
        /// <summary>
        /// Hips are 4 and 5 and backs are 6 and 7. SlotOfObject returns 0 when it finds no slot,
        /// which lands in the default case of Bounds.
        /// </summary>
        private const int LeftHip = 5;
        private const int InnerBack = 6;
        private const int OuterBack = 7;

        /// <summary>
        /// Reads the private list of shoulder item instances. Cape counts the drawn renderers under
        /// each entry to tell whether the cape is still shown.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, List<GameObject>> CapeShown = AccessTools.FieldRefAccess<VisEquipment, List<GameObject>>("m_shoulderItemInstances");

        // private in VisEquipment: the LOD group of the body
        private static readonly AccessTools.FieldRef<VisEquipment, LODGroup> BodyLod = SafeAccess.FieldRef<VisEquipment, LODGroup>("m_lodGroup");

        // private bool, true while the game draws the body for this character.
        private static readonly AccessTools.FieldRef<Character, bool> GameShows = SafeAccess.FieldRef<Character, bool>("m_lodVisible");

        // private float, how far the game camera stands off the player
        private static readonly AccessTools.FieldRef<GameCamera, float> Zoom = SafeAccess.FieldRef<GameCamera, float>("m_distance");

        /// <summary>
        /// The furthest, in body units, that the top back item may stand behind the back face.
        /// Stack checks the outer item's distance against it.
        /// </summary>
        internal const float TopMost = 0.13f;

        /// <summary>
        /// Must run before TestPilot can find the suite; it replaces any earlier entry under the
        /// same key.
        /// </summary>
        internal static void Register() { TestPilot.Suites[S] = Suite; }

        /// <summary>
        /// Reads a comma list from an environment variable, or from the fallback when the variable
        /// is unset or empty. Empty entries are dropped before trimming, so "a, b,,c" gives a, b
        /// and c, but an entry of only spaces survives as an empty string.
        /// </summary>
        private static string[] List(string name, string fallback)
        {
            var raw = Environment.GetEnvironmentVariable(name);
            if (string.IsNullOrEmpty(raw)) { raw = fallback; }
            return raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray();
        }

        /// <summary>
        /// The legend weapon's prefab name; Suite fills it in and Four reports whether it is shown.
        /// </summary>
        private static string _legend = "";

        // The mixed bag the dress tests give.
        private static string[] _items;

        /// <summary>
        /// Runs the six checks one after another, each passed to t.Run with its own description and
        /// number. The cleanup after the last check undoes the config and time of day that Setup,
        /// Tips and PilotDev5.Day change.
        /// </summary>
        private static IEnumerator Suite(TestPilot t)
        {
            // A null variable becomes "" here, so unset and empty both fall to the default name on
            // the next line.
            _legend = System.Environment.GetEnvironmentVariable("MP_CARRIED_LEGEND") ?? "";
            if (_legend.Length == 0) { _legend = "MP_Legend_Stormgrinder"; }
            // The legend is added only to the fallback list, which then holds eight names. When
            // MP_CARRIED_ITEMS is set, the legend is in the bag only if that list names it.
            _items = List("MP_CARRIED_ITEMS", "SwordIron,AxeBronze,Battleaxe,SpearBronze,BowFineWood,ShieldWood,Hammer," + _legend);
            yield return t.Run(S, "eight mixed weapons in the bag, exactly four show, each at its spot and none overlapping", Four, 180f);
            yield return t.Run(S, "the last one held goes first, the left off list is kept, holstered gear stays inside the four", Order, 180f);
            yield return t.Run(S, "the cape stays shown with carried weapons on, and the top item on the back lies as close as the one under it", Capes, 180f);
            yield return t.Run(S, "nothing shows while swimming", Swim, 240f);
            yield return t.Run(S, "nothing shows while riding", Ride, 180f);
            yield return t.Run(S, "a spear and an atgeir on the back point their tips up, as the game carries them", Tips, 120f);
            PilotKit.Cfg(Section, LeftOff, "");
            PilotKit.Cfg(Section, On, false);
            if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = false; }
        }

        internal static CarriedOnBodyShown Shown(Player p)
        {
            // Null for a null player, or for a player without the component; callers treat null as
            // "nothing set up".
            return p == null ? null : p.GetComponent<CarriedOnBodyShown>();
        }

        // what this body has written down for the others, straight from its ZDO
        internal static string Published(Player p)
        {
            // Returns "" when there is no player, the view is invalid or there is no ZDO. Nothing
            // checks for "-" as the hidden mark, so a missing ZDO reads as a failure there, not as
            // hidden.
            var view = p != null ? p.GetComponent<ZNetView>() : null;
            var z = view != null && view.IsValid() ? view.GetZDO() : null;
            return z == null ? "" : z.GetString(CarriedOnBody.ShownKey, "");
        }

        private static string NameOf(int hash)
        {
            // Falls back to the hash printed with the invariant culture when ObjectDB is missing
            // or does not know the hash.
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
            return prefab != null ? prefab.name : hash.ToString(CultureInfo.InvariantCulture);
        }

        // the weapon in every published slot, so a failure names each one
        internal static Dictionary<int, string> SlotNames(Player p)
        {
            // Each unpacked row has the slot in [0] and the item hash in [1]. A later row for the
            // same slot overwrites the earlier name.
            var out_ = new Dictionary<int, string>();
            foreach (var row in CarriedMath.Unpack(Published(p)))
            {
                string name;
                // -1 stands for the right hand item and -2 for the left. They are named "held
                // <prefab>", or "held ?" when the hidden hand field is empty, and Order counts
                // that prefix.
                if (row[1] == -1 || row[1] == -2)
                {
                    // no hash for a held item, so read the hidden hand item
                    var held = Traverse.Create(p).Field(row[1] == -1 ? "m_hiddenRightItem" : "m_hiddenLeftItem").GetValue<ItemDrop.ItemData>();
                    name = "held " + (held != null && held.m_dropPrefab != null ? held.m_dropPrefab.name : "?");
                }
                else { name = NameOf(row[1]); }
                out_[row[0]] = name;
            }
            return out_;
        }

        internal static string Describe(Dictionary<int, string> names)
        {
            // Sorts by slot number before joining, so {5:AxeBronze, 4:SwordIron} prints the slot 4
            // word with SwordIron first, and two descriptions of the same layout compare equal as
            // text.
            return string.Join(", ", names.OrderBy(x => x.Key).Select(x => CarriedMath.SlotWord(x.Key) + "=" + x.Value).ToArray());
        }

        // an active object with a renderer that draws, particles aside
        internal static bool Lit(GameObject go)
        {
            // Inactive children are not searched. Particle renderers do not count, so an effect
            // alone does not make an object count as drawn.
            if (go == null || !go.activeInHierarchy) { return false; }
            foreach (var r in go.GetComponentsInChildren<Renderer>(false))
            {
                if (r.enabled && !(r is ParticleSystemRenderer)) { return true; }
            }
            return false;
        }

        // Every drawn weapon on this body: the shown items and the held pair
        // going back to the body.
        private static List<GameObject> Showing(Player p)
        {
            // Collects the shown items that pass Lit, plus the right and left held items that
            // HeldBack returns, when they are drawn. Bounds, Grouped, Nothing and the count checks
            // all rely on this list.
            var showing = new List<GameObject>();
            var shown = Shown(p);
            if (shown != null)
            {
                showing.AddRange(shown.Items.Where(Lit));
            }
            var view = p.GetComponent<VisEquipment>();
            foreach (var usesRight in new[] { true, false })
            {
                var go = CarriedOnBody.HeldBack(view, usesRight);
                if (Lit(go)) { showing.Add(go); }
            }
            return showing;
        }

        private static bool BoxOf(Transform root, GameObject go, out CarriedBox box)
        {
            // The product maps the object's local space into the player's local space, so every
            // live box shares the player's frame.
            return BoxIn(root.worldToLocalMatrix * go.transform.localToWorldMatrix, go, out box);
        }

        // the model box the game would measure for its own frames, read through any
        // placement. The frame and the mesh must rotate together when a frame turns;
        // otherwise the local sides stop lining up with the world ones.
        internal static bool BoxIn(Matrix4x4 m, GameObject go, out CarriedBox box)
        {
            // Tight gives a rotation q and the low and high corners of the mesh in that rotated
            // frame. Multiplying m by the rotation turns its columns into the box's axes in the
            // target frame. Their lengths carry any scale, so the half sizes are multiplied by
            // them and the axes are normalised. For example, lo (0,0,0), hi (0.2,1,0.1) and an x
            // column of length 2 give half.x = 0.1 × 2 = 0.2.
            box = new CarriedBox();
            Quaternion q; Vector3 lo; Vector3 hi;
            // Returns false with an empty box when Tight cannot measure the object; callers treat
            // that as a failure to measure.
            if (!CarriedOnBody.Tight(go.transform, out q, out lo, out hi)) { return false; }
            m = m * Matrix4x4.Rotate(q);
            var x = (Vector3)m.GetColumn(0); var y = (Vector3)m.GetColumn(1); var z = (Vector3)m.GetColumn(2);
            // MultiplyPoint3x4 ignores the projective row, which is right for rigid and scaled
            // placements.
            var mid = m.MultiplyPoint3x4((lo + hi) * 0.5f);
            var half = (hi - lo) * 0.5f;
            box.Center = V(mid);
            box.AxisX = V(x.normalized); box.AxisY = V(y.normalized); box.AxisZ = V(z.normalized);
            box.Half = new CarriedVec(half.x * x.magnitude, half.y * y.magnitude, half.z * z.magnitude);
            return true;
        }

        private static CarriedVec V(Vector3 v) { return new CarriedVec(v.x, v.y, v.z); }

        internal static string F3(CarriedVec v) { return PilotKit.F(v.X) + " " + PilotKit.F(v.Y) + " " + PilotKit.F(v.Z); }

        /// <summary>
        /// Items and Slots are parallel lists, so the index of the object in Items gives its slot.
        /// Held items are not in Items and are matched by identity against the two HeldBack
        /// objects.
        /// </summary>
        private static int SlotOfObject(Player p, GameObject go)
        {
            var shown = Shown(p);
            if (shown == null) { return 0; }
            var i = shown.Items.IndexOf(go);
            if (i >= 0) { return shown.Slots[i]; }
            // a held item going back to the body
            var view = p.GetComponent<VisEquipment>();
            if (go == CarriedOnBody.HeldBack(view, true)) { return shown.HeldRightSlot; }
            if (go == CarriedOnBody.HeldBack(view, false)) { return shown.HeldLeftSlot; }
            return 0;
        }

        // every piece of carried gear: measured, seated and kept off its neighbours
        private static void Bounds(TestPilot.Check c, Player p, string tag)
        {
            // Each drawn item is measured twice: in the player's frame, for the overlap checks,
            // and in its parent's frame moved by its slot origin, for the placement checks against
            // the body numbers. Back items are then checked as a stack and for crossing, every
            // other pair for overlap, and slot use and LOD grouping last.
            var showing = Showing(p);
            var shown = Shown(p);
            var boxes = new List<CarriedBox>();
            var nameByBox = new List<int>();

            // the two back items in the body's frame, for the stacking check
            var backs = new Dictionary<int, CarriedBox>();
            // the two back instances themselves, for the crossing check below
            var backInst = new Dictionary<int, GameObject>();
            foreach (var go in showing)
            {
                CarriedBox b;
                // Skipping here leaves the item out of boxes and nameByBox, so an unmeasured item
                // is never tested for overlap.
                if (!BoxOf(p.transform, go, out b)) { c.Fail(tag + ": could not measure " + go.name); continue; }
                var slot = SlotOfObject(p, go);
                boxes.Add(b);
                nameByBox.Add(slot);
                var name = CarriedMath.SlotWord(slot);
                c.Put(tag + "_live_" + name, "centre " + F3(b.Center) + " half " + F3(b.Half) + " " + go.name);

                Transform under = go.transform.parent;
                CarriedBox body;
                // The parent's local frame, shifted by the slot's origin, is the frame in which
                // Body.HipX, BackY and BackZ are given, so the sides read here compare directly
                // with them.
                if (under == null || !BoxIn(Matrix4x4.Translate(CarriedOnBody.Origin(shown, slot))
                    * under.worldToLocalMatrix * go.transform.localToWorldMatrix, go, out body))
                {
                    c.Fail(tag + ": " + go.name + " hangs on nothing"); continue;
                }
                // Carried gear keeps 1.5 cm off the body, plus 2 cm more over a cape. With a cape
                // and HipX = 0.2, the right hip item's low x must reach at least 0.2 + 0.035 −
                // 0.005 = 0.23, where 0.005 is slack.
                var gap = 0.015f + (shown.Cape ? 0.02f : 0f);
                c.Put(tag + "_body_" + name, "centre " + F3(body.Center)
                    + " low z " + PilotKit.F(body.Low(new CarriedVec(0, 0, 1))) + " high z " + PilotKit.F(body.High(new CarriedVec(0, 0, 1)))
                    + " low x " + PilotKit.F(body.Low(new CarriedVec(1, 0, 0))) + " high x " + PilotKit.F(body.High(new CarriedVec(1, 0, 0)))
                    + " low y " + PilotKit.F(body.Low(new CarriedVec(0, 1, 0))) + " top y " + PilotKit.F(body.High(new CarriedVec(0, 1, 0)))
                    + " under " + under.name);

                switch (slot)
                {
                    case RightHip:
                        // Right of the centre line by over 0.12 and below the back height.
                        c.Expect(body.Center.X > 0.12f && body.Center.Y < shown.Body.BackY,
                            tag + ": the right hip item is not at the right hip, " + F3(body.Center));
                        c.Expect(body.Low(new CarriedVec(1, 0, 0)) >= shown.Body.HipX + gap - 0.005f,
                            tag + ": the right hip item reaches into the hip");
                        break;
                    case LeftHip:
                        c.Expect(body.Center.X < -0.12f && body.Center.Y < shown.Body.BackY,
                            tag + ": the left hip item is not at the left hip, " + F3(body.Center));
                        // The left hip is the mirror image: its highest x must stay at or left of
                        // −HipX − gap, with the same slack.
                        c.Expect(body.High(new CarriedVec(1, 0, 0)) <= -shown.Body.HipX - gap + 0.005f,
                            tag + ": the left hip item reaches into the hip");
                        break;
                    case InnerBack:
                    case OuterBack:
                        // A back item must lie behind the back plane, within 5 cm of the centre
                        // line and above 0.8 in height.
                        c.Expect(body.Center.Z < shown.Body.BackZ && Mathf.Abs(body.Center.X) < 0.05f && body.Center.Y > 0.8f,
                            tag + ": the " + name + " item is not on the back, " + F3(body.Center));
                        // Larger z is toward the front, so the item's front side must stay the gap
                        // clear behind BackZ.
                        c.Expect(body.High(new CarriedVec(0, 0, 1)) <= shown.Body.BackZ - gap + 0.005f,
                            tag + ": the " + name + " item reaches into the back");
                        // Kept by slot for Stack and for the crossing check; a second item on the
                        // same slot would overwrite the first.
                        backs[slot] = body;
                        backInst[slot] = go;
                        break;
                    default:
                        // Reached for slot 0, which SlotOfObject returns when the object is
                        // neither a shown item nor a held one.
                        c.Fail(tag + ": " + go.name + " shows without a slot");
                        break;
                }
            }

            // the two backs together
            Stack(c, shown, backs, tag);

            // the two back instances must not cross each other, measured in the
            // frame of the back anchor
            if (shown != null && shown.Back != null
                && backInst.TryGetValue(InnerBack, out var innerInst)
                && backInst.TryGetValue(OuterBack, out var outerInst))
            {
                // Both back instances are measured in the back anchor's frame, shifted by the
                // inner back slot's origin.
                PilotBackOrder.Crossing(c, Matrix4x4.Translate(CarriedOnBody.Origin(shown, InnerBack))
                    * shown.Back.worldToLocalMatrix, innerInst, outerInst, tag);
            }

            // nothing overlaps another, and every slot is used once
            var overlaps = 0;
            // Every pair is tested once in the player's frame. Back pairs are skipped because
            // stacked back items are meant to touch.
            for (var i = 0; i < boxes.Count; i++)
            {
                for (var j = i + 1; j < boxes.Count; j++)
                {
                    // the two back items are checked by the stacking and crossing
                    // checks above, not against each other here
                    if (CarriedMath.IsBack(nameByBox[i]) && CarriedMath.IsBack(nameByBox[j])) { continue; }
                    if (!CarriedMath.Overlap(boxes[i], boxes[j])) { continue; }
                    overlaps++;
                    c.Fail(tag + ": " + CarriedMath.SlotWord(nameByBox[i]) + " overlaps " + CarriedMath.SlotWord(nameByBox[j]));
                }
            }
            c.Put(tag + "_overlaps", overlaps);
            // Equal counts mean no slot repeats. Two items that both fell to slot 0 also count as
            // a shared slot.
            c.Put(tag + "_slots_distinct", nameByBox.Distinct().Count() == nameByBox.Count);
            c.Expect(nameByBox.Distinct().Count() == nameByBox.Count, tag + ": two items share a slot");

            // Run last, so the LOD check sees the same Showing list that was just measured.
            Grouped(c, p, tag);
        }

        // The two back items stacked: the top item may stand off the back no more
        // than the item under it plus that item's own depth and a little slack,
        // and never more than TopMost.
        private static void Stack(TestPilot.Check c, CarriedOnBodyShown shown, Dictionary<int, CarriedBox> backs, string tag)
        {
            CarriedBox inner, outer;
            // Does nothing unless both back slots were measured.
            if (!backs.TryGetValue(InnerBack, out inner) || !backs.TryGetValue(OuterBack, out outer)) { return; }
            var z = new CarriedVec(0, 0, 1);
            // face is the back plane moved back by the same gap that Bounds uses, so distances are
            // measured from where a back item may first sit.
            var face = shown.Body.BackZ - 0.015f - (shown.Cape ? 0.02f : 0f);
            // How far each item's front side stands behind the face. Example: with BackZ −0.1 and
            // no cape, face is −0.115. An inner item from −0.18 to −0.13 gives toInner 0.015 and
            // innerThick 0.05, so allowed is 0.087, and an outer front at −0.2 gives toOuter
            // 0.085, which passes both limits.
            var toInner = face - inner.High(z);
            var innerThick = inner.High(z) - inner.Low(z);
            var toOuter = face - outer.High(z);

            // the allowed stacking is the item under's own depth plus the gap
            // kept off the back plus a few millimetres of slack
            var allowed = toInner + innerThick + 0.012f + 0.010f;
            c.Put(tag + "_stack", "inner off " + PilotKit.F(toInner) + " inner deep " + PilotKit.F(innerThick) + " outer off " + PilotKit.F(toOuter) + " allowed " + PilotKit.F(allowed));
            c.Expect(toOuter <= allowed,
                tag + ": the top item on the back stands " + PilotKit.F(toOuter) + " off the back, more than the lower one plus its depth, " + PilotKit.F(allowed));

            // and never further off the back than TopMost
            c.Expect(toOuter <= TopMost, tag + ": the top item on the back stands " + PilotKit.F(toOuter) + " off the back, over " + PilotKit.F(TopMost));
        }

        // Drawn by any camera of the body from anywhere near the player.
        private static bool BodySeen(Player p)
        {
            var view = p != null ? p.GetComponent<VisEquipment>() : null;
            // False when the player, the VisEquipment or the body model is missing.
            return view != null && view.m_bodyModel != null && view.m_bodyModel.isVisible;
        }

        // the renderers the body's own LOD group decides for
        private static HashSet<Renderer> InBodyGroup(Player p, out LODGroup group)
        {
            // Returns an empty set and a null group when there is no VisEquipment, the private
            // field could not be bound, or it holds no group. Null entries in the LOD lists are
            // skipped.
            var set = new HashSet<Renderer>();
            var view = p != null ? p.GetComponent<VisEquipment>() : null;
            group = view != null && BodyLod != null ? BodyLod(view) : null;
            if (group == null) { return set; }
            foreach (var lod in group.GetLODs()) { if (lod.renderers != null) { foreach (var r in lod.renderers) { if (r != null) { set.Add(r); } } } }
            return set;
        }

        // The game's own camera reading: the distance, the zoom, the clip,
        // whether the game is rendering the character at all and where the
        // player is looking.
        private static string View(Player p)
        {
            // Only builds a line of text for Put and Note. Each part prints "?" or "none" when its
            // object or private field is unavailable, so this never stops a check.
            var gc = GameCamera.instance;
            var cam = gc != null ? gc.GetComponent<Camera>() : null;
            var dist = gc != null ? PilotKit.F(Vector3.Distance(gc.transform.position, p.transform.position)) + " m from the feet" : "none";
            var zoom = gc != null && Zoom != null ? PilotKit.F(Zoom(gc)) : "?";
            var near = cam != null ? PilotKit.F(cam.nearClipPlane) : "?";
            var shows = GameShows != null ? GameShows(p).ToString() : "?";
            var up = p.m_eye != null ? PilotKit.F(p.m_eye.forward.y) : "?";
            return "camera " + dist + ", zoom " + zoom + ", near clip " + near + ", camera running " + (gc != null && gc.enabled)
                + ", look up " + up + ", game shows the body " + shows + ", body drawn " + BodySeen(p)
                + ", window focused " + Application.isFocused;
        }

        // Face ahead, pull the camera back to at least 4 m and wait a few frames
        // until the body is drawn, so a pose the game is still settling does not
        // get measured.
        private static IEnumerator Steady(Player p)
        {
            // Faces the player's own forward first, so every measurement starts from the same
            // facing.
            PilotKit.Aim(p.transform.forward);
            var gc = GameCamera.instance;
            // Raises the camera distance to at least 4 and then clamps it into the camera's own
            // range. A distance of 2.5 with a range of 1 to 6 becomes 4, but a maximum of 3 caps
            // it at 3.
            if (gc != null && Zoom != null) { Zoom(gc) = Mathf.Clamp(Mathf.Max(Zoom(gc), 4f), gc.m_minDistance, gc.m_maxDistance); }
            // Waits up to eight times 0.25 s. It leaves early only from the second wait on, so it
            // always waits at least 0.5 s and at most 2 s.
            for (var s = 0; s < 8; s++)
            {
                yield return new WaitForSeconds(0.25f);
                if (s >= 1 && BodySeen(p)) { break; }
            }
        }

        // With a cape worn: the cape is still drawn while carried weapons show,
        // and the carried weapons know the cape is worn so they sit over it.
        private static void Cape(TestPilot.Check c, Player p, string tag)
        {
            var view = p.GetComponent<VisEquipment>();
            var view2 = p.GetComponent<ZNetView>();
            var zdo = view2 != null && view2.IsValid() ? view2.GetZDO() : null;
            // The worn cape's hash as the game stores it in the ZDO; 0 means no shoulder item.
            var shoulder = zdo != null ? zdo.GetInt(ZDOVars.s_shoulderItem, 0) : 0;
            var instances = view != null ? CapeShown(view) : null;
            var shown = Shown(p);
            var body = InBodyGroup(p, out var lod);
            var drawn = 0; var seen = 0; var inBody = 0;
            var names = new List<string>();
            if (instances != null)
            {
                foreach (var go in instances)
                {
                    if (go == null || !go.activeInHierarchy) { continue; }
                    foreach (var r in go.GetComponentsInChildren<Renderer>(false))
                    {
                        // Unlike Lit, renderers with forceRenderingOff are also left out, so a
                        // cape that is hidden that way counts as not drawn.
                        if (!r.enabled || r.forceRenderingOff || r is ParticleSystemRenderer) { continue; }
                        drawn++;
                        if (r.isVisible) { seen++; }
                        if (body.Contains(r)) { inBody++; }
                        var bounds = r.bounds;
                        // The corners of the world bounds are printed in the player's frame, with
                        // the layer, so a hidden cape can be told apart from a cape on another
                        // layer.
                        names.Add(((UnityEngine.Object)r).name + " " + p.transform.InverseTransformPoint(bounds.min).ToString("F3")
                            + " to " + p.transform.InverseTransformPoint(bounds.max).ToString("F3")
                            + " layer " + LayerMask.LayerToName(r.gameObject.layer));
                    }
                }
            }

            // The printed statement first, before any check can stop this.
            var bodySeen = BodySeen(p);
            c.Put(tag + "_cape", "worn " + NameOf(shoulder) + " instances " + (instances != null ? instances.Count : 0) + " drawn " + drawn
                + " seen " + seen + " in the body LOD group " + inBody + " carried knows cape " + (shown != null && shown.Cape)
                + "; " + string.Join("; ", names.ToArray()));
            c.Put(tag + "_view", View(p));
            // Expect returns its result, so the remaining cape checks only run when a cape hash
            // was found.
            if (!c.Expect(shoulder != 0, tag + ": no cape is worn for the cape check")) { return; }
            c.Expect(drawn > 0, tag + ": the cape is hidden while carried weapons show");
            if (bodySeen) { c.Expect(seen > 0, tag + ": the cape is not drawn by any camera while the body and the carried weapons are"); }
            // When no camera drew the body, none could see the cape either, so
            // this is only noted and the vista shot is left to show it.
            else { c.Note(tag + ": the game drew no part of the body in the last frame (" + View(p) + "), so no camera could see the cape either; the vista shot shows it"); }
            // Carried gear reads the cape from shown.Cape, which also adds the extra 2 cm in the
            // gap in Bounds and Stack.
            c.Expect(shown != null && shown.Cape, tag + ": carried weapons do not know the cape is worn, so they do not sit over it");
        }

        // Every carried part has to be in the body's own LOD group (or in one of
        // its own), or it stays drawn when the game hides the body up close.
        private static void Grouped(TestPilot.Check c, Player p, string tag)
        {
            // A renderer that sits under some other LOD group is counted as handled by that group.
            // Renderers with no group, or under the body's own group, must appear in the body
            // group's LOD lists, or they are reported by name.
            HashSet<Renderer> body = InBodyGroup(p, out var group);
            // A body without a LOD group is only noted; nothing fails.
            if (group == null) { c.Put(tag + "_lod", "the body has no LOD group"); return; }
            var grouped = 0; var elsewhere = 0; var missing = new List<string>();
            foreach (var go in Showing(p))
            {
                foreach (var r in go.GetComponentsInChildren<Renderer>(false))
                {
                    if (!r.enabled || r is ParticleSystemRenderer) { continue; }
                    var own = r.GetComponentInParent<LODGroup>();
                    if (own != null && own != group) { elsewhere++; continue; }
                    if (body.Contains(r)) { grouped++; } else { missing.Add(go.name + "/" + r.name); }
                }
            }
            c.Put(tag + "_lod", "in the body LOD group " + grouped + ", in their own group " + elsewhere + ", left out " + missing.Count
                + (missing.Count > 0 ? ": " + string.Join(", ", missing.ToArray()) : ""));
            c.Expect(missing.Count == 0, tag + ": " + missing.Count + " carried part(s) are left out of the body's LOD group, so they stay drawn when the game hides the body for a close camera");
        }

        private static IEnumerator Capes(TestPilot.Check c)
        {
            // Reuses the bag from an earlier check, or builds it when the check runs alone or
            // after a reset.
            var p = PilotKit.Me;
            if (Given.Count == 0 || Shown(p) == null) { yield return Setup(c); }
            PilotDev5.Day();
            yield return new WaitForSeconds(1f);
            // Expected four before any cape changes, so a later failure can be put down to the
            // cape.
            c.Expect(Showing(p).Count == 4, "four did not show before the cape check");
            // one run per cape: worn, settled, checked, measured and shot from behind
            foreach (var cape in List("MP_CARRIED_CAPES", "CapeLinen,CapeDeerHide,CapeTrollHide,CapeWolf,CapeLox,CapeFeather"))
            {
                var item = PilotKit.Give(cape, 1, 1);
                // A cape that cannot be given is recorded and skipped, so the loop continues with
                // the rest.
                if (item == null) { c.Put("cape_missing_" + cape, true); continue; }
                p.EquipItem(item, true);
                yield return new WaitForSeconds(1.5f);
                yield return Steady(p);
                Cape(c, p, cape);
                Bounds(c, p, "cape_" + cape);
                // Taken from behind (180°), where the cape and the back items overlap.
                yield return PilotSoak.Vista("carried4_cape_" + cape + "_back", Vector3.zero, 180f, 2.6f, 0.1f, c, p.transform, 1.0f);
            }
        }

        // The body numbers this whole test is shot against, printed instead of
        // assumed: where the slots are off the body, and where the vanilla sheaths
        // stand.
        private static void Body(TestPilot.Check c, Player p)
        {
            // Only records the numbers, with no expectations, so its output stays available even
            // when the checks later fail.
            var shown = Shown(p);
            if (shown == null) { return; }
            var b = shown.Body;
            c.Put("body", "back y " + PilotKit.F(b.BackY) + " back z " + PilotKit.F(b.BackZ) + " hip x " + PilotKit.F(b.HipX)
                + " hip y " + PilotKit.F(b.HipY) + " hip z " + PilotKit.F(b.HipZ)
                + " measured " + shown.BodyKnown + " from bind " + shown.FromBind + " cape " + shown.Cape);
            var view = p.GetComponent<VisEquipment>();
            var body = p.transform;
            var vanilla = new List<string>();
            foreach (var kv in new[] {
                new KeyValuePair<string, Transform>("shield", view.m_backShield), new KeyValuePair<string, Transform>("melee", view.m_backMelee),
                new KeyValuePair<string, Transform>("twohanded", view.m_backTwohandedMelee), new KeyValuePair<string, Transform>("bow", view.m_backBow),
                new KeyValuePair<string, Transform>("tool", view.m_backTool), new KeyValuePair<string, Transform>("atgeir", view.m_backAtgeir) })
            {
                if (kv.Value == null) { continue; }
                var usable = true;
                // Rest returns a matrix for the joint's rest pose; column 3 is its position,
                // printed beside where the joint stands now. The usable flag is not read
                // afterwards.
                var rest = CarriedOnBody.Rest(body, view.m_bodyModel, kv.Value, ref usable);
                Vector3 at = rest.GetColumn(3);
                vanilla.Add(kv.Key + " now " + body.InverseTransformPoint(kv.Value.position).ToString("F3")
                    + " rest " + at.ToString("F3") + " under " + (kv.Value.parent != null ? kv.Value.parent.name : "-"));
            }
            c.Put("vanilla_joints", string.Join("; ", vanilla.ToArray()));

            foreach (var anchor in new[] { shown.Back, shown.RightHip, shown.LeftHip })
            {
                if (anchor == null) { continue; }
                c.Put("anchor_" + anchor.name, "at " + body.InverseTransformPoint(anchor.position).ToString("F3")
                    + " up " + body.InverseTransformDirection(anchor.up).ToString("F3")
                    + " forward " + body.InverseTransformDirection(anchor.forward).ToString("F3")
                    + " scale " + anchor.lossyScale.ToString("F3"));
            }

            // where the important bones stand now, in the body's frame
            var binds = new List<string>();
            // Names must match exactly, and inactive children are skipped.
            foreach (var t in p.GetComponentsInChildren<Transform>(false))
            {
                if (t.name == "Hips" || t.name == "Spine" || t.name == "Spine1" || t.name == "Spine2" || t.name == "Neck" || t.name == "Head"
                    || t.name == "LeftUpLeg" || t.name == "RightUpLeg" || t.name == "LeftShoulder" || t.name == "RightShoulder")
                {
                    binds.Add(t.name + " " + body.InverseTransformPoint(t.position).ToString("F3"));
                }
            }
            c.Put("bones", string.Join("; ", binds.ToArray()));
            if (view.m_bodyModel != null)
            {
                var r = view.m_bodyModel.bounds;
                c.Put("body_bounds", body.InverseTransformPoint(r.min).ToString("F3") + " to " + body.InverseTransformPoint(r.max).ToString("F3"));
            }
        }

        /// <summary>
        /// Ranks an item by the larger of its total damage and its base block power, so a shield
        /// competes by its block and a weapon by its damage.
        /// </summary>
        private static float Best(ItemDrop.ItemData item) { return Mathf.Max(item.GetDamage().GetTotalDamage(), item.GetBaseBlockPower()); }

        // -----------------------------------------------------------------
        // setup
        // -----------------------------------------------------------------

        private static IEnumerator Setup(TestPilot.Check c)
        {
            // Brings the player onto land, clears the bag, objects within 25 m and growth within
            // 15 m, then turns the feature on with nothing left off.
            yield return PilotDev5.OnLand(c);
            var p = PilotKit.Me;
            p.SetGodMode(true);
            PilotKit.ClearBag();
            PilotDev5.ClearAround(p.transform.position, 25f, p);
            PilotDev5.ClearGrowth(p.transform.position, 15f);
            PilotKit.Cfg(Section, On, true);
            PilotKit.Cfg(Section, LeftOff, "");
            // What CarriedOnBody remembers as held is dropped before dressing and again after the
            // bag is given, so the equips done here do not steer the ordering checks.
            CarriedOnBody.ForgetHeld();

            // a head, a chest, legs and a cape, so the spread against them is real
            foreach (var h in List("MP_CARRIED_WEAR", "HelmetIron,ArmorIronChest,ArmorIronLegs,CapeLinen"))
            {
                var it = PilotKit.Give(h, 1, 1);
                if (it != null) { p.EquipItem(it, true); }
            }

            Given.Clear();
            foreach (var name in _items)
            {
                var item = PilotKit.Give(name, 1, 1);
                // A failed give is a failed expectation, but setup carries on and the item is left
                // out of Given.
                if (c.Expect(item != null, "could not give " + name)) { Given[name] = item; }
            }
            CarriedOnBody.ForgetHeld();
            PilotSkjaldmeyKit.Grassless(true);
            // Gives the body time to pick and publish the four slots before anything is measured.
            yield return new WaitForSeconds(2f);
        }

        private static IEnumerator Shots(TestPilot.Check c, Player p, string tag)
        {
            // the sun turned toward this side of the body
            var lightRef = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
            if (lightRef != null)
            {
                // The reversed light forward points toward the sun; flattened, it gives a ground
                // direction to face.
                var d = -lightRef.transform.forward; d.y = 0f;
                // Turns 60° about the vertical from the sun's side, so the front frame is lit from
                // an angle. When the sun is almost straight overhead, the flattened vector is too
                // short and the facing is left as it is.
                if (d.sqrMagnitude > 0.0001f) { PilotKit.Aim(Quaternion.Euler(0f, 60f, 0f) * d.normalized); }
            }
            yield return new WaitForSeconds(1f);
            // Five frames around the body at 0°, 180°, 90°, −90° and 145°, the last one closer and
            // higher.
            yield return PilotSoak.Vista("carried4_" + tag + "_front", Vector3.zero, 0f, 2.6f, 0.1f, c, p.transform, 1.0f);
            yield return PilotSoak.Vista("carried4_" + tag + "_back", Vector3.zero, 180f, 2.6f, 0.1f, c, p.transform, 1.0f);
            yield return PilotSoak.Vista("carried4_" + tag + "_right", Vector3.zero, 90f, 2.6f, 0.1f, c, p.transform, 1.0f);
            yield return PilotSoak.Vista("carried4_" + tag + "_left", Vector3.zero, -90f, 2.6f, 0.1f, c, p.transform, 1.0f);
            yield return PilotSoak.Vista("carried4_" + tag + "_backquarter", Vector3.zero, 145f, 2.2f, 0.4f, c, p.transform, 1.1f);
        }

        // -----------------------------------------------------------------
        // does exactly four, each in its place, none overlapping
        // -----------------------------------------------------------------

        private static IEnumerator Four(TestPilot.Check c)
        {
            // Always runs a fresh Setup, so this check starts from a known bag.
            PilotDev5.Day();
            yield return Setup(c);
            var p = PilotKit.Me;
            yield return Steady(p);

            var names = SlotNames(p);
            c.Put("published", Published(p));
            c.Put("shown", Describe(names));
            Body(c, p);
            // Tagged "bag": Setup's default gear includes a linen cape, so the cape checks apply
            // to the first arrangement too.
            Cape(c, p, "bag");

            // what the pair pick should choose, computed from the item sizes, so
            // the printed want is checkable by hand
            var hipOk = new List<string>(); var backOk = new List<string>();
            var everything = new List<string>();
            var shown = Shown(p);
            if (!c.Expect(shown != null, "nothing was set up on the body")) { yield break; }
            foreach (var kv in Given)
            {
                var item = kv.Value;
                // Length is looked up by the stable hash of the drop prefab's name.
                var length = CarriedOnBody.LengthOf(item.m_dropPrefab.name.GetStableHashCode());
                CarriedLie lie; bool fits, back;
                CarriedOnBody.Classify(item.m_shared, out lie, out fits, out back);
                var tool = item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool || item.m_shared.m_skillType == Skills.SkillType.Pickaxes;
                everything.Add(kv.Key + " " + PilotKit.F(Best(item)) + " long " + PilotKit.F(length) + " " + lie + (tool ? " tool" : ""));
                if (tool) { continue; }
                if (fits && CarriedMath.HipFits(shown.Body, length)) { hipOk.Add(kv.Key); }
                else if (back) { backOk.Add(kv.Key); }
            }
            c.Put("items", string.Join("; ", everything.ToArray()));
            var topHip = hipOk.OrderByDescending(n => Best(Given[n])).Take(2).ToList();
            var topBack = backOk.OrderByDescending(n => Best(Given[n])).Take(2).ToList();
            // When fewer than two back candidates exist, the back is filled from the next best hip
            // candidates not already on the hips. With one back candidate and five hip candidates,
            // the third best hip item takes the second back place.
            if (topBack.Count < 2) { topBack.AddRange(hipOk.Except(topHip).OrderByDescending(n => Best(Given[n])).Take(2 - topBack.Count)); }
            c.Put("want", "hips " + string.Join("+", topHip.ToArray()) + ", back " + string.Join("+", topBack.ToArray()));

            // The published count and the drawn count are checked separately, so a slot that is
            // published but not drawn shows up.
            c.Expect(names.Count == 4, "wanted exactly four on the body, got " + names.Count + ": " + Describe(names));
            var showing = Showing(p);
            c.Put("showing_count", showing.Count);
            c.Expect(showing.Count == 4, "wanted four drawn on the body, " + showing.Count + " are drawn");
            // Compared as sets by prefab name, so the order within a pair does not matter; held
            // entries carry the "held " prefix and can never match.
            var hips = new HashSet<string>(names.Where(x => CarriedMath.IsHip(x.Key)).Select(x => x.Value));
            var backs = new HashSet<string>(names.Where(x => CarriedMath.IsBack(x.Key)).Select(x => x.Value));
            c.Expect(hips.SetEquals(topHip), "the hips show " + string.Join("+", hips.ToArray()) + " instead of " + string.Join("+", topHip.ToArray()));
            c.Expect(backs.SetEquals(topBack), "the back shows " + string.Join("+", backs.ToArray()) + " instead of " + string.Join("+", topBack.ToArray()));
            // Hammer is in the default bag; as a tool, it must lose its slot to weapons.
            c.Expect(!names.ContainsValue("Hammer"), "the hammer shows although weapons want the slots");
            // Only recorded: whether the legend makes the top two depends on its Best value.
            c.Put("legend_shown", names.ContainsValue(_legend));
            Bounds(c, p, "bag");
            yield return Shots(c, p, "bag");
        }

        // -----------------------------------------------------------------
        // order: the last one held goes first, and the list is followed
        // -----------------------------------------------------------------

        private static IEnumerator Order(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            if (Given.Count == 0 || Shown(p) == null) { yield return Setup(c); }
            PilotDev5.Day();

            // a bow that does not show yet, once held and put away, has to end up
            // on the back
            var bow = Given.Keys.FirstOrDefault(n => Given[n].m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow);
            var before = Describe(SlotNames(p));
            c.Put("before", before);
            // Only exercised when the bow is not already shown, since a shown bow proves nothing
            // about being held last.
            if (bow != null && !SlotNames(p).ContainsValue(bow))
            {
                // Equipping and then unequipping makes the bow the last held item. The waits let
                // the body republish in between.
                p.EquipItem(Given[bow], true);
                yield return new WaitForSeconds(0.8f);
                p.UnequipItem(Given[bow], true);
                yield return new WaitForSeconds(1.5f);
                var backNow = SlotNames(p);
                c.Put("after_bow", Describe(backNow));
                c.Expect(backNow.Where(x => CarriedMath.IsBack(x.Key)).Any(x => x.Value == bow), "the bow held last did not go on the back");
                c.Expect(backNow.Count == 4, "after holding the bow " + backNow.Count + " show");
            }
            // Tried only when AxeBronze is not on the body and is in Given; a custom item list
            // without it skips this step.
            var hipOff = SlotNames(p).Values.Contains("AxeBronze") ? null : "AxeBronze";
            if (hipOff != null && Given.ContainsKey(hipOff))
            {
                p.EquipItem(Given[hipOff], true);
                yield return new WaitForSeconds(0.8f);
                p.UnequipItem(Given[hipOff], true);
                yield return new WaitForSeconds(1.5f);
                var hipNow = SlotNames(p);
                c.Put("after_axe", Describe(hipNow));
                c.Expect(hipNow.Where(x => CarriedMath.IsHip(x.Key)).Any(x => x.Value == hipOff), "the axe held last did not go on a hip");
            }

            // the left off list now names the bow, so it leaves the body while
            // four still show
            if (bow != null)
            {
                // With the bow on the left off list, another item must take its place, so the
                // count stays at four.
                PilotKit.Cfg(Section, LeftOff, "Bow");
                yield return new WaitForSeconds(1.5f);
                var off = SlotNames(p);
                c.Put("left_off_bow", Describe(off));
                c.Expect(!off.ContainsValue(bow), "the bow shows although Bow is left off");
                c.Expect(off.Count == 4, "with the bow left off " + off.Count + " show");
                // Restored with a wait, so the holster step sees the normal arrangement.
                PilotKit.Cfg(Section, LeftOff, "");
                yield return new WaitForSeconds(1.2f);
            }

            // a holstered sword and shield take their own slots and the drawn
            // count stays at four, which proves holstered gear is inside the four.
            ItemDrop.ItemData sword;
            // Needs SwordIron and some shield in the bag; otherwise the holster step is skipped.
            var sw = Given.TryGetValue("SwordIron", out sword) ? sword : null;
            var sh = Given.Values.FirstOrDefault(x => x.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield);
            if (sw != null && sh != null)
            {
                p.EquipItem(sw, true); p.EquipItem(sh, true);
                yield return new WaitForSeconds(1.2f);
                p.HideHandItems(false, false);    // remember the draw, draw nothing
                yield return new WaitForSeconds(2f);
                var held2 = SlotNames(p);
                c.Put("holstered", Describe(held2));
                var drawn = Showing(p);
                c.Put("holstered_drawn", drawn.Count);
                c.Expect(drawn.Count == 4, "with a holstered sword and shield " + drawn.Count + " are drawn, not four");
                // Exactly two published rows must be the hidden hand items, named with the "held "
                // prefix by SlotNames.
                c.Expect(held2.Values.Count(v => v.StartsWith("held ", StringComparison.Ordinal)) == 2, "the holstered sword and shield did not get their own slots");
                Bounds(c, p, "holstered");
                yield return PilotSoak.Vista("carried4_holstered_back", Vector3.zero, 180f, 2.6f, 0.1f, c, p.transform, 1.0f);
                yield return PilotSoak.Vista("carried4_holstered_right", Vector3.zero, 90f, 2.6f, 0.1f, c, p.transform, 1.0f);

                // draw them again for the rest of the suite
                Traverse.Create(p).Method("ShowHandItems", new[] { typeof(bool), typeof(bool) }).GetValue(new object[] { false, false });
                yield return new WaitForSeconds(1f);
                // Unequipped so that the later checks start with empty hands.
                p.UnequipItem(sw, true); p.UnequipItem(sh, true);
                yield return new WaitForSeconds(1.5f);
            }
            c.Put("end", Describe(SlotNames(p)));
        }

        // -----------------------------------------------------------------
        // swimming
        // -----------------------------------------------------------------

        private static bool Water(Vector3 from, out Vector3 at)
        {
            // Searches rings around the start point, every 24 m out to 1600 m. Each ring has
            // max(8, round(r/16)) points, for example 30 points at 480 m.
            at = Vector3.zero;
            var wg = WorldGenerator.instance;
            if (wg == null || ZoneSystem.instance == null) { return false; }
            var level = ZoneSystem.instance.m_waterLevel;
            for (var r = 24f; r <= 1600f; r += 24f)
            {
                var steps = Mathf.Max(8, Mathf.RoundToInt(r / 16f));
                for (var a = 0; a < steps; a++)
                {
                    var ang = a * Mathf.PI * 2f / steps;
                    var probe = from + new Vector3(Mathf.Cos(ang) * r, 0f, Mathf.Sin(ang) * r);
                    // Only ground more than 4 m below the water level counts as water deep enough
                    // to swim. The first such point, nearest ring first, is returned at water
                    // level.
                    if (wg.GetHeight(probe.x, probe.z) >= level - 4f) { continue; }
                    at = new Vector3(probe.x, level, probe.z);
                    return true;
                }
            }
            return false;
        }

        // what the rule owes every carried item: nothing published, nothing drawn
        private static void Nothing(TestPilot.Check c, Player p, string tag)
        {
            // While the rule hides carried gear, the body must publish "-" and draw nothing. An
            // empty string, which Published returns when there is no ZDO, fails this.
            var drawn = Showing(p);
            var published = Published(p);
            c.Put(tag + "_published", published);
            c.Put(tag + "_drawn", drawn.Count + (drawn.Count > 0 ? ": " + string.Join(", ", drawn.Select(g => g.name).ToArray()) : ""));
            c.Expect(published == "-", tag + ": the body did not publish the hidden mark, it says '" + published + "'");
            c.Expect(drawn.Count == 0, tag + ": " + drawn.Count + " carried items still show");
        }

        private static IEnumerator Back(TestPilot.Check c, Player p, string tag)
        {
            // Gives the body 1.5 s to show its gear again, then expects all four to be drawn.
            yield return new WaitForSeconds(1.5f);
            var drawn = Showing(p);
            c.Put(tag + "_drawn", drawn.Count);
            c.Expect(drawn.Count == 4, tag + ": four did not come back, " + drawn.Count + " show");
        }

        private static IEnumerator Swim(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            if (Given.Count == 0 || Shown(p) == null) { yield return Setup(c); }
            PilotDev5.Day();
            c.Expect(Showing(p).Count == 4, "four did not show on land before the swim");

            // A missing sea is a skip, not a failure.
            if (!Water(p.transform.position, out var sea)) { c.Skip("no water deep enough to swim found nearby"); yield break; }
            c.Put("sea", sea.ToString("F0"));
            yield return PilotDev5.TeleportNear(sea, c);
            // Polls every 0.5 s for up to 10 s until the player swims, then waits 1.5 s more so
            // the hiding can take effect.
            for (var t = 0f; t < 10f && !p.IsSwimming(); t += 0.5f) { yield return new WaitForSeconds(0.5f); }
            yield return new WaitForSeconds(1.5f);
            c.Put("swimming", p.IsSwimming());
            if (!c.Expect(p.IsSwimming(), "the pilot is not swimming")) { yield break; }

            Nothing(c, p, "swim");
            yield return PilotSoak.Vista("carried4_swim_side", Vector3.zero, 120f, 2.8f, 0.6f, c, p.transform, 0.6f);

            // Returning to land must bring all four back.
            yield return PilotDev5.OnLand(c);
            yield return Back(c, p, "after_swim");
        }

        // -----------------------------------------------------------------
        // riding
        // -----------------------------------------------------------------

        private static IEnumerator Ride(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            if (Given.Count == 0 || Shown(p) == null) { yield return Setup(c); }
            yield return PilotDev5.OnLand(c);
            PilotDev5.Day();

            // Spawned 7 m ahead. Every failure path after this removes the lox before leaving.
            var go = PilotKit.Spawn("Lox", PilotKit.Ahead(7f), 1);
            if (!c.Expect(go != null, "no lox")) { yield break; }
            var tame = go.GetComponent<Tameable>();
            yield return new WaitForSeconds(1f);
            if (!c.Expect(tame != null, "the lox will not tame")) { PilotKit.Remove(go); yield break; }
            // Tame is private, so it is called through Traverse.
            Traverse.Create(tame).Method("Tame").GetValue();
            yield return new WaitForSeconds(1f);

            var saddle = PilotKit.Give("SaddleLox", 1, 1);
            if (!c.Expect(saddle != null, "no lox saddle")) { PilotKit.Remove(go); yield break; }
            tame.UseItem(p, saddle);
            yield return new WaitForSeconds(1.5f);
            var sadle = tame.m_saddle;
            // Falls back to a Sadle component among the children, inactive ones included, when
            // m_saddle is not set.
            if (sadle == null) { sadle = go.GetComponentInChildren<Sadle>(true); }
            if (!c.Expect(sadle != null, "no saddle to climb")) { PilotKit.Remove(go); yield break; }

            var ai = go.GetComponent<BaseAI>();
            // With its AI off, the lox stays still while the player is placed next to it.
            if (ai != null) { ai.enabled = false; }
            // Places the player 2.6 m to the lox's right and 0.3 m up, beside the saddle, before
            // interacting.
            PilotHits.Place(p, go.transform.position + go.transform.right * 2.6f + Vector3.up * 0.3f);
            yield return new WaitForSeconds(0.6f);
            sadle.Interact(p, false, false);
            yield return new WaitForSeconds(2.5f);
            c.Put("riding", p.IsRiding());
            if (c.Expect(p.IsRiding(), "could not climb on the lox"))
            {
                Nothing(c, p, "ride");
                yield return PilotSoak.Vista("carried4_ride_side", Vector3.zero, 100f, 4.5f, 0.8f, c, p.transform, 1.2f);
                // Dismounting must bring the four back, as after swimming.
                p.StopDoodadControl();
                yield return new WaitForSeconds(1f);
                yield return Back(c, p, "after_ride");
            }
            // Runs whether or not mounting worked, but the early exits above leave grass hiding,
            // the bag and god mode as they were.
            PilotKit.Remove(go);
            PilotSkjaldmeyKit.Grassless(false);
            PilotKit.ClearBag();
            p.SetGodMode(false);
        }

        // -----------------------------------------------------------------
        // tips up: a spear and an atgeir on the back, as the game carries them
        // -----------------------------------------------------------------

        private static IEnumerator Tips(TestPilot.Check c)
        {
            // Sets itself up with only a spear and an atgeir, so both take back or hip slots
            // without competition.
            yield return PilotDev5.OnLand(c);
            PilotDev5.Day();
            var p = PilotKit.Me;
            PilotKit.ClearBag();
            PilotKit.Cfg(Section, On, true);
            PilotKit.Cfg(Section, LeftOff, "");
            CarriedOnBody.ForgetHeld();
            foreach (var name in new[] { "SpearBronze", "AtgeirBronze" }) { c.Expect(PilotKit.Give(name, 1, 1) != null, "could not give " + name); }
            PilotSkjaldmeyKit.Grassless(true);
            yield return new WaitForSeconds(2f);

            var shown = Shown(p);
            if (!c.Expect(shown != null, "nothing was set up on the body")) { yield break; }
            var names = SlotNames(p);
            c.Put("tips_shown", Describe(names));
            // The game's own up value for its back carry, printed for comparison.
            c.Put("tips_game_up", CarriedOnBody.VanillaUp(p.GetComponent<VisEquipment>()).ToString("F2"));
            var spear = false; var atgeir = false;
            // Items, Slots and Lies are parallel lists; a slot that SlotNames did not publish is
            // skipped.
            for (var i = 0; i < shown.Items.Count; i++)
            {
                var go = shown.Items[i];
                if (go == null || !names.TryGetValue(shown.Slots[i], out var nameAt)) { continue; }
                var slot = CarriedMath.SlotWord(shown.Slots[i]);
                if (nameAt == "SpearBronze")
                {
                    spear = true;
                    // The spear's blade is along its local back axis, the atgeir's along its
                    // forward one. TransformDirection only rotates the unit vector, so y > 0.5
                    // means the blade rises more than 30° above level.
                    var laid = go.transform.TransformDirection(Vector3.back);
                    c.Put("tips_spear", shown.Lies[i] + " at " + slot + ", blade end rises " + PilotKit.F(laid.y));
                    // Only the spear must also be laid with the TipUp lie; the atgeir is checked
                    // by direction alone.
                    c.Expect(shown.Lies[i] == CarriedLie.TipUp, "the spear is not laid tip up");
                    c.Expect(laid.y > 0.5f, "the spear on the back points its tip down, " + PilotKit.F(laid.y));
                }
                else if (nameAt == "AtgeirBronze")
                {
                    atgeir = true;
                    var laid = go.transform.TransformDirection(Vector3.forward);
                    c.Put("tips_atgeir", shown.Lies[i] + " at " + slot + ", blade end rises " + PilotKit.F(laid.y));
                    c.Expect(laid.y > 0.5f, "the atgeir on the back points its blade down, " + PilotKit.F(laid.y));
                }
            }
            c.Expect(spear, "the spear did not show on the body");
            c.Expect(atgeir, "the atgeir did not show on the body");
            // Takes frames of both items, then turns grass hiding off and empties the bag.
            yield return Shots(c, p, "tips");
            PilotSkjaldmeyKit.Grassless(false);
            PilotKit.ClearBag();
        }
    }
}
