using System;
using HarmonyLib;
using CysaRa.Content;

namespace CysaRa.Patches
{
    /// <summary>
    /// Registers guild RPCs when a game starts, ticks guilds and the group panel, forgets guilds on shutdown,
    /// stops hits between guildmates, and lets guildmates use their guild's warded pieces.
    /// </summary>
    [HarmonyPatch]
    internal static class GuildPatches
    {
        /// <summary>
        /// Game.Start sets up routed RPCs, so the guild RPCs are registered from here; the game's plants are
        /// mapped for the companion farm too.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Game), "Start")]
        private static void RegisterGuildRpcs()
        {
            // Registered before the plant mapping so a mapping failure cannot stop the RPCs.
            Guilds.RegisterRpcs();
            try
            {
                CompanionFarm.MapSaplings();
            }
            catch (Exception e)
            {
                // A plant mapping failure only logs at debug level; the game still starts.
                Plugin.Log.LogDebug("Could not read the game's plants yet: " + e.Message);
            }
        }

        /// <summary>Once per tick; a failure goes to Guilds.TickFailed and the game continues.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNet), "Update")]
        private static void GuildTick()
        {
            long started = Timing.Begin();
            try
            {
                Guilds.Tick();
                GroupPanel.Tick();
            }
            catch (Exception e) { Guilds.TickFailed(e); }
            finally { Timing.Add(GuildTickTiming, started); }
        }

        /// <summary>Forgets the guilds when the network shuts down.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        private static void ForgetGuilds()
        {
            // Runs before the shutdown so guild state from one session is gone before the next
            // begins.
            Guilds.Reset();
        }

        /// <summary>
        /// Refuses damage that the guild rules block.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static bool NoGuildHits(Character __instance, HitData hit)
        {
            // Returning false skips the game's RPC_Damage, so the hit does nothing on this
            // character.
            return !Guilds.BlocksHit(__instance, hit);
        }

        /// <summary>
        /// A guildmate may use his guild's warded piece without being named in the ward's access list. Nobody
        /// already allowed is ever taken out.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(PrivateArea), "IsPermitted")]
        private static void GuildMayUse(PrivateArea __instance, long playerID, ref bool __result)
        {
            // Only ever turns a refusal into a permit; an existing permit is never withdrawn.
            if (!__result && Guilds.WardLetsIn(__instance, playerID))
            {
                __result = true;
            }
        }

        /// <summary>
        /// The ward's hover text, as the guild rules word it.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(PrivateArea), "GetHoverText")]
        private static void GuildHover(PrivateArea __instance, ref string __result)
        {
            __result = Guilds.WardHover(__instance, __result);
            GuildWards.Hover(__instance, ref __result);
        }

        /// <summary>
        /// A guild ward's use, as the guild wards word it; a press they do not take goes back to the game.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(PrivateArea), "Interact")]
        private static bool GuildWardUse(PrivateArea __instance, Humanoid human, bool hold, bool alt, ref bool __result)
        {
            __result = GuildWards.Interact(__instance, human, hold, alt);
            return !__result;
        }

        /// <summary>
        /// Registered once when the class loads, and used as the slot for each tick's timing.
        /// </summary>
        private static readonly int GuildTickTiming = Timing.Part("Guilds after ZNet.Update");
    }
}
