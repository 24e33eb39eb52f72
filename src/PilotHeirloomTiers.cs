/*
 * Takes each weapon legendary through six growth shares and records, at every step, the tier the
 * item reports and the tier its look shows, with captures held, close up and, at higher tiers, mid
 * swing. Suite saves three options, turns heirloom looks and dormant start on, optionally turns
 * spears forward, runs One for each prefab, then puts the saved values back. At the end of each
 * weapon, One calls Looks to log what the held model's renderers and materials really carry. Tone,
 * Tex and Num turn one material property into short text, or "-" when it is absent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CysaRa.Content
{
    // Every tier of every weapon, checked the way a player reads it:
    // five tiers above Common, then Mythic.
    //
    // Shape changes a mesh, so it is given only when a player turns it on.
    // With it on, every tier moves every weapon with the tier.
    internal static class PilotHeirloomTiers
    {
        const string S = "heirloomtiers";
        /// <summary>
        /// The growth share set for each tier step. Step 0 is never set, so the weapon is read as
        /// given, and the six steps give six readings. The last one must read tier 5.
        /// </summary>
        static readonly float[] Shares = { 0f, 0.12f, 0.3f, 0.55f, 0.8f, 1f };
        /// <summary>
        /// One block is reused for every renderer that Looks reads, and GetPropertyBlock refills it
        /// each time.
        /// </summary>
        static readonly MaterialPropertyBlock Block = new MaterialPropertyBlock();

        internal static void Register()
        {
            TestPilot.Suites[S] = Suite;
        }

        // Every weapon legendary, or only those named in MP_HEIRLOOM_ONLY.
        static List<string> Weapons()
        {
            string only = Environment.GetEnvironmentVariable("MP_HEIRLOOM_ONLY");
            // Null means no filter. Otherwise only the listed ids are kept, split on commas with
            // no trimming, so "a, b" keeps the space in " b".
            HashSet<string> pick = string.IsNullOrEmpty(only) ? null
                : new HashSet<string>(only.Split(','));
            // Only legendaries that are neither worn nor gear, have a prefab and whose id does not
            // end in _test are kept. Distinct runs a prefab shared by two legendaries once.
            return SupporterLegendaries.All.Where(l =>l != null && !l.Worn && !l.Gear
                    && !string.IsNullOrEmpty(l.Prefab)
                    && !l.Id.EndsWith("_test")
                    && (pick == null || pick.Contains(l.Id))).Select(l =>l.Prefab).Distinct().ToList();
        }

        static IEnumerator Suite(TestPilot t)
        {
            PilotDev5.Day();
            // The old values are read before anything is set, so the end of Suite can put them
            // back.
            object looks0 = PilotKit.CfgGet("6 - World", "Heirloom looks");
            object dormant0 = PilotKit.CfgGet("6 - World", "Legendaries start dormant");
            PilotKit.Cfg("6 - World", "Heirloom looks", true);

            // The way a player sets these, so the proof is not a shortcut.
            PilotKit.Cfg("6 - World", "Legendaries start dormant", true);

            // Spears can be set to thrust forward for the captures. The test
            // waits for the option to take hold before it goes on.
            bool force = Environment.GetEnvironmentVariable("MP_HEIRLOOM_FORWARD") == "1";
            object spears0 = PilotKit.CfgGet("4 - Combat", "Spears thrust forward");
            if (force) {
                PilotKit.Cfg("4 - Combat", "Spears thrust forward", true);
                float sw = 0f;
                // This polls at most 20 times, 0.25 s apart, for 5 s in all, then goes on even if
                // the option never took hold.
                while (sw < 5f && !SpearsForward.On) {
                    yield return new WaitForSeconds(0.25f);
                    sw += 0.25f;
                }
                // Half a second more lets the change settle before the first capture.
                yield return new WaitForSeconds(0.5f);
            }

            List<string> all = Weapons();
            yield return t.Run(S, "weapons found", c => c.Put("count", all.Count));
            // This fails when the option is missing or is not a bool, not only when it is on.
            yield return t.Run(S, "off by default", c =>
                c.Expect(looks0 is bool b && !b, "Heirloom looks should start off"));
            foreach (string prefab in all)
            {
                string name = prefab;
                yield return t.Run(S, name + " tiers", c => One(c, name), 120f);
            }

            PilotKit.ClearBag();
            // A missing saved value falls back to spears off, looks off and dormant on.
            if (force) PilotKit.Cfg("4 - Combat", "Spears thrust forward", spears0 ?? (object)false);
            PilotKit.Cfg("6 - World", "Heirloom looks", looks0 ?? (object)false);
            PilotKit.Cfg("6 - World", "Legendaries start dormant", dormant0 ?? (object)true);
        }

        static IEnumerator One(TestPilot.Check c, string prefab)
        {
            // God mode and a cleared 30 m ring keep the steps and captures free of damage and
            // clutter.
            yield return PilotDev5.OnLand(c);
            Player p = PilotKit.Me;
            p.SetGodMode(true);
            PilotKit.ClearBag();
            PilotDev5.ClearAround(p.transform.position, 30f, p);
            ItemDrop.ItemData it = PilotKit.Give(prefab, 1, 1);
            // Expect returns whether it held, so a weapon that cannot be given ends this run at
            // once.
            if (!c.Expect(it != null, "could not give " + prefab)) yield break;
            Legend legend = SupporterLegendaries.Of(it);
            if (!c.Expect(legend != null, prefab + " is not a legend")) yield break;
            string id = legend.Id;
            c.Put("legend", id);
            p.EquipItem(it, true);
            PilotKit.Aim(Vector3.forward);

            List<string> seen = new List<string>();
            // At the start of every step the item's tier and the larger of the two TierShown
            // readings are stored as "drawn:shown", for example "3:3".
            for (int tier = 0; tier < Shares.Length; tier++)
            {
                if (tier > 0) LegendGrowth.Set(it, Shares[tier]);
                // The look gets 0.8 s to follow the new share before it is read.
                yield return new WaitForSeconds(0.8f);
                int drawn = LegendHeirloom.Tier(it);
                int shown = Mathf.Max(LegendHeirloomLook.TierShown(true),
                                      LegendHeirloomLook.TierShown(false));
                seen.Add(drawn + ":" + shown);

                yield return PilotSoak.Vista("heir_" + id + "_t" + tier + "_held",
                    Vector3.zero, 25f, 2.4f, 0.2f, c, p.transform, 1.2f);
                yield return PilotWeaponShot.Close("heir_" + id + "_t" + tier + "_close", p, c);
                // A swing is captured only from tier 3 up, and only when an attack really starts.
                // The capture comes 0.28 s in, and the 1.2 s wait after it lets the swing end
                // before the next step.
                if (tier >= 3 && !p.InAttack() && p.StartAttack(null, false))
                {
                    yield return new WaitForSeconds(0.28f);
                    yield return PilotSoak.Vista("heir_" + id + "_t" + tier + "_swing",
                        Vector3.zero, 35f, 3f, 0.4f, c, p.transform, 1.2f);
                    yield return new WaitForSeconds(1.2f);
                }
            }

            // What reached the screen, not just what the tier said.
            Looks(p, legend);

            c.Put("tiers", string.Join(",", seen.ToArray()));
            // Only the drawn tier of the last step is checked here. The shown tiers are just
            // logged.
            c.Expect(seen.Count == 6 && seen[5].StartsWith("5:"), id + " did not reach Mythic: " + string.Join(",", seen.ToArray()));
            // The weapon, bag and god mode are undone, so the next weapon starts the same way.
            p.UnequipItem(it, true);
            PilotKit.ClearBag();
            p.SetGodMode(false);
        }

        // What a weapon looks like in the player's hand. Shaders also change
        // keywords and properties, so this reads full state rather than names.
        internal static void Looks(Player p, Legend legend)
        {
            if (p == null || legend == null || string.IsNullOrEmpty(legend.Model)) return;
            // Inactive children are included, so a hidden model is still logged with on=False.
            Transform[] all = p.GetComponentsInChildren<Transform>(true);
            foreach (Transform t in all) {
                // Any transform whose name matches is logged, so a model found twice gives two
                // sets of lines.
                if (t.name != legend.Model) continue;
                foreach (Renderer r in t.GetComponentsInChildren<Renderer>(true)) {
                    if (r is ParticleSystemRenderer) continue;
                    MeshFilter mf = r.GetComponent<MeshFilter>();
                    string ms = mf != null && mf.sharedMesh != null
                        ? mf.sharedMesh.name + " v" + mf.sharedMesh.vertexCount : "-";
                    foreach (Material m in r.sharedMaterials) {
                        if (m == null) continue;
                        r.GetPropertyBlock(Block);
                        // "-" means the renderer has no per-renderer overrides. Otherwise the
                        // emission colour comes from the block, not the material.
                        string blk = Block.isEmpty ? "-" : Block.GetColor(LegendLit.Emission).ToString("F2");
                        // One [MPLOOK] line goes out for each material of each renderer, so
                        // several materials on one renderer give several lines.
                        Plugin.Log.LogInfo("[MPLOOK] " + legend.Id + " " + r.name
                            + " on=" + r.enabled + "/" + r.gameObject.activeInHierarchy
                            + " mesh=" + ms
                            + " mat=" + m.name
                            + " shader=" + (m.shader != null ? m.shader.name : "-")
                            + " kw=" + string.Join(" ", m.shaderKeywords)
                            + " col=" + Tone(m, "_Color")
                            + " emit=" + Tone(m, "_EmissionColor")
                            + " block=" + blk
                            + " share=" + LegendEmit.Share(m).ToString("F3")
                            + " main=" + Tex(m, "_MainTex")
                            + " emap=" + Tex(m, "_EmissionMap")
                            + " metal=" + Tex(m, "_MetallicGlossMap")
                            + " bump=" + Tex(m, "_BumpMap")
                            + " gloss=" + Num(m, "_Glossiness")
                            + " scale=" + Num(m, "_GlossMapScale")
                            + " metallic=" + Num(m, "_Metallic"));
                    }
                }
            }
        }

        static string Tone(Material m, string key)
        {
            // Checking first keeps GetColor from being asked for a property the shader lacks.
            if (!m.HasProperty(key)) return "-";
            return m.GetColor(key).ToString("F2");
        }

        static string Tex(Material m, string key)
        {
            Texture t = m.HasProperty(key) ? m.GetTexture(key) : null;
            // The name and width tell two textures apart without dumping pixels.
            return t != null ? t.name + "@" + t.width : "-";
        }

        static string Num(Material m, string key)
        {
            if (!m.HasProperty(key)) return "-";
            return m.GetFloat(key).ToString("F2");
        }
    }
}
