// A small working replacement of what the loader's Harmony fork adds to Harmony, written over Lib.Harmony.
using System.Linq;
using System.Reflection;

namespace HarmonyLib.Public.Patching
{
    public static class PatchManager
    {
        /// <summary>The patches on a method as a PatchInfo, read through Harmony's public GetPatchInfo.</summary>
        public static PatchInfo ToPatchInfo(MethodBase original)
        {
            Patches patches = Harmony.GetPatchInfo(original);
            var info = new PatchInfo();
            if (patches == null)
            {
                return info;
            }
            info.prefixes = patches.Prefixes.ToArray();
            info.postfixes = patches.Postfixes.ToArray();
            info.transpilers = patches.Transpilers.ToArray();
            info.finalizers = patches.Finalizers.ToArray();
            return info;
        }
    }
}
