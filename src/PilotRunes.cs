/*
 * Runs in-game test steps as Unity coroutines for the Leapshield, for the Eldflaug fitted to a
 * ship or a cart, and for device batteries, recording each reading with c.Put and judging it with
 * c.Expect. Register maps three suite names to the ShieldAll, ShipAll and CartAll runners, and
 * each runner hands its steps to TestPilot.Run in a fixed order. The steps pass state through
 * static fields, so that order matters. Launch stores the start point and health that Glide reads,
 * ToSea sets _sea for Helm, Helm sets _karve for FitFeed and Burst, and CartDown sets _cart for
 * the later cart steps. CartAll switches _hull to the raft so it can reuse the ship steps.
 */
using System;
using System.Collections;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// The dvergr rune tests. RuneShield launches, glides and is refused under a roof and
/// with no core; RuneShip fits the Eldflaug to a karve and bursts it; RuneCart puts a
/// cart down, fits and bursts it, then does the same on a raft. They reuse PilotDev5's
/// daylight and shots.
/// </summary>
internal static class PilotRunes
{
    private const string ShieldSuite = "runeshield";
    private const string ShipSuite = "runeship";
    private const string CartSuite = "runecart";
    /// <summary>
    /// Config section names passed to PilotKit.Cfg, with TopKey the setting that Burst changes to
    /// set the speed cap.
    /// </summary>
    private const string Features = "0 - Features";
    private const string Engines = "10 - Sailing";
    private const string TopKey = "Rune device top speed";
    /// <summary>
    /// Prefab name that Helm spawns. CartAll sets it to "Raft" for its sea steps and sets it back
    /// to "Karve" only when it reaches its own end.
    /// </summary>
    private static string _hull = "Karve";
    /// <summary>
    /// Set by CartDown and read by CartFit, CartBurst and CartAlone. CartAll destroys the cart and
    /// clears this field before its raft steps.
    /// </summary>
    private static Vagon _cart;

    internal static void Register()
    {
        // Each suite name maps to the runner that drives its steps in order. A later Register call
        // puts the same runners under the same names again.
        TestPilot.Suites[ShieldSuite] = ShieldAll;
        TestPilot.Suites[ShipSuite] = ShipAll;
        TestPilot.Suites[CartSuite] = CartAll;
    }

    // --------------------------------------------------------------------------
    // RuneShield: launch, glide, refuse under a roof, refuse with no core.
    // --------------------------------------------------------------------------

    private static IEnumerator ShieldAll(TestPilot t)
    {
        // Turns the rune device feature on before any step, since every later step depends on it.
        PilotDev5.Day();
        PilotKit.Cfg(Features, "Dvergr rune devices", true);
        // The steps are listed in dependency order: Launch leaves the values that Glide reads, and
        // Roof waits out the cooldown of the launch that came before it.
        yield return t.Run(ShieldSuite, "open ground", Ground, 120f);
        yield return t.Run(ShieldSuite, "launch with the Leapshield", Launch, 60f);
        yield return t.Run(ShieldSuite, "glide down with no fall damage", Glide, 60f);
        yield return t.Run(ShieldSuite, "refused under a roof", Roof, 60f);
        yield return t.Run(ShieldSuite, "refused with no core", NoCore, 30f);
        // Launch sets PilotHold, so it is cleared once the whole suite is done. Free brings the
        // camera and HUD back in case a step left them off.
        Leapshield.PilotHold = false;
        Free();
    }

    /// <summary>
    /// Moves her to low meadow ground near the sea and arms her with the Leapshield, a sword and
    /// two Surtling cores. Ground is also the first step of CartAll.
    /// </summary>
    private static IEnumerator Ground(TestPilot.Check c)
    {
        Player me = PilotKit.Me;
        // Look for a meadow a little way off, a little above the water.
        Vector3 from = me.transform.position;
        Vector3 spot = from;
        var found = false;
        // Rings of 40, 80 … 560 m are checked at 12 bearings 30° apart, 168 points in all. Nearer
        // rings come first, and the first point that passes ends both loops.
        for (var r = 40f; r < 600f && !found; r += 40f)
        {
            for (var i = 0; i < 12 && !found; i++)
            {
                var a = i * 30f * Mathf.Deg2Rad;
                var p = from + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
                var h = WorldGenerator.instance.GetHeight(p.x, p.z);
                // A point passes only if its terrain lies more than 1.5 m and less than 4 m above
                // water level and its biome is Meadows. For example, a point 2 m above the water
                // in Meadows passes, and one 5 m above it does not.
                if (h <= ZoneSystem.instance.m_waterLevel + 1.5f
                    || h >= ZoneSystem.instance.m_waterLevel + 4f ||
                    WorldGenerator.instance.GetBiome(p.x, p.z) != Heightmap.Biome.Meadows)
                {
                    continue;
                }

                // The spot is set 1 m above the terrain so she is not placed inside the ground.
                spot = new Vector3(p.x, h + 1f, p.z);
                found = true;
            }
        }

        // If no point passes, spot is still her own position, so she is teleported to where she
        // stands and found_meadow records false.
        c.Put("found_meadow", found);
        me.TeleportTo(spot, Quaternion.identity, true);
        yield return new WaitForSeconds(1f);
        // Polls every 0.5 s until the teleport has ended and the zone is loaded, giving up after
        // 120 polls (w reaches 60).
        for (var w = 0f;
             w < 60f && (me.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(spot));
             w += 0.5f)
        {
            yield return new WaitForSeconds(0.5f);
        }

        yield return new WaitForSeconds(3f);
        // The bag is emptied first, so the core count that Launch reads starts from exactly the
        // two given here.
        PilotKit.ClearBag();
        var shield = PilotKit.Give("MP_RuneLeapShield");
        var sword = PilotKit.Give("SwordIron");
        c.Expect(shield != null, "no Leapshield item");
        if (shield != null)
        {
            me.EquipItem(shield);
        }

        if (sword != null)
        {
            me.EquipItem(sword);
        }

        // Two cores: Launch expects one to be taken, and NoCore later removes whatever is left.
        PilotKit.Give("SurtlingCore", 2);
        PilotKit.Heal(me);
        yield return new WaitForSeconds(1f);
        c.Put("held", Leapshield.Shield(me) != null);
        c.Put("on_ground", me.IsOnGround());
        // The check calls Leapshield.Shield(me), which the message says looks in the left hand.
        // The sword is equipped after the shield, and this check requires the shield to stay
        // there.
        c.Expect(Leapshield.Shield(me) != null, "the Leapshield is not in the left hand");
    }

