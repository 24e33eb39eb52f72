/*
 * Turns configuration into state for three Ridill heart powers, and drives those powers and the
 * heart-seeker and opened powers from the local player's updates and from Harmony hooks into the
 * game. Each HeartClass reads its numbers from a parameter dictionary into a fresh state object,
 * then forwards forge, describe and forget calls to that object. The Ridill class holds the shared
 * static state: the remembered secondary attack, the hold count for the drink, the running drink,
 * cached painted looks and the glow references. Tick advances the running drink and, while a knife
 * with one of these powers is held, the hold-to-drink count and the knife's glow. The hooks
 * remember a secondary attack at its start and cut on its trigger, speed up attack animations by
 * the hearts held, count kills and spill hearts on damage taken. Player.OnSpawned resets all of
 * it.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    // Ridill, and the dragon heart behind it.
    internal sealed class ReginsCutClass : HeartClass
    {
        /// <summary>
        /// The key under which this power's state is stored on a legend; Ridill looks the state up
        /// with this same constant, so both ends change together.
        /// </summary>
        internal const string Key = "regins_cut";

        internal override string Name { get { return Key; } }

        /// <summary>
        /// Each Num call passes the fresh state's own field as the fallback, then the lowest and
        /// highest allowed value; strings go through LegendDefinitions.Str the same way, with no
        /// range.
        /// </summary>
        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            ReginsCut state = new ReginsCut();
            state.Share = Num(p, "share", state.Share, 0f, 4f);
            state.Reach = Num(p, "reach", state.Reach, 1f, 8f);
            state.Angle = Num(p, "angle", state.Angle, 10f, 180f);
            state.Below = Num(p, "below", state.Below, 0.02f, 0.90f);
            state.PerHeart = Num(p, "per_heart", state.PerHeart, 0f, 0.10f);
            state.Execute = Num(p, "execute", state.Execute, 1f, 12f);
            state.Push = Num(p, "push", state.Push, 0f, 400f);
            state.Stagger = Num(p, "stagger", state.Stagger, 0f, 20f);
            state.Cooldown = Num(p, "cooldown", state.Cooldown, 0f, 30f);
            state.Look = LegendDefinitions.Str(p, "look", state.Look);
            state.Sound = LegendDefinitions.Str(p, "sound", state.Sound);
            state.Kill = LegendDefinitions.Str(p, "kill", state.Kill);
            state.KillSound = LegendDefinitions.Str(p, "kill_sound", state.KillSound);
            return state;
        }

        /// <summary>
        /// The state arrives untyped; a null or a state of another type yields an empty string
        /// instead of an exception, and every forward below uses the same guard.
        /// </summary>
        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            ReginsCut cut = state as ReginsCut;
            return cut == null ? "" : cut.Forge(legend);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            ReginsCut cut = state as ReginsCut;
            return cut == null ? "" : cut.Describe(item, legend);
        }
    }

    internal sealed class TakingTheHeartClass : HeartClass
    {
        internal const string Key = "taking_the_heart";

        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            TakingTheHeart state = new TakingTheHeart();
            // Most is read as a whole number from 1 to 8; the others are fractions within their
            // given ranges.
            state.Most = Int(p, "most", state.Most, 1, 8);
            state.Speed = Num(p, "speed", state.Speed, 0f, 0.20f);
            state.Heavy = Num(p, "heavy", state.Heavy, 0.02f, 1f);
            state.Edge = Num(p, "edge", state.Edge, 0f, 1f);
            state.Look = LegendDefinitions.Str(p, "look", state.Look);
            state.Sound = LegendDefinitions.Str(p, "sound", state.Sound);
            state.Spill = LegendDefinitions.Str(p, "spill", state.Spill);
            state.SpillSound = LegendDefinitions.Str(p, "spill_sound", state.SpillSound);
            return state;
        }

        /// <summary>
        /// Only a TakingTheHeart state is told to forget; anything else is ignored.
        /// </summary>
        internal override void Forget(Legend legend, object state)
        {
            TakingTheHeart hearts = state as TakingTheHeart;
            if (hearts != null)
            {
                hearts.Forget();
            }
        }

        /// <summary>
        /// Unlike the other two powers, this one forges from the item's shared data and not from
        /// the legend.
        /// </summary>
        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            TakingTheHeart hearts = state as TakingTheHeart;
            return hearts == null ? "" : hearts.Forge(shared);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            TakingTheHeart hearts = state as TakingTheHeart;
            return hearts == null ? "" : hearts.Describe(item);
        }
    }

    internal sealed class FafnirsBloodClass : HeartClass
    {
        internal const string Key = "fafnirs_blood";

        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            FafnirsBlood state = new FafnirsBlood();
            // Hold is the seconds Drink waits for, and Drink also raises it to at least 0.2,
            // matching the lower bound here.
            state.Hold = Num(p, "hold", state.Hold, 0.2f, 4f);
            // Least is the fewest hearts Drink requires before it counts the hold; Drink treats it
            // as at least 1.
            state.Least = Int(p, "least", state.Least, 1, 8);
            state.Base = Num(p, "base", state.Base, 1f, 30f);
            state.Per = Num(p, "per", state.Per, 0f, 10f);
            state.Radius = Num(p, "radius", state.Radius, 5f, 120f);
            state.Stab = Num(p, "stab", state.Stab, 1f, 6f);
            state.Behind = Num(p, "behind", state.Behind, 1f, 5f);
            state.Stamina = Num(p, "stamina", state.Stamina, 0f, 100f);
            state.Cooldown = Num(p, "cooldown", state.Cooldown, 1f, 300f);
            state.Charge = LegendDefinitions.Str(p, "charge", state.Charge);
            state.Drink = LegendDefinitions.Str(p, "drink", state.Drink);
            state.Roar = LegendDefinitions.Str(p, "roar", state.Roar);
            state.Warn = LegendDefinitions.Str(p, "warn", state.Warn);
            state.Flash = LegendDefinitions.Str(p, "flash", state.Flash);
            return state;
        }

        internal override void Forget(Legend legend, object state)
        {
            FafnirsBlood blood = state as FafnirsBlood;
            if (blood != null)
            {
                blood.Forget();
            }
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            FafnirsBlood blood = state as FafnirsBlood;
            return blood == null ? "" : blood.Forge(legend);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            FafnirsBlood blood = state as FafnirsBlood;
            return blood == null ? "" : blood.Describe(item);
        }
    }

    /// <summary>
    /// Every hook first asks Mine whether the local player holds a legend with one of the five
    /// Ridill powers, and it touches that legend's power states only after that check.
    /// </summary>
    [HarmonyPatch]
    internal static class Ridill
    {
        internal const string Prefab = "MP_Legend_Ridill";
        internal const string KnifeTail = "_Knife";
        internal const string NotchMark = "HeartNotch";

        // The signature colours, not the knife's tint.
        internal static readonly Color Heart = new Color(0.82f, 0.05f, 0.04f, 1f);
        internal static readonly Color Oil = new Color(0.46f, 0.12f, 0.20f, 1f);
        internal static readonly Color Warned = new Color(1f, 0.82f, 0.42f, 1f);

        /// <summary>
        /// Created on first need and marked to survive scene loads, so the painted copies under it
        /// stay valid across loads.
        /// </summary>
        private static GameObject _shelf;
        /// <summary>
        /// The attack that began as a secondary, held by reference from StartAttack until its
        /// trigger so that Trigger can tell it apart. It is cleared on that trigger and on spawn.
        /// </summary>
        private static Attack _secondary;

        // Drinking measures how long the key has been held.
        private static float _keyHeld;
        /// <summary>
        /// Each message is said once per hold: a flag is set when its message is said and cleared
        /// whenever the hold resets.
        /// </summary>
        private static bool _saidReady;
        private static bool _saidEmpty;
        /// <summary>
        /// Set by Drinking; Wet and Tells also read it, so the extra pulse and the warnings happen
        /// only while it is running.
        /// </summary>
        private static FafnirsBlood _drinking;

        // Pierce, with a bite of the legend's element on top.
        internal static HitData.DamageTypes Point(Legend legend, float amount)
        {
            // Example: amount 50 gives 50 pierce plus Round(6) = 6 of the legend's element. Amount
            // 4 gives a bite of Round(0.48) = 0, so nothing is added. For a Slash legend the bite
            // is swapped for empty damage, which leaves pure pierce.
            HitData.DamageTypes types = new HitData.DamageTypes();
            types.m_pierce = amount;
            float bite = Mathf.Round(amount * 0.12f);
            if (legend != null && bite > 0f)
            {
                HitData.DamageTypes more = LegendKit.Bite(legend.Element, bite);
                if (legend.Element == HitData.DamageType.Slash)
                {
                    more = new HitData.DamageTypes();
                }
                types.Add(more);
            }
            return types;
        }

        internal static Vector3 Middle(Player player)
        {
            if (player == null)
            {
                // A missing player gives the world origin, not null, so callers always get a
                // position.
                return Vector3.zero;
            }
            return player.GetCenterPoint() + Vector3.up * 0.2f;
        }

        internal static void Show(string look, Vector3 at)
        {
            // Color.clear has zero alpha, which makes Tinted hand back the unpainted prefab.
            Show(look, at, 1f, Color.clear);
        }

        internal static void Show(string look, Vector3 at, float scale, Color tone)
        {
            if (string.IsNullOrEmpty(look))
            {
                return;
            }
            GameObject pulse = Tinted(look, tone);
            if (pulse != null)
            {
                LegendFx.Show(pulse, at, Quaternion.identity, scale, 6f, FxNear.Push);
            }
        }

        // The look is painted in `tone` and shown at the hand.
        internal static void Hand(string look, Vector3 at, Color tone)
        {
            if (string.IsNullOrEmpty(look))
            {
                return;
            }
            GameObject pulse = Tinted(look, tone);
            if (pulse != null)
            {
                LegendFx.Show(pulse, at, Quaternion.identity, 1f, 1f, FxNear.Hand);
            }
        }

        // The breath and the shot are painted before they play, so the look's own
        // colour never shows through. One painted copy per colour, kept on a shelf
        // that is always inactive. Looks that carry a networked object come out
        // untouched.
        private static GameObject Tinted(string look, Color tone)
        {
            // Falls back to the raw prefab, with no copy made, when the look is unknown (null),
            // when the tone's alpha is zero, or when LegendFx.Heard is true for it.
            GameObject prefab = PrefabManager.Instance.GetPrefab(look);
            if (prefab == null || tone.a <= 0f || LegendFx.Heard(look))
            {
                return prefab;
            }
            LookKey key = new LookKey(look, tone);
            GameObject shown;
            // The null test catches a cached copy that Unity has destroyed since; such a copy is
            // rebuilt and stored again.
            if (Painted.TryGetValue(key, out shown) && shown != null)
            {
                return shown;
            }
            bool networked;
            // Whether a look holds a ZNetView anywhere, inactive children included, is worked out
            // once per name and cached.
            if (!Networked.TryGetValue(look, out networked))
            {
                networked = prefab.GetComponentInChildren<ZNetView>(true) != null;
                Networked[look] = networked;
            }
            if (networked)
            {
                return prefab;
            }
            if (_shelf == null)
            {
                _shelf = new GameObject("MP_RidillShelf");
                _shelf.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_shelf);
            }
            // Made as a child of the inactive shelf, so the copy starts inactive in the hierarchy;
            // its name is set back to the prefab's because Instantiate adds "(Clone)".
            shown = UnityEngine.Object.Instantiate<GameObject>(prefab, _shelf.transform, false);
            shown.name = prefab.name;
            // Area-of-effect components are removed at once with DestroyImmediate, since the copy
            // is painted and returned in this same call, so the copy carries no Aoe.
            Aoe[] aoes = shown.GetComponentsInChildren<Aoe>(true);
            for (int i = 0; i < aoes.Length; i++)
            {
                UnityEngine.Object.DestroyImmediate(aoes[i]);
            }
            LegendKit.Paint(shown, tone, 2.4f, 0f);
            // Lights, inactive ones included, take the tone directly so they match the painted
            // look.
            Light[] lights = shown.GetComponentsInChildren<Light>(true);
            for (int i = 0; i < lights.Length; i++)
            {
                lights[i].color = tone;
            }
            // Stored under look and tone together, so the same look in two colours keeps two
            // copies.
            Painted[key] = shown;
            return shown;
        }

        // Every look of the knife's powers is painted in the heart colour ahead of time.
        internal static void Warm(Legend legend)
        {
            // The selector returns the heart colour for states of the five Ridill powers and null
            // for any other power; Build, the delegate over Tinted, makes the painted copies.
            LegendWarm.Looks(legend, state =>
            {
                if (!(state is HeartSeeker) && !(state is RidillOpened) && !(state is ReginsCut)
                    && !(state is TakingTheHeart) && !(state is FafnirsBlood))
                {
                    return null;
                }
                return Heart;
            }, Build);
        }

        // The thrown shot wears the knife's own model, spinning, in place of its
        // own meshes.
        internal static bool Reclothe(GameObject shot, Legend legend, float spin)
        {
            // Returns false and leaves the shot's own meshes alone when either argument is null or
            // the legend's model cannot be found.
            if (shot == null || legend == null)
            {
                return false;
            }
            // An existing RidillSpin child means the shot was already reclothed, so a repeat call
            // adds no second knife.
            if (shot.transform.Find("RidillSpin") != null)
            {
                return true;
            }
            GameObject model = SupporterLegendaries.ModelOf(legend.ModelBundle, legend.Model);
            if (model == null)
            {
                return false;
            }
            // Only MeshRenderers are switched off; other renderer types on the shot, such as
            // particle or skinned renderers, keep drawing.
            foreach (MeshRenderer one in shot.GetComponentsInChildren<MeshRenderer>(true))
            {
                one.enabled = false;
            }
            GameObject spinner = new GameObject("RidillSpin");
            spinner.transform.SetParent(shot.transform, false);
            spinner.transform.localPosition = Vector3.zero;
            spinner.transform.localRotation = Quaternion.identity;
            // The spinner carries the RidillSpin component and the knife sits under it, set 0.19
            // back along its forward axis, so turning the spinner turns the knife.
            spinner.AddComponent<RidillSpin>().Rate = spin;
            GameObject knife = UnityEngine.Object.Instantiate<GameObject>(model, spinner.transform, false);
            knife.name = legend.Model;
            knife.transform.localPosition = new Vector3(0f, 0f, -0.19f);
            knife.transform.localRotation = Quaternion.identity;
            knife.transform.localScale = Vector3.one;
            // Every part takes the shot's layer, and a part named exactly "sash" is hidden.
            foreach (Transform part in knife.GetComponentsInChildren<Transform>(true))
            {
                part.gameObject.layer = shot.layer;
                if (part.name == "sash")
                {
                    part.gameObject.SetActive(false);
                }
            }
            // Colliders on the model are removed immediately, so the visual knife adds no
            // collision of its own to the shot.
            foreach (Collider one in knife.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(one);
            }
            return true;
        }

        // The closest-to-death creature in a cone off the point, or null.
        internal static Character Weakest(Player player, Vector3 from, Vector3 aim, float range, float cone)
        {
            List<Character> hit = new List<Character>(24);
            // The search sphere is centred on the point with the full reach as its radius, so it
            // covers the whole cone at any angle: range 4 gives a sphere of radius 4.
            OdinsTwinBlades.Around(player, from, range, hit);
            // worst starts at 2, above a full health fraction of 1, so the first creature that
            // passes the cone test always becomes the first pick.
            Character best = null;
            float worst = 2f;
            float distance = float.MaxValue;
            for (int i = 0; i < hit.Count; i++)
            {
                Character one = hit[i];
                Vector3 toward = one.GetCenterPoint() - from;
                float far = toward.magnitude;
                // Creatures farther than range, closer than 0.5, or more than cone degrees off the
                // aim are skipped; cone is measured from the aim line, so cone 30 covers a
                // 60-degree wedge.
                if (far > range || far < 0.5f || Vector3.Angle(aim, toward) > cone)
                {
                    continue;
                }
                float hp = one.GetHealthPercentage();
                // Lower health wins, and health within 0.001 of the best is a tie that the nearer
                // creature wins. Example: 0.30 at 3 m is taken first, then 0.3005 at 2 m replaces
                // it as the nearer tie.
                if (hp < worst - 0.001f || (Mathf.Abs(hp - worst) <= 0.001f && far < distance))
                {
                    worst = hp;
                    distance = far;
                    best = one;
                }
            }
            return best;
        }

        // The state of one power, kept on the legend itself.
        private static T Power<T>(Legend legend, string name) where T : class
        {
            return LegendLibrary.StateOf<T>(legend, name);
        }

        internal static TakingTheHeart HeartsOf(Legend legend)
        {
            return Power<TakingTheHeart>(legend, TakingTheHeartClass.Key);
        }

        internal static RidillOpened OpenedOf(Legend legend)
        {
            // The opened power has no class key here; it is looked up under the literal "opened",
            // as in Mine and Woke.
            return Power<RidillOpened>(legend, "opened");
        }

        // The drink outlives the knife: it keeps ticking after the knife is put away.
        internal static void Drinking(FafnirsBlood blood)
        {
            // Whatever is stored here is ticked by every Tick while a local player exists, until
            // OnSpawned clears it.
            _drinking = blood;
        }

        /// <summary>
        /// True only for the local player holding a weapon whose legend carries at least one of the
        /// five Ridill powers. On a false return held and legend may still be filled, so callers
        /// ignore them then.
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
            legend = held == null ? null : SupporterLegendaries.Of(held);
            if (legend == null)
            {
                return false;
            }
            return Power<HeartSeeker>(legend, "heart_seeker") != null
                || Power<RidillOpened>(legend, "opened") != null
                || Power<ReginsCut>(legend, ReginsCutClass.Key) != null
                || Power<TakingTheHeart>(legend, TakingTheHeartClass.Key) != null
                || Power<FafnirsBlood>(legend, FafnirsBloodClass.Key) != null;
        }

        /// <summary>
        /// The drink and the held-knife work sit in separate try blocks, so a failure in one is
        /// logged and the other still runs.
        /// </summary>
        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            try
            {
                // The drink ticks whether or not the knife is still held.
                if (_drinking != null)
                {
                    _drinking.Tick(player);
                }
            }
            catch (Exception error)
            {
                LegendKit.Warn("the dragon's blood went sour", error);
            }
            ItemDrop.ItemData held;
            Legend legend;
            if (!Mine(player, out held, out legend))
            {
                // Without the knife in hand, the hold count and both messages reset and the glow
                // references are dropped, so the next draw starts fresh.
                _keyHeld = 0f;
                _saidReady = false;
                _saidEmpty = false;
                Unlit();
                return;
            }
            try
            {
                HeartSeeker heart = Power<HeartSeeker>(legend, "heart_seeker");
                if (heart != null)
                {
                    heart.Tick(player);
                }
                Drink(player, held, legend);
                Wet(player, held, legend);
            }
            catch (Exception error)
            {
                LegendKit.Warn("the heart knife lost its count", error);
            }
        }

        /// <summary>
        /// Counts how long the drink has been held and pours it once the count reaches Hold.
        /// Example with Hold 1.5: the rising message comes at 0.75 s and the pour at 1.5 s, after
        /// which the count restarts from zero.
        /// </summary>
        private static void Drink(Player player, ItemDrop.ItemData held, Legend legend)
        {
            FafnirsBlood blood = Power<FafnirsBlood>(legend, FafnirsBloodClass.Key);
            if (blood == null)
            {
                _keyHeld = 0f;
                return;
            }
            // ready means the player is free to act; it goes to LegendHold.Gate with the drink's
            // own readiness, and a false gate resets the count and both messages.
            bool ready = !player.IsDead() && !player.InAttack() && !player.IsSwimming()
                && !player.IsTeleporting() && !player.IsStaggering() && !LegendKit.Busy(player);
            if (!LegendHold.Gate(player, "Ridill", ready, blood.Ready && !blood.Running, null))
            {
                _keyHeld = 0f;
                _saidReady = false;
                _saidEmpty = false;
                return;
            }
            TakingTheHeart hearts = HeartsOf(legend);
            // With fewer hearts than Least, and never fewer than one, the count stays at zero, and
            // the empty message is said once until the hold resets.
            if (hearts == null || hearts.Held < Mathf.Max(1, blood.Least))
            {
                if (!_saidEmpty)
                {
                    _saidEmpty = true;
                    LegendKit.Say(player, "legend_ridill_blood_none");
                }
                _keyHeld = 0f;
                return;
            }
            _keyHeld += Time.deltaTime;
            blood.Hum(player, _keyHeld);
            float wanted = Mathf.Max(0.2f, blood.Hold);
            if (!_saidReady && _keyHeld >= wanted * 0.5f)
            {
                _saidReady = true;
                LegendKit.Say(player, "legend_ridill_blood_rising");
            }
            if (_keyHeld < wanted)
            {
                return;
            }
            _keyHeld = 0f;
            _saidReady = false;
            // Loose reports whether the drink was poured; LegendHold.Loosed hears either result,
            // but a charge is spent only on a pour.
            bool poured = blood.Loose(player, held, legend);
            LegendHold.Loosed("Ridill", poured);
            if (poured)
            {
                LegendCharge.Spend();
            }
        }

        // Lights the held knife: it glows with its growth and its hearts, pulses
        // harder while the blood is drawn, and the notch burns with the heart count.
        private static void Wet(Player player, ItemDrop.ItemData held, Legend legend)
        {
            // Repaints at most once every 0.2 s; calls in between return at once.
            if (Time.time - _paintedAt < 0.2f)
            {
                return;
            }
            _paintedAt = Time.time;
            VisEquipment gear = player.GetComponent<VisEquipment>();
            // The visible knife is the right-hand item instance; without one, the cached
            // references are dropped.
            GameObject copy = gear != null && RightShown != null ? RightShown(gear) : null;
            if (copy == null)
            {
                Unlit();
                return;
            }
            // A different instance means the cached renderer and light belong to another object,
            // so both are found again. The renderer is the first MeshRenderer named "model" under
            // the legend's model, or under the whole copy if that model is not found; the light is
            // a new point light on the notch.
            if (copy != _worn)
            {
                _worn = copy;
                _skin = null;
                _notch = null;
                Transform look = Find(copy.transform, legend.Model);
                foreach (Renderer one in (look != null ? look : copy.transform).GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (one != null && one.gameObject.name == "model")
                    {
                        _skin = one;
                        break;
                    }
                }
                Transform notch = Find(copy.transform, NotchMark);
                if (notch != null)
                {
                    // The light starts dark; its intensity is set below from the heart count.
                    _notch = FxCalm.Calm(notch.gameObject.AddComponent<Light>());
                    _notch.type = LightType.Point;
                    _notch.color = Heart;
                    _notch.range = 0.45f;
                    _notch.intensity = 0f;
                    _notch.shadows = LightShadows.None;
                }
            }
            TakingTheHeart hearts = HeartsOf(legend);
            // ratio is hearts held over the cap, or 0 without the hearts power. glint swings
            // between 0.6 and 1.0 and beats faster with more hearts. Example: 3 of 6 hearts gives
            // ratio 0.5, a beat of 7 radians per second, and a notch intensity of 1.4 times glint,
            // so 0.84 to 1.4.
            float ratio = hearts != null ? (float)hearts.Held / hearts.Cap : 0f;
            float level = LegendGrowth.Grown(held);
            float glint = 0.8f + 0.2f * Mathf.Sin(Time.time * (4f + 6f * ratio));
            if (_notch != null)
            {
                _notch.intensity = ratio <= 0f ? 0f : (0.35f + 2.1f * ratio) * glint;
            }
            if (_skin == null)
            {
                return;
            }
            // Lit is used when it has any alpha; otherwise the halo colour is used.
            Color tint = legend.Lit.a > 0f ? legend.Lit : legend.HaloColour;
            // Example: growth level 0.5 and ratio 0.5 give 0.25 + 0.95 + 0.35 = 1.55, plus up to
            // 0.8 more while the drink runs.
            float glow = 0.25f + 1.9f * level + 0.7f * ratio;
            if (_drinking != null && _drinking.Running)
            {
                glow += 0.8f * glint;
            }
            // The block is reused and is first filled from the renderer, so other overrides
            // survive; only the emission colour changes, and the shared material is left
            // untouched.
            _block = _block ?? new MaterialPropertyBlock();
            _skin.GetPropertyBlock(_block);
            _block.SetColor(EmissionId, FxCalm.Emit(tint * 0.6f * glow * legend.Glow, _skin.sharedMaterial));
            _skin.SetPropertyBlock(_block);
        }

        /// <summary>
        /// Only forgets the cached objects; the next Wet finds them again on whichever copy is
        /// held.
        /// </summary>
        private static void Unlit()
        {
            _worn = null;
            _skin = null;
            _notch = null;
        }

        /// <summary>
        /// Depth-first search that checks the root itself first and returns the first match; a null
        /// root or an empty name gives null.
        /// </summary>
        private static Transform Find(Transform under, string name)
        {
            if (under == null || string.IsNullOrEmpty(name))
            {
                return null;
            }
            if (under.name == name)
            {
                return under;
            }
            for (int i = 0; i < under.childCount; i++)
            {
                Transform hit = Find(under.GetChild(i), name);
                if (hit != null)
                {
                    return hit;
                }
            }
            return null;
        }

        /// <summary>
        /// Animation triggers matched whole, ignoring case, that Quick never treats as a tell.
        /// </summary>
        private static readonly HashSet<string> Quiet = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "hit", "gethit", "eat", "consume", "jump", "dodge", "wakeup", "death", "die",
            "interact", "land", "flinch", "knockdown", "block", "blocking", "alert", "idle"
        };
        /// <summary>
        /// Fragments that rule a trigger out wherever they appear in it.
        /// </summary>
        private static readonly string[] QuietParts = { "stagger", "emote", "equip", "sleep" };

        /// <summary>
        /// Examples: "attack_bite" passes; "Idle" fails through the set despite its case;
        /// "stagger_fwd" fails through a fragment; null or empty fails.
        /// </summary>
        internal static bool Quick(string trigger)
        {
            if (string.IsNullOrEmpty(trigger))
            {
                return false;
            }
            if (Quiet.Contains(trigger))
            {
                return false;
            }
            string low = trigger.ToLowerInvariant();
            foreach (string part in QuietParts)
            {
                if (low.Contains(part))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Acts only when StartAttack reported a start. A secondary attack is remembered for
        /// Trigger, and with hearts held the animator runs at Quicker from the attack's start.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), "StartAttack", new Type[] { typeof(Character), typeof(bool) })]
        private static void Begun(Humanoid __instance, bool secondaryAttack, bool __result)
        {
            if (!__result || CurrentAttack == null)
            {
                return;
            }
            Legend legend;
            ItemDrop.ItemData held;
            if (!Mine(__instance, out held, out legend))
            {
                return;
            }
            if (secondaryAttack)
            {
                _secondary = CurrentAttack(__instance);
            }
            TakingTheHeart hearts = HeartsOf(legend);
            if (hearts == null || hearts.Held <= 0)
            {
                return;
            }
            if (AnimBody == null)
            {
                return;
            }
            CharacterAnimEvent chars = __instance.GetComponentInChildren<CharacterAnimEvent>();
            Animator body = chars != null ? AnimBody(chars) : null;
            if (body != null)
            {
                body.speed = hearts.Quicker;
            }
        }

        /// <summary>
        /// Speed is handed a scale for the animator; this postfix replaces the result with that
        /// scale times Quicker, only for the local player mid-attack with hearts held. Example:
        /// scale 1.2 and Quicker 1.1 give 1.32.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(CharacterAnimEvent), "Speed")]
        private static void Hurried(CharacterAnimEvent __instance, float speedScale)
        {
            if (__instance == null || AnimOwner == null || AnimBody == null)
            {
                return;
            }
            Character wearer = AnimOwner(__instance);
            if (wearer == null || wearer != Player.m_localPlayer || !wearer.InAttack())
            {
                return;
            }
            Legend legend;
            ItemDrop.ItemData held;
            if (!Mine(wearer as Humanoid, out held, out legend))
            {
                return;
            }
            TakingTheHeart hearts = HeartsOf(legend);
            Animator body = AnimBody(__instance);
            if (hearts != null && hearts.Held > 0 && body != null)
            {
                body.speed = speedScale * hearts.Quicker;
            }
        }

        /// <summary>
        /// Runs before an attack's trigger; attacks by anyone else, or from a weapon other than the
        /// held one, are ignored.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
        private static void Trigger(Attack __instance)
        {
            if (__instance == null || AttackOwner == null || AttackWeapon == null)
            {
                return;
            }
            Humanoid who = AttackOwner(__instance);
            ItemDrop.ItemData held;
            Legend legend;
            if (who == null || who != Player.m_localPlayer || !Mine(who, out held, out legend))
            {
                return;
            }
            if (AttackWeapon(__instance) != held)
            {
                return;
            }
            Player player = who as Player;
            try
            {
                // The remembered secondary is matched by reference and cleared at once, so it
                // fires Regin's cut once and never also the heart seeker.
                if (__instance == _secondary)
                {
                    _secondary = null;
                    ReginsCut cut = Power<ReginsCut>(legend, ReginsCutClass.Key);
                    if (cut != null)
                    {
                        cut.Cut(player, held, legend);
                    }
                    return;
                }
                // Projectile attacks get no heart-seeker throw; every other primary attack looses
                // it.
                if (__instance.m_attackType == Attack.AttackType.Projectile)
                {
                    return;
                }
                HeartSeeker heart = Power<HeartSeeker>(legend, "heart_seeker");
                if (heart != null)
                {
                    heart.Loose(player, held, legend);
                }
            }
            catch (Exception error)
            {
                LegendKit.Warn("the heart knife would not throw", error);
            }
        }

        /// <summary>
        /// Through __state the prefix tells the postfix whether to look for a kill: only for a
        /// living non-player target with health left, hit by the local player holding the knife.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "Damage")]
        private static void Weigh(Character __instance, HitData hit, out bool __state)
        {
            __state = false;
            if (__instance == null || hit == null || __instance.IsPlayer() || __instance.IsDead())
            {
                return;
            }
            Player player = Player.m_localPlayer;
            Legend legend;
            ItemDrop.ItemData held;
            if (player == null || !GameAccess.ByLocal(hit, player) || __instance.GetHealth() <= 0f || !Mine(player, out held, out legend))
            {
                return;
            }
            // Set before Weigh runs, so an error inside Weigh still lets the postfix count the
            // kill.
            __state = true;
            try
            {
                FafnirsBlood blood = Power<FafnirsBlood>(legend, FafnirsBloodClass.Key);
                if (blood != null)
                {
                    // Fafnir's blood sees the hit before Damage applies it.
                    blood.Weigh(__instance, hit);
                }
            }
            catch (Exception error)
            {
                LegendKit.Warn("the dragon's blood missed a heartbeat", error);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "Damage")]
        private static void Landed(Character __instance, HitData hit, bool __state)
        {
            // Acts only on a hit the prefix marked whose target now has zero health or less; the
            // prefix required health above zero, so this hit took it there.
            if (!__state || __instance == null || hit == null || __instance.GetHealth() > 0f)
            {
                return;
            }
            Player player = Player.m_localPlayer;
            Legend legend;
            ItemDrop.ItemData held;
            if (!Mine(player, out held, out legend))
            {
                return;
            }
            try
            {
                TakingTheHeart hearts = HeartsOf(legend);
                if (hearts != null)
                {
                    // Every such kill hands a heart to the hearts power.
                    hearts.Take(player);
                }
                // A backstab is recognised by the target's backstab time equalling this frame's
                // time. A ranged hit with a collider counts as a projectile kill, and either one
                // opens the burst.
                bool backstab = BackstabAt != null && Mathf.Approximately(BackstabAt(__instance), Time.time);
                bool projectile = hit.m_ranged && hit.m_hitCollider != null;
                if (backstab || projectile)
                {
                    RidillOpened opened = OpenedOf(legend);
                    if (opened != null)
                    {
                        opened.Burst(player, held, legend, __instance);
                    }
                }
            }
            catch (Exception error)
            {
                LegendKit.Warn("the heart knife lost a heart", error);
            }
        }

        // The local player's health before and after a hit, so the hearts can spill.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static void Bracing(Character __instance, out float __state)
        {
            // -1 marks that no health was recorded, which the postfix checks before doing
            // anything.
            __state = -1f;
            if (__instance != null && __instance == Player.m_localPlayer)
            {
                __state = __instance.GetHealth();
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static void Taken(Character __instance, float __state)
        {
            if (__state < 0f || __instance == null || __instance != Player.m_localPlayer)
            {
                return;
            }
            // Only a real loss spills hearts; healing, or a hit that took nothing, gives zero or
            // less. Example: 80 before and 62 after passes 18 to Struck.
            float lost = __state - __instance.GetHealth();
            Legend legend;
            ItemDrop.ItemData held;
            if (lost <= 0f || !Mine(__instance as Humanoid, out held, out legend))
            {
                return;
            }
            try
            {
                TakingTheHeart hearts = HeartsOf(legend);
                if (hearts != null)
                {
                    hearts.Struck(__instance as Player, lost);
                }
            }
            catch (Exception error)
            {
                LegendKit.Warn("the hearts would not spill", error);
            }
        }

        // While the blood is drawn, a quick animation trigger on a watched creature
        // warns the player.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZSyncAnimation), "RPC_SetTrigger")]
        private static void Tells(ZSyncAnimation __instance, string name)
        {
            // Works only while a drink runs and the trigger is quick, on a non-player creature
            // that RidillSight is watching; it then warns the player and tells the drink it heard
            // that creature.
            if (_drinking == null || !_drinking.Running || __instance == null || !Quick(name))
            {
                return;
            }
            try
            {
                Character who = __instance.GetComponent<Character>();
                if (who == null || who.IsPlayer() || !RidillSight.Watching(who))
                {
                    return;
                }
                RidillSight.Warn(who);
                _drinking.Heard(who);
            }
            catch (Exception error)
            {
                LegendKit.Warn("the birds said nothing", error);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static void Woke()
        {
            // Runs after the player spawns and resets the remembered attack, the hold count, both
            // messages, the drink, the sight and the glow.
            _secondary = null;
            _keyHeld = 0f;
            _saidReady = false;
            _saidEmpty = false;
            // A death or a reconnect ends the drink.
            _drinking = null;
            RidillSight.Close();
            Unlit();
            // The Ridill powers on every legend forget their state, not just those on the held
            // one.
            foreach (Legend lineage in SupporterLegendaries.All)
            {
                HeartSeeker heart = Power<HeartSeeker>(lineage, "heart_seeker");
                if (heart != null)
                {
                    heart.Forget();
                }
                RidillOpened opened = Power<RidillOpened>(lineage, "opened");
                if (opened != null)
                {
                    opened.Forget();
                }
                TakingTheHeart taken = Power<TakingTheHeart>(legend: lineage, name: TakingTheHeartClass.Key);
                if (taken != null)
                {
                    taken.Forget();
                }
                FafnirsBlood blood = Power<FafnirsBlood>(legend: lineage, name: FafnirsBloodClass.Key);
                if (blood != null)
                {
                    blood.Forget();
                }
            }
        }

        /// <summary>
        /// Game fields read through field references; every use tests its reference for null first
        /// and skips its work when it is null.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<Attack, Humanoid> AttackOwner = SafeAccess.FieldRef<Attack, Humanoid>("m_character");
        private static readonly HarmonyLib.AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackWeapon = SafeAccess.FieldRef<Attack, ItemDrop.ItemData>("m_weapon");
        private static readonly HarmonyLib.AccessTools.FieldRef<Humanoid, Attack> CurrentAttack = SafeAccess.FieldRef<Humanoid, Attack>("m_currentAttack");
        private static readonly HarmonyLib.AccessTools.FieldRef<Character, float> BackstabAt = SafeAccess.FieldRef<Character, float>("m_backstabTime");
        private static readonly HarmonyLib.AccessTools.FieldRef<CharacterAnimEvent, Character> AnimOwner = SafeAccess.FieldRef<CharacterAnimEvent, Character>("m_character");
        private static readonly HarmonyLib.AccessTools.FieldRef<CharacterAnimEvent, Animator> AnimBody = SafeAccess.FieldRef<CharacterAnimEvent, Animator>("m_animator");
        private static readonly HarmonyLib.AccessTools.FieldRef<VisEquipment, GameObject> RightShown = SafeAccess.FieldRef<VisEquipment, GameObject>("m_rightItemInstance");

        /// <summary>
        /// Painted copies keyed by look and tone, all living under the shelf.
        /// </summary>
        private static readonly Dictionary<LookKey, GameObject> Painted = new Dictionary<LookKey, GameObject>();
        /// <summary>
        /// Whether each look name carries a ZNetView, cached by exact name.
        /// </summary>
        private static readonly Dictionary<string, bool> Networked = new Dictionary<string, bool>(StringComparer.Ordinal);
        /// <summary>
        /// Tinted as a delegate, handed to LegendWarm by Warm.
        /// </summary>
        private static readonly Func<string, Color, GameObject> Build = Tinted;
        /// <summary>
        /// The emission property id, resolved once for every repaint.
        /// </summary>
        private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");
        /// <summary>
        /// Time of the last Wet repaint, used for the 0.2 s limit.
        /// </summary>
        private static float _paintedAt;
        /// <summary>
        /// The knife copy whose renderer and light are cached; a different copy starts a new
        /// search.
        /// </summary>
        private static GameObject _worn;
        private static Renderer _skin;
        private static Light _notch;
        private static MaterialPropertyBlock _block;
    }
}
