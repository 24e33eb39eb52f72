/*
 * Test suite run under the key "grab" that drives a player through picking up, carrying, placing,
 * undoing and cancelling a built wall, then calls the move check directly with cases it expects
 * refused. Suite saves two settings, switches them on, runs Body through the test runner, and
 * afterwards restores the settings, clears the pilot flags and removes what was built. Body steers
 * GrabCarry by setting its Pilot fields and then polling Carrying and Waiting frame by frame. It
 * records values with c.Put and pass or fail results with c.Expect. The Made list is shared: Build
 * and Body add to it, and Suite empties it once the run ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class PilotGrab
    {
        /// <summary>
        /// Key for the suite in TestPilot.Suites, and also the name passed to t.Run.
        /// </summary>
        private const string S = "grab";
        private const string Section = "3 - Building";

        /// <summary>
        /// Stores Suite under "grab"; calling it again replaces that entry rather than adding a
        /// second one.
        /// </summary>
        internal static void Register() => TestPilot.Suites[S] = Suite;

        // Everything the run builds, removed again once it is over.
        private static readonly List<GameObject> Made = new List<GameObject>();

        /// <summary>
        /// The restore steps after the yield run only once the nested t.Run coroutine has finished,
        /// so Body sees the settings switched on for its whole length.
        /// </summary>
        private static IEnumerator Suite(TestPilot t)
        {
            // Both settings are read before they are changed so they can be written back
            // afterwards; a null read falls back to off and "Your own pieces" on the last two
            // lines.
            object wasOn = PilotKit.CfgGet(Section, "Grab and glue");
            object wasWho = PilotKit.CfgGet(Section, "Grab and glue pieces");
            PilotKit.Cfg(Section, "Grab and glue", true);
            PilotKit.Cfg(Section, "Grab and glue pieces", "Your own pieces");
            yield return t.Run(S, "grab a built wall with the Rune Hand, move and turn it, the server moves the same piece, undo puts it back, the rules refuse what they should", Body, 400f);
            // Put back every flag and setting the run switched, and remove what it built.
            Glue.PilotNotAdmin = false;
            // Cleared so the grab code stops being fed a target from a piece that is about to be
            // removed.
            GrabCarry.PilotTarget = null;
            if (EnvMan.instance != null) EnvMan.instance.m_debugTimeOfDay = false;
            // Made also holds the moved and undone wall instances that Body adds, not only the
            // objects created by Build.
            foreach (GameObject go in Made) PilotKit.Remove(go);
            Made.Clear();
            PilotKit.Cfg(Section, "Grab and glue", wasOn ?? false);
            PilotKit.Cfg(Section, "Grab and glue pieces", wasWho ?? "Your own pieces");
        }

        /// <summary>
        /// Reads the player's private placement status through Harmony's Traverse and turns it into
        /// its string form, so it can be compared with "Valid".
        /// </summary>
        private static string Status(Player p) => Convert.ToString(Traverse.Create(p).Field("m_placementStatus").GetValue());
        private static GameObject Ghost(Player p) => Traverse.Create(p).Field("m_placementGhost").GetValue<GameObject>();
        /// <summary>
        /// True only when a ghost exists, is active, and the status text is exactly "Valid"; the
        /// pattern match gives false when Ghost returns null.
        /// </summary>
        private static bool GhostValid(Player p) => Ghost(p) is GameObject go && go.activeSelf && Status(p) == "Valid";

        /// <summary>
        /// Counts wood by its item token; move and undo are checked to leave this count unchanged.
        /// </summary>
        private static int Wood(Player p) => p.GetInventory().CountItems("$item_wood");
        /// <summary>
        /// Instantiates a prefab and, when it has a Piece, sets that piece's creator. Body passes
        /// the player's id, 424242 for another player, or 0 for a piece that came with the world.
        /// Every object made here is listed in Made for removal.
        /// </summary>
        private static GameObject Build(string prefab, Vector3 at, Quaternion turn, long creator)
        {
            GameObject go = UnityEngine.Object.Instantiate(PilotKit.Prefab(prefab), at, turn);
            Piece piece = go.GetComponent<Piece>();
            piece?.SetCreator(creator, Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
            Made.Add(go);
            return go;
        }
        /// <summary>
        /// Gives ZDOID.None when the object is null, has no ZNetView, or its view has no ZDO yet,
        /// so callers can ask before the network object exists.
        /// </summary>
        private static ZDOID Id(GameObject go) => go != null && go.GetComponent<ZNetView>() is ZNetView v && v.GetZDO() != null ? v.GetZDO().m_uid : ZDOID.None;
        /// <summary>
        /// Counts live network views that carry the given id. Unity's FindObjectsOfType returns
        /// active objects only, so a result of 1 means the move neither lost nor doubled the piece.
        /// </summary>
        private static int Count(ZDOID id) => UnityEngine.Object.FindObjectsOfType<ZNetView>().Count(v => v != null && v.IsValid() && v.GetZDO().m_uid == id);
        /// <summary>
        /// A piece counts as shown if any renderer in it or its children is enabled; the carry
        /// hides the standing wall, so this flips while it is held.
        /// </summary>
        private static bool Shown(GameObject go) => go != null && go.GetComponentsInChildren<Renderer>().Any(r => r.enabled);

        // Selects a building piece in the hammer, making it known to the player first if needed.
        private static IEnumerator Select(Player p, string prefab, TestPilot.Check c)
        {
            // The first selection attempt is kept only for its result. On failure the piece name
            // is added to the private known-recipes set and the available list is rebuilt, then
            // one frame passes before the checked second attempt.
            Piece wanted = PilotKit.Prefab(prefab).GetComponent<Piece>();
            if (!p.SetSelectedPiece(wanted))
            {
                Traverse.Create(p).Field("m_knownRecipes").GetValue<HashSet<string>>()?.Add(wanted.m_name);
                AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList").Invoke(p, null);
                yield return null;
            }
            c.Expect(p.SetSelectedPiece(wanted), prefab + " is selected in the hammer");
            yield return new WaitForSeconds(0.5f);
        }

        // Turns the view in four directions and through several pitches until the placement ghost is Valid.
        private static IEnumerator AimForValid(Player p, TestPilot.Check c, string label, Vector3 way)
        {
            // Six pitches for each of four headings 90 degrees apart, so at most 24 aims. Each aim
            // waits 4 frames and then up to 15 more for a valid ghost.
            float[] pitches = { 22f, 28f, 18f, 34f, 14f, 40f };
            bool found = false;
            // The outer loop tests found, so the first valid aim ends both loops. For example, a
            // hit at the second heading with pitch 28 records look_carry as "90/28".
            for (int turn = 0; turn < 4 && !found; turn++)
            {
                PilotKit.Aim(Quaternion.Euler(0f, 90f * turn, 0f) * way);
                foreach (float pitch in pitches)
                {
                    Traverse.Create(p).Field("m_lookPitch").SetValue(pitch);
                    for (int i = 0; i < 4; i++) yield return null;
                    for (int i = 0; i < 15 && !GhostValid(p); i++) yield return null;
                    found = GhostValid(p);
                    if (found) { c.Put("look_" + label, (turn * 90) + "/" + pitch); break; }
                }
            }
            // Written whether or not a valid spot was found, so a failed search still leaves the
            // last status in the results.
            c.Put("ghost_" + label, Status(p));
        }

        // Renders a picture from a separate camera looking from one point at another and saves it.
        private static void Overview(string name, Vector3 centre, Vector3 from, TestPilot.Check c)
        {
            // The main camera supplies the culling mask, clear flags and background; without it no
            // picture is taken and nothing is recorded.
            Camera mine = Utils.GetMainCamera();
            if (mine == null) return;
            GameObject eye = new GameObject("MP_PilotEye");
            RenderTexture tx = new RenderTexture(1600, 900, 24, RenderTextureFormat.ARGB32);
            RenderTexture was = RenderTexture.active;
            try
            {
                Camera other = eye.AddComponent<Camera>();
                // Kept disabled so it never draws on its own each frame; the single Render call
                // below fills the texture once.
                other.enabled = false;
                other.fieldOfView = 55f;
                other.nearClipPlane = 0.1f;
                other.farClipPlane = 600f;
                other.cullingMask = mine.cullingMask;
                other.clearFlags = mine.clearFlags;
                other.backgroundColor = mine.backgroundColor;
                eye.transform.position = from;
                eye.transform.LookAt(centre);
                other.targetTexture = tx;
                other.Render();
                // ReadPixels reads from the active render texture, so the target must be made
                // active first; the finally block puts back the previous one.
                RenderTexture.active = tx;
                Texture2D snap = new Texture2D(1600, 900, TextureFormat.RGB24, false);
                snap.ReadPixels(new Rect(0, 0, 1600, 900), 0, 0);
                snap.Apply();
                // The file name is the picture name plus the run's tag, for example
                // grab_before_view_<tag>.png, in the shot folder.
                string path = Path.Combine(PilotDev5.ShotDir(), name + "_" + TestPilot.Instance.Tag + ".png");
                File.WriteAllBytes(path, snap.EncodeToPNG());
                UnityEngine.Object.Destroy(snap);
                c.Put("view_" + name, path);
            }
            finally
            {
                // Runs even if rendering or writing throws, so the temporary camera object and
                // render texture are released in every case.
                RenderTexture.active = was;
                UnityEngine.Object.Destroy(eye);
                tx.Release();
                UnityEngine.Object.Destroy(tx);
            }
        }

        // A screenshot of the game's own view, taken after the frame is drawn.
        private static IEnumerator Screen(string name, TestPilot.Check c)
        {
            // Waits for the end of the frame so the capture holds a fully drawn view.
            yield return new WaitForEndOfFrame();
            string path = Path.Combine(PilotDev5.ShotDir(), name + "_" + TestPilot.Instance.Tag + ".png");
            // ScreenCapture is looked up by name; if the type or method is not found, nothing is
            // captured and "(not written)" is recorded.
            Type captor = Type.GetType("UnityEngine.ScreenCapture, UnityEngine.ScreenCaptureModule");
            captor?.GetMethod("CaptureScreenshot", new[] { typeof(string) })?.Invoke(null, new object[] { path });
            // The screenshot file is written after the call returns, so real time passes before
            // File.Exists is checked.
            yield return new WaitForSecondsRealtime(1.5f);
            c.Put("screen_" + name, File.Exists(path) ? path : "(not written)");
        }

        // Looks 60 to 300 metres away for a Meadows spot well above the water whose 20 by 20 metre ground,
        // sampled in 2 metre steps, is the flattest found.
        private static Vector3 Flat(Vector3 near, TestPilot.Check c)
        {
            // Heights come from the world generator, so edits made to the terrain in play are not
            // seen here.
            WorldGenerator world = WorldGenerator.instance;
            // Falls back to a water level of 30 when no ZoneSystem exists.
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            Vector3 best = near;
            float spread = float.MaxValue;
            // Up to 1500 random spots, each in a random direction 60 to 300 metres from near; any
            // spot outside Meadows is skipped before sampling.
            for (int tries = 0; tries < 1500; tries++)
            {
                Vector3 spot = near + (Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward * UnityEngine.Random.Range(60f, 300f));
                if (world.GetBiome(spot) != Heightmap.Biome.Meadows) continue;
                float lo = float.MaxValue, hi = float.MinValue;
                // Offsets -10 to 10 in steps of 2 give 11 by 11 = 121 height samples per spot.
                for (int dx = -10; dx <= 10; dx += 2)
                    for (int dz = -10; dz <= 10; dz += 2)
                    {
                        float h = world.GetHeight(spot.x + dx, spot.z + dz);
                        lo = Mathf.Min(lo, h);
                        hi = Mathf.Max(hi, h);
                    }
                // The lowest sample must be at least 3 metres above water, so a flat beach is
                // rejected even when its spread is tiny.
                if (lo < water + 3f) continue;
                // Keeps the smallest highest-minus-lowest spread seen; the returned point takes
                // the generator height at the spot's centre.
                if (hi - lo < spread) { spread = hi - lo; best = new Vector3(spot.x, world.GetHeight(spot.x, spot.z), spot.z); }
                // Stops early once the spread is under 0.4, for example samples from 41.2 to 41.5
                // give 0.3. If no spot qualifies, near is returned and land_spread is
                // float.MaxValue.
                if (spread < 0.4f) break;
            }
            c.Put("land_spread", spread);
            return best;
        }

        // Destroys every tree, log, rock, destructible and plant within the radius, so the pictures show the test pieces.
        private static int Clearing(Vector3 at, float radius)
        {
            // Distance is measured on the ground plane only, so height differences inside the
            // radius do not matter.
            int cleared = 0;
            foreach (ZNetView view in UnityEngine.Object.FindObjectsOfType<ZNetView>())
            {
                if (view == null || !view.IsValid()) continue;
                if (Utils.DistanceXZ(view.transform.position, at) > radius) continue;
                if (view.GetComponent<TreeBase>() == null && view.GetComponent<TreeLog>() == null
                    && view.GetComponent<Destructible>() == null && view.GetComponent<MineRock>() == null
                    && view.GetComponent<MineRock5>() == null && view.GetComponent<Pickable>() == null) continue;
                // Ownership is claimed first so the network destroy is issued by this client as
                // owner.
                view.ClaimOwnership();
                ZNetScene.instance.Destroy(view.gameObject);
                cleared++;
            }
            return cleared;
        }

        /// <summary>
        /// Generator height at a point, used to set built pieces on the ground rather than at the
        /// player's height.
        /// </summary>
        private static float Ground(Vector3 at) => WorldGenerator.instance.GetHeight(at.x, at.z);

        private static IEnumerator Body(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // c.Expect returns whether the check passed, and yield break ends Body at once when a
            // needed precondition fails.
            if (!c.Expect(p != null && Glue.On, "no player, or Grab and glue did not switch on")) yield break;
            // Fixed midday, so the pictures are lit.
            if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.5f; }
            Vector3 at = Flat(p.transform.position, c);
            yield return PilotDev5.TeleportNear(at, c, 0f);
            // Sets the private camera distance to at most 6 metres, or to the camera's maximum if
            // that is smaller.
            if (GameCamera.instance != null) Traverse.Create(GameCamera.instance).Field("m_distance").SetValue(Mathf.Min(6f, GameCamera.instance.m_maxDistance));
            // Clears a 25 metre circle around where the teleport actually left the player, not
            // around the searched spot.
            c.Put("cleared", Clearing(p.transform.position, 25f));
            yield return new WaitForSeconds(1f);

            // Empties the inventory except for rings, so the later wood count starts from a known
            // state.
            PilotKit.ClearBagBut(i => LanternRing.IsRing(i));
            ItemDrop.ItemData hammerItem = PilotKit.Give("Hammer", 1, 1);
            ItemDrop.ItemData hand = PilotKit.Give("MP_RuneHand", 1, 1);
            if (!c.Expect(hand != null && hammerItem != null, "the Rune Hand and the hammer can be given")) yield break;
            Recipe recipe = ObjectDB.instance.m_recipes.Find(r => r != null && r.m_item != null && r.m_item.name == "MP_RuneHand");
            c.Expect(recipe != null && recipe.m_resources != null && recipe.m_resources.Length == 3, "the Rune Hand has a recipe with three things in it");
            // Gate is called before reading m_enabled, so the recipe reflects the current Eikthyr
            // state and the setting.
            RuneHand.Gate();
            c.Put("recipe_enabled", recipe != null && recipe.m_enabled);
            c.Expect(recipe != null && recipe.m_enabled == BossGates.Beaten("defeated_eikthyr"), "the recipe shows only once Eikthyr has fallen, with Grab and glue on");
            p.EquipItem(hammerItem);
            PilotKit.Give("Wood", 50, 1);

            long me = p.GetPlayerID();
            Vector3 here = p.transform.position;
            // Forward is flattened to the ground plane. Cross(up, forward) is the player's right:
            // forward (0,0,1) gives side (1,0,0).
            Vector3 forward = p.transform.forward; forward.y = 0f; forward.Normalize();
            Vector3 side = Vector3.Cross(Vector3.up, forward);
            // A workbench behind the player and one of our own walls in front.
            Vector3 worldAt = here - forward * 4f;  worldAt.y = Ground(worldAt);
            Build("piece_workbench", worldAt, Quaternion.LookRotation(forward), me);
            Vector3 wallAt = here + forward * 4f;   wallAt.y = Ground(wallAt);
            GameObject wall = Build("woodwall", wallAt, Quaternion.LookRotation(side), me);
            // Gives the pieces time to get their network objects before Id reads the wall's ZDO.
            yield return new WaitForSeconds(2f);
            ZDOID wallId = Id(wall);
            c.Put("wall_id", wallId);

            // Camera point 9 metres behind, 3 to the right and 6 up. The same eye and target are
            // reused for the before, carrying, after and undone pictures so they line up.
            Vector3 eye = here - forward * 9f + side * 3f + Vector3.up * 6f;
            Vector3 looking = here + forward * 3f + side * 2f;
            Overview("grab_before_view", looking, eye, c);
            yield return new WaitForSeconds(0.8f);

            // The hammer grabs nothing, neither with the key nor with attack
            GrabCarry.PilotTarget = wall.GetComponent<Piece>();
            GrabCarry.PilotGrab = true;
            GrabCarry.PilotAttack = true;
            // Ten frames with the hammer held, and both the grab key and attack set; neither
            // Carrying nor Waiting may turn on.
            for (int i = 0; i < 10; i++) yield return null;
            c.Expect(!GrabCarry.Carrying && !GrabCarry.Waiting, "the hammer no longer grabs, neither with the key nor with attack");

            // Attack with the Rune Hand picks the wall up
            GrabCarry.PilotTarget = null;
            p.EquipItem(hand);
            yield return new WaitForSeconds(1f);
            c.Expect(RuneHand.Held(p) && p.InPlaceMode(), "the Rune Hand is in hand");
            int woodBefore = Wood(p);
            // Standing place and turn are saved so undo and cancel can be checked against them
            // later.
            Vector3 standsAt = wall.transform.position;
            Quaternion standsTurn = wall.transform.rotation;
            GrabCarry.PilotTarget = wall.GetComponent<Piece>();
            GrabCarry.PilotAttack = true;
            // Polls at most 10 frames and stops early once carrying begins.
            for (int i = 0; i < 10 && !GrabCarry.Carrying; i++) yield return null;
            c.Put("said_grab", GrabCarry.LastSaid);
            if (!c.Expect(GrabCarry.Carrying, "attack with the Rune Hand on our own wall picks it up")) yield break;
            c.Expect(p.GetSelectedPiece() != null && Utils.GetPrefabName(p.GetSelectedPiece().gameObject) == "woodwall", "the Rune Hand now holds the wall");
            c.Expect(!Shown(wall), "the wall hides where it stood while it is carried");

            // Turn it and find a place Valheim calls valid
            HammerCopy.SetTurns(p, HammerCopy.TurnsOf(p) + 4);
            yield return AimForValid(p, c, "carry", Quaternion.Euler(0f, 70f, 0f) * forward);
            GameObject ghost = Ghost(p);
            if (!c.Expect(GhostValid(p), "the carried wall has a valid spot to go")) yield break;
            // The valid ghost's position and rotation become the targets the placed wall must
            // match within 0.05 metres and 1 degree.
            Vector3 movedTo = ghost.transform.position;
            Quaternion movedTurn = ghost.transform.rotation;
            c.Put("move_distance", PilotKit.F(Vector3.Distance(standsAt, movedTo)));
            c.Put("move_turn", PilotKit.F(Quaternion.Angle(standsTurn, movedTurn)));
            yield return new WaitForSeconds(0.5f);
            c.Put("hover_carry", RuneHand.LastHover.Replace('\n', '/'));
            c.Expect(RuneHand.LastHover.Length > 0, "the hover text names the piece and the buttons while carrying");
            yield return Screen("grab_carrying", c);
            Overview("grab_carrying_view", looking, eye, c);

            GrabCarry.PilotPlace = true;
            // Up to 120 frames for carrying and waiting on the server to both end, then a further
            // 1.5 seconds before the world is read.
            for (int i = 0; i < 120 && (GrabCarry.Carrying || GrabCarry.Waiting); i++) yield return null;
            yield return new WaitForSeconds(1.5f);
            c.Put("said_place", GrabCarry.LastSaid);
            c.Expect(!GrabCarry.Carrying && !GrabCarry.Waiting, "attack puts the wall down and the server answers");
            // The same id is looked up after the move, so a place that made a new piece with a new
            // id fails these checks.
            ZDO movedZdo = ZDOMan.instance.GetZDO(wallId);
            GameObject movedInstance = ZNetScene.instance.FindInstance(wallId);
            c.Expect(movedZdo != null && Vector3.Distance(movedZdo.GetPosition(), movedTo) < 0.05f, "the same ZDO now stands where the ghost was");
            c.Expect(movedZdo != null && Quaternion.Angle(movedZdo.GetRotation(), movedTurn) < 1f, "the same ZDO is turned the way the ghost was");
            c.Expect(movedInstance != null && Vector3.Distance(movedInstance.transform.position, movedTo) < 0.05f, "the rebuilt wall stands at the new spot");
            c.Expect(Count(wallId) == 1, "there is exactly one wall with that id, nothing lost or doubled");
            c.Expect(Shown(movedInstance), "the moved wall is visible");
            c.Expect(Wood(p) == woodBefore, "moving took no wood and gave none back");
            c.Expect(BuildUndo.Count >= 1, "the move went on the undo list");
            yield return Screen("grab_moved", c);
            Overview("grab_after_view", looking, eye, c);
            // The moved wall is a different instance from the original, so it is added to Made for
            // removal as well.
            wall = movedInstance;
            Made.Add(movedInstance);

            // Undo puts the wall back at the standing spot with the old turn
            yield return new WaitForSeconds(0.6f);
            GrabCarry.PilotUndo = true;
            // First waits for the undo request to start waiting on the server, then for that wait
            // to end, each for at most 120 frames.
            for (int i = 0; i < 120 && !GrabCarry.Waiting; i++) yield return null;
            for (int i = 0; i < 120 && GrabCarry.Waiting; i++) yield return null;
            yield return new WaitForSeconds(1.5f);
            c.Put("said_undo", GrabCarry.LastSaid);
            ZDO undoneZdo = ZDOMan.instance.GetZDO(wallId);
            GameObject undoneInstance = ZNetScene.instance.FindInstance(wallId);
            c.Expect(undoneZdo != null && Vector3.Distance(undoneZdo.GetPosition(), standsAt) < 0.05f, "undo puts the same wall back where it stood");
            c.Expect(undoneInstance != null && Vector3.Distance(undoneInstance.transform.position, standsAt) < 0.05f && Quaternion.Angle(undoneInstance.transform.rotation, standsTurn) < 1f,
                "the wall is shown back at its old spot and turn");
            c.Expect(Count(wallId) == 1, "still exactly one wall after the undo");
            Overview("grab_undone_view", looking, eye, c);
            // The undone wall is again a new instance, and later steps grab it through
            // undoneInstance.
            Made.Add(undoneInstance);

            // The grab key takes it again
            GrabCarry.PilotTarget = undoneInstance.GetComponent<Piece>();
            GrabCarry.PilotGrab = true;
            for (int i = 0; i < 10 && !GrabCarry.Carrying; i++) yield return null;
            c.Expect(GrabCarry.Carrying, "the wall can be picked up again");

            // Cancel puts it back where it stood and leaves it standing
            GrabCarry.PilotCancel = true;
            for (int i = 0; i < 10 && GrabCarry.Carrying; i++) yield return null;
            c.Expect(!GrabCarry.Carrying && Shown(undoneInstance), "the cancel button puts it back and shows it again");
            c.Expect(ZNetScene.instance.FindInstance(wallId) != null, "cancelling never removes the wall");

            // Taking the setting off while it is carried puts it back
            GrabCarry.PilotTarget = undoneInstance.GetComponent<Piece>();
            GrabCarry.PilotGrab = true;
            for (int i = 0; i < 10 && !GrabCarry.Carrying; i++) yield return null;
            // Switches the setting off while the wall is held; it is switched back on once the
            // wall has been checked as put back.
            PilotKit.Cfg(Section, "Grab and glue", false);
            for (int i = 0; i < 10 && GrabCarry.Carrying; i++) yield return null;
            c.Expect(!GrabCarry.Carrying && Shown(undoneInstance), "turning the setting off while carrying puts the wall back");
            PilotKit.Cfg(Section, "Grab and glue", true);
            yield return new WaitForSeconds(0.3f);

            // Putting the Rune Hand away while it is carried puts it back too
            GrabCarry.PilotTarget = undoneInstance.GetComponent<Piece>();
            GrabCarry.PilotGrab = true;
            for (int i = 0; i < 10 && !GrabCarry.Carrying; i++) yield return null;
            c.Expect(GrabCarry.Carrying, "the wall is picked up again with the grab key");
            // Unequipping mid carry must end the carry and show the wall again; the hand is
            // equipped again afterwards for the next steps.
            p.UnequipItem(hand);
            for (int i = 0; i < 10 && GrabCarry.Carrying; i++) yield return null;
            yield return new WaitForSeconds(0.3f);
            c.Expect(!GrabCarry.Carrying && Shown(undoneInstance), "putting the Rune Hand away while carrying puts the wall back");
            p.EquipItem(hand);
            yield return new WaitForSeconds(0.8f);

            // Grabbing still works afterwards, and cancel puts it back again
            GrabCarry.PilotTarget = undoneInstance.GetComponent<Piece>();
            GrabCarry.PilotGrab = true;
            for (int i = 0; i < 10 && !GrabCarry.Carrying; i++) yield return null;
            c.Put("said_after_unequip", GrabCarry.LastSaid);
            c.Expect(GrabCarry.Carrying, "grab still works after the Rune Hand was put away mid carry");
            GrabCarry.PilotCancel = true;
            for (int i = 0; i < 10 && GrabCarry.Carrying; i++) yield return null;
            c.Expect(!GrabCarry.Carrying && Shown(undoneInstance), "and the remove button puts it back again");
            yield return new WaitForSeconds(0.3f);

            // A wall with another wall on top of it stays put
            Vector3 stackAt = standsAt + Vector3.up * 2f;
            GameObject top = Build("woodwall", stackAt, standsTurn, me);
            yield return new WaitForSeconds(1f);
            GrabCarry.PilotTarget = undoneInstance.GetComponent<Piece>();
            GrabCarry.PilotGrab = true;
            yield return null;
            yield return null;
            c.Put("said_resting", GrabCarry.LastSaid);
            // Two frames are enough for the refusal, and the message must match the localized
            // resting text with the wall's name filled in.
            c.Expect(!GrabCarry.Carrying && GrabCarry.LastSaid == Loc.T("grab_resting", Localization.instance.Localize(undoneInstance.GetComponent<Piece>().m_name)), "a wall with another wall on top stays put");
            PilotKit.Remove(top);

            // The server's rules, asked directly while the player counts as no admin
            Glue.PilotNotAdmin = true;

            // Three test pieces: a wall owned by another creator 5 metres right, a creator-0 world
            // piece 5 metres left, and the player's own portal 9 metres ahead.
            Vector3 built = here + side * 5f; built.y = Ground(built);
            GameObject theirs = Build("woodwall", built, Quaternion.LookRotation(side), 424242L);
            // Adding the ground height and subtracting here.y sets this wall's height to the
            // ground height, since the start point had here.y.
            GameObject world = Build("woodwall", here - side * 5f + Vector3.up * Ground(here - side * 5f) - Vector3.up * here.y, Quaternion.LookRotation(side), 0L);
            GameObject portal = Build("portal_wood", here + forward * 9f, Quaternion.identity, me);
            yield return new WaitForSeconds(1.5f);
            // This id is passed as the sender to every direct Glue.Check call that follows.
            long admin = ZNet.GetUID();
            Vector3 anOffset = built + side * 2f;
            string said = Glue.Check(admin, Id(theirs), theirs.transform.position, theirs.transform.rotation, anOffset, theirs.transform.rotation);
            c.Put("rule_not_yours", said);
            c.Expect(said == "grab_not_yours", "the server refuses somebody else's wall in Your own pieces");
            yield return new WaitForSeconds(0.6f);
            c.Expect(Glue.Check(admin, Id(world), world.transform.position, world.transform.rotation, anOffset, world.transform.rotation) == "grab_world", "the server refuses a piece that came with the world");
            yield return new WaitForSeconds(0.6f);
            c.Expect(Glue.Check(admin, Id(portal), portal.transform.position, portal.transform.rotation, anOffset, portal.transform.rotation) == "grab_not_this", "the server refuses to move a portal");
            yield return new WaitForSeconds(0.6f);
            // The stated position is 1 metre off the wall's real one, so the check must see that
            // the piece has changed.
            c.Expect(Glue.Check(admin, wallId, standsAt + Vector3.right, standsTurn, anOffset, standsTurn) == "grab_changed", "the server refuses when the piece is not where the player thinks");
            yield return new WaitForSeconds(0.6f);
            c.Expect(Glue.Check(admin, wallId, standsAt, standsTurn, standsAt + forward * 200f, standsTurn) == "grab_far", "the server refuses a move further than Glue move reach");
            // Sent right after the previous check with no wait, while the 0.6 second waits
            // elsewhere keep the other checks apart.
            c.Expect(Glue.Check(admin, wallId, standsAt, standsTurn, anOffset, standsTurn) == "grab_slow", "the server refuses a second move inside half a second");
            yield return new WaitForSeconds(0.6f);
            // A NaN coordinate in the target position is expected to give grab_failed.
            c.Expect(Glue.Check(admin, wallId, standsAt, standsTurn, new Vector3(float.NaN, 0f, 0f), standsTurn) == "grab_failed", "the server refuses broken numbers");
            yield return new WaitForSeconds(0.6f);

            // Somebody else's Guardstone over their wall keeps it in place even where you may build
            PilotKit.Cfg(Section, "Grab and glue pieces", "Pieces where you may build");
            // The other creator's guard stone stands 2 metres in front of their wall, and its 6
            // metre radius covers it; enabled is set directly on its ZDO.
            GameObject ward = Build("guard_stone", built + forward * 2f, Quaternion.identity, 424242L);
            ward.GetComponent<PrivateArea>().m_radius = 6f;
            ward.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_enabled, true);
            yield return new WaitForSeconds(1.5f);
            string viaward = Glue.Check(admin, Id(theirs), theirs.transform.position, theirs.transform.rotation, anOffset, theirs.transform.rotation);
            c.Put("rule_ward", viaward);
            c.Expect(viaward == "grab_ward", "with Pieces where you may build, somebody else's ward still keeps their wall in place");
            yield return new WaitForSeconds(0.6f);

            // With Admins only and the player still counted as no admin, even their own wall is
            // refused.
            PilotKit.Cfg(Section, "Grab and glue pieces", "Admins only");
            yield return new WaitForSeconds(0.3f);
            c.Expect(Glue.Check(admin, wallId, standsAt, standsTurn, standsAt + side, standsTurn) == "grab_admins",
                "with Admins only a player can't move even their own wall");
            PilotKit.Cfg(Section, "Grab and glue pieces", "Your own pieces");
            GrabCarry.PilotTarget = theirs.GetComponent<Piece>();
            GrabCarry.PilotGrab = true;
            // Two frames after pressing the grab key on the other creator's wall, carrying must
            // still be off.
            yield return null; yield return null;
            c.Expect(!GrabCarry.Carrying, "the grab key refuses somebody else's wall right away");

            // With the no-admin flag off, the same world piece refused earlier should return null,
            // meaning no refusal.
            Glue.PilotNotAdmin = false;
            yield return new WaitForSeconds(0.6f);
            // An admin can move a piece that came with the world
            c.Expect(Glue.Check(admin, Id(world), world.transform.position, world.transform.rotation, anOffset, world.transform.rotation) == null, "an admin may move a piece that came with the world");
            // A final picture from 9 metres behind and 6 up, aimed at the other creator's wall.
            Overview("grab_rules_view", built, built - forward * 9f + Vector3.up * 6f, c);
        }
    }
}
