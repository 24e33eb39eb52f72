/*
 * Runs a weapon's powers for the local player: a held-key blood ritual that costs health, strikes
 * a spirit nova and keeps a red aura; a crouch-held summon of a recoloured creature clone as a
 * temporary ally; a soul tap that drains chained or bleeding foes to heal; soul chains bound on
 * secondary attack that echo damage across one cast's group; and extra homing soul projectiles on
 * a primary attack. Tick re-reads the held weapon's legend on every call, while Harmony patches
 * hook controls, attacks, projectile setup, damage and death. All state lives in static fields
 * shared by these paths: the Chained map, the demon and its timers, the aura, and the press
 * timers. The _echoing flag keeps the damage patch from reacting to strikes this class deals
 * itself, and the local player's death or destruction resets the shared state.
 */
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    [HarmonyLib.HarmonyPatch]
    internal static class DraririoValgaldr
    {
        /// <summary>
        /// Woken only gives homing to projectiles whose object name contains this text.
        /// </summary>
        internal const string SoulTail = "_Soul";

        /// <summary>
        /// True while this class deals its own tap or echo strikes, so Echoed ignores that damage
        /// and a chain hit cannot bounce back and forth through the group.
        /// </summary>
        private static bool _echoing;
        /// <summary>
        /// Keeps the missing-source warning in BuildDemon to one log line per run.
        /// </summary>
        private static bool _warned;

        /// <summary>
        /// Foes bound by soul chains, each with an expiry and a cast group. Prune drops dead or
        /// expired entries, and Echoed spreads damage only within one group.
        /// </summary>
        private static readonly Dictionary<Character, Bound> Chained = new Dictionary<Character, Bound>();
        /// <summary>
        /// Holds the keys to remove so Prune edits Chained after enumerating it, since changing a
        /// Dictionary during a foreach throws.
        /// </summary>
        private static readonly List<Character> Gone = new List<Character>(8);
        /// <summary>
        /// Scratch list shared by Nova, Tap and Echoed. Each fills it, uses it and clears it, so no
        /// caller may rely on its contents afterwards.
        /// </summary>
        private static readonly List<Character> Near = new List<Character>(32);

        private sealed class Bound
        {
            /// <summary>
            /// Time.time after which the binding no longer echoes or taps.
            /// </summary>
            internal float Until;
            /// <summary>
            /// The _group value of the Bind call that chained this foe.
            /// </summary>
            internal int Group;
        }

        /// <summary>
        /// Raised once per successful Bind, so every cast starts a fresh echo group.
        /// </summary>
        private static int _group;

        /// <summary>
        /// Earliest Time.time at which Tap runs again.
        /// </summary>
        private static float _tapAt;
        private static float _chainReady;
        /// <summary>
        /// End of the blood ritual. Zero marks that no ritual is running, and KeepAura uses it to
        /// decide whether to announce the end.
        /// </summary>
        private static float _ritualUntil;

        /// <summary>
        /// Time.time before which a new demon cannot be summoned. It is counted from the summon,
        /// not from when the demon leaves.
        /// </summary>
        private static float _demonReady;
        private static Character _demon;
        private static float _demonUntil;

        /// <summary>
        /// Seconds the form key has been held while standing. _tried latches once the hold
        /// completes, so one press fires at most once until the key is released.
        /// </summary>
        private static float _pressed;
        private static bool _tried;

        /// <summary>
        /// Same press timer and latch for the crouching hold that summons the demon.
        /// </summary>
        private static float _crouchPressed;
        private static bool _crouchTried;

        private static GameObject _aura;
        /// <summary>
        /// Next time KeepAura spawns a ground puff, one every 1.5 s.
        /// </summary>
        private static float _puffAt;

        /// <summary>
        /// Zeroing _ritualUntil ends the ritual at once, which the death and reset paths rely on.
        /// </summary>
        internal static bool InRitual { get { return Time.time < _ritualUntil; } }

        internal static float Growth(ItemDrop.ItemData item)
        {
            // Clamped to 0..1. A null item counts as no growth.
            return item != null ? Mathf.Clamp01(LegendGrowth.Grown(item)) : 0f;
        }

        internal static void Forget()
        {
            Chained.Clear();
        }

        /// <summary>
        /// True when the legend has a soul tap but no soul chain. Tap then drains every bleeding
        /// foe instead of the chained ones.
        /// </summary>
        internal static bool Unchained(Legend legend)
        {
            return legend != null && legend.Classes.ContainsKey("soul_tap") && !legend.Classes.ContainsKey("soul_chain");
        }

        /// <summary>
        /// Callers treat a null result as the weapon lacking that power.
        /// </summary>
        private static T Power<T>(Legend legend, string name) where T : class
        {
            return LegendLibrary.StateOf<T>(legend, name);
        }

        private static Legend Held(Player player, out ItemDrop.ItemData held)
        {
            // Gives a null held item when there is no player or no weapon, and a null legend in
            // either case.
            held = player != null ? player.GetCurrentWeapon() : null;
            return held != null ? SupporterLegendaries.Of(held) : null;
        }

        /// <summary>
        /// Builds the summonable clone once per legend, named after its prefab with a "_Morgen"
        /// suffix. It returns null when the source creature is missing or has no Character, and
        /// callers keep that null in rule.Made.
        /// </summary>
        internal static GameObject BuildDemon(Legend legend, RaiseMorgen rule)
        {
            var name = legend.Prefab + "_Morgen";

            var existing = PrefabManager.Instance.GetPrefab(name);
            // A clone built earlier is reused, so repeated calls register nothing new.
            if (existing != null) return existing;

            var source = LegendKit.Prefab(rule.Demon);
            if (source == null || source.GetComponent<Character>() == null)
            {
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Log.LogWarning("Supporter legendaries: the game has no " + rule.Demon
                        + " to raise for " + legend.Prefab + ", so that power stays quiet. Everything else is unaffected.");
                }
                return null;
            }

            var made = PrefabManager.Instance.CreateClonedPrefab(name, source);
            if (made == null) return null;

            // Strips loot drops and breeding from the clone so a summoned demon leaves nothing
            // behind when it dies and does not multiply.
            foreach (var death in made.GetComponentsInChildren<CharacterDrop>(true)) UnityEngine.Object.DestroyImmediate(death);
            foreach (var birth in made.GetComponentsInChildren<Procreation>(true)) UnityEngine.Object.DestroyImmediate(birth);

            var character = made.GetComponent<Character>();
            if (character != null)
            {
                character.m_name = Loc.Token("legend_draririo_valgaldr_morgen_name");
                // The Players faction makes the clone treat the player's enemies as its own.
                character.m_faction = Character.Faction.Players;
                character.m_boss = false;
            }

            var ai = made.GetComponent<MonsterAI>();
            if (ai != null)
            {
                // Detection ranges are raised to at least 30 but never lowered. The clone then
                // never flees, ignores player buildings, eats nothing and starts awake.
                ai.m_alertRange = Mathf.Max(ai.m_alertRange, 30f);
                ai.m_viewRange = Mathf.Max(ai.m_viewRange, 30f);
                ai.m_fleeIfLowHealth = 0f;
                ai.m_fleeIfHurtWhenTargetCantBeReached = false;
                ai.m_attackPlayerObjects = false;
                ai.m_consumeItems = new List<ItemDrop>();
                ai.m_sleeping = false;
            }

            LegendKit.Paint(made, rule.Eyes, 0f, 3f);

            // Only mesh and skinned mesh renderers are tinted. Emission is turned off so the dark
            // tint is not lit from within, while the eyes painted just above keep their own
            // colour.
            foreach (var painted in made.GetComponentsInChildren<Renderer>(true))
            {
                if (!(painted is SkinnedMeshRenderer) && !(painted is MeshRenderer)) continue;
                foreach (var material in painted.sharedMaterials)
                {
                    if (material == null) continue;
                    LegendKit.Tint(material, rule.Skin, 1f);
                    if (material.HasProperty("_EmissionColor"))
                    {
                        material.SetColor("_EmissionColor", Color.black);
                        material.DisableKeyword("_EMISSION");
                    }
                }
            }

            // Registering with Jotunn's PrefabManager is what lets the next GetPrefab call find
            // the clone.
            PrefabManager.Instance.AddPrefab(new CustomPrefab(made, false));
            Plugin.Log.LogInfo("Supporter legendaries: " + name + " is raised from "
                + rule.Demon + ", dyed black with red eyes and sworn to its summoner.");
            return made;
        }

        /// <summary>
        /// Per-update driver. It keeps the demon and aura up to date before reading input, runs the
        /// tap, and then turns a held form key into either the ritual when standing or the summon
        /// when crouching. Any exception is logged rather than thrown.
        /// </summary>
        internal static void Tick()
        {
            var player = Player.m_localPlayer;
            if (player == null) return;

            try
            {
                // On death, chains, ritual and demon are cleared and nothing else runs this
                // update.
                if (player.IsDead())
                {
                    Chained.Clear();
                    _ritualUntil = 0f;
                    Dismiss(false);
                    return;
                }

                Legend legend;
                ItemDrop.ItemData held;
                legend = Held(player, out held);

                KeepDemon(player);
                KeepAura(player, Power<BloodRitual>(legend, "blood_ritual"));

                // Tap runs while any chain exists even if the new weapon lacks the tap power. Tap
                // then just backs off for 1 s.
                if (Chained.Count > 0 || (WeltetiaWayfinder.AnyBleeding && Unchained(legend)))
                    Tap(player, held, legend);

                var ritual = Power<BloodRitual>(legend, "blood_ritual");
                var morgen = Power<RaiseMorgen>(legend, "raise_the_morgen");

                // Without either form power, the press timers reset. The _tried latches stay set
                // until the key is released, and the next branch clears them.
                if (ritual == null && morgen == null)
                {
                    _pressed = 0f;
                    _crouchPressed = 0f;
                    return;
                }

                // Releasing the key or being busy clears both timers and latches, so every new
                // hold starts from zero.
                if (!LegendHold.Key() || LegendKit.Busy(player))
                {
                    _pressed = 0f;
                    _tried = false;
                    _crouchPressed = 0f;
                    _crouchTried = false;
                    return;
                }

                // Each stance zeroes the other stance's timer, so changing stance mid-hold
                // restarts the count.
                if (player.IsCrouching())
                {
                    _pressed = 0f;
                    if (morgen != null) Summon(player, held, morgen);
                }
                else
                {
                    _crouchPressed = 0f;
                    if (ritual != null) Begin(player, ritual);
                }
            }
            catch (Exception exception)
            {
                LegendKit.Warn("Valgaldr could not keep up", exception);
            }
        }

        /// <summary>
        /// Counts held time until rule.Hold. The attempt is then latched whether or not it
        /// succeeds, so an empty charge costs the press and the key must be released to retry.
        /// </summary>
        private static void Begin(Player player, BloodRitual rule)
        {
            if (_tried) return;

            _pressed += Time.deltaTime;
            if (_pressed < rule.Hold) return;
            _tried = true;
            if (!LegendCharge.Ready)
            {
                Plugin.Detail("Supporter legendaries: Valgaldr felt the form key held to the end, but " + LegendHold.Bar() + ", so no ritual.");
                return;
            }

            // The price is a fraction of max health, capped so at least 1 health remains. For
            // example, with max 200, Price 0.25 and health 30, min(50, 29) takes 29 and leaves 1.
            // At 1 health or less the price is not positive, so nothing is taken.
            var price = Mathf.Min(player.GetMaxHealth() * rule.Price, player.GetHealth() - 1f);
            if (price > 0f) player.SetHealth(player.GetHealth() - price);

            // The ritual timer is set before the nova and aura start, so InRitual is already true
            // on this update.
            _ritualUntil = Time.time + rule.Lasts;

            var at = player.transform.position;

            Nova(player, rule);

            var flash = LegendFx.Show(rule.Look, at, Quaternion.identity, LegendFx.Big(1.1f, 1.6f), 4f, FxNear.Ground);
            if (flash != null) LegendKit.Repaint(flash, new Color(0.80f, 0.02f, 0.03f, 1f), 1.6f);
            OdinsTwinBlades.Show(rule.Sound, at);

            // The charge is spent only after the ritual has actually begun.
            LegendHold.Loosed("DraririoValgaldr", true);
            LegendCharge.Spend();
            LegendKit.Shout(player, "legend_draririo_valgaldr_ritual_begun", Mathf.RoundToInt(rule.Lasts));
            Plugin.Detail("Supporter legendaries: Valgaldr began a blood ritual for "
                + rule.Lasts.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " s at a price of "
                + Mathf.RoundToInt(Mathf.Max(0f, price)) + " health.");
        }

        /// <summary>
        /// Deals spirit damage rolled from NovaShare to every living foe within NovaRadius, except
        /// the player, and draws a red link to each. Nothing happens without a weapon or with a
        /// radius of zero or less.
        /// </summary>
        private static void Nova(Player player, BloodRitual rule)
        {
            var held = player.GetCurrentWeapon();
            if (held == null || rule.NovaRadius <= 0f) return;

            var center = player.GetCenterPoint();
            OdinsTwinBlades.Around(player, center, rule.NovaRadius, Near);
            var struck = 0;
            // The loop runs over a copy because Strike can run Echoed, which clears Near while
            // this loop is still going.
            foreach (var foe in Near.ToArray())
            {
                if (foe == null || foe == player || foe.IsDead()) continue;
                var away = foe.GetCenterPoint() - center;
                JarlPowers.Strike(player, held, foe, JarlPowers.Of(HitData.DamageType.Spirit, LegendKit.Roll(player, held, rule.NovaShare)), 30f, 0.6f, away);
                LegendChain.Link(player, center, foe, foe.GetCenterPoint(), 0.5f, new Color(0.9f, 0.04f, 0.03f, 1f), 0.08f);
                OdinsTwinBlades.Show(rule.Look, foe.GetCenterPoint());
                struck++;
            }
            Near.Clear();

            Plugin.Detail("Supporter legendaries: Valgaldr's blood nova struck " + struck + " foe(s).");
        }

        /// <summary>
        /// Ends the aura when the ritual runs out or the weapon no longer has the ritual. The end
        /// is announced only if the ritual power is still held and a ritual was running. Otherwise
        /// the aura is created on first need, puffs every 1.5 s, dims over the ritual and spins.
        /// </summary>
        private static void KeepAura(Player player, BloodRitual rule)
        {
            if (!InRitual || rule == null)
            {
                if (_aura != null)
                {
                    UnityEngine.Object.Destroy(_aura);
                    _aura = null;
                    if (rule != null && _ritualUntil > 0f) LegendKit.Say(player, "legend_draririo_valgaldr_ritual_ended");
                    _ritualUntil = 0f;
                }
                return;
            }

            if (_aura == null) _aura = MakeAura(player, rule);

            if (Time.time >= _puffAt)
            {
                _puffAt = Time.time + 1.5f;
                var puff = LegendFx.Show(rule.Look, player.transform.position, Quaternion.identity, LegendFx.Big(0.6f, 0.9f), 2.5f, FxNear.Ground);
                if (puff != null) LegendKit.Repaint(puff, new Color(0.7f, 0.02f, 0.03f, 1f), 1.4f);
            }

            if (_aura != null)
            {
                // Fraction of the ritual left. With Lasts 20 and 5 s left it is 0.25, so intensity
                // is 1.2 + 0.45 = 1.65, swinging by ±0.4. The floor of 0.1 avoids dividing by
                // zero.
                var left = Mathf.Clamp01((_ritualUntil - Time.time) / Mathf.Max(0.1f, rule.Lasts));
                var light = _aura.GetComponent<Light>();
                if (light != null) light.intensity = 1.2f + 1.8f * left + 0.4f * Mathf.Sin(Time.time * 6f);
                // Turns the ring around the world up axis at 40 degrees per second.
                _aura.transform.Rotate(Vector3.up, 40f * Time.deltaTime, Space.World);
            }
        }

        /// <summary>
        /// Parents a red point light and two looped line drawings to the player so they follow
        /// them. The first pass is a 48-point circle of radius rule.Circle, and the second is a
        /// five-point star at 92% of that radius.
        /// </summary>
        private static GameObject MakeAura(Player player, BloodRitual rule)
        {
            var made = new GameObject("MP_Valgaldr_Ritual");
            made.transform.SetParent(player.transform, false);
            made.transform.localPosition = new Vector3(0f, 0.08f, 0f);

            var light = FxCalm.Calm(made.AddComponent<Light>());
            light.type = LightType.Point;
            light.color = new Color(1f, 0.08f, 0.05f, 1f);
            light.range = 7f;
            light.intensity = 3f;
            light.shadows = LightShadows.None;

            var red = LegendKit.Energy(new Color(1f, 0.06f, 0.04f, 1f));

            for (var pass = 0; pass < 2; pass++)
            {
                var child = new GameObject("MP_Valgaldr_Circle");
                child.transform.SetParent(made.transform, false);
                var traced = child.AddComponent<LineRenderer>();
                traced.useWorldSpace = false;
                traced.loop = true;
                var count = pass == 0 ? 48 : 5;
                traced.positionCount = count;
                var width = pass == 0 ? rule.Circle : rule.Circle * 0.92f;
                for (var index = 0; index < count; index++)
                {
                    // The star steps 144 degrees from 90: 90, 234, 18, 162, 306. Joining the
                    // points in that order, and looping back, traces a pentagram.
                    var angle = pass == 0 ? index * Mathf.PI * 2f / count : index * Mathf.PI * 4f / 5f + Mathf.PI * 0.5f;
                    traced.SetPosition(index, new Vector3(Mathf.Cos(angle) * width, 0f, Mathf.Sin(angle) * width));
                }
                traced.widthMultiplier = pass == 0 ? 0.07f : 0.05f;
                traced.sharedMaterial = red;
                traced.startColor = new Color(1f, 0.06f, 0.04f, 1f);
                traced.endColor = new Color(1f, 0.06f, 0.04f, 1f);
                traced.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                traced.receiveShadows = false;
            }

            return made;
        }

        /// <summary>
        /// Uses the same hold latch as Begin. The checks run in order: clone missing, demon still
        /// alive, cooldown, then health. Each failure uses up the press.
        /// </summary>
        private static void Summon(Player player, ItemDrop.ItemData held, RaiseMorgen rule)
        {
            if (_crouchTried) return;

            _crouchPressed += Time.deltaTime;
            if (_crouchPressed < rule.Hold) return;
            _crouchTried = true;

            if (rule.Made == null)
            {
                LegendKit.Say(player, "legend_draririo_valgaldr_morgen_gone");
                return;
            }
            if (_demon != null && !_demon.IsDead())
            {
                LegendKit.Say(player, "legend_draririo_valgaldr_morgen_out");
                return;
            }
            if (Time.time < _demonReady)
            {
                LegendKit.Say(player, "legend_draririo_valgaldr_morgen_rest", Mathf.CeilToInt(_demonReady - Time.time));
                return;
            }

            // For example, max 300 and Price 0.3 give a price of 90, so health must be above 91,
            // which leaves the player at least 1 afterwards.
            var price = player.GetMaxHealth() * rule.Price;
            if (player.GetHealth() <= price + 1f)
            {
                LegendKit.Shout(player, "legend_draririo_valgaldr_morgen_weak", Mathf.RoundToInt(price));
                return;
            }

            var direction = JarlPowers.Flat(player.GetAimDir(player.GetCenterPoint()), player.transform.forward);
            var at = LegendKit.Ground(player.transform.position + direction * rule.Ahead);

            var growth = Growth(held);

            var morgen = Gelgja.Rise(rule.Made, player, at, direction, 1f);
            if (morgen == null)
            {
                LegendKit.Say(player, "legend_draririo_valgaldr_morgen_gone");
                return;
            }

            // Growth sets the level. Growth 0 gives level 1, 0.6 gives round(1.2) + 1 = 2, and 1
            // gives 3.
            var level = 1 + Mathf.RoundToInt(growth * 2f);
            morgen.SetLevel(level);
            // Health scales with the clone's base health, the weapon and the level, with a floor
            // of 100. For example, base 200 × 1.5 × level 2 = 600.
            var health = Mathf.Max(100f, morgen.m_health * rule.HealthOf(held) * level);
            morgen.SetMaxHealth(health);
            morgen.SetHealth(health);

            var ai = morgen.GetComponent<MonsterAI>();
            if (ai != null) ai.SetFollowTarget(player.gameObject);

            player.SetHealth(Mathf.Max(1f, player.GetHealth() - price));
            // Summoning drains all of the player's eitr as well as the health price.
            player.UseEitr(player.GetEitr());

            _demon = morgen;
            // Lifetime and cooldown both start at the moment of summoning.
            _demonUntil = Time.time + rule.LastsOf(held);
            _demonReady = Time.time + rule.Cooldown;

            var rise = LegendFx.Show(rule.Rise, at, Quaternion.LookRotation(direction), LegendFx.Big(1f, 1.5f), 5f, FxNear.Ground);
            if (rise != null) LegendKit.Repaint(rise, new Color(0.55f, 0.02f, 0.03f, 1f), 1.2f);
            OdinsTwinBlades.Show(rule.Sound, at);

            LegendKit.Shout(player, "legend_draririo_valgaldr_morgen_raised", Mathf.RoundToInt(rule.LastsOf(held)));
            Plugin.Detail("Supporter legendaries: Valgaldr raised its Morgen at level " + level + " with "
                + Mathf.RoundToInt(health) + " health for " + Mathf.RoundToInt(rule.LastsOf(held))
                + " s, grown " + Mathf.RoundToInt(growth * 100f) + "%.");
        }

        /// <summary>
        /// Dismisses the demon once it dies, its time runs out, or it is more than 80 units from
        /// the player.
        /// </summary>
        private static void KeepDemon(Player player)
        {
            if (_demon == null) return;
            if (_demon.IsDead() || Time.time >= _demonUntil
                || Vector3.Distance(player.transform.position, _demon.transform.position) > 80f)
                Dismiss(true);
        }

        private static void Dismiss(bool shown)
        {
            // The reference is cleared before anything else, so repeated or nested calls find
            // nothing to do.
            var made = _demon;
            _demon = null;
            if (made == null) return;

            // The fade effect plays only when asked for and only on a living demon.
            if (shown && !made.IsDead())
            {
                var fade = LegendFx.Show("vfx_wolf_death", made.transform.position, Quaternion.identity, LegendFx.Big(1f, 1.4f), 4f, FxNear.Ground);
                if (fade != null) LegendKit.Repaint(fade, new Color(0.55f, 0.02f, 0.03f, 1f), 1.2f);
            }

            var view = made.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && ZNetScene.instance != null)
            {
                // Takes network ownership when it is not already held, then destroys the demon
                // through ZNetScene.
                if (!view.IsOwner()) view.ClaimOwnership();
                ZNetScene.instance.Destroy(made.gameObject);
            }
        }

        /// <summary>
        /// Drops chained entries that are null, dead or expired, using Gone so Chained is not
        /// changed while it is being enumerated.
        /// </summary>
        private static void Prune()
        {
            Gone.Clear();
            foreach (var pair in Chained)
                if (pair.Key == null || pair.Key.IsDead() || Time.time >= pair.Value.Until)
                    Gone.Add(pair.Key);
            foreach (var done in Gone) Chained.Remove(done);
            Gone.Clear();
        }

        /// <summary>
        /// Rate-limited drain. Each pass strikes the foe set with spirit damage rolled from the
        /// weapon's share, then heals the player by the total times HealOf. Unchained legends hit
        /// every bleeder, and the rest hit the chained foes.
        /// </summary>
        private static void Tap(Player player, ItemDrop.ItemData held, Legend legend)
        {
            if (Time.time < _tapAt) return;

            Prune();

            var rule = Power<SoulTap>(legend, "soul_tap");
            if (rule == null || held == null)
            {
                // Without the tap power or a weapon, it rechecks in 1 s.
                _tapAt = Time.time + 1f;
                return;
            }
            _tapAt = Time.time + rule.Every;

            var healed = 0f;
            Character culprit = null;

            Near.Clear();
            if (Unchained(legend))
                WeltetiaWayfinder.Bleeders(Near);
            else
                Near.AddRange(Chained.Keys);

            foreach (var foe in Near)
            {
                if (foe == null || foe.IsDead() || !LegendPowers.Foe(player, foe)) continue;

                var share = LegendKit.Roll(player, held, rule.ShareOf(held));
                var types = JarlPowers.Of(HitData.DamageType.Spirit, share);

                // Flagged so Echoed does not pass tap damage on to the rest of a chain group. The
                // finally block clears the flag even if Strike throws.
                _echoing = true;
                try { JarlPowers.Strike(player, held, foe, types, 0f, 0f, foe.GetCenterPoint() - player.GetCenterPoint()); }
                finally { _echoing = false; }

                // For example, two foes at 10 each with HealOf 0.5 heal 10. The last foe hit is
                // passed to LegendEcho.
                healed += share;
                culprit = foe;
                LegendChain.Link(foe, foe.GetCenterPoint(), player, player.GetCenterPoint(), 0.4f, new Color(0.9f, 0.05f, 0.04f, 1f), 0.05f);
            }
            Near.Clear();

            if (healed > 0f)
            {
                player.Heal(healed * rule.HealOf(), true);
                LegendEcho.Stacked(player, held, legend, culprit, 1f);
            }
        }

        /// <summary>
        /// Chains the aimed foe within reach, or else the foe nearest a point 6 units ahead within
        /// 8. It then hops from each newly chosen foe to the nearest untaken one within the radius,
        /// until the links count is reached or no one is left.
        /// </summary>
        private static void Bind(Player player, ItemDrop.ItemData held, Legend legend, SoulChain rule)
        {
            if (Time.time < _chainReady)
            {
                // A blocked cast on cooldown or without eitr spends nothing.
                LegendKit.Say(player, "legend_draririo_valgaldr_chain_rest", Mathf.CeilToInt(_chainReady - Time.time));
                return;
            }
            if (player.GetEitr() < rule.Eitr)
            {
                Hud.instance?.EitrBarEmptyFlash();
                return;
            }

            Character first;
            LegendKit.Aimed(player, rule.Reach, out first);
            if (first == null)
                first = LegendKit.Nearest(player, player.transform.position + player.transform.forward * 6f, 8f, null);
            if (first == null)
            {
                LegendKit.Say(player, "legend_draririo_valgaldr_chain_none");
                return;
            }

            // Eitr, cooldown and a new group are spent only once a first target exists.
            player.UseEitr(rule.Eitr);
            _chainReady = Time.time + rule.Cooldown;
            _group++;

            var chosen = new List<Character> { first };
            // The player is in the taken set so the chain can never hop onto them.
            var taken = new HashSet<Character> { first, player };
            var links = rule.LinksOf(held);
            var radius = rule.RadiusOf(held);

            var at = first;
            while (chosen.Count < links)
            {
                var next = LegendKit.Nearest(player, at.transform.position, radius, taken);
                if (next == null) break;
                taken.Add(next);
                LegendChain.Link(at, at.GetCenterPoint(), next, next.GetCenterPoint(), rule.Lasts, rule.Tone, 0.07f);
                chosen.Add(next);
                at = next;
            }
            // This short link shows the chain leaving the player. The links between foes last for
            // the whole binding.
            LegendChain.Link(player, player.GetCenterPoint(), first, first.GetCenterPoint(), 0.6f, rule.Tone, 0.06f);

            foreach (var foe in chosen)
            {
                // Re-chaining a foe overwrites its entry, moving it into the newest group with a
                // fresh expiry.
                Chained[foe] = new Bound { Until = Time.time + rule.Lasts, Group = _group };
                OdinsTwinBlades.Show(rule.Look, foe.GetCenterPoint());
            }
            OdinsTwinBlades.Show(rule.Sound, first.GetCenterPoint());

            Plugin.Detail("Supporter legendaries: Valgaldr chained " + chosen.Count + " foe(s) for "
                + rule.Lasts.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " s.");
        }

        [HarmonyLib.HarmonyPrefix]
        [HarmonyLib.HarmonyPatch(typeof(Player), "SetControls")]
        private static void Reading(Player __instance, ref bool secondaryAttack, ref bool secondaryAttackHold)
        {
            // Prefix on SetControls: when the weapon has a soul chain, the secondary attack inputs
            // are always cleared before the game reads them. Bind runs only on a press while the
            // player is free to act.
            if (__instance == null || __instance != Player.m_localPlayer) return;
            Legend legend;
            ItemDrop.ItemData held;
            legend = Held(__instance, out held);
            var rule = Power<SoulChain>(legend, "soul_chain");
            if (rule == null) return;

            var was = secondaryAttack;
            secondaryAttack = false;
            secondaryAttackHold = false;
            if (!was || __instance.IsDead() || __instance.InAttack() || __instance.InDodge()
                || __instance.IsStaggering() || LegendKit.Busy(__instance)) return;

            try { Bind(__instance, held, legend, rule); }
            catch (Exception exception) { LegendKit.Warn("the soul chains did not hold", exception); }
        }

        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static void Cast(Humanoid __instance, bool secondaryAttack, bool __result)
        {
            // Postfix after a successful primary attack. It fires SoulsOf minus one extra soul
            // projectiles aimed at what the player targets.
            if (!__result || secondaryAttack) return;

            var player = __instance as Player;
            if (player == null || player != Player.m_localPlayer) return;

            ItemDrop.ItemData held;
            Legend legend;
            legend = Held(player, out held);
            var rule = Power<SoulVolley>(legend, "soul_volley");
            if (rule == null || rule.Made == null) return;

            try
            {
                var more = rule.SoulsOf(held) - 1;
                if (more <= 0) return;

                var seek = rule.SeekOf(held);
                var at = player.GetCenterPoint() + player.transform.forward * 0.8f + Vector3.up * 0.4f;

                Character spot;
                var toward = LegendKit.Aimed(player, seek, out spot) - at;
                // Falls back to facing forward when the aim point sits on the launch point and
                // gives no direction.
                if (toward.sqrMagnitude < 0.01f) toward = player.transform.forward;
                toward.Normalize();

                // Damage is rolled once and shared by every extra shot.
                var types = JarlPowers.Of(HitData.DamageType.Spirit, LegendKit.Roll(player, held, rule.Share));

                for (var index = 0; index < more; index++)
                {
                    // Shots alternate sides and widen in steps of Spread: +1, −1, +2, −2 … times
                    // Spread. Each is also tilted 6 degrees about the horizontal axis.
                    var side = index % 2 == 0 ? 1f : -1f;
                    var outward = Quaternion.AngleAxis(side * (1 + index / 2) * rule.Spread, Vector3.up)
                        * Quaternion.AngleAxis(-6f, Vector3.Cross(Vector3.up, toward)) * toward;

                    // Lifetime covers the seek distance at this speed plus 1.5 s. For example,
                    // seek 30 and speed 20 give 3 s.
                    var shot = LegendKit.Shoot(rule.Made, player, held, at, outward, rule.Speed, types, 10f, seek / rule.Speed + 1.5f);
                    if (shot != null) Hunt(shot, player, spot, rule, held);
                }
            }
            catch (Exception exception) { LegendKit.Warn("the souls did not answer", exception); }
        }

        /// <summary>
        /// Adds a seeker or reuses one. The prey is the aimed foe or, failing that, the foe nearest
        /// a point half the seek distance ahead within 0.6 of it.
        /// </summary>
        private static void Hunt(Projectile shot, Player player, Character foe, SoulVolley rule, ItemDrop.ItemData held)
        {
            var hunter = shot.gameObject.GetComponent<LegendSeeker>() ?? shot.gameObject.AddComponent<LegendSeeker>();
            hunter.Prey = foe != null ? foe : LegendKit.Nearest(player, shot.transform.position + shot.transform.forward * (rule.SeekOf(held) * 0.5f), rule.SeekOf(held) * 0.6f, null);
            hunter.Turn = rule.TurnOf(held);
            hunter.Speed = rule.Speed;
        }

        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPatch(typeof(Projectile), "Setup")]
        private static void Woken(Projectile __instance, Character owner, ItemDrop.ItemData item)
        {
            // Postfix on Projectile.Setup: the local player's own soul projectiles from a volley
            // weapon get homing here. The seeker check skips shots that already have one, so Hunt
            // is not applied twice.
            if (__instance == null || item == null) return;
            var player = owner as Player;
            if (player == null || player != Player.m_localPlayer) return;
            if (!__instance.gameObject.name.Contains(SoulTail)) return;

            var rule = Power<SoulVolley>(SupporterLegendaries.Of(item), "soul_volley");
            if (rule == null || __instance.GetComponent<LegendSeeker>() != null) return;

            try {
                Character spot;
                LegendKit.Aimed(player, rule.SeekOf(item), out spot);
                Hunt(__instance, player, spot, rule, item);
            }
            catch (Exception exception) { LegendKit.Warn("the soul lost its scent", exception); }
        }

        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPatch(typeof(Character), "Damage")]
        private static void Echoed(Character __instance, HitData hit)
        {
            // Postfix on Damage: a hit from the local player on a chained foe passes Echo times
            // its total damage, as spirit damage, to every other living, still-bound member of
            // that foe's group.
            if (_echoing || __instance == null || hit == null || Chained.Count == 0) return;

            Bound bound;
            if (!Chained.TryGetValue(__instance, out bound)) return;

            var player = Player.m_localPlayer;
            if (player == null || !GameAccess.ByLocal(hit, player)) return;

            ItemDrop.ItemData held;
            Legend legend;
            legend = Held(player, out held);
            var rule = Power<SoulChain>(legend, "soul_chain");
            if (rule == null || Time.time >= bound.Until) return;

            // For example, a 40-damage hit with Echo 0.25 sends 10 to each other member.
            var echo = hit.GetTotalDamage() * rule.Echo;
            if (echo <= 0f) return;

            // The flag makes the echo strikes' own Damage calls return at once, so they do not
            // echo again.
            _echoing = true;
            try
            {
                Near.Clear();
                foreach (var pair in Chained)
                    if (pair.Key != __instance && pair.Value.Group == bound.Group
                        && pair.Key != null && !pair.Key.IsDead() && Time.time < pair.Value.Until)
                        Near.Add(pair.Key);

                foreach (var foe in Near)
                    JarlPowers.Strike(player, held, foe, JarlPowers.Of(HitData.DamageType.Spirit, echo), 0f, 0f, foe.GetCenterPoint() - __instance.GetCenterPoint());

                Near.Clear();
            }
            catch (Exception exception) { LegendKit.Warn("the chain did not carry the blow", exception); }
            finally { _echoing = false; }
        }

        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPatch(typeof(Player), "OnDeath", new Type[] { })]
        private static void Fallen(Player __instance)
        {
            if (__instance != null && __instance == Player.m_localPlayer)
            {
                Chained.Clear();
                _ritualUntil = 0f;
                if (_aura != null) { UnityEngine.Object.Destroy(_aura); _aura = null; }
                Dismiss(false);
            }
        }

        [HarmonyLib.HarmonyPrefix]
        [HarmonyLib.HarmonyPatch(typeof(Player), "OnDestroy")]
        private static void Leaving(Player __instance)
        {
            if (__instance != null && __instance == Player.m_localPlayer)
            {
                Chained.Clear();
                _ritualUntil = 0f;
                if (_aura != null) { UnityEngine.Object.Destroy(_aura); _aura = null; }
                Dismiss(false);
            }
        }
    }
}
