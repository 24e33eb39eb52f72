/*
 * Registers a coroutine suite under the "w1light" key and runs twelve checks in a fixed order
 * against one rune light, one battery post, one cart and one stake. Those objects live in static
 * fields that carry them from step to step. The order therefore matters: Setup makes the light and
 * cart, Lit makes the post, and Stake makes the stake. Each step records readings with c.Put and
 * asserts with c.Expect, and returns early when an object it needs is missing. Cart fan steps rely
 * on AskFan toggling the fan, so a step that starts it is followed by one that expects to stop it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CysaRa.Content
{
    // W1 self test. Sets up a battery post with a rune light a few paces away, checks a cart gets
    // a rune deck that keeps the Vindbelgr at the back when an Eldflaug is offered, that the fan
    // blows only on a charged battery and that a stake holds the cart. Ends by putting everything back.
    internal static class PilotW1Light
    {
        /// <summary>
        /// Key under which Register stores All in TestPilot.Suites; every Run call also reports
        /// under it.
        /// </summary>
        private const string Suite = "w1light";
        /// <summary>
        /// Shared between steps and null until the step that creates them; All resets every one to
        /// null at the end, so Deck returns null on a later run until Setup makes a new cart.
        /// </summary>
        private static Vagon _cart;
        private static BatteryPost _post;
        private static RuneLight _light;
        private static GameObject _stake;

        internal static void Register() { TestPilot.Suites[Suite] = All; }

        /// <summary>
        /// Flips the three W1 feature switches together; AllOff turns them off, and All turns them
        /// back on before cleanup.
        /// </summary>
        private static void Switches(bool on)
        {
            PilotKit.Cfg("0 - Features", "Rune lights", on);
            PilotKit.Cfg("0 - Features", "Rune stakes", on);
            PilotKit.Cfg("0 - Features", "Rune bellows", on);
        }

        private static IEnumerator All(TestPilot t)
        {
            PilotDev5.Day();
            // These parent device, battery and speed settings are set before any step and are not
            // restored afterwards; only the three W1 switches are put back.
            PilotKit.Cfg("0 - Features", "Dvergr rune devices", true);
            PilotKit.Cfg("0 - Features", "Device batteries", true);
            PilotKit.Cfg("10 - Sailing", "Rune device top speed", 24f);
            Switches(true);

            // The steps run in this order because later ones read the fields set by earlier ones;
            // a step whose object is missing fails its first Expect and ends at once.
            yield return t.Run(Suite, "open ground, a cart and a light",
                c => Setup(c), 150f);
            yield return t.Run(Suite, "the light stays dark with no post near",
                c => Dark(c), 30f);
            yield return t.Run(Suite, "a post within 8 m lights it at 0.2 units a second",
                c => Lit(c), 40f);
            yield return t.Run(Suite, "switched off by hand it goes dark and draws nothing",
                c => HandOff(c), 30f);
            yield return t.Run(Suite, "an empty post leaves the light dark",
                c => NoCharge(c), 30f);
            yield return t.Run(Suite, "fit the Vindbelgr and a battery on the cart",
                c => FitFan(c), 30f);
            yield return t.Run(Suite, "the fan pushes and burns 1 unit a second",
                c => Blow(c), 40f);
            yield return t.Run(Suite, "the fan key stops it again",
                c => Stop(c), 30f);
            yield return t.Run(Suite, "an empty battery stops the fan by itself",
                c => RunDry(c), 40f);
            yield return t.Run(Suite, "a stake holds the cart and stops the fan pushing",
                c => Stake(c), 40f);
            yield return t.Run(Suite, "taking the stake down frees the cart",
                c => Unstake(c), 30f);
            yield return t.Run(Suite, "with the W1 switches off the light is dark and the fan does not start",
                c => AllOff(c), 40f);

            // AllOff left the W1 switches off, so they are turned back on before the objects are
            // removed.
            Switches(true);
            PilotKit.Remove(_stake);
            if (_light != null) PilotKit.Remove(_light.gameObject);
            if (_post != null) PilotKit.Remove(_post.gameObject);
            // The cart was made with Object.Instantiate rather than PilotKit.Spawn, so it is
            // destroyed through ZNetScene instead of PilotKit.Remove.
            if (_cart != null) ZNetScene.instance.Destroy(_cart.gameObject);
            _stake = null;
            _light = null;
            _post = null;
            _cart = null;
        }

        /// <summary>
        /// Puts one battery item in the bag and sets its stored units. A null from Give is passed
        /// through, and callers then treat the seat as failed.
        /// </summary>
        private static ItemDrop.ItemData Battery(float units)
        {
            ItemDrop.ItemData spare = PilotKit.Give("MP_DeviceBattery", 1, 1);
            if (spare != null) DeviceBattery.SetUnits(spare, units);
            return spare;
        }

        /// <summary>
        /// Null-safe lookup, so steps that run after a failed Setup report "no deck" rather than
        /// throwing.
        /// </summary>
        private static RuneDeck Deck()
        {
            return _cart != null ? _cart.GetComponent<RuneDeck>() : null;
        }

        /// <summary>
        /// Searches rings of 40, 80 … 560 m around the player at 12 bearings 30° apart for Meadows
        /// ground 1.5 to 4 m above water. The first match wins. For example, r = 80 and a = 3 gives
        /// 90°, so the point is 80 m along +z. If nothing matches, the player stays put and
        /// found_meadow is false, but the step goes on.
        /// </summary>
        private static IEnumerator Setup(TestPilot.Check c)
        {
            Player me = PilotKit.Me;
            Vector3 spot = me.transform.position;
            bool meadow = false;
            for (float r = 40f; r < 600f && !meadow; r += 40f)
                for (int a = 0; a < 12 && !meadow; a++)
                {
                    float ang = a * 30f * Mathf.Deg2Rad;
                    Vector3 p = me.transform.position + new Vector3(Mathf.Cos(ang) * r, 0f, Mathf.Sin(ang) * r);
                    float y = WorldGenerator.instance.GetHeight(p.x, p.z);
                    if (y <= ZoneSystem.instance.m_waterLevel + 1.5f
                        || y >= ZoneSystem.instance.m_waterLevel + 4f
                        || WorldGenerator.instance.GetBiome(p.x, p.z, 0.02f, false) != Heightmap.Biome.Meadows)
                        continue;
                    // One metre above the sampled height so the teleport does not land inside the
                    // terrain.
                    spot = new Vector3(p.x, y + 1f, p.z);
                    meadow = true;
                }

            c.Put("found_meadow", meadow);
            me.TeleportTo(spot, Quaternion.identity, true);
            yield return new WaitForSeconds(1f);
            // Waits in 0.5 s steps, up to about 60 s in total, while the teleport is still running
            // or the target zone is not loaded. A further 3 s follows for the ground to settle.
            for (float w = 0f; w < 60f && (me.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(spot)); w += 0.5f)
                yield return new WaitForSeconds(0.5f);
            yield return new WaitForSeconds(3f);

            PilotKit.ClearBag();
            PilotKit.Heal(me);
            // If the switches did not take, the Expect fails but setup still goes on, so the later
            // steps show what each feature does.
            c.Put("light_on", RuneLights.On);
            c.Put("stakes_on", RuneStakes.On);
            c.Put("fan_on", RuneFan.On);
            c.Expect(RuneLights.On && RuneStakes.On && RuneFan.On, "the W1 switches did not take");

            GameObject lamp = PilotKit.Spawn("MP_Rune_Runaljos", PilotKit.Ahead(4f, -3f), 1);
            _light = lamp != null ? lamp.GetComponent<RuneLight>() : null;
            c.Expect(_light != null, "no Runaljos light");

            GameObject cartGo = ZNetScene.instance.GetPrefab("Cart");
            // Without a cart prefab no cart can be built, so the step stops here and every cart
            // step later fails on its deck check.
            if (!c.Expect(cartGo != null, "no cart prefab")) yield break;
            // The forward vector is flattened and normalised so the cart sits level; it is placed
            // 6 m ahead and 4 m to the right, 0.6 m above the ground.
            Vector3 fwd = me.transform.forward;
            fwd.y = 0f;
            fwd.Normalize();
            Vector3 spot2 = me.transform.position + fwd * 6f + me.transform.right * 4f;
            spot2.y = ZoneSystem.instance.GetGroundHeight(spot2) + 0.6f;
            _cart = Object.Instantiate(cartGo, spot2, Quaternion.LookRotation(fwd)).GetComponent<Vagon>();
            // The deck is checked only after 4 s, giving whatever attaches the RuneDeck time to
            // run on the freshly made cart.
            yield return new WaitForSeconds(4f);
            c.Put("deck", Deck() != null);
            c.Expect(Deck() != null, "the cart has no rune deck");

            // The true argument includes inactive children, so the Light is found even while the
            // rune light is dark.
            Light glow = _light != null ? _light.GetComponentInChildren<Light>(true) : null;
            c.Put("glow_found", glow != null);
            c.Put("glow_intensity", glow != null ? PilotKit.F(glow.intensity) : "none");
            c.Put("glow_shadows", glow != null ? glow.shadows.ToString() : "none");
            c.Expect(glow != null && glow.intensity <= 1.1f && glow.shadows == LightShadows.None,
                "the light is brighter than 1.1 or casts shadows");
        }

        /// <summary>
        /// The light has no post near it yet, so after 3 s it must be neither lit nor shown.
        /// </summary>
        private static IEnumerator Dark(TestPilot.Check c)
        {
            if (!c.Expect(_light != null, "no light")) yield break;
            yield return new WaitForSeconds(3f);
            c.Put("state", _light.State);
            c.Put("lit", _light.Lit);
            c.Put("shown", _light.Shown);
            c.Put("hover", PilotKit.Plain(_light.GetHoverText()));
            c.Expect(!_light.Lit && !_light.Shown, "the light is lit with no power near");
        }

        private static IEnumerator Lit(TestPilot.Check c)
        {
            Player me = PilotKit.Me;
            if (!c.Expect(_light != null, "no light")) yield break;
            // The post goes 4 m to the light's right, inside the 8 m range this step's name gives.
            GameObject p = PilotKit.Spawn("MP_BatteryPost", _light.transform.position + Vector3.right * 4f, 1);
            yield return new WaitForSeconds(2f);
            _post = p != null ? p.GetComponent<BatteryPost>() : null;
            if (!c.Expect(_post != null, "no battery post")) yield break;

            ItemDrop.ItemData spare = Battery(120f);
            bool seated = spare != null && _post.UseItem(me, spare);
            yield return new WaitForSeconds(3f);

            // Over 6 s at 0.2 units a second, the post should lose about 1.2 units. For example,
            // held = 6.02 expects 1.204, so used must fall between 0.754 and 1.654. The light's
            // own Drawn delta is only recorded.
            float before = _post.Total;
            float drawn = _light.Drawn;
            float start = Time.time;
            yield return new WaitForSeconds(6f);
            float held = Time.time - start;
            float used = before - _post.Total;

            c.Put("seated", seated);
            c.Put("lit", _light.Lit);
            c.Put("shown", _light.Shown);
            c.Put("seconds", PilotKit.F(held));
            c.Put("post_used", PilotKit.F(used));
            c.Put("light_drawn", PilotKit.F(_light.Drawn - drawn));
            c.Put("hover", PilotKit.Plain(_light.GetHoverText()));
            c.Expect(_light.Lit && _light.Shown, "the light did not light with a charged post 4 m away");
            c.Expect(Mathf.Abs(used - held * 0.2f) < 0.45f, "the light did not burn about 0.2 units a second");
        }

        private static IEnumerator HandOff(TestPilot.Check c)
        {
            Player me = PilotKit.Me;
            if (!c.Expect(_light != null && _post != null, "no light and post")) yield break;
            // Interact toggles the light. The 2 s wait before taking the baseline lets the switch
            // settle, and the next 3 s must show less than 0.01 drawn.
            _light.Interact(me, false, false);
            yield return new WaitForSeconds(2f);
            float before = _post.Total;
            yield return new WaitForSeconds(3f);
            c.Put("state", _light.State);
            c.Put("lit", _light.Lit);
            c.Put("post_used", PilotKit.F(before - _post.Total));
            c.Expect(!_light.Lit && !_light.Shown && RuneW1Math.HandOff(_light.State),
                "the light stayed lit after switching it off");
            c.Expect(Mathf.Abs(before - _post.Total) < 0.01f, "a light switched off still drew power");
            // A second Interact turns the light back on, so NoCharge starts from a lit light.
            _light.Interact(me, false, false);
            yield return new WaitForSeconds(3f);
            c.Put("lit_again", _light.Lit);
            c.Expect(_light.Lit, "the light did not come back on");
        }

        private static IEnumerator NoCharge(TestPilot.Check c)
        {
            Player me = PilotKit.Me;
            if (!c.Expect(_light != null && _post != null, "no light and post")) yield break;
            // This step relies on this Interact leaving the post without charge; post_total is
            // only recorded, and the assertion is on the light.
            _post.Interact(me, false, false);
            yield return new WaitForSeconds(4f);
            c.Put("post_total", PilotKit.F(_post.Total));
            c.Put("lit", _light.Lit);
            c.Put("shown", _light.Shown);
            c.Expect(!_light.Lit && !_light.Shown, "the light stayed lit with an empty post");
            // Clears whatever the post interaction put in the bag so it does not end up in later
            // UseItem calls.
            PilotKit.ClearBag();
        }

        private static IEnumerator FitFan(TestPilot.Check c)
        {
            Player me = PilotKit.Me;
            RuneDeck deck = Deck();
            if (!c.Expect(deck != null, "no deck on the cart")) yield break;

            ItemDrop.ItemData fan = PilotKit.Give("MP_Rune_Vindbelgr", 1, 1);
            c.Put("fan_item", fan != null);
            // The fan is offered before the battery, and both go through the cart's UseItem;
            // afterwards the deck must show the fan, no rocket, one battery and 120 units.
            bool fitted = fan != null && _cart.UseItem(me, fan);
            yield return new WaitForSeconds(1f);

            ItemDrop.ItemData spare = Battery(120f);
            bool seated = spare != null && _cart.UseItem(me, spare);
            yield return new WaitForSeconds(1f);

            c.Put("fitted", fitted && deck.HasFan);
            c.Put("seated", seated);
            c.Put("units", PilotKit.F(deck.Units));
            c.Put("hover", PilotKit.Plain(_cart.GetHoverText()));
            c.Expect(deck.HasFan && !deck.HasRocket, "the Vindbelgr did not fit at the back");
            c.Expect(deck.Power == 1 && Mathf.Abs(deck.Units - 120f) < 0.01f, "the battery did not seat");
            c.Expect(PilotKit.CountOf("MP_Rune_Vindbelgr") == 0, "the Vindbelgr stayed in the bag");

            // A rocket offered once the fan is fitted must be refused: the fan stays, and the
            // Eldflaug is still the only one in the bag.
            ItemDrop.ItemData rocket = PilotKit.Give("MP_Rune_Eldflaug", 1, 1);
            if (rocket != null) _cart.UseItem(me, rocket);
            yield return new WaitForSeconds(1f);
            c.Put("rocket_back", PilotKit.CountOf("MP_Rune_Eldflaug"));
            c.Expect(deck.HasFan && PilotKit.CountOf("MP_Rune_Eldflaug") == 1,
                "an Eldflaug pushed the Vindbelgr out or was lost");
            PilotKit.ClearBag();
        }

        private static IEnumerator Blow(TestPilot.Check c)
        {
            Player me = PilotKit.Me;
            RuneDeck deck = Deck();
            if (!c.Expect(deck != null && deck.HasFan, "no fan on the cart")) yield break;

            float before = deck.Units;
            float blown = deck.BlownFor;
            Vector3 start = _cart.transform.position;
            // Starts the fan and polls every frame for about 4 s, keeping whether Blowing was ever
            // true.
            deck.AskFan(me);
            bool seen = false;
            for (float w = 0f; w < 4f; w += Time.deltaTime)
            {
                seen |= deck.Blowing;
                yield return null;
            }
            float blownFor = deck.BlownFor - blown;
            float used = before - deck.Units;
            Vector3 moved = _cart.transform.position - start;
            moved.y = 0f;

            c.Put("on", deck.FanOn);
            c.Put("blowing_seen", seen);
            c.Put("blown_seconds", PilotKit.F(blownFor));
            c.Put("units_before", PilotKit.F(before));
            c.Put("units_after", PilotKit.F(deck.Units));
            c.Put("moved_metres", PilotKit.F(moved.magnitude));
            c.Expect(deck.FanOn && seen, "the fan did not start");
            c.Expect(blownFor > 1.5f, "the fan did not push");
            c.Expect(moved.magnitude > 0.5f, "the fan did not move the cart");
            // Burn must track push time at 1 unit a second within a small margin. For example,
            // blownFor = 3.2 accepts used from 2.15 to 3.25. The fan is left running for Stop to
            // switch off.
            c.Expect(used >= blownFor - 1.05f && used <= blownFor + 0.05f,
                "the fan did not burn 1 unit for each second it ran");
        }

        // The fan key must be in reach, so walk next to the cart first.
        private static IEnumerator Near()
        {
            Player me = PilotKit.Me;
            // After Blow the cart may have rolled away; the teleport is skipped when the player is
            // already within 8 m.
            if (_cart == null || Vector3.Distance(me.transform.position, _cart.transform.position) < 8f) yield break;
            Vector3 at = _cart.transform.position + _cart.transform.right * 4f;
            at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.5f;
            me.TeleportTo(at, me.transform.rotation, false);
            yield return new WaitForSeconds(2f);
        }

        private static IEnumerator Stop(TestPilot.Check c)
        {
            Player me = PilotKit.Me;
            RuneDeck deck = Deck();
            if (!c.Expect(deck != null && deck.HasFan, "no fan on the cart")) yield break;

            yield return Near();
            // Second press of the fan key; the 1.5 s wait lets it wind down before the 3 s in
            // which nothing may be burned or pushed.
            deck.AskFan(me);
            yield return new WaitForSeconds(1.5f);
            float before = deck.Units;
            float blown = deck.BlownFor;
            yield return new WaitForSeconds(3f);

            c.Put("on", deck.FanOn);
            c.Put("units_used", PilotKit.F(before - deck.Units));
            c.Put("blown_seconds", PilotKit.F(deck.BlownFor - blown));
            c.Expect(!deck.FanOn && !deck.Blowing, "the fan kept running after the key");
            c.Expect(Mathf.Abs(before - deck.Units) < 0.01f && deck.BlownFor - blown < 0.01f,
                "a stopped fan still burned or pushed");
        }

        private static IEnumerator RunDry(TestPilot.Check c)
        {
            Player me = PilotKit.Me;
            RuneDeck deck = Deck();
            if (!c.Expect(deck != null && deck.HasFan, "no fan on the cart")) yield break;

            // A 2-unit battery goes onto the deck. After 6 s the units must be at zero, which at 1
            // unit a second means the fan has run out and stopped itself.
            ItemDrop.ItemData low = Battery(2f);
            bool seated = low != null && _cart.UseItem(me, low);
            yield return new WaitForSeconds(1f);

            deck.AskFan(me);
            yield return new WaitForSeconds(6f);

            c.Put("seated", seated);
            c.Put("on", deck.FanOn);
            c.Put("units", PilotKit.F(deck.Units));
            c.Expect(deck.Units < 0.01f, "the fan did not burn the last 2 units");
            c.Expect(!deck.FanOn && !deck.Blowing, "the fan kept running on an empty battery");

            float blown = deck.BlownFor;
            // Pressing the key on an empty deck must neither switch the fan on nor add push time.
            deck.AskFan(me);
            yield return new WaitForSeconds(2f);
            c.Put("on_after_empty", deck.FanOn);
            c.Expect(!deck.FanOn && deck.BlownFor - blown < 0.01f, "the fan started on an empty battery");
            PilotKit.ClearBag();
        }

        private static IEnumerator Stake(TestPilot.Check c)
        {
            Player me = PilotKit.Me;
            RuneDeck deck = Deck();
            if (!c.Expect(deck != null && deck.HasFan, "no fan on the cart")) yield break;

            // A full battery is seated first, so a cart that stays still can only be down to the
            // stake and not to an empty deck.
            ItemDrop.ItemData spare = Battery(120f);
            _cart.UseItem(me, spare);
            yield return new WaitForSeconds(1f);
            PilotKit.ClearBag();

            // The stake goes 1.8 m off the cart's right side at ground level; CartGap is only
            // recorded, and the assertion is on Pinned.
            Vector3 side = _cart.transform.position + _cart.transform.right * 1.8f;
            side.y = ZoneSystem.instance.GetGroundHeight(side);
            _stake = PilotKit.Spawn("MP_Rune_Stikill", side, 1);
            yield return new WaitForSeconds(2f);
            c.Put("stake", _stake != null && _stake.GetComponent<RuneStake>() != null);
            c.Put("gap", PilotKit.F(RuneStakes.CartGap(_cart, side)));
            c.Put("pinned", RuneStakes.Pinned(_cart.gameObject));
            c.Expect(RuneStakes.Pinned(_cart.gameObject), "the stake did not hold the cart");

            Vector3 start = _cart.transform.position;
            float units = deck.Units;
            float blown = deck.BlownFor;
            // Starts the fan on the held cart. For 5 s the cart may move less than 0.5 m, and it
            // may neither push nor burn.
            deck.AskFan(me);
            yield return new WaitForSeconds(5f);
            Vector3 moved = _cart.transform.position - start;
            moved.y = 0f;

            c.Put("fan_on", deck.FanOn);
            c.Put("moved_metres", PilotKit.F(moved.magnitude));
            c.Put("units_used", PilotKit.F(units - deck.Units));
            c.Put("blown_seconds", PilotKit.F(deck.BlownFor - blown));
            c.Put("hover", PilotKit.Plain(_cart.GetHoverText()));
            c.Expect(moved.magnitude < 0.5f, "a staked cart moved");
            c.Expect(deck.BlownFor - blown < 0.01f && units - deck.Units < 0.01f,
                "the fan pushed or burned on a staked cart");

            // Switch the fan off again.
            deck.AskFan(me);
            // Gives the toggle time to take before Unstake runs.
            yield return new WaitForSeconds(1f);
        }

        private static IEnumerator Unstake(TestPilot.Check c)
        {
            if (!c.Expect(_stake != null && _cart != null, "no stake and cart")) yield break;
            // Removing the stake and nulling the field stops the cleanup in All from removing it a
            // second time. After 3 s the cart must no longer be held; pins_left is only recorded.
            PilotKit.Remove(_stake);
            _stake = null;
            yield return new WaitForSeconds(3f);
            c.Put("pinned", RuneStakes.Pinned(_cart.gameObject));
            c.Put("pins_left", RuneStakes.Count);
            c.Expect(!RuneStakes.Pinned(_cart.gameObject), "the cart stayed held with the stake gone");
        }

        private static IEnumerator AllOff(TestPilot.Check c)
        {
            Player me = PilotKit.Me;
            RuneDeck deck = Deck();
            // Tops the post up with a full battery, so a dark light here can only come from the
            // switch, not from an empty post.
            if (_post != null)
            {
                ItemDrop.ItemData top = Battery(120f);
                _post.UseItem(me, top);
            }

            Switches(false);
            yield return new WaitForSeconds(3f);
            // The baseline is taken 3 s after switching off, so any draw still winding down is not
            // counted.
            float before = _post != null ? _post.Total : 0f;
            bool fanWasOn = deck != null && deck.FanOn;
            // AskFan toggles, so it is pressed only when the fan is off; pressing a running fan
            // would stop it and pass the check falsely.
            if (deck != null && !fanWasOn) deck.AskFan(me);
            yield return new WaitForSeconds(3f);

            c.Put("light_lit", _light != null && _light.Lit);
            c.Put("light_shown", _light != null && _light.Shown);
            c.Put("post_used", PilotKit.F(before - (_post != null ? _post.Total : 0f)));
            c.Put("fan_on", deck != null && deck.FanOn);
            c.Put("fan_blowing", deck != null && deck.Blowing);
            c.Expect(_light == null || (!_light.Lit && !_light.Shown), "the light stayed lit with Rune lights off");
            c.Expect(_post == null || Mathf.Abs(before - _post.Total) < 0.01f, "a light drew power with Rune lights off");
            c.Expect(deck == null || (!deck.Blowing && !deck.FanOn), "the fan started with Rune bellows off");
            c.Put("stakes_on", RuneStakes.On);
            // With stakes off, the switch must read off and the cart must not count as pinned.
            c.Expect(!RuneStakes.On && (_cart == null || !RuneStakes.Pinned(_cart.gameObject)),
                "stakes still hold with Rune stakes off");
            PilotKit.ClearBag();
        }
    }
}
