/*
 * Runs a suite of coroutine checks that put the local player on dragon and horse mounts through
 * the game's own use key and controls, and records each outcome. Register files the coroutine
 * under one key, and All runs its steps in a fixed order: ready the world, try a dragon with
 * riding off and then on, retry the saddled dragon with riding off, check the saddle recipe, then
 * ride a horse. The spawned whelp lives in a shared field across steps, so SaddledThenOff works
 * only after the riding-on dragon step has left a saddled whelp. Drive reports its distance
 * through a shared field that callers read straight after it. A teardown at the end releases the
 * player, removes both creatures and turns dragon riding and horses off.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// How a player actually gets on a mount. The use key is pressed on the
    /// saddle through the player's own Interact, with the hovered object set
    /// first, and jump and crouch are held through Keys.TestButton.
    internal static class PilotDragonPlayer
    {
        /// <summary>
        /// Suite key, used both for registration and as the first argument of every t.Run in All.
        /// </summary>
        private const string S = "dragonplayer";
        /// <summary>
        /// Spawned by Dragon and kept between steps so SaddledThenOff can reuse the dragon saddled
        /// in the riding-on run. Horse and the teardown remove it.
        /// </summary>
        private static GameObject _whelp;
        /// <summary>
        /// Spawned by Horse and removed only in All's teardown.
        /// </summary>
        private static GameObject _horse;
        /// <summary>
        /// Horizontal metres covered by the most recent Drive. A coroutine cannot return a value,
        /// so callers read this right after the walk drive, before the run drive overwrites it.
        /// </summary>
        private static float _went;

        internal static void Register()
        {
            // Assigning by key replaces any earlier entry under the same name instead of adding a
            // second suite.
            TestPilot.Suites[S] = All;
        }

        private static IEnumerator All(TestPilot t)
        {
            PilotDev5.Day();
            yield return t.Run(S, "settings and open land", delegate (TestPilot.Check c) { return Ready(c); }, 150f);
            yield return t.Run(S, "dragon riding off: a spawned saddle, get on, hold jump", delegate (TestPilot.Check c) { return Dragon(c, false); }, 200f);
            yield return t.Run(S, "dragon riding on: saddle, get on, hold jump, walk", delegate (TestPilot.Check c) { return Dragon(c, true); }, 240f);
            // Must follow the riding-on Dragon step, because it expects the saddled whelp that
            // step leaves in _whelp.
            yield return t.Run(S, "a dragon saddled earlier, then Dragon riding off: get on, hold jump", delegate (TestPilot.Check c) { return SaddledThenOff(c); }, 200f);
            yield return t.Run(S, "the dragon saddle at the forge", delegate (TestPilot.Check c) { return Forge(c); }, 60f);
            yield return t.Run(S, "a horse walks and runs on flat ground", delegate (TestPilot.Check c) { return Horse(c); }, 200f);

            // Teardown runs after every step, whether each step passed or not, and leaves the
            // player as an ordinary unmounted, mortal character.
            Player p = PilotKit.Me;
            if (p != null)
            {
                // Clearing the held test button stops jump or crouch from staying pressed for the
                // player after the suite.
                Keys.TestButton = null;
                // Control of the saddle is released before the attachment, the same order used
                // wherever the player gets off in this suite.
                if (p.IsAttached()) { p.StopDoodadControl(); p.AttachStop(); }
                p.SetGodMode(false);
            }
            PilotKit.Remove(_whelp);
            PilotKit.Remove(_horse);
            // Each ServerCfg call is paired with a check of the live flag that should follow from
            // the setting.
            yield return PilotKit.ServerCfg("0 - Features", "Dragon riding", false, delegate { return !WildDragonRide.On; });
            PilotKit.Cfg("0 - Features", "Horses", false);
        }

        private static IEnumerator Ready(TestPilot.Check c)
        {
            yield return PilotKit.ServerCfg("0 - Features", "Mounts", true, delegate { return Mounts.Enabled; }, c);
            yield return PilotKit.ServerCfg("0 - Features", "Wild dragons", true, delegate { return WildDragons.On; }, c);
            yield return PilotKit.ServerCfg("0 - Features", "Baby dragons", true, delegate { return WildDragonBabies.On; }, c);
            yield return PilotKit.ServerCfg("0 - Features", "Dragon raising", false, delegate { return !DragonRaise.On; }, c);
            yield return PilotKit.ServerCfg("0 - Features", "Dragon riding", false, delegate { return !WildDragonRide.On; }, c);
            PilotKit.Cfg("0 - Features", "Horses", true);
            WildDragons.Follow();
            TameDeer.Sync();
            Mounts.Apply();
            // God mode and the clearing come only after the player is on land, so the cleared area
            // is centred where the mounts will be spawned.
            yield return PilotDev5.OnLand(c);
            Player p = PilotKit.Me;
            p.SetGodMode(true);
            // The 80 and 70 metre radii comfortably hold the spawn points used later, 12 m ahead
            // for the whelp and 6 m ahead for the horse.
            PilotDev5.ClearAround(p.transform.position, 80f, p);
            PilotDev5.ClearGrowth(p.transform.position, 70f);
            PilotDragonWire.ClearStage(p.transform.position, 70f);
            yield return new WaitForSeconds(2f);
            // These values are recorded after a two second pause, so they show the settings as
            // they stand once applied.
            c.Put("mounts", Mounts.Enabled);
            c.Put("riding", WildDragonRide.On);
            c.Put("raising", DragonRaise.On);
            c.Put("at", p.transform.position.ToString("F0"));
        }

        /// The saddle seat of a creature, read from its Tameable.
        private static Sadle SaddleOf(GameObject go)
        {
            // Returns null when the object is missing or has no Tameable. Every caller checks the
            // seat for null before using it.
            Tameable t = go == null ? null : go.GetComponent<Tameable>();
            return t == null ? null : t.m_saddle;
        }

        private static void Hover(Player p, GameObject go)
        {
            // Harmony's Traverse writes the private hover field, so the next use or item acts on
            // this object as if the player were looking at it.
            Traverse.Create(p).Field("m_hovering").SetValue(go);
        }

        /// The use key: hover the target, then the player's own Interact.
        private static void PressUse(Player p, GameObject go)
        {
            Hover(p, go);
            // The private Interact is found by its parameter list (GameObject, bool, bool) and
            // called with both flags false, the same path a real key press takes.
            Traverse.Create(p).Method("Interact", new System.Type[] { typeof(GameObject), typeof(bool), typeof(bool) })
                .GetValue(new object[] { go, false, false });
        }

        private static void UseFromBag(Player p, GameObject on, ItemDrop.ItemData item)
        {
            // Hovering first makes the item use from the inventory apply to the creature, which is
            // how the saddle is put on.
            Hover(p, on);
            p.UseItem(p.GetInventory(), item, false);
        }

        private static Vector3 Beside(GameObject go)
        {
            // Returns a spot one metre past the creature's radius along its right side. For
            // example, a radius of 1.5 gives 2.5 m. Without a Character the radius counts as 1,
            // giving 2 m.
            Character c = go.GetComponent<Character>();
            float r = (c != null ? c.GetRadius() : 1f) + 1f;
            Vector3 pos = go.transform.position + go.transform.right * r;
            // When solid ground is found the spot is lifted to 0.2 m above it. Otherwise it keeps
            // the creature's height.
            if (ZoneSystem.instance.GetSolidHeight(pos, out float h)) { pos.y = h + 0.2f; }
            return pos;
        }

        private static string SpeedOf(Sadle s)
        {
            // Reads the private m_speed of the saddle, or returns "none" when there is no seat.
            return s == null ? "none" : Traverse.Create(s).Field("m_speed").GetValue().ToString();
        }

        /// Straight ahead with the forward key for a while, noting the top
        /// velocity and the metres covered, then a few frames back to stop.
        private static IEnumerator Drive(TestPilot.Check c, string tag, GameObject mount, bool run, float seconds)
        {
            Player p = PilotKit.Me;
            Character body = mount.GetComponent<Character>();
            Sadle sadle = SaddleOf(mount);
            // The direction is taken once and flattened, so the rider keeps looking level along
            // the mount's starting heading even if the mount turns.
            Vector3 ahead = mount.transform.forward; ahead.y = 0f; ahead.Normalize();
            Vector3 start = mount.transform.position;
            float top = 0f;
            float until = Time.time + seconds;
            while (Time.time < until)
            {
                p.SetLookDir(ahead, 0f);
                // Forward input only. In the game's flag order the tenth flag after the vector is
                // run, so only this flag changes between a walk and a run.
                p.SetControls(new Vector3(0f, 0f, 1f), false, false, false, false, false, false, false, false, run, false, false);
                // The peak is taken over the whole velocity, vertical part included.
                top = Mathf.Max(top, body.GetVelocity().magnitude);
                yield return null;
            }
            // Height is dropped so a climb does not count. For example, 30 m ahead and 4 m up
            // records 30.
            Vector3 moved = mount.transform.position - start; moved.y = 0f;
            _went = moved.magnitude;

            c.Put(tag + "_metres", PilotKit.F(moved.magnitude));
            // Average ground pace: 36 m over 6 s records 6.
            c.Put(tag + "_pace", PilotKit.F(moved.magnitude / seconds));
            c.Put(tag + "_top_velocity", PilotKit.F(top));
            c.Put(tag + "_saddle_speed", SpeedOf(sadle));
            c.Put(tag + "_seated", p.IsAttached());
            c.Put(tag + "_speeds", "walk " + PilotKit.F(body.m_walkSpeed) + ", jog " + PilotKit.F(body.m_speed) + ", run " + PilotKit.F(body.m_runSpeed));

            // Twenty frames of backward input brake the mount, and the one second wait lets it
            // settle before the next drive or dismount.
            for (int i = 0; i < 20; i++) { p.SetControls(new Vector3(0f, 0f, -1f), false, false, false, false, false, false, false, false, false, false, false); yield return null; }
            yield return new WaitForSeconds(1f);
        }

        /// Either setting: tame and saddle a whelp, press use on the seat, hold
        /// jump, and with riding on, land and walk.
        private static IEnumerator Dragon(TestPilot.Check c, bool riding)
        {
            Player p = PilotKit.Me;
            yield return PilotKit.ServerCfg("0 - Features", "Dragon riding", riding, delegate { return WildDragonRide.On == riding; }, c);
            c.Put("riding_setting", WildDragonRide.On);

            // Gets off any earlier mount and replaces any earlier whelp, so each run of this step
            // starts with a fresh dragon.
            if (p.IsAttached()) { p.StopDoodadControl(); p.AttachStop(); }
            PilotKit.Remove(_whelp); _whelp = null;
            Vector3 home = p.transform.position;
            // The baby prefab of the first wild dragon kind is spawned 12 m ahead, one at a time.
            _whelp = PilotKit.Spawn(WildDragonBabies.PrefabOf(WildDragons.Kinds[0]), home + p.transform.forward * 12f, 1);
            if (!c.Expect(_whelp != null, "no whelp")) { yield break; }
            yield return new WaitForSeconds(2f);
            Character body = _whelp.GetComponent<Character>();
            Tameable tame = _whelp.GetComponent<Tameable>();
            c.Put("whelp_from_player", PilotKit.F(Vector3.Distance(p.transform.position, _whelp.transform.position)));
            // Positive when the whelp settled below the player's starting height.
            c.Put("whelp_drop", PilotKit.F(home.y - _whelp.transform.position.y));

            // The area command is tried first. The loop then makes up to three further attempts,
            // stopping as soon as the body reports tamed, by claiming the network object if
            // another peer owns it, calling the private Tame, then MakeTame.
            Tameable.TameAllInArea(_whelp.transform.position, 5f);
            yield return null;
            c.Put("tamed_by_command", body.IsTamed());
            for (int tries = 0; tries < 3 && !body.IsTamed(); tries++)
            {
                ZNetView view = _whelp.GetComponent<ZNetView>();
                if (view != null && view.IsValid() && !view.IsOwner()) { view.ClaimOwnership(); }
                if (tame != null) { Traverse.Create(tame).Method("Tame").GetValue(); }
                yield return null;
                if (!body.IsTamed()) { _whelp.GetComponent<MonsterAI>()?.MakeTame(); }
                yield return new WaitForSeconds(0.5f);
            }
            ZNetView zdos = _whelp.GetComponent<ZNetView>();
            // Stores GrowTime under GrownHash on the whelp's network record. The three second
            // pause comes before taming and youth are read.
            zdos.GetZDO().Set(WildDragonBabies.GrownHash, WildDragonBabies.GrowTime);
            yield return new WaitForSeconds(3f);
            c.Put("tamed", body.IsTamed());
            if (!c.Expect(body.IsTamed(), "the dragon could not be tamed for the saddle")) { yield break; }
            c.Put("young", WildDragonRide.Young(tame));
            c.Put("name", Localization.instance.Localize(body.m_name));

            // Stands the player at Beside facing the whelp. Beside is called twice, which gives
            // the same spot while the whelp stands still.
            p.TeleportTo(Beside(_whelp), Quaternion.LookRotation(_whelp.transform.position - Beside(_whelp)), false);
            yield return new WaitForSeconds(1.5f);

            // The bag is emptied first, so the leftover count read after saddling refers only to
            // this saddle.
            PilotKit.ClearBag();
            ItemDrop.ItemData saddle = PilotKit.Give("MP_SaddleDragon", 1, 1);
            if (!c.Expect(saddle != null, "no dragon saddle item")) { yield break; }
            UseFromBag(p, _whelp, saddle);
            yield return new WaitForSeconds(2f);
            // Whether the creature is saddled is read from its network record rather than from the
            // seat object.
            bool haveSaddle = zdos.GetZDO().GetBool(ZDOVars.s_haveSaddleHash, false);
            c.Put("saddled", haveSaddle);
            c.Put("saddle_left_in_bag", PilotKit.CountOf("MP_SaddleDragon"));

            Sadle sadle = SaddleOf(_whelp);
            // Without a saddle the step ends here, and that result passes only when riding is off.
            if (!haveSaddle || sadle == null) { c.Put("seated", false); c.Expect(!riding, "the saddle did not go on with Dragon riding on"); yield break; }
            float reach = Vector3.Distance(p.transform.position, sadle.m_attachPoint.position);
            c.Put("reach_to_seat", PilotKit.F(reach));
            c.Put("use_range", PilotKit.F(sadle.m_maxUseRange));
            PressUse(p, sadle.gameObject);
            yield return new WaitForSeconds(2.5f);
            // Counts as seated only when the player is attached and the controller is this very
            // saddle.
            bool seated = p.IsAttached() && (p.GetDoodadController() as Sadle) == sadle;
            c.Put("seated", seated);
            // With riding off, a refused seat ends the step. A rider who got on anyway goes on so
            // the jump can still be recorded.
            if (!riding)
            {
                c.Expect(!seated, "with Dragon riding off the rider still got on a dragon that cannot fly");
                if (!seated) { yield break; }
            }
            else if (!c.Expect(seated, "the rider could not get on with the use key")) { yield break; }

            DragonRide ride = _whelp.GetComponent<DragonRide>();
            // Stamina and height are taken before jump is held, as the baseline for the recorded
            // change.
            float stamina0 = sadle.GetStamina();
            float h0 = ride != null ? ride.Height : 0f;
            Keys.TestButton = "Jump";
            float height = 0f;
            bool flew = false, still = true;
            // Eight seconds of frames, timed by adding up deltaTime. Jump is pressed both through
            // the seventh control flag and through the held test button.
            for (float w = 0f; w < 8f; w += Time.deltaTime)
            {
                p.SetControls(Vector3.zero, false, false, false, false, false, false, true, false, false, false, false);
                height = Mathf.Max(height, ride != null ? ride.Height : 0f);
                // One flying frame sets flew, while one unattached frame clears still.
                flew |= body.IsFlying();
                still &= p.IsAttached();
                yield return null;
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
                yield return PilotSoak.Vista("dragonplayer_on_air", Vector3.zero, 120f, 12f, 3f, c, _whelp.transform);
                // Passes only if flight was seen and the peak height went above 5 m.
                c.Expect(flew && height > 5f, "holding jump did not lift the dragon (" + height + " m)");
                Keys.TestButton = "Crouch";
                // Crouch is held for up to 15 s, checked every half second, and released early
                // once the dragon is no longer flying.
                for (float w = 0f; w < 15f && body.IsFlying(); w += 0.5f) { yield return new WaitForSeconds(0.5f); }
                Keys.TestButton = null;
                c.Put("landed", !body.IsFlying());
                yield return new WaitForSeconds(1.5f);
            }

            // Gets back on if the rider came off during flight or landing, so the drives start
            // seated.
            if (!p.IsAttached() && sadle != null) { PressUse(p, sadle.gameObject); yield return new WaitForSeconds(2f); }
            yield return Drive(c, "walk", _whelp, false, 6f);
            // Saved before the run drive overwrites _went.
            float walked = _went;
            yield return Drive(c, "run", _whelp, true, 6f);
            // The walking distance is enforced only with riding on. 10 m in 6 s is about 1.7 m/s.
            if (riding) { c.Expect(walked > 10f, "the dragon walked only " + walked + " m in 6 s"); }

            p.StopDoodadControl(); p.AttachStop();
            yield return new WaitForSeconds(1.5f);
        }

        /// The dragon saddled in the step before, then Dragon riding turned off:
        /// the seat must be refused, and if it is taken anyway, holding jump is
        /// recorded before getting off again.
        private static IEnumerator SaddledThenOff(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            Sadle sadle = SaddleOf(_whelp);
            // SaddleOf is checked first, so a missing whelp from an earlier failed step ends the
            // step here instead of reaching the network record.
            if (!c.Expect(sadle != null && _whelp.GetComponent<ZNetView>().GetZDO().GetBool(ZDOVars.s_haveSaddleHash, false),
                    "no saddled dragon left from the step before")) { yield break; }

            yield return PilotKit.ServerCfg("0 - Features", "Dragon riding", false, delegate { return !WildDragonRide.On; }, c);
            c.Put("riding_setting", WildDragonRide.On);

            Character body = _whelp.GetComponent<Character>();
            p.TeleportTo(Beside(_whelp), Quaternion.LookRotation(_whelp.transform.position - Beside(_whelp)), false);
            yield return new WaitForSeconds(1.5f);
            PressUse(p, sadle.gameObject);
            yield return new WaitForSeconds(2.5f);
            bool seated = p.IsAttached() && (p.GetDoodadController() as Sadle) == sadle;
            c.Put("seated", seated);
            // Line breaks in the hover text are flattened so it records as one value.
            c.Put("hover", sadle.GetHoverText().Replace('\n', ' '));

            if (seated)
            {
                DragonRide ride = _whelp.GetComponent<DragonRide>();
                float height = 0f;
                bool flew = false;
                Keys.TestButton = "Jump";
                for (float w = 0f; w < 6f; w += Time.deltaTime)
                {
                    p.SetControls(Vector3.zero, false, false, false, false, false, false, true, false, false, false, false);
                    height = Mathf.Max(height, ride != null ? ride.Height : 0f);
                    flew |= body.IsFlying();
                    yield return null;
                }
                Keys.TestButton = null;
                c.Put("jump_flying", flew);
                c.Put("jump_height_max", PilotKit.F(height));
                yield return PilotSoak.Vista("dragonplayer_off_seated_jump", Vector3.zero, 120f, 9f, 3f, c, _whelp.transform);
                p.StopDoodadControl(); p.AttachStop();
                yield return new WaitForSeconds(1.5f);
            }
            // Checked only after getting off, so the player is released whichever way the check
            // goes.
            c.Expect(!seated, "with Dragon riding off a saddled dragon still takes a rider it will never fly with");
            // Riding is turned back on before the later steps, leaving the teardown to switch it
            // off.
            yield return PilotKit.ServerCfg("0 - Features", "Dragon riding", true, delegate { return WildDragonRide.On; }, c);
        }

        /// The dragon saddle at its bench, asked of the recipe and its station.
        private static IEnumerator Forge(TestPilot.Check c)
        {
            // Takes the first riding kind, or null when there is none. The null-conditional reads
            // below then record false or "none".
            MountKind kind = WildDragonRide.Kinds.Count > 0 ? WildDragonRide.Kinds[0] : null;
            c.Put("recipe_made", kind?.Crafted != null);
            c.Put("queen_beaten", BossGates.Beaten("defeated_queen"));
            c.Put("riding_on", WildDragonRide.On);
            WildDragonRide.Follow();
            // Unlike recipe_made, this is read after Follow has been called.
            c.Put("recipe_enabled", kind?.Crafted != null && kind.Crafted.m_enabled);
            c.Put("station", kind?.Crafted?.m_craftingStation != null ? kind.Crafted.m_craftingStation.m_name + " level " + kind.Crafted.m_minStationLevel : "none");
            // There is nothing to wait for, so the coroutine ends at once after its records.
            yield break;
        }

        /// A horse, tamed and saddled, on flat ground, walking and running at
        /// its own pace.
        private static IEnumerator Horse(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            if (p.IsAttached()) { p.StopDoodadControl(); p.AttachStop(); }
            // The whelp is removed so the horse gets the cleared ground to itself.
            PilotKit.Remove(_whelp); _whelp = null;
            yield return new WaitForSeconds(1f);
            _horse = PilotKit.Spawn("MP_Horse", p.transform.position + p.transform.forward * 6f, 1);
            if (!c.Expect(_horse != null, "no horse")) { yield break; }
            yield return new WaitForSeconds(2f);
            // The horse is tamed directly through the private Tame, with no retries, unlike the
            // whelp.
            Traverse.Create(_horse.GetComponent<Tameable>()).Method("Tame").GetValue();
            yield return new WaitForSeconds(1.5f);
            p.TeleportTo(Beside(_horse), Quaternion.LookRotation(_horse.transform.position - Beside(_horse)), false);
            yield return new WaitForSeconds(1.5f);

            PilotKit.ClearBag();
            ItemDrop.ItemData saddle = PilotKit.Give("MP_SaddleHorse", 1, 1);
            UseFromBag(p, _horse, saddle);
            yield return new WaitForSeconds(1.5f);
            Sadle sadle = SaddleOf(_horse);
            c.Put("saddled", _horse.GetComponent<ZNetView>().GetZDO().GetBool(ZDOVars.s_haveSaddleHash, false));
            if (!c.Expect(sadle != null, "no horse saddle seat")) { yield break; }
            c.Put("reach_to_seat", PilotKit.F(Vector3.Distance(p.transform.position, sadle.m_attachPoint.position)));
            c.Put("use_range", PilotKit.F(sadle.m_maxUseRange));
            PressUse(p, sadle.gameObject);
            yield return new WaitForSeconds(2f);
            // One retry from a fresh spot beside the horse, recording the new reach, if the first
            // use did not seat the player.
            if (!p.IsAttached())
            {
                p.TeleportTo(Beside(_horse), Quaternion.LookRotation(_horse.transform.position - Beside(_horse)), false);
                yield return new WaitForSeconds(1.5f);
                c.Put("reach_to_seat_again", PilotKit.F(Vector3.Distance(p.transform.position, sadle.m_attachPoint.position)));
                PressUse(p, sadle.gameObject);
                yield return new WaitForSeconds(2f);
            }
            c.Put("seated", p.IsAttached());
            if (!c.Expect(p.IsAttached(), "could not get on the horse with the use key")) { yield break; }

            yield return Drive(c, "walk", _horse, false, 6f);
            float walked = _went;
            yield return Drive(c, "run", _horse, true, 6f);
            // Only the walking distance is checked. The run is recorded but not judged.
            c.Expect(walked > 10f, "the horse walked only " + walked + " m in 6 s");

            p.StopDoodadControl(); p.AttachStop();
            yield return new WaitForSeconds(1.5f);
        }
    }
}
