/*
 * Runs a legendary weapon's five powers for the local player: a vaulting secondary attack, a bolt
 * that hastens the player near it, a run-scaled strike, a chain of blows, and a held-key ride.
 * Tick, meant to run each frame, tracks distance run, a saved rest spot, and the ride hold with
 * its ground marker. The Harmony hooks act when a blow starts, triggers or lands, and when status
 * effects set speed and stamina regen. Static fields written by Tick (such as _ran) are read by
 * the hooks, and all of them are reset on spawn. Mine gates everything, and the WayfarerClass
 * subclasses build each power's clamped settings from a parameter dictionary.
 */
using System;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The Way-tamer. Its powers each hang off a blow or a hold: the
    /// Wayfarer's Bolt flies on a swing and hastens the player near it,
    /// Roads End answers to the road he has run and how far he is from his
    /// resting place, a secondary attack vaults him, Nine Worlds counts a
    /// chain of blows, and a held key rides him to a chosen spot.
    /// </summary>
    [HarmonyPatch]
    internal static class Vegtamr
    {
        internal const string Prefab = "MP_Legend_Vegtamr";
        internal const string LanceTail = "_Lance";
        /// <summary>
        /// Key in the player's custom data under which SaveRest writes the rest spot as "x;y;z" and
        /// LoadRest reads it back.
        /// </summary>
        internal const string RestKey = "MP_Vegtamr_Rest";
        /// <summary>
        /// Reflected access to private game fields. Each use checks the ref for null first, so a
        /// field that cannot be found turns its feature off instead of throwing.
        /// </summary>
        private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackOwner =
            SafeAccess.FieldRef<Attack, Humanoid>("m_character");
        private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackWeapon =
            SafeAccess.FieldRef<Attack, ItemDrop.ItemData>("m_weapon");
        /// <summary>
        /// The attack's chain index, passed to Nine Worlds on each swing; 0 is used when the ref is
        /// missing.
        /// </summary>
        private static readonly AccessTools.FieldRef<Attack, int> ChainLevel =
            SafeAccess.FieldRef<Attack, int>("m_currentAttackCainLevel");
        private static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack =
            SafeAccess.FieldRef<Humanoid, Attack>("m_currentAttack");
        /// <summary>
        /// Height a character's fall is measured from; only Settle writes it.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, float> AirFrom =
            SafeAccess.FieldRef<Character, float>("m_maxAirAltitude");
        private static readonly AccessTools.FieldRef<SEMan, Character> SemanOwner =
            SafeAccess.FieldRef<SEMan, Character>("m_character");

        /// <summary>
        /// The secondary attack Begun just started. Trigger swallows its first trigger and clears
        /// it, so the vault does not also fire the bolt, the road and the chain.
        /// </summary>
        private static Attack _secondary;
        /// <summary>
        /// Seconds the ride key has been held in the current hold; reset whenever the hold breaks
        /// or is released.
        /// </summary>
        private static float _keyHeld;
        /// <summary>
        /// Set once the "rising" line has been said, so it is said once per hold.
        /// </summary>
        private static bool _saidReady;
        /// <summary>
        /// Ground marker shown while aiming a ride; created lazily and destroyed by Unmark.
        /// </summary>
        private static VegtamrMarker _marker;
        /// <summary>
        /// Last aimed ride spot and whether the aim found ground; used only to place the marker,
        /// since the release aims again.
        /// </summary>
        private static Vector3 _aimed;
        private static bool _aimGood;

        // What the player has run, since he last slowed or stopped.
        private static float _ran;
        /// <summary>
        /// _lastAt is last frame's position and _stillSince the last time a running frame was
        /// counted. The first frame, with _lastAt still at the origin, normally moves more than 4 m
        /// and is skipped.
        /// </summary>
        private static Vector3 _lastAt;
        private static float _stillSince;

        // Where he should go back to when he presses the hearthstone. It
        // is saved with the character, so a login at his fire still knows.
        private static float _restCheckedAt;
        private static Vector3 _rest;
        private static bool _hasRest;
        /// <summary>
        /// Player the cached rest belongs to. When the local player changes, the rest is loaded
        /// again for the new one.
        /// </summary>
        private static Player _restOf;

        /// <summary>
        /// Splits a damage amount 45% pierce and 55% lightning, so the total is kept: 100 gives 45
        /// pierce and 55 lightning.
        /// </summary>
        internal static HitData.DamageTypes Road(float amount)
        {
            return new HitData.DamageTypes
            {
                m_pierce = amount * 0.45f,
                m_lightning = amount * 0.55f
            };
        }

        /// <summary>
        /// Where a swing comes out from: the player's chest, a little up, so
        /// the bolt and the road follow the weapon rather than the feet.
        /// </summary>
        internal static Vector3 Middle(Player player)
        {
            // A null player gives the origin instead of throwing.
            return player == null
                ? Vector3.zero
                : player.GetCenterPoint() + Vector3.up * 0.2f;
        }

        /// <summary>
        /// An empty or null look name shows nothing.
        /// </summary>
        internal static void Show(string look, Vector3 at)
        {
            if (!string.IsNullOrEmpty(look))
            {
                LegendFx.Show(look, at, Quaternion.identity, 1f, 6f, FxNear.Push);
            }
        }

        /// <summary>A look shown at the hand, toned to the storm.</summary>
        internal static void Hand(string look, Vector3 at)
        {
            // Shows the look near the hand, then tones the shown effect with the storm colouring;
            // an empty name shows nothing.
            if (!string.IsNullOrEmpty(look))
            {
                VegtamrLooks.Tone(
                    LegendFx.Show(look, at, Quaternion.identity, 1f, 1f, FxNear.Hand),
                    VegtamrLooks.Storm);
            }
        }

        /// <summary>
        /// Sets where a player's fall is counted from, so a vault up a cliff
        /// does not count the climb as a fall.
        /// </summary>
        internal static void Settle(Player player, float y)
        {
            // Does nothing when the player is null or the field could not be reached.
            if (player != null && AirFrom != null)
            {
                AirFrom(player) = y;
            }
        }

        /// <summary>
        /// The biome's name, in the player's own language, falling back to
        /// the biome's own name when no translation is there.
        /// </summary>
        internal static string BiomeName(Heightmap.Biome biome)
        {
            // Builds the localisation key from the enum name, so Meadows becomes "$biome_meadows";
            // without a localiser the key itself is the candidate.
            string key = "$biome_" + biome.ToString().ToLowerInvariant();
            string name = Localization.instance != null
                ? Localization.instance.Localize(key) : key;
            // A result that is empty or still starts with "[" or "$" counts as untranslated, and
            // the enum name is returned instead.
            return !string.IsNullOrEmpty(name)
                && !name.StartsWith("[", StringComparison.Ordinal)
                && !name.StartsWith("$", StringComparison.Ordinal)
                ? name
                : biome.ToString();
        }

        /// <summary>
        /// True when something on the solid mask fills a capsule of radius clear standing on the
        /// spot. With clear 0.42 the capsule runs from 0.47 m to 1.6 m above the ground, since the
        /// top is never lower than 1.6 m.
        /// </summary>
        private static bool Solid(Vector3 at, float clear)
        {
            return Physics.CheckCapsule(
                at + Vector3.up * (clear + 0.05f),
                at + Vector3.up * Mathf.Max(clear + 0.06f, 1.6f),
                clear, OdinsRavens.Solid, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Ground to land on, near <paramref name="near"/> a cast's height: a
        /// floor that is really there, off the sea, and with head-room.
        /// </summary>
        private static bool Standable(Vector3 want, float near, out Vector3 at)
        {
            // The out value starts as the asked point, so every early false still leaves it set.
            at = want;
            ZoneSystem zone = ZoneSystem.instance;

            // A spot outside a loaded zone would read its height as nothing,
            // the same blank answer a sea gives.
            if (zone == null || !zone.IsZoneLoaded(want))
            {
                return false;
            }

            // The probe is taken 6 m above the reference height, not at the asked point's own y,
            // so the ground found is judged against the caster's level. The ground height is the
            // fallback when no solid height is found.
            Vector3 asked = new Vector3(want.x, near + 6f, want.z);
            float height;

            if (!zone.GetSolidHeight(asked, out height, 2))
            {
                height = zone.GetGroundHeight(asked);
            }

            // Below -9000 is read as no height. Anything under a quarter metre above the water
            // level is also refused: with water at 30, ground at 30.2 fails.
            if (height < -9000f || height < zone.m_waterLevel + 0.25f)
            {
                return false;
            }

            at = new Vector3(want.x, height, want.z);
            // The spot counts as standable only with head-room for a 0.42 radius capsule.
            return !Solid(at, 0.42f);
        }

        /// <summary>
        /// Accepts a ride or vault landing only if the spot is standable, within climb and drop
        /// limits, and reachable over an arc. With lift 2 from y 10, a landing above 11.6 or below
        /// 2 fails. The arc peaks over the midpoint at lift plus 0.9 m, and both halves are
        /// linecast from 1 m above each end.
        /// </summary>
        internal static bool Landing(Vector3 from, Vector3 want, float lift, out Vector3 at)
        {
            if (!Standable(want, from.y, out at))
            {
                return false;
            }

            // No stepping up a cliff, and not down a long drop either.
            if (at.y - from.y > lift * 0.8f || from.y - at.y > 8f)
            {
                return false;
            }

            // And the way across must be open: no wall between the two.
            Vector3 apex = Vector3.Lerp(from, at, 0.5f) + Vector3.up * (lift + 0.9f);
            int walls = OdinsRavens.Solid;

            return !Physics.Linecast(from + Vector3.up * 1f, apex,
                    walls, QueryTriggerInteraction.Ignore)
                && !Physics.Linecast(apex, at + Vector3.up * 1f,
                    walls, QueryTriggerInteraction.Ignore);
        }

        /// <summary>How far a free vault in <paramref name="way"/> stands up,
        /// out to <paramref name="far"/>: the farthest standable ground along
        /// a line the ground does not break. Zero when the first step out is
        /// no ground at all.</summary>
        internal static float Path(Vector3 from, Vector3 way, float far, out Vector3 landing)
        {
            // The landing defaults to the start, and a far under 1 returns 0 before any probing.
            landing = from;
            if (ZoneSystem.instance == null || far < 1f)
            {
                return 0f;
            }

            int walls = OdinsRavens.Solid;
            Vector3 last = from;
            float lastY = from.y;
            float best = 0f;
            float land = 0f;

            // Walks outward one length of way per step; the small tolerance keeps a whole far in
            // range, so far 6 tries steps 1 to 6, and far 6.5 also stops at 6.
            for (float step = 1f; step <= far + 0.001f; step++)
            {
                Vector3 to = from + way * step;
                float floor = VegtamrLooks.Floor(to, lastY);

                // A rise of more than 2.6 over the last reached floor ends the walk; drops are not
                // limited here.
                if (floor - lastY > 2.6f)
                {
                    break;
                }

                to.y = floor;

                if (Physics.Linecast(last + Vector3.up * 1.1f, to + Vector3.up * 1.1f,
                    walls, QueryTriggerInteraction.Ignore))
                {
                    break;
                }

                // Each step that passes the floor and wall checks becomes the new base for the
                // next step's rise and line.
                best = step;
                last = to;
                lastY = floor;

                Vector3 landed;

                // Only steps that are also standable move the landing. If steps 1 to 4 pass but
                // step 4 is over water, the result is 3 with the landing at step 3.
                if (Standable(to, floor, out landed))
                {
                    land = step;
                    landing = landed;
                }
            }

            // When no step was reached, land is also still 0, so the result is the last standable
            // step, or 0 when there was none.
            return best > 0f ? land : 0f;
        }

        /// <summary>
        /// Where the player last rested, to be carried home to: the saved
        /// spot, else the custom spawn point, else the home point.
        /// </summary>
        private static void LoadRest(Player player)
        {
            // The owner is set before any source is tried, so a player with no rest is not loaded
            // again on every call.
            _restOf = player;
            _hasRest = false;

            string saved;

            if (player.m_customData != null
                && player.m_customData.TryGetValue(RestKey, out saved)
                && !string.IsNullOrEmpty(saved))
            {
                // The saved text must be exactly three invariant-culture numbers; anything else
                // falls through to the profile.
                string[] parts = saved.Split(';');
                float x, y, z;

                if (parts.Length == 3
                    && float.TryParse(parts[0], NumberStyles.Float,
                        CultureInfo.InvariantCulture, out x)
                    && float.TryParse(parts[1], NumberStyles.Float,
                        CultureInfo.InvariantCulture, out y)
                    && float.TryParse(parts[2], NumberStyles.Float,
                        CultureInfo.InvariantCulture, out z))
                {
                    _rest = new Vector3(x, y, z);
                    _hasRest = true;
                    return;
                }
            }

            // With no game instance there is no profile, and _hasRest stays false.
            PlayerProfile profile = Game.instance != null
                ? Game.instance.GetPlayerProfile() : null;

            if (profile != null && profile.HaveCustomSpawnPoint())
            {
                _rest = profile.GetCustomSpawnPoint();
                _hasRest = true;
                return;
            }

            if (profile != null)
            {
                _rest = profile.GetHomePoint();
                // A home point within 1 m of the world origin is treated as no home at all.
                _hasRest = _rest.sqrMagnitude > 1f;
            }
        }


        /// <summary>
        /// Marks a spot as worth going back to, and says so once when it is
        /// far enough from the last one to be a different place.
        /// </summary>
        private static void SaveRest(Player player, Vector3 at)
        {
            // New only when there was no rest yet, or the new spot is more than 5 m away across
            // the ground (25 squared). A spot 4 m off gives 16, so it replaces the rest silently.
            bool fresh = !_hasRest
                || Vector3.ProjectOnPlane(at - _rest, Vector3.up).sqrMagnitude > 25f;

            _rest = at;
            _hasRest = true;

            if (player.m_customData != null)
            {
                // Written with one decimal in invariant culture, so LoadRest parses it back the
                // same way whatever the player's locale.
                player.m_customData[RestKey] = at.x.ToString("0.0",
                        CultureInfo.InvariantCulture) + ";"
                    + at.y.ToString("0.0", CultureInfo.InvariantCulture) + ";"
                    + at.z.ToString("0.0", CultureInfo.InvariantCulture);
            }

            ItemDrop.ItemData held;
            Legend legend;

            // The message is only said while the held weapon carries Roads End.
            if (fresh && Mine(player, out held, out legend)
                && Power<RoadsEnd>(legend, RoadsEndClass.Key) != null)
            {
                LegendKit.Say(player, "legend_vegtamr_rest");
            }
        }

        /// <summary>
        /// Horizontal distance from the player to the rest spot, loading it first for a new player;
        /// a null player gives 0.
        /// </summary>
        internal static float FromRest(Player player)
        {
            if (player == null)
            {
                return 0f;
            }

            if (_restOf != player)
            {
                LoadRest(player);
            }

            // With no rest from any source, the current spot becomes the rest, so that first call
            // returns 0.
            if (!_hasRest)
            {
                SaveRest(player, player.transform.position);
            }

            return Utils.DistanceXZ(player.transform.position, _rest);
        }

        /// <summary>
        /// Once a second, loads the rest for a new player, then saves the current spot while he is
        /// in bed or has the resting effect. While resting, the saved data is rewritten each
        /// second.
        /// </summary>
        private static void Resting(Player player)
        {
            if (Time.time - _restCheckedAt < 1f)
            {
                return;
            }

            _restCheckedAt = Time.time;

            if (_restOf != player)
            {
                LoadRest(player);
            }

            SEMan seman = player.GetSEMan();

            if (player.InBed()
                || (seman != null && seman.HaveStatusEffect(SEMan.s_statusEffectResting)))
            {
                SaveRest(player, player.transform.position);
            }
        }

        private static T Power<T>(Legend legend, string name) where T : class
        {
            return LegendLibrary.StateOf<T>(legend, name);
        }

        /// <summary>
        /// True only for the local player whose current weapon has a legend carrying at least one
        /// of the five powers. held and legend are still filled in when the answer is false.
        /// </summary>
        private static bool Mine(Humanoid who, out ItemDrop.ItemData held, out Legend legend)
        {
            held = null;
            legend = null;

            if (who == null || who != Player.m_localPlayer)
            {
                return false;
            }

            held = who.GetCurrentWeapon();
            legend = held != null ? SupporterLegendaries.Of(held) : null;

            return legend != null
                && (Power<WayfarersBolt>(
                        legend, WayfarersBoltClass.Key) != null
                    || Power<RoadsEnd>(
                        legend, RoadsEndClass.Key) != null
                    || Power<PoleVault>(
                        legend, PoleVaultClass.Key) != null
                    || Power<NineWorlds>(
                        legend, NineWorldsClass.Key) != null
                    || Power<HelGateRide>(
                        legend, "hel_gate_ride") != null);
        }


        /// <summary>
        /// Everything the sword does each frame: the way the player has run,
        /// the resting place, and the hold to ride. Reading is all that is
        /// here; the things that change how a blow lands are in the hooks,
        /// where the blow actually is.
        /// </summary>
        internal static void Tick()
        {
            Player player = Player.m_localPlayer;

            if (player == null)
            {
                Unmark();
                return;
            }

            ItemDrop.ItemData held;
            Legend legend;

            // The rest check runs before the weapon check, so resting updates the spot even when
            // the sword is not in hand.
            try
            {
                Resting(player);
            }
            catch (Exception ex)
            {
                LegendKit.Warn("the way-tamer lost the road home", ex);
            }

            // Without the weapon, any hold, marker and run count are dropped, so run distance does
            // not carry over a weapon swap.
            if (!Mine(player, out held, out legend))
            {
                _keyHeld = 0f;
                _saidReady = false;
                _ran = 0f;
                Unmark();
                return;
            }

            // A separate guard, so a failure in the rest logic does not stop running and riding,
            // and the reverse.
            try
            {
                Running(player);
                Riding(player, held, legend);
            }
            catch (Exception ex)
            {
                LegendKit.Warn("the way-tamer lost the road", ex);
            }
        }

        /// <summary>
        /// Counts the ground actually covered by running. A frame that moved
        /// the player too far, like a teleport, is ignored outright: the jump
        /// would otherwise look like miles of running.
        /// </summary>
        private static void Running(Player player)
        {
            Vector3 at = player.transform.position;
            // Only ground-plane movement counts, so climbing or falling adds nothing.
            Vector3 moved = Vector3.ProjectOnPlane(at - _lastAt, Vector3.up);
            _lastAt = at;

            // More than 4 m in one frame (16 squared) is dropped, but _lastAt has already moved to
            // the new spot, so counting resumes from there.
            if (moved.sqrMagnitude > 16f)
            {
                return;
            }

            // Only frames running on the ground add distance. A short jump mid-run adds nothing
            // but keeps the count, because the 1.5 s clock is not reset.
            if (player.IsRunning() && player.IsOnGround())
            {
                _ran += moved.magnitude;
                _stillSince = Time.time;
                return;
            }

            // Once more than 1.5 s has passed since the last counted running frame, the run is
            // lost.
            if (Time.time - _stillSince > 1.5f)
            {
                _ran = 0f;
            }
        }

        /// <summary>
        /// Drives the ride hold. Holding grows _keyHeld, hums, and after 0.15 s shows the marker.
        /// Letting go after a full hold aims again and looses the ride, spending the charge only if
        /// it rode.
        /// </summary>
        private static void Riding(Player player, ItemDrop.ItemData held,
            Legend legend)
        {
            HelGateRide ride = Power<HelGateRide>(
                legend, "hel_gate_ride");

            if (ride == null)
            {
                _keyHeld = 0f;
                Unmark();
                return;
            }

            // The ride is armed only while nothing else is under way: no
            // vault in flight, and no other ride already carrying its owner.
            bool armed = !player.IsDead()
                         && !player.InAttack()
                         && !player.IsSwimming()
                         && !player.IsTeleporting()
                         && !player.IsStaggering()
                         && !LegendKit.Busy(player)
                         && !PoleVault.Flying
                         && !HelGateRide.Riding;

            // The key is read before the gate so the hold state is known whatever the gate
            // reports.
            bool key = LegendHold.Key();
            LegendHold.Gate(player, "Vegtamr", armed, ride.Ready,
                "a vault or a ride is under way");

            // If anything is not ready, the hold is discarded, so it must start over once
            // everything is ready.
            if (!armed || !ride.Ready || !LegendCharge.Ready)
            {
                _keyHeld = 0f;
                _saidReady = false;
                Unmark();
                return;
            }

            if (key)
            {
                _keyHeld += Time.deltaTime;
                ride.Hum(player, _keyHeld);

                if (_keyHeld >= 0.15f)
                {
                    _aimGood = ride.Aim(player, held, out _aimed);

                    float circle = 1.4f;
                    // A failed aim still shows the marker, flagged as bad, 3 m ahead of the player
                    // on the ground plane.
                    Vector3 at = _aimGood
                        ? _aimed
                        : player.transform.position
                          + OdinsRavens.Flat(player.transform.forward) * 3f;

                    if (_marker == null)
                    {
                        _marker = VegtamrMarker.Make();
                    }

                    _marker.Place(at, circle, _aimGood);
                }

                // The full-hold time is never under 0.2 s: a Hold of 0.1 needs 0.2 s, a Hold of
                // 1.5 needs 1.5 s.
                if (!_saidReady && _keyHeld >= Mathf.Max(0.2f, ride.Hold))
                {
                    _saidReady = true;
                    LegendKit.Say(player, "legend_vegtamr_ride_rising");
                }

                return;
            }

            // Fullness is read before _keyHeld is cleared, since the release logic below depends
            // on it.
            bool wasFull = _keyHeld >= Mathf.Max(0.2f, ride.Hold);
            _keyHeld = 0f;
            _saidReady = false;
            Unmark();

            if (!wasFull)
            {
                return;
            }

            Vector3 goal;

            // The ride aims again at release instead of trusting the last marker position; with no
            // ground it says so and spends nothing.
            if (!ride.Aim(player, held, out goal))
            {
                Plugin.Detail("Supporter legendaries: Vegtamr was let go on a full hold but found no ground to ride to, so the bar was kept.");
                LegendKit.Say(player, "legend_vegtamr_ride_blocked");
                return;
            }

            // The charge is spent only when the ride actually started.
            bool rode = ride.Loose(player, held, legend, goal);
            LegendHold.Loosed("Vegtamr", rode);

            if (rode)
            {
                LegendCharge.Spend();
            }
        }

        private static void Unmark()
        {
            if (_marker != null)
            {
                UnityEngine.Object.Destroy(_marker.gameObject);
                _marker = null;
            }
        }

        // ----- the hooks that bring each power to the blow ---------------

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack),
            new[] { typeof(Character), typeof(bool) })]
        private static void Begun(Humanoid __instance, bool secondaryAttack,
            bool __result)
        {
            // Runs after StartAttack and acts only on a secondary attack that really started for
            // the local player with the weapon.
            ItemDrop.ItemData held;
            Legend legend;

            if (!__result || !secondaryAttack || CurrentAttack == null
                || !Mine(__instance, out held, out legend))
            {
                return;
            }

            // The attack is recorded before vaulting so Trigger can recognise it and skip it.
            _secondary = CurrentAttack(__instance);

            try
            {
                // Mine has already confirmed this is the local player, so the cast to Player does
                // not fail.
                Power<PoleVault>(legend, PoleVaultClass.Key)?.Vault(
                    __instance as Player, held, legend);
            }
            catch (Exception ex)
            {
                LegendKit.Warn("the way-tamer would not vault", ex);
            }
        }

        /// <summary>
        /// Runs before the game handles an attack's trigger. It acts only when the attack belongs
        /// to the local player and uses the weapon he is holding now.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
        private static void Trigger(Attack __instance)
        {
            if (__instance == null || AttackOwner == null || AttackWeapon == null)
            {
                return;
            }

            Humanoid owner = AttackOwner(__instance);
            ItemDrop.ItemData held;
            Legend legend;

            if (owner == null || owner != Player.m_localPlayer
                || !Mine(owner, out held, out legend)
                || AttackWeapon(__instance) != held)
            {
                return;
            }

            Player player = owner as Player;

            try
            {
                // The secondary's trigger is used up once and cleared, so later primary swings
                // fire as usual.
                if (__instance == _secondary)
                {
                    _secondary = null;
                    return;
                }

                // Projectile attacks are left out of all three swing powers.
                if (__instance.m_attackType == Attack.AttackType.Projectile)
                {
                    return;
                }

                Power<WayfarersBolt>(
                    legend, WayfarersBoltClass.Key)?.Loose(player, held, legend);

                RoadsEnd road = Power<RoadsEnd>(
                    legend, RoadsEndClass.Key);

                // The run is spent only when Roads End fires; a failed try keeps the distance for
                // the next swing.
                if (road != null && road.Try(player, held, legend, _ran))
                {
                    _ran = 0f;
                }

                Power<NineWorlds>(
                        legend, NineWorldsClass.Key)?.Swung(player, held, legend,
                    ChainLevel != null ? ChainLevel(__instance) : 0);
            }
            catch (Exception ex)
            {
                LegendKit.Warn("the way-tamer would not swing", ex);
            }
        }

        /// <summary>
        /// Nine Worlds, read just ahead of the blow landing and judged just
        /// behind it: the bonus is applied to a hit by the local player on a
        /// foe, and the hook behind the blow is told that it counted.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static void Weigh(Character __instance, HitData hit, out bool __state)
        {
            // __state carries to the postfix whether this hit was counted; it stays false for
            // players, dead targets, hits not from the local player, and non-foes.
            __state = false;

            if (__instance == null || hit == null || __instance.IsPlayer()
                || __instance.IsDead())
            {
                return;
            }

            Player local = Player.m_localPlayer;
            Legend legend;
            NineWorlds ring;
            float extra;

            if (local == null || !GameAccess.ByLocal(hit, local)
                || !Mine(local, out _, out legend))
            {
                return;
            }

            ring = Power<NineWorlds>(
                legend, NineWorldsClass.Key);

            if (ring == null || !LegendPowers.Foe(local, __instance))
            {
                return;
            }

            __state = true;
            extra = ring.Bonus;

            // A bonus of 1.0001 or less is ignored; a bonus of 1.2 multiplies the hit by 1.2
            // before damage is applied.
            if (extra > 1.0001f)
            {
                hit.ApplyModifier(extra);
            }
        }

        /// <summary>
        /// Judged behind the blow, so a target that died to it counts.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static void Landed(Character __instance, HitData hit, bool __state)
        {
            // Only hits that Weigh counted reach Nine Worlds, so a blow that killed its target
            // still counts.
            if (!__state)
            {
                return;
            }

            Player local = Player.m_localPlayer;
            Legend legend;
            ItemDrop.ItemData held;

            // Mine handles a null local player, so no separate check is needed.
            if (!Mine(local, out held, out legend))
            {
                return;
            }

            try
            {
                Power<NineWorlds>(
                        legend, NineWorldsClass.Key)?.Fought(local);
            }
            catch (Exception ex)
            {
                LegendKit.Warn("the way-tamer lost count of the worlds", ex);
            }
        }

        /// <summary>
        /// Returning false skips the original RPC_Damage, so the local player takes no damage while
        /// a ride is under way; other characters are untouched.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static bool Untouched(Character __instance)
        {
            return __instance == null
                   || __instance != Player.m_localPlayer
                   || !HelGateRide.Riding;
        }

        // ----- speed and breath near the bolt ----------------------------

        [HarmonyPostfix]
        [HarmonyPatch(typeof(SEMan), "ApplyStatusEffectSpeedMods")]
        private static void Eased(SEMan __instance, ref float speed)
        {
            // Only while the local player is near a live bolt; haste is clamped to 0..1, so 0.3
            // makes speed 1.3 times. Felt is told each time the speed is modified.
            Player player;
            WayfarersBolt charm = Cairned(__instance, out player);

            if (charm == null)
            {
                return;
            }

            speed *= 1f + Mathf.Clamp(charm.Haste, 0f, 1f);
            charm.Felt(player);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(SEMan), "ModifyStaminaRegen")]
        private static void Breathed(SEMan __instance, ref float staminaMultiplier)
        {
            // Stamina regen is multiplied by one plus the clamped regen: 0.5 gives 1.5 times, and
            // the most is 4 times.
            Player player;
            WayfarersBolt charm = Cairned(__instance, out player);

            if (charm != null)
            {
                staminaMultiplier *= 1f + Mathf.Clamp(charm.Regen, 0f, 3f);
            }
        }

        /// <summary>
        /// Returns the local player's bolt state only when his position counts as near it; player
        /// is filled in even when the answer is null.
        /// </summary>
        private static WayfarersBolt Cairned(SEMan seman, out Player player)
        {
            player = null;

            if (seman == null || SemanOwner == null)
            {
                return null;
            }

            player = SemanOwner(seman) as Player;
            Legend legend;
            WayfarersBolt charm;

            if (player == null || player != Player.m_localPlayer
                || !Mine(player, out _, out legend))
            {
                return null;
            }

            charm = Power<WayfarersBolt>(
                legend, WayfarersBoltClass.Key);

            return charm != null && charm.Near(player.transform.position)
                ? charm
                : null;
        }

        // ----- spawn ------------------------------------------------------

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        private static void Woke()
        {
            // Clearing _restOf makes the next rest lookup reload from the saved data for the
            // spawned player.
            _secondary = null;
            _keyHeld = 0f;
            _saidReady = false;
            _ran = 0f;
            _restOf = null;
            Unmark();

            // A fresh spawn lets go of whatever bolts, vaults and rides were
            // still being tracked.
            foreach (Legend legend in SupporterLegendaries.All)
            {
                Power<WayfarersBolt>(
                    legend, WayfarersBoltClass.Key)?.Forget();
                Power<PoleVault>(
                    legend, PoleVaultClass.Key)?.Forget();
                Power<HelGateRide>(
                    legend, "hel_gate_ride")?.Forget();
            }
        }
    }

    /// <summary>
    /// Base for the power settings builders; each reader falls back to the power's own default,
    /// then clamps into a fixed range.
    /// </summary>
    internal abstract class WayfarerClass : LegendPowerClass
    {
        /// <summary>
        /// Powers that make a network prefab are refused on a slotted legend (Slot above 0), and a
        /// line is added to problems explaining why.
        /// </summary>
        protected static bool Shipped(Legend legend, string name, System.Collections.Generic.List<string> problems)
        {
            if (legend.Slot > 0)
            {
                problems.Add("legend " + legend.Id + " " + name + " makes a new network prefab, so it works only on a shipped legendary, not in a slot");
                return false;
            }
            return true;
        }

        /// <summary>
        /// The default is the current field value, so an absent key keeps it; out-of-range values
        /// are clamped, so a speed of 200 becomes 180.
        /// </summary>
        protected static float Num(System.Collections.Generic.Dictionary<string, object> p, string key, float now, float low, float high)
        {
            return Mathf.Clamp(LegendDefinitions.Num(p, key, now), low, high);
        }

        protected static int Int(System.Collections.Generic.Dictionary<string, object> p, string key, int now, int low, int high)
        {
            return Mathf.Clamp(LegendDefinitions.Int(p, key, now), low, high);
        }

        protected static string Str(System.Collections.Generic.Dictionary<string, object> p, string key, string now)
        {
            return LegendDefinitions.Str(p, key, now);
        }
    }

    internal sealed class WayfarersBoltClass : WayfarerClass
    {
        internal const string Key = "wayfarers_bolt";

        /// <summary>
        /// The name matches the key the Vegtamr hooks use to find this power's state.
        /// </summary>
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, System.Collections.Generic.Dictionary<string, object> p, System.Collections.Generic.List<string> problems)
        {
            // Only the bolt needs a shipped legendary; when refused, no state is attached.
            if (!Shipped(legend, Key, problems))
            {
                return null;
            }
            WayfarersBolt b = new WayfarersBolt();
            b.Share = Num(p, "share", b.Share, 0f, 4f);
            b.Speed = Num(p, "speed", b.Speed, 10f, 180f);
            b.Range = Num(p, "range", b.Range, 4f, 80f);
            b.Cooldown = Num(p, "cooldown", b.Cooldown, 0.1f, 10f);
            b.Life = Num(p, "life", b.Life, 2f, 90f);
            b.Most = Int(p, "most", b.Most, 1, 6);
            b.Radius = Num(p, "radius", b.Radius, 1f, 20f);
            b.Haste = Num(p, "haste", b.Haste, 0f, 1f);
            b.Regen = Num(p, "regen", b.Regen, 0f, 3f);
            b.Push = Num(p, "push", b.Push, 0f, 400f);
            b.Scale = Num(p, "scale", b.Scale, 0.3f, 5f);
            b.Source = Str(p, "source", b.Source);
            b.Cast = Str(p, "cast", b.Cast);
            b.Land = Str(p, "land", b.Land);
            b.Spark = Str(p, "spark", b.Spark);
            return b;
        }

        internal override void Forget(Legend legend, object state)
        {
            (state as WayfarersBolt)?.Forget();
        }

        internal override string Forge(UnityEngine.GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            WayfarersBolt b = state as WayfarersBolt;
            // A missing or wrong-typed state forges nothing and returns an empty string.
            return b == null ? "" : b.Forge(legend);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            WayfarersBolt b = state as WayfarersBolt;
            // No description until the bolt's Made value is set.
            return b != null && b.Made != null ? b.Describe(item) : "";
        }
    }

    internal sealed class RoadsEndClass : WayfarerClass
    {
        internal const string Key = "roads_end";

        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, System.Collections.Generic.Dictionary<string, object> p, System.Collections.Generic.List<string> problems)
        {
            // Roads End has no slot check, so it can attach to a slotted legend.
            RoadsEnd r = new RoadsEnd();
            r.Radius = Num(p, "radius", r.Radius, 2f, 30f);
            r.Home = Num(p, "home", r.Home, 0f, 4f);
            r.Far = Num(p, "far", r.Far, 0f, 6f);
            // Reach is clamped to 50 through 20000.
            r.Reach = Num(p, "reach", r.Reach, 50f, 20000f);
            r.Run = Num(p, "run", r.Run, 0f, 60f);
            r.Cooldown = Num(p, "cooldown", r.Cooldown, 0.5f, 60f);
            r.Push = Num(p, "push", r.Push, 0f, 600f);
            r.Stagger = Num(p, "stagger", r.Stagger, 0f, 20f);
            r.Roll = Num(p, "roll", r.Roll, 0.05f, 1.5f);
            r.Look = Str(p, "look", r.Look);
            r.Hit = Str(p, "hit", r.Hit);
            r.Sound = Str(p, "sound", r.Sound);
            return r;
        }

        internal override string Forge(UnityEngine.GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            RoadsEnd r = state as RoadsEnd;
            return r == null ? "" : r.Forge(legend);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            RoadsEnd r = state as RoadsEnd;
            return r == null ? "" : r.Describe(item);
        }
    }

    internal sealed class PoleVaultClass : WayfarerClass
    {
        internal const string Key = "pole_vault";

        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, System.Collections.Generic.Dictionary<string, object> p, System.Collections.Generic.List<string> problems)
        {
            // The vault builds its state the same way as the other powers: defaults from a fresh
            // object, then clamped overrides.
            PoleVault v = new PoleVault();
            v.Far = Num(p, "far", v.Far, 2f, 14f);
            v.Short = Num(p, "short", v.Short, 1f, 10f);
            v.Height = Num(p, "height", v.Height, 0.5f, 5f);
            v.Flight = Num(p, "flight", v.Flight, 0.2f, 1.2f);
            v.Radius = Num(p, "radius", v.Radius, 1f, 10f);
            v.Share = Num(p, "share", v.Share, 0f, 6f);
            v.Push = Num(p, "push", v.Push, 0f, 600f);
            v.Stagger = Num(p, "stagger", v.Stagger, 0f, 20f);
            v.Stamina = Num(p, "stamina", v.Stamina, 0f, 100f);
            v.Cooldown = Num(p, "cooldown", v.Cooldown, 0.2f, 30f);
            v.Start = Str(p, "start", v.Start);
            v.Look = Str(p, "look", v.Look);
            v.Sound = Str(p, "sound", v.Sound);
            v.Hit = Str(p, "hit", v.Hit);
            return v;
        }

        internal override void Forget(Legend legend, object state)
        {
            (state as PoleVault)?.Forget();
        }

        internal override string Forge(UnityEngine.GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            PoleVault v = state as PoleVault;
            return v == null ? "" : v.Forge(legend);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            PoleVault v = state as PoleVault;
            return v == null ? "" : v.Describe(item);
        }
    }

    internal sealed class NineWorldsClass : WayfarerClass
    {
        internal const string Key = "nine_worlds";

        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, System.Collections.Generic.Dictionary<string, object> p, System.Collections.Generic.List<string> problems)
        {
            NineWorlds n = new NineWorlds();
            // The chain length is a whole number from 1 to 12; the bonus per link is at most 0.2.
            n.Chain = Int(p, "chain", n.Chain, 1, 12);
            n.Per = Num(p, "per", n.Per, 0f, 0.2f);
            n.Step = Num(p, "step", n.Step, 0.5f, 4f);
            n.Share = Num(p, "share", n.Share, 0f, 3f);
            n.Radius = Num(p, "radius", n.Radius, 0.5f, 6f);
            n.Push = Num(p, "push", n.Push, 0f, 400f);
            n.Stagger = Num(p, "stagger", n.Stagger, 0f, 20f);
            n.Gap = Num(p, "gap", n.Gap, 0.02f, 0.5f);
            n.Look = Str(p, "look", n.Look);
            n.Sound = Str(p, "sound", n.Sound);
            n.Walked = Str(p, "walked", n.Walked);
            return n;
        }

        internal override string Forge(UnityEngine.GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            // A missing or wrong-typed state forges nothing.
            NineWorlds n = state as NineWorlds;
            return n == null ? "" : n.Forge(legend);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            NineWorlds n = state as NineWorlds;
            return n == null ? "" : n.Describe(item);
        }
    }
}
