/*
 * Runs the legendary box suite as a chain of timed checks: it makes sure the actor is on land,
 * switches the feature on and picks one untaken legend, then tests base detection, asks the server
 * to lay a box, waits for the chest to rise and checks its light, guards, look, opening and
 * cooldown. The checks hand work to one another through the static fields `_legend`, `_chest` and
 * `_spot`, and `Run` skips the later checks when an earlier one leaves these unset. The private
 * records of `LegendCaches` are read and changed by field name through reflection and Harmony's
 * `Traverse`. When the suite ends it turns ghost mode off, sets day and switches the caches option
 * back off.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    // Legendary boxes: one untaken legend waits for its player, in a chest out in
    // the wilds, with a light burning over it and guards standing by it.
    internal static class PilotLegendBoxes
    {
        /// <summary>
        /// Suite key, used both to register the suite and as the suite name passed with every check
        /// in `Run`.
        /// </summary>
        private const string S = "legendboxes";

        internal static void Register()
        {
            // Indexer assignment, so calling `Register` again replaces the entry rather than
            // adding a second one.
            TestPilot.Suites[S] = Run;
        }

        /// <summary>
        /// Farthest distance in metres a guard may stand from the chest in `Guards`.
        /// </summary>
        private const float Kept = 25f;

        /// <summary>
        /// Chosen by `Ready` and set back to null by `Lay` when no box is laid, which stops `Rise`
        /// from running.
        /// </summary>
        private static Legend _legend;
        /// <summary>
        /// Set by `Rise` once the chest is found in the scene; every check after `Rise` needs it.
        /// </summary>
        private static Container _chest;
        /// <summary>
        /// Set only by `Lay`, and read only by `Rise` and so only after a successful `Lay`.
        /// </summary>
        private static Vector3 _spot;

        private static IEnumerator Run(TestPilot t)
        {
            // Cleared first so a second run cannot reuse the legend or chest of an earlier run.
            _legend = null;
            _chest = null;

            yield return t.Run(S, "on land", c => PilotDev5.OnLand(c), 90f);
            yield return t.Run(S, "boxes on and a legend to hide", c => Ready(c), 180f);
            // `Bases`, `Lay` and `Rise` only run when `Ready` found a legend to hide.
            if (_legend != null)
            {
                yield return t.Run(S, "a player base keeps boxes 100 m away",
                                   c => Bases(c), 30f);
                yield return t.Run(S, "the server lays one box near",
                                   c => Lay(c), 30f);
                // Checked again because `Lay` clears `_legend` when the server lays nothing.
                if (_legend != null)
                yield return t.Run(S, "the box rises with its guards when a player comes",
                                   c => Rise(c), 150f);
            }
            // The remaining checks all use the chest, so they run only when `Rise` found one.
            if (_chest != null)
            {
                yield return t.Run(S, "a calm glow light over the box",
                                   c => Glow(c), 30f);
                yield return t.Run(S, "guards stay within 25 m of the box",
                                   c => Guards(c), 60f);
                yield return t.Run(S, "close shots by day and night",
                                   c => Shots(c), 120f);
                yield return t.Run(S, "opening the box alerts the guards and gives the legend",
                                   c => Open(c), 60f);
                yield return t.Run(S, "the box moves after its cooldown and stays one per legend",
                                   c => Cooldown(c), 200f);
            }

            // Leave the actor as the suite found it.
            Player p = PilotKit.Me;
            // `Ready` turns ghost mode on for the whole suite, so it is turned off here.
            if (p != null) p.SetGhostMode(false);
            PilotDev5.Day();
            // The wait test is the live flag, so the suite ends once the caches read as off.
            yield return PilotKit.ServerCfg("6 - World", "Legendary caches", false,
                                            () => !LegendCaches.On);
        }

        // Switches the feature on through the server config, then waits until every
        // legend is decided and finds an untaken one with a home in this world.
        private static IEnumerator Ready(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // `LegendCaches.LayNear` is called here in this process, which is why a remote session
            // is turned away.
            if (!c.Expect(!PilotKit.Remote, "this suite lays a box through the server, " +
                          "so run it on a local world")) yield break;

            // Each option is passed with a test of its live flag so the change can be seen to take
            // hold.
            yield return PilotKit.ServerCfg("6 - World", "Supporter legendaries in loot", true,
                                            () => SupporterLegendaries.Loot, c);
            yield return PilotKit.ServerCfg("6 - World", "Legendary caches", true,
                                            () => LegendCaches.On, c);

            p.SetGodMode(true);
            // God and ghost mode let the actor walk among the guards while the suite moves it
            // about.
            p.SetGhostMode(true);

            // Eikthyr dead, as a key in the world.
            ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");

            // The claims map is read by name and may be null, in which case no legend counts as
            // claimed.
            var claims = PilotDev5.Get<IDictionary>(typeof(LegendCaches), "Claims");
            // `had` holds this character's finds; `LegendFinds.Owned` looks a legend id up in it.
            string had = LegendFinds.Had(p);
            int homes = 0;
            // Polls every 2 s for up to 150 s, 75 passes in all. Each pass recounts `homes` and
            // picks `_legend` afresh, so only the last pass counts. For example, if one legend is
            // still undecided at 40 s, the loop waits and tries again.
            for (float w = 0f; w < 150f; w += 2f)
            {
                homes = 0;
                bool undecided = false;
                _legend = null;
                foreach (Legend l in SupporterLegendaries.All)
                {
                    // Held legends and legends with no id are passed over, so `_legend.Id` is
                    // never empty later on.
                    if (l == null || l.Held || string.IsNullOrEmpty(l.Id)) continue;
                    if (!LegendRumours.Decided(l))
                    {
                        undecided = true;
                        continue;
                    }
                    if (LegendRumours.Home(l) == null) continue;
                    homes++;
                    // The first legend in `All` order that passes every test wins. `homes` still
                    // counts every legend with a home, taken or not.
                    if (_legend == null &&
                        ZNetScene.instance.GetPrefab(l.Prefab) != null &&
                        !LegendCaches.Marked(p, l.Id) &&
                        !LegendFinds.Owned(had, l.Id) &&
                        (claims == null || !claims.Contains(l.Id)))
                        _legend = l;   // one already claimed by another box is no use
                }
                // The loop stops early only when no legend is still undecided and at least one has
                // a home.
                if (!undecided && homes > 0) break;
                yield return new WaitForSeconds(2f);
            }

            c.Put("legends_with_a_home", homes);
            c.Put("legend", _legend != null ? _legend.Prefab : "none");
            // These expectations do not end the check, so all three results are recorded.
            c.Expect(LegendCaches.On, "Legendary caches did not switch on");
            c.Expect(homes > 0, "no legendary has a home in this world");
            c.Expect(_legend != null, "every legendary with a home was already taken by this character");

            // No Hallow King weapon may have a home of its own.
            int reserved = 0;
            // Counts each pairing of a listed prefab with a legend that has a home, so a prefab
            // found twice in `All` counts twice.
            foreach (string prefab in HallowLegends.Prefabs)
                foreach (Legend l in SupporterLegendaries.All)
                    if (l != null && l.Prefab == prefab && LegendRumours.Home(l) != null)
                        reserved++;
            c.Put("hallow_with_a_home", reserved);
            c.Expect(reserved == 0, reserved + " Hallow King weapons got a box outside the King");
        }

        // A workbench stands for a base: a spot 80 m from it must count as based,
        // one 160 m from it must not.
        private static IEnumerator Bases(TestPilot.Check c)
        {
            Player p = PilotKit.Me;

            // A way from here with no base yet at either spot.
            Vector3 at = PilotKit.Ahead(4f), way = Vector3.zero;
            // Tries eight directions 45° apart, starting along world X. The first one with neither
            // its 80 m spot nor its 160 m spot already based is chosen, so any change after the
            // bench is placed comes from the bench.
            for (int deg = 0; deg < 360; deg += 45)
            {
                Vector3 dir = Quaternion.Euler(0f, deg, 0f) * Vector3.right;
                if (!LegendCaches.Based(at + dir * 80f) &&
                    !LegendCaches.Based(at + dir * 160f)) { way = dir; c.Put("way_deg", deg); break; }
            }
            // `way` stays zero only when every direction failed.
            if (way == Vector3.zero)
            {
                c.Skip("every way from here already has builds or wards within 100 m " +
                       "of the 80 m and 160 m spots, so a workbench here proves nothing");
                yield break;
            }
            GameObject bench = PilotKit.Spawn("piece_workbench", at, 1);
            ZNetView bview = bench != null ? bench.GetComponent<ZNetView>() : null;
            if (!c.Expect(bview != null && bview.IsValid(), "no workbench to stand for a base"))
                yield break;

            // The bench is marked as made by this player, then given a second before `Based` is
            // asked.
            bview.GetZDO().Set(ZDOVars.s_creator, p.GetPlayerID());
            yield return new WaitForSeconds(1f);

            bool near = LegendCaches.Based(at + way * 80f);
            bool far = LegendCaches.Based(at + way * 160f);
            c.Put("based_at_80m", near);
            c.Put("based_at_160m", far);
            // 100 is only recorded here as the clearance being tested; it is not measured.
            c.Put("clear_of_builds", 100f);
            c.Expect(near, "a spot 80 m from a player workbench counts as free");
            c.Expect(!far, "a spot 160 m from the workbench counts as a base");

            // The bench is removed and given a second to go, so later checks do not see a base
            // here.
            PilotKit.Remove(bench);
            yield return new WaitForSeconds(1f);
        }

        // The record the scan keeps for a legend, without naming its type.
        private static object CacheOf(string id)
        {
            // The caches map is keyed by legend id; this returns null when the map is missing or
            // has no entry for `id`.
            var caches = PilotDev5.Get<IDictionary>(typeof(LegendCaches), "Caches");
            return caches != null && caches.Contains(id) ? caches[id] : null;
        }

        private static T Field<T>(object cache, string name)
        {
            // Reads a field by name through Harmony's `Traverse`, so the record's type never has
            // to be named.
            return Traverse.Create(cache).Field(name).GetValue<T>();
        }

        // The server lays the box now; the scan is asked for, not waited on.
        private static IEnumerator Lay(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // A stamp of 0 is taken as no box laid. The record is read back after a one second
            // wait.
            long stamp = LegendCaches.LayNear(_legend, p.transform.position);
            yield return new WaitForSeconds(1f);

            object cache = CacheOf(_legend.Id);
            c.Put("stamp", stamp);
            if (!c.Expect(stamp != 0 && cache != null, "the server laid no box near the player"))
            {
                _legend = null;
                yield break;
            }

            _spot = Field<Vector3>(cache, "Spot");
            float gap = global::Utils.DistanceXZ(_spot, p.transform.position);
            c.Put("spot", _spot.ToString("F0"));
            c.Put("from_player", PilotKit.F(gap));
            // `DistanceXZ` ignores height, so the 30 to 230 m band is measured on the ground
            // plane.
            c.Expect(gap >= 30f && gap <= 230f,
                     "the box lies " + PilotKit.F(gap) + " m away, outside 30 to 230 m");
            c.Expect(!LegendCaches.Based(_spot), "the box lies near a player base");
            // A `None` chest id means the box exists only as a record until a player comes near.
            c.Expect(Field<ZDOID>(cache, "Chest").IsNone(),
                     "the box was raised before any player came near");
        }

        // Clears the spot, comes near, and waits up to a minute for the chest to
        // rise there, marked with its legend and kept in the world save.
        private static IEnumerator Rise(TestPilot.Check c)
        {
            // First moves near the spot and clears a 14 m stage there, keeping the count felled,
            // then steps in close enough to raise the box.
            yield return PilotDev5.TeleportNear(_spot, c, 95f);
            int felled = PilotDragonWire.ClearStage(_spot, 14f);
            c.Put("felled", felled);
            yield return new WaitForSeconds(1f);
            yield return PilotDev5.TeleportNear(_spot, c, 12f);

            object cache = null;
            ZDOID chest = ZDOID.None;
            float waited = 0f;
            // Polls once a second for up to 60 s. It stops when the record holds a chest id and
            // that object is loaded in the scene, so `waited` reads 60 on a timeout.
            while (waited < 60f)
            {
                cache = CacheOf(_legend.Id);
                chest = cache != null ? Field<ZDOID>(cache, "Chest") : ZDOID.None;
                if (!chest.IsNone() &&
                    ZNetScene.instance.FindInstance(chest) != null) break;
                yield return new WaitForSeconds(1f);
                waited += 1f;
            }
            c.Put("waited", waited);

            // The chest is looked up again because the loop may have ended with an id whose object
            // is not yet loaded.
            GameObject chestGo = chest.IsNone() ? null :
                ZNetScene.instance.FindInstance(chest);
            _chest = chestGo != null ? chestGo.GetComponent<Container>() : null;
            if (!c.Expect(_chest != null, "no box rose at the spot")) yield break;

            ZDO zdo = _chest.GetComponent<ZNetView>().GetZDO();
            c.Put("chest_at", _chest.transform.position.ToString("F1"));
            c.Put("chest_key", zdo.GetString("MP_LegendCache", ""));
            c.Put("persistent", zdo.Persistent);
            // The chest's save data must carry the legend id under `MP_LegendCache`.
            c.Expect(zdo.GetString("MP_LegendCache", "") == _legend.Id,
                     "the box is not marked with its legend");
            c.Expect(zdo.Persistent, "the box is not kept in the world save");
            // Within 3 m of the laid spot on the ground plane; height is not compared.
            c.Expect(global::Utils.DistanceXZ(_chest.transform.position, _spot) < 3f,
                     "the box rose away from its spot");
            PilotDev5.Face(PilotKit.Me, _chest.transform.position);
        }

        /// <summary>
        /// Checks the glow light by day: its raw range is 8 within 0.01, its working range is at
        /// most 8.01, it casts no shadows, each colour channel is within 0.02 of the element colour
        /// with alpha left out, and it stands within 2 m of the chest on the ground plane.
        /// </summary>
        private static IEnumerator Glow(TestPilot.Check c)
        {
            PilotDev5.Day();
            yield return new WaitForSeconds(3f);

            Light lamp = LegendBeams.LampOf(_legend.Id);
            if (!c.Expect(lamp != null, "no glow light over the box")) yield break;

            Color want = LegendBeams.ColourOf(_legend);
            c.Put("range", PilotKit.F(lamp.range));
            c.Put("raw_range", PilotKit.F(FxCalm.RawRange(lamp)));
            c.Put("shadows", lamp.shadows);
            c.Put("colour", lamp.color);
            c.Put("element", _legend.Element);
            c.Put("lamp_from_box",
                  PilotKit.F(global::Utils.DistanceXZ(lamp.transform.position,
                                                      _chest.transform.position)));
            c.Expect(Mathf.Abs(FxCalm.RawRange(lamp) - 8f) < 0.01f,
                     "the light range is not 8");
            c.Expect(lamp.range <= 8.01f,
                     "the light reaches " + PilotKit.F(lamp.range) + " m");
            c.Expect(lamp.shadows == LightShadows.None, "the light casts shadows");
            c.Expect(Mathf.Abs(lamp.color.r - want.r) < 0.02f &&
                     Mathf.Abs(lamp.color.g - want.g) < 0.02f &&
                     Mathf.Abs(lamp.color.b - want.b) < 0.02f,
                     "the light is not the colour of the element");
            c.Expect(global::Utils.DistanceXZ(lamp.transform.position,
                                              _chest.transform.position) < 2f,
                     "the light is not over the box");
        }

        /// <summary>
        /// Keeps living non-player characters within `reach` whose save data holds `id` under
        /// `MP_LegendGuard`. Callers pass `_legend.Id`, which `Ready` makes sure is not empty; an
        /// empty id would match every untagged creature, because the key's default is empty.
        /// </summary>
        private static List<Character> GuardsOf(string id, Vector3 at, float reach)
        {
            var ring = new List<Character>();
            var kept = new List<Character>();
            Character.GetCharactersInRange(at, reach, ring);
            foreach (Character ch in ring)
            {
                ZNetView view = ch != null && !ch.IsPlayer() && !ch.IsDead() ?
                    ch.GetComponent<ZNetView>() : null;
                if (view != null && view.IsValid() &&
                    view.GetZDO().GetString("MP_LegendGuard", "") == id)
                    kept.Add(ch);
            }
            return kept;
        }
        

        /// <summary>
        /// After 25 s the search reaches 120 m, well past `Kept`, so a guard that strayed is still
        /// found. A guard counts as held when its `MonsterAI` wander range is at most 8.01 and its
        /// patrol flag is set. The check needs at least two guards, none beyond 25 m, and all of
        /// them held.
        /// </summary>
        private static IEnumerator Guards(TestPilot.Check c)
        {
            Vector3 box = _chest.transform.position;

            // Wait the patrol out, then count and measure what is there now.
            yield return new WaitForSeconds(25f);

            List<Character> kept = GuardsOf(_legend.Id, box, 120f);
            float farthest = 0f;
            int leashed = 0;
            List<string> what = new List<string>();
            foreach (Character ch in kept)
            {
                farthest = Mathf.Max(farthest, global::Utils.DistanceXZ(ch.transform.position, box));
                what.Add(global::Utils.GetPrefabName(ch.gameObject) + " " + ch.GetLevel());
                var ai = ch.GetComponent<MonsterAI>();
                if (ai != null && ai.m_randomMoveRange <= 8.01f &&
                    ch.GetComponent<ZNetView>().GetZDO().GetBool(ZDOVars.s_patrol))
                    leashed++;
            }

            c.Put("guards", kept.Count);
            c.Put("names", string.Join(", ", what));
            c.Put("farthest_m", PilotKit.F(farthest));
            c.Put("leashed", leashed);
            c.Expect(kept.Count >= 2, "only " + kept.Count + " guards rose");
            c.Expect(farthest <= Kept, "a guard wandered " + PilotKit.F(farthest) +
                                     " m from the box");
            c.Expect(leashed == kept.Count, leashed + " of " + kept.Count +
                                          " guards are held to the box");
        }

        // Close shots of the chest and its guards, by day and by night.
        private static IEnumerator Shots(TestPilot.Check c)
        {
            Vector3 box = _chest.transform.position;

            PilotDev5.Day();
            yield return new WaitForSeconds(3f);
            Light lamp = LegendBeams.LampOf(_legend.Id);
            // -1 stands for no lamp, which makes the brightness test below fail.
            float day = lamp != null ? FxCalm.RawIntensity(lamp) : -1f;
            yield return PilotSoak.Vista("legendbox_day_close", box + Vector3.up * 0.6f, 35f, 5f, 1.8f, c);
            yield return PilotSoak.Vista("legendbox_day_guards", box + Vector3.up * 1.5f, 200f, 16f, 6f, c);

            // Debug time 0 is midnight. The lamp is fetched again after the wait in case it was
            // replaced.
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0f;
            yield return new WaitForSeconds(4f);
            lamp = LegendBeams.LampOf(_legend.Id);
            float night = lamp != null ? FxCalm.RawIntensity(lamp) : -1f;
            yield return PilotSoak.Vista("legendbox_night_close", box + Vector3.up * 0.6f, 35f, 5f, 1.8f, c);
            yield return PilotSoak.Vista("legendbox_night_guards", box + Vector3.up * 1.5f, 200f, 16f, 6f, c);

            PilotDev5.Day();
            c.Put("light_day", PilotKit.F(day));
            c.Put("light_night", PilotKit.F(night));
            // Passes only when both readings are positive and the night one is the larger.
            c.Expect(day > 0f && night > day, "the light is not dimmer by day than at night");
            yield return new WaitForSeconds(2f);
        }

        // How many of the wanted legend lies there, inside or piled around the chest.
        private static int Count(Vector3 at)
        {
            // Adds the stack sizes of chest items whose drop prefab is the legend, then adds one
            // for each collider within 6 m whose parent `ItemDrop` is the legend. For example, one
            // copy in the chest and none on the ground gives 1.
            int found = 0;
            Inventory i = _chest != null ? _chest.GetInventory() : null;
            if (i != null)
                foreach (var it in i.GetAllItems())
                    if (it != null && it.m_dropPrefab != null &&
                        it.m_dropPrefab.name == _legend.Prefab) found += it.m_stack;
            foreach (Collider col in Physics.OverlapSphere(at, 6f))
            {
                ItemDrop drop = col != null ? col.GetComponentInParent<ItemDrop>() : null;
                if (drop != null && global::Utils.GetPrefabName(drop.gameObject) == _legend.Prefab)
                    found++;
            }
            return found;
        }

        private static IEnumerator Open(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            Vector3 box = _chest.transform.position;
            // The count before opening is the baseline, so the test holds whatever the chest held
            // already.
            int before = Count(box);

            InventoryGui.instance.Show(_chest, 1);
            yield return new WaitForSeconds(1.5f);

            int alerted = 0;
            // Guards are polled for alertness 1.5 s after the chest is shown.
            var guards = GuardsOf(_legend.Id, box, 60f);
            foreach (Character g in guards)
            {
                BaseAI ai = g.GetBaseAI();
                if (ai != null && ai.IsAlerted()) alerted++;
            }
            yield return new WaitForSeconds(2f);
            int after = Count(box);
            InventoryGui.instance.Hide();

            c.Put("guards", guards.Count);
            c.Put("alerted", alerted);
            c.Put("before", before);
            c.Put("after", after);
            c.Put("marked", LegendCaches.Marked(p, _legend.Id));
            c.Expect(alerted > 0, "no guard was alerted when the box opened");
            // Exactly one more copy must turn up, inside the chest or on the ground around it.
            c.Expect(after == before + 1, "opening the box gave " + (after - before) + " legendaries");
            c.Expect(LegendCaches.Marked(p, _legend.Id), "the character does not remember taking this legend");

            // A second open must not give a second copy.
            yield return new WaitForSeconds(6f);
            InventoryGui.instance.Show(_chest, 1);
            yield return new WaitForSeconds(3f);
            int again = Count(box);
            InventoryGui.instance.Hide();
            c.Put("after_second_open", again);
            c.Expect(again == after, "opening the box again gave another copy");
        }

        // Once its days are up, the box must be laid again elsewhere, leaving
        // neither the old box nor its guards behind.
        //
        // The days are passed by setting the record's day back past the cooldown.
        private static IEnumerator Cooldown(TestPilot.Check c)
        {
            // The stamp, chest id and spot are noted first so any move can be told apart from the
            // old box.
            object cache = CacheOf(_legend.Id);
            if (!c.Expect(cache != null, "the box record is gone")) yield break;
            long stamp = Field<long>(cache, "Stamp");
            ZDOID chest = Field<ZDOID>(cache, "Chest");
            Vector3 spot = Field<Vector3>(cache, "Spot");

            // After 12 s the stamp must still match, which shows the box stays put until its days
            // are up.
            yield return new WaitForSeconds(12f);
            cache = CacheOf(_legend.Id);
            bool heldEarly = cache != null && Field<long>(cache, "Stamp") == stamp;
            c.Put("held_before_cooldown", heldEarly);
            c.Expect(heldEarly, "the box moved before its days were up");

            int day = EnvMan.instance.GetDay();
            // Sets the record's day one day past the cooldown. For example, on day 40 with `Days`
            // at 3 it becomes 36, which is 4 days ago.
            Traverse.Create(cache).Field("Day").SetValue(day - LegendCaches.Days - 1);

            float waited = 0f;
            // Polls every 2 s for up to 150 s, stopping once the record is gone or carries a new
            // stamp.
            while (waited < 150f)
            {
                cache = CacheOf(_legend.Id);
                if (cache == null || Field<long>(cache, "Stamp") != stamp) break;
                yield return new WaitForSeconds(2f);
                waited += 2f;
            }
            yield return new WaitForSeconds(2f);
            c.Put("waited", waited);

            cache = CacheOf(_legend.Id);
            // The move counts only when a record is there with a new stamp; a record that is only
            // gone does not pass.
            bool moved = cache != null && Field<long>(cache, "Stamp") != stamp;
            if (!c.Expect(moved, "the box was not laid again after its days were up")) yield break;

            Vector3 newSpot = Field<Vector3>(cache, "Spot");
            c.Put("moved_m", PilotKit.F(global::Utils.DistanceXZ(newSpot, spot)));
            // The new spot must be at least 60 m from the old one on the ground plane.
            c.Expect(global::Utils.DistanceXZ(newSpot, spot) >= 60f,
                     "the box was laid again where it stood");

            // The old box is taken away, not left standing as well.
            ZDO old_zdo = ZDOMan.instance.GetZDO(chest);
            c.Put("old_box_left", old_zdo != null && old_zdo.IsValid());
            c.Expect(old_zdo == null || !old_zdo.IsValid(), "the old box was left behind");
            // No guard tagged for this legend may remain within 80 m of the old spot.
            int oldGuards = GuardsOf(_legend.Id, spot, 80f).Count;
            c.Put("old_guards_left", oldGuards);
            c.Expect(oldGuards == 0, oldGuards + " old guards were left at the old spot");

            int boxes = 0;
            // Counts every record whose `Id` is this legend; exactly one must remain.
            foreach (object o in PilotDev5.Get<IDictionary>(typeof(LegendCaches), "Caches").Values)
                if (Field<string>(o, "Id") == _legend.Id) boxes++;
            c.Put("boxes_for_this_legend", boxes);
            c.Expect(boxes == 1, boxes + " boxes stand for one legend");
        }
    }
}
