// A small working replacement of what the loader's Harmony fork adds to Harmony, written over Lib.Harmony: its class processor leaves unannotated classes alone.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace HarmonyLib
{
    /// <summary>
    /// The loader's Harmony fork patches a class through PatchClassProcessor.Patch only when the class (or one of its
    /// methods) carries a Harmony attribute; for any other class Patch() gives null and runs nothing of it (no Prepare,
    /// no TargetMethod). Lib.Harmony runs every class, so this puts a prefix on PatchClassProcessor.Patch that does what
    /// the fork does. The loader applies it once, before any plug-in is made.
    /// </summary>
    public static class ClassProcessorFork
    {
        private const string HarmonyId = "BepInEx.HarmonyX.ClassProcessor";

        private static readonly object Gate = new object();
        private static AccessTools.FieldRef<PatchClassProcessor, Type> _containerType;
        private static Harmony _harmony;

        /// <summary>Whether the fork's behaviour is in place.</summary>
        public static bool Applied { get; private set; }

        /// <summary>Why the fork's behaviour could not be put in place (null when it was, or was never tried).</summary>
        public static string Failure { get; private set; }

        /// <summary>Puts the fork's class processor behaviour in place; later calls do nothing.</summary>
        public static bool Apply()
        {
            lock (Gate)
            {
                if (Applied || Failure != null)
                {
                    return Applied;
                }
                try
                {
                    FieldInfo field = AccessTools.Field(typeof(PatchClassProcessor), "containerType");
                    MethodInfo patch = AccessTools.Method(typeof(PatchClassProcessor), nameof(PatchClassProcessor.Patch), Type.EmptyTypes);
                    if (field == null || field.FieldType != typeof(Type) || patch == null)
                    {
                        Failure = "this Lib.Harmony's PatchClassProcessor has no class field or Patch method";
                        return false;
                    }
                    _containerType = AccessTools.FieldRefAccess<PatchClassProcessor, Type>(field);
                    _harmony = new Harmony(HarmonyId);
                    _harmony.Patch(patch, prefix: new HarmonyMethod(typeof(ClassProcessorFork), nameof(LeaveUnannotatedAlone)));
                    Applied = true;
                    return true;
                }
                catch (Exception error)
                {
                    Failure = error.Message;
                    return false;
                }
            }
        }

        /// <summary>Whether the class or one of its own methods carries a Harmony attribute (HarmonyPatch and the like).</summary>
        private static bool IsAnnotated(Type type)
        {
            if (type == null)
            {
                return false;
            }
            if (type.GetCustomAttributes(typeof(HarmonyAttribute), true).Length > 0)
            {
                return true;
            }
            const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly;
            foreach (MethodInfo method in type.GetMethods(all))
            {
                if (method.GetCustomAttributes(typeof(HarmonyAttribute), true).Length > 0)
                {
                    return true;
                }
            }
            return false;
        }

        private static bool LeaveUnannotatedAlone(PatchClassProcessor __instance, ref List<MethodInfo> __result)
        {
            try
            {
                if (IsAnnotated(_containerType(__instance)))
                {
                    return true;
                }
            }
            catch (Exception)
            {
                // A class whose attributes cannot be read goes to Lib.Harmony, which reports it.
                return true;
            }
            __result = null;
            return false;
        }
    }
}
