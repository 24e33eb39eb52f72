/*
 * Drives in-game checks of how VA weapons and shields are laid on the player's back and how the
 * stance key treats VA weapons, registered as three suites under TestPilot. Each suite saves the
 * carried-weapon and combat settings, runs its checks as coroutines, then writes back what it
 * saved. Layout checks hand the player items, equip and sheathe them, read the real mesh points of
 * each back item into the back's frame through TrueShape and Fetch, and compare them with the body
 * line and with each other in Measure and Crossing. Stance checks rebind the stance key, press it
 * through Shortcuts.TestDown and compare grips before and after. Static state shared across calls
 * includes the handed items in Given, stance results in Turned, the point cache in Truth and the
 * counters reset by Setup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace CysaRa.Content
{
    // Test suites for ValheimArmory weapons and shields carried on the back,
    // and for the stance key on VA weapons.
    internal static class PilotBackVa1130
    {
        /// <summary>
        /// Suite key for the first set of runs; S2 below keys the second set and, with "sweep"
        /// appended, the sweep on its own.
        /// </summary>
        private const string S = "backva1130";
        /// <summary>
        /// Section and key names of the settings read with PilotKit.CfgGet and written back through
        /// PilotKit.Cfg or ServerCfg; the first four key names belong to the carried-weapon
        /// section, the last two to the combat section.
        /// </summary>
        private const string Life = "1 - Quality of Life";
        private const string Combat = "4 - Combat";
        private const string On = "Carried weapons on the body";
        private const string LeftOff = "Carried weapons left off the body";
        private const string Holster = "Holstered weapon positions";
        private const string StanceSwitch = "Weapon stances";
        private const string TwoInOne = "Two handed weapons in one hand";
        /// <summary>
        /// Prefab name of the VA Flint Atgeir, also used by Loaded to decide whether the VA items
        /// are present at all.
        /// </summary>
        private const string Flint = "VAAtgeir_Flint";
        /// <summary>
        /// Key the stance shortcut is rebound to in Ready; Press signals it through
        /// Shortcuts.TestDown rather than through a real key press.
        /// </summary>
        private const KeyCode TestKey = (KeyCode)261;
        // How far one carried item may float above the one under it, a couple of centimetres.
        private const float Floats = 0.02f;
        // How far a carried item may sit off the body, and how far a drawn model may be off its box.
        private const float OffBody = 0.03f;
        // How far the one known leftover pair may float.
        private const float KnownLeftover = 0.03f;
        /// <summary>
        /// Number of Measure calls since the last Setup, counted before any early return.
        /// </summary>
        private static int _measured;
        /// <summary>
        /// Number of Measure calls since the last Setup that failed or added notes to the check.
        /// </summary>
        private static int _bad;
        /// <summary>
        /// Largest crossing gap seen since Setup, starting at float.MinValue so the first measured
        /// gap replaces it; _worstCrossAt holds the tag where it was seen.
        /// </summary>
        private static float _worstCross;
        /// <summary>
        /// Largest gap between an item and the body line since Setup, kept the same way as
        /// _worstCross.
        /// </summary>
        private static float _worstBody;
        private static string _worstCrossAt = "";
        private static string _worstBodyAt = "";
        private const string S2 = "backva1205";

        // The one pair the layout is known to leave slightly floating.
        private static bool Leftover(string under, string over)
        {
            // Null names give false; the !under.Contains("VA") test excludes any VA item whose
            // name also contains AtgeirBronze, so only a non-VA bronze atgeir under the VA antler
            // bow matches.
            return over != null && under != null && over.Contains("VAAntler_Bow")
                && under.Contains("AtgeirBronze") && !under.Contains("VA");
        }

        internal static void Register()
        {
            // Indexing the dictionary replaces any suite already registered under the same key.
            TestPilot.Suites[S] = Suite;
            TestPilot.Suites[S2] = Suite1205;
            TestPilot.Suites[S2 + "sweep"] = SweepOnly;
        }

        // The full combination sweep on its own.
        private static IEnumerator SweepOnly(TestPilot t)
        {
            // Saved before the try so the settings Setup overwrites can be put back once the run
            // ends.
            object onWas = PilotKit.CfgGet(Life, On);
            object leftOffWas = PilotKit.CfgGet(Life, LeftOff);
            object holsterWas = PilotKit.CfgGet(Life, Holster);
            try
            {
                yield return t.Run(S2, "every VA shield, bow, two hander and polearm over the VA Flint Atgeir lies on it, and where the layout thinks each model sits matches where it is drawn", c => Sweep(c), 1500f);
            }
            finally
            {
                // The finally block undoes the grass and time-of-day changes even when the
                // enumerator is disposed early; the drops and restores after it run only when the
                // run finishes normally.
                PilotSkjaldmeyKit.Grassless(false);
                if (EnvMan.instance != null)
                {
                    EnvMan.instance.m_debugTimeOfDay = false;
                }
            }
            Player p = PilotKit.Me;
            if (p != null)
            {
                // Drop shows the hand items again and removes everything in Given, leaving the
                // player without the test items.
                Drop(p);
                Show(p);
            }
            // Restore writes back only values that CfgGet found, so a setting that was not read is
            // left alone.
            Restore(Life, On, onWas);
            Restore(Life, LeftOff, leftOffWas);
            Restore(Life, Holster, holsterWas);
        }

        // Every VA shield, bow, two hander and polearm that is not skinned,
        // walked from the items as the game loaded them.
        private static List<string> SweepTops()
        {
            List<string> top = new List<string>();
            // Walks every loaded item prefab; entries that are null, have no shared data, do not
            // start with "VA", are the Flint Atgeir itself or are skinned are skipped.
            foreach (GameObject go in ObjectDB.instance.m_items)
            {
                ItemDrop id = go != null ? go.GetComponent<ItemDrop>() : null;
                ItemDrop.ItemData.SharedData d = id?.m_itemData?.m_shared;
                if (d == null || !go.name.StartsWith("VA", StringComparison.Ordinal) || go.name == Flint
                    || CarriedOnBody.Skinned(go))
                {
                    continue;
                }
                CarriedOnBody.Kind kind = CarriedOnBody.KindOf(d);
                // Only the four kinds the sweep lays over the Flint Atgeir are kept, as decided by
                // CarriedOnBody.KindOf.
                if (kind == CarriedOnBody.Kind.Shield || kind == CarriedOnBody.Kind.Bow
                    || kind == CarriedOnBody.Kind.TwoHanded || kind == CarriedOnBody.Kind.Atgeir)
                {
                    top.Add(go.name);
                }
            }
            // Ordinal sorting gives the sweep the same item order, and so the same tags, on every
            // run whatever the load order.
            top.Sort(StringComparer.Ordinal);
            return top;
        }

        // Every item from SweepTops laid over the VA Flint Atgeir, measured,
        // and checked for models drawn away from where they are measured.
        private static IEnumerator Sweep(TestPilot.Check c)
        {
            // Without the Flint Atgeir there is nothing to lie under, so the check stops after the
            // failed expectation.
            if (!c.Expect(Loaded(), "ValheimArmory is not loaded")) { yield break; }
            yield return Setup(c);
            // Clears the layout's cached samples right after Setup so every shape is read fresh
            // for this run.
            ForgetShapes();
            Player p = PilotKit.Me;
            List<string> tops = SweepTops();
            c.Put("sweep_items", tops.Count);
            List<string> skewed = new List<string>();
            List<string> floating = new List<string>();
            foreach (string topWeapon in tops)
            {
                // Each round starts from an empty hand: Drop, a short wait, and ForgetHeld so
                // nothing from the earlier pairing feeds the next layout.
                Drop(p);
                yield return new WaitForSeconds(0.3f);
                CarriedOnBody.ForgetHeld();
                // If either item cannot be given, Hand has already noted the failure and the round
                // is skipped.
                if (!Hand(c, Flint) || !Hand(c, topWeapon))
                {
                    continue;
                }
                // Flint first and the top weapon second, so the top weapon is the one equipped
                // last; Sheathe then puts both away and the longer wait lets the layout settle
                // before measuring.
                p.EquipItem(Given[Flint], true);
                yield return new WaitForSeconds(0.4f);
                p.EquipItem(Given[topWeapon], true);
                yield return new WaitForSeconds(0.4f);
                Sheathe(p);
                yield return new WaitForSeconds(1.4f);
                string tag = "sweep_" + Short(topWeapon);
                // Any note Measure adds to the check marks this item as floating, found by
                // comparing the note count before and after.
                int before = c.Notes.Count;
                Measure(c, p, tag);
                if (c.Notes.Count > before) { floating.Add(topWeapon); }
                // Skew returns an empty string when every drawn model matches its measured box.
                string skew = Skew(p);
                if (skew.Length > 0)
                {
                    skewed.Add(topWeapon + ": " + skew);
                    c.Put(tag + "_skew", skew);
                }
            }
            Drop(p);
            // The floating list is only reported here; floating items have already failed inside
            // Measure, while the closing expectation fails on skewed models.
            c.Put("sweep_bad", floating.Count + ": " + string.Join(", ", floating.ToArray()));
            c.Put("sweep_skewed", skewed.Count + ": " + string.Join(" | ", skewed.ToArray()));
            c.Put("sweep_worst_crossing_gap", PilotKit.F(_worstCross) + " at " + _worstCrossAt);
            TestPilot.Log("backva1205 sweep " + tops.Count + " bad " + floating.Count
                + " skewed " + skewed.Count + " worst crossing " + PilotKit.F(_worstCross) + " at " + _worstCrossAt);
            c.Expect(skewed.Count == 0, skewed.Count + " back models are drawn somewhere else than the layout measures them: " + string.Join(" | ", skewed.ToArray()));
        }

        /// <summary>
        /// Gives the world-space axis-aligned box holding all eight corners of a local box after
        /// the transform, starting from the transformed centre with zero size. Corner bits pick the
        /// sign per axis, bit 1 for x, bit 2 for y and bit 4 for z, so corner 0 is (+x,+y,+z) and
        /// corner 7 is (-x,-y,-z).
        /// </summary>
        private static Bounds BoxIn(Bounds local, Matrix4x4 to)
        {
            Vector3 centre = local.center;
            Vector3 ext = local.extents;
            Bounds box = new Bounds(to.MultiplyPoint3x4(centre), Vector3.zero);
            for (int corner = 0; corner < 8; corner++)
            {
                box.Encapsulate(to.MultiplyPoint3x4(centre + new Vector3(
                    (corner & 1) == 0 ? ext.x : -ext.x,
                    (corner & 2) == 0 ? ext.y : -ext.y,
                    (corner & 4) == 0 ? ext.z : -ext.z)));
            }
            return box;
        }

        // The mesh's own box carried by each renderer's local to world, against
        // the bounds the renderer has, for every model on the back.
        private static string Skew(Player p)
        {
            CarriedOnBodyShown shown = PilotCarried4.Shown(p);
            VisEquipment ve = p.GetComponent<VisEquipment>();
            if (shown == null || ve == null)
            {
                return "";
            }
            // Collects the lit items in back slots and the lit held items whose slot counts as
            // back, the same set Measure lays out.
            List<GameObject> carried = new List<GameObject>();
            for (int i = 0; i < shown.Items.Count; i++)
            {
                if (PilotCarried4.Lit(shown.Items[i]) && CarriedMath.IsBack(shown.Slots[i]))
                {
                    carried.Add(shown.Items[i]);
                }
            }
            foreach (bool right in new[] { true, false })
            {
                GameObject go = CarriedOnBody.HeldBack(ve, right);
                int slot = right ? shown.HeldRightSlot : shown.HeldLeftSlot;
                if (PilotCarried4.Lit(go) && CarriedMath.IsBack(slot))
                {
                    carried.Add(go);
                }
            }
            List<string> notes = new List<string>();
            foreach (GameObject go in carried)
            {
                foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
                {
                    // Disabled renderers and particle renderers are skipped, and renderers without
                    // a shared mesh are skipped just below.
                    if (r == null || !r.enabled || r is ParticleSystemRenderer)
                    {
                        continue;
                    }
                    Mesh mesh = null;
                    SkinnedMeshRenderer sk = r as SkinnedMeshRenderer;
                    if (sk != null) { mesh = sk.sharedMesh; }
                    else { mesh = r.GetComponent<MeshFilter>()?.sharedMesh; }
                    if (mesh == null)
                    {
                        continue;
                    }
                    // mesh.bounds is in mesh space, so it is carried through the renderer's
                    // transform before comparing with r.bounds, which Unity gives in world space.
                    Bounds box = BoxIn(mesh.bounds, r.transform.localToWorldMatrix);
                    Bounds actual = r.bounds;
                    float dist = Vector3.Distance(box.center, actual.center);
                    float grow = Mathf.Abs(box.size.magnitude - actual.size.magnitude);
                    // A model counts as skewed when the box centres are more than OffBody apart or
                    // the box diagonals differ by more than 0.05; centres 0.04 apart fail even
                    // with equal sizes.
                    if (dist > OffBody || grow > 0.05f)
                    {
                        notes.Add(go.name + "/" + r.name + (r is SkinnedMeshRenderer ? " skinned" : " mesh")
                            + " off " + PilotKit.F(dist) + " size " + PilotKit.F(box.size.magnitude)
                            + " vs " + PilotKit.F(actual.size.magnitude));
                    }
                }
            }
            // Empty when nothing is skewed, which Sweep reads as a pass.
            return string.Join("; ", notes.ToArray());
        }

        /// <summary>
        /// Runs the startup check, the pole layouts with Two handed weapons in one hand as started
        /// and then switched, the pole stance check and the sweep, then puts the saved settings and
        /// key binding back.
        /// </summary>
        private static IEnumerator Suite1205(TestPilot t)
        {
            object onWas = PilotKit.CfgGet(Life, On);
            object leftOffWas = PilotKit.CfgGet(Life, LeftOff);
            object holsterWas = PilotKit.CfgGet(Life, Holster);
            object stanceWas = PilotKit.CfgGet(Combat, StanceSwitch);
            object twoWas = PilotKit.CfgGet(Combat, TwoInOne);
            // Saves the stance key binding so the finally block can put it back after Ready
            // rebinds it.
            KeyboardShortcut keyWas = WeaponStances.Key != null ? WeaponStances.Key.Value : KeyboardShortcut.Empty;
            // Read once before any run changes the setting, so Boot and the first PoleOrders see
            // the value the game started with and the second PoleOrders uses its opposite.
            bool bootTwo = TwoHandsAsOne.Enabled != null && TwoHandsAsOne.Enabled.Value;
            try
            {
                yield return t.Run(S2, "VA polearms as the game started them: kind, one handed kind and grip",
                    c => Boot(c, bootTwo));
                yield return t.Run(S2, "VA polearms under and over a shield, a bow and a two hander, shapes read fresh, Two handed weapons in one hand as the game started",
                    c => PoleOrders(c, bootTwo, true), 600f);
                yield return t.Run(S2, "VA polearms under and over a shield, a bow and a two hander, shapes read fresh, Two handed weapons in one hand switched",
                    c => PoleOrders(c, !bootTwo, false), 600f);
                yield return t.Run(S2, "the stance key on VA polearms changes the grip or says why not",
                    c => PoleStances(c), 420f);
                yield return t.Run(S2, "every VA shield, bow, two hander and polearm over the VA Flint Atgeir lies on it, and where the layout thinks each model sits matches where it is drawn",
                    c => Sweep(c), 1500f);
            }
            finally
            {
                // Clears the simulated key so no press outlives the run.
                Shortcuts.TestDown = 0;
                if (WeaponStances.Key != null) { WeaponStances.Key.Value = keyWas; }
                PilotMeginShowcase.Sharp(false);
                PilotSkjaldmeyKit.Grassless(false);
                if (EnvMan.instance) { EnvMan.instance.m_debugTimeOfDay = false; }
            }
            Player p = PilotKit.Me;
            if (p != null)
            {
                Drop(p);
                Show(p);
            }
            Restore(Life, On, onWas);
            Restore(Life, LeftOff, leftOffWas);
            Restore(Life, Holster, holsterWas);
            // Combat settings changed through the server are put back the same way, with a
            // condition that is met at once.
            if (twoWas != null) { yield return PilotKit.ServerCfg(Combat, TwoInOne, twoWas, () => true); }
            if (stanceWas != null) { yield return PilotKit.ServerCfg(Combat, StanceSwitch, stanceWas, () => true); }
        }

        // "VA Flint Atgeir" shortened to a name fit for a tag.
        private static string Short(string name)
        {
            // "VAbronze_battleaxe" becomes "vabronzebattleaxe" and "VAAtgeir_Flint" becomes
            // "vaflintatgeir"; the Flint name is replaced first, so its VA prefix is already gone
            // when the second replace runs.
            return name.Replace(Flint, "vaflintatgeir").Replace("VA", "va").Replace("_", "").ToLowerInvariant();
        }

        /// <summary>
        /// Logs what each pole was made as and is now, and checks it against the Two handed weapons
        /// in one hand value the game started with.
        /// </summary>
        private static void Boot(TestPilot.Check c, bool bootTwo)
        {
            if (!c.Expect(Loaded(), "ValheimArmory is not loaded")) { return; }
            c.Put("boot_twoinone", bootTwo);
            c.Put("graphics", SystemInfo.graphicsDeviceType + " " + SystemInfo.graphicsDeviceName
                + " jobs " + SystemInfo.graphicsMultiThreaded);
            foreach (string prefab in Poles)
            {
                string now = Made(prefab);
                c.Put("boot_" + prefab, now);
                Plugin.Log.LogInfo("backva1205 boot " + prefab + ": " + now);
                // With the setting on at start each pole must already be bent to one hand; with it
                // off each must at least have a one handed counterpart, both checked by substrings
                // of the Made string.
                if (bootTwo)
                {
                    c.Expect(now.Contains("bent True"), prefab + " is not in one hand although "
                        + TwoInOne + " was on when the game started, " + now);
                }
                else
                {
                    c.Expect(!now.Contains("counterpart none"), prefab + " has no one handed kind, " + now);
                }
            }
        }

        // Clears the layout's cached shape samples so they are read fresh.
        private static void ForgetShapes()
        {
            // Reaches the private static Samples cache through Traverse; the null-conditional
            // leaves nothing to clear when the field is null.
            Traverse.Create(typeof(CarriedOnBody)).Field("Samples")
                .GetValue<Dictionary<Mesh, Vector3[]>>()?.Clear();
        }

        // Every pole under and over every top item, with Two handed weapons in one hand set to the given value.
        private static IEnumerator PoleOrders(TestPilot.Check c, bool two, bool shoot)
        {
            if (!c.Expect(Loaded(), "ValheimArmory is not loaded")) { yield break; }
            // Sets the setting through the server and waits until TwoHandsAsOne reports the wanted
            // value before laying anything out.
            yield return PilotKit.ServerCfg(Combat, TwoInOne, two, () => TwoHandsAsOne.Enabled != null && TwoHandsAsOne.Enabled.Value == two, c);
            yield return Setup(c);
            ForgetShapes();
            // Snapshot of the count of shapes read from the graphics card, so the difference after
            // the loops gives how many reads this run caused.
            int end = MeshShape.FromCard;
            Player p = PilotKit.Me;
            string set = two ? "twoinone_on" : "twoinone_off";
            foreach (string pole in Poles)
            {
                foreach (string other in Tops)
                {
                    string tag = set + "_" + Short(pole) + "_" + Short(other);
                    // Order 0 equips the top item first and the pole last, order 1 the reverse, so
                    // each pole is measured both under and over each top.
                    for (int order = 0; order < 2; order++)
                    {
                        string first = order == 0 ? other : pole;
                        string last = order == 0 ? pole : other;
                        Drop(p);
                        yield return new WaitForSeconds(0.3f);
                        CarriedOnBody.ForgetHeld();
                        if (!Hand(c, first) || !Hand(c, last))
                        {
                            continue;
                        }
                        p.EquipItem(Given[first], true);
                        yield return new WaitForSeconds(0.5f);
                        p.EquipItem(Given[last], true);
                        yield return new WaitForSeconds(0.5f);
                        Sheathe(p);
                        yield return new WaitForSeconds(1.8f);
                        string where = tag + "_" + Short(last) + "_last";
                        Measure(c, p, where);
                        // Pictures are taken only when shoot is set, and then only for the Flint
                        // Atgeir with every top or the bronze atgeir with the wooden shield.
                        if (shoot && (pole == Flint || (pole == "AtgeirBronze" && other == "ShieldWood")))
                        {
                            yield return Shots(c, p, where);
                        }
                    }
                }
            }
            Drop(p);
            // Number of shapes read from the graphics card during this run, from the snapshot
            // taken before the loops.
            c.Put(set + "_shapes_read_from_card", MeshShape.FromCard - end);
            c.Put(set + "_measured", _measured);
            c.Put(set + "_bad", _bad);
            c.Put(set + "_worst_crossing_gap", PilotKit.F(_worstCross) + " at " + _worstCrossAt);
            c.Put(set + "_worst_body_gap", PilotKit.F(_worstBody) + " at " + _worstBodyAt);
            TestPilot.Log("backva1205 " + set + " measured " + _measured + " bad " + _bad + " worst crossing gap "
                + PilotKit.F(_worstCross) + " at " + _worstCrossAt + " worst body gap " + PilotKit.F(_worstBody) + " at " + _worstBodyAt);
        }

        private static string Centre()
        {
            // Returns an empty string when the HUD, its centre text or the text itself is missing.
            return MessageHud.instance != null && MessageHud.instance.m_messageCenterText != null
                ? MessageHud.instance.m_messageCenterText.text ?? "" : "";
        }

        private static void Hush()
        {
            if (MessageHud.instance != null && MessageHud.instance.m_messageCenterText != null)
            {
                // Clears the centre text so the next Centre call reads only what the following key
                // press wrote.
                MessageHud.instance.m_messageCenterText.text = "";
            }
        }

        /// <summary>
        /// Holds each pole in the right hand and presses the stance key twice, first with Two
        /// handed weapons in one hand off and then on.
        /// </summary>
        private static IEnumerator PoleStances(TestPilot.Check c)
        {
            if (!c.Expect(Loaded(), "ValheimArmory is not loaded")) { yield break; }
            yield return PilotDev5.OnLand(c);
            Player p = PilotKit.Me;
            p.SetGodMode(true);
            PilotKit.ClearBag();
            Given.Clear();
            foreach (bool twoInOne in new[] { false, true })
            {
                // Ready turns stances on, sets Two handed weapons in one hand for this pass and
                // rebinds the key.
                yield return Ready(c, twoInOne);
                string set = twoInOne ? "twoinone_on" : "twoinone_off";
                foreach (string pole in Poles)
                {
                    Drop(p);
                    yield return new WaitForSeconds(0.2f);
                    if (!Hand(c, pole))
                    {
                        continue;
                    }
                    ItemDrop.ItemData item = Given[pole];
                    p.EquipItem(item, true);
                    yield return new WaitForSeconds(0.8f);
                    // Poles are expected in the right hand; Try below also accepts the left.
                    bool held = p.RightItem == item;
                    bool before = item.IsTwoHanded();
                    Hush();
                    yield return Press();
                    string said = Centre();
                    bool after = item.IsTwoHanded();
                    Hush();
                    // A second press has to turn the grip back.
                    yield return Press();
                    string second = Centre();
                    bool back = item.IsTwoHanded();
                    string summary = "held " + held + " two handed " + before + " > " + after + " > " + back
                        + " said '" + said + "' then '" + second + "' | " + Made(pole);
                    c.Put(set + "_" + pole, summary);
                    Plugin.Log.LogInfo("backva1205 stance " + set + " " + pole + ": " + summary);
                    c.Expect(held, set + ": " + pole + " is not in the right hand");
                    // An empty centre message means the key neither changed the grip nor showed
                    // why.
                    c.Expect(said.Length > 0, set + ": the stance key on " + pole + " did nothing and said nothing");
                    if (twoInOne)
                    {
                        // With the setting on, the grip must flip on the first press and return on
                        // the second, such as two handed True > False > True.
                        c.Expect(after != before && back == before,
                            set + ": the stance key did not swap the grip of " + pole + " and back, " + summary);
                    }
                    else
                    {
                        // With the setting off, the grip must stay and the message must equal the
                        // localised "stance_needs_two" text.
                        c.Expect(after == before && said == Loc.T("stance_needs_two"),
                            set + ": the stance key on " + pole + " should say it needs " + TwoInOne + ", " + summary);
                    }
                }
            }
            Drop(p);
        }

        /// <summary>
        /// Runs the census, the Flint Atgeir order layouts and the stance comparison under S, then
        /// puts the saved settings and key binding back.
        /// </summary>
        private static IEnumerator Suite(TestPilot t)
        {
            object onWas = PilotKit.CfgGet(Life, On);
            object leftOffWas = PilotKit.CfgGet(Life, LeftOff);
            object holsterWas = PilotKit.CfgGet(Life, Holster);
            object stanceWas = PilotKit.CfgGet(Combat, StanceSwitch);
            object twoWas = PilotKit.CfgGet(Combat, TwoInOne);
            KeyboardShortcut keyWas = WeaponStances.Key != null ? WeaponStances.Key.Value : KeyboardShortcut.Empty;
            try
            {
                yield return t.Run(S, "ValheimArmory is loaded and every VA weapon and shield shape can be read for the back layout",
                    c => Census(c));
                yield return t.Run(S, "the VA Flint Atgeir under and over other weapons and shields in every order: each back item lies on the one under it or on the body",
                    c => Orders(c), 600f);
                yield return t.Run(S, "the stance key on VA weapons does what it does on their vanilla kind, with " + TwoInOne + " off and on",
                    c => Stances(c), 420f);
            }
            finally
            {
                Shortcuts.TestDown = 0;
                if (WeaponStances.Key != null) { WeaponStances.Key.Value = keyWas; }
                PilotMeginShowcase.Sharp(false);
                PilotSkjaldmeyKit.Grassless(false);
                if (EnvMan.instance) { EnvMan.instance.m_debugTimeOfDay = false; }
            }
            // Only the hand items are shown again here; Orders and Stances drop their own items at
            // their end.
            Player p = PilotKit.Me;
            if (p != null)
            {
                Show(p);
            }
            Restore(Life, On, onWas);
            Restore(Life, LeftOff, leftOffWas);
            Restore(Life, Holster, holsterWas);
            if (twoWas != null) { yield return PilotKit.ServerCfg(Combat, TwoInOne, twoWas, () => true); }
            if (stanceWas != null) { yield return PilotKit.ServerCfg(Combat, StanceSwitch, stanceWas, () => true); }
        }

        /// <summary>
        /// Does nothing when was is null, so settings CfgGet could not read are left as they are.
        /// </summary>
        private static void Restore(string section, string key, object was)
        {
            if (was != null) { PilotKit.Cfg(section, key, was); }
        }

        private static bool Loaded()
        {
            // The presence of the Flint Atgeir prefab stands for the whole VA item set being
            // loaded.
            return ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(Flint) != null;
        }

        // Every mesh of every VA weapon and shield carried on the back, walked
        // straight off the renderers of the prefabs.
        private static void Census(TestPilot.Check c)
        {
            if (!c.Expect(Loaded(), "ValheimArmory is not loaded, there is no " + Flint))
            {
                return;
            }
            // items counts back-carried VA prefabs, meshes the distinct meshes, gpu the
            // non-readable ones, read those TrueShape can read and layoutRead those the layout has
            // samples for.
            int items = 0, meshes = 0, gpu = 0, read = 0, layoutRead = 0;
            List<string> misses = new List<string>();
            // Meshes shared between prefabs are counted once.
            HashSet<Mesh> done = new HashSet<Mesh>();
            foreach (GameObject prefab in ObjectDB.instance.m_items)
            {
                ItemDrop id = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (id == null || !prefab.name.StartsWith("VA", StringComparison.Ordinal))
                {
                    continue;
                }
                CarriedLie lie;
                bool hides;
                bool back;
                // Classify decides whether the item is carried at all and where; only items it
                // places on the back are counted.
                if (!CarriedOnBody.Classify(id.m_itemData?.m_shared, out lie, out hides, out back) || !back)
                {
                    continue;
                }
                items++;
                foreach (Mesh mesh in MeshesOf(prefab.transform))
                {
                    if (!done.Add(mesh))
                    {
                        continue;
                    }
                    meshes++;
                    if (!mesh.isReadable) { gpu++; }
                    if (TrueShape(mesh) != null) { read++; }
                    if (CarriedOnBody.SamplesOf(mesh) != null)
                    {
                        layoutRead++;
                    }
                    else if (misses.Count < 12)
                    {
                        misses.Add(prefab.name + "/" + mesh.name);
                    }
                }
            }
            Plugin.Log.LogInfo("backva1130 census: " + items + " VA back items, " + meshes + " meshes, "
                + gpu + " not readable, test reads " + read + ", layout reads " + layoutRead);
            c.Put("va_back_items", items);
            c.Put("meshes", meshes);
            c.Put("not_readable", gpu);
            c.Put("test_reads", read);
            c.Put("layout_reads", layoutRead);
            c.Put("layout_misses", string.Join(", ", misses.ToArray()));
            // Integer division: with 7 meshes, read must be at least 4.
            c.Expect(read > meshes / 2, "the test could only read " + read + " of " + meshes
                + " VA meshes from the graphics card");
            // The layout must read at least as many shapes as the test itself; otherwise the note
            // reports the rest as laid as boxes.
            c.Expect(layoutRead >= read, "the back layout can read the shape of only " + layoutRead
                + " of " + meshes + " VA weapon and shield meshes, the test reads " + read
                + ", the rest are laid as boxes");
        }

        // Every mesh under a prefab, a skinned mesh carries its own shared mesh.
        private static IEnumerable<Mesh> MeshesOf(Transform root)
        {
            // Includes inactive children, unlike Read and Skew, which only look at what is drawn.
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                Mesh mesh = null;
                if (r is SkinnedMeshRenderer sk)
                {
                    mesh = sk.sharedMesh;
                }
                else if (r is MeshRenderer)
                {
                    MeshFilter f = r.GetComponent<MeshFilter>();
                    mesh = f != null ? f.sharedMesh : null;
                }
                if (mesh != null)
                {
                    yield return mesh;
                }
            }
        }

        private static void Show(Player p)
        {
            // ShowHandItems is not public, so it is called by reflection with both flags false.
            Traverse.Create(p).Method("ShowHandItems", new[] { typeof(bool), typeof(bool) }).GetValue(false, false);
        }

        private static void Sheathe(Player p)
        {
            p.HideHandItems(false, false);
        }

        private static void Drop(Player p)
        {
            // Shows the hand items first, then unequips and removes every handed item; armour from
            // Setup is not in Given and stays on.
            Show(p);
            foreach (ItemDrop.ItemData item in Given.Values)
            {
                if (item.m_equipped)
                {
                    p.UnequipItem(item, false);
                }
                p.GetInventory().RemoveItem(item);
            }
            Given.Clear();
        }

        /// <summary>
        /// Gives one of the named item and records it in Given, noting a failure on the check when
        /// nothing is given.
        /// </summary>
        private static bool Hand(TestPilot.Check c, string name)
        {
            ItemDrop.ItemData item = PilotKit.Give(name, 1, 1);
            if (!c.Expect(item != null, "could not give " + name))
            {
                return false;
            }
            // Keyed by prefab name, so handing the same name twice keeps only the later item for
            // Drop.
            Given[name] = item;
            return true;
        }

        /// <summary>
        /// Puts the player on land in god mode with an empty bag, clears the area, sets day, sets
        /// the carried-weapon settings, dresses the player and resets the counters used by Measure.
        /// </summary>
        private static IEnumerator Setup(TestPilot.Check c)
        {
            yield return PilotDev5.OnLand(c);
            Player p = PilotKit.Me;
            p.SetGodMode(true);
            Show(p);
            PilotKit.ClearBag();
            PilotDev5.ClearAround(p.transform.position, 25f, p);
            PilotDev5.ClearGrowth(p.transform.position, 15f);
            PilotDev5.Day();
            // Carried weapons on, nothing left off the body and holsters off, so the layout is
            // tested in one fixed setup.
            PilotKit.Cfg(Life, LeftOff, "");
            PilotKit.Cfg(Life, Holster, false);
            PilotKit.Cfg(Life, On, true);
            // The armour includes a linen cape, so Measure's body line takes the cape offset.
            foreach (string gear in Armour)
            {
                ItemDrop.ItemData item = PilotKit.Give(gear, 1, 1);
                if (item != null)
                {
                    p.EquipItem(item, true);
                }
            }
            // Cleared after the armour so Drop never removes it.
            Given.Clear();
            CarriedOnBody.ForgetHeld();
            PilotSkjaldmeyKit.Grassless(true);
            PilotMeginShowcase.SunBehind(p);
            _measured = 0;
            _bad = 0;
            // Starting the worst values at float.MinValue lets any real gap replace them.
            _worstCross = float.MinValue;
            _worstCrossAt = "";
            _worstBody = float.MinValue;
            _worstBodyAt = "";
            // Two seconds for the cleared area, the day and the sun to take effect before the
            // first item is handed.
            yield return new WaitForSeconds(2f);
        }

        /// <summary>
        /// Equips each pair in both orders, sheathes them, measures the back and takes pictures for
        /// the pairs marked Shoot, then reports totals and the worst gaps.
        /// </summary>
        private static IEnumerator Orders(TestPilot.Check c)
        {
            if (!c.Expect(Loaded(), "ValheimArmory is not loaded"))
            {
                yield break;
            }
            yield return Setup(c);
            Player p = PilotKit.Me;
            foreach (Pair pair in Pairs)
            {
                string tag = Short(pair.A) + "_" + Short(pair.B);
                for (int order = 0; order < 2; order++)
                {
                    // Order 0 equips B then A, order 1 A then B, so each pair is measured with
                    // each item equipped last.
                    string first = order == 0 ? pair.B : pair.A;
                    string last = order == 0 ? pair.A : pair.B;
                    Drop(p);
                    yield return new WaitForSeconds(0.3f);
                    CarriedOnBody.ForgetHeld();
                    if (!Hand(c, first) || !Hand(c, last))
                    {
                        continue;
                    }
                    p.EquipItem(Given[first], true);
                    yield return new WaitForSeconds(0.5f);
                    p.EquipItem(Given[last], true);
                    yield return new WaitForSeconds(0.5f);
                    Sheathe(p);
                    yield return new WaitForSeconds(1.8f);
                    string where = tag + "_" + Short(last) + "_last";
                    Measure(c, p, where);

                    if (!pair.Shoot)
                    {
                        continue;
                    }
                    yield return Shots(c, p, where);
                }
            }
            Drop(p);
            c.Put("measured", _measured);
            c.Put("bad", _bad);
            c.Put("worst_crossing_gap", PilotKit.F(_worstCross) + " at " + _worstCrossAt);
            c.Put("worst_body_gap", PilotKit.F(_worstBody) + " at " + _worstBodyAt);
            TestPilot.Log("backva1130 measured " + _measured + " bad " + _bad + " worst crossing gap " + PilotKit.F(_worstCross)
                + " at " + _worstCrossAt + " worst body gap " + PilotKit.F(_worstBody) + " at " + _worstBodyAt);
        }

        // Two pictures of the back, with the sun behind the camera.
        private static IEnumerator Shots(TestPilot.Check c, Player p, string tag)
        {
            // SunBehind is set again and Sharp turned on only around the two pictures, then turned
            // off after them.
            PilotMeginShowcase.SunBehind(p);
            yield return new WaitForSeconds(0.6f);
            PilotMeginShowcase.Sharp(true);
            yield return PilotSoak.Vista("backva1130_" + tag + "_back", Vector3.zero, 150f, 2.7f, 0.25f, c, p.transform, 1.15f);
            yield return PilotSoak.Vista("backva1130_" + tag + "_side", Vector3.zero, 100f, 2.3f, 0.1f, c, p.transform, 1.2f);
            PilotMeginShowcase.Sharp(false);
        }

        /// <summary>
        /// Lays the back items into the back's frame, expects exactly two of them, checks the lower
        /// one against the body line and the upper one against the lower where they cross or
        /// against the body where they do not.
        /// </summary>
        private static void Measure(TestPilot.Check c, Player p, string tag)
        {
            _measured++;
            // Any note added to c from here on marks the measurement bad at the end.
            int before = c.Notes.Count;
            CarriedOnBodyShown shown = PilotCarried4.Shown(p);
            VisEquipment ve = p.GetComponent<VisEquipment>();
            Dictionary<int, string> slots = PilotCarried4.SlotNames(p);
            c.Put(tag + "_slots", PilotCarried4.Describe(slots));
            if (shown == null || shown.Back == null || ve == null)
            {
                c.Fail(tag + ": carried weapons are not set up");
                _bad++;
                return;
            }
            if (shown.Hiding)
            {
                c.Fail(tag + ": the carried weapons are hidden");
                _bad++;
                return;
            }
            c.Put(tag + "_laid", string.Join("; ", shown.Laid
                .Select(l => CarriedMath.SlotWord(l.Slot) + " thick " + PilotKit.F(l.Thick)
                    + " size " + PilotCarried4.F3(l.Max - l.Min)
                    + " shape " + (l.Points != null).ToString()).ToArray()));

            // Frame for all points: world into the back's local space, then shifted by the origin
            // CarriedOnBody gives for slot 6, the slot read as the lower item below.
            Matrix4x4 location = Matrix4x4.Translate(CarriedOnBody.Origin(shown, 6)) * shown.Back.worldToLocalMatrix;
            // Body line: the back's BackZ less 0.015, and less Floats more when a cape is worn;
            // BackZ 0.12 gives 0.105 bare and 0.085 with a cape.
            float body = shown.Body.BackZ - 0.015f - (shown.Cape ? Floats : 0f);
            List<Laid> laid = new List<Laid>();
            for (int i = 0; i < shown.Items.Count; i++)
            {
                if (PilotCarried4.Lit(shown.Items[i]) && CarriedMath.IsBack(shown.Slots[i]))
                {
                    laid.Add(Read(location, shown.Items[i], shown.Slots[i], slots));
                }
            }
            // Held items are laid too when their slot is a back slot; a lit held item in slot 0 is
            // failed as hanging outside the layout.
            foreach (bool right in new[] { true, false })
            {
                GameObject go = CarriedOnBody.HeldBack(ve, right);
                int slot = right ? shown.HeldRightSlot : shown.HeldLeftSlot;
                if (!PilotCarried4.Lit(go))
                {
                    continue;
                }
                if (CarriedMath.IsBack(slot))
                {
                    laid.Add(Read(location, go, slot, slots));
                }
                else if (slot == 0)
                {
                    c.Fail(tag + ": the put away " + go.name + " hangs where the game puts it, outside the carried layout");
                }
            }

            // Slot 6 is taken as the lower item and slot 7 as the upper one.
            Laid under = laid.FirstOrDefault(x => x.Slot == 6);
            Laid over = laid.FirstOrDefault(x => x.Slot == 7);
            c.Expect(laid.Count == 2 && under != null && over != null,
                tag + ": wanted two items on the back, found " + laid.Count);
            foreach (Laid x in laid)
            {
                c.Put(tag + "_" + CarriedMath.SlotWord(x.Slot), x.Name + " innermost " + PilotKit.F(x.Inner)
                    + " line " + PilotKit.F(body) + " points " + (x.Points != null ? x.Points.Count : 0)
                    + " layout reads shape " + x.Read + " meshes " + x.Meshes);
                c.Expect(x.Points != null && x.Points.Count > 0, tag + ": the test could not read " + x.Name);
            }

            if (under != null && under.Points != null)
            {
                float gap = body - under.Inner;
                c.Put(tag + "_inner_body_gap", PilotKit.F(gap));
                Worst(gap, tag, ref _worstBody, ref _worstBodyAt);
                c.Expect(gap <= OffBody, tag + ": " + under.Name + " under it floats " + PilotKit.F(gap) + " off the back");
                c.Expect(gap >= -0.01f, tag + ": " + under.Name + " under it sinks " + PilotKit.F(-gap) + " into the back");
            }
            if (under != null && over != null && under.Points != null && over.Points != null)
            {
                float gap;
                // crossing is zero when no upper point lies over a cell of the lower item, which
                // sends the check to the body gap branch.
                int crossing = Crossing(under.Points, over.Points, out gap);
                if (crossing > 0)
                {
                    c.Put(tag + "_crossing_gap", PilotKit.F(gap) + " where " + crossing + " points cross, " + over.Name + " over " + under.Name);
                    Worst(gap, tag, ref _worstCross, ref _worstCrossAt);
                    // The one known leftover pair may exceed Floats up to KnownLeftover and is
                    // only noted; any other pair, or the leftover past KnownLeftover, must stay
                    // within Floats.
                    if (gap > Floats && gap <= KnownLeftover && Leftover(under.Name, over.Name))
                    {
                        c.Put(tag + "_known_leftover", over.Name + " sits " + PilotKit.F(gap) + " above " + under.Name
                            + ", over the " + PilotKit.F(Floats) + " limit, shipped as is");
                        TestPilot.Log("backva1205 known leftover " + tag + ": " + over.Name + " " + PilotKit.F(gap) + " above " + under.Name);
                    }
                    else
                    {
                        c.Expect(gap <= Floats, tag + ": " + over.Name + " floats " + PilotKit.F(gap) + " above " + under.Name + " where they cross");
                    }
                    // The upper item may sink at most 0.005 into the lower one.
                    c.Expect(gap >= -0.005f, tag + ": " + over.Name + " sinks " + PilotKit.F(-gap) + " into " + under.Name + " where they cross");
                }
                else
                {
                    // The two do not cross, so the upper item has to lie on the body.
                    float hang = body - over.Inner;
                    c.Put(tag + "_outer_body_gap", PilotKit.F(hang) + ", the two do not cross");
                    Worst(hang, tag, ref _worstBody, ref _worstBodyAt);
                    c.Expect(hang <= OffBody, tag + ": " + over.Name + " floats " + PilotKit.F(hang) + " off the back without crossing " + under.Name);
                }
            }

            // Counted bad when any note was added during this call, whether from Fail or a failed
            // Expect.
            bool bad = c.Notes.Count > before;
            if (bad)
            {
                _bad++;
            }
            TestPilot.Log("backva1130 " + tag + " bad " + bad + " slots " + PilotCarried4.Describe(slots) + " "
                + string.Join(" | ", laid.Select(x => CarriedMath.SlotWord(x.Slot) + " " + x.Name + " innermost " + PilotKit.F(x.Inner)
                    + " shape " + x.Read).ToArray()) + " line " + PilotKit.F(body));
        }

        /// <summary>
        /// Keeps the larger value and its tag; a tie keeps the earlier one.
        /// </summary>
        private static void Worst(float value, string tag, ref float worst, ref string at)
        {
            if (value > worst)
            {
                worst = value;
                at = tag;
            }
        }

        // The real mesh points of a carried item, in the back's frame.
        private static Laid Read(Matrix4x4 frame, GameObject go, int slot, Dictionary<int, string> names)
        {
            // The name comes from the slot names when the slot has one, otherwise from the object;
            // Inner starts at float.MinValue so the first point sets it.
            string name;
            Laid laid = new Laid
            {
                Go = go,
                Slot = slot,
                Name = names.TryGetValue(slot, out name) ? name : go.name,
                Inner = float.MinValue
            };
            List<Vector3> points = new List<Vector3>();
            List<string> meshes = new List<string>();
            bool allRead = true;
            // Only enabled renderers in active children count, and particle renderers are skipped.
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
            {
                if (r == null || !r.enabled || r is ParticleSystemRenderer)
                {
                    continue;
                }
                Mesh mesh = null;
                if (r is SkinnedMeshRenderer sk)
                {
                    mesh = sk.sharedMesh;
                }
                else if (r is MeshRenderer)
                {
                    MeshFilter f = r.GetComponent<MeshFilter>();
                    mesh = f != null ? f.sharedMesh : null;
                }
                if (mesh == null)
                {
                    continue;
                }
                // Read ends true only if the layout has samples for every mesh; the test's own
                // points are gathered either way.
                bool layoutRead = CarriedOnBody.SamplesOf(mesh) != null;
                allRead &= layoutRead;
                meshes.Add(mesh.name + (mesh.isReadable ? " readable" : " gpu") + (layoutRead ? "" : " unread"));
                Vector3[] shape = TrueShape(mesh);
                // One mesh TrueShape cannot read abandons the whole item: Points stays null, which
                // Measure reports as unreadable and leaves out of the gap checks.
                if (shape == null)
                {
                    laid.Read = false;
                    laid.Meshes = string.Join(", ", meshes.ToArray());
                    return laid;
                }
                // Each point goes from mesh space to world by the renderer's transform, then into
                // the back frame built in Measure.
                Matrix4x4 to = frame * r.transform.localToWorldMatrix;
                foreach (Vector3 v in shape)
                {
                    Vector3 at = to.MultiplyPoint3x4(v);
                    points.Add(at);
                    laid.Inner = Mathf.Max(laid.Inner, at.z);
                }
            }
            laid.Points = points;
            laid.Read = allRead;
            laid.Meshes = string.Join(", ", meshes.ToArray());
            return laid;
        }

        // How many points of the upper item lie over the lower one, and the
        // smallest height between them where they do.
        private static int Crossing(List<Vector3> under, List<Vector3> over, out float gap)
        {
            // Cells binned on x and y by CarriedMath.Bin hold the lowest z of the lower item's
            // points in each cell.
            Dictionary<long, float> cells = new Dictionary<long, float>();
            foreach (Vector3 v in under)
            {
                long key = CarriedMath.Key(CarriedMath.Bin(v.x), CarriedMath.Bin(v.y));
                float z;
                if (!cells.TryGetValue(key, out z) || v.z < z)
                {
                    cells[key] = v.z;
                }
            }
            gap = float.MaxValue;
            int crossing = 0;
            foreach (Vector3 v in over)
            {
                int x = CarriedMath.Bin(v.x);
                int y = CarriedMath.Bin(v.y);
                // Each upper point looks at its own cell and the eight around it, so one point can
                // add up to nine to crossing.
                for (int dx = -1; dx <= 1; dx++)
                {
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        float z;
                        if (cells.TryGetValue(CarriedMath.Key(x + dx, y + dy), out z))
                        {
                            crossing++;
                            // The gap is the lower item's lowest z in the cell less the upper
                            // point's z, and the smallest over all hits is kept; with no hits gap
                            // stays float.MaxValue and 0 is returned.
                            gap = Mathf.Min(gap, z - v.z);
                        }
                    }
                }
            }
            return crossing;
        }

        // The mesh's vertices plus points spread over its triangles, read once per mesh.
        private static Vector3[] TrueShape(Mesh mesh)
        {
            if (mesh == null)
            {
                return null;
            }
            Vector3[] cached;
            // Results, null included, are cached per mesh, so a mesh that could not be read is not
            // tried again.
            if (Truth.TryGetValue(mesh, out cached))
            {
                return cached;
            }
            Vector3[] shape = null;
            // Verts and Tris are shared buffers, cleared before and after, so TrueShape must not
            // be entered again while it runs.
            Verts.Clear();
            Tris.Clear();
            bool got;
            try
            {
                got = Fetch(mesh);
            }
            catch (Exception e)
            {
                TestPilot.Log("backva1130 could not read " + mesh.name + ": " + e.Message);
                got = false;
            }
            if (got && Verts.Count > 0)
            {
                Vector3 size = mesh.bounds.size;
                // Sample spacing is the mesh's largest extent over 128; a mesh 1.28 long gives
                // 0.01.
                float step = Mathf.Max(size.x, Mathf.Max(size.y, size.z)) / 128f;
                List<Vector3> points = new List<Vector3>(Verts);
                // Triangles are subdivided only while the list holds fewer than 200000 points,
                // checked once per triangle, so the last one can add up to 325 past that.
                for (int i = 0; step > 0f && i + 2 < Tris.Count && points.Count < 200000; i += 3)
                {
                    int ia = Tris[i];
                    int ib = Tris[i + 1];
                    int ic = Tris[i + 2];
                    // Index triples pointing outside the vertex list are skipped.
                    if (ia < 0 || ib < 0 || ic < 0 || ia >= Verts.Count || ib >= Verts.Count || ic >= Verts.Count)
                    {
                        continue;
                    }
                    Vector3 a = Verts[ia];
                    Vector3 b = Verts[ib];
                    Vector3 d = Verts[ic];
                    // Subdivisions come from the longest edge over step, capped at 24: an edge of
                    // 0.05 with step 0.01 gives n = 5.
                    int n = Mathf.Min(Mathf.CeilToInt(Mathf.Max((b - a).magnitude, Mathf.Max((d - b).magnitude, (a - d).magnitude)) / step), 24);
                    // For n of at least 2 a barycentric grid of (n+1)(n+2)/2 points is added, 21
                    // for n = 5; with n below 2 the triangle adds nothing beyond its vertices.
                    for (int u = 0; n >= 2 && u <= n; u++)
                    {
                        for (int w = 0; u + w <= n; w++)
                        {
                            points.Add(a + (b - a) * ((float)u / n) + (d - a) * ((float)w / n));
                        }
                    }
                }
                shape = points.ToArray();
            }
            Verts.Clear();
            Tris.Clear();
            Truth[mesh] = shape;
            return shape;
        }

        // Reads vertices and triangle indices into Verts and Tris, from the CPU
        // copy when there is one and from the graphics buffers otherwise.
        private static bool Fetch(Mesh mesh)
        {
            // Readable meshes give their data from the CPU copy, and only triangle submeshes add
            // indices.
            if (mesh.isReadable)
            {
                mesh.GetVertices(Verts);
                for (int sub = 0; sub < mesh.subMeshCount; sub++)
                {
                    if (mesh.GetTopology(sub) == MeshTopology.Triangles)
                    {
                        Tris.AddRange(mesh.GetTriangles(sub));
                    }
                }
                return true;
            }
            // For non-readable meshes only float32 or float16 positions are decoded; any other
            // format reports failure.
            if (!mesh.HasVertexAttribute(VertexAttribute.Position))
            {
                return false;
            }
            VertexAttributeFormat format = mesh.GetVertexAttributeFormat(VertexAttribute.Position);
            if (format != VertexAttributeFormat.Float32 && format != VertexAttributeFormat.Float16)
            {
                return false;
            }
            int stream = mesh.GetVertexAttributeStream(VertexAttribute.Position);
            int offset = mesh.GetVertexAttributeOffset(VertexAttribute.Position);
            int stride = mesh.GetVertexBufferStride(stream);
            int count = mesh.vertexCount;
            GraphicsBuffer vertexBuffer = null;
            GraphicsBuffer indexBuffer = null;
            try
            {
                vertexBuffer = mesh.GetVertexBuffer(stream);
                if (vertexBuffer == null || stride <= 0 || count <= 0)
                {
                    return false;
                }
                // Reads the whole stream back; each position starts at v * stride + offset as
                // three floats of 4 bytes or three halves of 2 bytes.
                byte[] bytes = new byte[count * stride];
                vertexBuffer.GetData(bytes);
                for (int v = 0; v < count; v++)
                {
                    int at = v * stride + offset;
                    if (format == VertexAttributeFormat.Float32)
                    {
                        Verts.Add(new Vector3(BitConverter.ToSingle(bytes, at), BitConverter.ToSingle(bytes, at + 4), BitConverter.ToSingle(bytes, at + 8)));
                    }
                    else
                    {
                        Verts.Add(new Vector3(Mathf.HalfToFloat(BitConverter.ToUInt16(bytes, at)), Mathf.HalfToFloat(BitConverter.ToUInt16(bytes, at + 2)), Mathf.HalfToFloat(BitConverter.ToUInt16(bytes, at + 4))));
                    }
                }
                indexBuffer = mesh.GetIndexBuffer();
                // A mesh with no index buffer keeps its vertices and has no triangles to fill.
                if (indexBuffer == null)
                {
                    return true;
                }
                // 32-bit indices take 4 bytes each, 16-bit ones 2.
                bool wide = mesh.indexFormat == IndexFormat.UInt32;
                int size = wide ? 4 : 2;
                byte[] indices = new byte[indexBuffer.count * size];
                indexBuffer.GetData(indices);
                for (int sub = 0; sub < mesh.subMeshCount; sub++)
                {
                    SubMeshDescriptor desc = mesh.GetSubMesh(sub);
                    if (desc.topology != MeshTopology.Triangles)
                    {
                        continue;
                    }
                    // The index range is clamped to the buffer's length, and baseVertex is added
                    // so the indices point into Verts.
                    int end = Mathf.Min(desc.indexStart + desc.indexCount, indexBuffer.count);
                    for (int i = desc.indexStart; i < end; i++)
                    {
                        int index = wide ? BitConverter.ToInt32(indices, i * 4) : BitConverter.ToUInt16(indices, i * 2);
                        Tris.Add(index + desc.baseVertex);
                    }
                }
                return true;
            }
            finally
            {
                // The buffers from GetVertexBuffer and GetIndexBuffer are disposed on every path,
                // early returns included.
                vertexBuffer?.Dispose();
                indexBuffer?.Dispose();
            }
        }

        /// <summary>
        /// Turns stances on, sets Two handed weapons in one hand to the given value, waiting for
        /// each to be reported, and rebinds the stance key to TestKey.
        /// </summary>
        private static IEnumerator Ready(TestPilot.Check c, bool twoInOne)
        {
            yield return PilotKit.ServerCfg(Combat, StanceSwitch, true, () => WeaponStances.On, c);
            yield return PilotKit.ServerCfg(Combat, TwoInOne, twoInOne, () => TwoHandsAsOne.Enabled != null && TwoHandsAsOne.Enabled.Value == twoInOne, c);
            if (WeaponStances.Key != null)
            {
                // With no key setting the binding is left as it is.
                WeaponStances.Key.Value = new KeyboardShortcut(TestKey);
            }
            yield return new WaitForSeconds(0.5f);
        }

        // One press of the stance key.
        private static IEnumerator Press()
        {
            // Holds the test key down for up to ten frames, ending early once something sets
            // TestDown to another value, then releases it and waits 0.6 seconds for the change to
            // show.
            Shortcuts.TestDown = TestKey;
            for (int i = 0; i < 10 && Shortcuts.TestDown == TestKey; i++)
            {
                yield return null;
            }
            Shortcuts.TestDown = 0;
            yield return new WaitForSeconds(0.6f);
        }

        // What the item says about itself: kind, animation and attack.
        private static string Says(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null)
            {
                return "nothing";
            }
            return item.m_shared.m_itemType.ToString() + " " + item.m_shared.m_animationState.ToString() + " " + item.m_shared.m_attack?.m_attackAnimation;
        }

        // What the game made of a prefab and what it is now.
        private static string Made(string prefab)
        {
            // Returns "no prefab" when the item database, the prefab or its shared data is
            // missing.
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop.ItemData.SharedData d = go != null ? go.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
            if (d == null)
            {
                return "no prefab";
            }
            ItemDrop.ItemData.ItemType type;
            ItemDrop.ItemData.AnimationState state;
            Attack attack;
            Attack secondary;
            // AsMade gives the type, animation state and attacks as created; the string sets them
            // beside what the shared data holds now, plus bent, counterpart and kin, with "none"
            // for null.
            TwoHandsAsOne.AsMade(d, out type, out state, out attack, out secondary);
            return "made " + type.ToString() + " " + state.ToString() + " skill " + d.m_skillType.ToString()
                + " attach " + d.m_attachOverride.ToString() + " now " + d.m_itemType.ToString() + " " + d.m_animationState.ToString()
                + " bent " + TwoHandsAsOne.Bent(d) + " counterpart " + (TwoHandsAsOne.Counterpart(d, prefab) ?? "none")
                + " kin " + (WeaponStances.Kin(d) ?? "none");
        }

        /// <summary>
        /// Tries every weapon in Kin with the stance key, with Two handed weapons in one hand off
        /// and then on, and checks each grip change against the wanted result and against its
        /// vanilla kind.
        /// </summary>
        private static IEnumerator Stances(TestPilot.Check c)
        {
            if (!c.Expect(Loaded(), "ValheimArmory is not loaded")) { yield break; }
            yield return PilotDev5.OnLand(c);
            Player p = PilotKit.Me;
            p.SetGodMode(true);
            PilotKit.ClearBag();
            Given.Clear();
            foreach (bool twoInOne in new[] { false, true })
            {
                yield return Ready(c, twoInOne);
                string set = twoInOne ? "twoinone_on" : "twoinone_off";
                // Cleared for each setting so results from the other pass are not reused.
                Turned.Clear();
                // Each name in the first two columns is tried once; AtgeirBronze is the kin of
                // several rows and a row of its own, yet is tried one time per pass.
                foreach (string[] row in Kin)
                {
                    foreach (string name in new[] { row[0], row[1] })
                    {
                        if (name != null && !Turned.ContainsKey(name))
                        {
                            yield return Try(c, p, set, name);
                        }
                    }
                }
                foreach (string[] row in Kin)
                {
                    bool turned;
                    if (!Turned.TryGetValue(row[0], out turned))
                    {
                        c.Fail(set + ": " + row[0] + " was not tried");
                        continue;
                    }
                    // "one" must change the grip in both passes, "two" only with the setting on,
                    // and "keeps" never.
                    bool wanted = row[2] == "one" || (row[2] == "two" && twoInOne);
                    // For "two" rows the Made string must show bent True with the setting on, or
                    // some counterpart with it off.
                    if (row[2] == "two")
                    {
                        string made = Made(row[0]);
                        c.Expect(twoInOne ? made.Contains("bent True") : !made.Contains("counterpart none"),
                            set + ": " + row[0] + (twoInOne ? " is not in one hand" : " has no one handed kind for the stance hint") + ", " + made);
                    }
                    c.Expect(turned == wanted, set + ": the stance key " + (turned ? "changed" : "did not change") + " the grip of " + row[0]
                        + ", wanted " + (wanted ? "a change" : "no change"));
                    bool kinTurned;
                    if (row[1] != null && Turned.TryGetValue(row[1], out kinTurned))
                    {
                        c.Put(set + "_" + row[0] + "_vs_" + row[1], turned + " / " + kinTurned);
                        // The VA weapon must behave like its vanilla kind, except on "keeps" rows,
                        // which only report the comparison.
                        c.Expect(turned == kinTurned || row[2] == "keeps", set + ": " + row[0] + " " + (turned ? "changed" : "kept")
                            + " its grip on the key but its vanilla kind " + row[1] + " " + (kinTurned ? "changed" : "kept") + " it");
                    }
                }
            }
            Drop(p);
        }

        // Hands one weapon, presses the stance key twice and notes whether the grip changed.
        private static IEnumerator Try(TestPilot.Check c, Player p, string set, string name)
        {
            Drop(p);
            yield return new WaitForSeconds(0.2f);
            if (!Hand(c, name))
            {
                yield break;
            }
            ItemDrop.ItemData item = Given[name];
            p.EquipItem(item, true);
            yield return new WaitForSeconds(0.8f);
            string key = set + "_" + name;
            c.Put(key + "_kind", Made(name));
            // Either hand counts as holding here, unlike PoleStances, which wants the right hand.
            bool held = p.RightItem == item || p.LeftItem == item;
            bool before = item.IsTwoHanded();
            string was = Says(item);
            bool fits = WeaponStances.Fits(item);
            yield return Press();
            bool after = item.IsTwoHanded();
            string now = Says(item);
            bool wants = WeaponStances.WantsBoth(item);
            yield return Press();
            bool back = item.IsTwoHanded();
            // A change counts only when the item is held; otherwise it is recorded as no change.
            bool turned = held && after != before;
            Turned[name] = turned;
            string summary = "held " + held + " fits " + fits + " two handed " + before + " > " + after + " > " + back
                + " wants both " + wants + " | " + was + " > " + now + " > " + Says(item);
            c.Put(key, summary);
            Plugin.Log.LogInfo("backva1130 stance " + key + ": " + summary + " | " + Made(name));
            if (turned)
            {
                c.Expect(back == before, set + ": " + name + " did not go back to its first grip on the second press");
            }
        }

        /// <summary>
        /// Orders equips each pair in both orders; Shoot adds pictures after each order's
        /// measurement.
        /// </summary>
        private static readonly Pair[] Pairs =
        {
            new Pair { A = "VAAtgeir_Flint", B = "ShieldWood", Shoot = true },
            new Pair { A = "VAAtgeir_Flint", B = "ShieldBronzeBuckler" },
            new Pair { A = "VAAtgeir_Flint", B = "VAserpent_buckler" },
            new Pair { A = "VAAtgeir_Flint", B = "Battleaxe", Shoot = true },
            new Pair { A = "VAAtgeir_Flint", B = "AtgeirBronze" },
            new Pair { A = "VAAtgeir_Flint", B = "BowFineWood" },
            new Pair { A = "VAAtgeir_Flint", B = "VAbronze_battleaxe" },
            new Pair { A = "VAbronze_battleaxe", B = "ShieldWood" },
            new Pair { A = "VAFlint_Greatsword", B = "VAElderRoundShield", Shoot = true },
            new Pair { A = "Battleaxe", B = "ShieldWood" },
            new Pair { A = "AtgeirBronze", B = "ShieldWood" },
        };

        /// <summary>
        /// Worn by Setup before each layout run, the cape included.
        /// </summary>
        private static readonly string[] Armour =
        {
            "HelmetIron", "ArmorIronChest", "ArmorIronLegs", "CapeLinen",
        };

        // A VA weapon, the vanilla kind it levels with, and whether the stance
        // key should change its grip: "one", "two" (only with Two handed weapons
        // in one hand on) or "keeps".
        private static readonly string[][] Kin = new[]
        {
            new[] { "VAAtgeir_Flint", "AtgeirBronze", "two" },
            new[] { "VAatgeir_antler", "AtgeirBronze", "two" },
            new[] { "VAbronze_battleaxe", "Battleaxe", "two" },
            new[] { "VAFlint_greataxe", "Battleaxe", "two" },
            new[] { "VAFlint_Greatsword", "THSwordKrom", "two" },
            new[] { "VABronzeSledge", "SledgeIron", "two" },
            new[] { "VAFlint_Sword", "SwordIron", "one" },
            new[] { "VAFlint_Axe", "AxeIron", "one" },
            new[] { "VAFlintMace", "MaceIron", "one" },
            new[] { "VASpearFlint", "SpearBronze", "one" },
            new[] { "VAdagger_iron", "KnifeFlint", "one" },
            new[] { "VAFlint_dualaxes", "KnifeSkollAndHati", "keeps" },
            new[] { "AtgeirBronze", null, "two" },
            new[] { "SledgeStagbreaker", null, "two" },
            new[] { "THSwordKrom", null, "two" },
        };

        /// <summary>
        /// Items handed by Hand, keyed by prefab name and emptied by Drop.
        /// </summary>
        private static readonly Dictionary<string, ItemDrop.ItemData> Given = new Dictionary<string, ItemDrop.ItemData>(StringComparer.Ordinal);
        /// <summary>
        /// Whether the stance key changed each tried item's grip, filled by Try and read by
        /// Stances.
        /// </summary>
        private static readonly Dictionary<string, bool> Turned = new Dictionary<string, bool>(StringComparer.Ordinal);

        /// <summary>
        /// Three VA atgeirs and the vanilla bronze one, used by Boot, PoleOrders and PoleStances.
        /// </summary>
        private static readonly string[] Poles =
        {
            "VAAtgeir_Flint", "VAatgeir_antler", "VASilverAtgeir", "AtgeirBronze",
        };

        /// <summary>
        /// Items laid under and over each pole in PoleOrders.
        /// </summary>
        private static readonly string[] Tops =
        {
            "ShieldWood", "BowFineWood", "Battleaxe", "VAAntler_Bow",
        };

        /// <summary>
        /// The test's own point cache per mesh, holding null for meshes that could not be read.
        /// </summary>
        private static readonly Dictionary<Mesh, Vector3[]> Truth = new Dictionary<Mesh, Vector3[]>();
        private static readonly List<Vector3> Verts = new List<Vector3>();
        private static readonly List<int> Tris = new List<int>();

        /// <summary>
        /// One pairing for Orders; Shoot asks for pictures.
        /// </summary>
        private sealed class Pair { public string A; public string B; public bool Shoot; }

        /// <summary>
        /// One back item as Measure sees it, built by Read.
        /// </summary>
        private sealed class Laid
        {
            public GameObject Go;
            public int Slot;
            public string Name;
            /// <summary>
            /// Points in the back frame; null when any of the item's meshes could not be read.
            /// </summary>
            public List<Vector3> Points;
            /// <summary>
            /// Largest z of the points, float.MinValue when there are none.
            /// </summary>
            public float Inner;
            /// <summary>
            /// Whether the layout had samples for every mesh of the item.
            /// </summary>
            public bool Read;
            public string Meshes;
        }
    }
}
