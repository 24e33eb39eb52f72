using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Patches here run only for the local player's spear, and all state below is static, so one
    /// spear's powers are tracked per client.
    /// </summary>
    [HarmonyPatch]
    internal static class LandeTor
    {
        internal const string Prefab = "MP_Legend_LandeTor";

        /// <summary>Hold-charge name (one legendary held at a time): the world tree's rising.</summary>
        private const string HoldName = "LandeTor";

        /// <summary>Hard cap on marked foes, so spam cannot grow the registry without bound.</summary>
        private const int MostSeeds = 48;

        /// <summary>
        /// Set pieces are matched by drop prefab name, so a renamed piece silently stops counting
        /// toward Kin.
        /// </summary>
        private static readonly string[] Warden =
        {
            "MP_Legend_ZalrerexJardvordrHelm", "MP_Legend_ZalrerexJardvordrChest",
            "MP_Legend_ZalrerexJardvordrLegs", "MP_Legend_ZalrerexJardvordrCape"
        };

        /// <summary>
        /// These accessors may come back null if a field cannot be found, so every patch checks
        /// them before calling.
        /// </summary>
        private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackOwner =
            SafeAccess.FieldRef<Attack, Humanoid>("m_character");
        private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackWeapon =
            SafeAccess.FieldRef<Attack, ItemDrop.ItemData>("m_weapon");
        private static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack =
            SafeAccess.FieldRef<Humanoid, Attack>("m_currentAttack");
        private static readonly AccessTools.FieldRef<Projectile, Character> ShotOwner =
            SafeAccess.FieldRef<Projectile, Character>("m_owner");

        /// <summary>
        /// Foes the world tree's roots have marked, keyed to when the mark lapses. Removed when they
        /// fall; pruned as others lapse.
        /// </summary>
        private static readonly Dictionary<Character, float> Seeds = new Dictionary<Character, float>();
        /// <summary>
        /// Reused scratch list so pruning does not allocate; it is cleared before and after each
        /// use.
        /// </summary>
        private static readonly List<Character> Gone = new List<Character>(8);
        private static readonly List<Character> Scan = new List<Character>(32);

        /// <summary>
        /// Landing state lives only between the Projectile.SpawnOnHit prefix and postfix, so the
        /// DropItem postfix inside that call can match the dropped item.
        /// </summary>
        private static ItemDrop.ItemData _landing;
        private static Vector3 _landingAt;
        private static Player _thrower;

        /// <summary>The last attack that landed, so one swing counts once.</summary>
        private static Attack _lastLanded;

        /// <summary>Seconds the legendary's key has been held, while the spear stands.</summary>
        private static float _held;

        /// <summary>True once the hold has gathered the tree.</summary>
        private static bool _gathered;
        /// <summary>
        /// Time of the last lapse sweep in Tick, so pruning runs at most once every two seconds.
        /// </summary>
        private static float _prunedAt;

        /// <summary>True while the spear's own strike lands, so it is not counted a second time.</summary>
        private static bool _quiet;

        /// <summary>The spear pair last seen armed or not, so the scan runs once per switch.</summary>
        private static ItemDrop.ItemData.SharedData _armed;
        /// <summary>
        /// Cache of the last non-matching weapon data, so Armed skips the name check until the held
        /// item changes.
        /// </summary>
        private static ItemDrop.ItemData.SharedData _notArmed;

        /// <summary>Melee land strikes seen, for the harness heartbeat.</summary>
        internal static int Melee;

        /// <summary>How many foes the tree's roots hold right now.</summary>
        internal static int SeedCount => Seeds.Count;

        /// <summary>How grown a spear is, 0..1.</summary>
        internal static float Growth(ItemDrop.ItemData item)
        {
            // Growth outside 0..1 is clamped, so every Lerp over grown worths stays between its
            // two ends.
            return item == null ? 0f : Mathf.Clamp01(LegendGrowth.Grown(item));
        }

        /// <summary>How a strike lands: a split of its strength, some of it poison.</summary>
        internal static HitData.DamageTypes Bite(float amount, float poison)
        {
            HitData.DamageTypes damage = default;
            // Poison is clamped to 0..1 so the two parts always sum to amount; for example 10 with
            // poison 0.5 gives 5 pierce and 5 poison.
            float p = Mathf.Clamp01(poison);
            damage.m_pierce = amount * (1f - p);
            damage.m_poison = amount * p;
            return damage;
        }

        private static T Power<T>(Legend legend, string name) where T : class
        {
            return LegendLibrary.StateOf<T>(legend, name);
        }

        /// <summary>The set power on this spear, or null.</summary>
        internal static WardensKin KinOf(ItemDrop.ItemData item)
        {
            return Power<WardensKin>(item == null ? null : SupporterLegendaries.Of(item), "wardens_kin");
        }

        /// <summary>How many of the four set parts you wear.</summary>
        internal static int Kin(Player player)
        {
            if (player == null) return 0;
            int kin = 0;
            // Pieces are counted per worn item, so two copies of one piece would count twice.
            foreach (ItemDrop.ItemData item in LegendGrowth.WornCached(player))
            {
                string prefab = item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
                if (prefab != null && Array.IndexOf(Warden, prefab) >= 0) kin++;
            }
            return kin;
        }

        /// <summary>True if the held item is this spear, by what carries it.</summary>
        internal static bool Ours(ItemDrop.ItemData held)
        {
            return held != null && held.m_dropPrefab != null && held.m_dropPrefab.name == Prefab;
        }

        /// <summary>
        /// Caller must pass a non-null player; it is dereferenced at once.
        /// </summary>
        private static bool Armed(Player player)
        {
            ItemDrop.ItemData held = player.GetCurrentWeapon();
            if (held == null || held.m_shared == null) return false;
            // Compares shared data by reference: a cached hit answers without reading the prefab
            // name again.
            if (held.m_shared == _armed) return true;
            if (held.m_shared == _notArmed) return false;
            if (!Ours(held))
            {
                _notArmed = held.m_shared;
                return false;
            }
            _armed = held.m_shared;
            return true;
        }

        /// <summary>The held spear's state, if this is it.</summary>
        internal static Legend Held(Player player, out ItemDrop.ItemData held)
        {
            held = player != null ? player.GetCurrentWeapon() : null;
            return Ours(held) ? SupporterLegendaries.Of(held) : null;
        }

        /// <summary>True if <paramref name="who"/> may be hit by the spear's powers.</summary>
        internal static bool Fair(Player player, Character who)
        {
            if (player == null || who == null || who == player || who.IsDead()) return false;
            // Non-player characters go to the faction check; players go to the PvP rule check.
            if (!who.IsPlayer()) return LegendPowers.Foe(player, who);
            // Players are hit only where the PvP rules allow it.
            return CysaRa.Api.PowerApi.CanHit(player, who, true);
        }

        /// <summary>The foes within <paramref name="radius"/> of <paramref name="at"/> that may
        /// fairly be hit.</summary>
        internal static List<Character> Near(Player player, Vector3 at, float radius)
        {
            List<Character> near = new List<Character>(16);
            float radius2 = radius * radius;
            foreach (Character who in Character.GetAllCharacters())
            {
                if (who == null) continue;
                // Squared distance avoids a square root per character; radius 10 compares against
                // 100.
                if ((who.transform.position - at).sqrMagnitude > radius2) continue;
                if (Fair(player, who)) near.Add(who);
            }
            return near;
        }

        /// <summary>Shows an effect once in place, tinted when it glows.</summary>
        internal static void Look(string look, Vector3 at, float scale, Color tint, float glow = 0f)
        {
            if (string.IsNullOrEmpty(look) || LegendFx.Blind) return;
            GameObject drawn = LegendFx.Show(look, at, Quaternion.identity, LegendFx.Big(scale * 0.8f, scale),
                3f, FxNear.Push);
            if (drawn != null && glow > 0f) LegendKit.Drench(drawn, tint, glow);
        }

        /// <summary>Holds a foe under the world tree until <paramref name="lasts"/> from now.</summary>
        internal static void Seed(Character who, float lasts, string mark, Color tint)
        {
            if (who == null || who.IsDead() || lasts <= 0f) return;
            // When the registry is full and this foe is new, lapsed foes are swept and then, if
            // still full, the one lapsing soonest is dropped.
            if (!Seeds.ContainsKey(who) && Seeds.Count >= MostSeeds) Prune(true);
            // Read before writing, so the mark effect plays only when a foe was not already held.
            bool fresh = !Seeded(who);
            float was;
            // A new mark never shortens an existing one: the later lapse time wins.
            Seeds[who] = Mathf.Max(Seeds.TryGetValue(who, out was) ? was : 0f, Time.time + lasts);
            if (fresh) Look(mark, who.GetCenterPoint(), 0.8f, tint, 1.4f);
        }

        internal static bool Seeded(Character who)
        {
            float lasts;
            // A lapsed entry still sitting in the dictionary counts as not held.
            return who != null && Seeds.TryGetValue(who, out lasts) && Time.time <= lasts;
        }

        /// <summary>Lets a foe go, true when they were held.</summary>
        internal static bool Unseed(Character who)
        {
            bool was = Seeded(who);
            // Removes even a lapsed entry, while the return only reports a live hold.
            if (who != null) Seeds.Remove(who);
            return was;
        }

        private static void Prune(bool oldest)
        {
            Gone.Clear();
            Character least = null;
            float earliest = float.MaxValue;
            foreach (KeyValuePair<Character, float> seed in Seeds)
            {
                // Dead, destroyed or lapsed entries are gathered first, because removing during
                // enumeration would throw.
                if (seed.Key == null || seed.Key.IsDead() || Time.time > seed.Value)
                {
                    Gone.Add(seed.Key);
                    continue;
                }
                if (seed.Value < earliest)
                {
                    earliest = seed.Value;
                    least = seed.Key;
                }
            }
            foreach (Character lost in Gone) Seeds.Remove(lost);
            Gone.Clear();
            // Eviction only when called for room and the registry is still full after the sweep.
            if (oldest && Seeds.Count >= MostSeeds && least != null) Seeds.Remove(least);
        }

        /// <summary>Strikes a foe on your behalf; players take only the pvp share.</summary>
        internal static void Hit(Player player, ItemDrop.ItemData item, Character who, float amount,
            float poison, float push, float stagger, Vector3 way, float pvp)
        {
            if (player == null || item == null || who == null || who.IsDead() || amount <= 0f) return;
            // Players take only the pvp share of both damage and push; others take it whole.
            float lower = who.IsPlayer() ? pvp : 1f;
            bool was = _quiet;
            // Raising _quiet around the strike keeps Struck from counting this hit as a melee
            // landing; the previous value is restored so nested hits keep their state.
            _quiet = true;
            try
            {
                JarlPowers.Strike(player, item, who, Bite(amount * lower, poison),
                    push * lower, (who.IsPlayer() || who.IsBoss()) ? Mathf.Min(1f, stagger) : stagger, way);
            }
            finally
            {
                _quiet = was;
            }
        }

        /// <summary>True while this spear's tree can claim the full charge.</summary>
        internal static bool Claims(Player player)
        {
            // Only the local player's full charge can be claimed.
            if (player == null || player != Player.m_localPlayer || !LegendCharge.Filled) return false;
            Legend legend = Held(player, out _);
            return Power<YggdrasilRises>(legend, "yggdrasil_rises") != null;
        }

        internal static void Forget()
        {
            Seeds.Clear();
            _held = 0f;
            _gathered = false;
            _landing = null;
            _thrower = null;
            _lastLanded = null;
        }

        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            // Early out when nothing is held, marked or armed, so an idle client pays only the
            // Armed cache check.
            if (player == null || (Seeds.Count == 0 && _held <= 0f && !Armed(player))) return;
            try
            {
                if (player.IsDead())
                {
                    // Death clears all marks and any hold in progress.
                    Forget();
                    return;
                }
                if (Seeds.Count > 0 && Time.time - _prunedAt > 2f)
                {
                    _prunedAt = Time.time;
                    Prune(false);
                }
                if (Held(player, out ItemDrop.ItemData weapon) is Legend owned
                    && Power<YggdrasilRises>(owned, "yggdrasil_rises") is YggdrasilRises tree)
                {
                    Charge(player, weapon, tree);
                }
                else
                {
                    // Switching away from the spear drops the hold, so the charge restarts from
                    // zero.
                    _held = 0f;
                    _gathered = false;
                }
            }
            catch (Exception ex)
            {
                LegendKit.Warn("the earth spear lost its roots", ex);
            }
        }

        private static void Charge(Player player, ItemDrop.ItemData held, YggdrasilRises tree)
        {
            // The hold only counts while the player stands free, and never while a tree is already
            // up.
            bool stand = !player.InAttack() && !player.IsDead() && !player.IsSwimming() && !player.IsTeleporting()
                && !player.IsStaggering() && !LegendKit.Busy(player) && !tree.Growing;
            if (LegendHold.Gate(player, HoldName, stand, true, null))
            {
                _held += Time.deltaTime;
                // Gather fires once, at Hold seconds; the tree waits for a further Charge seconds
                // or for release.
                if (!_gathered && _held >= tree.Hold)
                {
                    _gathered = true;
                    Look(tree.Gather, player.transform.position, 1f, tree.Tint, 1.2f);
                    LegendKit.Say(player, "legend_landetor_tree_gather");
                }
                // Still holding and not yet fully charged: keep waiting.
                if (_held < tree.Hold + tree.Charge) return;
            }
            else if (!_gathered || LegendHold.Key())
            {
                _held = 0f;
                _gathered = false;
                return;
            }
            // Charge fraction since the gather, with Charge floored at 0.1 to avoid dividing by
            // zero; Hold 0.8, Charge 1.4 and 1.5 held gives 0.5.
            float wound = Mathf.Clamp01((_held - tree.Hold) / Mathf.Max(0.1f, tree.Charge));
            _held = 0f;
            _gathered = false;
            Release(player, held, tree, wound);
        }

        /// <summary>Looses the tree, and spends the charge only when it rose.</summary>
        internal static bool Release(Player player, ItemDrop.ItemData held, YggdrasilRises tree, float wound)
        {
            bool made = tree.Loose(player, held, wound);
            LegendHold.Loosed(HoldName, made);
            // The charge bar is spent only when the tree actually rose.
            if (made) LegendCharge.Spend();
            return made;
        }

        /// <summary>A swing of this spear looses its jade seed.</summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
        private static void Trigger(Attack __instance)
        {
            if (__instance == null || AttackOwner == null || AttackWeapon == null) return;
            // Thrown attacks are skipped here; the thrown spear is handled by Landing.
            if (__instance.m_attackType == Attack.AttackType.Projectile) return;
            Humanoid attacker = AttackOwner(__instance);
            if (attacker != Player.m_localPlayer || Player.m_localPlayer == null) return;
            ItemDrop.ItemData weapon;
            Legend legend = Held(attacker as Player, out weapon);
            // The attack must be made with the held spear itself, not another weapon.
            if (legend == null || AttackWeapon(__instance) != weapon) return;
            try
            {
                Power<JadeSeed>(legend, "jade_seed")?.Loose(Player.m_localPlayer, weapon);
            }
            catch (Exception ex)
            {
                LegendKit.Warn("the jade seed would not fly", ex);
            }
        }

        /// <summary>A thrown spear is noted as it lands, so the drop it leaves can take root there.</summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Projectile), "SpawnOnHit", typeof(GameObject),
            typeof(Collider), typeof(Vector3))]
        private static void Landing(Projectile __instance)
        {
            // Cleared first so a stale landing from an earlier throw can never match.
            _landing = null;
            _thrower = null;
            if (__instance == null || __instance.m_spawnItem == null || ShotOwner == null) return;
            if (!Ours(__instance.m_spawnItem)) return;
            Player thrower = ShotOwner(__instance) as Player;
            if (thrower == null || thrower != Player.m_localPlayer) return;
            ItemDrop.ItemData item = __instance.m_spawnItem;
            if (Power<Taproot>(SupporterLegendaries.Of(item), "taproot") == null) return;
            _landing = item;
            _landingAt = __instance.transform.position;
            _thrower = thrower;
        }

        /// <summary>
        /// Clears the landing after SpawnOnHit, so a later unrelated DropItem cannot take root.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Projectile), "SpawnOnHit", typeof(GameObject),
            typeof(Collider), typeof(Vector3))]
        private static void Landed()
        {
            _landing = null;
            _thrower = null;
        }

        /// <summary>The dropped spear takes root where it landed.</summary>
        [HarmonyPostfix, HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.DropItem))]
        private static void Planted(ItemDrop.ItemData item, ItemDrop __result)
        {
            // Only the drop of the exact item noted in Landing takes root.
            if (_landing == null || item != _landing || __result == null || _thrower == null) return;
            Player was = _thrower;
            ItemDrop.ItemData dart = __result.m_itemData;
            Vector3 at = _landingAt;
            // Cleared before running so the root cannot be planted twice.
            _landing = null;
            _thrower = null;
            try
            {
                Taproot sown = Power<Taproot>(SupporterLegendaries.Of(dart), "taproot");
                // Taproot also needs the spear opened to waking stage 2.
                if (sown != null && LegendWaking.Opens(dart, 2)) Supporters.Run(sown.Run(was, dart, at, __result));
            }
            catch (Exception ex)
            {
                LegendKit.Warn("the taproot would not take", ex);
            }
        }

        /// <summary>A marked foe slain by your hit blooms at once; a marked foe still standing blooms
        /// when it later falls while marked. A melee hit of the spear feeds its run.</summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static void Weigh(Character __instance, HitData hit, out bool __state)
        {
            __state = false;
            if (__instance == null || hit == null || __instance.IsDead()) return;
            Player player = Player.m_localPlayer;
            if (player == null || __instance == player || !GameAccess.ByLocal(hit, player)) return;
            // Health is read before damage so the postfix can tell a killing blow from a target
            // already at zero.
            __state = __instance.GetHealth() > 0f && (Seeds.Count > 0 || Armed(player));
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static void Struck(Character __instance, HitData hit, bool __state)
        {
            if (!__state || __instance == null || hit == null) return;
            Player local = Player.m_localPlayer;
            try
            {
                Legend legend = Held(local, out ItemDrop.ItemData weapon);
                // Killed by this hit while marked: bloom at once and stop, so no delayed bloom is
                // also set.
                if (__instance.GetHealth() <= 0f && Seeded(__instance))
                {
                    Unseed(__instance);
                    // Falls back to a spear in the inventory, so a foe can still bloom after the
                    // spear is put away.
                    ItemDrop.ItemData bearer = legend != null ? weapon : Carried(local);
                    if (Power<AskrBloom>(bearer == null ? null : SupporterLegendaries.Of(bearer), "askr_bloom")
                            is AskrBloom felled
                        && LegendWaking.Opens(bearer, 4))
                    {
                        felled.Bloom(local, bearer, __instance.transform.position, true);
                    }
                    return;
                }
                if (Seeded(__instance))
                {
                    Character body = __instance;
                    // The delayed bloom checks the mark again, so a lapsed or already spent mark
                    // does not bloom.
                    LegendSlain.When(__instance, "jardgeirr", delegate(Character who, Vector3 at)
                    {
                        if (!Seeded(body)) return;
                        Unseed(body);
                        Legend kept = Held(local, out ItemDrop.ItemData fell);
                        ItemDrop.ItemData bearer = kept != null ? fell : Carried(local);
                        if (Power<AskrBloom>(bearer == null ? null : SupporterLegendaries.Of(bearer), "askr_bloom")
                                is AskrBloom tree
                            && LegendWaking.Opens(bearer, 4))
                        {
                            tree.Bloom(local, bearer, at, true);
                        }
                    });
                }
                // The run is fed only by non-ranged, non-lethal hits of the held spear outside the
                // powers' own strikes.
                if (legend == null || _quiet || hit.m_ranged || __instance.GetHealth() <= 0f) return;
                if (!Fair(local, __instance)) return;
                Attack attack = CurrentAttack != null ? CurrentAttack(local) : null;
                // One swing hitting several foes feeds the run only once.
                if (attack != null && attack == _lastLanded) return;
                _lastLanded = attack;
                Melee++;
                Power<RatatoskrRun>(legend, "ratatoskr_run")?.Landed(local, weapon, __instance);
            }
            catch (Exception ex)
            {
                LegendKit.Warn("the earth spear missed its footing", ex);
            }
        }

        private static ItemDrop.ItemData Carried(Player player)
        {
            if (player == null) return null;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                if (Ours(item)) return item;
            return null;
        }

        /// <summary>Death lets the tree's roots go.</summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Player), "OnDeath", new Type[0])]
        private static void Fallen(Player __instance)
        {
            if (__instance != null && __instance == Player.m_localPlayer) Forget();
        }

        /// <summary>
        /// Leaving also resets every power's state, so nothing carries over to the next player.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Player), "OnDestroy")]
        private static void Leaving(Player __instance)
        {
            if (__instance != null && __instance == Player.m_localPlayer)
            {
                Forget();
                foreach (Legend owned in SupporterLegendaries.All)
                {
                    Power<JadeSeed>(owned, "jade_seed")?.Forget();
                    Power<RatatoskrRun>(owned, "ratatoskr_run")?.Forget();
                    Power<AskrBloom>(owned, "askr_bloom")?.Forget();
                    Power<YggdrasilRises>(owned, "yggdrasil_rises")?.Forget();
                }
            }
        }
    }

    /// <summary>The World's Tree. Held on a full charge, it rises where the spear aims, drags the foes in
    /// its field toward the trunk and marks them each pulse, then its crown falls on all near, harder for
    /// each foe still marked. The Jarðvörðr set widens the rise and lengthens it.</summary>
    internal sealed class YggdrasilRises
    {
        /// <summary>Seconds the key must be held before the rise is gathered.</summary>
        internal float Hold = 0.8f;

        /// <summary>Seconds more of holding after the gathering before the rise looses itself.</summary>
        internal float Charge = 1.4f;

        /// <summary>How far ahead the tree may rise, metres.</summary>
        internal float Range = 24f;

        /// <summary>Radius of the root field, metres, and the grown worth.</summary>
        internal float Radius = 10f;
        internal float GrownRadius = 16f;

        /// <summary>How long the tree stands, seconds.</summary>
        internal float Lasts = 4f;
        internal float GrownLasts = 7f;

        /// <summary>Seconds between root pulses inside the field.</summary>
        internal float Pulse = 0.5f;

        /// <summary>Strength a pulse deals, before the roll.</summary>
        internal float Tick = 0.08f;

        /// <summary>Force dragging a foe toward the trunk.</summary>
        internal float Pull = 60f;

        /// <summary>The felling blow, before the roll, and the grown worth.</summary>
        internal float Fall = 1f;
        internal float GrownFall = 2f;

        /// <summary>Radius of the felling blow, metres.</summary>
        internal float FallRadius = 6f;
        internal float GrownFallRadius = 9f;

        /// <summary>Strength the felling blow gains for each caught foe still marked.</summary>
        internal float PerSeed = 0.15f;

        /// <summary>Most marked foes counted toward the felling blow.</summary>
        internal int MostSeeds = 4;

        internal float Poison = 0.5f;
        internal float Push = 100f;
        internal float Stagger = 3f;
        internal float Pvp = 0.5f;

        private bool _growing;

        /// <summary>True while a tree is up, so a second key-down does not stack a second one.</summary>
        internal bool Growing { get { return _growing; } }

        /// <summary>
        /// Counters of foes pulled and felled.
        /// </summary>
        internal int Pulled, Felled;

        internal float RadiusOf(Player player, ItemDrop.ItemData item)
        {
            float radius = Mathf.Lerp(Radius, GrownRadius, LandeTor.Growth(item));
            WardensKin kin = LandeTor.KinOf(item);
            // The set bonus applies only with at least Four pieces; radius 10 becomes 13 with
            // Wider 1.3.
            if (kin != null && LandeTor.Kin(player) >= kin.Four) radius *= kin.Wider;
            return radius;
        }

        internal float LastsOf(Player player, ItemDrop.ItemData item)
        {
            float lasts = Mathf.Lerp(Lasts, GrownLasts, LandeTor.Growth(item));
            WardensKin kin = LandeTor.KinOf(item);
            if (kin != null && LandeTor.Kin(player) >= kin.Four) lasts *= kin.Longer;
            return lasts;
        }

        internal float FallOf(ItemDrop.ItemData item)
        {
            return Mathf.Lerp(Fall, GrownFall, LandeTor.Growth(item));
        }

        internal float FallRadiusOf(ItemDrop.ItemData item)
        {
            return Mathf.Lerp(FallRadius, GrownFallRadius, LandeTor.Growth(item));
        }

        internal void Forget() { _growing = false; }

        /// <summary>Raises the tree where the spear aims. False (and spends nothing) if it cannot rise.</summary>
        internal bool Loose(Player player, ItemDrop.ItemData item, float wound)
        {
            // A second tree cannot rise while one still grows, so a failed loose returns false and
            // spends nothing.
            if (player == null || item == null || player.IsDead() || _growing) return false;
            Vector3 at = LegendKit.Ground(LegendKit.Aimed(player, Range, out Character _));
            // Power runs from 0.6 at no extra charge to 1.0 at full, scaling the pulses and the
            // fall.
            Supporters.Run(Grow(player, item, at, 0.6f + 0.4f * Mathf.Clamp01(wound)));
            return true;
        }

        private IEnumerator Grow(Player player, ItemDrop.ItemData item, Vector3 at, float power)
        {
            _growing = true;
            float radius = RadiusOf(player, item);
            float lasts = LastsOf(player, item);
            float grown = Mathf.Lerp(0.9f, 1.5f, LandeTor.Growth(item));
            LegendKit.Shout(player, "legend_landetor_tree_rise");
            OdinsTwinBlades.Show(Sound, at);
            float until = Time.time + lasts;
            // Pulses are floored at 0.2 seconds, however small Pulse is set.
            WaitForSeconds beat = new WaitForSeconds(Mathf.Max(0.2f, Pulse));
            int pulses = 0;
            while (Time.time < until)
            {
                // Player death ends the tree with no felling blow, and clears the growing flag.
                if (player == null || player.IsDead())
                {
                    _growing = false;
                    yield break;
                }
                try
                {
                    // Several roots and loops ride the field, so it reads as a growing thing, not a circle.
                    for (int ring = 0; ring < 3; ring++)
                    {
                        LandeTor.Look(Trunk, at + Vector3.up * (ring * 1.4f),
                            (1.3f - ring * 0.25f) * grown * power, Tint, 0f);
                    }
                    foreach (Character who in LandeTor.Near(player, at, radius))
                    {
                        Vector3 way = at - who.transform.position;
                        way.y = 0f;
                        // Foes within 1.2 m of the trunk are neither hit nor pulled, so they are
                        // not dragged back and forth.
                        if (way.magnitude < 1.2f) continue; // A foe underfoot among the roots is spared.
                        // Negative stagger-free pull: force is aimed flat at the trunk, with
                        // bosses pulled at 30 percent.
                        LandeTor.Hit(player, item, who, LegendKit.Roll(player, item, Tick * power),
                            Poison, Pull * (who.IsBoss() ? 0.3f : 1f), 0f, way, Pvp);
                        LandeTor.Look(Grip, who.transform.position, 0.6f, Tint, 1f);
                        Pulled++;
                        // Each pulse marks for 8 seconds, so caught foes are still marked when the
                        // crown falls.
                        LandeTor.Seed(who, 8f, Mark, Tint);
                    }
                    pulses++;
                }
                catch (Exception ex)
                {
                    LegendKit.Warn("the world tree would not hold", ex);
                }
                yield return beat;
            }
            if (player != null && !player.IsDead())
            {
                try { Fell(player, item, at, power, grown); }
                catch (Exception ex) { LegendKit.Warn("the crown would not fall", ex); }
            }
            _growing = false;
            Plugin.Detail("Supporter legendaries: Yggdrasil rose from the Jarðgeirr for " + pulses
                + " pulse(s) over " + radius.ToString("0.0", CultureInfo.InvariantCulture) + " m.",
                "D:\\MPSpill\\wt\\integ-1121c\\mod\\CysaRa.Content\\LandeTor.cs", 811);
        }

        private void Fell(Player player, ItemDrop.ItemData item, Vector3 at, float power, float grown)
        {
            float reach = FallRadiusOf(item);
            List<Character> caught = LandeTor.Near(player, at, reach);
            int rooted = 0;
            foreach (Character who in caught)
                if (rooted < MostSeeds && LandeTor.Seeded(who)) rooted++;
            // Fall 1, power 0.8 and four marked gives 0.8 plus 0.6, so 1.4.
            float amount = FallOf(item) * power + PerSeed * rooted;
            LandeTor.Look(Crown, at + Vector3.up * 2f, 1.6f * grown, Tint, 0f);
            LandeTor.Look(Crash, at, Mathf.Clamp(reach / 4f, 1f, 2.6f), Tint, 1.2f);
            OdinsTwinBlades.Show(FallSound, at);
            foreach (Character who in caught)
            {
                // Marks are spent by the fall before the hit, so a foe killed by the crown does
                // not bloom.
                LandeTor.Unseed(who);
                LandeTor.Hit(player, item, who, LegendKit.Roll(player, item, amount), Poison,
                    Push, Stagger, who.transform.position - at, Pvp);
            }
            // The added one counts the tree itself, even when nothing was caught.
            Felled += caught.Count + 1;
            LegendKit.Shout(player, "legend_landetor_tree_fall", caught.Count);
        }

        internal string Forge()
        {
            // Forging resets the growing flag so a tree interrupted mid-rise cannot block the next
            // one.
            _growing = false;
            return ", and a full bar held on the legend key raises Yggdrasil to drag foes in over "
                + GrownRadius.ToString("0.#", CultureInfo.InvariantCulture) + " m until its crown comes down";
        }

        internal string Describe(Player player, ItemDrop.ItemData item)
        {
            return Loc.T("legend_power_landetor_tree",
                Mathf.RoundToInt(RadiusOf(player, item)).ToString(CultureInfo.InvariantCulture),
                LastsOf(player, item).ToString("0.#", CultureInfo.InvariantCulture),
                Mathf.RoundToInt(LegendKit.Might(item) * FallOf(item))
                    .ToString(CultureInfo.InvariantCulture));
        }

        internal string Gather = "fx_bossstone_activate_TheElder";
        internal string Trunk = "fx_gdking_rootspawn";
        internal string Grip = "fx_vines_hit";
        internal string Crown = "vfx_RockDestroyed_large";
        internal string Crash = "fx_goblinking_groundpunch";
        internal string Sound = "sfx_tree_fall";
        internal string FallSound = "sfx_rock_wall_crumble";
        internal string Mark = "fx_ashvine_leaf_puff";
        internal Color Tint = new Color(0.32f, 1.0f, 0.45f, 1f);
    }

    /// <summary>The Jarðvörðr set's part in the rooting: with all four pieces worn the tree rises wider
    /// and stands longer.</summary>
    internal sealed class WardensKin
    {
        internal string Describe(Player player)
        {
            return Loc.T("legend_power_landetor_kin",
                LandeTor.Kin(player).ToString(CultureInfo.InvariantCulture),
                Two.ToString(CultureInfo.InvariantCulture), Four.ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt((Wider - 1f) * 100f).ToString(CultureInfo.InvariantCulture));
        }

        internal int Two = 2;
        internal int Four = 4;

        /// <summary>
        /// Unused by the shown code.
        /// </summary>
        internal int Seed = 1;

        /// <summary>Factor on the rise's radius at four.</summary>
        internal float Wider = 1.3f;

        /// <summary>Factor on how long the rise lasts at four.</summary>
        internal float Longer = 1.5f;
    }
}
