/*
 * Registers a pilot suite of eight build-idea checks that TestPilot runs one after another in a
 * fixed order. Most checks set a config entry through PilotKit.Cfg, wait for the change to land,
 * and then read its effect. The effect is read either from game objects and ZDO values or by
 * calling the private hooks that carry the feature, found through AccessTools reflection. Values
 * go out through c.Put and pass or fail through c.Expect. A missing prefab, component or hook ends
 * a check with c.Skip instead of a failure, and spawned objects are removed again with
 * PilotKit.Remove.
 */
using System;
using System.Collections;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Pilot checks for the build ideas.
    ///
    /// Each item is a setting, so each check switches it where it has to, looks for what the
    /// setting does, and puts the setting back.
    /// </summary>
    internal static class PilotBuildIdeas
    {
        private const string S = "buildideas";

        /// <summary>
        /// These reflection handles are null when the named method is not found, so each check that
        /// uses one tests it for null first and skips.
        /// </summary>
        private static readonly MethodInfo UseDoor                     = AccessTools.Method(typeof(Door), "RPC_UseDoor");
        private static readonly MethodInfo CanRemove                    = AccessTools.Method(typeof(Player), "CheckCanRemovePiece");

        /// <summary>
        /// GhostStarts, GhostEnds and SitOnFloor are static hooks, invoked with a null target.
        /// </summary>
        private static readonly MethodInfo GhostStarts                  = AccessTools.Method(typeof(BuildNearPlaces), "GhostStarts");
        private static readonly MethodInfo GhostEnds                    = AccessTools.Method(typeof(BuildNearPlaces), "GhostEnds");
        private static readonly MethodInfo SitOnFloor                   = AccessTools.Method(typeof(ChestSnapPoints), "ChestsSitOnTheFloor");

        // The player's placement ghost, swapped for a spawned workbench while the hooks run
        private static readonly AccessTools.FieldRef<Player, GameObject> Ghost = SafeAccess.FieldRef<Player, GameObject>("m_placementGhost");

        internal static void Register()
        {
            // Hands the All runner to TestPilot under the key S.
            TestPilot.Suites[S] = All;
        }

        private static IEnumerator All(TestPilot t)
        {
            // The checks run by day, after a short wait.
            PilotDev5.Day();
            yield return new UnityEngine.WaitForSeconds(2f);
            // Every check here is given 120 as its last argument to t.Run.
            yield return t.Run(S, "I04 hammer repairs a ship with no workbench near", (c) => RepairAnywhere(c), 120f);
            yield return t.Run(S, "I16 workbench ghost may sit on a slope while the setting is on", (c) => Slopes(c), 120f);
            yield return t.Run(S, "I19 plants need less room at half", (c) => PlantRoomHalf(c), 120f);
            yield return t.Run(S, "I19 a chest ghost does not snap to a floor", (c) => ChestFloor(c), 120f);
            yield return t.Run(S, "I20 chest colour paints the hover name", (c) => ChestColour(c), 120f);
            yield return t.Run(S, "I31 flipped door opens the other way", (c) => DoorFlipped(c), 120f);
            yield return t.Run(S, "I34 hide water pieces takes them out of the hammer", (c) => HideWater(c), 120f);
            yield return t.Run(S, "I35 longship shield colours cycle and are saved", (c) => Shields(c), 120f);
        }

        /// <summary>A ship somewhere on land, with the toggle off and then on, and cleaned up again.</summary>
        private static IEnumerator RepairAnywhere(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // The karve is spawned six ahead and one metre up so it rests on land rather than in
            // water.
            GameObject ship = PilotKit.Spawn("Karve", PilotKit.Ahead(6f, 0f) + Vector3.up);
            yield return new UnityEngine.WaitForSeconds(1f);
            Piece piece = ship != null ? ship.GetComponent<Piece>() : null;
            // The ship is passed to Remove even on this early exit, so a karve spawned without a
            // Piece does not stay behind.
            if (p == null || piece == null || CanRemove == null) { c.Skip("no player, no karve or no CheckCanRemovePiece"); PilotKit.Remove(ship); yield break; }

            // NoCost returns the earlier state, which is handed back to it below.
            bool cost = PilotKit.NoCost(false);
            object apart = PilotKit.CfgGet("3 - Building", "Hammer takes apart ships and carts");
            // Taking apart ships is switched off so that setting cannot be what lets
            // CheckCanRemovePiece pass.
            PilotKit.Cfg("3 - Building", "Hammer takes apart ships and carts", false);
            PilotKit.Cfg("3 - Building", "Hammer repairs ships anywhere", false);
            yield return new UnityEngine.WaitForSeconds(0.5f);
            // Calls the private CheckCanRemovePiece on the player directly, giving the game's own
            // verdict for this karve.
            bool vanilla = (bool)CanRemove.Invoke(p, new object[] { piece });
            // Records whether a build station of the piece's kind is in range of the player, using
            // an empty name when the piece has no crafting station.
            bool station = CraftingStation.HaveBuildStationInRange(piece.m_craftingStation != null ? piece.m_craftingStation.m_name : "", p.transform.position) != null;
            PilotKit.Cfg("3 - Building", "Hammer repairs ships anywhere", true);
            yield return new UnityEngine.WaitForSeconds(0.5f);
            bool anywhere = (bool)CanRemove.Invoke(p, new object[] { piece });

            // put it back before the result is decided
            PilotKit.Cfg("3 - Building", "Hammer repairs ships anywhere", false);
            if (apart != null) PilotKit.Cfg("3 - Building", "Hammer takes apart ships and carts", apart);
            PilotKit.NoCost(cost);

            c.Put("station_near", station);
            c.Put("vanilla", vanilla);
            c.Put("setting_on", anywhere);
            c.Expect(anywhere, "with the setting on the karve may be repaired here");
            // With a workbench near, the game may allow the repair anyway, so the vanilla refusal
            // is only asserted when none is in range.
            if (!station) c.Expect(!vanilla, "with the setting off and no workbench near the game still refuses");
            PilotKit.Remove(ship);
        }

        /// <summary>The slope hooks are told around the ghost being put down, and the setting is read as they fire.</summary>
        private static IEnumerator Slopes(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            if (p == null || Ghost == null || GhostStarts == null || GhostEnds == null) { c.Skip("no player or no ghost hooks"); yield break; }

            PilotKit.Cfg("3 - Building", "Pieces on slopes", true);
            // Settled waits for the config change to reach the game before the hooks read it.
            yield return Settled();
            c.Put("setting_on", BuildNearPlaces.Slopes != null && BuildNearPlaces.Slopes.Value);

            // one ghost to look at, restored whatever happens
            bool eased = false, back = false, off = false;
            bool made = OneGhost(p, (piece) =>
            {
                // GhostStarts receives the player, and the piece's level-ground flag is read
                // straight after, so eased is true only if the hook cleared it.
                GhostStarts.Invoke(null, new object[] { p });
                eased = !piece.m_notOnTiltingSurface;
                // new object[1] passes null as the hook's single argument; back is true when the
                // flag is set again afterwards.
                GhostEnds.Invoke(null, new object[1]);
                back = piece.m_notOnTiltingSurface;
            });

            PilotKit.Cfg("3 - Building", "Pieces on slopes", false);
            yield return Settled();
            // The && short-circuits, so a failed first ghost means no second workbench is spawned.
            made = made && OneGhost(p, (piece) =>
            {
                GhostStarts.Invoke(null, new object[] { p });
                // With the setting off, the flag is expected to stay set while the hooks fire.
                off = piece.m_notOnTiltingSurface;
                GhostEnds.Invoke(null, new object[1]);
            });

            // made is false when the ghost could not be spawned or its workbench does not need
            // level ground, cases where lifting the rule would prove nothing.
            if (!made) { c.Skip("no workbench ghost or the workbench no longer needs level ground"); yield break; }
            c.Put("eased_while_on", eased);
            c.Put("restored_after", back);
            c.Put("kept_while_off", off);
            c.Expect(eased && back && off, "the level ground rule is lifted only while placing with the setting on");
        }

        private static IEnumerator Settled()
        {
            yield return new UnityEngine.WaitForSeconds(0.5f);
            // After a half-second wait, this waits up to 300 frames while ConfigSync is still
            // pumping, then another half second.
            for (int i = 0; i < 300 && ConfigSync.Pumping; i++) yield return null;
            yield return new UnityEngine.WaitForSeconds(0.5f);
        }

        private static bool OneGhost(Player p, Action<Piece> look)
        {
            // The flag is raised only around this spawn, so the workbench comes up as an
            // unnetworked ghost-like object; later spawns are unaffected.
            ZNetView.m_forceDisableInit = true;
            GameObject g = PilotKit.Spawn("piece_workbench", PilotKit.Ahead(4f, 0f));
            ZNetView.m_forceDisableInit = false;
            Piece piece = g != null ? g.GetComponent<Piece>() : null;
            // A piece that already ignores tilt cannot show the rule being lifted, so the object
            // is destroyed and false returned.
            if (piece == null || !piece.m_notOnTiltingSurface) { if (g != null) UnityEngine.Object.Destroy(g); return false; }

            GameObject was = Ghost(p);
            Ghost(p) = g;
            try { look(piece); }
            finally { Ghost(p) = was; UnityEngine.Object.Destroy(g); }
            return true;
        }

        private static IEnumerator PlantRoomHalf(TestPilot.Check c)
        {
            GameObject prefab = PilotKit.Prefab("sapling_carrot");
            Plant model = prefab != null ? prefab.GetComponent<Plant>() : null;
            if (model == null) { c.Skip("no carrot sapling prefab"); yield break; }

            // Half the room is set before the sapling is spawned, so the planted copy is built
            // under the new value.
            PilotKit.Cfg("5 - Production", "Room plants need", 0.5f);
            yield return new UnityEngine.WaitForSeconds(0.5f);
            GameObject one = PilotKit.Spawn("sapling_carrot", PilotKit.Ahead(5f, 0f));
            // One frame passes before the spawned plant's radius is read.
            yield return null;
            Plant made = one != null ? one.GetComponent<Plant>() : null;
            // The setting goes back to 1, not to any earlier value.
            PilotKit.Cfg("5 - Production", "Room plants need", 1f);

            c.Put("prefab_radius", model.m_growRadius);
            c.Put("planted_radius", made != null ? made.m_growRadius : -1f);
            // A prefab radius of 0.5 would need a planted radius of 0.25, within 0.001.
            c.Expect(made != null && Mathf.Abs(made.m_growRadius - model.m_growRadius * 0.5f) < 0.001f, "the planted carrot needs half the game's room");
            c.Expect(Mathf.Abs(prefab.GetComponent<Plant>().m_growRadius - model.m_growRadius) < 0.001f, "the prefab itself is untouched");
            PilotKit.Remove(one);
        }

        private static IEnumerator ChestFloor(TestPilot.Check c)
        {
            if (SitOnFloor == null) { c.Skip("no ChestsSitOnTheFloor"); yield break; }
            GameObject floor = PilotKit.Spawn("wood_floor", PilotKit.Ahead(6f, 0f));
            GameObject chest = PilotKit.Spawn("piece_chest_wood", PilotKit.Ahead(6f, 3f));
            yield return new UnityEngine.WaitForSeconds(0.5f);

            // the floor's own snap point stands in for the one a hammer finds
            Transform snap = null;
            if (floor != null)
                foreach (Transform ch in floor.transform) if (ch.CompareTag("snappoint")) { snap = ch; break; }
            if (chest == null || snap == null) { c.Skip("no chest or no floor snap point"); PilotKit.Remove(floor); PilotKit.Remove(chest); yield break; }

            PilotKit.Cfg("8 - Containers", "Chests sit on the floor", true);
            yield return new UnityEngine.WaitForSeconds(0.5f);
            // The second argument starts true; reflection writes by-reference results back into
            // the array, so args[1] holds the hook's verdict afterwards.
            object[] args = new object[] { chest.transform, true, chest.transform, snap };
            SitOnFloor.Invoke(null, args);
            // refused is true only when the hook turned the verdict to false.
            bool refused = (bool)args[1] == false;

            PilotKit.Cfg("8 - Containers", "Chests sit on the floor", false);
            yield return new UnityEngine.WaitForSeconds(0.5f);
            // A fresh array starts the second call from true again, so a false left by the first
            // call cannot carry over.
            object[] back = new object[] { chest.transform, true, chest.transform, snap };
            SitOnFloor.Invoke(null, back);

            c.Put("refused_while_on", refused);
            c.Put("kept_while_off", back[1]);
            c.Expect(refused && (bool)back[1], "a chest skips a floor snap point only while the setting is on");
            PilotKit.Remove(floor);
            PilotKit.Remove(chest);
        }

        private static IEnumerator ChestColour(TestPilot.Check c)
        {
            GameObject chest = PilotKit.Spawn("piece_chest_wood", PilotKit.Ahead(4f, 0f));
            yield return new UnityEngine.WaitForSeconds(0.5f);
            Container box = chest != null ? chest.GetComponent<Container>() : null;
            ZNetView view = chest != null ? chest.GetComponent<ZNetView>() : null;
            if (box == null || view == null || !view.IsValid()) { c.Skip("no chest"); PilotKit.Remove(chest); yield break; }

            PilotKit.Cfg("8 - Containers", "Chest name colours", true);
            yield return new UnityEngine.WaitForSeconds(0.5f);
            // The colour index 2 is written into the chest's ZDO while the setting is on.
            view.GetZDO().Set("MP_ChestColour", 2);
            string coloured = box.GetHoverText();

            PilotKit.Cfg("8 - Containers", "Chest name colours", false);
            yield return new UnityEngine.WaitForSeconds(0.5f);
            // The ZDO still holds index 2 here, so a plain name shows that the setting, not the
            // stored value, decides the colour.
            string plain = box.GetHoverText();

            c.Put("hover_on", coloured);
            c.Put("hover_off", plain);
            // An ordinal comparison matches the tag character by character, with no culture rules.
            c.Expect(coloured.StartsWith("<color=" + ChestNames.Palette[2] + ">", StringComparison.Ordinal), "the chest name shows in the second colour");
            c.Expect(!plain.StartsWith("<color=", StringComparison.Ordinal), "with the setting off the name is plain again");
            PilotKit.Remove(chest);
        }

        /// <summary>The use is called on the real Door and the state it leaves is read back.</summary>
        private static int UseState(Door door, ZNetView view)
        {
            // Calls the private RPC_UseDoor with sender 0 and the forward flag true, the same push
            // each time.
            UseDoor.Invoke(door, new object[] { 0L, true });
            // The door's state is read from its ZDO: 0 when unset, 1 for open one way and -1 for
            // the other, as the later expectation uses.
            return view.GetZDO().GetInt(ZDOVars.s_state, 0);
        }

        private static IEnumerator DoorFlipped(TestPilot.Check c)
        {
            GameObject made = PilotKit.Spawn("wood_door", PilotKit.Ahead(4f, 0f));
            // The two-second waits give the door time to register its ZDO and to finish each
            // swing.
            yield return new UnityEngine.WaitForSeconds(2f);
            Door door = made != null ? made.GetComponent<Door>() : null;
            ZNetView view = made != null ? made.GetComponent<ZNetView>() : null;
            if (door == null || view == null || !view.IsValid() || UseDoor == null) { c.Skip("no door or no RPC_UseDoor"); PilotKit.Remove(made); yield break; }

            ZDO zdo = view.GetZDO();
            // The flip is cleared first so the plain push shows the unflipped direction.
            zdo.Set(DoorFlip.FlipHash, false);
            int plain = UseState(door, view);

            // Using it again closes the door before it is flipped.
            yield return new UnityEngine.WaitForSeconds(2f);
            UseState(door, view);
            yield return new UnityEngine.WaitForSeconds(2f);
            zdo.Set(DoorFlip.FlipHash, true);
            int flipped = UseState(door, view);

            c.Put("state_plain", plain);
            c.Put("state_flipped", flipped);
            // The same forward push must give 1 before flipping and -1 after.
            c.Expect(plain == 1 && flipped == -1, "the same push opens the door the other way once it is flipped");
            PilotKit.Remove(made);
        }

        private static IEnumerator HideWater(TestPilot.Check c)
        {
            GameObject waterPrefab = PilotKit.Prefab("MP_Water1x1");
            Piece water = waterPrefab != null ? waterPrefab.GetComponent<Piece>() : null;
            GameObject panePrefab = PilotKit.Prefab("MP_GlassPane");
            Piece pane = panePrefab != null ? panePrefab.GetComponent<Piece>() : null;
            if (water == null || pane == null) { c.Skip("no water or glass piece this session"); yield break; }

            // glass pieces are switched on so one can be checked
            object was = PilotKit.CfgGet("0 - Features", "Glass and round pieces");
            PilotKit.Cfg("0 - Features", "Glass and round pieces", true);
            PilotKit.Cfg("3 - Building", "Hide water pieces", true);
            yield return new UnityEngine.WaitForSeconds(2f);
            // The flags are read off the prefabs' Piece components, which is where the hammer
            // lists pieces from.
            bool hiddenWater = !water.m_enabled;
            bool glassOnly = pane.m_enabled;

            PilotKit.Cfg("3 - Building", "Hide water pieces", false);
            yield return new UnityEngine.WaitForSeconds(2f);
            bool back = water.m_enabled;

            // The glass setting is restored only if it had a readable value; hide water is left
            // off.
            if (was != null) PilotKit.Cfg("0 - Features", "Glass and round pieces", was);

            c.Put("water_hidden", hiddenWater);
            c.Put("glass_still_shown", glassOnly);
            c.Put("water_back", back);
            c.Expect(hiddenWater && glassOnly && back, "only the water pieces leave the hammer, and they come back when it is off");
        }

        private static IEnumerator Shields(TestPilot.Check c)
        {
            GameObject made = PilotKit.Spawn("VikingShip", PilotKit.Ahead(10f, 0f) + Vector3.up);
            yield return new UnityEngine.WaitForSeconds(2f);
            ZNetView view = made != null ? made.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid()) { c.Skip("no longship"); PilotKit.Remove(made); yield break; }

            // The shields are part of the upgrade kit, so that switches on here and is put back.
            object kit = PilotKit.CfgGet("10 - Sailing", "Longship upgrades");
            PilotKit.Cfg("10 - Sailing", "Longship upgrades", true);
            PilotKit.Cfg("10 - Sailing", "Longship shield colours", true);
            yield return new UnityEngine.WaitForSeconds(0.5f);

            ZDO zdo = view.GetZDO();
            // Bit 16 is set on the ship's upgrade mask without clearing any other bits already
            // there.
            zdo.Set("MP_lsu", zdo.GetInt("MP_lsu", 0) | 16);
            // walking the whole cycle has to bring it round to the own look
            zdo.Set("MP_lsu_shields", ShipKit.NextShields(zdo.GetInt("MP_lsu_shields", 0)));
            Color[] first = ShipKit.ShieldColours(zdo);
            // Jumping to the last scheme index makes the next step wrap round.
            zdo.Set("MP_lsu_shields", ShipKit.ShieldSchemes.Length - 1);
            zdo.Set("MP_lsu_shields", ShipKit.NextShields(zdo.GetInt("MP_lsu_shields", 0)));
            Color[] wrapped = ShipKit.ShieldColours(zdo);

            yield return new UnityEngine.WaitForSeconds(1f);
            PilotKit.Cfg("10 - Sailing", "Longship shield colours", false);
            yield return new UnityEngine.WaitForSeconds(0.5f);
            // The same ZDO still holds a scheme, so null here means the switched-off setting
            // ignores it.
            Color[] off = ShipKit.ShieldColours(zdo);

            // The upgrade kit setting is restored only when it had a readable value; shield
            // colours stay off.
            if (kit != null) PilotKit.Cfg("10 - Sailing", "Longship upgrades", kit);

            c.Put("first_colours", first != null ? first.Length : 0);
            // A null colour array stands for the ship's own look, for both the wrapped and the
            // switched-off cases.
            c.Put("wrapped_is_own", wrapped == null);
            c.Put("off_is_own", off == null);
            c.Expect(first != null && first.Length == 2 && wrapped == null && off == null, "the first scheme is two colours, the last wraps to the own look, and off leaves them alone");
            PilotKit.Remove(made);
        }

    }
}
