using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// What the fighting marks on the local player's gear do to a fight: the blows the player
    /// deals, the blows the player takes, guarding, swing and draw speed, and the archery.
    /// Only the local player's own fight is changed; bosses are read but never singled out
    /// beyond their own mark.
    /// </summary>
    [HarmonyPatch]
    internal static class LootMarksFightHooks
    {
        private const string DealtCall = "MP_LootFightDealt";

        // applied-damage flags for the kill, the player-versus-player share and a real blow -
        // one int of the call rather than another type to ship
        private const int Killed = 1, VsPlayer = 2, Real = 4;

        private const float PvpShare = 0.5f;
        private const float CritBase = 1.5f;
        private const float LowFoe = 0.25f;
        private const float LowSelf = 0.5f;
        private const float BleedShare = 0.3f;
        private const int BleedTicks = 5;
        private const float ElementShare = 0.25f;
        private const float ChainShare = 0.35f;
        private const float ChainReach = 6f;
        private const int ChainMost = 2;
        private const float ChainRest = 1.5f;
        private const float SunderBonus = 0.2f;
        private const float SunderTime = 6f;
        private const float EitrRest = 0.25f;
        private const float BlockRest = 0.5f;
        private const float StandRest = 300f;

        private static readonly AccessTools.FieldRef<Character, Animator> BodyAnim = SafeAccess
            .FieldRef<Character, Animator>("m_animator");
        private static readonly Action<Attack> FireAgain = SafeAccess
            .Call<Action<Attack>>(typeof(Attack), "FireProjectileBurst", Type.EmptyTypes);

        private static readonly ConditionalWeakTable<Character, string> Kin =
            new ConditionalWeakTable<Character, string>();
        private static readonly Dictionary<Character, float> Sundered =
            new Dictionary<Character, float>();

        // bleeding is played out on this file's own clock: a handful of timed lines, each
        // ticking one hit a second against its target
        private sealed class Wound
        {
            internal Character Target;
            internal float Per;
            internal int Left;
            internal float Next;
        }
        private static readonly List<Wound> Wounds = new List<Wound>(8);
        private static readonly List<Character> Near = new List<Character>(16);
        private static readonly List<Character> Stale = new List<Character>(8);
        private static readonly Dictionary<string, bool> PlainFx =
            new Dictionary<string, bool>(StringComparer.Ordinal);

        // the local player while a block is being decided, null otherwise
        private static Player _guard;

        // re-entrancy guard for the second shot this file fires itself
        private static bool _twin;    // twin shot: the burst fired again

        private static float _chainAt, _eitrAt, _blockAt, _standAt;

        // the effects this file spawns are rate-limited, so a quick string of blows can
        // never stack into a pile of flares
        private const float FxRest = 0.1f;
        private static float _fxAt;

        private static bool On
        {
            get { return LootMarks.On; }
        }
        private static float Mark(Player player, string code)
        {
            return LootMarks.Total(player, code);
        }

        private static bool Roll(float chance)
        {
            // A chance of zero or less never rolls true, and a chance of 1 or more always does.
            return chance > 0f && UnityEngine.Random.value < chance;
        }

        // ONE line per launch rather than one per blow: a fighter can swing again every
        // fraction of a second, and five hundred identical lines would be the whole log
        private static bool _warned;
        private static void Complain(Exception ex)
        {
            if (_warned)
            {
                return;
            }
            _warned = true;
            Plugin.Log?.LogWarning("A fighting mark stumbled, so that blow landed as it always did: "
                                   + ex.Message + ". Nothing else in the mod is affected.");
        }

        private static void Fx(string name, Vector3 at)
        {
            if (string.IsNullOrEmpty(name) || ZNetScene.instance == null || LegendFx.Blind)
            {
                return;
            }

            // The fx gate only blocks while _fxAt lies no more than FxRest ahead of now, so a
            // Time.time that jumps backwards cannot lock effects out for long.
            float a = Time.time;
            if (a < _fxAt && _fxAt - a <= FxRest)
            {
                return;
            }

            // a prefab is plain only when none of its children carries the ZNetView that links
            // an object to the network; the answer is remembered per name
            GameObject prefab = ZNetScene.instance.GetPrefab(name);
            if (prefab == null)
            {
                return;
            }
            bool plain;
            // The ZNetView check walks the whole prefab hierarchy, so the answer is cached per
            // name and runs only once for each name.
            if (!PlainFx.TryGetValue(name, out plain))
            {
                plain = prefab.GetComponentInChildren<ZNetView>(true) == null;
                PlainFx[name] = plain;
            }
            if (!plain)
            {
                return;
            }

            _fxAt = a + FxRest;
            GameObject holder = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            if (holder != null)
            {
                // a local copy with no network identity, so a plain timed destroy retires it
                UnityEngine.Object.Destroy(holder, 4f);
            }
        }

        private static string KinOf(Character target)
        {
            string known;
            if (Kin.TryGetValue(target, out known))
            {
                return known;
            }

            // kind is read off the prefab's name and faction; a creature of no listed kind
            // gets an empty key and no kind mark
            string key = "";
            string who = Utils.GetPrefabName(target.gameObject) ?? "";
            if (target.m_faction == Character.Faction.Dverger || who.StartsWith("Dverger", StringComparison.Ordinal))
            {
                key = "bnd";
            }
            else if (who.StartsWith("Charred", StringComparison.Ordinal))
            {
                key = "bnc";
            }
            else if (who.StartsWith("Seeker", StringComparison.Ordinal))
            {
                key = "bns";
            }
            else if (who.IndexOf("Troll", StringComparison.Ordinal) >= 0)
            {
                key = "bnt";
            }
            else if (who.IndexOf("Wolf", StringComparison.Ordinal) >= 0
                     || who.IndexOf("Fenring", StringComparison.Ordinal) >= 0
                     || who.StartsWith("Ulv", StringComparison.Ordinal))
            {
                key = "bnw";
            }
            else if (target.m_flying
                     || who.StartsWith("Deathsquito", StringComparison.Ordinal)
                     || who.StartsWith("Bat", StringComparison.Ordinal)
                     || who.StartsWith("Hatchling", StringComparison.Ordinal)
                     || who.StartsWith("Gjall", StringComparison.Ordinal)
                     || who.StartsWith("Volture", StringComparison.Ordinal))
            {
                key = "bnf";
            }
            else if (target.m_faction == Character.Faction.Undead)
            {
                key = "bnu";
            }
            Kin.Add(target, key);
            return key;
        }

        private static bool IsSpell(Skills.SkillType skill)
        {
            return skill == Skills.SkillType.ElementalMagic || skill == Skills.SkillType.BloodMagic;
        }

        private static bool IsSundered(Character target)
        {
            float until;
            if (Sundered.Count == 0 || !Sundered.TryGetValue(target, out until))
            {
                return false;
            }
            // An expired entry is removed when it is read, and the sweep in Sunder catches the
            // rest.
            if (Time.time < until)
            {
                return true;
            }
            Sundered.Remove(target);
            return false;
        }

        // every sundered target is remembered with its expiry; once the set grows past a
        // handful, gone and expired entries are swept so long play does not pile them up
        private static void Sunder(Character target)
        {
            // Sweeping only past 64 entries keeps most calls cheap. Destroyed keys compare equal
            // to null through Unity's equality, so they are caught here.
            if (Sundered.Count > 64)
            {
                Stale.Clear();
                float now = Time.time;
                foreach (KeyValuePair<Character, float> mark in Sundered)
                {
                    if (mark.Key == null || mark.Value < now)
                    {
                        Stale.Add(mark.Key);
                    }
                }
                foreach (Character gone in Stale)
                {
                    Sundered.Remove(gone);
                }
                Stale.Clear();
            }
            Sundered[target] = Time.time + SunderTime;
        }

        // an unblockable, undodgeable hit from the player towards the target - every extra
        // strike this file makes goes through here
        private static HitData Extra(Player player, Character target)
        {
            var hit = new HitData { m_point = target.GetCenterPoint() };
            Vector3 from = target.transform.position - player.transform.position;
            from.y = 0f;
            // When the two stand at nearly the same spot, the player's facing is used so the
            // direction is never a zero vector.
            hit.m_dir = from.sqrMagnitude > 0.001f ? from.normalized : player.transform.forward;
            hit.m_blockable = false;
            hit.m_dodgeable = false;
            hit.SetAttacker(player);
            return hit;
        }

        // a bleeding hit wounds the victim for its damage split across five ticks a second
        // apart. A wound already bleeding adds what it still had left to the fresh damage.
        private static void Bleed(Character target, float total)
        {
            if (total <= 0f)
            {
                return;
            }
            Wound wound = null;
            foreach (Wound candidate in Wounds)
            {
                if (candidate.Target == target)
                {
                    wound = candidate;
                    break;
                }
            }
            if (wound == null)
            {
                if (Wounds.Count >= 24)
                {
                    return;          // a crowded fight bleeds no more than this many at once
                }
                wound = new Wound { Target = target };
                Wounds.Add(wound);
            }
            // The wound's unpaid remainder (Per times Left ticks) is folded into the new total and
            // the count restarts at five. Example: Per 4 with 3 ticks left is 12 owed; a fresh 18
            // gives (12 + 18) / 5 = 6 per tick for five more ticks.
            wound.Per = (Mathf.Max(wound.Per * wound.Left, 0f) + total) / BleedTicks;
            wound.Left = BleedTicks;
            wound.Next = Time.time + 1f;
        }

        // the lightning jumps to living, untamed enemies of the player near the struck one;
        // players are never chained to
        private static void Chain(Player player, Character from, float bite)
        {
            if (bite <= 0f || Time.time < _chainAt)
            {
                return;
            }
            // The cooldown is set before the search, so even a swing that finds no one to jump to
            // uses up the chain for ChainRest seconds.
            _chainAt = Time.time + ChainRest;

            Near.Clear();
            Character.GetCharactersInRange(from.transform.position, ChainReach, Near);
            int struck = 0;
            Fx("fx_chainlightning_hit", from.GetCenterPoint());
            foreach (Character near in Near)
            {
                if (struck >= ChainMost)
                {
                    break;
                }
                // Character and Player are compared as Character, so these are Unity object
                // comparisons on the same reference.
                if (near == null || near == from || near == (Character)player)
                {
                    continue;
                }
                if (near.IsPlayer() || near.IsDead() || near.IsTamed()
                    || !BaseAI.IsEnemy(player, near))
                {
                    continue;
                }
                HitData jump = Extra(player, near);
                jump.m_damage.m_lightning = bite;
                near.Damage(jump);
                Fx("fx_chainlightning_hit", near.GetCenterPoint());
                struck++;
            }
            Near.Clear();
        }

        #region blows IN

        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        [HarmonyPrefix]
        private static void MarkedBlow(Character __instance, HitData hit)
        {
            if (!On || __instance == null || hit == null || hit.m_hitType != HitData.HitType.PlayerHit)
            {
                return;
            }
            try
            {
                Player player = hit.GetAttacker() as Player;
                if (player == null || player != Player.m_localPlayer || player == __instance
                    || player.IsDead())
                {
                    return;          // only MY fight is mine to sharpen
                }
                ZNetView view = __instance.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || __instance.IsDead())
                {
                    return;
                }
                Strike(player, __instance, hit);
            }
            catch (Exception ex)
            {
                Complain(ex);
            }
        }

        private static void Strike(Player player, Character target, HitData hit)
        {
            bool real = target.IsPlayer();
            float share = real ? PvpShare : 1f;
            float foe = target.GetHealthPercentage();
            // "uncast" is true for the two magic skills: it adds sdm to the blow and gates the
            // eitr refund.
            bool uncast = IsSpell(hit.m_skill);

            // ── how much the blow itself is worth ───────────────────────────────────────────
            float lift = 0f;
            if (target.IsBoss())
            {
                lift += Mark(player, "bos");
            }
            if (uncast)
            {
                lift += Mark(player, "sdm");
            }
            if (foe < LowFoe)
            {
                lift += Mark(player, "exe");
            }
            else if (foe >= .999f)
            {
                lift += Mark(player, "opn");
            }
            if (player.GetHealthPercentage() < LowSelf)
            {
                lift += Mark(player, "brs");
            }
            if (!real)
            {
                string kin = KinOf(target);
                if (kin.Length > 0)
                {
                    lift += Mark(player, kin);
                }
            }
            if (IsSundered(target))
            {
                lift += SunderBonus;
            }
            // Every added bonus is cut by the same share before it applies. Example: boss 0.3 plus
            // opener 0.2 against a player gives 1 + 0.5 x 0.5 = 1.25.
            float factor = 1f + lift * share;

            // ── the critical strike multiplies on top ────────────────────────────────────────
            if (Roll(Mark(player, "crc") * share))
            {
                // The crit multiplies whatever factor the additive bonuses already gave. Example:
                // factor 1.25 with crd 0.5 becomes 1.25 x 2.0 = 2.5.
                factor *= CritBase + Mark(player, "crd");
                target.m_critHitEffects.Create(hit.m_point, Quaternion.identity, target.transform);
            }
            if (factor != 1f)
            {
                // ApplyModifier scales the typed damages, and the untyped m_damage is scaled by
                // hand beside it, so both parts of the hit grow alike.
                hit.ApplyModifier(factor);
                hit.m_damage.m_damage *= factor;
            }

            // ── stacks and states ───────────────────────────────────────────────────────────
            float gash = Mark(player, "bks");
            // The backstab mark only grows a backstab the game has already granted, one whose
            // bonus is above 1.
            if (gash > 0f && hit.m_backstabBonus > 1f)
            {
                hit.m_backstabBonus *= 1f + gash * share;
            }
            float stagger = Mark(player, "stg");
            if (stagger > 0f)
            {
                hit.m_staggerMultiplier *= 1f + stagger * share;
            }
            float shove = Mark(player, "knb");
            if (shove > 0f)
            {
                hit.m_pushForce *= 1f + shove * share;
            }

            // The riders are sized from the total after the multipliers, so a crit also grows the
            // frost, fire, bleed and chain that follow it.
            float total = hit.GetTotalDamage();
            if (total <= 0f)
            {
                return;
            }

            // ── the riders, sized off what the hit now carries ──────────────────────────────
            if (Roll(Mark(player, "frz") * share))
            {
                // The extra frost or fire is a quarter of the hit, with a floor of 1 so that small
                // blows still carry some. Example: a 40-damage hit adds 10.
                hit.m_damage.m_frost += Mathf.Max(1f, total * 0.25f);
                Fx("vfx_frostarrow_hit", hit.m_point);
            }
            if (Roll(Mark(player, "brn") * share))
            {
                hit.m_damage.m_fire += Mathf.Max(1f, total * 0.25f);
            }
            if (Roll(Mark(player, "bls") * share))
            {
                // The bleed share is cut by the player-versus-player share a second time, on top
                // of the cut already in the roll.
                Bleed(target, total * BleedShare * share);
                Fx("vfx_BloodHit", hit.m_point);
            }
            if (Roll(Mark(player, "sun") * share))
            {
                Sunder(target);
                Fx("vfx_HitSparks", hit.m_point);
            }

            // ── the payoffs that belong to the skill that did the striking ──────────────────
            if (uncast)
            {
                float eitr = Mark(player, "eoh");
                if (eitr > 0f && Time.time >= _eitrAt)
                {
                    // The eitr refund is limited to one every EitrRest (0.25) seconds, however
                    // many blows land.
                    _eitrAt = Time.time + EitrRest;
                    player.AddEitr(eitr * share);
                }
            }

            // The chain roll has no player share because a player target never gets here.
            if (!target.IsPlayer() && Roll(Mark(player, "chn")))
            {
                Chain(player, target, total * ChainShare);
            }
        }

        #endregion

        #region wounds over time and the answers out the other way

        /// <summary>
        /// A bleeding wound pays its share each second as a hit of its own against the
        /// target. A dead player or switched-off marks clear every wound; a dead, gone or
        /// spent target lets its wound go.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Update")]
        [HarmonyPostfix]
        private static void Bleeding(Player __instance)
        {
            if (Wounds.Count == 0 || __instance != Player.m_localPlayer)
            {
                return;
            }
            if (!On || __instance.IsDead())
            {
                Wounds.Clear();
                return;
            }

            float now = Time.time;
            // Walking backwards lets RemoveAt work in the middle of the loop without skipping a
            // wound.
            for (int i = Wounds.Count - 1; i >= 0; i--)
            {
                Wound wound = Wounds[i];
                // A null check on a destroyed Unity object is true, so wounds on creatures that
                // have gone away are dropped here.
                if (wound.Target == null || wound.Target.IsDead() || wound.Left <= 0)
                {
                    Wounds.RemoveAt(i);
                    continue;
                }
                if (now < wound.Next)
                {
                    continue;
                }
                // The tick is counted before the hit is tried, so a failing hit cannot repeat
                // forever.
                wound.Next = now + 1f;
                wound.Left--;
                try
                {
                    // a target without a valid network view is no longer ours to hurt
                    ZNetView view = wound.Target.GetComponent<ZNetView>();
                    if (view == null || !view.IsValid())
                    {
                        Wounds.RemoveAt(i);
                        continue;
                    }
                    HitData hit = Extra(__instance, wound.Target);
                    hit.m_damage.m_damage = wound.Per;
                    wound.Target.Damage(hit);
                    Fx("vfx_BloodHit", hit.m_point);
                }
                catch (Exception ex)
                {
                    Wounds.RemoveAt(i);
                    Complain(ex);
                }
            }
        }

        /// <summary>Every player registers the call that tells the attacker what its blow
        /// dealt.</summary>
        [HarmonyPatch(typeof(Player), "Awake")]
        [HarmonyPostfix]
        private static void Listen(Player __instance)
        {
            ZNetView view = __instance.GetComponent<ZNetView>();
            if (view == null)
            {
                return;
            }
            Player player = __instance;
            // The player is captured in the closure, so each view's handler heals its own player,
            // and Dealt then drops any player but the local one.
            view.Register<float, int>(DealtCall, (sender, dealt, flags) => Dealt(player, dealt, flags));
        }

        /// <summary>
        /// Runs on the attacker: life steal for a real blow, and health and stamina for a
        /// kill, through the player's own Heal() and AddStamina().
        /// </summary>
        private static void Dealt(Player player, float dealt, int flags)
        {
            if (!On || player == null || player != Player.m_localPlayer || player.IsDead())
            {
                return;
            }
            // Kills and life steal from player targets get the same half share as the outgoing
            // bonuses.
            float beat = (flags & VsPlayer) != 0 ? PvpShare : 1f;
            if ((flags & Real) != 0 && dealt > 0f)
            {
                float drawn = dealt * Mark(player, "ls") * beat;
                // Life steal below FxRest (0.1) is dropped, and the heal shows its number only
                // from 1 health up.
                if (drawn >= FxRest)
                {
                    player.Heal(drawn, drawn >= 1f);
                }
            }
            if ((flags & Killed) == 0)
            {
                return;
            }
            float large = Mark(player, "hok") * beat;
            if (large > 0f)
            {
                player.Heal(large, true);
            }
            float quick = Mark(player, "sok") * beat;
            if (quick > 0f)
            {
                player.AddStamina(quick);
            }
        }

        /// <summary>
        /// ApplyDamage is where the amount landing is settled - the health read before and
        /// after it is what was delivered.
        /// </summary>
        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        [HarmonyPrefix]
        private static void HealthBefore(Character __instance, out float __state)
        {
            // -1 tells the postfix that no health was read, either because the marks are off or
            // because the target was already dead.
            __state = -1f;
            if (!On || __instance == null || __instance.IsDead())
            {
                return;
            }
            __state = __instance.GetHealth();
        }

        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        [HarmonyPostfix]
        private static void HealthAfter(Character __instance, HitData hit, float __state)
        {
            if (__state <= 0f || hit == null || !On)
            {
                return;
            }
            try
            {
                float now = __instance.GetHealth();
                // The amount dealt is the drop in health, never negative, so heals or overheal
                // during ApplyDamage count as zero.
                float dealt = Mathf.Max(0f, __state - now);
                Player struck = __instance as Player;
                if (struck != null && struck == Player.m_localPlayer)
                {
                    // At zero health a last-stand mark can set health back, and the corrected
                    // health then decides whether the fall is reported as a kill.
                    if (now <= 0f)
                    {
                        now = Stand(struck, now);
                    }
                    Thorn(struck, hit, dealt);
                }
                Player attacker = hit.GetAttacker() as Player;
                if (attacker == null || attacker == __instance)
                {
                    return;
                }
                bool killed = now <= 0f;
                bool physical = hit.m_hitType == HitData.HitType.PlayerHit;
                // A non-physical or zero-damage blow is still reported when it kills, so on-kill
                // rewards work for spells and damage over time too.
                if (!physical || dealt <= 0f)
                {
                    if (!killed)
                    {
                        return;          // nothing to report until a blow lands or someone falls
                    }
                }
                ZNetView view = attacker.GetComponent<ZNetView>();
                if (view == null || !view.IsValid())
                {
                    return;
                }
                int flags = (killed ? Killed : 0) | (__instance.IsPlayer() ? VsPlayer : 0)
                            | (physical ? Real : 0);
                // The report goes to the attacker's own network view, so Dealt runs on the
                // attacker's client, where the local-player check passes.
                view.InvokeRPC(DealtCall, dealt, flags);
            }
            catch (Exception ex)
            {
                Complain(ex);
            }
        }

        private static float Stand(Player self, float now)
        {
            float strength = Mark(self, "lst");
            if (strength <= 0f || Time.time < _standAt)
            {
                return now;
            }
            _standAt = Time.time + StandRest;
            // The last stand restores a share of max health, at least 1, and can fire only once
            // every StandRest (300) seconds.
            float vitality = Mathf.Max(1f, self.GetMaxHealth() * strength);
            self.SetHealth(vitality);
            self.Message(MessageHud.MessageType.Center, Loc.T("lfight_stand_now"));
            Fx("vfx_HealthUpgrade", self.transform.position);
            return vitality;
        }

        private static void Thorn(Player self, HitData hit, float dealt)
        {
            if (dealt <= 0f || hit.m_ranged || (hit.m_hitType != HitData.HitType.EnemyHit
                                                && hit.m_hitType != HitData.HitType.PlayerHit))
            {
                return;              // only blows in arm's reach have a body to hand them back to
            }
            Character attacker = hit.GetAttacker();
            if (attacker == null || attacker == (Character)self || attacker.IsDead())
            {
                return;
            }
            float strength = Mark(self, "thn");
            if (strength <= 0f)
            {
                return;
            }
            // The hit sent back is taken from health actually lost, after armour and block, not
            // from the raw hit.
            float kickback = dealt * strength * (attacker.IsPlayer() ? PvpShare : 1f);
            // A kickback under half a point is not sent as a hit.
            if (kickback < 0.5f)
            {
                return;
            }
            HitData back = Extra(self, attacker);
            back.m_damage.m_damage = kickback;
            attacker.Damage(back);
        }

        /// <summary>
        /// The hit arriving at the local player: a chance to avoid it whole, and while
        /// blocking a share of a blockable hit taken off.
        /// </summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        [HarmonyPrefix]
        private static void Warded(Character __instance, HitData hit)
        {
            if (!On || hit == null)
            {
                return;
            }
            Player self = __instance as Player;
            if (self == null || self != Player.m_localPlayer || self.IsDead() || self.GetHealth() <= 0f)
            {
                return;
            }
            try
            {
                Character attacker = hit.GetAttacker();
                if (attacker == null || attacker == (Character)self)
                {
                    return;
                }
                // A player hit on a non-PVP target is left alone unless it ignores PVP, so the
                // marks never act on hits the game will discard.
                if (attacker.IsPlayer() && !self.IsPVPEnabled() && !hit.m_ignorePVP)
                {
                    return;
                }
                if (Roll(Mark(self, "avd")))
                {
                    // An avoided hit is emptied field by field: typed damage, untyped damage,
                    // status effect, push and stagger.
                    hit.m_damage.Modify(0f);
                    hit.m_damage.m_damage = 0f;
                    hit.m_statusEffectHash = 0;
                    hit.m_pushForce = 0f;
                    hit.m_staggerMultiplier = 0f;
                    if (DamageText.instance != null)
                    {
                        DamageText.instance.ShowText(DamageText.TextType.Immune,
                                                     hit.m_point + Vector3.up * .5f,
                                                     Loc.T("lfight_avoided"), true);
                    }
                    return;
                }
                float edge = Mark(self, "gbl");
                if (edge > 0f && hit.m_blockable && self.IsBlocking())
                {
                    // The block mark is clamped to 1, so at most it takes off the whole blockable
                    // hit and never turns it into a heal.
                    float roof = 1f - Mathf.Clamp01(edge);
                    hit.ApplyModifier(roof);
                    hit.m_damage.m_damage *= roof;
                }
            }
            catch (Exception ex)
            {
                Complain(ex);
            }
        }

        [HarmonyPatch(typeof(Character), "AddStaggerDamage")]
        [HarmonyPrefix]
        private static void Steady(Character __instance, ref float damage)
        {
            if (!On || damage <= 0f || __instance == null || __instance != Player.m_localPlayer)
            {
                return;
            }
            float solid = Mark(Player.m_localPlayer, "srs");
            if (solid > 0f)
            {
                // Clamped the same way, a stronger mark can bring stagger damage down to zero but
                // never below.
                damage *= 1f - Mathf.Clamp01(solid);
            }
        }

        #endregion

        #region the guarding arm

        // while the local player's block is being decided, _guard holds the player so the
        // block power and parry bonus read inside it can be raised; the finalizer clears it
        [HarmonyPatch(typeof(Humanoid), "BlockAttack", typeof(HitData), typeof(Character))]
        [HarmonyPrefix]
        private static void GuardUp(Humanoid __instance)
        {
            // _guard is set only for the local player; for anyone else it is cleared to null, so
            // the block-power and parry postfixes act only inside the local player's block.
            _guard = On && __instance != null && __instance == Player.m_localPlayer ? Player.m_localPlayer : null;
        }

        [HarmonyPatch(typeof(Humanoid), "BlockAttack", typeof(HitData), typeof(Character))]
        [HarmonyPostfix]
        private static void GuardHeld(Humanoid __instance, bool __result)
        {
            // a block that held heals, at most once per short rest
            Player self = _guard;
            if (!__result || self == null || self != __instance || Time.time < _blockAt)
            {
                return;
            }
            float mended = Mark(self, "hob");
            if (mended > 0f)
            {
                // The rest is started only when a heal is actually given, so a block with no hob
                // mark uses up no cooldown.
                _blockAt = Time.time + BlockRest;
                self.Heal(mended, true);
            }
        }

        [HarmonyPatch(typeof(Humanoid), "BlockAttack", typeof(HitData), typeof(Character))]
        [HarmonyFinalizer]
        private static Exception GuardDown(Exception __exception)
        {
            // The finalizer runs even when BlockAttack throws, so _guard never leaks into a later
            // block power read outside a block.
            _guard = null;
            return __exception;
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetBlockPower), typeof(float))]
        [HarmonyPostfix]
        private static void HarderGuard(ref float __result)
        {
            if (_guard == null)
            {
                return;
            }
            float strength = Mark(_guard, "blk");
            if (strength > 0f)
            {
                __result *= 1f + strength;
            }
        }

        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyTimedBlockBonus))]
        [HarmonyPostfix]
        private static void SharperParry(ref float timedBlockBonus)
        {
            if (_guard == null)
            {
                return;
            }
            float tempo = Mark(_guard, "pry");
            if (tempo > 0f)
            {
                timedBlockBonus *= 1f + tempo;
            }
        }

        #endregion

        #region the fighting arts

        // a weapon counts as melee when its fit is unmarked or includes melee
        private static bool HoldsMelee(Humanoid who)
        {
            ItemDrop.ItemData weapon = who.GetCurrentWeapon();
            if (weapon == null || weapon.m_shared == null)
            {
                return false;
            }
            LootMarks.Fit worn = LootMarks.FitOf(weapon);
            return worn == LootMarks.Fit.None || (worn & LootMarks.Fit.Melee) != 0;
        }

        // a started melee attack runs the body's animator faster
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack), typeof(Character), typeof(bool))]
        [HarmonyPostfix]
        private static void QuickerSwing(Humanoid __instance, bool __result)
        {
            if (!__result || !On || BodyAnim == null || __instance == null
                || __instance != Player.m_localPlayer || !HoldsMelee(__instance))
            {
                return;
            }
            float quick = Mark(Player.m_localPlayer, "atk");
            if (quick <= 0f)
            {
                return;
            }
            Animator body = BodyAnim((Character)__instance);
            if (body != null)
            {
                // Speed is set, not multiplied, at the start of an attack, so it cannot build up
                // from one swing to the next.
                body.speed = 1f + quick;
            }
        }

        // the game sets the animator's speed again through its animation events, so the
        // mark is multiplied in each time that happens during an attack
        [HarmonyPatch(typeof(CharacterAnimEvent), "Speed")]
        [HarmonyPostfix]
        private static void QuickerBeat(Character ___m_character, Animator ___m_animator)
        {
            if (!On || ___m_animator == null || ___m_character == null
                || ___m_character != Player.m_localPlayer || !___m_character.InAttack())
            {
                return;
            }
            Humanoid self = ___m_character as Humanoid;
            if (self == null || !HoldsMelee(self))
            {
                return;
            }
            float quick = Mark(Player.m_localPlayer, "atk");
            if (quick > 0f)
            {
                // This multiplies the speed the game has just set, so the mark applies once to
                // each speed the game sets.
                ___m_animator.speed *= 1f + quick;
            }
        }

        // the bow's draw time is sampled on both sides of the update, and whatever it grew
        // by is grown further by the mark
        [HarmonyPatch(typeof(Player), "UpdateAttackBowDraw")]
        [HarmonyPrefix]
        private static void DrawBefore(float ___m_attackDrawTime, out float __state)
        {
            __state = ___m_attackDrawTime;
        }

        [HarmonyPatch(typeof(Player), "UpdateAttackBowDraw")]
        [HarmonyPostfix]
        private static void DrawAfter(Player __instance, ref float ___m_attackDrawTime, float __state)
        {
            // -1 cannot come from DrawBefore, but a negative draw time is still skipped.
            if (!On || __instance != Player.m_localPlayer || __state < 0f)
            {
                return;
            }
            float steady = Mark(__instance, "drw");
            if (steady <= 0f || ___m_attackDrawTime <= __state)
            {
                return;
            }
            // Only the growth in this update is scaled up. Example: drawn 0.40 to 0.45 with drw
            // 0.5 gives 0.45 + 0.05 x 0.5 = 0.475.
            ___m_attackDrawTime = ___m_attackDrawTime + (___m_attackDrawTime - __state) * steady;
        }

        // ...and a reloading weapon held by the local player loads faster
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetWeaponLoadingTime))]
        [HarmonyPostfix]
        private static void QuickerReload(ItemDrop.ItemData __instance, ref float __result)
        {
            Player self = Player.m_localPlayer;
            if (!On || self == null || __instance == null || __instance.m_shared == null
                || !__instance.m_shared.m_attack.m_requiresReload
                || __instance != self.GetCurrentWeapon())
            {
                return;
            }
            float steady = Mark(self, "drw");
            if (steady > 0f)
            {
                // Dividing rather than subtracting keeps the load time positive. Example: 2 s with
                // drw 0.5 becomes 2 / 1.5 = 1.33 s.
                __result /= 1f + steady;
            }
        }

        #endregion

        #region the archer rises

        // the launch velocity of the local player's own shot is scaled before the projectile
        // is set up
        [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
        [HarmonyPrefix]
        private static void SwifterArrow(Character owner, ref Vector3 velocity,
                                         ItemDrop.ItemData item, ItemDrop.ItemData ammo)
        {
            if (!On || !ArrowFlight.Shot(owner, item, ammo))
            {
                return;
            }
            float strength = Mark(Player.m_localPlayer, "avl");
            if (strength > 0f)
            {
                velocity = velocity * (1f + strength);
            }
        }

        // a spent arrow may be spared: a single copy of the ammo just used goes back into
        // the archer's inventory
        [HarmonyPatch(typeof(Attack), "UseAmmo")]
        [HarmonyPostfix]
        private static void SparedArrow(bool __result, Humanoid ___m_character,
                                        ItemDrop.ItemData ___m_weapon, ItemDrop.ItemData ___m_ammoItem)
        {
            if (!__result || !On || ___m_ammoItem == null || ___m_ammoItem.m_shared == null
                || !LocalBow(___m_character, ___m_weapon))
            {
                return;
            }
            if (___m_ammoItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo
                || !Roll(Mark(Player.m_localPlayer, "ams")))
            {
                return;
            }
            try
            {
                Inventory inventory = ___m_character.GetInventory();
                if (inventory == null)
                {
                    return;
                }
                // A single cloned, unequipped copy is added, so the stack or slot being used is
                // not touched.
                ItemDrop.ItemData spared = ___m_ammoItem.Clone();
                spared.m_stack = 1;
                spared.m_equipped = false;
                inventory.AddItem(spared);
            }
            catch (Exception ex)
            {
                Complain(ex);
            }
        }

        // Twin shot: the bow's burst is fired once more from inside its own firing, and the
        // second projectile is marked done so it is not treated as a fresh shot again
        [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
        [HarmonyPostfix]
        private static void TwinShot(Attack __instance, Humanoid ___m_character,
                                     ItemDrop.ItemData ___m_weapon)
        {
            if (_twin || !On || FireAgain == null || !LocalBow(___m_character, ___m_weapon))
            {
                return;
            }
            if (!Roll(Mark(Player.m_localPlayer, "twn")))
            {
                return;
            }

            // _twin is set before the refire so that this postfix, running again inside FireAgain,
            // returns at once instead of looping.
            _twin = true;
            try
            {
                FireAgain(__instance);
                GameObject second = ___m_weapon.m_lastProjectile;
                ArcheryShot made = second != null ? second.GetComponent<ArcheryShot>() : null;
                if (made != null)
                {
                    // The second projectile is taken as the weapon's last projectile just after
                    // the refire, and it is flagged done so it is not handled as a fresh shot
                    // again.
                    made.Done = true;
                }
            }
            catch (Exception ex)
            {
                Complain(ex);
            }
            finally
            {
                // Cleared in finally so that a throwing refire cannot leave twin shot switched off
                // for the rest of the session.
                _twin = false;
            }
        }

        private static bool LocalBow(Humanoid who, ItemDrop.ItemData weapon)
        {
            return who != null && who == Player.m_localPlayer && weapon != null
                   && weapon.m_shared != null
                   && weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow;
        }

        #endregion
    }
}
