/*
 * Registers a screenshot suite that puts a test character on land with god mode on and a cleared
 * area, and pins the time of day. It then photographs a reworked armour set and a vanilla set from
 * fixed angles. After that it photographs each held item up close and while attacking a spawned
 * enemy. Item names and the time come from environment variables, with built-in fallbacks. Wear
 * and Turnaround share one list of worn items across calls, so each swap first takes off what the
 * previous swap put on. Shots drives the order and records armour, set and renderer details
 * through the check's Put.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace CysaRa.Content
{
    /// <summary>
    /// Screenshots of a reworked kit next to a vanilla set, plus the held weapon.
    /// </summary>
    internal static class PilotKitRework
    {
        /// <summary>
        /// Used both as the suite key and as the run name passed to t.Run.
        /// </summary>
        private const string S = "kitrework";

        internal static void Register()
        {
            TestPilot.Suites[S] = Suite;
        }

        /// <summary>
        /// An unset or empty variable uses the fallback. Splitting drops empty entries before
        /// trimming, so "a,,b" gives ["a","b"] but "a, ,b" gives ["a","","b"].
        /// </summary>
        private static string[] List(string name, string fallback)
        {
            var raw = Environment.GetEnvironmentVariable(name);
            if (string.IsNullOrEmpty(raw))
            {
                raw = fallback;
            }

            return raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim()).ToArray();
        }

        private static IEnumerator Suite(TestPilot t)
        {
            yield return t.Run(S, "a reworked kit and a vanilla set on one character at golden hour, the weapon held and cast", c => Shots(c), 420f);
        }

        /// <summary>
        /// Unequips everything recorded in worn, then gives and equips each named piece. Only
        /// pieces that were actually given go into worn, so the next call can undo exactly those. A
        /// missing item fails its Expect and is skipped, and the run carries on. The two-second
        /// wait comes after all pieces are on.
        /// </summary>
        private static IEnumerator Wear(TestPilot.Check c, Player p, string[] pieces, List<ItemDrop.ItemData> worn)
        {
            foreach (var w in worn)
            {
                p.UnequipItem(w, true);
            }

            worn.Clear();
            foreach (var n in pieces)
            {
                var item = PilotKit.Give(n);
                if (c.Expect(item != null, "could not give " + n))
                {
                    LegendGrowth.Set(item, 1f);
                    p.EquipItem(item, true);
                    worn.Add(item);
                }
            }

            yield return new WaitForSeconds(2f);
        }

        /// <summary>
        /// Shots are named kit_&lt;tag&gt;_&lt;view&gt;, for example kit_new_front. The first three
        /// differ only in the angle argument: 0, 90 and 180. The head, chest and legs shots pass an
        /// extra value of 1.6, 1.25 and 0.55.
        /// </summary>
        private static IEnumerator Turnaround(TestPilot.Check c, Player p, string tag)
        {
            yield return PilotSoak.Vista("kit_" + tag + "_front", Vector3.zero, 0f, 1.9f, 0.15f, c, p.transform);
            yield return PilotSoak.Vista("kit_" + tag + "_side", Vector3.zero, 90f, 1.9f, 0.15f, c, p.transform);
            yield return PilotSoak.Vista("kit_" + tag + "_back", Vector3.zero, 180f, 1.9f, 0.15f, c, p.transform);
            yield return PilotSoak.Vista("kit_" + tag + "_head", Vector3.zero, 30f, 1f, 0.05f, c, p.transform, 1.6f);
            yield return PilotSoak.Vista("kit_" + tag + "_chest", Vector3.zero, 20f, 1.1f, 0.05f, c, p.transform, 1.25f);
            yield return PilotSoak.Vista("kit_" + tag + "_legs", Vector3.zero, 25f, 1.2f, 0f, c, p.transform, 0.55f);

            // A turn: the cloth reacts, then holds still in the final pose.
            float until = Time.time + 1.4f;
            // Holds forward input with one flag set for 1.4 seconds, resending it every frame, so
            // the character is moving when the next shot is taken.
            while (Time.time < until)
            {
                p.SetControls(Vector3.forward, false, false, false, false, false, false, false, false, true, false, false);
                yield return null;
            }

            // Taken before the controls are zeroed, so this frame still shows motion.
            yield return PilotSoak.Vista("kit_" + tag + "_moving", Vector3.zero, 35f, 2.3f, 0.3f, c, p.transform);
            p.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            yield return new WaitForSeconds(0.8f);

            // Face into the scene's actual sun and read the shading.
            var dir = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
            if (dir != null)
            {
                // Negating the light's forward gives the direction toward the light. Zeroing y
                // keeps only a heading. If the light points almost straight down, the flat part is
                // shorter than 0.01 and the sun shot is skipped.
                var toward = -dir.transform.forward;
                toward.y = 0f;
                if (toward.sqrMagnitude > 1e-4f)
                {
                    p.SetLookDir(toward.normalized);
                    // Both the look direction and the transform rotation are set, so the body
                    // already faces the light when the shot is taken.
                    p.transform.rotation = Quaternion.LookRotation(toward.normalized);
                    yield return new WaitForSeconds(0.6f);
                    c.Put("sun_yaw_" + tag, p.transform.eulerAngles.y);
                    yield return PilotSoak.Vista("kit_" + tag + "_sun", Vector3.zero, 0f, 1.9f, 0.15f, c, p.transform);
                }
            }
        }

        private static IEnumerator Shots(TestPilot.Check c)
        {
            yield return PilotDev5.OnLand(c);
            var p = PilotKit.Me;
            p.SetGodMode(true);
            PilotKit.ClearBag();
            PilotDev5.ClearAround(p.transform.position, 30f, p);
            PilotDev5.ClearGrowth(p.transform.position, 20f);
            if (EnvMan.instance != null)
            {
                EnvMan.instance.m_debugTimeOfDay = true;
                // The variable is parsed with the invariant culture; a missing or unparseable
                // value gives 0.68. The result is clamped to 0.2–0.8, so "0.9" becomes 0.8 and
                // "abc" becomes 0.68.
                EnvMan.instance.m_debugTime = Mathf.Clamp(float.TryParse(
                    Environment.GetEnvironmentVariable("MP_KIT_TIME") ?? string.Empty,
                    NumberStyles.Float, CultureInfo.InvariantCulture, out var dt) ? dt : 0.68f, 0.2f, 0.8f);
            }

            yield return new WaitForSeconds(3f);

            var set = List("MP_KIT_WEAR", "MP_Vault_Helm13,MP_Vault_Chest13,MP_Vault_Legs13,MP_Vault_Cape13");
            var vanilla = List("MP_KIT_VANILLA", "HelmetTrollLeather,ArmorTrollLeatherChest,ArmorTrollLeatherLegs,CapeTrollHide");
            var helds = List("MP_KIT_HELD", "MP_Legend_Slot13");
            var worn = new List<ItemDrop.ItemData>();
            // The same worn list is passed to every Wear call below, which is how each swap
            // removes the previous set.
            yield return Wear(c, p, set, worn);

            c.Put("kit_armour", p.GetBodyArmor());
            // One "setName:setSize" entry per piece that was actually equipped.
            c.Put("kit_set", string.Join(",", worn.Select(x => x.m_shared.m_setName + ":" + x.m_shared.m_setSize)));
            var rendered = new List<string>();
            // Only active skinned and plain mesh renderers are listed. Each entry gives the name
            // and width of the main texture, or "-" when there is none, plus chest and legs
            // textures when the material has them.
            foreach (var r in p.GetComponentsInChildren<Renderer>(false))
            {
                if (!(r is SkinnedMeshRenderer || r is MeshRenderer))
                {
                    continue;
                }

                var mat = r.sharedMaterial;
                var tex = mat != null && mat.HasProperty("_MainTex") ? mat.GetTexture("_MainTex") : null;
                var chest = mat != null && mat.HasProperty("_ChestTex") ? mat.GetTexture("_ChestTex") : null;
                var legs = mat != null && mat.HasProperty("_LegsTex") ? mat.GetTexture("_LegsTex") : null;
                rendered.Add(r.name + "="
                    + (tex != null ? tex.name + " " + tex.width : "-")
                    + (chest != null ? " chest " + chest.name + " " + chest.width : string.Empty)
                    + (legs != null ? " legs " + legs.name + " " + legs.width : string.Empty));
            }

            // Duplicates are removed and at most 40 entries are kept.
            c.Put("kit_renderers", string.Join("; ", rendered.Distinct().Take(40)));
            yield return Turnaround(c, p, "new");

            yield return Wear(c, p, vanilla, worn);
            yield return Turnaround(c, p, "vanilla");

            // The reworked set is put back on so the held items are shot alongside it.
            yield return Wear(c, p, set, worn);
            // Each held item goes through its own give, shots and attack cycle; one that cannot be
            // given is skipped.
            foreach (var h in helds)
            {
                var held = PilotKit.Give(h);
                if (!c.Expect(held != null, "could not give " + h))
                {
                    continue;
                }

                LegendWaking.Wake(p, held);
                LegendGrowth.Set(held, 1f);
                p.EquipItem(held, true);
                yield return new WaitForSeconds(1.5f);
                var fx = new List<string>();
                foreach (var r in p.GetComponentsInChildren<SkinnedMeshRenderer>(false))
                {
                    if (r.sharedMesh == null)
                    {
                        continue;
                    }

                    // Show which textures and how detailed, and where each
                    // mesh sits.
                    if (r.name.StartsWith("Left") || r.name.StartsWith("Right")
                        || r.sharedMesh.name.Contains("Gauntlet") || r.sharedMesh.name.Contains("Claw"))
                    {
                        var mat = ((Renderer)r).sharedMaterial;
                        var tex = mat != null && mat.HasProperty("_MainTex") ? mat.GetTexture("_MainTex") : null;
                        fx.Add(r.name + " " + r.sharedMesh.name + " " + (r.sharedMesh.triangles.Length / 3)
                            + " tris " + (tex != null ? tex.name + " " + tex.width : "-"));
                    }
                }

                c.Put("held_" + h, string.Join("; ", fx.ToArray()));

                // Which LODGroups and which renderers are active right now.
                c.Put("held_lodgroups_" + h, string.Join("; ",
                    p.GetComponentsInChildren<LODGroup>(false).Select(g => g.name + ":" + g.lodCount).ToArray()));
                // isVisible is true only for renderers some camera is drawing at that moment, so
                // this shows which LOD or hand meshes are actually on screen.
                c.Put("held_visible_" + h, string.Join("; ",
                    p.GetComponentsInChildren<Renderer>(false).Where(r => r.isVisible
                        && (r.name.Contains("_LOD") || r.name.StartsWith("Left") || r.name.StartsWith("Right")
                            || r.name.Contains("Xiuhcoatl"))).Select(r => r.name).ToArray()));

                yield return PilotSoak.Vista("kit_held_" + h + "_front", Vector3.zero, 35f, 1.9f, 0.1f, c, p.transform, 1.15f);

                // Found by exact name. If it is missing, both hand shots are skipped. These shots
                // are placed at the hand's world position with no follow transform, at the
                // player's yaw plus 40 and plus 110 degrees.
                var hand = p.GetComponentsInChildren<Transform>(false).FirstOrDefault(x => x.name == "RightHand");
                if (hand != null)
                {
                    yield return PilotSoak.Vista("kit_held_" + h + "_hand", hand.position, p.transform.eulerAngles.y + 40f, 1.4f, 0.12f, c, null, 1.25f);
                    yield return PilotSoak.Vista("kit_held_" + h + "_hand_back", hand.position, p.transform.eulerAngles.y + 110f, 1.4f, 0.12f, c, null, 1.25f);
                }

                yield return PilotSoak.Vista("kit_held_" + h + "_close", Vector3.zero, 60f, 1.4f, 0.05f, c, p.transform, 1.1f);

                // Shots of the weapon in use against a sturdy dummy.
                var dummy = PilotDev5.Foe("Greydwarf_Elite", 4f);
                if (dummy != null)
                {
                    // The huge health keeps the enemy alive through both attacks.
                    dummy.SetMaxHealth(1000000f);
                    dummy.SetHealth(1000000f);
                }

                yield return new WaitForSeconds(0.8f);
                // Two attacks, each re-aimed at the enemy's centre. Each shot comes 0.32 seconds
                // after its attack starts, and the shots are named kit_cast_<item>_0 and _1.
                for (int i = 0; i < 2 && dummy != null; i++)
                {
                    p.SetLookDir((dummy.GetCenterPoint() - p.GetCenterPoint()).normalized);
                    p.StartAttack(dummy, false);
                    yield return new WaitForSeconds(0.32f);
                    yield return PilotSoak.Vista("kit_cast_" + h + "_" + i, Vector3.zero, 60f, 4.2f, 1.2f, c, p.transform, 1.1f);
                    yield return new WaitForSeconds(0.9f);
                }

                if (dummy != null)
                {
                    // Removed so the next held item spawns its own enemy.
                    PilotDev5.Kill(dummy, p);
                }

                yield return new WaitForSeconds(1f);
            }

            // Reached only when Shots runs to its end; it releases the time-of-day override set at
            // the start.
            if (EnvMan.instance != null)
            {
                EnvMan.instance.m_debugTimeOfDay = false;
            }
        }
    }
}
