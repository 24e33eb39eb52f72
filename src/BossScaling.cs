using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    // A boss pays for your company: its health, damage and summons grow
    // with the players in range, and alone it gets some relief.
    internal static class BossScaling
    {
        internal static Synced<bool> Enabled;
        internal static Synced<int> MostPlayers;
        internal static Synced<float> HealthShare;
        internal static Synced<float> DamageShare;
        internal static Synced<float> SummonShare;
        internal static Synced<float> AloneRelief;
        internal static Synced<bool> GrowWithWorld;
        private const float Bend = 0.8f;
        private const float DamageCeiling = 1.5f;
        private const float SummonCeiling = 3f;
        // How many bosses the world may be ahead of this one, and what
        // each of them adds.
        private const int MostAhead = 4;
        private const float AheadHealth = 0.15f;
        private const float AheadDamage = 0.05f;
        internal static bool On
        {
            get { return Enabled != null && Enabled.Value; }
        }
        // Takes the boss order from the vanilla boss this is a copy of,
        // or the fallback when that one has none.
        internal static void Follow(Character who, string vanilla, int fallback)
        {
            if (who == null) { return; }
            var source = PrefabManager.Instance.GetPrefab(vanilla);
            var boss = source != null ? source.GetComponent<Character>() : null;
            // A copy keeps the vanilla boss's order only when that order is above zero. Otherwise,
            // and when the prefab or its Character is missing, the fallback is used.
            who.m_bossOrder = boss != null && boss.m_bossOrder > 0
                ? boss.m_bossOrder
                : fallback;
        }
        internal static bool Counts(Character who)
        {
            return On && who != null && who.m_boss && !who.IsPlayer();
        }
        // The players in the game's difficulty range, floored at one and
        // capped at MostPlayers.
        private static int Band(Vector3 where)
        {
            if (Game.instance == null) { return 1; }
            // The default is 10 before the config is bound. A configured value is held to 1..20.
            int most = MostPlayers == null ? 10 : Mathf.Clamp(MostPlayers.Value, 1, 20);
            return Mathf.Clamp(Player.GetPlayersInRangeXZ(where, Game.instance.m_difficultyScaleRange), 1, most);
        }
        // How many bosses the world has beaten past this one.
        private static int Ahead(Character who)
        {
            if (GrowWithWorld == null || !GrowWithWorld.Value || who == null)
            {
                return 0;
            }
            // The world count minus this boss's order plus one. A result below zero means this
            // boss is ahead of the world and counts as none.
            return Mathf.Clamp(BossProgress.WorldCount() - (who.m_bossOrder + 1), 0, MostAhead);
        }
        internal static float Health(Character who, Vector3 where)
        {
            int near = Band(where);
            float share = HealthShare == null ? 0.6f : Mathf.Clamp(HealthShare.Value, 0f, 2f);
            float relief = AloneRelief == null ? 0.85f : Mathf.Clamp(AloneRelief.Value, 0.25f, 1f);
            // Alone, the boss gets AloneRelief instead of growth. With more players the increase
            // bends below linear: at the 0.6 default, 3 players give 1 + 0.6 * 2^0.8, about 2.04.
            float party = near <= 1 ? relief : 1f + (share * Mathf.Pow(near - 1, Bend));
            // Each boss the world is ahead adds 15% on top of the party factor, so 4 ahead times
            // 1.6.
            return party * (1f + (AheadHealth * Ahead(who)));
        }
        internal static float Damage(Character who, Vector3 where)
        {
            int near = Band(where);
            float share = DamageShare == null ? 0.10f : Mathf.Clamp(DamageShare.Value, 0f, 1f);
            // The party part stops at DamageCeiling before the world part multiplies in, so the
            // total can still go past 1.5.
            return Mathf.Min(1f + (share * (near - 1)), DamageCeiling)
                 * (1f + (AheadDamage * Ahead(who)));
        }
        internal static float Summons(Character who, Vector3 where)
        {
            return Summons(who, Band(where));
        }
        internal static float Summons(Character who, int near)
        {
            int most = MostPlayers == null ? 10 : Mathf.Clamp(MostPlayers.Value, 1, 20);
            // The count is clamped again here because this overload may be called with a raw
            // count.
            int n = Mathf.Clamp(near, 1, most);
            float share = SummonShare == null ? 0.35f : Mathf.Clamp(SummonShare.Value, 0f, 2f);
            // Summons grow with the world at the damage rate.
            return Mathf.Min(1f + (share * (n - 1)), SummonCeiling)
                 * (1f + (AheadDamage * Ahead(who)));
        }
        // What a boss's damage hooks owe over or under the game's own
        // difficulty scaling, or 1 when they owe none.
        internal static float TakenFactor(Character boss)
        {
            if (!Counts(boss) || Game.instance == null) { return 1f; }
            var at = boss.transform.position;
            // The floor keeps the divisor above zero when HealthShare and AloneRelief would leave
            // it tiny.
            float own = Mathf.Max(AheadDamage, Health(boss, at));
            float judged = Game.instance.GetDifficultyDamageScaleEnemy(at);
            // The boss's extra health is applied as less damage taken, and the game's own enemy
            // scaling is divided out so it is not counted twice. For example, a factor of 2 and a
            // judged 1.3 give 1 / 2.6.
            return judged <= 0f ? 1f : 1f / own / judged;
        }
        internal static float DealtFactor(Character boss, Vector3 where)
        {
            if (!Counts(boss) || Game.instance == null) { return 1f; }
            float own = Mathf.Max(AheadDamage, Damage(boss, where));
            float judged = Game.instance.GetDifficultyDamageScalePlayer(where);
            // The game's player-damage scaling is divided out so only this mod's factor remains. A
            // non-positive judged value leaves damage unchanged.
            return judged <= 0f ? 1f : own / judged;
        }
        internal static void Raise(SpawnAbility ability, Character owner)
        {
            if (ability == null || !Counts(owner)) { return; }
            float f = Summons(owner, owner.transform.position);
            // Only increases are applied. A factor of 1 or less leaves the ability as it is.
            if (f <= 1f) { return; }
            // At least one summon, and the maximum is never below the minimum after rounding.
            int low = Mathf.Max(1, Mathf.RoundToInt(ability.m_minToSpawn * f));
            int high = Mathf.Max(low, Mathf.RoundToInt(ability.m_maxToSpawn * f));
            ability.m_minToSpawn = low;
            ability.m_maxToSpawn = high;
            if (ability.m_maxSpawned > 0)
            {
                // A cap is only raised, and only when one is set. A cap of zero is left at zero.
                ability.m_maxSpawned = Mathf.Max(ability.m_maxSpawned,
                    Mathf.RoundToInt(ability.m_maxSpawned * f));
            }
        }
    }
}
