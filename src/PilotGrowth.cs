/*
 * Runs an in-game check of how a hatched dragon grows: an egg goes into an incubator, hatches,
 * goes hungry, is fed, and is pushed through each size up to full grown. All queues the steps
 * through TestPilot.Run one after another, and they share the static fields below, so each step
 * relies on an earlier one having set them. A step that finds them unset fails its Expect and
 * stops early. Most steps write clocks straight onto the incubator's or whelp's ZDO instead of
 * waiting in real time, then record values with Put, assert with Expect and photograph the result
 * through PilotSoak.Vista.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using CysaRa.Content;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Pilot: how a raised dragon grows, checked inside the running game.
    /// It lays a test egg into its own incubator, warms it, waits for it to hatch,
    /// goes hungry and refuses to grow, is fed and grows, then sits in front of the
    /// dragon at each growth size and in the full-grown size, taking pictures of
    /// each, including the hover text that tells the player what it is doing.
    /// </summary>
    internal static class PilotGrowth
    {
        /// <summary>
        /// Suite key, used both to register All and to label every step's results.
        /// </summary>
        private const string S = "growth";
        /// <summary>
        /// Set by Place and read by most later steps; All removes it and nulls it at the end.
        /// </summary>
        private static GameObject _station;
        private static DragonIncubatorSpot _spot;
        /// <summary>
        /// Chosen in Ready and read by Warm, Hatch and Grown; All does not null it at the end.
        /// </summary>
        private static WildDragonKind _kind;
        /// <summary>
        /// Found in Hatch by prefab name and distance; Feeding, Stages, Grown and Frame all work on
        /// it.
        /// </summary>
        private static GameObject _whelp;

        /// <summary>
        /// Assigning by key replaces any earlier entry under "growth", so registering twice leaves
        /// one suite.
        /// </summary>
        internal static void Register() { TestPilot.Suites[S] = All; }

        private static IEnumerator All(TestPilot t)
        {
            PilotDev5.Day();
            // Each step is awaited before the next starts, and the order matters: Warm needs the
            // spot from Place, Hatch needs the laid egg, and the growth steps need the whelp from
            // Hatch.
            yield return t.Run(S, "settings on and the Forest egg", Ready, 60f);
            yield return t.Run(S, "incubator placed on land", Place, 150f);
            yield return t.Run(S, "egg laid, fuel in, egg warm", Warm, 60f);
            yield return t.Run(S, "the whelp hatches", Hatch, 60f);
            yield return t.Run(S, "a hungry whelp does not grow, a fed one does", Feeding, 60f);
            yield return t.Run(S, "each growth stage is bigger", Stages, 120f);
            yield return t.Run(S, "the grown dragon", Grown, 60f);

            // _whelp is null here if Hatch found no whelp, so it is only removed when one exists.
            if (_whelp != null) { PilotKit.Remove(_whelp); }
            PilotKit.Remove(_station);
            _whelp = null; _station = null; _spot = null;
        }

        /// <summary>
        /// Null when there is no spot, the spot has no view, or the view is not valid; otherwise
        /// the incubator's networked data, where egg, warmth and fuel are kept.
        /// </summary>
        private static ZDO Zdo
        {
            get
            {
                return _spot == null || _spot.View == null || !_spot.View.IsValid()
                    ? null : _spot.View.GetZDO();
            }
        }

        /// <summary>
        /// The whelp's networked data, which holds its grown clock and last feeding time; null
        /// under the same conditions as Zdo.
        /// </summary>
        private static ZDO WhelpZdo
        {
            get
            {
                ZNetView view = _whelp != null ? _whelp.GetComponent<ZNetView>() : null;
                return view == null || !view.IsValid() ? null : view.GetZDO();
            }
        }

        /// <summary>
        /// Each ServerCfg call is given a section, a key, a value and a check on the matching
        /// feature flag.
        /// </summary>
        private static IEnumerator Ready(TestPilot.Check c)
        {
            yield return PilotKit.ServerCfg("0 - Features", "Wild dragons", true,
                delegate { return WildDragons.On; }, c);
            yield return PilotKit.ServerCfg("0 - Features", "Baby dragons", true,
                delegate { return WildDragonBabies.On; }, c);
            yield return PilotKit.ServerCfg("0 - Features", "Dragon raising", false,
                delegate { return !DragonRaise.On; }, c);
            c.Expect(!DragonRaise.On, "Dragon raising is still on, so the old quick growth is not what runs");
            yield return PilotKit.ServerCfg("0 - Features", "Dragon egg incubator", true,
                delegate { return DragonIncubator.On; }, c);
            c.Expect(DragonIncubator.Growing, "the incubator or Baby dragons did not turn on");

            // The first kind is the test dragon, so Kinds needs at least one entry or this
            // indexing throws.
            _kind = WildDragons.Kinds[0];
            EggGrow grow = DragonIncubator.GrowOf(_kind.Egg);
            c.Put("egg", _kind.Egg);
            c.Put("whelp_prefab", grow != null && grow.m_grownPrefab != null ? grow.m_grownPrefab.name : "none");
            c.Put("egg_grow_time_s", grow != null ? grow.m_growTime : 0f);
            c.Put("fuel_seconds_each", DragonIncubator.PerFuel);
            // Matches the per-stage step that Stages uses to set the grown clock.
            c.Put("stage_time_s", 1800f);
            c.Put("grow_time_s", WildDragonBabies.GrowTime);
            c.Put("stage_scales", string.Join(", ", Scales()));
            c.Put("eats", string.Join(", ", WildDragonBabies.FoodOf(_kind.Key)));
            c.Expect(grow != null && grow.m_grownPrefab != null, "the Forest egg has no whelp to hatch into");
            c.Expect(grow == null || grow.m_grownPrefab == null || grow.m_grownPrefab.GetComponent<WhelpGrowth>() != null,
                "the whelp prefab has no growth");
        }

        /// <summary>
        /// Formats every stage scale with PilotKit.F for the report, keeping the order of
        /// StageScales.
        /// </summary>
        private static string[] Scales()
        {
            string[] all = new string[WildDragonBabies.StageScales.Length];
            for (int i = 0; i < all.Length; i++)
            {
                all[i] = PilotKit.F(WildDragonBabies.StageScales[i]);
            }
            return all;
        }

        // The player on land, with the incubator standing a few steps ahead and facing back.
        private static IEnumerator Place(TestPilot.Check c)
        {
            yield return PilotDev5.OnLand(c);
            Player player = PilotKit.Me;
            PilotKit.ClearBag();
            PilotDev5.ClearAround(player.transform.position, 30f, player);

            Vector3 base_ = PilotKit.Ahead(4f, 0f);
            _station = PilotKit.Spawn("MP_DragonIncubator", base_, 1);
            // Expect returns whether the condition held, which is used here to end the step early.
            if (!c.Expect(_station != null, "no MP_DragonIncubator prefab"))
            {
                yield break;
            }
            // Turns the incubator toward the player's position, horizontal tilt included.
            _station.transform.rotation = Quaternion.LookRotation(player.transform.position - base_);
            // Gives the spawned incubator time to come up before its components are read.
            yield return new WaitForSeconds(2f);

            _spot = _station.GetComponent<DragonIncubatorSpot>();
            c.Put("spot", _spot != null);
            c.Expect(_spot != null && _station.GetComponent<Fireplace>() != null,
                "the incubator is missing its fire or its own part");
            PilotKit.Aim(_station.transform.position - player.transform.position);
        }

        /// <summary>
        /// Lays an egg, feeds wood, makes sure the fire burns, then checks that the egg's warmth
        /// rises while it does.
        /// </summary>
        private static IEnumerator Warm(TestPilot.Check c)
        {
            if (!c.Expect(_spot != null && _kind != null, "nothing to test"))
            {
                yield break;
            }
            Player player = PilotKit.Me;
            ItemDrop.ItemData egg = PilotKit.Give(_kind.Egg, 1, 1);
            c.Expect(egg != null, "could not give " + _kind.Egg);
            _spot.Lay(player, egg);
            yield return new WaitForSeconds(2f);
            ZDO zdo = Zdo;
            c.Put("laid", zdo.GetString(DragonIncubator.EggHash, ""));
            c.Expect(zdo.GetString(DragonIncubator.EggHash, "") == _kind.Egg, "the egg did not go into the incubator");

            PilotKit.Give("Wood", 5, 1);
            // Five wood are given and four fed, half a second apart, each time with the first fuel
            // found in the bag.
            for (int i = 0; i < 4; i++)
            {
                DragonIncubator.Feed(_spot, player, DragonIncubator.FirstFuel(PilotKit.Bag));
                yield return new WaitForSeconds(0.5f);
            }
            yield return new WaitForSeconds(2f);
            // If feeding did not light the fire, the player lights it once by hand.
            if (!_spot.Fire.IsBurning())
            {
                _spot.Fire.Interact(player, false, false);
                yield return new WaitForSeconds(2f);
            }
            float before = zdo.GetFloat(DragonIncubator.WarmHash, 0f);
            yield return new WaitForSeconds(6f);
            float after = zdo.GetFloat(DragonIncubator.WarmHash, 0f);
            c.Put("fuel", PilotKit.F(zdo.GetFloat(ZDOVars.s_fuel, 0f)));
            c.Put("burning", _spot.Fire.IsBurning());
            c.Put("warm_before", PilotKit.F(before));
            c.Put("warm_after", PilotKit.F(after));
            c.Put("hover", PilotKit.Plain(DragonIncubator.Status(_spot, true)));
            c.Expect(_spot.Fire.IsBurning(), "the fire did not light");
            // Six real seconds pass between the two readings, so warmth must rise by more than 3;
            // for example, from 10 it must reach at least 13.1.
            c.Expect(after > before + 3f, "the egg did not warm while the fire burned");

            Transform spotPoint = _station.transform.Find("MP_IncubatorEggSpot");
            // Falls back to one metre above the incubator's base when the egg spot child is
            // missing.
            Vector3 focus = spotPoint != null ? spotPoint.position : _station.transform.position + Vector3.up;
            // Shot from 4.5 m away and 1.2 m up, on the far side of the egg as seen from the
            // player.
            yield return PilotSoak.Vista("growth_egg_warm", focus, Away(focus), 4.5f, 1.2f, c);
        }

        /// <summary>A bearing that puts the camera on the far side of <paramref name="focus"/>, seen from the player.</summary>
        private static float Away(Vector3 focus)
        {
            Vector3 toCam = focus - PilotKit.Me.transform.position;
            toCam.y = 0f;
            // Below 0.1 m of horizontal distance the direction cannot be normalised usefully, so
            // the bearing falls back to 0.
            return toCam.sqrMagnitude > 0.01f ? Quaternion.LookRotation(toCam.normalized).eulerAngles.y : 0f;
        }

        /// <summary>Everything drawn on <paramref name="go"/>, as one box in the world.</summary>
        private static Bounds Box(GameObject go)
        {
            // A half-metre box just above the object's position is used when it has no enabled
            // renderer.
            Bounds box = new Bounds(go.transform.position + Vector3.up * 0.3f, Vector3.one * 0.5f);
            bool first = false;
            foreach (Renderer shape in go.GetComponentsInChildren<Renderer>())
            {
                // Disabled renderers and particle effects are skipped so they do not widen the
                // measured size.
                if (shape == null || !shape.enabled || shape is ParticleSystemRenderer)
                {
                    continue;
                }
                // The first counted renderer replaces the fallback box instead of being merged
                // with it, so the fallback never inflates the result.
                if (!first) { box = shape.bounds; first = true; }
                else { box.Encapsulate(shape.bounds); }
            }
            return box;
        }

        /// <summary>
        /// Photographs the dragon at its current size. Turns it to face the camera's
        /// side so its face has light on it, keeps it from pacing away, and reads its
        /// size off what is drawn.
        /// </summary>
        private static IEnumerator Frame(string name, TestPilot.Check c)
        {
            if (_whelp == null)
            {
                yield break;
            }
            // The camera bearing follows the sun so the dragon is not backlit.
            float turn = PilotSoak.SunYaw(0f);
            BaseAI ai = _whelp.GetComponent<BaseAI>();
            // The AI's earlier enabled state is remembered so it can be restored after the
            // picture.
            bool aiWas = ai != null && ai.enabled;
            if (ai != null) { ai.enabled = false; }
            // Turning 45 degrees off the camera bearing gives the three-quarter front view named
            // in the shot text.
            Quaternion face = Quaternion.Euler(0, turn - 45f, 0);
            Vector3 at = _whelp.transform.position;
            // Stand it on its own feet, clear of the station and the wood pile.
            if (_station != null)
            {
                Vector3 away = _whelp.transform.position - _station.transform.position;
                away.y = 0f;
                if (away.sqrMagnitude < 0.01f)
                {
                    // If the whelp stands exactly on the incubator there is no direction away from
                    // it, so the player's facing is used instead.
                    away = PilotKit.Me.transform.forward;
                }
                away.Normalize();
                // The whelp is moved 9 m from the incubator along the flattened direction away
                // from it.
                at = _station.transform.position + away * 9f;
                float h;
                if (ZoneSystem.instance.GetSolidHeight(at, out h, 1000))
                {
                    // When solid ground is found, the whelp is set 0.2 m above it; otherwise it
                    // keeps the height it had.
                    at.y = h + 0.2f;
                }
            }
            _whelp.transform.position = at;
            _whelp.transform.rotation = face;
            Rigidbody body = _whelp.GetComponent<Rigidbody>();
            if (body != null)
            {
                // The rigidbody is moved and stopped too, so physics does not carry it back or
                // keep it sliding.
                body.position = at;
                body.rotation = face;
                body.linearVelocity = Vector3.zero;
            }
            Character beast = _whelp.GetComponent<Character>();
            if (beast != null)
            {
                beast.SetMoveDir(Vector3.zero);
                // Set again after the settle: something else may turn it back in the meantime.
                beast.SetLookDir(face * Vector3.forward, 0f);
            }
            yield return new WaitForSeconds(1.5f);
            if (beast != null)
            {
                beast.SetLookDir(face * Vector3.forward, 0f);
            }
            _whelp.transform.rotation = face;

            // The camera backs off with the dragon while keeping the same gap above it and
            // its place across the frame, so all sizes line up.
            Bounds box = Box(_whelp);
            float length = Mathf.Max(box.size.x, box.size.y, box.size.z);
            // Camera distance grows with the largest side: a 2 m dragon gives 1.5 + 3.2 = 4.7 m
            // and 3.76 m up, a 0.5 m one is clamped to 3 m and 2.4 m up, and a 12 m one is clamped
            // to 20 m and 9 m up.
            float fit = Mathf.Clamp(1.5f + length * 1.6f, 3f, 20f);
            float up = Mathf.Clamp(fit * 0.8f, 2.2f, 9f);
            c.Put("size_" + name, PilotKit.F(box.size.x) + " x " + PilotKit.F(box.size.y) + " x " + PilotKit.F(box.size.z));
            c.Put("shot_" + name, "three quarter front view, sun behind the camera, " +
                PilotKit.F(fit) + " m away, " + PilotKit.F(up) + " m up");
            yield return PilotSoak.Vista("growth_" + name, box.center, turn, fit, up, c);

            // The AI is only turned back on if the whelp still exists after the shot.
            if (ai != null && _whelp != null) { ai.enabled = aiWas; }
        }

        private static IEnumerator Hatch(TestPilot.Check c)
        {
            ZDO zdo = Zdo;
            if (!c.Expect(zdo != null && _kind != null, "nothing to test"))
            {
                yield break;
            }
            EggGrow grow = DragonIncubator.GrowOf(_kind.Egg);
            string whelpName = grow.m_grownPrefab.name;
            // Fuel is topped up and warmth is set to 3 s short of the egg's grow time, so hatching
            // comes within seconds instead of the full time.
            zdo.Set(ZDOVars.s_fuel, 5f);
            zdo.Set(DragonIncubator.WarmHash, Mathf.Max(0f, grow.m_growTime - 3f));
            // Polls every half second, for at most 20 s, until the incubator's egg string is
            // empty, which is what the incubator shows once the egg has hatched.
            for (float waited = 0f; waited < 20f && !string.IsNullOrEmpty(zdo.GetString(DragonIncubator.EggHash, "")); waited += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
            }
            yield return new WaitForSeconds(2f);

            // Any character with the whelp prefab's name within 6 m of the incubator counts; if
            // several match, the last one in the list is kept.
            foreach (Character beast in Character.GetAllCharacters())
            {
                if (beast != null
                    && Utils.GetPrefabName(beast.gameObject) == whelpName
                    && Vector3.Distance(beast.transform.position, _station.transform.position) < 6f)
                {
                    _whelp = beast.gameObject;
                }
            }
            c.Put("whelp", whelpName);
            c.Put("hatched", _whelp != null);
            c.Put("incubator_empty", string.IsNullOrEmpty(zdo.GetString(DragonIncubator.EggHash, "")));
            c.Expect(string.IsNullOrEmpty(zdo.GetString(DragonIncubator.EggHash, "")), "the egg never hatched");
            if (!c.Expect(_whelp != null, "no whelp next to the incubator"))
            {
                yield break;
            }
            Character beastC = _whelp.GetComponent<Character>();
            Tameable tame = _whelp.GetComponent<Tameable>();
            c.Put("tamed", beastC.IsTamed());
            c.Put("scale_hatched", PilotKit.F(_whelp.transform.localScale.x));
            c.Put("grown_s", PilotKit.F(WhelpZdo.GetFloat(WildDragonBabies.GrownHash, 0f)));
            c.Put("hover", tame != null ? PilotKit.Plain(tame.GetHoverText()) : "");
            c.Expect(beastC.IsTamed(), "the whelp did not come out tame");
            // A new hatchling must be within 0.01 of the first stage scale.
            c.Expect(Mathf.Abs(_whelp.transform.localScale.x - WildDragonBabies.StageScales[0]) < 0.01f,
                "the hatchling is not at the first size");
            // The hover has to say that it grows. Checked against the localised text up to
            // its first placeholder, so the filled-in time does not matter.
            string growKey = Loc.T("wilddragons_whelp_grows").Split(new string[] { "{0}" }, StringSplitOptions.None)[0].Trim();
            c.Expect(tame != null && growKey.Length > 0 && PilotKit.Plain(tame.GetHoverText()).Contains(growKey),
                "the whelp hover does not say when it grows up");
            yield return Frame("hatched", c);
        }

        private static IEnumerator Feeding(TestPilot.Check c)
        {
            ZDO zdo = WhelpZdo;
            Tameable tame = _whelp != null ? _whelp.GetComponent<Tameable>() : null;
            if (!c.Expect(zdo != null && tame != null, "no whelp"))
            {
                yield break;
            }

            // Hungry: the last feeding is pushed far into the past.
            zdo.Set(ZDOVars.s_tameLastFeeding, 0L);
            // Waits for hunger to take effect before the first reading, then reads again four
            // seconds later; the grown clock must not move by 0.01 or more.
            yield return new WaitForSeconds(1.5f);
            float before = zdo.GetFloat(WildDragonBabies.GrownHash, 0f);
            yield return new WaitForSeconds(4f);
            float starved = zdo.GetFloat(WildDragonBabies.GrownHash, 0f);
            c.Put("hungry", tame.IsHungry());
            c.Put("hover_hungry", PilotKit.Plain(tame.GetHoverText()));
            c.Put("grown_hungry_before", PilotKit.F(before));
            c.Put("grown_hungry_after", PilotKit.F(starved));
            c.Expect(tame.IsHungry(), "the whelp did not get hungry");
            c.Expect(Mathf.Abs(starved - before) < 0.01f, "a hungry whelp kept growing");
            c.Expect(PilotKit.Plain(tame.GetHoverText()).Contains(PilotKit.Plain(Loc.T("wilddragons_whelp_hungry"))),
                "the hungry hover does not say it stops growing");
            // The eat list text is filled with an empty argument and trimmed, so only its fixed
            // words are looked for in the hover.
            c.Expect(PilotKit.Plain(tame.GetHoverText()).Contains(PilotKit.Plain(Loc.T("wilddragons_whelp_eats", ""))
                .Trim()), "the hungry hover has no eat list");

            // Fed: the feeding timer is reset, and growth starts again.
            HarmonyLib.Traverse.Create(tame).Method("ResetFeedingTimer").GetValue();
            yield return new WaitForSeconds(5f);
            float after = zdo.GetFloat(WildDragonBabies.GrownHash, 0f);
            c.Put("fed", !tame.IsHungry());
            c.Put("grown_fed_after", PilotKit.F(after));
            c.Put("hover_fed", PilotKit.Plain(tame.GetHoverText()));
            // Over five seconds a fed whelp's grown clock must advance by more than 2 s.
            c.Expect(after > starved + 2f, "a fed whelp did not grow");
        }

        private static IEnumerator Stages(TestPilot.Check c)
        {
            ZDO zdo = WhelpZdo;
            if (!c.Expect(zdo != null, "no whelp"))
            {
                yield break;
            }
            List<string> seen = new List<string>();
            float last = _whelp.transform.localScale.x;
            // Only the middle stages are looped: stage 0 was checked at hatching and the last
            // stage is left to Grown. With four scales, this sets the clock to 1800 s and 3600 s.
            for (int stage = 1; stage < WildDragonBabies.StageScales.Length - 1; stage++)
            {
                float clock = 1800f * stage;
                zdo.Set(WildDragonBabies.GrownHash, clock);
                yield return new WaitForSeconds(2.5f);
                float now = _whelp.transform.localScale.x;
                seen.Add("stage " + stage + " at " + PilotKit.F(clock) + " s scale " + PilotKit.F(now));
                c.Put("scale_stage" + stage, PilotKit.F(now));
                c.Put("clock_stage" + stage + "_s", PilotKit.F(clock));
                // Each stage must match ScaleOf for that stage and be at least 0.05 larger than
                // the scale before it.
                c.Expect(Mathf.Abs(now - WildDragonBabies.ScaleOf(stage)) < 0.01f,
                    "stage " + stage + " is not at its size");
                c.Expect(now > last + 0.05f, "stage " + stage + " is not bigger than the one before");
                last = now;
                yield return Frame("stage" + stage, c);
            }
            c.Put("stages", string.Join(" | ", seen.ToArray()));
        }

        private static IEnumerator Grown(TestPilot.Check c)
        {
            ZDO zdo = WhelpZdo;
            Tameable tame = _whelp != null ? _whelp.GetComponent<Tameable>() : null;
            if (!c.Expect(zdo != null && tame != null, "no whelp"))
            {
                yield break;
            }
            // Setting the grown clock to the full grow time should put the dragon at the last
            // stage.
            zdo.Set(WildDragonBabies.GrownHash, WildDragonBabies.GrowTime);
            yield return new WaitForSeconds(2.5f);
            float now = _whelp.transform.localScale.x;
            int last = WildDragonBabies.StageScales.Length - 1;
            c.Put("scale_grown", PilotKit.F(now));
            c.Put("clock_grown_s", PilotKit.F(WildDragonBabies.GrowTime));
            c.Put("hover_grown", PilotKit.Plain(tame.GetHoverText()));
            // Reaching full size must not drop the tame state; the food list is recorded again for
            // comparison with the one recorded in Ready.
            c.Put("still_tamed", _whelp.GetComponent<Character>().IsTamed());
            c.Put("still_eats", string.Join(", ", WildDragonBabies.FoodOf(_kind.Key)));
            c.Expect(Mathf.Abs(now - WildDragonBabies.ScaleOf(last)) < 0.01f, "the grown dragon is not at its full size");
            c.Expect(PilotKit.Plain(tame.GetHoverText()).Contains(PilotKit.Plain(Loc.T("wilddragons_whelp_grown"))),
                "the grown hover does not say it is grown");
            yield return Frame("grown", c);
        }
    }
}