    /// <summary>Hold the camera still where the launch can be seen (and the gliding too).</summary>
    private static void Eye(Vector3 focus, Vector3 from)
    {
        // If GameCamera exists, its component is disabled so it stops moving the camera, and the
        // camera on that same object is moved directly. Otherwise Camera.main is used.
        var game = GameCamera.instance;
        Component cam = game != null ? game.GetComponent<Camera>() : Camera.main;
        if (game != null)
        {
            game.enabled = false;
        }

        // Hides the HUD so it does not show in the shots. Free turns the HUD and GameCamera back
        // on.
        Hud.instance?.gameObject.SetActive(false);
        cam.transform.position = from;
        cam.transform.LookAt(focus);
    }

    private static void Free()
    {
        if (GameCamera.instance != null)
        {
            GameCamera.instance.enabled = true;
        }

        Hud.instance?.gameObject.SetActive(true);
    }

    /// <summary>
    /// Launches once from standing and checks height gained, core use and charges left. It then
    /// stores its start point and health for Glide.
    /// </summary>
    private static IEnumerator Launch(TestPilot.Check c)
    {
        Player me = PilotKit.Me;
        // PilotHold stays true through Glide, Roof and NoCore, and only ShieldAll clears it.
        Leapshield.PilotHold = true;
        // God mode is off so that Glide can see any fall damage. Glide turns it back on after
        // taking its readings.
        me.SetGodMode(false);
        var y0 = me.transform.position.y;
        var health = me.GetHealth();
        var cores = PilotKit.CountOf("SurtlingCore");
        var launches = Leapshield.Launches;
        var start = me.transform.position;
        // The camera stands 9 m to her right, 4 m behind and 7 m up, fixed to where she started.
        var eye = start + me.transform.right * 9f - me.transform.forward * 4f
                  + Vector3.up * 7f;
        Eye(start + Vector3.up * 5f, eye);
        yield return new WaitForSeconds(1f);
        Leapshield.Ask();
        // Keep the highest point reached while the camera follows her up.
        _peak = y0;
        var shot = false;
        // Each pass adds one frame's deltaTime, so the frames spent inside the shot are not
        // counted and the loop can run past 1.6 s in real time.
        for (var w = 0f; w < 1.6f; w += Time.deltaTime)
        {
            _peak = Mathf.Max(_peak, me.transform.position.y);
            Eye(me.transform.position, eye);
            if (!shot && w > 0.45f)
            {
                shot = true;
                yield return PilotDev5.Shot("runeshield_launch", c);
            }

            yield return null;
        }

        c.Put("launch_speed", PilotKit.F(Leapshield.LastLaunchSpeed));
        c.Put("refusal", Leapshield.LastRefusal);
        c.Put("gained", PilotKit.F(_peak - y0));
        c.Put("cores_before", cores);
        c.Put("cores_after", PilotKit.CountOf("SurtlingCore"));
        var shield = Leapshield.Shield(me);
        c.Put("charges", Leapshield.Charges(shield));
        c.Put("god_mode", me.InGodMode());
        // The launch counter must rise by exactly one, and the peak must be more than 8 m above
        // the start. One core must be used (2 becomes 1), and the shield must then hold 2 charges.
        c.Expect(Leapshield.Launches == launches + 1,
            "the Leapshield did not launch: " + Leapshield.LastRefusal);
        c.Expect(_peak - y0 > 8f, "gained under 8 m");
        c.Expect(PilotKit.CountOf("SurtlingCore") == cores - 1, "one core was not taken");
        c.Expect(Leapshield.Charges(shield) == 2,
            "the shield does not hold 2 charges after the first launch");
        _health = health;
        _from = start;
    }

