/*
 * Raises helper creatures from a prefab and records their kind, health share, damage share,
 * optional end time and master on the network object. Readers of those values clamp or reject bad
 * stored data and fall back to neutral defaults, so missing or corrupt values behave like an
 * ordinary creature. Expired combines the stored end time with the state of the master. NameOf and
 * MeaningOf turn a kind into localized text, with names cached per kind. Spot picks ground
 * positions for raised creatures, and Prefab resolves the creatures to copy.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Creatures raised by a creature trait: instantiated directly in the scene and tagged on their ZDO
    // with their kind, health and damage share, an optional expiry time and their master.
    internal static class TraitKin
    {
        internal const string KindKey = "MP_TraitKin";
        internal const string LifeKey = "MP_TraitKinLife";
        internal const string HitKey = "MP_TraitKinHit";
        internal const string UntilKey = "MP_TraitKinUntil";
        internal const string MasterKey = "MP_TraitKinMaster";

        /// <summary>
        /// The Life and Hit values are fractions between 0 and 1. The Seconds values are lifetimes
        /// added to network time when a creature is raised.
        /// </summary>
        internal const float SplitLife = 0.35f;
        internal const float SplitHit = 0.6f;
        internal const float CalledLife = 0.4f;
        internal const float CalledHit = 0.5f;
        internal const float CalledSeconds = 45f;
        internal const float EchoLife = 0.05f;
        internal const float EchoHit = 0.25f;
        internal const float EchoSeconds = 12f;
        internal const float ThrallLife = 0.5f;
        internal const float ThrallHit = 0.5f;
        internal const float ThrallSeconds = 90f;
        internal static readonly int UntilHash = StringExtensionMethods.GetStableHashCode(UntilKey);

        // Set while a kin is being instantiated, so other spawn hooks can leave it alone.
        internal static bool Quiet;

        /// <summary>
        /// A static flag, so the missing-prefab warning appears at most once for as long as the
        /// process runs.
        /// </summary>
        private static bool _toldMissing;

        internal static readonly int KindHash = StringExtensionMethods.GetStableHashCode(KindKey);
        internal static readonly int LifeHash = StringExtensionMethods.GetStableHashCode(LifeKey);
        internal static readonly int HitHash = StringExtensionMethods.GetStableHashCode(HitKey);
        internal static readonly KeyValuePair<int, int> MasterHash = ZDO.GetHashZDOID(MasterKey);

        private static readonly string[] NameKeys = new string[] { "", "traits1121_kin_split", "traits1121_kin_summon", "traits1121_kin_echo", "traits1121_kin_thrall" };
        private static readonly string[] MeanKeys = new string[] { "", "traits1121_kinmean_split", "traits1121_kinmean_summon", "traits1121_kinmean_echo", "traits1121_kinmean_thrall" };

        internal static KinKind KindOf(Character who)
        {
            if (who == null)
            {
                return KinKind.None;
            }
            ZNetView nv = who.GetComponent<ZNetView>();
            return nv == null || !nv.IsValid() ? KinKind.None : KindOf(nv.GetZDO());
        }

        internal static KinKind KindOf(ZDO zdo)
        {
            // Stored values outside 0..4 are pulled to the nearest end, so a stored 7 reads as 4
            // and a stored -2 reads as 0.
            return zdo == null ? KinKind.None : (KinKind)Mathf.Clamp(zdo.GetInt(KindHash, 0), 0, 4);
        }

        internal static float LifeOf(ZDO zdo)
        {
            if (zdo == null)
            {
                return 1f;
            }
            float v = zdo.GetFloat(LifeHash, 1f);
            // A missing, zero, negative or above-one value all count as full share. For example,
            // 1.5 reads as 1.
            return v > 0f && v <= 1f ? v : 1f;
        }

        internal static float HitOf(Character who)
        {
            if (who == null)
            {
                return 1f;
            }
            ZNetView nv = who.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid())
            {
                return 1f;
            }
            float v = nv.GetZDO().GetFloat(HitHash, 1f);
            return v > 0f && v <= 1f ? v : 1f;
        }

        internal static string MeaningOf(KinKind kind)
        {
            int slot = (int)kind;
            // Slot 0 and any slot past the table return an empty string instead of a key.
            return slot > 0 && slot < MeanKeys.Length ? Loc.T(MeanKeys[slot]) : "";
        }

        /// <summary>
        /// One lazily created cache per kind slot, keyed by the base name and holding the localized
        /// kin name.
        /// </summary>
        private static readonly Dictionary<string, string>[] Named = new Dictionary<string, string>[5];

        internal static void ForgetNames()
        {
            for (int i = 0; i < Named.Length; i++)
            {
                Named[i]?.Clear();
            }
        }

        internal static string NameOf(KinKind kind, string name)
        {
            int slot = (int)kind;
            if (slot <= 0 || slot >= NameKeys.Length || name == null)
            {
                return name;
            }
            Dictionary<string, string> have = Named[slot] ?? (Named[slot] = new Dictionary<string, string>(System.StringComparer.Ordinal));
            if (!have.TryGetValue(name, out string than))
            {
                // The cache is cleared when it grows past 256 entries, so it holds at most 257
                // names before it starts over.
                if (have.Count > 256)
                {
                    have.Clear();
                }
                than = Loc.T(NameKeys[slot], name);
                have[name] = than;
            }
            return than;
        }

        // Time, or the master being gone or dead.
        internal static bool Expired(ZDO zdo, double now)
        {
            if (zdo == null)
            {
                return false;
            }
            // An end time of 0 means the creature was raised without a time limit. The stored
            // value is absolute network time in seconds, as written by Raise.
            float until = zdo.GetFloat(UntilHash, 0f);
            if (until > 0f && now > until)
            {
                return true;
            }
            ZDOID master = zdo.GetZDOID(MasterHash);
            if (master.IsNone() || ZDOMan.instance == null)
            {
                return false;
            }
            // If the master's network object no longer exists, the kin is expired. If it exists
            // but is not loaded on this client, the kin is kept.
            if (ZDOMan.instance.GetZDO(master) == null)
            {
                return true;
            }
            GameObject near = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(master) : null;
            Character was = near != null ? near.GetComponent<Character>() : null;
            return was != null && was.IsDead();
        }

        internal static Character Raise(GameObject prefab, Vector3 at, Quaternion turn, KinKind kind, float life, float hit, float seconds, Character master, Character prey)
        {
            if (prefab == null || ZNetScene.instance == null)
            {
                return null;
            }
            // Quiet is reset in the finally block, so a failed Instantiate cannot leave other
            // spawn hooks switched off.
            Quiet = true;
            GameObject made;
            try
            {
                made = Object.Instantiate<GameObject>(prefab, at, turn);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("A trait could not bring " + prefab.name + " into the fight: " + ex.Message);
                made = null;
            }
            finally
            {
                Quiet = false;
            }
            if (made == null)
            {
                return null;
            }
            ZNetView nv = made.GetComponent<ZNetView>();
            Character kin = made.GetComponent<Character>();
            // A copy without a valid network view or Character component is destroyed rather than
            // left untagged in the scene.
            if (nv == null || !nv.IsValid() || kin == null)
            {
                Object.Destroy(made);
                return null;
            }
            ZDO zdo = nv.GetZDO();
            // Writes 0 to both Affixes values on the new object before the trait tags are added.
            zdo.Set(Affixes.KeyHash, 0);
            zdo.Set(Affixes.MoreHash, 0);
            zdo.Set(KindHash, (int)kind);
            zdo.Set(LifeHash, Mathf.Clamp(life, 0.01f, 1f));
            // The damage share is clamped to between EchoLife (0.05) and 1, while the health share
            // is clamped to between 0.01 and 1.
            zdo.Set(HitHash, Mathf.Clamp(hit, EchoLife, 1f));
            if (seconds > 0f && ZNet.instance != null)
            {
                // For example, a thrall raised at network time 1000 with 90 seconds gets an end
                // time of 1090.
                zdo.Set(UntilHash, (float)(ZNet.instance.GetTimeSeconds() + seconds));
            }
            if (master != null)
            {
                zdo.Set(MasterHash, master.GetZDOID());
            }
            // Runs only after the health tag has been written on the object.
            TraitPowers.Rehealth(kin);
            MonsterAI ai = made.GetComponent<MonsterAI>();
            if (ai != null)
            {
                ai.SetHuntPlayer(true);
                // TargetOf is null when the field could not be found; in that case the creature
                // still hunts players but starts without this prey.
                if (prey != null && TargetOf != null)
                {
                    TargetOf(ai) = prey;
                }
                ai.Alert();
            }
            TraitWatch.Note(kin);
            return kin;
        }

        internal static GameObject Prefab(Character from)
        {
            if (from == null || ZNetScene.instance == null)
            {
                return null;
            }
            // Looks up the registered prefab by the prefab name taken from the live instance's
            // game object.
            return ZNetScene.instance.GetPrefab(Utils.GetPrefabName(from.gameObject));
        }

        internal static GameObject Prefab(string name)
        {
            GameObject found = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (found == null && !_toldMissing && ZNetScene.instance != null)
            {
                _toldMissing = true;
                Plugin.Log.LogWarning("A boss called for " + name + " but it is not in this world's prefab list, so no thralls came. Everything else is unaffected.");
            }
            return found;
        }

        // Up to six tries at a ring around the point, on solid ground not too far above or below it.
        internal static bool Spot(Vector3 near, float least, float most, float height, out Vector3 spot)
        {
            // If every try fails, spot keeps the starting point and the method returns false.
            spot = near;
            if (ZoneSystem.instance == null)
            {
                return false;
            }
            for (int i = 0; i < 6; i++)
            {
                float angle = Random.Range(0f, Mathf.PI * 2f);
                Vector3 tryAt = near + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * Random.Range(least, most);
                // A try is accepted only when solid ground is found and its height is within
                // height of the starting point. The spot is then lifted 0.1 above the ground.
                if (ZoneSystem.instance.GetSolidHeight(tryAt, out float ground, 1000) && !(Mathf.Abs(ground - near.y) > height))
                {
                    tryAt.y = ground + 0.1f;
                    spot = tryAt;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A field accessor for MonsterAI.m_targetCreature obtained through SafeAccess; Raise
        /// treats a null result as unavailable.
        /// </summary>
        private static readonly AccessTools.FieldRef<MonsterAI, Character> TargetOf = SafeAccess.FieldRef<MonsterAI, Character>("m_targetCreature");
    }
}
