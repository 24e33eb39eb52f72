/*
 * Registers a test suite under the key "weaponheld" that equips each weapon named in an
 * environment list on the local player and photographs it in the hand. For each weapon, Shots sets
 * the clock to a daytime hour, turns the player toward the sun, records what the model carries
 * through Measure, and takes shots from several angles. It then repeats two of those shots at the
 * golden hour. Lists and hours come from environment variables with built-in defaults. An optional
 * Feet pass records boots first. Shots waits for landing before touching the player and switches
 * debug time, grass and god mode back off at its end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace CysaRa.Content
{
    // A reworked weapon is shot next to the vanilla weapon it is built from,
    // as it sits in the hand at mid-range.
    internal static class PilotWeaponHeld
    {
        /// <summary>
        /// Key for the suite table and the label passed to Run.
        /// </summary>
        private const string S = "weaponheld";

        internal static void Register()
        {
            TestPilot.Suites[S] = Suite;
        }

        /// <summary>
        /// Falls back when the variable is unset or empty, then trims each entry: "A, B,,C" gives
        /// A, B, C. Trimming comes after the split, so an entry of only spaces stays as an empty
        /// string.
        /// </summary>
        private static string[] List(string name, string fallback)
        {
            var v = Environment.GetEnvironmentVariable(name);
            if (string.IsNullOrEmpty(v)) v = fallback;
            return v.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray();
        }

        private static IEnumerator Suite(TestPilot t)
        {
            // The timeout of 600 bounds the whole run, across every weapon in the list.
            yield return t.Run(S, "each reworked weapon and the vanilla weapon it is built from, held in daylight and at golden hour", c => Shots(c), timeout: 600);
        }

        /// <summary>
        /// Pins the debug clock at the given value. Without an environment manager it does nothing,
        /// so the hour stays as it was.
        /// </summary>
        private static void Time(float at)
        {
            if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = at; }
        }

        // What is actually on the model: renderer, texture, glow, the lamps
        // near the hand, visible particles and detail levels.
        private static void Measure(TestPilot.Check c, Player p, string name)
        {
            var rs = new List<string>();
            foreach (var r in p.GetComponentsInChildren<Renderer>(false))
            {
                // Particle renderers are listed separately below, and skinned renderers carry no
                // MeshFilter mesh.
                if (r is ParticleSystemRenderer || r is SkinnedMeshRenderer) continue;
                var mf = r.GetComponent<MeshFilter>();
                // The triangle count needs mesh data readable on the CPU, so non-readable meshes
                // are left out.
                if (mf == null || mf.sharedMesh == null || !mf.sharedMesh.isReadable) continue;
                var m = r.sharedMaterial;
                var tex = m != null && m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null;
                float glow = 0f;
                // Glow counts only when the emission keyword is on, and it takes the brightest
                // channel: an emission of (0.2, 1.5, 0.4) gives 1.5.
                if (m != null && m.HasProperty("_EmissionColor") && m.IsKeywordEnabled("_EMISSION"))
                {
                    var e = m.GetColor("_EmissionColor"); glow = Mathf.Max(e.r, Mathf.Max(e.g, e.b));
                }
                // An entry reads like "Head 1200 tris TexName 1024 glow 1.5 shown", with "-" when
                // there is no main texture.
                rs.Add(r.name + " " + (mf.sharedMesh.triangles.Length / 3) + " tris " + (tex != null ? tex.name + " " + tex.width : "-") + " glow " + glow.ToString("0.##", CultureInfo.InvariantCulture) + (r.isVisible ? " shown" : ""));
            }
            // Repeated identical entries collapse, and at most 30 are kept.
            c.Put("held_" + name, string.Join("; ", rs.Distinct().Take(30).ToArray()));

            // Without a RightHand bone, distances are measured from the player's root instead.
            var hand = p.GetComponentsInChildren<Transform>(false).FirstOrDefault(x => x.name == "RightHand");
            var at = hand != null ? hand.position : p.transform.position;
            // The sun is excluded; only point, spot and other lights within 2.5 units of the hand
            // are listed.
            var lamps = UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None)
                .Where(l => l != null && l.enabled && l.type != LightType.Directional && Vector3.Distance(l.transform.position, at) < 2.5f)
                .Select(l => l.name + " " + l.intensity.ToString("0.##", CultureInfo.InvariantCulture) + " r" + l.range.ToString("0.#", CultureInfo.InvariantCulture));
            c.Put("lamps_" + name, string.Join("; ", lamps.ToArray()));
            // Only particle renderers visible to some camera count, up to 20 distinct names.
            c.Put("particles_" + name, string.Join("; ", p.GetComponentsInChildren<ParticleSystemRenderer>(false).Where(r => r.isVisible).Select(r => r.name).Distinct().Take(20).ToArray()));
            c.Put("lods_" + name, string.Join("; ", p.GetComponentsInChildren<LODGroup>(false).Select(g => g.name + ":" + g.lodCount).ToArray()));
        }

        private static IEnumerator Shots(TestPilot.Check c)
        {
            yield return PilotDev5.OnLand(c);
            var p = PilotKit.Me;
            // God mode, an empty bag and a cleared area keep damage, leftover items and nearby
            // objects or growth out of the shots.
            p.SetGodMode(true);
            PilotKit.ClearBag();
            PilotDev5.ClearAround(p.transform.position, 30f, p);
            PilotDev5.ClearGrowth(p.transform.position, 20f);

            // A look worth judging: a full armour set and a cape.
            var wear = List("MP_HELD_WEAR", "HelmetFlametal,ArmorFlametalChest,ArmorFlametalLegs,CapeAsh");
            foreach (var n in wear)
            {
                var it = PilotKit.Give(n, 1, 1);
                // Pieces that cannot be given are skipped without failing the check.
                if (it != null) p.EquipItem(it, true);
            }
            PilotSkjaldmeyKit.Grassless(true);

            // Only when asked: the character in the vanilla pieces, then in the
            // pieces worn above.
            if ((Environment.GetEnvironmentVariable("MP_HELD_FEET") ?? "").Length > 0)
            {
                // Any non-empty value of MP_HELD_FEET turns this on. Both default lists are the
                // same, so unless MP_HELD_FEET_VANILLA or MP_HELD_WEAR is set, the two passes
                // shoot identical pieces.
                yield return Feet(c, p, "vanilla", List("MP_HELD_FEET_VANILLA", "HelmetFlametal,ArmorFlametalChest,ArmorFlametalLegs,CapeAsh"));
                yield return Feet(c, p, "new", wear);
            }

            var subject = List("MP_HELD_LIST", "MP_Legend_Stormgrinder,MaceEldnerLightning");
            // The daytime hour and the golden hour, warmer light with the sun
            // going down.
            float day = float.TryParse(Environment.GetEnvironmentVariable("MP_HELD_DAY") ?? "", NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0.42f;
            // A missing or unparsable value falls back to 0.42 and 0.68. Invariant culture means
            // "0.5" parses the same in every locale.
            float gold = float.TryParse(Environment.GetEnvironmentVariable("MP_HELD_GOLD") ?? "", NumberStyles.Float, CultureInfo.InvariantCulture, out var g) ? g : 0.68f;
            var sun = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
            foreach (var name in subject)
            {
                var it = PilotKit.Give(name, 1, 1);
                // A weapon that cannot be given fails one expectation, and the loop goes on to the
                // next name.
                if (!c.Expect(it != null, "could not give " + name)) continue;
                // A legend is woken and fully grown first, so it is shot the
                // way the player carries it.
                if (SupporterLegendaries.Of(it) != null) { LegendWaking.Wake(p, it); LegendGrowth.Set(it, 1f); }
                p.EquipItem(it, true);

                // The hour is set before the 3.5-second wait, so the light has also settled when
                // measuring starts.
                Time(day);
                // Let the item's effects settle before anything is read.
                yield return new WaitForSeconds(3.5f);
                // Turn toward the sun, a little off to one side, before measuring.
                if (sun != null)
                {
                    // The negated forward vector of the sun points toward it. Flattening it keeps
                    // the turn horizontal, and a sun almost straight overhead leaves too short a
                    // vector, so no turn is made.
                    var toward = -sun.transform.forward; toward.y = 0f;
                    if (toward.sqrMagnitude > 1e-4f)
                    {
                        // Rotating by -35 degrees about the vertical axis faces the player at an
                        // angle to the sun. Both the look direction and the body rotation are set
                        // so they agree.
                        var dir = Quaternion.Euler(0f, -35f, 0f) * toward.normalized;
                        p.SetLookDir(dir);
                        p.transform.rotation = Quaternion.LookRotation(dir);
                    }
                }
                yield return new WaitForSeconds(0.8f);
                // Measuring happens after the turn and before any shot, so the records match the
                // daytime pose.
                Measure(c, p, name);
                yield return PilotSoak.Vista("held_" + name + "_day_front34", Vector3.zero, 35f, 1.9f, 0.1f, c, p.transform, 1.1f, null);
                yield return PilotSoak.Vista("held_" + name + "_day_side", Vector3.zero, 90f, 1.9f, 0.1f, c, p.transform, 1.1f, null);
                // The right hand on its own, up close.
                var rh = p.GetComponentsInChildren<Transform>(false).FirstOrDefault(x => x.name == "RightHand");
                // The hand shot is aimed at the bone's world position at the player's yaw plus 50,
                // with no transform to follow.
                if (rh != null) yield return PilotSoak.Vista("held_" + name + "_day_hand", rh.position, p.transform.eulerAngles.y + 50f, 1.2f, 0.1f, c, null, 1.25f, null);
                // And the off-hand, when it holds something.
                var lh = p.GetComponentsInChildren<Transform>(false).FirstOrDefault(x => x.name == "LeftHand");
                // Skipped unless both the bone exists and the player holds a left item.
                if (lh != null && p.LeftItem != null) yield return PilotSoak.Vista("held_" + name + "_day_lefthand", lh.position, p.transform.eulerAngles.y - 50f, 1.2f, 0.1f, c, null, 1.25f, null);
                // Only the clock changes here, so the pose from the daytime shots is kept.
                Time(gold);
                yield return new WaitForSeconds(1.5f);
                yield return PilotSoak.Vista("held_" + name + "_gold_front34", Vector3.zero, 35f, 1.9f, 0.1f, c, p.transform, 1.1f, null);
                yield return PilotSoak.Vista("held_" + name + "_gold_side", Vector3.zero, -90f, 1.9f, 0.1f, c, p.transform, 1.1f, null);
                // Unequipping leaves the next weapon an empty hand, while the armour stays on.
                p.UnequipItem(it, true);
                yield return new WaitForSeconds(0.5f);
            }

            // Reached only after every weapon has been handled.
            if (EnvMan.instance != null) EnvMan.instance.m_debugTimeOfDay = false;
            PilotSkjaldmeyKit.Grassless(false);
            PilotKit.ClearBag();
            p.SetGodMode(false);
        }

        // The character in the given pieces, facing the sun and shot from
        // several sides; the visible boot renderers are recorded.
        private static IEnumerator Feet(TestPilot.Check c, Player p, string tag, string[] pieces)
        {
            foreach (var n in pieces)
            {
                var it = PilotKit.Give(n, 1, 1);
                // Growth is set on every piece, not only legendary ones.
                if (it != null) { LegendGrowth.Set(it, 1f); p.EquipItem(it, true); }
            }
            // A fixed hour, independent of MP_HELD_DAY.
            Time(0.45f);
            yield return new WaitForSeconds(3f);
            var sun = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
            if (sun != null)
            {
                var toward = -sun.transform.forward; toward.y = 0f;
                // Faces the sun straight on, without the offset the weapon shots use.
                if (toward.sqrMagnitude > 1e-4f) { p.SetLookDir(toward.normalized); p.transform.rotation = Quaternion.LookRotation(toward.normalized); }
            }
            yield return new WaitForSeconds(0.8f);
            // The visible boot renderers.
            var names = new List<string>();
            foreach (var r in p.GetComponentsInChildren<Renderer>(false))
                if (r.name.Contains("Boot") && r.isVisible) names.Add(r.name);
            c.Put("feet_" + tag, string.Join("; ", names.ToArray()));
            yield return PilotSoak.Vista("feet_" + tag + "_front34", Vector3.zero, 35f, 1.3f, 0.1f, c, p.transform, 0.3f, null);
            yield return PilotSoak.Vista("feet_" + tag + "_side", Vector3.zero, 90f, 1.3f, 0.1f, c, p.transform, 0.3f, null);
            yield return PilotSoak.Vista("feet_" + tag + "_back", Vector3.zero, 160f, 1.3f, 0.1f, c, p.transform, 0.3f, null);
            yield return PilotSoak.Vista("feet_" + tag + "_body", Vector3.zero, 25f, 2.6f, 0.2f, c, p.transform, 0.9f, null);
        }
    }
}