    /// <summary>
    /// Follows the rest of the flight until she lands or 25 s pass, measuring glide time, the
    /// fastest fall while gliding, the horizontal distance and any health lost.
    /// </summary>
    private static IEnumerator Glide(TestPilot.Check c)
    {
        Player me = PilotKit.Me;
        var health = _health;
        var from = _from;
        // slowest starts at 0 and Mathf.Min keeps the most negative vertical speed seen. If she
        // never glides, it stays 0.
        float slowest = 0, glideTime = 0;
        var shot = false;
        var body = me.GetComponent<Rigidbody>();
        // While w ≤ 0.5 the loop goes on even if she reads as on the ground. After that, it ends
        // on the first frame she is grounded.
        for (var w = 0f; w < 25f && (!me.IsOnGround() || w <= 0.5f); w += Time.deltaTime)
        {
            _peak = Mathf.Max(_peak, me.transform.position.y);
            // The camera sits behind her on the horizontal plane, so a pitched body does not tip
            // it up or down.
            var back = -me.transform.forward;
            back.y = 0f;
            Eye(me.transform.position + Vector3.up,
                me.transform.position + back.normalized * 6f + me.transform.right * 4f +
                Vector3.up * 2.5f);
            if (Leapshield.Gliding)
            {
                glideTime += Time.deltaTime;
                slowest = Mathf.Min(slowest, body.linearVelocity.y);
                if (!shot && glideTime > 1.5f)
                {
                    shot = true;
                    yield return PilotDev5.Shot("runeshield_glide", c);
                }
            }

            yield return null;
        }

        // Waits 1.5 s after the loop before reading position and health.
        yield return new WaitForSeconds(1.5f);
        // Distance is measured from the launch point on the horizontal plane only.
        var metres = me.transform.position - from;
        metres.y = 0f;
        c.Put("apex_gain", PilotKit.F(_peak - from.y));
        c.Put("glide_seconds", PilotKit.F(glideTime));
        c.Put("fastest_fall_while_gliding", PilotKit.F(slowest));
        c.Put("glide_metres", PilotKit.F(metres.magnitude));
        c.Put("health_change", PilotKit.F(me.GetHealth() - health));
        c.Put("god_mode", me.InGodMode());
        c.Put("landed", me.IsOnGround());
        Free();
        me.SetGodMode(true);
        c.Expect(glideTime > 1.5f, "glided under 1.5 s");
        // This is the fastest fall allowed: a fall of 2.9 m/s passes, and one of 3.5 m/s fails.
        c.Expect(slowest > -3.2f, "fell faster than 3.2 m/s while gliding");
        c.Expect(metres.magnitude > 6f, "glided under 6 m");
        // Up to 1 point of health may be lost before this counts as fall damage.
        c.Expect(me.GetHealth() >= health - 1f, "took fall damage");
    }

    private static IEnumerator Roof(TestPilot.Check c)
    {
        Player me = PilotKit.Me;
        // The shield takes a while back from the use above.
        yield return new WaitForSeconds(6.5f);
        // The floor piece is placed 5 m above her position to act as a roof.
        var floor = PilotKit.Spawn("wood_floor", me.transform.position + Vector3.up * 5f);
        yield return new WaitForSeconds(1f);
        var launches = Leapshield.Launches;
        Leapshield.Ask();
        yield return new WaitForSeconds(0.5f);
        c.Put("refusal", Leapshield.LastRefusal);
        c.Expect(floor != null, "no floor to stand under");
        // A refused launch must leave the counter unchanged and report the roof refusal code, not
        // some other one.
        c.Expect(Leapshield.Launches == launches, "launched through a roof");
        c.Expect(Leapshield.LastRefusal == "rune_leap_roof",
            "the refusal was not the roof one");
        // The floor is removed so it cannot block the NoCore launch that follows.
        PilotKit.Remove(floor);
        yield return new WaitForSeconds(0.5f);
    }

    private static IEnumerator NoCore(TestPilot.Check c)
    {
        Player me = PilotKit.Me;
        // Empty the shield and take every core away.
        var shield = Leapshield.Shield(me);
        if (shield != null)
        {
            // Setting the charge data to "0" empties the shield, so the launch has to fall back on
            // a core.
            shield.m_customData["MP_rls_charge"] = "0";
        }

        // Items are removed by their shared name, which is read from the prefab's ItemDrop and not
        // from the prefab name.
        var core = ObjectDB.instance.GetItemPrefab("SurtlingCore")
            .GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
        // Removes up to 99 cores, enough for the two that Ground gave.
        me.GetInventory().RemoveItem(core, 99, -1, true);
        var launches = Leapshield.Launches;
        Leapshield.Ask();
        yield return new WaitForSeconds(0.5f);
        c.Put("refusal", Leapshield.LastRefusal);
        c.Expect(Leapshield.Launches == launches, "launched with no core");
        c.Expect(Leapshield.LastRefusal == "rune_leap_core", "the refusal was not the core one");
    }

