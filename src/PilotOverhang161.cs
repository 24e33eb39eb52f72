using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The drill for "install a mod and play": "Sturdy steep beams" hands a beam
    /// on a 67 degree roof cut the same steep-beam support a 30 to 60 degree one
    /// gets, so they count as standing support, and while BrivovelBetterBuild is
    /// around that support belongs to its "Sturdy supports", so this setting
    /// steps out of its way.
    /// </summary>
    internal static class PilotOverhang161
    {
        private const string S = "overhang161";
        private const string Section = "3 - Building";
        private const string Key = "Sturdy steep beams";

        internal static void Register() => TestPilot.Suites[S] = All;

        private static IEnumerator All(TestPilot t)
        {
            yield return t.Run(S, "a roof overhang on 67 degree beams stands through a zone unload and reload", c =>
                Reload(c), 300f);
            yield return t.Run(S, "sturdy steep beams sits out while BrivovelBetterBuild replaces support, and the saved setting stays", c =>
                Aside(c));
            // Turns the setting off after both checks run, whatever they found, so the suite
            // leaves it as it was.
            PilotKit.Cfg(Section, Key, false);
        }

        private static readonly MethodInfo SupportOf = AccessTools.Method(typeof(WearNTear), "GetSupport");
        private static readonly MethodInfo MaterialOf = AccessTools.Method(typeof(WearNTear), "GetMaterialProperties");

        // the pile holding up the running minimum, after the setting has had its say
        private static float Support(WearNTear wear) =>
            wear != null && SupportOf != null ? (float)SupportOf.Invoke(wear, null) : -1f;

        // The minimum support of a piece's material is output two of
        // GetMaterialProperties.
        private static float Least(WearNTear wear)
        {
            if (wear == null || MaterialOf == null) return -1f;
            var a = new object[] { 0f, 0f, 0f, 0f };
            MaterialOf.Invoke(wear, a);
            // GetMaterialProperties fills four out parameters into this array, and index 1 holds
            // the minimum support.
            return (float)a[1];
        }

        /// <summary>
        /// A pole, a 67 degree beam and a roof, with three more roof sections hung
        /// off the first. The area goes away by a teleport far off and comes back.
        /// Every piece that stood before has to still be standing and never drop
        /// below its minimum support while the area is loaded, and a stone wall
        /// nobody built, hanging in the air, has to crumble.
        /// </summary>
        private static IEnumerator Reload(TestPilot.Check c)
        {
            yield return PilotDev5.OnLand(c);
            var pl = PilotKit.Me;
            if (!c.Expect(pl != null, "no player")) yield break;
            PilotKit.Cfg(Section, Key, true);
            var origin = pl.transform.position;
            var site = PilotKit.Ahead(8f, 0f);
            ZoneSystem.instance.GetSolidHeight(site, out var ground, 1000);
            site.y = ground;

            var made = new GameObject[3];
            yield return PilotBuilding161.Stack("wood_pole2", "wood_beam_67", site, ground, made);
            if (!c.Expect(made.All(g => g != null), "could not place the pole, beam and roof")) yield break;
            var roofs = new List<GameObject>(made);
            // One roof's step along its slope, from one edge to the other, nudged 3 cm down so
            // each added section overlaps the one before and can rest on it.
            var drop = PilotBuilding161.Edge(made[2], true) - PilotBuilding161.Edge(made[2], false) - Vector3.up * 0.03f;
            for (var i = 1; i <= 3; i++)
            {
                var g = PilotKit.Spawn("wood_roof", made[2].transform.position + drop * i, 1);
                if (g != null) roofs.Add(g);
            }
            // Gives the support pass time to settle before the values taken as "before" are read.
            yield return new WaitForSeconds(40f);

            var ids = new List<ZDOID>();
            var names = new List<string>();
            var before = new Dictionary<ZDOID, float>();
            foreach (var g in roofs)
            {
                var zn = g != null ? g.GetComponent<ZNetView>() : null;
                // A roof that is already gone is listed by name only, and its id is left out so
                // the checks after the reload never look for it.
                if (zn == null || !zn.IsValid()) { names.Add("gone"); continue; }
                var wear = g.GetComponent<WearNTear>();
                var id = zn.GetZDO().m_uid;
                ids.Add(id);
                before[id] = Support(wear);
                names.Add(Utils.GetPrefabName(g) + " " + PilotKit.F(Support(wear)) + "/" + PilotKit.F(Least(wear)));
            }
            c.Put("before", string.Join(", ", names.ToArray()));
            c.Put("standing_before", ids.Count + " of " + roofs.Count);
            // Only the pole, beam and first roof have to stand; the three extra sections may fall
            // without ending the run.
            if (!c.Expect(made.All(g => g != null), "the pole, beam and first roof did not stand before the reload")) yield break;

            // Teleports 1500 by 400 units away, far enough for the building's area to unload.
            yield return PilotDev5.TeleportNear(origin + new Vector3(1500f, 0f, 400f), c, 8f);
            const float Limit = 40f;
            var waited = 0f;
            // Polls every half second for up to 40 s until every roof reference is null, which is
            // how Unity reports the instances destroyed when the area unloads.
            for (; waited < Limit && roofs.Any(g => g != null); waited += 0.5f)
                yield return new WaitForSeconds(0.5f);
            c.Put("unloaded", (!roofs.Any(g => g != null)).ToString() + " after " + PilotKit.F(waited) + " s");
            c.Expect(!roofs.Any(g => g != null), "the pieces never unloaded");

            // Comes back 8 units to one side of the starting point, so the building's area loads
            // again.
            yield return PilotDev5.TeleportNear(origin - new Vector3(8f, 0f, 0f), c, 8f);

            // a piece nobody owns, hanging in the air with nothing under it. It
            // sits past the roof sections so no roof becomes the support that
            // saves it.
            var orphan = PilotKit.Spawn("stone_wall_1x1", site + Vector3.up * 25f + Vector3.right * 6f, 1);

            // the support each piece has while the area is loaded, sampled for the
            // whole window, so a collapse is a low value in it and not something
            // missed between two widely spaced looks.
            var lowest = ids.ToDictionary(id => id, _ => float.MaxValue);
            var clean = new Dictionary<ZDOID, float>();
            var names2 = new Dictionary<ZDOID, string>();
            const float Window = 48f;
            // Samples every quarter second across 48 s, so a collapse shows up as a low value in
            // the minimum rather than falling between two widely spaced looks.
            for (var sampled = 0f; sampled < Window; sampled += 0.25f)
            {
                foreach (var id in ids)
                {
                    var g = ZNetScene.instance.FindInstance(id);
                    var wear = g != null ? g.GetComponent<WearNTear>() : null;
                    if (wear == null) continue;
                    names2[id] = Utils.GetPrefabName(g);
                    clean[id] = Least(wear);
                    lowest[id] = Mathf.Min(lowest[id], Support(wear));
                }
                yield return new WaitForSeconds(0.25f);
            }

            var after = new List<string>();
            var fell = 0;
            var dropped = 0;
            foreach (var id in ids)
            {
                // A piece counts as standing only if both its saved record and a live instance
                // exist; a record without an instance after the window means it never came back.
                var exists = ZDOMan.instance.GetZDO(id) != null && ZNetScene.instance.FindInstance(id) != null;
                var g = ZNetScene.instance.FindInstance(id);
                var support = g != null ? Support(g.GetComponent<WearNTear>()) : -1f;
                var nm = names2.TryGetValue(id, out var one) ? one : "?";
                after.Add(nm + (exists ? " " + PilotKit.F(support) + " lowest " + PilotKit.F(lowest[id]) : " fell"));
                if (!exists) fell++;
                else if (clean.TryGetValue(id, out var capacity) && lowest[id] < capacity) dropped++;
                // A fall of more than half a unit from the value before the reload is recorded for
                // diagnosis but does not fail the check.
                if (exists && support < before[id] - 0.5f) c.Put("lower_" + nm + "_" + id.ID, PilotKit.F(before[id]) + " before, " + PilotKit.F(support) + " after");
            }
            c.Put("after", string.Join(", ", after.ToArray()));
            var alone = orphan == null;
            c.Put("unowned_piece_in_the_air_fell", alone);
            c.Expect(fell == 0, fell + " piece(s) that stood before the reload fell after it");
            c.Expect(dropped == 0, dropped + " piece(s) dropped below their minimum support while the area loaded");
            c.Expect(alone, "a stone wall nobody built, hanging in the air, did not crumble");
            foreach (var id in ids) PilotKit.Remove(ZNetScene.instance.FindInstance(id));
            PilotKit.Remove(orphan);
            PilotKit.Cfg(Section, Key, false);
        }

        /// <summary>
        /// "Sturdy steep beams" and BrivovelBetterBuild's "Sturdy supports" both
        /// change what carries what. The setting has to sit out while the other
        /// mod is around, and the player's own saved value has to survive it.
        /// PretendFor stands where the live mod is, the name is the row the
        /// repair menu prints, and the player's own setting is read around them.
        /// </summary>
        private static void Aside(TestPilot.Check c)
        {
            var def = new ConfigDefinition(Section, Key);
            PilotKit.Cfg(Section, Key, true);
            // The finally block clears the pretended mod and turns the setting off even if a check
            // throws, so neither leaks into later suites.
            try
            {
                var on = SteepBeams.On;
                StepAside.PretendFor("steep_beams", true);
                var offWhileAside = SteepBeams.On;
                // Reads the stored config entry directly, so a player's saved true must survive
                // while the live switch reads off.
                var saved = Plugin.Settings.ContainsKey(def) && (bool)Plugin.Settings[def].BoxedValue;
                var aside = StepAside.AsideMod("steep_beams");
                var name = Loc.T("rest_aside_steep_beams", System.Array.Empty<object>());
                StepAside.PretendFor("steep_beams", false);
                var onAfter = SteepBeams.On;
                c.Put("on_before", on);
                c.Put("on_while_aside", offWhileAside);
                c.Put("saved_while_aside", saved);
                c.Put("aside_for", aside ?? "none");
                c.Put("feature_name", name);
                c.Put("on_after", onAfter);
                c.Put("better_build_replaces_here", SteepBeams.BetterBuildReplaces());
                c.Expect(on, "the setting did not turn on");
                c.Expect(!offWhileAside, "sturdy steep beams kept running while the other mod replaces support");
                c.Expect(saved, "the player's saved setting was switched off");
                c.Expect(aside != null, "the step aside was not listed");
                // A name that still starts with the lookup key means no translation was found.
                c.Expect(!string.IsNullOrEmpty(name) && !name.StartsWith("rest_aside_"), "the step aside has no name in the player's language");
                c.Expect(onAfter, "sturdy steep beams did not come back once the other mod was gone");
            }
            finally
            {
                // Clearing it again here is harmless after the normal path and covers an exception
                // thrown between the two calls.
                StepAside.PretendFor("steep_beams", false);
                PilotKit.Cfg(Section, Key, false);
            }
        }
    }
}
