/*
 * Runs three key-triggered powers for the local player while the held weapon's legend carries
 * allfather_gifts settings. Tick reads the keys and fires at most one gift per call through Try,
 * which checks the item's waking stage and that gift's cooldown before running it. The Eye marks
 * foes in range and applies a registered slow status effect, the Call spawns tamed warriors that a
 * coroutine removes later, and Ragnarok is a coroutine striking waves of lightning. The three
 * cooldown timestamps are static, so they are shared across weapons, and they reset when the local
 * player object is destroyed.
 */
using System.Collections;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    // Gungnir's gifts on their own keys: Odin's Eye marks and slows nearby foes, the Call summons
    // warriors for a while, and Ragnarok strikes waves of lightning around the bearer.
    [HarmonyPatch]
    internal static class OdinsGungnirGifts
    {
        /// <summary>
        /// May be null; KeyText shows a null entry as a dash.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> EyeKey;
        internal static ConfigEntry<KeyboardShortcut> CallKey;
        internal static ConfigEntry<KeyboardShortcut> StormKey;

        private const string SlowName = "MP_OdinsEyeSlow";

        /// <summary>
        /// Time.time values before which each gift refuses to fire; zero means ready.
        /// </summary>
        private static float _eyeReady;
        private static float _callReady;
        private static float _stormReady;
        private static SE_Stats _slow;
        /// <summary>
        /// Set on the first Slow call even when registration fails, so a failed registration is not
        /// retried and _slow stays null from then on.
        /// </summary>
        private static bool _slowMade;
        /// <summary>
        /// Eye puts this hash on its HitData so the target receives the status effect registered
        /// under SlowName.
        /// </summary>
        private static readonly int SlowHash = StringExtensionMethods.GetStableHashCode(SlowName);

        internal static string KeyText(ConfigEntry<KeyboardShortcut> entry)
        {
            // A null entry or one whose main key is None shows as "-"; otherwise LegendUse.Keys
            // formats the binding.
            return entry == null || entry.Value.MainKey == KeyCode.None ? "-" : LegendUse.Keys(entry);
        }

        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            // Nothing fires while the player is dead or while LegendKit.Busy reports the player
            // occupied.
            if (player == null || player.IsDead() || LegendKit.Busy(player)) { return; }
            ItemDrop.ItemData held = player.GetCurrentWeapon();
            Legend legend = held == null ? null : SupporterLegendaries.Of(held);
            // A weapon without a legend, or a legend lacking allfather_gifts settings, gives null
            // here and ends the tick.
            AllfatherGifts rule = LegendLibrary.StateOf<AllfatherGifts>(legend, AllfatherGiftsClass.Key);
            if (rule == null) { return; }
            try
            {
                // Because of the else-if chain, only one gift fires per tick; with several keys
                // down, Eye wins over Call and Call wins over Storm.
                if (HudLayout.Down(EyeKey))
                {
                    // Each gift passes its own waking stage number (2, 4, 5) for Try to check with
                    // LegendWaking.Opens.
                    Try(player, held, 2, ref _eyeReady, rule.EyeCooldown, () => Eye(player, rule));
                }
                else if (HudLayout.Down(CallKey))
                {
                    Try(player, held, 4, ref _callReady, rule.CallCooldown, () => Call(player, rule));
                }
                else if (HudLayout.Down(StormKey))
                {
                    // Try only starts the coroutine here, so the cooldown counts from the key
                    // press, not from the end of the waves.
                    Try(player, held, 5, ref _stormReady, rule.StormCooldown,
                        () => Supporters.Run(Ragnarok(player, held, rule)));
                }
            }
            catch (System.Exception e)
            {
                // An exception thrown by a gift is logged rather than escaping the tick; the
                // cooldown Try already set stays in place.
                LegendKit.Warn("the Allfather's gift failed", e);
            }
        }

        private static void Try(Player player, ItemDrop.ItemData held, int stage, ref float ready, float cooldown, System.Action act)
        {
            if (!LegendWaking.Opens(held, stage)) { LegendKit.Say(player, "legend_odins_gungnir_gift_asleep"); return; }
            // The cooldown message rounds the remaining seconds up, so 0.2 s left reads as 1.
            if (Time.time < ready) { LegendKit.Say(player, "legend_odins_gungnir_gift_rest", Mathf.CeilToInt(ready - Time.time)); return; }
            // The cooldown is stamped before the action runs: Eye used at Time.time 100 with a 60
            // s cooldown is ready again at 160.
            ready = Time.time + cooldown;
            act();
        }

        private static bool Foe(Player player, Character who)
        {
            // Other players are checked against CysaRa.Api.PowerApi.CanHit, all other characters
            // against LegendPowers.Foe.
            return who.IsPlayer() ? CysaRa.Api.PowerApi.CanHit(player, who, true) : LegendPowers.Foe(player, who);
        }

        private static void Show(string name, Vector3 at, float scale, Color tint, float glow, FxNear near)
        {
            // A null result from LegendFx.Show skips the tint.
            GameObject fx = LegendFx.Show(name, at, Quaternion.identity, scale, 2.5f, near);
            if (fx != null) { LegendKit.Drench(fx, tint, glow); }
        }

        // Odin's Eye - while you look through it nothing can hide from the spear.
        private static void Eye(Player player, AllfatherGifts rule)
        {
            // Effects and sound sit 2.2 units above the player's centre point.
            Vector3 head = player.GetCenterPoint() + Vector3.up * 2.2f;
            Show("fx_redlightning_burst", head, 2.6f, rule.Tint, 3.5f, FxNear.Push);
            Show("fx_Lightning", player.transform.position, 1.8f, rule.Tint, 3f, FxNear.Ground);
            OdinsTwinBlades.Show("sfx_lightning_hit", head);
            // Base and grown values are set equal, so Mark gets the same duration and range either
            // way.
            WolfSight sight = new WolfSight { Lasts = rule.EyeLasts, GrownLasts = rule.EyeLasts,
                Most = 24, GrownMost = 24, Range = rule.EyeRange, GrownRange = rule.EyeRange,
                Tint = rule.Tint, Glow = 2.4f, Look = "" };
            // Called before the loop so the status effect is registered, or its duration and
            // strength refreshed, before any target is hit.
            SE_Stats slow = Slow(rule);
            int marked = 0;
            foreach (Character body in Character.GetAllCharacters())
            {
                if (body == null || body == player || body.IsDead()) { continue; }
                // Distance is measured in 3D from the player's position, so height counts toward
                // EyeRange.
                if (Vector3.Distance(body.transform.position, player.transform.position) > rule.EyeRange) { continue; }
                if (!Foe(player, body)) { continue; }
                AllarixUlfhednar.Mark(player, body, sight, null);
                if (slow != null)
                {
                    // The hit sets no damage, only the slow's hash, so it delivers the status
                    // effect without harming the target.
                    HitData hit = new HitData();
                    hit.m_statusEffectHash = SlowHash;
                    hit.m_point = body.GetCenterPoint();
                    hit.m_dir = Vector3.zero;
                    hit.m_hitType = HitData.HitType.PlayerHit;
                    hit.SetAttacker(player);
                    body.Damage(hit);
                }
                marked++;
            }
            // marked counts every foe marked, whether or not the slow could be applied.
            LegendKit.Shout(player, "legend_odins_gungnir_eye_loosed", marked);
        }

        // One registration per run; every later Eye refreshes the slow's duration and strength.
        private static SE_Stats Slow(AllfatherGifts rule)
        {
            // Later calls overwrite ttl and speed on the one shared effect, so the newest Eye's
            // settings apply; if the first registration failed, they return null and Eye only
            // marks.
            if (_slowMade) { if (_slow != null) { _slow.m_ttl = rule.EyeLasts; _slow.m_speedModifier = -rule.EyeSlow; } return _slow; }
            _slowMade = true;
            SE_Stats effect = ScriptableObject.CreateInstance<SE_Stats>();
            effect.name = SlowName;
            effect.m_name = Loc.Token("legend_odins_gungnir_eye_slow");
            effect.m_ttl = rule.EyeLasts;
            effect.m_speedModifier = -rule.EyeSlow;
            // Borrows the Tared status effect's icon when the ObjectDB holds it; IconVariants may
            // supply another icon keyed by SlowName.
            StatusEffect tared = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect("Tared".GetStableHashCode()) : null;
            effect.m_icon = tared == null ? null : (IconVariants.For(effect.name, tared.m_icon) ?? tared.m_icon);
            if (!ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, false)))
            {
                Plugin.Log.LogWarning("Supporter legendaries: Odin's Eye could not add its slow, so it only marks.");
                return null;
            }
            // The effect is also added directly to the live ObjectDB list, guarded by Contains so
            // a repeated add does not duplicate it.
            if (ObjectDB.instance != null && ObjectDB.instance.m_StatusEffects != null
                && !ObjectDB.instance.m_StatusEffects.Contains(effect))
            {
                ObjectDB.instance.m_StatusEffects.Add(effect);
            }
            _slow = effect;
            return _slow;
        }

        // The Call of the Furs - the spear speaks and his warriors answer.
        private static void Call(Player player, AllfatherGifts rule)
        {
            // The prefab must exist and carry a Character; otherwise the Call says so and spawns
            // nothing, although Try has already started the cooldown.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(rule.Warrior) : null;
            if (prefab == null || prefab.GetComponent<Character>() == null)
            {
                LegendKit.Say(player, "legend_odins_gungnir_call_none");
                return;
            }
            Vector3 feet = player.transform.position;
            Vector3 face = JarlPowers.Flat(player.transform.forward, Vector3.forward);
            Vector3 side = Vector3.Cross(Vector3.up, face).normalized;
            int called = 0;
            for (int at = 0; at < rule.Warriors; at++)
            {
                // Warriors alternate sides and step outward in pairs: indices 0 and 1 stand 1.8
                // units right and left, 2 and 3 stand 3.6 units, all 0.6 units ahead.
                float spread = at % 2 == 0 ? 1.8f : -1.8f;
                Vector3 spot = LegendKit.Ground(feet + side * (spread * (1 + at / 2)) + face * 0.6f) + Vector3.up * 0.1f;
                GameObject body = Object.Instantiate(prefab, spot, Quaternion.LookRotation(face));
                Character warrior = body != null ? body.GetComponent<Character>() : null;
                ZNetView net = body != null ? body.GetComponent<ZNetView>() : null;
                // A spawned object lacking a Character or a valid ZNetView is destroyed and
                // skipped, so called can end below Warriors.
                if (warrior == null || net == null || !net.IsValid()) { if (body != null) { Object.Destroy(body); } continue; }
                // A non-persistent ZDO keeps the warrior from being saved with the world.
                net.GetZDO().Persistent = false;
                CharacterDrop drops = body.GetComponent<CharacterDrop>();
                // Removing CharacterDrop keeps the warrior from dropping loot when it dies.
                if (drops != null) { Object.Destroy(drops); }
                warrior.SetTamed(true);
                MonsterAI ai = body.GetComponent<MonsterAI>();
                // A flee threshold of zero keeps the warrior fighting at low health.
                if (ai != null) { ai.SetFollowTarget(player.gameObject); ai.m_fleeIfLowHealth = 0f; }
                LegendKit.Drench(body, rule.Tint, 1.6f);
                Show("fx_Lightning", spot, 1.2f, rule.Tint, 3f, FxNear.Ground);
                Show("vfx_ghost_death", spot + Vector3.up, 1.4f, rule.Tint, 3f, FxNear.Push);
                // Each warrior gets its own Fade coroutine that removes it after WarriorLife
                // seconds.
                Supporters.Run(Fade(warrior, rule));
                called++;
            }
            OdinsTwinBlades.Show("sfx_lightning_hit", feet);
            LegendKit.Shout(player, "legend_odins_gungnir_call_loosed", called);
        }

        private static IEnumerator Fade(Character body, AllfatherGifts rule)
        {
            yield return new WaitForSeconds(rule.WarriorLife);
            // A warrior destroyed during the wait is already gone, so the coroutine stops.
            if (body == null) { yield break; }
            ZNetView net = body.GetComponent<ZNetView>();
            // Only the ZNetView owner destroys the warrior through ZNetScene; if another peer owns
            // it, the warrior is left in place.
            if (net == null || !net.IsValid() || !net.IsOwner()) { yield break; }
            Show("vfx_ghost_death", body.GetCenterPoint(), 1.4f, rule.Tint, 3f, FxNear.Push);
            ZNetScene.instance.Destroy(body.gameObject);
        }

        // Ragnarok - waves of lightning strike around the spot where it was called.
        private static IEnumerator Ragnarok(Player player, ItemDrop.ItemData held, AllfatherGifts rule)
        {
            // Captured once at the start; moving afterwards shifts neither the bolts nor the
            // damage radius.
            Vector3 feet = player.transform.position;
            LegendKit.Shout(player, "legend_odins_gungnir_storm_planted");
            Show("fx_Lightning", feet, 2f, rule.Tint, 3.5f, FxNear.Ground);
            OdinsTwinBlades.Show("fx_eikthyr_stomp", feet);
            yield return new WaitForSeconds(rule.StormDelay);
            for (int wave = 0; wave < rule.StormWaves; wave++)
            {
                // Stops between waves if the player dies or is destroyed while waiting.
                if (player == null || player.IsDead()) { yield break; }
                // Even-numbered waves use Tint and odd-numbered waves use Red, so three waves go
                // Tint, Red, Tint.
                Color bolt = wave % 2 == 0 ? rule.Tint : rule.Red;
                // Three visual bolts per wave when LegendFx.Level is 0 and seven otherwise; the
                // bolts are effects only, and damage comes from the radius check below.
                for (int strike = LegendFx.Level == 0 ? 3 : 7, at = 0; at < strike; at++)
                {
                    Vector2 rand = Random.insideUnitCircle * rule.StormRadius;
                    Show("fx_Lightning", LegendKit.Ground(feet + new Vector3(rand.x, 0f, rand.y)), 1.3f, bolt, 3.5f, FxNear.Push);
                }
                Show("fx_redlightning_burst", feet + Vector3.up, 2.4f, bolt, 3.5f, FxNear.Push);
                OdinsTwinBlades.Show("sfx_lightning_hit", feet);
                if (GameCamera.instance != null) { GameCamera.instance.AddShake(feet, 40f, 2f, false); }
                // Every foe within StormRadius of the starting spot is hit on each wave, so a foe
                // that stays put takes StormWaves hits.
                foreach (Character body in Character.GetAllCharacters())
                {
                    if (body == null || body == player || body.IsDead()) { continue; }
                    if (Vector3.Distance(body.transform.position, feet) > rule.StormRadius) { continue; }
                    if (!Foe(player, body)) { continue; }
                    bool other = body.IsPlayer();
                    Vector3 away = body.transform.position - feet; away.y = 0f;
                    HitData hit = new HitData();
                    // Damage is a Roll of the held weapon scaled by StormShare and halved for
                    // players; push force is likewise 30 for players and 60 otherwise.
                    hit.m_damage = JarlPowers.Of(HitData.DamageType.Lightning, OdinsTwinBlades.Roll(player, held, rule.StormShare) * (other ? 0.5f : 1f));
                    hit.m_pushForce = other ? 30f : 60f;
                    hit.m_staggerMultiplier = 1f;
                    // The strike cannot be blocked but can be dodged.
                    hit.m_blockable = false;
                    hit.m_dodgeable = true;
                    hit.m_hitType = HitData.HitType.PlayerHit;
                    hit.m_point = body.GetCenterPoint();
                    // A foe standing almost on the centre is pushed along the player's facing
                    // instead of along a near-zero vector.
                    hit.m_dir = away.sqrMagnitude < 0.01f ? player.transform.forward : away.normalized;
                    hit.m_skill = Skills.SkillType.Spears;
                    hit.SetAttacker(player);
                    body.Damage(hit);
                }
                // Waves are 0.6 s apart, so with the defaults the last wave lands 1.5 + 2 × 0.6 =
                // 2.7 s after the press.
                yield return new WaitForSeconds(0.6f);
            }
        }

        [HarmonyPatch(typeof(Player), "OnDestroy")]
        [HarmonyPrefix]
        private static void Leaving(Player __instance)
        {
            // Only the local player's teardown clears the cooldowns, so the next character starts
            // with all three gifts ready; the registered slow is kept.
            if (__instance != null && __instance == Player.m_localPlayer) { _eyeReady = 0f; _callReady = 0f; _stormReady = 0f; }
        }
    }
}
