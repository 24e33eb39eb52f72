/*
 * Registers a test suite that turns on the flat and small roof pieces option and then runs three
 * checks in order. The first spawns every small straw and stone roof next to the roof it should
 * match and compares their texture density, then photographs a row of pieces. The second drives a
 * spawned door through presses with the direction key held and not held, reading its swing from
 * the network state. The third invokes the player's armour wear method at three multiplier
 * settings. Each check puts back the settings it changed, and the suite turns the roof option off
 * again at the end.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;
using Logger = Jotunn.Logger;

namespace CysaRa.Content
{
    /// <summary>
    /// Test pilot suite for the texture size of small roof pieces, the held door
    /// direction key and armour wear:
    ///   pilot suite ideas1601
    /// </summary>
    internal static class PilotIdeas1601
    {
        /// <summary>
        /// Used both as the key in TestPilot.Suites and as the suite name passed to every t.Run
        /// call.
        /// </summary>
        private const string S = "ideas1601";

        internal static void Register()
        {
            // Indexer assignment, so registering twice replaces the earlier entry rather than
            // throwing.
            TestPilot.Suites[S] = All;
        }

        private static IEnumerator All(TestPilot t)
        {
            // The option is set and one frame passes before Features.Apply runs, and the world is
            // set to day before the two-second wait.
            PilotKit.Cfg("3 - Building", "Flat and small roof pieces", true);
            yield return null;
            Features.Apply();
            PilotDev5.Day();
            yield return new WaitForSeconds(2f);

            // Passing true makes RoofTexture finish with the screenshot lineup.
            yield return t.Run(S, "small straw roofs keep the full roof's texture size", c => RoofTexture(c, true), 150);
            yield return t.Run(S, "holding the door direction key swings that one use the other way", DoorHold, 60);
            yield return t.Run(S, "armour wear follows its own multiplier", Armour);

            // Turns the roof option off and applies features again, so the suite leaves the
            // setting as it found it.
            PilotKit.Cfg("3 - Building", "Flat and small roof pieces", false);
            Features.Apply();
        }

        // Turns off wear from missing support, so a piece spawned in mid-air
        // stays in place while it is being measured.
        private static GameObject Steady(GameObject go)
        {
            // A null from a failed spawn passes straight through, so callers can wrap Spawn
            // without checking first.
            var wear = go != null ? go.GetComponent<WearNTear>() : null;
            if (wear != null)
            {
                wear.m_noSupportWear = false;
            }
            return go;
        }

        // Pairs a piece with the roof whose texture it is supposed to match.
        internal static readonly string[,] RoofPairs =
        {
           {"MP_RoofStraw26Half", "wood_roof"},
           {"MP_RoofStraw26Quarter", "wood_roof"},
           {"MP_RoofStraw26TopHalf", "wood_roof_top"},
           {"MP_RoofStraw26TopQuarter", "wood_roof_top"},
           {"MP_RoofStraw26OCorner", "wood_roof_ocorner"},
           {"MP_RoofStraw26ICorner", "wood_roof_icorner"},
           {"MP_RoofStraw45Half", "wood_roof_45"},
           {"MP_RoofStraw45Quarter", "wood_roof_45"},
           {"MP_RoofStraw45TopHalf", "wood_roof_top_45"},
           {"MP_RoofStraw45TopQuarter", "wood_roof_top_45"},
           {"MP_RoofStraw45OCorner", "wood_roof_ocorner_45"},
           {"MP_RoofStraw45ICorner", "wood_roof_icorner_45"},
           {"MP_FlatRoofStrawSmall", "MP_FlatRoofStraw"},
           {"MP_FlatRoofStoneSmall", "MP_FlatRoofStone"},
        };

        /// <summary>
        /// Three decimals in the invariant culture, so 1.5f always logs as "1.500" with a dot,
        /// whatever the machine's locale.
        /// </summary>
        private static string F(float v)
        {
            return v.ToString("0.000", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Looked up once by name through Harmony's AccessTools, and null if Player has no such
        /// method; Armour checks for that before invoking it.
        /// </summary>
        private static readonly System.Reflection.MethodInfo ArmourWear =
            AccessTools.Method(typeof(Player), "DamageArmorDurability");

        // A material counts as snow when its shader or its own name says so.
        internal static bool IsSnow(Material mat)
        {
            if (mat == null)
            {
                return false;
            }
            // With no shader the name becomes empty, so only the material-name test can make it
            // count as snow.
            var shader = mat.shader != null ? mat.shader.name : string.Empty;
            // Case is ignored in both tests: a shader whose name contains "snow" or a material
            // named "Snow..." both count.
            return shader.IndexOf("Snow", System.StringComparison.OrdinalIgnoreCase) >= 0
                || mat.name.StartsWith("snow", System.StringComparison.OrdinalIgnoreCase);
        }

        // A renderer counts as snow when the piece lists it as one of its snow
        // renderers or when any of its materials is snow.
        internal static bool IsSnow(Renderer renderer, WearNTear wear)
        {
            if (renderer == null)
            {
                return false;
            }
            // Matches the piece's three snow renderers by reference before looking at materials.
            if (wear != null && (renderer == wear.m_snow || renderer == wear.m_snowWorn || renderer == wear.m_snowBroken))
            {
                return true;
            }
            // The method group resolves to the Material overload above, so a null entry in
            // sharedMaterials simply returns false.
            return renderer.sharedMaterials.Any(IsSnow);
        }

        internal static string SnowState()
        {
            return "seasons " + Seasons.Active + ", season " + Seasons.Current
                + ", white winter " + WhiteWinter.Active + " (forced " + WhiteWinter.Force + ")"
                + ", snowed pieces " + WhiteWinter.SnowedCount;
        }

        /// <summary>
        /// Returns texture cells per square metre. Each triangle's UV area is scaled by its
        /// material's tiling and summed, then divided by the summed triangle area measured in the
        /// root's local space. For example, a 0.5 m² triangle with UV area 0.25 and tiling 2x1 adds
        /// 0.5 cells, giving a density of 1.0. parts counts meshes that added at least one
        /// triangle, and snow counts the snow renderers that were skipped.
        /// </summary>
        internal static float Density(GameObject go, out int parts, out int snow)
        {
            parts = 0;
            snow = 0;
            var wear = go.GetComponent<WearNTear>();
            var leftOut = new HashSet<Renderer>();
            // Renderers from LOD levels 1 and up are collected so that only LOD0 geometry is
            // measured. A renderer listed in LOD0 and also in a lower level is excluded as well.
            foreach (var group in go.GetComponentsInChildren<LODGroup>())
            {
                var lods = group.GetLODs();
                for (int i = 1; i < lods.Length; i++)
                {
                    foreach (var r in lods[i].renderers)
                    {
                        if (r != null)
                        {
                            leftOut.Add(r);
                        }
                    }
                }
            }
            double area = 0;
            double texels = 0;
            foreach (var filter in go.GetComponentsInChildren<MeshFilter>())
            {
                var renderer = filter.GetComponent<MeshRenderer>();
                var mesh = filter.sharedMesh;
                // Reading mesh.vertices needs a readable mesh, so unreadable, missing or disabled
                // meshes are skipped instead of being measured.
                if (renderer == null || !renderer.enabled || leftOut.Contains(renderer)
                    || mesh == null || !mesh.isReadable)
                {
                    continue;
                }
                if (IsSnow(renderer, wear))
                {
                    snow++;
                    continue;
                }
                // Snow layers are counted apart, so the measured texture size
                // does not depend on the season.
                var verts = mesh.vertices;
                var uv = mesh.uv;
                // UVs must be per-vertex for the index lookups below. A mesh without UVs, or with
                // none at all, is left out.
                if (uv.Length != verts.Length || verts.Length == 0)
                {
                    continue;
                }
                var mats = renderer.sharedMaterials;
                // Maps the child's local points into the root's local space. Offsets, rotations
                // and scales of children are counted, but the root's own placement is cancelled
                // out.
                var toRoot = go.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                bool any = false;
                for (int sub = 0; sub < mesh.subMeshCount; sub++)
                {
                    // When there are more submeshes than materials, the last material is reused.
                    // No materials gives null, and that submesh is skipped.
                    var mat = mats.Length > 0 ? mats[Mathf.Min(sub, mats.Length - 1)] : null;
                    if (mat == null || !mat.HasProperty("_MainTex"))
                    {
                        continue;
                    }
                    var scale = mat.mainTextureScale;
                    // Tiling multiplies the UV area. The absolute value keeps a mirrored
                    // (negative) tiling from subtracting texels.
                    double perUv = Mathf.Abs(scale.x * scale.y);
                    var tris = mesh.GetTriangles(sub);
                    // The i + 2 bound stops a trailing partial triangle from indexing past the
                    // array.
                    for (int i = 0; i + 2 < tris.Length; i += 3)
                    {
                        var a = toRoot.MultiplyPoint3x4(verts[tris[i]]);
                        var b = toRoot.MultiplyPoint3x4(verts[tris[i + 1]]);
                        var c = toRoot.MultiplyPoint3x4(verts[tris[i + 2]]);
                        // Half the cross product's length is the triangle's area in root-space
                        // metres.
                        float metres = Vector3.Cross(b - a, c - a).magnitude * 0.5f;
                        var ua = uv[tris[i]];
                        var ub = uv[tris[i + 1]];
                        var uc = uv[tris[i + 2]];
                        // The same half cross product in 2D gives the UV triangle's area.
                        float cells = Mathf.Abs((ub.x - ua.x) * (uc.y - ua.y) - (uc.x - ua.x) * (ub.y - ua.y)) * 0.5f;
                        // Degenerate triangles are dropped so that they add neither area without
                        // texture nor texture without area.
                        if (metres < 1e-6f || cells < 1e-9f)
                        {
                            continue;
                        }
                        area += metres;
                        texels += cells * perUv;
                        any = true;
                    }
                }
                if (any)
                {
                    parts++;
                }
            }
            // Every added triangle has at least 1e-6 m² of area, so positive texels imply a
            // nonzero divisor. A piece with nothing measured returns 0.
            return texels > 0 ? (float) (texels / area) : 0f;
        }

        internal static IEnumerator RoofTexture(TestPilot.Check c, bool shot)
        {
            yield return PilotDev5.OnLand(c);
            PilotDev5.Day();
            var p = PilotKit.Me;
            if (!c.Expect(p != null, "no player"))
            {
                yield break;
            }
            // Forward is flattened and normalised so the row stays level even when the player
            // looks up or down. right is perpendicular to it.
            var fwd = p.transform.forward;
            fwd.y = 0;
            fwd.Normalize();
            var right = Vector3.Cross(Vector3.up, fwd);
            // Spawns 40 m ahead and 30 m up, with pieces 4 m apart along right.
            var at = p.transform.position + fwd * 40f + Vector3.up * 30f;
            var spawned = new Dictionary<string, GameObject>();
            int row = 0;
            // Cast on a 2D array walks it row by row, yielding both piece and reference names.
            // Repeated references such as wood_roof are spawned once.
            foreach (var name in RoofPairs.Cast<string>())
            {
                if (spawned.ContainsKey(name))
                {
                    continue;
                }
                var go = Steady(PilotKit.Spawn(name, at + right * (row * 4f), 1));
                row++;
                spawned[name] = go;
                // A failed spawn is still stored as null, which the measuring loop skips.
                c.Expect(go != null, name + " is missing");
            }
            yield return new WaitForSeconds(1f);
            int match = 0;
            for (int i = 0; i < RoofPairs.GetLength(0); i++)
            {
                // Both lookups always succeed, because every name in the table was added above.
                var piece = spawned[RoofPairs[i, 0]];
                var reference = spawned[RoofPairs[i, 1]];
                if (piece == null || reference == null)
                {
                    continue;
                }
                int partsA, snowA, partsB, snowB;
                float a = Density(piece, out partsA, out snowA), b = Density(reference, out partsB, out snowB);
                // A piece counts as trimmed when one of its meshes was cut to shape.
                bool trimmed = piece.GetComponentsInChildren<MeshFilter>()
                    .Any(f => f.sharedMesh != null && f.sharedMesh.name.EndsWith("_MPTrim"));
                var tiledMat = piece.GetComponentsInChildren<Renderer>().SelectMany(renderer => renderer.sharedMaterials)
                    .FirstOrDefault(m => m != null && m.name.EndsWith("_MPTiled") && !IsSnow(m));
                // Ratio is 0 when the reference measured nothing. For example, a = 0.9 and b = 1.0
                // gives 0.9, which passes.
                float ratio = b > 0 ? a / b : 0f;
                // Trimmed wins over tiled. The tiling shown comes from the first non-snow material
                // whose name ends in _MPTiled.
                string material = trimmed
                    ? "trimmed"
                    : tiledMat != null ? "tiled " + F(tiledMat.mainTextureScale.x) + "x" + F(tiledMat.mainTextureScale.y)
                    : "neither";
                c.Put(RoofPairs[i, 0], "texture per m2 " + F(a) + " vs " + RoofPairs[i, 1] + " " + F(b)
                    + " ratio " + F(ratio) + " " + material + " parts " + partsA + "/" + partsB
                    + (snowA + snowB > 0 ? " snow layers left out " + snowA + "/" + snowB : string.Empty));
                if (c.Expect(a > 0 && b > 0, RoofPairs[i, 0] + " could not be measured"))
                {
                    // Within about 15% either way.
                    if (c.Expect(ratio > 0.85f && ratio < 1.18f,
                        RoofPairs[i, 0] + " texture is " + F(ratio) + " times the size it has on "
                        + RoofPairs[i, 1]))
                    {
                        match++;
                    }
                }
                // Contains("Half") also matches the TopHalf pieces. Corners and the small stone
                // flat roof have no trimming requirement.
                if (RoofPairs[i, 0].Contains("Half") || RoofPairs[i, 0].Contains("Quarter")
                    || RoofPairs[i, 0] == "MP_FlatRoofStrawSmall")
                {
                    // Halves, quarters and the small flat straw roof are expected to use cut meshes.
                    c.Expect(trimmed, RoofPairs[i, 0] + " was not trimmed, so it fell back to shrinking");
                }
            }
            // The total is the table's 14 rows, including pairs that were skipped because a spawn
            // failed.
            c.Put("matching", match + " of " + RoofPairs.GetLength(0));
            c.Put("snow", SnowState());
            // The lookup only changes the wording of the note.
            var darkHalf = PilotKit.Prefab("MP_RoofDark26Half");
            c.Note("darkwood halves and quarters use their own cut models from mp_roofs.bundle, checked in the building161 suite"
                + (darkHalf != null ? string.Empty : ", and none is registered"));
            // Measured pieces are removed before the lineup, so they don't appear in its pictures.
            foreach (var go in spawned.Values)
            {
                PilotKit.Remove(go);
            }
            if (shot)
            {
                yield return Lineup(c, p, fwd, right);
            }
        }

        // Puts a row of pieces on the ground in front of the player, facing
        // them, and takes pictures with the game camera moved into place.
        private static IEnumerator Lineup(TestPilot.Check c, Player p, Vector3 fwd, Vector3 right)
        {
            string[] row =
            {
               "wood_roof", "MP_RoofStraw26Half", "MP_RoofStraw26Quarter",
               "MP_RoofStraw26OCorner", "wood_roof_ocorner",
               "MP_FlatRoofStraw", "MP_FlatRoofStrawSmall", "MP_FlatRoofDark", "MP_FlatRoofDarkSmall",
            };
            var made = new List<GameObject>();
            // The row sits 8 m ahead, and each piece is placed 2 m above the solid ground height
            // found there.
            var at = p.transform.position + fwd * 8f;
            float gy;
            ZoneSystem.instance.GetSolidHeight(at, out gy, 1000);
            for (int i = 0; i < row.Length; i++)
            {
                // Centres the row on the point ahead. With nine pieces, (i - 4) * 2.6 puts the
                // first at -10.4 m and the last at +10.4 m.
                var pos = at + right * ((i - (row.Length - 1) / 2f) * 2.6f);
                pos.y = gy + 2f;
                var go = Steady(PilotKit.Spawn(row[i], pos, 1));
                if (go != null)
                {
                    // LookRotation(-fwd) turns each piece to face back toward the player.
                    go.transform.rotation = Quaternion.LookRotation(-fwd);
                    made.Add(go);
                }
            }
            var cam = GameCamera.instance;
            var eye = cam != null ? cam.GetComponent<Camera>() : Camera.main;
            // Records whether the HUD was showing, so it is only switched back on if it was.
            var hud = Hud.instance != null && Hud.instance.gameObject.activeSelf;
            if (cam != null && eye != null)
            {
                // The game camera component is disabled while the camera is placed by hand, and
                // enabled again after the last shot.
                cam.enabled = false;
                Hud.instance?.gameObject.SetActive(false);
                var look = at + Vector3.up * 2.9f;
                // One wide shot of the whole row, then a closer one of each end.
                float[] side = { 0f, -7.8f, 7.8f };
                float[] back = { 12f, 5f, 6.5f };
                string[] shots = { "ideas1601_straw_roofs", "ideas1601_straw_roofs_close", "ideas1601_flat_roofs_close" };
                // Pass 0 is the wide shot from 12 m back and 5.5 m up at the centre. Passes 1 and
                // 2 are closer shots of the left and right ends at -7.8 and +7.8 m.
                for (int pass = 0; pass < 3; pass++)
                {
                    var lk = look + right * side[pass];
                    eye.transform.position = lk - fwd * back[pass] + Vector3.up * (pass == 0 ? 5.5f : 2.5f);
                    eye.transform.LookAt(lk);
                    yield return new WaitForSeconds(2.5f);
                    yield return PilotDev5.Shot(shots[pass], c);
                }
                cam.enabled = true;
                if (hud)
                {
                    Hud.instance.gameObject.SetActive(true);
                }
            }
            else
            {
                // Without a game camera, one picture is taken from the current view.
                yield return PilotDev5.Shot("ideas1601_straw_roofs", c);
            }
            c.Put("row", string.Join(", ", row));
            foreach (var go in made)
            {
                PilotKit.Remove(go);
            }
        }

        // Opens and closes a spawned door with and without the direction key
        // held, with hold mode on and off, and checks which way it swings and
        // that a press saves no lasting flip while hold mode is on.
        private static IEnumerator DoorHold(TestPilot.Check c)
        {
            // Binds F7 as the direction key, then switches hold mode on and lets a frame pass.
            PilotKit.Cfg("3 - Building", "Door direction key",
                new KeyboardShortcut(KeyCode.F7));
            PilotKit.Cfg("3 - Building", "Hold the door direction key", true);
            yield return null;
            var p = PilotKit.Me;
            var made = Steady(PilotKit.Spawn("wood_door", PilotKit.Ahead(2.5f, 0f), 1));
            yield return new WaitForSeconds(2f);
            var door = made != null ? made.GetComponent<Door>() : null;
            ZNetView view = made != null ? made.GetComponent<ZNetView>() : null;
            if (door == null || view == null || !view.IsValid() || p == null)
            {
                c.Fail("no door to try");
                PilotKit.Remove(made);
                yield break;
            }
            ZDO zdo = view.GetZDO();
            // Clears any saved flip so the first open gives the door's usual swing as the
            // baseline.
            zdo.Set(DoorFlip.FlipHash, false);
            c.Put("hold_option", DoorFlip.HoldMode);
            // Sequence: open and close with nothing held, open and close with F7 held, press F7,
            // then open and close with nothing held again.
            Shortcuts.TestHeld = KeyCode.None;
            door.Interact(p, false, false);
            yield return new WaitForSeconds(1.5f);
            // The ZDO state is nonzero when the door is open, and its sign is the swing. If plain
            // is 1, a held open must read -1.
            int plain = zdo.GetInt(ZDOVars.s_state, 0);
            door.Interact(p, false, false);
            yield return new WaitForSeconds(1.5f);
            int closed = zdo.GetInt(ZDOVars.s_state, 0);
            Shortcuts.TestHeld = KeyCode.F7;
            door.Interact(p, false, false);
            yield return new WaitForSeconds(1.5f);
            int held = zdo.GetInt(ZDOVars.s_state, 0);
            door.Interact(p, false, false);
            yield return new WaitForSeconds(1.5f);
            // Reports F7 as pressed for two frames, then reads whether that press left a lasting
            // flip in the ZDO.
            Shortcuts.TestDown = KeyCode.F7;
            yield return null;
            yield return null;
            Shortcuts.TestDown = KeyCode.None;
            bool savedFlip = zdo.GetBool(DoorFlip.FlipHash, false);
            Shortcuts.TestHeld = KeyCode.None;
            door.Interact(p, false, false);
            yield return new WaitForSeconds(1.5f);
            int after = zdo.GetInt(ZDOVars.s_state, 0);
            door.Interact(p, false, false);
            yield return new WaitForSeconds(1.5f);
            // With hold mode off, holding F7 while opening must give the plain swing again.
            PilotKit.Cfg("3 - Building", "Hold the door direction key", false);
            yield return null;
            Shortcuts.TestHeld = KeyCode.F7;
            door.Interact(p, false, false);
            yield return new WaitForSeconds(1.5f);
            int offHeld = zdo.GetInt(ZDOVars.s_state, 0);
            Shortcuts.TestHeld = KeyCode.None;
            door.Interact(p, false, false);
            yield return new WaitForSeconds(1.5f);
            c.Put("state_plain", plain);
            c.Put("state_closed", closed);
            c.Put("state_held", held);
            c.Put("state_after_letting_go", after);
            c.Put("state_held_with_option_off", offHeld);
            c.Put("saved_flip_after_press", savedFlip);
            c.Expect(plain != 0 && closed == 0, "the door did not open and close by hand");
            c.Expect(held == -plain, "holding the key did not swing the door the other way");
            c.Expect(after == plain, "after letting go the door did not swing the usual way again");
            c.Expect(!savedFlip, "a press flipped the door for good while hold mode is on");
            c.Expect(offHeld == plain, "with hold off, holding the key still changed the swing");
            // Unbinds the key after the checks, and the door is removed.
            PilotKit.Cfg("3 - Building", "Door direction key", KeyboardShortcut.Empty);
            PilotKit.Remove(made);
        }

        // One hit at each of three multiplier settings: armour wear has to
        // scale with the setting while the weapon and tool rate stays the same.
        private static void Armour(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            if (p == null || ArmourWear == null)
            {
                c.Fail("no player or no DamageArmorDurability");
                return;
            }
            var chest = PilotKit.Give("ArmorLeatherChest", 1, 1);
            var sword = PilotKit.Give("SwordBronze", 1, 1);
            if (chest == null || sword == null)
            {
                c.Fail("could not give the armour and the sword");
                return;
            }
            p.EquipItem(chest);
            p.EquipItem(sword);
            // The order is 1, 0, 2, so worn[0] is the baseline that the doubled setting is
            // compared against.
            float[] values = { 1f, 0f, 2f };
            float[] worn = new float[values.Length];
            float[] tool = new float[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                PilotKit.Cfg("9 - Crafting and inventory", "Armour durability loss multiplier", values[i]);
                // Durability is reset to maximum before each hit, so every setting starts from the
                // same value.
                chest.m_durability = chest.GetMaxDurability();
                float start = chest.m_durability;
                var hit = new HitData();
                hit.m_damage.m_blunt = 10f;
                // Invokes the method through reflection with a hit of 10 blunt damage.
                ArmourWear.Invoke(p, new object[] { hit });
                worn[i] = start - chest.m_durability;
                // The global weapon and tool rate is read at each setting. All three readings must
                // be equal.
                tool[i] = Game.m_durabilityRate;
                c.Put("armour_" + F(values[i]), F(worn[i]));
            }
            // Sets the multiplier back to 1 after the three hits.
            PilotKit.Cfg("9 - Crafting and inventory", "Armour durability loss multiplier", 1f);
            c.Expect(worn[0] > 0, "a hit wore no armour at 1");
            c.Expect(worn[1] == 0, "armour still wore out at 0");
            // For example, if worn[0] is 0.5, worn[2] must be within 0.01 of 1.0.
            c.Expect(Mathf.Abs(worn[2] - worn[0] * 2f) < 0.01f, "armour at 2 did not wear twice as fast");
            c.Put("weapon_rate", F(tool[0]) + " " + F(tool[1]) + " " + F(tool[2]));
            c.Expect(
                Mathf.Approximately(tool[0], tool[1]) && Mathf.Approximately(tool[0], tool[2]),
                "the armour setting changed how fast weapons and tools wear");
            // Unequips both items and takes them out of the inventory, so the check leaves the
            // player as it found them.
            p.UnequipItem(chest);
            p.UnequipItem(sword);
            p.GetInventory().RemoveItem(chest);
            p.GetInventory().RemoveItem(sword);
        }
    }
}
