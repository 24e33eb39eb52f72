using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Extra strengths a boss is rolled with the first time it is asked about. The set is kept in the boss's ZDO,
    /// so every client sees the same one, and a world with these switched off leaves every boss as the game made it.
    /// </summary>
    internal static class BossAffixes
    {
        // One mark per strength, set once by the owner, so every body that knew the same boss brings the same set.
        internal const string Key = "MP_BossAffix";
        internal const string StepKey = "MP_BossAffixStep";
        internal const string WardKey = "MP_BossWardUntil";
        internal const string RebornKey = "MP_BossRebornUntil";

        internal const int Count = 10;
        /// <summary>
        /// With 10 affixes this is 1023, the low ten bits; masks are trimmed to it before they are
        /// read.
        /// </summary>
        internal const int AllBits = (1 << Count) - 1;

        internal static Synced<bool> Enabled;

        // The numbers each affix is read at.
        internal const float ChillReach = 12f;
        internal const float WardSeconds = 6f;
        internal const float WardTaken = 0.5f;
        internal const float HardTaken = 0.85f;
        internal const float WrathDealt = 1.15f;
        internal const float ElementShare = 0.1f;
        internal const float SwiftFactor = 1.1f;
        internal const float RebornBelow = 0.3f;
        internal const float RebornShare = 0.1f;
        internal const float RebornSeconds = 5f;
        internal const float ThornShare = 0.02f;
        internal const float ThornMost = 0.04f;
        internal const float LootShare = 0.15f;

        // How many thralls a single call brings.
        internal const int ThrallsEach = 2;

        // What TraitFx shows for a raised ward, a call and a rebirth.
        private const int WardFx = 5;
        private const int CallFx = 4;
        private const int RebornFx = 6;

        // How many rolls have been written to the log so far; capped so a busy world does not fill it.
        private static int _told;

        private static readonly int KeyHash = "MP_BossAffix".GetStableHashCode();
        private static readonly int StepHash = "MP_BossAffixStep".GetStableHashCode();
        private static readonly int WardHash = "MP_BossWardUntil".GetStableHashCode();
        private static readonly int RebornHash = "MP_BossRebornUntil".GetStableHashCode();

        // The health fractions at which a Skjaldborg body raises its ward, highest step first.
        internal static readonly float[] Wards = new float[] { 0.75f, 0.5f, 0.25f };

        // And the ones at which a Thraelar body calls its thralls.
        internal static readonly float[] ThrallSteps = new float[] { 0.66f, 0.33f };

        // Bit order, low to high, matching BossAffix; the localisation keys are read off by index.
        private static readonly string[] Names = new string[]
        {
            "hrimkaldr",   // 0
            "skjaldborg",  // 1
            "thraelar",    // 2
            "endrborinn",  // 3
            "eitrblodr",   // 4
            "eldhjarta",   // 5
            "hardgerr",    // 6
            "skjotr",      // 7
            "thyrnir",     // 8
            "reidi",       // 9
        };

        // The game's bosses by prefab name, in the order they are met.
        private static readonly KeyValuePair<string, int>[] Orders = new KeyValuePair<string, int>[]
        {
            new KeyValuePair<string, int>("Eikthyr", 1),
            new KeyValuePair<string, int>("gd_king", 2),
            new KeyValuePair<string, int>("Bonemass", 3),
            new KeyValuePair<string, int>("Dragon", 4),
            new KeyValuePair<string, int>("GoblinKing", 5),
            new KeyValuePair<string, int>("SeekerQueen", 6),
            new KeyValuePair<string, int>("Fader", 7),
        };

        // What a boss of each order calls, indexed by order.
        private static readonly string[] Thralls = new string[]
        {
            "Greyling",        // 0
            "Greyling",        // 1 Eikthyr
            "Greydwarf",       // 2 The Elder
            "Skeleton",        // 3 Bonemass
            "Hatchling",       // 4 Moder
            "Goblin",          // 5 Yagluth
            "Seeker",          // 6 The Queen
            "Charred_Melee",   // 7 Fader
        };

        private static double Clock
        {
            get { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0d; }
        }

        internal static bool Has(int mask, BossAffix affix)
        {
            return (mask & (1 << (int)affix)) != 0;
        }

        /// <summary>How many affixes a mask carries.</summary>
        internal static int Many(int mask)
        {
            int n = 0;
            mask &= AllBits;
            while (mask != 0)
            {
                // Each pass clears the lowest set bit, so the loop runs once per affix carried.
                mask &= mask - 1;
                n++;
            }
            return n;
        }

        internal static readonly Color Gold = new Color(0.95f, 0.80f, 0.42f, 1f);

        internal static string NameOf(BossAffix affix) { return Loc.T("traits1121_boss_" + Names[(int)affix]); }

        /// <summary>The localised gloss for an affix.</summary>
        internal static string GlossOf(BossAffix affix) { return Loc.T("traits1121_bossgloss_" + Names[(int)affix]); }

        /// <summary>One plain sentence on what an affix does to its body.</summary>
        internal static string MeaningOf(BossAffix affix) { return Loc.T("traits1121_bossmean_" + Names[(int)affix]); }

        /// <summary>The key an affix's texts are written under.</summary>
        internal static string KeyOf(BossAffix affix) { return Names[(int)affix]; }

        /// <summary>
        /// What a body carries, rolled by its owner the first time it is asked about so every body that knew the
        /// boss carries the same set. Zero for anything that is not a boss, or while these are switched off.
        /// </summary>
        internal static int Of(Character boss)
        {
            if (!On || boss == null || !boss.IsBoss() || boss.IsPlayer()) { return 0; }
            ZNetView view = boss.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) { return 0; }
            ZDO zdo = view.GetZDO();
            // -1 marks a boss that has not been rolled yet; a stored 0 is a real roll with no
            // affixes and is not rolled again.
            int at = zdo.GetInt(KeyHash, -1);
            if (at >= 0) { return at & AllBits; }
            // A body that is not the owner reports nothing until the owner has written the set.
            if (!view.IsOwner()) { return 0; }

            int mask = Roll(boss);
            zdo.Set(KeyHash, mask);
            if (_told < 20)
            {
                _told++;
                Plugin.Log.LogInfo("Boss affixes: " + Utils.GetPrefabName(boss.gameObject) + " carries " + Listed(mask) + ".");
            }
            return mask;
        }

        /// <summary>The affix names a mask carries, comma separated, or "none".</summary>
        internal static string Listed(int mask)
        {
            string list = "";
            for (int i = 0; i < Count; i++)
            {
                if ((mask & (1 << i)) == 0) { continue; }
                list = list.Length == 0 ? Names[i] : list + ", " + Names[i];
            }
            return list.Length != 0 ? list : "none";
        }

        /// <summary>How many distinct affixes a body is rolled with: two for the early bosses, three after.</summary>
        internal static int Wanted(Character boss)
        {
            return Order(boss) < 5 ? 2 : 3;
        }

        /// <summary>
        /// Rolls a set for a boss, seeded from its ZDO id so the same body always draws the same affixes.
        /// </summary>
        internal static int Roll(Character boss)
        {
            int want = Wanted(boss);
            // The seed comes from the ZDO id, so a re-roll on the same body draws the same set
            // again.
            System.Random random = new System.Random(boss.GetZDOID().GetHashCode() ^ 709586319);
            int mask = 0;
            // The cap of 60 tries ends the loop even when exclusions leave fewer open affixes than
            // wanted.
            for (int tries = 0; tries < 60 && Many(mask) < want; tries++)
            {
                int bit = random.Next(0, Count);
                int was = 1 << bit;
                if ((mask & was) != 0) { continue; }

                // Poison blood and a fire heart exclude each other.
                if (bit == (int)BossAffix.Eitrblodr && Has(mask, BossAffix.Eldhjarta)) { continue; }
                if (bit == (int)BossAffix.Eldhjarta && Has(mask, BossAffix.Eitrblodr)) { continue; }
                // A summoner that has nothing to call adds nothing.
                if (bit == (int)BossAffix.Thraelar && ThrallName(boss) == null) { continue; }

                mask |= was;
            }
            return mask;
        }

        internal static int Order(Character boss)
        {
            if (boss == null) { return 1; }
            string prefab = Utils.GetPrefabName(boss.gameObject);
            for (int i = 0; i < Orders.Length; i++)
            {
                if (string.Equals(prefab, Orders[i].Key, StringComparison.Ordinal))
                {
                    return Orders[i].Value;
                }
            }
            // A boss not in the list uses its own boss order, kept between 1 and 7.
            if (boss.m_bossOrder > 0) { return Mathf.Clamp(boss.m_bossOrder, 1, 7); }
            // Anything else is ranked by the biome it stands in.
            return Mathf.Clamp(TraitPool.BiomeTier(boss.transform.position) + 1, 1, 7);
        }

        // The thrall a boss calls, or null when the game has no such prefab.
        internal static string ThrallName(Character boss)
        {
            // The order is clamped into the bounds of the table, so an order outside it still maps
            // to an entry.
            int order = Mathf.Clamp(Order(boss), 0, Thralls.Length - 1);
            string prefab = Thralls[order];
            return ZNetScene.instance != null && ZNetScene.instance.GetPrefab(prefab) != null ? prefab : null;
        }

        internal static bool On { get { return Enabled != null && Enabled.Value && Affixes.On; } }

        internal static float SpeedFactor(int mask)
        {
            return Has(mask, BossAffix.Skjotr) ? SwiftFactor : 1f;
        }

        internal static bool Warded(Character boss, out float left)
        {
            left = 0f;
            ZNetView view = boss != null ? boss.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid()) { return false; }
            float until = view.GetZDO().GetFloat(WardHash);
            left = (float)(until - Clock);
            return left > 0f;
        }

        // Damage a boss takes: Hardgerr always softens it, and a raised Skjaldborg ward halves it.
        internal static void Incoming(Character target, HitData hit)
        {
            if (!On || target == null || !target.IsBoss()) { return; }
            int mask = Of(target);
            if (mask == 0) { return; }

            if (Has(mask, BossAffix.Hardgerr))
            {
                hit.ApplyModifier(HardTaken);
            }

            float left;
            if (Has(mask, BossAffix.Skjaldborg) && Warded(target, out left))
            {
                hit.ApplyModifier(WardTaken);
            }
        }

        internal static void Outgoing(Character attacker, HitData hit)
        {
            if (!On || attacker == null || !attacker.IsBoss()) { return; }
            int mask = Of(attacker);
            if (mask == 0) { return; }
            float before = hit.GetTotalDamage();

            // Wrath applies at half health or below; the max health check keeps the division from
            // being by zero.
            if (Has(mask, BossAffix.Reidi) && attacker.GetMaxHealth() > 0f
                && attacker.GetHealth() / attacker.GetMaxHealth() <= 0.5f)
            {
                hit.ApplyModifier(WrathDealt);
            }

            if (before <= 0f) { return; }
            // The element share is taken from the hit as it was before the wrath bonus.
            if (Has(mask, BossAffix.Eitrblodr)) { hit.m_damage.m_poison += before * ElementShare; }
            if (Has(mask, BossAffix.Eldhjarta)) { hit.m_damage.m_fire += before * ElementShare; }
        }

        // Run on the owner after a boss is hit. Each health step is marked in the ZDO once it has sprung, so a
        // ward, a call or a rebirth happens only the first time the boss falls past it.
        internal static void Struck(Character boss, HitData hit, float before, float lost, Character attacker)
        {
            if (!On || boss == null || !boss.IsBoss() || boss.IsDead()) { return; }
            int mask = Of(boss);
            if (mask == 0) { return; }

            ZNetView view = boss.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner()) { return; }

            if (lost > 0f && attacker != null && attacker.IsPlayer()
                && TraitPowers.UpClose(hit) && Has(mask, BossAffix.Thyrnir))
            {
                TraitPowers.Prick(boss, attacker, ThornShare, ThornMost);
            }

            float max = boss.GetMaxHealth();
            if (max <= 0f || lost <= 0f) { return; }
            float now = boss.GetHealth() / max;

            ZDO zdo = view.GetZDO();
            int sprung = zdo.GetInt(StepHash, 0);
            int was = sprung;

            if (Has(mask, BossAffix.Skjaldborg))
            {
                for (int i = 0; i < Wards.Length; i++)
                {
                    int bit = 1 << i;
                    // A single large hit can pass several steps at once; each of them then sets
                    // its bit, and the ward timer is set from the last one.
                    if ((sprung & bit) != 0 || now >= Wards[i]) { continue; }
                    sprung |= bit;
                    zdo.Set(WardHash, (float)(Clock + WardSeconds));
                    TraitFx.Send(WardFx, boss.GetCenterPoint(), boss.GetZDOID());
                }
            }

            if (Has(mask, BossAffix.Thraelar))
            {
                for (int i = 0; i < ThrallSteps.Length; i++)
                {
                    int bit = 1 << (3 + i);
                    if ((sprung & bit) != 0 || now >= ThrallSteps[i]) { continue; }
                    sprung |= bit;
                    CallThralls(boss, attacker);
                }
            }

            if (Has(mask, BossAffix.Endrborinn))
            {
                int bit = 1 << 5;
                // now > 0 keeps a killing blow from setting off a rebirth.
                if ((sprung & bit) == 0 && now < RebornBelow && now > 0f)
                {
                    sprung |= bit;
                    zdo.Set(RebornHash, (float)(Clock + RebornSeconds));
                    TraitFx.Send(RebornFx, boss.GetCenterPoint(), boss.GetZDOID());
                }
            }

            // The mask is written only when it changed, so a hit that passes no step sends no ZDO
            // update.
            if (sprung != was) { zdo.Set(StepHash, sprung); }
        }

        private static void CallThralls(Character boss, Character prey)
        {
            string prefab = ThrallName(boss);
            GameObject raise = prefab != null ? TraitKin.Prefab(prefab) : null;
            if (raise == null) { return; }

            if (prey == null || !prey.IsPlayer())
            {
                MonsterAI ai = boss.GetComponent<MonsterAI>();
                // When the attacker is not a player, the thralls go after whatever the boss's AI
                // is already targeting.
                prey = ai != null ? ai.GetTargetCreature() : prey;
            }

            int raised = 0;
            for (int i = 0; i < ThrallsEach; i++)
            {
                Vector3 spot;
                if (TraitKin.Spot(boss.transform.position, 6f, 10f, 6f, out spot) &&
                    TraitKin.Raise(raise, spot, Quaternion.identity, KinKind.Thrall, 0.5f, 0.5f, 90f, boss, prey) != null)
                {
                    raised++;
                }
            }

            if (raised > 0)
            {
                TraitFx.Send(CallFx, boss.GetCenterPoint(), boss.GetZDOID());
                Plugin.Detail("Boss affixes: " + ((UnityEngine.Object)boss).name + " called " + raised + " thrall(s).");
            }
        }

        // While its rebirth window lasts, an Endrborinn body mends a share of its health on each call.
        internal static void Own(TraitBody body, double clock)
        {
            if (!On || !Has(body.Boss, BossAffix.Endrborinn)) { return; }

            Character boss = body.Who;
            float until = body.View.GetZDO().GetFloat(RebornHash);
            if (until <= 0f || clock > until) { return; }
            float max = boss.GetMaxHealth();
            if (max <= 0f || boss.GetHealth() >= max) { return; }
            // Each call heals a tenth of the share; for example, with 1000 max health that is 10
            // health per call.
            boss.Heal(max * RebornShare / 10f, true);
        }

        // How much more loot a boss drops for the affixes it carries, when better loot is switched on.
        internal static float LootFactor(Character who)
        {
            if (!On || who == null || !who.IsBoss() || Affixes.BetterLoot == null || !Affixes.BetterLoot.Value) { return 1f; }
            int many = Many(Of(who));
            // Each affix adds 15%, so a boss with 3 affixes drops 1.45 times the loot.
            return many > 0 ? 1f + LootShare * many : 1f;
        }
    }
}
