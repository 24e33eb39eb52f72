using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // What a companion knows about its owner's land, about hazards on the
    // ground, and about who is attacking it or the player it follows, and
    // how it names things when it speaks.
    //
    // Wards are tested against the companion's owner, the same way the game
    // tests them for a player, and chests the same way again.
    internal static class CompanionSense
    {
        private static T Delegate<T>(Type type, string name, Type[] args) where T : Delegate
        {
            return SafeAccess.Call<T>(type, name, args);
        }

        private static readonly Func<PrivateArea, bool> AreaEnabled =
            Delegate<Func<PrivateArea, bool>>(typeof(PrivateArea), "IsEnabled", Type.EmptyTypes);
        private static readonly Func<PrivateArea, long, bool> AreaPermits =
            Delegate<Func<PrivateArea, long, bool>>(typeof(PrivateArea), "IsPermitted", new[] { typeof(long) });
        private static readonly Func<Container, long, bool> ChestAllows =
            Delegate<Func<Container, long, bool>>(typeof(Container), "CheckAccess", new[] { typeof(long) });
        private static readonly FieldInfo AreasField =
            AccessTools.Field(typeof(PrivateArea), "m_allAreas");

        // ------------------------------------------------------------- someone

        // The companion's owner, which is a player's id or zero for a
        // companion nobody owns.
        internal static long OwnerId(ZNetView nview)
        {
            if (nview == null || !nview.IsValid()) return 0L;
            return nview.GetZDO()?.GetLong("MP_OwnerId", 0L) ?? 0L;
        }

        // Whether the owner may act at a point: the local player's own ward
        // test first, then every enabled ward covering the point. A ward the
        // owner built or is permitted on lets them in.
        internal static bool OwnerCanAccess(Vector3 point, long ownerId)
        {
            // The local ward test applies to whichever player runs this, not to the owner, and it
            // can only refuse.
            if (Player.m_localPlayer != null && !PrivateArea.CheckAccess(point, 0f, false, false)) return false;
            List<PrivateArea> areas;
            if (ownerId == 0L || AreaEnabled == null || AreaPermits == null
                || (areas = AreasField?.GetValue(null) as List<PrivateArea>) == null) return true;
            bool covered = false;
            bool blocked = false;
            foreach (PrivateArea area in areas)
            {
                if (area == null || !AreaEnabled(area) || Utils.DistanceXZ(area.transform.position, point) >= area.m_radius) continue;
                Piece piece = area.GetComponent<Piece>();
                if ((piece != null && piece.GetCreator() == ownerId) || AreaPermits(area, ownerId)) covered = true;
                else blocked = true;
            }
            // One ward that lets the owner in outweighs any number that would keep them out; a
            // point covered by no ward is open.
            return covered || !blocked;
        }

        // The same again for a chest, which also has to be unlocked and open
        // to the owner.
        internal static bool OwnerCanUse(Container chest, long ownerId)
        {
            if (chest == null) return false;
            if (ChestLock.Locked(chest)) return false;
            // The chest's own access test is only asked when there is an owner and the method was
            // found.
            if (ownerId != 0L && ChestAllows != null && !ChestAllows(chest, ownerId)) return false;
            return OwnerCanAccess(chest.transform.position, ownerId);
        }

        // ----------------------------------------------------------- the ground

        // Lava, deep water, or a burning area.
        internal static bool Hazard(Vector3 point)
        {
            if (ZoneSystem.instance != null && ZoneSystem.instance.IsLava(point)) return true;
            // Water counts as deep when its surface is more than 1.2 metres above the point.
            if (Floating.GetLiquidLevel(point, 1f, LiquidType.All) - point.y > 1.2f) return true;
            return EffectArea.IsPointInsideArea(point, EffectArea.Type.Burning, 0.5f) != null;
        }

        // The same test, except that the fire of a smelter does not count.
        internal static bool PickupHazard(Vector3 point)
        {
            if (ZoneSystem.instance != null && ZoneSystem.instance.IsLava(point)) return true;
            if (Floating.GetLiquidLevel(point, 1f, LiquidType.All) - point.y > 1.2f) return true;
            EffectArea fire = EffectArea.IsPointInsideArea(point, EffectArea.Type.Burning, 0.5f);
            // Fire that belongs to a smelter is exempt, so items lying by a smelter can still be
            // picked up.
            return fire != null && fire.GetComponentInParent<Smelter>() == null;
        }

        // ------------------------------------------------------- being struck

        private sealed class Blow
        {
            internal Character By;
            internal float At;
        }

        private const float StruckFor = 10f;
        private const float RemoteReach = 4f;

        private static readonly Dictionary<Character, Blow> Struck = new Dictionary<Character, Blow>();

        // Who last struck a player, a tamed creature or a companion, and when.
        // Old entries are cleared once the table grows past 64.
        internal static void Remember(Character victim, Character attacker)
        {
            // Self-inflicted damage is never recorded.
            if (victim == null || attacker == null || ReferenceEquals(attacker, victim)) return;
            if (!victim.IsPlayer() && !victim.IsTamed() && victim.GetComponent<CompanionBehaviour>() == null) return;
            // Old entries are only cleared when a new blow lands past 64 entries, so a stale entry
            // can stay until then; StruckBy ignores anything older than ten seconds anyway.
            if (Struck.Count > 64)
            {
                List<Character> gone = new List<Character>();
                foreach (KeyValuePair<Character, Blow> memory in Struck)
                    if (memory.Key == null || Time.time - memory.Value.At > StruckFor) gone.Add(memory.Key);
                foreach (Character character in gone) Struck.Remove(character);
            }
            Blow blow;
            // One entry per victim: the latest attacker replaces the earlier one.
            if (!Struck.TryGetValue(victim, out blow)) { blow = new Blow(); Struck[victim] = blow; }
            blow.By = attacker;
            blow.At = Time.time;
        }

        // ------------------------------------------------------- what is after

        internal static bool StruckBy(Character victim, Character attacker)
        {
            Blow blow;
            return victim != null && attacker != null && Struck.TryGetValue(victim, out blow)
                && ReferenceEquals(blow.By, attacker) && Time.time - blow.At < StruckFor;
        }

        // An alerted enemy simulated on another client, with no target known
        // here, counts when it is close to the companion or its leader.
        private static bool RemoteAndClose(Character enemy, MonsterAI ai, Character self, Character leader)
        {
            ZNetView nview = enemy.GetComponent<ZNetView>();
            // An enemy this client owns is left out, because its target is known here.
            if (nview == null || !nview.IsValid() || nview.IsOwner() || !ai.IsAlerted()) return false;
            Vector3 at = enemy.transform.position;
            if (self != null && Vector3.Distance(at, self.transform.position) < RemoteReach) return true;
            return leader != null && Vector3.Distance(at, leader.transform.position) < RemoteReach;
        }

        // Whether an enemy is coming at this companion or the player it
        // follows: it struck one of them recently, or its target is one of
        // them.
        internal static bool IsAfter(Character enemy, Character self, Character leader)
        {
            return IsAfter(enemy, self, leader, true);
        }

        // fallback is whether an enemy with no target here, simulated on
        // another client, still counts when it is close.
        internal static bool IsAfter(Character enemy, Character self, Character leader, bool fallback)
        {
            if (enemy == null) return false;
            // Having been struck recently counts before the target is looked at, since an enemy
            // can switch targets right after a hit.
            if (StruckBy(self, enemy) || (leader != null && StruckBy(leader, enemy))) return true;
            MonsterAI ai = enemy.GetBaseAI() as MonsterAI;
            if (ai == null) return false;
            Character target = ai.GetTargetCreature();
            // An enemy with no target here is only counted when the fallback is allowed.
            if (target == null) return fallback && RemoteAndClose(enemy, ai, self, leader);
            return ReferenceEquals(target, self) || (leader != null && ReferenceEquals(target, leader));
        }

        // The nearest enemy within the radius, optionally only one that is
        // after the companion or its leader.
        internal static Character NearestThreat(Character self, Vector3 center, float radius, Character leader, bool mustBeAfter)
        {
            if (self == null || radius <= 0f) return null;
            Character best = null;
            // The radius is treated as a squared bound and then narrowed to the best found, so
            // each match has to be nearer than the last.
            float bestSq = radius * radius;
            foreach (Character other in Character.GetAllCharacters())
            {
                if (!CompanionFight.Fair(other)) continue;
                float sq = (other.transform.position - center).sqrMagnitude;
                if (sq > bestSq || !BaseAI.IsEnemy(self, other)) continue;
                if (mustBeAfter && !IsAfter(other, self, leader)) continue;
                best = other;
                bestSq = sq;
            }
            return best;
        }

        // The nearest enemy within the radius whose target is the given
        // victim.
        internal static Character NearestAfter(Character self, Vector3 center, float radius, Character victim)
        {
            if (self == null || victim == null || radius <= 0f) return null;
            Character best = null;
            float bestSq = radius * radius;
            foreach (Character other in Character.GetAllCharacters())
            {
                if (!CompanionFight.Fair(other)) continue;
                float sq = (other.transform.position - center).sqrMagnitude;
                if (sq > bestSq || !BaseAI.IsEnemy(self, other)) continue;
                MonsterAI ai = other.GetBaseAI() as MonsterAI;
                // Only a MonsterAI has a target to compare.
                if (ai == null || !ReferenceEquals(ai.GetTargetCreature(), victim) || sq > bestSq) continue;
                best = other;
                bestSq = sq;
            }
            return best;
        }

        // ------------------------------------------------------------- plain speech

        // The token is run through Localization first (a name with no entry
        // passes straight back) and then read as a lower-case word.
        internal static string Plain(string token)
        {
            if (string.IsNullOrEmpty(token)) return Loc.T("compb_something");
            string spoken = token;
            if (Localization.instance != null) spoken = Localization.instance.Localize(token);
            spoken = spoken.Trim();
            if (spoken.Length == 0) return Loc.T("compb_something");
            // A token that localizes to blanks falls back to "something", like a null one.
            return spoken.ToLowerInvariant();
        }

        // The noun with "a" or "an" in front of it, chosen by its first
        // letter.
        internal static string A(string noun)
        {
            if (string.IsNullOrEmpty(noun)) return Loc.T("compb_something");
            // Chosen by a vowel letter alone, so words like "hour" or "unicorn" get the other
            // article.
            return Loc.T("aeiou".IndexOf(char.ToLowerInvariant(noun[0])) >= 0 ? "compb_article_an" : "compb_article_a", noun);
        }

        // What an object's name sounds like if it is never translated:
        // "GreydwarfBrute" as "greydwarf brute", "Tankard_dvergr" as "tankard
        // dvergr" and "SharpeningStone" as "sharpening stone".
        internal static string Tidy(string objectName)
        {
            if (string.IsNullOrEmpty(objectName)) return Loc.T("compb_something");
            string clean = objectName.Replace("(Clone)", "");
            System.Text.StringBuilder words = new System.Text.StringBuilder();
            char previous = ' ';
            foreach (char c in clean)
            {
                // Digits are dropped, so "Stone2" reads as "stone".
                if (char.IsDigit(c)) continue;
                if (c == '_' || c == '-') { if (previous != ' ') { words.Append(' '); previous = ' '; } continue; }
                // A space goes in only when an upper-case letter follows a lower-case one, so runs
                // of capitals stay together: "HP" becomes "hp".
                if (char.IsUpper(c) && previous != ' ' && words.Length > 0 && !char.IsUpper(previous)) words.Append(' ');
                words.Append(char.ToLowerInvariant(c));
                previous = c;
            }
            string spoken = words.ToString().Trim();
            return spoken.Length == 0 ? Loc.T("compb_something") : spoken;
        }
    }

    // Records who struck whom each time a character takes damage.
    [HarmonyPatch]
    internal static class CompanionStruck
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static void Remember(Character __instance, HitData hit)
        {
            // Hits on characters that are already dead are not remembered.
            if (__instance == null || hit == null || __instance.IsDead()) return;
            CompanionSense.Remember(__instance, hit.GetAttacker());
        }
    }
}
