using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Patches
{
    // THE WHOLE PLAYER SIZE DECISION. One number. Everything runs off Cap() now: the check when
    // somebody tries to join, the number the server reports and the number the lobby shows.
    //
    // Both networks are patched. With crossplay on, the PlayFab network holds at most 32 devices,
    // so over that the crossplay size sits on 31.
    [HarmonyPatch]
    internal static class PlayerCap
    {
        /// <summary>
        /// The configured player limit; it is read through Wanted(), which clamps it, and while it
        /// is unset the limit stays at GameLimit.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<int> MostPlayers;

        // The vanilla number and the floor our own setting never goes under.
        internal const int GameLimit = 10;
        internal const int Highest = 64;
        // Where a PlayFab device budget actually runs out.
        internal const int PlayFabDevices = 32;

        internal static bool Dedicated()
        {
            ZNet net = ZNet.instance;
            return net != null && net.IsServer() && net.IsDedicated();
        }

        // What someone running this server asked for, inside the range the configs allow it to be.
        internal static int Wanted()
        {
            // Clamped, so a setting of 5 still gives 10 and a setting of 100 gives 64.
            return Mathf.Clamp(MostPlayers != null ? MostPlayers.Value : GameLimit, GameLimit, Highest);
        }

        // What to hold at right now. A dedicated server that somebody made bigger gets the
        // bigger number; everything else stays at the number the game ships with.
        internal static int Cap()
        {
            // A listen server or a client keeps 10 whatever the setting says.
            return Dedicated() ? Wanted() : GameLimit;
        }

        // The most the crossplay network really holds: never more than 31.
        internal static int CrossplayCap()
        {
            // One PlayFab device is kept for the server itself, so with a cap of 64 this gives 31.
            return Mathf.Min(Cap(), PlayFabDevices - 1);
        }

        // The size to print on the lobby next to vanilla's own. Vanilla's own size is kept as
        // a floor, and the result never goes past the PlayFab device count.
        internal static uint Lobby(uint vanilla)
        {
            // A vanilla-sized setting leaves the lobby exactly as the game wrote it.
            if (!Dedicated() || Wanted() == GameLimit)
            {
                return vanilla;
            }
            // Whatever vanilla asked for above 10 is carried over on top of our own size.
            int overflow = Mathf.Max(0, (int)vanilla - GameLimit);
            // Example: vanilla 11 and a cap of 64 give 31 + 1 = 32, which is the device limit.
            int size = Mathf.Min(CrossplayCap() + overflow, PlayFabDevices);
            // The result is never smaller than what vanilla asked for.
            return (uint)Mathf.Max((int)vanilla, size);
        }

        // One note per line, and the line only once, so a broken guard must not fill the log.
        private static readonly HashSet<string> Told = new HashSet<string>();
        // The lobby size members on ZPlayFabMatchmaking: the name, not the shape, is what has to match.
        private static readonly HashSet<string> LobbyFields = new HashSet<string>
        {
            "MaxPlayers", "set_MaxPlayers", "MaxPlayerCount", "set_MaxPlayerCount",
        };
        /// <summary>
        /// Null when the game no longer has this method; the join code guard then steps aside.
        /// </summary>
        private static readonly MethodInfo SessionUpdated =
            AccessTools.Method(typeof(ZPlayFabMatchmaking), "OnSessionUpdated");

        // How many PlayFab join codes have been asked for in a row to find a usable lobby.
        private static int _codeRetries;
        /// <summary>
        /// The retry count is shared by every instance and only goes back to zero after a lobby
        /// with an owner comes back.
        /// </summary>
        private const int MostCodeRetries = 20;

        // ZNet.RPC_PeerInfo. The vanilla "Server is full" check compares GetNrOfPlayers() with 10.
        // Swap that one number for Cap().
        [HarmonyTranspiler, HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
        private static IEnumerable<CodeInstruction> FullAt(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            MethodInfo getPlayers = AccessTools.Method(typeof(ZNet), "GetNrOfPlayers");
            MethodInfo cap = AccessTools.Method(typeof(PlayerCap), "Cap");
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            int done = 0;
            // The loop stops one short of the end because each match looks at the next instruction
            // as well.
            for (int i = 0; i < code.Count - 1; i++)
            {
                // Only a 10 that directly follows GetNrOfPlayers() is swapped, so any other 10 in
                // the method is left alone.
                if (getPlayers != null && code[i].Calls(getPlayers) && code[i + 1].LoadsConstant(10))
                {
                    CodeInstruction was = code[i + 1];
                    // Labels and exception blocks move onto the new call so that branches into the
                    // old constant still land on it.
                    code[i + 1] = new CodeInstruction(OpCodes.Call, cap)
                        .WithLabels(was.labels)
                        .WithBlocks(was.blocks);
                    done++;
                }
            }
            // Finding none leaves vanilla's limit in place, and finding two or more means the
            // method has changed, so both cases are logged.
            if (done != 1)
            {
                Missed("the server full check", done, 1, original);
            }
            return code;
        }

        // Where the PlayFab lobby size is written.
        [HarmonyTranspiler, HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(ZPlayFabMatchmaking), "CreateLobby")]
        private static IEnumerable<CodeInstruction> BiggerLobby(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            return Widen(instructions, original, "the crossplay lobby size");
        }

        // The PlayFab network the server is started on.
        [HarmonyTranspiler, HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(ZPlayFabMatchmaking), "CreateAndJoinNetwork")]
        private static IEnumerable<CodeInstruction> BiggerNetwork(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            return Widen(instructions, original, "the crossplay network size");
        }

        // Runs the value through Lobby() right before it is stored in a lobby size field or setter.
        private static IEnumerable<CodeInstruction> Widen(IEnumerable<CodeInstruction> instructions, MethodBase original, string what)
        {
            MethodInfo lobby = AccessTools.Method(typeof(PlayerCap), "Lobby");
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            int done = 0;
            // The loop walks backwards so that inserting before index i never moves an instruction
            // that has not been visited yet.
            for (int i = code.Count - 1; i >= 0; i--)
            {
                MemberInfo target = code[i].operand as MemberInfo;
                if (target == null || !LobbyFields.Contains(target.Name))
                {
                    continue;
                }
                // Only a field store or a setter call is wrapped. A read of the same member
                // carries its name as well but must not be changed.
                if (code[i].opcode == OpCodes.Stfld
                    || code[i].opcode == OpCodes.Call || code[i].opcode == OpCodes.Callvirt)
                {
                    // Lobby() takes the uint that is already on the stack and leaves a uint in its
                    // place, so the stack shape does not change.
                    code.Insert(i, new CodeInstruction(OpCodes.Call, lobby));
                    done++;
                }
            }
            if (done != 1)
            {
                Missed(what, done, 1, original);
            }
            return code;
        }

        // PlayFab's search can hand the join code check a lobby with no owner. There is nothing
        // in it to connect to, so it is treated as a code clash instead and the game asks PlayFab
        // for a new join code, up to twenty of them, then its own check runs and decides. A clean
        // result resets the count.
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(ZPlayFabMatchmaking), "OnCheckJoinCodeSuccess")]
        private static bool JoinCodeGuard(ZPlayFabMatchmaking __instance, object result)
        {
            try
            {
                // Anything it cannot work with goes straight to the game's own handler.
                if (__instance == null || result == null || SessionUpdated == null)
                {
                    return true;
                }
                if (!HasBrokenLobby(result))
                {
                    _codeRetries = 0;
                    return true;
                }
                // Once the budget is spent, the broken lobby is handed to the game, so a PlayFab
                // that keeps misbehaving cannot loop forever.
                if (_codeRetries >= MostCodeRetries)
                {
                    Note("PlayFab kept sending lobbies with no owner for the join code check, so after " + MostCodeRetries + " new codes the game's own check takes over.");
                    return true;
                }
                _codeRetries++;
                // The enum type is read from the method's own parameter, so no compile-time
                // reference to that type is needed.
                object code = Enum.Parse(SessionUpdated.GetParameters()[0].ParameterType, "RegenerateJoinCode");
                Plugin.Log.LogWarning("PlayFab answered the join code check with a lobby that has no owner. Taking it as a code clash and asking for a new join code (" + _codeRetries + " of " + MostCodeRetries + ").");
                SessionUpdated.Invoke(__instance, new[] { code });
                // False skips the game's handler, because this call has already taken over.
                return false;
            }
            catch (Exception e)
            {
                // Any reflection failure falls back to vanilla behaviour rather than breaking the
                // server start.
                Plugin.Log.LogWarning("The join code guard could not read the PlayFab answer, so the game checks it on its own: " + e.GetBaseException().Message);
                return true;
            }
        }

        // A lobby with no Owner, or an Owner with no Id in it. Fields and properties are read
        // the same way.
        private static bool HasBrokenLobby(object result)
        {
            object list = Member(result, "Lobbies");
            if (!(list is IEnumerable lobbyList))
            {
                // A missing or non-enumerable Lobbies member counts as healthy.
                return false;
            }
            foreach (object lobby in lobbyList)
            {
                if (lobby == null)
                {
                    // A null entry counts as broken, the same as a lobby with no owner.
                    return true;
                }
                object owner = Member(lobby, "Owner");
                if (owner == null || Member(owner, "Id") == null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Fields are tried before properties. A missing member returns null, which callers read as
        /// broken.
        /// </summary>
        private static object Member(object target, string name)
        {
            Type type = target.GetType();
            FieldInfo field = AccessTools.Field(type, name);
            if (field != null)
            {
                return field.GetValue(target);
            }
            PropertyInfo property = AccessTools.Property(type, name);
            return property != null ? property.GetValue(target, null) : null;
        }

        // Tells Steam's server list the same size.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZSteamMatchmaking), "RegisterServer")]
        private static void SteamBrowserSize()
        {
            // The Steam list is only overridden when this server actually runs a larger cap.
            if (!Dedicated() || Wanted() == GameLimit)
            {
                return;
            }
            try
            {
                // The type is looked up by name, so a build without Steamworks simply skips this
                // step.
                Type gameServer = AccessTools.TypeByName("Steamworks.SteamGameServer");
                MethodInfo setMax = gameServer != null ? AccessTools.Method(gameServer, "SetMaxPlayerCount") : null;
                if (setMax != null)
                {
                    setMax.Invoke(null, new object[] { Cap() });
                }
            }
            catch (Exception e)
            {
                Note("Most players could not tell the Steam server list the new size, so it may still show 10 there, though players can join up to the limit. " + e.GetBaseException().Message);
            }
        }

        // One line, so the log says what limit this server runs and what a vanilla server would.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNet), "OpenServer")]
        private static void SayTheLimit()
        {
            if (!Dedicated())
            {
                return;
            }
            int cap = Cap();
            string said = "Player limit " + cap + " (vanilla " + GameLimit + ")";
            // The crossplay note only appears when the cap is above 31 or when a PlayFab limit
            // would surprise someone.
            if (cap > GameLimit && ZNet.m_onlineBackend == OnlineBackendType.PlayFab)
            {
                said = said + ". This server runs crossplay, where the PlayFab network holds at most "
                    + PlayFabDevices + " devices with the server, so " + CrossplayCap() + " players can join";
            }
            Plugin.Log.LogInfo(said + ".");
        }

        // A patch that found nothing does not fail Harmony - it says nothing at all, which is
        // the worst way for a vanilla size to come back.
        private static void Missed(string what, int found, int expected, MethodBase original)
        {
            // Only the declaring type's name is used, so the log line stays short.
            string where = original != null ? original.DeclaringType?.Name + "." + original.Name : "the game";
            Note("Most players found " + what + " " + found + " time(s) instead of " + expected + " in " + where
                + ", so that part keeps the game's own size after this Valheim update or next to another mod that rewrites it.");
        }

        private static void Note(string line)
        {
            // HashSet.Add returns false for a repeat, so each distinct line is logged only once
            // per session.
            if (Told.Add(line))
            {
                Plugin.Log.LogWarning(line);
            }
        }
    }
}
