using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The rune words' powers. Hits the local player lands are counted in a postfix on
    /// Character.Damage; each word then acts on a hit, a kill, a block, a wound or a timer.
    /// </summary>
    [HarmonyPatch]
    internal static class LootRunesPowers
    {
        // Every sixth and every eighth landed hit.
        private const int BoltEvery = 6;
        private const int SunEvery = 8;

        // Wildhunt
        private const float SwiftFor = 6f;
        private const float SwiftBy = 1.3f;

        // Fenrir
        private const float HowlWait = 12f;
        private const float HowlReach = 10f;

        // Rimewall
        private const float NovaWait = 5f;
        private const float NovaReach = 6f;

        // Hearthward
        private const float WardFor = 8f;
        private const float WardWait = 30f;

        // Mending
        private const float PulseEvery = 10f;
        private const float PulseReach = 12f;

        // Valhalla
        private const float FallenWait = 600f;

        /// <summary>
        /// Counts hits across all enemies and is never reset, so the cadence carries over from one
        /// target to the next.
        /// </summary>
        private static int _hits;
        /// <summary>
        /// This is set while this class's own follow-up damage is dealt, so the postfix ignores it.
        /// </summary>
        private static bool _striking;
        private static float _swiftUntil;
        private static float _howlAt;
        private static float _novaAt;
        private static float _wardUntil;
        // What the ward can still soak before it is spent.
        private static float _wardLeft;
        private static float _wardAt;
        private static float _pulseAt;
        private static float _fallenAt;
        /// <summary>
        /// Once set, every later failure is swallowed without logging.
        /// </summary>
        private static bool _failed;

        private static readonly AccessTools.FieldRef<SEMan, Character> Bearer =
            SafeAccess.FieldRef<SEMan, Character>("m_character");
        private static readonly List<Character> Near = new List<Character>(16);
        private static readonly List<Player> Friends = new List<Player>(8);
        // Recently fallen enemies, so a kill seen twice is handled once.
        private static readonly List<Character> Fallen = new List<Character>(8);

        private static void Told(System.Exception ex)
        {
            if (_failed) return;
            _failed = true;
            Plugin.Log.LogWarning("Rune words: a word power tripped up and was skipped. This is only logged once. " + ex.Message);
        }

        private static void Fx(string name, Vector3 at, float scale, FxNear near)
        {
            try { LegendFx.Show(name, at, Quaternion.identity, scale, 4f, near); }
            catch (System.Exception ex) { Told(ex); }
        }

        // A share of the weapon's own damage, never less than least.
        private static float Bite(ItemDrop.ItemData item, float share, float least)
        {
            float dealt = 0f;
            try { dealt = item.GetDamage().GetTotalDamage(); } catch (System.Exception) { dealt = 0f; }
            return Mathf.Max(least, dealt * share);
        }

        /// <summary>Counts a fallen enemy once, whether it fell on a hit that was seen or on one
        /// that <see cref="LegendSlain"/> was asked to watch out for.</summary>
        private static bool Counted(Character who)
        {
            // Destroyed enemies compare equal to null in Unity, so they are dropped before the
            // lookup.
            Fallen.RemoveAll(delegate (Character gone) { return gone == null; });
            if (Fallen.Contains(who)) return true;
            Fallen.Add(who);
            // Only the eight latest kills are kept, with the oldest evicted first.
            if (Fallen.Count > 8) Fallen.RemoveAt(0);
            return false;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static void Landed(Character __instance, HitData hit)
        {
            // Damage dealt to players never counts, so only hits on creatures advance the counter.
            if (_striking || __instance == null || hit == null || __instance.IsPlayer() || !LootRunes.On) return;

            Player local = Player.m_localPlayer;
            if (local == null || !GameAccess.ByLocal(hit, local) || !LootRunes.Speaks(local, null)) return;

            ItemDrop.ItemData weapon = local.GetCurrentWeapon();
            if (weapon?.m_shared == null) return;

            // The follow-up strikes below land through Character.Damage too; this keeps them from
            // counting as hits of their own.
            _striking = true;
            try
            {
                _hits++;

                Vector3 center = __instance.GetCenterPoint();

                // Odin's bolt: every sixth hit, lightning on the struck enemy.
                if (LootRunes.Speaks(local, "victory") && _hits % BoltEvery == 0 && !__instance.IsDead())
                {
                    Fx("fx_Lightning", __instance.transform.position, 1f, FxNear.Ground);
                    Fx("fx_chainlightning_hit", center, 1f, FxNear.Push);

                    OdinsTwinBlades.Strike(local, weapon, __instance,
                        LegendKit.Bite(HitData.DamageType.Lightning, Bite(weapon, 0.3f, 12f)), 0f, Vector3.zero);
                }

                // Freyr's sun: every eighth hit, a burst of fire around the struck enemy.
                if (LootRunes.Speaks(local, "dawn") && _hits % SunEvery == 0)
                {
                    Fx("fx_fireball_staff_explosion", center, 1f, FxNear.Push);
                    OdinsTwinBlades.Sphere(local, weapon,
                        LegendKit.Bite(HitData.DamageType.Fire, Bite(weapon, 0.25f, 10f)), center, 4f, 10f, Vector3.zero, Near);
                }

                // The kill: at once if this hit was fatal, else when the enemy falls later;
                // Counted keeps the two to one set of effects.
                if (__instance.GetHealth() <= 0f)
                {
                    if (!Counted(__instance)) Killed(local, weapon, __instance);
                    // The return skips registering for a later death; the finally still clears the
                    // flag.
                    return;
                }

                // Each surviving hit registers again under the same key.
                Character marked = __instance;
                LegendSlain.When(__instance, "runes", delegate (Character fallen, Vector3 at)
                {
                    if (!Counted(marked)) Killed(local, weapon, marked);
                });
            }
            catch (System.Exception ex) { Told(ex); }
            finally { _striking = false; }
        }

        // What a kill brings: haste and the Howl.
        private static void Killed(Player local, ItemDrop.ItemData weapon, Character victim)
        {
            float now = Time.time;

            // The wild Hunt: haste for the next stretch, after a kill.
            if (LootRunes.Speaks(local, "wildhunt"))
            {
                _swiftUntil = now + SwiftFor;
                Fx("fx_summon_spirit_spawn", local.transform.position, 0.6f, FxNear.Ground);
            }

            // Fenrir's Howl: staggers what is near, bosses aside.
            if (LootRunes.Speaks(local, "fenrir") && now >= _howlAt)
            {
                _howlAt = now + HowlWait;

                Vector3 spot = local.transform.position;
                Fx("sfx_fenring_howl", spot, 1f, FxNear.Ground);
                Fx("vfx_lox_groundslam", spot, 0.7f, FxNear.Ground);

                OdinsTwinBlades.Around(local, spot, HowlReach, Near);
                foreach (Character c in Near)
                {
                    if (c == null || c == victim || c.IsBoss()) continue;
                    Vector3 away = c.transform.position - spot;
                    away.y = 0f;
                    // An enemy standing on the caster's spot is pushed along the caster's facing,
                    // which avoids normalizing a zero vector.
                    c.Stagger(away.sqrMagnitude < 0.01f ? local.transform.forward : away.normalized);
                }
            }
        }

        // ---- haste while the Hunt runs -----------------------------------------------------------

        [HarmonyPostfix]
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ApplyStatusEffectSpeedMods))]
        private static void Swift(SEMan __instance, ref float speed)
        {
            // Time.time starts at 0 and _swiftUntil at 0, so there is no haste until the first
            // kill.
            if (Time.time >= _swiftUntil || Bearer == null || __instance == null) return;

            Player local = Player.m_localPlayer;
            if (local == null || Bearer(__instance) != local) return;

            speed *= SwiftBy;
        }

        // ---- the warded wearer ---------------------------------------------------------------------

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
        private static void Shielded(Character __instance, HitData hit)
        {
            Player local = Player.m_localPlayer;
            if (local == null || __instance != local || hit == null || !LootRunes.On || local.IsDead()) return;

            try
            {
                // The damage is scaled by the game's local taken rate so that the ward and the
                // death save compare against what will actually land.
                float incoming = hit.GetTotalDamage() * Game.m_localDamgeTakenRate;
                if (incoming <= 0.1f) return;

                float now = Time.time;

                // The ward soaks what it can of the blow, spent against its own reserve.
                if (_wardLeft > 0f && now < _wardUntil && LootRunes.Speaks(local, "hearthward"))
                {
                    float spent = Mathf.Min(_wardLeft, incoming);
                    _wardLeft -= spent;
                    // Scales the whole hit by the part left after the ward; for example 40
                    // incoming against 25 left gives a factor of 15/40.
                    hit.ApplyModifier((incoming - spent) / incoming);
                    incoming -= spent;
                    Fx("vfx_HitSparks", local.GetCenterPoint(), 0.6f, FxNear.Push);
                }

                // Valhalla: once in a while, a blow that would kill leaves one point of health.
                float health = local.GetHealth();
                // Health above 1 is required, since at 1 or below the save could not leave one
                // point.
                if (incoming >= health && health > 1f && now >= _fallenAt && LootRunes.Speaks(local, "valhalla"))
                {
                    _fallenAt = now + FallenWait;

                    // Scales the hit so that health minus 1 lands, leaving one point.
                    hit.ApplyModifier(Mathf.Max(0f, health - 1f) / incoming);
                    Fx("fx_GP_Activation", local.transform.position, 1f, FxNear.Ground);
                    local.Message(MessageHud.MessageType.Center, Loc.T("lrune_w_valhalla_fired"));
                }
            }
            catch (System.Exception ex) { Told(ex); }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
        private static void Hurt(Character __instance, HitData hit)
        {
            Player local = Player.m_localPlayer;
            if (local == null || __instance != local || hit == null || !LootRunes.On || local.IsDead()) return;

            float now = Time.time;
            // The ward starts only from a single hit of at least 15 percent of max health, and at
            // most once per 30 seconds; its reserve is a quarter of max health.
            if (now < _wardAt || hit.GetTotalDamage() < local.GetMaxHealth() * 0.15f || !LootRunes.Speaks(local, "hearthward")) return;

            _wardAt = now + WardWait;
            _wardUntil = now + WardFor;
            _wardLeft = local.GetMaxHealth() * 0.25f;

            Fx("fx_DvergerMage_Support_start", local.transform.position, 1f, FxNear.Ground);
            local.Message(MessageHud.MessageType.TopLeft, Loc.T("lrune_w_hearthward_fired"));
        }

        // ---- the frost nova behind a block -------------------------------------------------------

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
        private static void Blocked(Humanoid __instance, Character attacker, bool __result)
        {
            Player local = Player.m_localPlayer;
            if (!__result || local == null || __instance != local || attacker == null || !LootRunes.On) return;

            float now = Time.time;
            if (now < _novaAt || !LootRunes.Speaks(local, "rimewall")) return;
            // The cooldown is set before the equipment checks, so a block with nothing usable
            // still spends it.
            _novaAt = now + NovaWait;

            ItemDrop.ItemData shield = local.LeftItem;
            // The shield if one is held, else the current weapon.
            if (shield?.m_shared == null || shield.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield)
                shield = local.GetCurrentWeapon();
            if (shield?.m_shared == null) return;

            // The nova's own hits land through Character.Damage; keep them from counting as hits.
            _striking = true;
            try
            {
                // Half the block power, never less than 15.
                float power = 15f;
                // Falls back to 15 if the block power cannot be read.
                try { power = Mathf.Max(15f, shield.GetBaseBlockPower() * 0.5f); } catch (System.Exception) { power = 15f; }

                Vector3 where = local.transform.position;
                Fx("fx_fenring_icenova", where, 1f, FxNear.Ground);
                OdinsTwinBlades.Sphere(local, shield, LegendKit.Bite(HitData.DamageType.Frost, power),
                    where + Vector3.up, NovaReach, 20f, Vector3.zero, Near);
            }
            catch (System.Exception ex) { Told(ex); }
            finally { _striking = false; }
        }

        // ---- the mender's pulse: heals the wounded players nearby ---------------------------------

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        private static void Pulse(Player __instance)
        {
            if (__instance != Player.m_localPlayer || __instance == null) return;

            float now = Time.time;
            if (now < _pulseAt) return;
            // The timer advances even when the word is absent or the player is dead, so the pulse
            // stays on a fixed ten-second beat.
            _pulseAt = now + PulseEvery;

            if (!LootRunes.On || __instance.IsDead() || !LootRunes.Speaks(__instance, "mending")) return;

            try
            {
                // Cleared first, so no player from an earlier pulse is left in the list.
                Friends.Clear();
                Player.GetPlayersInRange(__instance.transform.position, PulseReach, Friends);

                bool any = false;
                foreach (Player friend in Friends)
                {
                    if (friend == null || friend.IsDead()) continue;
                    // Players within half a point of full health are skipped, and only a heal
                    // actually given shows the effect.
                    if (friend.GetHealth() >= friend.GetMaxHealth() - 0.5f) continue;

                    // Heals 4 percent of max health plus 2; at 100 max health that is 6.
                    friend.Heal(friend.GetMaxHealth() * 0.04f + 2f, true);
                    any = true;
                }

                if (any) Fx("vfx_Potion_health_medium", __instance.transform.position, 1f, FxNear.Ground);
            }
            catch (System.Exception ex) { Told(ex); }
        }
    }
}
