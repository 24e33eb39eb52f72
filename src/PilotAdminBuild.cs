/*
 * Registers an adminbuild suite that checks the admin only build zones around the start temple and
 * the Eikthyr altar by calling the game's no build test directly. Run saves both settings, sets
 * the radius to 30 m, runs Body, then clears the admin override and writes back what it saved.
 * Body finds the nearest temple and altar, teleports to each and calls Place, which first finds a
 * spot that is buildable with the setting off, then checks that a non admin is refused there with
 * the setting on, that a point 60 m out is not refused, and that an admin may build there.
 */
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

// Test suite: a non admin may not build near the start temple or a boss altar, an admin may.
internal static class PilotAdminBuild
{
    private const string Section = "3 - Building";
    private const string OnKey = "Only admins build near spawn and boss altars";
    private const string RadiusKey = "Admin only build radius";

    internal static void Register()
    {
        TestPilot.Suites["adminbuild"] = Run;
    }

    private static IEnumerator Run(TestPilot t)
    {
        // Both values are read before anything changes so Run can write them back afterwards.
        object was = PilotKit.CfgGet(Section, OnKey);
        object wasRadius = PilotKit.CfgGet(Section, RadiusKey);
        PilotKit.Cfg(Section, RadiusKey, 30f);
        yield return t.Run("adminbuild", "a non admin can't build near the start temple or a boss altar, an admin can", c => Body(c), 240f);
        AdminBuildZones.TreatAsAdmin = null;
        AdminBuildZones.Forget();
        // A null read restores off here and 30 on the next line.
        PilotKit.Cfg(Section, OnKey, was ?? false);
        PilotKit.Cfg(Section, RadiusKey, wasRadius ?? 30f);
    }

    // Asks the game's own no build test, with placing switched on for that one call.
    private static bool Probe(Vector3 point)
    {
        Traverse placing = Traverse.Create(typeof(BuildNearPlaces)).Field("_placing");
        // The finally block resets the field to 0 even if the test throws.
        placing.SetValue(1);
        try
        {
            return Location.IsInsideNoBuildLocation(point);
        }
        finally
        {
            placing.SetValue(0);
        }
    }

    private static bool Find(string name, Vector3 near, out Vector3 at)
    {
        at = Vector3.zero;
        bool found = false;
        float best = float.MaxValue;
        foreach (ZoneSystem.LocationInstance instance in ZoneSystem.instance.m_locationInstances.Values)
        {
            // Instances without a location or with another prefab name are skipped; the nearest
            // match in XZ wins, and an equal distance keeps the earlier one.
            if (instance.m_location == null || instance.m_location.m_prefabName != name) continue;
            float distance = Utils.DistanceXZ(instance.m_position, near);
            if (distance < best)
            {
                best = distance;
                at = instance.m_position;
                found = true;
            }
        }
        return found;
    }

    private static IEnumerator Body(TestPilot.Check c)
    {
        Player me = PilotKit.Me;
        if (!c.Expect(me != null && ZoneSystem.instance != null, "no player or zone system")) yield break;

        c.Put("spawn_text", Loc.T("adminbuild_spawn"));
        c.Put("altar_text", Loc.T("adminbuild_altar"));
        // A lookup that returns its own key counts as missing text.
        c.Expect(Loc.T("adminbuild_spawn") != "adminbuild_spawn" && Loc.T("adminbuild_altar") != "adminbuild_altar", "the refusal messages have no text");

        Vector3 temple;
        if (!c.Expect(Find("StartTemple", me.transform.position, out temple), "no start temple in this world")) yield break;
        yield return PilotDev5.TeleportNear(temple, c, 40f);
        yield return Place(c, "temple", temple, true);

        Vector3 altar;
        if (!c.Expect(Find("Eikthyrnir", temple, out altar), "no Eikthyr altar in this world")) yield break;
        yield return PilotDev5.TeleportNear(altar, c, 40f);
        yield return Place(c, "altar", altar, false);
        yield return PilotDev5.TeleportNear(temple, c, 40f);
    }

    private static IEnumerator Place(TestPilot.Check c, string label, Vector3 centre, bool spawnExpected)
    {
        PilotKit.Cfg(Section, OnKey, false);
        AdminBuildZones.TreatAsAdmin = false;
        AdminBuildZones.Forget();
        // Each change of setting or override is followed by Forget, and here half a second of real
        // time passes before probing.
        yield return new WaitForSecondsRealtime(0.5f);

        Vector3 point = Vector3.zero;
        bool found = false;
        foreach (float distance in new float[] { 27f, 25f, 22f, 19f, 16f })
        {
            // (0.6, 0, 0.8) has length 1, so each probe lies exactly that many metres from the
            // centre in XZ: 27 gives (16.2, 0, 21.6), inside the 30 m radius Run sets.
            Vector3 probe = centre + new Vector3(distance * 0.6f, 0f, distance * 0.8f);
            if (Probe(probe)) continue;
            point = probe;
            found = true;
            c.Put(label + "_probe_distance", distance);
            break;
        }
        if (!c.Expect(found, label + ": every probe spot is already a no build zone with the setting off")) yield break;

        // (48, 0, 36) is 60 m out, twice that radius.
        Vector3 far = centre + new Vector3(48f, 0f, 36f);
        PilotKit.Cfg(Section, OnKey, true);
        AdminBuildZones.Forget();
        yield return new WaitForSecondsRealtime(0.5f);

        bool blocked = Probe(point);
        bool farBlocked = Probe(far);
        bool spawn;
        bool zoned = AdminBuildZones.Blocked(point, out spawn);
        c.Put(label + "_non_admin_blocked", blocked);
        c.Put(label + "_non_admin_far_blocked", farBlocked);
        c.Put(label + "_counted_as_spawn", spawn);
        c.Expect(blocked & zoned, label + ": a non admin may still build inside the radius");
        c.Expect(!farBlocked, label + ": a non admin is blocked 60 m away with a 30 m radius");
        c.Expect(spawn == spawnExpected, label + ": the wrong refusal message would show");

        AdminBuildZones.TreatAsAdmin = true;
        AdminBuildZones.Forget();
        // No wait comes between this Forget and the admin probe.
        bool adminBlocked = Probe(point);
        c.Put(label + "_admin_blocked", adminBlocked);
        c.Expect(!adminBlocked, label + ": an admin is blocked inside the radius");
        AdminBuildZones.TreatAsAdmin = false;
    }
}
