/*
 * Hooks four methods of another BepInEx plugin, reached only through type and method names, so
 * that this mod's creatures, the tames it made tameable and mounts under its saddles get a
 * different answer than the other plugin would give. Hook runs from a prefix on ZNetScene.Awake.
 * It finds the other plugin's assembly through the Chainloader and patches the nested Owner,
 * Stance, Mount and Ridden classes late via Plugin.PatchLate. Each postfix flips the other
 * plugin's answer in one direction only, swallows its own errors and counts what it changed.
 * Per-kind and per-saddle answers are cached in static dictionaries that all four share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

namespace CysaRa.Patches
{
    // Keeps CysaRa's own creatures, the tames it made tameable and mounts wearing a
    // CysaRa saddle out of Monster Mayhem's stances, saddle keys and creature
    // changes, the way Monster Mayhem already leaves Odin Horse alone. Its types are
    // found by name and patched late, only when Monster Mayhem is loaded.
    [HarmonyPatch]
    internal static class MayhemKeepsOff
    {
        /// <summary>
        /// These names must match the other plugin's types exactly. Find looks them up with
        /// throwOnError false, so a renamed type comes back null and its patch is simply not made.
        /// </summary>
        internal const string OwnerType = "BrivovelMonsterMayhem.Compatibility.OdinHorseCompatibility";
        internal const string StanceType = "BrivovelMonsterMayhem.Features.Taming.TamedStanceRegistry";
        internal const string MountType = "BrivovelMonsterMayhem.Features.Taming.MountInteractionService";

        /// <summary>
        /// Cached field lookup for the profile's type. It is looked up again whenever a profile of
        /// a different type arrives.
        /// </summary>
        private static FieldInfo _fallback;
        /// <summary>
        /// Set once PatchLate returns false for any class. After that Hook never tries again.
        /// </summary>
        private static bool _failed;
        private static bool _told;

        /// <summary>
        /// Raised by the postfixes and never reset here. Ridden raises none of them.
        /// </summary>
        internal static int CreaturesKept;
        internal static int TamesKept;
        internal static int SaddlesKept;

        // Prefab hashes of the creatures CysaRa made tameable.
        private static readonly HashSet<int> MadeTameable = new HashSet<int>();

        // Prefab hash to whether it is one of ours, decided once per kind.
        private static readonly Dictionary<int, bool> OurKinds = new Dictionary<int, bool>();

        // Saddle item instance to whether it is one of ours.
        private static readonly Dictionary<int, bool> OurSaddles = new Dictionary<int, bool>();

        /// <summary>
        /// Stored by stable hash so it can be compared with ZDO prefab hashes. Null or empty names
        /// are ignored, and a repeated name changes nothing.
        /// </summary>
        internal static void Made(string prefabName)
        {
            if (!string.IsNullOrEmpty(prefabName))
            {
                MadeTameable.Add(prefabName.GetStableHashCode());
            }
        }

        internal static bool MadeByUs(string prefabName)
        {
            return !string.IsNullOrEmpty(prefabName) && MadeTameable.Contains(prefabName.GetStableHashCode());
        }

        /// <summary>
        /// Returns null when the other plugin is not loaded or has no Instance, so every Target
        /// method below then returns null too.
        /// </summary>
        private static Type Find(string name)
        {
            BepInEx.PluginInfo info;
            if (!Chainloader.PluginInfos.TryGetValue("brivovel.astafaraios.BrivovelMonsterMayhem", out info) || info?.Instance == null)
            {
                return null;
            }

            return info.Instance.GetType().Assembly.GetType(name, false);
        }

        internal static MethodBase OwnerTarget()
        {
            Type type = Find(OwnerType);
            return type == null ? null : AccessTools.Method(type, "OwnsCreature", new[] { typeof(GameObject) });
        }

        internal static MethodBase StanceTarget()
        {
            Type type = Find(StanceType);
            return type == null ? null : AccessTools.Method(type, "Resolve", new[] { typeof(Tameable) });
        }

        internal static MethodBase MountTarget()
        {
            Type type = Find(MountType);
            // TryGet's second parameter is a by-ref Sadle, so the signature needs MakeByRefType,
            // or AccessTools would match no overload.
            return type == null ? null : AccessTools.Method(type, "TryGet", new[] { typeof(Tameable), typeof(Sadle).MakeByRefType() });
        }

        internal static MethodBase RiddenTarget()
        {
            Type type = Find(MountType);
            return type == null ? null : AccessTools.Method(type, "IsBeingRidden", new[] { typeof(Tameable) });
        }

        // Whether the target already carries a postfix from the given patch class.
        private static bool Hooked(MethodBase target, Type by)
        {
            // Checks only for postfixes whose method is declared in the given class, so patches
            // from anyone else do not count.
            var info = target == null ? null : Harmony.GetPatchInfo(target);
            return info != null && info.Postfixes.Any(p => p.PatchMethod.DeclaringType == by);
        }

        /// <summary>
        /// True only when all four targets resolve and each carries its own postfix.
        /// </summary>
        internal static bool Applied
        {
            get
            {
                return Hooked(OwnerTarget(), typeof(Owner))
                    && Hooked(StanceTarget(), typeof(Stance))
                    && Hooked(MountTarget(), typeof(Mount))
                    && Hooked(RiddenTarget(), typeof(Ridden));
            }
        }

        /// <summary>
        /// Uses the networked prefab hash when there is a ZDO. Otherwise it hashes the prefab name
        /// taken from the object itself. The ZDO is handed back through zdo.
        /// </summary>
        private static int KindOf(GameObject go, out ZDO zdo)
        {
            ZNetView view = go.GetComponent<ZNetView>();
            zdo = view != null ? view.GetZDO() : null;
            if (zdo == null)
            {
                return Utils.GetPrefabName(go).GetStableHashCode();
            }

            return zdo.GetPrefab();
        }

        internal static bool OurCreature(GameObject go)
        {
            if (go == null)
            {
                return false;
            }

            // Without a ZDO there is no prefab hash to key the cache by, so the name is checked
            // every time.
            ZNetView view = go.GetComponent<ZNetView>();
            ZDO zdo = view != null ? view.GetZDO() : null;
            if (zdo == null)
            {
                return ServerOnlyMode.OurName(Utils.GetPrefabName(go));
            }

            int kind = zdo.GetPrefab();
            bool ours;
            if (OurKinds.TryGetValue(kind, out ours))
            {
                return ours;
            }

            // If the scene does not yet know the prefab, the answer comes from the object's name
            // and is not cached, so a later call can still cache the proper answer.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(kind) : null;
            if (prefab == null)
            {
                return ServerOnlyMode.OurName(Utils.GetPrefabName(go));
            }

            ours = ServerOnlyMode.OurName(prefab.name);
            OurKinds[kind] = ours;
            return ours;
        }

        internal static bool OurSaddle(Tameable tame)
        {
            ItemDrop saddle = tame != null ? tame.m_saddleItem : null;
            if (saddle == null)
            {
                return false;
            }

            // Cached per saddle ItemDrop object by its instance ID, not per prefab.
            int id = saddle.GetInstanceID();
            bool ours;
            if (!OurSaddles.TryGetValue(id, out ours))
            {
                ours = ServerOnlyMode.OurName(saddle.name);
                OurSaddles[id] = ours;
            }

            return ours;
        }

        // Whether the stance profile Monster Mayhem resolved is its conservative fallback.
        private static bool Fallback(object profile)
        {
            if (profile == null)
            {
                return false;
            }

            if (_fallback == null || _fallback.DeclaringType != profile.GetType())
            {
                _fallback = AccessTools.Field(profile.GetType(), "ConservativeFallback");
            }

            // Counts as fallback only when the field exists and holds a boxed true. A missing
            // field or a non-bool value gives false.
            return _fallback != null && _fallback.GetValue(profile) is bool on && on;
        }

        internal static bool TameOfOurs(Tameable tame, object profile)
        {
            // Only fallback profiles are taken away, so a tame the other plugin has a real profile
            // for keeps that profile.
            if (tame == null || !Fallback(profile))
            {
                return false;
            }

            ZDO zdo;
            return MadeTameable.Contains(KindOf(tame.gameObject, out zdo));
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static void BeforeCreatures()
        {
            // As a prefix, this patches the other plugin before the game's ZNetScene.Awake body
            // runs.
            Hook();
        }

        internal static void Hook()
        {
            // A null owner target means the other plugin is absent, so nothing is patched at all.
            // Hook can run on every ZNetScene.Awake; Prepare below keeps repeats from stacking a
            // second patch.
            if (_failed || OwnerTarget() == null)
            {
                return;
            }

            foreach (Type patch in new[] { typeof(Owner), typeof(Stance), typeof(Mount), typeof(Ridden) })
            {
                // Once one class fails, the classes after it are skipped.
                if (!_failed && !Plugin.PatchLate(patch))
                {
                    _failed = true;
                }
            }

            if (!_told && !_failed)
            {
                _told = true;
                Plugin.Log.LogInfo("Monster Mayhem is installed. CysaRa keeps its own companions, horses, dragons and other creatures, the tames it made tameable that Monster Mayhem does not know, and mounts wearing a CysaRa saddle out of Monster Mayhem's stances, saddle keys and creature changes, the same way Monster Mayhem already leaves Odin Horse alone. Monster Mayhem looks after every other tame.");
            }
        }

        // Our creatures are owned by someone else, as far as Monster Mayhem asks.
        [HarmonyPatch]
        private static class Owner
        {
            private static bool Prepare()
            {
                MethodBase target = OwnerTarget();
                // Returning false makes Harmony skip this class. Hooked keeps a second Hook call
                // from adding the postfix again.
                return target != null && !Hooked(target, typeof(Owner));
            }

            private static MethodBase TargetMethod()
            {
                return OwnerTarget();
            }

            [HarmonyPostfix]
            private static void Ours(GameObject __0, ref bool __result)
            {
                // Only a false answer can be turned true. A creature the other plugin already owns
                // is left as it is.
                if (__result || __0 == null)
                {
                    return;
                }

                // Errors are swallowed so the other plugin's call still returns whatever result it
                // has.
                try
                {
                    if (OurCreature(__0))
                    {
                        __result = true;
                        CreaturesKept++;
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        // Our tames get no stance of theirs.
        [HarmonyPatch]
        private static class Stance
        {
            private static bool Prepare()
            {
                MethodBase target = StanceTarget();
                return target != null && !Hooked(target, typeof(Stance));
            }

            private static MethodBase TargetMethod()
            {
                return StanceTarget();
            }

            [HarmonyPostfix]
            private static void Ours(Tameable __0, ref object __result)
            {
                // A null result means there was no profile to begin with. Setting it to null takes
                // the stance away from our tame.
                if (__result == null || __0 == null)
                {
                    return;
                }

                try
                {
                    if (TameOfOurs(__0, __result))
                    {
                        __result = null;
                        TamesKept++;
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        // A mount wearing our saddle is no mount of theirs.
        [HarmonyPatch]
        private static class Mount
        {
            private static bool Prepare()
            {
                MethodBase target = MountTarget();
                return target != null && !Hooked(target, typeof(Mount));
            }

            private static MethodBase TargetMethod()
            {
                return MountTarget();
            }

            [HarmonyPostfix]
            private static void Ours(Tameable __0, ref bool __result)
            {
                // Only turns true into false. The Sadle out value the other plugin set is left
                // untouched.
                if (!__result || __0 == null)
                {
                    return;
                }

                try
                {
                    if (OurSaddle(__0))
                    {
                        __result = false;
                        SaddlesKept++;
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        // A mount wearing our saddle with a rider on it counts as ridden.
        [HarmonyPatch]
        private static class Ridden
        {
            private static bool Prepare()
            {
                MethodBase target = RiddenTarget();
                return target != null && !Hooked(target, typeof(Ridden));
            }

            private static MethodBase TargetMethod()
            {
                return RiddenTarget();
            }

            [HarmonyPostfix]
            private static void Ours(Tameable __0, ref bool __result)
            {
                if (__result || __0 == null)
                {
                    return;
                }

                try
                {
                    // Needs all three conditions: for example, our saddle with no valid user stays
                    // not ridden.
                    if (OurSaddle(__0) && __0.m_saddle != null && __0.m_saddle.HaveValidUser())
                    {
                        __result = true;
                    }
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
