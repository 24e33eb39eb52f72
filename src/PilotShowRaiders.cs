/*
 * Runs a staged sea-raider scenario: All sets the world up, then runs five checks in a fixed order
 * through t.Run, each with its own time limit. The checks pass their results on through static
 * fields: Helm sets _sea and _ship, Launch sets _raider, _brain and the start distance, and
 * Approach and Board poll the distance and the raider's fields to record stages and take pictures.
 * Launch skips when there is no ship, Approach and Board skip when there is no raider, and Done
 * removes the objects and reports stages and shot count. Stage names build up in Stages.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

// Pilot suite "showraiders".
//
// Puts the pilot at the helm of a longship on deep water with Living Water on, launches a
// Sea King raider after it and photographs the chase, the ballista, the hooks, the ram
// and the boarding. The raider's state is read from its private fields
// (_shoot, _boardAt, _ram, _boarded).
internal static class PilotShowRaiders
{
    /// <summary>
    /// Used as the suite key, as the folder name for the pictures and as the prefix of each picture
    /// file.
    /// </summary>
    private const string S = "showraiders";

    private static Vector3 _sea;
    private static Ship _ship;
    private static GameObject _raider;
    private static SeaRaiderShip _brain;

    /// <summary>
    /// Horizontal metres between the two ships; Launch sets both, and Approach and Board lower
    /// _minDistance as a running minimum.
    /// </summary>
    private static float _startDistance;
    private static float _minDistance;
    /// <summary>
    /// Set the first time the raider's _shoot field goes above zero, so the ballista stage is
    /// recorded at most once per run.
    /// </summary>
    private static bool _fired;
    private static int _shots;
    /// <summary>
    /// Ordered and without duplicates; cleared in All so a second run starts empty.
    /// </summary>
    private static readonly List<string> Stages = new List<string>();

    internal static void Register()
    {
        TestPilot.Suites[S] = All;
    }

    /// <summary>
    /// The config calls come before the first check so the raider features are on before Helm tests
    /// LivingWater.On; the sea event rate is set to 0 here and set back to 1 in Done.
    /// </summary>
    private static IEnumerator All(TestPilot t)
    {
        PilotDev5.Day();
        PilotKit.Cfg("0 - Features", "Living Water", true);
        PilotKit.Cfg("10 - Sailing", "Sea King raiders", true);
        PilotKit.Cfg("10 - Sailing", "Sea event rate", 0f);
        _shots = 0;
        _fired = false;
        Stages.Clear();

        yield return new WaitForSeconds(1f);
        yield return t.Run(S, "the pilot takes the helm of a longship on deep water",
            c => Helm(c), 180f);
        yield return t.Run(S, "a Sea King longship with a Viking crew is launched after the pilot's ship",
            c => Launch(c), 120f);
        yield return t.Run(S, "the raider chases and fires its ballista",
            c => Approach(c), 150f);
        yield return t.Run(S, "hooks alongside, ram and boarding",
            c => Board(c), 180f);
        yield return t.Run(S, "tidy up and count the shots", c => Done(c), 60f);
    }

    private static string ShotFile(string name)
    {
        // The folder sits beside OutDir, not inside it: an OutDir of run/out gives
        // run/shots/showraiders, and a shot named alongside becomes showraiders_alongside.png
        // there.
        string dir = Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..",
            "shots", S));
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, S + "_" + name + ".png");
    }

    private static IEnumerator Shot(TestPilot.Check c, string name, Vector3 focus,
        float turn, float far, float up, Transform follow = null, float lift = 1.25f)
    {
        string file = ShotFile(name);
        yield return PilotSoak.Vista(name, focus, turn, far, up, c, follow, lift, file);
        // A picture counts only if its file exists after the vista ends.
        if (File.Exists(file)) _shots++;
    }

    private static void Stage(TestPilot.Check c, string name)
    {
        // A repeated name keeps its first place; the whole list is rewritten under "stages" each
        // time, so the check always holds every stage reached so far.
        if (!Stages.Contains(name)) Stages.Add(name);
        c.Put("stages", string.Join(" ", Stages.ToArray()));
    }

    private static T Peek<T>(string field)
    {
        // Reads a private field of the raider by name through Harmony's Traverse; with no raider
        // it returns default, 0 or false, which the callers read as "not yet".
        return _brain != null
            ? Traverse.Create(_brain).Field(field).GetValue<T>()
            : default(T);
    }

    private static float Distance()
    {
        // Gives -1 when either ship is missing; both loops that use it stop before that can
        // happen.
        return _ship == null || _raider == null ? -1f
            : Utils.DistanceXZ(_ship.transform.position, _raider.transform.position);
    }

    // The raider's bearing, relative to the pilot's own deck.
    private static float FromDeck()
    {
        Vector3 d = _raider.transform.position - _ship.transform.position;
        d.y = 0f;
        // SignedAngle lies between -180 and 180, so the result runs from 0 to 360: a raider dead
        // ahead gives 0 + 180 = 180, one dead astern gives about 0 or 360. Both _raider and _ship
        // must be set.
        return Vector3.SignedAngle(_ship.transform.forward, d, Vector3.up) + 180f;
    }

    private static List<Character> Crew(float reach)
    {
        var crew = new List<Character>();
        var all = new List<Character>();
        Character.GetCharactersInRange(_raider.transform.position, reach, all);
        foreach (Character ch in all)
        {
            // Null characters and characters without a valid network view are skipped before their
            // ZDO is read.
            ZNetView view = ch != null ? ch.GetComponent<ZNetView>() : null;
            if (view != null && view.IsValid()
                && view.GetZDO().GetInt("MP_lw_kind", 0) == 3)
                crew.Add(ch);
        }
        return crew;
    }

    // Open ocean, no higher than 18 m here and all round at 160 m.
    private static bool Deep(float x, float z)
    {
        WorldGenerator wg = WorldGenerator.instance;
        // The centre must be Ocean and no higher than 18; then 16 points on a 160 m ring, 22.5
        // degrees apart, must also stay at or under 18.
        if (wg.GetBiome(x, z, 0.02f, false) != Heightmap.Biome.Ocean
            || wg.GetHeight(x, z) > 18f) return false;
        for (int i = 0; i < 16; i++)
        {
            float a = i * 22.5f * Mathf.Deg2Rad;
            if (wg.GetHeight(x + Mathf.Cos(a) * 160f, z + Mathf.Sin(a) * 160f) > 18f) return false;
        }
        return true;
    }

    // Find deep water, put a longship on it and the pilot at its helm.
    private static IEnumerator Helm(TestPilot.Check c)
    {
        Player me = PilotKit.Me;
        c.Put("living_water_on", LivingWater.On);
        c.Put("raiders_on", LivingWater.RaidersOn);
        c.Put("raider_prefab", PilotKit.Prefab("MP_RaiderLongship") != null);
        c.Put("king_prefab", PilotKit.Prefab("MP_SeaKing") != null);
        if (!c.Expect(LivingWater.On, "Living Water did not switch on")) yield break;

        Vector3 me0 = me.transform.position;
        bool found = false;
        // Rings grow by 150 m from 200 m to 8900 m, 59 rings of 24 bearings 15 degrees apart, so
        // at most 1416 spots are tested; found ends both loops at the first deep one. The y of 30
        // is replaced by the water level once the zone loads.
        for (float r = 200f; r < 9000f && !found; r += 150f)
        {
            for (int i = 0; i < 24 && !found; i++)
            {
                float a = i * 15f * Mathf.Deg2Rad;
                float x = me0.x + Mathf.Cos(a) * r;
                float z = me0.z + Mathf.Sin(a) * r;
                if (Deep(x, z)) { _sea = new Vector3(x, 30f, z); found = true; }
            }
        }
        if (!c.Expect(found, "no deep ocean within 9 km")) yield break;

        me.TeleportTo(_sea + Vector3.up * 2f, Quaternion.identity, true);
        yield return new WaitForSeconds(1f);
        // Waits in half-second steps, up to 90 s, while the teleport runs or the zone is not
        // loaded, then 3 s more before the water level is read.
        for (float w = 0f; w < 90f && (me.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(_sea)); w += 0.5f)
            yield return new WaitForSeconds(0.5f);
        yield return new WaitForSeconds(3f);

        _sea.y = ZoneSystem.instance.m_waterLevel;
        EnvMan.instance.SetDebugWind(0f, 0.05f);
        EnvMan.instance.m_debugEnv = "Clear";
        PilotKit.ClearBag();
        PilotKit.Heal(me);

        c.Put("sea", _sea.ToString("F0"));
        c.Put("deep_for_raiders", LivingWater.Deep(_sea, 6f));

        GameObject prefab = PilotKit.Prefab("VikingShip");
        if (!c.Expect(prefab != null, "no VikingShip prefab")) yield break;
        // The longship goes 10 m along +x from the found spot, 0.3 m above the water.
        var boat = Object.Instantiate(prefab,
            new Vector3(_sea.x + 10f, _sea.y + 0.3f, _sea.z), Quaternion.identity);
        _ship = boat.GetComponent<Ship>();
        yield return new WaitForSeconds(4f);

        Transform seat = _ship.m_shipControlls.m_attachPoint;
        me.TeleportTo(seat.position + Vector3.up * 0.6f, _ship.transform.rotation, false);
        yield return new WaitForSeconds(2.5f);
        // Tries the helm up to six times, a second apart, until the pilot steers this ship.
        for (int i = 0; i < 6 && me.GetControlledShip() != _ship; i++)
        {
            _ship.m_shipControlls.Interact(me, false, false);
            yield return new WaitForSeconds(1f);
        }
        c.Put("helm", me.GetControlledShip() == _ship);
        c.Put("ship_of_player", LivingWater.ShipOf(me) == _ship);
        // A failure is recorded but does not end the check, so the raider is still launched.
        c.Expect(me.GetControlledShip() == _ship,
            "could not take the helm, so the raider has no ship to hunt");

        PilotSoak.Golden();
        yield return new WaitForSeconds(2f);

        yield return Shot(c, "our_longship", Vector3.zero, 40f, 20f, 6f,
            _ship.transform, 1.5f);
    }

    // Put the raider 95 m off the pilot's ship, on the first deep spot found.
    private static IEnumerator Launch(TestPilot.Check c)
    {
        if (_ship == null) { c.Skip("no ship"); yield break; }

        Vector3 owner = _ship.transform.position;
        // astern quarters first, then dead astern, then abeam
        Vector3 at = Vector3.zero;
        bool found = false;
        // Yaw offsets from the ship's bow: plus or minus 140 are the astern quarters, 180 dead
        // astern, plus or minus 100 abeam. If none is deep, at keeps the last one tried and the
        // launch is still tried there, with launch_deep false.
        float[] angles = { -140f, 140f, 180f, -100f, 100f };
        foreach (float ang in angles)
        {
            at = owner
                + Quaternion.Euler(0f, ang, 0f) * _ship.transform.forward * 95f;
            at.y = ZoneSystem.instance.m_waterLevel;
            if (LivingWater.Deep(at, 6f)) { found = true; break; }
        }
        c.Put("launch_at", at.ToString("F0"));
        c.Put("launch_deep", found);

        _raider = SeaRaider.Launch(at, 3, owner, SeaRaider.Crew.Vikings, _ship.gameObject);
        _brain = _raider != null ? _raider.GetComponent<SeaRaiderShip>() : null;
        c.Put("spawned", _raider != null);
        if (!c.Expect(_raider != null,
                "SeaRaider.Launch made no ship; Living Water must be on and the spot 6 m deep")) yield break;
        Stage(c, "spawned");

        // let the crew spawn
        yield return new WaitForSeconds(3f);
        List<Character> crew = Crew(20f);
        var names = new List<string>();
        foreach (Character ch in crew)
            names.Add(Utils.GetPrefabName(ch.gameObject)
                + (ch.GetLevel() > 1 ? "*" + (ch.GetLevel() - 1) : ""));
        c.Put("raider_prefab", Utils.GetPrefabName(_raider));
        c.Put("tier", _brain != null ? _brain.Tier : 0);
        c.Put("crew_count", crew.Count);
        c.Put("crew", string.Join(" ", names.ToArray()));
        if (crew.Count > 0) Stage(c, "crew_" + crew.Count);

        _startDistance = Distance();
        // The running minimum starts at the launch distance, so chased in Approach compares
        // against it.
        _minDistance = _startDistance;
        c.Put("distance_start", PilotKit.F(_startDistance));

        yield return Shot(c, "raider_launch", Vector3.zero, 30f, 26f, 7f,
            _raider.transform, 1.5f);
        yield return Shot(c, "raider_crew", Vector3.zero, 160f, 12f, 4f, _raider.transform, 1.5f);
        if (crew.Count > 0)
            yield return Shot(c, "raider_viking", Vector3.zero, 30f, 3.5f, 0.6f, crew[0].transform, 1.2f);
    }

    // Follow the raider as it closes in, and catch the first ballista shot.
    private static IEnumerator Approach(TestPilot.Check c)
    {
        if (_raider == null) { c.Skip("no raider"); yield break; }

        bool bowShot = false;
        bool deckShot = false;
        bool fireShot = false;
        // The chase gets 75 s; the loop also stops if either ship is gone.
        float until = Time.time + 75f;
        while (Time.time < until && _raider != null && _ship != null)
        {
            float d = Distance();
            _minDistance = Mathf.Min(_minDistance, d);

            // Each picture fires once, when the distance first drops under its threshold; time
            // spent taking it passes before the next distance reading.
            if (!bowShot && d < 75f)
            {
                bowShot = true;
                yield return Shot(c, "approach_bow", Vector3.zero, 0f, 22f, 5f,
                    _raider.transform, 1.5f);
            }
            if (!deckShot && d < 50f)
            {
                deckShot = true;
                // from the pilot's deck
                yield return Shot(c, "approach_from_deck", Vector3.zero, FromDeck(), 14f, 5f,
                    _ship.transform, 1.5f);
            }

            if (!_fired && Peek<float>("_shoot") > 0f)
            {
                _fired = true;
                Stage(c, "fired");
                c.Put("fired_at_distance", PilotKit.F(d));
                // Counts every Projectile in the scene, not only the raider's bolts.
                int bolts = Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None).Length;
                c.Put("projectiles_in_air", bolts);
                yield return Shot(c, "ballista_fire", Vector3.zero, 300f, 13f, 3.5f,
                    _raider.transform, 2.2f);
                yield return Shot(c, "ballista_from_deck", Vector3.zero, FromDeck(), 12f, 4f,
                    _ship.transform, 1.5f);
                fireShot = true;
            }
            // Leaves early only once all three kinds of picture are taken and the raider is inside
            // 30 m.
            if (fireShot && bowShot && deckShot && d < 30f) break;
            yield return new WaitForSeconds(0.5f);
        }
        // Chased needs the closest pass to be more than 15 m nearer than the start: starting at 95
        // m, a minimum of 79 counts and 81 does not.
        if (_minDistance < _startDistance - 15f) Stage(c, "chased");
        c.Put("distance_min", PilotKit.F(_minDistance));
        c.Put("distance_now", PilotKit.F(Distance()));
        c.Put("fired", _fired);
        c.Put("raider_speed", _raider != null
            ? PilotKit.F(_raider.GetComponent<Rigidbody>().linearVelocity.magnitude) : "gone");
        if (!_fired)
            c.Note("the ballista never fired in 75 s; it needs the raider within 60 m and inside 70 degrees of its bow");
    }

    // The raider comes alongside, throws its hooks, rams and boards.
    private static IEnumerator Board(TestPilot.Check c)
    {
        Player me = PilotKit.Me;
        if (_raider == null) { c.Skip("no raider"); yield break; }

        WearNTear hull = _ship.GetComponent<WearNTear>();
        // -1 marks a ship with no WearNTear, so the before and after hull values still print.
        float healthBefore = hull != null ? hull.GetHealthPercentage() : -1f;
        bool hooks = false;
        bool rammed = false;
        bool boarded = false;
        bool alongsideShot = false;
        // Boarding gets 120 s; the running minimum distance from Approach carries on here.
        float until = Time.time + 120f;
        while (Time.time < until && _raider != null && _ship != null)
        {
            float d = Distance();
            _minDistance = Mathf.Min(_minDistance, d);

            if (!alongsideShot && d < 24f)
            {
                alongsideShot = true;
                yield return Shot(c, "alongside", Vector3.zero, FromDeck() + 40f, 26f, 10f,
                    _ship.transform, 1.5f);
            }
            if (!hooks && Peek<float>("_boardAt") > 0f)
            {
                hooks = true;
                Stage(c, "hooks");
                yield return Shot(c, "hooks_thrown", Vector3.zero, FromDeck() - 30f, 18f, 6f,
                    _ship.transform, 1.5f);
            }
            if (!rammed && Peek<float>("_ram") > 0f)
            {
                rammed = true;
                Stage(c, "rammed");
                yield return Shot(c, "ram_hit", Vector3.zero, 320f, 16f, 5f,
                    _raider.transform, 1.5f);
            }
            if (!boarded && Peek<bool>("_boarded"))
            {
                boarded = true;
                Stage(c, "boarded");
                // The one-second wait comes before the boarding picture.
                yield return new WaitForSeconds(1f);
                yield return Shot(c, "boarding", Vector3.zero, 180f, 11f, 4f,
                    _ship.transform, 1.5f);
                List<Character> on = new List<Character>();
                foreach (Character ch in Crew(40f))
                    if (ch.GetStandingOnShip() == _ship) on.Add(ch);
                c.Put("boarders_on_deck", on.Count);
                if (on.Count > 0)
                {
                    Stage(c, "boarders_on_deck");
                    yield return Shot(c, "boarder_close", Vector3.zero, 40f, 3.5f, 0.8f,
                        on[0].transform, 1.2f);
                }
                // the fight on deck, close, around the pilot
                yield return Shot(c, "deck_fight", Vector3.zero, 200f, 5f, 1.4f,
                    me.transform, 1.1f);
                // Boarding is the last stage, so the loop ends at once.
                break;
            }
            // With hooks, ram and the alongside picture all seen, the loop stops once half of the
            // 120 s has passed, that is after 60 s.
            if (hooks && rammed && alongsideShot && Time.time > until - 60f) break;
            yield return new WaitForSeconds(0.5f);
        }
        c.Put("hooks", hooks);
        c.Put("rammed", rammed);
        c.Put("boarded", boarded);
        c.Put("distance_min", PilotKit.F(_minDistance));
        c.Put("our_hull", PilotKit.F(healthBefore) + " to "
            + (hull != null ? PilotKit.F(hull.GetHealthPercentage()) : "none"));
        // Crew are counted within 60 m of the raider, wider than the 20 m used at launch.
        c.Put("crew_alive", _raider != null ? Crew(60f).Count : 0);
        c.Put("pilot_health", PilotKit.F(me.GetHealth()));
        if (!boarded)
            c.Note("no boarding in the time given; boarding needs the raider within 20 m three seconds after the hooks");
    }

    // Remove both ships and the crew, let go of the helm.
    private static IEnumerator Done(TestPilot.Check c)
    {
        Player me = PilotKit.Me;
        // The crew list is taken before the raider goes, since Crew searches around the raider's
        // position.
        List<Character> left = _raider != null ? Crew(80f) : new List<Character>();

        // The raider's own Clear is used when its SeaRaiderShip was found; otherwise only the
        // raider object is removed, and the crew listed above are removed one by one either way.
        if (_brain != null) _brain.Clear();
        else if (_raider != null) PilotKit.Remove(_raider);
        foreach (Character ch in left)
            if (ch != null) PilotKit.Remove(ch.gameObject);

        // The pilot lets go of the helm and detaches before the wait, so the longship is removed
        // only after the pilot has left it.
        if (me != null && me.GetControlledShip() != null) me.StopDoodadControl();
        if ((object)me != null) me.AttachStop();
        yield return new WaitForSeconds(1f);

        if (_ship != null) PilotKit.Remove(_ship.gameObject);
        _ship = null;
        _raider = null;
        _brain = null;
        // Puts back the sea event rate that All set to 0.
        PilotKit.Cfg("10 - Sailing", "Sea event rate", 1f);

        c.Put("stages", string.Join(" ", Stages.ToArray()));
        c.Put("shots_taken", _shots);
        // ShotFile is called only for its folder, which it also creates if missing.
        c.Put("shot_folder", Path.GetDirectoryName(ShotFile("x")));
    }
}
