/*
 * Registers and runs an in-game check suite for riding a dragon and a horse, keyed by S. All runs
 * its steps in a fixed order and ends by undoing what they changed. Ready sets the server features
 * and clears an area. Dragon runs twice, first with Dragon riding off and then on. SaddledThenOff
 * reuses the saddled whelp that the last Dragon run left in _whelp, Forge only reports on the
 * recipe, and Horse removes the whelp before testing a horse. The fields _whelp and _horse carry
 * spawned mounts between steps, and Drive leaves its flat distance in _went for the caller to read
 * right after.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The player on a dragon and on a horse: the settings, taming and saddling the mount, getting on
    /// with the use key, holding jump to lift off, and how far the walk and the run really move it.
    /// </summary>
    internal static class PilotDragonPlayer
    {
        /// <summary>
        /// The suite key, used both to register the suite and as the first argument of every t.Run
        /// call.
        /// </summary>
        private const string S = "dragonplayer";
        /// <summary>
        /// The baby dragon spawned by Dragon; SaddledThenOff depends on it still being there and
        /// saddled afterwards.
        /// </summary>
        private static GameObject _whelp;
        private static GameObject _horse;
        /// <summary>
        /// Flat distance from the latest Drive call, read by the caller right after that call
        /// returns.
        /// </summary>
        private static float _went;

        internal static void Register()
        {
            // Stores All under S so TestPilot can start the whole suite by that key.
            TestPilot.Suites[S] = All;
        }

        // ------------------------------------------------------------------------ suite

        private static IEnumerator All(TestPilot t)
        {
            // The numbers after each step name read as time limits in seconds, for example 240 for
            // the longest dragon run.
            PilotDev5.Day();
            yield return t.Run(S, "settings and open land", Ready, 150f);
            yield return t.Run(S, "dragon riding off: a spawned saddle, get on, hold jump", c => Dragon(c, false), 200f);
            yield return t.Run(S, "dragon riding on: saddle, get on, hold jump, walk", c => Dragon(c, true), 240f);
            // Must follow the riding-on Dragon run, because it needs the whelp and saddle that
            // step leaves behind.
            yield return t.Run(S, "a dragon saddled earlier, then Dragon riding off: get on, hold jump", SaddledThenOff, 200f);
            yield return t.Run(S, "the dragon saddle at the forge", Forge, 60f);
            yield return t.Run(S, "a horse walks and runs on flat ground", Horse, 200f);

            // Cleanup runs after every step, including steps that stopped early through yield
            // break.
            var me = PilotKit.Me;
            if (me != null)
            {
                // Clears any held test button so no step leaves Jump or Crouch pressed.
                Keys.TestButton = null;
                if (me.IsAttached())
                {
                    // Stops the doodad control before detaching, the same order each step uses to
                    // dismount.
                    me.StopDoodadControl();
                    me.AttachStop();
                }
                me.SetGodMode(false);
            }
            PilotKit.Remove(_whelp);
            PilotKit.Remove(_horse);
            // Waits until the setting has taken effect, then leaves Dragon riding and Horses off.
            yield return PilotKit.ServerCfg("0 - Features", "Dragon riding", false, () => !WildDragonRide.On);
            PilotKit.Cfg("0 - Features", "Horses", false);
        }

        private static IEnumerator Ready(TestPilot.Check c)
        {
            // Each ServerCfg waits for its predicate to hold before the next setting; raising and
            // riding must end up off here.
            yield return PilotKit.ServerCfg("0 - Features", "Mounts", true, () => Mounts.Enabled, c);
            yield return PilotKit.ServerCfg("0 - Features", "Wild dragons", true, () => WildDragons.On, c);
            yield return PilotKit.ServerCfg("0 - Features", "Baby dragons", true, () => WildDragonBabies.On, c);
            yield return PilotKit.ServerCfg("0 - Features", "Dragon raising", false, () => !DragonRaise.On, c);
            yield return PilotKit.ServerCfg("0 - Features", "Dragon riding", false, () => !WildDragonRide.On, c);
            PilotKit.Cfg("0 - Features", "Horses", true);
            // Reapplies the features after the settings change, before the player is moved to
            // land.
            WildDragons.Follow();
            TameDeer.Sync();
            Mounts.Apply();
            yield return PilotDev5.OnLand(c);

            var me = PilotKit.Me;
            // God mode stays on for the whole suite and is turned off only in All's cleanup.
            me.SetGodMode(true);
            // Clears creatures, growth and any leftover stage within a radius so spawns and
            // driving have open ground.
            PilotDev5.ClearAround(me.transform.position, 80f, me);
            PilotDev5.ClearGrowth(me.transform.position, 70f);
            PilotDragonWire.ClearStage(me.transform.position, 70f);
            yield return new WaitForSeconds(2f);
            c.Put("mounts", Mounts.Enabled);
            c.Put("riding", WildDragonRide.On);
            c.Put("raising", DragonRaise.On);
            c.Put("at", me.transform.position.ToString("F0"));
        }

        /// <summary>
        /// Returns null if the object is null or has no Tameable, so callers only need to check the
        /// result.
        /// </summary>
        private static Sadle SaddleOf(GameObject go)
        {
            var r = go != null ? go.GetComponent<Tameable>() : null;
            return r != null ? r.m_saddle : null;
        }

        /// <summary>
        /// Sets the object the player is hovering, as if the player were looking at it.
        /// </summary>
        private static void Hover(Player p, GameObject go)
        {
            Traverse.Create(p).Field("m_hovering").SetValue(go);
        }

        /// <summary>
        /// Hover comes first so the private Interact call acts on go as the looked-at object; both
        /// bools are passed as false.
        /// </summary>
        private static void PressUse(Player p, GameObject go)
        {
            Hover(p, go);
            Traverse.Create(p).Method("Interact", new[] { typeof(GameObject), typeof(bool), typeof(bool) })
                .GetValue(go, false, false);
        }

        /// <summary>
        /// Hovering first lets UseItem apply the item to the object, the way a saddle is put on an
        /// animal.
        /// </summary>
        private static void UseFromBag(Player p, GameObject on, ItemDrop.ItemData item)
        {
            Hover(p, on);
            p.UseItem(p.GetInventory(), item, false);
        }

        /// <summary>
        /// Returns a point to the mount's right, at its radius plus one metre; with radius 1.5 that
        /// is 2.5 m, or 2 m when there is no Character. The point is set 0.2 m above solid ground
        /// when ground is found, otherwise its height stays as it was.
        /// </summary>
        private static Vector3 Beside(GameObject go)
        {
            var c = go.GetComponent<Character>();
            float r = (c != null ? c.GetRadius() : 1f) + 1f;
            var spot = go.transform.position + go.transform.right * r;
            if (ZoneSystem.instance.GetSolidHeight(spot, out float h, 1000))
                spot.y = h + 0.2f;
            return spot;
        }

        private static string SpeedOf(Sadle s)
        {
            // Reads the private m_speed field through reflection; a null saddle gives "none".
            return s == null ? "none" : Traverse.Create(s).Field("m_speed").GetValue().ToString();
        }

        /// <summary>
        /// Drives the mount forward for a number of seconds, walking or running, records how far and how
        /// fast it went, its top velocity and speeds, then holds back for a moment to stop it.
        /// </summary>
        private static IEnumerator Drive(TestPilot.Check c, string tag, GameObject mount, bool run,
            float seconds)
        {
            var p = PilotKit.Me;
            var body = mount.GetComponent<Character>();
            var sadle = SaddleOf(mount);
            // Direction is flattened and normalised so the look direction stays level even if the
            // mount is pitched.
            Vector3 ahead = mount.transform.forward;
            ahead.y = 0f;
            ahead.Normalize();
            Vector3 start = mount.transform.position;
            float top = 0f;
            // Runs for game seconds, one control update per frame; the forward input is sent again
            // each frame.
            float until = Time.time + seconds;
            while (Time.time < until)
            {
                p.SetLookDir(ahead, 0f);
                p.SetControls(new Vector3(0f, 0f, 1f), false, false, false, false, false, false, false, false,
                    run, false, false);
                // Keeps the highest speed seen, not the average.
                top = Mathf.Max(top, body.GetVelocity().magnitude);
                yield return null;
            }
            // Only horizontal distance counts, so climbing or dropping does not add to the metres.
            Vector3 moved = mount.transform.position - start;
            moved.y = 0f;
            // Stored before braking, so the stopping distance is not included; pace is metres over
            // seconds, for example 30 m in 6 s gives 5.
            _went = moved.magnitude;
            c.Put(tag + "_metres", PilotKit.F(moved.magnitude));
            c.Put(tag + "_pace", PilotKit.F(moved.magnitude / seconds));
            c.Put(tag + "_top_velocity", PilotKit.F(top));
            c.Put(tag + "_saddle_speed", SpeedOf(sadle));
            c.Put(tag + "_seated", p.IsAttached());
            c.Put(tag + "_speeds",
                "walk " + PilotKit.F(body.m_walkSpeed) + ", jog " + PilotKit.F(body.m_speed) +
                ", run " + PilotKit.F(body.m_runSpeed));

            // Twenty frames of backward input bring the mount to a stop before the next drive or
            // dismount.
            for (int i = 0; i < 20; i++)
            {
                p.SetControls(new Vector3(0f, 0f, -1f), false, false, false, false, false, false, false,
                    false, false, false, false);
                yield return null;
            }
            yield return new WaitForSeconds(1f);
        }

        // ------------------------------------------------------------------------ dragon

        private static IEnumerator Dragon(TestPilot.Check c, bool riding)
        {
            var p = PilotKit.Me;
            // Sets Dragon riding to the value under test and waits until WildDragonRide.On matches
            // it.
            yield return PilotKit.ServerCfg("0 - Features", "Dragon riding", riding, () => WildDragonRide.On == riding, c);
            c.Put("riding_setting", WildDragonRide.On);
            // Dismounts and removes any earlier whelp so each run starts from a fresh spawn.
            if (p.IsAttached())
            {
                p.StopDoodadControl();
                p.AttachStop();
            }
            PilotKit.Remove(_whelp);
            _whelp = null;

            Vector3 home = p.transform.position;
            // Spawns a whelp of the first wild dragon kind 12 m ahead of the player.
            _whelp = PilotKit.Spawn(WildDragonBabies.PrefabOf(WildDragons.Kinds[0]),
                home + p.transform.forward * 12f, 1);
            if (!c.Expect(_whelp != null, "no whelp")) yield break;
            yield return new WaitForSeconds(2f);
            var body = _whelp.GetComponent<Character>();
            var tame = _whelp.GetComponent<Tameable>();
            c.Put("whelp_from_player", PilotKit.F(Vector3.Distance(p.transform.position, _whelp.transform.position)));
            // Positive when the whelp ended up lower than the player's starting height.
            c.Put("whelp_drop", PilotKit.F(home.y - _whelp.transform.position.y));

            // First tries the area tame command, then, for up to three tries, taming by hand.
            Tameable.TameAllInArea(_whelp.transform.position, 5f);
            yield return null;
            c.Put("tamed_by_command", body.IsTamed());
            for (int tries = 0; tries < 3 && !body.IsTamed(); tries++)
            {
                var claim = _whelp.GetComponent<ZNetView>();
                // Takes ownership of the network object when another peer owns it, before calling
                // the private Tame method.
                if (claim != null && claim.IsValid() && !claim.IsOwner())
                    claim.ClaimOwnership();
                if (tame != null)
                    Traverse.Create(tame).Method("Tame").GetValue();
                yield return null;
                if (!body.IsTamed())
                    _whelp.GetComponent<MonsterAI>()?.MakeTame();
                yield return new WaitForSeconds(0.5f);
            }
            var grant = _whelp.GetComponent<ZNetView>();
            // Writes GrowTime under GrownHash on the whelp's ZDO before the young flag is read
            // below.
            grant.GetZDO().Set(WildDragonBabies.GrownHash, WildDragonBabies.GrowTime);
            yield return new WaitForSeconds(3f);
            c.Put("tamed", body.IsTamed());
            // Everything after this needs a tame dragon, so the step ends here if taming failed.
            if (!c.Expect(body.IsTamed(), "the dragon could not be tamed for the saddle")) yield break;
            c.Put("young", WildDragonRide.Young(tame));
            c.Put("name", Localization.instance.Localize(body.m_name));
            // Puts the player beside the whelp, facing it, so the saddle and the seat are within
            // reach.
            p.TeleportTo(Beside(_whelp), Quaternion.LookRotation(_whelp.transform.position - Beside(_whelp)), false);
            yield return new WaitForSeconds(1.5f);

            // Empties the bag first so the saddle count read later only counts this saddle.
            PilotKit.ClearBag();
            var saddle = PilotKit.Give("MP_SaddleDragon", 1);
            if (!c.Expect(saddle != null, "no dragon saddle item")) yield break;
            UseFromBag(p, _whelp, saddle);
            yield return new WaitForSeconds(2f);

            // Whether the saddle is on is read from the ZDO flag, and the seat must also exist.
            bool equipped = grant.GetZDO().GetBool(ZDOVars.s_haveSaddleHash, false);
            c.Put("saddled", equipped);
            c.Put("saddle_left_in_bag", PilotKit.CountOf("MP_SaddleDragon"));
            var sadle = SaddleOf(_whelp);
            // Without a saddle, the step passes only when riding is off.
            if (!equipped || sadle == null)
            {
                c.Put("seated", false);
                c.Expect(!riding, "the saddle did not go on with Dragon riding on");
                yield break;
            }

            // Reach and use range are logged to explain a failed mount.
            float reach = Vector3.Distance(p.transform.position, sadle.m_attachPoint.position);
            c.Put("reach_to_seat", PilotKit.F(reach));
            c.Put("use_range", PilotKit.F(sadle.m_maxUseRange));
            PressUse(p, sadle.gameObject);
            yield return new WaitForSeconds(2.5f);
            // Seated only if attached to this dragon's saddle, not to some other seat.
            bool seated = p.IsAttached() && p.GetDoodadController() as Sadle == sadle;
            c.Put("seated", seated);

            // With riding off, being seated is a failure, but the step goes on so the jump below
            // shows what the dragon does.
            if (!riding)
            {
                c.Expect(!seated,
                    "with Dragon riding off the rider still got on a dragon that cannot fly");
                if (!seated)
                    yield break;
            }
            else if (!c.Expect(seated, "the rider could not get on with the use key"))
            {
                yield break;
            }

            float stamina0 = sadle.GetStamina();
            var ride = _whelp.GetComponent<DragonRide>();
            // Height is read from DragonRide when present, otherwise 0.
            float h0 = ride != null ? ride.Height : 0f;
            // The test button stays held through the loop and must be cleared after it, or later
            // steps see it held.
            Keys.TestButton = "Jump";
            float height = 0f;
            bool flew = false;
            bool still = true;
            float w = 0f;
            // Holds jump for 8 s of game time and records peak height, whether it flew at all, and
            // whether the rider stayed on every frame.
            while (w < 8f)
            {
                p.SetControls(Vector3.zero, false, false, false, false, false, false, true,
                    false, false, false, false);
                height = Mathf.Max(height, ride != null ? ride.Height : 0f);
                flew |= body.IsFlying();
                still &= p.IsAttached();
                yield return null;
                w += Time.deltaTime;
            }
            Keys.TestButton = null;
            c.Put("jump_flying", flew);
            c.Put("jump_height_start", PilotKit.F(h0));
            c.Put("jump_height_max", PilotKit.F(height));
            c.Put("jump_stamina", PilotKit.F(stamina0) + " to " + PilotKit.F(sadle.GetStamina()));
            c.Put("jump_still_seated", still);
            c.Put("jump_state", WildDragonRide.State(body, tame));
            if (riding)
            {
                yield return PilotSoak.Vista("dragonplayer_on_air", Vector3.zero, 120f, 12f, 3f, c, _whelp.transform,
                    1.5f, null);
                // With riding on, the dragon must have flown and climbed above 5 m.
                c.Expect(flew && height > 5f,
                    "holding jump did not lift the dragon (" + height + " m)");

                // Holds crouch to bring it down, checking every 0.5 s, for at most 15 s or until
                // it stops flying.
                Keys.TestButton = "Crouch";
                w = 0f;
                while (w < 15f && body.IsFlying())
                {
                    yield return new WaitForSeconds(0.5f);
                    w += 0.5f;
                }
                Keys.TestButton = null;
                c.Put("landed", !body.IsFlying());
                yield return new WaitForSeconds(1.5f);
            }

            // The rider may have fallen off while flying or landing, so use is pressed again
            // before driving.
            if (!p.IsAttached() && sadle != null)
            {
                PressUse(p, sadle.gameObject);
                yield return new WaitForSeconds(2f);
            }
            // Distance is read from _went right after the walk, because the run overwrites it.
            yield return Drive(c, "walk", _whelp, false, 6f);
            float walked = _went;
            yield return Drive(c, "run", _whelp, true, 6f);
            // The 10 m in 6 s walk minimum is enforced only with riding on.
            if (riding)
                c.Expect(walked > 10f,
                     "the dragon walked only " + walked + " m in 6 s");
            p.StopDoodadControl();
            p.AttachStop();
            yield return new WaitForSeconds(1.5f);
        }

        // ---------------------------------------------------------------- off with a saddle already on

        /// <summary>
        /// The dragon saddled in the step before, with Dragon riding turned off: the rider must not get
        /// on, and if it does, holding jump shows whether it still flies.
        /// </summary>
        private static IEnumerator SaddledThenOff(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            var sadle = SaddleOf(_whelp);
            // Ends at once if the previous step left no saddled whelp.
            if (!c.Expect(sadle != null
                    && _whelp.GetComponent<ZNetView>().GetZDO().GetBool(ZDOVars.s_haveSaddleHash, false),
                    "no saddled dragon left from the step before"))
                yield break;
            // Riding is turned off after the saddle is already on, which is the case under test.
            yield return PilotKit.ServerCfg("0 - Features", "Dragon riding", false, () => !WildDragonRide.On, c);
            c.Put("riding_setting", WildDragonRide.On);

            var body = _whelp.GetComponent<Character>();
            p.TeleportTo(Beside(_whelp), Quaternion.LookRotation(_whelp.transform.position - Beside(_whelp)),
                false);
            yield return new WaitForSeconds(1.5f);
            PressUse(p, sadle.gameObject);
            yield return new WaitForSeconds(2.5f);
            bool seated = p.IsAttached() && p.GetDoodadController() as Sadle == sadle;
            c.Put("seated", seated);
            // Hover text is logged on one line to show what the use prompt offers.
            c.Put("hover", sadle.GetHoverText().Replace('\n', ' '));
            if (seated)
            {
                var ride = _whelp.GetComponent<DragonRide>();
                float height = 0f;
                bool flew = false;
                Keys.TestButton = "Jump";
                // Same jump hold as in Dragon, but for 6 s and without the stamina and seat
                // checks.
                for (float w = 0f; w < 6f; w += Time.deltaTime)
                {
                    p.SetControls(Vector3.zero, false, false, false, false, false, false, true,
                        false, false, false, false);
                    height = Mathf.Max(height, ride != null ? ride.Height : 0f);
                    flew |= body.IsFlying();
                    yield return null;
                }
                Keys.TestButton = null;
                c.Put("jump_flying", flew);
                c.Put("jump_height_max", PilotKit.F(height));
                yield return PilotSoak.Vista("dragonplayer_off_seated_jump", Vector3.zero, 120f, 9f, 3f, c,
                    _whelp.transform, 1.5f, null);
                // Dismounts before the expectation so a failure does not leave the player seated.
                p.StopDoodadControl();
                p.AttachStop();
                yield return new WaitForSeconds(1.5f);
            }
            c.Expect(!seated,
                "with Dragon riding off a saddled dragon still takes a rider it will never fly with");
            // Turns riding back on at the end whatever the result.
            yield return PilotKit.ServerCfg("0 - Features", "Dragon riding", true, () => WildDragonRide.On, c);
        }

        // ---------------------------------------------------------------- the forge

        private static IEnumerator Forge(TestPilot.Check c)
        {
            // Uses the first riding kind if there is one; with none, everything reported is null
            // or false.
            var kind = WildDragonRide.Kinds.Count > 0 ? WildDragonRide.Kinds[0] : null;
            var recipe = kind?.Crafted;
            c.Put("recipe_made", recipe != null);
            c.Put("queen_beaten", BossGates.Beaten("defeated_queen"));
            c.Put("riding_on", WildDragonRide.On);
            // Follow runs after riding_on is logged, so recipe_enabled shows the state after
            // Follow.
            WildDragonRide.Follow();
            c.Put("recipe_enabled", recipe != null && recipe.m_enabled);
            c.Put("station", recipe?.m_craftingStation != null
                ? recipe.m_craftingStation.m_name + " level " + recipe.m_minStationLevel : "none");
            // Only logs values and does not wait.
            yield break;
        }

        // ----------------------------------------------------------------------- horse

        private static IEnumerator Horse(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            if (p.IsAttached())
            {
                p.StopDoodadControl();
                p.AttachStop();
            }
            // Removes the whelp so only the horse is near the player.
            PilotKit.Remove(_whelp);
            _whelp = null;
            yield return new WaitForSeconds(1f);

            _horse = PilotKit.Spawn("MP_Horse", p.transform.position + p.transform.forward * 6f, 1);
            if (!c.Expect(_horse != null, "no horse")) yield break;
            yield return new WaitForSeconds(2f);
            // Calls the private Tame directly, with no ownership claim or retries.
            Traverse.Create(_horse.GetComponent<Tameable>()).Method("Tame").GetValue();
            yield return new WaitForSeconds(1.5f);

            p.TeleportTo(Beside(_horse), Quaternion.LookRotation(_horse.transform.position - Beside(_horse)), false);
            yield return new WaitForSeconds(1.5f);
            PilotKit.ClearBag();
            // The saddle item is used without checking that Give returned one; the seat check
            // below catches a failed saddle.
            var saddle = PilotKit.Give("MP_SaddleHorse", 1);
            UseFromBag(p, _horse, saddle);
            yield return new WaitForSeconds(1.5f);

            var sadle = SaddleOf(_horse);
            c.Put("saddled", _horse.GetComponent<ZNetView>().GetZDO().GetBool(ZDOVars.s_haveSaddleHash, false));
            if (!c.Expect(sadle != null, "no horse saddle seat")) yield break;
            c.Put("reach_to_seat", PilotKit.F(Vector3.Distance(p.transform.position, sadle.m_attachPoint.position)));
            c.Put("use_range", PilotKit.F(sadle.m_maxUseRange));
            PressUse(p, sadle.gameObject);
            yield return new WaitForSeconds(2f);
            // One retry: moves beside the horse again and logs the new reach, since the horse may
            // have moved off.
            if (!p.IsAttached())
            {
                p.TeleportTo(Beside(_horse), Quaternion.LookRotation(_horse.transform.position - Beside(_horse)), false);
                yield return new WaitForSeconds(1.5f);
                c.Put("reach_to_seat_again", PilotKit.F(Vector3.Distance(p.transform.position, sadle.m_attachPoint.position)));
                PressUse(p, sadle.gameObject);
                yield return new WaitForSeconds(2f);
            }
            c.Put("seated", p.IsAttached());
            if (!c.Expect(p.IsAttached(), "could not get on the horse with the use key")) yield break;

            yield return Drive(c, "walk", _horse, false, 6f);
            float walked = _went;
            yield return Drive(c, "run", _horse, true, 6f);
            // The horse must walk over 10 m in 6 s; the run distance is only logged.
            c.Expect(walked > 10f,
                "the horse walked only " + walked + " m in 6 s");
            p.StopDoodadControl();
            p.AttachStop();
            yield return new WaitForSeconds(1.5f);
        }
    }
}
