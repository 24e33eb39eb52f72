/*
 * Dresses the player in two armour sets and photographs each set on both player bodies in low
 * golden sun, logging what is rendered. Shots stages a cleared spot, fixes weather and light, then
 * for each body and set runs Wear, usually Describe, and Turnaround. Turnaround turns the player
 * relative to the sun and takes a series of PilotSoak.Vista shots, ending with a short walk.
 * Afterwards Suite strips the gear, empties the bag and turns off the debug time of day.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // The reworked set and the Ashlands set, each on both bodies, in direct golden sun.
    // The kit comes from MP_KIT_WEAR (by default MP_Vault_Helm09/Chest09/Legs09/Cape09) and the vanilla set
    // from MP_KIT_VANILLA (by default HelmetFlametal/ArmorFlametalChest/ArmorFlametalLegs/CapeAsh).
    // Player.SetControls walks him forward, so feet clipping and cloth lifting both show.
    internal static class PilotCapeKit
    {
        /// <summary>
        /// Suite key, used both for registration and on the one check.
        /// </summary>
        private const string S = "capekit";

        internal static void Register()
        {
            TestPilot.Suites[S] = Suite;
        }

        /// <summary>
        /// Reads a comma-separated list from the environment variable and uses the fallback when it
        /// is unset or empty. Empty entries are dropped and the rest trimmed, so "A, B,,C" gives A,
        /// B and C.
        /// </summary>
        private static string[] List(string name, string fallback)
        {
            string v = Environment.GetEnvironmentVariable(name);
            if (string.IsNullOrEmpty(v)) { v = fallback; }
            return v.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray();
        }

        private static IEnumerator Suite(TestPilot t)
        {
            // Turns the detailed mod log on for the run.
            if (Plugin.DetailedLog != null) { Plugin.DetailedLog.Value = true; }
            // One check covers every shot, with 900 passed for the whole run.
            yield return t.Run(S, "a reworked kit and vanilla flametal on both bodies in direct golden sun, front, side, back in sun, backlit, head and moving",
                c => Shots(c), 900f);
            ((Humanoid)PilotKit.Me)?.UnequipAllItems();
            // Cleanup after the check, so later suites do not start with this gear or a fixed time
            // of day.
            PilotKit.ClearBag();
            if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = false; }
        }

        // The way the sun goes, across the ground, so the low golden light is behind the cloth from there.
        private static Vector3 ToSun()
        {
            Light d = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
            // The light's reversed forward vector points toward the sun. With no environment or
            // light, it falls back to world forward.
            Vector3 dir = d != null ? -d.transform.forward : Vector3.forward;
            // Flattened to the ground plane. A sun almost straight overhead leaves a near-zero
            // vector, which also falls back to world forward.
            dir.y = 0f;
            return dir.sqrMagnitude < 0.0001f ? Vector3.forward : dir.normalized;
        }

        // Sets the look direction and turns the body the same way.
        private static IEnumerator Face(Player p, Vector3 way)
        {
            ((Character)p).SetLookDir(way, 0f);
            // Turns the body to match the look direction, then waits 0.7 s for it to settle before
            // any shot.
            p.transform.rotation = Quaternion.LookRotation(way);
            yield return new WaitForSeconds(0.7f);
        }

        private static IEnumerator Wear(TestPilot.Check c, Player p, string[] pieces)
        {
            ((Humanoid)p).UnequipAllItems();
            // Old gear and items are cleared first, so only the listed pieces end up worn.
            PilotKit.ClearBag();
            // At full growth.
            foreach (string name in pieces)
            {
                ItemDrop.ItemData it = PilotKit.Give(name, 1, 1);
                // A piece that cannot be given fails the check, but the remaining pieces are still
                // equipped.
                if (!c.Expect(it != null, "could not give " + name)) { continue; }
                // Growth is set to full before equipping, so the worn piece shows at full growth.
                LegendGrowth.Set(it, 1f);
                ((Humanoid)p).EquipItem(it, true);
            }
            // Waits 2.5 s so the equipped visuals can appear before anything is measured or shot.
            yield return new WaitForSeconds(2.5f);
        }

        // What is on the body, down to the material and mesh level, so a missing part can be told from an
        // unloaded one.
        private static void Describe(TestPilot.Check c, Player p, string tag)
        {
            List<string> mats = new List<string>();
            // The false argument skips inactive children, so only renderers actually in use are
            // listed.
            foreach (Renderer r in p.transform.GetComponentsInChildren<Renderer>(false))
            {
                if (!(r is SkinnedMeshRenderer) && !(r is MeshRenderer)) { continue; }
                Material m = r.sharedMaterial;
                if (m == null) { continue; }
                // A missing material property gives null, printed as "-", or black for emission.
                Texture tex = m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null;
                Texture nrm = m.HasProperty("_BumpMap") ? m.GetTexture("_BumpMap") : null;
                Texture met = m.HasProperty("_MetallicGlossMap") ? m.GetTexture("_MetallicGlossMap") : null;
                Color emis = m.HasProperty("_EmissionColor") ? m.GetColor("_EmissionColor") : Color.black;
                // Skinned renderers carry their own mesh. Other renderers take it from a
                // MeshFilter, and the mesh is null if there is none.
                Mesh mesh = r is SkinnedMeshRenderer sk ? sk.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;
                long tris = 0;
                // Triangles are each submesh's index count divided by 3, summed. For example,
                // submeshes of 300 and 150 indices give 150 triangles.
                if (mesh != null) { for (int i = 0; i < mesh.subMeshCount; i++) { tris += (long)mesh.GetIndexCount(i) / 3; } }
                mats.Add(r.name + " " + tris + "t "
                    + (tex != null ? tex.name + " " + tex.width : "-")
                    + " n=" + (nrm != null ? nrm.name + " " + nrm.width : "-")
                    + " m=" + (met != null ? met.name + " " + met.width : "-")
                    + " e=" + emis.maxColorComponent.ToString("F2"));
            }
            // Identical lines are merged and at most 50 are kept.
            c.Put(tag + "_renderers", string.Join("; ", mats.Distinct().Take(50).ToArray()));
            c.Put(tag + "_lod_groups", string.Join("; ", p.transform.GetComponentsInChildren<LODGroup>(false)
                .Select(g => g.name + ":" + g.lodCount).ToArray()));
            c.Put(tag + "_armour", p.GetBodyArmor());
        }

        private static IEnumerator Turnaround(TestPilot.Check c, Player p, string tag)
        {
            // The sun direction is taken once, so every pose in the turnaround is measured against
            // the same direction.
            Vector3 sun = ToSun();
            // With the body facing the sun, the front shots are lit from ahead, while the 180 shot
            // looks from behind him into the light.
            yield return Face(p, sun);
            yield return PilotSoak.Vista("cape_" + tag + "_front", Vector3.zero, 0f, 2.2f, 0.15f, c, p.transform, 1f);
            yield return PilotSoak.Vista("cape_" + tag + "_three", Vector3.zero, 40f, 2.2f, 0.15f, c, p.transform, 1f);
            yield return PilotSoak.Vista("cape_" + tag + "_head", Vector3.zero, 25f, 1f, 0.05f, c, p.transform, 1.6f);
            // His own feet, low and off to one side.
            yield return PilotSoak.Vista("cape_" + tag + "_feet", Vector3.zero, 20f, 1.2f, 0.1f, c, p.transform, 0.35f);
            yield return PilotSoak.Vista("cape_" + tag + "_backlit", Vector3.zero, 180f, 2.2f, 0.15f, c, p.transform, 1f);

            // Turned 90 degrees about the vertical axis, so the sun falls on one side.
            yield return Face(p, Quaternion.Euler(0f, 90f, 0f) * sun);
            yield return PilotSoak.Vista("cape_" + tag + "_side", Vector3.zero, -90f, 2.2f, 0.15f, c, p.transform, 1f);

            // Facing away from the sun, so his back is lit.
            yield return Face(p, -sun);
            yield return PilotSoak.Vista("cape_" + tag + "_back", Vector3.zero, 180f, 2.2f, 0.15f, c, p.transform, 1f);
            // From behind, close, where a hem clipping straight through the character reads.
            yield return PilotSoak.Vista("cape_" + tag + "_backclose", Vector3.zero, 165f, 1.3f, 0.1f, c, p.transform, 1.1f);

            // Walking, so the cloth moves.
            yield return Face(p, Quaternion.Euler(0f, 35f, 0f) * sun);
            float until = Time.time + 1.4f;
            // Controls are set again every frame for 1.4 s, walking him forward toward a point 35
            // degrees off the sun.
            while (Time.time < until)
            {
                p.SetControls(Vector3.forward, false, false, false, false, false, false, false, false, true, false, false);
                yield return null;
            }
            yield return PilotSoak.Vista("cape_" + tag + "_moving", Vector3.zero, 150f, 2.6f, 0.3f, c, p.transform, 1.05f);
            // Zeroed controls stop the walk, then 0.8 s lets him settle before the next set.
            p.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            yield return new WaitForSeconds(0.8f);
        }

        private static IEnumerator Shots(TestPilot.Check c)
        {
            // On the ground, and a little off the road so nothing stands in the frame.
            yield return PilotDev5.OnLand(c);
            Player p = PilotKit.Me;
            // Teleports near PilotSoak.LandNear(3) after PilotDev5.OnLand, and logs where he ended
            // up.
            yield return PilotDev5.TeleportNear(PilotSoak.LandNear(3), c, 0f);
            c.Put("staged_at", p.transform.position.ToString("F0"));
            // God mode keeps him alive through the long staging and shooting.
            p.SetGodMode(true);
            // Clear the spot around him.
            PilotDev5.ClearAround(p.transform.position, 30f, p);
            PilotDev5.ClearGrowth(p.transform.position, 20f);
            // Forces clear weather before PilotSoak.Golden sets the light, then waits 3 s for both
            // to take hold.
            if (EnvMan.instance != null) { EnvMan.instance.SetForceEnvironment("Clear"); }
            PilotSoak.Golden();
            yield return new WaitForSeconds(3f);

            string[] kit = List("MP_KIT_WEAR", "MP_Vault_Helm09,MP_Vault_Chest09,MP_Vault_Legs09,MP_Vault_Cape09");
            string[] plain = List("MP_KIT_VANILLA", "HelmetFlametal,ArmorFlametalChest,ArmorFlametalLegs,CapeAsh");

            // Both bodies.
            int was = p.GetPlayerModel();
            yield return Wear(c, p, kit);
            Describe(c, p, "new");
            yield return Turnaround(c, p, "new");
            yield return Wear(c, p, plain);
            Describe(c, p, "vanilla");
            yield return Turnaround(c, p, "vanilla");

            p.SetPlayerModel(1 - was);
            c.Put("other_body", 1 - was);
            yield return Wear(c, p, kit);
            Describe(c, p, "newother");
            yield return Turnaround(c, p, "newother");
            yield return Wear(c, p, plain);
            // The vanilla set on the other body is photographed but not described.
            yield return Turnaround(c, p, "vanillaother");

            // Restores the starting body and waits 1 s before the check ends.
            p.SetPlayerModel(was);
            yield return new WaitForSeconds(1f);
        }
    }
}
