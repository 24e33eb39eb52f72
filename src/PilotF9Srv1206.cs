/*
 * Tests for the starting values that apply to new players, run from a client joined to a dedicated
 * server across separate runs. Register maps four suite names and patches MessageHud.ShowMessage
 * so every shown message is appended to Shown. AdminPanel's StartKnown list and StartSend call are
 * reached by reflection. Each check first passes through Remote, which requires a client session
 * with start values on. The intended order is f9srvadmin, then a join with the new character for
 * f9srvnew, then a rejoin for f9srvback. Keeps scans all of Shown, while NotAdmin only looks at
 * messages added after its own send.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The starting values for new players, driven from a client joined to a
    /// dedicated server: an admin sets a value, a brand new character takes it
    /// and is told so, a rejoin keeps the player's own choice, and a player who
    /// is not an admin is refused.
    /// Run on the server:  mptest f9srvadmin, then f9srvnew, then f9srvback.
    /// </summary>
    internal static class PilotF9Srv1206
    {
        /// <summary>
        /// Keys take the "Section/Key" form, which Entry splits at the first slash.
        /// </summary>
        private const string CompassKey = "1 - Quality of Life/Compass";
        private const string ClockKey = "1 - Quality of Life/Clock";
        // Made in one run and joined with in the next, so it is brand new on that join.
        internal const string NewChar = "f9new1206";
        private static readonly List<string> Shown = new List<string>();
        /// <summary>
        /// Stops the patch from being applied a second time if Register runs again.
        /// </summary>
        private static bool _hooked;

        internal static void Register()
        {
            TestPilot.Suites["f9srvadmin"] = Admin;
            TestPilot.Suites["f9srvnew"] = NewPlayer;
            TestPilot.Suites["f9srvback"] = Back;
            TestPilot.Suites["f9srvrefused"] = Refused;
            Hook();
        }

        // Records every screen message so the checks can see what the player was told.
        private static void Hook()
        {
            if (_hooked) return;
            _hooked = true;
            try
            {
                MethodInfo show = AccessTools.Method(typeof(MessageHud), "ShowMessage");
                new Harmony("cysara.pilot.f9srv1206").Patch(show, postfix: new HarmonyMethod(typeof(PilotF9Srv1206).GetMethod(nameof(AfterShow), BindingFlags.NonPublic | BindingFlags.Static)));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[MPTEST] f9srv1206 could not watch messages: " + e.Message);
            }
        }

        /// <summary>
        /// Harmony fills these parameters by name from ShowMessage's own parameters, so they must
        /// keep those names.
        /// </summary>
        private static void AfterShow(MessageHud.MessageType type, string text)
        {
            Shown.Add(type + ": " + text);
        }

        private static BepInEx.Configuration.ConfigEntryBase Entry(string key)
        {
            // For example, "1 - Quality of Life/Compass" becomes section "1 - Quality of Life" and
            // key "Compass". A key with no slash gives -1 here, and Substring then throws.
            int slash = key.IndexOf('/');
            return Plugin.Settings[new BepInEx.Configuration.ConfigDefinition(key.Substring(0, slash), key.Substring(slash + 1))];
        }

        private static string Now(string key)
        {
            // Values are compared as serialized strings such as "true" and "false".
            return Entry(key).GetSerializedValue();
        }

        private static Dictionary<string, string> Known()
        {
            return (Dictionary<string, string>)AccessTools.Field(typeof(AdminPanel), "StartKnown").GetValue(null);
        }

        private static void Send(string key, string value)
        {
            // Sends a "set" request with a one-pair list and null as the third argument. This is
            // the same call AdminSets describes the panel making.
            AccessTools.Method(typeof(AdminPanel), "StartSend").Invoke(null, new object[] { "set", new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>(key, value) }, null });
        }

        private static bool Remote(TestPilot.Check c)
        {
            bool remote = ZNet.instance != null && !ZNet.instance.IsServer() && ConfigSync.RemoteSession;
            c.Put("joined_a_server", remote);
            c.Put("setting_on_from_server", AdminPanel.StartValuesOn);
            // Short-circuits, so the start-values expectation is only made once the session is
            // remote.
            return c.Expect(remote, "not joined to a dedicated server") && c.Expect(AdminPanel.StartValuesOn, "Starting values for new players is not on from the server");
        }

        private static IEnumerator Admin(TestPilot t)
        {
            yield return t.Run("f9srvadmin", "an admin sets a starting value for Compass on the server", c => AdminSets(c), 60f);
            yield return t.Run("f9srvadmin", "a brand new character is made for the next join", c => MakeNew(c));
        }

        // The same call the panel makes: StartSend("set", [key -> value]), then wait
        // until the server's list holds the value.
        private static IEnumerator AdminSets(TestPilot.Check c)
        {
            if (!Remote(c)) yield break;

            c.Put("compass_here", Now(CompassKey));
            Send(CompassKey, "true");
            // Polls every 0.5 s of real time for up to 20 s until the server's list reads "true"
            // for Compass. On a timeout it falls through, and the final Expect fails.
            float until = Time.realtimeSinceStartup + 20f;
            while (Time.realtimeSinceStartup < until && (!Known().TryGetValue(CompassKey, out string now) || now != "true"))
                yield return new WaitForSeconds(0.5f);

            Known().TryGetValue(CompassKey, out string kept);
            c.Put("server_keeps_compass", kept ?? "nothing");
            c.Put("server_keeps", Known().Count);
            c.Put("messages", string.Join(" | ", Shown.ToArray()));
            c.Expect(kept == "true", "the server did not answer with Compass = true");
        }

        private static void MakeNew(TestPilot.Check c)
        {
            bool existed = PlayerProfile.HaveProfile(NewChar);
            // An existing profile is left as it is, and the check then fails, because a character
            // that already existed would not join as new.
            if (!existed)
            {
                PlayerProfile made = new PlayerProfile(NewChar, FileHelpers.FileSource.Legacy);
                made.SetName("F9New");
                made.Save();
            }
            c.Put("existed_before", existed);
            c.Put("exists_now", PlayerProfile.HaveProfile(NewChar));
            c.Expect(!existed, "the character " + NewChar + " already existed, so it is not brand new");
            c.Expect(PlayerProfile.HaveProfile(NewChar), "the character " + NewChar + " was not saved");
        }

        private static IEnumerator NewPlayer(TestPilot t)
        {
            yield return t.Run("f9srvnew", "a brand new character takes the starting value and sees the message", c => Takes(c), 60f);
            yield return t.Run("f9srvnew", "the player turns Compass off himself", c => ChangesIt(c));
        }

        private static IEnumerator Takes(TestPilot.Check c)
        {
            if (!Remote(c)) yield break;

            float until = Time.realtimeSinceStartup + 20f;
            // Waits up to 20 s for Compass to read "true", then 1 s more so the message has time
            // to appear.
            while (Time.realtimeSinceStartup < until && Now(CompassKey) != "true")
                yield return new WaitForSeconds(0.5f);
            yield return new WaitForSeconds(1f);

            // The expected text for one value given, since only Compass was set.
            string want = Loc.T("start_given", new object[] { 1 });
            c.Put("character", Game.instance.GetPlayerProfile().GetFilename());
            c.Put("compass_now", Now(CompassKey));
            c.Put("expected_message", want);
            c.Put("messages", string.Join(" | ", Shown.ToArray()));
            c.Expect(Now(CompassKey) == "true", "Compass did not take the starting value");
            c.Expect(Shown.Any(m => m.Contains(want)), "the starting value message was not shown");
        }

        private static void ChangesIt(TestPilot.Check c)
        {
            // Saved, so the player's own "false" is what the rejoin in f9srvback must keep.
            Entry(CompassKey).SetSerializedValue("false");
            Plugin.Settings.Save();
            c.Put("compass_now", Now(CompassKey));
            c.Expect(Now(CompassKey) == "false", "Compass did not turn off");
        }

        private static IEnumerator Back(TestPilot t)
        {
            yield return t.Run("f9srvback", "the same character rejoins and keeps his own Compass", c => Keeps(c), 60f);
        }

        // Now the character is no longer new, so the admin's value is not written
        // over his own again, and the message does not come a second time.
        private static IEnumerator Keeps(TestPilot.Check c)
        {
            if (!Remote(c)) yield break;

            // A fixed 15 s wait gives the server time to push the value again if it were going to.
            yield return new WaitForSeconds(15f);

            string want = Loc.T("start_given", new object[] { 1 });
            c.Put("character", Game.instance.GetPlayerProfile().GetFilename());
            c.Put("compass_now", Now(CompassKey));
            c.Put("messages", string.Join(" | ", Shown.ToArray()));
            c.Expect(Now(CompassKey) == "false", "Compass was set again on the rejoin");
            c.Expect(!Shown.Any(m => m.Contains(want)), "the starting value message came again on the rejoin");
        }

        // A player who is not an admin asks to set Clock: the server keeps nothing
        // and tells him he was refused.
        private static IEnumerator Refused(TestPilot t)
        {
            yield return t.Run("f9srvrefused", "a player who is not an admin is refused", c => NotAdmin(c), 60f);
        }

        private static IEnumerator NotAdmin(TestPilot.Check c)
        {
            if (!Remote(c)) yield break;

            // The Known copy and the Shown count are taken before the send, so only messages that
            // arrive afterwards are checked.
            Dictionary<string, string> before = new Dictionary<string, string>(Known());
            int shownBefore = Shown.Count;
            Send(ClockKey, "true");
            yield return new WaitForSeconds(8f);

            // The refusal text is built with a count of 0.
            string want = Loc.T("start_refused", new object[] { 0 });
            c.Put("known_before", before.Count);
            c.Put("known_after", Known().Count);
            c.Put("expected_message", want);
            c.Put("messages", string.Join(" | ", Shown.Skip(shownBefore).ToArray()));
            // Passes only if Clock is absent from the server's list, whatever else changed.
            c.Expect(!Known().ContainsKey(ClockKey), "the server took a starting value from a player who is not an admin");
            c.Expect(Shown.Skip(shownBefore).Any(m => m.Contains(want)), "the player was not told he was refused");
        }
    }
}
