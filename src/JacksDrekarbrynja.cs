/*
 * Runs the Drekarbrynja armour set's talents for the local player and makes worn scaly pieces glow
 * on every nearby player. Tick, once per beat, runs the glow pass, starts the eyebeam on the first
 * beat of a swing, and checks the dodge burst, the low-health wing beat and the hold-and-release
 * Wyrmfall leap, in that order. Harmony prefixes on Character.Damage and RPC_Damage add flame to
 * the local player's hits, count hit streaks for the breath, and sear melee attackers. Killed
 * feeds two kill counters that two UI bars display. All state is static: cooldown times, edge
 * flags, counters, and a _bursting flag that keeps the set's own strikes from re-entering the hit
 * prefix.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using CysaRa.Api;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The Drekarbrynja set: an eyebeam as a swing begins, flame that
    /// answers a melee blow, a burst of flame after a dodge, a wing beat
    /// at low health, flame added to hits, a breath behind a streak of
    /// hits, and a gathered fall fed by kills.  Worn scaly pieces glow.
    /// </summary>
    [HarmonyPatch]
    internal static class JacksDrekarbrynja
    {
        /// <summary>
        /// Reflected accessors for private game fields; every use below checks the accessor for
        /// null before calling it, so a failed lookup only switches off the feature that reads it.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, bool> Secondary =
            SafeAccess.FieldRef<Humanoid, bool>("m_currentAttackIsSecondary");
        private static readonly AccessTools.FieldRef<Character, Rigidbody> Body =
            SafeAccess.FieldRef<Character, Rigidbody>("m_body");
        /// <summary>
        /// The shown instance objects and current item hashes for the helmet, chest, legs and
        /// shoulder slots; the glow pass maps a hash back to an item prefab to decide whether that
        /// slot is scaly.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> HelmetShown =
            SafeAccess.FieldRef<VisEquipment, GameObject>("m_helmetItemInstance");
        private static readonly AccessTools.FieldRef<VisEquipment, List<GameObject>> ChestShown =
            SafeAccess.FieldRef<VisEquipment, List<GameObject>>("m_chestItemInstances");
        private static readonly AccessTools.FieldRef<VisEquipment, List<GameObject>> LegsShown =
            SafeAccess.FieldRef<VisEquipment, List<GameObject>>("m_legItemInstances");
        private static readonly AccessTools.FieldRef<VisEquipment, List<GameObject>> CapeShown =
            SafeAccess.FieldRef<VisEquipment, List<GameObject>>("m_shoulderItemInstances");
        private static readonly AccessTools.FieldRef<VisEquipment, int> HelmetHash =
            SafeAccess.FieldRef<VisEquipment, int>("m_currentHelmetItemHash");
        private static readonly AccessTools.FieldRef<VisEquipment, int> ChestHash =
            SafeAccess.FieldRef<VisEquipment, int>("m_currentChestItemHash");
        private static readonly AccessTools.FieldRef<VisEquipment, int> LegsHash =
            SafeAccess.FieldRef<VisEquipment, int>("m_currentLegItemHash");
        private static readonly AccessTools.FieldRef<VisEquipment, int> CapeHash =
            SafeAccess.FieldRef<VisEquipment, int>("m_currentShoulderItemHash");

        /// <summary>
        /// A legendary carrying any one of these talent keys counts as scaly for the glow.
        /// </summary>
        private static readonly string[] Keys =
        {
            "drekis_glare", "molten_scales", "wyrm_stride", "ashen_wings",
            "dragonfire", "hoard_wrath", "wyrmfall", "nidhoggs_kin",
        };

        // The pass asks "is this piece a scaly piece" once per piece, every
        // beat, for every player near.  The answer only changes when a
        // legendary is remade, so it keys on VaultWorn.Version instead of
        // walking the item service each time.
        private static readonly Dictionary<int, bool> Scaled = new Dictionary<int, bool>();
        /// <summary>
        /// The VaultWorn.Version that Scaled was filled under; Dragon clears the cache whenever the
        /// current version differs.
        /// </summary>
        private static int _scaledFor = -1;

        internal static readonly Color Ember = new Color(1f, 0.32f, 0.08f, 1f);
        private const  string HeartBar      = "mp_jacks_drekarbrynja_heart";

        /// <summary>
        /// Time.time values before which each talent may not fire again; zero means ready, and
        /// Leaving sets all five back to zero.
        /// </summary>
        private static float _glareReady;
        private static float _scalesReady;
        private static float _strideReady;
        private static float _wingsReady;
        private static float _fireReady;
        /// <summary>
        /// The next Time.time at which the glow pass may run; it runs at most every PulseEvery
        /// seconds and reaches PulseReach metres.
        /// </summary>
        private static float _pulseAt;
        private const  float PulseEvery  = 0.5f;
        private const  float PulseReach  = 60f;
        /// <summary>
        /// The previous beat's attack and dodge states, kept so a talent fires on the rising edge
        /// rather than on every beat the state holds.
        /// </summary>
        private static bool  _attacking;
        private static bool  _dodging;
        /// <summary>
        /// The current hit streak for Hoard Wrath's breath and the time of its last counted hit.
        /// </summary>
        private static int   _chain;
        private static float _chainAt;
        /// <summary>
        /// Hoard Wrath's kill counter, never raised above the rule's KillsOf.
        /// </summary>
        private static int _heart;

        // Wyrmfall's kill counter and its landings.
        private static int _vault;
        internal static  int Vaults;
        private const    string VaultBar = "mp_kit_vault";

        // Wyrmfall's slam — hold to gather, release to drop.
        private static float _pressed;
        private static bool  _gathering;
        /// <summary>
        /// True while a Falling coroutine runs, which blocks a new leap.
        /// </summary>
        private static bool  _falling;
        /// <summary>
        /// True while the set's own Burst, Breath or Strike hits are being dealt, so Struck skips
        /// them and cannot chain off its own flame.
        /// </summary>
        private static bool  _bursting;
        /// <summary>
        /// Incremented each time Ashen Wings rolls a ring wave instead of a plain burst.
        /// </summary>
        internal static int  Novas;

        /// <summary>
        /// What this suit's talents grow on — the same shared read every
        /// kit's effect keys off.
        /// </summary>
        internal static float Growth(ItemDrop.ItemData item) { return AllarixUlfhednar.Growth(item); }

        /// <summary>
        /// Returns the talent stored under key, cast to T. It returns null when the legend is null,
        /// the key is absent, or the stored object is not a T.
        /// </summary>
        private static T State<T>(Legend legend, string key) where T : class
        {
            object value;
            return legend != null && legend.Classes.TryGetValue(key, out value) ? value as T : null;
        }

        // The worn piece that carries a role's talent, with that talent.
        private static ItemDrop.ItemData Piece<T>(Player player, string key, int role, out T rule) where T : class
        {
            // The first worn item whose legend has the talent and which LegendWaking.Opens for the
            // role. A piece with the talent that is not opened is skipped, so a later piece can
            // still win.
            rule = null;
            if (player == null) return null;
            foreach (ItemDrop.ItemData item in LegendGrowth.WornCached(player))
            {
                T state = State<T>(SupporterLegendaries.Of(item), key);
                if (state == null || !LegendWaking.Opens(item, role)) continue;
                rule = state;
                return item;
            }
            return null;
        }

        // The set read: whether enough worn pieces of the first named set
        // carry the talent, with that talent, the mean growth those pieces
        // rolled and the first of them.
        private static bool Set<T>(Player player, string key, int role, out T rule, out float growth, out ItemDrop.ItemData any)
            where T : DrekarbrynjaSetPower
        {
            // On false, growth stays 0 and rule or any may be null.
            rule   = null;
            growth = 0f;
            any    = null;
            if (player == null) return false;
            int   count = 0;
            float sum   = 0f;
            foreach (ItemDrop.ItemData item in LegendGrowth.WornCached(player))
            {
                T state = State<T>(SupporterLegendaries.Of(item), key);
                // The first matching piece fixes rule and its Set name, and later pieces naming a
                // different set are skipped. Example: rule.Pieces 3 with opened pieces of growth
                // 0.4, 0.8 and 0.6 gives count 3 and growth 0.6; with only the first two it
                // returns false.
                if (state == null || (rule != null && !string.Equals(state.Set, rule.Set, StringComparison.Ordinal)))
                    continue;
                if (!LegendWaking.Opens(item, role)) continue;
                rule = rule ?? state;
                any  = any ?? item;
                count++;
                sum += Growth(item);
            }
            // No matching piece, or fewer counted pieces than the first rule's Pieces, fails the
            // set read.
            if (rule == null || count < rule.Pieces) return false;
            growth = sum / count;
            return true;
        }

        // How many pieces the local player wears that carry the talent
        // under the named set.
        internal static int WornOf(string key, string @set)
        {
            // Unlike Set, this count ignores LegendWaking.Opens, so it includes pieces that do not
            // yet open the talent.
            Player player = Player.m_localPlayer;
            if (player == null) return 0;
            int count = 0;
            foreach (ItemDrop.ItemData item in LegendGrowth.WornCached(player))
            {
                DrekarbrynjaSetPower state = State<DrekarbrynjaSetPower>(SupporterLegendaries.Of(item), key);
                if (state != null && string.Equals(state.Set, @set, StringComparison.Ordinal)) count++;
            }
            return count;
        }

        // An enemy: players by the PvP rules, everything else by the
        // factions' standings.
        private static bool Foe(Player player, Character who)
        {
            // Other players are judged by the PvP hit rule; every other character is judged by
            // faction standing.
            return who.IsPlayer()
                ? CysaRa.Api.PowerApi.CanHit(player, who, hitPlayers: true)
                : LegendPowers.Foe(player, who);
        }

        // One tinted effect at a world point.
        private static void Look(string look, Vector3 at, float scale, FxNear near)
        {
            // The two-argument form tints with Ember.
            Look(look, at, scale, near, Ember);
        }
        private static void Look(string look, Vector3 at, float scale, FxNear near, Color tint)
        {
            // When no effect is spawned, tinting is skipped.
            GameObject fx = LegendFx.Worn(look, at, Quaternion.identity, scale, 2f, near);
            if (fx != null) LegendKit.Drench(fx, tint, 1.4f, grey: false);
        }

        /// <summary>
        /// Whether the matching legendary weapon is in hand.
        /// </summary>
        internal static bool Holds(Player player)
        {
            // Compares the held weapon's legend prefab name by exact ordinal match.
            Legend weapon = SupporterLegendaries.Of(player?.GetCurrentWeapon());
            return weapon != null &&
                   string.Equals(weapon.Prefab, "MP_Legend_Solvefen", StringComparison.Ordinal);
        }

        /// <summary>Drops the hit streak, the gather and the dodge edge.</summary>
        internal static void Calm()
        {
            // Clears only the per-press and per-streak state; kill counters, cooldowns and
            // _falling are reset by the callers that need it.
            _chain      = 0;
            _pressed    = 0f;
            _gathering  = false;
            _dodging    = false;
        }

        // One beat on the local player: the glow pass, then the eyebeam,
        // the stride, the wings and the fall, in order.
        internal static void Tick()
        {
            // The glow pass runs before the player check because it has its own timer and its own
            // null check, so other players keep glowing while the local one is dead.
            Pulse();
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead())
            {
                // A dead or missing player loses the heart counter, the swing edge, the streak and
                // the gather, but not the Wyrmfall counter or the cooldowns.
                _attacking = false;
                _heart = 0;
                Calm();
                return;
            }
            try
            {
                // Glare fires only on the beat InAttack turns true, so a swing fires at most one
                // beam.
                bool attacking = player.InAttack();
                if (attacking && !_attacking) Glare(player);
                _attacking = attacking;

                // An exception in one talent skips the talents after it for this beat; the catch
                // logs it, and the bars are still registered below.
                Stride(player);
                Wings(player);
                Fall(player);
            }
            catch (Exception e)
            {
                LegendKit.Warn("the dragon mail stumbled", e);
            }
            Bar();
        }

        private static void Pulse()
        {
            // Skipped on a headless server or when LegendFx.Blind is set.
            if (Time.time < _pulseAt || GUIManager.IsHeadless() || LegendFx.Blind) return;
            _pulseAt = Time.time + PulseEvery;
            Player me = Player.m_localPlayer;
            if (me == null) return;
            try
            {
                foreach (Player player in Player.GetAllPlayers())
                {
                    // Players farther than PulseReach are skipped; comparing squared lengths
                    // (3600) avoids a square root.
                    if (player == null ||
                        (player.transform.position - me.transform.position).sqrMagnitude >
                        PulseReach * PulseReach) continue;
                    var vis = player.GetVisEquipment();
                    if (vis == null) continue;
                    // The local player's glow follows their own pieces; others
                    // glow at a fixed level.
                    bool mine = player == me;
                    // The local player's glow comes from their own growth; every other player uses
                    // a fixed 0.8.
                    float mean = mine ? Shine(me) : 0.8f;
                    // The helmet instance and every child of m_helmet whose name ends in "Crest"
                    // glow, all without a lamp.
                    if (HelmetHash != null && HelmetShown != null && Dragon(HelmetHash(vis)))
                    {
                        // The helm glows without a lamp, and so do its crests.
                        Breathe(HelmetShown(vis), mean, 0f);
                        if (vis.m_helmet != null)
                            foreach (Transform crest in vis.m_helmet)
                                if (crest.name.EndsWith("Crest", StringComparison.Ordinal))
                                    Breathe(crest.gameObject, mean, 0f);
                    }
                    // Only the chest passes a lamp strength, 1.2; legs and cape pass 0.
                    Many(ChestHash, ChestShown, vis, mean, 1.2f);
                    Many(LegsHash,  LegsShown,  vis, mean, 0f);
                    Many(CapeHash,  CapeShown,  vis, mean, 0f);
                }
            }
            catch (Exception e) { LegendKit.Warn("the dragon mail lost its breath", e); }
        }

        // A legendary is scaly when it carries any of this set's talents.
        internal static bool Scaly(Legend legend)
        {
            // A legend with no classes returns false without checking the keys.
            if (legend == null || legend.Classes.Count == 0) return false;
            foreach (string key in Keys)
                if (legend.Classes.ContainsKey(key)) return true;
            return false;
        }

        // Whether the item behind a shown hash is scaly, cached per hash.
        private static bool Dragon(int hash)
        {
            // A zero hash returns false without a lookup and is never cached.
            if (hash == 0) return false;
            // A change in VaultWorn.Version empties the cache, so remade legendaries are judged
            // again.
            if (_scaledFor != VaultWorn.Version) { _scaledFor = VaultWorn.Version; Scaled.Clear(); }
            if (Scaled.TryGetValue(hash, out bool known)) return known;
            // A missing ObjectDB, prefab or ItemDrop stores false for the hash until the version
            // changes again.
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
            ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            bool scaly = item != null && item.m_itemData != null &&
                         Scaly(SupporterLegendaries.Of(item.m_itemData.m_shared));
            Scaled[hash] = scaly;
            return scaly;
        }

        private static void Many(
            AccessTools.FieldRef<VisEquipment, int> hash, AccessTools.FieldRef<VisEquipment, List<GameObject>> shown,
            VisEquipment vis, float shine, float lamp)
        {
            // Stops unless both accessors exist and the slot's hash is scaly.
            if (hash == null || shown == null || !Dragon(hash(vis))) return;
            List<GameObject> made = shown(vis);
            if (made == null) return;
            // Only the first instance carries the lamp.
            for (int i = 0; i < made.Count; i++)
                Breathe(made[i], shine, i == 0 ? lamp : 0f);
        }

        /// <summary>
        /// The glow component is configured only when it is first added. Later calls only update
        /// Shine, so a lamp value passed after the first call has no effect.
        /// </summary>
        private static void Breathe(GameObject made, float shine, float lamp)
        {
            if (made == null) return;
            var glow = made.GetComponent<DragonBreathGlow>();
            if (glow == null)
            {
                glow        = made.AddComponent<DragonBreathGlow>();
                glow.Period = 3.2f; glow.Low = 0.35f; glow.High = 1.6f;
                glow.Eyes   = 0f;   glow.Lamp = lamp; glow.Reach = 2.4f; glow.Ember = Ember;
            }
            glow.Shine = shine;
        }

        // The glow level off the best growth across the worn scaly pieces;
        // with none worn, a fixed 0.8.
        private static float Shine(Player me)
        {
            // Example: a best growth of 0.6 gives 0.35 + 0.65 × 0.6 = 0.74; a best of 1 gives 1.0;
            // scaly pieces that all rolled 0 give 0.35.
            float best = 0f;
            bool any = false;
            foreach (ItemDrop.ItemData o in LegendGrowth.WornCached(me))
            {
                if (!Scaly(SupporterLegendaries.Of(o))) continue;
                any = true;
                best = Mathf.Max(best, Growth(o));
            }
            if (!any) return 0.8f;
            return 0.35f + 0.65f * best;
        }

        // Drekis Glare: as a swing begins, an eyebeam of flame at the
        // target, on its own cooldown.
        private static void Glare(Player player)
        {
            // The cooldown is checked after the piece lookup; it is only spent once a foe is
            // found, so a swing with no target keeps the beam ready.
            ItemDrop.ItemData cloak = Piece(player, "drekis_glare", 1, out DrekisGlare rule);
            if (cloak == null || Time.time < _glareReady) return;

            // A locked target first, else the nearest foe ahead.
            LegendKit.Aimed(player, rule.Range, out Character locked);
            Character foe = locked != null ? locked : Ahead(player, rule.Range);
            if (foe == null) return;

            float        g      = Growth(cloak);
            _glareReady = Time.time + rule.EveryOf(g);
            // The beam starts 0.4 m ahead of the head point and aims at the foe's centre.
            Vector3 eye  = player.GetHeadPoint() + player.transform.forward * 0.4f;
            Vector3 aim  = foe.GetCenterPoint() - eye;
            // Players take the rule's PvP share.
            float   bite = foe.IsPlayer() ? rule.Pvp : 1f;
            OdinsTwinBlades.Show(rule.Cast, eye);
            OdinsTwinBlades.Show(rule.Sound, eye);
            // The projectile lives for its travel time plus 1.5 s, with speed floored at 1.
            // Example: 20 m at speed 40 gives 0.5 + 1.5 = 2 s.
            Projectile shot = LegendKit.Shoot(
                LegendKit.Prefab(rule.Look), player, cloak, eye, aim, rule.Speed,
                LegendKit.Bite(HitData.DamageType.Fire, rule.DamageOf(g) * bite),
                rule.Push, aim.magnitude / Mathf.Max(1f, rule.Speed) + 1.5f);
            if (shot != null) shot.transform.localScale = shot.transform.localScale * rule.Scale;
        }

        /// <summary>
        /// The nearest living foe within range, at least 0.5 m away, whose direction from the
        /// player's centre has a dot product of 0.7 or more with the facing, a cone of about 45°.
        /// </summary>
        private static Character Ahead(Player player, float range)
        {
            Character closest = null;
            float shortest = float.MaxValue;
            Vector3 head = player.GetCenterPoint();
            Vector3 heading = player.transform.forward;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == player || c.IsDead() || !Foe(player, c)) continue;
                Vector3 v = c.GetCenterPoint() - head;
                float d = v.magnitude;
                if (d > range || d < 0.5f || Vector3.Dot(heading, v / d) < 0.7f) continue;
                if (d < shortest) { shortest = d; closest = c; }
            }
            return closest;
        }

        // Wyrm Stride: a dodge leaves a burst of flame behind after a
        // short delay.
        private static void Stride(Player player)
        {
            // The dodge edge is updated on every beat, even during cooldown, so one long dodge
            // cannot trigger twice.
            bool dodging = player.InDodge();
            bool edge = dodging && !_dodging;
            _dodging = dodging;
            if (!edge || Time.time < _strideReady) return;
            ItemDrop.ItemData greaves = Piece(player, "wyrm_stride", 1, out WyrmStride rule);
            if (greaves == null) return;
            float g = Growth(greaves);
            // The cooldown starts at the dodge; the burst itself comes after rule.Delay in a
            // coroutine.
            _strideReady = Time.time + rule.CooldownOf(g);
            Supporters.Run(Striding(player, rule, g));
        }

        private static IEnumerator Striding(Player player, WyrmStride rule, float growth)
        {
            // After the delay the player is checked again, and spot is read then, so the flame
            // lands where the player stands at that moment.
            yield return new WaitForSeconds(rule.Delay);
            if (player == null || player.IsDead()) yield break;
            try
            {
                float size = rule.RadiusOf(growth);
                Vector3 spot = player.transform.position;
                // Effect scale is the radius divided by 4, clamped: radius 4 gives 1, and radius
                // 10 gives 1.8 at the cap.
                Look(rule.Look, spot, Mathf.Clamp(size / 4f, 0.6f, 1.8f), FxNear.Ground);
                OdinsTwinBlades.Show(rule.Sound, player.GetCenterPoint());
                Burst(player, spot, size, LegendKit.Bite(HitData.DamageType.Fire, rule.FireOf(growth)), rule.Push, 0.3f, rule.Pvp);
            }
            catch (Exception e) { LegendKit.Warn("the wyrm stride slipped", e); }
        }

        // Ashen Wings: under the rule's share of health the helm beats out
        // a wave of flame and heals, on its own cooldown.
        private static void Wings(Player player)
        {
            // The cheap cooldown and full-health checks come before the worn-piece walk.
            if (Time.time < _wingsReady || player.GetHealthPercentage() > 0.999f) return;
            ItemDrop.ItemData helm = Piece(player, "ashen_wings", 1, out AshenWings rule);
            // Fires at or below Below × max health. Example: Below 0.3 with 200 max fires at 60
            // health or less.
            if (helm == null || player.GetHealth() > player.GetMaxHealth() * rule.Below) return;
            float g = Growth(helm);
            _wingsReady = Time.time + rule.CooldownOf(g);
            float size = rule.RadiusOf(g);
            // When the rule has Words, the ring wave replaces the plain burst, and the cooldown is
            // already set.
            if (rule.Words.Length > 0)
            {
                Winter(player, rule, g, size);
                return;
            }
            Look(rule.Look, player.GetCenterPoint(), Mathf.Clamp(size / 4f, 0.8f, 2.2f), FxNear.Push);
            OdinsTwinBlades.Show(rule.Sound, player.GetCenterPoint());
            Burst(player, player.transform.position, size, LegendKit.Bite(HitData.DamageType.Fire, rule.FireOf(g)), rule.Push, 0.4f, rule.Pvp);
            // The heal is a rounded share of max health. Example: 200 max × HealOf 0.15 gives 30;
            // a result of 0 shows nothing.
            float heal = Mathf.Round(player.GetMaxHealth() * rule.HealOf(g));
            if (heal > 0f) player.Heal(heal, showText: true);
            LegendKit.Say(player, "legend_jacks_drekarbrynja_wings_beat");
        }

        // With words, Ashen Wings rolls a ring wave instead.
        private static void Winter(Player player, AshenWings rule, float growth, float radius)
        {
            Novas++;
            KitRings.Roll(player, new KitWave
            {
                Name   = "ashen_wings",
                Centre = player.transform.position,
                Radius = radius,
                Look   = rule.Ring,
                Core   = rule.Look,
                Tint   = rule.Tint,
                Glow   = rule.Glow,
                Size   = Mathf.Clamp(radius / 6f, 0.8f, 1.6f),
                Bite   = LegendKit.Bite(rule.Element, rule.FireOf(growth)),
                Push   = rule.Push,
                Pvp    = rule.Pvp,
                Root   = rule.Root,
            });
            OdinsTwinBlades.Show(rule.Sound, player.GetCenterPoint());
            float heal = Mathf.Round(player.GetMaxHealth() * rule.HealOf(growth));
            if (heal > 0f) player.Heal(heal, showText: true);
            LegendKit.Shout(player, rule.Words + "_full");
        }

        // Wyrmfall: hold the turn key to gather, release to leap and fall.
        // Needs the set and a filled counter.
        private static void Fall(Player player)
        {
            // Any blocking condition clears the hold, so a press cannot carry over once the block
            // lifts.
            if (_falling || LegendForms.TurnKey == null || LegendCharge.Filled ||
                LandeTor.Claims(player) || Dalretor.Claims(player) || Telroria.Claims(player))
            { _pressed = 0f; _gathering = false; return; }
            // Wyrmfall needs the five-role set; the rule, its growth and the first piece come from
            // that read.
            if (!Set(player, "wyrmfall", 5, out Wyrmfall rule, out float growth,
                    out ItemDrop.ItemData opener))
            { _pressed = 0f; _gathering = false; return; }
            // A rule with Kills above zero runs on its own counter, _vault. Otherwise the Hoard
            // Wrath set must be worn and its heart counter full.
            bool formVault = rule.Kills > 0;
            bool heartFull = formVault ? _vault >= rule.KillsOf(growth) :
                             Set(player, "hoard_wrath", 3, out HoardWrath heart, out float heartGrowth, out _) &&
                             _heart >= heart.KillsOf(heartGrowth);
            if (!heartFull || LegendKit.Busy(player)) { _pressed = 0f; _gathering = false; return; }

            // Hold to gather, release to drop.
            if (Shortcuts.Held(LegendForms.TurnKey.Value))
            {
                // _pressed adds up frame time while the key is held; the gather starts, and shouts
                // once, when it first reaches rule.Hold.
                _pressed += Time.deltaTime;
                if (!_gathering && _pressed >= rule.Hold)
                {
                    _gathering = true;
                    LegendKit.Shout(player, rule.Words.Length > 0
                        ? rule.Words + "_gather" : "legend_jacks_drekarbrynja_wyrmfall_gather");
                }
                return;
            }
            // On release, a hold shorter than rule.Hold clears the press and does nothing, and the
            // counter is kept.
            if (_pressed <= 0f) return;
            bool charged = _gathering;
            _pressed = 0f;
            _gathering = false;
            if (charged)
            {
                // Only the counter that made heartFull true is spent.
                if (formVault) _vault = 0;
                else _heart = 0;
                Supporters.Run(Falling(player, rule, growth));
            }
        }

        private static IEnumerator Falling(Player player, Wyrmfall rule, float growth)
        {
            // Set before anything else, so Fall ignores the key until the coroutine ends.
            _falling = true;
            // The leap heading is flattened to the ground plane; when the player faces almost
            // straight up or down, world forward is used instead.
            Vector3 heading = player.transform.forward;
            heading.y = 0f;
            heading   = heading.sqrMagnitude < 0.01f ? Vector3.forward : heading.normalized;
            LegendKit.Shout(player, rule.Words.Length > 0
                ? rule.Words + "_full" : "legend_jacks_drekarbrynja_wyrmfall_full");
            OdinsTwinBlades.Show(rule.Sound, player.GetCenterPoint());

            Rigidbody body = Body != null ? Body(player) : null;
            // The leap sets the body's velocity directly, Lunge along the heading plus Leap
            // upward, replacing any current motion.
            if (body != null) body.linearVelocity = heading * rule.Lunge + Vector3.up * rule.Leap;

            // The 0.25 s wait lets the leap leave the ground before IsOnGround is checked; after
            // that the loop waits for landing, or for 2.5 s after the leap starts.
            float until = Time.time + 2.5f;       // the fall lands or it ends
            yield return new WaitForSeconds(0.25f);
            while (player != null && !player.IsDead() && !player.IsOnGround() && Time.time < until)
                yield return null;
            // A dead or removed player gets no landing, but _falling is still cleared below.
            if (player != null && !player.IsDead())
            {
                try
                {
                    float size = rule.RadiusOf(growth);
                    Vector3 spot = player.transform.position;
                    // With Words, the ring-wave landing replaces the plain one; _falling is
                    // cleared here because yield break skips the final line.
                    if (rule.Words.Length > 0)
                    {
                        Vaults++;
                        Landed(player, rule, growth, spot, size);
                        _falling = false;
                        yield break;
                    }
                    Vaults++;
                    Look(rule.Look, spot, Mathf.Clamp(size / 4f, 1f, 2.6f), FxNear.Ground);
                    // Ten ring effects are placed every 36° at 0.7 of the radius and snapped to
                    // the ground. Example: radius 6 puts them 4.2 m out.
                    for (int i = 0; i < 10; i++)
                    {
                        float a = 2f * Mathf.PI * i / 10f;
                        Look(rule.Ring, LegendKit.Ground(spot + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * size * 0.7f), 0.9f, FxNear.Ground);
                    }
                    OdinsTwinBlades.Show(rule.Sound, player.GetCenterPoint());
                    Burst(player, spot, size, LegendKit.Bite(HitData.DamageType.Fire, rule.FireOf(growth)), rule.Push, 0.4f, rule.Pvp);
                    LegendKit.Say(player, "legend_jacks_drekarbrynja_wyrmfall_landed");
                }
                catch (Exception e) { LegendKit.Warn("the wyrmfall missed the ground", e); }
            }
            _falling = false;
        }

        // With words, the landing rolls a ring wave.
        private static void Landed(Player player, Wyrmfall rule, float growth, Vector3 at, float radius)
        {
            // The same fields as Winter's wave, except that Glow is fixed at 1.2 and there is no
            // Root.
            KitRings.Roll(player, new KitWave
            {
                Name   = "wyrmfall",
                Centre = at,
                Radius = radius,
                Look   = rule.Ring,
                Core   = rule.Look,
                Tint   = rule.Tint,
                Glow   = 1.2f,
                Size   = Mathf.Clamp(radius / 6f, 0.9f, 1.6f),
                Bite   = LegendKit.Bite(rule.Element, rule.FireOf(growth)),
                Push   = rule.Push,
                Pvp    = rule.Pvp,
            });
            OdinsTwinBlades.Show(rule.Sound, player.GetCenterPoint());
            LegendKit.Say(player, rule.Words + "_landed");
        }

        // Flame and blast for every foe around — friendly flame is how
        // groups eat themselves.
        private static void Burst(Player player, Vector3 centre, float radius, HitData.DamageTypes bite, float push, float lift, float pvpShare)
        {
            // Sets _bursting so Struck ignores these hits; finally clears it even if a strike
            // throws.
            _bursting = true;
            try
            {
                foreach (Character c in Character.GetAllCharacters())
                {
                    if (c == null || c == player || c.IsDead()) continue;
                    // Reach is the full 3D distance from the target's position to the centre.
                    if (Vector3.Distance(c.transform.position, centre) > radius) continue;
                    if (!Foe(player, c)) continue;
                    Strike(player, c, bite, push, lift, centre, c.IsPlayer() ? pvpShare : 1f);
                }
            }
            finally { _bursting = false; }
        }

        private static void Strike(Player player, Character who, HitData.DamageTypes bite, float push, float lift, Vector3 from, float share)
        {
            if (who == null || who == player) return;
            // The prior _bursting value is saved and restored, so a Strike made inside Burst or
            // Breath leaves their flag set.
            bool nested = _bursting;
            _bursting = true;
            try
            {
                Vector3 away = who.transform.position - from;
                away.y = 0f;
                // Knockback points away from the source on the ground plane; a target sitting on
                // the source falls back to the player's facing.
                away = away.sqrMagnitude < 0.01f ? player.transform.forward : away.normalized;
                var hit = new HitData();
                hit.m_damage       = bite;
                // The share scales every damage type and the push force alike.
                hit.m_damage.Modify(share);
                hit.m_pushForce    = push * share;
                // Non-player, non-boss targets hit with a push take 100× stagger; everyone else
                // takes normal stagger.
                hit.m_staggerMultiplier = who.IsPlayer() || who.IsBoss() || push <= 0f ? 1f : 100f;
                hit.m_blockable    = false;
                hit.m_dodgeable    = false;
                hit.m_hitType      = HitData.HitType.PlayerHit;
                hit.m_point        = who.GetCenterPoint();
                // The push direction is tilted up by lift, then normalised.
                hit.m_dir          = (away + Vector3.up * lift).normalized;
                hit.SetAttacker(player);
                who.Damage(hit);
            }
            finally { _bursting = nested; }
        }

        // The breath: a line of flame from the mouth along the gaze,
        // striking every foe in it.
        private static void Breath(Player player, HoardWrath rule, float growth)
        {
            Vector3 mouth = player.GetHeadPoint() + player.transform.forward * 0.3f;
            Vector3 gaze  = player.GetLookDir();
            // Vertical gaze is clamped to ±0.3 before normalising, keeping the breath near level.
            gaze.y = Mathf.Clamp(gaze.y, -0.3f, 0.3f);   // flat breath, low strike
            gaze = gaze.normalized;
            SolvefenLooks.Breath(mouth, gaze, rule.Tint, rule.Range, rule.Angle);
            OdinsTwinBlades.Show(rule.Start, mouth);

            // The cosine of rule.Angle, the half-width of the cone.
            float cosMax = Mathf.Cos(rule.Angle * Mathf.Deg2Rad);
            _bursting = true;
            try
            {
                foreach (Character c in Character.GetAllCharacters())
                {
                    if (c == null || c == player || c.IsDead()) continue;
                    if (!Foe(player, c)) continue;
                    Vector3 to   = c.GetCenterPoint() - mouth;
                    float   dist = to.magnitude;
                    // Measured across the line, not along it: a centre past
                    // the far edge can still lick the gazed-at flank, and
                    // cosine of the whole angle cut every lateral miss dead.
                    Vector3 flat  = new Vector3(to.x, 0f, to.z);
                    Vector3 fwd   = new Vector3(gaze.x, 0f, gaze.z);
                    float   lateral = flat.magnitude;
                    bool    swept = lateral < 1.5f + c.GetRadius() ||
                                    (fwd.sqrMagnitude > 1e-4f &&
                                     Vector3.Dot(fwd.normalized, flat / Mathf.Max(0.01f, lateral)) >= cosMax);
                    // Range is padded by the target's radius, and targets closer than 0.1 m are
                    // skipped.
                    if (dist > rule.Range + c.GetRadius() || dist < 0.1f) continue;
                    // The vertical limit grows with range. Example: range 10 allows 2.5 + 3.5 = 6
                    // m above or below the mouth.
                    if (!swept || Mathf.Abs(to.y) > 2.5f + rule.Range * 0.35f) continue;  // no beam straight up or down
                    OdinsTwinBlades.Show(rule.Look, c.GetCenterPoint());
                    // Each breath hit pushes 15 with a 0.1 lift, directed away from the mouth.
                    Strike(player, c, LegendKit.Bite(HitData.DamageType.Fire, rule.FireOf(growth)), 15f, 0.1f, mouth, c.IsPlayer() ? rule.Pvp : 1f);
                }
            }
            finally { _bursting = false; }
        }

        // Each kill fills the fall's counter and the heart, up to what
        // each needs.
        internal static void Killed(Player player, Character victim)
        {
            // The Wyrmfall counter rises only when its rule uses kills and is not yet full. The
            // ready shout fires once, on the kill that fills it, and only when the rule has Words.
            if (player != null && victim != null &&
                Set(player, "wyrmfall", 5, out Wyrmfall hurl, out float vGrowth, out _) &&
                hurl.Kills > 0 && _vault < hurl.KillsOf(vGrowth))
            {
                _vault++;
                if (_vault == hurl.KillsOf(vGrowth) && hurl.Words.Length > 0)
                    LegendKit.Shout(player, hurl.Words + "_ready");
            }
            if (player == null || victim == null) return;
            if (!Set(player, "hoard_wrath", 3, out HoardWrath rule, out float growth, out _)) return;
            // A full heart ignores further kills until a Wyrmfall spends it, or death or leaving
            // clears it.
            int need = rule.KillsOf(growth);
            if (_heart >= need) return;
            // Nidhogg's Kin: with the weapon in hand, a kill feeds the
            // rule's amount.
            int fed = 1;
            if (Holds(player) &&
                Set(player, "nidhoggs_kin", 3, out NidhoggsKin kin, out float kinGrowth, out _))
                fed = Mathf.Max(1, kin.Fed);
            _heart = Mathf.Min(need, _heart + fed);
            if (_heart == need)
            {
                // The full-heart shout depends on whether the Wyrmfall set is worn to spend the
                // heart.
                bool pairs = Set(player, "wyrmfall", 5, out Wyrmfall hurlRule, out float g, out _);
                LegendKit.Shout(player, pairs ? "legend_jacks_drekarbrynja_heart_full"
                                            : "legend_jacks_drekarbrynja_heart_sleeps");
            }
        }

        /// <summary>
        /// Makes sure the two bars are registered only once; their callbacks then read the live
        /// counters every time they are queried.
        /// </summary>
        private static bool _barMade;

        private static void Bar()
        {
            if (_barMade || GUIManager.IsHeadless()) return;
            _barMade = true;
            // The heart bar shows while the Hoard Wrath set is worn; its maximum and label fall
            // back to 1 when the set read fails.
            ApiBars.Add(new BarSpec
            {
                Id         = HeartBar,
                LabelToken = Loc.Token("legend_jacks_drekarbrynja_heart_bar"),
                Fill       = new Color(1f, 0.36f, 0.1f, 1f),
                Visible    = () => Set(Player.m_localPlayer, "hoard_wrath", 3, out HoardWrath _, out float __, out _),
                Value      = () => _heart,
                Max        = () =>
                {
                    Set(Player.m_localPlayer, "hoard_wrath", 3, out HoardWrath r, out float g, out _);
                    return r != null ? r.KillsOf(g) : 1f;
                },
                Word       = () =>
                {
                    Set(Player.m_localPlayer, "hoard_wrath", 3, out HoardWrath r2, out float g2, out _);
                    return Loc.T("legend_jacks_drekarbrynja_heart_word",
                                 _heart.ToString(CultureInfo.InvariantCulture),
                                 (r2 == null ? 1 : r2.KillsOf(g2)).ToString(CultureInfo.InvariantCulture));
                },
            });
            // The Wyrmfall bar shows only while that set is worn and its rule uses kills;
            // otherwise its maximum falls back to 1.
            ApiBars.Add(new BarSpec
            {
                Id         = VaultBar,
                LabelToken = Loc.Token("solvadex_vault_bar"),
                Fill       = new Color(0.78f, 0.9f, 1f, 1f),
                Visible    = () => Set(Player.m_localPlayer, "wyrmfall",
                                       5, out Wyrmfall r, out float g, out _) && r.Kills > 0,
                Value      = () => _vault,
                Max        = () =>
                {
                    Set(Player.m_localPlayer, "wyrmfall", 5, out Wyrmfall r, out float g, out _);
                    return r != null && r.Kills > 0 ? r.KillsOf(g) : 1f;
                },
                Word       = () =>
                {
                    Set(Player.m_localPlayer, "wyrmfall", 5, out Wyrmfall r2, out float g2, out _);
                    return Loc.T("solvadex_vault_word",
                                 _vault.ToString(CultureInfo.InvariantCulture),
                                 (r2 == null || r2.Kills <= 0 ? 1 : r2.KillsOf(g2)).ToString(CultureInfo.InvariantCulture));
                },
            });
        }

        private static bool SecondaryNow(Player player)
        {
            // The secondary-attack field is read only while an attack is in progress.
            return Secondary != null && player.InAttack() && Secondary(player);
        }

        // The local player's hits on foes: Dragonfire adds flame to a
        // secondary attack, Nidhogg's Kin adds a share of a sword hit as
        // flame, and Hoard Wrath breathes after a streak of hits.
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        [HarmonyPrefix]
        private static void Struck(Character __instance, HitData hit)
        {
            // A prefix, so flame added here is part of the damage the hit deals. Hits on the local
            // player, the set's own strikes, shots flagged by LegendShots.Landing, and hits
            // GameAccess.ByLocal rejects are all ignored.
            Player player = Player.m_localPlayer;
            if (__instance == null || hit == null || player == null || __instance == player
                || _bursting || LegendShots.Landing || !GameAccess.ByLocal(hit, player)) return;
            try
            {
                // Zero-damage hits and dead targets add no flame and do not extend the streak.
                if (hit.m_damage.GetTotalDamage() <= 0f || __instance.IsDead()) return;
                if (!Foe(player, __instance)) return;

                bool pvp = __instance.IsPlayer();

                // Dragonfire: flame on a secondary attack, on its own rest.
                if (Time.time >= _fireReady && SecondaryNow(player) &&
                    Set(player, "dragonfire", 2, out Dragonfire fire, out float fireGrowth, out _))
                {
                    // Dragonfire's rest is the fixed Rest, not scaled by growth.
                    _fireReady = Time.time + fire.Rest;
                    hit.m_damage.m_fire += fire.FireOf(fireGrowth) * (pvp ? fire.Pvp : 1f);
                    OdinsTwinBlades.Show(fire.Look, __instance.GetCenterPoint());
                }

                // Nidhogg's Kin: more flame the fuller the heart.
                if (hit.m_skill == Skills.SkillType.Swords &&
                    Set(player, "nidhoggs_kin", 3, out NidhoggsKin kin, out float kinGrowth, out _))
                {
                    float f = 0f;
                    if (Set(player, "hoard_wrath", 3, out HoardWrath wrath, out float wrathGrowth, out _))
                        f = Mathf.Clamp01(_heart / (float)Mathf.Max(1, wrath.KillsOf(wrathGrowth)));
                    hit.m_damage.m_fire += hit.m_damage.GetTotalDamage()
                                           * kin.ShareOf(kinGrowth) * (0.5f + 0.5f * f)
                                           * (pvp ? kin.Pvp : 1f);
                }

                if (!Set(player, "hoard_wrath", 3, out HoardWrath rule, out float growth, out _)) return;

                // The breath: every Nth connecting hit of an unbroken streak.
                if (Time.time - _chainAt > rule.Gap) _chain = 0;
                _chain++;
                _chainAt = Time.time;
                if (_chain < rule.Every) return;
                _chain = 0;
                // Breath's own strikes set _bursting, so their Damage calls return early in this
                // prefix.
                Breath(player, rule, growth);
            }
            catch (Exception e) { LegendKit.Warn("the dragon fire guttered", e); }
        }

        // Molten Scales: a melee blow the local player takes sears the
        // attacker within reach, on its own rest.
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        [HarmonyPrefix]
        private static void Scorched(Character __instance, HitData hit)
        {
            // Patches the damage RPC on the local player itself, the point where an incoming hit
            // is applied. Ranged hits are ignored, and the cooldown is checked before any lookup.
            Player player = Player.m_localPlayer;
            if (__instance == null || hit == null || player == null || __instance != player
                || player.IsDead() || hit.m_ranged || Time.time < _scalesReady) return;
            try
            {
                Character attacker = hit.GetAttacker();
                if (attacker == null || attacker == player || attacker.IsDead() ||
                    hit.GetTotalDamage() <= 0f || !Foe(player, attacker)) return;
                ItemDrop.ItemData pauldron = Piece(player, "molten_scales", 1, out MoltenScales rule);
                // Reach is measured between the attacker's position and the player's position.
                if (pauldron == null || Vector3.Distance(attacker.transform.position, player.transform.position) > rule.Reach) return;
                float g  = Growth(pauldron);
                _scalesReady = Time.time + rule.RestOf(g);
                OdinsTwinBlades.Show(rule.Look, attacker.GetCenterPoint());
                OdinsTwinBlades.Show(rule.Sound, player.GetCenterPoint());
                // The sear pushes 10 with a 0.1 lift, directed away from the player.
                Strike(player, attacker, LegendKit.Bite(HitData.DamageType.Fire, rule.FireOf(g)), 10f, 0.1f,
                       player.transform.position, attacker.IsPlayer() ? rule.Pvp : 1f);
            }
            catch (Exception e) { LegendKit.Warn("the molten scales cooled", e); }
        }

        [HarmonyPatch(typeof(Player), "OnDeath", new Type[] { })]
        [HarmonyPostfix]
        private static void Fallen(Player __instance)
        {
            // Death clears both counters and the transient state, but keeps the cooldowns and
            // _falling.
            if (__instance != null && __instance == Player.m_localPlayer)
            {
                _heart = 0;
                _vault = 0;
                Calm();
            }
        }

        // The local player going away resets the set's state.
        [HarmonyPatch(typeof(Player), "OnDestroy")]
        [HarmonyPrefix]
        private static void Leaving(Player __instance)
        {
            // Leaving clears everything, including every cooldown and the falling flag.
            if (__instance != null && __instance == Player.m_localPlayer)
            {
                _heart = 0;
                _vault = 0;
                Calm();
                _glareReady = 0f; _scalesReady = 0f; _strideReady = 0f; _wingsReady = 0f; _fireReady = 0f;
                _falling = false;
            }
        }
    }
}
