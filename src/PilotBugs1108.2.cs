using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Logger = Jotunn.Logger;
 
namespace CysaRa.Content
{
    /// <summary>
    /// Pilot checks for a batch of fixes.
    ///
    /// A staff's shield passes between friends while real damage does not. Ground dug past the
    /// terrain height limit stays when the limit is lowered. A village stranded with the Ashen Host
    /// by an old raid trades again. Closing the inventory lets go of any controller focus in the
    /// equipment panel. Finished sea markers and far octopus swarms leave the save.
    /// </summary>
    internal static class PilotBugs
    {
        private const string S = "bugs1108";

        internal static void Register()
        {
            TestPilot.Suites[S] = Run;
        }

        private static IEnumerator Run(TestPilot t)
        {
            yield return t.Run(S, "staff of protection shield passes no friendly fire, real damage does not", (c) => Shield(c));
            yield return t.Run(S, "lowering the terrain height limit keeps ground dug past it", (c) => Terrain(c), 120f);
            yield return t.Run(S, "a village stranded with the Ashen Host by an old raid trades again", (c) => Village(c));
            yield return t.Run(S, "closing the inventory lets go of controller focus in the equipment panel", (c) => PadFocus(c));
            yield return t.Run(S, "finished sea markers and far octopus swarms leave the save", (c) => SeaLeftovers(c), 60f);
        }

        /// <summary>Climbs a projectile's hit effects to the area that carries the effect.</summary>
        private static Aoe FindAoe(GameObject prefab, int depth)
        {
            // The depth cap stops the climb after four levels, so a projectile that spawns itself
            // on hit cannot loop forever.
            if (prefab == null || depth > 3) return null;
            Aoe here = prefab.GetComponentInChildren<Aoe>(includeInactive: true);
            if (here != null) return here;
            Projectile p = prefab.GetComponentInChildren<Projectile>(includeInactive: true);
            return p != null ? FindAoe(p.m_spawnOnHit, depth + 1) : null;
        }

        /// <summary>The shield's hit is rebuilt the way the explosion makes it and run through the same tests.</summary>
        private static void Shield(TestPilot.Check c)
        {
            GameObject prefab = PilotKit.Prefab("StaffShield");
            ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (!c.Expect(item != null, "StaffShield is missing")) return;

            global::Attack attack = item.m_itemData.m_shared.m_attack;
            // The area is looked for under the thrown projectile first and only then under what
            // the attack spawns on trigger.
            Aoe aoe = FindAoe(attack.m_attackProjectile, 0) ?? FindAoe(attack.m_spawnOnTrigger, 0);
            if (!c.Expect(aoe != null, "the staff's attack has no area that carries the shield")) return;

            // Only damage, effect and push are copied from the area, which are the fields the
            // friendly tests read.
            HitData hit = new HitData { m_damage = aoe.m_damage };
            string eff = aoe.m_statusEffect ?? "";
            // An empty effect name gives hash 0, which OnlyCarriesEffect treats as no effect at
            // all.
            hit.m_statusEffectHash = eff.Length > 0 ? eff.GetStableHashCode() : 0;
            hit.m_pushForce = aoe.m_attackForce;

            c.Put("aoe", aoe.name);
            c.Put("effect", eff);
            c.Put("damage", PilotKit.F(hit.GetTotalDamage()));
            c.Put("ignore_pvp", aoe.m_ignorePVP);

            c.Expect(hit.GetTotalDamage() <= 0f, "the shield hit deals damage");
            c.Expect(Parties.LetFriendlyEffectThrough(hit), "the shield hit is still blocked between friends");
            // The push is read after LetFriendlyEffectThrough, so this expects the call itself to
            // zero the push force on a hit it lets through.
            c.Expect(hit.m_pushForce == 0f, "a let through shield hit still pushes");

            // A strike that deals damage keeps the effect blocked between friends.
            HitData strike = new HitData();
            strike.m_damage.m_blunt = 10f;
            // The strike carries the same effect hash as the shield hit, so damage is the only
            // thing that differs between them.
            strike.m_statusEffectHash = hit.m_statusEffectHash;
            c.Expect(!Parties.LetFriendlyEffectThrough(strike), "a damaging hit with an effect gets through between friends");
            c.Expect(!Parties.OnlyCarriesEffect(0f, 0), "an empty hit counts as an effect");
        }

