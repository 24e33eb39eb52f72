using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace CysaRa.Content;

/// <summary>
/// Old worlds can hold two objects with the same id. When the game finds a
/// doubled id while loading, it stops loading the world and turns saving
/// off.
///
/// This fix keeps the first object of each pair at its id and gives the
/// second one a new id while the world loads. The saved details that belong
/// to the id, such as what a chest held, stay with the first object.
///
/// The fix replaces the dictionary add that the game uses during the load,
/// so a doubled id no longer throws there.
/// </summary>
[HarmonyPatch]
internal static class StabilityDoubledObjects
{
    /// <summary>The dictionary add inside ZDOMan.Load, and the method that replaces it.</summary>
    private static readonly MethodInfo GameAdd = AccessTools.Method(
        typeof(Dictionary<ZDOID, ZDO>), "Add", null, null);

    /// <summary>
    /// Found through reflection on this class. When either method is null, the transpiler leaves
    /// the load as the game wrote it.
    /// </summary>
    private static readonly MethodInfo OurAdd = AccessTools.Method(
        typeof(StabilityDoubledObjects), nameof(Admit), null, null);

    /// <summary>
    /// Number of add calls changed in the last patch of Load. When it is zero, nothing was
    /// replaced.
    /// </summary>
    internal static int Swapped;
    /// <summary>
    /// Moved objects over the whole session. DoubledThisLoad is reset at each load.
    /// </summary>
    internal static int Doubled;
    internal static int DoubledThisLoad;

    /// <summary>
    /// Checked on every add, so the off switch works even after the game's
    /// add has already been replaced.
    /// </summary>
    internal static bool Applies => StabilityFixes.On(StabilityFixes.DoubledObjects);

    /// <summary>
    /// The game's dictionary add. When a second object arrives with an id
    /// that is already taken, the object gets a free id instead.
    /// </summary>
    internal static void Admit(Dictionary<ZDOID, ZDO> objects, ZDOID id, ZDO zdo)
    {
        // The first object with an id, and every add while the fix is off, go through the normal
        // Add. A null object does the same, which keeps the game's own behaviour for it.
        if (!Applies || zdo == null || !objects.ContainsKey(id))
        {
            objects.Add(id, zdo);
            return;
        }

        // The second object changes its own m_uid before it is stored, so its key and its id
        // match.
        var next = FreeId(objects);
        zdo.m_uid = next;
        objects.Add(next, zdo);

        // The count covers the whole load. Only the first five objects are
        // logged one by one.
        Doubled++;
        DoubledThisLoad++;

        if (DoubledThisLoad <= 5)
        {
            Plugin.Log.LogWarning(
                $"This old world holds two objects with the id {id}. The game stops loading the world " +
                $"there and turns saving off. Fix doubled objects on load gave the second one the new id " +
                $"{next} so the world loads. Its saved details, like what a chest held, stay with the " +
                $"first one.");
        }
    }

    /// <summary>
    /// Free ids in this session's range count down from the top. Each one
    /// is checked against the dictionary so no id is handed out twice.
    /// </summary>
    internal static ZDOID FreeId(Dictionary<ZDOID, ZDO> objects)
    {
        // Free ids use this session's id, counting down from uint.MaxValue, away from the low
        // numbers the game hands out first.
        var session = ZDOMan.GetSessionID();
        ZDOID id;

        do
        {
            // For example, the first free id is (session, 4294967295), then 4294967294, and so on.
            // Taken ids are skipped.
            id = new ZDOID(session, _nextFree--);
        }
        while (objects.ContainsKey(id));

        return id;
    }

    /// <summary>
    /// Replaces every dictionary add that ZDOMan.Load makes. The target is
    /// found at patch time. If nothing matches, the fix warns and leaves the
    /// load untouched.
    /// </summary>
    [HarmonyTranspiler]
    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.Load))]
    private static IEnumerable<CodeInstruction> TolerateDoubles(IEnumerable<CodeInstruction> instructions)
    {
        var code = new List<CodeInstruction>(instructions);
        Swapped = 0;

        if (GameAdd == null || OurAdd == null)
        {
            StabilityFixes.WarnOnce("doubled_missing",
                "Fix doubled objects on load could not find what it needs, so old worlds load the game's way.");
            return code;
        }

        foreach (var instruction in code)
        {
            // Both call and callvirt are matched. The replacement is static, so it always becomes
            // a plain call with the dictionary as the first argument.
            if ((instruction.opcode != OpCodes.Callvirt && instruction.opcode != OpCodes.Call)
                || instruction.operand is not MethodInfo method || !IsGameAdd(method))
            {
                continue;
            }

            instruction.opcode = OpCodes.Call;
            instruction.operand = OurAdd;
            Swapped++;
        }

        if (Swapped == 0)
        {
            StabilityFixes.WarnOnce("doubled_shape",
                "Fix doubled objects on load found nothing to change in how the game loads an old world, " +
                "so a game update may have changed it. Old worlds load the game's way.");
        }

        return code;
    }

    /// <summary>The two-argument add of the game's object dictionary.</summary>
    internal static bool IsGameAdd(MethodInfo method) =>
        method != null && method.Name == "Add" && method.DeclaringType == typeof(Dictionary<ZDOID, ZDO>)
        && method.GetParameters().Length == 2;

    /// <summary>
    /// More than one world can load in a session, so the free-id range and
    /// the per-load count both start fresh on each load.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.Load))]
    private static void LoadStarts()
    {
        // Both resets happen in a prefix, before the load's own adds run.
        DoubledThisLoad = 0;
        _nextFree = uint.MaxValue;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.Load))]
    private static void LoadEnds()
    {
        // A summary line, so the count is still shown when more than five objects were moved and
        // the rest were not logged one by one.
        if (DoubledThisLoad > 0)
        {
            Plugin.Log.LogWarning(
                $"Fix doubled objects on load kept this old world loading: {DoubledThisLoad} object(s) " +
                $"shared an id with another one and got a new id each.");
        }
    }

    private static uint _nextFree = uint.MaxValue;
}
