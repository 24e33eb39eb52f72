using System;
using System.Collections;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Seasons, lake ice, winter daylight and summer heat.
///
/// Checks that the new settings start off, that a shallow lake freezes in
/// winter so a player can stand on it and thaws again in spring, that the
/// summer noon sun makes you Warm while shade cools you, and that the night
/// length follows the year smoothly.
///
/// The ice's job is to be there wherever you can stand, so the test spots it
/// from the shore, walks the probe onto it and asks for a shot from there, and
/// also from the open side of the ice looking in along the frozen piece.
/// </summary>
internal static class PilotSeasons1125
{
    private const string S = "seasons1125";
    private const string World = "6 - World";
    private const string SeasonsKey = "Seasons";
    private const string IceKey = "Lakes freeze in winter";
    private const string HeatKey = "Summer heat";
    private const string YearKey = "Daylight follows the year";
    private const string StepKey = "Seasons change daylight";
    private const string NightKey = "Night length percent";

    // ---- registration --------------------------------------------------

    internal static void Register()
    {
        TestPilot.Suites[S] = Suite;
    }

    private static IEnumerator Suite(TestPilot t)
    {
        object seasonsWas = PilotKit.CfgGet(World, SeasonsKey);
        object iceWas = PilotKit.CfgGet(World, IceKey);
        object heatWas = PilotKit.CfgGet(World, HeatKey);
        object yearWas = PilotKit.CfgGet(World, YearKey);
        object stepWas = PilotKit.CfgGet(World, StepKey);
        object nightWas = PilotKit.CfgGet(World, NightKey);
        string offsetWas = null;
        // The season offset lives as a world global key, so the suite records whether it existed
        // and its value; the finally block either puts it back or removes it, which keeps a world
        // that never had one from gaining it.
        bool hadOffset = ZoneSystem.instance != null
                         && ZoneSystem.instance.GetGlobalKey("mpseasonoffset", out offsetWas);

        EnvMan env = EnvMan.instance;
        // The debug environment, time switch and time are captured before any test moves them,
        // because Looks, Heat and DayLength all overwrite them and only the finally block puts
        // them back.
        string debugEnv = env != null ? env.m_debugEnv ?? "" : "";
        bool debugTime = env != null && env.m_debugTimeOfDay;
        float debugAt = env != null ? env.m_debugTime : 0f;

        try
        {
            yield return t.Run(S, "the new season settings exist and start off", c =>
            {
                Defaults(c);
            });

            yield return t.Run(S, "in winter a shallow lake gets ice you can stand on, and it melts in spring", c =>
                Ice(c), 300f);

            yield return t.Run(S, "at summer noon in the open you turn Warm, and shade cools you down", c =>
                Heat(c), 180f);

            yield return t.Run(S, "winter days are shorter and summer days longer, smoothly through the year", c =>
                DayLength(c), 120f);
        }
        finally
        {
            // The shade tree is held in a static so a Heat test that fails or is cut short after
            // spawning it still has it removed here.
            if (_tree != null) { PilotKit.Remove(_tree); _tree = null; }
            // Clears any forced Warm state on the player so a failed Heat test does not leave the
            // effect behind for the next suite.
            SummerHeat.Force(PilotKit.Me, false);
            if (env != null)
            {
                env.m_debugEnv = debugEnv;
                env.m_debugTimeOfDay = debugTime;
                env.m_debugTime = debugAt;
            }

            if (ZoneSystem.instance != null)
            {
                if (hadOffset && offsetWas != null) ZoneSystem.instance.SetGlobalKey("mpseasonoffset " + offsetWas);
                else ZoneSystem.instance.RemoveGlobalKey("mpseasonoffset");
                // After the offset key changes, Seasons has to reread it, or it keeps reporting
                // the season the tests forced.
                Seasons.Reread();
            }
        }

        // Settings are written back only after the finally block has run, one server round trip
        // each, with Seasons last so the other keys are restored while it is still in the state
        // the tests left it. A test that stops the suite early skips the finally's siblings only
        // if the coroutine itself is abandoned, so these are not guaranteed the way the finally
        // block is.
        yield return Put(IceKey, iceWas);
        yield return Put(HeatKey, heatWas);
        yield return Put(YearKey, yearWas);
        yield return Put(StepKey, stepWas);
        yield return Put(NightKey, nightWas);
        yield return Put(SeasonsKey, seasonsWas);
    }

