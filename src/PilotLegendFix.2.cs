/*
 * Registers a test suite that checks legendary gear: a weapon's waking particle burst, the
 * emission glow on worn armour sets, and the damage of every legendary weapon. Suite runs six
 * checks in order through TestPilot.Run and turns PilotShowcase on only for their duration. Burst
 * counts nearby particle systems at set times after a wake. Worn equips a four-piece set, measures
 * the brightest emission on the equipment renderers against a 0.35 cap, and saves three
 * screenshots. Damage writes one tab-separated row per weapon. Screenshots and the table share one
 * folder built lazily by Dir, and large non-burst particle names pile up in Others across the
 * whole suite.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CysaRa.Content;

/// <summary>
/// Checks the waking burst, the glow on what the wearer WEARS, and the damage of every legendary weapon.
/// </summary>
internal static class PilotLegendFix
{
    /// <summary>
    /// Serves both as the key in TestPilot.Suites and as the suite name given to every Run call.
    /// </summary>
    private const string S = "legendfix";
    /// <summary>
    /// Null until the first Dir call; after that the same path is reused even if the tag changes.
    /// </summary>
    private static string _dir;

    internal static void Register()
    {
        // Indexer assignment, so registering twice replaces the earlier entry instead of throwing.
        TestPilot.Suites[S] = Suite;
    }

    private static string Dir()
    {
        if (_dir == null)
        {
            // Resolves to a sibling of the output folder, e.g. OutDir "C:/run/out" and Tag "a"
            // give "C:/run/shots/legendfix-a".
            _dir = Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..", "shots", "legendfix-" + TestPilot.Instance.Tag));
            Directory.CreateDirectory(_dir);
        }

        return _dir;
    }

    private static IEnumerator Suite(TestPilot t)
    {
        PilotShowcase.On = true;
        PilotDev5.Day();
        yield return t.Run(S, "waking burst", Burst, 120f);

        yield return t.Run(S, "worn admin regalia", c => Worn(c, "regalia", new[]
        {
            "MP_Legend_AdminRegaliaHelm", "MP_Legend_AdminRegaliaChest",
            "MP_Legend_AdminRegaliaLegs", "MP_Legend_AdminRegaliaCape",
        }), 120f);
        yield return t.Run(S, "worn ulfhednar", c => Worn(c, "ulfhednar", new[]
        {
            "MP_Legend_AllarixUlfhednarHelm", "MP_Legend_AllarixUlfhednarChest",
            "MP_Legend_AllarixUlfhednarLegs", "MP_Legend_AllarixUlfhednarCape",
        }), 120f);

        // The two vault sets are named by slot number rather than listed by hand.
        yield return t.Run(S, "worn dalretor", c => Worn(c, "dalretor", Vault(3)), 120f);
        yield return t.Run(S, "worn meykonungr", c => Worn(c, "meykonungr", Vault(10)), 120f);

        yield return t.Run(S, "damage", Damage, 300f);

        ((Humanoid)PilotKit.Me)?.UnequipAllItems();
        PilotKit.ClearBag();
        PilotShowcase.On = false;
    }

    private static string[] Vault(int slot)
    {
        // The "00" format pads to two digits, so Vault(3) yields MP_Vault_Helm03 and so on, while
        // Vault(10) yields MP_Vault_Helm10.
        var s = slot.ToString("00", CultureInfo.InvariantCulture);
        return new[]
        {
            "MP_Vault_Helm" + s, "MP_Vault_Chest" + s, "MP_Vault_Legs" + s, "MP_Vault_Cape" + s,
        };
    }

    /// <summary>
    /// Holds "name size" strings for large particle systems that the wake did not spawn. It is
    /// never cleared, so it gathers entries from every Count call in the suite, with repeats of the
    /// same string stored once.
    /// </summary>
    private static readonly HashSet<string> Others = new HashSet<string>();

    /// <summary>
    /// With hide true, disables every enabled clutter renderer and records it in hidden. With hide
    /// false, re-enables only the recorded ones, skipping any since destroyed, then empties the
    /// list. Instance renderers are toggled either way. With no clutter system it returns at once
    /// and leaves the list untouched.
    /// </summary>
    private static void Grassless(List<Renderer> hidden, bool hide)
    {
        if (ClutterSystem.instance == null)
        {
            return;
        }

        if (hide)
        {
            foreach (var r in ClutterSystem.instance.GetComponentsInChildren<Renderer>())
            {
                if (r.enabled)
                {
                    r.enabled = false;
                    hidden.Add(r);
                }
            }
        }
        else
        {
            foreach (var r in hidden)
            {
                if (r != null)
                {
                    r.enabled = true;
                }
            }
            hidden.Clear();
        }

        foreach (var rig in ClutterSystem.instance.GetComponentsInChildren<InstanceRenderer>())
        {
            rig.enabled = !hide;
        }
    }

    /// <summary>How many particle systems are near the player, what their particles add up to, and how many
    /// of them sit above the old ceiling.</summary>
    private static void Count(Player p, out int systems, out int alive, out int big)
    {
        systems = 0;
        alive = 0;
        big = 0;
        // Only systems within 8 units that are not parented under the player are counted, so the
        // player's own effects never add to the totals.
        foreach (var ps in Object.FindObjectsOfType<ParticleSystem>())
        {
            if (ps == null || ps.transform.IsChildOf(p.transform)
                || Vector3.Distance(ps.transform.position, p.transform.position) > 8f)
            {
                continue;
            }

            systems++;
            alive += ps.particleCount;
            var r = ps.GetComponent<ParticleSystemRenderer>();
            // The tiny epsilon keeps a system whose maximum size is exactly 0.08 from being
            // counted as big.
            if (r != null && ps.particleCount > 0 && r.maxParticleSize > 0.08f + 0.0001f)
            {
                // "Big" only counts if the wake made it; anything else is listed separately.
                var ours = false;
                foreach (var g in LegendWaking.LastBurst)
                {
                    // A system is the wake's own if it sits under any object of the last burst;
                    // null burst entries are ignored.
                    ours |= g != null && ps.transform.IsChildOf(g.transform);
                }

                if (ours)
                {
                    big++;
                }
                else
                {
                    Others.Add(ps.name + " " + r.maxParticleSize.ToString("0.##", CultureInfo.InvariantCulture));
                }
            }
        }
    }

    private static IEnumerator Burst(TestPilot.Check c)
    {
        yield return PilotDev5.OnLand(c);
        var p = PilotKit.Me;
        p.SetGodMode(true);
        p.UnequipAllItems();
        PilotKit.ClearBag();
        PilotDev5.ClearAround(p.transform.position, 20f, p);
        PilotDev5.ClearGrowth(p.transform.position, 15f);

        var fang = PilotKit.Give("MP_Legend_UlfrinnsFang");
        if (!c.Expect(fang != null, "no fang"))
        {
            yield break;
        }

        // Give() clones the prefab and can KEEP whatever the item held at save time; a dropped one
        // comes out woken. Clear it here so this is a real wake, not a replay.
        fang.m_customData.Remove("MP_legend_woke");
        p.EquipItem(fang);

        PilotKit.Aim(Vector3.forward);
        var grass = new List<Renderer>();
        // Grass is hidden before the wake so the screenshots show the particles rather than
        // clutter.
        Grassless(grass, true);
        yield return new WaitForSeconds(1f);

        c.Put("woke", LegendWaking.Wake(p, fang));

        // Sampled at several moments, since a burst can outlive the life its tier asks for.
        var start = Time.time;
        // Times are measured from the wake. Each tag is tenths of a second, so 0.1, 0.5, 1.2 and
        // 2.2 become t1, t5, t12 and t22. Because the screenshot also yields, a sample can land
        // later than its target if the previous Vista took longer than the gap.
        var at = new[] { 0.1f, 0.5f, 1.2f, 2.2f };
        for (var i = 0; i < at.Length; i++)
        {
            while (Time.time - start < at[i])
            {
                yield return null;
            }

            Count(p, out var systems, out var alive, out var big);
            var tag = "t" + Mathf.RoundToInt(at[i] * 10f).ToString(CultureInfo.InvariantCulture);
            c.Put(tag + "_systems", systems);
            c.Put(tag + "_particles", alive);
            c.Put(tag + "_big", big);
            yield return PilotSoak.Vista("burst_" + tag, Vector3.zero, 0f,
                3f, 0.3f, c, p.transform, 1.1f, Path.Combine(Dir(), "burst_" + tag + ".png"));
        }

        // Only this final count decides the check; the timed samples are recorded for inspection.
        Count(p, out _, out var alive2, out var big2);
        c.Put("end_particles", alive2);
        c.Put("burst_parts", LegendWaking.LastBurst.Count);
        c.Put("big_not_burst", string.Join(", ", new List<string>(Others).ToArray()));
        c.Expect(big2 == 0, "a burst particle can still fill the screen");

        Grassless(grass, false);
        p.UnequipAllItems();
        PilotKit.ClearBag();
    }

    private static IEnumerator Worn(TestPilot.Check c, string key, string[] pieces)
    {
        yield return PilotDev5.OnLand(c);
        var p = PilotKit.Me;
        p.SetGodMode(true);
        p.UnequipAllItems();
        PilotKit.ClearBag();
        PilotDev5.ClearAround(p.transform.position, 20f, p);

        // Waits a few frames before taking the baseline, so the difference recorded after the wait
        // reflects only materials capped once the pieces are on.
        yield return PilotKit.Frames(3);
        var before = WornGlowCap.Capped;

        var on = 0;
        foreach (var id in pieces)
        {
            var item = PilotKit.Give(id);
            if (!c.Expect(item != null, "could not give " + id))
            {
                continue;
            }

            // Only pieces known to SupporterLegendaries are woken and grown to full. A failure is
            // recorded under wake_ plus the id, and the piece is still equipped.
            if (SupporterLegendaries.Of(item) != null)
            {
                try { LegendWaking.Wake(p, item); LegendGrowth.Set(item, 1f); } catch (Exception e) { c.Put("wake_" + id, e.Message); }
            }

            // on counts only pieces the player actually managed to equip.
            if (p.EquipItem(item))
            {
                on++;
            }

            yield return PilotKit.Frames(2);
        }

        c.Put("equipped", on);
        PilotDev5.Day();
        PilotKit.Aim(Vector3.forward);
        // The scan below reads the RENDERERS, which is what the wearer actually sees.
        yield return new WaitForSeconds(3f);
        c.Put("capped_materials", WornGlowCap.Capped - before);

        var peak = 0f;
        var where = "";
        // peak is the largest single colour channel across all emissive materials. For example,
        // emission (0.2, 0.5, 0.1) gives 0.5, which is above the cap.
        foreach (var r in p.GetComponent<VisEquipment>().GetComponentsInChildren<Renderer>())
        {
            if (LegendLit.Skipped(r))
            {
                continue;
            }

            foreach (var m in r.sharedMaterials)
            {
                if (m == null || !m.HasProperty(LegendLit.Emission))
                {
                    continue;
                }

                var e = m.GetColor(LegendLit.Emission);
                var v = Mathf.Max(e.r, Mathf.Max(e.g, e.b));
                if (v > peak)
                {
                    peak = v;
                    where = Chain(r.transform, p.transform) + "/" + m.name;
                }
            }
        }

        c.Put("hottest_emission", peak.ToString("0.###", CultureInfo.InvariantCulture));
        c.Put("hottest_on", where);
        c.Put("late_capped", WornGlowCap.LastLate);
        c.Put("lamp_capped", WornGlowCap.LastLamp);
        var lamp = 0f;
        // Disabled lights count as zero, so only lights that are switched on set the brightest
        // value.
        foreach (var l in p.GetComponentsInChildren<Light>())
        {
            lamp = Mathf.Max(lamp, l.enabled ? l.intensity : 0f);
        }

        c.Put("brightest_lamp", lamp.ToString("0.##", CultureInfo.InvariantCulture));

        // Stops every particle system in sight that does not ride the wearer.
        foreach (var ps in Object.FindObjectsOfType<ParticleSystem>())
        {
            if (ps != null && !ps.transform.IsChildOf(p.transform)
                && Vector3.Distance(ps.transform.position, p.transform.position) < 40f)
            {
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
        }

        var grass = new List<Renderer>();
        Grassless(grass, true);
        yield return new WaitForSeconds(0.5f);
        // The three views differ only in the third argument and the file name.
        yield return PilotSoak.Vista("worn_" + key + "_back", Vector3.zero, 180f, 2.6f, 0.2f, c, p.transform,
            1f, Path.Combine(Dir(), "worn_" + key + "_back.png"));
        yield return PilotSoak.Vista("worn_" + key + "_side", Vector3.zero, 90f, 2.6f, 0.2f, c, p.transform,
            1f, Path.Combine(Dir(), "worn_" + key + "_side.png"));
        yield return PilotSoak.Vista("worn_" + key + "_front", Vector3.zero, 0f, 2.6f, 0.2f, c, p.transform,
            1f, Path.Combine(Dir(), "worn_" + key + "_front.png"));
        Grassless(grass, false);

        // The check comes after the screenshots, so the images are saved even when the cap is
        // exceeded; 0.001 absorbs rounding.
        c.Expect(peak <= 0.35f + 0.001f, "worn emission still above the cap: " + where);

        p.UnequipAllItems();
        PilotKit.ClearBag();
        p.SetGodMode(false);
    }

    /// <summary>The names from below the top down to the part, joined by '>'.</summary>
    private static string Chain(Transform part, Transform top)
    {
        // The walk stops at top or at the root, and top itself is left out. For example, Glow
        // under Cape under the player gives "Cape>Glow".
        var s = part.name;
        for (var t = part.parent; t != null && t != top; t = t.parent)
        {
            s = t.name + ">" + s;
        }

        return s;
    }

    private static IEnumerator Damage(TestPilot.Check c)
    {
        var p = PilotKit.Me;
        p.UnequipAllItems();
        PilotKit.ClearBag();

        var tsv = new StringBuilder();
        // The tiers' defined total sits next to the measured dormant total, woken total and summed
        // eight-type total.
        tsv.AppendLine("id\tprefab\tbalance\tbosses\tmight_world\tdef_total\tdorm_total\tfull_total\tfull_combat");
        // Written as the text "null" when no balance is set, so every row keeps the same column
        // count.
        var balance = LegendGrowth.Balance == null ? "null" : LegendGrowth.Balance.Value;
        var beaten = LegendGrowth.Beaten();
        var seen = new HashSet<string>();
        var weapons = new List<Legend>(SupporterLegendaries.All);
        weapons.AddRange(VaultGear.Legends());
        foreach (var l in weapons)
        {
            // Dedupe by prefab.
            if (l == null || l.Tier == null || string.IsNullOrEmpty(l.Prefab) || l.Gear || !seen.Add(l.Prefab))
            {
                continue;
            }

            var item = PilotKit.Give(l.Prefab);
            // The prefab is already in seen at this point, so a failed give still counts toward
            // the weapons total.
            if (item == null)
            {
                continue;
            }

            // Give() clones the prefab and can KEEP whatever the item held at save time; a dropped
            // one comes out woken. Clear the stamp so the row is dormant.
            item.m_customData.Remove("MP_legend_woke");
            // Read after clearing the stamp and before Wake, giving the dormant total.
            var dorm = item.GetDamage().GetTotalDamage();
            // Any failure in waking is swallowed and the row is still written, so its woken totals
            // may equal the dormant ones.
            try { LegendWaking.Wake(p, item); LegendGrowth.Set(item, 1f); } catch (Exception) { }
            // One frame passes before the woken damage is read.
            yield return null;
            var d = item.GetDamage();
            // Adds the eight damage types; the row also carries GetTotalDamage for comparison.
            var element = d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;
            tsv.Append(l.Id).Append('\t')
                .Append(l.Prefab).Append('\t')
                .Append(balance).Append('\t')
                .Append(beaten).Append('\t')
                .Append(LegendGrowth.Might().ToString("0.##", CultureInfo.InvariantCulture)).Append('\t')
                .Append((l.Tier.Physical + l.Tier.Element).ToString("0.#", CultureInfo.InvariantCulture)).Append('\t')
                .Append(dorm.ToString("0.#", CultureInfo.InvariantCulture)).Append('\t')
                .Append(d.GetTotalDamage().ToString("0.#", CultureInfo.InvariantCulture)).Append('\t')
                .Append(element.ToString("0.#", CultureInfo.InvariantCulture)).AppendLine();
            // Emptying the bag after each weapon keeps the given items from piling up.
            PilotKit.ClearBag();
        }

        // Written once after the loop, replacing any earlier file of the same name.
        File.WriteAllText(Path.Combine(Dir(), "damage.tsv"), tsv.ToString());
        c.Put("balance", balance);
        c.Put("bosses", beaten);
        c.Put("weapons", seen.Count);
    }
}
