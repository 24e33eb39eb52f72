#if TESTPILOT
// Hands-on for 1.12.1.
//
// "serveronly1121" — server-only mode holds every setting back while it is on.
// No clients needed: the features that need the mod on each player are switched on
// first, so the answer shows in what this machine uses; then what the server would
// send is built exactly as it builds it and opened again, so holding is checked once
// at the source and once at the door.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class PilotServerOnly1121
    {
        private const string S = "serveronly1121";
        private const string Features = "0 - Features";
        private const string Lock = "1 - Quality of Life";
        private const string LockKey = "Admin panel Steam IDs";
        private static readonly string[] Content =
            new[] { "Companions", "Mounts", "Wild dragons", "Saga stones" };

        internal static void Register()
        {
            TestPilot.Suites[S] = All;
        }

        private static IEnumerator All(TestPilot t)
        {
            object start = PilotKit.CfgGet(Features, "Server-only mode");
            object lockStart = PilotKit.CfgGet(Lock, LockKey);
            var before = new Dictionary<string, object>();
            foreach (string d in Content)
            {
                before[d] = PilotKit.CfgGet(Features, d);
                if (before[d] != null) PilotKit.Cfg(Features, d, true);
            }
            yield return new WaitForSeconds(0.5f);

            yield return t.Run(S, "with server-only mode on, every setting that needs the mod on each player reads vanilla here and in what the server sends", c =>
            {
                return HeldWhenOn(c);
            }, 60f);
            yield return t.Run(S, "with server-only mode on, Jotunn no longer asks players for CysaRa", c => JotunnSoft(c, true));
            yield return t.Run(S, "with server-only mode on, CysaRa messages only go to players who have the mod", Routes);
            yield return t.Run(S, "the admin lock takes the game's crossplay forms and PlayFab ids", c =>
            {
                return LockForms(c);
            }, 30f);
            yield return t.Run(S, "off again, every value comes back and Jotunn asks for the mod again", c =>
            {
                return ReleasedWhenOff(c);
            }, 60f);

            PilotKit.Cfg(Features, "Server-only mode", start ?? (object)false);
            PilotKit.Cfg(Lock, LockKey, lockStart ?? "");
            foreach (var f in before)
                if (f.Value != null) PilotKit.Cfg(Features, f.Key, f.Value);
        }

        private static IEnumerator Turn(bool on)
        {
            PilotKit.Cfg(Features, "Server-only mode", on);
            for (float w = 0f; w < 3f && ServerOnlyMode.Holding != on; w += 0.25f)
                yield return new WaitForSeconds(0.25f);
            yield return new WaitForSeconds(0.5f);
        }

        private static IEnumerator HeldWhenOn(TestPilot.Check c)
        {
            yield return Turn(true);
            c.Put("holding", ServerOnlyMode.Holding);
            c.Put("held", ServerOnlyMode.HeldCount);
            c.Put("kept_names", ServerOnlyMode.SafeCount);
            c.Put("features_in_file", ServerOnlyMode.FeatureCount);
            c.Expect(ServerOnlyMode.DataLoaded, "the list of server-only features was not read from the mod");
            c.Expect(ServerOnlyMode.Active, "server-only mode is not active in this world");
            c.Expect(ServerOnlyMode.HeldCount > 1000, "fewer than 1000 settings are held");

            // Every synced setting not in the kept list must sit at vanilla while the mode is on,
            // through EffectiveValue and through what the package carries.
            var off = new List<string>();
            var leak = new List<string>();
            foreach (string key in ConfigSync.SyncedKeys)
            {
                bool keep = ServerOnlyMode.Keeps(key);
                if (!keep && ConfigSync.EffectiveValue(key) != ConfigSync.VanillaValue(key))
                    off.Add(key + "=" + ConfigSync.EffectiveValue(key));
                if (keep && ConfigSync.IsHeld(key)) leak.Add(key);
            }
            foreach (string key in ConfigSync.OptionKeys)
            {
                if (!ServerOnlyMode.Keeps(key)
                    && ConfigSync.OptionEffectiveValue(key) != ConfigSync.OptionVanillaValue(key))
                    off.Add(key + "=" + ConfigSync.OptionEffectiveValue(key));
            }
            c.Put("not_vanilla", string.Join(", ", off.Take(12)));
            c.Expect(off.Count == 0, off.Count + " setting(s) that need the mod on each player are not at vanilla");
            c.Expect(leak.Count == 0, "server-only settings were held: " + string.Join(", ", leak.Take(8)));

            foreach (string d in Content)
            {
                string key = "0 - Features/" + d;
                if (ConfigSync.IsSynced(key))
                    c.Expect(ConfigSync.EffectiveValue(key) == "false", d + " still reads on with the local value on");
            }

            // The same packages the server sends, opened as the client would.
            ZPackage pkg = ConfigSync.BuildPackage();
            pkg.SetPos(0);
            pkg.ReadString();
            int n = pkg.ReadInt();
            int bad = 0;
            for (int i = 0; i < n; i++)
            {
                string key = pkg.ReadString();
                string value = pkg.ReadString();
                if (ServerOnlyMode.Keeps(key)) continue;
                string van = ConfigSync.IsSynced(key) ? ConfigSync.VanillaValue(key) : ConfigSync.OptionVanillaValue(key);
                if (van != null && value != van) bad++;
            }
            c.Put("sent_entries", n);
            c.Expect(bad == 0, bad + " held setting(s) would reach players with the mod at their own value");
        }

        private static object EnforcedModule(out string level)
        {
            level = "";
            var t = AccessTools.TypeByName("Jotunn.Utils.ModCompatibility");
            var mi = t != null ? AccessTools.Method(t, "GetEnforcableMods") : null;
            if (mi == null) return null;
            foreach (object o in (System.Collections.IEnumerable)mi.Invoke(null, null))
            {
                if (o == null || Traverse.Create(o).Property("ModID").GetValue() as string != "cysara") continue;
                level = Traverse.Create(o).Property("CompatibilityLevel").GetValue()?.ToString() ?? "";
                return o;
            }
            return null;
        }

        private static void JotunnSoft(TestPilot.Check c, bool soft)
        {
            object mod = EnforcedModule(out string level);
            c.Put("cysara_level", level);
            c.Expect(mod != null, "Jotunn does not list CysaRa");
            if (mod == null) return;
            bool needed = (bool)AccessTools.Method(mod.GetType(), "IsNeededOnClient").Invoke(mod, null);
            c.Put("needed_on_client", needed);
            c.Expect(soft ? !needed : needed,
                soft ? "Jotunn still asks every player for CysaRa"
                     : "Jotunn stopped asking players for CysaRa with server-only mode off");
        }

        private static void Routes(TestPilot.Check c)
        {
            int settings = "CysaRa_ConfigSync".GetStableHashCode();
            int chat = "ChatMessage".GetStableHashCode();
            c.Expect(ServerOnlyMode.IsOurs(settings),
                "the settings message is not known as a CysaRa message");
            c.Expect(ServerOnlyMode.IsOurs("CysaRa_AdminCommand".GetStableHashCode()),
                "the admin command message is not known as a CysaRa message");
            c.Expect(!ServerOnlyMode.IsOurs(chat), "the game's chat message counts as a CysaRa message");
            c.Expect(!ServerOnlyMode.IsOurs("ShowMessage".GetStableHashCode()),
                "the game's centre message counts as a CysaRa message");
            var ours = new ZRoutedRpc.RoutedRPCData
                { m_senderPeerID = ZNet.GetUID(), m_targetPeerID = 0L, m_methodHash = settings };
            var not = new ZRoutedRpc.RoutedRPCData
                { m_senderPeerID = ZNet.GetUID(), m_targetPeerID = 0L, m_methodHash = chat };
            c.Expect(!ServerOnlyMode.Route(ours), "a CysaRa message to everybody went out the game's way");
            c.Expect(ServerOnlyMode.Route(not), "the game's own chat message was held back");
            c.Put("dropped_so_far", ServerOnlyMode.Dropped);
        }

        private static IEnumerator LockForms(TestPilot.Check c)
        {
            string local = AdminLock.LocalFullId();
            c.Put("local_id", CrossplayIds.Describe(local, AdminLock.LocalPlayFabId()));
            if (string.IsNullOrEmpty(local)) { c.Skip("this game has no player id to test with"); yield break; }

            CrossplayIds.TryParse(local, out string platform, out string id);
            string shown = CrossplayIds.Shown(platform ?? "Steam", id ?? local);
            PilotKit.Cfg(Lock, LockKey, shown);
            yield return new WaitForSeconds(0.25f);
            c.Put("listed_as", shown);
            c.Expect(AdminLock.LocalAllowed(), "the game's short form of your own id did not pass the lock");

            PilotKit.Cfg(Lock, LockKey, "Xbox_1, X_2, PlayStation_3");
            yield return new WaitForSeconds(0.25f);
            c.Expect(!AdminLock.LocalAllowed() || Staff.HelpOnForUs,
                "a list of other players' crossplay ids let you through");

            string pf = AdminLock.LocalPlayFabId();
            if (!string.IsNullOrEmpty(pf))
            {
                PilotKit.Cfg(Lock, LockKey, "PlayFab_" + pf);
                yield return new WaitForSeconds(0.25f);
                c.Expect(AdminLock.LocalAllowed(), "your own PlayFab id did not pass the lock");
            }
            else c.Note("no PlayFab login in this game, so the PlayFab id part was not tried");

            PilotKit.Cfg(Lock, LockKey, "");
            yield return new WaitForSeconds(0.25f);
        }

        private static IEnumerator ReleasedWhenOff(TestPilot.Check c)
        {
            yield return Turn(false);
            c.Put("holding", ServerOnlyMode.Holding);
            c.Put("held", ServerOnlyMode.HeldCount);
            c.Expect(!ServerOnlyMode.Holding && ServerOnlyMode.HeldCount == 0, "settings are still held with server-only mode off");
            int stuck = (ConfigSync.SyncedKeys.Concat(ConfigSync.OptionKeys)).Count(ConfigSync.IsHeld);
            c.Expect(stuck == 0, stuck + " setting(s) are still held");
            foreach (string d in Content)
            {
                string key = "0 - Features/" + d;
                if (ConfigSync.IsSynced(key))
                    c.Expect(ConfigSync.EffectiveValue(key) == "true", d + " did not come back on");
            }
            JotunnSoft(c, false);
        }
    }
}
#endif
