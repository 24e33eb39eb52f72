/*
 * Runs a chain of in-game checks on a cart-mounted bellows. It sets feature switches, builds a
 * staked cart with a fitted bellows and a charged battery, then places creatures, loose wood and a
 * flame part in or beside the gust, runs the fan for a few seconds and records before-and-after
 * readings on a TestPilot.Check. The checks run in a fixed order and share static state: the cart,
 * stake and flame part, the spawned objects and creatures, and a mask of the powers seen while the
 * fan runs. Later checks need what Setup left behind, Drain reads the fire figures saved by Flame,
 * and Cleanup removes everything at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Splatform;
using UnityEngine;

namespace CysaRa.Content
{
    /// Dev tests for the deck's gust. A foe in the wind is pushed and not hurt, and a loose
    /// item in it is kicked. A flame mouth next to the wind is taken up, and it burns. The
    /// cart is staked down on flat ground for every check.
    ///
    /// The player and a tame standing in the wind are spared, even while the wind carries fire.
    ///
    /// And the drain: a staked bellows burns 1 unit a second, and with the fire in it 3, by
    /// the deck's own meter.
    internal static class PilotBellows
    {
        /// <summary>
        /// Key in TestPilot.Suites, the suite name passed to every t.Run, and the folder name
        /// ShotFile uses for pictures.
        /// </summary>
        const string Suite = "bellows";

        /// <summary>
        /// Objects made by Build, plus the spawned wood. Cleanup removes each one still alive.
        /// Drain takes the flame part out of this list when it removes it.
        /// </summary>
        static readonly List<GameObject> Made = new List<GameObject>();
        /// <summary>
        /// Creatures made by Beast. Slay removes each live one and empties the list.
        /// </summary>
        static readonly List<Character> Beasts = new List<Character>();
        /// <summary>
        /// Pinned position for each held creature. Hold keeps running only while its creature has a
        /// key here, so clearing the map lets every held creature go on its next frame.
        /// </summary>
        static readonly Dictionary<Character, Vector3> HeldAt = new Dictionary<Character, Vector3>();
        /// <summary>
        /// Made in Setup. Deck reads the RuneDeck from it, and each check stops early through Deck
        /// returning null if there is no cart.
        /// </summary>
        static Vagon _cart;
        /// <summary>
        /// Spawned beside the cart in Setup to pin it; removed in Cleanup.
        /// </summary>
        static GameObject _stake;
        /// <summary>
        /// Flame mouth built by Flame. Spared needs it still standing, and Drain removes it.
        /// </summary>
        static GameObject _flame;
        /// <summary>
        /// Gust seconds and units spent during Flame, kept for Drain's 3-a-second check. They are
        /// never reset, so they hold whatever the latest Flame run stored.
        /// </summary>
        static float _flameSeconds;
        static float _flameUnits;
        /// <summary>
        /// Carried-power mask seen during Flame; Drain reports its cost per second.
        /// </summary>
        static int _flameMask;
        /// <summary>
        /// Bitwise OR of deck.GustMask, sampled every 0.1 s by Run. Each check zeroes it before its
        /// run, so afterwards it holds every power carried at any sample. The checks test it with
        /// RuneGustMath.Has(mask, 1) for carried fire and with zero for none.
        /// </summary>
        static int _seenMask;

        /// <summary>
        /// Index assignment, so registering again replaces the suite entry instead of adding a
        /// second one.
        /// </summary>
        internal static void Register()
        {
            TestPilot.Suites[Suite] = All;
        }

        /// <summary>
        /// Turns every rune device feature on and flame damage to buildings off, and sets the blast
        /// switch from the argument. Setup reads the features' On flags to confirm the settings
        /// took.
        /// </summary>
        static void Switches(bool blast)
        {
            PilotKit.Cfg("0 - Features", "Dvergr rune devices", true);
            PilotKit.Cfg("0 - Features", "Device batteries", true);
            PilotKit.Cfg("0 - Features", "Rune bellows", true);
            PilotKit.Cfg("0 - Features", "Rune stakes", true);
            PilotKit.Cfg("0 - Features", "Rune emitters", true);
            PilotKit.Cfg("0 - Features", "Rune water mouth", true);
            PilotKit.Cfg("4 - Combat", "Rune flame burns buildings", false);
            PilotKit.Cfg("0 - Features", "Rune bellows blast", blast);
        }

        /// <summary>
        /// Order matters. Setup makes the cart. Flame builds the mouth that Spared needs and saves
        /// the fire drain that Drain reads. Drain removes the mouth. Off turns the blast switch
        /// off, so it runs last.
        /// </summary>
        static IEnumerator All(TestPilot t)
        {
            PilotDev5.Day();
            Switches(true);
            yield return t.Run(Suite, "flat ground, a staked cart with a Vindbelgr and a big battery", Setup, 150f);
            yield return t.Run(Suite, "a foe in the wind is pushed back and not hurt", Foe, 40f);
            yield return t.Run(Suite, "a loose item in the wind is pushed", Item, 40f);
            yield return t.Run(Suite, "a flame mouth next to it burns a foe down the wind", Flame, 50f);
            yield return t.Run(Suite, "the player and a tame in the wind are spared", Spared, 50f);
            yield return t.Run(Suite, "the battery drains 1 unit a second and 3 with fire carried", Drain, 40f);
            yield return t.Run(Suite, "the wind shows, dim, and has a sound", Looks, 60f);
            yield return t.Run(Suite, "with the blast switch off the bellows shoves nothing", Off, 40f);
            // Turns the blast switch back on after Off.
            Switches(true);
            Cleanup();
        }

        /// <summary>
        /// Removes creatures first, then built objects, the stake and the cart. The cart goes
        /// through ZNetScene.Destroy, the rest through PilotKit.Remove. Nulling the fields makes
        /// Deck return null afterwards.
        /// </summary>
        static void Cleanup()
        {
            Slay();
            foreach (GameObject it in Made)
            {
                if (it != null)
                {
                    PilotKit.Remove(it);
                }
            }
            Made.Clear();
            PilotKit.Remove(_stake);
            if (_cart != null)
            {
                ZNetScene.instance.Destroy(_cart.gameObject);
            }
            _stake = null;
            _flame = null;
            _cart = null;
        }

        /// <summary>
        /// Clears HeldAt before removing creatures, so any running Hold loop ends on its next pass.
        /// </summary>
        static void Slay()
        {
            HeldAt.Clear();
            foreach (Character beast in Beasts)
            {
                if (beast != null)
                {
                    PilotKit.Remove(beast.gameObject);
                }
            }
            Beasts.Clear();
        }

        static RuneDeck Deck()
        {
            return _cart == null ? null : _cart.GetComponent<RuneDeck>();
        }

        /// <summary>
        /// Drops the vertical part and normalizes. Example: (3, 5, 4) becomes (0.6, 0, 0.8). If the
        /// horizontal part has a squared length of 0.0001 or less (length 0.01 or less), it returns
        /// world forward, so callers always get a unit flat vector.
        /// </summary>
        static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            return v.sqrMagnitude > 0.0001f ? v.normalized : Vector3.forward;
        }

        /// <summary>
        /// Puts the point on the terrain height at its x and z, plus the given height.
        /// </summary>
        static Vector3 Ground(Vector3 at, float over)
        {
            at.y = ZoneSystem.instance.GetGroundHeight(at) + over;
            return at;
        }

        /// <summary>
        /// Returns null when the prefab is not found. Otherwise it sets the creator on any Piece to
        /// the local player and platform user, and records the object in Made for Cleanup.
        /// </summary>
        static GameObject Build(string prefab, Vector3 at, Quaternion turn)
        {
            GameObject src = PilotKit.Prefab(prefab);
            if (src == null)
            {
                return null;
            }
            GameObject it = UnityEngine.Object.Instantiate(src, at, turn);
            Piece piece = it.GetComponent<Piece>();
            piece?.SetCreator(PilotKit.Me.GetPlayerID(), PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
            Made.Add(it);
            return it;
        }

        /// <summary>
        /// Spawns at 0.3 above ground. It returns null if nothing spawned or the object has no
        /// Character.
        /// </summary>
        static Character Beast(string prefab, Vector3 at, bool tame = false)
        {
            GameObject obj = PilotKit.Spawn(prefab, Ground(at, 0.3f), 1);
            Character beast = obj != null ? obj.GetComponent<Character>() : null;
            if (beast == null)
            {
                return null;
            }
            BaseAI brain = obj.GetComponent<BaseAI>();
            if (brain != null)
            {
                // With its AI off, the creature neither walks nor fights, so any change in its
                // place or health comes from the wind or carried fire.
                brain.enabled = false;
            }
            if (tame)
            {
                beast.SetTamed(true);
            }
            // Max and current health start at 100 for every creature, so before-and-after readings
            // begin from a known value. Example: Flame's 5-point tick must leave 95 or less.
            beast.SetMaxHealth(100f);
            beast.SetHealth(100f);
            Beasts.Add(beast);
            return beast;
        }

        /// Holds a creature in place each frame until it dies or is let go.
        static void HoldAt(Character beast)
        {
            if (beast == null || PilotKit.Me == null)
            {
                return;
            }
            // Only the first call for a creature starts a Hold loop. Later calls just move its
            // pinned point to where it stands now.
            bool first = !HeldAt.ContainsKey(beast);
            HeldAt[beast] = beast.transform.position;
            if (first)
            {
                // Started on the player's component, so the loop lives on the player object rather
                // than on the creature.
                PilotKit.Me.StartCoroutine(Hold(beast));
            }
        }

        /// <summary>
        /// Each frame it puts the creature back on its pinned point. It stops when the creature is
        /// destroyed, dies, or loses its key in HeldAt.
        /// </summary>
        static IEnumerator Hold(Character beast)
        {
            while (beast != null && !beast.IsDead() && HeldAt.TryGetValue(beast, out Vector3 at))
            {
                beast.transform.position = at;
                Rigidbody body = beast.GetComponent<Rigidbody>();
                if (body != null)
                {
                    // Sets the rigidbody as well as the transform and zeroes its velocity, so a
                    // shove from the wind cannot build up speed between frames.
                    body.position = at;
                    body.linearVelocity = Vector3.zero;
                }
                yield return null;
            }
        }

        /// <summary>
        /// Does nothing when there is no deck or the fan is already in the wanted state. AskFan is
        /// used for both on and off. It then polls every 0.1 s until FanOn matches, giving up
        /// quietly after about 2 s (20 passes) without reporting.
        /// </summary>
        static IEnumerator Fan(bool on)
        {
            RuneDeck deck = Deck();
            if (deck == null || deck.FanOn == on)
            {
                yield break;
            }
            deck.AskFan(PilotKit.Me);
            for (float w = 0f; w < 2f && deck.FanOn != on; w += 0.1f)
            {
                yield return new WaitForSeconds(0.1f);
            }
        }

        /// <summary>
        /// The deck is read once, before the fan starts. The up to 2 s spent waiting for the fan is
        /// not counted in the given seconds. Example: Run(3f) takes about 30 mask samples, then
        /// turns the fan off and waits 0.3 s for it to settle.
        /// </summary>
        static IEnumerator Run(float seconds)
        {
            RuneDeck deck = Deck();
            yield return Fan(true);
            float end = Time.time + seconds;
            while (Time.time < end)
            {
                if (deck != null)
                {
                    _seenMask |= deck.GustMask;
                }
                yield return new WaitForSeconds(0.1f);
            }
            yield return Fan(false);
            yield return new WaitForSeconds(0.3f);
        }

        /// <summary>
        /// Measures the point from the nozzle and hands the offset and the gust direction,
        /// component by component, to RuneGustMath.InGust. It needs a deck, since Deck is not
        /// null-checked here.
        /// </summary>
        static bool InWind(Vector3 point)
        {
            RuneDeck deck = Deck();
            Vector3 d = point - deck.GustFrom;
            Vector3 way = deck.GustWay;
            return RuneGustMath.InGust(way.x, way.y, way.z, d.x, d.y, d.z);
        }

        /// Moves the player off to the side, out of the wind.
        static IEnumerator Aside()
        {
            Player p = PilotKit.Me;
            RuneDeck deck = Deck();
            // Cross(up, way) gives the flat right-hand side. Example: a wind along +z gives right
            // = +x, so the player lands 7 m along +x and 2 m back along -z from the nozzle.
            Vector3 right = Vector3.Cross(Vector3.up, Flat(deck.GustWay));
            Vector3 at = Ground(deck.GustFrom + right * 7f - Flat(deck.GustWay) * 2f, 0.5f);
            p.TeleportTo(at, p.transform.rotation, false);
            // Gives the teleport two seconds to finish before the next step.
            yield return new WaitForSeconds(2f);
        }

        /// <summary>
        /// Lands, clears the bag, heals, and clears the area. It puts the cart 6 m ahead of the
        /// player facing ahead, fits a bellows and a 400-unit big battery through the cart's own
        /// UseItem, and stakes the cart 1.8 m to its right.
        /// </summary>
        static IEnumerator Setup(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            yield return PilotDev5.OnLand(c);

            PilotKit.ClearBag();
            PilotKit.Heal(p);
            PilotDev5.ClearAround(p.transform.position, 50f, p);
            Vector3 ahead = Flat(p.transform.forward);
            Vector3 base1 = Ground(p.transform.position + ahead * 6f, 0.6f);
            c.Put("cleared", PilotDev5.ClearGrowth(base1, 25f));
            c.Put("bellows_on", RuneFan.On);
            c.Put("blast_on", RuneGust.On);
            c.Put("emitters_on", RuneEmit.On);
            c.Put("stakes_on", RuneStakes.On);
            c.Expect(RuneGust.On && RuneFan.On && RuneEmit.On && RuneStakes.On, "the switches did not take");

            GameObject cartPrefab = ZNetScene.instance.GetPrefab("Cart");
            // Expect returns its condition, so a false result ends the check here.
            if (!c.Expect(cartPrefab != null, "no cart prefab"))
            {
                yield break;
            }
            _cart = UnityEngine.Object.Instantiate(cartPrefab, base1, Quaternion.LookRotation(ahead)).GetComponent<Vagon>();
            // Four seconds pass before the RuneDeck is looked up on the new cart.
            yield return new WaitForSeconds(4f);
            RuneDeck deck = Deck();
            if (!c.Expect(deck != null, "the cart has no rune deck"))
            {
                yield break;
            }

            ItemDrop.ItemData bellows = PilotKit.Give("MP_Rune_Vindbelgr", 1, 1);
            // Short-circuits to false when Give returned nothing, without calling UseItem.
            bool fitted = bellows != null && _cart.UseItem(p, bellows);
            yield return new WaitForSeconds(1f);
            ItemDrop.ItemData big = PilotKit.Give("MP_DeviceBatteryBig", 1, 1);
            if (big != null)
            {
                // A 400-unit charge covers every later run at up to 3 units a second. The test on
                // Units > 390 leaves room for a few units spent before it is read.
                DeviceBattery.SetUnits(big, 400f);
            }
            bool seated = big != null && _cart.UseItem(p, big);
            yield return new WaitForSeconds(1f);
            Vector3 roadside = Ground(_cart.transform.position + _cart.transform.right * 1.8f, 0f);
            _stake = PilotKit.Spawn("MP_Rune_Stikill", roadside, 1);
            yield return new WaitForSeconds(2f);
            // Empties whatever is left in the bag after fitting.
            PilotKit.ClearBag();

            c.Put("fitted", fitted && deck.HasFan);
            c.Put("seated", seated);
            c.Put("power", deck.Power);
            c.Put("units", PilotKit.F(deck.Units));
            c.Put("pinned", RuneStakes.Pinned(_cart.gameObject));
            c.Put("wind_from", deck.GustFrom.ToString("F1"));
            c.Put("wind_way", deck.GustWay.ToString("F2"));
            c.Put("cart_at", _cart.transform.position.ToString("F1"));
            c.Put("hover", PilotKit.Plain(_cart.GetHoverText()));
            c.Expect(deck.HasFan, "the Vindbelgr did not fit");
            c.Expect(deck.Power == 2 && deck.Units > 390f, "the big battery did not seat");
            c.Expect(RuneStakes.Pinned(_cart.gameObject), "the stake did not hold the cart");
            // A dot above 0.5 requires the gust to point away from the cart, out past the nozzle,
            // not back over it.
            c.Expect(Vector3.Dot(deck.GustWay, Flat(deck.GustFrom - _cart.transform.position)) > 0.5f,
                     "the wind does not blow out of the back");
            // Leaves the player out of the wind for the checks that follow.
            yield return Aside();
        }

        static IEnumerator Foe(TestPilot.Check c)
        {
            RuneDeck deck = Deck();
            if (!c.Expect(deck != null && deck.HasFan, "no bellows"))
            {
                yield break;
            }
            Vector3 way = Flat(deck.GustWay);
            // Stands 3.5 m down the wind from the nozzle, with no flame mouth built yet.
            Character boar = Beast("Boar", deck.GustFrom + way * 3.5f);
            yield return new WaitForSeconds(1f);
            if (!c.Expect(boar != null && !boar.IsDead(), "no boar"))
            {
                yield break;
            }
            float health = boar.GetHealth();
            Vector3 start = boar.transform.position;
            bool inWind = InWind(boar.GetCenterPoint());
            int shoved = RuneGust.Shoved;
            int ticks = RuneGust.Ticks;
            float gust = deck.GustFor;
            Vector3 cartAt = _cart.transform.position;
            // Zeroed so the mask reflects only this run.
            _seenMask = 0;

            yield return Run(3f);

            Vector3 moved = boar.transform.position - start;
            float along = Vector3.Dot(moved, way);
            c.Put("boar_in_wind", inWind);
            c.Put("boar_foe", LegendPowers.Foe(PilotKit.Me, boar));
            c.Put("gust_seconds", PilotKit.F(deck.GustFor - gust));
            c.Put("ticks", RuneGust.Ticks - ticks);
            c.Put("shoves", RuneGust.Shoved - shoved);
            c.Put("pushed_metres_along_wind", PilotKit.F(along));
            c.Put("moved_metres", PilotKit.F(moved.magnitude));
            c.Put("health_before", PilotKit.F(health));
            c.Put("health_after", PilotKit.F(boar.GetHealth()));
            c.Put("carried", _seenMask);
            // Reported only. Drain holds the expectation that the staked cart is not blown.
            c.Put("cart_moved", PilotKit.F((_cart.transform.position - cartAt).magnitude));
            c.Expect(inWind, "the boar did not stand in the wind");
            // GustFor grows by the seconds the blast ran. Requiring more than 2 of the 3 s leaves
            // room for start-up.
            c.Expect(deck.GustFor - gust > 2f, "the blast did not run");
            c.Expect(RuneGust.Shoved - shoved > 0, "the wind never shoved the boar");
            c.Expect(along > 1f, "the boar was not pushed a metre down the wind");
            c.Expect(Mathf.Abs(boar.GetHealth() - health) < 0.01f, "plain wind hurt the boar");
            // No mouth stands near the bellows at this point, so any bit in the mask is an error.
            c.Expect(_seenMask == 0, "the wind carried a power with no mouth near");
            // Removes the boar so it does not stand in a later check's wind.
            Slay();
        }

        static IEnumerator Item(TestPilot.Check c)
        {
            RuneDeck deck = Deck();
            if (!c.Expect(deck != null && deck.HasFan, "no bellows"))
            {
                yield break;
            }
            Vector3 way = Flat(deck.GustWay);
            GameObject wood = PilotKit.Spawn("Wood", Ground(deck.GustFrom + way * 3f, 0.3f), 1);
            if (wood != null)
            {
                // Recorded in Made so Cleanup removes it whatever happens to the check.
                Made.Add(wood);
            }
            yield return new WaitForSeconds(2f);
            if (!c.Expect(wood != null && wood.GetComponent<ItemDrop>() != null, "no loose wood"))
            {
                yield break;
            }
            Vector3 start = wood.transform.position;
            bool inWind = InWind(wood.transform.position);
            int items = RuneGust.Items;

            yield return Run(3f);
            // An extra second lets the wood finish sliding before it is measured.
            yield return new WaitForSeconds(1f);

            // If the wood object is gone, the motion counts as zero and the push expectation
            // fails.
            Vector3 moved = wood != null ? wood.transform.position - start : Vector3.zero;
            float along = Vector3.Dot(moved, way);
            c.Put("item_in_wind", inWind);
            c.Put("kicks", RuneGust.Items - items);
            c.Put("pushed_metres_along_wind", PilotKit.F(along));
            c.Put("moved_metres", PilotKit.F(moved.magnitude));
            c.Expect(inWind, "the wood did not lie in the wind");
            c.Expect(RuneGust.Items - items > 0, "the wind never kicked the wood");
            c.Expect(along > 0.8f, "the wood was not pushed down the wind");
        }

        static IEnumerator Flame(TestPilot.Check c)
        {
            RuneDeck deck = Deck();
            if (!c.Expect(deck != null && deck.HasFan, "no bellows"))
            {
                yield break;
            }
            Vector3 way = Flat(deck.GustWay);
            Vector3 right = Vector3.Cross(Vector3.up, way);

            // The mouth stands just beside the wind, a little behind the nozzle.
            _flame = Build("MP_Part_Eldmunnr", Ground(deck.GustFrom + right * 1.4f - way * 0.4f, 0.05f),
                           Quaternion.LookRotation(way));
            yield return new WaitForSeconds(1f);
            if (!c.Expect(_flame != null, "no flame mouth part"))
            {
                yield break;
            }
            Character boar = Beast("Boar", deck.GustFrom + way * 4f);
            yield return new WaitForSeconds(1f);
            if (!c.Expect(boar != null && !boar.IsDead(), "no boar"))
            {
                yield break;
            }
            // Pinning keeps the boar inside the gust while the wind pushes it, so the carried fire
            // can keep reaching it.
            HoldAt(boar);
            float health = boar.GetHealth();
            int burnt = RuneEmit.Burnt;
            int carried = RuneGust.Carried;
            float units = deck.Units;
            float gust = deck.GustFor;
            bool inWind = InWind(boar.GetCenterPoint());
            _seenMask = 0;

            yield return Run(3.5f);

            // A dead boar counts as a pass for both the damage and burning expectations. Its
            // health reads as 0.
            bool dead = boar == null || boar.IsDead();
            float after = dead ? 0f : boar.GetHealth();
            bool burning = !dead && boar.GetSEMan() != null
                                  && boar.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectBurning);
            // Saved for Drain, which removes the mouth before measuring the plain rate.
            _flameSeconds = deck.GustFor - gust;
            _flameUnits = units - deck.Units;
            _flameMask = _seenMask;
            c.Put("mouth_gap", PilotKit.F(Vector3.Distance(_flame.transform.position, deck.GustFrom)));
            c.Put("boar_in_wind", inWind);
            c.Put("carried_mask", _seenMask);
            c.Put("carries", RuneGust.Carried - carried);
            c.Put("burnt_ticks", RuneEmit.Burnt - burnt);
            c.Put("boar_dead", dead);
            c.Put("health_before", PilotKit.F(health));
            c.Put("health_after", PilotKit.F(after));
            c.Put("burning", burning);
            c.Put("gust_seconds", PilotKit.F(_flameSeconds));
            c.Put("units_used", PilotKit.F(_flameUnits));
            c.Put("hover", PilotKit.Plain(_cart.GetHoverText()));
            c.Expect(RuneGustMath.Has(_seenMask, 1),
                     "the bellows did not take the fire from the mouth beside it");
            c.Expect(RuneEmit.Burnt - burnt > 0, "the carried fire never hit the boar");
            // Example: a boar at 100 must fall to 95.01 or less.
            c.Expect(dead || after <= health - 5f + 0.01f,
                     "the boar did not lose a fire tick of 5");
            c.Expect(dead || burning, "the boar is not burning with the game's own fire");
            HeldAt.Clear();
            Slay();
        }

        static IEnumerator Spared(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            RuneDeck deck = Deck();
            // Needs the mouth Flame left standing, so that fire is in the wind while the spared
            // stand in it.
            if (!c.Expect(deck != null && deck.HasFan && _flame != null, "no bellows with a flame mouth beside it"))
            {
                yield break;
            }
            Vector3 way = Flat(deck.GustWay);
            Vector3 right = Vector3.Cross(Vector3.up, way);

            // A tame and the player both stand in the wind, the player facing back at the nozzle.
            Character tame = Beast("Boar", deck.GustFrom + way * 4.5f - right * 0.4f, true);
            p.TeleportTo(Ground(deck.GustFrom + way * 2.5f + right * 0.3f, 0.2f),
                         Quaternion.LookRotation(-way), false);
            yield return new WaitForSeconds(2.5f);
            // Heal the player, so the read after the run sees only what the wind did.
            PilotKit.Heal(p);
            yield return new WaitForSeconds(0.5f);
            if (!c.Expect(tame != null && !tame.IsDead(), "no tame"))
            {
                yield break;
            }
            float tameHealth = tame.GetHealth();
            float playerHealth = p.GetHealth();
            float playerMost = p.GetMaxHealth();
            Vector3 tameAt = tame.transform.position;
            Vector3 playerAt = p.transform.position;
            bool tameIn = InWind(tame.GetCenterPoint());
            bool playerIn = InWind(p.GetCenterPoint());

            int spared = RuneGust.Spared;
            int sparedFire = RuneEmit.Spared;
            int shoved = RuneGust.Shoved;
            int burnt = RuneEmit.Burnt;
            _seenMask = 0;

            yield return Run(3f);

            Vector3 shiftTame = tame.transform.position - tameAt;
            Vector3 shiftPlayer = p.transform.position - playerAt;
            // Vertical change is dropped so that settling on the ground is not read as a push.
            shiftTame.y = 0f;
            shiftPlayer.y = 0f;
            c.Put("tame_in_wind", tameIn);
            c.Put("player_in_wind", playerIn);
            c.Put("carried_mask", _seenMask);
            c.Put("wind_spared", RuneGust.Spared - spared);
            c.Put("fire_spared", RuneEmit.Spared - sparedFire);
            c.Put("shoves", RuneGust.Shoved - shoved);
            c.Put("burnt_ticks", RuneEmit.Burnt - burnt);
            c.Put("tame_before", PilotKit.F(tameHealth));
            c.Put("tame_after", PilotKit.F(tame.GetHealth()));
            c.Put("tame_moved", PilotKit.F(shiftTame.magnitude));
            c.Put("player_before", PilotKit.F(playerHealth));
            c.Put("player_after", PilotKit.F(p.GetHealth()));
            c.Put("player_max_before", PilotKit.F(playerMost));
            c.Put("player_max_after", PilotKit.F(p.GetMaxHealth()));
            c.Put("player_moved", PilotKit.F(shiftPlayer.magnitude));
            c.Put("player_burning", p.GetSEMan() != null && p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectBurning));
            c.Expect(tameIn && playerIn, "the tame or the player did not stand in the wind");
            c.Expect(RuneGustMath.Has(_seenMask, 1), "the wind did not carry fire for this check");
            // At least 2 on each counter, one for the tame and one for the player.
            c.Expect(RuneGust.Spared - spared >= 2 && RuneEmit.Spared - sparedFire >= 2,
                     "the tame and the player were not seen and spared");
            c.Expect(RuneGust.Shoved - shoved == 0 && RuneEmit.Burnt - burnt == 0,
                     "something was shoved or burnt with only the spared in the wind");
            c.Expect(!tame.IsDead() && Mathf.Abs(tame.GetHealth() - tameHealth) < 0.01f, "the tame was hurt");
            c.Expect(shiftTame.magnitude < 0.3f, "the tame was pushed");
            // Health may fall by as much as max health fell, plus 0.05. Example: max going from
            // 120 to 115 allows health to drop by 5.05.
            c.Expect(p.GetHealth() >= playerHealth - Mathf.Max(0f, playerMost - p.GetMaxHealth()) - 0.05f,
                     "the player lost more health than the food fading off");
            c.Expect(shiftPlayer.magnitude < 0.5f, "the player was pushed");
            Slay();
            // Moves the player back out of the wind.
            yield return Aside();
        }

        static IEnumerator Drain(TestPilot.Check c)
        {
            RuneDeck deck = Deck();
            if (!c.Expect(deck != null && deck.HasFan, "no bellows"))
            {
                yield break;
            }
            // The flame mouth is taken away, so this run measures the plain rate; the fire rate
            // was taken in the flame check.
            if (_flame != null)
            {
                PilotKit.Remove(_flame);
                // Taken out of Made so Cleanup does not remove it a second time.
                Made.Remove(_flame);
                _flame = null;
            }
            yield return new WaitForSeconds(1.5f); // settle
            float units = deck.Units;
            float gust = deck.GustFor;
            // BlownFor is read before and after the run to see whether the fan moved the staked
            // cart.
            float blown = deck.BlownFor;
            Vector3 cartAt = _cart.transform.position;
            _seenMask = 0;

            yield return Run(4f);

            float plainSeconds = deck.GustFor - gust;
            float plainUnits = units - deck.Units;
            // Computed only when the Flame check ran more than 0.01 s, so it never divides by
            // zero. It is reported, not tested.
            float fireRate = _flameSeconds > 0.01f ? _flameUnits / _flameSeconds : 0f;
            c.Put("plain_seconds", PilotKit.F(plainSeconds));
            c.Put("plain_units_used", PilotKit.F(plainUnits));
            c.Put("plain_cost_per_second", PilotKit.F(RuneGustMath.Cost(_seenMask)));
            c.Put("carried_mask", _seenMask);
            c.Put("fire_seconds", PilotKit.F(_flameSeconds));
            c.Put("fire_units_used", PilotKit.F(_flameUnits));
            c.Put("fire_rate_seen", PilotKit.F(fireRate));
            c.Put("fire_cost_per_second", PilotKit.F(RuneGustMath.Cost(_flameMask)));
            c.Put("units_left", PilotKit.F(deck.Units));
            c.Put("blown_while_staked", PilotKit.F(deck.BlownFor - blown));
            c.Put("cart_moved", PilotKit.F((_cart.transform.position - cartAt).magnitude));
            c.Expect(_seenMask == 0, "the wind still carried a power after the mouth was taken away");
            c.Expect(plainSeconds > 3f, "the plain blast did not run");
            // Units are spent whole, so the spend may trail the seconds run by up to one unit.
            c.Expect(plainUnits >= plainSeconds - 1.05f && plainUnits <= plainSeconds + 0.05f,
                     "the plain blast did not burn 1 unit a second");
            // With fire carried it is 3 units a second, by the same meter.
            c.Expect(_flameSeconds > 2.5f
                     && _flameUnits >= _flameSeconds * 3f - 1.05f
                     && _flameUnits <= _flameSeconds * 3f + 0.05f,
                     "with fire carried it did not burn 3 units a second");
            // A staked cart should gain no blown time while its fan runs.
            c.Expect(deck.BlownFor - blown < 0.01f, "a staked cart was pushed by its fan");
        }

        /// Where the shots of the wind are saved.
        static string ShotFile(string name)
        {
            // Goes up one folder from OutDir into shots/bellows and creates it if needed. Example:
            // "wind_side" gives .../shots/bellows/bellows_wind_side.png.
            string dir = Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..", "shots", Suite));
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "bellows_" + name + ".png");
        }

        /// <summary>
        /// Runs the fan for 3 s, reads the particle system and glow, then takes a side picture
        /// through PilotSoak.Vista. Afterwards it stops the fan and checks that emission has ended.
        /// </summary>
        static IEnumerator Looks(TestPilot.Check c)
        {
            RuneDeck deck = Deck();
            if (!c.Expect(deck != null && deck.HasFan, "no bellows"))
            {
                yield break;
            }
            int sounds = RuneGust.Sounds;
            yield return Fan(true);
            yield return new WaitForSeconds(3f);
            ParticleSystem wind = deck.GustWind;
            bool playing = wind != null && wind.isPlaying;
            int alive = wind != null ? wind.particleCount : 0;
            float alpha = wind != null ? wind.main.startColor.color.a : 0f;
            int most = wind != null ? wind.main.maxParticles : 0;
            // Read only when the deck has a wind particle system. It takes the first Light among
            // the deck's children.
            Light glow = deck.GustWind != null ? deck.GetComponentInChildren<Light>() : null;
            string file = ShotFile("wind_side");
            Vector3 lookAt = deck.GustFrom + Flat(deck.GustWay) * 3f;
            // Yaw of the flat wind direction. Adding 90 degrees views the wind from across it,
            // aimed at a point 3 m downwind.
            float aiming = Quaternion.LookRotation(Flat(deck.GustWay)).eulerAngles.y;

            yield return PilotSoak.Vista("bellows_wind", lookAt, aiming + 90f, 8f, 2.5f, c, null, 1.25f, file);

            yield return Fan(false);
            yield return new WaitForSeconds(1.5f); // let the wind die down
            // Uses isEmitting, not isPlaying, because a system can still be playing out particles
            // it already emitted after emission stops.
            bool wind_off = wind == null || !wind.isEmitting;
            c.Put("wind_playing", playing);
            c.Put("wind_particles", alive);
            c.Put("wind_most", most);
            c.Put("wind_alpha", PilotKit.F(alpha));
            c.Put("wind_look", RuneGust.WindLook);
            c.Put("glow_intensity", glow != null ? PilotKit.F(glow.intensity) : "none");
            c.Put("glow_shadows", glow != null ? glow.shadows.ToString() : "none");
            c.Put("sound_prefab", LivingWater.Prefab("sfx_frozenking_frozentwirl_wind") != null);
            c.Put("sounds", RuneGust.Sounds - sounds);
            c.Put("wind_stopped_after", wind_off);
            c.Put("shot", File.Exists(file) ? file : "missing");
            c.Expect(playing && alive > 0, "no wind shows while it blows");
            // Keeps the wind to at most 40 particles and a start alpha of 0.25.
            c.Expect(most <= 40 && alpha <= 0.25f, "the wind is not kept dim and light");
            c.Expect(glow == null || (glow.intensity <= 1.1f && glow.shadows == LightShadows.None),
                     "the bellows glow is too bright or casts shadows");
            c.Expect(wind_off, "the wind kept blowing after the bellows stopped");
            // A sound that is missing from the install plays nothing, so this is only expected
            // of one that is actually there.
            c.Expect(LivingWater.Prefab("sfx_frozenking_frozentwirl_wind") == null || RuneGust.Sounds - sounds > 0,
                     "the wind sound was found but never played");
        }

        static IEnumerator Off(TestPilot.Check c)
        {
            RuneDeck deck = Deck();
            if (!c.Expect(deck != null && deck.HasFan, "no bellows"))
            {
                yield break;
            }
            PilotKit.Cfg("0 - Features", "Rune bellows blast", false);
            // Waits for any running blast to wind down after the switch goes off.
            yield return new WaitForSeconds(2.5f); // the running blast winds down once the switch is off
            Vector3 way = Flat(deck.GustWay);
            // Not held, so any push from the wind would show in its position.
            Character boar = Beast("Boar", deck.GustFrom + way * 3.5f);
            yield return new WaitForSeconds(1f);
            if (!c.Expect(boar != null, "no boar"))
            {
                yield break;
            }
            Vector3 start = boar.transform.position;
            int shoved = RuneGust.Shoved;
            float units = deck.Units;
            float gust = deck.GustFor;

            yield return Run(3f);

            Vector3 moved = boar.transform.position - start;
            c.Put("blast_on", RuneGust.On);
            c.Put("shoves", RuneGust.Shoved - shoved);
            c.Put("gust_seconds", PilotKit.F(deck.GustFor - gust));
            c.Put("units_used", PilotKit.F(units - deck.Units));
            c.Put("boar_moved", PilotKit.F(Vector3.Dot(moved, way)));
            c.Put("hover", PilotKit.Plain(_cart.GetHoverText()));
            c.Expect(!RuneGust.On, "the blast switch did not turn off");
            // Neither shoves nor any growth of GustFor may happen with the switch off.
            c.Expect(RuneGust.Shoved - shoved == 0 && deck.GustFor - gust < 0.01f, "the bellows blasted with the switch off");
            c.Expect(Vector3.Dot(moved, way) < 0.3f, "the boar moved down the wind with the switch off");
            c.Expect(units - deck.Units < 0.01f, "a staked bellows burned power with the blast off, which it never did before");
            // The blast switch is turned back on by All after this check.
            Slay();
        }
    }
}
