/*
 * Drives a legendary weapon's powers on the local client and draws the sky wyrms of other players.
 * Dalretor.Tick runs once per frame. It first lets SkyWyrmLook sweep and circle the remote heads.
 * Then it either ticks the wyrms already flying or, while the weapon is held, ticks that weapon's
 * wyrm and counts a standing hold that can release it. Harmony patches on attack start, attack
 * trigger and Character.Damage send swings and landed hits to the skyfall, wing sweep, sky spear,
 * wyrm and thunder powers, each found by name on the held legend; static fields keep the hold, the
 * last landed attack and a re-entry flag between these calls, and death or leaving resets them.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using CysaRa.Api;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CysaRa.Content
{
    /// <summary>
    /// The other players' sky wyrms. A nearby player whose MP_SkyWyrm latch is
    /// set gets a dragon head circling above them on this client; the head is
    /// dropped again when the latch goes, the player leaves or the head is lost.
    /// A breath shown on a head makes it lunge toward where it breathed.
    /// </summary>
    internal static class SkyWyrmLook
    {
        /// <summary>
        /// The per-player value read through LegendLit.Read. Values below 1 count as unset, and a
        /// rise of more than 0.5 over the last recorded value counts as a new breath.
        /// </summary>
        internal const string Key = "MP_SkyWyrm";

        /// <summary>
        /// Remote heads keyed by the player they circle. An entry can hold a destroyed player or
        /// head until the next sweep removes it.
        /// </summary>
        static readonly Dictionary<Player, GameObject> Heads = new Dictionary<Player, GameObject>();
        /// <summary>
        /// The latch value last recorded for each player with a head, which the sweep compares
        /// against to count breaths. Drop removes it together with the head.
        /// </summary>
        static readonly Dictionary<Player, float> Heard = new Dictionary<Player, float>();
        /// <summary>
        /// Scratch list reused by each sweep. Heads to remove are gathered here first and dropped
        /// after the loop, because removing from a Dictionary while enumerating it throws.
        /// </summary>
        static readonly List<Player> Gone = new List<Player>();
        /// <summary>
        /// Time.time of the last sweep. It starts at 0, so the first sweep waits until Time.time
        /// reaches SweepEvery.
        /// </summary>
        static float _swept;
        const float SweepEvery = 0.5f;
        const float SweepReach = 60f;
        /// <summary>
        /// Running counts of heads drawn and breaths heard. This code only ever increases them.
        /// </summary>
        internal static int RemoteHeads;
        internal static int RemoteBreaths;

        // How long a lunge toward a breath lasts.
        const float LungeFor = 0.5f;

        /// <summary>
        /// Base colour handed to DragonLook.Make; the rule's own tint is passed next to it.
        /// </summary>
        internal static readonly Color Pearl = new Color(0.90f, 0.91f, 0.95f);

        // The heads bound to a player by their owner, read before the remote ones.
        static readonly Dictionary<Player, GameObject> Mine = new Dictionary<Player, GameObject>();

        /// <summary>Binds a head to its player. Passing null forgets the
        /// binding.</summary>
        internal static void Own(Player owner, GameObject head)
        {
            if (owner == null) return;
            // A null head removes the binding, so HeadOf falls through to the remote head for that
            // player.
            if (head == null) { Mine.Remove(owner); return; }
            Mine[owner] = head;
        }

        // The bound head first, else the remote head drawn for this player.
        internal static GameObject HeadOf(Player owner)
        {
            if (owner == null) return null;
            GameObject mine;
            // Unity's overloaded null check treats a destroyed object as null, so a destroyed
            // bound head is passed over, not returned.
            if (Mine.TryGetValue(owner, out mine) && mine != null) return mine;
            GameObject head;
            if (Heads.TryGetValue(owner, out head) && head != null) return head;
            return null;
        }

        internal const string Look = "dalretor";
        /// <summary>
        /// For each head: the Time.time its lunge began and the point it breathed at. Circle
        /// removes an entry once its LungeFor has run out.
        /// </summary>
        static readonly Dictionary<GameObject, KeyValuePair<float, Vector3>> Lunges =
            new Dictionary<GameObject, KeyValuePair<float, Vector3>>();

        /// <summary>A breath shown on a head: the head lunges toward it for
        /// half a second.</summary>
        internal static void Lunge(GameObject head, Vector3 at)
        {
            if (head == null) return;
            // Entries are removed only when Circle finds them expired. Clearing the whole table
            // once it passes 16 entries keeps it bounded, at the cost of cutting short any lunge
            // still running.
            if (Lunges.Count > 16) Lunges.Clear();
            // A second breath on the same head restarts the timer and replaces the point.
            Lunges[head] = new KeyValuePair<float, Vector3>(Time.time, at);
        }

        // The dragon look's own model if one loads, else a copy of the
        // legend's model without colliders, scaled and tinted. Null when
        // nothing can be shown.
        internal static GameObject Make(Legend legend, SkyWyrm rule)
        {
            // Blind, no legend, no form or no rule gives null; Tick then skips that player and
            // tries again on the next sweep.
            if (LegendFx.Blind || legend == null || legend.Form == null || rule == null)
                return null;
            // The dragon look gets 0.6 of the rule's glow and 1.6 times its size. With Glow 2 and
            // Size 1, it is drawn with glow 1.2 at size 1.6.
            DragonLookBody head = DragonLook.Make(Look, Pearl, rule.Tint,
                rule.Glow * 0.6f, rule.Size * 1.6f);
            if (head != null) return head.gameObject;
            GameObject prefab = SupporterLegendaries.ModelOf(legend.ModelBundle, legend.Form.Model);
            if (prefab == null) return null;
            GameObject clone = Object.Instantiate(prefab);
            // The copy floats over a player, so every collider, inactive ones included, is
            // destroyed. Object.Destroy takes effect at the end of the frame.
            foreach (Collider collider in clone.GetComponentsInChildren<Collider>(true))
                Object.Destroy(collider);
            clone.transform.localScale = Vector3.one * rule.Size;
            LegendKit.Drench(clone, rule.Tint, rule.Glow);
            return clone;
        }
        // Circles above the owner; a lunging dragon look turns toward its breath.
        internal static void Circle(GameObject shown, Player owner, SkyWyrm rule)
        {
            if (shown == null || owner == null || rule == null) return;
            // The angle grows at 0.9 radians per second, so one lap takes about 2π/0.9 ≈ 7
            // seconds.
            float spin = Time.time * 0.9f;
            // A horizontal circle of radius Orbit, with a vertical bob of 0.15 × Orbit at twice
            // the lap rate.
            Vector3 ring = new Vector3(Mathf.Cos(spin), 0.15f * Mathf.Sin(spin * 2f),
                Mathf.Sin(spin)) * rule.Orbit;
            Vector3 at = owner.transform.position + Vector3.up * rule.Height + ring;
            // The tangent of the ring's horizontal part (the derivative of cos and sin), so the
            // head faces along its path.
            Vector3 along = new Vector3(-Mathf.Sin(spin), 0f, Mathf.Cos(spin));

            // True for a DragonLook model and false for a tinted clone. The two need different
            // rotations.
            bool art = shown.GetComponent<DragonLookBody>() != null;
            KeyValuePair<float, Vector3> lunge;
            if (Lunges.TryGetValue(shown, out lunge))
            {
                // t runs from 0 to 1 over LungeFor. A quarter second into a lunge, t = 0.25 / 0.5
                // = 0.5.
                float t = (Time.time - lunge.Key) / LungeFor;
                if (t >= 1f) Lunges.Remove(shown);
                else
                {
                    Vector3 there = lunge.Value + Vector3.up * 1.6f;
                    // The blend weight sin(t·π)·0.75 rises from 0 to 0.75 at mid-lunge and falls
                    // back to 0. The head therefore swings up to three quarters of the way toward
                    // a point 1.6 above the breath and returns smoothly. At t = 0.5 the weight is
                    // exactly 0.75.
                    at = Vector3.Lerp(at, there, Mathf.Sin(Mathf.Clamp01(t) * Mathf.PI) * 0.75f);
                    Vector3 toward = lunge.Value - at;
                    // Only a dragon look turns to face the breath. A clone, or a dragon within 0.1
                    // of the point (squared 0.01), keeps the blended position but falls through to
                    // the usual facing.
                    if (art && toward.sqrMagnitude > 0.01f)
                    {
                        shown.transform.position = at;
                        shown.transform.rotation = Quaternion.LookRotation(toward.normalized, Vector3.up);
                        return;
                    }
                }
            }
            // Reached with either the plain ring position or the blended lunge position.
            shown.transform.position = at;
            if (art)
            {
                // The dragon look banks into the turn.
                shown.transform.rotation = Quaternion.LookRotation(along, Vector3.up)
                    * Quaternion.Euler(0f, 0f, 14f);
                return;
            }
            // The clone is pitched −80 degrees about its local X axis from the tangent, instead of
            // rolled.
            shown.transform.rotation = Quaternion.LookRotation(along, Vector3.up)
                * Quaternion.Euler(-80f, 0f, 0f);
        }

        /// <summary>
        /// The local player's sky wyrm legend, from DalretorSky.Ours, and its "sky_wyrm" state.
        /// Every remote head is built and flown with these local settings. The rule is null when
        /// there is no such legend.
        /// </summary>
        static Legend Ours(out SkyWyrm rule)
        {
            Legend legend = DalretorSky.Ours();
            rule = legend != null ? LegendLibrary.StateOf<SkyWyrm>(legend, "sky_wyrm") : null;
            return legend;
        }

        /// <summary>
        /// Nearest character within reach that is not a player and is not dead or tamed. Squared
        /// distances are compared, and reach² is the starting bound, so nothing at or beyond reach
        /// is picked. Returns null when nothing qualifies.
        /// </summary>
        static Character Prey(Player owner, float reach)
        {
            Character prey = null;
            float closest = reach * reach;
            Vector3 at = owner.transform.position;
            foreach (Character other in Character.GetAllCharacters())
            {
                if (other == null || other.IsPlayer() || other.IsDead() || other.IsTamed()) continue;
                float sq = (other.transform.position - at).sqrMagnitude;
                if (sq < closest)
                {
                    closest = sq;
                    prey = other;
                }
            }
            return prey;
        }

        /// <summary>Circles every remote head each frame and, every half
        /// second, drops heads whose player is gone or whose latch went, and
        /// draws a head for every nearby player whose latch is set.</summary>
        internal static void Tick(Player me)
        {
            // Headless servers and blind clients draw nothing and never sweep.
            if (me == null || LegendFx.Blind || GUIManager.IsHeadless()) return;
            Legend ours = null;
            SkyWyrm rule = null;
            // The rule is looked up here only when there are heads to circle. Otherwise the lookup
            // waits until the sweep finds a lit player.
            if (Heads.Count > 0)
            {
                ours = Ours(out rule);
                foreach (KeyValuePair<Player, GameObject> head in Heads)
                {
                    // Destroyed players or heads are skipped here and removed by the sweep below.
                    if (head.Key == null || head.Value == null) continue;
                    Circle(head.Value, head.Key, rule);
                }
            }

            float now = Time.time;
            // The sweep runs at most once every SweepEvery seconds, while circling above still
            // happens every frame.
            if (now - _swept < SweepEvery) return;
            _swept = now;
            try
            {
                // Every head whose bearer or object is gone
                Gone.Clear();
                foreach (KeyValuePair<Player, GameObject> head in Heads)
                    if (head.Key == null || head.Value == null) Gone.Add(head.Key);
                foreach (Player bearer in Gone)
                    Drop(bearer);
                Gone.Clear();
                Vector3 here = me.transform.position;
                foreach (Player one in Player.GetAllPlayers())
                {
                    if (one == null || one == me) continue;
                    // Players beyond 60 units (squared 3600) are treated as unlit, so their heads
                    // are dropped and drawn again when they come back within range.
                    float reach = (one.transform.position - here).sqrMagnitude <= SweepReach * SweepReach
                        ? LegendLit.Read(one, Key, 0f) : 0f;
                    // Also false when the stored head object was destroyed. A new head is then
                    // made and overwrites the entry.
                    bool living = Heads.TryGetValue(one, out GameObject held) && held != null;
                    if (reach < 1f)
                    {
                        if (living) Drop(one); // the latch went: the dragon leaves with it
                        continue;
                    }
                    // Done at most once per sweep, and only once a lit player is found.
                    if (ours == null) ours = Ours(out rule);
                    if (!living)
                    {
                        GameObject head = Make(ours, rule);
                        // When nothing can be shown, this player is tried again on the next sweep.
                        if (head == null) continue;
                        head.name = "MP_SkyWyrm_Remote";
                        Heads[one] = head;
                        // Heard starts at the value seen on arrival, so only later rises count as
                        // breaths.
                        Heard[one] = reach;
                        RemoteHeads++;
                        Circle(head, one, rule);
                        Plugin.Detail("Supporter legendaries: " + one.GetPlayerName()
                            + "'s sky wyrm came down, drawn here from their " + Key + ".");
                    }
                    else
                    {
                        // A latch that rose past what was last heard is a new breath.
                        if (!Heard.TryGetValue(one, out float minded)) minded = reach;
                        // With Heard at 3, a latch of 3.4 is not a breath, but 3.6 is and becomes
                        // the new Heard. A falling latch that stays at 1 or more leaves Heard
                        // where it was, so the next breath must pass the old peak by 0.5.
                        if (reach > minded + 0.5f)
                        {
                            Heard[one] = reach;
                            RemoteBreaths++;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A throw anywhere in the sweep is logged and ends that sweep. _swept is already
                // set, so the next attempt comes SweepEvery later.
                LegendKit.Warn("the other sky wyrms lost the wind", e);
            }
        }

        /// <summary>
        /// Also takes a destroyed player. Unity's null check then skips the Destroy, and the
        /// reference still removes both entries.
        /// </summary>
        static void Drop(Player one)
        {
            if (one != null && Heads.TryGetValue(one, out GameObject head) && head != null)
                Object.Destroy(head);
            Heads.Remove(one);
            Heard.Remove(one);
        }

        /// <summary>
        /// Destroys every remote head and empties Heads and Heard. Mine and Lunges are left as they
        /// are.
        /// </summary>
        internal static void Clear()
        {
            foreach (KeyValuePair<Player, GameObject> pair in Heads)
                if (pair.Value != null) Object.Destroy(pair.Value);
            Heads.Clear();
            Heard.Clear();
        }
    }

    /// <summary>
    /// Dalretor -- MP_Legend_Dalretor. Holding still charges a release
    /// that looses its sky wyrm; a running swing starts a skyfall, the
    /// secondary attack a wing sweep and the primary a sky spear; landed hits
    /// call the wyrm and its thunder. The undead take extra spirit damage and
    /// the bearer's falls are softened.
    /// </summary>
    [HarmonyPatch]
    internal static class Dalretor
    {
        /// <summary>
        /// Compared with the held item's drop prefab name to recognise the weapon.
        /// </summary>
        internal const string Prefab = "MP_Legend_Dalretor";
        /// <summary>
        /// Names this weapon's hold to LegendHold.Gate and LegendHold.Loosed.
        /// </summary>
        const string HoldName = "Dalretor";

        /// <summary>
        /// References to private game fields through SafeAccess. Each may be null, and every use
        /// below checks it first and falls back.
        /// </summary>
        static readonly AccessTools.FieldRef<Attack, Humanoid> AttackOwner =
            SafeAccess.FieldRef<Attack, Humanoid>("m_character");
        static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackWeapon =
            SafeAccess.FieldRef<Attack, ItemDrop.ItemData>("m_weapon");
        static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack =
            SafeAccess.FieldRef<Humanoid, Attack>("m_currentAttack");
        static readonly AccessTools.FieldRef<Humanoid, bool> Secondary =
            SafeAccess.FieldRef<Humanoid, bool>("m_currentAttackIsSecondary");
        static readonly AccessTools.FieldRef<Attack, int> ChainLevel =
            SafeAccess.FieldRef<Attack, int>("m_currentAttackCainLevel");
        static readonly AccessTools.FieldRef<Character, Rigidbody> Body =
            SafeAccess.FieldRef<Character, Rigidbody>("m_body");
        static readonly AccessTools.FieldRef<Character, float> AirTop =
            SafeAccess.FieldRef<Character, float>("m_maxAirAltitude");

        /// <summary>
        /// The attack that last counted as a landed melee swing. A swing that hits several
        /// characters is counted, and calls thunder, only once.
        /// </summary>
        static Attack _lastLanded;
        /// <summary>
        /// Seconds the hold gate has stayed open. _gathered turns true once this reaches the wyrm's
        /// Hold.
        /// </summary>
        static float _held;
        /// <summary>
        /// Count of landed melee swings, raised once per attack in Struck.
        /// </summary>
        internal static int Melee;
        /// <summary>
        /// Clamped to 0..1; a null item gives 0.
        /// </summary>
        internal static float Growth(ItemDrop.ItemData item) =>
            item != null ? Mathf.Clamp01(LegendGrowth.Grown(item)) : 0f;
        static bool _gathered;

        /// <summary>
        /// Set while Hit deals a power's own damage, so Weigh adds no undead bonus and Struck does
        /// not treat the hit as a landed swing.
        /// </summary>
        static bool _quiet;

        // The bite the powers deal: slash, spirit and lightning for the
        // scythe, pierce, spirit and lightning otherwise.
        internal static HitData.DamageTypes Bite(float amount, bool scythe)
        {
            // The shares add up to 1, so the total equals amount. 100 with the scythe gives 40
            // slash, 30 spirit and 30 lightning; otherwise 30 pierce, 40 spirit and 30 lightning.
            HitData.DamageTypes bite = default(HitData.DamageTypes);
            if (scythe)
            {
                bite.m_slash = amount * 0.4f;
                bite.m_spirit = amount * 0.3f;
                bite.m_lightning = amount * 0.3f;
            }
            else
            {
                bite.m_pierce = amount * 0.3f;
                bite.m_spirit = amount * 0.4f;
                bite.m_lightning = amount * 0.3f;
            }
            return bite;
        }

        // Stops the player where they are and resets the fall height.
        internal static void Still(Player player)
        {
            if (player == null) return;
            if (Body != null)
            {
                Rigidbody body = Body(player);
                // Velocity is not set on kinematic bodies.
                if (body != null && !body.isKinematic) body.linearVelocity = Vector3.zero;
            }
            // Resetting the highest air altitude to the current height means any later fall is
            // measured from here.
            if (AirTop != null) AirTop(player) = player.transform.position.y;
        }

        static T Power<T>(Legend legend, string name) where T : class =>
            LegendLibrary.StateOf<T>(legend, name);

        internal static bool Ours(ItemDrop.ItemData held) =>
            held != null && held.m_dropPrefab != null && held.m_dropPrefab.name == Prefab;

        /// <summary>
        /// True for the legend's greater form, as LegendForms.GreaterOf reports it.
        /// </summary>
        internal static bool Scythe(Legend legend) => legend != null && LegendForms.GreaterOf(legend);
        // The answer is cached per shared item data.
        static bool Armed(Player player)
        {
            ItemDrop.ItemData held = player.GetCurrentWeapon();
            if (held == null || held.m_shared == null) return false;
            // Two SharedData references remember the last matching and the last non-matching
            // weapon, so most frames cost one reference comparison. Alternating between two other
            // weapons repeats the name check.
            if (held.m_shared == _armed) return true;
            if (held.m_shared == _notArmed) return false;
            if (!Ours(held)) { _notArmed = held.m_shared; return false; }
            _armed = held.m_shared;
            return true;
        }
        static ItemDrop.ItemData.SharedData _armed, _notArmed;

        internal static Legend Held(Player player, out ItemDrop.ItemData held)
        {
            // A null player gives a null item, and Ours then rejects it.
            held = player != null ? player.GetCurrentWeapon() : null;
            return Ours(held) ? SupporterLegendaries.Of(held) : null;
        }

        // Whether this player holds the scythe.
        internal static bool Holds(Player player) => Held(player, out _) != null;

        // Whether the player may strike this character.
        internal static bool Fair(Player player, Character who)
        {
            // Nulls, oneself and the dead are never fair. Players go through PowerApi.CanHit;
            // everyone else goes through LegendPowers.Foe.
            if (player == null || who == null || ReferenceEquals(who, player) || who.IsDead())
                return false;
            return who.IsPlayer() ? PowerApi.CanHit(player, who, true) : LegendPowers.Foe(player, who);
        }

        // Everyone fair within the radius.
        internal static List<Character> Near(Player player, Vector3 at, float radius)
        {
            List<Character> near = new List<Character>(16);
            float closest = radius * radius;
            foreach (Character other in Character.GetAllCharacters())
            {
                // Squared distances are compared; a character exactly at the radius is included.
                if (other == null || ((other.transform.position - at).sqrMagnitude > closest)) continue;
                if (Fair(player, other)) near.Add(other);
            }
            return near;
        }

        // Shows an effect at a point, tinted when it glows.
        internal static void Look(string look, Vector3 at, float scale, Color tint, float glow)
        {
            if (string.IsNullOrEmpty(look) || LegendFx.Blind) return;
            GameObject orb = LegendFx.Show(look, at, Quaternion.identity,
                LegendFx.Big(scale * 0.8f, scale), 2.5f, FxNear.Push);
            // The tint is applied only when glow is above zero.
            if (orb != null && glow > 0f) LegendKit.Drench(orb, tint, glow);
        }

        // A power's hit: scaled for players, stagger capped on players and bosses.
        internal static void Hit(Player player, ItemDrop.ItemData item, Character who,
            float amount, bool scythe, float push, float stagger, Vector3 way, float pvp)
        {
            // An amount of zero or less deals nothing.
            if (amount <= 0f) return;
            Hit(player, item, who, Bite(amount, scythe), push, stagger, way, pvp);
        }

        internal static void Hit(Player player, ItemDrop.ItemData item, Character who,
            HitData.DamageTypes bite, float push, float stagger, Vector3 way, float pvp)
        {
            if (player == null || item == null || who == null || who.IsDead()
                || bite.GetTotalDamage() <= 0f) return;
            // Players take the pvp factor and everyone else takes 1. It scales both the damage and
            // the push: with pvp 0.5, a 100 bite and 40 push become 50 and 20.
            float city = who.IsPlayer() ? pvp : 1f;
            bite.Modify(city);
            // The previous value is saved and restored in finally. A nested strike restores the
            // outer state, and a throw in Strike cannot leave _quiet set.
            bool was = _quiet;
            _quiet = true;
            try { JarlPowers.Strike(player, item, who, bite, push * city,
                (who.IsPlayer() || who.IsBoss()) ? Mathf.Min(1f, stagger) : stagger, way); }
            finally { _quiet = was; }
        }

        // Whether the local player's filled charge belongs to this scythe's wyrm.
        internal static bool Claims(Player player)
        {
            // Only the local player with a filled charge can claim it.
            if (player == null || !ReferenceEquals(player, Player.m_localPlayer)
                || !LegendCharge.Filled) return false;
            ItemDrop.ItemData held;
            return Power<SkyWyrm>(Held(player, out held), "sky_wyrm") != null;
        }

        /// <summary>
        /// Resets the hold and the memory of the last landed attack. SkySpearClass.Forget calls
        /// this too.
        /// </summary>
        internal static void Forget()
        {
            _held = 0f;
            _gathered = false;
            _lastLanded = null;
        }

        /// <summary>
        /// The per-frame work: the remote heads, every flying wyrm, and the
        /// hold of the scythe in hand.
        /// </summary>
        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            SkyWyrmLook.Tick(player);
            // While no hold is in progress and the weapon is not in hand, only the wyrms already
            // flying are ticked, so a loosed wyrm keeps flying after the weapon is put away.
            // player may be null in this branch.
            if (player == null || (_held <= 0f && !Armed(player)))
            {
                foreach (Legend legend in SupporterLegendaries.All)
                {
                    SkyWyrm wyrm = Power<SkyWyrm>(legend, "sky_wyrm");
                    if (wyrm != null && wyrm.Flying) wyrm.Tick(player);
                }
                return;
            }
            try
            {
                // Death discards the hold.
                if (player.IsDead()) { Forget(); return; }
                ItemDrop.ItemData held;
                Legend legend2 = Held(player, out held);
                SkyWyrm wyrm2 = Power<SkyWyrm>(legend2, "sky_wyrm");
                // Switching away during a hold makes Held return null, so the hold is reset here.
                if (wyrm2 == null) { _held = 0f; _gathered = false; return; }
                wyrm2.Tick(player);
                Charge(player, held, legend2, wyrm2);
            }
            catch (Exception e) { LegendKit.Warn("the sky dragon lost the wind", e); }
        }

        static void Charge(Player player, ItemDrop.ItemData held, Legend legend, SkyWyrm wyrm)
        {
            // A hold only counts while the player is free. A wyrm already flying blocks a new
            // hold.
            bool idle = !player.InAttack() && !player.IsDead() && !player.IsSwimming()
                && !player.IsTeleporting() && !player.IsStaggering()
                && !LegendKit.Busy(player) && !wyrm.Flying;
            // While the gate stays open, the hold keeps accumulating frame time.
            if (LegendHold.Gate(player, HoldName, idle, true, null))
            {
                _held += Time.deltaTime;
                // The gather effect and line play once per hold.
                if (!_gathered && _held >= wyrm.Hold)
                {
                    _gathered = true;
                    Look(wyrm.Gather, player.transform.position, 1f, wyrm.Tint, wyrm.Glow);
                    LegendKit.Say(player, "legend_dalretor_sky_gather");
                }
                return;
            }
            // When the gate closes, a hold that never gathered, or one where LegendHold.Key()
            // reports true, is reset without loosing the wyrm.
            if (!_gathered || LegendHold.Key()) { _held = 0f; _gathered = false; return; }
            _held = 0f;
            _gathered = false;
            Release(player, held, legend, wyrm);
        }

        /// <summary>
        /// Looses the wyrm after a gathered hold; a loosed wyrm spends the charge.
        /// </summary>
        internal static bool Release(Player player, ItemDrop.ItemData held,
            Legend legend, SkyWyrm wyrm)
        {
            // The result of Loose goes to LegendHold, and the charge is spent only when the wyrm
            // actually went.
            bool loosed = wyrm.Loose(player, held, legend);
            LegendHold.Loosed(HoldName, loosed);
            if (loosed) LegendCharge.Spend();
            return loosed;
        }

        // -----------------------------------------------------------------
        // Attack start and trigger.
        // -----------------------------------------------------------------
        [HarmonyPostfix, HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        static void Started(Humanoid __instance, bool __result, bool secondaryAttack)
        {
            // Only a primary attack by the local player that started successfully while running
            // can begin a skyfall.
            if (!__result || secondaryAttack || !(__instance is Player player)
                || !ReferenceEquals(player, Player.m_localPlayer) || !player.IsRunning()) return;
            try
            {
                ItemDrop.ItemData held;
                Legend legend = Held(player, out held);
                Skyfall drop = Power<Skyfall>(legend, "skyfall");
                // Each power is gated by LegendWaking.Opens with its own number: 4 here, 2 for the
                // sweep, 1 for the spear and 3 for thunder.
                if (drop != null && LegendWaking.Opens(held, 4))
                    drop.Start(player, held, Scythe(legend));
            }
            catch (Exception e) { LegendKit.Warn("the skyfall would not leave the ground", e); }
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
        static void Trigger(Attack __instance)
        {
            // Projectile attacks are ignored, as are any triggers when either field reference is
            // missing.
            if (__instance == null || AttackOwner == null || AttackWeapon == null
                || __instance.m_attackType == Attack.AttackType.Projectile) return;
            Humanoid owner = AttackOwner(__instance);
            if (owner == null || !ReferenceEquals(owner, Player.m_localPlayer)) return;
            if (!(owner is Player player))
                return;
            ItemDrop.ItemData held;
            Legend legend = Held(player, out held);
            // The attack must be of the very item held now, compared by reference.
            if (legend == null || !ReferenceEquals(AttackWeapon(__instance), held)) return;
            try
            {
                bool crossed = Scythe(legend);
                bool pommel = Secondary != null && Secondary(player);
                int primary = ChainLevel != null ? ChainLevel(__instance) : 0;
                Skyfall drop = Power<Skyfall>(legend, "skyfall");
                // A skyfall in its leap takes the trigger for itself, and no other power fires.
                if (drop != null && drop.Leaping) { drop.Struck(); return; }
                if (pommel)
                {
                    Wingsweep sweep = Power<Wingsweep>(legend, "wingsweep");
                    if (sweep != null && LegendWaking.Opens(held, 2)) sweep.Sweep(player, held, crossed);
                    return;
                }
                SkySpear cast = Power<SkySpear>(legend, "sky_spear");
                // The last flag is true only for attacks with at least 3 chain levels whose
                // current level reads 1. Without the ChainLevel reference, primary is 0 and the
                // flag stays false.
                if (cast != null && LegendWaking.Opens(held, 1))
                    cast.Swing(player, held, legend, crossed,
                        __instance.m_attackChainLevels >= 3 && primary == 1);
            }
            catch (Exception e) { LegendKit.Warn("the skyspear would not fly", e); }
        }

        // -----------------------------------------------------------------
        // The bite: a prefix that adjusts the hit and records whether the
        // target was alive, a postfix that acts on the landed hit.
        // -----------------------------------------------------------------
        [HarmonyPrefix, HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        static void Weigh(Character __instance, HitData hit, out bool __state)
        {
            // Whether the local player's hit is about to strike a living target. Harmony hands
            // this to Struck.
            __state = false;
            if (__instance == null || hit == null || __instance.IsDead()) return;
            Player player = Player.m_localPlayer;
            if (player == null) return;
            // The bearer's own fall damage is softened by the sky kin.
            if (ReferenceEquals(__instance, player))
            {
                // Fall damage to the bearer is multiplied by Fall clamped to 0..1, so 0.4 keeps 40
                // percent. This applies only while the weapon is held.
                if (hit.m_hitType == HitData.HitType.Fall)
                    if (Power<SkyKin>(Held(player, out _), "sky_kin") is SkyKin leash)
                        hit.m_damage.Modify(Mathf.Clamp01(leash.Fall));
                return;
            }
            // Only hits that GameAccess.ByLocal attributes to the local player while armed go
            // further.
            if (!GameAccess.ByLocal(hit, player) || !Armed(player)) return;
            // Recorded before the _quiet check, so power hits set it too; Struck filters those out
            // itself.
            __state = __instance.GetHealth() > 0f;
            if (_quiet || __instance.m_faction != Character.Faction.Undead) return;
            try
            {
                ItemDrop.ItemData held;
                SkyKin revenant = Power<SkyKin>(Held(player, out held), "sky_kin");
                if (revenant != null && Fair(player, __instance))
                {
                    // Bonus spirit is Might × UndeadOf, halved for player targets. Might 20 and
                    // UndeadOf 0.5 add 10 spirit to a creature and 5 to a player.
                    hit.m_damage.m_spirit += LegendKit.Might(held) * revenant.UndeadOf(held)
                        * (__instance.IsPlayer() ? 0.5f : 1f);
                }
            }
            catch (Exception e) { LegendKit.Warn("the sky kin missed the dead", e); }
        }
        [HarmonyPostfix, HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        static void Struck(Character __instance, HitData hit, bool __state)
        {
            // Power hits and ranged hits are not treated as landed swings.
            if (!__state || __instance == null || hit == null || _quiet || hit.m_ranged) return;
            Player player = Player.m_localPlayer;
            try
            {
                ItemDrop.ItemData item;
                Legend legend = Held(player, out item);
                if (legend == null || !Fair(player, __instance)) return;
                bool crossed = Scythe(legend);
                // The wyrm hears of every landed hit before the per-attack check below.
                Power<SkyWyrm>(legend, "sky_wyrm")?.Struck(player, item, __instance, crossed);
                Attack attack = CurrentAttack != null ? CurrentAttack(player) : null;
                // Further hits of the same attack stop here. A null attack also stops here while
                // _lastLanded is null.
                if (attack != null && ReferenceEquals(attack, _lastLanded)) return;
                _lastLanded = attack;
                Melee++;
                WyrmThunder thunder = Power<WyrmThunder>(legend, "wyrm_thunder");
                if (thunder != null && LegendWaking.Opens(item, 3))
                    thunder.Landed(player, item, __instance, crossed);
            }
            catch (Exception e) { LegendKit.Warn("the sky dragon missed its footing", e); }
        }

        // The local player's death clears the hold, the wyrms and the skyfalls.
        [HarmonyPostfix, HarmonyPatch(typeof(Player), "OnDeath", new Type[] { })]
        static void Fallen(Player __instance)
        {
            if (__instance == null || !ReferenceEquals(__instance, Player.m_localPlayer)) return;
            Forget();
            foreach (Legend legend in SupporterLegendaries.All)
            {
                Power<SkyWyrm>(legend, "sky_wyrm")?.Forget();
                Power<Skyfall>(legend, "skyfall")?.Forget();
            }
        }
        // Leaving the game clears every power and every remote head.
        [HarmonyPrefix, HarmonyPatch(typeof(Player), "OnDestroy")]
        static void Leaving(Player __instance)
        {
            if (__instance == null || !ReferenceEquals(__instance, Player.m_localPlayer)) return;
            Forget();
            SkyWyrmLook.Clear();
            foreach (Legend legend in SupporterLegendaries.All)
            {
                Power<SkySpear>(legend, "sky_spear")?.Forget();
                Power<Skyfall>(legend, "skyfall")?.Forget();
                Power<WyrmThunder>(legend, "wyrm_thunder")?.Forget();
                Power<SkyWyrm>(legend, "sky_wyrm")?.Forget();
            }
        }
    }

    /// <summary>
    /// Reads a "sky_spear" pack entry into a SkySpear. Each value falls back to the field's initial
    /// value and is bounded by the range passed with it.
    /// </summary>
    internal sealed class SkySpearClass : PackClass
    {
        internal const string Key = "sky_spear";
        internal override string Name => Key;
        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            SkySpear spear = new SkySpear();
            spear.Every = Int(p, "every", spear.Every, 1, 10);
            spear.Share = Num(p, "share", spear.Share, 0f, 3f);
            // Its minimum is the share just read, so a grown share of 0.8 next to a share of 1.2
            // comes out as 1.2.
            spear.GrownShare = Num(p, "grown_share", spear.GrownShare, spear.Share, 4f);
            spear.Back = Num(p, "back", spear.Back, 0f, 1f);
            spear.Speed = Num(p, "speed", spear.Speed, 5f, 120f);
            spear.Range = Num(p, "range", spear.Range, 4f, 60f);
            spear.Lane = Num(p, "lane", spear.Lane, .3f, 4f);
            spear.Push = Num(p, "push", spear.Push, 0f, 300f);
            spear.Shards = Int(p, "shards", spear.Shards, 1, 7);
            spear.Fan = Num(p, "fan", spear.Fan, 0f, 90f);
            spear.ShardSpeed = Num(p, "shard_speed", spear.ShardSpeed, 5f, 120f);
            spear.ShardRange = Num(p, "shard_range", spear.ShardRange, 4f, 60f);
            spear.ShardShare = Num(p, "shard_share", spear.ShardShare, 0f, 3f);
            // Bounded below by the shard share just read, in the same way as grown_share.
            spear.GrownShardShare = Num(p, "grown_shard_share", spear.GrownShardShare,
                spear.ShardShare, 4f);
            spear.ShardBlast = Num(p, "shard_blast", spear.ShardBlast, .5f, 8f);
            spear.Cooldown = Num(p, "cooldown", spear.Cooldown, .2f, 20f);
            spear.Size = Num(p, "size", spear.Size, .3f, 3f);
            spear.Pvp = Num(p, "pvp", spear.Pvp, 0f, 1f);
            spear.Source = LegendDefinitions.Str(p, "source", spear.Source);
            spear.Cast = LegendDefinitions.Str(p, "cast", spear.Cast);
            spear.ShardCast = LegendDefinitions.Str(p, "shard_cast", spear.ShardCast);
            spear.Hit = LegendDefinitions.Str(p, "hit", spear.Hit);
            spear.Tint = Tone(p, "tint", spear.Tint);
            spear.Glow = Num(p, "glow", spear.Glow, 0f, 4f);
            return spear;
        }
        /// <summary>
        /// Clears the spear's state and also resets Dalretor's hold.
        /// </summary>
        internal override void Forget(Legend legend, object state)
        {
            (state as SkySpear)?.Forget();
            Dalretor.Forget();
        }
        /// <summary>
        /// Gives an empty string when the state is not a SkySpear.
        /// </summary>
        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared,
            Legend legend, object state) =>
            state is SkySpear cast ? cast.Forge() : "";
        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state) =>
            state is SkySpear cast ? cast.Describe(item) : "";
    }
}
