/*
 * Runs a scripted test suite that puts on each armour kit at full growth in turn, checks its set,
 * armour and classes, and makes its powers fire while pictures are taken. Suite filters the kit
 * table by MP_SOLVADEX and sets the effect level from MP_FXLEVEL. It then hands each kit to One
 * through the test pilot, runs the weapons pass, and ends with Restore and the saved level put
 * back. One readies the player, equips and checks the pieces, then walks the Phases list. For each
 * phase, Drive acts it out while a parallel Watch coroutine waits for the kit's probe counters to
 * rise and pictures each one at its peak. The static fields _foe, _snapping and _again are shared
 * by these coroutines, so driver and watcher agree on the foe, take one picture at a time, and
 * stop phase pictures during the Tame replay.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The new kits put on at full growth, one at a time.
    ///
    /// MP_SOLVADEX takes a comma list of kit tags to run only those kits.
    ///
    /// Each kit is put on, the armour is checked for what the role line says, the
    /// character is set somewhere that lets pictures be taken, and the set powers
    /// and wearer powers are fired the way the game fires them.
    /// </summary>
    internal static class PilotSolvadex
    {
        /// <summary>
        /// The suite's key in TestPilot.Suites and the group name every run in it is filed under.
        /// </summary>
        private const string S = "solvadex";
        /// <summary>
        /// Item prefab names used by name: the sword and shield are equipped for the striking and
        /// blocking phases, and BarSource is the legendary weapon whose bar is filled in the bar
        /// phase.
        /// </summary>
        private const string Sword = "SwordIron";
        private const string BarSource = "MP_Legend_NorsarasFang";
        private const string Shield = "ShieldBronzeBuckler";
        /// <summary>
        /// Builds the four piece names of a legend kit from its stem, in the order helm, chest,
        /// legs, cape, which is also the order One gives and equips them in.
        /// </summary>
        private static string[] Legend(string stem) =>
            new[] { "MP_Legend_" + stem + "Helm", "MP_Legend_" + stem + "Chest", "MP_Legend_" + stem + "Legs", "MP_Legend_" + stem + "Cape" };
        // The gear-kit pack numbers head/chest/legs/shoulders.
        private static string[] Gear(int slot)
        {
            // Pads the slot to two digits in the invariant culture, so Gear(2) gives
            // MP_Vault_Helm02 and the rest, while Gear(20) keeps the suffix 20 unchanged.
            var n = slot.ToString("00", CultureInfo.InvariantCulture);
            return new[] { "MP_Vault_Helm" + n, "MP_Vault_Chest" + n, "MP_Vault_Legs" + n, "MP_Vault_Cape" + n };
        }

        internal static void Register()
        {
            TestPilot.Suites[S] = Suite;
        }

        private static IEnumerator Suite(TestPilot t)
        {
            // Detailed logging is switched on for the run and is not switched back off at the end.
            if (Plugin.DetailedLog != null) Plugin.DetailedLog.Value = true;
            // An unset variable is read as empty, which leaves the filter set below empty and so
            // runs every kit.
            var were = Environment.GetEnvironmentVariable("MP_SOLVADEX") ?? "";
            // MP_FXLEVEL picks the effect level for the run when it names one.
            var level = PilotKit.CfgGet("6 - World", "Legendary effects");
            var wanted = (Environment.GetEnvironmentVariable("MP_FXLEVEL") ?? "").Trim();
            // The level changes only when the trimmed value matches one of LegendFx.Levels
            // exactly, case included; an empty or unknown value leaves the configured level as it
            // is.
            if (Array.IndexOf(LegendFx.Levels, wanted) >= 0) PilotKit.Cfg("6 - World", "Legendary effects", wanted);
            // Tags are split on commas with empty pieces dropped, then trimmed and lowered, so "
            // Alfodr, skollhati " selects the alfodr and skollhati kits. The same set is handed to
            // the weapons pass.
            var only = new HashSet<string>(were.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim().ToLowerInvariant()));
            foreach (var k in Kits)
            {
                // An empty MP_SOLVADEX runs every kit; tags are matched in lower case.
                if (only.Count > 0 && !only.Contains(k.Tag)) continue;
                // A local copy of the kit, so the lambda for this run holds this kit.
                var one = k;
                yield return t.Run(S, one.Tag + " worn at full growth: armour, set powers fired the game's way, pictures", c => One(c, one), 300f);
            }
            // The weapons get their turn in a pass of their own.
            yield return PilotKitWeapons1120.Run(t, only);

            yield return t.Run(S, "put the character back", c => Restore(c), 30f);
            // Puts back the level read at the start only after the weapons pass and Restore, so
            // both of those still see the level chosen for the run.
            PilotKit.Cfg("6 - World", "Legendary effects", level ?? "Full");
        }

        /// <summary>
        /// Brings the player to a plain starting state before each kit. It waits until landed,
        /// makes the player unkillable, strips all gear and the bag, clears nearby objects within
        /// 30 and growth within 20, forces clear weather and lets two seconds pass. The forced
        /// weather stays until Restore.
        /// </summary>
        private static IEnumerator Ready(TestPilot.Check c)
        {
            yield return PilotDev5.OnLand(c);
            var p = PilotKit.Me;
            p.SetGodMode(true);
            p.UnequipAllItems();
            PilotKit.ClearBag();
            PilotDev5.ClearAround(p.transform.position, 30f, p);
            PilotDev5.ClearGrowth(p.transform.position, 20f);
            if (EnvMan.instance != null) EnvMan.instance.SetForceEnvironment("Clear");
            PilotSoak.Golden();
            yield return new WaitForSeconds(2f);
        }

        // The phases taken again with the effect level set on Tame.
        private static readonly string[] Retaken = { "bar", "dodge" };

        /// <summary>
        /// A row of the kit table. Tag is what MP_SOLVADEX matches and starts every recorded key;
        /// Set must equal the set the pieces report in Ours; Armour is the expected sum of the four
        /// pieces' armour, checked to within half a point.
        /// </summary>
        private sealed class Kit
        {
            internal string Tag, Set;
            internal string[] Wear;
            internal float Armour;
            /// <summary>
            /// The class names the worn legends must carry between them. Every array defaults to
            /// empty, so a kit that leaves a list out simply loops over nothing.
            /// </summary>
            internal string[] Classes = new string[0];
            /// <summary>Probe names of the form probe@phase that must fire, where phase names the drive that is running them.</summary>
            internal string[] Fires = new string[0];
            /// <summary>Phases to take a picture of.</summary>
            internal string[] Shows = new string[0];
            /// <summary>Fires whose peak comes later, so their picture waits SkyFall longer.</summary>
            internal string[] Later = new string[0];
        }
        /// <summary>
        /// Used both as the peak delay of wave probes and as the extra delay added to fires listed
        /// in a kit's Later.
        /// </summary>
        private const float SkyFall = 0.45f;

        // One entry per kit: the pieces worn, the armour the role line gives,
        // the classes the pieces must carry, the probes that must fire in each
        // phase and the phases pictured.
        private static readonly Kit[] Kits =
        {
            new Kit { Tag = "ulfhednar", Set = "ulfhednar", Wear = Legend("AllarixUlfhednar"), Armour = 132f,
                      Classes = new[] { "pack_embers", "ulfhedinn_fury" },
                      Shows = new[] { "kill" } },
            new Kit { Tag = "alfodr", Set = "alfodr", Wear = Legend("OdinsAlfodr"), Armour = 144f,
                      Classes = new[] { "runatal", "hlidskjalf" },
                      Fires = new[] { "fx@kill" },
                      Shows = new[] { "kill" } },
            new Kit { Tag = "skollhati", Set = "skollhati", Wear = Legend("DalrotiaSkollHati"), Armour = 144f,
                      Classes = new[] { "twin_fangs", "sky_swallowed" },
                      Fires = new[] { "swallow@kill", "wave:sky_swallowed_fire@kill",
                                      "wave:sky_swallowed_frost@kill" },
                      Shows = new[] { "kill" } },
            new Kit { Tag = "jardvordr", Set = "jardvordr", Wear = Legend("ZalrerexJardvordr"), Armour = 156f,
                      Classes = new[] { "rootbind", "heart_of_jord", "ground_surge" },
                      Fires = new[] { "volley@hit", "fx@secondary", "surge@hold" },
                      Shows = new[] { "hit", "hold" } },
            new Kit { Tag = "sparkleguard", Set = "sparkleguard", Wear = Legend("MelbelioSparkleguard"), Armour = 144f,
                      Classes = new[] { "ponies_of_doom", "laugh_it_off" },
                      Fires = new[] { "fx@kill" },
                      Shows = new[] { "kill" } },
            new Kit { Tag = "regalia", Set = "regalia", Wear = Legend("AdminRegalia"), Armour = 144f },
            new Kit { Tag = "drekarbrynja", Set = "drekarbrynja", Wear = Gear(2), Armour = 156f,
                      Fires = new[] { "fx@secondary", "vault@hold", "cast:drekarbrynja_set4@dodge" },
                      Shows = new[] { "secondary", "hold" } },
            new Kit { Tag = "dalretor", Set = "dalretor_set", Wear = Gear(3), Armour = 144f,
                      Fires = new[] { "bar@bar", "dive@bar" },
                      Shows = new[] { "bar" } },
            new Kit { Tag = "husfreyja", Set = "telroria_set", Wear = Gear(4), Armour = 112f,
                      Fires = new[] { "vault@hold", "wave:wyrmfall@hold" },
                      Shows = new[] { "hold" } },
            new Kit { Tag = "moonfang", Set = "quariza_set", Wear = Gear(20), Armour = 132f,
                      Fires = new[] { "trance@any" },
                      Shows = new[] { "kill" } },
            new Kit { Tag = "fjadrormr", Set = "ixreren_set", Wear = Gear(7), Armour = 132f,
                      Fires = new[] { "cast:ixreren_set_set2@hit", "cast:ixreren_set_set4@bar" },
                      Shows = new[] { "bar" } },
            new Kit { Tag = "aptrganga", Set = "aptrganga_set", Wear = Gear(6), Armour = 112f,
                      Fires = new[] { "cast:aptrganga_set_set4@kill", "cast:aptrganga_set_set4@bar" },
                      Shows = new[] { "kill", "bar" } },
            new Kit { Tag = "hrimkonungr", Set = "hrimkonungr_set", Wear = Gear(9), Armour = 150f,
                      Fires = new[] { "volley@hit", "nova@low", "wave:ashen_wings@low" },
                      Shows = new[] { "hit", "low" } },
            new Kit { Tag = "meykonungr", Set = "meykonungr_dawn", Wear = Gear(10), Armour = 156f,
                      Fires = new[] { "dawn@block", "wave:baldrs_light@block" },
                      Shows = new[] { "block" } },
            new Kit { Tag = "exalted", Set = "nightgod_exalted_set", Wear = Gear(13), Armour = 40f,
                      Fires = new[] { "cast:nightgod_exalted_set_set4@dodge", "cast:nightgod_exalted_chest@dodge" },
                      Shows = new[] { "dodge" } },
            new Kit { Tag = "hrimstjarna", Set = "branetra_hrimstjarna", Wear = Gear(5), Armour = 132f,
                      Fires = new[] { "cast:branetra_hrimstjarna_set4@bar", "cast:branetra_hrimstjarna_set4@hurt" },
                      Shows = new[] { "bar" },
                      Later = new[] { "cast:branetra_hrimstjarna_set4@bar" } },
            new Kit { Tag = "skjaldmey", Set = "skjaldmey", Wear = Gear(8), Armour = 144f,
                      Fires = new[] { "cast:skjaldmey_set4@dodge", "volley@kill" },
                      Shows = new[] { "dodge", "kill" } },
        };
        // one picture at a time
        private static bool _snapping;

        // The foe the phases fight. A dead one is replaced with a fresh one
        // before the next phase.
        private static Character _foe;
        // turns from the character's facing tried for a clear view line
        private static readonly float[] Turns = { 35f, -35f, 145f, -145f, 90f, -90f };
        // only solid world blocks a view line
        private static readonly int Solid = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "viewblock");
        /// <summary>
        /// Handshake between a phase driver and its Watch coroutine. The driver sets Done when
        /// Drive has finished, after which Watch stops waiting for probes that never rose. Watch
        /// sets Over when it ends, and the driver waits up to eight seconds for that before moving
        /// on.
        /// </summary>
        private sealed class Peak { internal bool Done, Over; }

        // Pictures are taken one at a time. The view looks at the player, or
        // between player and foe when the foe stands a little off, along the
        // first turn whose line meets no solid world.
        private static IEnumerator Snap(string name, TestPilot.Check c, Player p)
        {
            // Waits up to five unscaled seconds for an earlier picture to finish, then claims the
            // flag even if it is still held, so one stuck picture cannot stall the run.
            for (var w = 0f; w < 5f && _snapping; w += Time.unscaledDeltaTime) yield return null;
            _snapping = true;
            try
            {
                var foe = _foe;
                // With no living foe the gap is set to 99, which is outside the standing range, so
                // the player is framed alone.
                var gap = foe != null && !foe.IsDead() ? Vector3.Distance(foe.transform.position, p.transform.position) : 99f;
                var standing = gap > 6f && gap < 16f;
                var at = standing
                    ? (p.transform.position + foe.transform.position) * 0.5f + Vector3.up * 1f
                    : p.transform.position + Vector3.up * 1f;
                // Example: a foe 10 away gives a focus at the midpoint raised by one and a
                // distance of 9 + 10 × 0.35 = 12.5; a foe 4 or 20 away gives the player focus at
                // distance 9.
                var far = standing ? 9f + gap * 0.35f : 9f;
                var heading = Clear(at, p.transform.eulerAngles.y, far);
                // Records the chosen heading as a signed turn from the player's facing, as
                // DeltaAngle gives it, between -180 and 180.
                c.Put("turn_" + name, PilotKit.F(Mathf.DeltaAngle(p.transform.eulerAngles.y, heading)));
                yield return PilotSoak.Vista(name, at, heading, far, 3.5f, c, null, 1.25f);
            }
            finally { _snapping = false; }
        }

        /// <summary>How long after a probe rises its effect is at its peak.</summary>
        private static float PeakAfter(string probe)
        {
            // Only the part before a colon selects the delay, so all cast:name probes share one
            // value and all wave:name probes another; an unknown prefix falls back to 0.3 seconds,
            // the same as cast.
            switch (probe.Split(':')[0])
            {
                case "trance":
                    return 0.15f;
                case "volley":
                case "fx":
                case "nova":
                    return 0.2f;
                case "surge":
                    return 0.35f;
                case "dawn":
                    return 0.25f;
                case "dive":
                case "cast":
                case "bar":
                    return 0.3f;
                case "swallow":
                    return 0.4f;
                case "wave":
                    return SkyFall;
                case "vault":
                    return 0.5f;
                default:
                    return 0.3f;
            }
        }

        /// <summary>
        /// Runs beside Drive as its own coroutine. It polls the probe counters each frame, notes
        /// the first time each wanted probe climbs above its count in before, then waits until that
        /// probe's peak and pictures it. It ends when all were pictured, after 40 seconds of game
        /// time, when the player is gone, or once peak.Done is set and nothing risen is left to
        /// take. In every case it sets peak.Over.
        /// </summary>
        private static IEnumerator Watch(TestPilot.Check c, Kit kit, Player p, string phase, Dictionary<string, int> before, Peak peak, string tail)
        {
            // the probes this phase asks after, then those any phase may fire
            var wants = Wanted(kit, phase).Concat(Wanted(kit, "any")).Distinct().ToList();
            // A phase watched only because it is pictured has no probes of its own, so the general
            // fx counter stands in. For moonfang at kill, wants is just trance, taken from its any
            // entry.
            if (wants.Count == 0) wants.Add("fx");
            var risenAt = new Dictionary<string, float>(StringComparer.Ordinal);
            var taken = new HashSet<string>(StringComparer.Ordinal);
            var until = Time.time + 40f;
            while (taken.Count < wants.Count && Time.time < until && p != null)
            {
                var counts = Probes(kit);
                foreach (var w in wants)
                {
                    // A probe's rise time is fixed the first time it is seen, so later rises
                    // within the phase do not move its picture.
                    if (risenAt.ContainsKey(w)) continue;
                    // Counters missing from either snapshot read as zero through TryGetValue.
                    int n; counts.TryGetValue(w, out n);
                    int was; before.TryGetValue(w, out was);
                    if (n > was) risenAt[w] = Time.time;
                }
                // Picks the earliest listed probe that has risen but not yet been pictured, so
                // pictures follow the order of the kit's Fires list rather than the order of
                // rising.
                var next = wants.FirstOrDefault(w => risenAt.ContainsKey(w) && !taken.Contains(w));
                // When nothing is ready and the driver has finished, probes that never rose are
                // given up; before that, the next frame is awaited.
                if (next == null) { if (peak.Done) break; yield return null; continue; }
                taken.Add(next);
                // Example: a wave probe seen at 10.00 is pictured at 10.45, while the Later
                // hrimstjarna cast at bar waits 0.3 + 0.45, until 10.75. A time already past is
                // not waited for.
                var wait = risenAt[next] + PeakAfter(next)
                    + (Array.IndexOf(kit.Later, next + "@" + phase) >= 0 ? SkyFall : 0f) - Time.time;
                if (wait > 0f) yield return new WaitForSeconds(wait);
                // Colons are not kept in keys or picture names, so cast:name becomes cast_name.
                var key = next.Replace(':', '_');
                // Records the actual delay from rise to picture along with the effect level in
                // force; tail keeps the Tame replay's entries apart from the first pass.
                c.Put(kit.Tag + "_peak_" + key + "_" + phase + tail, (Time.time - risenAt[next]).ToString("0.00", CultureInfo.InvariantCulture) + " s after it fired at " + LegendFx.Level);
                yield return Snap("k1119_" + kit.Tag + "_peak_" + key + "_" + phase + tail, c, p);
            }
            peak.Over = true;
        }

        /// <summary>Every probe of a kit that its script lists for a phase.</summary>
        private static string[] Wanted(Kit kit, string phase)
        {
            // Matches the phase as an exact suffix after @ and returns the probe part. For
            // skjaldmey at kill this gives volley, and asking for the phase any returns the
            // entries meant for every phase.
            return kit.Fires.Where(x => x.EndsWith("@" + phase, StringComparison.Ordinal))
                            .Select(x => x.Split('@')[0]).ToArray();
        }

        /// <summary>True once every probe a phase asked after has risen since the phase began.</summary>
        private static bool Rose(Kit kit, string phase, Dictionary<string, int> before)
        {
            // Having nothing to wait for counts as not risen, which is why the swing loop tests
            // for an empty list separately.
            var wants = Wanted(kit, phase);
            if (wants.Length == 0) return false;
            var counts = Probes(kit);
            foreach (var w in wants)
            {
                int n; counts.TryGetValue(w, out n);
                int was; before.TryGetValue(w, out was);
                // Each probe must be strictly above its starting count; one that has not moved
                // fails the whole phase.
                if (n <= was) return false;
            }
            return true;
        }

        /// <summary>
        /// Checks that every worn piece belongs to the kit's set. The set name comes from the gear
        /// pack entry first, then the legend, and is empty when neither knows the item. Each piece
        /// is checked even after a mismatch, so all wrong pieces are reported, and any mismatch
        /// makes One stop before the armour checks.
        /// </summary>
        private static bool Ours(TestPilot.Check c, Kit kit, List<ItemDrop.ItemData> worn)
        {
            var all = true;
            foreach (var item in worn)
            {
                var legend = SupporterLegendaries.Of(item);
                var gear = VaultGear.GearOf(item);
                var set = gear != null ? gear.Set : legend != null ? legend.Set : "";
                c.Put(kit.Tag + "_" + item.m_shared.m_name, (legend != null ? legend.Id : "no legend") + " in " + set);
                all &= c.Expect(set == kit.Set, kit.Tag + ": " + item.m_dropPrefab?.name + " is in set " + set + ", not " + kit.Set + " (an older pack is loaded)");
            }
            return all;
        }

        /// <summary>
        /// Records each piece's armour, movement and eitr regen modifiers and the player's body
        /// armour, then checks the sum against the kit's line. Example: ulfhednar expects 132, so
        /// four pieces of 33 pass, while a total of 131 fails, being a whole point away. Each piece
        /// is also held to at most 48.5.
        /// </summary>
        private static void Armour(TestPilot.Check c, Kit kit, Player p, List<ItemDrop.ItemData> worn)
        {
            var sum = worn.Sum(x => x.m_shared.m_armor);
            c.Put(kit.Tag + "_armour_pieces", string.Join(",", worn.Select(x => x.m_shared.m_armor.ToString("0.#", CultureInfo.InvariantCulture)).ToArray()));
            c.Put(kit.Tag + "_armour_sum", sum);
            c.Put(kit.Tag + "_body_armour", p.GetBodyArmor());
            c.Put(kit.Tag + "_movement", string.Join(",", worn.Select(x => x.m_shared.m_movementModifier.ToString("0.##", CultureInfo.InvariantCulture)).ToArray()));
            c.Put(kit.Tag + "_eitr_regen", string.Join(",", worn.Select(x => x.m_shared.m_eitrRegenModifier.ToString("0.##", CultureInfo.InvariantCulture)).ToArray()));
            c.Expect(Mathf.Abs(sum - kit.Armour) < 0.5f, kit.Tag + ": the four pieces give " + sum + " armour, the role line says " + kit.Armour);
            c.Expect(worn.All(x => x.m_shared.m_armor <= 48.5f), kit.Tag + ": a piece is over the tank line, above vanilla Deep North");
        }

        private static void Awake(TestPilot.Check c, Kit kit, Player p, List<ItemDrop.ItemData> worn)
        {
            // Gathers the class keys of every worn legend into one set; pieces with no legend add
            // nothing.
            var classes = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in worn)
            {
                var legend = SupporterLegendaries.Of(item);
                if (legend != null) classes.UnionWith(legend.Classes.Keys);
            }
            c.Put(kit.Tag + "_classes", string.Join(",", classes.OrderBy(x => x).ToArray()));
            foreach (var name in kit.Classes)
                c.Expect(classes.Contains(name), kit.Tag + ": " + name + " is not on the worn pieces");
            var set = VaultGear.SetOf(kit.Set);
            // When the gear pack does not know the kit's set, the checks end here, so the tier
            // checks and the no-tiers check are skipped as well.
            if (set == null) return;
            var effects = p.GetSEMan();
            foreach (var tier in set.Tiers)
            {
                var at = kit.Tag + "_tier" + tier.Pieces.ToString(CultureInfo.InvariantCulture);
                c.Put(at, "bonus " + (tier.Made != null) + ", classes " + string.Join("/", tier.Classes.Select(x => x.Key).ToArray())
                    + ", casts " + (tier.Legend != null ? tier.Legend.Casts.Count : 0));
                // A tier that built a bonus must have that status effect on the player, looked up
                // by its name hash.
                if (tier.Made != null)
                    c.Expect(effects != null && effects.HaveStatusEffect(tier.Made.NameHash()), at + ": the set bonus is not on the player");
                foreach (var entry in tier.Classes)
                    c.Expect(classes.Contains(entry.Key), at + ": " + entry.Key + " did not join the worn pieces");
            }
            c.Expect(set.Tiers.Count > 0, kit.Tag + ": the set has no tiers");
        }

        /// <summary>The running count of every probe, with the kit's own cast and wave probes.</summary>
        private static Dictionary<string, int> Probes(Kit kit)
        {
            // A fresh snapshot on each call: the fixed counters first, then one entry per cast or
            // wave probe in the kit's Fires. Callers compare two snapshots to see what rose in
            // between.
            var counts = new Dictionary<string, int>(StringComparer.Ordinal)
            {
                ["fx"] = LegendFx.Shown,
                ["dawn"] = OdinsAlfodr.Dawnbreaks,
                ["volley"] = ZalrerexJardvordr.Volleys,
                ["surge"] = ZalrerexJardvordr.Surges,
                ["vault"] = JacksDrekarbrynja.Vaults,
                ["nova"] = JacksDrekarbrynja.Novas,
                ["dive"] = DalretorSet.Dives,
                ["bar"] = DalretorSet.Bars,
                ["swallow"] = DalrotiaSkollHati.Swallows,
                ["trance"] = WolfMoon.Trances,
            };
            foreach (var entry in kit.Fires)
            {
                var probe = entry.Split('@')[0];
                // The prefixes cast: and wave: are both five characters, so Substring(5) leaves
                // the bare name, as in cast:skjaldmey_set4 giving skjaldmey_set4. A probe listed
                // for two phases just sets its entry twice.
                if (probe.StartsWith("cast:", StringComparison.Ordinal))
                    counts[probe] = VaultWorn.CastsOf(probe.Substring(5));
                else if (probe.StartsWith("wave:", StringComparison.Ordinal))
                    counts[probe] = KitRings.Count(probe.Substring(5));
            }
            return counts;
        }

        /// <summary>
        /// Acts out one phase against the foe and takes that phase's picture through Shot at its
        /// own moment. The branches only drive and wait; checking that probes rose is left to Watch
        /// and One. With no foe nothing is done, so no picture is taken.
        /// </summary>
        private static IEnumerator Drive(TestPilot.Check c, Kit kit, Player p, string phase, Character foe, Dictionary<string, int> before)
        {
            if (foe == null) yield break;
            PilotDev5.Face(p, foe.transform.position);
            p.AddStamina(999);
            switch (phase)
            {
                case "hit":
                case "secondary":
                {
                    var second = phase == "secondary";
                    var swung = 0;
                    var landed = 0;
                    // Up to ten swings, the fifth pictured; from the sixth on
                    // the phase stops once its probes have risen.
                    for (var i = 0; i < 10 && foe != null && !foe.IsDead(); i++)
                    {
                        // one swing at a time
                        for (var w = 0f; w < 1.2f && p.InAttack(); w += Time.deltaTime) yield return null;
                        // The foe is pulled in front of the player before every swing, so each
                        // swing starts in reach wherever the last one left the foe.
                        Reach(p, foe);
                        PilotDev5.Face(p, foe.transform.position);
                        p.AddStamina(999);
                        p.SetLookDir((foe.GetCenterPoint() - p.GetCenterPoint()).normalized);
                        var hp = foe.GetHealth();
                        // swung counts the attacks the game started, and landed counts those after
                        // which the foe's health had dropped. Secondary attacks get 0.9 seconds
                        // instead of 0.55 before that health check.
                        if (p.StartAttack(foe, second)) swung++;
                        yield return new WaitForSeconds(second ? 0.9f : 0.55f);
                        if (foe != null && foe.GetHealth() < hp) landed++;
                        // The picture is taken after the fifth swing, when i is 4, whatever the
                        // probes have done.
                        if (i == 4) yield return Shot(c, kit, p, phase);
                        // From the sixth swing on, a kit with nothing wanted here stops at once,
                        // and one with probes stops as soon as all have risen; otherwise all ten
                        // swings are used.
                        if (i >= 5 && (Wanted(kit, phase).Length == 0 || Rose(kit, phase, before))) break;
                    }
                    c.Put(kit.Tag + "_" + phase + "_swung", swung);
                    c.Put(kit.Tag + "_" + phase + "_landed", landed);
                    yield return new WaitForSeconds(1f);
                    break;
                }
                case "block":
                {
                    // Found by reflection so it can be called directly. When it is not found the
                    // loop never runs, and blocks_held is recorded as 0 without any check failing.
                    var blockAttack = AccessTools.Method(typeof(Humanoid), "BlockAttack", new[] { typeof(HitData), typeof(Character) });
                    var landed = 0;
                    // Six of the foe's blows blocked in a row, the first one
                    // inside the parry window.
                    var swung = 0;
                    for (var i = 0; i < 6 && blockAttack != null; i++)
                    {
                        p.AddStamina(999);
                        Traverse.Create(p).Field("m_blockTimer").SetValue(
                            swung == 0 ? 0.05f : 1f);
                        // A plain 10-slash blow credited to the foe, its direction set against the
                        // player's facing.
                        var hit = new HitData();
                        hit.m_damage.m_slash = 10f;
                        hit.m_hitType = HitData.HitType.EnemyHit;
                        hit.m_point = p.GetCenterPoint();
                        hit.m_dir = -p.transform.forward;
                        hit.SetAttacker(foe);
                        // The call reports whether the blow was blocked, and landed counts those.
                        // swung moves past zero after the first blow, which switches the timer to
                        // the later value.
                        if ((bool)blockAttack.Invoke(p, new object[] { hit, foe })) landed++;
                        yield return new WaitForSeconds(0.35f);
                        swung++;
                    }
                    Traverse.Create(p).Field("m_blockTimer").SetValue(-1f);
                    c.Put(kit.Tag + "_blocks_held", landed);
                    yield return new WaitForSeconds(0.3f);
                    yield return Shot(c, kit, p, phase);
                    yield return new WaitForSeconds(1.2f);
                    break;
                }
                case "dodge":
                {
                    // a roll backwards, watched for 1.2 seconds
                    var dodge = AccessTools.Method(typeof(Player), "Dodge", new[] { typeof(Vector3) });
                    // Invoked by reflection with the player's back as the roll direction; a
                    // missing method leaves dodged false and fails the check below.
                    if (dodge != null) dodge.Invoke(p, new object[] { -p.transform.forward });
                    var dodged = false;
                    for (var w = 0f; w < 1.2f; w += Time.deltaTime)
                    {
                        // A single frame in the dodge during the 1.2 seconds is enough, so a roll
                        // that ends early still passes.
                        dodged |= p.InDodge();
                        yield return null;
                    }
                    c.Put(kit.Tag + "_dodged", dodged);
                    c.Expect(dodge != null && dodged, kit.Tag + ": the dodge roll did not start");
                    yield return Shot(c, kit, p, phase);
                    yield return new WaitForSeconds(1f);
                    break;
                }
                case "hurt":
                {
                    // God mode is dropped so the two 6-slash hits really land, and health is
                    // filled first so they start from full; both are put back after the picture.
                    p.SetGodMode(false);
                    p.SetHealth(p.GetMaxHealth());
                    var landed = 0;
                    while (landed < 2)
                    {
                        var hit = new HitData();
                        hit.m_damage.m_slash = 6f;
                        hit.m_hitType = HitData.HitType.EnemyHit;
                        hit.m_point = p.GetCenterPoint();
                        hit.m_dir = (p.transform.position - foe.transform.position).normalized;
                        hit.SetAttacker(foe);
                        p.Damage(hit);
                        yield return new WaitForSeconds(0.6f);
                        landed++;
                    }
                    yield return Shot(c, kit, p, phase);
                    p.SetHealth(p.GetMaxHealth());
                    p.SetGodMode(true);
                    yield return new WaitForSeconds(0.8f);
                    break;
                }
                case "low":
                    // Example: a maximum of 200 gives 40, while a maximum of 3 would give 0.6 and
                    // is raised to 1.
                    p.SetHealth(Mathf.Max(1f, p.GetMaxHealth() * 0.2f));
                    yield return new WaitForSeconds(0.5f);
                    yield return Shot(c, kit, p, phase);
                    yield return new WaitForSeconds(1f);
                    p.SetHealth(p.GetMaxHealth());
                    break;
                case "kill":
                {
                    for (var landed = 0; landed < 16; landed++)
                    {
                        // Sixteen spawns three ahead, with the side offset cycling -1.5, 0, 1.5 by
                        // attempt. A failed spawn is skipped, and because the picture waits for
                        // attempt 15, a failure on that last one means no picture.
                        var prey = PilotDev5.Foe("Greydwarf", 3f, (landed % 3 - 1) * 1.5f);
                        if (prey == null) continue;
                        yield return new WaitForSeconds(0.1f);
                        // Each spawn is killed by the player a tenth of a second after it appears,
                        // so on-kill powers have up to sixteen kills to fire from.
                        Slay(prey, p);
                        yield return new WaitForSeconds(0.25f);
                        if (landed == 15) yield return Shot(c, kit, p, phase);
                    }
                    yield return new WaitForSeconds(1.5f);
                    // Drops from the kills within 15 of the player are removed so they do not pile
                    // up for later kits.
                    Sweep(p.transform.position, 15f);
                    break;
                }
                case "hold":
                {
                    // Without a configured turn key the phase ends at once, with no hold and no
                    // picture.
                    if (LegendForms.TurnKey == null) yield break;
                    var key = LegendForms.TurnKey.Value;
                    // the key is held through the test hook, then released
                    Shortcuts.TestHeld = key.MainKey;
                    yield return new WaitForSeconds(1f);
                    Shortcuts.TestHeld = KeyCode.None;
                    yield return new WaitForSeconds(1.1f);
                    yield return Shot(c, kit, p, phase);
                    yield return new WaitForSeconds(1.8f);
                    break;
                }
                case "bar":
                {
                    // The weapon is given into the bag but not equipped. It is grown to full and
                    // woken so its full_bar cast can be fired by hand at the foe's centre.
                    var weapon = PilotKit.Give(BarSource, 1, 1);
                    var full = weapon != null ? SupporterLegendaries.Of(weapon) : null;
                    // If the weapon is missing or is not a legendary, the check fails and the
                    // phase ends with no picture.
                    if (c.Expect(full != null, kit.Tag + ": no legendary to fill a bar with"))
                    {
                        LegendGrowth.Set(weapon, 1f);
                        LegendWaking.Wake(p, weapon);
                        LegendCasts.Fire(p, weapon, full, "full_bar", foe, foe.GetCenterPoint());
                        yield return new WaitForSeconds(0.7f);
                        yield return Shot(c, kit, p, phase);
                        yield return new WaitForSeconds(1.5f);
                    }
                    break;
                }
            }
        }

        // Laid across the foe, in reach and on the line of sight, so a swing
        // connects and the kit's strike proc has somewhere to fire.
        private static void Reach(Player p, Character foe)
        {
            // Nothing is moved for a missing or dead foe.
            if (foe == null || foe.IsDead()) return;
            var eye = p.transform.forward;
            eye.y = 0f;
            // The facing is flattened onto the ground. If it points almost straight up or down,
            // the world forward axis is used instead of normalizing a near-zero vector.
            eye = eye.sqrMagnitude < 0.01f ? Vector3.forward : eye.normalized;
            var beside = p.transform.position + eye * 1.7f;
            foe.transform.position = beside;
            var body = foe.GetComponent<Rigidbody>();
            if (body != null)
            {
                // The rigidbody is moved as well as the transform and its velocity cleared, so the
                // physics step does not carry the foe off the spot.
                body.position = beside;
                body.linearVelocity = Vector3.zero;
            }
        }

        private static void Sweep(Vector3 at, float radius)
        {
            // Searches every ItemDrop in the scene, unsorted, and removes those strictly inside
            // the radius.
            foreach (var drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                if (drop != null && Vector3.Distance(drop.transform.position, at) < radius) PilotKit.Remove(drop.gameObject);
        }

        /// <summary>
        /// Kills a raised foe with a hit from the player, credited to the
        /// current weapon's skill but raising no skill.
        /// </summary>
        private static void Slay(Character who, Player by)
        {
            if (who == null || who.IsDead()) return;
            var weapon = by.GetCurrentWeapon();
            var hit = new HitData();
            // Far above the foe's maximum, even for the million-health foe: a maximum of 150 gives
            // 11,500, and 1,000,000 gives 10,010,000.
            hit.m_damage.m_damage = who.GetMaxHealth() * 10f + 10000f;
            hit.m_point = who.GetCenterPoint();
            hit.m_dir = (who.transform.position - by.transform.position).normalized;
            hit.m_hitType = HitData.HitType.PlayerHit;
            // With nothing in hand, the hit is filed under Swords.
            hit.m_skill = weapon != null ? weapon.m_shared.m_skillType : Skills.SkillType.Swords;
            hit.m_skillRaiseAmount = 0f;
            hit.SetAttacker(by);
            who.Damage(hit);
        }

        // The foe for the next phase: one still alive is kept, a dead one is
        // replaced with a tough new one.
        private static Character Fresh(Character foe)
        {
            // A living foe is returned as it is. The new one may be null if the spawn fails, and
            // callers pass that on to Drive, which then does nothing.
            if (foe != null && !foe.IsDead()) return foe;
            var raised = PilotDev5.Foe("Greydwarf_Elite", 2f, 0f);
            Tough(raised);
            return raised;
        }

        /// <summary>
        /// A million health, so the foe stands through the phases.
        /// </summary>
        private static void Tough(Character foe)
        {
            // Raises the maximum first, then fills health up to it.
            if (foe != null) { foe.SetMaxHealth(1000000f); foe.SetHealth(1000000f); }
        }

        /// <summary>
        /// Takes the picture of a phase the kit shows, unless the phase is
        /// being taken again.
        /// </summary>
        private static IEnumerator Shot(TestPilot.Check c, Kit kit, Player p, string phase)
        {
            // Phases not in the kit's Shows are never pictured here, and none are during the Tame
            // replay; Watch's peak pictures use other names and are not affected.
            if (Array.IndexOf(kit.Shows, phase) < 0 || _again) yield break;
            yield return Snap("k1119_" + kit.Tag + "_power_" + phase, c, p);
        }

        /// <summary>The first turn from the facing whose view line meets no solid world, or the first turn when none is clear.</summary>
        private static float Clear(Vector3 focus, float facing, float far)
        {
            // Tries each turn in order. For a facing of 90 the headings tried are 125, 55, 235,
            // -55, 180 and 0.
            foreach (var turn in Turns)
            {
                var try_ = facing + turn;
                // Each line runs from the focus to a point far out along the heading and 3.5
                // higher. Triggers are ignored, and only layers in Solid can block it.
                var line = focus + Quaternion.Euler(0f, try_, 0f) * Vector3.forward * far + Vector3.up * 3.5f;
                if (!Physics.Linecast(focus, line, Solid, QueryTriggerInteraction.Ignore)) return try_;
            }
            return facing + Turns[0];
        }

        /// <summary>Puts every charge back to ready, kit and worn set alike.</summary>
        private static void Rest(Kit kit, List<ItemDrop.ItemData> worn)
        {
            // Clears cooldowns so a replayed phase can fire again at once: first the casts of
            // every set tier that has a legend, then the casts of every worn legend, each by
            // setting ReadyAt to 0.
            var detail = VaultGear.SetOf(kit.Set);
            if (detail != null)
                foreach (var tier in detail.Tiers)
                    if (tier.Legend != null)
                        foreach (var cast in tier.Legend.Casts)
                            cast.ReadyAt = 0f;
            foreach (var w in worn)
            {
                var legend = SupporterLegendaries.Of(w);
                if (legend != null)
                    foreach (var cast in legend.Casts)
                        cast.ReadyAt = 0f;
            }
            // The dive timer is a private static field of DalretorSet, reached through Traverse
            // and set to 0 whichever kit is running.
            Traverse.Create(typeof(DalretorSet)).Field("_diveReady").SetValue(0f);
        }

        // Set while the retaken phases run at Tame, so they take no pictures
        // of their own.
        private static bool _again;

        /// <summary>
        /// Replays the Retaken phases at the Tame level for kits that list probes in them. Each
        /// replay clears cooldowns, makes sure a living foe is present, watches with the tail _tame
        /// and meters the phase, then puts the saved level back. The finally block clears _again
        /// and restores the level when the enumeration ends or is disposed early.
        /// </summary>
        private static IEnumerator Tame(TestPilot.Check c, Kit kit, Player p, List<ItemDrop.ItemData> worn, Character foe)
        {
            var was = PilotKit.CfgGet("6 - World", "Legendary effects");
            _again = true;
            try
            {
                foreach (var phase in Retaken)
                {
                    // Only phases with wanted probes are replayed: for exalted that is dodge
                    // alone, and for hrimstjarna bar alone.
                    if (Wanted(kit, phase).Length == 0) continue;
                    PilotKit.Cfg("6 - World", "Legendary effects", "Tame");
                    yield return new WaitForSeconds(0.6f);
                    Rest(kit, worn);
                    // every charge ready and a living foe before the phase is
                    // driven again
                    foe = Fresh(foe);
                    // _foe is updated so Snap frames the new foe and One can pick it up after the
                    // replay.
                    _foe = foe;
                    p.SetGodMode(true);
                    p.AddStamina(999);
                    // This one snapshot serves as the starting counts for both Watch and Drive.
                    var fired = Probes(kit);
                    var peak = new Peak();
                    if (TestPilot.Instance != null)
                    {
                        TestPilot.Instance.StartCoroutine(Watch(c, kit, p, phase, fired, peak, "_tame"));
                        TestPilot.Instance.StartCoroutine(PilotLegendPower1119.Meter(c, kit.Tag + "_" + phase + "_tame", 3f));
                    }
                    yield return Drive(c, kit, p, phase, foe, fired);
                    peak.Done = true;
                    // Same handshake as in One. If Watch was never started because there is no
                    // test pilot instance, Over is never set and the full eight unscaled seconds
                    // pass.
                    for (var w = 0f; w < 8f && !peak.Over; w += Time.unscaledDeltaTime) yield return null;
                    PilotKit.Cfg("6 - World", "Legendary effects", was ?? "Full");
                    yield return new WaitForSeconds(0.4f);
                }
            }
            finally { _again = false; PilotKit.Cfg("6 - World", "Legendary effects", was ?? "Full"); }
        }

        /// <summary>
        /// Runs one kit from a bare player to cleanup. It equips the pieces, checks set, armour and
        /// powers, and pictures the kit from three sides. Then it drives every phase in Phases
        /// against a tough foe and checks that each listed probe rose. A failed give, set mismatch
        /// or missing foe stops the kit early, leaving cleanup to the next kit's Ready and to
        /// Restore.
        /// </summary>
        private static IEnumerator One(TestPilot.Check c, Kit kit)
        {
            yield return Ready(c);
            var p = PilotKit.Me;
            var worn = new List<ItemDrop.ItemData>();
            foreach (var stem in kit.Wear)
            {
                var item = PilotKit.Give(stem, 1, 1);
                // a pack kit's piece is missing when its pack is not loaded
                if (!c.Expect(item != null, kit.Tag + ": could not give " + stem + " (for a pack kit, run with the new pack in MP_VAULT_PACK)")) continue;
                // Each piece is grown to full and woken before it is equipped.
                LegendGrowth.Set(item, 1f);
                LegendWaking.Wake(p, item);
                p.EquipItem(item, true);
                worn.Add(item);
            }
            // Every missing piece was already reported by the loop; the kit stops only after all
            // pieces were tried.
            if (worn.Count < kit.Wear.Length) yield break;
            // Two seconds pass after equipping before the set bonuses and classes are checked.
            yield return new WaitForSeconds(2f);

            // the pieces must be the kit's own, with the role line's armour
            // and their powers awake
            if (!Ours(c, kit, worn)) yield break;
            Armour(c, kit, p, worn);
            Awake(c, kit, p, worn);

            // the kit from the front, the side and the back
            yield return PilotSoak.Vista("k1119_" + kit.Tag + "_front", Vector3.zero, 0f, 2.1f, 0.15f, c, p.transform);
            yield return PilotSoak.Vista("k1119_" + kit.Tag + "_side", Vector3.zero, 90f, 2.1f, 0.15f, c, p.transform);
            yield return PilotSoak.Vista("k1119_" + kit.Tag + "_back", Vector3.zero, 180f, 2.1f, 0.15f, c, p.transform);

            // A sword and a shield, so the phases have something to swing
            // and to block with.
            var sword = PilotKit.Give(Sword, 1, 1);
            var shield = PilotKit.Give(Shield, 1, 1);
            if (sword != null) p.EquipItem(sword, true);
            if (shield != null) p.EquipItem(shield, true);
            yield return new WaitForSeconds(0.8f);

            // The first foe stands two ahead and is made tough; later phases reuse it or replace
            // it through Fresh.
            var foe = PilotDev5.Foe("Greydwarf_Elite", 2f, 0f);
            if (!c.Expect(foe != null, kit.Tag + ": no foe to fight")) yield break;
            Tough(foe);
            _foe = foe;

            // Maps probe@phase to how much that probe rose in that phase, filled after each phase
            // for every counter Probes returns.
            var fired = new Dictionary<string, int>();
            foreach (var phase in Phases)
            {
                // The probes this phase asks after are watched while it is
                // driven and pictured at their peak.
                var before = Probes(kit);
                Peak peak = null;
                if (TestPilot.Instance != null)
                    if (Wanted(kit, phase).Length > 0 || Array.IndexOf(kit.Shows, phase) >= 0)
                    {
                        peak = new Peak();
                        TestPilot.Instance.StartCoroutine(Watch(c, kit, p, phase, before, peak, ""));
                        // the retaken phases are also metered for three
                        // seconds at the full level
                        if (Array.IndexOf(Retaken, phase) >= 0)
                            TestPilot.Instance.StartCoroutine(PilotLegendPower1119.Meter(c, kit.Tag + "_" + phase + "_full", 3f));
                    }
                yield return Drive(c, kit, p, phase, foe, before);
                if (peak != null)
                {
                    peak.Done = true;
                    // Waits up to eight unscaled seconds for Watch to finish pictures of probes
                    // that rose late in the phase.
                    for (var w = 0f; w < 8f && !peak.Over; w += Time.unscaledDeltaTime) yield return null;
                }
                // a dead foe is replaced before the next phase
                foe = Fresh(foe);
                _foe = foe;
                // what each probe rose by in this phase
                foreach (var entry in Probes(kit))
                {
                    int was; before.TryGetValue(entry.Key, out was);
                    // Example: volley at 3 before the hit phase and 7 after it stores volley@hit
                    // as 4.
                    fired[entry.Key + "@" + phase] = entry.Value - was;
                }
                var fx = 0;
                // The fx rise is recorded for every phase, whatever the kit lists.
                fired.TryGetValue("fx@" + phase, out fx);
                c.Put(kit.Tag + "_fx_" + phase, fx);
            }

            // a probe that may fire in any phase counts what it fired in all of them
            foreach (var entry in kit.Fires)
                if (entry.EndsWith("@any", StringComparison.Ordinal))
                {
                    var probe = entry.Split('@')[0];
                    // Example: trance rising 0 in every phase but 2 in kill stores trance@any as
                    // 2.
                    fired[entry] = Phases.Sum(q => { int n; return fired.TryGetValue(probe + "@" + q, out n) ? n : 0; });
                }

            foreach (var entry in kit.Fires)
            {
                int n;
                fired.TryGetValue(entry, out n);
                c.Put(kit.Tag + "_fired_" + entry, n);
                // Every Fires entry must have risen at least once in its own phase, or across all
                // phases for an any entry.
                c.Expect(n > 0, kit.Tag + ": " + entry + " did not fire");
            }
            c.Put(kit.Tag + "_struck_by_rings", KitRings.Struck);

            // At the Loud level the retaken phases are run again at Tame.
            if (LegendFx.Loud) { yield return Tame(c, kit, p, worn, foe); foe = _foe; }
            if (foe != null) PilotKit.Remove(foe.gameObject);

            // Leaves the player at full health with god mode on and no gear, ready for the next
            // kit.
            p.SetGodMode(true);
            p.SetHealth(p.GetMaxHealth());
            p.UnequipAllItems();
            PilotKit.ClearBag();
            yield return new WaitForSeconds(1f);
        }

        /// <summary>
        /// The order phases are driven in. hurt and low both refill health afterwards, so kill
        /// starts at full health.
        /// </summary>
        private static readonly string[] Phases = { "hit", "secondary", "block", "dodge", "hurt", "low", "kill",
                                                    "hold", "bar" };
        /// <summary>
        /// Undoes the suite's changes to the player and the world. It releases any held test key,
        /// strips gear, ends god mode, stops the forced time of day and clears the forced weather.
        /// It then records KitRings.Waves as rings_rolled.
        /// </summary>
        private static IEnumerator Restore(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            Shortcuts.TestHeld = KeyCode.None;
            p.UnequipAllItems();
            PilotKit.ClearBag();
            p.SetGodMode(false);
            if (EnvMan.instance != null)
            {
                EnvMan.instance.m_debugTimeOfDay = false;
                EnvMan.instance.SetForceEnvironment("");
            }
            var rolled = KitRings.Waves;
            c.Put("rings_rolled", rolled);
            yield return null;
        }
    }
}
