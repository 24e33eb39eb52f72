/*
 * Registers a suite of in-game checks under "r1600" and runs them one after another through
 * TestPilot.Run. Each check gets a TestPilot.Check, reports values with Put and asserts with
 * Expect. Checks that change config entries reset them in a finally block, so a failing check does
 * not carry its settings into the next. Some checks call code directly on hand-built objects. The
 * coroutine checks first wait on PilotDev5.OnLand, then spawn objects ahead of the player and wait
 * real seconds for the game to react. Private members are reached through HarmonyLib's AccessTools
 * reflection.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // r1.60.0: stand items, boss offerings, clearing wild spawners, spawn rate, portal favourites, patches, whelps
    internal static class PilotR1600
    {
        /// <summary>
        /// Storing under a fixed key means a second Register call replaces the suite rather than
        /// adding another.
        /// </summary>
        internal static void Register() { TestPilot.Suites["r1600"] = Run; }

        /// <summary>
        /// Each t.Run is yielded, so a check finishes before the next starts; only the two checks
        /// that spawn objects and wait in the world pass the extra 60f.
        /// </summary>
        private static IEnumerator Run(TestPilot t)
        {
            yield return t.Run("r1600", "stand items lose sparkles and fit the stand", Stands);
            yield return t.Run("r1600", "boss offerings take only a count", BossCount);
            yield return t.Run("r1600", "cultivator clears wild spawners only with the setting", Cultivator, 60f);
            yield return t.Run("r1600", "world spawn rate shortens the wait and puts it back", SpawnRate);
            yield return t.Run("r1600", "portal favourites are saved per world", Favourites);
            yield return t.Run("r1600", "patches are in place", Patched);
            yield return t.Run("r1600", "a grown whelp takes the adult name", Whelp, 60f);
        }

        // An item on a stand must show no particles or lights and must fit the stand.
        private static void Stands(TestPilot.Check c)
        {
            // The current value is kept so the finally block can put it back; a null result is
            // restored as false.
            object before = PilotKit.CfgGet("3 - Building", "Item stands take any item");
            PilotKit.Cfg("3 - Building", "Item stands take any item", true);
            // All stand views are instantiated under this one object, so destroying it in the
            // finally block removes every copy at once.
            GameObject parent = new GameObject("MP_PilotStandCheck");
            try
            {
                foreach (string item in new[] { "Wood", "Iron", "Feathers" })
                {
                    GameObject prefab = ObjectDB.instance.GetItemPrefab(item);
                    // A missing prefab or view fails the expectation and skips that item instead
                    // of throwing.
                    GameObject view = prefab != null ? StandView.ViewOf(prefab) : null;
                    if (!c.Expect(view != null, item + " has no stand view")) { continue; }

                    GameObject stood = Object.Instantiate(view, parent.transform);
                    stood.SetActive(true);
                    // Passing true counts inactive children too, so a view that only disables its
                    // particle systems or lights still fails.
                    int particles = stood.GetComponentsInChildren<ParticleSystem>(true).Length;
                    int lights = stood.GetComponentsInChildren<Light>(true).Length;
                    Bounds box = default;
                    bool first = false;
                    // Without the true argument only active renderers are gathered, so hidden
                    // parts do not enlarge the box.
                    foreach (Renderer r in stood.GetComponentsInChildren<Renderer>())
                    {
                        // A default Bounds sits at the world origin with zero size, and
                        // encapsulating into it would stretch the box to the origin; the first
                        // renderer's bounds seed it instead.
                        if (!first)
                        {
                            box = r.bounds;
                            first = true;
                        }
                        else
                        {
                            box.Encapsulate(r.bounds);
                        }
                    }
                    // The size is the largest axis of the combined world bounds: a 0.2 × 0.6 × 0.3
                    // box gives 0.6, inside the 0.05–0.75 range. With no renderers it is 0, and
                    // the check fails through first being false.
                    float size = first ? Mathf.Max(box.size.x, Mathf.Max(box.size.y, box.size.z)) : 0f;
                    c.Put(item, "particles " + particles + ", lights " + lights + ", size " + PilotKit.F(size));

                    c.Expect(particles == 0, item + " still has " + particles + " particle systems");
                    c.Expect(lights == 0, item + " still has " + lights + " lights");
                    c.Expect(first && size > 0.05f && size <= 0.75f,
                        item + " is " + PilotKit.F(size) + " m on the stand");
                }
            }
            finally
            {
                Object.Destroy(parent);
                PilotKit.Cfg("3 - Building", "Item stands take any item", before == null ? false : before);
            }
        }

        /// <summary>
        /// Builds a bowl asking for 2 deer trophies for Eikthyr, then checks that a config line
        /// changes only the count and that clearing the line brings 2 back.
        /// </summary>
        private static void BossCount(TestPilot.Check c)
        {
            GameObject eikthyr = PilotKit.Prefab("Eikthyr");
            GameObject trophy = ObjectDB.instance.GetItemPrefab("TrophyDeer");
            if (!c.Expect(eikthyr != null && trophy != null, "Eikthyr or TrophyDeer is missing")) { return; }

            GameObject bowl = new GameObject("MP_PilotBowl1600");
            // Unity does not run Awake on a component added to an inactive object, so the bowl is
            // set up without its own start-up code.
            bowl.SetActive(false);
            OfferingBowl script = bowl.AddComponent<OfferingBowl>();
            script.m_bossPrefab = eikthyr;
            script.m_bossItem = trophy.GetComponent<ItemDrop>();
            // 2 is the baseline that the final expectation looks for after the line is cleared.
            script.m_bossItems = 2;
            try
            {
                // A name-and-count line is expected to keep the item as TrophyDeer and raise the
                // count from 2 to 5.
                PilotKit.Cfg("6 - World", "Boss offerings", "Eikthyr: 5");
                BossOfferings.Apply(script);
                c.Put("after", Utils.GetPrefabName(script.m_bossItem.gameObject) + " x" + script.m_bossItems);
                c.Expect(script.m_bossItem.gameObject == trophy && script.m_bossItems == 5,
                    "Eikthyr: 5 did not ask for 5 deer trophies");

                List<string> none = new List<string>();
                // The list passed to Parse is expected to receive exactly one entry for the
                // rejected count of 0.
                BossOfferings.Parse("Eikthyr: 0", none);
                c.Expect(none.Count == 1, "a count of 0 was taken");

                // the next world must not keep the last one's line
                PilotKit.Cfg("6 - World", "Boss offerings", "");
                // Applying again with an empty line must return the bowl to its own count of 2,
                // not leave the 5.
                BossOfferings.Apply(script);
                c.Expect(script.m_bossItem.gameObject == trophy && script.m_bossItems == 2,
                    "clearing did not put TrophyDeer 2 back");
            }
            finally
            {
                PilotKit.Cfg("6 - World", "Boss offerings", "");
                Object.Destroy(bowl);
            }
        }

        private static IEnumerator Cultivator(TestPilot.Check c)
        {
            yield return PilotDev5.OnLand(c);
            // The bush is spawned ahead of the player, and a second of waiting lets it settle
            // before Clearable is asked.
            Vector3 spot = PilotKit.Ahead(25f, 6f);
            GameObject bush = PilotKit.Spawn("RaspberryBush", spot, 1);
            Pickable pick = bush != null ? bush.GetComponent<Pickable>() : null;
            if (!c.Expect(pick != null, "no raspberry bush")) { yield break; }
            yield return new WaitForSeconds(1f);
            try
            {
                // Both answers come from the same bush, one right after the other, so only the
                // setting differs between them.
                PilotKit.Cfg("5 - Production", "Cultivator clears wild spawners", false);
                bool off = PlantedPickables.Clearable(pick);
                PilotKit.Cfg("5 - Production", "Cultivator clears wild spawners", true);
                bool on = PlantedPickables.Clearable(pick);
                c.Put("off", off);
                c.Put("on", on);
                c.Expect(!off, "a wild bush was clearable with the setting off (a ward near the test spot?)");
                c.Expect(on, "a wild bush was not clearable with the setting on");
            }
            finally
            {
                // The setting is always left false on exit, whatever it was before.
                PilotKit.Cfg("5 - Production", "Cultivator clears wild spawners", false);
                PilotKit.Remove(bush);
            }
        }

        // The prefix shortens the spawn interval by the multiplier and the postfix puts it back.
        private static void SpawnRate(TestPilot.Check c)
        {
            // Before and After are the methods WorldSpawnRate patches onto the spawner. Here they
            // are invoked directly by reflection with a hand-built spawn list instead of through a
            // live SpawnSystem.
            MethodInfo before = AccessTools.Method(typeof(WorldSpawnRate), "Before");
            MethodInfo after = AccessTools.Method(typeof(WorldSpawnRate), "After");
            if (!c.Expect(before != null && after != null, "the spawn rate patch methods are missing")) { return; }

            List<SpawnSystem.SpawnData> list = new List<SpawnSystem.SpawnData>
            {
                new SpawnSystem.SpawnData { m_spawnInterval = 100f }
            };
            try
            {
                // With a multiplier of 2, the 100 s interval should drop to 100 / 2 = 50 s while
                // patched.
                PilotKit.Cfg("6 - World", "World spawn rate multiplier", 2f);

                // The third slot starts null; reflection writes a by-ref result back into the args
                // array, so args1[2] carries whatever Before produced on to After.
                object[] args1 = new object[] { list, false, null };
                before.Invoke(null, args1);
                float during = list[0].m_spawnInterval;

                // After gets null first, then the same list and the state from Before, and must
                // restore the interval to 100.
                after.Invoke(null, new object[] { null, list, args1[2] });
                float back = list[0].m_spawnInterval;

                // raid spawns must be left alone by the multiplier
                object[] args2 = new object[] { list, true, null };
                // The second pass sets the flag to true, and the interval must stay at 100 through
                // it.
                before.Invoke(null, args2);
                float raid = list[0].m_spawnInterval;
                after.Invoke(null, new object[] { null, list, args2[2] });

                c.Put("during", PilotKit.F(during));
                c.Put("back", PilotKit.F(back));
                c.Put("raids", PilotKit.F(raid));

                c.Expect(Mathf.Abs(during - 50f) < 0.01f, "rate 2 should wait 50 s, waited " + during);
                c.Expect(Mathf.Abs(back - 100f) < 0.01f, "the wait was not put back");
                c.Expect(Mathf.Abs(raid - 100f) < 0.01f, "raid spawns were changed");
            }
            finally
            {
                // Reset to 1 rather than to the earlier value.
                PilotKit.Cfg("6 - World", "World spawn rate multiplier", 1f);
            }
        }

        // Favourites are saved and read back; the player's own are restored afterwards.
        private static void Favourites(TestPilot.Check c)
        {
            Player me = PilotKit.Me;
            MethodInfo load = AccessTools.Method(typeof(PortalPicker), "LoadFavourites");
            MethodInfo save = AccessTools.Method(typeof(PortalPicker), "SaveFavourites");
            // Favourites is the picker's static set; live holds that same reference, so clearing
            // or filling live changes the picker's own set.
            FieldInfo set = AccessTools.Field(typeof(PortalPicker), "Favourites");
            if (!c.Expect(me != null && load != null && save != null && set != null,
                "favourite helpers are missing")) { return; }

            HashSet<string> live = (HashSet<string>)set.GetValue(null);
            // Loading first makes before hold the player's saved favourites rather than whatever
            // was in memory.
            load.Invoke(null, new object[] { me });
            // ToList copies the entries, because live is cleared right after.
            List<string> before = live.ToList();
            try
            {
                live.Clear();
                // Two distinct entries let the read-back be checked by count and content.
                live.Add("1:2");
                live.Add("3:4");
                save.Invoke(null, new object[] { me });

                // clear the set, then read it back
                live.Clear();
                // The set was emptied just before, so any entries now present must have come from
                // what SaveFavourites stored.
                load.Invoke(null, new object[] { me });
                c.Put("read_back", string.Join(",", live.OrderBy(s => s).ToArray()));
                c.Expect(live.Count == 2 && live.Contains("1:2") && live.Contains("3:4"),
                    "favourites did not read back");
            }
            finally
            {
                live.Clear();
                foreach (string line in before) { live.Add(line); }
                // Writes the player's own favourites back over the two test entries.
                save.Invoke(null, new object[] { me });
            }
        }

        /// <summary>
        /// True when target has a patch of the requested kind whose method is declared in owner. A
        /// null target or a method with no patch info gives false, and any kind other than "prefix"
        /// or "postfix" reads the finalizers.
        /// </summary>
        private static bool Has(MethodBase target, System.Type owner, string kind)
        {
            HarmonyLib.Patches info = target != null ? Harmony.GetPatchInfo(target) : null;
            if (info == null) { return false; }
            // The cast gives the ternary branches a common type so Any can run on whichever list
            // is chosen.
            return (kind == "prefix" ? info.Prefixes
                : kind == "postfix" ? info.Postfixes
                : (IEnumerable<Patch>)info.Finalizers).Any(p => p.PatchMethod.DeclaringType == owner);
        }

        private static void Patched(TestPilot.Check c)
        {
            // The patch class is found by name; if it cannot be found, sites is null and no patch
            // matches, so caves is false.
            System.Type sites = AccessTools.TypeByName("CysaRa.Patches.BuildPatches");
            bool caves = Has(AccessTools.Method(typeof(Location), "IsInsideNoBuildLocation"), sites, "postfix");
            bool rate = Has(AccessTools.Method(typeof(SpawnSystem), "UpdateSpawnList"),
                typeof(WorldSpawnRate), "prefix");
            // The spawn-rate patch counts only when both the prefix and the finalizer are on
            // UpdateSpawnList.
            bool rateEnd = Has(AccessTools.Method(typeof(SpawnSystem), "UpdateSpawnList"),
                typeof(WorldSpawnRate), "finalizer");
            bool whelp = Has(AccessTools.Method(typeof(ZNetScene), "CreateObject"),
                typeof(WildDragons), "prefix");
            bool jump = Has(AccessTools.Method(typeof(Player), "SetControls"),
                typeof(WildDragonRide), "prefix");
            c.Put("caves", caves);
            c.Put("spawn", rate + "/" + rateEnd);
            c.Put("dress", whelp);
            c.Put("jump", jump);
            c.Expect(caves, "the caves and crypts patch is not on Location.IsInsideNoBuildLocation");
            c.Expect(rate && rateEnd, "the spawn rate patch is not on SpawnSystem.UpdateSpawnList");
            c.Expect(whelp, "the dragon dress patch is not on ZNetScene.CreateObject");
            c.Expect(jump, "the dragon jump patch is not on Player.SetControls");
        }

        // Compare against the localized token, not a hardcoded name.
        private static IEnumerator Whelp(TestPilot.Check c)
        {
            yield return PilotDev5.OnLand(c);
            // Both feature values are saved and restored in the finally block, with null restored
            // as false.
            object wild = PilotKit.CfgGet("0 - Features", "Wild dragons");
            object babies = PilotKit.CfgGet("0 - Features", "Baby dragons");
            PilotKit.Cfg("0 - Features", "Wild dragons", true);
            PilotKit.Cfg("0 - Features", "Baby dragons", true);
            // One frame passes after the features are switched on and before the whelp is spawned.
            yield return null;

            // The first kind supplies both the whelp prefab and the adult name token compared at
            // the end.
            WildDragonKind kind = WildDragons.Kinds[0];
            GameObject made = PilotKit.Spawn(WildDragonBabies.PrefabOf(kind), PilotKit.Ahead(12f, 0f), 1);
            Character body = made != null ? made.GetComponent<Character>() : null;
            ZNetView view = made != null ? made.GetComponent<ZNetView>() : null;
            try
            {
                // A yield break inside the try still runs the finally block, so the settings are
                // restored even when nothing spawned.
                if (!c.Expect(body != null && view != null && view.IsValid(), "no whelp spawned")) { yield break; }
                string young = Localization.instance.Localize(body.m_name);

                // Backdate so the growing step reacts on the next tick.
                view.GetZDO().Set(WildDragonBabies.GrownHash, WildDragonBabies.GrowTime + 1f);
                view.GetZDO().Set(DragonRaise.RaiseHash, 1e7f);
                // Three seconds gives the growing step time to run on the live object before the
                // name is read again.
                yield return new WaitForSeconds(3f);

                string grown = Localization.instance.Localize(body.m_name);
                string want = Localization.instance.Localize(Loc.Token(kind.NameToken));
                c.Put("young", young);
                c.Put("grown", grown);
                c.Expect(grown == want, "a grown whelp is called " + grown + ", want " + want);
            }
            finally
            {
                if (made != null) { PilotKit.Remove(made); }
                PilotKit.Cfg("0 - Features", "Wild dragons", wild == null ? false : wild);
                PilotKit.Cfg("0 - Features", "Baby dragons", babies == null ? false : babies);
            }
        }
    }
}
