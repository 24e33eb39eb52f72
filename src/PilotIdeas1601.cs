/*
 * Registers a test suite that turns on the flat and small roof option, applies features, sets the
 * time to day and then runs three checks in order. The roof check spawns each prefab from
 * RoofPairs once, in a row in the air. It measures each small piece against its full piece with
 * Density, and can then line up pieces near the ground for three camera shots. The door check
 * drives Shortcuts.TestHeld and Shortcuts.TestDown to fake the direction key while reading the
 * door's ZDO state. The armour check calls the game's durability method by reflection under three
 * multiplier settings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;

using UnityEngine;

namespace CysaRa.Content
{
    internal static class PilotIdeas1601
    {
        /// <summary>
        /// Key of this suite in TestPilot.Suites, also passed as the group name to every t.Run
        /// call.
        /// </summary>
        private const string S = "ideas1601";
        internal static void Register()
        {
            // Assigning by key means a second call replaces the entry rather than adding another.
            TestPilot.Suites[S] = All;
        }

        private static IEnumerator All(TestPilot t)
        {
            // The roof option is set and one frame passes before Features.Apply reads it; the last
            // two lines switch it off and reapply, but only if the enumerator runs to its end.
            PilotKit.Cfg("3 - Building", "Flat and small roof pieces", true);
            yield return null;
            Features.Apply();
            PilotDev5.Day();
            yield return new WaitForSeconds(2f);
            // With true, the roof check ends with the Lineup screenshots.
            yield return t.Run(S, "small straw roofs keep the full roof's texture size",
                c => RoofTexture(c, true), 150f);
            yield return t.Run(S, "holding the door direction key swings that one use the other way", c => DoorHold(c), 60f);
            yield return t.Run(S, "armour wear follows its own multiplier", c => Armour(c));

            PilotKit.Cfg("3 - Building", "Flat and small roof pieces", false);
            Features.Apply();
        }

        /// <summary>
        /// Clears m_noSupportWear so pieces spawned in mid-air are not worn down for lacking
        /// support while they are measured; a null object or one without WearNTear passes through
        /// unchanged, so it can wrap PilotKit.Spawn directly.
        /// </summary>
        private static GameObject Steady(GameObject go)
        {
            WearNTear wear = go != null ? go.GetComponent<WearNTear>() : null;
            if (wear != null)
            {
                wear.m_noSupportWear = false;
            }
            return go;
        }

        /// <summary>
        /// Three decimals in invariant culture, so reports always use a dot: 1.5f gives "1.500".
        /// </summary>
        private static string F(float v)
        {
            return v.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture);
        }

        // A material counts as snow when its shader or its own name says so.
        internal static bool IsSnow(Material mat)
        {
            // A null material is never snow; a material with no shader has its shader name treated
            // as empty, so only the name prefix test can match it.
            if (mat == null)
            {
                return false;
            }
            string shader = mat.shader != null ? mat.shader.name : string.Empty;
            // The shader test matches "Snow" anywhere in the name, while the material name must
            // start with it.
            return shader.IndexOf("Snow", StringComparison.OrdinalIgnoreCase) >= 0
                || mat.name.StartsWith("snow", StringComparison.OrdinalIgnoreCase);
        }

        // The three snow renderers WearNTear keeps are named outright, then the materials are tested.
        internal static bool IsSnow(Renderer renderer, WearNTear wear)
        {
            if (renderer == null)
            {
                return false;
            }
            // Without a WearNTear only the material test applies.
            if (wear != null)
            {
                if (renderer == wear.m_snow || renderer == wear.m_snowWorn || renderer == wear.m_snowBroken)
                {
                    return true;
                }
            }
            // One snow material among several is enough to class the whole renderer as snow.
            return renderer.sharedMaterials.Any(m => IsSnow(m));
        }

        internal static string SnowState()
        {
            // One line of season and snow state, reported next to the roof results.
            return "seasons " + Seasons.Active
                + ", season " + Seasons.Current
                + ", white winter " + WhiteWinter.Active + " (forced " + WhiteWinter.Force + ")"
                + ", snowed pieces " + WhiteWinter.SnowedCount;
        }

        // How much of a roof is its own texture, as texture area per square metre, and
        // over how many meshes. Snow layers are skipped and counted apart.
        internal static float Density(GameObject go, out int parts, out int snow)
        {
            parts = 0;
            snow = 0;
            // May be null; IsSnow then skips the named snow renderers and tests materials only.
            WearNTear wear = go.GetComponent<WearNTear>();

            // Renderers of every LOD level past the first are left out of the measurement.
            HashSet<Renderer> lods = new HashSet<Renderer>();
            foreach (LODGroup group in go.GetComponentsInChildren<LODGroup>())
            {
                LOD[] levels = group.GetLODs();
                // Starting at 1 keeps the LOD0 renderers, so each piece is measured once at its
                // full detail.
                for (int i = 1; i < levels.Length; i++)
                {
                    foreach (Renderer r in levels[i].renderers)
                    {
                        if (r != null)
                        {
                            lods.Add(r);
                        }
                    }
                }
            }

            // Each triangle adds its area in piece space and its UV area times the
            // material's tiling; the result is the second sum over the first.
            double area = 0;
            double texels = 0;
            foreach (MeshFilter filter in go.GetComponentsInChildren<MeshFilter>())
            {
                MeshRenderer r = filter.GetComponent<MeshRenderer>();
                Mesh mesh = filter.sharedMesh;
                // Disabled renderers, lower LOD levels, meshes without a renderer and unreadable
                // meshes are skipped without being counted anywhere.
                if (r == null || !r.enabled || lods.Contains(r) || mesh == null || !mesh.isReadable)
                {
                    continue;
                }
                if (IsSnow(r, wear))
                {
                    // Snow meshes add to snow but never to parts or to the sums.
                    snow++;
                    continue;
                }
                Vector3[] verts = mesh.vertices;
                Vector2[] uvs = mesh.uv;
                // A mesh whose UV count differs from its vertex count has no per-vertex UVs to
                // measure.
                if (uvs.Length != verts.Length || verts.Length == 0)
                {
                    continue;
                }
                Material[] mats = r.sharedMaterials;
                // Maps mesh space into the piece root's local space, so child transforms count but
                // the root's world position, rotation and scale do not.
                Matrix4x4 toPiece = go.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                bool counted = false;
                for (int sub = 0; sub < mesh.subMeshCount; sub++)
                {
                    // A submesh past the end of the material list reuses the last material; an
                    // empty list gives null, and that submesh is skipped.
                    Material mat = mats.Length != 0 ? mats[Mathf.Min(sub, mats.Length - 1)] : null;
                    if (mat == null || !mat.HasProperty("_MainTex"))
                    {
                        continue;
                    }
                    Vector2 scale = mat.mainTextureScale;
                    // Tiling multiplies how often the texture repeats: a scale of 2 by 2 gives 4,
                    // so the same UVs show four times the texture.
                    double tileArea = Mathf.Abs(scale.x * scale.y);
                    int[] tris = mesh.GetTriangles(sub);
                    for (int i = 0; i + 2 < tris.Length; i += 3)
                    {
                        Vector3 a = toPiece.MultiplyPoint3x4(verts[tris[i]]);
                        Vector3 b = toPiece.MultiplyPoint3x4(verts[tris[i + 1]]);
                        Vector3 c = toPiece.MultiplyPoint3x4(verts[tris[i + 2]]);
                        // Half the cross product length of two edges is the triangle's area; legs
                        // of 1 m and 1 m give 0.5 m².
                        float triArea = Vector3.Cross(b - a, c - a).magnitude * 0.5f;
                        Vector2 ua = uvs[tris[i]], ub = uvs[tris[i + 1]], uc = uvs[tris[i + 2]];
                        // The same formula in 2D gives the UV area: UVs (0,0), (0.5,0), (0,0.5)
                        // give 0.125, so with tiling 1 that triangle adds 0.125 over 0.5 m², a
                        // density of 0.25.
                        float texArea = Mathf.Abs((ub.x - ua.x) * (uc.y - ua.y) - (uc.x - ua.x) * (ub.y - ua.y)) * 0.5f;
                        // Degenerate triangles in either space are dropped so they add nothing to
                        // either sum.
                        if (triArea < 1e-6f || texArea < 1e-9f)
                        {
                            continue;
                        }
                        area += triArea;
                        texels += texArea * tileArea;
                        counted = true;
                    }
                }
                if (counted)
                {
                    // parts counts meshes with at least one measured triangle, not submeshes or
                    // triangles.
                    parts++;
                }
            }
            // Area only grows alongside texels, so a positive texels sum never divides by zero; 0
            // is returned when nothing was measured, and the caller reports that as unmeasurable.
            return texels > 0 ? (float)(texels / area) : 0;
        }

        /// <summary>
        /// Each row pairs a small piece (column 0) with the full piece it should match (column 1);
        /// several small pieces share one full piece.
        /// </summary>
        internal static readonly string[,] RoofPairs = new string[,]
        {
            { "MP_RoofStraw26Half", "wood_roof" },
            { "MP_RoofStraw26Quarter", "wood_roof" },
            { "MP_RoofStraw26TopHalf", "wood_roof_top" },
            { "MP_RoofStraw26TopQuarter", "wood_roof_top" },
            { "MP_RoofStraw26OCorner", "wood_roof_ocorner" },
            { "MP_RoofStraw26ICorner", "wood_roof_icorner" },
            { "MP_RoofStraw45Half", "wood_roof_45" },
            { "MP_RoofStraw45Quarter", "wood_roof_45" },
            { "MP_RoofStraw45TopHalf", "wood_roof_top_45" },
            { "MP_RoofStraw45TopQuarter", "wood_roof_top_45" },
            { "MP_RoofStraw45OCorner", "wood_roof_ocorner_45" },
            { "MP_RoofStraw45ICorner", "wood_roof_icorner_45" },
            { "MP_FlatRoofStrawSmall", "MP_FlatRoofStraw" },
            { "MP_FlatRoofStoneSmall", "MP_FlatRoofStone" }
        };

        internal static IEnumerator RoofTexture(TestPilot.Check c, bool shot)
        {
            yield return PilotDev5.OnLand(c);
            PilotDev5.Day();
            Player p = PilotKit.Me;
            if (!c.Expect(p != null, "no player"))
            {
                yield break;
            }
            // Forward is flattened to the ground plane so the row of pieces runs level.
            Vector3 fwd = p.transform.forward;
            fwd.y = 0;
            fwd.Normalize();
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            // 40 m ahead and 30 m up, so the spawned pieces hang clear of the terrain; Steady
            // keeps them from wearing there.
            Vector3 slot = p.transform.position + fwd * 40f + Vector3.up * 30f;
            Dictionary<string, GameObject> spawned = new Dictionary<string, GameObject>();
            int i = 0;
            for (int row = 0; row < RoofPairs.GetLength(0); row++)
            {
                for (int e = 0; e < 2; e++)
                {
                    string prefab = RoofPairs[row, e];
                    // A prefab that appears in several rows, such as wood_roof in the first two,
                    // is spawned once and reused.
                    if (spawned.ContainsKey(prefab))
                    {
                        continue;
                    }
                    // Spacing is 4 m, and i only advances for new spawns, so no gaps are left for
                    // repeated prefabs.
                    GameObject go = Steady(PilotKit.Spawn(prefab, slot + right * (i * 4f), 1));
                    i++;
                    // A failed spawn is still stored as null, so the lookup below finds the key
                    // and the row is skipped instead of throwing.
                    spawned[prefab] = go;
                    c.Expect(go != null, prefab + " is missing");
                }
            }
            yield return new WaitForSeconds(1f);

            int matched = 0;
            for (int row = 0; row < RoofPairs.GetLength(0); row++)
            {
                GameObject small = spawned[RoofPairs[row, 0]];
                GameObject full = spawned[RoofPairs[row, 1]];
                if (small == null || full == null)
                {
                    continue;
                }
                int smallParts, smallSnow;
                float smallTexture = Density(small, out smallParts, out smallSnow);
                int fullParts, fullSnow;
                float fullTexture = Density(full, out fullParts, out fullSnow);
                // A piece is "trimmed" when any of its meshes is named with the _MPTrim suffix.
                bool trimmed = small.GetComponentsInChildren<MeshFilter>().Any(f => f.sharedMesh != null
                    && f.sharedMesh.name.EndsWith("_MPTrim"));
                // Otherwise the first non-snow material with the _MPTiled suffix shows its tiling
                // in the report.
                Material tiled = small.GetComponentsInChildren<Renderer>()
                    .SelectMany(r => r.sharedMaterials)
                    .FirstOrDefault(m => m != null && m.name.EndsWith("_MPTiled") && !IsSnow(m));
                // Ratio 1 means the same texture size; small 0.5 and full 0.5 give 1.000, while 0
                // means the full piece could not be measured.
                float ratio = fullTexture > 0 ? smallTexture / fullTexture : 0;
                string how = trimmed ? "trimmed"
                    : tiled != null ? "tiled " + F(tiled.mainTextureScale.x) + "x" + F(tiled.mainTextureScale.y)
                    : "neither";
                c.Put(RoofPairs[row, 0], "texture per m2 " + F(smallTexture) + " vs " + RoofPairs[row, 1]
                    + " " + F(fullTexture) + " ratio " + F(ratio) + " " + how
                    + " parts " + smallParts + "/" + fullParts
                    + (smallSnow + fullSnow > 0 ? " snow layers left out " + smallSnow + "/" + fullSnow : string.Empty));
                if (c.Expect(smallTexture > 0 && fullTexture > 0, RoofPairs[row, 0] + " could not be measured"))
                {
                    // Only ratios strictly between 0.85 and 1.18 pass: 1.2 fails, 1.0 passes, and
                    // only passing rows add to matched.
                    if (c.Expect(ratio > 0.85f && ratio < 1.18f,
                        RoofPairs[row, 0] + " texture is " + F(ratio) + " times the size it has on " + RoofPairs[row, 1]))
                    {
                        matched++;
                    }
                }
                // Half and quarter pieces (top ones included) and the small flat straw roof must
                // be trimmed; corners and the small flat stone roof are only measured.
                if (RoofPairs[row, 0].Contains("Half") || RoofPairs[row, 0].Contains("Quarter")
                    || RoofPairs[row, 0] == "MP_FlatRoofStrawSmall")
                {
                    c.Expect(trimmed, RoofPairs[row, 0] + " was not trimmed, so it fell back to shrinking");
                }
            }
            c.Put("matching", matched + " of " + RoofPairs.GetLength(0));
            c.Put("snow", SnowState());

            // Only checks that the prefab is registered; its shape is not measured here.
            GameObject dark = PilotKit.Prefab("MP_RoofDark26Half");
            c.Note("darkwood halves and quarters use their own cut models from mp_roofs.bundle, checked in the building161 suite"
                + (dark != null ? string.Empty : ", and none is registered"));
            // The measured pieces are removed before the lineup spawns its own copies.
            foreach (GameObject made in spawned.Values)
            {
                PilotKit.Remove(made);
            }
            if (shot)
            {
                yield return Lineup(c, p, fwd, right);
            }
        }

        private static IEnumerator Lineup(TestPilot.Check c, Player p, Vector3 fwd, Vector3 right)
        {
            // Nine pieces, full and small straw roofs side by side with the flat roofs.
            string[] list = { "wood_roof", "MP_RoofStraw26Half", "MP_RoofStraw26Quarter", "MP_RoofStraw26OCorner",
                "wood_roof_ocorner", "MP_FlatRoofStraw", "MP_FlatRoofStrawSmall", "MP_FlatRoofDark", "MP_FlatRoofDarkSmall" };
            List<GameObject> made = new List<GameObject>();
            Vector3 pointAt = p.transform.position + fwd * 8f;
            // The height of the solid ground 8 m ahead, so the lineup stands 2 m above it.
            ZoneSystem.instance.GetSolidHeight(pointAt, out float ground, 1000);
            for (int i = 0; i < list.Length; i++)
            {
                // Offsets of (i - 4) * 2.6 centre the row on the fifth piece, from -10.4 m to
                // +10.4 m sideways.
                Vector3 spot = pointAt + right * ((i - 4f) * 2.6f);
                spot.y = ground + 2f;
                GameObject go = Steady(PilotKit.Spawn(list[i], spot, 1));
                if (go != null)
                {
                    // Each piece is turned to face back toward the player's side.
                    go.transform.rotation = Quaternion.LookRotation(-fwd);
                    made.Add(go);
                }
            }

            GameCamera cam = GameCamera.instance;
            Camera eye = cam != null ? cam.GetComponent<Camera>() : Camera.main;
            // Read before hiding, so the HUD is turned back on only if it was on.
            bool hudWasOn = Hud.instance != null && Hud.instance.gameObject.activeSelf;
            if (cam != null && eye != null)
            {
                // The game camera is disabled so it does not pull the eye back while it is placed
                // by hand.
                cam.enabled = false;
                Hud.instance?.gameObject.SetActive(false);
                PilotMeginShowcase.Sharp(true);
                // Only renderers enabled now are hidden and later restored, so ones already off
                // stay off.
                Renderer[] hide = p.GetComponentsInChildren<Renderer>().Where(r => r.enabled).ToArray();
                foreach (Renderer r in hide)
                {
                    r.enabled = false;
                }
                Vector3 door = pointAt + Vector3.up * 2.9f;
                // Three shots: a wide centred view, then close views 7.8 m to each side, at 12, 5
                // and 6.5 m back.
                float[] side = { 0f, -7.8f, 7.8f };
                float[] back = { 12f, 5f, 6.5f };
                string[] names = { "ideas1601_straw_roofs", "ideas1601_straw_roofs_close", "ideas1601_flat_roofs_close" };
                for (int i = 0; i < 3; i++)
                {
                    Vector3 aim = door + right * side[i];
                    // The eye is re-placed every frame for 2.5 s of unscaled time before each
                    // shot, so the view is settled whatever the time scale.
                    for (float waited = 0f; waited < 2.5f; waited += Time.unscaledDeltaTime)
                    {
                        // The wide shot is taken from 5.5 m up, the close ones from 2.5 m.
                        eye.transform.position = aim - fwd * back[i] + Vector3.up * (i == 0 ? 5.5f : 2.5f);
                        eye.transform.LookAt(aim);
                        yield return null;
                    }
                    yield return PilotDev5.Shot(names[i], c);
                }
                foreach (Renderer r in hide)
                {
                    // Renderers destroyed in the meantime are skipped.
                    if (r != null)
                    {
                        r.enabled = true;
                    }
                }
                PilotMeginShowcase.Sharp(false);
                cam.enabled = true;
                if (hudWasOn)
                {
                    Hud.instance.gameObject.SetActive(true);
                }
            }
            else
            {
                // Without a camera, a single shot is taken from wherever the view is.
                yield return PilotDev5.Shot("ideas1601_straw_roofs", c);
            }
            c.Put("row", string.Join(", ", list));
            foreach (GameObject go in made)
            {
                PilotKit.Remove(go);
            }
        }

        private static IEnumerator DoorHold(TestPilot.Check c)
        {
            // Binds the direction key to F7 and turns on hold mode before the door is spawned.
            PilotKit.Cfg("3 - Building", "Door direction key", new KeyboardShortcut(KeyCode.F7));
            PilotKit.Cfg("3 - Building", "Hold the door direction key", true);
            yield return null;
            Player p = PilotKit.Me;
            GameObject made = Steady(PilotKit.Spawn("wood_door", PilotKit.Ahead(2.5f, 0), 1));
            yield return new WaitForSeconds(2f);
            Door door = made != null ? made.GetComponent<Door>() : null;
            ZNetView view = made != null ? made.GetComponent<ZNetView>() : null;
            if (door == null || view == null || !view.IsValid() || p == null)
            {
                c.Fail("no door to try");
                PilotKit.Remove(made);
                yield break;
            }
            ZDO zdo = view.GetZDO();
            // Clears any saved flip so the first opening swings the usual way.
            zdo.Set(DoorFlip.FlipHash, false);
            c.Put("hold_option", DoorFlip.HoldMode);

            // TestHeld fakes a held key for Interact; None means nothing is held.
            Shortcuts.TestHeld = KeyCode.None;
            door.Interact(p, false, false);
            yield return new WaitForSeconds(1.5f);
            // A door's state is read after each 1.5 s wait; 0 is closed and the sign gives the
            // swing, so a plain 1 expects a held -1.
            int plain = zdo.GetInt(ZDOVars.s_state, 0);
            door.Interact(p, false, false);
            yield return new WaitForSeconds(1.5f);
            int closed = zdo.GetInt(ZDOVars.s_state, 0);

            Shortcuts.TestHeld = KeyCode.F7;
            door.Interact(p, false, false);
            yield return new WaitForSeconds(1.5f);
            int held = zdo.GetInt(ZDOVars.s_state, 0);
            // Closed again before the press so the next opening starts from rest.
            door.Interact(p, false, false);
            yield return new WaitForSeconds(1.5f);

            // A two-frame key-down fakes a single press; in hold mode this must not save a flip
            // into the ZDO.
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
            // The key binding is cleared once the door checks are done.
            PilotKit.Cfg("3 - Building", "Door direction key", KeyboardShortcut.Empty);
            PilotKit.Remove(made);
        }

        /// <summary>
        /// Looked up by name on Player; null if no such method exists, which is caught before use.
        /// </summary>
        private static readonly MethodInfo ArmourWear =
            AccessTools.Method(typeof(Player), "DamageArmorDurability");

        private static void Armour(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            if (p == null || ArmourWear == null)
            {
                c.Fail("no player or no DamageArmorDurability");
                return;
            }
            ItemDrop.ItemData armour = PilotKit.Give("ArmorLeatherChest", 1, 1);
            ItemDrop.ItemData weapon = PilotKit.Give("SwordBronze", 1, 1);
            if (armour == null || weapon == null)
            {
                c.Fail("could not give the armour and the sword");
                return;
            }
            p.EquipItem(armour);
            p.EquipItem(weapon);

            float[] wear = new float[3];
            float[] weaponWear = new float[3];
            // Multipliers 1, 0 and 2: 0 must wear nothing, and 2 must wear twice what 1 does,
            // within 0.01.
            float[] setting = { 1f, 0f, 2f };
            for (int i = 0; i < 3; i++)
            {
                PilotKit.Cfg("9 - Crafting and inventory", "Armour durability loss multiplier", setting[i]);
                // Each pass starts from full durability, so the three wear figures can be
                // compared.
                armour.m_durability = armour.GetMaxDurability();
                float before = armour.m_durability;
                HitData hit = new HitData();
                hit.m_damage.m_blunt = 10f;
                // One hit of 10 blunt damage, passed to the game's method through reflection.
                ArmourWear.Invoke(p, new object[] { hit });
                wear[i] = before - armour.m_durability;

                // The game's own durability rate, which the armour setting must leave alone.
                weaponWear[i] = Game.m_durabilityRate;
                c.Put("armour_" + F(setting[i]), F(wear[i]));
            }
            // The multiplier is set back to 1 after the three passes.
            PilotKit.Cfg("9 - Crafting and inventory", "Armour durability loss multiplier", 1f);
            c.Expect(wear[0] > 0f, "a hit wore no armour at 1");
            c.Expect(wear[1] == 0f, "armour still wore out at 0");
            c.Expect(Mathf.Abs(wear[2] - wear[0] * 2f) < 0.01f, "armour at 2 did not wear twice as fast");
            c.Put("weapon_rate", F(weaponWear[0]) + " " + F(weaponWear[1]) + " " + F(weaponWear[2]));
            // All three recorded rates must be equal, showing the armour setting did not touch the
            // global rate.
            c.Expect(Mathf.Approximately(weaponWear[0], weaponWear[1]) && Mathf.Approximately(weaponWear[0], weaponWear[2]),
                "the armour setting changed how fast weapons and tools wear");
            // The given items are unequipped and removed so later suites start without them.
            p.UnequipItem(armour);
            p.UnequipItem(weapon);
            p.GetInventory().RemoveItem(armour);
            p.GetInventory().RemoveItem(weapon);
        }
    }
}
