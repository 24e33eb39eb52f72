using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CysaRa.Content;

/// <summary>
/// Summons the Red One to test him: turns his switches on, checks his body, detail levels,
/// spear, stages and trophy, and takes shots of him.
/// </summary>
internal static class PilotRedOne
{
    const string S = "redone";

    /// <summary>The synced key his stage is kept under.</summary>
    const string PhaseKey = "MP_RedOnePhase";

    /// <summary>
    /// The switches it turns on and restores.
    /// </summary>
    static readonly string[,] Switches =
    {
        { "0 - Features", "Red One boss" },
        { "6 - World", "Red One stages" }, { "6 - World", "Red One ravens" },
        { "6 - World", "Red One wolves" }, { "6 - World", "Red One calls the sky" },
        { "6 - World", "Red One raven feathers" }, { "6 - World", "Red One throws his spear" },
        { "6 - World", "Red One spear beam" }, { "6 - World", "Red One lightning" },
        { "6 - World", "Boss scaling" },
    };

    static Character _boss;
    static RedOneLife _life;
    static int _shots;
    static readonly Dictionary<string, object> Before = new Dictionary<string, object>();

    // what he should have at each detail level, so a high source cannot
    // sneak a model past the budget
    static readonly int[] Want = { 14807, 6000, 2000 };

    internal static void Register()
    {
        TestPilot.Suites[S] = Suite;
        TestPilot.Suites["redonehype"] = Hype;
    }

    /// <summary>
    /// The folder name the shots are written under.
    /// </summary>
    static string _folder = "redone";

    /// <summary>
    /// The darkest a shot may be before it is left out.
    /// </summary>
    static double _floor = 0.03;

    /// <summary>
    /// The shots saved in this run, each with its brightness and its share of near white.
    /// </summary>
    static readonly List<string> Saved = new List<string>();

    /// <summary>
    /// The brightest a shot may be before it is left out.
    /// </summary>
    static double _ceiling = 1;

    // ---------------- the shots themselves ----------------

