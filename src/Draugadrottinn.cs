/*
 * Turns deaths near the local player, or deaths credited to them, into short-lived grave records
 * that can be raised as tamed followers, and drives the input for the weapon's powers through
 * Harmony patches. The Character.OnDeath prefix works out who is to blame: the last hit's
 * attacker, or else a striker recorded within the blame window. It then buries raisable deaths,
 * lets an open circle speak over them, and credits the local player or routes an RPC to the
 * credited player's machine, where Fell does the same bookkeeping. Raised bodies carry ZDO keys
 * for the risen flag, the lord's player id, an expiry in milliseconds and a damage factor, and
 * other patches read those keys to block player damage, scale their hits and rename them. A
 * Player.Update postfix prunes expired graves, circles and marks each frame and runs the
 * hold-to-release muster, while the SetControls prefix splits the secondary key into a tap and a
 * hold. All state is static and is cleared whenever the player spawns.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The lord of the draugar: raises the fallen as the holder's risen, speaks
    /// weaknesses onto foes, and counts kills made by the holder's host.
    /// </summary>
    [HarmonyPatch]
    internal static class Draugadrottinn
    {
        internal const string Prefab = "MP_Legend_Draugadrottinn";
        internal const string SkullTail = "_Skull";
        /// <summary>Tells a lord on another machine that something fell to them or to their risen.</summary>
        internal const string FellCall = "MP_Draugadrottinn_Fell";

        /// <summary>More graves remembered than this drops the oldest.</summary>
        private const int MostGraves = 96;
        /// <summary>Graves older than this are forgotten.</summary>
        private const float GraveAge = 600f;
        /// <summary>How far from the local player a death is still buried.</summary>
        private const float GraveReach = 90f;
        /// <summary>Most risen one lord holds at one time.</summary>
        private const int MostStanding = 40;
        /// <summary>Longest a risen body's time can be stretched ahead of now.</summary>
        private const float LongestLife = 90f;
        /// <summary>How long a last blow still names the killer.</summary>
        private const float BlameWindow = 30f;

        /// <summary>
        /// ZDO keys stored on every raised body, as stable hashes so each machine computes the same
        /// ints. UntilKey holds Now() seconds times 1000 as a long, so a time of 1234.5 s is stored
        /// as 1234500.
        /// </summary>
        internal static readonly int RisenKey = StringExtensionMethods.GetStableHashCode("MP_DraugaRisen");
        internal static readonly int LordKey = StringExtensionMethods.GetStableHashCode("MP_DraugaLord");
        internal static readonly int UntilKey = StringExtensionMethods.GetStableHashCode("MP_DraugaUntil");
        internal static readonly int MightKey = StringExtensionMethods.GetStableHashCode("MP_DraugaMight");

        /// <summary>
        /// Accessors for private game fields, looked up by name; every use in this class checks the
        /// accessor for null first and skips its work when the lookup failed.
        /// </summary>
        private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackOwner = SafeAccess.FieldRef<Attack, Humanoid>("m_character");
        private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackWeapon = SafeAccess.FieldRef<Attack, ItemDrop.ItemData>("m_weapon");
        internal static readonly AccessTools.FieldRef<Character, ZNetView> ViewOf = SafeAccess.FieldRef<Character, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Character, HitData> LastHit = SafeAccess.FieldRef<Character, HitData>("m_lastHit");

        /// <summary>
        /// Kept oldest first: Bury appends at the end and trims from index 0, and Mustered walks
        /// backward to find the newest.
        /// </summary>
        private static readonly List<Grave> Graves = new List<Grave>(96);
        /// <summary>
        /// One shared buffer that Risen() clears and refills on each call; loops that might call
        /// Risen() again while iterating walk a copy instead.
        /// </summary>
        private static readonly List<Character> Host = new List<Character>(16);
        /// <summary>
        /// Last attacker per damaged non-player body, held weakly so an entry goes away with its
        /// character; Tagged writes it and Blamed reads it.
        /// </summary>
        private static readonly ConditionalWeakTable<Character, Blow> Struck = new ConditionalWeakTable<Character, Blow>();

        /// <summary>How long the secondary key has been held, and whether a press is still waiting to be used.</summary>
        private static float _pressed;
        /// <summary>
        /// Set on the first frame of a press; cleared when a long hold opens the circle or when the
        /// release fires the spike, so each press does exactly one of the two.
        /// </summary>
        private static bool _pending;

        /// <summary>How long the muster has been held down, and whether the rising line has been said.</summary>
        private static float _keyHeld;
        /// <summary>
        /// Keeps the rising line to once per hold; it is reset together with _keyHeld whenever a
        /// hold ends or is broken.
        /// </summary>
        private static bool _saidReady;

        /// <summary>Now, in the game's own time. ZNet's clock where there is one; Time's where there is not.</summary>
        internal static double Now()
        {
            // Expiry values written into ZDOs (UntilKey) are computed from this clock, so they are
            // measured on ZNet's time whenever a network instance exists. Graves, circles, marks
            // and blows use Time.time instead.
            return ZNet.instance != null ? (double)ZNet.instance.GetTimeSeconds() : Time.time;
        }

        /// <summary>Damage factor for a risen body at the given growth.</summary>
        internal static float Might(float grown)
        {
            // Growth is clamped to 0..1, so the factor runs from 1 to 1.6: a growth of 0.5 gives
            // 1.3, and any growth of 1 or more gives 1.6.
            return 1f + 0.6f * Mathf.Clamp01(grown);
        }

        // ───────────────────────────── who is wearing it ─────────────────────────────

        private static T Power<T>(Legend legend, string name) where T : class
        {
            // Null when the legend does not carry a power of that name, which is how every caller
            // tests for a power before using it.
            return LegendLibrary.StateOf<T>(legend, name);
        }

        /// <summary>
        /// The local player, holding a legend that carries any of her powers.
        /// </summary>
        internal static bool Mine(Humanoid who, out ItemDrop.ItemData held, out Legend legend)
        {
            // If the weapon is found but the legend check fails, held stays set to the current
            // weapon; Killed relies on this to feed growth even when Mine returns false.
            held = null;
            legend = null;
            if (who == null || who != Player.m_localPlayer)
            {
                return false;
            }

            held = who.GetCurrentWeapon();
            legend = held != null ? SupporterLegendaries.Of(held) : null;
            if (legend == null)
            {
                return false;
            }

            // One of the five named powers is enough; a legend with none of them does not count as
            // hers.
            return Power<MoundCall>(legend, "mound_call") != null
                   || Power<HangedMansWords>(legend, "hanged_mans_words") != null
                   || Power<GraveSpike>(legend, "grave_spike") != null
                   || Power<TheDeadMarch>(legend, "the_dead_march") != null
                   || Power<ValfodrsMuster>(legend, "valfodrs_muster") != null;
        }

        // ───────────────────────────── what the words cost them ─────────────────────────────

        internal static string TypeName(HitData.DamageType kind)
        {
            // Any type other than the seven listed, Spirit included, maps to the spirit key.
            string key;
            switch (kind)
            {
                case HitData.DamageType.Blunt: key = "$inventory_blunt"; break;
                case HitData.DamageType.Slash: key = "$inventory_slash"; break;
                case HitData.DamageType.Pierce: key = "$inventory_pierce"; break;
                case HitData.DamageType.Fire: key = "$inventory_fire"; break;
                case HitData.DamageType.Frost: key = "$inventory_frost"; break;
                case HitData.DamageType.Lightning: key = "$inventory_lightning"; break;
                case HitData.DamageType.Poison: key = "$inventory_poison"; break;
                default: key = "$inventory_spirit"; break;
            }

            // Before localization exists, the raw $-key is returned unchanged.
            return Localization.instance != null ? Localization.instance.Localize(key) : key;
        }

        /// <summary>Order in which a type is harder on something — immune at one end, weak at the other.</summary>
        private static readonly HitData.DamageModifier[] Ladder =
        {
            HitData.DamageModifier.Immune,
            HitData.DamageModifier.VeryResistant,
            HitData.DamageModifier.Resistant,
            HitData.DamageModifier.Normal,
            HitData.DamageModifier.Weak,
            HitData.DamageModifier.VeryWeak
        };

        /// <summary>
        /// Higher rungs mean the body takes more from that type. A modifier missing from Ladder,
        /// such as Ignore, is treated as Normal (rung 3).
        /// </summary>
        private static int Rung(HitData.DamageModifier mod)
        {
            for (int rung = 0; rung < Ladder.Length; rung++)
            {
                if (Ladder[rung] == mod)
                {
                    return rung;
                }
            }

            return 3;
        }

        /// <summary>
        /// Pulls the field for one type out of the modifiers struct; any type not listed reads the
        /// spirit field, matching TypeName's fallback.
        /// </summary>
        private static HitData.DamageModifier ModOf(HitData.DamageModifiers mods, HitData.DamageType kind)
        {
            switch (kind)
            {
                case HitData.DamageType.Blunt: return mods.m_blunt;
                case HitData.DamageType.Slash: return mods.m_slash;
                case HitData.DamageType.Pierce: return mods.m_pierce;
                case HitData.DamageType.Fire: return mods.m_fire;
                case HitData.DamageType.Frost: return mods.m_frost;
                case HitData.DamageType.Lightning: return mods.m_lightning;
                case HitData.DamageType.Poison: return mods.m_poison;
                default: return mods.m_spirit;
            }
        }

        /// <summary>The types the words can ask about, in the order they are tried.</summary>
        private static readonly HitData.DamageType[] Asked =
        {
            HitData.DamageType.Fire, HitData.DamageType.Spirit, HitData.DamageType.Frost,
            HitData.DamageType.Lightning, HitData.DamageType.Poison, HitData.DamageType.Pierce,
            HitData.DamageType.Blunt, HitData.DamageType.Slash
        };

        /// <summary>The asked type a body is softest to, or blunt when there is no body.</summary>
        internal static HitData.DamageType Weakest(Character who)
        {
            // Without a body there is nothing to read, so the default type is used.
            if (who == null)
            {
                return HitData.DamageType.Blunt;
            }

            HitData.DamageModifiers mods = who.GetDamageModifiers();
            HitData.DamageType best = HitData.DamageType.Blunt;
            // Starts below every rung so the first non-ignored type always wins. Ties keep the
            // earlier type in Asked because the test is strict: if all are Normal the result is
            // Fire; with Fire Normal and Blunt Weak the result is Blunt; if every type is Ignore
            // the result stays Blunt.
            int worst = -1;
            foreach (HitData.DamageType kind in Asked)
            {
                HitData.DamageModifier mod = ModOf(mods, kind);
                if (mod == HitData.DamageModifier.Ignore)
                {
                    continue;
                }

                int rung = Rung(mod);
                if (rung > worst)
                {
                    worst = rung;
                    best = kind;
                }
            }

            return best;
        }

        /// <summary>
        /// One spoken weakness: the type it affects, how many rungs it moves toward VeryWeak, and
        /// its expiry on Time.time.
        /// </summary>
        private sealed class Spoken
        {
            internal HitData.DamageType Kind;
            internal int Steps;
            internal float Until;
        }

        /// <summary>
        /// At most one mark per body; Mark overwrites, Prune removes dead or expired entries, and
        /// the GetDamageModifiers postfix reads them.
        /// </summary>
        private static readonly Dictionary<Character, Spoken> Marks = new Dictionary<Character, Spoken>();

        /// <summary>
        /// Moves a modifier down Ladder toward VeryWeak and stops at the end. Resistant (rung 2)
        /// with 2 steps becomes Weak (rung 4); VeryWeak stays VeryWeak. A modifier not on the
        /// ladder starts from Normal, so 1 step gives Weak; Ignore and non-positive steps are
        /// returned as they were.
        /// </summary>
        private static HitData.DamageModifier Softer(HitData.DamageModifier mod, int steps)
        {
            if (steps <= 0 || mod == HitData.DamageModifier.Ignore)
            {
                return mod;
            }

            return Ladder[Mathf.Clamp(Rung(mod) + steps, 0, Ladder.Length - 1)];
        }

        /// <summary>Put a word on a body; a second one takes the first off.</summary>
        internal static void Mark(Character who, HitData.DamageType kind, int steps, float life)
        {
            if (who == null || who.IsDead())
            {
                return;
            }

            // Steps are raised to at least 1, so every mark softens by at least one rung. The
            // expiry is measured on Time.time, not Now().
            Marks[who] = new Spoken { Kind = kind, Steps = Mathf.Max(1, steps), Until = Time.time + life };
        }

        // ───────────────────────────── the circle the words were said in ─────────────────────────────

        private sealed class Circle
        {
            /// <summary>
            /// Centre and horizontal radius of the circle, and its expiry on Time.time.
            /// </summary>
            internal Vector3 At;
            internal float Wide;
            internal float Until;
            internal HangedMansWords Words;
            /// <summary>
            /// Prefab names already spoken over in this circle; Add returns true only the first
            /// time, and Heard passes that result on to Speak.
            /// </summary>
            internal readonly HashSet<string> Told = new HashSet<string>(StringComparer.Ordinal);
        }

        private sealed class Blow
        {
            /// <summary>
            /// Attacker's network id, and the Time.time at which the hit landed.
            /// </summary>
            internal ZDOID By;
            internal float At;
        }

        private static readonly List<Circle> Circles = new List<Circle>(2);

        /// <summary>Open ground for the words, dropping circles that have run out.</summary>
        internal static void OpenCircle(Vector3 at, float wide, float until, HangedMansWords words)
        {
            // Drops expired circles before adding; until is compared against Time.time, so callers
            // must pass a value on that clock.
            Circles.RemoveAll(one => one == null || Time.time > one.Until);
            Circles.Add(new Circle { At = at, Wide = wide, Until = until, Words = words });
        }

        // ───────────────────────────── status effects ─────────────────────────────

        /// <summary>One cloned status effect per length.</summary>
        private static readonly Dictionary<float, StatusEffect> Pins = new Dictionary<float, StatusEffect>();

        /// <summary>
        /// Hang a status effect on a body by name. On a body owned here a clone of the
        /// database effect is used with this hold as its duration; elsewhere the effect
        /// is asked for by its hash.
        /// </summary>
        internal static void Pin(Character who, string name, float hold)
        {
            // Nothing is applied to a dead body, for a non-positive hold, for an empty name, or
            // before the object database or the status manager exists.
            if (who == null || who.IsDead() || hold <= 0f || string.IsNullOrEmpty(name)
                || ObjectDB.instance == null || who.GetSEMan() == null)
            {
                return;
            }

            ZNetView view = ViewOf != null ? ViewOf(who) : null;
            if (view == null || !view.IsValid())
            {
                return;
            }

            // A body owned elsewhere gets the effect by hash with the database's own duration; the
            // hold is not applied on this path.
            if (!view.IsOwner())
            {
                who.GetSEMan().AddStatusEffect(StringExtensionMethods.GetStableHashCode(name), true);
                return;
            }

            // Rounded to tenths of a second to form the cache key, so holds of 4.26 s and 4.34 s
            // both become 4.3 s and share one clone.
            float length = Mathf.Round(hold * 10f) / 10f;
            StatusEffect effect;
            if (!Pins.TryGetValue(length, out effect) || effect == null)
            {
                StatusEffect original = ObjectDB.instance.GetStatusEffect(StringExtensionMethods.GetStableHashCode(name));
                if (original == null)
                {
                    return;
                }

                // Cloned so that setting m_ttl does not change the shared database effect. The
                // name is copied back because Instantiate appends "(Clone)" to it.
                effect = UnityEngine.Object.Instantiate(original);
                effect.name = original.name;
                effect.m_ttl = length;
                Pins[length] = effect;
            }

            who.GetSEMan().AddStatusEffect(effect, true);
        }

        // ───────────────────────────── the risen ─────────────────────────────

        /// <summary>The local player's living risen. The list is reused on every call.</summary>
        internal static IEnumerable<Character> Risen()
        {
            // With no local player the id is 0, and the cleared buffer is returned empty.
            Player local = Player.m_localPlayer;
            long lord = local != null ? local.GetPlayerID() : 0L;
            Host.Clear();
            if (lord == 0L)
            {
                return Host;
            }

            foreach (RisenHost risen in RisenHost.All)
            {
                if (risen != null && risen.Lord == lord && risen.Body != null && !risen.Body.IsDead())
                {
                    Host.Add(risen.Body);
                }
            }

            return Host;
        }

        /// <summary>
        /// Counts by walking Risen(), which refills the shared Host buffer as a side effect.
        /// </summary>
        internal static int Standing()
        {
            int count = 0;
            foreach (Character body in Risen())
            {
                count++;
            }

            return count;
        }

        /// <summary>Lengthen the risen's time and raise their might; returns the highest might.</summary>
        internal static float Stretch(float extend, float gain, float cap, float endless)
        {
            double now = Now();
            float strongest = 1f;
            // Walks a copy because Risen() hands back the shared buffer. Ownership of each body is
            // claimed before its ZDO is written.
            foreach (Character body in new List<Character>(Risen()))
            {
                ZNetView view = ViewOf != null ? ViewOf(body) : null;
                if (view == null || !view.IsValid())
                {
                    continue;
                }

                if (!view.IsOwner())
                {
                    view.ClaimOwnership();
                }

                ZDO zdo = view.GetZDO();
                double until = zdo.GetLong(UntilKey, 0L) / 1000d;
                // With endless above 0, the expiry is simply now + endless. Otherwise it extends
                // from the later of the stored expiry and now, capped at now + LongestLife. For
                // example, with now 100 and extend 20: stored 130 gives 150; stored 180 gives 190
                // (capped); stored 80 (already past) gives 120.
                double next = endless > 0f ? now + endless : Math.Min(Math.Max(until, now) + extend, now + LongestLife);
                zdo.Set(UntilKey, (long)(next * 1000d));
                // The cap also applies downward: a body whose stored might is above cap is set to
                // cap.
                float might = Mathf.Min(cap, zdo.GetFloat(MightKey, 1f) + gain);
                zdo.Set(MightKey, might);
                strongest = Mathf.Max(strongest, might);
                RisenHost.Of(body)?.Read();
            }

            return strongest;
        }

        /// <summary>
        /// Runs every frame from Keeping. Marks on destroyed, dead or expired bodies are collected
        /// first and removed after the loop, because the dictionary cannot change while it is being
        /// enumerated.
        /// </summary>
        private static void Prune()
        {
            float now = Time.time;
            for (int i = Graves.Count - 1; i >= 0; i--)
            {
                Grave grave = Graves[i];
                if (grave == null || now - grave.When > GraveAge)
                {
                    Graves.RemoveAt(i);
                }
            }

            Circles.RemoveAll(one => one == null || Time.time > one.Until);

            if (Marks.Count > 0)
            {
                List<Character> gone = null;
                foreach (KeyValuePair<Character, Spoken> mark in Marks)
                {
                    if (mark.Key == null || mark.Key.IsDead() || Time.time > mark.Value.Until)
                    {
                        (gone ?? (gone = new List<Character>())).Add(mark.Key);
                    }
                }

                if (gone != null)
                {
                    foreach (Character who in gone)
                    {
                        Marks.Remove(who);
                    }
                }
            }
        }

        /// <summary>
        /// Level is stored as at least 1. Once the list passes MostGraves, the oldest entries are
        /// removed from the front, so adding a 97th grave drops the first.
        /// </summary>
        private static void Bury(string prefab, string name, int level, Vector3 at, bool mine)
        {
            if (string.IsNullOrEmpty(prefab))
            {
                return;
            }

            Graves.Add(new Grave { Prefab = prefab, Name = name, Level = Mathf.Max(1, level), At = at, When = Time.time, Mine = mine });
            while (Graves.Count > MostGraves)
            {
                Graves.RemoveAt(0);
            }
        }

        /// <summary>Raise the nearest fresh graves around a point; returns how many stood up.</summary>
        internal static int RaiseAt(Player lord, Vector3 at, float radius, float window, int most, float life, float might, string rise, string raise)
        {
            // Returns 0 without a lord.
            if (lord == null)
            {
                return 0;
            }

            float now = Time.time;
            List<Grave> near = new List<Grave>(8);
            foreach (Grave grave in Graves)
            {
                if (grave == null || grave.Raised || now - grave.When > window)
                {
                    continue;
                }

                Vector3 offset = grave.At - at;
                // Height counts for half when filtering, so a grave 10 m above the point is
                // measured as 5 m. The sort below uses the full distance.
                offset.y *= 0.5f;
                if (offset.sqrMagnitude <= radius * radius)
                {
                    near.Add(grave);
                }
            }

            near.Sort((one, other) => (one.At - at).sqrMagnitude.CompareTo((other.At - at).sqrMagnitude));

            // Expiry comes from Now(), so it is written on the same clock that Stretch reads.
            double until = Now() + life;
            int raised = 0;
            foreach (Grave grave in near)
            {
                if (raised >= most)
                {
                    break;
                }

                // A grave that fails to rise is still marked raised by Raise and is not counted,
                // so the nearest remaining graves fill the most slots.
                if (Raise(lord, grave, until, might, rise, raise) != null)
                {
                    raised++;
                }
            }

            return raised;
        }

        /// <summary>The newest unraised graves of the local player's own kills around a point.</summary>
        internal static List<Grave> Mustered(Vector3 at, float radius, float window, int most)
        {
            // Walks from the newest grave back and stops once most are found. Only the local
            // player's own kills are chosen, distance is full 3D, and nothing is marked raised
            // here. most sizes the list, so it must not be negative.
            float now = Time.time;
            List<Grave> found = new List<Grave>(most);
            for (int i = Graves.Count - 1; i >= 0 && found.Count < most; i--)
            {
                Grave grave = Graves[i];
                if (grave == null || !grave.Mine || grave.Raised || now - grave.When > window)
                {
                    continue;
                }

                if ((grave.At - at).sqrMagnitude <= radius * radius)
                {
                    found.Add(grave);
                }
            }

            return found;
        }

        internal static Character Raise(Player lord, Grave grave, double until, float might, string rise, string raise = "")
        {
            if (lord == null || grave == null || grave.Raised || ZNetScene.instance == null)
            {
                return null;
            }

            // Marked before the prefab lookup, so a grave whose prefab is missing or fails to
            // spawn is never tried again.
            grave.Raised = true;
            GameObject prefab = ZNetScene.instance.GetPrefab(grave.Prefab);
            if (prefab == null || prefab.GetComponent<Character>() == null)
            {
                return null;
            }

            // Scattered up to 0.6 m around the grave, set on the ground 0.1 m up, and turned to
            // face the lord's flattened forward.
            Vector2 scatter = UnityEngine.Random.insideUnitCircle * 0.6f;
            Vector3 spot = LegendKit.Ground(grave.At + new Vector3(scatter.x, 0f, scatter.y)) + Vector3.up * 0.1f;
            Vector3 facing = JarlPowers.Flat(lord.transform.forward, Vector3.forward);
            GameObject made = UnityEngine.Object.Instantiate(prefab, spot, Quaternion.LookRotation(facing));
            if (made == null)
            {
                return null;
            }

            Character body = made.GetComponent<Character>();
            ZNetView view = made.GetComponent<ZNetView>();
            if (body == null || view == null || !view.IsValid())
            {
                UnityEngine.Object.Destroy(made);
                return null;
            }

            ZDO zdo = view.GetZDO();
            // Non-persistent, so the body is not kept as a stored world object. The ZDO keys
            // written below are what Dying, Weighed and Named use to recognise it as risen.
            zdo.Persistent = false;
            zdo.Set(RisenKey, true);
            zdo.Set(LordKey, lord.GetPlayerID());
            zdo.Set(UntilKey, (long)(until * 1000d));
            zdo.Set(MightKey, might);
            // Level 1 is the spawned default, so only higher levels are applied.
            if (grave.Level > 1)
            {
                body.SetLevel(grave.Level);
            }

            // Tamed and made to follow the lord; setting the flee threshold to 0 keeps it from
            // running at low health.
            body.SetTamed(true);
            MonsterAI ai = made.GetComponent<MonsterAI>();
            if (ai != null)
            {
                ai.SetFollowTarget(lord.gameObject);
                ai.m_fleeIfLowHealth = 0f;
            }

            // Registered with RisenHost before Trim runs, so the new body counts toward the limit.
            RisenHost.Wake(body, view);
            Trim(lord);
            DraugaLooks.Share(DraugaLook.Rise, spot, 1f, 1f, new[] { rise, raise });
            return body;
        }

        /// <summary>Lay down the risen that run out soonest when a lord holds too many.</summary>
        private static void Trim(Player lord)
        {
            // Counts the lord's living risen; if there are more than MostStanding, the ones with
            // the earliest Until are released. With 43 standing, the 3 that would expire soonest
            // are laid down.
            List<RisenHost> standing = new List<RisenHost>();
            long id = lord.GetPlayerID();
            foreach (RisenHost risen in RisenHost.All)
            {
                if (risen != null && risen.Lord == id && risen.Body != null && !risen.Body.IsDead())
                {
                    standing.Add(risen);
                }
            }

            if (standing.Count <= MostStanding)
            {
                return;
            }

            standing.Sort((one, other) => one.Until.CompareTo(other.Until));
            for (int i = 0; i < standing.Count - MostStanding; i++)
            {
                standing[i].Release();
            }
        }

        /// <summary>
        /// Releases every living risen of the local player, working from a copy of the shared
        /// buffer.
        /// </summary>
        internal static void Release()
        {
            foreach (Character body in new List<Character>(Risen()))
            {
                RisenHost.Of(body)?.Release();
            }
        }

        private static bool Raisable(Character dead)
        {
            // Players, bosses, tamed creatures and boss-faction bodies never leave a grave, nor
            // does anything without a MonsterAI, since a raised body is steered through MonsterAI.
            if (dead == null || dead.IsPlayer() || dead.IsBoss() || dead.IsTamed() || dead.m_faction == Character.Faction.Boss)
            {
                return false;
            }

            return dead.GetComponent<MonsterAI>() != null;
        }

        // ───────────────────────────── deaths ─────────────────────────────

        /// <summary>Let the first open circle around a death speak over it and its kin.</summary>
        private static void Heard(Player local, Character dead, string kind, string name, Vector3 at, HitData.DamageType weak)
        {
            // Only the first live circle whose horizontal radius holds the death point speaks. Its
            // kin are living, non-player, non-risen characters of the same prefab standing inside
            // that circle. On the RPC path dead is null, so the exclusion of the dead body does
            // not apply.
            if (local == null || Circles.Count == 0)
            {
                return;
            }

            foreach (Circle circle in Circles)
            {
                if (circle == null || circle.Words == null || Time.time > circle.Until)
                {
                    continue;
                }

                Vector3 offset = at - circle.At;
                offset.y = 0f;
                if (offset.sqrMagnitude > circle.Wide * circle.Wide)
                {
                    continue;
                }

                List<Character> kin = new List<Character>(8);
                foreach (Character other in Character.GetAllCharacters())
                {
                    if (other == null || other == dead || other.IsDead() || other.IsPlayer() || RisenHost.Of(other) != null)
                    {
                        continue;
                    }

                    Vector3 apart = other.transform.position - circle.At;
                    apart.y = 0f;
                    if (apart.sqrMagnitude <= circle.Wide * circle.Wide && Utils.GetPrefabName(other.gameObject) == kind)
                    {
                        kin.Add(other);
                    }
                }

                circle.Words.Speak(local, name, at + Vector3.up, weak, circle.Told.Add(kind ?? ""), kin);
                return;
            }
        }

        /// <summary>
        /// March, echo and charge need Mine to succeed, and charge is added only for kills made by
        /// the host. Growth is fed whenever the held weapon is any supporter legendary. dead is
        /// null on the RPC path.
        /// </summary>
        private static void Killed(Player local, bool byHost, Character dead, int worth)
        {
            ItemDrop.ItemData held;
            Legend legend;
            if (Mine(local, out held, out legend))
            {
                Power<TheDeadMarch>(legend, "the_dead_march")?.Killed(local);
                LegendEcho.Stacked(local, held, legend, dead, 1f);
                if (byHost)
                {
                    LegendCharge.Fill(local, legend, 1);
                }
            }

            if (held != null && SupporterLegendaries.Of(held) != null)
            {
                LegendGrowth.Feed(local, held, dead, worth, false);
            }
        }

        /// <summary>
        /// Returns the lord id that Bind wrote on a summoned body, or 0 when the body has none.
        /// </summary>
        private static long Summoner(Character body)
        {
            ZNetView view = body != null && ViewOf != null ? ViewOf(body) : null;
            if (view == null || !view.IsValid() || view.GetZDO() == null)
            {
                return 0L;
            }

            return view.GetZDO().GetLong(LordKey, 0L);
        }

        /// <summary>Write a lord onto a body that was summoned by them.</summary>
        internal static void Bind(Character body, Player lord)
        {
            // Only the owner of the body's view writes the key.
            ZNetView view = body != null && lord != null && ViewOf != null ? ViewOf(body) : null;
            if (view != null && view.IsValid() && view.IsOwner() && view.GetZDO() != null)
            {
                view.GetZDO().Set(LordKey, lord.GetPlayerID());
            }
        }

        /// <summary>
        /// Worth of a kill reported by RPC, where there is no body to measure: bosses use their
        /// prefab's worth, and anything else uses its level, at least 1.
        /// </summary>
        private static int WorthOf(string prefab, int level)
        {
            GameObject found = ZNetScene.instance != null && !string.IsNullOrEmpty(prefab) ? ZNetScene.instance.GetPrefab(prefab) : null;
            Character body = found != null ? found.GetComponent<Character>() : null;
            if (body != null && body.IsBoss())
            {
                return LegendGrowth.Worth(body);
            }

            return Mathf.Max(1, level);
        }

        /// <summary>The killer, or the last one to strike the body when the blow was recent enough.</summary>
        private static Character Blamed(Character dead, Character killer)
        {
            // A known killer is returned as it is. Otherwise the recorded striker is used only if
            // its blow landed within BlameWindow: struck at 100 s and dead at 125 s gives the
            // striker; dead at 131 s gives null.
            Blow blow;
            if (killer != null || dead == null || !Struck.TryGetValue(dead, out blow))
            {
                return killer;
            }

            if (Time.time - blow.At > BlameWindow || ZNetScene.instance == null)
            {
                return null;
            }

            GameObject striker = ZNetScene.instance.FindInstance(blow.By);
            return striker != null ? striker.GetComponent<Character>() : null;
        }

        /// <summary>
        /// Runs only where this machine owns the dying body. Credit goes to the killer's player id,
        /// to the risen's lord (marking it as a host kill), or to the lord written on a summoned
        /// body, in that order.
        /// </summary>
        private static void Noted(Character dead)
        {
            HitData hit = LastHit != null ? LastHit(dead) : null;
            Character killer = Blamed(dead, hit?.GetAttacker());
            long lord = 0L;
            bool byHost = false;
            Player player = killer as Player;
            if (player != null)
            {
                lord = player.GetPlayerID();
            }
            else if (killer != null)
            {
                RisenHost risen = RisenHost.Of(killer);
                if (risen != null)
                {
                    lord = risen.Lord;
                    byHost = true;
                }
                else
                {
                    lord = Summoner(killer);
                }
            }

            string kind = Utils.GetPrefabName(dead.gameObject);
            bool raisable = Raisable(dead);
            Vector3 at = dead.transform.position;
            int level = dead.GetLevel();
            Player local = Player.m_localPlayer;
            long localId = local != null ? local.GetPlayerID() : 0L;
            // A lord of 0 (no one credited) is never treated as the local player, even when no
            // local player exists.
            bool mine = lord != 0L && lord == localId;
            if (local != null)
            {
                // Local kills are buried wherever they happen; other deaths are buried only within
                // GraveReach of the local player.
                if (raisable && (mine || (local.transform.position - at).sqrMagnitude <= GraveReach * GraveReach))
                {
                    Bury(kind, dead.m_name, level, at, mine);
                }

                Heard(local, dead, kind, dead.GetHoverName(), at, Weakest(dead));
                if (mine)
                {
                    Killed(local, byHost, dead, LegendGrowth.Worth(dead));
                }
            }

            // Kills credited to another player are sent to that player's machine so they can bury
            // and count them there.
            if (lord != 0L && lord != localId)
            {
                Tell(lord, kind, dead.GetHoverName(), level, at, raisable, byHost, Weakest(dead));
            }
        }

        /// <summary>
        /// Nothing is sent if the lord's Player is not loaded here. The call goes to the owner of
        /// that player's ZDO, and the write order must match the read order in Fell.
        /// </summary>
        private static void Tell(long lord, string prefab, string name, int level, Vector3 at, bool raisable, bool byHost, HitData.DamageType weak)
        {
            if (ZRoutedRpc.instance == null)
            {
                return;
            }

            Player player = Player.GetPlayer(lord);
            ZNetView view = player != null && ViewOf != null ? ViewOf(player) : null;
            if (view == null || !view.IsValid())
            {
                return;
            }

            ZPackage pkg = new ZPackage();
            pkg.Write(prefab ?? "");
            pkg.Write(name ?? "");
            pkg.Write(level);
            pkg.Write(at);
            pkg.Write(raisable);
            pkg.Write(byHost);
            pkg.Write((int)weak);
            ZRoutedRpc.instance.InvokeRoutedRPC(view.GetZDO().GetOwner(), FellCall, pkg);
        }

        /// <summary>
        /// Reads the fields in the same order Tell wrote them. The grave is buried as the local
        /// player's own without a distance check, and growth uses WorthOf because there is no body.
        /// Any read or handling error is logged and swallowed.
        /// </summary>
        private static void Fell(long sender, ZPackage pkg)
        {
            try
            {
                string prefab = pkg.ReadString();
                string name = pkg.ReadString();
                int level = pkg.ReadInt();
                Vector3 at = pkg.ReadVector3();
                bool raisable = pkg.ReadBool();
                bool byHost = pkg.ReadBool();
                HitData.DamageType weak = (HitData.DamageType)pkg.ReadInt();
                Player local = Player.m_localPlayer;
                if (local == null)
                {
                    return;
                }

                Heard(local, null, prefab, name, at, weak);
                if (raisable)
                {
                    Bury(prefab, name, level, at, true);
                }

                Killed(local, byHost, null, WorthOf(prefab, level));
            }
            catch (Exception e)
            {
                LegendKit.Warn("a far kill could not be counted for the lord of the draugar", e);
            }
        }

        // ───────────────────────────── the keys ─────────────────────────────

        private static void Muster(Player player, ItemDrop.ItemData held, Legend legend)
        {
            // Without the power, the hold timer is reset so a later weapon starts from zero.
            ValfodrsMuster muster = Power<ValfodrsMuster>(legend, "valfodrs_muster");
            if (muster == null)
            {
                _keyHeld = 0f;
                return;
            }

            // Free means able to act: not dead, attacking, swimming, teleporting, staggering or
            // otherwise busy.
            bool free = !player.IsDead() && !player.InAttack() && !player.IsSwimming() && !player.IsTeleporting()
                        && !player.IsStaggering() && !LegendKit.Busy(player);
            // A refused gate breaks the hold and clears both the timer and the rising line.
            if (!LegendHold.Gate(player, "Draugadrottinn", free, muster.Ready, null))
            {
                _keyHeld = 0f;
                _saidReady = false;
                return;
            }

            _keyHeld += Time.deltaTime;
            muster.Hum(player, _keyHeld);
            // Hold has a floor of 0.2 s. With a Hold of 2, the rising line is said at 1 s and the
            // muster is loosed at 2 s; a Hold of 0.1 is treated as 0.2.
            float hold = Mathf.Max(0.2f, muster.Hold);
            if (!_saidReady && _keyHeld >= hold * 0.5f)
            {
                _saidReady = true;
                LegendKit.Say(player, "legend_draugadrottinn_muster_rising");
            }

            if (_keyHeld < hold)
            {
                return;
            }

            // Reset before loosing, so a failed loose still requires a full new hold. Charge is
            // spent only when Loose reports success.
            _keyHeld = 0f;
            _saidReady = false;
            bool loosed = muster.Loose(player, held, legend);
            LegendHold.Loosed("Draugadrottinn", loosed);
            if (loosed)
            {
                LegendCharge.Spend();
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "Update")]
        private static void Keeping(Player __instance)
        {
            // Runs only for the local player, each frame, and prunes even while the legend is not
            // held.
            if (__instance == null || __instance != Player.m_localPlayer)
            {
                return;
            }

            try
            {
                DraugaLooks.Sweep(__instance);
                Prune();
                ItemDrop.ItemData held;
                Legend legend;
                // Death, the intro, or not holding her legend clears all key state, so no
                // half-finished press or hold carries over.
                if (__instance.IsDead() || __instance.InIntro() || !Mine(__instance, out held, out legend))
                {
                    _keyHeld = 0f;
                    _saidReady = false;
                    _pending = false;
                    _pressed = 0f;
                    return;
                }

                // The march is told the current standing count every frame.
                Power<TheDeadMarch>(legend, "the_dead_march")?.Settle(Standing());
                Muster(__instance, held, legend);
            }
            catch (Exception e)
            {
                LegendKit.Warn("the lord of the draugar lost count", e);
            }
        }

        /// <summary>
        /// Takes the secondary key: a tap drives the grave spike, a hold as long as the
        /// words need opens the hanged man's circle.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "SetControls")]
        private static void Reading(Player __instance, ref bool secondaryAttack, ref bool secondaryAttackHold)
        {
            // The input values are taken by ref, so clearing them below swallows the secondary
            // attack for the rest of the game's control handling.
            ItemDrop.ItemData held;
            Legend legend;
            if (__instance == null || __instance != Player.m_localPlayer || !Mine(__instance, out held, out legend))
            {
                return;
            }

            GraveSpike spike = Power<GraveSpike>(legend, "grave_spike");
            HangedMansWords words = Power<HangedMansWords>(legend, "hanged_mans_words");
            if (spike == null && words == null)
            {
                return;
            }

            // Once either power is present, the vanilla secondary attack never reaches the game
            // with this weapon, even while the player is busy.
            bool down = secondaryAttack | secondaryAttackHold;
            secondaryAttack = false;
            secondaryAttackHold = false;
            // While busy, the press is forgotten so that letting go afterwards does not fire the
            // spike.
            if (__instance.IsDead() || __instance.InAttack() || __instance.InDodge() || __instance.IsStaggering()
                || __instance.IsAttached() || __instance.IsSwimming() || __instance.IsTeleporting() || LegendKit.Busy(__instance))
            {
                _pressed = 0f;
                _pending = false;
                return;
            }

            try
            {
                if (down)
                {
                    // _pending becomes true only at the start of a press (_pressed still 0). After
                    // the circle opens, holding longer does nothing more.
                    if (!_pending && _pressed <= 0f)
                    {
                        _pending = true;
                    }

                    _pressed += Time.deltaTime;
                    // Example with Hold 0.5: releasing at 0.3 s fires the spike, while holding to
                    // 0.5 s opens the circle and the later release fires nothing. Without the
                    // words, a press of any length fires the spike on release.
                    if (_pending && words != null && _pressed >= words.Hold)
                    {
                        _pending = false;
                        words.Open(__instance, held);
                    }

                    return;
                }

                if (_pending)
                {
                    _pending = false;
                    spike?.Impale(__instance, held);
                }

                _pressed = 0f;
            }
            catch (Exception e)
            {
                _pending = false;
                _pressed = 0f;
                LegendKit.Warn("the grave would not open", e);
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
        private static void Trigger(Attack __instance)
        {
            // Only attacks whose type is None are used, and only when both field accessors
            // resolved.
            if (__instance == null || AttackOwner == null || AttackWeapon == null || __instance.m_attackType != Attack.AttackType.None)
            {
                return;
            }

            Humanoid owner = AttackOwner(__instance);
            ItemDrop.ItemData held;
            Legend legend;
            // Only the local player's attack, made with the legend actually held and not while
            // staggering, casts the mound call.
            if (owner == null || owner != Player.m_localPlayer || owner.IsStaggering() || !Mine(owner, out held, out legend)
                || AttackWeapon(__instance) != held)
            {
                return;
            }

            try
            {
                Power<MoundCall>(legend, "mound_call")?.Loose(owner as Player, held, legend);
            }
            catch (Exception e)
            {
                LegendKit.Warn("the skull would not leave the hand", e);
            }
        }

        // ───────────────────────────── patches on the dead ─────────────────────────────

        /// <summary>A risen body leaves no corpse and no drop; any other death is written down.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static bool Dying(Character __instance)
        {
            // Players are left to the game's own death handling.
            if (__instance == null || __instance.IsPlayer())
            {
                return true;
            }

            try
            {
                ZNetView view = ViewOf != null ? ViewOf(__instance) : null;
                if (view == null || !view.IsValid() || view.GetZDO() == null)
                {
                    return true;
                }

                // Returning false skips the game's OnDeath for a risen body on every machine, so
                // it leaves no corpse and drops nothing; only the owner releases or destroys it.
                if (view.GetZDO().GetBool(RisenKey, false))
                {
                    if (view.IsOwner())
                    {
                        RisenHost risen = RisenHost.Of(__instance);
                        if (risen != null)
                        {
                            risen.Release();
                        }
                        else if (ZNetScene.instance != null)
                        {
                            ZNetScene.instance.Destroy(__instance.gameObject);
                        }
                    }

                    return false;
                }

                // Only the owner records a death, which keeps other machines that see the same
                // death from recording it themselves.
                if (view.IsOwner())
                {
                    Noted(__instance);
                }
            }
            catch (Exception e)
            {
                LegendKit.Warn("a death went unwritten in the mound ledger", e);
            }

            // On any error the normal death still proceeds.
            return true;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(SpawnAbility), "SetupAoe")]
        private static void Sent(Character owner, Character ___m_owner)
        {
            // When the ability belongs to the local player holding a supporter legendary, the
            // character passed in gets the local player's id written on it, so its kills are
            // credited through Summoner in Noted.
            if (owner == null)
            {
                return;
            }

            Player player = ___m_owner as Player;
            if (player != null && player == Player.m_localPlayer && SupporterLegendaries.Of(player.GetCurrentWeapon()) != null)
            {
                Bind(owner, player);
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        private static void Tagged(Character __instance, HitData hit)
        {
            // Every non-player body hit by an attacker with a network id gets its latest striker
            // and Time.time recorded, overwriting the previous one.
            if (__instance == null || hit == null || hit.m_attacker.IsNone() || __instance.IsPlayer())
            {
                return;
            }

            Blow blow = Struck.GetValue(__instance, _ => new Blow());
            blow.By = hit.m_attacker;
            blow.At = Time.time;
        }

        /// <summary>Players cannot hurt the risen; the risen hit as hard as their might.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "Damage")]
        private static void Weighed(Character __instance, HitData hit)
        {
            // Skipped outright while no risen exist anywhere.
            if (__instance == null || hit == null || RisenHost.Count == 0)
            {
                return;
            }

            Character attacker = hit.GetAttacker();
            if (attacker == null)
            {
                return;
            }

            // Any player's hit on a risen body is scaled to zero, including hits from players
            // other than the lord.
            if (attacker.IsPlayer())
            {
                if (RisenHost.Of(__instance) != null)
                {
                    hit.ApplyModifier(0f);
                }

                return;
            }

            RisenHost risen = RisenHost.Of(attacker);
            // Only might above 1 changes a risen's hit: a might of 1.3 makes it 30% stronger.
            if (risen != null && risen.Might > 1f)
            {
                hit.ApplyModifier(risen.Might);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "GetDamageModifiers", new Type[] { typeof(WeakSpot) })]
        private static void Spoke(Character __instance, ref HitData.DamageModifiers __result)
        {
            Spoken mark;
            // The postfix changes the returned modifiers for the marked type only, so a Resistant
            // type marked with one step reads as Normal until the mark expires.
            if (__instance == null || Marks.Count == 0 || !Marks.TryGetValue(__instance, out mark) || mark == null || Time.time > mark.Until)
            {
                return;
            }

            switch (mark.Kind)
            {
                case HitData.DamageType.Blunt: __result.m_blunt = Softer(__result.m_blunt, mark.Steps); return;
                case HitData.DamageType.Slash: __result.m_slash = Softer(__result.m_slash, mark.Steps); return;
                case HitData.DamageType.Pierce: __result.m_pierce = Softer(__result.m_pierce, mark.Steps); return;
                case HitData.DamageType.Fire: __result.m_fire = Softer(__result.m_fire, mark.Steps); return;
                case HitData.DamageType.Frost: __result.m_frost = Softer(__result.m_frost, mark.Steps); return;
                case HitData.DamageType.Lightning: __result.m_lightning = Softer(__result.m_lightning, mark.Steps); return;
                case HitData.DamageType.Poison: __result.m_poison = Softer(__result.m_poison, mark.Steps); return;
                default: __result.m_spirit = Softer(__result.m_spirit, mark.Steps); return;
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "GetHoverName")]
        private static void Named(Character __instance, ref string __result)
        {
            // A risen body's name is passed as the argument to the localized risen format.
            if (RisenHost.Count == 0 || RisenHost.Of(__instance) == null)
            {
                return;
            }

            __result = Loc.T("legend_draugadrottinn_risen", __result);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "OnDeath", new Type[0])]
        private static void Fallen(Player __instance)
        {
            // When the local player dies, all of their risen are laid down.
            if (__instance == null || __instance != Player.m_localPlayer)
            {
                return;
            }

            try
            {
                Release();
            }
            catch (Exception e)
            {
                LegendKit.Warn("the risen would not lie down", e);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Game), "Start")]
        private static void Listen()
        {
            // Registered at each game start; if registration fails, the error is logged and play
            // goes on without the two calls.
            if (ZRoutedRpc.instance == null)
            {
                return;
            }

            try
            {
                ZRoutedRpc.instance.Register<ZPackage>(FellCall, Fell);
                ZRoutedRpc.instance.Register<ZPackage>("MP_Draugadrottinn_Look", DraugaLooks.Heard);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("The lord of the draugar could not be heard by other players this session: " + e.Message);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static void Woke()
        {
            // A spawn clears all key timers, graves, circles and marks, and tells each legend's
            // march, muster and words powers to Forget.
            _pressed = 0f;
            _pending = false;
            _keyHeld = 0f;
            _saidReady = false;
            Graves.Clear();
            Circles.Clear();
            Marks.Clear();
            foreach (Legend legend in SupporterLegendaries.All)
            {
                Power<TheDeadMarch>(legend, "the_dead_march")?.Forget();
                Power<ValfodrsMuster>(legend, "valfodrs_muster")?.Forget();
                Power<HangedMansWords>(legend, "hanged_mans_words")?.Forget();
            }
        }
    }
}
