/*
 * Runs the powers of a dragon armour set for the local player in the game. A per-frame Tick drives
 * a glow pulse on the visible dragon pieces of nearby players, plus powers that fire when an
 * attack starts, when a dodge starts, at low health, and after a held key charge. Harmony patches
 * on Character.Damage and RPC_Damage add fire to the wearer's hits and strike back at melee
 * attackers, while patches on OnDeath and OnDestroy reset state. Each power finds its rule object
 * in the legend data of worn items, either from one woken piece (Piece) or from enough woken
 * pieces of one set (Set, which averages their growth). Static fields hold the cooldown clocks,
 * the hit chain, the heart and vault kill counters, and the _bursting flag that keeps the class's
 * own hits from feeding back through Struck. Bar registers two HUD bars that read these counters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Jotunn.Managers;
using CysaRa.Api;
using UnityEngine;
using HarmonyLib;

namespace CysaRa.Content
{
    /// <summary>
    /// Marks the class for Harmony; the actual patch targets come from the attributes on Struck,
    /// Scorched, Fallen and Leaving.
    /// </summary>
    [HarmonyPatch]
    internal static class JacksDrekarbrynja
    {
        /// <summary>
        /// Accessors for private game fields, built through SafeAccess; every use below tests the
        /// accessor for null before calling it.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, bool> Secondary = SafeAccess.FieldRef<Humanoid, bool>("m_currentAttackIsSecondary");
        /// <summary>
        /// Default tint passed by the short Look overload, and the ember colour handed to each
        /// DragonBreathGlow.
        /// </summary>
        internal static readonly Color Ember = new Color(1f, 0.32f, 0.08f, 1f);
        private static readonly AccessTools.FieldRef<Character, Rigidbody> Body = SafeAccess.FieldRef<Character, Rigidbody>("m_body");
        /// <summary>
        /// The slot accessors come in pairs, one for the shown instances and one for the current
        /// item hash, for helmet, chest, legs and shoulders; Pulse uses the hash to decide whether
        /// a slot holds a dragon piece, then glows its instances.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> HelmetShown = SafeAccess.FieldRef<VisEquipment, GameObject>("m_helmetItemInstance");
        private static readonly AccessTools.FieldRef<VisEquipment, List<GameObject>> ChestShown = SafeAccess.FieldRef<VisEquipment, List<GameObject>>("m_chestItemInstances");
        private static readonly AccessTools.FieldRef<VisEquipment, List<GameObject>> LegsShown = SafeAccess.FieldRef<VisEquipment, List<GameObject>>("m_legItemInstances");
        private static readonly AccessTools.FieldRef<VisEquipment, List<GameObject>> CapeShown = SafeAccess.FieldRef<VisEquipment, List<GameObject>>("m_shoulderItemInstances");
        private static readonly AccessTools.FieldRef<VisEquipment, int> HelmetHash = SafeAccess.FieldRef<VisEquipment, int>("m_currentHelmetItemHash");
        private static readonly AccessTools.FieldRef<VisEquipment, int> ChestHash = SafeAccess.FieldRef<VisEquipment, int>("m_currentChestItemHash");
        private static readonly AccessTools.FieldRef<VisEquipment, int> LegsHash = SafeAccess.FieldRef<VisEquipment, int>("m_currentLegItemHash");
        private static readonly AccessTools.FieldRef<VisEquipment, int> CapeHash = SafeAccess.FieldRef<VisEquipment, int>("m_currentShoulderItemHash");

        // The keys of the set's powers; a piece carrying any of them is part of the dragon mail
        private static readonly string[] Keys = { "drekis_glare", "molten_scales", "wyrm_stride", "ashen_wings", "dragonfire", "hoard_wrath", "wyrmfall", "nidhoggs_kin" };
        /// <summary>
        /// Dragon's answers keyed by item hash; _scaledFor records the VaultWorn.Version the cache
        /// was filled under, and a different version clears it.
        /// </summary>
        private static readonly Dictionary<int, bool> Scaled = new Dictionary<int, bool>();
        private static int _scaledFor = -1;

        /// <summary>
        /// Growth of one item, taken from AllarixUlfhednar and fed to every rule's ...Of(growth)
        /// scaling.
        /// </summary>
        internal static float Growth(ItemDrop.ItemData item) { return AllarixUlfhednar.Growth(item); }
        /// <summary>
        /// Returns null when the legend is null, when the key is missing, or when the stored object
        /// is not a T, because of the 'as' cast.
        /// </summary>
        private static T State<T>(Legend legend, string key) where T : class
        {
            return legend != null && legend.Classes.TryGetValue(key, out object value) ? value as T : null;
        }

        // The first worn piece whose rule of the key the wearer has woken for the role
        private static ItemDrop.ItemData Piece<T>(Player player, string key, int role, out T rule) where T : class
        {
            // The scan follows WornCached order, so when two pieces qualify, the rule and growth
            // come from the earlier one; a piece that carries the rule but is not woken for the
            // role is passed over.
            rule = null;
            if (player == null) { return null; }
            foreach (ItemDrop.ItemData item in LegendGrowth.WornCached(player))
            {
                T found = State<T>(SupporterLegendaries.Of(item), key);
                if (found != null && LegendWaking.Opens(item, role)) { rule = found; return item; }
            }
            return null;
        }

        // The set version of the rule: the woken pieces of one set worn and their mean growth, holding only once the set's piece count is met
        private static bool Set<T>(Player player, string key, int role, out T rule, out float growth, out ItemDrop.ItemData any) where T : DrekarbrynjaSetPower
        {
            // On a false return, rule and any may still be set, because they are filled before the
            // piece count is checked; the bar lambdas in Bar read rule without checking the
            // return.
            rule = null;
            growth = 0f;
            any = null;
            if (player == null) { return false; }
            int worn = 0;
            float sum = 0f;
            foreach (ItemDrop.ItemData item in LegendGrowth.WornCached(player))
            {
                T found = State<T>(SupporterLegendaries.Of(item), key);
                if (found == null) { continue; }
                // The first woken piece found fixes the set name, and later pieces count only if
                // their Set matches it ordinally.
                if (rule != null && !string.Equals(found.Set, rule.Set, StringComparison.Ordinal)) { continue; }
                // The waking check comes after the set match, so an unwoken piece neither fixes
                // the rule nor counts.
                if (!LegendWaking.Opens(item, role)) { continue; }
                rule = rule ?? found;
                any = any ?? item;
                worn++;
                sum += Growth(item);
            }
            // rule is only set together with worn++, so worn is at least 1 here and the division
            // cannot be by zero. With Pieces 3 and four pieces of growth 0.2, 0.4, 0.6 and 0.8,
            // sum is 2.0 and growth is 0.5; with only two such pieces the call returns false and
            // growth stays 0.
            if (rule == null || worn < rule.Pieces) { return false; }
            growth = sum / worn;
            return true;
        }

        // The pieces of a set the local wearer has on
        internal static int WornOf(string key, string set)
        {
            // Unlike Set, this count ignores waking and any piece threshold, and only the set name
            // has to match.
            Player player = Player.m_localPlayer;
            if (player == null) { return 0; }
            int worn = 0;
            foreach (ItemDrop.ItemData item in LegendGrowth.WornCached(player))
            {
                DrekarbrynjaSetPower rule = State<DrekarbrynjaSetPower>(SupporterLegendaries.Of(item), key);
                if (rule != null && string.Equals(rule.Set, set, StringComparison.Ordinal)) { worn++; }
            }
            return worn;
        }

        // Creatures follow the legends' foe rule, players the PvP rule
        private static bool Foe(Player player, Character who)
        {
            // who must not be null; every caller filters nulls before calling.
            return !who.IsPlayer() ? LegendPowers.Foe(player, who) : PowerApi.CanHit(player, who, true);
        }

        private static void Look(string look, Vector3 at, float scale, FxNear near)
        {
            Look(look, at, scale, near, Ember);
        }

        private static void Look(string look, Vector3 at, float scale, FxNear near, Color tint)
        {
            // When LegendFx.Worn returns no object, nothing is tinted.
            GameObject made = LegendFx.Worn(look, at, Quaternion.identity, scale, 2f, near);
            if (made != null) { LegendKit.Drench(made, tint, 1.4f); }
        }

        // Whether the player holds the dragon blade
        internal static bool Holds(Player player)
        {
            // No weapon, or a weapon without a legend, gives a null legend and so false; Killed
            // uses this to weight the heart fill.
            Legend held = SupporterLegendaries.Of(player != null ? player.GetCurrentWeapon() : null);
            return held != null && string.Equals(held.Prefab, "MP_Legend_Solvefen", StringComparison.Ordinal);
        }

        // Drops the hit chain, any held fall and the dodge watch
        internal static void Calm()
        {
            // Only the transient hold, chain and dodge state is cleared; the heart, vault,
            // cooldowns and _falling are left to the callers that need them reset.
            _chain = 0;
            _pressed = 0f;
            _gathering = false;
            _dodging = false;
        }

        // The ready times of the timed powers and the counters of the set
        private static float _glareReady;
        /// <summary>
        /// Each ...Ready field holds a Time.time; its power may act once Time.time reaches it.
        /// </summary>
        private static float _scalesReady;
        private static float _strideReady;
        private static float _wingsReady;
        private static float _fireReady;
        /// <summary>
        /// Next time Pulse may run, keeping the glow refresh to one pass every PulseEvery seconds.
        /// </summary>
        private static float _pulseAt;
        /// <summary>
        /// InAttack as of the previous frame, so Glare fires only on the frame an attack begins.
        /// </summary>
        private static bool _attacking;
        /// <summary>
        /// InDodge as of the previous frame, used the same way for Wyrm's Stride.
        /// </summary>
        private static bool _dodging;
        /// <summary>
        /// Hits counted toward the hoard wrath's breath, and the Time.time of the last counted hit.
        /// </summary>
        private static int _chain;
        private static float _chainAt;
        /// <summary>
        /// Kills toward the hoard wrath goal; Killed caps it at the goal and a released non-kill
        /// wyrmfall spends it.
        /// </summary>
        private static int _heart;
        private const string HeartBar = "mp_jacks_drekarbrynja_heart";
        private const float PulseEvery = 0.5f;
        /// <summary>
        /// Metres from the local player within which other players' pieces glow; Pulse compares
        /// squared distances, so 60 becomes 3600.
        /// </summary>
        private const float PulseReach = 60f;
        // The wyrmfall's vault, filled by kills for a set that counts them
        private static int _vault;
        /// <summary>
        /// Counts landed wyrmfalls of both forms; Falling increments it before choosing the landing
        /// form.
        /// </summary>
        internal static int Vaults;
        private const string VaultBar = "mp_kit_vault";
        /// <summary>
        /// Seconds the turn key has been held in the current press.
        /// </summary>
        private static float _pressed;
        /// <summary>
        /// Set once _pressed reaches the rule's Hold; only a release while it is set launches the
        /// fall.
        /// </summary>
        private static bool _gathering;
        /// <summary>
        /// True while the Falling coroutine runs, so Fall cannot start another leap.
        /// </summary>
        private static bool _falling;
        /// <summary>
        /// Raised while this class deals its own damage, so Struck skips those hits instead of
        /// adding fire or chain to them.
        /// </summary>
        private static bool _bursting;
        /// <summary>
        /// Keeps Bar from registering the HUD bars more than once.
        /// </summary>
        private static bool _barMade;
        // How many ashen nova waves have been rolled
        internal static int Novas;

        // Each frame: the mail's glow, then the attack, dodge, health and fall powers of the local wearer
        internal static void Tick()
        {
            // Pulse runs before the death check and tests only that the local player exists, so
            // the glow keeps refreshing while the local player lies dead.
            Pulse();
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead())
            {
                // Clearing _attacking makes the first attack after respawn count as a fresh start.
                _attacking = false;
                _heart = 0;
                Calm();
                return;
            }
            // An exception is logged and skips the remaining powers for this frame only; Bar still
            // runs afterwards.
            try
            {
                bool attacking = player.InAttack();
                // Glare runs only on the rising edge of InAttack, not on every frame of an attack.
                if (attacking && !_attacking) { Glare(player); }
                _attacking = attacking;
                Stride(player);
                Wings(player);
                Fall(player);
            }
            catch (Exception exception) { LegendKit.Warn("the dragon mail stumbled", exception); }
            // Bar is a no-op after its first successful registration.
            Bar();
        }

        // Now and then the dragon pieces worn by players in reach breathe their glow; the crest of a dragon helm too
        private static void Pulse()
        {
            // Skipped when headless or when LegendFx.Blind is set; the next time is only pushed
            // forward once these checks pass.
            if (Time.time < _pulseAt || GUIManager.IsHeadless() || LegendFx.Blind) { return; }
            _pulseAt = Time.time + PulseEvery;
            Player me = Player.m_localPlayer;
            if (me == null) { return; }
            try
            {
                foreach (Player other in Player.GetAllPlayers())
                {
                    if (other == null) { continue; }
                    if ((other.transform.position - me.transform.position).sqrMagnitude > PulseReach * PulseReach) { continue; }
                    VisEquipment vis = other.GetVisEquipment();
                    if (vis == null) { continue; }
                    // The local player's glow follows their own growth through Shine, while other
                    // players glow at a fixed 0.8.
                    float shine = other == me ? Shine(me) : 0.8f;
                    // The helmet slot has one instance rather than a list, so it is handled here;
                    // child transforms of m_helmet whose names end in "Crest" glow with it.
                    if (HelmetHash != null && HelmetShown != null && Dragon(HelmetHash(vis)))
                    {
                        Breathe(HelmetShown(vis), shine, 0f);
                        if (vis.m_helmet != null)
                        {
                            foreach (Transform child in vis.m_helmet)
                            {
                                if (child.name.EndsWith("Crest", StringComparison.Ordinal)) { Breathe(child.gameObject, shine, 0f); }
                            }
                        }
                    }
                    // Only the chest passes a lamp value, and Many gives it to the first instance
                    // alone.
                    Many(ChestHash, ChestShown, vis, shine, 1.2f);
                    Many(LegsHash, LegsShown, vis, shine, 0f);
                    Many(CapeHash, CapeShown, vis, shine, 0f);
                }
            }
            catch (Exception exception) { LegendKit.Warn("the dragon mail lost its breath", exception); }
        }

        internal static bool Scaly(Legend legend)
        {
            // An empty Classes map cannot hold any key, so the scan is skipped.
            if (legend == null || legend.Classes.Count == 0) { return false; }
            foreach (string key in Keys)
            {
                if (legend.Classes.ContainsKey(key)) { return true; }
            }
            return false;
        }

        // Whether an item hash is a piece of the dragon mail, cached until the worn vault changes
        private static bool Dragon(int hash)
        {
            // Hash 0 is treated as an empty slot and is never cached.
            if (hash == 0) { return false; }
            if (_scaledFor != VaultWorn.Version) { _scaledFor = VaultWorn.Version; Scaled.Clear(); }
            if (Scaled.TryGetValue(hash, out bool known)) { return known; }
            // With no ObjectDB or no prefab, false is cached, and that answer holds until
            // VaultWorn.Version changes.
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
            ItemDrop made = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            // The check reads the prefab's shared item data, so it reflects the item type rather
            // than any worn copy.
            bool scaly = made != null && made.m_itemData != null && JacksDrekarbrynja.Scaly(SupporterLegendaries.Of(made.m_itemData.m_shared));
            Scaled[hash] = scaly;
            return scaly;
        }

        private static void Many(AccessTools.FieldRef<VisEquipment, int> hash, AccessTools.FieldRef<VisEquipment, List<GameObject>> shown, VisEquipment vis, float shine, float lamp)
        {
            if (hash == null || shown == null || !Dragon(hash(vis))) { return; }
            List<GameObject> made = shown(vis);
            if (made == null) { return; }
            // Every instance glows, but only index 0 gets the lamp; the others get 0.
            for (int i = 0; i < made.Count; i++) { Breathe(made[i], shine, i == 0 ? lamp : 0f); }
        }

        // The breath rides on whatever the slot holds, other wearers included
        private static void Breathe(GameObject made, float shine, float lamp)
        {
            if (made == null) { return; }
            DragonBreathGlow breath = made.GetComponent<DragonBreathGlow>();
            if (breath == null)
            {
                // The settings below are written only when the component is first added, so a
                // later call with a different lamp leaves the first value in place; only Shine is
                // refreshed on each pulse.
                breath = made.AddComponent<DragonBreathGlow>();
                breath.Period = 3.2f;
                breath.Low = 0.35f;
                // The breath swings from 0.35 up to 1.6.
                breath.High = 0.35f + 1.25f;
                breath.Eyes = 0f;
                breath.Lamp = lamp;
                breath.Reach = 2.4f;
                breath.Ember = Ember;
            }
            breath.Shine = shine;
        }

        // The mail's breath runs on the wearer's own growth, so it brightens as the pieces grow; a player who carries none glows at the default
        private static float Shine(Player me)
        {
            // The brightest piece sets the glow (a maximum, not a mean). Growth 0 gives 0.35, 0.5
            // gives 0.35 + 0.325 = 0.675, and 1 gives 1.0; wearing no scaly piece falls back to
            // 0.8.
            float grown = 0f;
            bool worn = false;
            foreach (ItemDrop.ItemData item in LegendGrowth.WornCached(me))
            {
                if (!JacksDrekarbrynja.Scaly(SupporterLegendaries.Of(item))) { continue; }
                worn = true;
                grown = Mathf.Max(grown, Growth(item));
            }
            return worn ? 0.35f + 0.65f * grown : 0.8f;
        }

        // Drekis Glare — as an attack begins, an ember bolt at the aimed foe or the nearest one ahead
        private static void Glare(Player player)
        {
            ItemDrop.ItemData item = Piece<DrekisGlare>(player, "drekis_glare", 1, out DrekisGlare rule);
            // The cooldown is checked after the piece lookup, and a missing piece or a running
            // cooldown stops the glare silently.
            if (item == null || Time.time < _glareReady) { return; }
            Character target;
            // A target aimed at within range wins; otherwise Ahead picks the nearest foe in the
            // forward cone.
            LegendKit.Aimed(player, rule.Range, out target);
            if (target == null) { target = Ahead(player, rule.Range); }
            if (target == null) { return; }
            float growth = Growth(item);
            // The cooldown starts only once a target exists, so an attack with nothing to hit
            // costs nothing.
            _glareReady = Time.time + rule.EveryOf(growth);
            Vector3 from = player.GetHeadPoint() + player.transform.forward * 0.4f;
            Vector3 dir = target.GetCenterPoint() - from;
            // Player targets take the rule's Pvp share of the damage, and creatures take it in
            // full.
            float onFoe = target.IsPlayer() ? rule.Pvp : 1f;
            OdinsTwinBlades.Show(rule.Cast, from);
            OdinsTwinBlades.Show(rule.Sound, from);
            // The bolt lives for its travel time plus 1.5 s, with Speed floored at 1 for the
            // division; a foe 20 m away with Speed 40 gives 0.5 + 1.5 = 2 s.
            Projectile bolt = LegendKit.Shoot(LegendKit.Prefab(rule.Look), player, item, from, dir, rule.Speed, LegendKit.Bite(HitData.DamageType.Fire, rule.DamageOf(growth) * onFoe), rule.Push, dir.magnitude / Mathf.Max(1f, rule.Speed) + 1.5f);
            // Scale multiplies the spawned projectile's existing scale rather than replacing it.
            if (bolt != null) { bolt.transform.localScale = bolt.transform.localScale * rule.Scale; }
        }

        // The nearest foe within range in a cone ahead
        private static Character Ahead(Player player, float range)
        {
            // Distances are measured in 3D from the centre point; foes closer than 0.5 m are
            // skipped, and the dot product of at least 0.7 with the facing limits the cone to
            // about 45.6° either side.
            Character nearest = null;
            float nearestDist = float.MaxValue;
            Vector3 me = player.GetCenterPoint();
            Vector3 look = player.transform.forward;
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null || character == player || character.IsDead()) { continue; }
                if (!Foe(player, character)) { continue; }
                Vector3 to = character.GetCenterPoint() - me;
                float dist = to.magnitude;
                if (dist > range || dist < 0.5f) { continue; }
                if (Vector3.Dot(look, to / dist) < 0.7f) { continue; }
                if (dist >= nearestDist) { continue; }
                nearestDist = dist;
                nearest = character;
            }
            return nearest;
        }

        // Wyrm's Stride — a dodge that begins sets off a fire burst around the wearer after a short delay
        private static void Stride(Player player)
        {
            bool dodging = player.InDodge();
            bool began = dodging && !_dodging;
            // The dodge state is stored before the cooldown check, so a dodge that starts during
            // the cooldown cannot fire later as a stale edge.
            _dodging = dodging;
            if (!began || Time.time < _strideReady) { return; }
            ItemDrop.ItemData item = Piece<WyrmStride>(player, "wyrm_stride", 1, out WyrmStride rule);
            if (item == null) { return; }
            float growth = Growth(item);
            // The cooldown starts when the dodge begins, even though the burst comes after the
            // delay.
            _strideReady = Time.time + rule.CooldownOf(growth);
            Supporters.Run(Striding(player, rule, growth));
        }

        private static IEnumerator Striding(Player player, WyrmStride rule, float growth)
        {
            yield return new WaitForSeconds(rule.Delay);
            // After the delay the player may be gone or dead, and then no burst happens; the burst
            // centres on where the player stands after the delay.
            if (player == null || player.IsDead()) { yield break; }
            try
            {
                float radius = rule.RadiusOf(growth);
                Vector3 at = player.transform.position;
                // Effect scale is radius/4 clamped to 0.6–1.8, so a radius of 8 gives 2, clamped
                // to 1.8.
                Look(rule.Look, at, Mathf.Clamp(radius / 4f, 0.6f, 1.8f), FxNear.Ground);
                OdinsTwinBlades.Show(rule.Sound, player.GetCenterPoint());
                Burst(player, at, radius, LegendKit.Bite(HitData.DamageType.Fire, rule.FireOf(growth)), rule.Push, 0.3f, rule.Pvp);
            }
            catch (Exception exception) { LegendKit.Warn("the wyrm stride slipped", exception); }
        }

        // Ashen Wings — below a share of health, a fire nova around the wearer that also heals
        private static void Wings(Player player)
        {
            // The cheap full-health test runs before any item lookup.
            if (Time.time < _wingsReady || player.GetHealthPercentage() > 0.999f) { return; }
            ItemDrop.ItemData item = Piece<AshenWings>(player, "ashen_wings", 1, out AshenWings rule);
            // The nova fires once health is at or below max × Below; with max 200 and Below 0.3
            // that means 60 or less.
            if (item == null || player.GetHealth() > player.GetMaxHealth() * rule.Below) { return; }
            float growth = Growth(item);
            _wingsReady = Time.time + rule.CooldownOf(growth);
            float radius = rule.RadiusOf(growth);
            // A rule with non-empty Words uses the rolled-wave form instead and returns; Words
            // must not be null, since Length is read.
            if (rule.Words.Length > 0) { Winter(player, rule, growth, radius) ; return; }
            Look(rule.Look, player.GetCenterPoint(), Mathf.Clamp(radius / 4f, 0.8f, 2.2f), FxNear.Push);
            OdinsTwinBlades.Show(rule.Sound, player.GetCenterPoint());
            Burst(player, player.transform.position, radius, LegendKit.Bite(HitData.DamageType.Fire, rule.FireOf(growth)), rule.Push, 0.4f, rule.Pvp);
            // The heal is rounded; max 200 and HealOf 0.15 give 30, and a rounded 0 heals nothing.
            float heal = Mathf.Round(player.GetMaxHealth() * rule.HealOf(growth));
            if (heal > 0f) { player.Heal(heal); }
            LegendKit.Say(player, "legend_jacks_drekarbrynja_wings_beat");
        }

        // The worded form of the wings: a rolled nova wave, the sound, a heal and the shout
        private static void Winter(Player player, AshenWings rule, float growth, float radius)
        {
            // Counts every worded nova rolled, readable by other code.
            Novas++;
            // Unlike the plain form, the damage here rides the KitWave with the rule's element and
            // Root, rather than being dealt through Burst.
            KitRings.Roll(player, new KitWave { Name = "ashen_wings", Centre = player.transform.position, Radius = radius, Look = rule.Ring, Core = rule.Look, Tint = rule.Tint, Glow = rule.Glow, Size = Mathf.Clamp(radius / 6f, 0.8f, 1.6f), Bite = LegendKit.Bite(rule.Element, rule.FireOf(growth)), Push = rule.Push, Pvp = rule.Pvp, Root = rule.Root });
            OdinsTwinBlades.Show(rule.Sound, player.GetCenterPoint());
            float heal = Mathf.Round(player.GetMaxHealth() * rule.HealOf(growth));
            if (heal > 0f) { player.Heal(heal); }
            LegendKit.Shout(player, rule.Words + "_full");
        }

        // Wyrmfall — with its charge met, holding the turn key gathers and releasing it leaps into a fire landing
        private static void Fall(Player player)
        {
            // While any of these blocks holds, the press is dropped, so a partial hold never
            // carries across a blocked frame.
            if (_falling || LegendForms.TurnKey == null || LegendCharge.Filled || LandeTor.Claims(player) || Dalretor.Claims(player) || Telroria.Claims(player)) { _pressed = 0f; _gathering = false; return; }
            // The wyrmfall needs its full set woken for role 5; the hold is also dropped when the
            // set is not met.
            if (!Set<Wyrmfall>(player, "wyrmfall", 5, out Wyrmfall rule, out float growth, out ItemDrop.ItemData _)) { _pressed = 0f; _gathering = false; return; }
            // A set that counts kills needs its vault full, any other needs the hoard wrath's heart full
            bool kills = rule.Kills > 0;
            bool met;
            if (kills) { met = _vault >= rule.KillsOf(growth); }
            else
            {
                // The heart path needs the hoard wrath set (role 3) as well, and its own growth
                // sets the goal.
                met = Set<HoardWrath>(player, "hoard_wrath", 3, out HoardWrath wrath, out float wrathGrowth, out ItemDrop.ItemData _) && _heart >= wrath.KillsOf(wrathGrowth);
            }
            if (!met || LegendKit.Busy(player)) { _pressed = 0f; _gathering = false; return; }
            // While the key is held, the time adds up; the gather shout plays once, when Hold is
            // first reached. Returning here means the release is handled on the first frame the
            // key is up.
            if (Shortcuts.Held(LegendForms.TurnKey.Value)) { _pressed += Time.deltaTime; if (!_gathering && _pressed >= rule.Hold) { _gathering = true; LegendKit.Shout(player, rule.Words.Length > 0 ? rule.Words + "_gather" : "legend_jacks_drekarbrynja_wyrmfall_gather"); } return; }
            // Nothing was pressed, so there is nothing to release.
            if (_pressed <= 0f) { return; }
            bool wasGathering = _gathering;
            _pressed = 0f; _gathering = false;
            // A release before Hold was reached cancels quietly and spends nothing.
            if (!wasGathering) { return; }
            // A released fall spends the vault or the heart
            if (kills) { _vault = 0; } else { _heart = 0; }
            // The counter is spent before the coroutine starts, so the fall is paid for even if
            // the landing later fails.
            Supporters.Run(Falling(player, rule, growth));
        }

        // The leap: the shout, a lunge forward and up, the wait for the ground, then the fire landing
        private static IEnumerator Falling(Player player, Wyrmfall rule, float growth)
        {
            // Set first thing so Fall ignores the key while airborne.
            _falling = true;
            Vector3 fwd = player.transform.forward;
            fwd.y = 0f;
            // The lunge is horizontal; a near-zero forward falls back to world forward.
            fwd = fwd.sqrMagnitude < 0.01f ? Vector3.forward : fwd.normalized;
            LegendKit.Shout(player, rule.Words.Length > 0 ? rule.Words + "_full" : "legend_jacks_drekarbrynja_wyrmfall_full");
            OdinsTwinBlades.Show(rule.Sound, player.GetCenterPoint());
            Rigidbody body = Body != null ? Body(player) : null;
            // The velocity is overwritten directly, not added to, so any earlier motion is
            // replaced by Lunge forward plus Leap up.
            if (body != null) { body.linearVelocity = fwd * rule.Lunge + Vector3.up * rule.Leap; }
            float until = Time.time + 2.5f;
            // The short wait lets the player leave the ground before IsOnGround is polled. The
            // polling ends on landing, death or the 2.5 s cap from launch, and a timeout still
            // lands where the player is.
            yield return new WaitForSeconds(0.25f);
            while (player != null && !player.IsDead() && !player.IsOnGround() && Time.time < until) { yield return null; }
            if (player != null && !player.IsDead())
            {
                try
                {
                    float radius = rule.RadiusOf(growth);
                    Vector3 at = player.transform.position;
                    // Counted before the branch, so both landing forms count.
                    Vaults++;
                    if (rule.Words.Length > 0)
                    {
                        Landed(player, rule, growth, at, radius);
                        // The worded path exits early and would skip the final reset, so _falling
                        // is cleared here.
                        _falling = false;
                        yield break;
                    }
                    Look(rule.Look, at, Mathf.Clamp(radius / 4f, 1f, 2.6f), FxNear.Ground);
                    // Ten ring effects 36° apart at 70% of the radius; a radius of 10 places them
                    // 7 m from the centre.
                    for (int i = 0; i < 10; i++)
                    {
                        float ringAngle = 2f * Mathf.PI * i / 10f;
                        Look(rule.Ring, LegendKit.Ground(at + new Vector3(Mathf.Cos(ringAngle), 0f, Mathf.Sin(ringAngle)) * (radius * 0.7f)), 0.9f, FxNear.Ground);
                    }
                    OdinsTwinBlades.Show(rule.Sound, player.GetCenterPoint());
                    Burst(player, at, radius, LegendKit.Bite(HitData.DamageType.Fire, rule.FireOf(growth)), rule.Push, 0.4f, rule.Pvp);
                    LegendKit.Say(player, "legend_jacks_drekarbrynja_wyrmfall_landed");
                }
                catch (Exception exception) { LegendKit.Warn("the wyrmfall missed the ground", exception); }
            }
            // Reached after a plain landing, after a caught exception, or when the player died or
            // is gone, so the next fall is never blocked for good.
            _falling = false;
        }

        // The worded landing: a rolled wave, the sound and the landing line; the damage rides the rolled wave
        private static void Landed(Player player, Wyrmfall rule, float growth, Vector3 at, float radius)
        {
            // Glow is fixed at 1.2 here and no Root is passed, unlike the wings' wave.
            KitRings.Roll(player, new KitWave { Name = "wyrmfall", Centre = at, Radius = radius, Look = rule.Ring, Core = rule.Look, Tint = rule.Tint, Glow = 1.2f, Size = Mathf.Clamp(radius / 6f, 0.9f, 1.6f), Bite = LegendKit.Bite(rule.Element, rule.FireOf(growth)), Push = rule.Push, Pvp = rule.Pvp });
            OdinsTwinBlades.Show(rule.Sound, player.GetCenterPoint());
            LegendKit.Say(player, rule.Words + "_landed");
        }

        // A fire burst on every foe within the radius, players taking the PvP share
        private static void Burst(Player player, Vector3 centre, float radius, HitData.DamageTypes bite, float push, float lift, float pvpShare)
        {
            // The flag covers the whole loop so Struck ignores these hits; finally lowers it even
            // if a hit throws.
            _bursting = true;
            try
            {
                foreach (Character character in Character.GetAllCharacters())
                {
                    if (character == null || character == player || character.IsDead()) { continue; }
                    // Distance runs from each character's feet to the centre in 3D, so height
                    // counts too.
                    if (Vector3.Distance(character.transform.position, centre) > radius) { continue; }
                    if (!Foe(player, character)) { continue; }
                    Strike(player, character, bite, push, lift, centre, character.IsPlayer() ? pvpShare : 1f);
                }
            }
            finally { _bursting = false; }
        }

        // One unblockable, undodgeable hit on a foe, flagged so the damage patch lets it pass
        private static void Strike(Player player, Character who, HitData.DamageTypes bite, float push, float lift, Vector3 from, float share)
        {
            if (who == null || who == player) { return; }
            // Saving and restoring the flag keeps it raised for a Strike called inside Burst or
            // Breath, and lets a direct Strike from Scorched lower it again afterwards.
            bool spared = _bursting;
            _bursting = true;
            try
            {
            Vector3 along = who.transform.position - from;
            along.y = 0f;
            // Push runs horizontally away from the source; a foe standing on the source point is
            // pushed along the wearer's facing.
            along = along.sqrMagnitude < 0.01f ? player.transform.forward : along.normalized;
            HitData hit = new HitData();
            hit.m_damage = bite;
            // Modify scales every damage type by the share, and push is scaled the same way.
            hit.m_damage.Modify(share);
            hit.m_pushForce = push * share;
            // Non-boss creatures hit with some push get a stagger multiplier of 100; players,
            // bosses and push-free hits keep 1.
            hit.m_staggerMultiplier = who.IsPlayer() || who.IsBoss() || push <= 0f ? 1f : 100f;
            hit.m_blockable = false;
            hit.m_dodgeable = false;
            hit.m_hitType = HitData.HitType.PlayerHit;
            hit.m_point = who.GetCenterPoint();
            hit.m_dir = (along + Vector3.up * lift).normalized;
            // The local player is set as attacker, so the hit counts as theirs.
            hit.SetAttacker(player);
            who.Damage(hit);
            }
            finally { _bursting = spared; }
        }

        // The wrath's breath: every foe in the cone and in reach takes the fire
        private static void Breath(Player player, HoardWrath rule, float growth)
        {
            Vector3 from = player.GetHeadPoint() + player.transform.forward * 0.3f;
            Vector3 look = player.GetLookDir();
            // Pitch is clamped to ±0.3 before normalising, keeping the breath near level.
            look.y = Mathf.Clamp(look.y, -0.3f, 0.3f);
            look = look.normalized;
            SolvefenLooks.Breath(from, look, rule.Tint, rule.Range, rule.Angle, 0.8f);
            OdinsTwinBlades.Show(rule.Start, from);
            // The cone is read on the flat; a foe close beside the wearer counts as inside it
            float cone = Mathf.Cos(rule.Angle * Mathf.Deg2Rad);
            _bursting = true;
            try
            {
                foreach (Character character in Character.GetAllCharacters())
                {
                    if (character == null || character == player || character.IsDead()) { continue; }
                    if (!Foe(player, character)) { continue; }
                    Vector3 to = character.GetCenterPoint() - from;
                    float dist = to.magnitude;
                    Vector3 flatTo = new Vector3(to.x, 0f, to.z);
                    Vector3 flatLook = new Vector3(look.x, 0f, look.z);
                    float flat = flatTo.magnitude;
                    // A foe within 1.5 m plus its radius on the flat counts as inside the cone
                    // whatever its bearing; when the look has no flat part, only that close rule
                    // applies.
                    bool inCone = flat < 1.5f + character.GetRadius() || (flatLook.sqrMagnitude > 0.0001f && Vector3.Dot(flatLook.normalized, flatTo / Mathf.Max(0.01f, flat)) >= cone);
                    // Reach includes the foe's radius, and the vertical limit grows with range:
                    // Range 8 allows 2.5 + 2.8 = 5.3 m of height difference.
                    if (dist > rule.Range + character.GetRadius() || dist < 0.1f || !inCone || Mathf.Abs(to.y) > 2.5f + rule.Range * 0.35f) { continue; }
                    OdinsTwinBlades.Show(rule.Look, character.GetCenterPoint());
                    // Every foe in the cone takes a fixed push of 15 and a lift of 0.1.
                    Strike(player, character, LegendKit.Bite(HitData.DamageType.Fire, rule.FireOf(growth)), 15f, 0.1f, from, character.IsPlayer() ? rule.Pvp : 1f);
                }
            }
            finally { _bursting = false; }
        }

        // A kill by the local wearer fills the wyrmfall's vault and the hoard wrath's heart; holding the dragon blade with Nidhoggr's kin feeds the heart more
        internal static void Killed(Player player, Character victim)
        {
            // The vault fills only for a woken wyrmfall set whose Kills is above 0, and stops at
            // the need; the ready shout plays on the kill that reaches it, for worded rules only.
            if (player != null && victim != null && Set<Wyrmfall>(player, "wyrmfall", 5, out Wyrmfall fall, out float fallGrowth, out ItemDrop.ItemData _) && fall.Kills > 0)
            {
                int vaultNeed = fall.KillsOf(fallGrowth);
                if (_vault < vaultNeed)
                {
                    _vault++;
                    if (_vault == vaultNeed && fall.Words.Length > 0) { LegendKit.Shout(player, fall.Words + "_ready"); }
                }
            }
            if (player == null || victim == null || !Set<HoardWrath>(player, "hoard_wrath", 3, out HoardWrath rule, out float growth, out ItemDrop.ItemData _)) { return; }
            int goal = rule.KillsOf(growth);
            // A full heart takes no more.
            if (_heart >= goal) { return; }
            int weight = 1;
            // Holding the blade with the kin set met adds Fed per kill, with at least 1; heart 8,
            // goal 10 and Fed 3 give min(10, 11) = 10.
            if (Holds(player) && Set<NidhoggsKin>(player, "nidhoggs_kin", 3, out NidhoggsKin feed, out float feedGrowth, out ItemDrop.ItemData _)) { weight = Mathf.Max(1, feed.Fed); }
            _heart = Mathf.Min(goal, _heart + weight);
            if (_heart == goal)
            {
                // The full-heart shout depends on whether the wyrmfall set, which spends the
                // heart, is also met.
                bool kindred = Set<Wyrmfall>(player, "wyrmfall", 5, out Wyrmfall _, out float _, out ItemDrop.ItemData _);
                LegendKit.Shout(player, kindred ? "legend_jacks_drekarbrynja_heart_full" : "legend_jacks_drekarbrynja_heart_sleeps");
            }
        }

        private static void Bar()
        {
            // The flag is set before the bars are added, so registration is tried only once per
            // session.
            if (_barMade || GUIManager.IsHeadless()) { return; }
            _barMade = true;
            // Each lambda runs Set again on every read; without a rule, Max and the shown goal
            // fall back to 1, and the numbers are formatted with the invariant culture.
            ApiBars.Add(new BarSpec { Id = HeartBar, LabelToken = Loc.Token("legend_jacks_drekarbrynja_heart_bar"), Fill = new Color(1.0f, 0.36f, 0.1f, 1f), Visible = () => Set<HoardWrath>(Player.m_localPlayer, "hoard_wrath", 3, out HoardWrath _, out float _, out ItemDrop.ItemData _), Value = () => _heart, Max = () => { Set<HoardWrath>(Player.m_localPlayer, "hoard_wrath", 3, out HoardWrath rule, out float growth, out ItemDrop.ItemData _); return rule != null ? rule.KillsOf(growth) : 1f; }, Word = () => { Set<HoardWrath>(Player.m_localPlayer, "hoard_wrath", 3, out HoardWrath rule, out float growth, out ItemDrop.ItemData _); return Loc.T("legend_jacks_drekarbrynja_heart_word", _heart.ToString(System.Globalization.CultureInfo.InvariantCulture), (rule != null ? rule.KillsOf(growth) : 1).ToString(System.Globalization.CultureInfo.InvariantCulture)); } });
            // The vault bar shows only while the wyrmfall set counts kills, mirroring the
            // condition in Fall.
            ApiBars.Add(new BarSpec { Id = VaultBar, LabelToken = Loc.Token("solvadex_vault_bar"), Fill = new Color(0.78f, 0.9f, 1f, 1f), Visible = () => Set<Wyrmfall>(Player.m_localPlayer, "wyrmfall", 5, out Wyrmfall fall, out float _, out ItemDrop.ItemData _) && fall.Kills > 0, Value = () => _vault, Max = () => { Set<Wyrmfall>(Player.m_localPlayer, "wyrmfall", 5, out Wyrmfall fall, out float growth, out ItemDrop.ItemData _); return fall != null && fall.Kills > 0 ? fall.KillsOf(growth) : 1f; }, Word = () => { Set<Wyrmfall>(Player.m_localPlayer, "wyrmfall", 5, out Wyrmfall fall, out float growth, out ItemDrop.ItemData _); return Loc.T("solvadex_vault_word", _vault.ToString(System.Globalization.CultureInfo.InvariantCulture), (fall != null && fall.Kills > 0 ? fall.KillsOf(growth) : 1).ToString(System.Globalization.CultureInfo.InvariantCulture)); } });
        }

        // Whether the wearer is in a secondary attack
        private static bool SecondaryNow(Player player)
        {
            // The game's secondary flag counts only during an attack.
            return Secondary != null && player.InAttack() && Secondary(player);
        }

        // The wearer's hit on a foe: the dragonfire on a secondary attack, Nidhoggr's kin fire on sword blows, and the hoard wrath's chain toward the breath
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static void Struck(Character __instance, HitData hit)
        {
            Player player = Player.m_localPlayer;
            // Only hits dealt by the local player on someone else pass. The class's own strikes
            // (_bursting) and hits during LegendShots.Landing are left alone. As a prefix, any
            // fire added to hit.m_damage below is part of the damage applied.
            if (__instance == null || hit == null || player == null || __instance == player || _bursting || LegendShots.Landing || !GameAccess.ByLocal(hit, player)) { return; }
            try
            {
                if (hit.m_damage.GetTotalDamage() <= 0f || __instance.IsDead()) { return; }
                if (!Foe(player, __instance)) { return; }
                bool onPlayer = __instance.IsPlayer();
                // Dragonfire: a secondary attack adds fire, once per rest
                if (Time.time >= _fireReady && SecondaryNow(player) && Set<Dragonfire>(player, "dragonfire", 2, out Dragonfire ember, out float emberGrowth, out ItemDrop.ItemData _))
                {
                    _fireReady = Time.time + ember.Rest;
                    hit.m_damage.m_fire += ember.FireOf(emberGrowth) * (onPlayer ? ember.Pvp : 1f);
                    OdinsTwinBlades.Show(ember.Look, __instance.GetCenterPoint());
                }
                // Nidhoggr's kin: sword blows gain a fire share that grows with the heart
                if (hit.m_skill == Skills.SkillType.Swords && Set<NidhoggsKin>(player, "nidhoggs_kin", 3, out NidhoggsKin kin, out float kinGrowth, out ItemDrop.ItemData _))
                {
                    float wax = 0f;
                    // Without the hoard wrath set, wax stays 0 and the kin adds half its share.
                    if (Set<HoardWrath>(player, "hoard_wrath", 3, out HoardWrath crown, out float crownGrowth, out ItemDrop.ItemData _)) { wax = Mathf.Clamp01((float)_heart / Mathf.Max(1, crown.KillsOf(crownGrowth))); }
                    hit.m_damage.m_fire += hit.m_damage.GetTotalDamage() * kin.ShareOf(kinGrowth) * (0.5f + 0.5f * wax) * (onPlayer ? kin.Pvp : 1f);
                }
                // The wrath's chain: enough hits within the gap let loose the breath
                if (Set<HoardWrath>(player, "hoard_wrath", 3, out HoardWrath rule, out float growth, out ItemDrop.ItemData _))
                {
                    // A pause longer than Gap restarts the count; once it reaches Every, the count
                    // resets and the breath fires. The breath's own hits pass through Struck under
                    // _bursting and do not extend the chain.
                    if (Time.time - _chainAt > rule.Gap) { _chain = 0; }
                    _chain++;
                    _chainAt = Time.time;
                    if (_chain >= rule.Every)
                    {
                        _chain = 0;
                        Breath(player, rule, growth);
                    }
                }
            }
            catch (Exception exception) { LegendKit.Warn("the dragon fire guttered", exception); }
        }

        // A close melee foe's hit on the wearer: the molten scales strike back with fire, once per rest
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static void Scorched(Character __instance, HitData hit)
        {
            Player player = Player.m_localPlayer;
            // Only melee hits landing on the local player are considered, and only outside the
            // scales' rest.
            if (__instance == null || hit == null || player == null || __instance != player || player.IsDead() || hit.m_ranged || Time.time < _scalesReady) { return; }
            try
            {
                Character attacker = hit.GetAttacker();
                if (attacker == null || attacker == player || attacker.IsDead()) { return; }
                if (hit.GetTotalDamage() <= 0f) { return; }
                if (!Foe(player, attacker)) { return; }
                ItemDrop.ItemData item = Piece<MoltenScales>(player, "molten_scales", 1, out MoltenScales rule);
                // Range is measured from the attacker's feet to the wearer's feet.
                if (item == null || Vector3.Distance(attacker.transform.position, player.transform.position) > rule.Reach) { return; }
                float growth = Growth(item);
                // The rest starts only when the scales actually strike back.
                _scalesReady = Time.time + rule.RestOf(growth);
                OdinsTwinBlades.Show(rule.Look, attacker.GetCenterPoint());
                OdinsTwinBlades.Show(rule.Sound, player.GetCenterPoint());
                // Fire, push and lift spread out from the wearer's position, so the attacker is
                // driven away.
                Strike(player, attacker, LegendKit.Bite(HitData.DamageType.Fire, rule.FireOf(growth)), 10f, 0.1f, player.transform.position, attacker.IsPlayer() ? rule.Pvp : 1f);
            }
            catch (Exception exception) { LegendKit.Warn("the molten scales cooled", exception); }
        }

        // Death empties the heart and the vault and drops any hold
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "OnDeath", new Type[] { })]
        private static void Fallen(Player __instance)
        {
            // Only the local player's death matters. Cooldowns are kept, and a running Falling
            // coroutine clears _falling itself once it sees the death.
            if (__instance == null || __instance != Player.m_localPlayer) { return; }
            _heart = 0;
            _vault = 0;
            Calm();
        }

        // Leaving the world resets the counters and the clocks
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "OnDestroy")]
        private static void Leaving(Player __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer) { return; }
            _heart = 0;
            _vault = 0;
            Calm();
            // Leaving also zeroes the power clocks and _falling, so powers are ready and no leap
            // is marked as running when the next player appears.
            _glareReady = _scalesReady = _strideReady = _wingsReady = _fireReady = 0f;
            _falling = false;
        }
    }
}
