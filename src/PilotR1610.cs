/*
 * Registers the "r1610" suite. It switches on flat and small roof pieces, reapplies Features so
 * the switch takes effect, runs four checks in order and switches the setting off once all have
 * run. Shingles and LeftOut inspect prefabs' Piece data, and Texture hands off to
 * PilotIdeas1601.RoofTexture. Beam builds a pole and a 67 degree beam in the world, using Lowest
 * and Box to set the beam's lowest corner on the pole top. It then reads WearNTear's private
 * support value with the sturdy steep beams setting off and then on.
 */
using System.Collections;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // r1.61.0: shingle roofs, roof texture size, pieces left out of the hammer, sturdy steep beams
    internal static class PilotR1610
    {
        internal static void Register() { TestPilot.Suites["r1610"] = Run; }

        private static IEnumerator Run(TestPilot t)
        {
            PilotKit.Cfg("3 - Building", "Flat and small roof pieces", true);
            yield return null;
            // Features.Apply comes after the config change and a frame, so the roof pieces are
            // already enabled when Shingles checks m_enabled.
            Features.Apply();
            yield return t.Run("r1610", "wood shingle roofs at 26 45 67 without tar", Shingles);
            yield return t.Run("r1610", "small roofs keep the full roof's texture size", Texture, 150f);
            yield return t.Run("r1610", "pieces left out leave the hammer", LeftOut);
            yield return t.Run("r1610", "a 67 degree beam on a pole holds better with sturdy steep beams", Beam, 150f);

            PilotKit.Cfg("3 - Building", "Flat and small roof pieces", false);
        }

        // Wood roofs at 26, 45 and 67 degrees, with tops and inner and outer corners, cost no tar, look
        // untarred, have a name and are in the hammer.
        private static void Shingles(TestPilot.Check c)
        {
            // Twelve prefabs: three angles, each as a plain roof, top, inner corner and outer
            // corner.
            string[] names = new string[]
            {
                "MP_RoofWood26", "MP_RoofWood45", "MP_RoofWood67",
                "MP_RoofWood26Top", "MP_RoofWood45Top", "MP_RoofWood67Top",
                "MP_RoofWood26ICorner", "MP_RoofWood45ICorner", "MP_RoofWood67ICorner",
                "MP_RoofWood26OCorner", "MP_RoofWood45OCorner", "MP_RoofWood67OCorner",
            };
            int found = 0;
            foreach (string name in names)
            {
                GameObject go = PilotKit.Prefab(name);
                Piece piece = go != null ? go.GetComponent<Piece>() : null;
                if (!c.Expect(piece != null, name + " is missing")) { continue; }
                found++;

                // A piece counts as tarred when any of its requirements uses an item named "Tar".
                bool tarred = piece.m_resources.Any(r => r.m_resItem != null && r.m_resItem.name == "Tar");
                // The untarred look is found by material name: any material, on any renderer
                // including inactive ones, whose name ends in "_MPUntarred".
                bool grey = go.GetComponentsInChildren<Renderer>(true)
                    .SelectMany(r => r.sharedMaterials).Any(m => m != null && m.name.EndsWith("_MPUntarred"));
                string shown = Localization.instance.Localize(piece.m_name);
                c.Expect(!tarred, name + " costs tar");
                c.Expect(grey, name + " has no untarred look");
                c.Expect(!shown.StartsWith("$") && !shown.StartsWith("["), name + " has no name: " + shown);
                c.Expect(piece.m_enabled, name + " is not in the hammer with roofs on");
            }
            c.Put("found", found);
        }

        private static IEnumerator Texture(TestPilot.Check c)
        {
            // The shared roof texture check runs with false, and all of its logic lives in
            // PilotIdeas1601.
            yield return PilotIdeas1601.RoofTexture(c, false);
        }

        private static void LeftOut(TestPilot.Check c)
        {
            // MP_RoofWood45 is never named in the list and serves as the control that must stay
            // enabled.
            Piece a = PilotKit.Prefab("MP_RoofWood26")?.GetComponent<Piece>();
            Piece b = PilotKit.Prefab("MP_RoofWood45")?.GetComponent<Piece>();
            Piece r = PilotKit.Prefab("MP_RoofStraw26Quarter")?.GetComponent<Piece>();
            if (!c.Expect(a != null && b != null && r != null, "roof pieces missing")) { return; }
            // A localized name is what the player sees; it must still be taken out.
            string named = Localization.instance.Localize(r.m_name);
            try
            {
                // The list mixes a prefab name and a shown name, comma separated, and both forms
                // must take effect.
                PilotKit.Cfg("3 - Building", "Building pieces left out", "MP_RoofWood26, " + named);
                Features.Apply();
                c.Put("named", named);
                c.Expect(!a.m_enabled, "MP_RoofWood26 is still in the hammer");
                c.Expect(!r.m_enabled, named + " is still in the hammer when named by its shown name");
                c.Expect(b.m_enabled, "MP_RoofWood45 left the hammer without being named");

                // Emptying the list and reapplying must re-enable both pieces.
                PilotKit.Cfg("3 - Building", "Building pieces left out", "");
                Features.Apply();
                c.Expect(a.m_enabled && r.m_enabled, "clearing the list did not bring them back");
            }
            finally
            {
                PilotKit.Cfg("3 - Building", "Building pieces left out", "");
                Features.Apply();
            }
        }

        // The lowest corner of the box colliders of a built object.
        private static Vector3 Lowest(GameObject go)
        {
            // The object's position is the fallback and is replaced by the first corner found;
            // with no box colliders the position is returned.
            Vector3 low = go.transform.position;
            bool first = false;
            foreach (BoxCollider box in go.GetComponentsInChildren<BoxCollider>())
            {
                // Bits 0, 1 and 2 of i choose the sign on x, y and z, giving all 8 corners; i = 5
                // (binary 101) gives (+x, −y, +z).
                for (int i = 0; i < 8; i++)
                {
                    Vector3 local = box.center + Vector3.Scale(box.size * 0.5f,
                        new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f,
                            (i & 4) == 0 ? -1f : 1f));
                    // TransformPoint applies the box's own position, rotation and scale, so
                    // corners are in world space even on a tilted beam.
                    Vector3 p = box.transform.TransformPoint(local);
                    if (!first || p.y < low.y) { low = p; first = true; }
                }
            }
            return low;
        }

        // The bounds of all colliders of an object.
        private static Bounds Box(GameObject go)
        {
            // At least one collider is needed; all[0] seeds the bounds, and an empty array throws.
            Collider[] all = go.GetComponentsInChildren<Collider>();
            Bounds b = all[0].bounds;
            foreach (Collider c in all) { b.Encapsulate(c.bounds); }
            return b;
        }

        // A pole and a 67 degree beam placed on a live test spot.
        private static IEnumerator Beam(TestPilot.Check c)
        {
            yield return PilotDev5.OnLand(c);
            Vector3 at = PilotKit.Ahead(8f, 0f);
            // GetSolidHeight gives the ground height here, and everything below is placed relative
            // to it.
            ZoneSystem.instance.GetSolidHeight(at, out float ground);
            at.y = ground;

            // Throwaway props measure the pole's height and the beam's lowest corner.
            GameObject probe = PilotKit.Spawn("wood_pole2", at + Vector3.up * 30f, 1);
            GameObject probeBeam = PilotKit.Spawn("wood_beam_67", at + Vector3.up * 60f, 1);
            if (!c.Expect(probe != null && probeBeam != null, "no pole or beam"))
            {
                yield break;
            }
            yield return null;
            Bounds probeBox = Box(probe);
            // The pivot is raised by its distance above the collider bottom, less 0.05 m; a pivot
            // 1 m above the bottom gives ground + 0.95, sinking the pole 5 cm into the ground.
            Vector3 poleAt = new Vector3(at.x, ground + (probe.transform.position.y - probeBox.min.y) - 0.05f,
                at.z);
            float poleTop = probeBox.max.y - probeBox.min.y;
            // The offset from the beam's pivot to its lowest corner is reused to place the real
            // beam.
            Vector3 lowOffset = Lowest(probeBeam) - probeBeam.transform.position;
            PilotKit.Remove(probe);
            PilotKit.Remove(probeBeam);
            yield return new WaitForSeconds(0.5f);

            GameObject pole = PilotKit.Spawn("wood_pole2", poleAt, 1);
            // The pole top is its collider height above its sunk bottom.
            Vector3 want = new Vector3(at.x, ground - 0.05f + poleTop, at.z);
            // The beam is placed so its lowest corner sits 0.03 m below the pole top, overlapping
            // it slightly.
            GameObject beam = PilotKit.Spawn("wood_beam_67", want - lowOffset - Vector3.up * 0.03f, 1);
            if (!c.Expect(pole != null && beam != null, "no pole or beam placed"))
            {
                yield break;
            }

            WearNTear wear = beam.GetComponent<WearNTear>();
            // FieldRefAccess builds an accessor that reads the private m_support field of any
            // WearNTear.
            var support = AccessTools.FieldRefAccess<WearNTear, float>("m_support");
            try
            {
                PilotKit.Cfg("3 - Building", "Sturdy steep beams", false);
                // With the setting off it waits, then clears the cached support and waits 5 s, so
                // the value read is recomputed.
                yield return new WaitForSeconds(34f);
                AccessTools.Method(typeof(WearNTear), "ClearCachedSupport").Invoke(wear, null);
                yield return new WaitForSeconds(5f);
                float off = support(wear);

                PilotKit.Cfg("3 - Building", "Sturdy steep beams", true);
                // The same beam is re-evaluated after the setting changes, and clearing the cache
                // again makes the new setting count.
                AccessTools.Method(typeof(WearNTear), "ClearCachedSupport").Invoke(wear, null);
                yield return new WaitForSeconds(5f);
                float on = support(wear);
                float polePart = support(pole.GetComponent<WearNTear>());

                c.Put("pole", PilotKit.F(polePart));
                c.Put("off", PilotKit.F(off));
                c.Put("on", PilotKit.F(on));
                c.Put("beam_low", PilotKit.F(Lowest(beam).y - ground));
                // What the beam's box colliders are touching.
                int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece",
                    "terrain", "vehicle");
                System.Collections.Generic.List<string> seen = new System.Collections.Generic.List<string>();
                foreach (BoxCollider board in beam.GetComponentsInChildren<BoxCollider>())
                {
                    // The half extents are scaled by lossyScale and the box is rotated like the
                    // collider, so the query covers the collider's world-space shape.
                    foreach (Collider hit in Physics.OverlapBox(board.transform.TransformPoint(board.center),
                        Vector3.Scale(board.size * 0.5f, board.transform.lossyScale),
                        board.transform.rotation, mask))
                    {
                        // The beam's own colliders are skipped, and each entry reads
                        // name@layer/prefab, or noWNT when no WearNTear is above it.
                        if (!hit.transform.IsChildOf(beam.transform))
                        {
                            seen.Add(hit.name + "@" + LayerMask.LayerToName(hit.gameObject.layer) + "/" +
                                (hit.GetComponentInParent<WearNTear>() != null
                                    ? Utils.GetPrefabName(hit.GetComponentInParent<WearNTear>().gameObject)
                                    : "noWNT"));
                        }
                    }
                }
                c.Put("touching", string.Join(", ", seen.Distinct().ToArray()));
                c.Put("beam_colliders",
                    beam.GetComponentsInChildren<Collider>().Length + " box " +
                    beam.GetComponentsInChildren<BoxCollider>().Length);
                c.Expect(polePart > 50f, "the pole is not standing on the ground");
                // Support below 99 with the setting off shows that the beam rests only on the
                // pole, and with it on the value must rise by more than 1.
                c.Expect(off < 99f, "the beam was not resting on the pole only (full support with the setting off)");
                c.Expect(on > off + 1f, "the beam held no better with the setting on");
            }
            finally
            {
                PilotKit.Cfg("3 - Building", "Sturdy steep beams", false);
                PilotKit.Remove(beam);
                PilotKit.Remove(pole);
            }
        }
    }
}
