/*
 * Runs scripted checks of the Lantern Ring feature inside a live game by registering six suites
 * with TestPilot and driving each one as a coroutine. Each suite first turns the ring settings on
 * through On, then yields t.Run steps whose bodies act on the local player, wait for frames or
 * seconds, record values with Put, and give verdicts with Expect. The altar steps share _altar and
 * _altarAt: FindAltar sets them, and the guard, free and claim steps read them, so those steps
 * depend on running in the order Rings gives. Private state of LanternPowers, LanternRing and
 * LanternTeam is read, written and called by name through PilotDev5. The ringwrite and ringcheck
 * suites pass a token through a file so that a second game process can confirm it loaded the
 * character the first one saved.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    internal static class PilotRings
    {
        /// <summary>
        /// Key of the "rings" suite, also used as the group name of each of its steps.
        /// </summary>
        private const string S = "rings";
        /// <summary>
        /// Altar position from FindAltar; Guards replaces it with the loaded object's own transform
        /// position.
        /// </summary>
        internal static Vector3 _altarAt;
        /// <summary>
        /// Altar ZDO shared by the altar steps; Rings stops after FindAltar while this is still
        /// null.
        /// </summary>
        internal static ZDO _altar;

        /// <summary>
        /// Maps each suite name to its coroutine; assigning through the indexer replaces any entry
        /// already under that name.
        /// </summary>
        internal static void Register()
        {
            TestPilot.Suites[S] = Rings;
            TestPilot.Suites["ringpowers"] = Powers;
            TestPilot.Suites["ringteam"] = Team;
            TestPilot.Suites["ringflight"] = Flight;
            TestPilot.Suites["ringwrite"] = RingWrite;
            TestPilot.Suites["ringcheck"] = RingCheck;
        }

        /// <summary>
        /// Writes the local settings every suite relies on, then calls LanternRing.Apply once all
        /// of them are set. Powers and Team later lower the power rest to 0.1 and set it back to
        /// the 1 written here.
        /// </summary>
        internal static void On()
        {
            PilotKit.Cfg("0 - Features", "Lantern Ring", true);
            PilotKit.Cfg("0 - Features", "Lantern Ring flight", true);
            PilotKit.Cfg("0 - Features", "Lantern Ring powers", true);
            PilotKit.Cfg("0 - Features", "Lantern Ring grows", true);
            PilotKit.Cfg("6 - World", "Ring growth", "Fast");
            PilotKit.Cfg("0 - Features", "Lantern Ring armour glow", true);
            PilotKit.Cfg("0 - Features", "Ring support", true);
            PilotKit.Cfg("0 - Features", "Ring team attacks", true);
            PilotKit.Cfg("0 - Features", "Ring altar waits for Eikthyr", false);
            PilotKit.Cfg("6 - World", "Lantern Ring colour change rest", 0f);
            PilotKit.Cfg("6 - World", "Lantern Ring power cost", 1f);
            PilotKit.Cfg("6 - World", "Lantern Ring power rest", 1f);
            PilotKit.Cfg("6 - World", "Lantern Ring charge", 100f);
            LanternRing.Apply();
        }

        /// <summary>
        /// Finds a ring in this order: the worn one, then the first ring in the inventory, then a
        /// newly given green ring. If Give returns null, null is what comes back and nothing is
        /// equipped.
        /// </summary>
        internal static ItemDrop.ItemData EnsureRing(Player p, int colour)
        {
            ItemDrop.ItemData ring = LanternRing.WornRing(p);
            if (ring == null)
            {
                foreach (ItemDrop.ItemData i in p.GetInventory().GetAllItems())
                {
                    if (LanternRing.IsRing(i)) { ring = i; break; }
                }
            }
            if (ring == null) ring = PilotKit.Give("MP_LanternRing_Green");
            // A negative colour leaves the player's colour alone, which is why Hearth and Growth
            // pass -1 to keep the colour the quiz chose. A colour is only set when it differs from
            // the current one.
            if (colour >= 0 && LanternRing.ColourOf(p) != colour) LanternRing.SetColour(p, colour, false);
            // Equips only when the ring is not already worn, then syncs the ring state in every
            // case.
            if (ring != null && !ring.m_equipped) p.EquipItem(ring);
            LanternRing.Sync(p);
            return ring;
        }

        /// <summary>
        /// Passes an amount far above the 100 charge set in On; GrowCharge relies on this call to
        /// top a ring up to whatever its own maximum is.
        /// </summary>
        private static void Full(ItemDrop.ItemData ring) { LanternCharge.Fill(ring, 10000f); }

        /// <summary>
        /// Empties LanternPowers' private "Ready" dictionary, reached by reflection; ?. skips the
        /// Clear when the lookup returns null. Callers run it right before a cast so that nothing
        /// recorded by an earlier cast can refuse the next one.
        /// </summary>
        private static void ResetRests()
        {
            PilotDev5.Get<Dictionary<string, float>>(typeof(LanternPowers), "Ready")?.Clear();
        }

        /// <summary>
        /// Runs the altar-to-growth steps in a fixed order: settings, quiz coverage, finding the
        /// altar, then the guards, the claim, the quiz, the hearth and growth.
        /// </summary>
        private static IEnumerator Rings(TestPilot t)
        {
            On();
            _ = PilotKit.Me;
            yield return t.Run(S, "settings on", c =>
            {
                c.Expect(LanternRing.On, "LanternRing.On is false");
                c.Expect(LanternRing.FlightOn, "flight is off");
                c.Expect(LanternPowers.On, "powers are off");
                c.Expect(LanternGrowth.On, "growth is off");
                c.Expect(LanternTeam.SupportOn, "support is off");
                c.Expect(LanternTeam.TeamOn, "team is off");
                c.Expect(PilotKit.Prefab("MP_LanternRing_Green") != null, "no ring prefab");
                c.Expect(PilotKit.Prefab("MP_LanternAltar") != null, "no altar prefab");
                c.Expect(PilotKit.Prefab("MP_RuneHearth") != null, "no rune hearth prefab");
                // Each of the seven colours must hold exactly 11 non-null powers, the same 11
                // slots ColourPowers casts; a null set counts as 0.
                for (int i = 0; i < 7; i++)
                {
                    LanternPower[] set = LanternPowers.SetOf(i);
                    int n = set == null ? 0 : set.Count(x => x != null);
                    c.Put("powers_" + LanternRing.Names[i], n);
                    c.Expect(n == 11, LanternRing.Names[i] + " has " + n + " powers, not " + 11);
                }
            });

            yield return t.Run(S, "quiz can wake every colour", c =>
            {
                var got = new Dictionary<int, int>();
                // Scores every one of the 4 × 4 × 4 = 64 triples of answers and counts how many
                // land on each colour. For example, the triple {2, 0, 3} that Quiz clicks is one
                // of these 64.
                for (int a = 0; a < 4; a++)
                    for (int b = 0; b < 4; b++)
                        for (int e = 0; e < 4; e++)
                        {
                            int colour = LanternQuiz.Score(new[] { a, b, e });
                            got[colour] = got.TryGetValue(colour, out int n) ? n + 1 : 1;
                        }
                // Each colour 0 to 6 needs at least one triple; a score outside that range is
                // counted in got but never checked.
                for (int i = 0; i < 7; i++)
                {
                    int n = got.TryGetValue(i, out int m) ? m : 0;
                    c.Put("answers_to_" + LanternRing.Names[i], n);
                    c.Expect(n > 0, "no set of answers wakes " + LanternRing.Names[i]);
                }
            });

            // The number is this step's time limit in seconds, as with the other t.Run calls that
            // pass one.
            yield return t.Run(S, "altar placed once in the world", c => FindAltar(c), 90f);
            // With no altar found, the seven altar-dependent steps below are skipped entirely.
            if (_altar == null) yield break;

            // These steps build on each other: Guards resets the player and waits for the band,
            // Free kills it, Claim takes the ring that Quiz then wakes. Hearth, Growth and Steady
            // use EnsureRing, so the ring they find is the one claimed here.
            yield return t.Run(S, "guards rise when a ringless player comes", c => Guards(c), 150f);
            yield return t.Run(S, "last guard falls and frees the player", c => Free(c), 90f);
            yield return t.Run(S, "claim one ring from the altar", c => Claim(c), 60f);
            yield return t.Run(S, "quiz wakes the ring", c => Quiz(c), 60f);
            yield return t.Run(S, "rune hearth fills and turns colour", c => Hearth(c), 120f);
            yield return t.Run(S, "growth levels and tooltip", c => Growth(c), 60f);
            yield return t.Run(S, "vanilla feel growth, boss cap and locked powers", c => Steady(c), 60f);
        }

        /// <summary>
        /// Switches growth to "Vanilla feel" and checks four things: charge spent with nothing to
        /// hit gives no xp, which slots are open at level 1, that the level stops at the boss cap,
        /// and that an old "mp_lr_xp" value carries over. It puts growth back to Fast at the end.
        /// </summary>
        private static IEnumerator Steady(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            ItemDrop.ItemData ring = EnsureRing(p, 0);
            PilotKit.Cfg("6 - World", "Ring growth", "Vanilla feel");
            // Half a second for the new growth setting to take before LanternGrowth.Fast is read.
            yield return new WaitForSeconds(0.5f);
            c.Expect(!LanternGrowth.Fast, "Ring growth is still Fast");
            // Flush runs before the growth entry is zeroed and again after the spends, the same
            // pattern Growth follows before every XpOf read.
            LanternGrowth.Flush();
            ring.m_customData["mp_lr_growth"] = "0";
            Full(ring);
            // Two spends of 30, one with false and one with true, and xp must still be under 0.01
            // afterwards.
            LanternCharge.Spend(p, 30f, false);
            LanternCharge.Spend(p, 30f, true);
            LanternGrowth.Flush();
            c.Put("xp_after_empty_spend", LanternGrowth.XpOf(ring));
            c.Expect(LanternGrowth.XpOf(ring) < 0.01f, "charge spent on nothing grew the ring");
            // Slots 0 and 4 must already be open at level 1, while slot 10 must stay shut.
            c.Expect(LanternGrowth.Opened(ring, 0) && LanternGrowth.Opened(ring, 4), "the quick shot and the guard are not open at level 1");
            c.Expect(!LanternGrowth.Opened(ring, 10), "the great power is open at level " + LanternGrowth.LevelOf(ring));
            // SetLevel returns the level it actually reached; asking for 10 must stop at Cap,
            // whatever number of bosses Beaten reports.
            int got = LanternGrowth.SetLevel(ring, 10);
            c.Put("bosses", LanternGrowth.Beaten());
            c.Put("cap", LanternGrowth.Cap());
            c.Put("level_after_max", got);
            c.Expect(got == LanternGrowth.Cap(), "level " + got + " went past the boss cap " + LanternGrowth.Cap());
            c.Put("power_times", LanternGrowth.Power(p));
            c.Put("tooltip", PilotKit.Plain(PilotKit.Tooltip(ring)));
            // Migration case: with the new key gone, an old "mp_lr_xp" of 1080 must read back
            // within 1 xp of XpFor(4), so that value stands for level 4.
            ring.m_customData.Remove("mp_lr_growth");
            ring.m_customData["mp_lr_xp"] = "1080";
            c.Put("migrated_xp", LanternGrowth.XpOf(ring));
            c.Expect(Mathf.Abs(LanternGrowth.XpOf(ring) - LanternGrowth.XpFor(4)) < 1f, "an old level 4 ring did not come over as level 4");
            // Drops the old key and zeroes growth so the next step starts from level 1.
            ring.m_customData.Remove("mp_lr_xp");
            ring.m_customData["mp_lr_growth"] = "0";
            PilotKit.Cfg("6 - World", "Ring growth", "Fast");
            yield return null;
        }

        /// <summary>
        /// Finds the one altar in three stages: jump to a command-line hint if one is given, or
        /// else ask the server where it is when this is a remote client, and then poll the ZDOs for
        /// up to 60 seconds.
        /// </summary>
        internal static IEnumerator FindAltar(TestPilot.Check c)
        {
            var found = new List<ZDO>();
            float waited = 0f;
            List<string> argv = Environment.GetCommandLineArgs().ToList();
            int at = argv.IndexOf("-mptest-altar");
            // The value after "-mptest-altar" must hold two numbers separated by a comma in
            // invariant culture; for example, "512.5,-300" gives x 512.5 and z -300.
            if (at >= 0 && at + 1 < argv.Count)
            {
                string[] xz = argv[at + 1].Split(',');
                Vector3 hint = new Vector3(float.Parse(xz[0], CultureInfo.InvariantCulture), 0f,
                    float.Parse(xz[1], CultureInfo.InvariantCulture));
                // The hint carries only x and z, so y is taken from the world generator's terrain
                // height at that point.
                hint.y = WorldGenerator.instance.GetHeight(hint.x, hint.z);
                c.Put("altar_hint", hint);
                yield return PilotDev5.TeleportNear(hint, c, 12f);
            }
            else if (PilotKit.Remote)
            {
                // The ask is sent once, only when the rumour is not yet known and a server peer
                // and routed RPC exist. The loop below then polls every 0.5 s, up to 40 times (20
                // s).
                ZNetPeer server = ZNet.instance.GetServerPeer();
                if (!RingRumour.Known && server != null && ZRoutedRpc.instance != null)
                    ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, "MP_RingRumour_Ask", new ZPackage());
                float asked = 0f;
                while (!RingRumour.Known && asked < 20f) { asked += 0.5f; yield return new WaitForSeconds(0.5f); }
                c.Put("server_says", RingRumour.Known ? RingRumour.Altar.ToString() : "nothing");
                if (RingRumour.Known) yield return PilotDev5.TeleportNear(RingRumour.Altar, c, 12f);
            }
            // One ZDO scan per second, up to 60 scans; waited ends up holding how many seconds it
            // took.
            while (waited < 60f)
            {
                found.Clear();
                int index = 0;
                // The iterative call returns false until it has covered all ZDOs, carrying its
                // place in index, so this empty loop completes the whole scan within one frame.
                while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("MP_LanternAltar", found, ref index)) { }
                if (found.Count > 0) break;
                waited += 1f;
                yield return new WaitForSeconds(1f);
            }
            c.Put("altars", found.Count);
            c.Put("waited", waited);
            // Expect returns its verdict. More than one altar is marked as a failure but the step
            // goes on with the first one, while none ends the step here.
            if (!c.Expect(found.Count == 1, "want exactly one altar, found " + found.Count)) { if (found.Count == 0) yield break; }
            _altar = found[0];
            _altarAt = _altar.GetPosition();
            Vector3 start = Vector3.zero;
            // start stays at the origin unless a StartTemple location exists; when there is more
            // than one, the last one found is kept.
            foreach (var loc in ZoneSystem.instance.m_locationInstances.Values)
                if (loc.m_location != null && loc.m_location.m_prefabName == "StartTemple") start = loc.m_position;
            Heightmap.Biome biome = WorldGenerator.instance.GetBiome(_altarAt.x, _altarAt.z);
            c.Put("at", _altarAt);
            c.Put("biome", biome);
            // Distance measured flat in x and z, with height ignored.
            c.Put("from_start", Vector3.Distance(new Vector3(start.x, 0f, start.z), new Vector3(_altarAt.x, 0f, _altarAt.z)));
            // Only Meadows and Black Forest count as a right place for the altar.
            c.Expect(biome == Heightmap.Biome.Meadows || biome == Heightmap.Biome.BlackForest,
                "altar in " + biome);
        }

        /// <summary>
        /// Returns the altar's component only when its ZDO has a loaded instance in the scene; if
        /// not, it returns null, which Guards polls on.
        /// </summary>
        internal static LanternAltarSpot AltarHere()
        {
            GameObject go = _altar != null
                ? ZNetScene.instance.FindInstance(_altar.m_uid) : null;
            ZNetView view = go != null ? go.GetComponent<ZNetView>() : null;
            return view != null ? view.GetComponent<LanternAltarSpot>() : null;
        }

        /// <summary>
        /// Reads the guard list stored on the altar, for example "123:45;123:46", and turns each
        /// user:id pair into a ZDOID. Malformed pairs and guards without a loaded instance are
        /// skipped, so the count can be lower than the list holds.
        /// </summary>
        private static List<Character> GuardsOf()
        {
            var list = new List<Character>();
            string ids = _altar.GetString(LanternAltar.GuardsHash, "");
            if (string.IsNullOrEmpty(ids)) return list;
            foreach (string one in ids.Split(';'))
            {
                string[] pair = one.Split(':');
                if (pair.Length != 2 || !long.TryParse(pair[0], out long a) || !uint.TryParse(pair[1], out uint b)) continue;
                GameObject go = ZNetScene.instance.FindInstance(new ZDOID(a, b));
                Character c = go != null ? go.GetComponent<Character>() : null;
                if (c != null) list.Add(c);
            }
            return list;
        }

        /// <summary>
        /// Makes the player look as if they never had a ring: it takes off and removes each ring,
        /// deletes the colour, change and altar-mark keys, and strikes the player's id from the
        /// altar's claimed and freed lists.
        /// </summary>
        internal static void Fresh(Player p, LanternAltarSpot spot, TestPilot.Check c)
        {
            int dropped = 0;
            // ToList copies the items first, because RemoveItem changes the inventory while it is
            // being walked.
            foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems().ToList())
            {
                if (!LanternRing.IsRing(item)) continue;
                if (item.m_equipped) p.UnequipItem(item, false);
                p.GetInventory().RemoveItem(item);
                dropped++;
            }
            p.m_customData.Remove("mp_lr_colour");
            p.m_customData.Remove("mp_lr_changed");
            p.m_customData.Remove(LanternAltar.Mark());
            ZNetView view = spot.GetComponent<ZNetView>();
            long me = p.GetPlayerID();
            var claimed = LanternAltar.Ids(_altar, LanternAltar.ClaimedHash);
            var freed = LanternAltar.Ids(_altar, LanternAltar.FreedHash);
            // The non-short-circuit | makes both Remove calls run, so an id in both lists leaves
            // both.
            bool had = claimed.Remove(me) | freed.Remove(me);
            // Ownership is claimed only when a list really changed, and before the two lists are
            // written back to the altar ZDO.
            if (had)
            {
                view.ClaimOwnership();
                LanternAltar.SetIds(_altar, LanternAltar.ClaimedHash, claimed);
                LanternAltar.SetIds(_altar, LanternAltar.FreedHash, freed);
            }
            c.Put("reset_rings", dropped);
            c.Put("reset_altar_lists", had);
        }

        /// <summary>
        /// Brings a ringless player to the altar in daylight and waits for the guard band to rise.
        /// It then checks the band's size and leader, and that the altar gives nothing while the
        /// guards stand.
        /// </summary>
        private static IEnumerator Guards(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            PilotDev5.Day();
            yield return PilotDev5.TeleportNear(_altarAt, c, 10f);
            float wait = 0f;
            // Polls every 0.5 s for up to 30 s until the altar object has loaded near the player.
            while (AltarHere() == null && wait < 30f) { wait += 0.5f; yield return new WaitForSeconds(0.5f); }
            LanternAltarSpot spot = AltarHere();
            if (!c.Expect(spot != null, "the altar never loaded near " + _altarAt)) yield break;
            // From here on, the loaded object's ZDO and position replace what FindAltar found.
            _altar = spot.GetComponent<ZNetView>().GetZDO();
            _altarAt = spot.transform.position;
            Fresh(p, spot, c);
            c.Put("altar_ground_y", _altarAt.y);
            c.Put("terrain_y", WorldGenerator.instance.GetHeight(_altarAt.x, _altarAt.z));
            c.Put("hover_before", PilotKit.Plain(spot.GetHoverText()));
            wait = 0f;
            // Guards count as risen once the altar's guard string is non-empty; this is polled
            // every 0.5 s for up to 60 s.
            while (string.IsNullOrEmpty(_altar.GetString(LanternAltar.GuardsHash, "")) && wait < 60f)
            { wait += 0.5f; yield return new WaitForSeconds(0.5f); }
            c.Put("rise_after", wait);
            if (!c.Expect(!string.IsNullOrEmpty(_altar.GetString(LanternAltar.GuardsHash, "")), "no guards rose in 60 s")) yield break;
            // Extra time so the guards listed in the ZDO have loaded instances before GuardsOf
            // looks them up, since unloaded ones would be skipped.
            yield return new WaitForSeconds(1.5f);
            List<Character> guards = GuardsOf();
            c.Put("guards", guards.Count);
            // Records each guard as prefab*level, for example "Greydwarf_Elite*2,Greydwarf*1".
            c.Put("band", string.Join(",", guards.Select(g => Utils.GetPrefabName(g.gameObject) + "*" + g.GetLevel()).ToArray()));
            // At least five loaded guards are wanted, with at least one Greydwarf_Elite among
            // them.
            c.Expect(guards.Count >= 5, "only " + guards.Count + " guards");
            c.Expect(guards.Any(g => Utils.GetPrefabName(g.gameObject) == "Greydwarf_Elite"), "no Greydwarf_Elite leader");
            c.Put("hover_fight", PilotKit.Plain(spot.GetHoverText()));
            // Interact must return false and leave the player without a ring while the band
            // stands.
            c.Expect(!spot.Interact(p, false, false), "the altar gave something while guarded");
            c.Expect(!LanternRing.HasRing(p), "a ring arrived while guarded");
            PilotDev5.Face(p, _altarAt);
            yield return new WaitForSeconds(0.5f);
            yield return PilotDev5.Shot("ring_altar_guards", c);
        }

        /// <summary>
        /// Kills each guard as the player, 0.3 s apart, then waits up to 30 s for the player's id
        /// to show up in the altar's freed list. After that, the guard string must be empty.
        /// </summary>
        private static IEnumerator Free(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            List<Character> guards = GuardsOf();
            foreach (Character g in guards)
            {
                PilotDev5.Kill(g, p);
                yield return new WaitForSeconds(0.3f);
            }
            float wait = 0f;
            var freed = new List<long>();
            while (wait < 30f)
            {
                freed = LanternAltar.Ids(_altar, LanternAltar.FreedHash);
                if (freed.Contains(p.GetPlayerID())) break;
                wait += 0.5f;
                yield return new WaitForSeconds(0.5f);
            }
            c.Put("freed_after", wait);
            c.Put("freed", string.Join(";", freed.Select(x => x.ToString(CultureInfo.InvariantCulture)).ToArray()));
            c.Expect(freed.Contains(p.GetPlayerID()), "the player was not freed after the guards fell");
            c.Expect(string.IsNullOrEmpty(_altar.GetString(LanternAltar.GuardsHash, "")), "guard list still set");
            LanternAltarSpot spot = AltarHere();
            if (spot != null) c.Put("hover_free", PilotKit.Plain(spot.GetHoverText()));
        }

        /// <summary>
        /// The first use of the altar must give exactly one ring, mark the player for this world,
        /// and move the id from the freed list to the claimed list. A second use must return false
        /// and leave the count at one.
        /// </summary>
        private static IEnumerator Claim(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            LanternAltarSpot spot = AltarHere();
            if (!c.Expect(spot != null, "altar gone")) yield break;
            bool took = spot.Interact(p, false, false);
            yield return new WaitForSeconds(1.5f);
            int rings = p.GetInventory().GetAllItems().Count(i => LanternRing.IsRing(i));
            c.Put("interact", took);
            c.Put("rings", rings);
            c.Expect(rings == 1, "want one ring after the claim, have " + rings);
            c.Expect(LanternAltar.Marked(p), "player not marked for this world");
            c.Expect(LanternAltar.Ids(_altar, LanternAltar.ClaimedHash).Contains(p.GetPlayerID()), "claim not written on the altar");
            c.Expect(!LanternAltar.Ids(_altar, LanternAltar.FreedHash).Contains(p.GetPlayerID()), "still listed as freed after the claim");
            bool again = spot.Interact(p, false, false);
            yield return new WaitForSeconds(1.5f);
            int rings2 = p.GetInventory().GetAllItems().Count(i => LanternRing.IsRing(i));
            c.Put("second_interact", again);
            c.Expect(!again && rings2 == 1, "a second claim gave another ring (" + rings2 + ")");
            c.Put("hover_taken", PilotKit.Plain(spot.GetHoverText()));
            // Twelve seconds near the altar with the ring taken; the guard string must still be
            // empty, so no new band rose for this player.
            yield return new WaitForSeconds(12f);
            c.Expect(string.IsNullOrEmpty(_altar.GetString(LanternAltar.GuardsHash, "")), "guards rose again for a player who already has the ring");
        }

        /// <summary>
        /// Reads LanternQuiz's private _panel by reflection; it is null when no panel exists.
        /// </summary>
        private static GameObject QuizPanel()
        {
            return PilotDev5.Get<GameObject>(typeof(LanternQuiz), "_panel");
        }

        /// <summary>
        /// Clicks the button on the child "mp_lantern_" + row of the quiz panel, returning false if
        /// the panel or that button is missing. Rows 0 to 3 are answers, row 0 is also the take
        /// button on the result screen, picker rows are colours 0 to 6, and Hearth uses row 8 to
        /// close a picker that is still open.
        /// </summary>
        internal static bool Click(int row)
        {
            GameObject panel = QuizPanel();
            if (panel == null) return false;
            Transform r = panel.transform.Find("mp_lantern_" + row);
            Button b = r != null ? r.GetComponent<Button>() : null;
            if (b == null) return false;
            b.onClick.Invoke();
            return true;
        }

        /// <summary>
        /// Equipping the sleeping ring must open the quiz within 10 s. The three answers {2, 0, 3}
        /// are clicked, then take is clicked, and both the player and the ring must end up with the
        /// colour LanternQuiz.Score gives for those answers.
        /// </summary>
        private static IEnumerator Quiz(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            ItemDrop.ItemData ring = p.GetInventory().GetAllItems().FirstOrDefault(i => LanternRing.IsRing(i));
            if (!c.Expect(ring != null, "no ring in the bag")) yield break;
            c.Expect(LanternRing.ColourOf(ring) == -1, "the new ring already has a colour");
            c.Put("tooltip_asleep", PilotKit.Plain(PilotKit.Tooltip(ring)));
            p.EquipItem(ring);
            float wait = 0f;
            // Polls every 0.25 s, so asked_after is a multiple of 0.25.
            while (!LanternQuiz.IsOpen && wait < 10f) { wait += 0.25f; yield return new WaitForSeconds(0.25f); }
            c.Put("asked_after", wait);
            if (!c.Expect(LanternQuiz.IsOpen, "putting the ring on did not open the quiz")) yield break;
            yield return PilotDev5.Shot("ring_quiz_question", c);
            int[] picks = { 2, 0, 3 };
            // The expected colour is worked out from the same Score call before clicking, so this
            // step follows the scoring rather than a fixed colour.
            int want = LanternQuiz.Score(picks);
            foreach (int a in picks)
            {
                c.Expect(Click(a), "could not click answer " + a);
                yield return new WaitForSeconds(0.4f);
            }
            yield return PilotDev5.Shot("ring_quiz_result", c);
            c.Expect(Click(0), "could not click take");
            yield return new WaitForSeconds(1.5f);
            c.Put("want", LanternRing.Names[want]);
            c.Put("player_colour", LanternRing.ColourOf(p));
            c.Put("ring_colour", LanternRing.ColourOf(ring));
            c.Put("variant", ring.m_variant);
            c.Expect(LanternRing.ColourOf(p) == want, "player colour " + LanternRing.ColourOf(p) + ", want " + want);
            c.Expect(LanternRing.ColourOf(ring) == want, "ring colour " + LanternRing.ColourOf(ring) + ", want " + want);
            c.Expect(!LanternQuiz.IsOpen, "quiz still open");
            // The first awakening must not stamp a change time, so ChangedAt has to stay negative.
            c.Expect(LanternRing.ChangedAt(p) < 0d, "first awakening counted as a change");
            c.Put("tooltip_awake", PilotKit.Plain(PilotKit.Tooltip(ring)));
            yield return new WaitForSeconds(1.5f);
            yield return PilotDev5.Shot("ring_awake_" + LanternRing.Names[want].ToLowerInvariant(), c);
        }

        /// <summary>
        /// Deletes the player's rune hearths in two passes: loaded RuneHearthLook objects whose
        /// Creator is this player, then every MP_RuneHearth ZDO whose creator field matches. The
        /// count returned adds both passes together.
        /// </summary>
        internal static int ClearHearths(Player p)
        {
            long me = p.GetPlayerID();
            int gone = 0;
            // ToList copies All first, because removing objects while walking the live collection
            // could change it.
            foreach (RuneHearthLook look in RuneHearthLook.All.ToList())
            {
                if (look == null || look.Creator != me) continue;
                PilotKit.Remove(look.gameObject);
                gone++;
            }
            var zdos = new List<ZDO>();
            int index = 0;
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("MP_RuneHearth", zdos, ref index)) { }
            foreach (ZDO zdo in zdos)
            {
                if (zdo == null || !zdo.IsValid() || zdo.GetLong(ZDOVars.s_creator, 0L) != me) continue;
                // The ZDO is handed to this session before DestroyZDO is called on it.
                zdo.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(zdo);
                gone++;
            }
            return gone;
        }

        /// <summary>
        /// Spawns a hearth and stamps the player's id and local user id as its creator; it returns
        /// null when the spawn has no Piece.
        /// </summary>
        internal static RuneHearthLook BuildHearth(Player p, Vector3 at)
        {
            GameObject go = PilotKit.Spawn("MP_RuneHearth", at);
            Piece piece = go != null ? go.GetComponent<Piece>() : null;
            if (piece == null) return null;
            piece.SetCreator(p.GetPlayerID(), UserInfo.GetLocalUser().UserId);
            return go.GetComponent<RuneHearthLook>();
        }

        /// <summary>
        /// Covers one hearth per player, filling charge, and changing colour at the hearth. It
        /// clears old hearths, builds one, checks that a second by the same player is removed,
        /// drains to 20 charge and fills back to full, changes colour through the alt-use picker,
        /// and then checks that a 60-second rest blocks a further change.
        /// </summary>
        private static IEnumerator Hearth(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            ItemDrop.ItemData ring = EnsureRing(p, -1);
            c.Put("old_hearths_cleared", ClearHearths(p));
            yield return new WaitForSeconds(1f);
            Vector3 site = PilotKit.Ahead(3f);
            RuneHearthLook hearth = BuildHearth(p, site);
            if (!c.Expect(hearth != null, "could not build a rune hearth")) yield break;
            yield return new WaitForSeconds(3f);
            c.Expect(hearth != null && hearth.GetComponent<ZNetView>().IsValid(), "the first hearth was taken away");
            RuneHearthLook second = BuildHearth(p, PilotKit.Ahead(3f, 4f));
            yield return new WaitForSeconds(4f);
            // A second hearth counts as removed if it never spawned, has no ZNetView, or its view
            // is no longer valid.
            bool removed = second == null || second.GetComponent<ZNetView>() == null
                           || !second.GetComponent<ZNetView>().IsValid();
            c.Put("second_hearth_removed", removed);
            c.Expect(removed, "a second hearth by the same player stayed");

            // Spends everything above 20; for example, 100 now means 80 spent, leaving 20.
            LanternCharge.Spend(p, LanternCharge.Now(p) - 20f, false);
            float low = LanternCharge.Now(p);
            c.Put("charge_low", low);
            c.Put("hover", PilotKit.Plain(hearth.GetHoverText()));
            PilotDev5.Face(p, hearth.transform.position);
            bool used = hearth.Interact(p, false, false);
            c.Expect(used, "the hearth did not start filling");
            yield return new WaitForSeconds(1f);
            yield return PilotDev5.Shot("ring_hearth_filling", c);
            // Waits the hearth's full fill time plus 2 s, and then charge must be within 0.5 of
            // LanternCharge.Full.
            yield return new WaitForSeconds(RuneHearth.FillTime + 2f);
            float after = LanternCharge.Now(p);
            c.Put("charge_after", after);
            c.Expect(after >= LanternCharge.Full - 0.5f, "hearth filled to " + after + " of " + LanternCharge.Full);
            // The filled charge must have been written to the ring's own "mp_lr_charge" entry.
            c.Expect(ring.m_customData.ContainsKey("mp_lr_charge"), "charge never written into the ring");

            int before = LanternRing.ColourOf(p);
            // The next colour, wrapping 6 round to 0.
            int to = (before + 1) % 7;
            // The third argument true is the alternate use, which must open the colour picker.
            hearth.Interact(p, false, true);
            yield return new WaitForSeconds(0.5f);
            c.Expect(LanternQuiz.IsOpen, "alt use did not open the colour picker");
            yield return PilotDev5.Shot("ring_colour_picker", c);
            Click(to);
            yield return new WaitForSeconds(1.5f);
            c.Put("colour_from", before);
            c.Put("colour_to", LanternRing.ColourOf(p));
            c.Expect(LanternRing.ColourOf(p) == to, "picker did not change the colour to " + to);
            c.Expect(LanternRing.ColourOf(ring) == to, "ring kept the old colour");
            c.Expect(LanternRing.ChangedAt(p) > 0d, "colour change was not counted");
            // The tone stored on the hearth's ZDO is recorded, with -1 when it is not set.
            c.Put("hearth_tone", hearth.GetComponent<ZNetView>().GetZDO().GetInt(RuneHearth.ToneHash, -1));

            // Sets the rest on the server and waits until the local value reads at least 59. The
            // trailing c lets the wait record into this step, while the restoring call at the end
            // passes none.
            yield return PilotKit.ServerCfg("6 - World", "Lantern Ring colour change rest", 60f,
                () => LanternRing.ChangeRest.Value >= 59f, c);
            hearth.Interact(p, false, true);
            yield return new WaitForSeconds(0.5f);
            // Asks for yet another colour during the rest; the colour must stay at to.
            Click((to + 1) % 7);
            yield return new WaitForSeconds(1f);
            c.Put("rest_left", LanternRing.RestLeft(p));
            c.Expect(LanternRing.ColourOf(p) == to, "colour changed again during the rest");
            // Closes the picker with row 8 if the refused pick left it open.
            if (LanternQuiz.IsOpen) Click(8);
            yield return PilotKit.ServerCfg("6 - World", "Lantern Ring colour change rest", 0f, () => LanternRing.ChangeRest.Value <= 0f);
            yield return new WaitForSeconds(0.5f);
        }

        /// <summary>
        /// Checks growth from level 1: spending charge gives xp, a kill gives xp, and xp one short
        /// of level 10 plus a gain of 5 reaches level 10. Growth is zeroed again at the end.
        /// </summary>
        private static IEnumerator Growth(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            ItemDrop.ItemData ring = EnsureRing(p, -1);
            LanternGrowth.Flush();
            ring.m_customData["mp_lr_growth"] = "0";
            c.Expect(LanternGrowth.LevelOf(ring) == 1, "fresh ring is level " + LanternGrowth.LevelOf(ring));
            Full(ring);
            LanternCharge.Spend(p, 30f, false);
            LanternGrowth.Flush();
            float xp = LanternGrowth.XpOf(ring);
            c.Put("xp_after_spend", xp);
            // At 30 spent, at least 29 xp is wanted, which is close to one xp for each point of
            // charge.
            c.Expect(xp >= 29f, "spending 30 charge gave " + xp + " xp");

            Character foe = PilotDev5.Foe("Greydwarf", 4f);
            yield return new WaitForSeconds(0.5f);
            float before = LanternGrowth.XpOf(ring);
            PilotDev5.Kill(foe, p);
            yield return new WaitForSeconds(1f);
            LanternGrowth.Flush();
            c.Put("xp_kill", LanternGrowth.XpOf(ring) - before);
            c.Expect(LanternGrowth.XpOf(ring) > before, "a kill gave no xp");

            // Places the ring 1 xp below level 10, so Gain of 5 must push it over that line.
            ring.m_customData["mp_lr_growth"] = (LanternGrowth.XpFor(10) - 1f).ToString(CultureInfo.InvariantCulture);
            LanternGrowth.Gain(p, ring, 5f);
            LanternGrowth.Flush();
            c.Put("level", LanternGrowth.LevelOf(ring));
            c.Put("power_times", LanternGrowth.Power(p));
            c.Expect(LanternGrowth.LevelOf(ring) == 10, "ring did not reach level " + 10);
            c.Put("tooltip_most", PilotKit.Plain(PilotKit.Tooltip(ring)));
            ring.m_customData["mp_lr_growth"] = "0";
            yield return null;
        }

        /// <summary>
        /// Spawns a Troll 7 m out and a Greydwarf 5 m out, passing an extra 2 to the second call.
        /// Any spawn that returns null is left out, so the list holds zero to two foes.
        /// </summary>
        private static List<Character> Targets()
        {
            var list = new List<Character>();
            Character a = PilotDev5.Foe("Troll", 7f);
            Character b = PilotDev5.Foe("Greydwarf", 5f, 2f);
            if (a != null) list.Add(a);
            if (b != null) list.Add(b);
            return list;
        }

        /// <summary>
        /// Looks up the power in the colour's set and calls the private Cast with player, power and
        /// slot. A true result only means the slot held a power; callers learn whether it fired
        /// from charge or from LanternPowers.Left. A slot beyond the set's length is not guarded
        /// here.
        /// </summary>
        internal static bool CastSlot(Player p, int colour, int slot, out string id)
        {
            id = "";
            LanternPower[] set = LanternPowers.SetOf(colour);
            LanternPower power = set == null ? null : set[slot];
            if (power == null) return false;
            id = power.Id;
            PilotDev5.Call(typeof(LanternPowers), "Cast", p, power, slot);
            return true;
        }

        /// <summary>
        /// Lowers the power rest to 0.1 for the whole suite, runs all 11 slots of each colour with
        /// 240 s per colour, then checks for a single lasting power and for an empty ring, and
        /// finally puts the rest back to 1.
        /// </summary>
        private static IEnumerator Powers(TestPilot t)
        {
            On();
            _ = PilotKit.Me;
            PilotKit.Cfg("6 - World", "Lantern Ring power rest", 0.1f);
            for (int colour = 0; colour < 7; colour++)
            {
                // Copies the loop variable, because the lambda would otherwise capture the one
                // shared for-loop variable and run after it reached 7.
                int col = colour;
                yield return t.Run("ringpowers", LanternRing.Names[col] + " powers",
                    c => ColourPowers(t, c, col), 240f);
            }
            yield return t.Run("ringpowers", "one lasting power at a time", c => OneLasting(c), 60f);
            yield return t.Run("ringpowers", "empty ring refuses powers", c => Empty(c), 30f);
            PilotKit.Cfg("6 - World", "Lantern Ring power rest", 1f);
        }

        /// <summary>
        /// Casts all 11 slots of one colour at live targets, topping up charge and clearing rests
        /// before each cast. A slot counts as fired if charge dropped by more than 0.01 or the
        /// power reports time left; at least 9 of the 11 must fire.
        /// </summary>
        private static IEnumerator ColourPowers(TestPilot t, TestPilot.Check c, int colour)
        {
            Player p = PilotKit.Me;
            PilotDev5.ClearAround(p.transform.position, 30f);
            yield return new WaitForSeconds(0.5f);
            ItemDrop.ItemData ring = EnsureRing(p, colour);
            yield return new WaitForSeconds(1f);
            c.Expect(LanternRing.AwakeRing(p) != null, "no awake ring worn");
            var foes = Targets();
            yield return new WaitForSeconds(0.5f);
            t.StartMeasure();
            var refused = new List<string>();
            var cast = new List<string>();
            for (int slot = 0; slot < 11; slot++)
            {
                // Spawns new targets when none are left or all are dead, so every slot has
                // something to face.
                if (foes.Count == 0 || foes.All(f => f == null || f.IsDead()))
                {
                    foes = Targets();
                    yield return new WaitForSeconds(0.3f);
                }
                Character foe = foes.FirstOrDefault(f => f != null && !f.IsDead());
                if (foe != null) PilotDev5.Face(p, foe.transform.position);
                Full(ring);
                ResetRests();
                float before = LanternCharge.Now(p);
                // A slot with no power is marked failed and does not count as fired or refused.
                if (!CastSlot(p, colour, slot, out string id)) { c.Fail("slot " + slot + " has no power"); continue; }
                LanternPower power = LanternPowers.SetOf(colour)[slot];
                if (before - LanternCharge.Now(p) > 0.01f || LanternPowers.Left(id) > 0f) cast.Add(id);
                else refused.Add(id);
                // A held power gets its Hold callback once a frame for at most 40 frames, stopping
                // early when it returns false, and is then dropped through the private Drop.
                if (power.Hold != null && LanternPowers.Holding(id))
                {
                    for (int i = 0; i < 40; i++) { if (!power.Hold(p, Time.deltaTime)) break; yield return null; }
                    PilotDev5.Call(typeof(LanternPowers), "Drop", p);
                }
                // The last slot gets 2.5 s and the rest 1.1 s; screenshots are taken only after
                // slots 6 and 10.
                yield return new WaitForSeconds(slot == 10 ? 2.5f : 1.1f);
                if (slot == 10 || slot == 6)
                    yield return PilotDev5.Shot("power_" + id, c);
            }
            // Copies each measured value from StopMeasure into the step's record.
            foreach (var pair in t.StopMeasure()) c.Put(pair.Key, pair.Value);
            c.Put("cast", string.Join(",", cast.ToArray()));
            c.Put("refused", string.Join(",", refused.ToArray()));
            c.Put("health", p.GetHealth());
            // Refused powers are noted rather than failed, since up to two may miss and the step
            // still passes.
            if (refused.Count > 0) c.Note("did not fire with a foe ahead: " + string.Join(",", refused.ToArray()));
            c.Expect(cast.Count >= 9, "only " + cast.Count + " of 11 powers fired");
            // Ends lasting powers and clears 40 m so the next colour starts on empty ground.
            LanternPowers.EndLasting(p);
            PilotDev5.ClearAround(p.transform.position, 40f);
            yield return new WaitForSeconds(1.5f);
        }

        /// <summary>
        /// With colour 0, slot 4 is cast, then slot 7, and no piece left by the first may still be
        /// valid afterwards. LanternPowers.Serial must also move. Then slot 6 is cast and a change
        /// to colour 3 must leave no valid owned pieces.
        /// </summary>
        private static IEnumerator OneLasting(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            ItemDrop.ItemData ring = EnsureRing(p, 0);
            yield return new WaitForSeconds(1f);
            Full(ring);
            ResetRests();
            CastSlot(p, 0, 4, out string first);
            yield return new WaitForSeconds(1f);
            // Takes a snapshot of the first power's valid pieces so the same objects can be
            // checked after the second cast.
            var wall = LanternPowers.Owned.Where(v => v != null && v.IsValid()).ToList();
            int serial = LanternPowers.Serial;
            c.Put("after_" + first, wall.Count);

            Full(ring);
            ResetRests();
            // Cast a second lasting power: the first must go.
            p.transform.rotation = p.transform.rotation * Quaternion.Euler(0f, 120f, 0f);
            CastSlot(p, 0, 7, out string second);
            yield return new WaitForSeconds(1f);
            // Counts how many of those snapshotted pieces are still valid; zero is the pass.
            int left = wall.Count(v => v != null && v.IsValid());
            c.Put("first_left", left);
            c.Put("owned_now", LanternPowers.Owned.Count(v => v != null && v.IsValid()));
            c.Put("serial_moved", LanternPowers.Serial - serial);
            c.Expect(wall.Count > 0, first + " made nothing to track");
            c.Expect(left == 0, second + " left " + left + " pieces of " + first + " standing");
            c.Expect(LanternPowers.Serial > serial, "the lasting serial did not move");

            // EnsureRing with colour 0 keeps the ring worn and on colour 0 before the third cast.
            Full(EnsureRing(p, 0));
            ResetRests();
            CastSlot(p, 0, 6, out string shell);
            yield return new WaitForSeconds(1f);
            int owned = LanternPowers.Owned.Count(v => v != null && v.IsValid());
            // Swaps to colour 3 through the same SetColour call EnsureRing uses, and then owned
            // pieces must drop to zero.
            LanternRing.SetColour(p, 3, false);
            yield return new WaitForSeconds(1f);
            int after = LanternPowers.Owned.Count(v => v != null && v.IsValid());
            c.Put("owned_before_swap", owned);
            c.Put("owned_after_swap", after);
            c.Expect(after == 0, "a colour change left " + after + " lasting pieces");
        }

        /// <summary>
        /// Drains the colour-2 ring to zero and casts slot 2; the power must show no time left and
        /// charge must stay at or below 0.01, after which the ring is refilled.
        /// </summary>
        private static IEnumerator Empty(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            ItemDrop.ItemData ring = EnsureRing(p, 2);
            yield return new WaitForSeconds(0.5f);
            LanternCharge.Spend(p, LanternCharge.Now(p), false);
            ResetRests();
            c.Put("charge", LanternCharge.Now(p));
            CastSlot(p, 2, 2, out string id);
            yield return new WaitForSeconds(0.5f);
            c.Expect(LanternPowers.Left(id) <= 0f, "an empty ring still cast " + id);
            c.Expect(LanternCharge.Now(p) <= 0.01f, "charge went up");
            Full(ring);
        }

        /// <summary>
        /// Builds the package in write order: a leading 1, player id, peer id, colour, the stable
        /// hash of the power id, position, lasting, great, and sender name. ZPackage is read back
        /// in the order it was written, so the order here decides what Heard sees.
        /// </summary>
        private static ZPackage CastPkg(long player, long peer, int colour, string power, Vector3 at, bool lasting,
            bool great, string name)
        {
            var pkg = new ZPackage();
            pkg.Write(1);
            pkg.Write(player);
            pkg.Write(peer);
            pkg.Write(colour);
            // The power is sent as the stable hash of its Id, not as the string itself.
            pkg.Write(power.GetStableHashCode());
            pkg.Write(at);
            pkg.Write(lasting);
            pkg.Write(great);
            pkg.Write(name);
            return pkg;
        }

        /// <summary>
        /// Makes support reach anyone on the server and waits until LanternTeam.Anyone reads true,
        /// then lowers the power rest to 0.1. After going to open ground it runs each team move,
        /// the two great-power checks and the three support checks, and sets the rest back to 1 at
        /// the end.
        /// </summary>
        private static IEnumerator Team(TestPilot t)
        {
            On();
            yield return PilotKit.ServerCfg("0 - Features", "Ring support reaches", "Anyone",
                () => LanternTeam.Anyone);
            PilotKit.Cfg("6 - World", "Lantern Ring power rest", 0.1f);
            PilotDev5.Day();
            yield return t.Run("ringteam", "go to open ground", c => PilotRingLooks.Open(c), 90f);
            for (int move = 0; move < TeamMoves.Length; move++)
            {
                // Copies the loop variable so each lambda keeps its own move index.
                int m = move;
                yield return t.Run("ringteam", "team attack " + TeamNames[m], c => TeamMove(c, m), 60f);
            }
            yield return t.Run("ringteam", "three great powers open the gate", c => Greats(c, false), 60f);
            yield return t.Run("ringteam", "three great powers with white call the einherjar", c => Greats(c, true), 60f);
            yield return t.Run("ringteam", "support feeds a friend's lasting power", c => Support(c), 60f);
            yield return t.Run("ringteam", "support received fills the ring", c => Received(c), 30f);
            yield return t.Run("ringteam", "support off: a friend in another party gets nothing", c => NoFriend(c), 30f);
            PilotKit.Cfg("6 - World", "Lantern Ring power rest", 1f);
        }

        // The team moves as {colour, slot, partner colour, partner slot}.
        private static readonly int[][] TeamMoves =
        {
            new[] { 2, 5, 1, 10 },
            new[] { 0, 9, 6, 9 },
            new[] { 3, 8, 4, 1 },
            new[] { 3, 8, 1, 8 },
            new[] { 6, 3, 5, 3 },
            new[] { 0, 1, 2, 7 },
            new[] { 4, 7, 1, 3 },
            new[] { 5, 9, 6, 8 },
            new[] { 1, 5, 5, 5 },
            new[] { 0, 4, 3, 4 },
            new[] { 0, 2, 5, 5 },
        };

        /// <summary>
        /// TeamNames[i] names TeamMoves[i]. TeamMove also reads LanternTeam's Fired lists at the
        /// same index, while Greats reads indexes 11 and 12, past these eleven.
        /// </summary>
        private static readonly string[] TeamNames = { "dawn", "bifrost", "maw", "fimbulwinter", "valkyrieride", "yggdrasil", "fafnirsdoom", "brisingamen", "longnight", "godswall", "garden" };

        /// <summary>
        /// Clears 30 m around the player, puts on the wanted colour with full charge and no rests,
        /// and returns fresh targets.
        /// </summary>
        private static List<Character> Prepare(Player p, int colour)
        {
            PilotDev5.ClearAround(p.transform.position, 30f);
            Full(EnsureRing(p, colour));
            ResetRests();
            return Targets();
        }

        /// <summary>
        /// Plays one team move: the friend's half is handed straight to LanternTeam's private
        /// Heard, then the player casts their own half, and that move's Fired list must grow within
        /// 1 s.
        /// </summary>
        private static IEnumerator TeamMove(TestPilot.Check c, int move)
        {
            Player p = PilotKit.Me;
            int[] m = TeamMoves[move];
            var foes = Prepare(p, m[0]); // the colour the caster wears first
            yield return new WaitForSeconds(1f);
            Character aimed = foes.FirstOrDefault(f => f != null);
            if (aimed != null) PilotDev5.Face(p, aimed.transform.position);
            ItemDrop.ItemData ring = LanternRing.AwakeRing(p);

            // Deliver the friend's attack first, the way a client receives it.
            string partner = LanternPowers.SetOf(m[2])[m[3]].Id;
            // Each move sends a different fake player id, for example 7777703 for move 3, with
            // peer 991. The position is 2 m to the player's right, lasting comes from the partner
            // power, and great is set only when the partner slot is 10.
            PilotDev5.Call(typeof(LanternTeam), "Heard", 0L,
                CastPkg(7777700L + move, 991L, m[2], partner, p.transform.position + p.transform.right * 2f,
                    LanternPowers.SetOf(m[2])[m[3]].Lasting, m[3] == 10, "Pilot Friend"));
            LanternGrowth.Flush();
            float xp = LanternGrowth.XpOf(ring);
            // Fired is reached by reflection: an array of lists of (float, position) pairs, read
            // here at index move.
            var readers = PilotDev5.Get<List<KeyValuePair<float, Vector3>>[]>(typeof(LanternTeam), "Fired");
            int before = readers[move].Count;

            CastSlot(p, m[0], m[1], out string mine);
            // A held power is dropped at once, unlike ColourPowers, which holds it for up to 40
            // frames.
            if (LanternPowers.SetOf(m[0])[m[1]].Hold != null && LanternPowers.Holding(mine))
                PilotDev5.Call(typeof(LanternPowers), "Drop", p);
            yield return new WaitForSeconds(1f);
            LanternGrowth.Flush();
            c.Put("mine", mine);
            c.Put("partner", partner);
            c.Put("fired", readers[move].Count - before);
            c.Put("xp_gain", LanternGrowth.XpOf(ring) - xp);
            c.Expect(readers[move].Count > before, "the team attack " + TeamNames[move] + " did not fire from " + mine + " with " + partner);
            yield return PilotDev5.Shot("team_" + TeamNames[move], c);

            // Let it finish before the next move fires from the same ground.
            yield return new WaitForSeconds(move == 10 ? 7f : 3f);
            // Ends lasting powers and removes this move's targets before the next move.
            LanternPowers.EndLasting(p);
            foreach (Character f in foes) if (f != null) PilotKit.Remove(f.gameObject);
            yield return new WaitForSeconds(1f);
        }

        /// <summary>
        /// Two friends' slot-10 powers are sent as great casts, then the player casts their own
        /// slot 10. Without white, the player wears colour 0 with friends 1 and 4, and Fired[11]
        /// must grow; with white, the player wears colour 6 with friends 2 and 3, Fired[12] must
        /// grow, and the caster must carry the einherjar status.
        /// </summary>
        private static IEnumerator Greats(TestPilot.Check c, bool white)
        {
            Player p = PilotKit.Me;
            int mineColour = white ? 6 : 0;
            var foes = Prepare(p, mineColour);
            yield return new WaitForSeconds(1f);
            var readers = PilotDev5.Get<List<KeyValuePair<float, Vector3>>[]>(typeof(LanternTeam), "Fired");
            // This index picks a Fired list, not a power slot.
            int slot = white ? 12 : 11;
            int before = readers[slot].Count;
            int[] friends = white ? new[] { 2, 3 } : new[] { 1, 4 };
            for (int i = 0; i < friends.Length; i++)
            {
                string egg = LanternPowers.SetOf(friends[i])[10].Id;
                // Friend ids are 8888800 + i, plus 10 for the white run, with peers 992 + i. They
                // are placed 3 m and 5 m along world x from the player.
                PilotDev5.Call(typeof(LanternTeam), "Heard", 0L,
                    CastPkg(8888800L + i + (white ? 10 : 0), 992L + i, friends[i], egg,
                        p.transform.position + Vector3.right * (3f + i * 2f), LanternPowers.SetOf(friends[i])[10].Lasting,
                        true, "Pilot Friend " + i));
            }
            string mine;
            // The player's own great power goes last, after both friends' casts are already heard.
            CastSlot(p, mineColour, 10, out mine);
            yield return new WaitForSeconds(2.5f);
            c.Put("mine", mine);
            c.Put("fired", readers[slot].Count - before);
            c.Expect(readers[slot].Count > before, (white ? "einherjar" : "gate") + " did not fire");
            if (white)
                c.Expect(p.GetSEMan().HaveStatusEffect(LanternTeam.EinherjarSe.NameHash()),
                    "no einherjar status on the caster");
            yield return PilotDev5.Shot(white ? "team_einherjar" : "team_ninegates", c);
            yield return new WaitForSeconds(3f);
            LanternPowers.EndLasting(p);
            foreach (Character f in foes) if (f != null) PilotKit.Remove(f.gameObject);
        }

        /// <summary>
        /// Sets _supportedAt to -100 so any real timestamp reads as positive. Then it hears a
        /// friend's lasting "wall" cast and casts slot 0 as colour 3; support counts as given once
        /// _supportedAt is above 0.
        /// </summary>
        private static IEnumerator Support(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            Prepare(p, 3);
            yield return new WaitForSeconds(1f);
            PilotDev5.Set(typeof(LanternTeam), "_supportedAt", -100f);
            PilotDev5.Call(typeof(LanternTeam), "Heard", 0L,
                CastPkg(5555501L, 993L, 0, "wall", p.transform.position + Vector3.forward * 3f, true, false, "Pilot Friend"));
            ItemDrop.ItemData ring = LanternRing.AwakeRing(p);
            LanternGrowth.Flush();
            float xp = LanternGrowth.XpOf(ring);
            string mine;
            CastSlot(p, 3, 0, out mine);
            yield return new WaitForSeconds(0.5f);
            LanternGrowth.Flush();
            float supported = PilotDev5.Get<float>(typeof(LanternTeam), "_supportedAt");
            c.Put("mine", mine);
            c.Put("supported_at", supported);
            c.Put("xp_gain", LanternGrowth.XpOf(ring) - xp);
            c.Expect(supported > 0f, "support did not go to the friend's lasting power");
        }

        /// <summary>
        /// Leaves the ring 50 below full, hands the private Supported handler a package of a
        /// leading 1, this player's id, 30 charge and a sender name, and then expects at least 29
        /// charge more plus the shared-light status.
        /// </summary>
        private static IEnumerator Received(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            ItemDrop.ItemData ring = EnsureRing(p, 3);
            yield return new WaitForSeconds(0.5f);
            Full(ring);
            LanternCharge.Spend(p, 50f, false);
            float before = LanternCharge.Now(p);
            var pkg = new ZPackage();
            pkg.Write(1);
            pkg.Write(p.GetPlayerID());
            pkg.Write(30f);
            pkg.Write("Pilot Friend");
            PilotDev5.Call(typeof(LanternTeam), "Supported", 0L, pkg);
            yield return new WaitForSeconds(0.5f);
            c.Put("before", before);
            c.Put("after", LanternCharge.Now(p));
            c.Expect(LanternCharge.Now(p) - before >= 29f,
                "support added " + (LanternCharge.Now(p) - before));
            c.Expect(p.GetSEMan().HaveStatusEffect(LanternTeam.SharedLight.NameHash()),
                "no shared light status");
        }

        /// <summary>
        /// Narrows support to "Party or guild" on the server and stops if the change never arrives.
        /// A cast from "Stranger" must then leave _supportedAt negative. The earlier reach is saved
        /// in was so it can be put back afterwards.
        /// </summary>
        private static IEnumerator NoFriend(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            string was = LanternTeam.Scope.Value;
            yield return PilotKit.ServerCfg("0 - Features", "Ring support reaches", "Party or guild",
                () => !LanternTeam.Anyone, c);
            if (!c.Expect(!LanternTeam.Anyone, "support still reaches anyone, the server did not take the change")) yield break;
            // Same setup as Support, colour 3 with full charge and no rests, so the only
            // difference is the reach setting.
            Prepare(p, 3);
            yield return new WaitForSeconds(1f);
            PilotDev5.Set(typeof(LanternTeam), "_supportedAt", -100f);
            PilotDev5.Call(typeof(LanternTeam), "Heard", 0L,
                CastPkg(5555502L, 994L, 0, "wall", p.transform.position + Vector3.forward * 3f, true, false, "Stranger"));
            CastSlot(p, 3, 0, out string mine);
            yield return new WaitForSeconds(0.5f);
            float supported = PilotDev5.Get<float>(typeof(LanternTeam), "_supportedAt");
            c.Put("supported_at", supported);
            c.Expect(supported < 0f, "support went to a stranger with Party or guild");
            // Put it back: a remote world gets its old value, a local one Anyone.
            string back = PilotKit.Remote ? was : "Anyone";
            // Waits until Scope reads the restored value before the suite moves on.
            yield return PilotKit.ServerCfg("0 - Features", "Ring support reaches", back,
                () => LanternTeam.Scope.Value == back);
        }

        /// <summary>
        /// Flight checks from open ground in daylight: take-off and charge spending, a glide down
        /// on an empty ring, a dive, max charge growing with a level, and a punch in the air.
        /// </summary>
        private static IEnumerator Flight(TestPilot t)
        {
            On();
            PilotDev5.Day();
            yield return t.Run("ringflight", "go to open ground", c => PilotRingLooks.Open(c), 90f);
            yield return t.Run("ringflight", "take off, fly and spend charge", c => Fly(c), 90f);
            yield return t.Run("ringflight", "empty ring glides down with no fall damage", c => Glide(c), 90f);
            yield return t.Run("ringflight", "dive from the air", c => DiveCheck(c), 60f);
            yield return t.Run("ringflight", "max charge rises with a growth stage", c => GrowCharge(c), 30f);
            yield return t.Run("ringflight", "a punch while flying swings and hits", c => AirPunch(c), 60f);
        }

        /// <summary>
        /// Checks that a half-spent ring keeps its share of charge when it grows one level, that
        /// its maximum rises by more than 0.5, and that it can then fill to the new maximum.
        /// </summary>
        private static IEnumerator GrowCharge(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            ItemDrop.ItemData ring = EnsureRing(p, 6);
            yield return new WaitForSeconds(0.5f);
            c.Expect(LanternGrowth.On, "Lantern Ring grows is off");
            LanternGrowth.Flush();

            // A half-spent ring that grows must keep the same share of the new bar.
            ring.m_customData["mp_lr_growth"] = LanternGrowth.XpFor(2).ToString("0.##", CultureInfo.InvariantCulture);
            Full(ring);
            float oldMax = LanternCharge.FullOf(ring);
            LanternCharge.Spend(p, oldMax * 0.5f, false);
            LanternGrowth.Flush();
            // The share before growing, about 0.5 after half is spent; for example, 60 of 120. If
            // the bar grows to 140, about 70 must remain.
            float ratio = LanternCharge.Of(ring) / LanternCharge.FullOf(ring);
            int before = LanternGrowth.LevelOf(ring);
            // Puts growth 0.5 below the next level, so Gain of 1 crosses into it.
            ring.m_customData["mp_lr_growth"] = (LanternGrowth.XpFor(before + 1) - 0.5f)
                .ToString("0.##", CultureInfo.InvariantCulture);
            float oldFull = LanternCharge.FullOf(ring);
            LanternGrowth.Gain(p, ring, 1f);
            int after = LanternGrowth.LevelOf(ring);
            float newMax = LanternCharge.FullOf(ring);
            float keptNow = LanternCharge.Of(ring) / newMax;
            c.Put("level", before + " to " + after);
            c.Put("max", oldFull.ToString("F1") + " to " + newMax.ToString("F1"));
            c.Put("share", ratio.ToString("F3") + " to " + keptNow.ToString("F3"));
            c.Expect(after == before + 1, "the ring did not grow a stage");
            c.Expect(newMax > oldFull + 0.5f, "max charge did not rise with the stage");
            // The share after growing must be within 0.02 of the share before.
            c.Expect(Mathf.Abs(keptNow - ratio) < 0.02f, "charge was not kept in proportion");
            Full(ring);
            c.Expect(LanternCharge.Of(ring) >= newMax - 0.01f, "the ring would not fill to its new max");
        }

        /// <summary>
        /// Flies up beside a training troll with bare hands, starts an attack, and checks that the
        /// swing ran and did damage. It then turns flight off and waits to land.
        /// </summary>
        private static IEnumerator AirPunch(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            Full(EnsureRing(p, 6));
            // Bare fists, so the swing is the hand and not a weapon.
            foreach (ItemDrop.ItemData i in p.GetInventory().GetAllItems().ToList())
                if (i.m_equipped && i.IsWeapon()) p.UnequipItem(i, false);
            yield return new WaitForSeconds(0.5f);
            Character troll = PilotLoot.Dummy("Troll", 1.8f);
            c.Expect(troll != null, "no target dummy");
            if (troll == null) yield break;
            yield return new WaitForSeconds(0.5f);
            // Setting LanternRing's private _toggle to true is how every flight step here turns
            // flight on, and later off again.
            PilotDev5.Set(typeof(LanternRing), "_toggle", true);
            // Up to 40 physics steps for the player to be flying and off the ground.
            for (int i = 0; i < 40 && (!LanternRing.Flying || p.IsOnGround()); i++)
                yield return new WaitForFixedUpdate();
            yield return new WaitForSeconds(0.4f);
            c.Put("flying", LanternRing.Flying);
            c.Put("ground", p.IsOnGround());
            c.Expect(LanternRing.Flying && !p.IsOnGround(), "not in the air with the ring");

            // The height difference is dropped so the player only turns about the vertical axis.
            // Turning is skipped within 0.1 m (square magnitude 0.01), where the direction would
            // be near zero.
            Vector3 at = troll.GetCenterPoint() - p.transform.position;
            at.y = 0f;
            if (at.sqrMagnitude > 0.01f)
            {
                p.transform.rotation = Quaternion.LookRotation(at.normalized);
                p.SetLookDir(at.normalized);
            }
            float hp = troll.GetHealth();
            PilotDev5.Set(typeof(LanternRing), "_swingAt", Time.time);
            bool started = p.StartAttack(null, false);
            // A swing lasts a fraction of a second: note that it ran rather than that it is
            // still playing by the time we look.
            bool swung = false;
            // Samples InAttack once per physics step for 1.5 s; at Unity's default step of 0.02 s
            // that is 75 samples.
            for (float w = 0f; w < 1.5f; w += Time.fixedDeltaTime)
            {
                swung |= p.InAttack();
                yield return new WaitForFixedUpdate();
            }
            // Damage is the troll's health before the attack minus its health after the sampling
            // window.
            float damage = hp - troll.GetHealth();
            c.Put("started", started);
            c.Put("in_attack", swung);
            c.Put("damage", damage);
            c.Put("weapon", p.GetCurrentWeapon() != null ? p.GetCurrentWeapon().m_shared.m_name : "");
            c.Expect(started, "the punch did not start in the air");
            c.Expect(swung, "the punch animation never played in the air");
            c.Expect(damage > 0f, "the punch did not hurt the dummy");

            // Sets the toggle again to turn flight off, removes the dummy, and waits up to 20 s
            // for the player to land.
            PilotDev5.Set(typeof(LanternRing), "_toggle", true);
            ZNetScene.instance.Destroy(troll.gameObject);
            for (float w = 0f; w < 20f && !p.IsOnGround(); w += 0.25f) yield return new WaitForSeconds(0.25f);
        }

        /// <summary>
        /// Turns flight on and traces 24 physics steps, then checks that the ring is powered, that
        /// 3 s of flight spend more than 2 charge, and that the flying bit is set in the shared
        /// state. It takes a front and a side screenshot, then turns flight off and waits up to 20
        /// s to land.
        /// </summary>
        private static IEnumerator Fly(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            ItemDrop.ItemData ring = EnsureRing(p, 6);
            yield return new WaitForSeconds(1f);
            Full(ring);
            float y0 = p.transform.position.y;
            // The values recorded before take-off (worn ring, diving, grounded, attached, charge)
            // explain a failed take-off in the record.
            c.Put("before_worn", PilotDev5.Get<ItemDrop.ItemData>(typeof(LanternRing), "_worn") != null);
            c.Put("before_diving", LanternPowers.Diving);
            c.Put("before_ground", p.IsOnGround());
            c.Put("before_attached", p.IsAttached());
            c.Put("before_charge", LanternCharge.Now(p));
            c.Put("flight_on", LanternRing.FlightOn);
            // Lists the private Movers callbacks as DeclaringType.Method for the record.
            var movers = PilotDev5.Get<List<Func<Player, Rigidbody, float, bool>>>(typeof(LanternPowers), "Movers");
            c.Put("movers", movers != null ? string.Join(",", movers.Select(m => m.Method.DeclaringType.Name + "." + m.Method.Name).ToArray()) : "");
            PilotDev5.Set(typeof(LanternRing), "_toggle", true);
            // Harmony's Traverse reads Player's private m_body rigidbody; the trace prints "?"
            // when it is null.
            Rigidbody rb = Traverse.Create(p).Field("m_body").GetValue<Rigidbody>();
            var trace = new List<string>();
            for (int i = 0; i < 24; i++)
            {
                yield return new WaitForFixedUpdate();
                // Each entry is rise/vertical speed, then g or a for ground or air, plus k when
                // the body is kinematic; for example "0.35/4.2a".
                trace.Add((p.transform.position.y - y0).ToString("F2") + "/" + (rb != null ? rb.linearVelocity.y.ToString("F1") : "?")
                          + (p.IsOnGround() ? "g" : "a") + (rb != null && rb.isKinematic ? "k" : ""));
            }
            c.Put("trace", string.Join(" ", trace.ToArray()));
            c.Put("toggle_left", PilotDev5.Get<bool>(typeof(LanternRing), "_toggle"));
            yield return new WaitForSeconds(0.1f);
            c.Put("flying", LanternRing.Flying);
            c.Put("powered", LanternRing.Powered);
            c.Expect(LanternRing.Powered, "the flight key did not take off");

            float c0 = LanternCharge.Now(p);
            yield return new WaitForSeconds(3f);
            float c1 = LanternCharge.Now(p);
            float y1 = p.transform.position.y;
            c.Put("rise", y1 - y0);
            c.Put("spent_3s", c0 - c1);
            c.Expect(c0 - c1 > 2f, "three seconds of flight spent only " + (c0 - c1));
            c.Expect(!p.IsOnGround(), "back on the ground while flying");
            c.Put("state_bits", LanternPowers.StateOf(p));
            // Bit value 2 of the player's shared state must be set while flying.
            c.Expect((LanternPowers.StateOf(p) & 2) != 0, "flying not shared in the ZDO");
            yield return PilotDev5.Shot("ring_flight", c);

            // Side on, so the lift reads in the picture.
            PilotRingLooks.Aim(PilotRingLooks.Free(), p.transform.position + Vector3.up,
                p.transform.position + p.transform.right * 5f + Vector3.down * 0.5f);
            yield return new WaitForSeconds(0.3f);
            yield return PilotDev5.Shot("ring_flight_side", c);
            // Undoes the camera Aim above before the height over ground is measured.
            PilotRingLooks.Back();
            c.Put("height_over_ground", p.transform.position.y - ZoneSystem.instance.GetGroundHeight(p.transform.position));
            PilotDev5.Set(typeof(LanternRing), "_toggle", true);
            float waited = 0f;
            while (!p.IsOnGround() && waited < 20f) { waited += 0.25f; yield return new WaitForSeconds(0.25f); }
            c.Put("landed_after", waited);
            c.Expect(p.IsOnGround(), "never landed after turning flight off");
            c.Expect(!LanternRing.Flying, "still flying after landing");
        }

        /// <summary>
        /// Turns god mode off, flies up by forcing vertical speed for about 4 s, then empties the
        /// ring while flight is still on. The player must land, and from 4 m or more must lose less
        /// than 1 health.
        /// </summary>
        private static IEnumerator Glide(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            ItemDrop.ItemData ring = EnsureRing(p, 6);
            yield return new WaitForSeconds(0.5f);
            Full(ring);
            p.SetGodMode(false);
            PilotKit.Heal(p);
            PilotDev5.Set(typeof(LanternRing), "_toggle", true);
            yield return new WaitForSeconds(0.5f);
            Rigidbody body = Traverse.Create(p).Field("m_body").GetValue<Rigidbody>();
            c.Put("powered_at_lift", LanternRing.Powered);
            float lift = 0f;
            while (lift < 4f)
            {
                // Vertical velocity is set to 8 every frame until about 4 s of frame time have
                // passed.
                if (body != null) { Vector3 v = body.linearVelocity; v.y = 8f; body.linearVelocity = v; }
                lift += Time.deltaTime;
                yield return null;
            }
            float high = p.transform.position.y - ZoneSystem.instance.GetGroundHeight(p.transform.position);
            c.Put("height", high);
            float hp = p.GetHealth();
            // Empty it with flight still on.
            LanternCharge.Spend(p, LanternCharge.Now(p), false);
            float waited = 0f;
            var trace = new List<string>();
            var mover = Traverse.Create(p).Field("m_body").GetValue<Rigidbody>();
            // Polls every 0.25 s for up to 40 s. Each trace entry is height/vertical speed, with P
            // while powered and F while flying.
            while (!p.IsOnGround() && waited < 40f)
            {
                waited += 0.25f;
                trace.Add(p.transform.position.y.ToString("F1") + "/" + (mover != null ? mover.linearVelocity.y.ToString("F1") : "?")
                          + (LanternRing.Powered ? "P" : "") + (LanternRing.Flying ? "F" : ""));
                yield return new WaitForSeconds(0.25f);
            }
            c.Put("trace", string.Join(" ", trace.ToArray()));
            c.Put("physics_gravity", Physics.gravity.y);
            c.Put("fixed_dt", Time.fixedDeltaTime);
            yield return new WaitForSeconds(1f);
            c.Put("fall_s", waited);
            c.Put("health_lost", hp - p.GetHealth());
            c.Expect(p.IsOnGround(), "never landed");
            // Below 4 m the damage is not judged at all.
            c.Expect(high < 4f || hp - p.GetHealth() < 1f,
                "took " + (hp - p.GetHealth()) + " damage landing from " + high + " m on an empty ring");
            // God mode goes back on and the ring is refilled for the steps after this one.
            p.SetGodMode(true);
            Full(ring);
        }

        /// <summary>
        /// Wearing colour 2 next to a Greydwarf, the player takes off, calls the private CastDive,
        /// and waits up to 5 s of frame time while Diving holds. The dive must end on the ground;
        /// foe_hurt is -1 when no foe spawned.
        /// </summary>
        private static IEnumerator DiveCheck(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            ItemDrop.ItemData ring = EnsureRing(p, 2);
            yield return new WaitForSeconds(0.5f);
            Full(ring);
            ResetRests();
            Character foe = PilotDev5.Foe("Greydwarf", 4f);
            PilotDev5.Set(typeof(LanternRing), "_toggle", true);
            yield return new WaitForSeconds(2f);
            float hp = foe != null ? foe.GetHealth() : 0f;
            c.Put("dive_from_height", p.transform.position.y - ZoneSystem.instance.GetGroundHeight(p.transform.position));
            PilotDev5.Call(typeof(LanternPowers), "CastDive", p);
            c.Put("diving", LanternPowers.Diving);
            yield return new WaitForSeconds(0.15f);
            yield return PilotDev5.Shot("ring_dive", c);
            float w = 0f;
            while (LanternPowers.Diving && w < 5f) { w += Time.deltaTime; yield return null; }
            yield return new WaitForSeconds(1f);
            c.Put("dive_s", w);
            c.Put("foe_hurt", foe != null ? hp - foe.GetHealth() : -1f);
            c.Expect(p.IsOnGround(), "dive did not end on the ground");
            if (foe != null) PilotKit.Remove(foe.gameObject);
        }

        // What RingWrite leaves on the character, and where the record sits for RingCheck.
        private const string RingToken = "MP_test_ringwrite";

        /// <summary>
        /// Record path inside the run's output folder, named "ringwrite-" followed by the character
        /// name and ".txt". With no output folder, the path is relative to the working directory.
        /// </summary>
        private static string RingRecord(TestPilot t)
        {
            return Path.Combine(t.OutDir ?? "", "ringwrite-" + t.CharName + ".txt");
        }

        // Game save 1: put the ring in a state it has to come back with.
        private static IEnumerator RingWrite(TestPilot t)
        {
            // Records a token on both the character and the record file, then sets the ring to
            // colour 5 with 37 charge spent, 500 xp and the altar mark. RingCheck expects 63,
            // which is the configured 100 charge less 37.
            On();
            yield return t.Run("ringwrite", "ring state before the save", c =>
            {
                Player p = PilotKit.Me;
                // The current tick count gives a value that differs from run to run, so RingCheck
                // can tell whether this save is the one it loaded.
                string token = DateTime.Now.Ticks.ToString(CultureInfo.InvariantCulture);
                p.m_customData[RingToken] = token;
                // Line one is the token, followed by the character and world names.
                File.WriteAllLines(RingRecord(t), new[] { token, t.CharName, t.WorldName });
                c.Put("record", RingRecord(t));
                c.Put("token", token);
                ItemDrop.ItemData ring = EnsureRing(p, 5);
                Full(ring);
                LanternCharge.Spend(p, 37f, false);
                LanternGrowth.Flush();
                // Growth is written after the spend and its flush, so it is exactly 500 when
                // saved, whatever xp the spend added.
                ring.m_customData["mp_lr_growth"] = "500";
                LanternCharge.Save();
                c.Put("claimed_here", LanternAltar.Marked(p));
                // The mark is forced to "1" after recording whether the player already had it.
                p.m_customData[LanternAltar.Mark()] = "1";
                c.Put("colour", LanternRing.ColourOf(p));
                c.Put("charge", LanternCharge.Now(p));
                c.Put("xp", LanternGrowth.XpOf(ring));
                c.Put("marked", LanternAltar.Marked(p));
            });
        }

        // Game save 2: a fresh process, so the ring state is reloaded for real.
        private static IEnumerator RingCheck(TestPilot t)
        {
            // After the settings are applied, 2 s pass before the reloaded ring is read.
            On();
            yield return new WaitForSeconds(2f);
            yield return t.Run("ringcheck", "ring state after a reload", c =>
            {
                Player p = PilotKit.Me;
                string record = RingRecord(t);
                c.Put("record", record);
                // Without a record from ringwrite there is nothing to compare, so the step is
                // skipped, not failed.
                if (!File.Exists(record))
                {
                    c.Skip("no ringwrite record for " + t.CharName + ", so there is nothing to check after a reload; run ringwrite, let it save, then run ringcheck first in a new run");
                    return;
                }
                string[] lines = File.ReadAllLines(record);
                // The first line is the written token; an empty file gives an empty token.
                string written = lines.Length > 0 ? lines[0].Trim() : "";
                string loaded = p.m_customData.TryGetValue(RingToken, out string got) ? got : "";
                c.Put("token_written", written);
                c.Put("token_loaded", loaded);
                // Finds this suite's place in the run's list. An index above 0 means other suites
                // ran first; not found or first gives an empty list.
                int self = Array.FindIndex(t.SuiteNames, n => string.Equals(n, "ringcheck", StringComparison.OrdinalIgnoreCase));
                string before = self > 0 ? string.Join(", ", t.SuiteNames, 0, self) : "";
                c.Put("ran_before_in_this_run", before);
                // The record is deleted once it is read, whatever happens next, so the same record
                // is never checked twice.
                File.Delete(record);
                if (before.Length > 0)
                {
                    c.Skip("ringcheck reads the ring as the reload left it, so it has to run first; " + before + " ran before it in this run");
                    return;
                }
                // A missing token or one that does not match means another character or save was
                // loaded, so the step is skipped.
                if (written.Length == 0 || loaded != written)
                {
                    c.Skip("the character loaded is not the one the ringwrite run saved (token " + written + ", loaded " + (loaded.Length > 0 ? loaded : "none") + "), so the ringwrite save never reached it");
                    return;
                }
                ItemDrop.ItemData ring = LanternRing.WornRing(p);
                c.Expect(ring != null, "ring not worn after the reload");
                if (ring == null) return;
                c.Put("colour", LanternRing.ColourOf(p));
                c.Put("ring_colour", LanternRing.ColourOf(ring));
                c.Put("charge", LanternCharge.Now(p));
                c.Put("xp", LanternGrowth.XpOf(ring));
                c.Put("level", LanternGrowth.LevelOf(ring));
                c.Expect(LanternRing.ColourOf(p) == 5 && LanternRing.ColourOf(ring) == 5, "colour lost");
                // Charge must be within 0.6 of 63 and xp within 0.6 of 500, the values ringwrite
                // saved.
                c.Expect(Mathf.Abs(LanternCharge.Now(p) - 63f) < 0.6f, "charge " + LanternCharge.Now(p) + ", want 63");
                c.Expect(Mathf.Abs(LanternGrowth.XpOf(ring) - 500f) < 0.6f, "xp " + LanternGrowth.XpOf(ring) + ", want 500");
                c.Expect(LanternAltar.Marked(p), "altar mark lost");
            });
        }
    }
}
