using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

// Changing a companion's body, from its own menu.
//
// In place. A fresh object of the new body's prefab is created at the
// companion's position and rotation, every value stored for the companion is
// copied onto it, and the old body is destroyed.
//
// When the new body is a Viking and the old one was not, the new body is
// dressed under the companion's name, and a supporter's model index is
// applied where one is known.
namespace CysaRa.Content
{
    internal static class CompanionBodySwap
    {
        internal static Synced<bool> Enabled;

        private static float _lastSwap;

        internal static bool On { get { return Enabled != null && Enabled.Value; } }

        internal static string Word(string body)
        {
            return Loc.T("i56_body_" + body.ToLowerInvariant());
        }

        internal static string Next(string body, int direction)
        {
            string[] all = CompanionRole.Bodies;
            int index = Array.IndexOf(all, body);
            // A body not in the list counts as the first one.
            if (index < 0) index = 0;
            // Adding four times the length keeps the sum non-negative before the modulo, so a step
            // of -1 from the first body wraps to the last. With five bodies, index 0 and direction
            // -1 give (0 - 1 + 20) % 5 = 4.
            return all[(index + direction + all.Length * 4) % all.Length];
        }

        // The private ZDO value tables that hold everything stored for an object.
        private static readonly AccessTools.FieldRef<Dictionary<ZDOID, BinarySearchDictionary<int, float>>> Floats = SafeAccess.StaticFieldRef<Dictionary<ZDOID, BinarySearchDictionary<int, float>>>(typeof(ZDOExtraData), "s_floats");
        private static readonly AccessTools.FieldRef<Dictionary<ZDOID, BinarySearchDictionary<int, Vector3>>> Vecs = SafeAccess.StaticFieldRef<Dictionary<ZDOID, BinarySearchDictionary<int, Vector3>>>(typeof(ZDOExtraData), "s_vec3");
        private static readonly AccessTools.FieldRef<Dictionary<ZDOID, BinarySearchDictionary<int, Quaternion>>> Quats = SafeAccess.StaticFieldRef<Dictionary<ZDOID, BinarySearchDictionary<int, Quaternion>>>(typeof(ZDOExtraData), "s_quats");
        private static readonly AccessTools.FieldRef<Dictionary<ZDOID, BinarySearchDictionary<int, int>>> Ints = SafeAccess.StaticFieldRef<Dictionary<ZDOID, BinarySearchDictionary<int, int>>>(typeof(ZDOExtraData), "s_ints");
        private static readonly AccessTools.FieldRef<Dictionary<ZDOID, BinarySearchDictionary<int, long>>> Longs = SafeAccess.StaticFieldRef<Dictionary<ZDOID, BinarySearchDictionary<int, long>>>(typeof(ZDOExtraData), "s_longs");
        private static readonly AccessTools.FieldRef<Dictionary<ZDOID, BinarySearchDictionary<int, string>>> Strings = SafeAccess.StaticFieldRef<Dictionary<ZDOID, BinarySearchDictionary<int, string>>>(typeof(ZDOExtraData), "s_strings");
        private static readonly AccessTools.FieldRef<Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>>> Bytes = SafeAccess.StaticFieldRef<Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>>>(typeof(ZDOExtraData), "s_byteArrays");

        internal static bool Swap(Character companion, string body)
        {
            Player player = Player.m_localPlayer;
            if (!On || companion == null || player == null ||
                ZNetScene.instance == null || ZDOMan.instance == null) return false;
            // Swaps are at least two seconds apart, so a repeated menu press cannot start a second
            // replacement before the first is settled.
            if (Time.time - _lastSwap < 2f) return false;

            ZNetView view = companion.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || companion.IsDead()) return false;
            if (CompanionRole.BodyOf(companion) == body) return false;

