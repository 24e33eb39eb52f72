/*
 * Plays out arena floors from start to finish to check that a floor ends as won once its foes are
 * gone. The arena types are found by reflection in whichever loaded assembly defines them. Each
 * floor test turns on two config switches and resets the arena. It hooks the network "Told" event
 * and builds a plan and a bout by hand under a random ticket. It then poses as the server's
 * "climb" reply. In a loop it removes every foe carrying that ticket, by damage, by deletion or by
 * moving it away, until the bout slot empties or 240 seconds pass. It ends by unhooking the event,
 * clearing the bout, resetting the arena and removing any leftover foes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class PilotHotfixArena
    {
        /// <summary>
        /// Shared by all three floors; Check clears it before hooking the event, so each floor
        /// judges only its own messages.
        /// </summary>
        private static readonly List<string> Told = new List<string>();

        internal static void Register()
        {
            TestPilot.Suites["arenawave"] = t => Suite(t);
        }

        private static Type Lodge(string name)
        {
            // Returns the first loaded assembly that defines the type, or null when none does,
            // which Check turns into a skip.
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = a.GetType("CysaRa.Lodge." + name);
                if (t != null) return t;
            }
            return null;
        }

        private static IEnumerator Suite(TestPilot t)
        {
            // Each timeout exceeds the 240-second loop in Check, which leaves room for setup and
            // cleanup.
            yield return t.Run("arenawave", "floor 1: hit, fire and fall kills end the floor", c => Check(c, 1), 260f);
            yield return t.Run("arenawave", "floor 3: the first wave clears and the second comes", c => Check(c, 3), 300f);
            yield return t.Run("arenawave", "floor 4: foes that vanish, wander far or stray", c => Check(c, 4), 320f);
        }

        private static void Heard(string op, bool ok, string reason, string extra)
        {
            // Joins each event as op:ok:reason:extra, so a won result appears as an entry starting
            // with "result:True".
            Told.Add(op + ":" + ok + ":" + reason + ":" + extra);
        }

        private static List<Character> Foes(long ticket)
        {
            List<Character> r = new List<Character>();
            foreach (Character c in Character.GetAllCharacters())
            {
                ZNetView v = c != null ? c.GetComponent<ZNetView>() : null;
                // A foe belongs to this bout only if it is alive and its network data carries the
                // same arena ticket. This keeps other creatures out.
                if (v != null && v.IsValid() && !c.IsDead() && v.GetZDO().GetLong("MPL_ArenaT", 0L) == ticket) r.Add(c);
            }
            return r;
        }

        private static void Move(Character foe, Vector3 to)
        {
            // Claims ownership first so the new position is the one the network keeps. The
            // rigidbody is set too, so physics does not pull the body back.
            foe.GetComponent<ZNetView>().ClaimOwnership();
            foe.transform.position = to;
            Rigidbody body = foe.GetComponent<Rigidbody>();
            if (body != null) body.position = to;
        }

        private static void Fell(Character foe, int how)
        {
            HitData h = new HitData();
            h.m_point = foe.transform.position;
            // A million damage makes each kind fatal. Mode 0 is a slash credited to the player, 1
            // is fire with no attacker, 2 is a fall and any other value is drowning.
            if (how == 0) { h.m_damage.m_slash = 1000000f; h.SetAttacker(PilotKit.Me); }
            else if (how == 1) h.m_damage.m_fire = 1000000f;
            else if (how == 2) { h.m_hitType = HitData.HitType.Fall; h.m_damage.m_damage = 1000000f; }
            else { h.m_hitType = HitData.HitType.Drowning; h.m_damage.m_damage = 1000000f; }
            foe.Damage(h);
        }

        private static void Settings(Type net)
        {
            foreach (PluginInfo p in Chainloader.PluginInfos.Values)
            {
                // Only the plugin built from the same assembly as the arena network type is
                // touched, and a setting is switched on only if its key exists.
                if (p?.Instance == null || p.Instance.GetType().Assembly != net.Assembly) continue;
                ConfigFile cf = p.Instance.Config;
                string[,] all = { { "Lodge", "The Lodge" }, { "Lodge - Himinbjorg", "Himinbjorg" } };
                for (int k = 0; k < 2; k++)
                {
                    ConfigDefinition d = new ConfigDefinition(all[k, 0], all[k, 1]);
                    if (cf.ContainsKey(d)) cf[d].BoxedValue = true;
                }
            }
        }

        private static IEnumerator Check(TestPilot.Check c, int floor)
        {
            Player p = PilotKit.Me;
            Type net = Lodge("ArenaNet"), arena = Lodge("ArenaFight"), rules = Lodge("ArenaRules"), bout = Lodge("ArenaBout"), book = Lodge("QuestBook");
            if (net == null || arena == null || rules == null || bout == null) { c.Skip("Megin is not loaded"); yield break; }
            Settings(net);
            yield return new WaitForSeconds(1f);
            AccessTools.Method(arena, "Reset").Invoke(null, null);
            Told.Clear();
            EventInfo told = net.GetEvent("Told");
            Action<string, bool, string, string> watch = Heard;
            told.AddEventHandler(null, watch);
            FieldInfo boutBox = AccessTools.Field(net, "_bout");
            // Random.Range with ints excludes the top, so tickets run from 1001 to 1000999, which
            // makes a clash with an earlier run's foes unlikely.
            long ticket = 1000L + UnityEngine.Random.Range(1, 1000000);
            object land = null;
            try
            {
                int first = (int)AccessTools.Method(rules, "LandTier").Invoke(null, new object[] { floor, 1 });
                // If the land tier or land list cannot be had, the failure is noted and land stays
                // null, so the plan falls back to its default foes.
                land = AccessTools.Method(book, "Land").Invoke(null, new object[] { first });
            }
            catch (Exception x) { c.Note("no land list, the fallback foes fight: " + x.Message); }
            object plan = AccessTools.Method(rules, "Plan").Invoke(null, new object[] { floor, "gauntlet", 1, ticket, land, new List<string>() });
            AccessTools.Method(rules, "Start").Invoke(null, new object[] { plan, DateTime.UtcNow.Ticks });
            Traverse plTv = Traverse.Create(plan);
            Vector3 at = p.transform.position;
            // Moves the plan's arena to the player's position so foes spawn where this test finds
            // and handles them.
            plTv.Field("x").SetValue(at.x);
            plTv.Field("y").SetValue(at.y);
            plTv.Field("z").SetValue(at.z);
            int need = plTv.Field("need").GetValue<int>();
            c.Put("need", need);
            object st = Activator.CreateInstance(bout);
            Traverse stTv = Traverse.Create(st);
            stTv.Field("Plan").SetValue(plan);
            stTv.Field("Player").SetValue(p.GetPlayerID());
            stTv.Field("Peer").SetValue(ZNet.GetUID());
            stTv.Field("Name").SetValue(p.GetPlayerName());
            // The bout is stored where the network code keeps the open fight. The loop treats that
            // slot going null as the sign the floor ended.
            boutBox.SetValue(null, st);
            Traverse.Create(AccessTools.Field(net, "_view").GetValue(null)).Field("bout").SetValue(plan);
            // Acts as if the server had accepted a climb, which starts the fight locally.
            AccessTools.Method(arena, "OnTold").Invoke(null, new object[] { "climb", true, "", "0" });
            int killed = 0;
            float left = 0f;
            string status = "";
            while (left < 240f)
            {
                yield return new WaitForSeconds(1f);
                left += 1f;
                status = (string)AccessTools.Method(arena, "Status").Invoke(null, null);
                if (boutBox.GetValue(null) == null) break;
                List<Character> foes = Foes(ticket);
                // No foes yet means the wave may still be spawning, so it checks again next
                // second.
                if (foes.Count == 0) continue;
                // The extra two seconds and a physics step let new foes settle before they are
                // handled. The list is then read again.
                yield return new WaitForSeconds(2f);
                left += 2f;
                yield return new WaitForFixedUpdate();
                foes = Foes(ticket);
                for (int i = 0; i < foes.Count; i++)
                {
                    Character foe = foes[i];
                    // Picks the removal mode from a running count. Floor 1 cycles 0 to 2, floor 3
                    // cycles 0 to 3 and floor 4 cycles 4 to 6; for example, on floor 4 with killed
                    // at 5 this gives 4 + 2 = 6, a 22 m move along z.
                    int how = floor == 1 ? killed % 3 : floor == 3 ? killed % 4 : 4 + killed % 3;
                    killed++;
                    if (how == 4) { foe.GetComponent<ZNetView>().ClaimOwnership(); ZNetScene.instance.Destroy(foe.gameObject); }
                    else if (how == 5) Move(foe, foe.transform.position + new Vector3(80f, 0f, 0f));
                    else if (how == 6) Move(foe, foe.transform.position + new Vector3(0f, 0f, 22f));
                    else Fell(foe, how);
                }
                c.Note("after " + PilotKit.F(left) + " s: " + status + ", " + foes.Count + " foes dealt with");
            }
            object stV = boutBox.GetValue(null);
            // When the bout is still open its kill count is read for the report; -1 means it had
            // already closed.
            int serverKilled = stV != null ? Traverse.Create(stV).Field("Kills").GetValue<int>() : -1;
            c.Put("status", status);
            c.Put("told", string.Join(" | ", Told.ToArray()));
            c.Put("seconds", PilotKit.F(left));
            c.Put("server_kills_if_open", serverKilled);
            bool won = Told.Exists(x => x.StartsWith("result:True"));
            // Passes only when the bout slot emptied and a won result was told.
            c.Expect(stV == null && won, "the floor ends as won once every foe is down (status " + status + ", server kills " + serverKilled + " of " + need + ")");
            // Unhooks before resetting so the cleanup does not add messages, then clears the bout
            // and foes so the next floor starts empty.
            told.RemoveEventHandler(null, watch);
            if (boutBox.GetValue(null) != null) boutBox.SetValue(null, null);
            AccessTools.Method(arena, "Reset").Invoke(null, null);
            foreach (Character foe in Foes(ticket)) PilotKit.Remove(foe.gameObject);
        }
    }
}