    // --------------------------------------------------------------------------
    // RuneShip: reach the sea, take the helm, fit and feed, then burst and cap.
    // --------------------------------------------------------------------------

    private static IEnumerator ShipAll(TestPilot t)
    {
        PilotDev5.Day();
        PilotKit.Cfg(Features, "Dvergr rune devices", true);
        PilotKit.Cfg(Features, "Device batteries", true);
        // Burst sets the cap itself. This line sets a starting value before the steps run.
        PilotKit.Cfg(Engines, TopKey, 14f);
        yield return t.Run(ShipSuite, "reach deep water", ToSea, 180f);
        yield return t.Run(ShipSuite, "take the karve helm", Helm, 60f);
        yield return t.Run(ShipSuite, "fit the Eldflaug and seat a battery", FitFeed, 60f);
        // The first burst, with a 14 m/s cap, must add speed. The second, with a 6 m/s cap, must
        // stay at 6.75 m/s or below.
        yield return t.Run(ShipSuite, "a burst speeds the karve up", c => Burst(c, 14f, "fast"), 60f);
        yield return t.Run(ShipSuite, "the top speed holds", c => Burst(c, 6f, "capped"), 60f);
        // Leave lets go of the helm and destroys the spawned karve.
        yield return Leave();
    }

    // --------------------------------------------------------------------------
    // RuneCart: put a cart down, fit and feed it, burn a rocket on it, have no
    // push with nobody near; then the raft once, for the common code.
    // --------------------------------------------------------------------------

    private static IEnumerator CartAll(TestPilot t)
    {
        PilotDev5.Day();
        PilotKit.Cfg(Features, "Dvergr rune devices", true);
        PilotKit.Cfg(Features, "Device batteries", true);
        PilotKit.Cfg(Engines, TopKey, 24f);
        // The cart steps run only while RuneDevices.CartsOn is true. The raft steps below run
        // either way.
        if (RuneDevices.CartsOn)
        {
            // Ground is reused to reach open meadow and rearm her before the cart is placed.
            yield return t.Run(CartSuite, "open ground", Ground, 120f);
            yield return t.Run(CartSuite, "put a cart down", CartDown, 60f);
            yield return t.Run(CartSuite, "fit the Eldflaug on the cart and seat a battery", CartFit, 60f);
            yield return t.Run(CartSuite, "a burst moves the cart and the cap holds", CartBurst, 90f);
            yield return t.Run(CartSuite, "no push with nobody near", CartAlone, 90f);
        }

        if (_cart != null)
        {
            // The cart goes through ZNetScene.Destroy, the same call Leave uses for the ship.
            ZNetScene.instance.Destroy(_cart.gameObject);
        }

        _cart = null;
        Free();
        // With _hull set to "Raft", Helm spawns a raft into _karve, so FitFeed and Burst work on
        // the raft unchanged.
        _hull = "Raft";
        PilotKit.Cfg(Engines, TopKey, 14f);
        yield return t.Run(CartSuite, "reach deep water", ToSea, 180f);
        yield return t.Run(CartSuite, "take the raft helm", Helm, 60f);
        yield return t.Run(CartSuite, "fit the Eldflaug on the raft and seat a battery", FitFeed, 60f);
        yield return t.Run(CartSuite, "a burst speeds the raft up", c => Burst(c, 14f, "raft"), 60f);
        yield return Leave();
        // Puts the karve back as the hull for the next ShipAll run.
        _hull = "Karve";
    }

    /// <summary>A cart is put down a few metres from her, on a clear lane.</summary>
    private static IEnumerator CartDown(TestPilot.Check c)
    {
        var me = PilotKit.Me;
        var hull = ZNetScene.instance.GetPrefab("Cart");
        // c.Expect returns its condition, so a failed check here also ends the step.
        if (!c.Expect(hull != null, "no cart prefab"))
        {
            yield break;
        }

        // Look for a clear stretch ahead rather than put a cart through someone's hall.
        var ahead = me.transform.forward;
        ahead.y = 0;
        ahead.Normalize();
        var clear = false;
        // Up to 12 bearings, 30° apart, are tried, starting from her facing. The first bearing
        // found clear becomes the lane.
        for (var i = 0; i < 12 && !clear; i++)
        {
            var dir = Quaternion.Euler(0f, i * 30f, 0f) * ahead;
            // The probe is 5 m out along the bearing and 1.4 m up. A 0.8 m sphere is swept 30 m
            // forward and then 30 m back from it.
            var probe = me.transform.position + dir * 5f + Vector3.up * 1.4f;
            clear = true;
            for (var s = 0; s < 2 && clear; s++)
            {
                foreach (var hit in Physics.SphereCastAll(probe, 0.8f, s == 0 ? dir : -dir, 30f,
                             Physics.AllLayers, QueryTriggerInteraction.Ignore))
                {
                    // Scenery coming down to meet the ground is no wall.
                    if (hit.normal.y < 0.6f && !hit.collider.transform.IsChildOf(me.transform))
                    {
                        clear = false;
                        break;
                    }
                }
            }

            // If no bearing is clear, ahead stays her original facing, the cart is placed there
            // anyway, and clear_lane records false.
            if (clear)
            {
                ahead = dir;
            }
        }

        c.Put("clear_lane", clear);
        var at = me.transform.position + ahead * 5f;
        // The cart is placed 5 m out, 0.6 m above the ground height, facing along the lane.
        at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.6f;
        _cart = UnityEngine.Object.Instantiate(hull, at,
            Quaternion.LookRotation(ahead)).GetComponent<Vagon>();
        yield return new WaitForSeconds(4f);
        c.Put("deck", _cart.GetComponent<RuneDeck>() != null);
        c.Expect(_cart.GetComponent<RuneDeck>() != null, "the cart has no rune deck");
        // Upright means the cart's up axis is within about 37° of world up (a dot product above
        // 0.8).
        c.Expect(Vector3.Dot(_cart.transform.up, Vector3.up) > 0.8f, "the cart is not upright");
    }

