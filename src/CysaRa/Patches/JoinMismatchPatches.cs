/*
 * Postfix on Jotunn's ModCompatibility.CreateErrorMessage. It reads the CysaRa version from the
 * server's and the client's module lists and asks JoinHelp for a help line. When there is one, it
 * puts that line before Jotunn's message with a blank line between.
 */
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using Jotunn.Utils;

namespace CysaRa.Patches
{
    // Adds the help after Jotunn writes the join-mismatch text.
    [HarmonyPatch]
    internal static class JoinMismatchPatches
    {
        private static MethodBase Target()
        {
            Type type = AccessTools.TypeByName("Jotunn.Utils.ModCompatibility");
            return type == null ? null : AccessTools.Method(type, "CreateErrorMessage");
        }

        /// <summary>
        /// Returns false when Jotunn's type or method cannot be found, and Harmony then skips this
        /// patch.
        /// </summary>
        private static bool Prepare() { return Target() != null; }

        private static MethodBase TargetMethod() { return Target(); }

        // CysaRa help goes at the top; Jotunn's text follows it.
        [HarmonyPostfix]
        private static void PutCysaRaFirst(ref string __result, object serverData, object clientData)
        {
            try
            {
                string line = JoinHelp.For(VersionIn(serverData), VersionIn(clientData));
                // An empty line from JoinHelp leaves Jotunn's message unchanged.
                if (line.Length > 0)
                    __result = line + Environment.NewLine + Environment.NewLine + __result;
            }
            catch (Exception e)
            {
                // A failure is only logged at debug level, and the player still sees Jotunn's
                // message.
                Plugin.Log.LogDebug("Could not add CysaRa help to the join error: " + e.Message);
            }
        }

        internal static string VersionIn(object data)
        {
            // The Modules list is read by reflection. Each entry is matched on the name "CysaRa"
            // or the id "cysara", ignoring case, and its Version is returned as text. The result
            // is null when there is no list or no match.
            if (data == null || !(Traverse.Create(data).Property("Modules").GetValue() is IEnumerable modules)) return null;
            foreach (var module in modules)
            {
                if (module == null) continue;
                var item = Traverse.Create(module);
                string name = item.Property("ModName").GetValue<string>();
                string id = item.Property("ModID").GetValue<string>();
                if (string.Equals(name, "CysaRa", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(id, "cysara", StringComparison.OrdinalIgnoreCase))
                    return item.Property("Version").GetValue()?.ToString();
            }
            return null;
        }
    }
}
