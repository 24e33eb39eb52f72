// A small working replacement of what the loader's Harmony fork adds to Harmony, written over Lib.Harmony.
using System;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        private static readonly ConditionalWeakTable<PatchInfo, Patch[]> Manipulators = new ConditionalWeakTable<PatchInfo, Patch[]>();

        /// <summary>Takes off every patch this Harmony instance made.</summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }

        /// <summary>Patch with an IL manipulator as well; Lib.Harmony has none, so only a null one is taken.</summary>
        public static MethodInfo Patch(this Harmony harmony, MethodBase original, HarmonyMethod prefix = null, HarmonyMethod postfix = null,
            HarmonyMethod transpiler = null, HarmonyMethod finalizer = null, HarmonyMethod ilmanipulator = null)
        {
            if (ilmanipulator != null)
            {
                throw new NotSupportedException("IL manipulators are not supported by Lib.Harmony");
            }
            return harmony.Patch(original, prefix, postfix, transpiler, finalizer);
        }

        extension(PatchInfo info)
        {
            public Patch[] ilmanipulators
            {
                get => Manipulators.TryGetValue(info, out Patch[] patches) ? patches : new Patch[0];
                set => Manipulators.AddOrUpdate(info, value ?? new Patch[0]);
            }
        }
    }
}
