using System;
using System.Collections.Generic;
using HarmonyLib;
using CysaRa.Patches;
using TMPro;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The powers of the creature traits. This covers how a traited creature's blows, and the blows it takes,
    /// are shaped. It also covers the Frostbound chill and what Mirrored, Splitting, Plaguebearer, Summoner,
    /// Blinking and Regenerating do. Most of it runs where a blow lands (Character.RPC_Damage), on the owner
    /// of the creature struck.
    /// </summary>
    [HarmonyPatch]
    internal static class TraitPowers
    {
        /// <summary>The name of the Frostbound chill status.</summary>
        internal const string ChillName = "MP_TraitChill";
        /// <summary>The Mirrored echo's mark on the ZDO.</summary>
        internal const string EchoedKey = "MP_TraitEchoed";
        internal const float IronSoft = 0.4f;
        internal const float IronHard = 0.25f;
        internal const float WardReach = 8f;
        internal const float WardShare = 0.25f;
        internal const float ElementShare = 0.25f;
        internal const float DrinkShare = 0.3f;
        internal const float DrinkMost = 0.1f;
        internal const float DrainStamina = 10f;
        internal const float DrainEitr = 5f;
        internal const float PrickShare = 0.05f;
        internal const float PrickMost = 0.08f;
        internal const float ChillSlow = 0.15f;
        internal const float RegenRest = 5f;
        internal const float RegenShare = 0.02f;
        internal const float SummonEvery = 30f;
        internal const int SummonMost = 2;
        internal const float BlinkLeast = 5f;
        internal const float BlinkMost = 25f;
        internal const float BlinkBeside = 2.5f;
        internal const float CloudShare = 0.1f;

        internal static readonly int ChillHash = ChillName.GetStableHashCode();
        private static SE_Stats _chill;

        /// <summary>The Mirrored echo's mark. A ZDO that survives a save.</summary>
        private static readonly int EchoedHash = EchoedKey.GetStableHashCode();

        private static float S => Affixes.Scale;

        /// <summary>The reading of <c>Character.SetupMaxHealth</c>.</summary>
        private static readonly Action<Character> SetupMaxHealth = SafeAccess.Call<Action<Character>>(typeof(Character), "SetupMaxHealth");

        /// <summary>Sets a creature's health to match its cap through <c>Character.SetupMaxHealth</c>.</summary>
        internal static void Rehealth(Character who)
        {
            if (who == null || SetupMaxHealth == null) return;
            try { SetupMaxHealth(who); }
            catch (Exception e) { Plugin.Log.LogWarning("Creature traits could not set the health of " + who.name + ": " + e.Message); }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Game), "Start")]
        private static void Ready()
        {
            TraitWatch.Begin();
            TraitFx.Register();
        }

        /// <summary>The Frostbound chill among the status effects the game reads by name.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static void ChillAwake(ObjectDB __instance) => AddChill(__instance);

        /// <summary>The chill is put in again after the game copies another database in.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        private static void ChillCopied(ObjectDB __instance) => AddChill(__instance);

        private static void AddChill(ObjectDB db)
        {
            if (db == null || db.m_StatusEffects == null || db.GetStatusEffect(ChillHash) != null) return;
            try
            {
                if (_chill == null)
                {
                    _chill = ScriptableObject.CreateInstance<SE_Stats>();
                    _chill.name = ChillName;
                    _chill.m_name = Loc.Token("traits1121_chill_name");
                    _chill.m_tooltip = Loc.Token("traits1121_chill_tip");
                    _chill.m_ttl = 2f;
                    _chill.m_speedModifier = -0.15f;
                    _chill.m_staminaRegenMultiplier = 0.8f;
                }
                if (_chill.m_icon == null)
                {
                    // The icon is borrowed from the game's own frost.
                    StatusEffect frost = db.GetStatusEffect(SEMan.s_statusEffectFrost);
                    if (frost != null) _chill.m_icon = frost.m_icon;
                }
                db.m_StatusEffects.Add(_chill);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("The Frostbound chill could not be added to the game, so it slows nobody. Everything else is unaffected: " + e.Message);
            }
        }

        /// <summary>Lays the chill on a player, unless a campfire or burning already warms them.</summary>
        internal static void Chill(Player me)
        {
            if (me == null || ObjectDB.instance == null || ObjectDB.instance.GetStatusEffect(ChillHash) == null) return;
            SEMan sem = me.GetSEMan();
            if (sem == null || sem.HaveStatusEffect(SEMan.s_statusEffectCampFire) || sem.HaveStatusEffect(SEMan.s_statusEffectBurning)) return;
            // The game's own refresh: never stacks.
            sem.AddStatusEffect(ChillHash, true);
        }

        /// <summary>Iron-hided takes less of the hits that cut and pierce, and more of a blunt blow.</summary>
        internal static void Incoming(Character target, HitData hit, int mask)
        {
            if (!Affixes.Has(mask, Affix.Ironhide)) return;
            // With S = 1, cut and pierce damage is multiplied by 0.6. At S = 2 or more the factor
            // bottoms out at 0.2, so these hits are never fully cancelled.
            float soft = Mathf.Clamp(1f - TraitPowers.IronSoft * S, 0.2f, 1f);
            hit.m_damage.m_slash *= soft;
            hit.m_damage.m_pierce *= soft;
            // Blunt is not clamped: S = 1 gives 1.25 and S = 2 gives 1.5.
            hit.m_damage.m_blunt *= 1f + 0.25f * S;
        }

        /// <summary>
        /// A <I>Warder</I> of the same faction and tameness within reach takes a share off a blow meant for
        /// its friend. The first one found is enough.
        /// </summary>
        internal static void Guarded(Character target, HitData hit)
        {
            // Players are never guarded by a Warder.
            if (!Affixes.On || target == null || target.IsPlayer()) return;
            Vector3 spot = target.transform.position;
            Character.Faction faction = target.GetFaction();
            bool tame = target.IsTamed();
            List<TraitBody> all = TraitWatch.All;
            for (int i = 0; i < all.Count; i++)
            {
                TraitBody b = all[i];
                Character warder = b.Who;
                // A creature is never its own warder, and a dead warder shields nobody.
                if (warder == null || warder == target || !Affixes.Has(b.Mask, Affix.Warder) || warder.IsDead()) continue;
                if (warder.GetFaction() != faction || warder.IsTamed() != tame) continue;
                // The distance is compared squared, so the reach is 8 units, 64 squared.
                if ((warder.transform.position - spot).sqrMagnitude > TraitPowers.WardReach * TraitPowers.WardReach) continue;
                // With S = 1 the blow is multiplied by 0.75. Large S cannot take the factor below
                // 0.4.
                hit.ApplyModifier(Mathf.Clamp(1f - TraitPowers.WardShare * S, TraitPowers.IronSoft, 1f));
                return;
            }
        }

        /// <summary>A kin's hit is scaled down first. Then Burning and Venomous add a share of the blow as
        /// fire and poison.</summary>
        internal static void Outgoing(Character attacker, HitData hit, int mask)
        {
            // The kin scale is applied before the element shares, so a scaled-down kin's added
            // fire and poison are based on the reduced blow.
            float scale = TraitKin.HitOf(attacker);
            if (scale < 1f) hit.ApplyModifier(scale);

            // A mask of zero means no outgoing trait, but the kin scaling above still applies.
            if (mask == 0) return;
            // The fire and poison shares are worked out from the total before either is added.
            // Burning and Venomous together each add 25% of the original total at S = 1, not a
            // share that includes the other.
            float dmg = hit.GetTotalDamage();
            if (dmg <= 0f) return;
            if (Affixes.Has(mask, Affix.Burning)) hit.m_damage.m_fire += dmg * TraitPowers.ElementShare * S;
            if (Affixes.Has(mask, Affix.Venomous)) hit.m_damage.m_poison += dmg * TraitPowers.ElementShare * S;
        }

        // Draining and Vampiric sit on the receiving side of the blow (Landed), so they only fire on
        // blows that landed. What a hit did is read as the change in the victim's health across
        // Character.RPC_Damage, on the owner of the thing it strikes.

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static void Before(Character __instance, HitData hit, out float __state)
        {
            // Minus one tells Landed to do nothing. Health is never negative, so it cannot be
            // mistaken for a reading. Harmony hands this value from the prefix to the postfix of
            // the same call.
            __state = -1f;
            if (!TraitWatch.Active || __instance == null || hit == null) return;
            ZNetView view = __instance.GetComponent<ZNetView>();
            // Only the owner's health reading counts, because that is where the change is applied.
            // A creature already dead gets no responses.
            if (view == null || !view.IsValid() || !view.IsOwner() || __instance.IsDead()) return;
            __state = __instance.GetHealth();
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static void Landed(Character __instance, HitData hit, float __state)
        {
            // A negative state means the prefix skipped this blow: traits were inactive, this is
            // not the owner, or the creature was already dead.
            if (__state < 0f || __instance == null || hit == null) return;
            try
            {
                // The health before the call minus the health after is what the blow did. It is
                // zero or negative when the blow was blocked, fully resisted, or healed across the
                // call.
                float dealt = __state - __instance.GetHealth();
                Character attacker = hit.GetAttacker();
                bool player = __instance.IsPlayer();
                // Players carry no trait mask, so every creature-trait check on a player victim
                // sees zero.
                int victimMask = player ? 0 : Affixes.Mask(__instance);

                // LastHurt is refreshed only on real damage, so Regenerating's rest timer is not
                // reset by blows that did nothing.
                if (dealt > 0f) TraitWatch.Hurt(__instance);

                // The blow's responses, only when a blow landed.
                if (dealt > 0f && attacker != null && attacker != __instance && Affixes.On)
                {
                    int attackerMask = attacker.IsPlayer() ? 0 : Affixes.Mask(attacker);
                    if (Affixes.Has(attackerMask, Affix.Vampiric))
                    {
                        // With S = 1, a 100-damage blow gives 30 of health. That is capped at a
                        // tenth of the attacker's maximum, so with 200 maximum health it heals 20.
                        float drunk = Mathf.Min(dealt * TraitPowers.DrinkShare * S, attacker.GetMaxHealth() * TraitPowers.DrinkMost);
                        // Heals under half a point are dropped.
                        if (drunk >= 0.5f) attacker.Heal(drunk, true);
                    }
                    // Stamina and eitr live on the local player, so only the client that owns that
                    // player drains them.
                    if (player && __instance == Player.m_localPlayer && Affixes.Has(attackerMask, Affix.Draining))
                    {
                        __instance.UseStamina(TraitPowers.DrainStamina * S);
                        // Players with no eitr pool are spared the eitr drain.
                        if (__instance.GetMaxEitr() > 0f) __instance.UseEitr(TraitPowers.DrainEitr * S);
                    }
                    // Thorned on a creature struck by a player, only when the blow was up close.
                    if (!player && attacker.IsPlayer() && UpClose(hit)
                        && Affixes.Has(victimMask, Affix.Thorned))
                        Prick(__instance, attacker, TraitPowers.PrickShare * S, TraitPowers.PrickMost * S);
                }

                // Mirrored marks its own body, so the mark is written on the owner whoever did it.
                if (Affixes.Has(victimMask, Affix.Mirrored)) Echoes(__instance, attacker);

                // This runs on every owned blow, even one that did no damage, with the health
                // before the blow and the change it made.
                BossAffixes.Struck(__instance, hit, __state, dealt, attacker);
            }
            catch (Exception e) { Plugin.Detail("Creature traits could not finish a blow: " + e.Message); }
        }

        /// <summary>A blow landed up close: not ranged, and not from a bow, a crossbow or magic.</summary>
        internal static bool UpClose(HitData hit)
        {
            if (hit == null || hit.m_ranged) return false;
            Skills.SkillType at = hit.m_skill;
            return at != Skills.SkillType.Bows && at != Skills.SkillType.ElementalMagic
                && at != Skills.SkillType.BloodMagic && at != Skills.SkillType.Crossbows;
        }

        /// <summary>Throws a piercing blow back at what struck. It is a share of the thorned creature's
        /// health, capped by a share of the attacker's.</summary>
        internal static void Prick(Character from, Character attacker, float share, float most)
        {
            // From 500 maximum health at share 0.05, 25 pierce is thrown back. An attacker with
            // 100 maximum health at most 0.08 caps this at 8, so 8 lands.
            float back = from.GetMaxHealth() * share;
            // The cap is never below 1, and its share is held between 0.02 and 0.25.
            float cap = Mathf.Max(1f, attacker.GetMaxHealth() * Mathf.Clamp(most, TraitPowers.RegenShare, 0.25f));
            back = Mathf.Min(back, cap);
            // Pricks under one point are not sent.
            if (back < 1f) return;
            HitData h = new HitData();
            h.m_damage.m_pierce = back;
            h.m_point = attacker.GetCenterPoint();
            h.m_dir = (attacker.transform.position - from.transform.position).normalized;
            h.m_hitType = HitData.HitType.EnemyHit;
            // The returned blow goes through the attacker's own Damage, so its resistances and
            // blocking apply.
            attacker.Damage(h);
        }

        /// <summary>Mirrored throws off echoes the first time its health falls below half. This is marked
        /// on the ZDO, so it happens once and once only.</summary>
        private static void Echoes(Character who, Character prey)
        {
            ZNetView view = who.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner() || who.IsDead()) return;
            float max = who.GetMaxHealth(), hp = who.GetHealth();
            // This fires once, when health falls below half. The ZDO flag keeps it from firing
            // again, even after a reload or a change of owner.
            if (max <= 0f || hp <= 0f || hp / max >= 0.5f || view.GetZDO().GetBool(EchoedHash, false)) return;
            // The mark is written before spawning, so if a spawn fails or throws, the echoes are
            // still not retried.
            view.GetZDO().Set(EchoedHash, true);

            GameObject prefab = TraitKin.Prefab(who);
            int raised = 0;
            // Up to two echoes are made. A spot that cannot be found is skipped, not retried.
            for (int i = 0; i < 2; i++)
            {
                if (!TraitKin.Spot(who.transform.position, 1.5f, 3f, 3f, out Vector3 at)) continue;
                if (TraitKin.Raise(prefab, at, who.transform.rotation, KinKind.Echo, TraitPowers.PrickShare, 0.25f, 12f, who, prey) != null) raised++;
            }
            if (raised > 0)
            {
                TraitFx.Send(3, who.GetCenterPoint(), who.GetZDOID());
                Plugin.Detail("Creature traits: a Mirrored " + who.name + " threw off " + raised + " echo(es) at half health.");
            }
        }

        /// <summary>Plaguebearer lays a cloud where it falls; Splitting stands two small ones up where it was.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static void Died(Character __instance)
        {
            if (!Affixes.On || __instance == null || __instance.IsPlayer()) return;
            try
            {
                ZNetView view = __instance.GetComponent<ZNetView>();
                // Only the owner acts on a death, so the cloud and split copies appear once and
                // not on every client.
                if (view == null || !view.IsValid() || !view.IsOwner()) return;
                // One of ours leaves nothing behind it either.
                if (TraitKin.KindOf(view.GetZDO()) != KinKind.None) return;

                int mask = Affixes.Mask(__instance);
                if (Affixes.Has(mask, Affix.Plaguebearer))
                    TraitFx.Spread(__instance.GetCenterPoint(), 4f, Mathf.Clamp(__instance.GetMaxHealth() * TraitPowers.CloudShare * S, 5f, 60f));
                if (Affixes.Has(mask, Affix.Splitting)) Split(__instance);
            }
            catch (Exception e) { Plugin.Detail("Creature traits could not finish a death: " + e.Message); }
        }

        private static void Split(Character who)
        {
            GameObject prefab = TraitKin.Prefab(who);
            // With no prefab to clone, nothing splits.
            if (prefab == null) return;
            MonsterAI mind = who.GetComponent<MonsterAI>();
            Character foe = mind != null ? mind.GetTargetCreature() : null;
            Vector3 side = who.transform.right;
            int made = 0;
            for (int i = 0; i < 2; i++)
            {
                // The two copies are placed 1.2 units to either side of the creature's right
                // direction.
                Vector3 at = who.transform.position + side * (i == 0 ? 1.2f : -1.2f);
                // Stood where the ground is, or where the creature was when the ground is too far off.
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out float ground, 1000) && Mathf.Abs(ground - who.transform.position.y) < 3f)
                    at.y = ground + 0.1f;
                else at = who.transform.position;
                // Split copies are raised with no summoner and keep the dead creature's target.
                if (TraitKin.Raise(prefab, at, who.transform.rotation, KinKind.Split, 0.35f, 0.6f, 0f, null, foe) != null) made++;
            }
            if (made > 0) TraitFx.Send(2, who.GetCenterPoint(), who.GetZDOID());
        }

        /// <summary>
        /// Kin raised by the traits drop nothing. When the boss traits raise a creature's loot, its
        /// stackable drops are scaled up, capped at 1000.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
        private static void KinDropNothing(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
        {
            if (!(Affixes.On || BossAffixes.On) || __instance == null || __result == null || __result.Count == 0) return;
            Character c = __instance.GetComponent<Character>();
            if (c == null) return;

            // Kin loot is emptied even when only the boss traits are on.
            if (TraitKin.KindOf(c) != KinKind.None) { __result.Clear(); return; }

            float f = BossAffixes.LootFactor(c);
            // A factor of 1 or less leaves the loot as it is.
            if (f <= 1f) return;
            for (int i = 0; i < __result.Count; i++)
            {
                KeyValuePair<GameObject, int> it = __result[i];
                // Only stacks grow.
                if (!Stackable(it.Key)) continue;
                // Stack sizes are capped at 1000.
                int n = Mathf.Min(1000, GatheringPatches.Scale(it.Value, f));
                // A count that cannot grow stays the count it was given.
                if (n > it.Value) __result[i] = new KeyValuePair<GameObject, int>(it.Key, n);
            }
        }

        internal static bool Stackable(GameObject prefab)
        {
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            ItemDrop.ItemData.SharedData sh = drop != null && drop.m_itemData != null ? drop.m_itemData.m_shared : null;
            if (sh == null) return false;
            // Trophies are left alone even when they stack, so they are never multiplied.
            return sh.m_maxStackSize > 1 && sh.m_itemType != ItemDrop.ItemData.ItemType.Trophy;
        }

        /// <summary>
        /// A traited creature that TraitWatch reports raging shrugs off the stagger. A player, or a
        /// creature while traits are off, staggers as before.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "RPC_Stagger")]
        private static bool Unshaken(Character __instance)
        {
            if (!Affixes.On || __instance == null || __instance.IsPlayer()) return true;
            // Returning false skips the game's stagger entirely for a raging creature.
            return !TraitWatch.Raging(__instance);
        }

        // SetLevel is where a creature's level lands, so the traits are rolled from its stars there.

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "SetLevel")]
        private static void StarsBringTraits(Character __instance)
        {
            if (!Affixes.On || __instance == null || __instance.IsPlayer()) return;
            try
            {
                // The roll is given the level just set, so traits follow the stars.
                Affixes.StarRoll(__instance, __instance.GetLevel());

                TraitWatch.Note(__instance);
            }
            catch (Exception e) { Plugin.Detail("Creature traits could not follow the stars: " + e.Message); }
        }

        /// <summary>The traits only the owner runs: Regenerating, Summoner and Blinking.</summary>
        internal static void Own(TraitBody body, float now)
        {
            int mask = body.Mask;
            if (Affixes.Has(mask, Affix.Regenerating)) Mend(body, now);
            if (Affixes.Has(mask, Affix.Summoner)) Summon(body, now);
            if (Affixes.Has(mask, Affix.Blinking)) Blink(body, now);
        }
        private static void Mend(TraitBody body, float now)
        {
            // This runs at most once a second, whatever the caller's tick rate.
            if (now < body.NextRegen) return;
            body.NextRegen = now + 1f;
            // Healing waits until 5 seconds after the last damaging blow.
            if (now - body.LastHurt < TraitPowers.RegenRest) return;
            Character c = body.Who;
            float max = c.GetMaxHealth(), hp = c.GetHealth();
            if (hp <= 0f || hp >= max) return;
            // With S = 1 and 200 maximum health it heals 4 a second, and never more than the
            // missing health.
            c.Heal(Mathf.Min(max - hp, max * TraitPowers.RegenShare * S), false);
        }
        private static void Summon(TraitBody body, float now)
        {
            if (now < body.NextSummon || body.Mind == null) return;
            Character c = body.Who;
            Character foe = body.Mind.GetTargetCreature();
            if (foe == null) return;
            // The cooldown starts only when there is a target, so an idle summoner calls at once
            // when it finds one.
            body.NextSummon = now + TraitPowers.SummonEvery;
            // The list is walked backwards so RemoveAt does not skip entries. Called helpers that
            // are dead or gone free their slots.
            for (int i = body.Called.Count - 1; i >= 0; i--)
                if (body.Called[i] == null || body.Called[i].IsDead()) body.Called.RemoveAt(i);
            // Summoning only tops up to two living helpers.
            int need = TraitPowers.SummonMost - body.Called.Count;
            GameObject prefab = need > 0 ? TraitKin.Prefab(c) : null;
            if (prefab == null) return;
            int made = 0;
            for (int i = 0; i < need; i++)
            {
                if (!TraitKin.Spot(c.transform.position, 2f, 4f, 3f, out Vector3 at)) continue;
                Character kid = TraitKin.Raise(prefab, at, c.transform.rotation, KinKind.Called, TraitPowers.IronSoft, 0.5f, 45f, c, foe);
                if (kid != null) { body.Called.Add(kid); made++; }
            }
            if (made > 0) TraitFx.Send(1, c.GetCenterPoint(), c.GetZDOID());
        }
        private static void Blink(TraitBody body, float now)
        {
            if (now < body.NextBlink || body.Mind == null) return;
            Character c = body.Who;
            Character foe = body.Mind.GetTargetCreature();
            if (foe == null || c.IsStaggering() || c.InAttack() || ZoneSystem.instance == null) return;
            Vector3 from = c.transform.position, to = foe.transform.position;
            float gap = Vector3.Distance(from, to);
            // Blinks happen only between 5 and 25 units. A target this close or this far is
            // checked again next tick, because the cooldown has not been set.
            if (gap < TraitPowers.BlinkLeast || gap > TraitPowers.BlinkMost) return;
            // The cooldown is set before the ground check, so a blink that fails to find ground
            // still waits 9 to 13 seconds.
            body.NextBlink = now + UnityEngine.Random.Range(9f, 13f);
            Vector3 away = from - to;
            away.y = 0f;
            // A creature standing right on its target gets a fixed direction, so normalizing never
            // meets a zero vector.
            if (away.sqrMagnitude < 0.01f) away = Vector3.forward;
            away.Normalize();
            Vector3 spot = to + away * TraitPowers.BlinkBeside;
            // The landing spot must be within 2.5 units of the target's height, or there is no
            // blink.
            if (!ZoneSystem.instance.GetSolidHeight(spot, out float ground, 1000) || Mathf.Abs(ground - to.y) > TraitPowers.BlinkBeside) return;
            spot.y = ground + 0.05f;
            TraitFx.Send(0, c.GetCenterPoint(), ZDOID.None);
            c.transform.position = spot;
            Rigidbody r = c.GetComponent<Rigidbody>();
            // The rigidbody is moved and stopped too, or its old position and velocity would pull
            // the creature back.
            if (r != null) { r.position = spot; r.linearVelocity = Vector3.zero; }
            Vector3 face = to - spot;
            face.y = 0f;
            if (face.sqrMagnitude > 0.01f) c.transform.rotation = Quaternion.LookRotation(face.normalized);
            TraitFx.Send(0, spot + Vector3.up, ZDOID.None);
        }
    }
}