    private static IEnumerator Put(string key, object was)
    {
        // A null means the setting was not found when the suite began, so there is nothing to
        // restore and the key is left as the tests set it.
        if (was != null) yield return PilotKit.ServerCfg(World, key, was, () => true, null);
    }

    // ---- defaults --------------------------------------------------------

    private static void Defaults(TestPilot.Check c)
    {
        foreach (string key in new[] { IceKey, HeatKey, YearKey })
        {
            var def = new ConfigDefinition(World, key);
            bool has = Plugin.Settings != null && Plugin.Settings.ContainsKey(def);
            // A missing setting is reported and skipped, since reading its default would throw on
            // the lookup below.
            if (!c.Expect(has, "no " + key + " setting")) continue;
            object d = Plugin.Settings[def].DefaultValue;
            c.Put(key + " default", d);
            // Only a default of true counts as starting on; a default that is not a bool passes
            // this check.
            c.Expect(!(d is bool && (bool)d), key + " does not start off");
        }
    }

    // ---- moving between seasons -------------------------------------------

    private static IEnumerator Switch(string key, bool on, Synced<bool> setting, TestPilot.Check c)
    {
        // The wait condition is that the local synced value matches, so the switch is only done
        // once the server's change has come back to this client.
        yield return PilotKit.ServerCfg(World, key, on, () => setting != null && setting.Value == on, c);
    }

    /// <summary>
    /// Turns on seasons and asks the world to be that season, rereading it
    /// until the world reports that season or ten seconds have passed.
    /// </summary>
    private static IEnumerator Season(Seasons.Season season, TestPilot.Check c)
    {
        yield return Switch(SeasonsKey, true, Seasons.Enabled, c);
        Seasons.Force(season);
        // Up to twenty half-second rereads, about ten seconds in all, before the check below
        // reports that the season would not change.
        for (float w = 0f; w < 10f; w += 0.5f)
        {
            if (Seasons.Active && Seasons.Current == season) break;
            yield return new WaitForSeconds(0.5f);
            Seasons.Reread();
        }

        c.Put("season_" + season, Seasons.Active ? Seasons.Current.ToString() : "off");
        c.Expect(Seasons.Active && Seasons.Current == season, "the world would not turn to " + season);
    }

    // ---- lake ice -----------------------------------------------------------

