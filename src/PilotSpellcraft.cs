/*
 * Runs a scripted check of another plugin's Spellcraft feature from inside a live game, reaching
 * that plugin's types, properties and methods only by reflection through the assembly and config
 * captured in the first step of Suite. Suite registers under the key "spellcraft" and runs its
 * steps in a fixed order, each one a coroutine that records values with Put and failed conditions
 * with Expect on a TestPilot.Check. Later steps depend on what earlier ones leave behind: spells
 * learned, school skills raised, boss global keys added and the Spellcraft switch left on. The
 * last step removes the added keys and resets the settings, God mode and environment. Camera
 * framing is static state shared by every step through Frame and Unframe.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Developer test suite for The Lodge's Spellcraft college, run in a live game: the tome
    // trade at the ring warden and at the tome stall, the spell book kept on the character,
    // the Ond bar on the HUD, the spell menu, the spell glow in each hand, casts of every
    // school measured for cost and effect with screen shots, and all of it gone again with
    // Spellcraft off.
    internal static class PilotSpellcraft
    {
        /// <summary>
        /// Suite key, used both for the entry in TestPilot.Suites and as the group name passed to
        /// every t.Run.
        /// </summary>
        private const string S = "spellcraft";
        /// <summary>
        /// Hand indexes handed straight to the plugin's CastNow, Equip, InHand and Shown methods,
        /// and used by Glow to choose which hand bone to search.
        /// </summary>
        private const int Right = 0, Left = 1;
        /// <summary>
        /// Serves both as the config section name and as the short type name, so Prop(Section, ...)
        /// and Invoke(Section, ...) resolve to the type CysaRa.Lodge.Spellcraft through T.
        /// </summary>
        private const string Section = "Spellcraft";
        /// <summary>
        /// Id of the Ond bar in BarApi; BarShown looks up the bar's rect by this id.
        /// </summary>
        private const string BarId = "cysara.lodge.ond";

        // The tester is moved to dry, even land away from any place, with empty hands,
        // before the checks start.
        private static System.Collections.IEnumerator Stage(TestPilot.Check c)
        {
            var me = PilotKit.Me;
            // The starting spot, the water state and both held items are recorded before anything
            // changes, so a failed stage can be read against where the tester began.
            c.Put("stood_at", me.transform.position.ToString("F0"));
            c.Put("stood_swimming", me.IsSwimming() || me.InWater());
            c.Put("stood_right", me.RightItem != null ? me.RightItem.m_shared.m_name : "empty");
            c.Put("stood_left", me.LeftItem != null ? me.LeftItem.m_shared.m_name : "empty");
            // An attached tester is released before the hands are emptied and before any teleport.
            if (me.IsAttached()) me.AttachStop();
            me.UnequipAllItems();
            // The current spot is kept when the tester is out of water and GoodStage passes.
            // Otherwise up to eight spots from PilotDev5.FlatLand are tried, each checked with
            // GoodStage. When none passes, the last spot tried is kept and good stays false.
            bool good = !me.IsSwimming() && !me.InWater() && GoodStage(me.transform.position);
            var where = me.transform.position;
            for (int i = 0; i < 8 && !good; i++)
            {
                where = PilotDev5.FlatLand(me.transform.position);
                good = GoodStage(where);
            }
            c.Put("stage_found", good);
            // A teleport happens only when the chosen spot is more than a metre away on the XZ
            // plane, so a starting spot that already passed costs no move.
            if (Utils.DistanceXZ(where, me.transform.position) > 1f)
                yield return PilotDev5.TeleportNear(where, c, 0f);
            // Settle runs even without a teleport, so the checks below see a tester standing on
            // the ground wherever that was possible within its three second limit.
            yield return Settle(me);
            // Hands are emptied again after the move and the settling, so the final Expect on
            // empty hands reads the state after the teleport.
            me.UnequipAllItems();
            c.Put("stage_at", me.transform.position.ToString("F0"));
            // The value from ClearGrowth around the stage, within 24 metres, is recorded as found.
            c.Put("stage_cleared", PilotDev5.ClearGrowth(me.transform.position, 24f));
            // These expectations come after the move, so even when no good stage was found the
            // tester stands at the last spot tried and the remaining steps still run there.
            c.Expect(good, "no open dry land away from places was found");
            c.Expect(!me.IsSwimming() && !me.InWater(), "the tester still stands in water");
            c.Expect(me.RightItem == null && me.LeftItem == null, "the tester still holds something in a hand");
        }
        /// <summary>
        /// Returns true when the zone system or its location table is missing, so any spot counts
        /// as far when there is no location data. Otherwise it returns false as soon as one placed
        /// location lies closer than apart on the XZ plane; with apart 60, a location 59 m away
        /// fails the spot and one 61 m away does not.
        /// </summary>
        private static bool FarFromPlaces(Vector3 at, float apart)
        {
            var zs = ZoneSystem.instance;
            if (zs == null || zs.m_locationInstances == null) return true;
            foreach (var li in zs.m_locationInstances.Values)
                if (Utils.DistanceXZ(li.m_position, at) < apart) return false;
            return true;
        }
        /// <summary>
        /// A stage must pass PilotDev5.DryFlat with 1.5 and lie at least 60 metres from every
        /// placed location.
        /// </summary>
        private static bool GoodStage(Vector3 at) => PilotDev5.DryFlat(at, 1.5f) && FarFromPlaces(at, 60f);

        /// <summary>
        /// Foe kinds in the order HittableFoe and Rune try them; the first that spawns and that
        /// PowerApi.CanHit lets this player hit is the one used.
        /// </summary>
        private static readonly string[] Targets = { "Greydwarf_Elite", "Skeleton", "Draugr", "Troll" };

        /// <summary>
        /// The plugin assembly, set by the first step of Suite. It is reset to null when the plugin
        /// or its Spellcraft types are missing, and Suite stops after that step; while it is null T
        /// returns null.
        /// </summary>
        private static System.Reflection.Assembly _asm;
        /// <summary>
        /// The plugin's config file; Setting and the direct writes to the Lodge switch go through
        /// it.
        /// </summary>
        private static BepInEx.Configuration.ConfigFile _cfg;
        /// <summary>
        /// True while Frame has taken over the camera; it makes Frame disable the game camera and
        /// store the HUD state only on the first call of a framing, and makes Unframe do nothing
        /// when nothing was framed.
        /// </summary>
        private static bool _framed;
        /// <summary>
        /// Whether the HUD was active when framing began, so Unframe turns it back on only when it
        /// had been on.
        /// </summary>
        private static bool _hudWas;
        /// <summary>
        /// Global keys this suite set itself in Bolts; the tidy-up step removes only these, so keys
        /// the world already held stay in place.
        /// </summary>
        private static readonly List<string> AddedKeys = new List<string>();
        // the boss keys the bolt checks set for the world
        private static readonly string[] GateKeys =
        {
            "defeated_eikthyr", "defeated_gdking", "defeated_bonemass",
        };

        /// <summary>
        /// Register only adds the entry; TestPilot later runs Suite with itself as the argument.
        /// </summary>
        internal static void Register() => TestPilot.Suites[S] = Suite;

        /// <summary>
        /// Every name is prefixed with "CysaRa.Lodge."; the null-conditional yields null while _asm
        /// is unset.
        /// </summary>
        private static Type T(string name) => _asm?.GetType("CysaRa.Lodge." + name);
        /// <summary>
        /// Reads a static property; it returns null when the type or the property is not found, so
        /// the casts in On and the other wrappers fail on a missing member rather than passing
        /// quietly.
        /// </summary>
        private static object Prop(string type, string name) => AccessTools.Property(T(type), name)?.GetValue(null);
        private static object Invoke(string type, string method, params object[] args)
        {
            // A missing static method throws MissingMethodException here, so a renamed or removed
            // member fails the running step instead of returning null to a cast further on.
            var m = AccessTools.Method(T(type), method);
            if (m == null) throw new MissingMethodException(type, method);
            return m.Invoke(null, args);
        }
        /// <summary>
        /// Ond is the current pool and OndMax its cap; LastCost, LastPower and, further down,
        /// LastDual describe the most recent cast and are read straight after Cast.
        /// Convert.ToSingle lets these accept any numeric property type.
        /// </summary>
        private static bool On => (bool)Prop(Section, "On");
        private static float Ond => Convert.ToSingle(Prop(Section, "Ond"));
        private static float OndMax => Convert.ToSingle(Prop(Section, "OndMax"));
        private static float LastCost => Convert.ToSingle(Prop(Section, "LastCost"));
        private static float LastPower => Convert.ToSingle(Prop(Section, "LastPower"));

        /// <summary>
        /// Writes BoxedValue on an existing entry in the Spellcraft section; the config indexer
        /// does not create missing entries, so a key absent from the plugin throws here.
        /// </summary>
        private static void Setting(string key, object value) => _cfg[new ConfigDefinition(Section, key)].BoxedValue = value;
        /// <summary>
        /// Refills the pool through the plugin's FillOnd; it is called before each measured cast so
        /// the Ond left never limits the result.
        /// </summary>
        private static void Fill() => Invoke(Section, "FillOnd");

        private static void SetOnd(Player p, float value)
        {
            // the player's state holds the current Ond in its field ond
            object st = Invoke(Section, "State", p);
            // Writes the field directly, which lets Hud_ and Regen set any level, including 0 and
            // fractions of the cap.
            Traverse.Create(st).Field("ond").SetValue(value);
        }

        /// <summary>
        /// Counts inventory items named "$item_coins". TomeTrade relies on this count reflecting
        /// the wallet while the wallet is active, and reads a count other than 80 after
        /// CoinWallet.Set as the wallet being off.
        /// </summary>
        private static int Coins(Player p) => p.GetInventory().CountItems("$item_coins", -1, true);

        private static void NoCoins(Player p)
        {
            // the bag and the wallet alike
            CoinWallet.Set(p, 0);
            // The items are copied into a new list first, because removing items while enumerating
            // the inventory's live list would break the enumeration.
            foreach (var i in new List<ItemDrop.ItemData>(p.GetInventory().GetAllItems()))
                if (PilotKit.IsCoins(i)) p.GetInventory().RemoveItem(i);
        }

        /// <summary>
        /// Matches tomes by the exact drop prefab name "MPL_Tome_" plus the spell id and skips
        /// items without a drop prefab; the count is what the trade checks compare to 0 or 1.
        /// </summary>
        private static List<ItemDrop.ItemData> Tomes(Player p, string spell)
        {
            var found = new List<ItemDrop.ItemData>();
            foreach (var it in p.GetInventory().GetAllItems())
                if (it != null && it.m_dropPrefab != null && it.m_dropPrefab.name == "MPL_Tome_" + spell) found.Add(it);
            return found;
        }

        /// <summary>
        /// Thin wrappers over the plugin's static methods. Learn, Buy and Equip return a string
        /// that the checks treat as empty on success and as a reason code otherwise, such as "off",
        /// "coins", "skill", "known", "shut" or "not_known".
        /// </summary>
        private static bool Cast(int hand, bool dual) => (bool)Invoke(Section, "CastNow", hand, dual);
        private static string Learn(string id) => Convert.ToString(Invoke(Section, "Learn", id));
        private static string Buy(string id) => Convert.ToString(Invoke(Section, "Buy", id));
        private static string Equip(int hand, string id) => Convert.ToString(Invoke(Section, "Equip", hand, id));
        private static bool Knows(string id) => (bool)Invoke(Section, "Known", id);
        private static int Skill(string school) => Convert.ToInt32(Invoke(Section, "SkillLevel", school));

        private static Transform Glow(Player p, int hand)
        {
            // Glow searches only the direct children of the hand transform from VisEquipment,
            // because Transform.Find with a plain name does not descend further, and it returns
            // null when there is no VisEquipment, no hand or no glow.
            var v = p.GetComponent<VisEquipment>();
            var parent = v != null ? (hand == Right ? v.m_rightHand : v.m_leftHand) : null;
            return parent != null ? parent.Find("MPL_SpellGlow") : null;
        }

        private static bool BarShown()
        {
            // The bar counts as shown only when BarApi has a rect for it and the rect's object is
            // active in the hierarchy, so a bar under an inactive parent counts as hidden.
            var rt = CysaRa.Api.BarApi.RectOf(BarId);
            return rt != null && rt.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// A foe to hit with a spell: growth in the line of fire is cleared, then each of the
        /// usual kinds is spawned ahead in turn. The first one this player may hit is returned;
        /// any other is removed again. Null when none of them can be hit.
        /// </summary>
        private static Character HittableFoe(Player p, float ahead, TestPilot.Check c)
        {
            // Growth is cleared six metres beyond the spawn distance, so anything standing in the
            // path between caster and foe is taken away before the first cast.
            int grown = PilotDev5.ClearGrowth(p.transform.position, ahead + 6f);
            if (grown > 0) c.Note("cleared " + grown + " tree(s), rock(s) or bush(es) out of the line of fire");
            foreach (string name in Targets)
            {
                // Each kind is spawned ahead at the given distance; a null spawn is skipped
                // without a note.
                Character ch = PilotDev5.Foe(name, ahead);
                if (ch == null) continue;
                // A foe this player may not hit is removed before the next kind is tried, so at
                // most one spawned foe is left standing.
                if (CysaRa.Api.PowerApi.CanHit(p, ch))
                    return ch;
                c.Note(name + " is no foe to this player here, so the next kind stands in");
                PilotKit.Remove(ch.gameObject);
            }
            return null;
        }

        /// <summary>
        /// Turns the caster to face the point, with the look direction and pitch aimed at it too.
        /// </summary>
        private static void Aim(Player p, Vector3 at)
        {
            // PilotDev5.Face turns the body; the look direction and pitch below are set separately
            // so a cast aims up or down at the point as well.
            PilotDev5.Face(p, at);
            var d = at - p.GetEyePoint();
            // Points within 0.1 m of the eye leave the look untouched, since no usable direction
            // can be drawn from so short a vector.
            if (d.sqrMagnitude > 0.01f)
            {
                p.SetLookDir(d.normalized);
                float flat = new Vector2(d.x, d.z).magnitude;
                // Pitch is the negative of the elevation angle in degrees, so a point below the
                // eye gives a positive pitch: a target 1 m below at 2 m flat distance gives
                // atan2(-1, 2) ≈ -26.6° and a pitch of about 26.6. The flat distance is clamped at
                // 0.01 so a point straight above or below still gives close to ±90.
                Traverse.Create(p).Field("m_lookPitch").SetValue(-Mathf.Atan2(d.y, Mathf.Max(0.01f, flat)) * Mathf.Rad2Deg);
                p.SetMouseLook(Vector2.zero);
            }
        }

        private static IEnumerator Settle(Player p)
        {
            // waits up to three seconds for the tester to stand still on the ground
            for (float w = 0f; w < 3f && (!p.IsOnGround() || p.IsAttached() || p.IsSwimming() || p.InAttack()); w += 0.1f)
            {
                if (p.IsAttached()) p.AttachStop();
                yield return new WaitForSeconds(0.1f);
            }
        }

        private static void Daylight()
        {
            // Without an EnvMan nothing changes; the tidy-up step clears the same three values
            // again.
            if (EnvMan.instance == null) return;
            EnvMan.instance.SetForceEnvironment("Clear");
            EnvMan.instance.m_debugTimeOfDay = true;
            // With m_debugTimeOfDay set, the day clock is held at 0.5 of the day cycle until the
            // tidy-up releases it.
            EnvMan.instance.m_debugTime = 0.5f;
        }

        /// <summary>
        /// The camera placed about the player, turned by the given angle and aimed at the focus,
        /// with the HUD hidden meanwhile. Released again with <see cref="Unframe"/>.
        /// </summary>
        private static void Frame(Vector3 focus, float turn, float far)
        {
            var p = PilotKit.Me;
            if (GameCamera.instance == null || p == null) return;
            // Only the first call of a framing disables the game camera and hides the HUD; later
            // calls before Unframe only move the camera, so the stored HUD state is not
            // overwritten with the hidden state.
            if (!_framed)
            {
                _framed = true;
                GameCamera.instance.enabled = false;
                _hudWas = Hud.instance != null && Hud.instance.gameObject.activeSelf;
                if (_hudWas) Hud.instance.gameObject.SetActive(false);
            }
            // The offset starts from the player's backward direction and is turned by the given
            // angle about the vertical axis: 0 puts the camera behind the player and 180 in front
            // of them.
            var away = Quaternion.Euler(0f, turn, 0f) * (p.transform.forward * -1f);
            var camera = GameCamera.instance.transform;
            // The camera stands far metres from the focus on the XZ plane at a fixed 1.6 m above
            // the player's feet, whatever the focus height; with far 6 it is 6 m out and then
            // looks at the focus.
            camera.position = new Vector3(focus.x, p.transform.position.y + 1.6f, focus.z) + away * far;
            camera.LookAt(focus);
        }

        private static void Unframe()
        {
            // Calling Unframe without a framing does nothing, which makes it harmless in the
            // tidy-up step and after a step that ended early.
            if (!_framed) return;
            _framed = false;
            if (GameCamera.instance != null) GameCamera.instance.enabled = true;
            if (_hudWas && Hud.instance != null) Hud.instance.gameObject.SetActive(true);
        }

        private static IEnumerator Screen(string name, TestPilot.Check c)
        {
            // Waiting for the end of the frame makes the capture include the fully rendered frame.
            yield return new WaitForEndOfFrame();
            // The file name joins the shot name with the run tag from TestPilot.Instance, so shots
            // from different runs do not overwrite each other.
            string path = Path.Combine(PilotDev5.ShotDir(), name + "_" + TestPilot.Instance.Tag + ".png");
            bool wrote = false;
            try
            {
                // ScreenCapture is looked up by its assembly-qualified name; when that module or
                // its method cannot be found the chain of nulls leads to no file and a failed
                // Expect, not an exception.
                var sc = Type.GetType("UnityEngine.ScreenCapture, UnityEngine.ScreenCaptureModule");
                var grab = sc != null ? sc.GetMethod("CaptureScreenshotAsTexture", Type.EmptyTypes) : null;
                var tex = grab != null ? grab.Invoke(null, null) as Texture2D : null;
                if (tex != null)
                {
                    File.WriteAllBytes(path, tex.EncodeToPNG());
                    // The captured texture is destroyed once it has been encoded, so repeated
                    // shots do not leave textures behind.
                    UnityEngine.Object.Destroy(tex);
                    wrote = true;
                }
            }
            catch (Exception e) { TestPilot.Log("spellcraft screen shot failed: " + e.Message); }
            c.Put("shot_" + name, wrote ? path : "not saved");
            c.Expect(wrote, "the screen shot " + name + " was not saved");
            TestPilot.Log("screenshot " + path);
            // A real-time wait, so the pause after the shot is not stretched or skipped by the
            // game's time scale.
            yield return new WaitForSecondsRealtime(0.3f);
        }

        private static IEnumerator Suite(TestPilot t)
        {
            // 0 The Lodge with Spellcraft wired in, everything else off
            PluginInfo info = null;
            // The first step runs synchronously; every later step depends on _asm and _cfg, which
            // only this step sets.
            yield return t.Run(S, "Lodge 0.6.0 or newer loaded with the Spellcraft settings", c =>
            {
                // TryGetValue leaves info null when the plugin is not loaded, and the
                // null-conditional in the next check turns that into a failed Expect.
                BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("cysara.lodge", out info);
                if (!c.Expect(info?.Instance != null, "Lodge not loaded")) return;
                _asm = info.Instance.GetType().Assembly;
                _cfg = info.Instance.Config;
                c.Put("version", info.Metadata.Version.ToString());
                // A version below 0.6.0 only fails this check; the run goes on as long as the
                // Spellcraft types exist.
                c.Expect(info.Metadata.Version >= new System.Version(0, 6, 0), "Lodge is older than 0.6.0");
                // Without the Spellcraft or SpellMenu type, _asm is reset so Suite stops right
                // after this step.
                if (!c.Expect(T(Section) != null && T("SpellMenu") != null, "this Lodge has no Spellcraft")) { _asm = null; return; }
                // Each of the six settings is checked. A missing one only fails, except the master
                // switch, which also stops the run, because every later step writes it through
                // Setting and the indexer would throw.
                foreach (string key in new[] { Section, "School of Eyding", "School of Graedsla", "Ond regen", "Spell cost", "Spell menu key" })
                    c.Expect(_cfg.ContainsKey(new ConfigDefinition(Section, key)), "no setting " + key);
                if (!_cfg.ContainsKey(new ConfigDefinition(Section, Section))) { _asm = null; return; }
                c.Expect(Equals(_cfg[new ConfigDefinition(Section, Section)].DefaultValue, false), "Spellcraft does not start off");
                // The Lodge itself is turned on, Spellcraft starts off, and both multipliers are
                // set to 1, the neutral values the measured checks in later steps assume.
                _cfg[new ConfigDefinition("Lodge", "The Lodge")].BoxedValue = true;
                Setting(Section, false);
                Setting("Ond regen", 1f);
                Setting("Spell cost", 1f);
                Daylight();
            });
            // Ends the whole suite when the first step found no usable Spellcraft.
            if (_asm == null) yield break;

            // a dry, even, open stage off every path, before the players stand
            yield return t.Run(S, "the tester on open dry land, away from any place, with empty hands", c => Stage(c), 150f);
            // The order matters: Ready empties the book that Off and TomeTrade expect empty,
            // TomeTrade teaches the spell that Hands and Streams equip, Bolts sets the boss keys
            // and skill 25 that Dual and Rune need, and the spell eldrun stays unlearned until
            // Rune so Hands can show it refused.
            yield return t.Run(S, "an empty spell book, no Megin asked for", c => Ready(c), 60f);
            yield return t.Run(S, "setting off: nothing sells, learns, shows or casts", c => Off(c, "before"), 30f);
            yield return t.Run(S, "tomes: no coins no tome, the price paid once, read once, the tome spent", c => TomeTrade(c), 90f);
            yield return t.Run(S, "the Ond bar on the HUD", c => Hud_(c), 60f);
            yield return t.Run(S, "The Lodge off, Spellcraft on: the tome stall sells, the tome teaches, the spell casts, the bar shows", c => Alone(c), 90f);
            yield return t.Run(S, "the spell menu", c => Menu(c), 90f);
            yield return t.Run(S, "the tome list at the ring warden", c => Vendor(c), 60f);
            yield return t.Run(S, "hands: an empty hand glows, a weapon hides it, the light stays low", c => Hands(c), 90f);
            yield return t.Run(S, "the three streams: Ond paid each tick, damage dealt, skill rises", c => Streams(c), 180f);
            yield return t.Run(S, "the three bolts: charge spells, Ond paid, damage dealt", c => Bolts(c), 180f);
            yield return t.Run(S, "dual cast: needs its perk, 2.2 times the power for 2.8 times the Ond", c => Dual(c), 90f);
            yield return t.Run(S, "the fire rune: laid, bursts under a foe, stays calm", c => Rune(c), 120f);
            yield return t.Run(S, "restoration: the healing hand, the mercy chant and the ward", c => Restoration(c), 180f);
            // The motion and arsenal suites receive the plugin assembly plus this class's Learn
            // and Fill as delegates, and run against the same check.
            yield return t.Run(S, "cast motion through the real keys: every cast type, either hand and both, walking while casting", c => PilotSpellMotion.Run(_asm, c, Learn, Fill), 300f);
            yield return t.Run(S, "destruction, every spell through the real keys: learned, cast, effect measured, shot mid cast", c => PilotSpellArsenal.Run(_asm, c, "eyding", Learn, Fill), 420f);
            yield return t.Run(S, "restoration, every spell through the real keys: learned, cast, effect measured, shot mid cast", c => PilotSpellArsenal.Run(_asm, c, "graedsla", Learn, Fill), 300f);
            yield return t.Run(S, "change, every spell through the real keys: learned, cast, effect measured, shot mid cast", c => PilotSpellArsenal.Run(_asm, c, "umskipti", Learn, Fill), 300f);
            yield return t.Run(S, "summoning, every spell through the real keys: learned, cast, effect measured, shot mid cast", c => PilotSpellArsenal.Run(_asm, c, "saering", Learn, Fill), 300f);
            yield return t.Run(S, "illusion, every spell through the real keys: learned, cast, effect measured, shot mid cast", c => PilotSpellArsenal.Run(_asm, c, "sjonhverfing", Learn, Fill), 300f);
            yield return t.Run(S, "loot tomes: crypt, cave and mine chests hide tomes of their rank", c => Loot(c), 60f);
            yield return t.Run(S, "Ond comes back by itself and the settings scale it", c => Regen(c), 60f);
            yield return t.Run(S, "a closed school casts nothing", c => School(c), 30f);
            yield return t.Run(S, "setting off again: nothing shows or casts", c => Off(c, "after"), 30f);
            yield return t.Run(S, "tidy up", c =>
            {
                Unframe();
                // Only the keys this suite added itself are removed.
                foreach (string k in AddedKeys) ZoneSystem.instance.RemoveGlobalKey(k);
                c.Put("keys_removed", string.Join(",", AddedKeys.ToArray()));
                AddedKeys.Clear();
                Setting(Section, false);
                Setting("Ond regen", 1f);
                Setting("Spell cost", 1f);
                // God mode is left on at the end, the same state Restoration restores after its
                // damage checks.
                PilotKit.Me.SetGodMode(true);
                if (EnvMan.instance != null)
                {
                    // An empty name releases the forced environment set by Daylight.
                    EnvMan.instance.SetForceEnvironment("");
                    EnvMan.instance.m_debugTimeOfDay = false;
                }
            });
        }

        private static IEnumerator Ready(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            yield return new WaitForSeconds(1f);
            // The Lodge rank and the stored book string are recorded before the book is emptied,
            // so a failed start can be traced.
            c.Put("lodge_rank", Invoke("Lodge", "RankOf", p));
            c.Put("book_before", TestPilot.Short(CysaRa.Api.PlayerDataApi.Get(p, "MPL_Spells"), 200));
            // every check starts from an empty book and from skill 1 in each school
            CysaRa.Api.PlayerDataApi.Set(p, "MPL_Spells", "");
            // The saved string is emptied and the plugin's Forget is called as well, so both the
            // stored book and the live state start empty.
            Invoke(Section, "Forget");
            c.Expect(!Knows("eldtunga") && !Knows("eldskeyti") && !Knows("laeknishond"), "the spell book did not start empty");
            // All later skill thresholds, such as 20 for dual casting and 25 and 40 for learning,
            // are reached from this starting level of 1 through SetSkill.
            c.Expect(Skill("eyding") == 1 && Skill("graedsla") == 1, "the school skills did not start at 1");
            // tomes left in the bag from earlier runs are removed, and every tome must be
            // an item in this game
            foreach (string spell in new[] { "eldtunga", "hrimgustr", "leiptr", "eldskeyti", "isbroddr",
                                             "thrumufleinn", "eldrun", "laeknishond", "vordr", "liknargaldr" })
            {
                // Tomes left from earlier runs are removed, so the counts of 0 and 1 in TomeTrade
                // and Alone start from nothing.
                foreach (var old in Tomes(p, spell)) p.GetInventory().RemoveItem(old);
                c.Expect(ZNetScene.instance.GetPrefab("MPL_Tome_" + spell) != null,
                    "the tome of " + spell + " is no item in this game");
            }
        }

        private static IEnumerator Off(TestPilot.Check c, string when)
        {
            var p = PilotKit.Me;
            // The second of waiting gives the plugin time to react to the switch before On and the
            // visuals are read.
            Setting(Section, false);
            yield return new WaitForSeconds(1f);
            c.Expect(!On, "Spellcraft is on with the setting off");
            // Coins are counted before the refused calls so any movement of coins shows up. The
            // buy and learn refusals are tried only in the "before" run, while the book is still
            // empty.
            int coins = Coins(p);
            if (when == "before")
            {
                c.Expect(Buy("eldtunga") == "off", "a tome sold with the setting off");
                c.Expect(Learn("eldtunga") == "off", "a spell was learned with the setting off");
                c.Expect(!Knows("eldtunga"), "a spell is in the book with the setting off");
            }
            c.Expect(Coins(p) == coins, "coins moved with the setting off");
            c.Expect(!Cast(Right, false), "a spell cast with the setting off");
            c.Expect(!(bool)Invoke(Section, "Shown", p, Right) && !(bool)Invoke(Section, "Shown", p, Left), "a spell shows with the setting off");
            c.Expect(Glow(p, Right) == null && Glow(p, Left) == null, "a hand glows with the setting off");
            c.Expect(!BarShown(), "the Ond bar shows with the setting off");
            var zdo = p.GetComponent<ZNetView>().GetZDO();
            // Zero in both ZDO ints means no hand spell is published to other players.
            c.Expect(zdo.GetInt("MPL_SpellR", 0) == 0 && zdo.GetInt("MPL_SpellL", 0) == 0, "the hands are still published with the setting off");
            // The menu is asked to open anyway and is then closed without condition, so a menu
            // that did open does not stay on screen for the next step.
            Invoke("SpellMenu", "Open", "eyding");
            yield return new WaitForSeconds(0.3f);
            c.Expect(!(bool)Prop("SpellMenu", "IsOpen"), "the spell menu opens with the setting off");
            Invoke("SpellMenu", "Close");
        }

        private static IEnumerator TomeTrade(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            // Both schools are opened with the master switch, so the prices and ranks below are
            // not held back by a closed school.
            Setting(Section, true);
            Setting("School of Eyding", true);
            Setting("School of Graedsla", true);
            yield return new WaitForSeconds(0.5f);
            if (!c.Expect(On, "Spellcraft stays off with the setting on")) yield break;
            c.Put("bosses", Prop(Section, "Bosses"));
            // the wallet, where CoinWallet keeps it, is emptied with the bag: a check that
            // asks for no coins must see none in either place
            c.Put("wallet_before", CoinWallet.Held(p));
            NoCoins(p);
            if (!c.Expect(Coins(p) == 0, "the pilot still holds " + Coins(p) + " coins after the bag and the wallet were emptied")) yield break;
            // The trade is traced with a 50 coin price: with 0 coins and with 49 coins the result
            // is "coins"; adding 101 makes 150, the apprentice tome eldskeyti is then refused with
            // "skill" at skill 1 and costs nothing, and the novice tome eldtunga leaves 100.
            string refused = Buy("eldtunga");
            c.Put("buy_without_coins", refused);
            c.Expect(refused == "coins" && Tomes(p, "eldtunga").Count == 0, "a tome sold without coins: " + refused);
            // under the price the tome stays unbought and no coins are taken
            PilotKit.Give("Coins", 49);
            string under = Buy("eldtunga");
            c.Expect(under == "coins" && Coins(p) == 49 && Tomes(p, "eldtunga").Count == 0, "49 coins bought a 50 coin tome or were taken: " + under + ", " + Coins(p) + " left");
            PilotKit.Give("Coins", 101);
            int before = Coins(p);
            string wrongRank = Buy("eldskeyti");
            c.Put("buy_apprentice_at_skill_1", wrongRank);
            c.Expect(wrongRank == "skill" && Coins(p) == before && Tomes(p, "eldskeyti").Count == 0,
                "an apprentice tome sold to a novice: " + wrongRank);
            string bought = Buy("eldtunga");
            c.Put("buy", bought.Length == 0 ? "ok" : bought);
            c.Put("paid", before - Coins(p));
            c.Expect(bought.Length == 0, "the tome was not sold: " + bought);
            c.Expect(before - Coins(p) == 50, "the tome took " + (before - Coins(p)) + " coins, not 50");
            c.Expect(Tomes(p, "eldtunga").Count == 1, "the bag holds " + Tomes(p, "eldtunga").Count + " tomes after one sale");
            c.Expect(!Knows("eldtunga"), "buying the tome already taught the spell");
            // the bag is opened to show the tome, then closed again
            InventoryGui.instance.Show(null, 1);
            yield return new WaitForSecondsRealtime(1f);
            yield return Screen("spellcraft_tome_bag", c);
            InventoryGui.instance.Hide();
            yield return new WaitForSecondsRealtime(0.4f);
            var made = Tomes(p, "eldtunga");
            if (made.Count == 1)
            {
                c.Put("tome_name", Localization.instance.Localize(made[0].m_shared.m_name));
                // ConsumeItem on the tome counts as reading it: the spell must be known and the
                // tome gone afterwards.
                p.ConsumeItem(p.GetInventory(), made[0]);
            }
            c.Expect(Knows("eldtunga"), "reading the tome did not teach the spell");
            c.Expect(Tomes(p, "eldtunga").Count == 0, "the tome was not spent by reading it");
            // The first spell learned into an empty book is expected in the right hand.
            c.Expect(Convert.ToString(Invoke(Section, "InHand", Right)) == "eldtunga", "the first spell did not go to the right hand");
            // the tome of a spell already known is not sold and costs nothing
            before = Coins(p);
            string known = Buy("eldtunga");
            c.Put("buy_again", known);
            c.Expect(known == "known" && Coins(p) == before && Tomes(p, "eldtunga").Count == 0, "the tome of a known spell sold again: " + known);
            // a spare tome of a known spell is not spent by reading it; it is dropped for a shot
            var spare = PilotKit.Give("MPL_Tome_eldtunga", 1);
            if (c.Expect(spare != null, "a spare tome could not be made"))
            {
                p.ConsumeItem(p.GetInventory(), spare);
                c.Expect(Tomes(p, "eldtunga").Count == 1, "a tome of a known spell was spent");
                // The world drop is made from the spare's data and the bag copy is removed
                // separately, so the bag count for eldtunga returns to 0.
                ItemDrop.DropItem(spare, 1, p.transform.position + p.transform.forward * 1.6f + Vector3.up * 0.5f,
                    Quaternion.identity);
                p.GetInventory().RemoveItem(spare);
                yield return new WaitForSeconds(1.5f);
                Frame(p.transform.position + p.transform.forward * 1.6f + Vector3.up * 0.2f, 150f, 2f);
                yield return new WaitForSeconds(0.4f);
                yield return PilotDev5.Shot("spellcraft_tome_drop", c);
                Unframe();
                // Every world drop whose name starts with MPL_Tome_ is removed, not only the one
                // just dropped.
                foreach (var d in UnityEngine.Object.FindObjectsOfType<ItemDrop>())
                    if (d != null && d.name.StartsWith("MPL_Tome_", StringComparison.Ordinal))
                        PilotKit.Remove(d.gameObject);
            }
            // too advanced for the school is refused too
            var hard = PilotKit.Give("MPL_Tome_eldskeyti", 1);
            if (hard != null)
            {
                // An apprentice tome read at skill 1 must stay unread and stay in the bag; it is
                // then removed by hand.
                p.ConsumeItem(p.GetInventory(), hard);
                c.Expect(!Knows("eldskeyti") && Tomes(p, "eldskeyti").Count == 1, "an apprentice tome was read at skill 1");
                p.GetInventory().RemoveItem(hard);
            }
            // the book survives on the character
            string saved = CysaRa.Api.PlayerDataApi.Get(p, "MPL_Spells");
            c.Put("saved", TestPilot.Short(saved, 240));
            c.Expect(saved.Contains("eldtunga"), "the book was not saved on the character");
            NoCoins(p);
            // and a tome can be paid out of the coin wallet too
            CoinWallet.Set(p, 80);
            if (Coins(p) == 80)
            {
                string paid = Buy("laeknishond");
                c.Put("buy_from_wallet", paid.Length == 0 ? "ok" : paid);
                c.Expect(paid.Length == 0 && Coins(p) == 30 && Tomes(p, "laeknishond").Count == 1,
                    "a tome paid from the wallet took " + (80 - Coins(p)) + " coins, not 50: " + paid);
                foreach (var made2 in Tomes(p, "laeknishond")) p.ConsumeItem(p.GetInventory(), made2);
                c.Expect(Knows("laeknishond"), "the tome paid from the wallet did not teach its spell");
            }
            else c.Note("the coin wallet is off here, so paying from the wallet was not tried");
            // Coins are cleared again, so the next steps start with none.
            NoCoins(p);
        }

        private static IEnumerator Alone(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            // the Lodge off, Spellcraft still on: its own switch gates itself, and turning
            // The Lodge off must change nothing of how it shows, works or is sold
            var lodge = new ConfigDefinition("Lodge", "The Lodge");
            // Only The Lodge's switch is turned off here; the early exit below and the end of this
            // step both turn it back on.
            _cfg[lodge].BoxedValue = false;
            Setting(Section, true);
            yield return new WaitForSeconds(1f);
            // The stall stays null when any lookup in the try block throws, and the failure is
            // recorded as a failed Expect.
            GameObject stall = null;
            try
            {
                // the stall piece is registered in the hammer and must stay offered while
                // The Lodge is off
                var off = T("Lodge");
                c.Put("lodge_on", AccessTools.Property(off, "On")?.GetValue(null));
                c.Expect(!(bool)AccessTools.Property(off, "On").GetValue(null), "The Lodge is still on");
                c.Expect(On, "Spellcraft is off while The Lodge is off");
                // The stall is looked up in the hammer's build table by prefab name, then its
                // Piece is checked for being enabled and for needing the workbench.
                var hammer = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Hammer") : null;
                var table = hammer != null ? hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
                var built = table != null
                    ? table.m_pieces.Find(prefab => prefab != null && prefab.name == "MPL_SpellStall") : null;
                c.Expect(built != null, "the tome stall is not in the hammer");
                var piece = built != null ? built.GetComponent<Piece>() : null;
                c.Put("stall_category", piece != null ? piece.m_category.ToString() : "none");
                c.Expect(piece != null && piece.m_enabled, "the tome stall is not offered while Spellcraft is on");
                c.Expect(piece != null && piece.m_craftingStation != null && piece.m_craftingStation.m_name == "$piece_workbench",
                    "the tome stall does not need the workbench");
                // The stall is spawned 2.5 m ahead of the tester.
                stall = PilotKit.Spawn("MPL_SpellStall", PilotKit.Ahead(2.5f, 0f));
            }
            catch (Exception e) { c.Expect(false, "the stall check broke: " + e.Message); }

            // the stall is placed, shown, and its hover text and interaction checked
            if (!c.Expect(stall != null, "the tome stall could not be placed")) { _cfg[lodge].BoxedValue = true; yield break; }
            yield return new WaitForSeconds(1.5f);
            Frame(stall.transform.position + Vector3.up * 0.7f, 150f, 3.2f);
            yield return new WaitForSeconds(0.4f);
            yield return PilotDev5.Shot("spellcraft_stall", c);
            Unframe();
            var hover = stall.GetComponentInChildren<Hoverable>();
            string text = hover != null ? hover.GetHoverText() : "";
            c.Put("stall_hover", text.Replace("\n", " | "));
            // An empty text fails, and so does any "$" left in it, since that marks a localization
            // token still untranslated.
            c.Expect(text.Length > 0 && !text.Contains("$"), "the stall hover text is missing or not translated: " + text);
            NoCoins(p);
            // With exactly 100 coins the 50 coin price can be read from the difference.
            PilotKit.Give("Coins", 100);
            var reach = stall.GetComponentInChildren<Interactable>();
            // Interact is called on the first Interactable in the stall's children; the stall list
            // must then be open according to TalkMenu.AtStall.
            bool opened = reach != null && reach.Interact(p, false, false);
            yield return new WaitForSecondsRealtime(0.6f);
            c.Expect(opened && (bool)Prop("TalkMenu", "AtStall"), "using the stall did not open its tome list");
            yield return Screen("spellcraft_stall_list", c);
            // a tome is bought right there: the price leaves the pilot, the tome comes up
            // and teaches on reading
            int withCoins = Coins(p);
            try
            {
                // The purchase goes through the menu's own SpellBuy method; when it cannot be
                // found, the failed Invoke call throws and is turned into a failed Expect.
                AccessTools.Method(T("TalkMenu"), "SpellBuy").Invoke(null, new object[] { "hreinsun" });
            }
            catch (Exception e) { c.Expect(false, "buying at the stall broke: " + e.Message); }
            yield return new WaitForSecondsRealtime(0.4f);
            yield return Screen("spellcraft_stall_bought", c);
            Invoke("TalkMenu", "Close");
            c.Put("stall_paid", withCoins - Coins(p));
            var made = Tomes(p, "hreinsun");
            c.Expect(withCoins - Coins(p) == 50 && made.Count == 1,
                "the stall sold " + made.Count + " tomes for " + (withCoins - Coins(p)) + " coins");
            if (made.Count == 1) p.ConsumeItem(p.GetInventory(), made[0]);
            c.Expect(Knows("hreinsun"), "reading the stall tome did not teach the spell");
            // the spell shows from the book with The Lodge off, and casts from it too
            string was = Convert.ToString(Invoke(Section, "InHand", Right));
            Equip(Right, "hreinsun");
            Fill();
            // Poison is added first so the cleansing has something to remove that can be checked
            // afterwards.
            p.GetSEMan().AddStatusEffect(SEMan.s_statusEffectPoison, true);
            yield return new WaitForSeconds(0.3f);
            c.Expect(p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectPoison), "the pilot could not be poisoned for the check");
            float ond = Ond;
            c.Expect(Cast(Right, false), "the cleansing did not cast with The Lodge off");
            yield return new WaitForSeconds(0.3f);
            c.Put("stall_cast_ond", PilotKit.F(ond - Ond));
            c.Expect(!p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectPoison), "the cleansing left the poison on");
            c.Expect(ond - Ond > 1f, "the cleansing took no Ond");
            c.Expect(BarShown(), "the Ond bar is not on the HUD with The Lodge off");
            yield return Screen("spellcraft_lodge_off_hud", c);
            Equip(Right, was);
            PilotKit.Remove(stall);
            _cfg[lodge].BoxedValue = true;
            yield return new WaitForSeconds(0.5f);
        }

        private static System.Collections.IEnumerator Loot(TestPilot.Check c)
        {
            // The chest names and the expected tome ranks are parallel arrays: the chest at index
            // i must hide a tome of rank ranks[i].
            string[] chests = { "TreasureChest_forestcrypt", "TreasureChest_sunkencrypt",
                                "TreasureChest_mountaincave", "TreasureChest_dvergrtower",
                                "TreasureChest_charredfortress" };
            int[] ranks = { 2, 3, 4, 5, 5 };
            for (int i = 0; i < chests.Length; i++)
            {
                // Each chest is spawned 1.5 m further ahead than the one before: 3, 4.5, 6, 7.5
                // and 9 m.
                GameObject made = PilotKit.Spawn(chests[i], PilotKit.Ahead(3f + i * 1.5f, 2f));
                yield return new WaitForSeconds(0.5f);
                Container box = made != null ? made.GetComponent<Container>() : null;
                if (box == null)
                {
                    // A chest prefab without a Container is skipped with a note rather than
                    // failed.
                    c.Note(chests[i] + " is not in this game, skipped");
                    if (made != null) PilotKit.Remove(made);
                    continue;
                }
                // The third argument is the chance; 1 must always stock a tome and 0 must never
                // stock one, as the second call checks.
                bool stocked = (bool)Invoke("SpellLoot", "Stock", box, chests[i], 1f, 0.5f);
                string found = "";
                foreach (var item in box.GetInventory().GetAllItems())
                    if (item.m_dropPrefab != null && item.m_dropPrefab.name.StartsWith("MPL_Tome_", StringComparison.Ordinal))
                        found = item.m_dropPrefab.name.Substring("MPL_Tome_".Length);
                object spell = found.Length > 0 ? Invoke("SpellBook", "Spell", found) : null;
                // The rank is read from the field rank of the object SpellBook.Spell returns; with
                // no tome it stays 0 and the check fails.
                int rank = spell != null ? Traverse.Create(spell).Field("rank").GetValue<int>() : 0;
                c.Put(chests[i], found.Length > 0 ? found + " (rank " + rank + ")" : "none");
                c.Expect(stocked && rank == ranks[i], chests[i] + " should hide a rank " + ranks[i]
                    + " tome, found " + (found.Length > 0 ? found + " of rank " + rank : "none"));
                // the chance is the player's setting and is taken once per chest
                c.Expect(!(bool)Invoke("SpellLoot", "Stock", box, chests[i], 0f, 0.5f), chests[i] + " hid a tome at no chance");
                PilotKit.Remove(made);
            }
        }

        private static IEnumerator Hud_(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            Fill();
            yield return new WaitForSeconds(1f);
            c.Put("ond", PilotKit.F(Ond) + " of " + PilotKit.F(OndMax));
            int bosses = Convert.ToInt32(Prop(Section, "Bosses"));
            // The expected cap is 100, plus 10 per boss, plus half the summed skill levels above 1
            // in the two schools, rounded down. With 2 bosses and both skills at 1 that is 120;
            // with 3 bosses and both at 25 it is 100 + 30 + 24 = 154. Half a point of difference
            // is allowed.
            c.Expect(Mathf.Abs(OndMax - (100f + 10f * bosses + Mathf.Floor((Skill("eyding") - 1 + Skill("graedsla") - 1) * 0.5f))) < 0.5f,
                "the pool is " + PilotKit.F(OndMax) + " at " + bosses + " bosses");
            c.Expect(BarShown(), "the Ond bar is not on the HUD");
            // The pool is set to 45% of the cap so the shot shows a bar part full.
            SetOnd(p, OndMax * 0.45f);
            yield return new WaitForSeconds(0.3f);
            yield return Screen("spellcraft_hud", c);
        }

        private static int Cards()
        {
            // GameObject.Find and GetComponentsInChildren without arguments both skip inactive
            // objects, so only visible cards are counted and a closed menu gives 0.
            var tree = GameObject.Find("CysaRaSpellMenu");
            int n = 0;
            if (tree != null)
                foreach (var t in tree.GetComponentsInChildren<Transform>())
                    if (t.name == "Card") n++;
            return n;
        }

        private static IEnumerator Menu(TestPilot.Check c)
        {
            // Marking eldtunga as a favourite makes the favourites page expected to hold exactly
            // one card.
            Invoke(Section, "ToggleFav", "eldtunga");
            Invoke("SpellMenu", "Open", "eyding");
            // The waits are real time, so the menu is given its time even if it changes the game's
            // time scale.
            yield return new WaitForSecondsRealtime(1.2f);
            c.Expect((bool)Prop("SpellMenu", "IsOpen"), "the spell menu did not open");
            var tree = GameObject.Find("CysaRaSpellMenu");
            c.Expect(tree != null && tree.activeInHierarchy, "the spell menu is not on screen");
            c.Put("destruction_cards", Cards());
            c.Expect(Cards() == 17, "the destruction page shows " + Cards() + " spells, not 17");
            yield return Screen("spellcraft_menu", c);
            // restoration
            Invoke("SpellMenu", "Open", "graedsla");
            yield return new WaitForSecondsRealtime(0.8f);
            c.Put("restoration_cards", Cards());
            c.Expect(Cards() == 11, "the restoration page shows " + Cards() + " spells, not 11");
            yield return Screen("spellcraft_menu_restoration", c);
            // the favourites
            Invoke("SpellMenu", "Open", "favs");
            yield return new WaitForSecondsRealtime(0.8f);
            c.Expect(Cards() == 1, "the favourites page shows " + Cards() + " spells, not 1");
            yield return Screen("spellcraft_menu_favourites", c);
            Invoke("SpellMenu", "Close");
            yield return new WaitForSecondsRealtime(0.3f);
            c.Expect(GameObject.Find("CysaRaSpellMenu") == null, "the spell menu did not close");
        }

        private static IEnumerator Vendor(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            // 500 coins are given so the tome list has coins to show against, and are cleared
            // again at the end.
            PilotKit.Give("Coins", 500);
            Invoke("TalkMenu", "Open", p.transform);
            yield return new WaitForSecondsRealtime(0.4f);
            // The ring warden menu is opened at the tester's own transform, and its tome list is
            // opened through the SpellTomes method found by reflection.
            var m = AccessTools.Method(T("TalkMenu"), "SpellTomes");
            if (!c.Expect(m != null && (bool)Prop("TalkMenu", "IsOpen"), "the ring warden menu did not open")) yield break;
            m.Invoke(null, null);
            yield return new WaitForSecondsRealtime(1f);
            yield return Screen("spellcraft_tomes", c);
            Invoke("TalkMenu", "Close");
            yield return new WaitForSecondsRealtime(0.3f);
            NoCoins(p);
        }

        private static IEnumerator Hands(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            p.UnequipAllItems();
            Equip(Right, "eldtunga");
            // An empty id clears the left hand, so only the right hand should glow and only
            // MPL_SpellR should be set.
            Equip(Left, "");
            yield return new WaitForSeconds(1f);
            c.Expect((bool)Invoke(Section, "Shown", p, Right), "the spell does not show in the empty right hand");
            c.Expect(Glow(p, Right) != null, "the right hand has no glow");
            c.Expect(Glow(p, Left) == null, "the empty left hand glows");
            var zdo = p.GetComponent<ZNetView>().GetZDO();
            c.Put("zdo_right", zdo.GetInt("MPL_SpellR", 0));
            c.Expect(zdo.GetInt("MPL_SpellR", 0) > 0 && zdo.GetInt("MPL_SpellL", 0) == 0,
                "the right hand is not published for other players");
            yield return new WaitForSeconds(1.5f);
            var lit = Glow(p, Right) != null ? Glow(p, Right).GetComponent<Light>() : null;
            if (lit != null) c.Put("hand_light", PilotKit.F(lit.intensity) + " at " + PilotKit.F(lit.range) + " m");
            // The light must stay under 0.3 intensity and within 1.6 m range.
            if (lit != null) c.Expect(lit.intensity < 0.3f && lit.range <= 1.6f, "the hand light is " + PilotKit.F(lit.intensity) + " at " + PilotKit.F(lit.range) + " m, over the calm cap");
            // the hand in play, then framed from two sides
            yield return PilotDev5.Shot("spellcraft_hand_play", c);
            // The hand is shot from two angles: 200 degrees at 6 m, then 215 degrees at 2.5 m.
            Frame(p.GetCenterPoint(), 200f, 6f);
            yield return new WaitForSeconds(0.5f);
            yield return PilotDev5.Shot("spellcraft_hand", c);
            Frame(p.GetCenterPoint(), 215f, 2.5f);
            yield return new WaitForSeconds(0.3f);
            yield return PilotDev5.Shot("spellcraft_hand_near", c);
            Unframe();

            // a drawn weapon hides the spell; once the weapon is gone, the glow comes back
            var sword = PilotKit.Give("SwordBronze", 1);
            if (sword != null)
            {
                // The sword is equipped, then unequipped and removed from the bag, so the next
                // steps start with empty hands again.
                p.EquipItem(sword);
                yield return new WaitForSeconds(1.5f);
                c.Expect(!(bool)Invoke(Section, "Shown", p, Right), "the spell shows over a drawn sword");
                c.Expect(Glow(p, Right) == null, "the glow stays over a drawn sword");
                p.UnequipItem(sword);
                p.GetInventory().RemoveItem(sword);
                yield return new WaitForSeconds(1.5f);
                c.Expect(Glow(p, Right) != null, "the glow does not come back when the sword is gone");
            }
            // eldrun is not learned until Rune, so equipping it here must be refused with
            // "not_known".
            c.Expect(Equip(Left, "eldrun") == "not_known", "a spell not learned went into a hand");
        }

        private static IEnumerator Streams(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            p.UnequipAllItems();
            // Both novice streams must be learned at skill 1 with an empty reason code.
            c.Expect(Learn("hrimgustr").Length == 0 && Learn("leiptr").Length == 0, "the novice streams were not learned");
            int skill = Skill("eyding");

            foreach (string spell in new[] { "eldtunga", "hrimgustr", "leiptr" })
            {
                Equip(Right, spell);
                Equip(Left, "");
                // Each stream gets its own foe, spawned 4 m ahead.
                Character foe = HittableFoe(p, 4f, c);
                yield return new WaitForSeconds(0.8f);
                // nothing to hit means nothing to land: a foe must stand there
                if (!c.Expect(foe != null, "no foe to hit with " + spell)) continue;
                // on solid feet for every cast, aimed at the foe each tick
                yield return Settle(p);
                Fill();
                float ond = Ond;
                float health = foe.GetHealth();
                float paid = 0f;
                int ticks = 0;
                Frame((p.GetCenterPoint() + foe.GetCenterPoint()) * 0.5f, 100f, 6f);
                // Up to eight casts at 0.25 s apart, ending early once the foe is dead or gone; a
                // shot is taken after the fourth, then the camera moves to 55 degrees for a second
                // shot after the seventh.
                for (int i = 0; i < 8 && foe != null && !foe.IsDead(); i++)
                {
                    Aim(p, foe.GetCenterPoint());
                    // paid sums LastCost of each cast that went off, so it can be compared with
                    // the drop in Ond: with 8 ticks of 2 Ond each, paid is 16 and the pool must
                    // have fallen by between 15.5 and 16.5.
                    if (Cast(Right, false)) { ticks++; paid += LastCost; }
                    yield return new WaitForSeconds(0.25f);
                    if (i == 3)
                    {
                        yield return PilotDev5.Shot("spellcraft_stream_" + spell, c);
                        Frame((p.GetCenterPoint() + foe.GetCenterPoint()) * 0.5f, 55f, 5f);
                    }
                    if (i == 6) yield return PilotDev5.Shot("spellcraft_stream_" + spell + "_behind", c);
                }
                c.Expect(p.GetComponent("SpellPose") != null, spell + " raised no casting arm");
                c.Put(spell + "_ticks", ticks);
                c.Put(spell + "_ond_paid", PilotKit.F(ond - Ond));
                // the foe may be dead by now and gone from the scene, which is the damage done
                c.Put(spell + "_damage", PilotKit.F(foe != null ? health - foe.GetHealth() : health));
                c.Put(spell + "_tick_power", PilotKit.F(LastPower));
                // At least six of the eight tries must tick.
                c.Expect(ticks >= 6, spell + " ticked " + ticks + " times in 8 tries");
                c.Expect(Mathf.Abs(ond - Ond - paid) < 0.5f && paid > 1f,
                    spell + " paid " + PilotKit.F(ond - Ond) + " Ond, its ticks cost " + PilotKit.F(paid));
                c.Expect(foe == null || foe.GetHealth() < health - 0.5f, spell + " dealt no damage");
                c.Expect(GameObject.Find("MPL_SpellStream") != null, spell + " shows no stream");
                Unframe();
                if (foe != null) PilotKit.Remove(foe.gameObject);
                yield return new WaitForSeconds(0.6f);
            }
            c.Put("skill_after", Skill("eyding"));
            // The school skill must have risen above its level before the first stream.
            c.Expect(Skill("eyding") > skill, "the destruction skill did not rise from " + skill);
            // With the 0.6 s wait after the last stream, about 3.2 s pass since the last tick
            // before the stream must be gone.
            yield return new WaitForSeconds(2.6f);
            c.Expect(GameObject.Find("MPL_SpellStream") == null, "a stream is still there three seconds after the last tick");
        }

        private static IEnumerator Bolts(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            // Each boss key is set only when the world lacks it, and only then recorded for
            // removal in the tidy-up step.
            foreach (string k in GateKeys)
                if (!ZoneSystem.instance.GetGlobalKey(k))
                {
                    ZoneSystem.instance.SetGlobalKey(k);
                    AddedKeys.Add(k);
                }
            // the boss keys are given a moment to take effect
            yield return new WaitForSeconds(2.5f);
            c.Put("bosses", Prop(Section, "Bosses"));
            // below the school's skill 25 the bolts cannot be learned
            c.Expect(Learn("eldskeyti") == "skill", "an apprentice spell was learned below skill 25");
            Invoke(Section, "SetSkill", "eyding", 25);
            foreach (string spell in new[] { "eldskeyti", "isbroddr", "thrumufleinn" })
            {
                string err = Learn(spell);
                c.Expect(err.Length == 0, spell + " was not learned at skill 25: " + err);
                Equip(Right, spell);
                Equip(Left, "");
                // Bolts use a foe 9 m ahead, further than the streams.
                Character foe = HittableFoe(p, 9f, c);
                yield return new WaitForSeconds(0.8f);
                // nothing to hit means nothing to land: a foe must stand there
                if (!c.Expect(foe != null, "no foe to hit with " + spell)) continue;
                // aimed at the foe's centre so the bolt lands in it
                yield return Settle(p);
                Aim(p, foe.GetCenterPoint());
                Fill();
                float ond = Ond;
                float health = foe.GetHealth();
                Frame(p.GetCenterPoint() + p.transform.forward * 3f, 100f, 6f);
                yield return new WaitForSeconds(0.3f);
                // The aim is raised 0.2 m above the foe's centre just before casting.
                Aim(p, foe.GetCenterPoint() + Vector3.up * 0.2f);
                bool fired = Cast(Right, false);
                c.Expect(fired, spell + " did not cast");
                // Ond is read straight after the cast and before any wait, so regeneration during
                // the bolt's flight does not enter the cost check.
                float left = Ond;
                yield return new WaitForSeconds(0.06f);
                // After 0.06 s the bolt must be in flight with its trail present.
                c.Expect(GameObject.Find("MPL_SpellTrail") != null, spell + " flies without its trail");
                yield return PilotDev5.Shot("spellcraft_bolt_" + spell + "_flight", c);
                Frame(foe.GetCenterPoint(), 250f, 6f);
                c.Put(spell + "_power", PilotKit.F(LastPower));
                c.Put(spell + "_cost", PilotKit.F(LastCost));
                c.Expect(LastCost > 1f && Mathf.Abs(ond - left - LastCost) < 0.5f,
                    spell + " paid " + PilotKit.F(ond - left) + " Ond, it costs " + PilotKit.F(LastCost));
                float waited = 0f;
                // Waits frame by frame until the foe has lost more than 0.5 health, is gone, or 3
                // s have passed.
                while (foe != null && foe.GetHealth() >= health - 0.5f && waited < 3f) { waited += Time.deltaTime; yield return null; }
                yield return PilotDev5.Shot("spellcraft_bolt_" + spell, c);
                // A foe that is gone counts its whole health at the cast as damage dealt.
                float hit = foe != null ? health - foe.GetHealth() : health;
                c.Put(spell + "_damage", PilotKit.F(hit));
                c.Expect(hit > 0.5f, spell + " dealt no damage");
                yield return new WaitForSeconds(0.5f);
                yield return PilotDev5.Shot("spellcraft_bolt_" + spell + "_after", c);
                Unframe();
                if (foe != null) PilotKit.Remove(foe.gameObject);
                yield return new WaitForSeconds(0.5f);
            }
        }

        private static System.Collections.IEnumerator Dual(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            // dual casting needs skill 20 in the school
            Invoke(Section, "SetSkill", "eyding", 19);
            Equip(Right, "eldtunga");
            Equip(Left, "eldtunga");
            yield return new WaitForSeconds(1f);
            Fill();
            c.Expect(!Cast(Right, true), "a dual cast went off below skill 20");
            Invoke(Section, "SetSkill", "eyding", 25);
            Equip(Right, "eldskeyti");
            Equip(Left, "");
            c.Expect(!Cast(Right, true), "a dual cast went off with one hand");
            // first the single cast, then the same spell in both hands
            Character foe = HittableFoe(p, 6f, c);
            yield return new WaitForSeconds(0.8f);
            if (foe != null) Aim(p, foe.GetCenterPoint());
            Fill();
            c.Expect(Cast(Right, false), "the single bolt did not cast");
            // The single cast's power and cost are kept as the base for the dual ratios.
            float singlePower = LastPower;
            float singleCost = LastCost;
            Equip(Left, "eldskeyti");
            yield return new WaitForSeconds(1.2f);
            c.Expect(Glow(p, Right) != null && Glow(p, Left) != null, "both hands should glow");
            Fill();
            float ond = Ond;
            c.Expect(Cast(Right, true), "the dual bolt did not cast");
            c.Put("single_power", PilotKit.F(singlePower));
            c.Put("dual_power", PilotKit.F(LastPower));
            c.Put("single_cost", PilotKit.F(singleCost));
            c.Put("dual_cost", PilotKit.F(LastCost));
            c.Expect((bool)Prop(Section, "LastDual"), "the cast was not counted as dual");
            // With a single power of 10 the dual power must lie between 21.8 and 22.2; with a
            // single cost of 5 the dual cost must lie between 13.8 and 14.2.
            c.Expect(Mathf.Abs(LastPower - singlePower * 2.2f) < 0.2f, "dual power " + PilotKit.F(LastPower) + " is not 2.2 times " + PilotKit.F(singlePower));
            c.Expect(Mathf.Abs(LastCost - singleCost * 2.8f) < 0.2f, "dual cost " + PilotKit.F(LastCost) + " is not 2.8 times " + PilotKit.F(singleCost));
            c.Expect(Mathf.Abs(ond - Ond - LastCost) < 0.5f, "Ond paid " + PilotKit.F(ond - Ond) + " for a dual cast of " + PilotKit.F(LastCost));
            yield return new WaitForSeconds(1.5f);
            if (foe != null) PilotKit.Remove(foe.gameObject);
            Equip(Left, "");
        }

        private static System.Collections.IEnumerator Rune(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            // the rune cannot be learned below skill 40
            c.Expect(Learn("eldrun") == "skill", "the adept rune was learned below skill 40");
            Invoke(Section, "SetSkill", "eyding", 40);
            string err = Learn("eldrun");
            c.Expect(err.Length == 0, "the rune was not learned at skill 40 and three bosses: " + err);
            Equip(Right, "eldrun");
            Equip(Left, "");
            yield return new WaitForSeconds(0.6f);
            // laid seven metres ahead
            var foePoint = p.transform.position + p.transform.forward * 7f;
            Aim(p, foePoint);
            Fill();
            float ond = Ond;
            c.Expect(Cast(Right, false), "the rune was not laid");
            c.Expect(Mathf.Abs(ond - Ond - LastCost) < 0.5f && LastCost > 1f, "the rune paid " + PilotKit.F(ond - Ond) + " Ond, it costs " + PilotKit.F(LastCost));
            yield return new WaitForSeconds(1.5f);
            // the rune waits on the ground
            var rune = GameObject.Find("MPL_SpellRune");
            if (!c.Expect(rune != null, "no rune lies on the ground")) yield break;
            Frame(rune.transform.position + Vector3.up * 0.5f, 215f, 6f);
            yield return new WaitForSeconds(0.5f);
            yield return PilotDev5.Shot("spellcraft_rune", c);

            // a foe is set onto it and the burst is waited for
            Character walker = null;
            // The same kinds as HittableFoe are tried, but without clearing growth; the one kept
            // is moved onto the rune, not left where it spawned.
            foreach (string name in Targets)
            {
                walker = PilotDev5.Foe(name, 7f);
                if (walker != null && CysaRa.Api.PowerApi.CanHit(p, walker)) break;
                if (walker != null) { PilotKit.Remove(walker.gameObject); walker = null; }
            }
            if (c.Expect(walker != null, "no foe to step on the rune"))
            {
                walker.transform.position = rune.transform.position;
                float before = walker.GetHealth();
                float waited = 0f;
                // Waits up to 4 s, frame by frame, for the foe to lose more than 0.5 health or to
                // be gone.
                while (walker != null && walker.GetHealth() >= before - 0.5f && waited < 4f) { waited += Time.deltaTime; yield return null; }
                yield return new WaitForSeconds(0.12f);
                yield return PilotDev5.Shot("spellcraft_rune_burst", c);
                var flames = GameObject.Find("MPL_SpellFlames");
                var lit = flames != null ? flames.GetComponentInChildren<Light>() : null;
                c.Put("burst_light", lit != null ? PilotKit.F(lit.intensity) + " at " + PilotKit.F(lit.range) + " m" : "none");
                // No burst light at all also passes; only a light at 0.3 or more fails.
                c.Expect(lit == null || lit.intensity < 0.3f, "the rune burst light is over the calm cap");
                c.Put("rune_damage", PilotKit.F(walker != null ? before - walker.GetHealth() : before));
                c.Put("rune_power", PilotKit.F(LastPower));
                c.Expect(walker == null || walker.GetHealth() < before - 0.5f, "the rune did not burst under a foe");
                yield return new WaitForSeconds(0.5f);
                // The rune must be gone half a second after the burst and its flames 2.2 s after
                // that.
                c.Expect(GameObject.Find("MPL_SpellRune") == null, "the rune stays after it burst");
                yield return new WaitForSeconds(2.2f);
                c.Expect(GameObject.Find("MPL_SpellFlames") == null, "the burst flames are still there after two seconds");
                yield return PilotDev5.Shot("spellcraft_rune_gone", c);
                if (walker != null) PilotKit.Remove(walker.gameObject);
            }
            Unframe();
        }

        private static IEnumerator Restoration(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            // the healing hand and the ward are learned at once
            string err = Learn("laeknishond");
            // "known" is accepted too, since TomeTrade may already have taught this spell through
            // the wallet purchase.
            c.Expect(err.Length == 0 || err == "known", "the healing hand was not learned: " + err);
            c.Expect(Learn("vordr").Length == 0, "the ward was not learned");
            // the apprentice chant below the restoration school's skill 25 is refused
            c.Expect(Learn("liknargaldr") == "skill", "the apprentice chant was learned below skill 25");
            Invoke(Section, "SetSkill", "graedsla", 25);
            c.Expect(Learn("liknargaldr").Length == 0, "the chant was not learned at skill 25");

            // a spell of each school in each hand
            Equip(Right, "eldtunga");
            Equip(Left, "laeknishond");
            yield return new WaitForSeconds(1.5f);
            c.Expect(Glow(p, Left) != null && Glow(p, Right) != null, "both hands should glow");
            Frame(p.GetCenterPoint(), 180f, 6f);
            yield return new WaitForSeconds(0.5f);
            yield return PilotDev5.Shot("spellcraft_hands_both", c);
            Frame(p.GetCenterPoint(), 180f, 2.5f);
            yield return new WaitForSeconds(0.3f);
            yield return PilotDev5.Shot("spellcraft_hands_both_near", c);

            // the healing hand does not cast on a healthy pilot
            p.SetHealth(p.GetMaxHealth());
            Fill();
            float ond = Ond;
            c.Expect(!Cast(Left, false), "the healing hand cast at full health");
            c.Expect(Mathf.Abs(Ond - ond) < 0.01f, "the healing hand took Ond at full health");
            // hurt it and hold it: ticks of laeknishond against a worn body
            p.SetHealth(Mathf.Max(5f, p.GetMaxHealth() * 0.4f));
            float health = p.GetHealth();
            int ticks = 0;
            for (int i = 0; i < 6; i++)
            {
                if (Cast(Left, false)) ticks++;
                yield return new WaitForSeconds(0.25f);
                if (i == 3) yield return PilotDev5.Shot("spellcraft_healing_hand", c);
            }
            c.Put("hand_ticks", ticks);
            c.Put("hand_healed", PilotKit.F(p.GetHealth() - health));
            // Six tries at 0.25 s apart must heal more than 2 and take more than 1 Ond in all.
            c.Expect(p.GetHealth() > health + 2f, "the healing hand healed " + PilotKit.F(p.GetHealth() - health));
            c.Expect(ond - Ond > 1f, "the healing hand took no Ond");

            // the chant heals more at once
            Equip(Left, "liknargaldr");
            yield return new WaitForSeconds(1.2f);
            p.SetHealth(Mathf.Max(5f, p.GetMaxHealth() * 0.4f));
            health = p.GetHealth();
            Fill();
            Frame(p.GetCenterPoint(), 215f, 7f);
            yield return new WaitForSeconds(0.3f);
            c.Expect(Cast(Left, false), "the mercy chant did not cast");
            yield return new WaitForSeconds(0.45f);
            yield return PilotDev5.Shot("spellcraft_chant", c);
            c.Put("chant_healed", PilotKit.F(p.GetHealth() - health));
            // A single chant cast must heal more than 10 within 0.45 s.
            c.Expect(p.GetHealth() > health + 10f, "the mercy chant healed " + PilotKit.F(p.GetHealth() - health));
            // and at full health it does not cast
            p.SetHealth(p.GetMaxHealth());
            Fill();
            c.Expect(!Cast(Left, false), "the mercy chant cast with no one hurt");

            // the ward, held for five ticks
            Equip(Left, "vordr");
            yield return new WaitForSeconds(1.2f);
            Fill();
            ond = Ond;
            // A stream is cast with the right hand alongside each ward tick, so the ward is
            // checked while both hands are busy.
            Equip(Right, "eldtunga");
            Frame(p.GetCenterPoint(), 150f, 4.5f);
            for (int i = 0; i < 5; i++)
            {
                c.Expect(Cast(Left, false), "the ward did not hold on tick " + i);
                Cast(Right, false);
                yield return new WaitForSeconds(0.25f);
            }
            // The ward's remaining pool is read from SpellCasts.WardLeft and must exceed 30 after
            // five ticks.
            float pool = Convert.ToSingle(Prop("SpellCasts", "WardLeft"));
            c.Put("ward_pool", PilotKit.F(pool));
            c.Expect(pool > 30f, "the ward only holds " + PilotKit.F(pool) + " after five ticks");
            c.Expect(ond - Ond > 1f, "the ward took no Ond");
            c.Expect(GameObject.Find("MPL_SpellWard") != null, "the ward shows nothing");
            yield return PilotDev5.Shot("spellcraft_ward", c);
            // kept up while both hands cast, framed from the side
            Frame(p.GetCenterPoint() + p.transform.forward * 1.5f, 100f, 5f);
            for (int i = 0; i < 3; i++) { Cast(Left, false); Cast(Right, false); yield return new WaitForSeconds(0.25f); }
            yield return PilotDev5.Shot("spellcraft_both_casting_side", c);
            // a foe close by stands as the attacker of the blow
            Character striker = HittableFoe(p, 3f, c);
            yield return new WaitForSeconds(0.3f);
            if (c.Expect(striker != null, "no foe to strike the ward"))
            {
                Fill();
                for (int i = 0; i < 4; i++) c.Expect(Cast(Left, false), "the ward did not come up before the blow");
                pool = Convert.ToSingle(Prop("SpellCasts", "WardLeft"));
                // God mode is turned off so the blow can take health, and turned back on after the
                // second blow.
                p.SetGodMode(false);
                p.SetHealth(p.GetMaxHealth());
                health = p.GetHealth();
                var hit = new HitData();
                hit.m_damage.m_blunt = 25f;
                hit.m_point = p.GetCenterPoint();
                // The hit travels toward the tester's back, as from a foe in front.
                hit.m_dir = p.transform.forward * -1f;
                hit.SetAttacker(striker);
                p.Damage(hit);
                yield return new WaitForSeconds(0.2f);
                float left2 = Convert.ToSingle(Prop("SpellCasts", "WardLeft"));
                c.Put("ward_before_blow", PilotKit.F(pool));
                c.Put("ward_after_blow", PilotKit.F(left2));
                c.Put("health_lost_behind_ward", PilotKit.F(health - p.GetHealth()));
                // The blow must take more than 5 from the ward and less than 2 from health.
                c.Expect(left2 < pool - 5f, "a blow of 25 did not wear the ward down");
                c.Expect(health - p.GetHealth() < 2f, "a blow of 25 got through a ward of " + PilotKit.F(pool) + " for " + PilotKit.F(health - p.GetHealth()));
                // and a second later, with the ward down, the same blow lands in full
                yield return new WaitForSeconds(1f);
                p.SetHealth(p.GetMaxHealth());
                health = p.GetHealth();
                var hit2 = new HitData();
                hit2.m_damage.m_blunt = 25f;
                hit2.m_point = p.GetCenterPoint();
                hit2.m_dir = p.transform.forward * -1f;
                hit2.SetAttacker(striker);
                p.Damage(hit2);
                yield return new WaitForSeconds(0.2f);
                c.Put("health_lost_without_ward", PilotKit.F(health - p.GetHealth()));
                // The second blow lands without the ward; it must take more than 2 health, or the
                // first check proves nothing.
                c.Expect(health - p.GetHealth() > 2f, "the same blow without the ward did no harm, so the ward check proves nothing");
                p.SetGodMode(true);
                p.SetHealth(p.GetMaxHealth());
                PilotKit.Remove(striker.gameObject);
            }
            Unframe();
            Equip(Left, "");
        }

        private static System.Collections.IEnumerator Regen(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            Equip(Right, "eldtunga");
            Equip(Left, "");
            yield return new WaitForSeconds(1.5f);
            // how much of the pool comes back from empty in two seconds
            float most = OndMax;
            // The pool is emptied, and whatever has returned after two seconds is the measured
            // regeneration.
            SetOnd(p, 0f);
            yield return new WaitForSeconds(2f);
            float back = Ond;
            c.Put("ond_max", PilotKit.F(most));
            c.Put("back_in_2s", PilotKit.F(back));
            c.Put("targeted", p.IsTargeted());
            // the lower bound takes 1% of the pool a second while the tester is targeted,
            // 3% otherwise
            float wander = p.IsTargeted() ? 0.01f : 0.03f;
            float bonus = Convert.ToSingle(Invoke("SpellRules", "RegenBonus", Invoke(Section, "State", p)));
            c.Put("regen_bonus", PilotKit.F(bonus));
            // With a pool of 150, no target and a bonus of 1, the range is 150 × 0.03 × 1.4 = 6.3
            // up to 150 × 0.03 × 3 = 13.5, and two seconds at 3% a second gives 9. The upper bound
            // uses 3% even when the tester is targeted.
            c.Expect(back > most * wander * bonus * 1.4f && back < most * 0.03f * bonus * 3f,
                PilotKit.F(back) + " Ond came back in two seconds of a pool of " + PilotKit.F(most) + " with the perks at " + PilotKit.F(bonus));
            // Ond regen scales it: at 3 much more comes back in the same two seconds
            Setting("Ond regen", 3f);
            SetOnd(p, 0f);
            yield return new WaitForSeconds(2f);
            c.Put("back_in_2s_at_3x", PilotKit.F(Ond));
            c.Expect(Ond > back * 2f, "Ond regen 3 brought back " + PilotKit.F(Ond) + " against " + PilotKit.F(back));
            Setting("Ond regen", 1f);

            // Spell cost scales what a spell takes per tick
            Fill();
            yield return new WaitForSeconds(0.3f);
            c.Expect(Cast(Right, false), "the stream did not tick");
            // A tick's cost at setting 1 is taken as the base; at setting 2 it must be twice that
            // within 0.05.
            float plain = LastCost;
            Setting("Spell cost", 2f);
            yield return new WaitForSeconds(0.5f);
            c.Expect(Cast(Right, false), "the stream did not tick at double cost");
            c.Put("tick_cost", PilotKit.F(plain));
            c.Put("tick_cost_at_2x", PilotKit.F(LastCost));
            c.Expect(Mathf.Abs(LastCost - plain * 2f) < 0.05f, "Spell cost 2 made a tick cost " + PilotKit.F(LastCost) + " against " + PilotKit.F(plain));
            Setting("Spell cost", 1f);

            // out of Ond a spell does not cast
            SetOnd(p, 0.1f);
            c.Expect(!Cast(Right, false), "a spell cast without the Ond for it");
            Fill();
        }

        private static System.Collections.IEnumerator School(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            Equip(Right, "eldtunga");
            // Only the destruction school is closed; after a second a cast must fail and the glow
            // must be gone.
            Setting("School of Eyding", false);
            yield return new WaitForSeconds(1f);
            Fill();
            c.Expect(!Cast(Right, false), "a destruction spell cast with its school closed");
            c.Expect(Glow(p, Right) == null, "a destruction spell glows with its school closed");
            // hrimgustr was learned in Streams, yet the expected reason is "shut", so a closed
            // school must be reported before a known spell.
            c.Expect(Buy("hrimgustr") == "shut", "a tome of a closed school sold");
            Setting("School of Eyding", true);
            yield return new WaitForSeconds(1f);
            // Reopening the school must bring the glow back without equipping the spell again.
            c.Expect(Glow(p, Right) != null, "the glow did not come back with the school");
        }
    }
}
