/*
 * Builds the ring's status effects, aimed and area strikes, healing, item gathering and timed
 * summons, and patches creature AI, HUD, hover and drop code so those effects hold. Register must
 * run first; until it does, the status fields stay null and every hold that needs one is skipped.
 * Strikes find foes through Foes, damage them through LanternPowers.Blow and record each given
 * effect in a local ledger that Has reads alongside the creature's own status manager. Summons and
 * charmed creatures are marked in their network data, expiry ticks under UntilHash and a flag
 * under CharmHash, which the AI prefix reads on the owning machine each update to expire summons,
 * lift charms and apply lull, dazzle and terror. LanternWindup is a separate timer for charged
 * casts.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content;

// The Lantern Ring's status effects, area strikes, summon and the creature holds they drive.
// Registered once, lazily, on the first call to Register.
[HarmonyPatch]
internal static class LanternKit
{
    /// <summary>
    /// Hashed key of the summon's expiry in network-time ticks; a nonzero value is what marks a
    /// creature as a summon everywhere below.
    /// </summary>
    internal static readonly int UntilHash = "MP_LR_Until".GetStableHashCode();

    internal const string UntilKey = "MP_LR_Until";                    // the summon's expiry ticks
    internal const string CharmKey = "MP_LR_Charm";                    // the charm flag
    internal const string SummonToneKey = "MP_LR_SummonTone";          // the summon's summoner colour
    internal static readonly int CharmHash = "MP_LR_Charm".GetStableHashCode();
    internal static readonly int SummonToneHash = "MP_LR_SummonTone".GetStableHashCode();
    /// <summary>
    /// Set by Register, and null before it runs or when a registration failed; Give and Mind check
    /// for null before use.
    /// </summary>
    internal static StatusEffect Terror, Dazzled, Lulled, Charmed;

    /// <summary>
    /// Shared scratch buffer for range queries, cleared before and after each use so no references
    /// linger between calls.
    /// </summary>
    private static readonly List<Character> Near = new();
    private static readonly List<Player> Folk = new();

    /// <summary>
    /// Guards Register so the effects are created and added only once.
    /// </summary>
    private static bool _made;

    internal static void Register()
    {
        if (_made) return;
        _made = true;

        // Terror also cuts movement speed to a fifth; the other effects carry no stats and act
        // only through the AI prefix below, by being present.
        Terror = Status("MP_LanternRing_Terror", "lantern_se_terror", 6f, se => se.m_speedModifier = 0.2f);
        Dazzled = Status("MP_LanternRing_Dazzled", "lantern_se_dazzled", 4f, null);
        Lulled = Status("MP_LanternRing_Lulled", "lantern_se_lulled", 10f, null);
        Charmed = Status("MP_LanternRing_Charmed", "lantern_se_charmed", 20f, null);
        // Ten minutes.
        RingOath.Oathbound = Status("MP_LanternRing_Oathbound", "lantern_se_oathbound", 600f, null);
    }

    // One status effect: named for the effect id, worded under <key>_name / <key>_tooltip,
    // the ring's icon as its face. Returns null when the effect could not be registered.
    internal static StatusEffect Status(string name, string key, float ttl, Action<SE_Stats> shape = null)
    {
        var se = ScriptableObject.CreateInstance<SE_Stats>();
        se.name = name;
        se.m_name = Loc.Token(key + "_name");
        se.m_tooltip = Loc.Token(key + "_tooltip");
        var icons = LanternLooks.RingIcons();
        // Falls back to no icon when the ring icon set is missing or empty.
        se.m_icon = icons != null && icons.Length > 0 ? icons[0] : null;
        se.m_ttl = ttl;
        // The optional shape callback runs after name, tooltip, icon and lifetime are set, so it
        // can override any of them.
        shape?.Invoke(se);
        // Returns the effect only if the item manager accepted it, so callers get null on failure
        // and the field built from it stays null.
        return ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(se, false))
            ? se : null;
    }

    // One modifier applied to each of the given damage kinds.
    internal static List<HitData.DamageModPair> Mods(HitData.DamageModifier how, params HitData.DamageType[] kinds)
    {
        var list = new List<HitData.DamageModPair>();
        // Example: Mods(how, Fire, Frost) yields two pairs, one per kind; with no kinds given the
        // list is empty.
        foreach (var k in kinds) list.Add(new HitData.DamageModPair { m_type = k, m_modifier = how });
        return list;
    }

    // ---- hand a subject its effect, and keep a local ledger of it for onlookers ----------
    private static readonly Dictionary<long, float> Marks = new();
    /// <summary>
    /// Buffer of expired ledger keys, filled and emptied within Mark so the dictionary is never
    /// changed while it is enumerated.
    /// </summary>
    private static readonly List<long> Stale = new();

    internal static void Give(Character who, StatusEffect se)
    {
        // A null subject, null effect or dead subject is a silent no-op, which lets callers pass
        // se = null to strike without a status.
        if (who == null || se == null || who.IsDead()) return;
        who.GetSEMan()?.AddStatusEffect(se.NameHash(), true);  // restart the timer if already held
        // The ledger is written even when the creature has no status manager.
        Mark(who, se);
    }

    /// <summary>
    /// Puts the instance id in the high 32 bits and the low 32 bits of the effect's name hash in
    /// the low half; the mask stops a negative hash from sign-extending over the id. Example: id 3
    /// with hash 0x10 gives 0x0000000300000010.
    /// </summary>
    private static long MarkKey(Character who, StatusEffect se)
        => ((long)who.GetInstanceID() << 32) ^ (se.NameHash() & 0xffffffffL);

    private static void Mark(Character who, StatusEffect se)
    {
        // The sweep runs only once the ledger passes 400 entries and removes only expired ones, so
        // live entries can keep it above that size.
        if (Marks.Count > 400)  // keep the live, drop the spent
        {
            float now0 = Time.time;
            foreach (var kv in Marks) if (kv.Value < now0) Stale.Add(kv.Key);
            foreach (var key in Stale) Marks.Remove(key);
            Stale.Clear();
        }
        // Example: a 4 s effect given at time 100 is remembered until 104; a zero-length effect
        // still lasts 0.5 s.
        Marks[MarkKey(who, se)] = Time.time + Mathf.Max(0.5f, se.m_ttl);  // floored from the effect's own span
    }

    internal static bool Has(Character who, StatusEffect se)
    {
        if (who == null || se == null || who.IsDead()) return false;
        var m = who.GetSEMan();
        // The status manager is asked first; the ledger decides only when the manager does not
        // report the effect.
        if (m != null && m.HaveStatusEffect(se.NameHash())) return true;
        return Marks.TryGetValue(MarkKey(who, se), out float until) && Time.time < until;  // onlooker: the ledger
    }

    // ---- the living within reach by allegiance ------
    internal static List<Character> Foes(Player player, Vector3 at, float radius)
    {
        // A new list is returned on each call, so callers may keep it while Near is reused.
        var foes = new List<Character>();
        Near.Clear();
        Character.GetCharactersInRange(at, radius, Near);
        foreach (var c in Near)
        {
            if (c == null || c.IsDead() || !LegendPowers.Foe(player, c)) continue;
            foes.Add(c);
        }
        Near.Clear();
        return foes;
    }

    // The side's own: players and tamed creatures.
    internal static List<Character> Friends(Player player, Vector3 at, float radius)
    {
        var friends = new List<Character>();
        Near.Clear();
        Character.GetCharactersInRange(at, radius, Near);
        foreach (var c in Near)
        {
            if (c == null || c.IsDead()) continue;
            // Any player or tamed creature counts, whoever it belongs to; dead ones are dropped.
            if (!c.IsPlayer() && !c.IsTamed()) continue;
            friends.Add(c);
        }
        Near.Clear();
        return friends;
    }

    /// <summary>
    /// Builds a damage bundle from named amounts, each kind defaulting to zero.
    /// </summary>
    internal static HitData.DamageTypes Damage(float blunt = 0, float slash = 0, float pierce = 0, float fire = 0,
        float frost = 0, float lightning = 0, float poison = 0, float spirit = 0)
        => new HitData.DamageTypes { m_blunt = blunt, m_slash = slash, m_pierce = pierce, m_fire = fire,
            m_frost = frost, m_lightning = lightning, m_poison = poison, m_spirit = spirit };

    /// <summary>
    /// All eight damage kinds, usable as the kinds argument to Mods.
    /// </summary>
    internal static readonly HitData.DamageType[] Everything = { HitData.DamageType.Blunt, HitData.DamageType.Slash,
        HitData.DamageType.Pierce, HitData.DamageType.Fire, HitData.DamageType.Frost, HitData.DamageType.Lightning,
        HitData.DamageType.Poison, HitData.DamageType.Spirit };

    // A single strike through LanternPowers.Blow.
    internal static void Strike(Player player, Character who, Vector3 from, HitData.DamageTypes hurt, float push, float stagger)
    {
        // The caster is never struck, nor a dead or missing target.
        if (who == null || who == player || who.IsDead()) return;
        var hit = LanternPowers.Blow(player, who, from, hurt, push);
        // The stagger multiplier is set on the hit Blow returns, before damage is dealt.
        hit.m_staggerMultiplier = stagger;
        who.Damage(hit);
    }

    // A cone ahead of the aim: every foe there struck and given the status.
    internal static int Cone(Player player, Vector3 from, Vector3 way, float length, float angle,
        HitData.DamageTypes hurt, float push, float stagger, StatusEffect se = null)
    {
        // Flattened so the cone ignores height; a near-zero aim (squared length under 0.01) falls
        // back to the player's facing.
        way.y = 0;
        way = way.sqrMagnitude < 0.01f ? player.transform.forward : way.normalized;
        int hit = 0;
        // Candidates come from a sphere of radius length around from, so the cone's reach is
        // measured in 3D while its angle is measured flat.
        foreach (var c in Foes(player, from, length))
        {
            var to = c.GetCenterPoint() - from; to.y = 0;
            // The angle is the full cone width, so half of it is compared. Example: angle 90 keeps
            // foes within 45 degrees of the aim. A foe within 0.5 m horizontally is struck
            // whatever its bearing.
            if (to.sqrMagnitude > 0.25f && Vector3.Angle(way, to) > angle * 0.5f) continue;
            Strike(player, c, from, hurt, push, stagger);
            Give(c, se);
            hit++;
        }
        // Returns how many foes were struck.
        return hit;
    }

    // The line, without a status.
    internal static int Line(Player player, Vector3 from, Vector3 way, float length, float width,
        HitData.DamageTypes hurt, float push, float stagger) => Line(player, from, way, length, width, hurt, push, stagger, null);

    // The line, giving the status to every foe it strikes.
    internal static int Line(Player player, Vector3 from, Vector3 way, float length, float width,
        HitData.DamageTypes hurt, float push, float stagger, StatusEffect se)
    {
        // Unlike Cone, the direction is not flattened, so a tilted aim tilts the line.
        way = way.normalized;
        int hit = 0;
        // The query sphere sits at the line's midpoint with radius half the length plus the width,
        // enclosing the whole strip. Example: length 10 and width 1 search 6 m around the point 5
        // m ahead.
        foreach (var c in Foes(player, from + way * (length * 0.5f), length * 0.5f + width))
        {
            var to = c.GetCenterPoint() - from;
            float fwd = Vector3.Dot(to, way);
            // Keeps foes whose projection on the line lies between half a metre behind the start
            // and the full length.
            if (fwd < -0.5f || fwd > length) continue;
            // Sideways distance from the line may be up to the width plus the creature's own
            // radius. Example: width 1 and radius 0.6 still strike a foe 1.5 m off the line.
            if ((to - way * fwd).magnitude > width + c.GetRadius()) continue;
            var hit1 = LanternPowers.Blow(player, c, from, hurt, push);
            hit1.m_staggerMultiplier = stagger;
            // Unlike Strike, the hit is pushed along the line and lands at the creature's centre.
            hit1.m_dir = way;
            hit1.m_point = c.GetCenterPoint();
            c.Damage(hit1);
            Give(c, se);
            hit++;
        }
        return hit;
    }

    // Every foe in a radius struck once, each given the status.
    internal static int Area(Player player, Vector3 at, float radius, HitData.DamageTypes hurt, float push, float stagger = 1f, StatusEffect se = null)
    {
        int n = 0;
        foreach (var c in Foes(player, at, radius))
        {
            // Strike pushes away from the circle's centre, at.
            Strike(player, c, at, hurt, push, stagger);
            Give(c, se);
            n++;
        }
        return n;
    }

    // Heals every friend within reach and gives each the status.
    internal static int Heal(Player player, Vector3 at, float radius, float amount, StatusEffect se = null)
    {
        int n = 0;
        foreach (var c in Friends(player, at, radius))
        {
            // The amount is scaled by LanternPowers.DamageTimes and LanternGrowth.Mend for this
            // player before healing.
            c.Heal(amount * LanternPowers.DamageTimes * LanternGrowth.Mend(player), showText: true);
            Give(c, se);
            n++;
        }
        return n;
    }

    // ---- aimed at one: the foe on the sightline, else the best-placed foe in the cone ahead -----------------
    internal static Character Target(Player player, float reach, float cone)
    {
        var from = player.GetHeadPoint();
        var way = LanternConstructs.Aim(player);
        // A direct hit on a live foe along the sightline wins outright, without scoring.
        if (LanternConstructs.Seen(player, reach, LanternConstructs.StruckMask, out RaycastHit hit))
        {
            var c = hit.collider.GetComponentInParent<Character>();
            if (c != null && !c.IsDead() && LegendPowers.Foe(player, c)) return c;
        }
        Character best = null;
        float bestScore = float.MaxValue;
        // The fallback search sphere is centred halfway along the reach with 2 m of slack, then
        // trimmed to the cone angle and the reach below.
        foreach (var c in Foes(player, from + way * (reach * 0.5f), reach * 0.5f + 2f))
        {
            var to = c.GetCenterPoint() - from;
            float off = Vector3.Angle(way, to);
            if (off > cone || to.magnitude > reach) continue;
            // Foes hidden behind solid geometry are skipped.
            if (Physics.Linecast(from, c.GetCenterPoint(), LanternConstructs.SolidMask,
                    QueryTriggerInteraction.Ignore)) continue;
            // Each degree off the aim weighs as much as two metres of distance, and the lowest
            // score wins. Example: 10 degrees at 8 m scores 28 and 2 degrees at 20 m scores 24, so
            // the farther, better-aligned foe is chosen. Returns null when none qualifies.
            float score = off * 2f + to.magnitude;
            if (score < bestScore) { bestScore = score; best = c; }
        }
        return best;
    }

    // The stroke's end: the first hit on the aimed sightline, else the full reach ahead.
    internal static Vector3 End(Player player, Vector3 from, Vector3 way, float reach, out Character who)
    {
        who = null;
        if (LanternConstructs.SeenAlong(player, way, reach, LanternConstructs.StruckMask, out RaycastHit hit))
        {
            // who stays null when the first thing hit is not part of a character, such as terrain.
            who = hit.collider.GetComponentInParent<Character>();
            return hit.point;
        }
        // With no hit, the stroke ends at full reach along way.
        return from + way * reach;
    }

    // ---- the Summon: a temporary tamed creature that follows the summoner and leaves when its time runs out ---
    internal static bool Summon(Player player, string prefab, Vector3 at, float life, int level)
    {
        var pre = PrefabManager.Instance.GetPrefab(prefab);
        // Returns false without spawning when the prefab is unknown or there is no player.
        if (pre == null || player == null) return false;

        var summoned = UnityEngine.Object.Instantiate(pre, at, Quaternion.LookRotation(LanternConstructs.Flat(player)));
        var chr = summoned != null ? summoned.GetComponent<Character>() : null;
        var nview = summoned != null ? summoned.GetComponent<ZNetView>() : null;
        // A spawn lacking a character or a valid network view is destroyed again, so a failed
        // summon leaves nothing behind.
        if (chr == null || nview == null || !nview.IsValid())
        {
            if (summoned != null) UnityEngine.Object.Destroy(summoned);
            return false;
        }

        var z = nview.GetZDO();
        // Expiry is stored in network-time ticks so Mind and the hover text compare it against the
        // same clock; this nonzero value is what later marks the creature as a summon.
        var tick = ZNet.instance.GetTime().AddSeconds(life);
        z.Set(UntilHash, tick.Ticks);
        nview.GetZDO().Set(ZDOVars.s_tamedName, ""); // no tamed name
        // Levels of 1 or below keep the prefab's own level.
        if (level > 1) chr.SetLevel(level);
        chr.SetTamed(true);
        int tone = LanternPowers.ColourNow(player);  // the summoner's colour marks the summon
        // An invalid colour is stored as 0; since SummonWoke only tests for a value of zero or
        // more, any stored tone counts as a summon marker there.
        nview.GetZDO().Set(SummonToneHash, LanternRing.Valid(tone) ? tone : 0, false);
        if (summoned.GetComponent<LanternSummonLook>() == null) summoned.AddComponent<LanternSummonLook>();
        LanternPowers.Own(nview);
        var ai = summoned.GetComponent<MonsterAI>();
        // Only creatures with monster AI are told to follow the summoner.
        if (ai != null) ai.SetFollowTarget(player.gameObject);
        return true;
    }

    // ---- the Call: dropped items drawn to the player's feet -----------------
    private static readonly Collider[] Items = new Collider[128];
    /// <summary>
    /// Layer mask cached on first use; zero means it has not been looked up yet.
    /// </summary>
    private static int _itemMask;

    internal static void Gather(Player player, Vector3 at, float radius)
    {
        if (_itemMask == 0) _itemMask = LayerMask.GetMask("item");
        int n = Physics.OverlapSphereNonAlloc(at, radius, Items, _itemMask);
        var dest = player.transform.position + Vector3.up * 0.6f;
        for (int i = 0; i < n; i++)
        {
            var col = Items[i];
            // Items are found through their rigidbody's ItemDrop, so colliders without a rigidbody
            // are skipped.
            var drop = col != null && col.attachedRigidbody != null ? col.attachedRigidbody.GetComponent<ItemDrop>() : null;
            // Building pieces and drops that are not auto-picked up stay where they are.
            if (drop == null || drop.IsPiece() || !drop.m_autoPickup) continue;
            var nview = drop.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) continue;
            if (!nview.IsOwner()) { drop.RequestOwn(); continue; }   // the owner moves it; the next call lands it
            // The item lands scattered within 0.4 m of a point 0.6 m above the player's feet, its
            // velocity zeroed so it does not fly off.
            drop.transform.position = dest + UnityEngine.Random.insideUnitSphere * 0.4f;
            var rb = drop.GetComponent<Rigidbody>();
            if (rb != null) rb.linearVelocity = Vector3.zero;
        }
        // Cleared so the shared buffer keeps no references to items after the call.
        System.Array.Clear(Items, 0, Items.Length);
    }

    // ---- the holds on a creature's mind, read each AI update ----------------------
    private static readonly Func<BaseAI, float, Vector3, bool> Flee
        = SafeAccess.Call<Func<BaseAI, float, Vector3, bool>>(typeof(BaseAI), "Flee", new[] { typeof(float), typeof(Vector3) });
    /// <summary>
    /// Reflected accessors for the AI's private flee method, character and network view; Mind uses
    /// them only through null checks, so an unresolved one disables the matching hold instead of
    /// failing.
    /// </summary>
    private static readonly AccessTools.FieldRef<BaseAI, Character> CharacterOf
        = SafeAccess.FieldRef<BaseAI, Character>("m_character");
    private static readonly AccessTools.FieldRef<BaseAI, ZNetView> ViewOf
        = SafeAccess.FieldRef<BaseAI, ZNetView>("m_nview");

    /// <summary>
    /// Set after the first logged failure in Mind; later failures pass silently.
    /// </summary>
    private static bool _failed;

    /// <summary>
    /// Runs before every monster AI update. Returning false skips the game's own update with
    /// __result set true; returning true lets it run. Only the owner of the creature's network data
    /// applies the holds.
    /// </summary>
    [HarmonyPatch(typeof(MonsterAI), "UpdateAI", typeof(float))]
    [HarmonyPrefix]
    private static bool Mind(MonsterAI __instance, float dt, ref bool __result)
    {
        try
        {
            var self = CharacterOf?.Invoke(__instance);
            var view = ViewOf?.Invoke(__instance);
            if (self == null || view == null || !view.IsValid() || !view.IsOwner()) return true;
            var z = view.GetZDO();

            if (!LanternRing.On)
            {
                // the ring is off: summons leave at once and a charm is lifted.
                if (z.GetLong(UntilHash, 0L) != 0) { ZNetScene.instance.Destroy(self.gameObject); __result = true; return false; }
                // Only creatures carrying the charm flag are untamed here, so creatures tamed by
                // other means are untouched.
                if (z.GetInt(CharmHash, 0) != 0) { z.Set(CharmHash, 0); self.SetTamed(false); __instance.SetFollowTarget(null); }
                return true;
            }

            // a summon past its time leaves with a puff of smoke.
            long until = z.GetLong(UntilHash, 0L);
            if (until != 0 && ZNet.instance != null)
            {
                // Compared in the same network-time ticks Summon stored; until is 0 for every
                // non-summon.
                if (ZNet.instance.GetTime().Ticks > until)
                {
                    LanternLooks.Burst("vfx_ghost_death", self.GetCenterPoint(), LanternRing.Unwoken, 1f);
                    ZNetScene.instance.Destroy(self.gameObject);
                    __result = true;
                    return false;
                }
            }

            var se = self.GetSEMan();
            if (se == null) return true;

            // the charm: temporary tameness through Character.SetTamed, following the closest player;
            // released when the effect ends.
            bool charmed = Charmed != null && se.HaveStatusEffect(Charmed.NameHash());
            int charm = z.GetInt(CharmHash, 0);
            // The flag is set only on creatures not already tamed and not bosses, so releasing the
            // charm never untames a creature tamed some other way.
            if (charmed && charm == 0 && !self.IsTamed() && !self.IsBoss())
            {
                z.Set(CharmHash, 1);
                self.SetTamed(true);
                // Follows the closest player within 40 m, not necessarily the caster; with nobody
                // in range it is tamed but follows no one.
                var near = Player.GetClosestPlayer(self.transform.position, 40f);
                if (near != null) __instance.SetFollowTarget(near.gameObject);
            }
            else if (!charmed && charm != 0)
            {
                z.Set(CharmHash, 0);
                self.SetTamed(false);
                __instance.SetFollowTarget(null);
            }
            // Because a charmed creature is now tamed, charm also shields it from lull, dazzle and
            // terror. The holds are checked in order lull, dazzle, terror, and the first present
            // decides the update.
            if (self.IsBoss() || self.IsTamed()) return true;   // bosses and tamed creatures are not held

            if (Lulled != null && se.HaveStatusEffect(Lulled.NameHash()))
            {
                float hp = self.GetHealth();
                // The first update under the lull records current health as the baseline.
                if (!_lullHealth.TryGetValue(self, out float start))
                {
                    // Past 64 baselines, entries for destroyed or dead creatures are pruned first.
                    if (_lullHealth.Count > 64) Tidy();
                    _lullHealth[self] = hp;
                }
                else if (hp < start - 0.5f)   // struck: the lull breaks
                {
                    // A loss of more than half a point below the baseline counts as being struck:
                    // the lull is removed and the AI resumes in this same update.
                    _lullHealth.Remove(self);
                    se.RemoveStatusEffect(Lulled.NameHash(), true);
                    return true;
                }
                __instance.StopMoving();      // the lulled creature neither acts nor hunts
                __result = true;
                return false;
            }
            // Drops the baseline once the lull is gone, so a later lull starts from fresh health.
            if (_lullHealth.Count > 0 && _lullHealth.ContainsKey(self)) _lullHealth.Remove(self);  // the lull ended

            if (Dazzled != null && se.HaveStatusEffect(Dazzled.NameHash()))
            {
                __instance.StopMoving();      // blinded: no sight to act on
                __result = true;
                return false;
            }
            // Terror does nothing if the flee accessor could not be resolved.
            if (Terror != null && Flee != null && se.HaveStatusEffect(Terror.NameHash()))
            {
                var target = Player.GetClosestPlayer(self.transform.position, 60f);
                // With no player within 60 m, the fear point is one metre behind the creature, so
                // it runs roughly forward.
                var fear = target != null ? target.transform.position : self.transform.position - self.transform.forward;
                Flee(__instance, dt, fear);
                __result = true;
                return false;
            }
        }
        catch (Exception ex)
        {
            if (!_failed)
            {
                _failed = true;
                Plugin.Log.LogWarning("A Lantern Ring hold on a creature tripped up. This is only logged once. " + ex.Message);
            }
        }
        // Reached when no hold applied or an exception was caught: the game's own AI update runs.
        return true;
    }

    // The health each lulled creature had when the lull began (a drop means it was struck).
    private static readonly Dictionary<Character, float> _lullHealth = new();

    private static void Tidy()
    {
        var gone = new List<Character>();
        // Destroyed objects compare equal to null in Unity, so both vanished and dead characters
        // are collected here before removal.
        foreach (var k in _lullHealth.Keys) if (k == null || k.IsDead()) gone.Add(k);
        foreach (var k in gone) _lullHealth.Remove(k);
    }

    // A summon loaded from the world gets its look component back.
    [HarmonyPatch(typeof(Character), "Awake")]
    [HarmonyPostfix]
    private static void SummonWoke(Character __instance)
    {
        try
        {
            var view = LanternPowers.View(__instance);
            var z = view != null ? view.GetZDO() : null;
            // Any stored tone, including 0, marks a summon; creatures without the key read -1 and
            // are left alone. The component is added only if missing.
            if (z != null && z.GetInt(SummonToneHash, -1) >= 0
                && __instance.GetComponent<LanternSummonLook>() == null)
                __instance.gameObject.AddComponent<LanternSummonLook>();
        }
        catch (Exception) { /* ignored */ }
    }

    /// <summary>
    /// Set once the hide-alert failure below has been logged.
    /// </summary>
    private static bool _calmFailed;

    // After the enemy HUD updates, the summons' alert marks are hidden.
    [HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
    [HarmonyPostfix]
    private static void Calm(EnemyHud __instance)
    {
        // Skipped cheaply while no summon look is listed as shown.
        if (LanternSummonLook.Shown.Count == 0 || __instance == null) return;
        try { LanternSummonLook.Calm(__instance); }
        catch (Exception ex)
        {
            if (!_calmFailed)
            {
                _calmFailed = true;
                Plugin.Log.LogWarning("Lantern Ring summons could not hide the alert mark. This is only logged once. " + ex.Message);
            }
        }
    }

    internal static bool IsSummon(Component part)
    {
        var view = part != null ? part.GetComponent<ZNetView>() : null;
        // A missing or invalid view answers false, as does a zero expiry.
        return view != null && view.IsValid() && view.GetZDO().GetLong(UntilHash, 0L) != 0;
    }

    [HarmonyPatch(typeof(Tameable), "GetHoverText")]
    [HarmonyPrefix]
    private static bool SummonHover(Tameable __instance, ref string __result)
    {
        // For summons the tame hover text is replaced by the name and seconds left; other
        // creatures keep the game's text.
        if (!IsSummon(__instance)) return true;
        var ch = __instance.GetComponent<Character>();
        string name = ch != null && Localization.instance != null ? Localization.instance.Localize(ch.m_name) : "";
        long until = __instance.GetComponent<ZNetView>().GetZDO().GetLong(UntilHash, 0L);
        // The ticks are rebuilt into a date and compared with network time; the remainder is
        // clamped at zero and rounded up, so 12.3 s shows as 13 and an expired summon shows 0.
        double left = ZNet.instance != null ? Math.Max(0, new System.DateTime(until).Subtract(ZNet.instance.GetTime()).TotalSeconds) : 0;
        __result = name + "\n" + Loc.T("lantern_summon_left", Mathf.CeilToInt((float)left));
        return false;
    }

    [HarmonyPatch(typeof(Tameable), "GetHoverName")]
    [HarmonyPrefix]
    private static bool SummonName(Tameable __instance, ref string __result)
    {
        if (!IsSummon(__instance)) return true;
        var ch = __instance.GetComponent<Character>();
        // Summons show only their localized name, or an empty one when the character or
        // localization is unavailable.
        __result = ch != null && Localization.instance != null ? Localization.instance.Localize(ch.m_name) : "";
        return false;
    }

    [HarmonyPatch(typeof(Tameable), "Interact")]
    [HarmonyPrefix]
    private static bool SummonInteract(Tameable __instance, ref bool __result)
    {
        if (!IsSummon(__instance)) return true;
        __result = false;  // no commands for a summon
        return false;
    }

    [HarmonyPatch(typeof(Tameable), "UseItem")]
    [HarmonyPrefix]
    private static bool SummonUse(Tameable __instance, ref bool __result)
    {
        // Giving items to a summon is refused and the game's handling is skipped.
        if (!IsSummon(__instance)) return true;
        __result = false;
        return false;
    }

    [HarmonyPatch(typeof(Tameable), "IsHungry")]
    [HarmonyPrefix]
    private static bool SummonFed(Tameable __instance, ref bool __result)
    {
        if (!IsSummon(__instance)) return true;
        __result = false;  // no feeding it either
        return false;
    }

    /// <summary>
    /// Runs before loot is dropped on death: returning false for summons skips their loot, and any
    /// failure lets drops happen.
    /// </summary>
    [HarmonyPatch(typeof(CharacterDrop), "OnDeath")]
    [HarmonyPrefix]
    private static bool NoSpoils(CharacterDrop __instance)
    {
        try
        {
            var view = __instance != null ? __instance.GetComponent<ZNetView>() : null;
            // True, so drops proceed, for anything without a valid view or without an expiry.
            return view == null || !view.IsValid() || view.GetZDO().GetLong(UntilHash, 0L) == 0;
        }
        catch (Exception) { return true; }
    }
}