    private static bool Lake(Vector3 near, out Vector3 lake, out Vector3 shore)
    {
        lake = Vector3.zero;
        shore = Vector3.zero;
        WorldGenerator wg = WorldGenerator.instance;
        if (wg == null || ZoneSystem.instance == null) return false;
        float sea = ZoneSystem.instance.m_waterLevel;

        Vector3[] centers = { near, Vector3.zero };
        float[] spreads = { 400f, 1500f, 4000f };
        foreach (Vector3 center in centers)
        foreach (float spread in spreads)
        for (int tries = 0; tries < 2500; tries++)
        {
            // The search tries around the player first and then around the world origin, widening
            // from 400 to 4000 metres, with 2500 random points per pass.
            Vector3 p = center + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward * UnityEngine.Random.Range(20f, spread);
            float g = wg.GetHeight(p.x, p.z);
            // Only ground between 1.5 and 6 metres below sea level counts as shallow lake bed; for
            // a sea level of 30 that is heights from 24 up to 28.5.
            if (g > sea - 1.5f || g < sea - 6f) continue;

            // A real lake sits in the middle of its own good tiles: a stray
            // good cell at the edge of a valley could still be river, and the
            // test would be gambling on where it landed.
            int gx1 = Mathf.FloorToInt(p.x / 16f);
            int gz1 = Mathf.FloorToInt(p.z / 16f);
            if (!SeasonIce.Judge(gx1, gz1)) continue;
            int good = (SeasonIce.Judge(gx1 + 1, gz1) ? 1 : 0) + (SeasonIce.Judge(gx1 - 1, gz1) ? 1 : 0)
                       + (SeasonIce.Judge(gx1, gz1 + 1) ? 1 : 0) + (SeasonIce.Judge(gx1, gz1 - 1) ? 1 : 0);
            // At least three of the four neighbouring tiles must also be judged good, so the spot
            // is inside a patch of ice rather than on its edge.
            if (good < 3) continue;
            // The lake point is the centre of the tile at the ice surface height, not the random
            // point, so later checks aim at a whole tile.
            Vector3 water = new Vector3((gx1 + 0.5f) * 16f, SeasonIce.Surface, (gz1 + 0.5f) * 16f);

            // Not a boat landing: a spot within 40 metres of a ship would be
            // testing the ship rather than the lake.
            if (NearestShip(water) < 40f) continue;

            // Rings from 18 to 66 metres out in 16 directions 22.5 degrees apart; the first point
            // 1.5 metres above sea level that is not ocean becomes the shore, so the walk from
            // shore to lake is never longer than 66 metres.
            for (float ring = 18f; ring <= 66f; ring += 6f)
            for (int k = 0; k < 16; k++)
            {
                Vector3 q = water + Quaternion.Euler(0f, k * 22.5f, 0f) * Vector3.forward * ring;
                float gq = wg.GetHeight(q.x, q.z);
                if (gq > sea + 1.5f && wg.GetBiome(q) != Heightmap.Biome.Ocean)
                {
                    lake = water;
                    shore = new Vector3(q.x, gq, q.z);
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Finds a shallow lake with a shore, lays the winter ice, walks the
    /// probe onto it and reports what is actually there, then checks the ice
    /// melts again in spring.
    /// </summary>
    private static IEnumerator Ice(TestPilot.Check c)
    {
        yield return Switch(IceKey, true, SeasonIce.Enabled, c);
        yield return Season(Seasons.Season.Winter, c);

        Player p = PilotKit.Me;
        if (!c.Expect(p != null, "no player")) yield break;

        if (!c.Expect(Lake(p.transform.position, out Vector3 lake, out Vector3 shore),
                "no shallow lake or river with a shore anywhere near"))
            yield break;
        c.Put("lake", lake.ToString("F0"));
        c.Put("shore", shore.ToString("F0"));

        yield return PilotDev5.TeleportNear(shore, c, 0f);
        // If the probe does not land on the shore, the rest of the test would measure a fall
        // rather than the ice, so it stops here.
        if (!PilotKit.Grounded(c)) yield break;
        // Gives the ice time to be laid around the new position before the tile count is read.
        yield return new WaitForSeconds(3f);

        c.Put("swimming_on_shore", p.IsSwimming());
        c.Put("ice_tiles", SeasonIce.ShownTiles);
        c.Expect(SeasonIce.ShownTiles > 0, "no ice was laid near the lake in winter");
        c.Expect(SeasonIce.OnIce(lake), "the lake middle has no ice over it");
        // The ice has to be something you can actually stand on, so the first
        // things to look at are what is there, how it is built, and where the
        // level the game walks on put the terrain - not a boolean.
        c.Put("ice_ray_from_shore", Ray(lake));
        c.Put("nearest_ship", PilotKit.F(NearestShip(lake)));

        Vector3 face = lake - p.transform.position;
        face.y = 0f;
        if (face.sqrMagnitude > 0.01f) p.SetLookDir(face.normalized, 0f);
        yield return Snap("ice_from_shore");

        // Dropped 0.6 metres above the lake point so the probe settles onto the ice from above
        // instead of starting inside it.
        yield return PilotKit.MoveTo(lake + Vector3.up * 0.6f);

        // Watch it settle: whether the probe falls through, clambers back
        // out, or stops above the ice is the whole answer.
        var trace = new System.Text.StringBuilder();
        // Ten samples a quarter second apart, each written as time:height, then s when swimming, g
        // when grounded, then the shown tile count.
        for (float w = 0f; w < 2.5f; w += 0.25f)
        {
            trace.Append(PilotKit.F(w)).Append(':').Append(PilotKit.F(p.transform.position.y))
                 .Append(p.IsSwimming() ? "s" : "")
                 .Append(p.IsOnGround() ? "g" : "")
                 .Append('/').Append(SeasonIce.ShownTiles).Append(' ');
            yield return new WaitForSeconds(0.25f);
        }

        c.Put("trace", trace.ToString());
        c.Put("ice_ray_on_lake", Ray(p.transform.position));
        c.Put("on_ice_xz", SeasonIce.OnIce(new Vector3(p.transform.position.x, SeasonIce.Surface, p.transform.position.z)));
        yield return Snap("standing_on_ice");

        float y = p.transform.position.y;
        c.Put("stand_y", PilotKit.F(y));
        c.Put("ice_y", PilotKit.F(SeasonIce.Surface));
        c.Put("on_ground", p.IsOnGround());
        c.Put("swimming_on_ice", p.IsSwimming());
        // Allows 0.3 metres below the ice surface for the character's resting height before it
        // counts as having gone through.
        c.Expect(!p.IsSwimming() && y > SeasonIce.Surface - 0.3f,
            "the tester went through the ice, standing at " + PilotKit.F(y) + " with the ice at " + PilotKit.F(SeasonIce.Surface));
        c.Expect(p.IsOnGround(), "the tester is not standing on the ice");

        // The look of the ice is part of the job - from the shore looking
        // over, and at noon and low sun.
        Material mat = SeasonIce.IceMaterial;
        c.Put("ice_shader", mat != null && mat.shader != null ? mat.shader.name : "none");
        if (mat != null)
        {
            foreach (string prop in new[] { "_AddSnow", "_Glossiness", "_Metallic", "_BumpScale", "_UVScale", "_FresnelPower" })
                if (mat.HasProperty(prop)) c.Put("ice" + prop, PilotKit.F(mat.GetFloat(prop)));
            if (mat.HasProperty("_Color")) c.Put("ice_Color", mat.color.ToString("F2"));
            c.Put("ice_bump_map", mat.HasProperty("_BumpMap") && mat.GetTexture("_BumpMap") != null ? mat.GetTexture("_BumpMap").name : "none");
        }
        yield return Looks(p, lake, shore, c);

        yield return Season(Seasons.Season.Spring, c);
        // Waits up to four seconds for the tiles to clear, stopping early as soon as none are
        // shown.
        for (float w = 0f; w < 4f && SeasonIce.ShownTiles > 0; w += 0.5f) yield return new WaitForSeconds(0.5f);
        c.Put("ice_tiles_in_spring", SeasonIce.ShownTiles);
        c.Expect(SeasonIce.ShownTiles == 0, "the ice did not melt in spring");

        // Back on the shore before ice is switched off, so removing the ice does not drop the
        // player into the lake.
        yield return PilotKit.MoveTo(shore + Vector3.up * 0.5f);
        yield return Switch(IceKey, false, SeasonIce.Enabled, c);
    }

    /// <summary>
    /// Looks at it where someone would actually stand: from the shore looking
    /// over the ice and from on the ice itself, at midday and again at low
    /// sun, saving a shot of each so it can be checked by eye.
    /// </summary>
    private static IEnumerator Looks(Player p, Vector3 lake, Vector3 shore, TestPilot.Check c)
    {
        EnvMan env = EnvMan.instance;
        if (env == null) yield break;

        Vector3 across = lake - shore;
        across.y = 0f;
        // When shore and lake share the same ground position the direction falls back to world
        // forward instead of normalising a zero vector.
        across = across.sqrMagnitude > 0.01f ? across.normalized : Vector3.forward;

        env.m_debugEnv = "Clear";
        env.m_debugTimeOfDay = true;
        // Day fractions: 0.5 is noon and 0.67 is late afternoon, for the low sun shots.
        float[] times = { 0.5f, 0.67f };
        string[] labels = { "midday", "low_sun" };
        for (int i = 0; i < times.Length; i++)
        {
            env.m_debugTime = times[i];

            yield return PilotKit.MoveTo(shore + Vector3.up * 0.5f);
            p.SetLookDir(across, 0f);
            yield return new WaitForSeconds(3f);
            yield return Snap(labels[i] + "_from_shore");

            yield return PilotKit.MoveTo(lake + Vector3.up * 0.6f);
            p.SetLookDir(across, 0f);
            yield return new WaitForSeconds(2f);
            c.Put(labels[i] + "_on_ice_y", PilotKit.F(p.transform.position.y));
            yield return Snap(labels[i] + "_on_ice");
        }

        c.Put("shots", Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..", "..", "shots", S)));
    }

    /// <summary>
    /// The distance on the ground from the given spot to the nearest ship.
    /// </summary>
    private static float NearestShip(Vector3 at)
    {
        // With no ships at all this returns float.MaxValue, which always passes the 40 metre
        // distance check.
        float best = float.MaxValue;
        if (Ship.Instances == null) return best;
        foreach (IMonoUpdater u in Ship.Instances)
        {
            Ship s = u as Ship;
            if (s != null) best = Mathf.Min(best, Utils.DistanceXZ(s.transform.position, at));
        }

        return best;
    }

    /// <summary>
    /// What a straight drop on this spot lands on and where - which surface
    /// the game walks on at a given point and whether ice was anywhere close.
    /// </summary>
    private static string Ray(Vector3 at)
    {
        // Casts from 4 metres above the ice surface down 14 metres, against every layer but
        // ignoring triggers, so the ice, the water and the lake bed below can all show up.
        RaycastHit[] hits = Physics.RaycastAll(new Vector3(at.x, SeasonIce.Surface + 4f, at.z), Vector3.down, 14f, ~0, QueryTriggerInteraction.Ignore);
        // RaycastAll does not return hits in distance order, so they are sorted before the nearest
        // four are listed.
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        string text = "";
        for (int i = 0; i < hits.Length && i < 4; i++)
            text += hits[i].collider.name + "@" + PilotKit.F(hits[i].point.y) + "[" + LayerMask.LayerToName(hits[i].collider.gameObject.layer) + "] ";
        return text.Length > 0 ? text : "nothing";
    }

    /// <summary>
    /// Asked for too, but graded on nothing: a screenshot request can finish
    /// late or miss the frame entirely, so the shots are evidence and get
    /// checked by eye.
    /// </summary>
    private static IEnumerator Snap(string name)
    {
        yield return new WaitForSeconds(1f);
        yield return new WaitForEndOfFrame();
        string dir = Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..", "..", "shots", S));
        Directory.CreateDirectory(dir);
        // ScreenCapture is looked up by name, so if its module is not loaded the shot is skipped
        // without an error.
        Type cap = Type.GetType("UnityEngine.ScreenCapture, UnityEngine.ScreenCaptureModule");
        cap?.GetMethod("CaptureScreenshot", new[] { typeof(string) })?.Invoke(null, new object[] { Path.Combine(dir, name + ".png") });
        // Realtime wait, since the capture is written at the end of a later frame and game time
        // may be scaled.
        yield return new WaitForSecondsRealtime(0.8f);
    }

    // ---- summer heat ----------------------------------------------------------

    private static GameObject _tree;

    private static IEnumerator Heat(TestPilot.Check c)
    {
        yield return Switch(HeatKey, true, SummerHeat.Enabled, c);
        yield return Season(Seasons.Season.Summer, c);
        yield return PilotDev5.OnLand(c);

        Player p = PilotKit.Me;
        if (!c.Expect(p != null, "no player")) yield break;

        // Noon, clear, and well out of any building's way, then let the
        // character stop counting as wet so the check is the sun and not that.
        EnvMan.instance.m_debugTimeOfDay = true;
        EnvMan.instance.m_debugTime = 0.5f;
        EnvMan.instance.m_debugEnv = "Clear";
        // At most four moves of 12 metres ahead to get out of shade before the sun check.
        for (int i = 0; i < 4 && SummerHeat.Shaded(p); i++) yield return PilotKit.MoveTo(PilotKit.Ahead(12f, 6f));
        // Wet status is removed first so it cannot count against heat and leave the sun check to
        // cover something else.
        p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectWet, true);
        SummerHeat.Force(p, false);
        SummerHeat.ClearCool();
        yield return new WaitForSeconds(4f);

        c.Put("biome", p.GetCurrentBiome().ToString());
        c.Put("day_fraction", PilotKit.F(EnvMan.instance.GetDayFraction()));
        c.Put("shaded", SummerHeat.Shaded(p));
        c.Put("in_the_sun", SummerHeat.InTheSun(p));
        if (!c.Expect(SummerHeat.InTheSun(p), "the tester is not counted as in the summer noon sun")) yield break;

        float w = 0f;
        // Waits up to 28 seconds in half-second steps for Warm to appear.
        while (w < 28f && !SummerHeat.Warm(p))
        {
            yield return new WaitForSeconds(0.5f);
            w += 0.5f;
        }

        c.Put("warm_in_sun", SummerHeat.Warm(p));
        c.Expect(SummerHeat.Warm(p), "no Warm status after " + PilotKit.F(28f) + " s in the noon sun");
        SE_Stats se = p.GetSEMan().GetStatusEffect("MP_SummerWarm".GetStableHashCode()) as SE_Stats;
        c.Put("stamina_regen", se != null ? PilotKit.F(se.m_staminaRegenMultiplier) : "none");
        // Warm should slow stamina regeneration, but by less than half.
        c.Expect(se != null && se.m_staminaRegenMultiplier < 1f && se.m_staminaRegenMultiplier > 0.5f,
            "Warm does not slow stamina a little");

        // A tree beside the player is shade, both on screen and at the box.
        _tree = PilotKit.Spawn("Beech1", p.transform.position + p.transform.right * 2f, 1);
        // Birch is the fallback for when a beech cannot be spawned here.
        if (_tree == null) _tree = PilotKit.Spawn("Birch1", p.transform.position + p.transform.right * 2f, 1);
        yield return new WaitForSeconds(1f);

        c.Put("shaded_by_tree", SummerHeat.Shaded(p));
        c.Expect(SummerHeat.Shaded(p), "standing beside a tree does not count as shade");
        w = 0f;
        while (w < 14f && SummerHeat.Warm(p))
        {
            yield return new WaitForSeconds(0.5f);
            w += 0.5f;
        }

        c.Put("warm_in_shade", SummerHeat.Warm(p));
        c.Expect(!SummerHeat.Warm(p), "still Warm after " + PilotKit.F(14f) + " s in the shade");

        PilotKit.Remove(_tree);
        _tree = null;

        // And at night the sun no longer counts as heating.
        EnvMan.instance.m_debugTime = 0.9f;
        yield return new WaitForSeconds(3f);
        c.Put("in_the_sun_at_night", SummerHeat.InTheSun(p));
        c.Expect(!SummerHeat.InTheSun(p), "the night sun still heats");

        yield return Switch(HeatKey, false, SummerHeat.Enabled, c);
        c.Expect(!SummerHeat.Warm(p), "Warm stayed after the setting went off");
    }

    // ---- winter daylight --------------------------------------------------------

    private static IEnumerator DayLength(TestPilot.Check c)
    {
        // Sets the night to 30 percent; if the setting does not exist the wait passes at once.
        yield return PilotKit.ServerCfg(World, NightKey, 30, () => Daylight.NightPercent == null || Daylight.NightPercent.Value == 30, c);
        yield return Switch(StepKey, false, Daylight.SeasonsChangeDaylight, c);
        yield return Switch(YearKey, false, Daylight.FollowsYear, c);

        yield return Season(Seasons.Season.Winter, c);
        float off = Daylight.Night();
        c.Put("night_off", PilotKit.F(off));
        // With both daylight settings off, the night must equal the set 30 percent whatever the
        // season.
        c.Expect(Mathf.Approximately(off, 30f), "with both daylight settings off the night is " + PilotKit.F(off) + " percent, not the game's 30");

        yield return Switch(YearKey, true, Daylight.FollowsYear, c);
        float winter = Daylight.Night();
        // Unscale maps game dawn at a quarter of the day back to clock time; multiplied by 24
        // below, 0.25 would be 6 o'clock.
        float winterDawn = Daylight.Unscale(0.25f);
        yield return Season(Seasons.Season.Summer, c);
        float summer = Daylight.Night();
        float summerDawn = Daylight.Unscale(0.25f);

        c.Put("night_winter", PilotKit.F(winter));
        c.Put("night_summer", PilotKit.F(summer));
        c.Put("dawn_winter", PilotKit.F(winterDawn * 24f));
        c.Put("dawn_summer", PilotKit.F(summerDawn * 24f));

        c.Expect(winter > 34f, "the winter night is only " + PilotKit.F(winter) + " percent of the day");
        c.Expect(summer < 26f, "the summer night is still " + PilotKit.F(summer) + " percent of the day");
        c.Expect(winterDawn > summerDawn, "dawn comes no later in winter than in summer");

        // The year turns smoothly, not between two numbers - a step through
        // the turn is what would make a player sitting through it lose the
        // hours to the size of the step rather than to the season.
        float lean = Seasons.WinterLean(0.37f);
        float next = Seasons.WinterLean(0.38f);
        c.Put("lean_step", PilotKit.F(Mathf.Abs(next - lean)));
        c.Expect(Mathf.Abs(next - lean) < 0.01f && Seasons.WinterLean(0.375f) < -0.99f && Seasons.WinterLean(0.875f) > 0.99f,
            "the year does not turn smoothly from midsummer to midwinter");
        c.Expect(Mathf.Abs(Seasons.WinterLean(0.125f)) < 0.01f && Mathf.Abs(Seasons.WinterLean(0.625f)) < 0.01f,
            "spring and autumn do not pass through the set night length");

        // Debug time goes off so the real day fraction, now stretched by the year, is recorded.
        EnvMan.instance.m_debugTimeOfDay = false;
        yield return new WaitForSeconds(1f);
        c.Put("day_fraction_now", PilotKit.F(EnvMan.instance.GetDayFraction()));

        yield return Switch(YearKey, false, Daylight.FollowsYear, c);
    }
}
