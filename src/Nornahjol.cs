/*
 * Runs a nine-shape weapon for the local player. Forge gathers a legend's nine NornForm faces and
 * registers them as numbered states, with state 0 as the held shape. Tick runs every frame: it
 * times a spin that lands on a randomly weighted face, counts down that shape's time and uses, and
 * returns to state 0 through Back. Harmony patches on Humanoid.StartAttack gate and count attacks,
 * patches on Attack.OnAttackTrigger pass swings and projectiles to the current face, and patches
 * on Character.Damage run the thread and the face's hit reading. All of this shares one set of
 * static fields for a single local player, and Player.OnSpawned clears them.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Random = UnityEngine.Random;

namespace CysaRa.Content
{
    // The Norns' wheel: the legend spun into one of nine shapes for a while, each
    // with its own uses and time, returning to the held shape afterwards.
    [HarmonyPatch]
    internal static class Nornahjol
    {
        internal const string Prefab = "MP_Legend_Nornahjol";

        /// <summary>
        /// The stable hash of this key is the ZDO field where the spin's target face is published.
        /// </summary>
        internal const string SpinKey = "MP_NornaSpin";
        /// <summary>
        /// Computed once; PublishSpin writes an int under this hash and SeenSpin reads it, with 0
        /// meaning no spin.
        /// </summary>
        private static readonly int SpinHash = SpinKey.GetStableHashCode();

        internal const string SpearTail = "_Spear";
        internal const string ArcTail = "_Arc";
        internal const string ArrowTail = "_Arrow";
        internal const string BoltTail = "_Bolt";
        internal const string WellTail = "_Well";

        internal const string VerdictTail = "_Verdict";

        /// <summary>
        /// State numbers are Order's index plus one, so 8 is the "skulds_ladle" face and 9 is
        /// "orlog". Land shouts a special line for each of these, and the verdict always uses Best.
        /// </summary>
        internal const int Worst = 8;
        internal const int Best = 9;

        // How long the verdict stays armed once loosed.
        private const float ArmedFor = 3f;

        /// <summary>
        /// The legend last found in hand by Mine. Settle uses it to put a shape away after the
        /// weapon leaves the hand.
        /// </summary>
        private static Legend _owned;
        /// <summary>
        /// Time.time at which the spin lands; 0 means no spin is running (see Spinning).
        /// </summary>
        private static float _spinUntil;
        /// <summary>
        /// The face chosen when the spin starts, kept until Land; 0 when there is none.
        /// </summary>
        private static int _landing;
        /// <summary>
        /// Uses left in the current spun shape. Spend lowers it for each attack, and Thread can
        /// raise it.
        /// </summary>
        private static int _uses;
        /// <summary>
        /// Time.time at which a spun shape runs out of time.
        /// </summary>
        private static float _endsAt;
        /// <summary>
        /// Set once a shape is finished; Tick then calls Back as soon as no attack is playing.
        /// </summary>
        private static bool _returning;
        /// <summary>
        /// The wheel cannot spin again before this time, which Back sets to the wheel's rest.
        /// </summary>
        private static float _readyAt;
        private static bool _verdict;
        private static float _armedUntil;
        /// <summary>
        /// The secondary attack recorded by Begun, so Trigger can send its trigger to the face's
        /// Struck.
        /// </summary>
        private static Attack _second;
        private static Attack _verdictAttack;
        /// <summary>
        /// The attack that last ran the Landed handler, so an attack that hits several foes counts
        /// only once.
        /// </summary>
        private static Attack _lastLanded;
        private static float _keyHeld;
        private static bool _saidReady;
        /// <summary>
        /// Shared timer for both the spin hum (every 0.25 s) and the charge hum (every 0.3 s).
        /// </summary>
        private static float _hummed;
        /// <summary>
        /// True only while Through runs, so Gate lets that one StartAttack call pass untouched.
        /// </summary>
        private static bool _through;
        /// <summary>
        /// Set on landing so a secondary key that is still held does not act in the new shape. Tick
        /// clears it after more than two frames pass without a secondary StartAttack.
        /// </summary>
        private static bool _needRelease;
        /// <summary>
        /// Starts at -10 so the very first secondary call is treated as fresh: frameCount minus -10
        /// is more than 2.
        /// </summary>
        private static int _secondFrame = -10;

        /// <summary>
        /// Private game fields reached through SafeAccess; every use below checks the reference for
        /// null first.
        /// </summary>
        private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackOwner = SafeAccess.FieldRef<Attack, Humanoid>("m_character");
        private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackWeapon = SafeAccess.FieldRef<Attack, ItemDrop.ItemData>("m_weapon");
        private static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack = SafeAccess.FieldRef<Humanoid, Attack>("m_currentAttack");
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightInstance = SafeAccess.FieldRef<VisEquipment, GameObject>("m_rightItemInstance");
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> LeftInstance = SafeAccess.FieldRef<VisEquipment, GameObject>("m_leftItemInstance");

        // Every face standing on each legend the wheel was forged onto.
        private static readonly Dictionary<Legend, NornForm[]> Faces = new();

        // The state tails, the held one first, and the faces in the order the states number them.
        internal static readonly string[] Tails = { "", "_Ljar", "_Geirr", "_Maekir", "_Bogi", "_Gandr", "_Hamarr", "_Fifl", "_Sleif", "_Orlog" };
        /// <summary>
        /// Entry b is the face for state b + 1, so Tails has one more entry than Order, and state 0
        /// has no face.
        /// </summary>
        internal static readonly string[] Order = { "norn_scythe", "norn_spear", "norn_greatsword", "norn_bow", "norn_staff", "norn_maul", "norn_jester", "skulds_ladle", "orlog" };

        internal static readonly Color Gold = new(1f, 0.78f, 0.35f, 1f);

        internal static bool Spinning { get { return _spinUntil > 0f; } }

        internal static bool Learned(Legend legend)
        {
            return legend != null && Faces.ContainsKey(legend);
        }

        /// <summary>
        /// Gives null for state 0, for any number past the array and for unforged legends. For
        /// example, state 9 yields the orlog face.
        /// </summary>
        internal static NornForm FaceOf(Legend legend, int state)
        {
            NornForm[] all;
            return legend != null && Faces.TryGetValue(legend, out all) && state > 0 && state < all.Length ? all[state] : null;
        }

        // Take the faces' values and weld them into nine shapes of one weapon.
        internal static string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend)
        {
            // Dropped first, so a forge that fails partway leaves no stale faces behind.
            Faces.Remove(legend);

            // Sized to Tails, so slot 0, the held shape, stays null and each face sits at its
            // state number.
            NornForm[] faces = new NornForm[Tails.Length];
            // The empty first entry stands for the held shape, so sections[i] lines up with state
            // i.
            List<LegendMoves> sections = new(Tails.Length) { new LegendMoves() };
            string made = "";
            for (int b = 0; b < Order.Length; b++)
            {
                // Any missing face stops the whole forge. The returned text begins with ", "
                // because it is appended to the caller's message.
                NornForm face = LegendLibrary.StateOf<NornForm>(legend, Order[b]);
                if (face == null)
                    return ", but the Norns' wheel has no " + Order[b] + " face, so it keeps one shape";

                face.State = b + 1;
                made += face.Forge(legend);
                faces[b + 1] = face;
                sections.Add(face.Moves(legend));
            }

            // Learn's result is compared with the ten states; anything less means the faces are
            // never registered.
            if (LegendStates.Learn(legend, shared, sections) < Tails.Length)
                return ", but the Norns' wheel could not learn every face, so it keeps one shape";

            // Registered only after every face and state has succeeded, so Learned and Mine never
            // see a half-built wheel.
            Faces[legend] = faces;

            string look = NornahjolLook.Build(prefab, legend);
            return ", and the Norns' wheel spins it into nine shapes" + made + look;
        }

        internal static void Forget(Legend legend)
        {
            Faces.Remove(legend);
            // Clears the run state only when the forgotten legend is the one currently owned.
            if (_owned == legend)
            {
                _owned = null;
                Reset();
            }
        }

        /// <summary>
        /// Clears spin, shape, verdict and charge fields. It does not change the legend's state
        /// through LegendStates, and it leaves _owned, _hummed and _secondFrame as they are.
        /// </summary>
        private static void Reset()
        {
            _spinUntil = 0f;
            _landing = 0;
            _uses = 0;
            _endsAt = 0f;
            _returning = false;
            _readyAt = 0f;
            _verdict = false;
            _armedUntil = 0f;
            _second = null;
            _verdictAttack = null;
            _lastLanded = null;
            _keyHeld = 0f;
            _saidReady = false;
            _through = false;
            _needRelease = false;
        }

        private static T Power<T>(Legend legend, string name) where T : class
        {
            return LegendLibrary.StateOf<T>(legend, name) as T;
        }

        // The colour of the shape's element; the legend's own light, or gold, when it has none.
        internal static Color Tone(Legend legend, HitData.DamageType kind)
        {
            // Any kind not listed, such as Slash or Blunt, falls to the legend's own light when
            // that light has alpha, and otherwise to gold.
            switch (kind)
            {
                case HitData.DamageType.Fire: return new Color(1f, 0.56f, 0.22f, 1f);
                case HitData.DamageType.Frost: return new Color(0.62f, 0.86f, 1f, 1f);
                case HitData.DamageType.Lightning: return new Color(0.66f, 0.8f, 1f, 1f);
                case HitData.DamageType.Poison: return new Color(0.62f, 1f, 0.42f, 1f);
                case HitData.DamageType.Spirit: return new Color(0.9f, 0.92f, 1f, 1f);
                default: return legend != null && legend.Lit.a > 0f ? legend.Lit : Gold;
            }
        }

        // The shape's cut and element over one bite, split to the legend's tiers.
        internal static HitData.DamageTypes Blow(float amount, Legend legend, HitData.DamageType cut, HitData.DamageType kind)
        {
            // A legend with no tier counts as 0 on both sides, which leaves the share at 0.
            float phy = legend != null && legend.Tier != null ? legend.Tier.Physical : 0f;
            float elm = legend != null && legend.Tier != null ? legend.Tier.Element : 0f;
            bool typed = kind == HitData.DamageType.Fire || kind == HitData.DamageType.Frost
                || kind == HitData.DamageType.Lightning || kind == HitData.DamageType.Poison
                || kind == HitData.DamageType.Spirit;
            // The element share applies only to the five typed kinds and only when both tiers are
            // positive. For example, Physical 60 and Element 40 with Fire give 40 / 100 = 0.4, so
            // an amount of 100 becomes 60 of the cut and 40 of fire.
            float share = typed && phy > 0f && elm > 0f ? Mathf.Clamp01(elm / (phy + elm)) : 0f;

            // With share 0, the whole amount goes to the cut.
            HitData.DamageTypes bite = LegendKit.Bite(cut, amount * (1f - share));
            if (share > 0f)
            {
                HitData.DamageTypes steeped = LegendKit.Bite(kind, amount * share);
                // Every field is added, so whichever type Bite filled for the element is carried
                // into the result.
                bite.m_blunt += steeped.m_blunt;
                bite.m_slash += steeped.m_slash;
                bite.m_pierce += steeped.m_pierce;
                bite.m_fire += steeped.m_fire;
                bite.m_frost += steeped.m_frost;
                bite.m_lightning += steeped.m_lightning;
                bite.m_poison += steeped.m_poison;
                bite.m_spirit += steeped.m_spirit;
            }
            return bite;
        }

        // One blow onto a foe, never the player itself.
        internal static void Strike(Player player, ItemDrop.ItemData item, Character who, HitData.DamageTypes bite, float push, float stagger, Vector3 away)
        {
            // Skips nulls, the player itself and anything LegendPowers does not count as a foe.
            if (who == null || who == player || !LegendPowers.Foe(player, who))
                return;
            JarlPowers.Strike(player, item, who, bite, push, stagger, away);
        }

        internal static Vector3 Aim(Player player)
        {
            // Aims from just above the centre point. A ray shorter than 0.1 (square 0.01) falls
            // back to the facing, so the result always has length 1.
            Vector3 eye = player.GetCenterPoint() + Vector3.up * 0.3f;
            Vector3 ray = player.GetAimDir(eye);
            if (ray.sqrMagnitude < 0.01f)
                ray = player.transform.forward;
            return ray.normalized;
        }

        internal static Vector3 Clear(Player player, Vector3 aim, float ahead)
        {
            // The point in front of the player is at least 1.2 out; an ahead of 0.5 still gives
            // 1.2.
            return player.GetCenterPoint() + Vector3.up * 0.3f + aim * Mathf.Max(1.2f, ahead);
        }

        // The head of the wheel, in whichever hand holds it; above the hand otherwise.
        internal static Vector3 HeadAt(Player player)
        {
            if (player == null)
                return Vector3.zero;

            VisEquipment vis = player.GetVisEquipment();
            // Checks the right hand's instance first, then the left, and returns the first
            // NornahjolLook that reports a hub.
            foreach (GameObject held in new[] { vis == null || RightInstance == null ? null : RightInstance(vis), vis == null || LeftInstance == null ? null : LeftInstance(vis) })
            {
                NornahjolLook look = held == null ? null : held.GetComponentInChildren<NornahjolLook>();
                if (look != null && look.Hub(out Vector3 head))
                    return head;
            }
            // With neither hand showing the look, uses a point 0.6 above the right or left hand
            // that OdinsTwinBlades.HandOf gives for false.
            return OdinsTwinBlades.HandOf(player, false) + Vector3.up * 0.6f;
        }

        // Move the player, drawing the look at both ends.
        internal static bool Blink(Player player, Vector3 to, string look, string sound)
        {
            // A dead or null player does not move, and the caller gets false.
            if (player == null || player.IsDead())
                return false;

            Vector3 from = player.transform.position;
            NaeglingLook.Show(look, from + Vector3.up, 1.2f, Gold);
            NaeglingLook.Sound(sound, from);

            Rigidbody body = player.GetComponent<Rigidbody>();
            if (body != null)
            {
                // Both the body and the transform are moved, and velocity is zeroed, so the player
                // carries no momentum to the new spot.
                body.position = to;
                body.linearVelocity = Vector3.zero;
            }
            player.transform.position = to;

            // The look plays at both ends, but the sound plays only at the starting point.
            NaeglingLook.Show(look, to + Vector3.up, 1.2f, Gold);
            return true;
        }

        // The thread answers a blow that lands while the legend is in the hand, in
        // every shape including the held one, and lengthens a spun shape's uses.
        internal static void Thread(Player player, ItemDrop.ItemData item, Legend legend, Vector3 at)
        {
            FatesThread thread = Power<FatesThread>(legend, "fates_thread");
            // Nothing happens unless the thread's Count() allows this blow.
            if (player == null || item == null || thread == null || !thread.Count())
                return;

            NaeglingLook.Show(thread.Look, at, LegendFx.Big(0.9f, 1.3f), Gold);
            NaeglingLook.Sound(thread.Sound, at);

            List<Character> around = new List<Character>(12);
            // The radius grows with the weapon's reach, and every foe in it takes a
            // slash-plus-element blow pushed away from the hit point.
            OdinsTwinBlades.Around(player, at, thread.Radius * LegendGrowth.Reach(item), around);
            foreach (Character who in around)
                Strike(player, item, who, Blow(LegendKit.Roll(player, item, thread.Share), legend, HitData.DamageType.Slash, legend.Element), 50f, 2f, who.transform.position - at);

            // Uses are added only in a spun shape that is neither in its verdict nor returning,
            // and only when Extend is positive. The spoken line tells which case held.
            bool paid = LegendStates.Of(legend) != 0 && !_verdict && !_returning && thread.Extend > 0;
            if (paid)
                _uses += thread.Extend;

            LegendKit.Say(player, paid ? "legend_nornahjol_thread" : "legend_nornahjol_thread_base");
        }

        // Whether the local player holds a legend the wheel was forged onto.
        private static bool Mine(Humanoid who, out ItemDrop.ItemData held, out Legend legend)
        {
            held = null;
            legend = null;
            // Only the local player counts, and nothing matches before any legend is forged.
            if (who == null || who != Player.m_localPlayer || Faces.Count == 0)
                return false;

            held = who.GetCurrentWeapon();
            legend = held == null ? null : SupporterLegendaries.Of(held);
            if (legend == null || !Faces.ContainsKey(legend))
                return false;

            // A side effect that every patch relies on: each successful match records the legend
            // as the owned one.
            _owned = legend;
            return true;
        }

        // The face being spun to, on the owner's ZDO, so others can see it.
        private static void PublishSpin(Player player, int state)
        {
            // Only the ZDO's owner writes, so other clients never overwrite it.
            ZNetView view = player == null ? null : player.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner())
                return;
            view.GetZDO().Set(SpinHash, state);
        }

        internal static int SeenSpin(ZNetView view)
        {
            // Invalid views read as 0, meaning no spin.
            if (view == null || !view.IsValid() || view.GetZDO() == null)
                return 0;
            return view.GetZDO().GetInt(SpinHash, 0);
        }

        // Every frame: the spin, the landing, the shape's time and uses, and the way back.
        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            if (player == null || Faces.Count == 0)
            {
                NornahjolHud.Hide();
                return;
            }

            // Gate stamps _secondFrame on each secondary StartAttack, so a gap of more than two
            // frames means the key was let go.
            if (Time.frameCount - _secondFrame > 2)
                _needRelease = false;

            // The weapon left the hand, so Settle decides what happens to a running spin or shape.
            if (!Mine(player, out ItemDrop.ItemData held, out Legend legend))
            {
                Settle(player);
                NornahjolHud.Hide();
                return;
            }

            try
            {
                int state = LegendStates.Of(legend);
                NornWheel wheel = Power<NornWheel>(legend, "norns_wheel");
                if (Spinning)
                {
                    // Dying mid-spin cancels it without landing.
                    if (player.IsDead())
                        Cancel(player);
                    else
                    {
                        if (wheel != null && Time.time - _hummed > 0.25f)
                        {
                            _hummed = Time.time;
                            NaeglingLook.Hand(wheel.Charge, HeadAt(player), Gold);
                        }
                        if (Time.time >= _spinUntil)
                        {
                            Land(player, held, legend, wheel);
                            // Read again because Land may have changed the state.
                            state = LegendStates.Of(legend);
                        }
                    }
                }
                else if (state != 0)
                {
                    // An armed verdict that was never swung lapses once its window passes and no
                    // attack is playing.
                    if (_verdict && Time.time > _armedUntil && !player.InAttack())
                    {
                        _verdict = false;
                        _verdictAttack = null;
                        _returning = true;
                    }
                    // While a verdict is armed, the shape's timer is ignored; only _armedUntil
                    // counts.
                    if (!_returning && !_verdict && Time.time >= _endsAt)
                        _returning = true;
                    // Back waits until the current attack finishes so the shape is not pulled away
                    // mid-swing; the local state goes to 0 for the HUD.
                    if (_returning && !player.InAttack())
                    {
                        Back(player, legend, wheel);
                        state = 0;
                    }
                }

                // Runs on every held frame; Special checks for itself whether charging is allowed.
                Special(player, held, legend);
                NornahjolHud.Show(legend, state, Spinning, _landing, _uses, Mathf.Max(0f, _endsAt - Time.time), _returning, _verdict);
            }
            catch (Exception e) { LegendKit.Warn("the Norns' wheel lost its thread", e); }
        }

        // The legend left the hand: stop a spin and put a finished shape away.
        private static void Settle(Player player)
        {
            // A spin never lands while the legend is out of hand.
            if (Spinning)
                Cancel(player);

            _keyHeld = 0f;
            _saidReady = false;
            // Nothing to put away when there is no forged owned legend or it is already in the
            // held shape.
            if (_owned == null || !Faces.ContainsKey(_owned) || LegendStates.Of(_owned) == 0)
                return;

            // Only a finished shape reverts here, directly, with no rest started as Back would do.
            // A shape that still has time keeps its state until the weapon returns.
            if (_returning || _verdict || Time.time >= _endsAt)
            {
                _verdict = false;
                _verdictAttack = null;
                _returning = false;
                LegendStates.Become(player, _owned, 0);
            }
        }

        private static void Cancel(Player player)
        {
            _spinUntil = 0f;
            _landing = 0;
            PublishSpin(player, 0);
            NornahjolHud.Stop();
        }

        // The wheel lands on the open faces, each by its weight.
        private static bool Open(Legend legend, int face)
        {
            // face is a state number, so the name checked is Order[face - 1].
            return face > 0 && face <= Order.Length && LegendWaking.Lets(legend, Order[face - 1]);
        }

        /// <summary>
        /// Weighted draw over the open faces; negative weights count as zero. For example, with
        /// open faces 1, 3 and 9 weighing 2, 1 and 1, a total of 4 and a roll of 2.5 gives 2.5 - 2
        /// = 0.5 at face 1 and -0.5 at face 3, which is returned.
        /// </summary>
        private static int Pick(Legend legend, NornForm[] faces)
        {
            float total = 0f;
            int only = 0;
            for (int b = 1; b < faces.Length; b++)
            {
                if (!Open(legend, b))
                    continue;
                total += Mathf.Max(0f, faces[b].Weight);
                only = b;
            }
            // No open face gives 0, which callers treat as no spin.
            if (only == 0)
                return 0;

            // If every weight is zero, pick is 0 and the first open face wins at once.
            float pick = Random.value * total;
            for (int b = 1; b < faces.Length; b++)
            {
                if (!Open(legend, b))
                    continue;
                pick -= Mathf.Max(0f, faces[b].Weight);
                if (pick <= 0f)
                    return b;
            }
            // Reached only if float rounding leaves pick above zero; the last open face is then
            // used.
            return only;
        }

        /// <summary>
        /// fresh means the secondary key was newly pressed. A held key does nothing, not even the
        /// resting message.
        /// </summary>
        private static void Spin(Player player, Legend legend, bool fresh)
        {
            NornWheel wheel = Power<NornWheel>(legend, "norns_wheel");
            NornForm[] faces;
            if (wheel == null || Spinning || !Faces.TryGetValue(legend, out faces))
                return;

            if (Time.time < _readyAt)
            {
                if (fresh)
                    LegendKit.Say(player, "legend_nornahjol_resting", Mathf.CeilToInt(_readyAt - Time.time));
                return;
            }
            if (!fresh)
                return;
            if (!player.HaveStamina(wheel.Stamina))
            {
                LegendKit.Say(player, "legend_nornahjol_tired");
                return;
            }

            // The face is picked before stamina is spent, so a wheel with no open face costs
            // nothing.
            int face = Pick(legend, faces);
            if (face == 0)
                return;

            player.UseStamina(wheel.Stamina);
            _landing = face;
            // The spin lasts at least 0.3 s, though the HUD is given the raw wheel.Spin.
            _spinUntil = Time.time + Mathf.Max(0.3f, wheel.Spin);
            PublishSpin(player, _landing);
            NornahjolHud.Spin(_landing, wheel.Spin);
            NaeglingLook.Sound(wheel.SpinSound, player.GetCenterPoint());
            LegendKit.Say(player, "legend_nornahjol_spinning");
            Plugin.Detail("Supporter legendaries: the Norns' wheel spins and will land on " + faces[_landing].Word + ".");
        }

        private static void Land(Player player, ItemDrop.ItemData held, Legend legend, NornWheel wheel)
        {
            int face = _landing;
            // The spin is cleared first, so Spinning is false even when the new state is refused.
            _spinUntil = 0f;
            _landing = 0;
            PublishSpin(player, 0);

            NornForm chosen = FaceOf(legend, face);
            if (chosen == null || !LegendStates.Become(player, legend, face))
            {
                NornahjolHud.Stop();
                return;
            }

            // The shape takes its uses and its length from the face it landed on.
            _uses = chosen.Uses;
            _endsAt = Time.time + chosen.Lasts;
            _returning = false;

            // The secondary key must be let go before it counts again in the new shape.
            _needRelease = true;
            // Stamping this frame makes Gate treat a still-held secondary as the same press.
            _secondFrame = Time.frameCount;

            Vector3 at = HeadAt(player);
            // Best always glows gold; other faces take their element's tone.
            Color glow = face == Best ? Gold : Tone(legend, chosen.Element);
            if (wheel != null) { NaeglingLook.Show(wheel.Land, at, LegendFx.Big(0.7f, 1f), glow); NaeglingLook.Sound(wheel.LandSound, at); }

            if (face == Best)
            {
                if (wheel != null) { NaeglingLook.Plain(wheel.Boon, player.GetCenterPoint(), LegendFx.Big(1f, 1.4f)); NaeglingLook.Sound(wheel.BoonSound, at); }
                LegendKit.Shout(player, "legend_nornahjol_best");
            }
            else if (face == Worst)
                LegendKit.Shout(player, "legend_nornahjol_worst");
            else
                LegendKit.Shout(player, "legend_nornahjol_landed", Loc.T("legend_nornahjol_form_" + chosen.Word));

            // The face's own start runs after the landing effects and shouts.
            chosen.Began(player, held, legend);
            NornahjolHud.Landed(face);
        }

        private static void Back(Player player, Legend legend, NornWheel wheel)
        {
            _returning = false;
            _verdict = false;
            _verdictAttack = null;
            _second = null;
            _uses = 0;
            LegendStates.Become(player, legend, 0);
            // The next spin waits wheel.Rest seconds, or 1 s when the legend has no wheel.
            _readyAt = Time.time + (wheel == null ? 1f : wheel.Rest);
            LegendKit.Say(player, "legend_nornahjol_spent");
            NornahjolHud.Landed(0);
        }

        // Holding the special key charges the verdict.
        private static void Special(Player player, ItemDrop.ItemData held, Legend legend)
        {
            // Without an orlog face there is no verdict to charge, and any charge is dropped.
            NornOrlog orlog = FaceOf(legend, Best) as NornOrlog;
            if (orlog == null)
            {
                _keyHeld = 0f;
                return;
            }

            bool free = !player.IsDead() && !player.InAttack() && !player.IsSwimming()
                && !player.IsTeleporting() && !player.IsStaggering() && !LegendKit.Busy(player) && !Spinning && !_verdict;
            // LegendHold.Gate decides whether charging continues; the text is the reason it
            // reports. A refusal drops the charge and the halfway notice.
            if (!LegendHold.Gate(player, "Nornahjol", free, orlog.Ready && !_verdict, "the wheel is still spinning"))
            {
                _keyHeld = 0f;
                _saidReady = false;
                return;
            }

            _keyHeld += Time.deltaTime;
            if (Time.time - _hummed > 0.3f)
            {
                _hummed = Time.time;
                orlog.Hum(player);
            }

            // Holding takes at least 0.2 s. With Hold 2, the rising line comes at 1 s and the
            // verdict is loosed at 2 s.
            float needed = Mathf.Max(0.2f, orlog.Hold);
            if (!_saidReady && _keyHeld >= needed * 0.5f)
            {
                _saidReady = true;
                LegendKit.Say(player, "legend_nornahjol_verdict_rising");
            }
            if (_keyHeld < needed)
                return;

            _keyHeld = 0f;
            _saidReady = false;

            // Loosed hears whether the verdict went out; the charge is spent only on success.
            bool taken = Loose(player, held, legend, orlog);
            LegendHold.Loosed("Nornahjol", taken);
            if (taken) LegendCharge.Spend();
        }

        private static bool Loose(Player player, ItemDrop.ItemData held, Legend legend, NornOrlog orlog)
        {
            // Stamina is checked here but taken only on the path where the swing is refused.
            if (!player.HaveStamina(orlog.VerdictStamina))
            {
                LegendKit.Say(player, "legend_nornahjol_verdict_tired");
                return false;
            }
            // The verdict puts the legend into the Best state whatever shape it was in.
            if (!LegendStates.Become(player, legend, Best))
                return false;

            orlog.Rest();
            _returning = false;
            _uses = 0;
            // _endsAt is set two seconds past the armed window; while _verdict holds, Tick watches
            // _armedUntil instead.
            _endsAt = Time.time + ArmedFor + 2f;
            _verdict = true;
            _armedUntil = Time.time + ArmedFor;
            NornahjolHud.Landed(Best);
            LegendKit.Shout(player, "legend_nornahjol_verdict");

            // The verdict's swing goes through this module's own StartAttack gate; if it
            // is refused, the verdict is struck at once.
            if (!Through(() => player.StartAttack(null, true)))
            {
                player.UseStamina(orlog.VerdictStamina);
                _verdict = false;
                _verdictAttack = null;
                orlog.Verdict(player, held, legend, 1f);
                _returning = true;
            }
            return true;
        }

        private static bool Through(Func<bool> act)
        {
            _through = true;
            // The finally clause clears the bypass even if the attack throws.
            try { return act(); } finally { _through = false; }
        }

        // Before an attack begins: the secondary spins the wheel from the held shape,
        // and nothing swings while the wheel turns, the verdict is out or a shape returns.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack), typeof(Character), typeof(bool))]
        private static bool Gate(Humanoid __instance, bool secondaryAttack, ref bool __result)
        {
            // Calls made through Through, and anyone but the local player, go straight to the
            // game.
            if (_through || __instance == null || __instance != Player.m_localPlayer)
                return true;
            if (!Mine(__instance, out ItemDrop.ItemData held, out Legend legend))
                return true;

            Player player = __instance as Player;
            if (player == null)
                return true;

            bool engaged = false;
            if (secondaryAttack)
            {
                // engaged is true only for a fresh press: secondary calls within two frames of
                // each other count as one hold.
                engaged = Time.frameCount - _secondFrame > 2;
                _secondFrame = Time.frameCount;
            }

            if (Spinning || _verdict)
            {
                // No attack starts during a spin or while a verdict is armed.
                __result = false;
                return false;
            }

            int state = LegendStates.Of(legend);
            if (state == 0)
            {
                // In the held shape, the primary attack is the weapon's own; the secondary spins
                // the wheel instead.
                if (!secondaryAttack || Power<NornWheel>(legend, "norns_wheel") == null)
                    return true;

                // The game's secondary never runs in the held shape, even when the spin is refused
                // or throws.
                __result = false;
                if (player.InAttack() || _needRelease)
                    return false;
                try { Spin(player, legend, engaged); }
                catch (Exception e) { LegendKit.Warn("the Norns' wheel would not spin", e); }
                return false;
            }

            // Assigns false to the result and returns false, skipping the attack.
            if (_returning || (secondaryAttack && _needRelease))
                return __result = false;

            NornForm face = FaceOf(legend, state);

            // The bow's secondary is its own shot, not an attack.
            if (secondaryAttack && face is NornBow)
            {
                __result = false;
                // The shot needs a fresh press, no running attack and the weapon's second opening;
                // a shot that goes off costs one use.
                if (engaged && !player.InAttack() && LegendWaking.Opens(held, 2) && face.Secondary(player, held, legend))
                    Spend();
                return false;
            }
            // Every other attack in a spun shape proceeds and is counted in Begun.
            return true;
        }

        // One of the shape's uses; a spent shape turns back.
        private static void Spend()
        {
            // For example, 1 use left goes to 0 and the shape starts returning; it never drops
            // below 0.
            _uses--;
            if (_uses <= 0)
            {
                _uses = 0;
                _returning = true;
            }
        }

        // Count the attack that just began, and remember which one is the secondary or the verdict.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack), typeof(Character), typeof(bool))]
        private static void Begun(Humanoid __instance, bool secondaryAttack, bool __result)
        {
            // A skipped or refused call leaves __result false, so the bow's manual shot is not
            // counted twice.
            if (!__result || CurrentAttack == null)
                return;
            if (!Mine(__instance, out ItemDrop.ItemData held, out Legend legend))
                return;

            Attack attack = CurrentAttack(__instance);

            // Attacks during the verdict cost no uses; only the secondary is taken as the verdict
            // swing.
            if (_verdict)
            {
                if (secondaryAttack) _verdictAttack = attack;
                return;
            }
            if (LegendStates.Of(legend) == 0)
                return;

            // Each attack begun in a spun shape costs one use, primary or secondary.
            if (secondaryAttack) _second = attack;
            Spend();
        }

        // The projectile loaded before the trigger, so Fired can tell a new shot from it.
        private static GameObject _lastShot;
        /// <summary>
        /// Whether the current trigger belongs to the recorded secondary attack, for Fired's heavy
        /// flag.
        /// </summary>
        private static bool _heavyShot;

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
        private static void Trigger(Attack __instance)
        {
            // Both values are cleared on every trigger so Fired never reads another attack's
            // values.
            _lastShot = null;
            _heavyShot = false;
            if (__instance == null || AttackOwner == null || AttackWeapon == null)
                return;

            Humanoid owner = AttackOwner(__instance);
            if (owner == null || owner != Player.m_localPlayer)
                return;
            // Acts only when the attack's weapon is the held legend itself.
            if (!Mine(owner, out ItemDrop.ItemData item, out Legend legend) || AttackWeapon(__instance) != item)
                return;

            // The projectile present before the trigger; Fired compares against it to spot a new
            // one.
            _lastShot = item.m_lastProjectile;
            _heavyShot = __instance == _second;
            Player player = owner as Player;

            try
            {
                // The verdict's swing strikes the verdict.
                if (__instance == _verdictAttack)
                {
                    _verdictAttack = null;
                    _verdict = false;
                    (FaceOf(legend, Best) as NornOrlog)?.Verdict(player, item, legend, 1f);
                    // The verdict shape then returns as soon as no attack is playing.
                    _returning = true;
                    return;
                }

                NornForm face = FaceOf(legend, LegendStates.Of(legend));
                if (face == null)
                    return;

                if (__instance == _second)
                {
                    // Cleared on its first trigger, so any later trigger of the same attack goes
                    // to Swung.
                    _second = null;
                    if (LegendWaking.Opens(item, 2))
                        face.Struck(player, item, legend);
                    return;
                }

                face.Swung(player, item, legend);
            }
            catch (Exception e) { LegendKit.Warn("the Norns' wheel would not swing", e); }
        }

        // A projectile the trigger just spawned goes to the shape.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
        private static void Fired(Attack __instance)
        {
            // Only projectile attacks spawn shots.
            if (__instance == null || __instance.m_attackType != Attack.AttackType.Projectile || AttackOwner == null || AttackWeapon == null)
                return;

            Humanoid owner = AttackOwner(__instance);
            if (owner == null || owner != Player.m_localPlayer)
                return;
            if (!Mine(owner, out ItemDrop.ItemData item, out Legend legend) || AttackWeapon(__instance) != item)
                return;

            GameObject shot = item.m_lastProjectile;
            // A projectile identical to the one held before the trigger means nothing new was
            // fired.
            if (shot == null || shot == _lastShot)
                return;

            try
            {
                NornForm face = FaceOf(legend, LegendStates.Of(legend));
                if (face == null)
                    return;

                Projectile projectile = shot.GetComponent<Projectile>();
                // The shot counts as heavy only for the secondary attack and only when the
                // weapon's second opening is allowed.
                face.Flew(owner as Player, item, legend, projectile, _heavyShot && LegendWaking.Opens(item, 2));
            }
            catch (Exception e) { LegendKit.Warn("the Norns' wheel lost a shot", e); }
        }

        // A melee blow of the local player on a creature: the thread first, then the
        // shape's own reading, once per attack.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static void Weigh(Character __instance, HitData hit, out bool __state)
        {
            // Chooses in the prefix and passes the result to the postfix through __state. It skips
            // players, dead targets and ranged hits.
            __state = false;
            if (__instance == null || hit == null || __instance.IsPlayer() || __instance.IsDead() || hit.m_ranged || Faces.Count == 0)
                return;
            Player player = Player.m_localPlayer;
            // Only hits GameAccess credits to the local player, and only while the legend is in
            // hand.
            if (player == null || !GameAccess.ByLocal(hit, player) || !Mine(player, out _, out _))
                return;

            __state = true;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static void Landed(Character __instance, HitData hit, bool __state)
        {
            if (!__state || __instance == null || hit == null)
                return;
            Player player = Player.m_localPlayer;
            if (player == null)
                return;
            if (!Mine(player, out ItemDrop.ItemData item, out Legend legend))
                return;

            try
            {
                Attack attack = CurrentAttack == null ? null : CurrentAttack(player);
                // One reading per attack, however many foes it hits.
                if (attack == null || attack == _lastLanded)
                    return;

                _lastLanded = attack;
                // The thread runs in every shape. The held shape has no face, so only the thread
                // answers there.
                Thread(player, item, legend, __instance.GetCenterPoint());
                FaceOf(legend, LegendStates.Of(legend))?.Landed(player, item, legend, __instance);
            }
            catch (Exception e) { LegendKit.Warn("the Norns' wheel lost a blow", e); }
        }

        // A new life starts with the wheel at rest and every face forgotten.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        private static void Woke(Player __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer)
                return;

            // Clears the wheel's run state, the published spin and the HUD, and then makes every
            // face and every supporter legend's thread forget.
            Reset();
            PublishSpin(__instance, 0);
            NornahjolHud.Stop();
            foreach (NornForm[] faces in Faces.Values)
                foreach (NornForm face in faces)
                    face?.Forget();
            foreach (Legend legend in SupporterLegendaries.All)
                Power<FatesThread>(legend, "fates_thread")?.Forget();
        }
    }
}
