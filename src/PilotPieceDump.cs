/*
 * Registers two suites that only log: one lists Hammer build pieces whose lowercase names contain
 * any of a few fragments, the other walks the Deer prefab's transform tree and components. Both
 * write tagged lines to the plugin log and record only a count or an ok flag in the check.
 */
using System.Collections;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace CysaRa.Content
{
    // Read-only dump of roof and beam piece definitions.
    internal static class PilotPieceDump
    {
        internal static void Register()
        {
            // Two keys in TestPilot.Suites, each mapped to a coroutine that runs a single check.
            TestPilot.Suites["piecedump"] = Run;
            TestPilot.Suites["deerdump"] = Deer;
        }

        private static IEnumerator Run(TestPilot t)
        {
            yield return t.Run("piecedump", "roof beam thatch pieces", c => Dump(c));
        }

        private static IEnumerator Deer(TestPilot t)
        {
            yield return t.Run("deerdump", "deer layout", c => DeerDump(c));
        }

        /// <summary>
        /// Logs each transform with two more spaces of indent per level of depth, then recurses
        /// into its children; renderers add their type, material names with "null" for empty slots,
        /// and bounds size.
        /// </summary>
        private static void Walk(Transform t, string pad, StringBuilder into)
        {
            string meta = "";
            Renderer r = t.GetComponent<Renderer>();
            if (r != null) meta += " [" + r.GetType().Name + " mats " + string.Join(",", System.Array.ConvertAll(r.sharedMaterials, m => m != null ? m.name : "null")) + " bounds " + r.bounds.size + "]";
            if (t.GetComponent<Collider>() != null) meta += " [collider]";
            Plugin.Log.LogInfo("DEERDUMP " + pad + t.name + " pos " + t.localPosition + " scale " + t.localScale + meta);
            foreach (Transform ch in t) Walk(ch, pad + "  ", into);
        }

        private static void DeerDump(TestPilot.Check c)
        {
            GameObject deer = ZNetScene.instance.GetPrefab("Deer");
            Walk(deer.transform, "", null);
            Character deerChar = deer.GetComponent<Character>();
            foreach (var comp in deer.GetComponents<Component>()) Plugin.Log.LogInfo("DEERDUMP component " + comp.GetType().Name);
            // Walk speed, run speed, health and name are read from the Deer prefab's Character
            // component.
            Plugin.Log.LogInfo("DEERDUMP speeds walk " + deerChar.m_walkSpeed + " run " + deerChar.m_runSpeed + " health " + deerChar.m_health + " name " + deerChar.m_name);
            c.Put("ok", true);
        }

        private static void Dump(TestPilot.Check c)
        {
            // The pieces are read from the build piece table on the Hammer item's shared data.
            var dict = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            int found = 0;
            foreach (var piece in dict.m_pieces)
            {
                // Matching is on the lowercase prefab name, so case does not matter, and "67"
                // matches any name containing those digits.
                string name = piece.name.ToLowerInvariant();
                if (name.Contains("roof") || name.Contains("beam") || name.Contains("thatch") || name.Contains("pole") || name.Contains("67") || name.Contains("tile"))
                {
                    Piece p = piece.GetComponent<Piece>();
                    WearNTear wnt = piece.GetComponent<WearNTear>();
                    string desc = p != null ? Localization.instance.Localize(p.m_description) : "";
                    string pname = p != null ? Localization.instance.Localize(p.m_name) : "";
                    MeshRenderer mr = piece.GetComponentInChildren<MeshRenderer>();
                    string tex = mr != null && mr.sharedMaterial != null ? mr.sharedMaterial.name + " scale " + mr.sharedMaterial.mainTextureScale : "";
                    // Health is written with the invariant culture so the decimal separator stays
                    // the same on every locale.
                    string line = piece.name + " | " + pname + " | " + (wnt != null ? wnt.m_materialType + " supports " + wnt.m_supports + " hp " + wnt.m_health.ToString(CultureInfo.InvariantCulture) : "no wear") + " | scale " + piece.transform.localScale + " | " + tex + " | " + desc;
                    Plugin.Log.LogInfo("PIECEDUMP " + line);
                    found++;
                }
            }
            c.Put("count", found);
            // Fails only when no piece name matched any fragment.
            c.Expect(found > 0, "no pieces found");
        }
    }
}