    /// <summary>The Eldflaug and then a battery both go on through the cart's UseItem.</summary>
    private static IEnumerator CartFit(TestPilot.Check c)
    {
        var me = PilotKit.Me;
        var deck = _cart != null ? _cart.GetComponent<RuneDeck>() : null;
        if (!c.Expect(deck != null, "no deck on the cart"))
        {
            yield break;
        }

        PilotKit.ClearBag();   // starts with nothing, so the counts are the fitting's own
        c.Put("hover_before", PilotKit.Plain(_cart.GetHoverText()));
        var rocket = PilotKit.Give("MP_Rune_Eldflaug");
        c.Expect(rocket != null, "no Eldflaug item");
        // The rocket has to go on before the battery. Both go through the cart's own UseItem.
        var used = _cart.UseItem(me, rocket);
        yield return new WaitForSeconds(1f);
        var battery = PilotKit.Give("MP_DeviceBattery");
        c.Expect(battery != null, "no Device Battery item");
        // If the battery item is missing, UseItem is never called and seated is false.
        var seated = battery != null && _cart.UseItem(me, battery);
        yield return new WaitForSeconds(1f);
        c.Put("used", used);
        c.Put("seated", seated);
        c.Put("fitted", deck.HasRocket);
        c.Put("power", deck.Power);
        c.Put("units", PilotKit.F(deck.Units));
        c.Put("hover_after", PilotKit.Plain(_cart.GetHoverText()));
        var nozzle = _cart.transform.Find("MP_RuneStern");
        c.Put("nozzle", nozzle != null);
        // The camera stands 5 m behind the push direction, 3 m to the side and 2.5 m up.
        var eye = _cart.transform.position - deck.Push() * 5f + _cart.transform.right * 3f +
                  Vector3.up * 2.5f;
        Eye(nozzle != null ? nozzle.position : _cart.transform.position, eye);
        yield return new WaitForSeconds(0.5f);
        yield return PilotDev5.Shot("runecart_fitted", c);
        Free();
        c.Expect(used && deck.HasRocket, "the Eldflaug did not fit the cart");
        // A newly seated battery must give Power 1 and 120 units, within 0.01.
        c.Expect(deck.Power == 1 && Mathf.Abs(deck.Units - 120f) < 0.01f,
            "a new battery did not seat with 120 units");
        c.Expect(nozzle != null, "no nozzle look at the back of the cart");
    }

