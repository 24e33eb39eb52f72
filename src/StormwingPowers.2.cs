using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    /// <summary>
    /// Stormwing's Aegis: the winged round shield.
    ///
    /// It gathers a charge of lightning. Blocks fill the bar, and a perfect parry fills it
    /// by more. When the bar is full it is held, shown above the hud, and the next fitting
    /// block looses it: the Eye of the Storm on a perfect parry, otherwise a thunderclap,
    /// which from the fourth stage also drops a Storm Nova and raises the Aegis of the Pack.
    ///
    /// A perfect parry loosens Feathers on its own, quick blocks in a row throw Rolling
    /// Thunder, and attacking while blocking beats the wings and drives the wielder forward.
    /// Each power opens at its own stage of the shield's growth.
    /// </summary>
    [HarmonyPatch]
    internal static class StormwingPowers
    {
        /// <summary>How soon after the block began a hit still counts as a perfect parry.</summary>
        private const float ParryWindow = 0.25f;

        /// <summary>
        /// Kept between one volley of Feathers and the next, so that a run of hits does not
        /// loose them once per hit.
        /// </summary>
        private const float FeatherRest = 0.5f;

        /// <summary>The bar's width, height and distance from the bottom of the screen.</summary>
        private const float BarWide = 190f;
        private const float BarTall = 12f;
        private const float BarLift = 210f;

        /// <summary>Tells a struck block apart from a dropped one, and resets each hit received.</summary>
        private static bool _blockedNow;

        /// <summary>How much it holds, and whether it has already been named as full.</summary>
        private static int _held;
        private static float _featherAt;
        private static bool _told;

        /// <summary>The object the casts hang from: they are coroutines, and something has to run them.</summary>
        private static GameObject _runner;
        private static RunnerHost _host;

        private static GameObject _root;
        private static Image _fill;
        private static Text _word;
        private static Legend _holdFor;
        private static string _holdLanguage;
        private static string _holdWord;

        /// <summary>
        /// Fills it, for as long as the session lasts, without blocking anything. This is the
        /// only way to see the held state and the cast without waiting on a perfect parry
        /// against a particular foe, and it exists to be called from a test.
        /// </summary>
        internal static void FillForTest(Legend legend)
        {
            LegendStormBar bar = legend != null ? legend.Shield?.Bar : null;
            if (bar != null) _held = bar.Full;
        }

        /// <summary>How much the bar holds, which a test reads after filling it.</summary>
        internal static int Held { get { return _held; } }

        /// <summary>What the shield will do, each thing's own number, for the canonical string.</summary>
        internal static string Arm(ItemDrop.ItemData.SharedData shared, Legend legend)
        {
            LegendShield shield = legend != null ? legend.Shield : null;
            if (shield == null) return "";
            StringBuilder text = new StringBuilder();
            if (shield.Bar != null)
                text.Append(", a storm bar of ").Append(shield.Bar.Full.ToString(CultureInfo.InvariantCulture))
                    .Append(" filled by blocks");
            if (shield.Feathers != null && shield.Feathers.Setup(legend))
                text.Append(", ").Append(shield.Feathers.Count.ToString(CultureInfo.InvariantCulture))
                    .Append(" ").Append(shield.Feathers.Element.ToString().ToLowerInvariant())
                    .Append(" shots on a perfect parry");
            if (shield.Beam != null && shield.Beam.Setup(legend))
                text.Append(", the Eye of the Storm (").Append(shield.Beam.Bolts.ToString(CultureInfo.InvariantCulture))
                    .Append(" bolts) on a perfect parry at a full bar");
            if (shield.Clap != null && shield.Clap.Setup(legend))
                text.Append(", a thunderclap of ").Append(Mathf.RoundToInt(shield.Clap.Radius).ToString(CultureInfo.InvariantCulture))
                    .Append(" m on a block at a full bar");
            if (shield.Nova != null && shield.Nova.Setup(legend))
                text.Append(", a Storm Nova of ").Append(Mathf.RoundToInt(shield.Nova.Radius).ToString(CultureInfo.InvariantCulture))
                    .Append(" m with it");
            if (shield.Aegis != null && shield.Aegis.Setup(legend))
                text.Append(", and the Aegis of the Pack every ").Append(Mathf.RoundToInt(shield.Aegis.Cooldown).ToString(CultureInfo.InvariantCulture)).Append(" s");
            if (shield.Wing != null)
                text.Append(", the Wingbeat on attack while blocking");
            if (shield.Roll != null)
                text.Append(", Rolling Thunder on every ")
                    .Append(shield.Roll.Links.ToString(CultureInfo.InvariantCulture))
                    .Append(" quick blocks");
            return text.ToString();
        }

        /// <summary>
        /// The per-instance description, one line per power, each marked with the stage at
        /// which it opens.
        /// </summary>
        internal static string Describe(ItemDrop.ItemData item, Legend legend)
        {
            LegendShield shield = legend != null ? legend.Shield : null;
            if (shield == null || item == null) return "";
            List<string> lines = new List<string>();
            if (shield.Bar != null)
                lines.Add(LegendNames.Relabel(legend, "storm_bar", Loc.T(
                    LegendCharge.Key(legend, "_power_storm_bar",
                        "legend_power_storm_bar"),
                    shield.Bar.Full, shield.Bar.PerParry)));
            if (shield.Feathers != null && shield.Feathers.Made != null)
                lines.Add(LegendWaking.Mark(LegendNames.Relabel(legend, "parry_feathers", shield.Feathers.Describe(item, legend)), item, 1));
            if (shield.Beam != null && shield.Beam.Made != null)
                lines.Add(LegendWaking.Mark(LegendNames.Relabel(legend, "eye_beam", shield.Beam.Describe(item, legend)), item, 5));
            if (shield.Clap != null && shield.Clap.Made != null)
                lines.Add(LegendWaking.Mark(LegendNames.Relabel(legend, "thunderclap", shield.Clap.Describe(item, legend)), item, shield.Clap.Stage));
            if (shield.Nova != null && shield.Nova.Made != null)
                lines.Add(LegendWaking.Mark(LegendNames.Relabel(legend, "storm_nova", shield.Nova.Describe(item, legend)), item, 4));
            if (shield.Aegis != null && shield.Aegis.Made != null)
                lines.Add(LegendWaking.Mark(LegendNames.Relabel(legend, "pack_aegis", shield.Aegis.Describe(Player.m_localPlayer, item, legend)), item, 4));
            if (shield.Wing != null)
                lines.Add(LegendWaking.Mark(LegendNames.Relabel(legend, "wing_beat", shield.Wing.Describe(item, legend)), item, 2));
            if (shield.Roll != null)
                lines.Add(LegendWaking.Mark(LegendNames.Relabel(legend, "rolling_thunder", shield.Roll.Describe(item, legend)), item, 3));
            return string.Join("\n", lines.ToArray());
        }

        /// <summary>
        /// The shield's own block power times the share its growth has earned.
        /// </summary>
        internal static float Might(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return 0f;
            return item.GetBaseBlockPower() * LegendGrowth.Share(SupporterLegendaries.Of(item), LegendGrowth.Fed(item));
        }

        /// <summary>
        /// The item in the left hand, when it is a legendary that has shield powers.
        /// </summary>
        internal static ItemDrop.ItemData Carried(Humanoid who, out Legend legend)
        {
            legend = null;
            ItemDrop.ItemData item = who != null && LeftItem != null ? LeftItem(who) : null;
            if (item == null || item.m_shared == null) return null;
            legend = SupporterLegendaries.Of(item.m_shared);
            if (legend == null || legend.Shield == null) { legend = null; return null; }
            return item;
        }

        /// <summary>
        /// Where a beam begins: the eye set into the shown shield. Falls back to a point just
        /// ahead of the left hand if the mesh has no eye, and to ahead of the body's centre if
        /// there is no hand either.
        /// </summary>
        internal static Vector3 EyeOf(Player player)
        {
            VisEquipment gear = player.GetComponent<VisEquipment>();
            GameObject shown = gear != null && LeftShown != null ? LeftShown(gear) : null;
            Transform eye = shown != null ? Find(shown.transform, "StormEye") : null;
            if (eye != null) return eye.position;
            if (gear != null && gear.m_leftHand != null)
                return gear.m_leftHand.position + player.transform.forward * 0.2f;
            return player.GetCenterPoint() + player.transform.forward * 0.6f;
        }

        /// <summary>Walks an instance for a named child, through any nesting the maker left.</summary>
        private static Transform Find(Transform under, string name)
        {
            if (under.name == name) return under;
            for (int I = 0; I < under.childCount; I++)
            {
                Transform hit = Find(under.GetChild(I), name);
                if (hit != null) return hit;
            }
            return null;
        }

        /// <summary>
        /// Runs a cast's coroutine on a host that outlives scene loads, made the first time it
        /// is needed.
        /// </summary>
        internal static void Run(IEnumerator work)
        {
            if (_host == null)
            {
                // Built once and kept for the session: DontDestroyOnLoad keeps casts already
                // running alive across a scene load, and later calls reuse the same host rather
                // than making a second one.
                _runner = new GameObject("MP_StormwingRunner");
                UnityEngine.Object.DontDestroyOnLoad(_runner);
                _host = _runner.AddComponent<RunnerHost>();
            }
            _host.StartCoroutine(work);
        }

        /// <summary>A host with nothing in it, so that a coroutine has somewhere to run.</summary>
        private sealed class RunnerHost : MonoBehaviour { }

        /// <summary>
        /// Fires one projectile from the given prefab as the player's own, carrying the given
        /// damage and push. It neither respawns nor drops an item when it lands.
        /// </summary>
        internal static void Shoot(GameObject prefab, Player player, ItemDrop.ItemData item,
            Vector3 from, Vector3 dir, float speed, HitData.DamageTypes bite, float push)
        {
            GameObject made = UnityEngine.Object.Instantiate(prefab, from, Quaternion.LookRotation(dir));
            if (made == null) return;
            if (!made.activeSelf) made.SetActive(true);
            Projectile shot = made.GetComponent<Projectile>();
            if (shot == null) { UnityEngine.Object.Destroy(made); return; }
            HitData hit = new HitData();
            hit.m_damage = bite;
            hit.m_pushForce = push;
            hit.m_blockable = true;
            hit.m_dodgeable = true;
            hit.m_backstabBonus = 1f;
            hit.m_skill = Skills.SkillType.Blocking;
            hit.m_skillRaiseAmount = 0.05f;
            hit.m_hitType = HitData.HitType.PlayerHit; // a hit by a player counts as the player's
            hit.SetAttacker(player);
            shot.Setup(player, dir * speed, -1f, hit, item, null);
            shot.m_respawnItemOnHit = false; // a quill of a storm spends itself on the foe
            shot.m_spawnItem = null; // and drops no quill where it dies
        }

        /// <summary>
        /// Casts a damaging area at a place as the player's own, optionally scaled up or down,
        /// with its damage and, when given, its life replaced.
        /// </summary>
        internal static GameObject Area(GameObject prefab, Player player, ItemDrop.ItemData item,
            Vector3 at, HitData.DamageTypes bite, float life, float look = 1f)
        {
            GameObject made = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            if (made == null) return null;
            if (look > 0f && !Mathf.Approximately(look, 1f)) made.transform.localScale = made.transform.localScale * look;
            LegendFx.Dim(made);
            if (!made.activeSelf) made.SetActive(true);
            Aoe area = made.GetComponent<Aoe>();
            if (area == null) return made;
            area.m_damage = bite;
            if (life > 0f) area.m_ttl = life;
            area.Setup(player, Vector3.zero, -1f, null, item, null);
            return made;
        }

        /// <summary>
        /// The storm's colours: the skin a spell is tinted with, the brighter core that goes
        /// into emission, and the lamp its lights are given.
        /// </summary>
        internal static readonly Color StormSkin = new Color(0.62f, 0.82f, 1f, 1f);
        internal static readonly Color StormCore = new Color(1.1f, 1.8f, 3f, 1f);
        private static readonly Color StormLamp = new Color(0.55f, 0.78f, 1f);

        /// <summary>
        /// The lamp for a given skin: the storm's own lamp for the storm skin, otherwise the
        /// skin itself at full alpha.
        /// </summary>
        internal static Color Lamp(Color skin)
        {
            return skin == StormSkin ? StormLamp : new Color(skin.r, skin.g, skin.b, 1f);
        }

        private static readonly string[] Tints = new string[]
        {
            "_Color", "_TintColor", "_EmissionColor", "_AddColor",
        };

        /// <summary>
        /// Recolours a spell: every material of every renderer, every particle system's start
        /// colour and colour over lifetime, and every light.
        ///
        /// Each renderer gets copies of its materials first, so the shared assets are left
        /// untouched. Alpha is kept as authored, so a translucent effect stays translucent.
        /// </summary>
        internal static void Tint(GameObject made, Color skin, Color core)
        {
            Tint(made, skin, core, Lamp(skin));
        }

        /// <summary>The same, with the lamp chosen by the caller rather than from the skin.</summary>
        internal static void Tint(GameObject made, Color skin, Color core, Color light)
        {
            foreach (Renderer rend in made.GetComponentsInChildren<Renderer>(true))
            {
                if (rend == null) continue;
                Material[] mats = rend.sharedMaterials;
                for (int I = 0; I < mats.Length; I++)
                {
                    if (mats[I] == null) continue;
                    Material copy = new Material(mats[I]);
                    copy.name = mats[I].name + "_Storm";
                    for (int P = 0; P < Tints.Length; P++)
                    {
                        if (!copy.HasProperty(Tints[P])) continue;
                        Color was = copy.GetColor(Tints[P]);
                        // The core goes into emission whole, so a spell can be brighter than
                        // its colour rather than coloured the whole way up.
                        Color next = Tints[P] == "_EmissionColor" ? core : skin;
                        next.a = was.a;
                        copy.SetColor(Tints[P], next);
                    }
                    mats[I] = copy;
                }
                rend.sharedMaterials = mats;
            }
            foreach (ParticleSystem system in made.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = system.main;
                Color was = main.startColor.color;
                main.startColor = new Color(skin.r, skin.g, skin.b, was.a > 0f ? was.a : 1f);
                // An effect's own gradient would shift the hue again over its life, so it is
                // whitened and only its fade is kept.
                ParticleSystem.ColorOverLifetimeModule fade = system.colorOverLifetime;
                if (fade.enabled) fade.color = new ParticleSystem.MinMaxGradient(Whiten(fade.color.gradient));
            }
            foreach (Light lamp in made.GetComponentsInChildren<Light>(true)) lamp.color = light;
        }

        /// <summary>The same curve at the same times, with the hue taken out.</summary>
        private static Gradient Whiten(Gradient was)
        {
            Gradient next = new Gradient();
            GradientAlphaKey[] alpha = was != null && was.alphaKeys != null && was.alphaKeys.Length > 0
                ? was.alphaKeys
                : new GradientAlphaKey[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) };
            next.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) }, alpha);
            return next;
        }

        /// <summary>
        /// Builds an effect list out of prefab names.
        ///
        /// Anything Jotunn cannot resolve is left out rather than left null, because a null in
        /// an effect list takes the whole effect down with it.
        /// </summary>
        internal static EffectList Effects(string[] names)
        {
            List<EffectList.EffectData> list = new List<EffectList.EffectData>();
            foreach (string name in names)
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab(name);
                if (prefab != null)
                    list.Add(new EffectList.EffectData { m_prefab = prefab, m_enabled = true, m_variant = -1 });
            }
            return new EffectList { m_effectPrefabs = list.ToArray() };
        }

        /// <summary>What a block looked like before the game answered it.</summary>
        private struct Guard
        {
            internal bool Ours;
            internal bool Perfect;
            internal ItemDrop.ItemData Shield;
            internal Legend Legend;
        }

        /// <summary>
        /// Notes, before the game answers a block, whether it was the local wielder's shield
        /// and whether it falls inside the parry window.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), "BlockAttack", new Type[] { typeof(HitData), typeof(Character) })]
        private static void Brace(Humanoid __instance, out Guard __state)
        {
            __state = default(Guard);
            if (__instance == null || __instance != Player.m_localPlayer) return;
            ItemDrop.ItemData item = Carried(__instance, out Legend legend);
            if (item == null) return;
            float timer = BlockTimer != null ? BlockTimer(__instance) : -1f;
            __state.Ours = true;
            __state.Shield = item;
            __state.Legend = legend;
            // A perfect parry needs a shield that rewards timed blocks, and a hit that lands
            // soon enough after the block began.
            __state.Perfect = item.m_shared.m_timedBlockBonus > 1f && timer != -1f && timer < ParryWindow;
        }

        /// <summary>
        /// Answers a block that held, with the shield and legend noted before it.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), "BlockAttack", new Type[] { typeof(HitData), typeof(Character) })]
        private static void Answer(Humanoid __instance, bool __result, Character attacker, Guard __state)
        {
            // The flag is raised before the player checks below, so that a held block still counts
            // as blocked in the damage postfix even when no spell follows from it.
            if (__state.Ours && __result) _blockedNow = true;
            if (!__state.Ours || !__result) return;
            Player player = __instance as Player;
            if (player == null || player.IsDead()) return;
            try
            {
                Respond(player, __state.Shield, __state.Legend,
                    __state.Perfect && !player.IsStaggering() && player.HaveStamina(0f), attacker);
            }
            catch (Exception error)
            {
                Plugin.Log.LogWarning(
                    "Supporter legendaries: the Stormwing could not answer a block: " + error.Message);
            }
        }

        /// <summary>
        /// Turns one answered block into its spells.
        ///
        /// At most one held spell is cast per block, and casting it empties the bar.
        /// </summary>
        private static void Respond(Player player, ItemDrop.ItemData item, Legend legend,
            bool perfect, Character attacker)
        {
            LegendShield shield = legend.Shield;
            LegendStormBar bar = shield.Bar;
            // Fullness is judged once, before anything is cast, so that a block that fills the bar
            // cannot also cast the held spell in the same answer. The bar is only fired by a later
            // block.
            bool full = bar != null && _held >= bar.Full;

            // Feathers are not held: a perfect parry looses them whatever the bar holds, with
            // only a short rest between volleys.
            if (perfect && shield.Feathers != null && Time.time >= _featherAt
                && LegendWaking.Opens(item, 1))
            {
                _featherAt = Time.time + FeatherRest;
                shield.Feathers.Loose(player, item, attacker);
            }

            // The held spells: the Eye on a perfect parry, otherwise the clap.
            if (full && perfect && shield.Beam != null && shield.Beam.Made != null
                && LegendWaking.Opens(item, 5))
            {
                _held = 0;
                _told = false;
                shield.Beam.Open(player, item);
                LegendHold.Loosed(legend.Prefab, true);
                player.Message(MessageHud.MessageType.Center, Loc.T(
                    LegendCharge.Key(legend, "_eye_opens", "legend_stormwing_eye_opens")));
                return;
            }
            if (full && shield.Clap != null && shield.Clap.Made != null
                && LegendWaking.Opens(item, shield.Clap.Stage))
            {
                _held = 0;
                _told = false;
                shield.Clap.Strike(player, item);
                bool dragon = LegendWaking.Opens(item, 4);
                if (dragon) shield.Nova?.Drop(player, item);
                bool ward = dragon && shield.Aegis != null && shield.Aegis.Raise(player, item);
                LegendHold.Loosed(legend.Prefab, true);
                // The message names the Aegis only when it was actually raised.
                player.Message(MessageHud.MessageType.Center, Loc.T(ward
                    ? LegendCharge.Key(legend, "_clap_aegis", "legend_stormwing_clap_aegis")
                    : LegendCharge.Key(legend, "_clap", "legend_stormwing_clap")));
                return;
            }

            // Rolling Thunder is counted only on blocks that cast no held spell, because both
            // casts return before this line.
            Link(player, item, legend, perfect);
            // A full bar gathers no more, and a cast above has already returned, so no block both
            // casts and gathers. For example, with a Full of 10, a PerBlock of 1 and a PerParry of
            // 3, three perfect parries and one plain block reach 10 and leave the bar held.
            if (bar == null || full) return;
            // A perfect parry fills the bar by more than a plain block.
            Gather(player, legend, perfect ? bar.PerParry : bar.PerBlock);
        }

        /// <summary>Gives a block its share of the bar, and says so once it is full.</summary>
        private static void Gather(Player player, Legend legend, int by)
        {
            LegendStormBar bar = legend != null ? legend.Shield?.Bar : null;
            if (bar == null || by <= 0 || _held >= bar.Full) return;
            // Clamped so the bar never holds more than Full. With a Full of 10, 9 held and 3 more
            // gathered, it stops at 10.
            _held = Mathf.Min(bar.Full, _held + by);
            // The full message is given once per filling. The flag is cleared only where the bar
            // is emptied, by a cast or by death.
            if (_held >= bar.Full && !_told)
            {
                _told = true;
                player.Message(MessageHud.MessageType.Center, Loc.T(
                    LegendCharge.Key(legend, "_storm_full", "legend_stormwing_full")));
            }
        }

        /// <summary>
        /// Counts quick answered blocks and throws Rolling Thunder when there have been enough
        /// of them without a gap. A block that was dropped is never seen here, which is why it
        /// resets the count from its own hook instead.
        /// </summary>
        private static void Link(Player player, ItemDrop.ItemData item, Legend legend, bool perfect)
        {
            LegendRollingThunder roll = legend.Shield.Roll;
            if (roll == null || !LegendWaking.Opens(item, 3)) return;
            // A block that comes more than Gap seconds after the last one starts a new chain. With
            // a Gap of 1.5, a block at 10.0 and the next at 11.8 means the second block starts
            // again from zero.
            if (Time.time - roll.LastAt > roll.Gap) roll.Chain = 0;
            roll.LastAt = Time.time;
            // A perfect block counts for two: it is the hardest of them to time.
            roll.Chain += perfect ? 2 : 1;
            // A perfect block adds two, so it can pass Links. With Links at 3 and a chain of 2, a
            // perfect block reaches 4, fires the thunder, and drops the extra rather than carrying
            // it over.
            if (roll.Chain < roll.Links) return;
            roll.Chain = 0;
            // So the next block cannot inherit the last chain.
            roll.LastAt = -100f;
            Run(Thunder(player, item, roll));
            player.Message(MessageHud.MessageType.Center, Loc.T(
                LegendCharge.Key(legend, "_rolling", "legend_stormwing_rolling")));
        }

        /// <summary>
        /// Runs Rolling Thunder out from the player over time rather than striking at once,
        /// along one or more strips fanned across its angle.
        /// </summary>
        private static IEnumerator Thunder(Player player, ItemDrop.ItemData item, LegendRollingThunder roll)
        {
            Vector3 origin = player.transform.position;
            Vector3 center = Flat(player.transform.forward);
            float range = roll.Range * LegendGrowth.Reach(item);
            float speed = Mathf.Max(5f, roll.Speed);

            // The strips to run together, each on its own bearing across the angle. One strip
            // is the line straight ahead.
            int rays = Mathf.Max(1, roll.Rays);
            Vector3[] ways = new Vector3[rays];
            for (int R = 0; R < rays; R++)
            {
                // The strips are spread evenly from one edge of the angle to the other. With 3
                // rays and an Angle of 60, they turn by -30, 0 and +30 degrees.
                float turn = rays == 1 ? 0f : Mathf.Lerp(-roll.Angle * 0.5f, roll.Angle * 0.5f, R / (float)(rays - 1));
                ways[R] = Quaternion.AngleAxis(turn, Vector3.up) * center;
            }

            // The opening look, set a little ahead of the player and turned down the line.
            Spawn(roll.Look, origin + Vector3.up * 1.2f + center * 2.5f, Quaternion.LookRotation(center),
                  LegendFx.Big(0.6f, 1f), 4f);
            Spawn(roll.Sound, origin, Quaternion.identity, 1f, 4f);

            HitData.DamageTypes bite = JarlPowers.Of(roll.Element, roll.Bite(item));

            // Everything close to a strip is considered once, before it runs, and queued at
            // how far along it lies, so each foe is struck once when the line reaches it.
            // What stands behind the player is never struck.
            List<Character> near = new List<Character>(32);
            // The search goes two metres past the range so that a foe whose centre lies just
            // beyond the end, but whose body reaches into the strip, is still found. The strip
            // test below decides whether it is hit.
            OdinsTwinBlades.Around(player, origin, range + 2f, near);
            List<KeyValuePair<float, Character>> queue = new List<KeyValuePair<float, Character>>(near.Count);
            foreach (Character foe in near)
            {
                Vector3 to = foe.GetCenterPoint() - origin;
                to.y = 0f;
                // The nearest point it is met at along any strip decides where it is queued.
                float lay = -1f;
                for (int R = 0; R < rays; R++)
                {
                    float ahead = Vector3.Dot(to, ways[R]);
                    // A negative distance ahead means the foe is behind the player, so foes behind are
                    // never queued.
                    if (ahead < 0f || ahead > range) continue;
                    // The sideways distance is measured from the foe's edge rather than its
                    // centre. With a Width of 4 and a foe radius of 0.5, a foe counts within 2.5 m
                    // of the line.
                    if ((to - ways[R] * ahead).magnitude > roll.Width * 0.5f + foe.GetRadius()) continue;
                    if (lay < 0f || ahead < lay) lay = ahead;
                }
                if (lay >= 0f) queue.Add(new KeyValuePair<float, Character>(lay, foe));
            }
            // Sorted by distance so the loop below can take the queue in order with a single
            // cursor. Each foe is in the queue at most once, so it is struck at most once.
            queue.Sort((a, b) => a.Key.CompareTo(b.Key));

            // The upper value is five thirds of the base count, rounded up. With 6 sparks that is
            // 10. The floor at zero keeps the step sums below from being run with a negative
            // count.
            int sparks = Mathf.Max(0, LegendFx.Many(roll.Sparks, Mathf.CeilToInt(roll.Sparks * 5f / 3f)));
            int shown = 0;
            int next = 0;
            // The line is timed from the clock rather than by counting frames, so the
            // same field takes the same time to cross on any machine.
            float began = Time.time;
            float along = 0f;
            while (along < range)
            {
                yield return null;
                // Capped at range so the last frame reaches the end exactly and then the loop
                // ends. With a speed of 20 and a range of 30, the line takes 1.5 s to run out.
                along = Mathf.Min(range, (Time.time - began) * speed);
                while (next < queue.Count && queue[next].Key <= along)
                {
                    Character struck = queue[next].Value;
                    next++;
                    // The player or the foe may be destroyed or die during the frames the line
                    // takes, so each one is checked again at the moment it is struck.
                    if (player == null || struck == null || struck.IsDead()) continue;
                    Strike(player, struck, bite, roll.Push, 1f, Flat(struck.GetCenterPoint() - origin));
                }
                // Sparks are left on the ground at even steps as the line passes them.
                while (sparks > 0 && shown < sparks && (shown + 1) * range / sparks <= along)
                {
                    shown++;
                    float at = shown * range / sparks;
                    for (int R = 0; R < rays; R++)
                    {
                        // On a wide field only the edges and the centre leave sparks, unless
                        // effects are set loud.
                        if (rays > 3 && !LegendFx.Loud && R != 0 && R != rays - 1 && R != rays / 2) continue;
                        Vector3 spot = Ground(origin + ways[R] * at, origin.y);
                        Spawn(roll.Spark, spot, Quaternion.identity, LegendFx.Big(0.8f, 1f), 3f);
                    }
                }
            }
            Plugin.Detail("Supporter legendaries: Rolling Thunder ran " + Mathf.RoundToInt(range) +
                " m and struck " + queue.Count + ".");
        }

        /// <summary>A direction flattened and given back as a unit vector.</summary>
        private static Vector3 Flat(Vector3 way)
        {
            way.y = 0f;
            // A direction that is straight up or down has no flat part. Forward is used then,
            // rather than normalising a near-zero vector.
            return way.sqrMagnitude < 0.0001f ? Vector3.forward : way.normalized;
        }

        /// <summary>
        /// Puts a point on the solid ground beneath it, or at the fallback height where no
        /// ground is found.
        /// </summary>
        private static Vector3 Ground(Vector3 at, float fallback)
        {
            ZoneSystem zone = ZoneSystem.instance;
            if (zone != null && zone.GetSolidHeight(at, out float height, 2))
                at.y = height;
            else
                at.y = fallback;
            return at;
        }

        /// <summary>
        /// Shows a named effect at a place, turned, scaled and given a life.
        /// </summary>
        internal static GameObject Spawn(string name, Vector3 at, Quaternion turn,
            float scale, float life)
        {
            return LegendFx.Show(name, at, turn, scale, life, FxNear.Push);
        }

        /// <summary>Strikes one foe as the player, through its own resistances and weak spots.</summary>
        internal static void Strike(Player player, Character who, HitData.DamageTypes bite,
            float push, float stagger, Vector3 dir)
        {
            if (player == null || who == null || !LegendPowers.Foe(player, who)) return;
            HitData hit = new HitData();
            hit.m_damage = bite;
            hit.m_pushForce = push;
            hit.m_staggerMultiplier = stagger;
            hit.m_blockable = true;
            hit.m_dodgeable = true;
            hit.m_skill = Skills.SkillType.Blocking;
            hit.m_skillRaiseAmount = 0.2f;
            hit.m_hitType = HitData.HitType.PlayerHit;
            hit.m_point = who.GetCenterPoint();
            hit.m_dir = dir.sqrMagnitude < 0.01f ? player.transform.forward : dir.normalized;
            hit.SetAttacker(player);
            who.Damage(hit);
        }

        /// <summary>
        /// The Wingbeat: an attack pressed while blocking is taken from the game and cast as
        /// the Wingbeat instead. The attack is swallowed whenever the wielder blocks, so the
        /// block itself never turns into a swing.
        /// </summary>
        [HarmonyPatch(typeof(Player), "SetControls")]
        [HarmonyPrefix]
        private static void Beat(Player __instance, ref bool attack, ref bool attackHold, bool blockHold)
        {
            if (__instance == null || __instance != Player.m_localPlayer) return;
            ItemDrop.ItemData item = Carried(__instance, out Legend legend);
            LegendWingBeat wing = legend != null ? legend.Shield?.Wing : null;
            if (item == null || wing == null || !LegendWaking.Opens(item, 2)) return;
            // Either the held block button or the game's own blocking state counts.
            if (!blockHold && (Blocking == null || !Blocking((Humanoid)__instance))) return;
            bool was = attack;
            // The attack is taken whole, so that neither the spell nor the block it was cast
            // from turns into a swing.
            attack = false;
            attackHold = false;
            // Attack is cleared on every blocking frame, not only when a Wingbeat is cast. This
            // keeps a held attack from starting a swing while still guarding.
            if (!was) return;
            try { Wingbeat(__instance, item, legend, wing); }
            catch (Exception error)
            {
                Plugin.Log.LogWarning(
                    "Supporter legendaries: the Stormwing could not beat its wings: " + error.Message);
            }
        }

        private static void Wingbeat(Player player, ItemDrop.ItemData item,
            Legend legend, LegendWingBeat wing)
        {
            if (player.IsDead() || player.IsStaggering() || player.InDodge() || player.IsAttached()
                || player.IsTeleporting() || player.IsSwimming() || player.IsEncumbered()
                || player.InAttack()) return;
            // The cooldown message rounds up, so 0.2 s left reads as 1.
            if (Time.time < wing.ReadyAt)
            {
                player.Message(MessageHud.MessageType.TopLeft, Loc.T(
                    LegendCharge.Key(legend, "_wing_rest", "legend_stormwing_wing_rest"),
                    Mathf.CeilToInt(wing.ReadyAt - Time.time)));
                return;
            }
            // The stamina is checked and then spent.
            if (!player.HaveStamina(wing.Stamina))
            {
                player.Message(MessageHud.MessageType.TopLeft, Loc.T(
                    LegendCharge.Key(legend, "_wing_tired", "legend_stormwing_wing_tired")));
                return;
            }
            player.UseStamina(wing.Stamina);
            // The cooldown starts at the cast itself, not when the drive ends, so a long Rush does
            // not lengthen the rest.
            wing.ReadyAt = Time.time + wing.Cooldown;
            Run(Drive(player, item, legend, wing));
        }

        private static readonly AccessTools.FieldRef<Humanoid, float> BlockTimer =
            SafeAccess.FieldRef<Humanoid, float>("m_blockTimer");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItem =
            SafeAccess.FieldRef<Humanoid, ItemDrop.ItemData>("m_leftItem");
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> LeftShown =
            SafeAccess.FieldRef<VisEquipment, GameObject>("m_leftItemInstance");
        private static readonly AccessTools.FieldRef<Aoe, Character> AreaOwner =
            SafeAccess.FieldRef<Aoe, Character>("m_owner");
        private static readonly AccessTools.FieldRef<Humanoid, bool> Blocking =
            SafeAccess.FieldRef<Humanoid, bool>("m_blocking");
        private static readonly AccessTools.FieldRef<Character, float> AirFrom =
            SafeAccess.FieldRef<Character, float>("m_maxAirAltitude");

        /// <summary>
        /// Measures how far ahead there is ground to stand on. A wall shortens it first; then
        /// the line is walked in half metre steps and stops where the ground is missing, rises
        /// too steeply, falls away, or drops into water.
        /// </summary>
        private static float Room(Vector3 from, Vector3 dir, float want)
        {
            float limit = want;
            if (Physics.SphereCast(from + Vector3.up * 1f, 0.4f, dir, out RaycastHit wall,
                want, OdinsRavens.Solid, QueryTriggerInteraction.Ignore))
                limit = Mathf.Max(0f, wall.distance - 0.5f);
            ZoneSystem zone = ZoneSystem.instance;
            // With no zone system there is no ground height to test, so the drive goes nowhere.
            if (zone == null) return 0f;
            float was = from.y;
            for (float step = 0.5f; step <= limit + 0.001f; step += 0.5f)
            {
                Vector3 at = from + dir * step;
                // Each step is compared with the height of the one before, not with the start. A
                // rise of more than 1.2 m, a drop of more than 2.5 m, or ground over a metre below
                // the water level ends the drive at the last good step.
                if (!zone.GetSolidHeight(at, out float height, 2))
                    return Mathf.Max(0f, step - 0.5f);
                if (height - was > 1.2f || was - height > 2.5f || height < zone.m_waterLevel - 1f)
                    return Mathf.Max(0f, step - 0.5f);
                was = height;
            }
            return limit;
        }

        private static IEnumerator Drive(Player player, ItemDrop.ItemData item,
            Legend legend, LegendWingBeat wing)
        {
            Vector3 from = player.transform.position;
            Vector3 dir = Flat(player.transform.forward);
            float far = Room(from, dir, wing.Distance);

            // The gust, set a little ahead of the player and low, turned down the drive.
            LegendFx.Show(wing.Start, from + Vector3.up * 1f + dir * 2.5f,
                Quaternion.LookRotation(dir), LegendFx.Big(0.6f, 1f), 2f, FxNear.Push);
            Spawn(wing.Sound, from, Quaternion.identity, 1f, 3f);

            HitData.DamageTypes bite = JarlPowers.Of(wing.Element, wing.Bite(item));
            // Each foe is struck once, however many steps pass it.
            HashSet<Character> struck = new HashSet<Character>();
            List<Character> near = new List<Character>(16);

            // Steps are half a metre apart. A drive of 6 m has 12 steps, and a room of zero still
            // has one step, so foes at the start are still struck.
            int steps = Mathf.Max(1, Mathf.CeilToInt(far / 0.5f));
            // The rush time is shared out among the steps. A Rush of 0.3 over 12 steps waits 0.025
            // s between them, and the floor keeps a zero Rush from dividing into nothing.
            float each = Mathf.Max(0.01f, wing.Rush) / steps;
            Vector3 at = from;
            int landed = 0;
            // The loop runs steps plus one times. Pass zero strikes at the starting point before
            // any move is made.
            for (int I = 0; I <= steps; I++)
            {
                if (player == null || player.IsDead()) yield break;
                // Steps along the ground in even increments, moving the player to each step,
                // and resets the height a fall is measured from so the drive is not taken as
                // a fall.
                if (I > 0 && far > 0f)
                {
                    // The last good height is the fallback, so a step where no ground is found
                    // keeps the player level rather than dropping them.
                    at = Ground(from + dir * (far * I / steps), at.y);
                    CreatureMover.Move(player, at, player.transform.rotation);
                    // Without this reset, landing at the end of the drive could be taken as a fall
                    // from the starting height and cause fall damage.
                    if (AirFrom != null) AirFrom(player) = at.y;
                }

                OdinsTwinBlades.Around(player, at + Vector3.up * 1f, wing.Lane * 0.5f + 0.5f, near);
                foreach (Character who in near)
                {
                    // Add returns false for a foe already struck, so a foe met on several steps is
                    // struck only once.
                    if (!struck.Add(who)) continue;
                    Strike(player, who, bite, wing.Push, wing.Stagger, dir);
                    Spawn(wing.Hit, who.GetCenterPoint(), Quaternion.identity, 1f, 3f);
                    landed++;
                }

                if (I < steps) yield return new WaitForSeconds(each);
            }

            Spawn(wing.Land, at + dir * 2.5f, Quaternion.LookRotation(dir),
                LegendFx.Big(0.6f, 1f), 3f);
            if (landed > 0 && player != null)
            {
                // Each foe struck adds one to the bar, the same as a plain block would.
                Gather(player, legend, landed);
                player.RaiseSkill(Skills.SkillType.Blocking, 1f);
            }
            Plugin.Detail("Supporter legendaries: the Wingbeat drove " +
                far.ToString("0.0", CultureInfo.InvariantCulture) + " m and struck " + landed + ".");
        }

        /// <summary>
        /// Notes the wielder's health before a hit is taken, and forgets the last block.
        /// </summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        [HarmonyPrefix]
        private static void Bracing(Character __instance, out float __state)
        {
            __state = -1f;
            if (__instance != null && __instance == Player.m_localPlayer)
            {
                __state = __instance.GetHealth();
                // The flag is cleared before the hit is worked out. Only a block that holds during
                // this same hit can raise it again before the postfix reads it.
                _blockedNow = false;
            }
        }

        /// <summary>
        /// Breaks the Rolling Thunder count when the wielder loses health to a hit that was
        /// not blocked.
        /// </summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        [HarmonyPostfix]
        private static void Broken(Character __instance, float __state)
        {
            if (__state < 0f || __instance == null || __instance != Player.m_localPlayer
                || _blockedNow) return;
            // The small tolerance keeps rounding from counting as lost health. A hit that takes
            // nothing does not break the chain.
            if (__instance.GetHealth() >= __state - 0.01f) return;
            Carried(__instance as Humanoid, out Legend legend);
            LegendRollingThunder roll = legend != null ? legend.Shield?.Roll : null;
            if (roll == null) return;
            roll.Chain = 0;
            roll.LastAt = -100f;
        }

        /// <summary>
        /// Feeds the carried shield's growth when a creature dies from a hit dealt by the
        /// local player.
        /// </summary>
        [HarmonyPatch(typeof(Character), "Damage")]
        [HarmonyPostfix]
        private static void FeedOnKill(Character __instance, HitData hit)
        {
            if (__instance == null || hit == null || __instance.IsPlayer() ||
                Player.m_localPlayer == null) return;
            if (!GameAccess.ByLocal(hit, Player.m_localPlayer)) return;
            // Damage is checked after it has been applied, so health at or below zero means this
            // hit was the one that killed.
            if (__instance.GetHealth() > 0f) return; // killed, not merely struck
            ItemDrop.ItemData shield = Carried(Player.m_localPlayer, out Legend legend);
            if (shield != null) LegendGrowth.Feed(Player.m_localPlayer, shield, __instance);
        }

        /// <summary>
        /// Lets the clap's and the nova's areas hit only foes of the one who cast them.
        /// </summary>
        [HarmonyPatch(typeof(Aoe), "ShouldHit")]
        [HarmonyPostfix]
        private static void Spare(Aoe __instance, Collider collider, ref bool __result)
        {
            if (!__result || __instance == null || collider == null) return;
            string marker = LegendFx.NameOf(__instance.gameObject);
            // Only the storm's own areas are narrowed. Any other area's result is passed through
            // unchanged, and only when it was already going to hit.
            if (!marker.StartsWith("MP_Legend_", StringComparison.Ordinal) ||
                (marker.IndexOf("_Clap", StringComparison.Ordinal) < 0 &&
                 marker.IndexOf("_Nova", StringComparison.Ordinal) < 0)) return;
            Character victim = collider.GetComponentInParent<Character>();
            if (victim == null) return;
            Character aowner = AreaOwner != null ? AreaOwner(__instance) : null;
            // A hit that the area would make is only cancelled here, never added. An area with no
            // owner that can be read is left to whatever Foe decides for null.
            __result = LegendPowers.Foe(aowner, victim);
        }

        /// <summary>Drives the bar once a frame.</summary>
        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead())
            {
                // Dying empties the bar.
                if (player != null)
                {
                    // The bar empties only when a player exists and is dead. With no local player
                    // at all, such as on a loading screen, the charge is kept.
                    _held = 0;
                    _told = false;
                }
                Show(null);
                return;
            }
            ItemDrop.ItemData shield = Carried(player, out Legend legend);
            Show(shield != null ? legend : null);
        }

        /// <summary>Shows the fill, or hides it once there is nothing left to show.</summary>
        private static void Show(Legend legend)
        {
            LegendStormBar bar = legend != null ? legend.Shield?.Bar : null;
            if (bar == null || Hud.instance == null || GUIManager.IsHeadless() || Hud.IsUserHidden())
            {
                if (_root != null && _root.activeSelf) _root.SetActive(false);
                return;
            }
            if (_root == null) Build();
            if (_root == null) return;
            if (!_root.activeSelf) _root.SetActive(true);
            bool full = _held >= bar.Full;
            // The fill is the bar's share of the inner width, with two pixels kept clear on each
            // side. With 5 of 10 held it is 93 px wide.
            float ratio = Mathf.Clamp01(_held / (float)bar.Full);
            RectTransform rect = _fill.rectTransform;
            Vector2 size = rect.sizeDelta;
            float wide = (BarWide - 4f) * ratio;
            // The size and the colour are set only when they change, so the layout is not rebuilt
            // every frame.
            if (size.x != wide) rect.sizeDelta = new Vector2(wide, size.y);
            // The colour is the piece's own lit colour; a piece without one keeps the blue.
            Color word = legend.Lit.a > 0f
                ? (full ? Color.Lerp(legend.Lit, Color.white, 0.6f) : new Color(legend.Lit.r, legend.Lit.g, legend.Lit.b, 0.95f))
                : (full ? new Color(0.8f, 0.93f, 1f, 1f) : new Color(0.35f, 0.62f, 1f, 0.95f));
            if (_fill.color != word) _fill.color = word;
            if (_word != null)
            {
                string State = full ? HoldWord(legend) : "";
                if (!string.Equals(_word.text, State, StringComparison.Ordinal)) _word.text = State;
            }
        }

        /// <summary>
        /// The caption shown over a full bar, looked up once per language per piece rather
        /// than every frame.
        /// </summary>
        private static string HoldWord(Legend legend)
        {
            string language = Loc.Current();
            // The caption is looked up again only when the piece or the language changes.
            if (_holdWord == null || !ReferenceEquals(legend, _holdFor) ||
                !string.Equals(language, _holdLanguage, StringComparison.Ordinal))
            {
                _holdFor = legend;
                _holdLanguage = language;
                _holdWord = Loc.T(LegendCharge.Key(legend, "_storm_hold", "legend_stormwing_hold"));
            }
            return _holdWord;
        }

        /// <summary>Builds the bar once, then leaves it alone until it is wanted again.</summary>
        private static void Build()
        {
            GUIManager gui = GUIManager.Instance;
            // If the hud has no root yet, nothing is built, and Show tries again on the next
            // frame.
            if (gui == null || Hud.instance.m_rootObject == null) return;
            _root = new GameObject("MP_StormwingBar", typeof(RectTransform));
            _root.transform.SetParent(Hud.instance.m_rootObject.transform, false);
            RectTransform frame = _root.GetComponent<RectTransform>();
            frame.anchorMin = new Vector2(0.5f, 0f);
            frame.anchorMax = new Vector2(0.5f, 0f);
            frame.pivot = new Vector2(0.5f, 0f);
            frame.anchoredPosition = new Vector2(0f, BarLift);
            frame.sizeDelta = new Vector2(BarWide, 28f);

            GameObject back = new GameObject("back", typeof(RectTransform), typeof(Image));
            back.transform.SetParent(_root.transform, false);
            RectTransform rt = back.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0f, 0f);
            rt.anchorMax = new Vector2(1f, 0f);
            rt.pivot = new Vector2(0.5f, 0f);
            rt.offsetMin = new Vector2(0f, 0f);
            rt.offsetMax = new Vector2(0f, BarTall);
            back.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.55f);

            GameObject fill = new GameObject("fill", typeof(RectTransform), typeof(Image));
            fill.transform.SetParent(back.transform, false);
            RectTransform fl = fill.GetComponent<RectTransform>();
            fl.anchorMin = new Vector2(0f, 0f);
            // The fill is anchored to the left edge and grows rightward from there, as Show sets
            // its width.
            fl.anchorMax = new Vector2(0f, 1f);
            fl.pivot = new Vector2(0f, 0.5f);
            fl.offsetMin = new Vector2(2f, 2f);
            fl.offsetMax = new Vector2(2f, -2f);
            _fill = fill.GetComponent<Image>();

            _word = gui.CreateText("", _root.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                new Vector2(0f, BarTall + 2f), gui.AveriaSerifBold, 13, gui.ValheimBeige, true,
                Color.black, BarWide + 120f, 16f, false).GetComponent<Text>();
            _word.alignment = TextAnchor.MiddleCenter;
        }
    }
}
