/*
 * Runs a bow's powers for the local player once per call to Tick: it switches the bow's ammo for
 * blood draw, keeps a raised wolf turning and breathing fire, and on a held form key either raises
 * the wolf (spending the shared charge) or, while crouching, writes a sign's text in fire. Every
 * visible fire is packed into a ZPackage and sent over one routed RPC, and Heard unpacks it on
 * each machine to light the breath on the wolf found by its network id, show a puff, or build the
 * letters as meshes with embers. A Character.Damage postfix records marks that the wolf turns
 * toward and burns harder, and patches on death and destroy end the wolf and clear those marks.
 * The wolf, breath and ember prefabs are built once, cached, and reused by every later raise or
 * sign.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Pelbetia's Hrodvitnir, a supporter bow. Holding the form key raises a small, rooted wolf that
    /// breathes fire at whatever stands before it, turning towards the foes the bow has marked.
    /// Crouching while holding the key writes the sign's text in fire, seen by every player.
    /// With blood draw, the bow looses its own blood shaft at a cost in health when no arrows are carried.
    /// </summary>
    [HarmonyPatch]
    internal static class AllarixHrodvitnir
    {
        /// <summary>
        /// Routed RPC name: Listen registers Heard under it and Send invokes it, so both ends must
        /// use the same string.
        /// </summary>
        private const string Call = "MP_Hrodvitnir_Fire";
        private const string BreathName = "MP_Hrodvitnir_Breath";
        private const string EmberName = "MP_Hrodvitnir_Ember";
        /* The kinds of fire sent to every computer: the breath on a wolf, a written name, and a
         * one-off puff on the ground. */
        private const int KindBreath = 1;
        /// <summary>
        /// Kind numbers are written first in each package and picked apart by the switch in Heard;
        /// an unknown kind is read but shows nothing.
        /// </summary>
        private const int KindName = 2;
        private const int KindPuff = 3;
        /// <summary>
        /// Distance, in world units, past which Breathe ends the wolf because the player walked
        /// away from it.
        /// </summary>
        private const float LeftBehind = 40f;
        /// <summary>
        /// Upper bound on the outline shapes FireLetters.Shapes returns for one text, for both the
        /// iron letters and the wider coal rim.
        /// </summary>
        private const int MostShapes = 240;
        /// <summary>
        /// At most this many ember clones are strewn over one written name, however many strokes it
        /// has.
        /// </summary>
        private const int MostEmbers = 40;
        /// <summary>
        /// Outline widening passed to FireLetters.Shapes for the coal coat, and the distance, in
        /// letter units, that the coal slab sits behind the iron.
        /// </summary>
        private const float RimWidth = 0.32f;
        private const float RimBack = 0.12f;
        /// <summary>
        /// Thickness of the iron letters in letter units; Solid spans from minus half of it to plus
        /// half of it along the name's forward axis.
        /// </summary>
        private const float CoreDepth = 0.5f;
        /// <summary>
        /// Coal draws at 2995, before the iron at 3001, so the iron letters are drawn over the coal
        /// rim behind them.
        /// </summary>
        private const int RimQueue = 2995;
        private const int IronQueue = 3001;
        /// <summary>
        /// Particle cap given to Quiet when an ember is built, and the cap Particles returns at the
        /// full effect level.
        /// </summary>
        private const int EmberParticles = 6;
        /// <summary>
        /// Limit on distinct ember looks in Embers and on coal materials in Coals; past it, an
        /// existing entry stands in.
        /// </summary>
        private const int MostLooks = 24;
        /// <summary>
        /// Breath effect built once by BuildBreath; Flames does nothing while it is null.
        /// </summary>
        private static GameObject _breathLook;
        /// <summary>
        /// Default ember, used by Write whenever a rule has none; _emberShipped tells whether it
        /// came from a shipped, non-vault rule.
        /// </summary>
        private static GameObject _ember;
        private static bool _emberShipped;
        /// <summary>
        /// Name look used when a package carries no sign fields.
        /// </summary>
        private static FireName _nameLook;
        /* The dark iron of the letters. */
        private static readonly Color IronColour = new Color(0.075f, 0.055f, 0.055f, 1f);
        /* The embers built so far, keyed by look, tint and glow. */
        private static readonly Dictionary<string, GameObject> Embers = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        /// <summary>
        /// Ensures the missing-creature warning in BuildWolf is logged only once across all
        /// legends.
        /// </summary>
        private static bool _warned;
        /// <summary>
        /// State of the one raised wolf. All of it is set together in Loose and cleared together in
        /// Stop; _body being non-null is what Breathing reports.
        /// </summary>
        private static FenrirBreath _rule;
        private static Character _body;
        private static ItemDrop.ItemData _item;
        private static Legend _legend;
        private static Vector3 _facing;
        /// <summary>
        /// Time at which the breath runs out; _tickAt is the time of the next damage tick.
        /// </summary>
        private static float _until;
        private static float _tickAt;
        /// <summary>
        /// Number of hits the breath has landed, reported and reset by Stop.
        /// </summary>
        private static int _caught;
        /// <summary>
        /// Flips each damage tick, so the jets are shown on every other tick.
        /// </summary>
        private static bool _jetTick;
        /// <summary>
        /// Seconds the form key has been held toward raising the wolf; _tried latches after one
        /// attempt so a single press cannot raise twice.
        /// </summary>
        private static float _pressed;
        private static bool _tried;
        /// <summary>
        /// The same hold timer and latch for the sign, plus the time after which the sign may be
        /// written again.
        /// </summary>
        private static float _signPressed;
        private static bool _signTried;
        private static float _signReady;
        /// <summary>
        /// Weapon shared data whose m_ammoType Arm filled in; it is emptied again when the bow
        /// changes or the player leaves.
        /// </summary>
        private static ItemDrop.ItemData.SharedData _armed;
        /* The coal coats, kept one per colour. */
        private static readonly Dictionary<int, Material> Coals = new Dictionary<int, Material>();
        /// <summary>
        /// Single iron material shared by every written name, made on first use.
        /// </summary>
        private static Material _iron;
        /// <summary>
        /// Sign rules by key, so an incoming package can find the local rule that matches its key
        /// and colour.
        /// </summary>
        private static readonly Dictionary<string, FireName> Signs = new Dictionary<string, FireName>(StringComparer.Ordinal);

        /* A mark a blow left on a character, and when it goes cold. */
        private sealed class Scent
        {
            /// <summary>
            /// Time the mark goes cold. ShownAt begins at minus ten, so the first mark always
            /// passes Mark's 1.5 second gap and is shown.
            /// </summary>
            internal float Until;
            internal float ShownAt = -10f;
        }

        /// <summary>
        /// Marks by character. Expired entries stay until Prune runs, so every reader checks Until
        /// against the current time.
        /// </summary>
        private static readonly Dictionary<Character, Scent> Marks = new Dictionary<Character, Scent>();
        /// <summary>
        /// Scratch list that lets Prune collect keys first and remove them after the loop, since a
        /// dictionary cannot be changed while it is being enumerated.
        /// </summary>
        private static readonly List<Character> Gone = new List<Character>(8);
        /// <summary>
        /// Reused buffer that OdinsTwinBlades.Around fills; Erupt and Breathe clear it after each
        /// use, so the next caller starts empty.
        /// </summary>
        private static readonly List<Character> Near = new List<Character>(32);
        /// <summary>
        /// Fractions of the breath's range at which the three jets appear.
        /// </summary>
        private static readonly float[] Alongs = { 0.3f, 0.6f, 0.9f };

        /// <summary>
        /// Whether the wolf is up.
        /// </summary>
        internal static bool Breathing { get { return _body != null; } }

        /* Clears the marks on this machine. */
        internal static void Forget()
        {
            // Drops every mark, live or expired, kept on this machine.
            Marks.Clear();
        }

        /// <summary>
        /// Whether a character carries a live mark from the bow.
        /// </summary>
        internal static bool Marked(Character who)
        {
            Scent scent;
            // A mark counts only while the current time is before its Until, even if the entry has
            // not been pruned yet.
            return who != null && Marks.TryGetValue(who, out scent) && Time.time < scent.Until;
        }

        private static T Power<T>(Legend legend, string name) where T : class
        {
            // Thin wrapper; Tick and the patches pass a null legend here whenever the player holds
            // no legendary, and they treat a null result as the power being absent.
            return LegendLibrary.StateOf<T>(legend, name);
        }

        private static Legend Held(Player player, out ItemDrop.ItemData held)
        {
            // Returns the legend of the current weapon, with held set to that weapon, or null when
            // there is no player or no weapon.
            held = player != null ? player.GetCurrentWeapon() : null;
            return held != null ? SupporterLegendaries.Of(held) : null;
        }

        /* ---- the wolf, built on this machine ---- */

        /// <summary>
        /// The wolf the bow raises: a clone of the rule's creature, shrunk to the rule's size,
        /// stripped of drops, breeding and taming, rooted in place, blind and deaf, dyed and lit.
        /// Built once per legend and kept in the prefab registry.
        /// </summary>
        internal static GameObject BuildWolf(Legend legend, FenrirBreath rule)
        {
            // The prefab name comes from the legend's prefab, so each legend gets one wolf and
            // later calls return the registered copy.
            var name = legend.Prefab + "_Wolf";
            var existing = PrefabManager.Instance.GetPrefab(name);
            if (existing != null)
            {
                return existing;
            }

            // A missing or characterless source leaves the wolf unbuilt; the warning is logged
            // once, and callers get null.
            var source = LegendKit.Prefab(rule.Wolf);
            if (source == null || source.GetComponent<Character>() == null)
            {
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Log.LogWarning("Supporter legendaries: the game has no " + rule.Wolf + " to shape " + name + " from, so the fire breath stays bound. Everything else is unaffected.");
                }
                return null;
            }

            // A failed clone also returns null, without logging.
            var made = PrefabManager.Instance.CreateClonedPrefab(name, source);
            if (made == null)
            {
                return null;
            }

            // Removes drops, breeding and taming from the clone and from all of its children,
            // including inactive ones.
            Strip<CharacterDrop>(made);
            Strip<Procreation>(made);
            Strip<Tameable>(made);
            // Scales relative to the source's own scale; a Size of 0.5 on a source at 1 gives 0.5.
            made.transform.localScale = source.transform.localScale * rule.Size;

            var character = made.GetComponent<Character>();
            if (character != null)
            {
                character.m_name = Loc.Token("legend_allarix_hrodvitnir_wolf_name");
                // Zero speed and turn speed keep it from walking or turning on its own; Breathe
                // sets its rotation directly every frame instead.
                character.m_health = rule.Health;
                character.m_faction = Character.Faction.Players;
                character.m_speed = 0f;
                character.m_walkSpeed = 0f;
                character.m_runSpeed = 0f;
                character.m_turnSpeed = 0f;
                character.m_runTurnSpeed = 0f;
                character.m_tolerateFire = true;
            }

            var ai = made.GetComponent<MonsterAI>();
            if (ai != null)
            {
                // Zero alert, view and hearing ranges and no fleeing leave the AI nothing to react
                // to; the empty list gives it nothing to eat.
                ai.m_alertRange = 0f;
                ai.m_viewRange = 0f;
                ai.m_hearRange = 0f;
                ai.m_fleeIfLowHealth = 0f;
                ai.m_fleeIfHurtWhenTargetCantBeReached = false;
                ai.m_consumeItems = new List<ItemDrop>();
            }

            Dye(made, rule);
            Lantern(made, rule);

            // Registering the prefab is what lets the next call for the same legend find it by
            // name and return early.
            PrefabManager.Instance.AddPrefab(new CustomPrefab(made, false));
            Plugin.Log.LogInfo("Supporter legendaries: " + name + " is shaped from " + rule.Wolf + " at " + rule.Size.ToString("0.00", CultureInfo.InvariantCulture) + " of its frame, rooted to breathe fire and untamable.");
            return made;
        }

        /* Paints the eyes, tints every fur material, and gives the mapped ones a glow in the
         * eyes' colour while the rest lose theirs. Lantern puts a light in the wolf. */
        private static void Dye(GameObject made, FenrirBreath rule)
        {
            // Paints the eyes in the rule's colour with a glow strength of 3.5.
            LegendKit.Paint(made, rule.Eyes, rule.Glow, 3.5f);

            var dyed = 0;
            // Only mesh and skinned mesh renderers get fur; particle and other renderers on the
            // creature are left alone.
            foreach (var renderer in made.GetComponentsInChildren<Renderer>(true))
            {
                if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer))
                {
                    continue;
                }

                foreach (var material in renderer.sharedMaterials)
                {
                    if (material == null)
                    {
                        continue;
                    }

                    // Every non-null material is tinted; only materials that have an emission
                    // colour also go through the glow branch below.
                    LegendKit.Tint(material, rule.Fur, 1f);
                    if (material.HasProperty("_EmissionColor"))
                    {
                        // FxCalm decides which materials take the eye-coloured glow at 0.6 of the
                        // rule's glow; every other material with emission is set to black so it
                        // stops glowing.
                        if (FxCalm.Mapped(material))
                        {
                            material.EnableKeyword("_EMISSION");
                            material.SetColor("_EmissionColor", FxCalm.Emit(rule.Eyes * rule.Glow * 0.6f, material, 0));
                        }
                        else
                        {
                            material.SetColor("_EmissionColor", Color.black);
                        }
                    }
                    // Counts each tinted material, glowing or not, for the log line.
                    dyed++;
                }
            }

            Plugin.Detail("Supporter legendaries: " + made.name + " is dyed, " + dyed + " fur material(s) darkened with a red glow.");
        }

        private static void Lantern(GameObject made, FenrirBreath rule)
        {
            // A lamp range of zero or less means the wolf carries no light.
            if (rule.Lamp <= 0f)
            {
                return;
            }

            var glow = new GameObject("MP_Hrodvitnir_Glow");
            glow.transform.SetParent(made.transform, false);
            // Sits just above and ahead of the root, near the head of an unscaled creature, and
            // moves with the wolf as a child.
            glow.transform.localPosition = new Vector3(0f, 0.8f, 0.3f);
            var lamp = FxCalm.Calm(glow.AddComponent<Light>());
            lamp.type = LightType.Point;
            lamp.color = rule.Eyes;
            lamp.range = rule.Lamp;
            lamp.intensity = 0.9f;
            lamp.shadows = LightShadows.None;
        }

        /* ---- the fire ---- */

        /// <summary>
        /// The breath's look: a quiet clone of the rule's effect, built once.
        /// </summary>
        internal static void BuildBreath(FenrirBreath rule)
        {
            // Built only once; a later rule with a different look leaves the first breath look in
            // place.
            if (_breathLook != null)
            {
                return;
            }

            _breathLook = Quiet(BreathName, rule.Look, rule.Flame, rule.Glow, 0);
        }

        internal static void BuildEmber(FireName rule)
        {
            if (rule == null)
            {
                return;
            }

            /* A shipped look becomes the default name look; a vault look only fills in when there is none. */
            if (_nameLook == null || !rule.Vault)
            {
                // A non-vault rule always becomes the name look; a vault rule takes the place only
                // while none is set. The ember's shipped flag is the inverse of Vault.
                _nameLook = rule;
            }
            rule.Ember = Ember(rule.Look, rule.Tint, rule.Glow, !rule.Vault);

            // A later rule with the same key replaces the earlier one in Signs.
            if (!string.IsNullOrEmpty(rule.Key))
            {
                Signs[rule.Key] = rule;
            }
        }

        /* Forgets a sign's key when the sign kept under it is this one. */
        internal static void Unsign(FireName rule)
        {
            FireName held;
            // Removes the key only when the kept rule is this very instance, so a newer rule
            // stored under the same key stays.
            if (rule != null && !string.IsNullOrEmpty(rule.Key) && Signs.TryGetValue(rule.Key, out held) && held == rule)
            {
                Signs.Remove(rule.Key);
            }
        }

        /* The key of a look: its effect, its colour and its glow. */
        internal static string LookOf(string look, Color tint, float glow)
        {
            // LegendKit.Rgb's value is written as six hex digits and the glow as at most three
            // decimals, e.g. a glow of 1.5 gives "1.5" and 0.33333 gives "0.333", so near-equal
            // glows share one key.
            return look + "|" + LegendKit.Rgb(tint).ToString("X6", CultureInfo.InvariantCulture) + "|" + glow.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /* The ember a look is shown by, built the first time it is needed and kept. Past the cap,
         * the current default ember stands in. */
        private static GameObject Ember(string look, Color tint, float glow, bool shipped)
        {
            // A cached ember is returned at once; the first shipped request for it also makes it
            // the default ember.
            var key = LookOf(look, tint, glow);
            GameObject made;
            if (Embers.TryGetValue(key, out made) && made != null)
            {
                if (shipped && !_emberShipped)
                {
                    _ember = made;
                    _emberShipped = true;
                }
                return made;
            }
            // Once 24 looks are cached, new looks get the current default ember, which may still
            // be null.
            if (Embers.Count >= MostLooks)
            {
                return _ember;
            }

            // The first shipped ember takes the fixed name; every other ember gets a name derived
            // from its key, so a prefab already registered under that name is reused instead of
            // rebuilt.
            var name = shipped && !_emberShipped ? EmberName : "MP_Hrodvitnir_Ember_" + VaultShots.Mark(key);
            var existing = PrefabManager.Instance.GetPrefab(name);
            if (existing == null)
            {
                existing = Quiet(name, look, tint, glow, EmberParticles);
            }
            // Quiet returns null when the source effect is missing, and the default ember then
            // stands in.
            if (existing == null)
            {
                return _ember;
            }

            Embers[key] = existing;
            // The default is set when none exists, or when the first shipped ember arrives; a
            // vault ember taken as default leaves _emberShipped false so a shipped one can still
            // replace it.
            if (_ember == null || shipped && !_emberShipped)
            {
                _ember = existing;
                _emberShipped = shipped;
            }
            return existing;
        }

        /* A harmless clone of an effect: everything that can hit, sync or time out is taken off,
         * and when a particle cap is given its sound and lights go too and its systems are capped.
         * The look is laid on last. */
        private static GameObject Quiet(string name, string source, Color tone, float glow, int most)
        {
            // Without the source effect nothing is built; the warning is logged on each attempt.
            var from = LegendKit.Prefab(source);
            if (from == null)
            {
                Plugin.Log.LogWarning("Supporter legendaries: the game has no " + source + " to make " + name + " from, so that fire is not shown. Everything else is unaffected.");
                return null;
            }

            var made = PrefabManager.Instance.CreateClonedPrefab(name, from);
            if (made == null)
            {
                return null;
            }

            // Strips damage, projectiles, network sync, colliders and self-timers from the clone
            // and all children, so each copy stays local and lives until its caller destroys it.
            Strip<Aoe>(made);
            Strip<Projectile>(made);
            Strip<ZSyncTransform>(made);
            Strip<ZNetView>(made);
            Strip<Collider>(made);
            Strip<TimedDestruction>(made);

            // Only embers pass a positive cap; the breath look passes zero and keeps its sound,
            // lights and particle counts.
            if (most > 0)
            {
                Strip<ZSFX>(made);
                Strip<AudioSource>(made);

                // Each light is removed together with its LightLod and LightFlicker components on
                // the same object.
                foreach (var light in made.GetComponentsInChildren<Light>(true))
                {
                    foreach (var lod in light.GetComponents<LightLod>())
                    {
                        UnityEngine.Object.DestroyImmediate(lod);
                    }
                    foreach (var flicker in light.GetComponents<LightFlicker>())
                    {
                        UnityEngine.Object.DestroyImmediate(flicker);
                    }
                    UnityEngine.Object.DestroyImmediate(light);
                }

                foreach (var system in made.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var main = system.main;
                    // Takes the smaller value, so a system that already allows fewer particles is
                    // not raised to the cap.
                    main.maxParticles = Mathf.Min(main.maxParticles, most);
                }
            }

            // Painting comes after the stripping, so it only touches what is left.
            LegendKit.Paint(made, tone, glow, 0f);
            Plugin.Detail("Supporter legendaries: " + name + " is made from " + source + " as a quiet look with nothing that can hit.");
            return made;
        }

        private static void Strip<T>(GameObject made) where T : Component
        {
            // Includes inactive children, so parts switched off in the source are stripped too.
            foreach (var component in made.GetComponentsInChildren<T>(true))
            {
                UnityEngine.Object.DestroyImmediate(component);
            }
        }

        /* ---- the form key ---- */

        internal static void Tick()
        {
            // Does nothing until a local player exists; a thrown error is logged as a warning
            // instead of escaping.
            var player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            try
            {
                // On death the wolf goes and all marks are dropped before anything else runs.
                if (player.IsDead())
                {
                    Stop(null, false);
                    Marks.Clear();
                    return;
                }

                // Expired or dead marks are cleared each call, but only while there are marks to
                // check.
                if (Marks.Count > 0)
                {
                    Prune();
                }

                ItemDrop.ItemData held;
                var legend = Held(player, out held);

                // Ammo switching runs on every call, whether the key is held or not.
                Arm(player, legend, held);

                // An up wolf keeps turning and burning even after the key is let go or the bow
                // loses its powers; Breathe itself ends it when the bow leaves the hand.
                if (_body != null)
                {
                    Breathe(player, held);
                }

                var breath = Power<FenrirBreath>(legend, "fenrir_breath");
                var sign = Power<FireName>(legend, "fire_name");
                // With neither power on the held item, both hold timers restart from zero.
                if (breath == null && sign == null)
                {
                    _pressed = 0f;
                    _signPressed = 0f;
                    return;
                }

                // Releasing the key, or being busy, resets both timers and both latches, so the
                // next press counts from zero and may try again.
                if (!LegendHold.Key() || LegendKit.Busy(player))
                {
                    _pressed = 0f;
                    _tried = false;
                    _signPressed = 0f;
                    _signTried = false;
                    return;
                }

                // While crouching, the breath timer is reset and the hold only counts toward the
                // sign; without a sign power, crouching does nothing.
                if (player.IsCrouching())
                {
                    _pressed = 0f;
                    if (sign != null)
                    {
                        Show(player, sign);
                    }
                    return;
                }

                // Standing resets the sign timer, so switching between crouch and stand restarts
                // the other count.
                _signPressed = 0f;
                // A second wolf is never raised while one is up.
                if (breath != null && _body == null)
                {
                    Gather(player, held, legend, breath);
                }
            }
            catch (Exception error)
            {
                LegendKit.Warn("Hrodvitnir could not keep up", error);
            }
        }

        /* With blood draw, the bow takes arrows from the bag while the wielder carries them and
         * otherwise looses its own blood shaft; it is only switched between draws. */
        private static void Arm(Player player, Legend legend, ItemDrop.ItemData held)
        {
            // The blood-draw power decides the weapon to manage; without it, or without a held
            // item, weapon is null.
            var blood = Power<BloodDraw>(legend, "blood_draw");
            var weapon = blood != null && held != null ? held.m_shared : null;
            // When the managed weapon changes, the previous weapon's ammo type is emptied and it
            // is no longer tracked.
            if (_armed != null && _armed != weapon)
            {
                _armed.m_ammoType = "";
                _armed = null;
            }
            // Nothing is switched during an attack or while the bow is drawn, so the ammo never
            // changes mid-draw.
            if (weapon == null || player.InAttack() || player.GetAttackDrawPercentage() > 0f)
            {
                return;
            }

            // Arrows are drawn from the bag only when blood draw is on, no beam shot is due, and
            // the player carries them; otherwise the ammo type is empty, which is the state Bled
            // charges health for.
            var wants = BloodDraw.On && !LegendPowers.BeamNext(weapon) && blood.Carrying(player);
            var loaded = wants ? blood.Ammo : "";
            if (weapon.m_ammoType != loaded)
            {
                weapon.m_ammoType = loaded;
                Plugin.Detail("Supporter legendaries: " + legend.Prefab + (wants ? " now draws on the arrows in the bag." : " now looses its own blood shaft."));
            }
            // Only a weapon given a non-empty ammo type is remembered, so only that one is emptied
            // later.
            _armed = wants ? weapon : null;
        }

        private static void Gather(Player player, ItemDrop.ItemData held, Legend legend, FenrirBreath rule)
        {
            // After one attempt in a press, nothing more happens until Tick resets the latch on
            // release.
            if (_tried)
            {
                return;
            }

            // The hold is summed frame by frame; with a Hold of 0.6 s at 60 frames a second, the
            // attempt comes on roughly the 36th frame.
            _pressed += Time.deltaTime;
            if (_pressed < rule.Hold)
            {
                return;
            }
            _tried = true;

            // If the shared charge is not ready, the attempt is still used up, so the key must be
            // released and held again.
            if (!LegendCharge.Ready)
            {
                Plugin.Detail("Supporter legendaries: Hrodvitnir felt the form key held to the end, but " + LegendHold.Bar() + ", so the wolf stays in the dark.");
                return;
            }

            // Loose reports whether a wolf came up; LegendHold is told either way, and the charge
            // is spent only on success.
            var raised = Loose(player, held, legend, rule);
            LegendHold.Loosed("AllarixHrodvitnir", raised);
            if (raised)
            {
                LegendCharge.Spend();
            }
        }

        /* The nearest foe the bow has tasted, by its mark. */
        private static Character Prey(Player player, Vector3 from, float reach)
        {
            // The best distance starts at reach squared, so only foes inside reach count; e.g. a
            // reach of 10 gives 100, a foe 6 away lowers it to 36, and a later foe must be nearer
            // still. Ties keep the first one found.
            Character best = null;
            var limit = reach * reach;
            foreach (var entry in Marks)
            {
                var who = entry.Key;
                // Skips missing or dead characters, cold marks and anything LegendPowers does not
                // count as the player's foe.
                if (who == null || who.IsDead() || Time.time >= entry.Value.Until || !LegendPowers.Foe(player, who))
                {
                    continue;
                }

                var range = (who.transform.position - from).sqrMagnitude;
                if (range < limit)
                {
                    best = who;
                    limit = range;
                }
            }
            return best;
        }

        /// <summary>
        /// Raises the wolf a little to the side of the player, facing the nearest marked foe if
        /// any, else the aim. Returns true when a wolf came up, so the shared charge is spent only then.
        /// </summary>
        private static bool Loose(Player player, ItemDrop.ItemData held, Legend legend, FenrirBreath rule)
        {
            // Without a built wolf prefab, the player is told and no charge is spent.
            if (rule.Made == null)
            {
                LegendKit.Say(player, "legend_allarix_hrodvitnir_wolf_gone");
                return false;
            }

            // The aim is flattened to the ground plane, with the player's forward as the fallback
            // when it cannot be.
            var forward = JarlPowers.Flat(player.GetAimDir(player.GetCenterPoint()), player.transform.forward);
            // Cross of up with forward gives the right-hand side; e.g. a forward of (0, 0, 1)
            // gives (1, 0, 0).
            var right = Vector3.Cross(Vector3.up, forward).normalized;
            // Rises rule.Reach to the right and 0.8 ahead of the player, moved onto the ground.
            var at = LegendKit.Ground(player.transform.position + right * rule.Reach + forward * 0.8f);

            // Looks for a marked foe within rule.Seek of the rise point; with none, the wolf faces
            // the aim.
            var face = Prey(player, at, rule.Seek);
            var toward = face != null ? JarlPowers.Flat(face.transform.position - at, forward) : forward;

            // A failed spawn is reported to the player like a missing prefab, and no charge is
            // spent.
            var body = Gelgja.Rise(rule.Made, player, at, toward, rule.Health);
            if (body == null)
            {
                LegendKit.Say(player, "legend_allarix_hrodvitnir_wolf_gone");
                return false;
            }

            // All wolf state is stored together; the first damage tick comes 0.35 s after the
            // rise.
            _rule = rule;
            _body = body;
            _item = held;
            _legend = legend;
            _facing = toward;
            _until = Time.time + rule.Lasts;
            _tickAt = Time.time + 0.35f;
            _caught = 0;

            /* The rising puff, shown on every computer. */
            Send(KindPuff, ZDOID.None, at, toward, LegendFx.Big(0.9f, 1.4f), 5f, rule.Rise);
            // The howl plays here only; the puff above goes out to every machine.
            OdinsTwinBlades.Show(rule.Howl, at);

            /* The breath is sent against the wolf's own id, so every computer aims the same fire
             * at the same body. */
            var network = body.GetComponent<ZNetView>();
            // Without a valid network view the id is None, and Flames shows no breath anywhere.
            var id = network != null && network.IsValid() ? network.GetZDO().m_uid : ZDOID.None;
            // The grown scale goes out in the first float, the breath's duration in the second,
            // and the start sound in the text field.
            var up = rule.LookOf(held);
            Send(KindBreath, id, at, toward, up, rule.Lasts, rule.Start);

            /* A blast goes out ahead of the mouth, the way the wolf faces. */
            Erupt(player, held, Mouth(body, toward, rule) + toward * (rule.RangeOf(held) * 0.55f), toward, rule);

            // Starts the half-second check that only writes a log line.
            Supporters.Run(Watch(body, player));

            // Announces the breath and logs the facing, duration, range and growth.
            LegendKit.Shout(player, "legend_allarix_hrodvitnir_breath_loosed");
            Plugin.Detail("Supporter legendaries: Hrodvitnir rose " + (face != null ? "facing the marked " + face.m_name : "facing ahead") + " to breathe fire for " + rule.Lasts.ToString("0.#", CultureInfo.InvariantCulture) + " s over " + Mathf.RoundToInt(rule.RangeOf(held)) + " m, grown " + Mathf.RoundToInt(rule.Growth(held) * 100f) + "%.");
            return true;
        }

        /* A note half a second after the wolf rises: whether it is still there, how far away,
         * at what scale, and how many of its parts are switched on and on screen. */
        private static IEnumerator Watch(Character body, Player player)
        {
            // Half a second after the rise, records whether the wolf still exists and what it
            // looks like; it changes nothing.
            yield return new WaitForSeconds(0.5f);
            if (body == null)
            {
                Plugin.Detail("Supporter legendaries: half a second after rising, the Hrodvitnir wolf is already gone.");
                yield break;
            }

            // Counts renderers that are enabled in an active object and, separately, those the
            // camera currently sees.
            var parts = 0;
            var seen = 0;
            foreach (var part in body.GetComponentsInChildren<Renderer>(true))
            {
                if (part.enabled && part.gameObject.activeInHierarchy)
                {
                    parts++;
                }
                if (part.isVisible)
                {
                    seen++;
                }
            }
            // Distance is minus one when the player is gone.
            var reach = player != null ? Vector3.Distance(player.transform.position, body.transform.position) : -1f;
            Plugin.Detail("Supporter legendaries: half a second after rising, the Hrodvitnir wolf is " + (body.gameObject.activeInHierarchy ? "active" : "inactive") + ", " + (body.IsDead() ? "dead" : "at " + Mathf.RoundToInt(body.GetHealth()) + " health") + ", " + reach.ToString("0.0", CultureInfo.InvariantCulture) + " m away, scale " + body.transform.lossyScale.x.ToString("0.00", CultureInfo.InvariantCulture) + ", " + parts + " part(s) switched on and " + seen + " on screen, still held " + (_body == body) + ".");
        }

        /* ---- the rising blast ---- */

        /// <summary>
        /// The blast the wolf's rise throws over the ground: a recoloured ground burst and a jet,
        /// and fire damage with a burn on everything near, pushed away from the ground point.
        /// </summary>
        private static void Erupt(Player player, ItemDrop.ItemData held, Vector3 at, Vector3 facing, FenrirBreath rule)
        {
            // Shows a ground burst and a jet at the blast point, then deals fire damage and a burn
            // to everything near it.
            var ground = LegendKit.Ground(at);
            var reach = rule.BlastOf(held);
            // Effect size follows blast reach over the rule's blast radius, never dividing by less
            // than 0.5; e.g. a reach of 6 with a radius of 4 shows the burst at 1.5 times.
            var burst = reach / Mathf.Max(0.5f, rule.BlastRadius);
            var thrown = LegendFx.Show(rule.Blast, ground, Quaternion.LookRotation(facing), LegendFx.Big(0.8f, 1.2f) * burst, 4f, FxNear.Ground);
            if (thrown != null)
            {
                // The burst is recoloured to the rule's flame; the jet keeps its own colours.
                LegendKit.Repaint(thrown, rule.Flame, rule.Glow);
            }
            LegendFx.Show(rule.Jet, ground + Vector3.up, Quaternion.LookRotation(facing), LegendFx.Big(0.8f, 1.3f) * burst, 3f, FxNear.Ground);

            // Gathers characters within reach of a point one unit above the ground.
            OdinsTwinBlades.Around(player, ground + Vector3.up, reach, Near);
            var caught = 0;
            foreach (var who in Near)
            {
                // The player and dead characters are skipped; everything else in range is struck.
                if (who == null || who == player || who.IsDead())
                {
                    continue;
                }
                var hit = JarlPowers.Of(HitData.DamageType.Fire, LegendKit.Roll(player, held, rule.BlastShare));
                // Pushes at twice the breath's push, outward from the ground point toward each
                // victim's centre.
                JarlPowers.Strike(player, held, who, hit, rule.Push * 2f, 0.8f, who.GetCenterPoint() - ground);
                OdinsTwinBlades.Ail(who, rule.Burn);
                caught++;
            }
            // The shared buffer is emptied so the next caller starts clean.
            Near.Clear();
            Plugin.Detail("Supporter legendaries: Hrodvitnir's rising blast struck " + caught + " foe(s) over " + reach.ToString("0.0", CultureInfo.InvariantCulture) + " m.");
        }

        /* ---- the breath ---- */

        /// <summary>
        /// Recoloured jets along the breath's reach.
        /// </summary>
        private static void Jets(Character body, Vector3 facing, FenrirBreath rule, ItemDrop.ItemData held)
        {
            // Jet size grows from 0.55 to 1.3 with the bow's growth.
            var mouth = Mouth(body, facing, rule);
            var reach = rule.RangeOf(held);
            var scale = Mathf.Lerp(0.55f, 1.3f, rule.Growth(held)) * LegendFx.Big(0.7f, 1.0f);
            var look = Quaternion.LookRotation(facing);
            foreach (var along in Alongs)
            {
                // Jets at 0.3, 0.6 and 0.9 of the range are scaled 0.85, 1.0 and 1.15 times, so
                // the fire widens with distance.
                var made = LegendFx.Show(rule.Jet, mouth + facing * (reach * along), look, scale * (0.7f + along * 0.5f), 1.5f, FxNear.Push);
                if (made != null)
                {
                    LegendKit.Repaint(made, rule.Flame, rule.Glow);
                }
            }
        }

        /* The wolf's mouth for its size. */
        private static Vector3 Mouth(Character body, Vector3 facing, FenrirBreath rule)
        {
            // The mouth grows with the wolf; a Size of 0.5 puts it 0.225 up and 0.275 ahead of the
            // wolf's position.
            return body.transform.position + Vector3.up * (0.45f * rule.Size) + facing * (0.55f * rule.Size);
        }

        private static void Breathe(Player player, ItemDrop.ItemData held)
        {
            var rule = _rule;
            var body = _body;
            // The wolf ends when there is no rule or body, it died, the bow left the hand, its
            // time ran out, or the player is more than LeftBehind away; the log names the first of
            // these that holds.
            if (rule == null || body == null || body.IsDead() || held != _item || Time.time >= _until || Vector3.Distance(player.transform.position, body.transform.position) > LeftBehind)
            {
                Plugin.Detail("Supporter legendaries: the Hrodvitnir wolf goes because " + (rule == null ? "it has no rule" : body == null ? "its body is gone" : body.IsDead() ? "it died" : held != _item ? "the bow left the hand" : Time.time >= _until ? "its time ran out" : "it was left behind") + ".");
                // Passes true only when time ran out while everything else still held.
                Stop(player, rule != null && body != null && !body.IsDead() && held == _item && Time.time >= _until);
                return;
            }

            /* It follows what it tasted while there is something living to turn towards, and keeps
             * facing the way it is going once the prey has gone. */
            var reach0 = rule.RangeOf(_item);
            // Keeps turning toward marked foes up to 1.2 times the breath's range.
            var chase = Prey(player, body.transform.position, reach0 * 1.2f);
            if (chase != null)
            {
                // Turns at a rate of four per second, clamped to at most a full turn in one frame;
                // at 60 frames a second each frame moves about 0.067 of the way.
                _facing = Vector3.Slerp(_facing, JarlPowers.Flat(chase.transform.position - body.transform.position, _facing), Mathf.Clamp01(Time.deltaTime * 4f)).normalized;
            }
            // Rotation is set every frame, with or without prey, since the wolf cannot turn by
            // itself.
            body.transform.rotation = Quaternion.LookRotation(_facing);

            // Turning runs every frame; damage only once per rule.Every seconds.
            if (Time.time < _tickAt)
            {
                return;
            }
            _tickAt = Time.time + rule.Every;
            // Jets show on every other damage tick.
            _jetTick = !_jetTick;

            if (_jetTick)
            {
                Jets(body, _facing, rule, _item);
            }

            /* Fire hits everything in the cone before the mouth, marked foes harder. */
            var mouth = Mouth(body, _facing, rule);
            var range = rule.RangeOf(_item);
            // Half the cone angle is the limit on each side; an angle of 60 lets in targets within
            // 30 degrees of the facing, judged flat so height does not count.
            var fraction = rule.AngleOf(_item) * 0.5f;
            var vigi = Power<MarkedPrey>(_legend, "marked_prey");
            OdinsTwinBlades.Around(player, mouth, range, Near);
            var touched = 0;
            foreach (var who in Near)
            {
                // The wolf and the player are never burned by the breath.
                if (who == body || who == player)
                {
                    continue;
                }
                var to = who.GetCenterPoint() - mouth;
                if (Vector3.Angle(_facing, JarlPowers.Flat(to, _facing)) > fraction)
                {
                    continue;
                }
                // With marked prey on the bow, marked targets take a larger share; e.g. a share of
                // 0.2 with a bonus of 0.5 becomes 0.3.
                var share = rule.Share * (vigi != null && Marked(who) ? 1f + vigi.Bonus : 1f);
                var hit = JarlPowers.Of(HitData.DamageType.Fire, LegendKit.Roll(player, _item, share));
                JarlPowers.Strike(player, _item, who, hit, rule.Push, 0.4f, to);
                OdinsTwinBlades.Ail(who, rule.Burn);
                touched++;
            }
            Near.Clear();
            // Adds this tick's hits to the running count Stop reports.
            _caught += touched;
        }

        internal static void Stop(Player player, bool finished)
        {
            // State is cleared before anything else, so a second call finds no body and returns at
            // once.
            var body = _body;
            var rule = _rule;
            var toward = _facing;
            _body = null;
            _rule = null;
            _item = null;
            _legend = null;
            _until = 0f;
            if (body == null)
            {
                return;
            }

            // The vanish puff and end sound need the rule, and are skipped when it is already
            // gone.
            var at = body.transform.position;
            if (rule != null)
            {
                Send(KindPuff, ZDOID.None, at, toward, LegendFx.Big(0.8f, 1.2f), 4f, rule.Vanish);
                OdinsTwinBlades.Show(rule.End, at);
            }

            /* The wolf is claimed and destroyed across the network. */
            var network = body.GetComponent<ZNetView>();
            // The wolf is removed only through the network scene; this machine claims ownership
            // first when another machine owns it.
            if (network != null && network.IsValid() && ZNetScene.instance != null)
            {
                if (!network.IsOwner())
                {
                    network.ClaimOwnership();
                }
                ZNetScene.instance.Destroy(body.gameObject);
            }

            // Logs the hit count for this wolf and resets it for the next one.
            Plugin.Detail("Supporter legendaries: Hrodvitnir's breath burned " + _caught + " time(s) before the wolf went.");
            _caught = 0;
        }

        /* ---- the sign: a fire name in the world ---- */

        /// <summary>
        /// Crouching and holding the form key writes the sign's text in fire a little way ahead,
        /// seen by every player, once per cooldown.
        /// </summary>
        private static void Show(Player player, FireName sign)
        {
            // Like the wolf's hold: one attempt per press, made once the key has been held for
            // sign.Hold seconds.
            if (_signTried)
            {
                return;
            }

            _signPressed += Time.deltaTime;
            if (_signPressed < sign.Hold)
            {
                return;
            }
            _signTried = true;

            // Within the cooldown, the player is told how long is left, rounded up; e.g. 3.2
            // seconds left shows 4. The attempt is still used up.
            if (Time.time < _signReady)
            {
                LegendKit.Say(player, sign.Rest, Mathf.CeilToInt(_signReady - Time.time));
                return;
            }
            // The cooldown starts when the sign is written, not when the key is released.
            _signReady = Time.time + sign.Cooldown;

            // Flattened facing, falling back to world forward, so the name stands upright ahead of
            // the player.
            var forward = JarlPowers.Flat(player.transform.forward, Vector3.forward);
            var at = player.transform.position + forward * sign.Ahead + Vector3.up * sign.Lift;

            Send(KindName, ZDOID.None, at, forward, sign.Scale, sign.Lasts, sign.Runes ? FireLetters.Runes(sign.Text) : sign.Text, sign);
            // Tells the player the sign was written and logs its key and text.
            LegendKit.Say(player, sign.Said);
            Plugin.Detail("Supporter legendaries: " + (string.IsNullOrEmpty(sign.Key) ? "Hrodvitnir" : sign.Key) + " wrote " + sign.Text + " in fire for " + sign.Lasts.ToString("0.#", CultureInfo.InvariantCulture) + " s.");
        }

        /* Sends a fire to every computer, this one included, or shows it here alone when it
         * cannot be sent. */
        private static void Send(int kind, ZDOID id, Vector3 at, Vector3 dir, float a, float b, string text)
        {
            // Sends without sign fields, so a name arriving this way uses the default name look.
            Send(kind, id, at, dir, a, b, text, null);
        }

        /* A sign's key, tint and glow ride after the rest. */
        private static void Send(int kind, ZDOID id, Vector3 at, Vector3 dir, float a, float b, string text, FireName sign)
        {
            // Order matters: Heard reads kind, id, position, direction, two floats and text in
            // this order, and Signed then reads the optional key, colour and glow.
            var pkg = new ZPackage();
            pkg.Write(kind);
            pkg.Write(id);
            pkg.Write(at);
            pkg.Write(dir);
            pkg.Write(a);
            pkg.Write(b);
            pkg.Write(text ?? "");
            if (sign != null)
            {
                pkg.Write(sign.Key ?? "");
                pkg.Write(new Vector3(sign.Tint.r, sign.Tint.g, sign.Tint.b));
                pkg.Write(sign.Glow);
            }
            // Target 0L sends to everybody; if the routed RPC is missing or throws, the fire is
            // shown only here.
            if (ZRoutedRpc.instance != null)
            {
                try
                {
                    ZRoutedRpc.instance.InvokeRoutedRPC(0L, Call, new object[] { pkg });
                    return;
                }
                catch (Exception error)
                {
                    LegendKit.Warn("the fire did not reach everyone", error);
                }
            }

            // The package is rewound so the local read starts from its first field.
            pkg.SetPos(0);
            Heard(0L, pkg);
        }

        private static void Heard(long sender, ZPackage pkg)
        {
            // When effects are switched off, nothing is read or shown.
            if (pkg == null || LegendFx.Blind)
            {
                return;
            }

            try
            {
                var kind = pkg.ReadInt();
                Plugin.Detail("Supporter legendaries: Hrodvitnir heard fire of kind " + kind + ".");
                var id = pkg.ReadZDOID();
                var at = pkg.ReadVector3();
                var dir = pkg.ReadVector3();
                // Incoming sizes and durations are clamped; e.g. a scale of 8 becomes 5 and a
                // duration of 30 becomes 20.
                var a = Mathf.Clamp(pkg.ReadSingle(), 0.01f, 5f);
                var b = Mathf.Clamp(pkg.ReadSingle(), 0.1f, 20f);
                var text = pkg.ReadString();
                // A zero direction is replaced by world forward, so LookRotation always gets a
                // usable direction.
                if (dir.sqrMagnitude < 0.0001f)
                {
                    dir = Vector3.forward;
                }
                dir.Normalize();

                switch (kind)
                {
                    case KindBreath:
                        // The breath waits for its wolf, so it runs as a coroutine.
                        Supporters.Run(Flames(id, a, b, text));
                        break;

                    case KindName:
                        // Reads the trailing sign fields only for names.
                        Write(text, at, dir, a, b, Signed(pkg));
                        break;

                    case KindPuff:
                        // A puff's text is the effect to show, always recoloured to the same dark
                        // red whoever sent it.
                        var made = LegendFx.Show(text, at, Quaternion.LookRotation(dir), a, b, FxNear.Ground);
                        if (made != null)
                        {
                            LegendKit.Repaint(made, new Color(0.55f, 0.02f, 0.03f, 1f), 1.2f);
                        }
                        break;
                }
            }
            catch (Exception error)
            {
                LegendKit.Warn("the fire could not be read", error);
            }
        }

        /* A sign's look rides after the rest, so a package without one falls back to the default
         * name look, and the glow and colour that come in are clamped. */
        private static FireName Signed(ZPackage pkg)
        {
            // No trailing data means a package without a sign, so the default name look is used;
            // it may be null, and Write then falls back to the default ember and red.
            if (pkg == null || pkg.GetPos() >= pkg.Size())
            {
                return _nameLook;
            }

            var key = pkg.ReadString();
            var rgb = pkg.ReadVector3();
            // Glow is clamped to 0 to 8 and each colour channel to 0 to 1.
            var glow = Mathf.Clamp(pkg.ReadSingle(), 0f, 8f);
            var tone = new Color(Mathf.Clamp01(rgb.x), Mathf.Clamp01(rgb.y), Mathf.Clamp01(rgb.z), 1f);

            FireName held;
            // A known key with the same packed colour uses the local rule, with its ember and
            // sound.
            if (!string.IsNullOrEmpty(key) && Signs.TryGetValue(key, out held) && held != null && LegendKit.Rgb(held.Tint) == LegendKit.Rgb(tone))
            {
                return held;
            }

            /* A sign this computer has no rule for is written in the colour it came with. */
            var shot = new FireName { Key = key ?? "", Tint = tone, Glow = glow, Vault = true };
            // The ember is built as not shipped, so it never becomes the default, and past the
            // look cap the default ember serves.
            shot.Ember = Ember(shot.Look, tone, glow, false);
            Plugin.Detail("Supporter legendaries: a name came in light from " + (string.IsNullOrEmpty(key) ? "a legend this game does not know" : key) + " in a colour this pack does not give it, so it is written in that colour.");
            return shot;
        }

        /* The breath's look, lit on the wolf once this computer finds it, for as long as the
         * breath lasts. When effects are not allowed, only the sound plays. */
        private static IEnumerator Flames(ZDOID id, float scale, float lasts, string sound)
        {
            // Without a breath look or a wolf id, nothing is shown.
            if (_breathLook == null || id.IsNone())
            {
                yield break;
            }

            // Checks every frame for up to two seconds for the wolf to exist on this machine.
            GameObject found = null;
            var give = Time.time + 2f;
            while (found == null && Time.time < give)
            {
                found = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
                if (found == null)
                {
                    yield return null;
                }
            }

            if (found == null)
            {
                Plugin.Detail("Supporter legendaries: the Hrodvitnir breath found no wolf to come out of.");
                yield break;
            }

            var wolf = found.transform;
            // Used to divide the breath's scale, so its world size does not depend on the wolf's;
            // e.g. a wolf at 0.5 with a scale of 1 gets a local scale of 2. The floor of 0.01
            // prevents dividing by zero.
            var owned = Mathf.Max(0.01f, wolf.lossyScale.x);

            // With effects not allowed, only the start sound plays.
            if (!LegendFx.Allow())
            {
                OdinsTwinBlades.Show(sound, wolf.position);
                yield break;
            }

            // Parented to the wolf, so it follows the wolf's turning and is destroyed along with
            // it.
            var made = UnityEngine.Object.Instantiate(_breathLook, wolf);
            if (!made.activeSelf)
            {
                made.SetActive(true);
            }
            // Offset in the wolf's own space, so it shrinks with the wolf.
            made.transform.localPosition = new Vector3(0f, 0.45f, 0.55f);
            made.transform.localRotation = Quaternion.identity;
            made.transform.localScale = Vector3.one * (scale * LegendFx.Big(0.85f, 1.1f) / owned);
            Kindle(made);
            LegendFx.Dim(made);

            Plugin.Detail("Supporter legendaries: the Hrodvitnir breath is lit at scale " + scale.ToString("0.00", CultureInfo.InvariantCulture) + " with " + made.GetComponentsInChildren<ParticleSystem>().Length + " fire system(s).");
            OdinsTwinBlades.Show(sound, wolf.position);
            // Kept half a second past the breath's duration.
            UnityEngine.Object.Destroy(made, lasts + 0.5f);
        }

        /* Switches every particle system on and starts it, giving distance-only emitters a rate
         * over time, softened when the effects are. */
        private static void Kindle(GameObject made)
        {
            // Includes inactive systems and switches them on.
            foreach (var system in made.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (!system.gameObject.activeSelf)
                {
                    system.gameObject.SetActive(true);
                }
                var emission = system.emission;
                emission.enabled = true;
                // A system that emits only over distance would stay empty while standing still, so
                // it gets a rate over time of at least LegendFx.Many(8, 12); e.g. a distance rate
                // of 20 gives 20.
                if (emission.rateOverTimeMultiplier < 1f && emission.rateOverDistanceMultiplier > 0f)
                {
                    emission.rateOverTimeMultiplier = Mathf.Max(LegendFx.Many(8, 12), emission.rateOverDistanceMultiplier);
                }
                // Soft effects cut the rate over time to 0.6 of its value; e.g. 20 becomes 12.
                if (LegendFx.Soft)
                {
                    emission.rateOverTimeMultiplier *= 0.6f;
                }
                // Play(false) starts only this system; its children are started by their own turn
                // in the loop.
                system.Play(false);
            }
        }

        /* The ember particle cap for the effect level. */
        private static int Particles()
        {
            // Light effects allow 2 particles per ember system and tame ones 4.
            switch (LegendFx.Level)
            {
                case FxLevel.Light:
                    return 2;
                case FxLevel.Tame:
                    return 4;
                default:
                    return EmberParticles;
            }
        }

        private static void Write(string text, Vector3 center, Vector3 look, float scale, float lasts, FireName rule)
        {
            // A rule's own ember wins over the default; with no ember at all, or no text, nothing
            // is written.
            var ash = (rule != null && rule.Ember != null) ? rule.Ember : _ember;
            if (ash == null || string.IsNullOrEmpty(text))
            {
                return;
            }
            // A package with no sign look is written in a fixed red.
            var tone = rule != null ? rule.Tint : new Color(1f, 0.1f, 0.04f, 1f);
            /* Two coats: a wider coal coat a little behind, and the iron letters in front, with
             * embers strewn over the four-cornered strokes. */
            var shapes = FireLetters.Shapes(text, 0f, MostShapes);
            // Text that yields no shapes is not written.
            if (shapes.Count == 0)
            {
                return;
            }
            // The coal rim uses the same text widened by RimWidth.
            var rims = FireLetters.Shapes(text, RimWidth, MostShapes);
            // Makes the letters 9 times the scale tall; e.g. a scale of 0.7 with a letter height
            // of 7 gives 0.9 per letter unit and letters 6.3 tall.
            var unit = scale * 9f / FireLetters.Height;
            // Half the text's width and height, subtracted from every point so the name is centred
            // on its root.
            var middle = new Vector2(FireLetters.Width(text), FireLetters.Height) * 0.5f;

            var made = new GameObject("MP_Hrodvitnir_Name");
            made.transform.position = center;
            made.transform.rotation = Quaternion.LookRotation(look);
            // The root faces along the writer's forward, so the coal slab, shifted by RimBack
            // along that axis, sits behind the iron as the writer sees it.
            Part(made, "MP_Hrodvitnir_Coal", Solid(rims, middle, unit, -CoreDepth * 0.5f * unit + RimBack * unit, CoreDepth * 0.5f * unit + RimBack * unit), Coal(tone));
            Part(made, "MP_Hrodvitnir_Iron", Solid(shapes, middle, unit, -CoreDepth * 0.5f * unit, CoreDepth * 0.5f * unit), Iron());

            // The cap comes from the effect level.
            var most = Particles();
            var drawn = 0;
            foreach (var shape in shapes)
            {
                // Only four-cornered strokes get an ember, until the cap of 40 is reached.
                if (shape.Length != 4 || drawn >= MostEmbers)
                {
                    continue;
                }
                // The centre of the four corners, moved into the name's centred frame.
                var anchor = (shape[0] + shape[1] + shape[2] + shape[3]) * 0.25f - middle;

                var spark = UnityEngine.Object.Instantiate(ash, made.transform);
                spark.transform.localPosition = new Vector3(anchor.x * unit, anchor.y * unit, 0f);
                spark.transform.localRotation = Quaternion.identity;
                if (!spark.activeSelf)
                {
                    spark.SetActive(true);
                }
                // Ember size follows letter size within 0.1 to 1.5; a unit of 0.9 gives 2.16,
                // clamped to 1.5.
                spark.transform.localScale = Vector3.one * Mathf.Clamp(unit * 2.4f, 0.1f, 1.5f);
                Kindle(spark);
                // Ember prefabs already hold at most six particles per system, so caps are lowered
                // only when the effect level asks for fewer.
                if (most < EmberParticles)
                {
                    foreach (var system in spark.GetComponentsInChildren<ParticleSystem>())
                    {
                        var main = system.main;
                        main.maxParticles = Mathf.Min(main.maxParticles, most);
                    }
                }
                drawn++;
            }

            var width = FireLetters.Width(text) * unit;
            var core = FxCalm.Calm(made.AddComponent<Light>());
            core.type = LightType.Point;
            core.color = tone;
            // The glow reaches at least 4 units, or 0.8 of the name's width when that is larger.
            core.range = Mathf.Max(4f, width * 0.8f);
            core.intensity = 2f;
            core.shadows = LightShadows.None;
            LegendFx.Dim(made);

            if (rule != null)
            {
                // A name without a rule is written silently.
                OdinsTwinBlades.Show(rule.Sound, center);
            }
            Plugin.Detail("Supporter legendaries: Hrodvitnir cut " + text + " in " + shapes.Count + " iron piece(s) with " + drawn + " ember(s) of " + ash.name + ", " + Vector3.Distance(center, Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : center).ToString("0.0", CultureInfo.InvariantCulture) + " m from you.");
            // Fade removes the name after its duration.
            Supporters.Run(Fade(made, lasts));
        }

        /* One part of the name: a mesh with one material and no shadows. */
        private static void Part(GameObject root, string name, Mesh mesh, Material look)
        {
            // Each part shares its mesh and material; neither casts nor receives shadows.
            var part = new GameObject(name);
            part.transform.SetParent(root.transform, false);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = part.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = look;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        /* The letters as a solid: a fan across each shape for the front and the back, and a quad
         * ring along the outline between them, every vertex coloured white. */
        private static Mesh Solid(List<Vector2[]> shapes, Vector2 middle, float unit, float front, float back)
        {
            // Each point yields two vertices, front at even index and back at odd, so a four-point
            // shape takes 8 vertices.
            var verts = new List<Vector3>(shapes.Count * 16);
            var tris = new List<int>(shapes.Count * 60);
            foreach (var shape in shapes)
            {
                var count = shape.Length;
                var first = verts.Count;
                for (var i = 0; i < count; i++)
                {
                    var p = (shape[i] - middle) * unit;
                    verts.Add(new Vector3(p.x, p.y, front));
                    verts.Add(new Vector3(p.x, p.y, back));
                }

                // Fans out from the first point, which covers a shape that is visible in full from
                // its first point, as convex shapes are. The back face is wound the other way so
                // it faces out.
                for (var i = 1; i < count - 1; i++)
                {
                    tris.Add(first);
                    tris.Add(first + (i + 1) * 2);
                    tris.Add(first + i * 2);

                    tris.Add(first + 1);
                    tris.Add(first + i * 2 + 1);
                    tris.Add(first + (i + 1) * 2 + 1);
                }

                // Joins each outline edge front to back with two triangles, the modulo wrapping
                // the last edge to the first. A square ends with 2 front, 2 back and 8 side
                // triangles.
                for (var i = 0; i < count; i++)
                {
                    var f0 = first + i * 2;
                    var f1 = first + (i + 1) % count * 2;

                    tris.Add(f0);
                    tris.Add(f1);
                    tris.Add(f1 + 1);

                    tris.Add(f0);
                    tris.Add(f1 + 1);
                    tris.Add(f0 + 1);
                }
            }

            var mesh = new Mesh();
            mesh.name = "MP_Hrodvitnir_Letters";
            mesh.SetVertices(verts);
            // White vertex colours, so a shader that multiplies by vertex colour shows the
            // material's colour unchanged.
            var white = new Color[verts.Count];
            for (var i = 0; i < white.Length; i++)
            {
                white[i] = Color.white;
            }
            mesh.colors = white;
            mesh.SetTriangles(tris, 0);
            // Normals and bounds are computed after the triangles are set.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /* One coal material per colour, drawn from both sides; past the cap any kept one serves. */
        private static Material Coal(Color tone)
        {
            // Coal materials are keyed by the packed colour, so colours with the same packed value
            // share one.
            var key = LegendKit.Rgb(tone);
            Material look;
            if (Coals.TryGetValue(key, out look) && look != null)
            {
                return look;
            }

            // At the cap, any kept material is reused; if every kept one is null, a new one is
            // still made.
            if (Coals.Count >= MostLooks)
            {
                foreach (var held in Coals.Values)
                {
                    if (held != null)
                    {
                        return held;
                    }
                }
            }

            look = LegendKit.Energy(tone);
            look.name = "MP_Hrodvitnir_Coal";
            // Drawn before the iron, and from both sides when the shader has a cull setting.
            look.renderQueue = RimQueue;
            if (look.HasProperty("_Cull"))
            {
                look.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            }
            Coals[key] = look;
            return look;
        }

        private static Material Iron()
        {
            if (_iron != null)
            {
                return _iron;
            }

            // Uses the sprite shader, or an internal coloured one when that is not found, coloured
            // as dark iron.
            _iron = new Material(Shader.Find("Sprites/Default") ?? Shader.Find("Hidden/Internal-Colored"));
            _iron.name = "MP_Hrodvitnir_Iron";
            _iron.color = IronColour;
            _iron.renderQueue = IronQueue;
            return _iron;
        }

        /* When the name has lasted, its embers stop emitting, its meshes are hidden and freed,
         * its light is dimmed, and it is gone a moment later. */
        private static IEnumerator Fade(GameObject root, float lasts)
        {
            // Waits out the name's duration; nothing happens if the name is already gone.
            yield return new WaitForSeconds(lasts);
            if (root == null)
            {
                yield break;
            }

            foreach (var system in root.GetComponentsInChildren<ParticleSystem>())
            {
                // Embers stop emitting, but particles already out finish their flight during the
                // last 1.2 seconds.
                system.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
            // Meshes are hidden and freed at once, since each name's meshes are its own.
            foreach (var filter in root.GetComponentsInChildren<MeshFilter>())
            {
                var renderer = filter.GetComponent<MeshRenderer>();
                if (renderer != null)
                {
                    renderer.enabled = false;
                }
                if (filter.sharedMesh != null)
                {
                    UnityEngine.Object.Destroy(filter.sharedMesh);
                }
            }
            // The light dims before the whole root is destroyed 1.2 seconds later.
            var light = root.GetComponent<Light>();
            if (light != null)
            {
                light.intensity = 0.6f;
            }
            UnityEngine.Object.Destroy(root, 1.2f);
        }

        /* ---- the marks ----
         * A blow the local player lands on a foe, while holding a bow with the marked-prey power,
         * marks that foe for a while. */
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "Damage")]
        private static void Struck(Character __instance, HitData hit)
        {
            // Runs after every Character.Damage on this machine; players are never marked, and
            // nothing happens without a local player.
            var player = Player.m_localPlayer;
            if (__instance == null || hit == null || player == null || __instance.IsPlayer())
            {
                return;
            }

            ItemDrop.ItemData held;
            // Marks are made only while the local player's weapon carries the marked-prey power.
            var vigi = Power<MarkedPrey>(Held(player, out held), "marked_prey");
            if (vigi == null)
            {
                return;
            }

            try
            {
                // Only a hit GameAccess.ByLocal credits to the local player, on a foe, leaves a
                // mark.
                if (GameAccess.ByLocal(hit, player) && LegendPowers.Foe(player, __instance))
                {
                    Mark(__instance, vigi);
                }
            }
            catch (Exception error)
            {
                LegendKit.Warn("the prey went unmarked", error);
            }
        }

        /* The blood shaft costs the wielder health when an attack starts without arrows, never
         * the last point of it. */
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static void Bled(Humanoid __instance, bool secondaryAttack, bool __result)
        {
            // Only successful primary attacks are charged, and only while blood draw is on.
            if (!__result || secondaryAttack || !BloodDraw.On)
            {
                return;
            }

            // Only the local player pays.
            var player = __instance as Player;
            if (player == null || player != Player.m_localPlayer)
            {
                return;
            }

            ItemDrop.ItemData held;
            var blood = Power<BloodDraw>(Held(player, out held), "blood_draw");
            // Health is taken only when the bow has no ammo type, which Arm leaves empty for the
            // blood shaft, and the player carries no arrows.
            if (blood == null || held == null || !string.IsNullOrEmpty(held.m_shared.m_ammoType) || blood.Carrying(player))
            {
                return;
            }

            var health = player.GetHealth();
            // Never takes the last point: with 5 health and a cost of 8, 4 is taken and 1 remains;
            // at 1 health or less, nothing is taken.
            var cost = Mathf.Min(blood.Cost, health - 1f);
            if (cost > 0f)
            {
                player.SetHealth(health - cost);
            }
        }

        private static void Mark(Character who, MarkedPrey rule)
        {
            Scent scent;
            // A new mark first drops cold ones; if the rule's limit is still reached, the mark
            // that goes cold soonest is removed.
            if (!Marks.TryGetValue(who, out scent))
            {
                if (Marks.Count >= rule.Most)
                {
                    Prune();
                }
                if (Marks.Count >= rule.Most)
                {
                    Oldest();
                }
                scent = new Scent();
                Marks[who] = scent;
            }

            // Each hit extends the mark from now, whether it is new or not.
            scent.Until = Time.time + rule.Lasts;
            // The look and sound show at most once every 1.5 seconds per character, however fast
            // the hits come.
            if (Time.time - scent.ShownAt < 1.5f)
            {
                return;
            }

            scent.ShownAt = Time.time;
            var at = who.GetCenterPoint();
            OdinsTwinBlades.Show(rule.Look, at);
            OdinsTwinBlades.Show(rule.Sound, at);
        }

        private static void Prune()
        {
            // Collects cold, dead or missing keys first and removes them after the loop.
            Gone.Clear();
            foreach (var entry in Marks)
            {
                if (entry.Key == null || entry.Key.IsDead() || Time.time >= entry.Value.Until)
                {
                    Gone.Add(entry.Key);
                }
            }
            foreach (var who in Gone)
            {
                Marks.Remove(who);
            }
            Gone.Clear();
        }

        private static void Oldest()
        {
            // Finds the mark with the earliest Until; on an empty dictionary nothing is removed.
            Character oldest = null;
            var cold = float.MaxValue;
            foreach (var entry in Marks)
            {
                if (entry.Value.Until < cold)
                {
                    cold = entry.Value.Until;
                    oldest = entry.Key;
                }
            }
            if (cold < float.MaxValue)
            {
                Marks.Remove(oldest);
            }
        }

        /// <summary>
        /// When the local player dies, the wolf goes and every mark is dropped.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "OnDeath", new Type[0])]
        private static void Fallen(Player __instance)
        {
            if (__instance != null && __instance == Player.m_localPlayer)
            {
                Stop(null, false);
                Marks.Clear();
            }
        }

        /// <summary>
        /// Runs before the local player object is destroyed: ends the wolf, drops marks, and
        /// empties the ammo type Arm set.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "OnDestroy")]
        private static void Leaving(Player __instance)
        {
            if (__instance != null && __instance == Player.m_localPlayer)
            {
                Stop(null, false);
                Marks.Clear();
                if (_armed != null)
                {
                    _armed.m_ammoType = "";
                    _armed = null;
                }
            }
        }

        /// <summary>
        /// Listens for the fire sent to every computer.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Game), "Start")]
        private static void Listen()
        {
            // After Game.Start, registers Heard so this machine shows fire sent by any machine;
            // without a routed RPC, nothing is registered.
            if (ZRoutedRpc.instance == null)
            {
                return;
            }
            try
            {
                // A failed registration is logged at debug level, and Send then still shows fire
                // locally when its own send fails.
                ZRoutedRpc.instance.Register<ZPackage>(Call, Heard);
            }
            catch (Exception error)
            {
                Plugin.Log.LogDebug("Supporter legendaries: Hrodvitnir could not listen for its fire: " + error.Message);
            }
        }
    }
}