// A charged cast: Start begins the charge, Hold rings once when it is full and tells whether the hold
// may continue, Release returns the charge reached (or -1 when none was started).
internal sealed class LanternWindup
{
    /// <summary>
    /// -1 means idle; otherwise the time the charge began.
    /// </summary>
    private float _from = -1f;
    /// <summary>
    /// Whether the full-charge cue has fired for the current charge.
    /// </summary>
    private bool _rang;

    internal bool Busy => _from >= 0f;

    internal void Start()
    {
        // Starting again mid-charge resets the start time and re-arms the cue.
        _from = Time.time;
        _rang = false;
    }

    // True while the hold may continue; the full charge rings once with a sound and a flash.
    internal bool Hold(Player player, float full, float most, Color tone)
    {
        // Not started: the hold ends at once.
        if (_from < 0f) return false;
        float at = Time.time - _from;
        if (at >= full && !_rang)
        {
            _rang = true;
            var hand = LanternConstructs.Hand(player);
            LanternLooks.Sound("sfx_StaffLightning_charge", hand);
            LanternLooks.Flash(hand, tone, 4f, 2.5f, 0.3f);
        }
        // Example: full 1 and most 3 ring at 1 s and let the hold go on until 3 s after Start.
        return at < most;
    }

    // The charge reached, from 0 to 1.
    internal float Release(float full)
    {
        if (_from < 0f) return -1f;
        // Example: full 2 held 1 s gives 0.5, held 5 s gives 1 after clamping. The timer then
        // returns to idle, so a second Release gives -1.
        float charge = Mathf.Clamp01((Time.time - _from) / full);
        _from = -1f;
        return charge;
    }
}