        private static IEnumerator Terrain(TestPilot.Check c)
        {
            // Ground inside the game's eight metres is drawn as vanilla, ground dug deeper is kept.
            c.Expect(Coastline.Kept(new[] { -8f, 7.5f, 0f }, new[] { -0.9f, 1f, 0f }) == 0f,
                     "ground inside the game's 8 metres is drawn differently from vanilla");
            // Of the samples given, only the one dug to -14 lies past the 8 metre limit, so 14 is
            // what Kept should return.
            c.Expect(Mathf.Approximately(Coastline.Kept(new[] { -14f, 3f }, new[] { 0.5f, 0f }), 14f),
                     "ground dug to 14 metres is not kept");

            Player me = PilotKit.Me;
            if (!c.Expect(me != null, "no player")) yield break;

            Vector3 spot = me.transform.position + me.transform.forward * 6f;
            Heightmap map = Heightmap.FindHeightmap(spot);
            TerrainComp comp = map != null ? map.GetAndCreateTerrainCompiler() : null;
            if (!c.Expect(comp != null, "no ground under the player")) yield break;

            Traverse t = Traverse.Create(comp);
            float[] level = t.Field("m_levelDelta").GetValue<float[]>();
            float[] smooth = t.Field("m_smoothDelta").GetValue<float[]>();
            bool[] marked = t.Field("m_modifiedHeight").GetValue<bool[]>();
            int width = t.Field("m_width").GetValue<int>();
            map.WorldToVertex(spot, out int x, out int y);
            // The dig arrays hold width + 1 vertices per row, so a vertex at x = 3, y = 2 on a
            // width of 64 sits at 2 * 65 + 3 = 133.
            int idx = y * (width + 1) + x;
            if (!c.Expect(level != null && smooth != null && marked != null && idx >= 0 && idx < level.Length,
                          "could not read the ground's dig record")) yield break;

            float wasLevel = level[idx], wasSmooth = smooth[idx];
            bool wasMarked = marked[idx];
            object wasLimit = PilotKit.CfgGet("3 - Building", "Terrain height limit");

            // The vertex is zeroed and marked first so the reference height is read with no
            // earlier digging under it.
            level[idx] = 0f; smooth[idx] = 0f; marked[idx] = true;
            // Poke rebuilds the heightmap so GetHeight reads the changed dig record rather than
            // the old mesh.
            map.Poke(0, false);
            float ground = map.GetHeight(x, y);

            // Dig to 14 metres while the limit is at 20, then lower the limit to 8.
            PilotKit.Cfg("3 - Building", "Terrain height limit", 20f);
            Coastline.Follow();
            // One frame passes after Follow so the new limit is in force before the dig is
            // written.
            yield return null;
            level[idx] = -14f;
            map.Poke(0, false);
            float dug = map.GetHeight(x, y);

            PilotKit.Cfg("3 - Building", "Terrain height limit", 8f);
            Coastline.Follow();
            yield return null;
            map.Poke(0, false);
            float after = map.GetHeight(x, y);

            c.Put("limit_after", PilotKit.F(Coastline.Limit()));
            c.Put("ground", PilotKit.F(ground));
            c.Put("dug_at_20", PilotKit.F(ground - dug));
            c.Put("dug_at_8", PilotKit.F(ground - after));

            // The dig is measured from the zeroed ground, so with the limit at 20 it must come
            // within half a metre of 14.
            c.Expect(Mathf.Abs(ground - dug - 14f) < 0.5f, "the dig did not go to 14 metres with the limit at 20");
            // Lowering the limit must leave the dug height where it was, within 5 centimetres.
            c.Expect(Mathf.Abs(dug - after) < 0.05f, "lowering the limit to 8 pulled the dug ground back");

            // Put the ground back as it was.
            level[idx] = wasLevel; smooth[idx] = wasSmooth; marked[idx] = wasMarked;
            // A limit that could not be read is put back as 8.
            PilotKit.Cfg("3 - Building", "Terrain height limit", wasLimit ?? 8f);
            Coastline.Follow();
            map.Poke(0, false);
        }