    /// <summary>
    /// The hype run: an afternoon meadow, the Red One summoned on it, and shots of him,
    /// his spear, his trophy and two other bosses. A frame too dark or washed out is
    /// left out, so only the shots that caught him in daylight end up in the folder.
    /// </summary>
    static IEnumerator Hype(TestPilot t)
    {
        _shots = 0;
        _dark = 0;
        _boss = null;
        _folder = "redone-hype";
        // The hype run tightens brightness to 0.14..0.70 and turns on the near-white test. The
        // normal values are put back at the end, because the fields are static and shared with the
        // normal suite.
        _floor = 0.14;
        _ceiling = 0.70;
        Saved.Clear();
        yield return t.Run(S, "switches on", c => On(c));
        yield return t.Run(S, "open meadow in the afternoon", c => Meadow(c), 150f);
        // A zero spot means the meadow step did not finish, so summoning is skipped. Summon also
        // reads _onSpot to decide where he appears.
        _onSpot = _spot != Vector3.zero;
        if (_onSpot) { yield return t.Run(S, "summon, bind, detail levels and spear in hand", c => Summon(c), 60f); }
        if (_boss != null)
        {
            yield return t.Run(S, "hype shots", c => Heroic(c), 90f);
            yield return t.Run(S, "spear held at rest, walking and swinging", c => HoldShots(c), 120f);
            yield return t.Run(S, "trophy on an item stand", c => OnStand(c), 60f);
            yield return t.Run(S, "the Gravejarl in daylight", c => Other(c, "MP_Gravejarl", "v3_gravejarl"), 60f);
            yield return t.Run(S, "Hraevengr in daylight", c => Other(c, "MP_Hraevengr", "v3_hraevengr"), 60f);
        }
        yield return t.Run(S, "hype shots taken", c =>
        {
            c.Put("saved", _shots);
            c.Put("dropped", _dark);
            c.Put("files", string.Join(", ", Saved.ToArray()));
            // Passes only with at least four saved shots and none dropped.
            c.Expect(_shots >= 4 && _dark == 0, _shots + " hype shots saved, " + _dark + " dropped as too dark or washed out");
        });
        if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = false; EnvMan.instance.SetForceEnvironment(""); }
        Player pl = PilotKit.Me;
        if (pl != null && pl.InGodMode()) { pl.SetGodMode(false); }
        yield return PilotLegend.ClearArea(80f);
        _folder = S;
        _floor = 0.03;
        _ceiling = 1.0;
        // Cleared so that a later normal run summons him in front of the player instead of on the
        // meadow.
        _onSpot = false;
        yield break;
    }

    /// <summary>Towards the sun, flattened onto level ground.</summary>
    static Vector3 Sunward()
    {
        Light l = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
        Vector3 sun = l != null ? -l.transform.forward : Vector3.forward;
        sun.y = 0f;
        // Falls back to world forward when there is no sun or it stands straight overhead, so
        // LookRotation never gets a zero vector.
        return sun.sqrMagnitude < 0.001f ? Vector3.forward : sun.normalized;
    }

    /// <summary>
    /// Turns him and his gaze towards the sun.
    /// </summary>
    static void Face()
    {
        if (_boss == null) { return; }
        _boss.transform.rotation = Quaternion.LookRotation(Sunward());
        _boss.SetLookDir(Sunward(), 0f);
    }

    /// <summary>
    /// An open, even spot in the Meadows near the start temple, above the water, that the
    /// shots can put the Red One on. The checks read what the spot and the hour actually
    /// are, so a wrong biome or a sky that was refused shows in the results.
    /// </summary>
    static Vector3 _spot;
    static bool _onSpot;

    static IEnumerator Meadow(TestPilot.Check c)
    {
        _spot = Vector3.zero;
        Player p = PilotKit.Me;
        if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.583f; EnvMan.instance.SetForceEnvironment("Clear"); }
        WorldGenerator wg = WorldGenerator.instance;
        float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
        Vector3 start = Vector3.zero;
        if (ZoneSystem.instance.FindClosestLocation("StartTemple", Vector3.zero, out ZoneSystem.LocationInstance li)) { start = li.m_position; }
        c.Put("start_temple", start.ToString("F0"));

        Vector3 found = Vector3.zero;
        float rough = float.MaxValue;
        for (int a = 0; a < 16; a++)
        {
            float ang = a * Mathf.PI / 8f;
            float x = start.x + Mathf.Cos(ang) * 35f, z = start.z + Mathf.Sin(ang) * 35f;
            // Sixteen points on a 35 m circle round the start temple, one every 22.5 degrees. A
            // point counts only if it is Meadows and at least 1.5 m above the water.
            if (wg.GetBiome(x, z) != Heightmap.Biome.Meadows || wg.GetHeight(x, z) < water + 1.5f) { continue; }
            float h = wg.GetHeight(x, z), d = 0f;
            // Roughness is the summed height difference to eight points 10 m out; the flattest
            // candidate wins. For example, eight neighbours each 0.5 m off give 4.0.
            for (int i = 0; i < 8; i++) { float q = i * Mathf.PI / 4f; d += Mathf.Abs(wg.GetHeight(x + Mathf.Cos(q) * 10f, z + Mathf.Sin(q) * 10f) - h); }
            if (d < rough) { rough = d; found = new Vector3(x, h, z); }
        }
        // If no candidate passed, the fallback is 35 m east of the temple, whatever its biome or
        // height. The logged roughness then stays at float.MaxValue.
        if (rough == float.MaxValue) { found = new Vector3(start.x + 35f, wg.GetHeight(start.x + 35f, start.z), start.z); }
        c.Put("roughness", rough.ToString("0.0"));
        c.Put("meadow", found.ToString("F0"));

        // god mode for the player while the shots are set up
        if (!p.InGodMode()) { p.SetGodMode(true); }
        p.TeleportTo(found + Vector3.up * 2f, Quaternion.identity, true);
        // Waits up to 60 s, in 0.5 s steps, for the teleport to end and the zone to load, then a
        // further 6 s before anything is cleared.
        for (float t = 0f; t < 60f && (p.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(found)); t += 0.5f)
        {
            yield return new WaitForSeconds(0.5f);
        }
        yield return new WaitForSeconds(6f);

        // and clear what is already growing or standing there, so the frame holds only the meadow
        int cleared = 0;
        foreach (TreeBase tree in PilotKit.Near<TreeBase>(found, 45f)) { PilotKit.Remove(tree.gameObject); cleared++; }
        foreach (Destructible d in PilotKit.Near<Destructible>(found, 45f))
        {
            if (d.GetComponent<Character>() != null) { continue; }
            PilotKit.Remove(d.gameObject); cleared++;
        }
        // ToList takes a copy, because removing characters while walking the live list would
        // change it during the loop.
        foreach (Character ch in Character.GetAllCharacters().ToList())
        {
            if (ch == null || ch is Player) { continue; }
            if (Vector3.Distance(ch.transform.position, found) < 60f) { PilotKit.Remove(ch.gameObject); }
        }
        c.Put("cleared", cleared);

        // The spot uses the loaded ground height, since the generator's height can differ from
        // what was actually built.
        _spot = new Vector3(found.x, ZoneSystem.instance.GetGroundHeight(found), found.z);
        // The player stands 16 m out on the sun side, so the spot is loaded and lit from the
        // viewer's side.
        p.transform.position = _spot + Sunward() * 16f + Vector3.up * 0.5f;
        yield return new WaitForSeconds(2f);
        c.Put("biome", wg.GetBiome(found).ToString());
        c.Put("time_of_day", EnvMan.instance != null ? EnvMan.instance.GetDayFraction().ToString("0.000") : "?");
        c.Put("weather", EnvMan.instance != null && EnvMan.instance.GetCurrentEnvironment() != null ? EnvMan.instance.GetCurrentEnvironment().m_name : "?");
    }
    static void Pin()
    {
        Calm(true);
        Face();
        Rigidbody rb = _boss != null ? _boss.GetComponent<Rigidbody>() : null;
        if (rb != null) { rb.velocity = Vector3.zero; }
    }

    /// <summary>Says how he holds the spear, where it points, how clear of him it runs, and what else is drawn in his hands.</summary>
    static void Spear(TestPilot.Check c, string tag)
    {
        RedOneLife life = _boss.GetComponent<RedOneLife>();
        Transform spear = null;
        foreach (Transform t in _boss.GetComponentsInChildren<Transform>(false)) { if (t.name == "MP_RedOneSpear") { spear = t; break; } }
        c.Put(tag + "_hold", life != null ? life.Hold.ToString("0.00") : "?");
        c.Put(tag + "_slide", life != null ? life.Slide.ToString("0.00") : "?");
        if (spear == null) { c.Note(tag + ": no spear found"); return; }

        // where the spear points, and how high its grip, butt and tip sit above his feet
        float pf = spear.parent != null ? spear.parent.lossyScale.y : _boss.transform.localScale.x;
        float ls = spear.localScale.y;
        // The butt and tip sit 0.97 and 1.52 units along the spear's up axis, scaled by the
        // parent's world scale and the spear's own scale; at both scales 1 the spear runs 2.49 m
        // from butt to tip.
        Vector3 chop = spear.position - spear.up * 0.97f * pf * ls;
        Vector3 tip = spear.position + spear.up * 1.52f * pf * ls;
        Vector3 grip = spear.parent != null ? spear.parent.position : spear.position;
        float feet = _boss.transform.position.y;
        c.Put(tag + "_tilt", Vector3.Angle(spear.up, Vector3.up).ToString("0"));
        c.Put(tag + "_grip_height", (grip.y - feet).ToString("0.00"));
        c.Put(tag + "_butt_height", (chop.y - feet).ToString("0.00"));
        c.Put(tag + "_tip_height", (tip.y - feet).ToString("0.00"));
        // how close the spear passes to the horns of his helm
        Transform head = Find(_boss.transform, "Head");
        if (head != null)
        {
            float hs = _boss.transform.localScale.x;
            float near = float.MaxValue;
            foreach (float side in new float[] { 1f, -1f })
            {
                // Horn points sit 0.42 up and 0.33 to each side of the head bone, scaled with him;
                // the nearer of the two is reported.
                Vector3 pole = head.position + _boss.transform.up * 0.42f * hs + _boss.transform.right * 0.33f * hs * side;
                Vector3 seg = tip - chop;
                // Closest point on the butt-to-tip segment, clamped to its ends; the 1e-6 floor
                // stops a division by zero when the spear has no length.
                float u = Mathf.Clamp01(Vector3.Dot(pole - chop, seg) / Mathf.Max(seg.sqrMagnitude, 1e-6f));
                near = Mathf.Min(near, Vector3.Distance(pole, chop + seg * u));
            }
            c.Put(tag + "_clear_of_horns", near.ToString("0.00"));
            c.Put(tag + "_helm_top", (head.position.y + 0.42f * hs - feet).ToString("0.00"));
        }
        c.Put(tag + "_spear_scale", spear.localScale.ToString("0.0"));

        // whatever else is still drawn in his hands
        List<string> drawn = new List<string>();
        foreach (string hand in new[] { "RightHand", "LeftHand" })
        {
            Transform h = Find(_boss.transform, hand);
            if (h == null) { continue; }
            foreach (Renderer r in h.GetComponentsInChildren<Renderer>(false))
            {
                bool ours = false;
                // A renderer counts as his spear if any ancestor up to the hand is named
                // MP_RedOneSpear.
                for (Transform u = r.transform; u != null && u != h; u = u.parent) { if (u.name == "MP_RedOneSpear") { ours = true; } }
                if (!ours && r.enabled && !r.forceRenderingOff) { drawn.Add(hand + ":" + r.gameObject.name + "(" + r.GetType().Name + ")"); }
            }
        }
        c.Put(tag + "_other_drawn_in_hands", drawn.Count == 0 ? "none" : string.Join(", ", drawn.ToArray()));
        c.Expect(drawn.Count == 0, tag + ": something besides his spear is drawn in his hands: " + string.Join(", ", drawn.ToArray()));
        if (life != null) { c.Put(tag + "_spears_in_hand", life.SpearsInHand); c.Put(tag + "_spears_shown", life.SpearsShown); c.Put(tag + "_spear_parents", life.SpearParents); c.Put(tag + "_stray_hidden", life.StrayNames); }

        // and how clear of the flesh it runs
        foreach (string name in new[] { "Head", "Spine2", "Hips" })
        {
            Transform t = Find(_boss.transform, name);
            if (t == null) { continue; }
            Vector3 seg = tip - chop;
            float u = Mathf.Clamp01(Vector3.Dot(t.position - chop, seg) / Mathf.Max(seg.sqrMagnitude, 1e-6f));
            c.Put(tag + "_clear_of_" + name, Vector3.Distance(t.position, chop + seg * u).ToString("0.00"));
        }
    }

    /// <summary>
    /// What he is holding as it is meant to be held: beside him standing at rest, while
    /// walking, and into the swings.
    /// </summary>
    static IEnumerator HoldShots(TestPilot.Check c)
    {
        Player p = PilotKit.Me;
        Pin();
        // the player stands back on the sun side
        p.transform.position = _boss.transform.position + Sunward() * 30f + Vector3.up * 0.5f;
        yield return new WaitForSeconds(1.5f);
        Pin();
        float scale = _boss.transform.localScale.x;
        Vector3 sun = Sunward();

        // standing, the blade has to be at his side rather than crossing him
        Spear(c, "idle");
        RedOneLife life = _boss.GetComponent<RedOneLife>();
        c.Expect(life != null && life.Hold > 0.95f, "the rest hold is not on while he stands");
        yield return LookAt("v7_idle_front", _boss.transform.position + Vector3.up * 2f * scale, sun, 12f, 7.5f, -1f * scale, c);
        Pin();
        yield return LookAt("v7_idle_side", _boss.transform.position + Vector3.up * 2f * scale, sun, 80f, 7.5f, -1f * scale, c);

        // and walking, which turns him off the lock and puts him back
        Vector3 walk = Vector3.Cross(Vector3.up, sun).normalized;
        _boss.transform.rotation = Quaternion.LookRotation(walk);
        _boss.SetLookDir(walk, 0f);
        _boss.SetWalk(true);
        _boss.SetMoveDir(walk);
        Vector3 from = _boss.transform.position;
        yield return new WaitForSeconds(1.2f);
        c.Put("walked", Utils.DistanceXZ(from, _boss.transform.position).ToString("0.0"));
        Spear(c, "walk");
        yield return LookAt("v7_walk_front", _boss.transform.position + walk * 0.6f + Vector3.up * 2f * scale, walk, 15f, 7.5f, -1f * scale, c);
        yield return LookAt("v7_walk_side", _boss.transform.position + Vector3.up * 2f * scale, walk, 90f, 7.5f, -1f * scale, c);
        _boss.SetMoveDir(Vector3.zero);
        _boss.SetWalk(false);
        yield return new WaitForSeconds(1f);

        // and into the swings, each shot from the sun side
        Humanoid man = _boss as Humanoid;
        foreach (string[] shot in new[] { new[] { "v7_swing_front", "10" }, new[] { "v7_swing_side", "80" } })
        {
            Pin();
            bool swung = false;
            // Up to six tries to start an attack, 0.5 s apart, because StartAttack can refuse
            // while another action is still running.
            for (int tries = 0; tries < 6 && !swung && man != null; tries++)
            {
                swung = man.StartAttack(null, false);
                if (!swung) { yield return new WaitForSeconds(0.5f); }
            }
            c.Put(shot[0] + "_started", swung);
            // A short wait so the spear is read and shot shortly after the swing has begun.
            yield return new WaitForSeconds(0.15f);
            Spear(c, shot[0]);
            yield return LookAt(shot[0], _boss.transform.position + Vector3.up * 2.2f * scale, sun, float.Parse(shot[1]), 7.5f, -1f * scale, c);
            yield return new WaitForSeconds(2.5f);
        }
        Pin();
        Spear(c, "after");
    }

    /// <summary>
    /// The hype shots: standing, standing wide, the helm up close and mid swing, all lit
    /// from the sun.
    /// </summary>
    static IEnumerator Heroic(TestPilot.Check c)
    {
        Player p = PilotKit.Me;
        Pin();
        p.transform.position = _boss.transform.position + Sunward() * 25f + Vector3.up * 0.5f;
        yield return new WaitForSeconds(2.5f);
        Pin();
        Look(c);
        float scale = _boss.transform.localScale.x;
        Vector3 feet = _boss.transform.position;
        Vector3 sun = Sunward();

        // the full shape, and his head filling the middle of it
        yield return LookAt("v3_standing", feet + Vector3.up * 2.3f * scale, sun, 20f, 6.2f, -1.5f * scale, c);
        Pin();
        yield return LookAt("v3_standing_wide", feet + Vector3.up * 2f * scale, sun, -25f, 7f, -1.2f * scale, c);
        Pin();

        Transform head = Find(_boss.transform, "Head");
        Vector3 helmet = head != null ? head.position + Vector3.up * 0.12f * scale : feet + Vector3.up * 3.6f;
        yield return LookAt("v3_helm", helmet, sun, 8f, 2f * scale, -0.3f * scale, c);

        // and mid swing
        Humanoid man = _boss as Humanoid;
        bool swung = false;
        for (int tries = 0; tries < 6 && !swung && man != null; tries++)
        {
            Pin();
            swung = man.StartAttack(null, false);
            if (!swung) { yield return new WaitForSeconds(0.6f); }
        }
        c.Put("swing_started", swung);
        if (swung)
        {
            yield return new WaitForSeconds(0.05f);
            yield return LookAt("v3_attack", _boss.transform.position + Vector3.up * 2.2f * scale, sun, 30f, 6.4f, -1.5f * scale, c);
        }
        c.Expect(swung, "he would not start a swing");
        yield return new WaitForSeconds(2f);
        Pin();
    }

    // ---------------- what he looks like ----------------

    /// <summary>
    /// What his first detail level draws with: the shader, colours and textures, whether a
    /// property block overrides them, the layers involved, whether the sun lights them, and
    /// how many vertex colours the mesh carries.
    /// </summary>
    static void Look(TestPilot.Check c)
    {
        LODGroup lg = _life != null ? _life.Levels : null;
        LOD[] levels = lg != null ? lg.GetLODs() : new LOD[0];
        Renderer r = levels.Length > 0 && levels[0].renderers.Length > 0 ? levels[0].renderers[0] : null;
        Material m = r != null ? r.sharedMaterial : null;
        if (m == null) { c.Note("no LOD0 material to read"); return; }

        c.Put("lod0_shader", m.shader != null ? m.shader.name : "none");
        c.Put("lod0_material", m.name);
        c.Put("lod0_color", m.HasProperty("_Color") ? m.GetColor("_Color").ToString() : "-");
        c.Put("lod0_emission", m.HasProperty("_EmissionColor") ? m.GetColor("_EmissionColor").ToString() : "-");
        c.Put("lod0_maintex", m.HasProperty("_MainTex") && m.GetTexture("_MainTex") != null ? m.GetTexture("_MainTex").name : "none");
        c.Put("lod0_bump", m.HasProperty("_BumpMap") && m.GetTexture("_BumpMap") != null ? m.GetTexture("_BumpMap").name : "none");
        c.Put("lod0_keywords", string.Join(" ", m.shaderKeywords));
        c.Put("lod0_property_block", r.HasPropertyBlock());
        c.Put("lod0_layer", LayerMask.LayerToName(r.gameObject.layer));
        c.Put("root_layer", LayerMask.LayerToName(_boss.gameObject.layer));

        Light sun = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
        // The body is lit only when the sun's culling mask includes the renderer's layer bit.
        c.Put("sun_lights_body", sun != null && (sun.cullingMask & (1 << r.gameObject.layer)) != 0);
        if (r.HasPropertyBlock())
        {
            MaterialPropertyBlock b = new MaterialPropertyBlock();
            r.GetPropertyBlock(b);
            c.Put("block_color", b.GetColor("_Color").ToString());
            c.Put("block_emission", b.GetColor("_EmissionColor").ToString());
        }
        // A value of -1 means it is not a skinned renderer or has no mesh.
        c.Put("vertex_colours", r is SkinnedMeshRenderer sm && sm.sharedMesh != null ? sm.sharedMesh.colors.Length : -1);
    }

    /// <summary>
    /// Raises one other legend beside the Red One so he can be read next to him.
    /// Skipped where the prefab is not in this world.
    /// </summary>
    static IEnumerator Other(TestPilot.Check c, string prefab, string shot)
    {
        Player p = PilotKit.Me;
        if (PilotKit.Prefab(prefab) == null) { c.Skip(prefab + " is not in this world"); yield break; }
        Vector3 sun = Sunward();
        Vector3 side = Vector3.Cross(Vector3.up, sun).normalized;
        Vector3 at = _spot - side * 14f;
        at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.2f;
        BossOrigin.Raise(PilotKit.Prefab(prefab), at, Quaternion.LookRotation(sun));
        Character boss = null;
        // Waits up to 20 s, in 0.5 s steps, for the raised boss to show within 30 m.
        for (float w = 0f; w < 20f && boss == null; w += 0.5f) { yield return new WaitForSeconds(0.5f); boss = PilotLegend.FindNear(prefab, at, 30f); }
        if (!c.Expect(boss != null, prefab + " never appeared")) { yield break; }
        yield return new WaitForSeconds(3f);

        MonsterAI ai = boss.GetComponent<MonsterAI>();
        if (ai != null) { ai.enabled = false; }
        boss.transform.rotation = Quaternion.LookRotation(sun);
        boss.SetLookDir(sun, 0f);
        p.transform.position = boss.transform.position + sun * 30f + Vector3.up * 0.5f;
        yield return new WaitForSeconds(1.5f);

        // how tall its shown rebound parts are drawn at its scale
        float h = 0f; int n = 0;
        foreach (SkinnedMeshRenderer skin in boss.GetComponentsInChildren<SkinnedMeshRenderer>())
        {
            if (!skin.gameObject.name.StartsWith("MosskinOn_", StringComparison.Ordinal)) { continue; }
            if (!skin.enabled || skin.forceRenderingOff) { continue; }
            h = Mathf.Max(h, skin.bounds.max.y - boss.transform.position.y);
            n++;
        }
        // If none of the MosskinOn_ parts are drawn or they are under 0.5 m tall, the height falls
        // back to 2.5 m times its scale.
        if (h < 0.5f) { h = 2.5f * boss.transform.localScale.x; }
        c.Put("rebound_parts", n);
        c.Put("height", h.ToString("0.00"));
        boss.transform.rotation = Quaternion.LookRotation(sun);
        // The frame aims at 55 percent of its height from 1.6 times its height away, so bosses of
        // different sizes fill the frame in a similar way.
        yield return LookAt(shot, boss.transform.position + Vector3.up * h * 0.55f, sun, 15f, h * 1.6f, -h * 0.2f, c);
        PilotKit.Remove(boss.gameObject);
        yield return new WaitForSeconds(1f);
    }

    /// <summary>
    /// The trophy hung on a vanilla item stand, in daylight.
    /// </summary>
    static IEnumerator OnStand(TestPilot.Check c)
    {
        Player p = PilotKit.Me;
        Vector3 sun = Sunward();
        Vector3 side = Vector3.Cross(Vector3.up, sun).normalized;
        Vector3 at = _spot + side * 9f;
        at.y = ZoneSystem.instance.GetGroundHeight(at) + 1.6f;
        GameObject prefab = PilotKit.Prefab("itemstand");
        if (!c.Expect(prefab != null, "no vanilla itemstand")) { yield break; }
        GameObject made = UnityEngine.GameObject.Instantiate(prefab, at, Quaternion.LookRotation(sun));
        Piece piece = made.GetComponent<Piece>();
        // Claiming the stand for the player so that UseItem accepts the trophy.
        if (piece != null) { piece.SetCreator(p.GetPlayerID(), default(Splatform.PlatformUserID)); }
        ItemStand stand = made.GetComponentInChildren<ItemStand>();
        ItemDrop.ItemData trophy = PilotKit.Give("MP_RedOneTrophy", 1, 1);
        bool used = stand != null && trophy != null && stand.UseItem(p, trophy);
        // The attachment can show up after a delay, so this polls for up to 4 s.
        for (float w = 0f; w < 4f && stand != null && !stand.HaveAttachment(); w += 0.2f) { yield return new WaitForSeconds(0.2f); }
        c.Put("hung", stand != null && stand.HaveAttachment());
        c.Expect(used && stand != null && stand.HaveAttachment(), "the trophy did not hang on the stand");
        yield return new WaitForSeconds(1f);

        // framed on the hanging trophy and the small parts of the stand; the stand's
        // larger pieces are left out of the frame
        Bounds framed = new Bounds(at, Vector3.zero);
        int n = 0;
        foreach (MeshRenderer r in made.GetComponentsInChildren<MeshRenderer>())
        {
            // A part of the stand itself whose bounds are 1.2 m across or more is left out, so the
            // frame stays on the trophy.
            if (r.GetComponentInParent<ItemDrop>() == null && !r.gameObject.name.Contains("MP_RedOneTrophy") && r.transform.root == made.transform && r.bounds.size.magnitude >= 1.2f) { continue; }
            if (n == 0) { framed = r.bounds; } else { framed.Encapsulate(r.bounds); }
            n++;
        }
        c.Put("stand_parts_framed", n);
        Vector3 eye = framed.center;
        yield return LookAt("v3_trophy", eye, sun, 0f, 1.6f, 0f, c);
        yield return LookAt("v3_trophy_three", eye, sun, 30f, 1.7f, 0.05f, c);
    }

    // ---------------- summoning and setup ----------------

    static IEnumerator Suite(TestPilot t)
    {
        _shots = 0;
        _dark = 0;
        _boss = null;
        yield return t.Run(S, "switches on", c => On(c));
        yield return t.Run(S, "summon, bind, detail levels and spear in hand", c => Summon(c), 60f);
        if (_boss != null)
        {
            yield return t.Run(S, "standing still", c => Idle(c), 60f);
            yield return t.Run(S, "attacking", c => Attack(c), 60f);
            yield return t.Run(S, "stage two", c => Stage(c, 0.6f, 2), 60f);
            yield return t.Run(S, "stage three", c => Stage(c, 0.25f, 3), 60f);
            yield return t.Run(S, "far away, lower detail", c => Far(c), 60f);
            yield return t.Run(S, "kill and trophy", c => Kill(c), 60f);
        }
        yield return t.Run(S, "shots taken", c => { c.Put("saved", _shots); c.Put("dropped_black", _dark); });
        Player p = PilotKit.Me;
        if (p != null && p.InGodMode()) { p.SetGodMode(false); }
        // hand the sky and the time of day back
        if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = false; EnvMan.instance.SetForceEnvironment(""); }
        yield return PilotLegend.ClearArea(80f);
        foreach (KeyValuePair<string, object> kv in Before)
        {
            string[] name = kv.Key.Split('|');
            // A null earlier value is not written back, so that switch stays on.
            if (kv.Value != null) { PilotKit.Cfg(name[0], name[1], kv.Value); }
        }
        yield break;
    }

    static void On(TestPilot.Check c)
    {
        // a clear sky in daylight, so the shots are lit
        if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.44f; EnvMan.instance.SetForceEnvironment("Clear"); }
        Before.Clear();
        for (int i = 0; i < Switches.GetLength(0); i++)
        {
            string s = Switches[i, 0], k = Switches[i, 1];
            // The earlier values are stored under "section|key" and restored when the suite ends.
            // The hype run calls this too, but it does not restore them.
            Before[s + "|" + k] = PilotKit.CfgGet(s, k);
            c.Put(k, PilotKit.Cfg(s, k, true));
        }
        c.Put("prefab", PilotKit.Prefab("MP_RedOne") != null);
        c.Put("trophy_item", ObjectDB.instance.GetItemPrefab("MP_RedOneTrophy") != null);
        c.Expect(PilotKit.Prefab("MP_RedOne") != null, "MP_RedOne is not in ZNetScene");
        c.Expect(ObjectDB.instance.GetItemPrefab("MP_RedOneTrophy") != null, "no trophy item");

        // the model the trophy shows, and that the bundle still carries it
        GameObject hat = RedOnePrize.HatModel();
        // Triangles are counted from submesh 0 only, one triangle per three indices.
        c.Put("trophy_model_tris", hat != null ? hat.GetComponentsInChildren<MeshFilter>(true).Sum(f => f.sharedMesh != null ? (int)(f.sharedMesh.GetIndexCount(0) / 3) : 0) : 0);
        c.Expect(hat != null, "the bundle carries no trophy model");
    }

    static IEnumerator Summon(TestPilot.Check c)
    {
        Player p = PilotKit.Me;
        // he is shot close and low, so a tree or a rock where he lands hides what was
        // wanted. Take those away first and count what went.
        PilotKit.ClearBag();
        PilotKit.Heal(p);
        if (!p.InGodMode()) { p.SetGodMode(true); }
        yield return PilotLegend.ClearArea(60f);
        int cleared = 0;
        foreach (TreeBase tree in PilotKit.Near<TreeBase>(p.transform.position, 40f)) { PilotKit.Remove(tree.gameObject); cleared++; }
        foreach (Destructible d in PilotKit.Near<Destructible>(p.transform.position, 40f)) { if (d.GetComponent<Character>() == null) { PilotKit.Remove(d.gameObject); cleared++; } }
        c.Put("cleared_for_the_view", cleared);
        // turned towards the player when he is summoned
        Vector3 at = PilotKit.Ahead(12f, 0f);
        // the hype shots are taken on the prepared meadow, lit straight at the sun
        if (_onSpot)
        {
            Vector3 sun = Sunward();
            // On the meadow he stands 9 m on the far side of the spot from the sun, so the player
            // on the sun side sees him lit.
            at = _spot - sun * 9f;
            at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.2f;
        }
        Vector3 toMe = Vector3.ProjectOnPlane(p.transform.position - at, Vector3.up);
        Quaternion face = Quaternion.LookRotation(toMe.normalized);
        BossOrigin.Raise(PilotKit.Prefab("MP_RedOne"), at, face);
        // He is looked for near the player, within 120 m, not near the spot where he was raised.
        for (float w = 0f; w < 25f && _boss == null; w += 0.5f) { yield return new WaitForSeconds(0.5f); _boss = PilotLegend.FindNear("MP_RedOne", p.transform.position, 120f); }
        if (!c.Expect(_boss != null, "he never appeared")) { yield break; }
        ZNetView zv = _boss.GetComponent<ZNetView>();
        // Owning his synced object lets the test's health, phase and position changes take effect.
        if (zv != null && zv.IsValid() && !zv.IsOwner()) { zv.ClaimOwnership(); }
        // let the bind, the trail and the spear land before anything is read
        yield return new WaitForSeconds(3f);
        _life = _boss.GetComponent<RedOneLife>();
        c.Put("health", _boss.GetMaxHealth());
        c.Put("scale", _boss.transform.localScale.x.ToString("0.00"));
        c.Put("bound", _life != null && _life.Bound);
        c.Put("fit_scale", RedOneBind.FitScale.ToString("0.000"));
        c.Expect(_life != null && _life.Bound, "his body did not take the Charred's bones");
        c.Expect(Mathf.Abs(RedOneBind.FitScale - 1f) < 0.02f, "the fit scale is " + RedOneBind.FitScale.ToString("0.000") + ", not 1");

        LODGroup lg = _life != null ? _life.Levels : null;
        LOD[] levels = lg != null ? lg.GetLODs() : new LOD[0];
        c.Put("detail_levels", levels.Length);
        c.Expect(levels.Length == 3, "he has " + levels.Length + " detail levels, not 3");
        for (int i = 0; i < levels.Length && i < Want.Length; i++)
        {
            int tris = levels[i].renderers.Length > 0 ? RedOneLife.Tris(levels[i].renderers[0]) : 0;
            c.Put("lod" + i + "_tris", tris);
            // Each detail level may differ from its target by up to 5 percent; for example, 14807
            // allows 740 either way.
            c.Expect(Mathf.Abs(tris - Want[i]) <= Want[i] / 20, "detail level " + i + " has " + tris + " triangles");
        }

        // what is actually shown: no body part draws the replacement colour, and
        // nothing of the host the Charred came off is still there
        int magenta = 0, strayHosts = 0, body = 0;
        Transform own = _boss.transform.Find("RedOneLods");
        foreach (Renderer rr in _boss.GetComponentsInChildren<Renderer>(true))
        {
            if (rr is ParticleSystemRenderer || rr is LineRenderer) { continue; }
            if (!rr.gameObject.activeInHierarchy) { continue; }
            // The internal error shader is what Unity draws magenta when a shader fails to load.
            if (rr.sharedMaterial != null && rr.sharedMaterial.shader != null && rr.sharedMaterial.shader.name == "Hidden/InternalErrorShader") { magenta++; }
            // Renderers under RedOneLods are his body. Any other skinned renderer still drawn is
            // left over from the host.
            if (own != null && rr.transform.IsChildOf(own)) { body++; continue; }
            if (!rr.forceRenderingOff && rr.enabled && rr is SkinnedMeshRenderer) { strayHosts++; c.Note("skinned part showing outside his body: " + rr.gameObject.name); }
        }
        c.Put("body_renderers", body);
        c.Put("magenta", magenta);
        c.Put("host_skins_showing", strayHosts);
        c.Expect(magenta == 0, magenta + " part(s) draw magenta");
        c.Expect(strayHosts == 0, strayHosts + " of the Charred's own skins still show");

        float standing = 0f;
        if (levels.Length > 0 && levels[0].renderers.Length > 0) { standing = levels[0].renderers[0].bounds.max.y - _boss.transform.position.y; }
        c.Put("standing_height", standing.ToString("0.00"));
        c.Expect(standing > 3.4f && standing < 4.6f, "he stands " + standing.ToString("0.00") + " m tall");

        // the spear in his hand: it has to be drawn, and its grip has to sit at his hand bone
        Transform hand = Find(_boss.transform, "RightHand");
        Transform spear = null;
        foreach (Transform ch in _boss.GetComponentsInChildren<Transform>(true))
        {
            if (ch.name == "MP_RedOneSpear" && ch.gameObject.activeInHierarchy) { spear = ch; break; }
        }
        c.Put("spear_found", spear != null);
        c.Expect(spear != null, "no spear in his hand");
        if (spear != null && hand != null)
        {
            Renderer drawn = spear.GetComponentInChildren<Renderer>();
            c.Put("spear_drawn", drawn != null && drawn.enabled && !drawn.forceRenderingOff);
            // The distance is divided by his scale, so the 0.25 limit is in his own unscaled
            // units.
            float grip = Vector3.Distance((spear.parent != null ? spear.parent : spear).position, hand.position) / Mathf.Max(0.01f, _boss.transform.localScale.x);
            c.Put("grip_from_hand_bone", grip.ToString("0.000"));
            c.Expect(grip < 0.25f, "the spear grip sits " + grip.ToString("0.00") + " m from his hand");
        }
    }

    // ---------------- the shots ----------------

    static Transform Find(Transform root, string name)
    {
        foreach (Transform t in root.GetComponentsInChildren<Transform>(true)) { if (t.name == name) { return t; } }
        return null;
    }

    /// <summary>Stands him still for the close shots and back to himself after them.</summary>
    static void Calm(bool still)
    {
        if (_boss == null) { return; }
        MonsterAI ai = _boss.GetComponent<MonsterAI>();
        if (ai != null) { ai.enabled = !still; }
    }

    static IEnumerator Idle(TestPilot.Check c)
    {
        Player p = PilotKit.Me;
        // held still first: a boss walking off turns away while the camera is being moved
        Calm(true);
        p.transform.position = _boss.transform.position + _boss.transform.forward * 16f + Vector3.up * 0.3f;
        yield return new WaitForSeconds(2f);
        yield return Look("idle_front", _boss, 0f, 9f, 1.5f, 2.4f, c);
        yield return Look("idle_three", _boss, 40f, 8f, 1.5f, 2.4f, c);
        yield return Look("idle_side", _boss, 90f, 8f, 1.5f, 2.4f, c);
        yield return Look("idle_back", _boss, 180f, 8f, 1.5f, 2.4f, c);

        // up close at the helm and face
        yield return Look("idle_face", _boss, 15f, 2.6f, 0.2f, 3.4f, c);

        // the spear he holds, beside him along his arm
        Transform hand = Find(_boss.transform, "RightHand");
        if (hand != null) { yield return LookAt("idle_spear_hand", hand.position, _boss.transform.forward, -50f, 2.2f, 0.3f, c); }
        Calm(false);
    }

    static IEnumerator Attack(TestPilot.Check c)
    {
        Player p = PilotKit.Me;
        PilotKit.Heal(p);
        bool seen = false;
        for (float w = 0f; w < 20f && !seen; w += 0.1f)
        {
            if (_boss == null) { break; }
            // The player is held 3.2 m in front of him every 0.1 s, for up to 20 s, until he
            // attacks.
            p.transform.position = _boss.transform.position + _boss.transform.forward * 3.2f + Vector3.up * 0.2f;
            if (_boss.InAttack()) { seen = true; break; }
            yield return new WaitForSeconds(0.1f);
        }
        c.Put("attack_seen", seen);
        c.Expect(seen, "he never swung at a player standing in front of him");
        if (seen)
        {
            yield return new WaitForSeconds(0.25f);
            yield return Look("attack_side", _boss, 75f, 9f, 1.5f, 2.4f, c);
            yield return new WaitForSeconds(0.15f);
            yield return Look("attack_front", _boss, 25f, 10f, 2f, 2.4f, c);
        }
        PilotKit.Heal(p);
    }

    /// <summary>
    /// The stage he is at, read from his synced data: 1 when none is written yet, 0 when
    /// there is no data to read.
    /// </summary>
    static int Phase()
    {
        ZNetView z = _boss != null ? _boss.GetComponent<ZNetView>() : null;
        ZDO zdo = z != null && z.IsValid() ? z.GetZDO() : null;
        // Returns 1 when no stage is written yet, and 0 when there is no valid synced data.
        return zdo != null ? zdo.GetInt(PhaseKey, 1) : 0;
    }

    static IEnumerator Stage(TestPilot.Check c, float share, int want)
    {
        Player p = PilotKit.Me;
        PilotKit.Heal(p);
        // His health is set to that share of the maximum, 0.6 or 0.25, to trigger the stage
        // change. The test then waits up to 8 s for it.
        _boss.SetHealth(_boss.GetMaxHealth() * share);
        for (float w = 0f; w < 8f && Phase() < want; w += 0.25f) { yield return new WaitForSeconds(0.25f); }
        c.Put("phase", Phase());
        c.Expect(Phase() >= want, "at " + Mathf.RoundToInt(share * 100f) + " percent he is at stage " + Phase());
        p.transform.position = _boss.transform.position + _boss.transform.forward * 14f + Vector3.up * 0.3f;
        yield return new WaitForSeconds(want == 2 ? 4f : 3f);

        int wolves = 0;
        foreach (Character ch in Character.GetAllCharacters())
        {
            string prefab = ch != null ? Utils.GetPrefabName(ch.gameObject) : "";
            if (prefab == "MP_RedOne_Geri" || prefab == "MP_RedOne_Freki") { wolves++; }
        }
        c.Put("wolves", wolves);

        // what changes: the spear and the body as well
        yield return Look("stage" + want + "_front", _boss, 20f, 12f, 3f, 2.4f, c);
        yield return Look("stage" + want + "_wide", _boss, 60f, 20f, 6f, 1.6f, c);
        PilotKit.Heal(p);
    }

    /// <summary>
    /// From thirty and seventy metres, where the lower detail levels are drawn.
    /// </summary>
    static IEnumerator Far(TestPilot.Check c)
    {
        Calm(true);
        yield return new WaitForSeconds(0.5f);
        yield return Look("far_30m", _boss, 30f, 30f, 4f, 2.4f, c);
        yield return Look("far_70m", _boss, 30f, 70f, 8f, 2.4f, c);
        Calm(false);
    }

    /// <summary>
    /// Killed with heavy blows from the player, then the trophy he drops is found and shot
    /// from around it.
    /// </summary>
    static IEnumerator Kill(TestPilot.Check c)
    {
        Player p = PilotKit.Me;
        Vector3 where = _boss.transform.position;
        // At most 40 blows, each 50000 damage. The loop stops early if he dies or is gone.
        for (int i = 0; i < 40 && _boss != null && !_boss.IsDead(); i++)
        {
            HitData hit = PilotKit.Hit(p, 50000f, 0f, HitData.HitType.PlayerHit);
            hit.m_point = _boss.transform.position + Vector3.up;
            _boss.Damage(hit);
            yield return new WaitForSeconds(0.25f);
        }
        yield return new WaitForSeconds(4f);

        ItemDrop trophy = null;
        int drops = 0;
        foreach (ItemDrop d in PilotKit.Near<ItemDrop>(where, 25f))
        {
            drops++;
            if (Utils.GetPrefabName(d.gameObject) == "MP_RedOneTrophy") { trophy = d; }
        }
        c.Put("drops", drops);
        c.Put("trophy_dropped", trophy != null);
        c.Expect(trophy != null, "no trophy where he fell");
        if (trophy == null) { yield break; }

        // pinned above where he fell, facing the player, so it can be shot from around it
        Rigidbody rb = trophy.GetComponent<Rigidbody>();
        // Made kinematic so it does not fall or roll while it is being shot.
        if (rb != null) { rb.isKinematic = true; }
        trophy.transform.position = where + Vector3.up * 1.2f;
        trophy.transform.rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(p.transform.position - where, Vector3.up).normalized);
        int shown = 0;
        foreach (Renderer r in trophy.GetComponentsInChildren<Renderer>(true))
        {
            if (r.forceRenderingOff || !r.enabled || !r.gameObject.activeInHierarchy || r is ParticleSystemRenderer) { continue; }
            shown++;
        }
        c.Put("trophy_renderers_shown", shown);
        yield return new WaitForSeconds(0.5f);

        Vector3 face = trophy.transform.forward;
        yield return LookAt("trophy_a", trophy.transform.position, face, 0f, 1.1f, 0.15f, c);
        yield return LookAt("trophy_b", trophy.transform.position, face, 180f, 1.1f, 0.15f, c);
        yield return LookAt("trophy_c", trophy.transform.position, face, 140f, 1.1f, 0.3f, c);
    }

    static IEnumerator Look(string name, Character who, float turn, float far, float up, float high, TestPilot.Check c)
    {
        if (who == null) { yield break; }
        // The target height `high` scales with him, but the distance and the lift do not.
        float scale = who.transform.localScale.x;
        yield return LookAt(name, who.transform.position + Vector3.up * high * scale, who.transform.forward, turn, far, up, c);
    }

    /// <summary>Whether anything stands between the two points, so a shot does not start inside a tree or a rock.</summary>
    static bool Blocked(Vector3 from, Vector3 to)
    {
        Vector3 d = to - from;
        float len = d.magnitude;
        Vector3 dir = d.normalized;
        Vector3 mid = from + dir * len * 0.5f;
        // The search sphere around the midpoint reaches half the length plus 3 m, so it covers
        // both ends.
        IEnumerable<Component> things = PilotKit.Near<TreeBase>(mid, len * 0.5f + 3f).Cast<Component>()
            .Concat(PilotKit.Near<Destructible>(mid, len * 0.5f + 3f).Cast<Component>())
            .Concat(PilotKit.Near<Pickable>(mid, len * 0.5f + 3f).Cast<Component>());
        foreach (Component sc in things)
        {
            // Characters and item stands are never treated as obstacles, so the subject and the
            // trophy stand cannot block their own shot.
            if (sc == null || sc.GetComponent<Character>() != null || sc.GetComponentInParent<ItemStand>() != null) { continue; }
            Vector3 sp = sc.transform.position;
            float t = Vector3.Dot(sp - from, dir);
            // Anything behind the camera, or within 1.5 m of the subject end, is ignored, so the
            // subject's own surroundings and a stand the subject is on do not count as blocking.
            if (t < 0f || t > len - 1.5f) { continue; }
            Vector3 line = from + dir * t;
            // Blocking means within 1.6 m of the line sideways, with its root no more than 0.5 m
            // above the line; a tree rooted well above the sight line is not counted.
            if (Utils.DistanceXZ(sp, line) < 1.6f && sp.y < line.y + 0.5f) { return true; }
        }
        return false;
    }

    /// <summary>Offsets the camera until the line to the subject is clear, or gives up and raises it.</summary>
    static Vector3 Open(Vector3 from, Vector3 to)
    {
        // The sideways direction is the horizontal perpendicular to the line of sight. It is zero
        // if camera and subject are vertically aligned, and then only the upward tries differ.
        Vector3 offset = to - from; offset = Vector3.Cross(Vector3.up, offset.normalized);
        offset = offset.normalized;
        // Tried in order: the spot itself, 2.5 m and then 5 m to either side across the line of
        // sight, then 1.2 m and 2.4 m up. The first clear one wins.
        Vector3[] tries = { Vector3.zero, offset * 2.5f, -offset * 2.5f, offset * 5f, -offset * 5f, Vector3.up * 1.2f, Vector3.up * 2.4f };
        foreach (Vector3 p in tries)
        {
            Vector3 from2 = from + p;
            // Each try is lifted to at least 1.9 m above the ground under it before it is tested.
            if (ZoneSystem.instance != null) { from2.y = Mathf.Max(from2.y, ZoneSystem.instance.GetGroundHeight(from2) + 1.9f); }
            if (!Blocked(from2, to)) { return from2; }
        }
        // When every try is blocked, the camera is simply raised 2.4 m without a further check.
        return from + Vector3.up * 2.4f;
    }

    static int _dark;

    /// <summary>
    /// Renders with the game's own camera at a point around the subject, hides the HUD while
    /// there, reads the pixels back and writes a PNG unless the frame is too dark or washed out.
    /// </summary>
    static IEnumerator LookAt(string name, Vector3 focus, Vector3 facing, float turn, float far, float up, TestPilot.Check c)
    {
        if (BossFx.NoScreen() || TestPilot.Instance == null) { yield break; }
        Camera cam = GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : Camera.main;
        if (cam == null) { yield break; }
        bool was = GameCamera.instance != null && GameCamera.instance.enabled;
        if (GameCamera.instance != null) { GameCamera.instance.enabled = false; }
        bool hud = Hud.instance != null && Hud.instance.gameObject.activeSelf;
        Hud.instance?.gameObject.SetActive(false);
        bool said = MessageHud.instance != null && MessageHud.instance.gameObject.activeSelf;
        MessageHud.instance?.gameObject.SetActive(false);

        // The camera sits `far` metres out along `facing` turned `turn` degrees about the
        // vertical, then `up` metres higher; a turn of 0 looks back at the subject from the side
        // `facing` points to, 180 from behind.
        Vector3 from = focus + Quaternion.Euler(0f, turn, 0f) * facing * far + Vector3.up * up;
        // Kept above the ground under it: 1.9 m in the hype run (floor above 0.1), only 0.45 m
        // otherwise, so low shots in the normal suite stay low.
        if (ZoneSystem.instance != null) { from.y = Mathf.Max(from.y, ZoneSystem.instance.GetGroundHeight(from) + (_floor > 0.1 ? 1.9f : 0.45f)); }
        // Only the hype run looks for a clear line of sight; the normal suite shoots from the
        // computed point even if something stands in the way.
        if (_floor > 0.1) { from = Open(from, focus); }
        // held in place for a number of frames so the view settles before it is read
        for (int i = 0; i < 36; i++)
        {
            cam.transform.position = from;
            cam.transform.LookAt(focus);
            yield return null;
        }
        // Rendering after the frame has ended keeps this render from mixing with the game's own
        // frame.
        yield return new WaitForEndOfFrame();
        try
        {
            RenderTexture rt = RenderTexture.GetTemporary(1280, 720, 24);
            // The camera's own target is put back straight after the render so the game keeps
            // drawing to the screen.
            RenderTexture was2 = cam.targetTexture;
            cam.targetTexture = rt;
            cam.Render();
            cam.targetTexture = was2;
            // ReadPixels reads from the active render texture, so it has to be set to rt first and
            // cleared before rt is released.
            RenderTexture.active = rt;
            Texture2D tex = new Texture2D(1280, 720, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0, 0, 1280, 720), 0, 0);
            tex.Apply();
            RenderTexture.active = null;
            RenderTexture.ReleaseTemporary(rt);

            // judged from what was actually read back, before anything is written, so a
            // frame too dark or washed out never makes it to disk at all
            Color32[] px = tex.GetPixels32();
            double sum = 0;
            for (int i = 0; i < px.Length; i += 37) { sum += px[i].r + px[i].g + px[i].b; }
            // Brightness is the mean of r+g+b over every 37th pixel, scaled to 0..1 by 765; e.g. a
            // sampled pixel of (128,128,128) adds 384, about 0.50 of full white. The divisor is
            // the sample count as a real number, so a width not divisible by 37 does not skew it.
            double mean = sum / (px.Length / 37.0) / 765.0;
            int white = 0;
            for (int i = 0; i < px.Length; i += 37) { if (px[i].r > 238 && px[i].g > 238 && px[i].b > 238) { white++; } }
            // Share of sampled pixels with all three channels above 238; 0.2 means one sample in
            // five is near white.
            double washed = white / (px.Length / 37.0);
            // A frame is dropped below the floor, above the ceiling, or, only when the ceiling is
            // under 1 as in the hype run, when more than a fifth of it is near white. The normal
            // suite keeps the ceiling at 1, so it drops only frames darker than 0.03.
            if (mean < _floor || mean > _ceiling || (_ceiling < 1 && washed > 0.2))
            {
                _dark++;
                c.Note(name + " dropped: mean " + mean.ToString("0.000") + ", near white " + washed.ToString("0.00"));
            }
            else
            {
                // Written two levels above the output folder, under shots/<folder>-<tag>, so hype
                // shots and normal shots land in separate folders for each run tag.
                string dir = Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..", "..", "shots", _folder + "-" + TestPilot.Instance.Tag));
                Directory.CreateDirectory(dir);
                File.WriteAllBytes(Path.Combine(dir, name + ".png"), tex.EncodeToPNG());
                Saved.Add(name + " " + mean.ToString("0.00") + "/" + washed.ToString("0.00"));
                _shots++;
            }
            // The texture is destroyed on both paths, since a Texture2D is not freed by the
            // garbage collector. If an exception is thrown before this line, the texture is not
            // destroyed.
            UnityEngine.Object.Destroy(tex);
        }
        catch (Exception e) { c.Note(name + " shot failed: " + e.Message); }

        // The HUD, message HUD and game camera are put back to what they were before, also when
        // the shot failed, because the catch does not leave the coroutine.
        Hud.instance?.gameObject.SetActive(hud);
        MessageHud.instance?.gameObject.SetActive(said);
        if (GameCamera.instance != null) { GameCamera.instance.enabled = was; }
    }
}
