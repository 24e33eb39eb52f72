/*
 * A scripted check suite for the camp tents feature that runs inside the game as a chain of
 * coroutines. Suite calls each check through t.Run in a fixed order: Setup finds open land and
 * checks the prefabs and recipe, Craft makes a level 1 bundle, and then each of levels 1 to 4 is
 * upgraded, pitched, sheltered, photographed and packed, with extra checks at some levels. The
 * static fields carry the camp site, the workbench, the current bundle and the current camp from
 * one check to the next, so each check relies on what the earlier ones left behind. Suite's
 * finally block packs any camp still standing, removes spawned objects and restores the setting,
 * the weather and time debug fields and the no-cost mode.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// The checks of the Camp tents feature.
///     D1  the Camp tents setting is on, the camp bundle and the camp pieces are in the game
///     D2  the bundle is made at level 1 at a workbench from leather scraps, deer hide,
///         wood and resin
///     D3  the bundle goes up to level 4 at the workbench, each level in that level's
///         own materials
///     D4  per level: the bundle unpacks a whole camp with its fire, spit and bedroll,
///         and the look matches the level
///     D5  the placed camp has cover and a roof, the fire stays lit in the rain, the
///         tester stays dry, and comfort grows with the level
///     D6  at level 1 the camp fire cooks raw meat on the spit, the bedroll sets the
///         spawn and the tester can sleep in it at night
///     D7  from level 3 the mending kit repairs bronze gear but not black forge gear
///     D8  at level 4 the calm ward keeps a greydwarf off the sleeping player and the bedroll
///     D9  screenshots of the camp from the front, once per level
///    D10  packing up gives the bundle back at the same level and leaves no piece behind
///    D11  one camp per player: a second bundle is refused while the first camp stands
///    D12  with the setting off the recipe is gone, the bundle does nothing and the camp
///         hides - and turned on again it comes straight back
/// </summary>
internal static class PilotTent1124
{
    /// <summary>
    /// Subfolder name under the shots directory; ShotFile is its only user.
    /// </summary>
    private const string S = "tent1124";
    /// <summary>
    /// Config section and key of the feature switch: read before the run, switched by Setup and Off
    /// through ServerCfg, and written back in Suite's finally.
    /// </summary>
    private const string Section = "0 - Features";
    private const string Key = "Camp tents";

    /// <summary>
    /// Everything the suite spawns (the workbench, its extensions and the greydwarf), removed in
    /// Suite's finally.
    /// </summary>
    private static readonly List<GameObject> Made = new();
    /// <summary>
    /// Paths of the screenshots that Picture found on disk, one per level when all goes well;
    /// Listed expects exactly four.
    /// </summary>
    private static readonly List<string> Saved = new();
    /// <summary>
    /// Comfort at the sleeping spot, keyed by camp level; Shelter compares each level's value with
    /// the entry for level 1.
    /// </summary>
    private static readonly Dictionary<int, int> Comforts = new();

    // the open patch of land the camps go up on
    private static Vector3 _home;
    /// <summary>
    /// Where the tester stands to unpack: 5 m to the left of _home, so a camp pitched 5.2 m ahead
    /// of it lands near _home.
    /// </summary>
    private static Vector3 _stand;
    /// <summary>
    /// Horizontal unit direction the camp is pitched along.
    /// </summary>
    private static Vector3 _ahead;
    /// <summary>
    /// Cross(up, _ahead), which in Unity's left-handed axes points to the right of _ahead; the
    /// bench goes 10 m out this way.
    /// </summary>
    private static Vector3 _side;
    /// <summary>
    /// One bench built on first use and reused for every craft and upgrade.
    /// </summary>
    private static CraftingStation _bench;
    /// <summary>
    /// The bundle item in the bag; re-read with Held after every craft, upgrade, pitch and pack
    /// because the item object can change.
    /// </summary>
    private static ItemDrop.ItemData _bundle;
    /// <summary>
    /// The camp now standing, or null once it is packed; the finally block packs it if it is still
    /// set.
    /// </summary>
    private static CampTent _tent;

    /// <summary>
    /// Registered under the same key as S; the suite runs only when TestPilot looks it up by that
    /// key.
    /// </summary>
    internal static void Register()
    {
        TestPilot.Suites["tent1124"] = Suite;
    }

    private static IEnumerator Suite(TestPilot t)
    {
        // Null means the setting could not be read, and then the finally block leaves it alone.
        object was = PilotKit.CfgGet(Section, Key);
        var env = EnvMan.instance;
        // Shelter, Sleep and Ward write the weather and time debug fields, so their starting
        // values are kept here for the finally block.
        string debugEnv = env != null ? env.m_debugEnv ?? "" : "";
        bool debugTime = env != null && env.m_debugTimeOfDay;
        float debugAt = env != null ? env.m_debugTime : 0f;
        // The value returned here is handed back to NoCost in the finally block.
        bool noCost = PilotKit.NoCost(false);
        // The fields are static and outlive a run, so leftovers from an earlier run are cleared
        // first.
        Saved.Clear();
        Comforts.Clear();
        _bench = null;
        _tent = null;
        _bundle = null;

        try
        {
            yield return t.Run("tent1124", "open dry land, Camp tents on, the bundle and the camp pieces are in the game",
                c => Setup(c), 150f);
            yield return t.Run("tent1124", "the camp bundle is made at level 1 at a workbench from leather scraps, deer hide, wood and resin",
                c => Craft(c), 60f);
            // Levels run in rising order because each upgrade starts from the bundle the previous
            // level's Pack gave back.
            for (int q = 1; q <= 4; q++)
            {
                // A for loop shares one q across all iterations, so each lambda captures its own
                // copy; capturing q directly would let a lambda run after the increment see the
                // wrong level.
                int tier = q;
                // Level 1 comes from Craft, so only levels 2 to 4 are upgraded.
                if (tier > 1)
                {
                    yield return t.Run("tent1124", "the bundle goes up to level " + tier + " at the workbench, paid in that level's pricier materials",
                        c => Upgrade(c, tier), 60f);
                }

                yield return t.Run("tent1124", "level " + tier + ": the bundle unpacks a whole camp in front of you",
                    c => Pitch(c, tier), 60f);
                yield return t.Run("tent1124", "level " + tier + ": the tent gives cover and a roof, the fire stays lit in rain, comfort grows with the level",
                    c => Shelter(c, tier), 60f);
                // Cooking and sleeping are checked once, on the smallest camp.
                if (tier == 1)
                {
                    yield return t.Run("tent1124", "the camp fire cooks raw meat on the spit",
                        c => Cook(c), 120f);
                    yield return t.Run("tent1124", "the bedroll sets your spawn and you can sleep in it at night",
                        c => Sleep(c), 90f);
                }
                // Matches Pitch's rule that the mending kit appears only from level 3.
                if (tier >= 3)
                {
                    yield return t.Run("tent1124", "level " + tier + ": the mending kit repairs a damaged forge axe and not black forge gear",
                        c => Mend(c, tier), 30f);
                }
                // Only true for the last pass of the loop, level 4.
                if (tier >= 4)
                {
                    yield return t.Run("tent1124", "level " + tier + ": a greydwarf close by leaves the sleeper in the bedroll alone",
                        c => Ward(c), 60f);
                }
                yield return t.Run("tent1124", "level " + tier + ": screenshot of the camp from the front with the fire before it",
                    c => Picture(c, tier), 30f);
                // Pack clears _tent and returns the bundle, so the next pass pitches a fresh camp
                // at the next level.
                yield return t.Run("tent1124", "level " + tier + ": packing up gives the bundle back at the same level and leaves nothing behind",
                    c => Pack(c, tier), 30f);
            }

            // Uses the level 4 bundle from the last Pack and leaves that camp standing, because
            // Off needs one to hide.
            yield return t.Run("tent1124", "one camp per player: a second bundle is refused while the first camp stands",
                c => OneEach(c), 30f);
            yield return t.Run("tent1124", "with Camp tents off the recipe is gone, the bundle does nothing and a pitched camp hides",
                c => Off(c), 60f);
            yield return t.Run("tent1124", "screenshots of every level's camp", c => Listed(c));
        }
        finally
        {
            // Reached when a check stopped while a camp was up, or when Off's final pack did not
            // clear it.
            if (_tent != null && PilotKit.Me != null)
            {
                CampTents.Pack(_tent, PilotKit.Me);
            }
            foreach (var go in Made)
            {
                PilotKit.Remove(go);
            }
            Made.Clear();
            // Restores the setting only when its starting value was read.
            if (was != null)
            {
                PilotKit.Cfg(Section, Key, was);
            }
            if (env != null)
            {
                env.m_debugEnv = debugEnv;
                env.m_debugTimeOfDay = debugTime;
                env.m_debugTime = debugAt;
            }
            PilotKit.NoCost(noCost);
        }
    }

    // -- shared -------------------------------------------------------------------

    private static Vector3 Flat(Vector3 v)
    {
        // Drops the vertical part; a nearly vertical input (squared length under 1e-4, so under
        // 0.01 m) falls back to world forward instead of normalising a near-zero vector.
        v.y = 0f;
        return v.sqrMagnitude > 1e-4f ? v.normalized : Vector3.forward;
    }

    private static float Ground(Vector3 at)
    {
        // With no ZoneSystem the point keeps its own height.
        return ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(at) : at.y;
    }

    private static Vector3 OnGround(Vector3 at)
    {
        at.y = Ground(at);
        return at;
    }

    private static string ShotFile(string name)
    {
        // The shots folder sits beside OutDir, as OutDir/../shots/tent1124; CreateDirectory does
        // nothing if it already exists.
        string dir = Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..", "shots", S));
        Directory.CreateDirectory(dir);
        // For example "level2" becomes tent1124_level2.png in that folder.
        return Path.Combine(dir, "tent1124_" + name + ".png");
    }

    /// <summary>A patch of open dry land with room for the camp, searched in rings up to 30 m out.</summary>
    private static bool Room(out int tries)
    {
        // Counts every Fits call, recorded by Setup as room_tries.
        tries = 0;
        // Local copies keep the search centred on the starting point while the fields are
        // overwritten on success.
        Vector3 home = _home;
        Vector3 ahead = _ahead;
        // Ring 0 is the home spot alone; rings at 10, 20 and 30 m have 8 spots each at 45° steps,
        // so 25 centres with 4 headings each, at most 100 tries.
        float[] radii = { 0f, 10f, 20f, 30f };
        for (int r = 0; r < radii.Length; r++)
        {
            int steps = radii[r] > 0 ? 8 : 1;
            int sn = 0;
            while (sn < steps)
            {
                // A centre on a ring is home plus _ahead turned by 45° per step and scaled by the
                // radius, then dropped to the ground; ring 0 keeps home's own height.
                Vector3 centre = radii[r] > 0
                    ? OnGround(home + Quaternion.Euler(0f, 45f * sn, 0f) * ahead * radii[r])
                    : home;
                for (int i = 0; i < 4; i++)
                {
                    // Tries the four headings 0°, 90°, 180° and 270° around _ahead.
                    Vector3 fwd = Quaternion.Euler(0f, 90f * i, 0f) * ahead;
                    Vector3 side = Vector3.Cross(Vector3.up, fwd);
                    // Same layout as Pitch uses: the tester stands 5 m to the left of the centre.
                    Vector3 stand = OnGround(centre - side * 5f);
                    tries++;
                    // The tested camp spot is 5.2 m ahead of the stand, turned to face back
                    // towards it; a null answer from Fits means the camp fits there.
                    if (CampTents.Fits(stand + fwd * 5.2f, Quaternion.LookRotation(-fwd, Vector3.up), out _) == null)
                    {
                        // The first fitting spot wins and all four site fields are replaced
                        // together, so they stay consistent with one another.
                        _home = centre;
                        _ahead = fwd;
                        _side = side;
                        _stand = stand;
                        return true;
                    }
                }
                sn++;
            }
        }
        return false;
    }

    // -- the suite ----------------------------------------------------------------

    private static IEnumerator Setup(TestPilot.Check c)
    {
        yield return PilotDev5.OnLand(c);
        Player p = PilotKit.Me;
        if (!c.Expect(p != null, "no tester")) yield break;

        // Switches the feature on through the server config, handing over a condition that reads
        // CampTents.On; Apply follows.
        yield return PilotKit.ServerCfg(Section, Key, true, () => CampTents.On, c);
        CampTents.Apply();
        // The site starts where the tester stands, pointing the way they face.
        _home = p.transform.position;
        _ahead = Flat(p.transform.forward);
        _side = Vector3.Cross(Vector3.up, _ahead);
        // Growth is cleared in 34 m and other things in 40 m, which covers the 30 m search rings
        // plus room for the camp.
        c.Put("felled", PilotDev5.ClearGrowth(_home, 34f));
        PilotDev5.ClearAround(_home, 40f, p);
        PilotKit.ClearBag();
        yield return new WaitForSeconds(1f);
        // Default stand, kept if Room finds nothing.
        _stand = OnGround(_home - _side * 5f);
        Vector3 before = _home;
        bool found = Room(out int tries);
        c.Put("room_tries", tries);
        c.Expect(found, "no open ground for a camp within 30 m");
        // When the search moved the site more than 1 m, the new site is cleared as well and the
        // tester is moved onto it, 0.3 m up.
        if (found && Vector3.Distance(before, _home) > 1f)
        {
            c.Put("felled_again", PilotDev5.ClearGrowth(_home, 34f));
            PilotDev5.ClearAround(_home, 40f, p);
            yield return PilotKit.MoveTo(_home + Vector3.up * 0.3f);
            yield return new WaitForSeconds(1f);
        }
        c.Put("home", _home.ToString("F1"));
        c.Put("setting_on", CampTents.On);

        // the game has every part of the camp and the bundle is there with its ladder
        foreach (string name in new[] { "MP_CampTent", "MP_CampFire", "MP_CampSpit", "MP_CampBed", "MP_CampMend" })
        {
            GameObject px = PilotKit.Prefab(name);
            c.Put("prefab_" + name, px != null);
            c.Expect(px != null, "the game has no " + name);
        }
        // The bundle item must exist and allow four quality levels.
        var bundleGo = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("MP_CampBundle") : null;
        ItemDrop bundle = bundleGo != null ? bundleGo.GetComponent<ItemDrop>() : null;
        c.Expect(bundle != null, "the camp bundle item is missing");
        if (bundle != null)
        {
            c.Put("bundle_max_quality", bundle.m_itemData.m_shared.m_maxQuality);
            c.Put("bundle_weight", PilotKit.F(bundle.m_itemData.m_shared.m_weight));
            c.Expect(bundle.m_itemData.m_shared.m_maxQuality == 4, "the bundle does not go up to level 4");
        }
        Recipe recipe = Recipe();
        c.Expect(recipe != null && recipe.m_enabled, "the camp bundle recipe is missing or off");
        // Two flags CampTents exposes about its hooks; both must be true.
        c.Expect(CampTents.Listening, "camp checks are not listening for the server");
        c.Expect(CampTents.Calming, "the calm ward cannot reach the creatures' thinking");

        // the look: three detail levels, with the canvas triangles counted per level
        GameObject tent = PilotKit.Prefab("MP_CampTent");
        // Inactive children are searched too, so a disabled LOD group is still found.
        var group = tent != null ? tent.GetComponentInChildren<LODGroup>(true) : null;
        c.Put("tent_lods", group != null ? group.lodCount : 0);
        c.Expect(group != null && group.lodCount == 3, "the tent look does not have three detail levels");
        if (group != null)
        {
            LOD[] lods = group.GetLODs();
            // For each detail level, sums the triangles of the meshes named MP_CampCanvas…; the
            // counts are recorded, not checked.
            for (int i = 0; i < lods.Length; i++)
            {
                int canvas = 0;
                foreach (Renderer rim in lods[i].renderers)
                {
                    var mesh = rim != null ? rim.GetComponent<MeshFilter>() : null;
                    if (mesh != null && mesh.sharedMesh != null && mesh.sharedMesh.name.StartsWith("MP_CampCanvas", StringComparison.Ordinal))
                    {
                        canvas += CampLook.Triangles(mesh.sharedMesh);
                    }
                }
                c.Put("canvas_tris_lod" + i, canvas);
                c.Put("renderers_lod" + i, lods[i].renderers.Length);
            }
        }
        // the meshes of the tent, counted under each named child object
        var parts = new Dictionary<string, int>();
        if (tent != null)
        {
            foreach (var mesh in tent.GetComponentsInChildren<MeshFilter>(true))
            {
                string host = mesh.transform.parent != null ? mesh.transform.parent.name : mesh.name;
                parts[host] = parts.TryGetValue(host, out int n) ? n + 1 : 1;
            }
        }
        var names = new List<string>();
        // Dictionary order, not sorted, so the listing order can differ between runs.
        foreach (var kv in parts)
        {
            names.Add(kv.Key + " x" + kv.Value);
        }
        c.Put("tent_parts", string.Join(", ", names.ToArray()));
        // the canvas material the tent's sheets take from the game
        c.Put("canvas_material", CampLook.Canvas != null ? CampLook.Canvas.name : "none");
        c.Expect(CampLook.Canvas != null, "the tent has no canvas material from the game");
    }

    /// <summary>The camp bundle's recipe (the one item in the list).</summary>
    private static Recipe Recipe()
    {
        // The bundle's recipe is taken as the first entry of CampTents.Recipes; null when the list
        // is empty.
        return CampTents.Recipes.Count > 0 ? CampTents.Recipes[0] : null;
    }

    /// <summary>A working bench for the crafting exercises, on the open ground.</summary>
    private static IEnumerator Bench(TestPilot.Check c)
    {
        // Built once; later calls return at once.
        if (_bench != null) yield break;
        // 10 m to the right of the site, clear of the camp spot, and turned to face back towards
        // it.
        Vector3 at = OnGround(_home + _side * 10f);
        var go = PilotKit.Spawn("piece_workbench", at);
        if (go == null) yield break;
        go.transform.rotation = Quaternion.LookRotation(-_side);
        // Marks the bench as built by the tester.
        go.GetComponent<Piece>()?.SetCreator(PilotKit.Me.GetPlayerID(), UserInfo.GetLocalUser().UserId);
        Made.Add(go);
        _bench = go.GetComponent<CraftingStation>();
        if (_bench != null)
        {
            // Crafting here is done in the open, so the bench's roof and fire needs are switched
            // off.
            _bench.m_craftRequireRoof = false;
            _bench.m_craftRequireFire = false;
        }
        // all four extensions, so the workbench reaches the levels the upgrades need
        string[] exts = { "piece_workbench_ext1", "piece_workbench_ext2", "piece_workbench_ext3", "piece_workbench_ext4" };
        for (int i = 0; i < exts.Length; i++)
        {
            // The four extensions sit 2.4 m from the bench on an arc at -60°, -20°, 20° and 60°
            // from _side, each turned to face the bench.
            Vector3 spot = OnGround(at + Quaternion.Euler(0f, -60f + i * 40f, 0f) * (_side * 2.4f));
            var ext = PilotKit.Spawn(exts[i], spot);
            if (ext != null)
            {
                ext.transform.rotation = Quaternion.LookRotation(Flat(at - spot));
                ext.GetComponent<Piece>()?.SetCreator(PilotKit.Me.GetPlayerID(), UserInfo.GetLocalUser().UserId);
                Made.Add(ext);
            }
        }
        // Waits before reading the level, which is recorded, not checked; Upgrade checks it for
        // each level.
        yield return new WaitForSeconds(3f);
        c.Put("bench_level", _bench != null ? _bench.GetLevel(true) : 0);
    }

    /// <summary>Puts down the materials one level of the bundle costs, in its own amounts.</summary>
    private static void GiveFor(int quality)
    {
        Recipe recipe = Recipe();
        if (recipe == null) return;
        foreach (var req in recipe.m_resources)
        {
            // Amounts depend on the quality asked for; lines with zero for that level are skipped.
            int n = req.GetAmount(quality);
            if (req?.m_resItem != null && n > 0)
            {
                PilotKit.Give(req.m_resItem.name, n);
            }
        }
    }

    private static string Costs(int quality)
    {
        // Builds "Name amount" pairs in the order of m_resources, for example "Wood 10".
        Recipe recipe = Recipe();
        var parts = new List<string>();
        if (recipe != null)
        {
            foreach (var req in recipe.m_resources)
            {
                int n = req.GetAmount(quality);
                if (req?.m_resItem != null && n > 0)
                {
                    parts.Add(req.m_resItem.name + " " + n);
                }
            }
        }
        return string.Join(", ", parts.ToArray());
    }

    /// <summary>Crafts (or upgrades) the bundle at the bench, through the game's own button.</summary>
    private static bool Crafted(Player p, Recipe recipe, ItemDrop.ItemData upgrade)
    {
        // Runs the game's own private DoCrafting after loading the GUI's private craft fields via
        // Traverse.
        InventoryGui gui = InventoryGui.instance;
        if (gui == null || _bench == null) return false;
        p.SetCraftingStation(_bench);
        var t = Traverse.Create(gui);
        t.Field("m_craftRecipe").SetValue(recipe);
        // A non-null upgrade item turns the craft into an upgrade of that item.
        t.Field("m_craftUpgradeItem").SetValue(upgrade);
        t.Field("m_craftVariant").SetValue(0);
        t.Field("m_multiCrafting").SetValue(false);
        AccessTools.Method(typeof(InventoryGui), "DoCrafting")?.Invoke(gui, new object[] { p });
        // Cleared afterwards so the GUI keeps no recipe or item from the run.
        t.Field("m_craftRecipe").SetValue(null);
        t.Field("m_craftUpgradeItem").SetValue(null);
        // True only says the call was made; callers check the bag with Held to see whether
        // anything was made.
        return true;
    }

    /// <summary>The bundle the tester has in hand after crafting or upgrading.</summary>
    private static ItemDrop.ItemData Held(Player p)
    {
        // Returns the first item CampTents.Is accepts, in inventory order, or null.
        foreach (var it in p.GetInventory().GetAllItems())
        {
            if (CampTents.Is(it))
            {
                return it;
            }
        }
        return null;
    }

    private static IEnumerator Craft(TestPilot.Check c)
    {
        Player p = PilotKit.Me;
        // Bench waits only on its first call, while it builds the bench and its extensions.
        yield return Bench(c);
        if (!c.Expect(_bench != null, "no workbench to craft at")) yield break;
        // Stands 1.4 m from the bench on the side facing the site.
        yield return PilotKit.MoveTo(_bench.transform.position - _side * 1.4f);

        Recipe recipe = Recipe();
        if (!c.Expect(recipe != null, "no camp bundle recipe")) yield break;
        c.Put("cost_1", Costs(1));
        c.Put("station", recipe.m_craftingStation != null ? recipe.m_craftingStation.m_name : "none");
        c.Put("station_level_1", recipe.GetRequiredStationLevel(1));
        // The station is matched by its localisation token.
        c.Expect(recipe.m_craftingStation != null && recipe.m_craftingStation.m_name == "$piece_workbench", "the bundle is not made at a workbench");
        // level 1 is 8 leather scraps, 4 deer hide, 10 wood and 6 resin, nothing else
        c.Expect(Costs(1) == "LeatherScraps 8, DeerHide 4, Wood 10, Resin 6", "level 1 costs " + Costs(1));

        p.SetCraftingStation(_bench);
        // Recorded before and after the materials are handed over; expected to turn from false to
        // true, but only recorded.
        c.Put("have_before", p.HaveRequirements(recipe, false, 1, 1));
        GiveFor(1);
        c.Put("have_after", p.HaveRequirements(recipe, false, 1, 1));
        Crafted(p, recipe, null);
        yield return new WaitForSeconds(1f);
        _bundle = Held(p);
        c.Put("bundle_quality", _bundle != null ? _bundle.m_quality : 0);
        c.Put("leather_left", PilotKit.CountOf("LeatherScraps"));
        c.Expect(_bundle != null && _bundle.m_quality == 1, "no level 1 camp bundle in the bag after crafting");
        // The bag was emptied in Setup, so any leather scraps or resin left over would mean the
        // craft did not use them up.
        c.Expect(PilotKit.CountOf("LeatherScraps") == 0 && PilotKit.CountOf("Resin") == 0, "the materials were not used up");
        if (_bundle != null)
        {
            string tip = PilotKit.Tooltip(_bundle);
            c.Put("tooltip", PilotKit.Plain(tip));
            // The tooltip must contain the name CampTents gives level 1.
            c.Expect(tip.Contains(CampTents.TierName(1)), "the tooltip does not name the Scout's camp");
        }
    }

    private static IEnumerator Upgrade(TestPilot.Check c, int quality)
    {
        Player p = PilotKit.Me;
        Recipe recipe = Recipe();
        // Re-read from the bag, since the last Pack handed back a new item.
        _bundle = Held(p);
        if (!c.Expect(recipe != null && _bundle != null && _bench != null, "no bundle, recipe or workbench to upgrade with")) yield break;
        yield return PilotKit.MoveTo(_bench.transform.position - _side * 1.4f);

        c.Put("from_quality", _bundle.m_quality);
        c.Put("cost_" + quality, Costs(quality));
        c.Put("station_level_needed", recipe.GetRequiredStationLevel(quality));
        c.Put("bench_level", _bench.GetLevel(true));
        // the single item's own rule: the recipe's station level IS the next level
        c.Expect(recipe.GetRequiredStationLevel(quality) == quality, "level " + quality + " needs workbench level " + recipe.GetRequiredStationLevel(quality));
        // each level is paid in its own materials only; the level 1 materials are not asked again
        foreach (var costLine in CampTents.Costs)
        {
            if (costLine.Item2 == quality || costLine.Item2 == 1)
            {
                // Stays 0 when the recipe has no line for the item, so a level 1 entry that is
                // missing from the recipe still passes.
                int n = 0;
                foreach (var req in recipe.m_resources)
                {
                    if (req?.m_resItem != null && req.m_resItem.name == costLine.Item1)
                    {
                        n = req.GetAmount(quality);
                    }
                }
                c.Expect(n == (costLine.Item2 == quality ? costLine.Item3 : 0),
                    costLine.Item1 + " at level " + quality + " costs " + n);
            }
        }
        // Bench stacked four extensions for this; the upgrade stops if the bench is below the
        // level being asked for.
        if (!c.Expect(_bench.GetLevel(true) >= quality, "the workbench is only level " + _bench.GetLevel(true))) yield break;

        p.SetCraftingStation(_bench);
        c.Put("have_before", p.HaveRequirements(recipe, false, quality, 1));
        GiveFor(quality);
        c.Put("have_after", p.HaveRequirements(recipe, false, quality, 1));
        Crafted(p, recipe, _bundle);
        yield return new WaitForSeconds(1f);
        _bundle = Held(p);
        c.Put("quality_now", _bundle != null ? _bundle.m_quality : 0);
        c.Expect(_bundle != null && _bundle.m_quality == quality, "the bundle is not level " + quality + " after the upgrade");
        // Sums the bag counts of this level's materials, plus the Shell item when Shell's level is
        // this one; all must be used up.
        int left = 0;
        foreach (var costLine in CampTents.Costs)
        {
            if (costLine.Item2 == quality)
            {
                left += PilotKit.CountOf(costLine.Item1);
            }
        }
        if (quality == CampTents.Shell.Item2)
        {
            left += PilotKit.CountOf(CampTents.Shell.Item1);
        }
        c.Put("materials_left", left);
        c.Expect(left == 0, "the upgrade materials were not used up");
    }

    /// <summary>The placed camp nearest to a point, within 12 m.</summary>
    private static CampTent Nearest(Vector3 at)
    {
        CampTent best = null;
        // Only camps closer than 12 m count; null when none is.
        float bestD = 12f;
        foreach (CampTent t in CampTents.Tents)
        {
            // Skips destroyed camps, which Unity compares equal to null.
            if (t == null) continue;
            float d = Vector3.Distance(t.transform.position, at);
            if (d < bestD)
            {
                bestD = d;
                best = t;
            }
        }
        return best;
    }

    private static T Part<T>(CampTent tent) where T : Component
    {
        // Parts are linked to their camp by the camp's ZDO id; the first part carrying a T is
        // returned, or null.
        if (tent == null) return null;
        foreach (var part in CampTents.Parts)
        {
            if (part != null && part.Tent == tent.View.GetZDO().m_uid)
            {
                T c = part.GetComponent<T>();
                if (c != null) return c;
            }
        }
        return null;
    }

    private static IEnumerator Pitch(TestPilot.Check c, int quality)
    {
        Player p = PilotKit.Me;
        _bundle = Held(p);
        // The bundle must be at the level this pass is about, so a failed upgrade stops here.
        if (!c.Expect(_bundle != null && _bundle.m_quality == quality, "no level " + quality + " bundle to unpack")) yield break;
        yield return PilotKit.MoveTo(_stand + Vector3.up * 0.3f);
        // Faces a point 10 m ahead, so the camp goes up 5.2 m ahead as Room tested.
        PilotDev5.Face(p, _stand + _ahead * 10f);
        yield return new WaitForSeconds(0.5f);
        // The spot the check picks is kept to find the pitched camp by; its message is recorded,
        // with null shown as "fits".
        string spot = CampTents.Check(p, _bundle, out Vector3 at, out _);
        c.Put("spot_check", spot ?? "fits");
        // Unpack returns null on success and a reason string otherwise.
        string why = CampTents.Unpack(p, _bundle);
        c.Put("unpack", why ?? "pitched");
        yield return new WaitForSeconds(2f);
        // The camp is looked up near the checked spot after a two-second wait.
        _tent = Nearest(at);
        if (!c.Expect(why == null && _tent != null, "no camp was pitched: " + (why ?? "no tent found"))) yield break;
        c.Put("tent_at", _tent.transform.position.ToString("F1"));
        c.Put("tent_quality", _tent.Quality);
        c.Put("tent_owner", _tent.OwnerName);
        c.Expect(_tent.Quality == quality, "the tent is level " + _tent.Quality);
        c.Expect(_tent.Owner == p.GetPlayerID(), "the tent does not belong to the tester");
        // Unpacking must use up the bundle.
        c.Expect(Held(p) == null, "the bundle is still in the bag");

        // its furnishings, found the way the mod finds them
        var fire = Part<Fireplace>(_tent);
        var spit = Part<CookingStation>(_tent);
        var bed = Part<Bed>(_tent);
        var mend = Part<CraftingStation>(_tent);
        c.Put("fire", fire != null);
        c.Put("spit", spit != null);
        c.Put("bed", bed != null);
        c.Put("mend", mend != null);
        c.Expect(fire != null && spit != null && bed != null, "the camp is missing its fire, spit or bedroll");
        // The mending kit must be there exactly from level 3: missing at 1 and 2, present at 3 and
        // 4.
        c.Expect((mend != null) == (quality >= 3), "the mending kit is " + (mend != null ? "there" : "missing") + " at level " + quality);
        if (fire != null && bed != null)
        {
            c.Put("bed_to_fire", PilotKit.F(Vector3.Distance(bed.transform.position, fire.transform.position)));
        }
        // the bedroll belongs to the player that pitched the camp
        if (bed != null)
        {
            var bedView = bed.GetComponent<ZNetView>();
            c.Put("bed_owner", bedView.GetZDO().GetString(ZDOVars.s_ownerName, ""));
            // The bedroll's ZDO owner must be the tester's player id.
            c.Expect(bedView.GetZDO().GetLong(ZDOVars.s_owner, 0L) == p.GetPlayerID(), "the bedroll is not the tester's");
        }
        Vector3 remembered;
        // CampTents.Record must report a remembered camp whose id is this camp's ZDO id.
        c.Expect(CampTents.Record(p, out var rememberedId, out remembered) && rememberedId == _tent.View.GetZDO().m_uid, "the tester does not remember this camp");
        // the look matches the level: the bigger tents' parts only once the camp is big enough
        Transform look = _tent.transform.Find("MP_CampLook");
        for (int i = 0; i < CampLook.TierGroups.Length; i++)
        {
            var seen = look != null ? look.Find(CampLook.TierGroups[i]) : null;
            bool shown = seen != null && seen.gameObject.activeInHierarchy;
            c.Put("look_" + CampLook.TierGroups[i], shown);
            // Group i shows only from level i + 2: at level 3, groups 0 and 1 show and group 2
            // stays hidden.
            c.Expect(shown == (quality >= i + 2), CampLook.TierGroups[i] + " shown " + shown + " at level " + quality);
        }
    }

    /// <summary>A piece's comfort line: its own and its current comfort, whether it is listed, its layer and how far it is.</summary>
    private static string Comfy(Piece piece, Vector3 from)
    {
        // A missing piece reads "none".
        if (piece == null)
        {
            return "none";
        }
        // Reads as set comfort, a slash, current comfort, then whether CampComfort lists it, its
        // layer name and its distance from the given point.
        return piece.m_comfort + "/" + piece.GetComfort()
            + " listed " + CampComfort.Listed(piece)
            + " layer " + LayerMask.LayerToName(piece.gameObject.layer)
            + " at " + PilotKit.F(Vector3.Distance(from, piece.transform.position));
    }

    private static IEnumerator Shelter(TestPilot.Check c, int quality)
    {
        Player p = PilotKit.Me;
        var env = EnvMan.instance;
        if (!c.Expect(_tent != null, "no camp")) yield break;
        // Half a metre above the camp's origin, replaced by the bedroll's spawn point when there
        // is one.
        Vector3 inside = _tent.transform.position + Vector3.up * 0.5f;
        var bed = Part<Bed>(_tent);
        if (bed != null)
        {
            inside = bed.GetSpawnPoint();
        }

        // cover and roof where the tester sleeps
        Cover.GetCoverForPoint(inside, out float cover, out bool roof);
        c.Put("cover_inside", PilotKit.F(cover));
        c.Put("roof_inside", roof);
        // The sleeping spot needs a roof and at least 0.8 cover.
        c.Expect(roof && cover >= 0.8f, "inside the tent the cover is " + PilotKit.F(cover) + ", roof " + roof);

        var fire = Part<Fireplace>(_tent);
        if (fire != null)
        {
            Cover.GetCoverForPoint(fire.transform.position + Vector3.up * 1f, out float fireCover, out bool fireRoof);
            c.Put("cover_by_fire", PilotKit.F(fireCover));
            c.Put("roof_by_fire", fireRoof);
            // The fire is under a roof only from level 2; at level 1 the roof reading must be
            // false.
            c.Expect(fireRoof == (quality >= 2), "by the fire the roof reads " + fireRoof + " at level " + quality);
        }

        // comfort where the tester sleeps, and the comfort pieces the game counts around it
        int comfort = SE_Rested.CalculateComfortLevel(true, inside);
        // Stored so later levels can compare with level 1.
        Comforts[quality] = comfort;
        c.Put("comfort", comfort);
        var nearbyPieces = new List<Piece>();
        Piece.GetAllComfortPiecesInRadius(inside, 10f, nearbyPieces);
        var names = new List<string>();
        foreach (var rim in nearbyPieces)
        {
            names.Add(rim.name.Replace("(Clone)", "") + ":" + rim.GetComfort() + "/" + rim.m_comfortGroup);
        }
        c.Put("comfort_pieces", string.Join(" ", names.ToArray()));
        // one line each for the tent, the fire and the bedroll
        c.Put("comfort_tent", Comfy(_tent.GetComponent<Piece>(), inside));
        c.Put("comfort_fire", Comfy(fire != null ? fire.GetComponent<Piece>() : null, inside));
        c.Put("comfort_bed", Comfy(bed != null ? bed.GetComponent<Piece>() : null, inside));
        if (Comforts.TryGetValue(1, out int prevComfort))
        {
            // Each level must add one over level 1: if level 1 gave 5, level 3 must give 7; at
            // level 1 it compares with itself.
            c.Expect(comfort == prevComfort + quality - 1, "comfort is " + comfort + ", the Scout's camp had " + prevComfort);
        }

        // the tester stands under the canopy and it rains: inside counts as shelter,
        // the fire stays lit and the tester does not get wet
        yield return PilotKit.MoveTo(OnGround(_tent.transform.position + _tent.transform.forward * 0.2f) + Vector3.up * 0.2f);
        yield return new WaitForSeconds(2.5f);
        c.Put("player_in_shelter", p.InShelter());
        c.Expect(p.InShelter(), "standing in the tent does not count as shelter");
        if (env != null)
        {
            // Forces rain through the debug weather field; the 9 s wait gives the fire and the
            // tester time to react.
            env.m_debugEnv = "Rain";
        }
        yield return new WaitForSeconds(9f);
        c.Put("is_wet_weather", EnvMan.IsWet());
        if (fire != null)
        {
            // Reads the fireplace's private wet flag.
            bool wet = Traverse.Create(fire).Field("m_wet").GetValue<bool>();
            c.Put("fire_wet", wet);
            c.Put("fire_burning", fire.IsBurning());
            c.Expect(!wet && fire.IsBurning(), "in the rain the camp fire is wet " + wet + " and burning " + fire.IsBurning());
        }
        c.Put("player_wet_inside", p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet));
        c.Expect(!p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet), "the tester got wet inside the tent");
        if (env != null)
        {
            // Sets clear weather for the next checks; Suite's finally later puts back the weather
            // it started with.
            env.m_debugEnv = "Clear";
        }
    }

    private static IEnumerator Cook(TestPilot.Check c)
    {
        Player p = PilotKit.Me;
        var spit = Part<CookingStation>(_tent);
        var fire = Part<Fireplace>(_tent);
        if (!c.Expect(spit != null && fire != null, "no spit or fire")) yield break;

        // alight: a few logs are fuel enough for a minute's cooking
        yield return PilotKit.MoveTo(OnGround(fire.transform.position - _tent.transform.right * 1.6f) + Vector3.up * 0.2f);
        PilotDev5.Face(p, fire.transform.position);
        PilotKit.Give("Wood", 3, 1);
        // Interacting with the fire feeds it from the wood just given.
        fire.Interact(p, false, false);
        yield return new WaitForSeconds(3f);
        // Remaining fuel is read from the fire's ZDO and recorded.
        c.Put("fuel", PilotKit.F(fire.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel, 0f)));
        c.Put("burning", fire.IsBurning());
        c.Expect(fire.IsBurning(), "the camp fire is not burning");

        // the meat goes on the spit and comes off cooked
        ItemDrop.ItemData meat = PilotKit.Give("RawMeat", 1);
        int cookedBefore = PilotKit.CountOf("CookedMeat");
        // Puts the raw meat on the spit; if it will not go on, the check stops.
        bool onSpit = meat != null && spit.UseItem(p, meat);
        c.Put("meat_on_spit", onSpit);
        if (!c.Expect(onSpit, "the raw meat would not go on the spit")) yield break;

        // the station's own answer to "is it done"
        var done = SafeAccess.Call<Func<CookingStation, bool>>(typeof(CookingStation), "HaveDoneItem");
        float waited = 0f;
        // Polls every 2 s for up to 90 s.
        while (waited < 90f && done != null && !done(spit))
        {
            yield return new WaitForSeconds(2f);
            waited += 2f;
        }
        c.Put("cook_seconds", PilotKit.F(waited));
        c.Expect(done == null || done(spit), "the meat did not cook in 90 s");

        // Takes the cooked meat off; it may land in the bag or on the ground.
        spit.Interact(p, false, false);
        yield return new WaitForSeconds(2f);
        int cooked = PilotKit.CountOf("CookedMeat") - cookedBefore;
        int onGround = 0;
        // Cooked meat dropped within 5 m is counted and picked up, so bag and ground together must
        // hold at least one piece.
        foreach (ItemDrop d in PilotKit.Near<ItemDrop>(spit.transform.position, 5f))
        {
            if (d != null && d.m_itemData?.m_dropPrefab != null && d.m_itemData.m_dropPrefab.name == "CookedMeat")
            {
                onGround++;
                p.Pickup(d.gameObject, true, true);
            }
        }
        c.Put("cooked_in_bag", cooked);
        c.Put("cooked_on_ground", onGround);
        c.Expect(cooked + onGround >= 1, "no cooked meat came off the spit");
    }

    private static IEnumerator Sleep(TestPilot.Check c)
    {
        Player p = PilotKit.Me;
        var env = EnvMan.instance;
        var bed = Part<Bed>(_tent);
        if (!c.Expect(bed != null, "no bedroll")) yield break;
        // Clears any Wet left over from Shelter's rain.
        p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectWet, true);

        // Stands 0.7 m to the camp's right of the bedroll.
        yield return PilotKit.MoveTo(OnGround(bed.transform.position + _tent.transform.right * 0.7f) + Vector3.up * 0.2f);
        // Outside night this interaction sets the spawn; it is checked against the profile's
        // custom spawn point, within 1 m of the bedroll's.
        bed.Interact(p, false, false);
        yield return new WaitForSeconds(1f);
        PlayerProfile profile = Game.instance.GetPlayerProfile();
        float off = Vector3.Distance(profile.GetCustomSpawnPoint(), bed.GetSpawnPoint());
        c.Put("spawn_set", profile.HaveCustomSpawnPoint());
        c.Put("spawn_off_by", PilotKit.F(off));
        c.Expect(profile.HaveCustomSpawnPoint() && off < 1f, "the bedroll did not set the spawn");
        c.Expect(bed.IsCurrent(), "the bedroll is not the current spawn");

        // night, standing by the bed like a player would be
        if (env != null)
        {
            // Holds the time of day fixed through the debug fields.
            env.m_debugTimeOfDay = true;
            env.m_debugTime = 0.02f;
        }
        yield return new WaitForSeconds(2f);
        c.Put("can_sleep", EnvMan.CanSleep());
        c.Put("sensed", p.IsSensed());
        // A second interaction at night lies down in the bedroll.
        bed.Interact(p, false, false);
        yield return new WaitForSeconds(0.5f);
        c.Put("in_bed", p.InBed());
        c.Expect(p.InBed(), "the tester could not lie down in the bedroll at night");
        bool slept = false;
        // Polls every 0.5 s for up to 30 s while in bed; seeing sleep once is enough. The result
        // is only a note, not a check.
        for (float w = 0f; w < 30f && p.InBed(); w += 0.5f)
        {
            slept |= p.IsSleeping();
            yield return new WaitForSeconds(0.5f);
        }
        c.Put("slept", slept);
        c.Note(slept
            ? "the night passed while the tester slept"
            : "the tester lay down but the night did not pass in 30 s");
        // Gets up if still lying awake, so later moves are not blocked by the attachment.
        if (p.IsAttached() && !p.IsSleeping())
        {
            p.AttachStop();
        }

        // Back to day for the checks that follow.
        PilotDev5.Day();
        yield return new WaitForSeconds(1f);
    }

    /// <summary>From level 3: the mending kit mends bronze gear and not black forge gear.</summary>
    private static IEnumerator Mend(TestPilot.Check c, int quality)
    {
        Player p = PilotKit.Me;
        var mend = Part<CraftingStation>(_tent);
        if (!c.Expect(mend != null, "no mending kit")) yield break;
        // Moves to the camp's origin, inside the tent.
        yield return PilotKit.MoveTo(OnGround(_tent.transform.position) + Vector3.up * 0.2f);

        // a bronze axe and a Mistwalker, both knocked down to 30% of their durability
        ItemDrop.ItemData axe = PilotKit.Give("AxeBronze", 1);
        ItemDrop.ItemData sword = PilotKit.Give("SwordMistwalker", 1);
        if (!c.Expect(axe != null, "no bronze axe to damage")) yield break;
        // Both items drop to 30% of their own maximum durability.
        axe.m_durability = axe.GetMaxDurability() * 0.3f;
        if (sword != null)
        {
            sword.m_durability = sword.GetMaxDurability() * 0.3f;
        }
        // Makes the mending kit the current station, so the GUI's repair checks below go through
        // it.
        p.SetCraftingStation(mend);
        c.Put("kit_level", mend.GetLevel(true));
        // The kit's level must equal the camp's, 3 or 4.
        c.Expect(mend.GetLevel(true) == quality, "the mending kit shows level " + mend.GetLevel(true));

        MethodInfo canRepair = AccessTools.Method(typeof(InventoryGui), "CanRepair");
        // Calls the private CanRepair per item; if the method is missing both read false.
        bool repairAxe = canRepair != null && (bool)canRepair.Invoke(InventoryGui.instance, new object[] { axe });
        // When no sword could be given this reads false, and the black forge check below passes
        // without a sword.
        bool repairSword = sword != null && canRepair != null && (bool)canRepair.Invoke(InventoryGui.instance, new object[] { sword });
        c.Put("axe_repairable", repairAxe);
        c.Put("black_forge_sword_repairable", repairSword);
        c.Expect(repairAxe, "the mending kit will not take the bronze axe");
        c.Expect(!repairSword, "the mending kit takes black forge gear");

        // Runs the private one-item repair; the axe must come back to within 0.01 of full.
        AccessTools.Method(typeof(InventoryGui), "RepairOneItem")?.Invoke(InventoryGui.instance, new object[0]);
        c.Put("axe_durability", PilotKit.F(axe.m_durability) + "/" + PilotKit.F(axe.GetMaxDurability()));
        c.Expect(axe.m_durability >= axe.GetMaxDurability() - 0.01f, "the axe was not mended");

        // Clears the station and takes both test items back out of the bag.
        p.SetCraftingStation(null);
        p.GetInventory().RemoveItem(axe);
        if (sword != null)
        {
            p.GetInventory().RemoveItem(sword);
        }
        yield return null;
    }

    /// <summary>At level 4: a greydwarf in range leaves the sleeping player and the bedroll alone.</summary>
    private static IEnumerator Ward(TestPilot.Check c)
    {
        Player p = PilotKit.Me;
        var bed = Part<Bed>(_tent);
        if (!c.Expect(bed != null, "no bedroll")) yield break;
        var env = EnvMan.instance;
        if (env != null)
        {
            // The time of day is held fixed for this check too.
            env.m_debugTimeOfDay = true;
            env.m_debugTime = 0.38f;
        }
        yield return PilotKit.MoveTo(OnGround(bed.transform.position + _tent.transform.right * 0.7f) + Vector3.up * 0.2f);
        // Lies the tester down by attaching them to the bedroll's spawn point directly, not
        // through Bed.Interact.
        p.AttachStart(bed.m_spawnPoint, bed.gameObject, true, true, false, "attach_bed", new Vector3(0f, 0.5f, 0f), null);
        yield return new WaitForSeconds(2f);
        c.Put("in_bed", p.InBed());
        c.Put("ward_up", _tent.Warding);
        c.Expect(p.InBed(), "the tester is not in the bedroll");
        // The camp's Warding flag must be set while someone sleeps in it.
        c.Expect(_tent.Warding, "the calm ward is not up while someone sleeps");

        // a greydwarf in front of the tent, alerted and pointed at the sleeper
        Vector3 spot = OnGround(_tent.transform.position + _tent.transform.forward * 7f + _tent.transform.right * 2f) + Vector3.up * 0.3f;
        var go = PilotKit.Spawn("Greydwarf", spot);
        if (!c.Expect(go != null, "no greydwarf")) yield break;
        Made.Add(go);
        Character foe = go.GetComponent<Character>();
        MonsterAI ai = go.GetComponent<MonsterAI>();
        // Health already missing is kept so the check below allows only 0.5 more to be lost.
        float health = p.GetHealth();
        float missing = p.GetMaxHealth() - health;
        float maxBefore = p.GetMaxHealth();
        float closest = float.MaxValue;
        bool aimed = false;
        // what lands on the sleeper, and from whom, while the creature is about
        float taken = 0f;
        string by = "";
        // Adds up every hit on the tester and keeps the name of the last attacker.
        Action<float, Character> hurt = (amount, attacker) =>
        {
            taken += amount;
            by = attacker != null ? attacker.name.Replace("(Clone)", "") : "nothing";
        };
        // Combined with the existing handlers rather than replacing them, and removed again in the
        // finally block even if the coroutine is stopped early.
        p.m_onDamaged = (Action<float, Character>)Delegate.Combine(p.m_onDamaged, hurt);
        try
        {
            // Fourteen seconds in 0.25 s steps, 56 steps.
            for (float w = 0f; w < 14f; w += 0.25f)
            {
                // On the first two steps (0 and 0.25 s) the greydwarf is handed the sleeper as
                // target and alerted, through private members.
                if (w < 0.5f && ai != null)
                {
                    Traverse.Create(ai).Field("m_targetCreature").SetValue(p);
                    Traverse.Create(ai).Method("SetAlerted", new[] { typeof(bool) }).GetValue(new object[] { true });
                }
                yield return new WaitForSeconds(0.25f);
                // Stops if the greydwarf or its AI is gone.
                if (foe == null || ai == null)
                {
                    break;
                }
                closest = Mathf.Min(closest, Vector3.Distance(foe.transform.position, bed.transform.position));
                // Aiming only counts after 1 s, so the target forced at the start does not count.
                if (w > 1f && ai.GetTargetCreature() == p)
                {
                    aimed = true;
                }
            }
        }
        finally
        {
            if (p != null)
            {
                p.m_onDamaged = (Action<float, Character>)Delegate.Remove(p.m_onDamaged, hurt);
            }
        }

        c.Put("health_before", PilotKit.F(health));
        c.Put("health_after", PilotKit.F(p.GetHealth()));
        c.Put("max_health_before", PilotKit.F(maxBefore));
        c.Put("max_health_after", PilotKit.F(p.GetMaxHealth()));
        c.Put("damage_taken", PilotKit.F(taken));
        c.Put("damage_by", by);
        c.Put("greydwarf_closest", PilotKit.F(closest));
        c.Put("greydwarf_kept_aim", aimed);
        c.Put("greydwarf_end_distance", foe != null ? PilotKit.F(Vector3.Distance(foe.transform.position, bed.transform.position)) : "gone");
        // No more than 0.01 damage may land, and no more than 0.5 extra health may be lost.
        c.Expect(taken <= 0.01f && p.GetMaxHealth() - p.GetHealth() <= missing + 0.5f,
            "the sleeper was hurt: " + PilotKit.F(taken) + " damage from " + by);
        c.Expect(!aimed, "the greydwarf kept the sleeper as its target");
        // The greydwarf must stay more than 2.5 m from the bedroll at its nearest.
        c.Expect(closest > 2.5f, "the greydwarf came right up to the bedroll");

        if (p.IsAttached())
        {
            p.AttachStop();
        }
        // Removed here as well as being listed in Made.
        PilotKit.Remove(go);
        yield return new WaitForSeconds(1f);
    }

    private static IEnumerator Picture(TestPilot.Check c, int quality)
    {
        if (!c.Expect(_tent != null, "no camp")) yield break;
        // Day and clear sky, so each level's picture is taken under the same light.
        PilotDev5.Day();
        PilotDev5.ClearSky();
        // Moves the tester 9 m along the camp's negative forward axis, then waits for the scene to
        // settle.
        yield return PilotKit.MoveTo(OnGround(_tent.transform.position - _tent.transform.forward * 9f));
        yield return new WaitForSeconds(4f);

        // the view looks at the tent from a little to one side of its front; the shot
        // is filed under its level so the next level's does not write over it
        Vector3 toTent = _tent.transform.rotation * new Vector3(0.62f, 0f, 1f).normalized;
        float heading = Mathf.Atan2(toTent.x, toTent.z) * Mathf.Rad2Deg;
        string shot = ShotFile("level" + quality);
        yield return PilotSoak.Vista("tent_level" + quality, _tent.transform.position + Vector3.up * 1.1f,
            heading, 8.5f, 1.6f, c, null, 1.25f, shot);
        c.Put("shot", shot);
        // Only files that exist are added to Saved.
        if (File.Exists(shot)) Saved.Add(shot);
        c.Expect(File.Exists(shot), "no screenshot was written");
    }

    private static IEnumerator Pack(TestPilot.Check c, int quality)
    {
        Player p = PilotKit.Me;
        if (!c.Expect(_tent != null, "no camp")) yield break;
        yield return PilotKit.MoveTo(OnGround(_tent.transform.position + _tent.transform.forward * 2.6f) + Vector3.up * 0.2f);

        // the camp's own record of every piece it put up
        var ids = new List<ZDOID>();
        // The camp's ZDO holds its own id and, under CountHash, how many pieces it put up; their
        // ids are under MP_camp_p0 to MP_camp_p(count-1).
        ZDO zdo = _tent.View.GetZDO();
        ids.Add(zdo.m_uid);
        int count = zdo.GetInt(CampTents.CountHash, 0);
        for (int i = 0; i < count; i++)
        {
            ids.Add(zdo.GetZDOID("MP_camp_p" + i));
        }
        Vector3 at = _tent.transform.position;
        // Drops within 8 m are counted before packing to show that packing puts nothing on the
        // ground.
        int dropsBefore = PilotKit.Near<ItemDrop>(at, 8f).Count;

        string why = CampTents.Pack(_tent, p);
        c.Put("pack", why ?? "packed");
        yield return new WaitForSeconds(2f);

        int left = 0;
        foreach (ZDOID id in ids)
        {
            // A piece still found in the scene by its id counts as left standing.
            if (ZNetScene.instance.FindInstance(id) != null)
            {
                left++;
            }
        }
        int dropsAfter = PilotKit.Near<ItemDrop>(at, 8f).Count;
        // The bundle handed back must be at the level that was packed.
        _bundle = Held(p);
        c.Put("pieces_left", left);
        c.Put("drops_before_after", dropsBefore + "/" + dropsAfter);
        c.Put("bundle_back", _bundle != null ? _bundle.m_quality : 0);
        c.Expect(why == null, "packing said " + why);
        c.Expect(left == 0, left + " camp pieces were left standing");
        c.Expect(dropsAfter <= dropsBefore, "packing dropped something on the ground");
        // at the same level
        c.Expect(_bundle != null && _bundle.m_quality == quality, "the bundle did not come back at level " + quality);
        // After packing, the tester must remember no camp.
        c.Expect(!CampTents.Record(p, out _, out _), "the tester still remembers a camp after packing");
        // Cleared so the finally block does not pack it again and the next level pitches a new
        // camp.
        _tent = null;
    }

    /// <summary>One camp per player: a second bundle is refused while the first is up.</summary>
    private static IEnumerator OneEach(TestPilot.Check c)
    {
        Player p = PilotKit.Me;
        _bundle = Held(p);
        if (!c.Expect(_bundle != null, "no bundle")) yield break;

        // the first camp goes up
        yield return PilotKit.MoveTo(_stand + Vector3.up * 0.3f);
        PilotDev5.Face(p, _stand + _ahead * 10f);
        yield return new WaitForSeconds(0.5f);
        string first = CampTents.Unpack(p, _bundle);
        yield return new WaitForSeconds(1.5f);
        // Finds the camp near the spot 5.2 m ahead, where Room tested the fit.
        _tent = Nearest(_stand + _ahead * 5.2f);
        c.Put("first", first ?? "pitched");
        if (!c.Expect(first == null && _tent != null, "the first camp did not go up")) yield break;

        // Hands over a fresh bundle; the first one was used up by Unpack, so Held now finds the
        // new one.
        CampTents.Give(p, 1, 0L, "", p.transform.position);
        ItemDrop.ItemData second = Held(p);
        // Moves 12 m further left of the stand and faces further left, so the second spot is away
        // from the first camp.
        yield return PilotKit.MoveTo(OnGround(_stand - _side * 12f) + Vector3.up * 0.3f);
        PilotDev5.Face(p, p.transform.position - _side * 10f);
        string why = second != null ? CampTents.Unpack(p, second) : "no second bundle";
        c.Put("second", why ?? "pitched");
        // Only the one-camp refusal, "camp_one", passes; any other reason or a success fails.
        c.Expect(why == "camp_one", "a second camp went up or was refused for another reason: " + (why ?? "pitched"));
        if (second != null)
        {
            // the refused bundle stays in the bag; take it out again
            p.GetInventory().RemoveItem(second);
        }

        // if a second camp did go up, pack it away again
        if (why == null)
        {
            // Facing -_side, the second camp would stand about 5.2 m that way; it is packed and
            // the bundle it gives back is removed.
            CampTent stranger = Nearest(p.transform.position - _side * 5.2f);
            if (stranger != null && stranger != _tent)
            {
                CampTents.Pack(stranger, p);
                p.GetInventory().RemoveItem(Held(p));
            }
        }
    }

    /// <summary>With the setting off the recipe is gone, the bundle does nothing, and a standing camp hides.</summary>
    private static IEnumerator Off(TestPilot.Check c)
    {
        Player p = PilotKit.Me;
        if (!c.Expect(_tent != null, "no camp standing to hide")) yield break;
        // The fire is found while the setting is still on.
        var fire = Part<Fireplace>(_tent);
        yield return PilotKit.ServerCfg(Section, Key, false, () => !CampTents.On, c);
        CampTents.Apply();
        // Waits after Apply before looking at the camp.
        yield return new WaitForSeconds(4f);

        Recipe recipe = Recipe();
        c.Put("recipe_enabled", recipe != null && recipe.m_enabled);
        // The recipe must still be there but disabled.
        c.Expect(recipe != null && !recipe.m_enabled, "the recipe is still there with the setting off");
        // the tent's and the fire's renderers and colliders all switched off
        int shown = 0;
        int cols = 0;
        // Inactive children are skipped, so parts hidden by deactivation count as hidden too; all
        // enabled renderers and colliders must come to zero.
        foreach (Renderer r in _tent.GetComponentsInChildren<Renderer>(false))
        {
            if (r.enabled) shown++;
        }
        foreach (Collider col in _tent.GetComponentsInChildren<Collider>(false))
        {
            if (col.enabled) cols++;
        }
        int fireShown = 0;
        if (fire != null)
        {
            foreach (Renderer r in fire.GetComponentsInChildren<Renderer>(false))
            {
                if (r.enabled) fireShown++;
            }
        }
        c.Put("tent_renderers_shown", shown);
        c.Put("tent_colliders_on", cols);
        c.Put("fire_renderers_shown", fireShown);
        c.Expect(shown == 0 && cols == 0 && fireShown == 0, "parts of the camp still show with the setting off");
        // Cover at the camp with the setting off is recorded, not checked.
        Cover.GetCoverForPoint(_tent.transform.position + Vector3.up * 0.5f, out float off, out _);
        c.Put("cover_off", PilotKit.F(off));

        // a bundle does nothing and nothing is used up
        CampTents.Give(p, 1, 0L, "", p.transform.position);
        ItemDrop.ItemData bundle = Held(p);
        string why = bundle != null ? CampTents.Unpack(p, bundle) : "no bundle";
        c.Put("use_off", why ?? "pitched");
        // The bundle must be refused with exactly "camp_off"; the refused bundle is then taken out
        // of the bag.
        c.Expect(why == "camp_off", "the bundle did something with the setting off: " + (why ?? "pitched"));
        if (bundle != null)
        {
            p.GetInventory().RemoveItem(bundle);
        }

        // on again: it comes straight back
        yield return PilotKit.ServerCfg(Section, Key, true, () => CampTents.On, c);
        CampTents.Apply();
        yield return new WaitForSeconds(4f);
        int back = 0;
        foreach (Renderer r in _tent.GetComponentsInChildren<Renderer>(false))
        {
            if (r.enabled) back++;
        }
        c.Put("tent_renderers_back", back);
        c.Expect(back > 0, "the camp did not come back with the setting on again");
        // The camp is packed and the result recorded; _tent is cleared whatever the result.
        string packed = CampTents.Pack(_tent, p);
        c.Put("pack_after", packed ?? "packed");
        _tent = null;
    }

    private static void Listed(TestPilot.Check c)
    {
        c.Put("shots", string.Join(" | ", Saved.ToArray()));
        // One screenshot per level, four in all, each counted only if the file was written.
        c.Expect(Saved.Count == 4, "only " + Saved.Count + " camp screenshots were written");
    }
}
