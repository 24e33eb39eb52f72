// The tests of the megin hunt and its licence.
//
// The suites "meginhunt" and "megincard".

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Test suites that drive the lodge plugin's hunt and licence features through reflection.
    /// Lookups go to types in the CysaRa.Lodge namespace of whatever assembly Start finds, so every
    /// other helper needs Start to have run first.
    /// </summary>
    internal static class PilotMeginHunt
    {
        /// <summary>
        /// Suite name used for every Run in both suites, so the card checks are also reported under
        /// it.
        /// </summary>
        private const string S = "meginhunt";

        /// <summary>
        /// Assembly of the loaded lodge plugin, set in Start. While it is null, T returns null and
        /// every reflective read yields null.
        /// </summary>
        private static Assembly _asm;

        /// <summary>
        /// Paths of screenshots that passed the brightness test. Each suite clears the list and
        /// reports it at its end.
        /// </summary>
        private static readonly List<string> Shots = new List<string>();

        internal static void Register()
        {
            // The explicit delegate casts let the method groups be stored in the suite table,
            // keyed by the name a tester asks for.
            TestPilot.Suites[S] = (Func<TestPilot, IEnumerator>)Suite;
            TestPilot.Suites["megincard"] = (Func<TestPilot, IEnumerator>)CardSuite;
        }

        private static Type T(string name)
        {
            // Resolves by simple name inside CysaRa.Lodge. It returns null before Start has found
            // the plugin or when no such type exists.
            return _asm?.GetType("CysaRa.Lodge." + name);
        }

        private static object Prop(string type, string name)
        {
            // Reads a static property only. A missing type or property gives null rather than an
            // exception.
            return AccessTools.Property(T(type), name)?.GetValue(null);
        }

        private static object Invoke(string type, string method, params object[] args)
        {
            // Static methods only, so args must match the target's parameters exactly or Invoke
            // throws.
            MethodInfo info = AccessTools.Method(T(type), method);
            if (info == null)
                throw new MissingMethodException(type, method);
            return info.Invoke(null, args);
        }

        private static object View
        {
            // Fetched again on every access, so each V or Spot call reads the newest snapshot the
            // client holds.
            get { return Prop("HuntNet", "View"); }
        }

        private static TValue V<TValue>(string field)
        {
            object view = View;
            // With no snapshot yet, callers get default values: false for flags, 0 for counts and
            // null for strings.
            if (view == null)
                return default(TValue);
            return Traverse.Create(view).Field(field).GetValue<TValue>();
        }

        private static Vector3 Spot(string field)
        {
            // Unlike V, this does not guard against a null view. It expects a snapshot to exist
            // already.
            return Of(Traverse.Create(View).Field(field).GetValue());
        }

        /// <summary>
        /// Converts any object carrying float fields x, y and z into a Vector3. A null spot becomes
        /// the origin, which Ready treats as unknown.
        /// </summary>
        private static Vector3 Of(object spot)
        {
            if (spot == null)
                return Vector3.zero;
            Traverse t = Traverse.Create(spot);
            return new Vector3(t.Field("x").GetValue<float>(), t.Field("y").GetValue<float>(), t.Field("z").GetValue<float>());
        }

        private static void Set(ConfigFile cfg, string section, string key, object value)
        {
            ConfigDefinition def = new ConfigDefinition(section, key);
            // Unknown settings are skipped without error, so a renamed key simply leaves that
            // switch untouched.
            if (cfg.ContainsKey(def))
                cfg[def].BoxedValue = value;
        }

        /// <summary>
        /// Polls a condition every 0.25 s of scaled game time until it holds or the limit runs out.
        /// It counts steps rather than reading a clock, so most = 10 allows at most 40 polls. It
        /// never reports which way it ended, so callers test the condition again afterwards.
        /// </summary>
        private static IEnumerator Until(Func<bool> done, float most)
        {
            float waited = 0f;
            while (!done() && waited < most)
            {
                waited += 0.25f;
                yield return new WaitForSeconds(0.25f);
            }
        }

        private static IEnumerator Screen(string name, TestPilot.Check c)
        {
            // Waiting for end of frame makes the capture include the fully rendered frame and its
            // UI.
            yield return new WaitForEndOfFrame();
            string path = Path.Combine(PilotDev5.ShotDir(), name + "_" + TestPilot.Instance.Tag + ".png");
            float brightness = -1f;
            try
            {
                // ScreenCapture is looked up by name, so a build without that module just leaves
                // texture null and falls through to the fallback.
                Type capture = Type.GetType("UnityEngine.ScreenCapture, UnityEngine.ScreenCaptureModule");
                MethodInfo grab = capture != null ? capture.GetMethod("CaptureScreenshotAsTexture", Type.EmptyTypes) : null;
                Texture2D texture = grab != null ? grab.Invoke(null, null) as Texture2D : null;
                if (texture != null)
                {
                    Color32[] pixels = texture.GetPixels32();
                    long sum = 0L;
                    // Samples every 97th pixel. On a 1920x1080 frame that is 2073600 / 97 = 21377,
                    // plus one, giving 21378 samples, which matches the divisor below.
                    for (int i = 0; i < pixels.Length; i += 97)
                        sum += pixels[i].r + pixels[i].g + pixels[i].b;
                    // Average channel sum scaled to 0..1 by 765 (3 x 255). A frame of mid grey 128
                    // gives 384 / 765, about 0.50.
                    brightness = (float)sum / (float)(pixels.Length / 97 + 1) / 765f;
                    // Frames darker than 0.02 are treated as blank and are not written.
                    if (brightness >= 0.02f)
                        File.WriteAllBytes(path, texture.EncodeToPNG());
                    // The captured texture is freed here whether or not it was saved.
                    UnityEngine.Object.Destroy(texture);
                }
            }
            catch (Exception e)
            {
                // A failure leaves brightness at -1, which sends control to the fallback below.
                TestPilot.Log("meginhunt screen shot failed: " + e.Message);
            }

            if (brightness >= 0.02f)
            {
                Shots.Add(path);
                c.Put("shot_" + name, path);
                TestPilot.Log("screenshot " + path + " brightness " + brightness.ToString());
                // Realtime wait, so it still passes while the game is paused.
                yield return new WaitForSecondsRealtime(0.3f);
                yield break;
            }
            // Blank or failed captures fall back to PilotDev5.Shot under the same name.
            yield return PilotDev5.Shot(name, c);
        }

        private static IEnumerator Start(TestPilot t, string tag)
        {
            // Declared outside the lambda so the plugin info stays reachable after the check has
            // run.
            PluginInfo info = null;
            yield return t.Run(S, "Lodge loaded and the Veiðiþing switched on " + tag, new Action<TestPilot.Check>(c =>
            {
                Chainloader.PluginInfos.TryGetValue("cysara.lodge", out info);
                if (!c.Expect(info?.Instance != null, "Lodge not loaded"))
                    return;
                _asm = info.Instance.GetType().Assembly;
                c.Put("version", info.Metadata.Version.ToString());
                ConfigFile cfg = info.Instance.Config;
                // Records each hunt switch's current value and requires it to default to off
                // before the test turns it on.
                foreach (string key in new[] { "Veidithing", "Ullr tablet", "Ullr contracts" })
                {
                    ConfigDefinition def = new ConfigDefinition("Lodge - Veidithing", key);
                    c.Expect(cfg.ContainsKey(def), "no setting " + key);
                    if (cfg.ContainsKey(def))
                    {
                        c.Put("was_" + key, cfg[def].BoxedValue);
                        c.Expect(!(bool)cfg[def].DefaultValue, key + " is not off by default");
                    }
                }
                // Turns on every switch the hunt path needs, from the lodge itself through quests
                // and the tablet portraits.
                Set(cfg, "Lodge", "The Lodge", true);
                Set(cfg, "Lodge - Quests", "Lodge quests", true);
                Set(cfg, "Lodge - Veidithing", "Veidithing", true);
                Set(cfg, "Lodge - Veidithing", "Ullr tablet", true);
                Set(cfg, "Lodge - Veidithing", "Ullr contracts", true);
                Set(cfg, "Lodge - Display", "Tablet portraits", true);
            }));
            // Without the plugin assembly nothing later can resolve, so the readiness step is
            // skipped.
            if (_asm == null)
                yield break;
            yield return t.Run(S, "Lodge ready, admin max, at Ýdalir " + tag, new Func<TestPilot.Check, IEnumerator>(Ready), 120f);
        }

        private static IEnumerator Ready(TestPilot.Check c)
        {
            // The casts here and below expect these properties to exist once the plugin is loaded.
            yield return Until(() => (bool)Prop("LodgeNet", "Ready"), 40f);
            if (!c.Expect((bool)Prop("LodgeNet", "Ready"), "LodgeNet never got ready"))
                yield break;
            // Admin rank is requested by console command, then RankOf is polled until it reports
            // at least 1.
            c.Put("admin_max", TestPilot.Short(PilotMore.Cmd("mpl_admin max"), 300));
            yield return Until(() => Convert.ToInt32(Invoke("Lodge", "RankOf", PilotKit.Me)) >= 1, 20f);
            c.Put("rank", Invoke("Lodge", "RankOf", PilotKit.Me));
            yield return Until(() => (bool)Prop("Ydalir", "Known"), 30f);
            Vector3 hall = (Vector3)Prop("Ydalir", "Where");
            c.Put("hall", hall);
            // Ýdalir must have a real position. Of and an unset value both give the origin, which
            // is rejected.
            if (!c.Expect(hall != Vector3.zero, "Ýdalir is not known"))
                yield break;
            yield return PilotDev5.TeleportNear(hall, c, 10f);
            // God mode keeps the candidate alive through the beast, watch and duel, which the
            // checks do not guard.
            PilotKit.Me.SetGodMode(true);
        }

        private static IEnumerator Suite(TestPilot t)
        {
            // Each stage waits for the server to move into its own stage, so the Run order below
            // must follow the hunt's stage order.
            Shots.Clear();
            yield return Start(t, "");
            if (_asm == null)
                yield break;
            yield return t.Run(S, "a fast thing is called and told to everyone", new Func<TestPilot.Check, IEnumerator>(Muster), 90f);
            yield return t.Run(S, "Skeiðraun: the run by the cairns", new Func<TestPilot.Check, IEnumerator>(RunStage), 240f);
            yield return t.Run(S, "Sporraun: the marked beast", new Func<TestPilot.Check, IEnumerator>(TrackStage), 260f);
            yield return t.Run(S, "Náttvaka: the watch ring", new Func<TestPilot.Check, IEnumerator>(WatchStage), 160f);
            yield return t.Run(S, "Hólmganga: the duel", new Func<TestPilot.Check, IEnumerator>(DuelStage), 260f);
            yield return t.Run(S, "the licence is granted and the card opens", new Func<TestPilot.Check, IEnumerator>(Granted), 90f);
            yield return t.Run(S, "the tablet, the tag, the book and the contracts", new Func<TestPilot.Check, IEnumerator>(Perks), 120f);
            // This check relies on the licence granted earlier: a licensed hunter's sign-up must
            // be refused.
            yield return t.Run(S, "a second thing ends cleanly with nobody signed", new Func<TestPilot.Check, IEnumerator>(Empty), 120f);
            yield return t.Run(S, "shots", new Action<TestPilot.Check>(c =>
            {
                c.Put("shots", string.Join(" | ", Shots.ToArray()));
            }));
            // Null-conditional because the player may be gone by the time the suite ends.
            PilotKit.Me?.SetGodMode(false);
        }

        private static IEnumerator Muster(TestPilot.Check c)
        {
            // Revoking first makes the character unlicensed, so the sign-up below can be accepted.
            c.Put("revoke", TestPilot.Short(PilotMore.Cmd("mpl_thing revoke"), 200));
            yield return new WaitForSeconds(1f);
            c.Put("status_before", TestPilot.Short(PilotMore.Cmd("mpl_thing status"), 200));
            yield return new WaitForSeconds(1f);
            c.Put("fast", TestPilot.Short(PilotMore.Cmd("mpl_thing fast"), 200));
            // A short thing started with "fast" must reach the muster phase within 10 s.
            yield return Until(() => V<string>("phase") == "muster", 10f);
            c.Put("phase", V<string>("phase"));
            if (!c.Expect(V<string>("phase") == "muster", "no muster after mpl_thing fast"))
                yield break;
            yield return new WaitForSeconds(1.5f);
            // A HUD line that is present but empty fails the countdown check.
            string line = (string)Prop("HuntField", "Line");
            c.Put("hud_line", line);
            c.Expect(line.Length > 0, "no countdown line on screen");
            yield return Screen("hunt_muster", c);
            // Opens the warden's talk menu on the hunt view only to photograph it, then closes it
            // before signing.
            Invoke("TalkMenu", "Open", PilotKit.Me.transform);
            Invoke("HuntTalk", "View");
            yield return new WaitForSeconds(0.6f);
            yield return Screen("hunt_warden", c);
            Invoke("TalkMenu", "Close");
            // Asks the server to sign the candidate, then waits for the snapshot to confirm it. If
            // refused, the server's reason is shown.
            Invoke("HuntNet", "Ask", "sign", "");
            yield return Until(() => V<bool>("signed"), 8f);
            c.Expect(V<bool>("signed"), "the sign up was not taken: " + V<string>("why"));
            c.Put("candidates", V<int>("candidates"));
        }

        private static IEnumerator StageIs(string stage, TestPilot.Check c, float most)
        {
            // Also stops early when the thing has ended or the candidate is out, so a failed hunt
            // does not wait the full limit.
            yield return Until(() =>
                (V<string>("phase") == "stage" && V<string>("stage") == stage)
                || V<string>("phase") == ""
                || V<bool>("outed"), most);
            c.Put("phase", V<string>("phase") + "/" + V<string>("stage"));
            c.Put("left", V<float>("left"));
        }

        private static bool Still(TestPilot.Check c, string stage)
        {
            // Being out of the thing takes precedence and reports the server's reason instead of a
            // wrong stage.
            if (V<bool>("outed"))
            {
                c.Fail("out of the thing: " + V<string>("why"));
                return false;
            }
            return c.Expect(V<string>("phase") == "stage" && V<string>("stage") == stage, "stage " + stage + " never started");
        }

        private static IEnumerator RunStage(TestPilot.Check c)
        {
            yield return StageIs("skeid", c, 60f);
            if (!Still(c, "skeid"))
                yield break;
            // Ordered cairns of the run. They are visited in list order.
            IList route = Traverse.Create(View).Field("route").GetValue<IList>();
            c.Put("stops", route.Count);
            for (int i = 0; i < route.Count; i++)
            {
                Vector3 cairn = Of(route[i]);
                yield return PilotDev5.TeleportNear(cairn, c, 2f);
                // The server's count of cairns reached must pass i, meaning cairn i has been
                // counted. For i = 2, have must reach 3.
                yield return Until(() => V<int>("have") > i || V<bool>("passed"), 10f);
                c.Put("have_" + i, V<int>("have"));
                if (i == 0)
                    yield return Screen("hunt_run", c);
            }
            yield return Until(() => V<bool>("passed") || V<string>("stage") != "skeid", 10f);
            // Passing counts, and so does the server having moved on to another stage while the
            // candidate is still in.
            c.Expect(V<bool>("passed") || (V<string>("stage") != "skeid" && !V<bool>("outed")), "the run was not passed");
        }

        private static Character Get(string field)
        {
            // Null until the field character exists on this client.
            return Prop("HuntField", field) as Character;
        }

        private static void Hit(Character body, float share)
        {
            HitData hit = new HitData();
            // Damage is a share of maximum health, at least 1. With 200 health and a share of 0.6
            // each hit deals 120, so two hits kill.
            hit.m_damage.m_damage = Mathf.Max(1f, body.GetMaxHealth() * share);
            hit.m_point = body.transform.position;
            // Setting the player as attacker lets the kill be credited to the candidate.
            hit.SetAttacker(PilotKit.Me);
            body.Damage(hit);
        }

        private static void Face(Vector3 target)
        {
            Vector3 dir = target - PilotKit.Me.transform.position;
            // Flattened so the player only turns about the vertical axis.
            dir.y = 0f;
            // Skips near-zero directions, under about 0.32 m, where LookRotation has no usable
            // forward.
            if (dir.sqrMagnitude > 0.1f)
                PilotKit.Me.transform.rotation = Quaternion.LookRotation(dir);
        }

        private static IEnumerator TrackStage(TestPilot.Check c)
        {
            yield return StageIs("spor", c, 40f);
            if (!Still(c, "spor"))
                yield break;
            Vector3 beastAt = Spot("beast");
            Vector3 area = Spot("area");
            c.Put("beast_at", beastAt);
            // Horizontal gap between the beast and the search area's centre, recorded for
            // inspection only.
            c.Put("area_off", Vector3.Distance(new Vector3(beastAt.x, 0f, beastAt.z), new Vector3(area.x, 0f, area.z)));
            c.Put("prey", V<string>("prey"));
            yield return PilotDev5.TeleportNear(beastAt, c, 12f);
            yield return Until(() => Get("Beast") != null, 20f);
            Character body = Get("Beast");
            if (!c.Expect(body != null, "the marked beast never showed"))
                yield break;
            c.Put("beast", body.name + " level " + body.GetLevel());
            Face(body.transform.position);
            yield return new WaitForSeconds(1.5f);
            yield return Screen("hunt_track", c);
            yield return new WaitForSeconds(3f);
            // Up to six heavy hits, stopping once the beast is dead or gone.
            for (int i = 0; i < 6 && body != null && !body.IsDead(); i++)
            {
                Hit(body, 0.6f);
                yield return new WaitForSeconds(0.5f);
            }
            yield return Until(() => V<bool>("felled"), 10f);
            c.Expect(V<bool>("felled"), "the server never took the kill");
            // After the kill the candidate returns to the home spot, which the stage needs before
            // it can pass.
            yield return PilotDev5.TeleportNear(Spot("home"), c, 4f);
            yield return Until(() => V<bool>("passed") || V<string>("stage") != "spor", 15f);
            c.Expect(V<bool>("passed") || (V<string>("stage") != "spor" && !V<bool>("outed")), "the track was not passed");
        }

        private static IEnumerator WatchStage(TestPilot.Check c)
        {
            yield return StageIs("vaka", c, 40f);
            if (!Still(c, "vaka"))
                yield break;
            Vector3 ring = Spot("ring");
            c.Put("ring", ring);
            // Radius of the watch ring, read directly from the view.
            c.Put("ring_r", Traverse.Create(View).Field("ring").Field("r").GetValue<float>());
            yield return PilotDev5.TeleportNear(ring, c, 3f);
            yield return Until(() => V<bool>("entered"), 10f);
            c.Expect(V<bool>("entered"), "the server never saw the candidate in the ring");
            // Waits inside the ring before the screenshot so the watch has had time to start.
            yield return new WaitForSeconds(14f);
            yield return Screen("hunt_watch", c);
            // The stage ends on its own once the watch is over, so this waits up to 80 s for it to
            // change.
            yield return Until(() => V<string>("stage") != "vaka" || V<bool>("outed"), 80f);
            c.Expect(!V<bool>("outed"), "out during the watch: " + V<string>("why"));
            IList trials = Traverse.Create(View).Field("trials").GetValue<IList>();
            c.Put("trials", trials != null ? trials.Count : -1);
        }

        private static IEnumerator DuelStage(TestPilot.Check c)
        {
            yield return StageIs("holm", c, 40f);
            if (!Still(c, "holm"))
                yield break;
            Vector3 duel = Spot("duel");
            c.Put("duel", duel);
            c.Put("champion", V<string>("champion"));
            yield return new WaitForSeconds(2f);
            // The server may move the candidate into the duel, so any teleport has to finish
            // before the distance is judged.
            yield return Until(() => !PilotKit.Me.IsTeleporting(), 30f);
            // Teleports only when the candidate was not already brought within 30 m.
            if (Vector3.Distance(PilotKit.Me.transform.position, duel) > 30f)
                yield return PilotDev5.TeleportNear(duel, c, 6f);
            yield return Until(() => Get("Champion") != null, 30f);
            Character champ = Get("Champion");
            if (!c.Expect(champ != null, "no champion stepped into the ring"))
                yield break;
            Face(champ.transform.position);
            yield return new WaitForSeconds(2f);
            yield return Screen("hunt_duel", c);
            yield return new WaitForSeconds(2f);
            // Hits of 18 % of maximum health, about six to kill from full, paced 0.8 s apart. The
            // loop stops once the duel is passed or the stage moves on.
            for (int i = 0; i < 12 && !V<bool>("passed") && V<string>("stage") == "holm"; i++)
            {
                if (champ != null && !champ.IsDead())
                    Hit(champ, 0.18f);
                yield return new WaitForSeconds(0.8f);
            }
            yield return Until(() => V<bool>("passed") || V<string>("phase") == "", 15f);
            // The duel also counts as passed when the thing has already ended and the licence is
            // held.
            c.Expect(V<bool>("passed") || (V<string>("phase") == "" && (bool)Prop("HuntNet", "Licensed")), "the duel was not passed");
        }

        private static IEnumerator Granted(TestPilot.Check c)
        {
            yield return Until(() => (bool)Prop("HuntNet", "Licensed"), 30f);
            if (!c.Expect((bool)Prop("HuntNet", "Licensed"), "no licence came back"))
                yield break;
            // The player's own licence record, with its number, name, day and trial list.
            Traverse mine = Traverse.Create(Prop("HuntNet", "Mine"));
            c.Put("number", mine.Field("number").GetValue<int>());
            c.Put("name", mine.Field("name").GetValue<string>());
            c.Put("day", mine.Field("day").GetValue<int>());
            List<string> trials = mine.Field("trials").GetValue<List<string>>();
            c.Put("trials", string.Join(",", trials.ToArray()));
            c.Expect(trials.Count == 4, "the licence does not list four trials");
            // The card is expected to open by itself when the licence is granted.
            yield return Until(() => (bool)Prop("LicenseCard", "IsOpen"), 5f);
            c.Expect((bool)Prop("LicenseCard", "IsOpen"), "the card did not open on the grant");
            c.Put("portrait_rendered", Prop("LicenseCard", "PortraitRendered"));
            yield return new WaitForSeconds(1f);
            yield return Screen("hunt_card", c);
            Invoke("LicenseCard", "Close");
            // Waits for any teleport back and for the thing to end, so Perks starts from an idle
            // state.
            yield return Until(() => !Teleporting() && V<string>("phase") == "", 20f);
        }

        private static bool Teleporting()
        {
            // Null-safe teleport check for use inside wait conditions.
            return PilotKit.Me != null && PilotKit.Me.IsTeleporting();
        }

        private static IEnumerator Perks(TestPilot.Check c)
        {
            Player me = PilotKit.Me;
            ItemDrop.ItemData tablet = (ItemDrop.ItemData)Invoke("LicenseItem", "Own", me);
            if (!c.Expect(tablet != null, "no tablet in the bag"))
                yield break;
            c.Put("tablet", tablet.m_shared.m_name + " for " + tablet.m_crafterName);
            // The tablet must refuse to drop and still be in the inventory afterwards.
            bool dropped = me.DropItem(me.GetInventory(), tablet, 1);
            c.Expect(!dropped && Invoke("LicenseItem", "Own", me) != null, "the tablet could be dropped");
            // Using the tablet must open the licence card.
            Invoke("LicenseItem", "Used", tablet);
            yield return new WaitForSeconds(0.8f);
            c.Expect((bool)Prop("LicenseCard", "IsOpen"), "using the tablet did not open the card");
            Invoke("LicenseCard", "Close");

            string hover = me.GetHoverName();
            c.Put("hover", hover);
            c.Expect(hover.Contains((string)Invoke("LicenseItem", "TagText")), "no licence tag beside the name");
            // The licence number is stored on the player's networked object under MPL_Lic, where
            // other clients can read it.
            ZDO zdo = me.GetComponent<ZNetView>().GetZDO();
            c.Put("zdo_lic", zdo.GetInt("MPL_Lic", 0));
            c.Expect(zdo.GetInt("MPL_Lic", 0) > 0, "the licence number is not stamped for others");

            // Opens the book on its "next" view just for a screenshot.
            Invoke("MeginBook", "Open", "next");
            yield return new WaitForSeconds(0.8f);
            yield return Screen("hunt_book", c);
            Invoke("MeginBook", "Close");

            ConfigFile cfg = Chainloader.PluginInfos["cysara.lodge"].Instance.Config;
            // Turns portraits off to photograph the rune variant of the card, then turns them back
            // on so later checks see the default.
            Set(cfg, "Lodge - Display", "Tablet portraits", false);
            Invoke("LicenseCard", "ShowMine");
            yield return new WaitForSeconds(0.8f);
            c.Put("rune_portrait", !(bool)Prop("LicenseCard", "PortraitRendered"));
            yield return Screen("hunt_card_rune", c);
            Invoke("LicenseCard", "Close");
            Set(cfg, "Lodge - Display", "Tablet portraits", true);

            // Asks the quest board for a fresh list, then counts offers flagged as licensed.
            // Exactly one is expected.
            Invoke("QuestNet", "SendHello", true);
            yield return new WaitForSeconds(3f);
            object board = Prop("QuestNet", "View");
            IList offers = board != null ? Traverse.Create(board).Field("offers").GetValue<IList>() : null;
            int licensed = 0;
            if (offers != null)
            {
                foreach (object offer in offers)
                {
                    if (Traverse.Create(offer).Field("licensed").GetValue<bool>())
                    {
                        licensed++;
                        // If more than one is flagged, only the last job name is recorded.
                        c.Put("licensed_offer", Traverse.Create(offer).Field("job").GetValue<string>());
                    }
                }
            }
            c.Put("offers", offers != null ? offers.Count : -1);
            c.Expect(licensed == 1, "licensed offers on the board: " + licensed);
        }

        private static IEnumerator Empty(TestPilot.Check c)
        {
            // Starts a second thing while the character is already licensed.
            PilotMore.Cmd("mpl_thing fast");
            yield return Until(() => V<string>("phase") == "muster", 10f);
            c.Expect(V<string>("phase") == "muster", "no second muster");
            Invoke("HuntNet", "Ask", "sign", "");
            yield return new WaitForSeconds(2f);
            c.Expect(!V<bool>("signed"), "a licensed hunter could sign up again");
            // With nobody signed, the thing must close on its own within 60 s.
            yield return Until(() => V<string>("phase") == "", 60f);
            c.Expect(V<string>("phase") == "", "the empty thing did not end");
            c.Put("status_after", TestPilot.Short(PilotMore.Cmd("mpl_thing status"), 200));
        }

        private static IEnumerator CardSuite(TestPilot t)
        {
            Shots.Clear();
            // Runs the same setup as the main suite but checks only the card.
            yield return Start(t, "(card)");
            if (_asm == null)
                yield break;
            yield return t.Run(S, "card in every language", new Func<TestPilot.Check, IEnumerator>(Languages), 120f);
            PilotKit.Me?.SetGodMode(false);
        }

        private static IEnumerator Languages(TestPilot.Check c)
        {
            yield return Until(() => (bool)Prop("HuntNet", "Licensed"), 10f);
            // The licence has to come from an earlier meginhunt run on this character.
            if (!c.Expect((bool)Prop("HuntNet", "Licensed"), "this character has no licence, run meginhunt first"))
                yield break;
            // The chosen language is saved so it can be restored after the loop.
            string before = Localization.instance.GetSelectedLanguage();
            foreach (string language in new[] { "English", "Russian", "Spanish", "Portuguese_Brazilian", "Italian" })
            {
                Localization.instance.SetLanguage(language);
                // Gives the language change half a second to apply before the card is built.
                yield return new WaitForSeconds(0.5f);
                Invoke("LicenseCard", "ShowMine");
                yield return new WaitForSeconds(0.8f);
                yield return Screen("hunt_card_" + language, c);
                Invoke("LicenseCard", "Close");
            }
            // Restores the player's chosen language after the five card shots.
            Localization.instance.SetLanguage(before);
            c.Put("shots", string.Join(" | ", Shots.ToArray()));
        }
    }
}
