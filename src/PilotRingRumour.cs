using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Pilot suite for the Lantern Ring rumour. The suite keeps the ring setting,
    /// the Eikthyr global key and the rumour marks, and puts them back afterwards.
    /// Two checks. Ring on: Hugin has to stay silent without the key away from the
    /// Black Forest, speak once Eikthyr's key is set, and the altar has to become
    /// known and pinned on the map, with a Meadows saga stone carrying the ring line.
    /// Ring off: the same key event has to come up empty, with nothing asked,
    /// pinned or said by the stones.
    /// </summary>
    internal static class PilotRingRumour
    {
        private const string S = "ringhint";

        /// <summary>The config section and key of the ring switch, the same ones
        /// sent to the server when it is remote.</summary>
        private const string Section = "0 - Features";
        private const string Key = "Lantern Ring";

        private static readonly AccessTools.FieldRef<Player, HashSet<string>> ShownTutorials = SafeAccess.FieldRef<Player, HashSet<string>>("m_shownTutorials");

        private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> MapPins = SafeAccess.FieldRef<Minimap, List<Minimap.PinData>>("m_pins");

        internal static void Register()
        {
            // Registering again replaces the suite under the same name instead of adding a second
            // one.
            TestPilot.Suites[S] = Suite;
        }

        private static IEnumerator Suite(TestPilot t)
        {
            // Taken before either check changes anything. The checks run in this order, and
            // Restore always runs last.
            var kept = Keep();
            yield return t.Run(S, "hugin points to the ring altar once Eikthyr falls, ring on",
                c => RingOn(c), 240f);
            yield return t.Run(S, "nothing is said or asked with the ring off",
                c => RingOff(c), 150f);
            yield return Restore(kept);
        }

        /// <summary>Read the ring, Eikthyr's key and the character's marks so Restore can put them back.</summary>
        private static Kept Keep()
        {
            var p = PilotKit.Me;
            var kept = new Kept { Ring = LanternRing.On, Fallen = BossTales.Fallen("defeated_eikthyr") };
            if (p != null && p.m_customData != null)
            {
                // TryGetValue leaves the kept value null when the key is absent, and Restore uses
                // that null to mean "there was none".
                p.m_customData.TryGetValue(LanternAltar.Mark(), out kept.Mark);
                p.m_customData.TryGetValue(RingRumour.MarkFor(), out kept.Pinned);
            }
            TestPilot.Log($"ringhint keeps ring {kept.Ring}, eikthyr {kept.Fallen}, altar mark {kept.Mark != null}, pinned {kept.Pinned != null}");
            return kept;
        }

        /// <summary>Ring, Eikthyr and the rumour marks back to how they were, the
        /// pin mark dropped again when there was none before.</summary>
        private static IEnumerator Restore(Kept kept)
        {
            var p = PilotKit.Me;
            // Eikthyr's key is put back before the ring, because SetRing can hold this coroutine
            // for up to 20 s.
            Fallen(kept.Fallen);
            yield return SetRing(kept.Ring, null);
            // Forgets the in-memory rumour state before the stored marks are written back, so only
            // the kept marks remain.
            RingRumour.Reset();
            if (p != null && p.m_customData != null)
            {
                // The altar mark is written back only when one was kept. If there was none, it
                // stays as Fresh left it.
                if (kept.Mark != null) p.m_customData[LanternAltar.Mark()] = kept.Mark;
                if (kept.Pinned != null) p.m_customData[RingRumour.MarkFor()] = kept.Pinned;
                else p.m_customData.Remove(RingRumour.MarkFor());
            }
            TestPilot.Log($"ringhint put back ring {kept.Ring} and eikthyr {kept.Fallen}");
        }

        private static void Fallen(bool on)
        {
            var zs = ZoneSystem.instance;
            // Does nothing without a ZoneSystem or when the key already has the wanted state, so
            // no redundant set or remove goes out.
            if (zs == null || zs.GetGlobalKey("defeated_eikthyr") == on) return;
            if (on) zs.SetGlobalKey("defeated_eikthyr");
            else zs.RemoveGlobalKey("defeated_eikthyr");
        }

        /// <summary>
        /// The feature flag lives on the server, so on a remote server the flip
        /// goes out as the admin set RPC, and the wait gives it up to 20 seconds
        /// to come back around.
        /// </summary>
        private static IEnumerator SetRing(bool on, TestPilot.Check c)
        {
            if (LanternRing.On == on)
            {
                yield break;
            }
            if (!PilotKit.Remote)
            {
                PilotKit.Cfg(Section, Key, on);
                LanternRing.Apply();
            }
            else
            {
                // With no server peer or no routed RPC instance, nothing is sent, and the loop
                // below just runs out its 20 s.
                var peer = ZNet.instance.GetServerPeer();
                if (peer != null && ZRoutedRpc.instance != null)
                {
                    var pkg = new ZPackage();
                    pkg.Write("cysara");
                    pkg.Write(Section);
                    pkg.Write(Key);
                    // The value goes out as the text "true" or "false", not as a bool.
                    pkg.Write(on ? "true" : "false");
                    ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "CysaRa_AdminSet2", pkg);
                }
            }
            // Polls every 0.5 s while the value differs, so at most 40 steps (20 s). It exits as
            // soon as LanternRing.On matches, which also covers a remote answer that arrives late.
            for (float w = 0f; w < 20f && LanternRing.On != on; w += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
            }
            // Restore passes a null check, so nothing is recorded there. A setting that never took
            // shows as " (did not take)" on the value instead of failing.
            c?.Put("ring_set_to", on + (LanternRing.On == on ? "" : " (did not take)"));
        }

        /// <summary>
        /// Clean slate for the rumour: forgotten, unpinned, altar mark and
        /// tutorial gone, so the marked-already branch cannot skip the speech.
        /// </summary>
        private static void Fresh(Player p)
        {
            RingRumour.Reset();
            RingRumour.Unpin(p);
            if (p.m_customData != null) p.m_customData.Remove(LanternAltar.Mark());
            var tutorials = ShownTutorials?.Invoke(p);
            // The field ref can come back null, and then there is no tutorial set to clear.
            if (tutorials == null) return;
            tutorials.Remove("mp_ring_altar");
        }

        /// <summary>The altar's pin on the map, found by its name and position.</summary>
        private static bool PinThere(Vector3 at)
        {
            // Without a minimap or a resolved m_pins field, this counts as "no pin" rather than
            // throwing.
            var pins = Minimap.instance != null && MapPins != null ? MapPins(Minimap.instance) : null;
            if (pins == null) return false;
            var name = Loc.T("lantern_altar_name");
            foreach (var pin in pins)
            {
                // Matches by the localized altar name and within 20 units on the ground plane, so
                // height is ignored.
                if (pin != null && pin.m_name == name && Utils.DistanceXZ(pin.m_pos, at) < 20f) return true;
            }
            return false;
        }

        /// <summary>A Meadows saga stone's prefab name, or empty when there is none.</summary>
        private static string MeadowStone()
        {
            foreach (var stone in Saga.Stones)
            {
                if (stone != null && stone.Biome == Heightmap.Biome.Meadows)
                {
                    // The stone name is built from the first Meadows entry found, always with the
                    // "_0" suffix.
                    return "MP_Saga_" + stone.Prefab + "_0";
                }
            }
            // An empty name is still handed to StoneLine, and in the ring-on check an empty line
            // fails it.
            return "";
        }

        /// <summary>
        /// Ring on. Away from the Black Forest, Eikthyr's key is taken away first
        /// and Hugin has to stay silent; in or near the forest that half is left
        /// out and noted rather than failed. Then Eikthyr's key is set again, has
        /// to come back from the server, Hugin has to speak for Eikthyr, and the
        /// altar has to become known and pinned on the map.
        /// </summary>
        private static IEnumerator RingOn(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            c.Put("server", PilotKit.Remote ? "remote" : "local");
            yield return SetRing(true, c);
            if (!LanternRing.On)
            {
                c.Skip("the Lantern Ring would not turn on" + (PilotKit.Remote ? ", the test character needs to be an admin on the server" : ""));
                yield break;
            }
            // Clears the marks and tutorial first, otherwise an earlier run's marked-already state
            // lets Hugin skip the speech.
            Fresh(p);
            // Being near the forest can trigger Hugin on its own, so it decides both the silence
            // half and the reason check below.
            bool forest = RingRumour.Forest(p.transform.position);
            c.Put("standing_near_black_forest", forest);
            if (!forest)
            {
                // Without the key and away from the forest, 16 seconds have to pass in silence.
                Fallen(false);
                // Checked once, after the full 16 s, not polled.
                yield return new WaitForSeconds(16f);
                c.Put("told_before_eikthyr", RingRumour.Told);
                c.Expect(!RingRumour.Told, "Hugin spoke before Eikthyr fell and away from the Black Forest");
            }
            else
            {
                c.Note("standing in or near the Black Forest, so the no key half is left out; the forest counts on its own");
            }

            // The key goes back on and has to come back from the server within 30 seconds.
            Fallen(true);
            float wait = 0f;
            while (wait < 30f && !BossTales.Fallen("defeated_eikthyr"))
            {
                yield return new WaitForSeconds(0.5f);
                wait += 0.5f;
            }
            c.Put("eikthyr_key", BossTales.Fallen("defeated_eikthyr"));
            // Without the key back, the speech and pin checks cannot mean anything, so the check
            // stops here.
            if (!c.Expect(BossTales.Fallen("defeated_eikthyr"), "defeated_eikthyr did not come back from the server"))
            {
                yield break;
            }

            // Hugin then has up to 60 seconds to speak.
            wait = 0f;
            while (wait < 60f && !RingRumour.Told)
            {
                yield return new WaitForSeconds(1f);
                wait += 1f;
            }
            c.Put("told", RingRumour.Told);
            c.Put("why", RingRumour.Why);
            c.Expect(RingRumour.Told, "Hugin said nothing after Eikthyr fell with the ring on");
            // Near the forest, any reason is accepted. Otherwise the reason has to be exactly
            // "eikthyr".
            c.Expect(forest || RingRumour.Why == "eikthyr", "the tip fired for " + RingRumour.Why + " instead of Eikthyr");

            // The server has up to 120 seconds to send where the altar is and for it to be pinned.
            wait = 0f;
            // Waits for both known and pinned. The fixed waits in this check add up to 16 + 30 +
            // 60 + 120 = 226 s, plus up to 20 s in SetRing.
            while (wait < 120f && (!RingRumour.Known || !RingRumour.Pinned))
            {
                yield return new WaitForSeconds(1f);
                wait += 1f;
            }
            c.Put("server_answered", RingRumour.Answered);
            c.Put("altar_known", RingRumour.Known);
            c.Put("altar_at", Mathf.RoundToInt(RingRumour.Altar.x) + "," + Mathf.RoundToInt(RingRumour.Altar.z));
            c.Put("pinned", RingRumour.Pinned);
            // Short-circuits, so no pin search runs at the zero position of an unknown altar.
            c.Put("pin_on_map", RingRumour.Known && PinThere(RingRumour.Altar));
            c.Put("tip_seen", p.HaveSeenTutorial("mp_ring_altar"));
            // The pin is only checked once the altar position is known. An unknown altar gives one
            // failure, not two.
            if (c.Expect(RingRumour.Known, "the server never told this client where the ring altar is"))
            {
                c.Expect(PinThere(RingRumour.Altar), "no ring altar pin on the map at the altar");
            }

            // With the ring on, a Meadows saga stone has to carry the ring line.
            string line = RingRumour.StoneLine(p.transform.position, MeadowStone());
            c.Put("stone_line", TestPilot.Short(line.Trim(), 300));
            c.Expect(line.Length > 0, "a Meadows saga stone carries no ring line with the ring on");
        }

        /// <summary>
        /// Ring off. Eikthyr's key is set with the ring off, and after 45 seconds
        /// Hugin has to have said nothing, the server must not have been asked,
        /// nothing may be pinned, and a Meadows saga stone has to carry no ring line.
        /// </summary>
        private static IEnumerator RingOff(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            c.Put("server", PilotKit.Remote ? "remote" : "local");
            yield return SetRing(false, c);
            if (LanternRing.On)
            {
                c.Skip("the Lantern Ring would not turn off" + (PilotKit.Remote ? ", the test character needs to be an admin on the server" : ""));
                yield break;
            }
            Fresh(p);
            Fallen(true);
            // A fixed 45 s wait. Together with up to 20 s in SetRing, that fits well inside the
            // 150 s limit.
            yield return new WaitForSeconds(45f);
            c.Put("eikthyr_key", BossTales.Fallen("defeated_eikthyr"));
            c.Put("told", RingRumour.Told);
            c.Put("asked_server", RingRumour.Answered);
            c.Put("pin_on_map", RingRumour.Pinned);
            c.Expect(!RingRumour.Told, "Hugin spoke about the ring altar with the ring off");
            // Answered is read as "the server was asked", so any answer at all fails this.
            c.Expect(!RingRumour.Answered && !RingRumour.Pinned, "the altar was asked for or pinned with the ring off");
            string line = RingRumour.StoneLine(p.transform.position, MeadowStone());
            c.Put("stone_line", TestPilot.Short(line.Trim(), 300));
            c.Expect(line.Length == 0, "a saga stone still carries the ring line with the ring off");
        }

        /// <summary>What the suite found before it ran, for Restore.</summary>
        private sealed class Kept
        {
            public bool Ring;
            public bool Fallen;
            public string Mark;
            public string Pinned;
        }
    }
}
