// A small working replacement of the modding library Jotunn: the Harmony hooks on the game's start-up that make the managers' registrations land and their events fire.
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Jotunn
{
    internal static class GameHooks
    {
        private static Harmony _harmony;

        // True once ObjectDB has woken in this world and got the added things, so later additions go in at once.
        internal static bool ObjectDBRegistered { get; private set; }

        // True once the world's object database is filled and the events that follow have run: what is still unknown then
        // is said, and what comes later fills it in.
        internal static bool Settled { get; private set; }

        internal static bool ZonesRegistered { get; private set; }

        private static ObjectDB _registeredDatabase;

        private static ZoneSystem _registeredZones;

        // True while recipes and pieces look again, so that what they add does not start another look.
        private static bool _retrying;

        internal static void Apply()
        {
            if (_harmony != null) return;
            _harmony = new Harmony(Main.ModGuid);
            Patch(typeof(FejdStartup), "Awake", nameof(FejdStartupAwake));
            Patch(typeof(ZNetScene), "Awake", nameof(ZNetSceneAwake));
            Patch(typeof(ObjectDB), "Awake", nameof(ObjectDBAwake));
            Patch(typeof(ObjectDB), "CopyOtherDB", nameof(ObjectDBCopyOtherDB));
            Patch(typeof(ZoneSystem), "Awake", nameof(ZoneSystemAwake));
            Patch(typeof(Localization), "SetupLanguage", nameof(SetupLanguage));
            Patch(typeof(Terminal), "InitTerminal", nameof(InitTerminal));
            if (!Patch(typeof(Skills), "Awake", nameof(SkillsAwake)))
            {
                Patch(typeof(Player), "Awake", nameof(PlayerAwake));
            }
            Patch(typeof(Hud), "Awake", nameof(GuiAwake));
            Patch(typeof(Player), "TakeInput", nameof(TakeInput));
        }

        // Adds the postfix to the game's method of that name declared on the type; a method the game lacks is skipped.
        private static bool Patch(Type type, string methodName, string postfix)
        {
            try
            {
                MethodInfo target = AccessTools.DeclaredMethod(type, methodName);
                if (target == null)
                {
                    Jotunn.Logger.LogDebug("The game has no " + type.Name + "." + methodName + " to hook.");
                    return false;
                }
                _harmony.Patch(target, postfix: new HarmonyMethod(AccessTools.Method(typeof(GameHooks), postfix)));
                return true;
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("Could not hook " + type.Name + "." + methodName + ": " + e.Message);
                return false;
            }
        }

        // Runs a plug-in event, each handler on its own so that one failing does not stop the others.
        internal static void Fire(Action action, string name)
        {
            if (action == null) return;
            foreach (Delegate handler in action.GetInvocationList())
            {
                try
                {
                    ((Action)handler)();
                }
                catch (Exception e)
                {
                    Jotunn.Logger.LogWarning("A handler of " + (name ?? "an event") + " failed: " + e);
                }
            }
        }

        // Makes the object database's lookup tables follow its lists.
        internal static void UpdateObjectDB(ObjectDB database)
        {
            if (database == null) return;
            MethodInfo update = AccessTools.Method(typeof(ObjectDB), "UpdateRegisters") ?? AccessTools.Method(typeof(ObjectDB), "UpdateItemHashes");
            if (update != null && update.GetParameters().Length == 0)
            {
                try
                {
                    update.Invoke(database, null);
                    return;
                }
                catch (Exception e)
                {
                    Jotunn.Logger.LogDebug("ObjectDB could not update its tables: " + e.Message);
                }
            }
            FieldInfo byHash = AccessTools.Field(typeof(ObjectDB), "m_itemByHash");
            if (byHash != null && byHash.GetValue(database) is Dictionary<int, GameObject> table && database.m_items != null)
            {
                foreach (GameObject item in database.m_items)
                {
                    if (item != null) table[item.name.GetStableHashCode()] = item;
                }
            }
        }

        private static void FejdStartupAwake()
        {
            GUIManager.Instance.GuiAvailable();
        }

        // The menu copies the game's object database: the game's prefabs are there, after the plug-ins' own prefixes.
        private static void ObjectDBCopyOtherDB()
        {
            PrefabManager.Instance.VanillaPrefabsAvailable();
            ItemManager.Instance.ResolveWaiting();
        }

        private static void ZNetSceneAwake(ZNetScene __instance)
        {
            PrefabManager.Instance.RegisterAll(__instance, false);
        }

        private static void ObjectDBAwake(ObjectDB __instance)
        {
            // The menu's object database is filled by CopyOtherDB; the world's takes the added things.
            if (_registeredDatabase == __instance || SceneManager.GetActiveScene().name == "start") return;
            _registeredDatabase = __instance;
            ObjectDBRegistered = false;
            Settled = false;
            PrefabManager.Instance.VanillaPrefabsAvailable();
            ItemManager.Instance.RegisterAll(__instance);
            PieceManager.Instance.RegisterAll();
            ObjectDBRegistered = true;
            PrefabManager.Instance.RegisterAll(ZNetScene.instance, true);
            ItemManager.Instance.FireItemsRegistered();
            PieceManager.Instance.FirePiecesRegistered();
            ItemArrived();
            Settled = true;
            ItemManager.Instance.ReportUnresolved();
            PieceManager.Instance.ReportUnresolved();
        }

        // Something recipes, pieces or conversions may name came after the object database was filled: they look again.
        internal static void ItemArrived()
        {
            if (!ObjectDBRegistered || ObjectDB.instance == null || _retrying) return;
            _retrying = true;
            try
            {
                ItemManager.Instance.RetryUnresolved(ObjectDB.instance);
                PieceManager.Instance.RetryUnresolved();
            }
            finally
            {
                _retrying = false;
            }
        }

        private static void ZoneSystemAwake(ZoneSystem __instance)
        {
            if (_registeredZones == __instance) return;
            _registeredZones = __instance;
            ZonesRegistered = false;
            ZoneManager.Instance.RegisterAll(__instance);
            ZonesRegistered = true;
        }

        private static void SetupLanguage(Localization __instance, string __0)
        {
            LocalizationManager.Instance.Apply(__instance, __0);
        }

        private static void InitTerminal()
        {
            CommandManager.Instance.RegisterAll();
        }

        private static void SkillsAwake(Skills __instance)
        {
            SkillManager.Instance.AddTo(__instance);
        }

        private static void PlayerAwake(Player __instance)
        {
            Skills skills = __instance != null ? __instance.GetComponent<Skills>() : null;
            if (skills == null && __instance != null)
            {
                skills = Traverse.Create(__instance).Field("m_skills").GetValue<Skills>();
            }
            SkillManager.Instance.AddTo(skills);
        }

        // While a window blocks input, the player's character takes none.
        private static void TakeInput(ref bool __result)
        {
            if (GUIManager.InputBlocked) __result = false;
        }

        private static void GuiAwake()
        {
            GUIManager.Instance.GuiAvailable();
            // Plug-ins that put items straight into the object database after it woke have done so by now.
            ItemArrived();
        }
    }
}
