/*
 * Runs the Wayfinder's three powers for the local player. The Life Slash heals on every Nth melee
 * blow that connects and opens bleeding wounds, which Bleed ticks from a shared dictionary. The
 * Bloodstorm fires after a held key and strikes the nearest foes one by one in a coroutine, then
 * heals from what it drank. The All-in starts with a crouched primary attack: it adds lightning to
 * blows, sets off a burst on its first landed hit and raises damage taken. Tick adds up
 * Time.deltaTime, so it expects one call per frame, and the Harmony hooks feed it shared static
 * state that Stop clears.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using CysaRa.Api;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The class-level attribute lets Harmony pick up the per-method patch attributes below.
    /// </summary>
    [HarmonyPatch]
    internal static class WeltetiaWayfinder
    {
        /// <summary>
        /// Cap on wounds open at once; once it is reached, Open evicts the wound that ends soonest
        /// through Oldest.
        /// </summary>
        private const int MostWounds = 16;

        /// <summary>
        /// Bleed scans at most once every BleedStep seconds, and each wound deals its damage once
        /// per BleedEvery seconds.
        /// </summary>
        private const float BleedStep = 0.1f;
        private const float BleedEvery = 1f;

        /// <summary>
        /// For this many seconds after the commit, the All-in is not ended for the player not being
        /// in an attack.
        /// </summary>
        private const float Grace = 0.3f;

        /// <summary>
        /// Crackle waits ThrustAt seconds after the attack starts, then draws a line ThrustReach
        /// metres long from the centre, or 1.5 times that for the greater form.
        /// </summary>
        private const float ThrustAt = 0.28f;
        private const float ThrustReach = 1.9f;
        /// <summary>
        /// Red uses this prefab when the requested look is not found.
        /// </summary>
        private const string Fallback = "fx_lightningweapon_hit";

        /// <summary>True while a strike the Wayfinder dealt is resolving.</summary>
        private static bool _quiet;

        /// <summary>
        /// Time before which Bleed returns at once.
        /// </summary>
        private static float _bleedAt;

        /// <summary>
        /// All-in state: start time, end time (0 means none is running) and the time the cooldown
        /// ends.
        /// </summary>
        private static float _allInFrom;
        private static float _allInUntil;
        private static float _allInReady;
        /// <summary>
        /// Rule and item captured at commit; Weigh adds its bonus only while the held item is this
        /// same item.
        /// </summary>
        private static AllIn _allInRule;
        private static ItemDrop.ItemData _allInItem;
        /// <summary>
        /// Makes Blood Thunder fire on the first boosted hit of an All-in only.
        /// </summary>
        private static bool _allInLanded;

        /// <summary>
        /// Life Slash blow count and the time its window closes.
        /// </summary>
        private static int _blows;
        private static float _blowsUntil;
        /// <summary>
        /// Seconds the Bloodstorm gate has been held so far.
        /// </summary>
        private static float _keyHeld;
        /// <summary>
        /// Generation counter: a running Strikes coroutine stops once this no longer matches the
        /// value it started with.
        /// </summary>
        private static int _storm;

        private static readonly Color Blood = new Color(0.6f, 0.01f, 0.03f, 1f);

        /// <summary>
        /// Wounds keyed by victim. Order and Gone are scratch lists reused by Bleed so each tick
        /// avoids allocating.
        /// </summary>
        private static readonly Dictionary<Character, Wound> Bleeding = new Dictionary<Character, Wound>();
        private static readonly List<Character> Order = new List<Character>(MostWounds);
        private static readonly List<Character> Gone = new List<Character>(8);

        /// <summary>
        /// Scratch list filled by area queries in Storm and Thunder and cleared after each use.
        /// </summary>
        private static readonly List<Character> Near = new List<Character>(32);
        internal static bool Quiet { get { return _quiet; } }
        /// <summary>
        /// EndAllIn zeroes _allInUntil, so the first test catches an ended All-in, and the second
        /// catches one whose time has run out.
        /// </summary>
        internal static bool AllInActive { get { return _allInUntil > 0f && Time.time < _allInUntil; } }
        internal static bool AnyBleeding { get { return Bleeding.Count > 0; } }

        /// <summary>
        /// Until is when the wound closes, Next is the time of its next tick and Each is the damage
        /// per tick.
        /// </summary>
        private sealed class Wound
        {
            internal float Until;
            internal float Next;
            internal float Each;

            // The weapon that opened it.
            internal ItemDrop.ItemData Item;
        }

        /// <summary>Adds every living bleeding character to the list.</summary>
        internal static void Bleeders(List<Character> into)
        {
            // Appends without clearing the list; dead or destroyed victims are left out here but
            // stay in the dictionary until Bleed prunes them.
            foreach (Character w in Bleeding.Keys)
            {
                if (w != null && !w.IsDead())
                {
                    into.Add(w);
                }
            }
        }

        /// <summary>What the wielder has put into it, from nothing to all of it.</summary>
        internal static float Growth(ItemDrop.ItemData item)
        {
            // A null item gives 0, and the grown value is clamped to the range 0 to 1.
            return item == null ? 0f : Mathf.Clamp01(LegendGrowth.Grown(item));
        }

        /// <summary>Drops who is bleeding and breaks an All-in off.</summary>
        internal static void Forget()
        {
            // Unlike Stop, this leaves _keyHeld and _storm alone, so a storm already running goes
            // on.
            Bleeding.Clear();
            _blows = 0;
            _blowsUntil = 0f;
            EndAllIn();
        }

        private static T Power<T>(Legend legend, string name) where T : class
        {
            return LegendLibrary.StateOf<T>(legend, name);
        }

        /// <summary>The held weapon's legend.</summary>
        private static Legend Held(Player player, out ItemDrop.ItemData held)
        {
            // Null player or no weapon gives a null held item and a null legend.
            held = player == null ? null : ((Humanoid)player).GetCurrentWeapon();
            return held == null ? null : SupporterLegendaries.Of(held);
        }

        /// <summary>Whether this character may be attacked.</summary>
        private static bool Fair(Player player, Character who)
        {
            // Other players are checked through PowerApi.CanHit, and every other character through
            // LegendPowers.Foe.
            if (player == null || who == null || who == player || who.IsDead())
            {
                return false;
            }

            return who.IsPlayer() ? PowerApi.CanHit(player, who, true) : LegendPowers.Foe(player, who);
        }

        /// <summary>
        /// One-entry caches keyed by the shared-data reference, so Tick's early-out skips the
        /// legend lookup while the same weapon stays in hand; changing weapons refills them.
        /// </summary>
        private static ItemDrop.ItemData.SharedData _armed;
        private static ItemDrop.ItemData.SharedData _notArmed;

        /// <summary>Whether the held weapon carries one of this file's powers.</summary>
        private static bool Armed(Player player)
        {
            ItemDrop.ItemData held = ((Humanoid)player).GetCurrentWeapon();
            if (held == null || held.m_shared == null)
            {
                return false;
            }
            if (held.m_shared == _armed)
            {
                return true;
            }

            if (held.m_shared == _notArmed)
            {
                return false;
            }

            if (!Carries(SupporterLegendaries.Of(held)))
            {
                _notArmed = held.m_shared;
                return false;
            }

            _armed = held.m_shared;
            return true;
        }

        /// <summary>True when the legend is one this file answers for.</summary>
        internal static bool Carries(Legend legend)
        {
            // Any one of the three power keys is enough.
            return legend != null
                && (legend.Classes.ContainsKey("bloodstorm")
                    || legend.Classes.ContainsKey("life_slash")
                    || legend.Classes.ContainsKey("all_in"));
        }

        private static bool Ours(ItemDrop.ItemData held)
        {
            return held != null && Carries(SupporterLegendaries.Of(held));
        }

        /// <summary>Whether the held item is the Wayfinder itself.</summary>
        private static bool Wayfinder(ItemDrop.ItemData held)
        {
            // Matched by drop prefab name, so other weapons carrying these powers do not get the
            // Crackle.
            return held != null
                && held.m_dropPrefab != null
                && held.m_dropPrefab.name == "MP_Legend_WeltetiaWayfinder";
        }

        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            // Skips the frame when nothing is pending and the held weapon carries none of these
            // powers; Armed comes last, so it runs only when every other state is idle.
            if (player == null
                || (Bleeding.Count == 0 && _allInUntil <= 0f && _keyHeld <= 0f && !Armed(player)))
            {
                return;
            }

            try
            {
                // A dead wielder drops all wounds, storms and the All-in.
                if (player.IsDead())
                {
                    Stop();
                    return;
                }

                if (Bleeding.Count > 0)
                {
                    Bleed(player);
                }

                if (_allInUntil > 0f)
                {
                    // The All-in ends at its time limit, or once the grace has passed and the
                    // player is no longer attacking.
                    if (Time.time >= _allInUntil
                        || (Time.time > _allInFrom + Grace && !player.InAttack()))
                    {
                        EndAllIn();
                    }
                }

                ItemDrop.ItemData held;
                // Without a Bloodstorm on the held weapon, hold progress resets, so swapping
                // weapons mid-hold does not carry it over.
                Bloodstorm storm = Power<Bloodstorm>(Held(player, out held), "bloodstorm");
                if (storm == null)
                {
                    _keyHeld = 0f;
                    return;
                }

                Great(player, held, storm);
            }
            catch (System.Exception ex)
            {
                // Errors are logged and swallowed, so the next frame runs again.
                LegendKit.Warn("the Wayfinder lost the way", ex);
            }
        }

        /// <summary>
        /// Bumping _storm makes any running Strikes coroutine quit at its next check.
        /// </summary>
        private static void Stop()
        {
            Bleeding.Clear();
            _keyHeld = 0f;
            _blows = 0;
            _storm++;
            EndAllIn();
        }

        /// <summary>
        /// _allInFrom and _allInReady are kept, so the cooldown still runs after an early end.
        /// </summary>
        private static void EndAllIn()
        {
            _allInUntil = 0f;
            _allInRule = null;
            _allInItem = null;
            _allInLanded = false;
        }

        /// <summary>
        /// Shows the named prefab, or the fallback, scaled between tame and full for life seconds,
        /// then tints it with tone and glow; returns null when nothing was shown.
        /// </summary>
        private static GameObject Red(string look, Vector3 at, float tame, float full, float life, Color tone,
            float glow)
        {
            GameObject look_at = LegendFx.Show(LegendKit.Prefab(look) ?? LegendKit.Prefab(Fallback),
                at, Quaternion.identity, LegendFx.Big(tame, full), life, FxNear.Push);
            if (look_at != null)
            {
                LegendKit.Drench(look_at, tone, glow);
            }
            return look_at;
        }

        /// <summary>Blood where it landed and sprayed away from where the blade came.</summary>
        private static void Spill(string look, Character who, Vector3 from, int drops, float force)
        {
            if (who == null)
            {
                return;
            }

            // The spray points horizontally away from the source and tilts up by 0.6. With away =
            // (3,0,4) the result is (0.6,0,0.8) + (0,0.6,0) = (0.6,0.6,0.8); a source within 0.1 m
            // gives straight up.
            Vector3 centre = who.GetCenterPoint();
            Vector3 away = centre - from;
            away.y = 0f;
            Vector3 up = (away.sqrMagnitude < 0.01f ? Vector3.up : away.normalized) + Vector3.up * 0.6f;

            DainsleifLooks.Spray(centre, up, Blood, drops, force);

            // The extra look is shown only when a name is given and the effect budget allows.
            if (!string.IsNullOrEmpty(look) && LegendFx.Allow())
            {
                LegendFx.Show(look, centre, Quaternion.LookRotation(up), LegendFx.Big(0.7f, 1f), 2f,
                    FxNear.Push);
            }
        }

        /// <summary>A momentary burst of light in the given tone at its own point.</summary>
        private static void Flash(Vector3 at, Color tone, float range, float bright, float life)
        {
            // Builds a temporary point light with no shadows; the WayfinderFlash component gets
            // its life and brightness.
            if (LegendFx.Blind || !LegendFx.Allow())
            {
                return;
            }

            GameObject look = new GameObject("MP_WayfinderFlash") { transform = { position = at } };
            Light light = FxCalm.Calm(look.AddComponent<Light>());
            light.type = LightType.Point;
            light.color = tone;
            light.range = LegendFx.Big(range * 0.7f, range);
            light.intensity = bright;
            light.shadows = LightShadows.None;

            WayfinderFlash fade = look.AddComponent<WayfinderFlash>();
            fade.Life = life;
            fade.Bright = bright;
            LegendFx.Keep(look, life + 0.2f);
        }

        /// <summary>
        /// A plain blow of the given amount: no knockback, no stagger, not blockable or dodgeable.
        /// </summary>
        private static void Hurt(Player player, ItemDrop.ItemData item, Character who, float amount)
        {
            // Does nothing for a missing party, a self-hit, a dead victim or a zero amount.
            if (player == null || item == null || who == null || who == player || who.IsDead() || amount <= 0f)
            {
                return;
            }

            Vector3 onto = who.transform.position - player.transform.position;
            onto.y = 0f;

            HitData hit = new HitData();
            hit.m_damage = JarlPowers.Of(HitData.DamageType.Slash, amount);
            hit.m_pushForce = 0f;
            hit.m_staggerMultiplier = 0f;
            hit.m_blockable = false;
            hit.m_dodgeable = false;
            // Marking the hit ranged makes Weigh ignore it, so a bleed tick never counts as a Life
            // Slash blow or takes the All-in bonus; the skill raise is zeroed as well.
            hit.m_ranged = true;
            hit.m_skill = item.m_shared.m_skillType;
            hit.m_skillRaiseAmount = 0f;
            hit.m_hitType = HitData.HitType.PlayerHit;
            hit.m_point = who.GetCenterPoint();
            hit.m_dir = onto.sqrMagnitude < 0.01f ? player.transform.forward : onto.normalized;
            hit.SetAttacker(player);

            // The old flag is restored rather than set to false, so a nested call keeps the
            // caller's state, and finally restores it even if Damage throws.
            bool was = _quiet;
            _quiet = true;
            try
            {
                who.Damage(hit);
            }
            finally
            {
                _quiet = was;
            }
        }

        /// <summary>
        /// Opens or refreshes a wound; it needs a rule with positive bleed and duration.
        /// </summary>
        private static void Open(Player player, ItemDrop.ItemData item, LifeSlash rule, Character who)
        {
            if (rule == null || item == null || who == null || who.IsDead() || rule.Bleed <= 0f || rule.LastsOf(item) <= 0f)
            {
                return;
            }

            WeltetiaWayfinder.Wound wound;
            // A refreshed wound keeps its tick schedule but takes the new item, damage and end
            // time, so reapplying extends a wound rather than stacking a second one.
            if (!Bleeding.TryGetValue(who, out wound))
            {
                if (Bleeding.Count >= MostWounds)
                {
                    Oldest();
                }

                // A new wound first ticks one BleedEvery after opening.
                wound = new WeltetiaWayfinder.Wound { Next = Time.time + BleedEvery };
                Bleeding[who] = wound;
            }

            wound.Item = item;
            // Damage per tick is rolled from rule.Bleed and scaled by rule.Pvp against players.
            wound.Each = LegendKit.Roll(player, item, rule.Bleed) * (who.IsPlayer() ? rule.Pvp : 1f);
            wound.Until = Time.time + rule.LastsOf(item);
        }

        /// <summary>Make room at the cap by forgetting the wound that ends soonest.</summary>
        private static void Oldest()
        {
            // Finds the smallest Until; the check after the loop skips removal when the dictionary
            // is empty.
            Character oldest = null;
            float soonest = float.MaxValue;
            foreach (KeyValuePair<Character, WeltetiaWayfinder.Wound> w in Bleeding)
            {
                if (w.Value.Until < soonest)
                {
                    soonest = w.Value.Until;
                    oldest = w.Key;
                }
            }

            if (soonest < float.MaxValue)
            {
                Bleeding.Remove(oldest);
            }
        }

        private static void Bleed(Player player)
        {
            float now = Time.time;
            if (now < _bleedAt)
            {
                return;
            }

            _bleedAt = now + BleedStep;

            // This tick removes as it goes, so the keys are read out first.
            Order.Clear();
            Order.AddRange(Bleeding.Keys);

            Gone.Clear();
            foreach (Character who in Order)
            {
                WeltetiaWayfinder.Wound wound;
                // A key from the snapshot may be gone by the time it is reached, so it is looked
                // up again.
                if (!Bleeding.TryGetValue(who, out wound))
                {
                    continue;
                }

                // Dead, destroyed or expired victims are collected and removed after the loop.
                if (who == null || who.IsDead() || who.GetHealth() <= 0f || now >= wound.Until)
                {
                    Gone.Add(who);
                    continue;
                }

                if (now < wound.Next)
                {
                    continue;
                }

                // Next moves one period ahead of its schedule but lands no sooner than half a
                // period from now. With Next 10 and now 12.3 after a stall, it becomes max(11,
                // 12.8) = 12.8, so a stall gives one tick and no burst of catch-up ticks.
                wound.Next = Mathf.Max(wound.Next + BleedEvery, now + BleedEvery * 0.5f);
                Hurt(player, wound.Item, who, wound.Each);

                if (LegendFx.Allow())
                {
                    GameObject look = LegendFx.Show("fx_TickBloodHit", who.GetCenterPoint(), Quaternion.identity,
                        LegendFx.Big(0.5f, 0.8f), 1.5f, FxNear.Push);
                    if (look != null)
                    {
                        LegendKit.Repaint(look, Blood, 1.3f);
                    }
                    DainsleifLooks.Spray(who.GetCenterPoint(), Vector3.down + UnityEngine.Random.insideUnitSphere * 0.5f, Blood, 6, 0.5f);
                }
            }

            foreach (Character who in Gone)
            {
                Bleeding.Remove(who);
            }
            Gone.Clear();
            Order.Clear();
        }

        private static void Great(Player player, ItemDrop.ItemData held, Bloodstorm rule)
        {
            // The hold counts only while the wielder is free to act.
            bool idle = !player.InAttack() && !player.IsDead()
                && !player.IsSwimming() && !player.IsTeleporting() && !player.IsStaggering()
                && !LegendKit.Busy(player);
            // When the gate refuses, hold progress is lost.
            if (!LegendHold.Gate(player, "WeltetiaWayfinder", idle, true, null))
            {
                _keyHeld = 0f;
                return;
            }
            // Adds frame time until rule.Hold seconds are reached; with Hold 1.2 at 60 fps that is
            // about 72 frames.
            _keyHeld += Time.deltaTime;
            if (_keyHeld < rule.Hold)
            {
                return;
            }

            _keyHeld = 0f;
            bool loosed = Storm(player, held, rule);
            LegendHold.Loosed("WeltetiaWayfinder", loosed);
            // A release that found no foe within reach spends nothing.
            if (loosed)
            {
                LegendCharge.Spend();
            }
        }

        /// <summary>
        /// Gathers characters within the weapon's radius and keeps only fair targets.
        /// </summary>
        private static bool Storm(Player player, ItemDrop.ItemData held, Bloodstorm rule)
        {
            Vector3 at = player.GetCenterPoint();
            float reach = rule.RadiusOf(held);
            OdinsTwinBlades.Around(player, at, reach, Near);

            List<Character> prey = new List<Character>(Near.Count);
            foreach (Character who in Near)
            {
                if (Fair(player, who))
                {
                    prey.Add(who);
                }
            }
            Near.Clear();

            // With no target, the storm reports that and returns false, so nothing is spent.
            if (prey.Count == 0)
            {
                LegendKit.Say(player, "legend_weltetia_wayfinder_storm_none");
                return false;
            }

            // Nearest first.
            prey.Sort(delegate (Character a, Character b)
            {
                Vector3 da = a.transform.position - at;
                Vector3 db = b.transform.position - at;
                float toA = da.sqrMagnitude, toB = db.sqrMagnitude;
                return toA.CompareTo(toB);
            });

            // With 7 foes and StrikesOf 4, only the nearest 4 are kept.
            int strikes = Mathf.Min(prey.Count, rule.StrikesOf(held));
            if (prey.Count > strikes)
            {
                // One removal, not one per extra foe.
                prey.RemoveRange(strikes, prey.Count - strikes);
            }

            // The burst where the wielder stood.
            GameObject look_at = LegendFx.Show(rule.Burst, player.transform.position + Vector3.up * 0.5f,
                Quaternion.identity, LegendFx.Big(0.9f, 1.3f), 3f, FxNear.Push);
            if (look_at != null)
            {
                LegendKit.Repaint(look_at, Blood, 1.4f);
            }

            Flash(at + Vector3.up * 1.5f, rule.Tone, 14f, 5f, 0.9f);
            LegendFlourish.Boom(player.transform.position, reach, rule.Tone);

            OdinsTwinBlades.Show(rule.Sound, at);

            LegendKit.Shout(player, "legend_weltetia_wayfinder_storm_begun", strikes);

            // A new generation for this storm; the prey list is built fresh here and belongs to
            // the coroutine from now on.
            _storm++;
            Supporters.Run(Strikes(player, held, rule, prey, _storm));
            Plugin.Detail(string.Concat("Supporter legendaries: the Wayfinder's Bloodstorm breaks over ",
                strikes.ToString(), " foe(s) within ", reach.ToString("0.0", CultureInfo.InvariantCulture),
                " m, grown ", Mathf.RoundToInt(Growth(held) * 100f).ToString(), "%."));
            return true;
        }

        /// <summary>
        /// Over wall seconds rather than frames.
        /// </summary>
        private static IEnumerator Strikes(Player player, ItemDrop.ItemData held, Bloodstorm rule,
            List<Character> prey, int storm)
        {
            // One lookup before the sweep rather than one per blow.
            LifeSlash slash = Power<LifeSlash>(SupporterLegendaries.Of(held), "life_slash");
            // drunk adds up Bolt's returns and is turned into one heal after the sweep.
            float drunk = 0f;
            int struck = 0;
            // One wait object, at least 0.02 s, is reused between blows.
            WaitForSeconds gap = new WaitForSeconds(Mathf.Max(0.02f, rule.Gap));

            foreach (Character who in prey)
            {
                // Stops if a newer storm started, Stop ran, or the wielder died or is no longer
                // the local player.
                if (storm != _storm || player == null || player.IsDead() || player != Player.m_localPlayer)
                {
                    yield break;
                }

                // Each victim is re-read: the pack may have scattered between strikes.
                if (Fair(player, who))
                {
                    drunk += Bolt(player, held, rule, slash, who);
                    struck++;
                    yield return gap;
                }
            }

            // Checked again after the last wait, since the wielder may have changed meanwhile.
            if (storm != _storm || player == null)
            {
                yield break;
            }

            if (player.IsDead())
            {
                yield break;
            }

            // The heal is capped by rule.Cap: drinking 80 with Cap 50 heals 50, and amounts of
            // 0.01 or less are skipped.
            float mend = Mathf.Min(drunk, rule.Cap);
            if (mend > 0.01f)
            {
                player.Heal(mend, true);
            }
            Plugin.Detail(string.Concat("Supporter legendaries: the Wayfinder's Bloodstorm struck ",
                struck.ToString(), " foe(s) and drank ", Mathf.RoundToInt(mend).ToString(), " health."));
        }

        private static float Bolt(Player player, ItemDrop.ItemData held, Bloodstorm rule, LifeSlash slash,
            Character who)
        {
            Vector3 from = player.GetCenterPoint();
            Vector3 waist = from + Vector3.up * 0.9f;
            // Damage is rolled from rule.Share and halved against players.
            float amount = LegendKit.Roll(player, held, rule.Share) * (who.IsPlayer() ? 0.5f : 1f);
            Vector3 centre = who.GetCenterPoint();

            // The quiet flag keeps the Damage prefix from treating this lightning as a melee blow.
            bool was = _quiet;
            _quiet = true;
            try
            {
                JarlPowers.Strike(player, held, who, JarlPowers.Of(HitData.DamageType.Lightning, amount), rule.Push, 1.5f,
                    centre - from);
            }
            finally
            {
                _quiet = was;
            }

            // Opens a bleed with the weapon's Life Slash rule; Open returns at once when that rule
            // is null.
            Open(player, held, slash, who);

            LegendChain.Link(player, waist, who, centre, 0.55f, rule.Tone, 0.07f);
            LegendChain.Link(who, centre, player, from, 0.45f, Blood, 0.04f);

            Red(rule.Strike, who.transform.position, 0.8f, 1.1f, 2f, rule.Tone, 2f);
            Red(rule.Look, centre, 1f, 1.4f, 2.5f, rule.Tone, 1.8f);
            Spill(rule.Spill, who, from, 24, 1.3f);
            Flash(centre + Vector3.up * 0.5f, rule.Tone, 6f, 3f, 0.35f);
            // The drink comes from the rolled amount times rule.Drink, not from the damage the
            // target actually took.
            return amount * rule.Drink;
        }

        private static void Slash(Player player, ItemDrop.ItemData held, LifeSlash rule, Character who, float dealt)
        {
            if (rule == null || dealt <= 0f)
            {
                return;
            }

            // A gap longer than rule.Window since the last blow starts the count over.
            if (Time.time > _blowsUntil)
            {
                _blows = 0;
            }
            _blows++;
            _blowsUntil = Time.time + rule.Window;

            // With Every 3, the first two blows only spill blood and the third drinks and resets
            // the count.
            if (_blows < rule.Every)
            {
                Spill(null, who, player.GetCenterPoint(), 10, 0.9f);
                return;
            }

            _blows = 0;
            bool pvp = who.IsPlayer();
            // The drink is dealt times ShareOf, capped, then scaled for players: 120 dealt at 0.1
            // with cap 10 gives min(12, 10) = 10.
            float drunk = Mathf.Min(dealt * rule.ShareOf(held), rule.CapOf(held)) * (pvp ? rule.Pvp : 1f);
            if (drunk > 0.01f && player.GetHealth() < player.GetMaxHealth())
            {
                player.Heal(drunk, true);
            }

            // Only a target still alive gets a wound.
            if (who.GetHealth() > 0f)
            {
                Open(player, held, rule, who);
            }

            Vector3 centre = who.GetCenterPoint();
            LegendChain.Link(who, centre, player, player.GetCenterPoint(), 0.4f, Blood, 0.045f);

            GameObject look = LegendFx.Show(rule.Look, centre, Quaternion.identity,
                LegendFx.Big(0.8f, 1.1f), 2f, FxNear.Push);
            if (look != null)
            {
                LegendKit.Repaint(look, Blood, 1.4f);
            }

            Spill(rule.Spill, who, player.GetCenterPoint(), 26, 1.2f);
            OdinsTwinBlades.Show(rule.Sound, centre);

            Plugin.Detail(string.Concat("Supporter legendaries: the Wayfinder's Life Slash drank ",
                drunk.ToString("0.0", CultureInfo.InvariantCulture), " health from a blow of ",
                Mathf.RoundToInt(dealt).ToString(), "."));
        }

        // ---- the All-in ---------------------------------------------------------------------

        private static void Thunder(Player player, ItemDrop.ItemData held, AllIn rule, Character target)
        {
            Vector3 at = target.GetCenterPoint();
            float radius = rule.BurstRadiusOf(held);
            float share = rule.BurstShareOf(held);
            LifeSlash slash = Power<LifeSlash>(SupporterLegendaries.Of(held), "life_slash");

            // Sizes scale with radius over 3, so a 3 m burst uses the base 0.8 to 1.1.
            Red(rule.Burst, at, 0.8f * radius / 3f, 1.1f * radius / 3f, 2.5f,
                rule.Tone, 2f);
            Flash(at + Vector3.up * 0.5f, rule.Tone, radius * 2f, 4f, 0.5f);

            // The burst visuals still show even when no damage is dealt.
            if (share <= 0f || radius <= 0f)
            {
                return;
            }

            OdinsTwinBlades.Around(player, at, radius, Near);
            int took = 0;
            foreach (Character who in Near)
            {
                // At most rule.BurstMost other foes are struck, and the marked target is left out.
                if (took >= rule.BurstMost)
                {
                    break;
                }

                if (who == target || !Fair(player, who))
                {
                    continue;
                }

                float amount = LegendKit.Roll(player, held, share) * (who.IsPlayer() ? rule.Pvp : 1f);
                Vector3 centre = who.GetCenterPoint();
                bool was = _quiet;
                _quiet = true;
                try
                {
                    // Quiet so the Damage prefix skips this blow; push 20 away from the mark.
                    JarlPowers.Strike(player, held, who, JarlPowers.Of(HitData.DamageType.Lightning, amount), 20f, 1f, centre - at);
                }
                finally
                {
                    _quiet = was;
                }

                Open(player, held, slash, who);
                LegendChain.Link(target, at, who, centre, 0.35f, rule.Tone, 0.05f);
                Spill(null, who, at, 12, 1f);
                took++;
            }
            // Also reached after the break, so Near is always empty when this returns.
            Near.Clear();

            Plugin.Detail(string.Concat("Supporter legendaries: the Wayfinder's Blood Thunder broke over ",
                took.ToString(), " foe(s) around its mark within ",
                radius.ToString("0.0", CultureInfo.InvariantCulture), " m."));
        }

        private static IEnumerator Crackle(Player player, ItemDrop.ItemData held, Color tone, string look)
        {
            // Waits ThrustAt seconds, then gives up if the wielder changed, swapped weapons or
            // effects are blind.
            yield return new WaitForSeconds(ThrustAt);

            if (player == null || player.IsDead() || player != Player.m_localPlayer
                || ((Humanoid)player).GetCurrentWeapon() != held || LegendFx.Blind)
            {
                yield break;
            }

            Vector3 hand = OdinsTwinBlades.HandOf(player, false);

            // The wielder's own eye direction, clamped shallow.
            Vector3 look_at = (player.m_eye != null ? player.m_eye : player.transform).forward;
            // Pitch is clamped to 0.4 up or down before renormalising, so the thrust stays near
            // level.
            look_at.y = Mathf.Clamp(look_at.y, -0.4f, 0.4f);
            look_at.Normalize();

            float reach = ThrustReach * (LegendForms.GreaterOf(SupporterLegendaries.Of(held)) ? 1.5f : 1f);
            Vector3 tip = player.GetCenterPoint() + Vector3.up * 0.25f + look_at * reach;

            // In soft mode only the tip effect shows, with no chain line.
            if (!LegendFx.Soft)
            {
                LegendChain.Link(null, hand, null, tip, 0.22f, tone, 0.035f);
            }

            Red(look, tip, 0.35f, 0.5f, 1f, tone, 2f);
        }

        // ---- hooks ----------------------------------------------------------

        /// <summary>Notes whether the local player starts a primary attack while crouching.</summary>
        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        [HarmonyPrefix]
        private static void Crouched(Humanoid __instance, bool secondaryAttack, out bool __state)
        {
            // Captured before the original runs and handed to the postfix as __state; it is true
            // only for a crouched primary attack by the local player.
            __state = !secondaryAttack && __instance != null
                && __instance == Player.m_localPlayer && ((Player)__instance).IsCrouching();
        }

        /// <summary>
        /// The All-in commit, once the attack has actually begun.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        [HarmonyPostfix]
        private static void Committed(Humanoid __instance, bool __result, bool secondaryAttack, bool __state)
        {
            // Only a primary attack that actually started goes on.
            if (!__result || secondaryAttack)
            {
                return;
            }

            Player player = __instance as Player;
            if (player == null || player != Player.m_localPlayer)
            {
                return;
            }

            ItemDrop.ItemData held;
            AllIn rule = Power<AllIn>(Held(player, out held), "all_in");
            if (rule == null)
            {
                return;
            }

            // The Crackle plays on every such attack with the Wayfinder itself, whether crouched
            // or on cooldown.
            if (!string.IsNullOrEmpty(rule.Crackle) && Wayfinder(held))
            {
                Supporters.Run(Crackle(player, held, rule.Tone, rule.Crackle));
            }

            // The All-in needs the crouch and a finished cooldown.
            if (!__state || Time.time < _allInReady)
            {
                return;
            }

            try
            {
                // Lacking stamina only flashes the bar: no state is set and the cooldown does not
                // start.
                if (!player.HaveStamina(rule.Stamina))
                {
                    Hud.instance?.StaminaBarEmptyFlash();
                    return;
                }

                player.UseStamina(rule.Stamina);

                // Commit: the All-in runs for rule.Lasts and can start again after rule.Cooldown,
                // both counted from now.
                _allInFrom = Time.time;
                _allInUntil = Time.time + rule.Lasts;
                _allInReady = Time.time + rule.Cooldown;
                _allInRule = rule;
                _allInItem = held;
                _allInLanded = false;

                Vector3 at = player.GetCenterPoint() + player.transform.forward * 0.5f;
                GameObject look = LegendFx.Show(rule.Look, at, Quaternion.identity,
                    LegendFx.Big(0.6f, 0.9f), 1.5f, FxNear.Hand);
                if (look != null)
                {
                    LegendKit.Drench(look, rule.Tone, 1.6f);
                }

                OdinsTwinBlades.Show(rule.Sound, at);

                LegendKit.Say(player, "legend_weltetia_wayfinder_all_in");
            }
            catch (System.Exception ex)
            {
                LegendKit.Warn("the Wayfinder would not go all in", ex);
            }
        }

        /// <summary>
        /// Marks the local player's melee blows with a Wayfinder power and adds the All-in's bonus.
        /// </summary>
        [HarmonyPatch(typeof(Character), "Damage")]
        [HarmonyPrefix]
        private static void Weigh(Character __instance, HitData hit, out bool __state)
        {
            // __state marks the blow for Drank; it stays false unless every check passes.
            __state = false;
            if (__instance == null || hit == null)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            // Skips hits on the wielder, hits not from the local player, this code's own quiet or
            // ranged strikes, and targets already at zero health.
            if (__instance == player || !GameAccess.ByLocal(hit, player) || _quiet || hit.m_ranged || __instance.GetHealth() <= 0f)
            {
                return;
            }

            ItemDrop.ItemData held = ((Humanoid)player).GetCurrentWeapon();
            if (!Ours(held))
            {
                return;
            }

            // Set before the All-in checks, so the Life Slash works without an All-in.
            __state = true;

            if (!AllInActive || _allInRule == null || held != _allInItem || !Fair(player, __instance))
            {
                return;
            }

            // The total is read before the bonus is added, so the bonus does not compound: 100
            // total with BonusOf 0.5 adds 50 lightning.
            float damage = hit.GetTotalDamage() * _allInRule.BonusOf(held) * (__instance.IsPlayer() ? _allInRule.Pvp : 1f);
            if (damage <= 0f)
            {
                return;
            }

            hit.m_damage.m_lightning += damage;
            // The first boosted hit of each All-in also shows the hit effect and sets off Blood
            // Thunder around the target.
            if (!_allInLanded)
            {
                _allInLanded = true;
                Red(_allInRule.Hit, __instance.GetCenterPoint(), 0.9f, 1.3f, 2f, _allInRule.Tone, 1.8f);
                OdinsTwinBlades.Show(_allInRule.HitSound, __instance.GetCenterPoint());
                try
                {
                    Thunder(player, held, _allInRule, __instance);
                }
                catch (System.Exception ex)
                {
                    LegendKit.Warn("the Blood Thunder would not break", ex);
                }
            }
        }

        /// <summary>
        /// While the All-in lasts, the wielder takes more damage from others.
        /// </summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        [HarmonyPrefix]
        private static void Exposed(Character __instance, HitData hit)
        {
            // Applies only to the local player while an All-in runs.
            if (__instance == null || hit == null || __instance != Player.m_localPlayer
                || !AllInActive || _allInRule == null)
            {
                return;
            }

            Character who = hit.GetAttacker();
            // Hits with no attacker, or self-inflicted ones, are unchanged.
            if (who == null || who == __instance)
            {
                return;
            }

            // A Risk of 0.25 scales the incoming hit by 1.25.
            hit.ApplyModifier(1f + _allInRule.Risk);
        }

        /// <summary>
        /// The Life Slash's drink after a marked blow has landed.
        /// </summary>
        [HarmonyPatch(typeof(Character), "Damage")]
        [HarmonyPostfix]
        private static void Drank(Character __instance, HitData hit, bool __state)
        {
            // Only blows that Weigh marked go on.
            if (!__state || __instance == null || hit == null)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            ItemDrop.ItemData held;
            LifeSlash rule = Power<LifeSlash>(Held(player, out held), "life_slash");
            if (rule == null)
            {
                return;
            }

            // A target that is no longer fair is still drunk from if it is a non-player at zero
            // health, so a killing blow on a creature counts; other unfair targets are skipped.
            if (!Fair(player, __instance)
                && (__instance.GetHealth() > 0f || __instance.IsPlayer()))
            {
                return;
            }

            try
            {
                // The total is read from the same hit object after the original ran, so it
                // includes any All-in lightning added in Weigh.
                Slash(player, held, rule, __instance, hit.GetTotalDamage());
            }
            catch (System.Exception ex)
            {
                LegendKit.Warn("the Life Slash spilled its blood", ex);
            }
        }

        /// <summary>
        /// A death ends the wounds, the storm and the All-in.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnDeath", new System.Type[] { })]
        [HarmonyPostfix]
        private static void Fallen(Player __instance)
        {
            // Only the local player's death clears this shared state.
            if (__instance != null && __instance == Player.m_localPlayer)
            {
                Stop();
            }
        }

        /// <summary>
        /// Leaving ends the wounds, the storm and the All-in.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnDestroy")]
        [HarmonyPrefix]
        private static void Leaving(Player __instance)
        {
            // Runs before the player object goes away, so no wound, storm or All-in outlives it.
            if (__instance != null && __instance == Player.m_localPlayer)
            {
                Stop();
            }
        }
    }
}
