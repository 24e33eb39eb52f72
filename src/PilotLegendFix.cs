/*
 * Registers a test suite that runs a waking-burst check, four worn-set checks and a damage table,
 * in that order. Each check empties the player's hands and bag, gives the items, wakes them,
 * records values with Put and pass conditions with Expect. Captures and the damage table go into
 * one shots folder, created on first use and then reused. The set of other emitters' names is
 * shared by every Count call and is written into the burst results. The showcase flag is on for
 * the whole suite and is turned off at the end, after the player is stripped and the bag is
 * cleared.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace CysaRa.Content
{
    /// Tests for the waking burst and the worn legends at night. The burst's own
    /// large particles must not stay near the player once it is over; others are
    /// reported by name. Worn sets must keep their emission under the cap, and
    /// every legend's damage is written to a table.
    /// The captures are saved for the eye; the test does not read a pixel.
    internal static class PilotLegendFix
    {
        /// <summary>
        /// Suite key, passed as the first argument of every Run.
        /// </summary>
        const string S = "legendfix";
        /// <summary>
        /// Output folder, null until Dir first runs; after that the same path is returned for the
        /// rest of the process.
        /// </summary>
        static string _dir;
        /// Large particles near the player that are not the burst's own, naming the emitter.
        static readonly HashSet<string> Others = new HashSet<string>();

        /// <summary>
        /// Assigning by key replaces any earlier entry, so calling this twice leaves one suite.
        /// </summary>
        internal static void Register()
        {
            TestPilot.Suites[S] = Suite;
        }

        /// <summary>
        /// Resolves a "shots" folder beside OutDir, for example OutDir "/out/run" and Tag "a" give
        /// "/out/shots/legendfix-a"; GetFullPath removes the "..". CreateDirectory does nothing
        /// when the folder exists.
        /// </summary>
        static string Dir()
        {
            if (_dir == null)
            {
                _dir = Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..", "shots",
                    "legendfix-" + TestPilot.Instance.Tag));
                Directory.CreateDirectory(_dir);
            }
            return _dir;
        }

        static IEnumerator Suite(TestPilot t)
        {
            PilotShowcase.On = true;
            PilotDev5.Day();
            yield return t.Run(S, "waking burst", Burst, 120f);
            yield return t.Run(S, "worn admin regalia", c => Worn(c, "regalia", new[]
            {
                "MP_Legend_AdminRegaliaHelm", "MP_Legend_AdminRegaliaChest",
                "MP_Legend_AdminRegaliaLegs", "MP_Legend_AdminRegaliaCape" }), 120f);
            yield return t.Run(S, "worn ulfhednar", c => Worn(c, "ulfhednar", new[]
            {
                "MP_Legend_AllarixUlfhednarHelm", "MP_Legend_AllarixUlfhednarChest",
                "MP_Legend_AllarixUlfhednarLegs", "MP_Legend_AllarixUlfhednarCape" }), 120f);
            // Vault sets are built from their slot number rather than listed by name.
            yield return t.Run(S, "worn dalretor", c => Worn(c, "dalretor", Vault(3)), 120f);
            yield return t.Run(S, "worn meykonungr", c => Worn(c, "meykonungr", Vault(10)), 120f);
            yield return t.Run(S, "damage", Damage, 300f);
            ((Humanoid)PilotKit.Me)?.UnequipAllItems();
            PilotKit.ClearBag();
            PilotShowcase.On = false;
        }

        /// <summary>
        /// Two-digit padding: slot 3 gives "MP_Vault_Helm03" and slot 10 gives "MP_Vault_Helm10".
        /// </summary>
        static string[] Vault(int slot)
        {
            string n = slot.ToString("00", CultureInfo.InvariantCulture);
            return new[] { "MP_Vault_Helm" + n, "MP_Vault_Chest" + n, "MP_Vault_Legs" + n, "MP_Vault_Cape" + n };
        }

        /// Hides the grass and clutter for the captures, or shows it again.
        static void Grassless(List<Renderer> hidden, bool hide)
        {
            // Without a clutter system nothing is hidden or restored, and the list is left as it
            // is.
            if (ClutterSystem.instance == null) return;
            if (hide)
            {
                // Only renderers that were on are turned off and remembered, so a restore never
                // switches on one that was already off.
                foreach (Renderer r in ClutterSystem.instance.GetComponentsInChildren<Renderer>())
                    if (r.enabled) { r.enabled = false; hidden.Add(r); }
            }
            else
            {
                // A remembered renderer may have been destroyed since; the list is cleared so it
                // can be reused.
                foreach (Renderer r in hidden) if (r != null) r.enabled = true;
                hidden.Clear();
            }
            // Instance renderers are not tracked; they are simply set to the opposite of hide.
            foreach (InstanceRenderer ir in ClutterSystem.instance.GetComponentsInChildren<InstanceRenderer>())
                ir.enabled = !hide;
        }

        /// Counts the particle systems near the player. Large live particles of the
        /// burst are counted; large ones of anything else are noted by name and size.
        static void Count(Player p, out int systems, out int alive, out int big)
        {
            systems = 0; alive = 0; big = 0;
            foreach (ParticleSystem ps in UnityEngine.Object.FindObjectsOfType<ParticleSystem>())
            {
                // Systems under the player are left out entirely, so they add nothing to any
                // count.
                if (ps == null || ps.transform.IsChildOf(p.transform)) continue;
                // Only systems within 8 units of the player count.
                if (Vector3.Distance(ps.transform.position, p.transform.position) > 8f) continue;
                systems++;
                alive += ps.particleCount;
                ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
                // Empty or small systems still add to systems and alive; only a live system whose
                // max particle size is above 0.0801 is judged as large.
                if (r == null || ps.particleCount <= 0 || r.maxParticleSize <= 0.0801f) continue;
                bool mine = false;
                // A system is the burst's own if it sits under any LastBurst object; null entries
                // count for nothing.
                foreach (GameObject g in LegendWaking.LastBurst)
                    mine |= g != null && ps.transform.IsChildOf(g.transform);
                if (mine) big++;
                else Others.Add(ps.name + " " + r.maxParticleSize.ToString("0.##", CultureInfo.InvariantCulture));
            }
        }

        static IEnumerator Burst(TestPilot.Check c)
        {
            yield return PilotDev5.OnLand(c);
            Player p = PilotKit.Me;
            p.SetGodMode(true);
            p.UnequipAllItems();
            PilotKit.ClearBag();
            PilotDev5.ClearAround(p.transform.position, 20f, p);
            PilotDev5.ClearGrowth(p.transform.position, 15f);
            ItemDrop.ItemData fang = PilotKit.Give("MP_Legend_NorsarasFang", 1, 1);
            if (!c.Expect(fang != null, "no fang")) yield break;
            // The woke entry is removed before equipping, so the fang does not carry it into the
            // Wake call below.
            fang.m_customData.Remove("MP_legend_woke");
            p.EquipItem(fang);
            PilotKit.Aim(Vector3.forward);
            System.Collections.Generic.List<Renderer> grass = new System.Collections.Generic.List<Renderer>();
            Grassless(grass, true);
            yield return new WaitForSeconds(1f);
            c.Put("woke", LegendWaking.Wake(p, fang));
            float start = Time.time;
            // Sample times in seconds after the wake. The tag is tenths of a second, so 0.1, 0.5,
            // 1.2 and 2.2 give t1, t5, t12 and t22. If a capture runs past the next mark, the wait
            // loop falls through at once.
            float[] at = new[] { 0.1f, 0.5f, 1.2f, 2.2f };
            for (int i = 0; i < at.Length; i++)
            {
                while (Time.time - start < at[i]) yield return null;
                Count(p, out int systems, out int alive, out int big);
                string tag = "t" + Mathf.RoundToInt(at[i] * 10f).ToString(CultureInfo.InvariantCulture);
                c.Put(tag + "_systems", systems);
                c.Put(tag + "_particles", alive);
                c.Put(tag + "_big", big);
                yield return PilotSoak.Vista("burst_" + tag, Vector3.zero, 0f, 3f, 0.3f, c,
                    p.transform, 1.1f, Path.Combine(Dir(), "burst_" + tag + ".png"));
            }
            // Counted again after the last capture; only the big count decides the check.
            Count(p, out int so, out int parts, out int mine2);
            c.Put("end_particles", parts);
            c.Put("burst_parts", LegendWaking.LastBurst.Count);
            // Names gathered by every Count call so far, including the four timed samples.
            c.Put("big_not_burst", string.Join(", ", new System.Collections.Generic.List<string>(Others).ToArray()));
            // Fails while any large, live burst particle is still within 8 units.
            c.Expect(mine2 == 0, "a burst particle can still fill the screen");
            Grassless(grass, false);
            p.UnequipAllItems();
            PilotKit.ClearBag();
        }

        /// The four pieces, woken and worn. What is reported is the hottest emission
        /// seen on the worn meshes, and where, so the pass names the material and mesh.
        static IEnumerator Worn(TestPilot.Check c, string key, string[] pieces)
        {
            yield return PilotDev5.OnLand(c);
            Player p = PilotKit.Me;
            p.SetGodMode(true);
            p.UnequipAllItems();
            PilotKit.ClearBag();
            PilotDev5.ClearAround(p.transform.position, 20f, p);
            yield return PilotKit.Frames(3);
            // Baseline for the capped counter, so that the difference reported later covers only
            // this check.
            int before = WornGlowCap.Capped;
            int on = 0;
            foreach (string prefab in pieces)
            {
                ItemDrop.ItemData it = PilotKit.Give(prefab, 1, 1);
                if (!c.Expect(it != null, "could not give " + prefab)) continue;
                // Only items with a legend record are woken and grown to 1. An exception is
                // recorded under the prefab's name, and equipping carries on.
                if (SupporterLegendaries.Of(it) != null)
                {
                    try
                    {
                        LegendWaking.Wake(p, it);
                        LegendGrowth.Set(it, 1f);
                    }
                    catch (Exception e) { c.Put("wake_" + prefab, e.Message); }
                }
                // Counts only the equips that succeed.
                if (p.EquipItem(it)) on++;
                // the piece has to become a renderer before it can be measured
                yield return PilotKit.Frames(2);
            }
            c.Put("equipped", on);
            PilotDev5.Day();
            PilotKit.Aim(Vector3.forward);
            yield return new WaitForSeconds(3f);
            c.Put("capped_materials", WornGlowCap.Capped - before);
            // the hottest emission on the worn meshes, and what it is on; skipped
            // renderers are left out
            float hottest = 0f;
            string where = "";
            // Only renderers under the visible equipment are measured. The brightest channel
            // stands for the colour: emission (0.2, 0.4, 0.1) gives 0.4.
            foreach (Renderer r in p.GetComponent<VisEquipment>().GetComponentsInChildren<Renderer>())
            {
                if (LegendLit.Skipped(r)) continue;
                foreach (Material m in r.sharedMaterials)
                {
                    if (m == null || !m.HasProperty(LegendLit.Emission)) continue;
                    Color col = m.GetColor(LegendLit.Emission);
                    float v = Mathf.Max(col.r, Mathf.Max(col.g, col.b));
                    if (v > hottest) { hottest = v; where = Chain(r.transform, p.transform) + "/" + m.name; }
                }
            }
            c.Put("hottest_emission", hottest.ToString("0.###", CultureInfo.InvariantCulture));
            c.Put("hottest_on", where);
            c.Put("late_capped", WornGlowCap.LastLate);
            c.Put("lamp_capped", WornGlowCap.LastLamp);
            float brightest = 0f;
            // A disabled light counts as zero.
            foreach (Light l in p.GetComponentsInChildren<Light>())
                brightest = Mathf.Max(brightest, l.enabled ? l.intensity : 0f);
            c.Put("brightest_lamp", brightest.ToString("0.##", CultureInfo.InvariantCulture));
            // Nearby systems that are not under the player are stopped and cleared before the
            // captures.
            foreach (ParticleSystem ps in UnityEngine.Object.FindObjectsOfType<ParticleSystem>())
                if (ps != null && !ps.transform.IsChildOf(p.transform) &&
                    Vector3.Distance(ps.transform.position, p.transform.position) < 40f)
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            System.Collections.Generic.List<Renderer> grass = new System.Collections.Generic.List<Renderer>();
            Grassless(grass, true);
            yield return new WaitForSeconds(0.5f);
            // Back, side and front views, at 180, 90 and 0 degrees.
            yield return PilotSoak.Vista("worn_" + key + "_back", Vector3.zero, 180f, 2.6f, 0.2f,
                c, p.transform, 1f, Path.Combine(Dir(), "worn_" + key + "_back.png"));
            yield return PilotSoak.Vista("worn_" + key + "_side", Vector3.zero, 90f, 2.6f, 0.2f,
                c, p.transform, 1f, Path.Combine(Dir(), "worn_" + key + "_side.png"));
            yield return PilotSoak.Vista("worn_" + key + "_front", Vector3.zero, 0f, 2.6f, 0.2f,
                c, p.transform, 1f, Path.Combine(Dir(), "worn_" + key + "_front.png"));
            Grassless(grass, false);
            // The check is made after the grass is restored. A fail here does not stop the
            // unequipping that follows.
            c.Expect(hottest <= 0.351f,
                "worn emission still above the cap: " + where);
            p.UnequipAllItems();
            PilotKit.ClearBag();
            // God mode is turned off only here; the burst check leaves it on.
            p.SetGodMode(false);
        }

        /// Where it is, for the note, because a capped value means nothing without
        /// the mesh it was on.
        static string Chain(Transform part, Transform top)
        {
            // Builds a path from the part up to, but not including, top: a mesh "M" under "Chest"
            // under "Visual" under the player gives "Visual>Chest>M". If top is not an ancestor,
            // the walk goes on to the root.
            string s = part.name;
            for (Transform p = part.parent; p != null && p != top; p = p.parent) s = p.name + ">" + s;
            return s;
        }

        /// Every legend the pilot hands out, dormant and fully grown, written to a
        /// tab-separated file that can be compared by eye.
        static IEnumerator Damage(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            p.UnequipAllItems();
            PilotKit.ClearBag();
            StringBuilder tsv = new StringBuilder();
            tsv.AppendLine("id\tprefab\tbalance\tbosses\tmight_world\tdef_total\tdorm_total\tfull_total\tfull_combat");
            // Written as the text "null" when there is no balance.
            string balance = LegendGrowth.Balance == null ? "null" : LegendGrowth.Balance.Value;
            int beaten = LegendGrowth.Beaten();
            HashSet<string> seen = new HashSet<string>();
            // Supporter and vault legends together. Entries that are null, have no tier, have no
            // prefab or are marked Gear are skipped, and each prefab is taken once.
            List<Legend> everything = new List<Legend>(SupporterLegendaries.All);
            everything.AddRange(VaultGear.Legends());
            foreach (Legend L in everything)
            {
                if (L == null || L.Tier == null || string.IsNullOrEmpty(L.Prefab) || L.Gear) continue;
                if (!seen.Add(L.Prefab)) continue;
                ItemDrop.ItemData i = PilotKit.Give(L.Prefab, 1, 1);
                if (i == null) continue;
                i.m_customData.Remove("MP_legend_woke");
                // The dormant total is read before the wake.
                float dorm = i.GetDamage().GetTotalDamage();
                // A failed wake is ignored, so that row shows the values the item has without it.
                try { LegendWaking.Wake(p, i); LegendGrowth.Set(i, 1f); }
                catch (Exception) { }
                // One frame passes before the grown damage is read.
                yield return null;
                HitData.DamageTypes d = i.GetDamage();
                // The sum of the eight listed types, written as full_combat.
                float elem = d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning
                           + d.m_poison + d.m_spirit;
                // Columns follow the header. might_world is read afresh on each row, and def_total
                // is the tier's Physical plus Element.
                tsv.Append(L.Id).Append('\t').Append(L.Prefab).Append('\t').Append(balance).Append('\t')
                   .Append(beaten).Append('\t').Append(LegendGrowth.Might().ToString("0.##", CultureInfo.InvariantCulture)).Append('\t')
                   .Append((L.Tier.Physical + L.Tier.Element).ToString("0.#", CultureInfo.InvariantCulture)).Append('\t')
                   .Append(dorm.ToString("0.#", CultureInfo.InvariantCulture)).Append('\t')
                   .Append(d.GetTotalDamage().ToString("0.#", CultureInfo.InvariantCulture)).Append('\t')
                   .Append(elem.ToString("0.#", CultureInfo.InvariantCulture)).AppendLine();
                // The bag is emptied after each legend, so only one is held at a time.
                PilotKit.ClearBag();
            }
            // Each run overwrites damage.tsv in the shots folder.
            File.WriteAllText(Path.Combine(Dir(), "damage.tsv"), tsv.ToString());
            c.Put("balance", balance);
            c.Put("bosses", beaten);
            c.Put("weapons", seen.Count);
        }
    }
}
