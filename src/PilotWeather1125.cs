using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Pilot checks for rain wearing buildings down. They turn the settings and the rain on with
    // Valheim's own weather control, put walls in the open and under a roof, and drive the game's
    // wear to see an open wall break, stop at half with the setting off, stay safe when waterproofed,
    // roofed or inside a place kept free of building, and count kept-dry pieces only without immunity.
    internal static class PilotWeather1125
    {
        private const string S = "weather1125";
        private const string Building = "3 - Building";
        private const string WreckKey = "Rain can wreck wood";
        private const string ImmuneKey = "Wood pieces lose their water immunity";
        private const string DecayKey = "Buildings decay in the rain";
        private const string MultiplierKey = "Rain wear multiplier";
        private const string SealKey = "Waterproof pieces with tar or resin";
        private const string KeptName = "MP_PilotKeptPlace";
        // Pieces made here, so a failed check never leaves a wall behind.
        private static readonly List<GameObject> Made = new List<GameObject>();
        // The game's own flag for a piece having a roof over it.
        private static readonly AccessTools.FieldRef<WearNTear, bool> HaveRoof =
            SafeAccess.FieldRef<WearNTear, bool>("m_haveRoof");
        private static int _skyMask;

        internal static void Register()
        {
            // The suite is registered under its short name. Registering again replaces the earlier
            // entry.
            TestPilot.Suites[S] = Suite;
        }

        private static IEnumerator Suite(TestPilot t)
        {
            // Remember what the settings were so the suite leaves them as it found them.
            object wreckWas = PilotKit.CfgGet(Building, WreckKey);
            object immuneWas = PilotKit.CfgGet(Building, ImmuneKey);
            object decayWas = PilotKit.CfgGet(Building, DecayKey);
            object multiplierWas = PilotKit.CfgGet(Building, MultiplierKey);
            object sealWas = PilotKit.CfgGet(Building, SealKey);
            EnvMan env = EnvMan.instance;
            // A missing environment manager or a null debug environment is remembered as an empty
            // string, so the restore in the finally block always writes a string back.
            string debugEnv = env != null ? (env.m_debugEnv ?? "") : "";
            bool debugTime = env != null && env.m_debugTimeOfDay;
            float debugAt = env != null ? env.m_debugTime : 0f;
            try
            {
                yield return t.Run(S, "the new rain settings exist and start off", c => Defaults(c));
                yield return t.Run(S, "rain wrecks an uncovered wood wall to breaking with Rain can wreck wood on", c => Wrecks(c), 120f);
                yield return t.Run(S, "with Rain can wreck wood off the same wall stops at half", c => StopsAtHalf(c), 120f);
                yield return t.Run(S, "a waterproofed wall takes no more rain", c => Sealed(c), 120f);
                yield return t.Run(S, "a wall under a roof is safe", c => Roofed(c), 120f);
                yield return t.Run(S, "rain leaves a wood wall alone in a place the game keeps free of building, and wrecks it once the place is gone", c => KeptPlace(c), 120f);
                yield return t.Run(S, "wooden pieces the game keeps dry only count with their water immunity lifted", c => Immunity(c), 120f);
            }
            finally
            {
                Clear();
                if (env != null)
                {
                    env.m_debugEnv = debugEnv;
                    env.m_debugTimeOfDay = debugTime;
                    env.m_debugTime = debugAt;
                }
            }
            // These yields sit after the finally block because C# does not allow yield return
            // inside a finally. A value of null means the setting could not be read, so Put leaves
            // it untouched.
            yield return Put(Building, WreckKey, wreckWas);
            yield return Put(Building, ImmuneKey, immuneWas);
            yield return Put(Building, DecayKey, decayWas);
            yield return Put(Building, MultiplierKey, multiplierWas);
            yield return Put(Building, SealKey, sealWas);
        }

        private static IEnumerator Put(string section, string key, object was)
        {
            if (was == null)
            {
                yield break;
            }
            // The wait condition is always true. On restore the suite only pushes the old value
            // and does not wait for any flag to reflect it.
            yield return PilotKit.ServerCfg(section, key, was, () => true, null);
        }

        private static void Clear()
        {
            foreach (GameObject made in Made)
            {
                PilotKit.Remove(made);
            }
            Made.Clear();
        }

        // The two new settings are off until asked.
        private static void Defaults(TestPilot.Check c)
        {
            // Both new settings must exist and default to false. A missing setting is reported
            // once and its default is not read.
            foreach (string key in new[] { WreckKey, ImmuneKey })
            {
                ConfigDefinition def = new ConfigDefinition(Building, key);
                bool exists = Plugin.Settings != null && Plugin.Settings.ContainsKey(def);
                if (!c.Expect(exists, "no " + key + " setting"))
                {
                    continue;
                }
                object dv = Plugin.Settings[def].DefaultValue;
                c.Put(key + " default", dv);
                c.Expect(dv is bool && !(bool)dv, key + " does not start off");
            }
        }

        /// <summary>
        /// Each check calls this first, so every check starts from the same decay, multiplier,
        /// immunity and wreck settings with rain on.
        /// </summary>
        private static IEnumerator Ready(TestPilot.Check c, bool wreck)
        {
            yield return PilotDev5.OnLand(c);
            yield return PilotKit.ServerCfg(Building, DecayKey, (object)true,
                () => Plugin.BuildingsDecayInRain == null || Plugin.BuildingsDecayInRain.Value, c);
            yield return PilotKit.ServerCfg(Building, MultiplierKey, (object)1f,
                () => Plugin.RainWearMultiplier == null || Mathf.Approximately(Plugin.RainWearMultiplier.Value, 1f), c);
            // Every check starts with water immunity in force. KeptPlace lifts it afterwards on
            // purpose.
            yield return PilotKit.ServerCfg(Building, ImmuneKey, (object)false, () => !RainWreck.Exposes, c);
            // The wait ends only when RainWreck reports the same wreck state that was asked for.
            yield return PilotKit.ServerCfg(Building, WreckKey, (object)wreck,
                () => RainWreck.Wrecks == wreck, c);
            // Rain with Valheim's own control, and wait until the game agrees it is raining so a
            // bad spawn never turns into a mystery.
            EnvMan.instance.m_debugEnv = "Rain";
            // Polls every half second for at most 24 polls, about 12 seconds, and stops as soon as
            // the game reports wet.
            for (float waited = 0f; waited < 12f && !EnvMan.IsWet(); waited += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
            }
            c.Put("raining", EnvMan.IsWet());
            c.Expect(EnvMan.IsWet(), "the weather never turned wet");
        }

        // Nothing above this point.
        private static bool OpenSky(Vector3 at)
        {
            // Zero means the mask has not been built yet. It is built once and then reused.
            if (_skyMask == 0)
            {
                _skyMask = LayerMask.GetMask("piece", "Default", "static_solid", "Default_small", "terrain");
            }
            Vector3 above = at + Vector3.up * 0.5f;
            // A sphere of radius 1.2 cast upward 100 m from half a metre above the spot. Any hit
            // on these layers counts as cover.
            return !Physics.SphereCast(above, 1.2f, Vector3.up, out RaycastHit hit, 100f, _skyMask);
        }

        private static WearNTear Wall(TestPilot.Check c, float side, bool open = true)
        {
            // Five metres ahead, offset sideways by side. Each check passes a different side so
            // the walls do not overlap.
            Vector3 at = PilotKit.Ahead(5f, side);
            if (open)
            {
                // Find a spot with nothing over it, reaching further when there is.
                for (int tried = 0; tried < 8 && !OpenSky(at); tried++)
                {
                    // Each failed try moves the spot further out and alternates sides. The tries
                    // go 7 m ahead and side +6, then 10 m and side -6, then 13 m and side +12,
                    // then 16 m and side -12, up to 28 m and side -24 on the eighth try.
                    at = PilotKit.Ahead(7f + tried * 3f, side + (tried % 2 == 0 ? 6f : -6f) * (tried / 2 + 1));
                }
                // Whether the final spot is open is only recorded, not asserted. The wall is
                // placed there either way.
                c.Put("open_sky", OpenSky(at));
            }
            // Just above the ground, so the wall does not bridge a step and settle anyway.
            at.y -= 0.35f;
            // Dropped 0.35 m so the wall rests on the ground.
            GameObject wall = PilotKit.Spawn("woodwall", at, 1);
            if (wall != null)
            {
                Made.Add(wall);
            }
            WearNTear wear = wall != null ? wall.GetComponent<WearNTear>() : null;
            if (wear != null)
            {
                // Runs the game's placement step so the wall behaves like one a player built.
                wear.OnPlaced();
            }
            c.Expect(wear != null, "no wood wall to wear down");
            return wear;
        }

        // The wall has to be known to the world and owned by this client before the game
        // will take wear off it.
        private static IEnumerator Soak(WearNTear wear, TestPilot.Check c, string label)
        {
            // Let the wall settle on the ground first.
            yield return new WaitForSeconds(1.5f);
            if (wear == null)
            {
                yield break;
            }
            ZNetView view = wear.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && !view.IsOwner())
            {
                view.ClaimOwnership();
            }
            // A real wall with half its points gone, so it can have something to lose.
            wear.ApplyDamage(wear.m_health * 0.5f, null);
            yield return new WaitForSeconds(0.5f);
            // The damage or the settling can destroy the wall. An invalid view means it is gone.
            if (wear == null || !wear.GetComponent<ZNetView>().IsValid())
            {
                c.Put(label + "_wall_fell", true);
                yield break;
            }
            // Cover and wear are refreshed by hand here, so the readings below reflect the wall's
            // current spot and not a stale tick.
            wear.UpdateCover(100f);
            wear.UpdateWear(Time.time);
            yield return null;
            if (wear == null || !wear.GetComponent<ZNetView>().IsValid())
            {
                c.Put(label + "_wall_fell", true);
                yield break;
            }
            // If the roof field could not be bound, this records true rather than failing.
            c.Put(label + "_has_roof", HaveRoof == null || HaveRoof(wear));
            c.Put(label + "_health_start", PilotKit.F(wear.GetHealthPercentage()));
            c.Put(label + "_rained", RainWreck.Rained(wear));
            c.Put(label + "_wet_hover", RainWreck.Soaked(wear));
        }

        // Drives the pieces the way a damage tick would, advancing the clock a minute and a
        // second each step. Stops as soon as the piece is destroyed, because after that the
        // game has no health left to read.
        private static float Drive(WearNTear wear, int steps, float later = 0f)
        {
            // The clock starts 1000 seconds past now and moves 61 seconds per step. Thirty steps
            // run from Time.time + 1000 to Time.time + 2769, so every step sits more than a minute
            // after the one before.
            float now = Time.time + 1000f + later;
            for (int i = 0; i < steps; i++)
            {
                ZNetView view = wear != null ? wear.GetComponent<ZNetView>() : null;
                if (view == null || !view.IsValid())
                {
                    // The view goes invalid when the wall is destroyed mid-run, and that counts as
                    // broken.
                    return 0f;
                }
                // Once health reaches zero, later steps could not take anything more off, so the
                // loop ends early.
                if (wear.GetHealthPercentage() <= 0f)
                {
                    break;
                }
                RainWreck.AfterWear(wear, now);
                now += 61f;
            }
            ZNetView last = wear != null ? wear.GetComponent<ZNetView>() : null;
            // A destroyed wall returns 0, so callers read it the same as a wall worn to nothing.
            return last != null && last.IsValid() ? wear.GetHealthPercentage() : 0f;
        }

        // Thirty steps of rain on an open wall with the setting on take it to breaking.
        private static IEnumerator Wrecks(TestPilot.Check c)
        {
            yield return Ready(c, true);
            WearNTear wear = Wall(c, 0f, open: true);
            if (wear == null)
            {
                yield break;
            }
            yield return Soak(wear, c, "open");
            if (!c.Expect(wear != null && RainWreck.Rained(wear), "the open wall never reads as rained on"))
            {
                yield break;
            }
            c.Expect(RainWreck.Soaked(wear), "looking at the open wall would not show it wet");
            float left = Drive(wear, 30);
            // Gives a destroyed wall a second to go, so the gone check below sees it.
            yield return new WaitForSeconds(1f);
            bool gone = wear == null || !wear.GetComponent<ZNetView>().IsValid();
            c.Put("health_after_rain", PilotKit.F(left));
            c.Put("wall_gone", gone);
            // Either the object is gone or its health reads zero. Both count as broken.
            c.Expect(gone || left <= 0f, "after 30 minutes of rain the open wall still has "
                + PilotKit.F(left * 100f) + " percent");
        }

        // The same wall with the setting off is left between half and full, whatever the rain does.
        private static IEnumerator StopsAtHalf(TestPilot.Check c)
        {
            yield return Ready(c, false);
            WearNTear wear = Wall(c, 2.5f, open: true);
            if (wear == null)
            {
                yield break;
            }
            yield return Soak(wear, c, "off");
            float left = Drive(wear, 30);
            c.Put("health_after_rain", PilotKit.F(left));
            // 0.49 rather than 0.5 leaves room for rounding around the halfway mark set in Soak.
            c.Expect(wear != null && left >= 0.49f, "with the setting off the wall fell to "
                + PilotKit.F(left * 100f) + " percent");
        }

        // A waterproofed wall takes none of that, shows no wetness and carries a tint.
        private static IEnumerator Sealed(TestPilot.Check c)
        {
            yield return Ready(c, true);
            yield return PilotKit.ServerCfg(Building, SealKey, (object)true, Waterproofing.Enabled, c);
            WearNTear wear = Wall(c, -2.5f, open: true);
            if (wear == null)
            {
                yield break;
            }
            yield return Soak(wear, c, "sealed");
            ZNetView view = wear.GetComponent<ZNetView>();
            // The flag is set only after Soak, so the readings taken in Soak describe the wall
            // before it was sealed.
            view.GetZDO().Set("MP_Waterproof", true);
            // Applies the tint straight away instead of waiting for the game to notice the flag.
            RainWreck.TintIfSealed(wear);
            c.Put("tinted", RainWreck.IsTinted(wear.GetComponent<Piece>()));
            c.Put("hover", Waterproofing.IsWaterproof(view) ? "Waterproofed" : "");
            float left = Drive(wear, 30);
            c.Put("health_after_rain", PilotKit.F(left));
            c.Expect(wear != null && left >= 0.49f, "the waterproofed wall fell to " + PilotKit.F(left * 100f) + " percent");
            c.Expect(!RainWreck.Soaked(wear), "the waterproofed wall still shows as wet");
            c.Expect(RainWreck.IsTinted(wear.GetComponent<Piece>()), "the waterproofed wall has no tint");
        }

        // A roof overhead is what the game reads as sheltered, so the wall takes nothing.
        private static IEnumerator Roofed(TestPilot.Check c)
        {
            yield return Ready(c, true);
            // The open-sky search is skipped because a roof is placed over this wall.
            WearNTear wear = Wall(c, 5f, open: false);
            if (wear == null)
            {
                yield break;
            }
            // A roof a couple of metres over the wall.
            float top = wear.transform.position.y + 2f;
            foreach (Collider col in wear.GetComponentsInChildren<Collider>())
            {
                if (col != null && !col.isTrigger)
                {
                    top = Mathf.Max(top, col.bounds.max.y);
                }
            }
            Vector3 above = new Vector3(wear.transform.position.x, top + 0.5f, wear.transform.position.z);
            // Any roof will do. The game's own check is what decides there is shelter, not the model.
            GameObject roof = PilotKit.Spawn("wood_roof", above, 1) ?? PilotKit.Spawn("darkwood_roof", above, 1);
            if (roof != null)
            {
                Made.Add(roof);
            }
            c.Expect(roof != null, "no roof to put over the wall");
            c.Put("wall_at", wear.transform.position.ToString("F2"));
            c.Put("roof_at", roof != null ? roof.transform.position.ToString("F2") : "none");
            // The roof-check readings here are recorded only, to show what the game saw at spawn
            // and after settling.
            c.Put("roof_check_offset", PilotKit.F(wear.m_roofCheckOffset));
            c.Put("roof_check_at_spawn", WearNTear.RoofCheck(wear.transform, wear.transform.position,
                out GameObject spawnRoof, wear.m_roofCheckOffset) + " " + (spawnRoof != null ? spawnRoof.name : ""));
            yield return Soak(wear, c, "roofed");
            if (wear == null)
            {
                yield break;
            }
            c.Put("has_roof", WearNTear.RoofCheck(wear.transform, wear.transform.position,
                out GameObject nowRoof, wear.m_roofCheckOffset) + " " + (nowRoof != null ? nowRoof.name : ""));
            if (roof != null)
            {
                // Inactive colliders are included so the record shows every part of the roof.
                foreach (Collider col in roof.GetComponentsInChildren<Collider>(true))
                {
                    c.Put("roof_collider_" + col.name, LayerMask.LayerToName(col.gameObject.layer) + " "
                        + col.tag + " " + col.enabled + " " + col.isTrigger + " "
                        + col.bounds.min.ToString("F2") + " " + col.bounds.max.ToString("F2"));
                }
            }
            float left = Drive(wear, 30);
            c.Put("health_after_rain", PilotKit.F(left));
            c.Expect(!RainWreck.Rained(wear), "the wall under the roof still reads as rained on");
            c.Expect(wear != null && left >= 0.49f, "the wall under a roof fell to " + PilotKit.F(left * 100f) + " percent");
        }

        // Rain in a place the game keeps free of building stops at half and shows no wetness, even
        // with the water immunity lifted. Once the place is taken away, the same wall counts toward
        // breaking again, so no place keeps its walls.
        private static IEnumerator KeptPlace(TestPilot.Check c)
        {
            yield return Ready(c, true);
            // Immunity is lifted here, so only the kept place can be what protects this wall.
            yield return PilotKit.ServerCfg(Building, ImmuneKey, (object)true, () => RainWreck.Exposes, c);
            WearNTear wear = Wall(c, -5f, open: true);
            if (wear == null)
            {
                yield break;
            }
            GameObject place = new GameObject(KeptName);
            // Placed at the wall with an exterior radius of 3 m, so the wall falls inside it.
            place.transform.position = wear.transform.position;
            Made.Add(place);
            Location loc = place.AddComponent<Location>();
            loc.m_noBuild = true;
            // A zero override leaves the no-build area to be set by the radius given below.
            loc.m_noBuildRadiusOverride = 0f;
            loc.m_exteriorRadius = 3f;
            yield return Soak(wear, c, "kept");
            if (wear == null || !wear.GetComponent<ZNetView>().IsValid())
            {
                c.Expect(false, "the wall in the kept place fell before the rain came");
                yield break;
            }
            bool inside = RainWreck.KeptPlace(wear);
            c.Put("inside_kept_place", inside);
            if (!c.Expect(inside, "the wall does not read as inside the place kept free of building"))
            {
                yield break;
            }
            // The wall must read as rained on, so the protection is shown to come from the place
            // and not from shelter.
            c.Expect(RainWreck.Rained(wear), "the wall in the kept place never reads as rained on");
            c.Expect(!RainWreck.Soaked(wear), "looking at the wall in the kept place would show it wet");
            float left = Drive(wear, 30);
            c.Put("health_in_place", PilotKit.F(left));
            c.Expect(wear != null && left >= 0.49f, "rain wore the wall in the kept place down to "
                + PilotKit.F(left * 100f) + " percent");
            // The same wall, no longer inside the place. The rain now counts toward breaking it.
            PilotKit.Remove(place);
            // Removed from Made as well, so the cleanup in Suite does not remove it a second time.
            Made.Remove(place);
            // Two frames pass so the removal can take effect before the place is checked again.
            yield return null;
            yield return null;
            if (!c.Expect(wear != null && wear.GetComponent<ZNetView>().IsValid(), "the wall from the kept place went missing before the control run"))
            {
                yield break;
            }
            bool stillInside = RainWreck.KeptPlace(wear);
            c.Put("inside_after_place_gone", stillInside);
            if (!c.Expect(!stillInside, "the wall still reads as inside a kept place after the place was taken away"))
            {
                yield break;
            }
            // The extra 5000 seconds put this run ahead of the first one. The first run reached at
            // most Time.time + 2830; this one starts at about Time.time + 6000, so no step is
            // earlier than one already taken.
            float after = Drive(wear, 30, 5000f);
            yield return new WaitForSeconds(1f);
            bool gone = wear == null || !wear.GetComponent<ZNetView>().IsValid();
            c.Put("health_after_place_gone", PilotKit.F(after));
            c.Put("wall_gone", gone);
            c.Expect(gone || after <= 0f, "with the place gone the same wall still has "
                + PilotKit.F(after * 100f) + " percent after 30 minutes of rain");
        }

        // With immunity on, kept-dry pieces do not count. With it off, every wooden piece counts.
        private static IEnumerator Immunity(TestPilot.Check c)
        {
            WearNTear dry = null;
            WearNTear plain = null;
            // Takes the first match of each kind. Ships and carts are left out even when they are
            // wooden.
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                WearNTear piece = prefab != null ? prefab.GetComponent<WearNTear>() : null;
                if (piece == null || !Waterproofing.Wooden(piece.m_materialType)
                    || prefab.GetComponent<Ship>() != null || prefab.GetComponent<Vagon>() != null)
                {
                    continue;
                }
                // The first piece without the no-roof-wear flag is kept in dry, and the first
                // piece with it in plain.
                if (!piece.m_noRoofWear && dry == null)
                {
                    dry = piece;
                }
                if (piece.m_noRoofWear && plain == null)
                {
                    plain = piece;
                }
            }
            c.Put("kept_dry_example", dry != null ? dry.name : "none");
            c.Put("plain_example", plain != null ? plain.name : "none");
            // Immunity is kept in force for the first round of checks.
            yield return PilotKit.ServerCfg(Building, ImmuneKey, (object)false, () => !RainWreck.Exposes, c);
            if (dry != null)
            {
                c.Expect(!RainWreck.Counts(dry), dry.name + " counts for rain with its immunity still on");
            }
            c.Expect(plain == null || RainWreck.Counts(plain), "a plain wooden piece does not count for rain");
            yield return PilotKit.ServerCfg(Building, ImmuneKey, (object)true, () => RainWreck.Exposes, c);
            if (dry != null)
            {
                c.Expect(RainWreck.Counts(dry), dry.name + " still keeps its water immunity with the setting on");
            }
            // Leaves immunity in force, the same state Ready sets up.
            yield return PilotKit.ServerCfg(Building, ImmuneKey, (object)false, () => !RainWreck.Exposes, c);
        }
    }
}
