using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Makes the earned guardian power passive. While the feature is on, a weakened copy of the
    /// power's numbers is worn whenever the real power is not active. The power key can
    /// optionally still buy a short burst.
    /// </summary>
    [HarmonyPatch]
    internal static class PassivePowers
    {
        /// <summary>Turns the passive powers on.</summary>
        internal static Synced<bool> Enabled;

        /// <summary>How much of the numbers each passive keeps, clamped to 0.05 to 1.0 (25% when unset).</summary>
        internal static Synced<float> Strength;

        /// <summary>Lets the power key start a short burst of the real power while passives are on.</summary>
        internal static Synced<bool> Burst;

        /// <summary>How long the burst runs, in seconds, clamped to 5 to 300 (30 when unset).</summary>
        internal static Synced<int> BurstSeconds;

        private const string Prefix = "MP_Passive_";
        private const float CheckEvery = 1f;

        /// <summary>How close a dead replay boss has to lie for its death to reset the power cooldown.</summary>
        private const float BossReach = 60f;

        /// <summary>The shortest cooldown a burst leaves on the key.</summary>
        private const float LeastCooldown = 60f;

        /// <summary>Extra sail force from the wind power's passive at full strength.</summary>
        private const float SailAt100 = 0.5f;

        private static float _next;
        private static string _told;

        /// <summary>The current passive strength.</summary>
        internal static float Share { get { return Scale; } }

        internal static bool On { get { return Enabled != null && Enabled.Value; } }
        private static bool BurstOn { get { return Burst != null && Burst.Value; } }

        /// <summary>Null where the field cannot be found.</summary>
        private static readonly AccessTools.FieldRef<StatusEffect, int> CachedHash =
            SafeAccess.FieldRef<StatusEffect, int>("m_nameHash");
        private static readonly AccessTools.FieldRef<Player, float> Cooldown =
            SafeAccess.FieldRef<Player, float>("m_guardianPowerCooldown");
        private static readonly AccessTools.FieldRef<SEMan, Character> SemanCharacter =
            SafeAccess.FieldRef<SEMan, Character>("m_character");
        private static float Scale
        {
            // With no setting, the strength falls back to 0.25. Any configured value is clamped,
            // so a weakening share is never zero or above full.
            get { return Strength == null ? 0.25f : Mathf.Clamp(Strength.Value, 0.05f, 1f); }
        }
        private static int Seconds
        {
            get { return BurstSeconds == null ? 30 : Mathf.Clamp(BurstSeconds.Value, 5, 300); }
        }

        /// <summary>The replay bosses, by prefab name.</summary>
        private static readonly HashSet<string> ReplayBosses =
            new HashSet<string>(StringComparer.Ordinal)
            {
                "MP_Mosskin", "MP_Vordr", "MP_Gravejarl", "MP_RedOne",
                "MP_Ulfarr", "MP_Bokr", "MP_Thogn", "MP_Hraevengr"
            };

        private static readonly HashSet<string> Refused =
            new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Dead bosses already credited, by instance id, so a body still lying nearby
        /// does not reset the cooldown twice. Cleared once it grows past 64 entries.</summary>
        private static readonly HashSet<int> Credited = new HashSet<int>();
        private static float _selfAt = -10f;
        private static float _worn = -1f;

        private static readonly Dictionary<string, float> BuiltAt =
            new Dictionary<string, float>(StringComparer.Ordinal);

        /// <summary>
        /// The passive copy of a power, built from the power's SE_Stats and rebuilt when the
        /// strength changes. The copy has no duration, cooldown, category, attributes, effects or
        /// messages. A power that is not an SE_Stats gets no passive.
        /// </summary>
        private static StatusEffect Passive(string power)
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || string.IsNullOrEmpty(power)) { return null; }

            string want = Prefix + power;
            StatusEffect existing = db.GetStatusEffect(StringExtensionMethods.GetStableHashCode(want));
            float scale = Scale;
            float built;
            // The cached copy is reused only while the strength matches the strength it was built
            // at. A strength change forces a rebuild.
            if (existing != null && BuiltAt.TryGetValue(want, out built) && Mathf.Approximately(built, scale))
            {
                return existing;
            }
            // The stale copy is taken out of ObjectDB before the new one is added, so a lookup by
            // the same name hash cannot find two entries.
            if (existing != null)
            {
                db.m_StatusEffects.Remove(existing);
                UnityEngine.Object.Destroy(existing);
            }

            SE_Stats source = db.GetStatusEffect(StringExtensionMethods.GetStableHashCode(power)) as SE_Stats;
            if (source == null || CachedHash == null)
            {
                // Each refused power is logged only once, however often the one-second check asks
                // for it.
                if (Refused.Add(power))
                {
                    Plugin.Log.LogWarning("Passive boss powers: " + power
                        + " is not a power made of plain numbers, so it has no passive side and only"
                        + " works on the power key as the game made it.");
                }
                return null;
            }

            SE_Stats clone = UnityEngine.Object.Instantiate(source);
            clone.name = want;
            // The cached hash is zeroed so that it is worked out again from the new name.
            // Otherwise the copy would answer to the source power's hash.
            CachedHash(clone) = 0;
            clone.m_ttl = 0f;
            clone.m_cooldown = 0f;
            clone.m_category = "";
            clone.m_attributes = StatusEffect.StatusAttribute.None;
            clone.m_startEffects = new EffectList();
            clone.m_stopEffects = new EffectList();
            clone.m_startMessage = "";
            clone.m_stopMessage = "";
            clone.m_repeatMessage = "";
            clone.m_flashIcon = false;
            Weaken(clone, scale);
            db.m_StatusEffects.Add(clone);
            BuiltAt[want] = scale;
            Plugin.Log.LogInfo("Passive boss powers: " + power + " has a passive side now, at "
                               + Mathf.RoundToInt(scale * 100f) + "% of its strength.");
            return clone;
        }

        /// <summary>
        /// Zero the up-front, over-time, per-tick and stamina drain values, pull regen and damage
        /// multipliers toward 1, scale modifiers and flat bonuses by the strength, and step the
        /// damage resistances down one or two ranks at lower strengths.
        /// </summary>
        private static void Weaken(SE_Stats se, float scale)
        {
            // DeclaredOnly keeps the scan to fields declared on SE_Stats itself, so fields
            // inherited from StatusEffect such as m_ttl and m_cooldown are not touched here.
            const BindingFlags inspect = BindingFlags.Public | BindingFlags.DeclaredOnly | BindingFlags.Instance;
            int steps;
            foreach (FieldInfo field in typeof(SE_Stats).GetFields(inspect))
            {
                if (field.FieldType != typeof(float)) { continue; }
                float value = (float)field.GetValue(se);
                string name = field.Name;

                // One-off and ticking amounts are zeroed outright instead of being scaled, because
                // the passive never expires and they would keep repeating.
                if (name.EndsWith("UpFront", StringComparison.Ordinal)
                    || name.EndsWith("OverTime", StringComparison.Ordinal)
                    || name.EndsWith("PerTick", StringComparison.Ordinal)
                    || name == "m_staminaDrainPerSec")
                {
                    field.SetValue(se, 0f);
                }
                else if (name == "m_healthRegenMultiplier"
                         || name == "m_staminaRegenMultiplier"
                         || name == "m_eitrRegenMultiplier"
                         || name == "m_damageModifier")
                {
                    // Multipliers are pulled toward 1 rather than toward 0, so a power keeps its
                    // direction. At 0.25 a regen multiplier of 1.4 becomes 1.1, and 0.6 becomes
                    // 0.9.
                    field.SetValue(se, 1f + (value - 1f) * scale);
                }
                else if (name.EndsWith("Modifier", StringComparison.Ordinal)
                         || name == "m_skillLevelModifier2")
                {
                    field.SetValue(se, value * scale);
                }
                else if (name == "m_addArmor" || name == "m_armorMultiplier"
                         || name == "m_addMaxCarryWeight" || name == "m_blockStaminaUseFlatValue")
                {
                    field.SetValue(se, value * scale);
                }
                else if (name == "m_timedBlockBonus" && value > 1f)
                {
                    // Only a bonus above 1 is pulled toward 1. At 0.25 a value of 3 becomes 1.5.
                    field.SetValue(se, 1f + (value - 1f) * scale);
                }
            }

            se.m_percentigeDamageModifiers.Modify(scale);
            se.m_jumpModifier *= scale;

            // Resistance steps by strength: 0.75 and above keeps the ranks, 0.35 up to 0.75 drops
            // one rank, below 0.35 drops two. At 0.25 an Immune entry becomes Resistant and a
            // Resistant one becomes Normal.
            steps = scale >= 0.75f ? 0 : scale >= 0.35f ? 1 : 2;
            if (se.m_mods != null && steps > 0)
            {
                List<HitData.DamageModPair> weakened = new List<HitData.DamageModPair>(se.m_mods.Count);
                foreach (HitData.DamageModPair mod in se.m_mods)
                {
                    HitData.DamageModPair pair = mod;
                    for (int i = 0; i < steps; i++) { pair.m_modifier = StepDown(pair.m_modifier); }
                    // An entry that has fallen to Normal is dropped from the list, because it
                    // would change nothing.
                    if (pair.m_modifier != HitData.DamageModifier.Normal) { weakened.Add(pair); }
                }
                se.m_mods = weakened;
            }
        }

        private static HitData.DamageModifier StepDown(HitData.DamageModifier mod)
        {
            switch (mod)
            {
                case HitData.DamageModifier.Immune: return HitData.DamageModifier.VeryResistant;
                case HitData.DamageModifier.VeryResistant: return HitData.DamageModifier.Resistant;
                case HitData.DamageModifier.Resistant: return HitData.DamageModifier.SlightlyResistant;
                case HitData.DamageModifier.SlightlyResistant: return HitData.DamageModifier.Normal;
                default: return mod;
            }
        }

        private static void ClearAll(SEMan seman, int keep)
        {
            List<StatusEffect> all = seman.GetStatusEffects();
            // Entries are walked backwards because RemoveStatusEffect can shrink the list being
            // read.
            for (int i = all.Count - 1; i >= 0; i--)
            {
                StatusEffect se = all[i];
                // Only this mod's passives, marked by Prefix, are touched. The player's other
                // status effects are left alone.
                if (se == null || se.name == null || !se.name.StartsWith(Prefix, StringComparison.Ordinal)) { continue; }
                if (se.NameHash() != keep) { seman.RemoveStatusEffect(se.NameHash(), true); }
            }
        }

        /// <summary>Checks the local player once a second.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "Update")]
        private static void KeepItOn(Player __instance)
        {
            // The throttle is shared across all players but only the local player gets past the
            // check, so it works as a once-a-second timer.
            if (__instance == null || __instance != Player.m_localPlayer || Time.time < _next) { return; }
            _next = Time.time + CheckEvery;

            try { Tend(__instance); }
            catch (Exception ex)
            {
                // Each distinct failure message is logged only once, so an error that repeats
                // every second does not flood the log.
                if (_told != ex.Message) { _told = ex.Message; Plugin.Log.LogWarning("Passive boss powers skipped a beat: " + ex.Message); }
            }
        }

        private static void Tend(Player player)
        {
            SEMan seman = player.GetSEMan();
            if (seman == null) { return; }
            string power = player.GetGuardianPowerName();

            if (!On || player.IsDead() || string.IsNullOrEmpty(power))
            {
                ClearAll(seman, 0);
                return;
            }

            CreditReplayBosses(player);

            int keyHash = StringExtensionMethods.GetStableHashCode(power);
            // While the real power is running, no passive is worn alongside it. The passive comes
            // back on a later check once the power has ended.
            if (seman.HaveStatusEffect(keyHash)) { ClearAll(seman, 0); return; }

            StatusEffect passive = Passive(power);
            if (passive == null) { ClearAll(seman, 0); return; }
            int hash = passive.NameHash();

            // Any passive left over from a different power is taken off, and the current one is
            // kept.
            ClearAll(seman, hash);
            // _worn records the strength the passive was put on at. Comparing it with Scale
            // catches a strength change even after Passive has rebuilt the status effect under the
            // same name hash.
            if (seman.HaveStatusEffect(hash) && !Mathf.Approximately(_worn, Scale))
            {
                // The strength changed since it was put on, so it is put on again.
                seman.RemoveStatusEffect(hash, true);
            }
            if (!seman.HaveStatusEffect(hash))
            {
                // A fresh passive is added only when none is present, so the check is a no-op on
                // most ticks.
                seman.AddStatusEffect(hash, true, 0, 0f, -1);
                _worn = Scale;
            }
        }

        /// <summary>
        /// Resets the power cooldown when a replay boss lies dead within BossReach of the player.
        /// Each dead boss is credited only once.
        /// </summary>
        private static void CreditReplayBosses(Player player)
        {
            Vector3 here = player.transform.position;
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null || !character.IsDead()) { continue; }
                if (!ReplayBosses.Contains(Utils.GetPrefabName(character.gameObject))) { continue; }
                if (Vector3.Distance(here, character.transform.position) > BossReach) { continue; }
                int id = character.GetInstanceID();
                // A body that stays in range on later checks is skipped, so the cooldown is reset
                // only once per kill.
                if (!Credited.Add(id)) { continue; }
                // When the set grows past 64 entries it is cleared, but the current id is put
                // straight back so this body is still not credited twice.
                if (Credited.Count > 64) { Credited.Clear(); Credited.Add(id); }

                // The kill is recorded even when there is no cooldown to clear, so a later use of
                // the key is not reset by the same old body.
                if (Cooldown == null || Cooldown(player) <= 0f) { continue; }
                Cooldown(player) = 0f;
                player.Message(MessageHud.MessageType.Center, Loc.T("pack_passive_refreshed"));
                Plugin.Log.LogInfo("Passive boss powers: a replay boss fell near this player, so"
                                   + " the power key is ready again.");
            }
        }

        /// <summary>
        /// Without the burst the key has nothing to do, since the passive is already worn, so the
        /// key is refused with a message.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "StartGuardianPower")]
        private static bool OnlyWithBurst(Player __instance, ref bool __result)
        {
            // The key keeps its normal behaviour when the feature is off, when the burst is
            // allowed, or when the player is someone other than the local player.
            if (!On || BurstOn || __instance == null || __instance != Player.m_localPlayer) { return true; }
            // A player with no power is left to the game's own handling.
            if (string.IsNullOrEmpty(__instance.GetGuardianPowerName())) { return true; }
            __instance.Message(MessageHud.MessageType.Center, Loc.T("pack_passive_no_burst"));
            __result = false;
            return false;
        }

        /// <summary>Remembers when the local player activated their own power.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "ActivateGuardianPower")]
        private static void MarkOwnBurst(Player __instance)
        {
            if (__instance != null && __instance == Player.m_localPlayer) { _selfAt = Time.time; }
        }

        /// <summary>
        /// With the burst on, a guardian power added to the local player from elsewhere (not by
        /// the player's own key in the last half second) is cut to the burst length.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(SEMan), "Internal_AddStatusEffect")]
        private static void ShortBurstForFriends(SEMan __instance, int nameHash)
        {
            // A power that arrives within half a second of the player's own activation counts as
            // the player's own. ShortBurst handles that case instead.
            if (!On || !BurstOn || __instance == null || SemanCharacter == null
                || Time.time - _selfAt < 0.5f)
            {
                return;
            }
            Character owner = SemanCharacter(__instance);
            if (owner == null || owner != Player.m_localPlayer) { return; }
            StatusEffect added = __instance.GetStatusEffect(nameHash);
            // Only GP_ powers longer than the burst are cut. Shorter ones keep their length.
            if (added == null || added.m_ttl <= Seconds || !added.name.StartsWith("GP_", StringComparison.Ordinal))
            {
                return;
            }
            added.m_ttl = Seconds;
        }

        /// <summary>
        /// Cuts the activated power to the burst length and scales the cooldown by the same
        /// share, never below LeastCooldown, then takes the passive off.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "ActivateGuardianPower")]
        private static void ShortBurst(Player __instance)
        {
            if (!On || !BurstOn || __instance == null || __instance != Player.m_localPlayer) { return; }

            string power = __instance.GetGuardianPowerName();
            if (string.IsNullOrEmpty(power)) { return; }
            StatusEffect worn = __instance.GetSEMan()?.GetStatusEffect(StringExtensionMethods.GetStableHashCode(power));
            if (worn == null || worn.m_ttl <= 0f) { return; }

            float earned = worn.m_ttl;
            // The burst keeps the shorter of the earned length and the burst length.
            float held = Mathf.Min(earned, Seconds);
            worn.m_ttl = held;

            if (Cooldown != null && Cooldown(__instance) > 0f && earned > 0f)
            {
                // The cooldown is scaled by the share of the power that was actually used, with
                // LeastCooldown as the floor. For example, 300 s earned cut to a 30 s burst turns
                // a 1200 s cooldown into 120 s, and a 300 s cooldown into 30 s, which is then
                // raised to 60 s.
                Cooldown(__instance) = Mathf.Max(LeastCooldown, Cooldown(__instance) * held / earned);
            }

            // The burst has started, so the passive makes way for it.
            ClearAll(__instance.GetSEMan(), 0);
        }

        /// <summary>
        /// Extra sail force for the ship the local player steers while the wind power's passive
        /// is worn.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Ship), "GetSailForce")]
        private static void WindAtYourBack(Ship __instance, ref Vector3 __result)
        {
            Player local = Player.m_localPlayer;
            if (!On || local == null || local.GetControlledShip() != __instance) { return; }

            string power = local.GetGuardianPowerName();
            // The sail bonus is tied to the wind power by this name match.
            if (string.IsNullOrEmpty(power) || power.Contains("Moder") == false) { return; }

            if (local.GetSEMan().HaveStatusEffect(StringExtensionMethods.GetStableHashCode(Prefix + power)))
            {
                // At the default 0.25 strength the sail force is multiplied by 1.125. At full
                // strength it is multiplied by 1.5.
                __result = __result * (1f + SailAt100 * Scale);
            }
        }
    }
}
