/*
 * Registers a test suite with the pilot whose Run coroutine hands five named checks to t.Run in a
 * fixed order. Each check either feeds hand-picked inputs to pure helpers of other classes and
 * expects fixed answers, or sets up live state such as a patch of ground, a config value,
 * controller focus or world objects, drives the real code, records readings with Put and puts back
 * what it changed. The terrain and sea checks are coroutines that yield a frame after a change so
 * it takes effect before anything is read back.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Checks of a batch of fixes: the staff of protection pushing between
    /// friends, the terrain height limit raising the dug shore, the village the
    /// Ashen Host took with an old wave, the equipment panel keeping focus, and the
    /// sea markers and octopuses left behind in the save.
    /// </summary>
    internal static class PilotBugs
    {
        /// <summary>
        /// Suite key, used both to register the suite and to label every check, so all results
        /// group under one name.
        /// </summary>
        const string S = "bugs1108";

        internal static void Register()
        {
            // Assigning through the indexer replaces any earlier suite under the same key instead
            // of adding a second one.
            TestPilot.Suites[S] = Run;
        }

        static IEnumerator Run(TestPilot t)
        {
            yield return t.Run(S,
                "staff of protection shield passes no friendly fire, real damage does not",
                (c) => Shield(c));
            yield return t.Run(S,
                "lowering the terrain height limit keeps ground dug past it",
                (c) => Terrain(c), 120f);
            yield return t.Run(S,
                "a village stranded with the Ashen Host by an old raid trades again",
                (c) => Village(c));
            yield return t.Run(S,
                "closing the inventory lets go of controller focus in the equipment panel",
                (c) => PadFocus(c));
            yield return t.Run(S,
                "finished sea markers and far octopus swarms leave the save",
                (c) => SeaLeftovers(c), 60f);
        }

        /// <summary>
        /// Looks for an Aoe on the prefab or any child, inactive ones included; when there is none,
        /// follows a projectile's spawn-on-hit prefab one step deeper. Starting from depth 0, at
        /// most four prefabs are examined (depths 0 to 3); the fifth call returns null, which also
        /// ends a chain that leads back to itself.
        /// </summary>
        static Aoe FindAoe(GameObject prefab, int depth)
        {
            if (prefab == null || depth > 3)
                return null;
            Aoe own = prefab.GetComponentInChildren<Aoe>(true);
            if (own != null)
                return own;
            Projectile shot = prefab.GetComponentInChildren<Projectile>(true);
            if (shot != null && shot.m_spawnOnHit != null)
                return FindAoe(shot.m_spawnOnHit, depth + 1);
            return null;
        }

        static void Shield(TestPilot.Check c)
        {
            GameObject prefab = PilotKit.Prefab("StaffShield");
            ItemDrop drop = prefab != null
                ? prefab.GetComponent<ItemDrop>()
                : null;
            if (!c.Expect(drop != null, "StaffShield is missing"))
                return;
            Attack attack = drop.m_itemData.m_shared.m_attack;
            // The projectile path is searched first, and the trigger prefab only when that gives
            // null, because ?? evaluates its right side only on null.
            Aoe shield = (attack.m_attackProjectile != null
                    ? FindAoe(attack.m_attackProjectile, 0)
                    : null)
                ?? (attack.m_spawnOnTrigger != null
                    ? FindAoe(attack.m_spawnOnTrigger, 0)
                    : null);
            if (!c.Expect(shield != null, "the staff's attack has no area that carries the shield"))
                return;
            // Builds the hit the shield area would deliver: its damage, the stable hash of its
            // status effect name, or 0 when it names none, and its push force.
            HitData hit = new HitData
            {
                m_damage = shield.m_damage,
                m_statusEffectHash = (!string.IsNullOrEmpty(shield.m_statusEffect)
                    ? StringExtensionMethods.GetStableHashCode(shield.m_statusEffect)
                    : 0),
                m_pushForce = shield.m_attackForce,
            };
            c.Put("aoe", shield.name);
            c.Put("effect", shield.m_statusEffect ?? "");
            c.Put("damage", PilotKit.F(hit.GetTotalDamage()));
            c.Put("ignore_pvp", shield.m_ignorePVP);
            c.Expect(hit.GetTotalDamage() <= 0f,
                "the shield hit deals damage");
            c.Expect(Parties.LetFriendlyEffectThrough(hit),
                "the shield hit is still blocked between friends");
            // The hit was built with the shield's attack force, so this expects
            // LetFriendlyEffectThrough to have cleared the push on the hit it let through.
            c.Expect(hit.m_pushForce == 0f,
                "a let through shield hit still pushes");
            // A hit that really carries damage keeps the party's blocking, whatever
            // status it carries.
            HitData real = new HitData();
            // Ten blunt damage with the same effect hash must still be blocked, so a status effect
            // alone never opens the gate.
            real.m_damage.m_blunt = 10f;
            real.m_statusEffectHash = hit.m_statusEffectHash;
            c.Expect(!Parties.LetFriendlyEffectThrough(real),
                "a damaging hit with an effect gets through between friends");
            // Zero damage and a zero hash carry nothing, so OnlyCarriesEffect must say no.
            c.Expect(!Parties.OnlyCarriesEffect(0f, 0),
                "an empty hit counts as an effect");
        }

        static IEnumerator Terrain(TestPilot.Check c)
        {
            // The pure coastline: ground inside the game's own eight metres keeps
            // nothing, ground dug to 14 metres keeps all of it.
            c.Expect(Coastline.Kept(new[] { -8f, 7.5f, 0f }, new[] { -0.9f, 1f, 0f }) == 0f,
                "ground inside the game's 8 metres is drawn differently from vanilla");
            c.Expect(Mathf.Approximately(Coastline.Kept(new[] { -14f, 3f }, new[] { 0.5f, 0f }), 14f),
                "ground dug to 14 metres is not kept");
            // A real stretch of ground, dug to 14 metres, with the limit raised
            // above that depth and then lowered: the dug spot must still read as dug.
            Player p = PilotKit.Me;
            if (!c.Expect(p != null, "no player"))
                yield break;
            Vector3 at = p.transform.position + p.transform.forward * 6f;
            Heightmap map = Heightmap.FindHeightmap(at);
            TerrainComp comp = map != null ? map.GetAndCreateTerrainCompiler() : null;
            if (!c.Expect(comp != null, "no ground under the player"))
                yield break;
            // The compiler's dig record is private and is read by reflection. The arrays are the
            // live ones, so writes below change the ground itself.
            float[] levels = Traverse.Create(comp).Field("m_levelDelta").GetValue<float[]>();
            float[] smooth = Traverse.Create(comp).Field("m_smoothDelta").GetValue<float[]>();
            bool[] marked = Traverse.Create(comp).Field("m_modifiedHeight").GetValue<bool[]>();
            int width = Traverse.Create(comp).Field("m_width").GetValue<int>();
            map.WorldToVertex(at, out int x, out int y);
            // Rows hold width + 1 vertices, so with width 64, x 3 and y 2 the index is 2 * 65 + 3
            // = 133.
            int index = y * (width + 1) + x;
            if (!c.Expect(levels != null && smooth != null && marked != null
                    && index >= 0 && index < levels.Length,
                "could not read the ground's dig record"))
                yield break;
            // Kept so the vertex and the config can be put back at the end.
            float wasLevel = levels[index];
            float wasSmooth = smooth[index];
            bool wasMarked = marked[index];
            object wasLimit = PilotKit.CfgGet("3 - Building", "Terrain height limit");
            // Start from undisturbed ground, so the count is this corner's own.
            levels[index] = 0f;
            smooth[index] = 0f;
            marked[index] = true;
            // Each edit of the record is followed by Poke before GetHeight, so the height read
            // reflects the edit.
            map.Poke(0, false);
            float ground = map.GetHeight(x, y);
            // The dig: the record set to 14 metres down with the limit at 20,
            // then the limit lowered to 8.
            PilotKit.Cfg("3 - Building", "Terrain height limit", 20f);
            // The limit is applied and a frame passes before the record is changed, so the dig
            // happens under the raised limit.
            Coastline.Follow();
            yield return null;
            levels[index] = -14f;
            map.Poke(0, false);
            float dug = map.GetHeight(x, y);
            PilotKit.Cfg("3 - Building", "Terrain height limit", 8f);
            Coastline.Follow();
            yield return null;
            map.Poke(0, false);
            float after8 = map.GetHeight(x, y);
            c.Put("limit_after", PilotKit.F(Coastline.Limit()));
            c.Put("ground", PilotKit.F(ground));
            c.Put("dug_at_20", PilotKit.F(ground - dug));
            c.Put("dug_at_8", PilotKit.F(ground - after8));
            // ground minus dug is the dig depth; it must be within half a metre of 14.
            c.Expect(Mathf.Abs((ground - dug) - 14f) < 0.5f,
                "the dig did not go to 14 metres with the limit at 20");
            // The reading after the limit drops to 8 must match the reading at 20 within 5
            // centimetres.
            c.Expect(Mathf.Abs(dug - after8) < 0.05f,
                "lowering the limit to 8 pulled the dug ground back");
            levels[index] = wasLevel;
            smooth[index] = wasSmooth;
            marked[index] = wasMarked;
            // If the old limit could not be read, 8 is written back.
            PilotKit.Cfg("3 - Building", "Terrain height limit", wasLimit ?? 8f);
            Coastline.Follow();
            map.Poke(0, false);
        }

        static void Village(TestPilot.Check c)
        {
            // By the failure messages, the three flags are: held by the Ashen Host, is the start
            // village, can be won back. Only the first combination counts as stranded.
            c.Expect(VillageCareMath.Stranded(true, false, false),
                "a village nobody can free stays with the Ashen Host");
            c.Expect(!VillageCareMath.Stranded(true, false, true),
                "a village that can be won back is handed back by itself");
            c.Expect(!VillageCareMath.Stranded(false, false, false),
                "a Hearthguard village is touched");
            c.Expect(!VillageCareMath.Stranded(true, true, false),
                "the start village is touched");
        }

        static void PadFocus(TestPilot.Check c)
        {
            InventoryGui inv = InventoryGui.instance;
            if (!c.Expect(inv != null, "no inventory screen"))
                return;
            Traverse pad = Traverse.Create(typeof(EquipmentPanel)).Field("_pad");
            // 0 puts controller focus inside the panel before the inventory is hidden; the check
            // expects Hide to have set it to -1.
            pad.SetValue(0);
            inv.Hide();
            c.Put("pad_after_close", pad.GetValue<int>());
            c.Expect(pad.GetValue<int>() == -1,
                "controller focus stays in the panel after the inventory closes");
            // Reset to -1 whatever the result, so a failing run does not leave focus stuck in the
            // panel.
            pad.SetValue(-1);
        }

        static IEnumerator SeaLeftovers(TestPilot.Check c)
        {
            // The pure predicate first: a far marker whose window closed is taken, a
            // running window and every live thing are not.
            c.Expect(SeaSweep.Gone(true, false, false, false, 100.0, 50f),
                "a finished far marker stays");
            c.Expect(!SeaSweep.Gone(true, false, false, false, 100.0, 500f),
                "a marker still running is taken");
            c.Expect(!SeaSweep.Gone(false, false, true, false, 100.0, 0f),
                "a swarm next to a player is taken");
            c.Expect(!SeaSweep.Gone(false, false, false, true, 100.0, 0f),
                "a tamed octopus is taken");
            // Then the sweep itself: two seeded markers far away, one already out of
            // its window, one still running; the sweep takes the one and only the one.
            ZNet net = ZNet.instance;
            Player p = PilotKit.Me;
            if (!c.Expect(net != null && p != null && ZDOMan.instance != null, "no world"))
                yield break;
            int hash = StringExtensionMethods.GetStableHashCode("MP_SeaMarker");
            // 3000 metres off on both axes keeps the seeded markers away from the player; the
            // height is fixed at 30.
            Vector3 spot = p.transform.position + new Vector3(3000f, 0f, 3000f);
            spot.y = 30f;
            ZDO done = ZDOMan.instance.CreateNewZDO(spot, hash);
            done.SetPrefab(hash);
            done.Persistent = true;
            // The window end is stored as a float in seconds, 10 seconds in the past for the
            // finished marker and 600 in the future for the running one.
            done.Set("MP_lw_until", (float)(net.GetTimeSeconds() - 10.0));
            ZDO alive = ZDOMan.instance.CreateNewZDO(spot + Vector3.right * 5f, hash);
            alive.SetPrefab(hash);
            alive.Persistent = true;
            alive.Set("MP_lw_until", (float)(net.GetTimeSeconds() + 600.0));
            ZDOID doneId = done.m_uid;
            ZDOID aliveId = alive.m_uid;
            // The private list the sweep works from is cleared and filled with only the two seeded
            // markers, so the sweep judges just these, and is cleared again afterwards so it holds
            // on to neither.
            List<ZDO> found = Traverse.Create(typeof(SeaSweep)).Field("Found")
                .GetValue<List<ZDO>>();
            found.Clear();
            found.Add(done);
            found.Add(alive);
            // Sweep is private and static, so it is called by reflection with the network instance
            // as its one argument.
            AccessTools.Method(typeof(SeaSweep), "Sweep")
                .Invoke(null, new object[] { net });
            found.Clear();
            yield return null;
            ZDO stillDone = ZDOMan.instance.GetZDO(doneId);
            ZDO stillAlive = ZDOMan.instance.GetZDO(aliveId);
            // A removed object may be gone from the lookup or still there but invalid; either
            // counts as taken.
            c.Expect(stillDone == null || !stillDone.IsValid(),
                "a finished marker far away is still in the world");
            c.Expect(stillAlive != null && stillAlive.IsValid(),
                "a marker still running was taken out");
            // The running marker is persistent, so it is destroyed here to keep it out of the
            // save.
            if (stillAlive != null && stillAlive.IsValid())
                ZDOMan.instance.DestroyZDO(stillAlive);
        }
    }
}