    /// <summary>A burst with her beside the cart sets it going, and the cap holds.</summary>
    private static IEnumerator CartBurst(TestPilot.Check c)
    {
        var me = PilotKit.Me;
        var deck = _cart != null ? _cart.GetComponent<RuneDeck>() : null;
        if (!c.Expect(deck != null && deck.HasRocket, "no rocket on the cart"))
        {
            yield break;
        }

        var body = _cart.GetComponent<Rigidbody>();
        var start = _cart.transform.position;
        var units = deck.Units;
        // CartFor(me, 1) must return this very deck, because the burst below is asked through that
        // same lookup.
        c.Put("near_deck_found",
            RuneDeck.CartFor(me, 1) == deck);
        c.Expect(RuneDeck.CartFor(me, 1) == deck,
            "the burst key would not find the cart");
        // The camera stands off to the side of the lane ahead and a little up.
        var push = deck.Push();
        // The camera looks at a point 8 m down the lane and stands 14 m to the side of it (push
        // crossed with up) and 5 m up.
        Eye(start + push * 8f,
            start + push * 8f + Vector3.Cross(push, Vector3.up) * 14f + Vector3.up * 5f);
        var trace = "";
        var nextSample = 0f;
        yield return new WaitForSeconds(0.6f);
        // If the lookup finds nothing, no burst is asked and the checks below fail.
        RuneDeck.CartFor(me, 1)?.AskBurst(me);
        float top = 0;
        var burnt = false;
        var shot = false;
        // Over 7 s of counted frame time, it tracks top speed and whether Burning was ever seen.
        // It also adds a speed sample to the trace every 0.5 s.
        for (var w = 0f; w < 7f; w += Time.deltaTime)
        {
            top = Mathf.Max(top, body.linearVelocity.magnitude);
            burnt |= deck.Burning;
            if (w >= nextSample)
            {
                nextSample += 0.5f;
                trace += PilotKit.F(body.linearVelocity.magnitude) + " ";
            }

            if (!shot && w > 1.6f)
            {
                shot = true;
                yield return PilotDev5.Shot("runecart_moving", c);
            }

            yield return null;
        }

        Free();
        var metres = _cart.transform.position - start;
        metres.y = 0f;
        c.Put("moved_metres", PilotKit.F(metres.magnitude));
        c.Put("speed_trace", trace);
        c.Put("speed_top", PilotKit.F(top));
        c.Put("pushed_seconds", PilotKit.F(deck.PushedFor));
        c.Put("units_before", PilotKit.F(units));
        c.Put("units_after", PilotKit.F(deck.Units));
        c.Put("burning_seen", burnt);
        c.Expect(metres.magnitude >= 10f, "the cart moved less than 10 m");
        // Allows a 0.75 m/s margin over 12 m/s.
        c.Expect(top <= 12.75f, "the cart went past 12 m/s");
        c.Expect(top > 3f, "the cart never sped up");
        // Each burst must use exactly 20 units. Starting from a new battery, 120 becomes 100.
        c.Expect(Mathf.Abs(deck.Units - (units - 20f)) < 0.01f,
            "a burst did not burn 20 units");
        c.Expect(burnt, "the rocket never showed as burning");
        yield return new WaitForSeconds(4f);
    }

    /// <summary>Stand out of the burst key's reach and ask again: the cart stays.</summary>
    private static IEnumerator CartAlone(TestPilot.Check c)
    {
        var me = PilotKit.Me;
        var deck = _cart != null ? _cart.GetComponent<RuneDeck>() : null;
        if (!c.Expect(deck != null && deck.HasRocket, "no rocket on the cart"))
        {
            yield break;
        }

        // Let the run from the burst above die: a rumble looks like a push.
        var body = _cart.GetComponent<Rigidbody>();
        // Polls every 0.5 s, for up to 24 polls, until the cart's speed drops to 0.3 m/s or less.
        for (var w = 0f; w < 12f && body.linearVelocity.magnitude > 0.3f; w += 0.5f)
        {
            yield return new WaitForSeconds(0.5f);
        }

        // She is moved 34 m along world x from the cart and set 1 m above the ground there.
        var far = _cart.transform.position + Vector3.right * 34f;
        far.y = ZoneSystem.instance.GetGroundHeight(far) + 1f;
        me.TeleportTo(far, Quaternion.identity, false);
        yield return new WaitForSeconds(3f);
        c.Put("distance", PilotKit.F(Vector3.Distance(
            me.transform.position, _cart.transform.position)));
        // The lookup must find no cart at this distance, as the message says.
        c.Expect(RuneDeck.CartFor(me, 1) == null,
            "the burst key still finds a cart 34 m away");
        // PushedFor is cumulative, so the burst's effect is read as the change from this value.
        var burnt = deck.PushedFor;
        var start = _cart.transform.position;
        // Through the same door the burst key uses.
        deck.AskBurst(me);
        yield return new WaitForSeconds(5f);
        var metres = _cart.transform.position - start;
        metres.y = 0f;
        c.Put("moved_metres", PilotKit.F(metres.magnitude));
        c.Put("pushed_seconds", PilotKit.F(deck.PushedFor - burnt));
        // Both the rocket's push time and the cart's horizontal movement must stay close to zero.
        c.Expect(deck.PushedFor - burnt < 0.01f, "the rocket pushed with nobody near");
        c.Expect(metres.magnitude < 1.5f, "the cart moved with nobody near");
    }

    private static IEnumerator ToSea(TestPilot.Check c)
    {
        Player me = PilotKit.Me;
        var at = me.transform.position;
        var found = false;
        // Rings run from 200 m to 8,900 m in 150 m steps, with 24 bearings 15° apart. The first
        // point that passes Deep ends both loops.
        for (var r = 200f; r < 9000f && !found; r += 150f)
        {
            for (var i = 0; i < 24 && !found; i++)
            {
                var a = i * 15f * Mathf.Deg2Rad;
                var x = at.x + Mathf.Cos(a) * r;
                var z = at.z + Mathf.Sin(a) * r;
                if (!Deep(x, z))
                {
                    continue;
                }

                // The height of 30 is only used for the teleport, which puts her 32 m up. It is
                // replaced by the water level after she arrives.
                _sea = new Vector3(x, 30f, z);
                found = true;
            }
        }

        if (!c.Expect(found, "no deep ocean within 9 km"))
        {
            yield break;
        }

        me.TeleportTo(_sea + Vector3.up * 2f, Quaternion.identity, true);
        yield return new WaitForSeconds(1f);
        // Polls like Ground, but gives up after 180 polls (w reaches 90).
        for (var w = 0f;
             w < 90f && (me.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(_sea));
             w += 0.5f)
        {
            yield return new WaitForSeconds(0.5f);
        }

        yield return new WaitForSeconds(3f);
        // Flat water and still air for the runs that follow.
        _sea.y = ZoneSystem.instance.m_waterLevel;
        EnvMan.instance.SetDebugWind(0f, 0.05f);
        EnvMan.instance.m_debugEnv = "Clear";
        c.Put("sea", _sea);
    }