            string targetPrefab = CompanionRole.PrefabFor(CompanionRole.Read(view), body);
            if (ZNetScene.instance.GetPrefab(targetPrefab) == null)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("i56_body_missing", Word(body)));
                return false;
            }

            // Ownership is claimed first so that this client, which also owns the new ZDO, is the
            // one holding the companion while it is replaced.
            if (!view.IsOwner()) view.ClaimOwnership();

            ZDO old = view.GetZDO();
            Vector3 position = companion.transform.position;
            Quaternion rotation = companion.transform.rotation;

            ZDO fresh = ZDOMan.instance.CreateNewZDO(position, targetPrefab.GetStableHashCode());
            fresh.SetOwner(ZDOMan.GetSessionID());
            fresh.SetRotation(rotation);
            fresh.Persistent = old.Persistent;
            fresh.Distant = old.Distant;
            fresh.Type = old.Type;

            // The new ZDO gets every stored float, vector, rotation, int, long, string and byte
            // array of the old one under the same keys, so the companion's saved data carries over
            // to the new body.
            Copy(old.m_uid, fresh);

            // A body that becomes a Viking is dressed under the companion's name.
            string name = companion.m_name;
            // The check reads the old companion, so dressing happens only when the body turns into
            // a Viking, never when a Viking is swapped for a Viking.
            if (body == "Viking" && !VikingBody.IsViking(companion))
            {
                VikingBody.Dress(fresh, name);
                int torso = Supporters.BodyFor(name);
                // A negative index means no model index is known for this name, and the copied
                // value is left as it is.
                if (torso >= 0) fresh.Set(ZDOVars.s_modelIndex, torso);
            }

            _lastSwap = Time.time;

            // Destroying the old body comes last, after its values are copied to the new ZDO and
            // _lastSwap is set, so the old body's stored data is still there to read while the new
            // one is filled in.
            ZNetScene.instance.Destroy(companion.gameObject);
            player.Message(MessageHud.MessageType.Center, Loc.T("i56_body_done", name, Word(body)));
            Plugin.Log.LogInfo("Companion " + name + " changed body to " + body + ".");
            return true;
        }

        private static void Copy(ZDOID from, ZDO to)
        {
            CopyAll(Floats, from, (key, value) => to.Set(key, value));
            CopyAll(Vecs, from, (key, value) => to.Set(key, value));
            CopyAll(Quats, from, (key, value) => to.Set(key, value));
            CopyAll(Ints, from, (key, value) => to.Set(key, value));
            CopyAll(Longs, from, (key, value) => to.Set(key, value));
            CopyAll(Strings, from, (key, value) => to.Set(key, value));
            CopyAll(Bytes, from, (key, value) => to.Set(key, value));
        }

        private static void CopyAll<T>(AccessTools.FieldRef<Dictionary<ZDOID, BinarySearchDictionary<int, T>>> table, ZDOID from, Action<int, T> set)
        {
            // A table whose field could not be reached is skipped, and the other value types are
            // still copied.
            if (table == null) return;

            Dictionary<ZDOID, BinarySearchDictionary<int, T>> all = table();
            BinarySearchDictionary<int, T> values;
            if (all == null || !all.TryGetValue(from, out values) || values == null) return;

            // The entries are copied into a list before the loop, so writes made through set
            // cannot change the table while it is being walked.
            foreach (KeyValuePair<int, T> value in new List<KeyValuePair<int, T>>(values))
            {
                set(value.Key, value.Value);
            }
        }
    }

    // A companion's bow and crossbow rolls follow a skill, the way a player's do.
    //
    // The skill is that of its owner when the companion scales to the owner's
    // skill (or when companion levels are off), otherwise the companion's own
    // level against the maximum level. Stars divide the result.
    [HarmonyPatch]
    internal static class CompanionBowSkill
    {
        internal static bool On { get { return Plugin.CompanionBowsFollowSkill != null && Plugin.CompanionBowsFollowSkill.Value; } }

        internal static bool Ranged(Skills.SkillType skill)
        {
            return skill == Skills.SkillType.Bows || skill == Skills.SkillType.Crossbows;
        }

        internal static bool Applies(Character character, Skills.SkillType skill)
        {
            return On && Ranged(skill) && character != null && !character.IsPlayer() &&
                   character.m_group == "CysaRaCompanion";
        }

        // The skill factor to roll with, or -1 to leave the method alone.
        internal static float SkillOf(Character character, Skills.SkillType skill)
        {
            ZNetView view = character.GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;

            // Without companion levels there is no own level to use, so the owner's skill is tried
            // instead.
            bool bySkill = Plugin.CompanionScaleToSkill != null && Plugin.CompanionScaleToSkill.Value ||
                           !CompanionLevels.On;

            Player player = Player.m_localPlayer;
            if (bySkill && player != null && zdo != null && CompanionDismiss.BelongsTo(zdo, player))
            {
                return Mathf.Clamp01(player.GetSkillFactor(skill));
            }

            // When the owner's skill cannot be used, because the local player is absent or does
            // not own this companion, the companion's own level is used if levels are on.
            if (CompanionLevels.On) return Factor(CompanionLevels.Level(character), CompanionLevels.MaxLevel);

            return -1f;
        }

        internal static float Factor(int level, int maxLevel)
        {
            // Both values are raised to at least 1, so a zero maximum never divides by zero. Level
            // 5 of 20 gives 0.25, and level 30 of 20 is clamped to 1.
            return Mathf.Clamp01((float)Mathf.Max(1, level) / Mathf.Max(1, maxLevel));
        }

        // A band of +/-0.15 around a center that runs from 0.4 at no skill to
        // 1.0 at full skill, clamped to 0..1.
        internal static float Roll(float skillFactor, float random)
        {
            float center = Mathf.Lerp(0.4f, 1f, Mathf.Clamp01(skillFactor));
            // At skill 0 the roll falls between 0.25 and 0.55. At skill 1 the band 0.85..1.15 is
            // clamped to 0.85..1.
            return Mathf.Lerp(Mathf.Clamp01(center - 0.15f), Mathf.Clamp01(center + 0.15f), Mathf.Clamp01(random));
        }

        internal static float StarBonus(int stars)
        {
            // One star or none gives 1, and each further star adds 0.5, so level 3 gives 2 and
            // halves the roll.
            return 1f + Mathf.Max(0, stars - 1) * 0.5f;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), nameof(Character.GetRandomSkillFactor))]
        private static bool LikeAPlayer(Character __instance, Skills.SkillType skill, ref float __result)
        {
            if (!Applies(__instance, skill)) return true;

            float factor = SkillOf(__instance, skill);
            // A negative factor means no skill source is available, so the game's own roll runs
            // unchanged.
            if (factor < 0f) return true;

            __result = Roll(factor, UnityEngine.Random.value) / StarBonus(__instance.GetLevel());
            return false;
        }
    }
}
