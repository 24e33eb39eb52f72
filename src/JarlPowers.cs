/*
 * Harmony patches on Character.Damage, Humanoid.StartAttack and Humanoid.BlockAttack watch the
 * local player and hand three kinds of event to the power objects a carried legendary holds: a
 * landed weapon hit, a started primary swing and a perfect parry. Kills reach Starfall and
 * MeadToast through a callback registered with LegendSlain on each qualifying hit. Each prefix
 * decides in __state whether the event counts, before the game changes the target's health or the
 * block timer, and the matching postfix acts on that decision. The powers share the helpers on
 * JarlPowers: Of builds single-element damage, Strike lands a direct hit and raises a counter so
 * the hit is not counted again as the weapon's own, Shoot arms a projectile, and Show and Arc
 * place effects. Counters and cooldowns live in each power instance, Forge resets them, and
 * Describe fills tooltip text scaled by LegendGrowth.Reach and OdinsTwinBlades.Might.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>The powers of the Jarl, one of the Supporter classes, both their shapes.
    ///
    ///  * ON THE SWING (StormHowl) – the Postfix in this file watches the LOCAL PLAYER's
    ///    Humanoid.StartAttack and fires the powers carried on that weapon. A swing is
    ///    never a landed hit – a miss is still a swing.
    ///
    ///  * ON A BLOW (WolfLeap, HearthEmber, Starfall, MeadToast, Eclipse) – WolfLeap and
    ///    HearthEmber count the hits a weapon LANDS (one per attack); Starfall and the
    ///    Toast answer a kill through LegendSlain; the Eclipse answers a perfect parry,
    ///    read from the block timer before Humanoid.BlockAttack and confirmed by its result.</summary>
    [HarmonyPatch]
    internal static class JarlPowers
    {
        /// <summary>
        /// Upper bound, in seconds, on the block timer for Brace to treat a block as a perfect
        /// parry; a timer of exactly -1 is excluded separately.
        /// </summary>
        private const float ParryWindow = 0.25f;
        /// <summary>
        /// The Attack whose landed hit was last counted. Answer compares by reference, so one swing
        /// that hits three foes advances WolfLeap and HearthEmber only once.
        /// </summary>
        private static Attack _lastLanded;
        /// <summary>
        /// Depth counter, above zero only while Strike is inside who.Damage. Answer reads it to
        /// skip those hits. A count is kept instead of a flag so that nested Strikes unwind
        /// correctly.
        /// </summary>
        private static int _striking;

        /// <summary>
        /// Both accessors are checked for null before use. Without CurrentAttack every landed hit
        /// counts on its own; without BlockTimer Brace never arms the eclipse.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack =
            SafeAccess.FieldRef<Humanoid, Attack>("m_currentAttack");
        private static readonly AccessTools.FieldRef<Humanoid, float> BlockTimer =
            SafeAccess.FieldRef<Humanoid, float>("m_blockTimer");

        // ===== the shared pokes =====

        internal static Vector3 Flat(Vector3 way, Vector3 fallback)
        {
            // Drops the vertical part. A direction pointing straight up, such as (0,5,0), becomes
            // zero here and is replaced by the flattened fallback.
            way.y = 0f;
            if (way.sqrMagnitude < 0.001f) { way = fallback; way.y = 0f; }
            // If the fallback is also flat-zero, world forward is used, so the result is always a
            // unit vector.
            return way.sqrMagnitude < 0.001f ? Vector3.forward : way.normalized;
        }

        /// <summary>A damage set carrying exactly one damage type, whatever it is, so every
        /// power lands as the element it said it would. Anything not named lands as
        /// lightning.</summary>
        internal static HitData.DamageTypes Of(HitData.DamageType element, float amount)
        {
            // Lightning has no branch of its own: it reaches the final else along with any type
            // not listed, so every call sets exactly one field.
            var dmg = new HitData.DamageTypes();
            if (element == HitData.DamageType.Fire) dmg.m_fire = amount;
            else if (element == HitData.DamageType.Frost) dmg.m_frost = amount;
            else if (element == HitData.DamageType.Poison) dmg.m_poison = amount;
            else if (element == HitData.DamageType.Spirit) dmg.m_spirit = amount;
            else if (element == HitData.DamageType.Blunt) dmg.m_blunt = amount;
            else if (element == HitData.DamageType.Slash) dmg.m_slash = amount;
            else if (element == HitData.DamageType.Pierce) dmg.m_pierce = amount;
            else dmg.m_lightning = amount;
            return dmg;
        }

        /// <summary>Fire a look into the scene, facing flat along the given direction.</summary>
        internal static void Show(string look, Vector3 at, Vector3 facing)
        {
            // Same as the scaled overload with a scale of 1.
            Show(look, at, facing, 1f);
        }
        internal static void Show(string look, Vector3 at, Vector3 facing, float scale)
        {
            // An empty or null look name makes every effect a silent no-op, which lets a power
            // leave its look blank.
            if (string.IsNullOrEmpty(look)) return;
            // The facing is flattened first, so the effect always stands upright even when the aim
            // points up or down.
            LegendFx.Show(look, at, Quaternion.LookRotation(Flat(facing, Vector3.forward)),
                scale, 0f, FxNear.Push);
        }

        /// <summary>A look stretched along a path – the shot's tail, the howl's lightning.</summary>
        internal static void Arc(string look, Vector3 from, Vector3 to)
        {
            if (string.IsNullOrEmpty(look)) return;
            // The effect is looked up by prefab name; an unknown name spawns nothing.
            var prefab = PrefabManager.Instance.GetPrefab(look);
            if (prefab == null) return;
            // Both ends are raised 1 m so the arc runs at about chest height and not along the
            // ground.
            Vector3 at = from + Vector3.up;
            Vector3 aim = to + Vector3.up - at;
            // Paths shorter than about 0.1 m are skipped, and LegendFx.Allow must also return true
            // before anything is spawned.
            if (aim.sqrMagnitude < 0.01f || !LegendFx.Allow()) return;

            var fx = UnityEngine.Object.Instantiate(prefab, at, Quaternion.LookRotation(aim.normalized));
            if (fx == null) return;
            // The uniform scale equals the path length: ends 10 m apart give a scale of 10 on
            // every axis.
            fx.transform.localScale = Vector3.one * aim.magnitude;
            if (!fx.activeSelf) fx.SetActive(true);
            // The spawned object is handed to LegendFx.Keep with a 3 second span.
            LegendFx.Keep(fx, 3f);
        }

        /// <summary>One blow of the player's, landed as a ranged player hit with the given
        /// damage, push and stagger. Blows landed here are counted, so the blow answer does
        /// not take them for the weapon's own.</summary>
        internal static void Strike(Player player, ItemDrop.ItemData item, Character who,
            HitData.DamageTypes bite, float push, float stagger, Vector3 away)
        {
            // Self-hits, dead targets and missing pieces are dropped before any hit is built.
            if (player == null || item == null || who == null || who == player || who.IsDead()) return;

            Vector3 point = who.GetCenterPoint();
            // The push direction comes from away with its vertical part removed. Eclipse and
            // MeadToast pass Vector3.zero, which drops into the branch below.
            Vector3 dir = away;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f)
            {
                // The fallback points from the player to the target, so a zero away pushes foes
                // outward. If the target stands on the player, the player's forward is used.
                dir = point - player.transform.position;
                dir.y = 0f;
                dir = dir.sqrMagnitude < 0.01f ? player.transform.forward : dir;
            }

            var hit = new HitData();
            hit.m_damage = bite;
            hit.m_pushForce = push;
            hit.m_staggerMultiplier = stagger;
            hit.m_blockable = true;
            hit.m_dodgeable = true;
            // Marking the hit ranged also makes Answer skip it, on top of the _striking check.
            hit.m_ranged = true;
            hit.m_skill = item.m_shared.m_skillType;
            hit.m_hitType = HitData.HitType.PlayerHit;
            hit.m_point = point;
            hit.m_dir = dir.normalized;
            hit.SetAttacker(player);

            // The counter goes up before Damage and comes down in finally, so an exception inside
            // Damage cannot leave Answer blind to later hits.
            _striking++;
            try { who.Damage(hit); }
            finally { _striking--; }
        }

        /// <summary>Fire a game projectile and hand it the legendary's own damage. It spares
        /// its owner and friends and leaves no item behind.</summary>
        internal static Projectile Shoot(GameObject prefab, Player player, ItemDrop.ItemData item,
            Vector3 from, Vector3 dir, float speed, HitData.DamageTypes bite, float push, float life)
        {
            // The projectile is spawned facing dir, so callers pass a direction that is not zero.
            var fired = UnityEngine.Object.Instantiate(prefab, from, Quaternion.LookRotation(dir));
            if (fired == null) return null;
            if (!fired.activeSelf) fired.SetActive(true);
            var proj = fired.GetComponent<Projectile>();
            // A prefab with no Projectile component is destroyed again and null is returned;
            // callers check for null before touching the result.
            if (proj == null) { UnityEngine.Object.Destroy(fired); return null; }

            var hit = new HitData();
            hit.m_damage = bite;
            hit.m_pushForce = push;
            hit.m_blockable = true;
            hit.m_dodgeable = true;
            hit.m_backstabBonus = 1f;
            hit.m_skill = item.m_shared.m_skillType;
            hit.m_skillRaiseAmount = 0.05f;
            hit.m_hitType = HitData.HitType.PlayerHit;
            hit.SetAttacker(player);

            // The velocity is dir times speed, so callers pass a normalized dir for speed to mean
            // metres per second.
            proj.Setup(player, dir * speed, -1f, hit, item, null);
            // The owner and friendly targets are exempt, and no item is spawned on impact.
            proj.m_hitOwner = false;
            proj.m_hitFriendly = false;
            proj.m_noDamageFriendly = true;
            proj.m_respawnItemOnHit = false;
            proj.m_spawnItem = null;
            // A life of zero or less keeps the prefab's own time to live.
            if (life > 0f) proj.m_ttl = life;
            return proj;
        }

        /// <summary>
        /// The wielded weapon wins if it is a Supporter legendary. Otherwise the legend from
        /// LegendThrow.Holding is used, but only when ReturningThrow.Flying gives an item. When
        /// neither applies, both the result and item are null.
        /// </summary>
        private static Legend Carried(Player player, out ItemDrop.ItemData item)
        {
            item = player != null ? player.GetCurrentWeapon() : null;
            var legend = item == null ? null : SupporterLegendaries.Of(item);
            if (legend != null) return legend;
            legend = LegendThrow.Holding(player);
            item = legend == null ? null : ReturningThrow.Flying(player);
            return item != null ? legend : null;
        }

        /// <summary>
        /// Looks up a power's state by name on the legend. Every caller uses ?., so a null result
        /// means the legend lacks that power and the call is skipped.
        /// </summary>
        private static T Power<T>(Legend legend, string name) where T : class
        {
            return LegendLibrary.StateOf<T>(legend, name);
        }

        // ===== the blow =====

        /// <summary>Before a blow lands: was it the local player's, on a living creature that
        /// is not a player?</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static void Weigh(Character __instance, HitData hit, out bool __state)
        {
            // __state must start false because each early return leaves it as the answer.
            __state = false;
            if (__instance == null || hit == null || __instance.IsPlayer() || __instance.IsDead()) return;
            Player local = Player.m_localPlayer;
            // This is read before the damage is applied, so a foe killed by this very hit still
            // counts, because its health was above zero going in.
            __state = local != null && GameAccess.ByLocal(hit, local) && __instance.GetHealth() > 0f;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static void Answer(Character __instance, HitData hit, bool __state)
        {
            // Only hits that Weigh approved go on.
            if (!__state || __instance == null || hit == null) return;
            Player local = Player.m_localPlayer;
            ItemDrop.ItemData item;
            Legend legend = Carried(local, out item);
            // A legend with no classes gets no Jarl powers, even when it resolves.
            if (legend == null || item == null || legend.Classes.Count == 0) return;

            try
            {
                // Every kill is answered, whatever struck it.
                LegendSlain.When(__instance, "jarl", (who, at) =>
                {
                    Power<Starfall>(legend, "starfall")?.Slain(local, item, at);
                    Power<MeadToast>(legend, "mead_toast")?.Slain(local, item, legend);
                });

                // Ranged blows, this file's own strikes, the thrown weapon's strikes, blows
                // from another weapon and a second hit of the same attack are not a landed hit.
                if (hit.m_ranged || _striking > 0 || ReturningThrow.Striking
                    || local.GetCurrentWeapon() != item)
                {
                    return;
                }
                // When no attack is readable, current is null and every such hit passes the check
                // below.
                Attack current = CurrentAttack != null ? CurrentAttack(local) : null;
                if (current != null && current == _lastLanded) return;
                _lastLanded = current;

                // Both powers receive the same landed hit. WolfLeap runs first and also gets the
                // target.
                Power<WolfLeap>(legend, "wolf_leap")?.Land(local, item, __instance);
                Power<HearthEmber>(legend, "hearth_ember")?.Land(local, item);
            }
            catch (Exception e)
            {
                // The exception is logged and swallowed, so it does not escape the game's damage
                // call.
                Plugin.Detail("Supporter legendaries: " + legend.Prefab
                              + " could not answer a blow (" + e.Message + ").");
            }
        }

        // ===== the swing =====

        /// <summary>Every primary swing of the local player that actually started.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        private static void Swung(Humanoid __instance, bool __result, bool secondaryAttack)
        {
            // Only attacks the game actually started are counted, and only primary ones.
            if (!__result || secondaryAttack) return;
            if (!(__instance is Player player) || player != Player.m_localPlayer) return;
            ItemDrop.ItemData item = player.GetCurrentWeapon();
            // Only the wielded weapon is checked here; a thrown legend does not howl.
            var legend = item == null ? null : SupporterLegendaries.Of(item);
            if (legend == null || legend.Classes.Count == 0) return;

            // Swing advances the howl counter on every call and decides alone whether to howl.
            try { Power<StormHowl>(legend, "storm_howl")?.Swing(player, item); }
            catch (Exception e)
            {
                Plugin.Detail("Supporter legendaries: " + legend.Prefab
                              + " could not howl (" + e.Message + ").");
            }
        }

        // ===== the parry =====

        /// <summary>Before the block is rolled, the block timer tells whether this would be a
        /// perfect parry of the local player's.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), "BlockAttack", new[] { typeof(HitData), typeof(Character) })]
        private static void Brace(Humanoid __instance, out bool __state)
        {
            // The timer is read in the prefix because the block being rolled can change it.
            __state = false;
            if (!(__instance is Player player) || player != Player.m_localPlayer || BlockTimer == null) return;
            // While LegendCasts.Shield returns anything for the player, parries never arm the
            // eclipse.
            if (LegendCasts.Shield(player) != null) return;
            ItemDrop.ItemData item = player.GetCurrentWeapon();
            var legend = item == null ? null : SupporterLegendaries.Of(item);
            // Weapons without an eclipse power return before the timer is read.
            if (legend == null || Power<Eclipse>(legend, "eclipse") == null) return;
            float timer = BlockTimer(player);
            // The weapon must have a timed-block bonus above 1. Example: a bonus of 1.5 with a
            // timer of 0.1 arms the eclipse, while a timer of 0.3 or -1 does not.
            __state = item.m_shared.m_timedBlockBonus > 1f && timer != -1f && timer < ParryWindow;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), "BlockAttack", new[] { typeof(HitData), typeof(Character) })]
        private static void Parried(Humanoid __instance, bool __result, bool __state)
        {
            // Both conditions must hold: the prefix judged the block perfect, and BlockAttack
            // reports that the block succeeded.
            if (!__state || !__result || !(__instance is Player player)) return;
            ItemDrop.ItemData item = player.GetCurrentWeapon();
            var legend = item == null ? null : SupporterLegendaries.Of(item);
            if (legend == null) return;
            // The weapon is read again here; the cooldown inside Eclipse.Parried guards against
            // repeats.
            try { Power<Eclipse>(legend, "eclipse")?.Parried(player, item, legend); }
            catch (Exception e)
            {
                Plugin.Detail("Supporter legendaries: " + legend.Prefab
                              + " could not bring the eclipse (" + e.Message + ").");
            }
        }
    }

    /// <summary>Clamped readers of a power's settings.</summary>
    internal abstract class JarlHubClass : LegendPowerClass
    {
        /// <summary>
        /// Reads a setting with a fallback, then clamps it. Example: a stored 1 read with bounds 2
        /// to 20 becomes 2.
        /// </summary>
        protected static float Clamp(Dictionary<string, object> p, string key, float fallback, float low, float high)
        { return Mathf.Clamp(LegendDefinitions.Num(p, key, fallback), low, high); }
        /// <summary>
        /// Integer version of the same read and clamp.
        /// </summary>
        protected static int Count(Dictionary<string, object> p, string key, int fallback, int low, int high)
        { return Mathf.Clamp(LegendDefinitions.Int(p, key, fallback), low, high); }
    }

    /// <summary>The shout at the swing: every Nth swing howls a cone of lightning ahead of
    /// the player, a short delay after the swing starts.</summary>
    internal sealed class StormHowl
    {
        /// <summary>
        /// The howl fires on every Every-th counted swing; values below 2 behave as 2.
        /// </summary>
        internal int Every = 5;
        internal float Range = 22f;
        internal float Angle = 45f;
        /// <summary>
        /// The fraction of the weapon's damage roll that each howl hit carries.
        /// </summary>
        internal float Share = 0.55f;
        internal float Push = 90f;
        internal float Stagger = 2f;
        internal float Delay = 0.3f;
        internal string Look = "fx_eikthyr_forwardshockwave";
        internal string Sound = "sfx_fenring_howl";
        internal string Hit = "fx_lightningweapon_hit";

        /// <summary>
        /// Swings counted since the last howl; it belongs to this instance and is reset by Forge.
        /// </summary>
        private int _swung;

        /// <summary>
        /// Resets the swing count and returns a text fragment built from Every and the unscaled
        /// Range.
        /// </summary>
        internal string Forge() { _swung = 0; return ", and every " + Every.ToString(CultureInfo.InvariantCulture)
            + "th swing howls a line of lightning " + Mathf.RoundToInt(Range).ToString(CultureInfo.InvariantCulture) + " m ahead"; }

        internal void Swing(Player player, ItemDrop.ItemData item)
        {
            _swung++;
            // Example with Every at 5: swings 1 to 4 return here, and the 5th resets the count and
            // howls. The count also rises when player or item is null, and then the howl waits for
            // the next swing.
            if (_swung < Mathf.Max(2, Every) || player == null || item == null) return;
            _swung = 0;
            // The howl itself is an IEnumerator handed to Supporters.Run, so the damage comes
            // after Delay and not inside StartAttack.
            Supporters.Run(Howl(player, item));
        }

        private IEnumerator Howl(Player player, ItemDrop.ItemData item)
        {
            if (Delay > 0f) yield return new WaitForSeconds(Delay);
            // Everything is checked again after the wait, because the player may have died or
            // stopped being the local player meanwhile.
            if (player == null || player.IsDead() || item == null || player != Player.m_localPlayer) yield break;

            Vector3 at = player.transform.position;
            Vector3 ahead = JarlPowers.Flat(player.GetAimDir(player.GetCenterPoint()), player.transform.forward);
            // The effect is placed 2.5 m ahead of the feet, facing the flattened aim.
            JarlPowers.Show(Look, at + ahead * 2.5f, ahead, LegendFx.Big(0.7f, 1f));
            OdinsTwinBlades.Show(Sound, at);

            // The base range is scaled by the item's reach growth, so Describe shows the same
            // scaled number.
            float reach = Range * LegendGrowth.Reach(item);
            // Half the cone width on each side: 45 degrees gives 22.5 to the left and right of
            // ahead.
            float half = Angle * 0.5f;
            var near = new List<Character>(32);
            OdinsTwinBlades.Around(player, at, reach, near);

            // One damage roll is shared by every foe in this howl.
            var dmg = JarlPowers.Of(HitData.DamageType.Lightning, OdinsTwinBlades.Roll(player, item, Share));
            int struck = 0;
            foreach (Character who in near)
            {
                Vector3 toward = who.transform.position - at;
                toward.y = 0f;
                // Distance is measured on the flat, so height differences do not shorten the
                // reach.
                if (toward.magnitude > reach) continue;
                // Foes within 1 m skip the angle test, so one standing on the player is struck
                // whatever its bearing.
                if (toward.sqrMagnitude > 1f && Vector3.Angle(ahead, toward) > half) continue;

                // Every foe is pushed along the howl's direction rather than away from the player.
                JarlPowers.Strike(player, item, who, dmg, Push, Stagger, ahead);
                OdinsTwinBlades.Show(Hit, who.GetCenterPoint());
                struck++;
            }

            Plugin.Detail("Supporter legendaries: the storm-wolf howled across " + struck + ".");
        }

        /// <summary>
        /// Tooltip numbers are the swing count, the grown range and the rounded share of
        /// OdinsTwinBlades.Might.
        /// </summary>
        internal string Describe(ItemDrop.ItemData item, Legend legend) { return Loc.T(LegendCharge.Key(legend, "_power_storm_howl", "legend_power_storm_howl"), Every.ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(Range * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(OdinsTwinBlades.Might(item) * Share).ToString(CultureInfo.InvariantCulture)); }
    }

    /// <summary>The slaying: a kill drops a storm of stars on the foes left around where the
    /// thing died, nearest first, then on the ground around it. A cooldown keeps it from
    /// falling again at once.</summary>
    internal sealed class Starfall
    {
        internal string Star = "projectile_FimbulvinterMeteor";
        internal int Stars = 4;
        internal float Radius = 12f;
        internal float Blast = 3f;
        internal float Share = 0.3f;
        internal HitData.DamageType Element = HitData.DamageType.Fire;
        internal float Height = 22f;
        internal float Speed = 34f;
        internal float Gap = 0.15f;
        internal float Push = 60f;
        internal float Cooldown = 6f;
        internal Color Tint = Color.clear;
        internal float Glow = 2f;

        /// <summary>
        /// Time.time before which no stars fall; zero means ready.
        /// </summary>
        private float _readyAt;
        /// <summary>
        /// Makes sure the missing-prefab warning is written once per instance.
        /// </summary>
        private bool _warned;

        /// <summary>
        /// Clears the cooldown and returns the text fragment.
        /// </summary>
        internal string Forge() { _readyAt = 0f; return ", and what falls to it brings down "
            + Stars.ToString(CultureInfo.InvariantCulture) + " stars"; }

        /// <param name="where">Where the thing died, from the kill's own announcement.</param>
        internal void Slain(Player player, ItemDrop.ItemData item, Vector3 where)
        {
            if (player == null || item == null || Time.time < _readyAt) return;

            var prefab = PrefabManager.Instance.GetPrefab(Star);
            // The prefab must exist and carry a Projectile, because Shoot relies on one.
            if (prefab == null || prefab.GetComponent<Projectile>() == null)
            {
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Log.LogWarning("Supporter legendaries: the game has no " + Star
                                          + " to bring down as a star, so the Starfall does nothing."
                                          + " Everything else is unaffected.");
                }
                return;
            }

            // Armed only when the stars can actually fall: a named miss stays unspent.
            _readyAt = Time.time + Cooldown;
            Supporters.Run(Fall(player, item, prefab, where));
        }

        private IEnumerator Fall(Player player, ItemDrop.ItemData item, GameObject prefab, Vector3 where)
        {
            var near = new List<Character>(16);
            OdinsTwinBlades.Around(player, where, Radius * LegendGrowth.Reach(item), near);
            // Foes are ordered by squared distance to the kill point, nearest first.
            near.Sort((a, b) =>
            {
                Vector3 da = a.transform.position - where, db = b.transform.position - where;
                return da.sqrMagnitude.CompareTo(db.sqrMagnitude);
            });

            float blast = Blast * LegendGrowth.Reach(item);
            for (int i = 0; i < Stars; i++)
            {
                // Checked before every star because the loop yields between stars.
                if (player == null || player.IsDead() || item == null || player != Player.m_localPlayer)
                {
                    yield break;
                }

                Vector3 ground;
                // Targets repeat in order: 4 stars and 2 foes land on foe 0, foe 1, foe 0, foe 1.
                // A foe that is gone by now, and an empty list, fall through to random ground.
                if (near.Count > 0 && near[i % near.Count] != null)
                {
                    ground = near[i % near.Count].transform.position;
                }
                else
                {
                    // The random point lies within 4 m of the kill, set to terrain height when
                    // ZoneSystem is there.
                    Vector2 jitter = UnityEngine.Random.insideUnitCircle * 4f;
                    ground = where + new Vector3(jitter.x, 0f, jitter.y);
                    if (ZoneSystem.instance != null) ground.y = ZoneSystem.instance.GetGroundHeight(ground);
                }

                // Each star starts Height above the target and Height times 0.3 to one side, so it
                // falls slanted: with 22 that is 6.6 m sideways.
                Vector2 offset = UnityEngine.Random.insideUnitCircle.normalized * (Height * 0.3f);
                Vector3 from = ground + new Vector3(offset.x, Height, offset.y);
                Vector3 dir = (ground - from).normalized;
                // Every star gets its own damage roll, in the configured element.
                var dmg = JarlPowers.Of(Element, OdinsTwinBlades.Roll(player, item, Share));

                // The lifetime is Height times 1.6 over Speed: 22 times 1.6 over 34 is about 1.04
                // s. The slanted drop of about 23 m takes about 0.68 s at 34 m/s, which leaves
                // room to spare.
                var star = JarlPowers.Shoot(prefab, player, item, from, dir, Speed, dmg, Push, Height * 1.6f / Speed);
                if (star != null)
                {
                    // The area blast grows with reach, and the star does not stay after striking
                    // static ground.
                    star.m_aoe = blast;
                    star.m_stayAfterHitStatic = false;
                    // The default Tint, Color.clear, has zero alpha, so no tint is applied unless
                    // one is set.
                    if (Tint.a > 0f) LegendKit.Drench(star.gameObject, Tint, Glow, false);
                }

                if (Gap > 0f) yield return new WaitForSeconds(Gap);
            }

            // The count reported is the number of foes found around the kill point, not the number
            // struck.
            Plugin.Detail("Supporter legendaries: the night let " + Stars + " star(s) fall on "
                          + near.Count + " foe(s).");
        }

        internal string Describe(ItemDrop.ItemData item, Legend legend) { return Loc.T(LegendCharge.Key(legend, "_power_starfall", "legend_power_starfall"), Stars.ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(OdinsTwinBlades.Might(item) * Share).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(Radius * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(Cooldown).ToString(CultureInfo.InvariantCulture)); }
    }

    /// <summary>The guard that sings back: a PERFECT parry opens an eclipse, striking every
    /// foe around the bearer with spirit damage, then waits out its cooldown.</summary>
    internal sealed class Eclipse
    {
        internal float Radius = 5f;
        internal float Share = 0.5f;
        internal float Push = 60f;
        internal float Stagger = 3f;
        internal float Cooldown = 5f;
        internal string Look = "vfx_ShadowPerson_death";
        internal string Sound = "sfx_ghost_attack";
        internal string Hit = "vfx_ShadowPerson_hit";

        /// <summary>
        /// Time.time before which another parry does nothing.
        /// </summary>
        private float _readyAt;

        /// <summary>
        /// Clears the cooldown and returns the text fragment.
        /// </summary>
        internal string Forge() { _readyAt = 0f; return ", and a perfect parry brings on an eclipse "
            + Mathf.RoundToInt(Radius).ToString(CultureInfo.InvariantCulture) + " m around"; }

        internal void Parried(Player player, ItemDrop.ItemData item, Legend legend)
        {
            if (player == null || item == null || Time.time < _readyAt) return;
            // The cooldown starts as soon as the eclipse opens, even if no foe is near.
            _readyAt = Time.time + Cooldown;

            Vector3 at = player.GetCenterPoint();
            // The look is placed at the feet and the sound at the centre point.
            OdinsTwinBlades.Show(Look, player.transform.position);
            OdinsTwinBlades.Show(Sound, at);

            var near = new List<Character>(16);
            OdinsTwinBlades.Around(player, at, Radius * LegendGrowth.Reach(item), near);
            // One spirit roll is shared by every foe struck.
            var dmg = JarlPowers.Of(HitData.DamageType.Spirit, OdinsTwinBlades.Roll(player, item, Share));
            foreach (Character who in near)
            {
                // A zero away makes Strike push each foe directly away from the player.
                JarlPowers.Strike(player, item, who, dmg, Push, Stagger, Vector3.zero);
                OdinsTwinBlades.Show(Hit, who.GetCenterPoint());
            }

            // The top-left message uses the legend's own key when LegendCharge.Key finds one, with
            // the shared key as fallback.
            player.Message(MessageHud.MessageType.TopLeft, Loc.T(LegendCharge.Key(legend, "_eclipse", "legend_eclipse")), 0,
                null);
            Plugin.Detail("Supporter legendaries: the eclipse fell on " + near.Count + ".");
        }

        /// <summary>
        /// Tooltip numbers are the grown radius, the damage share and the rounded cooldown.
        /// </summary>
        internal string Describe(ItemDrop.ItemData item, Legend legend) { return Loc.T(LegendCharge.Key(legend, "_power_eclipse", "legend_power_eclipse"), Mathf.RoundToInt(Radius * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(OdinsTwinBlades.Might(item) * Share).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(Cooldown).ToString(CultureInfo.InvariantCulture)); }
    }

    /// <summary>The kindled horn: every N landed hits, the game's own staff fireball is
    /// loosed along the player's aim and burns on arrival through its area blast.</summary>
    internal sealed class HearthEmber
    {
        internal string Ember = "staff_fireball_projectile";
        internal int Every = 4;
        internal float Share = 0.45f;
        internal float Speed = 26f;
        internal float Blast = 3f;
        internal float Life = 3.6f;
        internal float Push = 30f;
        internal HitData.DamageType Element = HitData.DamageType.Fire;

        /// <summary>
        /// Landed hits counted since the last ember.
        /// </summary>
        private int _landed;
        /// <summary>
        /// Makes sure the missing-prefab warning is written once per instance.
        /// </summary>
        private bool _warned;

        /// <summary>
        /// Resets the hit count and returns the text fragment.
        /// </summary>
        internal string Forge() { _landed = 0; return ", and every " + Every.ToString(CultureInfo.InvariantCulture)
            + "th stab that lands looses an ember"; }

        internal void Land(Player player, ItemDrop.ItemData item)
        {
            _landed++;
            // Values of Every below 2 behave as 2. While ChannelBeam.Busy holds, the count is not
            // reset, so the first landed hit after the beam ends fires at once.
            if (_landed < Mathf.Max(2, Every) || player == null || item == null || ChannelBeam.Busy) return;
            // The count resets before the prefab check, so a missing prefab costs the charge and
            // is reported only once.
            _landed = 0;

            var prefab = PrefabManager.Instance.GetPrefab(Ember);
            if (prefab == null || prefab.GetComponent<Projectile>() == null)
            {
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Log.LogWarning("Supporter legendaries: the game has no " + Ember
                                          + " for the Hearth Ember, so the spear looses nothing."
                                          + " Everything else is unaffected.");
                }
                return;
            }

            // The ember starts at a hand position from OdinsTwinBlades.HandOf and follows the aim
            // from that point.
            Vector3 from = OdinsTwinBlades.HandOf(player, false);
            Vector3 dir = player.GetAimDir(from);
            if (dir.sqrMagnitude < 0.01f) dir = player.transform.forward;
            dir.Normalize();
            var dmg = JarlPowers.Of(Element, OdinsTwinBlades.Roll(player, item, Share));
            // It spawns 0.8 m ahead along the aim, away from the player's own collider, with Life
            // as its time to live.
            var ball = JarlPowers.Shoot(prefab, player, item, from + dir * 0.8f, dir, Speed, dmg, Push, Life);
            // The area blast is what burns on arrival, scaled by the item's reach growth.
            if (ball != null) ball.m_aoe = Blast * LegendGrowth.Reach(item);
        }

        /// <summary>
        /// Tooltip numbers are the hit count, the damage share and the grown blast radius.
        /// </summary>
        internal string Describe(ItemDrop.ItemData item, Legend legend) { return Loc.T(LegendCharge.Key(legend, "_power_hearth_ember", "legend_power_hearth_ember"), Every.ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(OdinsTwinBlades.Might(item) * Share).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(Blast * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture)); }
    }

    /// <summary>The feast song: every N kills the horn goes round – every player near, the
    /// killer included, is healed by a share of their max health, and the foes around the
    /// killer burn.</summary>
    internal sealed class MeadToast
    {
        /// <summary>
        /// Unlike the other counters this one is not raised to 2, so a value of 1 or less toasts on
        /// every kill.
        /// </summary>
        internal int Kills = 3;
        /// <summary>
        /// Radius in metres for finding players to heal; it is not scaled by reach.
        /// </summary>
        internal float Guests = 12f;
        /// <summary>
        /// Fraction of each guest's maximum health restored.
        /// </summary>
        internal float Heal = 0.12f;
        internal float Radius = 6f;
        internal float Share = 0.4f;
        internal float Push = 40f;
        internal string Pour = "vfx_MeadSplash";
        internal string Sound = "sfx_MeadBurp";
        internal string Burst = "fx_fireball_staff_explosion";
        internal string Glow = "vfx_Potion_health_medium";

        /// <summary>
        /// Kills counted since the last toast.
        /// </summary>
        private int _slain;

        /// <summary>
        /// Resets the kill count and returns the text fragment.
        /// </summary>
        internal string Forge() { _slain = 0; return ", and every " + Kills.ToString(CultureInfo.InvariantCulture)
            + "th kill sends the horn round"; }

        internal void Slain(Player player, ItemDrop.ItemData item, Legend legend)
        {
            _slain++;
            // The kill count rises even when player or item is null, and then the toast waits for
            // the next kill.
            if (_slain < Kills || player == null || item == null) return;
            _slain = 0;

            Vector3 at = player.transform.position;
            OdinsTwinBlades.Show(Pour, player.GetCenterPoint());
            OdinsTwinBlades.Show(Sound, at);
            OdinsTwinBlades.Show(Burst, at);

            // Every player near, the killer included.
            var guests = new List<Player>();
            Player.GetPlayersInRange(at, Guests, guests);
            // The killer is added if the range query left them out, so they are always a guest.
            if (!guests.Contains(player)) guests.Add(player);

            int warmed = 0;
            foreach (Player guest in guests)
            {
                if (guest == null || guest.IsDead()) continue;
                // Healing is rounded to whole points. Example: 150 maximum health times 0.12 gives
                // 18. A result of 0 is skipped.
                float restore = Mathf.Round(guest.GetMaxHealth() * Heal);
                if (restore <= 0f) continue;
                guest.Heal(restore);
                OdinsTwinBlades.Show(Glow, guest.transform.position);
                warmed++;
            }

            var near = new List<Character>(16);
            // Foes are gathered around the killer, not around the kill, within the reach-scaled
            // Radius.
            OdinsTwinBlades.Around(player, player.GetCenterPoint(), Radius * LegendGrowth.Reach(item), near);
            var dmg = JarlPowers.Of(HitData.DamageType.Fire, OdinsTwinBlades.Roll(player, item, Share));
            // Each burn uses stagger 1 and a zero away, so foes are pushed outward from the
            // killer.
            foreach (Character who in near) JarlPowers.Strike(player, item, who, dmg, Push, 1f, Vector3.zero);

            // The toast message uses the legend's key when one exists.
            player.Message(MessageHud.MessageType.TopLeft, Loc.T(LegendCharge.Key(legend, "_toast", "legend_mead_toast")), 0, null);
            Plugin.Detail("Supporter legendaries: the horn went round " + warmed
                          + " guest(s) and burned " + near.Count + ".");
        }

        /// <summary>
        /// Heal is shown as a percentage: 0.12 becomes 12. The guest range is shown unscaled, while
        /// the burn radius is scaled by reach.
        /// </summary>
        internal string Describe(ItemDrop.ItemData item, Legend legend) { return Loc.T(LegendCharge.Key(legend, "_power_mead_toast", "legend_power_mead_toast"), Kills.ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(Guests).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(Heal * 100f).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(Radius * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(OdinsTwinBlades.Might(item) * Share).ToString(CultureInfo.InvariantCulture)); }
    }
}