        /// <summary>Who stays with the Ashen Host is decided before any of it is touched.</summary>
        private static void Village(TestPilot.Check c)
        {
            // The arguments are read as Ashen Host held, start village, can be won back; only a
            // held, non-start village that cannot be won back counts as stranded.
            c.Expect(Content.VillageCareMath.Stranded(true, false, false), "a village nobody can free stays with the Ashen Host");
            c.Expect(!Content.VillageCareMath.Stranded(true, false, true), "a village that can be won back is handed back by itself");
            c.Expect(!Content.VillageCareMath.Stranded(false, false, false), "a Hearthguard village is touched");
            c.Expect(!Content.VillageCareMath.Stranded(true, true, false), "the start village is touched");
        }


        /// <summary>Parks controller focus in the panel, closes the screen, and checks the focus is gone with it.</summary>
        private static void PadFocus(TestPilot.Check c)
        {
            InventoryGui inv = InventoryGui.instance;
            if (!c.Expect(inv != null, "no inventory screen")) return;

            Traverse pad = Traverse.Create(typeof(Content.EquipmentPanel)).Field("_pad");
            // 0 parks focus on the first slot of the panel, and -1 is the value that means no
            // focus.
            pad.SetValue(0);
            inv.Hide();
            c.Put("pad_after_close", pad.GetValue<int>());

            c.Expect(pad.GetValue<int>() == -1, "controller focus stays in the panel after the inventory closes");
            // Focus is reset to -1 even when the check failed, so a failing run does not leave the
            // panel holding focus.
            pad.SetValue(-1);
        }


        /// <summary>Two leftovers go in: a finished far marker and a marker still inside its window.</summary>
        private static IEnumerator SeaLeftovers(TestPilot.Check c)
        {
            // The last two arguments look like a count and the seconds left in the window; 50 is
            // the value treated here as finished and 500 as still running.
            c.Expect(Content.SeaSweep.Gone(true, false, false, false, 100, 50f), "a finished far marker stays");
            c.Expect(!Content.SeaSweep.Gone(true, false, false, false, 100, 500f), "a marker still running is taken");
            c.Expect(!Content.SeaSweep.Gone(false, false, true, false, 100, 0f), "a swarm next to a player is taken");
            c.Expect(!Content.SeaSweep.Gone(false, false, false, true, 100, 0f), "a tamed octopus is taken");

            ZNet net = ZNet.instance;
            Player me = PilotKit.Me;
            if (!c.Expect(net != null && me != null && ZDOMan.instance != null, "no world")) yield break;

            int hash = "MP_SeaMarker".GetStableHashCode();
            Vector3 far = me.transform.position + new Vector3(3000f, 0f, 3000f);
            // The markers are placed 3000 metres off on both axes so they count as far from every
            // player.
            far.y = 30f;

            ZDO old = ZDOMan.instance.CreateNewZDO(far, hash);
            old.SetPrefab(hash);
            old.Persistent = true;
            // A window ending 10 seconds ago makes this marker finished, while the next one runs
            // for another 600 seconds.
            old.Set("MP_lw_until", (float)(net.GetTimeSeconds() - 10));

            ZDO live = ZDOMan.instance.CreateNewZDO(far + Vector3.right * 5f, hash);
            live.SetPrefab(hash);
            live.Persistent = true;
            live.Set("MP_lw_until", (float)(net.GetTimeSeconds() + 600));

            ZDOID oldId = old.m_uid, liveId = live.m_uid;

            // The sweep only reads the list it is given, so both go through it and nothing else does.
            List<ZDO> found = Traverse.Create(typeof(Content.SeaSweep)).Field("Found").GetValue<List<ZDO>>();
            // Found is cleared before and after the sweep so only the two markers made here are
            // seen, and the list is left empty for the real sweep.
            found.Clear();
            found.Add(old);
            found.Add(live);
            AccessTools.Method(typeof(Content.SeaSweep), "Sweep").Invoke(null, new object[] { net });
            found.Clear();
            yield return null;

            ZDO o = ZDOMan.instance.GetZDO(oldId);
            ZDO l = ZDOMan.instance.GetZDO(liveId);
            c.Expect(o == null || !o.IsValid(), "a finished marker far away is still in the world");
            c.Expect(l != null && l.IsValid(), "a marker still running was taken out");
            // The live marker was only made for this check, so it is destroyed once the check has
            // read it.
            if (l != null && l.IsValid()) ZDOMan.instance.DestroyZDO(l);
        }
    }
}
