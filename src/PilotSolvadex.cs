/*
 * Runs an in-game check suite over the armoury kits: for each chosen kit it readies the character,
 * equips the four pieces at full growth, checks their set, armour, classes and tier bonuses, and
 * takes plain, sunlit and meadow pictures whose light readings are held to the kit's lines. It
 * then drives each beat of Phases through Drive while a separate Watch coroutine compares the
 * Probes counters with their start values and pictures each power at its peak. The two coordinate
 * through the Peak flags and the shared _foe, _snapping and _again fields. Every wanted probe must
 * rise by the kit's end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>Dev test suite: puts each of the seventeen armoury sets on the character at full growth,
    /// checks the armour, the set classes and bonuses, takes pictures in the sun and in the meadow,
    /// and drives the combat beats so every set power fires the game's way, pictured as a player sees it.
    /// MP_SOLVADEX=tag[,tag] runs only those kits. Dev only.</summary>
    internal static class PilotSolvadex
    {
        /// <summary>
        /// Key the suite is put under in TestPilot.Suites, and the group name every kit check is
        /// run under.
        /// </summary>
        private const string S = "solvadex";
        /// <summary>
        /// Prefab given and equipped before the combat beats, so the hit and secondary swings use a
        /// real weapon; Slay also reads its skill type when it is held.
        /// </summary>
        private const string Sword = "SwordIron";
        /// <summary>
        /// Prefab of the legendary whose full bar the bar beat fires at the foe; a fresh copy is
        /// given each time that beat is driven.
        /// </summary>
        private const string BarSource = "MP_Legend_UlfrinnsFang";
        /// <summary>
        /// Shield prefab equipped with the sword before the combat beats.
        /// </summary>
        private const string Shield = "ShieldBronzeBuckler";

        /// <summary>The beats each kit is driven through, in order.</summary>
        private static readonly string[] Phases = { "hit", "secondary", "block", "dodge", "hurt", "low", "kill", "hold", "bar" };

        private static readonly Kit[] Kits = {
            new Kit{ Tag = "ulfhednar", Set = "ulfhednar", Wear = Legend("AllarixUlfhednar"), Armour = 132,
                Classes = new[]{ "pack_embers", "ulfhedinn_fury" }, Shows = new[]{ "kill" } },
            new Kit{ Tag = "alfodr",    Set = "alfodr",    Wear = Legend("OdinsAlfodr"),     Armour = 144,
                Classes = new[]{ "runatal", "hlidskjalf" }, Fires = new[]{ "fx@kill" }, Shows = new[]{ "kill" } },
            new Kit{ Tag = "skollhati", Set = "skollhati", Wear = Legend("DalrotiaSkollHati"), Armour = 144,
                Classes = new[]{ "twin_fangs", "sky_swallowed" }, Fires = new[]{ "swallow@kill", "wave:sky_swallowed_fire@kill", "wave:sky_swallowed_frost@kill" }, Shows = new[]{ "kill" } },
            new Kit{ Tag = "jardvordr", Set = "jardvordr", Wear = Legend("ZalrerexJardvordr"), Armour = 156,
                Classes = new[]{ "rootbind", "heart_of_jord", "ground_surge" }, Fires = new[]{ "volley@hit", "fx@secondary", "surge@hold" }, Shows = new[]{ "hit", "hold" } },
            new Kit{ Tag = "sparkleguard", Set = "sparkleguard", Wear = Legend("MelbelioSparkleguard"), Armour = 144,
                Classes = new[]{ "ponies_of_doom", "laugh_it_off" }, Fires = new[]{ "fx@kill" }, Shows = new[]{ "kill" } },
            new Kit{ Tag = "regalia",   Set = "regalia",   Wear = Legend("AdminRegalia"),    Armour = 144 },
            new Kit{ Tag = "drekarbrynja", Set = "drekarbrynja", Wear = Gear(2), Armour = 156,
                Fires = new[]{ "fx@secondary", "vault@hold", "cast:drekarbrynja_set4@dodge" }, Shows = new[]{ "secondary", "hold" } },
            new Kit{ Tag = "dalretor",  Set = "dalretor_set",    Wear = Gear(3), Armour = 144,
                Fires = new[]{ "bar@bar", "dive@bar" }, Shows = new[]{ "bar" } },
            new Kit{ Tag = "husfreyja", Set = "telroria_set", Wear = Gear(4), Armour = 112,
                Fires = new[]{ "vault@hold", "wave:wyrmfall@hold" }, Shows = new[]{ "hold" },
                CapeLine = 0.09f, CapeWhy = "its back is a black dress with white apron straps, a white bow and white lace, white by design, while a glare would turn the whole cape white", KitLine = 0.12f, KitWhy = "its front is a white apron with white lace on a black dress, white by design, while a glare would turn the whole kit white" },
            new Kit{ Tag = "moonfang",  Set = "quariza_set",        Wear = Gear(20), Armour = 132,
                Fires = new[]{ "trance@any" }, Shows = new[]{ "kill" } },
            new Kit{ Tag = "fjadrormr",  Set = "ixreren_set",      Wear = Gear(7), Armour = 132,
                Fires = new[]{ "cast:ixreren_set_set2@hit", "cast:ixreren_set_set4@bar" }, Shows = new[]{ "bar" } },
            new Kit{ Tag = "aptrganga",  Set = "aptrganga_set",      Wear = Gear(6),  Armour = 112,
                Fires = new[]{ "cast:aptrganga_set_set4@kill", "cast:aptrganga_set_set4@bar" }, Shows = new[]{ "kill", "bar" } },
            new Kit{ Tag = "hrimkonungr", Set = "hrimkonungr_set",   Wear = Gear(9),  Armour = 150,
                Fires = new[]{ "volley@hit", "nova@low", "wave:ashen_wings@low" }, Shows = new[]{ "hit", "low" } },
            new Kit{ Tag = "meykonungr",  Set = "meykonungr_dawn",    Wear = Gear(10), Armour = 156,
                Fires = new[]{ "dawn@block", "wave:baldrs_light@block" }, Shows = new[]{ "block" } },
            new Kit{ Tag = "exalted",   Set = "nightgod_exalted_set", Wear = Gear(13), Armour = 40,
                Fires = new[]{ "cast:nightgod_exalted_set_set4@dodge", "cast:nightgod_exalted_chest@dodge" }, Shows = new[]{ "dodge" } },
            new Kit{ Tag = "hrimstjarna", Set = "branetra_hrimstjarna",  Wear = Gear(5),  Armour = 132,
                Fires = new[]{ "cast:branetra_hrimstjarna_set4@bar", "cast:branetra_hrimstjarna_set4@hurt" }, Shows = new[]{ "bar" },
                Later = new[]{ "cast:branetra_hrimstjarna_set4@bar" } },
            new Kit{ Tag = "skjaldmey",   Set = "skjaldmey",            Wear = Gear(8),  Armour = 144,
                Fires = new[]{ "cast:skjaldmey_set4@dodge", "volley@kill" }, Shows = new[]{ "dodge", "kill" } },
        };
        /// <summary>
        /// Default near white lines for the cape and the whole kit; the Kit defaults carry the same
        /// values, and a kit may set its own line with a reason in CapeWhy or KitWhy. KitGate is
        /// also the pause before each kill in the kill beat.
        /// </summary>
        internal const float CapeGate = 0.06f, KitGate = 0.10f;
        /// <summary>Where the character stands for the sunlit pictures and for the meadow pictures.</summary>
        private static readonly Vector3 SunSpot = new(420f, 39f, 303f);
        /// <summary>
        /// Both spots are reached in Stand; only the sun spot is searched for a sunnier stand.
        /// </summary>
        private static readonly Vector3 MeadowSpot = new(-132f, 36f, -21f);
        /// <summary>How far the shaded light may sit from the unshaded light.</summary>
        internal const float LookSlack = 0.15f;
        /// <summary>The smallest colour difference allowed between the shaded and unshaded cape.</summary>
        private const int TintFloor = 8;
        /// <summary>How far off the sun line, in degrees, the tester may face.</summary>
        private const float TurnSlack = 25f;

        internal static void Register()
        {
            TestPilot.Suites[S] = Suite;
        }

        /// <summary>
        /// Runs the chosen kits one by one, each as its own check with a 600 second limit, then the
        /// weapon checks with the same pick, then Restore, and finally puts the legendary effects
        /// setting back.
        /// </summary>
        private static IEnumerator Suite(TestPilot t)
        {
            // The detailed log is turned on, when that setting exists, before any kit runs.
            if (Plugin.DetailedLog != null) Plugin.DetailedLog.Value = true;
            var only = Environment.GetEnvironmentVariable("MP_SOLVADEX") ?? "";
            // The effects level is read before MP_FXLEVEL may change it, so the end of the suite
            // can put it back; when nothing is read, "Full" is put back instead.
            var was = PilotKit.CfgGet("6 - World", "Legendary effects");
            var level = (Environment.GetEnvironmentVariable("MP_FXLEVEL") ?? "").Trim();
            // MP_FXLEVEL applies only when, after trimming, it equals one of LegendFx.Levels
            // exactly; an unknown or empty value leaves the level as it was.
            if (Array.IndexOf(LegendFx.Levels, level) >= 0) PilotKit.Cfg("6 - World", "Legendary effects", level);
            // MP_SOLVADEX is split on commas, empty pieces dropped, each trimmed and lower-cased:
            // "Ulfhednar, moonfang," gives {ulfhednar, moonfang}. An unset or empty variable gives
            // an empty set, which runs every kit.
            var pick = new HashSet<string>(only.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim().ToLowerInvariant()));
            foreach (var kit in Kits)
            {
                // Kit tags are all lower case, so the lower-cased pick matches them directly.
                if (pick.Count > 0 && !pick.Contains(kit.Tag)) continue;
                // The lambda below captures this local, so each check runs the kit it was started
                // for.
                var one = kit;
                yield return t.Run(S, one.Tag + " worn at full growth: armour, set powers fired the game's way, pictures",
                    c => One(c, one), 600f);
            }
            // The weapon checks are handed the same pick.
            yield return PilotKitWeapons1120.Run(t, pick);
            // Restore runs as its own check after all kits and the weapon checks, with a 30 second
            // limit.
            yield return t.Run(S, "put the character back", c => Restore(c), 30f);
            PilotKit.Cfg("6 - World", "Legendary effects", was ?? "Full");
        }

        /// <summary>The character on land, in god mode, bare, with clear ground and clear weather around it.</summary>
        private static IEnumerator Ready(TestPilot.Check c)
        {
            // OnLand comes first, so god mode, clearing and weather below act where the character
            // stands on ground.
            yield return PilotDev5.OnLand(c);
            var player = PilotKit.Me;
            player.SetGodMode(true);
            // Starting bare with an empty bag means the armour and classes read later come only
            // from the kit's own pieces.
            player.UnequipAllItems();
            PilotKit.ClearBag();
            // Clutter is cleared within 30 m and growth within 20 m, so the pictures and the fight
            // start on open ground.
            PilotDev5.ClearAround(player.transform.position, 30f, player);
            PilotDev5.ClearGrowth(player.transform.position, 20f);
            // Weather is forced to Clear only when an EnvMan instance exists.
            if (EnvMan.instance != null) EnvMan.instance.SetForceEnvironment("Clear");
            PilotSoak.Golden();
            // Two seconds to settle before the first piece is given.
            yield return new WaitForSeconds(2f);
        }

        /// <summary>Where the character stood for a set of pictures and how much sun reached it there.</summary>
        private sealed class Stood
        {
            /// <summary>
            /// Filled by PilotKitMeter.SunOpen in Stand; when false, Full writes Why into a note
            /// and skips the near white check.
            /// </summary>
            internal bool Open;
            /// <summary>
            /// The sun line found in Stand; Views faces the front along it and the back against it.
            /// </summary>
            internal Vector3 Way = Vector3.forward;
            /// <summary>
            /// -1 means no reading yet; Stand overwrites it with the last probe's share.
            /// </summary>
            internal float Sun = -1f;
            /// <summary>Why the sky is not open to the sun here.</summary>
            internal string Why = "";
        }

        /// <summary>
        /// What one aimed picture yielded: the final angle off the wanted way, and the meter
        /// readings of that shot.
        /// </summary>
        private sealed class Aim
        {
            /// <summary>
            /// Starts at the widest possible angle, so an aim that was never measured fails the
            /// TurnSlack test in Gate.
            /// </summary>
            internal float Off = 180f;
            /// <summary>
            /// Filled by PilotKitMeter.Shot; its Sun, Daylight, Kit and Cape readings feed Full,
            /// Gate and Keep.
            /// </summary>
            internal readonly PilotKitMeter.Taken Shot = new();
        }

        /// <summary>
        /// Handshake between a driven beat and the Watch coroutine picturing it.
        /// </summary>
        private sealed class Peak
        {
            /// <summary>
            /// Set by the driver once Drive has returned; Watch then stops as soon as no risen
            /// probe is left to picture.
            /// </summary>
            internal bool Done;
            /// <summary>
            /// Set by Watch when it ends; the driver waits up to 8 unscaled seconds for it before
            /// moving on.
            /// </summary>
            internal bool Over;
        }

        /// <summary>The sun pictures and then the meadow pictures of the worn set.</summary>
        private static IEnumerator Lit(TestPilot.Check c, Kit kit, Player p)
        {
            // The sun stand searches up to three spots and its views skip the shaded against
            // unshaded comparison, which only the meadow views make.
            var sun = new Stood();
            yield return Stand(c, kit, p, SunSpot, "lit", true, sun);
            yield return Views(c, kit, p, "lit", sun, false);
            PilotKitLook.Glows(kit.Tag + "_litback", p);
            // Unlit returns the materials it changed, so Relit can restore exactly those after the
            // picture; their count is recorded.
            var was = PilotKitLook.Unlit(p);
            c.Put(kit.Tag + "_unlit_materials", was.Count);
            yield return PilotKitMeter.Shot(c, "k1119_" + kit.Tag + "_litback_noglow", p, 180f, new PilotKitMeter.Taken(), 2.1f, LookSlack, 1f, true, false, false);
            PilotKitLook.Relit(was);
            // The look tries run only when MP_KITLOOK_AB is exactly "1", at the sun stand and
            // along its sun line.
            if (Environment.GetEnvironmentVariable("MP_KITLOOK_AB") == "1")
                yield return Tries(c, kit, p, sun.Way);
            var meadow = new Stood();
            // The meadow stand is taken where it falls: one probe, no move.
            yield return Stand(c, kit, p, MeadowSpot, "meadow", false, meadow);
            yield return Views(c, kit, p, "meadow", meadow, true);
            PilotKitLook.Glows(kit.Tag + "_meadowback", p);
        }

        /// <summary>Takes the character to a spot and measures the sun share there, moving on up to twice when searching for sun.</summary>
        private static IEnumerator Stand(TestPilot.Check c, Kit kit, Player p, Vector3 spot, string view, bool search, Stood into)
        {
            // After the teleport, clutter and growth are cleared again, since Ready only cleared
            // around the old spot.
            yield return PilotDev5.TeleportNear(spot, c, 0f);
            PilotDev5.ClearAround(p.transform.position, 30f, p);
            PilotDev5.ClearGrowth(p.transform.position, 20f);
            // One second to settle before the sun line is read.
            yield return new WaitForSeconds(1f);
            var way = PilotKitMeter.SunWay();
            var sun = -1f;
            // search gives three rounds, two of them able to move on; without it one probe
            // decides.
            var rounds = search ? 3 : 1;
            for (var round = 0; round < rounds; round++)
            {
                // Each probe turns the character against the sun line and reads the sun share from
                // a picture at a 180 degree turn.
                yield return Turn(c, p, -way, kit.Tag + "_" + view + "_sunprobe", new Aim());
                var seen = new PilotKitMeter.Taken();
                yield return PilotKitMeter.Shot(c, "k1119_" + kit.Tag + "_" + view + "_sunprobe" + round, p, 180f, seen, 2.1f, LookSlack, 1f, false, true, false);
                sun = seen.Sun;
                // Stops on the first share of 0.3 or more, or on the last round; shares 0.1 then
                // 0.4 stop after one move, keeping 0.4.
                if (sun >= 0.3f || round == rounds - 1) break;
                var moved = new PilotKitMeter.Moved();
                yield return PilotKitMeter.Move(c, p, kit.Tag, round, moved);
                // When Move could not move, the search ends rather than probing the same spot
                // again.
                if (!moved.Done) break;
                // After a move the sun line is read afresh for the new position.
                way = PilotKitMeter.SunWay();
            }
            // into keeps the last probe's share and the sun line of the final spot.
            into.Way = way;
            into.Sun = sun;
            // SunOpen is judged at the final position and fills Why when the sky is not open.
            into.Open = PilotKitMeter.SunOpen(p.transform.position, out into.Why);
            c.Put(kit.Tag + "_" + view + "_sun_share", sun.ToString("0.00", CultureInfo.InvariantCulture));
            c.Put(kit.Tag + "_" + view + "_stood", p.transform.position.ToString("F0"));
            c.Put(kit.Tag + "_" + view + "_sun_open", into.Open ? "open" : into.Why);
            // Under 0.3 the pictures are still taken; a note records that they stand in shade.
            if (sun < 0.3f)
                c.Note(kit.Tag + "_" + view + ": the sun gives " + PilotKitMeter.Pct(Mathf.Max(0f, sun)) +
                    " of the light on the kit here (" + p.transform.position.ToString("F0") + "), so these pictures stand in shade");
        }

        /// <summary>The front and the back of the worn set, each beside its unshaded look when the daylight shade follows its maps.</summary>
        private static IEnumerator Views(TestPilot.Check c, Kit kit, Player p, string view, Stood stood, bool keep)
        {
            // follows counts the kit materials whose daylight shade follows their maps; the
            // unshaded comparison pictures are taken only when it is above zero.
            var follows = ArmourShade.Following(PilotKitMeter.KitMaterials(p));
            c.Put(kit.Tag + "_daylit_maps", follows);
            // Held stays set through every picture here; the finally releases it and clears Plain
            // when the views end or throw.
            ArmourShade.Held = true;
            try
            {
                var front = new Aim();
                // The front faces along the sun line at turn 0; the back below faces against it at
                // turn 180.
                yield return Aimed(c, kit, p, stood.Way, view + "front", 0f, front);
                // The front judges the whole kit's reading, the back only the cape's.
                Full(c, kit, view + "front", "armour", front, front.Shot.Kit, kit.KitLine, kit.KitWhy, stood);
                if (follows > 0)
                {
                    var plain = new PilotKitMeter.Taken();
                    yield return Plain(c, kit, p, view + "front_noshade", 0f, plain);
                    // keep is true only for the meadow views, so shaded against unshaded is judged
                    // there and only pictured in the sun.
                    if (keep)
                    {
                        // Two pairs per side: the part's reading and its shade reading, each
                        // against the same unshaded picture.
                        Keep(c, kit, view + "front", "armour", front.Shot.KitIn, plain.KitIn, false, kit.KitLine);
                        Keep(c, kit, view + "front_shade", "armour", front.Shot.ShadeKit, plain.ShadeKit, false, kit.KitLine);
                    }
                }
                var back = new Aim();
                yield return Aimed(c, kit, p, -stood.Way, view + "back", 180f, back);
                Full(c, kit, view + "back", "cape", back, back.Shot.Cape, kit.CapeLine, kit.CapeWhy, stood);
                if (follows > 0)
                {
                    var plain = new PilotKitMeter.Taken();
                    yield return Plain(c, kit, p, view + "back_noshade", 180f, plain);
                    if (keep)
                    {
                        Keep(c, kit, view + "back", "cape", back.Shot.CapeIn, plain.CapeIn, true, kit.CapeLine);
                        Keep(c, kit, view + "back_shade", "cape", back.Shot.ShadeCape, plain.ShadeCape, true, kit.CapeLine);
                    }
                }
            }
            finally
            {
                ArmourShade.Plain = false;
                ArmourShade.Held = false;
            }
        }

        /// <summary>A picture with the daylight shade off, the shade refreshed afterwards.</summary>
        private static IEnumerator Plain(TestPilot.Check c, Kit kit, Player p, string view, float turn, PilotKitMeter.Taken into)
        {
            // The daylight shade is turned off for this one picture; the finally clears it and
            // refreshes the shade so the next picture is shaded again.
            ArmourShade.Plain = true;
            try
            {
                yield return PilotKitMeter.Shot(c, "k1119_" + kit.Tag + "_" + view, p, turn, into, 2.1f, LookSlack, 1f, true, false, true);
            }
            finally
            {
                ArmourShade.Plain = false;
                ArmourShade.Refresh();
            }
        }

        /// <summary>The daylight reading, and the near white line when the sun is open.</summary>
        private static void Full(TestPilot.Check c, Kit kit, string view, string part, Aim aim, PilotKitMeter.Reading r, float most, string why, Stood stood)
        {
            // The daylight value is recorded even when the near white check is skipped.
            c.Put(kit.Tag + "_" + view + "_daylight", aim.Shot.Daylight.ToString("0.00", CultureInfo.InvariantCulture));
            // With the sky not open the light is meadow light, so only a note with the near white
            // share is written and Gate is not run.
            if (!stood.Open)
            {
                c.Note(kit.Tag + "_" + view + ": " + stood.Why + ", so this is meadow light and not full sun, and the " + part +
                    " near white line was not checked (near white " + PilotKitMeter.Pct(r.NearWhite) + ")");
                return;
            }
            Gate(c, kit, view, part, aim, r, most, why);
        }

        /// <summary>The shaded look beside its unshaded look: the cape keeps its light and colour, the armour is not made duller.</summary>
        private static void Keep(TestPilot.Check c, Kit kit, string view, string part, PilotKitMeter.Reading now, PilotKitMeter.Reading plain, bool cape, float glare)
        {
            var tag = kit.Tag + "_" + view;
            // Both readings need at least 400 pixels of the part; otherwise only a note is
            // written.
            if (now.Count < 400 || plain.Count < 400)
            {
                c.Note(tag + ": the " + part + " covers too few pixels (" + now.Count + " and " + plain.Count + ") to set beside its unshaded look");
                return;
            }
            // ratio is shaded light over unshaded, with an unshaded value of 0 taken as no change;
            // 170 of 200 gives 0.85.
            var ratio = plain.Value > 0 ? (float)now.Value / plain.Value : 1f;
            // Colour slack is 15% of the unshaded tint, never under TintFloor: a tint of 40 gives
            // 6, raised to 8; a tint of 100 gives 15.
            var tintSlack = Mathf.Max(TintFloor, Mathf.RoundToInt(plain.Tint * LookSlack));
            c.Put(tag + "_" + part + "_light", now.Value + " of " + plain.Value + " unshaded (" + PilotKitMeter.Pct(ratio) + ")");
            c.Put(tag + "_" + part + "_colour", now.Tint + " of " + plain.Tint + " unshaded");
            // An unshaded part over the kit's near white line is itself a glare, so nothing is
            // expected of the comparison, though light and colour were already recorded.
            if (plain.NearWhite > glare)
            {
                c.Note(tag + ": unshaded the " + part + " is " + PilotKitMeter.Pct(plain.NearWhite) + " near white here, a glare itself, so it is no reference for the shaded look");
                return;
            }
            // The cape must stay within LookSlack either way, brighter counting like darker: 170
            // of 200 is 0.15 off and passes, 168 of 200 is 0.16 off and fails.
            if (cape)
            {
                c.Expect(Mathf.Abs(1f - ratio) <= LookSlack, tag + ": the cape's median light is " + now.Value + " against " + plain.Value +
                    " unshaded, " + PilotKitMeter.Pct(Mathf.Abs(1f - ratio)) + " away, over the " + PilotKitMeter.Pct(LookSlack) +
                    " line, so the daylight shade makes it dull here");
                c.Expect(Mathf.Abs(now.Tint - plain.Tint) <= tintSlack, tag + ": the cape's colour (its redness on a red cape) is " + now.Tint +
                    " against " + plain.Tint + " unshaded, more than " + tintSlack + " apart, so the daylight shade changes its colour here");
                return;
            }
            // The armour fails only when darker: a ratio of 0.85 or more passes, and any
            // brightening passes too.
            c.Expect(ratio >= 0.85f, tag + ": the armour's median light is " + now.Value + " against " + plain.Value + " unshaded, " +
                PilotKitMeter.Pct(1f - ratio) + " darker, over the " + PilotKitMeter.Pct(LookSlack) + " line, so the daylight shade makes it dull here");
        }

        /// <summary>The near white line, checked only in enough sun, facing the sun line, with enough of the part in the picture.</summary>
        private static void Gate(TestPilot.Check c, Kit kit, string view, string part, Aim aim, PilotKitMeter.Reading r, float most, string why)
        {
            var tag = kit.Tag + "_" + view;
            // A kit with its own reason gets a note naming its line, written before any of the
            // skips below.
            if (why.Length > 0)
                c.Note(tag + ": the " + part + " line is " + PilotKitMeter.Pct(most) + " for this kit because " + why);
            // Each skip below writes a note instead of an expectation: too little sun on this
            // shot, a facing more than TurnSlack off, or fewer than 400 pixels of the part.
            if (aim.Shot.Sun < 0.3f)
            {
                c.Note(tag + ": the sun gives only " + PilotKitMeter.Pct(Mathf.Max(0f, aim.Shot.Sun)) + " of the light on the kit here, so the " + part + " brightness line was not checked");
                return;
            }
            if (aim.Off > TurnSlack)
            {
                c.Note(tag + ": the tester faced " + aim.Off.ToString("F0", CultureInfo.InvariantCulture) + " degrees off the sun line, so the " + part + " brightness line was not checked");
                return;
            }
            if (r.Count < 400)
            {
                c.Note(tag + ": the " + part + " covers only " + r.Count + " pixels of the meter picture, too few to judge");
                return;
            }
            c.Put(tag + "_" + part + "_near_white", PilotKitMeter.Pct(r.NearWhite));
            // Fails when the near white share is over the line; with the default cape line of
            // 0.06, a 7% share fails and 6% passes.
            c.Expect(r.NearWhite <= most, tag + ": in full low sun the " + part + " is " + PilotKitMeter.Pct(r.NearWhite) +
                " near white (all three colours 200 or more), over the " + PilotKitMeter.Pct(most) + " line, so it reads as a glowing sheet");
        }

        /// <summary>Turns the character along the way, takes the picture and reads the angle back, trying twice.</summary>
        private static IEnumerator Aimed(TestPilot.Check c, Kit kit, Player p, Vector3 way, string view, float turn, Aim aim)
        {
            var name = kit.Tag + "_" + view;
            // Up to two passes of turning and shooting; the loop ends early once the shot's facing
            // is within TurnSlack, else the last pass's angle stays in aim.Off and a note follows.
            for (var pass = 0; pass < 2; pass++)
            {
                yield return Turn(c, p, way, name, aim);
                yield return PilotKitMeter.Shot(c, "k1119_" + name, p, turn, aim.Shot, 2.1f, LookSlack, 1f, true, true, true);
                // The angle is measured after the shot instead of taken from Turn, so any drift
                // during the picture counts.
                aim.Off = Off(p, way);
                c.Put(name + "_shot_off", aim.Off.ToString("F0", CultureInfo.InvariantCulture));
                if (aim.Off <= TurnSlack) yield break;
            }
            c.Note(name + ": the tester faces " + aim.Off.ToString("F0", CultureInfo.InvariantCulture) +
                " degrees away from the sun line, so this lit picture is not lit the way it should be");
        }

        private static float Off(Player p, Vector3 way)
        {
            // The facing is flattened onto the ground plane before the angle is taken, so a tilted
            // body does not count; the result runs from 0 to 180 degrees.
            return Vector3.Angle(Vector3.ProjectOnPlane(p.transform.forward, Vector3.up), way);
        }

        /// <summary>Faces the character and its aim along the way and stills its body there.</summary>
        private static void Point(Player p, Vector3 way)
        {
            // Turns both body and aim, then clears spin and sets the rigidbody rotation to the
            // same way.
            PilotDev5.Face(p, p.transform.position + way);
            PilotKit.Aim(way);
            var body = p.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.angularVelocity = Vector3.zero;
                body.rotation = Quaternion.LookRotation(way);
            }
        }

        private static IEnumerator Turn(TestPilot.Check c, Player p, Vector3 way, string name, Aim aim)
        {
            var tries = 0;
            // Up to four tries of pointing and waiting 0.4 s; a try within TurnSlack is pointed
            // again and checked after 0.25 s, and only that second good reading ends the loop.
            for (var i = 0; i < 4; i++)
            {
                tries++;
                Point(p, way);
                yield return new WaitForSeconds(0.4f);
                if (Off(p, way) <= TurnSlack)
                {
                    // twice running, the body settles on it or it does not
                    Point(p, way);
                    yield return new WaitForSeconds(0.25f);
                    if (Off(p, way) <= TurnSlack) break;
                }
            }
            // The final angle goes into aim.Off whether or not the turn settled; tries reads 4
            // when it never did.
            aim.Off = Off(p, way);
            c.Put(name + "_turn_off", aim.Off.ToString("F0", CultureInfo.InvariantCulture));
            c.Put(name + "_turn_tries", tries);
        }

        /// <summary>A single picture for one look being tried.</summary>
        private static IEnumerator Try(TestPilot.Check c, Kit kit, Player p, string view, float turn)
        {
            // The reading is thrown away; only the picture is kept for a tried look.
            yield return PilotKitMeter.Shot(c, "k1119_" + kit.Tag + "_" + view, p, turn, new PilotKitMeter.Taken(), 2.1f, LookSlack, 1f, true, false, false);
        }

        /// <summary>Each look tried by itself on the cape and on the whole kit, and put back after its picture.</summary>
        private static IEnumerator Tries(TestPilot.Check c, Kit kit, Player p, Vector3 way)
        {
            PilotKitLook.Props(kit.Tag + "_litback", p);
            // The cape and whole kit materials are collected once, before any look is changed.
            var cape = PilotKitMeter.CapeMaterials(p);
            var all = PilotKitMeter.KitMaterials(p);
            // Held is set for all tries and released in the finally.
            ArmourShade.Held = true;
            try
            {
                // the cape's own shine, put on and taken off by itself
                foreach (var m in cape) ArmourShade.Shine(m, true);
                // Shine is switched off again before the next try, so each picture shows one
                // change.
                yield return Try(c, kit, p, "litback_shine", 180f);
                foreach (var m in cape) ArmourShade.Shine(m, false);
                // one dimming at a time, the paint restored after each
                foreach (var dim in new[] { 0.8f, 0.65f })
                {
                    // Dim returns the old paint for Undim; the picture name carries the percent,
                    // so 0.65 becomes litback_dim65.
                    var was = PilotKitLook.Dim(cape, dim);
                    yield return Try(c, kit, p, "litback_dim" + Mathf.RoundToInt(dim * 100).ToString(CultureInfo.InvariantCulture), 180f);
                    PilotKitLook.Undim(was);
                }
                // Rough returns the old gloss for Unrough.
                var gloss = PilotKitLook.Rough(cape);
                yield return Try(c, kit, p, "litback_rough", 180f);
                PilotKitLook.Unrough(gloss);
                // and the dimming on the lit front
                yield return Turn(c, p, way, kit.Tag + "_litfront_ab", new Aim());
                foreach (var dim in new[] { 0.8f, 0.65f })
                {
                    var was = PilotKitLook.Dim(all, dim);
                    yield return Try(c, kit, p, "litfront_dim" + Mathf.RoundToInt(dim * 100).ToString(CultureInfo.InvariantCulture), 0f);
                    PilotKitLook.Undim(was);
                }
            }
            finally { ArmourShade.Held = false; }
        }

        // --- CHECKS (dev only) ---

        private static IEnumerator One(TestPilot.Check c, Kit kit)
        {
            // Ready runs for every kit, so each starts bare, on land and in god mode.
            yield return Ready(c);
            var player = PilotKit.Me;
            var worn = new List<ItemDrop.ItemData>();
            foreach (var prefab in kit.Wear)
            {
                // Each piece is given, set to full growth and woken before it is equipped; a piece
                // that cannot be given fails one expectation and is skipped.
                var data = PilotKit.Give(prefab, 1, 1);
                if (!c.Expect(data != null, kit.Tag + ": could not give " + prefab +
                    " (for a pack kit, run with the new pack in MP_VAULT_PACK)")) continue;
                LegendGrowth.Set(data, 1f);
                LegendWaking.Wake(player, data);
                player.EquipItem(data);
                worn.Add(data);
            }
            // Any missing piece ends the kit here, before anything is read from a partial set.
            if (worn.Count < kit.Wear.Length) yield break;
            yield return new WaitForSeconds(2f);

            // A piece from another set stops the kit before the armour and class checks.
            if (!Ours(c, kit, worn)) yield break;
            Armour(c, kit, player, worn);
            Awake(c, kit, player, worn);

            // Dump, then plain front, side and back pictures at turns 0, 90 and 180, before the
            // sunlit and meadow views.
            PilotKitLook.Dump(kit.Tag, player);
            yield return PilotKitMeter.Shot(c, "k1119_" + kit.Tag + "_front", player, 0f, new PilotKitMeter.Taken(), 2.1f, LookSlack, 1f, true, false, false);
            yield return PilotKitMeter.Shot(c, "k1119_" + kit.Tag + "_side", player, 90f, new PilotKitMeter.Taken(), 2.1f, LookSlack, 1f, true, false, false);
            yield return PilotKitMeter.Shot(c, "k1119_" + kit.Tag + "_back", player, 180f, new PilotKitMeter.Taken(), 2.1f, LookSlack, 1f, true, false, false);
            yield return Lit(c, kit, player);

            // a weapon and a shield for the fight
            var sword = PilotKit.Give(Sword, 1, 1);
            var shield = PilotKit.Give(Shield, 1, 1);
            // Sword and shield are equipped only when given; a missing one fails nothing.
            if (sword != null) player.EquipItem(sword);
            if (shield != null) player.EquipItem(shield);
            yield return new WaitForSeconds(0.8f);

            // The foe is hardened to a million health, so the swings and blocks leave it standing;
            // Fresh replaces it only if it dies.
            var foe = PilotDev5.Foe("Greydwarf_Elite", 2f);
            if (!c.Expect(foe != null, kit.Tag + ": no foe to fight")) yield break;
            Tough(foe);
            // _foe is what Snap frames, kept in step each time foe changes.
            _foe = foe;
            // fired holds how far each probe rose during each beat, keyed probe@beat, such as
            // volley@hit.
            var fired = new Dictionary<string, int>();
            foreach (var phase in Phases)
            {
                // Counters are read before the beat, so Watch and the tally below count only what
                // this beat raised.
                var before = Probes(kit);
                Peak peak = null;
                if (TestPilot.Instance != null)
                {
                    // Watch starts only when the beat wants a probe or is in Shows; otherwise peak
                    // stays null and no wait follows the beat.
                    if (Wanted(kit, phase).Length > 0 || Array.IndexOf(kit.Shows, phase) >= 0)
                    {
                        peak = new Peak();
                        TestPilot.Instance.StartCoroutine(Watch(c, kit, player, phase, before, peak, ""));
                        // For the retaken beats, bar and dodge, a three second meter runs beside
                        // Watch, named _full to tell it from the Tame run.
                        if (Array.IndexOf(Retaken, phase) >= 0)
                            TestPilot.Instance.StartCoroutine(PilotLegendPower1119.Meter(c, kit.Tag + "_" + phase + "_full", 3f));
                    }
                }
                yield return Drive(c, kit, player, phase, foe, before);
                // Drive returns only after the beat and its trailing waits; only then is Watch
                // told the beat is done.
                if (peak != null) peak.Done = true;
                // Up to 8 unscaled seconds for Watch to finish its pictures before the next beat
                // begins.
                for (var w = 0f; w < 8f && peak != null && !peak.Over; w += Time.unscaledDeltaTime) yield return null;
                // A dead foe is replaced before the next beat.
                foe = Fresh(foe);
                _foe = foe;
                // Every probe from Probes is tallied, not only the wanted ones; a counter with no
                // start value counts from 0.
                foreach (var kv in Probes(kit)) { before.TryGetValue(kv.Key, out var was); fired[kv.Key + "@" + phase] = kv.Value - was; }
                // fx is present in every Probes result, so this records a count for each beat.
                c.Put(kit.Tag + "_fx_" + phase, fired.TryGetValue("fx@" + phase, out var n) ? n : 0);
            }
            foreach (var want in kit.Fires)
            {
                // An @any want is its probe summed over all beats: trance rising 0, 0, 0, 0, 0, 0,
                // 2, 0, 1 across the nine beats gives trance@any = 3.
                if (!want.EndsWith("@any", StringComparison.Ordinal)) continue;
                var probe = want.Split('@')[0];
                fired[want] = Phases.Sum(p => fired.TryGetValue(probe + "@" + p, out var n) ? n : 0);
            }
            foreach (var want in kit.Fires)
            {
                // Each wanted pair must have risen at least once; a pair never tallied reads 0 and
                // fails.
                fired.TryGetValue(want, out var n0);
                c.Put(kit.Tag + "_fired_" + want, n0);
                c.Expect(n0 > 0, kit.Tag + ": " + want + " did not fire");
            }
            c.Put(kit.Tag + "_struck_by_rings", KitRings.Struck);

            // When effects are loud, the retaken beats are driven again at Tame; Tame leaves its
            // latest foe in _foe, which is taken back here.
            if (LegendFx.Loud)
            {
                yield return Tame(c, kit, player, worn, foe);
                foe = _foe;
            }

            // The last foe is removed, health refilled and the kit taken off, so the next kit
            // starts from Ready without these pieces.
            if (foe != null) PilotKit.Remove(foe.gameObject);
            player.SetGodMode(true);
            player.SetHealth(player.GetMaxHealth());
            player.UnequipAllItems();
            PilotKit.ClearBag();
            yield return new WaitForSeconds(1f);
        }

        private static bool Ours(TestPilot.Check c, Kit kit, List<ItemDrop.ItemData> worn)
        {
            // Every piece is recorded even after a mismatch; each mismatch fails one expectation
            // and makes the result false.
            var ok = true;
            foreach (var data in worn)
            {
                var legend = SupporterLegendaries.Of(data);
                var gear = VaultGear.GearOf(data);
                // The set is read from the vault gear first, then from the legend, else left
                // empty.
                var set = gear != null ? gear.Set : legend != null ? legend.Set : "";
                c.Put(kit.Tag + "_" + data.m_shared.m_name, (legend != null ? legend.Id : "no legend") + " in " + set);
                ok &= c.Expect(set == kit.Set, kit.Tag + ": " + data.m_dropPrefab?.name +
                    " is in set " + set + ", not " + kit.Set + " (an older pack is loaded)");
            }
            return ok;
        }

        /// <summary>The armour of each worn piece, their sum against the kit's line, and no piece over the tank line.</summary>
        private static void Armour(TestPilot.Check c, Kit kit, Player p, List<ItemDrop.ItemData> worn)
        {
            // sum adds each piece's own armour; the player's body armour is recorded beside it.
            var sum = worn.Sum(x => x.m_shared.m_armor);
            c.Put(kit.Tag + "_armour_pieces", string.Join(",", worn.Select(x => x.m_shared.m_armor.ToString("0.#", CultureInfo.InvariantCulture)).ToArray()));
            c.Put(kit.Tag + "_armour_sum", sum);
            c.Put(kit.Tag + "_body_armour", p.GetBodyArmor());
            c.Put(kit.Tag + "_movement", string.Join(",", worn.Select(x => x.m_shared.m_movementModifier.ToString("0.##", CultureInfo.InvariantCulture)).ToArray()));
            c.Put(kit.Tag + "_eitr_regen", string.Join(",", worn.Select(x => x.m_shared.m_eitrRegenModifier.ToString("0.##", CultureInfo.InvariantCulture)).ToArray()));
            // Within half a point: with a line of 132, a sum of 131.6 passes and 131.4 fails.
            c.Expect(Mathf.Abs(sum - kit.Armour) < 0.5f, kit.Tag + ": the four pieces give " + sum + " armour, the role line says " + kit.Armour);
            // 48.5 is the per piece ceiling; one piece above it fails, whatever the sum.
            c.Expect(worn.All(x => x.m_shared.m_armor <= 48.5f), kit.Tag + ": a piece is over the tank line, above vanilla Deep North");
        }

        /// <summary>The set's classes on the worn pieces, and each tier's bonus and classes on the player.</summary>
        private static void Awake(TestPilot.Check c, Kit kit, Player p, List<ItemDrop.ItemData> worn)
        {
            var have = new HashSet<string>(StringComparer.Ordinal);
            // have gathers every class key from every worn legend; pieces without a legend add
            // none.
            foreach (var data in worn) { var legend = SupporterLegendaries.Of(data); if (legend != null) have.UnionWith(legend.Classes.Keys); }
            c.Put(kit.Tag + "_classes", string.Join(",", have.OrderBy(x => x).ToArray()));
            foreach (var cls in kit.Classes) c.Expect(have.Contains(cls), kit.Tag + ": " + cls + " is not on the worn pieces");

            var set = VaultGear.SetOf(kit.Set);
            // With no set found, the tier checks, the no-tiers check included, are left out.
            if (set == null) return;
            var se = p.GetSEMan();
            foreach (var tier in set.Tiers)
            {
                var tag = kit.Tag + "_tier" + tier.Pieces;
                // Each tier records whether it makes a bonus, its class keys and how many casts
                // its legend carries.
                c.Put(tag, "bonus " + (tier.Made != null) + ", classes " + string.Join("/", tier.Classes.Select(entry => entry.Key).ToArray())
                    + ", casts " + (tier.Legend != null ? tier.Legend.Casts.Count : 0));
                // A tier with a bonus effect must have that effect on the player, looked up by its
                // name hash.
                if (tier.Made != null)
                    c.Expect(se != null && se.HaveStatusEffect(tier.Made.NameHash()), tag + ": the set bonus is not on the player");
                // Tier classes are checked against the same have set, so each must be on some worn
                // piece.
                foreach (var cls in tier.Classes.Select(entry => entry.Key))
                    c.Expect(have.Contains(cls), tag + ": " + cls + " did not join the worn pieces");
            }
            c.Expect(set.Tiers.Count > 0, kit.Tag + ": the set has no tiers");
        }

        /// <summary>Every counter the kit's powers raise, keyed by probe, so a beat can tell what fired during it.</summary>
        private static Dictionary<string, int> Probes(Kit kit)
        {
            // The fixed counters are read for every kit, whichever set is worn, so fired holds
            // them for every beat.
            var probes = new Dictionary<string, int>(StringComparer.Ordinal)
            {
                ["fx"] = LegendFx.Shown, ["dawn"] = OdinsAlfodr.Dawnbreaks,
                ["volley"] = ZalrerexJardvordr.Volleys, ["surge"] = ZalrerexJardvordr.Surges,
                ["vault"] = JacksDrekarbrynja.Vaults, ["nova"] = JacksDrekarbrynja.Novas,
                ["dive"] = DalretorSet.Dives, ["bar"] = DalretorSet.Bars,
                ["swallow"] = DalrotiaSkollHati.Swallows, ["trance"] = WolfMoon.Trances,
            };
            foreach (var want in kit.Fires)
            {
                var probe = want.Split('@')[0];
                // cast: and wave: wants add their own counters keyed by the full probe;
                // cast:skjaldmey_set4 reads VaultWorn.CastsOf("skjaldmey_set4").
                if (probe.StartsWith("cast:", StringComparison.Ordinal)) probes[probe] = VaultWorn.CastsOf(probe.Substring(5));
                else if (probe.StartsWith("wave:", StringComparison.Ordinal)) probes[probe] = KitRings.Count(probe.Substring(5));
            }
            return probes;
        }

        private static void Tough(Character foe)
        {
            // A null foe is left alone.
            if (foe != null) { foe.SetMaxHealth(1000000f); foe.SetHealth(1000000f); }
        }

        private static Character Fresh(Character foe)
        {
            // A living foe is kept; a dead or missing one is replaced by a new elite, hardened the
            // same way.
            if (foe != null && !foe.IsDead()) return foe;
            var next = PilotDev5.Foe("Greydwarf_Elite", 2f);
            Tough(next);
            return next;
        }

        private static IEnumerator Shot(TestPilot.Check c, Kit kit, Player p, string phase)
        {
            // Only beats in Shows are pictured, and none while _again is set, so the Tame pass
            // adds only Watch's peak pictures.
            if (Array.IndexOf(kit.Shows, phase) < 0 || _again) yield break;
            yield return Snap("k1119_" + kit.Tag + "_power_" + phase, c, p);
        }

        /// <summary>Resets every cast of the worn set and pieces so the next beat can fire them again at once.</summary>
        private static void Rest(Kit kit, List<ItemDrop.ItemData> worn)
        {
            var set = VaultGear.SetOf(kit.Set);
            if (set != null)
            {
                // ReadyAt of 0 on every cast of every tier and every worn legend lets them fire at
                // once in the retaken beat.
                foreach (var tier in set.Tiers)
                    if (tier.Legend != null) foreach (var cast in tier.Legend.Casts) cast.ReadyAt = 0f;
            }
            foreach (var data in worn)
            {
                var legend = SupporterLegendaries.Of(data);
                if (legend != null) foreach (var cast in legend.Casts) cast.ReadyAt = 0f;
            }
            // The dive's private ready time is set to 0 by reflection for the same purpose.
            Traverse.Create(typeof(DalretorSet)).Field("_diveReady").SetValue(0f);
        }

        /// <summary>The beats driven again with the effects level at Tame, the level put back after each.</summary>
        private static string[] Retaken = { "bar", "dodge" };

        private static IEnumerator Tame(TestPilot.Check c, Kit kit, Player p, List<ItemDrop.ItemData> worn, Character foe)
        {
            // This level is restored after each retaken beat and again in the finally.
            var was = PilotKit.CfgGet("6 - World", "Legendary effects");
            _again = true;
            try
            {
                foreach (var phase in Retaken)
                {
                    // Beats at which the kit wants nothing are skipped.
                    if (Wanted(kit, phase).Length == 0) continue;
                    // The level turns Tame, with 0.6 s to take hold, before casts, foe, god mode
                    // and stamina are reset for the beat.
                    PilotKit.Cfg("6 - World", "Legendary effects", "Tame");
                    yield return new WaitForSeconds(0.6f);
                    Rest(kit, worn);
                    foe = Fresh(foe);
                    _foe = foe;
                    p.SetGodMode(true);
                    p.AddStamina(999f);
                    var before = Probes(kit);
                    var peak = new Peak();
                    if (TestPilot.Instance != null)
                    {
                        // Watch and the meter carry _tame in their names, apart from the first
                        // run's.
                        TestPilot.Instance.StartCoroutine(Watch(c, kit, p, phase, before, peak, "_tame"));
                        TestPilot.Instance.StartCoroutine(PilotLegendPower1119.Meter(c, kit.Tag + "_" + phase + "_tame", 3f));
                    }
                    yield return Drive(c, kit, p, phase, foe, before);
                    // The same handshake as in One: Done after Drive, then up to 8 unscaled
                    // seconds for Over.
                    peak.Done = true;
                    for (var w = 0f; w < 8f && !peak.Over; w += Time.unscaledDeltaTime) yield return null;
                    PilotKit.Cfg("6 - World", "Legendary effects", was ?? "Full");
                    yield return new WaitForSeconds(0.4f);
                }
            }
            finally
            {
                // _again is cleared and the level restored even when the loop throws.
                _again = false;
                PilotKit.Cfg("6 - World", "Legendary effects", was ?? "Full");
            }
        }

        /// <summary>
        /// Set only while Tame runs; Shot reads it to skip the beat pictures.
        /// </summary>
        private static bool _again;

        /// <summary>One picture at a time, framing the foe as well when it stands near.</summary>
        private static IEnumerator Snap(string name, TestPilot.Check c, Player p)
        {
            // Waits up to 5 unscaled seconds for a running Snap; after that it goes ahead even if
            // the other has not finished.
            for (var w = 0f; w < 5f && _snapping; w += Time.unscaledDeltaTime) yield return null;
            _snapping = true;
            try
            {
                var foe = _foe;
                // A dead or missing foe counts as 99 m away, so only the character is framed.
                var hit = foe != null && !foe.IsDead() ? Vector3.Distance(foe.transform.position, p.transform.position) : 99f;
                // Between 6 and 16 m both are framed around their midpoint, pulled back 9 m plus
                // 0.35 m per metre apart: a foe 10 m off gives 12.5 m.
                var both = hit > 6f && hit < 16f;
                var focus = both
                    ? (p.transform.position + foe.transform.position) * 0.5f + Vector3.up * 1f
                    : p.transform.position + Vector3.up * 1f;
                var far = both ? 9f + hit * 0.35f : 9f;
                // Clear picks an unblocked view from the character's own heading; the chosen
                // offset is recorded.
                var facing = Clear(focus, p.transform.eulerAngles.y, far);
                c.Put("turn_" + name, PilotKit.F(Mathf.DeltaAngle(p.transform.eulerAngles.y, facing)));
                yield return PilotSoak.Vista(name, focus, facing, far, 3.5f, c, null, 1.25f, null, false, null);
            }
            finally
            {
                _snapping = false;
            }
        }

        /// <summary>
        /// Set while one Snap runs, so Watch's pictures and Drive's beat pictures take turns.
        /// </summary>
        private static bool _snapping;

        /// <summary>
        /// The foe Snap frames, set by One and Tame as they replace it.
        /// </summary>
        private static Character _foe;

        /// <summary>The camera turns tried, in order, for an open view.</summary>
        private static readonly float[] Turns = { 35f, -35f, 145f, -145f, 90f, -90f };
        /// <summary>
        /// Layers the camera line in Clear may not pass through.
        /// </summary>
        private static readonly int Solid = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "viewblock");

        /// <summary>The first turn whose view of the focus is not blocked by something solid, else the first turn.</summary>
        private static float Clear(Vector3 focus, float facing, float far)
        {
            // Each turn puts the camera far metres out on that heading and 3.5 m up; the first
            // with nothing solid on the line back to the focus wins. With facing 10, tries run 45,
            // -25, 155, -135, 100, -80, and when all are blocked 45 is used.
            foreach (var turn in Turns)
            {
                var deg = facing + turn;
                var pic = focus + Quaternion.Euler(0f, deg, 0f) * Vector3.forward * far + Vector3.up * 3.5f;
                if (!Physics.Linecast(focus, pic, Solid, QueryTriggerInteraction.Ignore)) return deg;
            }
            return facing + Turns[0];
        }

        /// <summary>
        /// Extra wait for wave peaks and for Later pairs, added on top of PeakAfter.
        /// </summary>
        private const float SkyFall = 0.45f;

        /// <summary>How long after a probe rises its effect is at its peak and pictured.</summary>
        private static float PeakAfter(string probe)
        {
            // Only the part before a colon picks the delay, so every cast: and wave: probe shares
            // its group's value; trance gets LookSlack, 0.15 s, and unknown probes 0.3 s.
            switch (probe.Split(':')[0])
            {
                case "trance": return LookSlack;
                case "volley": case "fx": case "nova": return 0.2f;
                case "surge": return 0.35f;
                case "dawn": return 0.25f;
                case "dive": case "cast": case "bar": return 0.3f;
                case "swallow": return 0.4f;
                case "wave": return SkyFall;
                case "vault": return 0.5f;
                default: return 0.3f;
            }
        }

        /// <summary>Pictures each wanted effect of a beat at its peak, in the order they fired, until all are taken or the beat is over.</summary>
        private static IEnumerator Watch(TestPilot.Check c, Kit kit, Player p, string phase,
            Dictionary<string, int> before, Peak peak, string tail)
        {
            // The beat's wants plus every @any want, without duplicates; with none it watches fx,
            // which gives a beat only in Shows its peak picture.
            var wants = Wanted(kit, phase).Concat(Wanted(kit, "any")).Distinct().ToList();
            if (wants.Count == 0) wants.Add("fx");
            var risenAt = new Dictionary<string, float>(StringComparer.Ordinal);
            var taken = new HashSet<string>(StringComparer.Ordinal);
            // A 40 second cap in game time; a null player also ends watching.
            var until = Time.time + 40f;
            while (taken.Count < wants.Count && Time.time < until && p != null)
            {
                var now = Probes(kit);
                foreach (var probe in wants)
                {
                    // A probe's rise is stamped on the first frame its counter is above the start
                    // value, and the stamp never moves.
                    if (risenAt.ContainsKey(probe)) continue;
                    now.TryGetValue(probe, out var count);
                    before.TryGetValue(probe, out var was);
                    if (count > was) risenAt[probe] = Time.time;
                }
                // Among probes risen but not yet pictured, the first in wants is taken.
                var next = wants.FirstOrDefault(w => risenAt.ContainsKey(w) && !taken.Contains(w));
                if (next == null)
                {
                    // With nothing to picture it waits a frame, unless the beat is done, when it
                    // stops.
                    if (peak.Done) break;
                    yield return null;
                    continue;
                }
                taken.Add(next);
                // Waits until the rise plus its peak delay: a cast rising at 12.0 s is pictured at
                // 12.3 s, or at 12.75 s when listed in Later; a moment already past is pictured at
                // once.
                var wait = risenAt[next] + PeakAfter(next) + (Array.IndexOf(kit.Later, next + "@" + phase) >= 0 ? SkyFall : 0f) - Time.time;
                if (wait > 0f) yield return new WaitForSeconds(wait);
                var nameTag = next.Replace(':', '_');
                // Records how long after the rise the picture was really taken, with the effects
                // level at that time.
                c.Put(kit.Tag + "_peak_" + nameTag + "_" + phase + tail,
                    (Time.time - risenAt[next]).ToString("0.00", CultureInfo.InvariantCulture) + " s after it fired at " + LegendFx.Level);
                yield return Snap("k1119_" + kit.Tag + "_peak_" + nameTag + "_" + phase + tail, c, p);
            }
            // Over is set however the loop ended, releasing the driver's wait.
            peak.Over = true;
        }

        /// <summary>The probes the kit wants fired at a beat.</summary>
        private static string[] Wanted(Kit kit, string phase)
        {
            // Keeps only the probe part: hrimkonungr at low gives nova and wave:ashen_wings.
            return kit.Fires.Where(x => x.EndsWith("@" + phase, StringComparison.Ordinal))
                .Select(x => x.Split('@')[0]).ToArray();
        }

        /// <summary>True once every probe the beat wants has risen since the beat began.</summary>
        private static bool Rose(Kit kit, string phase, Dictionary<string, int> before)
        {
            var wants = Wanted(kit, phase);
            // A beat that wants nothing never counts as risen; Drive's swing loop checks that case
            // itself.
            if (wants.Length == 0) return false;
            var now = Probes(kit);
            foreach (var probe in wants)
            {
                now.TryGetValue(probe, out var count);
                before.TryGetValue(probe, out var was);
                // Any wanted probe not yet above its start value makes the answer false.
                if (count <= was) return false;
            }
            return true;
        }

        /// <summary>Sets the foe right in front of the character, on the way it faces.</summary>
        private static void Reach(Player p, Character foe)
        {
            if (foe == null || foe.IsDead()) return;
            // Forward is flattened, and world forward is used when it is near vertical.
            var way = p.transform.forward; way.y = 0f;
            way = way.sqrMagnitude < 0.01f ? Vector3.forward : way.normalized;
            // The foe is put 1.7 m ahead, its rigidbody moved there too and its velocity cleared.
            var stand = p.transform.position + way * 1.7f;
            foe.transform.position = stand;
            var body = foe.GetComponent<Rigidbody>();
            if (body != null) { body.position = stand; body.linearVelocity = Vector3.zero; }
        }

        /// <summary>Removes every dropped item near the spot, so one kit's drops are not left for the next.</summary>
        private static void Sweep(Vector3 at, float radius)
        {
            // Every ItemDrop in the scene is searched; only those within radius are removed.
            foreach (var item in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                if (item != null && Vector3.Distance(item.transform.position, at) < radius) PilotKit.Remove(item.gameObject);
            }
        }

        /// <summary>A kill through the game's own damage, the way the character's own weapon would deal it.</summary>
        private static void Slay(Character who, Player by)
        {
            if (who == null || who.IsDead()) return;
            var weapon = by.GetCurrentWeapon();
            var hit = new HitData();
            // Ten times max health plus 10000 makes one hit lethal; a foe with 40 max health takes
            // 10400.
            hit.m_damage.m_damage = who.GetMaxHealth() * 10f + 10000f;
            hit.m_point = who.GetCenterPoint();
            hit.m_dir = (who.transform.position - by.transform.position).normalized;
            hit.m_hitType = HitData.HitType.PlayerHit;
            // The weapon's skill is used, Swords when none is held, with no skill raise.
            hit.m_skill = weapon != null ? weapon.m_shared.m_skillType : Skills.SkillType.Swords;
            hit.m_skillRaiseAmount = 0f;
            hit.SetAttacker(by);
            who.Damage(hit);
        }

        /// <summary>Drives the proving beat of one phase, then waits for its casts, so Watch reads them where they fell.</summary>
        private static IEnumerator Drive(TestPilot.Check c, Kit kit, Player p, string phase, Character foe, Dictionary<string, int> before)
        {
            // Without a foe no beat is driven.
            if (foe == null) yield break;
            PilotDev5.Face(p, foe.transform.position);
            p.AddStamina(999f);
            switch (phase)
            {
                case "hit":
                case "secondary":
                {
                    var second = phase == "secondary";
                    var swung = 0;
                    var landed = 0;
                    // Up to ten swings, each started once the last attack ends or 1.2 s pass.
                    for (var i = 0; i < 10 && foe != null && !foe.IsDead(); i++)
                    {
                        for (var w = 0f; w < 1.2f && p.InAttack(); w += Time.deltaTime) yield return null;
                        // a blow that misses the foe tells nothing, so it is set in front of the character first
                        Reach(p, foe);
                        PilotDev5.Face(p, foe.transform.position);
                        p.AddStamina(999f);
                        p.SetLookDir((foe.GetCenterPoint() - p.GetCenterPoint()).normalized);
                        var before2 = foe.GetHealth();
                        // swung counts started attacks; landed counts swings after which the foe's
                        // health was lower.
                        if (p.StartAttack(foe, second)) swung++;
                        yield return new WaitForSeconds(second ? 0.9f : 0.55f);
                        if (foe != null && foe.GetHealth() < before2) landed++;
                        // The beat picture follows the fifth swing.
                        if (i == 4) yield return Shot(c, kit, p, phase);
                        // From the sixth swing on, the loop ends once nothing is wanted or every
                        // wanted probe has risen; otherwise all ten run.
                        if (i >= 5 && (Wanted(kit, phase).Length == 0 || Rose(kit, phase, before))) break;
                    }
                    c.Put(kit.Tag + "_" + phase + "_swung", swung);
                    c.Put(kit.Tag + "_" + phase + "_landed", landed);
                    yield return new WaitForSeconds(1f);
                    yield break;
                }
                case "block":
                {
                    // the game's own block, blows landing on the held shield
                    var blockAttack = AccessTools.Method(typeof(Humanoid), "BlockAttack", new[] { typeof(HitData), typeof(Character) });
                    var swung = 0;
                    var held = 0;
                    for (var i = 0; i < 6 && blockAttack != null; i++)
                    {
                        p.AddStamina(999f);
                        // The block timer is 0.05 for the first blow and 1 for the rest, then set
                        // to -1 after the blows.
                        Traverse.Create(p).Field("m_blockTimer").SetValue(swung == 0 ? 0.05f : 1f);
                        var hit = new HitData { m_hitType = HitData.HitType.EnemyHit };
                        hit.m_damage.m_slash = 10f;
                        hit.m_point = p.GetCenterPoint();
                        hit.m_dir = -p.transform.forward;
                        hit.SetAttacker(foe);
                        // held counts blows the call reports as blocked.
                        if ((bool)blockAttack.Invoke(p, new object[] { hit, foe })) held++;
                        yield return new WaitForSeconds(0.35f);
                        swung++;
                    }
                    Traverse.Create(p).Field("m_blockTimer").SetValue(-1f);
                    c.Put(kit.Tag + "_blocks_held", held);
                    yield return new WaitForSeconds(0.3f);
                    yield return Shot(c, kit, p, phase);
                    yield return new WaitForSeconds(1.2f);
                    yield break;
                }
                case "dodge":
                {
                    // the game's own dodge, away from the foe
                    var dodge = AccessTools.Method(typeof(Player), "Dodge", new[] { typeof(Vector3) });
                    var rolled = false;
                    // Away from the foe, since the character was faced at it above.
                    if (dodge != null) dodge.Invoke(p, new object[] { -p.transform.forward });
                    // rolled turns true if InDodge is seen on any frame within 1.2 s; a missing
                    // method or no roll seen fails the beat.
                    for (var w = 0f; w < 1.2f; w += Time.deltaTime)
                    {
                        rolled |= p.InDodge();
                        yield return null;
                    }
                    c.Put(kit.Tag + "_dodged", rolled);
                    c.Expect(dodge != null && rolled, kit.Tag + ": the dodge roll did not start");
                    yield return Shot(c, kit, p, phase);
                    yield return new WaitForSeconds(1f);
                    yield break;
                }
                case "hurt":
                {
                    // the game's own hits, with god mode off and the character at full health
                    p.SetGodMode(false);
                    p.SetHealth(p.GetMaxHealth());
                    for (var i = 0; i < 2; i++)
                    {
                        var hit = new HitData { m_hitType = HitData.HitType.EnemyHit };
                        hit.m_damage.m_slash = 6f;
                        hit.m_point = p.GetCenterPoint();
                        hit.m_dir = (p.transform.position - foe.transform.position).normalized;
                        hit.SetAttacker(foe);
                        p.Damage(hit);
                        yield return new WaitForSeconds(0.6f);
                    }
                    yield return Shot(c, kit, p, phase);
                    p.SetHealth(p.GetMaxHealth());
                    p.SetGodMode(true);
                    yield return new WaitForSeconds(0.8f);
                    yield break;
                }
                case "low":
                {
                    // low health, at 20%
                    p.SetHealth(Mathf.Max(1f, p.GetMaxHealth() * 0.2f));
                    yield return new WaitForSeconds(0.5f);
                    yield return Shot(c, kit, p, phase);
                    yield return new WaitForSeconds(1f);
                    p.SetHealth(p.GetMaxHealth());
                    yield break;
                }
                case "kill":
                {
                    // a fresh foe per kill, set off to either hand by turns
                    for (var i = 0; i < 16; i++)
                    {
                        // Side offsets cycle -1.5, 0, 1.5 as i % 3 runs 0, 1, 2; a failed spawn
                        // skips that kill.
                        var prey = PilotDev5.Foe("Greydwarf", 3f, side: (i % 3 - 1) * 1.5f);
                        if (prey == null) continue;
                        // A pause of KitGate seconds before each kill.
                        yield return new WaitForSeconds(KitGate);
                        Slay(prey, p);
                        yield return new WaitForSeconds(0.25f);
                        // The beat picture follows the sixteenth kill.
                        if (i == 15) yield return Shot(c, kit, p, phase);
                    }
                    yield return new WaitForSeconds(1.5f);
                    // Drops within 15 m are swept after the kills.
                    Sweep(p.transform.position, 15f);
                    yield break;
                }
                case "hold":
                {
                    // the held use key, pressed for a second
                    if (LegendForms.TurnKey == null) yield break;
                    var turn = LegendForms.TurnKey.Value;
                    // TestHeld is set to the bound key for one second, then cleared.
                    Shortcuts.TestHeld = turn.MainKey;
                    yield return new WaitForSeconds(1f);
                    Shortcuts.TestHeld = KeyCode.None;
                    yield return new WaitForSeconds(1.1f);
                    yield return Shot(c, kit, p, phase);
                    yield return new WaitForSeconds(1.8f);
                    break;
                }
                case "bar":
                {
                    // a full legendary's bar fired at the foe
                    var got = PilotKit.Give(BarSource, 1, 1);
                    var legend = got != null ? SupporterLegendaries.Of(got) : null;
                    if (!c.Expect(legend != null, kit.Tag + ": no legendary to fill a bar with")) yield break;
                    LegendGrowth.Set(got, 1f);
                    LegendWaking.Wake(p, got);
                    LegendCasts.Fire(p, got, legend, "full_bar", foe, foe.GetCenterPoint());
                    yield return new WaitForSeconds(0.7f);
                    yield return Shot(c, kit, p, phase);
                    yield return new WaitForSeconds(1.5f);
                    yield break;
                }
            }
        }

        /// <summary>Puts the character back: nothing worn, bag cleared, god mode off, time and weather released.</summary>
        private static IEnumerator Restore(TestPilot.Check c)
        {
            var player = PilotKit.Me;
            // TestHeld is cleared first, so no test key stays held after the suite.
            Shortcuts.TestHeld = KeyCode.None;
            player.UnequipAllItems();
            PilotKit.ClearBag();
            player.SetGodMode(false);
            if (EnvMan.instance != null)
            {
                // The debug time of day and the forced weather are both released.
                EnvMan.instance.m_debugTimeOfDay = false;
                EnvMan.instance.SetForceEnvironment("");
            }
            c.Put("rings_rolled", KitRings.Waves);
            yield return null;
        }

        // --- HELPERS (dev only) ---

        /// <summary>The four legendary pieces of a set.</summary>
        private static string[] Legend(string stem)
        {
            // Legend("OdinsAlfodr") gives MP_Legend_OdinsAlfodrHelm, then the Chest, Legs and Cape
            // names.
            return new[] { "MP_Legend_" + stem + "Helm", "MP_Legend_" + stem + "Chest", "MP_Legend_" + stem + "Legs", "MP_Legend_" + stem + "Cape" };
        }

        /// <summary>The four vault pieces of a numbered slot.</summary>
        private static string[] Gear(int slot)
        {
            // Slot 2 becomes "02", so Gear(2) gives MP_Vault_Helm02 through MP_Vault_Cape02; slots
            // over 99 keep all their digits.
            var nn = slot.ToString("00", CultureInfo.InvariantCulture);
            return new[] { "MP_Vault_Helm" + nn, "MP_Vault_Chest" + nn, "MP_Vault_Legs" + nn, "MP_Vault_Cape" + nn };
        }

        /// <summary>One armoury set to test: its pieces, its armour and classes, the powers it must fire and the beats pictured.</summary>
        private sealed class Kit
        {
            /// <summary>
            /// Tag names the kit in MP_SOLVADEX and in every record; Set must match each piece's
            /// set.
            /// </summary>
            internal string Tag, Set;
            /// <summary>
            /// One requires every prefab here to be given before any check runs.
            /// </summary>
            internal string[] Wear;
            /// <summary>
            /// Matched to the pieces' armour sum within half a point.
            /// </summary>
            internal float Armour;
            internal string[] Classes = new string[0];
            internal string[] Fires = new string[0];
            /// <summary>
            /// Beats pictured by Drive, and watched even when nothing is wanted there.
            /// </summary>
            internal string[] Shows = new string[0];
            /// <summary>
            /// probe@beat pairs pictured SkyFall seconds later than their usual peak.
            /// </summary>
            internal string[] Later = new string[0];
            /// <summary>
            /// CapeLine and KitLine are the near white lines in Gate and the glare limit in Keep.
            /// </summary>
            internal float CapeLine = 0.06f;
            internal string CapeWhy = "";
            internal float KitLine = 0.1f;
            internal string KitWhy = "";
        }

    }
}
