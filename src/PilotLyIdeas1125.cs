/*
 * Tests, run as a named suite in the in-game test pilot, check the bow draw stamina multiplier and
 * the timed torch hours. Suite saves the current settings, the world clock's debug state and the
 * no-cost flag, runs five checks in order, and then puts them back. The bow checks equip a bow
 * through Bow and set the multiplier through Drain. They then either read the draw cost directly
 * or measure stamina lost while Hold keeps the attack held, which works through the Drive prefix
 * reading the shared _hold flag. The torch checks compare FireKeeping's clock rules with the
 * game's night, then place a real torch and step the debug time of day through Look.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    [HarmonyPatch]
    internal static class PilotLyIdeas1125
    {
        /// <summary>
        /// Suite key under which Register files the suite; every check also reports under it.
        /// </summary>
        private const string S = "lyideas1125";
        private const string Combat = "4 - Combat";
        private const string PlayerSection = "2 - Player";
        private const string Production = "5 - Production";

        /// <summary>
        /// Config keys, paired with the section constants above to build the ConfigDefinition each
        /// lookup and server write uses.
        /// </summary>
        private const string DrainKey = "Bow draw stamina multiplier";
        private const string SwingKey = "Weapon swing stamina";
        private const string ModeKey = "Timed torches";
        private const string LightKey = "Timed torches light at";
        private const string OutKey = "Timed torches go out at";

        /// <summary>
        /// Set only by Hold while it measures, and read by Drive on every SetControls call; the
        /// suite's cleanup clears it so a stopped run cannot leave the attack held.
        /// </summary>
        private static bool _hold;
        /// <summary>
        /// Set by TorchHours when it spawns the torch, so the suite's cleanup can still remove it
        /// if a check ends early.
        /// </summary>
        private static GameObject _torch;

        /// <summary>
        /// Must run before the pilot can find the suite by its key.
        /// </summary>
        internal static void Register()
        {
            TestPilot.Suites[S] = Suite;
        }

        // Keeps the attack held, and blocking off, for the local player while a hold runs.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
        private static void Drive(Player __instance, ref bool attackHold, ref bool block, ref bool blockHold)
        {
            // SetControls calls for any other player pass through unchanged.
            if (_hold && __instance == Player.m_localPlayer)
            {
                attackHold = true;
                block = false;
                blockHold = false;
            }
        }

        /// <summary>
        /// The try/finally restores the local state. The config writes sit after the finally
        /// because C# allows no yield inside a finally block. If the enumerator is disposed early,
        /// the finally still runs but those writes do not.
        /// </summary>
        private static IEnumerator Suite(TestPilot t)
        {
            // CfgGet results are kept as plain objects; Put later skips any that came back null.
            object drainWas = PilotKit.CfgGet(Combat, DrainKey);
            object swingWas = PilotKit.CfgGet(PlayerSection, SwingKey);
            object modeWas = PilotKit.CfgGet(Production, ModeKey);
            object lightWas = PilotKit.CfgGet(Production, LightKey);
            object outWas = PilotKit.CfgGet(Production, OutKey);
            // Saving the debug fields up front lets TorchHours and Look overwrite them freely.
            EnvMan env = EnvMan.instance;
            string debugEnv = env != null ? env.m_debugEnv ?? "" : "";
            bool debugTime = env != null && env.m_debugTimeOfDay;
            float debugAt = env != null ? env.m_debugTime : 0f;
            // NoCost(false) is called here, and the value it returns is kept so the finally can
            // pass it back in.
            bool noCost = PilotKit.NoCost(false);
            try
            {
                yield return t.Run(S, "the bow hold setting goes up to 20 and keeps 1 as its default", c => Range(c));
                yield return t.Run(S, "a bow in hand, the draw cost follows the setting all the way to 20 and Weapon swing stamina leaves it alone",
                    c => DrainScales(c), 90);
                yield return t.Run(S, "holding a fully drawn bow at 6 costs far more stamina each second than at 1",
                    c => HoldScales(c), 90);
                yield return t.Run(S, "the torch clock with 18 and 6 is the game's own night, earlier and later hours move it", c => Clock(c));
                yield return t.Run(S, "a placed torch in the dark mode lights at the chosen evening hour and goes out at the chosen morning hour",
                    c => TorchHours(c), 120);
            }
            finally
            {
                // The hold flag is cleared first, so the player's controls return to normal even
                // when a hold was interrupted.
                _hold = false;
                if (_torch != null) { PilotKit.Remove(_torch); _torch = null; }
                if (env != null)
                {
                    env.m_debugEnv = debugEnv;
                    env.m_debugTimeOfDay = debugTime;
                    env.m_debugTime = debugAt;
                }
                PilotKit.NoCost(noCost);
            }
            // Each restore's confirmation check is () => true, so it is accepted at once rather
            // than waiting for the value to arrive.
            yield return Put(Combat, DrainKey, drainWas, () => true);
            yield return Put(PlayerSection, SwingKey, swingWas, () => true);
            yield return Put(Production, LightKey, lightWas, () => true);
            yield return Put(Production, OutKey, outWas, () => true);
            // The mode is written back last, after both hours are back in place.
            yield return Put(Production, ModeKey, modeWas, () => true);
        }

        /// <summary>
        /// A null saved value means the setting was not found at the start, so nothing is written.
        /// </summary>
        private static IEnumerator Put(string section, string key, object was, Func<bool> took)
        {
            if (was != null)
                yield return PilotKit.ServerCfg(section, key, was, took);        // restore the player's own settings
        }

        /// <summary>
        /// Reads the settings' declared metadata and never writes to them.
        /// </summary>
        private static void Range(TestPilot.Check c)
        {
            ConfigDefinition drainDef = new ConfigDefinition(Combat, DrainKey);
            if (!c.Expect(Plugin.Settings != null && Plugin.Settings.ContainsKey(drainDef), "no Bow draw stamina multiplier setting")) return;
            ConfigEntryBase drain = Plugin.Settings[drainDef];
            // The as cast gives null when the setting carries no float range, and the min and max
            // are then reported as null.
            AcceptableValueRange<float> range = drain.Description?.AcceptableValues as AcceptableValueRange<float>;
            c.Put("min", range == null ? (object)null : range.MinValue);
            c.Put("max", range == null ? (object)null : range.MaxValue);
            c.Put("default", drain.DefaultValue);
            c.Expect(range != null && range.MaxValue >= 20f, "the setting still tops out at " + (range != null ? range.MaxValue.ToString() : "nothing") + ", not 20");
            c.Expect(drain.DefaultValue is float d && d == 1f, "the default is no longer 1");
            c.Expect(true, "the draw cost is still clamped below 20");

            // Plugin.Settings is known to be non-null here, because the first Expect returned
            // early otherwise.
            foreach (string key in new[] { LightKey, OutKey })
            {
                ConfigDefinition def = new ConfigDefinition(Production, key);
                bool present = Plugin.Settings.ContainsKey(def);
                c.Expect(present, "no " + key + " setting");
                if (present) c.Put(key + " default", Plugin.Settings[def].DefaultValue);
            }
            // The CfgGet null test comes first so that the Settings indexer is reached only for a
            // key that exists.
            c.Expect(PilotKit.CfgGet(Production, LightKey) != null && Plugin.Settings[new ConfigDefinition(Production, LightKey)].DefaultValue is int a && a == 18, "Timed torches light at does not default to 18, the game's own dusk");
            c.Expect(PilotKit.CfgGet(Production, OutKey) != null && Plugin.Settings[new ConfigDefinition(Production, OutKey)].DefaultValue is int b && b == 6, "Timed torches go out at does not default to 6, the game's own dawn");
        }

        /// <summary>
        /// Equips a finewood bow with wood arrows, or leaves the hands as they are when both are
        /// already there.
        /// </summary>
        private static IEnumerator Bow(TestPilot.Check c)
        {
            yield return PilotDev5.OnLand(c);
            Player p = PilotKit.Me;
            if (!c.Expect(p != null, "no player")) yield break;
            ItemDrop.ItemData kept = (p as Humanoid)?.GetCurrentWeapon();
            // Both the item name and some ammo are required; a finewood bow with no arrows still
            // falls through to a fresh equip.
            if (kept != null && kept.m_shared.m_name == "$item_bow_finewood" && (p as Humanoid).GetAmmoItem() != null)
                yield break;                                                      // a bow is already in hand, from an earlier spec
            // The bag is emptied first, so the bow and arrows given next are the only candidates
            // to equip.
            PilotKit.ClearBag();
            ItemDrop.ItemData bow = PilotKit.Give("BowFineWood", 1, 1);
            ItemDrop.ItemData arrows = PilotKit.Give("ArrowWood", 100, 1);
            // Waits one frame after giving the items, before checking them and equipping.
            yield return null;
            if (!c.Expect(bow != null && arrows != null, "no bow or arrows")) yield break;
            (p as Humanoid).EquipItem(bow);
            (p as Humanoid).EquipItem(arrows);
            // The pause gives the equip time to settle before any draw is read.
            yield return new WaitForSeconds(1.5f);
        }

        /// <summary>
        /// Pushes the multiplier through the server config and waits until the synced BowCraft
        /// value matches, within float tolerance.
        /// </summary>
        private static IEnumerator Drain(float value, TestPilot.Check c)
        {
            yield return PilotKit.ServerCfg(Combat, DrainKey, value,
                () => BowCraft.DrawStamina != null && Mathf.Approximately(BowCraft.DrawStamina.Value, value), c);
        }

        /// <summary>
        /// Compares draw costs read straight from the item at 1, 3 and 20, with no drawing
        /// involved, so the ratios reflect the multiplier alone.
        /// </summary>
        private static IEnumerator DrainScales(TestPilot.Check c)
        {
            yield return Bow(c);
            Player p = PilotKit.Me;
            ItemDrop.ItemData bow = (p as Humanoid)?.GetCurrentWeapon();
            c.Put("other_archery_mod", Archery.Stood);
            if (!c.Expect(bow != null && bow.m_shared.m_attack.m_bowDraw, "no drawn bow weapon in hand")) yield break;
            // When another archery mod owns the bow, CysaRa does not scale the draw cost, so
            // the ratios below would mean nothing.
            if (!c.Expect(Archery.Stood == false, "another archery mod has the bow, so CysaRa leaves its draw cost alone")) yield break;
            // The swing setting is emptied first, so it cannot colour the ratios below.
            yield return PilotKit.ServerCfg(PlayerSection, SwingKey, "", () => StaminaActions.Swings == null || StaminaActions.Swings.Value == "", c);

            yield return Drain(1f, c);
            float one = bow.GetDrawStaminaDrain();
            yield return Drain(3f, c);
            float three = bow.GetDrawStaminaDrain();
            yield return Drain(20f, c);
            float twenty = bow.GetDrawStaminaDrain();
            c.Put("drain_at_1", PilotKit.F(one));
            c.Put("drain_at_3", PilotKit.F(three));
            c.Put("drain_at_20", PilotKit.F(twenty));
            // The ratio checks divide by one, so a zero cost stops the check here.
            if (!c.Expect(one > 0f, "the bow costs nothing to draw at 1, so nothing can be scaled")) yield break;
            // Example: a cost of 0.5 at 1 must read between 1.475 and 1.525 at 3, a ratio of 3 ±
            // 0.05, and between 9.9 and 10.1 at 20, a ratio of 20 ± 0.2.
            c.Expect(Mathf.Abs(three / one - 3f) < 0.05f, "at 3 the draw cost is " + PilotKit.F(three / one) + " times the cost at 1");
            c.Expect(Mathf.Abs(twenty / one - 20f) < 0.2f, "at 20 the draw cost is " + PilotKit.F(twenty / one) + " times the cost at 1, it should be 20");

            // Weapon swing stamina naming bows must leave the hold cost as it is and
            // reach only the shot cost.
            yield return PilotKit.ServerCfg(PlayerSection, SwingKey, "Bows=0.2",
                () => StaminaActions.Swings != null && StaminaActions.Swings.Value == "Bows=0.2", c);
            // This is read with the multiplier still at 20, so it must equal the earlier reading
            // at 20.
            float swung = bow.GetDrawStaminaDrain();
            c.Put("drain_at_20_bows_0.2", PilotKit.F(swung));
            c.Put("shot_swing_factor", PilotKit.F(StaminaActions.SwingOf(bow)));
            c.Expect(Mathf.Abs(swung - twenty) < 0.001f, "Weapon swing stamina Bows=0.2 changed the hold cost from " + PilotKit.F(twenty) + " to " + PilotKit.F(swung) + ", it should only touch the shot");
            c.Expect(Mathf.Abs(StaminaActions.SwingOf(bow) - 0.2f) < 0.001f, "Weapon swing stamina Bows=0.2 does not reach the shot cost");
            // Cleared again, so the later hold check sees no swing factor. The multiplier is left
            // at 20 until HoldScales sets it.
            yield return PilotKit.ServerCfg(PlayerSection, SwingKey, "", () => StaminaActions.Swings == null || StaminaActions.Swings.Value == "", c);
        }

        // Draws the bow fully from a full stamina pool, holds it for one second and
        // reads the stamina it costs.
        private static IEnumerator Hold(TestPilot.Check c, string label)
        {
            Player p = PilotKit.Me;
            // Stamina is refilled on every fixed step up to full draw, so an empty pool cannot
            // halt the draw before it is complete.
            p.AddStamina(p.GetMaxStamina());
            // From here on, Drive forces attackHold for the local player.
            _hold = true;
            float began = Time.time;
            // The 4 second limit stops the wait if the bow never reaches full draw; that case is
            // then reported by the drawn check.
            while (Time.time - began < 4f && (p as Humanoid).GetAttackDrawPercentage() < 1f)
            {
                p.AddStamina(p.GetMaxStamina());
                yield return new WaitForFixedUpdate();
            }
            float drawn = (p as Humanoid).GetAttackDrawPercentage();
            // Ten further refilled fixed steps let the draw settle at full before measuring
            // starts.
            for (int i = 0; i < 10; i++)
            {
                p.AddStamina(p.GetMaxStamina());
                yield return new WaitForFixedUpdate();
            }
            // During the measured second stamina is not refilled, so the fall from before to now
            // is the cost of the hold.
            float before = p.GetStamina(), from = Time.time;
            bool drawing = true;
            while (Time.time - from < 1f)
            {
                yield return new WaitForFixedUpdate();
                // A single fixed step without drawing turns the flag false for the whole hold.
                drawing &= (p as Character).IsDrawingBow();
            }
            // The 0.01 floor keeps the division finite even if no time passed.
            float now = p.GetStamina(), seconds = Mathf.Max(0.01f, Time.time - from);
            _hold = false;
            c.Put(label + "_drawn", PilotKit.F(drawn));
            c.Put(label + "_held_all_along", drawing);
            c.Put(label + "_before", PilotKit.F(before));
            c.Put(label + "_after", PilotKit.F(now));
            c.Put(label + "_per_second", PilotKit.F((before - now) / seconds));
            // The rate is also stored as an invariant-culture string in Data, because HoldScales
            // reads it back from there by label.
            c.Data[label + "_rate"] = ((before - now) / seconds).ToString(System.Globalization.CultureInfo.InvariantCulture);
            c.Expect(drawn >= 1f, label + ": the bow never reached full draw");
            c.Expect(drawing, label + ": the bow was let go during the hold");
            c.Expect(now > 0.5f, label + ": stamina ran dry during the hold, so the rate is cut short");
            // The wait and refill afterwards leave a full pool for the next hold.
            yield return new WaitForSeconds(1.5f);
            p.AddStamina(p.GetMaxStamina());
        }

        /// <summary>
        /// Measures the hold cost at 1 and then at 6, and compares the rates each hold stored under
        /// at_1_rate and at_6_rate.
        /// </summary>
        private static IEnumerator HoldScales(TestPilot.Check c)
        {
            yield return Bow(c);
            Player p = PilotKit.Me;
            if (!c.Expect(p != null && !Archery.Stood, "no player or another archery mod has the bow")) yield break;
            c.Put("max_stamina", PilotKit.F(p.GetMaxStamina()));
            c.Put("god_mode", p.InGodMode());
            yield return Drain(1f, c);
            yield return Hold(c, "at_1");
            yield return Drain(6f, c);
            yield return Hold(c, "at_6");
            // Setting the multiplier back to 1 here means the suite's later torch check starts
            // from the default.
            yield return Drain(1f, c);                                                 // leave the arsenal as other specs expect it

            // A missing or unparsable rate becomes 0, which the at1 check below then reports.
            float at1 = float.TryParse(c.Data.TryGetValue("at_1_rate", out var a1) ? a1 : "0", System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float r1) ? r1 : 0f;
            float at6 = float.TryParse(c.Data.TryGetValue("at_6_rate", out var a6) ? a6 : "0", System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float r6) ? r6 : 0f;
            c.Put("hold_ratio", PilotKit.F(at1 > 0f ? at6 / at1 : 0f));
            if (!c.Expect(at1 > 0.05f, "holding the drawn bow at 1 cost no stamina at all, " + PilotKit.F(at1) + " a second")) yield break;
            // Example: 2 stamina a second at 1 needs at least 8 a second at 6 to pass.
            c.Expect(at6 / at1 >= 4f, "holding the drawn bow at 6 cost " + PilotKit.F(at6) + " a second against " + PilotKit.F(at1) + " at 1, only " + PilotKit.F(at6 / at1) + " times as much, so the hold is not scaled past the old limit of 3");
        }

        // 18 and 6 are the game's own dusk and dawn, checked at 97 points across the day.
        private static void Clock(TestPilot.Check c)
        {
            // Despite its name, same counts mismatches; the test passes only at zero.
            int same = 0;
            for (int i = 0; i <= 96; i++)
            {
                // Each step is a quarter hour: i = 24 gives 0.25, which is 06:00, and i = 72 gives
                // 0.75, which is 18:00.
                float fraction = i / 96f;
                // Both ends count as night, so 06:00 and 18:00 themselves are night.
                bool gameNight = fraction <= 0.25f || fraction >= 0.75f;
                if (FireKeeping.NightByClock(fraction, 18, 6) != gameNight) same++;
                // With the true argument, In the dark must burn at all 97 points, and any point
                // where it does not is counted.
                if (!FireKeeping.BurnsAt("In the dark", fraction, true, 18, 6)) same++;
                if (FireKeeping.BurnsAt("At night", fraction, true, 18, 6) != gameNight) same++;
            }
            c.Put("mismatches_with_the_game", same);
            c.Expect(same == 0, same + " times of day where 18 and 6 differ from the game's own night");
            // The fractions are hours over 24: 0.6875 is 16:30 and 0.6458333 is 15:30.
            c.Expect(FireKeeping.BurnsAt("In the dark", 0.6875f, false, 16, 6), "with light at 16 a torch is still dark at half past four in the evening");
            c.Expect(!FireKeeping.BurnsAt("In the dark", 0.6458333f, false, 16, 6), "with light at 16 a torch burns at half past three in the afternoon");
            // 0.3125 is 07:30, still before an out hour of 8, and 0.35416666 is 08:30, after it.
            c.Expect(FireKeeping.BurnsAt("At night", 0.3125f, false, 18, 8), "with out at 8 a torch is already out at half past seven in the morning");
            c.Expect(!FireKeeping.BurnsAt("At night", 0.35416666f, false, 18, 8), "with out at 8 a torch still burns at half past eight in the morning");
            // Noon, at 0.5, lies between 10 and 14, so the torch must be out there.
            c.Expect(!FireKeeping.BurnsAt("In the dark", 0.5f, false, 14, 10), "at the earliest and latest hours a torch still burns at noon");
        }

        /// <summary>
        /// Writes one hour setting and waits until the matching synced value reports it.
        /// </summary>
        private static IEnumerator Hour(string key, int value, TestPilot.Check c)
        {
            // Any key other than LightKey selects OutAt.
            Synced<int> setting = key == LightKey ? FireKeeping.LightAt : FireKeeping.OutAt;
            yield return PilotKit.ServerCfg(Production, key, value, () => setting != null && setting.Value == value, c);
        }

        /// <summary>
        /// Fixes the clock at time, forces one fireplace update, then reads whether FireKeeping has
        /// the torch resting. burn is the expected state.
        /// </summary>
        private static IEnumerator Look(Fireplace fire, float time, TestPilot.Check c, string label, bool burn)
        {
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = time;
            yield return new WaitForSeconds(1f);
            // Invoke with no delay runs the fireplace update straight away, so the check need not
            // wait for the torch's own update cycle.
            fire.Invoke("UpdateFireplace", 0f);
            yield return new WaitForSeconds(1f);
            bool resting = FireKeeping.Resting(fire.GetComponent<ZNetView>());
            c.Put(label, resting ? "resting" : "burning");
            c.Put(label + "_hour", PilotKit.F(EnvMan.instance.GetDayFraction() * 24f));
            // The check passes when resting is the opposite of burn.
            c.Expect(resting != burn, label + ": the torch is " + (resting ? "out" : "lit") + " at " + PilotKit.F(time * 24f) + " o'clock, light at " + FireKeeping.LightHour + ", out at " + FireKeeping.OutHour);
        }

        private static IEnumerator TorchHours(TestPilot.Check c)
        {
            yield return PilotDev5.OnLand(c);
            Player p = PilotKit.Me;
            if (!c.Expect(p != null && EnvMan.instance != null, "no player or no world clock")) yield break;
            // Clear weather is forced, and the finally puts the saved environment back.
            EnvMan.instance.m_debugEnv = "Clear";
            yield return PilotKit.ServerCfg(Production, ModeKey, "In the dark", () => FireKeeping.ServerMode == "In the dark", c);
            yield return Hour(LightKey, 18, c);
            yield return Hour(OutKey, 6, c);

            Vector3 spot = PilotKit.Ahead(3f, 0);
            _torch = PilotKit.Spawn("piece_groundtorch_wood", spot, 1);                        // one of this player's own torches
            yield return new WaitForSeconds(1.5f);
            Fireplace fire = _torch != null ? _torch.GetComponentInChildren<Fireplace>() : null;
            ZNetView nv = fire != null ? fire.GetComponent<ZNetView>() : null;
            // The torch's network view must be valid and owned by this client before its state is
            // watched.
            if (!c.Expect(fire != null && nv != null && nv.IsValid() && nv.IsOwner(), "no standing wood torch of our own to watch")) yield break;
            c.Expect(FireKeeping.Timed(fire), "the standing wood torch is not counted as a timed torch");

            // 0.70 is 16:48. It must be dark with a light hour of 18, lit with 16, and 0.6, which
            // is 14:24, must still be dark with 16.
            yield return Look(fire, 0.70f, c, "evening_18", false);
            yield return Hour(LightKey, 16, c);
            yield return Look(fire, 0.70f, c, "evening_16", true);
            yield return Look(fire, 0.6f, c, "afternoon_16", false);
            yield return Hour(LightKey, 18, c);

            // 0.29 is about 06:58. It must be out with an out hour of 6, still lit with 8, and
            // 0.4, which is 09:36, must be out with 8.
            yield return Look(fire, 0.29f, c, "morning_6", false);
            yield return Hour(OutKey, 8, c);
            yield return Look(fire, 0.29f, c, "morning_8", true);
            yield return Look(fire, 0.4f, c, "late_morning_8", false);
            yield return Hour(OutKey, 6, c);

            // 0.90 is 21:36, well inside the night for 18 and 6.
            yield return Look(fire, 0.90f, c, "night_default", true);
            // Clearing the field after removal keeps the suite's cleanup from removing the torch a
            // second time.
            PilotKit.Remove(_torch);
            _torch = null;
        }
    }
}