    /// <summary>Ocean, and deep for 150 m in every direction.</summary>
    private static bool Deep(float x, float z)
    {
        var world = WorldGenerator.instance;
        if (world.GetBiome(x, z) != Heightmap.Biome.Ocean ||
            world.GetHeight(x, z) > 20f)
        {
            return false;
        }

        for (var i = 0; i < 16; i++)
        {
            var a = i * 22.5f * Mathf.Deg2Rad;
            var x2 = x + Mathf.Cos(a) * 150f;
            var z2 = z + Mathf.Sin(a) * 150f;
            if (world.GetHeight(x2, z2) > 20f)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Spawns the _hull prefab beside the sea point and puts her at its helm.
    /// </summary>
    private static IEnumerator Helm(TestPilot.Check c)
    {
        Player me = PilotKit.Me;
        var prefab = ZNetScene.instance.GetPrefab(_hull);
        if (!c.Expect(prefab != null, "no " + _hull + " prefab"))
        {
            yield break;
        }

        // The hull is spawned 10 m along +x from the sea point and 0.3 m above water level.
        _karve = UnityEngine.Object.Instantiate(prefab,
            new Vector3(_sea.x + 10f, _sea.y + 0.3f, _sea.z), Quaternion.identity).GetComponent<Ship>();
        yield return new WaitForSeconds(4f);
        Transform helm = _karve.m_shipControlls.m_attachPoint;
        // She is placed 0.6 m above the attach point, facing the way the hull faces.
        me.TeleportTo(helm.position + Vector3.up * 0.6f,
            _karve.transform.rotation, false);
        yield return new WaitForSeconds(2.5f);
        // The attach is asked again until it takes; she stands on its point first.
        for (var i = 0; i < 6 && me.GetControlledShip() != _karve; i++)
        {
            _karve.m_shipControlls.Interact(me, false, false);
            yield return new WaitForSeconds(1f);
        }

        c.Put("deck", _karve.GetComponent<RuneDeck>() != null);
        c.Expect(me.GetControlledShip() == _karve, "could not take the helm");
        c.Expect(_karve.GetComponent<RuneDeck>() != null, "the karve has no rune deck");
    }

    /// <summary>
    /// Fits the Eldflaug and seats a battery through the helm's UseItem on whichever hull Helm
    /// spawned. The pass rules are the same as CartFit's.
    /// </summary>
    private static IEnumerator FitFeed(TestPilot.Check c)
    {
        Player me = PilotKit.Me;
        var deck = _karve != null ? _karve.GetComponent<RuneDeck>() : null;
        if (!c.Expect(deck != null, "no deck"))
        {
            yield break;
        }

        c.Put("hover_before", PilotKit.Plain(_karve.m_shipControlls.GetHoverText()));
        var rocket = PilotKit.Give("MP_Rune_Eldflaug");
        c.Expect(rocket != null, "no Eldflaug item");
        // The rocket goes on before the battery, as on the cart.
        var used = _karve.m_shipControlls.UseItem(me, rocket);
        yield return new WaitForSeconds(1f);
        var battery = PilotKit.Give("MP_DeviceBattery");
        c.Expect(battery != null, "no Device Battery item");
        var seated = battery != null && _karve.m_shipControlls.UseItem(me, battery);
        yield return new WaitForSeconds(1f);
        c.Put("used", used);
        c.Put("seated", seated);
        c.Put("fitted", deck.HasRocket);
        c.Put("power", deck.Power);
        c.Put("units", PilotKit.F(deck.Units));
        // The bag is not emptied here, so this count includes any Eldflaug items she already had.
        c.Put("rocket_left_in_bag", PilotKit.CountOf("MP_Rune_Eldflaug"));
        c.Put("hover_after", PilotKit.Plain(_karve.m_shipControlls.GetHoverText()));
        // The Eldflaug's nozzle sits astern; the camera looks at it from astern and a
        // little above.
        var nozzle = _karve.transform.Find("MP_RuneStern");
        c.Put("nozzle", nozzle != null);
        var eye = _karve.transform.position - _karve.transform.forward * 6f +
                  _karve.transform.right * 3f + Vector3.up * 3f;
        Eye(nozzle != null ? nozzle.position : _karve.transform.position, eye);
        yield return new WaitForSeconds(0.5f);
        yield return PilotDev5.Shot("runeship_fitted", c);
        Free();
        c.Expect(used && deck.HasRocket, "the Eldflaug did not fit");
        c.Expect(deck.Power == 1 && Mathf.Abs(deck.Units - 120f) < 0.01f,
            "a new battery did not seat with 120 units");
        c.Expect(nozzle != null, "no nozzle look at the stern");
    }

    /// <summary>Burst once and read the top speed against the cap.</summary>
    private static IEnumerator Burst(TestPilot.Check c, float cap, string tag)
    {
        Player me = PilotKit.Me;
        var deck = _karve != null ? _karve.GetComponent<RuneDeck>() : null;
        if (!c.Expect(deck != null && deck.HasRocket, "no rocket fitted"))
        {
            yield break;
        }

        // The cap is set before the wait, so it is in force for this whole burst.
        PilotKit.Cfg(Engines, TopKey, cap);
        // Waits up to 12 s, in 0.5 s polls, until the hull slows to 1.5 m/s or less.
        for (var w = 0f; w < 12f && _karve.GetSpeed() > 1.5f; w += 0.5f)   // the run from the last one has to be out
        {
            yield return new WaitForSeconds(0.5f);
        }

        yield return new WaitForSeconds(1f);
        var before = _karve.GetSpeed();
        var units = deck.Units;
        var start = _karve.transform.position;
        // The camera stands off the starboard bow, high up, and looks at the water ahead.
        var eye = start + _karve.transform.right * 26f +
                  _karve.transform.forward * 18f + Vector3.up * 14f;
        Eye(start + _karve.transform.forward * 18f, eye);
        yield return new WaitForSeconds(0.6f);
        yield return PilotDev5.Shot("runeship_" + tag + "_start", c);
        deck.AskBurst(me);
        // top starts at the speed before the burst, so it is never less than that speed.
        float top = before;
        var burnt = false;
        var shots = 0;
        for (float w = 0; w < 5f; w += Time.deltaTime)
        {
            top = Mathf.Max(top, _karve.GetSpeed());
            burnt |= deck.Burning;
            // The nozzle close-up starts once counted time passes 1.2 s and the burning shot once
            // it passes 2.6 s. The 20 close-up frames add to w only once, so both shots fall later
            // in real time.
            if (shots == 0 && w > 1.2f)
            {
                // Close on the nozzle for a few frames, then back to the wide view.
                shots = 1;
                var nozzle = _karve.transform.Find("MP_RuneStern");
                for (var f = 0; f < 20; f++)
                {
                    var at = nozzle != null ? nozzle.position : _karve.transform.position;
                    Eye(at, at - _karve.transform.forward * 5f +
                            _karve.transform.right * 4f + Vector3.up * 2.5f);
                    yield return null;
                }

                yield return PilotDev5.Shot("runeship_" + tag + "_nozzle", c);
                // The camera goes back to the wide view for the burning shot and the rest of the
                // run.
                Eye(start + _karve.transform.forward * 18f, eye);
            }

            if (shots == 1 && w > 2.6f)
            {
                shots = 2;
                yield return PilotDev5.Shot("runeship_" + tag + "_burning", c);
            }

            yield return null;
        }

        Free();
        var metres = _karve.transform.position - start;
        metres.y = 0f;
        c.Put("cap", PilotKit.F(cap));
        c.Put("speed_before", PilotKit.F(before));
        c.Put("speed_top", PilotKit.F(top));
        c.Put("moved_metres", PilotKit.F(metres.magnitude));
        c.Put("pushed_seconds", PilotKit.F(deck.PushedFor));
        c.Put("units_before", PilotKit.F(units));
        c.Put("units_after", PilotKit.F(deck.Units));
        c.Put("burning_seen", burnt);
        c.Expect(Mathf.Abs(deck.Units - (units - 20f)) < 0.01f,
            "a burst did not burn 20 units");
        // With a speed of 0.4 m/s before the burst, top must exceed 3.4 m/s. With a cap of 6 it
        // must also be at or below 6.75 m/s.
        c.Expect(top > before + 3f, "the karve did not speed up by 3 m/s");
        c.Expect(top <= cap + 0.75f, "the karve went past the top speed");
        c.Expect(burnt, "the rocket never showed as burning");
        yield return new WaitForSeconds(4f);   // let the run run its course
    }

    private static IEnumerator Leave()
    {
        Player me = PilotKit.Me;
        // Control is stopped only when she holds a ship. AttachStop runs either way.
        if (me.GetControlledShip() != null)
        {
            me.StopDoodadControl();
        }

        me.AttachStop();
        yield return new WaitForSeconds(1f);
        // Waits 1 s after letting go before destroying the hull.
        if (_karve != null)
        {
            ZNetScene.instance.Destroy(_karve.gameObject);
        }

        // The field is cleared so that later step guards see no hull.
        _karve = null;
        Free();
    }

    /// <summary>
    /// Sea point found by ToSea, with its y set to water level once she arrives.
    /// </summary>
    private static Vector3 _sea;
    private static Ship _karve;
    /// <summary>
    /// _peak is the highest y reached in Launch and Glide, and _health is her health before the
    /// launch.
    /// </summary>
    private static float _peak, _health;
    /// <summary>
    /// Launch start point, the origin of Glide's horizontal distance and apex gain.
    /// </summary>
    private static Vector3 _from;
}
